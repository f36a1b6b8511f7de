/*
 * Runs an end-credits sequence as a phase machine held in static fields and driven by one
 * persistent component. Roll claims the HUD, input, cursor, clock and audio, then Update moves
 * through Down, Words, Tail and Lift before returning to Off. OnGUI paints the black page, the
 * current block and the skip prompt each frame from the same statics. TailBegins gives back the
 * cue, clock and mute and fires the callback while the page is still black; Finish restores the
 * HUD, input and cursor and disables the component. SwingCutscenes is a separate small registry of
 * replayable entries, kept unique by name.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    /// <summary>
    /// End credits: a quiet roll from pure black backed by a short ambient cue, the letters
    /// fading in one beat at a time over the dark page.
    /// <para>A roll already running takes on a later caller's end if it has none yet, gets input
    /// through the settings glass, and lifts the black again once the words are done.</para>
    /// <para>Holding skip for a second cuts the roll short.</para>
    /// </summary>
    [DefaultExecutionOrder(210)]
    public sealed class SwingCredits : MonoBehaviour
    {
        /// <summary>
        /// Serves as the id for the music cue and as the owner name passed to SwingFade.Set.
        /// </summary>
        public const string Key = "the credits";

        /// <summary>
        /// All times are in unscaled seconds. The page goes from 0 to full black in Down (0.6 s)
        /// and then holds for LeadIn (0.35 s) before the first block; MusicIn also sets how long
        /// the skip prompt stays up after the last held frame.
        /// </summary>
        private const float MusicIn = 2.5f, MusicCross = 5f, Down = 0.6f, LeadIn = 0.35f, FadeIn = 0.45f, FadeOut = 0.35f;
        /// <summary>
        /// A piece's read time is ReadBase + characters / ReadCps: a 48-character line gets 0.8 + 2
        /// = 2.8 s. SkipOut fades the words out on a skip, and SkipHold is how long a skip input
        /// must be held.
        /// </summary>
        private const float Between = 0.12f, ReadBase = 0.8f, ReadCps = 24f, Tail = 1.1f, Lift = 0.8f, SkipOut = 0.5f, SkipHold = 1f;

        /// <summary>
        /// Column is the widest text column in reference units, scaled by SwingUI.K; the gaps are
        /// used as Piece.gap values.
        /// </summary>
        private const float Column = 940f, LineGap = 10f, ParaGap = 44f;

        private static SwingCredits _it;
        private static Phase _phase;
        private static System.Action _done;
        /// <summary>
        /// _black is page darkness from 0 to 1, _pt is time in the current phase, _bt is time in
        /// the current block, and _hold is the accumulated skip hold.
        /// </summary>
        private static float _black, _pt, _bt, _hold;
        private static int _block;
        /// <summary>
        /// Each "took" or "hid" flag records something Roll or the hold logic changed, so only
        /// those things are given back later.
        /// </summary>
        private static bool _skipping, _armed, _doneRun, _waitCard, _cardSeenBlack, _tookInput, _hidHud, _tookClock, _mutedEar, _everMuted;
        private static bool _cursorWas;
        private static CursorLockMode _lockWas;
        private static SwingInput _input;
        private static string _skipKey;
        private static string _skipText;
        private static readonly string[] Takes = { "tower_fall_a", "tower_fall_b" };

        /// <summary>The roll is running.</summary>
        public static bool Up => _phase != Phase.Off;
        /// <summary>True black: the roll is running and the page is fully dark.</summary>
        public static bool Black => _phase != Phase.Off && _black >= 0.999f;

        /// <summary>
        /// Caps pieces have no delay or gap, so they fade in right at the block's start.
        /// </summary>
        private static Piece Caps(string s, float size, float ink = 1f) => new Piece { text = s, caps = true, size = size, ink = ink };

        private static Piece Read(string s, float delay = 0, float gap = 0, float ink = 1f) => new Piece
            { text = s, caps = false, size = 36f, ink = ink, delay = delay, gap = gap };

        /// <summary>
        /// The beats of the roll, shown one after another. Edit these in place.
        /// </summary>
        private static readonly Block[] Blocks =
        {
            new Block { hold = 1.7f, p = new[] {Caps("SWING", 144)} },
            new Block { p = new[]
            {
                Read("This game was made with Unity, Claude, ChatGPT, and ElevenLabs."),
            } },
            new Block { hold = 1.1f, p = new[] {Caps("Creator’s note", 60, .85f)} },
            new Block { p = new[] {Read("This project took me 7 months to finish while working full time and raising kiddos. It was a lifelong dream.")} },
            new Block { p = new[] {Read("It was coded by AI, written by me. Every mechanic had sliders, and I was the one dialing them in. I had a game in my head, and I kept playing it and changing it until it felt the way I imagined. That’s the art in it for me.")} },
            new Block { p = new[] {
                Read("This game was NOT an AI slop one-click generation."),
                Read("It was closer to 25,000 of them.", 0.95f, LineGap, 1f)} },
            new Block { least = 3.9f, p = new[] {
                Read("Thanks for playing SWING."),
                Read("— Alex Rowan", 1f, ParaGap, 0.8f)} },
        };

        /// <summary>
        /// _wordsK scales all text alpha and is driven to 0 by a skip. _holdSeen at -9 keeps the
        /// prompt hidden until a first hold, since OnGUI's "since" then starts well past MusicIn.
        /// </summary>
        private static float _wordsK = 1f;
        private static float _holdSeen = -9f;
        /// <summary>
        /// Scratch row heights for Paint: only the first four pieces of a block are measured and
        /// painted.
        /// </summary>
        private static readonly float[] _h = new float[4];

        /// <summary>Clears the holds so every play session starts from a clean state.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            // Runs at subsystem registration, before any scene loads, so statics left over from an
            // earlier play session are reset. _cursorWas and _lockWas are not cleared here because
            // Roll rewrites them before use.
            _it = null;
            _phase = Phase.Off;
            _done = null;
            _input = null;
            _black = _pt = _bt = _hold = 0;
            _wordsK = 1;
            _holdSeen = -9;
            _block = 0;
            _everMuted = _mutedEar = _tookClock = _hidHud = _tookInput = _cardSeenBlack = _waitCard = _doneRun = _armed = _skipping = false;
            _skipText = _skipKey = null;
        }

        /// <summary>
        /// Rolls the credits from the black, waiting first for a title card that is up. A call
        /// while the roll is already running only takes over the end callback if none is set and
        /// it has not fired yet.
        /// </summary>
        public static void Roll(System.Action onDone)
        {
            if (_phase != Phase.Off)
            {
                // A second caller only gets the end callback if the slot is empty. Once TailBegins
                // has fired, _doneRun is true, so a call made during Tail or Lift is ignored and
                // its callback never runs.
                if (_done == null && !_doneRun)
                {
                    _done = onDone;
                }
                return;
            }

            // The host object is created once and kept across scene loads, so every roll reuses
            // it.
            if (_it == null)
            {
                var go = new GameObject("~SwingCredits");
                Object.DontDestroyOnLoad(go);
                _it = go.AddComponent<SwingCredits>();
            }

            _done = onDone;
            _doneRun = false;
            _phase = Phase.Down;
            _pt = _bt = 0;
            _block = 0;
            _wordsK = 1;
            _skipping = false;
            _armed = false;
            _hold = 0;
            _holdSeen = -9;
            _waitCard = SwingTitleCard.Up;
            _cardSeenBlack = false;
            // Without a title card, the roll starts at full black when SwingFade already has the
            // screen fully dark, which avoids a flash. Otherwise it starts at 0 and darkens during
            // Down.
            _black = !_waitCard && SwingFade.Alpha >= 0.999f ? 1f : 0f;

            // The HUD is hidden only if it was visible, and _hidHud remembers this so Finish only
            // shows what the roll hid.
            if (!SwingHomeScreen.HudSuppressed)
            {
                SwingHomeScreen.HideHud(true);
                _hidHud = true;
            }
            else
            {
                _hidHud = false;
            }

            _input = FindFirstObjectByType<SwingInput>();
            // Input is claimed by opening the settings state. If something already had it open,
            // the roll leaves it alone and will not close it in Finish.
            _tookInput = _input != null && !_input.SettingsOpen;
            if (_tookInput)
            {
                _input.SetSettingsOpen(true);
            }

            // The saved cursor state is restored in Finish only when the roll did not take input.
            _cursorWas = Cursor.visible;
            _lockWas = Cursor.lockState;
            if (_tookInput)
            {
                Cursor.lockState = CursorLockMode.Locked;
            }

            Cursor.visible = false;

            _tookClock = false;
            // The override is set to 0 only offline and only when it is negative, which LetClockGo
            // treats as unset by writing -1 back.
            if (!SwingNet.InRoom && SwingSpiderSense.Override < 0)
            {
                SwingSpiderSense.Override = 0;
                _tookClock = true;
            }

            _mutedEar = false;
            // When waiting on a title card, the music starts in Update once the card clears.
            if (!_waitCard)
            {
                StartMusic();
            }

            _it.enabled = true;
            Debug.Log($"[SWING] credits · rolling{(onDone != null ? " (then the caller's end)" : "")}");
        }

        /// <summary>
        /// Starts the ambient cue and lets it carry through a title card.
        /// </summary>
        private static void StartMusic()
        {
            SwingMusic.CueTakes(Key, MusicIn, MusicCross, false, Takes);
            SwingMusic.CueThroughCard(true, Key);
        }

        private void Awake() => useGUILayout = false;

        private void Update()
        {
            // The component switches itself off when idle, so Update does not run between rolls.
            if (_phase == Phase.Off)
            {
                enabled = false;
                return;
            }

            // The step is clamped to 0.1 s so a long frame cannot jump a whole phase, and it is
            // unscaled so a paused time scale does not freeze the roll.
            var dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _pt += dt;

            HoldWhatItTook();

            if (_waitCard)
            {
                if (SwingTitleCard.Black)
                {
                    _cardSeenBlack = true;
                }

                // The roll keeps waiting while the card is up and is either black or has not yet
                // reached black. Once the card has been black and starts to lift, the wait ends.
                // The audio is muted meanwhile unless the card is already silent.
                if (SwingTitleCard.Up && (SwingTitleCard.Black || !_cardSeenBlack))
                {
                    if (_cardSeenBlack && !SwingTitleCard.Silent)
                    {
                        HoldTheEar();
                    }

                    return;
                }

                _waitCard = false;
                _pt = 0;
                // The handoff is one held frame of black.
                if (_cardSeenBlack)
                {
                    // Taking over at full black hides the card's lift. If the card was never seen
                    // black, _black keeps its start value and Down fades from there.
                    _black = 1f;
                }

                StartMusic();
            }

            // Skips are only read before the words end; Tail and Lift ignore them.
            if (_phase == Phase.Down || _phase == Phase.Words)
            {
                Skipping(dt);
            }

            switch (_phase)
            {
                case Phase.Down:
                    _black = Mathf.MoveTowards(_black, 1f, dt / Down);
                    if (_black >= 1f)
                    {
                        HoldTheEar();
                        // A skip completed during Down jumps straight to Tail, so no words are
                        // shown.
                        if (_skipping)
                        {
                            _phase = Phase.Tail;
                            _pt = 0;
                            TailBegins();
                        }
                        else
                        {
                            _bt += dt;
                            if (_bt >= LeadIn)
                            {
                                _phase = Phase.Words;
                                _bt = 0;
                                _block = 0;
                            }
                        }
                    }

                    break;

                case Phase.Words:
                    _black = 1f;
                    if (_skipping)
                    {
                        // A skip fades the visible block out over SkipOut seconds before Tail
                        // begins.
                        _wordsK = Mathf.MoveTowards(_wordsK, 0f, dt / SkipOut);
                        if (_wordsK <= 0)
                        {
                            _phase = Phase.Tail;
                            _pt = 0;
                            TailBegins();
                        }
                    }
                    else
                    {
                        _bt += dt;
                        // For example, the 1.7 s title block has End = 0.45 + 1.7 = 2.15, so its
                        // Length is 2.15 + 0.35 + 0.12 = 2.62 s.
                        if (_bt >= Length(Blocks[_block]))
                        {
                            _bt = 0;
                            if (++_block >= Blocks.Length)
                            {
                                // The index is clamped so OnGUI's Blocks[_block] stays in range
                                // after the last block ends.
                                _block = Blocks.Length - 1;
                                _wordsK = 0;
                                _phase = Phase.Tail;
                                _pt = 0;
                                TailBegins();
                            }
                        }
                    }
                    break;

                case Phase.Tail:
                    _black = 1f;
                    // Tail holds full black for 1.1 s, or 0.66 s after a skip.
                    if (_pt >= (_skipping ? 0.66f : Tail))
                    {
                        _phase = Phase.Lift;
                        _pt = 0;
                    }
                    break;

                case Phase.Lift:
                    _black = Mathf.MoveTowards(_black, 0f, dt / Lift);
                    // Finish waits until no skip input is held, since it hands input back. Once
                    // Lift has run past 3.8 s, it finishes anyway.
                    if (_black <= 0 && !SkipHeld())
                    {
                        Finish();
                    }
                    else if (_black <= 0 && _pt > 3.8f)
                    {
                        Finish();
                    }
                    break;
            }

            // Below 0.003 the page counts as clear, so SwingFade stops being fed.
            if (_phase != Phase.Off && _black > 0.003f)
            {
                SwingFade.Set(Key, _black, true, false);
            }
        }

        /// <summary>
        /// Keeps hold of what the roll took while it plays: the HUD stays hidden, the settings
        /// glass stays open, the cursor stays hidden and the clock stays held.
        /// </summary>
        private static void HoldWhatItTook()
        {
            // These are re-asserted every frame in case other code undoes them mid-roll.
            if (_hidHud && !SwingHomeScreen.HudSuppressed)
            {
                SwingHomeScreen.HideHud(true);
            }

            if (_tookInput && _input != null && !_input.SettingsOpen)
            {
                _input.SetSettingsOpen(true);
            }

            // From Tail on, the clock and mute are no longer held, because TailBegins released
            // them. From Lift on, the cursor is no longer forced hidden either.
            if (_phase == Phase.Lift)
            {
                return;
            }

            if (Cursor.visible)
            {
                Cursor.visible = false;
            }

            if (_phase == Phase.Tail)
            {
                return;
            }

            if (_tookClock && SwingSpiderSense.Override < 0)
            {
                SwingSpiderSense.Override = 0;
            }

            // Only while the page is dark.
            if (_black >= 1f)
            {
                HoldTheEar();
            }
        }

        private static void HoldTheEar()
        {
            // If audio is already paused, the roll leaves it and does not mark it as its own, so
            // it never unpauses someone else's pause. _everMuted outlives TailBegins for Finish's
            // check.
            if (AudioListener.pause)
            {
                return;
            }

            AudioListener.pause = true;
            _mutedEar = true;
            _everMuted = true;
        }

        /// <summary>
        /// The letters are past: the cue stops, the clock is handed back, our own mute is lifted
        /// and <see cref="_done"/> reaches its caller.
        /// </summary>
        private static void TailBegins()
        {
            SwingMusic.CueOff(Key);
            LetClockGo();
            if (_mutedEar)
            {
                _mutedEar = false;
                // A card credits are folded under keeps its hush: only our own mute is lifted.
                AudioListener.pause = SwingTitleCard.Silent;
            }

            Debug.Log(_skipping ? "[SWING] credits · skipped" : "[SWING] credits · over");
            // The slot is cleared and _doneRun set before invoking, so the callback runs at most
            // once. An exception is logged so the roll still completes.
            var done = _done;
            _done = null;
            _doneRun = true;
            // Fires here, while the page is still black.
            if (done != null)
            {
                try
                {
                    done.Invoke();
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        /// <summary>Hands the clock back if the roll took it.</summary>
        private static void LetClockGo()
        {
            if (!_tookClock)
            {
                return;
            }

            _tookClock = false;
            // The override is reset only if it still holds the roll's 0, so a value set since by
            // other code is kept.
            if (Mathf.Approximately(SwingSpiderSense.Override, 0))
            {
                SwingSpiderSense.Override = -1;
            }
        }

        private static void Finish()
        {
            // Phase goes to Off before the component is disabled, so the OnDisable this triggers
            // returns at once.
            _phase = Phase.Off;
            _black = 0;

            if (_hidHud)
            {
                _hidHud = false;
                SwingHomeScreen.HideHud(false);
            }

            if (_tookInput)
            {
                _tookInput = false;
                // Close the glass only if the rest of the game has nothing open.
                if (_input != null && !SwingSettingsMenu.IsOpen && !SwingSettingsMenu.MapShowing && !SwingPauseMenu.Up)
                {
                    _input.SetSettingsOpen(false);
                }

                // When the roll held input, the cursor is relocked and hidden rather than restored
                // to its saved state.
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
            else
            {
                Cursor.lockState = _lockWas;
                Cursor.visible = _cursorWas;
            }

            // Audio is unpaused only if the roll ever muted it and neither a silent title card nor
            // SwingDirector wants it paused.
            if (_everMuted && AudioListener.pause && !SwingTitleCard.Silent && !SwingDirector.On)
            {
                AudioListener.pause = false;
            }

            _everMuted = false;
            SwingMusic.CueThroughCard(false, Key);
            if (_it != null)
            {
                _it.enabled = false;
            }
        }

        /// <summary>Drops the holds if the roll is torn down from under itself (a scene load).</summary>
        private void OnDisable()
        {
            if (_phase == Phase.Off)
            {
                return;
            }

            // The cue is only still playing before Tail, which stops it.
            if (_phase == Phase.Down || _phase == Phase.Words)
            {
                SwingMusic.CueOff(Key);
            }

            LetClockGo();

            if (_mutedEar)
            {
                _mutedEar = false;
                AudioListener.pause = false;
            }

            // Clearing the callback means a roll torn down early never reports its end.
            _done = null;
            Finish();
        }

        private static bool SkipHeld()
        {
            var kb = Keyboard.current;
            var gp = Gamepad.current;
            // Any one of these keys or buttons counts as the skip input.
            return (kb != null && (kb.escapeKey.isPressed || kb.tKey.isPressed || kb.yKey.isPressed || kb.enterKey.isPressed)) ||
                   (gp != null && (gp.buttonNorth.isPressed || gp.buttonEast.isPressed || gp.startButton.isPressed));
        }

        /// <summary>
        /// A skip needs the key let go once since the roll began, so a press still held from
        /// before cannot skip; then holding it for <see cref="SkipHold"/> seconds skips.
        /// </summary>
        private static void Skipping(float dt)
        {
            if (_skipping)
            {
                return;
            }

            // _armed latches on the first frame with nothing held, so a press carried over from
            // before the roll cannot start a skip.
            var land = SkipHeld();
            if (!land)
            {
                _armed = true;
            }

            if (!_armed)
            {
                land = false;
            }

            if (land)
            {
                _holdSeen = Time.unscaledTime;
            }

            // Holding adds time and letting go drains it twice as fast: holding for 0.6 s and then
            // letting go for 0.2 s leaves 0.2 s.
            _hold = land ? _hold + dt : Mathf.Max(0f, _hold - dt * 2f);
            if (_hold >= SkipHold)
            {
                _skipping = true;
                _hold = 0;
            }
        }

        private static float End(in Block b)
        {
            // A block ends at the latest piece end, but never before least. A positive hold
            // replaces every piece's read time.
            var end = b.least;
            for (var i = 0; i < b.p.Length; i++)
            {
                var hold = b.hold > 0 ? b.hold : ReadBase + b.p[i].text.Length / ReadCps;
                end = Mathf.Max(end, b.p[i].delay + FadeIn + hold);
            }

            return end;
        }

        private static float Length(in Block b) => End(in b) + FadeOut + Between;

        private static float Alpha(in Piece p, float bt, float end)
        {
            // The piece fades in over FadeIn from its delay, fades out over FadeOut after end, and
            // is then smoothed with smoothstep. Halfway through the fade-in, a = 0.5 gives 0.5,
            // and a = 0.25 gives about 0.16.
            var a = Mathf.Clamp01((bt - p.delay) / FadeIn);
            if (bt > end)
            {
                a *= 1f - Mathf.Clamp01((bt - end) / FadeOut);
            }

            return a * a * (3f - 2f * a);
        }

        private void OnGUI()
        {
            if (_phase == Phase.Off)
            {
                return;
            }

            // A lower GUI depth draws on top, so the page covers GUI drawn at higher depths.
            GUI.depth = -2500;
            if (!SwingInk.Painting)
            {
                return;
            }

            var W = Screen.width;
            var H = Screen.height;
            var k = SwingUI.K;

            if (_black > 0.003f)
            {
                SwingInk.Fill(new Rect(0, 0, W, H), new Color(0f, 0f, 0f, _black));
            }

            if (_phase == Phase.Words && _wordsK > 0.003f)
            {
                Paint(Blocks[_block], _bt, _wordsK, W, H, k);
            }

            var since = Time.unscaledTime - _holdSeen;
            if ((_phase == Phase.Down || _phase == Phase.Words) && !_skipping && (since < MusicIn || _hold > 0))
            {
                // The prompt stays fully visible for 2 s after the last held frame, then fades out
                // by 2.5 s.
                var a = 1f - Mathf.Clamp01((since - 2f) / 0.5f);
                var key = SwingPrompt.Key("Y", "ESC");
                // The caption is rebuilt only when the prompt key changes, not every frame.
                if (!string.Equals(key, _skipKey))
                {
                    _skipKey = key;
                    _skipText = "HOLD " + key + " TO SKIP";
                }

                var r = SwingBox.Caption(new Vector2(W - SwingHud.Margin, H - SwingHud.Margin),
                    TextAnchor.LowerRight, _skipText, 27f, SwingUI.White, a, false);
                // The bar under the caption fills in proportion to _hold / SkipHold.
                SwingInk.Fill(new Rect(r.x, r.yMax - 3f * k, r.width * Mathf.Clamp01(_hold / SkipHold), 3f * k), new Color(1, 1, 1, 0.9f * a));
            }
        }

        private static void Paint(in Block b, float bt, float wordsK, float W, float H, float k)
        {
            // The column is the scaled Column, narrowed to fit within the HUD margins plus 60
            // scaled units on each side.
            var col = Mathf.Min(W - 2f * (SwingHud.Margin + 60f * k), Column * k);
            var end = End(b);

            var total = 0f;
            var n = Mathf.Min(b.p.Length, _h.Length);
            for (var i = 0; i < n; i++)
            {
                var p = b.p[i];
                // Caps rows take a fixed 1.15 times their scaled size. Reading rows are measured
                // as wrapped text in the column.
                _h[i] = p.caps ? Mathf.Round(p.size * k * 1.15f) : SwingType.ReadHeight(p.text, p.size, col);
                total += _h[i] + (i > 0 ? p.gap * k : 0);
            }

            // The block, with its gaps, is centred vertically as a whole, and rows are laid out
            // from the top.
            var y = Mathf.Round(H * 0.5f - total * 0.5f);
            var x = Mathf.Round((W - col) * 0.5f);
            for (var i = 0; i < n; i++)
            {
                var p = b.p[i];
                if (i > 0)
                {
                    y += Mathf.Round(p.gap * k);
                }

                var a = Alpha(in p, bt, end) * wordsK * p.ink;
                if (a > 0.003f)
                {
                    var c = new Color(1f, 1f, 1f, a);
                    if (p.caps)
                    {
                        // Caps text is centred across the full screen width, while reading text
                        // stays in the column.
                        SwingType.Caps(new Rect(0f, y, W, _h[i]), p.text, p.size, c, TextAnchor.MiddleCenter);
                    }
                    else
                    {
                        SwingType.Read(new Rect(x, y, col, _h[i]), p.text, p.size, c, TextAnchor.UpperCenter, false, true);
                    }
                }

                y += _h[i];
            }
        }

        private enum Phase { Off, Down, Words, Tail, Lift }

        private struct Block
        {
            public Piece[] p;
            /// <summary>
            /// hold replaces each piece's computed read time when positive, and least sets the
            /// block's earliest end.
            /// </summary>
            public float hold, least;
        }

        private struct Piece
        {
            public string text;
            public bool caps;
            /// <summary>
            /// delay is seconds after the block starts, gap is the space above the piece in
            /// reference units, and ink scales its alpha.
            /// </summary>
            public float size, ink, delay, gap;
        }
    }

    /// <summary>
    /// The list of cut-scenes that can be watched again.
    /// </summary>
    public static class SwingCutscenes
    {
        /// <summary>
        /// The list is public and can be changed directly; Add is the path that skips null entries
        /// and duplicate names.
        /// </summary>
        public static readonly System.Collections.Generic.List<Entry> All = new System.Collections.Generic.List<Entry>(4);

        /// <summary>
        /// Adds an entry to the list, at most one per name: the first one added wins.
        /// </summary>
        public static void Add(Entry e)
        {
            // Names are compared by value, so a later entry with the same name is dropped, not
            // swapped in.
            if (e != null && !All.Exists(x => x.name == e.name))
            {
                All.Add(e);
            }
        }

        public sealed class Entry
        {
            public string name;
            public string where;
            public bool finale;
            /// <summary>Returns why this entry cannot be watched again, or null when it can.</summary>
            public System.Func<string> blocked;
            public System.Action watch;
        }
    }
}
