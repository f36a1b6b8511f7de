using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    /// <summary>
    /// SWING — Central Park, UNITY PORT. The gardens, the lawns and the ponds all live in
    /// one big park. Paths are ribbons, ponds are filled shapes, hills are knolls, and
    /// trees, benches and lamps are built from the same shapes as the alleys'.
    /// </summary>
    public static partial class SwingCentralPark
    {
        /// <summary>
        /// Builds a tree of kind <paramref name="kind"/> (0–2 the main trees, 3 a lamp tree,
        /// 4 a cluster of globes, anything else a bush) at <paramref name="foot"/>, with the
        /// trunk <paramref name="trunk"/> high, scaled by <paramref name="s"/> and turned by
        /// <paramref name="yaw"/>. The trunk goes into the trunk bucket (<paramref name="tv"/>),
        /// the crown into the crown bucket (<paramref name="cv"/>).
        /// All coordinates in the park frame. Returns the trunk's <c>h</c> in park units.
        /// </summary>
        public static float LendTree(int kind, Vector3 foot, float trunk, float s, float yaw,
            List<Vector3> tv, List<int> ti, List<Vector3> cv, List<int> ci)
        {
            // Positions are multiplied by U here and divided by U again at each Add call, so all
            // the size constants below are in scaled units, not park units.
            float X = foot.x * U, Z = foot.z * U, Y = foot.y * U;
            float trk = trunk * U;
            float h;
            if (kind <= 2)
            {
                // oak 0, maple 1, pine 2 — the MAIN trees.
                h = 2.5f * s;
                AddTaper(tv, ti, new Vector3(X, Y, Z) / U,
                    new Vector3(X, Y + trk, Z) / U, h / U, 1.5f * s / U, 6);
                float r = kind == 1 ? 11f : kind == 0 ? 15f : 9f;
                r *= s;
                // The crown centre sits above the trunk top: a pine at 0.9 r, so its cone starts
                // low on the trunk, a broadleaf at 0.55 r. Example: an oak at s = 1 has r = 15, so
                // its centre is 8.25 above the trunk top.
                float cRel = trk + (kind == 2 ? r * 0.9f : r * 0.55f);
                // These are the crown heights. A pine is 1.5 r tall, a maple 1.24 r and an oak
                // 0.86 r, so the oak's crown is wider than it is tall.
                float hh = kind == 1 ? r * 1.24f : kind == 0 ? r * 0.86f : r * 1.5f;
                if (kind == 2)
                    AddConifer(cv, ci, new Vector3(X, Y + cRel - hh * 0.5f, Z) / U,
                        r / U, hh / U, 8, yaw);
                else
                    AddIco(cv, ci, new Vector3(X, Y + cRel, Z) / U,
                        r / U, hh / r, yaw);
            }
            else if (kind == 3)
            {
                // a lamp tree: taller, a globe at the top and a dome over it.
                h = 2.7f * s;
                AddTaper(tv, ti, new Vector3(X, Y, Z) / U,
                    new Vector3(X, Y + trk, Z) / U, h / U, 1.7f * s / U, 7);
                float rr = 14f * s;
                AddIco(cv, ci, new Vector3(X, Y + trk + rr * 0.32f, Z) / U,
                    rr / U, 0.62f, yaw);
                // a dome over the globe — a ring of quads from the globe out and down, both faces.
                float dtop = Y + trk + rr * 0.18f;
                // The dome's lower edge is a fixed 6.5 above the foot and does not scale with s or
                // trunk. A very short lamp tree can get a dome that rises from its rim.
                float dbot = Y + 6.5f;
                float dr = rr;
                for (int di = 0; di < 14; di++)
                {
                    float a0 = yaw + di * Mathf.PI * 2f / 14f;
                    float a1 = yaw + (di + 1) * Mathf.PI * 2f / 14f;
                    Vector3 i0 = new Vector3(X + Mathf.Cos(a0) * dr * 0.95f, dtop, Z + Mathf.Sin(a0) * dr * 0.95f);
                    Vector3 i1 = new Vector3(X + Mathf.Cos(a1) * dr * 0.95f, dtop, Z + Mathf.Sin(a1) * dr * 0.95f);
                    // di * 7 % 5 gives the repeating pattern 0, 2, 4, 1, 3, so the rim drops 0 to
                    // 3.6 below dbot in a fixed jagged order.
                    Vector3 o0 = new Vector3(X + Mathf.Cos(a0) * dr * 1.12f, dbot + di * 7 % 5 * 0.9f, Z + Mathf.Sin(a0) * dr * 1.12f);
                    // Segment di + 1 uses the same formula as segment di, so neighbouring quads
                    // share their outer corners. At di = 13 it gives 14 * 7 % 5 = 3, while segment
                    // 0 starts at 0, so the ring's last edge does not meet its first.
                    Vector3 o1 = new Vector3(X + Mathf.Cos(a1) * dr * 1.12f, dbot + (di + 1) * 7 % 5 * 0.9f, Z + Mathf.Sin(a1) * dr * 1.12f);
                    Vector3 dx = new Vector3(Mathf.Cos((a0 + a1) * 0.5f), 0f, Mathf.Sin((a0 + a1) * 0.5f));
                    foreach (float de in new[] { 1f, -1f })
                    {
                        Vector3 va = o0, vb = o1, vc = i1, vd = i0;
                        // Both faces are added. If the winding does not face the way de asks, b
                        // and d are swapped so that this copy faces the other way.
                        if (Vector3.Dot(Vector3.Cross(vb - va, vc - va), dx * de) < 0f)
                        { var sw = vb; vb = vd; vd = sw; }
                        int b = cv.Count;
                        cv.Add(va / U); cv.Add(vb / U); cv.Add(vc / U); cv.Add(vd / U);
                        ci.Add(b); ci.Add(b + 1); ci.Add(b + 2);
                        ci.Add(b); ci.Add(b + 2); ci.Add(b + 3);
                    }
                }
            }
            else if (kind == 4)
            {
                // a CLUSTER of globes: one big one in the middle, three smaller around it.
                h = 1.6f * s;
                AddTaper(tv, ti, new Vector3(X, Y, Z) / U,
                    new Vector3(X, Y + trk, Z) / U, h / U, 1.0f * s / U, 6);
                float rr = 7.5f * s;
                for (int i = 0; i < 4; i++)
                {
                    // The three outer globes are 1.7 rad apart, not an even third of a turn, so
                    // the cluster is lopsided. Globe 0 has off = 0, so its angle does not matter.
                    float a = yaw + i * 1.7f;
                    float off = i == 0 ? 0f : rr * 0.75f;
                    AddIco(cv, ci,
                        new Vector3(X + Mathf.Cos(a) * off, Y + trk + rr * (i == 0 ? 0.5f : 0.15f),
                                    Z + Mathf.Sin(a) * off) / U,
                        rr * (i == 0 ? 1f : 0.8f) / U, 0.72f, yaw + i);
                }
            }
            else
            {
                // bush — a low mass.
                h = 3f * s;
                AddTaper(tv, ti, new Vector3(X, Y, Z) / U,
                    new Vector3(X, Y + trk, Z) / U, h / U, 1.8f * s / U, 7);
                // r is a plain 18 * s here, so it is not multiplied by U.
                float r = 18 * s;
                // The bush sits on its stem, not half in the grass.
                AddIco(cv, ci, new Vector3(X, Y + trk + r * 0.35f, Z) / U,
                    r / U, 0.82f, yaw);
                AddIco(cv, ci,
                    new Vector3(X + Mathf.Cos(yaw) * r * 0.45f, Y + trk + r * 0.6f,
                                Z + Mathf.Sin(yaw) * r * 0.45f) / U,
                    r * 0.6f / U, 0.8f, yaw + 1);
            }
            // The value returned is the trunk's taper size h in park units, not the trunk height.
            return h / U;
        }

        // ========= A — THE WHOLE PLAN =========
        // the busker's pitch, the terrace's quay and the two drive lines, filled by PlanPeople.
        internal static bool HasPitch { get; private set; }                 // the busker's
        internal static Vector2 Pitch { get; private set; }                 // where
        internal static float PitchYaw { get; private set; }                // facing
        internal static bool HasQuay { get { return _terOK; } }             // the north land exists
        internal static Vector2 Quay { get { return new Vector2(_ox, _shore + NorthRun); } } // the midline at the seawall's top
        // The drive ("loop") and the walkway ("mall"), as the path points they were built from.
        internal static List<Vector2> LoopLine { get; private set; }
        internal static List<Vector2> MallLine { get; private set; }
        internal static bool LoopClosed { get; private set; }
        // The one colour material, exposed for the people's props.
        internal static Material PeopleMat { get { return _mColour; } }

        // The rowboat mesh on its own, built in a fresh Kit it doesn't keep.
        internal static Mesh RowboatOut(Color hull)
        {
            Kit k = new Kit(true, false);
            // The Kit is a local that nobody else keeps, so the park's shared meshes are not
            // touched.
            Rowboat(k, 0f, 0f, 0f, 0f, hull, false);
            return k.Make("ParkRowboatOut");
        }

        // =========================================================================
        // THE PEOPLE'S PLACES IN THE PARK: one pass that says WHERE each party goes and where
        // you sit — the bench seats, the stone-bank seats, the picnic spots on the lawns, the
        // terrace's way round and the busker's pitch.
        // =========================================================================
        private static void PlanPeople()
        {
            // Every list and flag is reset before the early return, so a park with no rasterised
            // paths leaves no seats, lines or pitch from an earlier plan.
            PeopleSeats.Clear();
            PicnicSpots.Clear();
            TerraceWay.Clear();
            HasPitch = false;
            MallLine = null;
            LoopLine = null;
            LoopClosed = false;
            // The two drive lines — the ACTUAL path points, read off the rasterised ribbons.
            if (_rasterPaths == null) return;
            foreach (Path pa in _rasterPaths)
            {
                // Only the first path with each tag is kept. LoopLine and MallLine refer to the
                // path's own point list, not a copy.
                if (pa.tag == "loop" && LoopLine == null) LoopLine = pa.pts;
                if (pa.tag == "mall" && MallLine == null) MallLine = pa.pts;
            }
            // "closed" = the drive's traced points end where they began.
            LoopClosed = LoopLine != null && LoopLine.Count > 3 &&
                (LoopLine[0] - LoopLine[LoopLine.Count - 1]).sqrMagnitude < 4f;
            // This is a fixed seed, so the same park always gets the same walk flips and picnic
            // spots. Draws are taken in a set order, benches first and then lawns, so adding a
            // bench shifts every picnic spot.
            SwingSeededRng prng = new SwingSeededRng(0x5049434Eu); // 'PICN'
            List<List<Vector2>> pp = ParkPaths;             // the seat-search paths (the alleys' shape)

            // ---- BENCHES: two seats each, one each side, on the bench's own yaw.
            for (int i = 0; i < _benchRecs.Count; i++)
            {
                BenchRec b = _benchRecs[i];
                if (InKeepOut(b.x, b.z, 10f) || NearOpening(b.x, b.z, 12f)
                    || CourseWithin(b.x, b.z, 8f)) continue;
                float h = Mathf.Cos(b.rot), si = Mathf.Sin(b.rot);
                Vector2 u = new Vector2(h, -si), v = new Vector2(si, h);
                Vector2 at = new Vector2(b.x, b.z);
                // the NEAREST walkway point to THIS bench, and which WAY the walkway runs there, as a 1 or -1
                int bp = -1, bi = 0, bd = 1; float bd2 = 3600f; // bd = direction along the walkway: +1 or -1
                for (int pi = 0; pp != null && pi < pp.Count; pi++)
                {
                    for (int ii = 0; ii < pp[pi].Count; ii++)
                    {
                        float d2 = (pp[pi][ii] - at).sqrMagnitude;
                        if (d2 < bd2) { bd2 = d2; bp = pi; bi = ii; }
                    }
                }
                if (bp >= 0)
                {
                    List<Vector2> ww = pp[bp];
                    // This is a central difference that is clamped at the ends of the path, so the
                    // tangent stays defined at the first and last point.
                    Vector2 tNext = ww[Mathf.Min(ww.Count - 1, bi + 1)] - ww[Mathf.Max(0, bi - 1)];
                    bd = Vector2.Dot(tNext, u) >= 0f ? 1 : -1;
                    // The flip is drawn only for benches that found a path, so benches without one
                    // take no draw from the shared random sequence.
                    if (prng.Next01() < 0.5f) bd = -bd;     // the walk direction — a seeded flip
                }
                foreach (float s in Sides)                 // two seats, one each side
                {
                    // The two seats are 3.2 either side along the bench (u) and 0.3 forward (v). A
                    // seat's front point is 4.5 ahead of it.
                    Vector2 seat = new Vector2(b.x, b.z) + u * (s * 3.2f) + v * 0.3f;
                    PeopleSeats.Add(new SeatRec { at = seat, front = seat + v * 4.5f,
                        benchAt = at, yaw = b.rot, top = _top + 4.75f, back = true,
                        bench = i, path = bp, pt = bi, dir = bd });
                }
            }
            // the plaza stone banks — the same seat each end.
            foreach (Vector4 st in _stoneSeats)
            {
                float rot = st.w, h = Mathf.Cos(rot), si = Mathf.Sin(rot);
                Vector2 u = new Vector2(h, -si), v = new Vector2(si, h);
                foreach (float s in Sides)
                {
                    Vector2 at = new Vector2(st.x, st.z) + u * (s * 2.8f) + v * 0.3f;
                    PeopleSeats.Add(new SeatRec { at = at, front = at + v * 4f,
                        benchAt = new Vector2(st.x, st.z), yaw = rot, top = st.y + 3.55f,
                        stone = true, plaza = (st.y < _top + 8f - 1.0f), bench = -1, path = -1 });
                }
            }

            // ---- THE TERRACE'S WAY round.
            if (_terOK)
            {
                // nP is the terrace's south edge. The busker search below measures its offsets
                // from it.
                float nP = _zS - SouthRun;
                // The terrace's GROUP WAY — up the west landing, round the north beach, and down the east.
                TerraceWay.Add(new Vector2(_ox, _zN + NorthRun + 6f));               // foot of the west ramp (over the seawall)
                TerraceWay.Add(new Vector2(_ox, _zN + NorthRun));                    // the seawall's landing
                TerraceWay.Add(new Vector2(_ox, _zN - 3f));                          // north beach, just inside the seawall
                TerraceWay.Add(new Vector2(_ox, _zS + 3f));                          // the beach's east, off the south end
                TerraceWay.Add(new Vector2(_ox, nP - 3f));                           // up the east ramp
                if (_spur) TerraceWay.Add(new Vector2(_ox, _spurZ0 + 3f));           // the off-axis exit over the enclosure wall
            }

            // ---- PICNIC SPOTS: up to five per lawn, well inside it, clear of everything and 70 apart,
            // stored as (x, yaw, z).
            if (_rasterLawns != null)
            {
                foreach (Lawn l in _rasterLawns)
                {
                    // There are at most 90 tries per lawn, so a lawn that is small or crowded can
                    // get fewer than five spots.
                    for (int placed = 0, tries = 0; tries < 90 && placed < 5; tries++)
                    {
                        // Candidates are picked within 38% of the lawn's half-size. A ring of 8
                        // points 16 out must also be inside the lawn.
                        float px = l.x + (prng.Next01() * 2f - 1f) * l.w * 0.38f;
                        float pz = l.z + (prng.Next01() * 2f - 1f) * l.d * 0.38f;
                        float pyaw = prng.Next01() * Mathf.PI * 2f;
                        bool inside = l.Contains(px, pz);
                        for (int k = 0; k < 8 && inside; k++)
                        {
                            float a = k * Mathf.PI / 4f;
                            inside = l.Contains(px + Mathf.Cos(a) * 16f, pz + Mathf.Sin(a) * 16f);
                        }
                        if (!inside || InKeepOut(px, pz, 16f) || CourseWithin(px, pz, 14f) || PathWithin(px, pz, 10f)
                            || PondWithin(px, pz, 14f) || NearOpening(px, pz, 20f) || SiteWithin(px, pz, 10f)
                            || SwingWalkBlockers.Blocked(px, pz, _top + 1f, 14f, true)) continue;
                        bool far = true;
                        foreach (Vector3 sp in PicnicSpots)
                            if ((sp.x - px) * (sp.x - px) + (sp.z - pz) * (sp.z - pz) < 4900f) { far = false; break; }
                        // A spot is stored as (x, yaw, z), so the yaw is kept in the y component.
                        if (far) { PicnicSpots.Add(new Vector3(px, pyaw, pz)); placed++; }
                    }
                }
            }

            // ---- THE BUSKER: a pitch on the terrace, clear of the wall sit and the pond.
            if (_terOK)
            {
                float nP = _zS - SouthRun;
                // These are four fixed candidates, tried in order: the near pair first (5 in),
                // then the far pair (14 in). The first one that is clear is used.
                float[] bdx = { 31f, -31f, 31f, -31f };
                float[] bdz = { -5f, -5f, -14f, -14f };
                for (int bi = 0; bi < bdx.Length && !HasPitch; bi++)
                {
                    float bx = _ox + bdx[bi], bzz = nP + bdz[bi];
                    // face the busker into the terrace
                    float fyaw = Mathf.Atan2(_ox - bx, nP - 30f - bzz);
                    float fxx = bx + Mathf.Sin(fyaw) * 7.0f, fzz = bzz + Mathf.Cos(fyaw) * 7.0f; // his table, ahead of him
                    if (InKeepOut(bx, bzz, 6f) || CourseWithin(bx, bzz, 6f)) continue;
                    if (PondWithin(bx, bzz, 6f) || NearOpening(bx, bzz, 10f)) continue;
                    if (SwingWalkBlockers.Blocked(bx, bzz, _top, 4f, true)) continue;
                    if (SwingWalkBlockers.Blocked(fxx, fzz, _top, 3f, true)) continue;
                    bool onBench = false;
                    foreach (BedRec b in _bedRecs)
                    {
                        float h = Mathf.Cos(b.yaw), si = Mathf.Sin(b.yaw);
                        foreach (Vector2 c in new[] { new Vector2(bx, bzz), new Vector2(fxx, fzz) })
                        {
                            float dx2 = (c.x - b.x) * h - (c.y - b.z) * si, dz2 = (c.x - b.x) * si + (c.y - b.z) * h;
                            // Both the busker and his table are tested against each bed's ellipse,
                            // grown by 6 and rotated into the bed's frame.
                            if (dx2 * dx2 / ((b.rx + 6f) * (b.rx + 6f)) + dz2 * dz2 / ((b.rz + 6f) * (b.rz + 6f)) < 1f) onBench = true;
                        }
                    }
                    if (!onBench) { HasPitch = true; Pitch = new Vector2(bx, bzz); PitchYaw = fyaw; }
                }
            }

            // the wiring check
            Debug.Log(string.Format("[SWING] park · its people's places: {0} seats, {1} picnic spots, ",
                PeopleSeats.Count, PicnicSpots.Count) +
                ("busker " + (HasPitch ? "by the terrace" : "(no pitch)")) +
                ", the drive " + (LoopLine != null ? (LoopClosed ? "(closed)" : "(open)") : "(none)"));
        }

        // ========= B — THE KEEP-OUTS / SITES =========
        // One square keep-out in the park's north-west; the sites are cleared for a new plan.
        private static void PlanKeepOuts()
        {
            _sites.Clear();
            // The keep-out runs from the park's west and south edges to just east of the centre
            // (+0.06 w) and to 0.255 d before the centre in z.
            _snX0 = _x0; _snX1 = _cx + _w * 0.06f; _snZ0 = _z0; _snZ1 = _cz - _d * 0.255f;
        }

        // does a circle of radius r touch the keep-out square
        private static bool InKeepOut(float x, float z, float r)
        {
            // This is a box test grown by r, not a true circle, so the corners reach a little
            // further than r.
            if (x + r > _snX0 && x - r < _snX1 && z + r > _snZ0 && z - r < _snZ1) return true;
            return false;
        }

        // is a spot within m of the pond's wavy shore (the pond stretched 1.55 along x)
        private static bool PondWithin(float x, float z, float m)
        {
            if (_pondR <= 0f) return false;
            // The point is squashed by 1.55 on x, so the pond becomes a circle with a wavy radius.
            float px = (x - _pondX) / 1.55f, pz = z - _pondZ;
            float a = Mathf.Atan2(pz, px);
            float sx = 1.55f * Mathf.Cos(a), sz = Mathf.Sin(a);
            // The margin m is divided by how much the shore is stretched in that direction, so the
            // clearance stays about m in the world's units.
            return Mathf.Sqrt(px * px + pz * pz) < PondRadius(_pondR, a) + m / Mathf.Sqrt(sx * sx + sz * sz);
        }

        // The loop course — the spot itself, and twelve points around it at r.
        private static bool CourseWithin(float x, float z, float r)
        {
            // CourseWithin tests only the centre and 12 points on the ring, so a course narrower
            // than the gaps between ring points can slip through.
            if (SwingAlleyCourse.ParkKeepClear(x, z)) return true;
            if (r <= 0f) return false;
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.PI / 6f;
                if (SwingAlleyCourse.ParkKeepClear(x + Mathf.Cos(a) * r, z + Mathf.Sin(a) * r)) return true;
            }
            return false;
        }

        // the RASTERISED lawn rects
        private static bool LawnWithin(float x, float z, float r)
        {
            if (_rasterLawns == null) return false;
            foreach (Lawn l in _rasterLawns)
            {
                if (l.Contains(x, z)) return true;
                // When r is 0 or less, only the point itself is tested.
                for (int i = 0; i < 8 && r > 0f; i++)   // and around, by r
                {
                    float a = i * Mathf.PI / 4f;
                    if (l.Contains(x + Mathf.Cos(a) * r, z + Mathf.Sin(a) * r)) return true;
                }
            }
            return false;
        }

        // is a spot inside a path's WIDTH — by the SAME ribbon math (a centre ±half width)
        private static bool PathWithin(float x, float z, float r)
        {
            if (_rasterPaths == null) return false;
            for (int pi = 0; pi < _rasterPaths.Count; pi++)
            {
                Path p = _rasterPaths[pi];
                // The reach includes half the path's width, so r is measured from the edge of the
                // ribbon.
                float reach = r + p.width * 0.5f, r2 = reach * reach;
                List<Vector2> pts = p.pts;
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    Vector2 a = pts[i], b = pts[i + 1];               // still the BUILD pts
                    // a quick box cull, then the true segment distance
                    if (x < Mathf.Min(a.x, b.x) - reach || x > Mathf.Max(a.x, b.x) + reach ||
                        z < Mathf.Min(a.y, b.y) - reach || z > Mathf.Max(a.y, b.y) + reach) continue;
                    if (SegDist2(x, z, a, b) < r2) return true;
                }
            }
            return false;
        }
        private static float SegDist2(float x, float z, Vector2 a, Vector2 b)
        {
            float dx = b.x - a.x, dz = b.y - a.y, l2 = dx * dx + dz * dz;
            // If a segment has length zero, t is set to 0 instead of dividing by zero.
            float t = l2 < 1e-6f ? 0f : Mathf.Clamp01(((x - a.x) * dx + (z - a.y) * dz) / l2);
            float cx = a.x + dx * t - x, cz = a.y + dz * t - z;
            return cx * cx + cz * cz;
        }

        // does a circle of radius r touch any planned site
        private static bool SiteWithin(float x, float z, float r)
        {
            for (int i = 0; i < _sites.Count; i++)
            {
                float dx = x - _sites[i].x, dz = z - _sites[i].z, s = r + _sites[i].r;
                if (dx * dx + dz * dz < s * s) return true;
            }
            return false;
        }

        // is a circle of radius r clear of the walls, the keep-out, the pond, the openings,
        // the course, the lawns (unless lawnOk), the sites and the paths (by pathPad)
        private static bool ClearFor(float x, float z, float r, bool lawnOk, float pathPad, float wallPad = 16f)
        {
            // The walls are tested before the cheaper keep-out box and the searches over lists.
            if (x - r < _x0 + wallPad || x + r > _x1 - wallPad ||
                z - r < _z0 + wallPad || z + r > _z1 - wallPad) return false;
            if (InKeepOut(x, z, r)) return false;
            if (PondWithin(x, z, r + 10f)) return false;
            if (NearOpening(x, z, r + 30f)) return false;
            if (CourseWithin(x, z, r)) return false;
            if (!lawnOk && LawnWithin(x, z, r)) return false;
            if (SiteWithin(x, z, r)) return false;
            if (PathWithin(x, z, r + pathPad)) return false;
            return true;
        }

        // ONE shared siting search. Try full-circle rings, 10 apart, out to `reach`;
        // the first clear spot wins and is recorded. Returns false if none fit.
        private static bool FindSite(string what, float px, float pz, float r, float reach,
            bool lawnOk, float pathPad, out Vector2 at)
        {
            // Ring 0 is a single point. Each later ring gets about one point every 10 of its
            // length, and never fewer than 6.
            for (float ring = 0f; ring <= reach; ring += 10f)
            {
                int n = ring < 1f ? 1 : Mathf.Max(6, Mathf.CeilToInt(2f * Mathf.PI * ring / 10f));
                for (int i = 0; i < n; i++)
                {
                    float a = i * 2f * Mathf.PI / n;
                    float x = px + Mathf.Cos(a) * ring, z = pz + Mathf.Sin(a) * ring;
                    // The first spot that is clear is recorded at once as a site, so later
                    // searches steer around it.
                    if (ClearFor(x, z, r, lawnOk, pathPad, 16f)) { at = new Vector2(x, z); _sites.Add(new Site { what = what, x = x, z = z, r = r }); return true; }
                }
            }
            at = Vector2.zero; return false;
        }

        // ========= C — THE TERRAIN (knolls / ponds / paths) =========
        private static Vector2 NearestPathPoint(float x, float z, out Vector2 tangent, out float halfWidth)
        {
            Vector2 best = new Vector2(x, z); float bd = float.MaxValue;
            // If there are no paths, the function returns the query point itself with a default
            // tangent and a half width of 6.
            tangent = Vector2.right; halfWidth = 6f;
            if (_rasterPaths == null) return best;
            foreach (Path p in _rasterPaths)
                for (int i = 0; i + 1 < p.pts.Count; i++)
                {
                    Vector2 a = p.pts[i], b = p.pts[i + 1];         // still the BUILD pts
                    float dx = b.x - a.x, dz = b.y - a.y, len2 = dx * dx + dz * dz;
                    float t = len2 < 1e-6f ? 0f : Mathf.Clamp01(((x - a.x) * dx + (z - a.y) * dz) / len2);
                    Vector2 c = new Vector2(a.x + dx * t, a.y + dz * t);
                    float d2 = (c - new Vector2(x, z)).sqrMagnitude;
                    if (d2 < bd) { bd = d2; best = c; tangent = (b - a).normalized; halfWidth = p.width * 0.5f; }
                }
            return best;
        }

        // the knolls' height at (x,z): each knoll is a smooth, bumpy-rimmed blob; the highest wins.
        private static float KnollAt(float x, float z)
        {
            float s = 0f;
            for (int i = 0; i < _knolls.Count; i++)
            {
                Knoll k = _knolls[i];
                float dx = x - k.x, dz = z - k.z;
                float ux = dx * k.cs + dz * k.sn, uz = -dx * k.sn + dz * k.cs;
                float u = ux / k.rx, v = uz / k.rz, d2 = u * u + v * v;
                // 1.6 is a squared limit, about 1.26 in radius, which is beyond the largest bump
                // factor of 1.19.
                if (d2 >= 1.6f) continue;                       // no blob reaches out there
                float a = Mathf.Atan2(v, u);
                float bumps = 1.0f + 0.12f * Mathf.Sin(a * 2f + k.p1) + 0.07f * Mathf.Sin(a * 3f - k.p2);
                float inF = Mathf.Clamp01(1f - Mathf.Sqrt(d2) / bumps);
                // This is a smoothstep of the inside factor, so the knoll is flat on top and has
                // zero slope at its rim.
                float q = k.h * inF * inF * (3f - 2f * inF);
                if (q > s) s = q;       // the highest blob wins
            }
            return s;
        }
        // KnollAt's answer read off the baked 4 m grid
        private static float KnollFast(float x, float z)
        {
            if (_knollR == null) return 0f;
            // The cast to int rounds toward zero, so values just below _x0 or _z0 land in cell 0
            // instead of returning 0.
            int cx = (int)((x - _x0) / 4f), cz = (int)((z - _z0) / 4f);
            if (cx < 0 || cz < 0 || cx >= _knollW || cz >= _knollH) return 0f;
            // The grid stores height divided by KnollQ as a byte, so heights above 255 * KnollQ
            // are clipped.
            return _knollR[cz * _knollW + cx] * KnollQ;
        }
        // plants the knolls — one under every gazebo, then up to fourteen in all on the open
        // ground — and bakes them into the 4 m grid (steps of KnollQ) that KnollFast reads.
        private static void PlanKnolls(ref SwingSeededRng rng)
        {
            _knolls.Clear();
            _knollR = null;
            // Gazebo knolls are planted first, so they take room before the random ones.
            for (int i = 0; i < _sites.Count; i++)
            {
                if (_sites[i].what != "gazebo") continue;
                float rx = 54f + rng.Next01() * 20f;
                float rz = 48f + rng.Next01() * 16f;
                // The site's r is passed in, so its own site does not block it. The knoll still
                // has to clear every other test.
                TryKnoll(_sites[i].x, _sites[i].z, rx, rz, 8f + rng.Next01() * 4f, ref rng, _sites[i].r);
            }
            for (int t = 0; t < 600 && _knolls.Count < 14; t++)
            {
                float x = _x0 + 40f + rng.Next01() * (_w - 80f);
                float z = _z0 + 40f + rng.Next01() * (_d - 80f);
                float rx = 36f + rng.Next01() * 50f;
                float rz = 32f + rng.Next01() * 36f;
                float h = 4f + rng.Next01() * 8f;
                TryKnoll(x, z, rx, rz, h, ref rng, 0f);
            }
            // The extra cell covers the far edge. Each cell is sampled at its centre.
            _knollW = Mathf.CeilToInt(_w / 4f) + 1;
            _knollH = Mathf.CeilToInt(_d / 4f) + 1;
            _knollR = new byte[_knollW * _knollH];
            foreach (Knoll k in _knolls)
            {
                // The 1.3 reach covers the 1.26 limit used in KnollAt.
                float rr = Mathf.Max(k.rx, k.rz) * 1.3f;    // covers the knoll's whole bumpy reach
                int i0 = Mathf.Max(0, (int)((k.x - rr - _x0) / 4f)), i1 = Mathf.Min(_knollW - 1, (int)((k.x + rr - _x0) / 4f) + 1);
                int j0 = Mathf.Max(0, (int)((k.z - rr - _z0) / 4f)), j1 = Mathf.Min(_knollH - 1, (int)((k.z + rr - _z0) / 4f) + 1);
                for (int j = j0; j <= j1; j++)
                    for (int i = i0; i <= i1; i++)
                    {
                        byte b = (byte)Mathf.Clamp(Mathf.RoundToInt(KnollAt(_x0 + (i + 0.5f) * 4f, _z0 + (j + 0.5f) * 4f) / KnollQ), 0, 255);
                        // Knolls are combined with the maximum height, the same as KnollAt, not
                        // added together.
                        if (b > _knollR[j * _knollW + i]) _knollR[j * _knollW + i] = b;
                    }
            }
        }

        // plant one knoll on the ground (off the walls, the keep-out, the pond, the openings, the
        // course, the lawns, the paths, every site and every other knoll). true if planted.
        // siteR > 0: the knoll belongs to the site at (x,z), so that site doesn't block it.
        private static bool TryKnoll(float x, float z, float rx, float rz, float h, ref SwingSeededRng rng, float siteR)
        {
            // All three draws are taken before any early return, so every attempt, failed or not,
            // uses the random sequence the same way.
            float rot = rng.Next01() * Mathf.PI;
            float p1 = rng.Next01() * 6.28f, p2 = rng.Next01() * 6.28f;
            float r = Mathf.Max(rx, rz) * 1.2f;       // the geometric reach
            if (x - r < _x0 + 30f || x + r > _x1 - 30f || z - r < _z0 + 30f || z + r > _z1 - 30f) return false;
            if (InKeepOut(x, z, r)) return false;
            if (PondWithin(x, z, r + 25f)) return false;
            if (NearOpening(x, z, r + 40f)) return false;
            if (CourseWithin(x, z, r + 8f)) return false;
            if (LawnWithin(x, z, r + 6f)) return false;
            if (PathWithin(x, z, r + 10f)) return false;
            for (int i = 0; i < _sites.Count; i++)
            {
                // The site is matched by position to within 0.01, so only the knoll's own site is
                // skipped.
                if (siteR > 0f && Mathf.Abs(_sites[i].x - x) < 0.01f && Mathf.Abs(_sites[i].z - z) < 0.01f) continue;
                float dx = x - _sites[i].x, dz = z - _sites[i].z, s = r + _sites[i].r;
                if (dx * dx + dz * dz < s * s) return false;
            }
            foreach (Knoll o in _knolls)
            {
                float dx = x - o.x, dz = z - o.z, s = r + Mathf.Max(o.rx, o.rz) * 1.2f + 10f;
                if (dx * dx + dz * dz < s * s) return false;
            }
            // The height is capped at a fifth of the shorter radius. Example: rx = 40, rz = 32
            // caps h at 6.4.
            h = Mathf.Min(h, 0.2f * Mathf.Min(rx, rz));
            _knolls.Add(new Knoll { x = x, z = z, rx = rx, rz = rz, h = h,
                cs = Mathf.Cos(rot), sn = Mathf.Sin(rot), p1 = p1, p2 = p2 });
            return true;
        }

        // a PAD is a flat plaza slab, NOT a knoll: a rect (with an optional slope along z) or a disc.
        private static void PadRect(float x0, float x1, float z0, float z1, float y0, float gz = 0f)
        {
            _pads.Add(new Pad { x0 = x0, x1 = x1, z0 = z0, z1 = z1, y0 = y0, gz = gz});
        }
        private static void PadRound(float cx, float cz, float r, float y)
        {
            _pads.Add(new Pad { round = true, cx = cx, cz = cz, r = r, y0 = y });
        }
        private static bool PadAt(float x, float z, out float y)
        {
            for (int i = 0; i < _pads.Count; i++)
                if (_pads[i].Has(x, z)) { y = _pads[i].Y(z); return true; }
            y = 0f;
            return false;
        }
    }
}
