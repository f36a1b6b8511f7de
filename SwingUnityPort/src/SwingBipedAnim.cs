/*
 * Poses a clip-less ragdoll rig each frame from a State snapshot, working in rig units where model
 * positions are divided by U. Apply derives the run blend, stance fraction and step length from
 * speed through GaitOf (which Cadence also uses), then sets the root transform, body bob and lean,
 * and the spine twist for attacks. After that it runs ApplyLeg and ApplyArm once per side. Each
 * limb builds a target, eases it toward the value stored in Memory and hands the result to
 * SwingProceduralRig.SolveIK. GunArms builds a minimal gun-carry State and runs only the arm path,
 * so one Memory per body must persist across frames for either entry point.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Procedural biped gait + procedural arm poses for the <see cref="SwingProceduralRig"/> ragdoll puppet.
    ///
    /// The ragdoll carries NO animation clips: the gait is authored as IK targets (feet stepped
    /// from the walk phase, hips traveling with the body) plus spine-bone pitch/yaw/roll, and the
    /// attack/aim/hit poses are hand IK targets.
    /// </summary>
    public static class SwingBipedAnim
    {
        // ─── full 3D rig geometry (SwingProceduralRig) ────────────
        private const float RigTorsoY = 7.75f; // BoneRoot height
        /// <summary>
        /// Hip joint height in rig units; ApplyLeg uses it as the IK root height and ApplyArm uses
        /// it as the base height for the gun-stance hand anchors.
        /// </summary>
        private const float HipY = 5.50f; // hip joints / foot base (feet at the origin)
        private const float ShY = 9.35f; // shoulder joints / hand base
        /// <summary>
        /// Thigh plus shin is 7.14, more than the 5.50 hip height, so a foot target on the ground
        /// sits inside the leg's reach and the knee stays bent.
        /// </summary>
        private const float IkL1 = 3.84f; // thigh
        private const float IkL2 = 3.30f; // shin

        /// <summary>
        /// Used only in GaitOf: the run blend rises over a span of WalkMax − 2 = 24 speed units,
        /// starting at speed 15.
        /// </summary>
        private const float WalkMax = 26f;
        private const float StrideBase = 3.35f;
        private const float StrideCoeff = 0.072f;
        /// <summary>
        /// Swing-phase foot lift is (KneeWalk + runMode·KneeRun)·gait Knee; both constants are also
        /// reused as plain offsets for hit lean, the airborne foot, the attack foot lift and the
        /// dodge shift.
        /// </summary>
        private const float KneeWalk = 0.55f;
        private const float KneeRun = 1.25f;
        /// <summary>
        /// Body bob amplitude is (BobWalk + runMode·BobRun)·Bounce, so a full run doubles the
        /// walking bob.
        /// </summary>
        private const float BobWalk = 1.05f;
        private const float BobRun = 1.05f;
        /// <summary>
        /// Extra standing root height, fading linearly to zero at speed 60.
        /// </summary>
        private const float PostureLift = 0.95f;
        /// <summary>
        /// Forward lean in radians per speed unit, capped at 0.28 rad (reached near speed 93).
        /// </summary>
        private const float LeanSpeed = 0.003f;
        /// <summary>Model units → rig world units.</summary>
        private const float U = 6.76f;

        /// <summary>
        /// Knee bend direction for both legs' IK.
        /// </summary>
        private static readonly Vector3 PoleFwd = new Vector3(0f, 0f, 1f);
        /// <summary>
        /// Carry direction tipped 45° down and forward, the slerp goal for LowReady.
        /// </summary>
        private static readonly Vector3 LowReadyDir = new Vector3(0f, -1f, 1f).normalized;

        /// <summary>Center-to-center distance of the combat-stance hand anchors, ×5 to match
        /// the rig's grip span.</summary>
        public static readonly float RifleGripApart =
            (SwingGunStance.StandLeftHand - SwingGunStance.StandRightHand).magnitude * 5f;

        /// <summary>Per-body feet/hand/knee memory between frames.</summary>
        public sealed class Memory
        {
            /// <summary>
            /// Smoothed hand targets in rig space; HandsSet marks that ApplyArm has seeded them on
            /// its first call.
            /// </summary>
            public Vector3 HandL, HandR;
            public bool HandsSet;
            public float WalkPhase;
            public bool WalkPhaseSeeded;
            /// <summary>
            /// Knee pole state carried between frames for each leg's SolveIK; the arms pass null
            /// instead.
            /// </summary>
            public readonly SwingProceduralRig.PoleMemory KneeL = new SwingProceduralRig.PoleMemory();
            public readonly SwingProceduralRig.PoleMemory KneeR = new SwingProceduralRig.PoleMemory();
            /// <summary>
            /// Feet start at the hip width and ease from here toward the first frame's targets.
            /// </summary>
            public Vector3 FootL = new Vector3(-1.1f, 0f, 0f);
            public Vector3 FootR = new Vector3(1.1f, 0f, 0f);
        }

        /// <summary>Species gait tuning. Default = man.</summary>
        public struct Gait
        {
            /// <summary>
            /// Lower-case values ≤ 0 fall back through the properties below, so default(Gait)
            /// behaves like a neutral gait; sway and armLift are read raw and stay 0.
            /// </summary>
            public float stride, stance, knee, armSwing, armWidth, armLift, sway, bounce;
            public static Gait Man => new Gait
            {
                stride = 1f, stance = 0.92f, knee = 1f, armSwing = 1.05f,
                armWidth = 1f, armLift = 0f, sway = 0.022f, bounce = 1f,
            };
            /// <summary>Lady stride: shorter faster feet, narrower arm swing, arms held higher.</summary>
            public static Gait Woman => new Gait
            {
                stride = 0.93f, stance = 0.56f, knee = 1.08f, armSwing = 0.82f,
                armWidth = 0.78f, armLift = 0.38f, sway = 0.055f, bounce = 1.08f,
            };
            /// <summary>
            /// Fallbacks: a zero or negative stride gives 1 and a zero or negative stance gives
            /// 0.9.
            /// </summary>
            public float Stride => stride > 0 ? stride : 1f;
            public float Stance => stance > 0 ? stance : 0.9f;
            public float Knee => knee > 0 ? knee : 1f;
            public float ArmSwing => armSwing > 0 ? armSwing : 1f;
            public float ArmWidth => armWidth > 0 ? armWidth : 1f;
            public float Bounce => bounce > 0 ? bounce : 1f;
        }

        /// <summary>
        /// Per-frame inputs; Apply and the limb methods read it by in-reference and never write to
        /// it.
        /// </summary>
        public struct State
        {
            /// <summary>
            /// Divided by U to give the rig's world position.
            /// </summary>
            public Vector3 PosSource; // body position in model units
            /// <summary>
            /// Radians; converted with Rad2Deg for the yaw.
            /// </summary>
            public float FacingY;
            public float SpeedSource;
            /// <summary>
            /// Stride cycle position wrapped into [0,1); the right leg runs half a cycle behind the
            /// left.
            /// </summary>
            public float WalkPhase;
            public bool Grounded;

            /// <summary>
            /// Lowers the root by 0.6 and the hips by 0.3 at full value, and reduces lean by 0.55
            /// rad.
            /// </summary>
            public float HitFrac; // 0..1 flinch
            public float AttackProg; // 0..1 swing in flight (0 = idle)
            /// <summary>
            /// Compared as exact strings: any kind other than "kick", "cross" or "hook" takes the
            /// jab twist in the spine, and any kind other than "jab" or "cross" takes the hook
            /// strike in the arms.
            /// </summary>
            public string AttackKind; // "jab" / "cross" / "hook" / "kick"

            public float AimPose; // 0..1 aim blend
            public float PhonePose; // 0..1 phone carry blend
            public float HandsUp; // surrender scare blend
            public float Cower; // crouched flinch blend
            public float RecoilPose; // 0..1 recoil-impulse blend
            public float DodgePose; // 0..1 dodge blend
            /// <summary>
            /// A value of 0 is read as +1 by Apply.
            /// </summary>
            public float DodgeSide; // ±1 dodge side
            /// <summary>
            /// Subtracted from each foot target's height before smoothing.
            /// </summary>
            public float FootDrop; // foot height offset (rig units)

            /// <summary>
            /// A near-zero vector falls back to the carry direction in ApplyArm.
            /// </summary>
            public Vector3 AimLocal; // combat aim direction the hands point along
            public bool GunCarry; // combat-stance two-hand grip
            public float LowReady; // 0..1 blend of the gun's free carry to LowReadyDir
            /// <summary>
            /// Read only for the left hand.
            /// </summary>
            public float GripApart; // combat stance: extra reach of the left hand along the gun

            /// <summary>
            /// A default Gait works through the fallback properties.
            /// </summary>
            public Gait Walk;
        }

        /// <summary>
        /// Step cycles per second at the given speed, capped at 3.2 Hz.
        /// </summary>
        public static float Cadence(float speedSource, in Gait gait)
        {
            // Below speed 0.5 the gait has no cadence.
            if (speedSource < 0.5f) return 0f;
            // Example: speed 10 gives runMode 0, stanceFrac 0.62 and stepLen 2.75, so
            // 10·0.62/(2·2.75) ≈ 1.13 Hz.
            GaitOf(speedSource, gait, out float _, out float stanceFrac, out float stepLen);
            return Mathf.Clamp(speedSource * stanceFrac / (2f * Mathf.Max(0.5f, stepLen)),
                0.05f, 3.2f);
        }

        // ─── gait math ──────

        /// <summary>Speed → run blend, stance fraction of the cycle and step length.</summary>
        public static void GaitOf(float speedSource, in Gait gait, out float runMode,
            out float stanceFrac, out float stepLen)
        {
            // Example: speed 27 gives (27−15)/24 = 0.5; the value is 0 at or below speed 15 and 1
            // at or above 39.
            runMode = Mathf.Clamp01((speedSource - 15f) / (WalkMax - 2f));
            // A foot is planted for 62% of the cycle when walking and 36% at a full run.
            stanceFrac = 0.62f - runMode * 0.26f;
            // Clamping holds the multiplier at 2.2 below speed ≈4.8 and at 4.4 above ≈25.7.
            float stepMul = Mathf.Clamp(1.7f + speedSource * 0.105f, 2.2f, 4.4f);
            stepLen = stepMul * gait.Stride;
        }

        /// <summary>
        /// Poses the whole rig for one frame: body root, spine bones, both legs and both arms.
        /// </summary>
        public static void Apply(SwingProceduralRig rig, in State st, Memory mem, float dt)
        {
            // A rig that is not built, or missing memory, leaves the pose untouched.
            if (rig == null || !rig.RigBuilt || mem == null) return;

            GaitOf(st.SpeedSource, st.Walk, out float runMode, out float stanceFrac,
                out float stepLen);

            // Sums a sine hump for each foot currently in stance. Example: stanceFrac 0.62 at
            // phase 0 gives 0 for the left foot plus sin(π·0.5/0.62) ≈ 0.57 for the right.
            float cycle = 0f;
            for (int pass = 0; pass < 2; pass++)
            {
                float p = Mathf.Repeat(st.WalkPhase + (pass == 1 ? 0.5f : 0f), 1f);
                if (p < stanceFrac) cycle += Mathf.Sin(Mathf.PI * (p / stanceFrac));
            }
            // +1 when walking and −1 at a full run, so running inverts the bob phase.
            float swingSign = 1f - 2f * runMode;
            float bob = (BobWalk + runMode * BobRun) * st.Walk.Bounce;
            // Subtracting 0.6 centers the bob around the hip height; it scales in up to speed 18
            // and is zero while airborne.
            float bodyBob = (cycle - 0.6f) * swingSign * bob
                            * (st.Grounded ? Mathf.Min(1f, st.SpeedSource / 18f) : 0f);
            // Example: grounded at speed 0 this adds 0.95; at speed 30 it adds 0.475.
            bodyBob += PostureLift * (1f - Mathf.Min(1f, st.SpeedSource / 60f))
                       * (st.Grounded ? 1f : 0f);
            // At rest a small 0.12-amplitude rise and fall driven by WalkPhase fades out by speed
            // 14.
            float toStand = st.Grounded ? 1f - Mathf.Min(1f, st.SpeedSource / 14f) : 0f;
            bodyBob += toStand * Mathf.Sin(st.WalkPhase * Mathf.PI * 0.9f) * 0.12f;

            float aim = Mathf.Clamp01(st.AimPose);
            // Recoil only counts while aiming.
            float recoil = Mathf.Clamp01(st.RecoilPose) * aim;
            float dodge = Mathf.Clamp01(st.DodgePose);
            float dodgeSide = Mathf.Approximately(st.DodgeSide, 0f) ? 1f : st.DodgeSide;

            // Pitch in radians from speed, run, aim and cower (forward) minus hit, recoil and
            // hands-up.
            float lean = Mathf.Min(0.28f, st.SpeedSource * LeanSpeed) + runMode * 0.13f
                         - st.HitFrac * KneeWalk + aim * 0.1f - recoil * 0.1f
                         - st.HandsUp * 0.06f + st.Cower * 0.3f;
            // Side-to-side roll once per stride, reaching full strength at speed 10 and zero while
            // airborne.
            float sway = st.Walk.sway * Mathf.Sin(st.WalkPhase * Mathf.PI * 2f)
                         * Mathf.Min(1f, st.SpeedSource / 10f)
                         * (st.Grounded ? 1f : 0f);

            Transform self = rig.transform;
            self.position = st.PosSource / U;
            // Aiming turns the whole body by −0.33 rad so the stance sits at an angle to the aim.
            self.rotation = Quaternion.Euler(0f, (st.FacingY + aim * -0.33f) * Mathf.Rad2Deg, 0f);

            // A full dodge drops both the root and the hips by 0.3.
            float stanceLift = -dodge * 0.3f;
            float rootPitch = 0f, rootYaw = 0f, rootRoll = 0f, rootDrop = 0f;
            float lumbarYaw = 0f, thoracicYaw = 0f, upperYaw = 0f;

            // Attack twists are skipped once aim reaches 0.1.
            if (st.AttackProg > 0f && aim < 0.1f)
            {
                float prog = Mathf.Clamp01(st.AttackProg);
                // Wind-up ramps 0→1 by 0.24, crosses to −1 by 0.42, holds to 0.64, then returns to
                // 0 at 1; example: prog 0.33 gives 1 − 2·(0.09/0.18) = 0.
                float wind = prog < 0.24f ? prog / 0.24f
                    : prog < 0.42f ? 1f - 2f * ((prog - 0.24f) / 0.18f)
                    : prog < 0.64f ? -1f
                    : -1f + (prog - 0.64f) / 0.36f;
                if (st.AttackKind == "kick")
                {
                    // Body twist peaks at prog 0.36 and ends at 0.72; the root dip peaks at 0.15
                    // and ends at 0.3.
                    float kick = Mathf.Sin(Mathf.PI * Mathf.Min(1f, prog / 0.72f));
                    rootPitch -= kick * 0.13f;
                    rootRoll += kick * 0.2f;
                    lumbarYaw -= kick * 0.18f;
                    thoracicYaw += kick * 0.3f;
                    upperYaw += kick * 0.22f;
                    rootDrop -= Mathf.Sin(Mathf.PI * Mathf.Min(1f, prog / 0.3f)) * 0.36f;
                }
                else
                {
                    // Cross and hook twist one way and everything else the other; power scales the
                    // cross most and the jab least.
                    float dir = st.AttackKind == "cross" || st.AttackKind == "hook" ? 1f : -1f;
                    float power = st.AttackKind == "cross" ? 0.92f : st.AttackKind == "hook" ? 0.76f : 0.52f;
                    rootYaw += dir * wind * power * 0.18f;
                    // The lumbar bone counter-rotates against the root while the upper spine adds
                    // to it.
                    lumbarYaw -= dir * wind * power * 0.22f;
                    thoracicYaw += dir * wind * power * 0.38f;
                    upperYaw += dir * wind * power * 0.46f;
                    rootRoll -= dir * Mathf.Sin(Mathf.PI * prog) * 0.08f;
                }
            }

            Transform body = rig.BoneRoot;
            // Unity's bool conversion skips missing or destroyed bones.
            if (body)
            {
                // Height is built in rig units, then divided by U like the root position.
                body.localPosition = new Vector3(0f,
                    (RigTorsoY + bodyBob - st.HitFrac * 0.6f + stanceLift + rootDrop) / U, 0f);
                body.localRotation = Quaternion.Euler(
                    (lean + dodge * 0.16f + rootPitch) * Mathf.Rad2Deg,
                    (aim * -0.09f + rootYaw) * Mathf.Rad2Deg,
                    (dodge * dodgeSide * -0.2f + rootRoll + sway) * Mathf.Rad2Deg);
            }

            if (rig.BoneLumbar)
                rig.BoneLumbar.localRotation = Quaternion.Euler(aim * 0.07f * Mathf.Rad2Deg,
                    (aim * -0.02f + lumbarYaw) * Mathf.Rad2Deg, aim * -0.04f * Mathf.Rad2Deg);
            if (rig.BoneThoracic)
                rig.BoneThoracic.localRotation = Quaternion.Euler(0f,
                    (aim * -0.01f + thoracicYaw) * Mathf.Rad2Deg, 0f);
            if (rig.BoneUpperBody)
                rig.BoneUpperBody.localRotation = Quaternion.Euler(recoil * -0.08f * Mathf.Rad2Deg,
                    (aim * -0.02f + upperYaw) * Mathf.Rad2Deg, (aim * -0.07f - sway * 0.65f) * Mathf.Rad2Deg);

            // Left leg is side −1 / index 0 and right is +1 / index 1; both get the same bob and
            // lift so the hips match the root.
            ApplyLeg(rig, st, mem, dt, -1f, 0, runMode, stanceFrac, stepLen, bodyBob, stanceLift, aim,
                dodge, dodgeSide);
            ApplyLeg(rig, st, mem, dt, 1f, 1, runMode, stanceFrac, stepLen, bodyBob, stanceLift, aim,
                dodge, dodgeSide);

            // Arms run after the legs; they only touch shoulder and elbow bones.
            ApplyArm(rig, st, mem, dt, -1f, aim, recoil);
            ApplyArm(rig, st, mem, dt, 1f, aim, recoil);
        }

        /// <summary>
        /// Combat-stance arms-only pose: drives ONLY the two shoulder/elbow limbs through the gun
        /// grip targets (legs and spine are owned by the caller).
        /// </summary>
        public static void GunArms(
            SwingProceduralRig rig,
            float aim, Vector3 aimLocal, float lowReady, float recoil,
            Memory mem,
            float dt,
            float gripApart = 0f)
        {
            if (rig == null || !rig.RigBuilt || mem == null) return;

            float a = Mathf.Clamp01(aim);
            // Recoil is pre-scaled by aim and passed directly, so ApplyArm uses this value rather
            // than the State's.
            float recoilPose = Mathf.Clamp01(recoil) * a;
            // With GunCarry set, ApplyArm always takes the grip branch; speed, attack, hands-up
            // and cower stay at zero.
            var st = new State
            {
                AimPose = a,
                AimLocal = aimLocal,
                GunCarry = true,
                LowReady = Mathf.Clamp01(lowReady),
                RecoilPose = recoil,
                Grounded = true,
                GripApart = gripApart,
            };
            ApplyArm(rig, st, mem, dt, -1f, a, recoilPose);
            ApplyArm(rig, st, mem, dt, 1f, a, recoilPose);
        }

        // ─── per-limb application ───────────────────────────────────────────────────────────

        /// <summary>
        /// One foot's step target: planted and sliding back during stance, lifted and swung
        /// forward otherwise. Below walking speed the feet stand apart.
        /// </summary>
        private static Vector3 WalkStep(in State st, float side, int idx, float stanceFrac, float stepLen, float runMode)
        {
            // Offsetting index 1 by half a cycle keeps the feet alternating.
            float p = Mathf.Repeat(st.WalkPhase + (idx != 0 ? 0.5f : 0f), 1f);
            float sn = side * st.Walk.Stance;
            // Below speed 5 the feet stop stepping: the left stands 0.3 back and the right 0.5
            // forward.
            if (st.SpeedSource < 5f) return new Vector3(side * 1.55f, 0f, idx != 0 ? 0.5f : -0.3f);
            float kstride = KneeWalk + runMode * KneeRun;
            float stride = kstride * st.Walk.Knee;
            // Stance slides the planted foot from +stepLen to −stepLen; example: q 0.25 puts it at
            // z = 0.5·stepLen.
            if (p < stanceFrac)
            {
                float q = p / stanceFrac;
                return new Vector3(sn, 0f, stepLen * (1f - 2f * q));
            }
            // Swing carries the foot from −stepLen back to +stepLen, lifting it by stride and
            // pulling it 45% inward at mid-swing.
            float t = (p - stanceFrac) / (1f - stanceFrac);
            return new Vector3(sn * (1f - 0.45f * Mathf.Sin(Mathf.PI * t)),
                               Mathf.Sin(Mathf.PI * t) * stride, stepLen * (2f * t - 1f));
        }

        /// <summary>One leg: foot target from the gait, attack, aim stance and dodge, smoothed
        /// and solved by two-bone IK.</summary>
        private static void ApplyLeg(SwingProceduralRig rig, in State st, Memory mem, float dt, float side, int idx,
            float runMode, float stanceFrac, float stepLen, float bodyBob, float stanceLift, float aim,
            float dodge, float dodgeSide)
        {
            Transform hip = idx == 0 ? rig.BoneHipL : rig.BoneHipR;
            Transform knee = idx == 0 ? rig.BoneKneeL : rig.BoneKneeR;
            Transform ankle = idx == 0 ? rig.BoneAnkleL : rig.BoneAnkleR;
            // The ankle is optional, but the hip and knee are needed to pose the leg.
            if (!hip || !knee) return;

            // Hip root in rig space, following the body's vertical offsets.
            var root = new Vector3(side * 1.1f, HipY + bodyBob - st.HitFrac * 0.3f + stanceLift, 0f);
            // Airborne feet tuck up and forward.
            Vector3 ft = st.Grounded
                ? WalkStep(in st, side, idx, stanceFrac, stepLen, runMode)
                : new Vector3(side * KneeWalk, 3.1f, 2f);

            if (st.AttackProg > 0f && st.AttackKind != "kick")
            {
                // The lead foot (the right for a cross, otherwise the left) lifts and steps
                // forward with progress, while the other foot braces back.
                Vector3 keep = idx == (st.AttackKind == "cross" ? 1 : 0)
                    ? new Vector3(side * 1.2f, Mathf.Sin(Mathf.PI * st.AttackProg) * KneeWalk, 0.5f + st.AttackProg * 1.6f)
                    : new Vector3(side * 1.4f, 0f, -1.1f);
                // The attack stance fully replaces the gait once prog reaches 0.14.
                ft = Vector3.Lerp(ft, keep, Mathf.Min(1f, st.AttackProg / 0.14f));
            }
            if (aim > 0f)
            {
                Vector3 stand = idx == 0 ? SwingGunStance.StandLeftFoot : SwingGunStance.StandRightFoot;
                // Stance anchors are scaled ×5; using |x| times side keeps each foot on its own
                // side.
                Vector3 plant = new Vector3(side * Mathf.Abs(stand.x) * 5f, 0f, stand.z * 5f);
                if (st.SpeedSource >= 0.65f)
                {
                    // moving while aiming: keep part of the stride, skewed by the dodge side
                    ft.x = ft.x + aim * ft.z * dodgeSide;
                    // At full aim the stride length drops to 14%.
                    ft.z = ft.z * (1f - aim * 0.86f);
                    ft = Vector3.Lerp(ft, plant, aim * 0.14f);
                }
                else
                {
                    // While standing still, aim blends the feet fully onto the stance plant.
                    ft = Vector3.Lerp(ft, plant, aim);
                }
            }
            if (dodge > 0f)
            {
                ft.x += dodge * dodgeSide * KneeRun;
            }
            if (st.FootDrop != 0f) ft.y -= st.FootDrop;
            // Smoothing factor from the frame time, capped at 1 so a long frame snaps to the
            // target; example: dt 1/60 grounded gives 0.47.
            float f = Mathf.Min(1f, dt * (st.Grounded ? 28f : 17f));
            if (idx == 0)
            {
                mem.FootL = Vector3.Lerp(mem.FootL, ft, f);
                ft = mem.FootL;
            }
            else
            {
                mem.FootR = Vector3.Lerp(mem.FootR, ft, f);
                ft = mem.FootR;
            }

            // Knee pole memory keeps the knee bend direction stable from frame to frame.
            SwingProceduralRig.SolveIK(root, ft, IkL1, IkL2, PoleFwd,
                idx == 0 ? mem.KneeL : mem.KneeR, out Quaternion upL, out Quaternion loL);

            hip.localRotation = upL;
            knee.localRotation = loL;
            // The inverse of the combined hip·knee rotation cancels the leg's rotation at the
            // ankle, so with hip→knee→ankle chained the foot keeps the hip parent's orientation.
            if (ankle) ankle.localRotation = Quaternion.Inverse(upL * loL);
        }

        /// <summary>One arm: hand target from the gun grip, kick, punch, guard or walking swing,
        /// then phone / hands-up / cower blends, smoothed and solved by two-bone IK.</summary>
        private static void ApplyArm(SwingProceduralRig rig, in State st, Memory mem, float dt, float side,
            float aim, float recoil)
        {
            Transform sh = side < 0 ? rig.BoneShoulderL : rig.BoneShoulderR;
            Transform el = side < 0 ? rig.BoneElbowL : rig.BoneElbowR;
            if (!sh || !el) return;

            // Shoulder joints in rig space; every arm target except the gun grip is an offset from
            // here.
            var shoulder = new Vector3(side * 2.2f, ShY, 0f);
            // Hands are seeded at rest on the first call so the smoothing has a starting point.
            if (!mem.HandsSet)
            {
                mem.HandL = new Vector3(-2.2f, 5.45f, 0f);
                mem.HandR = new Vector3(2.2f, 5.45f, 0f);
                mem.HandsSet = true;
            }

            bool attacking = st.AttackProg > 0f;
            float prog = Mathf.Clamp01(st.AttackProg);
            bool rightLead = st.AttackKind == "cross" || st.AttackKind == "hook";
            // Only the lead arm punches (the right for cross/hook, otherwise the left); the other
            // arm takes the plain attacking branch.
            bool punching = attacking && (side > 0f ? rightLead : !rightLead);
            // Run blend for the arms, full at speed 45.
            float run = Mathf.Min(1f, st.SpeedSource / 45f);
            Vector3 target;
            Vector3 pole;

            // ── combat-stance two-hand grip (the held rifle) ──
            if (aim > 0.001f || st.GunCarry)
            {
                Vector3 anchor = side > 0f ? SwingGunStance.StandRightHand : SwingGunStance.StandLeftHand;
                // Stance anchor scaled ×5, raised by HipY and pulled back by recoil.
                Vector3 grip = new Vector3(anchor.x * 5f, HipY + anchor.y * 5f, anchor.z * 5f - recoil * 0.62f);
                Vector3 carry = SwingGunStance.CarryDir;
                if (st.LowReady > 0.001f)
                    carry = Vector3.Slerp(carry, LowReadyDir, Mathf.Clamp01(st.LowReady)).normalized;
                // Aim direction, blended back toward the carry direction as aim drops; at aim 0 it
                // is the pure carry.
                Vector3 dir = st.AimLocal.sqrMagnitude > 1e-6f ? st.AimLocal.normalized : carry;
                dir = Vector3.Lerp(dir, carry, 1f - aim).normalized;
                // The hand is placed along the direction from this chest pivot, at the anchor's
                // distance from it, so the grip swings about the chest.
                var chest = new Vector3(-0.35f, 8.8f, 0f);
                float reach = Vector3.Distance(grip, chest) - recoil * 0.62f;
                // With GripApart set, the left hand reuses the right hand's reach and adds
                // GripApart so it sits further out along the gun.
                if (side < 0f && st.GripApart > 0f)
                {
                    Vector3 rightAnchor = SwingGunStance.StandRightHand;
                    reach = Vector3.Distance(
                                new Vector3(rightAnchor.x * 5f, HipY + rightAnchor.y * 5f, rightAnchor.z * 5f - recoil * 0.62f),
                                chest)
                            - recoil * 0.62f + st.GripApart;
                }
                grip = chest + dir * reach;
                // While carrying, at least 85% of the grip target is applied even at low aim.
                target = Vector3.Lerp(side < 0f ? mem.HandL : mem.HandR, grip,
                    Mathf.Max(aim, st.GunCarry ? 0.85f : 0f));
            }
            else if (attacking && st.AttackKind == "kick")
            {
                // Kick arms move over the first 30% of progress: the left rises forward and the
                // right swings back.
                float k = Mathf.Min(1f, prog / 0.3f);
                var from = new Vector3(side * 1.3f, -1.2f, 0.6f);
                Vector3 to = side < 0f
                    ? new Vector3(side * 1.3f, 1.3f, 2.3f)
                    : new Vector3(side * 2.5f, 0.5f, -1.5f);
                target = shoulder + Vector3.Lerp(from, to, k);
            }
            else if (attacking && punching)
            {
                var guard = new Vector3(side * 0.62f, 0.35f, 1.75f);
                var windUp = new Vector3(side * 2f, -1.25f, -1.7f);
                // The jab and cross strike forward; any other kind gets the high hook strike.
                Vector3 strike = st.AttackKind == "jab" ? new Vector3(-side * 0.3f, 0.35f, 6.3f)
                    : st.AttackKind == "cross" ? new Vector3(-side * 1.35f, 0.05f, 6.1f)
                    : new Vector3(-side * 0.1f, 5f, 3.4f);
                float t;
                // Ease-in wind-up to 0.24, cubic ease-out strike to 0.40, hold to 0.62, then
                // smoothstep back to guard; example: prog 0.32 gives t 0.5 and 0.875 of the
                // strike.
                if (prog < 0.24f)
                {
                    t = prog / 0.24f;
                    target = shoulder + Vector3.Lerp(guard, windUp, t * t);
                }
                else if (prog < 0.4f)
                {
                    t = (prog - 0.24f) / 0.16f;
                    target = shoulder + Vector3.Lerp(windUp, strike, 1f - Mathf.Pow(1f - t, 3f));
                }
                else if (prog < 0.62f)
                {
                    target = shoulder + strike;
                }
                else
                {
                    t = (prog - 0.62f) / 0.38f;
                    target = shoulder + Vector3.Lerp(strike, guard, t * t * (3f - 2f * t));
                }
            }
            else if (attacking)
            {
                var guard = new Vector3(side * 0.75f, -0.35f, 1.5f);
                var back = new Vector3(side * 2.2f, 1.1f, -2.6f);
                // The off hand holds guard, pulls back by 0.40 and holds to 0.62, then returns
                // only 70% of the way (t 0.3 at prog 1).
                float t = prog < 0.24f ? 0f
                    : prog < 0.4f ? (prog - 0.24f) / 0.16f
                    : prog < 0.62f ? 1f
                    : 1f - (prog - 0.62f) / 0.38f * 0.7f;
                target = shoulder + Vector3.Lerp(guard, back, Mathf.Clamp01(t));
            }
            else
            {
                float rest = 1f - run;
                float swingAmp = 0.9f + 2.6f * run;
                // Swing grows with run and fades in up to speed 5; example: speed 5 gives
                // 1.189·1.05 ≈ 1.25 for the man gait.
                float armSwing = swingAmp * st.Walk.ArmSwing * Mathf.Clamp01(st.SpeedSource / 5f);
                // Opposite signs per side make the arms counter-swing; at phase 0 the left foot is
                // forward and the left hand is back.
                float fwd = -Mathf.Cos(st.WalkPhase * Mathf.PI * 2f) * (side < 0f ? 1f : -1f) * armSwing;
                float lift = Mathf.Max(0f, fwd) * 0.45f;
                // At rest the hands tuck slightly inward (−0.1·side) and at a full run they move
                // out to 1.2·side.
                float width = side * (1.2f - 1.3f * rest);
                target = shoulder + new Vector3(width * st.Walk.ArmWidth,
                    -3.9f - 1.6f * rest + lift + run * (1.1f + st.Walk.armLift),
                    fwd + -0.3f * rest);
                // A flinch above 0.05 pulls the hand to a guard, fully at HitFrac 0.5.
                if (st.HitFrac > 0.05f)
                {
                    Vector3 flinch = shoulder + new Vector3(side * 0.62f, 0.35f, 1.75f);
                    target = Vector3.Lerp(target, flinch, Mathf.Min(1f, st.HitFrac * 2f));
                }
            }

            // Phone carry only moves the right hand.
            if (side > 0f && st.PhonePose > 0f)
                target = Vector3.Lerp(target, shoulder + new Vector3(-1.7f, 1.5f, 3.9f), st.PhonePose);
            // Hands-up and cower only apply without a gun pose.
            bool unarmed = aim < 0.001f && !st.GunCarry;
            if (unarmed && st.HandsUp > 0f)
                target = Vector3.Lerp(target, shoulder + new Vector3(side * 1.9f, 3.7f, 0.9f), st.HandsUp);
            if (unarmed && st.Cower > 0f)
                target = Vector3.Lerp(target, shoulder + new Vector3(-side * 0.9f, 1.9f, 1.9f), st.Cower);

            // Hand smoothing at 22 per second, capped at 1.
            float f = Mathf.Min(1f, dt * 22f);
            if (side < 0f)
            {
                mem.HandL = Vector3.Lerp(mem.HandL, target, f);
                target = mem.HandL;
            }
            else
            {
                mem.HandR = Vector3.Lerp(mem.HandR, target, f);
                target = mem.HandR;
            }

            // Gun elbows blend from the carry pole to the aim pole; otherwise elbows bend
            // backward.
            if (aim > 0.001f || st.GunCarry)
            {
                Vector3 carryPole = side > 0f ? SwingGunStance.PoleCarryR : SwingGunStance.PoleCarryL;
                Vector3 aimPole = side > 0f ? SwingGunStance.PoleAimR : SwingGunStance.PoleAimL;
                pole = Vector3.Lerp(carryPole, aimPole, aim).normalized;
            }
            else
            {
                pole = new Vector3(0f, 0f, -1f);
            }
            if (unarmed && st.HandsUp > 0f)
                pole = Vector3.Lerp(pole, new Vector3(side, -0.7f, 0.15f), st.HandsUp);
            if (unarmed && st.Cower > 0f)
                pole = Vector3.Lerp(pole, new Vector3(side * 0.6f, -1f, 0.4f), st.Cower);

            // Upper arm 3.1 and forearm 2.9; arms keep no pole memory.
            SwingProceduralRig.SolveIK(shoulder, target, 3.1f, 2.9f, pole,
                null, out Quaternion up, out Quaternion lo);
            sh.localRotation = up;
            el.localRotation = lo;
        }
    }
}
