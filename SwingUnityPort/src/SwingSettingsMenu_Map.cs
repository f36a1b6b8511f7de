/*
 * Draws the full-screen city map and drives its fast-travel menus in a scaled immediate-mode GUI.
 * DrawMap runs once per OnGUI event: it draws the map layer, then a header strip holding the
 * title, close cross, three dropdown buttons and a fast-travel plate, then a footer hint line, and
 * finally the open dropdown. It refreshes the place list about once a second and rebuilds the
 * dropdown rows with BuildDropRows on every call. It hit-tests the rows before anything is drawn,
 * then acts on pointer clicks and on the controller flags (_mapTab, _mapNav, _mapEnter,
 * _mapTravel), which are consumed only in Repaint. PickRow turns a chosen row into a pin, a trip,
 * a chapter replay or a cutscene, and any of these may close the map, so DrawMap re-checks
 * _mapOpen after each step that can act. Mono caches the text styles every draw call uses.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// Map + fast travel: pick a place, a mission, a chapter or a cutscene.
    public sealed partial class SwingSettingsMenu : MonoBehaviour
    {
        /// <summary>
        /// Every exit below restores GUI.matrix to prev; otherwise the scale matrix would leak into
        /// GUI drawn later in the same event.
        /// </summary>
        private void DrawMap()
        {
            // The noir map replaces everything below, so none of this method's input handling runs
            // in that mode.
            if (NoirMap) { DrawMapNoir(); return; }
            // When Ensure reports no city, only a dim placeholder and a close cross are drawn, and
            // the method returns early.
            var streamed = SwingMap.Ensure();
            float scale = MapScale;
            var prev = GUI.matrix;
            // Layout works in scaled units: w and h are the screen size divided by scale so the
            // panel still fills the screen, e.g. scale 2 on 1920x1080 gives w 960 and h 540.
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            float w = Screen.width / scale, h = Screen.height / scale;
            bool repaint = Event.current.type == EventType.Repaint;
            Vector2 ptr = SwingPointer.Position;
            // A press counts only in the Repaint pass, so the Layout and input events of the same
            // frame never act on it.
            bool clicked = repaint && SwingPointer.Pressed;
            // The margin is 3% of the shorter side, e.g. 0.03 × 540 = 16.2.
            float pad = Mathf.Min(w, h) * 0.03f;
            Rect panel = new Rect(pad, pad, w - pad * 2f, h - pad * 2f);
            float row = panel.y + 12f;
            if (!streamed)
            {
                Fill(new Rect(0, 0, w, h), CMapDim);
                GUI.Label(new Rect(panel.x + PlateText, panel.center.y - 10f, panel.width - 36f, 20f), "no city generated yet", Mono(13, CHint, FontStyle.Normal, TextAnchor.MiddleCenter));
                Rect cross = new Rect(panel.xMax - 40f, row - 2f, PlateH, PlateH);
                GUI.Label(cross, "X", Mono(15, CHint, FontStyle.Normal, TextAnchor.MiddleCenter));
                if (clicked && cross.Contains(ptr)) SetMap(false);
                SwingPointer.Draw(Color.white);
                GUI.matrix = prev;
                return;
            }
            // Unscaled time keeps this refresh running while Time.timeScale is zero, which matches
            // the "TIME STOPPED" label; the list is rebuilt at most once a second.
            if (Time.unscaledTime - _placesAt > 1f)
            {
                _placesAt = Time.unscaledTime;
                BuildPlaces();
                HomePlaces();
            }
            // The motor is looked up lazily, and again whenever Unity's null check reports it
            // missing or destroyed.
            if (!motor) motor = UnityEngine.Object.FindAnyObjectByType<SwingPlayerMotor>();
            float menuSink = LooseW;               // menus sit below the title plate so they can't cover it
            Rect headRow = new Rect(0f, 0f, w, row + menuSink);
            // The three dropdown buttons are 170 wide with 10 gaps between them, and the
            // fast-travel plate follows 16 after the last one.
            Rect locBtn = new Rect(panel.x + 262f, row - 2f, 170f, PlateH);
            Rect missBtn = new Rect(locBtn.xMax + 10f, row - 2f, 170f, PlateH);
            Rect cutBtn = new Rect(missBtn.xMax + 10f, row - 2f, 170f, PlateH);
            Rect notePlate = new Rect(cutBtn.xMax + 16f, row - 2f, 330f, PlateH);
            // This zero-size rect marks where dropdowns hang below the header; it is only handed
            // on to MapControls.
            Rect dropOrigin = new Rect(panel.x - 16f, headRow.yMax, 0, 0);

            // dst only positions the footer strip.
            Rect dst = new Rect(panel.x + 14f, row + 40f, panel.width - 28f, panel.height - (row - panel.y) - 70f);
            Rect tArea = new Rect(panel.x + 10f, headRow.yMax + 6f, w - panel.x - 20f, h - headRow.yMax - 40f);
            Rect fullMap = new Rect(0f, 0f, w, h);
            // The map is drawn first so the header strip, plate and menus paint over it; mapArea
            // and mapDst come back for MapControls.
            int trustyDraws = DrawMapLayer(fullMap, tArea, ptr, repaint, U, out Rect mapArea, out Rect mapDst);
            Fill(headRow, new Color(0.02f, 0.035f, 0.06f, 0.86f));           // title + buttons sit on one strip
            Fill(new Rect(0f, headRow.yMax - 1f, w, 1f), CBorder);

            GUI.Label(new Rect(panel.x + PlateText, row, 300f, 22f), "CITY MAP", Mono(17, CTitle, FontStyle.Normal, TextAnchor.MiddleLeft));
            GUI.Label(new Rect(panel.x + 130f, row + 2f, NPanelW, 20f), "TIME STOPPED", Mono(11, CHint, FontStyle.Normal, TextAnchor.MiddleLeft));
            Rect close = new Rect(panel.xMax - 40f, row - 2f, PlateH, PlateH);
            if (close.Contains(ptr)) Fill(close, CHoverBg);
            GUI.Label(close, "X", Mono(15, CHint, FontStyle.Normal, TextAnchor.MiddleCenter));
            // A close click returns at once, before any dropdown, Enter or travel input is handled
            // this frame.
            if (clicked && close.Contains(ptr)) { SetMap(false); GUI.matrix = prev; return; }

            if (repaint && _mapTab != 0)                 // before rows build, so this frame's rows see the tab
            {
                // The flag is cleared after one step, so a held or repeated tab request moves one
                // tab per Repaint.
                StepDropTab(_mapTab);
                _mapTab = 0;
            }
            // Rows are rebuilt on every call from _places and _drop, so row indices such as
            // _dropSel only mean anything against this call's list.
            BuildDropRows();
            // With no menu open, activeButton is a zero rect, which the controller path below
            // allows for.
            Rect activeButton = _drop == Drop.Places ? locBtn : _drop == Drop.Missions ? missBtn : _drop == Drop.Cuts ? cutBtn : default;
            Rect menu = default;
            if (_drop != Drop.None)
            {
                // Menu height is 12 of padding plus all row heights, capped to the room left above
                // a 60 bottom margin; _dropMax is the overflow. E.g. rows summing 500 give needH
                // 512, and with 400 available, _dropMax is 112.
                float needH = 12f;
                for (int k = 0; k < _dropRows.Count; k++) needH += _dropRows[k].h;
                menu = new Rect(activeButton.x, activeButton.yMax + 4f, 380f, Mathf.Min(needH, h - activeButton.yMax - 60f));
                _dropMax = Mathf.Max(0f, needH - menu.height);
            }
            else { _dropScroll = 0f; _dropMax = 0f; }
            // Clamping here keeps the scroll valid after rows shrink or the menu closes.
            _dropScroll = Mathf.Clamp(_dropScroll, 0f, _dropMax);
            _dropPanel = menu;
            int drowHover = -1;
            int drowPick = -1;                          // place under the pointer, for the map
            // This pass only hit-tests so this frame's click can find its row before drawing; its
            // geometry must match the drawing loop further down exactly.
            float dy = menu.y + 6f - _dropScroll;
            for (int k = 0; k < _dropRows.Count && _drop != Drop.None; k++)
            {
                var rr = _dropRows[k];
                Rect rowRect = new Rect(menu.x + 6f, dy, menu.width - 12f, rr.h - 2f);
                dy += rr.h;
                if (rowRect.y < menu.y + 2f) continue;           // scrolled above the panel
                if (rowRect.yMax > menu.yMax) break;             // past the visible window
                // Headings never hover, and drowPick is set only for a playable place row, which
                // the map then highlights through _mapHover.
                if (rr.head == null && rowRect.Contains(ptr)) { drowHover = k; if (rr.place >= 0 && string.IsNullOrEmpty(rr.why)) drowPick = rr.place; }
            }

            // Controller / keyboard: drive the focus, and let Enter act on it.
            if (repaint && _mapNav != 0)
            {
                // Navigating with no menu open opens the Places menu with nothing focused yet.
                if (_drop == Drop.None) { _drop = Drop.Places; _dropSel = -1; BuildDropRows(); }
                int count = _dropRows.Count, sel = _dropSel;
                for (int j = 0; j < count; j++)
                {
                    // Each step wraps modulo count. With no focus, a forward step starts from -1
                    // and lands on 0, while a backward step starts from 0 and lands on count-1,
                    // e.g. count 5 gives (0 - 1 + 5) % 5 = 4. The loop runs at most count times,
                    // so a list of only headings ends on a heading and the check below rejects it.
                    sel = ((sel < 0 ? (_mapNav > 0 ? -1 : 0) : sel) + _mapNav + count) % count;
                    if (_dropRows[sel].head == null) break;       // skip headings
                }
                if (sel >= 0 && sel < count && _dropRows[sel].head == null)
                {
                    _dropSel = sel;
                    float top = 0f;
                    // top is the row's offset inside the unscrolled content.
                    for (int j = 0; j < sel; j++) top += _dropRows[j].h;      // e.g. past a subway banner
                    // When the menu opened only this frame, its height is still zero, so the
                    // visible height is estimated from the space it will get, never less than 40.
                    float vpH = Mathf.Max(40f, (menu.height > 0f ? menu.height : h - activeButton.yMax - 64f) - 12f);
                    // Scrolls just far enough that the focused row is fully inside the window,
                    // from above or below.
                    if (top - _dropScroll < 0f) _dropScroll = top;
                    if (top + _dropRows[sel].h - _dropScroll > vpH) _dropScroll = top + _dropRows[sel].h - vpH;
                    float shownTop = (menu.height > 0f ? menu.y : activeButton.yMax + 4f) + 6f + top - _dropScroll;
                    // The pointer is warped onto the focused row so that hover, the highlight and
                    // pointer clicks all follow controller focus.
                    SwingPointer.Warp(new Vector2((menu.width > 0f ? menu.xMax : locBtn.x + 380f) - 40f, shownTop + _dropRows[sel].h * 0.5f));
                    _dropSel = sel;
                }
                _mapNav = 0;
            }

            // A click lands in one of three cases. On a dropdown button it toggles that menu.
            // Inside an open menu it is swallowed, even on a heading or blank space. Anywhere else
            // it closes the menu but stays live, so the same click still reaches the plate and the
            // map.
            if (clicked)
            {
                Drop opened = locBtn.Contains(ptr) ? Drop.Places : missBtn.Contains(ptr) ? Drop.Missions : cutBtn.Contains(ptr) ? Drop.Cuts : Drop.None;
                if (opened != Drop.None)
                {
                    _drop = _drop == opened ? Drop.None : opened;
                    _dropSel = -1;
                    _dropScroll = 0f;
                    clicked = false;
                }
                else if (_drop != Drop.None && menu.Contains(ptr))
                {
                    clicked = false;
                    // PickRow returning true means the map is no longer showing, so nothing more
                    // is drawn.
                    if (drowHover >= 0 && PickRow(drowHover)) { GUI.matrix = prev; return; }
                }
                else if (_drop != Drop.None) _drop = Drop.None;
            }

            if (repaint && _mapEnter)
            {
                _mapEnter = false;
                // Enter acts only on a focused non-heading row. _mapTravel is cleared first so
                // that this frame's pick does not also set off a fast travel.
                if (_drop != Drop.None && _dropSel >= 0 && _dropSel < _dropRows.Count && _dropRows[_dropSel].head == null)
                { _mapTravel = false; if (PickRow(_dropSel)) { GUI.matrix = prev; return; } }
            }
            if (!_mapOpen) { GUI.matrix = prev; return; }       // a pick may have closed the map
            // An empty room name shows as "solo".
            string room = string.IsNullOrEmpty(SwingMap.Room) ? "solo" : SwingMap.Room;
            GUI.Label(new Rect(notePlate.xMax + 12f, row + 4f, Mathf.Max(0f, panel.xMax - 52f - notePlate.xMax - 12f), PlateText),
                $"room {room}   seed {SwingMap.Seed}   {SwingMap.Buildings} buildings   {SwingSubway.Origins.Count} stations",
                Mono(11, CHint, FontStyle.Normal, TextAnchor.MiddleRight));
            // Blocked yields a reason string, and an empty string means travel is allowed; the
            // plate is live only with an active waypoint and no reason.
            string blocked = SwingFastTravel.Blocked(motor);
            bool active = SwingWaypoint.Active && blocked.Length == 0;
            string label = !SwingWaypoint.Active ? "PICK A PLACE" : blocked.Length > 0 ? blocked.ToUpperInvariant() : "FAST TRAVEL · " + SwingWaypoint.Label.ToUpperInvariant();
            bool hover = active && notePlate.Contains(ptr);
            Fill(notePlate, hover ? CSelBg : Color.black);
            Frame(notePlate, active ? CWaypoint : CBorder);
            GUI.Label(notePlate, label, Mono(12, active ? CWaypoint : CHint, FontStyle.Bold, TextAnchor.MiddleCenter));
            // Travel fires on a click on the plate or on the controller travel flag, and either
            // way both are cleared so they cannot fire twice.
            if (active) { if ((clicked && hover) || (repaint && _mapTravel)) { clicked = false; _mapTravel = false; TravelToPin(); } }
            if (repaint) _mapTravel = false;                // press consumed whether or not it worked
            if (!_mapOpen) { GUI.matrix = prev; return; }
            // The row under the pointer in the open menu, or -1, tells the map which place to
            // highlight.
            _mapHover = drowPick;

            // clicked is passed by ref, so a click used by the header or menu above arrives here
            // already false.
            MapControls(fullMap, mapArea, mapDst, ptr, repaint, ref clicked, dropOrigin, notePlate, headRow, trustyDraws);
            if (!_mapOpen) { GUI.matrix = prev; return; }       // controls may have closed the map
            // A travel note replaces the hint line for 2.5 seconds after it is set.
            bool noteShown = Time.unscaledTime - _travelNoteAt < 2.5f && _travelNote.Length > 0;
            // The distance is measured from the motor's position and shown in whole metres, and
            // only while a waypoint is active and the motor exists.
            string pinned = SwingWaypoint.Active && motor ? $"pinned: {SwingWaypoint.Label}, {SwingWaypoint.DistanceMetres(motor.transform.position):0} m     " : "";
            Fill(new Rect(dst.x + 90f, panel.yMax - 30f, dst.width - 98f, PlateH), new Color(0.02f, 0.035f, 0.06f, 0.8f));
            // The controller variant passes its {A}-style tokens through SwingPrompt.Say, while
            // the mouse text is used as written.
            GUI.Label(new Rect(dst.x + 98f, panel.yMax - PlateH, dst.width - 106f, PlateText),
                noteShown ? _travelNote.ToUpperInvariant()
                          : (pinned + (SwingPrompt.Pad ? SwingPrompt.Say("stick: cursor   {A}: pick   {A} again / {X}: fast travel   {Y}: clear   {LT}/{RT}: zoom   R-stick: move   {B}: close")
                                                       : "click: pick   again: fast travel   drag: move   scroll / + -: zoom   right click: clear   M / ESC: close")),
                Mono(11, noteShown ? CWaypoint : CHint, FontStyle.Normal, TextAnchor.MiddleLeft));

            // The buttons are drawn after the map controls so they stay on top of anything those
            // draw.
            DropButton(locBtn, "LOCATIONS", _drop == Drop.Places, ptr);
            DropButton(missBtn, "MISSIONS", _drop == Drop.Missions, ptr);
            DropButton(cutBtn, "CUTSCENES", _drop == Drop.Cuts, ptr);
            // The open menu is drawn last so it covers the map and footer beneath it.
            if (_drop != Drop.None)
            {
                Fill(menu, new Color(0.02f, 0.035f, 0.06f, 0.95f));
                Frame(menu, CBorder);
                if (_dropRows.Count == 0)
                    GUI.Label(new Rect(menu.x + TagText, menu.y + 6f, menu.width - 28f, 30f), "none yet", Mono(12, CHint, FontStyle.Normal, TextAnchor.MiddleLeft));
                if (_dropMax > 0.5f)             // a thin scroller at the right edge, for mouse wheels and controllers
                {
                    // Knob height is the visible fraction of the rail, never under 24. E.g. menu
                    // 400 with _dropMax 112 gives rail 392 and knob 392 × 400 / 512 ≈ 306, moved
                    // by (rail − knob) × scroll / max.
                    float rail = menu.height - 8f, knob = Mathf.Max(24f, rail * menu.height / (menu.height + _dropMax));
                    Fill(new Rect(menu.xMax - 5f, menu.y + 4f + (rail - knob) * (_dropScroll / _dropMax), 3f, knob), CTabEdge);
                }
                // This uses the same row geometry as the hit-test pass above, so hover and drawing
                // line up.
                float ey = menu.y + 6f - _dropScroll;
                for (int dj = 0; dj < _dropRows.Count; dj++)
                {
                    var rr = _dropRows[dj];
                    Rect rowRect = new Rect(menu.x + 6f, ey, menu.width - 12f, rr.h - 2f);
                    ey += rr.h;
                    if (rowRect.y < menu.y + 2f) continue;
                    if (rowRect.yMax > menu.yMax) break;        // the rest lives below; the panel scrolls to reach it
                    // Big headings are bold and underlined, and a heading's note sits
                    // right-aligned on the same line.
                    if (rr.head != null)
                    {
                        GUI.Label(new Rect(rowRect.x + 6f, rowRect.y + 4f, rowRect.width - 12f, 18f), rr.head,
                            Mono(rr.big ? 13 : 11, rr.tint, rr.big ? FontStyle.Bold : FontStyle.Normal, TextAnchor.MiddleLeft));
                        if (!string.IsNullOrEmpty(rr.note))
                            GUI.Label(new Rect(rowRect.x + 6f, rowRect.y + 4f, rowRect.width - 12f, 18f), rr.note,
                                Mono(11, CTabEdge, FontStyle.Normal, TextAnchor.MiddleRight));
                        if (rr.big) Fill(new Rect(rowRect.x + 4f, rowRect.yMax - 2f, rowRect.width - 8f, 1f), CBorder);
                    }
                    else
                    {
                        // A row is focused either by the pointer or by controller selection.
                        bool focused = dj == drowHover || dj == _dropSel;
                        // A row with no blocking reason is playable and shows its note; a blocked
                        // row shows the reason instead, in the hint colour.
                        bool picked = string.IsNullOrEmpty(rr.why);
                        bool isPinned = rr.place >= 0 && rr.place == _placePinned && SwingWaypoint.Active;
                        // A pinned row is highlighted in the waypoint colour, taking priority over
                        // focus.
                        if (isPinned) { Fill(rowRect, CSelBg); Frame(rowRect, CWaypoint); }
                        else if (focused) { Fill(rowRect, CSelBg); Frame(rowRect, picked ? CSelEdge : CBorder); }
                        if (rr.job)
                        {
                            Fill(new Rect(rowRect.x + 8f, rowRect.y + 9f, 10f, 10f), Color.black);
                            // Finished jobs grey out their colour chip.
                            Fill(new Rect(rowRect.x + 9f, rowRect.y + 10f, 8f, 8f), rr.done ? CHint : rr.tint);
                            GUIStyle st = Mono(10, picked ? CWaypoint : CHint, FontStyle.Bold, TextAnchor.MiddleRight);
                            // The state text is measured first so the name's width shrinks to end
                            // before it.
                            float stW = string.IsNullOrEmpty(rr.state) ? 0f : st.CalcSize(new GUIContent(rr.state)).x;
                            GUI.Label(new Rect(rowRect.x + 26f, rowRect.y + 2f, Mathf.Max(0f, rowRect.width - 40f - stW), 20f), rr.name, Mono(13, isPinned ? CWaypoint : picked ? CLabelSel : CHint, FontStyle.Bold, TextAnchor.MiddleLeft));
                            if (stW > 0f) GUI.Label(new Rect(rowRect.xMax - 8f - stW, rowRect.y + 2f, stW, 20f), rr.state, st);
                            GUI.Label(new Rect(rowRect.x + 26f, rowRect.y + 19f, rowRect.width - LooseW, 18f), picked ? rr.note : rr.why, Mono(12, CHint, FontStyle.Normal, TextAnchor.MiddleLeft));
                        }
                        else if (rr.place >= 0)            // a location row, with its colour chip and note
                        {
                            Fill(new Rect(rowRect.x + 8f, rowRect.y + 9f, 10f, 10f), Color.black);
                            Fill(new Rect(rowRect.x + 9f, rowRect.y + 10f, 8f, 8f), rr.tint);
                            string note = picked ? rr.note : rr.why;
                            GUIStyle st = Mono(12, CHint, FontStyle.Normal, TextAnchor.MiddleRight);
                            // The note is capped at half the row width after LooseW, so a long
                            // note cannot squeeze the name away.
                            float stW = string.IsNullOrEmpty(note) ? 0f : Mathf.Min(st.CalcSize(new GUIContent(note)).x, (rowRect.width - LooseW) * 0.5f);
                            GUI.Label(new Rect(rowRect.x + 26f, rowRect.y, Mathf.Max(0f, rowRect.width - 40f - stW), rowRect.height), rr.name, Mono(13, isPinned ? CWaypoint : picked ? CLabelSel : CHint, FontStyle.Normal, TextAnchor.MiddleLeft));
                            if (stW > 0f) GUI.Label(new Rect(rowRect.xMax - 8f - stW, rowRect.y, stW, rowRect.height), note, st);
                        }
                        else
                        {
                            // Chapter and cutscene rows share this layout; cutscene rows carry
                            // chapter -1, so they never show "NOW".
                            bool now = rr.chapter >= 0 && rr.chapter == SwingStoryGuide.ChapterNow;
                            GUI.Label(new Rect(rowRect.x + 10f, rowRect.y + 2f, rowRect.width - 20f, 20f), rr.name, Mono(13, picked ? (now ? CWaypoint : CLabelSel) : CHint, FontStyle.Bold, TextAnchor.MiddleLeft));
                            GUI.Label(new Rect(rowRect.x + 10f, rowRect.y + 19f, rowRect.width - 20f, 18f), picked ? rr.note : rr.why, Mono(12, CHint, FontStyle.Normal, TextAnchor.MiddleLeft));
                            if (now) GUI.Label(new Rect(rowRect.x + 10f, rowRect.y + 2f, rowRect.width - 20f, 20f), "NOW", Mono(10, CWaypoint, FontStyle.Bold, TextAnchor.MiddleRight));
                        }
                    }
                }
            }
            SwingPointer.Draw(Color.white);
            GUI.matrix = prev;
        }
        /// <summary>
        /// Cycles the open menu through the Drop values numbered 1 to 3, wrapping both ways. From
        /// None, forward opens 1 and backward opens 3. E.g. at 3 going forward, ((3 − 1 + 1) % 3 +
        /// 3) % 3 = 0, which opens 1.
        /// </summary>
        private void StepDropTab(int dir)
        {
            int at = _drop == Drop.None ? (dir > 0 ? 0 : 2) : ((((int)_drop - 1 + (dir > 0 ? 1 : -1)) % 3) + 3) % 3;
            _drop = (Drop)(at + 1);
            _dropSel = -1;
            _dropScroll = 0f;
            BuildDropRows();
        }
        /// <summary>
        /// Returns true only when the map should stop drawing this frame: a chapter or cutscene
        /// started, or travel closed the map. Headings, redirect rows, blocked rows, a first arming
        /// pick and plain pins all return false.
        /// </summary>
        private bool PickRow(int i)
        {
            if (i < 0 || i >= _dropRows.Count) return false;
            var rr = _dropRows[i];
            if (rr.head != null) return false;          // headings can't be picked
            // Redirect rows, such as the mission banner in Locations, switch the open menu instead
            // of picking anything.
            if (rr.go != Drop.None)
            {
                _drop = rr.go;
                _dropSel = -1;
                _dropScroll = 0f;
                BuildDropRows();
                return false;
            }
            if (rr.place >= 0 && rr.place < _places.Count)
            {
                // A blocked place sets a footer note naming the reason and does nothing else.
                if (!string.IsNullOrEmpty(rr.why))
                {
                    _travelNote = "can't play " + (rr.name ?? "").ToLowerInvariant() + ": " + rr.why;
                    _travelNoteAt = Time.unscaledTime;
                    return false;
                }
                var p = _places[rr.place];
                _placeSel = rr.place;
                // These two story fields are reset before the place's own callback runs, so the
                // callback sees them cleared.
                SwingStoryApex.RowPart = -1;
                SwingStoryApex.RowTest = false;
                p.picked?.Invoke();
                // In the Missions menu a pick pins the place and travels at once, unless the place
                // has stay set.
                if (_drop == Drop.Missions && !p.stay) { Pin(rr.place); _drop = Drop.None; TravelToPin(); return !_mapOpen; }
                if (rr.place == _placePinned && SwingWaypoint.Active && !p.stay)
                { _drop = Drop.None; TravelToPin(); return !_mapOpen; }  // a second pick of the pinned place travels there
                Pin(rr.place);
                // Picking an unpinned place pins it and re-centres the map on it, clamped to the
                // map bounds.
                _mapCenter = ClampMapCenter(SwingMap.WorldToMap01(p.at.x * U, p.at.z * U));  // and brought on screen
                _drop = Drop.None;
            }
            else if (rr.chapter >= 0)
            {
                // A chapter that is free to play needs two picks, because the first one only arms
                // it; a blocked chapter shows its reason straight away, without arming.
                string blocked = SwingStoryGuide.PlayFromBlocked(rr.chapter);
                if (blocked.Length == 0 && !PlayArmed(rr.chapter)) return false;   // first pick arms it
                if (blocked.Length == 0)
                {
                    _drop = Drop.None;
                    // The map is closed before playback starts.
                    SetMap(false);
                    SwingStoryGuide.PlayFrom(rr.chapter);
                    return true;
                }
                _travelNote = "can't play from " + SwingStoryGuide.ChapterName(rr.chapter).ToLowerInvariant() + ": " + blocked;
                _travelNoteAt = Time.unscaledTime;
                return false;
            }
            else if (rr.cut >= 0 && rr.cut < SwingCutscenes.All.Count)
            {
                var c = SwingCutscenes.All[rr.cut];
                // A cutscene with no blocked check counts as always watchable.
                string blocked = c.blocked != null ? c.blocked() : "";
                if (blocked.Length == 0)
                {
                    _drop = Drop.None;
                    SetMap(false);
                    c.watch?.Invoke();
                    return true;
                }
                _travelNote = "can't play " + c.name.ToLowerInvariant() + ": " + blocked;
                _travelNoteAt = Time.unscaledTime;
            }
            return false;
        }
        /// <summary>
        /// Rebuilds _dropRows for the open menu. It first counts missions, meaning job places with
        /// part 0, and missionColour ends up as the tint of the last one counted.
        /// </summary>
        private void BuildDropRows()
        {
            // Job rows are 40 tall to fit a second line, and other place rows are 30.
            void PlaceRow(int idx) { var q = _places[idx]; _dropRows.Add(new DropRow { name = q.name, note = q.note, why = q.why, tint = q.tint, place = idx, chapter = -1, cut = -1, h = q.job ? 40f : 30f, job = q.job, done = q.done, state = q.state }); }
            _dropRows.Clear();
            int missions = 0, done = 0;
            Color missionColour = CTitle;
            for (int k = 0; k < _places.Count; k++)
                if (_places[k].job && _places[k].part == 0) { missions++; if (_places[k].done) done++; missionColour = _places[k].tint; }
            // Inside the story the count reads "done of total"; outside it reads "to play".
            string missionCount = SwingSaveGame.InStory ? done + " of " + missions + " done" : missions + " to play";
            switch (_drop)
            {
                case Drop.Places:
                    // The banner appears only when missions exist. It is a pickable row whose go
                    // field sends PickRow to the Missions menu.
                    if (missions > 0) _dropRows.Add(new DropRow { name = "CHAPTER 3  ·  " + missions + " MISSIONS", note = missionCount + "  ·  in missions", tint = missionColour, place = -1, chapter = -1, cut = -1, h = 40f, go = Drop.Missions });
                    bool underHeaded = false;
                    // The LOCATIONS heading is added even when no location follows, while the
                    // SUBWAY heading appears only once the first subway place is met.
                    HeadRow("LOCATIONS", CTitle, true, null);
                    for (int k = 0; k < _places.Count; k++)
                    {
                        var p = _places[k];
                        if (p.name == null || p.group != "LOCATIONS") continue;
                        PlaceRow(k);
                    }
                    for (int k = 0; k < _places.Count; k++)
                    {
                        var p = _places[k];
                        if (p.name == null || p.group != "SUBWAY") continue;
                        if (!underHeaded) { underHeaded = true; HeadRow("SUBWAY", CTitle, true, null); }
                        PlaceRow(k);
                    }
                    break;
                case Drop.Missions:
                    {
                        // Groups are headed in _places order, and a new heading starts each time
                        // the group changes, so a group whose places are not adjacent gets headed
                        // again. A group entry with a null name adds its heading with "nothing
                        // yet" but no row.
                        string name = null;
                        int later = 0;
                        for (int k = 0; k < _places.Count; k++)
                        {
                            var p = _places[k];
                            if (p.group == "LOCATIONS" || p.group == "SUBWAY") continue;
                            // In story mode, groups other than ON FOOT and JOBS stay hidden until
                            // StoryHas unlocks them. A hidden GUNNER group is still listed, headed
                            // GUN RANGE, while other hidden groups and later places only add to
                            // the count of named places shown under MORE.
                            bool mute = SwingSaveGame.InStory && p.group != "ON FOOT" && p.group != "JOBS" && !SwingAbilityWheel.StoryHas(p.group);
                            if ((mute && p.group != "GUNNER") || p.later) { if (p.name != null) later++; continue; }
                            if (p.group != name)
                            {
                                name = p.group;
                                // JOBS gets the big CHAPTER 3 heading carrying the mission count
                                // instead of an ordinary group heading.
                                if (name == "JOBS") _dropRows.Add(new DropRow { head = "CHAPTER 3", tint = missionColour, big = true, note = missionCount, job = true, place = -1, chapter = -1, cut = -1, h = 28f });
                                else HeadRow(mute ? "GUN RANGE" : name, p.tint, false, p.name == null ? "nothing yet" : null);
                            }
                            // A place with part 1 opens a CHAPTER 4 heading just before its own
                            // row.
                            if (p.part == 1) _dropRows.Add(new DropRow { head = "CHAPTER 4", tint = p.tint, big = true, note = TowerPartsCount(), job = true, place = -1, chapter = -1, cut = -1, h = 28f });
                            if (p.name != null) PlaceRow(k);
                        }
                        if (later > 0) HeadRow("MORE", CHint, false, later + " later in the story");
                        // Story chapter rows always follow the missions.
                        Story();
                        break;
                    }
                case Drop.Cuts:
                    // Films are registered before All is read, so the list is current each time
                    // this menu is built.
                    SwingStoryApex.RegisterMapFilms();
                    var cuts = SwingCutscenes.All;
                    // Each row's blocking reason is taken when the rows are built, and the row
                    // keeps its index into All for PickRow.
                    void AddCut(int i) { var c = cuts[i]; string blocked = c.blocked != null ? c.blocked() : ""; _dropRows.Add(new DropRow { name = c.name, note = c.where + "  ·  watch it", why = blocked, place = -1, chapter = -1, cut = i, h = 40f }); }
                    // Non-finale cutscenes come first, then the finale heading, then the finale
                    // cutscenes.
                    for (int k = 0; k < cuts.Count; k++) if (!cuts[k].finale) AddCut(k);
                    HeadRow("CHAPTER 4 · THE LAST FIGHT", CTitle, true, null);
                    for (int k = 0; k < cuts.Count; k++) if (cuts[k].finale) AddCut(k);
                    break;
            }
        }

        /// <summary>
        /// Adds one row per chapter, with the chapter's play-from blocking reason captured when the
        /// rows are built.
        /// </summary>
        private void Story()
        {
            HeadRow("STORY", CTitle, true, "play from here");
            for (int k = 0; k < SwingStoryGuide.ChapterCount; k++)
                _dropRows.Add(new DropRow { name = SwingStoryGuide.ChapterName(k), note = SwingStoryGuide.ChapterNote(k) + "  ·  play from here", why = SwingStoryGuide.PlayFromBlocked(k), place = -1, chapter = k, cut = -1, h = 40f });
        }

        /// <summary>
        /// Highlights the button on hover or while its menu is open; the arrow points up while
        /// open.
        /// </summary>
        private void DropButton(Rect r, string label, bool open, Vector2 ptr)
        {
            Fill(r, r.Contains(ptr) || open ? CSelBg : Color.black);
            Frame(r, open ? CWaypoint : CBorder);
            GUI.Label(r, label + (open ? "  ▲" : "  ▼"), Mono(13, open ? CWaypoint : CLabelSel, FontStyle.Bold, TextAnchor.MiddleCenter));
        }

        /// <summary>
        /// Caches styles by a 64-bit key. RGBA fills bits 0–31, size bits 32–47, font style bits
        /// 48–49 and anchor bits 50–53. The cache is emptied whenever _mono changes.
        /// </summary>
        private GUIStyle Mono(int size, Color c, FontStyle fs = FontStyle.Normal, TextAnchor anchor = TextAnchor.MiddleLeft)
        {
            if (_monoStylesFont != _mono) { _monoStyles.Clear(); _monoStylesFont = _mono; }
            Color32 c32 = c;
            // The uint cast keeps an alpha of 128 or more from sign-extending into the upper key
            // bits. Colours are compared as bytes, so colours closer than one byte step share a
            // style.
            long key = (uint)(c32.r | c32.g << 8 | c32.b << 16 | c32.a << 24) | (long)(size & 0xFFFF) << 32
                       | (long)((int)fs & 3) << 48 | (long)((int)anchor & 15) << 50;
            GUIStyle style;
            if (!_monoStyles.TryGetValue(key, out style)) _monoStyles[key] = style = MonoNew(size, c, fs, anchor);
            return style;
        }

        /// <summary>
        /// Builds an uncached style with rich text on, zero padding and clipping, so labels never
        /// spill past their rects.
        /// </summary>
        private GUIStyle MonoNew(int size, Color c, FontStyle fs = FontStyle.Normal, TextAnchor anchor = TextAnchor.MiddleLeft)
        {
            return new GUIStyle
            {
                font = _mono,
                fontSize = size,
                fontStyle = fs,
                alignment = anchor,
                richText = true,
                normal = { textColor = c },
                padding = new RectOffset(0, 0, 0, 0),
                clipping = TextClipping.Clip
            };
        }
    }
}
