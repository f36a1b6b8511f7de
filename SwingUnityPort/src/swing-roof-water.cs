using UnityEngine;

namespace Swing.UnityPort
{
    // The rooftop tank's gear: passes collisions and the per-frame water step to its street prop.
    public sealed class SwingRoofGear : MonoBehaviour
    {
        /// <summary>
        /// Set by whoever spawns the tank; while null, collisions are dropped and the first Update
        /// switches the gear off.
        /// </summary>
        public SwingStreetProp prop;
        /// <summary>
        /// Starts disabled so Update costs nothing until something turns the gear on for a spill.
        /// </summary>
        void Awake() { enabled = false; }
        void OnCollisionEnter(Collision c) { if (prop != null) prop.RoofStruck(c); }
        /// <summary>
        /// RoofWaterStep returning false ends the spill, so the gear disables itself rather than
        /// polling an empty tank.
        /// </summary>
        void Update() { if (prop == null || !prop.RoofWaterStep(Time.deltaTime)) enabled = false; }
    }

    // The tank's water: one particle system, fed by hand through EmitParams.
    internal static class SwingRoofWater
    {
        static ParticleSystem _ps;
        static ParticleSystem.EmitParams _ep;
        static Texture2D _tex;

        static ParticleSystem Ps()
        {
            // Lazily built and kept across scene loads; every jet and flood shares this one system
            // and its 4000-particle cap.
            if (_ps) return _ps;
            var go = new GameObject("~SwingRoofWater");
            Object.DontDestroyOnLoad(go);

            _ps = go.AddComponent<ParticleSystem>();
            // Cleared before setup so no particles exist while main and collision settings are
            // being changed.
            _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = _ps.main;
            m.loop = true; m.playOnAwake = false; m.maxParticles = 4000;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.startSpeed = 0f;            // velocity only ever come from EmitParams
            m.gravityModifier = 1f;
            var em = _ps.emission;
            em.enabled = false;           // the spill is bursts, not a tap
            var shape = _ps.shape;
            shape.enabled = false;

            var col = _ps.collision;
            col.enabled = true;
            col.type = ParticleSystemCollisionType.World;
            col.mode = ParticleSystemCollisionMode.Collision3D;
            col.quality = ParticleSystemCollisionQuality.Low;
            // Each collision takes 75% of the remaining lifetime, so a drop dies after a bounce or
            // two instead of pooling.
            col.lifetimeLoss = 0.75f;
            col.dampen = 0.5f;
            col.bounce = 0.15f;
            // Collision radius is half the drawn size, so drops visually sink slightly into
            // surfaces.
            col.radiusScale = 0.5f;

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            // Stretch length grows with speed: a 10 m/s drop draws about 0.35 units longer than a
            // resting one.
            r.velocityScale = 0.035f;
            r.lengthScale = 1.4f;
            var mat = new Material(Shader.Find("Sprites/Default")) { name = "Roof tank water", mainTexture = Drop() };  // vertex colour IS the colour
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.maxParticleSize = 3f;

            _ps.Play();
            return _ps;
        }

        // A 32 px soft round drop: a gaussian alpha dome over a blue-white core.
        static Texture2D Drop()
        {
            if (_tex) return _tex;
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, true) { name = "Roof tank drop" };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[32 * 32];
            for (int j = 0; j < 32; j++)
                for (int k = 0; k < 32; k++)
                {
                    // Pixel centres mapped to -1..1, so d2 is 0 at the middle and about 2 at the
                    // corners.
                    float u = (k + .5f) / 32f * 2f - 1f, v = (j + .5f) / 32f * 2f - 1f;
                    float d2 = u * u + v * v;
                    // Scaled by 1.1 and offset by 0.05 so the centre saturates to full alpha and
                    // the rim falls to exactly zero rather than a faint square edge.
                    float a = Mathf.Clamp01(Mathf.Exp(-d2 * 5f) * 1.1f - 0.05f);
                    // Red and green run from 205 at the rim to 255 at the centre, giving the white
                    // core over a blue edge.
                    byte circ = (byte)Mathf.Lerp(205f, 255f, Mathf.Exp(-d2 * 20f));
                    px[j * 32 + k] = new Color32(circ, circ, 255, (byte)(a * 255f));
                }
            // Apply(true) builds mipmaps, which the texture was created with, so distant drops
            // don't shimmer.
            tex.SetPixels32(px); tex.Apply(true);
            return _tex = tex;
        }

        // The water's pale blue, dimmed toward 0.28 at night.
        static Color Tint(float a)
        {
            // LampNight is taken as 0..1; at full night each channel is multiplied by 0.28.
            float k = Mathf.Lerp(1.0f, 0.28f, SwingTimeOfDay.LampNight);
            return new Color(0.86f * k, 0.92f * k, 1.0f * k, a);
        }

        // A burst in the outflow direction (world, out of the valve). Speed varies per
        // particle so the cone reads rooted at the valve.
        public static void Jet(Vector3 at, Vector3 outDir, float speed, float dt)
        {
            var ps = Ps();
            // 55 drops per second on average; adding Random.value before flooring carries the
            // fraction, so at 60 fps (0.92 per frame) most frames emit one and some emit none.
            int n = Mathf.FloorToInt(55f * dt + Random.value);
            for (int i = 0; i < n; i++)
            {
                _ep.position = at + Random.insideUnitSphere * 0.02f;
                // The 0.9-1.05 spread plus a small random kick keeps the stream coherent near the
                // valve and fans it further out.
                _ep.velocity = outDir * speed * Random.Range(0.9f, 1.05f) + Random.insideUnitSphere * 0.25f;
                _ep.startSize = Random.Range(0.04f, 0.08f);
                _ep.startLifetime = Random.Range(1.4f, 2.2f);
                _ep.startColor = Tint(0.7f);
                ps.Emit(_ep, 1);
            }
        }

        // The floor spill: a ring around the transform, thicker and faster the more water is left.
        public static void Flood(Transform t, float r, float y0, float head, float dt, float left)
        {
            var ps = Ps();
            // Torricelli's outflow speed sqrt(2gh) on the remaining head; the 0.2 floor keeps a
            // near-empty tank spilling at about 2 m/s.
            float speed = Mathf.Sqrt(2f * 9.81f * Mathf.Max(0.2f, head * left));
            // Rate falls from 1020 per second at full (left = 1) to 120 per second when empty.
            int n = Mathf.FloorToInt((120f + 900f * left) * dt + Random.value);
            for (int i = 0; i < n; i++)
            {
                float a = Random.value * Mathf.PI * 2f;
                Vector3 h = t.TransformDirection(new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)));
                // Spawn height rises with the remaining water level, and the radius spread of
                // 0.6-1.05 places drops around the rim.
                _ep.position = t.TransformPoint(0f, y0 + Random.Range(0f, 0.6f) * head * left, 0f) + h * r * Random.Range(0.6f, 1.05f);
                _ep.velocity = h * speed * Random.Range(0.35f, 1.0f) + Vector3.up * Random.Range(-0.5f, 1.5f) + Random.insideUnitSphere * 0.5f;
                _ep.startSize = Random.Range(0.06f, 0.16f);
                _ep.startLifetime = Random.Range(1.2f, 2.4f);
                _ep.startColor = Tint(0.75f);
                ps.Emit(_ep, 1);
            }
        }
    }
}
