/*
 * Decides which parts of a breakable object, and which slivers inside a splintered board, still
 * have support, and turns each unsupported group into a loose rigidbody. Settle repeatedly prunes
 * joints that lost wood on either side and settles each board until nothing changes. It then marks
 * held parts, groups connected parts into islands, and drops or tips islands that lack support or
 * balance. Stress and StressSlivers weaken or cut bonds in the part and sliver graphs, which later
 * settling reads. Debris made by WeldParts and WeldSlivers goes through Keep for the debris cap
 * and through Carried, which adds the static carry velocity recorded by Carry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingBreakable : MonoBehaviour
    {
        void SettleBoard(int index)
        {
            Part p = _parts[index];
            // Board-level settling is skipped entirely while anatomy is set, and for parts that
            // never splintered.
            if (!p.alive || p.slivers == null || p.slivers.Length == 0 || anatomy) return;

            int n = p.slivers.Length;
            // With no live slivers, the flood fill is skipped and control falls through to
            // retiring the part.
            if (p.sliversAlive > 0)
            {
                // stays marks every live sliver that a breadth-first walk over touching links
                // reaches from a rooted sliver, so a chain of slivers hanging off one rooted
                // sliver stays put.
                bool[] stays = new bool[n];
                Queue<int> frontier = new Queue<int>();

                for (int i = 0; i < n; i++)
                {
                    Sliver s = p.slivers[i];
                    if (!s.alive || s.t == null) continue;
                    if (Rooted(p, s))
                    {
                        stays[i] = true;
                        frontier.Enqueue(i);
                    }
                }

                while (frontier.Count > 0)
                {
                    int n0 = frontier.Dequeue();
                    List<int> neighbours = p.slivers[n0].touching;
                    for (int k = 0; k < neighbours.Count; k++)
                    {
                        int j = neighbours[k];
                        if (stays[j] || !p.slivers[j].alive) continue;
                        stays[j] = true;
                        frontier.Enqueue(j);
                    }
                }

                // Whatever is alive but unreached has lost all support and must fall.
                List<int> adrift = new List<int>();
                for (int i = 0; i < n; i++)
                    if (p.slivers[i].alive && !stays[i]) adrift.Add(i);

                // Each pass peels off one connected island that contains adrift[0], so the loop
                // always shrinks adrift and ends. The walk only enters alive, unreached slivers,
                // which are exactly the adrift ones. claimed stops a sliver from being queued
                // twice.
                while (adrift.Count > 0)
                {
                    List<int> island = new List<int>();
                    Queue<int> front = new Queue<int>();
                    HashSet<int> claimed = new HashSet<int> { adrift[0] };
                    front.Enqueue(adrift[0]);
                    while (front.Count > 0)
                    {
                        int n0 = front.Dequeue();
                        island.Add(n0);
                        List<int> neighbours = p.slivers[n0].touching;
                        for (int k = 0; k < neighbours.Count; k++)
                        {
                            int j = neighbours[k];
                            if (!p.slivers[j].alive || stays[j]) continue;
                            if (claimed.Add(j)) front.Enqueue(j);
                        }
                    }
                    foreach (int j in island) adrift.Remove(j);

                    // Each island falls as its own body: horizontal speed up to 0.9 each way,
                    // vertical between -0.6 and -0.1 so it always starts downward, and spin up to
                    // 3.5 in magnitude.
                    WeldSlivers(p, island,
                        new Vector3(UnityEngine.Random.Range(-0.9f, 0.9f), UnityEngine.Random.Range(-0.6f, -0.1f), UnityEngine.Random.Range(-0.9f, 0.9f)),
                        UnityEngine.Random.insideUnitSphere * 3.5f);
                }
            }

            // The board keeps standing while more than a fifth of its slivers live. For example,
            // with n = 10, three survivors pass (3 > 2) but two do not (2 > 2 is false).
            if (p.sliversAlive > 0 && p.sliversAlive > n * 0.2f)
            {
                FitCollider(p);
                return;
            }

            // Below that share, every survivor is welded into one body drifting down at 0.1, and
            // the part itself is retired.
            List<int> rest = new List<int>();
            for (int i = 0; i < n; i++) if (p.slivers[i].alive) rest.Add(i);
            if (rest.Count > 0)
                WeldSlivers(p, rest, Vector3.down * 0.1f, UnityEngine.Random.insideUnitSphere * HookHolds);
            Retire(index);
        }

        /// <summary>
        /// A sliver counts as supported if the whole piece is hung, if it touches the wall seam of
        /// a bracketed part, if it lies near a live hinge edge, if it touches the seam to a live
        /// neighbouring part, or if there is ground under it.
        /// </summary>
        bool Rooted(Part p, Sliver s)
        {
            if (hung) return true;
            // The sliver is treated as a box sized by its world scale, and its size is grown by
            // 0.02 so touching surfaces still intersect.
            Bounds b = new Bounds(s.t.position, Abs(s.t.lossyScale));
            b.Expand(0.02f);

            if (p.bracketed && p.wallSeam.Intersects(b)) return true;

            // A hinge only holds while the part it hangs on is alive; a negative hingeOn means
            // there is no such part to lose.
            if (p.hinged && (p.hingeOn < 0 || _parts[p.hingeOn].alive))
            {
                Vector3 edge = p.hingeB - p.hingeA;
                Vector3 off = s.t.position - p.hingeA;
                // This is the closest point on segment hingeA–hingeB, with the projection clamped
                // to 0..1 and the divisor floored so a zero-length hinge does not divide by zero.
                // For example, with A = (0,0,0), B = (1,0,0) and a sliver at (0.5,0.1,0), t = 0.5,
                // onEdge = (0.5,0,0), and the distance is 0.1 < 0.11, so the sliver is rooted.
                Vector3 onEdge = p.hingeA + edge * Mathf.Clamp01(Vector3.Dot(off, edge) / Mathf.Max(0.0001f, edge.sqrMagnitude));
                if ((s.t.position - onEdge).magnitude < 0.11f) return true;
            }

            for (int i = 0; i < p.touching.Count; i++)
            {
                if (!_parts[p.touching[i]].alive) continue;
                // seam[i] lines up with touching[i]; links to dead parts are ignored here but not
                // removed.
                if (p.seam[i].Intersects(b)) return true;
            }

            return GroundedSliver(s);
        }

        /// <summary>
        /// Probes just under the sliver's underside. For a scale of (0.2,0.1,0.4), half =
        /// (0.1,0.05,0.2), r = max(0.02, 0.05·0.8) = 0.04, and the foot is 0.046 below centre.
        /// Solid is then asked to find ground within 0.09.
        /// </summary>
        bool GroundedSliver(Sliver s)
        {
            Vector3 half = Abs(s.t.lossyScale) * 0.5f;
            float r = Mathf.Max(0.02f, Mathf.Min(half.x, Mathf.Min(half.y, half.z)) * 0.8f);
            Vector3 foot = s.t.position - Vector3.up * (half.y * 0.92f);
            return Solid(foot, r + 0.05f);
        }

        /// <summary>
        /// Walks the hits SwingRayHits.All returns for a downward cast of length reach, ignoring
        /// triggers. The first hit that is not this object or its children, not under a
        /// SwingDebris, and not itself a SwingProp counts as solid ground.
        /// </summary>
        bool Solid(Vector3 from, float reach)
        {
            foreach (RaycastHit h in SwingRayHits.All(from, Vector3.down, reach, ~0, QueryTriggerInteraction.Ignore))
            {
                Collider c = h.collider;
                Transform t = c.transform;
                if (t == transform || t.IsChildOf(transform)) continue;
                if (c.GetComponentInParent<SwingDebris>() != null) continue;
                if (c.GetComponent<SwingProp>() != null) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A bracketed part without slivers always counts as held. A splintered one only counts
        /// while some live sliver still meets the wall seam.
        /// </summary>
        bool Bracketed(Part p)
        {
            if (!p.bracketed) return false;
            if (p.slivers == null) return true;
            foreach (Sliver s in p.slivers)
            {
                if (!s.alive || s.t == null) continue;
                Bounds b = new Bounds(s.t.position, Abs(s.t.lossyScale));
                b.Expand(0.02f);
                if (p.wallSeam.Intersects(b)) return true;
            }
            return false;
        }

        /// <summary>
        /// Probes five points at the part's underside: the centre and four corners pulled inward.
        /// Each corner is pulled in by 0.03, or by half the extent if that is smaller, so thin
        /// parts do not probe past their own edge. Each probe starts 0.012 above the bottom and
        /// reaches 0.08 down.
        /// </summary>
        bool Grounded(Part p)
        {
            Bounds b = BoundsOf(p);
            float foot = b.min.y + 0.012f;
            float ix = Mathf.Max(0f, b.extents.x - Mathf.Min(0.03f, b.extents.x * 0.5f));
            float iz = Mathf.Max(0f, b.extents.z - Mathf.Min(0.03f, b.extents.z * 0.5f));
            for (int i = 0; i < 5; i++)
            {
                // The offsets by index are 0:(0,0), 1:(+ix,+iz), 2:(−ix,+iz), 3:(−ix,−iz) and
                // 4:(+ix,−iz).
                float dx = i == 0 ? 0f : (i >= 3 ? (i == 3 ? -ix : ix) : (i == 1 ? ix : -ix));
                float dz = i == 0 ? 0f : (i == 1 ? iz : (i == 2 ? iz : -iz));
                if (Solid(new Vector3(b.center.x + dx, foot, b.center.z + dz), 0.08f)) return true;
            }
            return false;
        }

        void Settle()
        {
            // After Topple sets _gone, or while anatomy is on, nothing is settled.
            if (_gone || _parts == null || anatomy) return;

            int n = _parts.Length;

            bool dropped;
            // Repeats until a full pass neither cuts a joint nor loses a sliver or part, because
            // every dropped sliver can leave other seams without wood and unroot more slivers.
            do
            {
                dropped = PruneMissingJoints();
                for (int i = 0; i < n; i++)
                {
                    Part p = _parts[i];
                    if (!p.alive || p.slivers == null) continue;
                    int beforeShard = p.sliversAlive;
                    SettleBoard(i);
                    dropped |= beforeShard != p.sliversAlive || !p.alive;
                }
            }
            while (dropped);

            for (int i = 0; i < n; i++)
            {
                Part p = _parts[i];
                // held is computed once for all parts before any island is welded. Welding only
                // removes links between parts of the same island, so the other islands are
                // unaffected.
                p.held = p.alive && p.t != null &&
                    (hung || Grounded(p) || Bracketed(p) || (p.hinged && (p.hingeOn < 0 || _parts[p.hingeOn].alive)));
            }

            bool[] claimed = new bool[n];
            for (int i = 0; i < n; i++)
            {
                // Breadth-first flood over the touching links groups live parts into connected
                // islands; claimed keeps each part in exactly one island.
                if (claimed[i] || !_parts[i].alive) continue;

                List<int> island = new List<int>();
                Queue<int> frontier = new Queue<int>();
                frontier.Enqueue(i);
                claimed[i] = true;
                while (frontier.Count > 0)
                {
                    int k = frontier.Dequeue();
                    island.Add(k);
                    List<int> neighbours = _parts[k].touching;
                    for (int m = 0; m < neighbours.Count; m++)
                    {
                        int j = neighbours[m];
                        if (claimed[j] || !_parts[j].alive) continue;
                        claimed[j] = true;
                        frontier.Enqueue(j);
                    }
                }

                bool anyHeld = false;
                foreach (int j in island) { if (_parts[j].held) { anyHeld = true; break; } }

                // An island with no held part falls as one body, with a slight random horizontal
                // drift, a small downward speed and a spin up to 1 in magnitude.
                if (!anyHeld)
                {
                    WeldParts(island,
                        new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), -0.1f, UnityEngine.Random.Range(-0.3f, 0.3f)),
                        UnityEngine.Random.insideUnitSphere * 1f);
                    continue;
                }

                // Islands that are hung or balanced over their grip stay where they are.
                if (hung || Balanced(island, out Vector3 lean)) continue;

                // If every held part is bracketed or hinged, the island is taken to hang from a
                // wall or hinge, so it is left in place even when off-balance.
                bool nowhereToTip = true;
                foreach (int j in island)
                {
                    Part pj = _parts[j];
                    if (pj.held && !pj.bracketed && !pj.hinged) { nowhereToTip = false; break; }
                }
                if (nowhereToTip) continue;

                // Otherwise the island is welded at rest and pushed toward the side its weight
                // leans.
                Rigidbody body = WeldParts(island, Vector3.zero, Vector3.zero);
                if (body != null) Shove(body, lean, 0.6f);
            }

            // Once no part is alive, the piece finishes at its bounds centre. Otherwise Unsettled
            // is called.
            if (_alive <= 0) { Finish(PieceBounds().center, Vector3.down, 1f, 4); return; }
            Unsettled();
        }

        /// <summary>
        /// Drops every joint whose seam no longer has live wood from both parts, and returns true
        /// if any were removed.
        /// </summary>
        bool PruneMissingJoints()
        {
            bool any = false;
            for (int i = 0; i < _parts.Length; i++)
            {
                Part p = _parts[i];
                // Iterating backward keeps RemoveAt from shifting entries not yet visited.
                // touching, bond and seam are parallel lists and must be removed in step.
                for (int k = p.touching.Count - 1; k >= 0; k--)
                {
                    int j = p.touching[k];
                    Part q = _parts[j];
                    if (HasWoodAt(p, p.seam[k]) && HasWoodAt(q, p.seam[k])) continue;
                    p.touching.RemoveAt(k);
                    p.bond.RemoveAt(k);
                    p.seam.RemoveAt(k);
                    // The reverse link is removed at the same time, so when q is visited later it
                    // does not test this joint again.
                    int back = q.touching.IndexOf(i);
                    if (back >= 0)
                    {
                        q.touching.RemoveAt(back);
                        q.bond.RemoveAt(back);
                        q.seam.RemoveAt(back);
                    }
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// For a splintered part, the sliver renderers' world bounds decide whether wood still
        /// covers the seam. An unsplintered part uses its whole bounds.
        /// </summary>
        static bool HasWoodAt(Part p, Bounds seam)
        {
            if (!p.alive || p.t == null) return false;
            if (p.slivers == null) return BoundsOf(p).Intersects(seam);
            foreach (Sliver s in p.slivers)
            {
                if (!s.alive || s.t == null) continue;
                Renderer r = s.t.GetComponent<Renderer>();
                if (r != null && r.bounds.Intersects(seam)) return true;
            }
            return false;
        }

        /// <summary>
        /// Volume-weighted centre of all live parts in the island, compared with the combined box
        /// of the held parts. Each volume is floored at 1e-5 so flat parts still count. With no
        /// held part it returns false and leaves lean at zero.
        /// </summary>
        bool Balanced(List<int> island, out Vector3 lean)
        {
            Vector3 sum = Vector3.zero;
            float weight = 0f;
            Vector3 gripMin = Vector3.positiveInfinity, gripMax = Vector3.negativeInfinity; bool anyGrip = false;
            foreach (int i in island)
            {
                Part p = _parts[i];
                if (!p.alive || p.t == null) continue;
                Bounds b = BoundsOf(p);
                float w = Mathf.Max(1e-5f, b.size.x * b.size.y * b.size.z);
                sum += b.center * w;
                weight += w;
                if (p.held) { anyGrip = true; gripMin = Vector3.Min(gripMin, b.min); gripMax = Vector3.Max(gripMax, b.max); }
            }
            lean = Vector3.zero;
            if (!anyGrip || weight <= 1e-6f) return false;
            Vector3 balance = sum / weight;
            Vector3 centre = (gripMin + gripMax) * 0.5f;
            // lean points horizontally from the grip centre to the centre of mass, and sets the
            // tipping direction.
            lean = new Vector3(balance.x - centre.x, 0f, balance.z - centre.z);
            // Balanced means the mass centre lies within the grip box widened by 0.08 on x and z.
            // For example, with grip x from 0 to 1 and a centre at x = 1.2, the limit is 1.08, so
            // the island is unbalanced and lean.x = 0.7.
            return balance.x >= gripMin.x - 0.08f && balance.x <= gripMax.x + 0.08f &&
                   balance.z >= gripMin.z - 0.08f && balance.z <= gripMax.z + 0.08f;
        }

        static void Shove(Rigidbody body, Vector3 push, float strength)
        {
            Vector3 flat = new Vector3(push.x, 0f, push.z);
            // A push shorter than 0.01 gives a random flat direction, so a zero lean still tips
            // the body.
            flat = flat.sqrMagnitude < 1e-4f ? RandomFlat() : flat.normalized;
            // VelocityChange ignores mass. Pushing 0.4 above the centre of mass adds a turning
            // kick, plus a small 0.1 lift.
            body.AddForceAtPosition(flat * strength + Vector3.up * 0.1f,
                body.worldCenterOfMass + Vector3.up * 0.4f, ForceMode.VelocityChange);
        }

        /// <summary>
        /// Welds every live part into one body at once and pushes it.
        /// </summary>
        void Topple(Vector3 push, float strength)
        {
            if (_gone) return;
            List<int> all = new List<int>();
            for (int i = 0; i < _parts.Length; i++) if (_parts[i].alive) all.Add(i);
            // The centre is taken before welding reparents the parts.
            Vector3 at = PieceBounds().center;
            // _gone is set before welding, so any later Settle or Topple call returns immediately.
            _gone = true;
            Rigidbody body = WeldParts(all, Vector3.zero, Vector3.zero);
            if (body != null) Shove(body, push, strength);
            // With anatomy on, every transform of the welded body, including inactive ones, is
            // moved to layer 0.
            if (anatomy && body != null)
                foreach (Transform t in body.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = 0;
            Finish(at, push.sqrMagnitude > 1e-4f ? push.normalized : Vector3.down, 1f, 3);
        }

        static void ShowInside(Part p)
        {
            if (p.slivers == null)
            {
                if (p.r != null) p.r.enabled = true;
                return;
            }
            foreach (Sliver s in p.slivers)
                if (s.alive && s.t != null && s.t.TryGetComponent(out Renderer r)) r.enabled = true;
        }

        /// <summary>
        /// Reparents each live part in the group under a new GameObject placed at the mean of their
        /// bounds centres. It marks the parts dead and severs their links, then adds a Rigidbody
        /// whose mass comes from the summed box volume. It returns null for an empty group or one
        /// with no live transform.
        /// </summary>
        Rigidbody WeldParts(List<int> group, Vector3 velocity, Vector3 spin)
        {
            if (group == null || group.Count == 0) return null;

            Vector3 centre = Vector3.zero; int counted = 0;
            foreach (int i in group)
            {
                Part p = _parts[i];
                if (!p.alive || p.t == null) continue;
                centre += BoundsOf(p).center; counted++;
            }
            if (counted == 0) return null;
            centre /= counted;

            GameObject go = new GameObject(counted > 1 ? "Wreckage" : "Piece");
            go.transform.position = centre;
            float piece = 0f;

            foreach (int i in group)
            {
                Part p = _parts[i];
                // Parts with a null transform are still marked dead and severed, but add nothing
                // to the body.
                if (!p.alive) continue;
                p.alive = false; _alive--;
                Sever(i);
                if (p.t == null) continue;

                PartLeaving?.Invoke(p.t);
                Vector3 size = BoundsOf(p).size;
                piece += size.x * size.y * size.z;

                if (p.slivers != null)
                {
                    // A splintered part's whole-board collider is disabled. Each live sliver then
                    // gets a unit BoxCollider, scaled by its transform, if it has none.
                    if (p.col != null) p.col.enabled = false;
                    foreach (Sliver s in p.slivers)
                    {
                        if (!s.alive || s.t == null) continue;
                        if (s.t.GetComponent<Collider>() == null)
                            s.t.gameObject.AddComponent<BoxCollider>().size = Vector3.one;
                    }
                }
                if (anatomy) ShowInside(p);
                SwingBulletMark.Carry(p.t, go.transform);
                // SetParent keeps world placement, so the pieces do not jump when the new parent
                // is created.
                p.t.SetParent(go.transform, true);
                // When the root part is welded, this object itself has moved under the debris,
                // which _welded records.
                if (p.t == transform) _welded = true;

                SwingBreakablePart soul = p.t.GetComponent<SwingBreakablePart>();
                if (soul != null) Destroy(soul);
            }

            Rigidbody body = go.AddComponent<Rigidbody>();
            // Mass is the summed volume times the material density, with SplitLong as a floor so
            // tiny pieces still weigh something.
            body.mass = Mathf.Max(SplitLong, piece * Density(stuff));
            body.linearVelocity = velocity;
            body.angularVelocity = spin;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.linearDamping = stuff == Stuff.Soft ? 0.9f : SplitShort;
            body.angularDamping = stuff == Stuff.Soft ? ContainedForce : 0.35f;

            SwingDebris rubble = go.AddComponent<SwingDebris>();
            rubble.stuff = stuff;
            // Keep registers the new object for the debris cap before Carried adds any carry
            // velocity. Welded is raised last, with a fully set-up body.
            Keep(go);
            Carried(body);
            Welded?.Invoke(body);
            return body;
        }

        /// <summary>
        /// Moves the live slivers in the group under a new body at their mean position. Each sliver
        /// is marked dead and loses one from sliversAlive.
        /// </summary>
        Rigidbody WeldSlivers(Part p, List<int> group, Vector3 velocity, Vector3 spin)
        {
            if (group == null || group.Count == 0 || p.slivers == null) return null;

            Vector3 centre = Vector3.zero; int counted = 0;
            foreach (int i in group)
            {
                Sliver s = p.slivers[i];
                if (!s.alive || s.t == null) continue;
                centre += s.t.position; counted++;
            }
            if (counted == 0) return null;
            centre /= counted;

            GameObject go = new GameObject(counted > 1 ? "Wreckage" : "Sliver");
            go.transform.position = centre;
            Rigidbody body = go.AddComponent<Rigidbody>();

            // If the board's own collider is still active, each new sliver collider ignores it, so
            // freed slivers do not collide with the board they left.
            bool colFighting = p.col != null && p.col.enabled && p.col.gameObject.activeInHierarchy;
            float piece = 0f;

            foreach (int i in group)
            {
                Sliver s = p.slivers[i];
                if (!s.alive) continue;
                s.alive = false; p.sliversAlive--;
                if (s.t == null) continue;

                Vector3 sc = Abs(s.t.lossyScale);
                piece += sc.x * sc.y * sc.z;

                s.t.SetParent(go.transform, true);
                if (anatomy && s.t.TryGetComponent(out Renderer r)) r.enabled = true;
                // Unlike WeldParts, a BoxCollider is added to every sliver here without checking
                // for an existing one.
                var bc = s.t.gameObject.AddComponent<BoxCollider>();
                bc.size = Vector3.one;
                if (colFighting) Physics.IgnoreCollision(bc, p.col, true);
            }

            Stuff mat = StuffOf(p);
            // The mass floor here is SplitShort, and the material comes from StuffOf(p) instead of
            // the object's stuff. No Welded event is raised for sliver bodies.
            body.mass = Mathf.Max(SplitShort, piece * Density(mat));
            body.linearVelocity = velocity;
            body.angularVelocity = spin;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.linearDamping = SplitShort;
            body.angularDamping = 0.35f;

            SwingDebris rubble = go.AddComponent<SwingDebris>();
            rubble.stuff = mat;
            Keep(go);
            Carried(body);
            return body;
        }

        /// <summary>
        /// Removes a single sliver outright by destroying its object. Nothing is re-settled here.
        /// </summary>
        void GoneWet(Part p, int i)
        {
            Sliver s = p.slivers[i];
            if (!s.alive) return;
            s.alive = false; p.sliversAlive--;
            if (s.t != null) Destroy(s.t.gameObject);
        }

        /// <summary>
        /// Retires one part and severs its links. A part with its own object is ghosted for replay
        /// and destroyed. The root part is this component's own object, so it is only hidden.
        /// </summary>
        void Retire(int index)
        {
            Part p = _parts[index];
            if (!p.alive) return;
            p.alive = false; _alive--;
            Sever(index);
            if (p.col != null) p.col.enabled = false;
            if (p.t == null) return;
            PartLeaving?.Invoke(p.t);
            SwingBulletMark.ClearFor(p.t);
            if (p.t != transform)
            {
                SwingReplay.Ghost(p.t.gameObject);
                Destroy(p.t.gameObject);
            }
            else if (p.r != null)
            {
                p.r.enabled = false;
            }
        }

        /// <summary>
        /// Removes i from every neighbour's parallel lists, then clears its own. Looping over
        /// p.touching is fine because only the neighbours' lists change.
        /// </summary>
        void Sever(int i)
        {
            Part p = _parts[i];
            foreach (int j in p.touching)
            {
                Part q = _parts[j];
                int k = q.touching.IndexOf(i);
                if (k >= 0) { q.touching.RemoveAt(k); q.bond.RemoveAt(k); q.seam.RemoveAt(k); }
            }
            p.touching.Clear(); p.bond.Clear(); p.seam.Clear();
        }

        /// <summary>
        /// Spreads a hit outward from the nearest part as a weakening wave. Each link loses bond
        /// equal to the force felt, and is cut in both directions once the bond reaches zero. The
        /// force passes on at 60%. For example, force 1 starts at 2.2, then gives 1.32, 0.79, 0.475
        /// and 0.285; the next, 0.171, is under 0.25 and stops.
        /// </summary>
        void Stress(Vector3 at, float force)
        {
            if (_parts == null || _parts.Length < 2) return;
            int first = Nearest(at);
            if (first < 0) return;

            const float wavesThrough = 0.6f;
            const float falls = 0.25f;
            float[] felt = new float[_parts.Length];
            felt[first] = force * 2.2f;

            Queue<int> q = new Queue<int>();
            q.Enqueue(first);
            while (q.Count > 0)
            {
                int i = q.Dequeue();
                Part p = _parts[i];
                float f = felt[i];
                if (f < falls) continue;

                // Backward iteration allows RemoveAt during the loop. Links to dead parts are
                // skipped but kept.
                for (int k = p.touching.Count - 1; k >= 0; k--)
                {
                    int j = p.touching[k];
                    if (!_parts[j].alive) continue;

                    float left = p.bond[k] - f;
                    if (left <= 0f)
                    {
                        p.touching.RemoveAt(k);
                        p.bond.RemoveAt(k);
                        p.seam.RemoveAt(k);

                        Part other = _parts[j];
                        int back = other.touching.IndexOf(i);
                        if (back >= 0)
                        {
                            other.touching.RemoveAt(back);
                            other.bond.RemoveAt(back);
                            other.seam.RemoveAt(back);
                        }
                    }
                    else
                    {
                        p.bond[k] = left;
                    }

                    float onward = f * wavesThrough;
                    // A neighbour is queued again only when it gets a stronger force than before.
                    // felt only ever rises, so the walk ends. A freshly cut link still passes the
                    // wave on.
                    if (onward <= felt[j] || onward < falls) continue;
                    felt[j] = onward;
                    q.Enqueue(j);
                }
            }
        }

        /// <summary>
        /// The same wave inside one board's sliver graph, starting at 3.2× the force and carrying
        /// 72% onward, so it reaches further than between parts. Sliver links have no seams to
        /// remove.
        /// </summary>
        void StressSlivers(Part p, Vector3 at, float force)
        {
            if (p.slivers == null || p.slivers.Length == 0) return;
            int first = NearestSliver(p, at);
            if (first < 0) return;

            const float wavesThrough = 0.72f;
            const float falls = 0.25f;
            float[] felt = new float[p.slivers.Length];
            felt[first] = force * 3.2f;

            Queue<int> q = new Queue<int>();
            q.Enqueue(first);
            while (q.Count > 0)
            {
                int i = q.Dequeue();
                Sliver s = p.slivers[i];
                if (!s.alive) continue;
                float f = felt[i];
                if (f < falls) continue;

                for (int k = s.touching.Count - 1; k >= 0; k--)
                {
                    int j = s.touching[k];
                    if (!p.slivers[j].alive) continue;

                    float left = s.bond[k] - f;
                    if (left <= 0f)
                    {
                        s.touching.RemoveAt(k);
                        s.bond.RemoveAt(k);
                        Sliver other = p.slivers[j];
                        int back = other.touching.IndexOf(i);
                        if (back >= 0)
                        {
                            other.touching.RemoveAt(back);
                            other.bond.RemoveAt(back);
                        }
                    }
                    else
                    {
                        s.bond[k] = left;
                    }

                    float onward = f * wavesThrough;
                    if (onward <= felt[j] || onward < falls) continue;
                    felt[j] = onward;
                    q.Enqueue(j);
                }
            }
        }

        /// <summary>
        /// Returns the live sliver closest to at by squared distance, or -1 if none live.
        /// </summary>
        int NearestSliver(Part p, Vector3 at)
        {
            int best = -1;
            float bestD = float.MaxValue;
            for (int i = 0; i < p.slivers.Length; i++)
            {
                Sliver s = p.slivers[i];
                if (!s.alive || s.t == null) continue;
                float d = (s.t.position - at).sqrMagnitude;
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Records a velocity to add to debris created during a carry. Speeds under 1 m/s end the
        /// carry instead.
        /// </summary>
        public static void Carry(Vector3 metresPerSecond, Transform body, Rigidbody rides, Vector3 at)
        {
            EndCarry();
            if (metresPerSecond.sqrMagnitude < 1f) return;
            _carry = metresPerSecond;
            _carryAt = at;
            _carrying = true;
            _carryBody = body;
            _carryRides = rides;
            // _carryKnown is set when rides already moves close to the carry velocity, within
            // max(2 m/s, 20% of the speed). At 20 m/s that is 4 m/s. When set, colliders on rides
            // are not gathered just for sharing its rigidbody.
            _carryKnown = rides != null && (rides.linearVelocity - metresPerSecond).sqrMagnitude <
                          Mathf.Max(4f, 0.04f * metresPerSecond.sqrMagnitude);
            CarryLook();
        }

        /// <summary>
        /// Gathers colliders within 3 of the carry point that belong to the carrying body, into
        /// _carryNot; _carryHas stops duplicates. The shared buffer is nulled as it is read.
        /// </summary>
        public static void CarryLook()
        {
            if (!_carrying) return;
            int hit = Physics.OverlapSphereNonAlloc(_carryAt, 3f, _carryNear, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hit; i++)
            {
                Collider v = _carryNear[i];
                _carryNear[i] = null;
                if (v == null || _carryHas.Contains(v)) continue;
                bool mine = (_carryBody != null && v.transform.IsChildOf(_carryBody)) ||
                            (_carryRides != null && !_carryKnown && v.attachedRigidbody == _carryRides);
                if (!mine) continue;
                _carryHas.Add(v);
                _carryNot.Add(v);
            }
        }

        public static void EndCarry()
        {
            _carrying = false;
            _carry = Vector3.zero;
            _carryBody = null;
            _carryRides = null;
            _carryNot.Clear();
            _carryHas.Clear();
        }

        /// <summary>
        /// Applies the current carry, or none, to a new debris body.
        /// </summary>
        internal static void Carried(Rigidbody rb)
        {
            Carried(rb, _carrying ? _carry : Vector3.zero, _carryNot);
        }

        /// <summary>
        /// Adds the carry velocity, sets the debris air value, and turns off collisions between
        /// every enabled collider in the body and each gathered carrier collider, so new debris is
        /// not struck by whatever carries it.
        /// </summary>
        static void Carried(Rigidbody rb, Vector3 carry, List<Collider> not)
        {
            if (rb == null || carry.sqrMagnitude < 1f) return;
            rb.linearVelocity += carry;

            SwingDebris debris = rb.GetComponent<SwingDebris>();
            if (debris != null) debris.air = AirOf(rb);

            if (not == null || not.Count == 0) return;
            _carryMine.Clear();
            rb.GetComponentsInChildren(false, _carryMine);
            for (int m = 0; m < _carryMine.Count; m++)
            {
                Collider c = _carryMine[m];
                if (c == null || !c.enabled) continue;
                for (int s = 0; s < not.Count; s++)
                {
                    Collider o = not[s];
                    if (o == null || o == c || !o.enabled || !o.gameObject.activeInHierarchy) continue;
                    Physics.IgnoreCollision(c, o, true);
                }
            }
            _carryMine.Clear();
        }

        /// <summary>
        /// Combines the body's renderer bounds and averages the three face areas, then returns
        /// 0.6·area/mass clamped to 0.002..0.05. A 1×1×1 body of mass 100 gives 0.006; the same
        /// body with mass 10 gives 0.06, which clamps to 0.05. Empty bounds or a non-positive mass
        /// give 0.
        /// </summary>
        static float AirOf(Rigidbody rb)
        {
            _carryDrawn.Clear();
            rb.GetComponentsInChildren(false, _carryDrawn);
            Bounds b = default;
            bool any = false;
            for (int i = 0; i < _carryDrawn.Count; i++)
            {
                Renderer r = _carryDrawn[i];
                if (r == null) continue;
                if (!any) { b = r.bounds; any = true; continue; }
                b.Encapsulate(r.bounds);
            }
            _carryDrawn.Clear();
            if (!any || rb.mass <= 0f) return 0f;
            Vector3 s = b.size;
            float drag = (s.x * s.y + s.y * s.z + s.x * s.z) / 3f;
            return Mathf.Clamp(0.6f * drag / rb.mass, 0.002f, 0.05f);
        }

        public static int DebrisRetired => _retired;

        /// <summary>
        /// Unless SwingPieces.Stay is set, the oldest debris is ghosted and destroyed until the
        /// queue is below MaxDebris, making room for the new object. Objects already destroyed
        /// dequeue as null and are skipped.
        /// </summary>
        static void Keep(GameObject go)
        {
            if (!SwingPieces.Stay && _debris.Count <= MaxDebris)
            {
                if (_debris.Count >= MaxDebris) Retire();
                while (_debris.Count >= MaxDebris)
                {
                    GameObject old = _debris.Dequeue();
                    if (old != null)
                    {
                        SwingReplay.Ghost(old);
                        Destroy(old);
                    }
                }
            }
            // Every new object is queued, adopted for replay and passed to Fallen. With Stay set,
            // it is also tracked by SwingPieces.
            _debris.Enqueue(go);
            SwingReplay.Adopt(go);
            Fallen(go);
            if (SwingPieces.Stay) SwingPieces.Track(go);
        }
    }
}
