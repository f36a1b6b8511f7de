using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>A piecewise-Hermite pose track — SwingStoreFire.Pose keys laid out over time,
    /// sampled at any time along the track.</summary>
    internal sealed class SwingPoseTrack
    {
        /// <param name="stop">A hold: the handle out of this key zeroes, so the segment
        /// eases out of it.</param>
        public SwingPoseTrack Key(float t, in SwingStoreFire.Pose p, bool stop = false)
        {
            var k = new K { t = t, p = p, stop = stop };
            int i = _k.Count;
            // The search runs from the end, so keys added in time order insert at O(1), and an
            // equal time goes after the existing keys.
            while (i > 0 && _k[i - 1].t > t)
            {
                i--;
            }
            _k.Insert(i, k);
            return this;
        }

        public float Length => _k.Count > 0 ? _k[_k.Count - 1].t : 0f;

        /// <summary>Cubic Hermite through the keys (clamped past either end) — the handles
        /// are centred differences across each inner key's neighbours.</summary>
        public SwingStoreFire.Pose At(float t)
        {
            int n = _k.Count;
            if (n == 0)
            {
                return default;
            }
            // Times before the first key hold the first pose, and times past the last hold the
            // last pose.
            if (n == 1 || t <= _k[0].t)
            {
                return _k[0].p;
            }
            if (t >= _k[n - 1].t)
            {
                return _k[n - 1].p;
            }
            int i = 0;
            // This is a linear scan for the segment, with i capped at n - 2 so b is always valid.
            while (i + 1 < n - 1 && t > _k[i + 1].t)
            {
                i++;
            }
            K a = _k[i], b = _k[i + 1];
            // Keys with equal times give a near-zero span, which is floored so u stays finite.
            float span = Mathf.Max(1e-4f, b.t - a.t);
            float u = Mathf.Clamp01((t - a.t) / span);
            float u2 = u * u, u3 = u2 * u;
            float h00 = 2f * u3 - 3f * u2 + 1f;
            float h10 = u3 - 2f * u2 + u;
            float h01 = -2f * u3 + 3f * u2;
            float h11 = u3 - u2;
            var p = Mad(a.p, h00, b.p, h01);
            // The end keys and stop keys add no tangent term, so their handle is zero.
            if (!a.stop && i > 0)
            {
                float m = 1f;
                var s = Slope(i);
                // The slope is per second, and multiplying by span scales it to the unit interval.
                p = Mad(p, m, s, h10 * span);
            }
            if (!b.stop && i + 1 < n - 1)
            {
                float m = 1f;
                var s = Slope(i + 1);
                p = Mad(p, m, s, h11 * span);
            }
            return p;
        }

        SwingStoreFire.Pose Slope(int i)
        {
            var prev = _k[i - 1];
            var next = _k[i + 1];
            float span = Mathf.Max(1e-4f, next.t - prev.t);
            // The centred difference is (next - prev) / (next.t - prev.t); for example, 2 over a
            // span of 0.5 gives 4 per second.
            return Mad(next.p, 1f / span, prev.p, -1f / span);
        }

        internal static SwingStoreFire.Pose Mad(in SwingStoreFire.Pose a, float ka, in SwingStoreFire.Pose b, float kb)
        {
            return new SwingStoreFire.Pose
            {
                torso = a.torso * ka + b.torso * kb,
                torsoRot = a.torsoRot * ka + b.torsoRot * kb,
                spine = a.spine * ka + b.spine * kb,
                footL = a.footL * ka + b.footL * kb,
                footR = a.footR * ka + b.footR * kb,
                footRotL = a.footRotL * ka + b.footRotL * kb,
                footRotR = a.footRotR * ka + b.footRotR * kb,
                kneePoleL = a.kneePoleL * ka + b.kneePoleL * kb,
                kneePoleR = a.kneePoleR * ka + b.kneePoleR * kb,
                handL = a.handL * ka + b.handL * kb,
                handR = a.handR * ka + b.handR * kb,
                elbowPoleL = a.elbowPoleL * ka + b.elbowPoleL * kb,
                elbowPoleR = a.elbowPoleR * ka + b.elbowPoleR * kb,
                mouth = a.mouth * ka + b.mouth * kb,
                headPitch = a.headPitch * ka + b.headPitch * kb,
            };
        }

        /// <summary>The rig's current pose, captured in the actor's local space: the root
        /// bone's position and signed rotation, the ankles and wrists where the rig has them,
        /// and fixed knee and elbow poles. Spine and headPitch come from the caller. A missing
        /// or unbuilt rig returns SwingStoreFire.Hang.</summary>
        internal static SwingStoreFire.Pose Capture(SwingActor a, float spine = 0f, float headPitch = 0f)
        {
            var rig = a != null ? a.Rig : null;
            if (rig == null || !rig.RigBuilt || rig.BoneRoot == null)
            {
                return SwingStoreFire.Hang;
            }
            Transform actor = rig.transform;
            Quaternion inv = Quaternion.Inverse(actor.rotation);
            var p = new SwingStoreFire.Pose
            {
                torso = actor.InverseTransformPoint(rig.BoneRoot.position),
                torsoRot = Signed((inv * rig.BoneRoot.rotation).eulerAngles),
                spine = spine,
                kneePoleL = new Vector3(-0.1f, 0f, 1f), kneePoleR = new Vector3(0.1f, 0f, 1f),
                elbowPoleL = new Vector3(-0.5f, -0.6f, -0.6f), elbowPoleR = new Vector3(0.5f, -0.6f, -0.6f),
                headPitch = headPitch,
            };
            // Missing ankles or wrists leave those channels at zero.
            if (rig.BoneAnkleL != null)
            {
                p.footL = actor.InverseTransformPoint(rig.BoneAnkleL.position);
                p.footRotL = Signed((inv * rig.BoneAnkleL.rotation).eulerAngles);
            }
            if (rig.BoneAnkleR != null)
            {
                p.footR = actor.InverseTransformPoint(rig.BoneAnkleR.position);
                p.footRotR = Signed((inv * rig.BoneAnkleR.rotation).eulerAngles);
            }
            if (rig.BoneWristL != null)
            {
                p.handL = actor.InverseTransformPoint(rig.BoneWristL.position);
            }
            if (rig.BoneWristR != null)
            {
                p.handR = actor.InverseTransformPoint(rig.BoneWristR.position);
            }
            return p;
        }

        /// <summary>An eulerAngles triple wrapped onto the signed -180..180 range, so blending
        /// rotations does not cross the 0/360 seam.</summary>
        internal static Vector3 Signed(Vector3 e)
        {
            return new Vector3(Mathf.DeltaAngle(0f, e.x), Mathf.DeltaAngle(0f, e.y), Mathf.DeltaAngle(0f, e.z));
        }

        readonly List<K> _k = new List<K>(8);

        struct K
        {
            public float t;
            public SwingStoreFire.Pose p;
            public bool stop;
        }
    }
}
