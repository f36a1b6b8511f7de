/*
 * Builds the dam's two lift shafts, each a shaft with walls, landing openings, a gate, a lift car
 * and call stations, set inside a concrete sea column. PierShaft and YardShaft each pass their own
 * layout to Shaft, then add the column, lamps, signs and, for the yard, a lift house with a
 * roll-up door. Shaft fills the shared DamLift in place (car, body, centre, half-size, stops),
 * adds its gate to _doors and _liftGates, and gives the call buttons closures that call that
 * lift's CallVerb, CanCall and Call. Shaft leaves the car at the top stop, so YardShaft snaps the
 * car and its gate again afterwards.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        /// <summary>One upright lift shaft: a square ring of wall with an opening at each
        /// landing, a gate at the top landing, and the lift car in the middle.</summary>
        private static void Shaft(Transform g, DamLift lift, float cu, float cv,
                                  float yBottom, float yTop,
                                  Vector3 openBottom, Vector3 openTop, float wallTop,
                                  string zone, int topGate,
                                  Vector3 gateSlide, Vector3 callBottomAt, Vector3 callBottomFacing,
                                  bool frameTopOutside)
        {
            const float a = ShaftIn, t = ShaftT;

            // A landing direction of near-zero length (sqrMagnitude under 0.5) makes LandingFrame
            // draw nothing, so that landing gets no frame; a unit axis has sqrMagnitude 1 and
            // always passes.
            LandingFrame(openBottom, yBottom, false);
            LandingFrame(openTop, yTop, frameTopOutside);
            // a landing's steel surround: two posts and a head round the 3.2 x 3.1 opening, proud
            // of the wall's outer face (its inner face when not outside)
            void LandingFrame(Vector3 d, float y, bool outside)
            {
                if (d.sqrMagnitude < 0.5f) return;
                bool ns = d.z != 0;
                // With outside set, the frame sits 0.06 past the wall's outer face (a + t);
                // otherwise it sits 0.06 inside the interior face (a).
                Vector3 face = new Vector3(cu, y, cv) + d * (outside ? a + t + 0.06f : a - 0.06f);
                Vector3 side = ns ? Vector3.right : Vector3.forward;
                // Each post is 0.15 wide and centred at ±1.675, so it spans 1.6 to 1.75 from the
                // centre, just outside the 3.2-wide opening; the head is centred at 3.175 with a
                // height of 0.15, so it spans 3.1 to 3.25, sitting on the 3.1-high opening.
                foreach (float sgn in new[] { -1f, 1f })
                    Box(g, "Landing frame", _steelDark, face + side * (sgn * 1.675f) + Vector3.up * 1.55f,
                        ns ? new Vector3(0.15f, 3.1f, 0.12f) : new Vector3(0.12f, 3.1f, 0.15f));
                Box(g, "Landing frame", _steelDark, face + Vector3.up * 3.175f,
                    ns ? new Vector3(3.5f, 0.15f, 0.12f) : new Vector3(0.12f, 0.15f, 3.5f));
            }

            // One hole per wall per landing; the gates fit the opening exactly.
            foreach (Vector3 d in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
            {
                bool ns = d.z != 0;
                // c is the centre of the wall's thickness on side d, and o is the outer
                // half-width, so a north/south wall runs the full cu - o to cu + o and overlaps
                // the east/west walls at the corners.
                Vector3 c = new Vector3(cu, 0f, cv) + d * (a + t * 0.5f);
                float o = a + t;
                var openings = new List<Vector2>();
                if (openBottom == d) openings.Add(new Vector2(yBottom, yBottom + 3.1f));
                if (openTop == d) openings.Add(new Vector2(yTop, yTop + 3.1f));
                // Subtract gives the height bands left after the openings are removed. An opening
                // at yBottom leaves a 0.6-high piece from yBottom - 0.6 up to yBottom, then a
                // piece from yBottom + 3.1 up to wallTop.
                foreach (Vector2 b in Subtract(yBottom - 0.6f, wallTop, openings))
                    BoxAB(g, "Shaft wall", _concWall,
                        ns ? new Vector3(cu - o, b.x, c.z - t * 0.5f)
                           : new Vector3(c.x - t * 0.5f, b.x, cv - o),
                        ns ? new Vector3(cu + o, b.y, c.z + t * 0.5f)
                           : new Vector3(c.x + t * 0.5f, b.y, cv + o), true, true);
                // Inside each opening's band, the jambs fill from ±1.6 out to ±o, leaving a
                // 3.2-wide hole that matches the gate size s.
                foreach (Vector2 l in openings)
                    foreach (float sgn in new[] { -1f, 1f })
                        BoxAB(g, "Shaft jamb", _concWall,
                            ns ? new Vector3(cu + sgn * 1.6f, l.x, c.z - t * 0.5f)
                               : new Vector3(c.x - t * 0.5f, l.x, cv + sgn * 1.6f),
                            ns ? new Vector3(cu + sgn * o, l.y, c.z + t * 0.5f)
                               : new Vector3(c.x + t * 0.5f, l.y, cv + sgn * o), true, true);
            }

            // The pit slab is centred 0.8 below the bottom landing and spans only the interior
            // (2a), below the wall base at yBottom - 0.6.
            Box(g, "Shaft pit", _concDark, new Vector3(cu, yBottom - 0.8f, cv),
                new Vector3(2f * a, t, 2f * a), default, true);                        // the pit below the last door

            {
                // The gate is centred in the thickness of the top opening's wall, 1.55 up, which
                // is half the 3.1 opening height.
                Vector3 c = new Vector3(cu, yTop + 1.55f, cv) + openTop * (a + t * 0.5f);

                Vector3 s = openTop.z != 0 ? new Vector3(3.2f, 3.1f, 0.12f) : new Vector3(0.12f, 3.1f, 3.2f);
                DamDoor gd = Door(g, topGate, $"{lift.name} gate", c, s,
                                  gateSlide, _steelYellow, true, false, false, new Vector3(c.x, yTop, c.z), t,
                                  0f, null, null, false, true);
                // liftStop 1 ties the gate to stops[1], the top landing, which is the only landing
                // with a gate.
                gd.lift = lift; gd.liftStop = 1;

                _liftGates.Add((lift, 1, topGate));
                // The zone covers the shaft interior from the wall base up to yTop + 3.4, capped
                // at wallTop.
                AddZone(zone, new Vector3(cu - a, yBottom - 0.6f, cv - a),
                        new Vector3(cu + a, Mathf.Min(wallTop, yTop + 3.4f), cv + a));
            }

            // ---- the lift car: a square cage that bottoms out flush with the
            // floor. Its collider is the platform alone.
            Transform car = new GameObject($"{lift.name}~nomerge").transform; car.SetParent(g, false);
            // The deck's centre is 0.08 below the car origin and its height is 0.16, so its top is
            // at local y 0; the 0.004 plate above it gives the visible floor.
            Box(car, "Lift deck", _steel, new Vector3(0f, -0.08f, 0f),
                new Vector3(3.4f, 0.16f, 3.4f), default, false, true);
            Box(car, "Lift deck plate", _floorChamber, new Vector3(0f, 0.002f, 0f),
                new Vector3(3.3f, 0.004f, 3.3f), default, false);

            // Sides that face a landing get a flat hazard strip at the deck edge so the car can be
            // walked on and off; the two closed sides get rails.
            foreach (Vector3 d in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                if (d == openBottom || d == openTop)
                    Box(car, "Lift edge", _hazard, d * 1.62f + Vector3.up * 0.004f,
                        d.z != 0 ? new Vector3(3.3f, 0.006f, 0.12f) : new Vector3(0.12f, 0.006f, 3.3f), default, false);
                else
                {
                    Box(car, "Lift rail", _steelYellow, d * 1.65f + Vector3.up * 1.05f,
                        d.z != 0 ? new Vector3(3.3f, 0.06f, 0.06f) : new Vector3(0.06f, 0.06f, 3.3f), default, false);
                    Box(car, "Lift rail", _steelYellow, d * 1.65f + Vector3.up * 0.55f,
                        d.z != 0 ? new Vector3(3.3f, 0.05f, 0.05f) : new Vector3(0.05f, 0.05f, 3.3f), default, false);

                    // One invisible collider from y 0 to 1.1 spans both rail heights, so nothing
                    // passes between or under the rails.
                    var p = new GameObject("Lift rail").transform; p.SetParent(car, false);
                    p.localPosition = d * 1.65f + Vector3.up * 0.55f;
                    p.gameObject.AddComponent<BoxCollider>().size =
                        d.z != 0 ? new Vector3(3.3f, 1.1f, 0.08f) : new Vector3(0.08f, 1.1f, 3.3f);
                }

            // Corner posts with a height of 2.2 are centred at 1.1, so they stand on the deck.
            foreach (Vector3 p in new[] { new Vector3(-1.62f, 1.1f, -1.62f), new Vector3(1.62f, 1.1f, -1.62f),
                                          new Vector3(-1.62f, 1.1f, 1.62f), new Vector3(1.62f, 1.1f, 1.62f) })
                Box(car, "Lift post", _steelYellow, p, new Vector3(0.08f, 2.2f, 0.08f), default, false);

            // One collider for the platform.
            var plate = car.gameObject.AddComponent<BoxCollider>();
            // The car-level collider repeats the deck box exactly.
            plate.center = new Vector3(0f, -0.08f, 0f);
            plate.size = new Vector3(3.4f, 0.16f, 3.4f);
            var body = car.gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;                                        // DamLift drives the height
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;        // anything standing on it moves with it

            // half is half the 3.4 deck. stops index 0 is the bottom landing and index 1 is the
            // top, matching the call station index and the gate's liftStop.
            lift.car = car; lift.body = body;
            lift.local = new Vector3(cu, 0f, cv);
            lift.half = new Vector2(1.7f, 1.7f);
            lift.stops = new[] { yBottom, yTop };
            // Shaft leaves the car at the top with its gate snapped to true; YardShaft resets both
            // afterwards.
            lift.Snap(1);                                                   // up at the top
            _doors[topGate]?.Snap(true);

            // ------ the control panel inside the car.
            {
                // The panel goes on a closed side wall. Both calls here use back/forward or
                // back/left openings, so it ends up on the right wall (+x) for both lifts.
                Vector3 sideN = (openBottom == Vector3.right || openTop == Vector3.right)
                    ? Vector3.left : Vector3.right;
                Transform ctl = Box(car, "Lift control", _steelYellow,
                    sideN * 1.55f + new Vector3(0f, 1.15f, 1.2f),
                    new Vector3(0.22f, 0.34f, 0.16f), default, false);

                // The buttons are offset against sideN.x, toward the car's centre, so they face
                // the rider.
                Box(ctl, "Lift buttons", _greenOn, new Vector3(-sideN.x * 0.55f, 0.1f, 0f),
                    new Vector3(0.1f, 0.3f, 0.6f), default, false);

                // This panel always reports itself usable, but its press action is empty, so it
                // never moves the car.
                var btn = ctl.gameObject.AddComponent<SwingDamButton>();
                btn.verb = () => "THE LIFT STAYS WHERE YOU MEANT IT TO GO";
                btn.can = () => true; btn.press = () => { };
            }

            // ---- the call stations, one per landing ---------

            for (int side = 0; side < 2; side++)
            {
                // A C# for loop shares one variable across all iterations, so without this
                // per-iteration copy both stations' lambdas would read side after the loop, which
                // is 2.
                int stop = side;
                Vector3 facing = side == 0 ? callBottomFacing : openTop;
                // axis is the horizontal at right angles to the top opening: for openTop forward,
                // Cross(up, forward) is +x; for left it is +z.
                Vector3 axis = Vector3.Cross(Vector3.up, openTop);
                // The top station stands 0.08 outside the wall and 1.98 to the side, beyond the
                // 1.75 edge of the frame post.
                Vector3 stand = side == 0 ? callBottomAt
                    : new Vector3(cu, yTop + 1.25f, cv)
                      + openTop * (a + t + 0.08f) + axis * 1.98f;

                // The yaw turns the cabinet's +z to face: back (0,0,-1) gives Atan2(0, -1) = 180°,
                // and left gives -90°.
                Transform cabinet = Box(g, "Lift call", _steelYellow, stand,
                    new Vector3(0.18f, 0.26f, 0.12f), new Vector3(0f, Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg, 0f), false);
                Box(cabinet, "Lift call button", _amberOn, new Vector3(0f, 0f, 0.55f),
                    new Vector3(0.5f, 0.4f, 0.1f), default, false);

                var sw = cabinet.gameObject.AddComponent<SwingDamButton>();
                sw.loose = true;
                // Each lambda reads the lift's state when it is called, so the label and whether a
                // call is allowed follow the car's live position.
                sw.verb = () => lift.CallVerb();
                sw.can = () => lift.CanCall(stop);
                sw.press = () => lift.Call(stop);
            }
        }

        /// <summary>The pier lift: a square shaft inside its own sea column.</summary>
        private static void PierShaft(Transform root)
        {
            const float a = ShaftIn, t = ShaftT;               // interior half-width, wall thickness
            Transform g = Group("Pier lift", root);

            // Bottom landing opens back and top landing opens forward. The wall ends 0.3 above the
            // top opening, gate 14 slides 3.3 along x to clear its 3.2 width, and the top frame
            // sits on the inner face.
            Shaft(g, _pierLift, PierU, LiftAV, SHFloor, PierYL, Vector3.back, Vector3.forward, PierYL + 3.4f,
                  "pierlift", 14, new Vector3(3.3f, 0f, 0f),
                  new Vector3(42.4f, SHFloor + 1.25f, 73.13f), Vector3.back, frameTopOutside: false);

            float columnHalf = 2.36f;
            // The column is 2.36 in half-width around the shaft. Its one hole, on side 1 (the v0
            // face, facing back), spans the column's full width, so the bottom landing's back
            // opening passes through it.
            SeaColumn(g,
                PierU - columnHalf, PierU + columnHalf, LiftAV - columnHalf, LiftAV + columnHalf,
                SHFloor - 9f, -6.7526627f,
                (1, PierU - columnHalf, PierU + columnHalf, -19.431656f, -12.721657f));
            // The cap covers the shaft's outer outline, 0.2 above the top of the wall.
            Box(g, "Shaft cap", _concDark, new Vector3(PierU, PierYL + 3.6f, LiftAV),
                new Vector3(2f * (a + t), t, 2f * (a + t)), default, true);

            // One lamp on the forward wall and three on the left wall, at 7.5, 12.1 and 17 above
            // the bottom landing.
            ShaftLamps(g, "pierlift", PierU, LiftAV, Vector3.forward,
                       TubeEndL);
            ShaftLamps(g, "pierlift", PierU, LiftAV, Vector3.left,
                       SHFloor + 7.5f, SHFloor + 12.1f, SHFloor + 17f);

            // The sign is 0.03 proud of the forward wall's outer face, above the 3.1-high top
            // opening.
            Sign(g, new Vector3(PierU, PierYL + 3.25f, LiftAV + a + t + 0.03f), Vector3.forward, 0.09f,
                 Look.Dark, new[] { "FREIGHT LIFT · 2000 KG" });
        }

        /// <summary>The yard lift: a shaft inside its own sea column, topped by a small
        /// lift house on the yard with a roll-up door.</summary>
        private static void YardShaft(Transform root)
        {
            const float a = ShaftIn, t = ShaftT;
            Transform g = Group("Yard lift", root);

            // The top opening faces left, and gate 15 slides 3.3 upward, which clears the 3.1-high
            // opening. The top frame is on the outer face, into the lift house.
            Shaft(g, _yardLift, LiftBU, LiftBV, TubeEndL, G, Vector3.back, Vector3.left, G + 6.6f,
                  "yardlift", 15, new Vector3(0f, 3.3f, 0f),
                  new Vector3(17.77f, TubeEndL + 1.25f, 31.3f), Vector3.right, frameTopOutside: true);
            // This overrides Shaft's top snap: the yard car starts at the bottom with its gate in
            // the false state.
            _yardLift.Snap(0);
            _doors[15]?.Snap(false);

            float columnHalf = 2.36f;
            float borelHalf = 1.86f;
            // The hole half-width (1.86) is smaller than the column's (2.36), so SeaColumn leaves
            // a 0.5-wide strip of wall on each side of the back hole.
            SeaColumn(g,
                LiftBU - columnHalf, LiftBU + columnHalf, LiftBV - columnHalf, LiftBV + columnHalf,
                SHFloor - 9f, -6.7526627f,
                (1, LiftBU - borelHalf, LiftBU + borelHalf, -16.781656f, -12.721656f));

            ShaftLamps(g, "yardlift", LiftBU, LiftBV, Vector3.forward,
                       TubeEndL + 2.7f, TubeEndL + 6.9f, TubeEndL + 11.1f);

            // The house spans x from hiW to hiC and z from hiW2 to hR2, with walls 0.5 thick and
            // hH high above G.
            const float hiW = 13.9f, hiC = 21.8f, hH = 7f;
            const float hiW2 = 31.8f, hR2 = YT3V;
            Wall(g, "Lift house", _concWall, new Vector3(hiW, 0f, hiW2), new Vector3(hiC, G + hH, hiW2 + 0.5f));
            Wall(g, "Lift house", _concWall, new Vector3(hiW, 0f, hR2 - 0.5f), new Vector3(hiC, G + hH, hR2));
            Wall(g, "Lift house", _concWall, new Vector3(hiC - 0.5f, 0f, hiW2), new Vector3(hiC, G + hH, hR2));
            // The door wall splits around the roll-up door span.
            const float hiZdoorA = 33.15f, hiZdoorB = 36.05f;
            // The west wall is built as three pieces, split at hiZdoorA and hiZdoorB to leave a
            // 2.9-wide, 3.2-high door hole.
            Wall(g, "Lift house", _concWall, new Vector3(hiW, 0f, hiW2), new Vector3(hiW + 0.5f, G + hH, hiZdoorA));
            Wall(g, "Lift house", _concWall, new Vector3(hiW, 0f, hiZdoorB), new Vector3(hiW + 0.5f, G + hH, hR2));
            Wall(g, "Lift house", _concWall, new Vector3(hiW, G + 3.2f, hiZdoorA), new Vector3(hiW + 0.5f, G + hH, hiZdoorB));   // header above the door opening

            Box(g, "Lift house roof", _concDark, new Vector3((hiW + hiC) * 0.5f, G + hH + 0.2f, (hiW2 + hR2) * 0.5f),
                new Vector3(hiC - hiW + t, t, hR2 - hiW2 + t), default, true);
            Box(g, "Lift house machine room", _concWall, new Vector3(LiftBU, G + hH + 1.3f, LiftBV),
                new Vector3(4.6f, 2.2f, 4.6f), default, true);
            // The door leaf is 0.1 longer than the hole so it overlaps the jambs, and it slides up
            // 3.4, more than the 3.2 opening.
            Door(g, 16, "Lift house roll-up door", new Vector3(hiW + 0.25f, G + 1.6f, LiftBV), new Vector3(0.12f, 3.2f, hiZdoorB - hiZdoorA + 0.1f),
                new Vector3(0f, 3.4f, 0f), Tri("DamRollerDoor", 0x7B8288, "siding", 0.45f, 0.6f, 0.5f),
                true, false, false, new Vector3(hiW + 0.25f, G, LiftBV), 0.5f, 0f, null, null, true, true);
            HazardFrame(g, hiZdoorA, hiZdoorB, 3.2f, hiW + 0.25f, 0.5f, false, G, 0);
            // The first switch is 0.06 outside the wall face before the door; the second is on the
            // inner face past hiZdoorB.
            foreach ((float x, float z) in new[] { (hiW - 0.06f, hiZdoorA - 0.45f), (hiW + 0.56f, hiZdoorB + 0.45f) })
            {   // one switch outside and one inside, beside the door
                Transform sw = Box(g, "Roll-up switch", _steelYellow,
                    new Vector3(x, G + 1.3f, z), new Vector3(0.12f, 0.22f, 0.14f), default, false);
                // For the outside switch (x < hiW) the buttons are offset toward -x, which is the
                // outside; for the inside switch they are offset inward.
                Box(sw, "Roll-up switch buttons", _greenOn, new Vector3(x < hiW ? -0.55f : 0.55f, 0.1f, 0f),
                    new Vector3(0.1f, 0.3f, 0.6f), default, false);
                var pb = sw.gameObject.AddComponent<SwingDamButton>();
                // The label is read from door 16's target state, so both switches show the same
                // action and each press toggles it.
                pb.verb = () => DoorTargetOpen(16) ? "CLOSE THE ROLL-UP DOOR" : "OPEN THE ROLL-UP DOOR";
                pb.press = () => HandToggle(16);
            }
            // Truck-scaled rollup audio.
            if (_doors[16] != null) { _doors[16].sound = "truck_rollup"; _doors[16].stopSound = "blast_door_stop"; _doors[16].loud = 0.6f; _doors[16].openS = 1.6f; _doors[16].reach = 5.3f; }

            Box(g, "Lift house floor", _floor, new Vector3((hiW + 0.5f + LiftBU - a - t) * 0.5f, G + 0.01f, LiftBV),
                new Vector3(16.7f - hiW - 0.5f, 0.02f, hR2 - hiW2 - 1f), default, false);
            Sign(g, new Vector3(hiW - 0.03f, G + 3.9f, 34.8f), Vector3.left, 0.2f,
                 Look.Dark, new[] { "B6 · MARINE HOLDING" });
            Sign(g, new Vector3(hiW - 0.03f, G + 2.2f, hiZdoorB + 1f), Vector3.left, 0.12f,
                 Look.Restricted, new[] { "AUTHORIZED", "PERSONNEL ONLY" });
            Lamp(g, new Vector3(hiW - 0.25f, G + 3.75f, hiZdoorA - 0.6f), Vector3.left);
            OutdoorLamp(new Vector3(hiW - 0.6f, G + 3.6f, LiftBV),
                new Vector3(-0.5f, -1f, 0f), 12f, 1.1f);
            Box(g, "House lamp", _tube, new Vector3(hiW + 1.4f, G + hH - 0.06f, LiftBV),
                new Vector3(0.14f, 0.04f, 1.2f), default, false);
            Fitting("yardlift", new Vector3(hiW + 1.4f, G + hH - 0.4f, LiftBV), 7f, 0.9f,
                new Color(0.9f, 0.95f, 1f));
            // The zone is the house interior, inside the 0.5 walls, starting 0.2 below G.
            AddZone("yardlift", new Vector3(hiW + 0.5f, G - 0.2f, hiW2 + 0.5f),
                    new Vector3(hiC - 0.5f, G + hH, hR2 - 0.5f));
            // The blocked footprint is the house outline padded by 0.3 on every side.
            Block(hiW - 0.3f, hiW2 - 0.3f, hiC + 0.3f, hR2 + 0.3f);
            _insidePosts.Add(new Spot(W(hiW + 1.3f, G, hR2 - 1.2f), YawL(-1f, 0f), "yard lift house"));
        }

        /// <summary>One square column wall around a shaft: four side slabs with openings cut
        /// out of them, and a row of portholes on each side. `holes` are
        /// (side, alongMin, alongMax, yMin, yMax) openings.</summary>
        private static void SeaColumn(Transform g, float u0, float u1, float v0, float v1,
                                      float y0, float y1, params (int side, float a0, float a1, float lo, float hi)[] holes)
        {
            // Every wall is built as one-sided quads facing outward, gathered into one mesh and
            // built once at the end.
            var mesh = new MeshB();
            for (int side = 0; side < 4; side++)
            {
                bool ns = side < 2;                                     // along X (N/S walls) or along Z (E/W)
                // Sides 0 and 1 are the north and south faces at v1 and v0, running along x; sides
                // 2 and 3 are the west and east faces at u0 and u1, running along z.
                float at = (side == 0) ? v1 : (side == 1) ? v0 : (side == 2) ? u0 : u1;
                Vector3 P(float along, float y) => ns ? new Vector3(along, y, at) : new Vector3(at, y, along);
                Vector3 outN = (side == 0) ? Vector3.forward : (side == 1) ? Vector3.back
                             : (side == 2) ? Vector3.left : Vector3.right;
                float d0 = ns ? u0 : v0, d1 = ns ? u1 : v1;

                // Each hole's lo and hi, clamped to the column height, cut the wall into
                // horizontal bands; bands thinner than 0.01 are skipped.
                var cuts = new List<float> { y0, y1 };
                foreach (var h in holes)
                    if (h.side == side) { cuts.Add(Mathf.Clamp(h.lo, y0, y1)); cuts.Add(Mathf.Clamp(h.hi, y0, y1)); }
                cuts.Sort();
                for (int i = 0; i + 1 < cuts.Count; i++)
                {
                    float yL = cuts[i], yH = cuts[i + 1]; if (yH - yL < 0.01f) continue;
                    var gaps = new List<Vector2>();
                    // A hole becomes a gap in a band only if it covers the whole band, with 0.005
                    // slack. For the yard column, cuts y0, -16.78, -12.72, -6.75 give three bands,
                    // and only the middle one gets the gap, leaving two 0.5-wide strips either
                    // side of it.
                    foreach (var h in holes)
                        if (h.side == side && h.lo <= yL + 0.005f && h.hi >= yH - 0.005f)
                            gaps.Add(new Vector2(h.a0, h.a1));
                    foreach (Vector2 r in Subtract(d0, d1, gaps))
                        if (r.y - r.x > 0.01f) mesh.Quad(P(r.x, yL), P(r.y, yL), P(r.y, yH), P(r.x, yH), outN);
                }
                // Porthole row, staggered around the middle of the wall.
                float mid = (d0 + d1) * 0.5f;
                // Portholes start 6 above the base, every 5 units, and stop while still more than
                // 2 below the top.
                for (float y = y0 + 6f; y < y1 - 2f; y += 5f)
                {
                    // C#'s % keeps the sign of its left operand, so for negative heights the
                    // offset is -0.5 (even) or -1.5 (odd): y = -15 gives -1 - 0.5 = -1.5. Sides 1
                    // and 2 flip the sign.
                    float along = mid + ((Mathf.Round(y) % 2f) - 0.5f) * ((side == 0 || side == 3) ? 1f : -1f);
                    bool blocked = false;                               // never place one in an opening
                    // A porthole is skipped if it falls within 0.4 of any hole on that side, both
                    // along the wall and in height.
                    foreach (var h in holes) if (h.side == side && along > h.a0 - 0.4f && along < h.a1 + 0.4f
                                                              && y > h.lo - 0.4f && y < h.hi + 0.4f) blocked = true;
                    if (!blocked) Ball(g, "Porthole~nomerge", _seaPort, P(along, y) + outN * 0.02f, 0.55f);
                }
            }
            MeshPiece(g, "Sea column", _seaConcrete, mesh.Build("DamSeaColumn"), false, true);
        }

        /// <summary>The tube lamps inside a shaft, one plate and fitting per height.</summary>
        private static void ShaftLamps(Transform g, string zone, float cu, float cv,
                                       Vector3 side, params float[] heights)
        {
            // The plates sit 0.03 inside the wall's interior face, on the chosen side.
            Vector3 c = new Vector3(cu, 0f, cv) + side * (ShaftIn - 0.03f);
            // ns is true for an x-facing wall, so the plate's 1.1 length runs along z, parallel to
            // that wall.
            bool ns = side.x != 0;
            foreach (float y in heights)
            {
                Box(g, "Shaft lamp", _tube, new Vector3(c.x, y, c.z), ns ? new Vector3(0.05f, 0.14f, 1.1f) : new Vector3(1.1f, 0.14f, 0.05f), default, false);
                // Each light fitting hangs 0.5 in from its plate, toward the shaft centre, under
                // the zone passed in.
                Fitting(zone, new Vector3(c.x, y, c.z) - side * 0.5f, 8f, 1f, new Color(0.9f, 0.95f, 1f));
            }
        }
    }
}
