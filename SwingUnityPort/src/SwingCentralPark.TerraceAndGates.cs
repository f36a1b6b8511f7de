/*
 * Plans and then builds the park's placed features: a playground, a carousel, up to three gazebos,
 * the east and west boundary gates, and a raised terrace with a fountain plaza on the pond shore.
 * The planning methods write into shared static state: record lists (_gateRecs, _bedRecs, _links,
 * _siteLamps, _sites, _cartRecs, PostSpots), ground pads made through PadRect and PadRound, and
 * the terrace fields _ox, _oz, _zN, _zS, _terOK and _spur. BuildTerrace and BuildGates later read
 * that state and add geometry to the kits that BuiltBegin creates, so planning must come before
 * building and BuiltBegin must run before either builder. Coordinates are park units, and dividing
 * by U converts them to scene units for colliders, emitted objects and post spots.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public static partial class SwingCentralPark
    {
        /// <summary>
        /// PlanGates and PlanTerrace run before any FindSite call. Each FindSite target is offset
        /// from the park centre (_cx, _cz) by a fraction of the width _w and depth _d. A feature is
        /// recorded only when FindSite returns true.
        /// </summary>
        private static void PlanSites()
        {
            PlanGates();
            PlanTerrace();
            Vector2 gz, sp;
            // This is a real local named _, so each later "out _" writes into it instead of
            // discarding the value.
            float _;
            if (FindSite("playground", _cx + _w * 0.09f, _cz - _d * 0.26f, 70f, 260f, false, 6f, out _play))
            {
                _playOK = true;
                Vector2 near = NearestPathPoint(_play.x, _play.y, out sp, out _);
                Vector2 t = near - _play;
                // The offset to the path is divided by the half-extents (PlayHX in x, 40 in z) to
                // pick the dominant face: 0 is +x, 1 is -x, 2 is +z, 3 is -z, matching PlayOut.
                // For example, t = (0, -50) gives 0 > 1.25 as false, then t.y > 0 as false, so the
                // side is 3.
                _playSide = Mathf.Abs(t.x) / PlayHX > Mathf.Abs(t.y) / 40f
                    ? (t.x > 0f ? 0 : 1) : (t.y > 0f ? 2 : 3);
                Vector2 gate2 = PlayGate();
                Vector2 out2 = PlayOut();
                // (out2.y, -out2.x) is the outward vector turned a quarter turn. With out2 = (0,
                // 1) the lamp sits 6 outside the gate and NorthRun toward +x.
                _siteLamps.Add(gate2 + out2 * 6f + new Vector2(out2.y, -out2.x) * NorthRun);
                // The link starts 2 units outside the gate so it meets the playground edge rather
                // than its interior.
                _links.Add(new LinkRec { a = gate2 + out2 * 2f, b = near, half = 4.5f });
                PadRect(_play.x - PlayHX, _play.x + PlayHX, _play.y - 40f, _play.y + 40f, _top + 0.8f, 0f);

            }
            if (FindSite("carousel", _cx + _w * 0.41f, _cz - _d * 0.42f, 56f, 300f, false, 8f, out _caro))
            {
                _caroOK = true;
                Vector2 near = NearestPathPoint(_caro.x, _caro.y, out sp, out _);
                // face points from the carousel toward its nearest path point, and side is face
                // turned a quarter turn. The lamp, link, beds and cart below are all placed in
                // this local frame.
                Vector2 face = (near - _caro).normalized;
                Vector2 side = new Vector2(face.y, -face.x);
                _siteLamps.Add(_caro + face * 54f + side * SouthRun);
                _links.Add(new LinkRec { a = _caro + face * CaroApron, b = near, half = 5f });
                // Two concentric pads: the inner radius-35 deck is raised by CaroDeckY above the
                // CaroApron-radius apron.
                PadRound(_caro.x, _caro.y, 35f, _top + 1.6f + CaroDeckY);
                PadRound(_caro.x, _caro.y, CaroApron, _top + 1.6f);
                // The beds sit 44 to either side and ApronIn back from the path. Atan2(face.x,
                // face.y) inverts AddCart's (sin yaw, cos yaw) convention, so each bed is aligned
                // with face.
                _bedRecs.Add(new BedRec { x = _caro.x + side.x * 44f - face.x * ApronIn, z = _caro.y + side.y * 44f - face.y * ApronIn, rx = 12f, rz = 5f, yaw = Mathf.Atan2(face.x, face.y) });
                _bedRecs.Add(new BedRec { x = _caro.x - side.x * 44f - face.x * ApronIn, z = _caro.y - side.y * 44f - face.y * ApronIn, rx = 12f, rz = 5f, yaw = Mathf.Atan2(face.x, face.y) });
                Vector2 cart = _caro + face * 58f + side * 30f;
                // The cart sits 58 out toward the path and 30 to one side, and is only added if
                // ClearFor passes. Its yaw makes it face -side.
                if (ClearFor(cart.x, cart.y, 7f, false, 1f, 20f)) AddCart(cart.x, cart.y, Mathf.Atan2(-side.x, -side.y));
            }
            // Three independent tries; only the gazebos FindSite accepts go into _gazebos.
            if (FindSite("gazebo", _cx - _w * 0.32f, _cz + _d * 0.39f, 32f, 220f, false, 8f, out gz)) _gazebos.Add(gz);
            if (FindSite("gazebo", _cx - _w * 0.24f, _cz + _d * 0.035f, 32f, 200f, false, 8f, out gz)) _gazebos.Add(gz);
            if (FindSite("gazebo", _cx + _w * 0.30f, _cz + _d * 0.45f, 32f, 200f, false, 8f, out gz)) _gazebos.Add(gz);
        }

        /// <summary>After the knolls are built: pad each gazebo at its ground height and link it to the
        /// nearest path.</summary>
        private static void PlanAfterKnolls()
        {
            // This uses KnollAt for the ground height, so the knolls must already exist when it
            // runs.
            foreach (var gz in _gazebos)
            {
                float h = _top + KnollAt(gz.x, gz.y);
                PadRound(gz.x, gz.y, ApronIn, h + 1.6f);
                Vector2 p = NearestPathPoint(gz.x, gz.y, out Vector2 st, out _), t = p - gz;
                Vector2 o = t.normalized;
                // The link starts 21 from the gazebo centre along the direction to the nearest
                // path point.
                _links.Add(new LinkRec { a = gz + o * 21f, b = p, half = 3.6f });
            }
        }

        /// <summary>Unit vector of the playground's face toward its path (+x, -x, +z, -z).</summary>
        private static Vector2 PlayOut()
        {
            // Any value of _playSide other than 0, 1 or 2 yields Vector2.down.
            return _playSide == 0 ? Vector2.right : (_playSide == 1 ? Vector2.left : (_playSide == 2 ? Vector2.up : Vector2.down));
        }

        /// <summary>The gate in the middle of the playground's path-facing side.</summary>
        private static Vector2 PlayGate()
        {
            Vector2 o = PlayOut();
            // The unit face vector is scaled by the half-extents. For example, side 2 gives _play
            // + (0, 40), the middle of the +z edge.
            return _play + new Vector2(o.x * PlayHX, o.y * 40f);
        }

        /// <summary>
        /// Besides the cart record, this reserves a radius-9 site and adds a post spot 7.5 behind
        /// the cart at surface height, converted to scene units with yaw in degrees. With yaw 0,
        /// face is (0, 1) and the spot lands at (x, z - 7.5).
        /// </summary>
        private static void AddCart(float x, float z, float yaw)
        {
            _cartRecs.Add(new CartRec { x = x, z = z, yaw = yaw });
            _sites.Add(new Site { what = "cart", x = x, z = z, r = 9f });
            Vector2 face = new Vector2(Mathf.Sin(yaw), Mathf.Cos(yaw));
            float standY = SurfaceHeightAt(x - face.x * 7.5f, z - face.y * 7.5f);
            PostSpots.Add(new PostSpot { at = new Vector3(x - face.x * 7.5f, standY, z - face.y * 7.5f) / U, yaw = yaw * Mathf.Rad2Deg });
        }

        // ---------------------------------------------------------------- the boundary gates
        /// <summary>A gate where each end of a cross path meets the east or west boundary: a gravel
        /// apron, and where the ground inside is free, flanking beds and a cart.</summary>
        private static void PlanGates()
        {
            // With no raster paths, no gates are planned.
            if (_rasterPaths == null) return;
            foreach (var path in _rasterPaths)
            {
                // Only "cross" paths with at least two points count, and both their first and last
                // points are treated as gates.
                if (path.tag != "cross" || path.pts.Count < 2) continue;
                foreach (var end in new[] { path.pts[0], path.pts[path.pts.Count - 1] })
                {
                    bool west = end.x < _cx;
                    // The end's x only selects the side. The gate itself is pinned 2 inside the
                    // west (_x0) or east (_x1) boundary.
                    float gx = west ? _x0 + 2f : _x1 - 2f;
                    // Ends within 35 of an opening, or within 60 of the south or north boundary,
                    // get no gate.
                    if (NearOpening(gx, end.y, 35f) || end.y < _z0 + 60f || end.y > _z1 - 60f) continue;
                    float inX = west ? _x0 + 30f : _x1 - 30f;
                    // The test point 30 inside the boundary decides whether the gate gets beds, a
                    // cart and, in BuildGates, hedges.
                    bool dressed = !InKeepOut(inX, end.y, 40f) && !CourseWithin(inX, end.y, 30f);
                    _gateRecs.Add(new GateRec { x = gx, z = end.y, side = west ? -1f : 1f, dressed = dressed });
                    // The apron runs ApronIn deep from the boundary and GateHalf either side of
                    // the end's z. BuildGates rebuilds the same rectangle in gravel.
                    float ax0 = west ? _x0 : _x1 - ApronIn;
                    float ax1 = west ? _x0 + ApronIn : _x1;
                    PadRect(ax0, ax1, end.y - GateHalf, end.y + GateHalf, _top + 1.6f, 0f);
                    _sites.Add(new Site { what = "gate", x = west ? _x0 + 14f : _x1 - 14f, z = end.y, r = 20f });
                    if (!dressed) continue;
                    float inward = west ? 1f : -1f;
                    // The beds sit 13 inward and 16 beyond each edge of the apron.
                    _bedRecs.Add(new BedRec { x = gx + inward * 13f, z = end.y + GateHalf + 16f, rx = 5f, rz = 9f, yaw = 0f });
                    _bedRecs.Add(new BedRec { x = gx + inward * 13f, z = end.y - GateHalf - 16f, rx = 5f, rz = 9f, yaw = 0f });
                    // The cart is tried at +24 and then at -24. The break limits each gate to one
                    // cart. Yaw pi gives face (0, -1), so the +24 cart faces back toward the gate
                    // line.
                    foreach (float s in new[] { 1f, -1f })
                    {
                        float cx = gx + inward * 36f, cz = end.y + s * 24f;
                        if (ClearFor(cx, cz, 7f, false, 1f, 20f))
                        {
                            AddCart(cx, cz, s > 0f ? Mathf.PI : 0f);
                            break;
                        }
                    }
                }
            }
        }

        // ---------------------------------------------------------------- the summit terrace
        /// <summary>Looks for a clear spot on the pond's shore for the terrace: a raised deck with a north
        /// stair down to a round fountain plaza and a south stair to the ground, tried at a few offsets
        /// along the shore.</summary>
        private static void PlanTerrace()
        {
            // This is reset first, so a failed search leaves BuildTerrace doing nothing.
            _terOK = false;
            if (_pondR <= 0f) return;
            // The centre position is tried first, then offsets alternating west and east at
            // growing distance; the first clear one wins.
            foreach (float shift in new[] { 0f, -20f, 20f, -40f, 40f, -60f, 60f })
            {
                float ox = _pondX - _w * 0.08f + shift;
                float shore = float.MaxValue;
                bool onShore = true;
                // The shore is sampled every 8 units across the plaza's diameter. shore keeps the
                // lowest z, and a NaN anywhere rejects this offset.
                for (float x = ox - Rp; x <= ox + Rp + 0.01f; x += 8f)
                {
                    float sz = ShoreZ(x);
                    if (float.IsNaN(sz)) { onShore = false; break; }
                    shore = Mathf.Min(shore, sz);
                }
                if (!onShore) continue;

                // The plaza's north edge (oz + Rp) ends 10 short of the lowest shore point. The
                // deck's north edge zN is 16 north of the plaza's south rim, the deck is 54 deep,
                // and the south stair descends SouthRun further south to zFoot. For example, with
                // shore = 500, oz = 490 - Rp.
                float oz = shore - 10f - Rp;
                float zN = oz - Rp + 16f;
                float zS = zN - 54f;
                float zFoot = zS - SouthRun;
                bool clear = true;
                // An 8-unit grid from just south of the stair foot to the plaza's north edge is
                // tested. Only points inside the radius-68 plaza circle, or in the deck band (z at
                // most zN + 2, within 84 of ox), must avoid keep-outs, the course, openings,
                // paths, lawns and the pond.
                for (float z = zFoot - 4f; z <= oz + Rp && clear; z += 8f)
                {
                    for (float x = ox - TerHalf - 4f; x <= ox + TerHalf + 4f && clear; x += 8f)
                    {
                        bool inPlaza = (x - ox) * (x - ox) + (z - oz) * (z - oz) <= 68f * 68f;
                        bool inDeck = z <= zN + 2f && Mathf.Abs(x - ox) <= 84f;
                        if ((inPlaza || inDeck)
                            && (InKeepOut(x, z, 0f) || CourseWithin(x, z, 4f) || NearOpening(x, z, 30f)
                                || PathWithin(x, z, 6f) || LawnWithin(x, z, 0f) || PondWithin(x, z, 5f)))
                            clear = false;
                    }
                }
                if (!clear) continue;

                _terOK = true;
                // These fields carry the accepted layout to BuildTerrace, which recomputes zFoot
                // from _zS and SouthRun.
                _ox = ox; _oz = oz; _zN = zN; _zS = zS; _shore = shore;
                Vector2 near = NearestPathPoint(ox, zFoot - 1f, out _, out float pathHalf);
                _spur = false;
                // A spur is considered only when the nearest path lies between 4 and 220 south of
                // the stair foot and within 40 of it in x.
                if (zFoot - near.y > 4f && zFoot - near.y < 220f && Mathf.Abs(near.x - ox) < 40f)
                {
                    // The spur starts 1.5 inside the path's north edge (near.y + pathHalf), so it
                    // overlaps the path.
                    _spurZ0 = near.y + pathHalf - 1.5f;
                    bool spurClear = true;
                    for (float z = _spurZ0 + 6f; z < zFoot; z += 6f)
                    {
                        if (InKeepOut(ox, z, 10f) || CourseWithin(ox, z, 10f) || NearOpening(ox, z, 20f))
                        {
                            spurClear = false;
                            break;
                        }
                    }
                    // The spur is kept only if every 6-unit probe along its centreline is clear
                    // and it is longer than 2.
                    _spur = spurClear && zFoot - _spurZ0 > 2f;
                }
                PadRect(ox - NorthHalf, ox + NorthHalf, zN, zN + NorthRun, _top + 8f, -0.45714286f);
                PadRect(ox - SouthHalf, ox + SouthHalf, zFoot, zS, _top + 1.6f, 0.4f);
                // The deck pad at _top + 8 matches H = 8 in BuildTerrace, and the plaza pad at
                // _top + 1.6 matches Yp.
                PadRect(ox - TerHalf, ox + TerHalf, zS, zN, _top + 8f, 0f);
                PadRound(ox, oz, Rp, _top + 1.6f);
                if (_spur) PadRect(ox - 10f, ox + 10f, _spurZ0, zFoot, _top + 1.6f, 0f);

                float hx = 88f, hz = (oz + Rp - zFoot) * 0.5f + 8f;
                // The site is centred midway between the stair foot and the plaza's north edge.
                // Its radius is the half-diagonal of an 88 by hz half-box, enough to cover the
                // corners.
                _sites.Add(new Site { what = "terrace", x = ox, z = (oz + Rp + zFoot) * 0.5f, r = Mathf.Sqrt(hx * hx + hz * hz) });
                foreach (float deg in new[] { 52f, 128f })
                {
                    float a = deg * Mathf.Deg2Rad;
                    // Angles run from +x toward +z, so 52 and 128 degrees put both lamps on the
                    // plaza's north (pond) half, 69 from its centre.
                    _siteLamps.Add(new Vector2(ox + Mathf.Cos(a) * 69f, oz + Mathf.Sin(a) * 69f));
                }
                foreach (float deg in new[] { 24f, 156f, -22f, -158f })
                {
                    float a = deg * Mathf.Deg2Rad;
                    float bx = ox + Mathf.Cos(a) * 77f, bz = oz + Mathf.Sin(a) * 77f;
                    // A bed is kept only north of the deck edge and at least 6 from the pond. A
                    // yaw of pi/2 - a makes face = (cos a, sin a), aligning each bed radially.
                    if (bz >= zN + 4f && !PondWithin(bx, bz, 6f))
                        _bedRecs.Add(new BedRec { x = bx, z = bz, rx = 12f, rz = 5f, yaw = -a + Mathf.PI * 0.5f });
                }
                _bedRecs.Add(new BedRec { x = ox - 52f, z = zS - 6f, rx = 22f, rz = 3.6f, yaw = 0f });
                _bedRecs.Add(new BedRec { x = ox + 52f, z = zS - 6f, rx = 22f, rz = 3.6f, yaw = 0f });
                // Yaw -pi/2 gives face (-1, 0), so this cart, east of the plaza centre, faces
                // west.
                AddCart(ox + 50f, oz - 7f, -Mathf.PI * 0.5f);
                PostSpots.Add(new PostSpot { at = new Vector3(ox - 16f, _top + 1.6f, oz + Rp - 7f) / U, yaw = 0f, feeder = true });
                return;
            }
        }

        private static void BuiltBegin()
        {
            // Every kit is replaced, so anything pooled by an earlier build pass is dropped here.
            _kStone = new Kit(false, false);
            _kPave = new Kit(false, false);
            _kTimber = new Kit(false, false);
            _kPaint = new Kit(false, false);
            _kRoof = new Kit(false, false);
            _kColour = new Kit(true, false);
            _kIron = new Kit(false, false);
            _kRubber = new Kit(false, false);
            _kSolid = new Kit(false, false);
            _kWater = new Kit(false, false);
            _kFall = new Kit(false, true);
            _kGravel = new Kit(false, false);
            _kHedge = new Kit(false, false);
            // The nine glow kits back the 3x3 lattice that GlowAt indexes.
            _kGlow = new Kit[9];
            for (int i = 0; i < 9; i++) _kGlow[i] = new Kit(false, false);
            _swings.Clear();
        }

        /// <summary>The pooled glow kit of the 3x3 lattice cell holding (x, z).</summary>
        private static Kit GlowAt(float x, float z)
        {
            // Max(1, cell) guards the division against zero or tiny cells. x rounds to a cell
            // clamped to -1..1 and z to a cell clamped to 2..4, so the index is always 0..8. For
            // example, x = 0 and z = 3 * _cellZ give index 1 + 3 = 4.
            int gx = Mathf.Clamp(Mathf.RoundToInt(x / Mathf.Max(1f, _cellX)), -1, 1);
            int gz = Mathf.Clamp(Mathf.RoundToInt(z / Mathf.Max(1f, _cellZ)), 2, 4);
            return _kGlow[(gx + 1) + 3 * (gz - 2)];
        }

        /// <summary>An invisible walkable slab from a to b (park units) so a stair climbs smoothly.</summary>
        private static void Ramp(Transform root, string name, Vector3 a, Vector3 b, float width)
        {
            Vector3 pa = a / U, pb = b / U;
            Vector3 run = pb - pa;
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            Quaternion rot = Quaternion.LookRotation(run.normalized, Vector3.up);
            Vector3 up = rot * Vector3.up;
            // The 0.12-thick box is lowered half its thickness along its own up, so its top face
            // lies on the line from a to b.
            go.transform.SetPositionAndRotation((pa + pb) * 0.5f - up * 0.06f, rot);
            go.AddComponent<BoxCollider>().size = new Vector3(width / U, 0.12f, run.magnitude);
        }

        private static void BuildTerrace(Transform root)
        {
            // Nothing is built unless PlanTerrace found a clear site.
            if (!_terOK) return;
            float ox = _ox, oz = _oz, zN = _zN, zS = _zS;
            float zFoot = zS - SouthRun;
            float T = _top, H = 8f;

            // A zero-length span is widened to 2.4, so passing a line gives a 2.4-wide cap. Both
            // spans under 0.5 draws nothing.
            void Coping(float x0, float x1, float z0, float z1)
            {
                if (x1 - x0 < 0.5f && z1 - z0 < 0.5f) return;
                _kStone.Box((x0 + x1) * 0.5f, T + H, (z0 + z1) * 0.5f, Mathf.Max(2.4f, x1 - x0), 1.2f, Mathf.Max(2.4f, z1 - z0), 0f);
            }

            float Yp = T + 1.6f;
            // The deck and its paving.
            _kStone.Box(ox, T + (H - 0.5f) * 0.5f, (zS + zN) * 0.5f, 160f, H - 0.5f, zN - zS, 0f);
            _kPave.Box(ox, T + H - 0.25f, (zS + zN) * 0.5f, 159.6f, 0.5f, zN - zS - 0.4f, 0f);
            // The north and south copings stop at the stair openings (NorthHalf, SouthHalf); the
            // last two run along the east and west edges.
            Coping(ox - TerHalf - 0.6f, ox - NorthHalf, zN - 1.2f, zN - 1.2f);
            Coping(ox + NorthHalf, ox + TerHalf + 0.6f, zN - 1.2f, zN - 1.2f);
            Coping(ox - TerHalf - 0.6f, ox - SouthHalf, zS + 1.2f, zS + 1.2f);
            Coping(ox + SouthHalf, ox + TerHalf + 0.6f, zS + 1.2f, zS + 1.2f);
            Coping(ox - TerHalf + 0.6f, ox - TerHalf + 0.6f, zS, zN);
            Coping(ox + TerHalf - 0.6f, ox + TerHalf - 0.6f, zS, zN);

            float railY = T + H + 0.6f;
            Balustrade(new Vector3(ox - TerHalf + 1.2f, railY, zN - 1.2f), new Vector3(ox - NorthHalf - 1f, railY, zN - 1.2f));
            Balustrade(new Vector3(ox + NorthHalf + 1f, railY, zN - 1.2f), new Vector3(ox + TerHalf - 1.2f, railY, zN - 1.2f));
            Balustrade(new Vector3(ox - TerHalf + 1.2f, railY, zS + 1.2f), new Vector3(ox - SouthHalf - 1f, railY, zS + 1.2f));
            Balustrade(new Vector3(ox + SouthHalf + 1f, railY, zS + 1.2f), new Vector3(ox + TerHalf - 1.2f, railY, zS + 1.2f));
            Balustrade(new Vector3(ox - TerHalf + 1.2f, railY, zS + 3f), new Vector3(ox - TerHalf + 1.2f, railY, zN - 3f));
            Balustrade(new Vector3(ox + TerHalf - 1.2f, railY, zS + 3f), new Vector3(ox + TerHalf - 1.2f, railY, zN - 3f));

            // Yaw 0 aligns the benches with the deck edge, 9 inside the north edge.
            foreach (float dx in new[] { -64f, -45f, 45f, 64f })
                StoneBench(ox + dx, T + H, zN - 9f, 0f);
            foreach (float dx in new[] { -32f, 32f })
            {
                _kStone.Box(ox + dx, T + H + 2.4f, zN - 6.5f, 7.5f, 4.8f, 7.5f, 0f);
                _kStone.Box(ox + dx, T + H + 4.9f, zN - 6.5f, 8.6f, 0.6f, 8.6f, 0f);
                // Only the ball's position is stored here for later use.
                _planterBalls.Add(new Vector3(ox + dx, T + H + 5.2f, zN - 6.5f));
            }

            // North stair down to the plaza, south stair down to the ground.
            float northRise = (H - 1.6f) / 5f, northTread = 2.8f;
            for (int q = 1; q <= 4; q++)
                _kStone.Box(ox, T + (H - q * northRise) * 0.5f, zN + (q - 0.5f) * northTread, 52f, H - q * northRise, northTread, 0f);
            float southRise = (H - 1.6f) / 5f, southTread = 3.2f;
            // Five steps climb north from zFoot. Step q tops at T + 1.6 + q * 1.28, so step 5
            // reaches T + 8, the deck level.
            for (int q = 1; q <= 5; q++)
                _kStone.Box(ox, T + (1.6f + q * southRise) * 0.5f, zFoot + (q - 0.5f) * southTread, 44f, 1.6f + q * southRise, southTread, 0f);
            foreach (float s in new[] { -1f, 1f })
            {
                // The cheek walls come in three segments per side, with heights changing by (H -
                // 1.6) / 3 per segment. The north walls step down from H + 0.6. The south walls
                // step up to 2.2 + 3 * 2.133 = 8.6, which is H + 0.6 at the deck.
                for (int t = 0; t < 3; t++)
                {
                    float nh = H + 0.6f - t * (H - 1.6f) / 3f;
                    float nz = zN + t * NorthRun / 3f;
                    _kStone.Box(ox + s * 28f, T + nh * 0.5f, nz + NorthRun / 6f, 4f, nh, NorthRun / 3f, 0f);
                    float sh = 2.2f + (t + 1) * (H - 1.6f) / 3f;
                    float sz = zFoot + t * SouthRun / 3f;
                    _kStone.Box(ox + s * 24f, T + sh * 0.5f, sz + SouthRun / 6f, 4f, sh, SouthRun / 3f, 0f);
                }
            }
            // The invisible ramps span the same widths as the stairs (52 and 44), so walking
            // follows a smooth slope over the stepped boxes.
            Ramp(root, "ParkTerraceStairsNorth", new Vector3(ox, Yp, zN + NorthRun), new Vector3(ox, T + H, zN), 52f);
            Ramp(root, "ParkTerraceStairsSouth", new Vector3(ox, Yp, zFoot), new Vector3(ox, T + H, zS), 44f);

            // The fountain plaza.
            _kPave.Disc(ox, oz, Yp, Rp, 40, true, 0f);
            // The plaza ring spans radius 62.2 to 64.6 and rises from T to 0.35 above the paving.
            _kStone.Ring(ox, oz, T, Yp + 0.35f, 62.2f, 64.6f, 40);
            if (_spur)
            {
                // The gravel sits 0.015 below the pad surface at T + 1.6.
                float y = T + 1.6f - 0.015f;
                _kGravel.Quad(new Vector3(ox - 10f, y, _spurZ0), new Vector3(ox + 10f, y, _spurZ0), new Vector3(ox + 10f, y, zFoot), new Vector3(ox - 10f, y, zFoot), Vector3.up);
                float kerbZ0 = _spurZ0 + 2.5f;
                // The kerbs start 2.5 north of the spur's start and are drawn only if they would
                // be longer than 1.
                if (zFoot - kerbZ0 > 1f)
                {
                    _kStone.Box(ox - 10.6f, T + 0.9f, (kerbZ0 + zFoot) * 0.5f, 1.2f, 1.8f, zFoot - kerbZ0, 0f);
                    _kStone.Box(ox + 10.6f, T + 0.9f, (kerbZ0 + zFoot) * 0.5f, 1.2f, 1.8f, zFoot - kerbZ0, 0f);
                }
            }
            foreach (float deg in new[] { 28f, 152f, -30f, -150f })
            {
                float a = deg * Mathf.Deg2Rad;
                float bx = ox + Mathf.Cos(a) * 42f, bz = oz + Mathf.Sin(a) * 42f;
                // Benches in the band south of the north stair's landing and within 32 of its
                // centreline are skipped. For example, -30 degrees puts bx 36.4 from ox, so that
                // bench stays.
                if (bz < zN + NorthRun + 3f && Mathf.Abs(bx - ox) < 32f) continue;
                // Atan2(ox - bx, oz - bz) gives a yaw whose face points at the plaza centre.
                StoneBench(bx, Yp, bz, Mathf.Atan2(ox - bx, oz - bz));
            }
            foreach (float dx in new[] { -36f, 0f, 36f })
                _kTimber.Prism(ox + dx, oz + Rp - 0.5f, T, T + 6.5f, 0.9f, 0.75f, 6, 0f, true, false);
            BuildFountain(root, ox, oz, Yp);
        }

        /// <summary>A stone balustrade from a to b: plinth, handrail, and balusters with a pier at each
        /// end and every ninth post.</summary>
        private static void Balustrade(Vector3 a, Vector3 b)
        {
            Vector3 run = b - a;
            float len = run.magnitude;
            // Runs shorter than 3 get no balustrade.
            if (len < 3f) return;
            Vector3 dir = run / len;
            float yaw = Mathf.Atan2(dir.x, dir.z);
            Vector3 mid = (a + b) * 0.5f;
            _kStone.Box(mid.x, a.y + 0.35f, mid.z, 2f, 0.7f, len, yaw);
            _kStone.Box(mid.x, a.y + 5.3f, mid.z, 2.6f, 0.8f, len + 1f, yaw);
            // There are about len / 2.3 intervals, at least 2. Positions 0, n and every multiple
            // of 9 become piers, and the rest become two tapered prisms. For example, len 23 gives
            // n = 10, with piers at 0, 9 and 10.
            int n = Mathf.Max(2, Mathf.RoundToInt(len / 2.3f));
            for (int i = 0; i <= n; i++)
            {
                Vector3 p = a + dir * (len * i / n);
                if (i == 0 || i == n || i % 9 == 0)
                {
                    _kStone.Box(p.x, a.y + 2.8f, p.z, 2.4f, 5.6f, 2.4f, yaw);
                }
                else
                {
                    _kStone.Prism(p.x, p.z, a.y + 0.7f, a.y + 2.8f, 0.42f, 0.62f, 6, 0f, false, false);
                    _kStone.Prism(p.x, p.z, a.y + 2.8f, a.y + 4.9f, 0.62f, 0.4f, 6, 0f, false, false);
                }
            }
        }

        private static void StoneBench(float x, float y, float z, float yaw)
        {
            _stoneSeats.Add(new Vector4(x, y, z, yaw));
            // across is the horizontal vector square to the face direction (sin yaw, cos yaw). The
            // two legs sit 4.4 either side along it, under a seat topping out at y + 3.55.
            Vector3 across = new Vector3(Mathf.Cos(yaw), 0f, -Mathf.Sin(yaw));
            _kStone.Box(x, y + 3.1f, z, 12f, 0.9f, 3.8f, yaw);
            _kStone.Box(x + across.x * 4.4f, y + 1.35f, z + across.z * 4.4f, 1.6f, 2.7f, 3.2f, yaw);
            _kStone.Box(x - across.x * 4.4f, y + 1.35f, z - across.z * 4.4f, 1.6f, 2.7f, 3.2f, yaw);
        }

        /// <summary>Three-tier fountain: basin, two bowls with overflow sheets, six arching water arcs,
        /// and a separately emitted jet at the top.</summary>
        private static void BuildFountain(Transform root, float ox, float oz, float Yp)
        {
            // The tiers are a basin with water at +3.4, a bowl at +11.05 and a top bowl at +18.3,
            // each with a stone rim. A skirt in _kFall hangs below each upper rim.
            _kStone.Ring(ox, oz, Yp - 0.2f, Yp + 4.4f, 24f, 27f, 32);
            _kStone.Ring(ox, oz, Yp + 4.4f, Yp + 4.4f + 0.7f, 23.4f, 27.6f, 32);
            _kWater.Disc(ox, oz, Yp + 3.4f, 24f, 32, true, 0f);
            _kStone.Prism(ox, oz, Yp, Yp + 9f, 4.4f, 3f, 10, 0f, false, false);
            _kStone.Prism(ox, oz, Yp + 8.6f, Yp + 11.2f, 3f, 12.6f, 16, 0f, false, false);
            _kStone.Ring(ox, oz, Yp + 10.5f, Yp + 11.5f, 11.6f, 12.9f, 24);
            _kWater.Disc(ox, oz, Yp + 11.05f, 11.6f, 24, true, 0f);
            _kStone.Prism(ox, oz, Yp + 11f, Yp + 17f, 1.9f, 1.35f, 8, 0f, false, false);
            _kStone.Prism(ox, oz, Yp + 16.6f, Yp + 18.4f, 1.35f, 6.3f, 12, 0f, false, false);
            _kStone.Ring(ox, oz, Yp + 18f, Yp + 18.7f, 5.7f, 6.5f, 16);
            _kWater.Disc(ox, oz, Yp + 18.3f, 5.7f, 16, true, 0f);
            _kStone.Ico(ox, Yp + 19.6f, oz, 1.3f, 1.2f, 0f);
            _kFall.Skirt(ox, oz, Yp + 11.1f, Yp + 18.4f, 7f, 6.4f, 16, true, 0f);
            _kFall.Skirt(ox, oz, Yp + 3.5f, Yp + 11.1f, 13.8f, 12.9f, 24, true, 0f);

            for (int k = 0; k < 6; k++)
            {
                // There are six arcs 60 degrees apart, rotated by 0.26 rad. Each arc has 9 points
                // moving from r 23.2 to 14.5, rising on a sine arch of 6.5 while dropping 2.2
                // linearly. For example, t = 0.5 gives r = 18.85 and y = Yp + 10.2.
                float a = k * Mathf.PI / 3f + 0.26f;
                float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                Vector3 prev = default(Vector3);
                for (int s = 0; s <= 8; s++)
                {
                    float t = s / 8f;
                    float r = Mathf.Lerp(23.2f, 14.5f, t);
                    float y = Yp + 4.4f + 0.4f + Mathf.Sin(t * Mathf.PI) * 6.5f - t * 2.2f;
                    var pt = new Vector3(ox + ca * r, y, oz + sa * r);
                    // Each consecutive pair of points becomes one strut, giving 8 struts per arc.
                    if (s > 0) _kFall.Strut(prev, pt, 0.55f);
                    prev = pt;
                }
                // Every arc's glow pad uses the kit of the fountain centre's cell, not its own
                // position.
                GlowAt(ox, oz).Box(ox + ca * 22.8f, Yp + 3.4f + 0.05f, oz + sa * 22.8f, 1.6f, 0.4f, 1.6f, a);
            }

            // The jet is built around the origin in its own kit, emitted as a separate object, and
            // then moved into place in scene units. _jet keeps its transform only when Emit
            // returns an object.
            var jetKit = new Kit(false, true);
            jetKit.Skirt(0f, 0f, 0f, 8f, 0.9f, 0.18f, 8, true, 0f);
            GameObject jet = jetKit.Emit(root, "ParkFountainJet~nomerge", _mFall, false, false, null);
            if (jet != null)
            {
                jet.transform.position = new Vector3(ox, Yp + 19.9f, oz) / U;
                _jet = jet.transform;
            }
        }

        /// <summary>Each planned gate: gravel apron, two lit iron posts, and on dressed gates a hedge
        /// along the boundary on either side.</summary>
        private static void BuildGates(Transform root)
        {
            foreach (var gate in _gateRecs)
            {
                // gate.side is -1 for west and +1 for east, so inward points into the park.
                float inward = -gate.side;
                // The gravel sits 0.015 below the apron pad at _top + 1.6.
                float y = _top + 1.6f - 0.015f;
                float ax0 = gate.side < 0f ? _x0 : _x1 - ApronIn;
                float ax1 = gate.side < 0f ? _x0 + ApronIn : _x1;
                _kGravel.Quad(new Vector3(ax0, y, gate.z - GateHalf), new Vector3(ax1, y, gate.z - GateHalf), new Vector3(ax1, y, gate.z + GateHalf), new Vector3(ax0, y, gate.z + GateHalf), Vector3.up);
                foreach (float s in new[] { -1f, 1f })
                {
                    float pz = gate.z + s * 18.5f;
                    float py = _top + PierTop;
                    // Each post, 18.5 either side of the gate, is an iron base, a glow box from
                    // the kit for its lattice cell, and a four-sided cap turned 45 degrees.
                    _kIron.Prism(gate.x, pz, py, py + 1.2f, 1.4f, 1.1f, 6, 0f, true, false);
                    GlowAt(gate.x, pz).Box(gate.x, py + 2.6f, pz, 1.9f, 2.6f, 1.9f, 0f);
                    _kIron.Prism(gate.x, pz, py + 3.9f, py + 5f, 1.6f, 0.2f, 4, Mathf.PI * 0.25f, true, false);
                }
                if (!gate.dressed) continue;
                foreach (float s in new[] { -1f, 1f })
                {
                    // The hedges run from 22 to 51 either side of the gate, 7.5 inward. A side is
                    // skipped when its midpoint is near an opening or the course.
                    float hz0 = gate.z + s * 22f, hz1 = gate.z + s * 51f;
                    float hx = gate.x + inward * 7.5f;
                    if (!NearOpening(hx, (hz0 + hz1) * 0.5f, 20f) && !CourseWithin(hx, (hz0 + hz1) * 0.5f, 6f))
                        Hedge(new Vector2(hx, hz0), new Vector2(hx, hz1), 6f, 4f);
                }
            }
        }
    }
}
