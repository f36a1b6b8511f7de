/*
 * Steers a parachutist from a seated or free-falling start through canopy opening and flight, then
 * back to no phase on landing, cut-away or wreck. FixedUpdate reads input, advances the physics
 * state (_vel, _yaw, _bank, _pitchK) by phase and style, then Move sweeps the body through the
 * world. It also decides landings, wall deflections and wrecks. Update and LateUpdate blend the
 * previous and current fixed-step angles for rendering, then face the motor, pose the rig, and
 * place the chute and camera. _phase is the shared switch: Phase.None stops every loop except the
 * loose-gear, hand-back and post-wreck ragdoll steps.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public sealed partial class SwingParachute : MonoBehaviour
    {
        void FixedUpdate()
        {
            // The post-wreck ragdoll watch runs before the phase check, because Wreck has already
            // cut away and left _phase at None.
            if (_wreckDown != null) { WreckFall(Time.fixedDeltaTime); }
            if (_phase == Phase.None) { return; }
            // Losing the motor or body ends the ride and drops the pack rather than stepping a rig
            // with nothing to move.
            if (_motor == null || _prb == null || !_motor.isActiveAndEnabled) { _phase = Phase.None; DropPack(); return; }
            // While frozen, the previous angles are set equal to the current ones so Interp has
            // nothing to blend, and acceleration reads zero.
            if (FilmHeld) { _yawPrev = _yaw; _bankPrev = _bank; _pitchPrev = _pitchK; _acc = Vector3.zero; return; }
            float dt = Time.fixedDeltaTime; _t += dt;
            _yawPrev = _yaw; _bankPrev = _bank; _pitchPrev = _pitchK;
            bool gated = _input != null && (_input.MenuOpen || _input.SettingsOpen || _input.CharacterStudioActive);
            Vector2 move = _input != null && !gated ? _input.Move : Vector2.zero;
            // aDown is a rising edge: true only on the first step that jump is held after being
            // released.
            bool shY = _input != null && !gated && _input.JumpHeld; bool aDown = shY && !_aPrev; _aPrev = shY;
            bool shX = false;
            { var pad = Gamepad.current; var kb = Keyboard.current; shX = !gated && ((pad != null && pad.leftStickButton.isPressed) || (kb != null && kb.leftCtrlKey.isPressed)); }
            bool lsEdge = shX && !_lsPrev; _lsPrev = shX;
            Vector3 pv = _vel;
            bool armed = _input != null && !gated && _input.WallRunRightHeld;
            bool hooking = TeaseFlight && (_phase == Phase.Seat || _phase == Phase.Fall);
            // In the non-hooking branch && binds tighter than ||, so the cut is armed-with-flight,
            // or either web button.
            bool cut = _input != null && !gated && (hooking
                ? (_input.LeftWebHeld || (_input.RightWebHeld && !armed))
                : SwingAbilityWheel.FlightEnabled && armed || _input.RightWebHeld || _input.LeftWebHeld);
            // A cut must follow a release: Open clears _ownArmed, so webs already held when the
            // canopy opens don't cut it until they are let go and pressed again.
            if (!cut) { _ownArmed = true; }
            if (cut && _ownArmed && _t > 0.3f) { CutAway(true); return; }
            // _bail is latched in Update and consumed here, and it only acts while a canopy is
            // opening or open.
            if (_bail) { _bail = false; if (_phase == Phase.Opening || _phase == Phase.Canopy) { CutAway(true); return; } }

            float g = 9.81f * SwingSpace.GravityScale;
            float air = Mathf.Max(FabFs, SwingSpace.AirScale);
            Quaternion facing = Quaternion.Euler(0f, _yaw, 0f);
            Vector3 fwd = facing * Vector3.forward, right = facing * Vector3.right;
            if (_phase == Phase.Seat || _phase == Phase.Fall)
            {
                if (_six) { Fall6(dt, g, air, move.y); }
                else { Vector3 dragF = _vel * (g / 3025f * air * _vel.magnitude); _vel += (Vector3.down * g - dragF) * dt; }
                // Exponential smoothing toward the stick: each step covers the fraction
                // 1-exp(-dt/tau) of the gap, about 6% per 0.02 s step when tau is 0.3 s.
                _turnFall += (move.x - _turnFall) * (1f - Mathf.Exp(-dt / SwCDive));
                _vel += (fwd * (move.y * (_six ? 1f - Mathf.Clamp01(SixTrack) : 1f)) + right * _turnFall) * (SixArea0 / 4f) * dt;
                _yaw += _turnFall * 70f * dt;
                if (_phase == Phase.Seat && _t > 0.4f) { _phase = Phase.Fall; }
                if (TeaseFlight && !TeaseUsed && _phase == Phase.Fall && armed && _t > 0.3f) { Tease(); }
                if (_teaseT >= 0f) { Surge(dt, g, move.x); }
                // Opening needs a fresh jump press after 0.45 s, and not while the pose modifier
                // is held.
                if (_t > 0.45f && aDown && (_input == null || !_input.PoseModifierHeld)) { Open(); }
            }
            else if (_style >= 6) { Step6(dt, move, shY, air); }
            else if (_style >= 2) { Fly2(dt, move, shY, air, lsEdge); }
            else { Fly(dt, move, fwd, shY, air, lsEdge); }
            if (_phase != Phase.None) { Move(dt * FilmEaseK); }
            if (_style >= 3 && _style < 6 && _phase != Phase.None) { AfterMove3(dt); }
            if (_style >= 6 && _phase != Phase.None) { AfterMove6(dt); }
            // Acceleration per step feeds whatever reads _acc, and the floor on dt avoids dividing
            // by zero.
            _acc = (_vel - pv) / Mathf.Max(dt, 0.0001f);
        }

        void Open()
        {
            // Resets the cut and hold latches so buttons held through the opening press can't cut
            // the new canopy.
            _phase = Phase.Opening; _open = 0f; _aPrev = true; _cutHeld = 0f; _cutArmed = false; _teaseT = -1f; _ownArmed = false;
            Vector3 fwd0 = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            // Airspeed starts as horizontal velocity projected on the heading, floored at zero,
            // and vertical speed carries over separately in _vy.
            _V = Mathf.Max(0f, Vector3.Dot(new Vector3(_vel.x, 0f, _vel.z), fwd0));
            _vy = _vel.y; _precise = false; _preciseK = 0f; _swoop = 0f;
            _bankV = 0f; _pitchV = 0f; _omega = 0f; _pull = 0f; _fore = 0f;
            if (_chute == null) { MakeChute(); }
            SwingSfx.Sea("chute_open", _pos + Vector3.up * 3f, 1f, RidgeMinH);
            _shake = Mathf.Max(_shake, SixE);
            SwoopOpen();
        }

        void Tease()
        {
            TeaseUsed = true;
            _teaseT = 0f; _coughOn = true;
            Camera cam = Camera.main;
            Vector3 look = cam != null ? cam.transform.forward : Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            // Flight heading follows the camera's horizontal look, or keeps _yaw when the camera
            // points almost straight up or down.
            _teaseYaw = new Vector2(look.x, look.z).sqrMagnitude > 0.0001f ? Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg : _yaw;
            // Folds the orbit offset into the camera yaw so the view doesn't jump when the orbit
            // is cleared.
            _camYaw += _orbit; _orbit = 0f;
            _shake = Mathf.Max(_shake, 0.45f);
            SwingSfx.Sea("speed_burst", _pos, 1f, 12f);
            SwingSfx.Sea("swing_whoosh", _pos, 0.7f, 12f);
            Debug.Log("[SWING] parachute · flight, for a moment, at " + (_pos.y - Ground(_pos)).ToString("0") + " m up, falling " + Mathf.Max(0f, -_vel.y).ToString("0") + " m/s");
            FlightTeased?.Invoke();
        }

        void Surge(float dt, float g, float turn)
        {
            _teaseT += dt;
            // Once TeaseTime passes, _teaseT goes back to -1, which FixedUpdate reads as no tease
            // running.
            if (_teaseT >= TeaseTime) { _teaseT = -1f; _coughOn = false; return; }
            float p = TeasePower(_teaseT, out bool on);
            if (on && !_coughOn) { SwingSfx.Sea("whoosh", _pos, 0.35f + 0.5f * p, 8f); _shake = Mathf.Max(_shake, 0.2f); }
            _coughOn = on;
            _teaseYaw += turn * 70f * dt;
            // Heading eases toward the steered tease yaw rather than snapping to it.
            _yaw = Mathf.LerpAngle(_yaw, _teaseYaw, 1f - Mathf.Exp(-dt / SixMouth));
            Vector3 aim = Quaternion.Euler(0f, _teaseYaw, 0f) * Vector3.forward * 15f + Vector3.up * FabKg;
            // Thrust cancels gravity and pulls velocity toward aim, capped at 80, all scaled by
            // the power curve p.
            _vel += (Vector3.up * g + Vector3.ClampMagnitude((aim - _vel) / FpTilt, 80f)) * (p * dt);
        }

        static float TeasePower(float t, out bool on)
        {
            on = t >= 0f && t < TeaseTime;
            if (!on) return 0f;
            // Power ramps in over 0.15 s with a smoothstep, holds at 1 until TeaseCough, then
            // decays as (1-r)^1.3.
            if (t < 0.15f) return Smooth01(t / 0.15f);
            if (t < TeaseCough) return 1f;
            float r = (t - TeaseCough) / (TeaseTime - TeaseCough);
            // During the decay, on goes false for part of each repeat of r*FabKg, and that off
            // share is scaled by SixMouth.
            on = r * FabKg % 1f < 0.55f; return Mathf.Pow(1f - r, 1.3f) * (on ? 1f : SixMouth);
        }

        float TeaseLean()
        {
            if (_teaseT < 0f || !Packed) { return 0f; }
            // Lean stays full through the steady thrust, then falls linearly to 0 at TeaseTime.
            return _teaseT < TeaseCough ? 1f : 1f - (_teaseT - TeaseCough) / (TeaseTime - TeaseCough);
        }

        void Fly(float dt, Vector2 stick, Vector3 fwd, bool aHeld, float air, bool lsEdge)
        {
            if (!aHeld) { _cutArmed = true; }
            // Holding jump for 0.45 s under a full canopy cuts away, but only after jump has been
            // released once since Open.
            _cutHeld = aHeld && _cutArmed ? _cutHeld + dt : 0f;
            if (_cutHeld > 0.45f && _phase == Phase.Canopy) { CutAway(true); return; }
            if (lsEdge && _phase == Phase.Canopy) { _precise = !_precise; }
            _preciseK = Mathf.MoveTowards(_preciseK, _precise ? 1f : 0f, dt * Swing4Damp);

            // Inside the dead zone the stick gives 0, and beyond it the remainder is remapped on a
            // 1.4 power curve.
            float ax = Mathf.Abs(stick.x) < ClothMargin ? 0f : Mathf.Sign(stick.x) * Mathf.Pow((Mathf.Abs(stick.x) - ClothMargin) / 0.92f, 1.4f);
            Vector3 toFar = EasyTarget - _pos; toFar.y = 0f;
            float curDist = toFar.magnitude;
            float curUp = _pos.y - EasyTarget.y;
            bool easy = Easy && _phase == Phase.Canopy && curUp > 12f && curDist > 3f;
            if (easy && ax == 0f)
            {
                // Easy mode steers by the angle error over 50°, clamped to ±0.5; 20° off gives
                // 0.4, and 30° off gives 0.6, clamped to 0.5.
                ax = Mathf.Clamp(Mathf.DeltaAngle(_yaw, Mathf.Atan2(toFar.x, toFar.z) * Mathf.Rad2Deg) / (100f / 2f), -0.5f, 0.5f);
            }
            // Pulling a toggle deeper responds with tau 0.3 s, and easing it off with 0.4 s.
            float toggleTau = Mathf.Abs(ax) > Mathf.Abs(_pull) ? 0.3f : 0.4f;
            _pull += (ax - _pull) * (1f - Mathf.Exp(-dt / toggleTau));
            _fore += (stick.y - _fore) * (1f - Mathf.Exp(-dt / 0.3f));
            _toggle = Mathf.Clamp(_pull, -ClothMargin / ClothMargin, ClothMargin / ClothMargin);
            _risers = Mathf.Clamp01(_fore);
            _brakes = Mathf.Clamp01(-_fore);

            float track = _phase == Phase.Opening ? Smooth01(_open) : 1f;
            // Lower air density (air below 1) raises atmo, so both target speed and sink scale up.
            float atmo = 1f / Mathf.Sqrt(air);
            float diveStable = Mathf.Lerp(12f, 24f, _risers) * Mathf.Lerp(1f, 0.4f, _brakes) + FabKg * Mathf.Abs(_toggle);
            float dive = Mathf.Lerp(5f, LiftMost, _risers) * Mathf.Lerp(1f, SixPcCdA, _brakes) + 0.6f * Mathf.Abs(_toggle);
            float target = Mathf.Lerp(diveStable, dive, _preciseK) * atmo;
            // Speeding up uses tau 1.3 s, braking or precise mode uses Swing4Damp, and coasting
            // down uses 2.6 s.
            float glideTau = target > _V ? 1.3f : _brakes > 0.2f || _preciseK > 0.5f ? Swing4Damp : 2.6f;
            if (_phase == Phase.Opening) { glideTau = Mathf.Lerp(2.5f, 0.6f, track); }
            float prevV = _V; _V += (target - _V) * (1f - Mathf.Exp(-dt / glideTau));
            float accel = (_V - prevV) / Mathf.Max(dt, 0.0001f);

            // Turn rate falls off at low speed, down to 55% of the maximum at 0 m/s and full from
            // 12 m/s.
            float rateMost = Mathf.Lerp(88f, 42f, _preciseK) * Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(_V / 12f));
            float omegaTarget = _toggle * rateMost * track * (1f - 0.3f * _brakes);
            _omega += (omegaTarget - _omega) * (1f - Mathf.Exp(-dt / 0.35f));
            float rate = _omega;
            _yaw += rate * dt;

            // Coordinated-turn bank atan(V*ω/g): at 10 m/s and 45°/s it gives atan(0.8), about
            // 39°.
            float bankWant = Mathf.Clamp(Mathf.Atan(_V * rate * Mathf.Deg2Rad / 9.81f) * Mathf.Rad2Deg, -50f, 50f);
            // Spring-damper for bank: stiffness 12, damping 5.2, integrated in semi-implicit
            // order.
            _bankV += ((bankWant - _bank) * 12f - _bankV * 5.2f) * dt;
            _bank += _bankV * dt;

            float pitchWant = (_risers - _brakes) * (1f - _preciseK) - _swoop * ClothMargin;
            _pitchV += ((pitchWant - _pitchK) * (4 * 4) - _pitchV * 6f) * dt;
            _pitchK += _pitchV * dt;

            // The polar is read at the sea-level-equivalent speed V/atmo and scaled back, and
            // banking divides sink by cos(bank).
            float sink0 = SinkAt(_V / atmo) * atmo / Mathf.Max(0.45f, Mathf.Cos(bankWant * Mathf.Deg2Rad));
            sink0 = Mathf.Lerp(sink0, SwGMax * atmo, _preciseK);
            // Easy mode blends sink toward the glide path to the target; 10 m/s with 30 m of
            // height over 100 m of distance gives 3 m/s, capped at 9.
            if (easy && Mathf.Abs(stick.y) < 0.2f) { sink0 = Mathf.Lerp(sink0, Mathf.Clamp(_V * curUp / Mathf.Max(curDist, 1f), SixGMax, 3f * 3f), 0.85f); }
            // Bleeding off speed converts into lift (swoop) in proportion to the lost kinetic
            // energy, faded out by precise mode and while opening.
            _swoop = accel < 0f ? -accel * _V / 9.81f * 0.6f * (1f - _preciseK) * track : 0f;
            float sinkTarget = -sink0 + _swoop;
            float pinchTau = _phase == Phase.Opening ? Mathf.Lerp(2.5f, 0.45f, track) : 0.3f;
            _vy += (sinkTarget - _vy) * (1f - Mathf.Exp(-dt / pinchTau));

            Vector3 along = fwd * _V + Wind() * track;
            _vel = new Vector3(along.x, _vy, along.z);

            // Opening advances at 1/Swing4Damp per second, and the phase becomes Canopy at 1.
            if (_phase == Phase.Opening) { _open = Mathf.Min(1f, _open + dt / Swing4Damp); if (_open >= 1f) { _phase = Phase.Canopy; } }
        }

        void Wreck(Vector3 at, Vector3 normal, float speed)
        {
            WreckMark3(at, normal);
            bool up = _phase == Phase.Opening || _phase == Phase.Canopy;
            // slide is the velocity with its component into the wall removed.
            Vector3 slide = _vel - normal * Vector3.Dot(_vel, normal);
            _pos = at; _prb.position = at; _motor.transform.position = at;
            _vel = slide * 0.25f + normal * Mathf.Min(3f, speed * 0.15f) + Vector3.down * Mathf.Max(0f, -_vel.y) * 0.5f;
            CutAway(false);
            SwingSfx.Sea("car_crash", at + Vector3.up, Mathf.Clamp01(speed / SixArea0) * SixE, 18f);
            // 2.237 converts m/s to mph, and 10 m/s reads as 22 mph.
            Debug.Log("[SWING] parachute · into a wall at " + speed.ToString("0.0") + " m/s (" + (speed * 2.237f).ToString("0") + " mph)" + (up ? ": the canopy collapses" : "") + " — limp off it");
            string killWhat = "a wall at " + (speed * 2.237f).ToString("0") + " mph under the chute";
            bool dead = SwingPlayerDamage.Slammed(speed, killWhat, false);
            var rag = _motor.GetComponent<SwingPlayerCombatState>();
            if (rag != null)
            {
                rag.Knockdown(normal.x, normal.z, 99f, Mathf.Clamp(speed * U * 0.25f, 12f, BoneHit), BoneHit);
                // The rigid body keeps its horizontal velocity but takes the rebound's vertical
                // speed.
                if (_prb != null && !_prb.isKinematic) { Vector3 v = _prb.linearVelocity; v.y = _vel.y; _prb.linearVelocity = v; }
                if (rag.RagActive)
                {
                    rag.HoldDown = true; _wrecked = rag;
                    _wreckDown = rag; _wreckT = 0f; _wreckKill = dead ? killWhat : null;
                    _wreckY = at.y; _wreckVy = Mathf.Max(0f, -_vel.y);
                    // The grounding wait is capped at 6 s plus 1 s per 8 m of height, so 11 s from
                    // 40 m up.
                    _wreckCap = 6f + Mathf.Max(0f, at.y - Ground(at)) / 8f;
                    return;
                }
            }
            // Without an active ragdoll a fatal slam kills at once, instead of waiting for
            // WreckFall.
            if (dead) { SwingPlayerDamage.Kill(killWhat); }
        }

        void WreckFall(float dt)
        {
            var rag = _wreckDown;
            _wreckT += dt;
            if (rag == null || !rag.RagActive || SwingPlayerDamage.Dead) { _wreckDown = null; return; }
            // Waits until the ragdoll root is grounded or the cap time runs out.
            if ((rag.Rag == null || !rag.Rag.Grounded) && _wreckT < _wreckCap) { return; }
            _wreckDown = null;
            var root = rag.Rag.N[0];
            // Height fallen is the wreck height minus the root's lowest point, with the root
            // position divided by U and floored at 0.
            float fell = Mathf.Max(0f, _wreckY - (root.pos.y - root.r) / U);
            if (_wreckKill != null)
            {
                Debug.Log("[SWING] parachute · limp off the wall to the ground: " + fell.ToString("0.0") + " m down · the wall had killed him");
                SwingPlayerDamage.Kill(_wreckKill); return;
            }
            float grav = _motor != null ? _motor.gravity : 22.9554f;
            // Impact speed is sqrt(v0² + 2gh); with v0 5, g 22.9554 and a 3 m fall it comes to
            // about 12.8 m/s.
            float impact = Mathf.Sqrt(_wreckVy * _wreckVy + 2f * grav * fell);
            Debug.Log("[SWING] parachute · limp off the wall to the ground: " + fell.ToString("0.0") + " m down, " + impact.ToString("0.0") + " m/s");
            // Only a survivable landing releases the ragdoll's hold-down.
            if (!SwingPlayerDamage.Slammed(impact, "the ground, limp off a wall " + fell.ToString("0") + " m up", true)) { rag.HoldDown = false; }
        }

        /// <summary>
        /// Piecewise-linear sink polar. Speeds at or below 4 return 3.6, past the last entry return
        /// 22, and at 10 it gives 3 + 1.2*0.5 = 3.6.
        /// </summary>
        static float SinkAt(float v)
        {
            float[] V = { 4f, 6f, 8f, 12f, BodyYawK, SixArea0, 24f, 30f };
            float[] S = { 3.6f, 3.1f, 3f, 4.2f, 6.6f, 10.2f, 14.8f, 22f };
            if (v <= V[0]) { return S[0]; }
            for (int i = 1; i < V.Length; i++)
            {
                if (v <= V[i]) { return Mathf.Lerp(S[i - 1], S[i], (v - V[i - 1]) / (V[i] - V[i - 1])); }
            }
            return S[S.Length - 1];
        }

        void Move(float dt)
        {
            Vector3 from = _pos, step = _vel * dt;
            Vector3 to = from + step;
            float reach = step.magnitude;
            // The sweep uses a 0.3 radius sphere raised by FabCpRam and ignores triggers.
            if (reach > 1e-05f && Physics.SphereCast(from + Vector3.up * FabCpRam, 0.3f, step / reach, out RaycastHit hit, reach, Env, QueryTriggerInteraction.Ignore))
            {
                // Surfaces with normal.y above 0.55 (slopes under about 57°) count as ground and
                // land the jumper.
                if (hit.normal.y > 0.55f) { LandAt(hit.point, false); return; }
                float along = Mathf.Max(0f, hit.distance - FabFs);
                to = from + step / reach * along;
                float into = Vector3.Dot(_vel, hit.normal);
                // Hitting the wall at 8 m/s or more while unpowered wrecks, and slower hits
                // bounce.
                if (-into >= 8f && !SwingPlayerDamage.PoweredNow) { Wreck(to, hit.normal, -into); return; }
                // Scaling by 1.3 removes the inward speed plus 30% as a rebound.
                if (into < 0f) { _vel -= hit.normal * into * 1.3f; }
                _shake = Mathf.Max(_shake, Mathf.Clamp01(-into / 12f));
                Vector3 flat = hit.normal; flat.y = 0f;
                if (flat.sqrMagnitude > 0.0001f)
                {
                    flat.Normalize();
                    Vector3 rest = step / reach * (reach - along);
                    // The rest of the step loses any part pushing into the wall, leaving a slide
                    // along it, which is swept again.
                    rest -= flat * Mathf.Min(0f, Vector3.Dot(rest, flat));
                    float sideR = rest.magnitude;
                    if (sideR > 1e-05f)
                    {
                        if (Physics.SphereCast(to + Vector3.up * FabCpRam, 0.3f, rest / sideR, out RaycastHit sideHit, sideR, Env, QueryTriggerInteraction.Ignore))
                        {
                            if (sideHit.normal.y > 0.55f) { LandAt(sideHit.point, false); return; }
                            rest = rest / sideR * Mathf.Max(0f, sideHit.distance - FabFs);
                        }
                        to += rest;
                    }
                    Vector3 heading = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
                    float into2 = Vector3.Dot(heading, flat);
                    // Headings meeting the wall at less than about 35° from parallel are turned to
                    // run along it, angled 4° away from it.
                    if (into2 < 0f && into2 > -0.57f)
                    {
                        Vector3 tan = heading - flat * into2;
                        tan = (tan.normalized * Mathf.Cos(4f * Mathf.Deg2Rad) + flat * Mathf.Sin(4f * Mathf.Deg2Rad)).normalized;
                        if (_style >= 6 && _phase == Phase.Canopy) { Turn6(Mathf.Atan2(tan.x, tan.z) * Mathf.Rad2Deg); }
                        else { _yaw = Mathf.Atan2(tan.x, tan.z) * Mathf.Rad2Deg; }
                    }
                }
            }
            // The 0.95 probe below catches ground the sweep missed, but only when not climbing
            // faster than 0.5 m/s.
            if (_vel.y <= 0.5f && Physics.Raycast(to + Vector3.up * FabCpRam, Vector3.down, out RaycastHit gHit, 0.95f, Env, QueryTriggerInteraction.Ignore) && gHit.normal.y > 0.55f) { LandAt(gHit.point, false); return; }
            if (Sea())
            {
                float sea = SeaLevel + SwingOcean.HeightAt(to.x, to.z);
                // Dropping below the wave surface lands on the water at that height.
                if (to.y < sea) { LandAt(new Vector3(to.x, sea, to.z), true); return; }
            }
            _pos = to;
            _prb.MovePosition(_pos);
        }

        /// <summary>
        /// Wind is a 2.5 m/s horizontal vector along the ocean's wind angle.
        /// </summary>
        static Vector3 Wind() { float a = SwingOcean.Wind * Mathf.Deg2Rad; return new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 2.5f; }

        static float SeaLevel => -2.0710058f;
        static bool Sea()
        {
            // The ocean lookup is cached and retried at most once every 3 unscaled seconds while
            // absent.
            if (_ocean == null && Time.unscaledTime - _oceanAt > 3f) { _oceanAt = Time.unscaledTime; _ocean = Object.FindFirstObjectByType<SwingOcean>(); }
            return _ocean != null && _ocean.isActiveAndEnabled;
        }
        static float Ground(Vector3 p)
        {
            // Ground is the higher of the sea surface and the first hit on a ray from 1 m above;
            // with neither it is -10000.
            float y = Sea() ? SeaLevel + SwingOcean.HeightAt(p.x, p.z) : -10000f;
            if (Physics.Raycast(p + Vector3.up, Vector3.down, out RaycastHit hit, 6000f, Env, QueryTriggerInteraction.Ignore)) { y = Mathf.Max(y, hit.point.y); }
            return y;
        }

        /// <summary>
        /// Smoothstep: 0.25 maps to 0.15625, and 0.5 maps to 0.5.
        /// </summary>
        static float Smooth01(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }
        static float Overshoot(float o) { o = Mathf.Clamp01(o) - 1f; return 1f + SixGMax * o * o * o + Swing4Damp * o * o; }

        Quaternion Frame() => Quaternion.Euler(0f, _yawR, 0f) * Quaternion.Euler(_pitchR * BoneHit / 10f, 0f, -_bankR);

        void Interp()
        {
            // a is the fraction of the fixed step elapsed since the last FixedUpdate, used to
            // blend previous and current angles; while frozen it is 1.
            float a = FilmHeld ? 1f : (Time.fixedDeltaTime > 0f ? Mathf.Clamp01((Time.time - Time.fixedTime) / Time.fixedDeltaTime) : 1f);
            _yawR = Mathf.LerpAngle(_yawPrev, _yaw, a);
            _bankR = Mathf.Lerp(_bankPrev, _bank, a);
            _pitchR = Mathf.Lerp(_pitchPrev, _pitchK, a);
            if (_style >= 6) { Interp6(a); }
            else if (_style >= 4) { Interp4(a); }
        }

        void Update()
        {
            if (_phase == Phase.None || _motor == null) { return; }
            // Latches the bail press here for FixedUpdate, which might not run on the frame the
            // press is seen.
            if (_input != null && _input.InteractPressed && (_phase == Phase.Opening || _phase == Phase.Canopy)) { _bail = true; }
            Interp();
            _motor.FaceYaw(_yawR);
            Post();
        }

        static float LensReach(Vector3 from, Vector3 dir, float d)
        {
            float reach = d;
            if (Physics.SphereCast(from, 0.4f, dir, out RaycastHit h, d, Env, QueryTriggerInteraction.Ignore)) { reach = h.distance; }
            // The ray result is pulled back by the sphere radius so a thin gap the sphere can't
            // detect still keeps 0.4 clearance.
            if (Physics.Raycast(from, dir, out h, d, Env, QueryTriggerInteraction.Ignore)) { reach = Mathf.Min(reach, Mathf.Max(0f, h.distance - 0.4f)); }
            return reach;
        }

        Vector3 LensClear(Vector3 chest, ref Vector3 focus, Vector3 want, float dt)
        {
            Vector3 leg = focus - chest; float Len = leg.magnitude;
            // Moves the focus toward the chest if something blocks the line between them.
            if (Len > 0.001f) { focus = chest + leg / Len * LensReach(chest, leg / Len, Len); }
            leg = want - focus; Len = leg.magnitude;
            if (Len < 0.001f) { return want; }
            float cap = Mathf.Max(0.6f, LensReach(focus, leg / Len, Len));
            // Camera room shrinks at once to the clear distance but grows back at only 12 m/s,
            // with unscaled dt clamped to FabFs.
            _lensRoom = _lensRoom < 0f || cap <= _lensRoom ? cap : Mathf.Min(cap, _lensRoom + 12f * Mathf.Clamp(Time.unscaledDeltaTime, 0f, FabFs));
            return _lensRoom < Len ? focus + leg / Len * _lensRoom : want;
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            StepLoose(dt);
            bool held = _phase != Phase.None;
            // Runs once, on the frame the ride ends.
            if (!held && _heldWas) { LetGoAtEyes(); }
            _heldWas = held;
            HandBack();
            if (_phase == Phase.None || _motor == null) { AtHisEyes = false; _lensRoom = -1f; return; }
            Interp();
            _teaseW = Mathf.MoveTowards(_teaseW, TeaseLean(), dt * 4f);
            Pose();
            if (_style >= 6 && Deployed)
            {
                Place6(dt);
                Camera6(dt);
            }
            else
            {
                PlaceChute();
                Camera_(dt);
                StepRing();
            }
            bool deployed = _phase == Phase.Opening || _phase == Phase.Canopy;
            // The flutter fills in over the first half of opening, since _open*2 reaches 1 at 0.5.
            float filling = _phase == Phase.Opening ? Mathf.Clamp01(_open * 2f) : 1f;
            // Volume is 0.35 plus speed over SixArea0, clamped to 1, and silent while the canopy
            // is not deployed.
            SwingSfx.LoopAt("chute_flutter", deployed ? Mathf.Clamp01(0.35f + _vel.magnitude / SixArea0) * filling : 0f,
                _canopy != null ? _canopy.position : _pos, 12f, 1f, 3f);
            if (_style >= 2 && _style < 6) { SwoopLate(dt); }
        }
    }
}
