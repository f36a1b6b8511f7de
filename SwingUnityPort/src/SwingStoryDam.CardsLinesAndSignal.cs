/*
 * Runs the presentation and timing side of the dam chapter: full-screen cards, spoken lines with
 * subtitles, the score, the chamber's light column, the window watchers, and the signal step's own
 * small state machine. Cards are set by ShowCard and ended by StepCards, which calls the card's
 * callback after a timeout or a skip key. Lines queued by Say, SayTo and SayAt wait in _said until
 * StepLines starts them one at a time, and OnGUI draws them through DrawLine and DrawSub. Music
 * only sets a target volume and a rate, and StepScore moves the volume each frame. In the signal
 * step, EnterSignal resets _sig, TickSignal moves it 0→1→2→3, and the EXPOSED card's callback sets
 * 4, which hands over to WayOut.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Random = UnityEngine.Random;

namespace Swing.UnityPort
{
    // THE DAM
    public sealed partial class SwingStoryDam : MonoBehaviour
    {
        #region the road and the chamber

        // What it reads like, kept right clear of the gameplay: a line of small
        // type on a plate at the bottom of the screen.
        internal static void DrawSub(float W, float H, float k, float y, string who, Color whoC, string text, float a)
        {
            // A near-zero alpha or empty text returns before any block is opened, so the
            // Block/EndBlock pair below is only entered together.
            if (a <= 0.002f || string.IsNullOrEmpty(text))
            {
                return;
            }
            const float size = 34f;
            // two lines, if it's wider than the screen would gladly show in one:
            // broken at the space nearest the middle
            string one = text, two = null;
            // Splits only when the text is wider than 78% of the screen, for example wider than
            // 1497.6 at W = 1920.
            if (SwingUI.Width(text, size, false) > W * 0.78f)
            {
                // Searches outward from the middle and checks the left side before the right at
                // each distance. For "ab cd ef", mid is 4 ('d'), no space is found at distance 0,
                // and at distance 1 index 5 is a space, giving "ab cd" and "ef".
                int mid = text.Length / 2;
                int at = -1;
                for (int di = 0; di < mid && at < 0; di++)
                {
                    if (text[mid - di] == ' ')
                    {
                        at = mid - di;
                    }
                    else if (mid + di < text.Length && text[mid + di] == ' ')
                    {
                        at = mid + di;
                    }
                }
                // Any space found lies at index 1 or later, because di stays below mid. Text
                // without a space stays on one line even when it is too wide.
                if (at > 0)
                {
                    one = text.Substring(0, at);
                    // Starts one past the break, so the space itself is dropped.
                    two = text.Substring(at + 1);
                }
            }
            float width = Mathf.Max(Mathf.Max(SwingUI.Width(one, size, false), two != null ? SwingUI.Width(two, size, false) : 0f), 280f * k) + 140f * k;
            // The plate starts 40k above y and is 106k tall for one line or 152k for two.
            Rect leds = new Rect((W * 0.5f) - width * 0.5f, y - 40f * k, width, (two != null ? 152f : 106f) * k);
            // The block id mixes SubTag with the speaker name's hash. If the XOR comes out as 0,
            // SubTag is used instead, and a null speaker also gives SubTag.
            int it = SubTag ^ (who?.GetHashCode() ?? 0);
            // y moves by however far Block shifted the rect, so the plate and all the text below
            // follow it.
            y += SwingHud.Block(leds, it == 0 ? SubTag : it).y - leds.y;
            SwingUI.Plate(new Rect(leds.x, y - 40f * k, width, leds.height), 0.74f * a);
            if (!string.IsNullOrEmpty(who))
            {
                // The speaker's name sits in a 30k row just above the first line, tinted with the
                // caller's colour and the fade alpha.
                SwingUI.Text(new Rect(0f, y - 35f * k, W, 30f * k), who, 22f, new Color(whoC.r, whoC.g, whoC.b, a), TextAnchor.MiddleCenter, true);
            }
            Color line = new Color(SwingUI.Ink.r, SwingUI.Ink.g, SwingUI.Ink.b, a);
            SwingUI.Text(new Rect(0f, y, W, 48f * k), one, size, line, TextAnchor.MiddleCenter, false);
            if (two != null)
            {
                // The second line sits 46k below the first.
                SwingUI.Text(new Rect(0f, y + 46f * k, W, 48f * k), two, size, line, TextAnchor.MiddleCenter, false);
            }
            // Closes the block opened above; every call that gets past the first check reaches it.
            SwingHud.EndBlock();
        }

        #region the chapter's words, and the way out of them

        #region cards

        // A card holds the screen and the world still; a key, or the clock, goes
        // on, and the card says which one.

        private void ShowCard(string head, Color headC, string[] lines, Color[] lineC, string foot, Color footC, float len, string sting, Action done)
        {
            // Times the card on unscaled time, so time scale does not change how long it lasts.
            // Replacing an existing card drops that card's done callback without calling it.
            _card = new Card { head = head, headC = headC, lines = lines, lineC = lineC, foot = foot, footC = footC, at = Time.unscaledTime, len = len, done = done, sting = sting };
            SwingWheelLesson.Stop();
            if (!string.IsNullOrEmpty(sting))
            {
                SwingSfx.Ui(sting);
            }
            // the sense shouldn't yell over a card
            SwingSpiderSense.Override = 0.12f;
            // Marks that this card set the sense override, so StepCards resets it to -1 only in
            // that case.
            _timeTaken = true;
            // The log reads like "card: EXPOSED · line · line".
            Log("card: " + head + (lines != null && lines.Length != 0 ? " · " + string.Join(" · ", lines) : ""));
        }

        private void StepCards()
        {
            if (_card == null)
            {
                return;
            }
            // throw the signal straight out of a climb
            if (_step == Signal && _motor != null && _motor.Climbing && _input != null)
            {
                // Each frame a card is up during the signal step while the player climbs, a 0.25
                // jump-kick hold is applied.
                _input.HoldJumpKick(0.25f);
            }
            float t = Time.unscaledTime - _card.at;
            // A skip press counts only after 1.6 s, so a press in the card's first moments cannot
            // dismiss it.
            bool skip = t > 1.6f && SkipPressed();
            // The card stays until its length runs out or a skip lands.
            if (t < _card.len && !skip)
            {
                return;
            }
            // The callback is taken and _card cleared before it runs, so done can open a new card
            // without that card being wiped here.
            System.Action go = _card.done;
            _card = null;
            if (_timeTaken)
            {
                SwingSpiderSense.Override = -1f;
                _timeTaken = false;
            }
            // a key pressed to get past a card mustn't also jump
            if (skip && _input != null)
            {
                // Only a skipped card drops the pending jump; a card that times out leaves input
                // alone.
                _input.DropPendingJump();
            }
            go?.Invoke();
        }

        /// <summary>
        /// Uses wasPressedThisFrame, so a held key counts only on the frame it goes down. With no
        /// keyboard and no pad this returns false.
        /// </summary>
        private static bool SkipPressed()
        {
            // Return, space, T or Y on the keyboard; south or north on a pad
            Keyboard kb = Keyboard.current;
            Gamepad gp = Gamepad.current;
            if (kb != null
                && (kb.enterKey.wasPressedThisFrame
                    || kb.spaceKey.wasPressedThisFrame || kb.tKey.wasPressedThisFrame
                    || kb.yKey.wasPressedThisFrame))
            {
                return true;
            }
            return gp != null && (gp.buttonSouth.wasPressedThisFrame || gp.buttonNorth.wasPressedThisFrame);
        }
        #endregion
        #region the way it looks

        private static string WheelKey => SwingPrompt.Key("LB", "TAB");

        private void DrawCard(float W, float H, float k)
        {
            Card c = _card;
            float t = Time.unscaledTime - c.at;
            // The fade-in argument ramps over the first 0.35 s. The fade-out argument runs from 0
            // at len − 0.45 to 1 at len, the same moment StepCards closes the card.
            float up = Smooth(t / 0.35f) * (1f - Smooth((t - c.len + 0.45f) / 0.45f));
            if (up <= 0.002f)
            {
                return;
            }
            SwingUI.Fill(new Rect(0f, 0f, W, H), new Color(0f, 0f, 0f, 0.84f * up));
            // Heads longer than 12 characters use size 70 instead of 120, so "EXPOSED" gets 120.
            float big = c.head.Length > 12 ? 70f : 120f;
            float y = H * 0.30f;
            // the big word, on its own
            SwingUI.Text(new Rect(0f, y, W, big * 1.2f * k), c.head, big, new Color(c.headC.r, c.headC.g, c.headC.b, up), TextAnchor.MiddleCenter, true);
            // Moves down past the head's row by 1.25 heights, scaled by k.
            y += big * 1.25f * k;
            // its little rule
            float ru = Mathf.Min(W * 0.5f, 760f * k);
            SwingUI.Fill(new Rect((W * 0.5f) - ru * 0.5f, y, ru, 3f * k), new Color(c.headC.r, c.headC.g, c.headC.b, 0.85f * up));
            y += 22f * k;
            // the lines, one at a time
            if (c.lines != null)
            {
                for (int i = 0; i < c.lines.Length; i++)
                {
                    // Line i starts fading in at 0.35 + 0.45·i s, so the third line (i = 2) starts
                    // at 1.25 s. Every line also follows the card's overall fade.
                    float j = up * Smooth((t - 0.35f - i * 0.45f) / 0.35f);
                    // A missing or too-short colour array falls back to Ink for the lines it does
                    // not cover.
                    Color col = c.lineC != null && i < c.lineC.Length ? c.lineC[i] : SwingUI.Ink;
                    SwingUI.Text(new Rect(0f, y, W, 44f * k), c.lines[i], 28f, new Color(col.r, col.g, col.b, j), TextAnchor.MiddleCenter, true);
                    y += 48f * k;
                }
            }
            // and the foot, pulsing
            if (!string.IsNullOrEmpty(c.foot))
            {
                // The foot starts after the last line, at 0.6 + 0.45 per line (1.95 s with three
                // lines). It then pulses between 0.5 and 1 of its alpha.
                float f = up * Smooth((t - 0.6f - (c.lines != null ? c.lines.Length : 0) * 0.45f) / 0.4f) * (0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 5f));
                y += 26f * k;
                SwingUI.Text(new Rect(0f, y, W, 40f * k), c.foot, 28f, new Color(c.footC.r, c.footC.g, c.footC.b, f), TextAnchor.MiddleCenter, true);
            }
        }
        #endregion
        #region the mouths of people in the world

        private void Say(float delay, SwingActor who, string clip, string name, string text, Color c)
        {
            // The delay is counted on scaled Time.time, but once a line is on screen its timing
            // uses unscaled time.
            _said.Add(new Said { at = Time.time + delay, who = who, clip = clip, name = name, text = text, c = c });
        }

        private void SayTo(float delay, SwingActor to, string name, string text, Color c)
        {
            // Has no clip or speaker, so it shows as text only. It is dropped if its listener is
            // destroyed or down before it plays.
            _said.Add(new Said { at = Time.time + delay, to = to, name = name, text = text, c = c });
        }

        // A line with nobody's head to come from, out of a plain place in the world
        // (a window, say). Unowned, so it won't cut itself off if somebody dies.
        private void SayAt(float delay, Func<Vector3> from, string clip, string name, string text, Color c)
        {
            // Keeps the position function, not a position, so the voice can follow a moving place
            // while it plays.
            _said.Add(new Said { at = Time.time + delay, from = from, clip = clip, name = name, text = text, c = c });
        }

        /// <summary>
        /// Busy while the voice source plays or while the current text is within its length,
        /// whichever lasts longer.
        /// </summary>
        private bool LineBusy => (_mouth != null && _mouth.isPlaying) || (_lineText != null && Time.unscaledTime - _lineAt < _lineLen);

        // The clip's own length if there is one, else a guess from the words.
        private static float LineLength(string clip, string text)
        {
            AudioClip c = clip != null ? Resources.Load<AudioClip>("VO/" + clip) : null;
            // Without a clip, the length is 0.35 s plus 0.055 s per character, clamped to 1.2–3.5
            // s. 40 characters give 2.55 s; 10 characters give 0.9, raised to 1.2.
            return c != null ? c.length : Mathf.Clamp(0.35f + text.Length * 0.055f, 1.2f, 3.5f);
        }

        private void StepLines()
        {
            for (int i = 0; i < _said.Count; i++)
            {
                Said s = _said[i];
                // ReferenceEquals tells whether a listener was given at all, while == null is also
                // true for a destroyed Unity object. So a line with a listener that has since gone
                // is dropped, and a line with no listener is not.
                if ((s.who != null && s.who.Down) || (!ReferenceEquals(s.to, null) && (s.to == null || s.to.Down)))
                {
                    _said.RemoveAt(i);
                    i--;
                    continue;
                }
                // A line that is not due yet is skipped, not waited on, so a later entry with a
                // shorter delay can play first.
                if (Time.time < s.at)
                {
                    continue;
                }
                // Once a line is on, the pass stops. Starting a line makes LineBusy true, so at
                // most one line starts per call.
                if (LineBusy)
                {
                    break;
                }
                // Decrementing i keeps the loop on the next entry after the removal.
                _said.RemoveAt(i);
                i--;
                AudioClip c = s.clip != null ? Resources.Load<AudioClip>("VO/" + s.clip) : null;
                // Only a line with a clip and a speaker or a place gets voice; SayTo lines and
                // lines without a found clip show as text only.
                if (c != null && (s.who != null || s.from != null))
                {
                    // The voice source is made once, on first use, under Set. It is half-spatial
                    // with a linear falloff from 8 to 90.
                    if (_mouth == null)
                    {
                        _mouth = new GameObject("Dam mission voice").AddComponent<AudioSource>();
                        _mouth.priority = 0;
                        _mouth.transform.SetParent(Set, false);
                        _mouth.spatialBlend = 0.35f;
                        _mouth.spread = 110f;
                        _mouth.dopplerLevel = 0f;
                        _mouth.rolloffMode = AudioRolloffMode.Linear;
                        _mouth.minDistance = 8f;
                        _mouth.maxDistance = 90f;
                        _mouth.playOnAwake = false;
                    }
                    _lineSpeaker = s.who;
                    _lineFrom = s.from;
                    _mouth.transform.position = s.who != null ? s.who.Head : s.from();
                    Speak(_mouth, c, 0.25f, 1f, 0f);
                }
                _lineWho = s.name;
                _lineText = s.text;
                _lineC = s.c;
                _lineAt = Time.unscaledTime;
                // The on-screen length is the clip's length, or the character-based estimate when
                // there is no clip.
                _lineLen = c != null ? c.length : LineLength(null, s.text);
                // somebody else speaking cuts him off
                _saying = s.who;
                _sayingAt = _lineAt;
                // Logs the speaker, or "?", with the text, and notes when a named clip was not
                // found.
                Log((s.name ?? "?") + ": \"" + s.text + "\"" + (s.clip != null && c == null ? " (no VO/" + s.clip + " yet)" : ""));
            }
            // the line goes with the man
            if (_saying != null && _saying.Down && _lineAt == _sayingAt)
            {
                if (_mouth != null && _mouth.isPlaying)
                {
                    _mouth.Stop();
                }
                _lineText = null;
                _saying = null;
            }
            // While the voice plays, it follows the speaker's head each frame, or else the
            // position function.
            if (_mouth != null && _mouth.isPlaying)
            {
                if (_lineSpeaker != null)
                {
                    _mouth.transform.position = _lineSpeaker.Head;
                }
                else if (_lineFrom != null)
                {
                    _mouth.transform.position = _lineFrom();
                }
            }
        }

        // A line with {who}: on a plain black plate at the bottom, white type, the
        // speaker's own name in front of it in their colour.
        private void DrawLine(float W, float H, float k, float y)
        {
            if (_lineText == null)
            {
                return;
            }
            float t = Time.unscaledTime - _lineAt;
            // Lines draw for 0.9 s past their length.
            if (t > _lineLen + 0.9f)
            {
                return;
            }
            // Fades in over 0.15 s; fade-out starts at len + 0.4 and lasts 0.5 s, ending at the
            // same len + 0.9 cutoff.
            float up = Smooth(t / 0.15f) * (1f - Smooth((t - _lineLen - 0.4f) / 0.5f));
            DrawSub(W, H, k, y, _lineWho, _lineC, _lineText, up);
        }

        // A direct route into the subtitle from outside the chapter.
        internal static void Sub(string who, string text, Color c, float len)
        {
            // Does nothing when no dam chapter instance is set in _it.
            SwingStoryDam s = _it;
            if (s == null)
            {
                return;
            }
            // Writes the subtitle fields directly, skipping the queue and the busy check. The
            // resulting line blocks queued lines through LineBusy for len seconds of unscaled
            // time.
            s._lineWho = who;
            s._lineText = text;
            s._lineC = c;
            s._lineAt = Time.unscaledTime;
            s._lineLen = len;
        }

        internal static void SubOff()
        {
            if (_it != null)
            {
                // Clears only the text; any voice already playing goes on.
                _it._lineText = null;
            }
        }
        #endregion
        #region the prompts
        /// <summary>
        /// Uses the same window as DrawLine, so it is true exactly while a line is drawn.
        /// </summary>
        private bool LineUp => _lineText != null && Time.unscaledTime - _lineAt <= _lineLen + 0.9f;

        /// <summary>
        /// False while the ability wheel is open or a cutscene plays, even if a card is set.
        /// </summary>
        internal static bool CardUp => _it != null && _it._card != null && !SwingAbilityWheel.Open && !SwingCutscene.Playing;
        #endregion
        #endregion

        #region the people in the chapter, and the colours

        private static void WarmLooks()
        {
            // Warms each look the chapter dresses people in ahead of use: the crew, outfit 48,
            // outfit 47, and the player's own skin on outfit 44. Any failure is logged through
            // Oops, and the chapter goes on.
            try
            {
                SwingCharacterSkin.Warm(CrewLook());
                SwingCharacterSkinData green = SwingCharacterSkin.Default();
                green.outfitPreset = 48;
                green.skinColor = "#B07A55";
                green.clothingColor = "";
                green.parts.Clear();
                SwingCharacterSkin.Warm(green);
                SwingCharacterSkinData black = SwingCharacterSkin.Default();
                black.outfitPreset = 47;
                black.skinColor = "#3A3B42";
                black.clothingColor = "";
                black.parts.Clear();
                SwingCharacterSkin.Warm(black);
                SwingCharacterSkinData player = SwingCharacterSkin.Load().Clone();
                player.outfitPreset = 44;
                player.clothingColor = "";
                SwingCharacterSkin.Warm(player);
            }
            catch (Exception e)
            {
                Oops("painting the chapter's people ahead", e);
            }
        }

        // One of the crew: dark skin tone, black gear.
        private SwingActor Crewman(string name, Vector3 feet, float yaw)
        {
            SwingCharacterSkinData skin = SwingCharacterSkin.Default();
            skin.outfitPreset = 46;
            skin.skinColor = "#2C2D33";
            skin.clothingColor = "";
            skin.parts.Clear();
            // created on no parent, then kept in the set with its world place
            SwingActor a = SwingActor.Create(name, skin, feet, yaw, null);
            a.transform.SetParent(Set, true);
            a.keepHeight = true;
            a.stepSound = "boot_step";
            a.gear = true;
            a.LookSpeed(0.14f, 0.45f);
            return a;
        }

        // THE SCORE
        private void Music(string name, float level, float seconds)
        {
            // Converts the trim from decibels to a gain; a TrimDb of −6 gives about 0.501.
            float trim = Mathf.Pow(10f, SwingMusic.TrimDb / 20f);
            // A new cue is only started when the name changes; repeating the same name only
            // retargets level and rate.
            if (name != _scoreName)
            {
                if (_score != null)
                {
                    // the old cue dies down on its own, the new one comes up with the trim
                    if (_scoreOut != null)
                    {
                        // Only one cue fades out at a time; a cue still fading is cut at once when
                        // another change arrives.
                        Destroy(_scoreOut.gameObject);
                    }
                    _scoreOut = _score;
                    // The fade-out finishes in about seconds (at least 0.1); from volume 0.6 over
                    // 3 s that is 0.2 per second.
                    _scoreOutRate = _scoreOut.volume / Mathf.Max(0.1f, seconds);
                    _score = null;
                }
                _scoreName = name;
                // A null name fades the old cue and starts nothing.
                if (name != null)
                {
                    AudioClip c = Resources.Load<AudioClip>("Music/" + name);
                    if (c == null)
                    {
                        Log("no Music/" + name + " yet");
                        // The name is reset, so a later call with the same name tries the load
                        // again.
                        _scoreName = null;
                        return;
                    }
                    _score = new GameObject("Score · " + name).AddComponent<AudioSource>();
                    _score.priority = 16;
                    _score.transform.SetParent(Set, false);
                    _score.spatialBlend = 0f;
                    _score.loop = true;
                    _score.clip = c;
                    // The cue starts silent; the target and rate set below bring it up.
                    _score.volume = 0f;
                    _score.ignoreListenerPause = false;
                    _score.Play();
                }
            }
            if (_score == null)
            {
                return;
            }
            // The target is level times trim, clamped to 0–1.
            _scoreTo = Mathf.Clamp01(level * trim);
            // The rate reaches the target in seconds (at least 0.05). Going from 0 to 0.5 over 2 s
            // gives 0.25 per second.
            _scoreRate = Mathf.Abs(_scoreTo - _score.volume) / Mathf.Max(0.05f, seconds);
        }

        private void StepScore()
        {
            // Fades run on unscaled time, so time scale does not slow them.
            float dt = Time.unscaledDeltaTime;
            if (_score != null)
            {
                _score.volume = Mathf.MoveTowards(_score.volume, _scoreTo, _scoreRate * dt);
            }
            if (_scoreOut != null)
            {
                // The fade-out speed never drops below 0.05 per second, so the old cue always ends
                // and is destroyed.
                _scoreOut.volume = Mathf.MoveTowards(_scoreOut.volume, 0f, Mathf.Max(0.05f, _scoreOutRate) * dt);
                if (_scoreOut.volume <= 0.001f)
                {
                    Destroy(_scoreOut.gameObject);
                    _scoreOut = null;
                }
            }
        }
        #endregion

        #region the light column, and the end

        private void SetColumn(bool on)
        {
            // Turning off destroys the column with its core, glow and light, and zeroes the
            // strength.
            if (!on)
            {
                if (_column != null)
                {
                    Destroy(_column.gameObject);
                }
                _column = null;
                _columnLight = null;
                _columnK = 0f;
                return;
            }
            // Turning on does nothing if a column already exists or the dam isn't built.
            if (_column != null || !SwingDam.Built)
            {
                return;
            }
            Vector3 top = SwingDam.LightTop, bot = SwingDam.LightBottom;
            // nomerge: the combine mustn't bake the column in
            _column = new GameObject("Light column~nomerge").transform;
            _column.SetParent(Set, false);
            _column.position = (top + bot) * 0.5f;
            Shader em = Shader.Find("Swing/Emissive");
            // Falls back to the Standard shader when Swing/Emissive is not found.
            _columnMat = em != null ? new Material(em) { name = "DamColumn" } : new Material(Shader.Find("Standard"));
            // A colour scaled by 2.2 gives values over 1, for a bright emissive look.
            _columnMat.SetColor("_Color", new Color(0.55f, 0.85f, 1f) * 2.2f);
            // a core, and a wider glow kept hidden
            for (int i = 0; i < 2; i++)
            {
                // Both cylinders share one material, so the flicker in StepColumn changes both.
                Transform p = SwingPrimitives.Create(_column, i == 0 ? "Column core" : "Column glow",
                    PrimitiveType.Cylinder, _columnMat);
                float r = i == 0 ? 0.45f : 1.1f;
                // Unity's cylinder is 2 units tall at scale 1, so half the height spans bottom to
                // top; a 30-unit gap gives a Y scale of 15. X and Z scale are the diameter: 0.9
                // for the core, 2.2 for the glow.
                p.localScale = new Vector3(r * 2f, (top.y - bot.y) * 0.5f, r * 2f);
                Renderer rd = p.GetComponent<Renderer>();
                rd.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rd.receiveShadows = false;
                if (i == 1)
                {
                    // The glow cylinder exists but is not rendered.
                    rd.enabled = false;
                }
            }
            GameObject lo = new GameObject("Column light");
            lo.transform.SetParent(_column, false);
            // Placed in world space, 4 units above the column's bottom.
            lo.transform.position = bot + Vector3.up * 4f;
            _columnLight = lo.AddComponent<Light>();
            _columnLight.type = LightType.Point;
            _columnLight.range = 22f;
            _columnLight.intensity = 2.6f;
            _columnLight.color = new Color(0.6f, 0.85f, 1f);
            _columnLight.shadows = LightShadows.None;
            _columnK = 1f;
        }

        private void StepColumn()
        {
            if (_column == null)
            {
                return;
            }
            // Perlin noise of about 0–1 keeps the flicker at about 85–100% of full strength.
            float flicker = 0.85f + 0.15f * Mathf.PerlinNoise(Time.time * 7f, 0.3f);
            if (_columnMat != null)
            {
                _columnMat.SetColor("_Color", new Color(0.55f, 0.85f, 1f) * (2.2f * flicker * _columnK));
            }
            if (_columnLight != null)
            {
                _columnLight.intensity = 2.6f * flicker * _columnK;
            }
            // The hum sits at the column's bottom and scales with the column's strength.
            SwingSfx.LoopAt("core_hum", 0.7f * _columnK, SwingDam.LightBottom, 10f, 1f, 3f);
        }
        #endregion
        #region the chapter's words, and the way out of them

        private void OnGUI()
        {
            // Draws only on Repaint, so layout and input passes do not draw twice.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            float W = Screen.width, H = Screen.height;
            float k = SwingUI.K;
            // in a cutscene only the line is drawn, low on the screen
            if (SwingCutscene.Playing)
            {
                // During cutscenes only the subtitle shows, at 190k above the bottom, and not
                // under the pause or settings menus.
                if (!LineUp || SwingPauseMenu.Showing || SwingSettingsMenu.IsOpen)
                {
                    return;
                }
                // A negative depth draws this GUI over GUI with a higher depth.
                GUI.depth = -45;
                DrawLine(W, H, k, H - 190f * k);
                return;
            }
            if (_step == 0)
            {
                return;
            }
            // a chapter title holds the screen, unless a card is up
            if (SwingHomeScreen.HudSuppressed && _card == null)
            {
                return;
            }
            // a real pause holds the screen
            if (SwingPauseMenu.Showing || SwingSettingsMenu.IsOpen || SwingCharacterEditor.Active)
            {
                return;
            }
            GUI.depth = -45;
            if (_card != null)
            {
                // While the wheel is open the card is not drawn, but it still blocks the line and
                // prompts.
                if (!SwingAbilityWheel.Open)
                {
                    DrawCard(W, H, k);
                }
                return;
            }
            // Outside cutscenes, lines sit at two-thirds of the screen height.
            DrawLine(W, H, k, H * 0.66f);
            DrawBark(W, H, k);
            // An exception here skips the rest of these prompts for the frame, but DrawExtras
            // still runs.
            try
            {
                DrawGive(W, H, k);
                DrawRooms(W, H, k);
                DrawYard(W, H, k);
            }
            catch (Exception e)
            {
                Oops("the way out's prompts on the screen", e);
            }
            // the rest, stacked after.
            DrawExtras(W, H, k);
        }
        #endregion
        #region the timed setting

        #region the signal

        private void EnterSignal()
        {
            // Starts the sub-state at 0 and clears the glance flag.
            _sig = 0;
            _sigAt = Time.time;
            _glanced = false;
            CaseRules();
            CueBegin();
            WindowMen();
            // the dam's clock opens running
            if (SwingDam.Built && SwingDam.Countdown < 0f)
            {
                SwingDam.SetCountdown(45f, true);
            }
            SwingCase c = SwingCase.It;
            // && binds tighter than ||, so staging happens if the case is missing, stowed, or both
            // more than 25 from the core door and more than 15 from the chamber. A case 30 from
            // the door but 12 from the chamber just gets the door opened.
            if (c == null || c.Stowed || Flat(c.Feet - SwingDam.CoreDoor) > 25f && Flat(c.Feet - SwingDam.ChamberCentre) > 15f)
            {
                StageAtChamberDoor();
                return;
            }
            // the case is near already: just open the door
            SwingDam.OpenChamberDoor();
        }

        /// <summary>
        /// Returns the step to be on next: Signal until sub-state 4, then WayOut. Sub-state 3 has
        /// no case of its own and waits on the EXPOSED card, whose callback sets 4.
        /// </summary>
        private int TickSignal(Vector3 me)
        {
            SwingCase c = SwingCase.It;
            switch (_sig)
            {
                case 0:
                    // Keeps the door open each tick until the case is in.
                    SwingDam.OpenChamberDoor();
                    // Needs the unstowed case within 11.8 and the player within 13.4 of the
                    // chamber centre, both measured flat.
                    if (c != null && !c.Stowed && Flat(c.Feet - SwingDam.ChamberCentre) < 11.8f
                        && Flat(me - SwingDam.ChamberCentre) < 13.4f)
                    {
                        _sig = 1;
                        _sigAt = Time.time;
                        SwingDam.CloseChamberDoor();
                        CueToTop();
                        Log("the case is in the chamber: the door shuts behind him");
                    }
                    break;
                case 1:
                    // Waits 0.35 s and for any cutscene started by CueToTop to end.
                    if (!SwingCutscene.Playing && Time.time - _sigAt > 0.35f)
                    {
                        CueEnd(0.3f);
                        StrikeWindow();
                        // When the signal plays, the guards stand down and the checker is removed.
                        // When it can't play, the after-signal state and alarm are set and the
                        // sub-state goes straight to 3.
                        if (SwingStoryDamSignal.Play(false))
                        {
                            _sig = 2;
                            StandGuardsDown();
                            // the checker's part is over
                            if (_checker != null)
                            {
                                Destroy(_checker.gameObject);
                                _checker = null;
                            }
                            Log("THE SIGNAL");
                        }
                        else
                        {
                            Log("THE SIGNAL couldn't play: straight to after it");
                            CaseAfterSignal();
                            if (SwingDam.Built)
                            {
                                SwingDam.SetAlarm(true);
                            }
                            _sig = 3;
                            Exposed();
                        }
                    }
                    break;
                case 2:
                    // Waits for the signal to finish before moving to 3.
                    if (!SwingStoryDamSignal.Playing)
                    {
                        _sig = 3;
                        Exposed();
                    }
                    break;
                // and the way out waits for the card to be lifted
                case 4:
                    return WayOut;
            }
            return Signal;
        }

        // A card and the ability; the card's own key lifts it and the way out
        // begins.
        private void Exposed()
        {
            // The alarm sits at 0.45 while the card is up and drops to 0.3 when it lifts.
            SwingDam.AlarmLevel = 0.45f;
            Color swing = SwingAbilityWheel.ColourOf("SWING");
            // Remembers the selection from before SWING is forced, so the grant screen can be
            // given it.
            string had = SwingAbilityWheel.SelectedName;
            try
            {
                SwingAbilityWheel.StoryGive("SWING");
                // Stores 1 under the fights key and saves it at once.
                PlayerPrefs.SetInt(FightsKey, 1);
                PlayerPrefs.Save();
                SwingAbilityWheel.Reselect("SWING");
                SwingWheelLesson.Stop();
                ForgetDone();
                SetColumn(false);
                StageWayOut(true);
            }
            catch (Exception e)
            {
                Oops("the hand-off under the EXPOSED card", e);
            }
            // A 4.5 s card with the exposed_hit sting; its third line takes the SWING colour. Its
            // callback sets _sig to 4, so the next TickSignal returns WayOut, and then shows the
            // grant.
            ShowCard("EXPOSED", swing, new[] { "THE SIGNAL  ·  10,000× A LETHAL DOSE", "YOUR DNA HAS BEEN REWRITTEN", "YOU CAN NOW SWING ON LINES  ·  AND CRAWL ON WALLS" },
                new[] { SwingUI.Ink, SwingUI.Ink, swing }, null, swing, 4.5f, "exposed_hit", () =>
                {
                    SwingDam.AlarmLevel = 0.3f;
                    _sig = 4;
                    SwingPowerGrant.Grant("SWING", "YOUR DNA IS CHANGING", null, had);
                });
            WayLog("EXPOSED · SWING given and in hand, the fighting on");
        }

        private string LineSignal(Vector3 me)
        {
            if (_sig == 0)
            {
                // Gives a prompt only in sub-state 0; it changes with whether the case is held.
                return SwingCase.Held ? "PUSH THE CASE INTO THE CHAMBER" : "GRAB THE CASE";
            }
            return null;
        }

        // The case, while it's loose; the core, otherwise.
        private bool WhereSignal(Vector3 me, out Vector3 at, out Vector3 floor, out string label, out bool column)
        {
            at = floor = Vector3.zero;
            label = null;
            column = false;
            // No marker after sub-state 1 or before the dam is built.
            if (_sig > 1 || !SwingDam.Built)
            {
                return false;
            }
            SwingCase c = SwingCase.It;
            // Marks the case when it is neither held nor gliding; otherwise marks the core above
            // the jewel.
            if (c != null && !SwingCase.Held && !c.Gliding)
            {
                at = c.Middle + Vector3.up * 1.2f;
                floor = c.Feet;
                label = "THE CASE";
                return true;
            }
            at = SwingDam.JewelCentre + Vector3.up * 1.5f;
            floor = SwingDam.ChamberCentre;
            label = "THE CORE";
            return true;
        }
        #endregion
        #region the blue man at the window

        // The light column's axis on the ground.
        private Vector3 Axis => SwingDam.Built ? new Vector3(SwingDam.LightTop.x, 0f, SwingDam.LightTop.z) : Vector3.zero;

        #endregion

        #region the window

        private void WindowMen()
        {
            // Builds only once; StrikeWindow clears _winBlue so the group can be built again.
            if (_winBlue != null || !SwingDam.Built)
            {
                return;
            }
            List<SwingDam.Spot> posts = SwingDam.WindowPosts;
            if (posts.Count == 0)
            {
                return;
            }
            // his own point at the window, the middle one
            int at = Mathf.Min(posts.Count - 1, posts.Count / 2);
            Vector3 toRoom = Flatten(SwingDam.ControlRoomWindowNormal);
            // A near-zero window normal gives no offset toward the room.
            toRoom = toRoom.sqrMagnitude > 0.01f ? toRoom.normalized : Vector3.zero;
            // The look target follows the case while it exists, else the chamber centre.
            Func<Vector3> aim = () => SwingCase.It != null ? SwingCase.It.Middle : SwingDam.ChamberCentre;
            // HIS colours
            SwingCharacterSkinData look = SwingCharacterSkin.Default();
            look.outfitPreset = 48;
            look.skinColor = "#B07A55";
            look.clothingColor = "";
            look.parts.Clear();
            SwingDam.Spot w = posts[at];
            Vector3 feet = Vector3.up * 0.5f;
            // He stands 0.3 toward the room and 0.5 up from his post, and cannot be shot.
            _winBlue = SwingActor.Create("The blue man (the window)", look, w.at + toRoom * 0.3f + feet, w.yaw, null);
            _winBlue.transform.SetParent(Set, true);
            _winBlue.keepHeight = true;
            _winBlue.shotproof = true;
            _winBlue.LookSpeed(0.6f, 1.2f);
            _winBlue.LookAt(aim, 0f, 200f);
            // two of his own men along, either side, watching the same things
            foreach (int side in new[] { -1, 1 })
            {
                // The men stand at the posts either side of his when they exist; with two posts
                // only the left one is filled.
                int mine = at + side;
                if (mine >= 0 && mine < posts.Count)
                {
                    SwingActor s = Crewman("Window man (dam)", posts[mine].at + feet, posts[mine].yaw);
                    s.shotproof = true;
                    s.LookAt(aim, 0f, 200f);
                    _winMen.Add(s);
                }
            }
            // and a light on his face, from the room side
            GameObject lp = new GameObject("Window fill (dam)");
            lp.transform.SetParent(Set, false);
            _winFill = lp.AddComponent<Light>();
            _winFill.type = LightType.Spot;
            _winFill.color = new Color(0.62f, 0.78f, 1f);
            _winFill.intensity = 1.8f;
            _winFill.range = 7f;
            _winFill.spotAngle = 50f;
            _winFill.shadows = LightShadows.None;
            // The fill light sits 1.4 into the room and 0.9 up, aimed at 1.55 above his standing
            // point.
            lp.transform.position = w.at + toRoom * 1.4f + Vector3.up * 0.9f + feet;
            lp.transform.rotation = Quaternion.LookRotation(w.at + feet + Vector3.up * 1.55f - lp.transform.position);
            Log("the man himself at the control room's window with two of his, watching the door (" + _winBlue.Feet.ToString("0.0") + ")");
        }

        private void StrikeWindow()
        {
            if (_winBlue != null)
            {
                // Destroys the blue man, his men and the fill light, then clears all three
                // references.
                Destroy(_winBlue.gameObject);
            }
            foreach (SwingActor s in _winMen)
            {
                if (s != null)
                {
                    Destroy(s.gameObject);
                }
            }
            if (_winFill != null)
            {
                Destroy(_winFill.gameObject);
            }
            _winBlue = null;
            _winMen.Clear();
            _winFill = null;
        }
        #endregion
        #endregion

        #region the hall, and the gallery that goes off it

        private void FixedUpdate()
        {
            // Runs the crossing and hall physics work on the fixed step, before the hall.
            FixedCrossing();
            FixedHall();
        }

        // The column's light flickers for as long as the signal step runs.
        private void UpdateChamber()
        {
            // The column flickers and hums only while the chapter is on the signal step.
            if (_step == Signal)
            {
                StepColumn();
            }
        }
        #endregion
        #endregion
    }
}
