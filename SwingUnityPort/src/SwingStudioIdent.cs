/*
 * Plays a studio ident before gameplay is shown. A logo and a spaced-out word fade in and out over
 * a dark ground with a sting, then the ground stays up while the city builds, and finally it fades
 * away. One persistent instance is created before the first scene loads. Update steps a phase
 * machine on unscaled time, and OnGUI draws what the phase fields describe. The audio listener
 * stays paused from Awake until the reveal ends.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public sealed class SwingStudioIdent : MonoBehaviour
    {
        const string LogoPath = "Brand/ElvoNix";
        const string StingPath = "SFX/ident_elvonix_1";
        const string kPresents = "PRESENTS";
        const float StingVolume = 0.85f;
        const float FadeIn   = 1.20f;
        const float Hold     = 2.00f;
        const float FadeOut  = 0.70f;
        const float SkipOut  = 0.25f;
        const float Reveal   = 0.80f;
        const float CityWaitMax = 15f;  // give up waiting for the city after this long, so a hitch in the stream never strands the player
        const float PresentsAfter = 0.3f;  // how long into the hold the word "presents" waits before it eases in beneath the logo
        const float PresentsIn    = 0.6f;

        enum Phase { Waiting, In, Hold, Out, City, Reveal, Done }
        static SwingStudioIdent _it;
        /// <summary>
        /// Starts at Done so Up reads false until Awake moves it to Waiting.
        /// </summary>
        static Phase _phase = Phase.Done;
        static readonly Color Ground = new Color(0.032f, 0.034f, 0.040f);
         static readonly Color Cream  = new Color(0.945f, 0.933f, 0.890f);

        /// <summary>
        /// _t is the time spent in the current phase and is reset by Go; _outFrom, _presFrom and
        /// _outLen let Out fade from whatever alphas it was entered with, over either length.
        /// </summary>
        float _t, _logoA, _presA, _waited, _groundA = 1f, _outFrom = 1f, _outLen = FadeOut, _presFrom;
        GUIStyle _presStyle; float[] _presW; int _presSize;
        int _steady;             // frames in a row free of the long freezes that come with the city composing
        bool _skipped;
        bool _audioWas;
        Texture2D _logo; AudioSource _src;

        /// <summary>
        /// True from Awake until the reveal ends.
        /// </summary>
        public static bool Up { get { return _it != null && _phase != Phase.Done; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            if (_it != null) return;
            var go = new GameObject("~SwingStudioIdent");
            // Kept across scene loads so the first scene switching in does not remove the ident.
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingStudioIdent>();
        }

        void Awake()
        {
            _phase = Phase.Waiting;
            _logo = Resources.Load<Texture2D>(LogoPath);
            var clip = Resources.Load<AudioClip>(StingPath);
            if (clip != null)
            {
                // Loading it up front so the very first moment of it is ready to play.
                clip.LoadAudioData();
                _src = gameObject.AddComponent<AudioSource>();
                _src.priority     = 16;          // above everything else the game might be playing at the top
                _src.clip         = clip;
                _src.playOnAwake  = false;
                _src.loop         = false;
                _src.spatialBlend = 0f;
                _src.volume       = StingVolume;
                _src.ignoreListenerPause = true; // the game pauses the listener itself the moment this starts
            }
            // The previous pause state is saved so the reveal and OnDestroy put it back rather
            // than forcing it off.
            _audioWas = AudioListener.pause;
            AudioListener.pause = true; // gameplay doesn't open into sound before the player has seen the world at all
        }

        void OnDestroy()
        {
            // Done has already restored the listener, so it is only put back here when the ident
            // is destroyed mid-sequence.
            if (_phase != Phase.Done) AudioListener.pause = _audioWas;
            if (_it == this) _it = null;
        }

        void Update()
        {
            // The cap stops a long hitch from racing through a fade in one frame; a 2 s freeze
            // advances _t by only 0.1.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _t += dt;

            // Skips are ignored during the reveal, so the ground always fades out fully.
            bool skip = SkipPressed() && _phase != Phase.Reveal;

            switch (_phase)
            {
                case Phase.Waiting:
                    _waited += dt;
                    // A handful of frames in a row in the ordinary range, not the single frame the engine's own counter
                    // uses to mean that. What this has to avoid is sounding while the world is visibly frozen.
                    _steady = Time.unscaledDeltaTime < 0.08f ? _steady + 1 : 0;
                    // The sting is waited on only while its data is still loading; a failed load
                    // counts as ready.
                    bool ready = _src == null || _src.clip.loadState != AudioDataLoadState.Loading;
                    // A skip here goes straight to City, so the logo never shows.
                    if (skip) { _skipped = true; Go(Phase.City); }
                    else if ((_steady >= 4 && ready) || _waited > 4f)
                    {
                        // However the wait ends, including the 4 s cap, the sting plays only if
                        // its data finished loading.
                        if (_src != null && _src.clip.loadState == AudioDataLoadState.Loaded) _src.Play();
                        Go(Phase.In);
                    }
                    break;

                case Phase.In:
                    // At 0.6 s into the 1.2 s fade, Ease(0.5) puts the logo at half alpha.
                    _logoA = Ease(_t / FadeIn);
                    _presA = 0f;
                    if (skip) SkipLogo();
                    else if (_t >= FadeIn) Go(Phase.Hold);
                    break;

                case Phase.Hold:
                    _logoA = 1f;
                    // The word starts 0.3 s into the hold and is fully in by 0.9 s; before 0.3 s
                    // the negative ratio clamps to zero.
                    _presA = Ease((_t - PresentsAfter) / PresentsIn);
                    if (skip) SkipLogo();
                    else if (_t >= Hold) { _outFrom = 1f; _presFrom = _presA; _outLen = FadeOut; Go(Phase.Out); }
                    break;

                case Phase.Out:
                    // Both alphas scale down from their values when Out began, so the fade never
                    // jumps up to full first.
                    _logoA = _outFrom * (1f - Ease(_t / _outLen));
                    _presA = _presFrom * (1f - Ease(_t / _outLen));
                    // Checking _outLen stops a second skip from restarting a fade that is already
                    // shortened.
                    if (skip && _outLen > SkipOut) SkipLogo();
                    else if (_t >= _outLen) { _logoA = 0f; Go(Phase.City); }
                    break;

                case Phase.City:
                    _waited += dt;
                    // This waits for the apartment or for 15 s, and then for shader warming to
                    // stop holding, for at most 240 s.
                    if (SwingApartment.Ready || _t > CityWaitMax)
                    {
                        if (!SwingShaderWarm.Holding || _t > 240f) Go(Phase.Reveal);
                    }
                    break;

                case Phase.Reveal:
                    _groundA = 1f - Ease(_t / Reveal);
                    // Disabling the component ends further Update and OnGUI calls once the audio
                    // state is restored.
                    if (_t >= Reveal) { _groundA = 0f; _phase = Phase.Done; AudioListener.pause = _audioWas; enabled = false; }
                    break;
            }

            // Once skipped, the stinger fades out rather than cutting off.
            if (_skipped && _src != null && _src.isPlaying)
            {
                // At this rate the full 0.85 volume reaches zero in 0.3 s whatever the frame rate.
                _src.volume = Mathf.MoveTowards(_src.volume, 0f, dt / PresentsAfter * StingVolume);
                if (_src.volume <= 0f) _src.Stop();
            }
        }

        void Go(Phase p) { _phase = p; _t = 0f; }

        void SkipLogo()
        {
            _skipped = true;
            // This captures the current alphas for Out to fade from; a skip 0.3 s into In, where
            // Ease(0.25) is about 0.156, fades the logo from 0.156 over 0.25 s.
            _outFrom = _logoA;
            _presFrom = _presA;
            _outLen = SkipOut;
            Go(Phase.Out);
        }

        /// <summary>
        /// Smoothstep on the clamped input: the curve is flat at both ends, and 0.5 maps to 0.5.
        /// </summary>
        static float Ease(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }

        void Presents(Rect logo, float alpha)
        {
            // The size is 3.4 percent of the drawn logo height and never below 10, so a 400 px
            // logo gives 14.
            int size = Mathf.Max(10, Mathf.RoundToInt(logo.height * 0.034f));
            if (_presStyle == null) _presStyle = new GUIStyle(GUI.skin.label) { font = SwingUI.Face, fontStyle = FontStyle.Normal, alignment = TextAnchor.UpperLeft, wordWrap = false, clipping = TextClipping.Overflow, richText = false, padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0) };
            // Letter widths are measured again only when the size changes.
            if (_presW == null || size != _presSize)
            {
                _presSize = size;
                _presStyle.fontSize = size;
                _presW = new float[kPresents.Length];
                for (int i = 0; i < kPresents.Length; i++) _presW[i] = _presStyle.CalcSize(new GUIContent(kPresents[i].ToString())).x;
            }
            // Each letter is drawn on its own so the word can be spaced out, and the whole word is centred beneath the logo.
            float gap = size * PresentsIn;
            // Starting at minus one gap counts gaps only between letters: eight letters have seven
            // gaps.
            float total = -gap;
            for (int i = 0; i < kPresents.Length; i++) total += _presW[i] + gap;
            float x = logo.center.x - total * 0.5f;
            float y = logo.yMax + logo.height * 0.05f;
            _presStyle.normal.textColor = new Color(Cream.r, Cream.g, Cream.b, alpha);
            for (int i = 0; i < kPresents.Length; i++)
            {
                GUI.Label(new Rect(x, y, _presW[i] + 2f, size * 1.5f), kPresents[i].ToString(), _presStyle);
                x += _presW[i] + gap;
            }
        }

        static bool SkipPressed()
        {
            var k = Keyboard.current;
            if (k != null && k.anyKey.wasPressedThisFrame) return true;
            var m = Mouse.current;
            if (m != null && (m.leftButton.wasPressedThisFrame || m.rightButton.wasPressedThisFrame)) return true;
            var g = Gamepad.current;
            if (g != null && (g.buttonSouth.wasPressedThisFrame || g.buttonEast.wasPressedThisFrame || g.buttonWest.wasPressedThisFrame ||
                              g.buttonNorth.wasPressedThisFrame || g.startButton.wasPressedThisFrame || g.selectButton.wasPressedThisFrame ||
                              g.leftShoulder.wasPressedThisFrame || g.rightShoulder.wasPressedThisFrame)) return true;
            return false;
        }

        void OnGUI()
        {
            if (_phase == Phase.Done) return;
            // A very low depth keeps this drawn in front of other OnGUI layers.
            GUI.depth = -3000;
            if (Event.current.type != EventType.Repaint) return;

            float sw = Screen.width, sh = Screen.height;
            SwingUI.Fill(new Rect(0, 0, sw, sh), new Color(Ground.r, Ground.g, Ground.b, _groundA));

            if (_logo != null && _logoA > 0.001f)
            {
                float lw = _logo.width, lh = _logo.height, lk = lw / Mathf.Max(1, lh);
                // The mark settles into place as it fades in, growing slightly rather than landing dead still.
                float maxH = Mathf.Min(sh * 0.44f, sw * PresentsIn / lk), maxW = maxH * lk;
                // The height is capped at 44 percent of the screen and the width at 60 percent. A
                // 1000x500 logo on 1920x1080 gets min(475.2, 576) = 475.2 high, then scales from
                // 96.5 to 100 percent as _logoA rises.
                float settle = 0.965f + 0.035f * _logoA;
                maxH *= settle; maxW = maxH * lk;
                // Placed a little above the centre of the screen.
                Rect r = new Rect((sw - maxW) * 0.5f, (sh - maxH) * 0.5f - maxH * 0.05f, maxW, maxH);
                var prev = GUI.color;
                // Multiplied by the ground alpha so the logo fades along with the reveal.
                GUI.color = new Color(1, 1, 1, _logoA * _groundA);
                GUI.DrawTexture(r, _logo, ScaleMode.ScaleToFit, true);
                GUI.color = prev;
                if (_presA > 0.001f) Presents(r, _presA * _groundA);
            }

            // Status text waits 0.8 s into City, so a quick build shows none.
            if (_phase == Phase.City && _t > Reveal)
            {
                float k = SwingUI.K;
                // The hint pulses between 0.1 and 0.6 alpha, about every 2.1 s.
                float hint = 0.35f + SkipOut * Mathf.Sin(_t * 3f);
                if (SwingApartment.Ready && SwingShaderWarm.Holding)
                {
                    // The elapsed time is counted in whole seconds since City began, so 75 s reads
                    // 1:15.
                    int s = Mathf.FloorToInt(_t);
                    SwingUI.Text(new Rect(0, sh * 0.5f - 34 * k, sw, 40 * k), "Preparing the animals' fur and skin   " + (s / 60) + ":" + (s % 60).ToString("00"), 28, new Color(SwingUI.Paper.r, SwingUI.Paper.g, SwingUI.Paper.b, 0.9f), TextAnchor.MiddleCenter, true);
                    SwingUI.Text(new Rect(0, sh * 0.5f + 14 * k, sw, 30 * k), "Once after an update · up to four minutes · the game starts by itself", 16, new Color(SwingUI.Dim.r, SwingUI.Dim.g, SwingUI.Dim.b, 0.45f + 0.2f * Mathf.Sin(_t * 3f)), TextAnchor.MiddleCenter, true);
                }
                else
                {
                    SwingUI.Text(new Rect(0, sh - 90 * k, sw, 30 * k), "Building the city", 16, new Color(SwingUI.Dim.r, SwingUI.Dim.g, SwingUI.Dim.b, hint), TextAnchor.MiddleCenter, true);
                }
            }
        }
    }
}
