using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingPrimate
    {
        // ----- head: look at the look target, else glance around. The base
        // frame is the chest; for gorillas it is steadied toward _chestSteadyQ
        // by _hvK.
        void Head(float dt)
        {
            float s = size;
            _glanceAt -= dt;
            if (_glanceAt <= 0)
            {
                // Glances come more often when the ape is alert or afraid: with both at 0, the gap
                // is 1.33..5.8 s.
                _glanceAt = Rnd(0.8f, 3.5f) / (0.6f + alert + fear);
                _glance = new Vector3(Rnd(-1, 1), Rnd(-0.35f, 0.25f), 0);
            }
            // the chest frame the head looks against
            var hBase = Gorilla && _hvK > 1e-4f ? Quaternion.Slerp(_chestQ, _chestSteadyQ, 0.75f * _hvK) : _chestQ;
            // While airborne or riding, apes other than gibbons face partly up, blended by sit;
            // the later checks override this.
            var f = ((act == Act.Air || act == Act.Ride) && !Gibbon ? Vector3.Slerp(Vector3.up, Vector3.forward, Smooth(_sitK) * ChainLegK + Smooth(_lieK) * 0) : Vector3.forward);
            if ((act == Act.Air && !Gibbon && _sitK < 0.5f) || act == Act.Ride) f = (Vector3.up * 0.75f + Vector3.forward * 0.25f).normalized;
            if (act == Act.Climb) f = (Vector3.forward * 0.5f + Vector3.up * 0.6f).normalized;
            if (act == Act.Air && Gibbon) f = Vector3.Slerp((Vector3.forward + Vector3.up * GibbonLean).normalized, Vector3.forward, Smooth(_sitK));
            if (Gorilla && dt > 0)
            {                  // smooth the facing so changes of pose don't snap the head
                // A near-zero stored facing means it is uninitialised, so it starts at the current
                // facing.
                if (_face0S.sqrMagnitude < 0.5f) _face0S = f;
                _face0S = Vector3.Slerp(_face0S, f, 1f - Mathf.Exp(-dt / Mathf.Max(0.02f, 0.12f / _pace))).normalized;
                f = _face0S;
            }
            var aim = hBase * f;
            float wantYaw, wantPitch;
            if (_look.HasValue)
            {
                var want = _look.Value - _headC;
                // The local frame's up axis is f turned 90 degrees about x, so yaw and pitch stay
                // correct when f points up.
                var local = Quaternion.Inverse(Quaternion.LookRotation(aim, hBase * new Vector3(0, f.z, -f.y))) * want;
                // local.z has a 0.05 floor, so a target behind the head gives at most 85 degrees
                // of yaw instead of flipping.
                wantYaw = Mathf.Clamp(Mathf.Atan2(local.x, Mathf.Max(0.05f, local.z)) * Mathf.Rad2Deg, -85f, 85f);
                wantPitch = Mathf.Clamp(-Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, -55f, 50f);
            }
            else
            {
                wantYaw = _glance.x * (GirdleFwd + TrickAccMost * alert);
                wantPitch = _glance.y * GirdleFwd + (busy == Busy.Sleep ? 35f : busy == Busy.Groom ? 28f : 0f);
            }
            if (_trk != 0)
            {
                // during a trick, blend the gaze toward the trick's head yaw and pitch
                wantYaw = Mathf.Clamp(wantYaw * (1 - _trkW) + _trkHeadY, -85f, 85f);
                wantPitch = Mathf.Clamp(wantPitch * (1 - _trkW) + _trkHeadP, -55f, 50f);
            }
            // Gaze settles in 0.16 s at pace 1; higher pace or fear makes it faster.
            float attn = (0.16f) / (_pace * (1 + fear));
            _hYaw = Mathf.SmoothDamp(_hYaw, wantYaw, ref _hYawV, attn, float.PositiveInfinity, dt);
            _hPitch = Mathf.SmoothDamp(_hPitch, wantPitch, ref _hPitchV, attn, float.PositiveInfinity, dt);
            var hUp = hBase * new Vector3(0, f.z, -f.y);
            var headRot = Quaternion.LookRotation(aim, hUp);
            float roll = (Noise(_clock * 0.31f, 1) - 0.5f);
            _headQ = headRot * Quaternion.Euler(_hPitch, _hYaw, roll * 16);
            // head position: hang it off the neck, partly turned with the head
            var chestU = Quaternion.Slerp(_chestQ, _headQ, 0.45f);
            _headJ = _neckP + chestU * (a.head - a.neck) * s;
            _headC = _headJ + _headQ * (a.headMid - a.head) * s * headK;
            // voice: ease toward the call's level, then relax back
            _jaw = Mathf.SmoothDamp(_jaw, _jawWant, ref _jawV, _jawWant > _jaw ? 0.05f : 0.12f, float.PositiveInfinity, dt);
            _jawWant = Mathf.MoveTowards(_jawWant, 0, (dt) * 0.9f);
            // blink: random gaps, eyelids close and reopen over 160ms
            float openTarget = busy == Busy.Sleep ? 96f : busy == Busy.Sun || busy == Busy.Groomed ? 58f
                             : fear > 0.5f ? -8f : 6f;
            _blinkAt -= dt;
            if (_blinkAt <= 0) { _blinkAt = Rnd(1.8f, 6f); _blinkT = 0; }
            float shut = 0f;
            if (_blinkT >= 0)
            {
                _blinkT += dt;
                float p = _blinkT / 0.16f;
                // Each blink closes over the first 40% of 160 ms and opens over the rest: at 32
                // ms, p = 0.2 and shut = 0.5.
                shut = p < 0.4f ? p / 0.4f : 1f - (p - 0.4f) / 0.6f;
                // A negative _blinkT means no blink is running.
                if (_blinkT > 0.16f) _blinkT = -1;
            }
            float lidWant = Mathf.Lerp(openTarget, 98f, Mathf.Clamp01(shut));
            // A faster lid time during a blink keeps the 160 ms close from being smoothed away.
            _lid = Mathf.SmoothDamp(_lid, lidWant, ref _lidV, shut > 0 ? 0.012f : 0.08f, float.PositiveInfinity, dt);
        }
    }
}
