namespace Swing.UnityPort
{
    using UnityEngine;
    using UnityEngine.Rendering;

    /// <summary>The open air drawn behind the room: a gradient up the screen, a sun and its glare, clouds, a night with the moon and
    /// stars, and the horizon's city glow that follows the power grid. It is GLOBALS ONLY, published once a frame: no per-frame
    /// material allocation.</summary>
    public static class SwingSky
    {
        static Material _mat;
        static bool _tried;
        static Vector4 _night;

        // ---- the shader globals the sky publishes ----
        static readonly int SpaceId = Shader.PropertyToID("_SkySpace"), SunId = Shader.PropertyToID("_SkySun"), MoonId = Shader.PropertyToID("_SkyMoon"),
            ZenithId = Shader.PropertyToID("_SkyZenith"), HorizonId = Shader.PropertyToID("_SkyHorizon"), AntiId = Shader.PropertyToID("_SkyAnti"),
            SunColorId = Shader.PropertyToID("_SkySunColor"), CloudId = Shader.PropertyToID("_SkyCloud"), NightId = Shader.PropertyToID("_SkyNight"),
            CityGlowId = Shader.PropertyToID("_SkyCityGlow"), OnId = Shader.PropertyToID("_SkyOn");

        /// <summary>Publish the space values (_SkySpace = k, k·dip, 28, 0).</summary>
        public static void Space(float k, float dip)
        {
            // Clamping k also caps the second component: k times the clamped dip never exceeds k.
            k = Mathf.Clamp01(k);
            Shader.SetGlobalVector(SpaceId, new Vector4(k, k * Mathf.Clamp01(dip), 28f, 0f));
        }

        /// <summary>The shared sky material (Swing/Sky), built once — null on a platform whose shader cannot run (the solid-colour clear remains).</summary>
        public static Material Material
        {
            get
            {
                // _tried makes a failed lookup final, so an unsupported shader is looked up and
                // logged only once per session.
                if (_mat || _tried) return _mat;
                _tried = true;
                Shader sh = Shader.Find("Swing/Sky");
                if (sh != null && sh.isSupported)
                { _mat = new Material(sh) { name = "SwingSky", hideFlags = HideFlags.HideAndDontSave }; Debug.Log("[SWING] sky · on: gradient, sun, moon, stars and cloud (Swing/Sky)"); }
                else Debug.LogWarning("[SWING] sky · Swing/Sky " + (sh == null ? "is missing" : "will not run here") + ": the sky is the fog's colour, as before.");
                return _mat;
            }
        }

        /// <summary>A colour converted to the shader's lighting space (linear when the project renders in linear colour space).</summary>
        static Vector4 Lin(Color c)
        {
            // Colours are given in gamma space; in a linear project they are converted so the
            // shader gets matching values.
            if (QualitySettings.activeColorSpace == ColorSpace.Linear) c = c.linear;
            return new Vector4(c.r, c.g, c.b, 1f);
        }

        /// <summary>Publish one frame of the room's lighting (called once a frame — every sky pixel reads these vectors, so they must
        /// already be IN shader space).</summary>
        public static void Publish(Vector3 toSun, Color sunColor, float disc, Vector3 toMoon, float moon,
            Color zenith, Color horizon, Color anti, float cover, float storm, float haze, float stars, float cityGlow)
        {
            // SunDir is stored even when the sky is off, so other readers still get this frame's
            // direction.
            toSun.Normalize(); toMoon.Normalize(); SunDir = toSun;
            bool on = Material != null;
            Shader.SetGlobalFloat(OnId, on ? 1f : 0f);    // whether the sky layer is drawn this frame
            if (!on) return;                              // the platform cannot run the shader: the fog colour stays the sky
            // The w component repeats the sun's height, toSun.y, so the shader can read elevation
            // without rebuilding the vector.
            Shader.SetGlobalVector(SunId, new Vector4(toSun.x, toSun.y, toSun.z, toSun.y));
            Shader.SetGlobalVector(MoonId, new Vector4(toMoon.x, toMoon.y, toMoon.z, Mathf.Clamp01(moon)));
            Shader.SetGlobalVector(ZenithId, Lin(zenith));
            Shader.SetGlobalVector(HorizonId, Lin(horizon));
            Shader.SetGlobalVector(AntiId, Lin(anti));
            Vector4 sc = Lin(sunColor); sc.w = disc;      // w = how much of the sun disc shows
            Shader.SetGlobalVector(SunColorId, sc);
            Shader.SetGlobalVector(CloudId, new Vector4(Mathf.Clamp01(cover), Mathf.Clamp01(storm),
                0.004f + 0.010f * Mathf.Clamp01(storm),                       // z = grows with storm
                Mathf.Lerp(1100f, 850f, Mathf.Clamp01(storm))));              // w = the high deck's footprint size by storm
            // w is carried over from the previous value, so the flash level Flash set is not reset
            // by a publish.
            _night = new Vector4(Mathf.Clamp01(stars), Mathf.Clamp01(haze), Mathf.Clamp01(cityGlow), _night.w);
            Shader.SetGlobalVector(NightId, _night);
            // The city glow is rewritten every frame, so grid changes show up even if GridChanged
            // is not called on its own.
            GridChanged();                                // the horizon city glow
        }

        /// <summary>_SkyCityGlow = a warm tone scaled by 0.35·SwingJobPowerGrid.LitShare — the ONE place the grid-driven horizon glow is
        /// computed, so a blackout-driven relight refreshes it. GLOBALS ONLY — no material construction per edit.</summary>
        public static void GridChanged()
        {
            // Example: a LitShare of 1 gives (0.35, 0.217, 0.133) before any linear conversion.
            Shader.SetGlobalVector(CityGlowId, Lin(new Color(1f, 0.62f, 0.38f) * (0.35f * SwingJobPowerGrid.LitShare)));
        }

        /// <summary>The room's flicker pass sets a flash amount (_SkyNight.w); a repeated value skips the write.</summary>
        public static void Flash(float amount)
        {
            // Changed-only global writes: a compare against the held value skips the setter when the value is already at rest.
            if (Mathf.Approximately(_night.w, amount)) return;
            // Publish carries this w forward, so the flash stays set until Flash is called with a
            // new amount.
            _night.w = amount;            // this is SwingSky's _night.w SEAT
            Shader.SetGlobalVector(NightId, _night);
        }

        /// <summary>The sun's direction this frame, as published.</summary>
        public static Vector3 SunDir { get; private set; } = new Vector3(0.3f, 0.8f, 0.4f).normalized;
    }
}
