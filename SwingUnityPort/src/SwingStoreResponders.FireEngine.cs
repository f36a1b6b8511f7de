/*
 * Builds a fire engine model from primitive parts under one new root, attaches it as a hidden
 * truck, and registers it in _trucks. MakeEngine fills a Truck record, creates the shared
 * materials, and builds the parts from front to back. It sorts the flasher parts into four groups
 * (two red, two white) and the wheels into steerers and spin transforms, so those pieces can still
 * be animated. Bake runs first on the doors, roll-up, grille, bumper and flash groups, then once
 * over the whole root with a name filter. The renderer arrays, bar lamps and bar light are
 * gathered after all baking. Wheel builds each wheel as an outer transform holding a spinning
 * child.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoreResponders : MonoBehaviour
    {
        private sealed partial class Response
        {
            /// <summary>
            /// Returns the finished truck, already added to _trucks and left inactive; each call
            /// creates a new root and new materials.
            /// </summary>
            private SwingStoreResponders.Truck MakeEngine()
            {
                // Random.value gives each engine its own phase between 0 and 1, so engines made at
                // the same time start at different points.
                SwingStoreResponders.Truck truck = new SwingStoreResponders.Truck
                {
                    kind = SwingStoreResponders.Kind.Engine,
                    name = "engine 7",
                    speed = EngineSpeed,
                    rate = 1.25f,
                    phase = Random.value
                };
                // The root is parented with worldPositionStays false, so every local position
                // given below is measured from _root's frame.
                truck.root = new GameObject("Responders engine 7~nomerge").transform;
                truck.root.SetParent(_root, false);
                truck.len = EngL;
                truck.wid = EngW;
                truck.tall = 3.05f;
                truck.wheelR = 0.5251479f;
                truck.wheelBase = 5.029586f;
                Transform root = truck.root;

                // All materials are made once here and shared by every part that uses them; the
                // only per-part materials are the valve tags, the throttle and the discharge caps,
                // which are made inside the pump loops.
                Material red = SwingStoreResponders.Mat("Engine red", 11013392, 0.78f, 0.35f, null);
                Material white = SwingStoreResponders.Mat("Engine white", 15856110, 0.7f, 0.15f, null);
                Material gold = SwingStoreResponders.Mat("Engine gold", 13214247, 0.65f, 0.85f, null);
                Material chrome = SwingStoreResponders.Mat("Engine chrome", 13949406, 0.88f, 0.92f, null);
                Material aluminium = SwingStoreResponders.Mat("Engine aluminium", 12173253, Quiet, 0.85f, null);
                Material black = SwingStoreResponders.Mat("Engine black", 1184533, 0.35f, 0.2f, null);
                Material rubber = SwingStoreResponders.Mat("Engine rubber", 789774, 0.08f, 0f, null);
                Material glass = SwingStoreResponders.Mat("Engine glass", 1319470, 0.92f, 0.6f, null);
                Material compartment = SwingStoreResponders.Mat("Engine compartment", 2763823, 0.3f, 0.3f, null);
                Material glassClear = SwingStoreResponders.Mat("Engine glass clear", 1319470, 0.92f, 0.6f, null);
                Material hoseRed = SwingStoreResponders.Mat("Hose red", 10165019, 0.3f, 0f, null);
                Material hoseYellow = SwingStoreResponders.Mat("Hose yellow", 14201146, 0.3f, 0f, null);
                Material gaugeFace = SwingStoreResponders.Mat("Gauge face", 16053488, 0.4f, 0f, null);
                Material slat = SwingStoreResponders.SlatMaterial();
                Material chevron = SwingStoreResponders.ChevronMaterial();
                SwingStoreResponders.Lamps(true);
                Material amber = SwingStoreResponders.Mat("Lamp amber", 2759682, 0.6f, 0f, SwingStoreResponders.Amber * 1.1f);
                Material flashRed = SwingStoreResponders.Mat("Flash red", 3802630, 0.75f, 0f, SwingStoreResponders.Red * 0.2f);
                Material flashWhite = SwingStoreResponders.Mat("Flash white", 5921368, 0.75f, 0f, SwingStoreResponders.White * 0.2f);
                // KerbSide is asked about a temporary Truck that carries only _headE and spawned
                // false, not the engine being built. The float it returns is later cast to int and
                // compared with each side's index.
                float kerb = KerbSide(new SwingStoreResponders.Truck { headL = _headE, spawned = false });

                // Chassis
                foreach (float side in new float[] { -1f, 1f })
                {
                    SwingStoreResponders.Sh(SwingStoreResponders.B(root, "Rail", black, AmbTankR, 2f, 66f, side * 3f, 4.4f, -1f, 0f, 0f, 0f));
                }
                SwingStoreResponders.C(root, "Fuel tank", aluminium, 1.3f, 5.2f, -5.6f, 3f, 14.5f, 2);
                SwingStoreResponders.B(root, "Battery box", black, Enough, Enough, 4f, 5.6f, 3f, 14.5f, 0f, 0f, 0f);
                // side takes only -1 and 1, mirroring each part across x = 0.
                for (int side = -1; side <= 1; side += 2)
                {
                    // Only the front pair at z 22.5 goes into steerers. The rear calls at ±7.45
                    // and ±5.25 make twin wheels on each side, so six wheels are built in total.
                    truck.steerers.Add(Wheel(truck, root, side * 7.25f, 3.55f, 22.5f, Enough, rubber, aluminium, chrome));
                    Wheel(truck, root, side * 7.45f, 3.55f, -11.5f, 2f, rubber, aluminium, chrome);
                    Wheel(truck, root, side * 5.25f, 3.55f, -11.5f, 2f, rubber, aluminium, chrome);
                    SwingStoreResponders.B(root, "Mud flap", rubber, 3.6f, 3f, 0.15f, side * 6.4f, 2.6f, -16.25f, 0f, 0f, 0f);
                }

                // Cab
                Transform cab = SwingStoreResponders.Sh(SwingStoreResponders.RB(root, "Cab", red, 17.2f, 12.6f, 25.5f, 0.9f, 0f, 13.900001f, 21.75f));
                // This must match the position passed for the cab just above, because every Cut is
                // given this centre along with its ranges.
                Vector3 cabCentre = new Vector3(0f, 13.900001f, 21.75f);
                MeshFilter cabFilter = cab.GetComponent<MeshFilter>();
                // The five bounds give openings in the cab mesh. Two z ranges, 25.15–33.85 and
                // 9.95–18.45, are cut on each side, and they line up with the door spans 25–34 and
                // 9.8–18.6 passed to EngineDoor below.
                cabFilter.sharedMesh = Holed(cabFilter.sharedMesh, null, new Bounds[]
                {
                    Cut(6f, EnoughFor, EW, 19.4f, 25.15f, 33.85f, cabCentre),
                    Cut(-10f, -6f, EW, 19.4f, 25.15f, 33.85f, cabCentre),
                    Cut(6f, EnoughFor, EW, 19.4f, 9.95f, 18.45f, cabCentre),
                    Cut(-10f, -6f, EW, 19.4f, 9.95f, 18.45f, cabCentre),
                    Cut(-7.4f, 7.4f, AmbulanceSpeed, 18.5f, 33.3f, 35.7f, cabCentre)
                });
                // The cab runs over z 9.0–34.5. The front skirt covers 26.75–34.5 and the back
                // skirt covers 9.0–18.25, which leaves a gap from 18.25 to 26.75 centred on the
                // front axle at z 22.5.
                SwingStoreResponders.Sh(SwingStoreResponders.B(root, "Cab skirt front", red, 17.2f, 3.7f, 7.75f, 0f, 5.85f, 30.625f, 0f, 0f, 0f));
                SwingStoreResponders.Sh(SwingStoreResponders.B(root, "Cab skirt back", red, 17.2f, 3.7f, 9.25f, 0f, 5.85f, 13.625f, 0f, 0f, 0f));
                SwingStoreResponders.B(root, "Front arch trim", chrome, PoliceAfter, 0.45f, 8.7f, 0f, 7.8f, 22.5f, 0f, 0f, 0f);
                SwingStoreResponders.B(root, "Roof cap", white, 16.6f, 0.35f, 24.7f, 0f, 20.25f, 21.75f, 0f, 0f, 0f);

                Transform grille = SwingStoreResponders.Group(root, "Grille");
                SwingStoreResponders.B(grille, "Grille panel", black, EW, 6.6f, 0.3f, 0f, 8.4f, 34.62f, 0f, 0f, 0f);
                // The seven bars rise in steps of 0.95, from y 5.6 to 11.3, and stay under the
                // frame at 11.9.
                for (int bar = 0; bar < 7; bar++)
                {
                    SwingStoreResponders.B(grille, "Grille bar", chrome, 8.2f, 0.32f, 0.3f, 0f, 5.6f + bar * 0.95f, 34.82f, 0f, 0f, 0f);
                }
                SwingStoreResponders.B(grille, "Grille frame", chrome, 9.2f, 0.4f, 0.35f, 0f, 11.9f, 34.75f, 0f, 0f, 0f);

                for (int side = -1; side <= 1; side += 2)
                {
                    SwingStoreResponders.B(root, "Headlamp", SwingStoreResponders._headMat, 1.6f, 1.1f, 0.25f, side * 5.4f, EW, 34.65f, 0f, 0f, 0f);
                    SwingStoreResponders.B(root, "Headlamp", SwingStoreResponders._headMat, 1.6f, 1.1f, 0.25f, side * ACW, EW, 34.65f, 0f, 0f, 0f);
                    SwingStoreResponders.B(root, "Lamp bezel", chrome, 3.9f, 1.5f, 0.2f, side * 6.25f, EW, 34.58f, 0f, 0f, 0f);
                    SwingStoreResponders.B(root, "Indicator", amber, 1f, 0.7f, 0.25f, side * 6.25f, 7.3f, 34.65f, 0f, 0f, 0f);
                    SwingStoreResponders.B(root, "Windscreen", glassClear, 7.4f, 6f, 0.25f, side * 3.95f, 15.75f, 34.55f, -5f, 0f, 0f);
                    SwingStoreResponders.B(root, "Mirror arm", black, 2.6f, 0.3f, 0.3f, side * 9.8f, 16f, 33.3f, 0f, 0f, 0f);
                    Transform mirrorHead = SwingStoreResponders.Group(root, "MirrorHead");
                    SwingStoreResponders.B(mirrorHead, "Mirror", black, 0.5f, 4f, 1.6f, side * 11.200001f, PoliceSpeed, 33.3f, 0f, 0f, 0f);
                    SwingStoreResponders.B(mirrorHead, "Mirror glass", chrome, 0.15f, 3.6f, 1.3f, side * 10.93f, PoliceSpeed, 33.3f, 0f, 0f, 0f);
                    // These spans exactly fill the gaps between the door cut ranges: 9.2–9.95,
                    // 18.45–25.15 and 33.85–34.3. The stripe therefore runs across the cab without
                    // crossing a door opening. For example, (18.45, 25.15) gives a piece 6.7 long
                    // centred at 21.8.
                    foreach ((float start, float end) span in new (float, float)[] { (9.2f, 9.95f), (18.45f, 25.15f), (33.85f, 34.3f) })
                    {
                        SwingStoreResponders.B(root, "Stripe", white, PumpLevel, 0.85f, span.end - span.start, side * 8.64f, 11.95f, (span.start + span.end) * 0.5f, 0f, 0f, 0f);
                        SwingStoreResponders.B(root, "Pinstripe", gold, PumpLevel, 0.16f, span.end - span.start, side * 8.645f, 11.35f, (span.start + span.end) * 0.5f, 0f, 0f, 0f);
                    }
                    SwingStoreResponders.B(root, "Side window", glass, HoseLevel, 5.4f, AmbTankLen, side * 8.63f, 15.700001f, 21.8f, 0f, 0f, 0f);
                    SwingStoreResponders.B(root, "Cab step", aluminium, 1.4f, 0.4f, 7f, side * 9.200001f, 4.4f, 29.5f, 0f, 0f, 0f);
                    SwingStoreResponders.B(root, "Crew step", aluminium, 1.4f, 0.4f, 6.8f, side * 9.200001f, 4.4f, 14.2f, 0f, 0f, 0f);
                    SwingStoreResponders.B(root, "Grab rail", chrome, 0.28f, 6.5f, 0.28f, side * 8.900001f, AmbulanceSpeed, 33.9f, 0f, 0f, 0f);
                }
                SwingStoreResponders.B(root, "Windscreen post", black, 0.5f, 6.2f, 0.3f, 0f, 15.75f, 34.6f, 0f, 0f, 0f);
                // The label text comes from _engineNo, while the root and truck name stay fixed as
                // "engine 7".
                SwingStoreResponders.Label(root, "ENGINE " + _engineNo.ToString(), new Vector3(0f, 2.8476331f, 5.1405325f), 180f, PumpLevel, new Color(0.96f, 0.96f, 0.94f));
                for (int side = -1; side <= 1; side += 2)
                {
                    // Door slots 0 and 1 are the front doors on the left and right, and slots 2
                    // and 3 are the rear doors. The bake loop further down reads these same four
                    // indices.
                    EngineDoor(truck, side < 0 ? 0 : 1, side, 25f, 34f, red, white, gold, glass, chrome, true);
                    EngineDoor(truck, side < 0 ? 2 : 3, side, 9.8f, 18.6f, red, white, gold, glass, chrome, false);
                }
                EngineCab(root, 9f, 34.5f, 20.2f, gaugeFace, chrome);

                // Light bar and flashers
                SwingStoreResponders.B(root, "BarPlinth", black, 15.4f, 0.5f, 2.8f, 0f, 20.650002f, 28.5f, 0f, 0f, 0f);
                // Each flasher part is put into one of these four groups, and each group becomes
                // one renderer array on the truck. Red A and red B hold mirrored sets of parts.
                Transform redA = SwingStoreResponders.Group(root, "Flash red A");
                Transform redB = SwingStoreResponders.Group(root, "Flash red B");
                Transform whiteA = SwingStoreResponders.Group(root, "Flash white A");
                Transform whiteB = SwingStoreResponders.Group(root, "Flash white B");
                float barY = 21.45f;
                // Bar pieces are 2.4 wide on centres 2.5 apart (±1.25, ±3.8, ±6.3), so they cover
                // x −7.5 to 7.5 with 0.1 gaps, inside the 15.4-wide plinth.
                SwingStoreResponders.B(redA, "BarRed", flashRed, 2.4f, 1.1f, 2.6f, -6.3f, barY, 28.5f, 0f, 0f, 0f);
                SwingStoreResponders.B(redA, "BarRed", flashRed, 2.4f, 1.1f, 2.6f, -3.8f, barY, 28.5f, 0f, 0f, 0f);
                SwingStoreResponders.B(redB, "BarRed", flashRed, 2.4f, 1.1f, 2.6f, 6.3f, barY, 28.5f, 0f, 0f, 0f);
                SwingStoreResponders.B(redB, "BarRed", flashRed, 2.4f, 1.1f, 2.6f, 3.8f, barY, 28.5f, 0f, 0f, 0f);
                SwingStoreResponders.B(whiteA, "BarCentre", flashWhite, 2.4f, 1.1f, 2.6f, 1.25f, barY, 28.5f, 0f, 0f, 0f);
                SwingStoreResponders.B(whiteB, "BarCentre", flashWhite, 2.4f, 1.1f, 2.6f, -1.25f, barY, 28.5f, 0f, 0f, 0f);
                SwingStoreResponders.B(redA, "Grille flasher", flashRed, 1.3f, 0.8f, 0.3f, -2.6f, 10.9f, 34.85f, 0f, 0f, 0f);
                SwingStoreResponders.B(redB, "Grille flasher", flashRed, 1.3f, 0.8f, 0.3f, 2.6f, 10.9f, 34.85f, 0f, 0f, 0f);
                SwingStoreResponders.B(whiteA, "Grille flasher", flashWhite, 1.3f, 0.8f, 0.3f, 1f, 6.2f, 34.9f, 0f, 0f, 0f);
                SwingStoreResponders.B(whiteB, "Grille flasher", flashWhite, 1.3f, 0.8f, 0.3f, -1f, 6.2f, 34.9f, 0f, 0f, 0f);
                SwingStoreResponders.B(redA, "Corner flasher", flashRed, AmbTankR, 1f, 0.4f, -7.4f, 18.9f, 34.65f, 0f, 0f, 0f);
                SwingStoreResponders.B(redB, "Corner flasher", flashRed, AmbTankR, 1f, 0.4f, 7.4f, 18.9f, 34.65f, 0f, 0f, 0f);
                SwingStoreResponders.B(redA, "Side flasher", flashRed, 0.3f, 0.9f, 1.4f, -8.68f, 10.2f, 31.5f, 0f, 0f, 0f);
                SwingStoreResponders.B(redB, "Side flasher", flashRed, 0.3f, 0.9f, 1.4f, 8.68f, 10.2f, 31.5f, 0f, 0f, 0f);
                // The mid flashers are assigned the other way round from the front and back ones:
                // red B takes the left one (−8.68) and red A takes the right one.
                SwingStoreResponders.B(redB, "Mid flasher", flashRed, 0.3f, 0.9f, 1.4f, -8.68f, 14.2f, -11.5f, 0f, 0f, 0f);
                SwingStoreResponders.B(redA, "Mid flasher", flashRed, 0.3f, 0.9f, 1.4f, 8.68f, 14.2f, -11.5f, 0f, 0f, 0f);
                SwingStoreResponders.B(redA, "Back flasher", flashRed, AmbTankR, 1f, 0.4f, -7.2f, 14.4f, -35.95f, 0f, 0f, 0f);
                SwingStoreResponders.B(redB, "Back flasher", flashRed, AmbTankR, 1f, 0.4f, 7.2f, 14.4f, -35.95f, 0f, 0f, 0f);
                SwingStoreResponders.B(whiteA, "Back flasher", amber, AmbTankR, 1f, 0.4f, -4.4f, 14.4f, -35.95f, 0f, 0f, 0f);
                SwingStoreResponders.B(whiteB, "Back flasher", amber, AmbTankR, 1f, 0.4f, 4.4f, 14.4f, -35.95f, 0f, 0f, 0f);

                // Front bumper
                Transform bumper = SwingStoreResponders.Group(root, "Bumper");
                SwingStoreResponders.Sh(SwingStoreResponders.RB(bumper, "Bumper bar", chrome, 18.2f, 2.6f, 1.9f, 0.45f, 0f, 5f, 36.1f));
                SwingStoreResponders.B(bumper, "Bumper tray", aluminium, PoliceSpeed, 0.3f, 1.6f, 0f, 6.35f, 36.1f, 0f, 0f, 0f);
                foreach (float side in new float[] { -1f, 1f })
                {
                    SwingStoreResponders.C(bumper, "Tow eye", chrome, 0.45f, 0.6f, side * 5.8f, 4f, 37.1f, 2);
                }

                // Pump house and its panels
                SwingStoreResponders.Sh(SwingStoreResponders.B(root, "Pump house", red, 16.800001f, 11.6f, 7f, 0f, 9.8f, 5.5f, 0f, 0f, 0f));
                for (int sideIndex = -1; sideIndex <= 1; sideIndex += 2)
                {
                    // The side index is converted to float once so that the many x offsets below
                    // are float products.
                    float side = sideIndex;
                    float panelX = side * 8.55f;
                    SwingStoreResponders.B(root, "Pump panel", aluminium, 0.2f, 10.6f, 6.6f, panelX, 9.4f, 5.5f, 0f, 0f, 0f);
                    foreach (float gaugeZ in new float[] { 4f, 7f })
                    {
                        SwingStoreResponders.C(root, "Gauge rim", black, 0.85f, 0.2f, panelX + side * HoseLevel, 12.6f, gaugeZ, 0);
                        SwingStoreResponders.C(root, "Gauge", gaugeFace, 0.72f, HoseLevel, panelX + side * 0.24f, 12.6f, gaugeZ, 0);
                    }
                    for (int valve = 0; valve < 4; valve++)
                    {
                        // The four valves sit at z 3.2, 4.6, 6.0 and 7.4, inside the panel's span
                        // of 2.2 to 8.8 (centre 5.5, depth 6.6).
                        float valveZ = 3.2f + valve * 1.4f;
                        SwingStoreResponders.C(root, "Small gauge", gaugeFace, 0.36f, HoseLevel, panelX + side * 0.2f, 10.8f, valveZ, 0);
                        SwingStoreResponders.C(root, "Valve stem", chrome, HoseLevel, 0.8f, panelX + side * 0.45f, 9.2f, valveZ, 0);
                        SwingStoreResponders.B(root, "Valve handle", chrome, 0.2f, 0.2f, 1.1f, panelX + side * 0.85f, 9.2f, valveZ, 0f, 0f, 0f);
                        string tagName;
                        int tagColour;
                        // Valve indices 0 to 2 pick red, yellow and blue; the default case gives
                        // valve 3 green.
                        switch (valve)
                        {
                            case 0:
                                tagName = "Tag red";
                                tagColour = 12591134;
                                break;
                            case 1:
                                tagName = "Tag yellow";
                                tagColour = 14926155;
                                break;
                            case 2:
                                tagName = "Tag blue";
                                tagColour = 3104703;
                                break;
                            default:
                                tagName = "Tag green";
                                tagColour = 3050319;
                                break;
                        }
                        SwingStoreResponders.B(root, "Valve tag", SwingStoreResponders.Mat(tagName, tagColour, 0.4f, 0f, null), PumpLevel, 0.35f, 0.8f, panelX + side * HoseLevel, 9.95f, valveZ, 0f, 0f, 0f);
                    }
                    SwingStoreResponders.C(root, "Throttle", SwingStoreResponders.Mat("Throttle red", 12591134, 0.5f, 0f, null), 0.36f, 0.45f, panelX + side * 0.3f, 12.6f, 5.5f, 0);
                    SwingStoreResponders.C(root, "Intake", chrome, 1.25f, 1.1f, panelX + side * 0.6f, 6.4f, 5.4f, 0);
                    SwingStoreResponders.C(root, "Intake cap", black, 1.05f, 0.25f, panelX + side * AmbTankR, 6.4f, 5.4f, 0);
                    foreach (float dischargeZ in new float[] { 3f, 7.8f })
                    {
                        SwingStoreResponders.C(root, "Discharge", chrome, Quiet, 1.4f, panelX + side * 0.7f, 6.6f, dischargeZ, 0);
                        // The z < 5 test splits the two outlets: the one at z 3 gets the red cap
                        // and the one at 7.8 gets the yellow cap.
                        SwingStoreResponders.C(root, "Discharge cap", SwingStoreResponders.Mat(dischargeZ < 5f ? "Tag red" : "Tag yellow", dischargeZ < 5f ? 12591134 : 14926155, 0.4f, 0f, null), 0.62f, 0.3f, panelX + side * 1.45f, 6.6f, dischargeZ, 0);
                    }
                    SwingStoreResponders.B(root, "Panel stripe", white, PumpLevel, 0.85f, 7f, side * 8.64f, 11.95f, 5.5f, 0f, 0f, 0f);
                }

                // Crosslay
                SwingStoreResponders.B(root, "Crosslay bed", black, 16.800001f, 0.4f, 6f, 0f, 15.8f, 5.5f, 0f, 0f, 0f);
                // Three layers stack at y 16.4, 17.12 and 17.84. The red rows at z 4.1 and the
                // yellow rows at 6.9 are each 2.5 deep and sit side by side on the bed, which
                // spans 2.5 to 8.5.
                for (int layer = 0; layer < 3; layer++)
                {
                    SwingStoreResponders.B(root, "Crosslay hose", hoseRed, 16.6f, 0.62f, 2.5f, 0f, 16.4f + layer * 0.72f, 4.1f, 0f, 0f, 0f);
                    SwingStoreResponders.B(root, "Crosslay hose", hoseYellow, 16.6f, 0.62f, 2.5f, 0f, 16.4f + layer * 0.72f, 6.9f, 0f, 0f, 0f);
                }

                // Body
                SwingStoreResponders.Sh(SwingStoreResponders.RB(root, "Body", red, 17.2f, 7f, 36.300003f, 0.5f, 0f, 12.1f, -16.150002f));
                // The body runs over z −34.3 to 2.0. The lower front part covers −6.95 to 2.0 and
                // the lower back part covers −34.3 to −16.05, which leaves an open stretch around
                // the rear axle at z −11.5.
                SwingStoreResponders.Sh(SwingStoreResponders.B(root, "Body low front", red, 17.2f, 4.8f, 8.95f, 0f, 6.2000003f, -2.475f, 0f, 0f, 0f));
                SwingStoreResponders.Sh(SwingStoreResponders.B(root, "Body low back", red, 17.2f, 4.8f, 18.250004f, 0f, 6.2000003f, -25.175001f, 0f, 0f, 0f));
                SwingStoreResponders.B(root, "Arch trim", chrome, PoliceAfter, 0.45f, 9.3f, 0f, 8.85f, -11.5f, 0f, 0f, 0f);
                for (int sideIndex = -1; sideIndex <= 1; sideIndex += 2)
                {
                    float side = sideIndex;
                    float flankX = side * 8.650001f;
                    SwingStoreResponders.B(root, "Stripe", white, PumpLevel, 0.85f, 36.100002f, side * 8.64f, 11.95f, -16.150002f, 0f, 0f, 0f);
                    SwingStoreResponders.B(root, "Pinstripe", gold, PumpLevel, 0.16f, 36.100002f, side * 8.645f, 11.35f, -16.150002f, 0f, 0f, 0f);
                    SwingStoreResponders.B(root, "Rub rail", chrome, 0.3f, 0.35f, 36.100002f, side * 8.72f, 15.2f, -16.150002f, 0f, 0f, 0f);
                    SwingStoreResponders.Label(root, "FIRE DEPT", new Vector3((flankX + side * 0.04f) / U, 2.0118344f, -1.6272188f), side > 0f ? -90f : 90f, 0.3f, new Color(0.86f, 0.7f, 0.25f));
                    // Only the forward compartment on the side whose index equals (int)kerb gets
                    // true. For example, if kerb is 1f, only the right-hand compartment at −6 to
                    // 1.4 is flagged. Any kerb value that truncates to something other than −1 or
                    // 1 flags none.
                    Compartment(truck, root, side, -6f, 1.4f, slat, chrome, red, compartment, aluminium, sideIndex == (int)kerb);
                    Compartment(truck, root, side, -24.6f, -16.6f, slat, chrome, red, compartment, aluminium, false);
                    Compartment(truck, root, side, -33.6f, -25.4f, slat, chrome, red, compartment, aluminium, false);
                    SwingStoreResponders.B(root, "Scene lamp", SwingStoreResponders._sceneMat, 0.25f, 0.7f, Enough, side * 8.700001f, 14.7f, -20.5f, 0f, 0f, 0f);
                }

                // Hose bed
                foreach (float side in new float[] { -1f, 1f })
                {
                    SwingStoreResponders.B(root, "Hose bed wall", red, 0.4f, 2.6f, 33.300003f, side * 8.400001f, 16.9f, -17.650002f, 0f, 0f, 0f);
                }
                // Six lanes at x −6.5, −3.9, −1.3, 1.3, 3.9 and 6.5 alternate red and yellow. Each
                // lane is 2.6 wide, so neighbouring lanes touch between the walls at ±8.4.
                for (int lane = 0; lane < 6; lane++)
                {
                    SwingStoreResponders.B(root, "Hose bed hose", lane % 2 == 0 ? hoseRed : hoseYellow, 2.6f, 2f, 32.700005f, -6.5f + lane * 2.6f, 16.6f, -17.95f, 0f, 0f, 0f);
                }
                for (int lane = 0; lane < 6; lane++)
                {
                    for (int fold = 0; fold < 3; fold++)
                    {
                        // Six lanes with three folds each make 18 fold pieces at the rear end (z
                        // −34.5), stacked at y 16, 16.66 and 17.32.
                        SwingStoreResponders.C(root, "Hose fold", lane % 2 == 0 ? hoseRed : hoseYellow, 0.36f, 2.5f, -6.5f + lane * 2.6f, 16f + fold * 0.66f, -34.500004f, 0);
                    }
                }

                // Ladder rack
                for (int rack = 0; rack < 3; rack++)
                {
                    // Rack bars are spaced by PoliceSpeed, starting from z −30.
                    float rackZ = -30f + rack * PoliceSpeed;
                    SwingStoreResponders.B(root, "Rack bar", black, 16.2f, 0.35f, 0.5f, 0f, 18.35f, rackZ, 0f, 0f, 0f);
                    foreach (float side in new float[] { -1f, 1f })
                    {
                        SwingStoreResponders.B(root, "Rack post", black, 0.35f, 0.5f, 0.35f, side * 7.8f, 18.050001f, rackZ, 0f, 0f, 0f);
                    }
                }
                SwingStoreResponders.Ladder(root, -5.4f, 18.75f, -33.8f, 7.6f, 41f, aluminium);
                SwingStoreResponders.Ladder(root, 4f, 18.75f, -33.8f, 2.8f, 28f, aluminium);
                SwingStoreResponders.B(root, "Roof hook", black, 0.3f, 0.9f, 0.3f, 2.6f, 19.2f, -5.6f, 0f, 0f, 0f);
                SwingStoreResponders.B(root, "Roof hook", black, 0.3f, 0.9f, 0.3f, 5.4f, 19.2f, -5.6f, 0f, 0f, 0f);
                SwingStoreResponders.C(root, "Hard suction", black, Quiet, WatchJoin, -7.6000004f, 16.2f, -12f, 2);

                // Rear
                SwingStoreResponders.B(root, "Back panel", chevron, 16.2f, 6.4f, HoseLevel, 0f, 7.9f, -34.380005f, 0f, 0f, 0f);
                SwingStoreResponders.Sh(SwingStoreResponders.B(root, "RearBumper", aluminium, 17.2f, 0.6f, 2.4f, 0f, 3.9f, -35.500004f, 0f, 0f, 0f));
                for (int sideIndex = -1; sideIndex <= 1; sideIndex += 2)
                {
                    float side = sideIndex;
                    SwingStoreResponders.B(root, "TailLamp", SwingStoreResponders._tailMat, 1.4f, 0.9f, 0.25f, side * 6.9f, 6f, -34.420002f, 0f, 0f, 0f);
                    SwingStoreResponders.B(root, "Indicator", amber, 1.4f, 0.7f, 0.25f, side * 6.9f, 7.2f, -34.420002f, 0f, 0f, 0f);
                    SwingStoreResponders.B(root, "TailLamp", SwingStoreResponders._headMat, 1.4f, 0.6f, 0.25f, side * 6.9f, 4.9f, -34.420002f, 0f, 0f, 0f);
                    SwingStoreResponders.C(root, "Back grab rail", chrome, 0.16f, 7f, side * 8.3f, EngineAfter, -34.65f, 1);
                }
                SwingStoreResponders.Label(root, "FIRE DEPT", new Vector3(0f, 1.908284f, -5.103551f), 0f, 0.26f, new Color(0.86f, 0.7f, 0.25f));

                // Merge what doesn't move
                for (int door = 0; door < 4; door++)
                {
                    // Slots that the door calls leave null are skipped, and truck.rollUp is
                    // checked the same way.
                    if (truck.doors[door] != null)
                    {
                        Bake(truck.doors[door], null, null, null);
                    }
                }
                if (truck.rollUp != null)
                {
                    Bake(truck.rollUp, null, null, null);
                }
                // The grille and bumper groups are baked on their own first. Their names match
                // none of the prefixes below, so the final root bake covers them as well.
                Bake(grille, null, null, null);
                Bake(bumper, null, null, null);
                foreach (Transform flashGroup in new Transform[] { redA, redB, whiteA, whiteB })
                {
                    // Within each flash group the predicate picks out the Bar-named pieces. These
                    // are the pieces later found again by name as bar lamps.
                    Bake(flashGroup, t => t.name.StartsWith("Bar"), null, null);
                }
                // These prefixes name the parts that the log line below calls apart: the wheels,
                // the doors, the flash groups, the roll-up, and any names that ComesOff or
                // AnatomyStandsIn accepts. The returned count appears only in the log.
                int meshCount = Bake(root, t =>
                    t.name.StartsWith("Wheel") ||
                    t.name.StartsWith("Door ") ||
                    t.name.StartsWith("Flash ") ||
                    t.name.StartsWith("Roll-up") ||
                    t.name.StartsWith("Responders light") ||
                    t.name.StartsWith("StoreText") ||
                    t.name.StartsWith("Sound") ||
                    ComesOff(t.name) ||
                    AnatomyStandsIn(t.name), null, null);

                // The renderer arrays are read only after every Bake call, so they hold what the
                // flash groups contain once merging is done.
                truck.flashA = redA.GetComponentsInChildren<Renderer>();
                truck.colA = SwingStoreResponders.Red;
                truck.flashB = redB.GetComponentsInChildren<Renderer>();
                truck.colB = SwingStoreResponders.Red;
                truck.flashC = whiteA.GetComponentsInChildren<Renderer>();
                truck.colC = SwingStoreResponders.White;
                truck.flashD = whiteB.GetComponentsInChildren<Renderer>();
                truck.colD = SwingStoreResponders.White;
                // The capacity of 6 matches the four BarRed pieces plus the two BarCentre pieces.
                // BarPlinth sits under root, not in a flash group, so it is not picked up.
                List<Renderer> barLamps = new List<Renderer>(6);
                foreach (Transform flashGroup in new Transform[] { redA, redB, whiteA, whiteB })
                {
                    foreach (Renderer lamp in flashGroup.GetComponentsInChildren<Renderer>())
                    {
                        if (lamp.name.StartsWith("Bar"))
                        {
                            barLamps.Add(lamp);
                        }
                    }
                }
                truck.barLamps = barLamps.ToArray();
                truck.light = BarLight(root, new Vector3(0f, 3.2840238f, 4.215976f));
                SwingCarShadow.Attach(root, 17.2f, 71.7f);
                // The truck is left inactive once all its parts, the light and the shadow are
                // attached; nothing in this method turns it on.
                truck.root.gameObject.SetActive(false);
                _trucks.Add(truck);
                Debug.Log("[SWING] responders · engine 7 made (" + meshCount.ToString() + " meshes for what doesn't move; the doors, the wheels, the flashers, the blanket's compartment and what comes off apart)");
                return truck;
            }

            /// <summary>
            /// Creates an outer wheel transform with a child named "spin" that holds the tyre, rim,
            /// hub and lugs. The child is baked and added to tr.spin, and the outer transform is
            /// returned; the front wheel calls add that outer transform to steerers.
            /// </summary>
            private Transform Wheel(SwingStoreResponders.Truck tr, Transform b, float x, float r, float z, float width, Material rubber, Material rim, Material chrome)
            {
                Transform wheel = new GameObject("Wheel").transform;
                wheel.SetParent(b, false);
                // The wheel centre height is r, the same value the tyre is given, and the whole
                // position is divided by U.
                wheel.localPosition = new Vector3(x, r, z) / U;
                Transform spin = new GameObject("spin").transform;
                spin.SetParent(wheel, false);
                SwingStoreResponders.Sh(SwingStoreResponders.C(spin, "Tyre", rubber, r, width, 0f, 0f, 0f, 0));
                SwingStoreResponders.C(spin, "Rim", rim, r * 0.6f, width + 0.08f, 0f, 0f, 0f, 0);
                // Mathf.Sign places the hub on the outer face for either side; it returns 1 for x
                // = 0. For example, x = 7.45 with width 2 gives hubX = 1 + MotorLevel.
                float hubX = Mathf.Sign(x) * (width * 0.5f + MotorLevel);
                SwingStoreResponders.C(spin, "Hub", chrome, r * 0.26f, 0.35f, hubX, 0f, 0f, 0);
                for (int lug = 0; lug < 8; lug++)
                {
                    // The eight lugs are placed every 45° (π/4) on a circle of radius 0.4·r in the
                    // y–z plane. For r = 3.55 that radius is 1.42.
                    float angle = lug * Mathf.PI / 4f;
                    SwingStoreResponders.C(spin, "Lug", chrome, HoseLevel, 0.3f, hubX, Mathf.Sin(angle) * r * 0.4f, Mathf.Cos(angle) * r * 0.4f, 0);
                }
                // The spin child is baked before it is added to tr.spin, so what rotates is its
                // merged result, while the outer wheel transform keeps the position.
                Bake(spin, null, null, null);
                tr.spin.Add(spin);
                return wheel;
            }
        }
    }
}
