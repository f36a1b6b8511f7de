using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// What the laser may cut and how each is cut: the city's cars, the aircraft's and the
    /// helicopters' parts, and the registered others (SwingLaserVehicles). Gives each its box in
    /// its own space, says whether it may be cut now, and frees it along the swept plane.
    /// </summary>
    public static class SwingLaserTargets
    {
        public enum Kind { Other, Jet, Heli }

        /// <summary>One part of a target that is not a car: whose it is, which part, how far it reaches from its root.</summary>
        public sealed class Other
        {
            public Transform root;
            public Kind kind;
            /// <summary>The owner: the SwingAircraft, the SwingHeliDamage or the SwingLaserVehicles.Entry.</summary>
            public object who;
            public int part;
            public float reach;
            /// <summary>Cut through only: the beam never carves a slot in it.</summary>
            public bool noCarve;
            /// <summary>The beam must see it to cut it.</summary>
            public bool sight;
            /// <summary>What draws it, when that is not the root.</summary>
            public Transform draws;
            public bool carve => !noCarve;
        }

        /// <summary>A target found by its collider or root, with what cutting it needs.</summary>
        public sealed class Target
        {
            public Kind kind;
            public Transform root;
            public float size, mass, hold;
            public SwingPlaneCut.Inside inside;
        }

        /// <summary>Draw the boxes the beam reads and log its verdicts (the settings' switch).</summary>
        public static bool Show;

        private static readonly List<SwingTraffic.Car> _shells = new List<SwingTraffic.Car>(16);
        private static readonly List<MeshFilter> _meshes = new List<MeshFilter>(32);
        private static readonly Dictionary<Transform, string> _said = new Dictionary<Transform, string>();

        /// <summary>Whether a collider still takes part: there, on and in the scene.</summary>
        public static bool Live(Collider c) => c != null && c.enabled && c.gameObject.activeInHierarchy;

        /// <summary>The cars the beam may meet: the traffic's and the responders' shells.</summary>
        public static void Vehicles(List<SwingTraffic.Car> into)
        {
            into.Clear();
            SwingTraffic traffic = SwingTraffic.Instance;
            if (traffic != null)
            {
                IReadOnlyList<SwingTraffic.Car> cars = traffic.Cars;
                for (int i = 0; i < cars.Count; i++) into.Add(cars[i]);
            }
            SwingStoreResponders.Shells(_shells);
            for (int i = 0; i < _shells.Count; i++) if (!into.Contains(_shells[i])) into.Add(_shells[i]);
        }

        /// <summary>Every other target's parts: the aircraft, the helicopters and the registered ones.</summary>
        public static void Others(List<Other> into)
        {
            into.Clear();
            for (int i = 0; i < SwingAircraft.All.Count; i++)
                if (SwingAircraft.All[i] != null && SwingAircraft.All[i].LaserMay) SwingAircraft.All[i].LaserParts(into);
            for (int i = 0; i < SwingHeliDamage.All.Count; i++)
                if (SwingHeliDamage.All[i] != null && SwingHeliDamage.All[i].LaserMay) SwingHeliDamage.All[i].LaserParts(into);
            SwingLaserVehicles.Others(into);
        }

        /// <summary>The box around everything drawn under a root, in the root's own space.</summary>
        public static Bounds BodyBox(Transform root)
        {
            if (root == null) return new Bounds(Vector3.zero, Vector3.one);
            root.GetComponentsInChildren(false, _meshes);
            bool any = false;
            Bounds box = default;
            for (int i = 0; i < _meshes.Count; i++)
            {
                Mesh m = _meshes[i].sharedMesh;
                if (m == null) continue;
                Bounds b = m.bounds;
                Transform t = _meshes[i].transform;
                for (int k = 0; k < 8; k++)
                {
                    Vector3 c = b.center + Vector3.Scale(b.extents, new Vector3((k & 1) == 0 ? -1f : 1f, (k & 2) == 0 ? -1f : 1f, (k & 4) == 0 ? -1f : 1f));
                    Vector3 p = root.InverseTransformPoint(t.TransformPoint(c));
                    if (!any) { box = new Bounds(p, Vector3.zero); any = true; }
                    else box.Encapsulate(p);
                }
            }
            return any ? box : new Bounds(Vector3.zero, Vector3.one);
        }

        /// <summary>The box of one part of another target, in its root's space.</summary>
        public static Bounds OtherBox(Other o)
        {
            switch (o.who)
            {
                case SwingAircraft jet: return jet.LaserBox(o.part);
                case SwingHeliDamage heli: return heli.LaserBox(o.part);
                case SwingLaserVehicles.Entry en: return SwingLaserVehicles.Box(en);
                default: return BodyBox(o.root);
            }
        }

        /// <summary>Whether another target may be cut now.</summary>
        public static bool OtherMay(Other o)
        {
            switch (o.who)
            {
                case SwingAircraft jet: return jet != null && jet.LaserMay;
                case SwingHeliDamage heli: return heli != null && heli.LaserMay;
                case SwingLaserVehicles.Entry en: return SwingLaserVehicles.May(en);
                default: return false;
            }
        }

        /// <summary>
        /// Free a body along the plane the beam swept: the plane through mid with this normal, the
        /// sweep and the box all in the root's space. A car or a slice is split in two; the
        /// others are cut by their owners.
        /// </summary>
        public static void Free(SwingTraffic.Car car, Collider col, Transform root, Vector3 mid, Vector3 normal, Vector3 sweep, Bounds box, int part)
        {
            if (root == null) return;
            Vector3 at = root.TransformPoint(mid);
            Vector3 n = root.TransformDirection(normal).normalized;
            Vector3 along = root.TransformVector(sweep);
            along = along.sqrMagnitude > 1e-8f ? along.normalized : Vector3.Cross(n, Vector3.up).normalized;
            bool cut;
            if (car != null || col != null)
            {
                // The halves leave with a push along the sweep.
                float kg = car != null ? Mathf.Max(800f, car.kind.m) : Mathf.Max(20f, box.size.x * box.size.y * box.size.z * 400f);
                cut = SwingPlaneCut.Cut(root, at, n, along * 1.5f, kg, out _, out _);
            }
            else
            {
                SwingAircraft jet = root.GetComponent<SwingAircraft>();
                SwingHeliDamage heli = jet == null ? root.GetComponentInParent<SwingHeliDamage>() : null;
                cut = jet != null ? jet.LaserCutPart(part, at, n, along)
                    : heli != null ? heli.LaserCutPart(part, at, n, along)
                    : SwingLaserVehicles.Cut(root, at, n, along);
            }
            Note(root, cut ? "freed" : "not freed: its owner refused the cut");
        }

        /// <summary>Log what the beam made of a target, while Show is on, once per change.</summary>
        public static void Note(Transform root, string what)
        {
            if (!Show || root == null) return;
            if (_said.TryGetValue(root, out string was) && was == what) return;
            if (_said.Count > 256) _said.Clear();
            _said[root] = what;
            Debug.Log("[SWING] laser · " + root.name + ": " + what);
        }
    }
}
