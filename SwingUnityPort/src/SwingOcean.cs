using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The sea round the island. The start makes it; the rest of the game asks it statically:
    /// where the land ends (<see cref="IsLand"/>, source units), how high the water stands at a
    /// point (<see cref="HeightAt"/>, world units above sea level) and what the weather and the
    /// settings have made of the waves. The waves are three long-crested swells summed, running
    /// down the wind on the sea's own clock, and calmed near the berths that ask for shelter.
    /// </summary>
    public sealed class SwingOcean : MonoBehaviour
    {
        const float U = 6.76f;
        const float G = 9.81f;

        // Settings (the menu's sea rows).
        public static float WaveHeight = 1.2f;     // metres crest to trough
        public static float WaveLength = 48f;      // metres, the main swell
        public static float Chop = 0.35f;          // 0 rolling .. 1 sharp
        public static float Wind = 225f;           // degrees; the waves run along (cos, sin)
        public static float WaveSpeed = 1f;        // the sea clock's rate
        public static float Foam = 0.5f;
        public static float Ripple = 0.5f;

        // The weather's share, written by SwingWeather.
        public static float WeatherHeight = 1f;
        public static float WeatherChop;
        public static float WeatherFoam;

        /// <summary>Shown time minus the live clock (a replay or the room's clock); the shaders get the same.</summary>
        public static float TimeShift;
        /// <summary>The replay's shift while a recorded moment is shown, NaN otherwise; the waves follow it.</summary>
        public static float ReplayShift = float.NaN;

        /// <summary>The island's half extents and the ground's full extents, source units; 0 until configured.</summary>
        public static float ShoreX, ShoreZ, GroundX, GroundZ;

        static SwingOcean _it;
        static double _clock;          // the sea's own clock, advanced at WaveSpeed
        static double _followGap;      // the room's sea clock minus ours while following a room
        static readonly Vector4[] _shelter = new Vector4[3];   // x, z, radius, calm factor
        static Texture2D _ripples;
        Color _fog = Color.gray;
        float _tone;

        void Awake()
        {
            _it = this;
            for (int i = 0; i < _shelter.Length; i++) _shelter[i] = new Vector4(0f, 0f, 0f, 1f);
        }

        void OnDestroy()
        {
            if (_it == this) _it = null;
        }

        void Update()
        {
            _clock += Time.deltaTime * WaveSpeed;
        }

        /// <summary>
        /// The island from the city grid: half a cell of waterfront beyond the outer blocks on
        /// each side, and a ground plane covering the whole island box. Source units.
        /// </summary>
        public static void Configure(float cellXSource, float cellZSource, int cityRadius)
        {
            ShoreX = (cityRadius + 1f) * cellXSource;
            ShoreZ = (cityRadius + 1f) * cellZSource;
            GroundX = ShoreX * 2f;
            GroundZ = ShoreZ * 2f;
            Debug.Log($"[SWING] ocean · shore at ±{ShoreX:0} × ±{ShoreZ:0} (radius {cityRadius})");
        }

        /// <summary>Land is the city's coastline and the outlying islands; all else is sea. Source units.</summary>
        public static bool IsLand(float xSource, float zSource) => SwingShoreline.IsLand(xSource, zSource);

        /// <summary>The water's height above sea level at a world point, now.</summary>
        public static float HeightAt(float x, float z)
        {
            float t = (float)(_clock + _followGap) + (float.IsNaN(ReplayShift) ? 0f : ReplayShift * WaveSpeed);
            float chop = Mathf.Clamp01(Chop + WeatherChop);
            float a1 = 1f, a2 = 0.3f + 0.4f * chop, a3 = 0.35f * chop;
            float half = 0.5f * WaveHeight * WeatherHeight * ShelterK(x, z) / (a1 + a2 + a3);
            float w = Wind * Mathf.Deg2Rad, len = Mathf.Max(1f, WaveLength);
            return half * (a1 * Swell(x, z, t, w, len)
                + a2 * Swell(x, z, t, w + 0.45f, len * 0.61f)
                + a3 * Swell(x, z, t, w - 0.7f, len * 0.37f));
        }

        // One deep-water swell: its speed follows its length (ω² = g k).
        static float Swell(float x, float z, float t, float dir, float len)
        {
            float k = 2f * Mathf.PI / len;
            float along = x * Mathf.Cos(dir) + z * Mathf.Sin(dir);
            return Mathf.Sin(k * along - Mathf.Sqrt(G * k) * t);
        }

        /// <summary>
        /// A calm spot in slot i: the waves drop to k of the open sea's within 0.4 of the radius
        /// and ease back to full at the radius. Radius 0 with k 1 clears the slot.
        /// </summary>
        public static void Shelter(int slot, Vector3 at, float radius, float k)
        {
            if (slot < 0 || slot >= _shelter.Length) return;
            _shelter[slot] = new Vector4(at.x, at.z, radius, k);
        }

        /// <summary>The share of the open sea's waves left at a world point by the shelters.</summary>
        public static float ShelterK(float x, float z)
        {
            float k = 1f;
            foreach (Vector4 s in _shelter)
            {
                if (s.z <= 0f) continue;
                float d = Mathf.Sqrt((x - s.x) * (x - s.x) + (z - s.y) * (z - s.y));
                float f = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(s.z * 0.4f, s.z, d));
                k = Mathf.Min(k, Mathf.Lerp(s.w, 1f, f));
            }
            return k;
        }

        /// <summary>
        /// The sea state on the Douglas scale (fractional) from the crest-to-trough height the
        /// settings and the weather make.
        /// </summary>
        public static float SeaState
        {
            get
            {
                float h = WaveHeight * WeatherHeight;
                float[] top = { 0f, 0.1f, 0.5f, 1.25f, 2.5f, 4f, 6f, 9f, 14f };
                for (int i = 1; i < top.Length; i++)
                    if (h < top[i]) return i - 1 + (h - top[i - 1]) / (top[i] - top[i - 1]);
                return top.Length - 1;
            }
        }

        /// <summary>The sea's clock (seconds), to hand to a room; false while there is no sea running.</summary>
        public static bool SeaNow(out double seconds)
        {
            seconds = _clock + _followGap;
            return _it != null && _it.isActiveAndEnabled;
        }

        /// <summary>A room's sea clock: ours is read through the gap to it from now on.</summary>
        public static void FollowSea(double roomSeconds)
        {
            _followGap = roomSeconds - _clock;
        }

        /// <summary>Out of the room: back on our own clock.</summary>
        public static void LeaveSea()
        {
            _followGap = 0d;
        }

        /// <summary>A tiling ripple detail (height in red, its slopes in green and blue), made once.</summary>
        public static Texture2D Ripples
        {
            get
            {
                if (_ripples != null) return _ripples;
                const int n = 64;
                var tex = new Texture2D(n, n) { name = "SwingOceanRipples", wrapMode = TextureWrapMode.Repeat };
                float H(int i, int j)
                {
                    float u = (i & (n - 1)) * 2f * Mathf.PI / n, v = (j & (n - 1)) * 2f * Mathf.PI / n;
                    return 0.5f + 0.2f * Mathf.Sin(3f * u + 2f * v) + 0.15f * Mathf.Sin(5f * v - 4f * u + 1.3f)
                        + 0.1f * Mathf.Sin(7f * u + 9f * v + 2.1f);
                }
                for (int j = 0; j < n; j++)
                    for (int i = 0; i < n; i++)
                        tex.SetPixel(i, j, new Color(H(i, j), 0.5f + 2f * (H(i + 1, j) - H(i - 1, j)),
                            0.5f + 2f * (H(i, j + 1) - H(i, j - 1)), 1f));
                tex.Apply();
                return _ripples = tex;
            }
        }

        /// <summary>The sky's fog colour and the sea's tone for this hour, handed on to the water's shaders.</summary>
        public void ApplyTimeOfDay(Color fog, float tone)
        {
            _fog = fog;
            _tone = tone;
            Shader.SetGlobalColor("_SwingSeaFog", _fog);
            Shader.SetGlobalFloat("_SwingSeaTone", _tone);
        }
    }
}
