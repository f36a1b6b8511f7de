/*
 * Draws the full-screen city map menu in Unity's immediate-mode GUI, under a scaled GUI matrix
 * that is restored before every return. A frame runs in a fixed order: the map layer, then the
 * header, the toolbar with its drop-down lists, the information rail, the map tools, the scale bar
 * and the prompt strip, then pan and pin handling, and finally the open list drawn over everything
 * else. A single click is passed by ref through the buttons, so the first control that claims it
 * clears it for the rest. Selection, scroll, pin and drag state lives in fields that persist
 * across calls. Queued input flags such as _mapNav, _mapEnter, _mapTravel, _mapClear and _mapTab
 * are acted on only during Repaint, then reset.
 */
using System;
using Unity.Services.Core;
using Unity.Services.Authentication;
using Unity.Services.Leaderboards;
using Unity.Services.Leaderboards.Models;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Video;
using UnityEngine.InputSystem;
using UnityEngine.Audio;

namespace Swing.UnityPort
{
    public sealed partial class SwingSettingsMenu : MonoBehaviour
    {
        /// <summary>
        /// Runs once per IMGUI event and rebuilds the whole layout each time. Acting on queued
        /// flags only during Repaint makes each one fire once per frame instead of once per event.
        /// </summary>
        private void DrawMapNoir()
        {
            // The && short-circuits, so StreetNoirReady is only asked once Ensure has returned
            // true.
            bool ready = SwingMap.Ensure() && SwingMap.StreetNoirReady();

            // Layout works in scaled units: w and h are the screen size divided by k. For example,
            // a 1920-wide screen at k = 1.5 gives w = 1280. The previous matrix is kept so every
            // exit can put it back.
            float k = MapScale;
            Matrix4x4 matrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(k, k, 1f));
            float w = Screen.width / k, h = Screen.height / k;
            // click can only be true on Repaint. Buttons take it by ref and clear it when they use
            // it, so one press never triggers two controls.
            bool paint = Event.current.type == EventType.Repaint;
            Vector2 ptr = SwingPointer.Position;
            bool click = paint && SwingPointer.Pressed;

            // One rail beside the map: the header names the map, this answers for the place.
            float rail = Mathf.Min(NPanelW, w * 0.34f);
            // The header spans the top and the foot the bottom. The map area fills the space left
            // of the rail, and the rail takes whichever is smaller: NPanelW or 34% of the width.
            Rect header = new Rect(0f, 0f, w, NHeadH);
            Rect foot = new Rect(0f, h - NFootH, w, NFootH);
            Rect mapA = new Rect(0f, NHeadH, w - rail, h - NHeadH - NFootH);
            Rect info = new Rect(mapA.xMax, NHeadH, rail, mapA.height);

            // ESC sits top right, always.
            Rect esc = new Rect(w - 24f - 70f, 19f, 70f, 44f);

            // The city isn't built yet: one line and the way out, nothing else.
            if (!ready)
            {
                // With no city, the screen shows a message and a working ESC, restores the matrix
                // and stops.
                NFill(new Rect(0f, 0f, w, h), NInk);
                NText(new Rect(0f, h * 0.5f - 20f, w, 40f), "NO CITY GENERATED YET", 28f, NDim, TextAnchor.MiddleCenter, false);
                if (NButton(esc, "ESC", false, ptr, ref click, 22f, true)) SetMap(false);
                SwingPointer.Draw(Color.white, 0f);
                GUI.matrix = matrix;
                return;
            }

            // Places rebuild once a second, before the chrome reads them.
            if (Time.unscaledTime - _placesAt > 1f) { _placesAt = Time.unscaledTime; BuildPlaces(); HomePlaces(); }
            // Unity's overloaded bool check treats a destroyed motor as missing, so it is looked
            // up again.
            if (!motor) motor = FindAnyObjectByType<SwingPlayerMotor>();

            // The map tools, kept clear of the layer's labels.
            Rect north = new Rect(mapA.xMax - PlateText - 50f, mapA.y + PlateText, 50f, NFootH);
            // The zoom-out button sits in the bottom-right corner of the map, with zoom-in 50
            // units above it and reset another 50 above that.
            Rect zoomOut = new Rect(mapA.xMax - PlateText - 44f, mapA.yMax - PlateText - 44f, 44f, 44f);
            Rect zoomIn = new Rect(zoomOut.x, zoomOut.y - 50f, 44f, 44f);
            Rect reset = new Rect(zoomOut.x, zoomIn.y - 50f, 44f, 44f);
            Rect detail = new Rect(mapA.x + 24f, mapA.yMax - 24f - 28f, 200f, 32f);
            // The list is cleared on every call, so it holds only this frame's tool rects. The
            // three stacked buttons go in as one rect, padded 2 to 4 units.
            _nKeepOut.Clear();
            _nKeepOut.Add(north);
            _nKeepOut.Add(Rect.MinMaxRect(reset.x - 2f, reset.y - 2f, zoomOut.xMax + 4f, zoomOut.yMax + 4f));
            _nKeepOut.Add(detail);

            // inner is the map area inset by 12 on each side.
            Rect inner = new Rect(mapA.x + 12f, mapA.y + 12f, mapA.width - 24f, mapA.height - 24f);
            // _noirPass is true only for the duration of the layer call. The layer returns the
            // station index under the pointer (negative when there is none), plus mapR and chart,
            // which zoom, the scale bar, panning and pinning use later.
            _noirPass = true;
            int onStation = DrawMapLayer(mapA, inner, ptr, paint, U, out Rect mapR, out Rect chart);
            _noirPass = false;

            // ---- Header: the map's name, and one plate saying it is frozen
            NFill(header, NInk);
            // A 1-unit rule along the bottom edge of the header.
            NFill(new Rect(0f, header.yMax - 1f, w, 1f), NRule);
            NText(new Rect(24f, 0f, 260f, NHeadH), "CITY MAP", 42f, Color.white, TextAnchor.MiddleLeft, false);
            // The plate starts just past the measured width of the title, and its own width is
            // sized to its text.
            float plateX = 24f + NWidth("CITY MAP", 42f) + PlateText;
            float plateW = NWidth("TIME STOPPED", 17f) + PlateText;
            NFill(new Rect(plateX, 28f, plateW, PlateH), NPaper);
            NText(new Rect(plateX, 28f, plateW, PlateH), "TIME STOPPED", 17f, NInk, TextAnchor.MiddleCenter, false);

            // ---- Toolbar: the three lists, left of ESC.
            Rect listB = new Rect(esc.x - PlateText - 160f, 19f, 160f, 44f);
            // The list buttons run right to left from ESC: each is 160 wide, with an 8-unit gap
            // between them.
            Rect missions = new Rect(listB.x - 8f - 160f, 19f, 160f, 44f);
            Rect locations = new Rect(missions.x - 8f - 160f, 19f, 160f, 44f);

            // A queued list step is applied on repaint.
            if (paint && _mapTab != 0) { StepDropTab(_mapTab); _mapTab = 0; }
            // Rows are rebuilt every call, so they always match the list currently open.
            BuildDropRows();
            // drop is the toolbar button of the open list, or an empty rect when no list is open.
            Rect drop = _drop == Drop.Places ? locations : _drop == Drop.Missions ? missions : _drop == Drop.Cuts ? listB : default;
            Rect dropPanel = default;
            if (_drop != Drop.None)
            {
                // Panel height is 12 units of padding plus each row's h × 1.25, capped at the room
                // above the foot. For example, 10 rows with h = 32 need 412; with 300 available,
                // _dropMax = 112 units of scroll. px keeps the 420-wide panel 12 units from the
                // right edge.
                float total = 12f;
                for (int i = 0; i < _dropRows.Count; i++) total += _dropRows[i].h * 1.25f;
                float pw = 420f;
                float px = Mathf.Min(drop.x, w - pw - 12f);
                dropPanel = new Rect(px, drop.yMax + 8f, pw, Mathf.Min(total, h - drop.yMax - NFootH - 24f));
                _dropMax = Mathf.Max(0f, total - dropPanel.height);
            }
            else { _dropScroll = 0f; _dropMax = 0f; }
            // _dropPanel keeps the rect so the pointer test for chrome, further down, can see the
            // open panel.
            _dropScroll = Mathf.Clamp(_dropScroll, 0f, _dropMax);
            _dropPanel = dropPanel;
            // This hit-test pass uses exactly the same row geometry as the draw pass at the end,
            // so hover and highlight agree. Rows cut off at the top are skipped, and the loop
            // stops at the first row that overflows the bottom.
            int rowHit = -1, rowPlace = -1;
            float ry = dropPanel.y + 6f - _dropScroll;
            for (int i = 0; i < _dropRows.Count && _drop != Drop.None; i++)
            {
                DropRow row = _dropRows[i];
                Rect rr = new Rect(dropPanel.x + 6f, ry, dropPanel.width - 12f, row.h * 1.25f - 2f);
                ry += row.h * 1.25f;
                if (rr.y < dropPanel.y + 2f) continue;
                if (rr.yMax > dropPanel.yMax) break;
                // Header rows (head set) are never hit. rowPlace is taken only from place rows
                // with no why, meaning rows that can be travelled to.
                if (row.head == null && rr.Contains(ptr))
                {
                    rowHit = i;
                    if (row.place >= 0 && string.IsNullOrEmpty(row.why)) rowPlace = row.place;
                }
            }

            // ARROWS walk the open panel by its rows, skipping the labels, and bring
            // the pointer onto the pick.
            if (paint && _mapNav != 0)
            {
                // Pressing an arrow with no list open opens LOCATIONS with nothing selected.
                if (_drop == Drop.None) { _drop = Drop.Places; _dropSel = -1; BuildDropRows(); }
                // The index steps by _mapNav with wraparound and skips header rows, trying at most
                // count times. From no selection, moving down starts at 0 and moving up starts at
                // the last row. For example, count = 5 with _mapNav = -1 gives (0 − 1 + 5) % 5 =
                // 4.
                int count = _dropRows.Count, pick = _dropSel;
                for (int tries = 0; tries < count; tries++)
                {
                    pick = ((pick < 0 ? (_mapNav > 0 ? -1 : 0) : pick) + _mapNav + count) % count;
                    if (_dropRows[pick].head == null) break;
                }
                // This check is needed because the loop ends on a header row when every row is a
                // header, and because pick stays -1 when the list is empty.
                if (pick >= 0 && pick < count && _dropRows[pick].head == null)
                {
                    _dropSel = pick;
                    // y0 is the row's offset from the top of the list. If the panel was only
                    // opened this call and has no size yet, the visible height is estimated from
                    // the room below the LOCATIONS button. Scroll then moves just enough to bring
                    // the whole row into view.
                    float y0 = 0f;
                    for (int i = 0; i < pick; i++) y0 += _dropRows[i].h * 1.25f;
                    float view = Mathf.Max(40f, (dropPanel.height > 0 ? dropPanel.height : h - locations.yMax - NFootH - 32f) - 12f);
                    if (y0 - _dropScroll < 0f) _dropScroll = y0;
                    if (y0 + _dropRows[pick].h * 1.25f - _dropScroll > view) _dropScroll = y0 + _dropRows[pick].h * 1.25f - view;
                    // The pointer is warped to 40 units inside the panel's right edge, at the
                    // row's vertical centre (h × 1.25 × 0.5 = h × 0.625). This makes hover on the
                    // next frame land on the selected row.
                    float ty = (dropPanel.height > 0 ? dropPanel.y : locations.yMax + 8f) + 6f + y0 - _dropScroll;
                    SwingPointer.Warp(new Vector2((dropPanel.width > 0 ? dropPanel.xMax : locations.x + 420f) - 40f, ty + _dropRows[pick].h * 0.625f));
                }
                _mapNav = 0;
            }

            // Clicks. A header opens or closes its list; a row picks AND travels.
            if (click)
            {
                // Tapping the button of the list that is already open closes it. Tapping another
                // button switches lists. Either way selection and scroll reset, and the click is
                // consumed.
                Drop tapped = locations.Contains(ptr) ? Drop.Places : missions.Contains(ptr) ? Drop.Missions : listB.Contains(ptr) ? Drop.Cuts : Drop.None;
                if (tapped != Drop.None) { _drop = _drop == tapped ? Drop.None : tapped; _dropSel = -1; _dropScroll = 0f; click = false; }
                else if (_drop != Drop.None && dropPanel.Contains(ptr))
                {
                    // A click anywhere inside the panel is consumed, even on a header or in a gap.
                    // If PickRow reports true, the frame ends here.
                    click = false;
                    if (rowHit >= 0 && PickRow(rowHit)) { GUI.matrix = matrix; return; }
                }
                else if (_drop != Drop.None) _drop = Drop.None;
            }

            // START travels to the open list's selection.
            if (paint && _mapEnter)
            {
                // Clearing _mapTravel stops the same press from also starting the waypoint travel
                // further down.
                _mapEnter = false;
                if (_drop != Drop.None && _dropSel >= 0 && _dropSel < _dropRows.Count && _dropRows[_dropSel].head == null)
                {
                    _mapTravel = false;
                    if (PickRow(_dropSel)) { GUI.matrix = matrix; return; }
                }
            }

            // If the map has been closed by this point, nothing more is drawn.
            if (!_mapOpen) { GUI.matrix = matrix; return; }
            // _mapHover exposes the travelable place row under the pointer, or -1.
            _mapHover = rowPlace;

            // The return values are ignored because button taps were already handled and cleared
            // above. These calls only draw the buttons.
            NButton(locations, "LOCATIONS", _drop == Drop.Places, ptr, ref click, 22f, true);
            NButton(missions, "MISSIONS", _drop == Drop.Missions, ptr, ref click, 22f, true);
            NButton(listB, "CUTSCENES", _drop == Drop.Cuts, ptr, ref click, 22f, true);
            if (NButton(esc, "ESC", false, ptr, ref click, 22f, true)) { SetMap(false); GUI.matrix = matrix; return; }

            // ---- The place the rail reports: under the pointer, hovered row, selected, then pinned.
            int mark = onStation >= 0 ? onStation : rowPlace >= 0 ? rowPlace : _placeSel >= 0 ? _placeSel : _placePinned;
            // Places are rebuilt every second and the list can shrink, so an index past the end is
            // dropped.
            if (mark >= _places.Count) mark = -1;

            // ---- The information rail: the selected place and what it is to the player
            NFill(info, NInk);
            // A 1-unit rule on the rail's left edge.
            NFill(new Rect(info.x, info.y, 1f, info.height), NRule);
            // gy is a cursor that moves down the rail as each block is drawn. gx and gw leave a
            // 22-unit margin on each side.
            float gx = info.x + 22f, gw = info.width - 44f, gy = info.y + 24f;
            // An empty string means travel is allowed. Otherwise the string is the reason shown on
            // the button.
            string blocked = SwingFastTravel.Blocked(motor);
            if (mark >= 0)
            {
                Place q = _places[mark];
                // LOCATIONS and SUBWAY entries count as places. Every other group is labelled as a
                // mission.
                bool fromMe = q.group is "LOCATIONS" or "SUBWAY";
                NText(new Rect(gx, gy, gw, 16f), fromMe ? "SELECTED LOCATION" : "SELECTED MISSION", TagText, NDim, TextAnchor.MiddleLeft, false);
                gy += 24f;
                // The name's font starts at NFootH and shrinks in steps of 2 until the name fits
                // gw or the size reaches PlateH.
                float fs = NFootH;
                while (fs > PlateH && NWidth(q.name, fs) > gw) fs -= 2f;
                NText(new Rect(gx, gy, gw, fs), q.name, fs, Color.white, TextAnchor.MiddleLeft, false);
                gy += fs + 6f;
                // The subtitle is chosen in order: subway station, plain location, story mission
                // (chapter 4 when part > 0, otherwise 3, followed by its state), or any other
                // mission with its group.
                string sub = q.group == "SUBWAY" ? "SUBWAY STATION" : fromMe ? "LOCATION" : q.job ? "MISSION  ·  CHAPTER " + (q.part > 0 ? "4" : "3") + "  ·  " + q.state : "MISSION  ·  " + q.group;
                NText(new Rect(gx, gy, gw, 22f), NFit(sub, 19f, gw), 19f, NPaper, TextAnchor.MiddleLeft, false);
                gy += LooseW;
                // The note's first letter is capitalised and a full stop added. A missing note
                // gives an empty string, so the paragraph is skipped unless a status sentence
                // follows.
                string fluff = string.IsNullOrEmpty(q.note) ? "" : char.ToUpperInvariant(q.note[0]) + q.note.Substring(1) + ".";
                if (q.job && q.stay) fluff += " You're on it.";
                else if (q.job && q.done) fluff += " Done: play it again from its ring. The story keeps how it first ended.";
                if (fluff.Length > 0)
                {
                    // The wrapped height is measured first so the divider can be placed below the
                    // paragraph.
                    float fh = NStyle(19f, TextAnchor.UpperLeft, true).CalcHeight(new GUIContent(fluff), gw);
                    NText(new Rect(gx, gy, gw, fh), fluff, 19f, NRead, TextAnchor.UpperLeft, true);
                    gy += fh + TagText;
                }
                NFill(new Rect(gx, gy, gw, 1f), new Color(1f, 1f, 1f, 0.27f));
                gy += 16f;
                if (motor)
                {
                    // Distance is measured on the ground plane, ignoring height. At 1000 or more
                    // it shows kilometres to one decimal, so 1534 gives "1.5 KM" and 870.4 gives
                    // "870 M".
                    float yards = Vector3.Distance(new Vector3(q.at.x, 0f, q.at.z), new Vector3(motor.transform.position.x, 0f, motor.transform.position.z));
                    string km = yards >= 1000f ? (yards / 1000f).ToString("0.0") + " KM" : Mathf.RoundToInt(yards) + " M";
                    NText(new Rect(gx, gy, gw, 44f), km, 44f, Color.white, TextAnchor.MiddleLeft, false);
                    NText(new Rect(gx + NWidth(km, 44f) + 12f, gy + 8f, gw, 30f), "FROM YOU", TagText, NDim, TextAnchor.MiddleLeft, false);
                    gy += 58f;
                }
                // The button reads WAYPOINT SET only while this place is the pinned one and a
                // waypoint is active. A press selects the place and pins it.
                bool pinnedHere = mark == _placePinned && SwingWaypoint.Active;
                if (NButton(new Rect(gx, gy, gw, 50f), pinnedHere ? "WAYPOINT SET" : "SET WAYPOINT", true, ptr, ref click, 24f, !pinnedHere)) { _placeSel = mark; Pin(mark); }
                gy += 60f;
                // Travel is disabled by a block reason or when the mission is already in progress.
                // A block reason becomes the button label at a smaller size.
                bool canTravel = blocked.Length == 0 && !q.stay;
                string travelText = q.stay ? "YOU'RE ON IT" : canTravel ? "FAST TRAVEL" : blocked.ToUpperInvariant();
                if (NButton(new Rect(gx, gy, gw, 50f), travelText, false, ptr, ref click, canTravel ? 24f : 17f, canTravel))
                {
                    // The steps run in order: select, pin, then travel to that pin. Travel can
                    // close the map, in which case drawing stops.
                    _placeSel = mark; Pin(mark); TravelToPin();
                    if (!_mapOpen) { GUI.matrix = matrix; return; }
                }
                gy += 60f;
            }
            else
            {
                // With nothing marked, the rail shows a prompt instead of place details.
                NText(new Rect(gx, gy, gw, 16f), "NOTHING SELECTED", TagText, NDim, TextAnchor.MiddleLeft, false);
                gy += 24f;
                NText(new Rect(gx, gy, gw, NFootH), "PICK A PLACE", 48f, Color.white, TextAnchor.MiddleLeft, false);
                gy += 62f;
                NText(new Rect(gx, gy, gw, 80f), "On the map, or from LOCATIONS and MISSIONS above.", 19f, NRead, TextAnchor.UpperLeft, true);
            }

            // The route key, pinned low: where a subway stop and your waypoint mean what.
            if (gy <= info.yMax - 104f)
            {
                float ly = info.yMax - 96f;
                NText(new Rect(gx, ly, gw, 16f), "ROUTE LEGEND", TagText, NDim, TextAnchor.MiddleLeft, false);
                // A solid orange line stands for transit, next to the number of entries in
                // SwingSubway.Origins. Below it, four short blue dashes stand for the waypoint.
                NFill(new Rect(gx, ly + 36f, 50f, 3f), NOrange); NText(new Rect(gx + 62f, ly + 24f, gw - 62f, PlateH), "TRANSIT  /  " + SwingSubway.Origins.Count + " STATIONS", PlateText, NRead, TextAnchor.MiddleLeft, false);
                for (int i = 0; i < 4; i++) NFill(new Rect(gx + i * TagText, ly + 68f, 9f, 3f), NBlue);
                NText(new Rect(gx + 62f, ly + 56f, gw - 62f, PlateH), "YOUR WAYPOINT", PlateText, NRead, TextAnchor.MiddleLeft, false);
            }

            // ---- Controls: the north marker flips the chart's orientation, plus and
            // minus zoom about the chart's centre.
            if (NTool(north, ptr, ref click)) _mapNorthUp = !_mapNorthUp;
            NText(new Rect(north.x, north.y + 4f, north.width, 22f), "N", 22f, NInk, TextAnchor.MiddleCenter, false);
            // The arrow turns 90° when _mapTurned is set. The matrix and colour are saved and
            // restored so that rotation and tint affect only the arrow.
            Matrix4x4 nm = GUI.matrix;
            Vector2 nc = new Vector2(north.center.x, north.y + 38f);
            GUIUtility.RotateAroundPivot(_mapTurned ? 90f : 0f, nc);
            Color nbefore = GUI.color;
            GUI.color = NInk;
            GUI.DrawTexture(new Rect(nc.x - 9f, nc.y - 9f, PlateText, PlateText), SwingMap.Arrow, ScaleMode.StretchToFill, true);
            GUI.color = nbefore;
            GUI.matrix = nm;
            // The zoom factors 1.6 and 0.625 are reciprocals, both applied about the centre of
            // mapR.
            if (NTool(zoomIn, ptr, ref click)) ZoomMap(mapR, mapR.center, 1.6f);
            NText(zoomIn, "+", 30f, NInk, TextAnchor.MiddleCenter, false);
            if (NTool(zoomOut, ptr, ref click)) ZoomMap(mapR, mapR.center, 0.625f);
            NText(zoomOut, "-", 30f, NInk, TextAnchor.MiddleCenter, false);

            // Reset centres the chart on the player.
            if (NTool(reset, ptr, ref click) && motor)
            {
                // Reset raises the zoom to at least 3, keeping any higher zoom, and centres on the
                // player's position converted to map coordinates and clamped.
                Vector3 at = motor.transform.position * U;
                _mapZoom = Mathf.Max(_mapZoom, 3f);
                _mapCenter = ClampMapCenter(SwingMap.WorldToMap01(at.x, at.z));
            }
            // The reset icon is built from fills: a square frame, four ticks and a centre dot.
            Vector2 rc = reset.center;
            NFrame(new Rect(rc.x - 8f, rc.y - 8f, 16f, 16f), NInk, 2f);
            NFill(new Rect(rc.x - 1f, rc.y - TagText, 2f, 6f), NInk); NFill(new Rect(rc.x - 1f, rc.y + 8f, 2f, 6f), NInk);
            NFill(new Rect(rc.x - TagText, rc.y - 1f, 6f, 2f), NInk); NFill(new Rect(rc.x + 8f, rc.y - 1f, 6f, 2f), NInk);
            NFill(new Rect(rc.x - 2f, rc.y - 2f, 4f, 4f), NInk);

            // ---- Scale bar: the first round distance that spans at least 70px
            float unitsPerPx = (SwingMap.MaxX - SwingMap.MinX) / U / Mathf.Max(1f, chart.width);
            float[] steps = { MapZoomMax, 20f, 50f, 100f, 200f, 500f, 1000f, 2000f };
            float niceDist = steps[steps.Length - 1];
            for (int i = 0; i < steps.Length; i++) if (steps[i] / unitsPerPx >= 70f) { niceDist = steps[i]; break; }
            float niceWide = niceDist / unitsPerPx;
            float sx = mapA.x + 24f, sy = mapA.yMax - 24f;
            // Steps of 1000 or more are labelled in kilometres, so 2000 shows as "2 KM".
            NText(new Rect(sx, sy - PlateH, 160f, 20f), niceDist >= 1000f ? niceDist / 1000f + " KM" : niceDist + " M", 17f, NMapInk, TextAnchor.MiddleLeft, false);
            // The bar is a 1-unit line with a 6-unit tick at each end.
            NFill(new Rect(sx, sy - 1f, niceWide, 1f), NMapInk); NFill(new Rect(sx, sy - 6f, 1f, 6f), NMapInk); NFill(new Rect(sx + niceWide - 1f, sy - 6f, 1f, 6f), NMapInk);

            // ---- Prompt strip: glyph then word on a pad, one line of hints on keys.
            NFill(foot, NInk);
            NFill(new Rect(0f, foot.y, w, 1f), NRule);
            // cx is a left-to-right cursor along the strip. The local functions below capture it
            // and advance it.
            float cx = 24f, cy = foot.center.y;
            // The vector key face, at glyph size: a verb draws itself in the same dialect.
            void Glyph(SwingBtn b, string key)
            {
                // The glyph's width is divided by k, matching how w and h were derived. k is also
                // handed on to NGlyph.
                float glyphW = SwingGlyph.Width(b, key) / k;
                NGlyph(new Vector2(cx + glyphW * 0.5f, cy), b, key, k);
                cx += glyphW + 6f;
            }
            void Verb(string verb)
            {
                // Each word gets 2 units of space before it and 22 after.
                cx += 2f;
                NText(new Rect(cx, foot.y, NWidth(verb, 17f) + 4f, NFootH), verb, 17f, NDim, TextAnchor.MiddleLeft, false);
                cx += NWidth(verb, 17f) + 22f;
            }
            // A pad shows glyph-and-word pairs. Otherwise a single line of keyboard and mouse
            // hints is shown.
            if (SwingPrompt.Pad)
            {
                Glyph(SwingBtn.A, "ENTER"); Verb("PICK");
                Glyph(SwingBtn.X, "F"); Verb("FAST TRAVEL");
                Glyph(SwingBtn.B, "ESC"); Verb("CLOSE");
                Glyph(SwingBtn.DPad, "UP"); Verb("BROWSE");
                Glyph(SwingBtn.LB, "["); Glyph(SwingBtn.RB, "]"); Verb("LISTS");
                Verb("TRIGGERS TO ZOOM");
            }
            else
            {
                string hints = "DRAG TO PAN      SCROLL TO ZOOM      CLICK OR ENTER TO PICK      AGAIN TO TRAVEL      ARROWS FOR THE LISTS";
                NText(new Rect(cx, foot.y, NWidth(hints, 17f) + 4f, NFootH), hints, 17f, NDim, TextAnchor.MiddleLeft, false);
                cx += NWidth(hints, 17f) + 22f;
            }

            // With a waypoint set, a button clears it.
            if (SwingWaypoint.Active) { Rect cw2 = new Rect(cx, foot.y + MapZoomMax, NWidth("CLEAR WAYPOINT", 17f) + 24f, LooseW); if (NButton(cw2, "CLEAR WAYPOINT", false, ptr, ref click, 17f, true)) { SwingWaypoint.Clear(); _placePinned = -1; } cx = cw2.xMax + 22f; }
            // The status reads, in order of priority: a travel note from the last 2.5 seconds, the
            // active waypoint with its distance, the selected place, or a prompt.
            bool noteLive = Time.unscaledTime - _travelNoteAt < 2.5f && _travelNote.Length > 0;
            string state = noteLive ? _travelNote.ToUpperInvariant()
                : SwingWaypoint.Active && motor ? "WAYPOINT  /  " + SwingWaypoint.Label.ToUpperInvariant() + "  ·  " + Mathf.RoundToInt(SwingWaypoint.DistanceMetres(motor.transform.position)) + " M"
                : mark >= 0 ? _places[mark].name + " SELECTED" : "SELECT A PLACE";
            // Fitted to the room left on the strip.
            float cap = w - 24f - cx;
            if (cap > 60f) NText(new Rect(w - 24f - cap, foot.y, cap, NFootH), NFit(state, 17f, cap), 17f, noteLive ? NOrange : NPaper, TextAnchor.MiddleRight, false);

            // A queued travel request goes to the current waypoint when travel is allowed. If
            // travel is blocked, the reason becomes the orange note. With no waypoint and no
            // block, nothing happens.
            if (paint && _mapTravel)
            {
                _mapTravel = false;
                if (SwingWaypoint.Active && blocked.Length == 0) { TravelToPin(); if (!_mapOpen) { GUI.matrix = matrix; return; } }
                else if (blocked.Length > 0) { _travelNote = "cannot fast travel: " + blocked; _travelNoteAt = Time.unscaledTime; }
            }
            // Reached only when no earlier return was taken.
            _mapToggle = false;

            // ---- Pan and pin: left button drags the chart, a click pins a WAYPOINT.
            bool onUi = header.Contains(ptr) || foot.Contains(ptr) || info.Contains(ptr)
                || (_drop != Drop.None && _dropPanel.Contains(ptr))
                || north.Contains(ptr) || zoomIn.Contains(ptr) || zoomOut.Contains(ptr) || reset.Contains(ptr);

            bool pin = false;
            if (paint)
            {
                // A press on the map records where it started and the centre at that moment, and
                // consumes the click.
                if (click && !onUi && mapA.Contains(ptr)) { _mapPressing = true; _mapDragging = false; _mapDownAt = ptr; _mapDownCenter = _mapCenter; click = false; }
                if (_mapPressing)
                {
                    if (SwingPointer.Down)
                    {
                        // The drag starts only after the pointer has moved more than 6 units (36
                        // is 6 squared), so small jitter does not pan the map. The offset is
                        // normalised by chart size and subtracted, so the map follows the pointer.
                        Vector2 step = ToMap(ptr) - ToMap(_mapDownAt);
                        if (!_mapDragging && (ptr - _mapDownAt).sqrMagnitude > 36f) _mapDragging = true;
                        if (_mapDragging) _mapCenter = ClampMapCenter(_mapDownCenter - new Vector2(step.x / chart.width, step.y / chart.height));
                    }
                    else { pin = !_mapDragging; _mapPressing = false; _mapDragging = false; }
                }
            }

            Vector2 m = ToMap(ptr);
            // The pin must land inside the chart in map space, not just inside the map area.
            if (pin && chart.Contains(m))
            {
                // A double click means a second pin within MapNavDelay and within 12 units (144 is
                // 12 squared) of the first. The time and position are updated on every pin.
                bool dbl = Time.unscaledTime - _lastClickAt < MapNavDelay && (ptr - _lastClickPos).sqrMagnitude < 144f;
                _lastClickAt = Time.unscaledTime; _lastClickPos = ptr;
                // A double click with an active waypoint travels there. Otherwise a click on a
                // station pins that station.
                if (dbl && SwingWaypoint.Active) { TravelToPin(); if (!_mapOpen) { GUI.matrix = matrix; return; } }
                else if (onStation >= 0) { _placeSel = onStation; Pin(onStation); }
                else
                {
                    // Chart position is normalised to 0..1. X runs from MinX to MaxX, and Z runs
                    // from MaxZ down to MinZ because screen y grows downward. For example, 0.5 on
                    // both axes gives the middle of the world. Place selection is cleared because
                    // the pin is free.
                    float sx2 = (m.x - chart.x) / chart.width, sy2 = (m.y - chart.y) / chart.height;
                    SwingWaypoint.Set(Mathf.Lerp(SwingMap.MinX, SwingMap.MaxX, sx2), Mathf.Lerp(SwingMap.MaxZ, SwingMap.MinZ, sy2), "pin");
                    _placePinned = -1; _placeSel = -1;
                }
            }

            // A queued clear is applied on Repaint, and the flag is reset on every Repaint whether
            // or not it was set.
            if (paint && _mapClear) { SwingWaypoint.Clear(); _placePinned = -1; }
            if (paint) _mapClear = false;

            // ---- The open list, drawn last so it sits over the map.
            if (_drop != Drop.None)
            {
                NFill(dropPanel, NInk);
                NFrame(dropPanel, NRule, 1f);
                // An empty list shows NONE YET inside the panel.
                if (_dropRows.Count == 0) NText(new Rect(dropPanel.x + 16f, dropPanel.y + 8f, dropPanel.width - 32f, 30f), "NONE YET", PlateText, NDim, TextAnchor.MiddleLeft, false);
                if (_dropMax > 0.5f)
                {
                    // The scrollbar appears only when there is overflow. The thumb size is the
                    // visible share of the list, at least 24, and its position follows the scroll
                    // fraction. For example, height 300 with _dropMax 100 gives track 292 and
                    // thumb max(24, 219) = 219.
                    float track = dropPanel.height - 8f, bar = Mathf.Max(24f, track * dropPanel.height / (dropPanel.height + _dropMax));
                    NFill(new Rect(dropPanel.xMax - 5f, dropPanel.y + 4f + (track - bar) * (_dropScroll / _dropMax), 3f, bar), NPaper);
                }
                // This pass uses the same geometry and skip rules as the hit test above.
                float y = dropPanel.y + 6f - _dropScroll;
                for (int i = 0; i < _dropRows.Count; i++)
                {
                    DropRow row = _dropRows[i];
                    float rowH = row.h * 1.25f;
                    Rect rr = new Rect(dropPanel.x + 6f, y, dropPanel.width - 12f, rowH - 2f);
                    y += rowH;
                    if (rr.y < dropPanel.y + 2f) continue;
                    if (rr.yMax > dropPanel.yMax) break;
                    if (row.head != null)
                    {
                        // Group headers: a mission group keeps its tint, big headers are
                        // white, the rest dim.
                        Color jTint = row.job ? row.tint : row.big ? Color.white : NDim;
                        Rect hr = new Rect(rr.x + 8f, rr.y + 4f, rr.width - 16f, 22f);
                        NRowLine(hr, row.head.ToUpperInvariant(), row.big ? 20f : 15f, jTint, string.IsNullOrEmpty(row.note) ? null : row.note.ToUpperInvariant(), NDim);
                        // Big headers get a rule beneath.
                        if (row.big) NFill(new Rect(rr.x + 4f, rr.yMax - 2f, rr.width - 8f, 1f), row.job ? new Color(row.tint.r, row.tint.g, row.tint.b, 0.6f) : new Color(1f, 1f, 1f, 0.27f));
                        continue;
                    }
                    // Hover covers both the pointer and the arrow-key selection. Only travelable
                    // rows are filled. A non-travelable row under hover gets just a frame.
                    bool hover = i == rowHit || i == _dropSel;
                    bool goable = string.IsNullOrEmpty(row.why);
                    bool pinnedRow = row.place >= 0 && row.place == _placePinned && SwingWaypoint.Active;
                    bool lit = (hover || pinnedRow) && goable;
                    if (lit) NFill(rr, NPaper);
                    else if (hover) NFrame(rr, NDim, 1f);
                    // Lit rows switch to dark ink on the paper fill.
                    Color ink = lit ? NInk : (goable ? Color.white : NDim);
                    Color sub = lit ? NInk : NDim;
                    if (row.job)
                    {
                        // Mission rows: a mark, the name with its state, and a line of detail.
                        NoirMark(new Vector2(rr.x + 16f, rr.y + 16f), true, row.done && row.state != "NOW" ? NDim : NPaper, 8f);
                        string jstate = (row.state ?? "").ToUpperInvariant();
                        Color scolour = lit ? NInk : (!goable ? NDim : (row.state == "DONE" ? NDim : NPaper));
                        NRowLine(new Rect(rr.x + LooseW, rr.y + 2f, rr.width - 42f, 28f), (row.name ?? "").ToUpperInvariant(), 19f, ink, jstate, scolour);
                        // The detail line shows the note when the row can be picked, and the
                        // reason it cannot when it cannot.
                        string fluff = goable ? row.note : row.why;
                        if (fluff == null) fluff = "";
                        string jsub = fluff.ToUpperInvariant();
                        NText(new Rect(rr.x + LooseW, rr.y + 28f, rr.width - 42f, PlateText), NFit(jsub, TagText, rr.width - 42f), TagText, sub, TextAnchor.MiddleLeft, false);
                    }
                    else if (row.place >= 0)
                    {
                        // Place rows pick and travel like a mission row.
                        Vector2 dc = new Vector2(rr.x + 16f, rr.center.y);
                        // The shape of the mark depends on which list is open.
                        bool onStationRow = _drop == Drop.Missions;
                        NoirMark(dc, onStationRow, NPaper, 8f);
                        string why = goable ? row.note : row.why;
                        NRowLine(new Rect(rr.x + LooseW, rr.y, rr.width - 42f, rr.height), (row.name ?? "").ToUpperInvariant(), 19f, ink, string.IsNullOrEmpty(why) ? null : why.ToUpperInvariant(), sub);
                    }
                    else
                    {
                        // A row whose chapter matches SwingStoryGuide.ChapterNow is tagged NOW. A
                        // row with a go target uses its own tint unless it is lit.
                        bool onSide = row.chapter >= 0 && row.chapter == SwingStoryGuide.ChapterNow;
                        Color c = lit ? NInk : row.go != Drop.None ? row.tint : onSide ? NPaper : ink;
                        NRowLine(new Rect(rr.x + MapZoomMax, rr.y + 3f, rr.width - 20f, 24f), (row.name ?? "").ToUpperInvariant(), 20f, c, onSide ? "NOW" : null, lit ? NInk : NPaper);
                        string fluff = goable ? row.note : row.why;
                        if (fluff == null) fluff = "";
                        string subText = fluff.ToUpperInvariant();
                        NText(new Rect(rr.x + MapZoomMax, rr.y + 27f, rr.width - 20f, 20f), NFit(subText, TagText, rr.width - 20f), TagText, sub, TextAnchor.MiddleLeft, false);
                    }
                }
            }

            // The pointer is drawn last so it sits above the open list, then the matrix is
            // restored.
            SwingPointer.Draw(Color.white, 0f);
            GUI.matrix = matrix;
        }
    }
}
