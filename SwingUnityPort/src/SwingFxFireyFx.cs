/*
 * Fire effects for the shared effects behaviour: sparks and embers off hits, smoke and embers from
 * burning materials, laser impacts (steam on water, sparks and smoke elsewhere), and soot marks
 * left on nearby walls. Public static entry points first check the shared instance _it, that the
 * fire group is live and that the point is within RangeNow of the eye, then emit one particle at a
 * time through a local copy of FireEp. The rate passed to Count(Group.Fire, ...) sets how many
 * particles a call emits, and sizes of small sparks scale with Fine. The heavier entry points
 * bracket their work between Tick and Tock and send any exception to FireFault, so one failing
 * effect does not escape to the caller.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Swing.Visuals;

namespace Swing.UnityPort
{
    [DefaultExecutionOrder(992)]
    public sealed partial class SwingFx : MonoBehaviour
    {
        /// <summary>
        /// FireLive tests only _fSmoke, so the emitters that also test _fMolten or _fEmber do so
        /// before using them.
        /// </summary>
        private ParticleSystem _fSmoke, _fEmber, _fMolten, _fSpark, _fSteam, _fHaze, _fSpray, _fMist;
        /// <summary>
        /// Set by the first fire exception; nothing in this part clears it, so later exceptions are
        /// swallowed without a log line.
        /// </summary>
        private static bool _fireFaulted;

        public const int GroupCount = 4;
        private static bool _on;
        private static readonly bool[] _groupOn;
        private static readonly float[] _amount;
        public static int Budget;
        public static float Range;
        private static int _version;
        /// <summary>
        /// The instance the static entry points emit through; every entry point here returns early
        /// when it is null.
        /// </summary>
        private static SwingFx _it;
        private static Vector3 _eye;
        private static bool _eyeKnown;
        private float _ownAcc;
        private static bool _frameFaulted;
        private static readonly System.Collections.Generic.List<ParticleSystemVertexStream> SoftStreams;
        private static readonly System.Collections.Generic.List<ParticleSystemVertexStream> GoopStreams;
        private static Shader _softSh, _goopSh, _glowSh;
        private static bool _shadersLooked;

        /// <summary>
        /// Logs only the first exception; the callers' catch blocks still return normally after
        /// this.
        /// </summary>
        private static void FireFault(System.Exception e)
        {
            if (_fireFaulted) return;
            _fireFaulted = true;
            Debug.LogError("[SWING] effects layer · fire and powers: " + e);
        }

        /// <summary>
        /// Dereferences _it, so each caller tests _it for null before reading this.
        /// </summary>
        private static bool FireLive => Live(Group.Fire) && _it._fSmoke != null;

        // four colour keys (the last at 1), alpha keys as (time, value) pairs
        private static ParticleSystem.MinMaxGradient Ramp(Color a, float ta, Color b, float tb, Color c, float tc, Color d, params float[] alphaTv)
        {
            // Builds a Gradient from exactly four colour keys and as many alpha keys as there are
            // (time, value) pairs.
            var g = new Gradient();
            var alpha = new GradientAlphaKey[alphaTv.Length / 2];
            // Pairs are read as time then value, so Ramp(..., 0f, 0f, 0.2f, 1f, 1f, 0f) gives
            // alpha 0 at 0, 1 at 0.2 and 0 at 1; an odd trailing number is dropped by the integer
            // division.
            for (int i = 0; i < alpha.Length; i++) alpha[i] = new GradientAlphaKey(alphaTv[i * 2 + 1], alphaTv[i * 2]);
            g.SetKeys(new[] { new GradientColorKey(a, ta), new GradientColorKey(b, tb), new GradientColorKey(c, tc), new GradientColorKey(d, 1f) }, alpha);
            return new ParticleSystem.MinMaxGradient(g);
        }

        /// <summary>
        /// Re-applies trail ratio and lifetime to the molten and spark systems; with V2 a larger
        /// share of particles get trails (0.9 and 0.8 against 0.7 and 0.55).
        /// </summary>
        private void RecapFire()
        {
            if (_fMolten != null)
            {
                // Unity's module structs write straight through to their particle system, so
                // setting tr changes _fMolten without assigning it back.
                var tr = _fMolten.trails;
                tr.ratio = V2 ? 0.9f : 0.7f;
                tr.lifetime = new ParticleSystem.MinMaxCurve(0.035f, 0.07f);
            }
            if (_fSpark != null)
            {
                var tr = _fSpark.trails;
                tr.ratio = V2 ? 0.8f : 0.55f;
                tr.lifetime = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
            }
        }

        /// <summary>
        /// Excludes layers 2, 5 and 30 from raycasts; in Unity's default layers 2 is Ignore Raycast
        /// and 5 is UI.
        /// </summary>
        private const int FireMask = ~((1 << 2) | (1 << 5) | (1 << 30));

        // soot mark: a soft dark plume on the nearest wall, one per 60 cm grid cell
        private Material _sootMat;
        /// <summary>
        /// Builds the soot texture and material once and returns the cached material on later
        /// calls.
        /// </summary>
        private Material SootMat()
        {
            if (_sootMat != null) return _sootMat;
            var t = new Texture2D(64, 128, TextureFormat.RGBA32, true) { name = "FxSoot", hideFlags = HideFlags.DontSave };
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[64 * 128];
            for (int y = 0; y < 128; y++) for (int x = 0; x < 64; x++)
            {
                // ax runs from -1 at the left column to 1 at the right; a runs from 0 at the
                // bottom row to 1 at the top.
                float ax = (x + 0.5f) / 64f * 2f - 1f;
                float a = (y + 0.5f) / 128f;
                // The half-width grows from 0.45 at the bottom to 0.95 at the top, so the plume
                // flares as it rises.
                float half = Mathf.Lerp(0.45f, 0.95f, a);
                // Edges fade over 35% of the half-width: at a = 0.5, half = 0.7, and a column at
                // |ax| = 0.5 gets (0.7 - 0.5) / 0.245 ≈ 0.82.
                float m = Mathf.Clamp01((half - Mathf.Abs(ax)) / (0.35f * half));
                // Fades in over the bottom sixth of the texture (a * 6 reaches 1 at a ≈ 0.17) and
                // falls to zero at the top through (1 - a)^0.7.
                m *= Mathf.Clamp01(a * 6f) * Mathf.Pow(1f - a, 0.7f);
                m *= 0.55f + 0.45f * Mathf.PerlinNoise(x * 0.18f, y * 0.06f);
                // A near-black grey between 6 and 20 out of 255, broken up by a second noise
                // field.
                byte v = (byte)(6f + 14f * Mathf.PerlinNoise(x * 0.3f + 3f, y * 0.1f));
                px[y * 64 + x] = new Color32(v, v, v, (byte)(Mathf.Clamp01(m) * 200f));
            }
            // Apply(true, true) builds the mipmaps and then drops the CPU-side copy of the pixels.
            t.SetPixels32(px); t.Apply(true, true);
            var sh = Shader.Find("Particles/Standard Unlit"); if (sh == null) sh = Shader.Find("Sprites/Default");
            _sootMat = new Material(sh) { name = "Fx soot", mainTexture = t, color = Color.white };
            if (_sootMat.HasProperty("_Mode")) _sootMat.SetFloat("_Mode", 2f);
            _sootMat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            _sootMat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            _sootMat.SetInt("_ZWrite", 0);
            _sootMat.EnableKeyword("_ALPHABLEND_ON");
            // 2981 sits just below Unity's Transparent queue at 3000, so the marks draw before
            // ordinary transparent objects.
            _sootMat.renderQueue = 2981;
            return _sootMat;
        }
        private void Soot(Vector3 at, Vector3 n, float size)
        {
            // Packs the floored 60 cm cell indices of x, y and z into one key; (1.3, 0.2, -0.7)
            // gives cells (2, 0, -2).
            long key = ((long)Mathf.FloorToInt(at.x / 0.6f) << 42) ^ ((long)Mathf.FloorToInt(at.y / 0.6f) << 21) ^ Mathf.FloorToInt(at.z / 0.6f);
            if (_sootAt.TryGetValue(key, out var t) && Time.time < t) return;   // one mark per cell every 2.5 s
            _sootAt[key] = Time.time + 2.5f;
            // Past 4000 entries the whole map is cleared, which also drops every cell's cooldown.
            if (_sootAt.Count > 4000) _sootAt.Clear();
            var outn = n; var p = at;
            if (Mathf.Abs(n.y) > 0.6f)              // floor or ceiling: mark the nearest wall instead; nothing near → skip
            {
                // hd starts at 1 m and shrinks to each hit's distance, so of the four horizontal
                // probes the nearest wall wins.
                bool hit = false; float hd = 1f;
                var dirs = new[] { Vector3.forward, Vector3.back, Vector3.right, Vector3.left };
                foreach (var dd in dirs)
                    if (Physics.Raycast(at + Vector3.up * 0.5f, dd, out var hh, hd, FireMask, QueryTriggerInteraction.Ignore) && Mathf.Abs(hh.normal.y) < 0.3f && hh.collider.attachedRigidbody == null) { hd = hh.distance; p = hh.point - Vector3.up * 0.5f; outn = hh.normal; hit = true; }
                if (!hit) return;
            }
            // Only the horizontal part of the normal is kept; a normal with no horizontal part
            // leaves nothing to orient the mark, so it is skipped.
            outn.y = 0f; if (outn.sqrMagnitude < 0.0001f) return; outn.Normalize();
            var up = Vector3.Cross(Vector3.up, outn).normalized;   // horizontal in the surface
            // Width is size clamped to 0.3–2 m times 1–1.4, and height is 1.8–2.6 times the width;
            // size 1 gives a mark 1–1.4 m wide and at most about 3.6 m tall.
            float w = Mathf.Clamp(size, 0.3f, 2f) * Rr(1f, 1.4f), hpx = w * Rr(1.8f, 2.6f);
            const float soot = 0.011f;
            // The bottom edge sits 11–15 mm out along the normal, in front of the wall, and 10 cm
            // below the burning point.
            var bot = p + outn * (soot + UnityEngine.Random.value * 0.004f) - Vector3.up * 0.1f;
            // Corners go bottom-left, bottom-right, top-right, top-left.
            KeepCorners(bot - up * w * 0.5f, bot + up * w * 0.5f, bot + up * w * 0.5f + Vector3.up * hpx, bot - up * w * 0.5f + Vector3.up * hpx, outn, SootMat(), new Color32(255, 255, 255, 150));
        }

        // hot sparks off a hit: a burst of small molten sparks, scaled by speed
        public static bool HotSparks(Vector3 at, int n, float speed)
        {
            // False means nothing was drawn; true is returned even when an exception is caught
            // below.
            if (_it == null || !FireLive || FromEye(at) > RangeNow) return false;
            long t0 = Tick();
            try
            {
                var ep = FireEp;
                int m = Count(Group.Fire, at, n * 0.6f);
                for (int i = 0; i < m; i++)
                {
                    ep.position = at;
                    // Mostly upward at 0.4–1.2 times speed, plus a random spread of up to 0.9
                    // times speed in any direction.
                    ep.velocity = Vector3.up * speed * Rr(0.4f, 1.2f) + UnityEngine.Random.insideUnitSphere * speed * 0.9f;
                    ep.startSize = Rr(0.004f, 0.009f) * Fine; ep.startLifetime = Rr(0.3f, 0.85f); ep.rotation = 0f; ep.startColor = Color.white;
                    _it._fMolten.Emit(ep, 1);
                }
                return true;
            }
            catch (System.Exception x) { FireFault(x); return true; }
            finally { Tock(t0); }
        }

        // one molten fragment on the fire's molten-spark system
        public static bool FireSpark(Vector3 at, Vector3 v, float life)
        {
            if (_it == null || !FireLive || _it._fMolten == null || FromEye(at) > RangeNow) return false;
            // Room acts as a keep chance: at Room = 0.3 about 70% of calls emit nothing, yet still
            // report true.
            if (UnityEngine.Random.value > Room) return true;       // over budget: dropped this time
            var ep = FireEp;
            ep.position = at; ep.velocity = v; ep.startSize = Rr(0.004f, 0.009f) * Fine; ep.startLifetime = life; ep.rotation = 0f;
            ep.startColor = Color.white;
            _it._fMolten.Emit(ep, 1);
            return true;
        }

        // two tangents perpendicular to n
        static void Frame(Vector3 n, out Vector3 t1, out Vector3 t2)
        {
            // Crosses with up unless n is nearly vertical, then with right, so the cross product
            // never collapses to zero.
            t1 = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            t2 = Vector3.Cross(n, t1);
        }

        // a material on fire: one burning-point ticking a few times a second for as long as it burns. smoke rises, embers stream off the top
        public static void Burning(Vector3 at, Vector3 n, float size, float dt)
        {
            // Size is clamped to 0.1–4 before any rate or offset is derived from it.
            if (_it == null || dt <= 0f || !FireLive) return;
            long t0 = Tick();
            try { _it.DoBurning(at, n, Mathf.Clamp(size, 0.1f, 4f), dt); }
            catch (System.Exception x) { FireFault(x); }
            finally { Tock(t0); }
        }
        private void DoBurning(Vector3 at, Vector3 n, float size, float dt)
        {
            // The soot mark is laid before the smoke check, so it still appears when the particle
            // smoke is off.
            if (Keeps) Soot(at, n, size);
            if (!SwingFire.OldSmoke) return;
            var wind = SwingFire.WindNow;
            var ep = FireEp;
            // Smoke rate grows with size and is scaled by dt; size 1 ticked with dt = 0.25 passes
            // 0.6 to Count.
            int sm = Count(Group.Fire, at, (0.6f + 1.8f * size) * dt);
            // Puffs start above the burning point, 1 m up for size 1 and 2.65 m for size 4.
            var col0 = at + Vector3.up * (0.45f + size * 0.55f);
            for (int i = 0; i < sm; i++)
            {
                ep.position = col0 + UnityEngine.Random.insideUnitSphere * size * 0.35f;
                ep.velocity = Vector3.up * Rr(1.1f, 2f) * (0.85f + 0.25f * size) + wind * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f;
                ep.startSize = Rr(0.55f, 1f) * (0.5f + size * 0.9f);
                ep.startLifetime = Rr(3.5f, 6.5f);
                ep.rotation = Rr(0, 360);
                float k = Rr(0.09f, 0.16f);      // one colour per puff
                // A dark grey tinted slightly warm, with the red channel highest and blue lowest.
                ep.startColor = new Color(k * 1.05f, k * 0.97f, k * 0.9f, Rr(0.55f, 0.8f));
                _fSmoke.Emit(ep, 1);
            }
            // Embers come at about twice the smoke rate: size 1 with dt = 0.25 passes 1.175.
            int em = Count(Group.Fire, at, (1.2f + 3.5f * size) * dt);
            for (int i = 0; i < em; i++)
            {
                // Embers start 10 cm out along the surface normal, inside a sphere of 0.4 times
                // size.
                ep.position = at + UnityEngine.Random.insideUnitSphere * size * 0.4f + n * 0.1f;
                ep.velocity = Vector3.up * Rr(1.5f, 4.5f) + UnityEngine.Random.insideUnitSphere * 1.6f + wind * 0.35f;
                ep.startSize = Rr(0.012f, 0.028f); ep.startLifetime = Rr(1.2f, 3f); ep.rotation = 0f;
                ep.startColor = Color.white;
                _fEmber.Emit(ep, 1);
            }
        }

        /// <summary>
        /// EmitParams is a struct, so each "var ep = FireEp" is a private copy; every emitter sets
        /// the fields it relies on before each Emit.
        /// </summary>
        private static readonly ParticleSystem.EmitParams FireEp = new ParticleSystem.EmitParams();

        /// <summary>
        /// The fire group's amount when fire is live and the ember system exists, otherwise 0.
        /// </summary>
        public static float FireExtras => Live(Group.Fire) && _it != null && _it._fEmber != null ? Amount(Group.Fire) : 0f;

        public static float FidK => Fid;
        public static float FineK => Fine;

        // a single ember from a fire
        public static bool FireEmber(Vector3 at, Vector3 v)
        {
            // Unlike FireSpark, which drops calls at random, this refuses outright once Room
            // reaches 0 and reports false.
            if (_it == null || !FireLive || _it._fEmber == null || FromEye(at) > RangeNow || Room <= 0f) return false;
            var ep = FireEp;
            ep.position = at; ep.velocity = v; ep.startSize = Rr(0.006f, 0.013f) * Fine; ep.startLifetime = Rr(0.8f, 1.8f); ep.rotation = 0f;
            ep.startColor = Color.white;
            _it._fEmber.Emit(ep, 1);
            return true;
        }
        public static void LaserHit(Vector3 at, Vector3 n, SwingSfx.Surface surface, bool car, float hot, float dt)
        {
            if (_it == null || dt <= 0f || !FireLive) return;
            long t0 = Tick();
            // hot is clamped to 0–1 so every rate and colour derived from it stays in range.
            try { _it.DoLaserHit(at, n, surface, car, Mathf.Clamp01(hot), dt); }
            catch (System.Exception x) { FireFault(x); }
            finally { Tock(t0); }
        }
        private void DoLaserHit(Vector3 at, Vector3 n, SwingSfx.Surface surface, bool car, float hot, float dt)
        {
            // A zero normal falls back to straight up, so the offsets along n below stay defined.
            if (n.sqrMagnitude < 1e-6f) n = Vector3.up;
            n.Normalize();
            ParticleSystem.EmitParams ep = FireEp;
            var wind = SwingFire.WindNow;
            bool blownMetal = car || surface == SwingSfx.Surface.SheetMetal || surface == SwingSfx.Surface.Steel || surface == SwingSfx.Surface.Car;
            bool dirtyMat = surface == SwingSfx.Surface.Wood || surface == SwingSfx.Surface.Cardboard || surface == SwingSfx.Surface.Fabric
                         || surface == SwingSfx.Surface.Foliage || surface == SwingSfx.Surface.Plastic || surface == SwingSfx.Surface.Drywall;
            // Water is detected by the surface type or by probing 3 cm behind the hit, along -n.
            bool onWater = surface == SwingSfx.Surface.Water || SwingFire.InWater(at - n * 0.03f);
            if (onWater)
            {
                // On water only steam is emitted: at hot = 1 and dt = 0.02 the rate passed is 1.4.
                int m = Count(Group.Fire, at, (30f + 40f * hot) * dt);
                for (int i = 0; i < m; i++)
                {
                    ep.position = at + Vector3.up * 0.05f + UnityEngine.Random.insideUnitSphere * 0.15f;
                    ep.velocity = Vector3.up * Rr(1.5f, 3.5f) + UnityEngine.Random.insideUnitSphere * 0.6f + wind * 0.3f;
                    ep.startSize = Rr(0.25f, 0.6f); ep.startLifetime = Rr(0.8f, 1.8f); ep.rotation = Rr(0, 360);
                    ep.startColor = new Color(0.9f, 0.92f, 0.95f, Rr(0.35f, 0.6f));
                    _fSteam.Emit(ep, 1);
                }
                return;
            }
            // Burnable materials throw embers; everything else throws molten sparks.
            ParticleSystem hotSys = dirtyMat ? _fEmber : _fMolten;
            // Sparks per second: metal or cars 30–100, burnable materials 20–60, anything else
            // 10–35, rising with hot.
            float sparkRate = blownMetal ? (30f + 70f * hot) : dirtyMat ? (20f + 40f * hot) : (10f + 25f * hot);
            int sc = Count(Group.Fire, at, sparkRate * dt);
            for (int i = 0; i < sc; i++)
            {
                ep.position = at + n * 0.02f;
                if (dirtyMat)
                    ep.velocity = n * Rr(1f, 3f) + Vector3.up * Rr(0.5f, 2.5f) + UnityEngine.Random.insideUnitSphere * 1.2f;
                else
                    ep.velocity = n * Rr(0.5f, 2.5f) + UnityEngine.Random.insideUnitSphere * 1.8f + Vector3.up * Rr(0.3f, 2.2f);
                ep.startSize = blownMetal ? Rr(0.006f, 0.013f) : dirtyMat ? Rr(0.006f, 0.013f) : Rr(0.004f, 0.009f);
                ep.startLifetime = blownMetal ? Rr(0.6f, 1.3f) : dirtyMat ? Rr(0.7f, 1.6f) : Rr(0.25f, 0.6f);
                ep.rotation = 0f; ep.startColor = Color.white;
                hotSys.Emit(ep, 1);
            }
            int mk = Count(Group.Fire, at, (3f + 6f * hot) * dt);
            for (int i = 0; i < mk; i++)
            {
                ep.position = at + n * 0.06f;
                ep.velocity = Vector3.up * Rr(0.6f, 1.4f) + n * 0.3f + wind * 0.3f;
                ep.startSize = Rr(0.12f, 0.3f); ep.startLifetime = Rr(1.5f, 3f); ep.rotation = Rr(0, 360);
                // Smoke over burnable materials is darker (0.12–0.2) than the lighter grey
                // (0.3–0.45) given off by other surfaces.
                float g = dirtyMat ? Rr(0.12f, 0.2f) : Rr(0.3f, 0.45f);
                ep.startColor = new Color(g, g * 0.98f, g * 0.95f, Rr(0.25f, 0.45f));
                _fSmoke.Emit(ep, 1);
            }
        }
    }
}
