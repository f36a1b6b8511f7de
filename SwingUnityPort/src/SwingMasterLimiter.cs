using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// A peak limiter on the listener's mix: when a sample would pass the ceiling the gain drops
    /// at once to hold it there, then recovers slowly toward unity.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SwingMasterLimiter : MonoBehaviour
    {
        const float Ceiling = 0.95f;
        const float Release = 0.0002f;   // gain regained per sample, about a tenth of a second to recover fully
        float _gain = 1f;

        void OnAudioFilterRead(float[] data, int channels)
        {
            for (int i = 0; i < data.Length; i++)
            {
                float peak = Mathf.Abs(data[i]) * _gain;
                if (peak > Ceiling) _gain = Ceiling / Mathf.Abs(data[i]);
                data[i] *= _gain;
                if (_gain < 1f) _gain = Mathf.Min(1f, _gain + Release);
            }
        }
    }
}
