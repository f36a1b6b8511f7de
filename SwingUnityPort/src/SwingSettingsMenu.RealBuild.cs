/*
 * Builds and runs the real-settings part of the settings menu: input, display, graphics and
 * quality rows, category lists, a timed keep-or-go-back question for screen changes, and repeating
 * directional navigation. BuildReal must run before RealAfterLoad, because the load step reads the
 * rows BuildReal captured and the quality presets fall back to those rows' defaults. Render scale
 * and shadow distance are tied to the quality row in both directions: choosing a preset writes
 * both rows, and setting either row by hand re-matches the preset. Screen mode and resolution stay
 * pending (-1 means none) until ScreenApply sets them, and only a Keep answer writes them to
 * PlayerPrefs. Ask, AskDraw and AskInput share the _ask fields, and AskInput hit-tests the button
 * rectangles that AskDraw last laid out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    /// <summary>The settings menu.</summary>
    public sealed partial class SwingSettingsMenu : MonoBehaviour
    {
        void PiecesRows(string g)
        {
            // The mode is clamped so only 0 and 1 are stored, whatever index arrives.
            G(g, "destruction pieces", new[] { "FADE", "STAY" }, () => SwingPieces.Mode, v => SwingPieces.Mode = Mathf.Clamp(v, 0, 1));
            Def(0f);
            _rows.Add(new Row
            {
                Type = RowType.Act,
                Group = g,
                Label = "pieces lying now",
                Key = "pieces.lying",
                Unsaved = true,
                ActFn = () =>
                {
                    // The live count and timing only mean something while pieces stay, so the FADE
                    // mode shows a dash.
                    if (!SwingPieces.Stay) return "-";
                    return SwingPieces.Lying + "  ·  " + SwingPieces.OwnMs.ToString("0.00") + " ms";
                },
            });
        }

        void RealReset()
        {
            // Runs first because it may itself move _rCat; the lines after then force the game tab
            // at the top either way.
            RealCatsNow();
            _rCat = "game";
            _rOnDoor = false;
            _rInRows = false;
            _sel = 0;
            _rScroll = _rScrollTo = 0f;
            _rFollowed = -1;
            _rDrag = null;
            _askOn = false;
            _pOpen = false;
            // -1 marks both screen choices as not pending.
            _scrPending = _resPending = -1;
            // Starts the mouse baseline at the pointer's current spot, so a pointer that has not
            // moved does not count as hovering in AskInput.
            _rMouseWas = MouseNow();
        }

        void RealClosed()
        {
            // a question still open when the menu shuts answers No
            if (_askOn && _askNo != null)
            {
                // The callback is copied and the fields are cleared before it runs, so it sees the
                // question as closed and cannot be answered twice.
                Action no = _askNo;
                _askOn = false;
                _askNo = null;
                no();
            }
            _askOn = false;
            _pOpen = false;
            _rDrag = null;
            _scrPending = _resPending = -1;
            PanelUnload();
        }

        static bool Playing => SwingHomeScreen.Chosen != SwingHomeScreen.Mode.None && !SwingHomeScreen.Active;

        static bool SandboxShown => SwingHomeScreen.Chosen == SwingHomeScreen.Mode.Sandbox && Playing && !SwingSaveGame.InStory;

        void RealCatsNow()
        {
            _rCats.Clear();
            for (int i = 0; i < Cats.GetLength(0); i++)
            {
                string id = Cats[i, 0];
                // The sandbox tab appears only in a room or while sandbox play is shown, and every
                // other category is always listed.
                if (id != "sandbox" || SwingNet.InRoom || SandboxShown)
                    _rCats.Add(id);
            }
            // If the open tab has vanished, for example sandbox after leaving play, the menu falls
            // back to the game tab at its top.
            if (_rCats.IndexOf(_rCat) < 0)
            {
                _rCat = "game";
                _sel = 0;
                _rInRows = false;
                _rScroll = _rScrollTo = 0f;
            }
            // Cached lists are dropped when room state flips, because RealRows picks different
            // rows for sandbox inside a room.
            if (_rListsRoom != SwingNet.InRoom)
            {
                _rListsRoom = SwingNet.InRoom;
                _rLists.Clear();
            }
        }

        /// <summary>
        /// Cats rows hold id, label and about text in columns 0 to 2; an unknown id is shown as
        /// itself.
        /// </summary>
        static string CatLabel(string id)
        {
            if (id == "sandbox" && SwingNet.InRoom) return "ROOM";
            for (int i = 0; i < Cats.GetLength(0); i++)
                if (Cats[i, 0] == id) return Cats[i, 1];
            return id;
        }

        static string CatAbout(string id)
        {
            // Unknown ids get an empty about text.
            if (id == "sandbox" && SwingNet.InRoom) return RoomAbout;
            for (int i = 0; i < Cats.GetLength(0); i++)
                if (Cats[i, 0] == id) return Cats[i, 2];
            return "";
        }

        List<Row> RealRows(string cat)
        {
            // Lists are built once per category and reused until BuildReal or a room change clears
            // the cache.
            if (_rLists.TryGetValue(cat, out List<Row> list)) return list;
            list = new List<Row>(32);
            bool room = cat == "sandbox" && SwingNet.InRoom;
            // _rTableRows is index-aligned with Table, so entry i of one pairs with line i of the
            // other; the loop stops at the shorter of the two.
            for (int i = 0; i < Table.Length && i < _rTableRows.Count; i++)
            {
                Row r = _rTableRows[i];
                if (r == null) continue;
                // In a room the sandbox tab collects every row with a RoomId other than "tod2",
                // whatever its table category.
                if (room ? r.RoomId != null && r.RoomId != "tod2" : Table[i].Cat == cat)
                    list.Add(r);
            }
            if (cat == "controls")
            {
                PanelsLoad();
                list.AddRange(_rPanels);
            }
            _rLists[cat] = list;
            return list;
        }

        /// <summary>
        /// Reads the most recently appended row, so it must follow a call that appended one; on an
        /// empty list it throws.
        /// </summary>
        Row Last => _rows[_rows.Count - 1];

        Row Find(string key)
        {
            foreach (Row r in _rows)
                if (r.Group + "." + r.Key == key) return r;
            return null;
        }

        void BuildReal()
        {
            // The row works in whole percent: a scale of 1.25 reads as 125, and a value of 125
            // writes back 1.25.
            V(RealGroup, "mouse sensitivity", 25f, 300f, 5f,
                () => Mathf.Round(SwingInput.MouseScale * 100f),
                v => SwingInput.MouseScale = v / 100f,
                v => Mathf.Round(v) + "%");
            Def(100f);
            T(RealGroup, "vibration", () => SwingRumble.Enabled, v => SwingRumble.Enabled = v);
            Def(1f);

            // screen mode and resolution only take effect once applied, and ask before they keep
            G(RealGroup, "screen mode", ScreenNames,
                () => _scrPending >= 0 ? _scrPending : ScreenIndex(Screen.fullScreenMode),
                i => _scrPending = i);
            // The getter shows the pending index until ScreenApply resets it to -1; PlayerPrefs
            // receives the choice only from ScreenSave once it is kept.
            _rScreen = Last;
            _rScreen.Unsaved = true;
            _rScreen.Greyed = ScreenGrey;
            // Starts with one empty option; ResScan replaces Opts with the scanned sizes.
            G(RealGroup, "resolution", new[] { "" },
                () => _resPending >= 0 ? _resPending : ResIndexNow(),
                i => _resPending = i);
            _rRes = Last;
            _rRes.Unsaved = true;
            _rRes.Greyed = ScreenGrey;

            V(RealGroup, "brightness", 50f, 150f, 5f,
                () => Mathf.Round(SwingBrightness.Level * 100f),
                v => SwingBrightness.Level = v / 100f,
                v => Mathf.Round(v) + "%");
            Def(100f);
            // Any vSyncCount above 0 reads as on, and on writes exactly 1.
            T(RealGroup, "vsync", () => QualitySettings.vSyncCount > 0, v => QualitySettings.vSyncCount = v ? 1 : 0);
            // RealAfterLoad reads vsync, frame limit and quality from PlayerPrefs itself, after
            // taking their defaults from the running state.
            _rVsync = Last;
            _rVsync.LoadLast = true;
            G(RealGroup, "frame limit", FrameNames, FrameIndex,
                i => Application.targetFrameRate = FrameRates[Mathf.Clamp(i, 0, FrameRates.Length - 1)]);
            _rFrame = Last;
            _rFrame.LoadLast = true;
            G(RealGroup, "quality", QualityNames, () => _quality, SetQualityRow);
            _rQuality = Last;
            _rQuality.LoadLast = true;
            // Preset 2 is the one whose render and shadow values equal the rows' own defaults.
            _rQuality.Default = 2f;
            V(RealGroup, "effects", 0f, 150f, 5f,
                () => Mathf.Round(SwingSfx.Effects * 100f),
                v => SwingSfx.Effects = v / 100f,
                v => Mathf.Round(v) + "%");
            Def(100f);

            // Rows missing from the menu still get a null entry, so _rTableRows stays aligned with
            // Table for RealRows.
            _rTableRows.Clear();
            _rLists.Clear();
            foreach (Line line in Table)
            {
                Row r = Find(line.Key);
                _rTableRows.Add(r);
                if (r == null)
                {
                    if (Application.platform != RuntimePlatform.WebGLPlayer)
                        Debug.LogWarning("[SWING] settings · the table names a row that isn't there: " + line.Key);
                    continue;
                }
                // Lines in the room category keep whatever PlayerTab the row already has.
                if (line.Cat != "room") r.PlayerTab = line.Cat;
                if (line.Key == "character.character")
                    r.Greyed = () => SwingFinalVillain.AnyEarned ? null : "LOCKED";
                r.RealLabel = line.Label;
                r.About = line.About;
                r.Ask = line.Ask;
                r.RealFmt = line.Fmt;
            }

            // the two rows a quality preset sets - turning either by hand re-reads the preset
            _rRender = Find("game.render scale · 1.0 = full");
            _rShadow = Find("perf.shadow distance");
            Watch(_rRender);
            Watch(_rShadow);

            // Wraps the row's existing setter rather than replacing it, so the value is still
            // written and QualityTouched then re-matches the preset.
            void Watch(Row r)
            {
                if (r == null) return;
                Action<float> set = r.Set;
                r.Set = v =>
                {
                    set(v);
                    QualityTouched();
                };
            }
        }

        void RealAfterLoad()
        {
            if (_rVsync != null)
            {
                // The default is the vsync state at startup, taken before the saved pref is
                // applied, so a reset returns to how the game started.
                _rVsync.Default = _rVsync.Get();
                string key = "swingCfg.real.vsync";
                if (PlayerPrefs.HasKey(key)) _rVsync.Set(PlayerPrefs.GetFloat(key));
            }
            if (_rFrame != null)
            {
                _rFrame.Default = FrameIndex();
                string key = "swingCfg.real.frame limit";
                if (PlayerPrefs.HasKey(key)) _rFrame.SetOpt(Mathf.RoundToInt(PlayerPrefs.GetFloat(key)));
            }
            string qualityKey = "swingCfg.real.quality";
            // A saved quality is rounded and clamped to 0..3; with none saved, the preset is
            // inferred from the current render and shadow values.
            _quality = PlayerPrefs.HasKey(qualityKey)
                ? Mathf.Clamp(Mathf.RoundToInt(PlayerPrefs.GetFloat(qualityKey)), 0, 3)
                : MatchQuality();
            // From here on SetQualityRow and QualityTouched act instead of only storing the index.
            _qLoaded = true;
            // Only presets 0 and 1 force extra row values, so they are reapplied on load.
            if (_quality == 0 || _quality == 1) QualityExtrasOn(_quality);
            ScreenLoad();
        }

        /// <summary>
        /// Preset 0 gives 0.7 and preset 1 gives 0.85; any other index uses the render row's
        /// default, or 1 without the row.
        /// </summary>
        float QualityRender(int q)
        {
            switch (q)
            {
                case 1: return 0.85f;
                case 0: return 0.7f;
            }
            return _rRender == null ? 1f : _rRender.Default;
        }

        /// <summary>
        /// Preset 0 gives 100 and preset 1 gives 250; other indices use the shadow row's default,
        /// or 500 without the row.
        /// </summary>
        float QualityShadow(int q)
        {
            switch (q)
            {
                case 1: return 250f;
                case 0: return 100f;
            }
            return _rShadow == null ? 500f : _rShadow.Default;
        }

        int MatchQuality()
        {
            if (_rRender == null || _rShadow == null) return 2;
            float render = _rRender.Get();
            float shadow = _rShadow.Get();
            // Index 2 is tried first so values equal to the defaults match it; for example render
            // 0.85 with shadow 250 matches 1, and anything unmatched is 3, the MANUAL entry.
            for (int q = 2; q >= 0; q--)
                if (Mathf.Abs(render - QualityRender(q)) < 0.001f && Mathf.Abs(shadow - QualityShadow(q)) < 0.01f)
                    return q;
            return 3;
        }

        void SetQualityRow(int i)
        {
            if (!_qLoaded)
            {
                _quality = i;
                return;
            }
            // MANUAL can't be chosen - stepping onto it moves on to a preset
            if (i == 3) i = _quality == 2 ? 0 : 2;
            _quality = i;
            // Guards QualityTouched: render is set before shadow, and the brief mismatch between
            // them would otherwise re-match to 3.
            _qApplying = true;
            if (_rRender != null)
            {
                _rRender.Set(QualityRender(i));
                // Preset 2 equals the defaults, so its prefs are cleared; any other preset saves
                // the values it wrote.
                if (i == 2) ClearPref(_rRender);
                else SavePref(_rRender);
            }
            if (_rShadow != null)
            {
                _rShadow.Set(QualityShadow(i));
                if (i == 2) ClearPref(_rShadow);
                else SavePref(_rShadow);
            }
            _qApplying = false;
            QualityExtrasOn(i);
        }

        void QualityExtrasOn(int q)
        {
            foreach (var extra in QualityExtras)
            {
                Row r = Find(extra.Item1);
                if (r == null || !r.Backed) continue;
                if (q == 0 || q == 1)
                {
                    // The player's own value is kept only on the first move into preset 0 or 1, so
                    // going from 0 to 1 does not overwrite it with 0's forced value.
                    if (!_qKept.ContainsKey(r)) _qKept[r] = ValueOf(r);
                    // Item2 holds the value for preset 0, and Item3 the value for preset 1.
                    Put(r, q == 0 ? extra.Item2 : extra.Item3);
                }
                else if (_qKept.TryGetValue(r, out float kept))
                {
                    // Leaving presets 0 and 1 puts back the kept value and forgets it; a row with
                    // no kept value is left alone.
                    Put(r, kept);
                    _qKept.Remove(r);
                }
            }
        }

        void QualityTouched()
        {
            // Ignored before loading, while a preset is being written, or when there is no quality
            // row.
            if (!_qLoaded || _qApplying || _rQuality == null) return;
            int q = MatchQuality();
            if (q == _quality) return;
            _quality = q;
            QualityExtrasOn(q);
            // The quality row is saved only when hand edits moved the values onto a different
            // preset.
            SavePref(_rQuality);
        }

        static int FrameIndex()
        {
            // Starts at 1, so index 0 doubles as the answer for any rate not in the list.
            for (int i = 1; i < FrameRates.Length; i++)
                if (Application.targetFrameRate == FrameRates[i]) return i;
            return 0;
        }

        /// <summary>
        /// Returns the greyed-out reason in the editor, and null in a build, where the rows work.
        /// </summary>
        static string ScreenGrey() => Application.isEditor ? "Works in the built game" : null;

        static bool Mac => Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor;

        /// <summary>
        /// Index 2 is windowed everywhere; on Mac 0 is a fullscreen window and 1 a maximized
        /// window, elsewhere 0 is exclusive fullscreen and 1 a fullscreen window.
        /// </summary>
        static FullScreenMode ModeFor(int i)
        {
            if (i == 2) return FullScreenMode.Windowed;
            if (Mac) return i != 0 ? FullScreenMode.MaximizedWindow : FullScreenMode.FullScreenWindow;
            return i != 0 ? FullScreenMode.FullScreenWindow : FullScreenMode.ExclusiveFullScreen;
        }

        /// <summary>
        /// Inverse of ModeFor; a mode outside a platform's pair maps to 0 on Mac and to 1
        /// elsewhere.
        /// </summary>
        static int ScreenIndex(FullScreenMode m)
        {
            if (m == FullScreenMode.Windowed) return 2;
            if (Mac) return m != FullScreenMode.MaximizedWindow ? 0 : 1;
            return m != FullScreenMode.ExclusiveFullScreen ? 1 : 0;
        }

        static Vector2Int NativeRes => new Vector2Int(Display.main.systemWidth, Display.main.systemHeight);

        void ResScan()
        {
            _res.Clear();
            foreach (Resolution r in Screen.resolutions)
                AddRes(r.width, r.height);
            // The native and current sizes are added too, so both can be chosen even when the
            // display list omits them.
            AddRes(NativeRes.x, NativeRes.y);
            AddRes(Screen.width, Screen.height);
            // Sorted by width, then height: 1280×720, 1280×1024, then 1920×1080.
            _res.Sort((a, b) => a.x == b.x ? a.y.CompareTo(b.y) : a.x.CompareTo(b.x));
            if (_rRes == null) return;
            var names = new string[_res.Count];
            for (int i = 0; i < _res.Count; i++)
                names[i] = _res[i].x + " × " + _res[i].y;
            // An empty scan keeps one empty option, so the row always has something to show.
            _rRes.Opts = names.Length != 0 ? names : new[] { "" };
        }

        int ResIndexNow()
        {
            int i = _res.IndexOf(new Vector2Int(Screen.width, Screen.height));
            // A current size not in the list reads as index 0.
            return i < 0 ? 0 : i;
        }

        bool ScreenPending => _scrPending >= 0 || _resPending >= 0;

        void ScreenApply()
        {
            // Nothing is applied in the editor.
            if (!ScreenPending || Application.isEditor) return;
            int mode = _scrPending >= 0 ? _scrPending : ScreenIndex(Screen.fullScreenMode);
            // An out-of-range pending index falls back to the current size.
            Vector2Int want = _resPending >= 0 && _resPending < _res.Count
                ? _res[_resPending]
                : new Vector2Int(Screen.width, Screen.height);
            // The pending choices are cleared before the comparison, so a choice that changes
            // nothing is simply dropped.
            _scrPending = _resPending = -1;
            if (ModeFor(mode) == Screen.fullScreenMode && want.x == Screen.width && want.y == Screen.height) return;

            // nothing is saved until it is kept - the last good screen is put back otherwise
            _keepMode = ScreenIndex(Screen.fullScreenMode);
            _keepW = Screen.width;
            _keepH = Screen.height;
            Screen.SetResolution(want.x, want.y, ModeFor(mode));
            Debug.Log("[SWING] settings · screen " + want.x + "x" + want.y + " " + ModeFor(mode));
            // Runs a 12-second countdown; when it runs out, AskInput answers Go back.
            Ask("Keep this?", null, () => ScreenSave(mode, want), ScreenRevert, "Keep", "Go back", 12f);
            // Ask selects the No side, and this moves the highlight onto Keep.
            _askSel = 0;
        }

        void ScreenSave(int mode, Vector2Int res)
        {
            // The mode is stored as a float and the sizes as ints; ScreenLoad reads each with the
            // matching getter.
            PlayerPrefs.SetFloat(ModeKey, mode);
            PlayerPrefs.SetInt(WKey, res.x);
            PlayerPrefs.SetInt(HKey, res.y);
            PlayerPrefs.Save();
            // Rescans because the scan includes the current size.
            ResScan();
        }

        void ScreenRevert()
        {
            Screen.SetResolution(_keepW, _keepH, ModeFor(_keepMode));
            ResScan();
        }

        void ScreenLoad()
        {
            ResScan();
            // Skips the editor, and a player with no saved mode and no saved width.
            if (Application.isEditor || !PlayerPrefs.HasKey(ModeKey) && !PlayerPrefs.HasKey(WKey)) return;
            int mode = PlayerPrefs.HasKey(ModeKey)
                ? Mathf.Clamp(Mathf.RoundToInt(PlayerPrefs.GetFloat(ModeKey)), 0, 2)
                : ScreenIndex(Screen.fullScreenMode);
            int w = PlayerPrefs.GetInt(WKey, Screen.width);
            int h = PlayerPrefs.GetInt(HKey, Screen.height);
            // A saved size below 640×480, or one the display no longer lists, is replaced by the
            // native size.
            if (w < 640 || h < 480 || !_res.Contains(new Vector2Int(w, h)))
            {
                w = NativeRes.x;
                h = NativeRes.y;
            }
            // SetResolution is called only when the mode or the size actually differs.
            if (ModeFor(mode) != Screen.fullScreenMode || w != Screen.width || h != Screen.height)
                Screen.SetResolution(w, h, ModeFor(mode));
        }

        void RealAfterReset(string cat)
        {
            // A null category means a reset of everything, which includes graphics.
            if (cat != null && cat != "graphics") return;
            bool had = PlayerPrefs.HasKey(ModeKey) || PlayerPrefs.HasKey(WKey);
            PlayerPrefs.DeleteKey(ModeKey);
            PlayerPrefs.DeleteKey(WKey);
            PlayerPrefs.DeleteKey(HKey);
            PlayerPrefs.Save();
            _scrPending = _resPending = -1;
            // The screen goes back to a native fullscreen window only if a saved screen existed.
            if (had && !Application.isEditor)
                Screen.SetResolution(NativeRes.x, NativeRes.y, FullScreenMode.FullScreenWindow);
            // Preset 2 restores any values kept from presets 0 and 1.
            _quality = 2;
            QualityExtrasOn(2);
        }

        void Ask(string title, string sub, Action yes, Action no, string yesWord = "Yes", string noWord = "No", float seconds = 0f)
        {
            _askOn = true;
            _askTitle2 = title;
            _askSub2 = sub;
            _askYes = yes;
            _askNo = no;
            _askYesW = yesWord;
            _askNoW = noWord;
            // The No side starts selected; a seconds value of 0 means no countdown.
            _askSel = 1;
            _askLeft = seconds;
            // Clears the remembered direction, so a direction still held counts as a fresh press
            // in the dialog.
            _navX = _navY = 0;
        }

        void AskDone(bool yes)
        {
            Action answer = yes ? _askYes : _askNo;
            _askOn = false;
            // Both callbacks are cleared before the answer runs, so the answer can open a new
            // question without losing it.
            _askYes = _askNo = null;
            answer?.Invoke();
        }

        void AskInput(Keyboard kb, Gamepad gp, Mouse ms)
        {
            if (_askLeft > 0f)
            {
                // Uses unscaled time, so the countdown runs even when the time scale is 0.
                _askLeft -= Time.unscaledDeltaTime;
                if (_askLeft <= 0f)
                {
                    AskDone(false);
                    return;
                }
            }
            if (Nav(kb, gp, out int dy, out int dx, out float _) && (dy != 0 || dx != 0))
                _askSel = _askSel != 0 ? 0 : 1;

            if (kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame)
                || gp != null && gp.buttonSouth.wasPressedThisFrame)
            {
                AskDone(_askSel == 0);
                return;
            }
            if (kb != null && kb.backspaceKey.wasPressedThisFrame || gp != null && gp.buttonEast.wasPressedThisFrame)
            {
                AskDone(false);
                return;
            }
            if (ms == null) return;

            Vector2 mouse = MouseNow();
            // Hover changes the selection only after the pointer moves more than 2 pixels (squared
            // distance above 4), so a resting pointer does not override a keyboard choice.
            if ((mouse - _rMouseWas).sqrMagnitude > 4f)
            {
                _rMouseWas = mouse;
                if (_askYesR.Contains(mouse)) _askSel = 0;
                else if (_askNoR.Contains(mouse)) _askSel = 1;
            }
            // The rectangles come from the last AskDraw; a left click outside both buttons does
            // nothing, and a right click anywhere answers No.
            if (ms.leftButton.wasPressedThisFrame)
            {
                if (_askYesR.Contains(mouse))
                {
                    AskDone(true);
                    return;
                }
                if (_askNoR.Contains(mouse))
                {
                    AskDone(false);
                    return;
                }
            }
            else if (ms.rightButton.wasPressedThisFrame)
            {
                AskDone(false);
            }
        }

        void AskDraw()
        {
            float k = SwingUI.K;
            float sw = Screen.width;
            float sh = Screen.height;
            SwingInk.Fill(new Rect(0f, 0f, sw, sh), new Color(SwingUI.Black.r, SwingUI.Black.g, SwingUI.Black.b, 0.6f));

            // Sizes scale with SwingUI.K; the width is capped at 860 units or the screen less a
            // 60-unit margin, and the two buttons split what is left after 40-unit margins and a
            // 16-unit gap, so at K 1 on a 1920-wide screen each button is 382 wide.
            float w = Mathf.Min(860f * k, sw - 60f * k);
            float buttonW = (w - 96f * k) * 0.5f;
            float buttonH = Mathf.Round(64f * k);
            // During a countdown, its text replaces the subtitle; 11.3 seconds left reads "Going
            // back in 12.".
            string sub = _askLeft > 0f ? "Going back in " + Mathf.CeilToInt(_askLeft) + "." : _askSub2;
            float subH = string.IsNullOrEmpty(sub) ? 0f : SwingType.ReadHeight(sub, 27f, w - 80f * k);
            float titleSize = SwingType.Fit(_askTitle2, 60f, w - 80f * k);
            float h = Mathf.Round(40f * k + titleSize * 1.05f * k + subH + 30f * k + buttonH + 36f * k);
            var box = new Rect(Mathf.Round((sw - w) * 0.5f), Mathf.Round((sh - h) * 0.5f), Mathf.Round(w), h);
            SwingBox.Draw(box, 1f, false);

            float y = box.y + LooseW * k;
            float titleH = Mathf.Round(titleSize * 1.05f * k);
            SwingType.Caps(new Rect(box.x + 40f * k, y, w - 80f * k, titleH), _askTitle2, titleSize, SwingUI.White, TextAnchor.MiddleLeft);
            y += titleH + 6f * k;
            if (subH > 0f)
                SwingType.Read(new Rect(box.x + 40f * k, y, w - 80f * k, subH), sub, 27f, SwingUI.Paper, TextAnchor.UpperLeft, false, true);

            // The buttons sit 30 units above the box's bottom edge, whatever the text height.
            y = box.yMax - buttonH - 30f * k;
            _askYesR = new Rect(box.x + 40f * k, y, buttonW, buttonH);
            _askNoR = new Rect(box.xMax - 40f * k - buttonW, y, buttonW, buttonH);
            SwingMenu.Button(_askYesR, _askYesW, _askSel == 0, true, 1f);
            SwingMenu.Button(_askNoR, _askNoW, _askSel == 1, true, 1f);
        }

        static Vector2 MouseNow()
        {
            if (Mouse.current == null) return Vector2.zero;
            Vector2 p = Mouse.current.position.ReadValue();
            // Flips y so the position matches the top-left origin of the Rects used for drawing
            // and hit tests; without a mouse it returns zero.
            return new Vector2(p.x, Screen.height - p.y);
        }

        bool Nav(Keyboard kb, Gamepad gp, out int vy, out int vx, out float scale)
        {
            vy = vx = 0;
            scale = 1f;
            int y = 0;
            int x = 0;
            if (kb != null)
            {
                // Up is -1 because rows count downward; the keyboard wins, and the gamepad is read
                // only when no key gives a direction.
                if (kb.upArrowKey.isPressed || kb.wKey.isPressed) y = -1;
                else if (kb.downArrowKey.isPressed || kb.sKey.isPressed) y = 1;
                if (kb.leftArrowKey.isPressed || kb.aKey.isPressed) x = -1;
                else if (kb.rightArrowKey.isPressed || kb.dKey.isPressed) x = 1;
            }
            if (gp != null && y == 0 && x == 0)
            {
                Vector2 pad = gp.dpad.ReadValue();
                Vector2 stick = gp.leftStick.ReadUnprocessedValue();
                // The d-pad needs more than half a press and the stick more than 0.45, with the
                // d-pad checked first.
                if (pad.y > 0.5f) y = -1;
                else if (pad.y < -0.5f) y = 1;
                else if (Mathf.Abs(stick.y) > 0.45f) y = stick.y > 0f ? -1 : 1;
                if (pad.x < -0.5f) x = -1;
                else if (pad.x > 0.5f) x = 1;
                else if (Mathf.Abs(stick.x) > 0.45f) x = (int)Mathf.Sign(stick.x);
            }

            bool changed = y != _navY || x != _navX;
            _navY = y;
            _navX = x;
            if (y == 0 && x == 0)
            {
                _repT = 0f;
                _rep = 0;
                return false;
            }

            // a held direction repeats, slowly at first and faster the longer it is held
            bool step = false;
            if (changed)
            {
                step = true;
                // The first step comes at once, the next after 0.26 s horizontally or 0.34 s
                // vertically, and then one every 0.05 s or 0.085 s.
                _repT = x != 0 ? 0.26f : 0.34f;
                _rep = 0;
            }
            else
            {
                _repT -= Time.unscaledDeltaTime;
                if (_repT <= 0f)
                {
                    step = true;
                    _rep++;
                    _repT = x != 0 ? 0.05f : 0.085f;
                }
            }
            if (!step) return false;

            vy = y;
            // When both axes are held, only the vertical step is reported.
            vx = y != 0 ? 0 : x;
            // The step grows with repeats: held right, the first four repeats step 1, repeats 5 to
            // 12 step 6, and later ones step 25; left Shift makes it at least 8.
            scale = _rep > 12 ? 25f : _rep > 4 ? 6f : 1f;
            if (kb != null && kb.leftShiftKey.isPressed) scale = Mathf.Max(scale, 8f);
            return true;
        }

        static bool Confirm(Keyboard kb, Gamepad gp)
        {
            // Accepts the same confirm keys and button that AskInput accepts.
            return kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame)
                || gp != null && gp.buttonSouth.wasPressedThisFrame;
        }
    }
}
