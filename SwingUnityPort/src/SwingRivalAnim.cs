using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Drives the player's proven walk/run/sprint/jump/swing/punch poses for the
    /// blue rival. Procedural IK only — no Mixamo clips.
    /// </summary>
    public static class SwingRivalAnim
    {
        // Mirrors the player's designed body (SwingBodyAnim.gd).
        const float U = 6.76f;
        /// <summary>
        /// Body measurements are in design units; they are divided by U only when written to
        /// transforms.
        /// </summary>
        const float RigTorsoY = 7.75f;
        const float HipY = 5.5f;
        const float ShoulderY = 9.35f;
        const float LegUpper = 3.84f;  const float LegLower = 3.3f;
        const float ArmUpper = 3.04f; const float ArmLower = 2.64f;
        static readonly Vector3 PoleForward = new Vector3(0f, 0f, 1f);
        static readonly Vector3 PoleBack = new Vector3(0f, 0f, -1f);
        public sealed class Memory
        {
            public Vector3 HandL, HandR;
            public bool HandsReady;
            public float SwingK;                                   // 0 planted .. 1 full swing exposure
            public float LeanX, LeanZ;                             // applied forward lean and roll; barrel lean lives on a separate memory
            public float ToeK;                                     // 0 flat at rest .. 1 fully dorsiflexed over a line — the upstroke, one tick after release
            public Vector3 FootL = new Vector3(-1.55f, 0f, -0.3f);
            public Vector3 FootR = new Vector3(1.55f, 0f, 0.5f);
            public readonly SwingProceduralRig.PoleMemory KneeL = new SwingProceduralRig.PoleMemory();
            public readonly SwingProceduralRig.PoleMemory KneeR = new SwingProceduralRig.PoleMemory();
            public readonly SwingProceduralRig.PoleMemory ElbowL = new SwingProceduralRig.PoleMemory();
            public readonly SwingProceduralRig.PoleMemory ElbowR = new SwingProceduralRig.PoleMemory();
        }

        public struct State
        {
            public Vector3 PositionSource;
            public Vector3 VelocitySource;
            public Vector3 PlayerPositionSource;
            public float Facing;
            public float WalkPhase;
            public bool Grounded;
            public float HitTime; public float PunchTime; public int PunchStage;
            /// <summary>The rival's current mode name.</summary>
            public string Mode;
            public SwingPose Swing;
        }

        /// <summary>What the body is swinging on right now — read direct from the script, no lag.</summary>
        public struct SwingPose
        {
            public bool On, ReachL, ReachR, LineL, LineR;
            public Vector3 AnchorL, AnchorR;
            public float ThwipL, ThwipR;
            public int StyleL, StyleR;
        }

        public static void Apply(
            SwingProceduralRig rig,
            in State st,
            Memory mem,
            float dt)
        {
            // In ragdoll mode the rival drives the pose from its nodes, so this method leaves the
            // bones alone.
            if (rig == null || !rig.RigBuilt || mem == null || st.Mode == "ragdoll") return;
            float horizSpeed = new Vector2(st.VelocitySource.x, st.VelocitySource.z).magnitude;
            bool hurt = st.HitTime > 0f;
            bool punching = st.PunchTime > 0f;

            // Phase-derived growth — same multi-phase model as player (rivalAnim).
            float runModeEarly = Mathf.Clamp01((horizSpeed - 15f) / 20f);
            // Run ramps from speed 15 to 35 and sprint from 36 to 50. At 25, for example, runMode
            // is 0.5 and the stance is 0.52.
            float sprintModeEarly = Mathf.Clamp01((horizSpeed - 36f) / 14f);
            float rivalStance = 0.61f - runModeEarly * 0.18f - sprintModeEarly * 0.12f;
            float rivalStep = Mathf.Min(5.8f, rig.strideBase + horizSpeed * rig.strideCoefficient);
            float stepSum = 0f;
            for (int leg = 0; leg < 2; leg++)
            {
                // The second leg is half a cycle behind the first.
                float lp = Mathf.Repeat(st.WalkPhase + (leg == 0 ? 0f : 0.5f), 1f);
                // stepSum adds up a sine hump for each leg that is in stance, so it peaks
                // mid-stance.
                if (lp < rivalStance) stepSum += Mathf.Sin(Mathf.PI * lp / rivalStance);
            }
            // strideLift is 1 at a walk and −1 at a full run, so the run bob is inverted against
            // the walk bob.
            float strideLift = 1f - 2f * runModeEarly;
            float runBobEarly = Mathf.Lerp(Mathf.Lerp(rig.bobWalk, rig.bobRun, runModeEarly), rig.bobSprint, sprintModeEarly);
            // The step bob fades in as speed rises toward 18 and is zero in the air.
            float bodyBob = (stepSum - 0.6f) * strideLift * runBobEarly * 0.45f *
                (st.Grounded ? Mathf.Min(1f, horizSpeed / 18f) : 0f);
            bodyBob += rig.postureLift *
                (1f - Mathf.Min(1f, horizSpeed / 60f)) * (st.Grounded ? 1f : 0f);
            // This is 1 when grounded and still, falls to 0 by speed 14, and adds a slow sway of
            // up to 0.12.
            float airborne = st.Grounded ? 1f - Mathf.Min(1f, horizSpeed / 14f) : 0f;
            bodyBob += airborne * Mathf.Sin(st.WalkPhase * Mathf.PI * 0.9f) * 0.12f;
            // Hurt fold: the body sinks and leans back while the hit lasts.
            float foldK = hurt ? Mathf.Min(1f, st.HitTime / 0.6f) : 0f;
            var pose = st.Swing;
            bool swinging = pose.On && (pose.LineL || pose.LineR);
            // SwingK takes 1/6 s to go fully on or off, and ToeK below takes 1/8 s.
            mem.SwingK = Mathf.MoveTowards(mem.SwingK, pose.On ? 1f : 0f, dt * 6f);
            // Both feet, not one — the tap that seats the count has to reach the
            // good foot, or the pose teaches while the player's clock isn't running.
            mem.ToeK = Mathf.MoveTowards(mem.ToeK, swinging ? 1f : 0f, dt * 8f);

            var rootT = rig.transform;
            // Position is divided by U here, and the facing radians become a yaw.
            rootT.position = st.PositionSource / U;
            rootT.rotation = Quaternion.Euler(0f, st.Facing * Mathf.Rad2Deg, 0f);
            rootT.localScale = Vector3.one;

            var boneRoot = rig.BoneRoot;
            boneRoot.localPosition = new Vector3(0f, (RigTorsoY + bodyBob - foldK * 0.6f) / U, 0f);
            boneRoot.localScale = Vector3.one;
            // The lean is capped at leanMax, and the hurt fold subtracts 0.55 from it at full
            // fold.
            float forwardLean = Mathf.Min(rig.leanMax, horizSpeed * rig.leanSpeed + sprintModeEarly * rig.leanSprint) - foldK * 0.55f;
            // The mid-swing speed lean belongs to the player's offline pendulum
            // probe — the live body answers it through the lift + kill, not here.
            float applied = swinging
                ? Mathf.Min(0.5f, horizSpeed * 0.004f)
                : forwardLean;
            // A line on one side gives ±0.3 of roll; with lines on both sides the two cancel to 0.
            float rollTarget = pose.On ? (pose.LineL ? 0.3f : 0f) - (pose.LineR ? 0.3f : 0f) : 0f;
            // The rate is capped at 1 so that a long frame lands exactly on the target instead of
            // overshooting it.
            mem.LeanX += (applied - mem.LeanX) * Mathf.Min(1f, dt * 13f);
            mem.LeanZ += (rollTarget - mem.LeanZ) * Mathf.Min(1f, dt * 8f);
            // Forward on a barrel knot also carries the roll: the body leans toward
            // the handhold, and the elbow above already turns it to stay pointed —
            // the figure parts without getting bent at the middle.
            float k = mem.SwingK;
            // When k is 0 the result matches the plain forward lean with no roll.
            boneRoot.localRotation = k > 0f
                ? Quaternion.AngleAxis(Mathf.Lerp(forwardLean, mem.LeanX, k) * Mathf.Rad2Deg, Vector3.right)
                * Quaternion.AngleAxis(mem.LeanZ * k * Mathf.Rad2Deg, Vector3.forward)
                : Quaternion.Euler(forwardLean * Mathf.Rad2Deg, 0f, 0f);
            // The arch is GONE — hips and torso locked, the whole lean up top like
            // the player's. The player's chain carries its own spare bones, the
            // scripted one names only these two.
            if (rig.BoneLumbar) rig.BoneLumbar.localRotation = Quaternion.identity;
            if (rig.BoneThoracic) rig.BoneThoracic.localRotation = Quaternion.identity;
            if (rig.BoneUpperBody) rig.BoneUpperBody.localRotation = Quaternion.identity;

            ApplyLeg(rig, st, mem, dt, -1f, 0, runModeEarly, sprintModeEarly, rivalStance, rivalStep, bodyBob, foldK);
            ApplyLeg(rig, st, mem, dt, 1f, 1, runModeEarly, sprintModeEarly, rivalStance, rivalStep, bodyBob, foldK);

            float dist = Vector2.Distance(
                new Vector2(st.PositionSource.x, st.PositionSource.z),
                new Vector2(st.PlayerPositionSource.x, st.PlayerPositionSource.z));
            // The guard is 1 within distance 6, 0 beyond 12, and 0.5 at 9. It applies only in
            // combo or approach mode, and only while not punching or hurt.
            float fight = (st.Mode == "combo" || st.Mode == "approach") && !punching && !hurt
                ? Mathf.Clamp01((12f - dist) / 6f)
                : 0f;
            // The left arm throws only on stage 2, the right arm on every other stage, and the
            // idle arm guards.
            ApplyArm(rig, st, mem, dt, -1f, punching && st.PunchStage == 2, horizSpeed,
                sprintModeEarly, foldK, fight);
            ApplyArm(rig, st, mem, dt, 1f, punching && st.PunchStage != 2, horizSpeed,
                sprintModeEarly, foldK, fight);
        }

        static void ApplyLeg(SwingProceduralRig rig, in State st, Memory mem, float dt,
            float side, int index, float runMode, float sprintMode,
            float stanceFrac, float stepLen, float bodyBob, float hitK)
        {
            Transform hip = index == 0 ? rig.BoneHipL : rig.BoneHipR;
            Transform knee = index == 0 ? rig.BoneKneeL : rig.BoneKneeR;
            Transform ankle = index == 0 ? rig.BoneAnkleL : rig.BoneAnkleR;
            if (hip == null || knee == null) return;
            float speed = new Vector2(st.VelocitySource.x, st.VelocitySource.z).magnitude;
            // The hips sit 1.1 to each side, and a hit drops them by up to 0.3.
            Vector3 hipPos = new Vector3(side * 1.1f, HipY + bodyBob - hitK * 0.3f, 0f);

            Vector3 target;
            bool legSwinging = st.Swing.On && (st.Swing.LineL || st.Swing.LineR);
            if (st.Grounded)
            {
                target = WalkStep(rig, st, side, index, speed, runMode, sprintMode, stanceFrac, stepLen);
            }
            else if (legSwinging) // arcing on a line: tucked under, the far leg trailing as the arc opens
            {
                bool trailing = index != 0;
                // Tuck with speed, like the kick — a slow arc settles the legs down,
                // and one that has to spool up should already be loading them; much
                // slower than the arm, the arm's lead is the whole point.
                float tucked = Mathf.Min(1f, st.VelocitySource.magnitude / 110f) * 1.6f;
                target = hipPos + new Vector3(side * 0.4f, -5.4f + 0.8f,
                    -1.2f - tucked + (trailing ? 0.25f : -0.25f));
            }
            else
            {
                // Vertical speed −40 maps to 0 and +40 to 1, smoothstepped. Rising pulls the feet
                // up into the tuck, and falling fast lets them hang down.
                float fallK = Mathf.Clamp01((st.VelocitySource.y + 40f) / 80f);
                fallK = fallK * fallK * (3f - 2f * fallK);
                var tucked = new Vector3(side * 0.55f, 3.1f, 2f + (index == 0 ? 0.3f : -0.3f));
                target = Vector3.Lerp(new Vector3(side * 0.9f, 0.3f, 0.2f + (index == 0 ? -0.3f : 0.3f)), tucked, fallK);
            }

            if (st.PunchTime > 0f)
            {
                // A punch spans 0.55 of PunchTime, and q is clamped at 1.
                float q = Mathf.Min(1f, st.PunchTime / 0.55f);
                float stage = st.PunchStage == 2 ? 1f : -1f;
                var kick = index == (stage > 0f ? 1 : 0)
                    ? new Vector3(side * 1.2f, Mathf.Sin(Mathf.PI * q) * 0.55f, 0.5f + q * 1.6f)
                    : new Vector3(side * 1.4f, 0f, -1.1f);
                // The kick pose blends in over the first 0.14 of q and then holds fully.
                target = Vector3.Lerp(target, kick, Mathf.Min(1f, q / 0.14f));
            }

            Vector3 foot = index == 0 ? mem.FootL : mem.FootR;
            // Feet chase their target at 28 per second on the ground and 17 in the air.
            foot = Vector3.Lerp(foot, target, Mathf.Min(1f, dt * (st.Grounded ? 28f : 17f)));
            if (index == 0) mem.FootL = foot; else mem.FootR = foot;

            var kneeMem = index == 0 ? mem.KneeL : mem.KneeR;
            SwingProceduralRig.SolveIK(hipPos, foot, LegUpper, LegLower, PoleForward, kneeMem, out var upper, out var lower);
            hip.localRotation = upper;
            knee.localRotation = lower;
            if (ankle != null)
            {
                // counter undoes the rotation of hip and knee, so the ankle keeps its parent's
                // orientation while the toe is flat.
                var counter = Quaternion.Inverse(upper * lower);
                // The tuck starts with the stroke and flattens back at the synced release.
                ankle.localRotation = mem.ToeK > 0f
                    ? Quaternion.Slerp(counter, Quaternion.AngleAxis(63.02536f, Vector3.right), mem.ToeK)
                    : counter;
            }
        }

        /// <summary>Foot target for the walk cycle — planted through stance,
        /// lifted and swept forward through the swing.</summary>
        static Vector3 WalkStep(SwingProceduralRig rig, in State st, float side, int index,
            float speed, float runMode, float sprintMode, float stanceFrac, float stepLen)
        {
            float p = Mathf.Repeat(st.WalkPhase + (index == 0 ? 0f : 0.5f), 1f);
            // Below speed 6 the feet stand at the same spots that Memory starts them on.
            if (speed < 6f)
                return new Vector3(side * 1.55f, 0f, index == 0 ? -0.3f : 0.5f);
            float lift = Mathf.Lerp(Mathf.Lerp(rig.kneeWalk, rig.kneeRun, runMode), rig.kneeSprint, sprintMode);
            float sideD = 0.72f - sprintMode * 0.22f;
            if (p < stanceFrac)
            {
                // The foot stays planted and the body travels over it across the
                // whole stance arc.
                float qq = p / stanceFrac;
                // Through stance the foot runs from stepLen in front back to stepLen behind,
                // planted at height 0.
                float mid = stepLen * (1f - 2f * qq);
                // A foot forward of the hip is drawn in toward the centre by up to 0.14.
                return new Vector3(side * (sideD - 0.14f * Mathf.Max(0f, mid) / Mathf.Max(stepLen, 0.1f)), 0f, mid);
            }
            float q = (p - stanceFrac) / (1f - stanceFrac);
            float bottom = stepLen * (2f * q - 1f);
            return new Vector3(
                side * (sideD - 0.14f * Mathf.Max(0f, bottom) / Mathf.Max(stepLen, 0.1f)),
                Mathf.Sin(Mathf.PI * q) * lift,
                bottom);
        }

        static void ApplyArm(SwingProceduralRig rig, in State st, Memory mem, float dt,
            float side, bool attacking, float speed, float sprintMode, float hitK, float fightK)
        {
            bool isLeft = side < 0f;
            Transform shoulder = isLeft ? rig.BoneShoulderL : rig.BoneShoulderR;
            Transform elbow = isLeft ? rig.BoneElbowL : rig.BoneElbowR;
            if (shoulder == null || elbow == null) return;
            Vector3 shoulderPos = new Vector3(side * 2.2f, ShoulderY, 0f);

            // Resting hands — hanging below the shoulders.
            if (!mem.HandsReady)
            {
                mem.HandL = new Vector3(-2.2f, ShoulderY - 3.9f, 0f);
                mem.HandR = new Vector3(2.2f, ShoulderY - 3.9f, 0f);
                mem.HandsReady = true;
            }

            Vector3 target; float armSpeed = 22f;
            var ps = st.Swing;
            float thwipT = isLeft ? ps.ThwipL : ps.ThwipR;
            bool reaching = isLeft ? ps.ReachL : ps.ReachR;
            if (ps.On && thwipT > 0f)
            {
                // Wind away, then snap at the line — the same designed three-point
                // as the player, measured in body bones. Ignore punch, need no
                // target: this takes the body on.
                int style = isLeft ? ps.StyleL : ps.StyleR;
                float total = SwingWebSystem.ThwipDuration(style);
                // q goes from 0 to 1 as the thwip timer drains, and the Max keeps a zero duration
                // from dividing by zero. The hand holds the wind pose until 0.14, eases out along
                // a cubic to the snap by 0.32, and then holds the snap.
                float q = 1f - thwipT / Mathf.Max(0.001f, total);
                Vector3 wind = SwingWebSystem.ThwipWind(style, side);
                Vector3 snap = SwingWebSystem.ThwipSnap(style, side);
                Vector3 offs = q < 0.14f
                    ? wind
                    : q < 0.32f
                        ? Vector3.Lerp(wind, snap, 1f - Mathf.Pow(1f - (q - 0.14f) / 0.18f, 3f))
                        : snap;
                target = shoulderPos + offs;
                armSpeed = 11f;
            }
            else if (ps.On && reaching)
            {
                // Latched: the hand sits ON the designed socket for the whole
                // swing, and the straight elbow IS the line.
                Vector3 d = (isLeft ? ps.AnchorL : ps.AnchorR) - shoulder.position;
                // The anchor direction is turned into the parent's space, because shoulderPos is a
                // local position.
                Transform pt = shoulder.parent;
                if (pt != null) d = Quaternion.Inverse(pt.rotation) * d;
                // The arm's two bones add up to 3.04 + 2.64 = 5.68; 5.112 is 90% of that, so the
                // elbow looks nearly straight while the reach stays short of full extension.
                float full = 5.112f;
                target = d.sqrMagnitude > 1e-6f
                    ? shoulderPos + d.normalized * full
                    : shoulderPos + new Vector3(side * 0.4f, 4f, 0.5f);
                armSpeed = 11f;
            }
            else if (st.PunchTime > 0f)
            {
                float p = Mathf.Min(1f, st.PunchTime / 0.55f);
                // Jab: cock to the waist -> throw out straight -> hold -> return to rest.
                // Hook: wide swing round to the body -> hold -> return. Both keep a lead hand up.
                if (attacking)
                {
                    Vector3 cock = new Vector3(side * 0.62f, 0.35f, 1.75f);
                    Vector3 onG = new Vector3(side * 2f, -1.25f, -1.7f);
                    Vector3 landAt = st.PunchStage == 0
                        ? new Vector3(-side * 0.3f, 0.35f, 6.3f)  // a jab drives straight through the target
                        : st.PunchStage == 1
                            ? new Vector3(-side * 1.35f, 0.05f, 6.1f)
                            : new Vector3(-side * 0.1f, 5f, 3.4f); // uppercut: aimed up/in
                    // The punch has four beats: cock 0–0.24, strike 0.24–0.40 with an ease-out,
                    // hold 0.40–0.62, and a smoothstepped return.
                    if (p < 0.24f) target = shoulderPos + Vector3.Lerp(cock, onG, Mathf.Pow(p / 0.24f, 2f));
                    else if (p < 0.40f) { float q = (p - 0.24f) / 0.16f; target = shoulderPos + Vector3.Lerp(onG, landAt, 1f - Mathf.Pow(1f - q, 3f)); }
                    else if (p < 0.62f) target = shoulderPos + landAt;
                    else {
                        // Back to the fight stance like a book closing — the return is
                        // the slowest motion of the beat, the impact its sharpest.
                        float q = (p - 0.62f) / 0.38f;
                        target = shoulderPos + Vector3.Lerp(landAt, cock, q * q * (3f - 2f * q));
                    }
                }
                else
                {
                    Vector3 guardHand = new Vector3(side * 0.75f, -0.35f, 1.5f);
                    Vector3 tuck = new Vector3(side * 2.2f, 1.1f, -2.6f);
                    // The guard hand tucks in step with the strike, then releases only 70% of the
                    // way by the end.
                    float tk = p < 0.24f ? 0f : p < 0.40f ? (p - 0.24f) / 0.16f : p < 0.62f ? 1f : 1f - (p - 0.62f) / 0.38f * 0.7f;
                    target = shoulderPos + Vector3.Lerp(guardHand, tuck, Mathf.Clamp01(tk));
                }
            }
            else
            {
                float runPump = Mathf.Min(1f, speed / 50f);
                float stillMix = 1f - runPump;
                float walkSwing = (isLeft ? 1f : -1f) * Mathf.Sin(st.WalkPhase * Mathf.PI * 2f) * Mathf.Min(1f, speed / 12f) * runPump;
                float swingMul = 1.4f + sprintMode * (rig.armSwingSprint / rig.armSwingRun - 1f) * 1.4f;
                // The pump lifts the fists on a sprint, by the same rule as the run it grew from.
                float pumpUp = sprintMode * rig.armPumpUp * 0.18f;
                float pump = Mathf.Max(0f, walkSwing) * swingMul;
                target = shoulderPos + new Vector3(
                    side * (1.2f - 1.3f * stillMix),
                    -3.9f - 1.6f * stillMix + pump + pumpUp * Mathf.Abs(walkSwing),
                    walkSwing * 1.3f - 0.3f * stillMix);
                // A hit pulls the hands toward the same cocked pose the punch starts from; the
                // pull is full once hitK reaches 0.5.
                if (hitK > 0.05f) target = Vector3.Lerp(target, shoulderPos + new Vector3(side * 0.62f, 0.35f, 1.75f), Mathf.Min(1f, hitK * 2f));
                if (fightK > 0f) target = Vector3.Lerp(target, shoulderPos + new Vector3(side * 0.48f, 1.05f, 2f), fightK);
            }

            Vector3 hand = isLeft ? mem.HandL : mem.HandR;
            // The hand chases its target at armSpeed: 22 normally, and 11 while throwing a line or
            // latched on one.
            hand = Vector3.Lerp(hand, target, Mathf.Min(1f, dt * armSpeed));
            if (isLeft) mem.HandL = hand; else mem.HandR = hand;

            var elbowMem = isLeft ? mem.ElbowL : mem.ElbowR;
            SwingProceduralRig.SolveIK(shoulderPos, hand, ArmUpper, ArmLower, PoleBack, elbowMem, out var upper, out var lower);
            shoulder.localRotation = upper;
            elbow.localRotation = lower;
        }
    }
}
