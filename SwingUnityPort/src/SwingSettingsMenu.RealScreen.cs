using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    /// <summary>
    /// The settings screen: categories on the left, settings down the middle,
    /// the about-line under them. Stick or arrows move, A/Enter changes the
    /// focused setting, shoulders or [ ] jump categories, B or Backspace backs
    /// out, R or Y asks before resetting, and the mouse hovers, clicks, drags
    /// and scrolls.
    /// </summary>
    public sealed partial class SwingSettingsMenu : MonoBehaviour
    {
        void RealUpdate()
        {
            Keyboard kb = Keyboard.current;
            Gamepad gp = Gamepad.current;
            Mouse ms = Mouse.current;
            RealCatsNow();

            // The reset question and the panel take all input while they are open. Nothing below
            // runs, including the back button and the mouse.
            if (_askOn)
            {
                AskInput(kb, gp, ms);
                return;
            }
            if (_pOpen)
            {
                PanelInput(kb, gp, ms);
                return;
            }

            // While the door has the focus there is no row list, and every later use checks for
            // null.
            List<SwingSettingsMenu.Row> rows = _rOnDoor ? null : RealRows(_rCat);

            // [ ] and the shoulder buttons step between categories from
            // wherever the focus is
            int tab = 0;
            if (kb != null)
            {
                if (kb.leftBracketKey.wasPressedThisFrame) tab = -1;
                if (kb.rightBracketKey.wasPressedThisFrame) tab = 1;
            }
            if (gp != null)
            {
                if (gp.leftShoulder.wasPressedThisFrame) tab = -1;
                if (gp.rightShoulder.wasPressedThisFrame) tab = 1;
            }
            // A category step ends the frame, so the same frame's navigation and confirm never act
            // on the new category's rows.
            if (tab != 0) { StepCat(tab); return; }

            int dy, dx;
            float sp;
            bool move = Nav(kb, gp, out dy, out dx, out sp);

            if (!_rInRows)
            {
                // On the categories: one axis walks them, the other (or
                // Confirm) steps into the open one
                if (move && dy != 0) MoveCat(dy);
                if (Confirm(kb, gp) || (move && dx > 0))
                {
                    if (_rOnDoor) { SetDoor(true); return; }
                    if (rows != null && rows.Count > 0) { _rInRows = true; _sel = 0; _rFollowed = -1; }
                }
            }

            else if (rows != null && rows.Count > 0)
            {
                // The selection is clamped again because the row list can shrink between frames.
                _sel = Mathf.Clamp(_sel, 0, rows.Count - 1);
                int was = _sel;
                if (move && dy != 0) _sel = Mathf.Clamp(_sel + dy, 0, rows.Count - 1);
                if (was != _sel)
                {
                    _rFollowed = -1;
                    _scrPending = _resPending = -1;
                }

                SwingSettingsMenu.Row row = rows[_sel];
                // The horizontal axis changes the value and the vertical axis moves between rows.
                // A row that cannot change right now ignores the nudge.
                if (move && dx != 0 && !Stuck(row)) Nudge(row, dx, sp);
                if (Confirm(kb, gp)) RealActivate(row);
            }

            // B backs out one level at a time; from the top level it closes
            if ((gp != null && gp.buttonEast.wasPressedThisFrame)
                || (kb != null && kb.backspaceKey.wasPressedThisFrame))
            {
                // RealBack reports false only at the top level, and then the whole menu closes.
                if (!RealBack()) SetOpen(false);
                return;
            }
            // R or Y asks to reset the open category
            if ((kb != null && kb.rKey.wasPressedThisFrame)
                || (gp != null && gp.buttonNorth.wasPressedThisFrame))
            {
                if (!_rOnDoor) AskReset();
            }

            RealMouse(ms, kb, gp);

            float dt = Time.unscaledDeltaTime;
            // Exponential smoothing that does not depend on frame rate: each frame closes 1 -
            // e^(-16·dt) of the gap, so about 23% at 60 fps (dt ≈ 0.0167) and about 42% at 30 fps.
            // Once the gap is within half a pixel it snaps, so the lerp never keeps creeping
            // toward its target.
            _rScroll = Mathf.Lerp(_rScroll, _rScrollTo, 1f - Mathf.Exp(-16f * dt));
            if (Mathf.Abs(_rScroll - _rScrollTo) < 0.5f) _rScroll = _rScrollTo;

            // Graphics rechecks the display's resolutions now and then,
            // unless a screen change is still pending
            if (_rRes != null && _rCat == "graphics"
                && (_res.Count == 0 || Time.frameCount % 120 == 0) && !ScreenPending)
                ResScan();
        }

        // Asks before putting the open category back to its defaults
        void AskReset()
        {
            // No question is asked at all while in a room. This matches the hidden reset prompt in
            // FootAsks.
            if (_rCat == "sandbox" && SwingNet.InRoom) return; // not this room's to wipe
            // The category is captured now so the callback resets this one even if another is open
            // when it is answered.
            string cat = _rCat; // the question belongs to what you had open
            Ask("Reset " + CatLabel(cat) + "?", "Puts this category back to how the game came.",
                () => { ResetGroup(cat); RealAfterReset(cat); },
                null, "Yes", "No", 0f);
        }

        // B one level at a time
        bool RealBack()
        {
            if (_askOn)
            {
                AskDone(false);
                return true;
            }
            if (_pOpen)
            {
                PanelClose();
                return true;
            }
            if (_rInRows)
            {
                _rInRows = false;
                _scrPending = _resPending = -1;
                _navX = _navY = 0;
                return true;
            }
            return false;
        }

        // [ ] and the shoulders step the categories in order, wrapping around
        void StepCat(int d)
        {
            // When the current category is missing, IndexOf gives -1 and Max treats it as 0.
            // Adding n before the modulo keeps the result non-negative: stepping -1 from 0 in 5
            // categories gives 4.
            int n = _rCats.Count, i = _rCats.IndexOf(_rCat);
            if (n == 0) return;
            _rOnDoor = false;
            SelectCat(_rCats[(Mathf.Max(0, i) + d + n) % n]);
        }

        // Walks the categories without wrapping
        void MoveCat(int d)
        {
            int i = _rOnDoor ? -1 : _rCats.IndexOf(_rCat);
            // In the editor the door sits above the first category
            int from = Application.isEditor ? -1 : 0;
            // Below index 0 lands on the door, which exists only in the editor. Outside the editor
            // the clamp stops at the first category.
            i = Mathf.Clamp(i + d, from, _rCats.Count - 1);
            if (i < 0) { _rOnDoor = true; return; }
            _rOnDoor = false;
            SelectCat(_rCats[i]);
        }

        void SelectCat(string id)
        {
            // Selecting the open category again keeps its selection and scroll.
            if (id == _rCat) return;
            _rCat = id;
            _sel = 0;
            _rScroll = _rScrollTo = 0f;
            _rFollowed = -1;
            _scrPending = _resPending = -1;
            if (id == "graphics") ResScan();
        }

        // A row that cannot be changed right now: not backed, held, or greyed
        static bool Stuck(SwingSettingsMenu.Row r)
        {
            // Greyed is a reason string, and any non-null reason means the row is unavailable.
            return !r.Backed || Held(r) || r.Greyed != null && r.Greyed() != null;
        }

        // Enter / A: screen rows apply, rows with a question ask first,
        // stepped sliders advance and wrap, everything else activates
        void RealActivate(SwingSettingsMenu.Row r)
        {
            if (r == null || Stuck(r)) return;
            if (r == _rScreen || r == _rRes)
            {
                ScreenApply();
                return;
            }
            if (r.Ask != null)
            {
                SwingSettingsMenu.Row row = r;
                Ask(r.Ask, "This can't be undone.", () =>
                {
                    row.Act?.Invoke();
                    // A null category is passed here, unlike the category reset in AskReset.
                    RealAfterReset(null);
                }, null, "Yes", "No", 0f);
                return;
            }
            if (r.Type == SwingSettingsMenu.RowType.Value)
            {
                if (r.Stepped)
                {
                    float next = r.Get() + r.Step;
                    // The 0.001 tolerance stops float error from wrapping early. With Min 0, Max 1
                    // and Step 0.25, presses give 0.25, 0.5, 0.75, 1, then back to 0.
                    SetVal(r, next > r.Max + 0.001f ? r.Min : next);
                }
                return;
            }
            Activate(r);
        }

        // Mouse: hover moves the focus, a left click IS Enter on the hovered
        // row, a drag on a slider scrubs it, the wheel turns the column
        void RealMouse(Mouse ms, Keyboard kb, Gamepad gp)
        {
            if (ms == null) return;
            SwingSettingsMenu.RealLay L = RealLayoutNow();
            Vector2 p = MouseNow();
            // The pointer only steers the rows once it really moves
            bool nudge = (p - _rMouseWas).sqrMagnitude > 4f;
            _rMouseWas = p;
            bool click = ms.leftButton.wasPressedThisFrame;

            // The universal back - same as B
            if (ms.rightButton.wasPressedThisFrame)
            {
                if (!RealBack()) SetOpen(false);
                return;
            }

            if (_rDrag != null)
            {
                // The drag ends on the first frame the button is up. Until then nothing else in
                // the mouse handler runs, so the scrub cannot also hover or click other rows.
                if (!ms.leftButton.isPressed) { _rDrag = null; return; }
                // A bar of one pixel or less would make InverseLerp divide by next to nothing, so
                // the drag only sets a value across a real width.
                if (Mathf.Abs(_rDragX1 - _rDragX0) > 1f)
                    SetVal(_rDrag, Mathf.Lerp(_rDrag.Min, _rDrag.Max, Mathf.InverseLerp(_rDragX0, _rDragX1, p.x)));
                return;
            }

            List<SwingSettingsMenu.Row> rows = _rOnDoor ? null : RealRows(_rCat);
            int n = rows == null ? 0 : rows.Count;

            // The wheel turns the column under it, one row per notch
            float wy = ms.scroll.ReadValue().y;
            if (Mathf.Abs(wy) > 0.01f && L.list.Contains(p) && n > 0)
            {
                // Each notch moves one row height. The target is clamped between 0 and the
                // overflow, so with 10 rows of 70 in a 500-tall list it stays within 0..200.
                _rScrollTo = Mathf.Clamp(_rScrollTo - Mathf.Sign(wy) * L.rowH, 0f,
                    Mathf.Max(0f, n * L.rowH - L.list.height));
                // The column is marked as already following the selection, so the follow in
                // RealGUI does not pull it straight back to the focused row.
                _rFollowed = _sel;
            }

            if (click)
            {
                for (int i = 0; i < _rPromptR.Length; i++)
                {
                    // An id of 0 marks an empty prompt slot, which DrawFoot clears each repaint.
                    // The ids are 1 for accept, 2 for back and 3 for reset.
                    if (_rPromptId[i] == 0 || !_rPromptR[i].Contains(p)) continue;
                    if (_rPromptId[i] == 2) { if (!RealBack()) SetOpen(false); }
                    else if (_rPromptId[i] == 3) AskReset();
                    else if (_rPromptId[i] == 1)
                    {
                        // Accept on the door is Open, the same as the stick's
                        if (_rOnDoor) SetDoor(true);
                        else if (!_rInRows)
                        {
                            if (n > 0) { _rInRows = true; _sel = 0; _rFollowed = -1; }
                        }
                        else if (n > 0) RealActivate(rows[Mathf.Clamp(_sel, 0, n - 1)]);
                    }
                    // A click on any prompt ends mouse handling, so the same click never reaches a
                    // tab or row underneath.
                    return;
                }
            }

            _rHoverCat = -9;
            if (L.hasDoor && L.door.Contains(p))
            {
                _rHoverCat = -1;
                if (click) { SetDoor(true); return; }
            }
            for (int i = 0; i < _rCats.Count; i++)
            {
                if (!CatRect(L, i).Contains(p)) continue;
                _rHoverCat = i;
                if (click)
                {
                    // Clicking a tab opens that category with the focus on it
                    _rOnDoor = false;
                    _rInRows = false;
                    SelectCat(_rCats[i]);
                    return;
                }
            }

            if (n <= 0 || !L.list.Contains(p)) return;
            // The pointer's y is mapped back into list space by adding the scroll. With rowH 70,
            // list.y 200 and _rScroll 140, a pointer at y 275 gives floor(215 / 70) = row 3.
            int ri = Mathf.FloorToInt((p.y - L.list.y + _rScroll) / L.rowH);
            if (ri < 0 || ri >= n) return;
            if (nudge || click)
            {
                // Moving to another row drops any screen or resolution choice that has not been
                // applied, the same as keyboard navigation does.
                if (_sel != ri) _scrPending = _resPending = -1;
                _sel = ri;
                _rInRows = true;
                _rFollowed = ri;
            }
            if (click) RowPress(rows[ri], RowRect(L, ri), p, L);
        }

        // One row under the pointer: a slider's track starts a drag, the ends
        // of a value step it, anywhere else the row activates
        void RowPress(SwingSettingsMenu.Row r, Rect box, Vector2 p, SwingSettingsMenu.RealLay L)
        {
            if (Stuck(r)) return;
            ValueParts(r, box, L.k, out Rect value, out Rect bar);
            if (r.Type == SwingSettingsMenu.RowType.Value && !r.Stepped)
            {
                // The clickable track reaches 8 units past each end of the bar, so grabbing right
                // at 0 or at full still starts a drag.
                Rect track = new Rect(bar.x - 8f * L.k, box.y, bar.width + 16f * L.k, box.height);
                if (track.Contains(p))
                {
                    _rDrag = r;
                    _rDragX0 = bar.x;
                    _rDragX1 = bar.xMax;
                    SetVal(r, Mathf.Lerp(r.Min, r.Max, Mathf.InverseLerp(bar.x, bar.xMax, p.x)));
                }
                return;
            }
            if (r.Type != SwingSettingsMenu.RowType.Act && value.Contains(p))
            {
                float foot = NFootH * L.k;
                // Clicks within one footer height of either end of the value act as its left or
                // right arrow. Anywhere else in the value activates the row.
                if (p.x < value.x + foot) { Nudge(r, -1, 1f); return; }
                if (p.x > value.xMax - foot) { Nudge(r, 1, 1f); return; }
            }
            RealActivate(r);
        }

        RealLay RealLayoutNow()
        {
            float k = SwingUI.K;
            float w = Screen.width, h = Screen.height;
            RealLay L = new RealLay { k = k, hasDoor = Application.isEditor };

            float m = L.m = Mathf.Round(Mathf.Max(52f * k, Mathf.Min(w, h) * 0.05f));
            // The big layout needs at least 1000×800 in scaled units, for example 2000×1600 pixels
            // at k = 2.
            bool big = h / k >= 800f && w / k >= 1000f;
            L.titleSize = big ? 144f : 60f;
            float th = Mathf.Round(L.titleSize * (big ? 0.98f : 1.1f) * k);
            L.title = new Rect(m, Mathf.Round(m * 0.62f), w - 2f * m, th);
            // The foot is laid out before the columns because the about-line, and therefore the
            // bottom of both columns, hangs off its top.
            float top = L.title.yMax + Mathf.Round((big ? SwingSettingsMenu.TagText : 10f) * k);

            // Foot first, at the height its prompts need, the about-line
            // above it
            float boxH = Mathf.Round(64f * k);
            float footer = FootTall(w - 2f * m, boxH);
            L.foot = new Rect(m, h - Mathf.Round(m * 0.62f) - footer, w - 2f * m, footer);

            float aboutH = Mathf.Round(74f * k);
            float aboutY = L.foot.y - aboutH - Mathf.Round(16f * k);
            // Width and x resolve below, once the list column is known
            L.about = new Rect(0f, aboutY + Mathf.Round(10f * k), 0f, aboutH);

            // Left column: the door above the categories
            float listW = Mathf.Min(Mathf.Clamp(w * 0.25f, 230f * k, 430f * k), w * 0.36f);
            L.cats = new Rect(m, top, listW, aboutY - top);

            // Middle column
            float gap = Mathf.Round(44f * k);
            L.list = new Rect(m + listW + gap, top, w - 2f * m - listW - gap, Mathf.Max(60f * k, aboutY - top));
            L.about.x = L.list.x;
            L.about.width = L.list.width;

            L.rowH = Mathf.Round(70f * k);

            // The door sits at the top of the category column, editor only
            float doorH = 0f;
            if (L.hasDoor)
            {
                L.door = new Rect(L.cats.x, L.cats.y, L.cats.width, Mathf.Round(52f * k));
                L.doorRule = new Rect(L.cats.x, L.door.yMax + Mathf.Round(9f * k), L.cats.width, Mathf.Max(1f, Mathf.Round(2f * k)));
                doorH = L.door.height + Mathf.Round(20f * k);
            }
            // Tabs are tall where all of them fit at the tall height, short
            // otherwise, and never taller than their share of the column
            int pane = Mathf.Max(1, _rCats.Count);
            float avail = L.cats.height - doorH;
            // The tall 76-unit tabs are used only if every tab fits at that height. The height is
            // still capped at an equal share of the space, so tabs never spill out of the column.
            bool spacious = 76f * k * pane <= avail;
            L.catH = Mathf.Round(Mathf.Min((spacious ? 76f : SwingSettingsMenu.NFootH) * k, avail / pane));
            L.catSize = spacious ? 60f : 36f;
            L.cats.yMin += doorH;

            return L;
        }

        Rect CatRect(RealLay L, int i)
        {
            return new Rect(L.cats.x, L.cats.y + i * L.catH, L.cats.width, L.catH);
        }

        Rect RowRect(RealLay L, int i)
        {
            return new Rect(L.list.x, L.list.y + i * L.rowH - _rScroll,
                L.list.width - ScrollW(L), L.rowH);
        }

        float ScrollW(RealLay L)
        {
            List<SwingSettingsMenu.Row> rows = _rOnDoor ? null : RealRows(_rCat);
            // A scrollbar gutter is reserved only when the rows are taller than the list. Hit
            // testing and drawing share this value, so the two agree.
            return rows != null && rows.Count * L.rowH > L.list.height
                ? Mathf.Round(SwingSettingsMenu.PlateH * L.k) : 0f;
        }

        // Splits a row between label and value: a small gutter off the right
        // end, the value's own column, and the track inside it with room
        // left for the readout
        static void ValueParts(SwingSettingsMenu.Row r, Rect box, float k, out Rect value, out Rect bar)
        {
            float gut = Mathf.Round(22f * k);
            float valueW = Mathf.Round(Mathf.Min(box.width * 0.5f, 520f * k));
            value = new Rect(box.xMax - gut - valueW, box.y, valueW, box.height);
            float cut = Mathf.Min(Mathf.Round(170f * k), valueW * 0.42f);
            // The bar leaves room on its right for the readout: up to 170 scaled units or 42% of
            // the value column, plus the text gap.
            bar = new Rect(value.x, box.center.y - 2f, valueW - cut - Mathf.Round(SwingSettingsMenu.PlateText * k), 4f);
        }

        // What a row says about itself on the screen: its number, its word(s),
        // or the command it will run.
        static string RealValue(SwingSettingsMenu.Row r)
        {
            switch (r.Type)
            {
                case SwingSettingsMenu.RowType.Toggle: return r.Get() > 0.5f ? "On" : "Off";
                case SwingSettingsMenu.RowType.Seg:
                {
                    int j = r.GetOpt != null ? r.GetOpt() : 0;
                    // An option index out of range, or missing options, shows an empty value
                    // instead of throwing.
                    return r.Opts != null && j >= 0 && j < r.Opts.Length ? r.Opts[j] : "";
                }
                case SwingSettingsMenu.RowType.Act: return r.ActFn != null ? r.ActFn() : r.ActText;
                default:
                {
                    float v = r.Get();
                    return r.RealFmt != null ? r.RealFmt(v) : (r.Fmt != null ? r.Fmt(v) : Format(r, v));
                }
            }
        }

        // A value that would run past its own lane shrinks to fit and gives up
        // trailing letters with "..." as a last resort
        static string Fitted(string s, float size, float w, out float used)
        {
            used = SwingType.Fit(s, size, w);
            if (SwingType.CapsWidth(s, used) <= w) return s;
            string t = s;
            // Letters are dropped one by one until the text plus "..." fits at the already reduced
            // size. At least three letters always remain, even if the result still overflows.
            while (t.Length > 3 && SwingType.CapsWidth(t + "...", used) > w)
                t = t.Substring(0, t.Length - 1);
            return t.TrimEnd(' ', '·') + "...";
        }

        void RealGUI()
        {
            // Everything here draws only on Repaint. Layout and input events draw nothing, and
            // clicks are read through the Input System instead.
            if (Event.current.type != EventType.Repaint) return;

            float w = Screen.width, h = Screen.height;
            SwingInk.Fill(new Rect(0f, 0f, w, h), new Color(SwingUI.Black.r, SwingUI.Black.g, SwingUI.Black.b, 0.93f));
            if (_pOpen) { PanelDraw(); if (_askOn) AskDraw(); return; }

            SwingBox.Frame(1f);
            RealLay L = RealLayoutNow();
            float k = L.k;

            SwingType.Caps(L.title, "SETTINGS", SwingType.Fit("SETTINGS",
                L.titleSize, L.title.width), SwingUI.White, TextAnchor.MiddleLeft);

            // The door above the categories, filled when it has the focus
            if (L.hasDoor)
            {
                bool doorOn = _rOnDoor && !_rInRows;
                if (doorOn) SwingInk.Fill(SwingBox.Snap(L.door), SwingUI.Paper);
                else if (_rHoverCat == -1)
                    SwingInk.Outline(SwingBox.Snap(L.door), Mathf.Max(1f, Mathf.Round(2f * k)), SwingUI.Paper);
                float dsz;
                string door = Fitted("DEVELOPER SETTINGS", 36f, L.door.width - 24f * k, out dsz);
                SwingType.Caps(new Rect(L.door.x + 12f * k, L.door.y, L.door.width - 24f * k, L.door.height),
                    door, dsz, doorOn ? SwingUI.Black : SwingUI.White, TextAnchor.MiddleLeft);
                SwingInk.Fill(L.doorRule, SwingUI.White);
            }

            // The categories
            for (int i = 0; i < _rCats.Count; i++)
            {
                string cat = _rCats[i];
                Rect band = CatRect(L, i);
                bool current = !_rOnDoor && cat == _rCat;
                bool on = current && !_rInRows;
                if (on) SwingInk.Fill(SwingBox.Snap(band), SwingUI.Paper);
                else if (_rHoverCat == i) SwingInk.Outline(SwingBox.Snap(band), Mathf.Max(1f, Mathf.Round(2f * k)), SwingUI.Paper);

                // The open category, while its rows have the focus, is marked
                // with a square
                float dot = Mathf.Round(TagText * k);
                if (current && !on)
                {
                    SwingInk.Fill(SwingBox.Snap(new Rect(band.x + 12f * k, band.center.y - dot * 0.5f, dot, dot)), SwingUI.Paper);
                }

                float lead = TagText * k + dot + 12f * k;
                float size;
                string label = Fitted(CatLabel(cat), L.catSize, band.width - lead - 8f * k, out size);
                SwingType.Caps(new Rect(band.x + lead, band.y, band.width - lead - 8f * k, band.height), label, size,
                    on ? SwingUI.Black : current ? SwingUI.Paper : SwingUI.White, TextAnchor.MiddleLeft);
            }

            List<SwingSettingsMenu.Row> rows = _rOnDoor ? null : RealRows(_rCat);
            int n = rows == null ? 0 : rows.Count;
            if (n > 0)
            {
                _sel = Mathf.Clamp(_sel, 0, n - 1);
                // Only when focus actually moves does the column follow it
                if (_rInRows && _rFollowed != _sel)
                {
                    _rFollowed = _sel;
                    float top = _sel * L.rowH;
                    float bottom = top + L.rowH;
                    float pad = L.rowH * 0.5f;
                    // Half a row of padding is kept above and below the focused row. With rowH 70,
                    // selecting row 0 aims at -35, which the clamp below turns into 0.
                    if (top - pad < _rScrollTo) _rScrollTo = top - pad;
                    else if (bottom + pad > _rScrollTo + L.list.height) _rScrollTo = bottom + pad - L.list.height;
                }
                // The clamp is redone every repaint because rows or screen size may have changed
                // since the target was set.
                float max = Mathf.Max(0f, n * L.rowH - L.list.height);
                _rScrollTo = Mathf.Clamp(_rScrollTo, 0f, max);
                _rScroll = Mathf.Clamp(_rScroll, 0f, max);

                float scrollW = ScrollW(L);
                GUI.BeginClip(L.list);
                for (int i = 0; i < n; i++)
                {
                    float y = i * L.rowH - _rScroll;
                    // Rows entirely above or below the clipped list area are skipped. Their y is
                    // relative to the clip, so a row is drawn if any part of it lies in 0..list
                    // height.
                    if (y + L.rowH < 0f || y > L.list.height) continue;
                    Rect c = new Rect(0f, y, L.list.width - scrollW, L.rowH);
                    DrawRealRow(c, rows[i], _rInRows && i == _sel, k);
                }
                GUI.EndClip();

                if (scrollW > 0f)
                    SwingMenu.Scroll(new Rect(L.list.xMax - Mathf.Round(SwingSettingsMenu.TagText * k),
                        L.list.y, Mathf.Round(SwingSettingsMenu.TagText * k), L.list.height),
                        max > 0f ? _rScroll / max : 0f, L.list.height / (n * L.rowH), 1f);
            }

            // One about-line, always the read size; a longer one grows upward
            // and keeps its foot in place
            string about = _rOnDoor ? "" : _rInRows && n > 0 ? RowAbout(rows[_sel]) : CatAbout(_rCat);
            if (!string.IsNullOrEmpty(about))
            {
                float ah = SwingType.ReadHeight(about, 27f, L.about.width);
                // Text longer than the box moves its top up by the difference, so the bottom edge
                // stays fixed above the foot.
                SwingType.Read(new Rect(L.about.x, Mathf.Min(L.about.y, L.about.yMax - ah),
                    L.about.width, ah), about, 27f, SwingUI.Paper, TextAnchor.UpperLeft, false, true);
            }

            DrawFoot(L, rows, n);

            if (_askOn) AskDraw();
        }

        // That row's own explanation, without its press hint while it is
        // greyed out
        string RowAbout(SwingSettingsMenu.Row r)
        {
            string gone = r.Greyed != null ? r.Greyed() : null;
            // A greyed row drops everything from " Press {" onward, so it never offers a press
            // that would do nothing.
            if (gone != null) return r.About == null ? "" : StripPress(r.About);
            if (ScreenPending && (r == _rScreen || r == _rRes))
                return "Press {A|ENTER} to apply. You can go back if it looks wrong.";
            return r.About ?? "";
        }

        static string StripPress(string s)
        {
            int i = s.IndexOf(" Press {", StringComparison.Ordinal);
            // The cut needs i > 0, so a text that begins with the press hint is kept whole.
            return i > 0 ? s.Substring(0, i) : s;
        }

        void DrawRealRow(Rect box, SwingSettingsMenu.Row r, bool focus, float k)
        {
            // The focused plate is filled; every other row carries a faint
            // rule along its bottom
            Rect bg = SwingBox.Snap(box);
            string gone = r.Greyed != null ? r.Greyed() : null;
            bool held = SwingSettingsMenu.Held(r);
            bool dead = held || gone != null || !r.Backed;
            if (focus) SwingInk.Fill(bg, SwingUI.Paper);
            else SwingInk.Fill(new Rect(bg.x, bg.yMax - 1f, bg.width, 1f), new Color(1f, 1f, 1f, 0.16f));

            Color ink = focus ? SwingUI.Black : SwingUI.White;
            if (dead) ink.a = focus ? 0.6f : 0.5f;

            ValueParts(r, box, k, out Rect value, out Rect bar);
            float gut = Mathf.Round(22f * k);
            float labelW = value.x - box.x - gut - Mathf.Round(SwingSettingsMenu.PlateText * k);
            string label = Fitted(SwingPrompt.Say(r.RealLabel ?? r.Label), 36f, labelW, out float ls);
            SwingType.Caps(new Rect(box.x + gut, box.y, labelW, box.height),
                label, ls, ink, TextAnchor.MiddleLeft);

            if (dead)
            {
                string note = held ? r.RoomNote : gone;
                // A held one still shows its own current word next to its note
                string stuck = held && r.RoomId == null ? "" : RealValue(r);
                string text = string.IsNullOrEmpty(stuck) || gone != null ? note : stuck + "  ·  " + note;
                string shown = Fitted(text ?? "", 36f, value.width, out float us);
                SwingType.Caps(value, shown, us, ink, TextAnchor.MiddleRight);
                return;
            }

            if (r.Type == SwingSettingsMenu.RowType.Act)
            {
                SwingType.Caps(value, Fitted(RealValue(r), 36f, value.width, out float aw), aw, ink, TextAnchor.MiddleRight);
                return;
            }

            if (r.Type == SwingSettingsMenu.RowType.Value && !r.Stepped)
            {
                // Track, fill and knob, with the readout right of the track
                float frac = Mathf.Clamp01(Mathf.InverseLerp(r.Min, r.Max, r.Get()));
                float sz = Mathf.Max(2f, Mathf.Round(4f * k));
                Rect rail = new Rect(Mathf.Round(bar.x), Mathf.Round(box.center.y - sz * 0.5f), Mathf.Round(bar.width), sz);
                SwingInk.Fill(rail, new Color(ink.r, ink.g, ink.b, ink.a * 0.32f));
                SwingInk.Fill(new Rect(rail.x, rail.y, Mathf.Round(rail.width * frac), sz), ink);
                float knob = Mathf.Max(4f, Mathf.Round(10f * k));
                float knobH = Mathf.Round(30f * k);
                SwingInk.Fill(new Rect(Mathf.Round(rail.x + (rail.width - knob) * frac),
                    Mathf.Round(box.center.y - knobH * 0.5f), knob, knobH), ink);
                float tx = bar.xMax + Mathf.Round(SwingSettingsMenu.PlateText * k);
                Rect tail = new Rect(tx, box.y, value.xMax - tx, box.height);
                string said = Fitted(RealValue(r), 36f, tail.width, out float tz);
                SwingType.Caps(tail, said, tz, ink, TextAnchor.MiddleRight);
                return;
            }

            // Everything else: the value centred between two arrows that show
            // on the focused row
            float am = Mathf.Round(15f * k), pin = Mathf.Round(40f * k);
            if (focus)
            {
                SwingBox.Arrow(new Vector2(value.x + pin - am, box.center.y),
                    Vector2.left, am, ink, 1f);
                SwingBox.Arrow(new Vector2(value.xMax - pin + am, box.center.y),
                    Vector2.right, am, ink, 1f);
            }
            Rect tb = new Rect(value.x + pin + 8f * k, box.y, value.width - 2f * pin - 16f * k, box.height);
            bool blink = r == _rScreen && _scrPending >= 0
                || r == _rRes && _resPending >= 0;
            string s = Fitted(RealValue(r) + (blink ? "  ·  apply" : ""), 36f, tb.width, out float sz2);
            SwingType.Caps(tb, s, sz2, ink, TextAnchor.MiddleCenter);
        }

        // The foot's height: one line of prompts, or two where they do not
        // fit side by side
        float FootTall(float room, float boxH)
        {
            FootAsks(out SwingAsk accept, out SwingAsk back, out SwingAsk reset);
            float total = 0f;
            if (!accept.None) total += SwingGlyph.PromptSize(accept).x + 12f * SwingUI.K;
            if (!back.None) total += SwingGlyph.PromptSize(back).x + 12f * SwingUI.K;
            if (!reset.None) total += SwingGlyph.PromptSize(reset).x + 12f * SwingUI.K;
            // When the prompts are wider than the foot, room for two lines is kept. DrawFoot wraps
            // in the same order, so the height and the drawn lines agree.
            return total > room ? boxH * 2f + 8f * SwingUI.K : boxH;
        }

        void FootAsks(out SwingAsk accept, out SwingAsk back, out SwingAsk reset)
        {
            List<SwingSettingsMenu.Row> rows = _rOnDoor ? null : RealRows(_rCat);
            SwingSettingsMenu.Row r = _rInRows && rows != null && rows.Count > 0
                ? rows[Mathf.Clamp(_sel, 0, rows.Count - 1)] : null;
            string acceptVerb = _rOnDoor ? "Open"
                                : r != null && (r == _rScreen || r == _rRes) ? "Apply" : "Select";
            // Accept is hidden while the focused row cannot change. With no row focused it always
            // shows.
            accept = r == null || !Stuck(r) ? SwingAsk.Accept(acceptVerb) : default;
            back = SwingAsk.Back(_rInRows ? "Back" : "Close");
            // Sandbox settings are not this client's to reset while in a room
            reset = !_rOnDoor && !(_rCat == "sandbox" && SwingNet.InRoom)
                ? SwingAsk.Press(SwingBtn.Y, "R", "Reset") : default;
        }

        void DrawFoot(RealLay L, List<SwingSettingsMenu.Row> rows, int n)
        {
            FootAsks(out SwingAsk accept, out SwingAsk back, out SwingAsk reset);
            float k = L.k;
            float x = L.foot.xMax;
            float boxH = Mathf.Round(64f * k);
            float gap = Mathf.Round(12f * k);
            float y = L.foot.yMax - boxH * 0.5f;

            // Reset, Back and Accept from the right edge leftward, wrapping to
            // a line above when the foot runs out of room
            SwingAsk[] lay = new[] { reset, back, accept };
            // These ids must match the ones RealMouse tests: 1 accept, 2 back, 3 reset.
            int[] which = new[] { 3, 2, 1 };   // reset, back, accept
            for (int i = 0; i < 3; i++)
            {
                _rPromptR[i] = default;
                _rPromptId[i] = 0;
                if (lay[i].None) continue;
                float pw = SwingGlyph.PromptSize(lay[i]).x;
                // When a prompt would cross the left edge, it starts a new line one box height
                // plus 8 above, again from the right edge.
                if (x - pw < L.foot.x) { x = L.foot.xMax; y -= boxH + 8f * k; }
                _rPromptR[i] = SwingGlyph.Prompt(new Vector2(Mathf.Round(x - pw * 0.5f), Mathf.Round(y)), lay[i], 1f);
                _rPromptId[i] = which[i];
                x -= pw + gap;
            }
        }

        static string PanelDevice
        {
            get
            {
                if (SwingPrompt.Pad) return SwingPrompt.PlayStation ? "ps" : "xbox";
                return "keys";
            }
        }
    }
}
