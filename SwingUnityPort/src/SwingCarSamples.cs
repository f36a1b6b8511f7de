using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The car's sound: the granular engine (SwingCarGrain) when it loads, otherwise a loop of
    /// eng_idle / eng_on / eng_off clips crossfaded on rpm and load and pitched against their
    /// recorded rpm; tyre_squeal and road_noise loops in both cases. Each clip is level-matched
    /// to a 0.21 rms reference.
    /// </summary>
    public static class SwingCarSamples
    {
        /// <summary>
        /// RecordedRpm is only a ratio to this; eng_idle is taken as playing at it.
        /// </summary>
        const float IdleRpm = 800f;
        static readonly string[] Names = { "eng_idle", "eng_on", "eng_off", "tyre_squeal", "road_noise" };
        /// <summary>Engine voice the granular core plays.</summary>
        public static string Voice = "v8";
        /// <summary>
        /// Index order must match Names, Pitch and Rms.
        /// </summary>
        static AudioSource[] _src;                         // eng_idle, eng_on, eng_off, squeal, road
        static bool _tried, _ok, _playing;

        // Recorded fundamentals of eng_idle, eng_on and eng_off; RecordedRpm scales IdleRpm by these.
        static readonly float[] Pitch = { 24.9f, 61.9f, 45.8f };
        /// <summary>
        /// Index-matched to Names; every volume is scaled by 0.21 over these so clips meet the same
        /// reference.
        /// </summary>
        static readonly float[] Rms = { 0.21f, 0.206f, 0.225f, 0.146f, 0.109f };
        /// <summary>Granular engine core (Make), or null while a load failed: the clip loop carries.</summary>
        static SwingCarGrain _grain;

        /// <summary>Gain of the granular core relative to the clip loop.</summary>
        const float GrainLevel = 0.234f;

        /// <summary>Load the clips and the granular core ahead of first use.</summary>
        public static void Prewarm() { Ensure(); }

        static bool Ensure()
        {
            if (_tried) return _ok;
            _tried = true;
            var host = new GameObject("~SwingCarSamples");
            Object.DontDestroyOnLoad(host);
            _src = new AudioSource[Names.Length];
            for (int i = 0; i < Names.Length; i++)
            {
                var clip = Resources.Load<AudioClip>("CarAudio/" + Names[i]);
                // _tried is already set, so a missing clip disables car sound for the rest of the
                // session.
                if (clip == null) { Debug.Log("[SWING] car samples · missing CarAudio/" + Names[i]); return _ok = false; }
                var s = host.AddComponent<AudioSource>();
                s.clip = clip; s.loop = true; s.playOnAwake = false;
                s.spatialBlend = 0; s.volume = 0; s.priority = 40;
                _src[i] = s;
                SwingCabinMuffle.Exempt(s);
            }
            _grain = SwingCarGrain.Make(host);
            return _ok = true;
        }

        public static void Stop()
        {
            if (!_playing || _src == null) return;
            foreach (var s in _src) if (s) { s.volume = 0; s.Stop(); }
            // Silences the granular core through its own smoothing rather than cutting it.
            if (_grain != null) _grain.Set(IdleRpm, 0, 0);
            _playing = false;
        }

        static float RecordedRpm(int i) { return IdleRpm * Pitch[i] / Pitch[0]; }

        public static bool Step(float rpm, float load, float mph, float squeal, float gain, bool interior)
        {
            if (!Ensure()) return false;

            if (!_playing)
            {
                for (int i = 0; i < _src.Length; i++)
                    if (i >= 3 || _grain == null) { _src[i].time = Random.Range(0f, _src[i].clip.length * 0.9f); _src[i].Play(); }
                _playing = true;
            }

            // TrimEngine is in decibels; example, -6 gives about 0.5.
            float g = gain * (interior ? 0.8f : 1f) * Mathf.Pow(10f, SwingSfx.TrimEngine / 20f);
            // Floored at 640 rpm so pitch math never sees a stalled or negative rpm.
            float r = Mathf.Max(IdleRpm - 160f, rpm);
            if (_grain != null)
            {
                _grain.Use(Voice);
                _grain.Set(r, load, g * GrainLevel);
            }
            else
            {
                // Clip loop: idle fades into on/off between 900 and 1700 rpm, load picks on over off.
                float x = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(900f, 1700f, r));
                float ld = Mathf.Clamp01(load);
                float[] wt = { 1f - x, x * Mathf.Lerp(0.25f, 1f, ld), x * Mathf.Lerp(1f, 0.2f, ld) };
                for (int i = 0; i < 3; i++)
                {
                    // Example: eng_on records at about 1989 rpm; at 3000 rpm the pitch is
                    // (1.51)^0.8, about 1.39.
                    _src[i].pitch = Mathf.Clamp(Mathf.Pow(r / RecordedRpm(i), 0.8f), 0.6f, 2.8f);
                    // match each clip's level to the 0.21 rms reference
                    float t = Mathf.Clamp01(wt[i]) * g * (0.21f / Rms[i]) * 0.85f;
                    _src[i].volume = Mathf.MoveTowards(_src[i].volume, Mathf.Clamp01(t), Time.unscaledDeltaTime * 6f);
                }
            }
            _src[3].volume = Mathf.MoveTowards(_src[3].volume, Mathf.Clamp01(squeal) * g * (0.21f / Rms[3]) * 0.7f, Time.unscaledDeltaTime * 5f);
            _src[3].pitch = 0.95f + Mathf.Clamp01(squeal) * 0.12f;

            // Road noise is silent up to 3 mph and full at 110.
            float rn = Mathf.InverseLerp(3f, 110f, mph);
            _src[4].volume = Mathf.MoveTowards(_src[4].volume, rn * g * (0.21f / Rms[4]) * 0.45f, Time.unscaledDeltaTime * 3f);
            _src[4].pitch = 0.85f + rn * 0.3f;
            return true;
        }
    }
}
