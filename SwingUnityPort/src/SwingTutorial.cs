using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    // A step-by-step card for a new player: one move at a time, each ticked off
    // when he does it, until all of them are done. Holding both stick buttons
    // (or backspace) skips it.
    public sealed class SwingTutorial : MonoBehaviour
    {
        const string KeyDone = "swing.tutorial.done";
        static SwingTutorial _it;

        /// <summary>
        /// Reset to -1 by Stop and Finish; Update reads any negative value as no card, and only
        /// Show sets it back into the step range.
        /// </summary>
        int _step = -1;          // -1 between steps
        float _stepT;            // time on the current step
        float _grace;            // nothing counts for a moment after a line appears
        float _doneFlash;        // briefly on screen before the next line
        /// <summary>
        /// Reset to zero whenever the tutorial is done, the home screen is up or a story is on, so
        /// the four seconds must run unbroken.
        /// </summary>
        float _inWorld;          // he must be standing in it this long for the first line to come
        float _skipHold;         // both sticks in
        bool _sawMap;            // opening the map counts as answering the second half of that step
        /// <summary>
        /// Step 8 counts only crooks stopped after it came up, not ones from earlier play.
        /// </summary>
        int _crooksAt;           // how many had been stopped when the crime line came up

        SwingPlayerMotor _motor;
        SwingAirTricks _tricks;
        SwingWebSystem _webs;

        sealed class Step
        {
            public string main;
            public string sub1;
            public string sub2;
            public float autoAfter;
        }

        // A heading and up to two short lines per step.
        static readonly Step[] Steps = new[]
        {
            new Step { main = "CLIMB", sub1 = "Run into any wall",
                       sub2 = "and keep going to climb it" },
            new Step { main = "TRIPLE JUMP", sub1 = "Jump · jump · jump  ({A})",
                       sub2 = "the third one is a somersault" },
            new Step { main = "AIR SPINS", sub1 = "In the air, hold the D-pad||In the air, hold the arrow keys", sub2 = "" },
            new Step { main = "PICK SWING", sub1 = "Hold {LB} for the wheel", sub2 = "and point at SWING" },
            new Step { main = "SWING", sub1 = "{LT}  left arm  ·  {RT}  right arm||Q or right click: left arm",
                       sub2 = "each side's arm shoots its own line||E or left click: right arm" },
            new Step { main = "CLIMB YOUR LINE", sub1 = "On a line in the air, hold {A}",
                       sub2 = "and he climbs it, hand over hand" },
            new Step { main = "AIM FOR CORNERS", sub1 = "The corners of buildings",
                       sub2 = "give the best arc", autoAfter = 7f },
            new Step { main = "YOUR MAP", sub1 = "Press {VIEW|M} and pick", sub2 = "somewhere to pin it" },
            new Step { main = "STOP A CRIME", sub1 = "One's been called in close by: follow", sub2 = "the marker · {X} punch · {B|C} kick" },
        };

        // True while a step is showing.
        public static bool Running => _it != null && _it._step >= 0;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // A second copy would fight over _it and run the steps twice, so a scene that already
            // has one is left alone.
            if (Object.FindFirstObjectByType<SwingTutorial>() != null) return;
            GameObject go = new GameObject("~SwingTutorial");
            // Kept across scene loads so the step reached survives a level change.
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingTutorial>();
        }

        void Awake() { _it = this; useGUILayout = false; }

        // Replay: start over from the first step.
        public static void Restart()
        {
            if (_it == null) return;
            _it.Show(0);
        }

        // Takes the card down without remembering the tutorial as done.
        public static void Stop()
        {
            // Clearing _inWorld makes the first line wait the full four seconds again, and the
            // done key is left unset, so it comes back.
            if (_it != null) { _it._step = -1; _it._inWorld = 0; }
        }

        // Silent while inside a story/mission/aircraft.
        bool Paused()
        {
            if (SwingHomeScreen.HudSuppressed || SwingStoryGuide.Up) return true;
            // a map the player opened has to stay clean for him, except when
            // the lesson is asking him to find one
            if (SwingSettingsMenu.MapShowing && _step != 7) return true;
            // Update keeps reading the skip hold before this check, so the skip still works while
            // paused, unless the director is on.
            return SwingCharacterEditor.Active || SwingCourseMission.Running || SwingRangeMission.Running || SwingOverwatch.Running ||
                   SwingDriver.Active || SwingAircraft.Piloting || SwingBoats.AtHelm ||
                   SwingSpace.InSpace || SwingShark.Holding || SwingDirector.On || SwingPauseMenu.Up;
        }

        void Update()
        {
            // Held, not ended, while the story cutscene is rolling.
            if (SwingStoryApex.Running) return;
            if (_motor == null)
            {
                _motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor != null) { _tricks = _motor.GetComponent<SwingAirTricks>(); _webs = _motor.GetComponent<SwingWebSystem>(); }
                if (_motor == null) return;
            }
            // Unscaled time, so slow motion or a zero time scale neither stalls nor hurries the
            // steps.
            float dt = Time.unscaledDeltaTime;

            if (_step < 0)
            {
                // the first line waits until he has been in the world a few
                // seconds, and never comes once done, over the home screen or
                // during a story
                if (PlayerPrefs.GetInt(KeyDone, 0) == 1 || SwingHomeScreen.HudSuppressed ||
                    SwingSaveGame.InStory) { _inWorld = 0f; return; }
                _inWorld += dt;
                // After four seconds in the world the first step shows. Restart can show it
                // sooner.
                if (_inWorld > 4f) Show(0);
                return;
            }

            // Skipping is checked before the pause test, so it works over a mission or the map.
            if (!SwingDirector.On && SkipHeld(dt)) { Finish(false); return; }

            // Set before the pause check. The map suppresses the card on other steps but still
            // counts toward step 7.
            if (SwingSettingsMenu.MapShowing) _sawMap = true;
            if (Paused()) return;

            _stepT += dt;
            if (_grace > 0f) _grace -= dt;

            // While the tick is showing, no step is checked. When it runs out, the next step comes
            // up, or after the last one the tutorial finishes as completed.
            if (_doneFlash > 0f)
            {
                _doneFlash -= dt;
                if (_doneFlash <= 0f)
                {
                    if (_step + 1 < Steps.Length) Show(_step + 1);
                    else Finish(true);
                }
                return;
            }

            Step s = Steps[_step];
            // Step 6 asks for no action, so it ticks itself after seven seconds. The grace period
            // does not apply to it.
            if (s.autoAfter > 0f && _stepT >= s.autoAfter) { Tick(); return; }
            // The one-second grace stops a move the player was already doing from ticking a step
            // the moment it shows.
            if (_grace <= 0f && Done(_step)) Tick();
        }

        bool Done(int i)
        {
            switch (i)
            {
                case 0: return _motor.Climbing;
                // JumpCombo of 2 while airborne means the third jump has started, which is the
                // somersault.
                case 1: return !_motor.Grounded && _motor.JumpCombo >= 2;
                case 2: return _tricks != null && _tricks.Active && !_motor.Grounded;
                case 3: return SwingAbilityWheel.WebsEnabled;
                case 4: return _webs != null && _webs.HasAttachedWeb && !_motor.Grounded && !_motor.Climbing;
                // With line climbing turned off there is nothing to do, so the step ticks straight
                // away. Otherwise 0.4 s of climbing counts.
                case 5: return !SwingWebSystem.ClimbOn || (_webs != null && _webs.ClimbFor >= 0.4f);
                // The map must have been opened, a pin set and the map closed again, so the tick
                // shows on an uncovered screen.
                case 7: return _sawMap && SwingWaypoint.Active && !SwingSettingsMenu.MapShowing;
                case 8:
                    // a crime has to be happening for this to mean anything, so
                    // one is called in again every few seconds until one is
                    if (!SwingCrime.Active && SwingGoals.Total("crime") == 0 &&
                        _stepT > 1f && Mathf.Repeat(_stepT, 3f) < Time.unscaledDeltaTime * 1.5f) SwingCrime.CallIn(500f, 1300f);
                    return SwingGoals.Total("crook") > _crooksAt || SwingGoals.Total("crime") > 0;
            }
            // Step 6 has no case and relies on autoAfter alone.
            return false;
        }

        void Show(int i)
        {
            // Every step starts with one second of grace and no tick showing.
            _step = i; _stepT = 0f; _grace = 1f; _doneFlash = 0f;
            // Cleared so a map opened on an earlier step does not count for this one.
            if (i == 7) _sawMap = false;
            if (i == 8)
            {
                _crooksAt = SwingGoals.Total("crook");
                SwingCrime.CallIn(500f, 1300f);
            }
        }

        void Tick()
        {
            // The tick shows for 1.2 s before Update moves on.
            _doneFlash = 1.2f;
            SwingSfx.Ui("checkpoint");
        }

        void Finish(bool completed)
        {
            _step = -1;
            // Both skipping and finishing set the done key, so the card never comes back at
            // start-up. Restart is the only way back in.
            PlayerPrefs.SetInt(KeyDone, 1);
            PlayerPrefs.Save();
            if (completed)
            {
                SwingGoals.Xp(500);
                SwingCompass.Say("TUTORIAL COMPLETE  ·  +500 " + SwingGoals.NameWord + "  ·  THE CITY'S YOURS",
                                 SwingUI.HeroC, 5f);
                SwingSfx.Ui("finish");
            }
            else
                SwingCompass.Say("TUTORIAL SKIPPED", SwingUI.Dim, 2.5f);
        }

        // Both stick buttons, or backspace, held for a moment.
        bool SkipHeld(float dt)
        {
            Gamepad g = Gamepad.current; Keyboard k = Keyboard.current;
            bool both = (g != null && g.leftStickButton.isPressed && g.rightStickButton.isPressed) ||
                        (k != null && k.backspaceKey.isPressed);
            // Any frame without the buttons resets the count, so the 1.4 s must be held without a
            // break.
            _skipHold = both ? _skipHold + dt : 0f;
            return _skipHold > 1.4f;
        }

        void OnGUI()
        {
            if (SwingStoryApex.Running || _step < 0 || Event.current.type != EventType.Repaint) return;
            // Only the map is exempt from Paused here, and the next line hides the card over the
            // map anyway, so it never draws on top of the map.
            if (Paused() && !SwingSettingsMenu.MapShowing) return;
            if (SwingSettingsMenu.MapShowing) return;

            float s = SwingUI.K;
            Step st = Steps[_step];
            string skip = SwingPrompt.Key(SwingPrompt.PlayStation ? "HOLD L3 + R3  TO SKIP" : "HOLD LS + RS  TO SKIP",
                                          "HOLD BACKSPACE  TO SKIP");

            // the panel is as wide as the widest line of any step, so it does not jump between steps
            string stepLabel = "TUTORIAL  ·  STEP " + (_step + 1) + " OF " + Steps.Length;
            // The pill row needs 32 units per step minus the last 6-unit gap: 9 steps gives 282
            // units.
            float w = Mathf.Max(32f * Steps.Length - 6f, 0) * s;
            w = Mathf.Max(w, SwingUI.Width(stepLabel, 14.4f, true));
            w = Mathf.Max(w, SwingUI.Width(skip, 12.8f, true));
            foreach (var q in Steps)
            {
                // The 44 units leave room for the circle or tick on the right of the heading.
                w = Mathf.Max(w, SwingUI.Width(q.main, 28f, true) + 44f * s);
                w = Mathf.Max(w, SwingUI.Width(q.sub1, 16f, true));
                w = Mathf.Max(w, SwingUI.Width(q.sub2, 16f, true));
            }

            bool haveSub2 = !string.IsNullOrEmpty(st.sub2);
            float pad = 24f * s;
            float side = SwingHud.Margin;
            // Capped so the panel plus padding and margins fits the screen. The lines measured
            // above may then run past the panel's edge.
            float panelW = Mathf.Ceil(Mathf.Min(w, Screen.width - 2f * (side + pad)));
            float ideaX = Screen.width - side - pad - panelW;
            float by = 30f * s;
            // The heading band is 84, then one or two 30-unit lines, then gaps, pills and the skip
            // line. With both lines and a scale of 1 that comes to 205.
            float ph = (84f + (haveSub2 ? 60f : 30f) + 8f + 5f + 8f + 30f + 10f) * s;
            Rect owner = new Rect(ideaX - pad, by, panelW + 2f * pad, ph);
            Rect panel;
            // Dock at the top right only when the whole card sits right of the centre column.
            // Otherwise it is placed freely lower down, at 150 units.
            if (owner.xMin >= Screen.width * 0.5f + SwingHud.ColumnW * 0.5f + 12f * s)
            {
                if (!SwingHud.Dock(SwingHud.Region.TopRight, "tutorial", owner.size, -500, out panel)) return;
            }
            else
            {
                if (!SwingHud.Furniture) return;
                owner.y = 150f * s;
                panel = SwingHud.Block(owner, SwingHud.Id("tutorial.card"));
            }
            // Keeps the text at the same offset inside the panel wherever the HUD moved it.
            ideaX += panel.x - owner.x;
            by = panel.y;
            SwingUI.Plate(panel, 0.55f);
            by += 12f * s;

            SwingUI.Text(new Rect(ideaX, by, panelW, 30f * s), stepLabel, 14.4f, SwingUI.Dim, TextAnchor.MiddleLeft, true);
            by += 30f * s;

            bool flash = _doneFlash > 0f;
            // a finished step turns the success colour and its circle becomes a tick
            Color c = flash ? SwingUI.GoodC : SwingUI.Ink;
            SwingUI.Text(new Rect(ideaX, by, panelW - 44f * s, 42f * s), st.main, 28f, c, TextAnchor.MiddleLeft, true);
            SwingUI.Text(new Rect(ideaX + panelW - 44f * s, by, 44f * s, 42f * s), flash ? "✓" : "○", 28f, c, TextAnchor.MiddleRight, false);
            by += 42f * s;

            SwingUI.Text(new Rect(ideaX, by, panelW, 30f * s), SwingPrompt.Say(st.sub1), 16f, SwingUI.Dim, TextAnchor.MiddleLeft, true);
            by += 30f * s;
            if (haveSub2)
            {
                SwingUI.Text(new Rect(ideaX, by, panelW, 30f * s), SwingPrompt.Say(st.sub2), 16f, SwingUI.Dim, TextAnchor.MiddleLeft, true);
                by += 30f * s;
            }
            by += 8f * s;

            // one pill per step: done, current, still to come
            float px = ideaX;
            for (int i = 0; i < Steps.Length; i++)
            {
                // Steps before the current one are green. The current step is ink, or green while
                // its tick shows. Later steps are faint white.
                Color dc = i < _step || (i == _step && flash) ? SwingUI.GoodC : (i == _step ? SwingUI.Ink : new Color(1, 1, 1, 0.22f));
                SwingUI.Pill(new Rect(px, by, 26f * s, 5f * s), dc);
                px += 32f * s;
            }
            by += 13f * s;

            SwingUI.Text(new Rect(ideaX, by, panelW, 30f * s), skip, 12.8f, new Color(1, 1, 1, 0.45f), TextAnchor.MiddleLeft, true);
            // Closes the block opened by Dock or Block. Every path that returns early does so
            // before that block is opened.
            SwingHud.EndBlock();
        }
    }
}
