using UnityEngine;

namespace Swing.UnityPort
{
    // ─────────────────────────────────────────────────────────────────────────────
    //  WHEEL LESSON  ·  the short tutorial for a newly given ability wheel slot
    //
    //    1. THE CARD. A big "NEW ABILITY / <slot>" popup, tinted with the
    //       ability's wheel colour.
    //    2. HOLD. "HOLD LB" until the wheel is open.
    //    3. POINT. "POINT AT <slot> · LET GO"; letting go on the right slot
    //       confirms it, anything else is a miss (three misses end the lesson).
    //    4. YOURS. "<slot> ON", the read-back.
    //
    //  It's a story beat, so it stays down while the save is not in a story.
    // ─────────────────────────────────────────────────────────────────────────────
    public sealed class SwingWheelLesson : MonoBehaviour
    {
        static SwingWheelLesson _it;

        static readonly int LessonTag = SwingHud.Id("wheel.lesson");

        enum State { Off, Card, Hold, Point, Yours }

        State _state;
        float _t;
        bool _stay;
        int _misses;
        string _slot = "";
        Color _tint = Color.white;

        public static void Begin(string slot, bool stay = false)
        {
            // Begin can run before the AfterSceneLoad boot, so it creates the object on demand.
            // Boot returns early if one already exists.
            if (_it == null) Boot();
            _it._stay = stay;
            // A null slot becomes an empty string so the later ToLowerInvariant calls and the
            // comparison with SelectedName never see null.
            _it._slot = slot ?? "";
            _it._tint = SwingAbilityWheel.ColourOf(_it._slot);
            // Misses count per Begin. A fresh Begin, even mid-lesson, restarts at the card with
            // three new tries.
            _it._misses = 0;
            _it.Go(State.Card);
            SwingSfx.Ui("ability_unlock");
            Debug.Log("[SWING] wheel lesson · " + _it._slot.ToLowerInvariant() + " given: the card, then HOLD LB");
        }

        public static void Stop()
        {
            if (_it != null) _it._state = State.Off;
        }

        public static bool Running { get { return _it != null && _it._state != State.Off; } }

        public static bool Teaching
        {
            // True only while the big prompt is up. Once a staying lesson has fallen back to the
            // reminder line, it is still Running but no longer Teaching.
            get { return Running && !_it.Reminding; }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _it = null; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (_it != null) return;
            var go = new GameObject("~SwingWheelLesson");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingWheelLesson>();
        }

        // a lesson that stays and has waited a while on the hold drops to a
        // small reminder line instead of the big prompt
        bool Reminding { get { return _state == State.Hold && _stay && _t > 12f; } }

        void Go(State s) { _state = s; _t = 0f; }

        void Awake() { useGUILayout = false; }
        void Update()
        {
            if (_state == State.Off) return;
            // only taught inside a story
            if (!SwingSaveGame.InStory) { _state = State.Off; return; }
            // Uses unscaled time so a paused or slowed game clock still moves the card and the
            // timeouts along.
            _t += Time.unscaledDeltaTime;

            switch (_state)
            {
                case State.Card:
                    if (_t > 3.4f) Go(State.Hold);
                    break;

                case State.Hold:
                    if (SwingAbilityWheel.Open) { Go(State.Point); break; }
                    // a lesson that doesn't stay gives up if the wheel never opens
                    if (_t > 25f && !_stay) Done("the wheel never opened");
                    break;

                case State.Point:
                    // judged on letting go: the wheel's selection is the pick
                    if (!SwingAbilityWheel.Open)
                    {
                        // The wheel's selection is read on the first frame after it closes. An
                        // empty selection or any other name counts as a miss, including closing
                        // the wheel without pointing at anything.
                        if (SwingAbilityWheel.SelectedName == _slot) { Go(State.Yours); SwingSfx.HitConfirm(true); }
                        else
                        {
                            _misses++;
                            if (_misses >= 3) Done("let go elsewhere three times");
                            else Go(State.Hold);     // another shot, and the cue again
                        }
                    }
                    break;

                case State.Yours:
                    if (_t > 3.2f) Done(null);
                    break;
            }
        }

        void Done(string why)
        {
            _state = State.Off;
            Debug.Log("[SWING] wheel lesson · done"
                      + (why != null ? " (" + why + ")" : ": " + _slot.ToLowerInvariant() + " on"));
        }

        /// <summary>
        /// Asks the HUD where this text may sit under LessonTag and returns only the vertical shift
        /// from the requested spot. The caller must call SwingHud.EndBlock after drawing.
        /// </summary>
        static float Placed(Rect r, string s, float size)
        {
            var box = SwingHud.OldText(r, s, size);
            return SwingHud.Block(box, LessonTag).y - box.y;
        }

        void OnGUI()
        {
            // Drawing only on Repaint keeps the text from being laid out again on every input and
            // layout event. The GUILayout pass is also turned off in Awake.
            if (_state == State.Off || Event.current.type != EventType.Repaint) return;
            // behind the menus and cutscenes, not over them
            if (SwingPauseMenu.Showing || SwingSettingsMenu.IsOpen || SwingCutscene.Playing) return;
            // The lesson's timers keep running while it is hidden, so a card covered by a menu can
            // time out unseen.
            if (SwingHud.Now == SwingHud.Owner.Card || SwingSettingsMenu.MapShowing) return;

            float w = Screen.width, h = Screen.height, k = SwingUI.K;
            GUI.depth = -36;

            bool pad = SwingPrompt.Pad;
            string key = SwingPrompt.Key("LB", "TAB");
            // Swings between 0.4 and 1.0, about 0.8 cycles per second, and sets the alpha of the
            // Hold and Point prompts.
            float pulse = 0.7f + 0.3f * Mathf.Sin(Time.unscaledTime * 5f);

            switch (_state)
            {
                // ---- THE CARD: full-screen popup -----------------------------
                case State.Card:
                {
                    // Fades in over the first 0.25 s and out from 3.0 s to 3.4 s, so it reaches
                    // zero exactly when Update moves on to Hold. At 3.2 s the alpha is 1 × (1 −
                    // 0.5) = 0.5.
                    float a = Mathf.Clamp01(_t / 0.25f) * (1f - Mathf.Clamp01((_t - 3f) / 0.4f));
                    float y = h * 0.26f;
                    var head = SwingHud.OldText(new Rect(0f, y, w, 30f * k), "NEW ABILITY", 18);
                    var name = SwingHud.OldText(new Rect(0f, y + 30f * k, w, 60f * k), _slot, 44);
                    // Both lines are placed as one block, so the heading and the name move by the
                    // same amount and stay 30 units apart. Each line is then drawn at its own row
                    // plus that shared nudge.
                    float nudge = SwingHud.Block(
                        Rect.MinMaxRect(
                            Mathf.Min(head.xMin, name.xMin), head.yMin,
                            Mathf.Max(head.xMax, name.xMax), name.yMax),
                        LessonTag).y - head.y;
                    SwingUI.Text(new Rect(0f, y + nudge, w, 30f * k), "NEW ABILITY", 18,
                                 new Color(1f, 1f, 1f, 0.85f * a), TextAnchor.MiddleCenter);
                    SwingUI.Text(new Rect(0f, y + 30f * k + nudge, w, 60f * k), _slot, 44,
                                 new Color(_tint.r, _tint.g, _tint.b, a), TextAnchor.MiddleCenter);
                    // Every Block call here is paired with an EndBlock in the same case, and
                    // Placed leaves its block open for the caller to close.
                    SwingHud.EndBlock();
                    SwingUI.HintLine(y + 96f * k + nudge, "HOLD " + key + " TO USE IT",
                                     SwingUI.Ink, a);
                    break;
                }

                // ---- THE QUEST: hold for the wheel ---------------------------
                // Not while driving, flying, steering a boat or handling a case.
                case State.Hold:
                {
                    // While the player is driving, flying, steering a boat or handling a case,
                    // nothing is drawn, but Hold still advances and can still time out.
                    if (!SwingDriver.Active && !SwingAircraft.Piloting
                        && !SwingBoats.AtHelm && !SwingCase.HandsOn)
                    {
                        if (Reminding)
                        {
                            SwingUI.HintLine(h * 0.8f, "HOLD " + key + "  ·  YOUR NEW ABILITY: " + _slot,
                                             new Color(_tint.r, _tint.g, _tint.b, 1f),
                                             0.75f + 0.25f * pulse, 18f);
                            break;
                        }
                        string line = "HOLD " + key;
                        float nudge = Placed(new Rect(0f, h * 0.26f, w, 60f * k), line, 44f);
                        SwingUI.Text(new Rect(0f, h * 0.26f + nudge, w, 60f * k), line, 44f,
                                     new Color(_tint.r, _tint.g, _tint.b, pulse),
                                     TextAnchor.MiddleCenter);
                        SwingHud.EndBlock();
                        SwingUI.HintLine(h * 0.26f + 66f * k + nudge, "YOUR NEW ABILITY IS ON THE WHEEL",
                                         SwingUI.Ink, 1f);
                    }
                    break;
                }

                // ---- ON THE WHEEL: point at it, let go -----------------------
                case State.Point:
                {
                    string line = (pad ? "POINT AT " : "PICK ") + _slot + "  ·  LET GO";
                    float nudge = Placed(new Rect(0f, h * 0.12f, w, 44f * k), line, 28f);
                    SwingUI.Text(new Rect(0f, h * 0.12f + nudge, w, 44f * k), line, 28f,
                                 new Color(_tint.r, _tint.g, _tint.b, pulse),
                                 TextAnchor.MiddleCenter);
                    SwingHud.EndBlock();
                    break;
                }

                // ---- YOURS: the read-back ------------------------------------
                case State.Yours:
                {
                    // Fades in over 0.2 s and out from 2.7 s to 3.2 s, matching the 3.2 s point
                    // where Update calls Done.
                    float a = Mathf.Clamp01(_t / 0.2f)
                            * (1f - Mathf.Clamp01((_t - 2.7f) / 0.5f));
                    float nudge = Placed(new Rect(0f, h * 0.26f, w, 44f * k),
                                         _slot + " ON", 28f);
                    SwingUI.Text(new Rect(0f, h * 0.26f + nudge, w, 44f * k), _slot + " ON", 28f,
                                 new Color(_tint.r, _tint.g, _tint.b, a), TextAnchor.MiddleCenter);
                    SwingHud.EndBlock();
                    SwingUI.HintLine(h * 0.26f + 46f * k + nudge, key + " ANY TIME TO CHANGE",
                                     SwingUI.Ink, a);
                    break;
                }
            }
        }
    }
}
