using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// A hovering craft's lean, read off how its position moves: it pitches its nose down as it
    /// speeds up forward and banks into a sideways push, easing toward that lean. Kept by value
    /// in its owner; a zero limit or ease takes the usual one.
    /// </summary>
    public struct SwingHeliAttitude
    {
        public float MaxPitch;
        public float MaxBank;
        public float Ease;

        private Vector3 _last, _vel;
        private float _pitch, _bank;
        private int _seen;

        public void Reset()
        {
            _seen = 0;
            _vel = Vector3.zero;
            _pitch = _bank = 0f;
        }

        /// <summary>The rotation for this frame from the craft's position and yaw in degrees.</summary>
        public Quaternion Step(Vector3 pos, float yawDeg, float dt)
        {
            Quaternion yaw = Quaternion.Euler(0f, yawDeg, 0f);
            if (dt <= 0f) return yaw * Quaternion.Euler(_pitch, 0f, _bank);
            Vector3 vel = _seen > 0 ? (pos - _last) / dt : Vector3.zero;
            Vector3 acc = _seen > 1 ? (vel - _vel) / dt : Vector3.zero;
            _seen = Mathf.Min(_seen + 1, 2);
            _last = pos;
            _vel = vel;
            // The lean follows speed and push in the craft's own frame: forward speed and
            // acceleration tip the nose, sideways ones bank.
            Vector3 local = Quaternion.Inverse(yaw) * (vel * 0.6f + acc * 1.5f);
            float maxP = MaxPitch > 0f ? MaxPitch : 18f, maxB = MaxBank > 0f ? MaxBank : 25f;
            float wantP = Mathf.Clamp(local.z, -maxP, maxP);
            float wantB = Mathf.Clamp(-local.x, -maxB, maxB);
            float k = 1f - Mathf.Exp(-(Ease > 0f ? Ease : 2.5f) * dt);
            _pitch = Mathf.Lerp(_pitch, wantP, k);
            _bank = Mathf.Lerp(_bank, wantB, k);
            return yaw * Quaternion.Euler(_pitch, 0f, _bank);
        }
    }
}
