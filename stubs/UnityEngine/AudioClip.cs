// Stand-in for the Unity engine (not Unity): AudioClip, a named block of float samples kept in memory.
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState
    {
        Unloaded,
        Loading,
        Loaded,
        Failed
    }

    public sealed class AudioClip : Object
    {
        // Interleaved samples: samples * channels floats.
        private float[] _data = new float[0];
        private int _samples;
        private int _channels = 1;
        private int _frequency = 44100;
        private AudioDataLoadState _loadState = AudioDataLoadState.Unloaded;

        internal AudioClip()
        {
        }

        /// <summary>
        /// The stream argument is ignored in this stub: every clip gets a zeroed buffer of
        /// lengthSamples * channels floats and is Loaded at once, unlike Unity, where a streamed
        /// clip has its samples generated on the fly by a PCM reader callback.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            {
                throw new ArgumentException("AudioClip.Create: length, channels and frequency must be above 0");
            }
            var clip = new AudioClip();
            clip.name = name;
            clip._samples = lengthSamples;
            clip._channels = channels;
            clip._frequency = frequency;
            clip._data = new float[lengthSamples * channels];
            clip._loadState = AudioDataLoadState.Loaded;
            return clip;
        }

        public float length
        {
            get { return _frequency > 0 ? _samples / (float)_frequency : 0f; }
        }

        public int samples
        {
            get { return _samples; }
        }

        public int channels
        {
            get { return _channels; }
        }

        public int frequency
        {
            get { return _frequency; }
        }

        public AudioDataLoadState loadState
        {
            get { return _loadState; }
        }

        public bool LoadAudioData()
        {
            _loadState = AudioDataLoadState.Loaded;
            return true;
        }

        public bool UnloadAudioData()
        {
            _loadState = AudioDataLoadState.Unloaded;
            return true;
        }

        // Reads data.Length floats from offsetSamples on, wrapping round the clip's end.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || _loadState != AudioDataLoadState.Loaded || _data.Length == 0)
            {
                return false;
            }
            int start = ((offsetSamples * _channels) % _data.Length + _data.Length) % _data.Length;
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = _data[(start + i) % _data.Length];
            }
            return true;
        }

        // Writes data from offsetSamples on, wrapping round the clip's end.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0)
            {
                return false;
            }
            int start = ((offsetSamples * _channels) % _data.Length + _data.Length) % _data.Length;
            int n = Math.Min(data.Length, _data.Length);
            for (int i = 0; i < n; i++)
            {
                _data[(start + i) % _data.Length] = data[i];
            }
            return true;
        }

        internal override Object StandInClone()
        {
            var copy = (AudioClip)base.StandInClone();
            copy._data = (float[])_data.Clone();
            return copy;
        }
    }
}
