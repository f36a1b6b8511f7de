/*
 * Runs an editor-only "animal lab" mode on a hidden, persistent object. Update moves it through
 * the stages Off, Arming, Villain, Ready and Leaving, and back to Off. On the way in it records
 * the wanted level, the opponent director's switches and the ability wheel, and on the way out it
 * puts them back. While Ready, focus switches between Tune, where the settings input is held open,
 * and Play, which has keyboard and pad shortcuts; a time-speed override and a fade-driven teleport
 * between spots also run here. LateUpdate works out an orbit pose, PreCull puts it on the main
 * camera, and an end-of-frame coroutine restores the camera's own pose.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Swing.Cutscenes;

namespace Swing.UnityPort
{
    public sealed partial class SwingAnimalLab : MonoBehaviour
    {
        /// <summary>
        /// Falls back to the first name when no instance exists.
        /// </summary>
        public static string SpeedName => _it != null ? SpeedNames[_it._speed] : SpeedNames[0];

        /// <summary>
        /// The clamp keeps the index inside Speeds; for example, with five entries an index of 4
        /// stepped by +1 stays 4. Any pending single-frame step is cancelled.
        /// </summary>
        void StepSpeed(int d)
        {
            _speed = Mathf.Clamp(_speed + d, 0, Speeds.Length - 1);
            _stepTo = -1f;
        }
        /// <summary>
        /// A single step happens only when the current speed is zero or below; otherwise this jumps
        /// to the last Speeds entry. A step sets a deadline one sixtieth of a second ahead, and
        /// StepTime runs at 0.1 until it passes.
        /// </summary>
        void FrameOn()
        {
            if (Speeds[_speed] > 0f) { _speed = Speeds.Length - 1; return; }
            _stepTo = Time.time + (1f / 60f);
        }

        /// <summary>
        /// A negative _stepTo means no step is pending. Once the deadline passes, it is cleared and
        /// the chosen speed applies again.
        /// </summary>
        void StepTime()
        {
            float s = Speeds[_speed];
            if (_stepTo >= 0f)
            {
                if (Time.time < _stepTo) s = 0.1f;
                else _stepTo = -1f;
            }
            // Inside a room, under a menu, or at speeds of 0.999 or more, the override is released
            // instead of written.
            if (SwingNet.InRoom || MenuOver) { TimeOff(); return; }
            if (s >= 0.999f) { TimeOff(); return; }
            // If another writer has set a different override, it is left alone; the value is
            // written only when the slot is free or still holds ours.
            if (SwingSpiderSense.Override >= 0f && !Mathf.Approximately(SwingSpiderSense.Override, _overrideMine)) return;
            SwingSpiderSense.Override = s;
            _overrideMine = s;
        }

        /// <summary>
        /// _overrideMine of -2 means "nothing written". The shared override is cleared only while
        /// it still equals our last value.
        /// </summary>
        void TimeOff()
        {
            if (_overrideMine > -1.5f && Mathf.Approximately(SwingSpiderSense.Override, _overrideMine))
                SwingSpiderSense.Override = -1f;
            _overrideMine = -2f;
        }

        /// <summary>
        /// Arrows are drawn only when focused, inset by h = 2.4·a. The text rect loses both insets
        /// plus a on each side; for example, a = 10 and a 300-wide value give 300 − 48 − 20 = 232,
        /// and Fit shrinks the text to that width.
        /// </summary>
        static void Choice(Rect box, Rect valueR, string txt, bool focus, Color ink, float a)
        {
            float h = (a * 2.4f);
            if (focus)
            {
                SwingBox.Arrow(new Vector2(valueR.x + h - a, box.center.y), Vector2.left, a, ink, 1f);
                SwingBox.Arrow(new Vector2(valueR.xMax - h + a, box.center.y), Vector2.right, a, ink, 1f);
            }
            var vr = new Rect(valueR.x + h + a, box.y, valueR.width - 2f * h - 2f * a, box.height);
            SwingType.Caps(vr, Fit(txt, vr.width), 27f, ink, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Lays out prompts from right to left. Each prompt is centred at x − width/2, then x moves
        /// left by its width plus the gap.
        /// </summary>
        void DrawFoot(Layout L)
        {
            float a = L.k, gw = Mathf.Round(64f * a), gap = Mathf.Round(12f * a);
            float x = Screen.width - Mathf.Round(L.m * 0.55f);
            float y = Screen.height - Mathf.Round(L.m * 0.5f) - gw * 0.5f;
            // Reset and save prompts appear only outside the LAB tab.
            bool play = Tab != "LAB";
            var now  = SwingAsk.Press(SwingBtn.B, "N", "PLAY");
            var rst  = play ? SwingAsk.Press(SwingBtn.Y, "R", Sel != null && Sel.kind == Kind.Dial ? "RESET  ·  HOLD: ALL" : "HOLD: RESET ALL") : default;
            var save = play ? SwingAsk.Press(SwingBtn.X, "S", "SAVE") : default;
            var form = SwingAsk.Either(SwingBtn.LB, SwingBtn.RB, "Q", "E", "FORM", SwingGesture.Press);
            // The stored rects are cleared first, so a prompt not drawn this frame keeps a default
            // rect.
            _askSaveR = _askResetR = _askPlayR = default;
            float pw = SwingGlyph.PromptSize(now).x;
            _askPlayR = SwingGlyph.Prompt(new Vector2(Mathf.Round(x - pw * 0.5f), Mathf.Round(y)), now);
            x -= pw + gap;
            if (!rst.None)
            {
                float bw2 = SwingGlyph.PromptSize(rst).x;
                _askResetR = SwingGlyph.Prompt(new Vector2(Mathf.Round(x - bw2 * 0.5f), Mathf.Round(y)), rst);
                x -= bw2 + gap;
            }
            if (!save.None)
            {
                float bw2 = SwingGlyph.PromptSize(save).x;
                _askSaveR = SwingGlyph.Prompt(new Vector2(Mathf.Round(x - bw2 * 0.5f), Mathf.Round(y)), save);
                x -= bw2 + gap;
            }
            float bw = SwingGlyph.PromptSize(form).x;
            // The form prompt is drawn only if its left edge stays right of the panel's left edge.
            if (x - bw > L.panel.x)
                SwingGlyph.Prompt(new Vector2(Mathf.Round(x - bw * 0.5f), Mathf.Round(y)), form);
        }

        /// <summary>
        /// One list is cleared and refilled on each call, so a caller should not hold it across
        /// calls. The ORBIT and TIME prompts are added only when no pad is shown.
        /// </summary>
        List<SwingAsk> PlayAsks()
        {
            _playAsks.Clear();
            _playAsks.Add(SwingAsk.Together(SwingBtn.LSClick, SwingBtn.RSClick, "N", null, "TUNE"));
            if (!SwingPrompt.Pad)
            {
                _playAsks.Add(SwingAsk.Press(SwingBtn.None, "O", "ORBIT"));
                _playAsks.Add(SwingAsk.Either(SwingBtn.None, SwingBtn.None, "[", "]", "TIME", SwingGesture.Press));
            }
            return _playAsks;
        }

        /// <summary>
        /// Shows only in Ready with Play focus, no spot move running, and HUD furniture on.
        /// </summary>
        internal void DrawPlayCorner()
        {
            if (_stage != Stage.Ready || _focus != Focus.Play || _move != Move.None) return;
            if (!SwingHud.Furniture) return;
            float a = SwingUI.K;
            float p = Mathf.Round(20f * a), hh = Mathf.Round(40f * a), gw = Mathf.Round(64f * a);
            // The width is limited by the space left of the compass row. For example, with a = 1,
            // screen 1920, compass 800 and margin 40, gap = 560 − 40 − 12 = 508 and w = 508. Below
            // 320·a the corner is skipped.
            float gap = (Screen.width - SwingHud.CompassRow.width) * 0.5f - SwingHud.Margin - 12f * a;
            float w = Mathf.Min(Mathf.Round(600f * a), gap);
            if (w < 320f * a) return;
            float h = Mathf.Round(p + hh + GaugeHeight(a) + Mathf.Round(10f * a) + gw + p * 0.6f);
            // Dock can refuse the space, and then nothing is drawn.
            if (!SwingHud.Dock(SwingHud.Region.TopLeft, "animal lab", new Vector2(w, h), 5, out var box)) return;
            SwingBox.Draw(box, 1f, false);
            float ix = box.x + p, iw = box.width - 2f * p;
            float iy = box.y + Mathf.Round(12f * a);
            SwingType.Caps(new Rect(ix, iy, iw, hh), "ANIMAL LAB", 36f, SwingUI.White, TextAnchor.MiddleLeft);
            // The speed name is tinted HeroC when below normal speed.
            SwingType.Caps(new Rect(ix, iy, iw, hh), SpeedName + (_orbit ? "  ·  ORBIT" : ""), 27f,
                Speeds[_speed] < 1f ? SwingUI.HeroC : SwingUI.Paper, TextAnchor.MiddleRight);
            iy += hh;
            DrawGauge(new Rect(ix, iy, iw, GaugeHeight(a)), a);
            float gh = Mathf.Round(10f * a), fy = box.yMax - p * 0.6f - gw * 0.5f, fx = ix;
            foreach (var ask in PlayAsks())
            {
                float aw = SwingGlyph.PromptSize(ask).x;
                // Prompts stop at the first one that would overflow. The first prompt is always
                // drawn, because fx starts at ix.
                if (fx > ix && fx + aw > ix + iw) break;
                SwingGlyph.Prompt(new Vector2(Mathf.Round(fx + aw * 0.5f), Mathf.Round(fy)), ask);
                fx += aw + gh;
            }
        }

        // ----- public -----

        public static bool On => _it != null && _it._stage != Stage.Off;
        /// <summary>
        /// True only while the tuning panel owns focus and no menu covers it.
        /// </summary>
        public static bool PanelUp => _it != null && _it._stage == Stage.Ready && _it._focus == Focus.Tune && !MenuOver;
        public static bool WantsMouse => PanelUp;

        public static bool Quiet => On;

        static bool MenuOver
            => SwingPauseMenu.Up || SwingSettingsMenu.IsOpen || SwingSettingsMenu.MapShowing || SwingHomeScreen.Active;

        /// <summary>Whether it can open, or why not.</summary>
        public static bool CanOpen(out string why)
        {
            why = null;
            if (!Application.isEditor) { why = "THE ANIMAL LAB IS A DEVELOPER'S"; return false; }
            if (SwingNet.InRoom) { why = "NOT IN A ROOM"; return false; }
            if (SwingHomeScreen.Chosen != SwingHomeScreen.Mode.Sandbox
                && SwingHomeScreen.Chosen != SwingHomeScreen.Mode.Test)
            { why = "THE ANIMAL LAB OPENS IN SANDBOX"; return false; }
            if (SwingSaveGame.InStory) { why = "THE ANIMAL LAB OPENS IN SANDBOX"; return false; }
            if (SwingJobs.Now != null) { why = "NOT DURING A MISSION"; return false; }
            return true;
        }

        public static void Open()
        {
            // Boot runs first, so the object is created if it does not exist yet. Opening is
            // accepted only from Off.
            Boot();
            if (_it == null || _it._stage != Stage.Off) return;
            _it._stage = Stage.Arming;
            _it._stageT = 0f;
            Say("opening");
        }

        public static void Close()
        {
            // Ignored when already off or leaving.
            if (_it == null || _it._stage == Stage.Off || _it._stage == Stage.Leaving) return;
            _it.BeginLeave();
        }

        /// <summary>
        /// Clears the static at subsystem registration so an instance from an earlier play session
        /// is not kept when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _it = null; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Creates the object only in the editor and only if none exists. HideAndDontSave keeps
            // it out of the hierarchy and the scene.
            if (_it != null || !Application.isEditor) return;
            if (FindAnyObjectByType<SwingAnimalLab>() != null) return;
            var go = new GameObject("~SwingAnimalLab") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            go.AddComponent<SwingAnimalLab>();
            go.AddComponent<SwingAnimalLabMarks>();
            go.AddComponent<SwingAnimalLabHud>();
        }

        void Awake()
        {
            _it = this;
            // With useGUILayout off, Unity skips the OnGUI layout pass.
            useGUILayout = false;
            LoadPrefs();
        }

        /// <summary>
        /// Subscribing to PreCull and starting the restore coroutine pairs the camera override with
        /// its undo on every frame.
        /// </summary>
        void OnEnable()
        {
            Camera.onPreCull += PreCull;
            StartCoroutine(EndOfFrames());
        }

        void OnDisable()
        {
            Camera.onPreCull -= PreCull;
            GiveCameraBack();
            // Disabling mid-session releases everything just as leaving does.
            if (_stage != Stage.Off) GiveBack();
        }

        /// <summary>
        /// When the motor is lost it is searched for again, and input and rigidbody are cleared so
        /// they are re-read from the new motor. Without input, Update does nothing this frame.
        /// </summary>
        bool Resolve()
        {
            if (_motor == null)
            {
                _motor = FindAnyObjectByType<SwingPlayerMotor>();
                _input = null;
                _rb = null;
            }
            if (_motor == null) return false;
            if (_input == null) _input = _motor.input;
            if (_rb == null) _rb = _motor.GetComponent<Rigidbody>();
            return _input != null;
        }

        static void Say(string what) { Debug.Log("[SWING] lab · " + what); }

        void Update()
        {
            if (_stage == Stage.Off) return;
            if (!Resolve()) return;
            // Stage timers use unscaled time, so Time.timeScale does not affect them.
            float dt = Time.unscaledDeltaTime;
            _stageT += dt;

            switch (_stage)
            {
                case Stage.Arming:
                    // Arming waits out menus, cutscenes and title cards, and gives up after 20
                    // seconds.
                    if (MenuOver || SwingCutscene.Playing || SwingTitleCard.Up)
                    {
                        if (_stageT > 20f) Abandon("a menu stayed up");
                        return;
                    }
                    Arm();
                    break;

                case Stage.Villain:
                    // The wheel is handed over once. Success moves to Ready in Tune focus with
                    // _armed false, then travels to the last spot or spot 0. After 6 seconds
                    // without a villain, the lab gives up.
                    if (SwingFinalVillain.On && SwingAbilityWheel.WornHere)
                    {
                        if (!_handed) _handed = SwingAbilityWheel.Hand("CHANGE FORM", out _hadSet);
                        if (!_handed) { Abandon("no CHANGE FORM on his wheel"); return; }
                        _stage = Stage.Ready;
                        _stageT = 0f;
                        _focus = Focus.Tune;
                        _armed = false;
                        GoTo(_spot >= 0 ? _spot : 0);
                        Say("open: " + SwingFinalVillain.Name + ", CHANGE FORM in hand");
                        return;
                    }
                    if (_stageT > 6f) Abandon("he wasn't made the villain");
                    return;

                case Stage.Leaving:
                    StepLeave();
                    return;
            }

            if (_stage != Stage.Ready) return;
            if (SwingHomeScreen.Active || SwingNet.InRoom || SwingJobs.Now != null) { BeginLeave(); return; }

            // Wanted stars are cleared at most every 2 seconds, while the giant's stars are zeroed
            // every frame.
            if (Time.unscaledTime > _forgetAt)
            {
                _forgetAt = Time.unscaledTime + 2f;
                if (SwingWanted.Stars > 0) SwingWanted.Forget();
            }
            SwingApexGiant.Stars = 0;

            StepMove(dt);
            StepFocus();
            // Shortcuts run only in Play focus, with no menu and no spot move.
            if (_focus == Focus.Play && !MenuOver && _move == Move.None) PlayKeys();

            StepPick();
            StepTime();
            StepPeople();
        }

        /// <summary>
        /// Records the previous wanted level and stars for GiveBack. The director is quieted only
        /// once, and its three switches are saved first.
        /// </summary>
        void Arm()
        {
            _wasWanted = SwingFinalVillain.Wanted;
            _wasStars = SwingApexGiant.Stars;
            SwingApexGiant.Stars = 0;
            SwingWanted.Forget();

            if (_director == null) _director = FindAnyObjectByType<SwingOpponentDirector>();
            if (_director != null && !_quieted)
            {
                _wasEnemies = _director.enemiesEnabled;
                _wasSwat = _director.swatEnabled;
                _wasPolice = _director.policeEnabled;
                _director.enemiesEnabled = false;
                _director.swatEnabled = false;
                _director.SetPoliceEnabled(false);
                _quieted = true;
            }
            // _villainMade records that the lab, not the game, set the villain wanted level, so
            // GiveBack knows what to undo.
            _villainMade = !SwingFinalVillain.On;
            _handed = false;
            if (!SwingFinalVillain.On)
            {
                SwingFinalVillain.Wanted = 1;
                _villainMade = true;
            }
            _stage = Stage.Villain;
            _stageT = 0f;
        }

        /// <summary>
        /// Releases immediately, skipping the Leaving stage.
        /// </summary>
        void Abandon(string why)
        {
            Say("couldn't open: " + why);
            SwingToast.Say("THE ANIMAL LAB COULDN'T OPEN", SwingUI.VillainC, 3f);
            GiveBack();
        }

        /// <summary>
        /// Settings are released at once and orbit, time, people and fade are cleared. If the giant
        /// is present, the MAN form is picked, and StepLeave waits up to 3 seconds for it.
        /// </summary>
        void BeginLeave()
        {
            Say("leaving");
            _focus = Focus.Play;
            HandSettingsBack(now: true);
            TimeOff();
            _orbit = false;
            ClearPeople();
            _move = Move.None;
            SwingFade.Set("animal lab", 0f, false, false);
            _want = null;
            _watch = null;
            if (SwingApexGiant.Has) SwingApexGiant.LabPick("MAN");
            _stage = Stage.Leaving;
            _stageT = 0f;
        }

        void StepLeave()
        {
            if (SwingApexGiant.Has && _stageT < 3f) return;
            GiveBack();
            Say("left");
        }

        /// <summary>
        /// Undoes Arm: stars are restored only if they were recorded. The villain wanted level is
        /// restored, clamped to at least 0, when the lab made the villain. Otherwise the wheel set
        /// is restored if one was handed.
        /// </summary>
        void GiveBack()
        {
            TimeOff();
            ClearPeople();
            GiveCameraBack();
            HandSettingsBack(now: true);
            SwingFade.Set("animal lab", 0f, false, false);
            if (_wasStars >= 0) SwingApexGiant.Stars = _wasStars;
            if (_quieted && _director != null)
            {
                _director.enemiesEnabled = _wasEnemies;
                _director.swatEnabled   = _wasSwat;
                _director.SetPoliceEnabled(_wasPolice);
            }
            _quieted = false;
            if (_villainMade)        SwingFinalVillain.Wanted    = Mathf.Max(0, _wasWanted);
            else if (_handed && _hadSet >= 0) SwingAbilityWheel.Restore(_hadSet);
            _villainMade = false;
            _handed = false;
            _hadSet = -1;
            _stage = Stage.Off;
            // Leaves focus on Tune for the next open and saves preferences.
            _focus = Focus.Tune;
            SavePrefs();
        }

        /// <summary>
        /// In Tune the settings input is held open every frame. _armed waits until every input is
        /// released, so the press that entered Tune is not fed to TuneInput.
        /// </summary>
        void StepFocus()
        {
            if (_focus == Focus.Tune && !MenuOver)
            {
                if (_input != null && !_input.SettingsOpen) _input.SetSettingsOpen(true);
                _heldSettings = true;
                _handingBack = false;
                if (!_armed && !AnyHeld()) _armed = true;
                if (_armed) TuneInput();
                return;
            }
            // Outside Tune, any deferred release continues each frame.
            if (_handingBack) HandSettingsBack(now: false);
        }

        void ToTune()
        {
            if (_focus == Focus.Tune) return;
            _focus = Focus.Tune;
            // Re-arming waits for a full release, as in StepFocus.
            _armed = false;
            if (_input != null) _input.SetSettingsOpen(true);
            _heldSettings = true;
            RefreshTab();
        }

        void ToPlay()
        {
            if (_focus == Focus.Play) return;
            _focus = Focus.Play;
            // The release is deferred to StepFocus through _handingBack.
            _handingBack = true;
        }

        /// <summary>
        /// The deferred path waits until nothing is held, and only it locks the cursor. Under a
        /// menu, the settings state and cursor are left to the menu.
        /// </summary>
        void HandSettingsBack(bool now)
        {
            if (!_heldSettings) { _handingBack = false; return; }
            if (!now && AnyHeld()) return;
            _handingBack = false;
            _heldSettings = false;
            if (_input != null && !MenuOver) _input.SetSettingsOpen(false);
            if (!now && !MenuOver)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        void PlayKeys()
        {
            var kb = Keyboard.current;
            var pad = Gamepad.current;
            if (kb != null)
            {
                // N switches to Tune and skips the other keys this frame. [ raises the speed index
                // and ] lowers it.
                if (kb.nKey.wasPressedThisFrame) { ToTune(); return; }
                if (kb.oKey.wasPressedThisFrame) ToggleOrbit();
                if (kb.leftBracketKey.wasPressedThisFrame) StepSpeed(+1);
                if (kb.rightBracketKey.wasPressedThisFrame) StepSpeed(-1);
            }
            if (pad != null)
            {
                // Both stick clicks must be held past 0.3 seconds, about 19 frames at 60 fps,
                // before Tune opens.
                if (pad.leftStickButton.isPressed && pad.rightStickButton.isPressed)
                {
                    _sticksFor += Time.unscaledDeltaTime;
                    if (_sticksFor > 0.3f) { _sticksFor = 0f; ToTune(); return; }
                }
                else _sticksFor = 0f;
            }
        }

        /// <summary>
        /// Triggers count as held above 0.3, and the D-pad counts when its squared magnitude
        /// exceeds 0.25, that is, a length above 0.5.
        /// </summary>
        static bool AnyHeld()
        {
            var kb = Keyboard.current;
            if (kb != null && kb.anyKey.isPressed) return true;
            var pad = Gamepad.current;
            if (pad != null && (pad.buttonSouth.isPressed || pad.buttonEast.isPressed
                || pad.buttonWest.isPressed || pad.buttonNorth.isPressed || pad.leftShoulder.isPressed
                || pad.rightShoulder.isPressed || pad.leftStickButton.isPressed || pad.rightStickButton.isPressed
                || pad.startButton.isPressed || pad.selectButton.isPressed || pad.leftTrigger.ReadValue() > 0.3f
                || pad.rightTrigger.ReadValue() > 0.3f || pad.dpad.ReadValue().sqrMagnitude > 0.25f)) return true;
            var mouse = Mouse.current;
            if (mouse != null && (mouse.leftButton.isPressed || mouse.rightButton.isPressed)) return true;
            return false;
        }

        void ToggleOrbit()
        {
            _orbit = !_orbit;
            // Clearing _pivotSet makes the next LateUpdate snap to the subject instead of easing.
            _pivotSet = false;
        }

        void LateUpdate()
        {
            // Cleared every frame, so PreCull moves the camera only when a pose was computed this
            // frame.
            _orbitLive = false;
            if (_stage != Stage.Ready && _stage != Stage.Leaving) return;
            StepSubject();
            if (_stage != Stage.Ready || !_orbit || MenuOver) return;

            _cam = Camera.main;
            if (_cam == null || !SubjectWhere(out var at, out var face, out var h)) return;
            // The step is capped at 0.1 seconds so a long frame cannot overshoot the smoothing.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);

            if (!_pivotSet)
            {
                _pivot = at; _pivotV = Vector3.zero;
                _heading = Yaw(face); _headingV = 0f;
                _pivotSet = true;
            }
            _pivot = Vector3.SmoothDamp(_pivot, at, ref _pivotV, 0.08f, float.PositiveInfinity, dt);
            _heading = Mathf.SmoothDampAngle(_heading, Yaw(face), ref _headingV, 0.35f, float.PositiveInfinity, dt);

            // A yaw of heading + 180 points the forward vector against the subject's facing. With
            // _orbitAngle 0, back equals the facing, so the camera sits in front of the subject
            // and looks back at it.
            var oq = Quaternion.Euler(_orbitHeight, _heading + 180f + _orbitAngle, 0f);
            // For example, _orbitDist 2 with h 1.8 uses max(2.5, 1.8) = 2.5 and gives 5.
            float dist = _orbitDist * Mathf.Max(2.5f, h);

            Vector3 back = -(oq * Vector3.forward);
            int mask = _motor != null ? (int)_motor.environmentMask : Physics.DefaultRaycastLayers;
            // A wall hit pulls the camera to 0.2 short of the hit, but never closer than 0.6.
            if (Physics.SphereCast(_pivot, 0.45f, back, out var hit, dist, mask, QueryTriggerInteraction.Ignore))
                dist = Mathf.Max(0.6f, hit.distance - 0.2f);

            // Samples every 0.5 along the arm against the city boxes, scaling by U. The camera is
            // pulled to 0.6 before the first blocked sample.
            for (float t = 1f; t < dist; t += 0.5f)
            {
                var p = _pivot + back * t;
                if (SwingCityBoxes.BlocksWalker(p.x * U, p.z * U, p.y * U, 2.7040002f))
                { dist = Mathf.Max(0.6f, t - 0.6f); break; }
            }

            var pos = _pivot + back * dist;
            // While the panel is up, the view is yawed by n = atan(r·tan(vh)), where vh is the
            // horizontal half-FOV. For example, a 60° vertical FOV at 16:9 gives vh ≈ 45.7°, and r
            // = 0.25 gives n ≈ 14.4°.
            if (PanelUp)
            {
                float r = PanelW / Mathf.Max(1f, (float)Screen.width);
                float vh = Mathf.Atan(Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * _cam.aspect);
                float n = Mathf.Atan(r * Mathf.Tan(vh)) * Mathf.Rad2Deg;
                oq = oq * Quaternion.Euler(0f, n, 0f);
            }
            _orbitPos = pos;
            _orbitRot = oq;
            _orbitLive = true;
        }

        /// <summary>
        /// A near-vertical facing has no usable yaw and gives 0.
        /// </summary>
        static float Yaw(Vector3 f) { return f.x * f.x + f.z * f.z > 1e-6f ? Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg : 0f; }

        void PreCull(Camera c)
        {
            // Acts only on the camera captured in LateUpdate. Its own pose is saved once before
            // the first override.
            if (!_orbitLive || c == null || c != _cam) return;
            if (!_camHeld)
            {
                _camPos0 = c.transform.position;
                _camRot0 = c.transform.rotation;
                _camHeld = true;
            }
            c.transform.SetPositionAndRotation(_orbitPos, _orbitRot);
        }

        IEnumerator EndOfFrames()
        {
            var eof = new WaitForEndOfFrame();
            // Restores the pose at the end of every frame, so the camera's own controller never
            // sees the orbit pose.
            while (true) { yield return eof; GiveCameraBack(); }
        }

        void GiveCameraBack()
        {
            if (_camHeld && _cam != null) _cam.transform.SetPositionAndRotation(_camPos0, _camRot0);
            _camHeld = false;
        }

        /// <summary>
        /// Exposes this frame's orbit pose to other components, and returns false when none was
        /// computed.
        /// </summary>
        internal static bool OrbitPose(out Vector3 pos, out Quaternion rot)
        {
            pos = default; rot = Quaternion.identity;
            if (_it == null || !_it._orbitLive) return false;
            pos = _it._orbitPos; rot = _it._orbitRot;
            return true;
        }

        void GoTo(int i)
        {
            FindSpots();
            if (_spots.Count == 0) return;
            // Out-of-range indexes are clamped. The move starts with a fade-out, _want defaults to
            // the giant's lab form, and clearing _pickedFor forces a new pick.
            _moveTo = Mathf.Clamp(i, 0, _spots.Count - 1);
            _move = Move.Out;
            _moveT = 0f;
            if (_want == null && SwingApexGiant.LabForm != null) _want = SwingApexGiant.LabForm;
            _pickedFor = null;
        }

        /// <summary>
        /// Out fades over 0.22 seconds. Man holds black for up to 2.5 seconds while the giant takes
        /// the MAN form. Put teleports in a single frame. In fades back over 0.35 seconds.
        /// </summary>
        void StepMove(float real)
        {
            if (_move == Move.None) return;
            _moveT += real;
            switch (_move)
            {
                case Move.Out:
                    SwingFade.Set("animal lab", Mathf.Clamp01(_moveT / 0.22f), false, false);
                    if (_moveT >= 0.22f)
                    {
                        _move = Move.Man; _moveT = 0f;
                        if (SwingApexGiant.Has) SwingApexGiant.LabPick("MAN");
                    }
                    break;
                case Move.Man:
                    SwingFade.Set("animal lab", 1f, false, false);
                    if (!SwingApexGiant.Has || _moveT > 2.5f) { _move = Move.Put; _moveT = 0f; }
                    break;
                case Move.Put:
                    SwingFade.Set("animal lab", 1f, false, false);
                    var sp = _spots[_moveTo];
                    _spot = _moveTo;
                    _spotPick = _moveTo;
                    _watch = null;
                    // Facing is set by looking at a point 20 ahead along the spot's yaw and 1.2
                    // up.
                    var lookAt = sp.feet + Quaternion.Euler(0f, sp.yaw, 0f) * Vector3.forward * 20f + Vector3.up * 1.2f;
                    SwingJobCut.Put(_motor, sp.feet, lookAt);
                    Say("on the ground: " + sp.name + " " + sp.feet.ToString("0.0"));
                    PostPeople();
                    _pivotSet = false;
                    _move = Move.In;
                    _moveT = 0f;
                    break;
                case Move.In:
                    SwingFade.Set("animal lab", 1f - Mathf.Clamp01(_moveT / 0.35f), false, false);
                    // Picking is delayed 0.4 seconds after the fade ends.
                    if (_moveT >= 0.35f) { _move = Move.None; SwingFade.Set("animal lab", 0f, false, false); _pickAt = Time.unscaledTime + 0.4f; }
                    break;
            }
        }

        /// <summary>
        /// Converts to the city boxes' units with U and converts the result back.
        /// </summary>
        static float Surface(float x, float z) { return SwingCityBoxes.StreetSurfaceHeightAt(x * U, z * U) / U; }
        static float Stand(Vector3 p, float from) { return SwingCityBoxes.StandHeightAt(p.x * U, p.z * U, from * U) / U; }
    }
}
