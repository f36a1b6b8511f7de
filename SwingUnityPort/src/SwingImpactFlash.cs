using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// A white flash over the whole screen on a heavy landing, slam or strike, gone in a moment.
    /// The settings' switch (Shown) turns it off.
    /// </summary>
    public sealed class SwingImpactFlash : MonoBehaviour
    {
        /// <summary>Whether the flash is drawn at all (the settings' switch).</summary>
        public static bool Shown = true;

        /// <summary>The strongest flash covers this much of the picture.</summary>
        private const float Peak = 0.35f;
        /// <summary>Seconds a full flash takes to fade out.</summary>
        private const float Fade = 0.14f;

        private static SwingImpactFlash _it;
        private float _alpha;

        /// <summary>Flash at a strength of 0 to 1; a weaker flash never cuts a stronger one short.</summary>
        public static void Fire(float strength)
        {
            if (!Shown || strength <= 0f) return;
            var it = Ensure();
            it._alpha = Mathf.Max(it._alpha, Peak * Mathf.Clamp01(strength));
        }

        /// <summary>Flash to match a camera shake: a shake of 1.15 (the slam) is a full flash.</summary>
        public static void FireForShake(float shake) => Fire(shake / 1.15f);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() => _it = null;

        private static SwingImpactFlash Ensure()
        {
            if (_it != null) return _it;
            var go = new GameObject("~SwingImpactFlash") { hideFlags = HideFlags.HideInInspector };
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingImpactFlash>();
            return _it;
        }

        private void Update()
        {
            if (_alpha > 0f) _alpha = Mathf.MoveTowards(_alpha, 0f, Time.unscaledDeltaTime * Peak / Fade);
        }

        private void OnGUI()
        {
            if (!Shown || _alpha <= 0f || Event.current.type != EventType.Repaint) return;
            Color was = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, _alpha);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = was;
        }
    }
}
