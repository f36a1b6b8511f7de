/*
 * Loads the controls picture manifest once, adds one "View" row per panel to the settings list,
 * and runs a full-screen picture viewer for those panels. PanelOpen picks a panel; each frame
 * PanelInput reads keyboard, gamepad and mouse to change panel or page, and PanelFetch swaps the
 * texture named by device, panel and page. PanelLayout sizes the picture and, on wide screens, a
 * side list of panels. PanelDraw draws them with button prompts and stores the Back prompt's rect,
 * which the next PanelInput tests for clicks. The file also registers the spaceplane tuning
 * sliders, the tower part places, the score take choices and the turn escape rows.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public sealed partial class SwingSettingsMenu : MonoBehaviour
    {
        /// <summary>
        /// The flag is set before the asset is loaded, so a missing manifest is reported once
        /// rather than on every call. Records are "size W H", "prev"/"next" with x y w h in design
        /// pixels, "panel" with a name and an optional subtitle, and "page" with device, panel
        /// index, page index and resource file name.
        /// </summary>
        void PanelsLoad()
        {
            if (_pRead) return;
            _pRead = true;
            TextAsset tab = Resources.Load<TextAsset>("UI/Controls/manifest");
            if (tab == null) { Debug.LogWarning("[SWING] settings · no controls page in this build"); return; }
            // The manifest is tab-separated, one record per line. Splitting only on '\n' leaves
            // any '\r' at the end of each line, so it is trimmed before the fields are split.
            string[] lines = tab.text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string[] f = lines[i].TrimEnd('\r').Split('\t');
                // Blank lines and lines without a second field are skipped.
                if (f.Length < 2) continue;
                switch (f[0])
                {
                    case "size": _pW = F(f[1]); _pH = F(f[2]); break;
                    case "prev": _pPrev = new Rect(F(f[1]), F(f[2]), F(f[3]), F(f[4])); break;
                    case "next": _pNext = new Rect(F(f[1]), F(f[2]), F(f[3]), F(f[4])); break;
                    // The subtitle defaults to empty so that _pSubs stays index for index with
                    // _pNames.
                    case "panel": _pNames.Add(f[1]); _pSubs.Add(f.Length > 2 ? f[2] : ""); break;
                    case "page":
                        // Example: "page, D, 2, 1, pic" stores _pFile["D.2.1"] = "pic" and raises
                        // _pCount["D.2"] to at least 2.
                        _pFile[f[1] + "." + f[2] + "." + f[3]] = f[4];
                        // The page count is the highest page index plus one, taken with Max, so
                        // pages may be listed in any order. A gap in the indices leaves a page
                        // with no file, which PanelFetch shows as an empty picture.
                        _pCount[f[1] + "." + f[2]] = Mathf.Max(
                            _pCount.TryGetValue(f[1] + "." + f[2], out int pages) ? pages : 0,
                            int.Parse(f[3]) + 1);
                        break;
                }
            }
            // All manifest data now lives in the dictionaries and lists, so the text asset can be
            // released.
            Resources.UnloadAsset(tab);
            // Clearing first keeps the panel rows from doubling up. In practice this runs once,
            // because of the _pRead guard.
            _rPanels.Clear();
            for (int i = 0; i < _pNames.Count; i++)
            {
                // C# shares the for variable across iterations, so the lambda captures this
                // per-iteration copy; with i it would open panel _pNames.Count for every row.
                int at = i;
                _rPanels.Add(new Row
                {
                    Type = RowType.Act, Group = RealGroup,
                    Key = "panel." + i, Label = _pNames[i], RealLabel = _pNames[i], About = _pSubs[i],
                    ActText = "View", Act = () => PanelOpen(at), Unsaved = true, PlayerTab = "controls"
                });
            }
        }

        /// <summary>
        /// Invariant culture makes "1.5" parse the same way whatever the player's locale uses as
        /// its decimal separator.
        /// </summary>
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>How many pictures a context has (0: none).</summary>
        int PanelPages(int ctx) =>
            _pCount.TryGetValue(PanelDevice + "." + ctx, out int pages) ? pages : 0;

        /// <summary>
        /// Resets to the first page and fetches right away, so the first frame already has its
        /// texture. The current mouse position is stored in _rMouseWas, and the navigation fields
        /// are zeroed in the same way as in PanelClose.
        /// </summary>
        void PanelOpen(int ctx)
        {
            _pOpen = true; _pCtx = ctx; _pPage = 0;
            PanelFetch();
            _rMouseWas = MouseNow(); _navX = _navY = 0;
        }

        /// <summary>
        /// Closing frees the texture immediately, so no picture stays in memory while the viewer is
        /// shut.
        /// </summary>
        void PanelClose()
        {
            _pOpen = false;
            PanelUnload();
            _navX = _navY = 0;
        }

        /// <summary>(Re)loads the current context's picture if it is not already in place.</summary>
        void PanelFetch()
        {
            // Input moves _pPage freely, and the clamp here stops it at the ends instead of
            // wrapping. With 3 pages it stays in 0..2. With no pages Max(0, -1) gives 0, and the
            // lookup below finds nothing.
            int pages = PanelPages(_pCtx);
            _pPage = Mathf.Clamp(_pPage, 0, Mathf.Max(0, pages - 1));
            string file = _pFile.TryGetValue(PanelDevice + "." + _pCtx + "." + _pPage, out string hit)
                ? hit : null;
            // Runs every frame, so an unchanged page costs only a dictionary lookup. A null file
            // equal to a null _pLoaded also returns early.
            if (file == _pLoaded) return;

            PanelUnload();
            // The name is recorded before loading, so a missing entry or a failed asset is not
            // retried every frame until the page changes.
            _pLoaded = file;
            if (file == null) return;

            TextAsset asset = Resources.Load<TextAsset>("UI/Controls/" + file);
            if (asset == null) return;
            // The 2 by 2 size is a placeholder that LoadImage replaces with the image's own size.
            // Passing true to LoadImage marks the texture non-readable, which drops its CPU-side
            // copy.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = file };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 0;
            // HideAndDontSave keeps Unity from cleaning this texture up on its own, so PanelUnload
            // must Destroy it.
            tex.hideFlags = HideFlags.HideAndDontSave;
            // On a decode failure the texture is destroyed, and _pTex stays null from the
            // PanelUnload above.
            if (tex.LoadImage(asset.bytes, true)) _pTex = tex;
            else Destroy(tex);
            Resources.UnloadAsset(asset);
        }

        void PanelUnload()
        {
            // Unity's bool conversion also treats an already destroyed texture as absent.
            if (_pTex) Destroy(_pTex);
            _pTex = null; _pLoaded = null;
        }

        /// <summary>Fits the picture into the screen (and the panel beside, where there is one).</summary>
        void PanelLayout()
        {
            float w = Screen.width, h = Screen.height;
            // The side list appears only at aspect ratios of at least 1.45: 16:9 (1.78) gets it,
            // 4:3 (1.33) does not. Max(1, h) avoids dividing by a zero height.
            _pHasNav = w / Mathf.Max(1f, h) >= 1.45f;
            if (_pHasNav)
            {
                // The panel, top left on the 1920 by 1080 design, the picture beside it.
                float s = Mathf.Min(w / 1920f, h / 1080f);
                float x0 = Mathf.Round((w - 1920f * s) * 0.5f), y0 = Mathf.Round((h - 1080f * s) * 0.5f);
                _pNav = new Rect(x0 + 48f * s, y0 + 48f * s, 252f * s, 984f * s);
                _pImg = new Rect(x0 + 320f * s, y0 + 48f * s, _pW * s, _pH * s);
            }
            else
            {
                // Without the side list, the picture fits the width less 12 px on each side and
                // the height less 90×K for the prompt row below it. It is centred horizontally and
                // placed 12 px from the top.
                float s = Mathf.Min((w - 24f) / _pW, (h - 90f * SwingUI.K) / _pH);
                _pNav = new Rect();
                _pImg = new Rect(
                    Mathf.Round((w - _pW * s) * 0.5f), Mathf.Round(12f), _pW * s, _pH * s);
            }
            // u is screen pixels per manifest design pixel. It maps the prev/next regions of the
            // picture onto the screen, so clicks land where the picture shows them.
            float u = _pImg.width / _pW;
            _pPrevR = new Rect(_pImg.x + _pPrev.x * u, _pImg.y + _pPrev.y * u, _pPrev.width * u, _pPrev.height * u);
            _pNextR = new Rect(_pImg.x + _pNext.x * u, _pImg.y + _pNext.y * u, _pNext.width * u, _pNext.height * u);
        }

        /// <summary>Height of one row in the panel, never more than 37.5 design pixels.</summary>
        float PanelNavRow => _pNames.Count > 0
            ? Mathf.Min(37.5f, 874f / _pNames.Count) * (_pNav.height / 984f)
            : 1f;

        /// <summary>
        /// Rows start 96 design pixels below the top of the list. Row height is capped at 37.5 and
        /// otherwise shrinks to 874 / count, so 30 panels get rows of about 29.1 each and all of
        /// them fit.
        /// </summary>
        Rect PanelNavRect(int i)
        {
            float s = _pNav.height / 984f;
            return new Rect(_pNav.x + PlateText * s,
                _pNav.y + 96f * s + i * PanelNavRow, _pNav.width - 36f * s, PanelNavRow);
        }

        void PanelInput(Keyboard kb, Gamepad gp, Mouse ms)
        {
            // Fetch and layout run first so that the hit rects match the current screen size and
            // page.
            PanelFetch(); PanelLayout();
            int n = _pNames.Count;

            bool moved = Nav(kb, gp, out int dy, out int dx, out _);
            // Up and down wrap through the panels (Nav gives the vertical step first);
            // adding n keeps the modulo positive when moving up from 0.
            if (moved && dy != 0 && n > 0) { _pCtx = (_pCtx + dy + n) % n; _pPage = 0; }
            // Page steps may go past either end here; the PanelFetch at the end of the method
            // clamps them.
            if (moved && dx != 0) _pPage += dx;
            if (gp != null)
            {
                if (gp.leftShoulder.wasPressedThisFrame) _pPage--;
                if (gp.rightShoulder.wasPressedThisFrame) _pPage++;
            }

            // Closing returns at once, so no later input acts on a viewer that is already shut.
            if ((kb != null && kb.backspaceKey.wasPressedThisFrame)
                || (gp != null && gp.buttonEast.wasPressedThisFrame))
            { PanelClose(); return; }

            if (ms != null)
            {
                Vector2 p = MouseNow();
                if (ms.rightButton.wasPressedThisFrame) { PanelClose(); return; }
                float scroll = ms.scroll.ReadValue().y;
                // Scrolling up goes back a page and scrolling down goes forward. The 0.01
                // threshold ignores tiny scroll noise.
                if (Mathf.Abs(scroll) > 0.01f) _pPage += scroll > 0 ? -1 : 1;
                if (ms.leftButton.wasPressedThisFrame)
                {
                    // _pBackR comes from the previous PanelDraw. Hits are tested in order: Back,
                    // prev, next, then the list rows, and only the first match acts.
                    if (_pBackR.Contains(p)) { PanelClose(); return; }
                    if (_pPrevR.Contains(p)) _pPage--;
                    else if (_pNextR.Contains(p)) _pPage++;
                    else if (_pHasNav)
                        for (int i = 0; i < n; i++)
                            if (PanelNavRect(i).Contains(p)) { _pCtx = i; _pPage = 0; break; }
                }
                _rMouseWas = p;
            }
            // The second fetch clamps the page changed above and loads its picture before the next
            // draw.
            PanelFetch();
        }

        void PanelDraw()
        {
            // Layout runs again here, so the drawing uses the same rects that PanelInput
            // hit-tests.
            PanelLayout();

            float k = SwingUI.K;
            float sw = Screen.width, sh = Screen.height;
            if (_pHasNav)
            {
                float s = _pNav.height / 984f;
                SwingBox.Frame(1f);
                SwingBox.Draw(_pNav, 1f);
                SwingType.Caps(new Rect(_pNav.x + 22f * s, _pNav.y + PlateText * s,
                        _pNav.width - 44f * s, 66f * s),
                    "CONTROLS", 60f * s / k, SwingUI.White, TextAnchor.MiddleLeft);
                SwingInk.Fill(new Rect(_pNav.x + PlateText * s, _pNav.y + 88f * s,
                        _pNav.width - 36f * s, Mathf.Max(1f, 2f * s)), SwingUI.White);
                for (int i = 0; i < _pNames.Count; i++)
                {
                    Rect row = PanelNavRect(i);
                    bool on = i == _pCtx;
                    // The selected row gets a paper fill with black text, and the others get white
                    // text on the plate.
                    if (on) SwingInk.Fill(SwingBox.Snap(row), SwingUI.Paper);
                    // Text size is 76% of the row height, capped at 27 design pixels, then divided
                    // by K, since the type size is given in K units.
                    SwingType.Caps(new Rect(row.x + 10f * s, row.y, row.width - 12f * s, row.height),
                        _pNames[i], Mathf.Min(27f, PanelNavRow / s * 0.76f) * s / k,
                        on ? SwingUI.Black : SwingUI.White, TextAnchor.MiddleLeft);
                }
            }

            if (_pTex) GUI.DrawTexture(_pImg, _pTex, ScaleMode.StretchToFill, alphaBlend: true);

            SwingAsk selectAsk = SwingAsk.Either(
                SwingBtn.DPadUp, SwingBtn.DPadDown, "UP", "DOWN", "Panel", SwingGesture.Press);
            // The page prompt appears only when this panel has more than one page. An empty
            // SwingAsk marks it as absent.
            SwingAsk pageAsk = PanelPages(_pCtx) > 1
                ? SwingAsk.Either(SwingBtn.LB, SwingBtn.RB, "LEFT", "RIGHT", "Page", SwingGesture.Press)
                : new SwingAsk();
            SwingAsk backAsk = SwingAsk.Back("Back");
            // Prompt widths are measured first, so the whole row can be centred before anything is
            // drawn.
            float wSel = SwingGlyph.PromptSize(selectAsk).x,
                  wPage = pageAsk.None ? 0f : SwingGlyph.PromptSize(pageAsk).x,
                  wBack = SwingGlyph.PromptSize(backAsk).x;
            // With the side list, the prompt row sits 954 design pixels down the picture.
            // Otherwise it sits half a row plus 6 px below the picture.
            float gap = Mathf.Round(10f * k),
                  rh = Mathf.Round(64f * k),
                  gy = _pHasNav
                ? _pImg.y + 954f * (_pImg.width / _pW) : _pImg.yMax + rh * 0.5f + 6f;
            // Two prompts need one gap and three need two. The row is centred on design x 439 of
            // the picture, or on the screen centre, and never starts closer than 6 px to the left
            // edge.
            float total = wSel + wPage + wBack + gap * (pageAsk.None ? 1f : 2f),
                  x = Mathf.Max(6f, _pHasNav
                      ? _pImg.x + 439f * (_pImg.width / _pW) - total * 0.5f
                      : sw * 0.5f - total * 0.5f);
            // Keeps the prompt row's lower half on screen when the picture runs low.
            gy = Mathf.Min(sh - rh * 0.5f - 6f, gy);
            SwingGlyph.Prompt(new Vector2(x + wSel * 0.5f, gy), selectAsk); x += wSel + gap;
            if (!pageAsk.None) { SwingGlyph.Prompt(new Vector2(x + wPage * 0.5f, gy), pageAsk); x += wPage + gap; }
            // The rect returned by the Back prompt is kept for PanelInput's click test on the next
            // frame.
            _pBackR = SwingGlyph.Prompt(new Vector2(x + wBack * 0.5f, gy), backAsk);
        }

        /// <summary>
        /// Each V gives a group, label, min, max, step, getter, setter and a label formatter, and
        /// is followed by a Def value that lies inside that slider's range.
        /// </summary>
        void SpaceplaneRows()
        {
            V("spaceplane", "turn", .30f, 2.50f, .05f,
              () => SwingAircraft.SfTurn, v => SwingAircraft.SfTurn = v,
              v => v.ToString("0.00") + "×  ·  how quickly her nose comes round to the view");
            Def(1f);
            V("spaceplane", "view sensitivity", .30f, 2.50f, .05f,
              () => SwingAircraft.SfAim, v => SwingAircraft.SfAim = v,
              v => v.ToString("0.00") + "×  ·  the mouse, the right stick, the arrows");
            Def(1f);
            // 1.943844 converts m/s to knots, so the default 170 m/s reads "170 m/s · 330 kt on
            // the throttle".
            V("spaceplane", "top speed",    60, 320, 5,
              () => SwingAircraft.SfCruise, v => SwingAircraft.SfCruise = v,
              v => Mathf.RoundToInt(v) + " m/s  ·  " + Mathf.RoundToInt(v * 1.943844f) + " kt on the throttle");
            Def(170f);
            // The label multiplies by the current top speed: the default 2.6× at 170 m/s reads 442
            // m/s.
            V("spaceplane", "boost",        1.2f, 4.0f, .1f,
              () => SwingAircraft.SfBoost, v => SwingAircraft.SfBoost = v,
              v => v.ToString("0.0") + "×  ·  " + Mathf.RoundToInt(v * SwingAircraft.SfCruise) + " m/s");
            Def(2.6f);
            V("spaceplane", "acceleration", .30f, 2.50f, .05f,
              () => SwingAircraft.SfAccel, v => SwingAircraft.SfAccel = v,
              v => v.ToString("0.00") + "×  ·  getting going and easing off");
            Def(1f);
            V("spaceplane", "thrusters",    8, 60, 1,
              () => SwingAircraft.SfStrafe, v => SwingAircraft.SfStrafe = v,
              v => Mathf.RoundToInt(v) + " m/s  ·  slide and lift");
            Def(30f);
            V("spaceplane", "grip",         .30f, 2.50f, .05f,
              () => SwingAircraft.SfGrip, v => SwingAircraft.SfGrip = v,
              v => v.ToString("0.00") + "×  ·  how hard she holds her line (the drift lets go)");
            Def(1f);
            // At 1.00× the label reads 150 / 9.81 = 15.3, shown as 15 g.
            V("spaceplane", "hard stop",    .30f, 2.50f, .05f,
              () => SwingAircraft.SfStop, v => SwingAircraft.SfStop = v,
              v => v.ToString("0.00") + "×  ·  " + Mathf.RoundToInt(150f * v / 9.81f) + " g");
            Def(1f);
            V("spaceplane", "self levelling", .20f, 3.0f, .05f,
              () => SwingAircraft.SfLevel, v => SwingAircraft.SfLevel = v,
              v => v.ToString("0.00") + "×  ·  rolling level when let go");
            Def(1f);
            V("spaceplane", "bank",         0f, 70f, 1f,
              () => SwingAircraft.SfBank, v => SwingAircraft.SfBank = v,
              v => Mathf.RoundToInt(v) + "°  ·  into a full turn");
            Def(38f);
            V("spaceplane", "crash speed",  15f, 120f, 1f,
              () => SwingAircraft.SfSlam, v => SwingAircraft.SfSlam = v,
              v => Mathf.RoundToInt(v) + " m/s  ·  square into a wall; less is a scrape");
            Def(42f);
            V("spaceplane", "camera distance", .5f, 2f, .05f,
              () => SwingAircraft.SfCamDist, v => SwingAircraft.SfCamDist = v,
              v => v.ToString("0.00") + "×");
            Def(1f);
            V("spaceplane", "boost view",       0f, 2f, .05f,
              () => SwingAircraft.SfFov, v => SwingAircraft.SfFov = v,
              v => v.ToString("0.00") + "×  ·  how far the view opens out");
            Def(1f);
        }

        /// <summary>
        /// Adds one JOBS place per tower part. A part that is not built gets a "still to come" row
        /// with no pin and skips all the state logic below.
        /// </summary>
        void TowerPartRows(SwingJobs.Job job, UnityEngine.Color tint,
                           string held, string now)
        {
            bool phase = SwingSaveGame.InStory;
            bool begun = SwingJobs.TowerBegun;
            // The job is active only when "now" names its key. In that case sit is the current
            // part, floored at 0; otherwise it is -1, so no row counts as being played.
            bool at    = now != null && job.key == now;
            // Outside the story, reach is 0, so the closed, beyond and done checks below rest on
            // the story flag and on SwingJobs.Passed.
            int  reach = phase ? SwingStoryApex.PartReached : 0;
            int  sit    = at ? Mathf.Max(0, SwingStoryApex.PartNow) : -1;
            string[] names = SwingStoryApex.PartNames;

            for (int i = 0; i < names.Length; i++)
            {
                int idx = i;
                string leg  = names[i];
                string note = SwingStoryApex.PartNotes[i];

                if (!SwingStoryApex.PartBuilt[i])
                {
                    _places.Add(new Place
                    {
                        group = "JOBS", name = leg, note = "",
                        why = "still to come",
                        tint = tint, label = leg.ToLowerInvariant(),
                        job = true, part = i + 1, pinless = true
                    });
                    continue;
                }

                bool play    = at && i == sit;
                // With nothing held, a story row is a TEST run when the tower has not begun, or
                // when the row lies past the part reached. The row being played is never a test.
                bool closed  = held == null && phase && !begun;
                bool beyond  = held == null && phase && begun && i > reach;
                bool test    = !play && (closed || beyond);
                bool done    = !test && (phase ? i < reach : SwingJobs.Passed(job));
                // Reasons come in priority order: the played row gets "you're on it" only when the
                // job has no ring position; then the held reason; then which part is active; then
                // another mission in progress; then a job with no ring position.
                string why   = play ? (job.ringAt == Vector3.zero ? "you're on it" : null)
                  : held ?? (at ? "you're on " + names[sit].ToLowerInvariant() + " now"
                     : now != null ? "finish the mission you're on first"
                     : job.ringAt == Vector3.zero ? "no place for it in this city" : null);

                string shown = closed ? note + "  ·  TEST: chapter 4 not begun, nothing saved"
                  : beyond ? note + "  ·  TEST: not this far yet, nothing saved" : note;

                _places.Add(new Place
                {
                    group = "JOBS", name = leg, note = shown, why = why,
                    at = job.ringAt, exact = true,
                    tint = tint, label = leg.ToLowerInvariant(),
                    job = true, done = done, stay = play,
                    state = play ? "NOW" : test ? "TEST" : done ? "DONE" : "TO DO",
                    part = i + 1,
                    pinless = at ? !play : (i > 0),
                    picked = () =>
                    {
                        // Picking a closed row sets TowerTest. A begun tower clears it, and
                        // outside the story it is left as it was. Picking also records the part
                        // index and test flag, and announces the start point for any part after
                        // the first.
                        if (closed) SwingJobs.TowerTest = true;
                        else if (begun) SwingJobs.TowerTest = false;
                        SwingStoryApex.RowPart = idx;
                        SwingStoryApex.RowTest = test;
                        if (idx > 0)
                            SwingCompass.Say("THE TOWER  ·  FROM " + names[idx]
                              + (test ? "  ·  A TEST" : ""), SwingUI.Ink, 4f);
                    }
                });
            }
        }

        /// <summary>
        /// Counts places whose 1-based part number names a built part, so it must run after
        /// TowerPartRows has filled _places. Example: 3 built parts with 1 done gives "1 of 3 done"
        /// in the story, else "3 to play".
        /// </summary>
        string TowerPartsCount()
        {
            int n = 0, done = 0;
            int n0 = SwingStoryApex.PartNames.Length;
            for (int i = 0; i < _places.Count; i++)
            {
                int p = _places[i].part;
                if (p < 1 || p > n0 || !SwingStoryApex.PartBuilt[p - 1]) continue;
                n++;
                if (_places[i].done) done++;
            }
            return "the last fight  ·  " + (SwingSaveGame.InStory
                ? done + " of " + n + " done" : n + " to play");
        }

        /// <summary>
        /// Each G adds a choice row from an option list. The setters clamp to 0..3 for TurnOpts
        /// rows and to 0..1 for OneOpts rows, so an out-of-range pick cannot reach SwingStoryApex
        /// or SwingStoryTurn. The climb's row defaults to 3, and every other row defaults to 0.
        /// </summary>
        void TowerScoreRows()
        {
            G("volume", "tower score: the climb's takes", SwingStoryApex.TurnOpts,
              () => SwingStoryApex.ClimbTakes,
              v => SwingStoryApex.ClimbTakes = Mathf.Clamp(v, 0, 3));
            Def(3f);
            G("volume", "tower score: the crown's takes", SwingStoryApex.TurnOpts,
              () => SwingStoryApex.CrownTakes,
              v => SwingStoryApex.CrownTakes = Mathf.Clamp(v, 0, 3));
            Def(0f);
            G("volume", "tower score: the fall's take", SwingStoryApex.OneOpts,
              () => SwingStoryApex.FallTake,
              v => SwingStoryApex.FallTake = Mathf.Clamp(v, 0, 1));
            Def(0f);
            G("volume", "tower score: the landing's take", SwingStoryApex.OneOpts,
              () => SwingStoryApex.LandTake,
              v => SwingStoryApex.LandTake = Mathf.Clamp(v, 0, 1));
            Def(0f);
            G("volume", "street score: the cat's takes", SwingStoryApex.TurnOpts,
              () => SwingStoryApex.CatTakes,
              v => SwingStoryApex.CatTakes = Mathf.Clamp(v, 0, 3));
            Def(0f);
            G("volume", "street score: the cat's sting", SwingStoryApex.OneOpts,
              () => SwingStoryApex.CatStingTake,
              v => SwingStoryApex.CatStingTake = Mathf.Clamp(v, 0, 1));
            Def(0f);
            G("volume", "street score: the wolf's takes", SwingStoryApex.TurnOpts,
              () => SwingStoryApex.WolfTakes,
              v => SwingStoryApex.WolfTakes = Mathf.Clamp(v, 0, 3));
            Def(0f);
            G("volume", "street score: the wolf's sting", SwingStoryApex.OneOpts,
              () => SwingStoryApex.WolfStingTake,
              v => SwingStoryApex.WolfStingTake = Mathf.Clamp(v, 0, 1));
            Def(0f);
            G("volume", "under score: the tunnels' takes", SwingStoryApex.TurnOpts,
              () => SwingStoryApex.UnderSet,
              v => SwingStoryApex.UnderSet = Mathf.Clamp(v, 0, 3));
            Def(0f);
            G("volume", "under score: the snake's takes", SwingStoryApex.TurnOpts,
              () => SwingStoryApex.SnakeTakes,
              v => SwingStoryApex.SnakeTakes = Mathf.Clamp(v, 0, 3));
            Def(0f);
            G("volume", "under score: the dark's takes", SwingStoryApex.TurnOpts,
              () => SwingStoryApex.DarkTakes,
              v => SwingStoryApex.DarkTakes = Mathf.Clamp(v, 0, 3));
            Def(0f);
            G("volume", "under score: the strike", SwingStoryApex.OneOpts,
              () => SwingStoryApex.StrikeTake,
              v => SwingStoryApex.StrikeTake = Mathf.Clamp(v, 0, 1));
            Def(0f);
            G("volume", "under score: the croc's takes", SwingStoryApex.TurnOpts,
              () => SwingStoryApex.CrocTakes,
              v => SwingStoryApex.CrocTakes = Mathf.Clamp(v, 0, 3));
            Def(0f);
            G("volume", "under score: the croc's eyes", SwingStoryApex.OneOpts,
              () => SwingStoryApex.EyesTake,
              v => SwingStoryApex.EyesTake = Mathf.Clamp(v, 0, 1));
            Def(0f);
            G("volume", "under score: the croc fight's takes", SwingStoryApex.TurnOpts,
              () => SwingStoryApex.CrocFightTakes,
              v => SwingStoryApex.CrocFightTakes = Mathf.Clamp(v, 0, 3));
            Def(0f);
            G("volume", "turn score: the beam's take", SwingStoryApex.OneOpts,
              () => SwingStoryTurn.BeamTake,
              v => SwingStoryTurn.BeamTake = Mathf.Clamp(v, 0, 1));
            Def(0f);
        }

        /// <summary>
        /// Each of the three rows is followed by Def and then Move("enemies"), in that order.
        /// </summary>
        void TurnEscapeRows()
        {
            // The label shows whole seconds. At the default of 85 it reads "85 s from the panel
            // blowing to the blast".
            V("world", "the turn: the charge's count", 40f, 180f, 5f,
              () => SwingStoryTurn.ChargeSeconds,
              v => SwingStoryTurn.ChargeSeconds = v,
              v => v.ToString("0") + " s from the panel blowing to the blast");
            Def(85f);

            Move("enemies");
            V("world", "the turn: the beam on a sealed door", .6f, 5f, .1f,
              () => SwingDam.ApexSealSeconds,
              v => SwingDam.ApexSealSeconds = v,
              v => v.ToString("0.0") + " s of beam cuts its piece out (less, hot)");
            Def(1.8f);

            Move("enemies");
            // T adds an on/off row bound to SwingStoryTurn.FromWayOut, with a Def of 0.
            T("world", "the turn: Y starts at the way out",
              () => SwingStoryTurn.FromWayOut,
              v => SwingStoryTurn.FromWayOut = v);
            Def(0f);
            Move("enemies");
        }
    }
}
