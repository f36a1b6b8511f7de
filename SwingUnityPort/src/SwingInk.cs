using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// Swing's hand-drawing toolkit.  Plain `GUI.DrawTexture` squares are axis-aligned,
    /// so every curve (disc, ring, star, tick, padlock, hatch, dot band, wheel wedge) is
    /// one small texture with its coverage baked into the alpha, cached per screen height
    /// and tinted when drawn.
    public static class SwingInk
    {
        const int ShDisc = 1;
        const int ShRing = 2;
        const int ShTri = 3;
        const int ShDiamond = 4;
        const int ShStar = 5;
        const int ShTick = 6;
        const int ShLock = 7;
        const int ShHatch = 8;
        const int ShHalf = 9;
        const int ShWedge = 10;
        const int ShWedgeOn = 11;
        const int ShWedgeLocked = 12;
        const int ShField = 13;
        const int ShDashRing = 14;
        const int ShMask = 15;
        const int ShChevron = 16;

        public const float WheelOuter = 375f;
        public const float WheelInner = 153f;
        public const float WheelGap = 9f;
        public const float WheelHub = 132f;

        static readonly Dictionary<long, Texture2D> _made = new Dictionary<long, Texture2D>();
        static int _forHeight = -1;

        static readonly Color32 BlackC = new Color32(8, 8, 10, 255);
        static readonly Color32 PaperC = new Color32(243, 233, 194, 255);

        /// True only while the GUI is repainting - nothing is drawn on layout or input events.
        public static bool Painting { get { return Event.current != null && Event.current.type == EventType.Repaint; } }

        /// <summary>
        /// SubsystemRegistration runs on entering play mode even when the domain is not reloaded.
        /// It empties the static cache and forgets the height.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { Wipe(); _forHeight = -1; }

        static void Wipe()
        {
            foreach (var t in _made.Values)
                if (t != null)
                {
                    // Object.Destroy is not allowed outside play mode, so edit-mode textures go
                    // through DestroyImmediate.
                    if (Application.isPlaying) Object.Destroy(t); else Object.DestroyImmediate(t);
                }
            _made.Clear();
        }

        /// <summary>
        /// Packs the shape id from bit 48 up, `a` into bits 24-47 and `b` into bits 0-23; both are
        /// masked to 24 bits, so larger values alias. For example, Ring(40, 3) gives
        /// (2&lt;&lt;48)|(40&lt;&lt;24)|3.
        /// </summary>
        static long Key(int shape, int a, int b) { return ((long)shape << 48) | ((long)(a & 0xFFFFFF) << 24) | (b & 0xFFFFFF); }

        static bool Have(long key, out Texture2D t)
        {
            // Every baked size is in screen pixels, so a change of screen height drops the whole
            // cache. A texture baked for the old height would come out at the wrong size.
            if (Screen.height != _forHeight) { Wipe(); _forHeight = Screen.height; }
            if (_made.TryGetValue(key, out t) && t != null) return true;
            // Caps the cache by clearing everything once it holds more than 160 textures. The
            // caller then bakes and adds its own texture into the emptied dictionary.
            if (_made.Count > 160) Wipe();
            return false;
        }

        static Texture2D Keep(long key, int w, int h, Color32[] px, bool repeat, bool point)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            t.filterMode = point ? FilterMode.Point : FilterMode.Bilinear;
            // HideAndDontSave keeps the texture out of the hierarchy and alive across scene loads,
            // so only Wipe ever destroys it.
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixels32(px);
            // The second argument makes the texture no longer readable and frees the CPU copy, so
            // its pixels cannot be read back afterwards.
            t.Apply(false, true);
            _made[key] = t;
            return t;
        }

        /// <summary>
        /// Maps coverage in [0,1] to a byte, clamping outside values. For example, 0.5 becomes 128.
        /// </summary>
        static byte A(float cover) { return (byte)Mathf.RoundToInt(Mathf.Clamp01(cover) * 255f); }

        /// Solid disc, one pixel of fading edge.
        public static Texture2D Disc(float px)
        {
            int n = Mathf.Max(2, Mathf.CeilToInt(px));
            var key = Key(ShDisc, n, 0);
            Texture2D t;
            if (Have(key, out t)) return t;
            var p = new Color32[n * n];
            float c = n * 0.5f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    p[y * n + x] = new Color32(255, 255, 255, A(c - Mathf.Sqrt((x + .5f - c) * (x + .5f - c) + (y + .5f - c) * (y + .5f - c))));
            return Keep(key, n, n, p, false, false);
        }

        /// Circle outline of `thick` pixels.
        public static Texture2D Ring(float px, float thick)
        {
            int n = Mathf.Max(4, Mathf.CeilToInt(px));
            int t = Mathf.Max(1, Mathf.RoundToInt(thick));
            var key = Key(ShRing, n, t);
            Texture2D tx;
            if (Have(key, out tx)) return tx;
            var p = new Color32[n * n];
            float c = n * 0.5f;
            // The inner edge sits `t` inside the outer one. With n = 20 and t = 2, inner is 7.5: r
            // = 8 gives min(2, 1) = full alpha, and r = 7.5 gives half.
            float inner = c - .5f - t;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float dx = x + .5f - c, dy = y + .5f - c, r = Mathf.Sqrt(dx * dx + dy * dy);
                    // The alpha is the lesser of the outer fade and the inner fade, so a pixel
                    // must lie inside both edges to be opaque.
                    p[y * n + x] = new Color32(255, 255, 255, A(Mathf.Min(c - r, r - inner + .5f)));
                }
            return Keep(key, n, n, p, false, false);
        }

        /// <see cref="Ring"/> broken into `dashes` even gaps.
        public static Texture2D DashedRing(float px, float thick, int dashes)
        {
            int n = Mathf.Max(8, Mathf.CeilToInt(px));
            int t = Mathf.Max(1, Mathf.RoundToInt(thick));
            // The clamp keeps `dashes` within 8 bits so it can share the key's `b` field with the
            // thickness shifted left by 8.
            dashes = Mathf.Clamp(dashes, 2, 255);
            var key = Key(ShDashRing, n, (t << 8) | dashes);
            Texture2D tx;
            if (Have(key, out tx)) return tx;
            var p = new Color32[n * n];
            float c = n * 0.5f, inner = c - .5f - t;
            float pitch = Mathf.PI * 2f / dashes;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float dx = x + .5f - c, dy = y + .5f - c, r = Mathf.Sqrt(dx * dx + dy * dy);
                    float cover = Mathf.Min(c - r, r - inner + .5f);
                    if (cover > 0f)
                    {
                        // Atan2(dx, dy) measures the angle from the +y axis, then folds it into
                        // [0, 2π).
                        float a = Mathf.Atan2(dx, dy); if (a < 0f) a += Mathf.PI * 2f;
                        // Converts angle to arc length in pixels at this radius. The first half of
                        // each pitch is kept and the second half is the gap. With 8 dashes, each
                        // 45° pitch keeps 22.5°.
                        float arc = (a % pitch) * r, kept = pitch * 0.5f * r;
                        // The +.5 on both ends of the dash fades the dash ends over one pixel, the
                        // same way as the radial edges.
                        cover = Mathf.Min(cover, Mathf.Min(arc + .5f, kept - arc + .5f));
                    }
                    p[y * n + x] = new Color32(255, 255, 255, A(cover));
                }
            return Keep(key, n, n, p, false, false);
        }

        /// A single-colour shape used as a fill or a clip mask; `inside(u, v)` is tested at
        /// a 4x4 sub-grid of every pixel so the edge comes out antialiased.
        delegate bool Inside(float u, float v);
        static Texture2D Mark(long key, int w, int h, Inside inside)
        {
            var p = new Color32[w * h];
            const float s = .25f;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int hits = 0;
                    for (int j = 0; j < 4; j++)
                        for (int i = 0; i < 4; i++)
                            if (inside((x + (i + .5f) * s) / w, (y + (j + .5f) * s) / h)) hits++;
                    // Integer division over 16 samples gives 255 for all hits and 127 for 8 hits.
                    p[y * w + x] = new Color32(255, 255, 255, (byte)(hits * 255 / (4 * 4)));
                }
            return Keep(key, w, h, p, false, false);
        }

        /// BoxFoot / StepButton: isoceles triangle with the apex centred, the base on the
        /// bottom edge.
        public static Texture2D Triangle(float w, float h)
        {
            int wp = Mathf.Max(3, Mathf.CeilToInt(w)), hp = Mathf.Max(3, Mathf.CeilToInt(h));
            var key = Key(ShTri, wp, hp);
            Texture2D t;
            if (Have(key, out t)) return t;
            return Mark(key, wp, hp, (u, v) => Mathf.Abs(u - .5f) <= .5f * (1f - v));
        }

        /// GameCard Lotus mark: a diamond rotated 45 degrees.
        public static Texture2D Diamond(float px)
        {
            int n = Mathf.Max(3, Mathf.CeilToInt(px));
            var key = Key(ShDiamond, n, 0);
            Texture2D t;
            if (Have(key, out t)) return t;
            return Mark(key, n, n, (u, v) => Mathf.Abs(u - .5f) + Mathf.Abs(v - .5f) <= .5f);
        }

        /// GameCard Uber mark: a five-point star, one point along the v axis.
        public static Texture2D Star(float px)
        {
            int n = Mathf.Max(5, Mathf.CeilToInt(px));
            var key = Key(ShStar, n, 0);
            Texture2D t;
            if (Have(key, out t)) return t;
            return Mark(key, n, n, InStar);
        }
        static bool InStar(float u, float v)
        {
            // Fold the angle into one half-point, then test against the edge from the
            // tip (radius .5) to the inner corner (radius .2).
            float dx = u - .5f, dy = v - .46f, ra = Mathf.Sqrt(dx * dx + dy * dy);
            // The absolute angle mirrors the star about its axis. The modulo by 72° then folds
            // every point onto one.
            float ang = Mathf.Abs(Mathf.Atan2(dx, dy)) % (Mathf.PI / 2.5f);
            // After this fold, `ang` lies in [0°, 36°], measured from the nearest tip.
            if (ang > Mathf.PI / 5f) ang = Mathf.PI / 2.5f - ang;        // nearest of the five points
            float lx = ra * Mathf.Sin(ang), ly = ra * Mathf.Cos(ang);
            float nx = .2f * Mathf.Sin(Mathf.PI / 5f), ny = .2f * Mathf.Cos(Mathf.PI / 5f) - .5f;
            // Cross product sign test: the point is inside when it lies on the centre side of the
            // line from the tip (0, .5) to the inner corner at radius .2.
            return nx * (ly - .5f) - ny * lx <= 0f;
        }

        /// SeamView grip: a mirrored two-lobed mark.
        public static Texture2D Mask(float px)
        {
            int n = Mathf.Max(8, Mathf.CeilToInt(px));
            var key = Key(ShMask, n, 0);
            Texture2D t;
            if (Have(key, out t)) return t;
            return Mark(key, n, n, InMask);
        }
        static bool InMask(float u, float v)
        {
            // Mirrored about the centre line; every edge is a half-plane or a tilted ellipse.
            float dx = Mathf.Abs(u - .5f), dy = v - .5f;
            // the lobe: a tilted ellipse centred 20% out, unioned with a bar joining it to the centre
            float xa = dx - .2f, ya = dy + .02f;
            // Rotates the offset by about 15°, using cos .966 and sin .259, into the ellipse's own
            // axes.
            float ex = xa * .966f + ya * .259f, ey = -xa * .259f + ya * .966f;
            bool lobe = ex * ex / (.27f * .27f) + ey * ey / (.17f * .17f) <= 1f;
            bool strap = dx <= .09f && dy >= -.03f && dy <= .11f;
            if (!lobe && !strap) return false;
            // ...cut open below the bar at the centre
            if (dx <= .05f && dy < -.03f) return false;
            // ...and a small ellipse punched out of each lobe
            float rx = dx - .19f, ry = dy - .01f;
            float px = rx * .966f + ry * .259f, py = -rx * .259f + ry * .966f;
            // The point is kept only when it lies outside the small punched ellipse, whose
            // semi-axes are .1 and .05.
            return px * px / .01f + py * py / .0025f > 1f;
        }

        /// DragDrawerOverlay's chevron, pointing up or down.  `px` pitch.
        public static Texture2D Chevron(float px, bool up)
        {
            int n = Mathf.Max(6, Mathf.CeilToInt(px));
            var key = Key(ShChevron, n, up ? 1 : 0);
            Texture2D t;
            if (Have(key, out t)) return t;
            return Mark(key, n, n, (u, v) =>
            {
                // Down is the up shape mirrored in v.
                float vv = up ? v : 1 - v;
                return NearSeg(u, vv, .14f, .28f, .5f, .68f) <= .11f || NearSeg(u, vv, .5f, .68f, .86f, .28f) <= .11f;
            });
        }

        /// SeamView's verify tick: a two-segment check.
        public static Texture2D Tick(float px)
        {
            int n = Mathf.Max(6, Mathf.CeilToInt(px));
            var key = Key(ShTick, n, 0);
            Texture2D t;
            if (Have(key, out t)) return t;
            return Mark(key, n, n, (u, v) =>
                NearSeg(u, v, .12f, .5f, .38f, .22f) <= .085f || NearSeg(u, v, .38f, .22f, .88f, .8f) <= .085f);
        }
        static float NearSeg(float px, float py, float ax, float ay, float bx, float by)
        {
            float rx = bx - ax, ry = by - ay;
            // `t` is clamped to the segment, so points past either end measure to the nearest
            // endpoint, which rounds the stroke ends.
            float t = Mathf.Clamp01(((px - ax) * rx + (py - ay) * ry) / (rx * rx + ry * ry));
            float dx = px - ax - rx * t, dy = py - ay - ry * t;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        /// GameCard padlock: a solid body with a shackle of two legs and a round crown,
        /// drawn in a 30-unit art space scaled to `px`.
        public static Texture2D Padlock(float px)
        {
            int n = Mathf.Max(8, Mathf.CeilToInt(px));
            var key = Key(ShLock, n, 0);
            Texture2D t;
            if (Have(key, out t)) return t;
            return Mark(key, n, n, InLock);
        }
        static bool InLock(float u, float v)
        {
            // art space: ±15 across
            float ax = (u - .5f) * 30f, ay = (.5f - v) * 30f - 1f;
            if (Mathf.Abs(ax) <= 10 && ay >= -2 && ay <= 13) return true;     // body
            // The shackle is only tested below the body's lower edge. Anything else outside the
            // body is empty.
            if (ay > -1) return false;
            // Straight legs run down to ay = -7. Beyond that, the crown is a ring of radius 6.5
            // centred at ay = -7. Both are 3 units wide.
            return ay >= -7
                ? Mathf.Abs(Mathf.Abs(ax) - 6.5f) <= 1.5f                     // legs
                : Mathf.Abs(Mathf.Sqrt(ax * ax + (ay + 7) * (ay + 7)) - 6.5f) <= 1.5f;   // crown
        }

        /// The hatch's cycle in pixels - the diagonal mask tile and every offset match it.
        public static int HatchPeriod { get { return Mathf.Max(6, Mathf.RoundToInt(19.091835f * SwingUI.K)); } }

        /// One repeating, point-filtered tile of 45-degree bands at 42% alpha, so sliding
        /// it diagonally moves every band together.
        public static Texture2D HatchTile
        {
            get
            {
                int n = HatchPeriod;
                var key = Key(ShHatch, n, 0);
                Texture2D t;
                if (Have(key, out t)) return t;
                var px = new Color32[n * n];
                float halfBand = 3.5f * SwingUI.K * .5f;
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                        px[y * n + x] = new Color32(255, 255, 255, A(HatchCover(x - y, n, halfBand) * .42f));
                return Keep(key, n, n, px, true, true);
            }
        }

        static float HatchCover(float along, int period, float half)
        {
            float m = along % period;
            if (m < 0) m += period;
            // Multiplying by .70711 (1/√2) turns an offset along the x - y axis into distance
            // across the band. The band is centred at half the period, with a one-pixel fade.
            return Mathf.Clamp01(half + .5f - Mathf.Abs(m + .5f - period * .5f) * .70711f);
        }

        /// EnterWord's stipple band: round dots on a 12px pitch along the strip, half a
        /// pitch offset between the strip's two rows, growing towards one end.
        public static int HalftonePitch { get { return Mathf.Max(6, Mathf.RoundToInt(12 * SwingUI.K)); } }
        public static Texture2D Halftone(float width, bool fadeRight)
        {
            int pitch = HalftonePitch;
            int nx = Mathf.Max(8, Mathf.RoundToInt(width));
            var key = Key(ShHalf, nx, fadeRight ? 1 : 0);
            Texture2D t;
            if (Have(key, out t)) return t;
            var px = new Color32[nx * pitch];
            // A radius of 0.72 pitch makes neighbouring dots merge at the full end.
            float R = pitch * 0.72f;
            for (int py = 0; py < pitch; py++)
                for (int x = 0; x < nx; x++)
                {
                    float over = 0;
                    for (int row = 0; row < 2; row++)
                    {
                        float off = row == 0 ? 0 : pitch * .5f;
                        float dx = Mathf.Round((x + .5f - off) / pitch) * pitch + off;
                        // Row 0's dots sit on the tile's top and bottom edges, measured to the
                        // nearer edge, so the two halves join when the tile repeats vertically.
                        // Row 1's dots sit mid-tile, half a pitch along.
                        float dy = row == 0 ? Mathf.Min(py + .5f, pitch - py - .5f) : py + .5f - pitch * .5f;
                        // the dot's radius shrinks linearly along the strip
                        float u = Mathf.Clamp01(dx / nx), paint = R * (fadeRight ? 1 - u : u);
                        float d = Mathf.Sqrt((x + .5f - dx) * (x + .5f - dx) + dy * dy);
                        over = Mathf.Max(over, Mathf.Clamp01(paint - d + .5f));
                    }
                    px[py * nx + x] = new Color32(255, 255, 255, A(over));
                }
            return Keep(key, nx, pitch, px, true, true);
        }

        public static Texture2D FieldTile
        {
            get
            {
                // A white border of FieldBorder pixels around a 4px black centre
                int b = FieldBorder, n = b * 2 + 4;
                var key = Key(ShField, n, 0);
                Texture2D t;
                if (Have(key, out t)) return t;
                var px = new Color32[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                        px[y * n + x] = (x < b || y < b || x >= n - b || y >= n - b) ? new Color32(255, 255, 255, 255) : BlackC;
                return Keep(key, n, n, px, false, true);
            }
        }
        public static int FieldBorder { get { return Mathf.Max(1, Mathf.RoundToInt(2f * SwingUI.K)); } }

        // ----- the roulette wheel --------------------------------------------------
        // A ring of `count` wedges around the hub; one texture holds a single wedge
        // pointing up and is turned into place for each slot.

        struct Wedge
        {
            public float ro, ri, gap, halfW, yMin, yMax, sinH, cosH;
            public int w, h;
        }

        static Wedge Geom(int count)
        {
            count = Mathf.Max(2, count);
            var k = SwingUI.K;
            // `halfMax` is half of one slot's angle. `pad` leaves room for the stroke, the pointed
            // plate and the antialiased edge.
            float halfMax = Mathf.PI / count, pad = Mathf.Ceil(4 * k) + 2;
            var g = new Wedge
            {
                ro = WheelOuter * k, ri = WheelInner * k, gap = WheelGap * k,
                sinH = Mathf.Sin(halfMax), cosH = Mathf.Cos(halfMax)
            };
            // With two slots each wedge is a half annulus, so it spans the full outer radius
            // sideways. Otherwise the outer corners at ±halfMax set the width.
            g.halfW = (count <= 2 ? g.ro : g.ro * g.sinH) + pad;
            // The lowest point is the inner arc's corners while the half-angle is at most 90°, and
            // the outer corners beyond that.
            g.yMin = (g.cosH >= 0 ? g.ri * g.cosH : g.ro * g.cosH) - pad;
            g.yMax = g.ro + pad;
            g.w = Mathf.CeilToInt(g.halfW) * 2; g.h = Mathf.CeilToInt(g.yMax - g.yMin);
            return g;
        }

        /// Local rect (centred on the wheel) of one wedge's quad.
        public static Rect WedgeRect(int count)
        {
            var g = Geom(count);
            // The quad's top sits at -(yMin + h), so texture row 0 (yMin) lands nearest the hub
            // and the wedge points up the screen from the wheel centre.
            return new Rect(-g.w * .5f, -g.yMin - g.h, g.w, g.h);
        }

        public static Texture2D WedgeTex(int count, bool pointed)
        {
            count = Mathf.Max(2, count);
            var key = Key(pointed ? ShWedgeOn : ShWedge, count, 0);
            Texture2D t;
            return Have(key, out t) ? t : BuildWedge(key, count, pointed ? 1 : 0, 0);
        }

        /// The locked rendering of slot `slot` - hatched, with a dashed inner stroke.
        public static Texture2D WedgeLocked(int count, int slot)
        {
            count = Mathf.Max(2, count);
            var key = Key(ShWedgeLocked, count, slot);
            Texture2D t;
            return Have(key, out t) ? t : BuildWedge(key, count, 2, slot);
        }

        static Texture2D BuildWedge(long key, int count, int kind, int slot)
        {
            var g = Geom(count);
            var k = SwingUI.K;
            float stroke = 7.5f * k, under = Mathf.Max(1f, 2 * k) * .5f,
                   plate = 2.25f * k,   // how far the pointed wedge's plate reaches past the edge
                   a = slot * Mathf.PI * 2f / count,
                   cs = Mathf.Cos(a), sn = Mathf.Sin(a);
            int period = HatchPeriod;
            float halfBand = 3.5f * k * .5f, dash = 10 * k, dashPitch = 18 * k;

            var P = new Color32[g.w * g.h];
            for (int y = 0; y < g.h; y++)
                for (int x = 0; x < g.w; x++)
                {
                    float dx = x + .5f - g.w * .5f, dy = g.yMin + y + .5f, r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Signed distance to the annulus: positive outside the outer radius or inside
                    // the inner one.
                    float dO = Mathf.Max(r - g.ro, g.ri - r);
                    // Signed distance to the two side lines, each pulled in by half the gap so
                    // that neighbouring wedges keep a `gap`-wide channel between them.
                    float dG = Mathf.Max(g.gap * .5f - (dy * g.sinH - dx * g.cosH),
                                         g.gap * .5f - (dy * g.sinH + dx * g.cosH));
                    float ex = Mathf.Max(dO, dG);                            // >0 outside the shape
                    // The pointed kind grows the shape by `plate` pixels. Its interior is painted
                    // paper further in.
                    float body = Mathf.Clamp01(.5f - (kind == 1 ? ex - plate : ex));
                    // Fully transparent pixels are left as clear black so bilinear filtering does
                    // not bleed colour at the edge.
                    if (body <= 0) { P[y * g.w + x] = new Color32(0, 0, 0, 0); continue; }

                    // stroke: a thin line `stroke` inside the edge
                    float strokeC = Mathf.Clamp01(under + .5f - Mathf.Abs(ex + stroke));
                    float rr = BlackC.r, gg = BlackC.g, bb = BlackC.b;
                    if (kind == 0)
                    {
                        rr = Mathf.Lerp(rr, 255, strokeC); gg = Mathf.Lerp(gg, 255, strokeC); bb = Mathf.Lerp(bb, 255, strokeC);
                    }
                    else if (kind == 1)
                    {
                        // paper inside the black plate, which is widened past the wedge's edge
                        float shade = Mathf.Clamp01(.5f - (ex + plate)) * (1 - strokeC);
                        rr = Mathf.Lerp(rr, PaperC.r, shade); gg = Mathf.Lerp(gg, PaperC.g, shade); bb = Mathf.Lerp(bb, PaperC.b, shade);
                    }
                    else
                    {
                        // the hatch in the slot's own frame, so it lines up once turned into place
                        float hx = dx * cs + dy * sn, hy = dx * sn - dy * cs;
                        float cover = HatchCover(hx + hy, period, halfBand) * .42f;
                        if (strokeC > 0)   // dash the stroke along the arcs, or along the radius on the sides
                        {
                            // On the arcs the dash runs along the arc length at the stroke's
                            // radius, on whichever arc is nearer. On the straight sides it runs
                            // along the radius.
                            float along = dO >= dG
                                ? Mathf.Atan2(dx, dy) * (r - g.ri < g.ro - r ? g.ri + stroke : g.ro - stroke)
                                : r;
                            float arc = along % dashPitch;
                            if (arc < 0) arc += dashPitch;
                            // Of each `dashPitch` pixels, the first `dash` are drawn.
                            if (arc > dash) strokeC = 0;
                        }
                        var alpha = Mathf.Max(cover, strokeC);
                        rr = Mathf.Lerp(rr, 255, alpha); gg = Mathf.Lerp(gg, 255, alpha); bb = Mathf.Lerp(bb, 255, alpha);
                    }
                    P[y * g.w + x] = new Color32((byte)rr, (byte)gg, (byte)bb, A(body));
                }
            return Keep(key, g.w, g.h, P, false, false);
        }

        // ----- drawing primitives --------------------------------------------------
        // All are tints of the shared shapes above - nothing per frame rasterises anything.

        /// Flat fill.
        public static void Fill(Rect r, Color c)
        {
            // Alphas below 1/255 round to nothing, so the draw is skipped.
            if (!Painting || c.a <= .003f || r.width <= 0 || r.height <= 0) return;
            var prev = GUI.color; GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        /// A baked texture at `r` in ink colour `c` - the general primitive.
        public static void Tex(Rect r, Texture t, Color c)
        {
            if (!Painting || t == null || c.a <= .003f) return;
            var prev = GUI.color; GUI.color = c;
            GUI.DrawTexture(r, t);
            GUI.color = prev;
        }

        /// Border `t` pixels wide drawn inside `r`, capped at half the smaller side.
        public static void Outline(Rect r, float t, Color c)
        {
            if (!Painting || c.a <= .003f) return;
            // At the cap the top and bottom strips meet, and the side strips have zero height.
            t = Mathf.Min(t, Mathf.Min(r.width, r.height) * .5f);
            var prev = GUI.color; GUI.color = c;
            var w = Texture2D.whiteTexture;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, t), w);
            GUI.DrawTexture(new Rect(r.x, r.yMax - t, r.width, t), w);
            GUI.DrawTexture(new Rect(r.x, r.y + t, t, r.height - 2 * t), w);
            GUI.DrawTexture(new Rect(r.xMax - t, r.y + t, t, r.height - 2 * t), w);
            GUI.color = prev;
        }

        /// Solid disc of diameter `across`.
        public static void Disc(Vector2 centre, float across, Color c)
        {
            if (!Painting || across < 1) return;
            Tex(new Rect(centre.x - across * .5f, centre.y - across * .5f, across, across), Disc(across), c);
        }

        /// `thick`-wide circle outline, diameter `across`.
        public static void Ring(Vector2 centre, float across, float thick, Color c)
        {
            if (!Painting || across < 2) return;
            Tex(new Rect(centre.x - across * .5f, centre.y - across * .5f, across, across), Ring(across, thick), c);
        }

        /// A tile with elliptical top corners (`topX` wide, `topY` tall) and round bottom
        /// corners of radius `bottom`; corners under one pixel are drawn square.
        public static void Round(Rect r, float topX, float topY, float bottom, Color c)
        {
            if (!Painting || c.a <= .003f || r.width <= 0 || r.height <= 0) return;
            // whole pixels, so the corner quarters and the strips meet without seams
            r = new Rect(Mathf.Round(r.x), Mathf.Round(r.y), Mathf.Round(r.width), Mathf.Round(r.height));
            topX = Mathf.Round(Mathf.Clamp(topX, 0, r.width * .5f));
            topY = Mathf.Round(Mathf.Clamp(topY, 0, r.height));
            // The bottom radius is limited to the height left under the top corners, so the two
            // sets of corners never overlap.
            bottom = Mathf.Round(Mathf.Clamp(bottom, 0, Mathf.Min(r.width * .5f, r.height - topY)));
            var prev = GUI.color; GUI.color = c;
            var w = Texture2D.whiteTexture;
            if (topX >= 1 && topY >= 1)
            {
                // One disc stretched to `topX` by `topY` gives elliptical quarters. Texture v runs
                // upward, so v .5-1 is the disc's top half.
                var t = Disc(Mathf.Max(topX, topY) * 2f);
                // the two corner quarters, then the strip between them
                GUI.DrawTextureWithTexCoords(new Rect(r.x, r.y, topX, topY), t, new Rect(0f, .5f, .5f, .5f));             // NW
                GUI.DrawTextureWithTexCoords(new Rect(r.xMax - topX, r.y, topX, topY), t, new Rect(.5f, .5f, .5f, .5f)); // NE
                GUI.DrawTexture(new Rect(r.x + topX, r.y, r.width - 2 * topX, topY), w);
            }
            else topY = 0;
            if (bottom >= 1)
            {
                var t = Disc(bottom * 2f);
                GUI.DrawTextureWithTexCoords(new Rect(r.x, r.yMax - bottom, bottom, bottom), t, new Rect(0f, 0, .5f, .5f));             // SW
                GUI.DrawTextureWithTexCoords(new Rect(r.xMax - bottom, r.yMax - bottom, bottom, bottom), t, new Rect(.5f, 0, .5f, .5f)); // SE
                GUI.DrawTexture(new Rect(r.x + bottom, r.yMax - bottom, r.width - 2 * bottom, bottom), w);
            }
            else bottom = 0;
            GUI.DrawTexture(new Rect(r.x, r.y + topY, r.width, r.height - topY - bottom), w);
            GUI.color = prev;
        }

        /// One quarter of a disc filling `r` - `corner` is 0=TL 1=TR 2=BL 3=BR.
        public static void Quarter(Rect r, int corner, Color c)
        {
            if (!Painting || c.a <= .003f || r.width < 1 || r.height < 1) return;
            var t = Disc(Mathf.Max(r.width, r.height) * 2f);
            var prev = GUI.color; GUI.color = c;
            // `corner & 1` picks the right half of the disc; corners 0 and 1 take the top half,
            // which is v .5-1.
            GUI.DrawTextureWithTexCoords(r, t, new Rect((corner & 1) * .5f, corner < 2 ? .5f : 0f, .5f, .5f));
            GUI.color = prev;
        }

        /// Solid `thick`-wide line `a`->`b`, square-capped.  Exactly horizontal and vertical
        /// lines are drawn as plain rects snapped across their width; all others are rotated.
        public static void Line(Vector2 a, Vector2 b, float thick, Color c)
        {
            if (!Painting || c.a <= .003f) return;
            var d = b - a; float len = d.magnitude;
            if (len < .5f) return;
            var prev = GUI.color; GUI.color = c;
            if (Mathf.Abs(d.y) < .01f)
                GUI.DrawTexture(new Rect(Mathf.Min(a.x, b.x), Mathf.Round(a.y - thick * .5f), len, thick), Texture2D.whiteTexture);
            else if (Mathf.Abs(d.x) < .01f)
                GUI.DrawTexture(new Rect(Mathf.Round(a.x - thick * .5f), Mathf.Min(a.y, b.y), thick, len), Texture2D.whiteTexture);
            else
            {
                // The matrix is saved and restored so the rotation affects only this line.
                var m = GUI.matrix;
                // GUI y is down-screen, so the angle is clockwise-positive
                GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, a);
                GUI.DrawTexture(new Rect(a.x, a.y - thick * .5f, len, thick), Texture2D.whiteTexture);
                GUI.matrix = m;
            }
            GUI.color = prev;
        }

        /// A baked texture turned `degrees` about `pivot`.
        public static void Turned(Rect r, Texture t, Color c, float degrees, Vector2 pivot)
        {
            if (!Painting || t == null || c.a <= .003f) return;
            // GUI.matrix is restored after drawing so the turn does not leak into later GUI calls.
            var m = GUI.matrix;
            GUIUtility.RotateAroundPivot(degrees, pivot);
            var prev = GUI.color; GUI.color = c;
            GUI.DrawTexture(r, t);
            GUI.color = prev;
            GUI.matrix = m;
        }
    }
}
