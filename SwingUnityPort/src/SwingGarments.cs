using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The loose cloth people wear: coat tails, skirts, ties and capes hanging from a body,
    /// swung as cloth while near the camera (up to the dialled counts, from the dialled sizes)
    /// and hanging still otherwise. Rounds hole them, blasts and cars throw them, and a body that
    /// is cleared gets its cloth mended.
    /// </summary>
    public sealed class SwingGarments : MonoBehaviour
    {
        public enum Fine { Live, Still }

        /// <summary>Whether people's cloth moves at all.</summary>
        public static Fine FineState = Fine.Live;
        /// <summary>How many whole garments, and how many small details, swing at once.</summary>
        public static int FullCount = 6, DetailCount = 30;
        /// <summary>The least size (a share of a walker's height) of a whole garment, and of a detail.</summary>
        public static float FullSize = 0.13f, DetailSize = 0.045f;

        /// <summary>The older names of the same dials: mode 0 is live, 1 still.</summary>
        public static int Mode { get { return FineState == Fine.Live ? 0 : 1; } set { FineState = value == 0 ? Fine.Live : Fine.Still; } }
        public static int SimCap { get { return FullCount; } set { FullCount = Mathf.Max(0, value); } }
        public static float SimSize { get { return FullSize; } set { FullSize = value; } }
        public static int DetailCap { get { return DetailCount; } set { DetailCount = Mathf.Max(0, value); } }

        /// <summary>What the last frame did: whole garments and details swung, garments left hanging, and its time.</summary>
        public static int SimNow { get; private set; }
        public static int DetailNow { get; private set; }
        public static int SleepNow { get; private set; }
        public static float Ms { get; private set; }

        const float Walker = 1.8f;

        /// <summary>One hanging piece of cloth on one body.</summary>
        sealed class Piece
        {
            public Transform owner, bone;
            public Vector3 top;             // attach centre in the bone's space
            public float width, length;
            public Sheet cloth;
            public float size => Mathf.Max(width, length) / Walker;
        }

        static readonly List<Piece> _all = new List<Piece>();
        static SwingGarments _it;
        static readonly Stopwatch _clock = new Stopwatch();

        static void Ensure()
        {
            if (_it != null) return;
            var go = new GameObject("~SwingGarments") { hideFlags = HideFlags.HideInInspector };
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingGarments>();
        }

        /// <summary>Dresses a crowd body in the loose cloth of its wardrobe set.</summary>
        public static void Dress(SwingEnemyMesh mesh, int set)
        {
            if (mesh == null || mesh.root == null) return;
            Transform body = mesh.BodyBone != null ? mesh.BodyBone : mesh.root;
            Drop(mesh.root);
            if (SwingNpcWardrobe.Womens(set)) Hang(mesh.root, mesh.root, new Vector3(0f, 0.95f, 0f), 0.38f, 0.42f);
            else if (!SwingNpcWardrobe.IsCrook(set))
            {
                // Jacket hem behind him and a tie in front.
                Hang(mesh.root, mesh.root, new Vector3(0f, 1.0f, 0.12f), 0.36f, 0.26f);
                Hang(mesh.root, body, new Vector3(0f, 0.05f, -0.13f), 0.06f, 0.34f);
            }
        }

        /// <summary>Hangs an actor's coat and cape as his look has them.</summary>
        public static void Cast(SwingActor actor, SwingCharacterSkinData look)
        {
            if (actor != null) Clothe(actor.transform, look);
        }

        /// <summary>Takes an actor's cloth off.</summary>
        public static void Uncast(SwingActor actor)
        {
            if (actor != null) Drop(actor.transform);
        }

        /// <summary>Hangs the cloth a look asks for (long coat tails, a cape) from a body, in place of any it had.</summary>
        internal static void Clothe(Transform root, SwingCharacterSkinData look)
        {
            if (root == null) return;
            Drop(root);
            if (look == null) return;
            if (look.coat > 0) Hang(root, root, new Vector3(0f, 1.0f, 0.14f), 0.44f, 0.6f);
            // His own cape is SwingCape's.
            if (look.cape > 0 && root.GetComponentInParent<SwingPlayerMotor>() == null) Hang(root, root, new Vector3(0f, 1.45f, 0.16f), 0.5f, 0.95f);
        }

        static void Hang(Transform owner, Transform bone, Vector3 top, float width, float length)
        {
            Ensure();
            int w = width < 0.1f ? 2 : 5, h = Mathf.Clamp(Mathf.RoundToInt(length / 0.1f), 3, 9);
            var p = new Piece { owner = owner, bone = bone, top = top, width = width, length = length, cloth = new Sheet(w, h, width, length) };
            p.cloth.Lay(bone.TransformPoint(top), bone.right, -bone.up);
            _all.Add(p);
        }

        static void Drop(Transform root)
        {
            for (int i = _all.Count - 1; i >= 0; i--)
                if (_all[i].owner == root) { _all[i].cloth.Free(); _all.RemoveAt(i); }
        }

        /// <summary>A round into a crowd body: a hole where it went in.</summary>
        public static void Round(SwingEnemyMesh mesh, Vector3 at, Vector3 dir)
        {
            if (mesh == null || mesh.root == null) return;
            foreach (Piece p in _all) if (p.owner == mesh.root) p.cloth.Cross(at - dir * 0.5f, at + dir * 0.5f, 0.04f);
        }

        /// <summary>A round flying past the player from a to b (m): holes where it crosses his cloth.</summary>
        public static void HisRound(Vector3 a, Vector3 b)
        {
            foreach (Piece p in _all) if (His(p)) p.cloth.Cross(a, b, 0.04f);
        }

        /// <summary>The player was shot at a point: the cloth there is holed.</summary>
        public static void HisWound(Vector3 at)
        {
            foreach (Piece p in _all) if (His(p)) p.cloth.Tear(at, 0.08f);
        }

        /// <summary>A car struck the body: its cloth is thrown with the car's speed.</summary>
        public static void CarHit(SwingEnemyMesh mesh, Vector3 vel, float speed)
        {
            if (mesh == null || mesh.root == null || speed <= 0f) return;
            foreach (Piece p in _all) if (p.owner == mesh.root) p.cloth.Push(vel * 0.6f);
        }

        /// <summary>A blast throws the cloth within its radius outwards and tears it near the middle.</summary>
        public static void Blast(Vector3 at, float radius)
        {
            if (radius <= 0f) return;
            foreach (Piece p in _all)
            {
                Vector3 d = p.cloth.Middle - at;
                float k = 1f - d.magnitude / radius;
                if (k <= 0f) continue;
                p.cloth.Push((d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.up) * 14f * k);
                if (k > 0.6f) p.cloth.Tear(p.cloth.Middle, 0.1f * k);
            }
        }

        /// <summary>Mends every garment on the body under root.</summary>
        public static void Mend(Transform root)
        {
            if (root == null) return;
            foreach (Piece p in _all) if (p.owner != null && (p.owner == root || p.owner.IsChildOf(root))) p.cloth.Mend();
        }

        static Transform _player;
        static bool His(Piece p)
        {
            if (_player == null)
            {
                var m = FindFirstObjectByType<SwingPlayerMotor>();
                if (m != null) _player = m.transform;
            }
            return _player != null && p.owner != null && (p.owner == _player || p.owner.IsChildOf(_player));
        }

        void LateUpdate()
        {
            _clock.Restart();
            _all.RemoveAll(p => { if (p.owner != null && p.bone != null) return false; p.cloth.Free(); return true; });
            Camera cam = Camera.main;
            Vector3 eye = cam != null ? cam.transform.position : Vector3.zero;
            _all.Sort((a, b) => (a.cloth.Middle - eye).sqrMagnitude.CompareTo((b.cloth.Middle - eye).sqrMagnitude));
            int full = 0, detail = 0, sleep = 0;
            float dt = Mathf.Min(Time.deltaTime, 1f / 30f);
            Vector3 wind = Quaternion.Euler(0f, -SwingOcean.Wind, 0f) * Vector3.right * 1.5f;
            foreach (Piece p in _all)
            {
                bool shown = p.owner.gameObject.activeInHierarchy;
                p.cloth.Visible(shown);
                if (!shown) { sleep++; continue; }
                Vector3 top = p.bone.TransformPoint(p.top);
                bool live = FineState == Fine.Live && dt > 0f;
                if (live && p.size >= FullSize && full < FullCount) full++;
                else if (live && p.size < FullSize && p.size >= DetailSize && detail < DetailCount) detail++;
                else live = false;
                p.cloth.Hold(top, p.bone.right);
                if (live) p.cloth.Step(dt, Physics.gravity + wind, 0.02f, 4, 1f, 0f);
                else { sleep++; p.cloth.Lay(top, p.bone.right, -p.bone.up); }
                p.cloth.Show();
            }
            SimNow = full; DetailNow = detail; SleepNow = sleep;
            Ms = (float)_clock.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// A rectangle of cloth: a grid of points moved by Verlet steps and held by links along
        /// and across it, its top row held at the seam. Links can be cut (holes and tears) and
        /// mended. It shows itself as a mesh.
        /// </summary>
        internal sealed class Sheet
        {
            struct Link { public int a, b; public float len; public bool cut; }

            readonly int _w, _h;
            readonly float _width, _length;
            readonly Vector3[] _p, _q;
            readonly Vector3[] _seam;
            readonly List<Link> _links = new List<Link>();
            Mesh _mesh;
            GameObject _go;

            public Sheet(int w, int h, float width, float length)
            {
                _w = Mathf.Max(2, w); _h = Mathf.Max(2, h); _width = width; _length = length;
                _p = new Vector3[_w * _h]; _q = new Vector3[_w * _h]; _seam = new Vector3[_w];
                float dx = width / (_w - 1), dy = length / (_h - 1);
                for (int y = 0; y < _h; y++)
                    for (int x = 0; x < _w; x++)
                    {
                        if (x + 1 < _w) _links.Add(new Link { a = I(x, y), b = I(x + 1, y), len = dx });
                        if (y + 1 < _h) _links.Add(new Link { a = I(x, y), b = I(x, y + 1), len = dy });
                    }
            }

            int I(int x, int y) { return y * _w + x; }

            public int Holes { get { int n = 0; foreach (Link l in _links) if (l.cut) n++; return n; } }
            public Vector3 Middle { get { return _p[I(_w / 2, _h / 2)]; } }
            public int Columns { get { return _w; } }
            public int Rows { get { return _h; } }

            /// <summary>Draws one point a share k of the way to a place.</summary>
            public void Pull(int x, int y, Vector3 at, float k)
            {
                int i = I(x, y);
                if (i >= _w) _p[i] = Vector3.Lerp(_p[i], at, Mathf.Clamp01(k));
            }

            /// <summary>Hangs the cloth straight from top along right, downwards along down.</summary>
            public void Lay(Vector3 top, Vector3 right, Vector3 down)
            {
                for (int y = 0; y < _h; y++)
                    for (int x = 0; x < _w; x++)
                    {
                        Vector3 v = top + right * ((x / (float)(_w - 1) - 0.5f) * _width) + down * (y / (float)(_h - 1) * _length);
                        _p[I(x, y)] = v; _q[I(x, y)] = v;
                    }
                Hold(top, right);
            }

            /// <summary>Where the seam (the top row) is held this frame.</summary>
            public void Hold(Vector3 top, Vector3 right)
            {
                for (int x = 0; x < _w; x++) _seam[x] = top + right * ((x / (float)(_w - 1) - 0.5f) * _width);
            }

            /// <summary>
            /// One step: the points fly on with what speed they keep (less drag), fall with accel,
            /// and the links pull them back to length over the given passes, stiffness (0..1 of the
            /// error per pass) and seam pull (0..1). A link stretched past tear times its length
            /// parts (tear 0 never).
            /// </summary>
            public void Step(float dt, Vector3 accel, float drag, int passes, float stiffness, float tear, float seam = 1f)
            {
                for (int i = _w; i < _p.Length; i++)
                {
                    Vector3 v = (_p[i] - _q[i]) * (1f - drag);
                    _q[i] = _p[i];
                    _p[i] += v + accel * (dt * dt);
                }
                for (int x = 0; x < _w; x++) { _q[x] = _p[x]; _p[x] = Vector3.Lerp(_p[x], _seam[x], Mathf.Clamp01(seam)); }
                for (int pass = 0; pass < passes; pass++)
                    for (int k = 0; k < _links.Count; k++)
                    {
                        Link l = _links[k];
                        if (l.cut) continue;
                        Vector3 d = _p[l.b] - _p[l.a];
                        float m = d.magnitude;
                        if (m < 1e-6f) continue;
                        if (tear > 0f && m > l.len * tear) { l.cut = true; _links[k] = l; continue; }
                        Vector3 fix = d * ((m - l.len) / m * 0.5f * Mathf.Clamp01(stiffness));
                        bool aTop = l.a < _w, bTop = l.b < _w;
                        if (!aTop) _p[l.a] += bTop ? fix * 2f : fix;
                        if (!bTop) _p[l.b] -= aTop ? fix * 2f : fix;
                    }
            }

            /// <summary>Adds a speed (m/s) to every free point.</summary>
            public void Push(Vector3 dv)
            {
                for (int i = _w; i < _p.Length; i++) _q[i] -= dv * (1f / 60f);
            }

            /// <summary>Cuts every link with its middle within radius of at; returns how many.</summary>
            public int Tear(Vector3 at, float radius)
            {
                int n = 0;
                for (int k = 0; k < _links.Count; k++)
                {
                    Link l = _links[k];
                    if (l.cut || ((_p[l.a] + _p[l.b]) * 0.5f - at).sqrMagnitude > radius * radius) continue;
                    l.cut = true; _links[k] = l; n++;
                }
                return n;
            }

            /// <summary>A line from a to b through the cloth: a hole of the radius where it passes closest, if it touches.</summary>
            public int Cross(Vector3 a, Vector3 b, float radius)
            {
                Vector3 ab = b - a;
                float l2 = Mathf.Max(1e-8f, ab.sqrMagnitude), best = float.MaxValue;
                Vector3 at = a;
                foreach (Vector3 p in _p)
                {
                    Vector3 c = a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
                    float d = (p - c).sqrMagnitude;
                    if (d < best) { best = d; at = c; }
                }
                float reach = Mathf.Max(_width / (_w - 1), _length / (_h - 1));
                return best <= reach * reach ? Tear(at, Mathf.Max(radius, reach * 0.6f)) : 0;
            }

            public void Mend()
            {
                for (int k = 0; k < _links.Count; k++) { Link l = _links[k]; l.cut = false; _links[k] = l; }
            }

            /// <summary>Writes the points into the cloth's mesh; a cell with a cut side is left out.</summary>
            public void Show(Color? colour = null)
            {
                if (_mesh == null)
                {
                    _go = new GameObject("~Cloth") { hideFlags = HideFlags.HideInHierarchy };
                    _mesh = new Mesh();
                    _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
                    _go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = colour ?? new Color(0.18f, 0.18f, 0.2f) };
                }
                var cut = new HashSet<long>();
                foreach (Link l in _links) if (l.cut) cut.Add(((long)l.a << 32) | (uint)l.b);
                var tris = new List<int>();
                for (int y = 0; y + 1 < _h; y++)
                    for (int x = 0; x + 1 < _w; x++)
                    {
                        int a = I(x, y), b = I(x + 1, y), c = I(x, y + 1), d = I(x + 1, y + 1);
                        if (cut.Contains(((long)a << 32) | (uint)b) || cut.Contains(((long)a << 32) | (uint)c)
                            || cut.Contains(((long)b << 32) | (uint)d) || cut.Contains(((long)c << 32) | (uint)d)) continue;
                        tris.AddRange(new[] { a, c, b, b, c, d, a, b, c, b, d, c });
                    }
                _mesh.Clear();
                _mesh.vertices = _p;
                _mesh.SetTriangles(tris, 0);
                _mesh.RecalculateNormals();
                _mesh.RecalculateBounds();
            }

            public void Visible(bool on)
            {
                if (_go != null && _go.activeSelf != on) _go.SetActive(on);
            }

            public void Free()
            {
                if (_go != null) Object.Destroy(_go);
                _go = null; _mesh = null;
            }
        }
    }
}
