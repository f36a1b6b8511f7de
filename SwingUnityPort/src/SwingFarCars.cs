using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    // Far cars, drawn as instanced merged parts: one instanced call per
    // merged piece, with the game's own renderers switched off meanwhile.
    // The result is the same car, same materials, same lighting — seen
    // from a draw call instead of a hierarchy.
    //
    // Two rules make it safe.
    //
    // o A mesh is merged only if it is Standard on every slot, readable,
    // all triangles, on the default layer, opaque, and carries no
    // property block.
    //
    // o And while a car is drawn far, everything another script could
    // change is read again and the far version is thrown away if any of
    // it moved: a renderer turned off, a property block set, a mesh
    // swapped, a material swapped, a part moved against its anchor — the
    // game draws instead.
    [DefaultExecutionOrder(31900)]
    public sealed class SwingFarCars : MonoBehaviour
    {
        // How long a car that was touched is left to the game before it
        // may be drawn far again.
        public const float QuietSeconds = 5f;

        private sealed class Part
        {
            public MeshRenderer r;
            public MeshFilter mf;
            public Mesh mesh;
            public Material[] mats;
            public int anchor;
            public int figure;      // 0 body, 1 the player's, 2 the passenger's
            public Matrix4x4 m;     // anchor -> part, rebased onto the anchor
        }

        // The submeshes of a car that share an anchor, a figure, the
        // renderer settings and a material, merged into one mesh.
        private sealed class Piece
        {
            public int anchor;
            public int figure;
            public long key;
            public Material mat;
            public Renderer like;
            public readonly List<(Part p, int bit)> bits = new List<(Part, int)>(32);
        }

        // One drawn thing. 'Src' is the material on the car, 'mat' what is
        // drawn — the same one, or the same one with instancing on, which
        // it has to have to draw at all. 'At' holds the matrices of the
        // cars near enough to cast a shadow (0) and of the rest (1).
        private sealed class Bucket
        {
            public Mesh mesh;
            public Material src;
            public Material mat;
            public long key;
            public RenderParams rp;
            public readonly List<Matrix4x4>[] at = new List<Matrix4x4>[2];
        }

        // One merged mesh. Two pieces that came from the same part — the
        // body of any two of the same car — merge to the same vertices, so
        // they are made once. The signature is everything that went into
        // the vertices (each matrix term rounded to the nearest 1/65536);
        // a hit only counts if the mesh is still there.
        private sealed class Shape
        {
            public ulong sig;
            public Mesh mesh;
            public int users;
        }

        private sealed class Far
        {
            public SwingTraffic.Car car;
            public Transform root;
            public Transform cabin;
            public bool on;
            public bool built;
            public float quietUntil; // not drawn far before this time
            public float seenAt;     // when it was first tracked with this root
            public Transform seat;
            public Transform passenger;
            public bool cabinOn;
            public bool seatOn;
            public bool passengerOn;
            public int cabinKids;

            public readonly List<Part> parts = new List<Part>(256);
            public readonly List<Renderer> away = new List<Renderer>(256); // switched off while far
            public readonly List<Transform> anchors = new List<Transform>(8); // 0 = body, the rest frames that move
            public readonly List<Piece> pieces = new List<Piece>(48);
            public readonly List<(Bucket b, int anchor)> draws = new List<(Bucket, int)>(48);
            public readonly List<Shape> shapes = new List<Shape>(48);
        }

        public static bool On = true;
        public static float FarMetres = 120f;
        public static float NearMetres = 108f;       // hysteresis
        public static float SwapMsPerRender = 1f;    // main-thread cap on turning cars into far cars

        private readonly Dictionary<SwingTraffic.Car, Far> _cars = new Dictionary<SwingTraffic.Car, Far>(256);
        private readonly Dictionary<ulong, Shape> _shapes = new Dictionary<ulong, Shape>(64);
        private readonly Dictionary<Mesh, ulong> _meshSig = new Dictionary<Mesh, ulong>(512);
        private readonly Dictionary<(Mesh, Material, long), Bucket> _buckets = new Dictionary<(Mesh, Material, long), Bucket>(256);
        private readonly List<Bucket> _bucketList = new List<Bucket>(256); // insertion order; the filler runs in it
        private readonly Dictionary<Material, Material> _twins = new Dictionary<Material, Material>(32);
        private readonly List<Far> _onList = new List<Far>(256); // who is drawn right now
        private readonly List<SwingTraffic.Car> _gone = new List<SwingTraffic.Car>(16);
        private readonly List<ulong> _deadShapes = new List<ulong>(16);
        private readonly List<MeshRenderer> _rs = new List<MeshRenderer>(320);
        private readonly List<Material> _mats = new List<Material>(8);
        private readonly Matrix4x4[] _anchorM = new Matrix4x4[16];
        private readonly Dictionary<int, int> _drawnFor = new Dictionary<int, int>(8); // camera -> last frame drawn
        private readonly Plane[] _planes = new Plane[6];
        private readonly Bounds[] _box = new Bounds[2];
        private readonly bool[] _boxAny = new bool[2];
        /// <summary>
        /// The starting value is far enough back that other cameras see a stale decision until the
        /// main camera has decided.
        /// </summary>
        private int _decided = -10;   // the frame the near/far decision was made; every camera shares it
        private int _twinFrame = -1;  // the frame the twins were last copied from their materials
        private int _verifyCar;
        private int _verifyPart;
        private int _twinAt;
        private int _statDraws;       // instanced draws at the last render
        private int _statInst;
        private bool _budgetOn;       // the budget options the decision below was made under
        private bool _budgetInst;
        private float _bias = -1f;
        private float _budgetPx = -1f;
        private float _lines = -1f;

        // FNV-1a, for the mesh and piece signatures.
        private const ulong FnvOff = 14695981039346656037UL;
        private const ulong FnvPrime = 1099511628211UL;

        // At most this many parts are checked each render.
        private const int VerifyPartsPerRender = 200;
        private const float SettleSeconds = 3f;   // a car must be tracked this long
        private const float Reach = 6f;           // outside a cull plane by more than this and it is not drawn
        private const float CarTall = 3.5f;       // tallest point above the wheels; only the shadow reach uses it

        private static SwingFarCars _it;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Spawn()
        {
            // Only one instance is ever spawned.
            if (_it != null) return;
            var go = new GameObject("~SwingFarCars");
            // The object survives scene loads, so the far state carries across them.
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingFarCars>();
        }

        // Control from outside — the tests call these where the game cannot.
        public static void Wake(SwingTraffic.Car car)
        {
            if (_it == null || car == null) return;
            if (_it._cars.TryGetValue(car, out var f)) _it.Back(f, true);
        }

        // A car changed from outside: drawn by the game, rebuilt when next far.
        public static void Changed(SwingTraffic.Car car)
        {
            if (_it == null || car == null) return;
            if (_it._cars.TryGetValue(car, out var f))
            {
                _it.Back(f, false);
                // The car is rebuilt when next far, but without the rest a touched car gets.
                f.built = false;
            }
        }

        public static void Whole()
        {
            if (_it != null) _it.AllBack();
        }

        public static int CarsOn => _it != null ? _it._onList.Count : 0;
        public static int PartsAway
        {
            get
            {
                if (_it == null) return 0;
                int n = 0;
                foreach (var f in _it._onList) n += f.away.Count;
                return n;
            }
        }

        // Stats: draw calls this frame, instances, distinct meshes, twins.
        public static string Stats => _it == null ? "" :
            $"draws {_it._statDraws} · instances {_it._statInst} · pieces' meshes {_it._shapes.Count} · twins {_it._twins.Count}";

        private void OnEnable()
        {
            Camera.onPreCull += PreCull;
        }

        private void OnDisable()
        {
            Camera.onPreCull -= PreCull;
            AllBack();
        }

        private void OnDestroy()
        {
            if (_it == this) _it = null;
            foreach (var s in _shapes.Values) Free(s);
            _shapes.Clear();
            foreach (var kv in _twins)
                if (kv.Value != null && kv.Value != kv.Key) Destroy(kv.Value);
            _twins.Clear();
        }

        // The reach of the sun's shadow: with the elevation (pitch) angle
        // above the horizon and a car tall CarTall above its wheels, the
        // shadow of its top lands CarTall/tan(pitch) from it. Looked up once
        // in a while — lights are not fetched every frame.
        private float ShadowReach()
        {
            if (_sun == null || Time.unscaledTime >= _sunLook)
            {
                _sunLook = Time.unscaledTime + 2f;
                _sun = RenderSettings.sun;
                if (_sun == null || _sun.type != LightType.Directional)
                {
                    _sun = null;
                    float inten = -1f;
                    foreach (var l in FindObjectsByType<Light>(FindObjectsSortMode.None))
                    {
                        if (l != null && l.type == LightType.Directional && l.shadows != LightShadows.None && l.intensity > inten)
                        {
                            inten = l.intensity;
                            _sun = l;
                        }
                    }
                }
            }
            if (_sun == null || !_sun.isActiveAndEnabled || _sun.shadows == LightShadows.None) return 0f;
            // Elevation tangent: tan(pitch) = sin(pitch)/cos(pitch)
            // with sin(pitch) = -transform.forward.y and cos(pitch) = sqrt(1 - sin^2(pitch)).
            var s = -_sun.transform.forward.y;
            // A sun at or below the horizon gives no shadow reach at all.
            if (s <= 0.01f) return 0f;     // sun below the horizon — nothing reaches back
            var tan = s / Mathf.Sqrt(Mathf.Max(1e-6f, 1f - s * s));
            // A low sun would otherwise make the reach unbounded.
            return Mathf.Min(CarTall / tan, 400f);
        }

        private Light _sun;            // the light the shadow reach is measured with
        private float _sunLook;        // unscaled time of the next look

        // Sorts the far cars in view into the near (shadow casting) and far
        // matrix lists of every bucket, and grows the bounds of each.
        private void Fill(Camera cam)
        {
            for (int i = 0; i < _bucketList.Count; i++)
            {
                var fl = _bucketList[i].at;
                if (fl[0] != null) fl[0].Clear();
                if (fl[1] != null) fl[1].Clear();
            }
            _boxAny[0] = _boxAny[1] = false;
            // Once a frame the twins take their materials' properties again:
            // emissive ones every frame, the others one in sixteen in turn.
            if (_twinFrame != Time.frameCount)
            {
                _twinFrame = Time.frameCount;
                int ti = 0;
                foreach (var kv in _twins)
                {
                    if (kv.Key != null && kv.Value != null && kv.Value != kv.Key
                        && (kv.Key.IsKeywordEnabled("_EMISSION") || (ti - _twinAt) % 16 == 0))
                    {
                        // Each twin is refreshed from its source so that changes the game makes to
                        // the source show when drawn far. Emissive ones are refreshed every frame,
                        // and every other twin once in sixteen frames as _twinAt moves on.
                        kv.Value.CopyPropertiesFromMaterial(kv.Key);
                        // Copying the properties can turn instancing back off, so it is set again
                        // after each copy.
                        kv.Value.enableInstancing = true;
                    }
                    ti++;
                }
                _twinAt++;
            }
            GeometryUtility.CalculateFrustumPlanes(cam, _planes);
            var cam0 = cam.transform.position;
            var reach = ShadowReach();
            // Cars within the shadow distance plus the reach may cast a
            // shadow into view.
            float shadowMaxSq = QualitySettings.shadowDistance + reach + 6f;
            // The limit is squared once here so cars can be compared by squared distance, with no
            // square root per car.
            shadowMaxSq *= shadowMaxSq;
            for (int i = 0; i < _onList.Count; i++)
            {
                var f = _onList[i];
                if (f.root == null) continue;
                var wp = f.root.position;
                bool near = (wp - cam0).sqrMagnitude < shadowMaxSq;
                float rad = Reach + (near ? reach : 0f);
                bool draws = true;
                // A car is culled only when its root lies more than the radius outside any one of
                // the six planes. Near cars get the shadow reach added, so a shadow falling into
                // view is still drawn.
                for (int k = 0; k < 6 && draws; k++) draws = _planes[k].GetDistanceToPoint(wp) >= -rad;
                if (!draws) continue;
                int j = near ? 0 : 1;
                // Each car adds a fixed 12 m box around its root to the bounds of its list. A
                // piece is assumed to fit in that box.
                var bb = new Bounds(wp, new Vector3(12f, 12f, 12f));
                if (_boxAny[j]) _box[j].Encapsulate(bb); else { _box[j] = bb; _boxAny[j] = true; }

                // A piece's matrix is its anchor's; computed once per car
                // and handed to every bucket the car draws in.
                int na = Mathf.Min(f.anchors.Count, _anchorM.Length);
                for (int k = 0; k < na; k++)
                {
                    var a = f.anchors[k];
                    // A destroyed anchor gives a zero matrix, which collapses the instance to
                    // nothing rather than drawing it in the wrong place.
                    _anchorM[k] = (a != null) ? a.localToWorldMatrix : Matrix4x4.zero;
                }
                for (int k = 0; k < f.draws.Count; k++)
                {
                    var d = f.draws[k];
                    var l = d.b.at[j];
                    if (l == null) d.b.at[j] = l = new List<Matrix4x4>(32);
                    l.Add(_anchorM[d.anchor]);
                }
            }
        }

        // One instanced draw per bucket and list, once per camera and frame.
        private void Draw(Camera cam)
        {
            if (_onList.Count == 0) return;
            int id = cam.GetInstanceID();
            // A camera can pre-cull more than once in a frame, and the instances are drawn only
            // the first time.
            if (_drawnFor.TryGetValue(id, out var last) && last == Time.frameCount) return;
            _drawnFor[id] = Time.frameCount;
            Fill(cam);
            _statDraws = _statInst = 0;
            for (int i = 0; i < _bucketList.Count; i++)
            {
                var b = _bucketList[i];
                if (b.mesh == null || b.src == null) continue;
                // A twin is forced even when the source already has instancing on. This keeps the
                // drawn material apart from the game's own.
                if (b.mat == null || !b.mat.enableInstancing) b.mat = Twin(b.src, true);
                for (int j = 0; j < 2; j++)
                {
                    var l = b.at[j];
                    if (l == null || l.Count == 0) continue;
                    var rp = b.rp;
                    rp.material = b.mat;
                    rp.camera = cam;
                    rp.worldBounds = _box[j];
                    // Cars in the far list are beyond shadow reach and are drawn with shadows off;
                    // their shadow-only pieces are not drawn at all.
                    if (j == 1)
                    {
                        if (rp.shadowCastingMode == ShadowCastingMode.ShadowsOnly) continue;
                        rp.shadowCastingMode = ShadowCastingMode.Off;
                    }
                    Graphics.RenderMeshInstanced(rp, b.mesh, 0, l);
                    _statDraws++;
                    _statInst += l.Count;
                }
            }
        }

        // The material that is drawn. The game's own material is never
        // touched — a material without instancing gets an instanced twin.
        private Material Twin(Material m, bool always = false)
        {
            if (m == null) return null;
            // Without 'always', a material that already has instancing on is drawn as it is.
            if (m.enableInstancing && !always) return m;
            Material t;
            if (_twins.TryGetValue(m, out t) && t != null) return t;
            t = new Material(m) {name = m.name + " (far, instanced)", enableInstancing = true, hideFlags = HideFlags.DontSave};
            _twins[m] = t;
            return t;
        }

        private Bucket BucketOf(Mesh mesh, Material src, long key, Renderer like)
        {
            var k = (mesh, src, key);
            if (_buckets.TryGetValue(k, out var b)) return b;
            var mat = Twin(src);
            b = new Bucket { mesh = mesh, src = src, mat = mat, key = key };
            b.rp = new RenderParams(mat)
            {
                layer = like.gameObject.layer,
                shadowCastingMode = like.shadowCastingMode,
                receiveShadows = like.receiveShadows,
                lightProbeUsage = like.lightProbeUsage,
                reflectionProbeUsage = like.reflectionProbeUsage,
                motionVectorMode = like.motionVectorGenerationMode,
                renderingLayerMask = like.renderingLayerMask,
                rendererPriority = like.rendererPriority,
            };
            _buckets[k] = b;
            _bucketList.Add(b);
            return b;
        }

        // A fresh record for a car, or for one whose root changed.
        private Far Track(SwingTraffic.Car c, Far old)
        {
            if (old != null) { Back(old, false); Release(old); }
            // The settle clock starts here, so a new or re-rooted car waits SettleSeconds before
            // going far.
            var f = new Far { car = c, root = c.root, seenAt = Time.unscaledTime };
            f.cabin = c.root.Find("driverFidelityRoot/driverFidelityVisual/driverCabin");
            _cars[c] = f;
            return f;
        }

        // Only plain cars, settled, not resting after a change, with a
        // cabin, and not the one the player drives.
        private bool Eligible(Far f, float now)
        {
            var c = f.car;
            if (c.loose || c.truck != null || c.cruiser != null || c.jet != null || c.boat != null) return false;
            if (now < f.quietUntil || now - f.seenAt < SettleSeconds) return false;
            if (f.cabin is null)
            {
                f.cabin = c.root.Find("driverFidelityRoot/driverFidelityVisual/driverCabin");
                if (f.cabin is null) return false;
            }
            if (SwingDriver.Active && SwingDriver.Instance != null && SwingDriver.Instance.Car == c) return false;
            return true;
        }

        // Whether the cabin and the seats are as they were when the car
        // was built.
        private bool SeatsAsCopied(Far f)
        {
            if (f.cabin == null || f.cabin.gameObject.activeSelf != f.cabinOn
                || f.cabin.childCount != f.cabinKids) return false;
            if ((f.seat != null && f.seat.gameObject.activeSelf) != f.seatOn) return false;
            return (f.passenger != null && f.passenger.gameObject.activeSelf) == f.passengerOn;
        }

        // Turns a car far: rebuilt if anything it was built from changed,
        // then its own renderers are forced off while the merged pieces
        // are drawn.
        private void In(Far f)
        {
            if (f.built &&
                (!SeatsAsCopied(f) || !CheckAll(f))) f.built = false;
            if (!f.built && !Build(f))
            {
                // A car that cannot be built rests for QuietSeconds so it is not tried again every
                // render.
                f.quietUntil = Time.unscaledTime + QuietSeconds;
                return; // the game draws it itself, as it always did
            }
            for (int i = 0; i < f.away.Count; i++)
            {
                var r = f.away[i];
                if (r != null) r.forceRenderingOff = true;
            }
            f.on = true;
            _onList.Add(f);
        }

        // Puts the game back to drawing its own car. A touched car also
        // rests for QuietSeconds and is rebuilt when next far.
        private void Back(Far f, bool touched)
        {
            if (touched)
            {
                f.quietUntil = Time.unscaledTime + QuietSeconds;
                f.built = false;
                // A changed part may be a changed mesh; its signature is read again.
                for (int i = 0; i < f.parts.Count; i++) if ((object)f.parts[i].mesh != null) _meshSig.Remove(f.parts[i].mesh);
            }
            if (!f.on) return;
            f.on = false;
            _onList.Remove(f);
            for (int i = 0; i < f.away.Count; i++)
            {
                var r = f.away[i];
                if (r != null) r.forceRenderingOff = false;
            }
        }

        // Hands every far car back to the game's own renderers.
        private void AllBack()
        {
            // Back removes each car from _onList, so the loop runs from the end.
            for (int i = _onList.Count - 1; i >= 0; i--) Back(_onList[i], false);
            _onList.Clear();
        }

        // Forgets cars that are gone or whose root changed, and, once there
        // are many, the merged meshes no car uses.
        private void Prune()
        {
            _gone.Clear();
            foreach (var kv in _cars)
            {
                var c = kv.Key;
                // The root is compared by reference, so a car that got a new root is forgotten and
                // tracked again.
                if (c == null || c.root == null || (object)kv.Value.root != c.root) _gone.Add(c);
            }
            for (int i = 0; i < _gone.Count; i++)
            {
                var f = _cars[_gone[i]];
                Back(f, false); Release(f);
                _cars.Remove(_gone[i]);
            }
            _gone.Clear();
            // Unused merged meshes are kept until there are more than 512, so a car coming back
            // far reuses its meshes.
            if (_shapes.Count > 512)
            {
                _deadShapes.Clear();
                foreach (var kv in _shapes)
                    if (kv.Value.users <= 0) _deadShapes.Add(kv.Key);
                for (int i = 0; i < _deadShapes.Count; i++) { Free(_shapes[_deadShapes[i]]); _shapes.Remove(_deadShapes[i]); }
            }
        }

        // ---------------------------------------------------------------------
        // Everything the draw is allowed to go wrong in. The game's own
        // renderer is only ever switched off, so every bail leaves the car
        // exactly as it was.

        void PreCull(Camera cam)
        {
            if (cam == null) return;
            var main = Camera.main;
            if ((object)cam != main)
            {
                // Another camera draws what the main camera decided; if that
                // decision is stale, every car goes back instead.
                if (_onList.Count == 0) return;
                // A decision more than one frame old may leave cars hidden that the main camera
                // would no longer draw far. So a late camera hands every car back rather than draw
                // them.
                if (Time.frameCount - _decided > 1) { AllBack(); return; }
                // Only cameras that see the default layer, and only game,
                // scene view and reflection cameras.
                if ((cam.cullingMask & 1) != 0 &&
                    (cam.cameraType == CameraType.Game
                    || cam.cameraType == CameraType.SceneView
                    || cam.cameraType == CameraType.Reflection)) Draw(cam);
                return;
            }

            // Nothing is drawn far from an orthographic camera, while the
            // system is off, or during a replay, the director or the quiet mode.
            if (cam.orthographic || Standed())
            {
                if (_onList.Count > 0) AllBack();
                return;
            }
            var traffic = SwingTraffic.Instance;
            if (traffic == null) { if (_onList.Count > 0) AllBack(); return; }
            Globals(cam);
            // The field of view is clamped so the tangent stays finite and positive.
            var tan = Mathf.Tan(Mathf.Clamp(cam.fieldOfView, 1f, 179f) * 0.5f * Mathf.Deg2Rad);
            var cam0 = cam.transform.position;
            var now = Time.unscaledTime;

            var cars = traffic.Cars;
            var sw0 = Stopwatch.GetTimestamp();
            long budget = (long)(Stopwatch.Frequency * (SwapMsPerRender / 1000.0));
            bool did = true; // cars are turned far until the time budget runs out; the rest ride the next
            for (int i = 0; i < cars.Count; i++)
            {
                var c = cars[i];
                if (c == null || c.root == null) continue;
                Far f;
                // The comparison is by reference, so a root that was replaced is found even where
                // Unity's null check would say otherwise.
                if (!_cars.TryGetValue(c, out f) || (object)f.root != c.root) f = Track(c, f);
                // The distance is scaled by the tangent of half the field of view, so zooming in
                // brings cars nearer. At a 60 degree field of view the tangent is 0.577, so a car
                // 200 m away counts as about 115 m. That is under FarMetres, so the car stays with
                // the game.
                var dist = Vector3.Distance(cam0, c.root.position) * tan;
                // A car already far goes back only once it is under NearMetres, and turns far only
                // once it is over FarMetres. The 12 m between the two keeps a car at the edge from
                // flipping every frame.
                bool want = f.on ? dist > NearMetres : dist > FarMetres;
                if (want && Eligible(f, now))
                {
                    if (!f.on && did)
                    {
                        In(f);
                        // The budget is read only after a car has been turned far, so every render
                        // turns at least one car. Once the budget is spent, the cars still wanting
                        // to go far wait for a later render.
                        did = Stopwatch.GetTimestamp() - sw0 < budget;
                    }
                }
                else
                {
                    if (f.on) Back(f, false);
                }
            }
            // The prune runs once in a frame, on frames that are a multiple of 30, however many
            // times the main camera pre-culls in that frame.
            if (_decided != Time.frameCount && Time.frameCount % 30 == 0) Prune();
            _decided = Time.frameCount;
            Verify(VerifyPartsPerRender);
            Draw(cam);
        }

        // The settings a build depends on; a change sends every car back
        // and rebuilds it when next far.
        private void Globals(Camera cam)
        {
            bool bud = SwingRenderBudget.On && SwingRenderBudget.Pixels > 0f;
            bool inst = SwingRenderBudget.Instancing;
            float bias = QualitySettings.lodBias;
            // At least 1080 lines are assumed. Taller screens or cameras count as a change.
            float lines = Mathf.Max(1080f, Screen.height, cam.pixelHeight);
            if (bud == _budgetOn && inst == _budgetInst
                && Mathf.Approximately(bias, _bias)
                && Mathf.Approximately(SwingRenderBudget.Pixels, _budgetPx)
                && Mathf.Approximately(lines, _lines)) return;
            _budgetOn = bud; _budgetInst = inst;
            _bias = bias; _budgetPx = SwingRenderBudget.Pixels; _lines = lines;
            AllBack();
            foreach (var f in _cars.Values) f.built = false;
        }

        private static bool Standed()
        {
            return !On || SwingReplay.Replaying || SwingDirector.On || SwingArmyQuiet.IsOff;
        }

        // Checks a budget of parts each render, going round the far cars;
        // a car with a changed part goes back to the game.
        private void Verify(int budget)
        {
            // The step cap keeps the loop finite when every car is skipped over with an empty part
            // list.
            for (int step = 0; budget > 0 && _onList.Count > 0 && step < 64; step++)
            {
                if (_verifyCar >= _onList.Count) { _verifyCar = 0; _verifyPart = 0; }
                var f = _onList[_verifyCar];
                if (_verifyPart >= f.parts.Count) { _verifyPart = 0; _verifyCar++; continue; }
                int end = Mathf.Min(f.parts.Count, _verifyPart + budget);
                bool ok = true;
                for (int i = _verifyPart; i < end; i++) if (!Check(f, f.parts[i])) { ok = false; break; }
                budget -= end - _verifyPart; _verifyPart = end;
                if (!ok)
                {
                    // Back removes this car from _onList, so the same index now holds the next
                    // car. Only the part position has to start over.
                    Back(f, true);
                    _verifyPart = 0;
                }
            }
        }

        // Every part of a car.
        private bool CheckAll(Far f)
        {
            for (int i = 0; i < f.parts.Count; i++) if (!Check(f, f.parts[i])) return false;
            return true;
        }

        // Whether a part is still as it was merged: on, without a property
        // block, the same mesh and materials, and where its anchor says.
        private bool Check(Far f, Part p)
        {
            var r = p.r;
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy || r.HasPropertyBlock()) return false;
            if (p.mf == null || (object)p.mf.sharedMesh != p.mesh) return false;
            if (p.mats.Length == 1)
            {
                if ((object)r.sharedMaterial != p.mats[0]) return false;
            }
            else
            {
                r.GetSharedMaterials(_mats);
                if (_mats.Count != p.mats.Length) return false;
                for (int i = 0; i < _mats.Count; i++) if ((object)_mats[i] != p.mats[i]) return false;
            }
            var a = f.anchors[p.anchor];
            if (a == null) return false;
            var now = a.localToWorldMatrix * p.m;
            var live = r.localToWorldMatrix;
            for (int i = 0; i < 16; i++)
            {
                // Terms 12 to 14 of the column-major matrix are the translation and may drift by 2
                // mm. The rotation and scale terms may drift by only 0.0002. Anything beyond
                // either limit counts as a moved part.
                float tol = i >= 12 && i < 15 ? 0.002f : 0.0002f;
                if (Mathf.Abs(now[i] - live[i]) > tol) return false;
            }
            return true;
        }

        // --- which parts are allowed in ------------------------------------

        // Standard, opaque materials only.
        private static bool Plain(Material m)
        {
            // Queues from 2450 up are alpha tested or transparent and are never merged.
            if (m == null || m.renderQueue >= 2450) return false; // see-through / alpha tested
            var s = m.shader;
            return s != null && s.name == "Standard";
        }

        private static bool IsSpin(Transform t)
        {
            return t.name == "spin" && t.parent != null &&
                (t.parent.name == "wheelFront" || t.parent.name == "wheelRear");
        }

        private static bool Frame(Transform t)
        {
            if (IsSpin(t)) return true;
            var n = t.name;
            return n == "driverControls" || n == "seatedPlayerCharacter" || n == "seatedPassengerCharacter";
        }

        // 0 body, 1 the player's character, 2 the passenger's, 3 any other
        // seated figure.
        private int FigureOf(Transform t, Far f)
        {
            for (var c = t; c != null && c != f.root; c = c.parent)
            {
                // Checked before the "seated" prefix, so the player and passenger get 1 and 2, and
                // any other seated figure gets 3.
                if ((object)c == f.seat) return 1;
                if ((object)c == f.passenger) return 2;
                // The match is on the start of the name, compared ordinally.
                if (c.name.StartsWith("seated", StringComparison.Ordinal)) return 3;
            }
            return 0;
        }

        // --- building -------------------------------------------------------

        // The record everything else reads from: what it is, what it hangs
        // from, and the matrix that carries one into the other.
        private bool Build(Far f)
        {
            Release(f);
            f.parts.Clear(); f.away.Clear(); f.anchors.Clear(); f.pieces.Clear(); f.draws.Clear();
            var fid = f.root.Find("driverFidelityRoot");
            var body = fid != null ? fid.Find("driverFidelityVisual/driverExterior") : null;
            if (fid == null || body == null || f.cabin == null) return false;
            f.anchors.Add(body);
            f.seat = f.cabin.Find("seatedPlayerCharacter");
            f.passenger = f.cabin.Find("seatedPassengerCharacter");
            f.cabinOn = f.cabin.gameObject.activeSelf;
            f.seatOn = f.seat != null && f.seat.gameObject.activeSelf;
            f.passengerOn = f.passenger != null && f.passenger.gameObject.activeSelf;
            f.cabinKids = f.cabin.childCount;

            fid.GetComponentsInChildren(false, _rs);
            for (int i = 0; i < _rs.Count; i++)
            {
                var r = _rs[i];
                // Only the default layer is merged. Non-default cameras draw only if they see
                // layer 0.
                if (r == null || !r.enabled || r.forceRenderingOff || r.HasPropertyBlock() || r.gameObject.layer != 0) continue;
                var mf = r.GetComponent<MeshFilter>();
                var mesh = mf != null ? mf.sharedMesh : null;
                if (mesh == null || !mesh.isReadable) continue;
                r.GetSharedMaterials(_mats);
                // More materials than submeshes cannot all be matched to a submesh, so such a
                // renderer is left alone.
                if (_mats.Count == 0 || _mats.Count > mesh.subMeshCount) continue;
                var plain = true;
                for (int m = 0; m < _mats.Count && plain; m++) plain = Plain(_mats[m]);
                if (!plain) continue;
                bool ordinary = true;
                for (int s = 0; s < mesh.subMeshCount && ordinary; s++)
                    ordinary = mesh.GetTopology(s) == MeshTopology.Triangles;
                if (!ordinary) continue;
                // A LOD mesh too small to be seen at this distance: switched
                // off while far, not merged.
                if (Speck(r)) { f.away.Add(r); continue; }

                int anchor = 0;
                for (var t = r.transform.parent; t != null && t != f.root; t = t.parent)
                {
                    if (!Frame(t)) continue;
                    // The nearest frame above the renderer is its anchor. Parts with no frame on
                    // the way to the root hang from the body, index 0.
                    anchor = f.anchors.IndexOf(t);
                    if (anchor < 0) { anchor = f.anchors.Count; f.anchors.Add(t); }
                    break;
                }
                // A part whose anchor index has no slot in _anchorM is left to the game.
                if (anchor >= _anchorM.Length) continue;
                var p = new Part { r = r, mf = mf, mesh = mesh, mats = _mats.ToArray(), anchor = anchor,
                                   figure = FigureOf(r.transform,f), m = Rel(f.anchors[anchor], r.transform) };
                f.parts.Add(p);
                f.away.Add(r);
            }
            _rs.Clear();
            if (f.parts.Count == 0) { f.away.Clear(); return false; }

            // Every part's submeshes are grouped into pieces by anchor,
            // figure, renderer settings and material.
            for (int i = 0; i < f.parts.Count; i++)
            {
                var p = f.parts[i];
                long key = Settings(p.r);
                for (int s = 0; s < p.mats.Length; s++)
                {
                    Piece piece = null;
                    for (int j = 0; j < f.pieces.Count; j++)
                        if (f.pieces[j].anchor == p.anchor && f.pieces[j].figure == p.figure
                            && f.pieces[j].key == key && (object)f.pieces[j].mat == p.mats[s]) { piece = f.pieces[j]; break; }
                    if (piece == null) { piece = new Piece { anchor = p.anchor, figure = p.figure, key = key, mat = p.mats[s], like = p.r }; f.pieces.Add(piece); }
                    piece.bits.Add((p, s));
                }
            }
            for (int i = 0; i < f.pieces.Count; i++)
            {
                var pc = f.pieces[i];
                ulong sig = Signature(pc);
                // A cached signature whose mesh was destroyed is merged again under the same
                // signature.
                if (!_shapes.TryGetValue(sig, out var sh) || sh.mesh == null)
                {
                    // A piece already merged for another car is shared.
                    sh = new Shape { sig = sig, mesh = Merge(pc) };
                    _shapes[sig] = sh;
                }
                sh.users++;
                f.shapes.Add(sh);
                f.draws.Add((BucketOf(sh.mesh, pc.mat, pc.key, pc.like), pc.anchor));
            }
            f.built = true;
            return true;
        }

        // Lets go of the merged meshes a car used.
        private void Release(Far f)
        {
            for (int i = 0; i < f.shapes.Count; i++) f.shapes[i].users--;
            f.shapes.Clear();
        }

        private void Free(Shape s)
        {
            if (s.mesh == null) return;
            for (int b = _bucketList.Count - 1; b >= 0; b--)
                if ((object)_bucketList[b].mesh == s.mesh) { var bb = _bucketList[b]; _buckets.Remove((bb.mesh, bb.src, bb.key)); _bucketList.RemoveAt(b); }
            Destroy(s.mesh); s.mesh = null;
        }

        // Whether a renderer is a LOD level its group would already have
        // culled inside NearMetres. Anything this cannot make sense of is
        // kept as a part.
        private bool Speck(Renderer r)
        {
            // Without the render budget, LOD levels are never hidden here and are merged like any
            // other part.
            if (!_budgetOn) return false;
            var p = r.transform.parent;
            var lod = p != null ? p.GetComponent<LODGroup>() : null;
            if (lod == null || !lod.enabled) return false;
            var lods = lod.GetLODs();
            int at = -1;
            for (int i = 0; i < lods.Length; i++) foreach (var x in lods[i].renderers) if ((object)x == r) { at = i; break; }
            if (at < 0) return false;   // not one of the group's own meshes
            var th = lods[at].screenRelativeTransitionHeight;
            if (th <= 0f) return false;
            var s = p.lossyScale;
            var scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            // The distance the level is culled at, with a 5 m margin.
            return lod.size * scale * Mathf.Max(0.01f, _bias) / (2f * th) + 5f < NearMetres;
        }

        // --- comparisons ----------------------------------------------------

        // The local matrices from the part up to the anchor.
        private static Matrix4x4 Chain(Transform anchor, Transform part)
        {
            var m = Matrix4x4.identity;
            for (var t = part; t != null && t != anchor; t = t.parent)
                m = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale) * m;
            return m;
        }

        // Anchor -> part; through their common ancestor when the part does
        // not hang from the anchor.
        private static Matrix4x4 Rel(Transform anchor, Transform part)
        {
            for (var t = part.parent; t != null; t = t.parent) if (t == anchor) return Chain(anchor, part);
            var ca = anchor.parent;
            for (; ca != null; ca = ca.parent)
            {
                bool common = false;
                for (var t = part; t != null; t = t.parent) if (t == ca) { common = true; break; }
                if (common) break;
            }
            // The anchor and the part are each chained up to their first common ancestor. The
            // first chain is then undone.
            return Chain(ca, anchor).inverse * Chain(ca, part);
        }

        private static long Settings(Renderer r)
        {
            // The renderer settings are packed field by field, each multiplied by a width wide
            // enough for the field before it: a shadow mode of 1 with shadows received starts as
            // 1*2+1 = 3. The probe anchor's id and the rendering layer mask are then folded in
            // through the 1000003 multiplier. Equal settings always give an equal key, so pieces
            // and buckets only share a key when every one of these matches.
            return ((((((((((int)r.shadowCastingMode * 2L + (r.receiveShadows ? 1 : 0)) * 8 + (int)r.lightProbeUsage) * 8
                + (int)r.reflectionProbeUsage) * 4 + (int)r.motionVectorGenerationMode) * 2 + (r.allowOcclusionWhenDynamic ? 1 : 0)) * 2
                + (r.staticShadowCaster ? 1 : 0)) * 64 + (r.rendererPriority & 63)) * 32 + r.gameObject.layer) * 1000003L
                + (r.probeAnchor != null ? r.probeAnchor.GetInstanceID() : 0)) * 1000003L + r.renderingLayerMask;
        }

        private static ulong Mix(ulong h, ulong v)
        {
            // fold all eight bytes of the value, one at a time.
            for (int k = 0; k < 8; k++) { h ^= (v >> (k * 8)) & 0xffUL; h *= FnvPrime; }
            return h;
        }
        /// <summary>
        /// The float's raw bits are hashed, so 0 and -0 give different signatures.
        /// </summary>
        private static ulong Mix(ulong h, float v) { return Mix(h, (ulong)BitConverter.SingleToInt32Bits(v)&0xffffffffUL); }

        // What is in a piece's merged mesh, value by value.
        private ulong Signature(Piece pc)
        {
            ulong h = FnvOff;
            // Mixing in the count keeps pieces with different numbers of bits apart even when
            // their contents run on alike.
            h = Mix(h, (ulong)pc.bits.Count);
            for (int i = 0; i < pc.bits.Count; i++)
            {
                var (p, s) = pc.bits[i];
                h = Mix(h, MeshSig(p.mesh));
                h = Mix(h, (ulong)s);
                // Each matrix term is rounded to 1/65536 before hashing. 0.5 becomes 32768, and
                // drift below half a step leaves the signature as it was.
                for (int k = 0; k < 16; k++) h = Mix(h, (ulong)(long)Math.Round(p.m[k] * 65536.0));
            }
            return h;
        }

        // Positions, normals, the first UVs and the face lists, the streams
        // the merge reads — read once per mesh.
        private ulong MeshSig(Mesh m)
        {
            if (_meshSig.TryGetValue(m, out var h)) return h;
            // Once the cache is past 4096 entries, the entries of destroyed meshes are dropped.
            // Live ones stay.
            if (_meshSig.Count > 4096) { var gone = new List<Mesh>(); foreach (var kv in _meshSig) if (kv.Key == null) gone.Add(kv.Key); foreach (var g in gone) _meshSig.Remove(g); }
            h = FnvOff;
            var v = new List<Vector3>(m.vertexCount);
            m.GetVertices(v); h = Mix(h, (ulong)v.Count);
            for (int i = 0; i < v.Count; i++) { h = Mix(h, v[i].x); h = Mix(h, v[i].y); h = Mix(h, v[i].z); }
            m.GetNormals(v);
            for (int i = 0; i < v.Count; i++) { h = Mix(h, v[i].x); h = Mix(h, v[i].y); h = Mix(h, v[i].z); }
            var uv = new List<Vector2>(m.vertexCount); m.GetUVs(0, uv);
            for (int i = 0; i < uv.Count; i++) { h = Mix(h, uv[i].x); h = Mix(h, uv[i].y); }
            var ix = new List<int>();
            h = Mix(h, (ulong)m.subMeshCount);
            for (int s = 0; s < m.subMeshCount; s++) { m.GetTriangles(ix, s); h = Mix(h, (ulong)ix.Count); for (int i = 0; i < ix.Count; i++) h = Mix(h, (ulong)ix[i]); }
            _meshSig[m] = h;
            return h;
        }

        // --- merging --------------------------------------------------------

        // One mesh out of a piece's submeshes, each carried into the
        // anchor's space by its part's matrix; mirrored parts have their
        // triangles turned round.
        private static Mesh Merge(Piece pc)
        {
            var pos = new List<Vector3>(1024);
            var nor = new List<Vector3>(1024);
            var tan = new List<Vector4>(1024);
            var uvs = new List<Vector2>(1024);
            var idx = new List<int>(2048);
            var scrP = new List<Vector3>(256);
            var scrN = new List<Vector3>(256);
            var scrT = new List<Vector4>(256);
            var scrU = new List<Vector2>(256);
            var scrI = new List<int>(512);

            bool wantTan = false;
            foreach (var (p, _) in pc.bits) if (p.mesh.HasVertexAttribute(VertexAttribute.Tangent)) { wantTan = true; break; }

            foreach (var (p, bit) in pc.bits)
            {
                var m = p.mesh;
                int baseV = pos.Count;
                m.GetVertices(scrP); m.GetNormals(scrN); m.GetUVs(0, scrU);
                if (wantTan) m.GetTangents(scrT);
                var mm = p.m;
                // Normals take the inverse transpose so they stay perpendicular under non-uniform
                // scale.
                var mmN = p.m.inverse.transpose;
                // A negative determinant means the matrix mirrors the part. Winding and tangent
                // sign then have to be turned round, or faces would point inward.
                bool flip = mm.determinant < 0f;
                for (int v = 0; v < scrP.Count; v++)
                {
                    pos.Add(mm.MultiplyPoint3x4(scrP[v]));
                    // A mesh without normals gets up, and one without UVs gets zero below. The
                    // streams then keep the same length as the positions.
                    nor.Add(v < scrN.Count ? mmN.MultiplyVector(scrN[v]).normalized : Vector3.up);
                    uvs.Add(v < scrU.Count ? scrU[v] : Vector2.zero);
                    if (wantTan)
                    {
                        if (v < scrT.Count)
                        {
                            var t = mm.MultiplyVector(new Vector3(scrT[v].x, scrT[v].y, scrT[v].z)).normalized;
                            // The tangent's w gives the bitangent's direction, and mirroring
                            // reverses it.
                            tan.Add(new Vector4(t.x, t.y, t.z, flip ? -scrT[v].w : scrT[v].w));
                        }
                        else tan.Add(new Vector4(1f, 0f, 0f, 1f));
                    }
                }
                m.GetTriangles(scrI, bit);
                if (!flip) { for (int i = 0; i < scrI.Count; i++) idx.Add(scrI[i] + baseV); }
                else { for (int i = 0; i < scrI.Count; i += 3) { idx.Add(scrI[i] + baseV); idx.Add(scrI[i + 2] + baseV); idx.Add(scrI[i + 1] + baseV); } }
            }

            var mesh = new Mesh { name = "farCar piece", hideFlags = HideFlags.DontSave };
            // Past 65535 vertices, 16-bit indices can no longer address every vertex.
            if (pos.Count > 65535) mesh.indexFormat = IndexFormat.UInt32; // a large piece needs 32-bit indices
            mesh.SetVertices(pos); mesh.SetNormals(nor); mesh.SetUVs(0, uvs);
            if (wantTan) mesh.SetTangents(tan);
            // The indices are set without computing bounds, and RecalculateBounds runs once
            // afterwards.
            mesh.SetTriangles(idx, 0, false);
            mesh.RecalculateBounds();
            // The CPU copy is released, so the merged mesh is not readable afterwards. Merged
            // meshes are never used as merge sources.
            mesh.UploadMeshData(true);
            return mesh;
        }
    }
}
