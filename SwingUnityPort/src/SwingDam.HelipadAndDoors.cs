/*
 * Builds and animates the dam's helipad, and provides the door, archway and corridor-wall builders
 * used around it. BuildHelipad lays out the pad, its markings, an amber lamp ring, a windsock,
 * four floodlights and a parked helicopter with kinematic box colliders. It caches the lamp
 * renderers, the sock transform, the beacon and the flight component in static fields. StepHelipad
 * reads those fields each frame, and ForgetHelipad clears them. InnerAt, InnerRun and DamSidePoly
 * trace a corridor's stepped-in face by bisection against the coast curve and close it into a
 * slab. Door, SwingDoor and Archway register their openings through Doorway, and door lights are
 * gathered through three lists so that doors and readers can be built in either order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        /// <summary>
        /// Builds the whole pad scene under one "Helipad" group and publishes ParkedHeli, Helipad
        /// and HelipadYaw once everything else is in place.
        /// </summary>
        private static void BuildHelipad()
        {
            Transform g = Group("Helipad", _out);
            // Each material is created only while its static field is null, so a later build
            // reuses the ones made by the first.
            if (_amberOff == null)
            {
                _amberOff = Std("DamAmberOff", 0x4a3812, 0.35f, 0f);
            }
            if (_padConcrete == null)
            {
                _padConcrete = Tri("DamPadConcrete", 0x6a6863, "stucco", 2.0f, 0.9f, 0f);
            }
            if (_heliGloss == null)
            {
                _heliGloss = Std("DamHeliGloss", 0x07080a, 0.1f, 0.35f);
            }
            if (_heliBlue == null)
            {
                _heliBlue = Std("DamHeliBlue", 0x1b62d6, SchBaitLen, 0.2f);
            }
            // Emptied first so StepHelipad does not go on toggling renderers left over from an
            // earlier build.
            _padLamps.Clear();

            // A pad the ship parks nose-on into, on the south-west shoulder, 22 m across.
            float padY = 0.17334318f;

            // With an inner radius of 0.05 and an outer radius of 11, the slab is a near-full disc
            // 22 m across, which the edge ring, the lamps and the blocked area below are all sized
            // against.
            MeshPiece(g, "Helipad",
                _padConcrete,
                Annulus(PadU, PadV, 0.05f, 11f, 0.1583432f, 0.04f, null, 5f, "DamHelipad"), false, true);
            // The painted edge ring, broken into dashes.
            var cuts = new List<Vector2>();
            // Each entry is a pair of angles in degrees, from 9 past a multiple of DishR to the
            // next multiple. Annulus takes the list as the cuts that break the ring into dashes.
            for (float d = 0f; d < 360f; d += DishR) cuts.Add(new Vector2(d + 9f, d + DishR));
            MeshPiece(g, "Helipad edge",
                _paintWhite,
                Annulus(PadU, PadV, 10.15f, AxV0, padY, LightFloorLift, cuts, 1.5f, "DamHelipadEdge"), false, false);
            // An inner circle 0.45 m wide at radius 5, laid at the same height as the edge ring.
            MeshPiece(g, "Helipad circle",
                _paintWhite,
                Annulus(PadU, PadV, 5f, 5.45f, padY, LightFloorLift, null, 2.5f, "DamHelipadCircle"), false, false);

            // The two legs of the H sit at PadU ± 1.05. Each is 0.52 m wide and runs from z -31.95
            // to -28.05, a 3.9 m span centred on z -30, and is LightFloorLift thick below padY.
            foreach (float u in new[] { -1f, 1f })
                Deco(g, "Helipad H", _paintWhite,
                     new Vector3(PadU + u * 1.05f - 0.26f, padY - LightFloorLift, -31.95f),
                     new Vector3(PadU + u * 1.05f + 0.26f, padY, -28.05f));
            // The crossbar is given in absolute coordinates centred on x -84, z -30 rather than
            // derived from PadU, so it has to be moved by hand if the pad moves.
            Deco(g, "Helipad H", _paintWhite,
                 new Vector3(-84.8f, padY - LightFloorLift, -30.26f),
                 new Vector3(-83.2f, padY, -29.74f));

            // The blocked radius is 11.6, a little beyond the 11 m slab, so the lamp posts at 11.3
            // fall inside it.
            BlockRound(PadU, PadV, 11.6f);

            // The lamps get their own group, apart from the posts in g, because StepHelipad keeps
            // their renderers and swaps their material on every blink.
            Transform lamps = Group("Helipad lights~nomerge", g);
            for (int i = 0; i < SchSlots; i++)
            {
                // The half-step offset (i + 0.5) keeps a lamp off angle zero. The 11.3 m radius
                // puts the posts just outside the slab edge.
                float a = (i + 0.5f) * Mathf.PI * 2f / ROut;
                var p = new Vector3(PadU + Mathf.Cos(a) * 11.3f, G, PadV + Mathf.Sin(a) * 11.3f);
                Cyl(g, "Pad light post", _steelDark, p, SchAnthiasLen, 0.24f, UnityEngine.Vector3.zero);
                // Each lamp starts on the off material, 0.29 m above its post's base, and its
                // renderer is stored for StepHelipad.
                var lamp = Ball(lamps, "Pad light", _amberOff, p + Vector3.up * 0.29f, 0.17f);
                _padLamps.Add(lamp.GetComponent<Renderer>());
            }

            // Wind sock, off the pad and clear of the rotor sweep.
            Vector3 flag = new Vector3(-98f, G, -24f);
            Box(g, "Windsock footing", _concDark, flag + Vector3.up * 0.15f, new Vector3(0.8f, 0.3f, 0.8f), UnityEngine.Vector3.zero, true);
            Cyl(g, "Windsock mast", _galv, flag, 0.12f, 6f, UnityEngine.Vector3.zero, true);
            Cyl(g, "Windsock swivel", _steelDark, flag + Vector3.up * (6f - 0.1f), 0.17f, SchBaitLen, UnityEngine.Vector3.zero);
            // Solid: you stop at the mast and its footing.
            FileWall(flag + new Vector3(-0.1f, -0.11834319f, -0.1f),
                     flag + new Vector3(0.1f, 6f, 0.1f));
            // Blocks a 1 m square around the mast, wider than the 0.2 m wall set just above.
            Block(flag.x - 0.5f, flag.z - 0.5f, flag.x + 0.5f, flag.z + 0.5f);
            // The sock is its own transform, pivoting at the mast top 6 m up, so StepHelipad can
            // turn the hoop and every segment together by rotating this one object.
            _sock = new GameObject("Windsock~nomerge").transform;
            _sock.SetParent(g, false);
            _sock.localPosition = flag + Vector3.up * 6f;
            var hoop = new MeshB();
            // The hoop is a ring of thin prisms at radius 0.32, placed ShaftT out along local z
            // from the pivot.
            for (int k = 0; k < PaneCracksMost; k++)
            {
                float a0 = k * Mathf.PI * 2 / 10f;
                float a1 = (k + 1) * Mathf.PI * 2 / 10f;
                Prism(hoop, new Vector3(Mathf.Cos(a0) * 0.32f, Mathf.Sin(a0) * 0.32f, ShaftT),
                            new Vector3(Mathf.Cos(a1) * 0.32f, Mathf.Sin(a1) * 0.32f, ShaftT), 0.014f);
            }
            // An arm along local z joins the swivel pivot to the hoop.
            Prism(hoop, Vector3.zero, new Vector3(0, 0, ShaftT), 0.02f);
            MeshPiece(_sock, "Windsock hoop", _galv, hoop.Build("DamSockHoop"), false, false);
            // Five 0.5 m segments alternate orange and white, laid along z by the 90° x rotation.
            // The radius lerps from LightBeamEnd at segment 0 to 0.32 at segment 4, so segment 2
            // is halfway between them.
            for (int seg = 0; seg < 5; seg++)
            {
                Cyl(_sock, "Windsock", seg % 2 == 0 ? _orange : _paintWhite,
                    new Vector3(0, 0, ShaftT + seg * 0.5f), Mathf.Lerp(LightBeamEnd, 0.32f, seg / 4f), 0.5f, new Vector3(90, 0, 0));
            }
            // The resting yaw is stored because StepHelipad sways around it, and the initial pitch
            // uses the same CastGridU base that StepHelipad does.
            _sockYaw = 8f;
            _sock.localRotation = Quaternion.Euler(CastGridU, _sockYaw, 0);

            // Four floodlights round the pad, each on its own post, aimed in and down.
            for (int f = 0; f < 4; f++)
            {
                // The poles stand 90° apart, offset by PierU degrees, on a circle of radius RIn
                // around the pad centre.
                float ang = (f * 90f + PierU) * Mathf.Deg2Rad;
                var dir = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                var foot = new Vector3(PadU, G, PadV) + dir * RIn;
                Cyl(g, "Pad flood pole", _galv, foot, 0.16f, 5f, UnityEngine.Vector3.zero, true);
                // The aim is one unit inward and 0.42 down. After normalising, y is about -0.387,
                // so the pitch comes to about 22.8° down. Yaw uses Atan2(x, z), which measures the
                // angle from +z as Unity's forward axis does.
                var to = -dir * 1f + Vector3.down * 0.42f;
                to.Normalize();
                float yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                float pitch = -Mathf.Asin(to.y) * Mathf.Rad2Deg;
                var head = Box(g, "Pad flood head", _steelDark,
                    foot + Vector3.up * (5f + 0.05f), new Vector3(0.5f, 0.32f, 0.3f), new Vector3(pitch, yaw, 0));
                // The glass sits on the head's local forward face, which the pitch and yaw above
                // turn toward the pad.
                Box(head, "Pad flood glass", _lampHead, new Vector3(0, 0, 0.52f), new Vector3(0.86f, 0.8f, 0.1f));
                // The light source starts just below the head and 0.3 m along the aim, so it
                // shines out of the glass and not from inside the pole.
                OutdoorLamp(foot + Vector3.up * 4.9f + to * 0.3f, to, 24f, 1.7f);
                // Solid: you stop at the pole, same as any post.
                FileWall(foot + new Vector3(-0.1f, -0.11834319f, -0.1f),
                         foot + new Vector3(0.1f, 5f, 0.1f));
                // Blocks a square of half-size ShaftT around each pole.
                Block(foot.x - ShaftT, foot.z - ShaftT, foot.x + ShaftT, foot.z + ShaftT);
            }

            _padGuard = new Spot(W(-82.5f, G, -16.6f), YawL(0, -1), "helipad");
            PostSign(g, new Vector3(-87.2f, G, -17f), UnityEngine.Vector3.forward,
                     0.16f, 1f, Look.Warning, "HELIPAD", "KEEP CLEAR OF ROTORS");
            // Blocks the sign's footprint, x -88.6 to -85.8 and z -17.3 to -16.7, around the post
            // at (-87.2, -17).
            Block(-88.6f, -17.3f, -85.8f, -16.7f);

            // The chopper herself, parked: her lamps out, the rotor braked, and the
            // footprint a set of kinematic boxes on the parked body.
            var heli = new Vector3(-0.45f, 0, -1).normalized;
            // Holds the airframe and every collider, so one transform places, turns and publishes
            // the parked ship.
            Transform hold = new GameObject("Parked helicopter~nomerge").transform;
            // Each call adds another BoxCollider to the same hold object. Centre and size are
            // divided by U before they are set, so the numbers passed below are in that scaled
            // unit.
            void Solid(Vector3 center, Vector3 size)
            {
                var box = hold.gameObject.AddComponent<BoxCollider>();
                box.center = center / U;
                box.size = size / U;
            }
            hold.SetParent(g, false);
            // Raised 1.627 above the pad surface so the airframe rests on it.
            hold.localPosition = new Vector3(-83.6f, padY + 1.6272188f, -29.1f);
            // Points the nose along (-0.45, 0, -1) normalised; HelipadYaw is derived from the same
            // vector.
            hold.localRotation = Quaternion.LookRotation(heli, Vector3.up);
            Transform airframe = SwingHeli.Airframe(hold, SwingHeli.Livery.Villain, null, null).transform;
            // Turns off the search lamp and the nose lamp for the parked pose. A name the airframe
            // lacks is simply skipped.
            foreach (string lampName in new[] { "SearchLamp", "NoseLamp" })
            {
                Transform lamp = airframe.Find(lampName);
                if (lamp != null) lamp.gameObject.SetActive(false);
            }
            Transform rotor = airframe.Find("MainRotor");
            // The rotor is held at a fixed yaw of ST1 degrees, which reads as braked.
            if (rotor != null) rotor.localRotation = Quaternion.Euler(0, ST1, 0);
            // Cached for StepHelipad, which checks each of them for null before use.
            _heliBeacon = airframe.Find("NavRed");
            _parkedFlight = airframe.GetComponent<SwingHeliFlight>();
            Solid(new Vector3(0f, 0f, 4.25f), new Vector3(CastGridU, MegY1, 38.5f));
            Solid(new Vector3(0f, 3f, -28f), new Vector3(5f, 5f, FirstLightTo));
            Solid(new Vector3(0f, 10f, -42f), new Vector3(2f, 12f, 8f));
            Solid(new Vector3(0f, 4f, -38f), new Vector3(20f, 1.6f, 6f));
            Solid(new Vector3(-8f, YT4U, 0f), new Vector3(2f, 2f, 26f));
            Solid(new Vector3(8f, YT4U, 0f), new Vector3(2f, 2f, 26f));
            // A kinematic rigidbody with no gravity makes the six colliders act as one body that
            // physics never moves.
            var body = hold.gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true; body.useGravity = false;
            ParkedHeli = hold;
            Helipad = W(PadU, padY, PadV);
            HelipadYaw = YawL(heli);
            Debug.Log($"[SWING] dam · helipad at ({Helipad.x:0}, {Helipad.z:0}) m on the south-west shoulder, 22 m across; the ship parked on it nose to {HelipadYaw:0}°, rotors still, its beacon slow");
        }
        /// <summary>
        /// Uses the replay's pose time while a replay runs, so the blinks and the sway replay
        /// exactly.
        /// </summary>
        private void StepHelipad()
        {
            float t = SwingReplay.Replaying ? SwingReplay.PoseTime : Time.time;
            // Lamps: the pad's amber ring blinks all together.
            bool on = Mathf.Repeat(t, 1.3f) < 0.65f;
            // Materials are swapped only when the state flips, not every frame. Lamps whose
            // renderer is gone are skipped.
            if (on != _padOn)
            {
                _padOn = on;
                for (int i = 0; i < _padLamps.Count; i++)
                {
                    if (_padLamps[i] != null) _padLamps[i].sharedMaterial = on ? _amberOn : _amberOff;
                }
            }
            // Beacon: a short blink, left alone while the ship flies or a story holds her.
            if (_heliBeacon != null && (_parkedFlight == null || !_parkedFlight.Busy) && !ParkedStory())
                _heliBeacon.gameObject.SetActive(Mathf.Repeat(t + ShaftT, 2.4f) < 0.35f);

            // Wind sock: slow sway around and a fold.
            if (_sock != null)
            {
                // The two sines of different periods keep the sway from looking regular. The pitch
                // stays within ±9.5° of CastGridU (8 + 1.5).
                float yaw = _sockYaw + Mathf.Sin(t * 0.31f) * MegY1 + Mathf.Sin(t * 1.27f + 0.6f) * 4f;
                float pitch = CastGridU + Mathf.Sin(t * 0.53f + 1.3f) * 8f + Mathf.Sin(t * 2.1f) * 1.5f;
                _sock.localRotation = Quaternion.Euler(pitch, yaw, 0);
            }
        }
        // The stories the pad should not cut short: the one where the ship IS
        // the chopper's ride.
        private static bool ParkedStory() => ParkedHeli != null && ParkedHeli.GetComponent<SwingStoryDamChopper>() != null;

        /// <summary>
        /// Clears every field StepHelipad reads, so a step before the next build finds nothing to
        /// animate. Resetting _padOn makes the next build's first lit phase swap the materials.
        /// </summary>
        private static void ForgetHelipad()
        {
            _padLamps.Clear(); _sock = null; _heliBeacon = null; _parkedFlight = null; _padOn = false;
            ParkedHeli = null; Helipad = default; HelipadYaw = 0;
        }
        /// <summary>
        /// Finds the th in [-80, 80] whose offset coast point has the given x, and returns that
        /// point's z. This relies on the point's x rising with th.
        /// </summary>
        private static float InnerAt(float x, float offset = 8f)
        {
            // Inverse of the outer column along the straight, by bisection, plus
            // the offset.
            float lo = -80, hi = 80, th = 0;
            // Forty halvings shrink the 160-wide bracket to about 1.5e-10, well below float
            // precision, so the result is as close as a float can get.
            for (int i = 0; i < 40; i++) { th = (lo + hi) * 0.5f; if ((CoastAt(th) + CoastIn(th) * offset).x < x) lo = th; else hi = th; }
            th = (lo + hi) * 0.5f;
            return (CoastAt(th) + CoastIn(th) * offset).z;
        }
        private static List<Vector2> InnerRun(float a, float b, int n, float offset = 8f)
        {
            // Samples n + 1 evenly spaced points, both ends included. For example, a = 0, b = 24
            // and n = 24 gives u = 0, 1, … 24.
            var run = new List<Vector2>(n + 1);
            for (int k = 0; k <= n; k++)
            {
                float u = Mathf.Lerp(a, b, k / (float)n);
                run.Add(new Vector2(u, InnerAt(u, offset)));
            }
            return run;
        }
        // A corridor's side slab: the stepped-in inner face, walked back along
        // the north line.
        private static Mesh DamSidePoly(float a, float b, float north, float y0, float y1,
            float offset, bool closed, string name, System.Func<int, bool> side = null)
        {
            // Twenty-five inner-face points from a to b, then (b, north) and (a, north) in that
            // order, so the outline walks back along the north line and closes without crossing
            // itself.
            var ring = InnerRun(a, b, 24, offset);
            ring.Add(new Vector2(b, north)); ring.Add(new Vector2(a, north));
            // With no side predicate given, every edge index maps to false.
            return PolySlab(ring, y0, y1, closed, side ?? (_ => false), name, 1f);
        }
        /// <summary>
        /// Builds a reader and ties its LED to the door with the same index, whether or not that
        /// door exists yet.
        /// </summary>
        private static void Reader(Transform g, int door, Vector3 at, Vector3 facing)
        {
            // A keycard reader: the wall box, a dark slot, and the status led,
            // lit along with its door's own.
            var r = new GameObject("Keycard reader " + door).transform;
            r.SetParent(g, false);
            r.localPosition = at;
            // The root looks along -facing, so parts at negative local z, such as the slot and the
            // LED, stand proud on the side that faces out.
            r.localRotation = Quaternion.LookRotation(-facing, Vector3.up);
            Box(r, "Reader body", _signBlack, new Vector3(0, 0, 0.02f), new Vector3(0.13f, 0.2f, 0.05f));
            Box(r, "Reader slot", _galv, new Vector3(0, 0.04f, -0.007f), new Vector3(0.09f, LightFloorLift, LightFloorLift));
            var led = Box(r, "Reader led~nomerge", _redOn, new Vector3(0, -0.055f, -0.008f), new Vector3(0.05f, 0.025f, 0.01f));
            r.gameObject.AddComponent<SwingDamReader>().door = door;
            // If the door already exists, the LED joins its list and Leds() shows the current
            // state at once. Otherwise the LED is banked in _pendingLeds for Door to claim.
            var d = door < _doors.Count ? _doors[door] : null;
            if (d != null) { d.leds.Add(led.GetComponent<Renderer>()); d.Leds(); }
            else _pendingLeds.Add((door, led.GetComponent<Renderer>()));
        }
        /// <summary>
        /// Flattens the normal to the horizontal, records the opening in _doorways and returns the
        /// same object.
        /// </summary>
        private static Way Doorway(string name, Vector3 mid, Vector3 normal, float width, float height, float wall, Transform own = null, int door = -1)
        {
            normal.y = 0; normal = normal.normalized;
            var w = new Way { name = name, mid = mid, normal = normal, width = width, height = height, wall = wall, own = own, door = door };
            _doorways.Add(w); return w;
        }
        /// <summary>
        /// Builds a hinged leaf, registers it as an auto door and a doorway, and frames the
        /// opening.
        /// </summary>
        private static SwingApartmentDoor SwingDoor(Transform g, string name, Vector3 hinge, Vector3 along,
            Vector3 swingTo, float w, float h, Material m, bool pushBar = false, float wall = 0.2f)
        {
            // A swing door on a hinge: the leaf's pivot sits on the jamb at one
            // edge; along points from the hinge line to the latch.
            along = new Vector3(along.x, 0, along.z).normalized;
            swingTo = new Vector3(swingTo.x, 0, swingTo.z).normalized;
            // The yaw turns local +x onto along. For example, along = +z gives Atan2(1, 0) = 90°,
            // so swing = -90°, and Euler(0, -90, 0) maps +x to +z, which makes the leaf reach from
            // the hinge toward the latch.
            float swing = -Mathf.Atan2(along.z, along.x) * Mathf.Rad2Deg;
            var hingeT = new GameObject(name + "~nomerge").transform;
            hingeT.SetParent(g, false); hingeT.localPosition = hinge; hingeT.localRotation = Quaternion.Euler(0, swing, 0);
            // The leaf is centred at w/2 on local x so one edge sits on the hinge. It is 0.03
            // narrower and 0.02 shorter than the opening.
            Box(hingeT, name + " leaf", m, new Vector3(w * 0.5f, h * 0.5f, 0), new Vector3(w - 0.03f, h - 0.02f, 0.05f), UnityEngine.Vector3.zero, true);
            // Kick plate each side, jamb to jamb.
            Box(hingeT, "Kick plate", _steel, new Vector3(w * 0.5f, 0.13f, 0), new Vector3(w - 0.1f, SchBaitLen, 0.062f));
            // Hardware is repeated on both faces: a push bar across the leaf, or otherwise a
            // handle and rose near the latch edge at w.
            foreach (float side in new float[] { -1f, 1f })
            {
                if (pushBar) Box(hingeT, "Push bar", _steel, new Vector3(w * 0.5f, 1.0f, side * 0.075f), new Vector3(w * SchJackLen, 0.05f, 0.05f));
                else
                {
                    Box(hingeT, "Handle", _steel, new Vector3(w - 0.16f, 1.02f, side * 0.065f), new Vector3(0.15f, 0.025f, 0.028f));
                    Box(hingeT, "Handle rose", _steel, new Vector3(w - 0.09f, 1.02f, side * 0.034f), new Vector3(0.055f, 0.055f, LightFloorLift));
                }
            }
            // Which way this one opens: toward the named side of its own corridor.
            float side2 = Vector3.Dot(Quaternion.Euler(0, swing, 0) * Vector3.back, swingTo) > 0 ? 1f : -1f;
            var d = hingeT.gameObject.AddComponent<SwingApartmentDoor>();
            d.ConfigureAuto(swing, 24.336f, side2);
            _swingDoors.Add(d);
            // The opening, centered on the leaf.
            var normal = Vector3.Cross(Vector3.up, along);
            Doorway(name, hinge + along * (w * 0.5f), normal, w, h, wall, hingeT);
            // Frame pieces around the opening.
            foreach (float e in new float[] { -0.045f, w + SeamW })
                Box(g, "Door frame", _steelDark, hinge + along * e + Vector3.up * (h * 0.5f + 0.03f), Abs(along) * 0.09f + Vector3.up * (h + 0.06f) + Abs(normal) * 0.2f);
            // Abs keeps every size positive whatever the direction of along. The header spans w +
            // 0.18, wide enough to cap the posts at -0.045 and w + SeamW.
            Box(g, "Door frame", _steelDark, hinge + along * (w * 0.5f) + Vector3.up * (h + SeamW), Abs(along) * (w + 0.18f) + Vector3.up * 0.09f + Abs(normal) * 0.2f);
            return d;
        }
        private static void Archway(Transform g, Vector3 foot, Vector3 along, float w, float h, string title, bool way = true)
        {
            // A real opening into the dark spine: two jambs striped with hazard
            // tape and a header with the title on each face.
            along = new Vector3(along.x, 0, along.z).normalized;
            var normal = Vector3.Cross(Vector3.up, along);
            foreach (float e in new float[] { -1f, 1f })
            {
                // The jambs stand SchAnthiasLen beyond the half-width on each side, leaving the
                // full w clear between them.
                var jamb = foot + along * (e * (w * 0.5f + SchAnthiasLen));
                Box(g, "Archway jamb", _steelDark, jamb + Vector3.up * (h * 0.5f), Abs(along) * SchBaitLen + Vector3.up * h + Abs(normal) * 0.34f);
                // Stripes sit at ±0.176, just outside the 0.34-deep jamb's half-depth of 0.17, so
                // one shows on each face.
                foreach (float k in new float[] { -1, 1 })
                    Box(g, "Archway stripe", _hazard, jamb + Vector3.up * (h * 0.5f) + normal * (k * 0.176f), Abs(along) * 0.2f + Vector3.up * (h - 0.25f) + Abs(normal) * LightFloorLift);
            }
            Box(g, "Archway header", _steelDark, foot + Vector3.up * (h + 0.2f), Abs(along) * (w + 0.66f) + Vector3.up * ShaftT + Abs(normal) * 0.34f);
            // Header sign each side, named for the way beyond.
            if (way) Doorway("archway " + title, foot, normal, w, h, 0.34f);
            // Each sign sits 0.19 out, just past the header's half-depth. The scale is capped at
            // 0.16 and shrinks as the title grows longer, so long titles still fit the width.
            foreach (float e in new float[] { -1f, 1f })
                Sign(g, foot + Vector3.up * (h + 0.2f) + normal * (e * 0.19f), normal * e, Mathf.Min(0.16f, (w + ShaftT) / (title.Length * RiverScale + YColRank)), Look.Dark, title);
            // Only archways registered as doorways are counted.
            if (way) _archways++;
        }
        /// <summary>
        /// Builds a sliding door: a solid leaf moving from shut to shut + slide, with its doorway,
        /// timing, sounds and every light that belongs to it.
        /// </summary>
        private static DamDoor Door(Transform g, int index, string name, Vector3 shut, Vector3 size, Vector3 slide,
            Material m, bool hazard, bool heavy, bool restOpen, Vector3 floorAt,
            float wall = 0.6f, float openW = 0, string front = null, string back = null,
            bool auto = true, bool dress = true)
        {
            var leaf = new GameObject(name + " leaf~nomerge").transform; leaf.SetParent(g, false); leaf.localPosition = shut;
            Box(leaf, "Door slab", m, Vector3.zero, size, solid: true);
            // floorAt.y - shut.y gives DressLeaf the floor height relative to the leaf's centre.
            // Any name, or a heavy door, also gets the key slot and mark.
            var led = dress ? DressLeaf(leaf, size, floorAt.y - shut.y, hazard, heavy || front != null || back != null, front, back) : null;
            if (hazard)
            {
                // Hazard bands top and bottom, on each face.
                var shut2 = size.z < size.x;
                // A leaf thinner in z faces ±z. Its bands sit 0.004 outside each face, 0.42 tall,
                // centred 0.35 in from the top and the bottom.
                var e0 = shut2 ? new Vector3(0, 0, size.z * 0.5f + 0.004f) : new Vector3(size.x * 0.5f + 0.004f, 0, 0);
                var e1 = shut2 ? new Vector3(size.x, 0.42f, 0.01f) : new Vector3(0.01f, 0.42f, size.z);
                foreach (float e in new float[] { -1f, 1f })
                {
                    Box(leaf, "Door hazard band", _hazard, e0 * e + Vector3.up * (size.y * 0.5f - 0.35f), e1);
                    Box(leaf, "Door hazard band", _hazard, e0 * e + Vector3.down * (size.y * 0.5f - 0.35f), e1);
                }
            }
            // Solidity lives on the leaf: while shut it is the wall. A
            // Rigidbody so its collider reports the player to
            // OnControllerColliderHit; kinematic, so only this script moves it.
            leaf.gameObject.AddComponent<BoxCollider>().size = size;
            var rb = leaf.gameObject.AddComponent<Rigidbody>();
            rb.isKinematic = true; rb.useGravity = false;
            var d = new DamDoor { name = name, index = index, leaf = leaf, shut = shut,
                open = shut + slide, at = W(floorAt), heavy = heavy, restOpen = restOpen };
            // Example: size (2.4, 3, 0.3) is thin in z, so the normal is forward and the width is
            // 2.4 - 0.2 = 2.2 unless openW is given.
            d.way = Doorway(name, floorAt, size.z < size.x ? Vector3.forward : Vector3.right,
                openW > 0 ? openW : Mathf.Max(size.x, size.z) - 0.2f, size.y, wall, leaf, index);
            // A door that rests open never runs automatically.
            d.auto = auto && !restOpen;
            d.openS = heavy ? 1.6f : 0.9f;
            d.shutS = heavy ? 2.2f : 1.3f;
            // The reach grows with opening time: 0.9 s gives 3.67 m, and heavy doors at 1.6 s give
            // 5.28 m.
            d.reach = 1.6f + 2.3f * d.openS;
            if (!heavy) { d.sound = "subway_doors_open"; d.stopSound = "door_close"; d.loud = FinSink; }
            while (_doors.Count <= index) _doors.Add(null);
            _doors[index] = d;
            // The front light bar returned by DressLeaf joins first, then the back bars and any
            // banked readers.
            if (led != null) d.leds.Add(led);
            // The other light bars DressLeaf hung on this leaf.
            for (int b = _leafBars.Count - 1; b >= 0; b--)
                if (_leafBars[b].leaf == leaf) { d.leds.Add(_leafBars[b].led); _leafBars.RemoveAt(b); }
            // Readers mounted before this door existed got banked; claim them.
            foreach (var reader in _pendingLeds)
                if (reader.door == index) d.leds.Add(reader.led);
            // Set after every light is collected, so the first pose and all the lights agree.
            d.Snap(restOpen);
            return d;
        }
        /// <summary>
        /// Dresses both faces of a leaf and returns the front light bar's renderer. The back bar is
        /// banked in _leafBars for Door to pick up.
        /// </summary>
        private static Renderer DressLeaf(Transform leaf, Vector3 size, float floorY, bool hazard, bool named, string front, string back)
        {
            // The leaf's own skin, the same on both faces: a light bar each side,
            // and for named doors a key slot, a mark and the name.
            var shut = size.z < size.x;
            var a = shut ? Vector3.forward : Vector3.right;   // across the threshold
            var s = shut ? Vector3.right : Vector3.forward;   // along the thickness
            // For size (2.4, 3, 0.3), across is 0.3 and down is 2.4, so the bar length is min(1.1,
            // 2.4 × 0.42 = 1.008) = 1.008.
            var across = shut ? size.z : size.x;
            var down = shut ? size.x : size.z;
            float ha = across * 0.5f;
            float fh = size.y * 0.5f;
            Renderer read = null;
            foreach (float e in new float[] { 1f, -1f })
            {
                var bar = Box(leaf, "Door light~nomerge", _redOn,
                    a * (e * (ha + 0.018f)) + Vector3.up * (fh - 0.085f), s * Mathf.Min(1.1f, down * 0.42f) + Vector3.up * 0.09f + a * 0.03f);
                Box(leaf, "Door light bezel", _steelDark,
                    a * (e * (ha + 0.008f)) + Vector3.up * (fh - 0.085f), s * (Mathf.Min(1.1f, down * 0.42f) + 0.08f) + Vector3.up * 0.14f + a * 0.016f);
                // The e = 1 pass runs first, so read holds the front bar and each later bar is
                // banked under this leaf.
                if (read == null) read = bar.GetComponent<Renderer>();
                else _leafBars.Add((leaf, bar.GetComponent<Renderer>()));
                if (named)
                {
                    // The key height is measured from the floor under the leaf, not from its
                    // centre.
                    var keyY = floorY + AxPadR;
                    Box(leaf, "Door slot bezel", _steel,
                        a * (e * (ha + 0.007f)) + Vector3.up * keyY, s * SchJackLen + Vector3.up * 0.3f + a * 0.014f);
                    Box(leaf, "Door slot", _glassDark,
                        a * (e * (ha + 0.016f)) + Vector3.up * keyY, s * LightBeamEnd + Vector3.up * 0.16f + a * LightFloorLift);
                    var tooth = MeshPiece(leaf, "Door mark", _signWhite, ToothMark(), false, false);
                    tooth.localPosition = a * (e * (ha + 0.006f)) + Vector3.up * (floorY + 0.98f);
                    // Each mark faces outward from its own face.
                    tooth.localRotation = Quaternion.LookRotation(-a * e, Vector3.up);
                    // Each face's readable name, between the slot and the light bar.
                    var name = e > 0 ? front : back;
                    if (!string.IsNullOrEmpty(name))
                    {
                        // The size is capped at 0.24 and shrinks so the name fits the width less
                        // 0.6 m. A longer name gives smaller text.
                        float s2 = Mathf.Min(0.24f, (down - 0.6f) / (name.Length * RiverScale));
                        float top = keyY + 0.15f + 0.14f + s2 * LightBeamEnd;
                        float bot = floorY + size.y - (hazard ? LightBeamEnd : 0.26f) - s2 * LightBeamEnd;
                        // The lower of the two heights is used, so the name stays below the top
                        // margin or hazard band even when it would rather sit higher above the
                        // slot.
                        Text(leaf, name, a * (e * (ha + LightFloorLift)) + Vector3.up * Mathf.Min(top, bot), a * e, s2,
                            new Color(0.93f, 0.94f, 0.95f), TextAnchor.MiddleCenter);
                    }
                }
            }
            return read;
        }
    }
}
