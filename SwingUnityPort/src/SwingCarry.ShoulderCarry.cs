/*
 * Poses a third-person or first-person rig while it carries someone on the shoulder and while it
 * winds up and throws, and handles picking people up and putting them down. PoseArms eases three
 * weights toward targets and twists the spine and head. It then drives both arms through ReachArm
 * and Arm, a two-bone solver, and places any off-hand gun. Take builds a Ride, which RideUpdate
 * checks each frame through RideValid and WhyDown. SetDown and Off end a ride, and Off records who
 * was let go, why and when. A different kind of handling is used for each kind of carried person
 * (civilian, roster opponent, actor, animal).
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    // Carrying another person on the shoulder: the arm pose, picking up, setting down and letting go.
    public sealed partial class SwingCarry : MonoBehaviour
    {
        /// <summary>
        /// Eases hold, ready and coil in place (the caller keeps them between frames) and writes
        /// coil to _coilNow. hold rises at 5 per second while a ride exists, and ready and coil
        /// rise at 6 per second. Every weight is shaped by smoothstep, x²(3−2x), before it is used,
        /// so 0.25 becomes about 0.156 and 0.5 stays 0.5.
        /// </summary>
        internal void PoseArms(float dt, ref float hold, ref float ready, ref float coil)
        {
            if (_rig == null || !_rig.RigBuilt) return;
            hold = Mathf.MoveTowards(hold, _ride != null ? 1f : 0f, dt * 5f);
            bool wantReady = _grenade != null || _thingUp;
            bool thrown = _poseT >= 0f;
            ready = Mathf.MoveTowards(ready, wantReady ? 1f : 0f, dt * 6f);
            // && binds tighter than ||, so a throw that is still before release coils the arm even
            // when nothing is readied.
            bool wantCoil = wantReady && (_aiming || _cookT >= 0f) || (thrown && !_released);
            // Coil falls at 4 per second and rises at 6, so it settles more slowly than it winds
            // up.
            coil = Mathf.MoveTowards(coil, wantCoil ? 1f : 0f, dt * (wantCoil ? 6f : 4f));
            _coilNow = coil;
            // Clearing the Turned flags here stops Turn from treating a later frame's pose as its
            // own output and reusing a stale base rotation.
            if (hold <= 0.001f && ready <= 0.001f && coil <= 0.001f && !thrown)
            {
                _tLumbar.on = _tChest.on = _tHead.on = false;
                return;
            }

            Transform chest = _rig.BoneUpperBody;
            Transform shoulderR = _rig.BoneShoulderR;
            Transform shoulderL = _rig.BoneShoulderL;
            if (chest == null || shoulderR == null || shoulderL == null) return;
            // If the rig's right shoulder lies on the chest's left, the sides are swapped, so "D"
            // is the throwing arm and "O" the other arm whatever the rig's naming.
            bool dominantRight = Vector3.Dot(shoulderR.position - shoulderL.position, chest.right) >= 0f;
            Transform shoulderD = dominantRight ? _rig.BoneShoulderR : _rig.BoneShoulderL;
            Transform elbowD = dominantRight ? _rig.BoneElbowR : _rig.BoneElbowL;
            Transform wristD = dominantRight ? _rig.BoneWristR : _rig.BoneWristL;
            Transform shoulderO = dominantRight ? _rig.BoneShoulderL : _rig.BoneShoulderR;
            Transform elbowO = dominantRight ? _rig.BoneElbowL : _rig.BoneElbowR;
            Transform wristO = dominantRight ? _rig.BoneWristL : _rig.BoneWristR;

            if (hold > 0.001f)
            {
                Vector3 hr = chest.right, hup = chest.up, hfwd = chest.forward;
                // Hold pose for the carrying arm, with fixed directions in the chest's frame so
                // the arm follows the torso.
                float s = hold * hold * (3f - 2f * hold);
                Vector3 handUp = (hfwd * 0.55f - hup * 0.8f + hr * 0.08f).normalized;
                Vector3 handFore = (hup * 0.8f + hfwd * 0.3f - hr * 0.5f).normalized;
                Arm(shoulderD, elbowD, wristD, handUp, handFore, s);
            }
            // With only the carrying pose active, spine and head twists are switched off and left
            // untouched.
            if (ready <= 0.001f && coil <= 0.001f && !thrown)
            {
                _tLumbar.on = _tChest.on = _tHead.on = false;
                return;
            }

            float yaw = AimYaw();
            // Yaw 0 gives +Z and 90 gives +X. right = (z, 0, −x) is the horizontal vector 90°
            // clockwise, so forward (0,0,1) gives right (1,0,0).
            Vector3 fwd = new Vector3(Mathf.Sin(yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(yaw * Mathf.Deg2Rad));
            Vector3 right = new Vector3(fwd.z, 0f, -fwd.x);
            Vector3 up = Vector3.up;

            float s2 = coil * coil * (3f - 2f * coil);
            float t = thrown ? _poseT : -1f;
            bool charging = _cookT >= 0f;
            float airMul = _motor != null && !_motor.Grounded ? 0.5f : 1f;
            bool fp = FirstPersonNow();
            // Example: _poseEnd 0.6 gives fade 0.4 and fadeLen 0.2, and _poseEnd 0.3 gives fade
            // 0.16 and fadeLen 0.14. The 0.05 floor keeps SmoothFade from dividing by zero or a
            // negative.
            float fade = Mathf.Min(0.4f, _poseEnd - 0.14f);
            float fadeLen = Mathf.Max(0.05f, _poseEnd - fade);
            float limpFrom = fp ? AirLimpFrom : 73f;

            float yaw2, pitch2, roll2, lead;
            if (t >= 0f)
            {
                // The first keys are the idle-branch formulas evaluated at coil = _coilAt0, so the
                // throw curve begins where the wind-up pose stood.
                float endS = _coilAt0 * _coilAt0 * (3f - 2f * _coilAt0);
                yaw2 = Keys(t, limpFrom * endS, fp ? -8f : -22f, fp ? -12f : -44f, 0f);
                lead = 1f - SmoothFade(t, fade, fadeLen);
                roll2 = Keys(t, -7f * endS, 8f, 20f, 0f);
                pitch2 = Keys(t, -6f * endS, 12f, 6f, 0f);
            }
            else
            {
                yaw2 = (limpFrom + (charging && !fp ? 5f : 0f)) * s2;
                lead = s2;
                roll2 = -7f * s2;
                pitch2 = -6f * s2;
            }
            float rollScale = airMul * (fp ? 0.33f : 1f);
            if (fp) pitch2 *= 0.33f;
            // The twist is measured from the body's facing to the aim plus yaw2 and is capped at
            // ±120°. Lumbar gets 35% and chest 65% of it, so together they carry the whole angle.
            float yaw3 = Mathf.Clamp(Mathf.DeltaAngle(_motor != null ? _motor.FacingYaw : yaw, yaw + yaw2),
                -120f, 120f) * lead;
            roll2 *= rollScale;

            Turn(_rig.BoneLumbar, ref _tLumbar, Quaternion.AngleAxis(yaw3 * 0.35f, up) * Quaternion.AngleAxis(roll2, right));
            Turn(chest, ref _tChest, Quaternion.AngleAxis(yaw3 * 0.65f, up) * Quaternion.AngleAxis(pitch2, fwd));

            Transform head = _rig.BoneHead;
            if (head != null)
            {
                float headFade = Mathf.Min(0.36f, _poseEnd - 0.14f);
                // Before a throw the head follows the coil weight. During a throw it fades
                // linearly from headFade to _poseEnd, so with _poseEnd 0.6 it is half faded at t =
                // 0.48.
                float liveL = t < 0f ? s2 : 1f - Mathf.Clamp01((t - headFade) / Mathf.Max(0.05f, _poseEnd - headFade));
                Quaternion hl = head.localRotation;
                // When the head still holds exactly what Turn wrote last frame, its pre-twist
                // rotation is used, so the look angle is measured from the animated pose and not
                // from the previous twist. The absolute dot treats q and −q as the same rotation.
                bool clean = _tHead.on && Mathf.Abs(Quaternion.Dot(hl, _tHead.set)) > 1f - 1e-6f;
                Vector3 hw = (head.parent != null ? head.parent.rotation : Quaternion.identity)
                    * (clean ? _tHead.from : hl) * Vector3.forward;
                hw.y = 0f;
                // The head turns 90% of the flattened angle to the aim direction, capped at ±80°.
                // It counters 60% of the chest pitch and 50% of the lumbar roll.
                float look = hw.sqrMagnitude > 1e-4f ? Mathf.Clamp(Vector3.SignedAngle(hw, fwd, up), -80f, 80f) : 0f;
                float hYaw = look * 0.9f * liveL;
                float hPitch = -pitch2 * 0.6f;
                float hRoll = -roll2 * 0.5f;
                Turn(head, ref _tHead, Quaternion.AngleAxis(hYaw, up) * Quaternion.AngleAxis(hPitch, fwd)
                    * Quaternion.AngleAxis(hRoll, right));
            }

            // Target points (T) and pole directions (F) for each phase of the throwing arm. The
            // chest-based ones follow the torso, and the others follow the aim frame.
            Vector3 ai = shoulderD.position;
            Vector3 chestRight = chest.right, chestUp = chest.up, chestFwd = chest.forward;
            Vector3 idleT = ai - chestUp * 0.4f + chestFwd * 0.3f - chestRight * 0.04f;
            Vector3 idleF = -chestFwd * 0.4f + chestRight * 0.6f - chestUp * 0.3f;
            Vector3 trigT = ai + chestRight * 0.4f + chestUp * 0.33f - chestFwd * (charging ? 0.1f : 0.06f);
            Vector3 trigF = chestRight - chestUp * 0.35f - chestFwd * 0.15f;
            Vector3 relT = ReleasePoint(yaw);
            Vector3 relF = right * 0.7f - up * 0.7f;
            Vector3 holdT = ai + fwd * 0.35f - up * 0.5f - right * 0.4f;
            Vector3 holdF = right * 0.6f + fwd * 0.3f + up * 0.1f;
            Vector3 poiseT = ai + up * 0.55f - fwd * 0.02f + right * 0.18f;
            // In first person the targets move to the camera frame so the arm stays in view. The
            // poise point lies halfway between the trigger and release points.
            Transform cam = fp && Camera.main != null ? Camera.main.transform : null;
            if (cam != null)
            {
                Vector3 cp = cam.position;
                Vector3 cr = cam.right, cu = cam.up, cf = cam.forward;
                idleT = cp + cr * 0.2f - cu * 0.4f + cf * 0.3f;
                idleF = right * 0.5f - up * 0.8f - fwd * 0.2f;
                trigT = cp + cr * 0.18f - cu * 0.14f + cf * 0.3f;
                trigF = right * 0.7f - up * 0.7f;
                holdT = cp + cf * 0.4f - cu * 0.6f - cr * 0.02f;
                holdF = right * 0.6f - up * 0.4f;
                relF = right * 0.6f - up * 0.8f;
                poiseT = Vector3.Lerp(trigT, relT, 0.5f) + cu * 0.06f;
            }

            Vector3 showT, showF;
            float showW;
            // Before a throw the hand moves from idle to the trigger point by coil. It is shown at
            // the larger of readiness and coil, so a readied item shows even without coiling.
            if (t < 0f)
            {
                showT = Vector3.Lerp(idleT, trigT, s2);
                showF = Vector3.Slerp(idleF.normalized, trigF.normalized, s2);
                float ariseS = ready * ready * (3f - 2f * ready);
                showW = Mathf.Max(ariseS, s2);
            }
            else if (t < ThrowRelease)
            {
                float endS = _coilAt0 * _coilAt0 * (3f - 2f * _coilAt0);
                Vector3 releaseStart = Vector3.Lerp(idleT, trigT, endS);
                // The exponent 1.6 makes the start slow: halfway through the wind-up time p is
                // about 0.33. The hand arcs along a Bézier bent toward the poise point, not
                // through it.
                float p = Mathf.Pow(t / ThrowRelease, 1.6f);
                showT = Bez(releaseStart, poiseT, relT, p);
                showF = Vector3.Slerp(trigF.normalized, relF.normalized, p);
                showW = 1f;
            }
            else if (t < 0.32f)
            {
                float p = (t - ThrowRelease) / (0.32f - ThrowRelease);
                // Ease-out for the follow-through: p 0.5 gives h 0.75.
                float h = 1f - (1f - p) * (1f - p);
                Vector3 follow = cam != null
                    ? Vector3.Lerp(relT, holdT, 0.5f) + cam.forward * 0.12f
                    : ai + fwd * 0.65f - right * 0.05f;
                showT = Bez(relT, follow, holdT, h);
                showF = Vector3.Slerp(relF.normalized, holdF.normalized, h);
                showW = 1f;
            }
            else
            {
                showT = holdT;
                showF = holdF;
                float fp2 = Mathf.Clamp01((t - fade) / fadeLen);
                showW = 1f - fp2 * fp2 * (3f - 2f * fp2);
                // While an item is still readied, the fading hold pose slides back toward idle,
                // and the weight never drops below ready.
                if (wantReady)
                {
                    showT = Vector3.Lerp(showT, idleT, 1f - showW);
                    showW = Mathf.Max(showW, ready);
                }
            }

            if (showW > 0.001f)
                ReachArm(shoulderD, elbowD, wristD, showT, showF, showW);

            // A sniper in the off hand goes on the back. Any other off-hand gun floats in the off
            // hand, which then keeps its own low pose instead of the poise and grab motion.
            SwingGunProp og = GunInOffHand && _gunner != null ? _gunner.OffHandGun : null;
            bool ogSniper = og != null && _gunner.Current == SwingGunner.Weapon.Sniper;
            bool ogFloat = og != null && !ogSniper;
            Vector3 op = shoulderO.position;
            Vector3 oPoiseT = op + fwd * 0.52f - up * 0.06f - right * 0.1f;
            Vector3 oPoiseF = -right * 0.6f - up * 0.7f;
            Vector3 oIdle = op + chestFwd * 0.2f - chestUp * 0.24f + chestRight * 0.14f;
            Vector3 oAim = -chestRight * 0.7f - chestUp * 0.4f;
            Vector3 oHold = op - up * 0.45f + fwd * 0.06f - right * 0.06f;
            Vector3 oHoldF = -right * 0.5f - fwd * 0.3f;
            if (ogFloat)
            {
                showT = op - chestUp * 0.46f + chestFwd * 0.2f - chestRight * 0.06f;
                showF = -chestRight * 0.6f - chestFwd * 0.4f;
                float sA = ready * ready * (3f - 2f * ready);
                showW = t < 0f ? Mathf.Max(sA, s2) : 1f - SmoothFade(t, fade, fadeLen);
            }
            else if (t < 0f)
            {
                showT = oPoiseT;
                showF = oPoiseF;
                showW = s2;
            }
            else
            {
                float endS = _coilAt0 * _coilAt0 * (3f - 2f * _coilAt0);
                float grabFrom = 0.17f;
                // The off hand swings from poise to idle during the first 0.17 s, then to the hold
                // point by 0.34 s, then fades out. Its weight starts at the coil's end value so
                // the jump from the pre-throw pose is smooth.
                if (t < grabFrom)
                {
                    float p = t / grabFrom;
                    p = p * p * (3f - 2f * p);
                    showT = Vector3.Lerp(oPoiseT, oIdle, p);
                    showF = Vector3.Slerp(oPoiseF.normalized, oAim.normalized, p);
                    showW = Mathf.Lerp(endS, 1f, p);
                }
                else if (t < 0.34f)
                {
                    float p = (t - grabFrom) / (0.34f - grabFrom);
                    p = p * p * (3f - 2f * p);
                    showT = Vector3.Lerp(oIdle, oHold, p);
                    showF = Vector3.Slerp(oAim.normalized, oHoldF.normalized, p);
                    showW = 1f;
                }
                else
                {
                    showT = oHold;
                    showF = oHoldF;
                    showW = 1f - SmoothFade(t, fade, fadeLen);
                }
            }
            if (showW > 0.001f)
                ReachArm(shoulderO, elbowO, wristO, showT, showF, showW);

            // Placement runs after both arms are posed because PlaceGunOffHand reads the posed
            // off-hand wrist.
            PlaceHeld();

            if (og != null)
                PlaceGunOffHand(og, ogSniper, wristO, chest);
        }

        /// <summary>
        /// Smoothstep of a clamped ramp. With from 0.4 and len 0.2, t 0.5 gives 0.5, any t ≤ 0.4
        /// gives 0 and any t ≥ 0.6 gives 1. len must be above zero.
        /// </summary>
        static float SmoothFade(float t, float from, float len)
        {
            float p = Mathf.Clamp01((t - from) / len);
            return p * p * (3f - 2f * p);
        }

        // a gun in the left hand, in whichever left-hand set the pose is set
        void PlaceGunOffHand(SwingGunProp g, bool onBack, Transform wristL, Transform ub)
        {
            if (g == null || !g.root || ub == null) return;
            Vector3 fwdU = ub.forward, rightU = ub.right, upU = ub.up;

            if (onBack)
            {
                Transform pivot = _rig != null ? _rig.BoneRoot : null;
                if (pivot != null && _gunner != null)
                {
                    Vector3 bo = _gunner.sniperBackOffset;
                    Vector3 br = _gunner.sniperBackRotation;
                    // Mirrors the gunner's back offset and rotation to the other side: X of the
                    // offset is negated, the Y and Z Euler angles are negated, and the offset sits
                    // 0.07 further back.
                    g.root.SetPositionAndRotation(
                        pivot.TransformPoint(new Vector3(-bo.x, bo.y, bo.z - 0.07f)),
                        pivot.rotation * Quaternion.Euler(br.x, -br.y, -br.z));
                    return;
                }
                // Without a root bone the gun is first rotated, and then the midpoint of its grips
                // is measured. That order matters because the grips' world positions move with the
                // rotation.
                Vector3 bf = (upU * 0.85f - rightU * 0.5f).normalized;
                g.root.rotation = Quaternion.LookRotation(bf, -fwdU);
                Vector3 heldC = (g.RearGripWorld + g.ForeGripWorld) * 0.5f;
                g.root.position += ub.position
                    - fwdU * 0.17f + upU * 0.08f - heldC;
                return;
            }
            if (wristL == null) return;
            Vector3 aimDir = (fwdU * 0.5f - upU * 0.84f - rightU * 0.12f).normalized;
            Vector3 headProj = Vector3.ProjectOnPlane(fwdU, aimDir);
            // If the chest's forward is nearly parallel to the aim direction, its projection
            // vanishes, so the chest's left is used as the up hint.
            if (headProj.sqrMagnitude < 1e-4f) headProj = Vector3.ProjectOnPlane(-rightU, aimDir);
            Quaternion rot = Quaternion.LookRotation(aimDir, headProj.normalized);
            g.root.rotation = rot;
            // The shift puts the rear grip on the wrist without changing the root-to-grip offset
            // set by the rotation above.
            g.root.position += wristL.position - g.RearGripWorld;
        }

        /// <summary>
        /// Quadratic Bézier: t 0 gives a and t 1 gives b. m only pulls the curve, so t 0.5 gives
        /// 0.25a + 0.5m + 0.25b.
        /// </summary>
        static Vector3 Bez(Vector3 a, Vector3 m, Vector3 b, float t)
        {
            float u = 1f - t;
            return a * (u * u) + m * (2f * u * t) + b * (t * t);
        }

        /// <summary>
        /// Applies a world-space rotation to a bone on top of its base local rotation, and records
        /// the base (from) and the result (set). If the bone still holds set, nothing has rewritten
        /// it since, so from is reused instead of stacking a second twist.
        /// </summary>
        static void Turn(Transform bone, ref Turned tw, Quaternion world)
        {
            if (bone == null) { tw.on = false; return; }
            Quaternion cur = bone.localRotation;
            Quaternion baseL = tw.on && Mathf.Abs(Quaternion.Dot(cur, tw.set)) > 1f - 1e-6f ? tw.from : cur;
            Quaternion par = bone.parent != null ? bone.parent.rotation : Quaternion.identity;
            // Conjugating by the parent's rotation turns the world rotation into parent space
            // before it is applied to the base.
            bone.localRotation = Quaternion.Inverse(par) * world * par * baseL;
            tw.from = baseL;
            tw.set = bone.localRotation;
            tw.on = true;
        }

        /// <summary>
        /// Two-bone solver that uses the current bone lengths. It computes elbow and wrist points,
        /// bends toward the pole, and hands the directions to Arm with weight w.
        /// </summary>
        static void ReachArm(Transform shoulder, Transform elbow, Transform wrist,
                             Vector3 target, Vector3 pole, float w)
        {
            if (shoulder == null || elbow == null || wrist == null || w <= 1e-3f) return;
            Vector3 sh = shoulder.position;
            float c1 = (elbow.position - sh).magnitude;
            float c2 = (wrist.position - elbow.position).magnitude;
            if (c1 < 1e-4f || c2 < 1e-4f) return;
            Vector3 toT = target - sh;
            // Clamping keeps the triangle solvable and stops the arm from ever locking straight. A
            // target out of reach leaves the wrist short along the same line.
            float dist = Mathf.Clamp(toT.magnitude, Mathf.Abs(c1 - c2) + 0.01f, c1 + c2 - 0.003f);
            Vector3 axis = toT.sqrMagnitude > 1e-8f ? toT.normalized : Vector3.down;
            // Law of cosines for the shoulder angle. Example: c1 0.3, c2 0.25 and dist 0.4 give
            // cos 0.781 and sin 0.624, so the elbow lies 0.234 along the axis and 0.187 toward the
            // pole.
            float alongA = Mathf.Clamp((c1 * c1 + dist * dist - c2 * c2) / (2f * c1 * dist), -1f, 1f);
            float sinH = Mathf.Sqrt(Mathf.Max(0f, 1f - alongA * alongA));
            // The pole is flattened onto the plane at right angles to the reach axis. If it lies
            // along the axis, down is tried next and then forward.
            Vector3 pv = Vector3.ProjectOnPlane(pole, axis);
            if (pv.sqrMagnitude < 1e-6f) pv = Vector3.ProjectOnPlane(Vector3.down, axis);
            if (pv.sqrMagnitude < 1e-6f) pv = Vector3.ProjectOnPlane(Vector3.forward, axis);
            pv.Normalize();
            Vector3 elbowT = sh + axis * (alongA * c1) + pv * (sinH * c1);
            Vector3 wristT = sh + axis * dist;
            Arm(shoulder, elbow, wrist, (elbowT - sh).normalized, (wristT - elbowT).normalized, w);
        }

        /// <summary>
        /// Rotates the upper arm toward upper and then the forearm toward fore, each blended by w.
        /// </summary>
        static void Arm(Transform shoulder, Transform elbow, Transform wrist,
                        Vector3 upper, Vector3 fore, float w)
        {
            if (shoulder == null || elbow == null || wrist == null) return;
            Vector3 curU = elbow.position - shoulder.position;
            if (curU.sqrMagnitude > 1e-8f)
                shoulder.rotation = Quaternion.Slerp(shoulder.rotation,
                    Quaternion.FromToRotation(curU, upper) * shoulder.rotation, w);
            // The forearm is measured only after the shoulder has turned, because that rotation
            // moved the elbow and wrist.
            Vector3 curF = wrist.position - elbow.position;
            if (curF.sqrMagnitude > 1e-8f)
                elbow.rotation = Quaternion.Slerp(elbow.rotation,
                    Quaternion.FromToRotation(curF, fore) * elbow.rotation, w);
        }

        /// <summary>
        /// Adopts the first actor found that is already carried by this rig, and takes nothing
        /// while a ride is active. The ride is marked as a job, and the actor is remembered in
        /// _jobActors so a later Take also marks it as a job.
        /// </summary>
        void JobCarry()
        {
            if (_ride != null) return;
            for (int i = 0; i < SwingActor.All.Count; i++)
            {
                SwingActor a = SwingActor.All[i];
                if (a == null || !a.Carried || a.CarriedBy != _rig) continue;
                RestoreAll();
                _ride = new Ride { who = Person.Of(a), job = true };
                ScopeOff();
                AirStart(_ride);
                _jobActors.Add(a);
                Debug.Log("[SWING] carry · " + a.name + " is on his shoulder (the job's): LT aims, RT throws");
                return;
            }
        }

        /// <summary>
        /// Picks up a person or body and makes it the current ride. It returns false when no kind
        /// matches or that kind's setup fails.
        /// </summary>
        bool Take(Person who, float lift)
        {
            if (who == null || _rig == null) return false;
            float twist = UnityEngine.Random.value * 10f;
            if (who.civ != null)
            {
                SwingBystanders.Civ c = who.civ;
                bool stood = c.state == "stand";
                SwingRigRagdoll rag = SwingBystanders.EnsureRagdoll(c, stood);
                if (rag == null) return false;
                SwingCombatWeb.ClearTarget(c);
                c.state = "ragdoll";
                c.carried = true;
                c.moveSpeed = 0f;
                c.hitCd = 0.24f;
                c.routePanic = true;
                c.panicT = Mathf.Max(c.panicT, 6f);
                if (!c.isDead) c.downT = Mathf.Max(c.downT, 2f);
                // The last argument is 0 for the dead or sedated and 1 otherwise.
                rag.Brain.Hold(rag, KMap, twist, c.isDead || SwingSedation.Asleep(c) ? 0f : 1f);
                SwingBystanders.TriggerAlert(c.pos.x, c.pos.z, 1.7f, 0.5f);
                if (stood && !c.isDead && c.side == SwingBystanders.Side.Officer)
                    SwingBystanders.ByHim(c, false, 0f, "officer grabbed", c.rag.N[1].pos / U);
            }
            else if (who.opp != null)
            {
                SwingOpponent o = who.opp;
                // Only a standing, living opponent is wrenched off his feet by Grab. The strength
                // passed to Hold is 0 for the dead or sedated, 1 for one just grabbed and 0.35 for
                // one already down.
                bool grabbed = o.state == "stand" && !o.Dead;
                SwingCombatWeb.ClearTarget(o);
                if (grabbed) Grab(o);
                o.carried = true;
                o.corpseSleeping = false;
                o.settleT = 0f;
                o.WantsRecovery = false;
                o.Brain.Hold(o, SwingOpponent.JMap, twist, o.Dead || SwingSedation.Asleep(o) ? 0f : (grabbed ? 1f : 0.35f));
            }
            else if (who.actor != null)
            {
                SwingActor a = who.actor;
                if (a.Down) a.CarryBody(_rig, lift, a.DownDead || SwingSedation.Asleep(a) ? 0f : 0.35f);
                else a.Carry(_rig, lift);
                // Carry can refuse, so the actor's Carried flag decides success.
                if (!a.Carried) return false;
            }
            else if (who.animal != null)
            {
                if (!who.animal.TakeUp()) return false;
            }
            else return false;

            // A lift of zero or less sets snap, and a negative lift is stored as 0.
            Ride r = new Ride
            {
                who = who,
                lift = Mathf.Max(0f, lift),
                snap = lift <= 0f,
                job = who.actor != null && _jobActors.Contains(who.actor),
            };
            AirStart(r);
            // Actors get no from point here. For animals the span is the front-to-back distance
            // divided by U, with a floor of 0.05.
            if (who.actor == null) r.from = who.Pos(who.NodeOf(0));
            if (who.animal != null)
                r.span = Mathf.Max(0.05f, Vector3.Distance(who.Pos(who.animal.plan.front), who.Pos(who.animal.plan.back)) / U);
            RestoreAll();
            _ride = r;
            ScopeOff();
            // Set on pickup. Until it is cleared, RideUpdate neither shows the throw prompt nor
            // aims.
            _voidL = true;
            Transform rt = who.Root;
            if (rt != null) SwingReplay.Touch(rt);
            SwingSfx.Scene("cloth_turn", _motor.transform.position + Vector3.up * CoverTop, 1f, 4f, 22000f);
            if (who.civ != null && who.Alive)
                SwingSfx.PersonHit(who.civ, who.ChestM, false, true, false, who.civ.woman, false);
            Debug.Log("[SWING] carry · picked up " + Name(who) + (who.Alive ? "" : " (a body)"));
            return true;
        }

        /// <summary>
        /// Turns a standing opponent into a held ragdoll and clears its attack, draw and recovery
        /// state. The morality result depends on whether he is one of the job's own officers or
        /// another officer not excused.
        /// </summary>
        static void Grab(SwingOpponent o)
        {
            o.state = "ragdoll";
            o.aiMode = "down";
            o.ragT = 0f;
            o.settleT = 0f;
            o.corpseSleeping = false;
            o.attackT = 0f;
            o.attackHit = false;
            o.returning = false;
            o.cd = 0.22f;
            o.WantsRecovery = false;
            o.drawn = false;
            o.drawHold = false;
            Vector3 at = o.N[1].pos / U;
            if (SwingJobs.OwnOfficer(o))
                SwingMorality.Harm(SwingMorality.Who.Cop, 0.25f, "officer hurt", at, false, false, true);
            else
            {
                if (SwingMorality.Officer(o) && !SwingJobs.Excused(o))
                    SwingBystanders.ByHim(SwingBystanders.Side.Officer, o.armyMan, false, 0f, "officer grabbed", at);
            }
            SwingOpponentDirector.Crossed(o, false);
            Debug.Log("[SWING] carry · grabbed " + (o.faction == "cop" ? "an officer" : "a crook") + " off his feet"
                + (o.gun ? ", his gun out of his hands" : ""));
        }

        /// <summary>
        /// Text for logs, checked in the order animal, civilian, opponent, actor.
        /// </summary>
        static string Name(Person w)
        {
            if (w.animal != null) return w.animal.what;
            if (w.civ != null) return w.civ.side == SwingBystanders.Side.Officer ? "an officer"
                : w.civ.side == SwingBystanders.Side.Crook ? "a crook" : "one of the street";
            if (w.opp != null) return w.opp.faction == "cop" ? "an officer (roster)" : "a crook (roster)";
            return w.actor != null ? w.actor.name : "nobody";
        }

        /// <summary>
        /// Checks that the ride is still held. A civilian or opponent that fails has its carried
        /// flag cleared, and its ragdoll brain must still be in Held mode. A ride with no known
        /// kind reaches the opponent check with null and returns false.
        /// </summary>
        bool RideValid(Ride r)
        {
            Person w = r.who;
            if (w.animal != null) return !w.animal.Gone && w.animal.Carried && w.animal.Ragdoll != null;
            if (w.actor != null)
                return w.actor != null && w.actor.Carried && w.actor.CarriedBy == _rig;
            if (w.civ != null)
            {
                SwingBystanders.Civ c = w.civ;
                if (!c.carried || c.root == null || !c.root.gameObject.activeInHierarchy || c.rag == null)
                {
                    c.carried = false;
                    return false;
                }
                if (c.rag.Brain.mode != SwingRagdollBrain.Mode.Held)
                {
                    c.carried = false;
                    return false;
                }
                return true;
            }
            SwingOpponent o = w.opp;
            if (o == null || !o.carried || SwingOpponentDirector.Off(o) || o.corpseRemoved) { if (o != null) o.carried = false; return false; }
            if (o.Brain.mode != SwingRagdollBrain.Mode.Held) { o.carried = false; return false; }
            return true;
        }

        /// <summary>
        /// Per-frame carry logic. It checks validity and reasons to put down, steps the carried
        /// body, shows prompts and reads input for getting in a car, putting down, aiming and
        /// throwing.
        /// </summary>
        void RideUpdate(bool aimHeld)
        {
            Ride r = _ride;
            if (!RideValid(r)) { Off(r, Gone(r.who)); return; }
            // Job rides skip the reasons to put down and also skip the car and put-down prompts
            // below, so they leave the shoulder only by a throw or by becoming invalid.
            if (!r.job)
            {
                string down = WhyDown();
                if (down != null) { SetDown(r, down); return; }
            }

            AirStep(r, Time.deltaTime);

            _leftFree = SwingAbilityWheel.WebsEnabled && (!_motor.Grounded
                || _webs != null && _webs.HasAttachedWeb);
            Ghost(r);

            bool quiet = Quiet();
            bool swimming = SwingSwim.Holding;
            SwingAsk throwAsk = aimHeld && !_voidL ? SwingAsk.Fire("THROW") : SwingAsk.Aim("AIM");

            if (!r.job && !quiet && !swimming)
            {
                bool yFree = YFree();
                bool aimedCar = false, inFront = false;
                // With a pad and Y free, the car must be under the crosshair, and pressing Y gets
                // in. Otherwise only being in front of a nearby car counts, and F is used.
                if (yFree && SwingPrompt.Pad) aimedCar = CarUnderCrosshair(out inFront);
                else NearCarCheck(out inFront);
                if (yFree)
                {
                    SwingAsk ask = aimedCar ? SwingAsk.Press(SwingBtn.Y, "F", "GET IN") : SwingAsk.Interact("PUT DOWN");
                    if (LeftWebFree) SwingHud.Prompt(ask, SwingHud.Pri.Vehicle);
                    else SwingHud.Prompt(ask, throwAsk, SwingHud.Pri.Vehicle);
                }
                if ((inFront && FKey() && !SwingOwnsY.Any) || (aimedCar && _input.PadYPressed))
                {
                    SetDown(r, "beside the car: he gets in");
                    return;
                }
                // The press is consumed before setting down so the same Interact is not read again
                // this frame.
                if (yFree && _input.InteractPressed)
                {
                    _input.ConsumeInteract();
                    SetDown(r, "put down (Y)");
                    return;
                }
            }
            else if (!quiet && !swimming && !LeftWebFree)
                SwingHud.Prompt(throwAsk, SwingHud.Pri.Vehicle);

            // In quiet conditions prompts are still shown above, but aim and throw are not read.
            if (quiet) return;

            _aiming = aimHeld && !_voidL && !LeftWebFree && !swimming;
            // Aiming on the ground pushes _aimWant to full.
            if (_aiming && _motor.Grounded) _aimWant = 1f;

            if (_input.CarryThrowPressed && _aiming && !_void)
                Throw(r, true);
        }

        /// <summary>
        /// Returns the first reason that applies, in this order, or null to keep carrying.
        /// </summary>
        string WhyDown()
        {
            if (SwingPlayerDamage.Dead) return "he died";
            if (_rig.Ragdolled) return "he was knocked down";
            if (SwingDriver.Active || SwingDriver.Transitioning) return "first: he's getting in a car";
            if (SwingRide.On || SwingBoats.AtHelm || SwingAircraft.Piloting
                || SwingHeliFlight.Piloting || _motor.Seated) return "first: he's taking a seat";
            if (SwingCutscene.Playing) return "a film";
            if (!CarrySet) return "the set's NONE now";
            if (SwingNet.Following) return "a guest's: the street is the host's";
            return null;
        }

        void NearCarCheck(out bool near)
        {
            near = NearCar() != null;
        }

        /// <summary>
        /// Ends the ride first, with no reason so Off logs nothing, and then releases the body
        /// beside the player by its kind.
        /// </summary>
        void SetDown(Ride r, string why)
        {
            Off(r, null);
            Person w = r.who;
            Vector3 go = BesideHim();
            if (w.animal != null)
                w.animal.LetDown(Vector3.zero);
            else if (w.civ != null)
                SwingBystanders.SetDown(w.civ, go * U);
            else if (w.opp != null)
            {
                SwingOpponent o = w.opp;
                o.carried = false;
                // A dead opponent's deadAge is capped at 20. His ragdoll leaves Held mode,
                // switching off if dead and restarting with the sedation state otherwise.
                if (o.Dead) o.deadAge = Mathf.Min(o.deadAge, 20f);
                if (o.Brain.mode == SwingRagdollBrain.Mode.Held)
                {
                    if (o.Dead)
                        o.Brain.mode = SwingRagdollBrain.Mode.Off;
                    else o.Brain.Begin(o, SwingOpponent.JMap, Vector3.zero, 0f, -1, !SwingSedation.Asleep(o),
                        true, o.N[1].pos);
                }
            }
            else if (w.actor != null)
            {
                if (w.actor.Down) w.actor.LayDown();
                else w.actor.PutDown(go, _motor.FacingYaw, 0.6f);
            }
            Transform ut = w.Root;
            if (ut != null) SwingReplay.Touch(ut);
            SwingSfx.Scene("cloth_turn", go + Vector3.up, 0.8f, 4f, 22000f);
            Debug.Log("[SWING] carry · " + Name(w) + " off his shoulder, set down: " + why);
        }

        /// <summary>
        /// Clears _ride only when this ride is current. It records who was dropped, why (by default
        /// "let go") and when, then ends the air step and the ghosting.
        /// </summary>
        void Off(Ride r, string why)
        {
            if (_ride == r) _ride = null;
            // Only civilians and opponents are recorded, so an actor or animal leaves null here.
            _offWho = r.who.civ != null ? (object)r.who.civ : r.who.opp;
            _offWhy = why ?? "let go";
            _offAt = Time.time;
            AirEnd(r);
            Unghost(r.who);
            if (why != null) Debug.Log("[SWING] carry · " + Name(r.who) + " off his shoulder: " + why);
        }
    }
}
