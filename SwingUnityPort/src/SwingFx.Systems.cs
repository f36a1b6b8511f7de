/*
 * Builds and sizes the effect particle systems, materials and procedural meshes and textures, and
 * decides how many particles a burst may spawn. Share scales a group's stock by distance from the
 * eye, remaining room under the live budget, and Fid; Count turns that share into a whole number
 * with a random carry of the fraction. Make registers every system in _systems, which is the list
 * that Recap, Clear and ClearAll walk, so a system built any other way escapes both recapping and
 * clearing. The material builders look their shaders up once, through Shaders, and hand back a
 * shared fallback material when a shader is absent. Textures and meshes in Tex are built lazily on
 * first read and then cached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Swing.UnityPort
{
    public sealed partial class SwingFx : MonoBehaviour
    {
        /// <summary>
        /// Pairs with Tock: keep the returned timestamp and pass it back to Tock when the timed
        /// work ends.
        /// </summary>
        private static long Tick() => Stopwatch.GetTimestamp();
        private static void Tock(long t0)
        {
            // Converts elapsed stopwatch ticks to milliseconds and adds them to _ownAcc; when _it
            // is null the time is dropped.
            if (_it != null) _it._ownAcc += (Stopwatch.GetTimestamp() - t0) * 1000f / Stopwatch.Frequency;
        }

        /// <summary>
        /// Returns 0 while no eye position is known, so in that case Share treats every point as
        /// right at the eye, with full falloff.
        /// </summary>
        public static float FromEye(Vector3 at) => _eyeKnown ? Vector3.Distance(at, _eye) : 0f;

        /// <summary>1 until the live count passes 60% of the budget, then falling to 0 at the budget</summary>
        private static float Room => BudgetNow > 0 ? Mathf.Clamp01((1f - (float)LiveCount / BudgetNow) / 0.4f) : 0f;

        /// <summary>How much of a group's full stock should be alive at this point. Full out to a third of the range, a quarter by the far edge. One sample for the whole burst</summary>
        public static float Share(Group g, Vector3 at)
        {
            // A group that is not live gets nothing, whatever the distance.
            if (!Live(g)) return 0f;
            var d = FromEye(at);
            var r = RangeNow;
            if (d > r) return 0f;
            // Example with range 300 and distance 200: InverseLerp(99, 300, 200) is about 0.50, so
            // the falloff is about 0.62. Within 99 it stays at 1.
            var falloff = Mathf.Lerp(1f, 0.25f, Mathf.InverseLerp(r * 0.33f, r, d));
            // The group's amount, the distance falloff, Room and Fid multiply together, so any one
            // of them at 0 stops the spawn.
            return _amount[(int)g] * falloff * Room * Fid;
        }

        /// <summary>A whole burst resolved once: 3.5 becomes three or four fifty-fifty, so the fraction survives as chance</summary>
        public static int Count(Group g, Vector3 at, float n)
        {
            var want = n * Share(g, at);
            if (want <= 0f) return 0;
            var whole = (int)want;
            // Example: with n = 3.5 and a share of 1, want is 3.5 and whole starts at 3; a roll
            // below 0.5 raises it to 4.
            if (UnityEngine.Random.value < want - whole) whole++;
            return whole;
        }

        /// <summary>Empties one group's systems everywhere. For blood the drippers and jets go with it</summary>
        private static void Clear(Group g)
        {
            if (_it == null) return;
            foreach (var s in _it._systems)
                if (s.ps != null && s.g == g) s.ps.Clear(true);
            // Drippers and jets are plain lists rather than particle systems, so they have to be
            // emptied by hand.
            if (g == Group.Gore) { _it._drippers.Clear(); _it._jets.Clear(); }
        }

        /// <summary>Empties every group's systems</summary>
        private static void ClearAll()
        {
            // Relies on the groups being numbered 0 to GroupCount - 1.
            for (var i = 0; i < GroupCount; i++) Clear((Group)i);
        }

        /// <summary>One transform per system, parented where it must ride along.
        /// Simulation space World, so a slab is left lying where the body sat.</summary>
        private ParticleSystem Make(string name, Group g, int most, Transform under = null, int most2 = -1)
        {
            // Every system gets its own GameObject, parented to under when one is given and
            // otherwise to this component's transform, with local placement kept.
            var go = new GameObject(name);
            go.transform.SetParent(under != null ? under : transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Starts stopped and empty, with emission and shape off. Particles therefore appear
            // only through explicit emits or bursts that a caller enables, as MakeSub does.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.playOnAwake = false;
            m.loop = true;
            m.duration = 5f;
            m.startSpeed = 0f;
            m.startLifetime = 1f;
            m.maxParticles = most;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            // AlwaysSimulate keeps particles moving while off screen, so they don't freeze and
            // jump when they come back into view.
            m.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            m.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var e = ps.emission; e.enabled = false; e.rateOverTime = 0f;
            var sh = ps.shape; sh.enabled = false;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            // When most2 is not positive, the second cap defaults to twice the first, so 200 gives
            // 400.
            _systems.Add(new Sys { ps = ps, g = g, most1 = most, most2 = most2 > 0 ? most2 : most * 2 });
            return ps;
        }
        /// <summary>Reapplies every system's cap for the current asset level, then the gore and piece caps</summary>
        private void Recap()
        {
            foreach (var s in _systems)
            {
                if (s.ps == null) continue;
                var m = s.ps.main;
                // V2 picks which of the two stored caps applies. Systems that have been destroyed
                // are skipped, not removed from the list.
                m.maxParticles = V2 ? s.most2 : s.most1;
            }
            RecapGore();
            RecapPieces();
        }
        private void RecapPieces() { RecapFire(); RecapVehicles(); }

        /// <summary>A burst system parented to another and fired as its sub-emitter</summary>
        private ParticleSystem MakeSub(string name, Group g, int most, ParticleSystem parent,
            ParticleSystemSubEmitterType when, int burstLo, int burstHi)
        {
            // Make parents the new system under the parent's transform and registers it, so it is
            // recapped and cleared with everything else.
            var ps = Make(name, g, most, parent.transform);
            var e = ps.emission; e.enabled = true; e.rateOverTime = 0f;
            // One burst at time 0 of between burstLo and burstHi particles. The counts are cast to
            // short, so values above 32767 wrap.
            e.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)burstLo, (short)burstHi) });
            // Not looping, so each trigger from the parent plays the burst once.
            var m = ps.main; m.loop = false;
            var sub = parent.subEmitters; sub.enabled = true;
            // InheritNothing: the child takes no colour, size, rotation or lifetime from the
            // particle that triggered it.
            sub.AddSubEmitter(ps, when, ParticleSystemSubEmitterProperties.InheritNothing);
            return ps;
        }
        /// <summary>maxParticleSize 0.5 of the screen keeps a particle that lands on the camera from covering it</summary>
        private static void Soft(ParticleSystem ps, Material m, ParticleSystemRenderMode mode, float maxScreen = 0.5f)
        {
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = mode;
            r.sharedMaterial = m;
            r.maxParticleSize = maxScreen;
            // A value of 1 makes billboard normals face the camera fully, rather than bending them
            // into a sphere.
            r.normalDirection = 1f;
            // The vertex stream layout comes from SoftStreams.
            r.SetActiveVertexStreams(SoftStreams);
        }

        private static void Shaders()
        {
            // The flag is static, so the lookup and any error log happen once per run. A shader
            // that turns up later is never picked up.
            if (_shadersLooked) return;
            _shadersLooked = true;
            _softSh = Shader.Find("Swing/FxSoft");
            _goopSh = Shader.Find("Swing/FxGoop");
            _glowSh = Shader.Find("Swing/FireParticle");
            // A missing shader degrades silently into the old hard sprite. Say so once
            if (_softSh == null) Debug.LogError("[SWING] effects layer · Swing/FxSoft is missing (Resources/SwingFxSoft.shader): soft particles fall back to the smoke sprite");
            if (_goopSh == null) Debug.LogError("[SWING] effects layer · Swing/FxGoop is missing (Resources/SwingFxGoop.shader): blobs fall back to Standard");
            if (_glowSh == null) Debug.LogError("[SWING] effects layer · Swing/FireParticle is missing: glows fall back to the smoke sprite");
        }
        private static Material SoftMat(string name, Texture2D tex, float soft, float lit,
            float gloss = 0f, float glow = 0f, float wrap = 0.6f, float bulge = 1f)
        {
            Shaders();
            // The fallback is the shared smoke sprite material, so every soft setting passed in is
            // ignored, and any caller that changes it changes it for all its users.
            if (_softSh == null) return SwingSmokeSprite.Material;
            var m = new Material(_softSh) { name = "Fx " + name, mainTexture = tex };
            m.SetFloat("_Soft", soft);
            m.SetFloat("_Lit", lit);
            m.SetFloat("_Gloss", gloss);
            m.SetFloat("_GlowK", glow);
            m.SetFloat("_Wrap", wrap);
            m.SetFloat("_Bulge", bulge);
            // 3000 is the Transparent queue, so these draw after opaque geometry.
            m.renderQueue = 3000;
            return m;
        }
        private static Material GoopMat(float gloss, float wobble)
        {
            Shaders();
            Material m;
            if (_goopSh != null)
            {
                // Each call builds a new material, so callers that want sharing must keep the
                // result themselves.
                m = new Material(_goopSh) { name = "Fx goop" };
                m.SetFloat("_Gloss", gloss);
                m.SetFloat("_Wobble", wobble);
            }
            else
            {
                // The old mat: a dark red Standard
                m = new Material(Shader.Find("Standard")) { name = "Fx goop (fallback)", color = new Color(0.40f, 0.02f, 0.03f) };
                // Standard has no wobble property, so wobble has no effect on this path.
                m.SetFloat("_Glossiness", gloss);
            }
            return m;
        }
        /// <summary>The glow sprite on Swing/FireParticle or, when the shader is missing, the smoke sprite (log already raised by Shaders)</summary>
        internal static Material GlowMat(string name, float gain, float soft)
        {
            Shaders();
            // Gain and softness are ignored on the fallback, which is the same shared material
            // that SoftMat falls back to.
            if (_glowSh == null) return SwingSmokeSprite.Material;
            var m = new Material(_glowSh) { name = "Fx " + name, mainTexture = Tex.Glow };
            m.SetFloat("_Gain", gain);
            m.SetFloat("_Soft", soft);
            return m;
        }

        /// <summary>Time/value pairs as a curve at multiplier 1</summary>
        private static ParticleSystem.MinMaxCurve Curve(params float[] tv)
        {
            var ac = new AnimationCurve();
            // The values are read as time, value pairs, and a trailing odd value is dropped.
            // Curve(0, 1, 1, 0) is a line from 1 down to 0.
            for (int i = 0; i + 1 < tv.Length; i += 2) ac.AddKey(tv[i], tv[i + 1]);
            // With a multiplier of 1 the keyed values are used as they are.
            return new ParticleSystem.MinMaxCurve(1f, ac);
        }

        private static Gradient Fade(Color c0, Color c1, params float[] alphaTv)
        {
            var g = new Gradient();
            var a = new GradientAlphaKey[alphaTv.Length / 2];
            // The input is in time, value order, but GradientAlphaKey takes alpha first, hence the
            // swapped indices. Fade(a, b, 0, 0, 0.2, 1, 1, 0) gives alpha 0, then 1 at 0.2, then 0
            // at the end.
            for (int i = 0; i < a.Length; i++) a[i] = new GradientAlphaKey(alphaTv[i * 2 + 1], alphaTv[i * 2]);
            // The colour always runs straight from c0 at the start to c1 at the end.
            g.SetKeys(new[] { new GradientColorKey(c0, 0f), new GradientColorKey(c1, 1f) }, a);
            return g;
        }

        private static float Rr(float a, float b) => UnityEngine.Random.Range(a, b);

        private readonly Dictionary<long, float> _sootAt = new Dictionary<long, float>(64);
        private float _markTokens = 50f;
        private float _dripTokens = 6f;
        private readonly List<Dripper> _drippers = new List<Dripper>(28);
        /// <summary>
        /// _marks and _markAt are parallel arrays of 24 entries each.
        /// </summary>
        private readonly Vector3[] _marks = new Vector3[24];
        private readonly float[] _markAt = new float[24];
        /// <summary>
        /// Open batches are looked up by key here, while _batches holds the same Batch objects as a
        /// list.
        /// </summary>
        private readonly Dictionary<long, Batch> _openBatch = new Dictionary<long, Batch>(64);
        private readonly List<Batch> _batches = new List<Batch>(64);
        private readonly Dictionary<Material, int> _matId = new Dictionary<Material, int>(16);
        private readonly List<Settler> _settlers = new List<Settler>(8);
        private readonly List<Streak> _streaked = new List<Streak>(8);
        private readonly List<Jet> _jets = new List<Jet>(64);
        private int _roundFrame = -1;
        private float _beamAt = -9f;
        private readonly Dictionary<long, StainBatch> _openStains = new Dictionary<long, StainBatch>(16);
        private readonly List<StainBatch> _stainBatches = new List<StainBatch>(16);
        /// <summary>
        /// The constructor arguments on these collections are only initial capacities, not limits.
        /// </summary>
        private readonly Dictionary<int, bool> _takes = new Dictionary<int, bool>(256);
        private readonly ParticleSystem[] _vTrails = new ParticleSystem[3];
        private readonly List<Vector4> _burningCars = new List<Vector4>(16);
        private readonly List<Stream> _streams = new List<Stream>(16);
        /// <summary>
        /// _trailFor has three slots, the same count as _vTrails.
        /// </summary>
        private readonly SwingAircraft[] _trailFor = new SwingAircraft[3];
        private readonly RaycastHit[] _washHits = new RaycastHit[16];
        /// <summary>
        /// The registry that Make fills and that Recap and Clear walk.
        /// </summary>
        private readonly List<Sys> _systems = new List<Sys>(32);

        /// <summary>
        /// A point tied to transform t at offset local. last and known track its previous position,
        /// and born and until bound its life.
        /// </summary>
        private sealed class Dripper
        {
            public Transform t;
            public Vector3 local;
            public Vector3 last;
            public bool known;
            public bool light;
            public float born;
            public float until;
            public float rate;
            public float acc;
            public float size;
            public Color colour;
        }

        /// <summary>
        /// v, n, c, uv0 and uv1 are parallel vertex lists for one mesh, t holds its triangle
        /// indices, and dirty marks the mesh for an upload.
        /// </summary>
        private sealed class Batch
        {
            public Material mat;
            public Mesh mesh;
            public GameObject go;
            public long key;
            public bool dirty;
            public readonly List<Vector3> v = new List<Vector3>(1024);
            public readonly List<Vector3> n = new List<Vector3>(1024);
            public readonly List<Color32> c = new List<Color32>(1024);
            public readonly List<Vector4> uv0 = new List<Vector4>(1024);
            public readonly List<Vector4> uv1 = new List<Vector4>(1024);
            public readonly List<int> t = new List<int>(2048);
        }

        private sealed class Settler
        {
            public ParticleSystem ps;
            public Mesh mesh;
            public Material mat;
            public ParticleSystem.Particle[] buf;
        }

        private sealed class Streak
        {
            public ParticleSystemRenderer r;
            public float own;
        }

        /// <summary>
        /// Fixed arrays of 4096 vertices each, with n counting how many are in use and lo and hi
        /// holding bounds.
        /// </summary>
        private sealed class StainBatch
        {
            public Mesh mesh;
            public GameObject go;
            public long key;
            public int n;
            public Vector3 lo;
            public Vector3 hi;
            public bool dirty;
            public Vector3[] v = new Vector3[4096];
            public Vector3[] nrm = new Vector3[4096];
            public Color32[] c = new Color32[4096];
            public Vector2[] uv = new Vector2[4096];
            public Vector2[] born = new Vector2[4096];
        }

        private static partial class Tex
        {
            private static Texture2D _spatter;
            private static Mesh _shard;
            private static Mesh _feather;
            private static Mesh _sheet;
            private static Texture2D _puff;
            private static Texture2D _drop;
            private static Texture2D _strand;
            private static Texture2D _glow;
            private static Mesh _blob;
            private static Texture2D _glowStrand;
            private static Texture2D _turb;
            private static Mesh _gob;

            /// <summary>A 256x512 atlas of 64 px cells: four rows of splats with runs, four rows of droplet sprays</summary>
            public static Texture2D Spatter
            {
                get
                {
                    // Built on first read and cached. A destroyed texture compares equal to null,
                    // which triggers a rebuild.
                    if (_spatter != null) return _spatter;
                    // Eight cell rows of 64 pixels make 512 lines of 256 pixels. A cell's pixel
                    // sits at (row * 64 + y) * 256 + col * 64 + x.
                    var px = new Color32[256 * 512];
                    // A fixed seed makes the atlas come out identical on every build.
                    var rng = new System.Random(112711);
                    float R() => (float)rng.NextDouble();
                    // Each dot is packed as x, y, radius and peak alpha, all in cell UV units.
                    var dots = new List<Vector4>(24);

                    for (var row = 0; row < 4; row++)
                    for (var col = 0; col < 4; col++)
                    {
                        var cy = row == 0 ? 0.5f : row == 1 ? 0.36f : row == 2 ? 0.33f : 0.3f;
                        // A splat body is a disc of radius rad centred on (0.5, cy), with a wobbly
                        // edge.
                        var rad = row == 3 ? 0.28f : 0.3f;
                        var seed = R() * 100f;
                        var lobes = 7 + (int)(R() * 6f);
                        dots.Clear();
                        if (row == 0)
                        {
                            // Row 0 scatters 5 to 10 dots in a ring just outside the body, from
                            // 1.25 to 1.55 times its radius.
                            var count = 5 + (int)(R() * 6f);
                            for (var i = 0; i < count; i++)
                            {
                                var ang = R() * 6.2832f;
                                var reach = rad * (1.25f + R() * 0.3f);
                                dots.Add(new Vector4(0.5f + Mathf.Cos(ang) * reach, cy + Mathf.Sin(ang) * reach, 0.012f + R() * 0.02f, 0.9f));
                            }
                        }
                        else if (row == 1)
                        {
                            var count = 2 + (int)(R() * 3f);
                            for (var i = 0; i < count; i++)
                            {
                                // Row 1 sends 2 to 4 dots in a cone around +v, about 0.8 radians
                                // either side.
                                var ang = 1.5708f + (R() - 0.5f) * 1.6f;
                                var reach = rad * (MinPx + R() * 0.35f);
                                dots.Add(new Vector4(0.5f + Mathf.Cos(ang) * reach, cy + Mathf.Sin(ang) * reach, 0.014f + R() * 0.018f, 0.9f));
                            }
                        }
                        else
                        {
                            var tipY = row == 2 ? 0.86f + R() * 0.06f : 0.83f;
                            // Rows 2 and 3 put a tip dot high in the cell, and row 3 adds up to
                            // three shrinking dots past it.
                            dots.Add(new Vector4(0.5f + (R() - 0.5f) * 0.04f, tipY, row == 2 ? 0.035f + R() * 0.015f : 0.03f, 0.95f));
                            if (row == 3)
                                for (var k = 1; k < 4; k++)
                                    if (R() < 0.85f)
                                        dots.Add(new Vector4(0.5f + (R() - 0.5f) * 0.08f, 0.83f + k * 0.045f, 0.026f - k * 0.005f, 0.85f));
                            if (R() < 0.6f)
                                dots.Add(new Vector4(0.5f + (R() < 0.5f ? -1f : 1f) * (0.1f + R() * 0.08f), cy + rad * (0.9f + R() * 0.5f), 0.012f + R() * 0.01f, DragDrop));
                        }
                        var tailFrom = cy + rad * 0.55f;
                        var tailTo = DragDrop;
                        var tailW = row == 2 ? 0.11f : 0.09f;

                        for (var y = 0; y < 64; y++)
                        for (var x = 0; x < 64; x++)
                        {
                            var u = (x + 0.5f) / 64f;
                            var v = (y + 0.5f) / 64f;
                            var dx = u - 0.5f;
                            var dy = v - cy;
                            var dist = Mathf.Sqrt(dx * dx + dy * dy);
                            var ang = Mathf.Atan2(dy, dx);
                            // Beyond row 0, lean follows sin(ang), so the wobble is strongest on
                            // the +v side; below the centre the wobble drops to 0.4 of its full
                            // amount.
                            var lean = row == 0 ? 1f : Mathf.Clamp01(Mathf.Sin(ang) * 1.4f);
                            var wobble = 0.05f * Mathf.Sin(lobes * ang + seed)
                                + 0.035f * (Mathf.PerlinNoise(seed + Mathf.Cos(ang) * 2f, seed + Mathf.Sin(ang) * 2f) - 0.5f);
                            var edge = rad * (1f + wobble * (0.4f + 0.9f * lean));
                            // The edge distance is turned into pixels, times 64, so the body fades
                            // out over roughly a pixel and a half instead of aliasing.
                            var body = Mathf.Clamp01((edge - dist) * 64f * 0.7f);
                            var depth = Mathf.Clamp01(1f - dist / Mathf.Max(edge, 0.001f));
                            var tail = 0f;
                            // The tail is a centred strip narrowing from tailW towards 0.012 as v
                            // rises from tailFrom to tailTo, and it wavers slightly with v.
                            if (row >= 2 && v > tailFrom - 0.05f && v < tailTo)
                            {
                                var along = Mathf.InverseLerp(tailFrom, tailTo, v);
                                var half = Mathf.Lerp(tailW, 0.012f, Mathf.Pow(along, 0.7f));
                                var mid = 0.5f + 0.012f * Mathf.Sin(v * 25f + seed);
                                tail = Mathf.Clamp01((half - Mathf.Abs(u - mid)) * 64f * DragDrop) * 0.92f;
                            }
                            else if (row == 1 && v > cy && v < cy + rad * 1.35f)
                            {
                                var along = Mathf.InverseLerp(cy, cy + rad * 1.35f, v);
                                var half = Mathf.Lerp(0.05f, 0.008f, along);
                                var mid = 0.5f + 0.05f * Mathf.Sin(seed);
                                tail = Mathf.Clamp01((half - Mathf.Abs(u - mid)) * 64f * DragDrop) * 0.85f;
                            }
                            var drops = 0f;
                            foreach (var d in dots)
                            {
                                var dd = Mathf.Sqrt((u - d.x) * (u - d.x) + (v - d.y) * (v - d.y));
                                drops = Mathf.Max(drops, Mathf.Clamp01((d.z - dd) * 64f * DragDrop) * d.w);
                            }
                            // A pixel takes the strongest of body, tail and dots, not their sum.
                            var alpha = Mathf.Max(body * 0.97f, Mathf.Max(tail, drops));
                            var rim = body * Mathf.Clamp01(1f - Mathf.Abs(dist - edge * 0.9f) * 22f) * 0.35f;
                            var shade = Mathf.Clamp01(depth * DragDrop + rim);
                            // Clearing a 2% margin around every cell stops bilinear filtering and
                            // mipmaps from bleeding neighbouring cells into each other.
                            if (u < 0.02f || u > 0.98f || v < 0.02f || v > 0.98f) alpha = 0f;
                            // Red carries the shade and alpha the coverage, while green and blue
                            // stay at full.
                            px[(row * 64 + y) * 256 + col * 64 + x] = new Color32((byte)(shade * 255f), 255, 255, (byte)(Mathf.Clamp01(alpha) * 255f));
                        }
                    }

                    for (var row = 4; row < 8; row++)
                    for (var col = 0; col < 4; col++)
                    {
                        var kind = row - 4;
                        var count = 9 + (int)(R() * 9f);
                        dots.Clear();
                        for (var i = 0; i < count; i++)
                        {
                            // Kind 0 sprays in every direction. The other kinds keep to 0.55 of a
                            // full turn around +v and are shifted 0.12 downward.
                            var ang = (R() - 0.5f) * 6.2832f * (kind == 0 ? 1f : 0.55f) + 1.5708f;
                            var reach = 0.04f + 0.4f * Mathf.Pow(R(), DragDrop);
                            var ox = 0.5f + Mathf.Cos(ang) * reach * 0.9f;
                            var oy = 0.5f + Mathf.Sin(ang) * reach - (kind == 0 ? 0f : 0.12f);
                            // Drops far from the centre come out smaller, shrinking from 0.045
                            // towards 0.012 as reach grows.
                            var size = Mathf.Lerp(0.045f, 0.012f, reach / 0.44f) * (0.7f + 0.6f * R());
                            dots.Add(new Vector4(Mathf.Clamp(ox, 0.06f, 0.94f), Mathf.Clamp(oy, 0.06f, 0.94f), size, 0.75f + 0.25f * R()));
                        }
                        for (var y = 0; y < 64; y++)
                        for (var x = 0; x < 64; x++)
                        {
                            var u = (x + 0.5f) / 64f;
                            var v = (y + 0.5f) / 64f;
                            var best = 0f;
                            var shade = 0f;
                            foreach (var d in dots)
                            {
                                var dx = u - d.x;
                                var dy = v - d.y;
                                // For kinds 2 and 3, the part of a drop above its centre stretches
                                // into a run: dx is divided by as little as 0.25, which narrows
                                // it, and dy is squeezed, which lengthens it.
                                if (kind >= 2 && dy > 0f)
                                {
                                    var run = Mathf.Clamp01(dy / (d.z * (kind == 2 ? DropLife : 3.5f)));
                                    dx /= Mathf.Lerp(1f, 0.25f, run);
                                    dy *= 0.45f;
                                }
                                var dist = Mathf.Sqrt(dx * dx + dy * dy);
                                var a = Mathf.Clamp01((d.z - dist) * 64f * DragDrop) * d.w;
                                if (a > best)
                                {
                                    best = a;
                                    // The shade comes from the dot that gives the most coverage,
                                    // measured as depth from that dot's rim.
                                    shade = Mathf.Clamp01(1f - dist / d.z);
                                }
                            }
                            if (u < 0.02f || u > 0.98f || v < 0.02f || v > 0.98f) best = 0f;
                            // Shade peaks at 200 here, against 255 in the splat rows.
                            px[(row * 64 + y) * 256 + col * 64 + x] = new Color32((byte)(shade * 200f), 255, 255, (byte)(Mathf.Clamp01(best) * 255f));
                        }
                    }

                    // Cell rows go in bottom-up, so the first row lands at the top of the texture
                    var flipped = new Color32[256 * 512];
                    for (var row = 0; row < 8; row++)
                        for (var line = 0; line < 64; line++)
                            Array.Copy(px, (row * 64 + line) * 256, flipped, ((7 - row) * 64 + line) * 256, 256);
                    // The last constructor argument asks for linear colour, so the data is not
                    // gamma corrected. Mipmaps are on.
                    _spatter = new Texture2D(256, 512, TextureFormat.RGBA32, true, true)
                    {
                        name = "FxSpatter",
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Trilinear,
                        anisoLevel = 4,
                        hideFlags = HideFlags.DontSave
                    };
                    _spatter.SetPixels32(flipped);
                    // Apply(true, true) builds the mip chain and then makes the texture
                    // non-readable, which frees the CPU copy; writing pixels to it afterwards
                    // would fail.
                    _spatter.Apply(true, true);
                    return _spatter;
                }
            }

            /// <summary>A unit triangular prism with flat normals</summary>
            public static Mesh Shard
            {
                get
                {
                    // Built once and cached, like Spatter.
                    if (_shard != null) return _shard;
                    // The top triangle lies at y = 0.5, and Bot copies each corner to y = -0.5, so
                    // the prism fits within the unit cube.
                    var top = new[] { new Vector3(-0.5f, 0.5f, -0.5f), new Vector3(0.5f, 0.5f, -0.35f), new Vector3(0.05f, 0.5f, 0.5f) };
                    var v = new List<Vector3>();
                    var n = new List<Vector3>();
                    var t = new List<int>();
                    Vector3 Bot(Vector3 p) => new Vector3(p.x, -0.5f, p.z);
                    // Every triangle gets its own three vertices, so normals are never shared and
                    // stay flat. The normal follows the winding through the cross product.
                    void Tri(Vector3 a, Vector3 b, Vector3 c)
                    {
                        var nrm = Vector3.Cross(b - a, c - a).normalized;
                        var at = v.Count;
                        v.Add(a); v.Add(b); v.Add(c);
                        n.Add(nrm); n.Add(nrm); n.Add(nrm);
                        t.Add(at); t.Add(at + 1); t.Add(at + 2);
                    }
                    // The order 0, 2, 1 makes the top face's normal point along +y, and the bottom
                    // face reverses it to point along -y.
                    Tri(top[0], top[2], top[1]);
                    Tri(Bot(top[0]), Bot(top[1]), Bot(top[2]));
                    for (var i = 0; i < 3; i++)
                    {
                        var from = top[i];
                        var to = top[(i + 1) % 3];
                        Tri(from, to, Bot(to));
                        // Two triangles per side across three sides, plus the caps, make 8
                        // triangles and 24 vertices.
                        Tri(from, Bot(to), Bot(from));
                    }
                    _shard = new Mesh { name = "FxShard", hideFlags = HideFlags.DontSave };
                    _shard.SetVertices(v);
                    _shard.SetNormals(n);
                    _shard.SetTriangles(t, 0);
                    _shard.RecalculateBounds();
                    return _shard;
                }
            }
        }
    }
}
