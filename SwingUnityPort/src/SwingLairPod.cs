using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// The drop pod: a capsule on a heat shield, held in the bay by four cradle arms over a
    /// floor that splits open, and dropped down the well when its film runs.
    internal sealed class SwingLairPod : MonoBehaviour
    {
        // ================================================================ the thing itself ==

        private const float R0 = 1.7f;                   // the radius at the foot of the cone
        private const float R1 = 0.72f;                  // the radius at its top
        private const float ConeH = 3f;                  // the cone's height above the plate
        private const float NoseR = 0.5f;
        private const float NoseH = 0.3f;
        private const float Y0 = 0.32f;                  // the plate's top, above her origin
        private const float Y1 = Y0 + ConeH;             // the top of the cone

        // Her origin sits this far below the bay middle.
        private const float Seat = -0.8f;

        // ================================================================ the heat shield ===

        private const float ShieldR = 1.75f;
        private const float ShieldH = 0.32f;

        // ================================================================ the hatch door ====

        private const float HatchY0 = 0.8f;
        private const float HatchY1 = 2.8f;
        private const int HatchSegs = 5;                // 5 of the 36 facets cut away for the hatch
        private const int N = 36;

        // How long her film runs, and when the door shuts and the floor opens in it.
        internal const float FilmLength = 9.4f;
        private const float DoorShut0 = 1.9f, DoorShut1 = 2.6f;
        private const float Floor0 = 3.2f,    Floor1 = 4.6f;

        private const float OpenAngle = 80f;             // the door's swing about its hinge

        // === The drop.
        // The clamps let her go, then she falls.
        private const float Let = 4.6f, Drop = 4.85f;
        private const float Fall = 11f;                  // her fall's acceleration, m/s²

        private Transform _body;
        private Transform _door;
        private Transform _floorW;
        private Transform _floorE;
        private Quaternion _door0;
        private Vector3 _floorW0;
        private Vector3 _floorE0;
        private Renderer _readyLamp;
        private Material _green;
        private Material _red;
        private Light _readyLight;
        private Vector3 _body0;

        private static Vector3 C => SwingStoryLairHouse.PoolMiddle;

        /// <summary>
        /// Radius of the cone at height y, straight from R0 at the plate's top to R1 at the cone's
        /// top. Heights outside Y0..Y1 clamp to those radii. Example: RAt(0.8) = 1.7 - 0.98 * 0.16
        /// ≈ 1.543.
        /// </summary>
        private static float RAt(float y) => Mathf.Lerp(R0, R1, Mathf.InverseLerp(Y0, Y1, y));

        // 36 segments, 10° each, the hatch's five centred on 90°.
        private static float Th(int j) => (90 + (j - 2.5f) * 10f) * Mathf.Deg2Rad;

        /// The hatch sill on the bay floor, and her feet 0.7 m beyond it.
        internal static Vector3 Sill => C + new Vector3(0, 0, RAt(HatchY0));
        /// <summary>
        /// With RAt(HatchY0) ≈ 1.543, the sill sits about 1.54 m along +z from the bay middle and
        /// her feet about 2.24 m.
        /// </summary>
        internal static Vector3 Foot => Sill + new Vector3(0, 0, 0.7f);
        /// <summary>
        /// The gangway stops 2 cm past the sill, so it meets the hull at the hatch opening.
        /// </summary>
        private static float GangwayEnd => Sill.z + 0.02f;

        internal static SwingLairPod Build(Transform root, SwingLairDress d)
        {
            var go = new GameObject("The drop pod");
            go.transform.SetParent(root, false);
            var pod = go.AddComponent<SwingLairPod>();
            pod.Make(go.transform, root, d);
            return pod;
        }

        // ================================================================ the files ========

        void Make(Transform me, Transform root, SwingLairDress d)
        {
            // The hull white, the shield black, the trim red.
            var hull = SwingLairKit.Std("Pod hull", new Color(0.90f, 0.90f, 0.88f), 0.45f, 0.15f);
            var shield = SwingLairKit.Std("Heat shield", new Color(0.16f, 0.12f, 0.10f), 0.2f, 0.10f);
            var black = SwingLairKit.Std("Pod black", new Color(0.06f, 0.065f, 0.07f), 0.4f, 0.3f);
            var red = d.trim;
            var inside = SwingLairKit.Lit("Pod inside", new Color(0.55f, 0.50f, 0.44f), new Color(.55f, .42f, .28f), .2f);
            var hatchIn = SwingLairKit.Std("Pod hatch inside", new Color(0.62f, 0.63f, 0.64f), 0.3f, 0.2f);
            var lens = SwingLairKit.Glow("Pod window", new Color(1f, 0.80f, 0.55f) * 1.6f, null);
            _green = SwingLairKit.Glow("Pod ready (green)", new Color(.15f, 1, .35f) * 3.5f, null);
            _red = SwingLairKit.Glow("Pod ready (red)", new Color(1f, .12f, .08f) * 4f, null);
            var hazard = SwingLairKit.Std("Hazard stripes", Color.white, 0.35f, 0f);
            hazard.mainTexture = Hazard();

            _body = new GameObject("Her").transform;
            _body.SetParent(me, false);
            // The body starts 0.8 m below the bay middle. The fall is offset from this rest
            // position.
            _body0 = _body.localPosition = C + new Vector3(0f, Seat, 0f);

            // The hull is one strip of quads with two materials: [0] the hull outside,
            // [1] the inside.
            var cone = new Mesh { name = "Pod cone" };
            Cone(cone);
            SwingLairKit.Mesh(_body, "Hull", cone, hull, Vector3.zero, Quaternion.identity, Vector3.one)
                .GetComponent<MeshRenderer>().sharedMaterials = new[] { hull, inside };

            // The shield: a black disc at the base, and a flattened dome under it.
            SwingLairKit.Shape(_body, PrimitiveType.Cylinder, new Vector3(0, .16f, 0),
                new Vector3(ShieldR * 2, .16f, ShieldR * 2), shield, default, "Heat shield");
            SwingLairKit.Shape(_body, PrimitiveType.Sphere, new Vector3(0, .05f, 0),
                new Vector3(ShieldR * 2 * .98f, .36f, ShieldR * 2 * .98f), shield, default, "Heat shield (its curve)");
            SwingLairKit.Shape(_body, PrimitiveType.Cylinder, new Vector3(0, .35f, 0),
                new Vector3(ShieldR * 2 + .002f, .03f, ShieldR * 2 + .002f), red, default, "Shoulder ring");
            // The top: a cap, the nose, a docking ring and the lamp post.
            SwingLairKit.Shape(_body, PrimitiveType.Cylinder, new Vector3(0, Y1, 0),
                new Vector3(R1 * 2, .02f, R1 * 2), hull, default, "Cap");
            SwingLairKit.Shape(_body, PrimitiveType.Cylinder, new Vector3(0, Y1 + .15f, 0),
                new Vector3(NoseR * 2, .15f, NoseR * 2), hull, default, "Nose");
            SwingLairKit.Shape(_body, PrimitiveType.Cylinder, new Vector3(0, Y1 + .33f, 0),
                new Vector3(1.12f, .03f, 1.12f), red, default, "Docking ring");
            SwingLairKit.Shape(_body, PrimitiveType.Cylinder, new Vector3(0, Y1 + .38f, 0),
                new Vector3(.12f, .05f, .12f), black, default, "Lamp post");
            // The ready lamp on top.
            var lamp = SwingLairKit.Shape(_body, PrimitiveType.Sphere, new Vector3(0, Y1 + .5f, 0),
                Vector3.one * .2f, _green, default, "Ready light");
            SwingLairKit.Quiet(lamp);
            _readyLamp = lamp.GetComponent<Renderer>();
            _readyLight = SwingLairKit.Point(_body, new Vector3(0, Y1 + .65f, 0),
                new Color(.2f, 1f, .4f), 1.2f, 3.5f, "Pod ready");

            // The black bands at the bottom and top of the cone.
            Band(_body, 0.44f, 0.64f, black, "Shoulder band");
            Band(_body, Y1 - 0.2f, Y1 - 0.04f, black, "Top band");

            // The thrusters.
            foreach (var th in new[] { 25f, 155f, 215f, 325f })
            {
                Surface(th * Mathf.Deg2Rad, 2.57f, out var p, out var q);
                SwingLairKit.Shape(_body, PrimitiveType.Cube, p + q * new Vector3(0, 0, .07f),
                    new Vector3(.26f, NoseH, .14f), black, q.eulerAngles, "Thrusters");
            }

            // Two portholes: a flat cylinder turned flush to the surface, and its glowing glass.
            foreach (var th in new[] { 42f, 138f })
            {
                Surface(th * Mathf.Deg2Rad, 2.55f, out var p, out var q);
                SwingLairKit.Shape(_body, PrimitiveType.Cylinder, p,
                    new Vector3(.36f, .025f, .36f), red, (q * Quaternion.Euler(90f, 0f, 0f)).eulerAngles, "Porthole rim")
                    .GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                SwingLairKit.Quiet(SwingLairKit.Shape(_body, PrimitiveType.Cylinder, p + q * new Vector3(0, 0, .012f),
                    new Vector3(.27f, .02f, .27f), lens, (q * Quaternion.Euler(90f, 0f, 0f)).eulerAngles, "Porthole"));
            }

            // The hatch frame round the hole, so the door reads.
            HatchFrame(_body, red);

            // The hatch door, hinged on the hole's last edge.
            _door = new GameObject("Hatch door").transform;
            _door.SetParent(_body, false);
            var l = Rim(HatchSegs, HatchY0);           // the hinge's foot
            var r = Rim(HatchSegs, HatchY1);           // the hinge's head
            _door.localPosition = l;
            // Up is the hinge line from foot to head, and forward is the horizontal normal to it,
            // flipped. Rotating about local up in DoorOpen therefore swings the leaf about the
            // hinge.
            _door0 = Quaternion.LookRotation(Vector3.Cross(r - l, Vector3.up).normalized * -1f, (r - l).normalized);
            // This must be set before Door() runs. Door() builds the mesh in the inverse of this
            // exact pose.
            _door.localRotation = _door0;
            var door = new Mesh { name = "Pod hatch door" };
            // Takes the door's current local pose. It must run after _door0 is applied and before
            // DoorOpen moves the leaf.
            Door(door, _door);
            SwingLairKit.Mesh(_door, "Door", door, hull, Vector3.zero, Quaternion.identity, Vector3.one)
                .GetComponent<MeshRenderer>().sharedMaterials = new[] { hull, hatchIn };
            // She starts with the hatch open. Pose(0) gives the same result, because the shut ramp
            // starts at DoorShut0.
            DoorOpen(1f);

            // The inside.
            SwingLairKit.Point(_body, new Vector3(0, 2.1f, .15f), new Color(1f, .82f, .6f), 1.6f, 3.2f, "Inside the pod");
            // The couch.
            SwingLairKit.Box(_body, new Vector3(0, 1.65f, -.3f), new Vector3(.7f, .1f, .6f), black, false, default, "Couch");
            SwingLairKit.Box(_body, new Vector3(0, 2.2f, -.62f), new Vector3(.7f, 1f, .12f), black, false, default, "Couch back");
            // The console panel.
            SwingLairKit.Quiet(SwingLairKit.Box(_body, new Vector3(0, 2.55f, -.45f), new Vector3(.5f, .3f, .04f), d.screen, false, default, "Panel"));

            // Her colliders hang from the body, so they fall with her.
            var bulk = new GameObject("Her bulk").AddComponent<CapsuleCollider>();
            bulk.transform.SetParent(_body, false);
            bulk.center = new Vector3(0, 1.81f, 0);
            bulk.height = 3.62f;
            bulk.radius = 1.1f;
            var shell = new GameObject("Her shield").AddComponent<BoxCollider>();
            shell.transform.SetParent(_body, false);
            shell.center = new Vector3(0, .36f, 0);
            shell.size = new Vector3(ShieldR * 1.5f, .72f, ShieldR * 1.5f);

            // ========================================================== the cradle ========
            // Four cradle arms, one under each diagonal, each running out to the hole's edge.
            foreach (var a in new[] { 45f, 135f, 225f, 315f })
            {
                // A unit direction in the ground plane. The four 45° diagonals give ±0.707 in both
                // x and z, so no division by n.x or n.z below is by zero.
                var n = new Vector3(Mathf.Cos(a * Mathf.Deg2Rad), 0, Mathf.Sin(a * Mathf.Deg2Rad));

                // How far the arm may run: to its own side's edge, plus 0.15 m.
                float reach = n.x > 0 ? (5 - C.x) / n.x : (-3 - C.x) / n.x;
                // The hole spans x -3..5 and z -19.5..-14.5. Each arm runs along its diagonal to
                // whichever wall it meets first, x or z, then 15 cm further, so the end sits on
                // the floor beyond the hole.
                float zw = n.z > 0 ? -14.5f : -19.5f;
                float reachZ = (zw - C.z) / n.z;
                float end = Mathf.Min(reach, reachZ) + .15f;

                var arm = new GameObject("Cradle arm").transform;
                arm.SetParent(me, false);
                arm.localPosition = C + new Vector3(0, Seat, 0);
                arm.localRotation = Quaternion.LookRotation(n);
                // The jaw's inner face is 13 cm outside the cone's foot radius.
                float near = R0 + .13f;       // the jaw's inner face
                SwingLairKit.Box(arm, new Vector3(0, .12f, (near + end) * .5f),
                    new Vector3(.32f, .36f, end - near), d.shellDark, false, default, "Arm");   // its girder
                // The jaw that holds the pod, and its lip.
                SwingLairKit.Box(arm, new Vector3(0, .12f, near + .06f),
                    new Vector3(.42f, .50f, .16f), black, false, default, "Jaw");
                SwingLairKit.Box(arm, new Vector3(0, .39f, near - .12f),
                    new Vector3(.36f, .1f, .34f), black, false, default, "Jaw lip");
                // A hazard stripe along the top.
                SwingLairKit.Box(arm, new Vector3(0, .36f, (near + end) * .5f),
                    new Vector3(.12f, .12f, end - near - .2f), SwingLairKit.Tile(hazard, 1f, (end - near) / .5f), false, default, "Arm stripe");
                // The three lists are indexed together and must stay in step. They hold each arm,
                // its 0.5 m outward travel, and its rest position.
                _clamps.Add(arm); _clampOut.Add(n * .5f); _clamp0.Add(arm.localPosition);
            }

            // ========================================================== the floor =========
            // Two leaves meet over the hole at the pod's middle and part, west and east.
            _floorW = Leaf(me, "Floor door (west)", -3f, C.x, -19.5f, -14.5f, d.shellDark, hazard, 1f);
            _floorE = Leaf(me, "Floor door (east)", C.x, 5, -19.5f, -14.5f, d.shellDark, hazard, -1f);
            // Rest positions are recorded here. Pose offsets from them instead of accumulating
            // motion.
            _floorW0 = _floorW.localPosition; _floorE0 = _floorE.localPosition;
            SwingLairKit.Point(me, C + new Vector3(-3, -1.6f, 0), new Color(.85f, .9f, 1f), 1.5f, 6f, "The well");
            SwingLairKit.Point(me, C + new Vector3(3, -1.6f, 0), new Color(.85f, .9f, 1f), 1.5f, 6f, "The well");
            // The light strips along the well's sides.
            foreach (var x in new[] { -3f + .06f, 5f - .06f })
                SwingLairKit.Quiet(SwingLairKit.Box(me, new Vector3(x, -1, C.z), new Vector3(.04f, .08f, 4.4f), d.strip, false, default, "Well strip"));
            // The gangway to the hatch sill.
            float ExT = -.2f, EyT = 2.2f, EzT = -14.5f + .3f, EzE = GangwayEnd;
            SwingLairKit.Span(me, ExT, EyT, -.12f, .012f, EzE, EzT, d.frame, true, "Gangway");
            SwingLairKit.Span(me, ExT + .05f, EyT - .05f, .012f, .020f, EzE + .04f, EzT - .04f,
                SwingLairKit.Tile(d.floorHard, 2f, 1f), false, "Gangway tread");
            // Two rails and their stanchions, with an unseen wall to keep her on it.
            foreach (var xr in new[] { ExT + .03f, EyT - .03f })
            {
                // Only the collider is kept; the renderer is turned off, so this acts as an unseen
                // wall beside the rail.
                SwingLairKit.Box(me, new Vector3(xr, 1.10f, (EzE + EzT) * .5f), new Vector3(.06f, 2.2f, EzT - EzE),
                    d.frame, true, default, "Gangway rail").GetComponent<Renderer>().enabled = false;
                SwingLairKit.Rod(me, new Vector3(xr, 1.05f, EzE + .10f), new Vector3(xr, 1.05f, EzT), .05f, d.trim, "Gangway rail");
                SwingLairKit.Rod(me, new Vector3(xr, .55f, EzE + .10f), new Vector3(xr, .55f, EzT), .035f, d.frame, "Gangway rail");
                foreach (float x in new[] { EzE + .10f, (EzE + EzT) * .5f, EzT })
                    SwingLairKit.Rod(me, new Vector3(xr, .012f, x), new Vector3(xr, 1.05f, x), .05f, d.frame, "Gangway stanchion");
            }
            // Her own flank is an unseen panel — no railing on the pod's side.
            SwingLairKit.Box(me, new Vector3((ExT + EyT) / 2, 1.1f, EzE - .05f), new Vector3(EyT - ExT, 2.2f, .1f), d.frame,
                            true, default, "Her flank").GetComponent<Renderer>().enabled = false;
            // The hazard lips around the hole.
            const float LipH = .012f;
            // The back lip, the west and east lips, and two front lips. The front lips leave a gap
            // between ExT and EyT where the gangway crosses.
            foreach (var (x0, x1, z0, z1) in new[]
                { (-3f - .2f, 5 + .2f, -19.5f - .2f, -19.5f), (-3f - .2f, -3f, -19.5f, -14.5f),
                  (5f, 5f + .2f, -19.5f, -14.5f), (-3f - .2f, ExT, -14.5f, -14.5f + .2f), (EyT, 5f + .2f, -14.5f, -14.5f + .2f) })
            {
                // Each lip's stripes repeat every 0.6 m along its longer side and once across its
                // short side.
                var span = Mathf.Max(x1 - x0, z1 - z0); bool horizontal = (x1 - x0) >= (z1 - z0);
                SwingLairKit.Quiet(SwingLairKit.Span(me, x0, x1, 0, LipH, z0, z1,
                    SwingLairKit.Tile(hazard, horizontal ? span / .60f : 1f, horizontal ? 1f : span / .60f), false, "Hazard lip"));
            }
            // The "DROP POD" stencil on the floor: a black band with hazard edges and
            // real 3D lettering 0.5 m tall lying flat on it.
            var stripe = new Vector3(1, .016f, -14.5f + 1.45f);
            SwingLairKit.Quiet(SwingLairKit.Box(me, stripe, new Vector3(2.9f, .006f, .9f), black, false, default, "Stencil band"));
            foreach (var x in new[] { stripe.z - .38f, stripe.z + .38f })
                SwingLairKit.Quiet(SwingLairKit.Box(me, new Vector3(stripe.x, .02f, x),
                    new Vector3(2.9f, .006f, .08f), SwingLairKit.Tile(hazard, 5f, 1f), false, default, "Stencil band edge"));
            Lettering(me, "DROP POD", stripe + Vector3.up * .008f, .5f, new Color(.98f, .82f, .16f));
        }

        // The yellow-and-black stripe texture, made once.
        private static Texture2D _hazard;

        // ================================================================ reading the files

        /// The point on her surface at height y, facing out.
        private static void Surface(float th, float y, out Vector3 p, out Quaternion q)
        {
            float r = RAt(y);
            var at = new Vector3(Mathf.Cos(th), 0, Mathf.Sin(th));
            p = at * r + Vector3.up * y;
            // Outward normal: the cone slopes, so the normal leans up by the cone's slope.
            var up = (R0 - R1) / ConeH;
            var n = (at + Vector3.up * up).normalized;
            var side = (Vector3.up - at * up).normalized;    // a tangent to the hull
            // Forward points out of the hull, and up runs along the slant. Parts placed with q lie
            // flush with the hull.
            q = Quaternion.LookRotation(n, side);
        }

        private static Vector3 Rim(int j, float y)
        {
            float th = Th(j);
            float r = RAt(y);
            return new Vector3(Mathf.Cos(th) * r, y, Mathf.Sin(th) * r);
        }

        /// A unit normal at angle th pointing out.
        private static Vector3 Normal(float th) =>
            (new Vector3(Mathf.Cos(th), 0, Mathf.Sin(th)) + Vector3.up * ((R0 - R1) / ConeH)).normalized;

        // ================================================================ the hull ==========
        // One strip of quads, 36 columns, outer and inner skin.

        private static void Cone(Mesh m)
        {
            // The rings' heights: the plate, the hatch's sill and head, the top.
            float[] H = { Y0, HatchY0, HatchY1, Y1 };

            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>();
            var tris = new List<int>(); var hullTris = new List<int>();
            for (int outer = 0; outer < 2; outer++)
            {
                // The outer pass writes its vertices first and the inner pass writes its own.
                // start keeps each pass's indices inside its own block.
                int start = v.Count;
                for (int i = 0; i < H.Length; i++)
                    for (int j = 0; j <= N; j++)
                    {
                        float th = Th(j);
                        // The inner skin is the same cone shrunk by 5 cm, so the hull reads as a
                        // shell through the open hatch.
                        float r = RAt(H[i]) - outer * .05f;       // the inner skin, 5 cm in
                        v.Add(new Vector3(Mathf.Cos(th) * r, H[i], Mathf.Sin(th) * r));
                        n.Add(Normal(th) * (outer == 0 ? 1 : -1));
                        uv.Add(new Vector2(j / (float)N, H[i] / Y1));
                    }
                for (int i = 0; i < H.Length - 1; i++)
                    for (int j = 0; j < N; j++)
                    {
                        // The hole is the first HatchSegs columns of the middle band. Th puts
                        // those columns at 65°..115°, centred on +z, the sill side.
                        if (i == 1 && j < HatchSegs) continue;    // the hatch hole
                        // b is the same column one ring up.
                        int a = start + i * (N + 1) + j, b = a + N + 1;
                        if (outer == 0)
                        { tris.Add(a); tris.Add(b); tris.Add(a + 1); tris.Add(a + 1); tris.Add(b); tris.Add(b + 1); }
                        else
                        { hullTris.Add(a); hullTris.Add(a + 1); hullTris.Add(b); hullTris.Add(a + 1); hullTris.Add(b + 1); hullTris.Add(b); }
                    }
            }
            m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv);
            m.subMeshCount = 2;
            m.SetTriangles(tris, 0);
            m.SetTriangles(hullTris, 1);
            m.RecalculateBounds();
        }

        // ================================================================ the hatch door ====
        // Five panels of the hull, an outer and an inner skin, closed round their edges.

        private static void Door(Mesh m, Transform door)
        {
            // Build in the leaf's own space, so the mesh sits on its hinge.
            var inv = Matrix4x4.TRS(door.localPosition, door.localRotation, Vector3.one).inverse;
            var v = new List<Vector3>(); var n = new List<Vector3>();
            var outer = new List<int>(); var inner = new List<int>();
            // The door spans 1 cm less than the hole at top and bottom.
            float[] H = { HatchY0 + .01f, HatchY1 - .01f };       // inset a little so it cannot z-fight the frame
            for (int o = 0; o < 2; o++)
            {
                int start = v.Count;
                for (int y = 0; y < 2; y++)
                    for (int j = 0; j <= HatchSegs; j++)
                    {
                        float th = Th(j);
                        // The outer skin stands 2 cm proud of the hull, and the inner skin lies 4
                        // cm inside the hull (6 cm behind the outer skin).
                        float r = RAt(H[y]) + .02f - o * .06f;            // the outer skin, and 6 cm in
                        v.Add(inv.MultiplyPoint3x4(new Vector3(Mathf.Cos(th) * r, H[y], Mathf.Sin(th) * r)));
                        n.Add(inv.MultiplyVector(Normal(th) * (o == 0 ? 1 : -1)));
                    }
                for (int j = 0; j < HatchSegs; j++)
                {
                    int a = start + j, b = a + HatchSegs + 1;
                    if (o == 0) { outer.Add(a); outer.Add(b); outer.Add(a + 1); outer.Add(a + 1); outer.Add(b); outer.Add(b + 1); }
                    else { inner.Add(a); inner.Add(a + 1); inner.Add(b); inner.Add(a + 1); inner.Add(b + 1); inner.Add(b); }
                }
            }

            // The door's thickness: each outer edge joined to the same edge of the inner skin,
            // both ways round, so it reads solid from either side.
            int row = HatchSegs + 1, inB = 2 * row;
            void Edge(int o0, int o1)
            {
                int t = o0 + inB, u = o1 + inB;
                outer.Add(o0); outer.Add(o1); outer.Add(t); outer.Add(o1); outer.Add(u); outer.Add(t);
                // The second triangle pair is the first with its winding reversed. With both
                // windings present, the edge shows from either side.
                outer.Add(o0); outer.Add(t); outer.Add(o1); outer.Add(o1); outer.Add(t); outer.Add(u);
            }
            // The bottom and top edges, one segment at a time.
            for (int s = 0; s < HatchSegs; s++) { Edge(s, s + 1); Edge(row + s, row + s + 1); }
            // The two vertical side edges, at j = 0 and j = HatchSegs.
            Edge(0, row);
            Edge(HatchSegs, row + HatchSegs);

            m.SetVertices(v); m.SetNormals(n);
            m.subMeshCount = 2;
            m.SetTriangles(outer, 0);
            m.SetTriangles(inner, 1);
            m.RecalculateBounds();
        }

        /// The frame round the hole, in her red.
        private static void HatchFrame(Transform body, Material m)
        {
            foreach (int side in new[] { 0, HatchSegs })
            {
                // The sides stand 3 cm off the hull along its normal, so the rods sit on the
                // surface instead of inside it.
                var d = Rim(side, HatchY0) + Normal(Th(side)) * .03f;
                var u = Rim(side, HatchY1) + Normal(Th(side)) * .03f;
                SwingLairKit.Rod(body, d, u, .09f, m, "Hatch side");
            }
            for (int j = 0; j < HatchSegs; j++)
            {
                foreach (var r in new[] { HatchY0, HatchY1 })
                {
                    var a = Rim(j, r); var b = Rim(j + 1, r);
                    var nn = Normal((Th(j) + Th(j + 1)) * .5f) * .03f;
                    // The sill is the lower ring, at 0.8 m. Any height under 1 gets that name.
                    SwingLairKit.Rod(body, a + nn, b + nn, .09f, m, r < 1 ? "Hatch sill" : "Hatch head");
                }
            }
        }

        // ================================================================ the bands ========

        /// A colour band round the hull: one flat tile per facet, leaving out the hatch's
        /// facets where the band crosses the hole.
        private static void Band(Transform body, float y0, float y1, Material m, string name)
        {
            float mid = (y0 + y1) / 2, rad = RAt(mid) + .012f;
            // A chord of one 10° facet, 2r·sin 5°, plus 1 cm overlap so neighbouring tiles leave
            // no gap.
            float width = 2f * rad * Mathf.Sin(5f * Mathf.Deg2Rad) + .01f;
            for (int j = 0; j < N; j++)
            {
                // Tiles are skipped only when the band's middle lies inside the hatch height. Both
                // bands built here sit outside it, at about 0.54 m and 3.2 m, so each is a full
                // ring.
                if (mid > HatchY0 && mid < HatchY1 && j < HatchSegs) continue;
                float th = (Th(j) + Th(j + 1)) / 2;
                Surface(th, mid, out var p, out var q);
                // Each tile is 6 % taller than the band. It is placed flush via Surface and stands
                // 1.2 cm off the hull.
                SwingLairKit.Shape(body, PrimitiveType.Cube, p,
                    new Vector3(width, (y1 - y0) * 1.06f, .02f), m, q.eulerAngles, name)
                    .GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        // ================================================================ the cradle's floor ==

        /// One leaf of the floor over the well, with a hazard stripe along its seam side.
        private static Transform Leaf(Transform me, string name, float x0, float x1, float z0, float z1,
                Material m, Material stripes, float seamSide)
        {
            var row = new GameObject(name).transform;
            row.SetParent(me, false);
            // The leaves sit 3.1 m below the root, centred over their half of the hole.
            row.localPosition = new Vector3((x0 + x1) / 2, -3.1f, (z0 + z1) / 2);
            float xh = (x1 - x0) / 2, zd = z1 - z0;
            SwingLairKit.Box(row, Vector3.zero, new Vector3(xh * 2, .2f, zd), m, true, default, "Leaf");
            // The stripes run along the edge where the two leaves meet.
            float seamX = seamSide > 0 ? xh - .35f : -xh + .35f;
            SwingLairKit.Quiet(SwingLairKit.Box(row, new Vector3(seamX, .104f, 0),
                new Vector3(.7f, .006f, zd - .1f), SwingLairKit.Tile(stripes, 1f, zd / .6f), false, default, "Seam stripes"));
            return row;
        }

        // ================================================================ lettering ========

        /// A mesh of text lying flat, about `h` metres tall, centred on `at`.
        private static void Lettering(Transform parent, string text, Vector3 at, float h, Color colour)
        {
            // If the built-in font is absent, no lettering is made.
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (font == null) return;
            var t = new GameObject("Lettering " + text); t.transform.SetParent(parent, false);
            t.transform.localPosition = at;
            // Faces straight down onto the floor, with the text's up along -z, so it reads lying
            // flat.
            t.transform.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.back);
            var tm = t.AddComponent<TextMesh>();
            tm.text = text;
            tm.font = font;
            tm.fontSize = 96;
            tm.fontStyle = FontStyle.Bold;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.characterSize = h * 0.1f;
            tm.color = colour;
            var mr = t.GetComponent<MeshRenderer>();
            // Use the label shader with the font's atlas if it is there, else the font's own material.
            var sh = Shader.Find("Swing/Label3D");
            // A material is made only when the label shader is found. Otherwise the font's own
            // shared material is used.
            mr.sharedMaterial = sh != null
                ? new Material(sh) { name = "Pod lettering", mainTexture = font.material.mainTexture }
                : font.material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // ================================================================ the hazard warning =
        private static Texture2D Hazard()
        {
            // The texture is built once and shared by every pod, and by every Tile made from the
            // hazard material.
            if (_hazard != null) return _hazard;
            var hz = new Texture2D(64, 64, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Repeat, name = "PodHazard", anisoLevel = 4
            };
            _hazard = hz;
            var c = new Color32[64 * 64];
            var yellow = new Color32(242, 196, 30, 255);
            var black = new Color32(22, 22, 24, 255);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                    // 45° bands, 32 px wide.
                    c[y * 64 + x] = ((x + y) % 64 < 32) ? yellow : black;
            _hazard.SetPixels32(c);
            // Mipmaps are regenerated for the anisotropic, tiled use.
            _hazard.Apply(true);
            return _hazard;
        }

        // ================================================================ what the sequence needs

        internal Transform Body => _body;

        /// Her middle — the point the camera aims at, once she is shut and falling.
        internal Vector3 Middle => _body != null ? _body.TransformPoint(new Vector3(0, 1.5f, 0)) : transform.position;

        /// How fast she is falling.
        internal Vector3 Velocity { get; private set; }

        /// Poses her at film time t; before the film she stands at rest.
        internal void Play(float t)
        {
            _filmAt = t;
            // A negative time poses her at the start of the film and also marks her as ready
            // again.
            if (t < 0) { Pose(0); return; }
            Pose(t);
        }

        private void Pose(float t)
        {
            if (_body == null) return;

            // The door swings shut over DoorShut0..DoorShut1 (1.9 to 2.6 s) and stays shut after
            // that.
            DoorOpen(1f - Smooth(Mathf.InverseLerp(DoorShut0, DoorShut1, t)));   // shut

            // The beacon: steady green until the door is shut, then flashing red.
            bool red = t >= DoorShut1;
            // Once red, the beacon blinks with a period of 0.4 s (t * 2.5 wraps once per 0.4 s).
            // It is lit for the first 55 % of each period, about 0.22 s.
            bool go = !red || Mathf.Repeat(t * 2.5f, 1) < 0.55f;
            var m = red ? _red : _green;
            // The material is swapped only when it changes, so an unchanged lamp is not reassigned
            // every frame.
            if (_readyLamp != null) { if (_readyLamp.sharedMaterial != m) _readyLamp.sharedMaterial = m; _readyLamp.enabled = go; }
            if (_readyLight != null) { _readyLight.color = red ? new Color(1f, .2f, .12f) : new Color(.2f, 1f, .4f); _readyLight.enabled = go; }

            // The floor opens from the middle, the west leaf going west and the east leaf east.
            float k = Smooth(Mathf.InverseLerp(Floor0, Floor1, t));
            // Each leaf slides 4.3 m, so the two leaves end 8.6 m apart.
            float xr = 4.3f;
            if (_floorW != null) _floorW.localPosition = _floorW0 + Vector3.left * xr * k;
            if (_floorE != null) _floorE.localPosition = _floorE0 + Vector3.right * xr * k;
            // The clamps draw back.
            float open = Smooth(Mathf.InverseLerp(Let, Drop, t));
            // Each arm moves 0.5 m straight out along its own diagonal between Let and Drop (4.6
            // to 4.85 s). The arms hang from the pod root, not from her body, so they stay behind
            // when she falls.
            for (int i = 0; i < _clamps.Count; i++) if (_clamps[i] != null) _clamps[i].localPosition = _clamp0[i] + _clampOut[i] * open;

            // Then she falls, tumbling slowly.
            float f = Mathf.Max(0, t - Drop);
            // Distance fallen is ½·a·f². At the film's end (t = 9.4, f = 4.55) that is about 114
            // m.
            _body.localPosition = _body0 + Vector3.down * (.5f * 11 * f * f);
            // At the film's end this is about 50 m/s downward. The last shot uses it to lead the
            // camera.
            Velocity = Vector3.down * (Fall * f);
            // The tumble grows linearly with time, about 10° about x and 6.4° about z by the
            // film's end.
            _body.localRotation = Quaternion.Euler(f * 2.2f, 0, f * 1.4f);
        }

        /// The hatch door open by k (1 open, 0 shut) about its hinge.
        private void DoorOpen(float k)
        {
            if (_door == null) return;
            // Negative angle about the hinge axis. k = 1 gives the full 80° open and k = 0 gives
            // the closed pose _door0.
            _door.localRotation = _door0 * Quaternion.AngleAxis(-OpenAngle * k, Vector3.up);
        }

        // The clamps, how far each draws back, and where each rests.
        private readonly List<Transform> _clamps = new List<Transform>(4);
        private readonly List<Vector3> _clampOut = new List<Vector3>(4), _clamp0 = new List<Vector3>(4);

        /// <summary>
        /// Smoothstep clamped to 0..1. The ease is flat at both ends, so each motion starts and
        /// stops without a jump.
        /// </summary>
        private static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3 - 2 * x); }
        private float _filmAt = -1;

        /// <summary>
        /// Only true before Play is first called with t ≥ 0. Play with a negative t resets it.
        /// </summary>
        internal bool Ready => _filmAt < 0;

        /// Her film's camera shots and sound cues.
        internal void Shots(System.Func<Vector3, Vector3> W, List<SwingCutscene.Shot> shots, List<SwingCutscene.Cue> cues)
        {
            // A world-space point near the hatch. The shots and the hatch sounds use it as focus
            // and source.
            var hatch = W(C + new Vector3(0, .95f, RAt(ShieldR)));
            System.Func<Vector3> mid = () => Middle;
            shots.Add(new SwingCutscene.Shot { at = 0, len = 2.9f, eye = W(new Vector3(3.6f, 1.45f, -12.6f)),
                eyeTo = W(new Vector3(3.3f, 1.50f, -12.9f)), look = hatch + Vector3.up * .35f,
                lookTo = hatch + Vector3.up * .25f, fov = 52,
                focusOn = () => hatch, aperture = 11, hand = .2f, note = "into the pod" });
            shots.Add(new SwingCutscene.Shot { at = 2.9f, len = DoorShut1, eye = W(new Vector3(-2.6f, 4.7f, -12.3f)),
                eyeTo = W(new Vector3(-2.4f, 4.6f, -12.6f)), look = W(C + new Vector3(.5f, Seat, 0)),
                lookTo = W(C + new Vector3(.5f, -1.1f, 0)), fov = 64,
                focusOn = mid, aperture = 14, hand = .25f, note = "the floor opens" });
            var below = W(C + new Vector3(7.5f, -15f, 9));
            // The camera sits below the hole and drifts a metre down. Its aim blends 85 % toward
            // her middle, so it follows her as she drops through.
            shots.Add(new SwingCutscene.Shot { at = 5.5f, len = 1.1f, eye = below, eyeTo = below + Vector3.down * 1,
                lookOn = () => Vector3.Lerp(W(C + new Vector3(0, -4f, 0)), Middle, .85f),
                focusOn = mid, fov = 50, aperture = 16, hand = .35f, note = "out of the keel" });
            shots.Add(new SwingCutscene.Shot { at = 6.6f, len = FilmLength - 6.6f,
                eyeOn = () => Middle + new Vector3(5.2f, 1.6f, 6.2f),
                lookOn = () => Middle + Velocity / 3.5f * Mathf.Clamp01((_filmAt - 6.6f) / .5f) + Vector3.down * .5f,
                focusOn = mid, fov = 46, aperture = 16, hand = .3f, note = "away, down to the world" });
            // The hatch shutting.
            cues.Add(new SwingCutscene.Cue { at = 2.52f, act = () => SwingSfx.Sea("sub_hatch", hatch, 1f, 10f), sound = true });
            cues.Add(new SwingCutscene.Cue { at = 2.90f, act = () => SwingSfx.Sea("space_console", hatch, .7f, 8f), sound = true });
            // The floor and the clamps, then the fall.
            cues.Add(new SwingCutscene.Cue { at = Floor0, act = () => SwingSfx.Sea("blast_door", W(C + Vector3.down * 3f), 1f, 20f), sound = true });
            cues.Add(new SwingCutscene.Cue { at = 3.45f, act = () => SwingSfx.Sea("hatch_decompress", W(C + Vector3.down * 3f), .8f, 20f), sound = true });
            cues.Add(new SwingCutscene.Cue { at = Floor1, act = () => SwingSfx.Sea("blast_door_stop", W(C + Vector3.down * 3f), .9f, 20f), sound = true });
            cues.Add(new SwingCutscene.Cue { at = Let, act = () => SwingSfx.Sea("bay_clamps", W(C), 1f, 20f), sound = true });
            cues.Add(new SwingCutscene.Cue { at = 5.45f, act = () => SwingSfx.Sea("swing_whoosh", Middle, 1f, 20f), sound = true });
            cues.Add(new SwingCutscene.Cue { at = 6.35f, act = () => SwingSfx.Sea("rcs_puff", Middle, 1f, 30f), sound = true });
        }

        /// Her walk into the pod: from behind her feet, over the sill, to a metre inside.
        internal static void Walk(System.Func<Vector3, Vector3> W, out Vector3 from, out Vector3 sill, out Vector3 into)
        {
            // Walk points sit 1.2 cm above the floor. The first one is 25 cm behind her foot mark.
            from = W(Foot + new Vector3(0, .012f, .25f));          // on the plate, at her back
            sill = W(Sill + new Vector3(0, .012f, .05f));
            // RAt(HatchY0) - 1 is about 0.54 m from the middle, one metre in from the sill.
            into = W(C + new Vector3(0, .012f, RAt(HatchY0) - 1));     // a metre inside
        }
    }
}
