using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The noir look for the gun and form wheels (a setting): black sectors in a ring, white marks,
    /// the one under the pointer in paper, the one in hand ringed, and a line under each.
    /// </summary>
    public static class SwingWheelNoir
    {
        const string Key = "swing.wheel.noir";
        static int _formCount = -1;
        static float _radius;

        /// <summary>Whether the wheels are drawn the noir way.</summary>
        public static bool On
        {
            get => PlayerPrefs.GetInt(Key, 0) == 1;
            set { PlayerPrefs.SetInt(Key, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        /// <summary>Sizes the ring ahead for a form wheel of <paramref name="count"/> forms, so its first frame draws at once.</summary>
        public static void PrepareFormWheel(int count)
        {
            if (count == _formCount) return;
            _formCount = count;
            _radius = Radius(count);
        }

        static float Radius(int count) => Mathf.Min(Screen.width, Screen.height) * Mathf.Lerp(0.22f, 0.32f, Mathf.Clamp01((count - 4) / 8f));

        /// <summary>Draws a wheel: one sector per name clockwise from the top. <paramref name="lit"/> is a place
        /// being revealed, <paramref name="light"/> the gun light's state (-1 none, 0 off, 1 on), and
        /// <paramref name="dark"/> says which places are still unlit.</summary>
        public static void DrawGuns(string[] names, int highlight, int inHand, Func<int, Texture2D> icon, Func<int, string> note,
            Vector2 aim, float dead, int lit = -1, int light = -1, Func<int, bool> dark = null)
        {
            if (names == null || names.Length == 0 || Event.current == null || Event.current.type != EventType.Repaint) return;
            int n = names.Length;
            float w = Screen.width, h = Screen.height, k = h / 720f;
            float r = n == _formCount && _radius > 0f ? _radius : Radius(n), box = 74f * k;
            var c = new Vector2(w * 0.5f, h * 0.5f);
            SwingUI.Fill(new Rect(0, 0, w, h), new Color(0f, 0f, 0f, 0.45f));
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                var at = c + new Vector2(Mathf.Sin(a), -Mathf.Cos(a)) * r;
                bool on = i == highlight, unlit = dark != null && dark(i);
                var rect = new Rect(at.x - box * 0.5f, at.y - box * 0.5f, box, box);
                SwingUI.Fill(rect, on ? SwingUI.Paper : i == lit ? new Color(1f, 1f, 1f, 0.8f) : new Color(0f, 0f, 0f, 0.85f));
                if (i == inHand)
                {
                    float e = 3f * k;
                    SwingUI.Fill(new Rect(rect.x - e, rect.yMax, rect.width + 2f * e, e), SwingUI.Paper);
                }
                var tex = unlit || icon == null ? null : icon(i);
                if (tex != null)
                {
                    Color was = GUI.color;
                    GUI.color = on ? Color.black : Color.white;
                    GUI.DrawTexture(new Rect(rect.x + box * 0.12f, rect.y + box * 0.12f, box * 0.76f, box * 0.56f), tex, ScaleMode.ScaleToFit);
                    GUI.color = was;
                }
                Color ink = unlit ? new Color(1f, 1f, 1f, 0.3f) : on ? Color.black : Color.white;
                SwingUI.Text(new Rect(rect.x - box * 0.5f, rect.yMax - 22f * k, box * 2f, 18f * k), names[i], 12f, ink);
                string line = note != null && !unlit ? note(i) : null;
                if (!string.IsNullOrEmpty(line)) SwingUI.Text(new Rect(rect.x - box * 0.5f, rect.yMax + 4f * k, box * 2f, 16f * k), line, 11f, new Color(1f, 1f, 1f, 0.7f));
            }
            if (aim.magnitude >= dead)
            {
                var tip = c + new Vector2(aim.x, -aim.y).normalized * r * 0.5f;
                SwingUI.Fill(new Rect(tip.x - 5f * k, tip.y - 5f * k, 10f * k, 10f * k), SwingUI.Paper);
            }
            if (highlight >= 0 && highlight < n) SwingUI.Text(new Rect(c.x - 120f * k, c.y - 14f * k, 240f * k, 28f * k), names[highlight], 18f, SwingUI.Paper);
            if (light >= 0) GunLight(c, r * 0.25f, c.y + r + box * 0.8f, k, light == 1);
        }

        /// <summary>The gun light's mark under the wheel: lit or dark.</summary>
        public static void GunLight(Vector2 c, float size, float y, float k, bool on)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            var rect = new Rect(c.x - size * 0.5f, y, size, size * 0.4f);
            SwingUI.Fill(rect, on ? new Color(1f, 0.95f, 0.7f, 0.95f) : new Color(0.2f, 0.2f, 0.2f, 0.8f));
            SwingUI.Text(new Rect(rect.x - size, rect.yMax + 2f * k, size * 3f, 16f * k), on ? "LIGHT ON" : "LIGHT OFF", 11f, SwingUI.Paper);
        }
    }
}
