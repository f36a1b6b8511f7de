using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// A humanoid rig built in code: a bone tree in model units (divided by U into metres) with
    /// simple body, limb and head pieces hung on it. Every limb hangs along -Y at rest, which is
    /// the frame SolveIK answers in. It can be posed from the 15-node ragdoll and read back into
    /// it, and while enabled it moves the hands to what they were asked to reach or hold and keeps
    /// the climbing beat that the web and camera feel.
    public sealed class SwingProceduralRig : MonoBehaviour
    {
        private const float U = 6.76f;

        /// A bend side kept from frame to frame, for when the pole lines up with the limb.
        public sealed class PoleMemory
        {
            public bool Set;
            public Vector3 pole;
        }

        // Climbing feel switches (settings). The style is a whole number; from 5 on, the feel runs.
        public static int ClimbStyle = 5;
        public static bool Feel5 => ClimbStyle >= 5;
        public static bool FeelCamera = true, FeelHeaves = true, FeelTopOut = true, FeelTopOutFace = true;
        public static bool FeelPump = true, FeelSound = true, FeelRumble = true, FeelThrum = true, TailOn = true;

        // Gait tuning, in model units, read by the walkers.
        public float strideBase = 3.35f, strideCoefficient = 0.072f, postureLift = 0.95f;
        public float bobWalk = 1.05f, bobRun = 1.05f, bobSprint = 1.2f;
        /// Where the hands and feet meet a wall while climbing (the settings menu keeps a handle to it).
        public readonly SwingWallContacts WallContacts = new SwingWallContacts();
        public float leanMax = 0.35f, leanSpeed = 0.003f, leanSprint = 0.12f;
        public float kneeWalk = 0.55f, kneeRun = 1.25f, kneeSprint = 1.6f;
        public float armSwingRun = 1f, armSwingSprint = 1.5f, armPumpUp = 1f;
        public float slidePose;
        public bool freeMaterialsOnDestroy;
        /// Someone else holds the pose: the rig leaves the hands alone.
        public bool PoseHeld;
        /// The hands can be guided onto a grip (levers, buttons).
        public bool LeverGrip = true;

        public Transform BoneRoot, BoneLumbar, BoneThoracic, BoneUpperBody, BoneHead;
        public Transform BoneShoulderL, BoneElbowL, BoneWristL, BoneShoulderR, BoneElbowR, BoneWristR;
        public Transform BoneHipL, BoneKneeL, BoneAnkleL, BoneHipR, BoneKneeR, BoneAnkleR;
        /// The right arm's reach in world units: shoulder to elbow plus elbow to wrist.
        public float ArmReachWorld => BoneElbowR != null && BoneWristR != null
            ? Vector3.Distance(BoneShoulderR.position, BoneElbowR.position) + Vector3.Distance(BoneElbowR.position, BoneWristR.position) : 0f;
        public Transform RawBoneHead => BoneHead;
        public bool RigBuilt { get; private set; }
        public bool Ragdolled => _ragFrame >= Time.frameCount - 1;

        // Climbing beat, read by the web and the camera.
        public float ClimbPoseWeight { get; private set; }
        public float ClimbEffort { get; private set; }
        public float ClimbReelPulse => 1f + 0.6f * ClimbEffort;
        public int ClimbBeats { get; private set; }
        public float ClimbBeatStrength { get; private set; }

        private readonly List<Renderer> _body = new List<Renderer>(), _limb = new List<Renderer>(), _head = new List<Renderer>();
        private readonly PoleMemory _poleL = new PoleMemory(), _poleR = new PoleMemory();
        private int _ragFrame = -10;
        private float _beatT;
        private SwingPlayerMotor _motor;
        // Per hand: 0 left, 1 right. Where it reaches (world), how much, and how fast it eases.
        private readonly Vector3?[] _reach = new Vector3?[2];
        private readonly float[] _reachW = new float[2];
        private readonly Vector3?[] _guide = new Vector3?[2];
        private Quaternion _guideRot = Quaternion.identity;
        private float _guideRate = 3f, _guideMost = 1f, _guideW;
        private float _raise, _raiseTo, _raiseRate = 4f;
        private Transform _accessory;

        private void Awake()
        {
            BuildRig();
        }

        /// Builds the bone tree and its pieces once.
        public void BuildRig()
        {
            if (RigBuilt) return;
            BoneRoot = Bone("Root", transform, 0f, 7.75f, 0f);
            Bone("Pelvis", BoneRoot, 0f, 0f, 0f);
            BoneLumbar = Bone("Lumbar", BoneRoot, 0f, 0.4f, 0f);
            BoneThoracic = Bone("Thoracic", BoneLumbar, 0f, 0.4f, 0f);
            BoneUpperBody = Bone("UpperBody", BoneThoracic, 0f, 0.4f, 0f);
            BoneHead = Bone("Head", BoneUpperBody, 0f, 1.4f, 0f);
            for (int s = -1; s <= 1; s += 2)
            {
                string n = s < 0 ? "L" : "R";
                var side = s < 0 ? SwingCharacterSide.Left : SwingCharacterSide.Right;
                Transform sh = Bone("Shoulder" + n, BoneUpperBody, s * 1.45f, 0.4f, 0f);
                Transform el = Bone("Elbow" + n, sh, 0f, -3.1f, 0f);
                Transform wr = Bone("Wrist" + n, el, 0f, -2.9f, 0f);
                Transform hp = Bone("Hip" + n, BoneRoot, s * 1.1f, -2.25f, 0f);
                Transform kn = Bone("Knee" + n, hp, 0f, -3.84f, 0f);
                Transform an = Bone("Ankle" + n, kn, 0f, -3.3f, 0f);
                if (s < 0) { BoneShoulderL = sh; BoneElbowL = el; BoneWristL = wr; BoneHipL = hp; BoneKneeL = kn; BoneAnkleL = an; }
                else { BoneShoulderR = sh; BoneElbowR = el; BoneWristR = wr; BoneHipR = hp; BoneKneeR = kn; BoneAnkleR = an; }
                Piece(_limb, sh, PrimitiveType.Capsule, new Vector3(0f, -1.55f, 0f), new Vector3(0.9f, 1.7f, 0.9f), SwingCharacterRegion.UpperArm, side);
                Piece(_limb, el, PrimitiveType.Capsule, new Vector3(0f, -1.45f, 0f), new Vector3(0.75f, 1.6f, 0.75f), SwingCharacterRegion.Forearm, side);
                Piece(_limb, wr, PrimitiveType.Sphere, new Vector3(0f, -0.45f, 0f), new Vector3(0.55f, 0.8f, 0.35f), SwingCharacterRegion.Hand, side);
                Piece(_limb, hp, PrimitiveType.Capsule, new Vector3(0f, -1.9f, 0f), new Vector3(1.2f, 2.1f, 1.2f), SwingCharacterRegion.Thigh, side);
                Piece(_limb, kn, PrimitiveType.Capsule, new Vector3(0f, -1.65f, 0f), new Vector3(0.95f, 1.8f, 0.95f), SwingCharacterRegion.Shin, side);
                Piece(_limb, an, PrimitiveType.Cube, new Vector3(0f, -0.3f, 0.45f), new Vector3(0.8f, 0.5f, 1.8f), SwingCharacterRegion.Foot, side);
            }
            Piece(_body, BoneRoot, PrimitiveType.Cube, new Vector3(0f, -0.9f, 0f), new Vector3(3.2f, 1.8f, 1.8f), SwingCharacterRegion.Pelvis);
            Piece(_body, BoneLumbar, PrimitiveType.Cube, new Vector3(0f, 0.4f, 0f), new Vector3(2.8f, 1.2f, 1.7f), SwingCharacterRegion.Waist);
            Piece(_body, BoneUpperBody, PrimitiveType.Cube, new Vector3(0f, -0.1f, 0f), new Vector3(3.5f, 1.6f, 1.9f), SwingCharacterRegion.Chest);
            Piece(_head, BoneHead, PrimitiveType.Sphere, new Vector3(0f, 0.85f, 0.1f), new Vector3(1.5f, 1.8f, 1.6f), SwingCharacterRegion.Head);
            RigBuilt = true;
        }

        private static Transform Bone(string name, Transform parent, float x, float y, float z)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = new Vector3(x, y, z) / U;
            return t;
        }

        private static void Piece(List<Renderer> into, Transform bone, PrimitiveType type, Vector3 at, Vector3 size,
            SwingCharacterRegion region, SwingCharacterSide side = SwingCharacterSide.Centre)
        {
            Transform t = SwingPrimitives.Create(bone, bone.name + " skin", type, new Material(Shader.Find("Standard")));
            t.localPosition = at / U;
            t.localScale = size / U;
            into.Add(t.GetComponent<Renderer>());
            // Tagged with its region and side, so a look (SwingCharacterSkin.Apply) finds it.
            var part = t.gameObject.AddComponent<SwingCharacterPart>();
            part.region = region; part.side = side;
        }

        /// The renderers of the trunk, the limbs and the head, for painting.
        public void CollectSkin(List<Renderer> body, List<Renderer> limbs, List<Renderer> head)
        {
            if (!RigBuilt) BuildRig();
            body?.AddRange(_body);
            limbs?.AddRange(_limb);
            head?.AddRange(_head);
        }

        /// Two-bone IK in the parent's frame. From `root` to `target` with the upper and lower
        /// lengths; the middle joint bends toward `pole` (or the side remembered in `mem` when the
        /// pole lines up with the reach). The rotations are local, for limbs hanging along -Y.
        public static void SolveIK(Vector3 root, Vector3 target, float upper, float lower, Vector3 pole, PoleMemory mem,
            out Quaternion upperRot, out Quaternion lowerRot)
        {
            Vector3 d = target - root;
            Vector3 dir = d.sqrMagnitude > 1e-10f ? d.normalized : Vector3.down;
            float dist = Mathf.Clamp(d.magnitude, Mathf.Abs(upper - lower) + 1e-4f, upper + lower - 1e-4f);
            Vector3 side = pole - dir * Vector3.Dot(pole, dir);
            if (side.sqrMagnitude < 1e-6f)
            {
                side = mem != null && mem.Set ? mem.pole - dir * Vector3.Dot(mem.pole, dir) : Vector3.Cross(dir, Vector3.right);
                if (side.sqrMagnitude < 1e-6f) side = Vector3.Cross(dir, Vector3.forward);
            }
            side.Normalize();
            if (mem != null) { mem.pole = side; mem.Set = true; }
            float cosA = Mathf.Clamp((upper * upper + dist * dist - lower * lower) / (2f * upper * dist), -1f, 1f);
            float sinA = Mathf.Sqrt(1f - cosA * cosA);
            Vector3 mid = root + (dir * cosA + side * sinA) * upper;
            Vector3 end = root + dir * dist;
            upperRot = Hang(mid - root, side);
            lowerRot = Quaternion.Inverse(upperRot) * Hang(end - mid, side);
        }

        /// The rotation that turns -Y onto `along`, keeping +Z toward `side`.
        private static Quaternion Hang(Vector3 along, Vector3 side)
        {
            Vector3 up = -along.normalized;
            Vector3 fwd = side - up * Vector3.Dot(side, up);
            if (fwd.sqrMagnitude < 1e-8f) fwd = Vector3.Cross(up, Vector3.right);
            return Quaternion.LookRotation(fwd.normalized, up);
        }

        /// The 15 joints in ragdoll order and units.
        public Vector3[] ReadRagdollJointsSource()
        {
            if (!RigBuilt) BuildRig();
            Transform[] b = Joints();
            var p = new Vector3[b.Length];
            for (int i = 0; i < b.Length; i++) p[i] = b[i].position * U;
            p[5] = GetWristWorld(true) * U; p[8] = GetWristWorld(false) * U;
            p[11] = GetAnkleWorld(true) * U; p[14] = GetAnkleWorld(false) * U;
            return p;
        }

        private Transform[] Joints()
        {
            return new[] { BoneRoot, BoneUpperBody, BoneHead, BoneShoulderL, BoneElbowL, BoneWristL, BoneShoulderR, BoneElbowR, BoneWristR,
                BoneHipL, BoneKneeL, BoneAnkleL, BoneHipR, BoneKneeR, BoneAnkleR };
        }

        /// Puts the bones where the ragdoll's nodes are: the root on the pelvis, turned by the
        /// shoulders and chest, and each bone aimed at its child node.
        public void PoseFromRagdoll(SwingRigRagdoll rag)
        {
            if (rag == null || rag.N == null || rag.N.Length < 15) return;
            if (!RigBuilt) BuildRig();
            Vector3 N(int i) => rag.N[i].pos / U;
            Vector3 up = N(1) - N(0), across = (N(6) - N(3)) + (N(12) - N(9));
            Vector3 fwd = Vector3.Cross(across, up);
            BoneRoot.position = N(0);
            if (fwd.sqrMagnitude > 1e-8f && up.sqrMagnitude > 1e-8f) BoneRoot.rotation = Quaternion.LookRotation(fwd.normalized, up.normalized);
            BoneLumbar.localRotation = BoneThoracic.localRotation = BoneUpperBody.localRotation = Quaternion.identity;
            Aim(BoneLumbar, BoneUpperBody.position, N(1));
            Aim(BoneUpperBody, BoneHead.position, N(2));
            Aim(BoneShoulderL, BoneElbowL.position, N(4)); Aim(BoneElbowL, BoneWristL.position, N(5));
            Aim(BoneShoulderR, BoneElbowR.position, N(7)); Aim(BoneElbowR, BoneWristR.position, N(8));
            Aim(BoneHipL, BoneKneeL.position, N(10)); Aim(BoneKneeL, BoneAnkleL.position, N(11));
            Aim(BoneHipR, BoneKneeR.position, N(13)); Aim(BoneKneeR, BoneAnkleR.position, N(14));
            _ragFrame = Time.frameCount;
        }

        /// Turns a bone so its child, now at `child`, swings onto `want`.
        private static void Aim(Transform bone, Vector3 child, Vector3 want)
        {
            Vector3 a = child - bone.position, b = want - bone.position;
            if (a.sqrMagnitude < 1e-10f || b.sqrMagnitude < 1e-10f) return;
            bone.rotation = Quaternion.FromToRotation(a, b) * bone.rotation;
        }

        public Vector3 GetWristWorld(bool left)
        {
            Transform w = left ? BoneWristL : BoneWristR;
            return w != null ? w.position : transform.position;
        }

        public Vector3 GetAnkleWorld(bool left)
        {
            Transform a = left ? BoneAnkleL : BoneAnkleR;
            return a != null ? a.position : transform.position;
        }

        /// Where a web strand leaves the hand: the middle of the palm, below the wrist.
        public Vector3 StrandWrist(bool left)
        {
            Transform w = left ? BoneWristL : BoneWristR;
            return w != null ? w.TransformPoint(new Vector3(0f, -0.6f, 0f) / U) : transform.position + Vector3.up * 1.4f;
        }

        public void HandLReach(Vector3 at) { _reach[0] = at; }
        public void HandRReach(Vector3 at) { _reach[1] = at; }
        public void HandLDown() { _reach[0] = null; }
        public void HandRDown() { _reach[1] = null; }
        public void ClearGuidedHands() { _reach[0] = _reach[1] = null; GuideClear(); }

        /// Both hands onto two grips, turned with `rot`, eased in over `over` seconds up to `most`.
        public void GuideHandsTo(Vector3 left, Vector3 right, Quaternion rot, float over, float most = 1f)
        {
            _guide[0] = left; _guide[1] = right; _guideRot = rot;
            _guideRate = 1f / Mathf.Max(0.01f, over); _guideMost = Mathf.Clamp01(most);
        }

        public void GuideClear() { _guide[0] = _guide[1] = null; }

        /// The right hand raised (an aimed prop) by `amount`, over `time` seconds.
        public void SetHandRaise(float amount, float time)
        {
            _raiseTo = Mathf.Clamp01(amount);
            _raiseRate = 1f / Mathf.Max(0.01f, time);
        }

        /// A prop in the right hand by name (replacing any before); empty puts it away.
        public void HandAccessory(string name)
        {
            if (!RigBuilt) BuildRig();
            if (_accessory != null) Destroy(_accessory.gameObject);
            _accessory = null;
            if (string.IsNullOrEmpty(name)) return;
            _accessory = SwingPrimitives.Create(BoneWristR, name, PrimitiveType.Cube, new Material(Shader.Find("Standard")));
            _accessory.localPosition = new Vector3(0f, -0.7f, 0.6f) / U;
            _accessory.localScale = new Vector3(0.35f, 0.9f, 1.6f) / U;
        }

        /// Both arms onto a two-handed grip now: each hand to its point, the elbows bent toward
        /// their poles (mixed with a bend in the chest's frame), the wrists' backs along `back`
        /// and the support hand rolled by `twist`.
        public void HoldPinArms(Vector3 right, Vector3 left, Vector3 rightPole, Vector3 leftPole, Vector3 rightBend, Vector3 leftBend,
            Vector3 back, float twist)
        {
            if (!RigBuilt) return;
            Quaternion chest = BoneUpperBody.rotation;
            Arm(false, right, rightPole + chest * rightBend, 1f);
            Arm(true, left, leftPole + chest * leftBend, 1f);
            if (back.sqrMagnitude > 1e-6f)
            {
                Vector3 fore = (BoneWristR.position - BoneElbowR.position).normalized;
                BoneWristR.rotation = Quaternion.LookRotation(back.normalized, -fore);
                BoneWristL.rotation = Quaternion.AngleAxis(twist * 90f, fore) * Quaternion.LookRotation(back.normalized, -fore);
            }
        }

        /// One arm to a world point, with the elbow toward a world pole, blended by `w`.
        private void Arm(bool left, Vector3 target, Vector3 pole, float w)
        {
            Transform sh = left ? BoneShoulderL : BoneShoulderR, el = left ? BoneElbowL : BoneElbowR, wr = left ? BoneWristL : BoneWristR;
            Transform p = sh.parent;
            SolveIK(sh.localPosition, p.InverseTransformPoint(target), el.localPosition.magnitude, wr.localPosition.magnitude,
                p.InverseTransformDirection(pole), left ? _poleL : _poleR, out Quaternion up, out Quaternion lo);
            sh.localRotation = Quaternion.Slerp(sh.localRotation, up, w);
            el.localRotation = Quaternion.Slerp(el.localRotation, lo, w);
        }

        /// While climbing: the hand that is highest is the anchor the camera leans to.
        public bool ClimbAnchor(out Vector3 at)
        {
            at = Vector3.zero;
            if (!RigBuilt || ClimbPoseWeight <= 0.01f) return false;
            Vector3 l = GetWristWorld(true), r = GetWristWorld(false);
            at = l.y >= r.y ? l : r;
            return true;
        }

        private void LateUpdate()
        {
            if (!RigBuilt) return;
            float dt = Time.deltaTime;
            if (_motor == null) _motor = GetComponentInParent<SwingPlayerMotor>();
            Climb(dt);
            if (PoseHeld || Ragdolled) return;
            _guideW = Mathf.MoveTowards(_guideW, _guide[0].HasValue ? _guideMost : 0f, _guideRate * dt);
            _raise = Mathf.MoveTowards(_raise, _raiseTo, _raiseRate * dt);
            for (int h = 0; h < 2; h++)
            {
                _reachW[h] = Mathf.MoveTowards(_reachW[h], _reach[h].HasValue ? 1f : 0f, 3f * dt);
                bool left = h == 0;
                Vector3 side = BoneUpperBody.right * (left ? -1f : 1f);
                if (_guide[h].HasValue && _guideW > 0f) Arm(left, _guide[h].Value, _guideRot * Vector3.down + side, _guideW);
                else if (_reach[h].HasValue && _reachW[h] > 0f) Arm(left, _reach[h].Value, side - BoneUpperBody.forward, _reachW[h]);
                else if (!left && _raise > 0f)
                {
                    Vector3 aim = BoneShoulderR.position + BoneUpperBody.forward * 5.5f / U + Vector3.up * 0.4f / U;
                    Arm(false, aim, side + Vector3.down, _raise);
                }
            }
        }

        /// The climbing beat: hand over hand every 0.45 s while he climbs and moves, each beat a
        /// pulse of effort that fades.
        private void Climb(float dt)
        {
            bool climbing = _motor != null && _motor.Climbing;
            ClimbPoseWeight = Mathf.MoveTowards(ClimbPoseWeight, climbing ? 1f : 0f, 4f * dt);
            float speed = climbing ? _motor.Velocity.magnitude : 0f;
            if (climbing && speed > 0.2f)
            {
                _beatT += dt;
                if (_beatT >= 0.45f)
                {
                    _beatT -= 0.45f;
                    ClimbBeats++;
                    ClimbBeatStrength = Mathf.Clamp01(speed / 6f);
                }
            }
            ClimbEffort = climbing ? ClimbBeatStrength * Mathf.Exp(-6f * _beatT) : Mathf.MoveTowards(ClimbEffort, 0f, 4f * dt);
        }

        private void OnDestroy()
        {
            if (!freeMaterialsOnDestroy) return;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                if (r != null && r.sharedMaterial != null) Destroy(r.sharedMaterial);
        }
    }
}
