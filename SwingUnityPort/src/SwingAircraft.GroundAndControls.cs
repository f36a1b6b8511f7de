/*
 * Ground contact, hull collision, the tailhook and catapult, crashing and respawning, and the
 * per-frame reading of pilot input for these aircraft. Update reads keyboard, mouse and gamepad at
 * most once per frame and writes control fields such as _pitch, _roll, _yaw, _throttle and _brake
 * onto the static Flown aircraft. The stepping methods then turn those fields into changes of
 * _pos, _rot, _vel, _w and _mode. Crash switches to Mode.Wreck, StepWreck later calls Respawn, and
 * Enter and Leave move the player between the seat and the world through the shared _motor, _prb,
 * _pcol and _hidden. Button presses fire on their rising edge, using *Prev fields saved at the end
 * of Update.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public sealed partial class SwingAircraft : MonoBehaviour
    {
        // -------- flight model --------

        void SteerAssist(float dt, Vector3 up)
        {
            Vector3 fwd = _rot * Vector3.forward, top = _rot * Vector3.up, rgt = _rot * Vector3.right;
            // Pitch is the nose's elevation above the plane perpendicular to up; the clamp keeps
            // Asin defined when rounding pushes the dot product slightly past ±1.
            float pitch = Mathf.Asin(Mathf.Clamp(Vector3.Dot(fwd, up), -1f, 1f)) * Mathf.Rad2Deg;
            // Stick input becomes a pitch rate in degrees per second, so _aPitch = 1 gives 45°/s.
            float pu = _aPitch * 45f;
            // Input that would pitch further is dropped once the nose passes AssistMaxPitch going
            // up or -80° going down.
            if ((pu > 0f && pitch >= AssistMaxPitch) || (pu < 0f && pitch <= -80f)) pu = 0;
            // Past ±81° the input is overridden and the nose is pushed back at 45°/s. Between 80°
            // and 81° nose-down, pitch input is simply zero.
            if (pitch > 81f) pu = -45f;
            else if (pitch < -81f) pu = 45f;
            float yu = _aTurn * AssistTurnRate;
            // Bank is 0 when wings are level and grows positive as the right wing dips below the
            // horizon.
            float bank = Mathf.Atan2(-Vector3.Dot(rgt, up), Vector3.Dot(top, up)) * Mathf.Rad2Deg;
            // Direct roll input above 0.05 rolls at up to 90°/s. Otherwise bank is steered toward
            // _aTurn * AssistBank with gain 3: bank 0 and a target of 20° gives 60°/s, capped at
            // ±90°/s.
            float roll = Mathf.Abs(_aRoll) > 0.05f
                ? _aRoll * 90f
                : Mathf.Clamp(Mathf.DeltaAngle(bank, _aTurn * AssistBank) * 3f, -90f, 90f);
            // Yaw turns about world up (pre-multiplied), while pitch and roll act in the body
            // frame (post-multiplied). Normalising stops drift building up over many small
            // rotations.
            _rot = Quaternion.AngleAxis(yu * dt, up) * _rot;
            _rot = Quaternion.Normalize(_rot * Quaternion.Euler(-pu * dt, 0f, -roll * dt));
            // Rates are kept in radians in (pitch, yaw, roll) order, where yaw is a world-up rate
            // rather than a body rate.
            _w = new Vector3(pu, yu, roll) * Mathf.Deg2Rad;
        }

        /// <summary>
        /// Wheels only touch when the gear is at least 90% extended, so a retracting or stowed gear
        /// lets the hull meet the ground through Collide instead.
        /// </summary>
        void Ground(float dt, Vector3 f, Vector3 u, float V, float grav)
        {
            // Airborne is the default each call; it is set only when some wheel finds ground.
            _onGround = false;
            if (_gearK < 0.9f) return;
            // clear starts at -1 so that any accepted hit (c ≥ -0.06) replaces it.
            float clear = -1f; Vector3 gn = Vector3.up; bool any = false;
            // each wheel casts straight down; the highest ground under any wheel wins.
            Vector3[] posts = { rig.mainL, rig.mainR, rig.noseWheel };
            foreach (var post in posts)
            {
                Vector3 mw = _pos + _rot * post;
                // The ray starts 2.2 above the wheel and runs 2.8, so it finds ground from 2.2
                // above to 0.6 below the wheel.
                if (Physics.Raycast(mw + Vector3.up * 2.2f, Vector3.down, out var h, 2.8f, Env, QueryTriggerInteraction.Ignore))
                {
                    // Positive c means the ground is above the wheel, i.e. the wheel has sunk in.
                    // Negative c means the wheel is above the ground.
                    float c = h.point.y - mw.y;
                    // A wheel more than 0.06 above the ground counts as not touching.
                    if (c < -0.06f) continue;
                    any = true;
                    // The wheel sunk deepest decides both the lift and the ground normal.
                    if (c > clear) { clear = c; gn = h.normal; }
                }
            }
            if (!any) return;
            _onGround = true;
            // The whole aircraft is lifted out by the deepest penetration; a wheel just above the
            // surface gives no lift.
            if (clear > 0f) _pos += Vector3.up * clear;
            float vd = Vector3.Dot(_vel, gn);
            if (vd < 0f)
            {
                // Sinking faster than 12 (space) or 8.5 (otherwise) crashes. The return skips all
                // contact handling.
                if (-vd > (_space ? 12f : 8.5f)) { Crash(_pos, gn); return; }
                // The touchdown sound plays only on the first frame of contact. Sink 2 gives
                // volume 0.35 + 0.3 = 0.65.
                if (_space && this == Flown && -vd > 0.6f && !_onGroundWas)
                    SwingSfx.Sea("gear_touchdown", _pos, Mathf.Clamp01(0.35f + -vd * 0.15f), AssistBank);
                // Sink above AssistFloor adds an impact sound that ramps over the next 6 units of
                // sink, capped at 0.6.
                if (-vd > AssistFloor && this == Flown) SwingSfx.Sea("car_crash", _pos, Mathf.Clamp01((-vd - AssistFloor) / 6f) * 0.6f, SfReverse);
                // Only the inward part of the velocity is removed, so the aircraft keeps sliding
                // along the surface.
                _vel -= gn * vd;
            }
            Vector3 gf = Vector3.ProjectOnPlane(f, gn).normalized;
            // normalized returns zero for a near-zero vector, so this catches f lying along the
            // ground normal. The nose heading flattened onto the horizontal is used instead.
            if (gf.sqrMagnitude < 0.5f) gf = Vector3.ProjectOnPlane(_rot * Vector3.forward, Vector3.up).normalized;
            // Nose-up rotation appears only while pulling back above _vRot. At V = _vRot + 10 with
            // _pitch 1 it is min(6, 12) · 1 = 6°.
            float tilt = _pitch > 0.2f && V > _vRot ? Mathf.Clamp((V - _vRot) * 0.6f, 0f, 12f) * _pitch : 0f;
            Quaternion want = Quaternion.LookRotation(gf, gn) * Quaternion.Euler(-tilt, 0f, 0f);
            // Exponential approach to the ground pose that does not depend on frame rate. At dt =
            // 1/60 it closes about 15% of the gap per frame.
            _rot = Quaternion.Slerp(_rot, want, 1f - Mathf.Exp(-dt * 10f));
            _w = Vector3.zero;
            Vector3 rt = Vector3.Cross(gn, gf);
            float lf = Vector3.Dot(_vel, gf), lr = Vector3.Dot(_vel, rt), ln = Vector3.Dot(_vel, gn);
            // Sideways slip bleeds off at 14 units/s², so the tyres grip rather than skid.
            lr = Mathf.MoveTowards(lr, 0f, 14f * dt);
            // Idle throttle brakes as well, except on the catapult, where the aircraft must stay
            // free to be flung.
            bool stop = _brake || (_throttle < 0.04f && _mode != Mode.Cat);
            // Rolling deceleration is 0.45 × grav when stopping and 0.02 × grav when rolling; grav
            // is floored at 1.5 so low gravity still stops the aircraft.
            lf = Mathf.MoveTowards(lf, 0f, (stop ? 0.45f : 0.02f)
                                                * Mathf.Max(grav, 1.5f) * dt);
            _vel = gf * lf + rt * lr + gn * ln;
            // Nose-wheel steering uses yaw plus roll. It fades in over the first 3 units of speed
            // (lf = 1.5 gives half) and fades out above 10 over a span of AssistBrake.
            float steer = Mathf.Clamp(_yaw + _roll, -1f, 1f) * 0.7f
                          * Mathf.Clamp01(Mathf.Abs(lf) / 3f)
                          * (1f - Mathf.Clamp01((Mathf.Abs(lf) - 10f) / AssistBrake));
            // Sign(lf) reverses the steering when rolling backwards; steer is treated as a rate in
            // rad/s.
            _rot = Quaternion.AngleAxis(steer * Mathf.Sign(lf) * Mathf.Rad2Deg * dt, gn) * _rot;
        }

        // -------- collision --------
        // Hull against the world: a swept sphere along the move (no tunnelling),
        // at low speed it just rides the surface; hot, it dies. And the sea.

        bool Collide(Vector3 next, float V)
        {
            Vector3 mv = next - _pos; float dist = mv.magnitude;
            // The hull is a sphere of radius _hitR swept along the whole move, so a fast step
            // cannot pass through thin geometry. The distance guard avoids dividing by zero.
            if (dist > 0.0001f && Physics.SphereCast(_pos, _hitR, mv / dist, out var h, dist,
                                                     Env, QueryTriggerInteraction.Ignore))
            {
                // into is the speed toward the surface; it is positive when closing.
                float into = -Vector3.Dot(_vel, h.normal);
                bool wire = _space && _retro && V < AssistBank;          // retro on, slow: a soft touch
                wire |= _space && _assist && !_retro && into <= 14f;
                // In space, ArcadeTouch's verdict replaces both flags computed above.
                if (_space) wire = ArcadeTouch(h, into);
                // A hit that is not soft crashes when it is hard (into > 9) or fast (V >
                // AssistTurnRate). In space, every hit that is not soft crashes.
                if (!wire && (into > 9f || V > AssistTurnRate || _space))
                {
                    // The aircraft stops 0.05 short of the contact so the next sweep does not
                    // start inside the surface.
                    _pos += (mv / dist) * Mathf.Max(0f, h.distance - 0.05f);
                    Crash(h.point, h.normal);
                    return true;
                }
                _pos += (mv / dist) * Mathf.Max(0f, h.distance - 0.05f);
                // Min(0, ·) strips only velocity into the surface and keeps velocity moving away
                // from it.
                _vel -= h.normal * Mathf.Min(0f, Vector3.Dot(_vel, h.normal));
                return true;
            }
            if (!SwingSpace.InSpace && Sea())
            {
                // The water surface is SeaLevel plus the wave height at the new xz.
                float w = SeaLevel + SwingOcean.HeightAt(next.x, next.z);
                // The sea is hit once a point 0.4 wheelDrop below the aircraft goes under water.
                if (next.y - rig.wheelDrop * 0.4f < w)
                {
                    _pos = next; Crash(new Vector3(next.x, w, next.z), Vector3.up, sea: true);
                    return true;
                }
            }
            return false;
        }

        // -------- tailhook: the deck catch --------

        void Hook()
        {
            Vector3 tip = _pos + _rot * rig.hookTip;
            // The hook needs to be near fully down, to have a previous tip sample, and the
            // aircraft must be rolling on deck in Flying mode faster than 15. The carrier then
            // tests the swept hook segment from last frame's tip to this one against its wires.
            if (_hookK > 0.9f && _hookHad && _onGround && _mode == Mode.Flying
                && _vel.magnitude > 15f
                && SwingCarrier.Instance != null
                && SwingCarrier.Instance.Wire(_hookPrev, tip))
            {
                // Update releases Trapped back to Flying once the speed falls below 0.5.
                _mode = Mode.Trapped;
                SwingSfx.Sea("jet_trap", _pos, 1f, 30f);
                if (this == Flown) Shake(0.8f);                  // the arrest is felt, not just heard
            }
            // The tip is stored every call, so the next call tests the path the hook swept in one
            // step.
            _hookPrev = tip; _hookHad = true;
        }

        // -------- catapult --------

        public void OnCatapult(Vector3 start, Vector3 dir, float length)
        {
            _catRise = 0f;
            // _catS is the distance travelled along the track and _catV the speed along it.
            _catA = start; _catDir = dir.normalized; _catLen = length;
            _catS = 0; _catV = 0; _catFired = false;
            _pos = start;
            _rot = Quaternion.LookRotation(_catDir, Vector3.up);
            _vel = Vector3.zero; _w = Vector3.zero;
            _body.position = _pos; _body.rotation = _rot;
            // Only the aircraft being flown goes onto the catapult; any other one is parked there.
            _mode = Flown == this ? Mode.Cat : Mode.Parked;
            _gearDown = true; _gearK = 1f;
        }

        void StepCat(float dt)
        {
            if (!_catFired)
            {
                // Until launch the aircraft is pinned at the track start with no velocity, while
                // throttle can still be set.
                _pos = _catA; _vel = Vector3.zero;
                return;                                                   // strapped: takes throttle, launches on the call
            }
            // Constant acceleration chosen so that v² = 2·a·L = 6084 at the end of any track
            // length; the length is floored at SfReverse.
            float grav = 6084f / (2f * Mathf.Max(SfReverse, _catLen));
            _catV += grav * dt;
            // Speed is updated before position, so each step uses the new speed.
            _catS += _catV * dt;
            _pos = _catA + _catDir * _catS;
            _vel = _catDir * _catV;
            _rot = Quaternion.LookRotation(_catDir, Vector3.up);
            if (_catS >= _catLen)
            {
                // cat = -1 detaches the aircraft from its catapult slot.
                _mode = Mode.Flying; cat = -1;
                _throttle = Mathf.Max(_throttle, 0.95f);
                // _catRise is set at launch; OnCatapult resets it to 0.
                _catRise = 12f;
            }
        }

        // -------- blow up --------

        void Crash(Vector3 at, Vector3 normal, bool sea = false, bool quiet = false)
        {
            // A second crash on an already wrecked aircraft does nothing.
            if (_mode == Mode.Wreck) return;
            _mode = Mode.Wreck; _wreckAt = Time.time; _adrift = false;
            PilotInWreck(at);                              // the pilot stays with the aircraft
            if (!quiet)
            {
                if (sea) SwingAircraftFx.Boom(at, sea: true); else SwingFire.Explosion(at, 15f);
                SwingSfx.Sea("jet_explosion", at, 1f, 60f);
            }
            // The sea splash plays even when quiet suppresses the explosion.
            if (sea) { SwingSfx.Sea("wave_crash", at, 1f, AssistBrake); SwingBoats.Splash(at, _vel, 5f + _vel.magnitude * 0.04f); }
            // 15% of the speed is kept so the wreck drifts on after impact.
            _vel *= 0.15f;
            // The pilot of the flown aircraft is thrown clear by ejecting.
            if (this == Flown) Leave(eject: true);
            foreach (var r in rig.flameR) if (r != null) r.enabled = false;
            LampsDark();
        }

        void StepWreck(float dt)
        {
            // Time since the crash drives the stages below.
            float t = Time.time - _wreckAt;
            if (_wreckStays)                                            // the shell stays where it is until the respawn
            {
                // The shell waits AssistBank seconds, then respawns.
                if (t > AssistBank) Respawn();
                return;
            }
            // For 4 s the wreck falls under plain gravity, smoking on about a quarter of frames.
            if (t < 4f)
            {
                _vel += Vector3.down * 9.81f * dt;
                _pos += _vel * dt;
                // Outside space, the wreck stops sinking 6 below sea level.
                if (!SwingSpace.InSpace && _pos.y < SeaLevel - 6f) _vel = Vector3.zero;
                _body.MovePosition(_pos);
                if (Random.value < 0.25f) SwingAircraftFx.Smoke(_pos);
            }
            else if (t < 4.2f)
            {
                // This window runs on every frame between 4 s and 4.2 s, so these clean-ups repeat
                // until it passes.
                SwingBulletMark.ClearFor(transform);   // take the marks off the old body
                SwingCarDamage.Forget(_shell);         // and its damage state
                foreach (var r in GetComponentsInChildren<Renderer>()) r.enabled = false;
            }
            else if (t > AssistBank) Respawn();
        }

        /// <summary>
        /// Puts the aircraft back whole at home: damage, pilot, renderers and glass restored,
        /// controls zeroed, gear down and hook up.
        /// </summary>
        void Respawn()
        {
            LaserMend();
            PilotPutRight();
            foreach (var r in GetComponentsInChildren<Renderer>()) r.enabled = true;  // the fresh one's whole again
            SwingCarGlass.RestoreAll(transform);                    // the blown glass, too
            Mend();
            _mode = Mode.Parked; _vel = Vector3.zero; _w = Vector3.zero; _throttle = 0;
            _abK = 0;
            _gearDown = true;
            _gearK = 1f;
            _hookDown = false; _hookK = 0; _hookHad = false;
            // A home stored relative to the parent is recomputed from the parent's current pose,
            // so it follows a moving parent.
            if (_homeRel && transform.parent != null)
            {
                _home = transform.parent.TransformPoint(_homeLocal);
                _homeRot = transform.parent.rotation * _homeLocalRot;
            }
            _pos = _home; _rot = _homeRot; cat = _homeCat;
            // Logical state, physics body and transform are all set together so none lags behind
            // the others.
            _body.position = _pos; _body.rotation = _rot; transform.SetPositionAndRotation(_pos, _rot);
            // A home on a catapult slot reseats the aircraft there.
            if (cat >= 0 && SwingCarrier.Instance != null) SwingCarrier.Instance.SetOnCat(this, cat);
        }

        // -------- per-frame --------

        void Update()
        {
            // Returns early if _pilotFrame already holds this frame, so the work below runs at
            // most once per frame for whatever shares that field.
            if (_pilotFrame == Time.frameCount) return;
            _pilotFrame = Time.frameCount;
            // Missiles step before the motor check, so they fly even with no player.
            StepMissiles(Time.deltaTime);   // missiles keep flying even after you've stepped out
            if (_motor == null)
            {
                // The player motor is found lazily, and its rigidbody, collider and input are
                // cached for Enter and Leave.
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor != null) { _prb = _motor.GetComponent<Rigidbody>(); _pcol = _motor.GetComponent<Collider>(); _input = _motor.GetComponent<SwingInput>(); }
            }
            if (_motor == null) return;
            SwingAircraftBuild.Night(SwingTimeOfDay.LampNight);
            // With nobody flying, the landing aid is switched off.
            if (Flown == null && _landing != null && _landing.enabled) _landing.enabled = false;     // the landing aid goes off when nobody flies

            // While any menu is open, all three branches below are skipped.
            bool menuOpen = _input != null && (_input.MenuOpen || _input.SettingsOpen || _input.CharacterStudioActive);
            bool toggle = false, padNorth = false, assistKey = false, gear = false, hook = false, viewKey = false, rsClick = false, checkBtn = false, tow = false;
            bool gearDown = false, gearUp = false, hookBtn = false, rShoulder = false, lShoulder = false, padLeft = false, padRight = false, brake = false, guns = false, missile = false, padEast = false, lsClick = false;
            float kp = 0, kr = 0, ky = 0, kv = 0, kabs = 0; bool abK = false, airBrake = false, fixBtn = false, cockClick = false;
            var kb = Keyboard.current;
            if (kb != null)
            {
                toggle = kb.fKey.isPressed;
                // Opposite keys cancel: W and S together give kp = 0.
                if (kb.wKey.isPressed) kp += 1; if (kb.sKey.isPressed) kp -= 1;
                if (kb.dKey.isPressed) kr += 1; if (kb.aKey.isPressed) kr -= 1;
                if (kb.eKey.isPressed || kb.numpadEnterKey.isPressed) ky += 1; if (kb.qKey.isPressed || kb.numpad0Key.isPressed) ky -= 1;
                if (kb.leftShiftKey.isPressed || kb.f3Key.isPressed) kv = 1; if (kb.leftCtrlKey.isPressed || kb.f2Key.isPressed) kabs = 1;
                fixBtn = kb.f1Key.isPressed;
                cockClick = kb.f4Key.isPressed;
                // Space serves both as afterburner and as the launch/confirm button.
                abK |= kb.spaceKey.isPressed;
                checkBtn |= kb.spaceKey.isPressed || kb.enterKey.isPressed;
                gear = kb.gKey.isPressed; hook = kb.hKey.isPressed; viewKey = kb.cKey.isPressed;
                airBrake |= kb.bKey.isPressed || kb.periodKey.isPressed;
                assistKey |= kb.xKey.isPressed; tow |= kb.tKey.isPressed; brake = kb.rKey.isPressed;
            }
            var ms = Mouse.current;
            if (ms != null) { guns |= ms.leftButton.isPressed; missile |= ms.rightButton.isPressed; }
            _look = Vector2.zero;
            var pad = Gamepad.current;
            if (pad != null)
            {
                padNorth = pad.buttonNorth.isPressed;
                Vector2 ls = pad.leftStick.ReadValue();
                // Stick values after the deadzone add onto the key values; the sums are clamped to
                // ±1 when stored.
                kp += Dz(ls.y); kr += Dz(ls.x);
                rShoulder = pad.rightShoulder.isPressed;
                lShoulder = pad.leftShoulder.isPressed;
                padLeft = pad.dpad.left.isPressed; padRight = pad.dpad.right.isPressed;
                // Triggers and keys combine by maximum, not by sum.
                kv = Mathf.Max(kv, pad.rightTrigger.ReadValue());
                kabs = Mathf.Max(kabs, pad.leftTrigger.ReadValue());
                abK |= pad.buttonSouth.isPressed;
                checkBtn |= pad.buttonSouth.isPressed;
                rsClick = pad.rightStickButton.isPressed || pad.selectButton.isPressed;
                padEast = pad.buttonEast.isPressed;
                guns |= pad.buttonWest.isPressed;
                lsClick = pad.leftStickButton.isPressed;
                _look = pad.rightStick.ReadValue();
                // D-pad left is read both as hookBtn and as padLeft.
                gearDown = pad.dpad.down.isPressed; gearUp = pad.dpad.up.isPressed; hookBtn = pad.dpad.left.isPressed;
                tow |= pad.dpad.right.isPressed;
            }
            _pad = pad != null;
            // The SwingInput look replaces the pad look only when larger, scaled by 0.02.
            if (_input != null) { if (_input.Look.sqrMagnitude > _look.sqrMagnitude) _look = _input.Look * 0.02f; }

            float pitchIn = kp;                                        // before the invert flip: the hover keeps the raw stick
            if (_motor.flightInvertPitch) kp = -kp;
            // Rising edges: true only on the frame the button goes down.
            bool enterPress = toggle && !_fPrev, padPress = padNorth && !_yPrev;
            SwingAircraft a = Flown;                                   // at the stick
            if (a != null && !menuOpen && (a._space || a.IsDriven))
            {
                // Space-mode and driven aircraft skip the stick mapping below.
                if (!a.IsDriven) a.ArcadeControls(enterPress, padPress, toggle || padNorth);   // a driven one handles its own input
            }
            else if (a != null && !menuOpen)
            {
                bool space = a._space;
                if (space)
                {
                    if (padRight) ky += 1; if (padLeft) ky -= 1;
                }
                else
                {
                    if (rShoulder) ky += 1;
                    if (lShoulder) ky -= 1;
                }
                // Retro hover sends the stick to the hover fields and zeroes pitch and roll, so
                // attitude holds while hovering.
                a._retro = space && (rShoulder || brake);
                if (a._retro) { a._hovFwd = Mathf.Clamp(pitchIn, -1f, 1f); a._hovSide = Mathf.Clamp(kr, -1f, 1f); a._hovUp = Mathf.Clamp(kv - kabs, -1f, 1f); kp = 0; kr = 0; }
                a._pitch = Mathf.Clamp(kp, -1f, 1f);
                a._roll  = Mathf.Clamp(kr, -1f, 1f);
                a._yaw   = Mathf.Clamp(ky, -1f, 1f);
                // The throttle moves at 0.7 per second: a full trigger held for 1 s takes it from
                // 0 to 0.7.
                if (!a._retro) a._throttle = Mathf.Clamp01(a._throttle + (kv - kabs) * Time.deltaTime * 0.7f);
                if (fixBtn) a._throttle = 0f;
                if (cockClick) a._throttle = 1f;
                // The afterburner engages only above 90% throttle.
                a._abHeld = abK && a._throttle > 0.9f;
                a._brake = airBrake || (padEast && a._onGround);  // air brake
                a._firing = guns;
                // Pad east fires a missile only in the air, because on the ground it is the brake;
                // space aircraft fire none.
                if ((padEast && !_bPadPrev && !a._onGround) || (missile && !_missilePrev))
                {
                    if (!a._space) a.FireMissile();
                }
                if ((assistKey && !_xPrev) || (lsClick && !_lsClickPrev)) { if (a._space) a._assist = !a._assist; }
                if (gearDown && !_gearDnPrev) a._gearDown = true;
                if (gearUp && !_gearUpPrev && !a._onGround) a._gearDown = false;  // up from the air only
                // G toggles the gear, but never stows it while on the ground.
                if (gear && !_gPrev) { if (!(a._onGround && a._gearDown)) a._gearDown = !a._gearDown;  }  // no stowing the gear on the ground
                if (!space && ((hook && !_hPrev) || (hookBtn && !_hookBtnPrev))) a._hookDown = !a._hookDown;
                // The view cycles between 0 and 1.
                if ((viewKey && !_cPrev) || (rsClick && !_rsPrev)) { _view = (_view + 1) % 2; }
                // launch: above 85% throttle, on the catapult.
                if (a._mode == Mode.Cat && !a._catFired && checkBtn && !_launchPrev && a._throttle > 0.85f) { a._catFired = true; SwingSfx.Sea("jet_catapult", a._pos, 1f, 30f); Shake(0.9f); }
                if (a._mode == Mode.Trapped && a._vel.magnitude < 0.5f) { a._mode = Mode.Flying; a._throttle = 0; }
                bool exit = toggle || padNorth;
                // Exiting counts as being on the ground only when below speed 4.
                bool notAirborne = (a._onGround || a._mode == Mode.Cat || a._mode == Mode.Parked || a._space) && a._vel.magnitude < 4f;
                if (notAirborne && (enterPress || padPress)) Leave(eject: false);     // climb out -- lands you beside it
                else if (!notAirborne && exit) { _exitHeld += Time.deltaTime; if (_exitHeld > 0.6f) Leave(eject: true); }   // hold to bail from the air
                else _exitHeld = 0;
                // The tow runs on a rising edge, only while on the ground-like state in Flying
                // mode.
                if (!space && notAirborne && a._mode == Mode.Flying && tow && !_towPrev && SwingCarrier.Instance != null)
                    SwingCarrier.Instance.TowToCat(a);
            }
            else if (a == null && !menuOpen && !SwingBoats.AtHelm && !SwingDriver.Active && !SwingHeliFlight.Piloting)
            {
                // The nearest enterable aircraft is kept in NearOne for the prompt.
                NearOne = Nearest(_motor.transform.position);
                // SwingInput's pad Y is preferred when present, and consumed on entry so nothing
                // else reacts to it.
                bool padEnter = (_input != null) ? _input.PadYPressed : padPress;
                if (NearOne != null && (enterPress || padEnter)) { Enter(NearOne); if (padEnter && _input != null) _input.ConsumeInteract(); }
            }
            // No entry prompt is shown while flying any aircraft or helicopter.
            if (a != null || SwingHeliFlight.Piloting) NearOne = null;
            // Edge state is saved last, after every branch, so this frame's presses are not seen
            // twice.
            _fPrev = toggle; _yPrev = padNorth; _xPrev = assistKey; _gearDnPrev = gearDown; _gearUpPrev = gearUp; _hookBtnPrev = hookBtn; _bPadPrev = padEast;
            _missilePrev = missile;
            _lsClickPrev = lsClick; _gPrev = gear; _hPrev = hook; _cPrev = viewKey; _rsPrev = rsClick; _launchPrev = checkBtn; _towPrev = tow;
            PostHud();
        }

        /// <summary>
        /// Deadzone of 0.12, rescaled so the range still reaches ±1: 0.5 → (0.5 - 0.12)/0.88 ≈
        /// 0.43, and 1 → 1.
        /// </summary>
        static float Dz(float v)
        {
            if (Mathf.Abs(v) < 0.12f) return 0f;
            return (v - Mathf.Sign(v) * 0.12f) / 0.88f;
        }

        static SwingAircraft Nearest(Vector3 me)
        {
            // bestD is a squared distance, so 36 limits entry to within 6 of the seat.
            SwingAircraft best = null; float bestD = 36f;
            foreach (var p in All)
            {
                if (p == null || p._mode == Mode.Wreck) continue;
                // Skips aircraft moving at more than 4 relative to the player, and burning ones.
                if ((p._vel - _motor.Velocity).magnitude > 4f || SwingCarFire.Burning(p._shell)) continue;
                float d = (p.transform.TransformPoint(p.rig.seat) - me).sqrMagnitude;
                if (d < bestD) { bestD = d; best = p; }
            }
            return best;
        }

        static void Enter(SwingAircraft a)
        {
            Flown = a;
            a.ArcadeBoard();
            a._adrift = false;
            a.PilotGivesUpSeat();
            if (a._canopyGlass != null) a._canopyGlass.enabled = false;
            // A parked aircraft comes alive on its catapult if it has a slot, otherwise in Flying
            // mode.
            if (a._mode == Mode.Parked) a._mode = a.cat >= 0 ? Mode.Cat : Mode.Flying;
            if (a._mode == Mode.Cat && SwingCarrier.Instance != null) SwingCarrier.Instance.SetOnCat(a, a.cat);
            // The player body goes kinematic with its collider off, so it cannot fight the
            // aircraft.
            if (_prb != null) { _prb.linearVelocity = Vector3.zero; _prb.isKinematic = true; }
            if (_pcol != null) _pcol.enabled = false;
            // Only renderers that were on are recorded, so Leave turns back on exactly those.
            _hidden.Clear();
            foreach (var r in _motor.GetComponentsInChildren<Renderer>())
            {
                if (r.enabled) { r.enabled = false; _hidden.Add(r); }
            }
            _camHas = false;
            _view = 0;
            Debug.Log("[SWING] aircraft · into the " + a.label + (a._mode == Mode.Cat ? " on the catapult: full throttle (RT / Shift), then A / Space to launch" : ""));
        }

        public static void LetGo()                                   // any key out of the chair, before the mover reads (input frame)
        {
            SwingHeliFlight.LetGo();
            SwingAircraft a = Flown; if (a == null) return;
            // Read before Leave, which parks the aircraft on a plain exit.
            bool airborne = !a._onGround && a._mode != Mode.Cat && a._mode != Mode.Parked;
            Leave(false);
            // An aircraft left in the air is sent home rather than left hanging.
            if (airborne) a.Respawn();
        }

        static void Leave(bool eject)
        {
            SwingAircraft a = Flown; if (a == null) return;
            // Flown is cleared first, so a repeat call returns early.
            Flown = null;
            Vector3 at;
            foreach (var r in _hidden) if (r != null) r.enabled = true;
            _hidden.Clear();
            if (_pcol != null) _pcol.enabled = true;
            if (_prb != null) _prb.isKinematic = false;
            if (eject)
            {
                // The ejection point is 3 above the seat in the aircraft's frame.
                at = a._pos + a._rot * (a.rig.seat + Vector3.up * 3f);
                SwingSfx.Sea("eject", at, 1f, 30f);
                a._abK = 0f; a._abHeld = false;
                a._pitch = a._roll = a._yaw = 0f;
                a.BlowCanopy();
                // When the parachute does not take the player, the player body is flung along the
                // aircraft's up at 22 on top of its velocity.
                if (!SwingParachute.Eject(at, a._vel, a._rot) && _prb != null)
                {
                    _prb.position = at;
                    _prb.linearVelocity = a._vel + a._rot * Vector3.up * 22f;
                }
            }
            else
            {
                // The climb-out point is to the left, 20% of the span plus 2.2 out, level with the
                // seat.
                at = a._pos + a._rot * new Vector3(-(a.rig.span * 0.2f + 2.2f), 0f, a.rig.seat.z);
                // The point snaps to ground found within 10 below a spot 3 above it.
                if (Physics.Raycast(at + Vector3.up * 3f, Vector3.down, out var h, 10f, Env, QueryTriggerInteraction.Ignore))
                    at = h.point + Vector3.up * 0.1f;
                if (_prb != null) { _prb.position = at; _prb.linearVelocity = Vector3.zero; }
                // A wreck keeps its Wreck mode; only a live aircraft is parked.
                if (a._mode != Mode.Wreck)
                {
                    a._mode = Mode.Parked; a._vel = Vector3.zero; a._throttle = 0f; a._abK = 0f;
                }
            }
            if (_motor != null)
            {
                _motor.transform.position = at;
                _motor.ForgetSafePosition();
            }
            SwingSfx.LoopAt("jet_engine", 0f, null, 14f, 1f, 3f);
            SwingSfx.LoopAt("jet_afterburner", 0f, null, 14f, 1f, 3f);
            SwingSfx.LoopAt("space_engine", 0f, null, 14f, 1f, 3f);
            SwingSfx.LoopAt("space_boost", 0f, null, 14f, 1f, 3f);
        }
    }
}
