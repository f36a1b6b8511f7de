using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Bullet holes and sparks. A hole is a small dark quad stuck to what was hit, riding with it;
    /// the oldest hole goes when there are too many. Sparks fly off hard surfaces and die in a
    /// moment. Holes are taken off when what carries them breaks, is replaced or is put away.
    /// </summary>
    public sealed class SwingBulletMark : MonoBehaviour
    {
        private const int MostHoles = 300;
        private const int SparksPerHit = 6;
        private const float Gravity = 9.81f;

        private sealed class Spark
        {
            public Transform t;
            public Vector3 v;
            public float life, left;
        }

        private static SwingBulletMark _it;
        private readonly List<Transform> _holes = new List<Transform>(MostHoles);
        private readonly List<Spark> _sparks = new List<Spark>(48);
        private readonly List<Collider> _cols = new List<Collider>(16);
        private Mesh _quad;
        private Material _holeMat, _sparkMat;

        /// <summary>The one marker, made on first use.</summary>
        public static SwingBulletMark Instance
        {
            get
            {
                if (_it != null) return _it;
                var go = new GameObject("~SwingBulletMark") { hideFlags = HideFlags.HideInInspector };
                DontDestroyOnLoad(go);
                _it = go.AddComponent<SwingBulletMark>();
                return _it;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() => _it = null;

        private void Awake()
        {
            _it = this;
            _quad = new Mesh { name = "SwingBulletHole" };
            _quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
            _quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            _quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            _quad.RecalculateNormals();
            _quad.RecalculateBounds();
            _holeMat = new Material(Shader.Find("Unlit/Color")) { color = new Color(0.05f, 0.045f, 0.04f) };
            _sparkMat = new Material(Shader.Find("Unlit/Color")) { color = new Color(1f, 0.8f, 0.35f) };
        }

        /// <summary>Whether a surface throws sparks when a round hits it: metal and stone do, soft things do not.</summary>
        public static bool Sparks(SwingSfx.Surface surf)
        {
            switch (surf)
            {
                case SwingSfx.Surface.Steel:
                case SwingSfx.Surface.SheetMetal:
                case SwingSfx.Surface.Car:
                case SwingSfx.Surface.Concrete:
                case SwingSfx.Surface.Asphalt:
                case SwingSfx.Surface.Brick:
                case SwingSfx.Surface.Tile:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>A hole where a round stopped, sized by the surface and the round.</summary>
        public void SpawnHole(RaycastHit hit, SwingSfx.Surface surf, float holeScale)
        {
            if (hit.collider == null || surf == SwingSfx.Surface.Water || surf == SwingSfx.Surface.Body) return;
            float size = 0.05f * Mathf.Max(0.2f, holeScale);
            if (surf == SwingSfx.Surface.Glass || surf == SwingSfx.Surface.GlassSmall) size *= 1.6f;
            else if (surf == SwingSfx.Surface.Fabric || surf == SwingSfx.Surface.Foliage || surf == SwingSfx.Surface.Dirt) size *= 0.6f;
            Hole(hit.collider.transform, hit.point, hit.normal, size);
        }

        /// <summary>
        /// Where a ray from a point along a direction first meets a car's body within a length:
        /// its colliders, else the box of its drawn parts.
        /// </summary>
        public bool TryHitCar(SwingTraffic.Car car, Vector3 from, Vector3 dir, float len, out Vector3 point, out Vector3 normal)
        {
            point = from; normal = -dir;
            if (car == null || car.root == null || dir.sqrMagnitude < 1e-8f) return false;
            var ray = new Ray(from, dir.normalized);
            car.root.GetComponentsInChildren(false, _cols);
            float best = len;
            bool got = false;
            for (int i = 0; i < _cols.Count; i++)
            {
                Collider c = _cols[i];
                if (c == null || !c.enabled || c.isTrigger) continue;
                if (c.Raycast(ray, out RaycastHit h, best)) { best = h.distance; point = h.point; normal = h.normal; got = true; }
            }
            if (got || _cols.Count > 0) return got;
            Renderer[] rs = car.root.GetComponentsInChildren<Renderer>();
            if (rs.Length == 0) return false;
            Bounds b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
            if (!b.IntersectRay(ray, out float d) || d > len) return false;
            point = ray.GetPoint(d);
            return true;
        }

        /// <summary>A hole in a car's body where a ray from a point meets it within a reach.</summary>
        public void HitCar(SwingTraffic.Car car, Vector3 from, Vector3 dir, float reach, float holeScale)
        {
            if (!TryHitCar(car, from, dir, reach, out Vector3 p, out Vector3 n)) return;
            Hole(car.root, p, n, 0.045f * Mathf.Max(0.2f, holeScale));
        }

        /// <summary>A burst of sparks at a point, thrown out around a normal.</summary>
        public void SpawnSpark(Vector3 at, Vector3 normal)
        {
            if (normal.sqrMagnitude < 1e-8f) normal = Vector3.up;
            normal.Normalize();
            for (int k = 0; k < SparksPerHit; k++)
            {
                Vector3 p = at + normal * 0.02f;
                Vector3 v = (normal + Random.insideUnitSphere * 0.8f).normalized * Random.Range(3f, 7f);
                float life = Random.Range(0.2f, 0.45f);
                // The fire effects' molten sparks carry it when they are live; else our own streaks.
                if (SwingFx.FireSpark(p, v, life)) continue;
                Spark s = FreeSpark();
                s.t.position = p;
                s.v = v;
                s.life = s.left = life;
                s.t.gameObject.SetActive(true);
            }
        }

        /// <summary>Take off every hole on a transform or anything under it.</summary>
        public static void ClearFor(Transform t)
        {
            if (_it == null || t == null) return;
            for (int i = _it._holes.Count - 1; i >= 0; i--)
            {
                Transform h = _it._holes[i];
                if (h == null) { _it._holes.RemoveAt(i); continue; }
                if (h.IsChildOf(t)) { Destroy(h.gameObject); _it._holes.RemoveAt(i); }
            }
        }

        /// <summary>Take off every hole within a radius of a point.</summary>
        public static void ClearNear(Vector3 at, float radius)
        {
            if (_it == null) return;
            for (int i = _it._holes.Count - 1; i >= 0; i--)
            {
                Transform h = _it._holes[i];
                if (h != null && (h.position - at).sqrMagnitude > radius * radius) continue;
                if (h != null) Destroy(h.gameObject);
                _it._holes.RemoveAt(i);
            }
        }

        /// <summary>Take off every hole; returns how many there were.</summary>
        public static int ClearAll()
        {
            if (_it == null) return 0;
            int n = 0;
            for (int i = 0; i < _it._holes.Count; i++)
                if (_it._holes[i] != null) { Destroy(_it._holes[i].gameObject); n++; }
            _it._holes.Clear();
            return n;
        }

        /// <summary>Hand the holes on one transform (and under it) to another, where they stay in place.</summary>
        public static void Carry(Transform from, Transform to)
        {
            if (_it == null || from == null || to == null) return;
            for (int i = 0; i < _it._holes.Count; i++)
            {
                Transform h = _it._holes[i];
                if (h != null && h.IsChildOf(from)) h.SetParent(to, true);
            }
        }

        private void Hole(Transform on, Vector3 at, Vector3 normal, float size)
        {
            if (normal.sqrMagnitude < 1e-8f) return;
            normal.Normalize();
            Transform h;
            if (_holes.Count >= MostHoles)
            {
                // The oldest hole is moved to the new place.
                h = _holes[0];
                _holes.RemoveAt(0);
                if (h == null) h = NewHole();
            }
            else h = NewHole();
            h.SetParent(null, false);
            h.SetPositionAndRotation(at + normal * 0.004f, Quaternion.LookRotation(-normal) * Quaternion.Euler(0f, 0f, Random.Range(0f, 360f)));
            h.localScale = Vector3.one * size;
            h.SetParent(on, true);
            _holes.Add(h);
        }

        private Transform NewHole()
        {
            var go = new GameObject("SwingBulletHole");
            go.AddComponent<MeshFilter>().sharedMesh = _quad;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = _holeMat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        private Spark FreeSpark()
        {
            for (int i = 0; i < _sparks.Count; i++)
                if (_sparks[i].left <= 0f && _sparks[i].t != null) return _sparks[i];
            var go = new GameObject("SwingSpark");
            go.AddComponent<MeshFilter>().sharedMesh = _quad;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = _sparkMat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.transform.SetParent(transform, false);
            var s = new Spark { t = go.transform };
            _sparks.Add(s);
            return s;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            for (int i = 0; i < _sparks.Count; i++)
            {
                Spark s = _sparks[i];
                if (s.left <= 0f || s.t == null) continue;
                s.left -= dt;
                if (s.left <= 0f) { s.t.gameObject.SetActive(false); continue; }
                s.v += Vector3.down * (Gravity * dt);
                s.t.position += s.v * dt;
                // A spark is a streak along its flight that shrinks as it dies.
                float k = s.left / s.life;
                s.t.rotation = Quaternion.LookRotation(s.v.sqrMagnitude > 1e-6f ? s.v : Vector3.up) * Quaternion.Euler(90f, 0f, 0f);
                s.t.localScale = new Vector3(0.008f, 0.06f, 1f) * k;
            }
        }
    }
}
