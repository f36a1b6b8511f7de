using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The close-up body of a street car, built on demand under its root as
    /// driverFidelityRoot/driverFidelityVisual: the exterior (shell, glass, four wheels that
    /// steer and spin), the cabin (seats, dash and the seated driver and passenger figures) and
    /// four door hinges, plus its headlight projectors. It is laid out in body units (a sedan's
    /// source units) scaled per kind by BodyScaleOf and divided by U into metres; the nose is +z
    /// and the driver sits on the left. Also measures how a body of a given size sits in a seat,
    /// and keeps count of meshes lent out to copies of a body.
    /// </summary>
    public static class SwingFidelityCar
    {
        private const float U = 6.76f, Drop = 5.23f, Cushion = 0.2f;
        private const string Root = "driverFidelityRoot", Visual = "driverFidelityRoot/driverFidelityVisual";
        private const string Cabin = Visual + "/driverCabin";
        private static readonly string[] Hinges = { "driverDoorFrontLeftHinge", "driverDoorFrontRightHinge", "driverDoorRearLeftHinge", "driverDoorRearRightHinge" };
        private static readonly string[] FigureParts =
        {
            "driverPelvis", "driverWaist", "driverChest", "driverNeck", "driverHead",
            "shL", "upperL", "elL", "foreL", "handL", "shR", "upperR", "elR", "foreR", "handR",
            "hipL", "thighL", "knL", "shinL", "footL", "hipR", "thighR", "knR", "shinR", "footR",
        };

        /// <summary>A body's measures, metres: hips to the torso base, shoulders and head top,
        /// half the shoulder span and the shoulders' outer edge, arm reach, thigh and shin.</summary>
        public struct BodySize
        {
            public float hipsToTorso, hipsToShoulder, hipsToTop, shoulderHalf, shoulderOut, reach, thigh, shin;
        }

        /// <summary>How a body sits in a seat, in the seat figure's frame: the hips, the lean
        /// back (degrees), the figure pelvis' rest place and the seat back's face.</summary>
        public struct SeatFit
        {
            public Vector3 hips;
            public float lean;
            public Vector3 pelvisRest;
            public float seatBack;
        }

        private static readonly Dictionary<Mesh, int> _refs = new Dictionary<Mesh, int>();
        private static readonly Dictionary<string, Mesh> _boxes = new Dictionary<string, Mesh>();
        private static Material _glass, _trim, _cloth, _skin, _white, _red;

        public static Material LensWhite => _white;
        public static Material LensRed => _red;

        /// <summary>A door's closed rest, its hinge's local rotation.</summary>
        public static Quaternion DoorClosed => Quaternion.identity;

        public static Vector3 BodyScaleOf(SwingTraffic.Kind kind)
            => new Vector3(kind.w > 0f ? kind.w / 15.4f : 1.12f, kind.h > 0f ? kind.h / 7.1f : 1.12f, kind.l > 0f ? kind.l / 38f : 1.12f);

        /// <summary>A point in body units (y from the seat level) as metres in the car's frame.</summary>
        public static Vector3 DriverPointLocal(SwingTraffic.Kind kind, float x, float y, float z)
        {
            Vector3 s = BodyScaleOf(kind);
            return new Vector3(x * s.x, (Drop + y) * s.y, z * s.z) / U;
        }

        /// <summary>Height of the seat cushion's top in the car's frame, metres.</summary>
        public static float CushionTopLocalY(SwingTraffic.Kind kind) => (Drop + Cushion) * BodyScaleOf(kind).y / U;

        public static bool Built(SwingTraffic.Car car) => car != null && car.root != null && car.root.Find(Root) != null;

        public static Transform SeatedDriverTransform(SwingTraffic.Car car) => Find(car, Cabin + "/seatedPlayerCharacter");
        public static Transform SeatedPassengerTransform(SwingTraffic.Car car) => Find(car, Cabin + "/seatedPassengerCharacter");

        private static Transform Find(SwingTraffic.Car car, string path) => car != null && car.root != null ? car.root.Find(path) : null;

        /// <summary>Builds the close-up body once; the street body is hidden under it.</summary>
        public static void Build(SwingTraffic.Car car)
        {
            if (car == null || car.root == null || car.truck != null || Built(car)) return;
            Materials();
            Vector3 s = BodyScaleOf(car.kind);
            Transform street = car.root.Find("StreetBody");
            Material paint = null;
            if (street != null)
            {
                var r = street.GetComponentInChildren<MeshRenderer>(true);
                if (r != null) paint = r.sharedMaterial;
                street.gameObject.SetActive(false);
            }
            if (paint == null) paint = new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse")) { name = "FidelityPaint", color = car.kind.colour };
            Transform root = Node(car.root, Root, Vector3.zero);
            Transform vis = Node(root, "driverFidelityVisual", Vector3.zero);
            Transform ext = Node(vis, "driverExterior", Vector3.zero);
            // Model units: y from Drop below the seat level, so P(x, y, z) is a body point.
            Vector3 P(float x, float y, float z) => new Vector3(x * s.x, (Drop + y) * s.y, z * s.z) / U;
            Vector3 S(float x, float y, float z) => new Vector3(x * s.x, y * s.y, z * s.z) / U;
            Part(ext, "driverBodyShell", paint, P(0f, 0.08f, 0f), S(14.9f, 5.28f, 38f));
            Part(ext, "driverGlass", _glass, P(0f, 4.54f, -1.5f), S(13.6f, 3.64f, 17f));
            Part(ext, "driverRoof", paint, P(0f, 6.46f, -1.5f), S(13.2f, 0.2f, 15f));
            float wr = car.wheelR > 0f ? car.wheelR : 2.5f * s.y;
            for (int i = 0; i < 4; i++)
            {
                float side = (i & 1) == 0 ? -1f : 1f, end = i < 2 ? 1f : -1f;
                Transform w = Node(ext, i < 2 ? "wheelFront" : "wheelRear", new Vector3(side * 6.9f * s.x, wr, end * 11.6f * s.z) / U);
                Transform spin = Node(w, "spin", Vector3.zero);
                Part(spin, "tyre", _trim, Vector3.zero, new Vector3(1.7f, wr * 2f, wr * 2f) / U);
            }
            for (int i = 0; i < 2; i++)
            {
                float side = i == 0 ? -1f : 1f;
                Part(ext, "headLens", _white, P(side * 5f, 1.4f, 19.05f), S(3f, 1.2f, 0.2f));
                Part(ext, "tailLens", _red, P(side * 5.2f, 1.6f, -19.05f), S(2.8f, 1.1f, 0.2f));
            }
            Transform cab = Node(vis, "driverCabin", Vector3.zero);
            for (int i = 0; i < 2; i++)
            {
                float x = i == 0 ? -3.35f : 3.15f;
                Part(cab, "seatBase", _cloth, P(x, Cushion - 0.6f, 0.35f), S(5f, 1.2f, 5f));
                Part(cab, "seatBack", _cloth, P(x, 2.6f, -2.6f), S(5f, 4.8f, 1f));
            }
            Part(cab, "dash", _trim, P(0f, 2.9f, 8.2f), S(13.4f, 1.6f, 2.6f));
            Part(cab, "steeringWheel", _trim, P(-3.35f, 3.2f, 6.6f), S(3.2f, 3.2f, 0.4f));
            Figure(cab, "seatedPlayerCharacter", car.kind, false);
            for (int i = 0; i < 4; i++)
            {
                float side = (i & 1) == 0 ? -1f : 1f;
                bool front = i < 2;
                Transform h = Node(vis, Hinges[i], P(side * 7.4f, 1.2f, front ? 7.8f : 0f));
                Part(h, "doorPanel", paint, new Vector3(0f, 0f, -3.9f * s.z / U), S(0.4f, 4.8f, 7.6f));
            }
            Transform beams = Node(root, "driverHeadlightProjectors", P(0f, 1.4f, 19.2f));
            for (int i = 0; i < 2; i++)
            {
                var l = Node(beams, "beam", new Vector3((i == 0 ? -5f : 5f) * s.x / U, 0f, 0f)).gameObject.AddComponent<Light>();
                l.type = LightType.Spot;
                l.range = 25f;
                l.spotAngle = 60f;
                l.intensity = 1.2f;
            }
            SetCockpitVisible(car, false);
        }

        /// <summary>The passenger figure, made when first wanted.</summary>
        public static void EnsurePassenger(SwingTraffic.Car car)
        {
            Build(car);
            Transform cab = Find(car, Cabin);
            if (cab != null && cab.Find("seatedPassengerCharacter") == null) Figure(cab, "seatedPassengerCharacter", car.kind, true).gameObject.SetActive(false);
        }

        public static void SetCockpitVisible(SwingTraffic.Car car, bool on)
        {
            Transform cab = Find(car, Cabin);
            if (cab != null) cab.gameObject.SetActive(on);
        }

        public static void SetSeatedDriverVisible(SwingTraffic.Car car, bool on)
        {
            Transform t = SeatedDriverTransform(car);
            if (t != null) t.gameObject.SetActive(on);
        }

        public static void SetSeatedPassengerVisible(SwingTraffic.Car car, bool on)
        {
            Transform t = SeatedPassengerTransform(car);
            if (t != null) t.gameObject.SetActive(on);
        }

        /// <summary>Seen from inside, the driver's own head and the roof are not drawn.</summary>
        public static void SetCameraDressing(SwingTraffic.Car car, bool third)
        {
            Transform head = Find(car, Cabin + "/seatedPlayerCharacter/driverHead");
            if (head != null) foreach (var r in head.GetComponentsInChildren<Renderer>(true)) r.enabled = third;
            Transform roof = Find(car, Visual + "/driverExterior/driverRoof");
            if (roof != null) foreach (var r in roof.GetComponentsInChildren<Renderer>(true)) r.enabled = third;
        }

        /// <summary>The front door hinge on a side (negative left, positive right).</summary>
        public static Transform FrontDoorHinge(SwingTraffic.Car car, float side) => Find(car, Visual + "/" + Hinges[side < 0f ? 0 : 1]);

        /// <summary>Opens a front door outward by degrees.</summary>
        public static void SetFrontDoorOpen(SwingTraffic.Car car, float side, float degrees)
        {
            Transform h = FrontDoorHinge(car, side);
            if (h != null) SwingDoor(h, DoorClosed * Quaternion.Euler(0f, degrees * (side < 0f ? 1f : -1f), 0f));
        }

        public static void SetFrontLeftDoorOpen(SwingTraffic.Car car, float degrees) => SetFrontDoorOpen(car, -1f, degrees);

        public static void SwingDoor(Transform hinge, Quaternion rot)
        {
            if (hinge != null) hinge.localRotation = rot;
        }

        /// <summary>How far a door stands open, in four bands: shut, ajar, half and wide.</summary>
        public static int Opening(Transform hinge)
        {
            if (hinge == null) return 0;
            float a = Quaternion.Angle(DoorClosed, hinge.localRotation);
            return a < 2f ? 0 : a < 30f ? 1 : a < 60f ? 2 : 3;
        }

        /// <summary>Turns the front wheels by steer (-1..1) and spins all four by the distance
        /// driven at forward (source units a second) over dt.</summary>
        public static void Animate(SwingTraffic.Car car, float steer, float forward, float hand, float dt)
        {
            Transform ext = Find(car, Visual + "/driverExterior");
            if (ext == null) return;
            float wr = car.wheelR > 0f ? car.wheelR : 2.5f * BodyScaleOf(car.kind).y;
            float turn = forward * dt / wr * Mathf.Rad2Deg;
            foreach (Transform w in ext)
            {
                bool front = w.name == "wheelFront";
                if (!front && w.name != "wheelRear") continue;
                if (front) w.localRotation = Quaternion.Euler(0f, Mathf.Clamp(steer, -1f, 1f) * 32f, 0f);
                Transform spin = w.Find("spin");
                // A pulled hand brake locks the rear wheels.
                if (spin != null && (front || hand < 0.5f)) spin.localRotation *= Quaternion.Euler(turn, 0f, 0f);
            }
        }

        /// <summary>The player's figure at a van's wheel: shown or hidden, and whole (third
        /// person) or without its head (from the driver's eye).</summary>
        public static void VanDriver(SwingVan van, bool seated, bool whole)
        {
            if (van == null || van.root == null) return;
            Transform seat = van.root.Find("vanDriverSeat");
            if (seat == null)
            {
                if (!seated) return;
                Materials();
                var fit = SwingVanBody.FitOf(van.cabShift);
                seat = Node(van.root, "vanDriverSeat", (new Vector3(SwingVanBody.DriverEye.x, fit.hipsY, fit.hipsZ) + van.cabShift) / U);
                Figure(seat, "seatedPlayerCharacter", default, false).localPosition = Vector3.zero;
            }
            Transform fig = seat.Find("seatedPlayerCharacter");
            if (fig == null) return;
            fig.gameObject.SetActive(seated);
            Transform head = fig.Find("driverHead");
            if (head != null) foreach (var r in head.GetComponentsInChildren<Renderer>(true)) r.enabled = whole;
        }

        /// <summary>A van's headlights, made on first need, on or off.</summary>
        public static void VanLights(SwingVan van, bool on)
        {
            if (van == null || van.root == null) return;
            Transform heads = van.root.Find("vanHeadlights");
            if (heads == null)
            {
                if (!on) return;
                heads = Node(van.root, "vanHeadlights", new Vector3(0f, 9f, SwingVanBody.Nose) / U);
                for (int i = 0; i < 2; i++)
                {
                    var l = Node(heads, "beam", new Vector3((i == 0 ? -5f : 5f) / U, 0f, 0f)).gameObject.AddComponent<Light>();
                    l.type = LightType.Spot;
                    l.range = 28f;
                    l.spotAngle = 60f;
                    l.intensity = 1.4f;
                }
            }
            foreach (var l in heads.GetComponentsInChildren<Light>(true)) l.enabled = on;
        }

        /// <summary>Where a body of this size sits in the car's driver or passenger seat.</summary>
        public static SeatFit FitOf(SwingTraffic.Car car, in BodySize size, bool passenger)
            => car == null ? default : Fit(car.kind, size, passenger, out _, out _);

        /// <summary>Head and knee room for a body and the same body boarded (smaller) in a kind's driver seat.</summary>
        public static bool CarClearances(SwingTraffic.Kind kind, BodySize size, BodySize boarded, out string report)
        {
            Fit(kind, size, false, out float head, out float knee);
            Fit(kind, boarded, false, out float head2, out float knee2);
            report = $"head {head:0.00} m, knees {knee:0.00} m; boarded head {head2:0.00} m, knees {knee2:0.00} m";
            return head >= -0.02f && knee >= 0f && head2 >= -0.02f && knee2 >= 0f;
        }

        /// <summary>Head and leg room for a body in a van cab raised or moved by cabShift.</summary>
        public static bool VanClearances(Vector3 cabShift, BodySize size, out string report)
        {
            var f = SwingVanBody.FitOf(cabShift);
            float head = (f.ceiling - f.hipsY) / U - size.hipsToTop * Mathf.Cos(f.lean * Mathf.Deg2Rad);
            float legs = (f.footWall - f.hipsZ) / U - (size.thigh + size.shin) * 0.8f;
            report = $"head {head:0.00} m, legs {legs:0.00} m";
            return head >= -0.02f && legs >= 0f;
        }

        /// <summary>The seat in the figure's frame (origin at the seat point): the body leans back
        /// from 12 degrees as far as its height needs under the roof.</summary>
        private static SeatFit Fit(SwingTraffic.Kind kind, BodySize size, bool passenger, out float headRoom, out float kneeRoom)
        {
            Vector3 s = BodyScaleOf(kind);
            float cushion = Cushion * s.y / U, roof = (6.36f - 0.3f) * s.y / U, back = -2.1f * s.z / U, dash = (8.2f - 1.3f - 0.35f) * s.z / U;
            var fit = new SeatFit { seatBack = back, pelvisRest = new Vector3(0f, cushion + 0.1f, back + 0.12f) };
            fit.hips = new Vector3(0f, cushion + 0.09f, back + 0.1f + 0.1f * Mathf.Max(0f, size.thigh - 0.45f));
            float room = roof - fit.hips.y;
            float lean = 12f;
            if (size.hipsToTop > 0.01f && size.hipsToTop * Mathf.Cos(lean * Mathf.Deg2Rad) > room)
                lean = Mathf.Min(35f, Mathf.Acos(Mathf.Clamp01(room / size.hipsToTop)) * Mathf.Rad2Deg);
            fit.lean = lean;
            headRoom = room - size.hipsToTop * Mathf.Cos(lean * Mathf.Deg2Rad);
            kneeRoom = dash - (fit.hips.z + size.thigh * 0.9f);
            return fit;
        }

        // ---- lending: counted meshes shared between a body and its copies ----

        /// <summary>Meshes under t are borrowed from their body until t is destroyed.</summary>
        public static void Lend(Transform t)
        {
            if (t == null) return;
            var held = new List<Mesh>();
            Share(t.gameObject, held);
            if (held.Count > 0) t.gameObject.AddComponent<Lent>().meshes = held;
        }

        /// <summary>Counts a copy's use of every counted mesh under go and lists them into lent.</summary>
        public static void Share(GameObject go, List<Mesh> lent)
        {
            if (go == null) return;
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh m = mf.sharedMesh;
                if (m == null || !_refs.ContainsKey(m)) continue;
                _refs[m]++;
                lent?.Add(m);
            }
        }

        public static void Unshare(List<Mesh> lent)
        {
            if (lent == null) return;
            foreach (var m in lent) Release(m);
        }

        /// <summary>Hands a mesh back: a counted one goes when its last user lets go, any other at once.</summary>
        public static void Release(Mesh m)
        {
            if (m == null) return;
            if (_refs.TryGetValue(m, out int n))
            {
                if (n > 1) { _refs[m] = n - 1; return; }
                _refs.Remove(m);
                foreach (var kv in _boxes) if (kv.Value == m) { _boxes.Remove(kv.Key); break; }
            }
            Object.Destroy(m);
        }

        private sealed class Lent : MonoBehaviour
        {
            public List<Mesh> meshes;
            private void OnDestroy() => Unshare(meshes);
        }

        // ---- building ----

        private static void Materials()
        {
            if (_glass != null) return;
            Shader sh = Shader.Find("Standard") ?? Shader.Find("Diffuse");
            _glass = new Material(sh) { name = "FidelityGlass", color = new Color(0.08f, 0.12f, 0.16f, 0.6f) };
            _trim = new Material(sh) { name = "FidelityTrim", color = new Color(0.06f, 0.06f, 0.07f) };
            _cloth = new Material(sh) { name = "FidelitySeat", color = new Color(0.16f, 0.15f, 0.14f) };
            _skin = new Material(sh) { name = "FidelityFigure", color = new Color(0.45f, 0.42f, 0.4f) };
            _white = new Material(sh) { name = "FidelityLensWhite", color = new Color(1f, 0.97f, 0.9f) };
            _red = new Material(sh) { name = "FidelityLensRed", color = new Color(0.8f, 0.05f, 0.04f) };
        }

        private static Transform Node(Transform parent, string name, Vector3 local)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = local;
            return t;
        }

        /// <summary>A box part, its mesh made at its size once and counted.</summary>
        private static Transform Part(Transform parent, string name, Material mat, Vector3 local, Vector3 size)
        {
            Transform t = Node(parent, name, local);
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = Box(size);
            t.gameObject.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return t;
        }

        /// <summary>A seated figure of named joints and limbs, hips on the seat point.</summary>
        private static Transform Figure(Transform parent, string name, SwingTraffic.Kind kind, bool passenger)
        {
            Vector3 s = kind.w > 0f ? BodyScaleOf(kind) : Vector3.one * 1.12f;
            Vector3 seat = new Vector3((passenger ? 3.15f : -3.35f) * s.x, (Drop + Cushion) * s.y, 0.35f * s.z) / U;
            Transform fig = Node(parent, name, seat);
            var at = new Dictionary<string, Vector3>
            {
                ["driverPelvis"] = new Vector3(0f, 0.1f, -0.12f), ["driverWaist"] = new Vector3(0f, 0.3f, -0.14f),
                ["driverChest"] = new Vector3(0f, 0.55f, -0.16f), ["driverNeck"] = new Vector3(0f, 0.72f, -0.17f),
                ["driverHead"] = new Vector3(0f, 0.85f, -0.16f),
            };
            for (int side = -1; side <= 1; side += 2)
            {
                string k = side < 0 ? "L" : "R";
                at["sh" + k] = new Vector3(side * 0.2f, 0.65f, -0.16f);
                at["upper" + k] = new Vector3(side * 0.22f, 0.52f, -0.06f);
                at["el" + k] = new Vector3(side * 0.22f, 0.4f, 0.05f);
                at["fore" + k] = new Vector3(side * 0.2f, 0.45f, 0.18f);
                at["hand" + k] = new Vector3(side * 0.18f, 0.5f, 0.3f);
                at["hip" + k] = new Vector3(side * 0.1f, 0.1f, -0.1f);
                at["thigh" + k] = new Vector3(side * 0.11f, 0.12f, 0.12f);
                at["kn" + k] = new Vector3(side * 0.12f, 0.15f, 0.35f);
                at["shin" + k] = new Vector3(side * 0.12f, -0.05f, 0.42f);
                at["foot" + k] = new Vector3(side * 0.12f, -0.25f, 0.5f);
            }
            foreach (string n in FigureParts)
            {
                bool joint = n.StartsWith("sh") && n.Length == 3 || n.StartsWith("el") || n.StartsWith("kn") || n.StartsWith("hip") || n == "driverNeck" || n == "driverPelvis";
                if (joint) Node(fig, n, at[n]);
                else Part(fig, n, _skin, at[n], n == "driverHead" ? new Vector3(0.18f, 0.22f, 0.2f) : n == "driverChest" ? new Vector3(0.38f, 0.3f, 0.22f) : new Vector3(0.1f, 0.1f, 0.2f));
            }
            return fig;
        }

        private static Mesh Box(Vector3 size)
        {
            string key = size.x.ToString("0.000") + "x" + size.y.ToString("0.000") + "x" + size.z.ToString("0.000");
            if (_boxes.TryGetValue(key, out Mesh m) && m != null) return m;
            Vector3 h = size * 0.5f;
            var v = new List<Vector3>(24);
            var n = new List<Vector3>(24);
            var tri = new List<int>(36);
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            for (int a = 0; a < 3; a++)
            {
                for (int sgn = -1; sgn <= 1; sgn += 2)
                {
                    Vector3 nn = axes[a] * sgn, u = axes[(a + 1) % 3], w = axes[(a + 2) % 3];
                    int b = v.Count;
                    for (int c = 0; c < 4; c++)
                    {
                        float cu = (c & 1) == 0 ? -1f : 1f, cw = (c & 2) == 0 ? -1f : 1f;
                        v.Add(Vector3.Scale(nn + u * cu + w * cw, h));
                        n.Add(nn);
                    }
                    // Faces wind so Cross(b - a, c - a) points out along the face normal.
                    if (sgn > 0) tri.AddRange(new[] { b, b + 1, b + 2, b + 1, b + 3, b + 2 });
                    else tri.AddRange(new[] { b, b + 2, b + 1, b + 1, b + 2, b + 3 });
                }
            }
            m = new Mesh { name = "FidelityBox " + key };
            m.SetVertices(v);
            m.SetNormals(n);
            m.SetTriangles(tri, 0);
            m.RecalculateBounds();
            _boxes[key] = m;
            _refs[m] = 1;
            return m;
        }
    }
}
