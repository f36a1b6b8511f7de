using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Runs after the game's own late updates so the hands written here land after the puppet has
    /// set its arms.
    /// </summary>
    [DefaultExecutionOrder(72)]
    internal sealed class SwingFirstDeliveryGunHold : MonoBehaviour
    {
        internal const float Reach = 0.5f;
        internal const float Lift = 0.75f;

        SwingActor _a;
        SwingGunProp _gun;
        SwingStoreFire.Puppet _pup;
        Func<Vector3> _on, _eyes, _atGun;
        Vector3 _lieAt; Quaternion _lieTurn;
        float _t = -1f, _seed;

        /// <summary>
        /// Returns null when the actor or gun is missing; the hold stays idle until Take starts the
        /// clock.
        /// </summary>
        internal static SwingFirstDeliveryGunHold On(SwingActor a, SwingGunProp gun, Vector3 lieAt, Quaternion lieTurn)
        {
            if (a == null || gun == null || gun.root == null) return null;
            var h = a.gameObject.AddComponent<SwingFirstDeliveryGunHold>();
            h._a = a; h._gun = gun; h._lieAt = lieAt; h._lieTurn = lieTurn;
            h._pup = new SwingStoreFire.Puppet(a) { calm = true, noFloor = true };
            h._seed = UnityEngine.Random.value * 10f;
            // Falls back to the lying point once the gun or its root is gone, so the eyes always
            // have a target.
            h._atGun = () => h._gun != null && h._gun.root != null ? h._gun.RearGripWorld : h._lieAt;
            return h;
        }

        internal void Take(Func<Vector3> on, Func<Vector3> eyes)
        {
            _on = on; _eyes = eyes;
            // Only starts the clock once: a second Take swaps the targets without restarting the
            // motion.
            if (_t < 0f) _t = 0f;
        }

        /// <summary>
        /// Smoothstep on a clamped input: 0 below 0, 1 above 1, e.g. 0.5 gives 0.5 and 0.25 gives
        /// 0.15625.
        /// </summary>
        static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }

        void LateUpdate()
        {
            // A negative clock means Take has not been called yet; replay, a downed actor or a
            // lost gun also skip the frame.
            if (_t < 0f || SwingReplay.Replaying || _a == null || _a.Down || !_a.isActiveAndEnabled ||
                _gun == null || _gun.root == null)
                return;
            var rig = _a.Rig;
            if (rig == null || !rig.RigBuilt || rig.BoneShoulderR == null || rig.BoneShoulderL == null)
                return;

            // After the game's LateUpdate: body, hip motors, SwingActor's cursor IK, the
            // puppet's angles. Writing the hands after the puppet has pinned its arms is the
            // difference between a constraint this game's own code overrode every other frame
            // and one it accepts.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            if (dt <= 0f) return;
            _t += dt;
            float t = Time.time;

            var body = rig.transform;
            var f = body.forward;
            var r = body.right;
            var up = Vector3.up;
            // Picks whichever shoulder lies on the body's right, so a mirrored rig still holds
            // with its right-side arm.
            bool rightHand = Vector3.Dot(rig.BoneShoulderR.position - rig.BoneShoulderL.position, r) >= 0f;
            var rt = rightHand ? rig.BoneShoulderR : rig.BoneShoulderL;
            var p = SwingPoseTrack.Capture(_a, 0f, 0f);
            var handNow = rightHand ? p.handR : p.handL;
            var otherNow = rightHand ? p.handL : p.handR;

            // Where it says to look, at his own level, nudged off dead centre so the cover is
            // not the one framework line in the frame: the corner is not at what he faces.
            var look = (_on != null ? _on() : rt.position + f * 3f)
                     + new Vector3(Mathf.PerlinNoise(t * 0.7f, _seed) - 0.5f,
                                   Mathf.PerlinNoise(_seed, t * 0.6f) - 0.5f, 0f) * 0.04f
                     - rt.position;
            // A near-zero look vector would make LookRotation degenerate, so the body's forward is
            // used instead.
            look = look.sqrMagnitude > 1e-4f ? look.normalized : f;
            var turn = Quaternion.LookRotation(look, up);
            // A little out from the shoulder, where the gun balances, and a few centimetres
            // below it so it points at the corner standing, not over it.
            var heldAt = rt.position + look * 0.52f - r * 0.12f - up * 0.06f;

            // Where the rear grip sat while the gun lay, the start of its path.
            var lieAim = _lieAt + _lieTurn * _gun.Metres(_gun.RearGripLocal);

            // He comes up first, then the gun comes to his hand: lifting up and swinging round
            // at once is neither.
            float stand = Smooth(_t / Reach);
            float bring = Mathf.Clamp01((_t - Reach) / Lift);
            float into = Smooth(bring);

            Vector3 gripAt; Quaternion aim;
            if (bring <= 0f) { gripAt = lieAim; aim = _lieTurn; }
            else {
                // Out and up, the rear sight on the way, and an arc rather than a straight
                // line through whatever is in between.
                var arcUp = lieAim + up * 0.26f;
                var u = 1f - into;
                // Quadratic Bezier from the lying grip through a point 0.26 m above it to the held
                // point; at into 0.5 it is a quarter of each end plus half the lift point.
                gripAt = u * u * lieAim + 2f * u * into * arcUp + into * into * heldAt;
                // Turning starts a quarter second into the bring, so the gun rises before it
                // swings to aim.
                aim = Quaternion.Slerp(_lieTurn, turn, Smooth((bring - 0.25f) / Lift));
            }
            // Places the root so the rear grip, not the root, lands on gripAt.
            _gun.root.SetPositionAndRotation(gripAt - aim * _gun.Metres(_gun.RearGripLocal), aim);

            var grip = _gun.RearGripWorld;
            var barrel = aim * Vector3.forward;
            // The hand a few centimetres above the grip while it is still coming up.
            var magSlot = grip + up * (0.03f * (1f - into));
            // Before the bring the hand moves from where it was to the grip as he stands; after
            // it, it stays on the grip.
            var from = bring > 0f ? magSlot : Vector3.Lerp(body.TransformPoint(handNow), magSlot, stand);
            var elbow = Vector3.Lerp(new Vector3(0.5f, -0.6f, -0.6f), SwingGunStance.PoleAimR, into);

            // The other hand comes to the gun rather than hanging where it was, so he stands
            // with both at it instead of one reaching while the other stays at his side.
            float settle = Smooth((bring - 0.45f) / 0.55f);
            var to = Vector3.Lerp(body.TransformPoint(otherNow), grip - r * 0.045f - up * 0.03f - barrel * 0.02f, settle);
            var supportElbow = Vector3.Lerp(new Vector3(-0.5f, -0.6f, -0.6f), new Vector3(-0.7f, -0.8f, -0.2f), settle);
            if (rightHand) { p.handR = body.InverseTransformPoint(from); p.handL = body.InverseTransformPoint(to); p.elbowPoleR = elbow; p.elbowPoleL = supportElbow; }
            else           { p.handL = body.InverseTransformPoint(from); p.handR = body.InverseTransformPoint(to); p.elbowPoleL = elbow; p.elbowPoleR = supportElbow; }

            // Bending for it and standing again, the way he bends for anything
            // counter-height, rather than the gun teleporting to a standing man's hand.
            float door = Mathf.Sin(Mathf.PI * Mathf.Clamp01(_t / 1.025f));
            p.torsoRot += new Vector3(15f * door, 0f, 0f);
            p.torso    += new Vector3(0f, -0.035f * door, 0.06f * door);
            p.spine = 10f * door + 4f * into;

            // The eyes after the arms: until it is in his hand they read where it is, not
            // where his hand will be.
            _pup.lookF = _t < Lift ? _atGun : _eyes;
            // The pose is applied after every arm and torso change above, so the puppet sees this
            // frame's values.
            _pup.Enter(p, 0.25f);
            _pup.Apply(dt, t);
        }
    }
}
