using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// An apartment arrives as boxes, and a box you cannot break says nothing.
    /// MeshFilter + MeshRenderer with no collider and no breakable gives nothing to
    /// raycast, and SwingBreakable.Mark never runs on it either. Boxes of furniture are
    /// assembled into whole pieces, and every other solid mesh is given a collider.
    /// </summary>
    public static class SwingFlatSolids
    {
        /// <summary>
        /// Used both as a height for ground cover and as a ratio for thin tops and leg offsets.
        /// </summary>
        const float StepOver = 0.3f;
        // A chair leg, a table column, a plant pot are all bigger than this on their
        // longest side; a pencil, a knob, a handle is not.
        const float TooSmall = 0.1f;

        public static int Assemble(Transform root, float floorY, float ceilingY)
        {
            int made = 0;
            // Runs the streamed version to the end; the last yield is the total.
            foreach (int m in AssembleSteps(root, floorY, ceilingY)) made = m;
            return made;
        }

        /// <summary>
        /// Steps for the streamed build: a pause every 32 boxes of the overlap test and
        /// one after every piece assembled. Yields the count so far; the total is not
        /// known until the walk is over.
        /// </summary>
        public static IEnumerable<int> AssembleSteps(Transform root, float floorY, float ceilingY)
        {
            if (root == null) yield break;

            var piecesOfFurniture = new List<Transform>();
            var everything = root.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < everything.Length; i++)
            {
                var r = everything[i];
                if (r == null) continue;
                var go = r.gameObject;
                // A piece that is already a prop is not assembled.
                if (go.GetComponent<SwingProp>() != null) continue;
                // A pane is not a chair leg either: assembling one into a table would
                // drag a window's collider along with the slats it stood near.
                if (go.GetComponent<SwingApartmentGlass>() != null) continue;
                // Only what is named as furniture is assembled.
                if (go.name.IndexOf("Furn", System.StringComparison.Ordinal) < 0) continue;
                // Only boxes whose centres lie within 0.2 m of the floor-to-ceiling band belong to
                // this flat.
                if (r.bounds.center.y < floorY - 0.2f || r.bounds.center.y > ceilingY + 0.2f) continue;
                piecesOfFurniture.Add(go.transform);
            }
            if (piecesOfFurniture.Count == 0) yield break;

            int n = piecesOfFurniture.Count;

            var owner = new int[n];
            for (int i = 0; i < n; i++) owner[i] = i;
            // Union-find root lookup with path halving, so repeated unions stay short.
            int Find(int i) { while (owner[i] != i) { owner[i] = owner[owner[i]]; i = owner[i]; } return i; }

            var bounds = new Bounds[n];
            for (int i = 0; i < n; i++)
            {
                var r = piecesOfFurniture[i].GetComponent<Renderer>();
                // A renderer-less piece still gets bounds from its position and scale so it can
                // join a group.
                bounds[i] = r != null ? r.bounds : new Bounds(piecesOfFurniture[i].position,
                    piecesOfFurniture[i].lossyScale);
            }
            for (int i = 0; i < n; i++)
            {
                // Pauses once per 32 boxes of the pairwise test, which costs n squared over two
                // checks.
                if ((i & 31) == 31) yield return 0;
                // Boxes within 4 cm of each other count as touching, so a leg just under a seat
                // still joins it.
                var a = bounds[i]; a.Expand(0.04f);
                for (int j = i + 1; j < n; j++)
                {
                    if (!a.Intersects(bounds[j])) continue;
                    int ra = Find(i), rb = Find(j);
                    if (ra != rb) owner[ra] = rb;
                }
            }

            // Group by root, in the order a piece first appears.
            var groups = new Dictionary<int, List<Transform>>();
            for (int i = 0; i < n; i++)
            {
                int r = Find(i);
                if (!groups.TryGetValue(r, out var list)) groups[r] = list = new List<Transform>(8);
                list.Add(piecesOfFurniture[i]);
            }

            int made = 0;
            foreach (var kv in groups)
            {
                var list = kv.Value;
                list.RemoveAll(t => t == null);
                if (list.Count == 0) continue;

                var center = Vector3.zero;
                var min = Vector3.positiveInfinity;
                var max = Vector3.negativeInfinity;
                Material dominant = null;
                float dominantVolume = -1f;
                foreach (var t in list)
                {
                    var r = t.GetComponent<Renderer>();
                    if (r == null) continue;
                    center += r.bounds.center;
                    min = Vector3.Min(min, r.bounds.min);
                    max = Vector3.Max(max, r.bounds.max);
                    var size = r.bounds.size;
                    float vol = size.x * size.y * size.z;
                    if (vol > dominantVolume) { dominantVolume = vol; dominant = r.sharedMaterial; }
                }
                // Average of box centres; divides by all entries even if some have no renderer.
                center /= list.Count;

                // Runs before parenting so the added legs are moved under the holder with the
                // rest.
                SwingFlatSolids.CompleteLegs(list);

                // Parented under a holder at the hull centre, not under the first box: if
                // that first child later breaks itself off, nothing taken from its
                // siblings' world points would still be in this chair.
                var holder = new GameObject("Piece~nomerge").transform;
                // Kept in the first piece's parent space, keeping world positions when children
                // move under it.
                holder.SetParent(list[0].parent, false);
                holder.position = center;
                foreach (var t in list)
                {
                    // A dining-table slat broke as a slat; it is a table now.
                    var old = t.GetComponent<SwingBreakable>();
                    // Part-level breakables are removed so the whole piece breaks as one.
                    if (old != null) Object.Destroy(old);
                    t.SetParent(holder, true);
                }

                // Low and wide is soft.
                var groupSize = max - min;
                // E.g. 0.5 m high and 0.8 m on the shorter side counts as fabric.
                bool fabric = groupSize.y < 0.55f && Mathf.Min(groupSize.x, groupSize.z) > 0.7f;
                // A bed is still soft when you hit it: the _fabric name says so even
                // where the height gate does not.
                if (dominant != null && dominant.name.EndsWith("_fabric", System.StringComparison.Ordinal))
                    fabric = true;
                var stuff = SwingBreakable.What(dominant, groupSize, fabric);
                var piece = SwingBreakable.Mark(holder, dominant, stuff,
                    SwingBreakable.Toughness(groupSize, stuff));
                if (piece != null) piece.SetParts(list);
                made++;
                // One pause after each piece; the yield is the running count.
                yield return made;
            }
            Debug.Log($"[SWING] apartment · {n} boxes assembled into {made} pieces of furniture: a chair breaks as a chair now, not as twelve slats.");
            yield return made;
        }

        /// <summary>
        /// A seat drawn with only two legs, both on one side of it, gets the other two
        /// mirrored across it, unless something else already stands where they would go.
        /// </summary>
        static void CompleteLegs(List<Transform> list)
        {
            Transform seat = null;
            Bounds sb = default;
            float sarea = 0;
            var legs = new List<Transform>(4);
            foreach (var t in list)
            {
                var r = t.GetComponent<Renderer>();
                if (r == null) continue;
                var b = r.bounds;
                var sz = b.size;
                // The seat: thin, flat and the largest such top in the piece.
                float a = sz.x * sz.z;
                // A top thinner than 0.12 m and than 0.3 of its shorter side, over 0.15 m² in
                // area; the largest wins.
                if (sz.y < 0.12f && sz.y < Mathf.Min(sz.x, sz.z) * StepOver
                    && a > sarea && a > 0.15f) { sarea = a; seat = t; sb = b; }
            }
            if (seat == null) return;
            foreach (var t in list)
            {
                if (t == seat) continue;
                var r = t.GetComponent<Renderer>();
                if (r == null) continue;
                var b = r.bounds;
                var sz = b.size;
                // A leg is under 0.2 m across, taller than 0.3 m, ends near the seat's underside
                // and stands within 5 cm of its footprint.
                if (sz.x >= 0.2f || sz.z >= 0.2f) continue;
                if (sz.y <= StepOver) continue;
                if (b.max.y > sb.min.y + 0.06f || b.max.y <= sb.min.y - 0.12f) continue;
                if (b.center.x <= sb.min.x - 0.05f || b.center.x >= sb.max.x + 0.05f) continue;
                if (b.center.z <= sb.min.z - 0.05f || b.center.z >= sb.max.z + 0.05f) continue;
                legs.Add(t);
            }
            // Only exactly two legs are completed; one, three or four are left alone.
            if (legs.Count != 2) return;

            // One horizontal axis along which both legs stand on the same side of the seat.
            int mirror = -1; float strength = 0f;
            // Checks x (0) and z (2), skipping y.
            for (int axis = 0; axis < 3; axis += 2)
            {
                float extent = Mathf.Max(0.02f, sb.extents[axis]);
                float d0 = (legs[0].GetComponent<Renderer>().bounds.center[axis] - sb.center[axis]) / extent;
                float d1 = (legs[1].GetComponent<Renderer>().bounds.center[axis] - sb.center[axis]) / extent;
                // Both legs must sit on the same side, each at least 0.3 of the half-extent from
                // centre; the clearer axis wins.
                if (Mathf.Sign(d0) != Mathf.Sign(d1)
                    || Mathf.Abs(d0) < StepOver || Mathf.Abs(d1) < StepOver) continue;
                float s = Mathf.Min(Mathf.Abs(d0), Mathf.Abs(d1));
                if (s > strength) { strength = s; mirror = axis; }
            }
            if (mirror < 0) return;

            int made = 0;
            foreach (var t in legs)
            {
                var r = t.GetComponent<Renderer>();
                var b = r.bounds;
                var at = t.position;
                // Reflects the leg through the seat centre on that axis: a leg at 0.4 with the
                // seat at 0.1 goes to -0.2.
                at[mirror] = 2f * sb.center[mirror] - at[mirror];

                // The whole space the mirrored leg would take, a little short of the floor.
                var size = b.extents; size.y = Mathf.Max(0.01f, size.y - 0.04f);
                var centre = at; centre.y = b.center.y;
                bool occupied = false;
                foreach (var h in Physics.OverlapBox(centre, size, t.rotation, ~0, QueryTriggerInteraction.Ignore))
                {
                    // The piece's own boxes and the seat do not block a copy.
                    if (h == null || list.Contains(h.transform) || h.transform.IsChildOf(seat)) continue;
                    if (h.transform == seat) continue;
                    var owner = h.GetComponentInParent<SwingBreakable>();
                    if (owner != null && list.Contains(h.transform.parent)) continue;
                    occupied = true; break;
                }
                // Only the blocked leg is skipped, so a piece may get just one new leg.
                if (occupied) continue;

                var copy = new GameObject(t.name, typeof(MeshFilter), typeof(MeshRenderer),
                    typeof(BoxCollider));
                copy.transform.SetParent(t.parent, false);
                copy.transform.SetPositionAndRotation(at, t.rotation);
                copy.transform.localScale = t.localScale;
                copy.layer = t.gameObject.layer;
                var mf = t.GetComponent<MeshFilter>();
                copy.GetComponent<MeshFilter>().sharedMesh = mf != null && mf.sharedMesh != null
                    ? mf.sharedMesh : SwingPrimitives.Cube;
                var cr = copy.GetComponent<MeshRenderer>();
                cr.sharedMaterial = r.sharedMaterial;
                cr.shadowCastingMode = r.shadowCastingMode;
                // A unit box in local space matches a cube mesh scaled by the copied scale.
                copy.GetComponent<BoxCollider>().size = Vector3.one;
                list.Add(copy.transform);
                made++;
            }
            if (made > 0)
                Debug.Log("[SWING] apartment · a table drawn with two legs given "
                    + (made == 2 ? "its other two" : "one more") + $" ({seat.name}).");
        }

        /// <summary>
        /// A wardrobe, a bookshelf, a hanging plant are not assembled — they have no seat
        /// and nothing for the assembly to find — so without this pass every one of them in
        /// his flat, with its doors and pulls drawn separately, is a flat black wall the
        /// pistol can never strike.
        ///
        /// Every renderer under the apartment with no collider of its own and no
        /// SwingBreakable is given a box collider of its own size. The collider is the
        /// whole solid, so his hull stops on it instead of walking through it. Strictly
        /// additive: something that already had a collider — the window, an assembled
        /// chair — is never touched, and doors are skipped by name.
        /// </summary>
        public static int Sweep(Transform root, float floorY, float ceilingY, bool breakable = true)
        {
            int made = 0;
            foreach (int m in SweepSteps(root, floorY, ceilingY, breakable)) made = m;
            return made;
        }

        /// <summary>
        /// The same pass as a resumable sequence — one step per renderer — so the shell
        /// can be handed over between frames. Yields the count made so far, so the caller
        /// can tell what just landed and log at the end with the full figure; the final
        /// yield is the total.
        /// </summary>
        public static IEnumerable<int> SweepSteps(Transform root, float floorY, float ceilingY, bool breakable = true)
        {
            if (root == null) yield break;
            int made = 0;
            var everything = root.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < everything.Length; i++)
            {
                // Yields before each renderer, so every one is its own step, including ones
                // skipped.
                yield return made;
                MeshRenderer r = everything[i];
                if (r == null || r.transform == root) continue;
                var go = r.gameObject;
                // Already a wall, breakable or piece: nothing to add.
                if (go.GetComponent<Collider>() != null || go.GetComponent<SwingBreakable>() != null) continue;

                var b = r.bounds;
                if (b.center.y < floorY - 0.2f || b.center.y > ceilingY + 0.2f) continue; // not the flat's
                Vector3 s = b.size;
                // Trim and stems stay decoration, exactly as they stay unassembled.
                if (Mathf.Max(s.x, Mathf.Max(s.y, s.z)) < TooSmall) continue;
                // Ground cover — wet grass, rubble, the path pebbles — is what you walk
                // across, not furniture that stops you. Eligibility is the top alone
                // because that is what "on the ground" is.
                if (b.max.y - floorY < StepOver) continue;
                // Glass, or anything see-through, stays without a collider.
                var glassMat = r.sharedMaterial;
                if (glassMat != null
                    && ((glassMat.shader != null
                        && glassMat.shader.name.IndexOf("Glass", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    || (glassMat.HasProperty("_Color") && glassMat.GetColor("_Color").a < 0.92f)))
                    continue;
                // Another sweep (after the window builder) already glazed
                // this one: must not stack a second collider on its frame.
                if (go.GetComponent<SwingApartmentGlass>() != null)
                    continue;
                // He opens a door with his hand: colliding with its frame would stop him at
                // the threshold and make reaching its handle impossible.
                if (go.GetComponent<SwingApartmentWindow>() != null
                    || go.name.IndexOf("Door", System.StringComparison.OrdinalIgnoreCase) >= 0) continue;

                var col = go.AddComponent<BoxCollider>();
                // A unit box in local space fits a unit cube mesh scaled by the transform.
                col.size = Vector3.one;
                // Existing props get a collider but are not marked breakable.
                if (breakable && go.GetComponent<SwingProp>() == null)
                {
                    // Foliage by name: plants, leaves, crowns, trees, ferns, palms and bushes.
                    bool foliage = go.name.IndexOf("Plant", System.StringComparison.OrdinalIgnoreCase) >= 0
                        || go.name.IndexOf("Leaf", System.StringComparison.OrdinalIgnoreCase) >= 0
                        || go.name.IndexOf("Crown", System.StringComparison.OrdinalIgnoreCase) >= 0
                        || go.name.IndexOf("Tree", System.StringComparison.OrdinalIgnoreCase) >= 0
                        || go.name.IndexOf("Fern", System.StringComparison.OrdinalIgnoreCase) >= 0
                        || go.name.IndexOf("Palm", System.StringComparison.OrdinalIgnoreCase) >= 0
                        || go.name.IndexOf("Bush", System.StringComparison.OrdinalIgnoreCase) >= 0;
                    // Tall and thin and not foliage — a pole, a column — blocks but does
                    // not break.
                    bool solid = foliage || !(s.y > 1.6f && Mathf.Min(s.x, s.z) < 0.4f);
                    if (solid)
                    {
                        var stuff = foliage ? SwingBreakable.Stuff.Foliage : SwingBreakable.What(r.sharedMaterial, s, false);
                        SwingBreakable.Mark(go.transform, r.sharedMaterial, stuff,
                            SwingBreakable.Toughness(s, stuff));
                    }
                }
                made++;
            }
            if (made > 0)
                Debug.Log($"[SWING] apartment · {made} pieces that could not be shot at all now can be: everything drawn in his flat has something to hit.");
            // The final yield is the total, even if it is zero.
            yield return made;
        }
    }
}
