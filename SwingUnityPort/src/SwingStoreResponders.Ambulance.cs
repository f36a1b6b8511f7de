/*
 * Builds the ambulance as a hidden hierarchy of parts under its own root, sorts its flashers into
 * four groups and registers its four doors with their swing data before merging what doesn't move.
 * Flashers, doors, wheels and detachable parts are baked apart from that merge, and the flasher
 * and bar-lamp renderers are gathered afterwards by group and name prefix. AmbulanceRecord later
 * wraps a made truck in a cached SwingVan record that shares the truck's root and registers it
 * with the van controller. DrivableAmbulance hands that record out only while the truck is in a
 * drivable state, and Hold keeps the record's pose and speed in step with the truck.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoreResponders
    {
        private sealed partial class Response
        {
            /// <summary>The emergency van: a box-bodied ambulance with its cab, interior, lamp
            /// banks and four opening doors, built hidden and added to the trucks.</summary>
            private Truck MakeAmbulance()
            {
                // The phase comes from Random.value, between 0 and 1, rather than from a fixed
                // value.
                var amb = new Truck
                {
                    kind = Kind.Ambulance,
                    name = "the ambulance",
                    speed = AmbulanceSpeed,
                    rate = 1.4f,
                    phase = Random.value,
                };
                amb.root = new GameObject("Responders ambulance~nomerge").transform;
                // Passing false keeps the new root's identity local transform relative to _root
                // instead of preserving its world pose.
                amb.root.SetParent(_root, false);
                amb.len = AmbL;
                amb.wid = AmbW;
                amb.tall = 2.9f;
                // The wheel base recorded here is exactly ten times the wheel radius.
                amb.wheelR = 0.4068047f;
                amb.wheelBase = 4.068047f;

                var p = amb.root;

                // ----- Materials
                Material white = Mat("Ambulance white", 0xF3F4F2, 0.72f, 0.20f);
                Material strip = Mat("Ambulance red", 0xC0141A, 0.60f, 0.15f);
                Material black = Mat("Engine black", 0x121315, 0.35f, 0.20f);
                Material rubber = Mat("Engine rubber", 0x0C0D0E, 0.08f, 0.00f);
                Material glass  = Mat("Engine glass", 0x14222E, 0.92f, 0.60f);
                Material chrome = Mat("Engine chrome", 0xD4D9DE, 0.88f, 0.92f);
                Material steel  = Mat("Engine aluminium", 0xB9BFC5, Quiet, 0.85f);
                Material star = Mat("Star blue", 0x1F57C4, 0.45f, PumpLevel);
                Material glassClear = Mat("Engine glass clear", 0x14222E, 0.92f, 0.6f);
                Material lampAmber = Mat("Lamp amber", 0x2A1C02, 0.6f, 0f, Amber * 1.1f);
                Material flashRed = Mat("Flash red", 0x3A0606, 0.75f, 0f, Red * 0.2f);
                Material flashWhite = Mat("Flash white", 0x5A5A58, 0.75f, 0f, White * 0.2f);

                // Called before any part that uses the shared lamp materials _headMat, _tailMat
                // and _sceneMat.
                Lamps(true);

                // ----- Running gear: steered front wheels, twin rear wheels
                foreach (float side in new[] { -1f, 1f })
                {
                    // Each side gets three wheels at a mirrored X. Only the front one's result
                    // goes into steerers, so only the front pair is listed there. The other two
                    // share Z -12.5 at X 6.7 and 4.9, making the twin rear pair on that side.
                    amb.steerers.Add(Wheel(amb, p, side * 6.1f, 2.75f, PoliceSpeed, 1.9f, rubber, steel, chrome));
                    Wheel(amb, p, side * 6.7f, 2.75f, -12.5f, 1.7f, rubber, steel, chrome);
                    Wheel(amb, p, side * 4.9f, 2.75f, -12.5f, 1.7f, rubber, steel, chrome);
                }

                foreach (float side in new[] { -1f, 1f })
                {
                    Sh(B(p, "Rail", black, 1f, 1.4f, 44f, side * 2.6f, 3.6f, 0f, 0f, 0f, 0f));
                }

                // ----- The tank
                C(p, "Fuel tank", steel, AmbTankR, AmbTankLen, AmbTank.x, AmbTank.y, AmbTank.z, 2);

                // ----- Cab
                Transform cabLower = Sh(RB(p, "Cab lower", white, 14.2f, 5.8f, 17.6f, 0.8f, 0f, ACW, 14.8f));
                // The glasshouse is placed at (0, 12.8, 11.4), which the door cut below repeats as
                // its last argument.
                Transform gh = Sh(Part(p, "Cab glasshouse",
                    SwingPrimitives.Taper(new Vector3(13.599999f, 5.6f, 7.4f) / U, 1.8343194f, 0.6213017f, -0.20710059f),
                    white, 0f, 12.8f, 11.4f));
                B(p, "Windscreen", glassClear, 12f, 5.5f, 0.2f, 0f, 12.85f, 13.75f, -26f, 0f, 0f);

                // Door openings cut out of the cab shell and the glasshouse.
                var mf = cabLower.GetComponent<MeshFilter>();
                // The shell's shared mesh is replaced by the holed result. The cut's last argument
                // repeats the cab lower's placement (0, ACW, 14.8). No face filter is passed here,
                // unlike the glasshouse.
                mf.sharedMesh = Holed(mf.sharedMesh, null, new[]
                {
                    Cut(-9f, 9f, 6.6f, 11f, 9.4f, 15.6f, new Vector3(0f, ACW, 14.8f)),
                });
                mf = gh.GetComponent<MeshFilter>();
                // The filter picks faces whose normal points mostly along plus or minus X or
                // straight down; the cab's top and ends don't pass it.
                mf.sharedMesh = Holed(mf.sharedMesh, n => Mathf.Abs(n.x) > 0.9f || n.y < -0.9f, new[]
                {
                    Cut(-5.8f, 5.8f, 10.6f, 15.1f, EngineSpeed, 16.5f, new Vector3(0f, 12.8f, 11.4f)),
                });
                // Sits at Z 15.6, the same plane the cab doors hinge on and the cab floor reaches
                // up to in AmbulanceCab.
                Part(p, "Cab firewall", Firewall(), white, 0f, 0f, 15.6f);
                foreach (float side in new[] { -1f, 1f })
                {
                    B(p, "Cab B pillar", white, 0.35f, 5.63f, 1.8f, side * 6.33f, 12.8f, 8.4f, 0f, 0f, side * 6.1f);
                    B(p, "Cab rain rail", white, 0.45f, SirenPeak, 2.95f, side * 6.38f, 15.39f, 10.725f, 0f, 0f, 0f);
                }

                foreach (float side in new[] { -1f, 1f })
                {
                    B(p, "Headlamp", _headMat, 1.8f, 1.1f, 0.25f, side * 5f, 7.6f, 23.65f, 0f, 0f, 0f);
                    B(p, "Indicator", lampAmber, 0.9f, 0.7f, 0.25f, side * 6.5f, 7.6f, 23.6f, 0f, 0f, 0f);
                    B(p, "Mirror arm", black, 1.6f, 0.25f, 0.25f, side * 7.7999997f, 11.6f, 15.2f, 0f, 0f, 0f);
                    B(p, "MirrorHead", black, 0.45f, 2.6f, 1.3f, side * 8.7f, 11.2f, 15.2f, 0f, 0f, 0f);
                    B(p, "Step", steel, 1.2f, 0.35f, 4.2f, side * 7.5f, 4f, 10.4f, 0f, 0f, 0f);
                }

                // The grille panel and its 4 slot bars.
                Transform grille = Group(p, "Grille");
                B(grille, "Grille panel", black, 7.8f, 3f, 0.25f, 0f, 6.9f, 23.62f, 0f, 0f, 0f);
                // Four bars stepped by 0.72 from Y 5.8, giving 5.8, 6.52, 7.24 and 7.96.
                for (int i = 0; i < 4; i++)
                    B(grille, "Grille bar", chrome, 7.4f, 0.22f, 0.25f, 0f, 5.8f + i * 0.72f, 23.75f, 0f, 0f, 0f);

                Sh(RB(p, "Bumper", black, 14.6f, 1.8f, 1.4f, 0.35f, 0f, 4.6f, 24f));
                // With boxF 7.5 the cab's rear wall lands at Z 7.7.
                AmbulanceCab(p, 7.5f, chrome);

                // ----- Box body, stripes, lettering and lamp banks
                Sh(RB(p, "Box", white, 16f, PoliceSpeed, 31.3f, 0.8f, 0f, 12.1f, -8.15f));
                // Each flasher gets one of these four groups as its parent so the groups can be
                // switched as sets. The group names start with "Flash ", which the static bake
                // below skips.
                Transform redA = Group(p, "Flash red A");
                Transform redB = Group(p, "Flash red B");
                Transform whiteA = Group(p, "Flash white A");
                Transform whiteB = Group(p, "Flash white B");
                foreach (float side in new[] { -1f, 1f })
                {
                    // The stripes sit at X plus or minus 8.04. The label goes out by a further
                    // 0.05 and the star by 0.03, so each lies just outside the stripe.
                    float x = side * 8.04f;
                    B(p, "Stripe", strip, PumpLevel, 1.7f, 30.3f, x, EW, -8.15f, 0f, 0f, 0f);
                    B(p, "Stripe thin", strip, PumpLevel, 0.4f, 30.3f, x, 10.2f, -8.15f, 0f, 0f, 0f);
                    B(p, "Cab stripe", strip, PumpLevel, 1.7f, 7.4f, side * 7.13f, EW, 19.3f, 0f, 0f, 0f);
                    // The label's rotation is -90 on the right and 90 on the left, so the two
                    // copies are turned opposite ways.
                    Label(p, "AMBULANCE", new Vector3((x + side * 0.05f) / U, 2.1597633f, -0.96153843f),
                        side > 0f ? -90f : 90f, 0.36f, new Color(0.75f, MotorLevel, 0.08f));
                    Star(p, x + side * 0.03f, AmbulanceSpeed, -19f, star, white, 0);
                    B(p, "Side door seam", black, PumpLevel, 12.6f, 0.15f, x, 11f, Enough, 0f, 0f, 0f);
                    B(p, "Side door seam", black, PumpLevel, 12.6f, 0.15f, x, 11f, -6f, 0f, 0f, 0f);
                    // The front box corner goes to redA on the left and redB on the right, and the
                    // rear corner the other way round. Each red group therefore holds one diagonal
                    // pair of corners, plus the side and grille flashers of its front corner's
                    // side.
                    B(side < 0 ? redA : redB, "Box corner", flashRed, 1.3f, 1f, 0.4f, side * ACW, 18.800001f, 7.62f, 0f, 0f, 0f);
                    B(side < 0 ? redB : redA, "Box corner", flashRed, 1.3f, 1f, 0.4f, side * ACW, 18.800001f, -23.92f, 0f, 0f, 0f);
                    B(side < 0 ? redA : redB, "Side flasher", flashRed, 0.3f, 1f, 1.6f, side * 8.08f, 18.6f, -8.5f, 0f, 0f, 0f);
                    B(side < 0 ? redA : redB, "Grille flasher", flashRed, 1.1f, 0.7f, 0.25f, side * 2.6f, 8.5f, 23.7f, 0f, 0f, 0f);
                    B(p, "TailLamp", _tailMat, 1.3f, 1.1f, 0.25f, side * 7f, 6.2f, -23.92f, 0f, 0f, 0f);
                    B(p, "Indicator", lampAmber, 1.3f, 0.7f, 0.25f, side * 7f, 7.5f, -23.92f, 0f, 0f, 0f);
                    B(p, "Box scene lamp", _sceneMat, 0.25f, 0.8f, 2.6f, side * 8.1f, 17.2f, -2f, 0f, 0f, 0f);
                }
                B(whiteA, "Header white", flashWhite, 2.6f, 0.9f, 0.4f, 0f, 18.800001f, 7.62f, 0f, 0f, 0f);
                // Despite being in the white B group, this back lamp uses the amber lamp material.
                B(whiteB, "Back amber", lampAmber, 2.6f, 0.9f, 0.4f, 0f, 18.800001f, -23.92f, 0f, 0f, 0f);

                // The roof bar: red ends, white centre.
                B(p, "BarPlinth", black, 10.4f, 0.4f, 2f, 0f, 15.85f, 10.2f, 0f, 0f, 0f);
                B(redA, "BarRed", flashRed, 2.4f, 0.9f, 1.8f, -3.8f, 16.5f, 10.2f, 0f, 0f, 0f);
                B(redB, "BarRed", flashRed, 2.4f, 0.9f, 1.8f, 3.8f, 16.5f, 10.2f, 0f, 0f, 0f);
                // The bar lamps are named with a "Bar" prefix. The bar-group bake and the barLamps
                // collection below both select by that prefix, so renaming these drops them from
                // both.
                B(whiteA, "BarCentre", flashWhite, Enough, 0.9f, 1.8f, 1.2f, 16.5f, 10.2f, 0f, 0f, 0f);
                B(whiteB, "BarCentre", flashWhite, Enough, 0.9f, 1.8f, -1.2f, 16.5f, 10.2f, 0f, 0f, 0f);

                // Mirrored lettering on the front, plain on the back.
                Transform frontLabel = Label(p, "AMBULANCE", new Vector3(0f, 2.6035502f, 1.1242603f), 180f, 0.24f,
                    new Color(0.75f, MotorLevel, 0.08f));
                // The null check skips the mirror when Label returns nothing. The -1 X scale flips
                // the text inside its 180 degree turn.
                if (frontLabel != null) frontLabel.localScale = new Vector3(-1f, 1f, 1f);
                Label(p, "AMBULANCE", new Vector3(0f, 2.5739644f, -3.5502958f), 0f, 0.24f,
                    new Color(0.75f, MotorLevel, 0.08f));
                Star(p, 0f, 11.8f, -24f, star, white, 2);
                Sh(B(p, "RearBumper", black, PoliceSpeed, 0.6f, 1.8f, 0f, 3.9f, -24.699999f, 0f, 0f, 0f));

                // ----- Back doors (2 and 3)
                foreach (float side in new[] { -1f, 1f })
                {
                    // The left back door becomes index 2 and the right one index 3.
                    int s = side < 0 ? 2 : 3;
                    Transform door = new GameObject("Door " + s).transform;
                    door.SetParent(p, false);
                    // The door transform sits at the outer edge, X plus or minus 7.9, and its
                    // panels are offset inward by half the door width. For the left door the
                    // centre is at -7.9 + 3.8 = -4.1, so the panel spans -7.9 to -0.3. The handle
                    // at 6.8 from the edge lands at -1.1.
                    door.localPosition = new Vector3(side * 7.9f, 0f, -23.859999f) / U;
                    float doorW = 7.6f;
                    Sh(B(door, "Back door", white, doorW, 13.4f, 0.25f, -side * doorW * 0.5f, 12f, 0f, 0f, 0f, 0f));
                    B(door, "Back door window", glass, doorW - Enough, Brake, HoseLevel, -side * doorW * 0.5f, 15.4f, -0.15f, 0f, 0f, 0f);
                    B(door, "Back door stripe", strip, doorW, 1.7f, PumpLevel, -side * doorW * 0.5f, EW, -0.15f, 0f, 0f, 0f);
                    B(door, "Back door handle", chrome, 0.35f, 1.4f, 0.25f, -side * (doorW - 0.8f), 11f, -0.2f, 0f, 0f, 0f);
                    // doors, doorSign, doorMax and doorOut are parallel arrays indexed by door
                    // number 0 to 3, so all four must be set for the same index.
                    amb.doors[s] = door;
                    amb.doorSign[s] = side < 0 ? -1f : 1f;
                    amb.doorMax[s] = 105f;
                    amb.doorOut[s] = new Vector3(side * 0.8f, 0f, -4.852071f);
                }

                // ----- Cab doors (0 and 1)
                Material liner = Mat("Cab liner", 0x6E6B64, 0.15f, 0f);
                foreach (float side in new[] { -1f, 1f })
                {
                    // The left cab door becomes index 0 and the right one index 1.
                    int s = side < 0 ? 0 : 1;
                    Transform door = new GameObject("Door " + s).transform;
                    door.SetParent(p, false);
                    // The cab door transform sits on the firewall plane at Z 15.6. Its panels are
                    // centred at local Z -3.2 with length 6.4, so they run backwards from the
                    // transform, from 0 to -6.4.
                    door.localPosition = new Vector3(side * 7.15f, 0f, 15.6f) / U;
                    float skin = side * 0.02f;
                    // skin pushes the outer panels 0.02 outward, and inner sets the door card and
                    // pull 0.3 toward the cab's centre line.
                    float inner = -side * 0.3f;
                    Sh(B(door, "Cab door", white, 0.18f, 6.8f, 6.4f, skin, 8.2f, -3.2f, 0f, 0f, 0f));
                    B(door, "Cab door top", white, 0.18f, 0.4f, 6.4f, skin, PoliceSpeed, -3.2f, 0f, 0f, 0f);
                    B(door, "Cab door post", white, 0.18f, 3.2f, 0.9f, skin, 13.2f, -0.45f, 0f, 0f, 0f);
                    B(door, "Cab door post", white, 0.18f, 3.2f, 0.5f, skin, 13.2f, -6.15f, 0f, 0f, 0f);
                    B(door, "Cab door window", glass, HoseLevel, 3.2f, 5f, side * 0.08f, 13.2f, -3.4f, 0f, 0f, 0f);
                    B(door, "Cab door stripe", strip, PumpLevel, 1.7f, 6.2f, side * PumpLevel, EW, -3.2f, 0f, 0f, 0f);
                    B(door, "Door card", liner, 0.25f, 4.6f, 5.8f, inner, 9f, -3.2f, 0f, 0f, 0f);
                    B(door, "Door pull", black, 0.4f, 0.35f, 2f, inner - side * 0.3f, 10.6f, -3.2f, 0f, 0f, 0f);
                    B(door, "Door handle", chrome, 0.25f, 0.3f, 1.1f, side * 0.14f, 10.9f, -5.4f, 0f, 0f, 0f);
                    amb.doors[s] = door;
                    // The cab doors get the opposite sign from the back door on the same side, and
                    // a limit of 70 instead of 105.
                    amb.doorSign[s] = side < 0 ? 1f : -1f;
                    amb.doorMax[s] = 70f;
                    amb.doorOut[s] = new Vector3(side * 1.6502959f, 0f, 1.8047336f);
                }

                // ----- Baking: the doors, the grille, the bar lamps, then everything that doesn't move
                for (int d = 0; d < 4; d++)
                    if (amb.doors[d] != null) Bake(amb.doors[d], null, null, null);
                Bake(grille, null, null, null);
                foreach (Transform bar in new[] { redA, redB, whiteA, whiteB })
                    Bake(bar, t => t.name.StartsWith("Bar"), null, null);

                // The filter returns true for the parts that stay out of this static merge:
                // wheels, the four door transforms, the flasher groups and parts matched by
                // ComesOff or AnatomyStandsIn. Its result is the mesh count reported in the log
                // line.
                int trafficMeshes = Bake(p, delegate (Transform t)
                {
                    return t.name.StartsWith("Wheel") || t.name.StartsWith("Door ") || t.name.StartsWith("Flash ")
                        || t.name.StartsWith("Responders light") || t.name.StartsWith("StoreText") || t.name.StartsWith("Sound")
                        || ComesOff(t.name) || AnatomyStandsIn(t.name);
                }, null, null);

                // ----- Siren data and the light rig
                amb.flashA = redA.GetComponentsInChildren<Renderer>(); amb.colA = Red;
                amb.flashB = redB.GetComponentsInChildren<Renderer>(); amb.colB = Red;
                amb.flashC = whiteA.GetComponentsInChildren<Renderer>(); amb.colC = White;
                amb.flashD = whiteB.GetComponentsInChildren<Renderer>(); amb.colD = Amber;
                // Walks the groups in the order redA, redB, whiteA, whiteB, keeping only renderers
                // named with the "Bar" prefix. That is the four roof bar lamps, so the capacity of
                // 4 fits.
                var bl = new List<Renderer>(4);
                foreach (var tr in new[] { redA, redB, whiteA, whiteB })
                    foreach (var rr in tr.GetComponentsInChildren<Renderer>())
                        if (rr.name.StartsWith("Bar")) bl.Add(rr);
                amb.barLamps = bl.ToArray();
                amb.light = BarLight(p, new Vector3(0f, 2.75f, 1.5f));
                SwingCarShadow.Attach(p, 16f, 48.8f);
                // The root is deactivated before the truck is added, so the ambulance stays hidden
                // until activated elsewhere.
                p.gameObject.SetActive(false);
                _trucks.Add(amb);
                Debug.Log("[SWING] responders · the ambulance made (" + trafficMeshes + " meshes for what doesn't move; its doors, wheels, flashers and what comes off apart)");
                return amb;
            }

            /// <summary>Parts of the running gear kept out of the static bake.</summary>
            private static bool AnatomyStandsIn(string n)
            {
                // Exact, case-sensitive name match: a part renamed or given a suffix falls into
                // the static bake.
                return n == "Rail" || n == "Fuel tank" || n == "Battery box";
            }

            /// <summary>Parts that can be knocked off the body, kept out of the static bake.</summary>
            private static bool ComesOff(string n)
            {
                // Exact name match as above. The grille's group name "Grille" is listed here, so
                // its separately baked group stays apart from the body.
                return n == "Headlamp" || n == "Indicator" || n == "TailLamp" || n == "MirrorHead"
                    || n == "Grille" || n == "Bumper" || n == "RearBumper" || n == "BarPlinth";
            }

            /// <summary>The cab interior: floor, liner, dash and gauges, steering and two seats,
            /// placed between the box front <paramref name="boxF"/> and the firewall.</summary>
            private void AmbulanceCab(Transform b, float boxF, Material chrome)
            {
                Material liner = Mat("Cab liner", 0x6E6B64, 0.15f, 0f);
                Material dash = Mat("Cab dash", 0x1A1C1F, 0.3f, PumpLevel);
                Material seat = Mat("Cab seat", 0x26282D, 0.2f, 0f);
                Material floor = Mat("Cab floor", 0x111214, PumpLevel, 0f);
                Material black = Mat("Engine black", 0x121315, 0.35f, 0.2f);
                Material gauge = Mat("Gauge face", 0xF4F4F0, 0.4f, 0f);
                float up = AmbCabShift.y;
                float back = AmbCabShift.z;
                // The driver sits left of centre at -3.4, moved by the cab shift's X.
                float driverX = -3.4f + AmbCabShift.x;
                // With boxF 7.5, wall is 7.7. Floor, headliner and sides span from wall to their
                // front limit: for example the floor is 15.6 - 7.7 = 7.9 deep, centred at 11.65,
                // exactly filling wall to firewall.
                float wall = boxF + 0.2f;

                B(b, "Cab floor", floor, 13.4f, 0.4f, 15.6f - wall, 0f, 6.4f, (15.6f + wall) * 0.5f, 0f, 0f, 0f);
                B(b, "Headliner", liner, 12.2f, 0.3f, 12.1f - wall, 0f, 15.3f, (12.1f + wall) * 0.5f, 0f, 0f, 0f);
                B(b, "Cab back wall", liner, 12.4f, 8.700001f, 0.3f, 0f, 10.95f, wall, 0f, 0f, 0f);
                B(b, "Cab front wall", dash, AmbulanceSpeed, 2.4f, 0.3f, 0f, 7.8f, 15.55f, 0f, 0f, 0f);
                foreach (float side in new[] { -1f, 1f })
                {
                    B(b, "Cab side", liner, 0.3f, 8.700001f, 9.2f - wall, side * 6f, 10.95f, (9.2f + wall) * 0.5f, 0f, 0f, 0f);
                    B(b, "Cab side top", liner, 0.14f, 0.6f, 12.2f - wall, side * 6.08f, 15.05f, (12.2f + wall) * 0.5f, 0f, 0f, 0f);
                    B(b, "A pillar", dash, 0.8f, 5.6f, 0.5f, side * 6.15f, 12.85f, 13.3f, -26f, 0f, 0f);
                    B(b, "Visor", liner, 4.2f, 0.2f, 1.4f, side * Brake, PoliceSpeed, 11.4f, 0f, 0f, 0f);
                }

                RB(b, "Dash", dash, AmbulanceSpeed, 0.5f, 1.2f, 0.2f, 0f, 11.45f, 14.05f);
                B(b, "Dash pad", seat, 12.6f, 0.3f, 1f, 0f, 11.2f, SightWait, 0f, 0f, 0f);
                RB(b, "Binnacle", dash, 4f, 1f, 0.8f, 0.3f, driverX, 11.6f, 13.75f);
                foreach (float dx in new[] { -0.9f, 0.9f })
                    C(b, "Gauge", gauge, SirenPeak, PumpLevel, driverX + dx, 11.6f, 13.33f, 2);
                B(b, "Centre stack", dash, 2.4f, 2.6f, 1f, 0f, EW, AmbulanceSpeed, 0f, 0f, 0f);
                B(b, "Radio", gauge, 1.6f, 0.8f, PumpLevel, 0f, 9.3f, 12.47f, 0f, 0f, 0f);
                B(b, "Siren panel", Mat("Siren panel", 0x8A1010, 0.4f, PumpLevel), 2f, 0.6f, PumpLevel, 0f, 8.3f, 12.47f, 0f, 0f, 0f);

                // Steering, placed by the van body's cab fit for this shift.
                var fit = SwingVanBody.FitOf(AmbCabShift);
                B(b, "Column", black, 0.5f, 0.5f, 2.6f, driverX, 12.4f + fit.wheelUp + up, 9.2f - fit.wheelBack + back, 0f, 0f, 0f)
                    .localRotation = Quaternion.Euler(28f, 0f, 0f);
                Part(b, "Steering wheel", SwingVanBody.Torus(0.2514793f, 0.03254438f), seat,
                    driverX, AmbulanceSpeed + fit.wheelUp + up, 8.3f - fit.wheelBack + back)
                    .localRotation = Quaternion.Euler(-25f, 0f, 0f);
                C(b, "Wheel hub", black, Quiet, 0.35f, driverX, AmbulanceSpeed + fit.wheelUp + up, 8.35f - fit.wheelBack + back, 2)
                    .localRotation = Quaternion.Euler(65f, 0f, 0f);
                B(b, "Rear mirror", black, 2.4f, 0.8f, 0.3f, 0f, 14.6f, 12.2f, 0f, 0f, 0f);

                foreach (float side in new[] { -1f, 1f })
                {
                    // The left seat lands at driverX and the right one at its mirror, -driverX.
                    // With a zero shift that is -3.4 and 3.4.
                    float seatX = side * -driverX;
                    RB(b, "Seat base", seat, 3.6f, 1.2f, 3.6f, 0.4f, seatX, 9.7f + up, 5.8f + back);
                    RB(b, "Seat back", seat, 3.6f, 4.3f, 1f, 0.4f, seatX, 12.25f + up, 3f + back)
                        .localRotation = Quaternion.Euler(-10f, 0f, 0f);
                    RB(b, "Headrest", seat, Enough, 1.4f, 0.8f, 0.35f, seatX, 15.2f + up, SecondCar + back);
                    // The riser fills the gap from the floor top at 6.6 to the underside of the
                    // seat base. With up = 0 its height is 9.7 - 6.6 - 0.6 = 2.5 and its centre is
                    // 8.15 - 0.3 = 7.85, spanning 6.6 to 9.1.
                    B(b, "Seat riser", black, 3f, 9.7f + up - 6.6f - 0.6f, 3f, seatX, (9.7f + up + 6.6f) * 0.5f - 0.3f, 5.8f + back, 0f, 0f, 0f);
                }
                RB(b, "Console", black, 2.6f, 1.8f, 4.6f, 0.5f, 0f, 7.5f, 7.4f + back);
                C(b, "Gear lever", chrome, HoseLevel, 1.8f, 0f, 9.6f + up, 7.6f + back, 1);
            }

            /// <summary>The flat panel closing the cab behind the glasshouse.</summary>
            private Mesh Firewall()
            {
                var mesh = new Mesh { name = "Ambulance firewall" };
                // Six outline points in the Z = 0 plane, running from the lower left up over the
                // top and down to the lower right.
                mesh.SetVertices(new List<Vector3>
                {
                    new Vector3(-6.7f, 6.6f, 0f) / U,
                    new Vector3(-7.1f, ACW, 0f) / U,
                    new Vector3(-4.774f, EnoughFor, 0f) / U,
                    new Vector3(4.774f, EnoughFor, 0f) / U,
                    new Vector3(ACW, ACW, 0f) / U,
                    new Vector3(6.7f, 6.6f, 0f) / U,
                });
                mesh.SetNormals(new List<Vector3>
                {
                    Vector3.back, Vector3.back, Vector3.back, Vector3.back, Vector3.back, Vector3.back,
                });
                // A fan from vertex 0: four triangles covering the six-point outline, with every
                // normal facing negative Z.
                mesh.SetTriangles(new[] { 0, 1, 2, 0, 2, 3, 0, 3, 4, 0, 4, 5 }, 0);
                mesh.RecalculateBounds();
                // The mesh is recorded in _made alongside the other meshes this class creates.
                _made.Add(mesh);
                return mesh;
            }

            // -----------------------------------------------------------------
            //  THE AMBULANCE IN TOWN TRAFFIC — a proper <see cref="SwingVan"/> record
            // -----------------------------------------------------------------

            private SwingVan AmbulanceRecord(Truck tr)
            {
                // Only a made ambulance with a live root gets a record; anything else returns
                // null.
                if (tr == null || tr.root == null || tr.kind != Kind.Ambulance) return null;
                // The record is cached on the truck, so repeated calls return the same instance
                // and register it only once.
                if (tr.van != null) return tr.van;
                var van = new SwingVan
                {
                    kind = SwingVan.Kind.Villain,
                    id = 8,
                    root = tr.root,
                    mass = AmbMass,
                    maxHp = 22f,
                    hp = 22f,
                    initialized = true,
                    state = "parked",
                    taken = true,
                };
                // Height and top both come from the truck's tall (2.9) scaled by U, and the mass
                // matches the record's mass.
                van.carKind = new SwingTraffic.Kind
                {
                    k = "ambulance", w = 16.6f,
                    l = 48.8f, h = tr.tall * U,
                    top = tr.tall * U, m = AmbMass, colour = new Color(0.95f, 0.95f, 0.94f),
                };
                van.cabShift = AmbCabShift;
                // The record is cached on the truck before the bodywork, sync and registration
                // steps below.
                tr.van = van;
                van.tankAt = AmbTank;
                van.tankHalf = new Vector3(1.8000001f, 1.8000001f, 2.9f);
                var bodywork = new List<Transform>(MaxRiding);
                // The bodywork is the non-null doors followed by tr.spin, in door-index order.
                for (int i = 0; i < tr.doors.Length; i++) if (tr.doors[i] != null) bodywork.Add(tr.doors[i]);
                bodywork.AddRange(tr.spin);
                van.Bodywork(bodywork);
                van.SyncFromRoot();
                var c = van.AsCar();
                // Find looks for a direct child named "ContactShadow"; if none exists, the car's
                // shadow is left unset.
                var shd = tr.root.Find("ContactShadow");
                if (shd != null) c.shadow = shd.GetComponent<MeshRenderer>();
                SwingVanController.RegisterOwned(van, owned: true, activeRam: false);
                return van;
            }

            /// <summary>The ambulance <see cref="SwingVan"/> record for the controller to drive,
            /// while the truck is spawned, parked and intact — null before it's there, while it's
            /// leaving or gone, loose, burnt, blown up or its shell is dead.</summary>
            public SwingVan DrivableAmbulance()
            {
                // _amb is read once into a local, so every check below tests the same truck.
                var amb = _amb;
                if (amb == null || amb.root == null || !amb.spawned || !amb.parked
                    || amb.leaving || amb.gone || amb.loose || amb.van == null) return null;
                // Even with the state flags clear, a burnt or blown truck, or a record whose shell
                // is dead, gives null.
                if (amb.burnt || amb.blown || SwingCarDamage.Dead_(amb.van.Shell)) return null;
                return amb.van;
            }

            /// <summary>Syncs the record to the truck and feeds it the truck's true speed.
            /// Nothing while the truck or its record is loose.</summary>
            private static void Hold(Truck tr)
            {
                var van = tr.van;
                // Nothing is synced while either the truck or its record is loose, so a loose
                // record keeps its own pose.
                if (van == null || tr.loose || van.loose) return;
                van.SyncFromRoot();
                // A parked truck reports 0. Otherwise the truck's v is scaled by U, the same
                // factor used for its dimensions.
                van.speed = tr.parked ? 0f : tr.v * U;
            }
        }
    }
}
