/*
 * Moves a primate along the ground each frame and poses its body and limbs from that movement.
 * Ground walks the anchor toward a goal, or follows a driven pose, and clamps the move to the
 * current surface through Keep. From the distance actually covered it derives a speed, which then
 * drives heading, sit and lie blends, the run latch, body sway, momentum on airborne changes and
 * step sounds. Paws turns that speed into a stride phase and places each limb through Flat,
 * KnuckleRoll or Free. Heave and the gorilla methods then add vertical heave and back waves, keyed
 * to the same `_phase`, `_runK` and `_bob` fields.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Swing.UnityPort {
    public sealed partial class SwingPrimate {
        // ================================================================================
        // GROUND - walk to the goal, hold or freeze there, take the surface's normal.
        // ================================================================================
        void Ground(float dt) {
            // An airborne flip only counts if the previous record was made on the frame just
            // before, so a value left over from a gap in Ground calls cannot fire momentum.
            bool change = _driven && airborne != _airWas && _airWasF == Time.frameCount - 1 && !_inertPending;
            _airWas = _driven && airborne;
            _airWasF = Time.frameCount;
            // A driven pose ties the sit desire to `rear` and drops any walk, route or lie each
            // frame.
            if (_driven) {
                // A driven pose supplies its own motion (_driveAt/_driveYaw below):
                // no ground walk, no route, no desire to lie.
                _walking = false;
                _route.Clear();
                _routeAt = -1;
                _sitWant = Mathf.Clamp01(rear);
                _lieWant = 0;
            }
            Vector3 face = new Vector3(Mathf.Sin(_yaw * Mathf.Deg2Rad), 0, Mathf.Cos(_yaw * Mathf.Deg2Rad));
            float step = 0;
            Vector3 dir = face;
            if (_walking) {
                // Only the horizontal remainder counts, so a goal above or below the anchor still
                // counts as reached once the feet are within 0.06 of it.
                Vector3 to = Flat(_walkTo - _anchor); float rem = to.magnitude;
                if (rem < 0.06f) {
                    _walking = false;
                    // The queued act is cleared before it runs, so an act that queues another walk
                    // is not wiped out; if it leaves the Ground act, the rest of this frame's
                    // ground update is skipped.
                    Action then = _walkThen; _walkThen = null;              // a queued act fires on arrival
                    if (then != null) { then(); if (act != Act.Ground) return; }
                    else if (_routeAt < 0 && _pendSit != null) { var pz = _pendSit.Value; var pl = _pendLie;
                        _pendSit = null; if (pl) Lie(pz); else Sit(pz, _pendYaw); }
                } else if (StuckFor(rem, dt) > GorillaBackBase) {
                    _walking = false; _stuckT = 0;
                    Action then = _walkThen; _walkThen = null;
                    if (then != null) { then(); if (act != Act.Ground) return; }
                    else if (_routeAt < 0 && _pendSit != null) { var pz = _pendSit.Value; var pl = _pendLie;
                        _pendSit = null; if (pl) Lie(pz); else Sit(pz, _pendYaw); }
                } else {
                    dir = to / rem;
                    // Speed - but gear down over the last stretch so the arrival eases in.
                    step = Mathf.Min((Gibbon ? 1.1f : ChainLegK) * _walkPace * _pace * Mathf.Sqrt(Mathf.Max(0.4f, size)),
                                      rem * TrickArmK + 0.1f);   // ease into a hold
                    // When the goal lies more than 70 degrees off the current heading, speed drops
                    // to a quarter so the body turns mostly in place.
                    if (Mathf.Abs(Mathf.DeltaAngle(_yaw, Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg)) > 70)
                        step *= 0.25f;
                    _sitWant = 0; _lieWant = 0;
                }
            }
            // A body that is mostly seated or lying does not travel.
            if (_sitK > BoundStance || _lieK > BoundStance) step = 0;
            // Speed ramps up at 3.2 and down at 5 units per second per second, scaled by pace;
            // with `_walkPace` 1 and dt 0.02 it gains at most 0.064 per frame.
            _speed = Mathf.MoveTowards(_speed, step, dt * (step > _speed ? 3.2f : 5) * Mathf.Max(0.6f, _walkPace));
            Vector3 move = dir * (_speed * dt);
            Vector3 na = _anchor + move;
            // A driven pose takes its horizontal position directly; otherwise the step is clamped
            // to the surface, which may shorten or cancel it.
            if (_driven) na = new Vector3(_driveAt.x, _anchor.y, _driveAt.z);
            else na = Keep(na);
            // `moved` is the displacement after clamping, so blocked steps yield a lower measured
            // speed than `_speed`.
            Vector3 moved = Flat(na - _anchor);
            _anchor = na;
            _anchor.y = _driven ? _driveAt.y : StandY(_anchor);  // hips (player: the played hips height)
            float mps = moved.magnitude / dt;
            if (_driven) {
                // If frame time jumps by more than half the shorter frame, say 0.016 to 0.033 s,
                // the measured pace is not trusted and the stored velocity and carried speed stand
                // in for it.
                if (_dtWas > 0 && Mathf.Abs(dt - _dtWas) > 0.5f * Mathf.Min(dt, _dtWas)) {
                    // Frame-time jump: carry the last measured pace through the step.
                    mps = _speed; moved = _velWas * dt;
                } else _velWas = moved / Mathf.Max(dt, 0.0001f);
                _dtWas = dt;
                _speed = mps;
            }
            // Yaw - ease it.
            float want = _yaw;
            // Heading prefers the actual motion, then the walk direction, then a driven yaw, then
            // a goal yaw; NaN marks an unset yaw.
            if (mps > 0.08f) want = Mathf.Atan2(moved.x, moved.z) * Mathf.Rad2Deg;
            else if (_walking) want = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            else if (_driven && !float.IsNaN(_driveYaw)) want = _driveYaw;
            else if (!float.IsNaN(_goalYaw)) want = _goalYaw;
            float pyaw = _yaw;
            // Turning uses a 0.14 s smoothing time above 1.5 m/s and 0.24 s otherwise, capped at
            // 260 degrees per second.
            _yaw = Mathf.SmoothDampAngle(_yaw, want, ref _yawV, mps > 1.5f ? 0.14f : 0.24f, 260, dt);
            _yawRate = Mathf.DeltaAngle(pyaw, _yaw) / dt;              // deg/s
            // Higher `_pace` shortens the sit and lie smoothing times.
            _sitK = Mathf.SmoothDamp(_sitK, _sitWant, ref _sitV, 0.32f / _pace, float.PositiveInfinity, dt);
            _lieK = Mathf.SmoothDamp(_lieK, _lieWant, ref _lieV, 0.45f / _pace, float.PositiveInfinity, dt);
            // Run blend, latched between two speed thresholds so it does not chatter.
            float mscale = Gorilla ? Mathf.Sqrt(Mathf.Max(1, size)) : size;
            // Hysteresis: with `mscale` 1, running starts above 1.55 and stops only below 1.2, so
            // speeds between keep the current state.
            bool runY = _runK > 0.5f ? mps > 1.2f * mscale : mps > 1.55f * mscale;
            _runK = Mathf.SmoothDamp(_runK, runY ? 1 : 0, ref _runV, 0.18f, float.PositiveInfinity, dt);
            // Pose the skeleton, then plant the feet and bounce the body to them.
            Pose0(out var o, out var q);
            if (_driven) Keeper(ref o, ref q, face, dt);
            // Breathing - a quiet two-frequency sway, strongest standing still.
            float still = 1 - Smooth(Mathf.Clamp01(_bob)), breathAmt = (1 - Smooth(_lieK)) * still;
            if (breathAmt > 0.001f) {
                Vector3 side = new Vector3(face.z, 0, -face.x);
                o += (side * ((Noise(_clock * 0.23f, 11) - 0.5f) * 0.012f)
                    + face * ((Noise(_clock * 0.17f, 12) - 0.5f) * 0.008f)) * (size * breathAmt);
            }
            // `_bob` reaches full at 0.35 × size m/s, so at size 1 anything from 0.35 m/s up bobs
            // fully.
            float arriveB = Mathf.Clamp01(mps / (0.35f * size));
            _bob = Mathf.SmoothDamp(_bob, arriveB, ref _bobV, 0.12f, float.PositiveInfinity, dt);
            float phaPrim = _phase - Mathf.Floor(_phase), s = Mathf.PI * 2;
            // The gibbon bob repeats twice per stride, deepening as the run blend grows.
            float gbBob = Gibbon ? _bob * size * (0.008f + 0.006f * _runK) * Mathf.Cos(s * 2 * (phaPrim - 0.31f)) : 0f;
            o += Up * gbBob;
            // A moving body follows its posed position closely; a resting one settles more slowly.
            float settleTime = _speed > 0.05f ? 0.05f : 0.16f;
            var oldAnchor = _P;
            _P = Vector3.SmoothDamp(_P, o, ref _Pv, settleTime, float.PositiveInfinity, dt);
            _Q = QDamp(_Q, q, ref _Qv, 0.12f, dt);
            // Momentum: an airborne change carries the body's weight and spin over.
            if (change) {
                // The current offsets are captured at their weight `_iw` before Inertia is called.
                Vector3 offSnapP = _offP * _iw; Quaternion offSnapQ = Quaternion.Slerp(Quaternion.identity, _offQ, _iw);
                // Blend time scales with the square root of size: at size 9 it is 0.10 s taking
                // off and 0.13 s landing, while at size 1 both fall to the 0.08 floor.
                Inertia(Mathf.Max(0.08f, (airborne ? 0.10f : 0.13f) * Mathf.Sqrt(Mathf.Max(1, size) / 9)));
                // During a trick the inertial pose is not reset from the snapshot.
                if (_trk == 0) {
                    _inertP = _P + offSnapP; _inertQ = offSnapQ * _Q;
                }
                // Stored limb positions shift with the body's movement this frame, so the inertial
                // blend does not drag the paws behind.
                var newAnchor = _P;
                var delta = newAnchor - oldAnchor;
                for (int i = 0; i < 4; i++) {
                    _inertL[i] += delta;
                    // On landing, no stored limb may sit below the driven ground height plus its
                    // contact thickness: half a palm for arms, 0.034 × size for legs.
                    if (!airborne) {
                        float floor = _driveAt.y + (_L[i].arm ? a.palm * 0.5f : 0.034f) * size;
                        if (_inertL[i].y < floor) _inertL[i].y = floor;
                    }
                }
            }
            // A trick that ends on the ground is blended out with the landing time unless an
            // inertia blend already started, then cleared.
            if (_trk != 0 && !airborne) { if (!change && !_inertPending)
                    Inertia(Mathf.Max(0.08f, 0.13f * Mathf.Sqrt(Mathf.Max(1, size) / 9)));
                TrickClear(); }

            // Seated flex depends on the activity: 26 asleep, 12 grooming or eating, 4 otherwise;
            // non-gorillas also flex with the run phase.
            float flex = Smooth(_sitK) * (busy == Busy.Sleep ? 26 : (busy == Busy.Groom || busy == Busy.Eat) ? 12 : 4)
                - (Gorilla ? 0 : _runK * 6 * Mathf.Sin(s * phaPrim))
                + (_driven ? Mathf.Clamp01(crouch) * 16 : 0)
                + _trkFlex;
            // Flex follows faster when running: 0.045 s at full run against 0.14 s at a walk.
            _flex = Mathf.SmoothDamp(_flex, flex, ref _flexV, Mathf.Lerp(0.14f, 0.045f, _runK), float.PositiveInfinity, dt);
            // A side-to-side sway once per stride, zero for gorillas and, for other non-gibbons,
            // zero at full run.
            float y = _bob * (1 - Smooth(_sitK)) * (1 - Smooth(_lieK)) * (Gibbon ? 5f : Gorilla ? 0 : 3f * (1 - _runK)) * Mathf.Sin(s * phaPrim);
            // Turning leans against the yaw rate: 200 degrees per second gives -12 degrees,
            // clamped at ±18.
            _twist = Mathf.SmoothDamp(_twist, Mathf.Clamp(-_yawRate * 0.06f, -18, 18) + y + (_driven ? twist : 0), ref _twistV, 0.12f, float.PositiveInfinity, dt);

            Paws(dt, mps, moved);
            Heave(mps);
            if (Gorilla) GorillaGait(dt, mps);
            // Steps cannot sound closer than 0.32/max(0.6, mps) seconds apart and stay silent when
            // `_far` is set.
            if (mps > 0.25f && _clock - _stepAt > 0.32f / Mathf.Max(0.6f, mps) && !_far) {
                _gaitSound += dt * mps / Mathf.Max(BoundStance, 0.5f * size);
                if (_gaitSound > 1) { _gaitSound = 0; _stepAt = _clock;
                    // Inside a house the bark step plays, otherwise grass; volume grows with speed
                    // and size, pitch falls as size grows.
                    Sound((gym != null && gym.house) ? "monkey_step_bark" : "monkey_step_grass",
                        Mathf.Clamp(0.35f + mps * 0.2f, BoundStance, 0.8f) * Mathf.Sqrt(size), 3, 1 / Mathf.Sqrt(size)); }
            }
        }
        /// <summary>
        /// Returns `p` moved onto the current surface kind; unknown kinds and a missing gym leave
        /// it unchanged.
        /// </summary>
        Vector3 Keep(Vector3 p) {
            // Without a gym there is no surface to keep the body on.
            if (gym == null) return p;
            // An out-of-range surface index is clamped rather than rejected.
            var s = gym.surfs[Mathf.Clamp(surf, 0, gym.surfs.Count - 1)];
            switch (s.kind) {
                case SwingMonkeyGym.Kind.Ground: {
                    p = gym.KeepOnFloor(p, 0.2f);
                    // A point inside a bush is rejected outright by returning the current anchor.
                    if (gym.InBush(p)) p = _anchor;
                    return p;
                }
                // On a rope only the horizontal position is pulled onto the line; height is kept.
                case SwingMonkeyGym.Kind.Rope: { float t; var line = gym.OnLine(s, p, out t); return new Vector3(line.x, p.y, line.z); }
                case SwingMonkeyGym.Kind.Deck: case SwingMonkeyGym.Kind.Ledge: return gym.KeepOnDeck(s, p, 0.12f);
                default: return p;
            }
        }
        /// <summary>
        /// Scales every gorilla back wave; zero turns them all off.
        /// </summary>
        float BackK { get { return GorillaBackK * GorillaBackBase; } }
        /// <summary>
        /// Computes the gorilla hip and chest waves in degrees and stores them, with their weights
        /// and delay, for GorillaBack and other consumers.
        /// </summary>
        void GorillaGait(float dt, float mps) {
            float s = Mathf.PI * 2, sizeK = Mathf.Sqrt(Mathf.Max(1, size));
            // Stride frequency is the phase rate clamped to 0–6 cycles per second and low-passed
            // with a 0.1 s time constant; it waits until `_phaseWas` holds a value.
            if (!float.IsNaN(_phaseWas) && dt > 1e-5f) _strideHz += (Mathf.Clamp((_phase - _phaseWas) / dt, 0, 6) - _strideHz)
                * (1 - Mathf.Exp(-dt / 0.1f));
            _phaseWas = _phase;
            float ph = _phase - Mathf.Floor(_phase),
                  rest = (1 - Smooth(_sitK)) * (1 - Smooth(_lieK));
            _gGo = Mathf.SmoothDamp(_gGo, Mathf.Clamp01(mps / (0.35f * sizeK)), ref _gGoV, 0.12f, float.PositiveInfinity, dt);
            // Walk waves fade as stride frequency passes `roa`; at size 1, 4.2 Hz gives `pacK` of
            // about 0.71.
            float roa = 4.2f / sizeK,
                pacK = 1 / Mathf.Sqrt(1 + _strideHz / roa * (_strideHz / roa));
            float gWalk = _gGo * rest * (1 - _runK) * pacK * BackK,
                gRun = _gGo * rest * _runK * BackK,
                gD = Mathf.Min(0.2f, BackWaveS * sizeK * _strideHz);                         // travel delay, capped
            // These stored values feed GorillaBack, so GorillaGait must run first within a frame
            // for GorillaBack to use the current stride.
            _gWalk = gWalk; _gRun = gRun; _gD = gD;
            // Walk and run waves for hips and chest, in degrees.
            float hipYaw = 2.8f * gWalk * Mathf.Cos(s * ph),
                chYaw = -2.2f * gWalk * Mathf.Cos(s * (ph - 0.05f)),
                hipRoll = 3 * gWalk * Mathf.Cos(s * (ph - BoundStance)),
                chRoll = -4 * gWalk * Mathf.Cos(s * (ph - 0.35f));
            hipRoll += -2.5f * gRun * Mathf.Sin(s * (ph - 0.185f));
            chRoll += 9f * gRun * Mathf.Sin(s * (ph - 0.575f));
            hipYaw += -2.5f * gRun * Mathf.Cos(s * (ph - 0.185f));
            chYaw += 2.5f * gRun * Mathf.Cos(s * (ph - 0.55f));
            float hipFlex = 3 * gRun * Mathf.Cos(s * (ph - 0.88f)),
                chFlex = 3.5f * gRun * Mathf.Cos(s * (ph - 0.88f));
            // A second walk flex at twice the stride frequency is added to both hips and chest.
            float dbl = 1.1f * gWalk * Mathf.Cos(2 * s * ph);      // twice-per-stride walk flex
            hipFlex += dbl;
            chFlex += dbl;
            // Tilt follows the rate of the mean flex.
            float mid = 0.5f * (hipFlex + chFlex) + 0.5f * _flex;
            // `_gMd` is the rate of change of the mean flex, low-passed over 0.03 s; the tilt
            // follows that rate, not the flex itself.
            if (dt > 1e-5f) _gMd += ((mid - _gMWas) / dt - _gMd) * (1 - Mathf.Exp(-dt / 0.03f));
            _gMWas = mid;
            _gTilt = Mathf.Clamp(BackWaveS * sizeK / 6 * _gMd, -1.5f, 1.5f);
            // The chest leads into turns by up to 5 degrees, with a slower follow for larger
            // bodies.
            _turnLead = Mathf.SmoothDamp(_turnLead, Mathf.Clamp(_yawRate * 0.06f, -5, 5) * rest * BackK, ref _turnLeadV, 0.03f * sizeK, float.PositiveInfinity, dt);
            // The hips trail the body's heading, at most 8 degrees behind.
            if (float.IsNaN(_hipYawW)) { _hipYawW = _yaw; _hipYawWV = 0; }
            _hipYawW = Mathf.SmoothDampAngle(_hipYawW, _yaw, ref _hipYawWV, 0.05f * sizeK, float.PositiveInfinity, dt);
            float lag = Mathf.DeltaAngle(_hipYawW, _yaw);
            // If the trailing heading falls more than 8 degrees behind, it is snapped to exactly 8
            // so the lag never grows further.
            if (Mathf.Abs(lag) > 8) { lag = Mathf.Sign(lag) * 8; _hipYawW = _yaw - lag; }
            _gHipFlex = hipFlex; _gHipRoll = hipRoll; _gHipYaw = hipYaw - lag * rest * BackK;
            _gChFlex = chFlex; _gChRoll = chRoll; _gChYaw = chYaw + _turnLead;
        }
        /// <summary>
        /// Bends spine joints 1 to 5 along the stored walk and run waves; joint 0 gets no kink.
        /// </summary>
        void GorillaBack() {
            _spine.Share(GorillaShare);
            // The share is always applied; the waves are skipped off the ground or when both
            // weights are nearly zero.
            if (act != Act.Ground || (_gWalk < 1e-4f && _gRun < 1e-4f)) return;
            float s = Mathf.PI * 2, ph = _phase - Mathf.Floor(_phase),
                  om = s * _strideHz, gD = _gD;
            for (int i = 1; i < 6; i++) {
                float at = _spine.at[i], w = GorillaGive[i];
                // `rl` is the spine's response at this stride rate; dividing by it, floored at
                // 0.34, keeps the bend size up where the spine responds weakly.
                float lag = _spine.Lag(om, at, out var rl);
                // Run and walk waves travel in opposite directions along the spine through the
                // `gD` delay offsets.
                float kf = 1 / Mathf.Max(0.34f, rl),                  // lag normalized by ease at rest
                      kr = GorillaKinkDeg * Mathf.Deg2Rad * w * _gRun * kf * Mathf.Cos(s * (ph - 0.88f - gD * (at - 0.5f)) + lag),
                      kw = GorillaKinkDeg * Mathf.Deg2Rad * w * _gWalk * kf * Mathf.Cos(s * (ph - 0.03f - gD * (0.5f - at)) + lag);
                _spine.Kink(i, kw, kr, 0);
                // A small sideways sway shaped by sin(2π·at) along the spine is added for walking
                // only.
                _spine.Add(i, new Vector2(0.0012f * size * _gWalk * kf * Mathf.Sin(s * at) * Mathf.Sin(s * ph + lag), 0));
            }
        }

        /// <summary>
        /// While hanging from a wall, bends the spine by how far one hand is above the other along
        /// the chest's up axis.
        /// </summary>
        void GorillaClimbBack() {
            if (act != Act.Hang || !_held || !heldWall.HasValue || GorillaClimbBendDeg <= 0) return;
            // Hands 0.165 × size apart along chest-up give a burden of 0.5; the value is clamped
            // to ±1.
            float burden = Mathf.Clamp(Vector3.Dot(HandPos(1) - HandPos(0), _chestQ * Vector3.up) / (0.33f * size), -1, 1);
            for (int i = 1; i < 6; i++) _spine.Kink(
                i, GorillaClimbBendDeg * Mathf.Deg2Rad * GorillaGive[i] * burden, 0, 0);
        }
        /// <summary>
        /// Sets the hip and shoulder heave heights, `_hvH` and `_hvF`; gibbons get none.
        /// </summary>
        void Heave(float mps) {
            _hvH = _hvF = 0;
            if (Gibbon) return;
            float bob = Mathf.Clamp01(_bob), runK = Smooth(_runK), sit = Smooth(_sitK), lieF = Smooth(_lieK);
            // Despite its name this weight grows with motion (`_bob`) and drops with running,
            // sitting and lying, so it is the walking vault weight.
            float still = bob * (1 - runK) * (1 - sit) * (1 - lieF);
            if (still > 0.001f) { _hvH = still * Vault(2, HipH); _hvF = still * Vault(0, ShoulderH); }
            float run = bob * runK * (1 - sit) * (1 - lieF);   // run-only girdle.
            if (run < 0.001f) return;
            // `stride` is the time for one stride: span over speed, with speed floored at 0.25 ×
            // size.
            float php = _phase - Mathf.Floor(_phase), stride = Mathf.Lerp(0.5f, 0.95f, _runK) * size / Mathf.Max(0.25f * size, mps);
            // Hind girdle supports over phase 0–0.37, fore girdle over 0.38–0.77.
            _hvH += run * Girdle(php, 0, 0.37f, HipH, stride);
            _hvF += run * Girdle(php, 0.38f, 0.77f, HipH, stride);
        }
        /// <summary>
        /// Returns the height change of an inverted pendulum of length H over the planted paws of
        /// one pair, starting at index i0; 0 when neither is planted.
        /// </summary>
        float Vault(int i0, float H) {
            Vector3 face = new Vector3(Mathf.Sin(_yaw * Mathf.Deg2Rad), 0, Mathf.Cos(_yaw * Mathf.Deg2Rad));
            float reach = float.NegativeInfinity, rise = 0;
            for (int i = i0; i < i0 + 2; i++) {
                if (_paws.Stepping(i) || _paws.ground[i] < 0.5f) continue;
                var from = i < 2 ? _S[_L[i].side] : _Hp[_L[i].side];
                // A paw f ahead of its shoulder or hip lowers the pivot by H − sqrt(H² − f²); with
                // H 0.5 and f 0.1 that is about 0.0101.
                float f = Vector3.Dot(Flat(_paws.at[i] - from), face), h = Mathf.Sqrt(Mathf.Max(0, H * H - f * f)) - H;
                if (h > reach) reach = h;
                rise = Mathf.Max(rise, Mathf.Abs(f));
            }
            if (float.IsNegativeInfinity(reach)) return 0;
            // Continuing that example with `_lastLen` 0.2, rot is 0.2, the curvature term is
            // 0.04/12 ≈ 0.0033 and the result is about -0.0034.
            float rot = 2 * Mathf.Max(rise, 0.25f * _lastLen);
            return 0.5f * (reach + rot * rot / (24 * Mathf.Max(0.05f, H)));
        }
        /// <summary>
        /// Returns girdle height at phase `ph` for support from `td` to `lo` over a stride of T
        /// seconds: a dip during support and a rise during swing.
        /// </summary>
        static float Girdle(float ph, float td, float lo, float hipH, float T) {
            float sup = lo - td, sw = 1 - sup, c = sw * T,
                  vm = Mathf.Min(0.08f * hipH, 12.753f * c * c / 8);
            // The phase is wrapped into [0, 1) relative to touchdown, so support windows crossing
            // 1 still work.
            float su = vm * sup / sw, u = ph - td;
            u -= Mathf.Floor(u);
            return u < sup ? -su * Mathf.Sin(Mathf.PI * u / sup)
                        : vm * Mathf.Sin(Mathf.PI * (u - sup) / sw);
        }
        /// <summary>
        /// Places each paw's home, weight, gait offset and free target, then steps the paws and
        /// lays each limb out.
        /// </summary>
        void Paws(float dt, float mps, Vector3 moved) {
            if (_offHoldFor > 0) _offHoldFor -= dt;
            // Limbs are airborne only under a driven pose, either truly airborne or held off by
            // the `_offHoldFor` timer when `a.clav` is positive.
            bool air = _driven && (airborne || a.clav > 0 && _offHoldFor > 0);
            _airNow = air;
            Vector3 face = new Vector3(Mathf.Sin(_yaw * Mathf.Deg2Rad), 0, Mathf.Cos(_yaw * Mathf.Deg2Rad));
            Vector3 side = new Vector3(face.z, 0, -face.x);
            float sit = Smooth(_sitK), lie = Smooth(_lieK);
            bool rope = gym != null && gym.surfs[surf].kind == SwingMonkeyGym.Kind.Rope;
            var line = gym != null ? gym.surfs[surf] : null;
            _paws.groundAt = q => StandY(q);
            for (int k = 0; k < 4; k++) {
                var limb = _L[k];
                Vector3 lat = limb.side == 0 ? -side : side;
                Vector3 home;
                // Arms home under the shoulder and legs under the hip, each blended toward a
                // seated spot by the sit weight and toward a bed spot by the lie weight.
                if (limb.arm) {
                    Vector3 sh = _S[limb.side] + lat * 0.01f * size;
                    Vector3 stand = new Vector3(sh.x, 0, sh.z) + face * 0.035f * size;
                    Vector3 seat = Flat(_anchor) + face * 0.2f * size + lat * 0.05f * size;
                    home = Vector3.Lerp(stand, seat, sit);
                } else {
                    Vector3 hp = _Hp[limb.side];
                    Vector3 stand = new Vector3(hp.x, 0, hp.z) + face * (Gibbon ? 0.02f : 0.045f) * size + lat * 0.008f * size;
                    Vector3 seat = Flat(_anchor) + face * (Gibbon ? 0.16f : 0.13f) * size + lat * 0.065f * size;
                    home = Vector3.Lerp(stand, seat, sit);
                }
                if (lie > 0.01f) {
                    Vector3 bed = limb.arm
                        ? Flat(_anchor) + face * (a.trunk + 0.18f) * size + lat * 0.12f * size
                        : Flat(_anchor) - face * 0.22f * size + lat * 0.1f * size;
                    home = Vector3.Lerp(home, bed, lie);
                }
                // Homes are projected onto a rope line or kept on the surface, then given ground
                // height.
                if (rope) { float t; var on = gym.OnLine(line, home, out t); home = new Vector3(on.x, 0, on.z); }
                else if (gym != null) home = Keep(home);
                home.y = StandY(home);
                _paws.home[k] = home;
                if (_driven) BlowPin(k);
                _paws.ahead[k] = face;
                // Gibbons use a fixed biped pattern; others blend from their walk pattern toward a
                // half bound as the run blend rises.
                _paws.offs[k] = Gibbon ? Biped[k] : Mathf.Lerp(Gorilla ? GorillaWalk[k] : DiagWalk[k], HalfBound[k], _runK);
                // Which paws bear weight.
                float gnd = 1;
                // Later rules override earlier ones: lying restores weight, but a held fist or
                // airborne state always clears it.
                if (Gibbon && limb.arm) gnd = 0;
                if (limb.arm && sit > 0.5f && busy != Busy.None && busy != Busy.Watch && busy != Busy.Sun) gnd = 0;
                if (Gibbon && limb.arm && sit > 0.6f) gnd = 0;
                if (lie > 0.5f) gnd = 1;
                if (limb.arm && fist[limb.side].HasValue) gnd = 0;
                if (air) gnd = 0;
                _paws.ground[k] = gnd;
                Vector3 airAt = air ? AirFor(k, face, side) : Vector3.zero;
                if (_trk != 0 && air && limb.arm) airAt = TrickArm(limb.side, airAt, dt);
                // A held fist sets the arm's free target, then an airborne target, otherwise the
                // resting free pose.
                _paws.free[k] = limb.arm && fist[limb.side].HasValue ? TrickW(fist[limb.side].Value)
                    : air ? TrickW(airAt) : FreeFor(k, face, side, sit);
                if (_driven && limb.arm) BlowFree(k, limb, dt);
                // Airborne legs record their target offset, from the trick frame during a trick
                // and from the hip otherwise.
                if (!limb.arm && a.clav > 0 && air) {
                    _legAir = true;
                    _lgAirAt[limb.side] = _trk != 0 ? _trkR * (airAt - _trkHu[limb.side]) : _paws.free[k] - _Hp[limb.side];
                    if (_legOn) _paws.free[k] = _lgAnDrawn[limb.side];
                }
            }
            // On first use the paws are seeded once, from current planted positions where limbs
            // are down and from homes otherwise.
            if (!_pawsOn) {
                var seed = new Vector3[4];
                for (int i = 0; i < 4; i++) seed[i] = _L[i].down ? PawOf(_L[i]) : _paws.home[i];
                _paws.Seed(seed, _phase, 0.6f);
                _pawsOn = true;
            }
            // A pinned driven pose strides in place.
            if (_driven && blow.pin != 0) { mps = 0; moved = Vector3.zero; }
            var stride = new SwingPaws.Stride {
                stance = Gibbon ? 0.62f : Mathf.Lerp(0.62f, BoundStance, _runK),
                speed = mps,
                vel = moved / Mathf.Max(dt, 0.0001f),
                lift = (Gibbon ? 0.07f : Mathf.Lerp(0.045f, 0.075f, _runK)) * size,
                gait = Mathf.Clamp01(mps / (BoundStance * size)),
                settle = 0.035f * size,
                settleTime = 0.22f / _pace,
                minSwing = 0.08f,
                maxSwing = 0.4f,
                turn = _driven && !air ? _yawRate : 0,
                pivot = _anchor
            };
            float span = (Gibbon ? ChainLegK : Mathf.Lerp(0.5f, 0.95f, _runK)) * size;
            // A gorilla's stance fraction is capped so stance × span stays within StanceSweep, but
            // never below 0.22.
            if (Gorilla) stride.stance = Mathf.Min(stride.stance, Mathf.Max(0.22f, StanceSweep / Mathf.Max(0.01f, span)));
            stride.length = stride.stance * span;
            _lastLen = stride.length;
            if (!Gibbon) {
                float sweep = 0.5f * StanceSweep / 0.9f;
                stride.reach = Gorilla ? 0.95f * sweep : Mathf.Max(0.5f * stride.length + 0.02f * size, sweep);
            }
            // Phase advances one cycle per span travelled: at 1 m/s, span 0.5 and dt 0.02 it gains
            // 0.04; span is floored at 0.12.
            _phase += dt * mps / Mathf.Max(0.12f, span);
            // Step receives the phase by reference and may change it.
            _paws.Step(dt, ref _phase, in stride);
            if (rope && !_far) {
                for (int i = 0; i < 4; i++) {
                    bool stepping = _paws.Stepping(i);
                    // A grab sounds when a paw finishes a step, at most once per 0.22 s across all
                    // paws.
                    if (_wasStepping[i] && !stepping && _clock - _grabAt > 0.22f) {
                        _grabAt = _clock;
                        Sound("monkey_grab_rope", 0.32f * Mathf.Sqrt(size), 3, 1 / Mathf.Sqrt(size));
                    }
                    _wasStepping[i] = stepping;
                }
                // Creaks repeat at random 1.1–1.8 s intervals while moving faster than 0.15.
                if (mps > 0.15f && _clock > _creakAt) {
                    _creakAt = _clock + Rnd(1.1f, 1.8f);
                    Sound("monkey_rope_creak", BoundStance * Mathf.Sqrt(size), 4, Rnd(0.9f, 1.1f));
                }
            }
            for (int i = 0; i < 4; i++) {
                var limb = _L[i];
                Vector3 at = _paws.at[i];
                bool planted = _paws.ground[i] > 0.5f;
                limb.on = null;
                // Legs are always laid flat, even in swing; arms are laid flat only when bearing
                // weight and otherwise get a free pose.
                if (planted || !limb.arm) {
                    Flat(limb, at, _driven && _pinHas[i] ? _pinF[i] : face, rope, _paws.up[i]);
                    limb.down = !_paws.Stepping(i) && planted;
                    // Airborne unplanted legs are tucked with a fixed direction and curl.
                    if (!planted && air && !limb.arm) {
                        limb.dir = (face * 0.45f - Up * ChainLegK).normalized;
                        limb.n = (-face * 0.8f - Up * BoundStance).normalized;
                        limb.curl = 0.45f;
                    }
                } else {
                    Free(limb, i, face, side, sit);
                    limb.down = false;
                }
                limb.swing = false;
                if (limb.arm && a.clav > 0 && _driven) HandOff(limb, dt);
            }
        }
        /// <summary>
        /// Returns the ground contact point of a limb: half a palm along its direction for arms, a
        /// small offset for legs, snapped to ground height.
        /// </summary>
        Vector3 PawOf(Limb l) {
            Vector3 p = l.arm ? l.at + l.dir * (a.palm * 0.5f * size) : l.at + l.dir * (0.005f * size);
            p.y = StandY(p);
            return p;
        }
        // Lay a paw flat at `pa`, facing `f`; knuckle-walking arms stand on their knuckles.
        void Flat(Limb l, Vector3 pa, Vector3 f, bool rope, float up) {
            // Paws splay outward from the facing direction; arms splay more on gibbons.
            Vector3 side = new Vector3(f.z, 0, -f.x);
            Vector3 splay;
            if (l.arm) splay = (f + (l.side == 0 ? -side : side) * (Gibbon ? 0.25f : 0.18f)).normalized;
            else splay = (f + (l.side == 0 ? -side : side) * 0.12f).normalized;
            // On a rope the splay is turned strongly toward the other side so paws close around
            // the line.
            if (rope) splay = (splay + (l.side == 0 ? side : -side) * 0.9f).normalized;
            float sz = size;
            // The lift amount `up` tilts the knuckle direction forward, and the wrist is raised to
            // 0.88 palm above the contact.
            if (l.arm && knuckles && !rope) {
                l.dir = (-Up * ChainLegK + f * (0.25f + 0.5f * up)).normalized;
                l.n = (-f * 0.9f - Up * 0.1f).normalized;
                l.at = pa + Up * (a.palm * 0.88f * sz);
                if (Gorilla) l.dir = (-Up * 0.97f + f * (0.04f + 0.6f * up)).normalized;
                l.curl = 0.9f;
                if (Gorilla) KnuckleRoll(l, f, up);
            } else if (l.arm) {
                // The flat palm is set back half a palm along the splay so its middle rests at
                // `pa`.
                l.at = pa + Up * (0.013f * sz + (rope ? 0.03f : 0)) - splay * (a.palm * 0.5f * sz);
                l.dir = (splay - Up * (0.25f * up)).normalized;
                l.n = -Up;
                l.curl = rope ? 0.75f : 0.08f + 0.25f * up;
            } else {
                l.at = pa + Up * ((Gibbon ? 0.036f : 0.034f) * sz + (rope ? 0.03f : 0)) - splay * (0.005f * sz);
                l.dir = (splay + Up * (0.6f * up)).normalized;
                l.n = -Up;
                l.curl = rope ? ChainTrunkZ : 0.05f + BoundStance * up;
            }
        }
        // Roll a planted knuckle so the forearm points back toward the shoulder.
        void KnuckleRoll(Limb l, Vector3 f, float up) {
            // The roll fades out as the paw lifts toward 0.6 and while sitting or lying.
            float k = (1 - Smooth(Mathf.Clamp01(up / 0.6f))) * (1 - Smooth(Mathf.Clamp01(_sitK))) * (1 - Smooth(Mathf.Clamp01(_lieK)));
            if (k < 0.001f) return;
            float sz = size;
            Vector3 tip = l.at + l.dir * (a.palm * sz);
            Vector3 reach = tip - _S[l.side];
            float fwd = Vector3.Dot(reach, f), down = -Vector3.Dot(reach, Up);
            // If the knuckle is less than 0.05 × size below the shoulder, the roll is skipped.
            if (down < 0.05f * sz) return;
            // Angles are measured from straight down toward forward, in degrees.
            float now = Mathf.Atan2(Vector3.Dot(l.dir, f), -Vector3.Dot(l.dir, Up)) * Mathf.Rad2Deg;
            // The target angle may go back to KnuckleRollBack but never more than 8 degrees
            // forward of the current angle.
            float want = Mathf.Clamp(Mathf.Atan2(fwd, down) * Mathf.Rad2Deg, KnuckleRollBack, now + 8);
            // At full weight a current angle of 10 and target of -20 turn the knuckle by -30
            // degrees.
            float turn = k * (want - now);
            float ang = (now + turn) * Mathf.Deg2Rad;
            l.dir = (-Up * Mathf.Cos(ang) + f * Mathf.Sin(ang)).normalized;
            // The knuckle tip stays where it was, and the wrist moves to match the new direction.
            l.at = tip - l.dir * (a.palm * sz);
            // Curl changes with the turn: -30 degrees lowers it by about 0.33, clamped to 0–1.
            l.curl = Mathf.Clamp01(l.curl + turn / 92f);
        }
    }
}
