using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort {
/// <summary>
/// The port's one cursor. It is driven by whichever device the player last used:
/// the mouse sets it, the left stick moves it, and moving the mouse again hands it
/// back.
///
/// Screens hit-test with `Click(rect)` / `Holding(rect)` / `Over(rect)`, which test
/// THIS position against the caller's own rect.
///
/// Nothing here draws a host cursor. The arrow and the ring are immediate-mode GUI
/// textures drawn by `Draw`.
/// </summary>
public static class SwingPointer {
    /// The size the arrow is drawn at, in UI px, from the cursor's position.
    const float ArrowW = 15f;
    const float ArrowH = 25f;

    /// UI px per second at full deflection.
    public const float StickSpeed = 520f;

    /// Set once per frame, by Update.
    public static Vector2 Position { get; private set; }
    /// The stick is driving the cursor.
    public static bool PadOwns { get; private set; }
    public static bool Down      { get; private set; }
    public static bool Pressed   { get; private set; }   // 0->1 this frame
    public static bool Released  { get; private set; }   // 1->0 this frame
    /// B, or a right click.
    public static bool SecondaryPressed { get; private set; }

    static int _frame = -1;
    static bool _prevDown;
    static Vector3 _prevMouse;
    static Vector2 _smoothedStick;

    // ---------------------------------------------------------------------
    // current

    /// Call before anything that hit-tests. Safe to call repeatedly: it only
    /// advances once per frame. uiScale/uiWidth/uiHeight are the caller's UI scale
    /// and virtual screen size.
    public static void Update(float uiScale, float uiWidth, float uiHeight) {
        // Update may run from several OnGUI passes in one frame; without this guard the second
        // call would see _prevDown already true and lose that frame's Pressed.
        if(_frame == Time.frameCount) return;
        _frame = Time.frameCount;
        // Floors the scale so the divisions below never divide by zero or flip sign.
        uiScale = Mathf.Max(0.01f, uiScale);

        Vector2 stick = Vector2.zero;
        bool south = false, east = false;
        Gamepad g = Gamepad.current;
        if(g != null) {
            stick = g.leftStick.ReadValue();
            // South is A: the confirm button, same as the left mouse button.
            south = g.buttonSouth.isPressed;
            // East is B: the same as a right click.
            east = g.buttonEast.wasPressedThisFrame;
        }

        // Whether the mouse moved, in screen px.
        Vector3 mp = Input.mousePosition;
        // The squared distance must exceed 4, so the mouse has to move more than 2 screen px to
        // count. Jitter smaller than that does not take the cursor back from the stick.
        bool mouseMoved = (mp - _prevMouse).sqrMagnitude > 4f;
        _prevMouse = mp;

        // The stick is smoothed before it moves anything; once it is released and the
        // smoothed value has nearly decayed, the residue is cut to zero.
        const float deadzoneSq = 0.04f;
        const float restSq = 0.001f;
        // This is a frame-rate-independent smoothing factor. At 60 fps, k = 1 - e^-0.3 ≈ 0.26, so
        // the smoothed value covers about a quarter of the gap to the raw stick (zero inside the
        // deadzone) each frame.
        float k = 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime);
        _smoothedStick = Vector2.Lerp(_smoothedStick, stick.sqrMagnitude > deadzoneSq ? stick : Vector2.zero, k);
        // The deadzone is a magnitude of 0.2 and the rest threshold about 0.03. Without this cut
        // the lerp only approaches zero and never reaches it, so the stick would keep ownership
        // forever.
        if(stick.sqrMagnitude <= deadzoneSq && _smoothedStick.sqrMagnitude < restSq) {
            _smoothedStick = Vector2.zero;
        }

        // Exactly one device is acted on per frame, and moving the mouse again hands
        // the cursor straight back. With neither active, the cursor stays where the
        // stick left it.
        if(!mouseMoved && (stick.sqrMagnitude > deadzoneSq || _smoothedStick.sqrMagnitude > restSq)) {
            PadOwns = true;
            // Stick up is +y but UI y runs down, so y is negated. At 60 fps, uiScale 1 and full
            // deflection, this moves about 8.7 UI px per frame.
            Position += new Vector2(_smoothedStick.x, -_smoothedStick.y) * (Time.unscaledDeltaTime * StickSpeed / uiScale);
        } else if(mouseMoved || !PadOwns) {
            // Reached when the mouse moved, or when the stick is idle and never took over. If the
            // stick owns the cursor and is idle, neither branch runs and Position stays put.
            PadOwns = false;
            // Drops any leftover stick glide so the stick does not grab the cursor back on the
            // next frame.
            if(mouseMoved) _smoothedStick = Vector2.zero;
            // Mouse, in OnGUI UI space: top-left origin, y down.
            Position = new Vector2(mp.x / uiScale, (Screen.height - mp.y) / uiScale);
        }
        // Keeps the cursor inside the virtual screen, whether the stick or a mouse outside the
        // window moved it.
        Position = new Vector2(Mathf.Clamp(Position.x, 0f, uiWidth), Mathf.Clamp(Position.y, 0f, uiHeight));

        bool down = south || Input.GetMouseButton(0);
        // Edge detection against last frame, so Pressed and Released are each true for exactly one
        // Update.
        Pressed  = down && !_prevDown;
        Released = !down && _prevDown;
        Down = down;
        _prevDown = down;
        // B, or a right click.
        SecondaryPressed = east || Input.GetMouseButtonDown(1);
    }

    /// No device is talking: clear the button states and release the stick's hold
    /// on the cursor.
    public static void Rest() {
        // _prevDown is left as it is. A button still held after Rest will not report a new Pressed
        // until it has been released.
        Pressed = Released = Down = SecondaryPressed = false;
        PadOwns = false;
    }

    /// Place the cursor somewhere specific, and hand it to the stick until the
    /// player actually moves the mouse.
    public static void Warp(Vector2 uiPosition) {
        Position = uiPosition;
        // The stick branch only runs while the stick is deflected or gliding, so the warped
        // position holds until the stick or mouse moves.
        PadOwns = true;
    }

    // ---------------------------------------------------------------------
    // hit testing, used by OnGUI

    /// Pressed this frame AND inside r.
    public static bool Click(Rect r) => Pressed && r.Contains(Position);
    /// Button state, for press-and-hold.
    public static bool Holding(Rect r) => Down && r.Contains(Position);
    public static bool Over(Rect r) => r.Contains(Position);

    // ---------------------------------------------------------------------
    // drawing

    /// Draw the cursor.
    /// radius > 0 draws the soft ring centred on the position instead of the
    /// arrow. The arrow is only drawn while the stick owns the cursor.
    public static void Draw(Color tint, float radius = 0f) {
        Vector2 p = Position;
        if(radius > 0f) {
            var was = GUI.color;
            GUI.color = tint;
            GUI.DrawTexture(new Rect(p.x - radius, p.y - radius, radius * 2f, radius * 2f),
                BrushRing(), ScaleMode.StretchToFill, true);
            GUI.color = was;
            return;
        }
        // With radius 0 and the mouse in charge, nothing is drawn.
        if(!PadOwns) return;
        var r = new Rect(p.x, p.y, ArrowW, ArrowH);
        GUI.DrawTexture(r, Arrow(), ScaleMode.StretchToFill, true);
    }

    /// A 128-pixel white ring with a soft edge; the caller scales the draw rect to
    /// the radius it wants shown.
    static Texture2D _brushRing;
    static Texture2D BrushRing() {
        // A destroyed Unity texture tests false, so the brush is rebuilt instead of a dead one
        // being returned.
        if(_brushRing) return _brushRing;
        const int N = 128;
        const float C = N / 2f;
        const float Rmax = C - 0.5f;
        var pix = new Color32[N * N];
        var white = new Color32(255, 255, 255, 255);
        for(int y = 0; y < N; y++) for(int x = 0; x < N; x++) {
            float d = Vector2.Distance(new Vector2(x, y), new Vector2(C - 0.5f, C - 0.5f));
            // Alpha is full within 7 texels of radius 62.5 and fades to zero at 8. That gives a
            // ring about 16 of 128 texels wide, stretched with the draw rect.
            float cov = 1f - Mathf.Clamp01(Mathf.Abs(d - Rmax + 1f) - 8f + 1f);
            if(cov <= 0f) continue;
            white.a = (byte)Mathf.RoundToInt(cov * 255f);
            pix[y * N + x] = white;
        }
        _brushRing = new Texture2D(N, N, TextureFormat.RGBA32, false) {
            name = "SwingPointer brush ring", hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
        };
        _brushRing.SetPixels32(pix);
        _brushRing.Apply();
        return _brushRing;
    }

    // ---------------------------------------------------------------------
    // the shape

    /// The arrow is filled black, with a white outline up to this far outside it,
    /// in UI px.
    const float OUTLINE = 0.85f;

    static Texture2D _arrow;
    static Texture2D Arrow() {
        if(_arrow) return _arrow;
        // 48x80 texels are 12x20 UI px, enough for the polygon (11.1 x 18.7) plus OUTLINE. Draw
        // stretches this to 15x25, a 1.25 scale on both axes.
        const int W = 48, H = 80, S = 4;   // 4 texels per UI px
        var pix = new Color32[W * H];
        var black = new Color32(0, 0, 0, 255);
        var white = new Color32(255, 255, 255, 255);
        for(int row = 0; row < H; row++)
        for(int col = 0; col < W; col++) {
            float x = (col + 0.5f) / S;
            float yt = (row + 0.5f) / S;       // row 0 is the TOP
            int i = (H - 1 - row) * W + col;   // texture rows run bottom-up
            if(Inside(x, yt))                          pix[i] = black;
            else if(DistanceToPoly(x, yt) <= OUTLINE)  pix[i] = white;
            else                                       pix[i] = new Color32(0, 0, 0, 0);
        }
        _arrow = new Texture2D(W, H, TextureFormat.RGBA32, false) {
            name = "SwingPointer arrow",
            hideFlags = HideFlags.HideAndDontSave,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp };
        _arrow.SetPixels32(pix);
        _arrow.Apply();
        return _arrow;
    }

    // Point-in-polygon by crossing number.
    static bool Inside(float px, float py) {
        bool inside = false;
        int n = ArrowPoly.Length;
        for(int i = 0, j = n - 1; i < n; j = i++) {
            var a = ArrowPoly[i]; var b = ArrowPoly[j];
            // The straddle test means a.y never equals b.y here, so the division cannot be by
            // zero.
            if((a.y > py) != (b.y > py) && px < (b.x - a.x) * (py - a.y) / (b.y - a.y) + a.x) inside = !inside;
        }
        return inside;
    }

    static float DistanceToPoly(float px, float py) {
        float best = float.MaxValue; int n = ArrowPoly.Length;
        for(int i = 0; i < n; i++) {
            var a = ArrowPoly[i]; var v = ArrowPoly[(i + 1) % n] - a;
            float len2 = v.sqrMagnitude;
            // Guards a zero-length edge from repeated vertices; t = 0 then measures to the vertex
            // itself.
            float t = len2 <= 0f ? 0f : Mathf.Clamp01(((px - a.x) * v.x + (py - a.y) * v.y) / len2);
            best = Mathf.Min(best, Vector2.Distance(new Vector2(px, py), a + v * t));
        }
        return best;
    }

    // The arrow, in the cursor's own UI px, top-left origin, y down: the same frame
    // Position lives in. The tip is at (0, 0).
    static readonly Vector2[] ArrowPoly = {
        new Vector2(0f, 0f),
        new Vector2(0f, 16.2f),
        new Vector2(3.9f, 12.4f),
        new Vector2(6.8f, 18.7f),
        new Vector2(9f, 17.7f),
        new Vector2(6.2f, 11.5f),
        new Vector2(11.1f, 11.5f)
    };
}
}
