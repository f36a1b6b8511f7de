/*
 * Builds the dam's suspension bridge and runs the barrier at its city end. BuildSuspension lays
 * out the abutments, anchorages, both towers, the cables with their colliders, the hangers, the
 * cable lights and the roadway lamps, then calls CityGate, which builds the boom, the blocker, the
 * gantry signs and flashers and calls BridgeBooth. The barrier's state is held in shared static
 * fields: _bridgeClosed and _holdOpen choose the targets, and _blockK and _boomK are 0 to 1
 * progress values that PlaceBridgeGate turns into the blocker's height and the boom's tilt.
 * StepBridge moves that progress by the elapsed dt, while SetBridgeClosed and HoldBridgeOpen
 * change the targets, the signs and the swapped spans. StepBridge does nothing until CityGate has
 * created _blocker.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        // the suspension bridge: anchorages, towers, cables, hangers and the roadway lights
        static void BuildSuspension(Transform g)
        {
            // bz is the lateral offset of each cable plane; multiplied by sd (-1 or +1) it mirrors
            // tower legs, saddles, lamps, cables and hangers onto both sides.
            float bz = CableLat;
            // city abutment and anchorages, island abutment and anchorages, then the towers and the cables
            float abutTop = DeckYL(12f) - 1.3f;
            // The top of the abutment is kept 1.3 below the DeckYL value at station 12, and the
            // island abutment and the tower deck beams use the same 1.3 offset below their own
            // DeckYL values.
            BoxAB(g, "City abutment", _concDam, BP(-6f, -7.2f, -13.952662f), BP(12f, 7.2f, abutTop), true, true);
            // Runs twice, with sd = -1 and then +1, placing one anchorage and cap on each side of
            // the centreline at lateral 7.6 to 11.6.
            foreach (float sd in new[] { -1f, 1f })
            {
                BoxAB(g, "City anchorage", _concDam, BP(1f, sd * 7.6f, -13.952662f), BP(8f, sd * 11.6f, CityAnchorTopL + ShaftT), true, true);
                Box(g, "Anchorage cap", _concDark, BP(4.5f, sd * 9.6f, CityAnchorTopL + 0.45f), new Vector3(GateHalf, 0.1f, 7.2f), Vector3.zero, false);
            }
            BoxAB(g, "Island abutment", _concDam, BP(179f, -7.4f, -13.952662f), BP(BridgeLen, 7.4f, DeckYL(179f) - 1.3f), true, true);
            foreach (float sd in new[] { -1f, 1f })
            {
                // The island anchorages are built with Wall and start at height 0, unlike the city
                // ones, which start at the -13.952662 footing used by the abutments.
                Wall(g, "Island anchorage", _concDam, BP(193.5f, sd * 7.6f, 0f), BP(200.5f, sd * 11.6f, IsleAnchorTopL + ShaftT));
            }
            // ST1 and ST2 are the two tower stations; the 92.5 test below decides the group name
            // and whether TowerTopCity or TowerTopIsland is set.
            foreach (float tx in new[] { ST1, ST2 })
            {
                // each tower's caisson, legs, saddles and beams, with aviation lamps on top
                float chY = DeckYL(tx), chook = chY - 1.3f - 1.3f;
                Transform par = Group(tx < 92.5f ? "City tower" : "Island tower", g);
                BoxAB(par, "Caisson", _concDam, BP(tx - 3.5f, -10.8f, -15.952662f), BP(tx + 3.5f, 10.8f, chook), true, true);
                foreach (float sd in new[] { -1f, 1f })
                {
                    // Each end cylinder gets height chook + 15.952662, so it spans the same range
                    // as the caisson box, from -15.952662 up to chook.
                    Cyl(par, "Caisson end", _concDam, BP(tx, sd * 10.8f, -15.952662f), 7f, chook + 15.952662f, Vector3.zero, true);
                }
                // hj lies 45% of the way from chY up to TopL; for example chY = 20 and TopL = 60
                // give hj = 38. The legs narrow at hj, and the middle beam straddles it by 1 above
                // and below.
                float hj = Mathf.Lerp(chY, TopL, 0.45f);
                foreach (float sd in new[] { -1f, 1f })
                {
                    // The lower leg section is 3.2 by 2.4 and the upper one is 2.5 by 1.9, so each
                    // leg steps in at hj; the saddle then sits on the leg from TopL - 0.2 to TopL
                    // + 0.9.
                    BoxAB(par, "Tower leg", _concTower, BP(tx - 1.6f, sd * bz - 1.2f, chook), BP(tx + 1.6f, sd * bz + 1.2f, hj), true, true);
                    BoxAB(par, "Tower leg", _concTower, BP(tx - 1.25f, sd * bz - 0.95f, hj), BP(tx + 1.25f, sd * bz + 0.95f, TopL - 0.2f), true, true);
                    BoxAB(par, "Saddle", _steelDark, BP(tx - 1.5f, sd * bz - 0.8f, TopL - 0.2f), BP(tx + 1.5f, sd * bz + 0.8f, TopL + 0.9f), true, true);
                    // Each lamp starts with the _aviationOff material, and its renderer is kept in
                    // _aviationLamps so it can be reached after the build.
                    Transform lamp = Ball(par, "Tower light~nomerge", _aviationOff, BP(tx, sd * bz, TopL + 1.15f), 0.5f);
                    _aviationLamps.Add(lamp.GetComponent<Renderer>());
                }
                BoxAB(par, "Deck beam", _concTower, BP(tx - YColRank, -8.6f, chook), BP(tx + YColRank, CableLat, chY - 1.3f), true, true);
                BoxAB(par, "Middle beam", _concTower, BP(tx - 1.1f, -8.6f, hj - 1f), BP(tx + 1.1f, CableLat, hj + 1f), true, true);
                BoxAB(par, "Top beam", _concTower, BP(tx - 1.1f, -8.6f, TopL - 3.4f), BP(tx + 1.1f, CableLat, TopL - 1.2f), true, true);
                // a wordmark, fore and aft on each tower
                Text(par, "HARBOR DAM", BP(tx, 0f, TopL - 2.3f) + new Vector3(0, 0, 1.12f), Vector3.forward, 0.9f, new Color(0.16f, 0.16f, 0.17f), TextAnchor.MiddleCenter);
                Text(par, "HARBOR DAM", BP(tx, 0f, TopL - 2.3f) - new Vector3(0, 0, 1.12f), Vector3.back, 0.9f, new Color(0.16f, 0.16f, 0.17f), TextAnchor.MiddleCenter);
                // The tower top point is taken at lateral 0 and height TopL, midway between the
                // two saddles.
                if (tx < 92.5f) TowerTopCity = W(BP(tx, 0, TopL));
                else TowerTopIsland = W(BP(tx, 0, TopL));
            }
            // the cables (one ribbon + colliders per side; both sides in one mesh), hangers, lights
            var cm = new MeshB(); var hm = new MeshB(); var gm = new MeshB();
            // The collider boxes go under their own group, apart from the rendered cable mesh.
            Transform cg = Group("Cable colliders", g);
            foreach (float sd in new[] { -1f, 1f })
            {
                // Cable points are taken every 3 units. The loop restarts at ST1 and at ST2, so
                // each tower station is always one of the points, and the cable bends exactly at
                // the saddles.
                var pts = new List<Vector3>(80);
                for (float s = 4.5f; s < ST1; s += 3f) pts.Add(BP(s, sd * bz, CableYL(s)));
                for (float s = ST1; s < ST2; s += 3f) pts.Add(BP(s, sd * bz, CableYL(s)));
                for (float s = ST2; s < IsleAnchorS; s += 3f) pts.Add(BP(s, sd * bz, CableYL(s)));
                // The loops stop short of IsleAnchorS, so the anchorage point is added on its own
                // to end the cable there.
                pts.Add(BP(IsleAnchorS, sd * bz, CableYL(IsleAnchorS)));
                // Both sides are swept into the same builder cm, so the two cables become a single
                // mesh once the side loop ends.
                Tube(cm, pts, 0.36f, 8);
                // One box per segment, centred on its midpoint and turned along it. It is 0.9
                // square, and its length gets 0.05 added so neighbouring boxes overlap at the
                // joints.
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    Vector3 ca = pts[i], cb = pts[i + 1]; Vector3 d = cb - ca;
                    var seg = new GameObject("Main cable").transform; seg.SetParent(cg, false);
                    seg.localPosition = (ca + cb) * 0.5f; seg.localRotation = Quaternion.LookRotation(d.normalized, Vector3.up);
                    var bc = seg.gameObject.AddComponent<BoxCollider>(); bc.size = new Vector3(0.9f, 0.9f, d.magnitude + 0.05f);
                }
                // A hanger every 6 units from station 28 up to IndoorFar. Each hanger runs from
                // 0.3 below the cable down to ShaftT below the deck level, and a thin cross piece
                // joins lateral 7.2 to the hanger's foot.
                for (float s = 28f; s < IndoorFar; s += 6f)
                {
                    Vector3 cab = BP(s, sd * bz, CableYL(s) - 0.3f), dk = BP(s, sd * bz, DeckYL(s) - ShaftT);
                    Prism(hm, cab, dk, SeamW); Prism(hm, BP(s, sd * 7.2f, DeckYL(s) - ShaftT), dk, 0.1f);
                }
                // the necklace: small lights along both cables
                for (float s = 25f; s < 162f; s += 5f)
                    Octa(gm, BP(s, sd * bz, CableYL(s) + 0.42f), 0.14f);
            }
            // After both sides are accumulated, each builder becomes one mesh. The cable lights
            // hold 28 octahedra per side, at stations 25, 30 and so on up to 160.
            MeshPiece(g, "Main cables", _steelDark, cm.Build("DamMainCables"), false, true);
            MeshPiece(g, "Hangers", _galv, hm.Build("DamHangers"), false, false);
            MeshPiece(g, "Cable lights~nomerge", _necklace, gm.Build("DamNecklace"), false, false);
            // the roadway lights, alternating sides
            int k = 0;
            // A lamp every 24 units from station 8 while s < BridgeLen - 4; k counts lamps so
            // their sides alternate.
            for (float s = 8f; s < BridgeLen - 4f; s += 24f, k++)
            {
                // Even k puts the lamp on the +6.3 side and odd k on the -6.3 side, so the first
                // lamp stands at +6.3 and the second at -6.3.
                float zs = (k % 2 == 0 ? 1f : -1f);
                float d = DeckYL(s);
                Vector3 p = BP(s, zs * 6.3f, d + 0.15f);
                Box(g, "Lamp column", _steelDark, p + Vector3.up * 4.5f, new Vector3(SchBaitLen, 9f, SchBaitLen), Vector3.zero, true);
                // The arm is centred at lateral 4.6 and is 3.6 long, so it reaches from 2.8 to
                // 6.4. It carries the head at 3, on the roadway side of the column.
                Box(g, "Lamp arm", _steelDark, BP(s, zs * 4.6f, d + 9f), new Vector3(3.6f, 0.14f, 0.18f), Vector3.zero, false);
                Box(g, "Lamp head", _lampHead, BP(s, zs * 3f, d + 8.9f), new Vector3(0.9f, 0.16f, 0.42f), Vector3.zero, false);
                // The light source sits 0.2 below the head and points straight down.
                OutdoorLamp(BP(s, zs * 3f, d + 8.7f), new Vector3(0f, -1, 0f), SndPassNear, 1.6f);
            }
            // CityGate builds the barrier, the gantry, the signs and the booth, and resets the
            // barrier's progress and timers.
            CityGate(g);
            // the two ends of the crossing
            BridgeCityEnd = W(BP(-20f, 0, -4.8316565f)); BridgeCityEndYaw = YawL(0f, -1); BridgeIslandEnd = W(BP(BridgeLen - 1, 0, G)); BridgeIslandEndYaw = YawL(0f, -1);
        }

        // an invisible box collider following the deck between two stations
        static void DeckBox(Transform parent, string name, float s0, float s1, float lat0, float lat1, float y0, float y1)
        {
            // Each end takes the deck level at its own station, so the box slopes with the deck;
            // y0 and y1 are heights above the deck, and lat0 and lat1 are lateral bounds.
            float d0 = DeckYL(s0), d1 = DeckYL(s1);
            Vector3 p0 = BP(s0, (lat0 + lat1) * 0.5f, d0 + (y0 + y1) * 0.5f), p1 = BP(s1, (lat0 + lat1) * 0.5f, d1 + (y0 + y1) * 0.5f);
            Vector3 d = p1 - p0;
            var go = new GameObject(name).transform; go.SetParent(parent, false);
            go.localPosition = (p0 + p1) * 0.5f; go.localRotation = Quaternion.LookRotation(d.normalized, Vector3.up);
            // The width is |lat1 - lat0| whichever bound is larger. The height y1 - y0 expects y1
            // above y0, and 0.04 is added to the length so boxes placed end to end overlap.
            var c = go.gameObject.AddComponent<BoxCollider>(); c.size = new Vector3(Mathf.Abs(lat1 - lat0), y1 - y0, d.magnitude + 0.04f);
        }
        // an open polyline swept to a tube (a mesh piece), and an octahedral star of light
        static void Tube(MeshB b, List<Vector3> pts, float r, int sides)
        {
            // Each segment is swept on its own frame, with no rings shared between segments; fewer
            // than two points add nothing.
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                Vector3 A = pts[i], B = pts[i + 1]; var w = (B - A).normalized;
                // u is perpendicular to the segment and to up. For a segment within about 0.01 of
                // vertical the cross product nearly vanishes, so Vector3.right is used instead.
                Vector3 u = Vector3.Cross(w, Vector3.up); if (u.sqrMagnitude < 1e-4f) u = Vector3.right; u.Normalize();
                Vector3 v = Vector3.Cross(u, w).normalized;
                for (int k = 0; k < sides; k++)
                {
                    // The angles step by 2π/sides; with the 8 sides used for the cables, each quad
                    // covers 45°.
                    float ph1 = k * Mathf.PI * 2f / sides, ph2 = (k + 1) * Mathf.PI * 2f / sides;
                    Vector3 n1 = u * Mathf.Cos(ph1) + v * Mathf.Sin(ph1), n2 = u * Mathf.Cos(ph2) + v * Mathf.Sin(ph2);
                    // The quad joins the two rings' edges at angles ph1 and ph2, with per-vertex
                    // normals n1 and n2 so the faces shade as a round tube.
                    b.QuadN(A + n1 * r, B + n1 * r, B + n2 * r, A + n2 * r, n1, n1, n2, n2, n1 + n2);
                }
            }
        }
        /// <summary>
        /// Builds eight triangles around c, four meeting at the top point and four at the bottom
        /// point, each r from the centre.
        /// </summary>
        static void Octa(MeshB b, Vector3 c, float r)
        {
            Vector3[] p = { Vector3.right * r, Vector3.left * r, Vector3.forward * r, Vector3.back * r };
            // next pairs each equatorial point with its neighbour, so the four pairs go once
            // around the equator.
            int[] next = { 2, 3, 1, 0 };   // right → forward → left → back → right
            Vector3 hi = c + Vector3.up * r, lo = c + Vector3.down * r;
            for (int i = 0; i < 4; i++)
            {
                var A = c + p[i]; var B = c + p[next[i]];
                // The last argument is the vector from c to the middle of the edge, plus r up (or
                // down below), which points out through that face.
                b.Tri(hi, A, B, (A + B) * 0.5f - c + Vector3.up * r);
                b.Tri(lo, A, B, (A + B) * 0.5f - c + Vector3.down * r);
            }
        }

        // the wind closure, the blocker and the boom at the city end of the bridge
        static bool _holdOpen;
        // hold the bridge open (boom up, blocker down) until released; swaps the crossing span for the launch ramp
        public static void HoldBridgeOpen(bool hold)
        {
            // Repeating the current value returns at once, so the spans are not toggled and
            // nothing is logged again.
            if (_holdOpen == hold) return;
            _holdOpen = hold;
            // The crossing span and the launch ramp are always shown opposite each other; either
            // may not exist yet, hence the checks.
            if (_crossingSpan) _crossingSpan.gameObject.SetActive(!hold);
            if (_launchRamp) _launchRamp.gameObject.SetActive(hold);
            Debug.Log("[SWING] dam · the bridge's barrier " + (hold ? "HELD OPEN: boom up, blocker down" : "back to its rules"));
        }
        public static bool BridgeHeldOpen => _holdOpen;
        /// <summary>
        /// Three stations along the entry: the boom at 4, the blocker at 7.5 and the gantry at 13,
        /// each at its own deck level.
        /// </summary>
        static void CityGate(Transform g)
        {
            float s0 = 4f, s1 = 7.5f, s2 = 13f;
            float d0 = DeckYL(s0), d1 = DeckYL(s1), d2 = DeckYL(s2);
            // the boom: a striped arm on a post, with a rest on the far side
            Box(g, "Boom post", _steelDark, BP(s0, -5.6f, d0 + 0.15f + 0.6f), new Vector3(0.5f, 1.2f, 0.5f), Vector3.zero, true);
            Box(g, "Boom motor", _steelYellow, BP(s0, -5.6f, d0 + CastMantaSpeed), new Vector3(0.6f, 0.3f, 0.6f), Vector3.zero, false);
            // The stripes are children of _boom, so rotating this one transform swings the whole
            // arm.
            _boom = new GameObject("Bridge boom~nomerge").transform; _boom.SetParent(g, false);
            _boom.localPosition = BP(s0, -5.35f, d0 + 1.12f);
            _boom.localRotation = Quaternion.LookRotation(Dir0(Vector3.forward), Vector3.up);
            float bl = 10.2f;
            // The stripes are laid outward along local x from the pivot, each bl / 10 = 1.02 long,
            // alternating red and white.
            for (int i = 0; i < PaneCracksMost; i++) Box(_boom, "Boom stripe", (i % 2 == 0 ? _signRed : _signWhite), new Vector3((i + 0.5f) * bl / 10f, 0, 0), new Vector3(bl / 10f, 0.14f, 0.12f), Vector3.zero, true, false);
            // A kinematic, gravity-free body lets the arm be moved by its transform while still
            // taking part in collisions.
            var brb = _boom.gameObject.AddComponent<Rigidbody>(); brb.isKinematic = true; brb.useGravity = false;
            Box(g, "Boom rest", _steelYellow, BP(s0, 5f, d0 + 0.55f), new Vector3(0.18f, 1.1f, 0.18f), Vector3.zero, true);
            // the blocker: a pit in the deck and a striped plate that rises out of it
            Deco(g, "Blocker pit", _steelDark, BP(s1 - 0.9f, -4.5f, d1 + 0.022f), BP(s1 + 0.9f, 4.5f, d1 + 0.030f));
            _blocker = new GameObject("Road blocker~nomerge").transform; _blocker.SetParent(g, false);
            // The plate is 0.9 tall. Up, its centre at +0.45 puts it from deck level to 0.9 above;
            // down, at -0.47, its top is 0.02 below deck level.
            _blockerUp = BP(s1, 0f, d1 + 0.45f); _blockerDown = BP(s1, 0f, d1 - 0.47f);
            _blocker.localPosition = _blockerDown;
            Box(_blocker, "Blocker plate", _steelDark, Vector3.zero, new Vector3(9f, 0.9f, 1.6f), Vector3.zero, false, true);
            // Nine stripes, each 1 wide and centred from -4 to +4, sit at z 0.81, just ahead of
            // the plate's 0.8 front face.
            for (int i = 0; i < 9; i++) Box(_blocker, "Blocker stripe", (i % 2 == 0 ? _paintYellow : _blackPaint), new Vector3(-4.5f + (i + 0.5f) * 9f / 9, 0.1f, 0.81f), new Vector3(9f / 9, 0.5f, 0.01f), Vector3.zero, false);
            var bb = _blocker.gameObject.AddComponent<BoxCollider>(); bb.size = new Vector3(9f, 0.9f, 1.6f);
            var rb = _blocker.gameObject.AddComponent<Rigidbody>(); rb.isKinematic = true; rb.useGravity = false;
            // the gantry and the message
            foreach (float sd in new[] { -1f, 1f })
                Box(g, "Gantry column", _galv, BP(s2, sd * 6.2f, d2 + 0.15f + 3.6f), new Vector3(0.3f, 7.2f, 0.3f), Vector3.zero, true);
            Box(g, "Gantry beam", _galv, BP(s2, 0, d2 + 7f), new Vector3(12.8f, ShaftT, ShaftT), Vector3.zero, false);
            Box(g, "Sign panel", _signBlack, BP(s2, 0f, d2 + 5.9f), new Vector3(CableLat, 1.7f, 0.3f), Vector3.zero, false);
            Vector3 fv = Vector3.forward;
            _openSign = Text(g, "AUTHORIZED VEHICLES ONLY", BP(s2, 0f, d2 + 6.15f) + fv * 0.17f, fv, 0.42f, new Color(0.85f, 0.88f, 0.9f), TextAnchor.MiddleCenter);
            var sub = Text(g, "HARBOR DAM · NO PUBLIC ACCESS", BP(s2, 0f, d2 + 5.55f) + fv * 0.17f, fv, 0.26f, new Color(0.65f, 0.68f, FinSink), TextAnchor.MiddleCenter);
            // Parenting the subtitle to _openSign means that showing or hiding _openSign also
            // shows or hides the subtitle.
            if (sub != null && _openSign != null) sub.SetParent(_openSign, true);
            // Everything under this group shows only while the bridge is closed; SetBridgeClosed
            // switches it.
            _closedSign = new GameObject("Closed message~nomerge").transform; _closedSign.SetParent(g, false);
            // the amber lit and unlit materials are made once and shared
            if (_signLit == null) { _signLit = Emissive("DamSignAmber", new Color(1f, 0.55f, 0.08f) * 3.5f); _signDim = Std("DamSignAmberOff", 0x2A1A08, ShaftT, 0f); }
            Text(_closedSign, "BRIDGE CLOSED", BP(s2, 0f, d2 + 6.2f) + fv * 0.18f, fv, 0.5f, new Color(1f, LightBeamEnd, 0.12f), TextAnchor.MiddleCenter);
            Text(_closedSign, "HIGH WINDS", BP(s2, 0f, d2 + 5.5f) + fv * 0.18f, fv, ShaftT, new Color(1f, LightBeamEnd, 0.12f), TextAnchor.MiddleCenter);
            Box(_closedSign, "Closed glow", _signLit, BP(s2, 0, d2 + 5.05f) + fv * 0.16f, new Vector3(MakoB, 0.06f, 0.02f), Vector3.zero, false);
            Box(_closedSign, "Closed glow", _signLit, BP(s2, 0, d2 + 6.72f) + fv * 0.16f, new Vector3(MakoB, 0.06f, 0.02f), Vector3.zero, false);
            // The list is cleared so a rebuild does not keep renderers from an earlier build;
            // index 0 is the -4.9 flasher and index 1 the +4.9 one.
            _bridgeFlash.Clear();
            foreach (float sd in new[] { -1f, 1f })
            { var lt = Cyl(g, "Gantry flasher~nomerge", _signDim, BP(s2, sd * 4.9f, d2 + 6.55f) + fv * 0.2f, ShaftT, ShaftT, new Vector3(90, 0, 0), false); _bridgeFlash.Add(lt.GetComponent<Renderer>()); }
            // the warning signs at the entry
            Vector3 dv = Vector3.forward;
            PostSign(g, BP(-2.5f, -8.2f, DeckYL(0) + 0.15f), dv, 0.24f, 1f, Look.Restricted, "RESTRICTED AREA", "AUTHORIZED PERSONNEL ONLY");
            PostSign(g, BP(-2.5f, AxH, DeckYL(0) + 0.15f), dv, 0.2f, 1f, Look.Deadly, "HARBOR DAM", "NO TRESPASSING", "USE OF DEADLY FORCE AUTHORIZED");
            Sign(g, BP(s0 - ShaftT, 5f, d0 + 1.45f), dv, 0.12f, Look.KeepOut, "STOP", "WAIT FOR THE BARRIER");
            BridgeBooth(g);
            // Both progress values start at 0, so the blocker is down and the boom at rest.
            // _bridgeClosed is kept, so a closed bridge raises its blocker on the next StepBridge.
            BridgeBarrierAt = W(BP(s1, 0f, d1)); _boomK = 0; _blockK = 0; _boomWait = _boomClear = 0f;
        }

        // the control booth beside the entry, and the guard's post at the boom
        public static Spot BridgeGuardPost { get; private set; }
        /// <summary>
        /// x0 to x1 runs along the bridge and z0 to z1 (-6.85 to -5.15) is lateral; the floor takes
        /// the deck level at the booth's middle.
        /// </summary>
        static void BridgeBooth(Transform g)
        {
            float x0 = FinSink, x1 = 3.1f, z0 = -6.85f, z1 = -5.15f;
            float fl = DeckYL((x0 + x1) * 0.5f), ht = 2.55f;
            // The door gap is 0.92 wide and starts 0.25 from the z0 edge of the back wall.
            float door0 = z0 + 0.25f, door1 = door0 + 0.92f;
            float mid = (z0 + z1) * 0.5f, cx = (x0 + x1) * 0.5f;
            // Min and Max order the corners, so each wall can be given its two corners in any
            // order.
            void BoothWall(Vector3 p, Vector3 q) => Wall(g, "Bridge booth", _concWall, Vector3.Min(p, q), Vector3.Max(p, q));
            // the back wall around the door, the low front wall under the window, the full side and the low side
            BoothWall(BP(x0, z0, fl), BP(x0 + 0.15f, door0, fl + ht));
            BoothWall(BP(x0, door1, fl), BP(x0 + 0.15f, z1, fl + ht));
            BoothWall(BP(x0, door0, fl + 2.12f), BP(x0 + 0.15f, door1, fl + ht));   // above the door
            // The front and the z1 side are low walls, 1 high. Above them sits glass centred at
            // 1.65 and 1.3 tall, filling 1.0 to 2.3.
            BoothWall(BP(x1 - 0.15f, z0, fl), BP(x1, z1, fl + 1f));
            BoothWall(BP(x0, z0, fl), BP(x1, z0 + 0.15f, fl + ht));
            BoothWall(BP(x0, z1 - 0.15f, fl), BP(x1, z1, fl + 1f));
            Box(g, "Bridge booth glass~nomerge", _glassBooth, BP(x1 - 0.075f, mid, fl + 1.65f), new Vector3(z1 - z0 - 0.3f, 1.3f, 0.04f), Vector3.zero, true).gameObject.AddComponent<SwingApartmentGlass>().ConfigureFixed(false, false, false);
            Box(g, "Bridge booth glass~nomerge", _glassBooth, BP(cx, z1 - 0.075f, fl + 1.65f), new Vector3(0.04f, 1.3f, x1 - x0 - 0.3f), Vector3.zero, true).gameObject.AddComponent<SwingApartmentGlass>().ConfigureFixed(false, false, false);
            // Posts stand at the three corners that touch a low wall; the x0, z0 corner is closed
            // by two full-height walls.
            foreach (var c in new[] { BP(x1 - 0.075f, z1 - 0.075f, fl), BP(x1 - 0.075f, z0 + 0.075f, fl), BP(x0 + 0.075f, z1 - 0.075f, fl) })
                Box(g, "Bridge booth post", _steelDark, c + Vector3.up * (ht * 0.5f), new Vector3(0.15f, ht, 0.15f), Vector3.zero, false);
            // The roof overhangs the walls by 0.15 all round and is 0.2 thick.
            Vector3 r0 = BP(x0 - 0.15f, z0 - 0.15f, fl + ht), r1 = BP(x1 + 0.15f, z1 + 0.15f, fl + ht + 0.2f);
            Slab(g, "Bridge booth roof", _concDark, Vector3.Min(r0, r1), Vector3.Max(r0, r1));
            SwingDoor(g, "Bridge booth door", BP(x0 + 0.075f, door0 + 0.01f, fl), Vector3.right, Vector3.back, 0.9f, 2.08f, _door, false, 0.15f);
            // the desk, the screen and the ceiling lamp
            Box(g, "Booth desk", _desk, BP(x1 - 0.5f, mid, fl + 0.38f), new Vector3(z1 - z0 - ShaftT, 0.76f, 0.6f), Vector3.zero, true);
            Box(g, "Booth screen", _monitor, BP(x1 - LightBeamEnd, mid + 0.2f, fl + 0.98f), new Vector3(0.5f, 0.32f, 0.04f), Vector3.zero, false);
            Box(g, "Booth lamp", _tube, BP(cx, mid, fl + ht - 0.05f), new Vector3(0.14f, 0.04f, 1f), Vector3.zero, false);
            Fitting("bridgebooth", BP(cx, mid, fl + ht - ShaftT), 5f, 0.8f, new Color(1.0f, 0.93f, 0.8f), false, Vector3.zero);
            // the booth's interior zone
            Vector3 z0p = BP(x0 + 0.15f, z0 + 0.15f, fl - 0.2f), z1p = BP(x1 - 0.15f, z1 - 0.15f, fl + ht);
            // The zone is inset 0.15 from the outer faces and reaches from 0.2 below the floor to
            // the ceiling.
            AddZone("bridgebooth", Vector3.Min(z0p, z1p), Vector3.Max(z0p, z1p));
            Sign(g, BP(x0 - 0.04f, mid + 0.3f, fl + 2.35f), Vector3.forward, 0.1f, Look.Dark, "BRIDGE CONTROL");
            // The guard post stands outside the back wall, offset FinSink back from x0 and level
            // with the booth's middle.
            BridgeGuardPost = new Spot(W(BP(x0 - FinSink, mid, fl)), YawL(1f, 0), "bridge, at the boom");
        }
        /// <summary>
        /// Returns its argument unchanged; the boom uses it for its first facing, which
        /// PlaceBridgeGate later replaces.
        /// </summary>
        static Vector3 Dir0(Vector3 local) { return local; }
        // closed: blocker up, boom down, closure sign lit; open: blocker down, open sign shown.
        // With snap the gate jumps straight into place.
        public static void SetBridgeClosed(bool closed) { SetBridgeClosed(closed, false); }
        public static bool BridgeClosed => _bridgeClosed;
        static void SetBridgeClosed(bool closed, bool snap)
        {
            // ch records whether the state really changes; the note, the log and the motor sound
            // are tied to it.
            bool ch = (_bridgeClosed != closed);
            _bridgeClosed = closed;
            if (ch) ShutNote(closed);
            // Snapping puts the blocker straight at its end position and the boom at rest, then
            // places both at once.
            if (snap) { _blockK = closed ? 1f : 0f; _boomK = 0f; PlaceBridgeGate(); }
            if (_closedSign) _closedSign.gameObject.SetActive(closed);
            if (_openSign) _openSign.gameObject.SetActive(!closed);
            if (ch)
            {
                Debug.Log("[SWING] dam · the bridge " + (closed ? "CLOSED (high winds): blocker up, boom down, sign lit" : "open: blocker down, sign dark"));
                // The motor sound plays only on a real change without a snap, since a snap moves
                // the gate instantly.
                if (_blocker != null && !snap) Sfx("gate_motor", "truck_rollup", _blocker.position, 1f, 12f);
            }
        }
        static void PlaceBridgeGate()
        {
            // SmoothStep eases the ends of the 0 to 1 travel, so the blocker starts and stops
            // gently between its down and up positions.
            if (_blocker != null) _blocker.localPosition = Vector3.Lerp(_blockerDown, _blockerUp, Mathf.SmoothStep(0, 1, _blockK));
            // The rightmost two rotations set the arm's resting direction, and the leftmost tilts
            // it up to 84° about z; for example _boomK = 0.5 gives 42°.
            if (_boom != null) _boom.localRotation = Quaternion.Euler(0f, 0, 84f * Mathf.SmoothStep(0, 1, _boomK)) * Quaternion.LookRotation(Vector3.right, Vector3.up) * Quaternion.Euler(0f, -90f, 0f);
        }
        static void StepBridge(Vector3 me, float dt)
        {
            // Nothing is built yet, so there is nothing to move.
            if (_blocker == null) return;
            // the blocker rises while the bridge is closed, unless it is held open
            float bt = (_bridgeClosed && !_holdOpen) ? 1f : 0f;
            // The step is dt / 3.5, so a full rise or fall takes 3.5 seconds; the blocker is
            // repositioned only while it is off target.
            if (!Mathf.Approximately(_blockK, bt)) { _blockK = Mathf.MoveTowards(_blockK, bt, dt / 3.5f); PlaceBridgeGate(); }
            var lc = Loc(me);
            // the boom: lifts when you wait at it on an open bridge, drops again three seconds after you've gone
            bool nearTrap = Mathf.Abs(lc.x - (-10.34f)) < 8f && DeckS(lc.z) > -16f && DeckS(lc.z) < CastGridU;
            bool want = !_bridgeClosed && nearTrap;
            // The wait time grows only while waiting on an open bridge and resets to 0 otherwise;
            // the boom is asked up after 0.6 seconds.
            _boomWait = want ? _boomWait + dt : 0f;
            float bm = _boomK;
            if (want && _boomWait > 0.6f) bm = 1f;
            // Away from the boom, the target stays at the current _boomK until 3 seconds pass,
            // then drops to 0. The closed check and then the hold check come last, so the hold
            // wins over everything.
            if (!nearTrap) { _boomClear += dt; if (_boomClear > 3f) bm = 0f; } else _boomClear = 0f;
            if (_bridgeClosed) bm = 0f;
            if (_holdOpen) bm = 1f;    // held open: the boom stays up
            if (!Mathf.Approximately(_boomK, bm))
            {
                // The motor sound plays only when the boom leaves a rest position (0 or 1), not on
                // every step while it moves.
                if ((_boomK == 0f || _boomK == 1f) && bm != _boomK) Sfx("gate_motor", "truck_rollup", _boom.position, FinSink, 8);
                // A full swing takes 2.2 seconds, or 1.2 seconds while the bridge is held open.
                _boomK = Mathf.MoveTowards(_boomK, bm, dt / (_holdOpen ? 1.2f : 2.2f));
                PlaceBridgeGate();
            }
            // the gantry flashers blink alternately while the closure shows; otherwise they stay dark
            if (ShutShown(out float shown))
            {
                // f is on for the first half of each cycle of 1/1.1 ≈ 0.91 seconds of the
                // closure's shown time.
                bool f = Mathf.Repeat(shown * 1.1f, 1f) < 0.5f;
                for (int i = 0; i < _bridgeFlash.Count; i++)
                    if (_bridgeFlash[i] != null) _bridgeFlash[i].sharedMaterial = (f ^ (i == 1)) ? _signLit : _signDim;
            }
            else
                for (int i = 0; i < _bridgeFlash.Count; i++)
                    if (_bridgeFlash[i] != null && _bridgeFlash[i].sharedMaterial != _signDim) _bridgeFlash[i].sharedMaterial = _signDim;
        }
    }
}
