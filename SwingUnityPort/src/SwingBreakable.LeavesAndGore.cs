/*
 * Spawns short-lived debris and blood effects as static helpers of SwingBreakable: leaf bursts,
 * blood, pools, paper, coloured flakes, coins and wadding tufts. Most pieces are small physics
 * objects built from shared primitive meshes and lazily cached materials, then handed to Keep or
 * KeepBlood. Blood follows one of two paths. Gore calls Spray, then either emits every drop at
 * once as collision particles through LiquidDrops, or spawns up to ContainedPerFrame rigidbody
 * drops and queues the rest in _bleeds for Bleed to release later. Gore also creates the blood and
 * pool materials that Drops, LiquidDrops and Pool render with.
 */
namespace Swing.UnityPort {
    public sealed partial class SwingBreakable : UnityEngine.MonoBehaviour {
        /// <summary>
        /// Decides from the transform's name, and failing that from the material, whether a hit
        /// object counts as foliage. A null transform gives false even when the material would
        /// qualify. For example "FernLarge" matches by name, while "PlantPot" fails the first test
        /// and falls through to the later checks.
        /// </summary>
        private static bool Leafy(UnityEngine.Transform t, UnityEngine.Material mat) {
            if (t == null) {
                return false;
            }
            string name = t.name;
            // "Plant" counts only when "Pot" is absent, so a name such as "PottedPlant" is not
            // accepted by this test. All matches ignore case.
            if (name.IndexOf("Plant", System.StringComparison.OrdinalIgnoreCase) >= 0 && name.IndexOf("Pot", System.StringComparison.OrdinalIgnoreCase) < 0) {
                return true;
            }
            if (name.IndexOf("Foliage", System.StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Crown", System.StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Fern", System.StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Bush", System.StringComparison.OrdinalIgnoreCase) >= 0) {
                return true;
            }
            // The material is classified with a unit scale, and only a Foliage result counts. A
            // null material gives false.
            return mat != null && SwingBreakable.What(mat, UnityEngine.Vector3.one, false) == SwingBreakable.Stuff.Foliage;
        }
        /// <summary>
        /// Sheds leaves just off the hit surface. The count is clamp(round(4 + 3·force), 4, 12):
        /// force 0 gives 4, force 1 gives 7, and force 3 would give 13, which is capped at 12.
        /// Nothing is spawned when Destruction is off or the hit has no collider.
        /// </summary>
        public static void LeafBurst(UnityEngine.RaycastHit hit, UnityEngine.Vector3 dir, float force) {
            if (!Destruction || hit.collider == null) {
                return;
            }
            UnityEngine.Renderer rend = hit.collider.GetComponent<UnityEngine.Renderer>();
            UnityEngine.Material mat = rend != null ? rend.sharedMaterial : null;
            // With no renderer or no shared material on the collider, the leaves take the material
            // returned by AnyLeaf.
            if (mat == null) {
                mat = AnyLeaf();
            }
            // A near-zero direction would normalize badly, so straight down is used in its place.
            UnityEngine.Vector3 along = dir.sqrMagnitude > 1e-06f ? dir.normalized : UnityEngine.Vector3.down;
            // Leaves leave mostly along the surface normal (weight 0.8), tilted a little back
            // against the incoming direction (weight 0.2).
            UnityEngine.Vector3 away = (hit.normal * 0.8f - along * 0.2f).normalized;
            SwingBreakable.ShedLeaves(hit.point + hit.normal * 0.06f, away, UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(4f + force * 3f), 4, 12), mat, 0.1f);
        }
        /// <summary>
        /// The main blood entry point, gated by GoreOn. It passes the unscaled chunk count to
        /// SwingFx.Gore, then raises chunks by gore level before sizing the spray, the drop count
        /// and the pool.
        /// </summary>
        public static void Gore(UnityEngine.Vector3 at, UnityEngine.Vector3 dir, float force, int chunks) {
            if (!GoreOn) {
                return;
            }
            // Both blood materials are built together, guarded only by _blood. Only _blood goes
            // through Instanced. Drops, LiquidDrops and Pool all read these fields, so they depend
            // on Gore having run once.
            if (_blood == null) {
                _blood = new UnityEngine.Material(UnityEngine.Shader.Find("Standard") ?? UnityEngine.Shader.Find("Diffuse")){name = "Blood", color = new UnityEngine.Color(0.36f, 0.02f, 0.03f)};
                _blood.SetFloat("_Glossiness", 0.75f);
                _blood = SwingBreakable.Instanced(_blood);
                _pool = new UnityEngine.Material(UnityEngine.Shader.Find("Standard") ?? UnityEngine.Shader.Find("Diffuse")){name = "BloodPool", color = new UnityEngine.Color(0.3f, 0.015f, 0.025f)};
                _pool.SetFloat("_Glossiness", 0.85f);
            }
            UnityEngine.Vector3 along = dir.sqrMagnitude > 1e-06f ? dir.normalized : UnityEngine.Vector3.down;
            SwingFx.Gore(at, along, force, chunks);
            // Gore3 wins over Gore2. With chunks 2, Gore3 makes 10 and Gore2 makes 6.
            if (Gore3) {
                chunks = chunks * 3 + 4;
            } else if (Gore2) {
                chunks = chunks * 2 + 2;
            }
            // Spray amount is clamp(force, 0.5, 4) · (14 + 4·min(chunks, 8)) · level factor. Force
            // 1 with chunks 2 and no gore level gives 1 · 22 · 1 = 22. Spray then clamps its own
            // particle count to 1..60.
            SwingBreakable.Spray(at, along, UnityEngine.Mathf.Clamp(force, 0.5f, 4f) * (14f + 4f * (float)UnityEngine.Mathf.Min(chunks, 8)) * (Gore3 ? 2.4f : Gore2 ? 1.6f : 1f));
            // Drops = round(6 + 4·force + 3·chunks), clamped to at least 8 and at most 36, 64 or
            // 96 by level. Force 1 with chunks 2 gives 16. Under Gore3, chunks becomes 10 and the
            // result is 40.
            int drops = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(6f + force * 4f + (float)chunks * 3f), 8, Gore3 ? 96 : Gore2 ? 64 : 36);
            // The particle path emits every drop immediately and queues nothing. Its pool cap of
            // 0.65 is the same at every level, though Pool itself lowers any radius above 0.35 to
            // 0.35.
            if (LiquidBlood) {
                SwingBreakable.LiquidDrops(at, along, force, drops);
                SwingBreakable.Pool(at, UnityEngine.Mathf.Clamp(0.08f + 0.025f * (float)chunks, 0.08f, 0.65f));
                return;
            }
            // Only up to ContainedPerFrame rigidbody drops are made on this call. The remainder
            // goes to _bleeds.
            int now = UnityEngine.Mathf.Min(drops, ContainedPerFrame);
            // The immediate drops get _carryNot as it stands. The queued entry gets its own copy,
            // and only when carrying with a non-empty list, so later changes to _carryNot do not
            // reach it.
            UnityEngine.Vector3 carry = _carrying ? _carry : UnityEngine.Vector3.zero;
            SwingBreakable.Drops(at, along, force, now, carry, _carryNot);
            if (drops > now) {
                // SwingCoatBlood.From is captured here so that Bleed can restore it when the
                // queued drops are finally spawned.
                _bleeds.Add(new SwingBreakable.Bleeding{at = at, d = along, force = force, n = drops - now, carry = carry, not = _carrying && _carryNot.Count > 0 ? new System.Collections.Generic.List<UnityEngine.Collider>(_carryNot) : null, from = SwingCoatBlood.From});
                // A single "~SwingGore" object carrying SwingGoreDriver is created the first time
                // anything is queued, and is reused after that.
                if (_goreDriver == null) {
                    _goreDriver = new UnityEngine.GameObject("~SwingGore").AddComponent<SwingGoreDriver>();
                }
            }
            // The pool radius grows 0.025 per chunk from 0.08: chunks 2 gives 0.13. The level caps
            // of 0.36, 0.5 and 0.65 are then cut to 0.35 inside Pool.
            SwingBreakable.Pool(at, UnityEngine.Mathf.Clamp(0.08f + 0.025f * (float)chunks, 0.08f, Gore3 ? 0.65f : Gore2 ? 0.5f : 0.36f));
        }
        /// <summary>
        /// Spawns n rigidbody blood drops. Each is a small, slightly flattened sphere marked as
        /// Flesh debris that lands as Drop. Speed is scaled by force clamped to 0.6..2.5. When n is
        /// zero or negative, nothing is spawned.
        /// </summary>
        private static void Drops(UnityEngine.Vector3 at, UnityEngine.Vector3 d, float force, int n, UnityEngine.Vector3 carry = default, System.Collections.Generic.List<UnityEngine.Collider> not = null) {
            for (int unused = 0; unused < n; unused++) {
                UnityEngine.GameObject drop = new UnityEngine.GameObject("Blood", new System.Type[]{typeof(UnityEngine.MeshFilter), typeof(UnityEngine.MeshRenderer), typeof(UnityEngine.BoxCollider), typeof(UnityEngine.Rigidbody), typeof(SwingDebris)});
                float size = UnityEngine.Random.Range(0.008f, 0.024f);
                drop.transform.SetPositionAndRotation(at + UnityEngine.Random.insideUnitSphere * 0.04f, UnityEngine.Random.rotation);
                drop.transform.localScale = new UnityEngine.Vector3(size, size * 0.85f, size);
                drop.AddComponent<SwingDrop>().size = size;
                drop.GetComponent<UnityEngine.MeshFilter>().sharedMesh = SwingPrimitives.Sphere;
                UnityEngine.MeshRenderer rend = drop.GetComponent<UnityEngine.MeshRenderer>();
                rend.sharedMaterial = _blood;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                UnityEngine.Rigidbody rb = drop.GetComponent<UnityEngine.Rigidbody>();
                rb.mass = 0.01f;
                // Velocity mixes a push along d (from HookHolds to 4), random scatter of up to 1.6
                // and an upward lift of 0.2..1.2, all multiplied by the clamped force.
                rb.linearVelocity = (d * UnityEngine.Random.Range(HookHolds, 4f) + UnityEngine.Random.insideUnitSphere * 1.6f + UnityEngine.Vector3.up * UnityEngine.Random.Range(0.2f, 1.2f)) * UnityEngine.Mathf.Clamp(force, 0.6f, 2.5f);
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 10f;
                SwingDebris debris = drop.GetComponent<SwingDebris>();
                debris.stuff = SwingBreakable.Stuff.Flesh;
                debris.lands = SwingDebris.Lands.Drop;
                SwingBreakable.KeepBlood(drop);
                // Carried runs before Throw, so Throw reads the rigidbody velocity after any
                // change Carried makes.
                SwingBreakable.Carried(rb, carry, not);
                // The drop object itself is passed to Throw, and the radius given is half the drop
                // size.
                SwingCoatBlood.Throw(drop.transform.position, rb.linearVelocity, 1f, 3f, size * 0.5f, drop);
            }
        }
        /// <summary>
        /// Emits n blood droplets from one shared world-space particle system, built on first use.
        /// Emission is off, so particles appear only through Emit. The velocity formula matches
        /// Drops.
        /// </summary>
        private static void LiquidDrops(UnityEngine.Vector3 at, UnityEngine.Vector3 d, float force, int n) {
            if (_liquid == null) {
                UnityEngine.GameObject go = new UnityEngine.GameObject("BloodLiquid");
                _liquid = go.AddComponent<UnityEngine.ParticleSystem>();
                // The system is stopped and cleared so its modules are set while idle. Play at the
                // end then starts simulating the particles that Emit adds.
                _liquid.Stop(true, UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear);
                UnityEngine.ParticleSystem.MainModule main = _liquid.main;
                main.startLifetime = 4f;
                main.startSpeed = 0f;
                main.gravityModifier = 1f;
                main.maxParticles = 4000;
                main.simulationSpace = UnityEngine.ParticleSystemSimulationSpace.World;
                main.playOnAwake = false;
                UnityEngine.ParticleSystem.EmissionModule emission = _liquid.emission;
                emission.enabled = false;
                UnityEngine.ParticleSystem.ShapeModule shape = _liquid.shape;
                shape.enabled = false;
                UnityEngine.ParticleSystem.CollisionModule collision = _liquid.collision;
                collision.enabled = true;
                collision.type = UnityEngine.ParticleSystemCollisionType.World;
                collision.mode = UnityEngine.ParticleSystemCollisionMode.Collision3D;
                collision.quality = UnityEngine.ParticleSystemCollisionQuality.Medium;
                // Particles collide with every layer except layer 2.
                collision.collidesWith = ~(1 << 2);
                collision.bounce = 0f;
                collision.dampen = 1f;
                // Zero bounce, full dampen and full lifetime loss remove a droplet at its first
                // world contact.
                collision.lifetimeLoss = 1f;
                UnityEngine.ParticleSystemRenderer rend = go.GetComponent<UnityEngine.ParticleSystemRenderer>();
                rend.renderMode = UnityEngine.ParticleSystemRenderMode.Mesh;
                rend.mesh = SwingPrimitives.Sphere;
                rend.sharedMaterial = _blood;
                // Velocity alignment together with the z size stretched by 1..1.8 draws each
                // droplet elongated along its motion. Its height is half its width.
                rend.alignment = UnityEngine.ParticleSystemRenderSpace.Velocity;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _liquid.Play();
            }
            UnityEngine.ParticleSystem.EmitParams emit = default;
            for (int i = 0; i < n; i++) {
                float r = UnityEngine.Random.Range(0.008f, 0.024f);
                emit.position = at + UnityEngine.Random.insideUnitSphere * 0.04f;
                emit.velocity = (d * UnityEngine.Random.Range(HookHolds, 4f) + UnityEngine.Random.insideUnitSphere * 1.6f + UnityEngine.Vector3.up * UnityEngine.Random.Range(0.2f, 1.2f)) * UnityEngine.Mathf.Clamp(force, 0.6f, 2.5f);
                emit.startSize3D = new UnityEngine.Vector3(r, r * 0.5f, r * UnityEngine.Random.Range(1f, 1.8f));
                emit.startLifetime = 4f;
                _liquid.Emit(emit, 1);
                // No GameObject is passed to Throw here. The lifetime of 4 matches the particle
                // lifetime.
                SwingCoatBlood.Throw(emit.position, emit.velocity, 1f, 4f, r * 0.5f, null);
            }
        }
        /// <summary>
        /// Releases queued drops, spending at most budget drops across the entries. It walks
        /// backwards so that RemoveAt does not shift entries not yet visited, which also makes the
        /// newest entries go first. Example: budget 10 over entries of 8 (older) and 6 (newest)
        /// spends 6 on the newest and removes it, then spends 4 on the older one, leaving 4. A
        /// budget of zero or less does nothing.
        /// </summary>
        internal static void Bleed(int budget) {
            for (int i = _bleeds.Count - 1; i >= 0 && budget > 0; i--) {
                SwingBreakable.Bleeding bleed = _bleeds[i];
                int n = UnityEngine.Mathf.Min(bleed.n, budget);
                SwingGoreBody from = SwingCoatBlood.From;
                // The From value stored at queue time is swapped in for the Drops call and the
                // previous value is restored afterwards, so the global is unchanged when this
                // returns.
                SwingCoatBlood.From = bleed.from;
                SwingBreakable.Drops(bleed.at, bleed.d, bleed.force, n, bleed.carry, bleed.not);
                SwingCoatBlood.From = from;
                budget -= n;
                bleed.n -= n;
                if (bleed.n <= 0) {
                    _bleeds.RemoveAt(i);
                } else {
                    // The reduced remaining count is written back to the list entry.
                    _bleeds[i] = bleed;
                }
            }
        }
        /// <summary>
        /// Public spray-only blood, gated by GoreOn. A zero direction becomes straight down, as in
        /// Gore.
        /// </summary>
        public static void BloodSpray(UnityEngine.Vector3 at, UnityEngine.Vector3 dir, float count) {
            if (!GoreOn) {
                return;
            }
            SwingBreakable.Spray(at, dir.sqrMagnitude > 1e-06f ? dir.normalized : UnityEngine.Vector3.down, count);
        }
        /// <summary>
        /// Emits a short-lived spray of stretched billboard particles from one lazily built system.
        /// The particle count is count scaled by 0.33 when OwnSprayK is below 1, clamped to 1..60.
        /// For example, 22 with k 0.5 gives round(7.26) = 7 particles at half size, and a count of
        /// 0 still emits 1.
        /// </summary>
        private static void Spray(UnityEngine.Vector3 at, UnityEngine.Vector3 d, float count) {
            if (_spray == null) {
                UnityEngine.GameObject go = new UnityEngine.GameObject("BloodSpray");
                _spray = go.AddComponent<UnityEngine.ParticleSystem>();
                _spray.Stop(true, UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear);
                UnityEngine.ParticleSystem.MainModule main = _spray.main;
                main.startLifetime = new UnityEngine.ParticleSystem.MinMaxCurve(0.25f, 0.6f);
                main.startSpeed = 0f;
                main.startSize = new UnityEngine.ParticleSystem.MinMaxCurve(0.02f, 0.05f);
                main.startColor = new UnityEngine.Color(0.5f, 0.02f, 0.03f, 0.9f);
                main.gravityModifier = 1.6f;
                main.maxParticles = 1500;
                main.simulationSpace = UnityEngine.ParticleSystemSimulationSpace.World;
                main.playOnAwake = false;
                UnityEngine.ParticleSystem.EmissionModule emission = _spray.emission;
                emission.rateOverTime = 0f;
                emission.enabled = false;
                UnityEngine.ParticleSystem.ShapeModule shape = _spray.shape;
                shape.enabled = false;
                UnityEngine.ParticleSystemRenderer rend = go.GetComponent<UnityEngine.ParticleSystemRenderer>();
                rend.sharedMaterial = SwingSmokeSprite.Material;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Stretched particles are capped at 0.015 of the screen, with a small velocity
                // scale on their length.
                rend.maxParticleSize = 0.015f;
                rend.renderMode = UnityEngine.ParticleSystemRenderMode.Stretch;
                rend.velocityScale = 0.02f;
                rend.lengthScale = 1f;
                _spray.Play();
            }
            UnityEngine.ParticleSystem.EmitParams emit = default;
            float k = SwingFx.OwnSprayK;
            int n = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(count * (k < 1f ? 0.33f : 1f)), 1, 60);
            for (int i = 0; i < n; i++) {
                emit.position = at + UnityEngine.Random.insideUnitSphere * 0.03f;
                // The final speed multiplier runs from 0.6 up to ContainedForce.
                emit.velocity = (d * UnityEngine.Random.Range(1f, 5f) + UnityEngine.Random.insideUnitSphere * 2.2f) * UnityEngine.Random.Range(0.6f, ContainedForce);
                emit.startSize3D = UnityEngine.Vector3.one * UnityEngine.Random.Range(0.02f, 0.05f) * k;
                emit.startLifetime = UnityEngine.Random.Range(0.25f, 0.6f);
                emit.startColor = new UnityEngine.Color(0.5f, 0.02f, 0.03f, 0.9f);
                _spray.Emit(emit, 1);
                // The gravity factor of 1.6 passed to Throw matches the system's gravityModifier,
                // and each particle's own lifetime is passed with it.
                SwingCoatBlood.Throw(emit.position, emit.velocity, 1.6f, emit.startLifetime, 0.005f, null);
            }
        }
        /// <summary>
        /// Lays a pool decal on the nearest flat static surface below the point. Radius is capped
        /// at 0.35. The cast starts 5 cm above the point and reaches 4 m. Hits are skipped when
        /// they belong to a rigidbody or to a SwingFleshDummy, or when their normal's y is below
        /// 0.7 (slopes steeper than about 45.6°). When no hit qualifies, nothing is created.
        /// </summary>
        public static void Pool(UnityEngine.Vector3 above, float radius) {
            radius = UnityEngine.Mathf.Min(radius, 0.35f);
            UnityEngine.RaycastHit ground = default;
            bool found = false;
            UnityEngine.RaycastHit[] hits = UnityEngine.Physics.RaycastAll(above + UnityEngine.Vector3.up * 0.05f, UnityEngine.Vector3.down, 4f, -1, UnityEngine.QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++) {
                UnityEngine.RaycastHit hit = hits[i];
                // RaycastAll does not sort its hits, so the nearest qualifying hit is picked by
                // comparing distances.
                if (!(hit.collider.attachedRigidbody != null) && !(hit.collider.GetComponentInParent<SwingFleshDummy>() != null) && !(hit.normal.y < 0.7f) && (!found || hit.distance < ground.distance)) {
                    ground = hit;
                    found = true;
                }
            }
            if (!found) {
                return;
            }
            UnityEngine.GameObject pool = new UnityEngine.GameObject("BloodPool", new System.Type[]{typeof(UnityEngine.MeshFilter), typeof(UnityEngine.MeshRenderer)});
            // The height above the surface is 0.004 plus 0.0002 per step of a counter cycling
            // through 40 values, which keeps up to 40 overlapping pools at distinct heights: at
            // most 0.0118. PavingLift at the ground point is added straight up on top of that.
            pool.transform.position = ground.point + ground.normal * (0.004f + (float)(SwingBreakable._pools++ % 40) * 0.0002f) + UnityEngine.Vector3.up * SwingZooLand.PavingLift(ground.point.x, ground.point.z);
            pool.transform.rotation = UnityEngine.Quaternion.FromToRotation(UnityEngine.Vector3.up, ground.normal) * UnityEngine.Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f);
            // The footprint is an uneven oval: x is radius·0.8..1.2 and z is
            // radius·0.6..ContainedForce on a unit disc mesh.
            pool.transform.localScale = new UnityEngine.Vector3(radius * UnityEngine.Random.Range(0.8f, 1.2f), 1f, radius * UnityEngine.Random.Range(0.6f, ContainedForce));
            if (SwingBreakable._disc == null) {
                // The 14-segment unit disc is built once and shared by every pool.
                SwingBreakable._disc = SwingCourseMission.Disc(1f, 14);
            }
            pool.GetComponent<UnityEngine.MeshFilter>().sharedMesh = SwingBreakable._disc;
            UnityEngine.MeshRenderer rend = pool.GetComponent<UnityEngine.MeshRenderer>();
            rend.sharedMaterial = _pool;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            SwingPoolSpread spread = pool.AddComponent<SwingPoolSpread>();
            spread.full = pool.transform.localScale;
            // Wait is 0.08 s plus the fall time √(2h/9.81) from the spawn height, with h clamped
            // to 0..2.5 m. For h = 1.2 this gives about 0.08 + 0.49 = 0.57 s. Spread is 1.5 +
            // 10·radius, so 2.8 for radius 0.13.
            spread.wait = 0.08f + UnityEngine.Mathf.Sqrt(2f * UnityEngine.Mathf.Clamp(above.y - ground.point.y, 0f, 2.5f) / 9.81f);
            spread.spread = 1.5f + radius * 10f;
            // The full size must be recorded before this shrink, because the pool starts at 0.001
            // of that size.
            pool.transform.localScale = spread.full * 0.001f;
            SwingBreakable.Keep(pool);
            SwingReplay.NoteLaid(pool);
            SwingReplay.Adopt(pool);
            // The wet area handed to SwingCarGore is 1.3 times the pool radius.
            SwingCarGore.Wet(ground.point, radius * 1.3f, 0.8f, 120f);
        }
        /// <summary>
        /// Scatters count newsprint sheets, 3 mm thick and 0.14..0.3 wide, with length from 1.1 up
        /// to HookHolds times the width. Their speed does not depend on any force. High linear
        /// damping slows them quickly.
        /// </summary>
        public static void Paper(UnityEngine.Vector3 at, UnityEngine.Vector3 dir, int count) {
            if (_paper == null) {
                _paper = SwingBreakable.Instanced(new UnityEngine.Material(UnityEngine.Shader.Find("Standard") ?? UnityEngine.Shader.Find("Diffuse")){name = "Newsprint", color = new UnityEngine.Color(0.86f, 0.85f, 0.8f)});
            }
            for (int i = 0; i < count; i++) {
                UnityEngine.GameObject sheet = new UnityEngine.GameObject("Paper", new System.Type[]{typeof(UnityEngine.MeshFilter), typeof(UnityEngine.MeshRenderer), typeof(UnityEngine.BoxCollider), typeof(UnityEngine.Rigidbody), typeof(SwingLeaf)});
                float w = UnityEngine.Random.Range(0.14f, 0.3f);
                float l = w * UnityEngine.Random.Range(1.1f, HookHolds);
                sheet.transform.SetPositionAndRotation(at + UnityEngine.Random.insideUnitSphere * 0.15f, UnityEngine.Random.rotation);
                sheet.transform.localScale = new UnityEngine.Vector3(w, 0.003f, l);
                sheet.GetComponent<UnityEngine.MeshFilter>().sharedMesh = SwingPrimitives.Cube;
                UnityEngine.MeshRenderer rend = sheet.GetComponent<UnityEngine.MeshRenderer>();
                rend.sharedMaterial = _paper;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                UnityEngine.Rigidbody rb = sheet.GetComponent<UnityEngine.Rigidbody>();
                rb.mass = 0.01f;
                rb.linearVelocity = dir * UnityEngine.Random.Range(1f, 3f) + UnityEngine.Random.insideUnitSphere * 1.2f + UnityEngine.Vector3.up * UnityEngine.Random.Range(0.5f, 2f);
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 9f;
                rb.linearDamping = UnityEngine.Random.Range(1.6f, 2.6f);
                rb.angularDamping = 0.3f;
                rb.collisionDetectionMode = UnityEngine.CollisionDetectionMode.Discrete;
                SwingBreakable.Keep(sheet);
            }
        }
        /// <summary>
        /// Scatters thin coloured flakes of the given size, with one material cached per colour in
        /// _flake.
        /// </summary>
        public static void Flakes(UnityEngine.Vector3 at, UnityEngine.Vector3 dir, int count, UnityEngine.Color colour, float size) {
            UnityEngine.Material material;
            // Unity's overloaded null test also treats a destroyed cached material as missing, so
            // a fresh one is made and stored under that colour.
            if (!_flake.TryGetValue(colour, out material) || !(material != null)) {
                material = SwingBreakable.Instanced(new UnityEngine.Material(UnityEngine.Shader.Find("Standard") ?? UnityEngine.Shader.Find("Diffuse")){name = "Flake", color = colour});
                _flake[colour] = material;
            }
            for (int i = 0; i < count; i++) {
                UnityEngine.GameObject flake = new UnityEngine.GameObject("Flake", new System.Type[]{typeof(UnityEngine.MeshFilter), typeof(UnityEngine.MeshRenderer), typeof(UnityEngine.BoxCollider), typeof(UnityEngine.Rigidbody), typeof(SwingLeaf)});
                float w = size * UnityEngine.Random.Range(0.6f, 1.2f);
                float l = size * UnityEngine.Random.Range(0.7f, ContainedForce);
                flake.transform.SetPositionAndRotation(at + UnityEngine.Random.insideUnitSphere * 0.02f, UnityEngine.Random.rotation);
                flake.transform.localScale = new UnityEngine.Vector3(w, 0.003f, l);
                flake.GetComponent<UnityEngine.MeshFilter>().sharedMesh = SwingPrimitives.Cube;
                UnityEngine.MeshRenderer rend = flake.GetComponent<UnityEngine.MeshRenderer>();
                rend.sharedMaterial = material;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                UnityEngine.Rigidbody rb = flake.GetComponent<UnityEngine.Rigidbody>();
                rb.mass = 0.004f;
                rb.linearVelocity = dir * UnityEngine.Random.Range(0.3f, 1.2f) + UnityEngine.Random.insideUnitSphere * 0.7f + UnityEngine.Vector3.up * UnityEngine.Random.Range(0.1f, 0.5f);
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 8f;
                rb.linearDamping = UnityEngine.Random.Range(HookHolds, 2.5f);
                rb.angularDamping = 0.3f;
                rb.collisionDetectionMode = UnityEngine.CollisionDetectionMode.Discrete;
                SwingBreakable.Keep(flake);
                // Only flakes are passed to Carried here, with no carry velocity or excluded
                // colliders.
                SwingBreakable.Carried(rb);
            }
        }
        /// <summary>
        /// Scatters spinning metal coins: flat cylinders 0.036..0.052 across, with a cached
        /// metallic material.
        /// </summary>
        public static void Coins(UnityEngine.Vector3 at, UnityEngine.Vector3 dir, int count) {
            if (_coin == null) {
                _coin = new UnityEngine.Material(UnityEngine.Shader.Find("Standard") ?? UnityEngine.Shader.Find("Diffuse")){name = "Coin", color = new UnityEngine.Color(0.78f, 0.68f, 0.42f)};
                _coin.SetFloat("_Metallic", 0.9f);
                _coin.SetFloat("_Glossiness", 0.7f);
                _coin = SwingBreakable.Instanced(_coin);
            }
            for (int i = 0; i < count; i++) {
                UnityEngine.GameObject coin = new UnityEngine.GameObject("Coin", new System.Type[]{typeof(UnityEngine.MeshFilter), typeof(UnityEngine.MeshRenderer), typeof(UnityEngine.BoxCollider), typeof(UnityEngine.Rigidbody), typeof(SwingDebris)});
                float r = UnityEngine.Random.Range(0.018f, 0.026f);
                coin.transform.SetPositionAndRotation(at + UnityEngine.Random.insideUnitSphere * 0.05f, UnityEngine.Random.rotation);
                coin.transform.localScale = new UnityEngine.Vector3(r * 2f, 0.001f, r * 2f);
                coin.GetComponent<UnityEngine.MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
                // The collider's local y size of 2, scaled by the 0.001 thickness, gives a 0.002
                // world-unit slab. Its x and z match the coin's diameter.
                coin.GetComponent<UnityEngine.BoxCollider>().size = new UnityEngine.Vector3(1f, 2f, 1f);
                UnityEngine.MeshRenderer rend = coin.GetComponent<UnityEngine.MeshRenderer>();
                rend.sharedMaterial = _coin;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                UnityEngine.Rigidbody rb = coin.GetComponent<UnityEngine.Rigidbody>();
                rb.mass = 0.008f;
                rb.linearVelocity = dir * UnityEngine.Random.Range(0.5f, 2f) + UnityEngine.Random.insideUnitSphere * HookHolds + UnityEngine.Vector3.up * UnityEngine.Random.Range(1f, 3f);
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 30f;
                coin.GetComponent<SwingDebris>().stuff = SwingBreakable.Stuff.Metal;
                SwingBreakable.Keep(coin);
            }
        }
        /// <summary>
        /// Spawns count leaf cards 0.05..0.11 long, with width 45..80% of length, within spread of
        /// the point. LeafBurst calls this with a spread of 0.1.
        /// </summary>
        private static void ShedLeaves(UnityEngine.Vector3 at, UnityEngine.Vector3 dir, int count, UnityEngine.Material mat, float spread) {
            for (int i = 0; i < count; i++) {
                UnityEngine.GameObject leaf = new UnityEngine.GameObject("Leaf", new System.Type[]{typeof(UnityEngine.MeshFilter), typeof(UnityEngine.MeshRenderer), typeof(UnityEngine.BoxCollider), typeof(UnityEngine.Rigidbody), typeof(SwingLeaf)});
                float l = UnityEngine.Random.Range(0.05f, 0.11f);
                float w = l * UnityEngine.Random.Range(0.45f, 0.8f);
                leaf.transform.SetPositionAndRotation(at + UnityEngine.Random.insideUnitSphere * spread, UnityEngine.Random.rotation);
                leaf.transform.localScale = new UnityEngine.Vector3(w, 0.004f, l);
                leaf.GetComponent<UnityEngine.MeshFilter>().sharedMesh = SwingPrimitives.Cube;
                UnityEngine.MeshRenderer rend = leaf.GetComponent<UnityEngine.MeshRenderer>();
                rend.sharedMaterial = mat;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                UnityEngine.Rigidbody rb = leaf.GetComponent<UnityEngine.Rigidbody>();
                rb.mass = 0.012f;
                rb.linearVelocity = dir * UnityEngine.Random.Range(0.4f, 1.3f) + UnityEngine.Random.insideUnitSphere * 0.6f + UnityEngine.Vector3.up * UnityEngine.Random.Range(0.1f, 0.5f);
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 7f;
                rb.linearDamping = UnityEngine.Random.Range(2.2f, 3.4f);
                rb.angularDamping = 0.25f;
                rb.collisionDetectionMode = UnityEngine.CollisionDetectionMode.Discrete;
                SwingBreakable.Keep(leaf);
            }
        }
        /// <summary>
        /// The shared wadding material is created on first read and cached. Unlike the other cached
        /// materials, it is not passed through Instanced.
        /// </summary>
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
        /// <summary>
        /// Handles one bite into a soft piece. _eaten gains force / max(1, 2.4·toughness), capped
        /// at 1. With toughness 1, force 1.2 adds 0.5, so the second such bite reaches 1 and calls
        /// Slump. Each bite also throws tufts, plays a sound, nudges nearby props and squashes the
        /// piece.
        /// </summary>
        private void Chew(UnityEngine.Vector3 at, UnityEngine.Vector3 d, float force) {
            _eaten = UnityEngine.Mathf.Clamp01(_eaten + force / UnityEngine.Mathf.Max(1f, toughness * 2.4f));
            SwingBreakable.Tufts(at, d, force, _material);
            // Bounds are read before the scale changes, so the downward shift uses the height
            // before this bite.
            UnityEngine.Bounds b = PieceBounds();
            UnityEngine.Vector3 s = base.transform.localScale;
            // f = 1 − StripWidth·clamp(force, 0.5, 3). Height scales by f, and width and depth
            // shrink only 35% as much. If f is 0.9, y scales by 0.9 and x and z by 0.965.
            float f = 1f - StripWidth * UnityEngine.Mathf.Clamp(force, 0.5f, 3f);
            base.transform.localScale = new UnityEngine.Vector3(s.x * UnityEngine.Mathf.Lerp(1f, f, 0.35f), s.y * f, s.z * UnityEngine.Mathf.Lerp(1f, f, 0.35f));
            // The piece is lowered by half of the height it lost.
            base.transform.position += UnityEngine.Vector3.down * (b.size.y * (1f - f) * 0.5f);
            Sound(at, false);
            SwingProp.Shove(at, UnityEngine.Vector3.up * 0.02f, 0.8f, 0.03f);
            if (_eaten >= 1f) {
                Slump(d, force);
            }
        }
        /// <summary>
        /// Throws round(2 + 2.5·force) soft debris tufts, clamped to 2..7. Force 2 gives 7 and
        /// force 0.4 gives 3. The tufts at indices 0, 3 and 6 use the piece's cover material when
        /// one is given, and the rest use Wadding.
        /// </summary>
        private static void Tufts(UnityEngine.Vector3 at, UnityEngine.Vector3 d, float force, UnityEngine.Material cover) {
            int n = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(2f + force * 2.5f), 2, 7);
            for (int i = 0; i < n; i++) {
                UnityEngine.GameObject tuft = new UnityEngine.GameObject("Wadding", new System.Type[]{typeof(UnityEngine.MeshFilter), typeof(UnityEngine.MeshRenderer), typeof(UnityEngine.BoxCollider), typeof(UnityEngine.Rigidbody), typeof(SwingDebris)});
                float s = UnityEngine.Random.Range(0.05f, 0.13f);
                tuft.transform.SetPositionAndRotation(at + UnityEngine.Random.insideUnitSphere * 0.07f, UnityEngine.Random.rotation);
                tuft.transform.localScale = new UnityEngine.Vector3(s, s * UnityEngine.Random.Range(0.5f, 1f), s * UnityEngine.Random.Range(0.6f, 1.2f));
                tuft.GetComponent<UnityEngine.MeshFilter>().sharedMesh = SwingPrimitives.Cube;
                UnityEngine.MeshRenderer rend = tuft.GetComponent<UnityEngine.MeshRenderer>();
                rend.sharedMaterial = i % 3 == 0 && cover != null ? cover : SwingBreakable.Wadding;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                UnityEngine.Rigidbody rb = tuft.GetComponent<UnityEngine.Rigidbody>();
                rb.mass = 0.04f;
                // The speed factor is 0.7 + 0.4·force and is not clamped, so strong hits throw
                // tufts proportionally faster.
                rb.linearVelocity = (d * UnityEngine.Random.Range(0.6f, 1.6f) + UnityEngine.Random.insideUnitSphere * 0.8f + UnityEngine.Vector3.up * UnityEngine.Random.Range(0.2f, 0.8f)) * (0.7f + force * 0.4f);
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 5f;
                rb.linearDamping = 1.3f;
                rb.angularDamping = 2f;
                tuft.GetComponent<SwingDebris>().stuff = SwingBreakable.Stuff.Soft;
                SwingBreakable.Keep(tuft);
            }
        }
    }
}
