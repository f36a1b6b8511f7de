/*
 * Each step this picks the facingRoot pose from the active movement state. States are checked in a
 * fixed priority order and the first match returns, so earlier states override later ones. Most
 * special states write rotation and offset directly, and several pass that pose to LeaveTilt. The
 * wall-run-velocity branch only updates _facingYaw. The ordinary path picks a direction or yaw,
 * applies the combat override and first-person neck limit, then adds wall-run roll and fades any
 * carried tilt. _facingYaw persists between calls, so every easing step starts from the previous
 * frame's heading.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingPlayerMotor : MonoBehaviour
    {
        private void UpdateFacing(float dt)
        {
            if (!facingRoot) return;

            // Climbing owns the whole pose: back to the surface, head along the climb.
            if (Climbing && Mathf.Abs(ClimbNormal.y) > 0.6f)
            {
                // This branch only runs when the climb normal's vertical part exceeds 0.6 in
                // magnitude; steeper surfaces fall through to the later Climbing case, which only
                // turns the yaw. With enough climb input, the head points along the input
                // projected onto the surface; otherwise DishBodyUp supplies it.
                Vector3 climbUp = _climbMove.sqrMagnitude > 0.02f
                    ? Vector3.ProjectOnPlane(_climbMove, ClimbNormal).normalized
                    : DishBodyUp();
                Quaternion climbRot = Quaternion.LookRotation(-ClimbNormal, climbUp);
                facingRoot.rotation = climbRot;
                // This branch sets a world position rather than a local offset. The root sits 0.36
                // off the contact along the normal, shifted back along the body's up by 0.52 of
                // capsule height, e.g. 1.04 for a height of 2.
                facingRoot.position = ClimbContactPoint + ClimbNormal * 0.36f
                                      - climbRot * Vector3.up * (_capsule.height * 0.52f);
                return;
            }

            if (Seated && Lying)
            {
                // Copying the seat yaw keeps _facingYaw correct for whichever branch runs after
                // lying ends.
                _facingYaw = _seatYaw;
                facingRoot.rotation = _lieRot;
                facingRoot.localPosition = _lieOffset;
                return;
            }

            if (Seated)
            {
                // The lerp factor grows linearly with dt and is capped at 1, so a long frame snaps
                // straight to the seat yaw.
                _facingYaw = Mathf.LerpAngle(_facingYaw, _seatYaw, Mathf.Min(1f, dt * FlightAimSnap));
                facingRoot.rotation = Quaternion.Euler(0f, _facingYaw, 0f);
                return;
            }

            if (Vaulting && !_vaultWindow)
            {
                // Only the horizontal start-to-land vector sets the heading; when it is near zero
                // length, the previous yaw is kept. Atan2(x, z) measures from +Z toward +X, so (1,
                // 0, 0) gives 90°.
                Vector3 vaultDir = _vaultLand - _vaultStart;
                vaultDir.y = 0f;
                if (vaultDir.sqrMagnitude > 0.0001f)
                    _facingYaw = Mathf.Atan2(vaultDir.x, vaultDir.z) * Mathf.Rad2Deg;

                // Pitch and roll sit on the right, so they act in the body's own yawed frame.
                Quaternion vaultRot = Quaternion.Euler(0f, _facingYaw, 0f)
                                      * Quaternion.Euler(ArcPitchDegrees, 0f, ArcRollDegrees);
                // Only ArcKind.Vault gets the hip-pivot offset; other arc kinds rotate about the
                // root.
                Vector3 vaultOffset = _arcKind == ArcKind.Vault ? HipPivotOffset(vaultRot, ArcCoM) : Vector3.zero;
                facingRoot.rotation = vaultRot;
                facingRoot.localPosition = vaultOffset;
                LeaveTilt(vaultRot, vaultOffset, 0.22f);
                return;
            }

            if (Rolling)
            {
                // S01 of the roll progress times 360 gives one full pitch turn over RollTime. The
                // sine term is 0 at both ends and 1 at the midpoint, so the pivot distance shrinks
                // by the whole CourseExtraReach at mid-roll.
                _facingYaw = Mathf.Atan2(_rollDir.x, _rollDir.z) * Mathf.Rad2Deg;
                float rollT = Mathf.Clamp01(_rollT / RollTime);
                Quaternion rollRot = Quaternion.Euler(0f, _facingYaw, 0f) * Quaternion.Euler(S01(rollT) * 360f, 0f, 0f);
                Vector3 rollOffset = HipPivotOffset(rollRot, ArcCoM - Mathf.Sin(rollT * Mathf.PI) * CourseExtraReach);
                facingRoot.rotation = rollRot;
                facingRoot.localPosition = rollOffset;
                LeaveTilt(rollRot, rollOffset, 0.22f);
                return;
            }

            if (BarHanging)
            {
                _facingYaw = Mathf.Atan2(_barSwingDir.x, _barSwingDir.z) * Mathf.Rad2Deg;
                // The up vector leans away from the swing direction by _barTheta: 0 gives straight
                // up, π/2 gives -_barSwingDir.
                Vector3 hangUp = Vector3.up * Mathf.Cos(_barTheta) - _barSwingDir * Mathf.Sin(_barTheta);
                Quaternion yawRot = Quaternion.Euler(0f, _facingYaw, 0f);
                Quaternion barRot = Quaternion.FromToRotation(Vector3.up, hangUp) * yawRot;
                // The swung pose is blended in from plain yaw as _barTime grows relative to
                // CourseCoyote, so catching the bar does not pop the body to its swing angle.
                barRot = Quaternion.Slerp(yawRot, barRot, S01(_barTime / CourseCoyote));
                facingRoot.rotation = barRot;
                facingRoot.localPosition = Vector3.zero;
                LeaveTilt(barRot, Vector3.zero, 0.22f);
                return;
            }

            if (FreeWallRunning)
            {
                _facingYaw = Mathf.Atan2(_fwrAlong.x, _fwrAlong.z) * Mathf.Rad2Deg;
                // The lean turns about the along-wall axis in world space, after the yaw. Its sign
                // comes from _fwrSide, and it ramps in over time like the bar swing.
                Quaternion runRot = Quaternion.AngleAxis(_fwrSide * freeWallRunLeanDegrees * S01(_fwrTime / CourseCoyote), _fwrAlong)
                                    * Quaternion.Euler(0f, _facingYaw, 0f);
                Vector3 runOffset = HipPivotOffset(runRot, ArcCoM);
                facingRoot.rotation = runRot;
                facingRoot.localPosition = runOffset;
                LeaveTilt(runRot, runOffset, 0.22f);
                return;
            }

            if (WallRunOwnsVelocity)
            {
                // This branch never writes facingRoot, so the transform keeps its last pose.
                // Moving fast enough, the yaw follows horizontal velocity; otherwise it follows
                // the slide's flattened wall axis when one exists.
                Vector3 flat = _rb.linearVelocity;
                flat.y = 0f;
                if (flat.sqrMagnitude > StairExitFor)
                {
                    _facingYaw = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
                    return;
                }
                if (_slide != null && _slide.WallAxis.sqrMagnitude > 0.0001f)
                {
                    Vector3 wallAxis = _slide.WallAxis;
                    wallAxis.y = 0f;
                    if (wallAxis.sqrMagnitude > 0.0001f)
                        _facingYaw = Mathf.Atan2(wallAxis.x, wallAxis.z) * Mathf.Rad2Deg;
                }
                return;
            }

            if (_flightPoseBlend > 0.001f)
            {
                if (Flying)
                {
                    // While Flying, the yaw is _flightYawDeg, pulled toward the horizontal path
                    // only above a horizontal speed of 2. flightFacingFollowsPath is the lerp
                    // fraction, so 0.5 lands halfway. During a blend-out after flight, the yaw is
                    // held and localPosition is left untouched.
                    float flightYaw = _flightYawDeg;
                    Vector3 velocity = _rb != null ? _rb.linearVelocity : Vector3.zero;
                    Vector3 path = new Vector3(velocity.x, 0f, velocity.z);
                    if (flightFacingFollowsPath > 0.001f && path.sqrMagnitude > 4f)
                    {
                        float pathYaw = Mathf.Atan2(path.x, path.z) * Mathf.Rad2Deg;
                        flightYaw = Mathf.LerpAngle(flightYaw, pathYaw, flightFacingFollowsPath);
                    }
                    _facingYaw = flightYaw;
                }
                facingRoot.rotation = Quaternion.Euler(0f, _facingYaw, 0f);
                return;
            }

            if (SwingCover.FacingOverride(out float coverYaw))
            {
                _facingYaw = coverYaw;
                facingRoot.rotation = Quaternion.Euler(0f, _facingYaw, 0f);
                facingRoot.localPosition = Vector3.zero;
                return;
            }

            // Each branch below either leaves a direction in faceDir for the shared turn step, or
            // sets _facingYaw itself and marks yawHandled.
            Vector3 faceDir = Vector3.zero;
            bool yawHandled = false;
            if (_gunner == null) _gunner = GetComponent<SwingGunner>();

            if (WebWallRunning)
            {
                faceDir = -WebRunNormal;
            }
            else if (Climbing || WallHopping)
            {
                faceDir = -ClimbNormal;
            }
            else if (WishDirection.sqrMagnitude <= StepEaseTime && Grounded && SwingCarry.ThrowFacing(out float throwYaw))
            {
                // Inside the OnFootBreakSpeed dead zone nothing turns; beyond it only the excess
                // is eased in. With a 50° delta and a 30° threshold, 20° is approached at rate 8.
                float delta = Mathf.DeltaAngle(_facingYaw, throwYaw);
                float excess = Mathf.Abs(delta) - OnFootBreakSpeed;
                if (excess > 0f)
                    _facingYaw += Mathf.Sign(delta) * excess * (1f - Mathf.Exp(-8f * dt));
                yawHandled = true;
            }
            else if (SwingLaserEyes.Facing(out float eyesYaw))
            {
                // 1 - exp(-k·dt) keeps the easing frame-rate independent; at k = 30.8 and dt =
                // 1/60, about 40% of the gap closes per frame.
                _facingYaw = Mathf.LerpAngle(_facingYaw, eyesYaw, 1f - Mathf.Exp(-30.8f * dt));
                yawHandled = true;
            }
            else if (_gunner != null && _gunner.AimBlend > 0.05f && SwingAbilityWheel.GunnerEnabled)
            {
                // If the flattened forward is near zero (looking straight up or down), yawHandled
                // stays false and faceDir is zero, so the yaw holds.
                Vector3 aimFwd = movementCamera ? movementCamera.transform.forward : facingRoot.forward;
                aimFwd.y = 0f;
                if (aimFwd.sqrMagnitude > 0.0001f)
                {
                    float aimYaw = Mathf.Atan2(aimFwd.x, aimFwd.z) * Mathf.Rad2Deg;
                    _facingYaw = Mathf.LerpAngle(_facingYaw, aimYaw, 1f - Mathf.Exp(-30.8f * dt));
                    yawHandled = true;
                }
            }
            else if (_combat != null && _combat.FightStance > 0.05f && Grounded)
            {
                Vector3 camFwd = movementCamera ? movementCamera.transform.forward : facingRoot.forward;
                camFwd.y = 0f;
                if (camFwd.sqrMagnitude > 0.0001f)
                {
                    // Bladed stance: turn the body off the camera line toward the lead side.
                    float stanceRad = _combat.Active && _combat.ComboKind == default ? -0.156f : -0.52f;
                    float stanceYaw = Mathf.Atan2(camFwd.x, camFwd.z) * Mathf.Rad2Deg
                                      + stanceRad * Mathf.Rad2Deg * _combat.FightStance * (_combat.Southpaw ? 1f : -1f);
                    _facingYaw = Mathf.LerpAngle(_facingYaw, stanceYaw, 1f - Mathf.Exp(-30.8f * dt));
                    yawHandled = true;
                }
            }
            else if (WishDirection.sqrMagnitude > StepEaseTime)
            {
                faceDir = WishDirection;
            }
            else
            {
                // With no input, the body follows horizontal velocity only above a speed of 1.
                Vector3 flatVel = new Vector3(_rb.linearVelocity.x, 0f, _rb.linearVelocity.z);
                if (flatVel.sqrMagnitude > 1f) faceDir = flatVel.normalized;
            }

            if (!yawHandled && faceDir.sqrMagnitude > 0.01f)
            {
                float targetYaw = Mathf.Atan2(faceDir.x, faceDir.z) * Mathf.Rad2Deg;
                bool snap = Climbing || WallHopping || WebWallRunning;
                // Wall states snap straight to the wall-facing yaw; otherwise rate 22 closes about
                // 31% of the gap per 1/60 s frame.
                _facingYaw = snap ? targetYaw : Mathf.LerpAngle(_facingYaw, targetYaw, 1f - Mathf.Exp(-22f * dt));
            }

            // Fetched here, so the stance branch above can only see _combat from the next call on.
            if (_combat == null) _combat = GetComponent<SwingCombat>();
            // The combat override wins over every yaw chosen above on this path.
            if (_combat != null && _combat.FacingOverride)
                _facingYaw = _combat.FacingOverrideYaw;

            // First-person neck: past the limit, the body turns to take up the difference.
            if (firstPersonNeckLimit && _gunnerForNeck == null) _gunnerForNeck = GetComponent<SwingGunner>();
            bool onWall = Climbing || WallHopping || WebWallRunning;
            if (firstPersonNeckLimit && _gunnerForNeck != null
                && (_gunnerForNeck.FirstPersonActive || SwingCameraRig.PlainFirstPerson)
                && !Flying && !onWall
                && (_combat == null || !_combat.FacingOverride)
                && _gunnerForNeck.aimCamera != null)
            {
                float lookYaw = _gunnerForNeck.aimCamera.transform.eulerAngles.y;
                float delta = Mathf.DeltaAngle(_facingYaw, lookYaw);
                // The head may twist up to the smaller of neckYawLimitDegrees and
                // FirstPersonShoulderLock; beyond that, the body eases toward the yaw that brings
                // the twist back to the limit. With a 60° limit and a 90° look offset, the target
                // is 30° further round.
                float excess = Mathf.Abs(delta) - Mathf.Min(neckYawLimitDegrees, FirstPersonShoulderLock);
                if (excess > 0f)
                {
                    float bodyYaw = _facingYaw + Mathf.Sign(delta) * excess;
                    _facingYaw = Mathf.LerpAngle(_facingYaw, bodyYaw,
                        1f - Mathf.Exp(-Mathf.Max(neckFollowRate, BoostMax) * dt));
                }
            }

            // This product is used as radians, converted at the next line. The roll leans opposite
            // _wallRunSide and fades out as _wallRunUpAmt reaches 1.
            float wallRoll = -_wallRunSide * _wallRunAmt * PendulumMinOmega * (1f - _wallRunUpAmt);
            Quaternion rot = Quaternion.Euler(0f, _facingYaw, wallRoll * Mathf.Rad2Deg);
            Vector3 offset = Vector3.zero;
            if (_tiltCarryBlend > 0f)
            {
                // The carried tilt fades linearly over _tiltCarryTime: rotation slerps from the
                // carried pose toward the plain one, and the offset shrinks to zero once the blend
                // reaches 0.
                _tiltCarryBlend = Mathf.Max(0f, _tiltCarryBlend - dt / _tiltCarryTime);
                float carry = S01(_tiltCarryBlend);
                rot = Quaternion.Slerp(rot, _tiltCarry * rot, carry);
                offset = _pivotCarry * carry;
            }
            facingRoot.rotation = rot;
            facingRoot.localPosition = offset;
        }
    }
}
