/*
 * Draws fire on Unity particle systems, either through the fire's own flame and smoke shaders
 * sampling a tiling 3D noise texture baked in code, or the older native way when a switch is on or
 * the shaders can't be used. Static entry points go through the instance held in _it and return
 * neutral values when there is none. LookMats resolves the shaders and builds the shared materials
 * once, BuildTongues and BuildPuffs set up emitters on them, and Tongue, OldFlame, Puff and
 * AfterSmoke each emit one particle. Flipping OldFlames or OldSmoke runs Rebuild, which tears the
 * emitters down and calls ApplyJet. Burn adds its cost and Cover adds each fire's share of the
 * screen to per-frame sums, which LookFrame publishes once a frame as LookMs and FireCover and
 * then clears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Swing.UnityPort
{
    /// <summary>
    /// Fire: the flames, smoke and embers, drawn either by the fire's own
    /// shaders over a baked noise sheet or the old way.
    /// </summary>
    public sealed partial class SwingFire : MonoBehaviour
    {
        public static bool Fluid = true;

        public static bool Fireproof;
        public static float OppJump;

        const float PuffMore = 2.2f;
        const float PuffSize = 0.6f;
        const int MaxSegs = 11;
        const float U = 6.76f;
        const float Gravity = 9.81f;
        const float Drag = 0.035f;
        const float LightAfter = 0.05f;
        const float DropLife = 1.7f;
        const int MaxDrops = 700;
        const int MaxPatches = 320;
        const int MaxMarks = 300;
        const float JetLife = 1.05f;
        const float BoomLife = 3.4f;

        /// <summary>
        /// The live instance that the static accessors work through; while it is null, OldFlames
        /// and OldSmoke only store their value and LeanCurve and VelocityOf fall back.
        /// </summary>
        static SwingFire _it;

        /// <summary>
        /// Shared materials built by LookMats, all sampling the same noise sheet.
        /// </summary>
        static Material _lookFlameMat, _lookSmokeMat;
        static Texture3D _noise;
        static readonly List<ParticleSystemVertexStream> FlameStreams;
        static readonly List<ParticleSystemVertexStream> SmokeStreams;

        /// <summary>
        /// Milliseconds spent in Burn so far this frame; LookFrame moves the sum into LookMs and
        /// zeroes it.
        /// </summary>
        static float _lookAcc;
        static int _lookFrame;
        static readonly int CoverId;
        /// <summary>
        /// Unclamped sum of Cover's shares this frame; it can pass 1 and is clamped only when
        /// LookFrame publishes it.
        /// </summary>
        static float _coverAcc;
        static readonly Dictionary<int, Material> _charAs;
        static bool _bodyFault;
        static readonly AnimationCurve OldFlameSize;
        static readonly AnimationCurve TongueSize;
        static bool _trailFault;
        static bool _carFault;
        static readonly int Env;
        static Material _jetMat;
        static readonly Collider[] _cols;
        static bool _netBurn;
        static readonly List<Renderer> _rtmp;
        static readonly int GlowId;
        static MaterialPropertyBlock _mpb;
        static Material _charred;
        static Material _markMat;
        static Material _flameMat;
        static Material _emberMat;

        ParticleSystem _after;
        bool _tongues, _puffs;
        /// <summary>
        /// Emit parameters for tongues only, kept apart from _ep so the 3D size set here does not
        /// leak into puffs or old flames.
        /// </summary>
        ParticleSystem.EmitParams _tp;
        float _velSweepAt;
        float _carryF, _carryS, _carryE, _carryB;
        ParticleSystem _bodyFlames;
        bool _bodyTongues;
        ParticleSystem.EmitParams _bpe;
        float _stickSweepAt;
        ParticleSystem _trail;
        int _dropN;
        float _owed;
        SwingBystanders _civs;
        SwingOpponentDirector _dir;
        SwingPlayerMotor _motor;
        SwingRival _nearRival;
        float _runAt;
        float _carry;
        Blaze _player;
        bool _coolPosed;
        float _burntAt;
        ParticleSystem _flames, _smoke, _embers, _steam, _haze, _sparks;
        /// <summary>
        /// Emit parameters shared by Puff, OldFlame and AfterSmoke; each call overwrites position,
        /// velocity, size, lifetime, rotation and colour before emitting.
        /// </summary>
        ParticleSystem.EmitParams _ep;
        float _hissAt;
        float _catchAt;
        bool _boomsLoaded;
        Light[] _lights;
        Vector3 _camAt;
        Comparison<Hot> _byHeat;
        float _gatherAt;
        float _steamSaidAt;

        // The tongue and the cloud each have their own switch back to the old
        // look; flipping one rebuilds the emitters.
        static bool _oldFlames, _oldSmoke;
        public static bool OldFlames
        {
            get => _oldFlames;
            // Setting the same value does nothing, so there is no needless rebuild; rebuilding
            // only happens once an instance exists.
            set { if (_oldFlames == value) return; _oldFlames = value; if (_it != null) _it.Rebuild(); }
        }
        public static bool OldSmoke
        {
            get => _oldSmoke;
            set { if (_oldSmoke == value) return; _oldSmoke = value; if (_it != null) _it.Rebuild(); }
        }

        /// <summary>Drops every emitter, the trail and the body flames included,
        /// so ApplyJet builds them again under the current switches.</summary>
        void Rebuild()
        {
            // The trail and the body flames are destroyed along with the emitters; _steam may be
            // the same object as _smoke, as BuildPuffs sets it. _after is not in this list, so it
            // survives a rebuild.
            foreach (var k in new[] { _flames, _smoke, _embers, _steam, _haze, _sparks, _trail, _bodyFlames })
                if (k != null) Object.Destroy(k.gameObject);
            _trail = null; _bodyFlames = null;
            // Every emitter reference is cleared, so no code keeps emitting into a destroyed
            // system before ApplyJet makes new ones.
            _sticks.Clear(); _flames = _smoke = _embers = _steam = _haze = _sparks = null;
            // Clearing the flags matters because Puff and AfterSmoke choose the colour encoding
            // from _puffs.
            _tongues = _puffs = false;
            ApplyJet();
        }

        /// <summary>The lean, in degrees, the screen gives a rising tongue: the
        /// sideways part of `dir` against the camera's up, clamped to `most`.</summary>
        static float ScreenLean(Vector3 dir, Vector3 camR, Vector3 camU, float most)
        {
            // Max(0.05) on the up part keeps a flame pointing down or flat from swinging past 90°.
            // For example, dir (1,1,0) with right (1,0,0) and up (0,1,0) gives atan2(1,1) = 45°,
            // while (1,-1,0) gives atan2(1,0.05) ≈ 87°, which the clamp then caps.
            float shine = Mathf.Atan2(Vector3.Dot(dir, camR), Mathf.Max(0.05f, Vector3.Dot(dir, camU))) * Mathf.Rad2Deg;
            // SpinSign flips the direction of the roll; with most = 50 a 45° lean passes unchanged
            // and 87° becomes 50.
            return SpinSign * Mathf.Clamp(shine, -most, most);
        }

        // the main camera's right and up, read once per frame
        void CamAxes()
        {
            if (_camAtFrame == Time.frameCount) return;    // compare/cache RULE
            _camAtFrame = Time.frameCount;
            var cam = Camera.main;
            // With no main camera the axes from the last frame that had one are kept.
            if (cam != null) { _camR = cam.transform.right; _camU = cam.transform.up; }
        }

        internal static float SpinSign = 1f;

        /// <summary>ScreenLean as a min/max-curve pair in radians, `spread`
        /// degrees either side of the lean.</summary>
        public static ParticleSystem.MinMaxCurve LeanCurve(Vector3 air, float most, float spread)
        {
            // With no instance there are no camera axes, so the range is simply ±spread around
            // zero.
            if (_it == null) return new ParticleSystem.MinMaxCurve(-spread * Mathf.Deg2Rad, spread * Mathf.Deg2Rad);
            _it.CamAxes();
            float lean = ScreenLean(air, _it._camR, _it._camU, most);
            // A lean of 20° with spread 10 gives a random start rotation between 10° and 30°,
            // converted to radians.
            return new ParticleSystem.MinMaxCurve((lean - spread) * Mathf.Deg2Rad, (lean + spread) * Mathf.Deg2Rad);
        }

        /// <summary>A tracked body's world velocity. Untracked keys are zero.</summary>
        public static Vector3 VelocityOf(object key, Vector3 p, float dt)
        {
            // With no instance no positions are recorded, so every body reads as still.
            if (_it == null) return Vector3.zero;
            return _it.VelOf(key, p, dt);
        }

        /// <summary>How much the fuel's own surface reflects.</summary>
        static float Albedo(Fuel f) => f switch
        {
            Fuel.Tyre    => 0.016f,
            Fuel.Fuel    => 0.020f,
            Fuel.Cloth   => 0.040f,
            Fuel.Flesh   => 0.050f,
            Fuel.Wood    => 0.16f,
            Fuel.Foliage => 0.26f,
            _            => 0.85f,
        };

        static Color FlameTint(Fuel f, float strength)
        {
            // The alpha carries strength. Cloth and flesh get the warmest tint, wood and foliage a
            // milder one, and every other fuel stays white.
            switch (f)
            {
                case Fuel.Cloth: case Fuel.Flesh: return new Color(1f, 0.88f, 0.78f, strength);
                case Fuel.Wood:  case Fuel.Foliage: return new Color(1f, 0.93f, 0.84f, strength);
                default: return new Color(1f, 1f, 1f, strength);
            }
        }

        /// <summary>The 32³ noise sheet the fire's shaders sample, built once:
        /// three Fbm fields, one per colour channel.</summary>
        public static Texture3D Noise
        {
            get
            {
                if (_noise != null) return _noise;
                // The index (z*32 + y)*32 + x puts x fastest, then y, then z, which is the order
                // SetPixels32 expects for a 3D texture.
                var px = new Color32[32 * 32 * 32];
                for (int z = 0; z < 32; z++)
                for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                    px[(z * 32 + y) * 32 + x] = new Color32(Fbm(x, y, z, 11), Fbm(x, y, z, 37), Fbm(x, y, z, 73), 255);
                // No mipmaps; Repeat wrapping lets the shaders scroll the sheet endlessly, which
                // works because Fbm makes every channel tile at 32 texels.
                var tex = new Texture3D(32, 32, 32, TextureFormat.RGBA32, false) { name = "SwingFireNoise" };
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Bilinear;
                // HideAndDontSave keeps the texture out of the hierarchy and out of saved scenes,
                // and stops it being unloaded as an unused asset.
                tex.hideFlags = HideFlags.HideAndDontSave;
                _noise = tex;
                _noise.SetPixels32(px);
                // Passing true as the second argument frees the CPU-side copy after upload, so the
                // pixels can't be read or changed afterwards.
                _noise.Apply(false, true);
                return _noise;
            }
        }

        static float Lattice(int x, int y, int z, int p, int seed)
        {
            // Wrapping each coordinate into 0..p-1 makes the lattice repeat with period p; for
            // example x = -1 with p = 4 gives ((-1 % 4) + 4) % 4 = 3, because C# % keeps the sign
            // of the dividend.
            x = ((x % p) + p) % p; y = ((y % p) + p) % p; z = ((z % p) + p) % p;
            // unchecked lets the multiplies and the seed mix wrap around instead of throwing if
            // the project checks overflow.
            int h = unchecked(x * 73856093 ^ y * 19349663 ^ z * 83492791 ^ (int)((uint)seed * 2654435761u));
            h = unchecked((h ^ (int)((uint)h >> 13)) * 1540483477);
            // Only the low 16 bits are kept and divided by 0xFFFF, so the result is in 0..1.
            return (float)(((uint)(h ^ (int)((uint)h >> 15))) & 0xFFFF) / 0xFFFF;
        }

        static float Value(float x, float y, float z, int p, int seed)
        {
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y), z0 = Mathf.FloorToInt(z);
            float fx = x - x0, fy = y - y0, fz = z - z0;
            // Smoothstep fade 3f² − 2f³ flattens the slope at the lattice points so cells join
            // without creases; f = 0.5 stays 0.5 and f = 0.25 becomes 0.15625.
            fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy); fz = fz * fz * (3f - 2f * fz);
            // Trilinear blend of the eight corners: four lerps along x, then two along y, then one
            // along z.
            float a0 = Mathf.Lerp(Lattice(x0, y0, z0, p, seed), Lattice(x0 + 1, y0, z0, p, seed), fx);
            float a1 = Mathf.Lerp(Lattice(x0, y0 + 1, z0, p, seed), Lattice(x0 + 1, y0 + 1, z0, p, seed), fx);
            float b0 = Mathf.Lerp(Lattice(x0, y0, z0 + 1, p, seed), Lattice(x0 + 1, y0, z0 + 1, p, seed), fx);
            float b1 = Mathf.Lerp(Lattice(x0, y0 + 1, z0 + 1, p, seed), Lattice(x0 + 1, y0 + 1, z0 + 1, p, seed), fx);
            return Mathf.Lerp(Mathf.Lerp(a0, a1, fy), Mathf.Lerp(b0, b1, fy), fz);
        }

        static byte Fbm(int x, int y, int z, int seed)
        {
            float sum = 0f, amp = 0.5f, norm = 0f;
            // Three octaves have periods 4, 8 and 16 and weights 0.5, 0.25 and 0.125, so norm ends
            // at 0.875.
            for (int o = 0; o < 3; o++)
            {
                // f = period/32 maps the 32 texels onto exactly `period` lattice cells: 0.125,
                // 0.25 and 0.5. Each octave therefore wraps at the texture edge, and so does their
                // sum.
                int period = 4 << o; float f = period / 32f;
                // Each octave gets its own seed (seed, seed+101, seed+202), so the octaves don't
                // line up.
                sum += amp * Value(x * f, y * f, z * f, period, seed + o * 101);
                norm += amp; amp *= 0.5f;
            }
            // Stretches contrast around the middle by 1.9: a normalised 0.7 becomes 0.2*1.9 + 0.5
            // = 0.88, stored as byte 224, while anything beyond about ±0.26 from the middle clips
            // to 0 or 255.
            sum = Mathf.Clamp01((sum / norm - 0.5f) * 1.9f + 0.5f);
            return (byte)(sum * 255f);
        }

        static bool LookMats()
        {
            // The outcome is cached on the first call, so a failed lookup isn't tried again; later
            // calls just return the stored result.
            if (_matsLooked) return _matsOk;
            _matsLooked = true;
            var fs = Shader.Find("Swing/FireFlame");
            var ss = Shader.Find("Swing/FireSmoke");
            // The fire's own look is off when either shader can't be found or isn't supported on
            // this platform, and callers then fall back to the old way.
            if (fs == null || ss == null || !fs.isSupported || !ss.isSupported)
            {
                Debug.LogWarning("[SWING] fire's look · Swing/FireFlame or Swing/FireSmoke is missing here: the old flames and smoke");
                return _matsOk = false;
            }
            var noise = Noise;                  // the one sheet, built once

            _lookFlameMat = new Material(fs) { name = "Fire flame" };
            _lookFlameMat.SetTexture("_Noise", noise);
            // The ball uses the flame shader with _Ball set and a lower _Gain.
            _lookBallMat = new Material(fs) { name = "Fire ball" };
            _lookBallMat.SetTexture("_Noise", noise);
            _lookBallMat.SetFloat("_Ball", 1f);
            _lookBallMat.SetFloat("_Gain", 0.55f);
            // Queue 3100 draws balls after the smoke at 3000, so fireballs sit over their own
            // smoke.
            _lookBallMat.renderQueue = 3100;
            _lookSmokeMat = new Material(ss) { name = "Fire smoke" };
            _lookSmokeMat.SetTexture("_Noise", noise);
            _lookSmokeMat.renderQueue = 3000;
            return _matsOk = true;
        }

        /// <summary>
        /// Puts a particle system on the fire's own look, or returns false to
        /// leave it native: the shaders are missing or there is no renderer.
        /// </summary>
        public static bool DrawAsLook(ParticleSystem ps, bool ball)
        {
            // A null system, no usable shaders or no renderer leaves the system untouched and
            // returns false, so the caller keeps its native setup.
            if (ps == null || !LookMats()) return false;
            var r = ps.GetComponent<ParticleSystemRenderer>();
            if (r == null) return false;
            r.sharedMaterial = ball ? _lookBallMat : _lookSmokeMat;
            r.SetActiveVertexStreams(ball ? FlameStreams : SmokeStreams);
            r.maxParticleSize = 4f;
            // For smoke the particle colour is data (glow, steam, albedo), and colour over
            // lifetime would multiply those channels, so it is switched off.
            if (!ball) { var co = ps.colorOverLifetime; co.enabled = false; }
            return true;
        }

        static bool _matsLooked, _matsOk;
        /// <summary>The ball's material: the flame shader with _Ball on.</summary>
        static Material _lookBallMat;

        /// <summary>A puff's colour for the smoke shader: glow in red, steam in
        /// blue, albedo in alpha.</summary>
        public static Color SmokeColor(float albedo, float glow, float steam = 0f) =>
            new Color(Mathf.Clamp01(glow), 0f, Mathf.Clamp01(steam), Mathf.Clamp01(albedo));

        /// <summary>The flame emitter on the fire's own look, unless the old
        /// flames are on or the shaders are missing.</summary>
        bool BuildTongues()
        {
            // Returns false without building when old flames are on, so the caller must make the
            // old emitter itself.
            if (_oldFlames || !LookMats()) return false;
            _flames = Ps("Flames", _lookFlameMat, 5000, -0.3f, true);
            // 3D start size lets Tongue set width and height separately, giving tall thin flames.
            var main = _flames.main; main.startSize3D = true;
            // A tongue starts at 55% size, swells to full size at 30% of its life, then shrinks to
            // 60%.
            var so = _flames.sizeOverLifetime; so.enabled = true;
            so.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.55f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0.6f)));
            // One low-quality octave of noise moves the tongues a little at low cost.
            var nz = _flames.noise; nz.enabled = true;
            nz.strength = 0.45f; nz.frequency = 1.1f; nz.scrollSpeed = 0.8f;
            nz.octaveCount = 1; nz.quality = ParticleSystemNoiseQuality.Low;
            var pr = _flames.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.maxParticleSize = 3f;
            pr.minParticleSize = 0f;
            pr.SetActiveVertexStreams(FlameStreams);
            return _tongues = true;
        }

        /// <summary>The smoke emitter on the fire's own look; it carries the
        /// steam too.</summary>
        bool BuildPuffs()
        {
            if (_oldSmoke || !LookMats()) return false;
            _smoke = Ps("Smoke", _lookSmokeMat, 5000, -0.05f, false);
            // The huge limit never clamps speed; the module is on only for its drag of 0.18, which
            // slows each puff as it rises.
            var lv = _smoke.limitVelocityOverLifetime; lv.enabled = true;
            lv.limit = 1000f; lv.dampen = 0f; lv.drag = 0.18f; lv.multiplyDragByParticleSize = false;
            // Puffs grow from half size to 1.15× at 30% of life and to 2.7× at death.
            var so = _smoke.sizeOverLifetime; so.enabled = true;
            so.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.5f), new Keyframe(0.3f, 1.15f), new Keyframe(1f, 2.7f)));
            var rot = _smoke.rotationOverLifetime; rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
            var nz = _smoke.noise; nz.enabled = true;
            nz.strength = 0.5f; nz.frequency = 0.22f; nz.scrollSpeed = 0.12f;
            nz.octaveCount = 1; nz.quality = ParticleSystemNoiseQuality.Low;
            var pr = _smoke.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            // Distance sorting draws the farther puffs first, as alpha-blended billboards need.
            pr.sortMode = ParticleSystemSortMode.Distance;
            pr.maxParticleSize = 4f;
            pr.minParticleSize = 0f;
            pr.SetActiveVertexStreams(SmokeStreams);
            // Steam goes through the same emitter, told apart only by the blue channel of its
            // colour.
            _steam = _smoke;
            return _puffs = true;
        }

        /// <summary>The one puff primitive: on the new look the colour carries
        /// glow, steam and albedo; the old way it is a grey stroke or a white
        /// steam wisp.</summary>
        void Puff(Vector3 at, Vector3 v, float size, float life, float albedo, float glow, float steam, float oldAlpha = 0.85f)
        {
            // A no-op until a smoke emitter exists, on either look.
            if (_smoke == null) return;
            _ep.position = at; _ep.velocity = v;
            // Size varies from 0.8× to 1.25× and rotation is random, so repeated puffs don't look
            // stamped.
            _ep.startSize = size * UnityEngine.Random.Range(0.8f, 1.25f);
            _ep.startLifetime = life; _ep.rotation = UnityEngine.Random.Range(0f, 360f);
            // Only albedo is clamped here; glow and steam go to the shader as given.
            if (_puffs)
                _ep.startColor = new Color(glow, 0f, steam, Mathf.Clamp01(albedo));
            else                    // the original way: smoke strokes, or a steam wisp
                _ep.startColor = steam > 0.5f ? new Color(0.92f, 0.94f, 0.96f, 0.55f)
                                              : new Color(albedo * JetLife, albedo * 0.97f, albedo * 0.9f, oldAlpha);
            _smoke.Emit(_ep, 1);
        }

        /// <summary>A dark puff left after the burn. Dark is alpha.</summary>
        void AfterSmoke(Vector3 at, Vector3 v, float size, float life)
        {
            // Build is called first so the emitters exist before anything is emitted.
            Build();
            // When the new smoke emitter exists, after-smoke is just a very dark puff with no glow
            // or steam on it.
            if (_puffs) { Puff(at, v, size, life, 0.03f, 0f, 0f); return; }
            // When old smoke is on but the shaders work, a separate 600-particle emitter is made
            // once, with the same drag, growth and spin as BuildPuffs but without noise.
            if (_after == null && LookMats())
            {
                _after = Ps("AfterSmoke", _lookSmokeMat, 600, -0.05f, false);
                var lv = _after.limitVelocityOverLifetime; lv.enabled = true;
                lv.limit = 1000f; lv.dampen = 0f; lv.drag = 0.18f; lv.multiplyDragByParticleSize = false;
                var so = _after.sizeOverLifetime; so.enabled = true;
                so.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.5f), new Keyframe(0.3f, 1.15f), new Keyframe(1f, 2.7f)));
                var rot = _after.rotationOverLifetime; rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
                var pr = _after.GetComponent<ParticleSystemRenderer>();
                pr.renderMode = ParticleSystemRenderMode.Billboard;
                pr.sortMode = ParticleSystemSortMode.Distance;
                pr.maxParticleSize = 4f;
                pr.SetActiveVertexStreams(SmokeStreams);
            }
            // With no usable shaders the dark puff falls back to Smoke.
            if (_after == null) { Smoke(at, v, size, life, 0f); return; }
            _ep.position = at; _ep.velocity = v;
            _ep.startSize = size * UnityEngine.Random.Range(0.8f, 1.25f);
            _ep.startLifetime = life; _ep.rotation = UnityEngine.Random.Range(0f, 360f);
            // Alpha 0.03 is the albedo, which makes the puff nearly black.
            _ep.startColor = SmokeColor(0.03f, 0f, 0f); _after.Emit(_ep, 1);
        }

        /// <summary>One tongue on the flame shader, tinted by its fuel and
        /// leaning with the air on screen.</summary>
        void Tongue(Vector3 at, Vector3 v, Vector3 air, float width, float height, float life, Fuel fuel, float strength = 1f)
        {
            CamAxes();
            _tp.position = at; _tp.velocity = v; _tp.startSize3D = new Vector3(width, height, width);
            // Tongues lean at most 50° on screen.
            _tp.startLifetime = life; _tp.rotation = ScreenLean(air, _camR, _camU, 50f);
            _tp.startColor = FlameTint(fuel, strength);
            // Precondition: BuildTongues must have succeeded, because _flames is used without a
            // check.
            _flames.Emit(_tp, 1);
        }

        /// <summary>One flame the old way, set a little along the air and
        /// leaning with it on screen.</summary>
        void OldFlame(Vector3 at, Vector3 v, Vector3 air, float size, float life)
        {
            CamAxes();
            // The width varies from 0.8× to 1.2× and is widened by 1.4 when Flipbook is set.
            float w = size * UnityEngine.Random.Range(0.8f, 1.2f) * (Flipbook ? 1.4f : 1f);
            // With no usable air direction the flame leans straight up.
            Vector3 a = air.sqrMagnitude > 0.0001f ? air.normalized : Vector3.up;
            // The flame is moved 18% of its width along the air: with w = 1 and air straight up,
            // that is 0.18 higher.
            _ep.position = at + a * w * 0.18f; _ep.velocity = v;
            _ep.startSize = w; _ep.startLifetime = life;
            // Old flames lean at most 35°, plus up to 8° of random jitter either way.
            _ep.rotation = ScreenLean(a, _camR, _camU, 35f) + UnityEngine.Random.Range(-8f, 8f);
            _ep.startColor = Color.white;
            _flames.Emit(_ep, 1);
        }

        Vector3 VelOf(object key, Vector3 p, float dt)
        {
            // A null key or no elapsed time gives zero and records nothing.
            if (key == null || dt <= 0f) return Vector3.zero;
            float now = Time.time;
            var current = Vector3.zero;
            if (_vel.TryGetValue(key, out var prev))
            {
                // A second call at the same Time.time returns the value already worked out, so
                // several callers in one frame get the same answer.
                if (now <= prev.w) return _velNow.TryGetValue(key, out var keep) ? keep : Vector3.zero;
                float ddt = now - prev.w;
                // a body unseen for half a second or more reads as standing
                if (ddt < 0.5f) current = (p - (Vector3)prev) / ddt;
                // Speeds above 30 m/s (squared 900) count as jumps, not motion, and become zero.
                if (current.sqrMagnitude > 900f) current = Vector3.zero;
                // Blending half with the last value smooths the result: last 10 m/s and now 20 m/s
                // gives 15 m/s.
                if (_velNow.TryGetValue(key, out var last)) current = Vector3.Lerp(last, current, 0.5f);
            }
            // The position is stored with the time in w, so the next call can work out ddt.
            _vel[key] = new Vector4(p.x, p.y, p.z, now);
            _velNow[key] = current;
            // Every two seconds, bodies not seen for more than two seconds are dropped from both
            // maps; the keys go into _velGone first so the dictionary isn't changed while it is
            // being enumerated.
            if (now >= _velSweepAt)
            {
                _velSweepAt = now + 2f;
                _velGone.Clear();
                foreach (var k in _vel) if (now - k.Value.w > 2f) _velGone.Add(k.Key);
                foreach (var k in _velGone) { _vel.Remove(k); _velNow.Remove(k); }
            }
            return current;
        }

        /// <summary>Every caller's burn goes through here, so its cost is
        /// measured into LookMs.</summary>
        void Burn(Shape shape, Vector3 at, Vector3 n, Vector3 half, Quaternion rot, Transform[] pts,
            SwingOpponent opp, Vector3 vel, float size, float heat, Fuel fuel, float dt, bool car)
        {
            // A zero step or negligible heat returns before timing, so it adds no cost.
            if (dt <= 0f || heat <= 0.01f) return;
            long t0 = Stopwatch.GetTimestamp();
            // The finally adds the elapsed ticks as milliseconds (ticks × 1000 / Frequency) even
            // if BurnNow throws.
            try { BurnNow(shape, at, n, half, rot, pts, opp, vel, size, heat, fuel, dt, car); }
            finally { _lookAcc += (Stopwatch.GetTimestamp() - t0) * 1e3f / Stopwatch.Frequency; }
        }

        /// <summary>What burning cost in the last finished frame, ms.</summary>
        public static float LookMs { get; private set; }

        static void LookFrame()
        {
            // The first call in a new frame publishes the sums gathered since the last publish,
            // then clears them.
            if (_lookFrame == Time.frameCount) return;    // compare/cache RULE
            _lookFrame = Time.frameCount;
            LookMs = _lookAcc;
            _lookAcc = 0f;
            // The shaders get the same clamped cover as FireCover, through a global property.
            Shader.SetGlobalFloat(CoverId, Mathf.Clamp01(_coverAcc));
            FireCover = Mathf.Clamp01(_coverAcc);
            _coverAcc = 0f;
        }

        /// <summary>How much of the screen fire filled in the last finished
        /// frame, 0..1.</summary>
        public static float FireCover { get; private set; }

        /// <summary>
        /// Lets explosions add their sphere to this frame's fire cover.
        /// </summary>
        public static void BlastCover(Vector3 at, float r) => Cover(at, r);

        // the share of the screen a sphere of radius r at `at` fills, added to this frame's cover
        static void Cover(Vector3 at, float r)
        {
            var cam = Camera.main;
            // With no main camera, or a zero or negative radius, nothing is added.
            if (cam == null || r <= 0f) return;
            var t = cam.transform;
            var to = at - t.position;
            float along = Vector3.Dot(to, t.forward);
            if (along < -r) return;                         // behind the camera
            // The distance is at least 0.3, so a fire at the camera doesn't divide by nearly zero.
            float dist = Mathf.Max(to.magnitude, 0.3f);
            if (along < dist * 0.2f && dist > r * 1.5f) return;   // to the side, or above
            // Camera.fieldOfView is vertical, so the screen spans 2·half high and 2·half·aspect
            // wide in tangent units.
            float half = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // The angular radius is r/dist, held at or below about 1.43 once the camera is inside
            // or near the sphere.
            float angle = r / Mathf.Max(dist, r * 0.7f);
            // A disc's area π·angle² over the screen's 4·half²·aspect. With a 60° FOV (half ≈
            // 0.577), aspect 16:9, r = 1 and dist = 10 this gives 0.0314/2.37 ≈ 0.013. One sphere
            // adds at most 1, and the aspect is held at 0.5 or more.
            _coverAcc += Mathf.Min(1f, angle * angle * Mathf.PI / (4f * half * half * Mathf.Max(0.5f, cam.aspect)));
        }
    }
}
