/*
 * Draws the developer settings panel with Unity's immediate-mode GUI on each OnGUI event, plus an
 * optional performance box in the top-right corner and, when open, a map. OnGUI picks a mono font
 * once and draws the FPS box on repaint events. It hands off to RealGUI for non-developers; for
 * developers it lays out the header, close and back buttons, hint, wrapping tab row, chaos
 * buttons, a virtualized scroll list of rows from Visible(), and a toast. DrawRow renders one row
 * by its type and writes changes through the row's setters, SetVal, Activate and SavePref. Cached
 * strings, widths and styles are keyed on the value or font they came from, so a repaint that
 * finds nothing changed reformats nothing.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// In-game settings GUI (IMGUI). Same console look as the menu/quit screens:
    /// black panel, a square X, the cyan terminal line, tab row, and rows that
    /// are sliders, toggles, segmented pickers or actions.
    /// Selection state is stored by row index; the visible rows are derived
    /// every frame.
    /// </summary>
    public sealed partial class SwingSettingsMenu : MonoBehaviour
    {
        // ---- live FPS box ----------------------------------------------------
        // Measured figures: the frame rate and the RenderingStats profiler
        // counters for draw calls and tris, drawn in the mono font on repaint.
        void FpsBox()
        {
            // Scene counting runs at most once per unscaled second, so pausing time scale does not
            // stop it; since _statT starts at -1, the first pass runs as soon as unscaled time
            // passes zero.
            float now = Time.unscaledTime;
            if (now - _statT > 1f)
            {
                _statT = now;
                _statLights = 0;
                var lights = FindObjectsByType<Light>(FindObjectsSortMode.None);
                // Only lights that are active, enabled and brighter than 0.001 are counted as on.
                foreach (var l in lights) if (l.isActiveAndEnabled && l.intensity > 0.001f) _statLights++;
                bool army = SwingArmy.Active;
                MeshRenderer[] all = null;
                _statBaked = SwingLightBake.BakedRenderers;
                _statGen = FindAnyObjectByType<SwingCityGenerator>();
                if (army) SwingArmyOptions.View(all, lights);
            }

            var r = new Rect(Screen.width - 210, 6, 202, 78);
            SwingHud.Solid(r);
            Fill(r, CPanel); Frame(r, CBorder);

            // gauges measure every frame, so their strings are rebuilt only when
            // the value that feeds them changes
            float msNow = 1000f / Mathf.Max(1f, _fps);
            // Worked example: _fps 59.6 gives hF 60, ms 1000/59.6 = 16.78, hMs 168, key 60000168
            // and the line "60 FPS   16.8 ms". Mathf.Max(1, _fps) caps the time at 1000 ms when
            // fps is zero, so hMs stays at most 10000 and never reaches the FPS digits of the key.
            long hF = (long)System.Math.Round((double)_fps, MidpointRounding.AwayFromZero);
            long hMs = (long)System.Math.Round(msNow * 10.0, MidpointRounding.AwayFromZero);
            long kF = hF * 1000000L + hMs;
            if (kF != _fpsKey1)
            {
                _fpsKey1 = kF;
                _fpsLine1 = hF + " FPS   " + (hMs / 10) + "." + (hMs % 10) + " ms";
            }
            GUI.Label(new Rect(r.x + 8, r.y + 4, 190, 16), _fpsLine1, Mono(11, CCyan));

            // Unity's object truthiness treats a missing or destroyed generator as false, which
            // shows radius 0.
            int radius = _statGen ? _statGen.cityRadius : 0;
            bool deferred = SwingRenderPath.Deferred;
            // Doubling the radius and adding the path bit gives a distinct key for every pair,
            // e.g. radius 40 deferred is 81 and forward is 80.
            long kD = (long)radius * 2 + (deferred ? 1 : 0);
            if (kD != _fpsKey2) { _fpsKey2 = kD; _fpsLine2 = "radius " + radius + "   " + (deferred ? "deferred" : "forward"); }
            GUI.Label(new Rect(r.x + 8, r.y + 20, 190, 16), _fpsLine2, Mono(10, CHint));

            var main = Camera.main;
            bool hasMain = main;
            float nearClip = hasMain ? main.nearClipPlane : 0f;
            int budget = SwingRenderPath.LocalLightBudget;
            // Four separate keys cover this line; any one differing rebuilds the string, and
            // int.MinValue starting keys force the first build.
            if (_statLights != _fpsKey3a || budget != _fpsKey3b || hasMain != _fpsKey3d ||
                !nearClip.Equals(_fpsKey3c))
            {
                _fpsKey3a = _statLights; _fpsKey3b = budget; _fpsKey3c = nearClip; _fpsKey3d = hasMain;
                _fpsLine3 = string.Format("lights on {0} / budget {1}", _statLights, budget) +
                            (hasMain ? string.Format(" · near {0:0.00} m", nearClip) : "");
            }
            GUI.Label(new Rect(r.x + 8, r.y + 34, 190, 16), _fpsLine3, Mono(10, CHint));

            // Profiler recorders start lazily and restart whenever they are not valid.
            if (!_recBatches.Valid)
                _recBatches = Unity.Profiling.ProfilerRecorder.StartNew(
                    Unity.Profiling.ProfilerCategory.Render, "Batches Count");
            if (!_recTris.Valid)
                _recTris = Unity.Profiling.ProfilerRecorder.StartNew(
                    Unity.Profiling.ProfilerCategory.Render, "Triangles Count");
            // -1 stands for an unavailable counter and shows "batches —".
            long nb = _recBatches.Valid ? _recBatches.LastValue : -1;
            long nt = _recTris.Valid ? _recTris.LastValue : -1;
            // millions rounded to 0.1 M — below the display resolution nothing
            // else changes
            long kP = nb * 100000L + (nt < 0 ? 0 : nt / 100000L);
            if (kP != _fpsKey4)
            {
                _fpsKey4 = kP;
                _fpsLine4 = nb < 0 ? "batches —" :
                    "batches " + nb + "   tris " + (nt / 1e6).ToString("0.0", CultureInfo.InvariantCulture) + "M";
            }
            GUI.Label(new Rect(r.x + 8, r.y + 48, 190, 16), _fpsLine4, Mono(10, CHint));

            // Only a change in the baked-renderer count rebuilds this line.
            if (_statBaked != _fpsKey5) { _fpsKey5 = _statBaked; _fpsLine5 = "unbatched by bake " + _statBaked; }
            GUI.Label(new Rect(r.x + 8, r.y + 62, 190, 16), _fpsLine5, Mono(10, CHint));

            // ---- army: the live cost of its options ------------------------------
            // Its own box under the perf box, at least as wide as the box above,
            // the text fitted into it.
            if (SwingArmy.Active)
            {
                // Sample runs on every repaint while the army is active, before its two lines are
                // read.
                SwingArmyOptions.Sample();
                string a1 = SwingArmyOptions.Line1, a2 = SwingArmyOptions.Line2;
                // About 6.1 px per character of the longer line plus 16 px padding, clamped
                // between the perf box width (202) and the screen width less 16; 40 characters
                // give 260 px.
                float boxW = Mathf.Clamp(16f + Mathf.Max(a1.Length, a2.Length) * 6.1f, r.width,
                                         Mathf.Max(r.width, Screen.width - 16));
                var rr = new Rect(Screen.width - 8 - boxW, r.yMax + 4, boxW, 36);
                SwingHud.Solid(rr);
                Fill(rr, CPanel); Frame(rr, CBorder);
                // The style is built once and reused for both army lines.
                if (_armyStyle == null) _armyStyle = Mono(10, CHint);
                GUI.Label(new Rect(rr.x + 8, rr.y + 3, boxW - 12, 16), a1, _armyStyle);
                GUI.Label(new Rect(rr.x + 8, rr.y + 17, boxW - 12, 16), a2, _armyStyle);
            }
        }

        void OnGUI()
        {
            // While the menu is open for non-developers the lower depth puts this GUI above other
            // OnGUI layers drawn at depth 0.
            GUI.depth = _open && !Developer ? -70 : 0;
            if (_mono == null)
            {
                // The first listed OS mono font found is used; on WebGL, or when none is created,
                // the built-in legacy font is used instead.
                _mono = Font.CreateDynamicFontFromOSFont(
                    new[] { "Menlo", "SF Mono", "Monaco", "Consolas", "Courier New" }, 13);
                if (_mono == null || Application.platform == RuntimePlatform.WebGLPlayer)
                    _mono = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }
            // FPS box: editor or developer only, and hidden while the story
            // guide hides the HUD.
            if (_fpsMeter && Event.current.type == EventType.Repaint && !SwingStoryGuide.HidesHud &&
                (Application.isEditor || Developer)) FpsBox();

            // The map is drawn before the open check, so it can show while settings are closed.
            if (_mapOpen) DrawMap();

            if (!_open) return;

            if (!Developer)
            {
                // The real menu for everyone but developers.
                RealGUI();
                return;
            }

            // The panel is 470 px wide, or 96% of a narrower screen: a 400 px screen gives 384.
            float panelW = Mathf.Min(470f, Screen.width * 0.96f);
            var s = new Rect(0, 0, panelW, Screen.height);
            Fill(s, CPanel);
            // hair divider at the right edge
            Fill(new Rect(panelW - 1, 0, 1, Screen.height), CBorder);

            float y = 0f;
            y += TagText;
            GUI.Label(new Rect(PlateText, y, panelW - 36, 20), "SETTINGS", Mono(15, CTitle));

            // X close button
            var xr = new Rect(panelW - 40, y - 2, 24, 24);
            if (xr.Contains(Event.current.mousePosition)) Fill(xr, CHoverBg);
            GUI.Label(xr, "X", Mono(14, CHint, anchor: TextAnchor.MiddleCenter));
            // An invisible button over the X only sets _closeRequested; the panel itself is not
            // closed here.
            if (GUI.Button(xr, GUIContent.none, GUIStyle.none)) _closeRequested = true;

            // The door back to the real menu: closes this settings panel and
            // opens the game's own menu.
            var doorR = new Rect(112, y - 2, Mathf.Max(60, panelW - 164), 24);
            if (doorR.Contains(Event.current.mousePosition)) Fill(doorR, CHoverBg);
            Frame(doorR, CTabEdge);
            GUI.Label(doorR, SwingPrompt.Say("BACK TO THE REAL MENU · {Y}||BACK TO THE REAL MENU · \\"),
                Mono(10, CTab, anchor: TextAnchor.MiddleCenter));
            if (GUI.Button(doorR, GUIContent.none, GUIStyle.none)) _doorRequested = true;

            y += 27;

            // hint line (wraps on narrow windows: measured against the TRANSLATED
            // string, which is longer)
            if (_hintStyle == null || _hintStyle.font != _mono)
            {
                _hintStyle = MonoNew(11, CHint);
                _hintStyle.wordWrap = true;
                _hintW = -1f;
            }
            string hintTxt = SwingPrompt.Say("D-PAD MOVE · ◀▶ ADJUST · {A} TOGGLE · {LB}/{RB} TAB · {B} CLOSE||ARROWS MOVE+ADJUST (SHIFT ×8) · ENTER TOGGLE · [ ] TAB · ESC CLOSE");
            // The height is recomputed on a width change or when Say returns a different string
            // instance; a fresh but equal string only costs an extra measurement.
            if (panelW != _hintW || !ReferenceEquals(hintTxt, _hintWas))
            {
                _hintW = panelW;
                _hintWas = hintTxt;
                _hintH = _hintStyle.CalcHeight(new GUIContent(hintTxt), panelW - 36);
            }
            float hintH = _hintH;
            GUI.Label(new Rect(PlateText, y, panelW - 36, hintH), hintTxt, _hintStyle);
            y += hintH + 10;

            // hairline under header
            Fill(new Rect(0, y, panelW, 1), CBorder); y += 1; y += 10;

            // tab row — wraps to a second line when a translation runs longer.
            // Widths are cached per label, cleared when the mono font changes.
            float tx = TagText;
            // Cached tab and segment widths depend on the font, so both caches are dropped
            // together when _mono changes; SegWidth runs the same check.
            if (_measuredWith != _mono) { _tabW.Clear(); _segW.Clear(); _measuredWith = _mono; }
            for (int i = 0; i < TabCount; i++)
            {
                string tlab = TabLabel(TabId(i));
                bool tgo = TabId(i) == _group;
                var ts = Mono(10, tgo ? CCyan : CTab, anchor: TextAnchor.MiddleCenter);
                float tw;
                // Each tab is its measured label width plus 20 px, cached by label text.
                if (!_tabW.TryGetValue(tlab, out tw)) _tabW[tlab] = tw = ts.CalcSize(new GUIContent(tlab)).x + 20;
                // A tab that would cross the right margin starts a new line PlateH lower.
                if (tx + tw > panelW - TagText) { tx = TagText; y += PlateH; }
                var tr = new Rect(tx, y, tw, 22);
                Frame(tr, tgo ? CCyan : CTabEdge);
                GUI.Label(tr, tlab, ts);
                // Switching tabs resets the selection to the first row and scrolls back to the
                // top.
                if (GUI.Button(tr, GUIContent.none, GUIStyle.none))
                { _group = TabId(i); _sel = 0; _scroll = Vector2.zero; }
                tx += tw + 4;
            }
            // Advances past the last tab line, wherever the wrapping ended.
            y += 32; // the row of the last tab line
            Fill(new Rect(0, y, panelW, 1), CBorder); y += 1;

            // chaos controls — Developer only
            if (Developer)
            {
                y += 9;
                string[] modes = ChaosModes;
                // Four equal buttons share the width after margins, 6 px apart; the loop reads
                // four entries from ChaosModes.
                float bw = (panelW - 28 - PlateText) / 4f;
                for (int i = 0; i < 4; i++)
                {
                    // Only the third button is drawn with the red edge and text.
                    bool sel = i == 2;
                    var bt = new Rect(TagText + i * (bw + 6), y, bw, PlateH);
                    Fill(bt, CChaosBg); Frame(bt, sel ? CRedEdge : CChaosEd);
                    GUI.Label(bt, modes[i], Mono(10, sel ? CRed : CChaosTx, anchor: TextAnchor.MiddleCenter));
                    // The mode label is passed to Chaos in lower case, culture-invariant.
                    if (GUI.Button(bt, GUIContent.none, GUIStyle.none))
                        Chaos(modes[i].ToLowerInvariant());
                }
                y += PlateH + 9;
                Fill(new Rect(0, y, panelW, 1), CBorder); y += 1;
            }

            // A 30 px strip is kept free at the bottom while the toast is showing.
            float toastH = _toastT > 0f ? 30f : 0f;

            // rows — virtualized: on repaint, real GUI calls run only for the
            // rows intersecting the viewport.
            var viewport = new Rect(0, y + 8, panelW, Screen.height - y - 8 - toastH - PlateText);
            // Visible() is called on every OnGUI event, and selection indexes refer to this list.
            var visible = Visible();
            float totalH = 0f;
            foreach (var q in visible) totalH += RowHeight(q);
            var content = new Rect(0, 0, panelW - PlateText, totalH);
            // The content height is the sum of all row heights; the vertical scrollbar is always
            // shown.
            _scroll = GUI.BeginScrollView(viewport, _scroll, content, false, true);
            float yy = 0f;
            var evt = Event.current;
            bool repaint = evt != null && evt.type == EventType.Repaint;
            float vTop = _scroll.y, vBot = _scroll.y + viewport.height;
            for (int i = 0; i < visible.Count; i++)
            {
                float h = RowHeight(visible[i]);
                // Only repaints skip rows lying wholly above or below the viewport; other events
                // still pass through every row.
                if (repaint && (yy + h < vTop || yy > vBot)) { yy += h; continue; }
                var rr = new Rect(TagText, yy, panelW - 46, h);
                bool rowHover = evt != null && rr.Contains(evt.mousePosition);
                // A left click selects the row and also sets _selScrolled to it, so the
                // auto-scroll below does not move the view after a click.
                if (rowHover && evt.type == EventType.MouseDown && evt.button == 0) { _sel = i; _selScrolled = i; }
                DrawRow(rr, visible[i], i == _sel, rowHover);
                yy += h;
            }
            GUI.EndScrollView();

            // toast
            if (_toastT > 0f)
            {
                var tr = new Rect(0, Screen.height - 30, panelW, 30);
                Fill(tr, CToastBg);
                Fill(new Rect(0, tr.y, panelW, 1), CSelEdge);
                // A null toast shows as empty; the text is upper-cased.
                GUI.Label(new Rect(PlateText, tr.y, panelW - 36, 30),
                    (_toast ?? "").ToUpperInvariant(), Mono(10, CCyan));
            }

            // keep selection visible: scroll only when the selected row is
            // OUTSIDE the viewport, and only on a selection change, not every
            // repaint.
            if (visible.Count > 0 && _sel != _selScrolled)
            {
                // Recording the index first means this runs once per selection change, not on
                // every repaint.
                _selScrolled = _sel;
                float ys = 0f;
                // ys is the top of the selected row: the sum of the heights above it.
                for (int i = 0; i < _sel && i < visible.Count; i++) ys += RowHeight(visible[i]);
                // Worked example with 48 px rows: _sel 3 gives ys 144 and hs 48; with viewport
                // height 150 and scroll 0, 192 exceeds 150, so scroll becomes 42.
                float hs = RowHeight(visible[Mathf.Clamp(_sel, 0, visible.Count - 1)]);
                if (ys < _scroll.y) _scroll.y = ys;
                else if (ys + hs > _scroll.y + viewport.height) _scroll.y = ys + hs - viewport.height;
            }
        }

        /// <summary>
        /// Only backed Value rows are 48 px tall, leaving room for the slider rail; every other row
        /// uses LooseW.
        /// </summary>
        static float RowHeight(Row r) => r.Type == RowType.Value && r.Backed ? 48f : LooseW;

        /// <summary>
        /// Draws one row: the plate by selection or hover, the label, then exactly one of the
        /// missing note, the held note, the segment cells, or the value text with an action button,
        /// slider rail or full-plate button.
        /// </summary>
        void DrawRow(Rect rect, Row r, bool selected, bool hover = false)
        {
            // The plate is inset 2 px top and bottom so adjacent rows show a gap.
            var plate = new Rect(rect.x, rect.y + 2, rect.width, rect.height - 4);
            if (selected)
            {
                Fill(plate, CSelBg);
                Frame(plate, CSelEdge);
            }
            else if (hover && r.Backed)
                Fill(plate, CHoverBg);

            float inX = 9f, cy = plate.y + 9 - 3;
            var labR = new Rect(plate.x + inX, cy, plate.width - inX * 2f, 16);
            // Unbacked rows dim the label to 0.32 alpha whether selected or not.
            var labelCol = !r.Backed ? new Color(CLabel.r, CLabel.g, CLabel.b, 0.32f)
                : (selected ? CLabelSel : CLabel);
            GUI.Label(labR, SwingPrompt.Say(r.Label), Mono(12, labelCol));

            // computed value (right, cyan) — MISSING shows em-dash instead
            string val;
            switch (r.Type)
            {
                // A toggle reads ON when its value is above 0.5.
                case RowType.Toggle: val = r.Backed ? (r.Get() > 0.5f ? "ON" : "OFF") : ""; break;
                case RowType.Seg: val = null; break; // paints its own option cells
                case RowType.Act: val = r.ActFn != null ? r.ActFn() : r.ActText; break;
                // A row's own Fmt wins over the step-based Format.
                default: val = r.Backed ? (r.Fmt != null ? r.Fmt(r.Get()) : Format(r, r.Get())) : ""; break;
            }

            // An unbacked row shows a dash, its Missing note and key, right-aligned, and returns
            // before any button is made, so it cannot be clicked.
            if (!r.Backed)
            {
                GUI.Label(labR, "— " + r.Missing + " (" + r.Key + ")",
                    Mono(10, new Color(CHint.r, CHint.g, CHint.b, 0.5f), anchor: TextAnchor.MiddleRight));
                return;
            }

            // A held Seg row shows its current option only when GetOpt is within Opts; other held
            // rows show the value only when RoomId is set.
            if (Held(r))
            {
                // wired but dormant: the current value and the note why
                string heldVal = r.Type == RowType.Seg
                    ? ((r.Opts != null && r.GetOpt != null && r.GetOpt() >= 0 && r.GetOpt() < r.Opts.Length)
                        ? r.Opts[r.GetOpt()] : "")
                    : (r.RoomId == null ? "" : val);
                // The value and RoomNote are joined by a spaced dot; with no value only the note
                // shows.
                GUI.Label(labR, (heldVal.Length > 0 ? heldVal + "   ·   " : "") + r.RoomNote,
                    Mono(11, new Color(CHint.r, CHint.g, CHint.b, 0.85f), anchor: TextAnchor.MiddleRight));
                return;
            }

            // segmented picker: every option cell is a button, the active one
            // cyan with brackets
            if (r.Type == RowType.Seg && r.Opts != null && r.Opts.Length > 0)
            {
                // An index outside the options lights no cell.
                int cur = r.GetOpt();
                float segTotal = 0f;
                for (int i = 0; i < r.Opts.Length; i++) segTotal += SegWidth(r.Opts[i]);
                // Cells are laid out right to left from the label's right edge, using the total
                // width of all options.
                float tx = labR.xMax - segTotal;
                for (int i = 0; i < r.Opts.Length; i++)
                {
                    float w = SegWidth(r.Opts[i]);
                    var cell = new Rect(tx, labR.y - 2, w, labR.height + 4);
                    bool on = i == cur;
                    if (on) { Fill(cell, CSelBg); Frame(cell, CSelEdge); }
                    else if (cell.Contains(Event.current.mousePosition)) Fill(cell, CHoverBg);
                    // The bracketed text for the active cell is already in _segOn because SegWidth
                    // ran for this option just before.
                    GUI.Label(cell, on ? _segOn[r.Opts[i]] : r.Opts[i],
                        Mono(12, on ? CCyan : CLabel, anchor: TextAnchor.MiddleCenter));
                    // A click selects the option and saves the preference straight away.
                    if (GUI.Button(cell, GUIContent.none, GUIStyle.none)) { r.SetOpt(i); SavePref(r); }
                    tx += w;
                }
                return;
            }

            GUI.Label(labR, val, Mono(12, CCyan, anchor: TextAnchor.MiddleRight));

            if (r.Type == RowType.Act)
            {
                // Action rows make the whole plate a button; a null Act does nothing.
                if (GUI.Button(plate, GUIContent.none, GUIStyle.none)) r.Act?.Invoke();
                return;
            }

            if (r.Type == RowType.Value)
            {
                // slider rail under the value
                var rail = new Rect(plate.x + inX, cy + 16 + 8, plate.width - inX * 2f, 4);
                Fill(rail, CTrack);
                // InverseLerp clamps t to 0..1, so values outside Min..Max pin the fill to an end.
                float t = Mathf.InverseLerp(r.Min, r.Max, r.Get());
                Fill(new Rect(rail.x, rail.y, rail.width * t, rail.height), CCyan);
                // The 8 px knob is centred on the fill's end.
                var knob = new Rect(rail.x + rail.width * t - 4, rail.y - 4, 8, 12);
                Fill(knob, CCyan);
                // The drag zone is 20 px tall around the 4 px rail, easier to hit than the rail
                // itself.
                var drag = new Rect(rail.x, rail.y - 8, rail.width, 20);
                var evt = Event.current;
                if (evt != null && (evt.type == EventType.MouseDown || evt.type == EventType.MouseDrag) &&
                    drag.Contains(evt.mousePosition) && evt.button == 0)
                {
                    // Worked example: rail from x 100, 200 px wide, Min 0, Max 2, mouse at x 150
                    // gives t 0.25 and value 0.5.
                    SetVal(r, Mathf.Lerp(r.Min, r.Max, Mathf.InverseLerp(rail.x, rail.xMax, evt.mousePosition.x)));
                    // The event is marked used so later GUI code in this pass treats it as
                    // handled.
                    evt.Use();
                }
            }
            else
            {
                // Toggles and other row types act on a click anywhere on the plate through
                // Activate.
                if (GUI.Button(plate, GUIContent.none, GUIStyle.none)) Activate(r);
            }
        }

        /// <summary>Width of one segmented-picker option cell: the bracketed
        /// option's content width plus 6 px, cached per option.</summary>
        float SegWidth(string opt)
        {
            // Same font check as the tab row, so whichever runs first clears stale widths.
            if (_measuredWith != _mono) { _tabW.Clear(); _segW.Clear(); _measuredWith = _mono; }
            float w;
            if (!_segW.TryGetValue(opt, out w))
            {
                // Width is measured on the bracketed text, the wider form drawn for the active
                // option, so cells do not resize when selected.
                string bracketed = "[" + opt + "]";
                _segOn[opt] = bracketed; // allocation-free repaint
                _segW[opt] = w = Mono(12, CCyan, anchor: TextAnchor.MiddleCenter).CalcSize(new GUIContent(bracketed)).x + 6f;
            }
            return w;
        }

        static string Format(Row r, float v)
        {
            // precision tracks the row's step so small steps keep real
            // resolution
            int p = r.Step < 0.01f ? 4 : (r.Step < 1f ? 2 : 0);
            return v.ToString("F" + p, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Worked example: 0.456 becomes 45.6, rounded to 46, shown as "46%".
        /// </summary>
        static string Pct100(float v) => Mathf.Round(v * 100f) + "%";

        readonly List<Rect> _nTaken = new List<Rect>(96);
        readonly List<Rect> _nKeepOut = new List<Rect>(8);
        readonly List<NMark> _nMarks = new List<NMark>(64);

        List<string> _rCats = new List<string>(6);
        string _rCat = "game";
        int _rFollowed = -1, _rHoverCat = -9;
        readonly Rect[] _rPromptR = new Rect[3];
        readonly int[] _rPromptId = new int[3];
        Dictionary<string, List<Row>> _rLists = new Dictionary<string, List<Row>>(8);
        List<Row> _rTableRows = new List<Row>(64), _rPanels = new List<Row>(32);
        int _quality = 2;
        Dictionary<Row, float> _qKept = new Dictionary<Row, float>(8);
        int _scrPending = -1, _resPending = -1;
        List<Vector2Int> _res = new List<Vector2Int>(32);
        List<string> _pNames = new List<string>(32);
        Dictionary<string, string> _pFile = new Dictionary<string, string>(256);
        Dictionary<string, int> _pCount = new Dictionary<string, int>(96);
        float _pW = 1552f, _pH = 984f;
        List<string> _pSubs = new List<string>(32);

        // ---- layout ----------------------------------------------------------
        List<Row> _rows = new List<Row>(128);
        /// <summary>
        /// Id of the shown tab, compared with TabId(i) to highlight it; the tab buttons set it.
        /// </summary>
        string _group = "game";
        int _selScrolled = -1; // selection we last auto-scrolled to
        int _openedFrame = -1;
        /// <summary>
        /// Gates the FPS box together with the repaint, HUD and editor or developer checks.
        /// </summary>
        bool _fpsMeter = true;
        /// <summary>
        /// Time of the last once-per-second scene count.
        /// </summary>
        float _statT = -1f;
        Dictionary<Row, float> _roomKept = new Dictionary<Row, float>(64);
        Dictionary<string, Row> _roomRows =
            new Dictionary<string, Row>(24);
        int _visRows = -1, _visBuilt = -1;
        // ---- map ---------------------------------------------------------------
        readonly List<SwingBoats.MapBoat> _mapBoats = new List<SwingBoats.MapBoat>(96);
        float _mapZoom = 1f;
        Vector2 _mapCenter = new Vector2(0.5f, 0.5f);     // map UV shown at the view's centre
        // solid-color textures, reused instead of allocating per call
        readonly Dictionary<Color, Texture2D> _tex = new Dictionary<Color, Texture2D>();
        List<Place> _places = new List<Place>(32);
        float _placesAt = -10f; int _placeSel = -1, _placePinned = -1;
        float _lastClickAt = -10f;
        string _travelNote = ""; float _travelNoteAt = -10f;
        int _playArmed = -1; float _playArmedAt = -10f;
        readonly List<SwingLooseAnimals.Seen> _mapLoose = new List<SwingLooseAnimals.Seen>(24);
        readonly (string name, Vector2 screen)[] _mapLooseNamed = new (string, Vector2)[24];
        bool _layTransit = true, _layBoats = true, _layLabels = true;
        int _mapHover = -1;
        int _mapMainMask = unchecked((int)0x80000000);
        int _dropSel = -1;
        readonly List<DropRow> _dropRows = new List<DropRow>(48);

        readonly Dictionary<long, GUIStyle> _monoStyles = new Dictionary<long, GUIStyle>();
        // the FPS box's strings are cached behind their own measurements, so a
        // repaint that finds nothing changed allocates and formats nothing
        long _fpsKey1 = long.MinValue, _fpsKey2 = long.MinValue, _fpsKey4 = long.MinValue,
             _fpsKey5 = long.MinValue;
        int _fpsKey3a = int.MinValue, _fpsKey3b = int.MinValue;
        /// <summary>
        /// NaN never equals a real near-clip distance, so the first comparison always rebuilds.
        /// </summary>
        float _fpsKey3c = float.NaN;
        float _hintW = -1;     // one CalcHeight per resize/translation
        // Tab label widths, measured once per mono font and reused.
        Dictionary<string, float> _tabW = new Dictionary<string, float>();
        // Segmented-picker width: "[" + option + "]" widened by 6 px — cached,
        // and _segOn caches the bracketed string so the repaint draws without
        // allocating.
        Dictionary<string, float> _segW = new Dictionary<string, float>();
        /// <summary>
        /// Not cleared with the width caches, since bracketed strings do not depend on the font.
        /// </summary>
        Dictionary<string, string> _segOn = new Dictionary<string, string>();
    }
}
