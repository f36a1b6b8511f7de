using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Bodywork damage kept per car: dents, squashes, bulges and a body drop make one field that
    /// moves every point of the car's frame (metres in its root's space); the body's own meshes
    /// are bent through it from their rest shape. Hits also wear the car by zone and wear down
    /// its engine, and heat it through SwingCarFire.
    /// </summary>
    public static class SwingCarDamage
    {
        private const float U = 6.76f;

        /// <summary>Where on a car a hit lands: the engine bay, the cabin, the tail, or a truck's load bed.</summary>
        public enum Zone { Front, Middle, Rear, Back }

        private struct Dent
        {
            public Vector3 at, push;
            public float r;
            public bool keepLow;
        }

        private sealed class Squashed
        {
            public bool drop;
            public Vector3 at;
            public float r, depth;
            public SwingCarCrush.Layers L;
        }

        private sealed class Bend
        {
            public MeshFilter mf;
            public Mesh was, own;
            public Vector3[] rest;
        }

        private sealed class State
        {
            public readonly List<Dent> dents = new List<Dent>(8);
            public readonly List<Squashed> squashes = new List<Squashed>(4);
            public readonly List<Dent> bulges = new List<Dent>(4);
            public readonly float[] wear = new float[4];
            public float engineHurt;
            public List<Bend> bends;
            public bool dirty;
        }

        private static readonly Dictionary<SwingTraffic.Car, State> _cars = new Dictionary<SwingTraffic.Car, State>();

        private static State Get(SwingTraffic.Car car)
        {
            if (!_cars.TryGetValue(car, out State st)) _cars[car] = st = new State();
            return st;
        }

        private static Zone ZoneOf(SwingTraffic.Car car, Vector3 local)
        {
            float l = car.kind.l / U;
            if (car.truck != null && local.z < 0f) return Zone.Back;
            return local.z > l * 0.2f ? Zone.Front : local.z < -l * 0.2f ? Zone.Rear : Zone.Middle;
        }

        /// <summary>All wear taken, 0 for a new car and 1 or more for a wreck.</summary>
        public static float Wear(SwingTraffic.Car car)
        {
            if (car == null || !_cars.TryGetValue(car, out State st)) return 0f;
            return st.wear[0] + st.wear[1] + st.wear[2] + st.wear[3];
        }

        public static float WearOf(SwingTraffic.Car car, Zone zone)
            => car != null && _cars.TryGetValue(car, out State st) ? st.wear[(int)zone] : 0f;

        /// <summary>What is left of the engine, 1 whole to 0 dead.</summary>
        public static float Engine(SwingTraffic.Car car)
            => car != null && _cars.TryGetValue(car, out State st) ? Mathf.Clamp01(1f - st.engineHurt) : 1f;

        public static bool Dead_(SwingTraffic.Car car) => car != null && (Engine(car) <= 0f || Wear(car) >= 1f);

        public static bool Bent(SwingTraffic.Car car)
            => car != null && _cars.TryGetValue(car, out State st) && (st.dents.Count > 0 || st.squashes.Count > 0 || st.bulges.Count > 0);

        /// <summary>Whether this mesh is one of the car's own copies that the damage bends.</summary>
        public static bool Bends(SwingTraffic.Car car, Mesh mesh)
        {
            if (car == null || mesh == null || !_cars.TryGetValue(car, out State st) || st.bends == null) return false;
            foreach (var b in st.bends) if (b.own == mesh) return true;
            return false;
        }

        /// <summary>Drops the car's damage and puts its stock meshes back.</summary>
        public static void Forget(SwingTraffic.Car car)
        {
            if (car == null || !_cars.TryGetValue(car, out State st)) return;
            _cars.Remove(car);
            if (st.bends == null) return;
            foreach (var b in st.bends)
            {
                if (b.mf != null && b.mf.sharedMesh == b.own) b.mf.sharedMesh = b.was;
                if (b.own != null) UnityEngine.Object.Destroy(b.own);
            }
        }

        /// <summary>Where a point of the car's frame lands once the metal has moved.</summary>
        public static Vector3 Field(SwingTraffic.Car car, Vector3 p)
        {
            if (car == null || !_cars.TryGetValue(car, out State st)) return p;
            Vector3 o = p;
            float low = car.kind.h / U * 0.3f;
            foreach (var d in st.dents)
            {
                if (d.keepLow && p.y < low) continue;
                float k = 1f - (p - d.at).sqrMagnitude / (d.r * d.r);
                if (k > 0f) o += d.push * (k * k);
            }
            foreach (var b in st.bulges)
            {
                Vector3 dir = b.push.normalized, off = p - b.at;
                float along = Vector3.Dot(off, dir), across = (off - dir * along).magnitude;
                if (along > 0f) o += b.push * (Mathf.Clamp01(along / b.r) * Mathf.Exp(-across * across));
            }
            foreach (var s in st.squashes)
            {
                if (s.drop) { if (p.y > s.L.bot - 0.05f) o.y -= s.depth; continue; }
                float flat = new Vector2(p.x - s.at.x, p.z - s.at.z).magnitude;
                float rise = Mathf.InverseLerp(s.L.belt, s.L.roof, p.y);
                if (flat < s.r) o.y -= s.depth * rise * (1f - flat / s.r);
            }
            return o;
        }

        /// <summary>A hit on the bodywork at a world point, pushing along dir.</summary>
        public static void Hurt(SwingTraffic.Car car, Vector3 at, Vector3 dir, float force, bool round = false,
            bool heavy = false, float sev = 1f, bool keepWheels = false, bool byPlayer = false,
            bool myWheels = false, bool foot = false, float wear = 1f, bool dent = true)
        {
            if (car == null || car.root == null || force <= 0f) return;
            State st = Get(car);
            Vector3 local = car.root.InverseTransformPoint(at);
            Vector3 dl = car.root.InverseTransformDirection(dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down);
            Zone z = ZoneOf(car, local);
            st.wear[(int)z] += force * 0.002f * Mathf.Clamp01(wear) / Mathf.Max(0.5f, car.MassRatio);
            if (z == Zone.Front) st.engineHurt += force * 0.004f;
            if (dent)
            {
                float depth = Mathf.Min(0.35f, force * 0.006f * sev) * (round ? 0.3f : 1f);
                float r = Mathf.Clamp(0.3f + force * 0.01f, 0.3f, 1.2f) * (heavy ? 1.5f : 1f);
                AddDent(st, new Dent { at = local, push = dl * depth, r = r, keepLow = keepWheels || myWheels });
            }
            if (!foot) SwingCarFire.Hurt(car, local, z, force, round, byPlayer);
            SwingNet.CarHurt(car, local, dl, force, wear, dent);
        }

        /// <summary>A round through the bodywork: a small dent when asked, wear, and a hole in the engine when it lands there.</summary>
        public static void Shot(SwingTraffic.Car car, Vector3 at, Vector3 dir, float hole, bool dent = true,
            bool fromPlayer = false, bool capPoint = false)
        {
            if (car == null || car.root == null) return;
            Vector3 local = car.root.InverseTransformPoint(at);
            if (capPoint)
            {
                Vector3 half = new Vector3(car.kind.w, car.kind.h * 2f, car.kind.l) * (0.5f / U);
                local = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, 0f, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            }
            State st = Get(car);
            Zone z = ZoneOf(car, local);
            st.wear[(int)z] += hole * 0.004f;
            if (z == Zone.Front) st.engineHurt += hole * 0.03f;
            Vector3 dl = car.root.InverseTransformDirection(dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward);
            if (dent) AddDent(st, new Dent { at = local, push = dl * 0.025f * hole, r = 0.15f * Mathf.Max(0.5f, hole) });
            SwingCarFire.Hurt(car, local, z, hole * 10f, true, fromPlayer);
        }

        /// <summary>A blow at a severity of about 0.35 to 1.6.</summary>
        public static void Struck(SwingTraffic.Car car, Vector3 at, Vector3 dir, float sev, bool his = false)
            => Hurt(car, at, dir, 20f * sev, false, sev > 1f, 1f, false, his);

        /// <summary>Another car ran into this one at a closing speed (source units a second).</summary>
        public static void Rammed(SwingTraffic.Car car, Vector3 at, Vector3 n, float closing)
            => Hurt(car, at, n, closing * 0.1f, false, closing > 120f, 1f, true);

        /// <summary>The driven car hit something; jolt is the speed it lost.</summary>
        public static void Crashed(SwingTraffic.Car car, Vector3 at, Vector3 n, float jolt)
            => Hurt(car, at, -n, jolt * 0.15f, false, jolt > 80f, 1f, true, true);

        /// <summary>The shell pushed out along dir from a frame point: points past it bulge by depth, over about reach.</summary>
        public static void Bulge(SwingTraffic.Car car, Vector3 centre, Vector3 dir, float depth, float spread, float reach)
        {
            if (car == null) return;
            State st = Get(car);
            // Reach is where the shell starts; spread widens the bulge.
            st.bulges.Add(new Dent { at = centre + dir.normalized * Mathf.Max(0f, reach - spread), push = dir.normalized * depth, r = spread });
            st.dirty = true;
            Ticker.Ensure();
        }

        /// <summary>Sets (or starts) one squash of the roof at a frame point, or the whole
        /// body's drop; returns its handle for the next call.</summary>
        public static object Squash(SwingTraffic.Car car, object handle, bool drop, Vector3 at, float r, float depth, SwingCarCrush.Layers L)
        {
            if (car == null) return handle;
            State st = Get(car);
            if (!(handle is Squashed s) || !st.squashes.Contains(s))
            {
                s = new Squashed();
                st.squashes.Add(s);
            }
            s.drop = drop; s.at = at; s.r = Mathf.Max(0.01f, r); s.depth = depth; s.L = L;
            st.dirty = true;
            Ticker.Ensure();
            return s;
        }

        /// <summary>Cuts the triangles that pick chooses out of the mesh, adding their corners
        /// (mesh space) to into; false when nothing was cut.</summary>
        public static bool Strip(SwingTraffic.Car car, MeshFilter mf, Func<Vector3, Vector3, Vector3, bool> pick, List<Vector3> into)
        {
            if (car == null || mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable || pick == null) return false;
            State st = Get(car);
            Bend b = Own(car, st, mf);
            Mesh m = b.own;
            Vector3[] v = m.vertices;
            int cut = 0;
            for (int sub = 0; sub < m.subMeshCount; sub++)
            {
                int[] t = m.GetTriangles(sub);
                var keep = new List<int>(t.Length);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = v[t[i]], c = v[t[i + 1]], d = v[t[i + 2]];
                    if (pick(a, c, d)) { into?.Add(a); into?.Add(c); into?.Add(d); cut++; }
                    else { keep.Add(t[i]); keep.Add(t[i + 1]); keep.Add(t[i + 2]); }
                }
                m.SetTriangles(keep, sub);
            }
            return cut > 0;
        }

        private static void AddDent(State st, Dent d)
        {
            // A car keeps at most twelve dents: a new one merges into the nearest past that.
            if (st.dents.Count >= 12)
            {
                int best = 0;
                for (int i = 1; i < st.dents.Count; i++)
                    if ((st.dents[i].at - d.at).sqrMagnitude < (st.dents[best].at - d.at).sqrMagnitude) best = i;
                Dent o = st.dents[best];
                o.push += d.push;
                o.r = Mathf.Max(o.r, d.r);
                o.push = Vector3.ClampMagnitude(o.push, 0.5f);
                st.dents[best] = o;
            }
            else st.dents.Add(d);
            st.dirty = true;
            Ticker.Ensure();
        }

        /// <summary>The car's own copy of a mesh, made on first need, with its rest shape.</summary>
        private static Bend Own(SwingTraffic.Car car, State st, MeshFilter mf)
        {
            st.bends ??= new List<Bend>(8);
            foreach (var x in st.bends) if (x.mf == mf) return x;
            var b = new Bend { mf = mf, was = mf.sharedMesh, own = UnityEngine.Object.Instantiate(mf.sharedMesh) };
            b.own.name = b.was.name + " (bent)";
            b.rest = b.was.vertices;
            mf.sharedMesh = b.own;
            st.bends.Add(b);
            return b;
        }

        /// <summary>Bends the body meshes (all but the wheels) through the field, from rest.</summary>
        private static void Apply(SwingTraffic.Car car, State st)
        {
            if (st.bends == null)
                foreach (MeshFilter mf in car.root.GetComponentsInChildren<MeshFilter>(true))
                {
                    string n = mf.gameObject.name;
                    if (mf.sharedMesh == null || !mf.sharedMesh.isReadable || n.IndexOf("heel", StringComparison.Ordinal) >= 0 || n.IndexOf("yre", StringComparison.Ordinal) >= 0) continue;
                    Own(car, st, mf);
                }
            if (st.bends == null) return;
            Matrix4x4 w2r = car.root.worldToLocalMatrix;
            foreach (var b in st.bends)
            {
                if (b.mf == null || b.mf.sharedMesh != b.own) continue;
                Matrix4x4 m = w2r * b.mf.transform.localToWorldMatrix, inv = m.inverse;
                var v = new Vector3[b.rest.Length];
                for (int i = 0; i < v.Length; i++) v[i] = inv.MultiplyPoint3x4(Field(car, m.MultiplyPoint3x4(b.rest[i])));
                b.own.vertices = v;
                b.own.RecalculateNormals();
                b.own.RecalculateBounds();
            }
        }

        /// <summary>Bends the cars hit this frame once, after everything has hit them.</summary>
        private sealed class Ticker : MonoBehaviour
        {
            private static Ticker _it;
            private static readonly List<SwingTraffic.Car> _dead = new List<SwingTraffic.Car>();

            public static void Ensure()
            {
                if (_it != null) return;
                var go = new GameObject("~SwingCarDamage") { hideFlags = HideFlags.HideInInspector };
                DontDestroyOnLoad(go);
                _it = go.AddComponent<Ticker>();
            }

            private void LateUpdate()
            {
                _dead.Clear();
                foreach (var kv in _cars)
                {
                    if (kv.Key.root == null) { _dead.Add(kv.Key); continue; }
                    if (!kv.Value.dirty) continue;
                    kv.Value.dirty = false;
                    Apply(kv.Key, kv.Value);
                }
                foreach (var c in _dead) _cars.Remove(c);
            }
        }
    }
}
