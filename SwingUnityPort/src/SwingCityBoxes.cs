using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Static collision boxes from the buildings (metres -> world*U).
    /// A node never ends up inside one; it rides up to the roof.
    /// </summary>
    public static class SwingCityBoxes
    {
        /// <summary>Metres to world units (WorldBuilder scale/PlayerController).</summary>
        public const float U = 6.76f;
        public struct Box
        {
            public float x, z, w, d, top, baseY;
            /// <summary>Pads shell floors and stair treads: walkers land on the
            /// plate, nothing behind it can give way. Off everywhere else, where
            /// a street-level box is a wall you walk under.</summary>
            public bool floorOnly;
            public float MinX => x - w * 0.5f;
            public float MaxX => x + w * 0.5f;
            public float MinZ => z - d * 0.5f;
            public float MaxZ => z + d * 0.5f;
        }

        /// <summary>Uniform spatial grid over the metre grid. Every swing
        /// collider query goes through one of these; a full scan of thousands
        /// of boxes per call was the Pixel frame time.</summary>
        private const float GridCell = 250f;
        private static readonly List<Box> _boxes = new List<Box>(512);
        private static readonly Dictionary<long, List<int>> _grid = new Dictionary<long, List<int>>(512);
        private static int[] _stamp = new int[512];
        private static int _stampTick;
        private static readonly List<int> _query = new List<int>(64);

        /// <summary>Up to here a building top stops a swing: a block you
        /// ride up is a wall. Above it the top is a terrace - swing forward and
        /// land on it.</summary>
        public const float PerchMaxTop = 14f;

        /// <summary>Rescan radius above a lower perch. Buildings in this city are
        /// stacked, not sheared: roofs step one storey at a time, and
        /// lots stay square. 2.5 takes the NEXT storey; 12 invited turning the stack
        /// into one continuous slope.</summary>
        public const float StandReach = 2.5f;

        /// <summary>Height of one climbable step.</summary>
        public const float FloorStep = 2f;

        /// <summary>How far under sloped and diagonal balcony surfaces to keep
        /// looking. Axis-aligned terraces already find theirs laterally; this is
        /// the bet that stops a walker standing on air at the rim.</summary>
        public const float FallDrop = 8f;

        /// <summary>Set while walkers play: floor-only boxes whose top the feet are
        /// at or near are stepped onto instead of blocking. Off in cars.</summary>
        public static bool WalkFloors;

        /// <summary>A walker is inside a room while its feet are at the floor and
        /// its Y within this slack of it.</summary>
        public const float RoomHold = 3f;

        public static IReadOnlyList<Box> Boxes => _boxes;
        public static int Count => _boxes.Count;

        // Cell keys. Game space: cell sizes are in metres * U.
        private static long Key(int gx, int gz) { return ((long)gx << 32) ^ (uint)gz; }

        /// <summary>
        /// Must run after the box is appended, since it reads the box by its index in _boxes.
        /// </summary>
        private static void Index(int i)
        {
            Box b = _boxes[i];
            // A box is listed in every cell its footprint touches, edges included. A box from 240
            // to 260 on x lands in cells 0 and 1 at 250 per cell.
            int x0 = Mathf.FloorToInt(b.MinX / GridCell), x1 = Mathf.FloorToInt(b.MaxX / GridCell);
            int z0 = Mathf.FloorToInt(b.MinZ / GridCell), z1 = Mathf.FloorToInt(b.MaxZ / GridCell);
            for (int x = x0; x <= x1; x++)
            for (int z = z0; z <= z1; z++)
            {
                long k = Key(x, z);
                List<int> l;
                if (!_grid.TryGetValue(k, out l)) { l = new List<int>(8); _grid[k] = l; }
                l.Add(i);
            }
        }

        // Dedup by stamp: a box spans several cells. The returned list is only
        // valid until the next Near call - copy it if you need to keep it.
        private static readonly List<int> _empty = new List<int>(0);
        private static List<int> Near(float x, float z, float pad)
        {
            int x0 = Mathf.FloorToInt((x - pad) / GridCell), z0 = Mathf.FloorToInt((z - pad) / GridCell);
            // A zero pad always resolves to the one cell holding the point.
            int x1 = pad == 0f ? x0 : Mathf.FloorToInt((x + pad) / GridCell);
            int z1 = pad == 0f ? z0 : Mathf.FloorToInt((z + pad) / GridCell);
            // Single cell is the hot path (walker depenetration): fully inside
            // its cell, nothing outside it can overlap, and a lookup is exact.
            if (x0 == x1 && z0 == z1)
            {
                List<int> only;
                // On the single-cell path the grid's own list is returned, not a copy. Callers
                // must not modify it, and it is in insertion order.
                return _grid.TryGetValue(Key(x0, z0), out only) ? only : _empty;
            }
            // Wrapping buffer, kept only: the stamp must be wide enough to tell
            // every build of the layout apart.
            _query.Clear();
            if (_boxes.Count == 0) return _query;
            // Grows the stamp array to the next power of two at or above the box count, so every
            // box index has a slot. A count of 600 gives 1024.
            if (_stamp.Length < _boxes.Count) _stamp = new int[Mathf.NextPowerOfTwo(_boxes.Count)];
            // When the tick wraps to zero every old stamp could match the new tick, so the array
            // is wiped and the tick moved off zero before use.
            if (++_stampTick == 0) { System.Array.Clear(_stamp, 0, _stamp.Length); _stampTick++; }
            for (int gx = x0; gx <= x1; gx++)
            for (int gz = z0; gz <= z1; gz++)
            {
                List<int> l;
                if (!_grid.TryGetValue(Key(gx, gz), out l)) continue;
                for (int i = 0; i < l.Count; i++)
                {
                    int b = l[i];
                    // A box spanning several cells is added to the result once, the first time its
                    // stamp differs from this call's tick.
                    if (_stamp[b] != _stampTick) { _stamp[b] = _stampTick; _query.Add(b); }
                }
            }
            return _query;
        }

        /// <summary>A box a perched party can stand ON, not fly past: small
        /// by footprint.</summary>
        public static bool IsPerchPole(Box b)
        {
            // Boxes with zero width or depth never count as poles. Both sides must be at most
            // PerchMaxTop, so a 10 by 14 box qualifies and a 10 by 15 box does not.
            return b.w > 0f && b.d > 0f && Mathf.Max(b.w, b.d) <= PerchMaxTop;
        }

        /// <summary>Topmost building roof covering this point, for perch
        /// validation: a cached perch the player is still over is kept and
        /// STEPPED UP through the stack instead of being swapped
        /// for the lowest roof the scan reaches.</summary>
        public static bool RoofBoxAt(float x, float z, float y, out Box found)
        {
            found = default(Box);
            bool any = false;
            var near = Near(x, z, 0f);
            for (int j = 0; j < near.Count; j++)
            {
                Box b = _boxes[near[j]];
                if (x < b.MinX || x > b.MaxX || z < b.MinZ || z > b.MaxZ) continue;
                // Only roofs within 6 of y qualify, so a roof far above or below the query height
                // is never picked.
                if (y < b.top - 6f || y > b.top + 6f) continue;
                // When several roofs qualify the highest wins. This steps a perch up the stack
                // rather than down to the lowest roof.
                if (any && b.top < found.top) continue;
                found = b; any = true;
            }
            return any;
        }

        public static void NearBoxes(float x, float z, float pad, List<int> into)
        {
            into.Clear();
            var src = Near(x, z, pad);
            into.AddRange(src);
        }

        /// <summary>Query results in index order. The club accumulates its
        /// blockers by summing floats; which boxes are near a point moves with
        /// the world's case, and a grid-order sum moves with that.</summary>
        internal static IReadOnlyList<int> OrderedNearBoxes(float x, float z, float pad)
        {
            var src = Near(x, z, pad);
            // Only the shared multi-cell buffer is sorted. The single-cell list is already
            // ascending, because Index appends box indices in the order boxes are added.
            if (ReferenceEquals(src, _query)) src.Sort();
            return src;
        }

        /// <summary>Bumps whenever BOXES can have changed (Clear or Add).
        /// Geometry that bakes against them must key on this, not on the box
        /// COUNT: the pedestrian layout writes its boxes over what was there,
        /// and a same-count world answered "unchanged" while the colliders
        /// underneath had moved.</summary>
        internal static int LayoutVersion { get; private set; }

        public static void Clear()
        {
            // Clear drops rooms along with boxes, so rooms must be added again after every layout
            // rebuild.
            LayoutVersion++;
            _boxes.Clear();
            _grid.Clear();
            _rooms.Clear();
        }

        /// <summary>
        /// The version bumps on every Add as well as on Clear. A layout rebuilt with the same
        /// number of boxes still reads as changed.
        /// </summary>
        public static void Add(Box b) { _boxes.Add(b); Index(_boxes.Count - 1); LayoutVersion++; }

        public static void Add(float x, float z, float w, float d, float top,
            float baseY = 0f)
        {
            Add(new Box { x = x, z = z, w = w, d = d, top = top, baseY = baseY });
        }

        /// <summary>Add a horizontal slab the walkers STEP ONTO instead of cliff-
        /// face into: a hall floor lifted a metre off the lot, stair treads
        /// climbing alongside. Layouts call this for every plane a walker must
        /// be able to stand on above ground.</summary>
        public static void AddFloor(float x, float z, float w, float d, float top, float baseY)
        {
            Add(new Box
            {
                x = x, z = z, w = w, d = d, top = top, baseY = baseY,
                floorOnly = true
            });
        }

        /// <summary>Adds a box from world bounds; it rests on the street (baseY 0).</summary>
        public static void AddFromBounds(Bounds worldBounds)
        {
            Add(worldBounds.center.x * U, worldBounds.center.z * U,
                worldBounds.size.x * U, worldBounds.size.z * U,
                worldBounds.max.y * U, 0f);
        }

        /// <summary>True if (x,y,z) is inside a building a swing would hit,
        /// i.e. below its top and not under it.</summary>
        public static bool BlocksRound(float x, float y, float z)
        {
            var near = Near(x, z, 0f);
            for (int j = 0; j < near.Count; j++)
            {
                Box b = _boxes[near[j]];
                // A zero baseY means the box rests on the street and blocks all the way down. A
                // raised box leaves the space at or under its base open.
                if (y >= b.top || (b.baseY != 0f && y <= b.baseY)) continue;
                // Strict comparisons mean a point exactly on a face is not blocked.
                if (x > b.MinX && x < b.MaxX && z > b.MinZ && z < b.MaxZ) return true;
            }
            return false;
        }

        /// <summary>True if a planted body (walker, or a fallen player)
        /// should be held out of this box. Stricter than BlocksRound at the
        /// roof line - a body within 2 of the top or base still counts.</summary>
        public static bool BlocksWalker(float x, float z, float y, float pad)
        {
            var near = Near(x, z, pad);
            for (int j = 0; j < near.Count; j++)
            {
                Box b = _boxes[near[j]];
                // There is 2 of slack above the top and below a raised base. A walker at top + 1.5
                // is still held out, where BlocksRound would let it pass.
                if (y > b.top + 2f || (b.baseY != 0f && y < b.baseY - 2f)) continue;
                // With WalkFloors on, a floor-only slab stops blocking once the feet are within 2
                // under its top, so the walker steps onto it.
                if (WalkFloors && b.floorOnly && y >= b.top - 2f) continue;
                if (x > b.MinX - pad && x < b.MaxX + pad
                    && z > b.MinZ - pad && z < b.MaxZ + pad) return true;
            }
            return false;
        }

        /// <summary>Footprint plus slack with no height test (walls, perch scan).</summary>
        public static bool FootprintAt(float x, float z, float pad)
        {
            var near = Near(x, z, pad);
            for (int j = 0; j < near.Count; j++)
            {
                Box b = _boxes[near[j]];
                if (x > b.MinX - pad && x < b.MaxX + pad && z > b.MinZ - pad && z < b.MaxZ + pad)
                    return true;
            }
            return false;
        }

        /// <summary>A walker's surface near the body: the highest top within
        /// StandReach above the feet.</summary>
        public static float StandHeightAt(float x, float z, float y)
        {
            return GroundHeightAt(x, z, y + StandReach);
        }

        /// <summary>StandHeightAt plus the street under it, for pedestrian systems
        /// that follow the body to the ground. Walking stays the surface height
        /// above a podium; the street is only needed at landing time.</summary>
        public static float StandHeightAt(float x, float z, float y, out float street)
        {
            street = StreetSurfaceHeightAt(x, z);
            float floor;
            // A room's floor and furnishings take priority over all street, deck and building
            // heights.
            if (_rooms.Count > 0 && RoomGround(x, z, y + StandReach, out floor)) return floor;
            float maxY = y + StandReach;
            float ceiling = street;
            float areaDeck;
            float low;
            // Only one branch runs. A deck applies when the street is within reach. When the
            // street is above reach, the first system reporting a floor under it wins, in this
            // order.
            if (ceiling <= maxY && SwingBoats.NewsOnHer(x, z, maxY,
                out areaDeck)) ceiling = areaDeck;
            // A surface above the reach falls back to the floor underneath it.
            else if (ceiling > maxY && SwingDam.FloorUnder(x, z, maxY, out low)) ceiling = low;
            else if (ceiling > maxY && SwingSubwayFloors.FloorUnder(x, z, maxY, out low)) ceiling = low;
            else if (ceiling > maxY && SwingBoats.NewsFloorUnder(x, z, maxY, out low)) ceiling = low;
            else if (ceiling > maxY && SwingJobCarrier.FloorUnder(x, z, maxY, out low)) ceiling = low;
            var near0 = Near(x, z, 0f);
            for (int j = 0; j < near0.Count; j++)
            {
                Box b = _boxes[near0[j]];
                // Building tops above the reach are ignored, so a roof more than StandReach over
                // the feet never lifts the walker.
                if (b.top > maxY) continue;
                if (x <= b.MinX || x >= b.MaxX || z <= b.MinZ || z >= b.MaxZ) continue;
                if (b.top > ceiling) ceiling = b.top;
            }
            return ceiling;
        }

        /// <summary>The surface a walker stands on when nothing building-shaped is
        /// above it: land, water-lane decks, pads — everything except building tops.
        /// StandHeightAt adds building shells on top of this.</summary>
        public static float StreetSurfaceHeightAt(float x, float z)
        {
            float mapSurface;
            if (SwingIslands.SurfaceAt(x, z, out mapSurface)) return mapSurface;
            // Beyond the city grid the walk is flat ground.
            int gx0 = Mathf.RoundToInt(x / CellX);
            int gz0 = Mathf.RoundToInt(z / CellZ);
            if (gx0 < -CityRadius || gx0 > CityRadius || gz0 < GridZMin || gz0 > GridZMax)
                return 0f;
            if (SwingCentralPark.IsParkWorld(x, z))
                return SwingCentralPark.SurfaceHeightAt(x, z);
            // The Broadway cut's pavement is road level.
            if (SwingRoads.OnBroadwayStreet(x, z, 0f)) return 0f;
            // The lot parcels themselves: a raised pad where the lot has one,
            // the sidewalk top elsewhere on the block, road between blocks.
            float mx = x - gx0 * CellX, mz = z - gz0 * CellZ;
            // The sidewalk is a centred rectangle in each lot. With SidewalkX 240 and CellX 380,
            // mx within 120 is sidewalk and the 140 between lots is road.
            bool sidewalk = Mathf.Abs(mx) <= SidewalkX * 0.5f && Mathf.Abs(mz) <= SidewalkZ * 0.5f;
            float podium;
            if (sidewalk && SwingLotFill.PadTop(x, z, out podium)) return podium;
            return sidewalk ? SidewalkTop : 0f;
        }

        /// <summary>Surface top (street, roofs, raised pads, slabs), no side tests.</summary>
        public static float GroundHeightAt(float x, float z, float maxY)
        {
            float floor;
            // This duplicates the surface chain of the StandHeightAt overload with an out
            // parameter. Changes to one should be mirrored in the other.
            if (_rooms.Count > 0 && RoomGround(x, z, maxY, out floor)) return floor;
            float top = StreetSurfaceHeightAt(x, z);
            float areaDeck;
            float low;
            if (top <= maxY && SwingBoats.NewsOnHer(x, z, maxY, out areaDeck)) top = areaDeck;
            else if (top > maxY && SwingDam.FloorUnder(x, z, maxY, out low)) top = low;
            else if (top > maxY && SwingSubwayFloors.FloorUnder(x, z, maxY, out low)) top = low;
            else if (top > maxY && SwingBoats.NewsFloorUnder(x, z, maxY, out low)) top = low;
            else if (top > maxY && SwingJobCarrier.FloorUnder(x, z, maxY, out low)) top = low;
            var near = Near(x, z, 0f);
            for (int j = 0; j < near.Count; j++)
            {
                Box b = _boxes[near[j]];
                if (b.top > maxY) continue;
                if (x <= b.MinX || x >= b.MaxX || z <= b.MinZ || z >= b.MaxZ) continue;
                if (b.top > top) top = b.top;
            }
            return top;
        }

        /// <summary>One building's rooms, as footprinted inside. The shell renders
        /// its out faces; this is what walkers are kept inside. Metres, game space.</summary>
        public sealed class Room
        {
            public float minX, maxX, minZ, maxZ;
            public float floor, ceil;
            /// <summary>0 = -x, 1 = +x, 2 = -z, 3 = +z: the outward side, which
            /// gets no slack in the containment test.</summary>
            public int window;
            public readonly List<Box> solids = new List<Box>(2);
        }
        private static readonly List<Room> _rooms = new List<Room>(8);
        public static float CellX = 380f, CellZ = 950f;
        public static float SidewalkX = 240f, SidewalkZ = 760f, SidewalkTop = 0.8f;
        public static int CityRadius = 6;
        public static int GridZMin = -4, GridZMax = 6;

        /// <summary>Rooms are per-building rather than grid cells: a hall's walls
        /// read correctly on their own and cost nothing at query time. Returns
        /// the room's index so the layout can hang its furnishings off it.</summary>
        public static int AddRoom(Bounds hollowMetres, Vector3 outward)
        {
            _rooms.Add(new Room
            {
                minX = hollowMetres.min.x * U,
                maxX = hollowMetres.max.x * U,
                minZ = hollowMetres.min.z * U,
                maxZ = hollowMetres.max.z * U,
                floor = hollowMetres.min.y * U,
                ceil = hollowMetres.max.y * U,
                window = Mathf.Abs(outward.x) > Mathf.Abs(outward.z)
                    ? (outward.x < 0f ? 0 : 1) : (outward.z < 0f ? 2 : 3)
            });
            return _rooms.Count - 1;
        }

        /// <summary>A piece of furniture, checked while the walker is in that
        /// room. Folded into the floor height, not only the walls: the flat top
        /// of a counter is floor, so stepping onto it is not a fall.</summary>
        public static void AddRoomSolid(int room, Bounds metres)
        {
            // An out-of-range room index is ignored silently.
            if (room < 0 || room >= _rooms.Count) return;
            _rooms[room].solids.Add(new Box
            {
                x = metres.center.x * U, z = metres.center.z * U,
                w = metres.size.x * U, d = metres.size.z * U,
                top = metres.max.y * U, baseY = metres.min.y * U
            });
        }

        /// <summary>The hall the point is inside, with a little slack so the
        /// doorway counts either way and a walker isn't flipped by its own step.</summary>
        public static Room RoomAt(Vector3 p, float hold = 0f)
        {
            for (int i = 0; i < _rooms.Count; i++)
            {
                Room r = _rooms[i];
                // A room matches only while y is within hold of its floor and ceiling. The first
                // matching room in add order wins.
                if (p.y < r.floor - hold || p.y > r.ceil + hold) continue;
                if (InRoom(r, p.x, p.z, hold)) return r;
            }
            return null;
        }

        private static bool InRoom(Room r, float x, float z, float hold)
        {
            // The footprint plus slack on every side except the outward one.
            return x >= r.minX - (r.window == 0 ? 0f : hold)
                && x <= r.maxX + (r.window == 1 ? 0f : hold)
                && z >= r.minZ - (r.window == 2 ? 0f : hold)
                && z <= r.maxZ + (r.window == 3 ? 0f : hold);
        }

        /// <summary>Ground under a point that is inside a walker's room: the
        /// room's own floor, with whatever furnishing lies under the point
        /// listed on top of it. A reach up to RoomHold under the floor or above
        /// the ceiling still counts as being in the room.</summary>
        private static bool RoomGround(float x, float z, float maxY, out float g)
        {
            g = 0f;
            for (int i = 0; i < _rooms.Count; i++)
            {
                Room r = _rooms[i];
                // The test uses maxY, the reach height, not the feet, so a caller passing y +
                // StandReach is matched against the room up to RoomHold beyond it.
                if (maxY < r.floor - RoomHold || maxY > r.ceil + RoomHold) continue;
                if (!InRoom(r, x, z, RoomHold)) continue;
                g = r.floor;
                for (int s = 0; s < r.solids.Count; s++)
                {
                    Box b = r.solids[s];
                    // Furnishings above the reach are skipped, the same as building tops.
                    if (b.top > maxY || x <= b.MinX || x >= b.MaxX || z <= b.MinZ || z >= b.MaxZ) continue;
                    if (b.top > g) g = b.top;
                }
                return true;
            }
            return false;
        }

        /// <summary>Keeps a walker's POST-move position inside their room and off
        /// its furnishings, re-entering along the incoming direction like the
        /// streets. Returns false when the walker is in no room.</summary>
        public static bool ResolveRoomNode(ref Vector3 pos, ref Vector3 prev, float r)
        {
            if (_rooms.Count == 0) return false;
            // The room is chosen from the previous position, so a walker who has just stepped out
            // through a wall is still held by the room it was in.
            Room room = RoomAt(prev, RoomHold);
            if (room == null) return false;
            // Furnishings first, so the wall clamps below may project a body
            // back out through an opening into them and get it caught here.
            for (int i = 0; i < room.solids.Count; i++)
            {
                Box b = room.solids[i];
                if (pos.y - r >= b.top) continue;
                // A body that was already standing at the top is on it, not in it.
                if (prev.y - r >= b.top - 0.5f) continue;
                if (pos.y + r <= b.baseY) continue;
                float minX = b.MinX - r, maxX = b.MaxX + r;
                float minZ = b.MinZ - r, maxZ = b.MaxZ + r;
                if (pos.x <= minX || pos.x >= maxX || pos.z <= minZ || pos.z >= maxZ) continue;
                // Re-enter along the incoming direction, like the streets.
                float ddx = pos.x - prev.x, ddy = pos.y - prev.y, ddz = pos.z - prev.z;
                float l = pos.x - minX, rx = maxX - pos.x, f = pos.z - minZ, bk = maxZ - pos.z;
                // The body is pushed out through the nearest face of the padded box. Equal
                // distances go to the z faces.
                if (Mathf.Min(l, rx) < Mathf.Min(f, bk))
                {
                    pos.x = l < rx ? minX : maxX;
                    // Rewriting prev sets the next Verlet step's velocity. The pushed axis is
                    // reflected at 0.24 and the other is damped to 0.72.
                    prev.x = pos.x + ddx * 0.24f; prev.z = pos.z - ddz * 0.72f;
                }
                else
                {
                    pos.z = f < bk ? minZ : maxZ;
                    prev.z = pos.z + ddz * 0.24f; prev.x = pos.x - ddx * 0.72f;
                }
                prev.y = pos.y - ddy * 0.78f;
            }
            float fx = pos.x - prev.x, fy = pos.y - prev.y, fz = pos.z - prev.z;
            bool hx = false, hy = false, hz = false;
            if (pos.x < room.minX + r) { pos.x = room.minX + r; hx = true; }
            else if (pos.x > room.maxX - r) { pos.x = room.maxX - r; hx = true; }
            if (pos.z < room.minZ + r) { pos.z = room.minZ + r; hz = true; }
            else if (pos.z > room.maxZ - r) { pos.z = room.maxZ - r; hz = true; }
            if (pos.y > room.ceil - r) { pos.y = room.ceil - r; hy = true; }
            else if (pos.y < room.floor + r - RoomHold)
            {
                // Only well below the floor: a body slightly under it is left
                // for the ground snap to carry up.
                pos.y = room.floor + r; hy = true;
            }
            if (!hx && !hy && !hz) return true;
            // Reflect the velocity on the clamped axes and damp it on the others.
            prev.x = hx ? pos.x + fx * 0.24f : pos.x - fx * 0.72f;
            prev.z = hz ? pos.z + fz * 0.24f : pos.z - fz * 0.72f;
            prev.y = hy ? pos.y + fy * 0.24f : pos.y - fy * 0.78f;
            return true;
        }

        #region Post collision cache (24 m walls were dominating Pixel frame time)
        private static readonly List<Box> _obs = new List<Box>(64);
        private static float _obsX = 1e9f, _obsZ = 1e9f;

        /// <summary>Building boxes within 95 of the anchor; rebuilt once the anchor
        /// has moved 20 or more.</summary>
        public static void EnsureObstacleCache(float x, float z)
        {
            // Rebuilding waits until the anchor has moved at least 20. A move of 19 keeps the old
            // list.
            if ((x - _obsX) * (x - _obsX) + (z - _obsZ) * (z - _obsZ) < 20f * 20f) return;
            _obsX = x;
            _obsZ = z;
            _obs.Clear();
            var near = Near(x, z, 95f);
            for (int j = 0; j < near.Count; j++)
            {
                Box b = _boxes[near[j]];
                float dx = Mathf.Max(0f, Mathf.Abs(x - b.x) - b.w * 0.5f);
                float dz = Mathf.Max(0f, Mathf.Abs(z - b.z) - b.d * 0.5f);
                // The test uses distance to the box footprint, not its centre, so a large box
                // whose edge is within 95 is kept.
                if (dx * dx + dz * dz < 95f * 95f) _obs.Add(b);
            }
        }

        public static void InvalidateObstacleCache()
        {
            // Setting the anchor far away makes the next Ensure call rebuild no matter where it is
            // called.
            _obsX = 1e9f;
            _obsZ = 1e9f;
            _obs.Clear();
        }

        /// <summary>Clear run from (x,z) along (dx,dz) until the first box that
        /// blocks a walker at height y.</summary>
        public static float WalkerClearRun(float x, float z, float y, float dx, float dz,
            float maxLen, float pad)
        {
            float best = maxLen;
            // The query is centred on the segment's midpoint with half its length plus pad as
            // padding, so the whole swept segment is covered.
            var near = Near(x + dx * maxLen * 0.5f, z + dz * maxLen * 0.5f, maxLen * 0.5f + pad);
            for (int j = 0; j < near.Count; j++)
            {
                Box b = _boxes[near[j]];
                if (y > b.top + 2f || (b.baseY != 0f && y < b.baseY - 2f)) continue;
                if (WalkFloors && b.floorOnly && y >= b.top - 2f) continue;
                float t0 = 0f, t1 = best;
                if (!Slab(x, dx, b.MinX - pad, b.MaxX + pad, ref t0, ref t1)) continue;
                if (!Slab(z, dz, b.MinZ - pad, b.MaxZ + pad, ref t0, ref t1)) continue;
                // best only shrinks, so it ends at the nearest hit. t0 starts at 0, so a box
                // already around the start returns 0.
                best = t0;
            }
            return best;
        }

        private static bool Slab(float p, float d, float lo, float hi, ref float t0, ref float t1)
        {
            // For a ray parallel to this axis, the ray hits only if it already lies between the
            // faces.
            if (Mathf.Abs(d) < 1e-6f) return p >= lo && p <= hi;
            float a = (lo - p) / d, b = (hi - p) / d;
            if (a > b) { var t = a; a = b; b = t; }
            t0 = Mathf.Max(t0, a);
            t1 = Mathf.Min(t1, b);
            return t0 <= t1;
        }
        #endregion

        /// <summary>Cached obstacle boxes from the last EnsureObstacleCache anchor.</summary>
        public static IReadOnlyList<Box> NearbyObstacles => _obs;

        /// <summary>Keeps a car's tether anchor on the street: anchors sit on
        /// road corners planted a few units BELOW the asphalt, so boxes already
        /// overlap them. Slides the anchor out of any footprint by the nearest
        /// face. Anchors are not simulated, so no collision state follows the move.</summary>
        public static void SlideAnchorOutOfWalls(ref Vector3 anchor, float r = 5f)
        {
            SlideAnchorOutOfWalls(ref anchor, r, false);
        }

        public static void SlideAnchorOutOfWalls(ref Vector3 anchor, float r, bool floors)
        {
            var near = Near(anchor.x, anchor.z, 95f);
            for (int j = 0; j < near.Count; j++)
            {
                Box b = _boxes[near[j]];
                float dx = Mathf.Max(0f, Mathf.Abs(anchor.x - b.x) - b.w * 0.5f);
                float dz = Mathf.Max(0f, Mathf.Abs(anchor.z - b.z) - b.d * 0.5f);
                if (dx * dx + dz * dz >= 95f * 95f) continue;
                if (anchor.y - 2f >= b.top) continue;
                // A raised box is skipped only when the anchor is 16 or more below its base. That
                // is a wider band than the 2 used for walkers, since anchors sit below the
                // asphalt.
                if (b.baseY != 0f && anchor.y + 16f <= b.baseY) continue;
                // Floor slabs are stepped onto only when the floors flag is passed. The short
                // overload always passes false.
                if (floors && b.floorOnly && anchor.y >= b.top - 2f) continue;
                float minX = b.MinX - r, maxX = b.MaxX + r;
                float minZ = b.MinZ - r, maxZ = b.MaxZ + r;
                if (anchor.x <= minX || anchor.x >= maxX
                    || anchor.z <= minZ || anchor.z >= maxZ) continue;
                float lx = anchor.x - minX, rx = maxX - anchor.x;
                float fz = anchor.z - minZ, bz = maxZ - anchor.z;
                // The anchor moves to the nearest padded face. Boxes are handled in turn, so a
                // slide can push it into a later box, which then moves it again.
                if (Mathf.Min(lx, rx) < Mathf.Min(fz, bz))
                    anchor.x = lx < rx ? minX : maxX;
                else
                    anchor.z = fz < bz ? minZ : maxZ;
            }
        }

        public static void ResolveCarNode(ref Vector3 pos, ref Vector3 prev, float r)
        {
            SwingCarHulls.Resolve(ref pos, ref prev, r);
        }
    }
}
