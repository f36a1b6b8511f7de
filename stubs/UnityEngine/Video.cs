// Stand-in for the Unity engine (not Unity): UnityEngine.Video's VideoPlayer. It keeps its settings and a play clock; no picture is decoded.
using System;

namespace UnityEngine.Video
{
    public enum VideoSource
    {
        VideoClip,
        Url
    }

    public enum VideoRenderMode
    {
        CameraFarPlane,
        CameraNearPlane,
        RenderTexture,
        MaterialOverride,
        APIOnly
    }

    public enum VideoAspectRatio
    {
        NoScaling,
        FitVertically,
        FitHorizontally,
        FitInside,
        FitOutside,
        Stretch
    }

    public enum VideoAudioOutputMode
    {
        None,
        AudioSource,
        Direct,
        APIOnly
    }

    public enum VideoTimeReference
    {
        Freerun,
        InternalTime,
        ExternalTime
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler started;
        public event ErrorEventHandler errorReceived;

        private string _url = "";
        private bool _prepared;
        private bool _playing;
        private bool _paused;
        private bool _startedSent;
        private double _anchorTime;
        private double _anchorClock;
        private float _playbackSpeed = 1f;
        private AudioSource[] _targetAudio = new AudioSource[1];
        private bool[] _audioTrackOn = new bool[1] { true };

        public bool playOnAwake = true;
        public bool isLooping;
        public bool skipOnDrop = true;
        public VideoSource source = VideoSource.VideoClip;
        public VideoRenderMode renderMode = VideoRenderMode.MaterialOverride;
        public RenderTexture targetTexture;
        public VideoAspectRatio aspectRatio = VideoAspectRatio.FitHorizontally;
        public VideoAudioOutputMode audioOutputMode = VideoAudioOutputMode.Direct;
        public VideoTimeReference timeReference = VideoTimeReference.Freerun;
        public double externalReferenceTime;

        private static double Clock
        {
            get { return Time.unscaledTime; }
        }

        public string url
        {
            get { return _url; }
            set
            {
                _url = value ?? "";
                _prepared = false;
                _playing = false;
                _paused = false;
                _startedSent = false;
                _anchorTime = 0d;
            }
        }

        public bool isPrepared
        {
            get { return _prepared; }
        }

        public bool isPlaying
        {
            get { return _playing && !_paused; }
        }

        // No picture is decoded, so the length, frame size and count are unknown (0).
        public double length
        {
            get { return 0d; }
        }

        public uint width
        {
            get { return 0u; }
        }

        public uint height
        {
            get { return 0u; }
        }

        public float playbackSpeed
        {
            get { return _playbackSpeed; }
            set
            {
                Reanchor();
                _playbackSpeed = Mathf.Max(0f, value);
            }
        }

        public double time
        {
            get
            {
                if (timeReference == VideoTimeReference.ExternalTime && _playing)
                {
                    return externalReferenceTime;
                }
                if (!_playing || _paused)
                {
                    return _anchorTime;
                }
                return _anchorTime + (Clock - _anchorClock) * _playbackSpeed;
            }
            set
            {
                _anchorTime = Math.Max(0d, value);
                _anchorClock = Clock;
            }
        }

        public ushort controlledAudioTrackCount
        {
            get { return (ushort)_targetAudio.Length; }
            set
            {
                Array.Resize(ref _targetAudio, value);
                int had = _audioTrackOn.Length;
                Array.Resize(ref _audioTrackOn, value);
                for (int i = had; i < value; i++)
                {
                    _audioTrackOn[i] = true;
                }
            }
        }

        public void EnableAudioTrack(ushort trackIndex, bool enabled)
        {
            if (trackIndex < _audioTrackOn.Length)
            {
                _audioTrackOn[trackIndex] = enabled;
            }
        }

        public void SetTargetAudioSource(ushort trackIndex, AudioSource source)
        {
            if (trackIndex < _targetAudio.Length)
            {
                _targetAudio[trackIndex] = source;
            }
        }

        /// <summary>
        /// Preparation finishes at once in this stub, and it has no prepareCompleted event. In
        /// Unity, Prepare works asynchronously, and isPrepared turns true only after the player has
        /// loaded its source.
        /// </summary>
        public void Prepare()
        {
            if (_prepared)
            {
                return;
            }
            if (source == VideoSource.Url && string.IsNullOrEmpty(_url))
            {
                errorReceived?.Invoke(this, "No URL set");
                return;
            }
            _prepared = true;
        }

        public void Play()
        {
            if (_playing && !_paused)
            {
                return;
            }
            Prepare();
            if (!_prepared)
            {
                return;
            }
            _playing = true;
            _paused = false;
            _anchorClock = Clock;
            if (!_startedSent)
            {
                _startedSent = true;
                started?.Invoke(this);
            }
        }

        public void Pause()
        {
            if (!_playing)
            {
                Prepare();
                if (!_prepared)
                {
                    return;
                }
                _playing = true;
                _paused = true;
                return;
            }
            if (_paused)
            {
                return;
            }
            _anchorTime = time;
            _paused = true;
        }

        public void Stop()
        {
            _playing = false;
            _paused = false;
            _startedSent = false;
            _prepared = false;
            _anchorTime = 0d;
        }

        internal override void OnStandInRemoved()
        {
            Stop();
        }

        private void Reanchor()
        {
            if (_playing && !_paused && timeReference != VideoTimeReference.ExternalTime)
            {
                _anchorTime = time;
                _anchorClock = Clock;
            }
        }
    }
}
