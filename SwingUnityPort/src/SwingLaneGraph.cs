using UnityEngine;

namespace Swing.UnityPort
{
    // The set of drivable streets in the city as one shared graph.
    //
    // For each junction and each stretch of street between two junctions it stores whether a road
    // can be there, judged against the ground (coast, park, islands, warehouse and apartment
    // districts) and the footprints of the city's boxes. The grid is rebuilt when the city's layout
    // key changes or the box set shrinks, and boxes added since the last build are folded in by
    // re-checking only the junctions and stretches near them. Temporary closures (the tower siege
    // and the bank job) are asked on every Open call, so they take effect in the same frame.
    //
    // Drivers ask Way at a junction before choosing among its exits; turning back is always
    // allowed, so a dead end is only counted, never a problem.
    public static class SwingLaneGraph
    {
        // Distance around a point that must still be city land for a road to be there.
        const float Clear = 110f;
        // Sampling step along a stretch.
        const float Step = 24f;

        // Nodes touched by boxes added since the last build.
        static readonly System.Collections.Generic.HashSet<int> _touched = new System.Collections.Generic.HashSet<int>();
        public enum Move
        {
            None,
            Straight,
            Right,
            Left,
            Back,
        }

        static int _key = int.MinValue;

        // Grid bounds, size, and per-node flags: stretch open along +Z, stretch open along +X,
        // junction usable.
        static int _i0, _i1, _j0, _j1, _w, _h;
        static bool[] _openZ, _openX, _box;
        static float _builtMs;
        static bool _building;
        static int _shutCoast, _shutBuilt, _shutBox, _open, _offLand, _deadEnds;
        static int _boxesSeen;
        static float CellX => SwingCityBoxes.CellX;
        static float CellZ => SwingCityBoxes.CellZ;

        // The ends of the grid this graph has.
        public static int I0 { get { Ensure(); return _i0; } }
        public static int I1 { get { Ensure(); return _i1; } }
        public static int J0 { get { Ensure(); return _j0; } }
        public static int J1 { get { Ensure(); return _j1; } }

        // The junction line nearest a lane's cross coordinate.
        public static int LineOf(bool alongZ, float cross)
        {
            // Lines sit at cell centres, so the half-cell shift makes rounding land on the nearest
            // centre: with a cell of 100, a cross coordinate of 240 gives 1.9, which rounds to
            // line 2, whose centre is 250.
            return Mathf.RoundToInt(cross / (alongZ ? CellX : CellZ) - 0.5f);
        }

        // The stretch along the lane, and the centre of a junction line.
        public static int StretchOf(bool alongZ, float along)
        {
            // Flooring after the half-cell shift picks the stretch whose starting junction centre
            // is at or behind the point: with a cell of 100, 240 gives 1.9 and so stretch 1, which
            // runs from centre 150 to centre 250.
            return Mathf.FloorToInt(along / (alongZ ? CellZ : CellX) - 0.5f);
        }
        public static float CentreOf(bool alongZ, int k)
        {
            return (k + 0.5f) * (alongZ ? CellZ : CellX);
        }

        // (i, j) is the city's grid cell.
        static int Node(int i, int j)
        {
            // Row-major index over the built bounds; callers must check In first, or the index can
            // fall on another row or outside the arrays.
            return (j - _j0) * _w + (i - _i0);
        }
        static bool In(int i, int j)
        {
            return i >= _i0 && i <= _i1 && j >= _j0 && j <= _j1;
        }
        public static bool Box(int i, int j)
        {
            Ensure();
            return In(i, j) && _box[Node(i, j)];
        }
        public static bool Open(bool alongZ, int line, int k)
        {
            Ensure();
            // a and b are always the grid (i, j) of the stretch's starting junction, whichever
            // axis the lane runs along.
            int a = alongZ ? line : k, b = alongZ ? k : line;
            // Both end junctions must lie inside the grid, so a stretch that would leave the last
            // row or column is never open.
            if (!In(a, b) || !In(alongZ ? a : a + 1, alongZ ? b + 1 : b))
            {
                return false;
            }
            if (!(alongZ ? _openZ : _openX)[Node(a, b)])
            {
                return false;
            }
            // Temporary closures are checked on every call and never stored, so they start and end
            // without a rebuild.
            return !ClosedNow(alongZ, line, k);
        }

        // Closures that can change at any time (the tower siege and the bank job), sampled at five
        // points along the stretch.
        static bool ClosedNow(bool alongZ, int line, int k)
        {
            // Five samples at quarter steps include both junction centres, so a closure that
            // covers only an end junction also shuts the stretch.
            float cross = CentreOf(!alongZ, line), a = CentreOf(alongZ, k), b = CentreOf(alongZ, k + 1);
            for (int i = 0; i <= 4; i++)
            {
                float along = Mathf.Lerp(a, b, i / 4f);
                float x = alongZ ? cross : along, z = alongZ ? along : cross;
                if (SwingStoryTowerSiege.Closed(x, z) || SwingJobBank.Closed(x, z))
                {
                    return true;
                }
            }
            return false;
        }

        // The way from a junction: straight on when the next stretch is open, and the two corners
        // onto the cross street on either side. Back is always possible.
        public static bool Way(bool alongZ, int line, float dir, int k, Move m)
        {
            Ensure();
            int i = alongZ ? line : k, j = alongZ ? k : line;
            // A car at an unusable junction has no move at all, not even Back.
            if (!Box(i, j)) { return false; }
            switch (m)
            {
                case Move.Straight:
                    // Heading positive uses the stretch that starts at this junction; heading
                    // negative uses the stretch that ends here, k - 1.
                    return Open(alongZ, line, dir > 0 ? k : k - 1);
                case Move.Right:
                case Move.Left:
                    float side = TurnDir(alongZ, dir, m == Move.Right);
                    // The cross street's line is k and the stretch runs from line, or from line -
                    // 1 when the turn heads toward negative coordinates.
                    return Open(!alongZ, k, side > 0 ? line : line - 1);
                case Move.Back:
                    return true;
            }
            return false;
        }

        // Which side a turn falls on, for the two axes and the car's heading.
        public static float TurnDir(bool alongZ, float dir, bool right)
        {
            // Right on a Z lane follows the heading's sign, while on an X lane it flips it, so
            // Right and Left always come out on opposite sides.
            return (alongZ ? dir : -dir) * (right ? 1f : -1f);
        }

        // Whether a point on a lane, measured along it, is on a road the graph has right now:
        // within a junction's half-size it is the junction's answer, otherwise the stretch's.
        public static bool OnGraph(bool alongZ, float lane, float pos)
        {
            Ensure();
            int line = LineOf(alongZ, lane), k = StretchOf(alongZ, pos);
            float j = SwingRoads.JunctionHalf(alongZ), c0 = CentreOf(alongZ, k), c1 = CentreOf(alongZ, k + 1);
            int i0a = alongZ ? line : k, j0a = alongZ ? k : line, i1a = alongZ ? line : k + 1, j1a = alongZ ? k + 1 : line;
            // A point within the junction half-size of either end centre is judged by that
            // junction, even when the stretch itself is shut.
            if (pos - c0 <= j)
            {
                return Box(i0a, j0a);
            }
            if (c1 - pos <= j)
            {
                return Box(i1a, j1a);
            }
            return Open(alongZ, line, k);
        }
        static int Key()
        {
            // The layout key mixes the inputs with prime weights; a change in any of them nearly
            // always changes the key and forces a rebuild, but two different layouts could share a
            // key.
            return SwingCityBoxes.CityRadius * 7919 + SwingCityBoxes.GridZMin * 131
                + SwingCityBoxes.GridZMax * 17 + SwingShoreline.Version * 104729
                + Mathf.RoundToInt(CellX + CellZ * 3f);
        }

        // Rebuilds the whole graph when the layout key changes, the box set shrinks or grows by a
        // lot; a few new boxes are folded in without a full build.
        static void Ensure()
        {
            // Build calls Open and Way, which call Ensure again; this guard stops that call from
            // starting another build partway through.
            if (_building)
            {
                return;
            }
            int key = Key();
            // A smaller box count fails this test and leads to a full build, because removed boxes
            // may reopen ground, which the incremental pass never does.
            if (key == _key && _openZ != null && SwingCityBoxes.Count >= _boxesSeen)
            {
                // More than 1000 new boxes since the last build is treated as a layout change, and
                // the whole grid is rebuilt rather than patched.
                if (SwingCityBoxes.Count > _boxesSeen + 1000)
                {
                    Build();
                }
                else if (SwingCityBoxes.Count > _boxesSeen)
                {
                    TakeNewBoxes();
                }
                return;
            }
            _key = key;
            Build();
        }

        // Whether a point is ground a road may be on: city land with a margin all round, and not
        // in the park, on an island, or in the warehouse or apartment districts.
        static bool Ground(float x, float z)
        {
            if (!SwingShoreline.IsCityLand(x, z))
            {
                return false;
            }
            // The four samples at distance Clear keep roads away from the shore, not just off the
            // water.
            if (!SwingShoreline.IsCityLand(x + Clear, z) || !SwingShoreline.IsCityLand(x - Clear, z) || !SwingShoreline.IsCityLand(x, z + Clear) || !SwingShoreline.IsCityLand(x, z - Clear))
            {
                return false;
            }
            if (SwingCentralPark.IsParkWorld(x, z) || SwingIslands.IsLand(x, z))
            {
                return false;
            }
            return !SwingWarehouseDistrict.IsWarehouseWorld(x, z) && !SwingApartment.IsApartmentWorld(x, z);
        }

        // The number of open stretches counted at the last full build.
        public static int OpenCount { get { Ensure(); return _open; } }

        // The stretch between two junctions: open when every lane point sampled along it is on
        // ground, and no two samples in a row land on a box's footprint.
        static bool StretchRoad(bool alongZ, int line, int k)
        {
            float cross = CentreOf(!alongZ, line);
            float a = CentreOf(alongZ, k), b = CentreOf(alongZ, k + 1);
            // At least two steps, three samples, even for a short cell, so the middle of a stretch
            // is always tested.
            int steps = Mathf.Max(2, Mathf.CeilToInt((b - a) / Step));
            int n = SwingRoads.LaneCount(alongZ);
            for (int side = -1; side <= 1; side += 2)
            {
                for (int li = 0; li < n; li++)
                {
                    float lane = SwingRoads.LaneAt(alongZ, cross, side, li);
                    int run = 0;
                    for (int i = 0; i <= steps; i++)
                    {
                        float along = Mathf.Lerp(a, b, i / (float)steps);
                        float x = alongZ ? lane : along, z = alongZ ? along : lane;
                        if (!Ground(x, z))
                        {
                            // Ground failures end the check at once and count as coast, even when
                            // the cause is a park or district.
                            _shutCoast++;
                            return false;
                        }
                        if (SwingCityBoxes.FootprintAt(x, z, 0f))
                        {
                            // A single sample on a footprint is allowed, so an edge that grazes a
                            // box does not shut a road; two samples in a row do.
                            if (++run >= 2)
                            {
                                _shutBuilt++;
                                return false;
                            }
                        }
                        else
                        {
                            run = 0;
                        }
                    }
                }
            }
            return true;
        }

        // The boxes that are up now and were not when the graph was last built, folded in with the
        // same tests the build uses, re-checking only the junctions and stretches near them. Only
        // closes; nothing is reopened here.
        static void TakeNewBoxes()
        {
            System.Collections.Generic.IReadOnlyList<SwingCityBoxes.Box> boxes = SwingCityBoxes.Boxes;
            int n = boxes.Count, changed = 0;
            _touched.Clear();
            for (int b = _boxesSeen; b < n; b++)
            {
                SwingCityBoxes.Box box = boxes[b];
                float x0 = box.x - box.w * 0.5f, x1 = box.x + box.w * 0.5f, z0 = box.z - box.d * 0.5f, z1 = box.z + box.d * 0.5f;
                // The box extent is widened by the road half-width on each side, so junctions
                // whose road surface a box could reach are re-checked.
                int i0 = Mathf.Max(_i0, Mathf.FloorToInt((x0 - SwingRoads.HalfWidth(true)) / CellX - 0.5f));
                int i1 = Mathf.Min(_i1, Mathf.CeilToInt((x1 + SwingRoads.HalfWidth(true)) / CellX - 0.5f));
                int j0 = Mathf.Max(_j0, Mathf.FloorToInt((z0 - SwingRoads.HalfWidth(false)) / CellZ - 0.5f));
                int j1 = Mathf.Min(_j1, Mathf.CeilToInt((z1 + SwingRoads.HalfWidth(false)) / CellZ - 0.5f));
                for (int j = j0; j <= j1; j++)
                {
                    for (int i = i0; i <= i1; i++)
                    {
                        _touched.Add(Node(i, j));
                    }
                }
            }
            _boxesSeen = n;
            // Each node is re-checked once, even when several new boxes touch it.
            foreach (int n2 in _touched)
            {
                int i = _i0 + n2 % _w, j = _j0 + n2 / _w;
                // Only nodes that are still true are retested, so the pass only ever closes.
                if (_box[n2] && !BoxRoad(i, j))
                {
                    _box[n2] = false;
                    changed++;
                }
                if (j < _j1 && _openZ[n2])
                {
                    // A stretch that stays open must start at a usable junction and still pass the
                    // lane test.
                    if (!_box[n2] || !StretchRoad(true, i, j))
                    {
                        _openZ[n2] = false;
                        changed++;
                    }
                }
                if (i < _i1 && _openX[n2])
                {
                    if (!_box[n2] || !StretchRoad(false, j, i))
                    {
                        _openX[n2] = false;
                        changed++;
                    }
                }
                // A junction that is now unusable also shuts the stretches that arrive from below
                // and from the left, which belong to neighbouring nodes.
                if (j > _j0 && !_box[n2])
                {
                    _openZ[Node(i, j - 1)] = false;
                }
                if (i > _i0 && !_box[n2])
                {
                    _openX[Node(i - 1, j)] = false;
                }
            }
            if (changed > 0)
            {
                // The count includes junctions and stretches that were shut; the stretches shut
                // through a neighbour are not counted.
                Debug.Log($"[SWING] traffic · lane graph: new building(s) up: {changed} stretch(es) or junction(s) shut under them");
            }
        }

        // Whether a junction is usable: its centre and the eight points around it, just inside the
        // road's half-width, are on ground and off every box's footprint.
        static bool BoxRoad(int i, int j)
        {
            // Samples sit 19 units inside the road's half-width, so a box that stops just at the
            // road edge does not shut the junction.
            float x0 = (i + 0.5f) * CellX, z0 = (j + 0.5f) * CellZ, c = SwingRoads.HalfWidth(true) - 19f, d = SwingRoads.HalfWidth(false) - 19f;
            for (int cx = -1; cx <= 1; cx++)
            {
                for (int cz = -1; cz <= 1; cz++)
                {
                    float x = x0 + cx * c, z = z0 + cz * d;
                    if (!Ground(x, z) || SwingCityBoxes.FootprintAt(x, z, 0f))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        // The whole grid at once.
        static void Build()
        {
            // The flag is cleared in finally, so an exception during a build does not leave Ensure
            // ignoring every later change.
            _building = true;
            try
            {
                BuildNow();
            }
            finally
            {
                _building = false;
            }
        }
        static void BuildNow()
        {
            float t = Time.realtimeSinceStartup;
            // This is set before the loops, so any Ensure reached during the build sees a matching
            // count.
            _boxesSeen = SwingCityBoxes.Count;

            // Covered widely enough for
            // anything the player or a traffic car could reach.
            int a = SwingCityBoxes.CityRadius;
            _i0 = -a;
            // Bounds are inclusive: a radius of 3 gives columns -3 to 2, six in all.
            _i1 = a - 1;
            _j0 = Mathf.Min(-a, SwingCityBoxes.GridZMin);
            _j1 = Mathf.Max(a, SwingCityBoxes.GridZMax) - 1;
            _w = _i1 - _i0 + 1;
            _h = _j1 - _j0 + 1;
            _openZ = new bool[_w * _h];
            _openX = new bool[_w * _h];
            _box = new bool[_w * _h];
            _deadEnds = _offLand = _open = _shutBox = _shutBuilt = _shutCoast = 0;
            int boxed = 0;
            for (int j = _j0; j <= _j1; j++)
            {
                for (int i = _i0; i <= _i1; i++)
                {
                    // Assignment inside the condition: the flag is stored and the count taken in
                    // one step.
                    if (_box[Node(i, j)] = BoxRoad(i, j))
                    {
                        boxed++;
                    }
                }
            }
            for (int j = _j0; j <= _j1; j++)
            {
                for (int i = _i0; i <= _i1; i++)
                {
                    int n = Node(i, j);
                    if (j < _j1)
                    {
                        // A stretch opens only when both end junctions are usable; otherwise its
                        // flag stays false and it counts as shut at a junction.
                        if (!_box[n] || !_box[Node(i, j + 1)])
                        {
                            _shutBox++;
                        }
                        else if (_openZ[n] = StretchRoad(true, i, j))
                        {
                            _open++;
                        }
                    }
                    if (i < _i1)
                    {
                        if (!_box[n] || !_box[Node(i + 1, j)])
                        {
                            _shutBox++;
                        }
                        else if (_openX[n] = StretchRoad(false, j, i))
                        {
                            _open++;
                        }
                    }
                }
            }
            int checks = 0;

            // No open stretch may have a lane point that is neither city land nor zoo land; such a
            // stretch is removed and reported.
            for (int j = _j0; j <= _j1; j++)
            {
                for (int i = _i0; i <= _i1; i++)
                {
                    for (int c = 0; c < 2; c++)
                    {
                        bool alongZ = c == 0;
                        if (!(alongZ ? j < _j1 && _openZ[Node(i, j)] : i < _i1 && _openX[Node(i, j)]))
                        {
                            continue;
                        }
                        int line = alongZ ? i : j, k = alongZ ? j : i;
                        float cross = CentreOf(!alongZ, line), a0 = CentreOf(alongZ, k), a1 = CentreOf(alongZ, k + 1);
                        bool off = false;
                        for (int side = -1; side <= 1 && !off; side += 2)
                        {
                            for (int li = 0; li < SwingRoads.LaneCount(alongZ) && !off; li++)
                            {
                                // Sampled every 48 units, from a0 up to and including a1 only when
                                // that length divides the span evenly. Zoo land counts as on the
                                // land here, although Ground would already have shut a stretch
                                // that lies on it.
                                for (float along = a0; along <= a1; along += 48f)
                                {
                                    float lane = SwingRoads.LaneAt(alongZ, cross, side, li), x = alongZ ? lane : along, z = alongZ ? along : lane;
                                    checks++;
                                    if (!SwingShoreline.IsCityLand(x, z) && !SwingZooLand.IsZoo(x, z))
                                    {
                                        off = true;
                                        break;
                                    }
                                }
                            }
                        }
                        if (off)
                        {
                            _offLand++;
                            if (alongZ)
                            {
                                _openZ[Node(i, j)] = false;
                            }
                            else
                            {
                                _openX[Node(i, j)] = false;
                            }
                            Debug.LogWarning($"[SWING] traffic · lane graph: a stretch off the land, removed: {(alongZ ? "avenue" : "street")} {line}, {k}->{k + 1}");
                        }
                    }
                }
            }

            // Count the approaches into a usable junction that have no exit but turning back.
            for (int j = _j0; j <= _j1; j++)
            {
                for (int i = _i0; i <= _i1; i++)
                {
                    if (!_box[Node(i, j)])
                    {
                        continue;
                    }
                    for (int c = 0; c < 2; c++)
                    {
                        bool alongZ = c == 0;
                        int line = alongZ ? i : j, k = alongZ ? j : i;
                        for (int side = -1; side <= 1; side += 2)
                        {
                            // An approach is counted only when the stretch leading in is open;
                            // side gives the heading, so the stretch that leads in is k - 1 for a
                            // positive heading and k otherwise.
                            if (Open(alongZ, line, side > 0 ? k - 1 : k) && !Way(alongZ, line, side, k, Move.Straight) && !Way(alongZ, line, side, k, Move.Right) && !Way(alongZ, line, side, k, Move.Left))
                            {
                                _deadEnds++;
                            }
                        }
                    }
                }
            }
            // Taken again after the passes because boxes added during the build would otherwise be
            // missed or folded in twice.
            _boxesSeen = SwingCityBoxes.Count;
            _builtMs = (Time.realtimeSinceStartup - t) * 1000f;
            Debug.Log($"[SWING] traffic · lane graph: {_w} x {_h} junctions ({boxed} usable), {_open} stretches open, shut: {_shutCoast} coast or ground, {_shutBuilt} built on, {_shutBox} at an unusable junction; {_offLand} found off the land and removed ({checks} lane points checked); {_deadEnds} dead-end approaches turn round; every lane end has a way on · {_builtMs:0} ms");
        }

        // Whether a line has any open stretch at all.
        public static bool AnyOpenNear(bool alongZ, int line)
        {
            Ensure();
            // k stops before the last index because the last stretch on a line would need a
            // junction beyond the grid.
            for (int k = alongZ ? _j0 : _i0, hi = alongZ ? _j1 : _i1; k < hi;
                 k++)
            {
                if (Open(alongZ, line, k))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
