/*
 * Ends a breakable prop in one of several ways: soft props slump into a few loose slabs, pushes
 * build up lean until the prop tips, comes loose or is battered, hung props wear a hook until they
 * fall as one welded body, and collisions are turned into nudges or hits. Slump and Unhang both
 * end in Finish, which plays effects, flings the attachments in alsoTakes, disposes this component
 * and then calls Restructure. Static helpers route a shot to whatever owns the collider it struck,
 * and break up wreckage already lying on the ground.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    // A prop that gives way once the fight on it is lost — flung across the
    // block or dropped where it stood.
    public sealed partial class SwingBreakable : MonoBehaviour
    {
        // Soft props sag into a few loose slabs instead of shattering.
        private void Slump(Vector3 dir, float force)
        {
            // Setting _gone first makes any later call a no-op, so a second slump spawns nothing.
            if (_gone) return;
            _gone = true;
            Bounds bounds = PieceBounds();
            Vector3 size = bounds.size;
            Vector3 centre = bounds.center;
            // The slab count comes from the bounds diagonal: a size magnitude of 1.5 gives 3.3,
            // which rounds to 3. The clamp keeps a tiny prop at 2 slabs and a large one at no more
            // than 5.
            int count = Mathf.Clamp(Mathf.RoundToInt(size.magnitude * 2.2f), 2, 5);
            for (int n = 0; n < count; n++)
            {
                var go = new GameObject("Bedding", typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider), typeof(Rigidbody), typeof(SwingDebris));
                // Each slab takes its share of the width with ±20% jitter, and only 30–55% of the
                // height and 60–95% of the depth, so the pile stays lower than the prop was.
                var scale = new Vector3(
                    size.x / Mathf.Max(1, count) * UnityEngine.Random.Range(0.8f, 1.2f),
                    size.y * UnityEngine.Random.Range(0.3f, 0.55f),
                    size.z * UnityEngine.Random.Range(0.6f, 0.95f));
                // Slabs scatter within half the bounds on x and z and ±0.2 vertically, and take
                // the prop's rotation plus a small random tilt.
                go.transform.SetPositionAndRotation(
                    centre + new Vector3(
                        UnityEngine.Random.Range(-0.5f, 0.5f) * size.x * 0.5f,
                        UnityEngine.Random.Range(-0.2f, 0.2f),
                        UnityEngine.Random.Range(-0.3f, 0.3f) * size.z * 0.5f),
                    transform.rotation * Quaternion.Euler(
                        UnityEngine.Random.Range(-18f, 18f),
                        UnityEngine.Random.Range(-30f, 30f),
                        UnityEngine.Random.Range(-18f, 18f)));
                go.transform.localScale = scale;
                go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
                var ren = go.GetComponent<MeshRenderer>();
                ren.sharedMaterial = _material;
                ren.shadowCastingMode = ShadowCastingMode.Off;
                var rb = go.GetComponent<Rigidbody>();
                // Mass is the slab volume times 110, floored at 0.3. For example, a 0.4×0.2×0.5
                // slab weighs 4.4.
                rb.mass = Mathf.Max(0.3f, scale.x * scale.y * scale.z * 110f);
                // The slabs drift a quarter of the way along the push and slightly down, scaled by
                // force clamped to 0.5–3. The heavy damping makes them settle instead of tumbling
                // far.
                rb.linearVelocity = (dir * 0.25f + Vector3.down * 0.2f) * Mathf.Clamp(force, 0.5f, 3f);
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 1.2f;
                rb.linearDamping = 0.9f;
                rb.angularDamping = 1.6f;
                // Tagging the slabs Soft sends later shots on them into the tuft-and-shrink branch
                // of ShootDebris.
                go.GetComponent<SwingDebris>().stuff = Stuff.Soft;
                Keep(go);
            }
            // Passing zero chips means soft props never throw splinters.
            Finish(centre, dir, force, 0);
        }

        // A push that is not a blow: it leans the prop, and a prop leaned far
        // enough tips, comes loose or is battered apart. Hung props wear their
        // hook instead.
        public void Nudge(Vector3 at, Vector3 dir, float impulse)
        {
            // Pushes do nothing when the prop is gone, destruction is off, or the impulse is zero
            // or negative.
            if (_gone || !Destruction || impulse <= 0f) return;
            if (anatomy && KeepsBreaking) return;
            SwingReplay.Touch(transform);
            Bounds bounds = PieceBounds();
            float height = Mathf.Max(0.15f, bounds.size.y);
            // This is the fraction of the prop's height where the push lands: 0 at the base and 1
            // at the top. The 0.15 floor keeps flat props from dividing by nearly zero.
            float up = Mathf.Clamp01((at.y - bounds.min.y) / height);
            // For a prop 0.9 tall, a push at the top gets leverage 1.75 and one at the base gets
            // 0.25. Taller props tip more easily.
            float leverage = (0.25f + 1.5f * up) * (height / 0.9f);
            if (hung)
            {
                // A hung prop turns 40% of the impulse into hook wear instead of lean. A zero
                // direction falls back to forward.
                Hook(at, dir.sqrMagnitude > 1e-06f ? dir.normalized : Vector3.forward, impulse * 0.4f);
                return;
            }
            // Lean only grows here, so many small pushes still tip the prop once the total passes
            // TipAt.
            _lean += impulse * leverage;
            if (_lean < TipAt) return;
            // Only the horizontal part of the push decides the fall direction. A near-vertical
            // push picks a random flat direction.
            var flat = new Vector3(dir.x, 0f, dir.z);
            if (flat.sqrMagnitude < 0.0001f) flat = RandomFlat();
            if (stuff == Stuff.Foliage)
            {
                // The loosening force is lean×0.12 clamped to 0.4–2.5, so a lean of 10 gives 1.2.
                ComeLoose(flat, Mathf.Clamp(_lean * 0.12f, 0.4f, 2.5f), null);
                return;
            }
            // Parts are ensured only on the paths that batter or topple. Foliage returns before
            // this.
            EnsureParts();
            if (stuff == Stuff.Appliance)
            {
                // Appliances are battered with twice their toughness instead of toppling.
                Batter(at, flat.normalized, toughness * 2f);
                return;
            }
            Topple(flat, Mathf.Clamp(_lean * 0.12f, 0.4f, 2.5f));
        }

        // Blows far from the centre wear the hook faster; once it is worn
        // through the whole prop swings free.
        private bool Hook(Vector3 at, Vector3 dir, float force)
        {
            Bounds bounds = PieceBounds();
            // Reach is the larger horizontal half-extent, floored at 0.05 so a needle-thin prop
            // still gives a finite ratio.
            float reach = Mathf.Max(0.05f, Mathf.Max(bounds.extents.x, bounds.extents.z));
            Vector3 offset = at - bounds.center;
            offset.y = 0f;
            // Edge is 0 at the centre and 1 at the rim or beyond.
            float edge = Mathf.Clamp01(offset.magnitude / reach);
            // Each blow adds force times 0.7 to 1.5, depending on edge. For example, force 2 at
            // the rim adds 3 wear.
            _hookWear += force * (0.7f + 0.8f * edge);
            // Returns false while the hook holds, and true only after Unhang has run.
            if (_hookWear < HookHolds) return false;
            Unhang(at, dir, force);
            return true;
        }

        private void Unhang(Vector3 at, Vector3 dir, float force)
        {
            if (_gone) return;
            EnsureParts();
            // Only parts still alive are welded into the falling body. Broken parts stay out.
            var alive = new List<int>();
            for (int i = 0; i < _parts.Length; i++)
            {
                if (_parts[i].alive) alive.Add(i);
            }
            Bounds bounds = PieceBounds();
            Vector3 centre = bounds.center;
            // The swing runs along the thinner horizontal axis, then flips to face the same side
            // as the blow.
            Vector3 swing = bounds.extents.x < bounds.extents.z ? Vector3.right : Vector3.forward;
            if (Vector3.Dot(swing, dir) < 0f) swing = -swing;
            // The prop keeps a fixed sideways swing of 0.6 plus a quarter of the blow direction
            // scaled by force clamped to 0.5–3.
            Vector3 velocity = swing * 0.6f + dir * 0.25f * Mathf.Clamp(force, 0.5f, 3f);
            // Hung is cleared and _gone set before welding, so later blows neither wear the hook
            // nor start a second unhang.
            hung = false;
            _gone = true;
            Rigidbody body = WeldParts(alive, velocity, Vector3.zero);
            if (body != null)
            {
                if (alsoTakes != null)
                {
                    foreach (Transform t in alsoTakes)
                    {
                        if (t == null) continue;
                        // An attachment without a collider gets a unit box before it is
                        // reparented, so it collides as part of the falling body.
                        if (t.GetComponent<Collider>() == null) t.gameObject.AddComponent<BoxCollider>().size = Vector3.one;
                        SwingBulletMark.Carry(t, body.transform);
                        // Passing true keeps each attachment where it was in the world while it
                        // moves under the body.
                        t.SetParent(body.transform, true);
                    }
                }
                // Clearing alsoTakes stops ReleaseAttachments in Finish from flinging these
                // attachments a second time.
                alsoTakes = null;
                Vector3 across = Vector3.Cross(Vector3.up, swing);
                // The spin mostly rocks the body about the axis across the swing, with smaller
                // wobble about the swing and vertical axes.
                body.angularVelocity = across * UnityEngine.Random.Range(-2.5f, 2.5f)
                    + swing * UnityEngine.Random.Range(-1f, 1f)
                    + Vector3.up * UnityEngine.Random.Range(-1.5f, 1.5f);
                body.linearVelocity = velocity + Vector3.down * 0.3f;
            }
            // An unhung prop throws two splinters when its stuff allows them.
            Finish(centre, dir, force, 2);
        }

        internal void Struck(Collision c)
        {
            // Only hits from rigidbodies with at least one contact count.
            if (!Destruction || _gone || c.rigidbody == null || c.contactCount == 0) return;
            if (c.rigidbody.GetComponent<SwingDebris>() != null)
            {
                // Debris never breaks a prop directly. Above a momentum of 4 it nudges with 9% of
                // that momentum: 2 kg at 3 m/s gives 6, so an impulse of 0.54.
                float momentum = c.rigidbody.mass * c.relativeVelocity.magnitude;
                if (momentum > 4f) Nudge(c.GetContact(0).point, -c.GetContact(0).normal, momentum * 0.09f);
                return;
            }
            float speed = c.relativeVelocity.magnitude;
            var motor = c.rigidbody.GetComponent<SwingPlayerMotor>();
            bool player = motor != null;
            // Players must exceed a speed threshold that their motor derives from 13. Every other
            // body needs 4.5.
            if (speed < (player ? motor.BodyBreakSpeed(13f) : 4.5f)) return;
            // Mass is clamped to 1–120, so heavy bodies can't overwhelm the hit. A 60 kg body at 6
            // m/s gives a force of 4.32.
            float mass = Mathf.Clamp(c.rigidbody.mass, 1f, 120f);
            Hit(c.GetContact(0).point, -c.GetContact(0).normal, speed * mass * 0.012f);
        }

        private void OnCollisionEnter(Collision c) { Struck(c); }

        // Releases whatever was bolted on before this setpiece splits.
        private void ReleaseAttachments(Vector3 centre, float blast)
        {
            if (alsoTakes != null)
            {
                foreach (Transform t in alsoTakes)
                {
                    if (t == null) continue;
                    var loose = t.GetComponent<SwingBreakable>();
                    // Attachments that are themselves breakables already marked loose are left
                    // alone.
                    if (loose != null && loose._loose) continue;
                    var ren = t.GetComponent<Renderer>();
                    // An attachment without a renderer is treated as a 0.2 box at its position.
                    var b = ren != null ? ren.bounds : new Bounds(t.position, Vector3.one * 0.2f);
                    var go = t.gameObject;
                    if (go.GetComponent<Collider>() == null) go.AddComponent<BoxCollider>().size = Vector3.one;
                    // Each attachment gets its own Fallen carrier at its bounds centre, and the
                    // rigidbody lives on the carrier.
                    var free = new GameObject("Fallen");
                    free.transform.position = b.center;
                    SwingBulletMark.Carry(t, free.transform);
                    t.SetParent(free.transform, true);
                    var rb = free.AddComponent<Rigidbody>();
                    // Mass is the volume times 300, floored at SplitShort.
                    rb.mass = Mathf.Max(SplitShort, b.size.x * b.size.y * b.size.z * 300f);
                    // Attachments fly out from the break centre with an upward share of SplitLong,
                    // scaled by 0.6 of blast. Finish clamps blast to 0.5–5.
                    rb.linearVelocity = ((b.center - centre).normalized + Vector3.up * SplitLong) * blast * 0.6f;
                    rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 4f;
                    rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                    var loosePiece = t.GetComponent<SwingBreakable>();
                    // Attached foliage that hasn't broken yet falls as foliage debris with its own
                    // density and lighter damping, and is handed the carrier through ComeLoose.
                    bool standingFoliage = loosePiece != null && !loosePiece._gone &&
                        loosePiece.stuff == Stuff.Foliage;
                    free.AddComponent<SwingDebris>().stuff = standingFoliage ? Stuff.Foliage : this.stuff;
                    if (standingFoliage)
                    {
                        rb.mass = Mathf.Max(SplitShort, b.size.x * b.size.y * b.size.z * Density(Stuff.Foliage));
                        rb.linearDamping = 0.4f;
                        rb.angularDamping = 0.8f;
                        loosePiece.ComeLoose(default, 0f, free);
                    }
                    Keep(free);
                }
            }
            alsoTakes = null;
            // The light fixture is broken once, and -1 then marks that none remains.
            if (lightFixture >= 0 && SwingApartmentLights.Instance != null)
            {
                SwingApartmentLights.Instance.BreakFixture(lightFixture);
                lightFixture = -1;
            }
        }

        private void Finish(Vector3 centre, Vector3 dir, float force, int chips)
        {
            _gone = true;
            // Splinters appear only when chips are asked for and the stuff is unset or brittle.
            if (chips > 0 && (stuff == default(Stuff) || Brittle(stuff)))
                Splinters(centre, dir, chips, _material);
            if (!anatomy) SwingFx.Collapse(centre, PieceBounds().size.magnitude);
            Sound(centre, true);
            SwingProp.Shove(centre, Vector3.up * 0.05f, 1.6f, 0.12f);
            // Attachments are released before Dispose, while alsoTakes and the centre are still
            // valid.
            ReleaseAttachments(centre, Mathf.Clamp(force, 0.5f, 5f));
            Dispose();
            // Restructure can still run because Unity's Destroy takes effect only at the end of
            // the frame.
            Restructure();
        }

        private void Dispose()
        {
            _gone = true;
            Unregister();
            // A welded breakable removes only its part component and itself. Its GameObject stays
            // as part of the welded body.
            if (_welded)
            {
                var part = GetComponent<SwingBreakablePart>();
                if (part != null) Destroy(part);
                Destroy(this);
                return;
            }
            SwingBulletMark.ClearFor(transform);
            Transform parent = transform.parent;
            // If the parent is debris holding no other breakable, the parent is ghosted and
            // destroyed with this one. The count of 1 includes this component.
            if (parent != null && parent.GetComponent<SwingDebris>() != null &&
                parent.GetComponentsInChildren<SwingBreakable>().Length <= 1)
            {
                SwingReplay.Ghost(parent.gameObject);
                Destroy(parent.gameObject);
            }
            if (_carrier != null)
            {
                SwingReplay.Ghost(_carrier);
                Destroy(_carrier);
            }
            SwingReplay.Ghost(gameObject);
            Destroy(gameObject);
        }

        private void Splinters(Vector3 at, Vector3 dir, int count, Material mat)
        {
            Chips(at, dir, count, mat != null ? mat : _material, stuff, 0.08f, 0.28f);
        }

        private static void Chips(Vector3 at, Vector3 dir, int count, Material mat, Stuff stuff, float shortest, float longest)
        {
            // The material is instanced once and shared by every splinter in this burst.
            mat = Instanced(mat);
            for (int n = 0; n < count; n++)
            {
                float length = UnityEngine.Random.Range(shortest, longest);
                var go = new GameObject("Splinter", typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider), typeof(Rigidbody), typeof(SwingDebris));
                // Splinters fly along the blow with a random spread and an upward kick, at 2.5–6
                // m/s.
                Vector3 velocity = (dir + UnityEngine.Random.insideUnitSphere * 0.55f + Vector3.up * UnityEngine.Random.Range(0.1f, 0.6f))
                    * UnityEngine.Random.Range(2.5f, 6f);
                // LookRotation points the splinter's z axis along its velocity, and that is the
                // axis scaled to its length.
                go.transform.SetPositionAndRotation(
                    at + UnityEngine.Random.insideUnitSphere * 0.08f,
                    Quaternion.LookRotation(velocity.normalized, UnityEngine.Random.onUnitSphere));
                go.transform.localScale = new Vector3(UnityEngine.Random.Range(0.006f, 0.02f), UnityEngine.Random.Range(0.006f, 0.02f), length);
                go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
                var ren = go.GetComponent<MeshRenderer>();
                ren.sharedMaterial = mat;
                ren.shadowCastingMode = ShadowCastingMode.Off;
                var rb = go.GetComponent<Rigidbody>();
                rb.mass = 0.05f;
                rb.linearVelocity = velocity;
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 16f;
                go.GetComponent<SwingDebris>().stuff = stuff;
                Keep(go);
                Carried(rb);
            }
        }

        private void Sound(Vector3 at, bool broke)
        {
            switch (stuff)
            {
                case Stuff.Metal:
                case Stuff.Appliance:
                    // A break plays at full volume, and a mere hit plays at about half.
                    SwingSfx.BulletImpact(at, SwingSfx.Surface.SheetMetal, broke ? 1f : 0.5f);
                    return;
                case Stuff.Stone:
                    SwingSfx.BulletImpact(at, SwingSfx.Surface.Ceramic, broke ? 1f : 0.5f);
                    return;
                case Stuff.Screen:
                    SwingSfx.BulletImpact(at, broke ? SwingSfx.Surface.ScreenBreak : SwingSfx.Surface.ScreenHit, broke ? 1f : 0.6f);
                    return;
                case Stuff.Flesh:
                    SwingSfx.BulletImpact(at, SwingSfx.Surface.Body, broke ? 1f : 0.7f);
                    return;
                case Stuff.Bone:
                    // Bone shares the ceramic sound but plays quieter than stone.
                    SwingSfx.BulletImpact(at, SwingSfx.Surface.Ceramic, broke ? 0.8f : 0.45f);
                    return;
                case Stuff.Soft:
                    SwingSfx.BulletImpact(at, SwingSfx.Surface.Upholstery, broke ? 1f : 0.5f);
                    return;
                case Stuff.Foliage:
                    SwingSfx.BulletImpact(at, SwingSfx.Surface.Foliage, broke ? 1f : 0.5f);
                    return;
                default:
                    // Any stuff not listed here sounds like wood.
                    SwingSfx.BulletImpact(at, SwingSfx.Surface.Wood, broke ? 1f : 0.5f);
                    return;
            }
        }

        // Twelve jittered box shapes, every third one tapered at the top,
        // built once from a fixed seed.
        private static Mesh[] Shapes()
        {
            // The cache is rebuilt if the first mesh has been destroyed, since Unity's null check
            // treats destroyed objects as null.
            if (_shapes != null && _shapes[0] != null) return _shapes;
            _shapes = new Mesh[12];
            // The fixed seed makes the twelve shapes the same on every run.
            var rng = new System.Random(20260919);
            // Jitter returns a value within ±amount/2.
            float Jitter(float amount) => (float)(rng.NextDouble() - 0.5) * amount;
            for (int s = 0; s < 12; s++)
            {
                // Shapes 0, 3, 6 and 9 are tapered, so four of the twelve.
                bool tapered = s % 3 == 0;
                var corners = new Vector3[8];
                for (int k = 0; k < 8; k++)
                {
                    // Bit 0 of the corner index picks x, bit 1 picks y and bit 2 picks z, each at
                    // -0.5 or +0.5.
                    float x = (k & 1) == 0 ? -0.5f : 0.5f;
                    float y = (k & 2) == 0 ? -0.5f : 0.5f;
                    float z = (k & 4) == 0 ? -0.5f : 0.5f;
                    var v = new Vector3(x + Jitter(0.24f), y + Jitter(0.26f), z + Jitter(0.24f));
                    // Tapering pulls in only the top four corners, to 35% on x and 45% on z.
                    if (tapered && y > 0f)
                    {
                        v.x *= 0.35f;
                        v.z *= 0.45f;
                    }
                    corners[k] = v;
                }
                var verts = new List<Vector3>(24);
                var tris = new List<int>(36);
                // Each face adds four fresh vertices, so every face has its own normals. Each
                // shape ends with 24 vertices and 36 indices.
                void Face(int a, int b, int c, int d)
                {
                    int o = verts.Count;
                    verts.Add(corners[a]);
                    verts.Add(corners[b]);
                    verts.Add(corners[c]);
                    verts.Add(corners[d]);
                    tris.Add(o);
                    tris.Add(o + 1);
                    tris.Add(o + 2);
                    tris.Add(o);
                    tris.Add(o + 2);
                    tris.Add(o + 3);
                }
                // The faces are, in order, -z, +z, -x, +x, +y and -y.
                Face(0, 2, 3, 1);
                Face(5, 7, 6, 4);
                Face(4, 6, 2, 0);
                Face(1, 3, 7, 5);
                Face(2, 6, 7, 3);
                Face(4, 0, 1, 5);
                // HideAndDontSave keeps these generated meshes out of the hierarchy and out of
                // saved scenes.
                var mesh = new Mesh { name = "Sliver" + s, hideFlags = HideFlags.HideAndDontSave };
                mesh.SetVertices(verts);
                mesh.SetTriangles(tris, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                _shapes[s] = mesh;
            }
            return _shapes;
        }

        // Routes a shot to whatever owns the collider it struck.
        public static bool HitCollider(Collider col, Vector3 at, Vector3 dir, float force)
        {
            if (col == null) return false;
            // Special owners are asked in turn, and the first one that claims the shot ends the
            // search.
            if (SwingHeliDamage.Shot(col, at, dir, force)) return true;
            if (SwingStoryDamChopper.Shot(col, at, dir, force)) return true;
            if (SwingDam.Shot(col, at, dir, force)) return true;
            if (SwingBoats.Shot(col, at, dir, force)) return true;
            if (SwingCabCrew.Shot(col, at, dir, force)) return true;
            var breakable = col.GetComponentInParent<SwingBreakable>();
            // A live breakable above the collider takes the hit, with the exact collider passed
            // on.
            if (breakable != null && !breakable._gone)
            {
                breakable.Hit(at, dir, force, col);
                return true;
            }
            var debris = col.GetComponentInParent<SwingDebris>();
            // Without debris, a collider whose breakable is already gone still counts as handled.
            // Anything else returns false.
            if (debris == null) return breakable != null;
            debris.Shot(col, at, dir, force);
            return true;
        }

        // A shot into wreckage already on the ground: leaves shed, glass
        // shatters, soft stuff frays, and anything built of several pieces has
        // the pieces near the shot knocked loose.
        internal static void ShootDebris(SwingDebris lying, Rigidbody rb, Collider col, Vector3 at, Vector3 dir, float force)
        {
            // A zero direction falls back to straight down.
            Vector3 way = dir.sqrMagnitude > 1e-06f ? dir.normalized : Vector3.down;
            Stuff kind = lying.stuff;
            float push = Mathf.Clamp(force, 0.4f, 6f);
            lying.Shove(at, way, push);
            Transform piece = col.transform;
            Renderer ren = piece.GetComponent<Renderer>();
            Material mat = ren != null ? ren.sharedMaterial : null;

            // Foliage and untagged pieces that look leafy only shed leaves and shrink. They never
            // break into parts.
            if (kind == Stuff.Foliage || (kind == default(Stuff) && Leafy(piece, mat)))
            {
                // Leaves are shoved but spawn no further leaves.
                if (piece.name == "Leaf") return;
                // The leaf count is 3+3×push, rounded and clamped to 3–12, so a push of 1 gives 6.
                ShedLeaves(at, (-way * 0.4f + Vector3.up * 0.6f).normalized,
                    Mathf.Clamp(Mathf.RoundToInt(3f + push * 3f), 3, 12), mat != null ? mat : AnyLeaf(), 0.12f);
                SwingSfx.BulletImpact(at, SwingSfx.Surface.Foliage, 0.7f);
                Vector3 leafScale = Abs(piece.lossyScale);
                // Once the piece is under 0.16 on every axis, it sheds a last burst and is
                // removed. Otherwise it shrinks by 12% times push clamped to 0.5–2.5, so between
                // 6% and 30% per shot.
                if (Mathf.Max(leafScale.x, Mathf.Max(leafScale.y, leafScale.z)) < 0.16f)
                {
                    ShedLeaves(piece.position, Vector3.up, 10, mat != null ? mat : AnyLeaf(), 0.15f);
                    Remove(rb, piece);
                    return;
                }
                piece.localScale *= 1f - 0.12f * Mathf.Clamp(push, 0.5f, 2.5f);
                return;
            }

            // In Unity, queues above 2500 render as transparent, and such pieces shatter as glass.
            // Flesh is excluded.
            if (mat != null && mat.renderQueue > 2500 && kind != Stuff.Flesh)
            {
                Bounds area = ren != null ? ren.bounds : col.bounds;
                // Shard scale follows half the piece's size, capped at 1.
                SwingGlassShards.Break(area, at, way, Mathf.Clamp01(area.size.magnitude / 2f), false, null,
                    default(SwingGlassShards.Style), null, default(Vector3), null, piece);
                SwingSfx.BulletImpact(at, SwingSfx.Surface.Glass, 1f);
                Remove(rb, piece);
                return;
            }

            // Metal and appliances are only shoved.
            if (kind == Stuff.Metal || kind == Stuff.Appliance) return;
            // Gore appears unless the debris lands as Drop.
            if (kind == Stuff.Flesh && lying.lands != SwingDebris.Lands.Drop) Gore(at, way, force, 1);
            if (kind == Stuff.Soft)
            {
                Tufts(at, way, push, mat);
                Vector3 tuftScale = Abs(piece.lossyScale);
                // Soft pieces shrink to 86% per shot until they are under 0.12 on every axis, and
                // are then removed.
                if (Mathf.Max(tuftScale.x, Mathf.Max(tuftScale.y, tuftScale.z)) < 0.12f)
                {
                    Remove(rb, piece);
                    return;
                }
                piece.localScale *= 0.86f;
                return;
            }

            if (Cuttable(piece)) CutLoose(piece, at, kind);

            // Only enabled, solid colliders anywhere under the body can be broken off.
            var solids = new List<Collider>(32);
            foreach (Collider c in rb.GetComponentsInChildren<Collider>())
            {
                if (c != null && c.enabled && !c.isTrigger) solids.Add(c);
            }
            if (solids.Count == 0) return;
            // Without a material on the struck piece, the first solid's material is used for the
            // chips.
            if (mat == null)
            {
                Renderer first = solids[0].GetComponent<Renderer>();
                if (first != null) mat = first.sharedMaterial;
            }
            // A body with a single collider snaps as a whole.
            if (solids.Count == 1)
            {
                Snap(rb, solids[0].transform, at, way, push, kind, mat);
                return;
            }

            // A cone along the shot: pieces inside it are struck outright,
            // pieces close beside it are only shaken loose.
            float core = (0.06f + 0.04f * Mathf.Clamp(force, 0.4f, 4f)) * (Brittle(kind) ? 1.3f : 1f);
            // With force 2 the cone is 0.29 deep.
            float depth = 0.05f + 0.12f * Mathf.Clamp(force, 0.5f, 4f);
            // For a non-brittle hit at force 2, pieces within 0.424 of the shot can be shaken.
            float reach = core * 2.6f + 0.06f;
            var struck = new List<Collider>(8);
            var shaken = new List<Collider>(16);
            Collider nearest = null;
            float nearestSq = float.MaxValue;
            foreach (Collider c in solids)
            {
                // The body's own root collider is never struck or shaken, so the body itself
                // stays.
                if (c.transform == rb.transform) continue;
                Vector3 toCentre = c.bounds.center - at;
                float sq = (c.ClosestPoint(at) - at).sqrMagnitude;
                if (sq < nearestSq)
                {
                    nearestSq = sq;
                    nearest = c;
                }
                float along = Vector3.Dot(toCentre, way);
                // A piece is skipped when its centre lies more than 0.6 core behind the hit or
                // beyond the depth plus half a core.
                if (along < -core * 0.6f || along > depth + core * 0.5f) continue;
                float deep = Mathf.Clamp01(along / Mathf.Max(0.02f, depth));
                // The cone widens from 0.65 core at entry to 2.15 core at full depth. Pieces
                // outside it but within reach are only shaken.
                if ((toCentre - way * along).magnitude > core * (0.65f + 1.5f * deep))
                {
                    if (sq < reach * reach) shaken.Add(c);
                }
                else
                {
                    struck.Add(c);
                }
            }
            // At least one piece is always struck: the nearest piece is moved from shaken to
            // struck.
            if (struck.Count == 0 && nearest != null)
            {
                struck.Add(nearest);
                shaken.Remove(nearest);
            }
            // This second pass shakes pieces that the along-axis test skipped but that still lie
            // within reach.
            foreach (Collider c in solids)
            {
                if (struck.Contains(c) || shaken.Contains(c) || c.transform == rb.transform) continue;
                if ((c.ClosestPoint(at) - at).sqrMagnitude < reach * reach) shaken.Add(c);
            }

            foreach (Collider c in struck)
            {
                Vector3 centre = c.bounds.center;
                Vector3 toCentre = centre - at;
                float along = Vector3.Dot(toCentre, way);
                float deep = Mathf.Clamp01(along / Mathf.Max(0.02f, depth));
                Vector3 side = toCentre - way * along;
                // A centre right on the shot line gets a small random side push instead of a
                // direction normalized from zero.
                side = side.sqrMagnitude < 1e-05f ? UnityEngine.Random.onUnitSphere * 0.2f : side.normalized * 0.55f;
                // Struck pieces keep the body's velocity at their centre and are driven deeper the
                // further into the cone they sit.
                Vector3 velocity = rb.GetPointVelocity(centre)
                    + (way * (1.2f + 2.8f * deep) + side * 1.2f + Vector3.up * UnityEngine.Random.Range(0f, 0.5f))
                    * push * UnityEngine.Random.Range(0.9f, 1.6f);
                Loose(new List<Transform> { c.transform }, kind, velocity, UnityEngine.Random.insideUnitSphere * (8f + 6f * push));
            }
            foreach (Collider c in shaken)
            {
                if (c == null) continue;
                Vector3 centre = c.bounds.center;
                Vector3 toCentre = centre - at;
                float dist = Mathf.Max(0.02f, toCentre.magnitude);
                // Near is 1 at the core radius and 0 at the edge of reach.
                float near = 1f - Mathf.Clamp01((dist - core) / Mathf.Max(0.02f, reach - core));
                Vector3 outward = toCentre / dist;
                // The vertical part of the outward push is made non-negative and cut to 30%, so
                // shaken pieces pop out and up, never down.
                outward.y = Mathf.Abs(outward.y) * 0.3f;
                Vector3 velocity = rb.GetPointVelocity(centre)
                    + (outward.normalized * (0.5f + 1.3f * near) + way * 0.35f * near
                       + Vector3.up * UnityEngine.Random.Range(0.1f, 0.35f + 0.4f * near))
                    * push * UnityEngine.Random.Range(0.8f, 1.4f);
                Loose(new List<Transform> { c.transform }, kind, velocity, UnityEngine.Random.insideUnitSphere * (4f + 5f * push * near));
            }
            // Between 2 and 6 chips fly, more when more pieces were struck.
            Chips(at, way, 2 + Mathf.Min(struck.Count, 4), mat, kind, 0.05f, 0.2f);
            SwingSfx.BulletImpact(at, WreckSurface(kind), 0.8f);
            // Rebalance runs after every piece has been loosened.
            Rebalance(rb, kind);
        }

        private static SwingSfx.Surface WreckSurface(Stuff s)
        {
            // Stone and bone sound ceramic, flesh sounds like a body, and screens sound like
            // plastic. Everything else sounds like wood.
            switch (s)
            {
                case Stuff.Stone:
                case Stuff.Bone:
                    return SwingSfx.Surface.Ceramic;
                case Stuff.Flesh:
                    return SwingSfx.Surface.Body;
                case Stuff.Screen:
                    return SwingSfx.Surface.Plastic;
                default:
                    return SwingSfx.Surface.Wood;
            }
        }
    }
}
