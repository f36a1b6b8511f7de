using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The score. One owner at a time holds the cue: a list of takes (Resources/Music/name, or a
    /// blank placeholder) played in turn with a cross-fade, looping unless played once. Owners can
    /// hush it, duck it for a frame, or keep it up through cards. A fight layer swells with
    /// fighting nearby, and a sting marks a fall in standing.
    /// </summary>
    public sealed class SwingMusic : MonoBehaviour
    {
        // --- settings ---
        public static bool On { get; set; } = true;
        public static float TrimDb { get; set; }
        /// <summary>How far (dB) the score sits under a broadcasting TV.</summary>
        public static float UnderTvDb { get; set; } = -12f;
        /// <summary>Whether a cue's name is shown when it starts.</summary>
        public static bool ShowNames { get; set; }

        /// <summary>While true, all music is held silent.</summary>
        public static bool Hush { get; set; }

        static SwingMusic _it;
        static string _owner;
        static string[] _takes;
        static int _take;
        static bool _once, _ended;
        static float _cross = 2f, _under = 1f;
        static int _underFrame = -10;
        static readonly HashSet<string> _hushers = new HashSet<string>();
        static readonly HashSet<string> _throughCard = new HashSet<string>();
        static float _fight, _fallen;
        static bool _tvNear;
        static float _tvCheckAt;

        /// <summary>How far the standing has just fallen (0..1); eases back to 0.</summary>
        public static float Fallen => _fallen;
        /// <summary>Whether an owner holds the cue (a played-out sting still holds it).</summary>
        public static bool CueHolds => _owner != null;
        /// <summary>Seconds into the playing take, or -1 when none plays.</summary>
        public static float CueTime => _it != null && _owner != null && !_ended && _it.Cur.isPlaying ? _it.Cur.time : -1f;

        // Two voices cross-fade the takes; each fades toward its own target at its own rate.
        readonly AudioSource[] _voice = new AudioSource[2];
        readonly float[] _env = new float[2], _want = new float[2], _rate = new float[2];
        int _cur;
        AudioSource _fightSrc, _stingSrc;

        AudioSource Cur => _voice[_cur];

        static SwingMusic It
        {
            get
            {
                if (_it != null) return _it;
                var go = new GameObject("~SwingMusic") { hideFlags = HideFlags.HideInInspector };
                DontDestroyOnLoad(go);
                _it = go.AddComponent<SwingMusic>();
                return _it;
            }
        }

        void Awake()
        {
            _it = this;
            for (int i = 0; i < 2; i++) _voice[i] = Voice();
            _fightSrc = Voice();
            _fightSrc.loop = true;
            _fightSrc.clip = Clip("fight");
            _stingSrc = Voice();
        }

        void OnDestroy() { if (_it == this) _it = null; }

        AudioSource Voice()
        {
            var s = gameObject.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 0f;
            s.ignoreListenerPause = false;
            return s;
        }

        static AudioClip Clip(string name)
            => Resources.Load<AudioClip>("Music/" + name) ?? AudioClip.Create(name, 80000, 1, 8000, false);

        // --- cues ---

        public static void Cue(string clip, string owner) => CueTakes(owner, 1f, 2f, false, new[] { clip });

        /// <summary>The owner's takes, faded in over fadeIn with cross seconds between takes; once plays them through a single time.</summary>
        public static void CueTakes(string owner, float fadeIn, float cross, bool once, string[] takes)
        {
            if (takes == null || takes.Length == 0) return;
            SwingMusic it = It;
            _owner = owner;
            _takes = takes;
            _take = 0;
            _once = once;
            _ended = false;
            _cross = Mathf.Max(0.05f, cross);
            it.Start(takes[0], fadeIn);
            if (ShowNames) SwingToast.Say("MUSIC · " + takes[0].ToUpperInvariant(), SwingToast.Rank.Info, 3f);
        }

        // The next take on the other voice; the playing one fades out over the cross.
        void Start(string take, float fadeIn)
        {
            _want[_cur] = 0f;
            _rate[_cur] = 1f / _cross;
            _cur = 1 - _cur;
            AudioSource s = Cur;
            s.Stop();
            s.clip = Clip(take);
            s.loop = false;
            s.time = 0f;
            s.Play();
            _env[_cur] = fadeIn <= 0.01f ? 1f : 0f;
            _want[_cur] = 1f;
            _rate[_cur] = fadeIn <= 0.01f ? 1000f : 1f / fadeIn;
        }

        public static void CueOff(string owner)
        {
            if (_owner != owner || _it == null) return;
            _owner = null;
            _it._want[_it._cur] = 0f;
            _it._rate[_it._cur] = 1f / 1.5f;
        }

        /// <summary>The cue's level for this frame (0..1), e.g. under a film.</summary>
        public static void CueUnder(float level)
        {
            _under = Mathf.Clamp01(level);
            _underFrame = Time.frameCount;
        }

        public static void CueHush(bool on, string owner)
        {
            if (on) _hushers.Add(owner); else _hushers.Remove(owner);
        }

        /// <summary>Keeps the owner's cue up while a card or title card is on screen.</summary>
        public static void CueThroughCard(bool on, string owner)
        {
            if (on) _throughCard.Add(owner); else _throughCard.Remove(owner);
        }

        /// <summary>Moves the owner's playing take to t seconds.</summary>
        public static void CueSeek(float t, string owner)
        {
            if (_owner != owner || _it == null || _it.Cur.clip == null) return;
            _it.Cur.time = Mathf.Clamp(t, 0f, Mathf.Max(0f, _it.Cur.clip.length - 0.01f));
        }

        // --- the layers ---

        /// <summary>Fighting at a place: the fight layer swells by amount, less the further off it is.</summary>
        public static void Fight(float amount, Vector3 at)
        {
            _ = It;
            _fight = Mathf.Clamp01(_fight + amount * Near(at));
        }

        /// <summary>A fall in standing at a place: a sting, and Fallen rises.</summary>
        public static void Evil(float delta, Vector3 at)
        {
            if (delta <= 0f) return;
            SwingMusic it = It;
            float k = Near(at);
            _fallen = Mathf.Clamp01(_fallen + delta * 4f * k);
            if (!it._stingSrc.isPlaying && k > 0.05f)
            {
                it._stingSrc.clip = Clip("evil_sting");
                it._stingSrc.volume = Level() * Mathf.Clamp01(delta * 5f) * k;
                it._stingSrc.Play();
            }
        }

        // 1 at the listener, falling to 0 at 200 m.
        static float Near(Vector3 at)
        {
            var ear = FindFirstObjectByType<AudioListener>();
            return ear == null ? 1f : Mathf.Clamp01(1f - Vector3.Distance(ear.transform.position, at) / 200f);
        }

        static float Level() => On && !Hush && _hushers.Count == 0 ? Mathf.Pow(10f, TrimDb / 20f) : 0f;

        void Update()
        {
            float dt = Time.unscaledDeltaTime;
            _fight = Mathf.MoveTowards(_fight, 0f, dt * 0.1f);
            _fallen = Mathf.MoveTowards(_fallen, 0f, dt * 0.25f);

            // The next take once the playing one is within the cross of its end.
            if (_owner != null && !_ended && _takes != null && Cur.clip != null && Cur.time >= Cur.clip.length - _cross)
            {
                if (_take + 1 < _takes.Length || !_once) { _take = (_take + 1) % _takes.Length; Start(_takes[_take], _cross); }
                else if (!Cur.isPlaying || Cur.time >= Cur.clip.length - 0.02f) _ended = true;
            }

            // A broadcasting screen near the ear puts the score UnderTvDb under it (checked 4 times a second).
            if (Time.unscaledTime >= _tvCheckAt)
            {
                _tvCheckAt = Time.unscaledTime + 0.25f;
                var ear = FindFirstObjectByType<AudioListener>();
                SwingScreen tv = ear != null ? SwingScreen.Nearest(ear.transform.position, 20f) : null;
                _tvNear = tv != null && tv.Broadcasting;
            }
            bool card = (SwingCard.Up || SwingTitleCard.Up) && (_owner == null || !_throughCard.Contains(_owner));
            float cue = Level() * (_underFrame >= Time.frameCount - 1 ? _under : 1f) * (card ? 0.25f : 1f) * (_tvNear ? Mathf.Pow(10f, UnderTvDb / 20f) : 1f);
            for (int i = 0; i < 2; i++)
            {
                _env[i] = Mathf.MoveTowards(_env[i], _want[i], _rate[i] * dt);
                _voice[i].volume = _env[i] * cue;
                if (_env[i] <= 0f && _want[i] <= 0f && _voice[i].isPlaying) _voice[i].Stop();
            }
            _fightSrc.volume = _fight * Level();
            if (_fight > 0.01f && !_fightSrc.isPlaying) _fightSrc.Play();
            else if (_fight <= 0.01f && _fightSrc.isPlaying) _fightSrc.Stop();
        }
    }
}
