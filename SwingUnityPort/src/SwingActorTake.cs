using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // One take, played on an actor's procedural rig.
    //
    // BONES / BODY
    //   Per-bone: rotation for every bone the take fills (and position for the
    //   torso), blended between the two nearest samples. Bones are resolved by
    //   name through the actor's rig; a bone with no counterpart is skipped,
    //   never failed.
    //   Without `middle` the root is placed relative to `anchor`, turned so the
    //   take's starting heading becomes `face`. With `middle` the torso follows
    //   that curve instead, and leans toward the curve's path as it grows in.
    // WEIGHT
    //   Play() blends toward 1, Release() toward 0; the weight is smoothstepped.
    //   Without `hold` the take releases itself once it reaches `to`.
    public sealed class SwingActorTake
    {
        /// <summary>
        /// Held as given; Apply only reads it. A null actor, or one without a built rig, makes
        /// every Apply a no-op.
        /// </summary>
        public readonly SwingActor actor;
        public readonly SwingTake take;
        /// <summary>
        /// Seconds into the take. from is clamped at 0 and to at the take's length, so a range past
        /// the end simply stops at the last frame.
        /// </summary>
        public readonly float from, to;
        public float rate = 1f;
        public bool hold = true;
        public float outAtEnd = 0.25f;
        public Vector3 anchor;
        public float face;
        public Func<float, Vector3> middle;         // seconds played -> where the torso should be
        public float bendIn = 0.15f;                // seconds for the lean to grow in
        public bool alignBody;                      // lean from the torso's current pitch, not the take's path
        public float headPitch;                     // deg, the head's held pitch
        /// <summary>
        /// Stays -1 when the take does not fill the torso root; the torso position and the lean are
        /// then skipped, and the curve is matched against the rig root itself.
        /// </summary>
        private int _torsoAt = -1;                   // index into _bone of the rig's torso root

        private readonly Transform[] _bone;
        /// <summary>
        /// Each bone's row in the frame's float block, seven floats per bone: position x,y,z then
        /// rotation x,y,z,w. _index[i] pairs with _bone[i].
        /// </summary>
        private readonly int[] _index;               // row in the 7-float block
        private float _t, _w, _wTo, _yaw0;
        private float _wRate = 1f;
        private bool _playing;

        public float Weight { get { return _w; } }
        public float Time { get { return _t; } }
        /// <summary>
        /// Clamped, so after the end the last pose is held rather than read past the take. For
        /// example from 1, rate 2 and 3 s played gives 7, clamped to to.
        /// </summary>
        public float TakeTime { get { return Mathf.Clamp(from + _t * rate, from, to); } }
        /// <summary>
        /// Unclamped, so Ended stays true for as long as play runs past to.
        /// </summary>
        public bool Ended { get { return from + _t * rate >= to; } }
        public bool Playing { get { return _playing; } }

        public SwingActorTake(SwingActor a, SwingTake take, float from, float to)
        {
            actor = a;
            this.take = take;
            this.from = Mathf.Max(0f, from);
            // With no take, to equals from, so the take counts as ended from the start.
            this.to = take != null ? Mathf.Min(to, take.Length) : from;
            SwingProceduralRig rig = a != null ? a.Rig : null;
            List<Transform> bone = new List<Transform>();
            List<int> index = new List<int>();
            if (rig != null && take != null)
                for (int i = 0; i < take.bones.Length; i++)
                {
                    Transform t = rig.transform.Find(take.bones[i]);
                    // The rig's own transform is left alone here; the root is moved as a whole
                    // further down in Apply.
                    if (t == null || t == rig.transform) continue;     // absent / the rig's own root: the actor moves
                    if (t == rig.BoneRoot) _torsoAt = bone.Count;
                    bone.Add(t);
                    index.Add(i);
                }
            _bone = bone.ToArray();
            _index = index.ToArray();
            if (take != null && take.frames.Count > 0)
            {
                // The heading the take starts with, so `face` can turn it.
                take.At(this.from, out SwingTake.Frame f0, out SwingTake.Frame f1, out float g0);
                Vector3 f0d = Quaternion.Slerp(f0.rr, f1.rr, g0) * Vector3.forward;
                // Yaw in degrees about +Y, with 0 along +Z. Apply turns the whole take by face
                // minus this value.
                _yaw0 = Mathf.Atan2(f0d.x, f0d.z) * Mathf.Rad2Deg;
            }
            Debug.Log("[SWING] take · " + (take != null ? take.name : "none") + " on " + (a != null ? a.name : "nobody") + ": "
                + from.ToString("0.00") + "-" + to.ToString("0.00") + " s, " + _bone.Length + " of " + (take != null ? take.bones.Length : 0) + " joints his");
        }

        public void Play(float blendIn)
        {
            _t = 0f;
            // A take that matched no bones never starts playing, so Apply does nothing for it.
            _playing = _bone.Length > 0;
            _wTo = 1f;
            // Blend times are floored at 0.02 s so the rate stays finite. At or below that floor
            // the weight jumps straight to its target.
            _wRate = 1f / Mathf.Max(0.02f, blendIn);
            if (blendIn <= 0.02f) _w = 1f;
        }

        public void Release(float blendOut)
        {
            _wTo = 0f;
            _wRate = 1f / Mathf.Max(0.02f, blendOut);
            // An instant release stops play at once, so no further pose is written.
            if (blendOut <= 0.02f) { _w = 0f; _playing = false; }
        }

        public void Apply(float dt)
        {
            if (!_playing || actor == null || actor.Rig == null || !actor.Rig.RigBuilt || take == null) return;
            _t += dt;
            // Only the first call after the end triggers the release, because the check on _wTo
            // keeps it from restarting the blend-out every frame.
            if (!hold && Ended && _wTo > 0.0f) Release(outAtEnd);
            _w = Mathf.MoveTowards(_w, _wTo, _wRate * dt);
            // Play stops only once the blend-out is complete. A weight of 0 on the way in still
            // writes, at no strength.
            if (_w <= 0.0f && _wTo <= 0.0f) { _playing = false; return; }
            // The smoothstep 3w² − 2w³, so the blend eases in and out: w = 0.5 gives k = 0.5, w =
            // 0.25 gives about 0.156.
            float k = _w * _w * (3f - 2f * _w);
            float t = TakeTime;
            take.At(t, out SwingTake.Frame a, out SwingTake.Frame b, out float f);
            // A frame with no bone data poses nothing this step, and the root is left where it is
            // too.
            if (a.q == null || b.q == null) return;
            Transform root = actor.Rig.transform;
            Quaternion yawDelta = Quaternion.AngleAxis(Mathf.DeltaAngle(_yaw0, face), Vector3.up);
            for (int i = 0; i < _bone.Length; i++)
            {
                int j = _index[i] * 7;
                // A bone whose row lies past the frame's data is skipped instead of being read out
                // of range.
                if (j + 6 >= a.q.Length || j + 6 >= b.q.Length) continue;
                Transform tf = _bone[i];
                Quaternion rot = Quaternion.Slerp(
                    new Quaternion(a.q[j + 3], a.q[j + 4], a.q[j + 5], a.q[j + 6]),
                    new Quaternion(b.q[j + 3], b.q[j + 4], b.q[j + 5], b.q[j + 6]), f);
                // The blend goes toward the current pose, not the rest pose, so layered takes and
                // whatever else drives the rig carry through at weights below 1.
                tf.localRotation = Quaternion.Slerp(tf.localRotation, rot, k);
                if (i == _torsoAt)
                {
                    Vector3 pos = Vector3.Lerp(new Vector3(a.q[j], a.q[j + 1], a.q[j + 2]),
                                               new Vector3(b.q[j], b.q[j + 1], b.q[j + 2]), f);
                    tf.localPosition = Vector3.Lerp(tf.localPosition, pos, k);
                }
            }
            // The head holds its own pitch rather than the recording's.
            Transform head = actor.Rig.BoneHead;
            if (head != null) head.localRotation = Quaternion.Slerp(head.localRotation, Quaternion.Euler(headPitch, 0f, 0f), k);
            Quaternion rr = yawDelta * Quaternion.Slerp(a.rr, b.rr, f);
            Vector3 here = root.position;
            Quaternion hereRot = root.rotation;
            if (middle == null)
            {
                // The take's root position at its start, so the motion plays out relative to
                // anchor: at the first frame the root sits exactly on anchor.
                take.At(from, out SwingTake.Frame f0, out SwingTake.Frame f1, out float g);
                Vector3 j0 = Vector3.Lerp(f0.rp, f1.rp, g);
                Vector3 want = anchor + yawDelta * (Vector3.Lerp(a.rp, b.rp, f) - j0);
                root.SetPositionAndRotation(Vector3.Lerp(here, want, k), Quaternion.Slerp(hereRot, rr, k));
                return;
            }
            // CENTRED: the torso follows the curve at every instant.
            float lv = _t;
            Vector3 wantR = middle(lv);
            // A central difference over ±0.02 s. Near zero the back sample is clamped to 0 and the
            // divisor shrinks to match, e.g. lv = 0.01 divides by 0.03.
            Vector3 velNow = (middle(lv + 0.02f) - middle(Mathf.Max(0f, lv - 0.02f))) / (lv < 0.02f ? 0.02f + lv : 0.04f);
            Vector3 velTake = TakeVelocity(t);
            // The lean grows in over bendIn and only where both the take and the curve move fast.
            float bend = Mathf.Clamp01(_t / Mathf.Max(0.01f, bendIn))
                       * Mathf.Clamp01((velTake.magnitude - 1.5f) / 1.5f)
                       * Mathf.Clamp01((velNow.magnitude - 1.5f) / 1.5f);
            root.rotation = Quaternion.Slerp(hereRot, rr, k);
            if (_torsoAt >= 0 && bend > 0f)
            {
                Transform pelvis = _bone[_torsoAt];
                float lean;
                if (alignBody)
                {
                    // Measured from the torso's own up, pitched along the root's forward.
                    Vector3 fw = root.forward;
                    Vector3 up = pelvis.up;
                    // The torso's up pitch in the root's forward/up plane, compared with the
                    // curve's climb angle.
                    lean = Mathf.DeltaAngle(PathDeg(velNow), Mathf.Atan2(up.y, Vector3.Dot(up, new Vector3(fw.x, 0f, fw.z).normalized)) * Mathf.Rad2Deg);
                }
                else lean = PathDeg(velTake) - PathDeg(velNow);
                Quaternion lift = Quaternion.AngleAxis(lean * bend * k, Vector3.right);
                // Pre-multiplied, so the pitch is applied about the parent's X axis, after the
                // pose blend above.
                pelvis.localRotation = lift * pelvis.localRotation;
            }
            Vector3 pel = ((_torsoAt >= 0) ? _bone[_torsoAt] : root).position;
            // Shifts the root by the torso's offset so that the torso, not the root, lands on the
            // curve point.
            root.position = Vector3.Lerp(here, wantR - (pel - root.position), k);
        }

        // The root's velocity along the take around tt.
        private Vector3 TakeVelocity(float tt)
        {
            float eps = 0.03f;
            take.At(Mathf.Max(0f, tt - eps), out SwingTake.Frame a0, out SwingTake.Frame a1, out float fa);
            take.At(Mathf.Min(take.Length, tt + eps), out SwingTake.Frame b0, out SwingTake.Frame b1, out float fb);
            Vector3 pa = Vector3.Lerp(a0.rp, a1.rp, fa), pb = Vector3.Lerp(b0.rp, b1.rp, fb);
            // The window is clipped at both ends of the take, so near an edge the span shrinks. If
            // the clipped span is 0.0001 s or less, the velocity is zero.
            float span = Mathf.Min(take.Length, tt + eps) - Mathf.Max(0f, tt - eps);
            return span > 0.0001f ? (pb - pa) / span : Vector3.zero;
        }

        /// <summary>
        /// Climb angle in degrees, −90 to 90. Near-zero vectors give 0.
        /// </summary>
        private static float PathDeg(Vector3 v)
        {
            float m = v.magnitude;
            return m > 0.001f ? Mathf.Asin(Mathf.Clamp(v.y / m, -1f, 1f)) * Mathf.Rad2Deg : 0f;
        }
    }
}
