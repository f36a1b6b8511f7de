/*
 * Drives the player's rigidbody on foot and in the air: throttle smoothing, target speed, ground
 * friction, air control, landing outcomes, step and stair detection, pole perching, automatic wall
 * running and the air slam moves. TickFreeMovement reads the body's velocity and smooths the
 * throttle. It asks SpeedForThrottle for a target speed, then runs either the grounded branch
 * (landing handling, then StepGroundPlane or a drift brake) or the airborne branch, and writes the
 * horizontal result back. Time stamps shared across members, such as _stepEdgeAt from
 * NoteStepEdge, feed OverAStep, OffTheGround and LateUpdate's visual step easing. Positions are
 * converted between metres and source units through SourceUnitsPerMetre, so each comparison must
 * use the matching unit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingPlayerMotor : MonoBehaviour
    {
         /// <summary>
         /// True only when not grounded, at least one air step has been counted, and the player is
         /// not just cresting a step edge, so brief drops off a ledge while pushing forward still
         /// count as on the ground.
         /// </summary>
         public bool OffTheGround
        {
            get
            {
                if (Grounded) return false;
                if (_airSteps < 1) return false;
                return !OverAStep;
            }
        }
        /// <summary>
        /// A step edge touched less than CourseCoyote seconds ago, with the takeoff timer spent and
        /// real stick input, marks the player as climbing over a step rather than leaving the
        /// ground.
        /// </summary>
        private bool OverAStep => _takeoffTimer <= 0f
            && Time.fixedTime - _stepEdgeAt < CourseCoyote
            && InputMagnitude > 0.1f;
        /// <summary>
        /// Eased in LateUpdate toward _stairSinkTo while on the ground and toward 0 when airborne
        /// or kinematic, moving at most one unit per second.
        /// </summary>
        public float StairSink { get; private set; }
        /// <summary>
        /// Stays true for StairExitFor seconds after _onStairAt; TickFreeMovement uses it to cap
        /// speed on stairs and to clamp the upward pop when leaving them.
        /// </summary>
        private bool JustOnAStair => Time.fixedTime - _onStairAt < StairExitFor;
        /// <summary>
        /// feetOffset is the capsule bottom's local height: with center.y 1 and height 1.8 it is
        /// 0.1, so the body is placed 0.1 below surfaceY and the capsule's bottom lands exactly on
        /// the surface.
        /// </summary>
        private void SnapFeetRootToSurface(float surfaceY)
        {
            float feetOffset = _capsule.center.y - _capsule.height * 0.5f;
            Vector3 p = _rb.position;
            p.y = surfaceY - feetOffset;
            _rb.position = p;
        }
       /// <summary>
       /// Runs after physics each frame to detect sudden vertical jumps of the body while planted,
       /// such as stepping up a kerb, and turns them into a short-lived _stepEase offset.
       /// </summary>
       private void LateUpdate()
        {
            if (_rb == null) return;
            if (Seated && !Lying && SeatedOn != null && SeatedOn.Aloft && facingRoot != null)
                PoseAloft();
            // The target falls to 0 whenever the player is off the ground or kinematic, so the
            // sink fades out in the air instead of snapping.
            StairSink = Mathf.MoveTowards(StairSink,
                (OffTheGround || _rb.isKinematic) ? 0f : _stairSinkTo, Time.deltaTime);
            float y = transform.position.y;
            // Counts as planted only when on the ground, simulated, not seated, not rising faster
            // than StairExitRise and past the takeoff timer; easing is computed only when both
            // this frame and the last were planted.
            bool planted = !OffTheGround && !_rb.isKinematic
                        && !Seated
                        && _rb.linearVelocity.y < StairExitRise
                        && _takeoffTimer <= 0f;
            if (_drawnHad && planted && _drawnStood && Time.deltaTime > 0f)
            {
                // Vertical change since last frame, with movement from a carrying platform taken
                // out so riding a lift does not count as a step.
                float stepped = y - SwingPlatformCarry.FrameCarry.y - _drawnY;
                Vector3 vel = _rb.linearVelocity;
                // Tolerance grows with horizontal distance covered this frame, so ordinary slope
                // travel is ignored: at 5 m/s over 0.02 s the ground distance is 0.1 m, scaled by
                // CourseArcCarry, plus 0.01.
                float climb = 0.01f
                            + new Vector2(vel.x, vel.z).magnitude * Time.deltaTime * CourseArcCarry;
                // Only jumps between the tolerance and 0.6 count as steps; larger ones are falls
                // or teleports. A 0.3 rise from rest gives _stepEase = StepEase − 0.3, offsetting
                // the pop, clamped to ±0.6.
                if (Mathf.Abs(stepped) > climb && Mathf.Abs(stepped) < 0.6f)
                {
                    _stepEase = Mathf.Clamp(StepEase - stepped, -0.6f, 0.6f);
                    _stepEaseAt = Time.time;
                }
            }
            // The offset is dropped entirely 0.72 s after the last step was detected.
            if (_stepEase != 0f && Time.time - _stepEaseAt > 0.72f)
            {
                _stepEase = 0f;
            }
            // Recorded after the comparison so the next frame measures against this frame's height
            // and planted state.
            _drawnY = y;
            _drawnHad = true;
            _drawnStood = planted;
        }
        /// <summary>
        /// A wider, one-second window than OverAStep, using the same step-edge stamp and input
        /// test.
        /// </summary>
        private bool PushingUpAStep() => Time.fixedTime - _stepEdgeAt <= 1.0f
                                       && InputMagnitude > 0.1f;
        /// <summary>
        /// Called with collision data; stamps _stepEdgeAt when any contact looks like the lip of a
        /// step.
        /// </summary>
        private void NoteStepEdge(Collision collision)
        {
            if (_capsule == null) return;
            // Bottom of the capsule in world height, the same offset SnapFeetRootToSurface uses.
            float feetRootY = _rb.position.y + _capsule.center.y
                            - _capsule.height * 0.5f;
            for (int i = 0; i < collision.contactCount; i++)
            {
                ContactPoint c = collision.GetContact(i);
                float aboveFeet = c.point.y - feetRootY;
                // A step lip has a sloped normal (neither flat floor above 0.97 nor a wall below
                // 0.1) and touches between 0.015 and 0.5 above the feet; the first matching
                // contact is enough, so the loop stops there.
                if (c.normal.y > 0.1f && c.normal.y < 0.97f
                    && aboveFeet > 0.015f && aboveFeet < 0.5f)
               {
                   _stepEdgeAt = Time.fixedTime;
                   return;
               }
            }
        }
        /// <summary>
        /// Tower membership is tested in source units while the gun range, jewelry store and dam
        /// take the metre position directly.
        /// </summary>
        public static bool IndoorsAt(Vector3 p)
            => SwingApartment.IsInsideTower(p.x * SourceUnitsPerMetre,
                   p.y * SourceUnitsPerMetre, p.z * SourceUnitsPerMetre)
            || SwingGunRange.Holds(p) || SwingJewelryStore.Holds(p) || SwingDam.Holds(p);
        /// <summary>
        /// Re-tests the tower at most every 0.1 s, and _indoorK ramps between 0 and 1 over 0.5 s,
        /// so the indoor speed cap fades in and out instead of switching.
        /// </summary>
        private void TickIndoor(float dt)
        {
            _indoorCheckT -= dt;
            if (_indoorCheckT <= 0f)
            {
                _indoorCheckT = 0.1f;
                // With no rigidbody the player is treated as outdoors.
                Vector3 p = _rb != null ? _rb.position : Vector3.zero;
                _indoorNow = _rb != null
                    && SwingApartment.IsInsideTower(p.x * SourceUnitsPerMetre,
                           p.y * SourceUnitsPerMetre, p.z * SourceUnitsPerMetre);
            }
            _indoorK = Mathf.MoveTowards(_indoorK, _indoorNow ? 1f : 0f, dt / 0.5f);
        }
        /// <summary>
        /// Layers two optional caps on the outdoor speed: a load pace fed by Load and the
        /// IndoorPace limit, each blended in by its own 0–1 weight.
        /// </summary>
        private float SpeedForThrottle(float push)
        {
            float outdoors = SpeedForThrottleOutdoors(push);
            // A pace counts as active only if Load was called with a positive pace within the last
            // two frames, so callers must keep calling Load to hold the cap.
            bool beating = _loadPace > 0f && Time.frameCount - _loadFrame <= 2;
            _loadK = Mathf.MoveTowards(_loadK, beating ? 1f : 0f, Time.fixedDeltaTime / 0.5f);
            // The last active pace is remembered so the cap can fade out over 0.5 s after calls
            // stop. With outdoor speed 8, pace 5 and _loadK 0.5 the result is Lerp(8, 5, 0.5) =
            // 6.5.
            if (beating) _loadPaceLast = _loadPace;
            if (_loadK > 0f && _loadPaceLast > 0f)
                outdoors = Mathf.Lerp(outdoors, Mathf.Min(outdoors, _loadPaceLast), _loadK);
            // The caps only ever lower speed, since each blends toward Min(outdoors, cap).
            if (IndoorPace <= 0f || _indoorK <= 0f) return outdoors;
            return Mathf.Lerp(outdoors, Mathf.Min(outdoors, IndoorPace), _indoorK);
        }
        /// <summary>
        /// Static, so the pace applies to every motor; it lasts about two frames per call.
        /// </summary>
        public static void Load(float pace)
        {
            _loadPace = pace;
            _loadFrame = Time.frameCount;
        }
        /// <summary>
        /// Maps a 0–1 push to metres per second: a steep curve inside walkZone, then a quadratic
        /// rise from walk to run speed; a positive StanceCap limits the result to that multiple of
        /// a walk speed.
        /// </summary>
        private float SpeedForThrottleOutdoors(float push)
        {
            push = Mathf.Clamp01(push);
            if (push <= 0f) return 0f;
            if (SwingAbilityWheel.SuperSpeedActive)
            {
                // Super speed has its own curve in source units, converted here; its cap uses
                // ActiveWalkSpeed where the other branches use walkSpeed.
                float floorSuper = SwingAbilityWheel.SuperSpeedForThrottleSource(push, walkZone)
                                 / SourceUnitsPerMetre;
                float superCap = StanceCap;
                return superCap > 0f
                    ? Mathf.Min(floorSuper, ActiveWalkSpeed * superCap)
                    : floorSuper;
            }
            float walk = walkSpeed;
            if (push <= walkZone)
            {
                // Exponent 2.4 keeps light pushes slow: with walkZone 0.5 and push 0.25 the speed
                // is 0.5^2.4 ≈ 0.19 of walkSpeed. Max(0.01) keeps a zero walkZone from dividing by
                // zero.
                float floor = Mathf.Pow(push / Mathf.Max(0.01f, walkZone), 2.4f) * walk;
                float walkCap = StanceCap;
                return walkCap > 0f ? Mathf.Min(floor, walk * walkCap)
                                    : floor;
            }
            float t = (push - walkZone) / Mathf.Max(0.01f, 1f - walkZone);
            // With course assist and free running enabled, top speed drops to the plain run speed
            // unless the free-run button is held; otherwise sprintMultiplier applies.
            float top = CourseAssist && SwingAbilityWheel.FreeRunEnabled
                        && (input == null || !input.FreeRunHeld)
                ? 1f : sprintMultiplier;
            float runTop = runSpeed * top * FlowSpeedBonus * SwingFinalVillain.BurstK;
            // Quadratic in t: with walk 2, runTop 8 and t 0.5 the speed is 2 + 0.25 × 6 = 3.5.
            float blended = walk + t * t * (runTop - walk);
            float cap = StanceCap;
            return cap > 0f ? Mathf.Min(blended, walk * cap) : blended;
        }
        /// <summary>
        /// One ground step for horizontal velocity: accelerate along the wish direction, apply
        /// speed-proportional friction, then, only while there is input, cap at targetSpeed.
        /// Without input the velocity just decays, so momentum above the target is not clipped.
        /// </summary>
        public static Vector2 StepGroundPlane(Vector2 planeVelocity, Vector2 wishDirection, float inputMagnitude,
                                      float targetSpeed, float friction, float gripMultiplier, float dt)
        {
            if (inputMagnitude > 0.01f && targetSpeed > 0f)
                planeVelocity += wishDirection * (targetSpeed * friction * RopeReach * dt);
            float speed = planeVelocity.magnitude;
            if (speed > 0f)
            {
                // Friction removes a fraction of current speed: at 10 m/s, friction 8, grip 1 and
                // dt 0.02 the drop is 1.6, leaving 8.4; with grip 4 it leaves 3.6. Max(0) keeps a
                // large dt from reversing direction.
                float drop = speed * friction * gripMultiplier * dt;
                float ns = Mathf.Max(0f, speed - drop);
                planeVelocity *= ns / speed;
            }
            // Acceleration and friction balance near targetSpeed × RopeReach ÷ grip; this cap
            // keeps the result from going above targetSpeed whatever that ratio is.
            if (inputMagnitude > 0.01f && planeVelocity.magnitude > targetSpeed)
                planeVelocity = planeVelocity.normalized * targetSpeed;
            return planeVelocity;
        }
        /// <summary>
        /// Box qualifies only if it is more than a floor and SwingCityBoxes classes it as a perch
        /// pole.
        /// </summary>
        private static bool PerchPole(SwingCityBoxes.Box box)
            => !box.floorOnly && SwingCityBoxes.IsPerchPole(box);
        /// <summary>
        /// Resets AntennaPerch each call and sets it again only when standing within 0.5 source
        /// units of a perch pole's top and not climbing down, then pulls the body to the pole's
        /// centre.
        /// </summary>
        private void UpdateAntennaPerch(float dt)
        {
            Vector3 p = _rb.position;
            AntennaPerch = false;
            if (!SwingCityBoxes.RoofBoxAt(p.x * SourceUnitsPerMetre, p.z * SourceUnitsPerMetre,
                p.y * SourceUnitsPerMetre, out var box)) return;
            if (!PerchPole(box)) return;
            if (Mathf.Abs(p.y * SourceUnitsPerMetre - box.top) > 0.5f) return;
            // Pushing the stick down past half starts a descent that suppresses perching; it
            // clears only once the body is below the top by FlightLeavesGround.
            if (input != null && input.Move.y < -0.5f)
                _antennaDescending = true;
            else if (p.y * SourceUnitsPerMetre < box.top - FlightLeavesGround)
                _antennaDescending = false;
            if (_antennaDescending) return;
            AntennaPerch = true;
            PerchCenterSource = new Vector3(box.x, box.top, box.z);
            // Frame-rate-independent pull: at dt 0.02, 1 − e^(−0.28) ≈ 0.24, so about a quarter of
            // the horizontal offset to the pole centre is closed per step.
            float follow = 1f - Mathf.Exp(-dt * 14f);
            Vector3 at = p;
            at.x += (box.x / SourceUnitsPerMetre - p.x) * follow;
            at.z += (box.z / SourceUnitsPerMetre - p.z) * follow;
            _rb.position = at;
            Vector3 v = _rb.linearVelocity;
            // Horizontal velocity decays exponentially at rate OnFootBreakSpeed so the player does
            // not slide off the pole.
            float damp = Mathf.Exp(-dt * OnFootBreakSpeed);
            v.x *= damp;
            v.z *= damp;
            _rb.linearVelocity = v;
        }
        /// <summary>
        /// Per physics step for free movement; must run with _wasGrounded still holding last step's
        /// value, since landing logic fires on the step where Grounded becomes true.
        /// </summary>
        private void TickFreeMovement(float dt)
        {
            Vector3 velocity = _rb.linearVelocity;
            Vector3 hv = new Vector3(velocity.x, 0f, velocity.z);
            // A trick input while airborne in super speed marks a flip; it is cleared after two
            // grounded steps in a row or when super speed ends.
            if (!Grounded && SwingAbilityWheel.SuperSpeedActive && input != null
                && input.Trick.sqrMagnitude > StairExitFor)
                _flipAir = true;
            if ((Grounded && _wasGrounded) || !SwingAbilityWheel.SuperSpeedActive)
                _flipAir = false;
            _energized = Mathf.MoveTowards(_energized, 0f, dt / 1.4f);
            // Throttle falls quickly (rate 9) and rises slowly (3.2 with course assist, else 1.8);
            // while flipping in the air a falling input freezes it. At rate 1.8 and dt 0.02 it
            // closes 3.6% of the gap per step.
            float rate = InputMagnitude < _throttle ? 9f
                       : CourseAssist ? 3.2f : 1.8f;
            if (_flipAir && !Grounded && InputMagnitude < _throttle) rate = 0f;
            _throttle += (InputMagnitude - _throttle) * Mathf.Min(1f, dt * rate);
            // Computed before the early return so SpeedForThrottle keeps advancing its load-cap
            // blend even while another system owns velocity.
            float targetSpeed = SpeedForThrottle(_throttle) * (1f + _energizedSurge * _energized)
                               * Mathf.Lerp(1f, boostSpeedMultiplier, _boostBlend);
            // Wall running and speed surfaces set velocity themselves, so nothing is written back
            // here.
            if (WallRunOwnsVelocity || SpeedSurfaceOwnsVelocity) return;
            if (Grounded && JustOnAStair)
                targetSpeed = Mathf.Min(targetSpeed, runSpeed);
            if (Grounded)
            {
                // First grounded step after being airborne: consumes the stored fall speed and
                // descent, decides how the landing is taken, and reports it through Landed.
                if (!_wasGrounded)
                {
                    ResetWallChain();
                    float impact = _fallSpeed;
                    _fallSpeed = 0f;
                    float drop = Mathf.Max(0f, Mathf.Max(_descentPrev, _descentNow));
                    _descentPrev = _descentNow = 0f;
                    bool took = _flipAir && SwingAbilityWheel.SuperSpeedActive;
                    _flipAir = false;
                    bool hardTest = false;
                    // Hard landings qualify only with free running enabled and no super-speed
                    // flip. Moving at 2 m/s or more, FreeRunMoveAhead decides between keeping
                    // speed and rolling; slower course-assist landings are soft; anything else
                    // loses 55% of horizontal speed and gets a 0.42 s landing timer.
                    if (impact >= rollMinImpact && SwingAbilityWheel.FreeRunEnabled && !took)
                    {
                        if (FreeRunning && hv.magnitude >= 2f)
                        {
                            hardTest = true;
                            if (!FreeRunMoveAhead(hv, impact, out string rollTest))
                            {
                                // Rolling returns before velocity is written back, leaving the
                                // body's velocity to BeginRoll for this step.
                                BeginRoll(hv, impact);
                                Landed?.Invoke(this, drop, true);
                                return;
                            }
                            FlowBeat("run-out");
                            FreeRunTrace("LANDED RUNNING · " + rollTest + " — no roll, "
                                + hv.magnitude.ToString("0.0") + " m/s kept", false);
                        }
                        else if (CourseAssist && FreeRunning)
                        {
                            hardTest = true;
                            FreeRunTrace("SOFT LANDING · " + impact.ToString("0.0")
                                + " m/s down at a walk, knees bent", false);
                        }
                        else
                        {
                            hv *= 0.45f;
                            _landingTimer = 0.42f;
                            if (logFreeRun)
                                Debug.Log("[SWING] free run · HARD LANDING · "
                                    + impact.ToString("0.0") + " m/s down with no RT — half the run lost. Hold RT to roll.");
                        }
                    }
                    Landed?.Invoke(this, drop, hardTest);
                    {
                        // Without ContinuousPhysics, horizontal speed on landing is clipped to 1.5
                        // × ActiveRunSpeed.
                        float hardCap = ActiveRunSpeed * 1.5f;
                        if (!ContinuousPhysics && hv.magnitude > hardCap)
                            hv = hv.normalized * hardCap;
                    }
                    // Landing with little input arms extra grip (×4 friction below) for up to
                    // AHoldMax seconds so the player stops instead of skidding.
                    if (InputMagnitude < CourseCoyote)
                        _landGrip = AHoldMax;
                    if (_airSteps >= 2 && !OverAStep)
                        _landingTimer = Mathf.Max(_landingTimer, 0.24f);
                    _comboWindow = 0.45f;
                    // A flip landing in super speed gives full throttle and, above 4 m/s, a boost
                    // of at least 1.5 m/s or 8%: at 10 m/s the factor is 1.15, giving 11.5; at 30
                    // m/s 1.05 is raised to 1.08, giving 32.4. Energizing then adds 8% to target
                    // speed, fading over 1.4 s.
                    if (took)
                    {
                        _landGrip = 0f;
                        _throttle = Mathf.Max(_throttle, 1f);
                        float s = hv.magnitude;
                        if (s > 4f)
                        {
                            hv *= Mathf.Max(1.08f, (s + 1.5f) / s);
                            _energized = 1f;
                            _energizedSurge = 0.08f;
                            SwingSfx.Energize(_rb.position);
                        }
                    }
                }
                _landGrip = Mathf.Max(0f, _landGrip - dt);
                // A buffered jump inside the coyote window fires unless HoldJumpForMove claims the
                // press.
                if (_jumpBuffer > 0f && _coyote > 0f && !HoldJumpForMove(hv, dt))
                {
                    PerformJump(ref velocity, hv);
                }
                float grip = _landGrip > 0f && InputMagnitude < CourseCoyote ? 4f : 1f;
                // During active combat the grip is scaled by StairExitFor instead of 1.
                float reboundCost = _combat != null && _combat.Active
                    ? StairExitFor : 1f;
                // Drifting without turning brakes linearly: at 5 m/s with driftBrakeDeceleration
                // 20 and dt 0.02 the speed becomes 4.6, and it stops at zero rather than
                // reversing.
                if (_driftCapable && !_driftTurning)
                {
                    Vector2 brake = new Vector2(hv.x, hv.z);
                    float spd = brake.magnitude;
                    if (spd > 0f)
                    {
                        float cm = Mathf.Max(0f, spd - driftBrakeDeceleration * dt);
                        brake *= cm / spd;
                    }
                    hv = new Vector3(brake.x, 0f, brake.y);
                }
                else
                {
                    float clamp = groundFriction;
                    // Drift steering scales friction and replaces the grip, including any landing
                    // grip, with driftSlideGrip.
                    if (_driftCapable)
                    {
                        clamp *= driftSteerFriction;
                        grip = driftSlideGrip;
                    }
                    Vector2 pv = StepGroundPlane(new Vector2(hv.x, hv.z), new Vector2(WishDirection.x, WishDirection.z), InputMagnitude, targetSpeed,
                        clamp, grip * reboundCost, dt);
                    hv = new Vector3(pv.x, 0f, pv.y);
                }
                if (CourseAssist && velocity.y <= 0.01f)
                    hv = EdgeHold(hv, dt);
                // Inside the alley brook, ground speed is capped at 3.2.
                if (hv.sqrMagnitude > 3.2f * 3.2f
                    && SwingAlleyCourse.InBrook(_rb.position))
                    hv = hv.normalized * 3.2f;
            }
            else
            {
                // Leaving a stair, an upward speed between StairExitRise and runSpeed is cut to
                // StairExitRise so the stair does not launch the player.
                if (_takeoffTimer <= 0f && JustOnAStair
                    && velocity.y > StairExitRise && velocity.y < runSpeed)
                    velocity.y = StairExitRise;
                // Gravity is scaled by fallMultiplier only while descending, and by the space
                // gravity scale throughout.
                float gravityMultiplier = gravity * (velocity.y < 0f ? fallMultiplier : 1f)
                                        * SwingSpace.GravityScale;
                float fallFrom = velocity.y;
                velocity.y = FallStep(velocity.y, gravityMultiplier, dt);
                // The ceiling check gets the vertical speed from before FallStep as well as after
                // it.
                velocity.y = SwingSpace.CeilingVy(_rb.position, velocity.y, fallFrom, dt, false);
                // In open space, away from the ship zone and the station, all velocity fades at
                // e^(−0.35) per second.
                if (SwingSpace.InSpace && !SwingSpaceShip.InZone(_rb.position)
                    && !SwingSpace.AtStation)
                {
                    float weightlessness = Mathf.Exp(-0.35f * dt);
                    hv *= weightlessness;
                    velocity.y *= weightlessness;
                }
                // Near-zero gravity turns air movement into flight: moving toward the camera's
                // flat forward climbs or dives with the camera's pitch, holding jump rises, and
                // all velocity is damped at e^(−0.5) per second.
                if (SwingSpace.GravityScale < 0.05f)
                {
                    Camera cam = Camera.main;
                    if (cam != null)
                    {
                        Vector3 cf = cam.transform.forward;
                        Vector3 cFlat = new Vector3(cf.x, 0f, cf.z);
                        float fw = cFlat.sqrMagnitude > 0.0001f ? Vector3.Dot(WishDirection, cFlat.normalized) : 0f;
                        // cf.y over the flat length is the rise per unit of horizontal travel
                        // along the view; CourseJumpBuffer floors the divisor when looking nearly
                        // straight up or down.
                        velocity.y += cf.y / Mathf.Max(CourseJumpBuffer, cFlat.magnitude) * fw * FlightAimSnap * dt;
                    }
                    if (input != null && input.JumpHeld)
                        velocity.y += FlightLeavesGround * dt;
                    velocity.y *= Mathf.Exp(-0.5f * dt);
                    hv *= Mathf.Exp(-0.5f * dt);
                }
                // Air acceleration may not carry speed past 1.4 × ActiveRunSpeed, but a faster
                // speed is kept: with a cap of 14 and 16 m/s before, a 16.3 result is scaled back
                // to 16, so steering only turns it; from 10 it can rise to 14.
                float speedBeforeAirAccel = ActiveRunSpeed * 1.4f;
                float hadSpeed = hv.magnitude;
                hv += WishDirection * (ActiveAirAcceleration * dt
                    * (Time.time < _aimedFlightUntil ? 0.08f : 1f));
                float outSpeed = hv.magnitude;
                if (outSpeed > speedBeforeAirAccel && outSpeed > hadSpeed)
                {
                    float allowed = Mathf.Max(speedBeforeAirAccel, hadSpeed);
                    hv *= allowed / Mathf.Max(0.0001f, outSpeed);
                }
                hv *= Mathf.Max(0f, 1f - airDrag * dt);
                if (_jumpBuffer > 0f && _coyote > 0f) PerformJump(ref velocity, hv);
            }
            // _comboLaunch is a one-step impulse, added once and cleared.
            hv += _comboLaunch;
            _comboLaunch = Vector3.zero;
            velocity.x = hv.x;
            velocity.z = hv.z;
            // A kinematic body keeps its velocity; the computed values are dropped.
            if (!_rb.isKinematic) _rb.linearVelocity = velocity;
        }
        /// <summary>
        /// Ground slam that needs webs and no slam already running; picks two impact points ahead
        /// of the player, one on each side of the travel line, and adds a forward and downward
        /// kick.
        /// </summary>
        public void FireCorkscrewGroundSlam()
        {
            if (!SwingAbilityWheel.WebsEnabled) return;
            if (_slam > 0f) return;
            Vector3 v = _rb.linearVelocity;
            float hSource = new Vector3(v.x, 0f, v.z).magnitude * SourceUnitsPerMetre;
            float yawRad = _facingYaw * Mathf.Deg2Rad;
            // Above 4 source units per second the travel direction is the velocity; slower, it
            // falls back to facing yaw as (sin, cos).
            float fx = hSource > 4f ? v.x * SourceUnitsPerMetre / hSource : Mathf.Sin(yawRad);
            float fz = hSource > 4f ? v.z * SourceUnitsPerMetre / hSource : Mathf.Cos(yawRad);
            // The forward reach grows with speed by CourseExtraReach per source unit per second on
            // top of a 28 source-unit base.
            float aheadM = (28f + hSource * CourseExtraReach) / SourceUnitsPerMetre;
            float half = 1.3313609f;
            Vector3 rp = _rb.position;
            float cx = rp.x + fx * aheadM;
            float cz = rp.z + fz * aheadM;
            // (−fz, fx) and (fz, −fx) are the two horizontal perpendiculars of the forward
            // direction, so the points sit half a spread to either side.
            _slamL = GroundBite(new Vector3(cx - fz * half, rp.y, cz + fx * half), 0.4f);
            _slamR = GroundBite(new Vector3(cx + fz * half, rp.y, cz - fx * half), 0.4f);
            _slam = 0.38f;
            v.x += fx * OnFootBreakSpeed / SourceUnitsPerMetre;
            v.z += fz * OnFootBreakSpeed / SourceUnitsPerMetre;
            v.y -= 2.0710058f;
            _rb.linearVelocity = v;
        }
        /// <summary>
        /// Finds ground under a probe point: a horizontal ray from half the capsule height above
        /// the body stops short of any wall by the capsule radius, then a downward ray finds the
        /// floor; the result is raised by lift source units.
        /// </summary>
        private Vector3 GroundBite(Vector3 probe, float lift = 0.4f)
        {
            Vector3 eye = _rb.position + Vector3.up * (_capsule.height * 0.5f);
            Vector3 lead = new Vector3(probe.x, eye.y, probe.z);
            Vector3 delta = lead - eye;
            float horiz = delta.magnitude;
            if (horiz > 0.001f &&
                Physics.Raycast(eye, delta / horiz, out RaycastHit wall, horiz, environmentMask, QueryTriggerInteraction.Ignore))
                lead = eye + (delta / horiz) * Mathf.Max(0f, wall.distance - _capsule.radius);
            if (Physics.Raycast(lead, Vector3.down, out RaycastHit hit, 295.85797f, environmentMask, QueryTriggerInteraction.Ignore))
                return hit.point + Vector3.up * (lift / SourceUnitsPerMetre);

            // With no floor found, the point keeps the probe's x and z at a height of lift in
            // metres above world zero.
            return new Vector3(probe.x, lift / SourceUnitsPerMetre, probe.z);
        }
        /// <summary>
        /// Sets _wallRunAmt, eased toward 1 when wall running and 0 otherwise; web wall running
        /// forces 1, and other wall, bar, free-wall-run or vault modes zero it at once.
        /// </summary>
        private void TickAutoWallRun(float dt)
        {
            float target = WebWallRunning ? 1f : 0f;
            if (SpeedSetOwnsWalls || BarHanging || FreeWallRunning || Vaulting)
            {
                _wallRunAmt = 0f;
                return;
            }
            if (!WebWallRunning && !Grounded && !Climbing)
            {
                Vector3 probe = _rb.position
                              + Vector3.up * (_capsule.height * 0.52f);
                Vector3 v = _rb.linearVelocity;
                Vector3 hv = new Vector3(v.x, 0f, v.z);
                // The sphere cast goes along horizontal velocity from just above mid-capsule; only
                // near-vertical surfaces with |normal.y| ≤ 0.38 count.
                if (hv.sqrMagnitude > StairExitFor
                    && Physics.SphereCast(probe, _capsule.radius * 0.72f, hv.normalized,
                        out RaycastHit hit, wallProbeDistance + 0.4f, environmentMask, QueryTriggerInteraction.Ignore)
                    && Mathf.Abs(hit.normal.y) <= 0.38f)
                {
                    Vector3 wall = new Vector3(hit.normal.x, 0f, hit.normal.z).normalized;
                    // Velocity along the wall's outward normal in source units: negative means
                    // moving into the wall; along is the velocity with that component removed.
                    float inward = (v.x * wall.x + v.z * wall.z) * SourceUnitsPerMetre;
                    Vector3 along = new Vector3(v.x - wall.x * inward / SourceUnitsPerMetre,
                                                0f,
                                                v.z - wall.z * inward / SourceUnitsPerMetre);
                    // Needs more than 38 source units per second along the wall and an outward
                    // speed below FlightLeavesGround; then any into-wall velocity is removed and
                    // half a step of gravity is added to vertical velocity.
                    if (along.magnitude * SourceUnitsPerMetre > 38f
                        && inward < FlightLeavesGround)
                    {
                        target = 1f;
                        if (inward < 0f)
                        {
                            v.x -= wall.x * inward / SourceUnitsPerMetre;
                            v.z -= wall.z * inward / SourceUnitsPerMetre;
                        }
                        v.y += gravity * dt * 0.5f;
                        _rb.linearVelocity = v;
                        float yawRad = _facingYaw * Mathf.Deg2Rad;
                        Vector3 fwd = new Vector3(-Mathf.Cos(yawRad), 0f, Mathf.Sin(yawRad));
                        // Side is +1 when the facing direction points toward the wall (dot with
                        // the inward normal ≥ 0), else −1.
                        _wallRunSide = (-wall.x * fwd.x + -wall.z * fwd.z) >= 0f ? 1f : -1f;
                    }
                }
            }
            // Eased at rate 7 per second, about 14% of the gap per 0.02 s step.
            _wallRunAmt += (target - _wallRunAmt) * Mathf.Min(1f, dt * 7f);
        }
        /// <summary>
        /// Picks one air slam by ability priority: webs, then flight, then electric or fire, then
        /// the final villain's dive, else a slide from a lazily cached SwingSpinAttack.
        /// </summary>
        private bool TryAirBB()
        {
            if (SwingAbilityWheel.WebsEnabled) return StartAirWebSlam();
            if (SwingAbilityWheel.FlightEnabled) return TryFlightSmash();
            if (SwingAbilityWheel.ElectricEnabled || SwingAbilityWheel.FireEnabled) return TryElectricSlamDive();
            if (SwingFinalVillain.On) return TryElectricSlamDive();
            if (_slide == null) _slide = GetComponent<SwingSpinAttack>();
            return _slide != null && _slide.TryBeginSlide();
        }
        /// <summary>
        /// First stage of the web slam: resets slam flags, drops webs and wall runs, slows
        /// horizontal speed to 58% and limits downward speed to 1.18, leaving any upward speed.
        /// LaunchAirWebSlam and FinishAirWebSlam follow.
        /// </summary>
        private bool StartAirWebSlam()
        {
            if (!SwingAbilityWheel.WebsEnabled) return false;
            if (Grounded || Climbing || _airSlamActive) return false;
            _airSlamActive = true;
            _airSlamT = 0f;
            _airSlamLaunched = false;
            _airSlamImpacted = false;
            _airBWindow = 0f;
            _slam = 0f;
            if (webs) webs.ReleaseBoth(false);
            ExitWebWallRun();
            _wallHop = 0f;
            _wallRunAmt = 0f;
            Vector3 v = _rb.linearVelocity;
            v.x *= 0.58f;
            v.z *= 0.58f;
            v.y = Mathf.Max(v.y, -1.1834319f);
            _rb.linearVelocity = v;
            return true;
        }
        /// <summary>
        /// Fixes the two ground points for the web slam and drives the body down: horizontal speed
        /// to 38% and at least 17.46 downward; sets _airSlamLaunched.
        /// </summary>
        private void LaunchAirWebSlam()
        {
            Vector3 v = _rb.linearVelocity;
            float hSource = new Vector3(v.x, 0f, v.z).magnitude * SourceUnitsPerMetre;
            float yawRad = _facingYaw * Mathf.Deg2Rad;
            // Same direction choice as the corkscrew slam, with a 5 source-unit threshold.
            float fx = hSource > 5f ? v.x * SourceUnitsPerMetre / hSource : Mathf.Sin(yawRad);
            float fz = hSource > 5f ? v.z * SourceUnitsPerMetre / hSource : Mathf.Cos(yawRad);
            const float Ahead = 0.73964494f;
            const float HalfSpread = 0.88757396f;
            const float Lift = 0.42f;
            Vector3 rp = _rb.position;
            float cx = rp.x + fx * Ahead;
            float cz = rp.z + fz * Ahead;
            float rx = fz;
            float rz = -fx;
            _slamL = GroundBite(new Vector3(cx - rx * HalfSpread, rp.y, cz - rz * HalfSpread), Lift);
            _slamR = GroundBite(new Vector3(cx + rx * HalfSpread, rp.y, cz + rz * HalfSpread), Lift);
            _slam = 0.62f;
            v.x *= 0.38f;
            v.z *= 0.38f;
            v.y = Mathf.Min(v.y, -17.45562f);
            _rb.linearVelocity = v;
            _airSlamLaunched = true;
        }
        /// <summary>
        /// Applies the slam's impact once; _airSlamImpacted blocks repeats, and the call does
        /// nothing unless a slam is active.
        /// </summary>
        private void FinishAirWebSlam()
        {
            if (!_airSlamActive || _airSlamImpacted) return;
            _airSlamImpacted = true;
            _airSlamActive = false;
            _slam = 0f;
            _landingTimer = BarSweetAngle;
            SwingWebBurst burst = SwingWebBurst.Instance;
            burst.Spawn(_slamL, Vector3.up, 18f);
            burst.Spawn(_slamR, Vector3.up, 18f);
            SwingNet.PowerWebSlam(_slamL, _slamR, transform.position);
            if (SwingFinalVillain.On)
                SwingFinalVillain.Slammed(transform.position, Vector3.up);
            if (_slamCombat == null) _slamCombat = GetComponent<SwingCombat>();
            if (_slamCombat != null) _slamCombat.RaiseShake(1.15f);
            SwingImpactFlash.FireForShake(1.15f);
            // Position in source units, since opponents and bystanders are measured in that unit
            // with the 19-unit krad radius.
            Vector3 cf = transform.position * SourceUnitsPerMetre;
            const float ringRadius = 2.8106508f;
            const float krad = 19f;
            // The director is looked up once with FindFirstObjectByType and cached in
            // _slamDirector.
            if (_slamDirector == null)
                _slamDirector = UnityEngine.Object.FindFirstObjectByType<SwingOpponentDirector>();
            IReadOnlyList<SwingOpponent> opps = _slamDirector != null
                ? _slamDirector.Opponents : null;
            for (int i = 0; opps != null && i < opps.Count; i++)
            {
                SwingOpponent opp = opps[i];
                if (SwingOpponentDirector.Off(opp)) continue;
                Vector3 p = opp.N[0].pos;
                float ex = p.x - cf.x;
                float ez = p.z - cf.z;
                // Horizontal distance only. Force and damage fall off linearly from 144 and 64 at
                // the centre to 72 and 30 at krad: at d = 9.5 the falloff is 0.5, giving 108 and
                // 47.
                float d = Mathf.Sqrt(ex * ex + ez * ez);
                if (d >= krad) continue;
                // Guards the divide at zero distance, where ex and ez are also zero, so the push
                // direction is zero.
                float k = d < 0.0001f ? 1f : d;
                float falloff = 1f - d / krad;
                bool wasAlive = !opp.Dead;
                SwingOpponentDamage.Hit(opp, ex / k, ez / k, 72f + falloff * 72f, 30f + falloff * 34f);
                SwingCarGore.SlamKilled(opp, wasAlive, ex / k, ez / k, _slamDirector);
            }
            IReadOnlyList<SwingBystanders.Civ> civs = SwingBystanders.Instance != null
                ? SwingBystanders.Instance.Civs : null;
            for (int i = 0; civs != null && i < civs.Count; i++)
            {
                SwingBystanders.Civ c = civs[i];
                if (c == null || !c.routeActive || c.root == null || !c.root.gameObject.activeSelf) continue;
                // Only standing bystanders are hit here; seated ones go through HitSeated with the
                // centre values.
                if (c.state != "stand") continue;
                float ex = c.chest.x - cf.x;
                float ez = c.chest.z - cf.z;
                float d = Mathf.Sqrt(ex * ex + ez * ez);
                if (d >= krad) continue;
                float k = d < 0.0001f ? 1f : d;
                float falloff = 1f - d / krad;
                SwingBystanders.HisBlow(c, ex / k, ez / k,
                    72f + falloff * 72f, 30f + falloff * 34f,
                    true, SwingBystanders.SlamGore);
            }
            SwingBystanders.HitSeated(cf, krad, 0f, 0f, 144f, 64f, false,
                SwingBystanders.Harm.Blow, true);
            // Actors and rivals take ringRadius in metres around the world position.
            SwingActor.Ring(transform.position, ringRadius, 72f, 144f, 30f, 64f, "thrown by the web slam");
            SwingRival.Ring(transform.position, ringRadius, 72f, 144f, 30f, 64f);
        }
        /// <summary>
        /// Starts the flight smash in the air if none is running: horizontal speed halves and
        /// downward speed is at least 20.71.
        /// </summary>
        private bool TryFlightSmash()
        {
            if (!SwingAbilityWheel.FlightEnabled) return false;
            if (Grounded || Climbing) return false;
            if (_flightSmashActive) return false;
            _flightSmashActive = true;
            _flightSmashImpacted = false;
            _flightSmashT = 0f;
            Vector3 v = _rb.linearVelocity;
            v.x *= 0.5f;
            v.z *= 0.5f;
            v.y = Mathf.Min(v.y, -20.710058f);
            _rb.linearVelocity = v;
            return true;
        }
        /// <summary>
        /// While airborne, adds 76.92 downward per second and halves horizontal speed each second;
        /// it gives up after 2 s in the air. On the first grounded step it calls FinishFlightSmash.
        /// </summary>
        private void TickFlightSmash(float dt)
        {
            if (!_flightSmashActive) return;
            _flightSmashT += dt;
            if (!Grounded)
            {
                Vector3 v = _rb.linearVelocity;
                v.y -= 76.92307f * dt;
                v.x *= Mathf.Pow(0.5f, dt);
                v.z *= Mathf.Pow(0.5f, dt);
                _rb.linearVelocity = v;
                if (_flightSmashT > 2f) { _flightSmashActive = false; return; }
            }
            else if (!_flightSmashImpacted)
            {
                FinishFlightSmash();
            }
        }
    }
}
