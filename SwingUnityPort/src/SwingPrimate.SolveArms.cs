/*
 * Poses a primate rig each frame. Limbs follow timed swings or free easing, and Solve turns the
 * trunk pose into spine, neck, head, arm, leg and tail bone transforms. Inertia captures the pose
 * as last drawn (_Pd, _Qd, limb points and hand directions), and the next Solve turns that capture
 * into offsets that fade by weight _iw over _inertDur. Solve must set _C, _chestQ, _S, _Hp and _iw
 * before Arm, Leg and Tail run, because those read them. Elbows come from two-bone IK that
 * remembers each limb's last bend direction, which keeps the solution from flipping between
 * branches.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort {
    public sealed partial class SwingPrimate
    {
        /// <summary>
        /// Moves a swinging limb from its from-pose (f*) to its planted pose (p*) over l.dur
        /// seconds; it returns at once when the limb isn't swinging.
        /// </summary>
        void StepLimb(Limb l, float dt)
        {
            if (!l.swing) return;
            // l.s is left unclamped so the end test below still sees overshoot. For example, dur
            // 0.4 and dt 0.1 add 0.25 per call, so the swing ends on the fourth call.
            l.s += dt / l.dur;
            float t = Mathf.Clamp01(l.s), sm = Smooth(t);
            Vector3 p = Vector3.Lerp(l.fAt, l.pAt, sm);
            // The lift direction blends the negated normals linearly in t, not smoothed. The hump
            // is zero at both ends and full at t=0.5, where sin(t·π)=1.
            p += (-l.fN * (1f - t) + -l.pN * t).normalized * (l.lift * Mathf.Sin(t * Mathf.PI));
            l.at = p;
            l.dir = Vector3.Slerp(l.fDir, l.pDir, sm).normalized;
            l.n = Vector3.Slerp(l.fN, l.pN, sm).normalized;
            // The grip loosens mid-swing: at t=0.5 flick is 0.45, so curl drops to 55% of its
            // blended value, and it returns to full at both ends.
            float flick = Mathf.Sin(t * Mathf.PI) * 0.45f;
            l.curl = Mathf.Lerp(l.fCurl, l.pCurl, sm) * (1f - flick);
            // On completion every channel snaps to the planted pose, so no blend residue remains,
            // and the limb is marked down.
            if (l.s >= 1f)
            {
                l.swing = false;
                l.down = true;
                l.at = l.pAt;
                l.dir = l.pDir;
                l.n = l.pN;
                l.curl = l.pCurl;
                // A grab sound plays only for an arm landing on pKind 1 while not _far, and at
                // most once per 0.18 s of _clock. The clip depends on whether the current pole is
                // a tree. The second and fourth arguments scale by √size and 1/√size, so size 4
                // gives 0.56 and 0.5.
                if (l.pKind == 1 && l.arm && !_far && (_clock - _grabAt) > 0.18f)
                {
                    _grabAt = _clock;
                    Sound(_pole != null && _pole.tree ? "monkey_branch_shake" : "monkey_grab_wood",
                          0.28f * Mathf.Sqrt(size), 3f, 1f / Mathf.Sqrt(size));
                }
            }
        }
        /// <summary>
        /// Eases a free limb toward its wanted pose (w*). Position uses SmoothDamp with velocity in
        /// l.v, which is zeroed on first use. Direction, normal and curl use an exponential rate k
        /// = 1 − exp(−dt/(0.8·time)), so dt 0.02 and time 0.1 give k ≈ 0.22. Clearing swing stops
        /// StepLimb from also driving the limb.
        /// </summary>
        void FreeEase(Limb l, float dt, float time)
        {
            if (!l.vInit) { l.vInit = true; l.v = Vector3.zero; }
            l.at = Vector3.SmoothDamp(l.at, l.wAt, ref l.v, time, float.PositiveInfinity, dt);
            float k = 1f - Mathf.Exp(-dt / Mathf.Max(0.01f, time * 0.8f));
            l.dir = Vector3.Slerp(l.dir, l.wDir, k).normalized;
            l.n = Vector3.Slerp(l.n, l.wN, k).normalized;
            l.curl = Mathf.Lerp(l.curl, l.wCurl, k);
            l.swing = false;
        }
        /// <summary>
        /// Records the drawn trunk pose and tracking rotation for the next Solve to fade from. The
        /// duration is floored at 0.05 s, so the fade never divides by zero.
        /// </summary>
        void Inertia(float dur)
        {
            _inertP = _Pd; _inertQ = _Qd; _inertTrkR = _trkRd;
            for (int i = 0; i < 4; i++)
            {
                // If a capture is still pending and a.clav > 0, the earlier limb capture is kept.
                // Otherwise the hand is stored as drawn, including any inertia offset still
                // fading.
                _inertL[i] = _inertPending && a.clav > 0f
                    ? _inertL[i]
                    : _L[i].at + _offL[i] * _iw;
                _inDir[i] = _dirDrawn[i]; _inN[i] = _nDrawn[i];
            }
            _inertPending = true;
            _inertDur = Mathf.Max(0.05f, dur);
        }
        /// <summary>
        /// The stored drawn direction counts as set only if its squared length is over 0.5; a
        /// cleared zero vector falls back to now.
        /// </summary>
        Vector3 DrawnDir(int i, Vector3 now) { return a.clav > 0f && _dirDrawn[i].sqrMagnitude > 0.5f ? _dirDrawn[i] : now; }
        Vector3 DrawnN(int i, Vector3 now) { return a.clav > 0f && _nDrawn[i].sqrMagnitude > 0.5f ? _nDrawn[i] : now; }
        /// <summary>
        /// Builds the whole body pose for one frame. It applies inertia offsets, tracking rotation,
        /// gait arcs and the hip-lag spring to the trunk, then places shoulders and hips, shrugs
        /// and draws the body toward a stretched grip, and finally writes bones from the spine
        /// outward.
        /// </summary>
        void Solve(float dt)
        {
            float s = size; _solveDt = dt;
            // Tracking rotation applies only on the ground with _trk nonzero.
            bool track = _trk != 0 && act == Act.Ground;
            if (_inertPending)
            {
                // The capture holds the tracked pose, so it is first un-rotated about the last
                // pivot by the inverse of the tracking rotation it had. Its offsets then compare
                // against the untracked _P and _Q.
                if (track)
                {
                    Quaternion dR = Quaternion.Inverse(_inertTrkR);
                    _inertP = _trkPiv + dR * (_inertP - _trkPiv);
                    _inertQ = dR * _inertQ;
                }
                _offP = _inertP - _P;
                // _offQ left-multiplies _Q to give the captured rotation; it is later scaled by
                // slerping from identity.
                _offQ = _inertQ * Quaternion.Inverse(_Q);
                for (int i = 0; i < 4; i++) { _offL[i] = _inertL[i] - _L[i].at; _offDir[i] = _inDir[i]; _offN[i] = _inN[i]; }
                _offTurn = a.clav > 0f;
                _inertPending = false;
                _inertT = 0f;
            }
            // Limbs with a job to do (pin, reach, re-ease) own their own path,
            // so the inertia share is zero for them.
            for (int i = 0; i < 2; i++)
                if (_pinOn[i] || _reachOn[i] || _easeT[i] > 0f) _offL[i] = Vector3.zero;
            // While _clK is above 0.5, gripping hands and planted feet hold their exact points.
            // Feet use _offL slots 2 and 3.
            if (_clK > 0.5f)
                for (int i = 0; i < 2; i++)
                {
                    if (grip[i].HasValue) _offL[i] = Vector3.zero;
                    if (footAt[i].HasValue) _offL[2 + i] = Vector3.zero;
                }
            // _iw falls from 1 to 0 along a smoothed curve over _inertDur. _inertT = −1 then marks
            // the fade done, so this block is skipped until the next capture.
            _iw = 0f;
            if (_inertT >= 0f)
            {
                _inertT += dt;
                float t = Mathf.Clamp01(_inertT / _inertDur);
                _iw = 1f - Smooth(t);
                if (t >= 1f) _inertT = -1f;
            }
            Vector3 P = _P; Quaternion Q = _Q;
            if (_iw > 0f) { P += _offP * _iw; Q = Quaternion.Slerp(Quaternion.identity, _offQ, _iw) * Q; }
            if (_driven) BlowTrunk(ref P, ref Q);
            // The tracking pivot is body point TrickMid. _trkRd records the rotation actually
            // applied (identity when not tracking) so Inertia can undo it.
            _trkPiv = P + Q * TrickMid;
            if (track) { P = _trkPiv + _trkR * (P - _trkPiv); Q = _trkR * Q; }
            _trkRd = track ? _trkR : Quaternion.identity;
            // _Pd and _Qd are the drawn trunk pose after inertia and tracking but before gait
            // arcs; Inertia reads them.
            _Pd = P; _Qd = Q;
            // Trunk arc, smoothed so gait flips blend rather than snap.
            if (dt > 0f) _hvK = Mathf.SmoothDamp(_hvK, act == Act.Ground ? 1f : 0f, ref _hvKV, 0.08f, float.PositiveInfinity, dt);
            Quaternion hipsQ = Q; float arcH = _hvH, arcF = _hvF;
            if (Gorilla)
            {
                // The term √(x²+0.026²) − 0.026 is a smoothed |x| that is zero at zero roll. A 30°
                // roll gives x = 0.5 and a term of ≈0.475, which is then scaled by the rig's
                // shoulder or hip x offset and size.
                float ch = Mathf.Sin(_gChRoll * Mathf.Deg2Rad), hp = Mathf.Sin(_gHipRoll * Mathf.Deg2Rad);
                arcF -= (Mathf.Sqrt(ch * ch + 0.026f * 0.026f) - 0.026f)
                        * Mathf.Abs(a.shoulder[1].x) * s;
                arcH -= (Mathf.Sqrt(hp * hp + 0.026f * 0.026f) - 0.026f)
                        * Mathf.Abs(a.hip[1].x) * s;
            }
            // Raises P by the hip arc and pitches the hips about their right axis by atan2((arcF −
            // arcH)·_hvK, trunk·s). Unequal front and hip arcs therefore tilt the trunk.
            if (_hvK > 1e-4f && (Mathf.Abs(arcH) + Mathf.Abs(arcF)) > 1e-7f)
            {
                P += Up * (arcH * _hvK);
                hipsQ = Quaternion.AngleAxis(-Mathf.Atan2((arcF - arcH) * _hvK, a.trunk * s) * Mathf.Rad2Deg,
                    hipsQ * Vector3.right) * hipsQ;
            }
            // Breath is sampled before the phase advances. Fear raises the rate, to 1.8× at fear
            // 1, and the phase wraps into [0, 2π).
            float breath = Mathf.Sin(_breathAt);
            _breathAt = Mathf.Repeat(_breathAt + dt * _breathRate * Mathf.PI * 2f * (1f + fear * 0.8f), Mathf.PI * 2f);
            // Flex is split 35% to the hips with opposite sign and 65% to the chest, twist is
            // split evenly, and breath adds up to 0.9° of chest pitch.
            _hipsQ = hipsQ * Quaternion.Euler(-_flex * 0.35f, -_twist * 0.5f, 0f);
            _chestQ = hipsQ * Quaternion.Euler(_flex * 0.65f + breath * 0.9f, _twist * 0.5f, _lean);
            _chestSteadyQ = _chestQ;
            float hvW = Gorilla ? _hvK : 0f;
            if (act != Act.Ground) _hipYawW = float.NaN;
            if (hvW > 1e-4f)
            {
                // _chestSteadyQ is built from Q without the gorilla gait roll and yaw, while hips
                // and chest receive the gait angles scaled by hvW.
                _chestSteadyQ = Q * Quaternion.Euler(_flex * 0.65f + breath * 0.9f, _twist * 0.5f,
                    _lean - 1.5f * _turnLead * hvW);
                _hipsQ = hipsQ * Quaternion.Euler(-_flex * 0.35f - _gHipFlex * hvW, -_twist * 0.5f - _gHipRoll * hvW,
                    -_gHipYaw * hvW);
                _chestQ = hipsQ * Quaternion.Euler(_flex * 0.65f + breath * 0.9f + _gChFlex * hvW,
                    _twist * 0.5f - _gChRoll * hvW,
                    _lean - _gChYaw * hvW);
            }
            if (_driven) BlowGirdles();
            if (_clK > 1e-4f)
            {
                _hipsQ *= Quaternion.Euler(_clHip * _clK);
                _chestQ *= Quaternion.Euler(_clCh * _clK);
                // Without gorilla gait, the steady chest follows the climb-adjusted chest.
                if (hvW <= 1e-4f) _chestSteadyQ = _chestQ;
            }
            Quaternion pelv = Quaternion.Slerp(_hipsQ, _chestQ, 0.5f);
            if (hvW > 1e-4f)
            {
                if (Mathf.Abs(_gTilt) > 1e-5f) pelv *= Quaternion.Euler(_gTilt * hvW, 0f, 0f);
                // The trunk shifts sideways in proportion to the chest-minus-hip yaw in radians,
                // times trunk·s·0.6/8.
                P += hipsQ * Vector3.right * ((_gChYaw - _gHipYaw) * hvW * Mathf.Deg2Rad * a.trunk * s * 0.6f / 8f);
            }
            _C = P + pelv * (a.chest - a.pelvis) * s;
            // Lagging hip-yaw follower — see SwingSpine.Spring.
            if (dt > 0f)
            {
                float w = HipLagW;
                SwingSpine.Spring(ref _lagR.x, ref _lagV.x, _lagWant.x, w, 0.45f, dt);
                SwingSpine.Spring(ref _lagR.y, ref _lagV.y, _lagWant.y, w, 0.45f, dt);
                SwingSpine.Spring(ref _lagR.z, ref _lagV.z, _lagWant.z, w, 0.45f, dt);
            }
            float lm = _lagR.magnitude;
            if (lm > 1e-5f)
            {
                // The lag vector is applied as an axis-angle rotation about the chest point,
                // moving the hips and P around it.
                Quaternion lq = Quaternion.AngleAxis(lm * Mathf.Rad2Deg, _lagR / lm);
                P = _C + lq * (P - _C);
                _hipsQ = lq * _hipsQ;
            }
            _Ph = P;
            _neckP = _C + _chestQ * (a.neck - a.chest) * s;
            for (int i = 0; i < 2; i++)
            {
                _S[i] = _C + _chestQ * (a.shoulder[i] - a.chest) * s;
                _Hp[i] = P + _hipsQ * (a.hip[i] - a.pelvis) * s;
            }
            Vector3 shU = _chestQ * Vector3.up;
            // hup = clamp01(dot(hand direction, chest up)·1.4 − 0.2). A level hand gives 0, and a
            // hand 45° up gives 0.79. With clavicles the result feeds _Ssearch for Girdle; without
            // them the shoulders move directly.
            if (a.clav > 0f)
            {
                for (int i = 0; i < 2; i++)
                {
                    Vector3 rel = _L[i].at + _offL[i] * _iw - _S[i];
                    Vector3 outw = _chestQ * Vector3.right * (i == 0 ? -1f : 1f);
                    float hup = Mathf.Clamp01(Vector3.Dot(rel.normalized, shU) * 1.4f - 0.2f);
                    _Ssearch[i] = _S[i] + (shU + outw * 0.36f) * (hup * Shrug);
                }
            }
            if (a.clav > 0f)
            {
                Girdle(dt);
            }
            else
            {
                for (int i = 0; i < 2; i++)
                {
                    Vector3 rel = _L[i].at + _offL[i] * _iw - _S[i];
                    float hup = Mathf.Clamp01(Vector3.Dot(rel.normalized, shU) * 1.4f - 0.2f);
                    Vector3 outw = _chestQ * Vector3.right * (i == 0 ? -1f : 1f);
                    _S[i] += (shU + outw * 0.36f) * (hup * Shrug);
                }
            }
            // _Spre keeps the shoulders from before any draw-up shift.
            _Spre[0] = _S[0]; _Spre[1] = _S[1];
            if (a.clav > 0f && Close(ref P))
            { _drawUp = Vector3.zero; _drawUpV = Vector3.zero; }
            else
            {
                Vector3 drawT = Vector3.zero;
                // When hanging held, the main gripping arm is used, or else whichever hand grips.
                // If the hand lies beyond 99.5% of arm length, the trunk is drawn toward it by the
                // excess. For an arm of length 1 and a hand 1.1 away, that is 0.105 along the hand
                // direction, smoothed over 0.12 s.
                if (act == Act.Hang && _held && !_heldOnHim)
                {
                    // Range test on the main arm only.
                    int idx = grip[Mathf.Clamp(heldMain, 0, 1)].HasValue ? Mathf.Clamp(heldMain, 0, 1)
                        : (grip[0].HasValue ? 0 : grip[1].HasValue ? 1 : -1);
                    if (idx >= 0 && _L[idx].down)
                    {
                        float un = (a.upper + a.fore) * s * 0.995f;
                        Vector3 rel = _L[idx].at + _offL[idx] * _iw - _S[idx];
                        float over = rel.magnitude - un;
                        if (over > 1e-4f) drawT = rel.normalized * over;
                    }
                }
                _drawUp = dt > 0f
                    ? Vector3.SmoothDamp(_drawUp, drawT, ref _drawUpV, 0.12f, float.PositiveInfinity, dt)
                    : drawT;
                if (_drawUp.sqrMagnitude > 1e-8f)
                {
                    Vector3 shift = _drawUp;
                    // The shift moves every trunk point already computed, so shoulders and hips
                    // stay consistent with P.
                    P += shift; _C += shift; _Ph += shift; _neckP += shift;
                    for (int i = 0; i < 2; i++) { _S[i] += shift; _Hp[i] += shift; }
                }
            }
            // Head runs before the neck solve because it sets _headJ and _headQ. Back fills
            // _spine, which the loop below reads.
            Head(dt);
            Back(dt, P, breath);
            Set(0, P, _hipsQ);
            // Per-kind correction rotations are appended to spine bones 1–5 when the kind has
            // them.
            Quaternion[] fix = _backFix[(int)kind];
            for (int i = 1; i < 6; i++)
                Set(SwingPrimateBody.SpineBones[i], _spine.pos[i], fix != null ? _spine.rot[i] * fix[i] : _spine.rot[i]);
            Set(2, _C, _chestQ);
            // The neck base rotation sits a quarter of the way from chest to head.
            Quaternion headTrunkQ = Quaternion.Slerp(_chestQ, _headQ, 0.25f);
            _neck.Solve(_neckP, headTrunkQ, _headJ, _headQ, dt);
            Set(3, _neckP, headTrunkQ);
            Set(36, _neck.pos[1], _neck.rot[1]);
            Set(4, _headJ, _headQ);
            // Jaw and eye points are offset from the head joint by the rig vectors scaled by
            // headK. The jaw opens by _jaw times 34 for Gibbon.
            Set(5, _headJ + _headQ * (a.jaw - a.head) * s * headK,
                _headQ * Quaternion.Euler(_jaw * (Gibbon ? 34f : TrickAccMost), 0f, 0f));
            Set(6, _headJ + _headQ * (a.eye - a.head) * s * headK,
                _headQ * Quaternion.Euler(_lid, 0f, 0f));
            // Arms and legs come last because they read the final shoulders, hips and chest.
            for (int i = 0; i < 2; i++) Arm(i);
            LegChains(dt);
            for (int i = 0; i < 2; i++) Leg(i);
            Tail(dt);
            // Body-local read targets.
            if (track)
            {
                Quaternion inv = Quaternion.Inverse(_trkR);
                for (int i = 0; i < 2; i++)
                {
                    _trkSu[i] = _trkPiv + inv * (_S[i] - _trkPiv);
                    _trkHu[i] = _trkPiv + inv * (_Hp[i] - _trkPiv);
                }
            }
            else for (int i = 0; i < 2; i++) { _trkSu[i] = _S[i]; _trkHu[i] = _Hp[i]; }
        }
        // ------------------------------------------------------------------
        // Spine
        // ------------------------------------------------------------------
        void Back(float dt, Vector3 P, float br)
        {
            // Sums a bow (bw) and side curve (cw) from the current act, adds _trkCurl and the
            // decaying landing bow, and clamps before scaling by size. It then sets up the spine
            // spring and solves it between hips and chest.
            float bw = 0f, cw = 0f;
            switch (act)
            {
                case Act.Ground:
                {
                    // Sit and lie weights reduce gait bob: uk is the share that is neither sitting
                    // nor lying.
                    float sk = Smooth(_sitK), lk = Smooth(_lieK), uk = (1f - sk) * (1f - lk);
                    float cycF = _phase - Mathf.Floor(_phase);
                    if (Gibbon)
                    {
                        float bw2 = _bob * uk;
                        cw -= 0.006f * bw2 * Mathf.Cos(2 * Mathf.PI * (cycF - 0.31f));
                        bw += 0.0015f * bw2 * Mathf.Cos(4 * Mathf.PI * cycF);
                    }
                    else
                    {
                        float bc = _bob * (1f - _runK) * uk, rb = _bob * _runK * uk;
                        if (!Gorilla)
                        {
                            cw += 0.005f * bc * Mathf.Cos(2 * Mathf.PI * cycF);
                            bw += 0.0015f * bc * Mathf.Cos(4 * Mathf.PI * cycF);
                            float fl = -Mathf.Sin(2 * Mathf.PI * cycF);
                            // Running bows on one half of the cycle at 0.014 and on the other at
                            // 0.007, so the two halves differ.
                            bw += rb * (fl > 0f ? 0.014f : 0.007f) * fl;
                        }
                    }
                    // The sitting rest bow depends on busy, and Song gives a slight back arch.
                    float quiet = busy == Busy.Sleep ? 0.022f
                        : (busy == Busy.Groom || busy == Busy.Eat) ? 0.012f
                        : busy == Busy.Groomed ? 0.009f : busy == Busy.Song ? -0.004f : 0.006f;
                    bw += sk * (1f - lk) * quiet;
                    if (busy == Busy.Groomed) cw += sk * 0.012f * (Noise(_clock * 0.22f, 5) - 0.5f);
                    // The scratch lean side is fixed by seed parity.
                    if (busy == Busy.Scratch) cw += sk * (((seed & 1) == 1) ? -0.006f : 0.006f);
                    cw += lk * 0.011f * _sprawlSide;
                    break;
                }
                case Act.Climb:
                    bw += 0.006f + 0.007f * Mathf.Sin(_climbPh * Mathf.PI * 4f);
                    cw -= 0.005f * Mathf.Sin(_climbPh * Mathf.PI * 2f);
                    break;
                case Act.Shift:
                    // The shift bow rises and falls once over _dur and is zero at both ends; the
                    // Max guards avoid dividing by zero.
                    bw += 0.012f * Mathf.Sin(Mathf.Clamp01(_t / Mathf.Max(0.001f, _dur)) * Mathf.PI);
                    break;
                case Act.Leap:
                    // The leap bow builds toward 0.012 during the crouch, then runs from −0.012 to
                    // 0.008 over _leapT in flight.
                    bw += !_flying ? 0.012f * Smooth(_t / Mathf.Max(0.001f, _crouch))
                        : Mathf.Lerp(-0.012f, 0.008f, Mathf.Clamp01(_t / Mathf.Max(0.001f, _leapT)));
                    break;
                case Act.BarLeap:
                    bw += !_flying ? 0.008f * Smooth(_t / Mathf.Max(0.001f, _pullT)) : -0.008f;
                    break;
                case Act.Hang:
                    if (Gorilla && _held)
                    {
                        // If the main arm isn't gripping, the other arm becomes main. With a wall,
                        // the side curve follows the height difference between the grips along
                        // chest up, relative to BoundStance·size. Without one, the curve leans
                        // toward the main arm, and the bow opposes forward held velocity
                        // normalised by 3·√size.
                        bool both = grip[0].HasValue && grip[1].HasValue;
                        int main = Mathf.Clamp(heldMain, 0, 1);
                        if (!grip[main].HasValue) main = 1 - main;
                        float dirR = main == 1 ? 1f : -1f;
                        float w = both ? 1f - Mathf.Clamp01(heldShare) : 1f;
                        if (heldWall.HasValue)
                        {
                            bw += 0.004f;
                            if (_clK > 1e-3f)
                                bw += 0.006f * _clK * _clAmp * -Mathf.Cos(Mathf.PI * 4f * (_clPh - _clTouchR));
                            if (both)
                                cw += 0.01f * Mathf.Clamp(Vector3.Dot(grip[1].Value - grip[0].Value,
                                    _chestQ * Vector3.up) / (BoundStance * size), -1f, 1f);
                            else cw += 0.007f * dirR;
                        }
                        else
                        {
                            cw += 0.009f * dirR * w;
                            bw -= 0.008f * Mathf.Clamp(Vector3.Dot(_heldVs, _chestQ * Vector3.forward)
                                / (3f * Mathf.Sqrt(Mathf.Max(1f, size))), -1f, 1f);
                        }
                    }
                    break;
                case Act.Ride:
                {
                    bw += 0.01f;
                    // The rider's trunk follows the mount's stride phase.
                    SwingPrimate mt = mother;
                    if (mt != null && mt.act == Act.Ground)
                    {
                        float mp = mt._phase - Mathf.Floor(mt._phase);
                        bw += 0.004f * mt._bob * Mathf.Cos(4 * Mathf.PI * mp);
                        cw += 0.004f * mt._bob * Mathf.Cos(2 * Mathf.PI * mp);
                    }
                    break;
                }
            }
            bw += _trkCurl;
            // The landing bow decays with a 0.14 s time constant, so about 37% is left after 0.14
            // s.
            bw += _landB; _landB *= Mathf.Exp(-dt / 0.14f);
            float s = size;
            bw = Mathf.Clamp(bw, -0.02f, 0.03f) * s;
            cw = Mathf.Clamp(cw, -0.02f, 0.02f) * s;
            float f = 0.0022f * s * br * (1f + fear);
            if (Gorilla) f *= 0.5f * (act == Act.Ground ? 1f - 0.8f * _gGo : 1f);
            _spine.k = _kSpine;
            // The spring frequency falls with √size above size 1, so a non-gibbon at size 4 gets
            // 1.7 Hz. The climb blend below can raise it toward 2.2·_clHz, capped at 4 Hz.
            _spine.hz = (Gibbon ? 3.0f : 3.4f) / Mathf.Sqrt(Mathf.Max(1f, size));
            _spine.zeta = 0.55f;   // settles over several frames — no instant snap to rest
            _spine.stiffA = ChainTrunkZ; _spine.stiffB = 1f;
            _spine.Bow(bw, cw).Breathe(f);
            if (_clK > 1e-3f)
                _spine.hz = Mathf.Lerp(_spine.hz, Mathf.Clamp(2.2f * _clHz, _spine.hz, 4f), _clK);
            if (Gorilla)
            {
                GorillaBack();
                GorillaClimbBack();
                ClimbBack();
            }
            if (_driven) BlowBack();
            _spine.Solve(P, _hipsQ, _C, _chestQ, dt);
        }
        float HipLagW
        {
            // The divisor only starts to grow above size 2; size 8 halves the rate.
            get { return 3f * Mathf.PI * _kSpine / Mathf.Sqrt(Mathf.Max(1f, size * 0.5f)); }
        }
        // Reset for determinism: load, body mode, or state restore must produce the same pose
        // as a solver that never ran.
        void ResetSpine() { _spine.Reset(); _neck.Reset(); _lagR = _lagV = _lagWant = Vector3.zero; _landB = 0f; }
        void Set(int b, Vector3 p, Quaternion q)
        {
            Transform t = _b[b];
            // Bone slots without a transform are skipped.
            if (t != null) t.SetPositionAndRotation(p, q);
        }
        /// <summary>Constrained direction + reference roll: dir the bone's +Y, and the roll
        /// toward ref projected perpendicular — roll never free-floats.</summary>
        void Aim(int b, Vector3 p, Vector3 dir, Vector3 refW)
        {
            if (dir.sqrMagnitude < 1e-12f) dir = Vector3.up;
            dir.Normalize();
            // The roll reference is projected perpendicular to dir; if it was parallel, a cross
            // with world right, then world forward, is used instead. _invBind maps the resulting
            // frame into the bone's rest frame.
            refW -= dir * Vector3.Dot(refW, dir);
            if (refW.sqrMagnitude < 1e-10f) refW = Vector3.Cross(dir, Vector3.right);
            if (refW.sqrMagnitude < 1e-10f) refW = Vector3.Cross(dir, Vector3.forward);
            Set(b, p, Quaternion.LookRotation(refW.normalized, dir) * _invBind[(int)kind][b]);
        }
        /// <summary>Two-bone IK held on a continuous solution branch.</summary>
        Vector3 IKKept(Vector3 root, Vector3 target, float l1, float l2, Vector3 pole, int k)
        {
            // Blends the pole's perpendicular part with the last bend, weighting the old bend by 1
            // − off, where off = |perp|/(0.35·|pole|). For a pole of length 1 with a perpendicular
            // part of 0.175, the two weigh half each. The raw pole is used when the target sits on
            // the root or k is out of range.
            Vector3 axis = target - root;
            float d = axis.magnitude;
            if (d > 1e-5f && k >= 0 && k < _bendWas.Length)
            {
                Vector3 w = axis / d;
                Vector3 was = pole - w * Vector3.Dot(pole, w);
                Vector3 prev = _bendWas[k]; prev -= w * Vector3.Dot(prev, w);
                float pm = Mathf.Max(0.0001f, pole.magnitude);
                float off = Mathf.Clamp01(was.magnitude / (0.35f * pm));
                Vector3 acc = was.sqrMagnitude > 1e-10f ? was.normalized : Vector3.zero;
                if (prev.sqrMagnitude > 1e-6f && off < 1f) acc = acc * off + prev.normalized * (1f - off);
                if (acc.sqrMagnitude > 1e-8f)
                {
                    acc.Normalize();
                    // Pole-turn bound: bleeds at 420 °/s, only when a previous pole direction exists.
                    if (a.clav > 0f && _solveDt > 0f && prev.sqrMagnitude > 1e-6f)
                    {
                        // The turn limit is 420°/s, which is 7° at dt 1/60. A 21° change then
                        // moves one third of the way, is re-projected and renormalised, and is
                        // kept as the new bend.
                        float chg = Vector3.Angle(prev, acc), lim = 420f * _solveDt;
                        if (chg > lim)
                        {
                            acc = Vector3.Slerp(prev.normalized, acc, lim / chg);
                            acc -= w * Vector3.Dot(acc, w);
                            acc = acc.sqrMagnitude > 1e-8f ? acc.normalized : prev.normalized;
                        }
                    }
                    _bendWas[k] = acc;
                    return IK(root, target, l1, l2, acc);
                }
            }
            return IK(root, target, l1, l2, pole);
        }
        static Vector3 IK(Vector3 root, Vector3 target, float l1, float l2, Vector3 pole)
        {
            Vector3 axis = target - root;
            float d = axis.magnitude;
            // A target on the root has no axis, so the elbow is placed along the pole at upper
            // length.
            if (d < 1e-5f) return root + pole.normalized * l1;
            Vector3 w = axis / d;
            Vector3 bend = pole - w * Vector3.Dot(pole, w);
            if (bend.sqrMagnitude < 1e-8f) bend = Vector3.Cross(w, Vector3.right);
            if (bend.sqrMagnitude < 1e-8f) bend = Vector3.Cross(w, Vector3.forward);
            bend.Normalize();
            // The distance is clamped to [|l1−l2|, 0.9995·(l1+l2)] so acos stays defined and the
            // limb never locks straight. With l1 = l2 = d = 1 the cosine is 0.5, giving 60°, and
            // the elbow sits 0.5 along the axis and 0.866 along the bend.
            float dd = Mathf.Clamp(d, Mathf.Abs(l1 - l2) + 0.0001f, (l1 + l2) * 0.9995f);
            float ang = Mathf.Acos(Mathf.Clamp((l1 * l1 + dd * dd - l2 * l2) / (2f * l1 * dd), -1f, 1f));
            return root + w * (l1 * Mathf.Cos(ang)) + bend * (l1 * Mathf.Sin(ang));
        }

        /// <summary>
        /// Places one arm. It clamps the hand to reach, builds the elbow pole, solves the elbow
        /// with the bend remembered in slot i, aims the upper and fore bones, then sets the wrist
        /// and two finger segments.
        /// </summary>
        void Arm(int i)
        {
            float s = size;
            Limb l = _L[i];
            Vector3 R = _chestQ * Vector3.right, Fw = _chestQ * Vector3.forward, U = _chestQ * Vector3.up;
            Vector3 outw = i == 0 ? -R : R;
            Vector3 S = _S[i];
            float lu = a.upper * s, lf = a.fore * s;
            Vector3 hand = l.at + _offL[i] * _iw;
            Vector3 des = hand - S;
            float reach = (lu + lf) * 0.9995f;
            if (des.magnitude > reach)
                hand = S + des.normalized * reach;
            // The default pole points outward, back and down. Climbing blends it by _clK toward
            // another direction, and a driven elbow blends it toward elbowTo, both keeping the
            // pole's length.
            Vector3 pole = outw * 0.6f - Fw * 0.45f - U * 0.5f;
            if (_clK > 1e-3f)
                pole = Vector3.Slerp(pole.normalized, (outw * 0.45f - Fw * BoundStance - U * ChainLegK).normalized, _clK) * pole.magnitude;
            if (_driven && elbowK[i] > 0f && elbowTo[i].sqrMagnitude > 1e-6f)
                pole = Vector3.Slerp(pole.normalized, elbowTo[i].normalized,
                           Mathf.Clamp01(elbowK[i])) * pole.magnitude;
            Vector3 gn = _held && grip[i].HasValue && gripN != null && i < gripN.Length ? gripN[i]
                       : i < reachN.Length ? reachN[i] : Vector3.zero;
            if (gn.sqrMagnitude > 0.5f)
            {
                // Only a grip normal whose horizontal part is at least half its length counts. The
                // pole's component along it is raised to 0.4 of the pole length, so a component of
                // 0.1 on a pole of length 1 adds 0.3 along gf.
                Vector3 gf = gn; gf.y = 0f;
                if (gf.sqrMagnitude > 0.25f)
                {
                    gf.Normalize();
                    // The elbow bend is pushed toward the grip normal's horizontal side
                    // before the solve.
                    float pLen = pole.magnitude, add = Vector3.Dot(pole, gf);
                    if (add < 0.4f * pLen) pole += gf * (0.4f * pLen - add);
                }
            }
            Vector3 E = IKKept(S, hand, lu, lf, pole, i);
            _E[i] = E;
            Vector3 d1 = (E - S).normalized, d2 = (hand - E).normalized;
            Vector3 nrm = Vector3.Cross(d1, d2);
            // A straight arm defines no bend plane, so −R serves as the roll normal.
            if (nrm.sqrMagnitude < 1e-6f) nrm = -R;
            else nrm.Normalize();
            Vector3 clw = _C + _chestQ * (a.scap[i] - a.chest) * s;
            if (a.clav > 0f)
            {
                Quaternion dq = _chestQ * GirdleBone(i);
                Set(SwingPrimateBody.ArmBone(i, 0),
                    S + dq * ((a.scap[i] - a.shoulder[i]) * s), dq);
            }
            else Aim(SwingPrimateBody.ArmBone(i, 0), clw, S - clw, U);
            Aim(SwingPrimateBody.ArmBone(i, 1), S, d1, Vector3.Cross(nrm, d1));
            Aim(SwingPrimateBody.ArmBone(i, 2), E, d2, Vector3.Cross(nrm, d2));
            Vector3 dir = l.dir.normalized, n = l.n;
            // While inertia fades, hand direction and normal blend toward the captured ones,
            // except on limbs that are pinned, reaching or easing.
            if (_offTurn && _iw > 0f
                && !_pinOn[i] && !_reachOn[i] && _easeT[i] <= 0f
                && _offDir[i].sqrMagnitude > 0.5f)
            {
                dir = Vector3.Slerp(dir, _offDir[i], _iw).normalized;
                n = Vector3.Slerp(n, _offN[i], _iw);
            }
            // These are stored before orthogonalising; Inertia captures them, and DrawnDir and
            // DrawnN read them.
            _dirDrawn[i] = dir; _nDrawn[i] = n;
            n -= dir * Vector3.Dot(n, dir);
            if (n.sqrMagnitude < 1e-8f) n = -U;
            n.Normalize();
            // The hand's +Y is −dir, and the cross order flips by side so both hands share one
            // convention.
            Quaternion wq = Quaternion.LookRotation(i == 0 ? Vector3.Cross(dir, n) : Vector3.Cross(n, dir), -dir);
            Set(SwingPrimateBody.ArmBone(i, 3), hand, wq);
            bool livePinch = _pinOn[i] || _reachOn[i];
            bool liveTip = _freeTipOn[i];
            // The free-tip flag is consumed here, so it must be set again before each Arm call for
            // curl2 to apply.
            _freeTipOn[i] = false;
            if (!liveTip) _freeTip[i] = -1f;
            float c = _far ? BoundStance : Mathf.Clamp01(l.curl);
            float c2 = l.curl2 >= 0f && !_far && (livePinch | liveTip) ? Mathf.Clamp01(l.curl2) : c;
            // Curl rate-limiting applies only when Ridden. At the default rate of 7 per second, a
            // full close from 0 to 1 takes about 0.14 s.
            float tau = livePinch || _easeT[i] > 0f ? 1f / Mathf.Max(0.01f, ApeGripClose) : 7f;
            if (Ridden && _solveDt > 0f)
            {
                c = Mathf.MoveTowards(_curlDrawn[i], c, _solveDt * tau);
                c2 = Mathf.MoveTowards(_curl2Drawn[i], c2, _solveDt * tau);
                _curlDrawn[i] = c; _curl2Drawn[i] = c2;
            }
            float sgn = i == 0 ? 1f : -1f;
            // The knuckle bends up to 92° at curl 1, and the middle segment adds up to 78° more
            // from c2; sgn mirrors the left hand.
            Quaternion b1 = wq * Quaternion.AngleAxis(sgn * c * 92f, Vector3.forward);
            Vector3 q = hand + wq * (a.knuckle[i] - a.wrist[i]) * s;   // knuckle
            Set(SwingPrimateBody.ArmBone(i, 4), q, b1);
            Set(SwingPrimateBody.ArmBone(i, 5), q + b1 * (a.fingMid[i] - a.knuckle[i]) * s,
                b1 * Quaternion.AngleAxis(sgn * c2 * 78f, Vector3.forward));
        }
    }
}
