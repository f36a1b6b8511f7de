using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public sealed partial class SwingPlayerMotor : MonoBehaviour
    {
        void TickFlyMovement(float dt)
        {
            Grounded = false;                       // flying is never grounded.
            if (TickPointHover(dt)) return;         // hovering on a target takes over.
            Vector3 v = _rb.linearVelocity;
            Vector3 vIn = v;
            Vector2 stick = input != null ? input.Move : Vector2.zero;
            float elevator = Mathf.Clamp(flightInvertPitch ? -stick.y : stick.y, -1f, 1f);
            float aileron = Mathf.Clamp(stick.x, -1f, 1f);
            if (_flightStickHeld)
            {
                // A stick still held from before flight (tracked by _flightStickHeld) is ignored
                // until it returns near centre; 0.09 is a magnitude of 0.3, so only below that is
                // the stick read again.
                if (stick.sqrMagnitude < 0.09f) _flightStickHeld = false;
                else { elevator = 0f; aileron = 0f; }
            }
            // The pilot's eye — the chase camera, else the main camera. When it aims, the nose
            // eases toward where it looks.
            Camera viewCam = movementCamera ? movementCamera : Camera.main;
            bool aimFollow = viewCam != null && flightAimFollowRate > 0.01f;
            float aimYaw = _flightYawDeg;
            float aimPitch = _flightPitchDeg;
            bool autoHead = false;
            // Any auto-target forces aim-follow and auto-heading together, even when
            // flightAimFollowRate is too small to turn aim-follow on by itself.
            if (SwingSpace.AutoTarget.HasValue && viewCam != null)
            {
                autoHead = true;
                aimFollow = true;
            }

            if (aimFollow)
            {
                // Aim from the web's aim point, which sits below the sight line.
                if (_websForAim == null) _websForAim = GetComponent<SwingWebSystem>();
                // Without a web system, AHoldMax stands in as the viewport height of the aim ray.
                float aimY = _websForAim != null ? _websForAim.aimViewportY : AHoldMax;
                // The auto-target first, else the web aim point, else straight ahead.
                Vector3 gaze = SwingSpace.AutoTarget.HasValue
                                   ? (SwingSpace.AutoTarget.Value - _rb.position).normalized
                                   : (autoHead ? viewCam.ViewportPointToRay(new Vector3(0.5f, aimY, 0f)).direction
                                               : viewCam.transform.forward);
                Vector3 h = new Vector3(gaze.x, 0f, gaze.z);
                // A gaze pointing straight up or down has no horizontal part, so the yaw keeps its
                // last value instead of taking Atan2 of near-zero numbers.
                if (h.sqrMagnitude > 0.0001f) aimYaw = Mathf.Atan2(h.x, h.z) * Mathf.Rad2Deg;
                // Auto-heading may pitch almost vertical; manual aim stays within
                // flightMaxPitchDeg.
                float cap = autoHead ? 89f : flightMaxPitchDeg;
                aimPitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(gaze.y, -1f, 1f)) * Mathf.Rad2Deg, -cap, cap);
            }

            if (autoHead)
            {
                // Auto-target: ease the nose onto the target and right the bank.
                float c = 1f - Mathf.Exp(-9f * dt);
                _flightPitchDeg = Mathf.Lerp(_flightPitchDeg, aimPitch, c);
                _flightYawDeg = Mathf.LerpAngle(_flightYawDeg, aimYaw, c);
                _flightBankDeg = Mathf.MoveTowards(_flightBankDeg, 0f, flightBankAutoLevel * 2f * dt);
            }

            // Space flight uses its own model, so none of the lift, ceiling or drag steps below
            // apply there.
            if (SwingSpace.InSpace) { TickSpaceFlight(dt, v, viewCam, elevator, aileron, SwingSpace.AutoTarget); return; }

            bool stickPitch = Mathf.Abs(elevator) > flightStickDeadzone;
            bool stickRoll = Mathf.Abs(aileron) > flightStickDeadzone;

            // Elevator: rate-driven (hold to climb/dive), else the aim eases the nose to where it
            // points, and with no aim it auto-trims toward level.
            if (!autoHead)
            {
                if (stickPitch) _flightPitchDeg += elevator * flightPitchRate * dt;
                else if (aimFollow) _flightPitchDeg = Mathf.MoveTowards(_flightPitchDeg, aimPitch, flightAimFollowRate * dt);
                else _flightPitchDeg = Mathf.MoveTowards(_flightPitchDeg, 0f, flightPitchAutoLevel * dt);
            }
            // The clamp runs after every pitch source above, so the stick's rate term can never
            // carry the pitch past the limit.
            _flightPitchDeg = Mathf.Clamp(_flightPitchDeg, autoHead ? -89f : -flightMaxPitchDeg,
                                          autoHead ? 89f : flightMaxPitchDeg);
            // On the ground the nose holds at least the takeoff pitch.
            if (Grounded && !autoHead && _flightPitchDeg < FlightLeavesGround)
                _flightPitchDeg = FlightLeavesGround;

            // Near the ceiling the allowed pitch shrinks, corrected for the local up.
            float ceilingK = SwingSpace.CeilingK(_rb.position, independentOfGround: false);
            // Below the ceiling the pitch cap is MarkClimbTop; inside the ceiling band it falls
            // linearly from flightMaxPitchDeg to 0 over CourseArcTime, then on to -10 over
            // StairExitFor, so the nose is pushed down.
            float wUp = ceilingK <= 0f ? MarkClimbTop
                        : (ceilingK < CourseArcTime ? Mathf.Lerp(flightMaxPitchDeg, 0f, ceilingK / CourseArcTime)
                                                    : Mathf.Lerp(0f, -10f, (ceilingK - CourseArcTime) / StairExitFor));
            if (ceilingK > 0f)
            {
                float yr = _flightYawDeg * Mathf.Deg2Rad;
                float hx = Mathf.Sin(yr), hz = Mathf.Cos(yr);
                // Where the local up leans along the heading, the cap is lowered by that lean
                // angle, keeping the nose from climbing relative to the local up.
                wUp -= Mathf.Asin(Mathf.Clamp(Vector3.Dot(SwingSpace.UpAt(_rb.position), new Vector3(hx, 0f, hz)), -1f, 1f)) * Mathf.Rad2Deg;
            }
            // The cap moves at MarkClimbTop degrees per second rather than jumping, so crossing
            // into the band does not snap the nose.
            _ceilingPitch = Mathf.MoveTowards(_ceilingPitch, wUp, MarkClimbTop * dt);
            // Only the cap is applied here; auto-heading may still point above it.
            if (!autoHead && _flightPitchDeg > _ceilingPitch) _flightPitchDeg = _ceilingPitch;

            if (!autoHead)
            {
                // Aileron: rolls the ship into a bank; the bank bends your flight path.
                if (stickRoll) _flightBankDeg += aileron * flightBankRate * dt;
                else _flightBankDeg = Mathf.MoveTowards(_flightBankDeg, 0f, flightBankAutoLevel * dt);
            }
            _flightBankDeg = Mathf.Clamp(_flightBankDeg, -flightMaxBankDeg, flightMaxBankDeg);

            // Bank → turn: the tighter the bank or the slower you go, the faster your heading swings.
            float speed = v.magnitude;
            // The bank is clamped to ±85° only for the turn, because Tan grows without bound
            // toward 90°.
            float bankRad = Mathf.Clamp(_flightBankDeg, -85f, 85f) * Mathf.Deg2Rad;
            // Coordinated-turn rate g·tan(bank)/speed; flightTurnRefSpeed is a floor on the speed
            // so a near-stall cannot give a huge rate. Example: g = 9.81, bank 45°, speed 20,
            // factor 1 gives about 0.49 rad/s, or 28°/s.
            float turnRate = flightTurnFromBank * (gravity * Mathf.Tan(bankRad)
                                                   / Mathf.Max(flightTurnRefSpeed, speed)) * Mathf.Rad2Deg;
            turnRate = Mathf.Clamp(turnRate, -flightMaxTurnRate, flightMaxTurnRate);
            _flightYawDeg += turnRate * dt;
            // With the view steering, the heading follows the view.
            bool headWins = aimFollow && !stickRoll && !autoHead;
            if (headWins)
                _flightYawDeg = Mathf.LerpAngle(_flightYawDeg, aimYaw,
                                                1f - Mathf.Exp(-10f * dt));

            // Nose basis; the heading TRACKS it.
            float yaw = _flightYawDeg * Mathf.Deg2Rad;
            float pitch = _flightPitchDeg * Mathf.Deg2Rad;
            float cosP = Mathf.Cos(pitch);
            var dir = new Vector3(Mathf.Sin(yaw) * cosP, Mathf.Sin(pitch), Mathf.Cos(yaw) * cosP);
            // Only the direction of the velocity turns toward the nose, so the speed is kept; from
            // a near standstill the nose direction itself is used.
            v = Vector3.Slerp(speed > 0.01f ? v / speed : dir, dir,
                                                        1f - Mathf.Exp(-(autoHead ? flightHeadingTrackRate * 3f + 6f
                                                                             : headWins ? flightHeadingTrackRate * StairExitRise + 4f
                                                                                        : flightHeadingTrackRate) * dt)) * speed;

            // ── Energy model ──
            bool climbing = SwingSpace.SkyOpen && _rb.position.y > AscentFloor && v.y > 4f;
            // Ascent time builds while climbing fast in open sky and drains StairExitRise times
            // faster once the climb stops.
            _ascentT = climbing ? _ascentT + dt : Mathf.Max(0f, _ascentT - dt * StairExitRise);
            // Each second of climbing adds 0.5 to the boost: 2 s gives 2.0, up to BoostMax.
            float scale = Mathf.Min(BoostMax, 1f + _ascentT * 0.5f);
            if (SwingSpace.InSpace) scale = BoostMax;
            if (!SwingSpace.Active) scale = 1f;

            Afterburning = input != null && input.JumpHeld && (tricks == null || !tricks.PoseConsumesJump);
            // Auto-target: the afterburner is always on.
            if (SwingSpace.AutoTarget.HasValue) Afterburning = true;
            // This scale feeds thrust, drag and top speed alike, so the afterburner raises all
            // three.
            if (Afterburning) scale *= 6f;          // afterburner 6×
            // Thrust along the nose; braking cuts it, the throttle grips it.
            float dashGrip = FlightBrake ? 0f : (FlightThrottle ? SpaceGrip : 1f);
            // dashGrip is zero under the brake, so braking gives no thrust at all.
            v += dir * (flightThrustAccel * scale * dashGrip * dt);

            // Gravity after thrust…
            if (!FlightBrake)
                v += Vector3.down * (gravity * flightGravityScale * SwingSpace.GravityScale * dt);
            else
                // Air brake: no gravity, the speed bleeds toward a slow glide along the nose.
                v = Vector3.Lerp(v, dir * 9f, 1f - Mathf.Exp(-3.2f * dt));

            // …but the wings carry part of it: more with speed, less when pitched or banked.
            float lift = Mathf.Clamp01(speed * speed / Mathf.Max(1f, flightLiftRefSpeed * flightLiftRefSpeed));
            // Lift scales with cos(bank) and cos(pitch): at 60° of bank the wings hold up only
            // half the weight.
            float bankC = Mathf.Cos(bankRad);     // only level lift holds you up
            // At or above flightLiftRefSpeed the lift is full, and level flight then cancels
            // gravity exactly.
            float wingSupport = gravity * flightGravityScale * SwingSpace.GravityScale * Mathf.Cos(pitch) * bankC * lift;
            v += Vector3.up * (wingSupport * dt);

            // Aero drag (speed²), eased by the boost scale.
            float fs = v.magnitude;
            if (fs > 0.0001f)
            {
                // Dividing by the boost scale thins the drag while boosting; Clamp01 keeps a large
                // dt from reversing the velocity.
                float remove = Mathf.Clamp01(fs * flightQuadraticDrag / scale * SwingSpace.AirScale * dt);
                v -= v * remove;
            }

            // Auto-target: the speed is capped by the distance left to the target.
            if (SwingSpace.AutoTarget.HasValue)
            {
                float ad = (SwingSpace.AutoTarget.Value - _rb.position).magnitude;
                // The cap is sqrt(240·(d−300)), with a floor of 40: at 700 m it is about 310, and
                // within about 307 m it is 40.
                float engaged = Mathf.Max(40f, Mathf.Sqrt(240f * Mathf.Max(0f, ad - 300f)));
                if (v.magnitude > engaged) v = v.normalized * engaged;
            }

            // Top speed scales with the boost.
            speed = v.magnitude;
            // The top speed rises with the boost scale, so climbing and the afterburner lift it as
            // well.
            if (speed > flightMaxSpeed * scale) v *= flightMaxSpeed * scale / speed;

            // The ceiling gets both the incoming and the outgoing velocity to shape the final
            // result.
            v = SwingSpace.Ceiling(_rb.position, v, vIn, dt);
            _rb.linearVelocity = v;
        }

        /// <summary>Open space: thrust along the nose, which the stick turns, else the auto-target or
        /// the camera view steers it; the velocity turns toward the nose and is capped by a top speed.</summary>
        void TickSpaceFlight(float dt, Vector3 v, Camera cam, float elevator, float aileron, Vector3? auto)
        {
            // The auto-target aims the nose; without one the camera view steers.
            Vector3 gaze = auto.HasValue ? (auto.Value - _rb.position).normalized
                                         : (cam != null ? cam.transform.forward
                                                        : transform.forward);
            float wantYaw = new Vector2(gaze.x, gaze.z).sqrMagnitude > 1e-6f
                                ? Mathf.Atan2(gaze.x, gaze.z) * Mathf.Rad2Deg : _flightYawDeg;
            float wantPitch = Mathf.Asin(Mathf.Clamp(gaze.y, -1f, 1f)) * Mathf.Rad2Deg;
            bool pitchStick = !auto.HasValue && Mathf.Abs(elevator) > flightStickDeadzone;
            bool yawStick = !auto.HasValue && Mathf.Abs(aileron) > flightStickDeadzone;
            float ease = 1f - Mathf.Exp(-5f * dt);
            if (pitchStick) _flightPitchDeg += elevator * flightPitchRate * dt;
            else _flightPitchDeg = Mathf.Lerp(_flightPitchDeg, wantPitch, ease);
            if (yawStick) _flightYawDeg += aileron * flightPitchRate * dt;
            else _flightYawDeg = Mathf.LerpAngle(_flightYawDeg, wantYaw, ease);
            _flightPitchDeg = Mathf.Clamp(_flightPitchDeg, -88f, 88f);
            // In space the stick yaws directly, and the bank is only cosmetic, leaning up to
            // MarkGoMost with the stick.
            _flightBankDeg = Mathf.MoveTowards(_flightBankDeg, yawStick ? aileron * MarkGoMost : 0f, MarkClimbTop * dt);

            float yaw = _flightYawDeg * Mathf.Deg2Rad, pitch = _flightPitchDeg * Mathf.Deg2Rad;
            float cosP = Mathf.Cos(pitch);
            Vector3 nose = new Vector3(Mathf.Sin(yaw) * cosP, Mathf.Sin(pitch), Mathf.Cos(yaw) * cosP);

            // Thrust along the nose, then gravity, then a turn of the velocity toward the nose.
            Afterburning = (input != null && input.JumpHeld && (tricks == null || !tricks.PoseConsumesJump)) || auto.HasValue;
            float vMax = Afterburning ? 900f : SpaceCruise;
            if (!FlightBrake) v += nose * ((Afterburning ? SpaceBurnAccel : SpaceAccel) * dt);
            if (!FlightBrake) v += Vector3.down * (gravity * SwingSpace.GravityScale * dt);
            // Steer the DIRECTION of the velocity toward the nose.
            float sp = v.magnitude;
            if (sp > 0.01f) v = Vector3.Slerp(v / sp, nose, 1f - Mathf.Exp(-2.2f * dt)) * sp;
            // Above the cap the speed bleeds back toward it.
            sp = v.magnitude;
            if (sp > vMax)
            {
                // Above vMax the speed bleeds by at most 1.5/s exponentially, and never below vMax
                // in one step.
                float k = Mathf.Max(vMax / sp, Mathf.Exp(-1.5f * dt));
                v *= k;
            }
            // The brake: the speed bleeds down toward a slow glide — no burn, just drag.
            if (FlightBrake) v = Vector3.Lerp(v, nose * SlowSpace, 1f - Mathf.Exp(-3f * dt));

            // Auto-target: the speed is capped by the distance left to the target.
            if (auto.HasValue)
            {
                float d = (auto.Value - _rb.position).magnitude;
                float engaged = Mathf.Max(40f, Mathf.Sqrt(240f * Mathf.Max(0f, d - 300f)));
                if (v.magnitude > engaged) v = v.normalized * engaged;
            }

            _rb.linearVelocity = v;
        }

        float FallStep(float vy, float g, float dt)
        {
            vy -= g * dt;
            // While the speed is under terminal velocity, gravity acts unchanged.
            if (vy >= -terminalVelocity) return vy;
            if (!ContinuousPhysics) return -terminalVelocity;   // classic hard clamp
            // Continuous physics eases an overshoot back to terminal velocity instead of snapping,
            // which keeps the change smooth when dt varies.
            return Mathf.Lerp(vy, -terminalVelocity, 1f - Mathf.Exp(-0.8f * dt));
        }

        /// <summary>Flight boost multiplier (ascent band + afterburner) — the same scale the
        /// flight physics uses.</summary>
        public float AscentBoost
            => Mathf.Min(BoostMax, 1f + _ascentT * 0.5f) * (Afterburning && _flying ? 6f : 1f);

        /// <summary>True while the flying engine and the afterburner are firing together.</summary>
        public bool Afterburning { get; private set; }

        public bool Grounded { get; private set; }

        public void LeaveGroundForImpulse()
        {
            Grounded = false;
            _coyote = 0f;
            _jumpBuffer = 0f;
            // The stair and step-edge times are set far in the past so no step logic counts as
            // recent.
            _onStairAt = _stepEdgeAt = -10f;
        }

        public void StandOnVehicleRoof()
        {
            Grounded = true;
            _coyote = coyoteTime;
        }

        public void StandOnVehicleRoof(Transform car, Vector3 velocity)
        {
            StandOnVehicleRoof();
            if (car == null) return;
            // A new car, or a stale one: take the anchor afresh.
            if (car != _roofCar || Time.time - _roofAt > CourseJumpBuffer)
                _roofAnchor = car.InverseTransformPoint(transform.position);
            _roofCar = car;
            _roofVel = velocity;
            _roofAt = Time.time;
        }

        void RideRoof()
        {
            // The ride ends if the roof has not been reported within LieHipsOverSeat, or the
            // player is in the air or flying.
            if (_roofCar == null || Time.time - _roofAt > LieHipsOverSeat || !Grounded || _flying)
            {
                _roofCar = null;
                return;
            }
            // Only the car's horizontal velocity is carried; the vertical motion comes from the
            // anchor.
            SwingPlatformCarry.Carry(_rb, new Vector3(_roofVel.x, 0f, _roofVel.z), _roofCar, _roofAnchor);
        }

        // ─── Point hover / marked flight ───

        bool HoverFlies => SwingAbilityWheel.FlightEnabled || (_pointLock != null && _pointLock.HoverByFlight);

        float FloatSpeed(float dt)
        {
            bool fast = SwingAbilityWheel.FlightEnabled && input != null && input.WallRunRightHeld;
            _floatFast = Mathf.MoveTowards(_floatFast, fast ? 1f : 0f, dt * 4f);
            // The hover speed factor eases from 1 to 3 over a quarter second.
            return Mathf.Lerp(1f, 3f, _floatFast);
        }

        public float HoverBlend { get; private set; }

        public bool HoverApproach => _hoverOn && _hoverClosing;

        /// <summary>True while the motor has you hovering on a target (point-hover or marked flight).</summary>
        public bool Floating => _hoverOn;

        public bool Aloft => !Grounded && !Climbing && !Vaulting && !AntennaPerch && !BarHanging && !Seated
                             && !WebWallRunning && !FreeWallRunning && !RunningUpWall;

        public void FloatHere()
        {
            _floatWanted = true;
            _floatWantedAt = Time.time;
        }

        public void CatchFall(float k)
        {
            // A catch strength of zero or less is raised to 2, which is why HoverStopK and
            // HoverStopFor then take the catch branch.
            _catchK = Mathf.Clamp(k, 2f, SmashSpeed);
            _hoverOn = false;
            _hoverClosing = false;
            _hoverStopping = false;
            _hoverHeld = false;
            _zooming = false;
            _markGoing = false;
            LeaveGroundForImpulse();
        }

        float HoverStopK => _catchK > 0f ? _catchK : SmashSpeed;

        float HoverStopFor => _catchK > 0f ? 1f : 0.6f;

        void Update()
        {
            if (!_hoverOn || input == null)
            {
                _floatMouse = Vector2.zero;
                _floatZoom = 0f;
                return;
            }
            if (input.MenuOpen || input.SettingsOpen || input.CharacterStudioActive) return;
            // The wheel pulls the hover in or pushes it out, in steps that grow with the distance.
            float scroll = Mathf.Clamp(UnityEngine.Input.mouseScrollDelta.y, -3f, 3f);
            if (scroll != 0f)
            {
                float reach = Mathf.Sqrt(_hoverR * _hoverR + _hoverH * _hoverH);
                // The zoom step grows with the distance to the target and is never under 1.5; the
                // zoom can pull in at most the whole reach and push out at most 900.
                _floatZoom = Mathf.Clamp(_floatZoom - scroll * Mathf.Max(1.5f, reach * LieHipsOverSeat), -reach, 900f);
            }
            // While the right stick is in use, mouse look is not added to the hover drag.
            if (input.RightStickRaw != Vector2.zero) return;
            Vector2 look = input.Look;
            _floatMouse.x += look.x;
            _floatMouse.y -= look.y;
        }

        public bool Zooming => _zooming;
        private bool ZoomIn(Vector3 T, Vector3 Vt, Quaternion F, Vector3 p, Vector3 v, float dt)
        {
            Vector3 toT = T - p;
            float dist = toT.magnitude;
            // A target below the water surface: stop the zoom once above it; otherwise arrive
            // when close, or near with floor under the feet.
            float wf = WaterFloorAt(T.x, T.z);
            if (!float.IsNegativeInfinity(wf) && T.y < wf)
            {
                // For a target under water the zoom ends when the player is within 2 m
                // horizontally, and both the zoom and its arming are cleared.
                if (new Vector2(toT.x, toT.z).magnitude < 2f) { _zoomArmed = false; _zooming = false; return false; }
            }
            else if (dist < BarSwingQuicken || (dist < 6f && FloorUnderFeet()))
            {
                _zooming = false;
                PutDown(Vt, v);
                return true;
            }

            Vector3 lookDir = toT / Mathf.Max(dist, 0.001f);
            // Momentum: accelerate ALONG the flight line; the sideways part of the velocity bleeds.
            Vector3 fromSpeed = v - Vt;
            float along = Vector3.Dot(fromSpeed, lookDir);
            Vector3 keep = fromSpeed - lookDir * along;
            // The target speed is 8 plus StairExitRise times the distance, capped at ZoomTop, so
            // the approach slows near the end.
            float goal = Mathf.Min(ZoomTop, 8f + dist * StairExitRise);       // slows as it nears
            // Slowing down happens at 900/s and speeding up at ZoomAccel, so a too-fast approach
            // is corrected almost at once.
            along = Mathf.MoveTowards(along, goal, (goal < along ? 900f : ZoomAccel) * dt);
            keep *= Mathf.Exp(-8f * dt);                          // the new heading takes over — momentum bleeds
            _rb.linearVelocity = Vt + lookDir * along + keep;

            SeatHover(p, T, F);
            // Storing the offset now means the hover drag resumes from here with no jump when the
            // zoom ends.
            _hoverOffPrev = HoverOffset();
            _floatMouse = Vector2.zero; _floatZoom = 0f;
            _hoverHold = p;

            _zooming = true;
            _hoverClosing = true;
            // Flight turns to face the mark as it homes — gently, so the zoom carries momentum.
            if (new Vector2(lookDir.x, lookDir.z).sqrMagnitude > 0.0001f)
                _flightYawDeg = Mathf.LerpAngle(_flightYawDeg,
                    Mathf.Atan2(lookDir.x, lookDir.z) * Mathf.Rad2Deg,
                    1f - Mathf.Exp(-12f * dt));
            _flightPitchDeg = Mathf.Lerp(_flightPitchDeg,
                Mathf.Asin(Mathf.Clamp(lookDir.y, -1f, 1f)) * Mathf.Rad2Deg,
                1f - Mathf.Exp(-8f * dt));
            // Straighten up: the zoom follows the aim without keeping a bank.
            _flightBankDeg = Mathf.MoveTowards(_flightBankDeg, 0f, MarkClimbTop * dt);
            Afterburning = true;
            return true;
        }
        /// <summary>Where to stand for a mark at <paramref name="T"/>: above water, on top of a floor,
        /// below an overhang, or beside the surface; <paramref name="floor"/> tells whether it rests on ground.</summary>
        private Vector3 MarkStand(Vector3 T, Vector3 p, out bool floor)
        {
            floor = false;
            Vector3 n = _pointLock.MarkNormal;
            // A person, or a mark without a normal, is stood beside from where you are.
            bool anchor = _pointLock.HoverKind == SwingLockOn.HoverLock.Man || n.sqrMagnitude < StairExitFor;
            float r = _capsule.radius, half = _capsule.height;
            // Over water: stand above the surface.
            float wf = WaterFloorAt(T.x, T.z);
            if (!float.IsNegativeInfinity(wf) && T.y < wf + BarSweetAngle)
                return new Vector3(T.x, wf + 1.5f, T.z);
            // A floor normal (y at least AHoldMax) puts the stand point on the spot, 5 cm up.
            if (!anchor && n.y >= AHoldMax) { floor = true; return T + Vector3.up * 0.05f; }
            if (!anchor && n.y <= -0.55f)                          // under an overhang — drop below it
                return T + Vector3.down * (half + BarSweetAngle);
            Vector3 horiz = anchor ? (p - T) : n;                  // the surface's horizontal normal
            horiz.y = 0f;
            // A normal with no horizontal part falls back to the direction from the target to the
            // player, and then to world forward.
            if (horiz.sqrMagnitude < 0.0001f) { horiz = p - T; horiz.y = 0f; }
            horiz = horiz.sqrMagnitude > 0.0001f ? horiz.normalized : Vector3.forward;
            // Stand beside the spot; a ray from above settles it onto level ground if there is some.
            Vector3 S = T + horiz * (r + (anchor
                            ? 0.6f                                                       // beside the person, just off it
                            : CourseExtraReach)) - Vector3.up * (half * 0.6f);
            // The ray starts above the target's height so it finds the floor under the stand
            // point; own colliders and hits below the stand point are ignored.
            if (Physics.Raycast(new Vector3(S.x, T.y + BarSweetAngle, S.z), Vector3.down, out var h,
                            half * 0.6f + PendulumMinOmega, environmentMask, QueryTriggerInteraction.Ignore)
                && !h.collider.transform.IsChildOf(transform) && h.point.y > S.y - 0.05f)
            { S.y = h.point.y + 0.05f; floor = true; }
            return S;
        }

        /// <summary>Free distance along <paramref name="dir"/> for the body's capsule, ignoring our own
        /// colliders; <paramref name="len"/> when nothing is hit.</summary>
        private float MarkSweep(Vector3 from, Vector3 dir, float len)
        {
            if (len <= 0.01f) return len;
            float r = _capsule.radius * 0.95f;
            float lo = _capsule.center.y - _capsule.height * 0.5f;
            Vector3 a = from + Vector3.up * (lo + r + 0.1f);
            // The top sphere is never placed below the bottom one, so a short capsule still gives
            // a valid cast.
            Vector3 b = from + Vector3.up * Mathf.Max(lo + r + 0.1f, lo + _capsule.height - r);
            int n = Physics.CapsuleCastNonAlloc(a, b, r, dir, _markHits, len, environmentMask,
                                                QueryTriggerInteraction.Ignore);
            float best = len;
            for (int i = 0; i < n; i++)
            {
                var c = _markHits[i].collider;
                // A hit at distance 0 means the capsule already overlaps that collider, so it is
                // skipped rather than read as a zero free length.
                if (c == null || _markHits[i].distance <= 0f || c.transform.IsChildOf(transform)) continue;
                if (_markHits[i].distance < best) best = _markHits[i].distance;
            }
            return best;
        }

        private void MarkStop(string why, Vector3 Vf, Vector3 p, Vector3 T, Quaternion F)
        {
            if (why != null) Debug.Log("[SWING] hover · the go stopped (" + why + ")");
            _markGoing = false;
            _zooming = false;
            _hoverClosing = false;
            Afterburning = false;
            if (!_rb.isKinematic) _rb.linearVelocity = Vf;
            SeatHover(p, T, F);
            _hoverOffPrev = HoverOffset();                        // the drag resumes from here
            _hoverHold = p;
            _floatMouse = Vector2.zero; _floatZoom = 0f;
        }

        private void MarkGiveUp(string why, string say, Vector3 Vf, Vector3 p, Vector3 T, Quaternion F)
        {
            MarkStop(why, Vf, p, T, F);                           // stop and say why
            _zoomArmed = false;                                   // and you are NOT holding on it
            SwingToast.Say(say, SwingToast.Rank.Info, StairExitRise, "hover.go");
        }

        private Vector3 MarkOutFromUnder(Vector3 p, Vector3 first)
        {
            // With no preferred direction, the search starts behind the current heading.
            if (first.sqrMagnitude < 0.0001f) first = Quaternion.Euler(0f, _flightYawDeg, 0f) * Vector3.back;
            first.y = 0f; first.Normalize();
            for (int i = 0; i < 8; i++)
            {
                // Tries 45°, -45°, 90°, -90° … around the first direction; in the order 0, +45,
                // -45, +90, -90, +135, -135, +180.
                Vector3 d = Quaternion.Euler(0f, (i % 2 == 0 ? 1f : -1f) * ((i + 1) / 2) * 45f, 0f) * first;
                // The tolerance allows for float error on a fully free 3 m sweep.
                if (MarkSweep(p, d, 3f) >= 2.999f) return d;
            }
            return Vector3.zero;
        }
    }
}
