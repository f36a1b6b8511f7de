/*
 * Drives a procedural body layer for a character rig each frame, blending a target pose, a head
 * look and two-bone IK for legs and arms onto the rig's bones. Apply eases the body weight and the
 * per-arm weights toward their targets, reads hand targets from optional callbacks, then writes
 * the torso, spine, head and legs only while the body weight is meaningful. The arms are handled
 * separately from that block. Leg and Arm save the current local rotations, call SolveIK in torso
 * or upper-body space scaled by U, and slerp toward the solution by weight.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoreResponders : MonoBehaviour
    {
        private sealed partial class Body
        {
            public void Apply(float dt, float clock)
            {
                // Returns before touching any bone, so the rig keeps whatever rotations it already
                // had.
                if (_a == null || _a.Down || !_a.isActiveAndEnabled) return;
                var rig = _a.Rig;
                if (rig == null || !rig.RigBuilt) return;

                _w = Mathf.MoveTowards(_w, _wTo, _wRate * dt);
                // Arm weights fade at dt / 0.35, so a full fade takes 0.35 seconds; at dt 0.02
                // each frame moves 0.057.
                _al = Mathf.MoveTowards(_al, handL != null ? 1f : 0f, dt / 0.35f);
                _ar = Mathf.MoveTowards(_ar, handR != null ? 1f : 0f, dt / 0.35f);
                // Caches the hand target so that once a callback is removed and the arm weight
                // fades out, the arm keeps reaching for the last known point.
                if (handL != null) _lastL = handL();
                if (handR != null) _lastR = handR();

                Transform roo = rig.transform, rootB = rig.BoneRoot, lumb = rig.BoneLumbar,
                    thor = rig.BoneThoracic, upper = rig.BoneUpperBody, head = rig.BoneHead;
                if (rootB == null || lumb == null || thor == null || upper == null || head == null) return;

                // Below 0.0005 the whole body layer is skipped, leaving torso, spine, head and
                // legs unchanged.
                float bw = Smooth(_w);
                if (bw > 0.0005f)
                {
                    var hipL = rig.BoneHipL; var kneeL = rig.BoneKneeL; var ankleL = rig.BoneAnkleL;
                    var hipR = rig.BoneHipR; var kneeR = rig.BoneKneeR; var ankleR = rig.BoneAnkleR;
                    // Ankle world rotations are captured before the hips and knees move, because
                    // moving those parent bones would carry the ankles with them.
                    var ank0L = ankleL ? ankleL.rotation : Quaternion.identity;
                    var ank0R = ankleR ? ankleR.rotation : Quaternion.identity;
                    var head0 = head.localRotation;

                    // Pose is a struct, so p is a copy and the sway added to spine never builds up
                    // in _pose.
                    var p = _pose;
                    p.spine += 1.5f * Mathf.Sin(clock * 3.2f + _seed);

                    rootB.localPosition = Vector3.Lerp(rootB.localPosition, p.torso, bw);
                    rootB.localRotation = Quaternion.Slerp(rootB.localRotation, Quaternion.Euler(p.torsoRot), bw);
                    // The spine bend is split evenly over three bones: a spine of 30 gives 10
                    // degrees of pitch on each.
                    var arc = Quaternion.Euler(p.spine / 3f, 0f, 0f);
                    lumb.localRotation = Quaternion.Slerp(lumb.localRotation, arc, bw);
                    thor.localRotation = Quaternion.Slerp(thor.localRotation, arc, bw);
                    upper.localRotation = Quaternion.Slerp(upper.localRotation, arc, bw);

                    // Without a usable look target the head eases toward 12 degrees pitch and zero
                    // yaw.
                    float wantP = 12f, wantY = 0f;
                    if (look != null)
                    {
                        Vector3 ld = upper.InverseTransformDirection(look() - head.position);
                        // Targets closer than 0.01 units are ignored rather than normalizing a
                        // near-zero vector.
                        if (ld.sqrMagnitude > 1e-4f)
                        {
                            ld.Normalize();
                            wantY = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(ld.x, -1f, 1f)) * Mathf.Rad2Deg, -70f, 70f);
                            // Flooring z at 0.08 treats targets behind as just in front: for ld
                            // (0, 0.6, -0.8), atan2(0.6, 0.08) is about 82.4, negated and clamped
                            // to -60.
                            float z = Mathf.Max(0.08f, ld.z);
                            wantP = Mathf.Clamp(-Mathf.Atan2(ld.y, Mathf.Sqrt(z * z + ld.x * ld.x)) * Mathf.Rad2Deg, -60f, 40f);
                        }
                    }
                    // Smoothing that does not depend on frame rate: at dt 0.02, k is about 0.095.
                    float k = 1f - Mathf.Exp(-dt * 5f);
                    _hy = Mathf.Lerp(_hy, wantY, k);
                    _hp = Mathf.Lerp(_hp, wantP, k);
                    head.localRotation = Quaternion.Slerp(head0, Quaternion.Euler(_hp, _hy, 0f), bw);

                    // Legs are solved only when all four hip and knee bones exist; the ankle is
                    // optional.
                    if (hipL && kneeL && hipR && kneeR)
                    {
                        Leg(rootB, hipL, kneeL, ankleL, roo.TransformPoint(p.footL), roo.TransformDirection(p.kneeL),
                            roo.rotation * Quaternion.Euler(p.footRotL), ank0L, _kL, bw);
                        Leg(rootB, hipR, kneeR, ankleR, roo.TransformPoint(p.footR), roo.TransformDirection(p.kneeR),
                            roo.rotation * Quaternion.Euler(p.footRotR), ank0R, _kR, bw);
                    }
                }

                // Arms sit outside the body block, so they still follow hand targets when the body
                // weight is zero.
                if (_al > 0.001f && rig.BoneShoulderL && rig.BoneElbowL)
                    Arm(upper, rig.BoneShoulderL, rig.BoneElbowL, _lastL, roo.TransformDirection(poleL), _eL, Smooth(_al));
                if (_ar > 0.001f && rig.BoneShoulderR && rig.BoneElbowR)
                    Arm(upper, rig.BoneShoulderR, rig.BoneElbowR, _lastR, roo.TransformDirection(poleR), _eR, Smooth(_ar));
            }

            private static void Leg(Transform torso, Transform hip, Transform knee, Transform ankle,
                Vector3 foot, Vector3 pole, Quaternion footRot, Quaternion ankle0, SwingProceduralRig.PoleMemory mem, float w)
            {
                var h0 = hip.localRotation; var k0 = knee.localRotation;
                SwingProceduralRig.SolveIK(hip.localPosition * U, torso.InverseTransformPoint(foot) * U,
                    LegUpper, LegLower, torso.InverseTransformDirection(pole), mem, out var h, out var k);
                hip.localRotation = Quaternion.Slerp(h0, h, w);
                knee.localRotation = Quaternion.Slerp(k0, k, w);
                if (ankle) ankle.rotation = Quaternion.Slerp(ankle0, footRot, w);
            }

            private static void Arm(Transform ub, Transform sh, Transform el, Vector3 hand, Vector3 pole, SwingProceduralRig.PoleMemory mem, float w)
            {
                var s0 = sh.localRotation; var e0 = el.localRotation;
                SwingProceduralRig.SolveIK(sh.localPosition * U, ub.InverseTransformPoint(hand) * U,
                    ArmUpper, ArmLower, ub.InverseTransformDirection(pole), mem, out var s, out var e);
                sh.localRotation = Quaternion.Slerp(s0, s, w);
                el.localRotation = Quaternion.Slerp(e0, e, w);
            }
        }

        private sealed class TakenCar
        {
            public SwingTraffic.Car shell; public float looseFor; public bool cabin;
        }

        private struct Line
        {
            public string clip, text;
            public Line(string clip, string text) { this.clip = clip; this.text = text; }
        }

        public sealed class WorkBody
        {
            public SwingVan van;
            public List<Transform> spin, steer;
            public float wheelR, wheelBase, rearAxle, nose, tail;
            internal Action free;

            public void Free()
            {
                free?.Invoke();
                free = null;
            }
        }

        private enum Kind { Cruiser, Engine, Ambulance }

        private struct Pose
        {
            /// <summary>
            /// footL, footR, kneeL and kneeR are in rig-root space and are moved to world space
            /// with the rig transform before IK.
            /// </summary>
            public Vector3 torso, torsoRot, footL, footR, footRotL, footRotR, kneeL, kneeR;
            public float spine;
        }

        private enum Role { Perimeter, Radio, Traffic, Tape, Nozzle, Backup, Layer, Pump, Captain, Medic }
    }
}
