/*
 * The opening runs as a small state machine on a hidden component that is created on first use and
 * survives scene loads. Play, Watch and Flip record what should follow and enter a beat; Update
 * advances the beat on unscaled time; OnGUI paints the beats that need screen art. The film or
 * sketch leads to the side choice only when _choose is set. The pick goes to PlayerPrefs, then the
 * stored callback runs once.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    /// <summary>
    /// The story's opening: the film at his window (or, with no film, the sketch on the dark), then
    /// the choice of side, hero or villain, kept as the story's path. Also plays the scene of crossing
    /// sides later on, and finds the sofa that faces a screen for the flat's scenes.
    /// </summary>
    public sealed class SwingStoryOpening : MonoBehaviour
    {
        const string PathKey = "swing.story.path";
        const float FilmSeconds = 40f, SketchSeconds = 6f, FlipSeconds = 4.5f;
        static readonly string[] Sketch = { "A STORM OVER THE CITY.", "A WINDOW. A MAN WHO CAN'T SLEEP.", "WHAT HE DOES NEXT IS UP TO YOU." };

        enum Beat { Off, Film, Sketch, Choice, Flip }

        static SwingStoryOpening _it;
        Beat _beat;
        float _t;
        bool _choose;           // a new game: the choice follows the picture
        Action _then;
        SwingChoice _choice;
        int _flipTo; float _flipFrom, _flipR;

        /// <summary>The story's side: 0 not chosen yet, 1 hero, 2 villain.</summary>
        public static int Path => PlayerPrefs.GetInt(PathKey, 0);
        /// <summary>
        /// Up is true during any beat except Off.
        /// </summary>
        public static bool Up => _it != null && _it._beat != Beat.Off;
        public static bool Choosing => _it != null && _it._beat == Beat.Choice;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _it = null; }

        static SwingStoryOpening It()
        {
            // The object is created lazily, hidden and kept across scene loads. Fresh drops the
            // reference at subsystem registration, so a new one is made after a reload.
            if (_it == null)
            {
                var go = new GameObject("~SwingStoryOpening") { hideFlags = HideFlags.HideAndDontSave };
                DontDestroyOnLoad(go);
                _it = go.AddComponent<SwingStoryOpening>();
                _it.useGUILayout = false;
            }
            return _it;
        }

        /// <summary>A new game's opening: the picture, the choice of side, then <paramref name="then"/>.</summary>
        public static void Play(Action then)
        {
            var it = It();
            it._choose = true;
            it._then = then;
            // The film plays only when the intro cutscene is both switched on and ready; otherwise
            // the sketch plays.
            it.Begin(SwingIntroCutscene.On && SwingIntroCutscene.Ready);
        }

        /// <summary>The opening again, from the list of scenes: no choice, nothing kept.</summary>
        public static void Watch(bool film)
        {
            // Nothing happens when the opening is blocked. Callers can read WatchBlocked for the
            // reason.
            if (WatchBlocked(film) != null) return;
            var it = It();
            it._choose = false;
            it._then = null;
            it.Begin(film);
        }

        /// <summary>Why the opening can't be watched now, or null when it can.</summary>
        public static string WatchBlocked(bool film)
        {
            // The checks run in order, so the first reason that applies is the one returned.
            if (Up) return "it's on now";
            if (SwingHomeScreen.Active) return "start a game first";
            if (film && !SwingIntroCutscene.Ready) return "the film isn't here";
            return null;
        }

        /// <summary>The scene of crossing to the other side: the meter runs from <paramref name="from"/> to <paramref name="to"/>.</summary>
        public static void Flip(int path, float from, float to)
        {
            var it = It();
            // A path of 2 shows the villain's side and any other value shows the hero's. from and
            // to are positions on the meter: −1 puts the marker at the bar's left end, 0 at its
            // centre and 1 at its right end.
            it._flipTo = path;
            it._flipFrom = from;
            it._flipR = to;
            // A flip ends with no callback.
            it._then = null;
            it.Go(Beat.Flip);
            Debug.Log("[SWING] opening · he crosses to the " + (path == 2 ? "villain's" : "hero's") + " side");
        }

        /// <summary>The seat nearest a screen, the sofa it is, and which way it looks at the screen.</summary>
        public static bool SofaFacing(Vector3 screen, out Bounds sofa, out Vector3 face, out SwingSeat seat)
        {
            sofa = default; face = Vector3.forward; seat = null;
            // Only seats closer than 8 units to the screen count, and the nearest one wins. With
            // none, the method returns false and leaves the defaults set.
            float best = 8f;
            foreach (var s in SwingSeat.All)
            {
                if (s == null) continue;
                float d = Vector3.Distance(s.transform.position, screen);
                if (d < best) { best = d; seat = s; }
            }
            if (seat == null) return false;
            sofa = seat.InteractBounds;
            Vector3 to = screen - sofa.center; to.y = 0f;
            // face is the flat direction from the sofa's bounds centre to the screen. When the
            // screen lies straight above or below that centre, the seat's own forward is used
            // instead.
            face = to.sqrMagnitude > 1e-4f ? to.normalized : seat.transform.forward;
            return true;
        }

        void Begin(bool film)
        {
            Go(film ? Beat.Film : Beat.Sketch);
            Debug.Log("[SWING] opening · " + (film ? "the film" : "the sketch on the dark") + (_choose ? ", then his side" : ", watched again"));
        }

        void Go(Beat b) { _beat = b; _t = 0f; }

        static bool Skip()
        {
            var kb = Keyboard.current; var pad = Gamepad.current;
            // Enter or Space on the keyboard, or the south button on a gamepad, counts only on the
            // frame it is pressed. A missing device counts as not pressed.
            return kb != null && (kb.enterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame)
                || pad != null && pad.buttonSouth.wasPressedThisFrame;
        }

        void Update()
        {
            if (_beat == Beat.Off) return;
            // Unscaled time keeps the opening running when the game's time scale is zero.
            _t += Time.unscaledDeltaTime;
            // Go resets _t, so in every beat a skip only counts after that beat's first second.
            bool skip = _t > 1f && Skip();
            switch (_beat)
            {
                case Beat.Film:
                    // The film receives its progress as 0..1 and ends when Drive returns false, at
                    // 40 s, or on a skip. The cutscene is always released before moving on.
                    if (!SwingIntroCutscene.Drive(_t / FilmSeconds) || _t >= FilmSeconds || skip) { SwingIntroCutscene.Release(); AfterPicture(); }
                    break;
                case Beat.Sketch:
                    if (_t >= SketchSeconds || skip) AfterPicture();
                    break;
                case Beat.Choice:
                    _choice.Step();
                    if (_choice.Settled)
                    {
                        // The pick is saved straight away, so the chosen side is kept across
                        // sessions.
                        PlayerPrefs.SetInt(PathKey, _choice.Picked);
                        PlayerPrefs.Save();
                        _choice.Close();
                        Debug.Log("[SWING] opening · his side: " + (_choice.Picked == 2 ? "villain" : "hero"));
                        End();
                    }
                    break;
                case Beat.Flip:
                    if (_t >= FlipSeconds || skip) End();
                    break;
            }
        }

        void AfterPicture()
        {
            // Watching the opening again ends after the picture. A new game reuses one SwingChoice
            // and restarts it.
            if (!_choose) { End(); return; }
            if (_choice == null) _choice = new SwingChoice();
            _choice.Begin();
            Go(Beat.Choice);
        }

        void End()
        {
            _beat = Beat.Off;
            // The callback is cleared before it is invoked. If it starts another opening, the new
            // _then it sets is not wiped out.
            var then = _then;
            _then = null;
            then?.Invoke();
        }

        void OnGUI()
        {
            // Drawing happens only on Repaint events, and the low GUI depth puts the opening over
            // other GUI drawn at higher depths.
            if (_beat == Beat.Off || Event.current.type != EventType.Repaint) return;
            GUI.depth = -2000;
            float w = Screen.width, h = Screen.height;
            switch (_beat)
            {
                case Beat.Sketch:
                    SwingUI.Fill(new Rect(0, 0, w, h), Color.black);
                    // Each sketch line gets 2 s (6 s over three lines); at t = 4.5 the third line
                    // shows. The Min keeps the index on the last line once the time runs past the
                    // end.
                    int line = Mathf.Min(Sketch.Length - 1, (int)(_t / (SketchSeconds / Sketch.Length)));
                    SwingUI.Text(new Rect(0, h * 0.45f, w, h * 0.1f), Sketch[line], 32f, SwingUI.Paper);
                    break;
                case Beat.Choice:
                    SwingUI.Fill(new Rect(0, 0, w, h), new Color(0f, 0f, 0f, 0.6f));
                    _choice.Draw(h * 0.35f, "HERO", "VILLAIN");
                    break;
                case Beat.Flip:
                    // The marker holds still for 0.5 s, then eases from the start value to the end
                    // value over 2.5 s. At t = 1.75 it is at the midpoint.
                    float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_t - 0.5f) / 2.5f));
                    float r = Mathf.Lerp(_flipFrom, _flipR, k);
                    Color side = _flipTo == 2 ? SwingUI.VillainC : SwingUI.HeroC;
                    SwingUI.Fill(new Rect(0, 0, w, h), new Color(0f, 0f, 0f, 0.55f));
                    SwingUI.Text(new Rect(0, h * 0.38f, w, h * 0.08f), "YOU'VE CROSSED THE LINE", 40f, side);
                    var bar = new Rect(w * 0.3f, h * 0.5f, w * 0.4f, 10f * SwingUI.K);
                    SwingUI.Fill(bar, new Color(1f, 1f, 1f, 0.2f));
                    // r moves the marker from the bar's centre by half the bar's width per unit.
                    float x = bar.center.x + r * bar.width * 0.5f;
                    SwingUI.Fill(new Rect(x - 4f * SwingUI.K, bar.y - 8f * SwingUI.K, 8f * SwingUI.K, bar.height + 16f * SwingUI.K), side);
                    break;
            }
        }
    }
}
