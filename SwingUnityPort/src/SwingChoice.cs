namespace Swing.UnityPort
{
    using UnityEngine;
    using UnityEngine.InputSystem;

    // What pauses the world for a real decision — the ability to take, the foe to bet, the trail or
    // the chord to attune. Two labelled paths, lower half, faint on the dim glass. NEITHER jump
    // (Space) NOR the bell (Enter) chooses: both skip and are the most common presses, so letting
    // them choose would let a reflexive tap pick for the player and destroy the card's reason to
    // exist. So it's Q and E (the deck's own left/right) or a click.
    public sealed class SwingChoice
    { // Coordinates come in as top-left (mouse shares the paint grid).
        /// <summary>
        /// 0 while nothing is chosen; 1 is the left card, 2 the right. Begin resets it to 0.
        /// </summary>
        public int Picked { get; private set; }
        public bool Open { get; private set; }
        /// <summary>
        /// True on the frame Draw ran and the one after, so a reader earlier in the next frame
        /// still sees the prompt as up.
        /// </summary>
        public static bool Showing => _shownFrame >= Time.frameCount - 1; // the camera's cue to hold
        /// <summary>
        /// Static state can outlive a play session when domain reload is off; this resets it so
        /// Showing starts false.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] private static void Fresh() { _shownFrame = -10; }
        public void Begin() { Picked = 0; Open = true; _openAt = Time.unscaledTime; _armed = false; _pickedAt = -1f; }
        public void Close() => Open = false;

        // One read of the inputs.
        public bool Step()
        {
            if (!Open || Picked != 0) return false;
            Read(out bool q, out bool e, out bool held, out Vector2 mouse, out bool click);
            if (!_armed) // wait for a clean empty frame, so a button already being read can't choose
            {
                // Arming needs one frame with nothing held and more than 0.4 s since Begin; a key
                // held from before the prompt keeps it unarmed until released.
                if (!held && Time.unscaledTime - _openAt > 0.4f) _armed = true;
                return false; // and arm well before anyone has read the two paths
            }
            // A click only counts once armed, and only inside a card rect from the last Draw; a
            // click between the cards does nothing.
            if (click) // the mouse needs pixels
            { if (_left.Contains(mouse)) q = true; else if (_right.Contains(mouse)) e = true; }
            // Both sides pressed in the same frame, or neither, picks nothing, so a simultaneous
            // press never chooses.
            if (q == e) return false;
            Picked = q ? 1 : 2; _pickedAt = Time.unscaledTime; SwingSfx.Ui("gate");
            return true;
        }

        // True once the choice has peeled away, so nothing reads Resolved off it on the pressing frame.
        public bool Settled
        {
            get
            {
                if (Picked == 0) return false;
                Read(out _, out _, out bool held, out _, out _);
                // Settles only after every tracked input is released and 0.15 s have passed since
                // the pick, so the press that chose can't carry over into whatever reads the
                // result.
                return !held && Time.unscaledTime - _pickedAt > 0.15f;
            }
        }

        private static void Read(out bool left, out bool right, out bool held, out Vector2 mouse, out bool click)
        {
            left = right = held = click = false; mouse = Vector2.zero;
            Gamepad pad = Gamepad.current; // the decision returns to the deck's own two sides: Q and E
            if (pad != null)
            {
                if (pad.leftShoulder.wasPressedThisFrame) left = true;
                if (pad.rightShoulder.wasPressedThisFrame) right = true;
                // Held covers face buttons as well as shoulders, so any pad button still down
                // blocks arming and settling.
                if (pad.leftShoulder.isPressed || pad.rightShoulder.isPressed || pad.buttonSouth.isPressed
                    || pad.buttonNorth.isPressed || pad.buttonWest.isPressed || pad.buttonEast.isPressed) held = true;
            }
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                if (keyboard.qKey.wasPressedThisFrame || keyboard.leftArrowKey.wasPressedThisFrame) left = true;
                if (keyboard.eKey.wasPressedThisFrame || keyboard.rightArrowKey.wasPressedThisFrame) right = true;
                if (keyboard.qKey.isPressed || keyboard.eKey.isPressed || keyboard.leftArrowKey.isPressed || keyboard.rightArrowKey.isPressed
                    || keyboard.spaceKey.isPressed || keyboard.enterKey.isPressed || keyboard.yKey.isPressed || keyboard.tKey.isPressed
                    || keyboard.fKey.isPressed || keyboard.tabKey.isPressed) held = true; // a latched Space skips the trail's targeting at frame 0
            }
            Mouse mousen = Mouse.current;
            if (mousen != null)
            {
                Vector2 p = mousen.position.ReadValue();
                // The Input System reports the mouse from the bottom-left; flipping y puts it on
                // the top-left grid the card rects use.
                mouse = new Vector2(p.x, Screen.height - p.y);
                click = mousen.leftButton.wasPressedThisFrame;
                if (mousen.leftButton.isPressed) held = true;
            }
        }

        // Returns the y where the prompt ends.
        public float Draw(float y, string left, string right, float alpha = 1f)
        {
            float s = Screen.width, v = Screen.height, k = SwingUI.K;
            float width = Mathf.Min(618 * k, s * 0.42f), cardH = 138 * k, gap = 42 * k, bottom = v - 246 * k;
            float barGap = SwingHud.LowHalf(bottom, bottom + cardH, out _);
            // Clamps the width to stay clear of the gap SwingHud.LowHalf reports, but never below
            // 220 units scaled by K, so at that floor the clamp wins over the gap.
            width = Mathf.Max(Mathf.Min(width, barGap - gap * 0.5f), 220 * k); // never under the power line
            _left = SwingBox.Snap(new Rect(s * 0.5f - gap * 0.5f - width, bottom, width, cardH));
            _right = SwingBox.Snap(new Rect(s * 0.5f + gap * 0.5f, bottom, width, cardH));
            _shownFrame = Time.frameCount; // for Showing, read by the camera
            // Time since the pick drives the fade of the card not chosen; it stays 0 until
            // something is picked.
            float since = Picked != 0 ? Time.unscaledTime - _pickedAt : 0f;
            bool listening = _armed && Picked == 0; // only announce the keys once the player could possibly press one
            // Before arming, both cards draw at 45% strength to show they can't be pressed yet.
            float prominence = _armed || Picked != 0 ? 1f : 0.45f;
            Card(_left, left, SwingBtn.LB, "Q", LeftColour, true, Picked == 1, Picked == 2, since, alpha * prominence, listening);
            Card(_right, right, SwingBtn.RB, "E", RightColour, false, Picked == 2, Picked == 1, since, alpha * prominence, listening);
            return _left.yMax;
        }

        private static void Card(Rect r, string text, SwingBtn btn, string key, Color side,
                                 bool keyLeft, bool chosen, bool passed, float since, float a, bool listening)
        {
            // The card not chosen fades to nothing over 0.25 s, e.g. at 0.1 s it draws at 60% of
            // its alpha.
            if (passed) a *= 1f - Mathf.Clamp01(since / 0.25f);
            // Drawing is skipped outside a paint pass or once the card is almost invisible.
            if (!SwingInk.Painting || a <= 0.004f) return;
            const float capWidth = 60f; // caps span
            float k = SwingUI.K;
            float border = Mathf.Round(5 * k), weight = Mathf.Max(2f, Mathf.Round(4.5f * k));
            float keyWidth = Mathf.Round(129 * k);
            Color tint = new Color(side.r, side.g, side.b, a);
            // the card itself is the button — a four-face slab in the side's own colour, no
            // separate chip; a thing you can press is drawn as a thing you can press.
            SwingBox.Slab(r, a);
            Rect inner = new Rect(r.x + border, r.y + border, r.width - 2 * border, r.height - 2 * border);
            Rect chip = keyLeft ? new Rect(inner.x, inner.y, keyWidth, inner.height) : new Rect(inner.xMax - keyWidth, inner.y, keyWidth, inner.height);
            Rect band = keyLeft ? Rect.MinMaxRect(chip.xMax, inner.y + weight, inner.xMax - weight, inner.yMax - weight)
                                : Rect.MinMaxRect(inner.x + weight, inner.y + weight, chip.x, inner.yMax - weight);
            if (chosen) SwingInk.Fill(band, new Color(SwingUI.Paper.r, SwingUI.Paper.g, SwingUI.Paper.b, a));
            SwingInk.Outline(inner, weight, tint);
            SwingInk.Fill(chip, tint);
            if (listening) SwingGlyph.Draw(chip.center, btn, key, SwingGesture.Press, default, a); // sits down on the press, the way the device's own key does
            else SwingGlyph.Still(chip.center, btn, key, a);
            Color capsColour = chosen ? new Color(SwingUI.Black.r, SwingUI.Black.g, SwingUI.Black.b, a) : new Color(1, 1, 1, a);
            float span = band.width - 36 * k;
            text = SwingType.Clean(text); // never a doubled space left inside the text
            // Tries a single line at 60, then a single line at 36, and only then breaks onto two
            // lines.
            if (SwingType.CapsWidth(text, capWidth) <= span) { SwingType.Caps(band, text, capWidth, capsColour, TextAnchor.MiddleCenter); return; }
            if (SwingType.CapsWidth(text, 36f) <= span) { SwingType.Caps(band, text, 36f, capsColour, TextAnchor.MiddleCenter); return; }
            // Reads lines[1], so this assumes Split always returns at least two parts.
            string[] lines = SwingType.Split(text); // balanced break at the last word that fits on the first line
            // Two lines stay at 36 if both fit in the span; otherwise both drop to 27.
            float weightScale = Mathf.Max(SwingType.CapsWidth(lines[0], 36f), SwingType.CapsWidth(lines[1], 36f)) <= span ? 36f : 27f; // the length-gated small size
            float capHeight = (weightScale >= 36f ? 44f : 34f) * k;
            // The first line ends at the band's middle and the second starts there, so the pair
            // sits centred on it.
            float two = band.center.y - capHeight; // the band's MIDDLE — a one-line prompt is a two-line one lifted half a line
            SwingType.Caps(new Rect(band.x, two, band.width, capHeight), lines[0], weightScale, capsColour, TextAnchor.MiddleCenter);
            SwingType.Caps(new Rect(band.x, two + capHeight, band.width, capHeight), lines[1], weightScale, capsColour, TextAnchor.MiddleCenter);
        }

        private static int _shownFrame = -10; // last frame Draw ran — Showing reads last frame, which the camera has by then
        private bool _armed; // a button already held when the prompt opens can't ready an answer
        private Rect _left, _right;
        public Color LeftColour = SwingUI.HeroC, RightColour = SwingUI.VillainC;
        public static readonly Color Neutral = new Color(0.56f, 0.58f, 0.62f);
        private float _openAt, _pickedAt = -1f;
    }
}
