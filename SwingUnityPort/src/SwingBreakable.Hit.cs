/*
 * Decides how a breakable piece stays standing and how it breaks when hit. Each enabled piece that
 * is not loose joins a static live list. Graph records which other live pieces each one overlaps,
 * and it marks a piece anchored when it overlaps any other collider. Restructure floods outward
 * from anchored pieces through those touch lists and makes each unreached piece Fall. Unsettled
 * re-checks the pieces that leaned on one that has gone. Hit sends a blow to a handler chosen by
 * material; cube parts are sliced into slivers on first use, and Bite knocks loose the slivers
 * inside a cone along the blow.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingBreakable : MonoBehaviour
    {
        /// <summary>
        /// Exposes the same list the sweeps walk. Restructure prunes any entries that compare equal
        /// to null.
        /// </summary>
        public static IReadOnlyList<SwingBreakable> Standing => _live;

        private void OnEnable()
        {
            // Loose pieces stay out, so re-enabling a fallen piece does not bring it back as
            // standing. The Contains check stops repeated enables from adding duplicates.
            if (!_loose && !_live.Contains(this)) _live.Add(this);
        }

        /// Leave the standing list.
        private void Unregister()
        {
            // Removing a piece that is not in the list does nothing, so ComeLoose followed by
            // OnDisable does no harm.
            _live.Remove(this);
        }

        void OnDisable()
        {
            // Keep `_live` honest, or the sweeps walk a world that only ever grows.
            Unregister();
        }

        /// Once per piece, and again when a neighbour stops standing: find the pieces this one
        /// touches; anything else it touches holds it.
        private void Graph(bool again = false)
        {
            // The _graphed flag makes this run once per piece. Unsettled clears the flag to force
            // a fresh look.
            if (_graphed) return;
            _graphed = true;
            _touching = new List<SwingBreakable>(4);
            Bounds b = PieceBounds();
            // The query box is axis-aligned and padded by 0.025 on each half-extent, so pieces
            // that sit flush against each other still count as touching. It checks every layer and
            // ignores triggers.
            foreach (Collider c in Physics.OverlapBox(b.center, b.extents + Vector3.one * 0.025f,
                Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
            {
                // Skips this piece's own colliders and those of its children.
                if (c == null || c.transform == transform || c.transform.IsChildOf(transform)) continue;
                // Debris and props neither hold a piece up nor count as its neighbours.
                if (c.GetComponentInParent<SwingDebris>() != null) continue;
                if (c.GetComponent<SwingProp>() != null) continue;
                // Other breakables become neighbours. Any other collider that reaches this point
                // anchors the piece.
                SwingBreakable other = c.GetComponentInParent<SwingBreakable>();
                if (other != null && other != this)
                {
                    if (!_touching.Contains(other)) _touching.Add(other);
                }
                else _anchored = true;
            }
            // On the first pass, a piece with nothing around it is treated as anchored, so a lone
            // piece is never dropped. A re-graph (again = true) withholds this default, so a piece
            // that has lost its last support reports nothing.
            if (!_anchored && _touching.Count == 0 && !again) _anchored = true;
        }

        /// Anyone waiting on `this` was graphed without it: ask them again, and if that answer is
        /// also nothing, the descent follows at once instead of on the next window.
        private void Unsettled()
        {
            // Walks backward and re-checks the count, because a Fall inside the loop goes through
            // ComeLoose and Unregister and can shrink _live.
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                if (i >= _live.Count) continue;
                SwingBreakable o = _live[i];
                // Only pieces that are graphed, not anchored, and list this piece as a neighbour
                // are asked again.
                if (o == null || o == this || o._gone || !o._graphed || o._anchored) continue;
                if (o._touching == null || !o._touching.Contains(this)) continue;
                // Clearing the flag lets Graph run again. Passing true keeps the lone-piece
                // default from anchoring it.
                o._graphed = false;
                o.Graph(true);
                // With no anchor and no neighbours left, the piece falls at once with no push and
                // strength 0.3, instead of waiting for the next Restructure.
                if (!o._anchored && o._touching.Count == 0) o.Fall(Vector3.zero, 0.3f);
            }
        }

        /// <summary>Flood the touch graph from every anchored piece, then put down every piece
        /// it did not reach.</summary>
        private static void Restructure()
        {
            // Does nothing when destruction is off or no piece is registered.
            if (!Destruction || SwingBreakable._live.Count == 0) return;
            // Walks backward so RemoveAt does not skip an entry. Graph only does work for pieces
            // not yet graphed.
            for (int i = SwingBreakable._live.Count - 1; i >= 0; i--)
            {
                if (SwingBreakable._live[i] == null)
                {
                    SwingBreakable._live.RemoveAt(i);
                    continue;
                }
                SwingBreakable._live[i].Graph();
            }
            // The standing set also acts as the visited set. Add returns false for a repeat, which
            // keeps each piece from being queued twice.
            var standing = new HashSet<SwingBreakable>();
            var work = new Queue<SwingBreakable>();
            foreach (SwingBreakable b in SwingBreakable._live)
            {
                // Seeds the breadth-first flood with every anchored piece.
                if (b == null || !b._anchored || !standing.Add(b)) continue;
                work.Enqueue(b);
            }
            while (work.Count > 0)
            {
                SwingBreakable b = work.Dequeue();
                if (b._touching == null) continue;
                // Gone or loose neighbours are not marked and pass no support onward. Example: A
                // is anchored and touches B; C and D touch only each other. A and B stand, and C
                // and D fall.
                foreach (SwingBreakable n in b._touching)
                    if (n != null && !n._gone && !n._loose && standing.Add(n)) work.Enqueue(n);
            }
            // Unreached pieces are collected first and dropped afterwards, because Fall can remove
            // entries from _live, and changing a list while enumerating it throws.
            var cast = new List<SwingBreakable>();
            foreach (SwingBreakable b in SwingBreakable._live)
                if (b != null && !b._gone && !standing.Contains(b)) cast.Add(b);
            foreach (SwingBreakable b in cast)
                if (b != null && !b._gone) b.Fall();
        }

        private void Fall(Vector3 push = default, float strength = 0f)
        {
            // Fall does nothing once the piece is gone.
            if (_gone) return;
            // Foliage comes loose as one body; other materials are split into parts and toppled. A
            // strength of 0 or less becomes 0.6.
            if (stuff == Stuff.Foliage)
            {
                ComeLoose(push, strength > 0 ? strength : 0.6f);
                return;
            }
            EnsureParts();
            Topple(push, strength > 0 ? strength : 0.6f);
        }

        private void ComeLoose(Vector3 push, float strength, GameObject carrier = null)
        {
            // The _loose flag makes this run once, and it is set before leaving the standing list.
            if (_gone || _loose) return;
            _loose = true;
            Unregister();
            // A carrier passed in is only recorded. Otherwise one is built here and given a
            // rigidbody.
            if (carrier == null)
            {
                Bounds bb = PieceBounds();
                carrier = new GameObject("Fallen");
                carrier.transform.position = bb.center;
                // Stickers ride with what they mark.
                SwingBulletMark.Carry(transform, carrier.transform);
                // Passing true keeps the piece's world pose, so it does not jump when it is
                // parented to the carrier at the bounds centre.
                transform.SetParent(carrier.transform, true);
                // Each renderer without its own collider gets a unit box, which fills its own
                // local cube, so the new body has something to collide with.
                foreach (Renderer rr in GetComponentsInChildren<Renderer>())
                    if (rr.GetComponent<Collider>() == null) rr.gameObject.AddComponent<BoxCollider>().size = Vector3.one;
                var rb = carrier.AddComponent<Rigidbody>();
                // Mass is the bounds volume times the material density, with a floor of 0.05. A
                // 0.1 box has a volume of 0.001, so it gets the 0.05 floor unless the density
                // exceeds 50.
                rb.mass = Mathf.Max(0.05f, bb.size.x * bb.size.y * bb.size.z * Density(stuff));
                rb.angularVelocity = Random.insideUnitSphere * 2f;
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                rb.interpolation = RigidbodyInterpolation.Interpolate;
                rb.linearDamping = 0.4f;
                rb.angularDamping = 0.8f;
                // The push is applied only when a positive strength is given.
                if (strength > 0) Shove(rb, push, strength);
                carrier.AddComponent<SwingDebris>().stuff = stuff;
                Keep(carrier);
            }
            _carrier = carrier;
        }

        public void Hit(Vector3 at, Vector3 dir, float force)
        {
            // Passes no collider. The part is then found through OwnerOf and, failing that,
            // Nearest; Redirect is skipped because it needs a collider.
            Hit(at, dir, force, null);
        }

        public void Hit(Vector3 at, Vector3 dir, float force, Collider on)
        {
            // Ignores a piece that is already gone and any force of zero or less. The replay is
            // told about the touch before any branch.
            if (_gone || force <= 0f) return;
            SwingReplay.Touch(transform);
            // With destruction off, a hit only makes a sound.
            if (!Destruction)
            {
                Sound(at, false);
                return;
            }
            // Contained anatomy hits have their force capped at ContainedForce.
            if (Contained && anatomy) force = Mathf.Min(force, ContainedForce);
            // A direction with squared length of 1e-6 or less (length about 0.001) becomes
            // straight up, so normalizing never divides by near zero.
            Vector3 d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
            if (stuff == Stuff.Soft)
            {
                Chew(at, d, force);
                return;
            }
            if (stuff == Stuff.Foliage)
            {
                Shed(at, d, force);
                return;
            }
            // Parts are built on demand. With none alive there is nothing to strike.
            EnsureParts();
            if (_parts == null || _alive <= 0) return;
            if (stuff == Stuff.Appliance)
            {
                Batter(at, d, force);
                return;
            }
            // A hung piece may take the whole hit in Hook. If Hook returns false, the hit carries
            // on as normal.
            if (hung && Hook(at, d, force)) return;

            // When the collider is not one of this piece's parts, Redirect may swap in another
            // collider. A null answer cancels the hit.
            int index = OwnerOf(on);
            if (index < 0 && on != null && Redirect != null)
            {
                on = Redirect(on, at, d, force);
                if (on == null) return;
                index = OwnerOf(on);
            }
            // Falls back to the part nearest the hit point. If there is still none, the hit is
            // dropped.
            if (index < 0) index = Nearest(at);
            if (index < 0) return;

            Part part = _parts[index];
            Vector3 size = BoundsOf(part).size;
            // A flat part, under 0.22 tall and over 0.3 on both horizontal axes, is never treated
            // as leafy. For example, size (1.2, 0.05, 0.8) is a slab. Parts with their own
            // material override also skip the leafy test.
            bool slab = size.y < 0.22f && Mathf.Min(size.x, size.z) > 0.3f;
            if (!slab && part.t.GetComponent<SwingBreakableStuff>() == null && Leafy(part.t, MaterialOf(part)))
            {
                ShedPart(index, at, d, force);
                return;
            }
            if (StuffOf(part) == Stuff.Screen)
            {
                ScreenHit(index, at, d, force);
                return;
            }
            if (stuff == Stuff.Metal)
            {
                MetalHit(index, at, d, force);
                return;
            }
            // Only cube meshes get sliced and bitten. Any other shape bursts.
            if (!IsCube(part))
            {
                Burst(index, at, d, force);
                return;
            }

            // Bone and flesh scale the bite radius by BodyBiteK. Other parts thinner than 0.03 on
            // any axis get a radius 1.5 times wider, so the bite still reaches sliver centres.
            float radius = BiteRadius(force);
            Stuff struck = StuffOf(part);
            bool body = struck == Stuff.Flesh || struck == Stuff.Bone;
            if (struck == Stuff.Bone) radius *= BodyBiteK(true);
            else if (body) radius *= BodyBiteK(false);
            else
            {
                Vector3 scale = Abs(part.t.lossyScale);
                if (Mathf.Min(scale.x, Mathf.Min(scale.y, scale.z)) < 0.03f) radius *= 1.5f;
            }

            int taken = Bite(index, at, d, radius, force);
            // When the first bite frees nothing, a second bite at 2.2 times the radius tries
            // again.
            if (taken == 0) taken = Bite(index, at, d, radius * 2.2f, force);

            // The blow carries on through up to two more pieces behind the struck one.
            var bitten = new List<int>(3) { index };
            float reach = BiteReach(force);
            var ray = new Ray(at + d * 0.004f, d);
            // A shallow blow (a body hit under force 1 with Gore3 or 1.5 otherwise, or any
            // contained anatomy hit) stops at the struck part.
            bool shallow = body && (force < (Gore3 ? 1f : 1.5f) || Contained && anatomy);
            // The list of bitten parts caps the loop at the struck part plus two more.
            for (int m = 0; m < _parts.Length && bitten.Count < 3 && !shallow; m++)
            {
                if (m == index) continue;
                Part next = _parts[m];
                if (!next.alive || next.t == null || !IsCube(next)) continue;
                // Bone behind the struck part is only carried into when the struck part is itself
                // bone.
                if (StuffOf(next) == Stuff.Bone && struck != Stuff.Bone) continue;
                Bounds nb = BoundsOf(next);
                nb.Expand(radius);
                if (!nb.IntersectRay(ray, out float dist) || dist > reach + radius) continue;
                // The share falls off linearly over reach plus radius and is scaled by 0.8. With a
                // span of 0.4: dist 0.1 gives 0.6, dist 0.25 gives exactly 0.3 and is kept, and
                // dist 0.26 gives 0.28 and is skipped.
                float share = Mathf.Clamp01(1f - dist / (reach + radius)) * 0.8f;
                if (share < 0.3f) continue;
                Vector3 point = at + d * Mathf.Max(0f, dist);
                taken += Bite(m, point, d, BiteRadius(force * share), force * share);
                bitten.Add(m);
                StressSlivers(next, point, force * share);
            }

            if (taken > 0) Crack(part, at, d, taken);
            // Body hits throw 1 chip for bone and 2 for flesh. Other hits throw 5 for wood or 3
            // otherwise, plus up to 6 more from the slivers taken; wood with 10 taken throws 11.
            int chips = body
                ? (struck == Stuff.Bone ? 1 : 2)
                : (stuff == Stuff.Wood ? 5 : 3) + Mathf.Min(taken, 6);
            Splinters(at, d, chips, MaterialOf(part));
            if (body) SwingFx.As(SwingFx.Spat.Bite);
            if (struck == Stuff.Flesh)
            {
                Gore(at, d, force, 4 + taken * 3);
            }
            else if (struck == Stuff.Bone)
            {
                Gore(at, d, force, 3 + taken * 2);
                SwingSfx.BulletImpact(at, SwingSfx.Surface.Ceramic, 0.4f);
            }
            Sound(at, taken > 0);

            // A living door part goes to DoorHit instead of the stress pass. DoorHit can finish
            // off the piece, so _gone is checked before Settle.
            if (part.door && part.alive)
            {
                DoorHit(index, at, d, force);
                if (_gone) return;
                Settle();
                return;
            }
            Stress(at, force);
            StressSlivers(part, at, force);
            SwingProp.Shove(at, Vector3.up * 0.02f, 0.9f, 0.04f);
            // The stress calls above can end the piece, so Settle runs only if it still exists.
            if (_gone) return;
            Settle();
        }

        private float BiteRadius(float force)
        {
            // Stone and screen bites are 30% wider than others.
            return BiteBase(force) * (stuff == Stuff.Stone || stuff == Stuff.Screen ? 1.3f : 1f);
        }

        internal static float BiteBase(float force)
        {
            // Force is clamped to 0.4 through 4, so the radius runs from DentCell + 0.0112 to
            // DentCell + 0.112.
            return DentCell + 0.028f * Mathf.Clamp(force, 0.4f, 4f);
        }

        internal static float BodyBiteK(bool bone)
        {
            // Bone bites are narrower than flesh bites at each gore setting.
            if (bone) return Gore3 ? 0.5f : Gore2 ? 0.35f : 0.45f;
            return Gore3 ? 1.5f : Gore2 ? 1f : 1.3f;
        }

        internal static float BiteReach(float force)
        {
            // Reach runs from 0.11 at force 0.5 or less to 0.53 at force 4 or more.
            return 0.05f + 0.12f * Mathf.Clamp(force, 0.5f, 4f);
        }

        /// The volume of the cone frustum a body bite carves out.
        internal static float BodyBiteVolume(float force)
        {
            // This is the frustum formula pi·h/3·(r1² + r1·r2 + r2²), with height BiteReach and
            // radii 0.65r and 2.15r. These radii match the cone test in Bite. At force 2 the
            // height is 0.29.
            float r = BiteBase(force) * BodyBiteK(false);
            float near = r * 0.65f;
            float far = r * 2.15f;
            return Mathf.PI * BiteReach(force) / 3f * (near * near + near * far + far * far);
        }

        private static bool IsCube(Part p)
        {
            if (p.t == null) return false;
            MeshFilter mf = p.t.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return false;
            Mesh mesh = mf.sharedMesh;
            // Counts a part as a cube when it uses the shared primitive, or a 24-vertex mesh named
            // "Cube" like Unity's built-in cube.
            return mesh == SwingPrimitives.Cube || mesh.vertexCount == 24 && mesh.name == "Cube";
        }

        private Stuff StuffOf(Part p)
        {
            if (p == null || p.t == null) return stuff;
            // A screen component outranks any per-part material override, and both outrank the
            // piece's own material.
            if (p.t.GetComponent<SwingScreen>() != null) return Stuff.Screen;
            SwingBreakableStuff own = p.t.GetComponent<SwingBreakableStuff>();
            return own != null ? own.stuff : stuff;
        }

        private Material MaterialOf(Part p)
        {
            // Falls back to the piece's material when the part has no renderer or no material.
            if (p == null || p.r == null || p.r.sharedMaterial == null) return _material;
            return p.r.sharedMaterial;
        }

        /// Cut a part into strips across its face and slivers along its grain, finest near the
        /// hit, and bond each sliver to the ones it touches.
        private bool Slice(Part p, Vector3 at)
        {
            // The sliver array is a cache. An empty array marks a part that cannot be sliced and
            // keeps returning false.
            if (p.slivers != null) return p.slivers.Length != 0;
            if (p.r == null || p.t == null)
            {
                p.slivers = new Sliver[0];
                return false;
            }
            Material mat = Instanced(MaterialOf(p));
            Vector3 scale = Abs(p.t.lossyScale);
            // thin is the smallest axis and grain the largest. On an even cube both are 0, so
            // grain moves to 1 and cross becomes 2.
            int thin = scale.x <= scale.y && scale.x <= scale.z ? 0 : scale.y <= scale.z ? 1 : 2;
            int grain = scale.x >= scale.y && scale.x >= scale.z ? 0 : scale.y >= scale.z ? 1 : 2;
            if (grain == thin) grain = (thin + 1) % 3;
            int cross = 3 - thin - grain;
            p.thin = thin;
            p.grain = grain;
            p.cross = cross;

            Stuff s = StuffOf(p);
            bool brittle = Brittle(s);
            bool body = s == Stuff.Flesh || s == Stuff.Bone;
            // Sizes are in world units. Body parts are cut finer, and more finely still with
            // Gore2.
            float width = body ? (Gore2 ? 0.018f : 0.028f) : brittle ? 0.075f : StripWidth;
            float shortest = body ? (Gore2 ? 0.012f : 0.02f) : brittle ? 0.06f : SplitShort;
            float longest = body ? (Gore2 ? 0.03f : 0.045f) : brittle ? 0.15f : SplitLong;
            int maxStrips = body ? (Gore2 ? 26 : 16) : 12;
            int maxCells = body ? (Gore2 ? 420 : 200) : MaxCells;

            float across = Mathf.Max(0.02f, scale[cross]);
            float along = Mathf.Max(0.02f, scale[grain]);
            // Strip count is the face width over strip width, clamped to 1 through maxStrips. A
            // brittle face 0.6 across gets 8 strips.
            int strips = Mathf.Clamp(Mathf.RoundToInt(across / width), 1, maxStrips);
            float mean = Mathf.Lerp(shortest, longest, 0.5f) * 1.1f;
            // Stretch lengthens slivers when the expected count of strips times slivers per strip
            // would pass maxCells. It is never below 1.
            float stretch = Mathf.Max(1f, along / mean * strips / maxCells);
            Vector3 local = p.t.InverseTransformPoint(at);
            // Maps the hit to 0 through 1 along the grain, since the part's local cube spans -0.5
            // to 0.5.
            float hitAt = Mathf.Clamp01(local[grain] + 0.5f);

            var slivers = new List<Sliver>(MaxCells);
            Mesh[] shapes = Shapes();
            int layer = p.t.gameObject.layer;
            float used = 0f;
            for (int strip = 0; strip < strips; strip++)
            {
                // Each strip takes a random 0.45 to 1.9 of an even share, and the last strip takes
                // what is left.
                float share = strip == strips - 1 ? 1f - used : 1f / strips * Random.Range(0.45f, 1.9f);
                share = Mathf.Min(share, 1f - used);
                // A remainder of 2% of the face or less is folded into this strip rather than
                // left as a strip too thin to see.
                if (1f - used - share <= 0.02f) share = 1f - used;
                if (share <= 0f) break;
                float s0 = used;
                float s1 = used + share;
                used = s1;

                float pos = 0f;
                float offset = Random.Range(0f, 0.9f) * (shortest / along);
                while (pos < 1f)
                {
                    // Slivers are shortest at the hit and grow quadratically toward the longest
                    // size over 0.35 of the grain length.
                    float fromHit = Mathf.Clamp01(Mathf.Abs(pos - hitAt) / 0.35f);
                    // Lengths are divided by along to become fractions. The first sliver of each
                    // strip gets a random extra offset, so joints are staggered between strips.
                    float length = Mathf.Lerp(shortest, longest, fromHit * fromHit) * Random.Range(0.45f, 2.1f) * stretch / along + offset;
                    offset = 0f;
                    // Past HardCap, each strip ends with one sliver covering the rest of its
                    // length.
                    if (slivers.Count >= HardCap) length = 1f;
                    float start = pos;
                    // The minimum length is 0.02, and a tail shorter than 0.02 is merged into this
                    // sliver.
                    float end = Mathf.Min(1f, pos + Mathf.Max(0.02f, length));
                    if (1f - end < 0.02f) end = 1f;
                    pos = end;

                    var go = new GameObject("Sliver", typeof(MeshFilter), typeof(MeshRenderer)) { layer = layer };
                    Transform t = go.transform;
                    t.SetParent(p.t, false);
                    Vector3 sliverScale = Vector3.one;
                    Vector3 sliverPos = Vector3.zero;
                    // Each sliver is a box inside the part's unit cube: full thickness, the
                    // strip's span across, and its own span along the grain.
                    sliverScale[thin] = 1f;
                    sliverScale[cross] = s1 - s0;
                    sliverScale[grain] = end - start;
                    sliverPos[cross] = -0.5f + (s0 + s1) * 0.5f;
                    sliverPos[grain] = -0.5f + (start + end) * 0.5f;
                    t.localScale = sliverScale;
                    t.localPosition = sliverPos;
                    t.localRotation = Quaternion.identity;
                    go.GetComponent<MeshFilter>().sharedMesh = shapes[Random.Range(0, shapes.Length)];
                    MeshRenderer mr = go.GetComponent<MeshRenderer>();
                    mr.sharedMaterial = mat;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    // Anatomy slivers under skin are built but not drawn.
                    if (anatomy && UnderSkin) mr.enabled = false;
                    slivers.Add(new Sliver { t = t, strip = strip, s0 = s0, s1 = s1, @from = start, to = end });
                }
            }
            if (slivers.Count == 0)
            {
                p.slivers = new Sliver[0];
                return false;
            }

            // End to end in one strip, or overlapping in the next strip over: bonded.
            for (int a = 0; a < slivers.Count; a++)
            {
                for (int b = a + 1; b < slivers.Count; b++)
                {
                    Sliver x = slivers[a];
                    Sliver y = slivers[b];
                    int apart = Mathf.Abs(x.strip - y.strip);
                    if (apart > 1) continue;
                    // In the same strip, slivers join when their ends meet within 0.001. In
                    // adjacent strips, they join when their grain spans overlap by more than
                    // 0.001.
                    bool joined = apart == 0
                        ? Mathf.Abs(x.to - y.from) < 0.001f || Mathf.Abs(y.to - x.from) < 0.001f
                        : x.from < y.to - 0.001f && y.from < x.to - 0.001f;
                    if (!joined) continue;
                    // Bond strength comes from the first sliver's length: 1 + 6·length, capped at
                    // 4.2. Length 0.2 gives 2.2, and length 0.6 is capped at 4.2.
                    float bond = Mathf.Clamp(1f + (x.to - x.from) * 6f, 1f, 4.2f);
                    x.touching.Add(b);
                    x.bond.Add(bond);
                    y.touching.Add(a);
                    y.bond.Add(bond);
                }
            }
            p.slivers = slivers.ToArray();
            p.sliversAlive = p.slivers.Length;
            // The slivers now draw the part, so its own renderer is turned off.
            p.r.enabled = false;
            // Outside anatomy, body parts swap the part collider for one unit box per sliver.
            if ((StuffOf(p) == Stuff.Flesh || StuffOf(p) == Stuff.Bone) && !anatomy)
            {
                if (p.col != null) p.col.enabled = false;
                foreach (Sliver sl in p.slivers)
                    if (sl.t != null && sl.t.GetComponent<Collider>() == null)
                        sl.t.gameObject.AddComponent<BoxCollider>().size = Vector3.one;
            }
            return true;
        }

        /// Knock loose every sliver inside a cone along the blow; returns how many went.
        private int Bite(int index, Vector3 at, Vector3 dir, float radius, float force)
        {
            Part p = _parts[index];
            if (!p.alive || p.t == null) return 0;
            // The part is sliced on its first bite, so the finest slivers form round this hit.
            if (p.slivers == null && !Slice(p, at)) return 0;
            if (p.slivers.Length == 0) return 0;

            Stuff s = StuffOf(p);
            float give;
            if (s == Stuff.Bone) give = Gore3 ? 0.9f : Gore2 ? 0.5f : 0.75f;
            else if (s == Stuff.Flesh) give = Gore3 ? 1f : Gore2 ? 0.55f : 0.8f;
            else give = Brittle(stuff) ? 0.8f : 1f;
            // Kick is force clamped to 0.6 through 6, times give. Force 3 on brittle material
            // gives 2.4.
            float kick = Mathf.Clamp(force, 0.6f, 6f) * give;

            Vector3 scale = Abs(p.t.lossyScale);
            Vector3 localDir = p.t.InverseTransformDirection(dir);
            // Through is the thickness of the part's box along the blow, capped at BiteReach.
            float through = Mathf.Min(scale.x * Mathf.Abs(localDir.x) + scale.y * Mathf.Abs(localDir.y) + scale.z * Mathf.Abs(localDir.z), BiteReach(force));

            int taken = 0;
            bool contained = Contained && anatomy && (s == Stuff.Flesh || s == Stuff.Bone);
            int most = int.MaxValue;
            List<int> order = null;
            if (contained)
            {
                // The contained budget resets on the first contained bite of each frame.
                if (_containFrame != Time.frameCount)
                {
                    _containFrame = Time.frameCount;
                    _containUsed = 0;
                }
                // The cap is the per-round limit (3 for bone), cut down to whatever remains of the
                // frame budget.
                most = Mathf.Min(s == Stuff.Bone ? 3 : ContainedFleshPerRound, ContainedPerFrame - _containUsed);
                if (most <= 0) return 0;
                kick = Mathf.Min(kick, 1f);
                // Nearest the line of the blow first.
                order = new List<int>(p.slivers.Length);
                for (int m = 0; m < p.slivers.Length; m++) order.Add(m);
                // Sorts slivers by squared distance from the line of the blow, so a capped bite
                // takes those nearest the line.
                order.Sort((a, b) =>
                {
                    Vector3 ea = p.slivers[a].t != null ? p.slivers[a].t.position - at : Vector3.one * 99f;
                    Vector3 eb = p.slivers[b].t != null ? p.slivers[b].t.position - at : Vector3.one * 99f;
                    float da = (ea - dir * Vector3.Dot(ea, dir)).sqrMagnitude;
                    return da.CompareTo((eb - dir * Vector3.Dot(eb, dir)).sqrMagnitude);
                });
            }

            // Crowding is only counted for anatomy with BlowRound set.
            bool crowded = anatomy && BlowRound && Crowded(p, at, dir, radius, through);
            for (int n = 0; n < p.slivers.Length && taken < most; n++)
            {
                int o = order != null ? order[n] : n;
                Sliver q = p.slivers[o];
                if (!q.alive || q.t == null) continue;
                Vector3 rel = q.t.position - at;
                float depth = Vector3.Dot(rel, dir);
                // The cone runs from 0.6r in front of the hit to 0.5r past the far side. Its
                // allowed offset widens from 0.65r at the entry to 2.15r at full depth.
                if (depth < -radius * 0.6f || depth > through + radius * 0.5f) continue;
                float off = (rel - dir * depth).magnitude;
                float deep = Mathf.Clamp01(depth / Mathf.Max(0.02f, through));
                if (off > radius * (0.65f + 1.5f * deep)) continue;

                Vector3 side = rel - dir * depth;
                // A sliver right on the axis gets a random sideways push instead of normalizing a
                // near-zero vector.
                side = side.sqrMagnitude < 1e-5f ? Random.onUnitSphere * 0.2f : side.normalized * 0.55f;
                Vector3 v = (dir * (1.6f + 3.4f * deep) + side * 1.3f + Vector3.up * Random.Range(0f, 0.5f)) * kick * Random.Range(1.3f, 2.3f);
                if (crowded) v = Scattered(rel, v);
                // Flesh slivers that Goop absorbs are counted as taken, but no rigidbody is made
                // for them.
                if (anatomy && s == Stuff.Flesh && SwingFx.Goop(q.t, v + (_carrying ? _carry : Vector3.zero)))
                {
                    GoneWet(p, o);
                    taken++;
                    continue;
                }
                // Each freed sliver is welded alone into a body, given the velocity and a random
                // spin that grows with kick.
                Rigidbody rb = WeldSlivers(p, new List<int> { o }, v, Random.insideUnitSphere * (12f + 10f * kick));
                // The bitmask 4 is layer 2.
                if (crowded && rb != null) rb.excludeLayers = 4;
                taken++;
            }
            // Only contained bites use up the frame budget.
            if (contained) _containUsed += taken;
            return taken;
        }

        /// Counts this frame's bites; past the crowd size the chunks scatter instead of streaming.
        private bool Crowded(Part p, Vector3 at, Vector3 dir, float radius, float through)
        {
            // The count carries over between calls in the same frame, so several bites add up
            // toward CrowdChunks.
            if (_crowdFrame != Time.frameCount)
            {
                _crowdFrame = Time.frameCount;
                _crowdCount = 0;
            }
            foreach (Sliver c in p.slivers)
            {
                if (!c.alive || c.t == null) continue;
                Vector3 rel = c.t.position - at;
                float depth = Vector3.Dot(rel, dir);
                if (depth < -radius * 0.6f || depth > through + radius * 0.5f) continue;
                float deep = Mathf.Clamp01(depth / Mathf.Max(0.02f, through));
                // Uses the same cone test as Bite.
                if ((rel - dir * depth).magnitude <= radius * (0.65f + 1.5f * deep)) _crowdCount++;
            }
            return _crowdCount >= CrowdChunks;
        }

        private static Vector3 Scattered(Vector3 rel, Vector3 v)
        {
            float speed = v.magnitude;
            // The heading blends outward from the hit, slightly against the original velocity,
            // with random spread and a downward pull.
            Vector3 heading = rel.normalized - v / Mathf.Max(speed, 0.01f) * 0.25f + Random.onUnitSphere * 0.8f + Vector3.down * 0.6f;
            // Speed is 0.6 of the original times a factor of 0.2 to 1 that leans toward the low
            // end.
            return heading.normalized * (speed * 0.6f * Mathf.Lerp(0.2f, 1f, Mathf.Pow(Random.value, 1.5f)));
        }

        /// Nudge and twist the slivers round a bite so the wound reads as cracked.
        private void Crack(Part p, Vector3 at, Vector3 dir, int taken)
        {
            if (p.slivers == null) return;
            // Reach grows 0.02 per sliver taken; 3 taken gives 0.12.
            float reach = 0.06f + 0.02f * taken;
            float reachSq = reach * reach;
            foreach (Sliver e in p.slivers)
            {
                if (!e.alive || e.t == null) continue;
                Vector3 rel = e.t.position - at;
                float distSq = rel.sqrMagnitude;
                // A sliver exactly at the hit point is skipped, since its direction cannot be
                // normalized.
                if (distSq > reachSq || distSq < 1e-8f) continue;
                float near = 1f - Mathf.Sqrt(distSq) / reach;
                // The nudge is 3 mm at the edge of reach and 10 mm at the centre, along the blow
                // and outward.
                e.t.position += (dir * 0.6f + rel.normalized * 0.8f) * (0.003f + 0.007f * near);
                e.t.rotation = Quaternion.AngleAxis(Random.Range(-2.5f, 2.5f) * near, Random.onUnitSphere) * e.t.rotation;
            }
        }

        /// Shrink the part's box collider to the slivers still in place.
        private void FitCollider(Part p)
        {
            BoxCollider box = p.col as BoxCollider;
            // Only applies to an enabled box collider on a part that has been sliced.
            if (box == null || p.slivers == null || !box.enabled) return;
            Vector3 min = Vector3.positiveInfinity;
            Vector3 max = Vector3.negativeInfinity;
            foreach (Sliver f in p.slivers)
            {
                if (!f.alive) continue;
                Vector3 lo = Vector3.zero;
                Vector3 hi = Vector3.zero;
                // Each live sliver spans the full thickness and its own cross and grain ranges in
                // the part's unit space. The box is the union of these spans.
                lo[p.thin] = -0.5f;
                hi[p.thin] = 0.5f;
                lo[p.cross] = f.s0 - 0.5f;
                hi[p.cross] = f.s1 - 0.5f;
                lo[p.grain] = f.from - 0.5f;
                hi[p.grain] = f.to - 0.5f;
                min = Vector3.Min(min, lo);
                max = Vector3.Max(max, hi);
            }
            // With no live slivers, min stays at positive infinity, and the collider is left as it
            // was.
            if (min.x > max.x) return;
            box.center = (min + max) * 0.5f;
            box.size = max - min;
        }
    }
}
