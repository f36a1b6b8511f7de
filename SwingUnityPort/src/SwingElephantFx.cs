/*
 * Spawns elephant water spray, splashes and dust as particles on demand, each public call lazily
 * creating one of two shared world-space particle systems on first use. Water and Dust turn a
 * per-second rate into whole particles through fractional accumulators that carry the remainder
 * across frames, while Splash emits one burst scaled by size. Make builds each system with
 * emission off, so particles appear only through Emit, and gives it a material whose texture Soft
 * draws procedurally. Colours are scaled by SwingLitAt.At at the emit point before use.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    // The elephant's exhaust (dust/mud) and wash (water trail). Two small particle systems.
    public static class SwingElephantFx
    {
        /// <summary>
        /// Kept across scene loads; null means the system has not been built yet.
        /// </summary>
        static ParticleSystem _water, _dust;
        /// <summary>
        /// Fractional particle counts left over from earlier frames, always below one after each
        /// call.
        /// </summary>
        static float _waterAcc, _dustAcc;

        /// <summary>
        /// Clears the statics at subsystem registration, so a play session started without a domain
        /// reload has no stale systems and no leftover fractions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _dust = null; _water = null; _waterAcc = _dustAcc = 0; }

        static ParticleSystem Make(string name, bool water)
        {
            var go = new GameObject(name + "~nomerge");
            Object.DontDestroyOnLoad(go);
            var p = go.AddComponent<ParticleSystem>();
            // Stopping and clearing first means nothing plays before setup; with emission disabled
            // below, only Emit calls create particles.
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = p.main;
            main.loop = false; main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = water ? 900 : 700;
            main.gravityModifier = water ? 1f : 0.06f;
            main.startLifetime = water ? 1.1f : 2.6f;
            var emission = p.emission; emission.enabled = false;
            var shape = p.shape; shape.enabled = false;
            var col = p.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            // Water starts at 0.85 alpha and fades out, while dust starts invisible, peaks at 0.55
            // by 12% of its life, then fades.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                water ? new[] { new GradientAlphaKey(.85f, 0f), new GradientAlphaKey(.7f, .6f), new GradientAlphaKey(0f, 1f) }
                      : new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(.55f, .12f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            // Spray shrinks as it falls; limit-velocity slows it down over its life.
            var szl = p.sizeOverLifetime; szl.enabled = true;
            szl.size = new ParticleSystem.MinMaxCurve(1f, water
                ? AnimationCurve.Linear(0, 1, 1, .6f)            // falls off
                : AnimationCurve.EaseInOut(0, .4f, 1, 2.2f));    // puffs open like smoke
            // Dust is capped at 2.5 units per second and damped harder, so it slows to a drift;
            // water keeps most of its speed up to 30.
            var lim = p.limitVelocityOverLifetime; lim.enabled = true;
            lim.dampen = water ? 0.04f : 0.12f; lim.limit = water ? 30f : 2.5f;

            var r = go.GetComponent<ParticleSystemRenderer>();
            // Falls back to Sprites/Default when the particle shader cannot be found.
            var mat = new Material(Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default"))
            { name = name, hideFlags = HideFlags.DontSave, mainTexture = Soft(water) };
            if (mat.HasProperty("_Mode")) mat.SetFloat("_Mode", 2f);   // Fade
            // Standard alpha blending with depth writes off, drawn in the transparent queue
            // (3000).
            mat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            mat.SetInt("_ZWrite", 0); mat.EnableKeyword("_ALPHABLEND_ON");
            mat.renderQueue = 3000;
            r.sharedMaterial = mat;
            r.renderMode = water ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
            // Water particles are stretched along their velocity, so fast drops draw as streaks.
            if (water) { r.velocityScale = 0.04f; r.lengthScale = 1.2f; }
            r.shadowCastingMode = ShadowCastingMode.Off;
            p.Play();
            return p;
        }

        static Texture2D Soft(bool water)
        {
            var soft = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = water ? "ElephantDrop" : "ElephantDust" };
            soft.wrapMode = TextureWrapMode.Clamp; soft.hideFlags = HideFlags.DontSave;
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // Maps pixel centres to the range -1..1; for example x = 0 gives (0.5 / 64) * 2 -
                // 1 ≈ -0.984.
                float u = (x + .5f) / 64 * 2 - 1, v = (y + .5f) / 64 * 2 - 1;
                float d = Mathf.Sqrt(u * u + v * v);
                float noise = water ? 1f : 0.6f + 0.4f * Mathf.PerlinNoise(x * .13f, y * .13f);   // dust breaks up
                // The water disc fades to zero at radius 1 and the dust disc at 0.9, with dust
                // alpha broken up by Perlin noise between 0.6 and 1.
                float a = Mathf.Clamp01((water ? 1f : 0.9f) - d) * noise;
                // At d = 0.8, water gives (1 - 0.8) * 2.5 = 0.5; at d = 0.5 with noise 1, dust
                // gives 0.4² = 0.16.
                a = water ? Mathf.Clamp01(a * 2.5f) : a * a;          // water is solid; dust thins out
                px[y * 64 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(a) * 255f));
            }
            soft.SetPixels32(px);
            // Rebuilds mipmaps and leaves the texture readable.
            soft.Apply(true, false);
            return soft;
        }

        static Color Lit(Vector3 at, Color c)
        {
            // Scales only RGB by the light factor, keeping alpha.
            float l = SwingLitAt.At(at, Vector3.zero);
            return new Color(c.r * l, c.g * l, c.b * l, c.a);
        }

        public static void Water(Vector3 at, Vector3 dir, float rate, float dt)
        {
            if (_water == null) _water = Make("~ElephantWater", true);
            // 18 particles per unit of rate per second; rate 1 at dt 0.02 adds 0.36, so one
            // particle comes out about every third frame.
            _waterAcc += rate * 18 * dt;
            int n = Mathf.FloorToInt(_waterAcc); _waterAcc -= n;
            if (n <= 0) return;
            var c = Lit(at, new Color(0.78f, 0.86f, 0.90f, 1f));
            var ep = new ParticleSystem.EmitParams();
            for (int i = 0; i < n; i++)
            {
                ep.position = at + Random.insideUnitSphere * 0.04f;
                // Direction is jittered by up to 0.22, renormalized, then given a speed of 3.5 to
                // 6.5.
                ep.velocity = (dir + Random.insideUnitSphere * 0.22f).normalized * Random.Range(3.5f, 6.5f);
                ep.startSize = Random.Range(0.025f, 0.06f);
                ep.startLifetime = Random.Range(0.8f, 1.3f);
                ep.startColor = c;
                _water.Emit(ep, 1);
            }
        }

        public static void Splash(Vector3 at, float size)
        {
            // A NaN height skips the splash entirely.
            if (float.IsNaN(at.y)) return;
            if (_water == null) _water = Make("~ElephantWater", true);
            var c = Lit(at, new Color(0.78f, 0.86f, 0.90f, 1f));
            var ep = new ParticleSystem.EmitParams();
            // Size 1 gives 10 particles; sizes below 0.05 round to zero and emit none.
            int n = Mathf.RoundToInt(10 * size);
            for (int i = 0; i < n; i++)
            {
                Vector2 d = Random.insideUnitCircle.normalized;
                // Particles start on a ring of radius 0.28 × size and fly outward and upward, both
                // scaled by size.
                ep.position = at + new Vector3(d.x, 0, d.y) * .28f * size;
                ep.velocity = new Vector3(d.x * Random.Range(0.4f, 1.2f), Random.Range(1.2f, 2.6f), d.y * Random.Range(0.4f, 1.2f)) * size;
                ep.startSize = Random.Range(0.03f, 0.07f); ep.startLifetime = Random.Range(0.4f, 0.8f);
                ep.startColor = c; _water.Emit(ep, 1);
            }
        }

        public static void Dust(Vector3 at, Vector3 dir, float rate, float dt, bool mud = false)
        {
            if (_dust == null) _dust = Make("~ElephantDust", false);
            // Dust uses 6 particles per unit of rate per second, a third of the water rate.
            _dustAcc += rate * 6 * dt;
            int n = Mathf.FloorToInt(_dustAcc); _dustAcc -= n;
            if (n <= 0) return;
            var c = Lit(at, mud ? new Color(0.30f, 0.24f, 0.16f, 1f) : new Color(0.70f, 0.60f, 0.43f, 1f));
            var ep = new ParticleSystem.EmitParams();
            for (int i = 0; i < n; i++)
            {
                ep.position = at + Random.insideUnitSphere * 0.1f;
                ep.velocity = (dir + Random.insideUnitSphere * 0.5f).normalized * Random.Range(1.5f, 3.5f);
                // Mud halves both size and lifetime, giving smaller, shorter-lived clumps.
                ep.startSize = Random.Range(0.35f, 0.8f) * (mud ? 0.5f : 1f);
                ep.startLifetime = Random.Range(1.6f, 3.2f) * (mud ? 0.5f : 1f);
                ep.rotation = Random.value * 360f;
                ep.startColor = c;
                _dust.Emit(ep, 1);
            }
        }
    }
}
