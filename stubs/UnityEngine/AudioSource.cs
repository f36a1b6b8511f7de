// Stand-in for the Unity engine (not Unity): AudioSource and AudioListener. Playback is tracked in time, no sound is made.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom
    }

    public class AudioListener : Behaviour
    {
        private static float _volume = 1f;
        private static bool _pause;
        // Seconds the listener has spent paused, so paused sources can leave that time out.
        private static double _pausedTotal;
        private static double _pausedSince;

        public static float volume
        {
            get { return _volume; }
            set { _volume = Mathf.Clamp01(value); }
        }

        public static bool pause
        {
            get { return _pause; }
            set
            {
                if (_pause == value)
                {
                    return;
                }
                double now = AudioSource.StandInNow;
                if (value)
                {
                    _pausedSince = now;
                }
                else
                {
                    _pausedTotal += now - _pausedSince;
                }
                _pause = value;
            }
        }

        // A clock that stands still while the listener is paused.
        internal static double StandInListenerClock
        {
            get
            {
                double now = AudioSource.StandInNow;
                return (_pause ? _pausedSince : now) - _pausedTotal;
            }
        }
    }

    public class AudioSource : Behaviour
    {
        private AudioClip _clip;
        private float _pitch = 1f;
        private bool _loop;
        private bool _ignoreListenerPause;

        // Main voice: position (seconds into the clip) at the anchor clock reading.
        private bool _playing;
        private bool _paused;
        private double _anchorPos;
        private double _anchorClock;
        // One-shots: the clock reading at which the last one ends.
        private double _oneShotsUntil = double.NegativeInfinity;
        private double _pausedAt;

        private float _volume = 1f;

        public float volume
        {
            get { return _volume; }
            set { _volume = Mathf.Clamp01(value); }
        }

        public bool mute;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public float dopplerLevel = 1f;
        public float spread;
        public int priority = 128;
        public float panStereo;
        public float reverbZoneMix = 1f;
        public bool bypassEffects;
        public bool bypassListenerEffects;
        public bool bypassReverbZones;
        public bool ignoreListenerVolume;

        // Unscaled seconds since start: sound plays on whatever the time scale is.
        internal static double StandInNow
        {
            get { return Time.unscaledTime; }
        }

        // This source's clock: stops while the listener is paused, unless told to ignore that.
        private double Clock
        {
            get { return _ignoreListenerPause ? StandInNow : AudioListener.StandInListenerClock; }
        }

        public AudioClip clip
        {
            get { return _clip; }
            set
            {
                if (ReferenceEquals(_clip, value))
                {
                    return;
                }
                _clip = value;
                _playing = false;
                _paused = false;
                _anchorPos = 0d;
            }
        }

        public float pitch
        {
            get { return _pitch; }
            set
            {
                Reanchor();
                _pitch = value;
            }
        }

        public bool loop
        {
            get { return _loop; }
            set
            {
                Reanchor();
                _loop = value;
            }
        }

        public bool ignoreListenerPause
        {
            get { return _ignoreListenerPause; }
            set
            {
                if (_ignoreListenerPause == value)
                {
                    return;
                }
                // Moves every reading from the old clock to the new one.
                double shift = (value ? StandInNow : AudioListener.StandInListenerClock) - Clock;
                _ignoreListenerPause = value;
                _anchorClock += shift;
                _pausedAt += shift;
                _oneShotsUntil += shift;
            }
        }

        public bool isPlaying
        {
            get
            {
                if (_paused)
                {
                    return false;
                }
                return MainPlaying() || Clock < _oneShotsUntil;
            }
        }

        public float time
        {
            get { return (float)Position(); }
            set
            {
                double len = _clip != null ? _clip.length : 0d;
                double t = Math.Max(0d, value);
                if (len > 0d && t > len)
                {
                    t = len;
                }
                SetPosition(t);
            }
        }

        public int timeSamples
        {
            get { return _clip != null ? (int)(Position() * _clip.frequency) : 0; }
            set
            {
                if (_clip != null && _clip.frequency > 0)
                {
                    SetPosition(Math.Max(0, value) / (double)_clip.frequency);
                }
            }
        }

        public void Play()
        {
            // Starts even when the component is disabled or its GameObject is inactive, whereas
            // Unity logs a warning that a disabled source cannot play and does not start it.
            StartAt(Clock);
        }

        public void PlayDelayed(float delay)
        {
            StartAt(Clock + Math.Max(0f, delay));
        }

        // time is on the AudioSettings.dspTime clock.
        public void PlayScheduled(double time)
        {
            double wait = Math.Max(0d, time - AudioSettings.dspTime);
            StartAt(Clock + wait);
        }

        public void PlayOneShot(AudioClip clip)
        {
            PlayOneShot(clip, 1f);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            // volumeScale is never read here, whereas in Unity it scales the loudness of that one
            // shot.
            if (clip == null)
            {
                return;
            }
            double rate = Math.Abs(_pitch);
            if (rate <= 0d)
            {
                return;
            }
            double end = Clock + clip.length / rate;
            if (end > _oneShotsUntil)
            {
                _oneShotsUntil = end;
            }
        }

        public void Stop()
        {
            _playing = false;
            _paused = false;
            _anchorPos = 0d;
            _oneShotsUntil = double.NegativeInfinity;
        }

        public void Pause()
        {
            if (_paused || !isPlaying)
            {
                return;
            }
            _paused = true;
            _pausedAt = Clock;
        }

        public void UnPause()
        {
            if (!_paused)
            {
                return;
            }
            double gap = Clock - _pausedAt;
            _anchorClock += gap;
            if (_oneShotsUntil > double.NegativeInfinity)
            {
                _oneShotsUntil += gap;
            }
            _paused = false;
        }

        internal override void OnStandInAdded()
        {
            // Plays only at the moment the component is added, and checks only its own enabled
            // flag, not whether the GameObject is active; Unity plays a playOnAwake source each
            // time it becomes enabled and active.
            if (playOnAwake && _clip != null && enabled)
            {
                Play();
            }
        }

        internal override void OnStandInRemoved()
        {
            Stop();
        }

        // A stopped source starts where its time was set (0 unless set); a playing one starts over.
        private void StartAt(double clock)
        {
            if (_clip == null)
            {
                return;
            }
            double pos = _playing ? 0d : _anchorPos;
            _playing = true;
            _paused = false;
            _anchorClock = clock;
            _anchorPos = pos;
        }

        private bool MainPlaying()
        {
            if (!_playing || _clip == null)
            {
                return false;
            }
            if (_loop)
            {
                return true;
            }
            return Raw() < _clip.length;
        }

        // Unwrapped position in seconds; before a delayed start it stays at the start position.
        private double Raw()
        {
            double now = _paused ? _pausedAt : Clock;
            double run = Math.Max(0d, now - _anchorClock);
            return _anchorPos + run * Math.Abs(_pitch);
        }

        private double Position()
        {
            if (_clip == null)
            {
                return 0d;
            }
            if (!_playing)
            {
                return _anchorPos;
            }
            double len = _clip.length;
            double p = Raw();
            if (len <= 0d)
            {
                return 0d;
            }
            if (_loop)
            {
                return p % len;
            }
            return p < len ? p : 0d;
        }

        private void SetPosition(double pos)
        {
            if (_playing && !_paused && !MainPlaying())
            {
                _playing = false;
            }
            _anchorPos = pos;
            if (_playing)
            {
                _anchorClock = _paused ? _pausedAt : Math.Max(Clock, _anchorClock);
            }
        }

        // Keeps the current position when pitch or loop change.
        private void Reanchor()
        {
            if (!_playing || _clip == null)
            {
                return;
            }
            if (!MainPlaying())
            {
                _playing = false;
                _anchorPos = 0d;
                return;
            }
            double now = _paused ? _pausedAt : Clock;
            if (now < _anchorClock)
            {
                return;
            }
            _anchorPos = Position();
            _anchorClock = now;
        }
    }
}
