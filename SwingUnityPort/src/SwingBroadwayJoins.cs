/*
 * Finds each junction row that Broadway's rotated strip crosses and caches it: its grid cell, its
 * centre and up to six legs, each with distances stacked from the centre out to a mouth. Pieces
 * turns that cache into layered world polygons (strip, roadbeds, zebra slats, stop bars, gutter
 * bands and edge lines) by building rectangles, clipping them to convex shapes and sampling the
 * asphalt test Road. Inside, InboundLeg, StopFrom and NearSideFoot read the same legs for coverage
 * and traffic queries. The cache is rebuilt lazily whenever SwingCityBoxes' cell size changes, so
 * every reader goes through Joins.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Solid geometry at every crossing Broadway runs through: the junction
    /// slab, the footway legs around it, their zebra and stop-bar paint and
    /// the kerb bands along their edges.
    /// </summary>
    public static class SwingBroadwayJoins
    {
        // ----- shared rotation -----

        public const float TimesX = 0f;
        /// <summary>
        /// TimesX and TimesZ are the world origin of Broadway's along/perp frame, and Angle is its
        /// rotation from +Z in radians. Gz0 and Gz1 are the grid rows that bound the strip's
        /// along-span in S0 and S1.
        /// </summary>
        public const float TimesZ = -950f;
        public const float Angle = 0.34f;
        /// <summary>
        /// Half is the strip's half width across its direction, in perp units.
        /// </summary>
        public const float Half = 70f;
        public const int Gz0 = -2;
        public const int Gz1 = -1;

        // ----- leg measurements -----

        public const float WalkInset = 1.5f;
        /// <summary>
        /// Leg distances are stacked from the gore outward by Finish, in this order: inset, walk,
        /// bar gap, bar, mouth gap.
        /// </summary>
        public const float WalkDepth = 11f;
        public const float Stripe = 4.5f;
        public const float BarGap = 2f;
        public const float BarDepth = 2.4f;
        public const float MouthGap = 1.2f;
        /// <summary>
        /// Gutter is the width of a kerb band and the margin that zebra slats keep from each leg
        /// edge.
        /// </summary>
        public const float Gutter = 3.5f;
        public const float EdgeInset = 1.2f;
        public const float EdgeWidth = 0.7f;

        // ----- piece layers -----

        public const int Strip = 1;
        /// <summary>
        /// These are layer tags that Pieces pairs with each polygon it emits.
        /// </summary>
        public const int Junction = 2;
        public const int Paint = 3;
        public const int EdgeLine = 4;
        public const int GutterBand = 5;

        /// <summary>
        /// Sin and Cos are recomputed from Angle on every read.
        /// </summary>
        public static float Sin
        {
            get { return Mathf.Sin(Angle); }
        }

        public static float Cos
        {
            get { return Mathf.Cos(Angle); }
        }

        /// <summary>
        /// Dir is the unit along-axis. Normal is perpendicular to it, because Dir·Normal = sin·cos
        /// − cos·sin = 0, so AlongOf, PerpOf and At form an exact change of frame and its inverse.
        /// </summary>
        public static Vector2 Dir
        {
            get { return new Vector2(Sin, Cos); }
        }

        public static Vector2 Normal
        {
            get { return new Vector2(Cos, -Sin); }
        }

        private static Vector2 Times
        {
            get { return new Vector2(TimesX, TimesZ); }
        }

        /// Along-coordinates where the strip starts and ends.
        public static float S0
        {
            // A point on the centreline has world z = TimesZ + along·Cos, so along = (z −
            // TimesZ)/Cos. S0 is the along value at z = (Gz0 − 0.5)·CellZ, the same z that Build
            // uses as the centre of row Gz0 − 1.
            get { return ((Gz0 - 0.5f) * SwingCityBoxes.CellZ - TimesZ) / Cos; }
        }

        public static float S1
        {
            // S1 is the along value at z = (Gz1 + 0.5)·CellZ, the centre z of row Gz1. Both values
            // change with the cell size.
            get { return ((Gz1 + 0.5f) * SwingCityBoxes.CellZ - TimesZ) / Cos; }
        }

        public static float AlongOf(Vector2 p)
        {
            // This projects onto Dir relative to the frame origin, so AlongOf(At(a, w)) returns a.
            return Vector2.Dot(p - Times, Dir);
        }

        public static float PerpOf(Vector2 p)
        {
            return Vector2.Dot(p - Times, Normal);
        }

        /// <summary>
        /// At is the inverse of AlongOf and PerpOf. The public At(int, int) overload below is a
        /// junction lookup, not this.
        /// </summary>
        private static Vector2 At(float along, float perp)
        {
            return Times + Dir * along + Normal * perp;
        }

        /// <summary>
        /// This cache is filled only by Build. Readers reach it through Joins, which rebuilds it
        /// first when needed.
        /// </summary>
        private static readonly List<Join> _joins = new List<Join>(3);

        /// <summary>
        /// These hold the cell size the cache was built with. Joins compares them to detect a
        /// change.
        /// </summary>
        private static float _keyX;
        private static float _keyZ;

        public sealed class Join
        {
            /// <summary>
            /// gx and gz give the junction's grid cell. centre is that cell's centre, and along is
            /// the centre's along coordinate.
            /// </summary>
            public int gx;
            public int gz;
            public Vector2 centre;
            public float along;
            /// <summary>
            /// This holds up to four square legs in N, S, E, W order, then up to two diagonal legs.
            /// </summary>
            public readonly List<Leg> legs = new List<Leg>(6);
        }

        /// One arm. `diagonal` legs follow Broadway itself and are cut where
        /// they meet a crossing road; the other four are square with one.
        public struct Leg
        {
            public bool diagonal;
            /// <summary>
            /// alongZ means the leg runs along world Z. side is +1 or −1 and gives the direction
            /// away from the centre along the leg's axis. For diagonal legs, side is the direction
            /// along Dir.
            /// </summary>
            public bool alongZ;
            public float side;
            /// <summary>
            /// half is the leg's half width across. gore is the distance from the centre to where
            /// the leg's own surface starts.
            /// </summary>
            public float half;
            public float gore;
            /// <summary>
            /// walk0 through mouth are distances from the centre along the leg, and Finish derives
            /// them all from gore.
            /// </summary>
            public float walk0; public float walk1;
            public float bar0; public float bar1;
            public float mouth;
            /// <summary>
            /// box stays true when Broadway's strip does not overlap this arm.
            /// </summary>
            public bool box;
        }

        public static IReadOnlyList<Join> Joins
        {
            get
            {
                // A build runs on first use, and again when CellX or CellZ no longer approximately
                // equals the cached key.
                if (_joins.Count == 0
                 || !Mathf.Approximately(_keyX, SwingCityBoxes.CellX)
                 || !Mathf.Approximately(_keyZ, SwingCityBoxes.CellZ))
                {
                    Build();
                }
                return _joins;
            }
        }

        // ----- shape-preserving footway -----

        /// Broadway's strip as a world quad between S0 and S1.
        public static List<Vector2> StripPoly()
        {
            var p = new List<Vector2>();
            // The four corners go −Half→+Half across and S0→S1 along, one quad for the whole
            // strip.
            p.Add(At(S0, -Half));
            p.Add(At(S1, -Half));
            p.Add(At(S1, Half));
            p.Add(At(S0, Half));
            return p;
        }

        private static List<Vector2> Rect(float x0, float z0, float x1, float z1)
        {
            // The corners run counter-clockwise in x/z when x0 < x1 and z0 < z1, so Area is
            // positive.
            return new List<Vector2>
            {
                new Vector2(x0, z0), new Vector2(x1, z0),
                new Vector2(x1, z1), new Vector2(x0, z1)
            };
        }

        /// Sutherland-Hodgman. Keeps where n.p >= o; for convex input the
        /// result is convex.
        public static List<Vector2> ClipHalf(List<Vector2> poly, Vector2 n, float o)
        {
            // Each edge a→b adds a if a is kept, plus the crossing point if the edge changes side.
            // With da = 2 and db = −2, the factor is 2/4, which gives the midpoint.
            var outp = new List<Vector2>(poly.Count + 2);
            for (int i = 0; i < poly.Count; i++)
            {
                Vector2 a = poly[i];
                Vector2 b = poly[(i + 1) % poly.Count];
                float da = Vector2.Dot(a, n) - o;
                float db = Vector2.Dot(b, n) - o;
                if (da >= 0f) { outp.Add(a); }
                if ((da >= 0f) != (db >= 0f))
                {
                    // LerpUnclamped with t = da/(da − db) lands where the signed distance is zero.
                    // The sides differ here, so the denominator is never zero.
                    outp.Add(Vector2.LerpUnclamped(a, b, da / (da - db)));
                }
            }
            return outp;
        }

        /// <summary>
        /// This uses the shoelace formula and returns a signed area. The unit square (0,0), (1,0),
        /// (1,1), (0,1) gives +1, and the reverse winding gives −1.
        /// </summary>
        public static float Area(List<Vector2> p)
        {
            float a = 0f;
            for (int i = 0; i < p.Count; i++)
            {
                Vector2 q = p[i];
                Vector2 r = p[(i + 1) % p.Count];
                a += q.x * r.y - r.x * q.y;
            }
            return a * 0.5f;
        }

        /// Clip `poly` against the convex `by` -- the intersection by
        /// successive half-planes, any winding.
        public static List<Vector2> ClipConvex(List<Vector2> poly, List<Vector2> by)
        {
            // The sign of by's area fixes its winding, so each edge's normal points inward
            // whichever way by is wound.
            float sg = Area(by) >= 0f ? 1f : -1f;
            List<Vector2> q = poly;
            // The loop stops early once fewer than three points remain, because the intersection
            // is then empty.
            for (int e = 0; e < by.Count && q.Count >= 3; e++)
            {
                Vector2 p0 = by[e];
                Vector2 qq = by[(e + 1) % by.Count] - p0;
                // This is the left normal, flipped for clockwise input. For edge (0,0)→(1,0) of a
                // counter-clockwise square, n = (0,1), which keeps y ≥ 0.
                Vector2 n = new Vector2(-qq.y, qq.x) * sg;
                q = ClipHalf(q, n, Vector2.Dot(n, p0));
            }
            return q;
        }

        private static void Build()
        {
            // The key is stored before building, so Joins does not rebuild again for the same cell
            // size.
            _joins.Clear();
            _keyX = SwingCityBoxes.CellX;
            _keyZ = SwingCityBoxes.CellZ;
            float cx = SwingCityBoxes.CellX, cz = SwingCityBoxes.CellZ;
            float hwV = SwingRoads.HalfWidth(alongZ: true);
            float hwH = SwingRoads.HalfWidth(alongZ: false);

            var strip = StripPoly();
            float s0 = S0, s1 = S1;

            // Rows run from Gz0 − 1 to Gz1, which are the rows whose centre z lies inside or at
            // the ends of the strip.
            for (int gz = Gz0 - 1; gz <= Gz1; gz++)
            {
                float czz = (gz + 0.5f) * cz;
                // t is the centreline's along value at this row's centre z. Its x is TimesX +
                // t·Sin, and gx picks the cell whose centre is nearest. If x/cx = 3.2,
                // RoundToInt(2.7) = 3 and the centre lies at 3.5·cx.
                float t = (czz - TimesZ) / Cos;
                int gx = Mathf.RoundToInt(((TimesX + t * Sin) / cx) - 0.5f);

                var j = new Join();
                j.gx = gx; j.gz = gz;
                j.centre = new Vector2((gx + 0.5f) * cx, czz);
                j.along = AlongOf(j.centre);
                Vector2 bc = j.centre;

                // the box and its four arms as world quads
                var box = Rect(bc.x - hwV, bc.y - hwH, bc.x + hwV, bc.y + hwH);
                // Each arm runs from the box edge to the next junction's box edge, one full cell
                // away. The order N, S, E, W matches the leg loop below.
                var arms = new[]
                {
                    Rect(bc.x - hwV, bc.y + hwH, bc.x + hwV, bc.y + cz - hwH),   // N
                    Rect(bc.x - hwV, bc.y - cz + hwH, bc.x + hwV, bc.y - hwH),   // S
                    Rect(bc.x + hwV, bc.y - hwH, bc.x + cx - hwV, bc.y + hwH),   // E
                    Rect(bc.x - cx + hwV, bc.y - hwH, bc.x - hwV, bc.y + hwH),   // W
                };
                // the along-span of the strip over the box and its arms
                float aLo = float.PositiveInfinity, aHi = float.NegativeInfinity;
                // Span widens [aLo, aHi] to the along coordinates of every corner of a clipped
                // polygon. It stays infinite if nothing overlaps.
                void Span(List<Vector2> poly)
                {
                    for (int i = 0; i < poly.Count; i++)
                    {
                        float a = AlongOf(poly[i]);
                        if (a < aLo) { aLo = a; }
                        if (a > aHi) { aHi = a; }
                    }
                }

                // the strip clipped to the box
                var core = ClipConvex(strip, box);
                // The 1 m² area threshold ignores sliver overlaps with the box.
                if (core.Count >= 3 && Mathf.Abs(Area(core)) > 1f) { Span(core); }

                for (int a = 0; a < 4; a++)

                {
                    // a = 0, 1 give the along-Z legs N (+1) and S (−1). a = 2, 3 give E (+1) and W
                    // (−1). A leg's half width is the half width of its own road, and its starting
                    // gore is the crossing road's half width.
                    bool alongZ = a < 2;
                    float side = (a % 2 == 0) ? 1f : -1f;
                    float halfA = alongZ ? hwV : hwH;
                    float goreA = alongZ ? hwH : hwV;
                    var leg = new Leg
                    {
                        alongZ = alongZ, side = side,
                        half = halfA, gore = goreA, box = true
                    };

                    // the strip clipped to THIS arm pushes the leg's gore out
                    // past the part of Broadway it covers.
                    var c = ClipConvex(strip, arms[a]);
                    if (c.Count >= 3 && Mathf.Abs(Area(c)) > 1f)
                    {
                        Span(c);
                        for (int i = 0; i < c.Count; i++)
                        {
                            // across is each clipped point's coordinate on the leg's axis. Its
                            // signed distance from the centre, taken toward side, can only raise
                            // the gore, so the leg begins beyond the strip.
                            float across = alongZ ? c[i].y : c[i].x;
                            leg.gore = Mathf.Max(leg.gore,
                                side * (across - (alongZ ? bc.y : bc.x)));
                        }
                        leg.box = false;
                    }
                    Finish(ref leg);
                    j.legs.Add(leg);
                }

                // A row whose box and arms never touch the strip is dropped entirely, square legs
                // included.
                if (!float.IsInfinity(aLo))
                {
                    // A diagonal leg survives only where Broadway continues
                    // far enough past the junction.
                    if (s1 - aHi > 19.1f)
                    {
                        // A diagonal gore is measured along Dir from the junction centre to the
                        // far end of the covered span.
                        var leg = new Leg { diagonal = true, side = 1f,
                                            half = Half, gore = aHi - j.along };
                        Finish(ref leg); j.legs.Add(leg);
                    }
                    if (aLo - s0 > 19.1f)
                    {
                        var leg = new Leg { diagonal = true, side = -1f,
                                            half = Half, gore = j.along - aLo };
                        Finish(ref leg); j.legs.Add(leg);
                    }
                    _joins.Add(j);
                }
            }
        }

        private static void Finish(ref Leg l)
        {
            // Worked example: gore 10 gives walk0 11.5, walk1 22.5, bar0 24.5, bar1 26.9 and mouth
            // 28.1.
            l.walk0 = l.gore + WalkInset;
            l.walk1 = l.walk0 + WalkDepth;
            l.bar0 = l.walk1 + BarGap;
            l.bar1 = l.bar0 + BarDepth;
            l.mouth = l.bar1 + MouthGap;
        }

        // ----- the join as points -----

        /// World point at distance `d` along a leg and offset `w` across it.
        private static Vector2 LegPoint(Join J, Leg l, float d, float w)
        {
            // Diagonal legs measure d along Dir from J.along and w as perp. Square legs offset the
            // centre by d along their axis toward side and by w across it.
            if (l.diagonal)
            {
                return At(J.along + l.side * d, w);
            }
            return l.alongZ
                ? new Vector2(J.centre.x + w, J.centre.y + l.side * d)
                : new Vector2(J.centre.x + l.side * d, J.centre.y + w);
        }

        /// <summary>
        /// The corners run d0→d1 at w0, then back at w1, forming the rectangle between those bounds
        /// in leg space.
        /// </summary>
        private static List<Vector2> LegQuad(Join J, Leg l,
                                             float d0, float d1, float w0, float w1)
        {
            return new List<Vector2>
            {
                LegPoint(J, l, d0, w0), LegPoint(J, l, d1, w0),
                LegPoint(J, l, d1, w1), LegPoint(J, l, d0, w1)
            };
        }

        // ----- pieces, shared by the meshes and the head-on view -----

        /// The side a driver coming INTO the junction sits on along this leg.
        /// Along the diagonal that is -side; across, it follows the road's
        /// lane side.
        public static float InboundSide(Leg l)
        {
            // Across a square leg the result is the sign of LaneSide times −side. The stop bar in
            // Pieces is drawn on the positive w half when this value is positive.
            return l.diagonal ? -l.side : SwingRoads.LaneSide(l.alongZ) * -l.side;
        }

        /// Asphalt connectivity: the grid roads plus Broadway's strip.
        private static bool Road(Vector2 p)
        {
            // A point is asphalt if it lies within a half width of the centre line that
            // SwingRoads.CentreLine gives for its x or z, or inside the strip between S0 and S1.
            float qx0 = SwingRoads.CentreLine(true, p.x);
            float qz0 = SwingRoads.CentreLine(false, p.y);
            if (Mathf.Abs(p.x - qx0) <= SwingRoads.HalfWidth(true)
             || Mathf.Abs(p.y - qz0) <= SwingRoads.HalfWidth(false))
            {
                return true;
            }
            float a0 = AlongOf(p);
            return Mathf.Abs(PerpOf(p)) <= Half && a0 >= S0 && a0 <= S1;
        }

        public static void Pieces(List<(List<Vector2> poly, int layer)> into)
        {
            // The whole strip is emitted once, before any junction pieces.
            into.Add((StripPoly(), Strip));
            var list = Joins;
            float hwV = SwingRoads.HalfWidth(alongZ: true);
            float hwH = SwingRoads.HalfWidth(alongZ: false);
            for (int j = 0; j < list.Count; j++)
            {
                var J = list[j];
                Vector2 b = J.centre;
                // the junction box itself
                into.Add((Rect(b.x - hwV, b.y - hwH, b.x + hwV, b.y + hwH),
                          Junction));

                // Diagonal legs bound Broadway's junction span at their
                // mouths; square legs get their roadbed out to the mouth.
                float d0 = S0, d1 = S1;
                for (int l = 0; l < J.legs.Count; l++)
                {
                    var t = J.legs[l];
                    if (t.diagonal)
                    {
                        if (t.side > 0f) { d1 = J.along + t.mouth; }
                        else             { d0 = J.along - t.mouth; }
                        continue;
                    }

                    // The roadbed starts 0.01 inside the box edge so that it overlaps the box with
                    // no seam, and it runs out to the mouth.
                    float ext = t.alongZ ? hwH : hwV;
                    into.Add((LegQuad(J, t, ext - 0.01f, t.mouth, -t.half, t.half),
                              Junction));
                }
                // Broadway's strip between the two diagonal mouths.
                var clip = StripPoly();
                // Because Dir·p ≥ d0 + Dir·Times exactly when AlongOf(p) ≥ d0, these two cuts keep
                // the strip between along values d0 and d1.
                float a = Vector2.Dot(Times, Dir);
                clip = ClipHalf(clip,  Dir, d0 + a);
                clip = ClipHalf(clip, -Dir, -(d1 + a));
                if (clip.Count >= 3) { into.Add((clip, Junction)); }

                // Kerb bands along each square leg and along the diagonal.
                for (int l = 0; l < J.legs.Count; l++)
                {
                    var t = J.legs[l];
                    // Square legs are sampled from the box edge to the mouth as corner runs. The
                    // diagonal is sampled once over the whole [d0, d1] span, with distances
                    // relative to J.along.
                    if (!t.diagonal) { KerbRun(J, t, t.alongZ ? hwH : hwV, t.mouth, true, into); }
                }
                KerbRun(J, new Leg { diagonal = true, side = 1f, half = Half }, d0 - J.along, d1 - J.along, false, into);

                // Zebra slats and the stop bar on each leg.
                for (int l = 0; l < J.legs.Count; l++)
                {
                    var t = J.legs[l];
                    // Slats start at −half every 9 m and are 4.5 m wide, trimmed to stay Gutter
                    // clear of both edges. Slats narrower than 0.5 are dropped. With half 10: slat
                    // [−6.5, −5.5] is kept, [−1, 3.5] is kept, and the slat at w = 8 trims to
                    // empty and is skipped.
                    float reserved = -t.half + Gutter;
                    float safeRight = t.half - Gutter;
                    for (float w = -t.half; w < t.half - 0.5f; w += 9f)
                    {
                        float sl0 = Mathf.Max(w, reserved);
                        float sl1 = Mathf.Min(w + Stripe, safeRight);
                        if (sl1 - sl0 <= .5f) { continue; }
                        into.Add((LegQuad(J, t, t.walk0, t.walk1, sl0, sl1), Paint));
                    }

                    // The stop bar covers the inbound half of the leg.
                    float inb = InboundSide(t);
                    // The bar spans from 2.1 to fIn across the inbound half. With half 10, fIn =
                    // 10 − 3.5 − 1.2 = 5.3.
                    float fIn = t.half - Gutter - MouthGap;
                    if (inb > 0f)
                    {
                        into.Add((LegQuad(J, t, t.bar0, t.bar1, 2.1f, fIn), Paint));
                    }
                    else
                    {
                        into.Add((LegQuad(J, t, t.bar0, t.bar1, -fIn, -2.1f), Paint));
                    }
                }
            }
        }

        /// Gutter band and edge line along each side of a leg, wherever the
        /// leg's edge leaves the asphalt, sampled every 2m from d0 to d1.
        private static void KerbRun(Join J, Leg l, float d0, float d1, bool corner,
                                    List<(List<Vector2>, int)> into)
        {
            // The two sides sgn = −1 and +1 are handled independently, each with its own open run.
            for (float sgn = -1f; sgn <= 1f; sgn += 2f)
            {
                float start = float.NaN;
                var end = d0;
                while (true)
                {
                    // Samples fall every 2 m from d0, and a final sample is clamped to d1 so the
                    // far end is always tested.
                    float d = Mathf.Min(end, d1);
                    // An edge opens where a point WalkInset outside it is off the asphalt and a
                    // point WalkInset inside it is on the asphalt.
                    bool opens = !Road(LegPoint(J, l, d, sgn * (l.half + WalkInset))) &&
                                  Road(LegPoint(J, l, d, sgn * (l.half - WalkInset)));
                    if (opens && float.IsNaN(start)) { start = d; }
                    bool over = d >= d1;
                    if ((!opens || over) && !float.IsNaN(start))
                    {
                        // A run that closed because the edge stopped opening ends 1 m back,
                        // halfway to the previous 2 m sample. A run still open at d1 ends at d1.
                        // Runs of 1 m or less emit nothing.
                        float stop = opens ? d : d - 1f;
                        if (stop - start > 1f)
                        {
                            // A run starting at the corner reaches back over the gore.
                            bool atMouth = corner && start <= d0 + .01f;
                            // The gutter band fills the Gutter-wide strip just inside the edge on
                            // this side.
                            float o0 = sgn > 0f ? l.half - Gutter : -l.half;
                            float o1 = sgn > 0f ? l.half : -l.half + Gutter;
                            into.Add((LegQuad(J, l, start - (atMouth ? Gutter : 0f), stop, o0, o1), GutterBand));
                            // The edge line is 0.7 wide (±dTop), centred Gutter + 1.2 in from the
                            // edge.
                            float vw = sgn * (l.half - Gutter - 1.2f);
                            float dTop = .35f;
                            into.Add((LegQuad(J, l, start - (atMouth ? 4.7f + dTop : 0f), stop,
                                              vw - dTop, vw + dTop), EdgeLine));
                        }
                        start = float.NaN;
                    }
                    if (over) { break; }
                    end += 2f;
                }
            }
        }

        // ----- player-facing coverage -----

        /// Whether a world point belongs to the junction surface. `core`
        /// leaves out the square legs.
        public static bool Inside(Join J, Vector2 p)
        {
            // The default includes the square legs.
            return Inside(J, p, core: false);
        }

        public static bool Inside(Join J, Vector2 p, bool core)
        {
            float hwV = SwingRoads.HalfWidth(alongZ: true);
            float hwH = SwingRoads.HalfWidth(alongZ: false);
            float cx = p.x - J.centre.x, cz = p.y - J.centre.y;
            float a0 = S0, a1 = S1;

            // Diagonal mouths narrow the strip span even when core is true. Only the square-leg
            // tests are skipped.
            for (int l = 0; l < J.legs.Count; l++)
            {
                var t = J.legs[l];
                if (t.diagonal)
                {
                    if (t.side > 0f) { a1 = J.along + t.mouth; }
                    else             { a0 = J.along - t.mouth; }
                    continue;
                }
                if (core) { continue; }

                if (t.alongZ)
                {
                    // ahead is the distance from the centre along this leg's own direction. Points
                    // from the box edge out to the mouth, within the road's half width, count as
                    // inside.
                    float ahead = cz * t.side;
                    if (Mathf.Abs(cx) <= hwV && ahead >= 0f && ahead <= t.mouth) { return true; }
                }
                else
                {
                    float ahead = cx * t.side;
                    if (Mathf.Abs(cz) <= hwH && ahead >= 0f && ahead <= t.mouth) { return true; }
                }
            }
            if (Mathf.Abs(cx) <= hwV && Mathf.Abs(cz) <= hwH) { return true; }

            float along = AlongOf(p);
            // What is left is the box and the strip between the diagonal mouths.
            return Mathf.Abs(PerpOf(p)) <= Half && along >= a0 && along <= a1;
        }

        public static int IndexOf(int gx, int gz)
        {
            // Going through Joins rebuilds a stale cache before the search runs.
            var list = Joins;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].gx == gx && list[i].gz == gz) { return i; }
            }
            return -1;
        }

        public static Join At(int gx, int gz)
        {
            int i = IndexOf(gx, gz);
            // IndexOf has already gone through Joins, so indexing _joins directly reads the
            // current cache. The result is null when no junction has that cell.
            return i < 0 ? null : _joins[i];
        }

        // ----- ingress -----

        /// The inbound square leg for a junction, if one exists.
        public static bool InboundLeg(int gx, int gz, bool alongZ, float dir, out Leg leg)
        {
            leg = default(Leg);
            var J = At(gx, gz);
            if (J == null) { return false; }
            // Traffic heading in +dir approaches from the −side leg. Mathf.Sign returns 1 for 0,
            // so dir = 0 looks for the −1 leg.
            float want = -Mathf.Sign(dir);
            for (int i = 0; i < J.legs.Count; i++)
            {
                var t = J.legs[i];
                if (!t.diagonal && t.alongZ == alongZ && t.side == want)
                {
                    leg = t;
                    return true;
                }
            }
            return false;
        }

        /// Where inbound traffic stops: the far edge of the stop bar, or the
        /// crossing road's half width when there is no leg.
        public static float StopFrom(int gx, int gz, bool alongZ, float dir)
        {
            Leg leg;
            // bar1 is a distance from the junction centre along the leg, and the fallback is the
            // crossing road's half width.
            return InboundLeg(gx, gz, alongZ, dir, out leg)
                ? leg.bar1
                : SwingRoads.HalfWidth(!alongZ);
        }

        /// Spawn test: the sidewalk just beyond the stop bar, on the inbound
        /// lane's right shoulder. Fails when that point lies on the road.
        public static bool NearSideFoot(int gx, int gz, bool axisZ, float tx, float tz, out Vector3 foot)
        {
            foot = default(Vector3);
            // (tx, tz) is the travel direction. Its component on the chosen axis picks the inbound
            // leg through InboundLeg.
            float along = axisZ ? tz : tx;
            Leg leg;
            if (!InboundLeg(gx, gz, axisZ, along, out leg)) { return false; }
            var J = At(gx, gz);
            // Right of travel: (fx, fz) = (tz, -tx), which for +X is -Z.
            float fx = tz, fz = -tx;
            float along2 = leg.bar1 + 2f;
            float side = leg.half + 2.5f;
            // The point steps back against travel to 2 m beyond bar1, then out to the right by
            // half + 2.5. For travel +X, it lands west of the centre and toward −Z.
            float wx = J.centre.x - tx * along2 + fx * side;
            float wz = J.centre.y - tz * along2 + fz * side;
            // A point on asphalt by the Road test returns false and leaves foot at its default.
            if (Road(new Vector2(wx, wz))) { return false; }
            foot = new Vector3(wx, 0f, wz);
            return true;
        }
    }
}
