/*
 * Draws the heading strip and a timed message line in OnGUI, from one hidden object that lasts
 * across scenes. Say only stores the text, colour and times in static fields; OnGUI checks Stands
 * each frame and draws the line while it holds. The strip turns the camera's yaw into positions
 * for the eight headings and the waypoint mark across the row.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The compass at the top of the play HUD: a strip of headings turning with the camera, with
    /// the pinned waypoint on it, and under it a line for short messages (Say).
    /// </summary>
    public sealed class SwingCompass : MonoBehaviour
    {
        const float U = 6.76f;
        static readonly string[] Heads = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

        /// <summary>Settings: the heading strip, and the message line under it.</summary>
        public static bool StripOn { get; set; } = true;
        public static bool LineOn { get; set; } = true;

        static SwingCompass _it;
        static string _text;
        static Color _ink;
        /// <summary>
        /// _until starts at −1, so no line stands before the first Say.
        /// </summary>
        static float _until = -1f, _saidAt;

        /// <summary>Whether the strip shows now.</summary>
        public static bool Visible => StripOn && SwingHud.Play;
        /// <summary>Whether a message line stands under the strip now.</summary>
        public static bool Stands => LineOn && SwingHud.Play && Time.unscaledTime < _until && !string.IsNullOrEmpty(_text);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() => Ensure();

        static void Ensure()
        {
            // Awake also sets _it, and OnDestroy clears it only while it still points here, so a
            // later Ensure makes a fresh object.
            if (_it != null) return;
            var go = new GameObject("~SwingCompass") { hideFlags = HideFlags.HideInInspector };
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingCompass>();
        }

        void Awake() => _it = this;
        void OnDestroy() { if (_it == this) _it = null; }

        /// <summary>A message on the line for this many seconds; a newer one replaces it.</summary>
        public static void Say(string text, Color ink, float seconds)
        {
            Ensure();
            _text = text;
            _ink = ink;
            _saidAt = Time.unscaledTime;
            // Negative seconds are clamped to 0, so that line never stands.
            _until = _saidAt + Mathf.Max(0f, seconds);
        }

        /// <summary>Where a named place of the goals is (metres), if this city has it.</summary>
        public static bool PlaceAt(string place, out Vector3 at)
        {
            at = default;
            switch (place)
            {
                case "GUN RANGE":
                    if (!SwingGunRange.Built) return false;
                    at = SwingGunRange.Door;
                    return true;
                case "CARRIER":
                    return SwingCarrier.At(out _, out at);
                case "TIMES SQUARE":
                    // The Times Square spot is a fixed point divided by U.
                    at = new Vector3(0f, 0f, -950f) / U;
                    return true;
                default:
                    return false;
            }
        }

        void OnGUI()
        {
            if (!SwingInk.Painting || !SwingHud.Play) return;
            Camera cam = Camera.main;
            if (StripOn && cam != null) Strip(cam.transform);
            if (Stands) Line();
        }

        static void Strip(Transform eye)
        {
            float k = SwingUI.K;
            Rect row = SwingBox.Snap(SwingHud.CompassRow);
            SwingBox.Draw(row, 1f, true);
            Vector3 f = eye.forward;
            // yaw is the view heading in degrees from +z toward +x. half leaves 20·K at each end
            // of the row.
            float yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg, half = row.width * 0.5f - 20f * k;
            for (int i = 0; i < Heads.Length; i++)
            {
                // Headings lie 45° apart, and only those within 90° are drawn: d 45 lands halfway
                // to the right end. Alpha falls from 1 at the centre to 0.3 at the ends, and N, E,
                // S and W use the larger size.
                float d = Mathf.DeltaAngle(yaw, i * 45f);
                if (Mathf.Abs(d) > 90f) continue;
                float x = row.center.x + d / 90f * half, a = 1f - Mathf.Abs(d) / 90f;
                var cell = new Rect(x - 30f * k, row.y, 60f * k, row.height);
                SwingType.Caps(cell, Heads[i], i % 2 == 0 ? 27f : 18f, new Color(1f, 1f, 1f, Mathf.Lerp(0.3f, 1f, a)), TextAnchor.MiddleCenter);
            }
            if (SwingWaypoint.Active)
            {
                Vector2 to = SwingWaypoint.Target / U - new Vector2(eye.position.x, eye.position.z);
                float d = Mathf.DeltaAngle(yaw, Mathf.Atan2(to.x, to.y) * Mathf.Rad2Deg);
                // The offset is clamped to ±90°, so a waypoint behind the camera is pinned at the
                // nearer end.
                float x = row.center.x + Mathf.Clamp(d, -90f, 90f) / 90f * half, s = Mathf.Round(10f * k);
                SwingInk.Fill(new Rect(Mathf.Round(x - s * 0.5f), row.yMax - s - 4f * k, s, s), SwingUI.GoodC);
            }
            // A short tick marks the centre of the strip.
            SwingInk.Fill(new Rect(Mathf.Round(row.center.x - k), row.y, Mathf.Max(1f, Mathf.Round(2f * k)), Mathf.Round(8f * k)), SwingUI.White);
            SwingHud.Used(row);
        }

        static void Line()
        {
            float k = SwingUI.K, since = Time.unscaledTime - _saidAt;
            // The line fades in over 0.15 s and out over the last 0.4 s. For example, 0.05 s after
            // Say gives alpha 0.33.
            float a = Mathf.Clamp01(since / 0.15f) * Mathf.Clamp01((_until - Time.unscaledTime) / 0.4f);
            Rect line = SwingHud.LineRow;
            string text = SwingPrompt.Say(_text);
            // The box fits the text plus 48·K but is never wider than the row.
            float w = Mathf.Min(line.width, Mathf.Ceil(SwingType.CapsWidth(text, 24f) + 48f * k));
            var r = SwingBox.Snap(new Rect(line.center.x - w * 0.5f, line.y, w, line.height));
            SwingBox.Draw(r, a, true);
            SwingType.Caps(r, text, 24f, new Color(_ink.r, _ink.g, _ink.b, a), TextAnchor.MiddleCenter);
            SwingHud.Solid(r);
        }
    }
}
