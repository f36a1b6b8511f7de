using System.Collections.Generic;
using UnityEngine;
using Swing;

namespace Swing.UnityPort
{
    /// <summary>
    /// The zoo's land: the frame it stands in along the city's coast, the fenced island's
    /// outline and shore, the grid of cells it covers, and the joint between its land and the city's.
    /// </summary>
    public static class SwingZooLand
    {
        const float U = 6.76f;

        public const string Name = "SWING CITY ZOO";

        /// <summary>Metres the zoo's grid runs eastward out from its street to the fence.</summary>
        public const float Reach = 290f;

        /// <summary>The island's south tip, metres north of its street.</summary>
        public const float SouthV = -165f;

        const float LeastNorth = 120f, MostNorth = 150f, CornerR = 46f, Cell = 0.5f;

        /// <summary>How far, in metres, the seam and its west edge are searched for the city's land.</summary>
        const float SeamMost = 300f;

        public static bool Ready => Site().ok;
        public static bool Built { get; private set; }

        /// <summary>South-west corner (Unity world).</summary>
        public static Vector3 Origin { get { var s = Site(); return new Vector3(s.xC, 0f, s.zA); } }
        /// <summary>Metres north of south across the zoo.</summary>
        public static float NorthV => Site().vN;

        public static Vector3 W(float u, float y, float v) { var o = Origin; return new Vector3(o.x + u, y, o.z + v); }
        public static Vector2 L(Vector3 w) { var o = Origin; return new Vector2(w.x - o.x, w.z - o.z); }

        /// <summary>The joint's east foot at local v (metres along the avenue), relative to the frame.</summary>
        public static float CoastU(float v)
        {
            var s = Site();
            float wz = s.zA + v;
            for (int i = 0; i + 1 < _joint.Length; i++)
            {
                var a = _joint[i]; var b = _joint[i + 1];
                if ((wz >= a.y && wz <= b.y) || (wz <= a.y && wz >= b.y))
                    return Mathf.Lerp(a.x, b.x, Mathf.Abs(b.y - a.y) < 0.0001f ? 0f : (wz - a.y) / (b.y - a.y)) - s.xC;
            }
            return SwingShoreline.EastEdge(wz * U) / U - s.xC;
        }

        /// <summary>The zoo's paved footprint outline.</summary>
        public static Vector2[] Outline { get { Site(); return _outline; } }
        /// <summary>The island's shore line.</summary>
        public static Vector2[] Shore { get { Site(); return _shore; } }

        // -- The one street, the country it covers, and the frame it stands in --

        static SiteFrame _s;
        static int _for = -1;
        static bool _measuring;
        static Vector2[] _joint = new Vector2[0], _shore = new Vector2[0], _outline = new Vector2[0];
        static Vector2 _min, _max;
        static int _rw, _rh;
        static byte[] _kind = new byte[0];
        public const byte None = 0, Green = 1, Paved = 2, Plaza = 3;

        struct SiteFrame { public bool ok; public float xC /*street along the shore*/, zA /*its shore-side face*/, vN /*metres north of south*/; public int gz; }

        /// <summary>
        /// The frame for the current coast, measured and laid again whenever the shoreline's version changes.
        /// </summary>
        static SiteFrame Site()
        {
            // The version check caches the frame until the coast changes; _measuring makes a
            // re-entrant call from inside Lay (through SwingZooPlan.Stamp or the land queries)
            // return the frame being built instead of recursing.
            if (_for == SwingShoreline.Version || _measuring) return _s;
            _measuring = true;
            try
            {
                // The version is recorded before measuring, so a failed measure is not retried
                // until the coast's version changes again.
                _for = SwingShoreline.Version;
                _s = Measure();
                // Any new frame invalidates the built scene; Begin sets Built again once the zoo
                // is rebuilt.
                Built = false;
                if (_s.ok) Lay();
                else
                {
                    var empty = new Vector2[0];
                    _outline = empty; _shore = empty; _joint = empty;
                    _kind = new byte[0];
                    _rw = _rh = 0;
                }
                if (_s.ok)
                    Debug.Log($"[SWING] zoo · the land: the avenue at z {_s.zA:0}, frame x {_s.xC:0}, {Reach:0} m out to x {_s.xC + Reach:0}, "
                        + $"z {_s.zA + SouthV:0}..{_s.zA + _s.vN:0}; the joint {_joint.Length} coast points, the shore {_shore.Length}");
                else if (SwingShoreline.Ready)
                    Debug.LogWarning("[SWING] zoo · this coast has no place for the zoo");
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
                // On any failure the frame reads as not ok and every array is emptied, so the
                // queries answer None or false instead of reading half-laid state.
                _s = default(SiteFrame);
                var empty = new Vector2[0];
                _outline = empty; _shore = empty; _joint = empty;
                _kind = new byte[0];
                _rw = _rh = 0;
            }
            finally { _measuring = false; }
            return _s;
        }

        /// <summary>
        /// The street whose face anchors the frame: walking south from the shore, the first street
        /// that leaves LeastNorth of room below the corner and whose footprint has no notch opening
        /// into it (first sweep only) and no islet nearby.
        /// </summary>
        static SiteFrame Measure()
        {
            var ret = new SiteFrame();
            if (!SwingShoreline.Ready) return ret;

            // The city's Z pitch is converted into zoo metres by dividing by U; all local geometry
            // is in these units, and source-grid values are divided by U on entry.
            float pitch = SwingCityBoxes.CellZ / U;
            float shoreZv = SwingOcean.ShoreZ / U;
            float cornerZ = CornerZ();
            var notches = SwingShoreline.Notches();

            for (int sweep = 0; sweep < 2 && !ret.ok; sweep++)
            for (int gz = Mathf.FloorToInt(shoreZv / pitch - 0.5f); gz >= 1; gz--)
            {
                float face = (gz + 0.5f) * pitch;
                float north = cornerZ - face;
                // A street closer than LeastNorth to the corner leaves too little room north of
                // its face.
                if (north < LeastNorth) continue;

                // Two metres are held back from the corner and the depth is capped at MostNorth;
                // with 160 m of room, for instance, north becomes min(150, 158) = 150.
                north = Mathf.Min(MostNorth, north - 2f);
                float s0 = face + SouthV, n0 = face + north;

                float xC = float.MinValue;
                // The frame's west line takes the eastmost coast edge sampled every 4 m across the
                // footprint, so no part of the coast lies east of xC in that span.
                for (float v = s0; v <= n0; v += 4f) xC = Mathf.Max(xC, SwingShoreline.EastEdge(v * U) / U);

                bool fits = true;
                // The second sweep only runs when the first found nothing, and it drops the notch
                // test, so a coast whose every street has a notch still gets a site.
                if (sweep == 0) // a notch opening into the footprint rules the street out
                    foreach (var n in notches)
                        if (n.Item2.x > 0.5f && n.Item1.y / U > s0 - 60f && n.Item1.y / U < n0 + 20f) { fits = false; break; }
                if (fits && IslandNear(xC, s0, n0)) fits = false;
                if (!fits) continue;

                ret.ok = true; ret.xC = xC; ret.zA = face; ret.vN = north; ret.gz = gz;
                break;
            }
            return ret;
        }

        /// <summary>
        /// The northernmost z, walking south from the shore, where the city's land reaches to a
        /// metre inside the coast's east edge.
        /// </summary>
        static float CornerZ()
        {
            // Steps one metre at a time from the shore southward; returns 0 when no row of city
            // land touches the east edge.
            for (float ao = SwingOcean.ShoreZ / U; ao > 0f; ao--)
            {
                if (SwingShoreline.IsCityLand((SwingShoreline.EastEdge(ao * U) / U - 1f) * U, ao * U)) return ao;
            }
            return 0f;
        }

        /// <summary>Any dam or rock islet disc this zoo's footprint comes near.</summary>
        static bool IslandNear(float xC, float zS, float zN)
        {
            // The box reaches LeastNorth west of the frame as well as Reach east of it, and the 50
            // m margin below keeps islets clear of both sides.
            var box = Rect.MinMaxRect(xC - LeastNorth, zS, xC + Reach, zN);
            bool near(Vector2 c, float r)
            {
                float dx = Mathf.Max(box.xMin - c.x, 0f, c.x - box.xMax), dz = Mathf.Max(box.yMin - c.y, 0f, c.y - box.yMax);
                return dx * dx + dz * dz < (r + 50f) * (r + 50f);
            }
            if (SwingDam.IslandCircle(out var dam, out float damR) && near(dam, damR)) return true;
            if (SwingRock.IslandCircle(out var rock, out float rockR) && near(rock, rockR)) return true;
            return false;
        }

        /// <summary>
        /// Lays the joint, the shore, the outline, and the grid of cells the zoo covers.
        /// </summary>
        static void Lay()
        {
            float za = _s.zA + SouthV, zb = _s.zA + _s.vN;

            // the joint: the stretch of the east coast between the frame's south and north lines
            var poly = SwingShoreline.BoundaryPolygon(512);
            var jointPts = new List<Vector2>(16);
            int n = poly.Length;
            // Indices wrap in both directions, so i + 1 past the end and negative indices still
            // land on the polygon.
            bool East(int i) { var d = poly[((i % n) + n) % n] / U; return d.x > SwingOcean.ShoreX / U * 0.5f && Mathf.Abs(d.x - SwingShoreline.EastEdge(d.y * U) / U) < 2f; }
            Vector2 P(int i) => poly[((i % n) + n) % n] / U;
            for (int i = 0; i < n; i++)
            {
                var a = P(i); var b = P(i + 1);
                if (!East(i) && !East(i + 1)) continue;
                // The polygon is assumed to run northward along the east coast here: the joint
                // starts where a segment crosses the south line, and the loop stops at the first
                // crossing of the north line.
                if (a.y < za && b.y >= za) jointPts.Add(Vector2.Lerp(a, b, (za - a.y) / Mathf.Max(0.0001f, b.y - a.y)));
                if (b.y > za && b.y < zb && East(i + 1)) jointPts.Add(b);
                if (a.y <= zb && b.y > zb) { jointPts.Add(Vector2.Lerp(a, b, (zb - a.y) / Mathf.Max(0.0001f, b.y - a.y))); break; }
            }
            _joint = jointPts.ToArray();
            // The joint must hold at least one point here; _joint[0] throws when the coast
            // crossing is not found, and the catch in Site then empties the layer.
            var jS = _joint[0]; var jN = _joint[_joint.Length - 1];
            float xe = _s.xC + Reach;

            var raw = new List<Vector2>(256);
            // Segments are cut into pieces of at most 4 m, without the end point, so consecutive
            // lines share a corner without doubling it.
            void Line(Vector2 a, Vector2 b) { int k = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / 4f)); for (int i = 0; i < k; i++) raw.Add(Vector2.Lerp(a, b, i / (float)k)); }
            void Arc(Vector2 c, float a0, float a1) { int k = Mathf.CeilToInt(Mathf.Abs(a1 - a0) * CornerR / 4f); for (int i = 0; i < k; i++) { float a = Mathf.Lerp(a0, a1, i / (float)k); raw.Add(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * CornerR); } }
            Line(jS, new Vector2(xe - CornerR, jS.y));
            // Rounded corners of radius CornerR; each arc is sampled every 4 m of arc length,
            // about 18 points for a quarter circle of 46 m.
            Arc(new Vector2(xe - CornerR, jS.y + CornerR), -Mathf.PI / 2f, 0f);
            Line(new Vector2(xe, jS.y + CornerR), new Vector2(xe, jN.y - CornerR));
            Arc(new Vector2(xe - CornerR, jN.y - CornerR), 0f, Mathf.PI / 2f);
            Line(new Vector2(xe - CornerR, jN.y), jN);
            // The last point is added by hand because Line and Arc leave out their end points.
            raw.Add(jN);

            // a gently wavy shore, seeded from the coast's version and the frame
            var rng = new SwingSeededRng((uint)(SwingShoreline.Version * 7919 + Mathf.RoundToInt(_s.zA * 13f) ^ 2099729));
            float ph1 = rng.Next01() * 6.283f, ph2 = rng.Next01() * 6.283f;
            float total = 0f; for (int i = 1; i < raw.Count; i++) total += Vector2.Distance(raw[i - 1], raw[i]);
            var shore = new Vector2[raw.Count];
            float acc = 0f;
            for (int i = 0; i < raw.Count; i++)
            {
                if (i > 0) acc += Vector2.Distance(raw[i - 1], raw[i]);
                var tan = raw[Mathf.Min(i + 1, raw.Count - 1)] - raw[Mathf.Max(i - 1, 0)];
                var nrm = tan.sqrMagnitude > 1e-6f ? new Vector2(tan.y, -tan.x).normalized : Vector2.zero;
                // The wave amplitude fades to zero over the first and last 24 m of the shore,
                // squared for a softer start, so both ends stay on the joint.
                float amp = Mathf.Clamp01(Mathf.Min(acc, total - acc) / 24f); amp *= amp;
                float disp = (1.8f * Mathf.Sin(acc / 97f * 6.283f + ph1) + 1.1f * Mathf.Sin(acc / 41f * 6.283f + ph2)) * amp;
                shore[i] = raw[i] + nrm * disp;
            }
            _shore = shore;

            var paved = new List<Vector2>(_shore.Length + _joint.Length);
            paved.AddRange(_shore);
            // The joint's inner points are walked back from north to south to close the outline;
            // its two ends already sit in the shore.
            for (int i = _joint.Length - 2; i >= 1; i--) paved.Add(_joint[i]);
            _outline = paved.ToArray();

            // the layer the city reads
            _min = new Vector2(float.MaxValue, float.MaxValue); _max = new Vector2(float.MinValue, float.MinValue);
            foreach (var p in _outline) { _min = Vector2.Min(_min, p); _max = Vector2.Max(_max, p); }
            _min -= Vector2.one; _max += Vector2.one;
            // The grid is widened west to the city's land so the Seam pass below has cells to
            // fill.
            _min.x = Mathf.Min(_min.x - 1f, SeamWest(jS.y, jN.y) - 1f); // the city's land may lie further west than the outline
            _rw = Mathf.CeilToInt((_max.x - _min.x) / Cell);
            _rh = Mathf.CeilToInt((_max.y - _min.y) / Cell);
            _kind = new byte[_rw * _rh];
            var xs = new List<float>(16);
            for (int r = 0; r < _rh; r++)
            {
                float z = _min.y + (r + 0.5f) * Cell;
                xs.Clear();
                for (int i = 0, j = _outline.Length - 1; i < _outline.Length; j = i++)
                {
                    var a = _outline[i]; var b = _outline[j];
                    // Each outline edge crossing the row's centre line adds one x; pairs of sorted
                    // crossings bound the inside runs (even-odd rule).
                    if ((a.y > z) != (b.y > z)) xs.Add(a.x + (z - a.y) / (b.y - a.y) * (b.x - a.x));
                }
                xs.Sort();
                for (int s = 0; s + 1 < xs.Count; s += 2)
                {
                    // Only cells whose centres lie inside a run are marked, which is where the
                    // half-cell offset comes from.
                    int c0 = Mathf.Max(0, Mathf.CeilToInt((xs[s] - _min.x) / Cell - 0.5f));
                    int c1 = Mathf.Min(_rw - 1, Mathf.FloorToInt((xs[s + 1] - _min.x) / Cell - 0.5f));
                    for (int c = c0; c <= c1; c++) _kind[r * _rw + c] = Green;
                }
            }
            // close the gap between the zoo's cells and the city's land
            Seam(jS.y, jN.y);
            SwingZooPlan.Stamp();
        }

        /// <summary>
        /// The west-most x the city's land runs to across the zoo lot.
        /// </summary>
        static float SeamWest(float zA, float zB)
        {
            float lo = Mathf.Min(zA, zB), hi = Mathf.Max(zA, zB), best = _min.x;
            for (float v = lo; v <= hi; v += Cell)
            {
                float u = _min.x;
                // Walks west one metre at a time, at most SeamMost metres, until it reaches city
                // land.
                for (float s = 0f; s < SeamMost && !SwingShoreline.IsCityLand(u * U, v * U); u--, s++) { }
                best = Mathf.Min(best, u);
            }
            return best;
        }

        /// <summary>Fills the cells west of the zoo's land up to the city's land, row by row.</summary>
        static void Seam(float zA, float zB)
        {
            float lo = Mathf.Min(zA, zB), hi = Mathf.Max(zA, zB);
            int maxCells = Mathf.CeilToInt(SeamMost / Cell);
            int cells = 0, rows = 0, widest = 0;
            for (int r = 0; r < _rh; r++)
            {
                float wz = _min.y + (r + 0.5f) * Cell;
                if (wz < lo || wz > hi) continue;
                int c0 = -1;
                for (int c = 0; c < _rw; c++) if (_kind[r * _rw + c] != None) { c0 = c; break; }
                // A row whose land starts at column 0, or that has no land, has nothing west of it
                // to fill.
                if (c0 <= 0) continue; // nothing west of it to blend with
                int run = 0;
                for (int c = c0 - 1; c >= 0 && run < maxCells; c--, run++)
                {
                    // The cell's east edge is tested, so filling stops at the first cell touching
                    // city land.
                    if (SwingShoreline.IsCityLand((_min.x + (c + 1) * Cell) * U, wz * U)) break;
                    _kind[r * _rw + c] = Green;
                }
                if (run > 0) { rows++; cells += run; widest = Mathf.Max(widest, run); }
            }
            if (rows > 0)
                Debug.Log($"[SWING] zoo land · the joint's seam closed: {rows} rows, {cells} cells, the widest {widest * Cell:0.0} m (neither the city's land nor the zoo's before)");
        }

        /// <summary>Stamps one rectangle into the layer, over cells the zoo already covers.</summary>
        internal static void StampRect(float x0, float z0, float x1, float z1, byte kind)
        {
            int c0 = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(x0, x1) - _min.x) / Cell));
            int c1 = Mathf.Min(_rw - 1, Mathf.FloorToInt((Mathf.Max(x0, x1) - _min.x) / Cell));
            int r0 = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(z0, z1) - _min.y) / Cell));
            int r1 = Mathf.Min(_rh - 1, Mathf.FloorToInt((Mathf.Max(z0, z1) - _min.y) / Cell));
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++) { int i = r * _rw + c; if (_kind[i] != None) _kind[i] = kind; }
        }

        /// <summary>Stamps a capsule of the given half-width along a->b into the layer.</summary>
        internal static void StampLine(Vector2 a, Vector2 b, float half, byte kind)
        {
            var lo = Vector2.Min(a, b) - Vector2.one * half; var hi = Vector2.Max(a, b) + Vector2.one * half;
            int c0 = Mathf.Max(0, Mathf.FloorToInt((lo.x - _min.x) / Cell)), c1 = Mathf.Min(_rw - 1, Mathf.FloorToInt((hi.x - _min.x) / Cell));
            int r0 = Mathf.Max(0, Mathf.FloorToInt((lo.y - _min.y) / Cell)), r1 = Mathf.Min(_rh - 1, Mathf.FloorToInt((hi.y - _min.y) / Cell));
            var d = b - a; float d2 = Mathf.Max(1e-6f, d.sqrMagnitude);
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                {
                    int i = r * _rw + c; if (_kind[i] == None) continue;
                    var p = new Vector2(_min.x + (c + 0.5f) * Cell, _min.y + (r + 0.5f) * Cell);
                    float t = Mathf.Clamp01(Vector2.Dot(p - a, d) / d2);
                    if ((a + d * t - p).sqrMagnitude <= half * half) _kind[i] = kind;
                }
        }

        public static byte KindAt(float x, float z)
        {
            // Out of the box, or before any grid has been laid, everything reads as None.
            if (x < _min.x || z < _min.y || x >= _max.x || z >= _max.y || _rw == 0) return None;
            int c = (int)((x - _min.x) / Cell), r = (int)((z - _min.y) / Cell);
            if (c < 0 || r < 0 || c >= _rw || r >= _rh) return None;
            return _kind[r * _rw + c];
        }

        /// <summary>The lift paved cells get once the zoo is built.</summary>
        const float PavingMin = 0.032f;

        /// <summary>
        /// The height the paving is raised over a point: PavingMin on paved cells once the zoo is built, otherwise 0.
        /// </summary>
        public static float PavingLift(float x, float z) => Built && KindAt(x, z) == Paved ? PavingMin : 0f;

        public static bool Inside(Vector2 p)
        {
            Site();
            if (p.x < _min.x || p.y < _min.y || p.x > _max.x || p.y > _max.y) return false;
            bool ins = false;
            for (int i = 0, j = _outline.Length - 1; i < _outline.Length; j = i++)
            {
                var a = _outline[i]; var b = _outline[j];
                // Even-odd ray cast eastward; the bounds test above rejects points far outside
                // first.
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) ins = !ins;
            }
            return ins;
        }

        // -- The island entry the rest of the city reads --

        internal static SwingIslands.Island IslandEntry() => new SwingIslands.Island {
            name = Name,
            land = IsZoo, green = (x, z) => Site().ok ? KindAt(x / U, z / U) == Green : false,
            circle = Circle, bounds = () => { if (!Site().ok) return default(Rect); return Rect.MinMaxRect(_min.x, _min.y, _max.x, _max.y); },
            ground = SurfaceAt, shore = ShoreNear,
            built = () => Built,
            pin = () => SwingZooPlan.Gate,
            joined = true,
        };

        public static bool IsZoo(float xSource, float zSource) { if (!Site().ok) return false; return KindAt(xSource / U, zSource / U) != None; }

        /// <summary>The zoo's bounds as a disc: the centre of the box and half its diagonal.</summary>
        public static bool Circle(out Vector2 centre, out float radius)
        {
            centre = default; radius = 0f;
            if (!Site().ok) return false;
            centre = (_min + _max) * 0.5f;
            radius = (_max - _min).magnitude * 0.5f;
            return true;
        }

        /// <summary>
        /// The surface the zoo's own cells hold under a point, in source-grid metres: the city's
        /// sidewalk top on plaza cells, the pit floor where the plan has one.
        /// </summary>
        public static bool SurfaceAt(float xSource, float zSource, out float topSource)
        {
            topSource = 0f;
            // the cells follow the coast, so re-measure when it has changed
            if (_for != SwingShoreline.Version) Site();
            if (!_s.ok) return false;
            float u = xSource / U, v = zSource / U;
            if (u < _min.x || v < _min.y || u >= _max.x || v >= _max.y) return false;
            byte k = KindAt(u, v);
            if (k == None) return false;
            if (k == Plaza) { topSource = SwingCityBoxes.SidewalkTop; return true; }
            // Pit floors are looked up relative to the frame; without one the top stays 0.
            if (SwingZooPlan.PitFloorAt(u - _s.xC, v - _s.zA, out float floorY)) topSource = floorY * U;
            return true;
        }

        /// <summary>
        /// The nearest point along the zoo's shore, pushed 3 m out to the water side.
        /// </summary>
        public static bool ShoreNear(Vector3 from, out Vector3 at, out float distance)
        {
            at = default; distance = float.MaxValue;
            if (!Site().ok || _shore.Length < 2) return false;
            var a = new Vector2(from.x, from.z);
            Vector2 foot = default, dir = default;
            for (int i = 0; i + 1 < _shore.Length; i++)
            {
                var s0 = _shore[i]; var d = _shore[i + 1] - s0;
                float t = Mathf.Clamp01(Vector2.Dot(a - s0, d) / Mathf.Max(1e-6f, d.sqrMagnitude));
                var p = s0 + d * t; float dd = (p - a).sqrMagnitude;
                // The normal is the segment direction turned right, the water side for a shore that
                // runs east, north and then west.
                if (dd < distance) { distance = dd; foot = p; dir = d.sqrMagnitude > 1e-6f ? new Vector2(d.y, -d.x).normalized : Vector2.zero; }
            }
            distance = Mathf.Sqrt(distance);
            var pt = foot + dir * 3f;
            at = new Vector3(pt.x, 0.05f, pt.y);
            return true;
        }

        // -- the joint: the stretch of a segment that runs over the zoo's cells --

        public static bool JoinedRange(Vector2 aSource, Vector2 bSource, out float t0, out float t1)
        {
            t0 = 1f; t1 = 0f;
            if (!Site().ok) return false;
            var a = aSource / U; var b = bSource / U; var d = b - a; float len = d.magnitude;
            if (len < 0.001f) return false;
            if (Mathf.Max(a.x, b.x) < _min.x - 2f || Mathf.Min(a.x, b.x) > _max.x + 2f
             || Mathf.Max(a.y, b.y) < _min.y - 2f || Mathf.Min(a.y, b.y) > _max.y + 2f) return false;
            var normal = new Vector2(d.y, -d.x) / len;
            // The segment is sampled about every 1.5 m, at least 4 and at most 400 steps, probing
            // 1.5 m to its right side.
            int steps = Mathf.Clamp(Mathf.CeilToInt(len / 1.5f), 4, 400);
            for (int i = 0; i <= steps; i++)
            {
                float t = i / (float)steps;
                var p = a + d * t + normal * 1.5f;
                if (KindAt(p.x, p.y) != None) { t0 = Mathf.Min(t0, t); t1 = Mathf.Max(t1, t); }
            }
            if (t1 < t0) return false;
            // The range is widened half a step each way, and snapped to 0 or 1 when within that
            // margin of an end.
            float m = 0.5f / steps; t0 = t0 <= m ? 0f : t0 - m; t1 = t1 >= 1f - m ? 1f : t1 + m;
            return true;
        }

        /// <summary>
        /// True only when the whole segment, from end to end, runs over the zoo's cells.
        /// </summary>
        public static bool Joins(Vector2 aSource, Vector2 bSource) { return JoinedRange(aSource, bSource, out float t0, out float t1) && t0 <= 0f && t1 >= 1f; }

        public static bool Touches(Vector2 m, float r)
        {
            if (!Site().ok) return false;
            // Probes eight points on the circle 45 degrees apart, then the centre; land lying
            // wholly between the probes is missed.
            for (int k = 0; k < 8; k++) { float a = k * Mathf.PI * 0.25f; if (KindAt(m.x + Mathf.Cos(a) * r, m.y + Mathf.Sin(a) * r) != None) return true; }
            return KindAt(m.x, m.y) != None;
        }

        // -- The zoo in the scene --

        struct Polygon { public Vector2[] poly; public int n; public List<Vector2> raw; }

        public static Transform Root => _root;
        static Transform _root;

        public static void Begin(Transform parent, Material paving, List<Mesh> owned)
        {
            Built = false;
            // The previous zoo is destroyed before the site is checked, so a coast with no site
            // leaves no stale zoo.
            if (_root != null) Object.Destroy(_root.gameObject);
            _root = null;
            if (!Site().ok) return;

            var go = new GameObject("Swing City Zoo");
            go.transform.SetParent(parent, false);
            go.transform.position = Origin;
            _root = go.transform;

            float start = Time.realtimeSinceStartup;
            try { SwingZooBuild.Build(_root, paving, owned); }
            catch (System.Exception e) { Debug.LogException(e); }
            // Built is set even when Build throws, so paving lift applies to whatever was built.
            Built = true;
            Debug.Log($"[SWING] zoo · built in {(Time.realtimeSinceStartup - start) * 1000f:0} ms at {Origin:F0}");
        }

        /// <summary>
        /// The zoo's footprint as one ear-clipped surface at Y = 0, relative to the origin.
        /// </summary>
        internal static void GroundTriangles(List<Vector3> verts, List<int> tris)
        {
            var o = Origin;
            int n = _outline.Length, baseI = verts.Count;
            for (int i = 0; i < n; i++) verts.Add(new Vector3(_outline[i].x - o.x, 0f, _outline[i].y - o.z));

            float Cross(Vector2 a, Vector2 b, Vector2 c) => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
            var idx = new List<int>(n); for (int i = 0; i < n; i++) idx.Add(i);
            // The guard caps the work at n² passes; a pass that clips no ear ends the loop and
            // leaves the rest untriangulated.
            for (int guard = 0; idx.Count > 3 && guard++ < n * n; )
            {
                bool clipped = false;
                for (int k = 0; k < idx.Count; k++)
                {
                    int ip = idx[(k - 1 + idx.Count) % idx.Count], ic = idx[k], inx = idx[(k + 1) % idx.Count];
                    var prev = _outline[ip]; var cur = _outline[ic]; var next = _outline[inx];
                    // Assumes a counter-clockwise outline; corners turning the other way, or
                    // collinear ones, are not ears.
                    if (Cross(prev, cur, next) <= 1e-6f) continue; // reflex corner
                    bool ear = true;
                    for (int t = 0; t < idx.Count && ear; t++)
                    {
                        int it = idx[t];
                        if (it == ip || it == ic || it == inx) continue;
                        var p = _outline[it];
                        if (Cross(prev, cur, p) >= 0f && Cross(cur, next, p) >= 0f && Cross(next, prev, p) >= 0f) ear = false;
                    }
                    if (!ear) continue;
                    // The winding is reversed from the outline's so the triangles face up in
                    // Unity.
                    tris.Add(baseI + ip); tris.Add(baseI + inx); tris.Add(baseI + ic); // face up
                    idx.RemoveAt(k); clipped = true; break;
                }
                if (!clipped) break;
            }
            if (idx.Count == 3) { tris.Add(baseI + idx[0]); tris.Add(baseI + idx[2]); tris.Add(baseI + idx[1]); }
        }
    }
}
