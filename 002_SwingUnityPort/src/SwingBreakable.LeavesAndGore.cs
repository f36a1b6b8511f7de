namespace Swing.UnityPort {
    public sealed partial class SwingBreakable : UnityEngine.MonoBehaviour {
        private static bool Leafy(UnityEngine.Transform t, UnityEngine.Material mat) {
            if (t == null) {
                return false;
            }
            string a = t.name;
            // A name with "Plant" counts as leafy unless it also contains "Pot", so a pot by
            // itself sheds no leaves.
            if (a.IndexOf("Plant", System.StringComparison.OrdinalIgnoreCase) >= 0 && a.IndexOf("Pot", System.StringComparison.OrdinalIgnoreCase) < 0) {
                return true;
            }
            if (a.IndexOf("Foliage", System.StringComparison.OrdinalIgnoreCase) >= 0 || a.IndexOf("Crown", System.StringComparison.OrdinalIgnoreCase) >= 0 || a.IndexOf("Fern", System.StringComparison.OrdinalIgnoreCase) >= 0 || a.IndexOf("Bush", System.StringComparison.OrdinalIgnoreCase) >= 0) {
                return true;
            }
            // Only when the name does not match is the material classified. The scale given for
            // that check is Vector3.one.
            return mat != null && SwingBreakable.What(mat, UnityEngine.Vector3.one, false) == SwingBreakable.Stuff.Foliage;
        }
        public static void LeafBurst(UnityEngine.RaycastHit hit, UnityEngine.Vector3 dir, float force) {
            if (!Destruction || hit.collider == null) {
                return;
            }
            UnityEngine.Renderer a = hit.collider.GetComponent<UnityEngine.Renderer>();
            UnityEngine.Material b = a != null ? a.sharedMaterial : null;
            // With no renderer or material on the hit, it falls back to AnyLeaf so the leaves
            // still have a material.
            if (b == null) {
                b = AnyLeaf();
            }
            // A direction near zero falls back to straight down so that normalizing it never
            // yields NaN.
            UnityEngine.Vector3 c = dir.sqrMagnitude > 1e-06f ? dir.normalized : UnityEngine.Vector3.down;
            // Leaves fly mostly out along the surface normal, tilted a little back against the hit
            // direction.
            UnityEngine.Vector3 d = (hit.normal * 0.8f - c * 0.2f).normalized;
            // Example: force 1 gives round(4 + 3) = 7 leaves. The count is always within 4..12.
            SwingBreakable.ShedLeaves(hit.point + hit.normal * 0.06f, d, UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(4f + force * 3f), 4, 12), b, 0.1f);
        }
        public static void Gore(UnityEngine.Vector3 at, UnityEngine.Vector3 dir, float force, int chunks) {
            if (!GoreOn) {
                return;
            }
            // The blood and pool materials are built together, so checking only _blood is enough
            // to know both exist.
            if (_blood == null) {
                _blood = new UnityEngine.Material(UnityEngine.Shader.Find("Standard") ?? UnityEngine.Shader.Find("Diffuse")){name = "Blood", color = new UnityEngine.Color(0.36f, 0.02f, 0.03f)};
                _blood.SetFloat("_Glossiness", 0.75f);
                _blood = SwingBreakable.Instanced(_blood);
                _pool = new UnityEngine.Material(UnityEngine.Shader.Find("Standard") ?? UnityEngine.Shader.Find("Diffuse")){name = "BloodPool", color = new UnityEngine.Color(0.3f, 0.015f, 0.025f)};
                _pool.SetFloat("_Glossiness", 0.85f);
            }
            UnityEngine.Vector3 a = dir.sqrMagnitude > 1e-06f ? dir.normalized : UnityEngine.Vector3.down;
            SwingFx.Gore(at, a, force, chunks);
            if (Gore3) {
                // The count is raised only after SwingFx.Gore has run, so that call always gets
                // the caller's own chunk count. Example: 2 chunks become 10 with Gore3 and 6 with
                // Gore2.
                chunks = chunks * 3 + 4;
            } else if (Gore2) {
                chunks = chunks * 2 + 2;
            }
            // Spray strength grows with force, clamped to 0.5..4, and with chunks, capped at 8,
            // then is scaled up by the gore level. Example: force 1 with 2 chunks and no extra
            // level gives 1 * (14 + 8) = 22.
            SwingBreakable.Spray(at, a, UnityEngine.Mathf.Clamp(force, 0.5f, 4f) * (14f + 4f * (float)UnityEngine.Mathf.Min(chunks, 8)) * (Gore3 ? 2.4f : Gore2 ? 1.6f : 1f));
            // Drop count is floored at 8, and its cap rises with the gore level. Example: force 1
            // with 2 chunks gives round(6 + 4 + 6) = 16.
            int b = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(6f + force * 4f + (float)chunks * 3f), 8, Gore3 ? 96 : Gore2 ? 64 : 36);
            // Liquid mode emits particles instead of rigidbodies, so nothing is queued and the
            // pool keeps its 0.65 cap at every level.
            if (LiquidBlood) {
                SwingBreakable.LiquidDrops(at, a, force, b);
                SwingBreakable.Pool(at, UnityEngine.Mathf.Clamp(0.08f + 0.025f * (float)chunks, 0.08f, 0.65f));
                return;
            }
            // Spawns at most ContainedPerFrame drop objects now and queues the rest in _bleeds.
            // The driver object is created lazily so the queue keeps draining on later frames.
            int c = UnityEngine.Mathf.Min(b, ContainedPerFrame);
            UnityEngine.Vector3 d = _carrying ? _carry : UnityEngine.Vector3.zero;
            SwingBreakable.Drops(at, a, force, c, d, _carryNot);
            if (b > c) {
                // The colliders to skip are copied, because _carryNot can change before the queued
                // drops spawn. Null means none are skipped.
                _bleeds.Add(new SwingBreakable.Bleeding{at = at, d = a, force = force, n = b - c, carry = d, not = _carrying && _carryNot.Count > 0 ? new System.Collections.Generic.List<UnityEngine.Collider>(_carryNot) : null, from = SwingCoatBlood.From});
                if (_goreDriver == null) {
                    _goreDriver = new UnityEngine.GameObject("~SwingGore").AddComponent<SwingGoreDriver>();
                }
            }
            SwingBreakable.Pool(at, UnityEngine.Mathf.Clamp(0.08f + 0.025f * (float)chunks, 0.08f, Gore3 ? 0.65f : Gore2 ? 0.5f : 0.36f));
        }
        private static void Drops(UnityEngine.Vector3 at, UnityEngine.Vector3 d, float force, int n, UnityEngine.Vector3 carry = default, System.Collections.Generic.List<UnityEngine.Collider> not = null) {
            for (int unused = 0; unused < n; unused++) {
                UnityEngine.GameObject a = new UnityEngine.GameObject("Blood", new System.Type[]{typeof(UnityEngine.MeshFilter), typeof(UnityEngine.MeshRenderer), typeof(UnityEngine.BoxCollider), typeof(UnityEngine.Rigidbody), typeof(SwingDebris)});
                float b = UnityEngine.Random.Range(0.008f, 0.024f);
                a.transform.SetPositionAndRotation(at + UnityEngine.Random.insideUnitSphere * 0.04f, UnityEngine.Random.rotation);
                // Drops are flattened slightly in y, and the size is passed on to SwingDrop.
                a.transform.localScale = new UnityEngine.Vector3(b, b * 0.85f, b);
                a.AddComponent<SwingDrop>().size = b;
                a.GetComponent<UnityEngine.MeshFilter>().sharedMesh = SwingPrimitives.Sphere;
                UnityEngine.MeshRenderer c = a.GetComponent<UnityEngine.MeshRenderer>();
                c.sharedMaterial = _blood;
                c.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                UnityEngine.Rigidbody e = a.GetComponent<UnityEngine.Rigidbody>();
                e.mass = 0.01f;
                // Drops are launched along the hit direction with a random scatter and some upward
                // lift, all scaled by force clamped to 0.6..2.5.
                e.linearVelocity = (d * UnityEngine.Random.Range(HookHolds, 4f) + UnityEngine.Random.insideUnitSphere * 1.6f + UnityEngine.Vector3.up * UnityEngine.Random.Range(0.2f, 1.2f)) * UnityEngine.Mathf.Clamp(force, 0.6f, 2.5f);
                e.angularVelocity = UnityEngine.Random.insideUnitSphere * 10f;
                SwingDebris f = a.GetComponent<SwingDebris>();
                f.stuff = SwingBreakable.Stuff.Flesh;
                f.lands = SwingDebris.Lands.Drop;
                SwingBreakable.KeepBlood(a);
                SwingBreakable.Carried(e, carry, not);
                // Each drop is reported along with its object so the coat system can follow where
                // it lands.
                SwingCoatBlood.Throw(a.transform.position, e.linearVelocity, 1f, 3f, b * 0.5f, a);
            }
        }
        private static void LiquidDrops(UnityEngine.Vector3 at, UnityEngine.Vector3 d, float force, int n) {
            if (_liquid == null) {
                UnityEngine.GameObject go = new UnityEngine.GameObject("BloodLiquid");
                _liquid = go.AddComponent<UnityEngine.ParticleSystem>();
                // The system is stopped and cleared while it is being set up. It then plays with
                // emission off, so particles appear only through Emit.
                _liquid.Stop(true, UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear);
                UnityEngine.ParticleSystem.MainModule b = _liquid.main;
                b.startLifetime = 4f;
                b.startSpeed = 0f;
                b.gravityModifier = 1f;
                b.maxParticles = 4000;
                b.simulationSpace = UnityEngine.ParticleSystemSimulationSpace.World;
                b.playOnAwake = false;
                UnityEngine.ParticleSystem.EmissionModule c = _liquid.emission;
                c.enabled = false;
                UnityEngine.ParticleSystem.ShapeModule d2 = _liquid.shape;
                d2.enabled = false;
                UnityEngine.ParticleSystem.CollisionModule e = _liquid.collision;
                e.enabled = true;
                e.type = UnityEngine.ParticleSystemCollisionType.World;
                e.mode = UnityEngine.ParticleSystemCollisionMode.Collision3D;
                e.quality = UnityEngine.ParticleSystemCollisionQuality.Medium;
                // Collides with every layer except layer 2, the layer Unity calls Ignore Raycast.
                e.collidesWith = ~(1 << 2);
                e.bounce = 0f;
                e.dampen = 1f;
                // With no bounce and full lifetime loss, a droplet dies on its first contact
                // instead of skidding along.
                e.lifetimeLoss = 1f;
                UnityEngine.ParticleSystemRenderer f = go.GetComponent<UnityEngine.ParticleSystemRenderer>();
                f.renderMode = UnityEngine.ParticleSystemRenderMode.Mesh;
                f.mesh = SwingPrimitives.Sphere;
                f.sharedMaterial = _blood;
                // Aligning the mesh to velocity stretches each droplet along its flight path,
                // together with its elongated z size.
                f.alignment = UnityEngine.ParticleSystemRenderSpace.Velocity;
                f.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _liquid.Play();
            }
            UnityEngine.ParticleSystem.EmitParams a = default;
            for (int i = 0; i < n; i++) {
                float r = UnityEngine.Random.Range(0.008f, 0.024f);
                a.position = at + UnityEngine.Random.insideUnitSphere * 0.04f;
                a.velocity = (d * UnityEngine.Random.Range(HookHolds, 4f) + UnityEngine.Random.insideUnitSphere * 1.6f + UnityEngine.Vector3.up * UnityEngine.Random.Range(0.2f, 1.2f)) * UnityEngine.Mathf.Clamp(force, 0.6f, 2.5f);
                a.startSize3D = new UnityEngine.Vector3(r, r * 0.5f, r * UnityEngine.Random.Range(1f, 1.8f));
                a.startLifetime = 4f;
                _liquid.Emit(a, 1);
                // Liquid particles have no object, so null is passed in place of one.
                SwingCoatBlood.Throw(a.position, a.velocity, 1f, 4f, r * 0.5f, null);
            }
        }
        internal static void Bleed(int budget) {
            // Walks the queue backwards so RemoveAt does not shift entries still to be visited. It
            // stops once the budget is spent, and what is left waits for a later call.
            for (int i = _bleeds.Count - 1; i >= 0 && budget > 0; i--) {
                SwingBreakable.Bleeding b = _bleeds[i];
                int n = UnityEngine.Mathf.Min(b.n, budget);
                SwingGoreBody from = SwingCoatBlood.From;
                // Restores the blood source recorded when this bleed was queued, so the drops it
                // throws now are tied to the body that bled. The caller's value is put back
                // straight after.
                SwingCoatBlood.From = b.from;
                SwingBreakable.Drops(b.at, b.d, b.force, n, b.carry, b.not);
                SwingCoatBlood.From = from;
                budget -= n;
                b.n -= n;
                if (b.n <= 0) {
                    _bleeds.RemoveAt(i);
                } else {
                    // Writes the lowered count back into the list so the next call carries on from
                    // where this one stopped.
                    _bleeds[i] = b;
                }
            }
        }
        public static void BloodSpray(UnityEngine.Vector3 at, UnityEngine.Vector3 dir, float count) {
            if (!GoreOn) {
                return;
            }
            SwingBreakable.Spray(at, dir.sqrMagnitude > 1e-06f ? dir.normalized : UnityEngine.Vector3.down, count);
        }
        private static void Spray(UnityEngine.Vector3 at, UnityEngine.Vector3 d, float count) {
            if (_spray == null) {
                UnityEngine.GameObject go = new UnityEngine.GameObject("BloodSpray");
                _spray = go.AddComponent<UnityEngine.ParticleSystem>();
                _spray.Stop(true, UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear);
                UnityEngine.ParticleSystem.MainModule b = _spray.main;
                b.startLifetime = new UnityEngine.ParticleSystem.MinMaxCurve(0.25f, 0.6f);
                b.startSpeed = 0f;
                b.startSize = new UnityEngine.ParticleSystem.MinMaxCurve(0.02f, 0.05f);
                b.startColor = new UnityEngine.Color(0.5f, 0.02f, 0.03f, 0.9f);
                b.gravityModifier = 1.6f;
                b.maxParticles = 1500;
                b.simulationSpace = UnityEngine.ParticleSystemSimulationSpace.World;
                b.playOnAwake = false;
                UnityEngine.ParticleSystem.EmissionModule c = _spray.emission;
                c.rateOverTime = 0f;
                c.enabled = false;
                UnityEngine.ParticleSystem.ShapeModule d2 = _spray.shape;
                d2.enabled = false;
                UnityEngine.ParticleSystemRenderer e = go.GetComponent<UnityEngine.ParticleSystemRenderer>();
                e.sharedMaterial = SwingSmokeSprite.Material;
                e.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                e.maxParticleSize = 0.015f;
                e.renderMode = UnityEngine.ParticleSystemRenderMode.Stretch;
                e.velocityScale = 0.02f;
                e.lengthScale = 1f;
                _spray.Play();
            }
            UnityEngine.ParticleSystem.EmitParams a = default;
            float k = SwingFx.OwnSprayK;
            // When OwnSprayK is below 1, only a third as many particles are emitted. The count is
            // always between 1 and 60, so even a tiny count gives one particle.
            int n = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(count * (k < 1f ? 0.33f : 1f)), 1, 60);
            for (int i = 0; i < n; i++) {
                a.position = at + UnityEngine.Random.insideUnitSphere * 0.03f;
                a.velocity = (d * UnityEngine.Random.Range(1f, 5f) + UnityEngine.Random.insideUnitSphere * 2.2f) * UnityEngine.Random.Range(0.6f, ContainedForce);
                // OwnSprayK scales the particle size as well as the count.
                a.startSize3D = UnityEngine.Vector3.one * UnityEngine.Random.Range(0.02f, 0.05f) * k;
                a.startLifetime = UnityEngine.Random.Range(0.25f, 0.6f);
                a.startColor = new UnityEngine.Color(0.5f, 0.02f, 0.03f, 0.9f);
                _spray.Emit(a, 1);
                SwingCoatBlood.Throw(a.position, a.velocity, 1.6f, a.startLifetime, 0.005f, null);
            }
        }
        public static void Pool(UnityEngine.Vector3 above, float radius) {
            // Every pool is capped at 0.35 radius here, whatever upper bound the caller clamped
            // to.
            radius = UnityEngine.Mathf.Min(radius, 0.35f);
            UnityEngine.RaycastHit a = default;
            bool b = false;
            // The ray starts 5 cm above the point so a point lying right on the floor still hits
            // it. RaycastAll gives no order, so the loop below picks the nearest hit itself.
            UnityEngine.RaycastHit[] array = UnityEngine.Physics.RaycastAll(above + UnityEngine.Vector3.up * 0.05f, UnityEngine.Vector3.down, 4f, -1, UnityEngine.QueryTriggerInteraction.Ignore);
            for (int i = 0; i < array.Length; i++) {
                UnityEngine.RaycastHit c = array[i];
                // A hit is accepted only on static ground that is not a flesh dummy and whose
                // normal has y of at least 0.7, which is about 45 degrees of slope or less. Of
                // those, the closest hit wins.
                if (!(c.collider.attachedRigidbody != null) && !(c.collider.GetComponentInParent<SwingFleshDummy>() != null) && !(c.normal.y < 0.7f) && (!b || c.distance < a.distance)) {
                    a = c;
                    b = true;
                }
            }
            if (!b) {
                return;
            }
            UnityEngine.GameObject d = new UnityEngine.GameObject("BloodPool", new System.Type[]{typeof(UnityEngine.MeshFilter), typeof(UnityEngine.MeshRenderer)});
            // Each new pool sits a little higher, in 40 repeating steps of 0.0002 m (up to 0.0118
            // m above the surface), so pools that overlap do not fight over depth. The paving lift
            // is added so the pool sits on top of raised paving.
            d.transform.position = a.point + a.normal * (0.004f + (float)(SwingBreakable._pools++ % 40) * 0.0002f) + UnityEngine.Vector3.up * SwingZooLand.PavingLift(a.point.x, a.point.z);
            d.transform.rotation = UnityEngine.Quaternion.FromToRotation(UnityEngine.Vector3.up, a.normal) * UnityEngine.Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f);
            d.transform.localScale = new UnityEngine.Vector3(radius * UnityEngine.Random.Range(0.8f, 1.2f), 1f, radius * UnityEngine.Random.Range(0.6f, ContainedForce));
            if (SwingBreakable._disc == null) {
                SwingBreakable._disc = SwingCourseMission.Disc(1f, 14);
            }
            d.GetComponent<UnityEngine.MeshFilter>().sharedMesh = SwingBreakable._disc;
            UnityEngine.MeshRenderer e = d.GetComponent<UnityEngine.MeshRenderer>();
            e.sharedMaterial = _pool;
            e.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            SwingPoolSpread f = d.AddComponent<SwingPoolSpread>();
            f.full = d.transform.localScale;
            // The wait is the free-fall time from the source down to the floor, sqrt(2h / 9.81)
            // with h clamped to 0..2.5, plus 0.08 s. Example: h = 1.25 gives about 0.505 + 0.08 =
            // 0.585 s.
            f.wait = 0.08f + UnityEngine.Mathf.Sqrt(2f * UnityEngine.Mathf.Clamp(above.y - a.point.y, 0f, 2.5f) / 9.81f);
            // Larger pools spread for longer. Example: radius 0.2 gives 1.5 + 2 = 3.5.
            f.spread = 1.5f + radius * 10f;
            // The pool starts almost invisible, and SwingPoolSpread grows it towards the full
            // scale stored above.
            d.transform.localScale = f.full * 0.001f;
            SwingBreakable.Keep(d);
            SwingReplay.NoteLaid(d);
            SwingReplay.Adopt(d);
            // Marks the area around the pool as wet, over 1.3 times the pool radius.
            SwingCarGore.Wet(a.point, radius * 1.3f, 0.8f, 120f);
        }
        public static void Paper(UnityEngine.Vector3 at, UnityEngine.Vector3 dir, int count) {
            if (_paper == null) {
                _paper = SwingBreakable.Instanced(new UnityEngine.Material(UnityEngine.Shader.Find("Standard") ?? UnityEngine.Shader.Find("Diffuse")){name = "Newsprint", color = new UnityEngine.Color(0.86f, 0.85f, 0.8f)});
            }
            for (int i = 0; i < count; i++) {
                UnityEngine.GameObject a = new UnityEngine.GameObject("Paper", new System.Type[]{typeof(UnityEngine.MeshFilter), typeof(UnityEngine.MeshRenderer), typeof(UnityEngine.BoxCollider), typeof(UnityEngine.Rigidbody), typeof(SwingLeaf)});
                float w = UnityEngine.Random.Range(0.14f, 0.3f);
                // Sheets are always longer than they are wide.
                float l = w * UnityEngine.Random.Range(1.1f, HookHolds);
                a.transform.SetPositionAndRotation(at + UnityEngine.Random.insideUnitSphere * 0.15f, UnityEngine.Random.rotation);
                a.transform.localScale = new UnityEngine.Vector3(w, 0.003f, l);
                a.GetComponent<UnityEngine.MeshFilter>().sharedMesh = SwingPrimitives.Cube;
                UnityEngine.MeshRenderer b = a.GetComponent<UnityEngine.MeshRenderer>();
                b.sharedMaterial = _paper;
                b.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                UnityEngine.Rigidbody c = a.GetComponent<UnityEngine.Rigidbody>();
                c.mass = 0.01f;
                c.linearVelocity = dir * UnityEngine.Random.Range(1f, 3f) + UnityEngine.Random.insideUnitSphere * 1.2f + UnityEngine.Vector3.up * UnityEngine.Random.Range(0.5f, 2f);
                c.angularVelocity = UnityEngine.Random.insideUnitSphere * 9f;
                // High linear damping makes sheets drift down slowly instead of dropping.
                c.linearDamping = UnityEngine.Random.Range(1.6f, 2.6f);
                c.angularDamping = 0.3f;
                c.collisionDetectionMode = UnityEngine.CollisionDetectionMode.Discrete;
                SwingBreakable.Keep(a);
            }
        }
        public static void Flakes(UnityEngine.Vector3 at, UnityEngine.Vector3 dir, int count, UnityEngine.Color colour, float size) {
            UnityEngine.Material material;
            // One material is cached per colour. It is rebuilt if the cached one has been
            // destroyed.
            if (!_flake.TryGetValue(colour, out material) || !(material != null)) {
                material = SwingBreakable.Instanced(new UnityEngine.Material(UnityEngine.Shader.Find("Standard") ?? UnityEngine.Shader.Find("Diffuse")){name = "Flake", color = colour});
                _flake[colour] = material;
            }
            for (int i = 0; i < count; i++) {
                UnityEngine.GameObject a = new UnityEngine.GameObject("Flake", new System.Type[]{typeof(UnityEngine.MeshFilter), typeof(UnityEngine.MeshRenderer), typeof(UnityEngine.BoxCollider), typeof(UnityEngine.Rigidbody), typeof(SwingLeaf)});
                float f = size * UnityEngine.Random.Range(0.6f, 1.2f);
                float d = size * UnityEngine.Random.Range(0.7f, ContainedForce);
                a.transform.SetPositionAndRotation(at + UnityEngine.Random.insideUnitSphere * 0.02f, UnityEngine.Random.rotation);
                a.transform.localScale = new UnityEngine.Vector3(f, 0.003f, d);
                a.GetComponent<UnityEngine.MeshFilter>().sharedMesh = SwingPrimitives.Cube;
                UnityEngine.MeshRenderer b = a.GetComponent<UnityEngine.MeshRenderer>();
                b.sharedMaterial = material;
                b.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                UnityEngine.Rigidbody c = a.GetComponent<UnityEngine.Rigidbody>();
                c.mass = 0.004f;
                c.linearVelocity = dir * UnityEngine.Random.Range(0.3f, 1.2f) + UnityEngine.Random.insideUnitSphere * 0.7f + UnityEngine.Vector3.up * UnityEngine.Random.Range(0.1f, 0.5f);
                c.angularVelocity = UnityEngine.Random.insideUnitSphere * 8f;
                // Flakes are damped so they flutter down like the paper sheets.
                c.linearDamping = UnityEngine.Random.Range(HookHolds, 2.5f);
                c.angularDamping = 0.3f;
                c.collisionDetectionMode = UnityEngine.CollisionDetectionMode.Discrete;
                SwingBreakable.Keep(a);
                SwingBreakable.Carried(c);
            }
        }
        public static void Coins(UnityEngine.Vector3 at, UnityEngine.Vector3 dir, int count) {
            if (_coin == null) {
                _coin = new UnityEngine.Material(UnityEngine.Shader.Find("Standard") ?? UnityEngine.Shader.Find("Diffuse")){name = "Coin", color = new UnityEngine.Color(0.78f, 0.68f, 0.42f)};
                _coin.SetFloat("_Metallic", 0.9f);
                _coin.SetFloat("_Glossiness", 0.7f);
                _coin = SwingBreakable.Instanced(_coin);
            }
            for (int i = 0; i < count; i++) {
                UnityEngine.GameObject a = new UnityEngine.GameObject("Coin", new System.Type[]{typeof(UnityEngine.MeshFilter), typeof(UnityEngine.MeshRenderer), typeof(UnityEngine.BoxCollider), typeof(UnityEngine.Rigidbody), typeof(SwingDebris)});
                float d = UnityEngine.Random.Range(0.018f, 0.026f);
                a.transform.SetPositionAndRotation(at + UnityEngine.Random.insideUnitSphere * 0.05f, UnityEngine.Random.rotation);
                a.transform.localScale = new UnityEngine.Vector3(d * 2f, 0.001f, d * 2f);
                a.GetComponent<UnityEngine.MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
                a.GetComponent<UnityEngine.BoxCollider>().size = new UnityEngine.Vector3(1f, 2f, 1f);
                UnityEngine.MeshRenderer b = a.GetComponent<UnityEngine.MeshRenderer>();
                b.sharedMaterial = _coin;
                b.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                UnityEngine.Rigidbody c = a.GetComponent<UnityEngine.Rigidbody>();
                c.mass = 0.008f;
                // Coins pop upward by 1..3 m/s and spin fast, so they scatter before they land.
                c.linearVelocity = dir * UnityEngine.Random.Range(0.5f, 2f) + UnityEngine.Random.insideUnitSphere * HookHolds + UnityEngine.Vector3.up * UnityEngine.Random.Range(1f, 3f);
                c.angularVelocity = UnityEngine.Random.insideUnitSphere * 30f;
                a.GetComponent<SwingDebris>().stuff = SwingBreakable.Stuff.Metal;
                SwingBreakable.Keep(a);
            }
        }
        private static void ShedLeaves(UnityEngine.Vector3 at, UnityEngine.Vector3 dir, int count, UnityEngine.Material mat, float spread) {
            for (int i = 0; i < count; i++) {
                UnityEngine.GameObject a = new UnityEngine.GameObject("Leaf", new System.Type[]{typeof(UnityEngine.MeshFilter), typeof(UnityEngine.MeshRenderer), typeof(UnityEngine.BoxCollider), typeof(UnityEngine.Rigidbody), typeof(SwingLeaf)});
                float l = UnityEngine.Random.Range(0.05f, 0.11f);
                float w = l * UnityEngine.Random.Range(0.45f, 0.8f);
                a.transform.SetPositionAndRotation(at + UnityEngine.Random.insideUnitSphere * spread, UnityEngine.Random.rotation);
                a.transform.localScale = new UnityEngine.Vector3(w, 0.004f, l);
                a.GetComponent<UnityEngine.MeshFilter>().sharedMesh = SwingPrimitives.Cube;
                UnityEngine.MeshRenderer b = a.GetComponent<UnityEngine.MeshRenderer>();
                b.sharedMaterial = mat;
                b.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                UnityEngine.Rigidbody c = a.GetComponent<UnityEngine.Rigidbody>();
                c.mass = 0.012f;
                c.linearVelocity = dir * UnityEngine.Random.Range(0.4f, 1.3f) + UnityEngine.Random.insideUnitSphere * 0.6f + UnityEngine.Vector3.up * UnityEngine.Random.Range(0.1f, 0.5f);
                c.angularVelocity = UnityEngine.Random.insideUnitSphere * 7f;
                c.linearDamping = UnityEngine.Random.Range(2.2f, 3.4f);
                c.angularDamping = 0.25f;
                c.collisionDetectionMode = UnityEngine.CollisionDetectionMode.Discrete;
                SwingBreakable.Keep(a);
            }
        }
        private static UnityEngine.Material Wadding {
            get {
                if (!(SwingBreakable._wadding != null)) {
                    UnityEngine.Material wadding = new UnityEngine.Material(UnityEngine.Shader.Find("Standard") ?? UnityEngine.Shader.Find("Diffuse")){name = "Wadding", color = new UnityEngine.Color(0.9f, 0.88f, 0.82f)};
                    SwingBreakable._wadding = wadding;
                    return wadding;
                }
                return SwingBreakable._wadding;
            }
        }
        private void Chew(UnityEngine.Vector3 at, UnityEngine.Vector3 d, float force) {
            // Each bite adds force / max(1, toughness * 2.4), clamped to 1. The floor of 1 stops
            // low toughness from dividing by a tiny value. Example: toughness 2 and force 1.2 adds
            // 0.25.
            _eaten = UnityEngine.Mathf.Clamp01(_eaten + force / UnityEngine.Mathf.Max(1f, toughness * 2.4f));
            SwingBreakable.Tufts(at, d, force, _material);
            // The bounds are read before the rescale, so the drop below uses the height before
            // this bite.
            UnityEngine.Bounds b = PieceBounds();
            UnityEngine.Vector3 s = base.transform.localScale;
            float f = 1f - StripWidth * UnityEngine.Mathf.Clamp(force, 0.5f, 3f);
            // Height shrinks by the full factor, while width and depth shrink by only 35% of that
            // loss.
            base.transform.localScale = new UnityEngine.Vector3(s.x * UnityEngine.Mathf.Lerp(1f, f, 0.35f), s.y * f, s.z * UnityEngine.Mathf.Lerp(1f, f, 0.35f));
            // The object moves down by half the lost height, so it stays resting on its base
            // rather than floating.
            base.transform.position += UnityEngine.Vector3.down * (b.size.y * (1f - f) * 0.5f);
            Sound(at, false);
            SwingProp.Shove(at, UnityEngine.Vector3.up * 0.02f, 0.8f, 0.03f);
            // Slump runs once the object is fully eaten. _eaten is clamped, so later bites keep it
            // at 1.
            if (_eaten >= 1f) {
                Slump(d, force);
            }
        }
        private static void Tufts(UnityEngine.Vector3 at, UnityEngine.Vector3 d, float force, UnityEngine.Material cover) {
            // Example: force 1 gives round(4.5) = 5 tufts. The count is always 2..7.
            int n = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(2f + force * 2.5f), 2, 7);
            for (int i = 0; i < n; i++) {
                UnityEngine.GameObject a = new UnityEngine.GameObject("Wadding", new System.Type[]{typeof(UnityEngine.MeshFilter), typeof(UnityEngine.MeshRenderer), typeof(UnityEngine.BoxCollider), typeof(UnityEngine.Rigidbody), typeof(SwingDebris)});
                float s = UnityEngine.Random.Range(0.05f, 0.13f);
                a.transform.SetPositionAndRotation(at + UnityEngine.Random.insideUnitSphere * 0.07f, UnityEngine.Random.rotation);
                a.transform.localScale = new UnityEngine.Vector3(s, s * UnityEngine.Random.Range(0.5f, 1f), s * UnityEngine.Random.Range(0.6f, 1.2f));
                a.GetComponent<UnityEngine.MeshFilter>().sharedMesh = SwingPrimitives.Cube;
                UnityEngine.MeshRenderer b = a.GetComponent<UnityEngine.MeshRenderer>();
                // Every third tuft, starting with the first, takes the object's own cover material
                // when there is one. The rest use plain wadding.
                b.sharedMaterial = i % 3 == 0 && cover != null ? cover : SwingBreakable.Wadding;
                b.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                UnityEngine.Rigidbody c = a.GetComponent<UnityEngine.Rigidbody>();
                c.mass = 0.04f;
                c.linearVelocity = (d * UnityEngine.Random.Range(0.6f, 1.6f) + UnityEngine.Random.insideUnitSphere * 0.8f + UnityEngine.Vector3.up * UnityEngine.Random.Range(0.2f, 0.8f)) * (0.7f + force * 0.4f);
                c.angularVelocity = UnityEngine.Random.insideUnitSphere * 5f;
                c.linearDamping = 1.3f;
                c.angularDamping = 2f;
                a.GetComponent<SwingDebris>().stuff = SwingBreakable.Stuff.Soft;
                SwingBreakable.Keep(a);
            }
        }
    }
}
