/*
 * Runs three movement features for the player body. The first is a ground slide that drives him
 * along a fixed heading and hits opponents, the rival, bystanders, actors, animals and vehicles in
 * a lane around him. The second is an automatic wall run on tall, wide faces, and the third is a
 * line-rendered speed trail. LateUpdate is the per-frame driver: it finds collaborators lazily,
 * starts an air-armed slide on landing, polls the wall-run triggers and tries the catch, orients
 * the rig, then records and draws the trail and steps the slide. FixedUpdate owns the wall-run
 * physics from the entry leap to the exit, and every run ends through EndWallRun, which leaves a
 * decaying exit velocity and a pose ramp-out for later steps. Sliding and WallSliding are
 * game-time deadlines (_slideUntil, _wallUntil) compared with Time.time, while the slide cooldown
 * is kept in unscaled time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Slide, wall run and speed trail for the speed suit.
    ///
    /// A BB tapped while airborne arms a SLIDE: commit to a fall and land straight into it.
    ///   • until he lands he is pulled DOWN, so the slide starts promptly instead of floating down; the
    ///     slide fires the moment he touches ground. If he has not landed within the arm window, it is dropped.
    ///   • the slide does NOT arrest his forward speed. It runs the way he was already moving (or the way
    ///     he faces from a standstill) and sweeps through everyone in its path.
    ///   • LT on the ground, while already fast enough, fires a slide straight away.
    ///   • audio is owned elsewhere; NOTHING is played here.
    ///
    /// The wall run catches a tall, wide face by approaching it fast; LT/RT while on it lets go, jump
    /// kicks off it. A speed trail is laid while he slides, wall-runs, runs or flies fast.
    /// </summary>
    [DefaultExecutionOrder(60)]
    public sealed class SwingSpinAttack : MonoBehaviour
    {
        /// <summary>
        /// Collaborators are found lazily in LateUpdate, by component or by scene search. Until
        /// they are found they stay null, and most methods return early or skip work.
        /// </summary>
        SwingInput _input;
        SwingPlayerMotor _motor;
        Rigidbody _rb;
        SwingOpponentDirector _director;
        SwingRival _rival;
        SwingAirTricks _tricks;
        SwingProceduralRig _rig;
        /// <summary>
        /// The trail renderer and its material are both created on the first draw in DrawStreak and
        /// destroyed in OnDestroy.
        /// </summary>
        LineRenderer _streak;
        Material _streakMat;
        /// <summary>
        /// _ready is the unscaled time from which a new slide is allowed. _armedUntil is the game
        /// time an air-armed slide lapses, and 0 when none is armed. _slideUntil ends the running
        /// slide and drives Sliding.
        /// </summary>
        float _ready, _armedUntil, _slideUntil, _slideFrom;
        /// <summary>
        /// Horizontal unit heading fixed when the slide starts; StepSlide drives along it for the
        /// whole slide.
        /// </summary>
        Vector3 _slideDir;

        /// <summary>Arms a slide from the air; it fires once he lands.
        /// Returns false — slide refused, nothing touched — when the slide may not start.</summary>
        public bool TryBeginSlide()
        {
            // A rejection logs the three conditions CanSlide checks, so a refused press can be
            // diagnosed from the console.
            if (!CanSlide())
            {
                Debug.Log($"[SWING] slide refused · slideEnabled={SwingAbilityWheel.SlideEnabled}" +
                          $" grounded={(_motor ? _motor.Grounded.ToString() : "no motor")}" +
                          $" cooldownLeft={Mathf.Max(0f, _ready - Time.unscaledTime):F2}");
                return false;
            }
            // Arming only sets a deadline in game time. LateUpdate fires Begin on the first
            // grounded frame before that deadline and pulls him down until then, and clears the
            // deadline once Time.time passes it. Re-arming while armed just moves the deadline.
            _armedUntil = Time.time + armWindow;
            Debug.Log($"[SWING] slide ARMED (waiting for ground)");
            return true;
        }

        /// <summary>Is an airborne slide allowed RIGHT NOW? Returns false on the ground: a ground press is
        /// no slide to arm. CALLERS THAT FIRE DIRECTLY ON THE GROUND must use <see cref="CanGroundSlide"/>.</summary>
        bool CanSlide()
        {
            // Cooldown is measured in unscaled time, so a slowed or paused time scale does not
            // stretch it.
            if (Time.unscaledTime < _ready) return false;
            // With speedOnly off, the ability-wheel check is skipped entirely.
            if (speedOnly && !SwingAbilityWheel.SlideEnabled) return false;
            // A missing motor refuses the slide, and so does being grounded.
            return _motor != null && !_motor.Grounded;
        }

        /// <summary>Is a GROUND slide allowed right now — on the floor AND already fast enough? This is the
        /// gate used when the slide is fired straight from grounded input. It is deliberately NARROWER than
        /// the mid-air guard above, and the two must not be merged: that guard must REJECT ground presses,
        /// while this lets one through only when he is already moving fast.</summary>
        bool CanGroundSlide()
        {
            if (Time.unscaledTime < _ready) return false;
            if (speedOnly && !SwingAbilityWheel.SlideEnabled) return false;
            // MovingFast also requires wall running to be enabled. A ground slide therefore needs
            // that ability as well as horizontal speed above trailSpeed.
            return _motor != null && _motor.Grounded && MovingFast;
        }

        /// <summary>
        /// Starts the slide at once. It is reached from LateUpdate when an armed slide lands, and
        /// from TickWallSlide for a ground press. It resets the once-per-slide hit set and picks
        /// the heading StepSlide will drive.
        /// </summary>
        void Begin()
        {
            // With the defaults the next slide is allowed 0.7 + 0.55 = 1.25 s of unscaled time
            // after this one starts, so the cooldown effectively counts from the slide's end.
            _ready = Time.unscaledTime + cooldown + slideTime;   // stamped now for an ARMED slide
            _slideFrom = Time.time;
            _slideUntil = Time.time + slideTime;
            // Clearing the set lets every target be hit again by this new slide, while SweepAt's
            // additions keep each one from being hit twice within it.
            _struck.Clear();
            // Straight off whatever he is going, flattened to the ground plane. With no motion at all he
            // slides the way he is facing, so a tap from standing still is still a slide.
            Vector3 flat = _rb != null ? new Vector3(_rb.linearVelocity.x, 0f, _rb.linearVelocity.z) : Vector3.zero;
            // Only horizontal speed above 1 unit per second counts as motion; slower drift falls
            // through to the facing.
            if (flat.sqrMagnitude > 1f) _slideDir = flat.normalized;
            else
            {
                // Yaw in degrees becomes a ground-plane vector through (sin, 0, cos): yaw 0 gives
                // +Z and yaw 90 gives +X.
                float yaw = (_motor != null ? _motor.FacingYaw : transform.eulerAngles.y) * Mathf.Deg2Rad;
                _slideDir = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw)).normalized;
            }
        }

        /// <summary>True for the whole time the slide is running.</summary>
        public bool Sliding => Time.time < _slideUntil;

        /// <summary>True for the whole time he is on a wall.</summary>
        public bool WallSliding => Time.time < _wallUntil;

        /// <summary>True while the entry leap onto the wall is still playing.</summary>
        public bool WallLeaping => WallSliding && _wallEntryT < 1f;

        /// <summary>0..1 smoothstep of the wall pose: ramps in over the entry, back out over the exit.</summary>
        public float WallPoseBlend
        {
            get
            {
                // On the wall the entry progress drives the blend. Off it, the blend runs down as
                // exit progress rises: after EndWallRun sets the exit to 0 it starts from full and
                // reaches 0 after WallEntryTime.
                float t = WallSliding ? _wallEntryT : 1f - _wallExitT;
                t = Mathf.Clamp01(t);
                // Smoothstep eases both ends: t = 0.25 gives 0.0625 * 2.5 = 0.156, and t = 0.5
                // gives 0.5.
                return t * t * (3f - 2f * t);
            }
        }

        /// <summary>The rig's current world rotation, or identity when there is no rig.</summary>
        public Quaternion RigRotation => _rig != null ? _rig.transform.rotation : Quaternion.identity;

        /// <summary>
        /// Wall-run physics on the fixed step. Off the wall it only advances the exit blend and the
        /// decaying exit velocity. On the wall it plays the entry leap, re-probes the face, stops
        /// at corners and steps the face-plane velocity from the stick. It also handles the
        /// jump-off and clamps him between the wall's foot and top, ending the run through
        /// EndWallRun when a check fails.
        /// </summary>
        void FixedUpdate()
        {
            // Everything below moves the rigidbody, so without one there is nothing to do.
            if (_rb == null) return;
            // Depenetration runs first every step so the checks below start from a resolved
            // position.
            LiftOutOfGround();
            // Turning the ability off mid-run goes through the normal exit path, including the
            // exit push.
            if (WallSliding && !SwingAbilityWheel.WallRunEnabled) EndWallRun("ability-off");

            if (!WallSliding)
            {
                // Exit progress climbs at the entry's rate, 0 to 1 over 0.38 s, which feeds
                // WallPoseBlend's ramp-out.
                if (_wallExitT < 1f) _wallExitT = Mathf.Min(1f, _wallExitT + Time.fixedDeltaTime / WallEntryTime);
                // Touching ground cancels any remaining exit velocity override, so the motor's own
                // ground movement takes over at once.
                if (_motor != null && _motor.Grounded)
                {
                    _wallLandWatch = false;
                    _wallExit = 0f;
                    return;
                }
                if (_wallExit > 0f)
                {
                    // Decays only: set once on exit, never re-asserted.
                    _wallExit = Mathf.MoveTowards(_wallExit, 0f, Time.fixedDeltaTime / 0.22f);
                    // The weight falls from 1 to 0 over 0.22 s, so the stored exit velocity
                    // dominates right after the exit and then fades out. For example, at a weight
                    // of 0.5 the velocity is the average of the two.
                    Vector3 current = _rb.linearVelocity;
                    Vector3 exitVel = _wallExitVel;
                    // The target's vertical is never below his current vertical. The blend can
                    // therefore keep or raise his vertical speed, but never lowers it.
                    exitVel.y = Mathf.Max(exitVel.y, current.y);
                    _rb.linearVelocity = Vector3.Lerp(current, exitVel, _wallExit);
                }
                return;
            }

            float dt = Time.fixedDeltaTime;
            // During the entry leap, position is set directly each step rather than through
            // velocity.
            if (_wallEntryT < 1f)
            {
                // Entry leap: eased rise toward the run height, bowed out from the face.
                _wallEntryT = Mathf.Min(1f, _wallEntryT + dt / WallEntryTime);
                // The same smoothstep as WallPoseBlend is applied to both the rise and the arc.
                float ease = _wallEntryT * _wallEntryT * (3f - 2f * _wallEntryT);
                Vector3 target = _rb.position;
                // The target height is never below where he already is, so a catch from above the
                // run height keeps his height instead of dropping him to it.
                target.y = Mathf.Max(_rb.position.y, Mathf.Lerp(_wallEntryFromY, _wallEntryToY, ease));
                // sin(pi * ease) is 0 at both ends and 1 in the middle. With the default arc of
                // 0.37 he bows that far out from the face halfway through, then comes back onto
                // the line.
                target += _wallNormal * (Mathf.Sin(Mathf.PI * ease) * wallEntryArc);
                // The move is capsule-swept, so the leap stops short of geometry instead of
                // passing into it.
                SafeMoveTo(target);
            }
            else if (_motor != null && _motor.Grounded)
            {
                // Grounded checks apply only after the leap. During the entry they are ignored,
                // since a catch can begin while he is still on the ground.
                EndWallRun("grounded-after-entry");
                return;
            }

            // The probe point sits 0.9 above the body position and is used for both the face ray
            // and the corner cast.
            Vector3 eyes = _rb.position + Vector3.up * 0.9f;
            // The ray starts wallProbeStandoff out along the normal and casts back into the face.
            // It reaches standoff + probe + 0.8 (3.9 with the defaults), so it still reports the
            // face while he is pressed against it.
            if (Physics.Raycast(eyes + _wallNormal * wallProbeStandoff, -_wallNormal, out RaycastHit face,
                    wallProbeStandoff + wallProbe + 0.8f, _motor.environmentMask, QueryTriggerInteraction.Ignore))
            {
                // A hit resets the lost timer and refreshes the foot and top heights that the
                // floor and ceiling clamps use.
                _wallLostFor = 0f;
                _wallBaseY = WallFootY(face);
                _hasWallBase = true;
                // The top comes from the collider's world bounds, so it is the highest point of
                // the whole collider.
                _wallTopY = face.collider.bounds.max.y;
                _hasWallTop = true;
                // Hold him just off the face, so he neither sinks into it nor drifts away.
                float wantGap = CapsuleRadius + 0.04f;
                // Signed distance of his position from the hit point along the normal; positive
                // means outside the face.
                float gap = Vector3.Dot(_rb.position - face.point, _wallNormal);
                float correction = wantGap - gap;
                // Differences under 5 mm are left alone. Otherwise he is moved to sit
                // CapsuleRadius + 0.04 off the face, which is 0.48 with a 0.44 radius.
                if (Mathf.Abs(correction) > 0.005f) _rb.position += _wallNormal * correction;
            }
            else if (_wallEntryT >= 1f)
            {
                // Misses during the entry leap are ignored. After it, the run ends only once
                // consecutive misses exceed wallLostGrace: 0.12 s, about six steps at a 0.02 s
                // fixed step.
                _wallLostFor += dt;
                if (_wallLostFor > wallLostGrace)
                {
                    EndWallRun("wall-gone");
                    return;
                }
            }

            // Corner ahead along the run: stop rather than run into it.
            float blockReach = Mathf.Max(1.4f, _wallSpeed * dt * 2.5f);
            // The corner look-ahead scales with speed but never drops below 1.4. At 20 units/s and
            // a 0.02 s step, 20 * 0.02 * 2.5 = 1.0, so 1.4 is used; at 60 units/s it is 3.0.
            float blockRadius = CapsuleRadius * 0.9f;
            // Only the along-face part of the run velocity is checked, so pure climbing never
            // triggers the corner stop.
            Vector3 along = _wallForward * _wallPlanarVelocity.x;
            // The check needs a finished entry and along-face speed above 0.2 (0.04 squared).
            if (_wallEntryT >= 1f && along.sqrMagnitude > 0.04f)
            {
                along.Normalize();
                // A hit counts as a corner only when its normal opposes the run by more than 60
                // degrees (dot below -0.5), so glancing surfaces do not end the run.
                if (Physics.SphereCast(eyes, blockRadius, along, out RaycastHit block, blockReach,
                        _motor.environmentMask, QueryTriggerInteraction.Ignore) &&
                    Vector3.Dot(block.normal, along) < -0.5f)
                {
                    EndWallRun("blocked");
                    return;
                }
            }

            // The cross product of normal and forward lies along the face, perpendicular to the
            // run axis. Its sign depends on the run direction, so it is flipped to point upward.
            Vector3 climb = Vector3.Cross(_wallNormal, _wallForward);
            if (climb.y < 0f) climb = -climb;
            Vector2 move = _input != null ? _input.Move : Vector2.zero;
            // Stick deflection becomes a 0..1 throttle, while the wish below is a unit direction
            // in face coordinates.
            float throttle = Mathf.Clamp01(move.magnitude);
            Vector2 wish = WallWishInGroundPlane(move, climb);
            if (_wallEntryT >= 1f)
            {
                // Floor and ceiling use wallBottomEdge as a margin from both ends. An unknown foot
                // or top leaves that side unbounded.
                float floorY = _hasWallBase ? _wallBaseY + wallBottomEdge : float.MinValue;
                float ceilingY = _hasWallTop ? _wallTopY - wallBottomEdge : float.MaxValue;
                // A face too short for both margins, where the ceiling is not above the floor,
                // gets no clamping of the wish.
                if (ceilingY > floorY)
                {
                    // At the lip the upward wish is dropped, and at the floor the downward wish,
                    // each with 2 cm of tolerance. The stepper below then gets no wish into the
                    // limit on that axis.
                    if (wish.y > 0f && _rb.position.y >= ceilingY - 0.02f) wish.y = 0f;
                    if (wish.y < 0f && _rb.position.y <= floorY + 0.02f) wish.y = 0f;
                }
            }
            // The motor's ground stepper is reused on the face plane. The 2D velocity (along, up)
            // steps toward the wish using the motor's current ground target speed and ground
            // friction.
            _wallPlanarVelocity = SwingPlayerMotor.StepGroundPlane(_wallPlanarVelocity, wish, throttle,
                _motor.CurrentGroundTargetSpeed, _motor.groundFriction, 1f, dt);
            _wallSpeed = _wallPlanarVelocity.magnitude;
            // Falling below wallMinSpeed on the face plane (about 3.25 by default) ends the run.
            if (_wallSpeed < wallMinSpeed)
            {
                EndWallRun("too-slow");
                return;
            }

            // This world velocity is what the rigidbody receives at the end of the step, after the
            // jump, floor and ceiling handling below may have changed it.
            Vector3 velocity = _wallForward * _wallPlanarVelocity.x + climb * _wallPlanarVelocity.y;
            // The jump kick is the run velocity plus wallKickOut along the normal, with vertical
            // raised to at least wallKickUp. It is applied before EndWallRun, so the exit push
            // check and the stored exit velocity both start from the kick.
            if (_input.JumpPressed)
            {
                Vector3 kick = velocity + _wallNormal * wallKickOut;
                kick.y = Mathf.Max(kick.y, wallKickUp);
                _rb.linearVelocity = kick;
                if (_motor != null) _motor.ClearJumpBuffer();
                EndWallRun("jumped-off");
                return;
            }

            // Floor and ceiling clamping run only after the entry leap, which manages its own
            // height.
            if (_wallEntryT >= 1f)
            {
                // With no known foot and no ground hit, the floor is his own height, so no upward
                // push happens.
                float floor = _rb.position.y;
                if (_hasWallBase)
                {
                    floor = _wallBaseY + wallBottomEdge;
                }
                else if (Physics.Raycast(_rb.position + Vector3.up * 0.6f, Vector3.down, out RaycastHit ground, 400f,
                             _motor.environmentMask, QueryTriggerInteraction.Ignore))
                {
                    // The ground is sampled from 0.6 above his position, and the same margin is
                    // added.
                    floor = ground.point.y + wallBottomEdge;
                }
                // Driving down means a clearly downward wish (below -0.2) or any downward face
                // velocity.
                bool drivingDown = wish.y < -0.2f || _wallPlanarVelocity.y < -0.01f;
                // Measured before the clamps below, with 1 cm of tolerance.
                bool onFloor = _rb.position.y <= floor + 0.01f;
                if (_hasWallTop)
                {
                    float ceiling = _wallTopY - wallBottomEdge;
                    // Above the lip he is set back to it, and upward motion is zeroed in both the
                    // world and face velocities, so the next step does not carry him over again.
                    if (ceiling > floor && _rb.position.y > ceiling)
                    {
                        Vector3 pos = _rb.position;
                        pos.y = ceiling;
                        _rb.position = pos;
                        if (velocity.y > 0f) velocity.y = 0f;
                        if (_wallPlanarVelocity.y > 0f) _wallPlanarVelocity.y = 0f;
                    }
                }
                // The floor works the same way from below: he is snapped up to it and downward
                // motion is removed.
                if (_rb.position.y < floor)
                {
                    Vector3 pos = _rb.position;
                    pos.y = floor;
                    _rb.position = pos;
                    if (velocity.y < 0f) velocity.y = 0f;
                    if (_wallPlanarVelocity.y < 0f) _wallPlanarVelocity.y = 0f;
                }
                // Dwell accumulates only while he is both at the floor and pushing down; if either
                // condition lapses it resets.
                if (onFloor && drivingDown) _wallFloorDwell += dt;
                else _wallFloorDwell = 0f;
                // Past wallFloorGrace (0.12 s) this counts as a landing. Velocity is applied first
                // so EndWallRun captures it for the exit blend, then depenetration runs on the new
                // position.
                if (_wallFloorDwell > wallFloorGrace)
                {
                    _rb.linearVelocity = velocity;
                    EndWallRun("floor-landing");
                    LiftOutOfGround();
                    return;
                }
            }

            // The heading is refreshed only above 0.25 units/s (0.0625 squared), so a near stop
            // keeps the last direction for the body orientation.
            if (velocity.sqrMagnitude > 0.0625f)
            {
                _wallDir = velocity.normalized;
                _wallBodyDir = _wallDir;
            }
            // Velocity is overwritten on every wall step, so the run velocity moves him rather
            // than any fall speed built up since the last step.
            _rb.linearVelocity = velocity;
            LiftOutOfGround();
        }

        /// <summary>Stick input resolved into (along the face, up the face), normalised.</summary>
        Vector2 WallWishInGroundPlane(Vector2 move, Vector3 climbAxis)
        {
            // Returns (along, up) in face coordinates as a unit vector, or zero for a centred
            // stick or a wish that cancels out.
            if (move.sqrMagnitude <= 1e-06f) return Vector2.zero;

            // Fixed-axes mode: stick x runs along the face and stick y climbs, with an optional
            // sideways bend from where he looks.
            if (!wallCameraRelativeControls)
            {
                // across lies in the face, perpendicular to the climb axis, and is oriented to
                // agree with the run axis.
                Vector3 across = Vector3.Cross(climbAxis, _wallNormal);
                if (Vector3.Dot(across, _wallForward) < 0f) across = -across;
                float lookAlong = 0f;
                if (_motor != null)
                {
                    // His look is the direction the motor would move him for full forward stick,
                    // projected into the face.
                    Vector3 look = Vector3.ProjectOnPlane(_motor.WishDirectionFor(new Vector2(0f, 1f)), _wallNormal);
                    // lookAlong is the cosine between that look and the run axis, from -1 to 1,
                    // and stays 0 when the look is square to the face.
                    if (look.sqrMagnitude > 0.0001f) lookAlong = Vector3.Dot(look.normalized, across);
                }
                // Forward stick adds a sideways part scaled by lookAlong and wallLookSteer: stick
                // (0, 1) with lookAlong 0.5 and steer 1 gives (0.5, 1), normalised to (0.447,
                // 0.894). The y part is the stick's own y, so the climb sign follows the stick.
                Vector2 steered = new Vector2(move.x + move.y * lookAlong * wallLookSteer, move.y);
                return steered.sqrMagnitude > 1e-06f ? steered.normalized : Vector2.zero;
            }

            // Camera-relative mode starts from the run axis for forward stick and the climb axis
            // for sideways stick; these stay in use when there is no camera.
            Vector3 forwardAxis = _wallForward;
            Vector3 strafeAxis = climbAxis;
            Camera cam = _motor != null ? _motor.movementCamera : null;
            if (cam != null)
            {
                // The camera rig is looked up once and cached. A camera without one falls back to
                // its transform's forward below.
                if (_rigCam == null) _rigCam = cam.GetComponent<SwingCameraRig>();
                // When the rig reports a valid in-face look, that look defines forward directly,
                // and sideways is its perpendicular within the face.
                if (_rigCam != null && _rigCam.WallLookValid)
                {
                    Vector3 lookInFace = _rigCam.WallLookInFace;
                    if (lookInFace.sqrMagnitude > 0.0001f)
                    {
                        forwardAxis = lookInFace.normalized;
                        Vector3 side = Vector3.Cross(_wallNormal, forwardAxis);
                        // invertWallStrafe flips only the sideways axis.
                        if (side.sqrMagnitude > 0.0001f) strafeAxis = side.normalized * (invertWallStrafe ? -1f : 1f);
                        Vector3 lookWish = forwardAxis * move.y + strafeAxis * move.x;
                        if (lookWish.sqrMagnitude <= 1e-06f) return Vector2.zero;
                        lookWish.Normalize();
                        // The world wish is converted back to face coordinates by dotting it with
                        // the run and climb axes.
                        Vector2 lookPlanar = new Vector2(Vector3.Dot(lookWish, _wallForward), Vector3.Dot(lookWish, climbAxis));
                        return lookPlanar.sqrMagnitude > 1e-06f ? lookPlanar.normalized : Vector2.zero;
                    }
                }

                // Without a rig, the camera's forward is the aim. With one, the aim is rebuilt
                // from the rig's yaw and pitch, and wallAimPitchSign chooses which way pitch tilts
                // it.
                Vector3 aim = cam.transform.forward;
                if (_rigCam != null)
                {
                    float yaw = _rigCam.CameraYawDegrees * Mathf.Deg2Rad;
                    float pitch = _rigCam.CameraPitchDegrees * Mathf.Deg2Rad;
                    aim = new Vector3(Mathf.Sin(yaw) * Mathf.Cos(pitch),
                                      wallAimPitchSign * Mathf.Sin(pitch),
                                      Mathf.Cos(yaw) * Mathf.Cos(pitch));
                }
                // Looking square at the face projects to almost nothing: fall back to the climb axis.
                Vector3 aimInFace = Vector3.ProjectOnPlane(aim, _wallNormal);
                // The aim is trusted only when its in-face part is longer than wallAimMinInPlane.
                // For a unit aim that length is the sine of its angle from the normal, so at 0.35
                // a look within about 20 degrees of square falls back to the climb axis.
                forwardAxis = aimInFace.sqrMagnitude > wallAimMinInPlane * wallAimMinInPlane ? aimInFace.normalized : climbAxis;
                // Sideways is normal × forward; if that is nearly zero, the climb-axis default
                // stays.
                Vector3 strafe = Vector3.Cross(_wallNormal, forwardAxis);
                if (strafe.sqrMagnitude > 0.001f) strafeAxis = strafe.normalized * (invertWallStrafe ? -1f : 1f);
            }

            // Forward stick follows the chosen forward axis and sideways stick the strafe axis.
            // The result is projected onto the run and climb axes and renormalised.
            Vector3 wish = forwardAxis * move.y + strafeAxis * move.x;
            if (wish.sqrMagnitude <= 1e-06f) return Vector2.zero;
            wish.Normalize();
            Vector2 planar = new Vector2(Vector3.Dot(wish, _wallForward), Vector3.Dot(wish, climbAxis));
            return planar.sqrMagnitude > 1e-06f ? planar.normalized : Vector2.zero;
        }

        void PoseOnce(SwingAirPoseKind kind, float duration)
        {
            if (_tricks == null) _tricks = GetComponent<SwingAirTricks>();
            if (_tricks != null) _tricks.StartPoseClip(kind, duration);
        }

        /// <summary>
        /// Depenetration is delegated to the motor, and nothing happens until both the rigidbody
        /// and the motor have been found.
        /// </summary>
        void LiftOutOfGround()
        {
            if (_rb == null || _motor == null) return;
            _motor.ResolveWorldPenetration();
        }

        /// <summary>Is there a runnable face this way, within reach? Reach grows with his speed.</summary>
        bool AutoWallCandidate(Vector3 eyes, Vector3 side, out float distance)
        {
            // distance stays at float.MaxValue on any rejection, so callers comparing distances
            // treat a miss as farthest away.
            distance = float.MaxValue;
            // Reach grows with total speed: at 30 units/s, 30 * 0.14 = 4.2 beats the 2.4 minimum,
            // while at 10 units/s the minimum is used.
            float reach = Mathf.Max(autoReach, _rb.linearVelocity.magnitude * autoLookahead);
            // The sphere is 0.9 of the capsule radius, 0.396 with the default 0.44.
            float radius = CapsuleRadius * 0.9f;
            if (!Physics.SphereCast(eyes, radius, side, out RaycastHit hit, reach, _motor.environmentMask, QueryTriggerInteraction.Ignore))
                return false;
            // Normals with |y| above 0.4 are rejected, so only surfaces steeper than about 66
            // degrees from horizontal can be caught.
            if (Mathf.Abs(hit.normal.y) > 0.4f) return false;
            if (!IsRunnableFace(hit.collider)) return false;
            distance = hit.distance;
            return true;
        }

        /// <summary>Ends the run. Every exit pushes him off the face so the probe cannot re-catch it at once.</summary>
        void EndWallRun(string reason = "?")
        {
            // The reason is kept in the static LastEndReason and logged; each call here passes
            // one.
            LastEndReason = reason;
            // Outward speed is topped up but never reduced, and only with a known normal and a
            // positive push. Moving out at 2 with wallExitPush 6.21 adds 4.21 along the normal; at
            // 8 outward nothing changes.
            if (_rb != null && _wallNormal.sqrMagnitude > 0.0001f && wallExitPush > 0f)
            {
                Vector3 v = _rb.linearVelocity;
                float outward = Vector3.Dot(v, _wallNormal);
                if (outward < wallExitPush) _rb.linearVelocity = v + _wallNormal * (wallExitPush - outward);
            }
            Debug.Log($"[SWING] WALL END why={reason} y={_rb?.position.y:F2}" +
                      $" grounded={_motor != null && _motor.Grounded} spd={_wallSpeed:F1}");
            // Setting the end time to now makes WallSliding false immediately.
            _wallUntil = Time.time;
            // Entry is marked finished, so WallLeaping and the entry branch stay off.
            _wallEntryT = 1f;
            // This stops TickWallSlide from catching again until wallRecatchDelay has passed.
            _wallRecatchAt = Time.time + wallRecatchDelay;
            _wallFloorDwell = 0f;
            // The exit velocity is captured after the push, and _wallExit = 1 starts FixedUpdate's
            // decaying blend toward it.
            _wallExitVel = _rb != null ? _rb.linearVelocity : Vector3.zero;
            _wallExit = 1f;
            _wallLandWatch = true;
            // The exit pose ramp starts from 0, so WallPoseBlend falls from 1 over WallEntryTime.
            _wallExitT = 0f;
        }

        /// <summary>Moves the body toward the target, stopping short of anything the capsule would hit.</summary>
        void SafeMoveTo(Vector3 target)
        {
            // The capsule is swept from where it is along the move. With the fallback capsule
            // (height 1.86, radius 0.44 * 0.95 = 0.418), the end spheres sit 0.93 - 0.418 = 0.512
            // above and below its centre.
            Vector3 from = _rb.position;
            Vector3 delta = target - from;
            float distance = delta.magnitude;
            // Moves under 0.01 mm are skipped, which also keeps the division below finite.
            if (distance < 1e-05f) return;
            Vector3 dir = delta / distance;
            float radius = CapsuleRadius * 0.95f;
            float height = _capsule != null ? _capsule.height : 1.86f;
            Vector3 centre = from + (_capsule != null ? _capsule.center : new Vector3(0f, 0.93f, 0f));
            float half = Mathf.Max(0f, height * 0.5f - radius);
            if (Physics.CapsuleCast(centre + Vector3.up * half, centre - Vector3.up * half, radius, dir, out RaycastHit hit,
                    distance, _motor.environmentMask, QueryTriggerInteraction.Ignore))
            {
                // On a hit he stops 2 cm short of the contact, or stays put if the contact is
                // closer than that.
                _rb.position = from + dir * Mathf.Max(0f, hit.distance - 0.02f);
                return;
            }
            _rb.position = target;
        }

        /// <summary>Height of the ground at the foot of the face, never below the face's own bottom.</summary>
        float WallFootY(RaycastHit face)
        {
            // A ray is dropped from 2 above and 0.15 out from the hit point, up to 600 down. The
            // higher of the ground found and the collider's bottom is used, and the collider's
            // bottom alone when no ground is found.
            float bottom = face.collider.bounds.min.y;
            if (Physics.Raycast(face.point + face.normal * 0.15f + Vector3.up * 2f, Vector3.down, out RaycastHit ground, 600f,
                    _motor.environmentMask, QueryTriggerInteraction.Ignore))
                return Mathf.Max(bottom, ground.point.y);
            return bottom;
        }

        /// <summary>Tall and wide enough to run: rejects props, posts, signs and poles.</summary>
        bool IsRunnableFace(Collider face)
        {
            // The test uses the collider's world axis-aligned bounds. A face 5 high and 3 across x
            // passes the defaults of 4.5 and 3, and a rotated wall is judged by its bounding box.
            if (face == null) return false;
            Bounds bounds = face.bounds;
            if (bounds.size.y < minFaceHeight) return false;
            return Mathf.Max(bounds.size.x, bounds.size.z) >= minFaceWidth;
        }

        void EnsureWallPivot()
        {
            // Inserts a pivot object between the rig and its parent, once, so OrientToWall can
            // rotate the rig without touching the rig's own rotation. A parent that already has
            // the pivot's name is reused instead of nesting another.
            if (_rig == null) return;
            Transform rigT = _rig.transform;
            if (_wallPivot == null)
            {
                if (rigT.parent != null && rigT.parent.name == "WallOrientPivot")
                {
                    _wallPivot = rigT.parent;
                }
                else
                {
                    GameObject pivot = new GameObject("WallOrientPivot");
                    _wallPivot = pivot.transform;
                    _wallPivot.SetParent(rigT.parent, false);
                    // Reparenting with worldPositionStays false keeps the rig's local values. The
                    // new pivot sits at the old parent's origin with identity rotation, so the
                    // rig's pose is unchanged until the pivot turns.
                    rigT.SetParent(_wallPivot, false);
                }
            }
            // Position and scale are reset on every call, so only the pivot's rotation varies.
            _wallPivot.localPosition = Vector3.zero;
            _wallPivot.localScale = Vector3.one;
        }

        /// <summary>Turns the body onto the wall (local up = wall normal, forward = run direction), blended by
        /// the wall pose, and publishes the ground and wall orientations.</summary>
        void OrientToWall()
        {
            // The blend is zero without a wall normal, which keeps the pivot upright before any
            // run.
            float blend = _wallNormal.sqrMagnitude > 0.0001f ? WallPoseBlend : 0f;
            // On the first frame the blend rises from zero, the smoothing state is seeded from the
            // current wall. This stops it from slerping in from a previous run's normal and
            // direction.
            if (blend > 0.001f && _wallOrient <= 0.001f && _rig != null)
            {
                _rigRest = _rig.transform.rotation;
                _smoothNormal = _wallNormal;
                _smoothDir = _wallBodyDir.sqrMagnitude > 0.0001f ? _wallBodyDir : _wallDir;
            }
            _wallOrient = blend;
            if (_rig == null) return;
            // When fully off, the pivot goes back to identity (written only when it differs) and
            // nothing else is published.
            if (_wallOrient <= 0.001f)
            {
                if (_wallPivot != null && _wallPivot.localRotation != Quaternion.identity)
                    _wallPivot.localRotation = Quaternion.identity;
                _wallOrientWasOn = false;
                return;
            }
            _wallOrientWasOn = true;
            // Normal and direction chase their targets at 7 per second of frame time, about 0.117
            // of the remaining turn per frame at 60 fps.
            _smoothNormal = _smoothNormal.sqrMagnitude < 0.0001f
                ? _wallNormal
                : Vector3.Slerp(_smoothNormal, _wallNormal, Time.deltaTime * 7f).normalized;
            _smoothDir = _smoothDir.sqrMagnitude < 0.0001f
                ? _wallDir
                : Vector3.Slerp(_smoothDir, _wallDir, Time.deltaTime * 7f).normalized;

            Vector3 normal = _smoothNormal;
            // Forward prefers the body direction, then the smoothed direction, then the face's
            // horizontal tangent, and is projected into the face plane. If that leaves nothing,
            // nothing is updated this frame.
            Vector3 body = _wallBodyDir.sqrMagnitude > 0.0001f ? _wallBodyDir : _smoothDir;
            Vector3 forward = body.sqrMagnitude > 0.0001f ? body : Vector3.Cross(Vector3.up, normal);
            forward = Vector3.ProjectOnPlane(forward, normal);
            if (forward.sqrMagnitude < 0.0001f) return;
            forward.Normalize();
            // GroundRot uses the horizontal part of that forward, with the face tangent as the
            // fallback when forward is vertical.
            Vector3 flat = Vector3.ProjectOnPlane(forward, Vector3.up);
            if (flat.sqrMagnitude < 0.0001f) flat = Vector3.Cross(Vector3.up, normal);
            flat.Normalize();
            GroundRot = Quaternion.LookRotation(flat, Vector3.up);
            WallRot = Quaternion.LookRotation(forward, normal);
            if (rotateBody)
            {
                EnsureWallPivot();
                if (_wallPivot != null)
                {
                    // The pivot blends from its parent's rotation to WallRot by the pose blend.
                    // The rig is moved toward the face by up to one capsule radius, 0.44 at full
                    // blend with the default.
                    _wallPivot.rotation = Quaternion.Slerp(_wallPivot.parent.rotation, WallRot, _wallOrient);
                    _rig.transform.position = transform.position - _wallNormal * (CapsuleRadius * _wallOrient);
                }
            }
        }

        /// <summary>LT/RT taps and the automatic wall catch. While on a wall, a tap lets go; on the ground, LT
        /// fires a slide when he is fast enough; otherwise a fast approach to a runnable face catches it.</summary>
        void TickWallSlide()
        {
            // Called once per frame from LateUpdate. It reads trigger taps, ends a run on a tap,
            // fires a ground slide, and otherwise tries the automatic catch, setting up the run
            // state that FixedUpdate then steps.
            if (!SwingAbilityWheel.WallRunEnabled || _rb == null || _motor == null) return;
            // An enabled speed surface takes over: any run is ended, and no catch or ground slide
            // is tried.
            if (_speedSurface == null) _speedSurface = GetComponent<SwingSpeedSurface>();
            if (_speedSurface != null && _speedSurface.enableSpeedSurface)
            {
                if (WallSliding) EndWallRun("surface-solver");
                return;
            }

            // A tap is a rising edge: held now but not on the previous call. The previous states
            // are stored before the early returns below, so a held trigger is not read as a new
            // tap later.
            bool leftTap = _input.WallRunLeftHeld && !_prevWallL;
            bool rightTap = _input.WallRunRightHeld && !_prevWallR;
            _prevWallL = _input.WallRunLeftHeld;
            _prevWallR = _input.WallRunRightHeld;

            if (WallSliding)
            {
                // On the wall, a tap on either trigger lets go, and nothing else is tried this
                // frame.
                if (leftTap || rightTap) EndWallRun("trigger-tap");   // press again to let go
                return;
            }
            // Only the left tap fires a ground slide, and only through CanGroundSlide; a right tap
            // on the ground does nothing here.
            if (leftTap && CanGroundSlide())
            {
                Begin();
                return;
            }
            // Catches wait out the recatch delay set by EndWallRun.
            if (Time.time < _wallRecatchAt) return;

            bool catchLeft = false, catchRight = false, ahead = false;
            Vector3 flatVel = Vector3.ProjectOnPlane(_rb.linearVelocity, Vector3.up);
            // A catch needs horizontal speed of at least wallEntrySpeed, about 10.36 by default;
            // below that no side is picked and the method returns.
            if (flatVel.magnitude >= wallEntrySpeed)
            {
                Vector3 eyes = _rb.position + Vector3.up * 0.9f;
                Vector3 heading = flatVel.normalized;
                // up × heading points to the right of the heading in Unity's left-handed frame, so
                // its negation points left.
                Vector3 rightAxis = Vector3.Cross(Vector3.up, heading).normalized;
                bool leftHit = AutoWallCandidate(eyes, -rightAxis, out float leftDist);
                bool rightHit = AutoWallCandidate(eyes, rightAxis, out float rightDist);
                // Three sphere probes are cast: left, right and straight ahead. The face ahead
                // wins when it is no farther than any side hit.
                if (AutoWallCandidate(eyes, heading, out float aheadDist) &&
                    aheadDist <= (leftHit ? leftDist : float.MaxValue) &&
                    aheadDist <= (rightHit ? rightDist : float.MaxValue))
                {
                    // Face ahead is nearest: run it on whichever side he is already drifting toward.
                    ahead = true;
                    // For an ahead catch the side is whichever way his velocity already leans,
                    // with zero counted as right.
                    catchRight = Vector3.Dot(_rb.linearVelocity, rightAxis) >= 0f;
                    catchLeft = !catchRight;
                }
                else if (leftHit && rightHit)
                {
                    // When both sides hit, the nearer one wins and ties go left.
                    if (leftDist <= rightDist) catchLeft = true;
                    else catchRight = true;
                }
                else if (leftHit) catchLeft = true;
                else if (rightHit) catchRight = true;
            }
            if (!catchLeft && !catchRight) return;

            // A second check uses plain rays of fixed wallProbe length, ahead first for an ahead
            // catch and the side first otherwise. A face found by the longer, speed-scaled sphere
            // probe but beyond wallProbe is not caught this frame.
            Vector3 probeFrom = _rb.position + Vector3.up * 0.9f;
            Vector3 sideAxis = Vector3.Cross(Vector3.up, flatVel.normalized).normalized;
            Vector3 side = catchLeft ? -sideAxis : sideAxis;
            RaycastHit hit;
            bool found = ahead
                ? Physics.Raycast(probeFrom, flatVel.normalized, out hit, wallProbe, _motor.environmentMask, QueryTriggerInteraction.Ignore) ||
                  Physics.Raycast(probeFrom, side, out hit, wallProbe, _motor.environmentMask, QueryTriggerInteraction.Ignore)
                : Physics.Raycast(probeFrom, side, out hit, wallProbe, _motor.environmentMask, QueryTriggerInteraction.Ignore) ||
                  Physics.Raycast(probeFrom, flatVel.normalized, out hit, wallProbe, _motor.environmentMask, QueryTriggerInteraction.Ignore);
            if (!found) return;
            // The ray hit, not the sphere hit, must pass the same steepness and size checks, and
            // it supplies the normal and the foot height.
            if (Mathf.Abs(hit.normal.y) > 0.4f) return;
            if (!IsRunnableFace(hit.collider)) return;

            _wallNormal = hit.normal;
            _wallSide = catchLeft ? -1f : 1f;
            _wallBaseY = WallFootY(hit);
            _hasWallBase = true;

            // The run direction is his flat velocity projected onto the face; if that is almost
            // nothing, the motor's forward is tried. The result is then flattened to horizontal.
            Vector3 run = Vector3.ProjectOnPlane(flatVel, _wallNormal);
            if (run.sqrMagnitude < 0.04f) run = Vector3.ProjectOnPlane(_motor.transform.forward, _wallNormal);
            run.y = 0f;
            // If it is still too small, the face's horizontal tangent is used. It is pointed to
            // agree with the motor's direction for right stick, or with his velocity when that
            // direction is zero.
            if (run.sqrMagnitude < 0.04f)
            {
                run = Vector3.Cross(Vector3.up, _wallNormal);
                Vector3 wishRight = _motor != null ? _motor.WishDirectionFor(Vector2.right) : Vector3.zero;
                if (wishRight.sqrMagnitude > 0.0001f)
                {
                    if (Vector3.Dot(run, wishRight) < 0f) run = -run;
                }
                else if (Vector3.Dot(run, flatVel) < 0f)
                {
                    run = -run;
                }
            }
            // With no usable direction the catch is abandoned; only the normal, side and foot
            // height written above have changed.
            if (run.sqrMagnitude < 0.0001f) return;

            _wallDir = run.normalized;
            _wallForward = _wallDir;
            // A trail already being laid continues across the catch; otherwise the path starts
            // fresh with the run.
            if (!Streaking)
            {
                _path.Clear();
                _pathAge.Clear();
            }

            // The horizontal normal is used to split the approach speed, falling back to the raw
            // normal if the horizontal part vanishes.
            Vector3 flatNormal = _wallNormal;
            flatNormal.y = 0f;
            flatNormal = flatNormal.sqrMagnitude > 0.0001f ? flatNormal.normalized : _wallNormal;
            _wallSpeed = flatVel.magnitude;
            _motor.PrimeWallRunThrottleFromInput();
            // Speed along the face stays along it; speed into the face turns into climb.
            float alongSpeed = Vector3.Dot(flatVel, _wallDir);
            // For a vertical face, 12 units/s at 30 degrees into it gives about 10.4 along and 6
            // up. Moving away from the face gives no climb.
            float climbSpeed = Mathf.Max(0f, Vector3.Dot(flatVel, -flatNormal));
            _wallPlanarVelocity = new Vector2(alongSpeed, climbSpeed);
            Vector3 climb = Vector3.Cross(_wallNormal, _wallForward);
            if (climb.y < 0f) climb = -climb;
            // The entry direction tilts the run direction upward by the converted climb, which
            // seeds the first body orientation.
            Vector3 entryDir = _wallForward * alongSpeed + climb.normalized * climbSpeed;
            if (entryDir.sqrMagnitude > 0.0001f) _wallDir = entryDir.normalized;
            // The body faces along the face in the sign of the along-speed when that exceeds 0.25,
            // and along the axis as found otherwise.
            _wallBodyDir = Mathf.Abs(alongSpeed) > 0.25f ? Mathf.Sign(alongSpeed) * _wallForward : _wallForward;

            // The leap rises from his current height to at least the margin above the foot: a
            // catch at 0 on a foot at 0 targets about 1.18.
            _wallEntryFromY = _rb.position.y;
            _wallEntryToY = Mathf.Max(_rb.position.y, _wallBaseY + wallBottomEdge);
            _wallEntryT = 0f;
            _wallFloorDwell = 0f;
            Debug.Log($"[SWING] WALL RUN · {(catchLeft ? "LT/left" : "RT/right")} · hit={hit.collider.name}" +
                      $" n=({_wallNormal.x:F2},{_wallNormal.y:F2},{_wallNormal.z:F2})" +
                      $" dir=({_wallDir.x:F2},{_wallDir.y:F2},{_wallDir.z:F2}) speed={flatVel.magnitude:F1}");
            // The run starts now and its end is capped at wallRunMaxSeconds; FixedUpdate's exits
            // end it earlier.
            _wallUntil = Time.time + wallRunMaxSeconds;
            Debug.Log($"[SWING] WALL SLIDE start · hit={hit.collider.name}" +
                      $" n=({_wallNormal.x:F2},{_wallNormal.y:F2},{_wallNormal.z:F2})" +
                      $" dir=({_wallDir.x:F2},{_wallDir.z:F2}) speed={flatVel.magnitude:F1}");
        }

        /// <summary>Drives the slide along its heading (vertical untouched) and sweeps around him.</summary>
        void StepSlide()
        {
            // Called every rendered frame while Sliding. The position is scaled by 6.76 into the
            // units SweepAt works in.
            Vector3 at = transform.position * 6.76f;
            if (_rb != null)
            {
                Vector3 v = _rb.linearVelocity;
                Vector3 drive = _slideDir * slideSpeed;
                // Horizontal velocity is overwritten with the full slide speed every frame while
                // the vertical is kept. At the default 34 he covers about 18.7 units over a 0.55 s
                // slide.
                _rb.linearVelocity = new Vector3(drive.x, v.y, drive.z);
            }
            SweepAt(at);
        }

        /// <summary>Knocks down everyone in the slide's lane, once per slide each. <paramref name="p"/> is in
        /// source units; the lane widens with speed.</summary>
        void SweepAt(Vector3 p)
        {
            // Horizontal speed sets how wide the lane is.
            float speed = 0f;
            if (_rb != null)
            {
                Vector3 v = _rb.linearVelocity;
                speed = new Vector2(v.x, v.z).magnitude;
            }
            // speed01 is horizontal speed over slideSpeed, clamped to 0..1. At 17 with the default
            // 34 it is 0.5, giving a lane of 5.6 + 3.4 * 0.5 = 7.3; at full speed the lane is 9.0.
            float speed01 = slideSpeed > 0.01f ? Mathf.Clamp01(speed / slideSpeed) : 0f;
            float lane = sweepRadius + sweepSpeedWiden * speed01;
            // Opponents and the rival are tested by horizontal distance only, compared squared
            // against the lane so misses need no square root.
            float laneSq = lane * lane;

            if (_director != null)
            {
                IReadOnlyList<SwingOpponent> opponents = _director.Opponents;
                for (int i = 0; opponents != null && i < opponents.Count; i++)
                {
                    SwingOpponent opponent = opponents[i];
                    // Skipped here are null entries, those the director reports as off, anyone
                    // already struck this slide, and van passengers.
                    if (opponent == null || SwingOpponentDirector.Off(opponent) || _struck.Contains(opponent) || opponent.vanPassenger)
                        continue;
                    Vector3 at = opponent.N[1].pos;
                    float dx = at.x - p.x;
                    float dz = at.z - p.z;
                    float distSq = dx * dx + dz * dz;
                    if (distSq > laneSq) continue;
                    float dist = Mathf.Sqrt(distSq);
                    // A target exactly on the sweep point gets a finite divisor; its push
                    // direction is then near zero.
                    if (dist < 0.0001f) dist = 1f;
                    opponent.cd = 0f;
                    // The push runs along the unit horizontal vector from the sweep point to the
                    // target, with the configured force and lift.
                    SwingOpponentDamage.Hit(opponent, dx / dist, dz / dist, force, up, null, null, false, -1, false, false);
                    _struck.Add(opponent);
                }
            }

            // The rival is searched for in the scene on each call until one is found.
            if (_rival == null) _rival = FindFirstObjectByType<SwingRival>();
            if (_rival != null && !_struck.Contains(_rival))
            {
                float dx = _rival.pos.x - p.x;
                float dz = _rival.pos.z - p.z;
                float distSq = dx * dx + dz * dz;
                if (distSq <= laneSq)
                {
                    float dist = Mathf.Sqrt(distSq);
                    if (dist < 0.0001f) dist = 1f;
                    _rival.TakeHit(dx / dist, dz / dist, force, up, 0.25f, null, true);
                    _struck.Add(_rival);
                }
            }

            // Bystanders, seated bystanders, actors and animals are found within the base
            // sweepRadius rather than the speed-widened lane.
            SwingBystanders.Civ civ = SwingBystanders.CivAt(p.x, p.y, p.z, sweepRadius);
            if (civ != null && !_struck.Contains(civ))
            {
                float dx = civ.chest.x - p.x;
                float dz = civ.chest.z - p.z;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                if (dist < 0.0001f) dist = 1f;
                // Bystanders take three quarters of the force and 70% of the lift. When HisBlow
                // returns false, ByHim is also called, with the chest position divided by 6.76.
                if (!SwingBystanders.HisBlow(civ, dx / dist, dz / dist, force * 0.75f, up * 0.7f, false, 1f, -1, null))
                    SwingBystanders.ByHim(civ, civ.isDead, 0.3f, "innocent hurt", civ.chest / 6.76f);
                // The bystander is recorded as struck whatever HisBlow returned.
                _struck.Add(civ);
            }
            SwingBystanders.HitSeated(p, sweepRadius, 0f, 0f, force * 0.75f, up * 0.7f, false, SwingBystanders.Harm.Speed,
                true, 0.3f, "innocent hurt", false, null);

            // Actor lookup and actor.Body work in the unscaled units, so positions are divided by
            // 6.76 going in and Body is multiplied by it coming back.
            SwingActor actor = SwingActor.Near(p / 6.76f, sweepRadius / 6.76f);
            if (actor != null && !_struck.Contains(actor))
            {
                Vector3 body = actor.Body * 6.76f;
                float dx = body.x - p.x;
                float dz = body.z - p.z;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                if (dist < 0.0001f) dist = 1f;
                // Only an actor whose Struck returns true is recorded, so one that did not take
                // the blow is tried again on later frames.
                if (actor.Struck(dx / dist, dz / dist, force * 0.75f, up * 0.7f, false, actor.Body, "swept", 0f, Vector3.zero, true))
                    _struck.Add(actor);
            }

            // Animals receive the struck set itself.
            SwingAnimals.Blow(p / 6.76f, sweepRadius / 6.76f, p / 6.76f, force * 0.75f, up * 0.7f, "swept", true, _struck);

            // Vehicle impact scales with SuperStrength. At strength 1 the two magnitudes are 179.2
            // and 42 and the random term lies within ±3; the random term stops growing past
            // strength 1.5.
            float strength = SwingVehicleImpact.SuperStrength;
            SwingVehicleImpact.ApplyAt(p, lane, p, 179.2f * strength, 42f * strength,
                (Random.value - 0.5f) * 6f * Mathf.Min(strength, 1.5f), 2f, false, true, true, true, 0f);
        }

        void LateUpdate()
        {
            // Per-frame driver, and its order matters. Lookups come first; then the armed slide
            // may start, and the wall tick may start a ground slide or a catch. Orientation
            // follows the new wall state, the trail records before StepSlide moves him, and
            // drawing comes last with the updated path.
            PlayerOnWall = WallSliding;
            // Collaborators are looked up on this object first, then anywhere in the scene, and
            // retried every frame until found.
            if (_input == null)
            {
                _input = GetComponent<SwingInput>();
                if (_input == null) _input = FindFirstObjectByType<SwingInput>();
            }
            if (_motor == null)
            {
                _motor = GetComponent<SwingPlayerMotor>();
                if (_motor == null) _motor = FindFirstObjectByType<SwingPlayerMotor>();
            }
            if (_rb == null && _motor != null) _rb = _motor.GetComponent<Rigidbody>();
            if (_director == null) _director = FindFirstObjectByType<SwingOpponentDirector>();
            if (_tricks == null)
            {
                _tricks = GetComponent<SwingAirTricks>();
                if (_tricks == null) _tricks = FindFirstObjectByType<SwingAirTricks>();
            }
            if (_rig == null) _rig = GetComponentInChildren<SwingProceduralRig>();
            if (_rig == null && _motor != null) _rig = _motor.GetComponentInChildren<SwingProceduralRig>();
            if (_rig != null)
            {
                // The slide pose eases toward 1 at 14 per second, full in about 0.07 s, and back
                // toward 0 at 6 per second, about 0.17 s.
                float slideTarget = Sliding ? 1f : 0f;
                // Brisk, not instant.
                float rate = Sliding ? 14f : 6f;
                _rig.slidePose = Mathf.MoveTowards(_rig.slidePose, slideTarget, rate * Time.deltaTime);
            }
            // Without input only the orientation updates; slide arming, wall catches, the trail
            // and the slide drive all wait for it.
            if (_input == null) { OrientToWall(); return; }

            if (_armedUntil > 0f)
            {
                // Past the arm window the slide is dropped with no effect, and the landing plays
                // normally.
                if (Time.time > _armedUntil) _armedUntil = 0f;          // window closed: normal landing
                else if (_motor != null && _motor.Grounded)             // he is down: fire on contact
                {
                    _armedUntil = 0f;
                    Debug.Log($"[SWING] slide STARTED (landed) · rig={(_rig ? _rig.transform.root.name + "/" + _rig.name : "NULL")}");
                    Begin();
                }
                else if (_rb != null)
                {
                    // Still falling committed: pull him down so he drops onto the ground. The vertical
                    // only — he does not stop.
                    Vector3 v = _rb.linearVelocity;
                    // Downward speed is raised to at least commitDrop: with the default 18, rising
                    // at 5 becomes falling at 18, while a fall already at 25 is left alone.
                    _rb.linearVelocity = new Vector3(v.x, Mathf.Min(v.y, -commitDrop), v.z);
                }
            }

            TickWallSlide();
            OrientToWall();

            RecordTrail();
            if (Sliding) StepSlide();
            DrawStreak();
        }

        /// <summary>Is the horizontal speed past the trail's floor? Only while wall running is enabled.</summary>
        bool MovingFast
        {
            get
            {
                // Squared horizontal speed is compared with trailSpeed squared, so the default
                // threshold is about 10.36 units/s. It returns false with wall running disabled,
                // and that also gates CanGroundSlide.
                if (_rb == null) return false;
                if (!SwingAbilityWheel.WallRunEnabled) return false;
                Vector3 v = _rb.linearVelocity; v.y = 0f;
                return v.sqrMagnitude > trailSpeed * trailSpeed;
            }
        }

        /// <summary>Is he flying fast enough to lay the trail?
        ///
        /// The same speed floor as MovingFast, but on the real flight state. Speed is deliberately NOT a
        /// cap: his dive is uncapped.</summary>
        bool FlyingFast
        {
            get
            {
                // Counts full 3D speed, so a steep dive or climb counts even with little
                // horizontal motion. It needs flight enabled and the motor reporting flight.
                if (_rb == null || _motor == null || !SwingAbilityWheel.FlightEnabled) return false;
                if (!_motor.Flying) return false;
                return _rb.linearVelocity.sqrMagnitude > trailSpeed * trailSpeed;
            }
        }

        /// <summary>One read for every surface that cares about "is he going": slide, wall run, fast running
        /// or fast flight — but never while a dive blend is under way.</summary>
        bool Streaking =>
            (Sliding || WallSliding || MovingFast || FlyingFast) && SwingDive.UnderBlend <= 0f;

        /// <summary>When the current warm surface ENDED, so the fade starts from where he actually was.
        /// Running is reported as "ended now" while it is happening.</summary>
        float StreakEnd => (!MovingFast && !FlyingFast)
            ? Mathf.Max(_slideUntil, _wallUntil)
            : Time.time;

        void OnDisable()
        {
            // Resets the wall and exit state so a re-enabled component starts upright and off the
            // wall, with no exit blend and no recatch wait. The slide timers are left as they are.
            PlayerOnWall = false;
            _wallUntil = 0f;
            _wallEntryT = 1f;
            _wallExitT = 1f;
            _wallExit = 0f;
            _wallRecatchAt = 0f;
            _wallFloorDwell = 0f;
            _wallOrient = 0f;
            _wallOrientWasOn = false;
            if (_wallPivot != null) _wallPivot.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Destroys the material and trail object that DrawStreak created at runtime.
        /// </summary>
        void OnDestroy()
        {
            if (_streakMat != null) Destroy(_streakMat);
            if (_streak != null) Destroy(_streak.gameObject);
        }

        // --- Skid trail --------------------------------------------------------

        /// <summary>Lays trail points while he is streaking; clears them once the fade after it has run out.
        /// Flying, the trail leaves from between his ankles, pushed back and dropped off the travel axis.</summary>
        void RecordTrail()
        {
            if (!Streaking)
            {
                // While not streaking, the path is kept until trailFade has passed since StreakEnd
                // so DrawStreak's fade can play over it, then it is cleared.
                if (_path.Count > 0 && Time.time - StreakEnd > trailFade) _path.Clear();
                return;
            }

            Vector3 point = transform.position;
            // When flying with the option on, the point blends from his root toward the ankle
            // midpoint by the flight pose blend, so the switch is gradual.
            if (trailFromBodyWhileFlying && _motor != null && _rig != null && _motor.FlightPoseBlend > 0.001f)
            {
                Transform ankleL = _rig.BoneAnkleL;
                Transform ankleR = _rig.BoneAnkleR;
                if (ankleL != null && ankleR != null)
                {
                    Vector3 ankles = (ankleL.position + ankleR.position) * 0.5f;
                    Vector3 travel = Vector3.zero;
                    // Travel direction is taken only above 1 unit/s; below that the back and drop
                    // offsets are skipped.
                    if (_rb != null && _rb.linearVelocity.sqrMagnitude > 1f) travel = _rb.linearVelocity.normalized;
                    if (trailBodyBack > 0.0001f && travel != Vector3.zero) ankles -= travel * trailBodyBack;
                    if (trailFlightDrop > 0.0001f && travel != Vector3.zero)
                    {
                        // Down, with the travel component removed, so the offset leaves the camera's line.
                        Vector3 drop = Vector3.down - travel * Vector3.Dot(Vector3.down, travel);
                        // Travelling straight up or down leaves no perpendicular part of world
                        // down, so the body's down is used instead.
                        if (drop.sqrMagnitude < 0.0001f)
                        {
                            Vector3 bodyDown = -transform.up;
                            drop = bodyDown - travel * Vector3.Dot(bodyDown, travel);
                        }
                        // With the defaults the point ends up 0.35 back along travel and 0.55 off
                        // the travel line.
                        if (drop.sqrMagnitude > 1e-06f) ankles += drop.normalized * trailFlightDrop;
                    }
                    point = Vector3.Lerp(point, ankles, _motor.FlightPoseBlend);
                }
            }
            // A point is added only when it is more than about 0.14 (0.02 squared) from the last,
            // so standing still adds nothing and the list grows with distance.
            if (_path.Count == 0 || (point - _path[_path.Count - 1]).sqrMagnitude > 0.02f) _path.Add(point);
        }

        void DrawStreak()
        {
            // With fewer than two points the renderer is hidden, and it is not created if it does
            // not exist yet.
            if (_path.Count < 2)
            {
                if (_streak != null && _streak.enabled) _streak.enabled = false;
                return;
            }

            // created records whether the renderer was made on this call, so the replay note below
            // also fires for a brand-new line.
            bool created = _streak == null;
            if (_streak == null)
            {
                GameObject go = new GameObject("SlideStreak") { hideFlags = HideFlags.DontSave };
                _streak = go.AddComponent<LineRenderer>();
                _streak.useWorldSpace = true;
                _streak.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _streak.receiveShadows = false;
                // The first shader found in this chain is used.
                Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default");
                _streakMat = new Material(shader) { hideFlags = HideFlags.DontSave };
                _streak.sharedMaterial = _streakMat;
            }

            // Points are lifted 0.16 off the surface: along the wall normal while on a wall, and
            // straight up elsewhere.
            Vector3 lift = WallSliding ? _wallNormal * 0.16f : Vector3.up * 0.16f;
            _streak.positionCount = _path.Count;
            for (int i = 0; i < _path.Count; i++) _streak.SetPosition(i, _path[i] + lift);

            float sinceEnd = Time.time - StreakEnd;
            // Full opacity while streaking; after that, a linear fade over trailFade. 0.21 s after
            // the end with the default 0.42, the fade is 0.5, so alpha is 0.95 * 0.5 = 0.475.
            float fade = Streaking ? 1f : 1f - Mathf.Clamp01(sinceEnd / Mathf.Max(0.01f, trailFade));
            float alpha = trailAlpha * fade;
            // Index 0 is the oldest point, so the line is thin and fully transparent at its tail,
            // and widest and most opaque at his position.
            _streak.startWidth = 0.015f;
            _streak.endWidth = 0.16f;
            // The colour depends only on whether flight is enabled.
            Color color = SwingAbilityWheel.FlightEnabled
                ? new Color(0.45f, 0.78f, 1f, alpha)
                : new Color(1f, 0.96f, 0.8f, alpha);
            _streak.startColor = new Color(color.r, color.g, color.b, 0f);
            _streak.endColor = color;
            if (_streakMat != null) SwingCharacterSkin.SetColor(_streakMat, color);
            // The replay is told about the line when it is created, or when it is shown again
            // after being hidden.
            if (created || !_streak.enabled) SwingReplay.NoteLine(_streak);
            _streak.enabled = true;
        }

        // Set from WallSliding every frame.
        public static bool PlayerOnWall { get; private set; }

        /// <summary>Reason the last wall run ended.</summary>
        public static string LastEndReason = "";

        public bool OnWall => WallSliding;

        /// <summary>Which side the wall was caught on: -1 left of his heading, +1 right of it.</summary>
        float _wallSide = -1f;
        public float WallSide => _wallSide;

        /// <summary>
        /// Entry and exit progress, each 0..1; a value of 1 means no entry or exit blend is under
        /// way.
        /// </summary>
        float _wallEntryT = 1f, _wallExitT = 1f;
        Quaternion _rigRest = Quaternion.identity;

        /// <summary>Half the capsule width, or 0.44 when there is no capsule.</summary>
        float CapsuleRadius
        {
            // The collider is looked up on first read and cached.
            get
            {
                if (_capsule == null) _capsule = GetComponent<CapsuleCollider>();
                return _capsule != null ? _capsule.radius : 0.44f;
            }
        }

        /// <summary>Seconds the entry leap onto the wall takes; also the exit blend.</summary>
        const float WallEntryTime = 0.38f;
        const float WallEntryHeight = 8.875739f;   // = 8.88m
        /// <summary>
        /// Heights the entry leap eases between, set at the catch.
        /// </summary>
        float _wallEntryFromY, _wallEntryToY;

        /// <summary>The wall's top edge, sampled while he runs, so the run can be clamped below the lip.</summary>
        float _wallTopY; bool _hasWallTop;
        /// <summary>Ground height at the foot of the face.</summary>
        float _wallBaseY; bool _hasWallBase;

        /// <summary>Run velocity on the face: x along the wall axis, y up the face.</summary>
        Vector2 _wallPlanarVelocity;
        /// <summary>
        /// Seconds the face probe has missed in a row after the entry; any hit resets it.
        /// </summary>
        float _wallLostFor;

        /// <summary>How long he has been driven down into the bottom of the wall. Resets on every run.</summary>
        float _wallFloorDwell;
        /// <summary>
        /// Game time before which no new catch is allowed.
        /// </summary>
        float _wallRecatchAt;

        bool _wallLandWatch;
        /// <summary>
        /// Game time at which the current run ends. WallSliding compares Time.time with it, and
        /// EndWallRun sets it to now.
        /// </summary>
        float _wallUntil;
        /// <summary>
        /// Trigger states from the previous TickWallSlide, used for tap detection.
        /// </summary>
        bool _prevWallL, _prevWallR;

        bool _wallOrientWasOn;
        /// <summary>
        /// Smoothed normal and run direction used by OrientToWall.
        /// </summary>
        Vector3 _smoothNormal, _smoothDir;

        /// <summary>Decaying velocity override on the exit. Set ONCE on exit and then only shrunk — never
        /// re-asserted every frame.</summary>
        float _wallExit;
        /// <summary>
        /// Speed on the face plane, updated each wall step and used for the corner look-ahead and
        /// the logs.
        /// </summary>
        float _wallSpeed;
        Vector3 _wallExitVel;
        float _wallOrient;
        /// <summary>
        /// _wallForward is the horizontal run axis fixed at the catch, _wallDir is the current
        /// direction of motion on the face, and _wallNormal points out of the face.
        /// </summary>
        Vector3 _wallNormal, _wallDir, _wallForward;
        /// <summary>
        /// Direction the body faces on the wall, refreshed together with _wallDir while he moves.
        /// </summary>
        Vector3 _wallBodyDir;
        CapsuleCollider _capsule;
        SwingSpeedSurface _speedSurface;
        SwingCameraRig _rigCam;
        /// <summary>
        /// Pivot inserted above the rig by EnsureWallPivot.
        /// </summary>
        Transform _wallPivot;

        /// <summary>
        /// Applied only in camera-relative mode.
        /// </summary>
        [Tooltip("Flip which way A/D strafes on the face. The perpendicular is geometric, so its handedness is a coin toss that only play can settle — this is the coin, not a bug.")]
        public bool invertWallStrafe = false;
        /// <summary>
        /// Used only when wallCameraRelativeControls is off; at the default 0 there is no sideways
        /// bend.
        /// </summary>
        [Tooltip("How hard where you LOOK steers the climb sideways across the face. 0 = pure fixed axes, mouse " +
                 "only aims. 1 = looking along the face bends the climb fully into a diagonal. Climb never " +
                 "inverts and never becomes lateral-only at any value.")]
        [Range(0f, 2f)] public float wallLookSteer;

        [Tooltip("src WALLRUN.followFacing (28936), default false there. False pins the camera to the wall's own axis; true lets it swing behind his heading and follow the mouse, matching the ground. The source keeps it off for a hallway with an authored wall camera and fixed controls: 'a swinging view means stick-up stops meaning what the screen shows.' This port's own ground controls are already camera-relative — moving the mouse turns which way forward means — so a pinned wall camera was the one surface that DIDN'T work that way. Defaulted true here, by request, so the wall matches every other surface: the camera leads, and WASD follows it, same as the street.")]
        public bool wallFollowFacing = true;
        /// <summary>
        /// Off selects the fixed-axes branch of WallWishInGroundPlane.
        /// </summary>
        [Tooltip("Take the on-wall control frame from the CAMERA instead of the face. src does not: it pins the view and the controls together (28936). Camera-derived means the stick mapping rotates as you look around, and its climb sign is undefined when you look along the face.")]
        public bool wallCameraRelativeControls = true;
        /// <summary>
        /// Used only when the camera carries a SwingCameraRig, where the aim is rebuilt from its
        /// yaw and pitch.
        /// </summary>
        [Tooltip("Vertical sign of the on-wall aim. -1 is correct as measured (mouse-up decreases the rig's pitch). Flip to +1 if holding forward on a wall sends him DOWN.")]
        [Range(-1f, 1f)] public float wallAimPitchSign = -1f;
        /// <summary>
        /// Compared with the length of the aim's in-face part.
        /// </summary>
        [Tooltip("How much of the aim must actually lie IN the face before its direction is trusted. Looking square at a wall projects to almost nothing, and normalising that scrap turns a few degrees of idle pitch into a full-speed vertical dive.")]
        [Range(0.05f, 0.9f)] public float wallAimMinInPlane = 0.35f;

        /// <summary>The horizontal axis he runs along on the face.</summary>
        public Vector3 WallAxis => _wallForward;

        /// <summary>
        /// Same value as WallNormal; both expose the face normal.
        /// </summary>
        public Vector3 WallRunNormal => _wallNormal;

        public float WallRunPlaneSpeed => _wallSpeed;

        public Vector3 WallNormal => _wallNormal;
        public Vector3 WallDir => _wallDir;

        /// <summary>0 = upright, 1 = fully turned onto the wall.</summary>
        public float WallOrient => _wallOrient;

        /// <summary>
        /// Checked in both slide gates, together with the ability wheel's slide flag.
        /// </summary>
        [Tooltip("Only usable while SUPER SPEED is the selected ability. SPEED has no webs, so this is the move that replaces them.")]
        public bool speedOnly = true;
        [Tooltip("How long the slide lasts.")]
        [Range(0.15f, 1.5f)] public float slideTime = 0.55f;
        /// <summary>
        /// Also the speed at which SweepAt's lane reaches its full width.
        /// </summary>
        [Tooltip("Launch speed along his facing, in units per second.")]
        [Range(5f, 90f)] public float slideSpeed = 34f;
        /// <summary>
        /// Also the search radius for bystanders, seated bystanders, actors and animals, which does
        /// not widen with speed.
        /// </summary>
        [Tooltip("How wide the legs sweep at a standstill — anyone inside this of the sliding body goes down. This is a lane, not a circle.")]
        [Range(1.5f, 14f)] public float sweepRadius = 5.6f;
        [Tooltip("Extra lane width at full slide speed, added on top of sweepRadius. Going faster should clear a wider path.")]
        [Range(0f, 12f)] public float sweepSpeedWiden = 3.4f;
        /// <summary>
        /// Opponents and the rival take this in full, while bystanders, actors and animals take
        /// 0.75 of it.
        /// </summary>
        [Tooltip("Shove applied to whoever he takes out.")]
        [Range(20f, 400f)] public float force = 118f;
        [Tooltip("Lift. Low on purpose — a slide sweeps legs, it does not launch.")]
        [Range(0f, 120f)] public float up = 26f;
        /// <summary>
        /// Added to slideTime when the slide starts, so it counts from the slide's end.
        /// </summary>
        [Tooltip("Seconds before he can slide again.")]
        [Range(0f, 4f)] public float cooldown = 0.7f;
        /// <summary>
        /// Measured in game time.
        /// </summary>
        [Tooltip("How long a BB taken in the air stays committed while he falls. If he has not landed by then the slide is dropped.")]
        [Range(0.2f, 4f)] public float armWindow = 1.6f;
        /// <summary>
        /// Used as a minimum on downward speed.
        /// </summary>
        [Tooltip("Downward pull while he is committed and still falling, so the slide starts promptly instead of floating down.")]
        [Range(0f, 60f)] public float commitDrop = 18f;

        [Header("Slide trail")]
        [Tooltip("How long the skid mark lingers after the slide ends before it has finished fading out.")]
        [Range(0.1f, 4f)] public float trailFade = 0.42f;
        /// <summary>
        /// Multiplied by the fade in DrawStreak.
        /// </summary>
        [Tooltip("Opacity of the mark while it is being laid.")]
        [Range(0.02f, 1f)] public float trailAlpha = 0.95f;

        /// <summary>
        /// Trail points in world space, laid by RecordTrail and drawn by DrawStreak.
        /// </summary>
        readonly List<Vector3> _path = new List<Vector3>(160);
        readonly List<float> _pathAge = new List<float>(160);
        /// <summary>
        /// Everyone hit by the current slide, of any type; Begin clears it.
        /// </summary>
        readonly HashSet<object> _struck = new HashSet<object>();

        /// <summary>
        /// Compared with horizontal speed when a catch is tried.
        /// </summary>
        [Header("Wall slide")]
        [Tooltip("Hallway WALLRUN.minSpeed 70 source units: below this a wall catch is refused.")]
        [Range(5f, 60f)] public float wallEntrySpeed = 10.355029f;
        /// <summary>
        /// Compared with speed on the face plane on each wall step.
        /// </summary>
        [Tooltip("Hallway WALLRUN.dropSpeed 22 source units: below this the wall lets go.")]
        [Range(2f, 60f)] public float wallMinSpeed = 3.2544377f;

        [Header("Automatic catch")]
        [Tooltip("Catch a wall by approaching it, rather than on a trigger.")]
        public bool autoWallRun = true;
        /// <summary>
        /// Checked by IsRunnableFace against the collider's world bounds.
        /// </summary>
        [Tooltip("Shortest face he will run. Taller than a van, shorter than a storey, so props are refused and buildings are not.")]
        [Range(2f, 20f)] public float minFaceHeight = 4.5f;
        [Tooltip("Narrowest face he will run — rejects posts, signs and poles.")]
        [Range(1f, 20f)] public float minFaceWidth = 3f;
        /// <summary>
        /// Minimum reach of the side and ahead sphere probes; autoLookahead times speed replaces it
        /// when larger.
        /// </summary>
        [Tooltip("How far to the side he looks for a wall to catch.")]
        [Range(0.5f, 6f)] public float autoReach = 2.4f;
        [Tooltip("How many seconds ahead he looks for a catchable wall. Scales the reach with his speed.")]
        [Range(0.02f, 0.5f)] public float autoLookahead = 0.14f;

        /// <summary>
        /// Sets the run's end time at the catch.
        /// </summary>
        [Tooltip("Hard ceiling on a single run. Not a design timer — every real exit (speed, corner, floor, jump) fires long before this. If a run ever ENDS on this, something upstream is stuck.")]
        [Range(2f, 30f)] public float wallRunMaxSeconds = 8f;

        /// <summary>
        /// Length of the catch rays, and part of the on-wall probe's reach.
        /// </summary>
        [Tooltip("How far ahead he looks for a wall.")]
        [Range(0.5f, 6f)] public float wallProbe = 1.9f;
        [Tooltip("Constant speed INTO the face. Deliberately a velocity and not a force: a force gets out-run above ~300 and he clips through the building, which is exactly how the browser prototype failed. A velocity constraint cannot be out-run.")]
        [Range(0f, 12f)] public float wallStick = 2.2f;
        /// <summary>
        /// Both kick values are applied in FixedUpdate's jump branch; wallKickUp is a minimum for
        /// the vertical, not an addition.
        /// </summary>
        [Tooltip("Wall JUMP: how hard he pushes off across the gap, and how little of it goes upward. He is fast, not springy.")]
        [Range(0f, 60f)] public float wallKickOut = 28.106508f;
        [Range(0f, 30f)] public float wallKickUp  = 8.136094f;
        /// <summary>
        /// Applied in EndWallRun as a minimum outward speed.
        /// </summary>
        [Tooltip("src entryHop*0.6 (29025) — every exit pushes him OFF the face this fast, so a run cannot immediately re-catch the wall it just dropped him from.")]
        [Range(0f, 20f)] public float wallExitPush = 6.2130175f;
        [Tooltip("src WALLRUN.entryArc 2.5 — how far the leap bows OUT from the face, on top of the eased position. This is what makes a catch read as a jump instead of a slide onto the surface.")]
        [Range(0f, 2f)] public float wallEntryArc = 0.36982247f;
        /// <summary>
        /// Used both as the margin above the foot and as the margin below the top.
        /// </summary>
        [Tooltip("src WALL_EDGE 8 (28916) — 'keep his feet on the wall, not off its lip'. The floor of the run: he cannot be driven below this height above whatever is under him.")]
        [Range(0.2f, 6f)] public float wallBottomEdge = 1.1834319f;
        [Tooltip("Refuse a new catch for this long after a run ends. The catch is on proximity, and proximity is still true the frame after an exit — without this every exit re-catches immediately and the run flickers once per frame.")]
        [Range(0f, 1f)] public float wallRecatchDelay = 0.30f;
        /// <summary>
        /// Compared with the accumulated miss time after the entry.
        /// </summary>
        [Tooltip("A seam between two colliders is not the end of the wall. The probe must miss for THIS long before the run is over — src has no probe at all (it parks the colliders at WALL_FREE 400), so every miss here is an artefact of porting to real geometry.")]
        [Range(0f, 0.5f)] public float wallLostGrace = 0.12f;
        [Tooltip("How far OUTSIDE the face the wall probe starts. Must exceed how deep wallStick and depenetration let him sit in the collider, or the ray begins inside it and reports nothing — which reads as 'wall gone' while he is pressed against it.")]
        [Range(0.2f, 3f)] public float wallProbeStandoff = 1.2f;
        /// <summary>
        /// Compared with _wallFloorDwell.
        /// </summary>
        [Tooltip("How long he must be driven DOWN into the bottom of the wall before it counts as a landing. A skim off the lip is not a landing; leaning on the floor for this long is.")]
        [Range(0f, 0.5f)] public float wallFloorGrace = 0.12f;

        /// <summary>
        /// Also gates the ground slide and fast flight through MovingFast and FlyingFast.
        /// </summary>
        [Tooltip("Draw the speed trail whenever he is moving at least this fast, not only during a slide or a wall run. Defaults to the same 70 source units that lets him catch a wall, so the trail shows up exactly when the wall run becomes available.")]
        [Range(2f, 40f)] public float trailSpeed = 10.355029f;

        /// <summary>
        /// Applies only when the rig has both ankle bones and the flight pose blend is above 0.001.
        /// </summary>
        [Tooltip("USER-REQUESTED: \"make the tail attach to his body more\". While flying, emit the trail from the midpoint of his ANKLES instead of from transform.position.\n\ntransform.position is his ROOT, which sits at his feet in STANDING space — directly under his pelvis. That is fine for a ground skid, where he is upright and it is where the mark belongs. Flying, he is prone: his body is about 1.15m above the root and lies horizontally across it, so a trail drawn from the root streams out below him and visibly does not touch him anywhere. His ankles ARE his trailing end, so the trail now leaves the actual back of the actual body.")]
        public bool trailFromBodyWhileFlying = true;
        [Tooltip("Extra push further back along his travel from the ankle point, in metres, so the trail reads as leaving him rather than starting inside his feet. 0 pins it exactly to them.")]
        [Range(0f, 2f)] public float trailBodyBack = 0.35f;

        [Tooltip("USER-REPORTED, 2026-09-06: \"when you're flying the settled position puts the trail right into the camera. Can you move it slightly.\"\n\nHow far OFF THE TRAVEL AXIS the flight trail is emitted, in metres. The numbers make the collision inevitable without it: SwingCameraRig.flightHeight puts the shot 9 source units (~1.33m) above the root, and the ankle midpoint this trail streams from sits ~1.15m above it (see trailFromBodyWhileFlying). Those are within 0.2m of each other, and the trail then extends BACKWARDS along travel — which, in a chase camera, is the exact line the lens is sitting on. The ribbon therefore grew straight down the barrel of the shot.\n\nRaising trailBodyBack cannot fix this and makes it worse: that pushes further back along the same axis, i.e. deeper into the camera. The offset has to leave the axis.")]
        [Range(0f, 2f)] public float trailFlightDrop = 0.55f;

        /// <summary>
        /// Off leaves the pivot and rig position alone, while GroundRot and WallRot are still
        /// published.
        /// </summary>
        [Tooltip("Rotate the CHARACTER onto the wall as well as the camera.")]
        public bool rotateBody = true;

        /// <summary>Upright yaw along his run direction on the wall.</summary>
        public Quaternion GroundRot { get; private set; } = Quaternion.identity;

        /// <summary>Body orientation on the wall: local up = wall normal, forward = run direction.</summary>
        public Quaternion WallRot  { get; private set; } = Quaternion.identity;
    }
}
