using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The high dive: falling fast toward open sea from height, he tucks into a dive (the air
    /// blend), goes in clean without the big splash, and streamlines under for a moment after
    /// (the under blend), braking less than a belly flop. Skimming is a fast, flat run just over
    /// the water, which the swim leaves alone.
    /// </summary>
    public sealed class SwingDive : MonoBehaviour
    {
        const float U = 6.76f;
        const float SeaLevel = -2.0710058f;
        const float StreamFor = 1.5f;      // seconds of streamline after a clean entry

        public static bool Enabled = true;
        public static float AirBlend { get; private set; }
        public static float UnderBlend { get; private set; }
        public static float PitchDeg { get; private set; }
        public static float LensFov { get; private set; }
        public static float LimbLoose { get; private set; } = 0.3f;
        public static bool Skimming { get; private set; }
        public static bool Committed => AirBlend > 0.5f;
        public static float Weight => Mathf.Max(AirBlend, UnderBlend);
        /// <summary>The plunge's drag after a clean entry; 0 leaves the swim's own.</summary>
        public static float PlungeDrag => UnderBlend > 0f ? 0.12f : 0f;

        static SwingDive _it;
        SwingPlayerMotor _motor;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (_it != null || Object.FindFirstObjectByType<SwingDive>() != null) return;
            var go = new GameObject("~SwingDive") { hideFlags = HideFlags.HideInInspector };
            Object.DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingDive>();
        }

        void Update()
        {
            float dt = Time.deltaTime;
            UnderBlend = Mathf.MoveTowards(UnderBlend, 0f, dt / StreamFor);
            if (_motor == null) _motor = FindFirstObjectByType<SwingPlayerMotor>();
            bool dive = false;
            Skimming = false;
            if (_motor != null && Enabled && !_motor.Grounded)
            {
                Vector3 p = _motor.transform.position, v = _motor.Velocity;
                if (!SwingOcean.IsLand(p.x * U, p.z * U))
                {
                    float height = p.y - (SeaLevel + SwingOcean.HeightAt(p.x, p.z));
                    float flat = new Vector2(v.x, v.z).magnitude;
                    // Committed when the water is 6 m or more below and under three seconds away.
                    dive = v.y < -8f && height > 6f && height < -v.y * 3f;
                    Skimming = height < 1.5f && height > -0.3f && flat > 18f && Mathf.Abs(v.y) < 4f;
                    PitchDeg = Mathf.Max(-88f, Mathf.Atan2(v.y, Mathf.Max(0.01f, flat)) * Mathf.Rad2Deg);
                    LensFov = 8f * AirBlend * Mathf.Clamp01(-v.y / 30f);
                    LimbLoose = Mathf.Lerp(0.3f, 0.04f, Mathf.Clamp01(v.magnitude / 15f));
                }
            }
            AirBlend = Mathf.MoveTowards(AirBlend, dive ? 1f : 0f, dt * 2f);
            if (AirBlend <= 0f) LensFov = 0f;
        }

        /// <summary>
        /// He meets the water at p with this velocity: a committed dive into the sea goes in
        /// clean (a small splash, then the streamline), and true is returned so the swim skips
        /// its own big splash.
        /// </summary>
        public static bool Entry(Vector3 p, Vector3 vel, float surface, bool pond)
        {
            if (pond || !Enabled || AirBlend < 0.5f) return false;
            SwingBoats.Splash(new Vector3(p.x, surface, p.z), Vector3.down * vel.magnitude * 0.2f, 0.6f);
            UnderBlend = 1f;
            AirBlend = 0f;
            Debug.Log($"[SWING] dive · in clean at {vel.magnitude:0} m/s");
            return true;
        }
    }
}
