/*
 * Steps the giant eagle's flight once per fixed step and feeds the pose and camera between steps.
 * WildFixed drains the queued stroke samples, holds takeoff behind a crouch timer, calls Launch,
 * then in the air integrates speed, pitch, bank, yaw, flare and climb into one velocity written to
 * the rigidbody until Touchdown ends the flight. Clearance supplies the height and water flag
 * these decisions use. Each step first copies the old angles into the *0 fields, so EagleTurn and
 * the Now properties blend them with FixedA; EagleLens eases the camera from the same state.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant
    {
        // One decision per fixed step: takeoff on the ground, the whole flight in the air.
        private void WildFixed(float dt)
        {
            // Outside the giant and growing phases the flight is dropped and every queued sample
            // cleared, so a later return starts on the ground with nothing pending.
            bool wild = IsEagle && (_phase == Phase.Giant || _phase == Phase.Growing);
            if (!wild)
            {
                _eFly = false;
                _beatQ = 0;                          // queued samples must not arrive a mode late
                _upL = _upR = _impL = _impR = 0f;
                _toAt = -9f;
                return;
            }
            float k = Mathf.Max(2f, EagleScale);      // world / unit size
            float rk = EagleRk;
            // r sets the ground-effect band: nearGround runs from 1 at zero clearance to 0 at k,
            // so at k = 8 it fades out 8 units up.
            float r = 2f * k;
            Vector3 p = _rb.position;
            float t = Time.time;
            _clear = Clearance(p);
            // Must come before any value below changes: these are the start points EagleTurn
            // blends from during the coming frames.
            _eYaw0 = _eYaw; _ePitch0 = _ePitch; _eBank0 = _eBank; _eAoA0 = _eAoA;
            _eFlare0 = _eFlare; _eYawRate0 = _eYawRate;
            // The queued samples, consumed exactly once each.
            int beats = _beatQ;
            _beatQ = 0;
            float impL = _impL, impR = _impR;
            _impR = _impL = 0f;
            float upL = _upL, upR = _upR;
            _upR = _upL = 0f;
            // Ground pushes decay with a 0.6 s time constant; both sides above 0.25 count as a
            // stroke through bit 4, which the beats & 7 takeoff test includes.
            _stoodL = _stoodL * Mathf.Exp(-dt / 0.6f) + impL;
            _stoodR = _stoodR * Mathf.Exp(-dt / 0.6f) + impR;
            if (!_eFly && Mathf.Min(_stoodL, _stoodR) > 0.25f) beats |= 4;
            // Cleared in flight so pushes from before launch can't start a takeoff after landing.
            if (_eFly) _stoodR = _stoodL = 0f;
            // One decision per step, ground or air ----------------------
            if (!_eFly)
            {
                _reactDue = false;
                // Within 0.6 s of landing, unless already above RoomHeadroom, leaving the ground
                // is not taken as a drop launch.
                if (!_motor.Grounded && _toAt < 0f &&
                    (t - _landAt > 0.6f || _clear > RoomHeadroom))
                {
                    // Mid-air launch: off the ground without a stroke.
                    Launch(p, false);
                }
                else
                {
                    // A stroke starts the crouch only once, and still counts just after landing.
                    if ((beats & 7) != 0 && _toAt < 0f && (_motor.Grounded || t - _landAt <= 0.6f))
                        _toAt = t;
                    if (_toAt >= 0f && t - _toAt >= CrouchFor) Launch(p, true);
                    else return;                     // still on the ground: nothing air-side runs
                }
            }
            // -------------- everything below IS the air side -------------
            Vector2 input = _input.Move;
            float dv = t - _eLeapAt;
            // The leap boost is spread over 0.22 s with the last slice trimmed to the time left,
            // so the slices add up to the whole _eLeapV: at dt 0.02, 11 steps of 1/11 each.
            if (dv >= 0f && dv < 0.22f)
            {
                float a1 = Mathf.Min(dt, 0.22f - dv) / 0.22f;
                _eSpeed += _eLeapV * a1;
                _eClimb += 4.5f * rk * a1;
            }
            // Floored at 0.5 because speed divides the ratios below.
            float vEff = Mathf.Max(0.5f, _eSpeed);
            // A carried weight soft-ramps the load up, and back down after it.
            _eLoad = Mathf.MoveTowards(_eLoad, _wHeld ? 1f : 0f, dt / 0.35f);
            float carry = 1f + CarryK * _eLoad;
            // Weight raises the stall speed by the square root of carry; carry 2 gives about 1.41
            // times StallAt.
            float VsA = StallAt * Mathf.Sqrt(carry);
            float go = _ePitch * Mathf.Deg2Rad;
            float pxx = Mathf.Cos(go);
            bool lockedIn = _swoopArmed || TalonsOut(t) > 0.5f || _grabAt >= 0f;
            float eHeave = lockedIn ? 1f + HeaveUp * k : PlungePullG + 0.2f * k;
            // For a nose-down path, the load needed to level out in the height left after the
            // eHeave margin; a level or rising nose gives 0 and never starts a pull-out.
            float pending = go < 0f
                ? pxx + vEff * vEff * (1f - pxx) / (G * Mathf.Max(0.5f, _clear - eHeave))
                : 0f;
            // Pull-out begins below -8° and ends only above -2° or in a spin, so it cannot flicker
            // at one pitch.
            if (!_pullOut)
            {
                if (_ePitch < -8f && _eFlare < 0.25f && !_spinOn && pending > 0.68f * PullG)
                    _pullOut = true;
            }
            else if (_ePitch > -2f || _spinOn)
                _pullOut = false;
            _tuck = Mathf.SmoothDamp(_tuck, _pullOut ? 0f : _tuckWant, ref _tuckV, _pullOut ? GrabClose : HeaveUp,
                float.PositiveInfinity, dt);
            _foldL = Mathf.SmoothDamp(_foldL, _foldWantL, ref _foldLV, 0.1f, float.PositiveInfinity, dt);
            _foldR = Mathf.SmoothDamp(_foldR, _foldWantR, ref _foldRV, 0.1f, float.PositiveInfinity, dt);
            if (_tuck > 0.3f) _swoopEnd = t;
            float tuckDrag = 1f - 0.65f * _tuck;
            float foldDrag = 1f - 0.3f * (_foldL + _foldR);
            float nearGround = Mathf.Clamp01(1f - _clear / (0.5f * r));
            float tPerStroke = StrokeDown / 0.55f;
            // 1 right after a stroke, fading to 0 as quiet time grows, so grip only helps while
            // the wings are working.
            float headTight = Mathf.Clamp01(1f - _quiet / Mathf.Max(0.3f, RoomHeadroom * tPerStroke));
            bool catching = t - _eLeapAt < 8f && vEff < 1.05f * VsA;
            float holdW = catching ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(SpinCatch * r, AimHold * r, _clear)) : 0f;
            float grip = headTight * Mathf.Max(holdW, 0.55f * Mathf.Clamp01(1f - vEff / VsA));
            // Load follows (v/VsA)² shaped by tuck, folds, ground effect and flare, plus grip: at
            // twice stall speed, high, unflared and untucked it is 4 before the PullG cap.
            float pull = Mathf.Min(PullG, vEff * vEff / (VsA * VsA) * tuckDrag * foldDrag *
                                   (1f + 0.12f * nearGround) * (1f + 0.25f * _eFlare) + grip);
            float floor = 3f + RoomHeadroom * k;
            // Flare intent: slow and near the ground, or asked for with the stick.
            float wantFlare = 0f;
            Vector3 pathFwd = new Vector3(_eVel.x, 0f, _eVel.z) * SpinCatch;
            bool wasWater = _overWater;
            // Clearance rewrites _overWater, so the look-ahead SpinCatch seconds along the flat
            // velocity runs only beyond 1 unit and the flag is put back after.
            float clearAhead = pathFwd.sqrMagnitude > 1f
                ? Mathf.Min(_clear, Clearance(p + pathFwd)) : _clear;
            _overWater = wasWater;               // the probe is a preview, not the state
            if (wasWater) clearAhead = _clear;
            // The flare height shrinks from floor to 0.55·floor as speed climbs from
            // ApeFlipFor·VsA to 1.8·VsA.
            float flareAt = floor * Mathf.Lerp(1f, 0.55f, Mathf.InverseLerp(ApeFlipFor * VsA, 1.8f * VsA, vEff));
            bool strokePending = _landBeat && _fsAt >= 0f;
            // The non-short-circuit | binds tighter than &&, so either quiet wings or a pending
            // landing stroke satisfies that term.
            bool strokeQuiet = _quiet > Mathf.Max(0.3f, SpinCatch * tPerStroke)
                && Mathf.Max(_actL, _actR) < 0.3f | strokePending
                && _tuck < 0.2f && !_spinOn && TalonsOut(t) < 0.1f && _grabAt < 0f;
            if (input.y < -0.4f && strokeQuiet && vEff < 1.8f * VsA)
                wantFlare = GrabHunt * Mathf.InverseLerp(-0.4f, -1f, input.y);
            // Auto-flare only over land without up stick or a catch, rising smoothly to full at
            // 0.6 of flareAt.
            if (clearAhead < flareAt && !_overWater && strokeQuiet && input.y <= 0.2f &&
                vEff < 1.8f * VsA && _eVel.y < 2f && !catching)
                wantFlare = Mathf.Max(wantFlare,
                    Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(flareAt, 0.6f * flareAt, clearAhead)));
            _eFlare = Mathf.SmoothDamp(_eFlare, wantFlare, ref _eFlareV, 0.1f * Mathf.Sqrt(rk), float.PositiveInfinity, dt);
            // ---------- bank: one command, the stick AND the folds ----------
            float folds = _foldL - _foldR;
            // Full stick gives 55°, a full fold difference 72°, clamped to ±80 then cut by tuck
            // and flare: stick -1 with half tuck gives 55 × 0.7 = 38.5°.
            float bankWant = Mathf.Clamp(-input.x * 55f + folds * 72f, -80f, 80f)
                           * (1f - 0.6f * _tuck) * (1f - 0.5f * _eFlare);
            float wing = 0.475f * r;
            // wing is 0.95k; at k = 8 and clearance 4, asin(3.8 / 7.6) = 30°, so the cap is 32°;
            // at 0.2 or less only 2° remains.
            float bankCap = Mathf.Asin(Mathf.Clamp01((_clear - 0.2f) / wing)) * Mathf.Rad2Deg + 2f;  // a wingtip must not reach the ground
            bankWant = Mathf.Clamp(bankWant, -bankCap, bankCap);
            SwingFeathers.Spring(ref _eBank, ref _eBankV, bankWant,
                Mathf.Clamp(vEff / VsA, 0.6f, ApeFlipFor) / Mathf.Sqrt(rk),
                ApeTrkFitMost, dt);
            // Past cap + 3 the bank is walked back at 90°/s and its spring velocity halved.
            if (Mathf.Abs(_eBank) > bankCap + 3f)
            {
                // cap hit: scrub the overshoot
                _eBank = Mathf.MoveTowards(_eBank, Mathf.Sign(_eBank) * (bankCap + 3f), 90f * dt);
                _eBankV *= 0.5f;
            }
            float roll = Mathf.Clamp(_eBank, -85f, 85f) * Mathf.Deg2Rad;
            float cr = Mathf.Cos(roll);
            float sr = Mathf.Sin(roll);
            // Banked turn rate: g * tan(bank) / v, capped by the lift available.
            float agile = Mathf.Min(1f / Mathf.Max(0.2f, cr), Mathf.Max(1f, pull));
            // The speed floor of 9 limits the rate when slow; folds add yaw directly before the
            // ±130 clamp.
            float ay = -562.07166f * agile * sr / Mathf.Max(9f, vEff);   // g in degrees
            ay += -folds * 45f;
            ay = Mathf.Clamp(ay, -130f, 130f);
            // The glide settles on its best ratio; speed above trim noses it up.
            float wantPitch = -(Mathf.Atan(1f / GlideRatio) * Mathf.Rad2Deg)
                            + GrabHunt * (vEff - TrimAt)
                            - input.y * 38f
                            - 58f * _tuck;
            wantPitch = Mathf.Lerp(wantPitch, Mathf.Max(wantPitch, -10f), _eFlare);
            if (catching)
            {
                // Catching holds the nose between RoomHeadroom·holdW and a ceiling rising from 2°
                // to 30° with speed over stall.
                wantPitch = Mathf.Clamp(wantPitch, RoomHeadroom * holdW,
                                        Mathf.Lerp(2f, 30f, Mathf.Clamp01((vEff / VsA - SpinCatch) / AimHold)));
            }
            float VHcap = vEff * Mathf.Max(0f, -Mathf.Sin(go));   // vertical speed the path already carries
            // Height needed to pull out grows with the sink speed the path already carries, with a
            // larger margin when not locked in.
            float pullNeed = (lockedIn ? 0.6f + 0.1f * k : PlungePullG + 0.25f * k) + VHcap * VHcap / 49.05f + 0.15f * VHcap;
            bool clipping = _clear < pullNeed && _eFlare < 0.25f && !_pullOut;
            // Too low to pull out: the nose is forced up between 2° and 12°, more the lower; at
            // half pullNeed that is 7°.
            if (clipping) wantPitch = Mathf.Max(wantPitch, Mathf.Lerp(12f, 2f, _clear / Mathf.Max(0.1f, pullNeed)));
            // With talons out, aim the dive at the hunted body.
            if (_grabAt >= 0f && (_huntKind == Mark.Civ || _huntKind == Mark.Man) &&
                MarkAt(_huntKind, _huntWho, out Vector3 aim))
            {
                Vector3 toAim = aim - p;
                float across = new Vector2(toAim.x, toAim.z).magnitude;
                // Beyond 2 units across the dive may steepen toward the target, but this term
                // never asks below -35°.
                if (across > 2f)
                    wantPitch = Mathf.Min(wantPitch,
                        Mathf.Max(Mathf.Atan2(toAim.y + BwFat + 0.12f * k, across) * Mathf.Rad2Deg, -35f));
            }
            float dim = Mathf.Clamp(wantPitch, -75f, 45f);
            // The pitch target is chased fast with stick or tuck, slowly when cruising, and with
            // HeaveUp when clipping.
            float tau = clipping ? HeaveUp : Mathf.Abs(input.y) > 0.2f || _tuck > 0.2f ? 0.32f : 0.9f;
            float rate = (dim - _ePitch) / tau;
            // Load that turns the path at that rate, divided by cos(bank) since banking tilts the
            // lift; level, on target and wings level it is 1. A fast clip may pull at least 2.
            float glide = Mathf.Clamp((pxx + vEff * rate * Mathf.Deg2Rad / G) / Mathf.Max(0.3f, cr), -0.3f - 0.9f * _tuck,
                clipping && vEff > ApeFlipFor * VsA ? Mathf.Max(pull, 2f) : pull);
            // A pull-out flies 2% over the pending load so it levels inside the height left.
            if (_pullOut) glide = Mathf.Clamp(pending * 1.02f / Mathf.Max(0.3f, cr), 0f, Mathf.Max(1f, pull));
            _eN = glide;
            // Load above cos(pitch) curves the path up, faster when slow, and is eased in with a
            // 0.08·rk time constant.
            float dpitch = (glide * cr - pxx) * G / Mathf.Max(4f, vEff) * Mathf.Rad2Deg;
            _ePitchV = Mathf.Lerp(_ePitchV, dpitch, 1f - Mathf.Exp(-dt / (0.08f * rk)));
            _ePitch = Mathf.Clamp(_ePitch + _ePitchV * dt, Mathf.Lerp(-80f, -25f, _eFlare), 60f);
            // Drag rides the lift actually flown.
            float dvSq = Mathf.Max(vEff * vEff, 0.36f * VsA * VsA);
            float liftG = Mathf.Max(0f, glide - grip);
            // Parasite drag, induced drag on the lift flown (grip excluded, cut near ground by
            // SwallowFor, raised by carry), flare drag, and the carried weight's drag by _eLoad.
            float dragA = DragP * (0.3f + GrabHunt * tuckDrag) * vEff * vEff
                        + DragI * liftG * liftG / (dvSq * Mathf.Max(0.35f, tuckDrag * foldDrag)) * (1f - SwallowFor * nearGround)
                          * carry
                        + DragFlare * _eFlare * vEff * vEff
                        + 0.43f * vEff * vEff / EagleKg * _eLoad;
            // Nose down gains speed, nose up loses it.
            _eSpeed += (-G * Mathf.Sin(go) - dragA) * dt;
            if (_spinOn)
            {
                SpinCurve((t - _spinAt) / Mathf.Max(0.1f, _spinDur), out float ssK, out _);
                // A spin bleeds speed along ssK, harder unless its axis is mostly z.
                _eSpeed *= Mathf.Exp(-((_spinAxis.z > 0.5f) ? 0.14f : 0.33f) / Mathf.Max(0.1f, _spinDur) * ssK * dt);
            }
            // Down strokes push and lift; one side alone yaws and rolls.
            if (impL + impR > 0f)
            {
                float haveRm = Mathf.Clamp01(1f - vEff / VsA);
                // Push falls as speed nears stall: at v = VsA the factor is 0.7, clamped to
                // 0.25..ApeFlipFor, and weight divides it.
                _eSpeed += StrokePush * rk * (impL + impR) * Mathf.Clamp(1.6f - 0.9f * vEff / VsA, 0.25f, ApeFlipFor)
                         / carry;
                _eClimb += StrokeHeave * (k / 8f) * (impL + impR)
                         * (1f + 0.6f * haveRm * (1f - holdW))
                         * (1f - 0.6f * _eFlare)
                         / carry;
                // While catching below 0.95 stall, climb is capped so strokes can't hop the bird
                // up.
                if (catching && vEff < 0.95f * VsA) _eClimb = Mathf.Min(_eClimb, RoomHeadroom + 6f * Mathf.Clamp01(1f - _clear / (0.5f * r)));
                // Only the difference between sides turns, so equal strokes add no yaw or roll.
                _eYawKick += 14f * (impR - impL);
                _eBankV -= 130f * (impR - impL);
                _eStrokeLens = Mathf.Min(PlungePullG, _eStrokeLens + 1.6f * (impL + impR));
            }
            // Up strokes cost a little height.
            if (upL + upR > 0f)
                _eClimb -= 0.3f * StrokeHeave * (k / 8f) * (upL + upR) * (1f - _tuck);
            // Only a real stroke resets the quiet timer; the landing beat's stroke does not.
            if (impL + impR > CD0 && !(_landBeat && _fsAt >= 0f)) _quiet = 0f;
            else _quiet += dt;
            // A queued reaction applies once: speed ×0.88, a drop and a roll kick by _reactSide.
            if (_reactDue)
            {
                _reactDue = false;
                _eSpeed *= 0.88f;
                _eClimb -= 2.2f * rk;
                _eBankV += 70f * _reactSide;
            }
            _eSpeed = Mathf.Clamp(_eSpeed, 3f, TopSpeed);
            // The queued kick eases in at six times itself per second: at dt 0.02, 12% per step.
            float easeKick = _eYawKick * Mathf.Min(1f, dt * 6f);
            _eYawKick -= easeKick;
            float yOld = _eYaw;
            _eYaw += ay * dt + easeKick;
            _eYawRate = dt > 0f ? (_eYaw - yOld) / dt : 0f;
            _eClimb *= Mathf.Exp(-dt / (0.9f * Mathf.Sqrt(rk)));
            // AoA for the look: load AND flare AND the leap.
            float aoaWant = Mathf.Clamp(5f * (glide - 1f) * Mathf.Clamp(VsA * VsA / (vEff * vEff), 0.2f, 2f), -5f, 14f) + 36f * _eFlare
                    + 10f * Mathf.Clamp01(1f - (t - _eLeapAt) / SpinCatch);
            _eAoA = Mathf.SmoothDamp(_eAoA, aoaWant, ref _eAoAV, 0.14f, float.PositiveInfinity, dt);
            Vector3 next = Quaternion.Euler(-_ePitch, _eYaw, 0f) * Vector3.forward * _eSpeed
                         + Vector3.up * _eClimb + SpinPath(dt);
            if (_overWater && _clear < 2f && next.y < 0f) next.y = Mathf.Max(next.y, -0.5f);
            if (catching && _clear < 2f && next.y < 0f) next.y = 0f;
            // One landing beat per flight, when flaring low and sinking faster than 3; Touchdown
            // and Launch clear it.
            if (_eFlare > 0.5f && _clear < 4f && next.y < -3f && !_landBeat)
            {
                _landBeat = true;
                StartForced(t, SwallowFor * StrokeDown, 0.6f * StrokeDown, true);
            }
            // Stuck against something: bleed the speed after three steps.
            float moved = (p - _eLast).magnitude / Mathf.Max(0.0001f, dt);
            float flown = _eVel.magnitude;
            if (flown > 6f && moved < 0.35f * flown)
            {
                if (++_eStuck >= 3)
                {
                    _eSpeed *= 0.5f;
                    _eClimb = 0f;
                    _eStuck = 0;
                }
            }
            else _eStuck = 0;
            _eLast = p;
            // Fast, level and unflared, the bird can't land: under 0.9 clearance it is pushed up
            // at 0.5.
            bool fast = _eSpeed > ApeFlipFor * VsA && _ePitch > -8f && _eFlare < 0.3f;
            if (fast && _clear < 0.9f && next.y < 0.5f) next.y = 0.5f;     // the wings refuse the floor
            // Lands when the height after this step falls below SwallowFor while not rising, 0.6 s
            // after a leap, with no spin and not mid-catch with fresh strokes; Touchdown sets the
            // velocity itself, hence the return.
            if (!fast && !_overWater && _clear + Mathf.Min(0f, next.y) * dt < SwallowFor && next.y <= 0.5f &&
                t - _eLeapAt > 0.6f && !_spinOn && !(catching && headTight > 0.3f))
            {
                Touchdown(p, next, VsA);
                return;
            }
            // _eVel feeds the next step's stuck check and flare look-ahead.
            _eVel = next;
            _rb.linearVelocity = next;
            _motor.FaceYaw(_eYaw);
            if (_tuck > 0.5f && vEff > 1.4f * VsA && t - _diveSaid > 3f)
            {
                _diveSaid = t;
                SwingSfx.Animal("eagle_dive", _body.Middle, ApeSpinFor, 30f, SpinCatch, 0.5f);
            }
            // Whoosh once per pull-out, rearmed when it ends.
            if (_pullOut && glide > PlungePullG && !_pullSaid)
            {
                _pullSaid = true;
                SwingSfx.Scene("swing_whoosh", _body.Middle, BwFat, 20f, 22000f);
            }
            if (!_pullOut) _pullSaid = false;
        }

        // Down on the ground: a soft landing, or a crash when too fast and unflared.
        private void Touchdown(Vector3 p, Vector3 vel, float vs)
        {
            float now = Time.time;
            float across = new Vector2(vel.x, vel.z).magnitude;
            // Crash: faster than ApeLineMost times the stall speed with under half flare.
            bool crash = _eSpeed > ApeLineMost * vs && _eFlare < 0.5f;
            _eFly = false;
            _landAt = now;
            _landBeat = false;
            _pullOut = false;
            // 0 to 1 from sink plus a quarter of horizontal speed over 8: sinking 4 at 8 across
            // gives 0.75; a crash is 1.
            _landHit = crash ? 1f : Mathf.Clamp01((Mathf.Max(0f, -vel.y) + 0.25f * across) / 8f);
            float keep = crash ? SwallowFor : SpinCatch;
            // Keeps a share of horizontal speed and presses down at 1.5 to stay grounded.
            _rb.linearVelocity = new Vector3(vel.x * keep, -1.5f, vel.z * keep);
            if (!crash)
            {
                SwingSfx.Animal("eagle_land", p, ApeSpinFor + AimHold * _landHit, PlungeClimb, SpinCatch, -1f);
                Say($"landed at {across:0.0} m/s across, {-vel.y:0.0} down");
                return;
            }
            _crashAt = now;
            SwingSfx.Animal("eagle_land", p, 1.6f, 30f, 0.6f, -1f);
            SwingSfx.Scene("kick_hit", p, ApeFlipFor, 20f, 22000f);
            if (_body != null) Feather(_body.Middle, 18);
            if (_combat != null) _combat.RaiseShake(Mathf.Min(ApeLineMost, 0.6f + 0.008f * vel.magnitude));
            SwingRumble.Pulse(0.9f, 0.6f, 0.35f, 0f, 0f);
            Contact(0f, 0f, 0.35f, Both(Parts(SwingContact.Strikes.All), null), 140f, 20f, MegaLine, true, "his crash", null, true);
            Say($"crashed into the street at {vel.magnitude:0.0} m/s");
        }

        // Into the air: a leap from a crouch, or a drop off an edge.
        private void Launch(Vector3 p, bool leap)
        {
            float rk = EagleRk;
            _eFly = true;
            _toAt = -9f;
            _quiet = 0f;
            _landBeat = false;
            _pullOut = false;
            Vector3 v = _rb.linearVelocity;
            Vector3 flat = new Vector3(v.x, 0f, v.z);
            // Heading comes from velocity above 3 units/s, else from the motor's facing.
            _eYaw = flat.sqrMagnitude > 9f ? Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg : _motor.FacingYaw;
            // A leap starts at least at 3 and _eLeapV brings it over 0.22 s to the larger of 7 and
            // the flat speed, plus 2rk: flat 2 with rk 1 starts at 3 and reaches 9. A drop keeps
            // at least 7 at once.
            _eSpeed = leap ? Mathf.Max(3f, flat.magnitude) : Mathf.Max(7f, flat.magnitude);
            _eLeapV = leap ? Mathf.Max(7f, flat.magnitude) + 2f * rk - _eSpeed : 0f;
            _ePitch = leap ? 12f : -8f;
            _ePitchV = 0f;
            _eClimb = 0f;
            _eBank = 0f;
            _eBankV = 0f;
            _eYawKick = 0f;
            _eYawRate = 0f;
            _eFlare = 0f;
            _eFlareV = 0f;
            _eAoA = leap ? 10f : 0f;
            _eAoAV = 0f;
            // Old and new match, so the first blended frames don't sweep from the last flight's
            // pose.
            _eYaw0 = _eYaw;
            _ePitch0 = _ePitch;
            _eBank0 = 0f;
            _eAoA0 = _eAoA;
            _eFlare0 = 0f;
            _eYawRate0 = 0f;
            if (leap)
            {
                _motor.LeaveGroundForImpulse();
                SwingSfx.Animal("eagle_takeoff", p, BwFat, 18f, SpinCatch, -1f);
                _eLeapAt = Time.time;
                _aStroke = -1f;
                StartForced(Time.time, 0.9f * StrokeDown, SpinCatch * StrokeDown, true);
            }
            _eLast = p;
            _eStuck = 0;
        }

        // The camera's rush: wider with speed and dive, lifted near the ground.
        private void EagleLens(ref float h, ref float fov, float real)
        {
            // With no real time passing, the held offsets are reapplied unchanged.
            if (real <= 0f)
            {
                fov = fov + _eLensFov;
                h = h + _eLensLift;
                return;
            }
            float fovWant = 0f;
            float liftWant = 0f;
            if (IsEagle && _eFly && _phase == Phase.Giant)
            {
                // Speed from ApeSpinFor·TrimAt to TopSpeed widens the view only as much as dive or
                // tuck allows; high load and flare narrow it, stroke kicks add.
                float rush = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(ApeSpinFor * TrimAt, TopSpeed, _eSpeed));
                float dive = Mathf.Max(_tuck, Mathf.Clamp01(-_ePitch / 35f));
                fovWant = EagleRushFov * rush * dive - 4f * Mathf.Clamp01((_eN - 1.8f) / 2.7f) - 3f * _eFlare + _eStrokeLens;
                float k = Mathf.Max(2f, EagleScale);
                // Lifts 0.5k at the ground, fading to nothing at 2k of clearance.
                liftWant = 0.5f * k * Mathf.Clamp01(1f - _clear / (2f * k));
            }
            _eStrokeLens *= Mathf.Exp(-real / 0.35f);
            _eLensFov = Mathf.SmoothDamp(_eLensFov, fovWant, ref _eLensFovV, 0.25f, float.PositiveInfinity, real);
            _eLensLift = Mathf.SmoothDamp(_eLensLift, liftWant, ref _eLensLiftV, 0.5f, float.PositiveInfinity, real);
            fov = fov + _eLensFov;
            h = h + _eLensLift;
        }

        // Height above whatever is below: ground, water, or the city's boxes.
        private float Clearance(Vector3 p)
        {
            int mask = _motor.environmentMask;
            float water = 99f;
            // Water is looked up only off land or in the pond.
            if (!SwingOcean.IsLand(p.x * U, p.z * U) || SwingCentralPark.IsInPond(p.x * U, p.z * U))
            {
                if (SwingSwim.SurfaceAt(p, out float surface, out _))
                    water = Mathf.Max(0f, p.y - surface);
            }
            _overWater = false;
            // The ray starts 0.5 up and that offset is taken off, so a point on the ground reads
            // 0.
            if (Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 60f, mask, QueryTriggerInteraction.Ignore))
            {
                float ground = Mathf.Max(0f, hit.distance - 0.5f);
                // Water closer than the ground counts as over water.
                _overWater = water < ground;
                return Mathf.Min(water, ground);
            }
            if (water < 99f)
            {
                _overWater = true;
                return water;
            }
            // Without a hit the city boxes give the ground; 60 or more below reads as 99.
            float groundY = SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U, (p.y + 1f) * U) / U;
            return p.y - groundY < 60f ? Mathf.Max(0f, p.y - groundY) : 99f;
        }

        /// <summary>
        /// Render rotation between fixed steps: on the ground only the motor's facing; in the air
        /// yaw, bank and a nose of pitch times SpinCatch, eased by flare, plus AoA, each blended
        /// from last step's value by FixedA.
        /// </summary>
        private Quaternion EagleTurn(out float tuck, out float foldL, out float foldR, out bool flying)
        {
            tuck = _tuck;
            foldL = _foldL;
            foldR = _foldR;
            flying = _eFly;
            if (!_eFly) return Quaternion.Euler(0f, _motor.FacingYaw, 0f);
            float a = FixedA;
            float flare = Mathf.Lerp(_eFlare0, _eFlare, a);
            float nose = Mathf.Lerp(_ePitch0, _ePitch, a) * SpinCatch * (1f - 0.6f * flare) + Mathf.Lerp(_eAoA0, _eAoA, a);
            return Quaternion.Euler(-nose, Mathf.LerpAngle(_eYaw0, _eYaw, a), Mathf.Lerp(_eBank0, _eBank, a));
        }

        // How far the frame has come between the last fixed step and the next.
        private static float FixedA => Time.fixedDeltaTime > 0f
            ? Mathf.Clamp01((Time.time - Time.fixedTime) / Time.fixedDeltaTime)
            : 1f;
        /// <summary>
        /// The same FixedA blend for bank, yaw rate and flare.
        /// </summary>
        private float BankNow => Mathf.Lerp(_eBank0, _eBank, FixedA);
        private float YawRateNow => Mathf.Lerp(_eYawRate0, _eYawRate, FixedA);
        private float FlareNow => Mathf.Lerp(_eFlare0, _eFlare, FixedA);
    }
}
