using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The owner of the world clock. Systems ask for a time scale through the static holds
    /// (a pause, a frozen map, a title card, a story ask, an override, the weapon wheel) and
    /// this picks the one that wins each frame and writes Time.timeScale. When nothing holds
    /// the clock it hands it back at 1 once and then leaves it alone. Made by the start.
    /// </summary>
    public sealed class SwingSpiderSense : MonoBehaviour
    {
        /// <summary>A time scale someone holds; negative means nobody holds it.</summary>
        public static float Override = -1f;
        /// <summary>The pause menu is up: the world stops.</summary>
        public static bool Paused;
        /// <summary>The settings map is up: the world stops.</summary>
        public static bool Frozen;
        /// <summary>A title card covers the screen: the world stops.</summary>
        public static bool Carded;
        /// <summary>The story waits on an answer: the world stops.</summary>
        public static bool Asked;
        /// <summary>The slow of an open weapon wheel; 0 means the wheel is closed.</summary>
        public static float WeaponWheelTimeScale;

        [Tooltip("Pad look speed while the sense slows the world, so aiming keeps up in slow time.")]
        [Range(0.5f, 4f)] public float senseLookMultiplier = 1.6f;

        /// <summary>The world runs slowed (not stopped) by a wheel or an override under 1.</summary>
        public bool SenseOn { get; private set; }
        /// <summary>The scale the sense put on the world this frame, 1 when it holds none.</summary>
        public float SenseScale { get; private set; } = 1f;

        bool _held;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            Override = -1f;
            Paused = Frozen = Carded = Asked = false;
            WeaponWheelTimeScale = 0f;
        }

        void Update()
        {
            float want;
            if (Paused || Frozen || Carded || Asked) want = 0f;
            else if (Override >= 0f) want = Override;
            else if (WeaponWheelTimeScale > 0f) want = WeaponWheelTimeScale;
            else want = -1f;

            if (want >= 0f)
            {
                Time.timeScale = want;
                _held = true;
            }
            else if (_held)
            {
                // Handed back once; anyone else may set the clock afterwards.
                Time.timeScale = 1f;
                _held = false;
            }
            SenseOn = want > 0f && want < 1f;
            SenseScale = want >= 0f ? want : 1f;
        }
    }
}
