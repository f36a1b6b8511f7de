/*
 * Reads keyboard, gamepad and mouse each frame and applies them to the Animal Lab panel: its list
 * of settings, the tabs, the reset timer and the orbit camera. It also lays out and draws that
 * panel on the right of the screen with IMGUI. TuneInput first collects intents from every device,
 * then sends them to MoveSel, NextSection, Change and Activate, with Repeat turning a held
 * direction into timed repeats. Lay builds one Layout from the screen size and SwingUI.K, and both
 * the hit tests (RowAt, BarOf, TabAt) and the drawing use it, so a click lands on what is drawn.
 * Input sets the scroll target _scrollTo, and OnGUI eases _scroll toward it. DrawTabs refills
 * _tabRects on each repaint, and TabAt reads them on later input.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    // Animal Lab :  the screen to make a creature and give it a life.
    // Up/Down pick a setting, Left/Right change it, hold Left/Right to run.
    // KEYBOARD : Up/Down pick, Left/Right change, Tab section, Shift ten steps, Q/E change
    // tab, Enter do, S save, R reset (held 0.8s : all), N play, O orbit, [ ] speed.
    // CONTROLLER : Up/Down pick, Left/Right change, LB/RB tab, B play with it, X save,
    // Y reset (held 0.8s : all), Select section, right stick turns, LT/RT step the speed.
    // MOUSE : every row is a hot spot, and a number row SLIDES on its bar.
    public sealed partial class SwingAnimalLab : MonoBehaviour
    {
        // ------------------------------------------------------------------ controls
        private void TuneInput()
        {
            // The selection is noted here so that only an actual change of row pulls the list
            // toward it at the end.
            int selWas = _sel;
            // RefreshTab runs when either list is empty, so the index lookups below have rows to
            // work on.
            if (_items.Count == 0 || _tabs.Count == 0) RefreshTab();
            // MoreDials runs at most once per second of unscaled time, and _moreAt holds the next
            // allowed moment.
            if (Time.unscaledTime > _moreAt) { _moreAt = Time.unscaledTime + 1f; MoreDials(); }
            // Unscaled time keeps hold timers, repeat rates and orbit speed the same under any
            // time scale.
            float real = Time.unscaledDeltaTime;
            // Every device adds into vUp and hStep, where negative means up or left. Rows are
            // indexed top to bottom, so Up is -1.
            int vUp = 0, hStep = 0;
            bool enter = false, save = false, fine = false, fast = false, orbit = false, resetTap = false, resetNow = false;
            int dSpeed = 0, dTab = 0;
            bool tab = false;
            var k = Keyboard.current;
            if (k != null)
            {
                if (k.upArrowKey.isPressed) vUp -= 1;
                if (k.downArrowKey.isPressed) vUp += 1;
                if (k.leftArrowKey.isPressed) hStep -= 1;
                if (k.rightArrowKey.isPressed) hStep += 1;
                // The flag is named fine, but Change multiplies the step by ten while it is set.
                fine |= k.leftShiftKey.isPressed || k.rightShiftKey.isPressed;
                if (k.qKey.wasPressedThisFrame) dTab -= 1;
                if (k.eKey.wasPressedThisFrame) dTab += 1;
                enter |= k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame;
                save |= k.sKey.wasPressedThisFrame;
                resetTap |= k.rKey.wasPressedThisFrame;
                // resetTap is the press edge and resetNow is the held state. The timer below uses
                // both to tell a tap from a hold.
                resetNow = resetNow || k.rKey.isPressed;
                fast |= k.nKey.wasPressedThisFrame;
                orbit |= k.oKey.wasPressedThisFrame;
                tab |= k.tabKey.wasPressedThisFrame;
                // [ adds one and ] takes one away, and StepSpeed gets the net of keys and
                // triggers.
                if (k.leftBracketKey.wasPressedThisFrame) dSpeed += 1;
                if (k.rightBracketKey.wasPressedThisFrame) dSpeed -= 1;
            }
            var gp = Gamepad.current;
            Vector2 look = Vector2.zero;
            if (gp != null)
            {
                var dp = gp.dpad.ReadValue();
                var st = gp.leftStick.ReadValue();
                // The stick reads as zero until _stickArmed is set, and resting it under 0.25 from
                // centre sets it.
                if (st.magnitude < 0.25f) _stickArmed = true;
                if (!_stickArmed) st = Vector2.zero;
                // The d-pad counts past 0.5 and the stick past 0.6. Stick up (positive y) maps to
                // -1, the same as the Up arrow.
                if (dp.y > 0.5f || st.y > 0.6f) vUp -= 1;
                if (dp.y < -0.5f || st.y < -0.6f) vUp += 1;
                if (dp.x < -0.5f || st.x < -0.6f) hStep -= 1;
                if (dp.x > 0.5f || st.x > 0.6f) hStep += 1;
                if (gp.leftShoulder.wasPressedThisFrame) dTab -= 1;
                if (gp.rightShoulder.wasPressedThisFrame) dTab += 1;
                enter |= gp.buttonSouth.wasPressedThisFrame;
                save |= gp.buttonWest.wasPressedThisFrame;
                resetTap |= gp.buttonNorth.wasPressedThisFrame;
                resetNow = resetNow || gp.buttonNorth.isPressed;
                fast |= gp.buttonEast.wasPressedThisFrame;
                orbit |= gp.rightStickButton.wasPressedThisFrame;
                tab |= gp.selectButton.wasPressedThisFrame;
                // The triggers are analog, so crossing 0.6 counts as a press. _ltWas and _rtWas
                // keep the last state so a held trigger steps the speed only once.
                bool lt = gp.leftTrigger.ReadValue() > 0.6f, rt = gp.rightTrigger.ReadValue() > 0.6f;
                if (lt && !_ltWas) dSpeed += 1;
                if (rt && !_rtWas) dSpeed -= 1;
                _ltWas = lt; _rtWas = rt;
                // The right stick is read every frame, but it is only applied below while orbit is
                // on.
                look = gp.rightStick.ReadValue();
            }
            var ms = Mouse.current;
            // A click on a row sets enter, like Enter. Clicks on save, reset, play or a tab act
            // inside MouseInput itself.
            if (ms != null) MouseInput(ms, ref enter);

            // Play returns at once, so no other input from this frame reaches the lab.
            if (fast) { ToPlay(); return; }
            // SetTab receives _tab plus the net step, with no range check made here.
            if (dTab != 0) SetTab(_tab + dTab);
            if (dSpeed != 0) StepSpeed(dSpeed);
            if (orbit) ToggleOrbit();
            if (tab) NextSection();
            if (save) Save();
            // _resetHeld is -1 while idle, and a fresh press starts it at 0.
            if (resetTap) _resetHeld = 0f;
            // Example: R held, so each frame adds real. Past 0.8 s, ResetAll runs and the timer
            // returns to -1, so the later release does not also reset the row. Released at 0.3 s,
            // ResetRow runs once instead.
            if (_resetHeld >= 0f)
            {
                if (resetNow)
                {
                    _resetHeld += real;
                    if (_resetHeld > 0.8f) { _resetHeld = -1f; ResetAll(); }
                }
                else { if (_resetHeld <= 0.8f) ResetRow(); _resetHeld = -1f; }
            }
            // Enter acts before this frame's move, so it applies to the row that was selected when
            // it was pressed.
            if (enter) Activate(Sel);
            // Vertical moves ignore the run multiplier and go one row per repeat.
            if (Repeat(vUp, ref _vDir, ref _vHeld, ref _vNext, real, out float _)) MoveSel(vUp);
            // run grows the step on long holds: 1, then 3, then 6.
            if (Repeat(hStep, ref _hDir, ref _hHeld, ref _hNext, real, out float run)) Change(Sel, hStep, fine, run);
            // 0.04 on the squared length is a 0.2 dead zone.
            if (_orbit && look.sqrMagnitude > 0.04f)
            {
                // Full deflection turns 120 degrees a second. Shifting by 180, wrapping by 360 and
                // shifting back keeps the angle in [-180, 180). Example: 170 + 20 gives 370, which
                // wraps to 10, which becomes -170.
                _orbitAngle = Mathf.Repeat(_orbitAngle + look.x * 120f * real + 180f, 360f) - 180f;
                // Height moves 70 degrees a second against the stick's y and stays within -15 to
                // 85.
                _orbitHeight = Mathf.Clamp(_orbitHeight - look.y * 70f * real, -15f, 85f);
            }
            // Only a new selection pulls the list to it, so the wheel can scroll the list past it.
            if (_sel != selWas) KeepSelInView();
        }

        /// <summary>
        /// Returns whether a held direction acts this frame. dir is the last direction, held is the
        /// time in it, and next is the time of the next repeat. A new press acts at once, the first
        /// repeat comes at 0.38 s, then one every 0.07 s, then every 0.035 s after 1.2 s. Example:
        /// at 1.5 s held, run is 3 and repeats are about 0.035 s apart.
        /// </summary>
        private static bool Repeat(int d, ref int dir, ref float held, ref float next, float real, out float run)
        {
            // run starts at 1 so a first press, a release or a waiting frame reports a single
            // step.
            run = 1f;
            if (d == 0) { dir = 0; held = 0f; return false; }
            // A reversal counts as a new press, so Left then Right restarts the delay.
            if (d != dir) { dir = d; held = 0f; next = 0.38f; return true; }
            held += real;
            if (held < next) return false;
            run = held > 2.2f ? 6f : held > 1.2f ? 3f : 1f;
            // next is counted from the time the repeat fired, so a long frame gives at most one
            // repeat and never a burst.
            next = held + (held > 1.2f ? 0.035f : 0.07f);
            return true;
        }

        // Up and Down move to the next setting, stepping over the bright lines.
        private void MoveSel(int d)
        {
            if (_items.Count == 0) return;
            int i = _sel;
            for (int x = 0; x < _items.Count; x++)   // bounded : one lap of the list
            {
                // Leaving either end stops without moving. Example: with _sel 1 and row 0 a
                // heading, Up reaches -1 and returns, and the selection stays on 1.
                i += d;
                if (i < 0 || i >= _items.Count) return;   // top and bottom stop
                if (_items[i].kind != Kind.Head) { _sel = i; return; }
            }
        }

        // TAB / Select :  the next setting under the next bright line ; wraps to the top.
        private void NextSection()
        {
            // Finds the first heading below the selection, then the first setting under it. If
            // there is none, the loop after this one wraps to the first setting from the top.
            for (int i = _sel + 1; i < _items.Count; i++)
                if (_items[i].kind == Kind.Head)
                    for (int j = i + 1; j < _items.Count; j++)
                        if (_items[j].kind != Kind.Head) { _sel = j; return; }
            for (int i = 0; i < _items.Count; i++)   // bounded : one lap
                if (_items[i].kind != Kind.Head) { _sel = i; return; }
        }

        // Left/Right on a setting. Dials step anywhere (Shift ten steps, held arrows run) ;
        // number rows step on their own step.
        private void Change(Item it, int d, bool fine, float run)
        {
            if (it == null || d == 0) return;
            switch (it.kind)
            {
                case Kind.Dial:
                {
                    var dl = it.dial;
                    // A dial with names is a choice and always moves by one, ignoring Shift and
                    // run. A number dial moves by step, times ten with Shift, times run. Example:
                    // step 0.05, Shift, run 3 gives 1.5.
                    float span = dl.names != null ? 1f : dl.step * (fine ? 10f : 1f) * run;   // a choice moves one by one
                    float v = dl.Value + d * span;
                    // Rounding to a whole multiple of step stops float addition from drifting off
                    // the grid.
                    if (dl.names == null) v = Mathf.Round(v / dl.step) * dl.step;
                    dl.Set(v);
                    // Dials marked remake also call RemakeSoon after a change.
                    if (dl.remake) RemakeSoon();
                    break;
                }
                case Kind.Num:
                {
                    // The value is clamped to min..max. run only applies when step is under 1, so
                    // whole-number settings never leap by 3 or 6 on a long hold. Example: step 1
                    // with Shift moves by exactly ten.
                    float v = Mathf.Clamp(it.num() + d * it.step * (fine ? 10f : 1f) * (it.step >= 1f ? 1f : run),
                        it.min, it.max);
                    // This label skips the clamp entirely, and Shift gives six steps instead of
                    // ten.
                    if (it.label == "angle round it") v = it.num() + d * it.step * (fine ? 6f : 1f);   // it is a loop
                    it.setNum(v);
                    break;
                }
                // A toggle flips whichever way was pressed.
                case Kind.Toggle: it.setOn(!it.on()); break;
                case Kind.Pick:
                    if (it.label == "watch") RefreshWatch();   // the player list may have grown
                    { var ps = it.picks(); int n = ps != null ? ps.Length : 0; if (n > 0) it.setPick(((it.pick() + d) % n + n) % n); }
                    break;
            }
        }

        // A / Enter / a click :  a dial on its choices ticks on by one ; the others do
        // their one thing ; a number setting is changed with Left/Right instead.
        private void Activate(Item it)
        {
            if (it == null) return;
            switch (it.kind)
            {
                case Kind.Act: it.act?.Invoke(); break;
                case Kind.Toggle: it.setOn(!it.on()); break;
                case Kind.Pick:
                    if (it.go != null) it.go();    // somewhere to BE, not a choice
                    else Change(it, 1, false, 1f);
                    break;
                // Number dials ignore Enter and are changed with Left/Right only.
                case Kind.Dial: if (it.dial.names != null) Change(it, 1, false, 1f); break;
            }
        }

        // ------------------------------------------------------------------ the mouse
        private void MouseInput(Mouse ms, ref bool act)
        {
            var scr = ms.position.ReadValue();
            // The Input System measures from the bottom-left and IMGUI from the top-left. Flipping
            // y lets the Layout rects test the point directly.
            scr.y = Screen.height - scr.y;
            // Hover selects a row only when the mouse really moved, and not while a bar is being
            // dragged. A resting pointer under a row does not steal the selection from the keys.
            bool moved = (ms.delta.ReadValue()).sqrMagnitude > 0.5f;
            float wheel = ms.scroll.ReadValue().y;
            var L = Lay();
            // Right of the panel's left edge is the panel. Anything left of it is the 3D view,
            // where the mouse drives the orbit camera.
            if (scr.x >= L.panel.x)
            {
                // Only the sign of the wheel counts, and each event scrolls two rows. Scrolling up
                // lowers _scrollTo, which DrawList clamps later.
                if (wheel != 0f) _scrollTo -= Mathf.Sign(wheel) * L.rowH * 2f;
                int hover = RowAt(L, scr);
                // hover is -1 outside the list, so the pointer can only select a real row.
                if (moved && !_drag && hover >= 0 && _items[hover].kind != Kind.Head) _sel = hover;   // ONLY real movement brings the pointer over a row
                if (ms.leftButton.wasPressedThisFrame)
                {
                    // Each of these click targets returns at once, so the same click does not go
                    // on to start a drag or press a row.
                    if (_askSaveR.Contains(scr)) { Save(); return; }
                    if (_askResetR.Contains(scr)) { ResetRow(); return; }
                    if (_askPlayR.Contains(scr)) { ToPlay(); return; }
                    // TabAt tests the rects that DrawTabs stored on the last repaint.
                    int ti = TabAt(L, scr);
                    if (ti >= 0) { SetTab(ti); return; }
                    if (hover >= 0 && _items[hover].kind != Kind.Head)
                    {
                        _sel = hover;
                        var it = _items[hover];
                        var bar = BarOf(L, RowRect(L, hover));
                        // Only number rows slide. A click on their bar sets the value and starts a
                        // drag, and a click anywhere else on a row acts as Enter.
                        if (((it.kind == Kind.Dial && it.dial.names == null) || it.kind == Kind.Num)
                            && bar.Contains(scr))
                        { SetByBar(it, bar, scr.x); _drag = true; }
                        else act = true;   // Enter does this
                    }
                }
                // While dragging, the value follows the pointer's x even after it leaves the row
                // vertically, as long as it stays over the panel.
                if (_drag && ms.leftButton.isPressed && Sel != null
                    && (Sel.kind == Kind.Dial || Sel.kind == Kind.Num))
                    SetByBar(Sel, BarOf(L, RowRect(L, _sel)), scr.x);
            }
            else
            {
                if (_orbit && ms.rightButton.isPressed)
                {
                    var d = ms.delta.ReadValue();
                    // A right drag turns 0.25 degrees per pixel across and 0.2 per pixel up and
                    // down, with the same wrap and clamp as the stick.
                    _orbitAngle = Mathf.Repeat(_orbitAngle + d.x * 0.25f + 180f, 360f) - 180f;
                    _orbitHeight = Mathf.Clamp(_orbitHeight - d.y * 0.2f, -15f, 85f);
                }
                // Each wheel event zooms by 10 percent, clamped from 0.4 to 6. Example: a distance
                // of 1.0 becomes 0.9 on a scroll up.
                if (_orbit && wheel != 0f) _orbitDist = Mathf.Clamp(_orbitDist * (wheel > 0f ? 0.9f : 1.1f), 0.4f, 6f);
            }
            // Letting go anywhere ends the drag, even over the 3D view.
            if (!ms.leftButton.isPressed) _drag = false;
            _mouseWas = scr;
        }

        private void SetByBar(Item it, Rect bar, float x)
        {
            // f is the pointer's place along the bar, from 0 to 1, and the width floor of 1 avoids
            // dividing by zero. Example: bar x 100, width 200, pointer 150 gives f 0.25. A dial
            // from 0 to 2 with step 0.1 then gets 0.5.
            float f = Mathf.Clamp01((x - bar.x) / Mathf.Max(1f, bar.width));
            if (it.kind == Kind.Dial)
            {
                var dl = it.dial;
                float v = Mathf.Lerp(dl.min, dl.max, f);
                v = Mathf.Round(v / dl.step) * dl.step;
                // The value is set only when it moves by over 1 percent of a step, so a pointer
                // resting mid-drag does not call RemakeSoon every frame.
                if (Mathf.Abs(v - dl.Value) > dl.step * 0.01f) { dl.Set(v); if (dl.remake) RemakeSoon(); }
            }
            else if (it.kind == Kind.Num)
                it.setNum(Mathf.Round(Mathf.Lerp(it.min, it.max, f) / it.step) * it.step);
        }

        // ------------------------------------------------------------------ geometry
        private Layout Lay()
        {
            // Every size is scaled by K and rounded to whole pixels.
            float k = SwingUI.K;
            float sw = Screen.width, sh = Screen.height;
            float w = PanelW;
            var panel = new Rect(sw - w, 0f, w, sh);
            // The margin is the larger of 40×K and 4 percent of the shorter screen side. Example:
            // 1920×1080 with K 1 gives max(40, 43.2), which rounds to 43.
            float m = Mathf.Round(Mathf.Max(40f * k, Mathf.Min(sw, sh) * 0.04f));
            float x = panel.x + Mathf.Round(m * 0.5f), cw = w - m * 1.1f;
            float titleY = Mathf.Round(m * 0.62f);
            // From the top come title, kicker, tabs, then the list. The foot is pinned to the
            // bottom, with the gauge and note card stacked above it.
            var title = new Rect(x, titleY, cw, Mathf.Round(60f * 1.05f * k));
            var kicker = new Rect(x, title.yMax, cw, Mathf.Round(34f * k));
            var tabs = new Rect(x, kicker.yMax + Mathf.Round(8f * k), cw, Mathf.Round(46f * k));
            float footH = Mathf.Round(64f * k) + Mathf.Round(m * 0.5f);
            var foot = new Rect(x, sh - footH, cw, footH);
            float rowH = Mathf.Round(46f * k);
            float top = tabs.yMax + Mathf.Round(12f * k), pad = Mathf.Round(10f * k);
            // The gauge is ONLY on when six rows still fit beside it ; when they still do
            // not, the note card above the gauge shrinks too.
            float tabH = GaugeHeight(k), aboutH = Mathf.Round(102f * k);
            // room is the height between the top of the list and the foot, which the list, note
            // card and gauge share.
            float room = foot.y - top;
            // Example with K 1: rowH 46 makes six rows 276. With room 500 and a gauge of, say,
            // 150, 500 - 150 - 102 - 20 = 228 is under 276, so the gauge is dropped. Then 500 -
            // 102 - 20 = 378 is enough, so the card keeps 102.
            if (room - tabH - aboutH - 2f * pad < 6f * rowH) tabH = 0f;
            if (room - aboutH - 2f * pad < 6f * rowH)
                aboutH = Mathf.Round(68f * k);
            // The gauge gets its padding only when it is shown, and the note card sits directly
            // above it.
            var gauge = new Rect(x, foot.y - tabH - (tabH > 0f ? pad : 0f), cw, tabH);
            var about = new Rect(x, gauge.y - aboutH - pad, cw, aboutH);
            // The list fills what is left, but is never shorter than two rows.
            var list = new Rect(x, top, cw, Mathf.Max(rowH * 2f, about.y - pad - top));
            return new Layout { k = k, m = m, panel = panel, title = title, kicker = kicker, tabs = tabs, foot = foot,
                gauge = gauge, about = about, list = list, rowH = rowH };
        }

        /// <summary>
        /// The row sits at its unscrolled place minus the eased _scroll, in screen coordinates. It
        /// is narrowed by the scrollbar when one is drawn.
        /// </summary>
        private Rect RowRect(Layout L, int i) => new Rect(L.list.x, L.list.y + i * L.rowH - _scroll, L.list.width - ScrollW(L), L.rowH);
        /// <summary>
        /// The scrollbar takes 16×K only when the rows overflow the list height.
        /// </summary>
        private float ScrollW(Layout L) => _items.Count * L.rowH > L.list.height ? Mathf.Round(16f * L.k) : 0f;

        private int RowAt(Layout L, Vector2 p)
        {
            if (!L.list.Contains(p)) return -1;
            // This inverts RowRect. Example: list.y 200, rowH 46, scroll 92, pointer y 250 gives
            // (50 + 92) / 46 = 3.09, so row 3.
            int i = Mathf.FloorToInt((p.y - L.list.y + _scroll) / L.rowH);
            return i >= 0 && i < _items.Count ? i : -1;
        }

        private Rect BarOf(Layout L, Rect row)
        {
            // The bar takes the row's right half less 150×K for the value text and a 14×K gap.
            // Example: a row 600 wide at K 1 gives a bar 300 - 150 - 14 = 136 wide, starting 300
            // from the right.
            float k = L.k, bw = Mathf.Round(row.width * 0.5f), num = Mathf.Round(150f * k);
            return new Rect(row.xMax - bw, row.y, bw - num - Mathf.Round(14f * k), row.height);
        }

        private int TabAt(Layout L, Vector2 p)
        {
            for (int i = 0; i < _tabRects.Count; i++) if (_tabRects[i].Contains(p)) return i;
            return -1;
        }

        private void KeepSelInView()
        {
            if (_sel < 0) return;
            // Only _scrollTo is set, from the row's unscrolled position, and OnGUI glides _scroll
            // after it.
            var L = Lay(); float ry = _sel * L.rowH;
            // Keeping a row and a half of margin above the selection keeps the heading over it in
            // view.
            float head = L.rowH * 1.5f;
            if (ry - head < _scrollTo) _scrollTo = ry - head;
            else if (ry + L.rowH + head > _scrollTo + L.list.height) _scrollTo = ry + L.rowH + head - L.list.height;
            // The target is clamped between the top and the last full page of rows.
            _scrollTo = Mathf.Clamp(_scrollTo, 0f, Mathf.Max(0f, _items.Count * L.rowH - L.list.height));
        }

        // ------------------------------------------------------------------ draw
        private void OnGUI()
        {
            // Only Repaint events draw. Input comes through the Input System in TuneInput, so the
            // other IMGUI events have nothing to do here.
            if (Event.current.type != EventType.Repaint || !PanelUp) return;
            GUI.depth = -70;
            if (_items.Count == 0) RefreshTab();
            var L = Lay();
            float k = L.k;

            // Eased, not snapped : a held arrow repeats rows faster than a frame, so
            // the page GLIDES to where the setting IS instead of jumping under it.
            _scroll = Mathf.Lerp(_scroll, _scrollTo, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 18f));
            SwingInk.Fill(L.panel, new Color(SwingUI.Black.r, SwingUI.Black.g, SwingUI.Black.b, 0.93f));
            SwingBox.Frame(1f);

            SwingType.Caps(L.title, "ANIMAL LAB", SwingType.Fit("ANIMAL LAB", 60f, L.title.width), SwingUI.White, TextAnchor.MiddleLeft);

            // THE FLASH. After Save or Reset the kicker says what happened, for a few
            // seconds ; otherwise it shows the speed, the form, orbit and unsaved changes.
            string bar;
            // A flash stays on for three seconds after _flashAt.
            if (_flash != null && Time.unscaledTime - _flashAt < 3f) bar = _flash;
            else
            {
                // The form name is shown if set, else CHANGING or HIMSELF depending on
                // LabChanging.
                string form = SwingApexGiant.LabForm ?? (SwingApexGiant.LabChanging ? "CHANGING" : "HIMSELF");
                // The kicker passes null here, while DrawTabs passes each tab name to mark each
                // tab on its own.
                int unsaved = UnsavedIn(null);
                bar = SpeedName + "  ·  " + form + (SwingApexGiant.LabForm != null ? " " + SizeText(SwingApexGiant.LabForm) : "")
                      + (_orbit ? "  ·  ORBIT" : "") + (unsaved > 0 ? "  ·  " + unsaved + " UNSAVED" : "");
            }
            SwingType.Caps(L.kicker, Fit(bar, L.kicker.width), 27f, SwingUI.Paper, TextAnchor.MiddleLeft);

            DrawTabs(L);
            DrawList(L);

            var it = Sel;
            string note = it?.about ?? "";
            // A dial's note ends with its default value and, if one was saved, its saved value.
            if (it != null && it.kind == Kind.Dial)
            {
                var d = it.dial;
                note = (note.Length > 0 ? note + " " : "")
                     + "The code's " + d.Show(d.def) + (d.hasSaved ? ", his " + d.Show(d.saved) : "") + ".";
            }
            if (note.Length > 0)
            {
                // The note is capped to the card's height and aligned to its bottom, so a short
                // note sits right above the gauge.
                float nh = Mathf.Min(L.about.height, SwingType.ReadHeight(note, 27f, L.about.width));
                SwingType.Read(new Rect(L.about.x, L.about.yMax - nh, L.about.width, nh), note,
                    27f, SwingUI.Paper, TextAnchor.UpperLeft, false, true);
            }
            // The gauge and its thin rule 6×K above it are drawn only when Lay left room for them.
            if (L.gauge.height > 0f)
            {
                SwingInk.Fill(new Rect(L.gauge.x, L.gauge.y - Mathf.Round(6f * k), L.gauge.width, Mathf.Max(1f, Mathf.Round(2f * k))),
                    new Color(1f, 1f, 1f, 0.3f));
                DrawGauge(L.gauge, k);
            }
            DrawFoot(L);
        }

        // What Size reads on the tab : the mark on its bar, else the code's multiply.
        private static string SizeText(string form)
        {
            // Uses the first numeric, ok dial in the Size section of that form's tab. Otherwise it
            // shows LabSize with one decimal in invariant culture, for example ×1.5.
            foreach (var d in Dials)
                if (d.tab == form && d.section == Size && d.names == null && d.ok) return d.Show(d.Value);
            return "×" + SwingApexGiant.LabSize(form).ToString("0.0", CultureInfo.InvariantCulture);
        }

        private void DrawTabs(Layout L)
        {
            float k = L.k, gap = Mathf.Round(10f * k), padx = Mathf.Round(14f * k);
            _tabRects.Clear();
            // The first pass only measures, to find the current tab's offset and width and the
            // row's total width.
            float x = 0f, at = 0f, atW = 0f;
            for (int i = 0; i < _tabs.Count; i++)
            {
                float w = SwingType.CapsWidth(_tabs[i], 27f) + padx * 2f;
                if (i == _tab) { at = x; atW = w; }
                x += w + gap;
            }
            float total = x - gap;
            // EVERY tab is reachable on every screen : when the current tab does not fit,
            // the row scrolls TO it, the way the list does, by its own offset.
            if (at - _tabScroll < 0f) _tabScroll = at;
            else if (at + atW - _tabScroll > L.tabs.width) _tabScroll = at + atW - L.tabs.width;
            _tabScroll = Mathf.Clamp(_tabScroll, 0f, Mathf.Max(0f, total - L.tabs.width));
            // Inside the clip, coordinates are relative to the tab strip, and tabs scrolled out
            // are cut off.
            GUI.BeginClip(L.tabs);
            x = -_tabScroll;
            for (int i = 0; i < _tabs.Count; i++)
            {
                float w = SwingType.CapsWidth(_tabs[i], 27f) + padx * 2f;
                var r = new Rect(x, 0f, w, L.tabs.height);
                bool cur = i == _tab;
                bool unsaved = UnsavedIn(_tabs[i]) > 0;   // THIS tab only
                if (cur) SwingInk.Fill(SwingBox.Snap(r), SwingUI.Paper);
                else SwingInk.Outline(SwingBox.Snap(r), Mathf.Max(1f, Mathf.Round(2f * k)), new Color(1f, 1f, 1f, 0.28f));
                SwingType.Caps(r, _tabs[i], 27f, cur ? SwingUI.Black : SwingUI.White, TextAnchor.MiddleCenter);
                if (unsaved) SwingInk.Fill(new Rect(r.xMax - Mathf.Round(9f * k), r.y + Mathf.Round(4f * k),
                    Mathf.Round(5f * k), Mathf.Round(5f * k)), SwingUI.HeroC);   // a yolk mark : changes not kept yet
                // Each rect is turned back into screen coordinates, with the scroll offset
                // included, for TabAt.
                _tabRects.Add(new Rect(L.tabs.x + r.x, L.tabs.y, r.width, r.height));
                x += w + gap;
            }
            GUI.EndClip();
        }

        // ------------------------------------------------------------------ the list
        private void DrawList(Layout L)
        {
            float k = L.k, sw = ScrollW(L);
            // viewH is the largest scroll. Both scroll values are clamped here because the list
            // height or row count can change between frames.
            float viewH = Mathf.Max(0f, _items.Count * L.rowH - L.list.height);
            _scroll = Mathf.Clamp(_scroll, 0f, viewH);
            _scrollTo = Mathf.Clamp(_scrollTo, 0f, viewH);
            GUI.BeginClip(L.list);
            for (int i = 0; i < _items.Count; i++)
            {
                float ry = i * L.rowH - _scroll;
                // Rows wholly outside the clipped list are skipped.
                if (ry + L.rowH < 0f || ry > L.list.height) continue;
                DrawItem(L, new Rect(0f, ry, L.list.width - sw, L.rowH), _items[i], i == _sel);
            }
            GUI.EndClip();
            // The thumb's position is the scroll fraction, and its size is the visible share of
            // all rows.
            if (sw > 0f)
                SwingMenu.Scroll(new Rect(L.list.xMax - Mathf.Round(12f * k), L.list.y, Mathf.Round(12f * k), L.list.height),
                    viewH > 0f ? _scroll / viewH : 0f, L.list.height / (_items.Count * L.rowH), 1f);
        }

        private void DrawItem(Layout L, Rect box, Item it, bool focus)
        {
            float k = L.k;
            float pad = Mathf.Round(18f * k);
            var snapped = SwingBox.Snap(box);
            // A heading is just its label, pushed down 8×K and not selectable.
            if (it.kind == Kind.Head)
            {
                SwingType.Caps(new Rect(box.x + Mathf.Round(4f * k), box.y + Mathf.Round(8f * k),
                    box.width, box.height - Mathf.Round(8f * k)), it.label, 27f, SwingUI.Paper, TextAnchor.MiddleLeft);
                return;
            }
            Color ink = focus ? SwingUI.Black : SwingUI.White;
            // The focused row is filled with paper and drawn in black. Other rows get a faint
            // one-pixel rule along their bottom.
            if (focus) SwingInk.Fill(snapped, SwingUI.Paper);
            else SwingInk.Fill(new Rect(snapped.x, snapped.yMax - 1f, snapped.width, 1f), new Color(1f, 1f, 1f, 0.16f));
            // The name takes the left half and the value the right half, with the bar carved from
            // the right half by BarOf.
            float mid = Mathf.Round(box.width * 0.5f);
            var name = new Rect(box.x + pad, box.y, mid - pad - Mathf.Round(8f * k), box.height);
            var valr = new Rect(box.xMax - mid, box.y, mid - Mathf.Round(10f * k), box.height);
            string nm = it.label.ToUpperInvariant();
            SwingType.Caps(name, Fit(nm, name.width), 27f, ink, TextAnchor.MiddleLeft);
            float gs = Mathf.Round(11f * k);
            switch (it.kind)
            {
                case Kind.Dial:
                case Kind.Num:
                {
                    bool choice = it.kind == Kind.Dial && it.dial.names != null;
                    float val = it.kind == Kind.Dial ? it.dial.Value : it.num();
                    float lo = it.kind == Kind.Dial ? it.dial.min : it.min;
                    float hi = it.kind == Kind.Dial ? it.dial.max : it.max;
                    string shown = it.kind == Kind.Dial ? it.dial.Show(val) : (it.show != null ? it.show(val) : val.ToString(CultureInfo.InvariantCulture));
                    // The mark at the left edge is black on the focused fill so it stays visible
                    // there.
                    if (it.kind == Kind.Dial && it.dial.Changed)   // changed from the code's own
                        SwingInk.Fill(new Rect(box.x + Mathf.Round(5f * k), box.center.y - Mathf.Round(4f * k),
                            Mathf.Round(8f * k), Mathf.Round(8f * k)), focus ? SwingUI.Black : SwingUI.HeroC);
                    if (choice)
                    {
                        // A CHOICE is not a number on a bar : its NAME, in full, and nothing else.
                        Choice(box, valr, shown, focus, ink, gs);
                        break;
                    }
                    var bar = BarOf(L, box);
                    // f is the value's place in the range. Example: 0..10 with value 2.5 gives
                    // 0.25 of the track filled.
                    float f = Mathf.Clamp01(Mathf.InverseLerp(lo, hi, val));
                    float th = Mathf.Max(2f, Mathf.Round(4f * k));
                    var track = new Rect(Mathf.Round(bar.x), Mathf.Round(box.center.y - th * 0.5f), Mathf.Round(bar.width), th);
                    SwingInk.Fill(track, new Color(ink.r, ink.g, ink.b, 0.32f));
                    SwingInk.Fill(new Rect(track.x, track.y, Mathf.Round(track.width * f), th), ink);
                    if (it.kind == Kind.Dial && it.dial.hasDef)   // where the code puts it
                    {
                        float dt = Mathf.Clamp01(Mathf.InverseLerp(lo, hi, it.dial.def));
                        // A two-pixel tick, 18×K tall, marks the dial's default on the track.
                        SwingInk.Fill(new Rect(Mathf.Round(track.x + track.width * dt - 1f), Mathf.Round(box.center.y - 9f * k),
                            2f, Mathf.Round(18f * k)), new Color(ink.r, ink.g, ink.b, 0.55f));
                    }
                    float tk = Mathf.Max(4f, Mathf.Round(8f * k));
                    float tH = Mathf.Round(24f * k);
                    // The thumb moves over width minus its own width, so it stays inside the track
                    // at both ends.
                    SwingInk.Fill(new Rect(Mathf.Round(track.x + (track.width - tk) * f),
                        Mathf.Round(box.center.y - tH * 0.5f), tk, tH), ink);
                    // The value text fills the gap between the bar and the value column, the room
                    // BarOf held back.
                    var vr = new Rect(bar.xMax + Mathf.Round(12f * k), box.y, valr.xMax - bar.xMax - Mathf.Round(12f * k), box.height);
                    SwingType.Caps(vr, Fit(shown, vr.width), 27f, ink, TextAnchor.MiddleRight);
                    break;
                }
                case Kind.Toggle:
                    Choice(box, valr, it.on() ? "ON" : "OFF", focus, ink, gs);
                    break;
                case Kind.Pick:
                {
                    // A CHOICE :  its NAME, in full, never shrunk to fit.
                    var ps = it.picks();
                    int at = it.pick();
                    int n = ps != null ? ps.Length : 0;
                    // The index is clamped only for display, and an empty list shows a dash.
                    string shown = n > 0 ? ps[Mathf.Clamp(at, 0, n - 1)] : "—";
                    Choice(box, valr, shown, focus, ink, gs);
                    break;
                }
                case Kind.Act:
                    // An action row shows actText on the right where other rows show their value.
                    SwingType.Caps(valr, it.actText, 27f, ink, TextAnchor.MiddleRight);
                    break;   // a BUTTON :  it says what it will DO, not what to press
            }
        }
    }
}
