/*
 * Builds two world-space particle systems on first use, an additive one for fire and an
 * alpha-blended one for smoke, which share one procedurally drawn soft disc texture. Particles are
 * emitted into them by hand. Boom throws a burst of fire particles plus many smoke puffs. Smoke
 * first offers each puff to SwingFire.TrailPuff and uses the local smoke system only when that
 * returns false. Make must run before either system is touched, and both entry points call it
 * first.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public static class SwingAircraftFx
    {
        static ParticleSystem _fire;
        static ParticleSystem _smoke;

        static void Make()
        {
            // Lazy one-time build; later calls return immediately.
            if (_fire != null) return;
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // Maps pixel centres to -1..1 so alpha is 1 minus distance from the centre,
                    // then smoothstepped; pixel (0,0) gives u = v = -0.96875, distance about 1.37,
                    // clamped to 0, while pixel (16,16) gives distance about 0.044 and alpha near
                    // 0.99.
                    float u = (x + 0.5f) / 16f - 1f;
                    float v = (y + 0.5f) / 16f - 1f;
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v));
                    a = a * a * (3f - 2f * a);
                    px[y * 32 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            _fire = Ps("AircraftFire", tex, true, 400, -0.2f);
            _smoke = Ps("AircraftSmoke", tex, false, 600, -0.05f);
        }

        static ParticleSystem Ps(string name, Texture2D tex, bool additive, int max, float gravity)
        {
            var go = new GameObject(name);
            Object.DontDestroyOnLoad(go);
            var ps = go.AddComponent<ParticleSystem>();
            // Emission and shape are disabled below, so particles appear only through Emit calls;
            // clearing first and playing at the end leaves the system running to simulate them.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.maxParticles = max;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // A negative modifier makes particles rise under normal downward gravity, fire (-0.2)
            // faster than smoke (-0.05).
            main.gravityModifier = gravity;
            main.startSpeed = 0f;

            var emission = ps.emission;
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Size grows linearly over each particle's life from 0.6 to 2.2 times its start size,
            // while alpha fades from 0.9 to 0.5 to 0 by the end.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.2f));

            var colour = ps.colorOverLifetime;
            colour.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0.5f, 0.5f), new GradientAlphaKey(0f, 1f) });
            colour.color = grad;

            var r = go.GetComponent<ParticleSystemRenderer>();
            Shader sh = additive ? SwingFire.FireShader() : Shader.Find("Sprites/Default");
            r.sharedMaterial = new Material(sh) { name = name, mainTexture = tex };
            if (additive && r.sharedMaterial.HasProperty("_Color"))
                r.sharedMaterial.SetColor("_Color", Color.white);
            r.shadowCastingMode = ShadowCastingMode.Off;

            ps.Play();
            return ps;
        }

        public static void Boom(Vector3 at, bool sea)
        {
            Make();
            var ep = default(ParticleSystem.EmitParams);
            for (int i = 0; i < 70; i++)
            {
                ep.position = at + Random.insideUnitSphere * 3f;
                ep.velocity = Random.insideUnitSphere * 14f + Vector3.up * 6f;
                ep.startSize = Random.Range(3f, 8f);
                ep.startLifetime = Random.Range(0.6f, 1.5f);
                // Sea hits use a pale blue-white spray colour; land hits pick a random colour
                // between yellow-orange and deep orange.
                ep.startColor = sea
                    ? new Color(0.9f, 0.95f, 1f, 1f)
                    : Color.Lerp(new Color(1f, 0.85f, 0.4f), new Color(1f, 0.35f, 0.1f), Random.value);
                _fire.Emit(ep, 1);
            }
            for (int i = 0; i < 40; i++)
                Smoke(at + Random.insideUnitSphere * 4f);
        }

        public static void Smoke(Vector3 at)
        {
            // If SwingFire.TrailPuff accepts the puff, the method returns without building or
            // using the local systems.
            if (SwingFire.TrailPuff(at, Random.insideUnitSphere * 3f + Vector3.up * 4f, Random.Range(1.4f, 3f))) return;
            Make();
            var ep = new ParticleSystem.EmitParams
            {
                position = at,
                velocity = Random.insideUnitSphere * 3f + Vector3.up * 4f,
                startSize = Random.Range(4f, 9f),
                startLifetime = Random.Range(3f, 6f),
                startColor = new Color(0.03f, 0.028f, 0.026f, 0.86f)
            };
            _smoke.Emit(ep, 1);
        }
    }
}
