using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Plan rects of the subway, for the streets to read off: stair holes · pavement holes · the mouth centres ·
    /// the clear boxes the lots and slabs are trimmed off.
    /// </summary>
    public static class SwingSubway
    {
        /// <summary>The narrowest a trimmed box may stay; a box that would end up narrower is skipped instead.</summary>
        private const float MinTrimmed = 64f;

        /// <summary>Town-square x offset of the line.</summary>
        private const float OX = 570f;

        /// <summary>Where a stair hole starts along its flight, measured from the mouth.</summary>
        private const float MouthZ0 = 4f;

        /// <summary>Where a stair hole ends along its flight, measured from the mouth.</summary>
        private const float MouthZ1 = 52f;

        /// <summary>
        /// _clear holds the boxes that lots and boxes are trimmed off. _holes holds the pavement
        /// openings that slabs and ground are cut around.
        /// </summary>
        private static readonly List<Rect2> _clear = new List<Rect2>(16);
        private static readonly List<Rect2> _holes = new List<Rect2>(16);
        private static readonly List<string> _holeTag = new List<string>(16);

        /// <summary>Each station's origin, centred on the line at its grid z, sorted by z.</summary>
        public static readonly List<Vector3> Origins = new List<Vector3>(4);

        /// <summary>
        /// HoleTags lines up with Holes by index: tag i names hole i.
        /// </summary>
        public static IReadOnlyList<string> HoleTags => _holeTag;

        /// <summary>The mouths, pavement level, with their flight direction and half width.</summary>
        public static IReadOnlyList<Mouth> MouthList => _mouthList;

        private static readonly List<Mouth> _mouthList = new List<Mouth>(8);

        /// <summary>The mouth centres, pavement level.</summary>
        public static IReadOnlyList<Vector3> Mouths => _mouths;

        private static readonly List<Vector3> _mouths = new List<Vector3>(8);

        public static IReadOnlyList<Rect2> Holes => _holes;

        /// <summary>Any station at all configured. When false every other property here is empty and the streets run exactly as they did without this file.</summary>
        public static bool Any => _holes.Count > 0;

        public static void Clear()
        {
            _clear.Clear();
            _holes.Clear();
            _holeTag.Clear();
            _mouths.Clear();
            _mouthList.Clear();
            Origins.Clear();
        }

        /// <summary>The loaded configuration. Null until <see cref="Configure(float, float, float, int, int)"/> runs, or when no station spec is available.</summary>
        public static SwingStationSpec Spec { get; private set; }

        // ==========================================================
        // Placement
        // ==========================================================
        /// <summary>Each station's origin, centred on the line at its grid z.</summary>
        public static IReadOnlyList<Vector3> Stations => Origins;

        /// <summary>
        /// The wanted station rows: one in the middle of the range when it is short, else both ends and the middle.
        /// </summary>
        private static int[] StationGz(int gzMin, int gzMax)
        {
            // When the range spans fewer than four steps only one station is wanted, at the
            // rounded midpoint. Mathf.RoundToInt rounds halves to even, so the range -3..0 gives
            // -2.
            if (gzMax - gzMin < 4) return new[] { Mathf.RoundToInt((gzMin + gzMax) * 0.5f) };   // no room for three in range
            return new[] { gzMin, Mathf.RoundToInt((gzMin + gzMax) * 0.5f), gzMax };
        }

        /// <summary>Places the stations without a mouth cell test.</summary>
        public static void Configure(float timesX, float timesZ, float cellZSource, int gzMin, int gzMax)
            => Configure(timesX, timesZ, 0f, cellZSource, gzMin, gzMax, null);

        /// <summary>
        /// Loads the station spec and places one station per wanted row, moving each to the nearest usable row within 8 cells,
        /// then records the holes, mouths and clear boxes of every station.
        /// </summary>
        /// <param name="cellXSource">The cell pitch in x used to find the mouth cells. <c>0</c> disables the mouth cell test.</param>
        public static void Configure(float timesX, float timesZ, float cellXSource, float cellZSource, int gzMin, int gzMax,
            CellPredicate mouthCellOk)
        {
            // Every list is emptied before a new layout is placed. Calling Configure again
            // therefore replaces stations and never adds to them.
            Clear();
            Spec = SwingStationSpec.Load();
            // With no spec everything stays empty, and Any reports false.
            if (Spec == null) return;
            var lineX = timesX + OX;

            SwingShoreline.InnerRect(out var rectX, out var rectZ);
            float halfDepth = Spec.hull.depth * 0.5f;
            // Keeps a station centre at least half the hull depth plus 140 inside the inner rect's
            // z extent. The limit never drops below one cell pitch, so rows -1, 0 and 1 always
            // pass this test.
            float limitZ = Mathf.Max(cellZSource, rectZ - halfDepth - 140f);
            var taken = new List<int>(4);
            foreach (var want in StationGz(gzMin, gzMax))
            {
                int gz = int.MinValue;
                for (int d = 0; d <= 8 && gz == int.MinValue; d++)
                {
                    int a = want - d, b = want + d;
                    // Prefers the row with the smaller absolute grid index, so a station drifts
                    // towards grid zero. On a tie it prefers the row whose world z is nearer
                    // timesZ.
                    bool firstIsNear = Mathf.Abs(a) < Mathf.Abs(b)
                        || (Mathf.Abs(a) == Mathf.Abs(b)
                            && Mathf.Abs(a * cellZSource - timesZ) <= Mathf.Abs(b * cellZSource - timesZ));
                    int first  = firstIsNear ? a : b;
                    int second = firstIsNear ? b : a;
                    // At d = 0 both candidates are the wanted row, so it is tested only once. The
                    // second candidate is tried only from d = 1 on.
                    if (RowUsable(first, lineX, cellXSource, cellZSource, gzMin, gzMax, limitZ, taken, mouthCellOk)) gz = first;
                    else if (d > 0 && RowUsable(second, lineX, cellXSource, cellZSource, gzMin, gzMax, limitZ, taken, mouthCellOk)) gz = second;
                }
                // A wanted row with no usable row within 8 cells gets no station. The remaining
                // stations still go ahead.
                if (gz == int.MinValue) { Debug.LogWarning($"SWING SUBWAY: no usable row within 8 cells of grid z {want} " + "— that station is not built."); continue; }
                if (gz != want) Debug.Log($"[SWING] subway · station wanted at grid z {want}, moved to {gz} " + $"(z={gz * cellZSource:0}) — the row it wanted is not an ordinary block " + "under all four mouths.");
                taken.Add(gz); Origins.Add(new Vector3(lineX, 0f, gz * cellZSource));
            }
            // This fallback station sits at timesZ. It is not checked by RowUsable, so hull, land
            // and mouth tests do not apply to it.
            if (Origins.Count == 0) Origins.Add(new Vector3(lineX, 0f, timesZ));
            // The sort keeps Origins ordered by z no matter which wanted rows were dropped or
            // moved.
            Origins.Sort((a, b) => a.z.CompareTo(b.z));

            foreach (var origin in Origins) AddStation(origin);

            // Containment: every hole should lie inside the punchable inner rect; logged rather than failed.
            int outside = 0;
            for (int i = 0; i < _holes.Count; i++)
            {
                var h = _holes[i];
                bool inside = h.x0 >= -rectX && h.x1 <= rectX && h.z0 >= -rectZ && h.z1 <= rectZ;
                // A hole outside the inner rect is only logged, and the station is still kept.
                if (!inside) { outside++; Debug.LogError("SWING SUBWAY: " + _holeTag[i] + " lies OUTSIDE the punchable inner " + $"rect (+-{rectX:0} x +-{rectZ:0}) at " + $"x[{h.x0:0}..{h.x1:0}] z[{h.z0:0}..{h.z1:0}] — the road is built " + "unbroken out there, so this stair will have a ceiling over it."); }
            }

            Debug.Log($"[SWING] subway · {Origins.Count} station(s) on the line x={lineX:0} · " + string.Join(", ", Origins.ConvertAll(o => $"z={o.z:0}")) + $" · {_mouths.Count} mouths, {_holes.Count} pavement holes · " + $"punchable rect +-{rectX:0} x +-{rectZ:0}" + (outside == 0 ? ", all inside" : $", {outside} OUTSIDE"));
        }

        /// <summary>Whether grid row <paramref name="gz"/> is a candidate: in range, within the z limit, at least two rows from
        /// every station already placed, all four hull corners on land, and — when a mouth test is given — every entrance's
        /// mouth cell and flight-end cell accepted by it.</summary>
        private static bool RowUsable(int gz, float lineX, float cellXSource, float cellZSource, int gzMin, int gzMax,
            float limitZ, List<int> taken, CellPredicate mouthCellOk)
        {
            if (gz < gzMin || gz > gzMax) return false;
            float cz = gz * cellZSource;
            if (Mathf.Abs(cz) > limitZ) return false;
            // Rows must be two or more apart. With stations placed at 5 and 6, any row from 5 to 7
            // is refused.
            for (int d = 0; d < taken.Count; d++) if (Mathf.Abs(taken[d] - gz) < 2) return false;
            var h = Spec.hull;
            bool owned = SwingOcean.IsLand(lineX + h.X0, cz + h.Z0) && SwingOcean.IsLand(lineX + h.X1, cz + h.Z0)
                      && SwingOcean.IsLand(lineX + h.X0, cz + h.Z1) && SwingOcean.IsLand(lineX + h.X1, cz + h.Z1);
            if (!owned) return false;
            // With no predicate or a zero x pitch, usability rests only on range, z limit, spacing
            // and land under the hull corners.
            if (mouthCellOk == null || cellXSource <= 0f) return true;
            foreach (var e in Spec.entrances)
            {
                if (e == null || e.mouth == null || e.flight1 == null) continue;
                float mx = lineX + e.mouth.x, mz = cz + e.mouth.z;
                float fx = mx + e.flight1.direction.x * e.flight1.Run;
                float fz = mz + e.flight1.direction.z * e.flight1.Run;
                int mouthGx = Mathf.RoundToInt(mx / cellXSource), mouthGz = Mathf.RoundToInt(mz / cellZSource);
                int footGx = Mathf.RoundToInt(fx / cellXSource), footGz = Mathf.RoundToInt(fz / cellZSource);
                if (!mouthCellOk(mouthGx, mouthGz)) return false;
                // The flight-end cell is tested only when it rounds to a different cell than the
                // mouth. This avoids asking the predicate about the same cell twice.
                if ((footGx != mouthGx || footGz != mouthGz) && !mouthCellOk(footGx, footGz)) return false;
            }
            return true;
        }

        // ==========================================================
        // One station
        // ==========================================================
        /// <summary>Records every entrance's mouth, its pavement hole and its clear box, then the hull's clear box.</summary>
        private static void AddStation(Vector3 origin)
        {
            float wx = Spec.stairConfig.stairWidth * 0.5f;
            var o = origin;

            foreach (var e in Spec.entrances)
            {
                if (e == null || e.mouth == null || e.flight1 == null) continue;
                var dir = new Vector3(e.flight1.direction.x, 0f, e.flight1.direction.z);
                var pt = new Vector3(o.x + e.mouth.x, 0f, o.z + e.mouth.z);   // pt: the mouth at pavement height
                _mouths.Add(pt);
                // zDir is the sign of the flight's z direction, and a flight with no z component
                // counts as +1.
                _mouthList.Add(new Mouth { x = pt.x, z = pt.z, zDir = dir.z >= 0f ? 1 : -1, hx = wx });

                var end = pt + dir * MouthZ0;
                var far = pt + dir * MouthZ1;
                // Cross(up, dir) is the sideways axis of the flight in plan. With a stair width of
                // 4, wx is 2 and lat is 5.6, so the hole is 11.2 wide across the flight.
                var lat = Vector3.Cross(Vector3.up, dir) * (wx + 3.6f);
                // Pushes both hole ends 3.4 further along the flight. The hole then runs from 0.6
                // to 55.4 from the mouth, not from 4 to 52.
                var h = dir * 3.4f;
                _holes.Add(Bounds2(end - lat - h, far + lat + h)); _holeTag.Add($"station@z{origin.z:0} entrance {e.id}");

                var lowerEnd = pt + dir * e.flight1.Run;
                // The clear box runs from the hole start to the foot of the first flight and is
                // grown 22 on every side. It can therefore be longer or shorter than the pavement
                // hole.
                _clear.Add(Grow(Bounds2(end - lat, lowerEnd + lat), 22f));
            }

            var hull = Spec.hull;
            // The hull's clear box uses a smaller 14 margin than the entrance boxes.
            _clear.Add(Grow(new Rect2 { x0 = o.x + hull.X0, x1 = o.x + hull.X1, z0 = o.z + hull.Z0, z1 = o.z + hull.Z1 }, 14f));
        }

        private static Rect2 Bounds2(Vector3 p, Vector3 q) => new Rect2
        {
            x0 = Mathf.Min(p.x, q.x), x1 = Mathf.Max(p.x, q.x),
            z0 = Mathf.Min(p.z, q.z), z1 = Mathf.Max(p.z, q.z),
        };

        private static Rect2 Grow(Rect2 r, float m) => new Rect2 { x0 = r.x0 - m, x1 = r.x1 + m, z0 = r.z0 - m, z1 = r.z1 + m };

        // ==========================================================
        // For the streets to call
        // ==========================================================
        public static bool TouchesStation(float cx, float cz, float w, float d)
        {
            float x0 = cx - w * 0.5f, x1 = cx + w * 0.5f, z0 = cz - d * 0.5f, z1 = cz + d * 0.5f;
            for (int i = 0; i < _clear.Count; i++)
            {
                var r = _clear[i];
                // The overlap is strict, so a lot that only shares an edge with a clear box does
                // not count as touching.
                if (x1 > r.x0 && x0 < r.x1 && z1 > r.z0 && z0 < r.z1) return true;
            }
            return false;
        }

        /// <summary>
        /// A lot touching a station's clear boxes, split into bands that avoid them; null when it touches none.
        /// </summary>
        public static List<Rect2> LotPieces(float cx, float cz, float w, float d)
        {
            // Null means the lot touches no clear box. A lot fully covered by clear boxes gets
            // back an empty list instead.
            if (_clear.Count == 0 || !TouchesStation(cx, cz, w, d)) return null;
            return BandSplit(_clear, cx - w * 0.5f, cx + w * 0.5f, cz - d * 0.5f, cz + d * 0.5f);
        }

        public enum Carve { Keep, Trim, Skip }

        /// <summary>
        /// Trims a box in x off every clear box it overlaps, on the side that keeps more of it. Returns
        /// <see cref="Carve.Skip"/> when what would be left is narrower than <see cref="MinTrimmed"/>.
        /// </summary>
        public static Carve CarveBox(float cx, float cz, float w, float d, out float newCx, out float newW)
        {
            newCx = cx; newW = w;
            if (_clear.Count == 0) return Carve.Keep;
            float x0 = cx - w * 0.5f, x1 = cx + w * 0.5f, z0 = cz - d * 0.5f, z1 = cz + d * 0.5f;
            bool trimmed = false;
            foreach (var r in _clear)
            {
                if (x1 <= r.x0 || x0 >= r.x1 || z1 <= r.z0 || z0 >= r.z1) continue;
                // east is how much of the box lies before the clear box in x, and west how much
                // lies after it. The larger side is kept. For a box at 0..200 and a clear box at
                // 150..180, east is 150 and west is 20, so x1 becomes 150.
                float east = r.x0 - x0, west = x1 - r.x1;
                // Each trim narrows x0..x1 for the clear boxes that follow. A later box is tested
                // against the already trimmed extent.
                if (east >= west) { if (east < MinTrimmed) return Carve.Skip; x1 = r.x0; }
                else { if (west < MinTrimmed) return Carve.Skip; x0 = r.x1; }
                trimmed = true;
            }
            if (!trimmed) return Carve.Keep;
            newCx = (x0 + x1) * 0.5f; newW = x1 - x0;
            return Carve.Trim;
        }

        /// <summary>
        /// A slab punched where the holes are, rebuilt as pieces the holes are not in; null when no hole touches it.
        /// </summary>
        public static List<Rect2> SlabPieces(float cx, float cz, float w, float d)
        {
            if (_holes.Count == 0) return null;
            float x0 = cx - w * 0.5f, x1 = cx + w * 0.5f, z0 = cz - d * 0.5f, z1 = cz + d * 0.5f;
            bool any = false;
            // The loop stops at the first hole that strictly overlaps the slab.
            for (int i = 0; i < _holes.Count && !any; i++) { var h = _holes[i]; any = h.x1 > x0 && h.x0 < x1 && h.z1 > z0 && h.z0 < z1; }
            if (!any) return null;
            return BandSplit(_holes, x0, x1, z0, z1);
        }

        /// <summary>The ground slab, cut the same way — it occupies the same world rect.</summary>
        public static List<Rect2> GroundPieces(float groundX, float groundZ)
        {
            if (_holes.Count == 0) return null;
            // The ground rect is centred on the world origin, groundX by groundZ.
            return BandSplit(_holes, -groundX * 0.5f, groundX * 0.5f, -groundZ * 0.5f, groundZ * 0.5f);
        }

        /// <summary>
        /// Cuts a base rect around the holes: z bands at every hole edge, and in each band the x stretches no hole covers.
        /// </summary>
        private static List<Rect2> BandSplit(List<Rect2> holes, float x0, float x1, float z0, float z1)
        {
            var zs = new List<float> { z0, z1 };
            for (int i = 0; i < holes.Count; i++)
            {
                var h = holes[i];
                if (h.z0 > z0 && h.z0 < z1) zs.Add(h.z0);
                if (h.z1 > z0 && h.z1 < z1) zs.Add(h.z1);
            }
            zs.Sort();
            var bands = new List<Rect2>();
            var spans = new List<Vector2>();
            for (int b = 0; b < zs.Count - 1; b++)
            {
                float bz0 = zs[b], bz1 = zs[b + 1];
                // Duplicate hole edges give zero-thick bands, and those are dropped.
                if (bz1 - bz0 < 0.0001f) continue;
                float zm = (bz0 + bz1) * 0.5f;
                // Every hole spanning this band, as an x-range — clipped to [x0,x1]
                spans.Clear();
                for (int i = 0; i < holes.Count; i++)
                {
                    var h = holes[i];
                    // Sampling the band midpoint is enough, because no hole edge falls strictly
                    // inside a band.
                    if (zm <= h.z0 || zm >= h.z1) continue;
                    float a = Mathf.Max(x0, h.x0), c = Mathf.Min(x1, h.x1);
                    if (c - a > 0.0001f) spans.Add(new Vector2(a, c));
                }
                spans.Sort((p, q) => p.x.CompareTo(q.x));
                float cur = x0;
                for (int i = 0; i < spans.Count; i++)
                {
                    if (spans[i].x - cur > 0.0001f) bands.Add(new Rect2 { x0 = cur, x1 = spans[i].x, z0 = bz0, z1 = bz1 });
                    // Taking the max merges overlapping or nested spans, so a span inside another
                    // opens no false gap.
                    cur = Mathf.Max(cur, spans[i].y);
                }
                if (x1 - cur > 0.0001f) bands.Add(new Rect2 { x0 = cur, x1 = x1, z0 = bz0, z1 = bz1 });
            }
            return bands;
        }

        /// <summary>Whether a point lies strictly inside any stair hole.</summary>
        public static bool BlocksWalker(float x, float z)
        {
            for (int i = 0; i < _holes.Count; i++)
            {
                var h = _holes[i];
                // The bounds are strict, so a point exactly on a hole edge does not block.
                if (x > h.x0 && x < h.x1 && z > h.z0 && z < h.z1) return true;
            }
            return false;
        }

        public delegate bool CellPredicate(int gx, int gz);

        public struct Mouth
        {
            public float x;
            public float z;
            public int zDir;
            public float hx;
        }

        public struct Rect2
        {
            public float x0;
            public float x1;
            public float z0;
            public float z1;
        }
    }
}
