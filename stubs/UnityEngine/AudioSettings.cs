// Stand-in for the Unity engine (not Unity): AudioSettings, AudioConfiguration and AudioRenderer (capture gives silence: no sound output).
using Unity.Collections;

namespace UnityEngine
{
    public enum AudioSpeakerMode
    {
        Mono = 1,
        Stereo = 2,
        Quad = 3,
        Surround = 4,
        Mode5point1 = 5,
        Mode7point1 = 6,
        Prologic = 7
    }

    public struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
    }

    public sealed class AudioSettings
    {
        public static int outputSampleRate
        {
            get { return 48000; }
        }

        public static double dspTime
        {
            get { return Time.realtimeSinceStartupAsDouble; }
        }

        public static AudioConfiguration GetConfiguration()
        {
            return new AudioConfiguration { speakerMode = AudioSpeakerMode.Stereo };
        }
    }

    public class AudioRenderer
    {
        private static bool _running;

        public static bool Start()
        {
            if (_running)
            {
                return false;
            }
            _running = true;
            return true;
        }

        public static bool Stop()
        {
            bool was = _running;
            _running = false;
            return was;
        }

        // Sample frames that one captured frame (Time.captureDeltaTime) holds at the output rate.
        public static int GetSampleCountForCaptureFrame()
        {
            if (!_running)
            {
                return 0;
            }
            return Mathf.RoundToInt(Time.captureDeltaTime * AudioSettings.outputSampleRate);
        }

        // Fills the buffer with silence: nothing is mixed.
        public static bool Render(NativeArray<float> buffer)
        {
            if (!_running)
            {
                return false;
            }
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = 0f;
            }
            return true;
        }
    }
}
