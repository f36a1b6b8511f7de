/*
 * Builds a boxy truck out of many small mesh parts under a given root: a cab, a rear cargo bay and
 * a chassis. The police variant adds a light bar, push bar, stripes and riot kit; the plain
 * variant adds faded panels and loose cargo. Every size and position is written in source units
 * and divided by U when applied, so all geometry lands in the root's local space at one common
 * scale. Materials and generated meshes (rounded boxes and a torus) are cached in two static
 * dictionaries, keyed by name or by shape parameters. Build returns handles that SetDoors swings
 * and DoorsOpen reads back as a bit field, while FitOf supplies cab layout numbers for a cab
 * shifted up or down.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public static class SwingVanBody
    {
        /// <summary>
        /// Scale divisor: every source-unit position, size and radius is divided by this before it
        /// reaches a transform or mesh, so 6.76 source units make one local unit.
        /// </summary>
        private const float U = 6.76f;
        public const float Nose = 18.4f;
        public const float Tail = -23f;
        public const float HalfW = 7.4f;
        public const float BoxBottom = 7f;
        public const float BoxTop = 20.6f;
        public const float BoxFront = 0.4f;
        public const float BayFloor = 7.6f;
        public const float CabBottom = 7f;
        public const float CabTop = 17.3f;
        public const float CabBack = 1f;
        /// <summary>
        /// CabFront matches the firewall z in Build and is the default dashUnder in FitOf.
        /// </summary>
        public const float CabFront = 12.2f;
        public const float SeatBaseY = 9.7f, SeatBaseH = 1.2f;
        public const float SeatBackY = 12.25f, SeatBackH = 4.3f, SeatBackZ = 3.0f;
        public const float HeadrestY = 15.2f, HeadrestZ = 2.3f;
        public const float DashY = 13.0f, DashH = 1.6f;
        public const float DoorSill = 8.45f;
        /// <summary>
        /// DoorFront minus DoorBack is 7.3, the cab door panel length PL in Build, so the panel
        /// runs from the hinge at DoorFront back to DoorBack.
        /// </summary>
        public const float DoorBack = 3.45f;
        public const float DoorFront = 10.75f;
        /// <summary>
        /// Cab door hinge x; door parts are placed relative to it so they land at their intended x
        /// when closed.
        /// </summary>
        public const float DoorHingeX = 7.16f;
        /// <summary>
        /// Names given to the cab door hinge objects; DoorsOpen finds them by these names, so the
        /// two must stay in step.
        /// </summary>
        public const string CabDoorL = "CabDoorL";
        public const string CabDoorR = "CabDoorR";
        /// <summary>
        /// Wheels are centred at height WheelR, so with these axle z positions the tyres touch y =
        /// 0.
        /// </summary>
        public const float FrontAxle = 14.2f;
        public const float RearAxle = -14f;
        public const float WheelR = 3.4f;
        public const float TankR = 1.45f;
        public const float TankLen = 5.2f;
        /// <summary>
        /// DriverEye.x is reused as the x of the binnacle, gauges, column, steering wheel and hub,
        /// so changing it moves all of the driver's controls together.
        /// </summary>
        public static readonly Vector3 DriverEye = new Vector3(-3.4f, 15f, 4.6f);
        public static readonly Vector3 TankAt = new Vector3(-5.3f, 4.5f, -2.2f);
        /// <summary>
        /// Cab layout numbers in source units, filled by FitOf.
        /// </summary>
        public struct CabFit
        {
            public float hipsY;
            public float hipsZ;
            public float lean;
            public float ankleY;
            public float ankleZ;
            /// <summary>
            /// Build adds wheelUp to the steering wheel's height and subtracts wheelBack from its
            /// z.
            /// </summary>
            public float wheelUp;
            public float wheelBack;
            public float doorIn;
            public float ceiling;
            public float backFace;
            public float dashUnder;
            public float footWall;
        }
        /// <summary>
        /// Starts from numbers for an unshifted cab and overrides some of them when the cab is
        /// raised or lowered by more than half a unit on y. A shift between -0.5 and 0.5 inclusive
        /// returns the defaults unchanged, and only cabShift.y and cabShift.z are read. Several
        /// overrides subtract the shift, so the ceiling, ankle height, foot wall and dash underside
        /// come back in a frame that moves with it.
        /// </summary>
        public static CabFit FitOf(Vector3 cabShift)
        {
            var f = new CabFit
            {
                hipsY = 9.55f,
                hipsZ = 5.35f,
                lean = 14.0f,
                ankleY = 8.28f,
                ankleZ = 10.8f,
                wheelUp = 0.25f,
                wheelBack = -0.35f,
                doorIn = 6.7f,
                ceiling = 16.65f,
                backFace = 3.42f,
                dashUnder = CabFront,
                footWall = 12.05f,
            };
            if (cabShift.y > 0.5f)
            {
                f.doorIn = 8.55f;
                // Example: cabShift (0, 1, 2) gives ceiling 18.55, ankleY 8.08 and footWall 32.
                f.ceiling = 19.55f - cabShift.y;
                f.ankleY = 8.6f - cabShift.y + 0.48f;
                f.wheelBack = 0.3f;
                f.ankleZ = 10.5f;
                f.footWall = 34.0f - cabShift.z;
            }
            else if (cabShift.y < -0.5f)
            {
                f.doorIn = 5.85f;
                // Example: cabShift.y = -1 gives ceiling 16.15 and dashUnder 12.05, with footWall
                // at 15.4 less cabShift.z.
                f.ceiling = 15.15f - cabShift.y;
                f.wheelUp = 0.85f;
                f.wheelBack = 0.3f;
                f.ankleZ = 10.0f;
                f.footWall = 15.4f - cabShift.z;
                f.dashUnder = 11.05f - cabShift.y;
            }
            return f;
        }
        /// <summary>
        /// Handles returned by Build; barRed and barBlue stay null on the plain variant because the
        /// light bar is only built when police is true.
        /// </summary>
        public struct Parts
        {
            public Transform doorL, doorR;
            public Transform barRed, barBlue;
            public Transform bay;
        }
        /// <summary>
        /// Builds the van under root in a fixed order: chassis and wheels, front end, cab shell and
        /// doors, then cargo box and bay, then cab interior. It ends by turning off shadow casting
        /// for bay, interior and cab glass renderers. police picks the variant, id only names the
        /// faded panel material, body paints the shell and dark is the trim. Each call adds new
        /// GameObjects and removes nothing already under root.
        /// </summary>
        public static Parts Build(Transform root, bool police, int id, Material body, Material dark)
        {
            var p = new Parts();
            // Mat returns the cached material when the name was seen before, so the colour and
            // finish arguments only take effect the first time.
            var steel = Mat("TruckSteel", 0x9aa4ae, 0.55f, 0.75f);
            var chrome = Mat("TruckChrome", 0xd4d9de, 0.85f, 0.9f);
            var rubber = Mat("TruckRubber", 0x0d1013, 0.08f, 0.05f);
            var glass = SeeThrough("TruckGlass", 0x14222e, 0.2f);
            var head = Mat("TruckHead", 0xdfe6ee, 0.9f, 0.1f, Hex(0xfff2d8) * 1.3f);
            var amber = Mat("TruckAmber", 0x2a1c02, 0.6f, 0f, Hex(0xffa825) * 1.1f);
            var tail = Mat("TruckTail", 0x2a0508, 0.65f, 0f, Hex(0xff2a3c) * 1.5f);
            var chassis = Mat("TruckChassis", 0x15181b, 0.3f, 0.4f);
            var tread = Mat("TruckTread", 0x3b4046, 0.45f, 0.7f);
            // Police and civilian variants use different material names, so both can sit in the
            // cache at once.
            var wall = police ? Mat("TruckWallP", 0xb9c0c7, 0.35f, 0.2f) : Mat("TruckWallC", 0x8a6a45, 0.2f, 0f);
            var rib = police ? Mat("TruckRibP", 0x8e969e, 0.4f, 0.5f) : Mat("TruckRibC", 0x6b5236, 0.2f, 0f);
            var bench = police ? Mat("TruckBenchP", 0x1d2a3d, 0.35f, 0f) : Mat("TruckBenchC", 0x3a2f28, 0.25f, 0f);
            var lamp = Mat("TruckLamp", 0xfff4dc, 0.6f, 0f, Hex(0xfff0d0) * 1.2f);
            var dash = Mat("TruckDash", 0x1a1c1f, 0.3f, 0.1f);
            var seat = Mat("TruckSeat", 0x23262b, 0.25f, 0f);
            var liner = Mat("TruckLiner", 0x5a5e63, 0.15f, 0f);
            var gauge = Mat("TruckGauge", 0x0a1a24, 0.8f, 0f, Hex(0x9fd8ff) * 0.4f);
            var paint = body;
            // Two frame rails, each 40 long, either side of the centre line.
            foreach (var s in new[] { -2.6f, 2.6f })
                B(root, "Rail", chassis, 1.0f, 1.3f, 40.0f, s, 5.4f, -2.4f);
            B(root, "Engine", chassis, 8.4f, 3.8f, 6.8f, 0, 5.2f, 15f);
            C(root, "FuelTank", steel, TankR, TankLen, TankAt.x, TankAt.y, TankAt.z, Axis.Z);
            B(root, "Toolbox", dark, 2.6f, 2.8f, 5.0f, 5.3f, 4.7f, -2.2f);
            C(root, "Stack", chrome, 0.45f, 9.0f, 6.6f, 17.6f, 0.7f, Axis.Y);
            foreach (var s in new[] { -1f, 1f })
            {
                // Front wheels are single; the rear axle gets two per side, at x 6.5 and 4.4.
                Wheel(root, rubber, steel, chrome, s * 6.5f, FrontAxle, 1.9f);
                Wheel(root, rubber, steel, chrome, s * 6.5f, RearAxle, 1.8f);
                Wheel(root, rubber, steel, chrome, s * 4.4f, RearAxle, 1.8f);
                B(root, "Mudflap", rubber, 3.0f, 3.2f, 0.2f, s * 5.3f, WheelR, -18.3f);
                RB(root, "Fender", paint, 2.9f, 1.1f, 8.8f, 0.5f, s * 6.5f, 7.45f, FrontAxle);
                B(root, "CabStep", steel, 1.5f, 0.4f, 3.8f, s * 7.7f, 5f, 6.6f);
            }
            RB(root, "Hood", paint, 12.6f, 4.0f, 6.2f, 1.1f, 0, 9f, 15.3f);
            B(root, "Grille", dark, 9.4f, 3.2f, 0.4f, 0, 9.1f, 18.449999f);
            // Five chrome bars stepping 0.65 up from 7.8, so the top one sits at 10.4.
            for (int i = 0; i < 5; i++) B(root, "GrilleBar", chrome, 9.0f, 0.22f, 0.25f, 0, 7.8f + i * 0.65f, 18.699999f);
            foreach (var s in new[] { -1f, 1f })
            {
                C(root, "Headlamp", head, 0.95f, 0.4f, s * 5.0f, 9.2f, 18.5f, Axis.Z);
                B(root, "Indicator", amber, 1.2f, 0.5f, 0.3f, s * 5.0f, 7.9f, 18.5f);
            }
            RB(root, "Bumper", steel, 15.6f, 1.8f, 1.8f, 0.5f, 0, 6.2f, 18.9f);
            if (police)
            {
                foreach (var s in new[] { -4.6f, 4.6f })
                    B(root, "PushBar", dark, 0.9f, 5.8f, 0.9f, s, 8.8f, 19.9f);
                B(root, "PushBarTop", dark, 10.2f, 0.9f, 0.9f, 0, 11.6f, 19.9f);
                B(root, "PushBarLow", dark, 10.2f, 0.9f, 0.9f, 0, 7f, 19.9f);
            }
            {
                // Centre of the cab shell. Hole bounds are shifted by it and divided by U because
                // RoundedBox works in the mesh's own centred local space.
                var shiftY = 12.15f;
                var shiftZ = 6.6f;
                // Cab shell of 14.4 x 10.3 x 11.2 with a 1.4 corner radius (0.2071006 times U).
                // The first hole opens the windscreen in the +z face: on face axis 2, b runs along
                // x (±5.8) and c along y (12.5 to 16.2). The other two open the door apertures in
                // the ±x faces, where b runs along y (DoorSill to 16.0) and c along z (DoorBack to
                // DoorFront).
                Part(root, "Cab", RoundedBox(
                    new Vector3(14.4f, 10.299999f, 11.2f) / U, 0.2071006f, false,
                    new Hole(2, +1, -0.8579882f, +0.8579882f, (12.5f - shiftY) / U, (16.2f - shiftY) / U),
                    new Hole(0, +1, (DoorSill - shiftY) / U, (16.0f - shiftY) / U, (DoorBack - shiftZ) / U, (DoorFront - shiftZ) / U),
                    new Hole(0, -1, (DoorSill - shiftY) / U, (16.0f - shiftY) / U, (DoorBack - shiftZ) / U, (DoorFront - shiftZ) / U)),
                    paint, new Vector3(0, shiftY, shiftZ));
                B(root, "Windscreen", glass, 12.0f, 4.2f, 0.3f, 0, 14.3f, 12.25f).localRotation = Quaternion.Euler(-10, 0, 0);
                foreach (var yaw in new[] { -1f, 1f })
                {
                    var x = yaw * DoorHingeX;
                    // Each cab door is an empty hinge object at the door's front edge with its
                    // parts offset from it, so rotating the hinge swings the whole door about that
                    // edge.
                    var hinge = new GameObject(yaw < 0 ? CabDoorL : CabDoorR).transform;
                    hinge.SetParent(root, false);
                    // Hinge y is zero, so the children's y values are absolute source heights.
                    hinge.localPosition = new Vector3(x, 0, DoorFront) / U;
                    const float PL = 7.3f;
                    // pz of -3.65 centres the 7.3 long panel behind the hinge, covering DoorFront
                    // back to DoorBack.
                    var pz = -PL * 0.5f;
                    // Subtracting the hinge x makes offsets relative to it: 7.14 minus 7.16 puts
                    // the skin 0.02 inboard of the hinge line on each side.
                    var px = yaw * 7.14f - x;
                    B(hinge, "CabDoorSkin", paint, 0.16f, 4.2f, PL, px, 10.549999f, pz);
                    B(hinge, "CabDoorPost", paint, 0.16f, 3.4f, 1.05f, px, 14.3f, -6.775f);
                    B(hinge, "DoorGlass", glass, 0.3f, 3.6f, 6.3f, yaw * 7.25f - x, 14.3f, -3.15f);
                    B(hinge, "DoorHandle", chrome, 0.35f, 0.35f, 1.3f, yaw * 7.3f - x, 12.4f, -6.15f);
                    B(hinge, "DoorCard", liner, 0.30f, 4.1f, PL - 0.2f, yaw * 6.85f - x, 10.55f, pz);
                    B(hinge, "Armrest", seat, 0.8f, 0.5f, 3.6f, yaw * 6.4f - x, 11.6f, -4.55f);
                    if (police)
                        B(hinge, "DoorStripe", Mat("TruckStripeBlue", 0x1c3f9e, 0.5f, 0.1f), 0.08f, 1.2f, PL - 0.1f, yaw * 7.23f - x, 10.2f, pz);
                    // Seams and mirrors are parented to root, not the hinge, so they stay put when
                    // the door opens.
                    B(root, "DoorSeam", dark, 0.15f, 8.6f, 0.15f, yaw * 7.22f, 11.9f, 3.3500001f);
                    B(root, "DoorSeam", dark, 0.15f, 8.6f, 0.15f, yaw * 7.22f, 11.9f, 10.87f);
                    B(root, "MirrorArm", dark, 2.6f, 0.35f, 0.35f, yaw * 8.4f, HeadrestY, 11f);
                    B(root, "MirrorHead", dark, 0.6f, 3.0f, 1.6f, yaw * 9.8f, 14.6f, 11f);
                }
                if (police)
                {
                    var barY = 18.3f;
                    var barZ = 7f;
                    B(root, "BarPlinth", dark, 12.6f, 0.55f, 2.5f, 0, barY - 0.55f, barZ);
                    var red = Mat("TruckBarRed", 0x2a0508, 0.7f, 0f, Hex(0xff2036) * 2.8f);
                    var blue = Mat("TruckBarBlue", 0x050c2a, 0.7f, 0f, Hex(0x3a7cff) * 2.8f);
                    // Three lamps of each colour step 2.05 outward from x ±2.0; only the innermost
                    // pair (ri 0) is handed back in Parts.
                    for (int ri = 0; ri < 3; ri++)
                    {
                        var r = B(root, "BarRed", red, 1.7f, 1.35f, 2.1f, -2.0f - ri * 2.05f, barY, barZ);
                        var b = B(root, "BarBlue", blue, 1.7f, 1.35f, 2.1f, 2.0f + ri * 2.05f, barY, barZ);
                        if (ri == 0)
                        {
                            p.barRed = r;
                            p.barBlue = b;
                        }
                    }
                    B(root, "BarCentre", dark, 2.1f, 1.15f, 2.2f, 0, barY, barZ);
                }
            }
            // Declared outside the block because the shadow pass at the end of Build tests
            // renderers against it.
            Transform bay;
            {
                var boxH = 13.6f;
                var boxLen = 23.4f;
                // openBack true leaves the -z face of the cargo shell unbuilt, so the box is open
                // at the rear where the Door leaves hang.
                Part(root, "Cargo", RoundedBox(new Vector3(14.8f, boxH, boxLen) / U, 0.10355029f, true), paint, new Vector3(0, 13.8f, -11.3f));
                foreach (var s in new[] { -1f, 1f })
                {
                    B(root, "RearPost", steel, 0.8f, boxH, 0.8f, s * 7f, 13.8f, -23.1f);
                    B(root, "TailLamp", tail, 1.8f, 0.9f, 0.3f, s * 6.0f, 6.4f, -23.3f);
                    B(root, "RubRail", steel, 0.3f, 0.45f, boxLen - 0.6f, s * 7.5f, 9.0f, -11.3f);
                    B(root, "MarkerRear", tail, 0.6f, 0.5f, 0.4f, s * 6.6f, 20.800001f, -22.7f);
                    if (police)
                    {
                        B(root, "Stripe", Mat("TruckStripeBlue", 0x1c3f9e, 0.5f, 0.1f), 0.08f, 1.6f, boxLen - 1.2f, s * 7.4300003f, 14.0f, -11.3f);
                        B(root, "Stripe", dark, 0.08f, 0.5f, boxLen - 1.2f, s * 7.4300003f, 12.9f, -11.3f);
                    }
                    else
                    {
                        // rgb 0 makes Mat skip its cache both ways, so each pass builds a fresh
                        // material named with id; its colour is then set to 86% of the body paint.
                        var faded = Mat("TruckFaded" + id, 0, 0.3f, 0.1f);
                        faded.color = paint.color * 0.86f;
                        B(root, "Panel", faded, 0.06f, 7f, 9f, s * 7.42f, 13.0f, -15.5f + s * 3f);
                        // Panel and scuff z are offset by s, so the left and right sides differ.
                        B(root, "Scuff", dark, 0.06f, 1.2f, 6f, s * 7.4300003f, 8.2f, -6 - s * 4);
                    }
                }
                B(root, "RearHeader", steel, 14.8f, 0.9f, 0.8f, 0, 20.15f, -23.1f);
                B(root, "RearSill", steel, 14.8f, 0.7f, 0.9f, 0, 7.2f, -23.1f);
                RB(root, "RearBumper", steel, 15.0f, 1.3f, 1.8f, 0.4f, 0, 4.6f, -23.7f);
                // Three amber markers at x -3, 0 and 3 along the top front of the box.
                for (int i = -1; i <= 1; i++) B(root, "MarkerFront", amber, 0.9f, 0.5f, 0.4f, i * 3f, 20.800001f, 0.2f);
                // Bay contents get their own parent so Parts can expose them and the shadow pass
                // can find them with IsChildOf.
                bay = new GameObject("Bay").transform;
                bay.SetParent(root, false);
                p.bay = bay;
                var bayZ = -11.5f;
                // Floor and fittings are one unit shorter than the box; centred at -11.5, the
                // floor spans -22.7 to -0.3.
                var len = boxLen - 1f;
                B(bay, "Floor", tread, 13.8f, 0.6f, len, 0, 7.2999997f, bayZ);
                for (int i = -2; i <= 2; i++) B(bay, "Tread", steel, 0.25f, 0.08f, len - 0.4f, i * 2.4f, 7.64f, bayZ);
                var ceilY = 13.900001f;
                var wallH = 12.6f;
                B(bay, "Ceiling", wall, 13.8f, 0.3f, len, 0, 20.050001f, bayZ);
                B(bay, "Bulkhead", wall, 13.8f, wallH, 0.3f, 0, ceilY, -0.099999994f);
                foreach (var s in new[] { -1f, 1f })
                {
                    B(bay, "Wall", wall, 0.3f, wallH, len, s * 6.95f, ceilY, bayZ);
                    // Ribs start at z -21.6 and step 2.8 while below -0.8, giving eight per wall
                    // with the last at -2.0.
                    for (float z = -21.6f; z < -0.8000001f; z += 2.8f) B(bay, "Rib", rib, 0.35f, wallH - 0.2f, 0.45f, s * 6.7f, ceilY, z);
                    B(bay, "ETrack", steel, 0.15f, 0.5f, len - 0.6f, s * 6.72f, 12.0f, bayZ);
                    B(bay, "ETrack", steel, 0.15f, 0.5f, len - 0.6f, s * 6.72f, 16.0f, bayZ);
                    B(bay, "LightStrip", lamp, 0.8f, 0.12f, len - 4f, s * 2.4f, 19.880001f, bayZ);
                    C(bay, "GrabRail", steel, 0.12f, len - 2, s * 4f, 19.5f, bayZ, Axis.Z);
                    // A bench 16 long centred at z -9.5 spans -17.5 to -1.5; the legs and the
                    // police helmet shelf use the same span.
                    var bW = 16f; var bX = bayZ + 2f;
                    RB(bay, "Bench", bench, 2.6f, 0.7f, bW, 0.25f, s * 5.3f, 10.4f, bX);
                    RB(bay, "Backrest", bench, 0.6f, 3.6f, bW, 0.25f, s * 6.45f, 13.0f, bX);
                    foreach (var z in new[] { -16.5f, -9.5f, -2.5f })
                        B(bay, "BenchLeg", steel, 0.3f, 2.5f, 0.3f, s * 4.2f, 8.85f, z);
                }
                if (police)
                {
                    B(bay, "RackBar", steel, 5.2f, 0.3f, 0.4f, 0, 11.2f, -0.49999997f);
                    B(bay, "RackBar", steel, 5.2f, 0.3f, 0.4f, 0, 15.799999f, -0.49999997f);
                    var kitX = -1.8f;
                    for (int i = 0; i < 4; i++)
                        B(bay, "Rifle", dark, 0.35f, 5.4f, 0.5f, kitX + i * 1.2f, 13.5f, -0.6f);
                    var shield = Mat("TruckShield", 0x101418, 0.85f, 0.2f);
                    foreach (var s in new[] { -1f, 1f })
                    {
                        RB(bay, "Shield", shield, 3f, 5f, 0.35f, 0.3f, s * 5.2f, 10.2f, -1.2f).localRotation = Quaternion.Euler(8, 0, 0);
                        B(bay, "HelmetShelf", steel, 1.6f, 0.25f, 16f, s * 6f, 17.7f, bayZ + 2f);
                        for (int i = 0; i < 4; i++)
                        {
                            // Helmets sit at z -17.5, -13.3, -9.1 and -4.9 along the shelf.
                            S(bay, "Helmet", Mat("TruckHelmet", 0x14181d, 0.6f, 0.1f), new Vector3(1.3f, 1.1f, 1.4f), s * 6f, 18.4f, -17.5f + i * 4.2f);
                        }
                    }
                    B(bay, "FirstAid", Mat("TruckAid", 0xeeeeee, 0.4f, 0f), 1.6f, 1.2f, 0.5f, 4.4f, 16.6f, -0.49999997f);
                    B(bay, "AidCross", Mat("TruckAidRed", 0xc01818, 0.4f, 0f), 0.9f, 0.25f, 0.1f, 4.4f, 16.6f, -0.8000001f);
                    B(bay, "AidCross", Mat("TruckAidRed", 0xc01818, 0.4f, 0f), 0.25f, 0.9f, 0.1f, 4.4f, 16.6f, -0.8000001f);
                }
                else
                {
                    var crate = Mat("TruckCrate", 0x7a5a36, 0.2f, 0f);
                    B(bay, "Crate", crate, 3.2f, 3.2f, 3.2f, -3.6f, 9.2f, -2.0f);
                    B(bay, "Crate", crate, 2.8f, 2.8f, 2.8f, -3.4f, 12.2f, -2.1999998f).localRotation = Quaternion.Euler(0, 9, 0);
                    B(bay, "Crate", crate, 2.8f, 2.8f, 2.8f, 3.4f, 9f, -1.8000001f);
                    var bag = Mat("TruckBag", 0x2b2f2a, 0.2f, 0f);
                    S(bay, "Bag", bag, new Vector3(3.0f, 1.5f, 1.6f), 4.3f, 8.3f, -7.0f);
                    S(bay, "Bag", bag, new Vector3(1.6f, 1.4f, 3.0f), -4.4f, 8.3f, -17.5f);
                    C(bay, "Drum", Mat("TruckDrum", 0x5a2a1a, 0.3f, 0.5f), 1.2f, 3.6f, 4.4f, 9.4f, -20.4f, Axis.Y);
                }
                var glassDark = Mat("TruckGlassDark", 0x14222e, 0.92f, 0.6f);
                // Rear door leaves hinge at the outer edges, x ±7.4, and extend toward the centre.
                p.doorL = Door(root, "DoorL", paint, wall, steel, glassDark, -7.4f, police);
                p.doorR = Door(root, "DoorR", paint, wall, steel, glassDark, 7.4f, police);
            }
            {
                // Cab interior gets its own parent so the shadow pass can exclude it.
                var inside = new GameObject("CabInside").transform;
                inside.SetParent(root, false);
                const float shiftZ = 6.6f;
                B(inside, "CabFloor", dash, 13.4f, 0.4f, 10.4f, 0, BayFloor, shiftZ);
                B(inside, "Headliner", liner, 13.6f, 0.3f, 10.6f, 0, 16.8f, shiftZ);
                B(inside, "BackWall", liner, 13.6f, 9.0f, 0.3f, 0, 12.15f, 1.4f);
                RB(inside, "Dash", dash, 13.4f, DashH, 2.8f, 0.4f, 0, DashY, 10.8f);
                B(inside, "Firewall", dash, 13.4f, 5.2f, 0.3f, 0, 10.4f, 12.2f);
                B(inside, "DashPad", seat, 13.2f, 0.3f, 2.2f, 0, 13.95f, 11f);
                RB(inside, "Binnacle", dash, 4.0f, 1.4f, DashH, 0.4f, DriverEye.x, 14.1f, 9.9f);
                foreach (var s in new[] { -0.9f, 0.9f })
                    C(inside, "Gauge", gauge, 0.55f, 0.1f, DriverEye.x + s, 14.0f, 9.08f, Axis.Z);
                B(inside, "CentreStack", dash, 2.4f, 3.6f, 1.2f, 0, 11.4f, 10.2f);
                B(inside, "Screen", gauge, 1.6f, 1.0f, 0.1f, 0, 12.6f, 9.58f);
                // Uses the unshifted layout: wheelUp 0.25 and wheelBack -0.35 put the wheel at
                // height 13.25 and z 8.65.
                var lay = FitOf(Vector3.zero);
                var up = lay.wheelUp;
                var back = lay.wheelBack;
                B(inside, "Column", dark, 0.5f, 0.5f, 2.6f, DriverEye.x, 12.4f + up, 9.2f - back).localRotation = Quaternion.Euler(28, 0, 0);
                // Torus radii are already in local units, 1.7 and 0.22 in source units once
                // multiplied by U.
                Part(inside, "SteeringWheel", Torus(0.2514793f, 0.03254438f), seat, new Vector3(DriverEye.x, DashY + up, 8.299999f - back)).localRotation = Quaternion.Euler(-25, 0, 0);
                C(inside, "Hub", dark, 0.55f, 0.35f, DriverEye.x, DashY + up, 8.35f - back, Axis.Z).localRotation = Quaternion.Euler(65, 0, 0);
                foreach (var s in new[] { -1f, 1f })
                {
                    var x = s * 3.4f;
                    RB(inside, "SeatBase", seat, 3.6f, SeatBaseH, 3.6f, 0.4f, x, SeatBaseY, 5.8f);
                    B(inside, "SeatRiser", dark, 3.0f, 1.6999998f, 3f, x, 8.55f, 5.8f);
                    RB(inside, "SeatBack", seat, 3.6f, SeatBackH, 1.0f, 0.4f, x, SeatBackY, SeatBackZ).localRotation = Quaternion.Euler(-10, 0, 0);
                    RB(inside, "Headrest", seat, 2.2f, 1.4f, 0.8f, 0.35f, x, HeadrestY, HeadrestZ);
                    B(inside, "Visor", liner, 4.2f, 0.2f, 1.8f, x, 16.5f, 11f);
                    B(inside, "PillarInside", dash, 0.8f, 4.4f, 0.8f, s * 6.4f, 14.6f, 11.599999f).localRotation = Quaternion.Euler(-10, 0, 0);
                }
                var leverY = 9.6f;
                // The lever's z reuses BayFloor (7.6), and the knob is raised by half the lever
                // length.
                C(inside, "GearLever", chrome, 0.12f, 1.8f, 0, leverY, BayFloor, Axis.Y);
                S(inside, "GearKnob", dark, Vector3.one * 0.55f, 0f, leverY + 0.9f, BayFloor);
                B(inside, "RearMirror", dark, 2.4f, 0.8f, 0.3f, 0, 16.099998f, 11.5f);
                if (police)
                {
                    B(inside, "Laptop", gauge, 2.2f, 1.4f, 0.1f, 1.8f, 13.4f, 9.2f).localRotation = Quaternion.Euler(-20, -15, 0);
                    B(inside, "ShotgunRack", dark, 0.35f, 4.2f, 0.5f, 0, 12f, 1.8f);
                }
                else
                {
                    B(inside, "AirFreshener", Mat("TruckTree", 0x2f9e4a, 0.3f, 0f), 0.5f, 0.8f, 0.1f, 0, 15.299999f, 11.4f);
                }
                // Passing true includes inactive renderers. Comparing sharedMaterial with glass
                // matches by reference because SeeThrough hands out the cached instance.
                foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                    if (r.transform.IsChildOf(bay) || r.transform.IsChildOf(inside) || r.sharedMaterial == glass)
                        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            return p;
        }
        /// <summary>
        /// Eases each opening amount through DoorAngle and passes the rotation to
        /// SwingFidelityCar.SwingDoor. The right leaf gets the negated angle so the two turn in
        /// mirrored directions. Null or destroyed transforms are skipped.
        /// </summary>
        public static void SetDoors(Transform doorL, Transform doorR, float openL, float openR)
        {
            if (doorL) SwingFidelityCar.SwingDoor(doorL, Quaternion.Euler(0, DoorAngle(openL), 0));
            if (doorR) SwingFidelityCar.SwingDoor(doorR, Quaternion.Euler(0, -DoorAngle(openR), 0));
        }
        /// <summary>
        /// Packs door state into bits: rear left in bits 0–1 and rear right in bits 2–3. The cab
        /// doors' SwingFidelityCar.Opening values use the same two-bit layout shifted up by four. A
        /// missing root gives 0, and a rear door not found adds 0 through Swung's null check.
        /// </summary>
        public static int DoorsOpen(Transform root)
        {
            if (!root) return 0;
            int a = Swung(root.Find("DoorL"), 1) | (Swung(root.Find("DoorR"), -1) << 2);
            int c = SwingFidelityCar.Opening(root.Find(CabDoorL)) | (SwingFidelityCar.Opening(root.Find(CabDoorR)) << 2);
            return a | (c << 4);
        }
        /// <summary>
        /// Turns a hinge's yaw into 0 (within 5 degrees of shut), 1 (under 90), 2 (under 180) or 3.
        /// sign mirrors the right leaf, which opens with negative yaw: at -127.5 Unity reports
        /// 232.5, and times -1 wrapped by Repeat that gives 127.5, so 2.
        /// </summary>
        private static int Swung(Transform hinge, float sign)
        {
            if (!hinge) return 0;
            var y = Mathf.Repeat(sign * hinge.localEulerAngles.y, 360f);
            if (y < 5f || y > 355f) return 0;
            return y < 90f ? 1 : y < 180f ? 2 : 3;
        }
        /// <summary>
        /// Smoothstep of the clamped amount, scaled to 255 degrees: 0 gives 0, 0.5 gives 127.5 and
        /// 1 gives 255.
        /// </summary>
        private static float DoorAngle(float open)
        {
            var t = Mathf.Clamp01(open);
            return 255f * t * t * (3f - 2f * t);
        }
        /// <summary>
        /// Mesh cache keyed by shape parameters; lookups also test the cached object, so an entry
        /// whose mesh was destroyed gets rebuilt.
        /// </summary>
        private static readonly Dictionary<string, Mesh> _meshes = new Dictionary<string, Mesh>();
        /// <summary>
        /// Material cache keyed by name only.
        /// </summary>
        private static readonly Dictionary<string, Material> _mats = new Dictionary<string, Material>();
        /// <summary>
        /// Builds one rear cargo door: an empty hinge at the box's rear outer edge, carrying a
        /// leaf, liner, two lock bars with handles and three knuckles. s = -sign(xEdge) points the
        /// leaf toward the centre line, so with xEdge -7.4 the 7.3 wide leaf spans x -7.4 to -0.1.
        /// Child coordinates are relative to the hinge at height 13.8 and z -23.55.
        /// </summary>
        private static Transform Door(Transform root, string name, Material paint, Material inside,
            Material steel, Material glass, float xEdge, bool police)
        {
            var hinge = new GameObject(name).transform;
            hinge.SetParent(root, false);
            var h = 12.200001f;
            var hingeY = 13.8f;
            hinge.localPosition = new Vector3(xEdge, hingeY, -23.55f) / U;
            var s = -Mathf.Sign(xEdge);
            var PL = 7.3f;
            RB(hinge, "Leaf", paint, PL, h, 0.45f, 0.25f, s * PL * 0.5f, 0, 0);
            B(hinge, "LeafInside", inside, PL - 0.6f, h - 0.6f, 0.1f, s * PL * 0.5f, 0, 0.26f);
            // Lock bars sit at 28% and 78% of the leaf width from the hinge.
            foreach (var f in new[] { 0.28f, 0.78f })
            {
                C(hinge, "LockBar", steel, 0.14f, h - 0.8f, s * PL * f, 0, -0.36f, Axis.Y);
                B(hinge, "LockHandle", steel, 0.25f, 1.8f, 0.35f, s * (PL * f + 0.5f), -1f, -0.5f);
            }
            foreach (var y in new[] { -h * 0.35f, 0, h * 0.35f })
                B(hinge, "Knuckle", steel, 0.6f, 1f, 0.7f, 0, y, -0.2f);
            if (police) B(hinge, "DoorWindow", glass, 3.0f, 2.4f, 0.5f, s * PL * 0.5f, h * 0.28f, 0);
            return hinge;
        }
        /// <summary>
        /// Three coaxial cylinders along x, each slightly wider than the last so rim and hub cap
        /// show past the tyre faces.
        /// </summary>
        private static void Wheel(Transform root, Material rubber, Material steel, Material chrome,
            float x, float z, float width)
        {
            C(root, "Tyre", rubber, WheelR, width, x, WheelR, z, Axis.X);
            C(root, "Rim", steel, 1.972f, width + 0.1f, x, WheelR, z, Axis.X);
            C(root, "HubCap", chrome, 0.748f, width + 0.3f, x, WheelR, z, Axis.X);
        }
        /// <summary>
        /// Places the shared cube mesh and scales it by the source size over U, returning the
        /// transform so callers can rotate it.
        /// </summary>
        private static Transform B(Transform parent, string name, Material mat, float w, float h, float d, float x, float y, float z)
        {
            var t = Part(parent, name, SwingPrimitives.Cube, mat, new Vector3(x, y, z));
            t.localScale = new Vector3(w, h, d) / U;
            return t;
        }
        /// <summary>
        /// Unlike B, the size is baked into a cached rounded-box mesh and the scale stays at one,
        /// so corner radii don't stretch.
        /// </summary>
        private static Transform RB(Transform parent, string name, Material mat, float w, float h, float d, float r, float x, float y, float z)
        {
            var t = Part(parent, name, RoundedBox(new Vector3(w, h, d) / U, r / U, false), mat, new Vector3(x, y, z));
            return t;
        }
        /// <summary>
        /// Turns the cylinder mesh's local y onto the requested axis (90 degrees about z for X,
        /// about x for Z), then scales x and z by the diameter and y by half the length.
        /// </summary>
        private static Transform C(Transform parent, string name, Material mat, float r, float len, float x, float y, float z, Axis axis)
        {
            var t = Part(parent, name, SwingPrimitives.Cylinder, mat, new Vector3(x, y, z));
            t.localRotation = axis == Axis.X ? Quaternion.Euler(0, 0, 90) : axis == Axis.Z ? Quaternion.Euler(90, 0, 0) : Quaternion.identity;
            t.localScale = new Vector3(r * 2f, len * 0.5f, r * 2f) / U;
            return t;
        }
        private static Transform S(Transform parent, string name, Material mat, Vector3 size, float x, float y, float z)
        {
            var t = Part(parent, name, SwingPrimitives.Sphere, mat, new Vector3(x, y, z));
            t.localScale = size / U;
            return t;
        }
        /// <summary>
        /// Every part goes through here: a new child with the given mesh and material, placed at
        /// posSource over U; SetParent with false keeps local coordinates.
        /// </summary>
        private static Transform Part(Transform parent, string name, Mesh mesh, Material mat, Vector3 posSource)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.transform.localPosition = posSource / U;
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return go.transform;
        }
        /// <summary>
        /// Reuses the cached material of that name while it still exists. Otherwise it builds one
        /// from the SWING/CarGlass shader with tint and alpha, falling back to the Standard shader
        /// set up for alpha blending when that shader is not found.
        /// </summary>
        internal static Material SeeThrough(string name, int rgb, float alpha)
        {
            if (_mats.TryGetValue(name, out var cached) && cached) return cached;
            var tint = Hex(rgb);
            Material m;
            var sh = Shader.Find("SWING/CarGlass");
            if (sh != null)
            {
                m = new Material(sh) { name = name };
                m.SetColor("_Tint", tint);
                m.SetFloat("_Alpha", alpha);
            }
            else
            {
                // Fallback setup: source-alpha blending, no depth writes and render queue 3000 so
                // it draws after opaque geometry; transparency then comes from the colour's alpha.
                m = new Material(Shader.Find("Standard")) { name = name };
                m.SetFloat("_Mode", 3);
                m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0);
                m.DisableKeyword("_ALPHATEST_ON");
                m.EnableKeyword("_ALPHABLEND_ON");
                m.renderQueue = 3000;
                tint.a = alpha;
                m.color = tint;
                m.SetFloat("_Glossiness", 0.88f);
                m.SetFloat("_Metallic", 0.35f);
            }
            _mats[name] = m;
            return m;
        }
        /// <summary>
        /// Standard material with smoothness, metallic and optional emission. The name is the cache
        /// key, so the first call for a name fixes its look. rgb 0 skips both the lookup and the
        /// store, so such calls always create a new material.
        /// </summary>
        private static Material Mat(string name, int rgb, float smooth, float metal, Color? emissive = null)
        {
            if (rgb != 0 && _mats.TryGetValue(name, out var cached) && cached) return cached;
            var m = new Material(Shader.Find("Standard")) { name = name, color = Hex(rgb) };
            m.SetFloat("_Glossiness", smooth);
            m.SetFloat("_Metallic", metal);
            if (emissive.HasValue)
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", emissive.Value);
            }
            if (rgb != 0) _mats[name] = m;
            return m;
        }
        /// <summary>
        /// Splits 0xRRGGBB into channels over 255 with alpha 1; bits above the low 24 are ignored.
        /// </summary>
        private static Color Hex(int rgb)
        {
            return new Color(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f);
        }
        /// <summary>
        /// Builds a rounded box with two segments per rounded quarter instead of four by setting
        /// the static _arc for the call; finally restores 4 even if building throws. The key gains
        /// an a2 suffix, so coarse and fine versions are cached apart.
        /// </summary>
        internal static Mesh RolledBox(Vector3 size, float radius)
        {
            _arc = 2;
            try { return RoundedBox(size, radius, false); }
            finally { _arc = 4; }
        }
        private enum Axis { X, Y, Z }
        /// <summary>
        /// Rectangle left uncovered on one face. a is the face axis (0 x, 1 y, 2 z) and s its side
        /// (+1 or -1). b0..b1 is the range along axis (a+1)%3 and c0..c1 along (a+2)%3, all in
        /// mesh-local units. Has uses strict bounds and is tested at cell midpoints.
        /// </summary>
        private struct Hole
        {
            public int a, s;
            public float b0, b1, c0, c1;
            public Hole(int a, int s, float b0, float b1, float c0, float c1)
            { this.a = a; this.s = s; this.b0 = b0; this.b1 = b1; this.c0 = c0; this.c1 = c1; }
            public bool Has(int a, int s, float b, float c)
                => this.a == a && this.s == s && b > b0 && b < b1 && c > c0 && c < c1;
        }
        /// <summary>
        /// Segments per quarter arc, read by RoundedBox; only RolledBox changes it, and only during
        /// its call.
        /// </summary>
        private static int _arc = 4;
        /// <summary>
        /// Each of the six faces is a grid over its two tangent axes, with grid lines from Ticks
        /// bunched into the rounded bands at both ends. Each point is clamped to the inner box
        /// (half-extent less radius) and pushed out by radius along the offset. Flat middle points
        /// stay on the face; points near edges and corners land on the rounded surface, with the
        /// offset as normal. Hole edges become extra grid lines so cells align with them, and cells
        /// whose midpoint is inside a hole are left out.
        /// </summary>
        private static Mesh RoundedBox(Vector3 size, float radius, bool openBack, params Hole[] holes)
        {
            int arc;
            List<float> cx, cy, cz;
            // Adds a grid value unless one within 1e-5 exists, keeping the list sorted so
            // triangles always join neighbouring lines.
            void Line(List<float> c, float v)
            {
                for (int i = 0; i < c.Count; i++) if (Mathf.Abs(c[i] - v) < 1e-5f) return;
                c.Add(v); c.Sort();
            }
            // The key covers size, radius, openBack, a non-default arc count and every hole, each
            // to four decimals; shapes that round alike share one mesh.
            var key = "vrb" + size.ToString("F4") + radius.ToString("F4") + openBack + (_arc != 4 ? "a" + _arc : "");
            if (holes != null) foreach (var h in holes)
                key += $"|{h.a}{h.s}:{h.b0:F4},{h.b1:F4},{h.c0:F4},{h.c1:F4}";
            if (_meshes.TryGetValue(key, out var cached) && cached) return cached;
            var e = size * 0.5f;
            // Radius is capped at 95% of the smallest half-extent so the inner box keeps a
            // positive size.
            radius = Mathf.Min(radius, Mathf.Min(e.x, Mathf.Min(e.y, e.z)) * 0.95f);
            var inner = e - Vector3.one * radius;
            arc = _arc;
            cx = Ticks(e.x);
            cy = Ticks(e.y);
            cz = Ticks(e.z);
            // Hole lines go into the shared axis lists, so they also split the other faces that
            // use that axis, which adds vertices but no gaps.
            if (holes != null) foreach (var h in holes)
            {
                var b = TicksOn((h.a + 1) % 3);
                var c = TicksOn((h.a + 2) % 3);
                Line(b, h.b0); Line(b, h.b1); Line(c, h.c0); Line(c, h.c1);
            }
            var v = new List<Vector3>(); var n = new List<Vector3>(); var t = new List<int>();
            for (int f = 0; f < 3; f++) for (int s = -1; s <= 1; s += 2)
            {
                // openBack drops the -z face only.
                if (openBack && f == 2 && s < 0) continue;
                int u = (f + 1) % 3, w = (f + 2) % 3;
                var cu = u == 0 ? cx : u == 1 ? cy : cz;
                var cw = w == 0 ? cx : w == 1 ? cy : cz;
                int start = v.Count;
                for (int i = 0; i < cu.Count; i++)
                    for (int j = 0; j < cw.Count; j++)
                    {
                        var q = Vector3.zero; q[f] = s * e[f]; q[u] = cu[i]; q[w] = cw[j];
                        var p = new Vector3(Mathf.Clamp(q.x, -inner.x, inner.x), Mathf.Clamp(q.y, -inner.y, inner.y), Mathf.Clamp(q.z, -inner.z, inner.z));
                        var d = q - p;
                        // On the flat middle q and p coincide, so the normal falls back to the
                        // face direction.
                        d = d.sqrMagnitude > 1e-12f ? d.normalized : Vector3.zero;
                        if (d == Vector3.zero) d[f] = s;
                        v.Add(p + d * radius); n.Add(d);
                    }
                // Vertices are stored row by row, i along u and j along w, so the stride is the
                // count along w.
                int stride = cw.Count;
                for (int i = 0; i + 1 < cu.Count; i++) for (int j = 0; j + 1 < stride; j++)
                {
                    if (holes != null && holes.Length > 0)
                    {
                        float mu = (cu[i] + cu[i + 1]) * 0.5f, mw = (cw[j] + cw[j + 1]) * 0.5f;
                        bool carved = false;
                        foreach (var h in holes) if (h.Has(f, s, mu, mw)) { carved = true; break; }
                        if (carved) continue;
                    }
                    // Each cell becomes two triangles; AddTri sets the winding, so faces on either
                    // side need no special case.
                    int a0 = start + i * stride + j, a1 = a0 + 1, b0 = a0 + stride, b1 = b0 + 1;
                    AddTri(v, n, t, a0, b0, a1);
                    AddTri(v, n, t, a1, b0, b1);
                }
            }
            var m = new Mesh { name = "TruckRoundedBox" };
            m.SetVertices(v); m.SetNormals(n); m.SetTriangles(t, 0);
            m.RecalculateBounds();
            _meshes[key] = m;
            return m;

            // With arc 4 there are 10 values. For example, ext 1 and radius 0.2 give -1, -0.985,
            // -0.941, -0.877 and -0.8, then the mirror 0.8 to 1, bunched where the surface bends.
            List<float> Ticks(float ext)
            {
                var c = new List<float>(2 * arc + 2);
                for (int k = 0; k <= arc; k++)
                    c.Add(-ext + radius * (1f - Mathf.Cos((float)k / arc * Mathf.PI * 0.5f)));
                for (int k = arc; k >= 0; k--)
                    c.Add( ext - radius * (1f - Mathf.Cos((float)k / arc * Mathf.PI * 0.5f)));
                return c;
            }
            List<float> TicksOn(int k)
                => (k == 0 ? cx : k == 1 ? cy : cz);
        }
        /// <summary>
        /// Drops triangles with near-zero area. It flips the winding when the face normal points
        /// against the sum of the vertex normals, so each kept triangle faces the way its normals
        /// point.
        /// </summary>
        private static void AddTri(List<Vector3> v, List<Vector3> n, List<int> t, int a, int b, int c)
        {
            var g = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
            if (g.sqrMagnitude < 1e-16f) return;
            if (Vector3.Dot(g, n[a] + n[b] + n[c]) < 0f) { t.Add(a); t.Add(c); t.Add(b); }
            else { t.Add(a); t.Add(b); t.Add(c); }
        }
        /// <summary>
        /// Ring of major radius R in the local xy plane with tube radius r, so its axis is local z.
        /// It has 29 x 11 vertices, with the seam rows duplicated so every quad indexes straight
        /// across, giving 28 x 10 quads; cached by the two radii.
        /// </summary>
        internal static Mesh Torus(float R, float r)
        {
            var key = "torus" + R.ToString("F4") + r.ToString("F4");
            if (_meshes.TryGetValue(key, out var cached) && cached) return cached;
            const int big = 28, small = 10;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var t = new List<int>();
            for (int i = 0; i <= big; i++)
            {
                var u = i / (float)big * Mathf.PI * 2f;
                var ax = new Vector3(Mathf.Cos(u), Mathf.Sin(u), 0f);
                for (int j = 0; j <= small; j++)
                {
                    var w = j / (float)small * Mathf.PI * 2f;
                    // d is the tube's outward direction at this point and also serves as the
                    // vertex normal.
                    var d = ax * Mathf.Cos(w) + Vector3.forward * Mathf.Sin(w);
                    v.Add(ax * R + d * r); n.Add(d);
                }
            }
            int row = small + 1;
            for (int i = 0; i < big; i++) for (int j = 0; j < small; j++)
            {
                int a = i * row + j, b = a + row;
                AddTri(v, n, t, a, b, a + 1);
                AddTri(v, n, t, a + 1, b, b + 1);
            }
            var m = new Mesh { name = "TruckWheelRing" };
            m.SetVertices(v); m.SetNormals(n); m.SetTriangles(t, 0);
            m.RecalculateBounds();
            _meshes[key] = m;
            return m;
        }
    }
}
