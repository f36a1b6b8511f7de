/*
 * Moves the player onto, along and off walls: re-grabbing a wall after a hop, entering a climb,
 * kicking off after a held jump, perching on a roof tip, mantling onto a roof, and running along a
 * wall while webbed. Entry checks gate on SwingApexGiant.Refuses, input and sphere casts against
 * environmentMask, then hand off to EnterClimb or BeginWebWallRun, which set the shared Climbing,
 * Grounded and WebWallRunning flags and the wall normal. TickWebWallRun advances the web wall run
 * each step by rebuilding rigidbody velocity from a wall-plane part plus a normal part. It ends
 * through ExitWebWallRun, a roof mantle or WebWallKickOff, while ExitClimb, ResetWallChain and
 * EndWallHop clear climb, combo and hop state.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingPlayerMotor : MonoBehaviour
    {
        bool TryRegrabWall()
        {
            // Returns true only after the hop has ended and a climb has begun; every earlier check
            // returns false with no state changed.
            if (SwingApexGiant.Refuses(SwingApexGiant.Wall.Regrab)) return false;
            if (SpeedSetOwnsWalls || ClimbBanned) return false;
            // A cork or flip trick counts as finished once it is inactive or its progress has
            // passed 0.88 or 0.86.
            bool finished = (!WallCorkActive || WallCorkProgress >= 0.88f)
                         && (!WallFlipActive || WallFlipProgress >= 0.86f);
            // The hop must have lasted longer than a threshold chosen by WallCombo, so WallCombo
            // must be 0, 1 or 2 here; with WallCombo 1, WallHopAge must exceed 0.34.
            if (!finished
                || WallHopAge <= new[] { CourseJumpBuffer, 0.34f, 0.40f }[WallCombo]) return false;
            // Casts from 52% of capsule height back toward the wall (against ClimbNormal) and
            // rejects hits whose normal has |y| above 0.42, which are too floor- or ceiling-like
            // to climb.
            if (!Physics.SphereCast(_rb.position + Vector3.up * (_capsule.height * 0.52f),
                    _capsule.radius * CourseArcCarry, -ClimbNormal, out RaycastHit hit,
                    wallProbeDistance + BarSweetAngle, environmentMask, QueryTriggerInteraction.Ignore)
                || Mathf.Abs(hit.normal.y) > 0.42f) return false;
            if (IsStairs(hit.collider)) return false;
            // Hop state is cleared before climbing so the hop timers cannot carry into the climb.
            EndWallHop();
            EnterClimb(hit.normal, seedFromInput: true);
            return true;
        }

        void EnterClimb(Vector3 surfaceNormal, bool seedFromInput, bool underDish = false)
        {
            // Unless underDish, the normal is flattened to horizontal: (0.6, 0.8, 0) becomes (1,
            // 0, 0). A nearly vertical normal flattens to almost zero and is rejected below.
            Vector3 plane = underDish ? surfaceNormal
                : new Vector3(surfaceNormal.x, 0f, surfaceNormal.z).normalized;
            if (plane.sqrMagnitude < 0.5f) return;
            // While SpeedBoost exceeds 1 a climb is replaced by a web wall run on the same plane.
            if (SpeedBoost > 1f) { BeginWebWallRun(plane); return; }
            Climbing = true;
            Grounded = false;
            _enteringClimb = true;
            _climbGrace = wallGraceTime;
            ClimbNormal = plane;
            // The tangent runs horizontally along the wall; for normal (1, 0, 0) it is (0, 0, 1).
            _climbTangent = Vector3.Cross(ClimbNormal, Vector3.up).normalized;
            if (seedFromInput && input)
            {
                // Stick x moves along the wall and stick y moves up it.
                _climbMove = _climbTangent * input.Move.x + Vector3.up * input.Move.y;
                ClimbIntent = _climbMove;
            }
            else
            {
                _climbMove = Vector3.zero;
                ClimbIntent = Vector3.zero;
            }
            // Removes the velocity component along the normal so the player neither presses into
            // nor drifts off the wall on entry.
            _rb.linearVelocity = Vector3.ProjectOnPlane(_rb.linearVelocity, ClimbNormal);
        }

        void UpdateWallDetachHold(float dt)
        {
            // A held jump does not count while a trick pose is using the jump button.
            bool holding = input && input.JumpHeld
                && (!tricks || !tricks.PoseConsumesJump);
            bool airborne = Climbing || WallGathering || WallHopping;
            // Releasing jump resets both the timer and the fired flag, so each new hold can fire
            // once.
            if (!holding) { _wallDetachHold = 0f; _wallDetachHoldFired = false; return; }
            // Off the wall the timer is neither advanced nor reset, and after firing it stays
            // latched until release.
            if (!airborne || _wallDetachHoldFired) return;
            _wallDetachHold += dt;
            if (_wallDetachHold < wallHoldDetachTime) return;
            _wallDetachHoldFired = true;
            ForceWallKickOff();
        }

        void ForceWallKickOff(float strength = 1f)
        {
            if (SwingApexGiant.Refuses(SwingApexGiant.Wall.KickOff)) return;
            // strength is scaled by WallPushK before it feeds both the push and the upward term
            // below.
            strength *= SwingApexGiant.WallPushK;
            bool webRunLive = WebWallRunning;
            // The wall normal is taken from the web run first, then a free wall run, then the
            // climb.
            Vector3 from = webRunLive ? WebRunNormal : FreeWallRunning ? _fwrNormal : ClimbNormal;
            if (from.sqrMagnitude < 0.5f) return;
            Vector3 normal = from.normalized;
            if (webRunLive && webs) webs.ReleaseAll();

            Vector3 v = _rb.linearVelocity;
            float push = climbJump * wallHoldDetachPush * strength;
            // Outward speed is only topped up to push: with push 6 and outward speed 2 it adds 4,
            // and with outward speed 8 it adds nothing.
            float oppose = Vector3.Dot(v, normal);
            if (oppose < push) v += normal * (push - oppose);
            // Upward speed is raised to at least climbJump × 0.66 × WallPushK at strength 1, plus
            // 0.08 for each unit of strength above 1.
            v.y = Mathf.Max(v.y, climbJump
                * (0.66f + 0.08f * (strength - 1f)) * SwingApexGiant.WallPushK);
            _rb.linearVelocity = v;

            Climbing = false;
            Grounded = false;
            _climbMove = Vector3.zero;
            ClimbIntent = Vector3.zero;
            _wallGather = 0f;
            _wallGatherTotal = 0f;
            WebWallRunning = false;
            _webRunGrace = 0f;
            FreeWallRunning = false;
            // While this lock is positive TryEnterWebWallRun refuses, so the player cannot web-run
            // straight back onto the wall just left.
            _wallDetachLock = 0.72f;
            _takeoffTimer = 0.26f;
            // Clearing the jump buffer stops the same press from triggering another kick or jump.
            _jumpBuffer = 0f;
            ResetWallChain();
        }

        void EndWallHop()
        {
            _wallHop = 0f;
            _wallHopMax = 0f;
            _wallTrickCommitted = false;
        }

        void ResetWallChain()
        {
            WallCombo = 0;
            _wallComboWindow = 0f;
            EndWallHop();
        }

        bool TryCaptureTip(bool useRemembered = false)
        {
            // No capture while descending from an antenna.
            if (_antennaDescending) return false;

            SwingCityBoxes.Box box;
            Vector3 p = _rb.position;
            // Positions are converted to source units (metres × SourceUnitsPerMetre) for the roof
            // lookup; a box found here is remembered, and with useRemembered that box is used when
            // the lookup fails.
            if (SwingCityBoxes.RoofBoxAt(
                    p.x * SourceUnitsPerMetre, p.z * SourceUnitsPerMetre,
                    p.y * SourceUnitsPerMetre, out box))
            {
                _climbBox = box;
                _climbBoxSet = true;
            }
            else if (useRemembered && _climbBoxSet)
            {
                box = _climbBox;
            }
            else return false;

            if (!PerchPole(box)) return false;
            // The player must be no more than 8 source units below the box top.
            if (p.y * SourceUnitsPerMetre < box.top - 8f) return false;

            ForgetSafePosition();
            // Places the player at the box centre on its top, converted back to metres, and stops
            // all motion.
            _rb.position = new Vector3(box.x / SourceUnitsPerMetre,
                box.top / SourceUnitsPerMetre, box.z / SourceUnitsPerMetre);
            _rb.linearVelocity = Vector3.zero;
            AntennaPerch = true;
            PerchCenterSource = new Vector3(box.x, box.top, box.z);
            Grounded = true;
            ResetWallChain();
            // ExitClimb also clears _climbBoxSet, so the remembered box is dropped after a
            // capture.
            ExitClimb();
            return true;
        }

        bool TryMantleRoof() => TryMantleRoofFrom(ClimbNormal);

        bool TryMantleRoofFrom(Vector3 surfaceNormal)
        {
            if (SwingApexGiant.Refuses(SwingApexGiant.Wall.RoofMantle)) return false;
            // Starts past the wall face (opposite the normal by radius plus TapTime) and raised by
            // BarSwingQuicken, then looks down up to 2.6 m for a roof top.
            Vector3 origin = _rb.position
                - surfaceNormal * (_capsule.radius + TapTime)
                + Vector3.up * BarSwingQuicken;
            if (!Physics.Raycast(origin, Vector3.down, out RaycastHit hit,
                2.6f, environmentMask, QueryTriggerInteraction.Ignore)) return false;
            // The roof must be no steeper than maxGroundSlope and not lower than CourseExtraReach
            // below the player.
            if (Vector3.Angle(hit.normal, Vector3.up) > maxGroundSlope) return false;
            if (hit.point.y < _rb.position.y - CourseExtraReach) return false;
            SnapFeetRootToSurface(hit.point.y);
            Vector3 planar = Vector3.ProjectOnPlane(_rb.linearVelocity, Vector3.up);
            // Adds inward speed of at most 3.5 (or runSpeed if lower) so the player lands moving
            // over the roof rather than falling back off the edge.
            planar += -surfaceNormal * Mathf.Min(runSpeed, 3.5f);
            _rb.linearVelocity = planar;
            Grounded = true;
            ResetWallChain();
            ExitClimb();
            return true;
        }

        void ExitClimb()
        {
            Climbing = false;
            _climbBoxSet = false;
            _climbMove = Vector3.zero;
            ClimbIntent = Vector3.zero;
            _climbGrace = 0f;
            _wallGather = 0f;
            _wallGatherTotal = 0f;
        }

        float WebRunIntent()
        {
            if (!input) return 0f;
            // Stick strength from 0 to 1; with no input component the web run sees no intent.
            return Mathf.Clamp01(input.Move.magnitude);
        }

        float WebWallSpeedFor(float push)
        {
            float p = Mathf.Clamp01(push);
            // The zone is clamped to 0.05–0.95 so neither division below can be by zero.
            float zone = Mathf.Clamp(webWallWalkZone, 0.05f, 0.95f);
            // Piecewise curve: with zone 0.5, walk 4 and run 10, push 0.25 gives (0.5^1.35) × 4 ≈
            // 1.57 and push 0.75 gives 4 + (0.5^1.7) × 6 ≈ 5.85. If run speed is below walk speed,
            // speed holds at walk above the zone.
            if (p <= zone)
                return Mathf.Pow(p / zone, 1.35f) * webWallWalkSpeed;
            float k = (p - zone) / (1f - zone);
            return webWallWalkSpeed
                + Mathf.Pow(k, 1.7f) * Mathf.Max(0f, webWallRunSpeed - webWallWalkSpeed);
        }

        float WebWallSpeedBoosted(float push) => WebWallSpeedFor(push) * SpeedBoost;

        bool TryEnterWebWallRun()
        {
            if (SwingApexGiant.Refuses(SwingApexGiant.Wall.WebWallRun)) return false;
            // tapOnly is always false here, so an attached web and being airborne are both
            // required.
            bool tapOnly = false;
            if (!tapOnly && (!webs || !webs.HasAttachedWeb)) return false;
            if (Grounded && !tapOnly) return false;
            if (WallHopping || _wallDetachLock > 0f) return false;
            // The stick must be pushed past LieHipsOverSeat.
            if (WebRunIntent() <= LieHipsOverSeat) return false;

            Vector3 center = _rb.position + Vector3.up * (_capsule.height * 0.52f);
            Vector3 planarVelocity = Vector3.ProjectOnPlane(_rb.linearVelocity, Vector3.up);
            // Probes along horizontal velocity when its squared speed exceeds StairExitFor,
            // otherwise along WishDirection.
            Vector3 direction = planarVelocity.sqrMagnitude > StairExitFor
                ? planarVelocity.normalized : WishDirection;
            if (direction.sqrMagnitude < 0.01f) return false;

            if (!Physics.SphereCast(center, _capsule.radius * 0.72f, direction,
                out RaycastHit hit, wallProbeDistance, environmentMask,
                QueryTriggerInteraction.Ignore)) return false;
            // Entry accepts |normal.y| only up to 0.38, stricter than the 0.42 used to stay on the
            // wall.
            if (Mathf.Abs(hit.normal.y) > 0.38f) return false;
            Vector3 normal = new Vector3(hit.normal.x, 0f, hit.normal.z).normalized;
            if (normal.sqrMagnitude < 0.5f) return false;

            BeginWebWallRun(normal);
            return true;
        }

        void BeginWebWallRun(Vector3 normal)
        {
            if (SwingApexGiant.Refuses(SwingApexGiant.Wall.WebWallRun)) return;
            WebWallRunning = true;
            WebRunNormal = normal;
            _webRunGrace = webRunGraceTime;
            Grounded = false;
            Vector2 move = input ? input.Move : Vector2.zero;
            float mag = move.magnitude;
            // Initial run angle comes from the stick: straight up gives 0, and full right with
            // steer 1 gives −π/2.
            if (mag > StepEaseTime)
                _webRunAngle = Mathf.Atan2(-(move.x / mag) * webWallRunSteer, move.y / mag);
            // With webs disabled the angle is fixed at ±90°, signed by which way horizontal
            // velocity runs along the wall.
            if (!SwingAbilityWheel.WebsEnabled)
            {
                Vector3 v = Vector3.ProjectOnPlane(_rb.linearVelocity, Vector3.up);
                Vector3 along = Vector3.Cross(Vector3.up, normal);
                float sign = Vector3.Dot(v, along) >= 0f ? 1f : -1f;
                _webRunAngle = sign * Mathf.PI * 0.5f;
            }
            // Clears climb state so climbing and web running are never both active.
            ExitClimb();
        }

        void TickWebWallRun(float dt)
        {
            bool wallHere = Physics.SphereCast(_rb.position + Vector3.up * (_capsule.height * 0.52f),
                _capsule.radius * CourseArcCarry, -WebRunNormal, out RaycastHit hit,
                wallProbeDistance + BarSweetAngle, environmentMask, QueryTriggerInteraction.Ignore)
                && Mathf.Abs(hit.normal.y) <= 0.42f;
            if (wallHere)
            {
                Vector3 nn = new Vector3(hit.normal.x, 0f, hit.normal.z).normalized;
                // The stored normal follows the wall only when the new normal is within about 23°
                // (dot above 0.92), turning at dt × BoostMax per step; a sharper change counts as
                // no wall.
                if (nn.sqrMagnitude >= 0.5f && Vector3.Dot(nn, WebRunNormal) > 0.92f)
                    WebRunNormal = Vector3.Slerp(WebRunNormal, nn, Mathf.Clamp01(dt * BoostMax)).normalized;
                else
                    wallHere = false;
            }
            float push = WebRunIntent();
            float speed = WebRunPlaneSpeed;
            bool superSpeed = SpeedBoost > 1f;
            bool rope = superSpeed || webs && webs.HasAttachedWeb;
            // Under super speed the run holds while on the wall and fast enough; otherwise it
            // needs a wall, a rope, and either stick push above 0.04 or slow movement.
            bool stillRunningWall = superSpeed
                ? wallHere && speed > webWallStickySpeed * speedWallHoldSpeed
                : wallHere && rope
                  && (push > 0.04f || speed < webWallStickySpeed * BarSwingQuicken);
            // Grace is refilled while the run holds and drains otherwise, so a grace of 0.2 lets
            // the player lose the wall for about 0.2 s before the run ends.
            if (stillRunningWall)
            {
                _webRunGrace = webRunGraceTime;
            }
            else
            {
                _webRunGrace = Mathf.Max(0f, _webRunGrace - dt);
                if (_webRunGrace <= 0f) { ExitWebWallRun(); return; }
            }

            // A roof mantle is tried every step before a buffered jump is handled.
            if (TryMantleRoofFrom(WebRunNormal)) { ExitWebWallRun(); return; }

            if (_jumpBuffer > 0f) { WebWallKickOff(); return; }

            Vector3 runDir = Vector3.Cross(WebRunNormal, Vector3.up).normalized;
            Vector2 move = input ? input.Move : Vector2.zero;
            Vector3 steer = Vector3.up * move.y + runDir * (move.x * webWallRunSteer);
            float steerMag = Mathf.Clamp01(steer.magnitude);
            // A steer vector shorter than one is scaled to unit length, while steerMag keeps the
            // stick strength for later scaling.
            if (steerMag > 0.001f) steer /= steerMag;

            Vector3 rb = _rb.linearVelocity;
            // Speeds along and up the wall are measured in source units so the thresholds below
            // (14, 18, 8) are in those units.
            float along = Vector3.Dot(rb, runDir) * SourceUnitsPerMetre;
            float rise = rb.y * SourceUnitsPerMetre;
            float wallSpeed = Mathf.Sqrt(along * along + rise * rise);
            float stickyMin = webWallStickySpeed * SourceUnitsPerMetre;
            // _stickyK is 1 at or below stickyMin and falls to 0 at twice stickyMin: with
            // stickyMin 100 and wallSpeed 150 it is 0.5.
            _stickyK = Mathf.Clamp01(1f - (wallSpeed - stickyMin)
                / Mathf.Max(1f, stickyMin));

            float slideMin = webWallSlideSpeed * SourceUnitsPerMetre;
            // Slide amount rises from 0 at slideMin to 1 over the next max(8, 0.45 × slideMin)
            // units, then eases toward that value at 6 per second.
            float slideAmt = Mathf.Clamp01((wallSpeed - slideMin)
                / Mathf.Max(8f, slideMin * 0.45f));
            _wallSlideAmt += (slideAmt - _wallSlideAmt) * Mathf.Min(1f, dt * 6f);

            float aimRate = 0f;
            if (push > StepEaseTime || wallSpeed > 14f)
            {
                float axX = steerMag > 0.0001f ? move.x / Mathf.Max(0.0001f, move.magnitude) : 0f;
                float axY = steerMag > 0.0001f ? move.y / Mathf.Max(0.0001f, move.magnitude) : 1f;
                // Above 18 the aim follows actual motion along the wall; otherwise it follows the
                // stick.
                float wantAngle = wallSpeed > 18f
                    ? Mathf.Atan2(-along, rise)
                    : Mathf.Atan2(-axX * webWallRunSteer, axY);
                // DeltaAngle takes the shortest signed difference, eased by dt ×
                // webWallRunResponse; aimRate is the turn taken this step and also drives the
                // bank.
                aimRate = Mathf.DeltaAngle(_webRunAngle * Mathf.Rad2Deg, wantAngle * Mathf.Rad2Deg)
                    * Mathf.Deg2Rad * Mathf.Min(1f, dt * webWallRunResponse);
                _webRunAngle += aimRate;
            }

            Vector3 pulled = -Acceleration * SourceUnitsPerMetre;
            float facingRad = _facingYaw * Mathf.Deg2Rad;
            // Acceleration is rotated into the facing frame so its sideways part leans the bank.
            float localDrag = (pulled.x * Mathf.Cos(facingRad)
                - pulled.z * Mathf.Sin(facingRad)) * 0.00024f * webWallInertia;
            float bankRaw = Mathf.Clamp(
                aimRate / Mathf.Max(dt, 0.0001f) * 0.09f * (1f - _stickyK) + localDrag,
                -0.58f, 0.58f);
            _webRunBank += (bankRaw - _webRunBank) * Mathf.Min(1f, dt * 6f);

            // Throttle drops quickly (rate 9) and builds slowly (rate 1.8).
            float rate = push < _throttle ? 9f : 1.8f;
            _throttle += (push - _throttle) * Mathf.Min(1f, dt * rate);
            float wantedSpeed = WebWallSpeedBoosted(_throttle);

            Vector3 v = _rb.linearVelocity;
            // Speed into the wall is cancelled and a share is redirected along the wall: with
            // intoWall 4 and an impact keep of 0.5, 2 is added in the current sliding direction.
            float intoWall = Vector3.Dot(v, -WebRunNormal);
            if (intoWall > 0f)
            {
                v += WebRunNormal * intoWall;
                Vector3 smackNow = Vector3.ProjectOnPlane(v, WebRunNormal);
                if (smackNow.sqrMagnitude > 0.0001f)
                    v += smackNow.normalized
                        * (intoWall * (superSpeed ? speedWallImpactKeep : webWallImpactKeep));
            }

            // Gravity scale is webWallGravity below sticky speed and a faster-run value above it.
            float gravityK = speed < webWallStickySpeed
                ? webWallGravity : (superSpeed ? speedWallGravityFast : webWallGravityFast);
            // In ground-like mode gravity pulls into the wall instead of down, and any upward
            // motion on the wall plane is removed.
            if (WallRunGroundLike)
                v -= WebRunNormal * (gravity * gravityK * dt);
            else
                v.y -= gravity * gravityK * dt;
            Vector3 runningAlong = Vector3.ProjectOnPlane(v, WebRunNormal);
            if (WallRunGroundLike && runningAlong.y > 0f)
            {
                v -= Vector3.up * runningAlong.y;
                runningAlong.y = 0f;
            }

            if (steerMag > 0.04f)
            {
                Vector3 wanted = steer * (wantedSpeed * steerMag);
                float cruiseSpeed = webWallRunSpeed * SpeedBoost;
                // Above cruise speed the direction turns toward the wanted one at webWallCarve
                // radians per second without changing length, then bleeds speed.
                if (runningAlong.magnitude > cruiseSpeed && wanted.sqrMagnitude > 0.0001f)
                {
                    runningAlong = Vector3.RotateTowards(runningAlong, wanted,
                        webWallCarve * dt, 0f);
                    runningAlong *= Mathf.Max(0f, 1f - (superSpeed
                        ? speedWallCarveBleed : webWallCarveBleed) * dt);
                }
                else
                {
                    Vector3 ran = Vector3.Lerp(runningAlong, wanted,
                        1f - Mathf.Exp(-webWallRunResponse * dt));
                    // Under super speed the approach keeps the larger magnitude, so steering never
                    // slows the run.
                    if (superSpeed)
                    {
                        float keep = Mathf.Max(runningAlong.magnitude, ran.magnitude);
                        runningAlong = ran.sqrMagnitude > 1e-8f
                            ? ran.normalized * keep : runningAlong;
                    }
                    else runningAlong = ran;
                }
            }
            else
            {
                // With no steering, wall-plane motion decays toward zero at webWallRunRelease.
                runningAlong = Vector3.Lerp(runningAlong, Vector3.zero,
                    1f - Mathf.Exp(-webWallRunRelease * dt));
            }

            // Rebuilds velocity from the wall-plane part plus the normal part left after impact
            // removal, then adds a constant pull toward the wall.
            _rb.linearVelocity = runningAlong + WebRunNormal
                * Vector3.Dot(v, WebRunNormal);
            _rb.AddForce(-WebRunNormal * wallStickAcceleration, ForceMode.Acceleration);
            Grounded = false;
            Climbing = false;
        }

        void WebWallKickOff()
        {
            if (SwingApexGiant.Refuses(SwingApexGiant.Wall.KickOff)) return;
            Vector3 normal = WebRunNormal;
            // A degenerate normal just ends the run without a kick.
            if (normal.sqrMagnitude < 0.5f)
            {
                ExitWebWallRun();
                return;
            }
            normal.Normalize();

            if (webs) webs.ReleaseBoth(false);

            float push = climbJump * wallHoldDetachPush * webWallJumpDistance;
            Vector3 v = _rb.linearVelocity;
            // Only horizontal outward speed is topped up to push, scaled by webWallJumpDistance.
            float outward = v.x * normal.x + v.z * normal.z;
            if (outward < push)
            {
                float add = push - outward;
                v.x += normal.x * add;
                v.z += normal.z * add;
            }
            // Upward speed is at least climbJump × 0.66 at jump distance 1, plus 0.08 per extra
            // unit.
            v.y = Mathf.Max(v.y, climbJump * (0.66f + 0.08f * (webWallJumpDistance - 1f)));
            _rb.linearVelocity = v;

            Grounded = false;
            _jumpBuffer = 0f;
            _wallDetachLock = 0.72f;
            ResetWallChain();
            ExitWebWallRun();
        }

        void ExitWebWallRun()
        {
            // Ends the run without changing velocity.
            WebWallRunning = false;
            _webRunGrace = 0f;
        }
    }
}
