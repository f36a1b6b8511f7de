using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    /// <summary>
    /// Esc anywhere in the story: a dim over the frozen game, and a list of rows that
    /// fits where the game is.
    ///
    /// Controller too: the pad's South accepts, East goes back, and the dpad or left
    /// stick moves the selection.
    ///
    /// Retry and Quit mission are only on the list mid-mission (the scene knows how far the
    /// game has got). Everywhere else they'd be dead buttons, so they're simply not there.
    /// </summary>
    [DefaultExecutionOrder(205)]
    public sealed class SwingPauseMenu : MonoBehaviour
    {
        /// <summary>
        /// Up counts the hand-back window too, so callers keep gameplay input shut until the
        /// closing key is released.
        /// </summary>
        public static bool Up  => _it != null && (_it._up || _it._handBack);
        /// <summary>
        /// Showing is false while settings or the character editor is open on top of the menu,
        /// because this menu draws nothing then.
        /// </summary>
        public static bool Showing => _it != null && _it._up && !_it._inSettings;
        public static bool RoomUp => _it != null && _it._up && _it._page == Page.Room;

        private static SwingPauseMenu _it;

        /// <summary>Esc reads this to decide whether to open a menu or close a pause one.</summary>
        public static bool TakesEscape => _it != null
            && (_it._up || ((int) SwingHomeScreen.Chosen != 0 && !SwingHomeScreen.Active && !SwingHomeScreen.HudSuppressed
                            && !SwingDirector.On && !SwingCharacterEditor.Active && !SwingPlayerDamage.Dead));

        public static void Escape()
        {
            // Esc does nothing during a save or load, so the menu can't open, or pages change,
            // under one that is running.
            if (_it == null || SwingSaveGame.Busy) return;
            // The title card takes a fresh Esc, so the pause only opens over it if it was already
            // up.
            if (!_it._up && SwingTitleCard.Up) return;
            // While hands are still being given back, Esc is ignored, so the Esc release that
            // closed the menu can't reopen it.
            if (!_it._up) { if (!_it._handBack) _it.Show(); }
            else if (!_it._inSettings) _it.Back();
        }

        /// <summary>Closes the menu if it's up.</summary>
        public static void Resume()
        {
            if (_it != null && _it._up) _it.Close();
        }

        private const bool WebBuild = false;

        private bool _up;
        private bool _inSettings;
        private bool _handBack;
        // Opened from the pause's CHARACTER row.
        private bool _inCharacter;
        // When the character editor was opened; the world stays unpaused while it settles.
        private float _characterAt;
        private const float CharacterSettle = 1.8f;
        private Page _page = Page.Main;
        private bool _saving;
        private int _sel;
        private Action _askYes;
        private Page _askBack;
        private int _askBackSel;
        private SwingInput _input;
        private int _navDir;
        private float _navRep;
        private float _shown;

        private Vector2 _mouseWas;

        private static bool _padLast { get => SwingPrompt.Pad; set => SwingPrompt.Pad = value; }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Boot runs after every scene load, so this check keeps it to a single menu object
            // across scenes.
            if (UnityEngine.Object.FindFirstObjectByType<SwingPauseMenu>() != null) return;
            var go = new GameObject("~SwingPauseMenu");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<SwingPauseMenu>();
        }

        private void Awake()
        {
            // Paused is cleared here and in OnDisable, so a pause from an earlier instance never
            // stays stuck.
            _it = this;
            SwingSpiderSense.Paused = false;
            useGUILayout = false;
        }

        private void OnDisable()
        {
            SwingSpiderSense.Paused = false;
        }

        // --- Opening and leaving ------------------------------------------------

        private void Show()
        {
            _up = true;
            _inSettings = false;
            _handBack = false;
            _page = Page.Main;
            _sel = 0;
            _shown = 0f;
            _navDir = 0;
            // The mouse position at open is taken as the baseline, so a pointer already resting
            // over a row doesn't select it.
            _mouseWas = MouseGui();
            if (!_input) _input = UnityEngine.Object.FindFirstObjectByType<SwingInput>();
            if (_input) _input.SetSettingsOpen(true);
        }

        private void Back()
        {
            switch (_page)
            {
                case Page.Ask: _page = _askBack; _sel = _askBackSel; _askYes = null; break;
                case Page.Slots: _page = Page.Main; Focus(_saving ? IdSave : IdLoad); break;
                case Page.Room: _page = Page.Main; Focus(IdRoom); break;
                case Page.Recording: _page = Page.Main; Focus(IdRecording); break;
                default: Close(); break;
            }
            if (_up) BuildRows();
        }

        private void Close()
        {
            _up = false;
            _inSettings = false;
            _inCharacter = false;
            _askYes = null;
            _page = Page.Main;
            // _handBack keeps the world paused and input held until Update sees every accept, back
            // and Esc key released. Without it the key that closed the menu would reach gameplay
            // as a fresh press.
            _handBack = true;        // keep hands still until the Esc release's seen
        }

        private void Focus(int id)
        {
            BuildRows();
            _sel = 0;
            for (int i = 0; i < _rows.Count; i++) if (_rows[i].id == id) { _sel = i; break; }
        }

        private void Ask(string title, string sub, Action yes)
        {
            _askBack = _page;
            _askBackSel = _sel;
            _askTitle = title;
            _askSub = sub;
            _askYes = yes;
            _page = Page.Ask;
            // Index 1 is "No", because the Ask page always builds Yes and then No.
            _sel = 1;            // "No" is the safe one - a fat finger shouldn't cost the slot
        }

        private void Slots(bool saving)
        {
            _saving = saving;
            _page = Page.Slots;
            // Current is 1-based, so slot 1 is row 0. A Current of 0 or less clamps to row 0, and
            // anything above 3 clamps to row 2.
            _sel = Mathf.Clamp(SwingSaveGame.Current - 1, 0, 2);
        }

        private void Add(int id, string label, string sub, bool on, string tag = "")
        {
            _rows.Add(new Row { id = id, label = label, sub = sub ?? "", on = on, tag = tag });
        }

        private void BuildRows()
        {
            _rows.Clear();
            switch (_page)
            {
                case Page.Main:
                    Add(IdResume, "Resume", "", true);
                    if (SwingMissionMenu.Retry(out var retryLabel, out var retryWhy))
                        Add(IdRetry, "Retry checkpoint", retryWhy.Length > 0 ? retryWhy : retryLabel, retryWhy.Length == 0);
                    if (SwingMissionMenu.Quit(out var quitLabel, out var quitWhy))
                        Add(IdQuitMission, "Quit mission", quitWhy.Length > 0 ? quitWhy : quitLabel, quitWhy.Length == 0);
                    // Slots only mean anything in a STORY run.
                    if (SwingSaveGame.InStory)
                    {
                        var why = SwingSaveGame.SaveBlocked();
                        // An empty string from SaveBlocked means saving is allowed. Anything else
                        // is shown as the reason and greys the row.
                        Add(IdSave, "Save game", why, why.Length == 0);
                        var why2 = SwingSaveGame.LoadBlocked();
                        Add(IdLoad, "Load game", why2, why2.Length == 0);
                    }
                    // Not in a room, and not where going home is blocked.
                    if (ExtrasHere) Add(IdCharacter, "Character", "", true);
                    if (RecordingHere)
                        Add(IdRecording, "Recording",
                            SwingPathRecorder.Recording ? "Rec " + SwingType.Clock(SwingPathRecorder.Elapsed, false) : "", true);
                    Add(IdSettings, "Settings", "", true);
                    Add(IdCredits, "Credits", "", true);
                    if (SwingNet.InRoom)
                        Add(IdRoom, "Room", SwingNet.RoomCode.ToUpperInvariant() + "  ·  who's in", true);
                    {
                        // The label here IS the promise: when the game saves on quit,
                        // the row says so.
                        bool toDesktop = SwingSaveGame.SavesOnQuit;
                        var homeWhy = SwingMissionMenu.HomeBlocked();
                        // When the game saves on quit, the sub-line shows the slot the save will
                        // go into.
                        Add(IdHome, toDesktop ? "Save and quit to home" : "Quit to home",
                            homeWhy.Length > 0 ? homeWhy
                            : toDesktop ? "Slot " + SwingSaveGame.Current : "", homeWhy.Length == 0);
                        Add(IdQuit, toDesktop ? "Save and quit to desktop" : "Quit to desktop",
                            toDesktop ? "Slot " + SwingSaveGame.Current : "", true);
                    }
                    break;
                case Page.Recording:
                    Add(IdRecord, SwingPathRecorder.Recording ? "Stop recording" : "Record",
                        SwingPathRecorder.Recording ? "Rec " + SwingType.Clock(SwingPathRecorder.Elapsed, false)
                                                    : "A take of you, for the CAMERA screen", true);
                    // Filming and exporting the last take only outside a story mission.
                    if (FilmHere)
                    {
                        string len = SwingPathRecorder.LastFile != null ? SwingType.Clock(SwingPathRecorder.LastSeconds, false) : "";
                        Add(IdFilm, "Film the last recording", len.Length > 0 ? "Open " + len + " in CAMERA" : "Open the newest in CAMERA", true);
                        Add(IdExport, "Export the last recording", len.Length > 0 ? "Make a video of " + len : "Make a video of the newest", true);
                    }
                    Add(IdBack, "Back", "", true);
                    break;
                case Page.Room:
                    Add(IdCopy, "Room " + SwingNet.RoomCode.ToUpperInvariant(),
                        UnityEngine.Time.unscaledTime - _copiedAt < 1.5f ? "Copied" : "Copy the code", true);
                    SwingNet.WhoIsIn(_who);
                    for (int i = 0; i < _who.Count; i++)
                    {
                        // Player rows are built with on = false and are drawn without being
                        // selectable. Ids run up from IdPlayer (50), so the tenth player is 59.
                        Add(IdPlayer + i, _who[i].name, "", false, _who[i].state);
                        var r = _rows[_rows.Count - 1];
                        // bars is the player's signal plus 1, so that 0 can mean an ordinary row.
                        // A player with 0 signal still gets bars 1, which marks the row as a seat
                        // and not a command.
                        r.bars = _who[i].bars + 1;
                        _rows[_rows.Count - 1] = r;
                    }
                    Add(IdLeave, "Leave room", "Back to the home screen", true);
                    Add(IdBack, "Back", "", true);
                    break;
                case Page.Slots:
                    for (int i = 1; i <= 3; i++)
                    {
                        var d = SwingSaveGame.Peek(i);
                        // Saving offers every slot (an empty one is a fine answer); loading
                        // only lights ones with something in them.
                        Add(i, "Slot " + i, SwingSaveGame.Describe(d), _saving || d != null,
                            d != null && i == SwingSaveGame.Current ? "PLAYING" : "");
                    }
                    Add(IdBack, "Back", "", true);
                    break;
                default:
                    Add(IdYes, "Yes", "", true);
                    Add(IdNo, "No", "", true);
                    break;
            }
            // Rows change between frames, for example when a player leaves a room or a blocked
            // reason clears. The clamp keeps _sel a valid index, and an empty list gives 0.
            _sel = Mathf.Clamp(_sel, 0, Mathf.Max(0, _rows.Count - 1));
        }

        private void Accept()
        {
            if (_sel < 0 || _sel >= _rows.Count) return;
            var row = _rows[_sel];
            if (!row.on) return;

            switch (row.id)
            {
                case IdResume: Close(); break;
                case IdRetry:
                    Ask("Retry the checkpoint?", row.sub + "  —  anything since then is lost.",
                        () => { Close(); SwingMissionMenu.DoRetry(); });
                    break;
                case IdQuitMission:
                    Ask("Quit this mission?", row.sub, () => { Close(); SwingMissionMenu.DoQuit(); });
                    break;
                case IdSave: Slots(true); break;
                case IdLoad: Slots(false); break;
                case IdSettings:
                    // If no settings menu exists, the row does nothing and the pause stays on
                    // Main.
                    if (SwingSettingsMenu.Instance == null) break;
                    _inSettings = true;
                    SwingSettingsMenu.Instance.OpenPanel();
                    break;
                case IdRoom: _page = Page.Room; _sel = 0; break;
                case IdCredits: SwingCredits.Roll(null); break;
                case IdCharacter:
                    // _inSettings hides this menu and stops its input until the editor closes.
                    // Update then brings focus back to the Character row.
                    _inSettings = true;
                    _inCharacter = true;
                    // This time starts the settle window, during which the world isn't held
                    // paused.
                    _characterAt = UnityEngine.Time.unscaledTime;
                    SwingCharacterEditor.Open(false);
                    break;
                case IdRecording: _page = Page.Recording; _sel = 0; break;
                case IdRecord:
                    if (SwingPathRecorder.Recording)
                    {
                        SwingPathRecorder.StopClip();
                        SwingCompass.Say("SAVED  ·  IT'S IN CAMERA", SwingUI.Ink, 3f);
                    }
                    else
                    {
                        SwingPathRecorder.StartClip();
                        Close();
                        SwingCompass.Say("RECORDING", SwingUI.Ink, 2f);
                    }
                    break;
                case IdFilm:
                    // DIRECTOR's door, which opens the newest take as it stands.
                    if (SwingPathRecorder.Recording) SwingPathRecorder.StopClip();
                    _page = Page.Main;
                    SwingDirector.OpenTake(SwingPathRecorder.LastFile, false);
                    break;
                case IdExport:
                    if (SwingPathRecorder.Recording) SwingPathRecorder.StopClip();
                    _page = Page.Main;
                    SwingDirector.OpenTake(SwingPathRecorder.LastFile, true);
                    break;
                case IdCopy: GUIUtility.systemCopyBuffer = SwingNet.RoomCode.ToUpperInvariant(); _copiedAt = Time.unscaledTime; break;
                case IdLeave:
                    Ask("Leave the room?", "You'll go back to the home screen. Your progress is kept.",
                        () => { SwingHomeScreen.QuitToHome(); });
                    break;
                case IdHome:
                    Ask(SwingSaveGame.SavesOnQuit ? "Save and quit to home?" : "Quit to home?", HomeSub(),
                        () => { SwingHomeScreen.QuitToHome(); });
                    break;
                case IdQuit:
                    Ask(SwingSaveGame.SavesOnQuit ? "Save and quit SWING?" : "Quit SWING?",
                        SwingSaveGame.Lent ? "SANDBOX is kept as you left it." : SwingSaveGame.InStory ? "Your game is saved as it closes." : "See you in the city.",
                        SwingSaveGame.Quit);
                    break;
                case IdBack:
                case IdNo: Back(); break;
                case IdYes:
                {
                    // The yes action is taken and cleared, and the page restored, before it runs.
                    // The action may Close, open slots or load, and its page changes must not be
                    // undone afterwards.
                    var y = _askYes;
                    _askYes = null;
                    _page = _askBack;
                    _sel = _askBackSel;
                    // If the action closes the menu, _up is false and the BuildRows at the end of
                    // Accept is skipped.
                    y?.Invoke();
                    break;
                }
                // Any id without a case here is a slot number from the Slots page, 1 to 3.
                default: Slot(row.id); break;
            }
            if (_up) BuildRows();
        }

        private void Slot(int s)
        {
            var d = SwingSaveGame.Peek(s);
            int cur = SwingSaveGame.Current;

            if (_saving)
            {
                // No confirm for your own current slot: that's the whole point of it,
                // and Esc back out is the cheap exit.
                if (d == null || s == cur) { SaveInto(s); return; }
                Ask("Overwrite Slot " + s + "?", SwingSaveGame.Describe(d) + "  —  replaced by the game you're in.",
                    () => SaveInto(s));
                return;
            }

            // Loading an empty slot does nothing. Its row is off anyway when loading.
            if (d == null) return;
            if (s == cur)
            {
                Ask("Go back to your last save?", SwingSaveGame.Describe(d) + "  —  anything since then is lost.",
                    () => LoadFrom(s));
                return;
            }
            Ask("Load Slot " + s + "?",
                cur > 0 ? "The game you're in is saved to Slot " + cur + " first." : "The game you're in isn't in a slot, so it isn't kept.",
                () => LoadFrom(s));
        }

        private void SaveInto(int s)
        {
            // If the save fails, the menu stays on the slot page.
            if (!SwingSaveGame.Save(s)) return;
            _page = Page.Main;
            Focus(IdSave);
        }

        private void LoadFrom(int s)
        {
            // The load is handed this menu's Close to call when it's done.
            SwingSaveGame.Load(s, Close, false);
        }

        private static string HomeSub()
        {
            if (SwingSaveGame.Lent)
                return "This chapter isn't saved. Your SANDBOX progress is kept.";
            if (SwingSaveGame.SavesOnQuit)
                return "Your game is saved to Slot " + SwingSaveGame.Current + " first.";
            if (SwingSaveGame.InStory)
                return "The game you're in isn't in a slot, so it isn't kept.";
            if (SwingHomeScreen.Chosen == SwingHomeScreen.Mode.Multiplayer)
                return "You'll leave the room. Your progress is kept.";
            return "Your SANDBOX progress is kept.";
        }

        private void Update()
        {
            if (!_input) _input = UnityEngine.Object.FindFirstObjectByType<SwingInput>();

            // DIRECTOR or the home screen opening underneath something that was still up:
            // drop everything rather than freeze the world under it.
            if (_up || _handBack)
                if (SwingDirector.On || SwingHomeScreen.Active)
                    { _up = false; _inSettings = false; _handBack = false; }

            // While the character editor settles, the world isn't held paused.
            bool settling = SwingCharacterEditor.Active && (!_inCharacter || Time.unscaledTime - _characterAt < CharacterSettle);
            // Paused holds while the menu is up or hands are still being given back, except while
            // the character editor settles or DIRECTOR is on, so the world can run under those.
            SwingSpiderSense.Paused = (_up || _handBack) && !settling && !SwingDirector.On;

            if (_handBack)
            {
                // The input system's for settings while this is up, and the edge-triggered
                // actions (SettingsButton, Jump) read nothing once it is off - so their
                // key has to be known to be UP before the world gets it back. Once it is,
                // it's back NOW: doing it in LateUpdate a frame later is what let the
                // release's own edge through as a fresh Esc and reopened the pause.
                if (Held()) return;
                // Once nothing in Held is down, hands go back this same frame. Paused is cleared
                // here as well as on the line above, so the frame that returns control doesn't run
                // a paused world.
                _handBack = false;
                SwingSpiderSense.Paused = false;
                // Input stays in settings mode if the settings menu or its map is still up, so
                // that menu keeps the keys it needs.
                if (_input && !SwingSettingsMenu.IsOpen && !SwingSettingsMenu.MapShowing) _input.SetSettingsOpen(false);
                UnityEngine.Cursor.lockState = CursorLockMode.Locked;
                UnityEngine.Cursor.visible = false;
                return;
            }
            if (!_up) return;

            if (_inSettings)
            {
                // The settings menu closes itself with Esc, and takes its panels with it.
                if (SwingSettingsMenu.IsOpen || SwingSettingsMenu.MapShowing || SwingCharacterEditor.Active) return;
                _inSettings = false;
                _page = Page.Main;
                Focus(_inCharacter ? IdCharacter : IdSettings);
                _inCharacter = false;
                // The mouse position is taken fresh, so a pointer resting where settings left it
                // doesn't grab the selection.
                _mouseWas = MouseGui();
                _navDir = 0;
                BuildRows();
                return;
            }

            if (_input) _input.SetSettingsOpen(true);
            // While credits roll, this menu neither builds rows nor reads input.
            if (SwingCredits.Up) return;                        // Esc is skipping the roll, not one thing below it
            // The fade takes 0.12s to go from 0 to 1, in unscaled time, so it still runs while the
            // game is paused.
            _shown = Mathf.MoveTowards(_shown, 1f, Time.unscaledDeltaTime / 0.12f);
            BuildRows();
            // No navigation while a save or load is busy, so no second action can start
            // mid-operation.
            if (!SwingSaveGame.Busy) Navigate();
        }

        private void Navigate()
        {
            // Edge-triggered directly: settings is on, so the gameplay actions are
            // stopped, and with them the menu copies that used to fan these out.
            int move = 0;
            bool accept = false, back = false;

            var kb = Keyboard.current;
            if (kb != null)
            {
                if (kb.upArrowKey.wasPressedThisFrame || kb.wKey.wasPressedThisFrame) move = -1;
                if (kb.downArrowKey.wasPressedThisFrame || kb.sKey.wasPressedThisFrame) move = 1;
                if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame) accept = true;
                if (kb.backspaceKey.wasPressedThisFrame) back = true;
                // Any touch of the keyboard means nobody's having the pad's glyphs pushed at them.
                if (kb.anyKey.wasPressedThisFrame) _padLast = false;
            }
            var pad = Gamepad.current;
            if (pad != null)
            {
                var dpad = pad.dpad.ReadValue();
                var stick = pad.leftStick.ReadValue();
                // The stick needs 0.6 and the dpad 0.5 before a direction counts. Up maps to -1,
                // which moves the selection toward the top row.
                int held = dpad.y > 0.5f || stick.y > 0.6f ? -1 : dpad.y < -0.5f || stick.y < -0.6f ? 1 : 0;
                // A new direction moves once at once, waits RepeatFirst (0.38s), then repeats
                // every RepeatAfter (0.11s). Let go and the direction resets.
                if (held != _navDir)
                {
                    _navDir = held;
                    if (held != 0) { move = held; _navRep = RepeatFirst; _padLast = true; }
                }
                else if (held != 0 && (_navRep -= Time.unscaledDeltaTime) <= 0f)
                {
                    move = held;
                    _navRep = RepeatAfter;
                }
                if (pad.buttonSouth.wasPressedThisFrame) { accept = true; _padLast = true; }
                if (pad.buttonEast.wasPressedThisFrame) { back = true; _padLast = true; }
            }

            if (move != 0 && _rows.Count > 0)
            {
                // Adding _rows.Count keeps the value positive before the modulo, so up from row 0
                // wraps to the last row.
                _sel = (_sel + move + _rows.Count) % _rows.Count;
                // A room's other seats have nothing to choose - step over them.
                if (_page == Page.Room)
                    for (int i = 0; i < _rows.Count && _rows[_sel].bars > 0; i++)
                        _sel = (_sel + move + _rows.Count) % _rows.Count;
            }

            // Back wins if both are pressed on the same frame, so one frame never both accepts and
            // leaves.
            if (back) { Back(); return; }
            if (accept) Accept();
        }

        // Whether any accept, back or click key is still down.
        private static bool Held()
        {
            var kb = Keyboard.current;
            var pad = Gamepad.current;
            var ms = Mouse.current;
            // Esc counts here too, because it is what closes the menu.
            if (kb != null && (kb.enterKey.isPressed || kb.numpadEnterKey.isPressed || kb.spaceKey.isPressed || kb.escapeKey.isPressed)) return true;
            if (pad != null && (pad.buttonSouth.isPressed || pad.buttonEast.isPressed || pad.startButton.isPressed)) return true;
            return ms != null && ms.leftButton.isPressed;
        }

        // Mouse comes in Screen coordinates; OnGUI's space is top-down, so flip it.
        private static Vector2 MouseGui()
        {
            if (Mouse.current != null)
            {
                var p = Mouse.current.position.ReadValue();
                // Screen y counts up from the bottom, and GUI y counts down from the top.
                return new Vector2(p.x, Screen.height - p.y);
            }
            return Vector2.zero;
        }

        private void OnGUI()
        {
            if (!_up || _inSettings || _rows.Count == 0 || SwingCredits.Up) return;
            GUI.depth = -60;

            var e = Event.current;
            bool draw = e.type == EventType.Repaint;
            float k = SwingUI.K, w = Screen.width, h = Screen.height;

            if (draw) SwingUI.Fill(new Rect(0, 0, w, h), new Color(0.01f, 0.015f, 0.03f, 0.6f * _shown));

            float x = Mathf.Max(64f * k, w * 0.09f);
            float textW = Mathf.Min(760f * k, w - x - 32f * k);

            // The block's top tracks how tall the list is, so a long list starts higher.
            float listH = 0f;
            // Each row is 64 units tall with a sub-line or 46 without, plus an 8-unit gap, all
            // scaled by k.
            foreach (var r in _rows) listH += (r.sub.Length > 0 ? 64f : 46f) * k + RowGap * k;
            // The top sits at 20% of the height unless the list is too tall for that, but never
            // above 32*k.
            float y = Mathf.Max(32f * k, Mathf.Min(h * 0.2f, h - 150f * k - listH - 120f * k));

            string title = _page switch
            {
                Page.Main => "Paused",
                Page.Slots => _saving ? "Save game" : "Load game",
                Page.Room => "Room",
                Page.Recording => "Recording",
                _ => _askTitle,
            };
            string sub = _page switch
            {
                // A lent chapter isn't in a slot and isn't kept, so it says so.
                Page.Main => SwingSaveGame.Lent ? "Story  ·  from SANDBOX  ·  not saved"
                    : SwingSaveGame.InStory ? "Story  ·  Slot " + SwingSaveGame.Current + "  ·  " + SwingSaveGame.DescribeNow()
                    : SwingHomeScreen.Chosen.ToString(),
                Page.Slots => _saving ? "Pick a slot to save into" : "Pick a game to load",
                Page.Room => "Your friend types the code on JOIN A ROOM",
                Page.Recording => "Takes for the CAMERA screen",
                _ => _askSub,
            };
            if (draw)
            {
                SwingUI.Plate(new Rect(x - 110f * k, y - 40f * k, textW + 220f * k, 150f * k + listH + 60f * k), 0.6f * _shown);
                SwingUI.Text(new Rect(x, y, textW, 56f * k), title, 44f, SwingUI.Ink, TextAnchor.MiddleLeft);
                SwingUI.Text(new Rect(x, y + 58f * k, textW, 26f * k), sub, 16f, SwingUI.Dim, TextAnchor.MiddleLeft);
            }
            y += 124f * k;

            var mouse = e.mousePosition;
            // The pointer has to move more than 2 pixels (a squared distance of 4) before it
            // counts as moving, so small jitter doesn't change the selection.
            bool moved = (mouse - _mouseWas).sqrMagnitude > 4f;

            for (int i = 0; i < _rows.Count; i++)
            {
                var r = _rows[i];
                bool hasSub = r.sub.Length > 0;
                float rowH = (hasSub ? 64f : 46f) * k;
                var rowRect = new Rect(x - 30f * k, y - 4f * k, textW + 30f * k, rowH + 8f * k);

                // Seat rows ignore the pointer, just as navigation steps over them.
                if (rowRect.Contains(mouse) && r.bars == 0)
                {
                    // The pointer only takes the cursor when it actually moves - otherwise
                    // a menu that opened under it would snatch the selection away.
                    if (moved && draw) { _sel = i; _padLast = false; }
                    if (e.type == EventType.MouseDown && e.button == 0 && !SwingSaveGame.Busy)
                    {
                        _sel = i;
                        _padLast = false;
                        e.Use();
                        Accept();
                        // The return stops the loop, because Accept may have rebuilt _rows or
                        // changed the page under it.
                        return;
                    }
                }

                if (draw)
                {
                    bool cur = i == _sel;
                    var col = r.bars > 0 ? SwingUI.Ink
                        : !r.on ? new Color(SwingUI.Dim.r, SwingUI.Dim.g, SwingUI.Dim.b, 0.5f)
                        : cur ? SwingUI.Ink : new Color(SwingUI.Ink.r, SwingUI.Ink.g, SwingUI.Ink.b, 0.7f);
                    if (cur)
                    {
                        SwingUI.Fill(new Rect(x - 30f * k, y - 4f * k, textW + 30f * k, rowH + 8f * k), new Color(1f, 1f, 1f, 0.06f));
                        SwingUI.Pill(new Rect(x - 22f * k, y + 5f * k, 6f * k, 28f * k), r.on ? SwingUI.SwingC : SwingUI.Dim);
                    }
                    SwingUI.Text(new Rect(x, y, textW, 38f * k), r.label, 28f, col, TextAnchor.MiddleLeft);
                    // The tag sits just after its label, in the swing colour.
                    if (r.tag.Length > 0)
                        SwingUI.Text(new Rect(x + SwingUI.Width(r.label, 28f) + 16f * k, y + 2f * k, 220f * k, 34f * k), r.tag, 16f, SwingUI.SwingC, TextAnchor.MiddleLeft);
                    if (r.bars > 0) SwingNet.DrawBars(new Vector2(x + textW - 30f * k, y + 30f * k), k, r.bars - 1);
                    if (hasSub)
                        SwingUI.Text(new Rect(x, y + 38f * k, textW, 24f * k), r.sub, 16f,
                            new Color(SwingUI.Dim.r, SwingUI.Dim.g, SwingUI.Dim.b, r.on || cur ? 1f : 0.6f), TextAnchor.MiddleLeft);
                }
                y += rowH + RowGap * k;
            }
            // _mouseWas only updates on Repaint, so "moved" is measured from one drawn frame to
            // the next.
            if (draw) _mouseWas = mouse;

            if (draw)
            {
                float promptY = h - 84f * k, cx = w * 0.5f;
                if (_padLast)
                {
                    SwingUI.Prompt(cx - 110f * k, promptY, SwingPrompt.Accept, "Select", SwingUI.GoodC);
                    SwingUI.Prompt(cx + 110f * k, promptY, SwingPrompt.Back, "Back", SwingUI.VillainC);
                }
                else
                {
                    SwingUI.Prompt(cx - 130f * k, promptY, "Enter", "Select", SwingUI.GoodC);
                    SwingUI.Prompt(cx + 130f * k, promptY, "Esc", "Back", SwingUI.VillainC);
                }
            }
        }
        // ---------------------------------------------------------------------------------

        private struct Row
        {
            public int id;
            public string label;
            public string sub;
            public string tag;    // printed in the swing colour after the label: a slot's PLAYING, a player's state
            public bool on;
            public int bars;      // > 0 for a connected player's row: signal bars, not a command
        }

        private const int RowGap = 8;
        private const float RepeatFirst = 0.38f, RepeatAfter = 0.11f;

        /// <summary>Reused every frame rather than a fresh list each time.</summary>
        private readonly List<SwingNet.RoomPlayer> _who = new List<SwingNet.RoomPlayer>(10);
        private float _copiedAt = -9f;

        private enum Page { Main, Slots, Ask, Room, Recording }
        private string _askTitle = "", _askSub = "";
        private readonly List<Row> _rows = new List<Row>(6);

        private const int IdResume = 10, IdSave = 11, IdLoad = 12, IdSettings = 13, IdQuit = 14;
        private const int IdRetry = 15, IdQuitMission = 16;
        private const int IdHome = 17, IdBack = 20, IdYes = 30, IdNo = 31;
        private const int IdRoom = 18, IdCopy = 40, IdLeave = 41, IdPlayer = 50, IdCharacter = 19;
        private const int IdRecording = 21, IdRecord = 22, IdFilm = 23, IdExport = 24, IdCredits = 25;

        /// <summary>SANDBOX's plate is down during a mission, so the pause's CHARACTER row
        /// is too - one fact, two doors.</summary>
        private static bool ExtrasHere => !SwingNet.InRoom && SwingMissionMenu.HomeBlocked().Length == 0;
        /// <summary>Recording is offered wherever going home isn't blocked.</summary>
        private static bool RecordingHere => SwingMissionMenu.HomeBlocked().Length == 0;

        /// <summary>Filming the last take is only offered outside the story and outside a mission.</summary>
        private static bool FilmHere =>
            !SwingSaveGame.InStory && !SwingMissionMenu.Retry(out _, out _) && !SwingMissionMenu.Quit(out _, out _);
    }
}
