/*
 * Builds a two-storey jewelry store on a street site inside a city plaza, then records where
 * people, fires and routes sit in it. Raise is the entry point: it resets the shared static
 * collections, derives the store's origin, facing and pave height from the site and its plaza
 * group, hides or cuts plaza pieces in the way, runs the builder steps in a fixed order, fills the
 * waypoint lists, lays fire seeds, measures how far a fire spreads, merges static geometry and
 * logs a summary. Most positions are store-local points put through World, so _o and _rot must be
 * set before any builder runs. Values sent to SwingCityBoxes are multiplied by U and values read
 * from it are divided by U.
 */
using System.Text;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJewelryStore : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the store for site s, with group as the plaza whose pieces must make room;
        /// keepFrom only feeds the log, which reports how far each named point lies from Door.
        /// </summary>
        private static void Raise(Site s, Transform group,
            System.Collections.Generic.List<(string, Vector3)> keepFrom)
        {
            EnsureMaterials();
            GridDark(false);
            // Every list the builders and waypoint steps append to is emptied first, so a second
            // Raise does not carry the previous store's seeds, burnables, hidden pieces or routes
            // into the new one.
            _seeds.Clear();
            _file.Clear();
            _burns.Clear();
            _hidden.Clear();
            _front = null;
            _rubble.Clear();
            _path.Clear();
            _windowWait.Clear();
            _clerkWay.Clear();
            _customerWay.Clear();
            _fourWay.Clear();
            _shotLamps.Clear();
            // _lot is the plot footprint in store units as an x/z rect; e.g. cx 40, w 20 and U 2
            // give x from 15 with width 10. GroundAt uses it to pick pave height over street
            // height.
            float ux = s.plot.w / U, uz = s.plot.d / U;
            _lot = new Rect(s.plot.cx / U - ux * 0.5f, s.plot.cz / U - uz * 0.5f, ux, uz);
            _pave = PaveOf(group);
            // The floor sits FloorLift above the pave height, while the origin keeps the site's
            // own x and z.
            _o = new Vector3(s.o.x, _pave + FloorLift, s.o.z);
            // Local +z points along -s.n, so local z grows from the street front (z 0) toward the
            // back wall at D; _inv is the inverse rotation.
            _rot = Quaternion.LookRotation(-s.n, Vector3.up);
            _inv = Quaternion.Inverse(_rot);
            // Mixes the plot's grid cell with a coarse code of the facing into one int; * binds
            // tighter than ^, and the products wrap on overflow in C#'s default unchecked context.
            _seed = s.gx * 73856093 ^ s.gz * 19349663 ^ (int)(s.n.x * 7f + s.n.z * 13f);
            var go = new GameObject("~JewelryStore~nomerge");
            // The root is made a sibling of the plaza group rather than its child, so Clear, which
            // walks group's children, never reaches it; with no group or no parent it stays at
            // scene root.
            if (group != null && group.parent != null) go.transform.SetParent(group.parent, false);
            go.transform.SetPositionAndRotation(_o, _rot);
            _root = go.transform;
            // Clear must run after _root is set, because Carve parents its replacement strips to
            // _root.
            Clear(group, out int cleared, out int cut);
            _it = go.AddComponent<SwingJewelryStore>();

            // The tower-centre vector is set only when _glass is not the fallback material; the
            // point is half the depth D along local z at floor height.
            if (_glass != _glassFallback)
                _glass.SetVector("_TowerCentre", World(V(0f, 0f, D * 0.5f)));
            // Door is 1.2 outside the front at pavement level (FloorLift below the floor);
            // Entrance, 0.9 inside, is also the first point of _path.
            Door = World(V(0f, -FloorLift, -1.2f));
            Entrance = World(V(0f, 0f, 0.9f));
            FrontYaw = Yaw(s.n);
            Kerb = s.kerb;
            StreetAway = s.away;
            // KerbYaw comes from the world z or x axis, picked by s.alongZ and scaled by s.travel.
            KerbYaw = Yaw((s.alongZ ? Vector3.forward : Vector3.right) * s.travel);
            // FileBoxes comes last of the builders because it only reads _file, which was emptied
            // above; if nothing filled it, it returns at once.
            Shell();
            Linings();
            Ceilings();
            FrontWindows();
            FrontDoor();
            Shutter();
            AwningAndSigns();
            UpperFront();
            WindowBeds();
            Showcases();
            WallCases();
            ToppledCabinet();
            FallenCase();
            TheSafe();
            Counter();
            Stairs();
            BackOfShop();
            ShopDressing();
            FrontRoom();
            Strongroom();
            ViewingRoom();
            Workshop();
            StockRoom();
            Pavement();
            StreetClockAndLine(s);
            Shards();
            Lights();
            EmergencyLighting();
            FileBoxes();
            SafeSpot = World(V(2f, 0f, HW));
            ClimbAt = World(V(3.05f, 1.5f, HW));
            DropAt = World(V(EscX0, 1.25f, 13f));
            WorkshopDoorway = World(V(2.8f, 5.15f, 10.48f));
            StockDoorway = World(V(0.8f, 1.1f, 10.48f));
            StairsTop = World(V(ShopCeil, 4.95f, 9.7f));
            BackDoor = World(V(2.3f, -FloorLift, 18.2f));
            BackDoorInside = World(V(2.3f, 0f, 16.2f));
            CounterSpot = World(V(-3f, UpDeck0 + 0.3f, 6.15f));
            // These three yaws turn the store's local back direction into world space; since local
            // +z runs inward, each faces the street front.
            ClerkYaw = Yaw(_rot * Vector3.back);
            CustomerSpot = World(V(0.15f, UpDeck0 + 0.3f, 6.25f));
            CustomerYaw = Yaw(_rot * Vector3.back);
            BackSpot = World(V(3.55f, 0f, 15.3f));
            FourYaw = Yaw(_rot * Vector3.back);
            Sill = World(V(GrilleX1, 5f, 0.15f));
            WindowPerch = World(V(-2.08f, 5f, 0.15f));
            // Each waypoint list is appended in walking order after the clears above, so list
            // order is route order.
            foreach (var p in new[]
                {
                    V(GrilleX1, UpDeck0 + 0.3f, 1.05f),
                    V(-1.75f, UpDeck0 + 0.3f, 1.75f)
                })
                _windowWait.Add(World(p));
            // The clerk's route runs from behind the counter toward the front and ends exactly on
            // the first _windowWait point.
            foreach (var p in new[]
                {
                    V(-3f, UpDeck0 + 0.3f, 5.65f),
                    V(-3f, UpDeck0 + 0.3f, 4.45f),
                    V(GrilleX1, UpDeck0 + 0.3f, 1.05f)
                })
                _clerkWay.Add(World(p));
            // The customer's route runs parallel at x 0 and ends exactly on the second _windowWait
            // point.
            foreach (var p in new[]
                {
                    V(0f, UpDeck0 + 0.3f, 5.65f),
                    V(0f, UpDeck0 + 0.3f, 4.45f),
                    V(-1.75f, UpDeck0 + 0.3f, 1.75f)
                })
                _customerWay.Add(World(p));
            // This route leaves the back room through the back door, dropping to -FloorLift
            // between z 16.45 and 17.7, and ends past BackDoor at z 18.2.
            foreach (var p in new[]
                {
                    V(2.15f, 0f, 15f),
                    V(2.3f, 0f, 16.45f),
                    V(2.3f, -FloorLift, 17.7f),
                    V(2.3f, -FloorLift, 18.6f)
                })
                _fourWay.Add(World(p));
            // The route in: through the front, along the ground floor to SafeSpot at (2, HW), up
            // to 1.5 near ClimbAt, over to the stairs, onto the upstairs deck, then forward toward
            // the front windows.
            foreach (var p in new[]
                {
                    V(0f, 0f, 0.9f),
                    V(0f, 0f, RoomDoorH),
                    V(-2.9f, 0f, RoomDoorH),
                    V(-2.9f, 0f, HW),
                    V(2f, 0f, HW),
                    V(3f, 1.5f, HW),
                    V(ShopCeil, 1.5f, 5.7f),
                    V(ShopCeil, UpDeck0 + 0.3f, FlightZ1),
                    V(2.3f, UpDeck0 + 0.3f, 9.9f),
                    V(2.3f, UpDeck0 + 0.3f, 5f),
                    V(-0.6f, UpDeck0 + 0.3f, 2.6f)
                })
                _path.Add(World(p));
            // Seeds and Spread run after every builder, so the fire points and the burnable list
            // are complete when used.
            Seeds();
            int spread = Spread();
            // Burnable pieces get the same ~nomerge name mark the root and stock-room door carry
            // before SwingStaticMerge goes over _root; null entries are skipped and an already
            // marked name is not marked twice.
            foreach (var b in _burns)
                if (b != null && !b.name.Contains("~nomerge")) b.name += "~nomerge";
            SwingStaticMerge.Merge(_root, "jewelry store");
            // Builds text like ", 42 m from X" per keepFrom entry from Flat of the offset to Door;
            // an empty keepFrom adds nothing.
            var blocked = new StringBuilder();
            foreach (var (who, at) in keepFrom)
                blocked.Append(", ").Append(Flat(Door - at).ToString("0")).Append(" m from ").Append(who);
            // When group is null, cleared and cut stay 0 and the log says the plaza pieces were
            // not found.
            Debug.Log("[SWING] jewelry store · HOLLIS FINE JEWELRY (two storeys) on plot ("
                      + s.gx + "," + s.gz + ") at ("
                      + Door.x.ToString("0") + ", " + Door.z.ToString("0")
                      + ") m, front faces " + s.face + " onto the " + s.street.ToString("0")
                      + " m street" + blocked + "; cleared " + cleared + " of the plaza's pieces and cut "
                      + cut + " round it" + (group == null ? " (its plaza's pieces not found)" : "")
                      + "; " + _burns.Count + " things in it burn, a fire in the smashed window reaches "
                      + spread + " of them; " + _seeds.Count + " fires laid round the way through; the line in through"
                      + " the upstairs window (made off " + Flat(LineTop - Sill).ToString("0.0") + " m inside it, "
                      + (LineTop.y - Sill.y).ToString("0.0") + " m up), its ride "
                      + Vector3.Distance(LineGrab, LineBottom).ToString("0.0")
                      + " m from just out of the window to the clock post; " + _near.Count
                      + " emergency lamps and EXIT lights (lit near the camera); the van's kerb at ("
                      + Kerb.x.ToString("0") + ", " + Kerb.z.ToString("0") + ") heading "
                      + KerbYaw.ToString("0") + " deg.");
        }

        /// <summary>
        /// Appends 43 fixed local points, each put through World, to _seeds; it relies on Raise
        /// having emptied _seeds and set _o and _rot.
        /// </summary>
        private static void Seeds()
        {
            foreach (var p in new[]
                {
                    V(EscX0, SillY + 0.07f, 0.72f),
                    V(-1.85f, SillY + 0.07f, 0.72f),
                    V(1.85f, SillY + 0.07f, 0.72f),
                    V(RightX1, SillY + 0.07f, 0.72f),
                    V(1.65f, SillY, 1.75f),
                    V(2.95f, SillY, 1.75f),
                    V(BackDoorX0, JambW, 2.7f),
                    V(3.05f, JambW, HeadY),
                    V(3.9f, 1f, 2f),
                    V(CageX1, 0.75f, WsDoorX1),
                    V(-0.35f, 0.75f, WsDoorX1),
                    V(0.95f, 0.75f, WsDoorX1),
                    V(2.05f, 0.75f, WsDoorX1),
                    V(3.95f, WallT, 3.1f),
                    V(3.95f, WallT, 4.55f),
                    V(2.72f, JambW, 5.7f),
                    V(-3.4f, 1.1f, 5.75f),
                    V(-2f, 1.1f, 5.75f),
                    V(-0.6f, 1.1f, 5.75f),
                    V(0.8f, 1.1f, 5.75f),
                    V(1.95f, 1.1f, 5.75f),
                    V(EscX0, JambW, 7f),
                    V(CageX1, JambW, 6.85f),
                    V(0.25f, JambW, 7.05f),
                    V(1.85f, JambW, 7.3f),
                    V(-3f, JambW, 8.8f),
                    V(-1.1f, JambW, 8.65f),
                    V(0.85f, JambW, 8.85f),
                    V(ShopCeil, JambW, 8.7f),
                    V(-2.3f, JambW, 9.95f),
                    V(StockDoorX0, JambW, 9.9f),
                    V(RoomDoorH, JambW, 9.95f),
                    V(3.45f, 4.15f, 0.9f),
                    V(3.55f, 4.15f, 1.75f),
                    V(ShopCeil, 4.15f, 14.6f),
                    V(GrilleX1, 4.15f, 16.15f),
                    V(-3.95f, 4.15f, 14.85f),
                    V(-3.4f, JambW, 11f),
                    V(CageX1, JambW, 11.3f),
                    V(-0.6f, JambW, 14.75f),
                    V(0.6f, JambW, 15.7f),
                    V(-1.7f, JambW, 15.95f),
                    V(EscX0, JambW, 15.3f)
                })
                _seeds.Add(World(p));
        }

        /// <summary>
        /// Counts burnable pieces reachable from the first-lit one by a breadth-first walk, where a
        /// piece links to any burnable whose collider lies in a sphere around its renderer bounds.
        /// </summary>
        private static int Spread()
        {
            // No burnables gives 0; otherwise the result is at least 1, since the start piece
            // counts even if it has no renderer.
            if (_burns.Count == 0) return 0;
            // The pieces were just created, so transforms are pushed to physics first; otherwise
            // the overlap queries could test stale collider positions.
            Physics.SyncTransforms();
            var mine = new System.Collections.Generic.HashSet<SwingBreakable>(_burns);
            // The walk starts at _front when set, else at the first burnable.
            var start = _front != null ? _front : _burns[0];
            var on = new System.Collections.Generic.HashSet<SwingBreakable>();
            on.Add(start);
            var todo = new System.Collections.Generic.Queue<SwingBreakable>();
            todo.Enqueue(start);
            // probe holds at most 96 hits per query; further overlaps around a crowded piece go
            // unseen.
            var probe = new Collider[96];
            while (todo.Count > 0)
            {
                var b = todo.Dequeue();
                var rr = b != null ? b.GetComponentInChildren<Renderer>() : null;
                if (rr == null) continue;
                var bb = rr.bounds;
                // The radius is the bounds' half-diagonal plus 0.6: a piece 2 by 1 by 2 has
                // extents (1, 0.5, 1), magnitude 1.5, so it reaches 2.1 from its centre. Triggers
                // are ignored.
                int n = Physics.OverlapSphereNonAlloc(bb.center, bb.extents.magnitude + 0.6f,
                    probe, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    var other = probe[i] != null ? probe[i].GetComponentInParent<SwingBreakable>() : null;
                    // Only colliders under a SwingBreakable that is in _burns count, and on.Add is
                    // false for one already reached, so each piece is queued once.
                    if (other != null && mine.Contains(other) && on.Add(other)) todo.Enqueue(other);
                }
            }
            return on.Count;
        }

        /// <summary>
        /// Default pave height: the city's sidewalk top plus 1.6, in store units.
        /// </summary>
        private static float PaveGuess() { return (SwingCityBoxes.SidewalkTop + 1.6f) / U; }

        /// <summary>
        /// Takes the top of the plaza child with the largest x/z footprint, but keeps it only
        /// within 0.6 of the guess: a guess of 0.5 accepts a top of 0.9 and rejects 1.2. A null or
        /// empty group, or only zero-area pieces, gives the guess; ties keep the first child.
        /// </summary>
        private static float PaveOf(Transform group)
        {
            float fallback = PaveGuess();
            if (group == null) return fallback;
            float bestArea = 0f, top = fallback;
            for (int i = 0; i < group.childCount; i++)
            {
                var b = PieceBounds(group.GetChild(i));
                float area = b.size.x * b.size.z;
                if (area > bestArea) { bestArea = area; top = b.max.y; }
            }
            return Mathf.Abs(top - fallback) < 0.6f ? top : fallback;
        }

        /// <summary>
        /// Gives a piece's world bounds: an unrotated piece is sized by its absolute lossy scale
        /// around its position, which fits pieces built on a unit cube centred on their origin; a
        /// rotated one uses its renderer bounds, and one without a renderer a 0.5 box.
        /// </summary>
        private static Bounds PieceBounds(Transform t)
        {
            if (Quaternion.Angle(t.rotation, Quaternion.identity) < 0.5f)
            {
                var s = t.lossyScale;
                return new Bounds(t.position, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
            var r = t.GetComponent<Renderer>();
            return r != null ? r.bounds : new Bounds(t.position, Vector3.one * 0.5f);
        }
        /// <summary>
        /// Short pieces touching the zone are hidden together with every short piece linked to them
        /// through touching neighbours, while long pieces crossing the zone are cut into strips
        /// around it; cleared and cut count each kind.
        /// </summary>
        private static void Clear(Transform group, out int cleared, out int cut)
        {
            cleared = 0;
            cut = 0;
            if (group == null) return;
            // The zone covers the store's local box, a little wider than its walls and from z -2.1
            // in front of the facade to 18.8 past the back, as world bounds.
            var zone = WorldBox(V(-5.2f, 0.03f, -2.1f), V(5.2f, 9.4f, 18.8f));

            // A piece is long when it exceeds the zone by more than 2 along world x or z; long
            // pieces are never hidden, only carved.
            bool Long(Bounds o)
            { return o.size.x > zone.size.x + 2f || o.size.z > zone.size.z + 2f; }

            var kids = new System.Collections.Generic.List<Transform>(group.childCount);
            var bs = new System.Collections.Generic.List<Bounds>(group.childCount);
            for (int i = 0; i < group.childCount; i++)
            {
                var t = group.GetChild(i);
                // Already inactive children are skipped, so they are neither counted nor hidden
                // again.
                if (!t.gameObject.activeSelf) continue;
                kids.Add(t);
                bs.Add(PieceBounds(t));
            }
            int n = kids.Count;
            bool[] chained = new bool[n];
            var queue = new System.Collections.Generic.Queue<int>();
            for (int i = 0; i < n; i++)
                if (!Long(bs[i]) && bs[i].Intersects(zone)) { chained[i] = true; queue.Enqueue(i); }
            while (queue.Count > 0)
            {
                var b = bs[queue.Dequeue()];
                // Expand grows the size by JambW, moving each face out by half of it; pieces
                // within that gap of a hidden piece are hidden too, even outside the zone.
                b.Expand(JambW);
                for (int i = 0; i < n; i++)
                {
                    if (chained[i] || Long(bs[i]) || !b.Intersects(bs[i])) continue;
                    chained[i] = true;
                    queue.Enqueue(i);
                }
            }
            // Long pieces are never chained, so one is carved only if it crosses the zone itself;
            // long pieces clear of the zone stay as they are.
            for (int i = 0; i < n; i++)
            {
                if (chained[i])
                {
                    Hide(kids[i].gameObject);
                    cleared++;
                }
                else if (Long(bs[i]) && bs[i].Intersects(zone))
                {
                    Carve(kids[i], bs[i], zone);
                    cut++;
                }
            }
        }

        /// <summary>
        /// Deactivates a piece and records it in _hidden, which Raise empties, so it lists only
        /// this store's hidden pieces.
        /// </summary>
        private static void Hide(GameObject go)
        {
            go.SetActive(false);
            _hidden.Add(go);
        }
        /// <summary>
        /// Replaces a long piece with up to four cube strips around the zone's x/z footprint,
        /// keeping its height, material, layer and shadow mode. E.g. x -20..20, z -1..1 against a
        /// zone of x -6..6, z -3..20 clamps to ix -6..6, iz -1..1: the two side strips are kept and
        /// both middle strips are zero deep and dropped. A piece without a renderer is left
        /// untouched.
        /// </summary>
        private static void Carve(Transform t, Bounds b, Bounds zone)
        {
            var r = t.GetComponent<Renderer>();
            if (r == null) return;
            var collider = t.GetComponent<Collider>();
            bool solid = collider != null && collider.enabled;
            var mat = r.sharedMaterial;

            void Keep(float a0, float a1, float c0, float c1)
            {
                // Strips thinner than FloorLift in x or z are not made.
                if (a1 - a0 < FloorLift || c1 - c0 < FloorLift) return;
                var g = new GameObject(t.name + " (cut round the store)",
                    typeof(MeshFilter), typeof(MeshRenderer));
                g.layer = t.gameObject.layer;
                g.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
                var m = g.GetComponent<MeshRenderer>();
                m.sharedMaterial = mat;
                m.shadowCastingMode = r.shadowCastingMode;
                g.transform.position = new Vector3((a0 + a1) * 0.5f, b.center.y, (c0 + c1) * 0.5f);
                g.transform.localScale = new Vector3(a1 - a0, b.size.y, c1 - c0);
                // Position and scale are set in world terms before parenting with
                // worldPositionStays, so the strip keeps its world placement and size under the
                // rotated _root.
                g.transform.SetParent(_root, true);
                // A size-one box matches the unit cube mesh and scales with the transform; a strip
                // is solid only when the original collider was enabled.
                if (solid) g.AddComponent<BoxCollider>().size = Vector3.one;
            }

            // ix and iz are the zone's edges clamped into the piece, so a zone edge beyond the
            // piece collapses that strip to zero width.
            float ox0 = b.min.x, ox1 = b.max.x, oz0 = b.min.z, oz1 = b.max.z;
            float ix0 = Mathf.Clamp(zone.min.x, ox0, ox1), ix1 = Mathf.Clamp(zone.max.x, ox0, ox1);
            float iz0 = Mathf.Clamp(zone.min.z, oz0, oz1), iz1 = Mathf.Clamp(zone.max.z, oz0, oz1);
            Hide(t.gameObject);
            Keep(ox0, ix0, oz0, oz1);
            Keep(ix1, ox1, oz0, oz1);
            Keep(ix0, ix1, oz0, iz0);
            Keep(ix0, ix1, iz1, oz1);
        }

        /// <summary>
        /// Gives the ground height under a local point relative to the store origin: pave inside
        /// the plot, otherwise the street surface read in city units and divided back by U.
        /// </summary>
        private static float GroundAt(Vector3 local)
        {
            var w = World(local);
            float y = _lot.Contains(new Vector2(w.x, w.z))
                ? _pave
                : SwingCityBoxes.StreetSurfaceHeightAt(w.x * U, w.z * U) / U;
            return y - _o.y;
        }
        /// <summary>
        /// Registers the _file pieces as obstacle boxes with SwingCityBoxes, plus floor boxes for
        /// the ground floor, upstairs deck and roof deck. If an existing box matches the first
        /// piece's centre and size within FloorLift in all four fields, nothing is added; only that
        /// piece is compared. Each _file piece is expected to have a Renderer.
        /// </summary>
        private static void FileBoxes()
        {
            if (_file.Count == 0) return;
            var b = _file[0].GetComponent<Renderer>().bounds;
            foreach (var box in SwingCityBoxes.Boxes)
                if (Mathf.Abs(box.x - b.center.x * U) < FloorLift
                    && Mathf.Abs(box.z - b.center.z * U) < FloorLift
                    && Mathf.Abs(box.w - b.size.x * U) < FloorLift
                    && Mathf.Abs(box.d - b.size.z * U) < FloorLift) return;
            foreach (var t in _file)
            {
                var fb = t.GetComponent<Renderer>().bounds;
                SwingCityBoxes.Add(fb.center.x * U, fb.center.z * U,
                    fb.size.x * U, fb.size.z * U, fb.max.y * U, fb.min.y * U);
            }
            foreach (var (min, max) in new[]
                {
                    (V(-InX, -FloorLift, WallT), V(InX, 0f, BackZ1)),
                    (V(-InX, UpDeck0, WallT),
                        V(InX, UpDeck0 + 0.3f, BackZ1)),
                    (V(-InX, DeckY, WallT), V(InX, DeckTop, BackZ1))
                })
            {
                var bw = WorldBox(min, max);
                SwingCityBoxes.AddFloor(bw.center.x * U, bw.center.z * U,
                    bw.size.x * U, bw.size.z * U, bw.max.y * U, bw.min.y * U);
            }
            // The cache is invalidated after the additions so later obstacle queries include them.
            SwingCityBoxes.InvalidateObstacleCache();
        }

        /// <summary>
        /// Builds walls, glazing, floors, partitions and roof from axis-aligned local boxes given
        /// by min and max corners; openings are gaps between boxes, such as the back door from the
        /// floor to 2.2, the shop door between x -0.8 and 0.8 above granite risers, and two
        /// upstairs window openings between 5 and UpHead.
        /// </summary>
        private static void Shell()
        {
            Wall("Side wall brick", _brick, V(-HW, Base, WallT), V(-InX, H, BackZ1));
            Wall("Side wall brick", _brick, V(InX, Base, WallT), V(HW, H, BackZ1));
            Wall("Back wall brick", _brick, V(-HW, Base, BackZ1), V(BackDoorX0, H, D));
            Wall("Back wall brick", _brick, V(BackDoorX1, Base, BackZ1), V(HW, H, D));
            Wall("Back wall brick", _brick, V(BackDoorX0, 2.2f, BackZ1), V(BackDoorX1, H, D));
            Wall("Corner pier brick", _brick, V(-HW, Base, 0f), V(-4.05f, H, WallT));
            Wall("Corner pier brick", _brick, V(4.05f, Base, 0f), V(HW, H, WallT));
            Wall("Front band brick", _brick, V(-4.05f, HeadY, 0f), V(4.05f, 5f, WallT));
            Wall("Upstairs front brick", _brick, V(-4.05f, 5f, 0f), V(EscX0, H, WallT));
            Wall("Upstairs front brick", _brick, V(EscX1, 5f, 0f), V(1.5f, H, WallT));
            Wall("Upstairs front brick", _brick, V(RightX1, 5f, 0f), V(4.05f, H, WallT));
            Wall("Upstairs front brick", _brick, V(EscX0, UpHead, 0f), V(EscX1, H, WallT));
            Wall("Upstairs front brick", _brick, V(1.5f, UpHead, 0f), V(RightX1, H, WallT));
            Wall("Stall riser granite", _granite, V(-4.05f, Base, 0f), V(-0.8f, SillY, WallT));
            Wall("Stall riser granite", _granite, V(0.8f, Base, 0f), V(4.05f, SillY, WallT));
            Wall("Door jamb", _green, V(-0.8f, Base, 0f), V(-0.7f, HeadY, WallT));
            Wall("Door jamb", _green, V(0.7f, Base, 0f), V(0.8f, HeadY, WallT));
            Wall("Door head", _green, V(-0.7f, 2.45f, 0.02f), V(0.7f, 2.53f, 0.28f));
            // Each pane gets a SwingApartmentGlass set up through ConfigureFixed; only the shop
            // window passes true as the first argument.
            Glass("Transom glass", V(-0.7f, 2.53f, 0.12f), V(0.7f, HeadY, 0.15f)).gameObject.AddComponent<SwingApartmentGlass>().ConfigureFixed(false, false, false);
            Glass("Window glass", V(0.8f, SillY, 0.06f), V(4.05f, HeadY, 0.09f)).gameObject.AddComponent<SwingApartmentGlass>().ConfigureFixed(true, false, false);
            Glass("Upstairs window glass", V(1.56f, 5.06f, 0.14f), V(3.24f, 6.39f, 0.17f)).gameObject.AddComponent<SwingApartmentGlass>().ConfigureFixed(false, false, false);
            Solid(_root, "Shop floor boards", _floorShop, V(-InX, -FloorLift, 0.02f), V(InX, 0f, 10.48f));
            Solid(_root, "Stock room floor concrete", _floorBack, V(-InX, -FloorLift, 10.48f), V(InX, 0f, 16.98f));
            Solid(_root, "Door step granite", _granite, V(-0.7f, -0.06f, -0.1f), V(0.7f, 0.012f, WallT));
            Solid(_root, "Back step concrete", _floorBack, V(BackDoorX0, -0.06f, BackZ1), V(BackDoorX1, 0.01f, 17.14f));

            // Six slabs leave two openings: the stairwell at x 3..InX between z 5.3 and FlightZ1,
            // and a hole between x -3.6 and HoleX1 from HoleZ0 to HoleZ1.
            float y0 = UpDeck0, y1 = UpDeck0 + 0.3f;
            Solid(_root, "Upstairs floor", _floorUp, V(-InX, y0, WallT), V(3f, y1, HoleZ0));
            Solid(_root, "Upstairs floor", _floorUp, V(3f, y0, WallT), V(InX, y1, 5.3f));
            Solid(_root, "Upstairs floor", _floorUp, V(3f, y0, FlightZ1), V(InX, y1, HoleZ0));
            Solid(_root, "Upstairs floor", _floorUp, V(-InX, y0, HoleZ0), V(-3.6f, y1, HoleZ1));
            Solid(_root, "Upstairs floor", _floorUp, V(HoleX1, y0, HoleZ0), V(InX, y1, HoleZ1));
            Solid(_root, "Upstairs floor", _floorUp, V(-InX, y0, HoleZ1), V(InX, y1, BackZ1));
            // The ground-floor partition leaves the stock-room doorway from StockDoorX0 to 1.4, up
            // to 2.2.
            Wall("Partition plaster", _plaster, V(-InX, 0f, PartZ), V(StockDoorX0, y0, BackZ0));
            Wall("Partition plaster", _plaster, V(1.4f, 0f, PartZ), V(InX, y0, BackZ0));
            Wall("Partition plaster", _plaster, V(StockDoorX0, 2.2f, PartZ), V(1.4f, y0, BackZ0));
            // The stock-room door is its own ~nomerge object with its leaf offset half its width,
            // so the parent's origin sits on the leaf's edge; StockDoor holds that parent.
            var paint = new GameObject("Stock room door~nomerge").transform;
            paint.SetParent(_root, false);
            paint.localPosition = V(0.22f, 0.02f, 10.48f);
            paint.localRotation = Quaternion.identity;
            float doorW = 1.16f;
            Box(paint, "Door leaf, steel", _rearDoor, V(doorW * 0.5f, 1.08f, 0f), V(doorW, 2.16f, 0.08f), Vector3.zero, true);
            StockDoor = paint;
            // The upstairs partition leaves a doorway from 2.2 to WsDoorX1, 2.2 high above the
            // deck.
            Wall("Upstairs partition plaster", _plaster, V(-InX, y1, PartZ), V(2.2f, DeckY, BackZ0));
            Wall("Upstairs partition plaster", _plaster, V(WsDoorX1, y1, PartZ), V(InX, DeckY, BackZ0));
            Wall("Upstairs partition plaster", _plaster, V(2.2f, y1 + 2.2f, PartZ), V(WsDoorX1, DeckY, BackZ0));
            float wsz0 = 5f, wsz1 = 5.16f;
            // The upstairs cross wall at z 5..5.16 leaves doorways at x -3.6..GrilleX1 and
            // -0.5..0.5 under lintels, and stops at x 1.6.
            Wall("Upstairs wall plaster", _plaster, V(-InX, y1, wsz0), V(-3.6f, DeckY, wsz1));
            Wall("Upstairs wall plaster", _plaster, V(GrilleX1, y1, wsz0), V(-0.5f, DeckY, wsz1));
            Wall("Upstairs wall plaster", _plaster, V(0.5f, y1, wsz0), V(1.6f, DeckY, wsz1));
            Wall("Upstairs wall plaster", _plaster, V(-3.6f, y1 + 2.2f, wsz0), V(GrilleX1, DeckY, wsz1));
            Wall("Upstairs wall plaster", _plaster, V(-0.5f, y1 + RoomDoorH, wsz0), V(0.5f, DeckY, wsz1));
            Wall("Strongroom wall", _plaster, V(CageX1, y1, wsz1), V(RoomX0, DeckY, PartZ));
            Wall("Viewing room wall", _plaster, V(1.4f, y1, wsz1), V(1.6f, DeckY, PartZ));
            Solid(_root, "Roof deck tar", _roof, V(-InX, DeckY, WallT), V(InX, DeckTop, BackZ1));
            // The coping overhangs the outer wall faces by 0.03 on each side.
            Deco(_root, "Parapet coping", _coping, V(-HW - 0.03f, H, -0.03f), V(HW + 0.03f, H + 0.07f, WallT + 0.03f));
            Deco(_root, "Parapet coping", _coping, V(-HW - 0.03f, H, BackZ1 - 0.03f), V(HW + 0.03f, H + 0.07f, D + 0.03f));
            Deco(_root, "Parapet coping", _coping, V(-HW - 0.03f, H, WallT), V(-InX + 0.03f, H + 0.07f, BackZ1));
            Deco(_root, "Parapet coping", _coping, V(InX - 0.03f, H, WallT), V(HW + 0.03f, H + 0.07f, BackZ1));
            Solid(_root, "Roof AC unit", _steel, V(0.4f, DeckTop, 3.6f), V(1.6f, DeckTop + 0.8f, 4.5f));
            Deco(_root, "AC grille", _darkSteel, V(0.5f, DeckTop + 0.15f, 3.58f), V(1.5f, DeckTop + 0.7f, 3.6f));
            Cyl(_root, "AC fan", _darkSteel, V(1f, DeckTop + 0.81f, 4.05f), 0.6f, 0.02f, Vector3.zero);
            Cyl(_root, "Roof vent stack", _darkSteel, V(-2.6f, DeckTop + 0.45f, 8.2f), 0.16f, 0.9f, Vector3.zero);
            Solid(_root, "Roof hatch", _darkSteel, V(-3.2f, DeckTop, 2f), V(GrilleX1, DeckTop + 0.18f, 2.8f));
        }
    }
}
