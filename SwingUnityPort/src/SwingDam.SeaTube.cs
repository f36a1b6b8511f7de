/*
 * Builds the sea tube from the arc-length curve TubeAt. The walkway, glass arch, rings, underside
 * and floor glow go into five meshes, and the tube also gets stepped box colliders, pylons, lamps
 * and an end vestibule whose door is tied to the yard lift. SeaTube stores the tube's start, end
 * and seven interior points, and SeaRoute reads them when it rebuilds PierCasePath, so SeaRoute
 * must run after SeaTube. FloorUnder takes the highest known floor at or just below a query
 * height, tested against the shell disc and then each sea-route piece. The remaining methods check
 * the sea shaders, make the sea materials (with a plain fallback) and set the sea's global shader
 * values.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        static void SeaTube(Transform root)
        {
            Transform d = Group("Sea tube", root);
            var floor = new MeshB { uvScale = 0.8333333f };
            var glass = new MeshB();
            var rings = new MeshB();
            var under = new MeshB();
            var glow = new MeshB();
            float sig = TubeLen;
            // Each segment is at most one unit of arc long: a TubeLen of 37.4 gives 38 segments of
            // about 0.984.
            int n = Mathf.CeilToInt(sig);
            Transform cols = Group("Tube colliders", d);
            const int S = 16;
            for (int k = 0; k < n; k++)
            {
                float s0 = sig * k / n, s1 = sig * (k + 1) / n;
                // The third out value is the sideways vector used for every offset below. The
                // second is unused here.
                Vector3 p0 = TubeAt(s0, out Vector3 __, out Vector3 l0);
                Vector3 p1 = TubeAt(s1, out Vector3 __2, out Vector3 l1);
                // The walkway spans 1.3 either side of the centre line, 2.6 wide, and faces up.
                floor.Quad(p0 - l0 * 1.3f, p0 + l0 * 1.3f, p1 + l1 * 1.3f, p1 - l1 * 1.3f, Vector3.up);
                // Two glow strips stand 1.25 out on each side, from 0.05 above the deck up to
                // SchAnthiasLen, each facing inward.
                foreach (float side in new[] { -1f, 1f })
                    glow.Quad(p0 + l0 * side * 1.25f + Vector3.up * 0.05f, p1 + l1 * side * 1.25f + Vector3.up * 0.05f,
                        p1 + l1 * side * 1.25f + Vector3.up * SchAnthiasLen, p0 + l0 * side * 1.25f + Vector3.up * SchAnthiasLen, -l0 * side);
                // The underside is a bottom face 0.45 below the deck plus two side skirts that
                // close the 0.45 gap, facing down and outward.
                under.Quad(p0 - l0 * 1.3f + Vector3.down * 0.45f, p0 + l0 * 1.3f + Vector3.down * 0.45f,
                    p1 + l1 * 1.3f + Vector3.down * 0.45f, p1 - l1 * 1.3f + Vector3.down * 0.45f, Vector3.down);
                foreach (float side in new[] { -1f, 1f })
                    under.Quad(p0 + l0 * side * 1.3f, p1 + l1 * side * 1.3f, p1 + l1 * side * 1.3f + Vector3.down * 0.45f,
                        p0 + l0 * side * 1.3f + Vector3.down * 0.45f, l0 * side);
                // The glass is built by hand so each vertex gets its own normal; each of the S
                // slices steps the arch angle by π/ROut.
                for (int i = 0; i < S; i++)
                {
                    Vector3 py0 = TubeArchAt(p0, l0, Mathf.PI * i / ROut, 0f);
                    Vector3 py1 = TubeArchAt(p0, l0, Mathf.PI * (i + 1) / ROut, 0f);
                    Vector3 pt0 = TubeArchAt(p1, l1, Mathf.PI * i / ROut, 0f);
                    Vector3 pt1 = TubeArchAt(p1, l1, Mathf.PI * (i + 1) / ROut, 0f);
                    Vector3 n0, n1, m0, m1;
                    // Dividing the cosine by 1.3 and the sine by 2.9 gives the normal of an
                    // ellipse 1.3 wide at half-width and 2.9 high, so the shading follows that
                    // curved section.
                    n0 = (l0 * Mathf.Cos(Mathf.PI * i / ROut) / 1.3f + Vector3.up * Mathf.Sin(Mathf.PI * i / ROut) / 2.9f).normalized;
                    n1 = (l0 * Mathf.Cos(Mathf.PI * (i + 1) / ROut) / 1.3f + Vector3.up * Mathf.Sin(Mathf.PI * (i + 1) / ROut) / 2.9f).normalized;
                    m0 = (l1 * Mathf.Cos(Mathf.PI * i / ROut) / 1.3f + Vector3.up * Mathf.Sin(Mathf.PI * i / ROut) / 2.9f).normalized;
                    m1 = (l1 * Mathf.Cos(Mathf.PI * (i + 1) / ROut) / 1.3f + Vector3.up * Mathf.Sin(Mathf.PI * (i + 1) / ROut) / 2.9f).normalized;
                    // The UV u coordinate is arc length along the tube and v is height above the
                    // centre-line point, so textures run along the tube.
                    int a0 = glass.Vert(py0, n0, new Vector2(s0, py0.y - p0.y));
                    int a1 = glass.Vert(py1, n1, new Vector2(s0, py1.y - p0.y));
                    int b1 = glass.Vert(pt1, m1, new Vector2(s1, pt1.y - p1.y));
                    int b0 = glass.Vert(pt0, m0, new Vector2(s1, pt0.y - p1.y));
                    // The two triangles a0-a1-b1 and a0-b1-b0 share one winding; changing their
                    // order flips which side of the glass faces out.
                    glass.t.Add(a0); glass.t.Add(a1); glass.t.Add(b1);
                    glass.t.Add(a0); glass.t.Add(b1); glass.t.Add(b0);
                }
                // Colliders go on every other segment and each spans up to 2 units, so with
                // segments of at most one unit, neighbouring boxes meet or overlap. The last box
                // is cut off at sig.
                if (k % 2 == 0)
                {
                    float s1c = Mathf.Min(sig, s0 + 2f);
                    // The floor slab runs from 0.45 below the deck up to the deck itself. The
                    // walls sit just outside the 1.25 glow line, and the roof spans 2.8 to 3.1.
                    TubeBox(cols, "Tube floor", s0, s1c, -1.4f, YColRank, -0.45f, 0f);
                    TubeBox(cols, "Tube wall", s0, s1c, -1.55f, -1.25f, 0.1f, 2.4f);
                    TubeBox(cols, "Tube wall", s0, s1c, 1.25f, AxPadR, 0.1f, 2.4f);
                    TubeBox(cols, "Tube roof", s0, s1c, -0.9f, 0.9f, 2.8f, 3.1f);
                }
            }
            // A ring every 3 units from 1.5 to before sig-0.5 traces the arch 0.1 outside the
            // glass and adds a beam across the underside.
            for (float s = 1.5f; s < sig - 0.5f; s += 3f)
            {
                Vector3 p = TubeAt(s, out Vector3 __3, out Vector3 l3);
                for (int i = 0; i < S; i++)
                    Prism(rings, TubeArchAt(p, l3, Mathf.PI * i / ROut, 0.1f), TubeArchAt(p, l3, Mathf.PI * (i + 1) / ROut, 0.1f), 0.08f);
                Prism(rings, p - l3 * 1.3f + Vector3.down * 0.45f, p + l3 * 1.3f + Vector3.down * 0.45f, 0.1f);
            }
            // fit counts pylons, so only the second, fourth and later pylons get a light fitting.
            int fit = 0;
            // A pylon every 6 units runs from SHFloor-9 up to the underside at p.y-0.45. For a
            // deck at SHFloor+1 that height is 9.55.
            for (float s = 3f; s < sig - 2f; s += 6f)
            {
                Vector3 p = TubeAt(s, out Vector3 l, out Vector3 __4);
                Cyl(d, "Tube pylon", _seaConcrete, new Vector3(p.x, SHFloor - 9f, p.z), 0.7f, p.y - 0.45f - (SHFloor - 9f));
                Box(d, "Tube lamp", _seaGlowWhite, p + Vector3.up * 2.68f, new Vector3(0.35f, 0.05f, 0.35f));
                if (fit++ % 2 == 1) Fitting("seatube", p + Vector3.up * 2.4f, 7f, 0.45f, new Color(0.6f, 0.8f, 1f), true, Vector3.down);
            }
            // Each mesh is built only after every segment has added its quads.
            MeshPiece(d, "Tube walkway", _floor, floor.Build("DamSeaTubeFloor"), false, true);
            MeshPiece(d, "Tube glass~nomerge", _seaGlass, glass.Build("DamSeaTubeGlass"), false, false);
            MeshPiece(d, "Tube rings", _seaFrame, rings.Build("DamSeaTubeRings"), false, false);
            MeshPiece(d, "Tube underside", _seaSteel, under.Build("DamSeaTubeUnder"), false, true);
            MeshPiece(d, "Tube floor light", _seaGlowBlue, glow.Build("DamSeaTubeGlow"), false, false);
            {
                // the tube's end: a short vestibule below the yard lift
                float yz0 = 31f;
                // The vestibule is 1.3 deep along z, from 31 to 32.3. Its floor, door and zone are
                // centred on or bounded by yz0 and yz1.
                float yz1 = 32.3f;
                Box(d, "Vestibule floor", _floor, new Vector3(LiftBU, -16.431656f, (yz0 + yz1) * 0.5f),
                    new Vector3(3f, 0.5f, yz1 - yz0 + 0.2f), default, true);
                foreach (float sz in new[] { -1f, 1f })
                    BoxAB(d, "Vestibule wall", _concWall,
                    new Vector3(LiftBU + sz * 1.3f, TubeEndL, yz0 - 0.1f),
                    new Vector3(LiftBU + sz * YT4R, -12.781656f, yz1), true, true);
                BoxAB(d, "Vestibule roof", _concWall, new Vector3(LiftBU - YT4R, -13.281656f, yz0 - 0.1f),
                    new Vector3(LiftBU + YT4R, -12.781656f, yz1), true, true);
                Box(d, "Vestibule lamp", _seaGlowWarm, new Vector3(LiftBU, -13.311656f, yz0 + 0.3f), new Vector3(0.5f, 0.06f, 0.5f));
                Fitting("seatube", new Vector3(LiftBU, -13.781656f, yz0 + 0.9f), 9f, YColRank,
                    new Color(1f, 0.72f, 0.42f), true, new Vector3(0f, -0.8f, -0.6f));
                Door(d, 11, "Sea tube door",
                    new Vector3(LiftBU, -14.731656f, (yz0 + yz1) * 0.5f),
                    new Vector3(2.6f, 2.9f, 0.3f), new Vector3(0f, 3f, 0f), _doorDark, true, true, false,
                    new Vector3(LiftBU, TubeEndL, (yz0 + yz1) * 0.5f), 0.3f, 0f,
                    "SEA TUBE", "YARD LIFT", true, true);
                // Index 11 ties together the door, its link to stop 0 of the yard lift and both
                // readers below.
                _doors[11].lift = _yardLift;
                _doors[11].liftStop = 0;
                // There are two readers, one on each side of the door, facing opposite ways.
                Reader(d, 11, new Vector3(20.22f, -14.981656f, yz0 + 0.2f), Vector3.left);
                Reader(d, 11, new Vector3(17.78f, -14.981656f, yz1 - 0.1f), Vector3.right);
                float aw = 1.86f;
                SeaColumn(d, LiftBU - aw, LiftBU + aw, yz0 - 0.12f, yz1, SHFloor - 9f, -12.731656f,
                    new[]
                    {
                        (0, LiftBU - aw, LiftBU + aw, SHFloor - 9f, -12.731656f),
                        (1, 17.68f, 20.32f, -16.651655f, -13.261656f)
                    });
                // Two zones tag the tube's volume and the vestibule with the same "seatube" key.
                AddZone("seatube",
                    new Vector3(17.5f, -19.381657f, 16.5f),
                    new Vector3(46.5f, -13.281656f, 31.05f));
                AddZone("seatube", new Vector3(17.7f, -16.681656f, yz0), new Vector3(20.3f, -13.281656f, yz1));
                // The start and end points are inset 0.8 and 0.6 from the tube's ends.
                SeaTubeStart = W(TubeAt(0.8f, out _, out _));
                SeaTubeEnd = W(TubeAt(sig - 0.6f, out _, out _));
                TubePath.Clear();
                // These are the seven interior points at eighths of the length: a sig of 40 gives
                // 5, 10, … 35.
                for (int i = 1; i < 8; i++) TubePath.Add(W(TubeAt(sig * i / 8f, out _, out _)));
            }
        }

        /// <summary>
        /// Places one box collider between two stations along the tube. Its centre sits at the mean
        /// sideways offset and mean height, and it turns to face along the chord between the two
        /// ends. The length is the chord plus 0.06, so back-to-back boxes overlap slightly. For
        /// example, a wall from -1.55 to -1.25 becomes a box 0.3 wide centred 1.4 to the left. The
        /// height y1-y0 expects y1 above y0.
        /// </summary>
        static void TubeBox(Transform parent, string name, float s0, float s1,
            float lat0, float lat1, float y0, float y1)
        {
            Vector3 a = TubeAt(s0, out _, out Vector3 l0), b = TubeAt(s1, out _, out Vector3 l1);
            float l = (lat0 + lat1) * 0.5f;
            Vector3 c0 = a + l0 * l + Vector3.up * ((y0 + y1) * 0.5f);
            Vector3 c1 = b + l1 * l + Vector3.up * ((y0 + y1) * 0.5f);
            Vector3 d = c1 - c0;
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = (c0 + c1) * 0.5f;
            t.localRotation = Quaternion.LookRotation(d.normalized, Vector3.up);
            var bc = t.gameObject.AddComponent<BoxCollider>();
            bc.size = new Vector3(Mathf.Abs(lat1 - lat0), y1 - y0, d.magnitude + 0.06f);
        }

        /// <summary>
        /// Rebuilds PierCasePath in walking order: along the pier, down the pier lift's well,
        /// through the sea hall, along the tube, across the vestibule, up the yard lift, out along
        /// the case line and on to ReceivingDoor.
        /// </summary>
        static void SeaRoute()
        {
            void P(float u, float y, float v) => PierCasePath.Add(W(u, y, v));
            PierCasePath.Clear();
            P(PierU, PierYL, 5.7f + 110);
            P(PierU, PierYL, 4.2f + 110);
            P(PierU, PierYL, PierHeadV0);
            P(PierU, PierYL, 100f);
            P(PierU, PierYL, 88.6f);
            P(PierU, PierYL, 85.5f);
            P(PierU, PierYL, 79.3f);
            P(PierU, PierYL, LiftAV);            // above the lift well
            P(PierU, SHFloor, LiftAV);           // down the lift well to the sea hall's floor

            // SeaHallStart and SeaHallEnd and the tube points must already be set before this
            // runs.
            PierCasePath.Add(SeaHallStart);
            P(PierU, SHFloor, 52.1f);
            PierCasePath.Add(SeaHallEnd);

            PierCasePath.Add(SeaTubeStart);
            PierCasePath.AddRange(TubePath);
            PierCasePath.Add(SeaTubeEnd);
            P(LiftBU, TubeEndL, 31.7f);          // the vestibule's deck

            P(LiftBU, TubeEndL, LiftBV);         // into the yard lift
            P(LiftBU, G, LiftBV);                // the ride up
            P(16.5f, G, LiftBV);
            P(13.3f, G, LiftBV);
            // LiftHouseOut is the same point as the one added just above it.
            LiftHouseOut = W(13.3f, G, LiftBV);
            var open = CaseLine(true, 6);
            // The loop skips the first case-line point and stops at the first one whose y is not
            // above 37.01, so only the leading run north of that line is used.
            for (int k = 1; k < open.Count && open[k].y > 37.01f; k++) P(open[k].x, G, open[k].y);
            PierCasePath.Add(ReceivingDoor);
        }

        // Returns the floor height under a point (source space, metres,
        // Y-up = Unity); false where the dam has no floor there.
        public static bool FloorUnder(float xSource, float zSource, float maxY,
            out float floorSource)
        {
            // floorSource stays 0 whenever the method returns false.
            floorSource = 0;
            if (!Built) return false;
            // The query is divided by U and passed through Loc, and every test below compares its
            // x, y and z with the dam's constants.
            Vector3 l = Loc(new Vector3(xSource / U, maxY / U, zSource / U));
            float best = float.NegativeInfinity;
            // Try keeps the highest candidate no more than 0.05 above the query height. For a
            // query at 1.0, with candidates 0.13, 1.04 and 3.0, it keeps 1.04.
            void Try(float yL) { if (yL <= l.y + 0.05f && yL > best) best = yL; }
            if (DishIsGround)
            {
                // the shell: aisle, terrace rings and tower top within its disc
                float u = l.x - Tc.x, v = l.z - Tc.y, rr = Mathf.Sqrt(u * u + v * v);
                // Inside the shell's disc the answer comes from the shell alone. Points outside it
                // fall through to the sea-route pieces.
                if (rr <= ROut)
                {
                    Try(0.13034318f);                                          // the aisle
                    if (rr >= 12.3f && rr <= RIn)
                    {
                        Try(Ring1);                                            // the terraces
                        Try(Ring2);
                    }
                    if (rr >= 2f) Try(TowerTop);                               // the tower top
                    if (float.IsNegativeInfinity(best)) return false;
                    // The chosen height goes back through W and is scaled by U, the reverse of the
                    // step above.
                    floorSource = W(new Vector3(l.x, best, l.z)).y * U;
                    return true;
                }
            }
            // Before the sea route is built, only shell points can return true.
            if (!_seaRouteBuilt)
                return false;
            // the pier head
            if (Mathf.Abs(l.x - PierU) <= 2.2f && l.z >= 78.3f && l.z <= 87.5f)
                Try(PierYL);
            // the pier lift's well: its deck and the well's bottom
            if (Mathf.Abs(l.x - PierU) <= ShaftIn && Mathf.Abs(l.z - LiftAV) <= ShaftIn)
            {
                // Inside the well, both the moving deck and the well bottom are candidates, so a
                // point below the deck lands on the bottom.
                Try(_pierLift.DeckY);
                Try(-19.481657f);
            }
            // the sea hall's floor
            if (Mathf.Abs(l.x - PierU) <= 3.5f && l.z >= 31f && l.z <= 74.2f)
                Try(SHFloor);
            // the tube's arc, rising from the sea hall's floor
            float du = l.x - TubeCU;
            float dv = l.z - 31f;
            float dr = Mathf.Sqrt(du * du + dv * dv);
            // This test matches points within 1.5 of a 13-unit circle around (TubeCU, 31), on the
            // side where dv is at most 0.5.
            if (dv <= 0.5f && Mathf.Abs(dr - 13f) <= 1.5f)
            {
                float ang = Mathf.Atan2(dv, du);
                // Angles above 0.05 are clamped to 0. Angles between 0 and 0.05 go negative after
                // the minus sign, and Clamp01 sets them to 0 as well.
                if (ang > 0.05f) ang = 0f;
                // Height climbs linearly with the angle, from SHFloor at 0 to SHFloor+2.7 at -π.
                // At -π/2 it is SHFloor+1.35.
                Try(SHFloor + 2.7f * Mathf.Clamp01(-ang / Mathf.PI));
            }
            // the vestibule's deck
            if (Mathf.Abs(l.x - LiftBU) <= 1.3f && l.z >= 31f && l.z <= 32.7f)
                Try(TubeEndL);
            // the yard lift's well: its deck and the well's bottom
            if (Mathf.Abs(l.x - LiftBU) <= ShaftIn && Mathf.Abs(l.z - LiftBV) <= ShaftIn)
            {
                Try(_yardLift.DeckY);
                Try(-16.781656f);
            }
            if (float.IsNegativeInfinity(best)) return false;
            floorSource = W(new Vector3(l.x, best, l.z)).y * U;
            return true;
        }

        // A grounding or hold point kept out of the pier's well.
        internal static Vector2 KeepOffPierShaft(Vector2 p)
        {
            // A point inside the rectangle x 41.5–48.5, y 73.5–80.2 is pushed out to its y=80.2
            // edge, and x is left unchanged.
            if (p.x > 41.5f && p.x < 48.5f && p.y > 73.5f && p.y < 80.2f) p.y = 80.2f;   // the pier shaft's x-extent
            return p;
        }

        // ---------------------------------------------------------------- sea
        static bool SeaShaders()
        {
            // All five shaders must be found and supported. The first failure logs which one and
            // returns false without checking the rest.
            string[] need = { "Swing/Sea", "Swing/SeaSurface", "Swing/SeaFish", "Swing/SeaJelly", "Swing/SeaGlass" };
            foreach (string n in need)
            {
                Shader sh = Shader.Find(n);
                if (sh == null || !sh.isSupported)
                {
                    Debug.LogWarning("[SWING] dam · the sea's shader " + n + " is " + (sh == null ? "missing" : "not supported here") + " — the sea hall stands, its sea is not made");
                    return false;
                }
            }
            return true;
        }

        static void SeaMaterials()
        {
            // Once _seaRock is set, materials are never made again; both branches below set it.
            if (_seaRock != null) return;
            _seaPort = Emissive("DamSeaPorthole", new Color(0.55f, 0.85f, 1f) * 1.6f);
            _seaGlowBlue = Emissive("DamSeaFloorGlow", new Color(0.2f, 0.55f, 1f) * 2.2f);
            _seaGlowWhite = Emissive("DamSeaLamp", new Color(0.75f, 0.9f, 1f) * 1.2f);
            _seaGlowWarm = Emissive("DamSeaLampWarm", new Color(1f, 0.62f, 0.3f) * 2.4f);
            _seaRunner = Std("DamSeaRunner", 0x16263A, 0.85f, 0f);
            // When _seaShadersOk is false, plain materials are used instead, and rock and sand
            // share a single material.
            if (!_seaShadersOk)
            {
                _seaRock = _seaSand = Std("DamSeaRockPlain", 0x4A4740, 0.9f, 0f);
                _seaConcrete = Std("DamSeaConcretePlain", 0x8D9396, 0.85f, 0f);
                _seaSteel = Std("DamSeaSteelPlain", 0x2B2F33, 0.6f, 0.4f);
                _seaFrame = _steelDark;
                _seaDark = Std("DamSeaHullPlain", 0x060708, 0.5f, 0f);
                _seaGlass = _glassDark;
                return;
            }
            // SeaTextures runs before any of the texture fields below are read.
            SeaTextures();
            _seaRock = SeaTerMat("DamSeaRock", Texture2D.whiteTexture, new Color(0.9f, 0.92f, 0.95f), 3.2f, 0f, 0f);
            _seaSand = SeaTerMat("DamSeaSand", _sandTex, new Color(1f, 0.98f, 0.92f), 2.6f, 1.25f, 0f);
            _seaSand.SetFloat("_Drain", 0.5f);
            _seaConcrete = SeaTerMat("DamSeaConcrete", _concTex, new Color(0.62f, 0.66f, 0.68f), 2.4f, 0.9f, 0f);
            _seaSteel = SeaTerMat("DamSeaSteel", _concTex, new Color(0.18f, 0.2f, 0.22f), 2.4f, 0.5f, 0f);
            _seaFrame = SeaTerMat("DamSeaFrame", _concTex, new Color(0.18f, 0.2f, 0.22f), 2.4f, 0.5f, 0f);
            _seaDark = SeaTerMat("DamSeaHull", Texture2D.whiteTexture, new Color(0.02f, 0.025f, 0.03f), 8f, 0f, 0f);
            // Shader.Find uses the same names that SeaShaders checked.
            _seaSurfaceMat = new Material(Shader.Find("Swing/SeaSurface")) { name = "DamSeaSurface" };
            _seaSurfaceMat.SetTexture("_NoiseTex", _noiseTex);
            _seaGlass = new Material(Shader.Find("Swing/SeaGlass")) { name = "DamSeaGlass" };
            _seaGlass.SetTexture("_StreakTex", _streakTex);
            _seaGlass.SetTexture("_DropTex", _dropTex);
        }

        static void SeaGlobals(Vector3 eye)
        {
            // night is held to 0..1. Fog and deep colours reach only 42% of their night tint, and
            // light only 40%. At night 1, for example, the fog lerp uses t=0.42.
            float night = Mathf.Clamp01(SwingTimeOfDay.LampNight);
            Shader.SetGlobalFloat("_SeaSurfaceY", -2.0710058f);
            Shader.SetGlobalFloat("_SeaFloorY", SeaBedW);
            Shader.SetGlobalFloat("_SeaFogDensity", 0.034f);
            Shader.SetGlobalColor("_SeaFogColor", Color.Lerp(new Color(0.1f, 0.42f, 0.5f), new Color(0.03f, 0.12f, 0.2f), night * 0.42f));
            Shader.SetGlobalColor("_SeaDeepColor", Color.Lerp(new Color(0.01f, 0.07f, 0.13f), new Color(0.004f, 0.02f, 0.05f), night * 0.42f));
            Shader.SetGlobalColor("_SeaLightColor", Color.Lerp(new Color(1f, 1.06f, 1.12f), new Color(0.24f, 0.36f, 0.6f), night * 0.4f));
            Shader.SetGlobalTexture("_SeaCausticTex", _causticTex);
            Shader.SetGlobalFloat("_SeaCausticScale", 0.085f);
            // Caustic strength falls from 0.95 by day to 0.6 at full night.
            Shader.SetGlobalFloat("_SeaCausticStrength", Mathf.Lerp(0.95f, 0.6f, night));
            Shader.SetGlobalFloat("_SeaCausticSpeed", 0.55f);
            SeaGlobalsMore(eye);
        }
    }
}
