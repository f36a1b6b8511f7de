using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>The HUD's meters: a fill bar, a bar filled from its centre, and a row of stars.</summary>
    public static class SwingMeter
    {
        static Texture2D _star;

        /// <summary>A track with its fill from the left to fill (0..1).</summary>
        public static void Bar(Rect r, float fill, Color c, float alpha = 1f)
        {
            if (!SwingInk.Painting) return;
            SwingInk.Fill(r, new Color(0f, 0f, 0f, 0.45f * alpha));
            SwingInk.Fill(new Rect(r.x, r.y, Mathf.Round(r.width * Mathf.Clamp01(fill)), r.height), new Color(c.r, c.g, c.b, c.a * alpha));
        }

        /// <summary>A track filled from its centre toward value (-1 left in neg's colour, +1 right in pos's), with a tick at the value.</summary>
        public static void Centre(Rect r, float value, Color neg, Color pos, Color tick, float alpha, float s)
        {
            if (!SwingInk.Painting) return;
            value = Mathf.Clamp(value, -1f, 1f);
            float mid = r.center.x, to = mid + value * r.width * 0.5f;
            Color c = value < 0f ? neg : pos;
            SwingInk.Fill(r, new Color(0f, 0f, 0f, 0.45f * alpha));
            SwingInk.Fill(Rect.MinMaxRect(Mathf.Min(mid, to), r.y, Mathf.Max(mid, to), r.yMax), new Color(c.r, c.g, c.b, c.a * alpha));
            float w = Mathf.Max(1f, Mathf.Round(2f * SwingUI.K * s)), over = Mathf.Round(4f * SwingUI.K * s);
            SwingInk.Fill(new Rect(mid - w * 0.5f, r.y, w, r.height), new Color(1f, 1f, 1f, 0.5f * alpha));
            SwingInk.Fill(new Rect(Mathf.Round(to - w), r.y - over, 2f * w, r.height + 2f * over), new Color(tick.r, tick.g, tick.b, tick.a * alpha));
        }

        /// <summary>The width of a row of n stars of this side.</summary>
        public static float StarsWidth(int n, float side) => n <= 0 ? 0f : Mathf.Ceil(n * side + (n - 1) * side * 0.25f);

        /// <summary>of stars across r, the first lit of them solid and the rest faint.</summary>
        public static void Stars(Rect r, int lit, int of, Color c)
        {
            if (!SwingInk.Painting || of <= 0) return;
            float side = r.height, gap = side * 0.25f;
            Color keep = GUI.color;
            for (int i = 0; i < of; i++)
            {
                GUI.color = i < lit ? c : new Color(c.r, c.g, c.b, c.a * 0.25f);
                GUI.DrawTexture(new Rect(Mathf.Round(r.x + i * (side + gap)), r.y, side, side), Star());
            }
            GUI.color = keep;
        }

        // A five-pointed star mask, worked out once: a pixel is in when it lies inside the
        // polygon of ten points alternating between the outer and the inner radius.
        static Texture2D Star()
        {
            if (_star != null) return _star;
            const int N = 64;
            var pts = new Vector2[10];
            for (int i = 0; i < 10; i++)
            {
                float a = Mathf.PI * 0.5f + i * Mathf.PI / 5f, rad = i % 2 == 0 ? 0.5f : 0.2f;
                pts[i] = new Vector2(0.5f + rad * Mathf.Cos(a), 0.5f + rad * Mathf.Sin(a));
            }
            var px = new Color[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    var p = new Vector2((x + 0.5f) / N, (y + 0.5f) / N);
                    bool inside = false;
                    for (int i = 0, j = 9; i < 10; j = i++)
                        if ((pts[i].y > p.y) != (pts[j].y > p.y) && p.x < (pts[j].x - pts[i].x) * (p.y - pts[i].y) / (pts[j].y - pts[i].y) + pts[i].x)
                            inside = !inside;
                    px[y * N + x] = new Color(1f, 1f, 1f, inside ? 1f : 0f);
                }
            _star = new Texture2D(N, N) { name = "SwingMeter star" };
            _star.SetPixels(px);
            _star.Apply();
            return _star;
        }
    }
}
