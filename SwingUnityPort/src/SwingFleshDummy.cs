/*
 * Turns a rigged man into a target that can be wounded, dismembered and sliced. Fit walks his
 * character parts, gives each a convex hit collider plus hidden meat and bone boxes that a
 * SwingBreakable piece chips away, and records each part as a Region. Shot, Crossfire,
 * RoundIntoDown, LimpAlong and the piece's Redirect resolve a hit to a Region; Strike then opens a
 * wound, Open stores it in part-local space, and PushWounds sends it as shader arrays. Slice finds
 * the parts a blade crosses, splits their meshes through Divide or Chunks, caps the cuts in Faces,
 * and hands freed limbs, head or trunk to a SwingLimpBody stepped by LimpAll. CheckGone and
 * KeepsBreaking watch the chunks left, shed or cut off parts, and raise WhenGone or WhenMaimed;
 * Clear and Restore undo slices, materials, wounds and colliders.
 */
using System;
using System.Collections.Generic;
using Rendering = UnityEngine.Rendering;
using UnityEngine;

namespace Swing.UnityPort
{
    /// A man who can be shot and sliced apart. Every body part gets hidden meat
    /// and bone boxes of its own shape, wounds are drawn on the skin through its
    /// shader, and a slice splits the part meshes along the blade's plane. Cut
    /// limbs, the head and the trunk are handed to a limp body that keeps
    /// animating them.
    public sealed class SwingFleshDummy : MonoBehaviour
    {
        /// <summary>
        /// Scale between this file's world positions and the numbers SwingBipedAnim and the ragdoll
        /// work in. Positions handed to them are multiplied by U and positions read back are
        /// divided by it. Bone-local offsets such as new Vector3(0, 2.35, 0) are also divided by U
        /// before TransformPoint.
        /// </summary>
        const float U = 6.76f;
        /// <summary>
        /// Length of the wound and seed arrays pushed to each skin. Once a part holds this many,
        /// Open evicts the oldest wound, or drops the new one while SwingBreakable.KeepsBreaking is
        /// set.
        /// </summary>
        const int MaxWounds = 24;
        /// <summary>
        /// Crossfire and RoundIntoDown fit a new dummy only if the shot point is within this
        /// distance of the main camera. They also fit one only if no dummy was fitted in the last
        /// CrossfireEvery frames, which caps how many fits happen per frame.
        /// </summary>
        const float CrossfireReach = 80f;
        const int CrossfireEvery = 4;
        /// <summary>
        /// Seconds a new wound takes to open fully; Opening maps age onto 0.2 to 1 over this span.
        /// </summary>
        public const float WoundOpen = 0.06f;
        /// <summary>
        /// Smoothness given to NPC copies of "Swing/Clothing" materials in place of the source's
        /// own gloss.
        /// </summary>
        const float ClothShine = 0.3f;

        Transform _rig;
        SwingBreakable _piece;
        SwingEnemyMesh _body;
        SwingRigRagdoll _rag;
        /// <summary>
        /// Set once the whole man has been shed as loose pieces. After that the rig is inactive,
        /// and Update, Slice, Shot and the round entry points do nothing more with him.
        /// </summary>
        bool _riding;
        /// <summary>
        /// True while a standalone dummy is ragdolled or slumped. _downT counts down until Update
        /// lets him stand up again.
        /// </summary>
        bool _down;
        float _downT;
        float _facing;
        Vector3 _feet;
        /// <summary>
        /// Renderers hidden by Empty, such as gear on an emptied part or around the chest, so
        /// Restore can turn them back on.
        /// </summary>
        readonly List<Renderer> _hidGear = new List<Renderer>(8);
        /// <summary>
        /// One property block per dummy, reused by every read-modify-write of a renderer's block.
        /// </summary>
        MaterialPropertyBlock _mpb;
        SwingBipedAnim.Memory _mem = new SwingBipedAnim.Memory();
        /// <summary>
        /// Walk-cycle phase fed to SwingBipedAnim; Update advances it even when the dummy stands
        /// still.
        /// </summary>
        float _sway = 0.25f;

        /// <summary>
        /// Shared meat, gut and bone materials for the inside boxes, built once by Materials and
        /// used by every dummy.
        /// </summary>
        static Material _meat, _bone, _guts;

        /// Where this one walks back and forth; a zero speed keeps him standing.
        public Vector3 patrolA, patrolB;
        /// <summary>
        /// Update walks the feet toward patrolB, then patrolA, flipping target within 0.3 m. Zero
        /// or negative speed leaves the feet where they are.
        /// </summary>
        public float patrolSpeed;
        bool _toB = true;

        /// When set, a dummy that was knocked down does not get up again.
        public bool stayDown;

        /// When set, a hit slumps the dummy over instead of throwing it as a ragdoll.
        public bool noRagdoll;

        /// <summary>
        /// Slump state: Slump records the root's start pose and a horizontal tip axis, and Update
        /// eases the root over by 86 degrees across 0.55 s.
        /// </summary>
        bool _slump; float _slumpT;
        Vector3 _slumpAxis, _slumpPos0;
        Quaternion _slumpRot0;

        /// <summary>
        /// Raised by Redirect with the hit part's kind and point before any knock or wound is
        /// applied.
        /// </summary>
        public Action<SwingFleshDummy, SwingCharacterRegion, Vector3> Struck;
        public Action WhenRound;
        public Action WhenGone;
        public Action WhenMaimed;

        /// <summary>
        /// While above zero, Shot ignores rounds entirely and Crossfire skips the garment hole.
        /// </summary>
        public static int NotARound;

        /// <summary>
        /// Created on the first cut or slice by Limp(). Once it exists, it drives the rig, and
        /// LimpTick pushes wounds instead of Update.
        /// </summary>
        SwingLimpBody _limp;
        /// <summary>
        /// Set when Shot carries the man along with the hit; while set, CheckGone skips the
        /// KeepsBreaking path.
        /// </summary>
        bool _aboard;
        /// <summary>
        /// Ensures WhenGone fires at most once from SliceHim and Tell.
        /// </summary>
        bool _goneTold;
        /// <summary>
        /// Ragdoll of the man this dummy rides on, with an optional node index map. PushOwner and
        /// the seized limp body push impulses into it.
        /// </summary>
        ISwingRagBody _ownerRag;
        int[] _ownerMap;
        static SwingLimpRunner _runner;
        /// <summary>
        /// True for a dummy fitted onto an existing man's mesh by Rider. It gets separate "hit"
        /// child colliders on layer 2 and no standalone ragdoll or patrol.
        /// </summary>
        bool _npc;
        /// <summary>
        /// Set by Crossfire around its call to Shot so Shot does not cut a second garment hole.
        /// </summary>
        static bool _crossing;
        Vector3 _shotAt;
        /// <summary>
        /// Frame and point of the last Strike, used to drop a second strike at nearly the same
        /// point in the same frame.
        /// </summary>
        int _shotFrame = -1;
        static Shader _npcShader;
        /// <summary>
        /// Set on the first wound, when every part's materials are swapped to wound-capable copies.
        /// </summary>
        bool _worn;
        /// <summary>
        /// Set once Wearable has swapped any materials; Restore then releases a corpse fade it may
        /// have started.
        /// </summary>
        bool _swapped;
        /// <summary>
        /// Next time CheckGone may run; it rechecks every 0.25 s.
        /// </summary>
        float _goneAt;

        /// <summary>
        /// Per-part record. It holds the skin renderer and its hit collider, the hidden meat/bone
        /// stack, wound lists, swapped materials, and where the part sits on the limp body.
        /// </summary>
        sealed class Region
        {
            public SwingCharacterRegion kind;
            public Renderer body;
            public Collider bodyCol;
            public Transform part;
            public SwingCharacterSide side;
            /// <summary>
            /// gone: shed or emptied. shown: inner stack revealed. cut: a joint or slice has
            /// severed it. sliced: a blade split its skin mesh.
            /// </summary>
            public bool gone;
            public bool shown;
            public Color cloth;
            public SwingAnatomyFrame frame;
            /// <summary>
            /// Frames on which the part was struck, counted once per frame; SwingGore.SeverHeld
            /// weighs it before a part may fall off.
            /// </summary>
            public int rounds;
            /// <summary>
            /// Materials before and after Wearable's swap; Unwear puts was back only while the
            /// renderer still wears wore.
            /// </summary>
            public Material[] was;
            public Material[] wore;
            public bool skinSet;
            public Color skinWas;
            public bool cut;
            public bool sliced;
            /// <summary>
            /// The meat and bone boxes built for this part by Fit, all registered in _byStack and
            /// in the breakable piece.
            /// </summary>
            public readonly List<Transform> stack = new List<Transform>(12);
            /// <summary>
            /// Wounds in part-local space; w holds the radius, negated for Chest. born and seeds
            /// run parallel to it, index for index.
            /// </summary>
            public readonly List<Vector4> wounds = new List<Vector4>(MaxWounds);
            public readonly List<float> born = new List<float>(MaxWounds);
            public int roundFrame = -1;
            public readonly List<float> seeds = new List<float>(MaxWounds);
            /// <summary>
            /// Limb index (0 left arm, 1 right arm, 2 left leg, 3 right leg) and link (0 upper, 1
            /// lower, 2 hand/foot) set by LimpPlace; -1 for the trunk, neck and head.
            /// </summary>
            public int chain = -1;
            public int link = -1;
        }

        /// <summary>
        /// A transform's parent and local pose before Move re-parented it, so UnSlice can put it
        /// back.
        /// </summary>
        struct Moved
        {
            public Transform t;
            public Transform parent;
            public Vector3 lp;
            public Quaternion lr;
            public Vector3 ls;
        }

        /// The colliders whose meshes a slice replaced, so UnSlice can put them back.
        struct ColWas { public MeshCollider c; public Mesh mesh; }

        /// <summary>
        /// A split queued for capping. Faces runs these together after all divides of one slice so
        /// SwingBodySlice.Under can judge them as a set.
        /// </summary>
        struct FaceJob
        {
            public SwingBodySlice.Halves h;
            public bool stayFront;
            public Region region;
            public Transform other;
        }

        /// <summary>
        /// Everything a slice changed, kept per dummy so UnSlice can reverse it: split halves, cap
        /// objects, moved transforms and replaced collider meshes.
        /// </summary>
        readonly List<SwingBodySlice.Halves> _halves = new List<SwingBodySlice.Halves>(8);
        readonly List<GameObject> _faces = new List<GameObject>(16);
        readonly List<Moved> _moved = new List<Moved>(8);
        readonly List<ColWas> _colWas = new List<ColWas>(4);
        /// <summary>
        /// Limb joints cut by a slice, keyed chain * 3 + joint; left leg joint 1 is 2 * 3 + 1 = 7.
        /// </summary>
        readonly HashSet<int> _jointsCut = new HashSet<int>();
        bool _headCut;
        readonly List<Region> _regions = new List<Region>(24);
        /// <summary>
        /// Lookups from a stack box to its part and from a hit collider to its part. Gather uses
        /// _byStack to skip inner boxes, and Redirect uses _byBody.
        /// </summary>
        readonly Dictionary<Transform, Region> _byStack = new Dictionary<Transform, Region>();
        readonly Dictionary<Collider, Region> _byBody = new Dictionary<Collider, Region>();

        /// <summary>
        /// Scratch lists shared by all dummies. They are only valid inside one call, and each user
        /// clears them before and after.
        /// </summary>
        static readonly List<Moved> _pend = new List<Moved>(8);
        static readonly SwingAnatomySection.FleshLook _look = new SwingAnatomySection.FleshLook();
        /// <summary>
        /// Edge points gathered from the splits of one cut; Seared1 hands them to
        /// SwingBodySlice.Sear and clears them.
        /// </summary>
        static readonly List<Vector3> _seared = new List<Vector3>(256);
        static readonly List<FaceJob> _jobs = new List<FaceJob>(12);
        static readonly List<SwingBodySlice.Halves> _jobH = new List<SwingBodySlice.Halves>(12);
        /// <summary>
        /// Fixed-size arrays reused for every PushWounds call, since the shader arrays are
        /// MaxWounds long.
        /// </summary>
        static readonly Vector4[] _woundBuffer = new Vector4[MaxWounds];
        static readonly float[] _seedBuffer = new float[MaxWounds];
        /// <summary>
        /// Dummies that own a limp body; LimpAll steps them and LimpAlong tests rounds against
        /// them.
        /// </summary>
        static readonly List<SwingFleshDummy> _limpers = new List<SwingFleshDummy>();
        /// <summary>
        /// Frame of the last Rider fit; it starts far in the past so the first fit is never
        /// throttled.
        /// </summary>
        static int _fitFrame = -1000;
        /// <summary>
        /// Every enabled dummy, kept by OnEnable and OnDisable for PushEvery.
        /// </summary>
        static readonly List<SwingFleshDummy> _every = new List<SwingFleshDummy>();
        /// <summary>
        /// Cache from a source material to its wound-capable copy, shared by all dummies;
        /// PruneWearable drops entries whose source was destroyed.
        /// </summary>
        static readonly Dictionary<Material, Material> _npcOf = new Dictionary<Material, Material>();
        /// <summary>
        /// Colour of each copy that got a flat one-colour map in place of a texture; FlatOf reads
        /// it back as a part's cloth colour.
        /// </summary>
        static readonly Dictionary<Material, Color> _flatOf = new Dictionary<Material, Color>();
        /// <summary>
        /// Tiny textures cached by packed colour or smoothness/metal key so identical ones are made
        /// once.
        /// </summary>
        static readonly Dictionary<int, Texture2D> _flatMaps = new Dictionary<int, Texture2D>();
        static readonly Dictionary<int, Texture2D> _detailMaps = new Dictionary<int, Texture2D>();
        static readonly List<Material> _lost = new List<Material>();
        /// <summary>
        /// Frame on which Meets last called Physics.SyncTransforms, so the sync runs once per frame
        /// however many rounds are tested.
        /// </summary>
        static int _syncFrame = -1;

        /// Whether a blade crosses any bone segment, the hands, the feet, the
        /// spine, the flanks or the head of a rig.
        public static bool Crossed(SwingProceduralRig rig, SwingBodySlice.Blade b, out Vector3 at)
        {
            at = default(Vector3);
            // Segments are tested in order and the first crossing wins, with its point left in at;
            // a 0.03 tolerance is passed to each Crosses test.
            if (rig == null || !rig.RigBuilt || !b.ok) return false;
            Transform chest = rig.BoneUpperBody;
            Transform root = rig.BoneRoot;
            Transform head = rig.BoneHead;
            if (chest == null || root == null) return false;
            // Neck point above the chest bone and tail point below the root, both in bone-local
            // offsets scaled by 1/U, define the spine segment tested later.
            Vector3 neck = chest.TransformPoint(new Vector3(0f, 2.35f, 0f) / U);
            Vector3 tail = root.TransformPoint(new Vector3(0f, -2.9f, 0f) / U);
            Transform shL = rig.BoneShoulderL;
            Transform shR = rig.BoneShoulderR;
            Transform hipL = rig.BoneHipL;
            Transform hipR = rig.BoneHipR;
            if (Seg(b, rig.BoneShoulderL, rig.BoneElbowL, out at) || Seg(b, rig.BoneElbowL, rig.BoneWristL, out at)
                || Seg(b, rig.BoneShoulderR, rig.BoneElbowR, out at) || Seg(b, rig.BoneElbowR, rig.BoneWristR, out at)
                || Seg(b, rig.BoneHipL, rig.BoneKneeL, out at) || Seg(b, rig.BoneKneeL, rig.BoneAnkleL, out at)
                || Seg(b, rig.BoneHipR, rig.BoneKneeR, out at) || Seg(b, rig.BoneKneeR, rig.BoneAnkleR, out at))
                return true;
            float along;
            // Hands and feet run from the wrist or ankle to the tip points from HandTip and Toe.
            if (rig.BoneWristL != null && b.Crosses(rig.BoneWristL.position, HandTip(rig.BoneWristL), 0.03f, out at, out along)) return true;
            if (rig.BoneWristR != null && b.Crosses(rig.BoneWristR.position, HandTip(rig.BoneWristR), 0.03f, out at, out along)) return true;
            if (rig.BoneAnkleL != null && b.Crosses(rig.BoneAnkleL.position, Toe(rig.BoneAnkleL), 0.03f, out at, out along)) return true;
            if (rig.BoneAnkleR != null && b.Crosses(rig.BoneAnkleR.position, Toe(rig.BoneAnkleR), 0.03f, out at, out along)) return true;
            if (head != null && b.Crosses(neck, head.TransformPoint(new Vector3(0f, 1f, 0f) / U), 0.03f, out at, out along)) return true;
            if (b.Crosses(neck, tail, 0.03f, out at, out along)) return true;
            // Flanks, shoulder line and hip line close the outline of the trunk so a blade between
            // the limbs still counts.
            if (shL != null && hipL != null && b.Crosses(shL.position, hipL.position, 0.03f, out at, out along)) return true;
            if (shR != null && hipR != null && b.Crosses(shR.position, hipR.position, 0.03f, out at, out along)) return true;
            if (shL != null && shR != null && b.Crosses(shL.position, shR.position, 0.03f, out at, out along)) return true;
            if (hipL != null && hipR != null && b.Crosses(hipL.position, hipR.position, 0.03f, out at, out along)) return true;
            // Tolerances below grow with the rig's vertical scale, so a rig scaled by 2 gets twice
            // the room.
            float scale = Mathf.Abs(rig.transform.lossyScale.y);
            if (shL != null && shR != null && hipL != null && hipR != null)
            {
                // Centre of the four shoulder and hip points. The blade counts as crossing it when
                // that centre lies within 0.2 * scale of the blade plane and the blade reaches its
                // projection within 0.25 * scale.
                Vector3 mid = (shL.position + shR.position + hipL.position + hipR.position) * 0.25f;
                float side = b.Side(mid);
                if (Mathf.Abs(side) < 0.2f * scale && b.Reaches(mid - b.n * side, 0.25f * scale))
                {
                    at = mid - b.n * side;
                    return true;
                }
            }
            // Same test for the head bone, with 0.12 * scale for both the plane distance and the
            // reach.
            if (head != null)
            {
                float side = b.Side(head.position);
                if (Mathf.Abs(side) < 0.12f * scale && b.Reaches(head.position - b.n * side, 0.12f * scale))
                {
                    at = head.position - b.n * side;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when the blade crosses the bone segment p to q; false when either bone is missing.
        /// </summary>
        static bool Seg(SwingBodySlice.Blade b, Transform p, Transform q, out Vector3 at)
        {
            at = default(Vector3);
            float along;
            return p != null && q != null && b.Crosses(p.position, q.position, 0.03f, out at, out along);
        }

        /// <summary>
        /// Fixed point along the wrist's local down axis, used as the end of the hand.
        /// </summary>
        static Vector3 HandTip(Transform wrist)
        {
            return wrist.TransformPoint(Vector3.down * 0.088757396f);
        }

        /// <summary>
        /// Toe point below and in front of the ankle in its local space.
        /// </summary>
        static Vector3 Toe(Transform ankle)
        {
            return ankle.TransformPoint(new Vector3(0f, -0.2f, 1.2f) / U);
        }

        /// Slices a man along a blade; fatal tells whether the trunk or the head went.
        public static bool Slice(SwingEnemyMesh mesh, Color cloth, SwingBodySlice.Blade blade, out bool fatal)
        {
            fatal = false;
            if (!SwingBodySlice.On || !blade.ok || mesh == null || mesh.Rig == null || !mesh.Rig.RigBuilt) return false;
            SwingFleshDummy dummy = Rider(mesh, cloth);
            // A dummy that has already shed the whole man cannot be sliced.
            if (dummy == null || dummy._riding) return false;
            return dummy.SliceHim(blade, out fatal);
        }

        /// <summary>
        /// Chest, waist and pelvis form the trunk for slicing, meat colour, severing and wound
        /// spreading.
        /// </summary>
        static bool IsTrunk(SwingCharacterRegion k)
        {
            return k == SwingCharacterRegion.Chest || k == SwingCharacterRegion.Waist || k == SwingCharacterRegion.Pelvis;
        }

        bool SliceHim(SwingBodySlice.Blade blade, out bool fatal)
        {
            fatal = false;
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            SwingProceduralRig rig = _body != null ? _body.Rig : null;
            if (rig == null) return false;
            // A part counts as crossed when the blade cuts the bounds of its skin mesh; parts that
            // are gone or whose skin is hidden are skipped.
            List<Region> crossed = new List<Region>(6);
            foreach (Region r in _regions)
            {
                if (r.gone || r.body == null || !r.body.enabled || r.part == null) continue;
                MeshFilter mf = r.body.GetComponent<MeshFilter>();
                Vector3 p;
                if (mf != null && mf.sharedMesh != null && blade.Cuts(r.body.transform, mf.sharedMesh.bounds, out p))
                    crossed.Add(r);
            }
            if (crossed.Count == 0) return false;
            SwingReplay.Touch(transform);
            // The limp body is made before any cut, since SliceLimb, SliceHead and SliceTrunk
            // report their cuts to it.
            Limp();
            _jobs.Clear();
            bool any = false, trunk = false, headOff = false;
            Transform armL = rig.BoneUpperBody;
            Transform armR = rig.BoneUpperBody;
            Transform headOn = rig.BoneUpperBody;
            bool trunkCrossed = false;
            // The trunk goes first, because it decides whether each arm and the head hang from the
            // chest or from the root; armL, armR and headOn come back through ref.
            foreach (Region r in crossed)
                if (IsTrunk(r.kind)) { trunkCrossed = true; break; }
            if (trunkCrossed && SwingBodySlice.Trunks && SliceTrunk(rig, blade, crossed, ref armL, ref armR, ref headOn))
                any = trunk = true;
            // Limbs are cut from the upper link down (link 0, then 1, then 2). Each chain/link
            // pair is cut once even when two crossed parts share it, such as Shoulder and
            // UpperArm.
            HashSet<int> done = new HashSet<int>();
            for (int link = 0; link < 3; link++)
            {
                foreach (Region r in crossed)
                {
                    if (r.chain < 0 || r.link != link) continue;
                    int key = r.chain * 3 + r.link;
                    if (done.Contains(key)) continue;
                    done.Add(key);
                    // Arms hang from whatever the trunk cut left them on; legs hang from the root.
                    Transform hang = r.chain == 0 ? armL : r.chain == 1 ? armR : rig.BoneRoot;
                    if (SliceLimb(rig, blade, crossed, r.chain, r.link, hang)) any = true;
                }
            }
            bool headCrossed = false;
            foreach (Region r in crossed)
                if (r.kind == SwingCharacterRegion.Head || r.kind == SwingCharacterRegion.Neck) { headCrossed = true; break; }
            // The head is only cut on its own when the trunk was not cut, since SliceTrunk already
            // divides the head's meshes.
            if (headCrossed && !trunk && SliceHead(rig, blade, headOn))
            {
                any = true;
                headOff = true;
            }
            // Caps every split queued above and empties the shared job list before the result is
            // known.
            Faces(blade);
            if (!any) return false;
            // Each sliced part's hidden meat and bone boxes are disabled, renderer and collider,
            // and the part is marked cut and shown so CheckGone treats it as open.
            foreach (Region r in crossed)
            {
                if (r.gone || !r.sliced) continue;
                r.cut = true;
                r.shown = true;
                foreach (Transform t in r.stack)
                {
                    if (t == null) continue;
                    Renderer rend = t.GetComponent<Renderer>();
                    if (rend != null) rend.enabled = false;
                    Collider col = t.GetComponent<Collider>();
                    if (col != null) col.enabled = false;
                }
            }
            // Losing the trunk or the head is fatal and raises WhenGone once; any other successful
            // slice raises WhenMaimed.
            fatal = trunk | headOff;
            if (fatal)
            {
                if (!_goneTold)
                {
                    _goneTold = true;
                    WhenGone?.Invoke();
                }
            }
            else WhenMaimed?.Invoke();
            SwingBodySlice.Took(started);
            Debug.Log("[SWING] laser · sliced a man: " + crossed.Count + " part(s) crossed"
                + (trunk ? ", through the trunk" : "") + (headOff ? ", the head off" : "")
                + " in " + SwingBodySlice.LastMs.ToString("0.0") + " ms");
            return true;
        }

        bool SliceLimb(SwingProceduralRig rig, SwingBodySlice.Blade blade, List<Region> crossed, int c, int k, Transform hang)
        {
            // Slices link k of limb chain c. If the joint at k is already cut, the cut moves to
            // the next joint down; meshes are only chunked in place when both ends of the part lie
            // on one side.
            Transform[] bones = Chain(rig, c);
            if (bones == null || bones[k] == null) return false;
            Transform bone = bones[k];
            int joint = k;
            // Hands and feet (k == 2) have no joint below, so a second cut there just chops their
            // meshes.
            if (JointCut(c, k))
            {
                if (k == 2) return Chunks(blade, bone, null, blade.Side(bone.position) >= 0f);
                joint = k + 1;
            }
            // Both this joint and the next are already cut: the piece between is loose, so its
            // meshes are chunked.
            if (joint != k && JointCut(c, joint))
                return Chunks(blade, bone, bones[joint], blade.Side(bone.position) >= 0f);
            // free is the bone that comes away and keep the bone it leaves. For left arm k = 1
            // uncut, free is the elbow, keep the shoulder, near the shoulder and far the wrist.
            Transform free = bones[joint];
            Transform keep = joint > 0 ? bones[joint - 1] : hang;
            if (free == null || keep == null) return false;
            // near and far are the two ends that must land on opposite sides of the blade for the
            // limb to part at this joint; when the cut moved down, near is this link's own bone.
            Vector3 near = joint == k ? (k > 0 ? bones[k - 1].position : keep.position) : bone.position;
            Vector3 far = k < 2 ? bones[k + 1].position : c < 2 ? HandTip(bone) : Toe(bone);
            if (joint != k) far = joint < 2 ? bones[joint + 1].position : c < 2 ? HandTip(free) : Toe(free);
            float sideNear = blade.Side(near);
            float sideFar = blade.Side(far);
            // Both ends on one side (product zero or positive) means the blade only grazes the
            // part, so its meshes are chopped without freeing a joint.
            if (sideNear * sideFar >= 0f)
                return Chunks(blade, bone, k < 2 ? bones[k + 1] : null, sideNear >= 0f);
            bool keepFront = sideNear > 0f;
            List<MeshRenderer> set = new List<MeshRenderer>(16);
            Gather(bone, k < 2 ? bones[k + 1] : null, set);
            if (!Divide(blade, set, free, keep, keepFront)) return false;
            // The limp body frees the joint, _jointsCut remembers it for later slices, and the far
            // end is kicked away from the kept side.
            _limp.Cut(c, joint);
            _jointsCut.Add(c * 3 + joint);
            Kick(far, (keepFront ? -blade.n : blade.n) * 1.1f);
            return true;
        }

        void Gather(Transform bone, Transform below, List<MeshRenderer> into)
        {
            // Collects mesh renderers under bone, skipping those under below, inner stack boxes
            // and duplicates already in into.
            List<MeshRenderer> found = new List<MeshRenderer>(16);
            bone.GetComponentsInChildren(found);
            for (int i = 0; i < found.Count; i++)
            {
                Transform t = found[i].transform;
                if (below != null && t.IsChildOf(below)) continue;
                if (!_byStack.ContainsKey(t) && !into.Contains(found[i])) into.Add(found[i]);
            }
        }

        /// <summary>
        /// A joint counts as cut when a slice recorded it or when a part on it was cut by breaking
        /// without being sliced.
        /// </summary>
        bool JointCut(int c, int k)
        {
            if (_jointsCut.Contains(c * 3 + k)) return true;
            foreach (Region r in _regions)
                if (r.chain == c && r.link == k && r.cut && !r.sliced) return true;
            return false;
        }

        bool HeadCut()
        {
            if (_headCut) return true;
            foreach (Region r in _regions)
                if ((r.kind == SwingCharacterRegion.Head || r.kind == SwingCharacterRegion.Neck) && r.cut && !r.sliced)
                    return true;
            return false;
        }

        /// <summary>
        /// Bones of limb c from upper to lower; any other c returns null.
        /// </summary>
        static Transform[] Chain(SwingProceduralRig rig, int c)
        {
            switch (c)
            {
                case 0: return new[] { rig.BoneShoulderL, rig.BoneElbowL, rig.BoneWristL };
                case 1: return new[] { rig.BoneShoulderR, rig.BoneElbowR, rig.BoneWristR };
                case 2: return new[] { rig.BoneHipL, rig.BoneKneeL, rig.BoneAnkleL };
                case 3: return new[] { rig.BoneHipR, rig.BoneKneeR, rig.BoneAnkleR };
                default: return null;
            }
        }

        bool SliceHead(SwingProceduralRig rig, SwingBodySlice.Blade blade, Transform hang)
        {
            Transform head = rig.BoneHead;
            Transform chest = rig.BoneUpperBody;
            if (head == null || chest == null) return false;
            // The neck point here sits lower than the one in Crossed, and the crown is above the
            // head bone; they must lie on opposite sides for the head to come off.
            Vector3 neck = chest.TransformPoint(new Vector3(0f, 1.85f, 0f) / U);
            Vector3 crown = head.TransformPoint(new Vector3(0f, 1f, 0f) / U);
            float sideNeck = blade.Side(neck);
            float sideCrown = blade.Side(crown);
            // A head already off, or a blade that leaves neck and crown on one side, only chops
            // the head's meshes.
            if (HeadCut() || sideNeck * sideCrown >= 0f)
                return Chunks(blade, head, null, sideNeck >= 0f);
            bool keepFront = sideNeck > 0f;
            List<MeshRenderer> set = new List<MeshRenderer>(12);
            Gather(head, null, set);
            // Neck skins are added to the head's own meshes so the cut passes through the neck as
            // well.
            foreach (Region r in _regions)
            {
                if (r.kind != SwingCharacterRegion.Neck || r.gone) continue;
                MeshRenderer mr = r.body as MeshRenderer;
                if (mr != null && mr.enabled && !set.Contains(mr)) set.Add(mr);
            }
            if (!Divide(blade, set, head, hang, keepFront)) return false;
            _limp.CutHead();
            _headCut = true;
            Kick(crown, (keepFront ? -blade.n : blade.n) * 1.1f);
            return true;
        }

        bool SliceTrunk(SwingProceduralRig rig, SwingBodySlice.Blade blade, List<Region> crossed,
            ref Transform armL, ref Transform armR, ref Transform headOn)
        {
            Transform chest = rig.BoneUpperBody;
            Transform root = rig.BoneRoot;
            if (chest == null || root == null) return false;
            // The side of the blade that holds the midpoint of the knees is the low side. Missing
            // knees fall back to the root, and a midpoint within 0.02 of the plane is replaced by
            // a point below the root.
            Vector3 knees = Vector3.Lerp(rig.BoneKneeL != null ? rig.BoneKneeL.position : root.position,
                rig.BoneKneeR != null ? rig.BoneKneeR.position : root.position, 0.5f);
            float low = blade.Side(knees);
            if (Mathf.Abs(low) < 0.02f)
                low = blade.Side(root.TransformPoint(new Vector3(0f, -2.4f, 0f) / U));
            // When the limp body is already seized, the trunk is not divided again; each crossed
            // trunk skin is chopped and seared on its own.
            if (_limp.Seized)
            {
                bool any = false;
                foreach (Region r in crossed)
                {
                    if (!IsTrunk(r.kind)) continue;
                    MeshRenderer mr = r.body as MeshRenderer;
                    if (mr == null || !mr.enabled) continue;
                    Seared0();
                    if (Chunk(blade, mr, r, low >= 0f))
                    {
                        any = true;
                        Seared1(blade, chest, null, 1f);
                    }
                }
                return any;
            }
            bool lowFront = low >= 0f;
            // A bone counts as low when it is on the same side of the blade as the knees.
            bool Low(Transform x)
            {
                return x != null && blade.Side(x.position) >= 0f == lowFront;
            }
            bool armLLow = Low(rig.BoneShoulderL);
            bool armRLow = Low(rig.BoneShoulderR);
            bool headLow = Low(rig.BoneHead);
            // A leg whose hip ends up on the high side travels with the chest; SwingLimpBody.Split
            // receives these flags.
            bool legLHigh = rig.BoneHipL != null && !Low(rig.BoneHipL);
            bool legRHigh = rig.BoneHipR != null && !Low(rig.BoneHipR);
            List<MeshRenderer> set = new List<MeshRenderer>(24);
            // Meshes hanging directly off the spine bones, but not the next spine bone or a limb
            // or head root, are the trunk meshes the blade divides between chest and root.
            Transform[] spine = { root, rig.BoneLumbar, rig.BoneThoracic, chest };
            HashSet<Transform> limbs = new HashSet<Transform>
            {
                rig.BoneLumbar, rig.BoneThoracic, chest, rig.BoneShoulderL, rig.BoneShoulderR,
                rig.BoneHipL, rig.BoneHipR, rig.BoneHead
            };
            foreach (Transform s in spine)
            {
                if (s == null) continue;
                for (int i = 0; i < s.childCount; i++)
                {
                    Transform child = s.GetChild(i);
                    if (!limbs.Contains(child)) Gather(child, null, set);
                }
            }
            // The chest is the freed bone and the root the kept one, with the low side kept;
            // without a split nothing moves and the trunk cut fails.
            if (!Divide(blade, set, chest, root, lowFront)) return false;
            _limp.Split(armLLow, armRLow, headLow, legLHigh, legRHigh);
            // Pose is held while the trunk is split.
            if (_body.Rig != null) _body.Rig.PoseHeld = true;
            armL = armLLow ? root : chest;
            armR = armRLow ? root : chest;
            headOn = headLow ? root : chest;
            // The head's own meshes are divided too, with the side kept by the head's new owner
            // flipped when the head fell to the low side.
            if (rig.BoneHead != null)
            {
                List<MeshRenderer> headSet = new List<MeshRenderer>(8);
                Gather(rig.BoneHead, null, headSet);
                Transform on = headLow ? chest : root;
                Divide(blade, headSet, rig.BoneHead, on, headLow ? !lowFront : lowFront);
            }
            // The legs are pushed toward the low side and the chest away from it, the chest
            // harder.
            Kick(knees, (lowFront ? blade.n : -blade.n) * 0.6f);
            Kick(chest.position, (lowFront ? -blade.n : blade.n) * 0.9f);
            return true;
        }

        void Kick(Vector3 at, Vector3 v)
        {
            // The push is scaled by U before it reaches the limp body.
            if (_limp != null) _limp.PushAt(at, v * U);
        }

        /// Splits every mesh of a set that the blade crosses, and moves the whole
        /// ones that end up on the other side to the part they now belong to.
        bool Divide(SwingBodySlice.Blade blade, List<MeshRenderer> set, Transform free, Transform keep, bool keepFront)
        {
            // Each mesh is either split, when its box straddles the plane and the blade cuts it,
            // or kept whole and moved to the bone on its side.
            Plane plane = blade.Plane;
            bool split = false;
            Seared0();
            _pend.Clear();
            for (int i = 0; i < set.Count; i++)
            {
                MeshRenderer mr = set[i];
                // Meshes that are already cut faces are never split again.
                if (mr == null || !mr.enabled || mr.GetComponent<SwingAnatomySection.FleshFace>() != null) continue;
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                // onFree tells which bone a mesh belongs to before the cut; a split mesh keeps the
                // half on its own bone's side and the other half goes to the other bone.
                bool onFree = mr.transform.IsChildOf(free);
                Bounds local = mf.sharedMesh.bounds;
                int side = SideOf(blade, mr.transform, local);
                Vector3 p;
                if (side == 0 && blade.Cuts(mr.transform, local, out p))
                {
                    bool stayFront = onFree ? !keepFront : keepFront;
                    SwingBodySlice.Halves h = SwingBodySlice.Split(mr, plane, stayFront, onFree ? keep : free);
                    if (h != null)
                    {
                        _halves.Add(h);
                        Region region = RegionOf(mr);
                        _jobs.Add(new FaceJob { h = h, stayFront = stayFront, region = region, other = h.other.transform });
                        if (region != null)
                        {
                            region.sliced = true;
                            // When the split mesh is the part's own skin, its hit collider gets
                            // the kept half later through CookLater, and the old mesh is recorded
                            // for UnSlice.
                            MeshCollider mc = region.bodyCol as MeshCollider;
                            if (mc != null && region.body == mr)
                            {
                                _colWas.Add(new ColWas { c = mc, mesh = mc.sharedMesh });
                                SwingBodySlice.CookLater(mc, h.keptMesh);
                            }
                        }
                        _seared.AddRange(h.edge);
                        split = true;
                        continue;
                    }
                }
                // A mesh whose box was flagged straddling but was not split is assigned by its
                // world centre.
                if (side == 0) side = blade.Side(mr.bounds.center) >= 0f ? 1 : -1;
                bool front = side > 0 == keepFront;
                // Whole meshes on the wrong side are only queued; they move only if at least one
                // mesh really split, so a miss leaves the body untouched.
                if (onFree && front) _pend.Add(new Moved { t = mr.transform, parent = keep });
                else if (!onFree && !front) _pend.Add(new Moved { t = mr.transform, parent = free });
            }
            if (!split)
            {
                _pend.Clear();
                return false;
            }
            // Move records each parent change in _moved, and the gathered edge points are seared
            // onto the kept and freed bones.
            for (int i = 0; i < _pend.Count; i++) Move(_pend[i].t, _pend[i].parent);
            _pend.Clear();
            Seared1(blade, keep, free, 1f);
            return true;
        }

        /// <summary>
        /// Seared0 and Seared1 bracket one cut: clear the shared edge list, gather split edges,
        /// then sear and clear again.
        /// </summary>
        void Seared0()
        {
            _seared.Clear();
        }

        void Seared1(SwingBodySlice.Blade blade, Transform a, Transform b, float size)
        {
            SwingBodySlice.Sear(_seared, blade.n, a, b, size);
            _seared.Clear();
        }

        /// 1 in front of the blade, -1 behind it, 0 where the blade runs through the box.
        static int SideOf(SwingBodySlice.Blade b, Transform t, Bounds local)
        {
            Matrix4x4 m = t.localToWorldMatrix;
            bool front = false, back = false;
            // The eight corners of the local box are tested in world space with a 0.002 margin, so
            // corners lying on the plane count for neither side.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                float s = b.Side(m.MultiplyPoint3x4(corner));
                if (s > 0.002f) front = true;
                else if (s < -0.002f) back = true;
            }
            if (front && back) return 0;
            if (front) return 1;
            if (back) return -1;
            // Every corner within the margin: the box centre decides.
            return b.Side(m.MultiplyPoint3x4(local.center)) >= 0f ? 1 : -1;
        }

        void Move(Transform t, Transform to)
        {
            // A transform that is null, has no target or already sits under it is not recorded, so
            // UnSlice restores each real move once.
            if (t == null || to == null || t.parent == to) return;
            _moved.Add(new Moved { t = t, parent = t.parent, lp = t.localPosition, lr = t.localRotation, ls = t.localScale });
            t.SetParent(to, true);
        }

        /// <summary>
        /// Linear search of the parts for the one whose skin is this renderer; null for meshes that
        /// are not a part's skin.
        /// </summary>
        Region RegionOf(MeshRenderer mr)
        {
            foreach (Region r in _regions)
                if (r.body == mr) return r;
            return null;
        }

        /// <summary>
        /// Chops every mesh under bone (but not below) that the blade straddles and cuts, leaving
        /// the side rootFront names attached; sears the edges at 0.6 size when any split.
        /// </summary>
        bool Chunks(SwingBodySlice.Blade blade, Transform bone, Transform below, bool rootFront)
        {
            List<MeshRenderer> set = new List<MeshRenderer>(12);
            Gather(bone, below, set);
            bool any = false;
            Seared0();
            foreach (MeshRenderer mr in set)
            {
                if (mr == null || !mr.enabled || mr.GetComponent<SwingAnatomySection.FleshFace>() != null) continue;
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                Vector3 p;
                if (mf != null && mf.sharedMesh != null
                    && SideOf(blade, mr.transform, mf.sharedMesh.bounds) == 0
                    && blade.Cuts(mr.transform, mf.sharedMesh.bounds, out p)
                    && Chunk(blade, mr, RegionOf(mr), rootFront))
                    any = true;
            }
            if (any) Seared1(blade, bone, null, 0.6f);
            return any;
        }

        /// <summary>
        /// Splits one mesh, keeps the stayFront half, and throws the other half off as a loose
        /// piece.
        /// </summary>
        bool Chunk(SwingBodySlice.Blade blade, MeshRenderer mr, Region region, bool stayFront)
        {
            SwingBodySlice.Halves h = SwingBodySlice.Split(mr, blade.Plane, stayFront,
                mr.transform.parent != null ? mr.transform.parent : mr.transform);
            if (h == null) return false;
            _halves.Add(h);
            _jobs.Add(new FaceJob { h = h, stayFront = stayFront, region = region, other = h.other.transform });
            _seared.AddRange(h.edge);
            // The loose half is detached from the Halves record before SwingBodySlice.Loose takes
            // it, while the queued job keeps its transform for capping.
            GameObject loose = h.other;
            h.other = null;
            SwingBodySlice.Loose(loose, Vector3.zero, (stayFront ? -blade.n : blade.n) * 0.8f + Vector3.up * 0.5f, transform);
            if (region != null) region.sliced = true;
            return true;
        }

        /// <summary>
        /// SwingBodySlice.Under is asked once for all queued halves, and its flag for index i goes
        /// to job i.
        /// </summary>
        void Faces(SwingBodySlice.Blade blade)
        {
            _jobH.Clear();
            for (int i = 0; i < _jobs.Count; i++) _jobH.Add(_jobs[i].h);
            bool[] under = SwingBodySlice.Under(_jobH);
            for (int i = 0; i < _jobs.Count; i++)
                Face(_jobs[i].h, _jobs[i].stayFront, _jobs[i].region, blade, under[i], _jobs[i].other);
            _jobs.Clear();
            _jobH.Clear();
        }

        /// <summary>
        /// Caps both halves of a split with flesh faces facing opposite ways along the blade
        /// normal. Meshes with no part get no cap.
        /// </summary>
        void Face(SwingBodySlice.Halves h, bool stayFront, Region region, SwingBodySlice.Blade blade, bool under, Transform otherT)
        {
            if (region == null) return;
            LookOf(region, h.kept, blade);
            _look.under = under;
            Vector3 n = blade.n;
            GameObject kept = SwingAnatomySection.Flesh(h.edge, h.edgeN, stayFront ? -n : n, h.kept.transform, _look);
            GameObject other = otherT != null
                ? SwingAnatomySection.Flesh(h.edge, h.edgeN, stayFront ? n : -n, otherT, _look) : null;
            if (kept != null) _faces.Add(kept);
            if (other != null) _faces.Add(other);
        }

        /// What a cut face of this part shows: cloth, skin, fat, the bones and the organs the blade meets.
        void LookOf(Region region, MeshRenderer mr, SwingBodySlice.Blade blade)
        {
            SwingAnatomySection.FleshLook look = _look;
            look.Clear();
            SwingProceduralRig rig = _body != null ? _body.Rig : null;
            float s = rig != null ? Mathf.Abs(rig.transform.lossyScale.y) : 1f;
            Color worn, flat;
            // The outer layer is cloth from the wardrobe when it has one, else the flat colour of
            // a wound-capable copy, else the part's own cloth colour; grey without a part.
            look.outer = region != null
                ? (SwingNpcWardrobe.ClothOf(mr, out worn) ? worn : FlatOf(mr, out flat) ? flat : region.cloth)
                : new Color(0.3f, 0.3f, 0.32f);
            // Layer thicknesses grow with the rig's vertical scale s.
            look.outerThick = 0.0035f * s;
            look.skinUnder = true;
            look.fat = 0.006f * s;
            look.wall = 0.022f * s;
            look.skull = 0.007f * s;
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            mr.GetPropertyBlock(_mpb);
            // Skin colour comes from the renderer's _SkinColor, else the colour saved by Wearable,
            // else a fixed tone.
            look.skin = _mpb.HasColor("_SkinColor") ? _mpb.GetColor("_SkinColor")
                : region != null && region.skinSet ? region.skinWas : new Color(0.78f, 0.58f, 0.46f);
            look.kind = SwingAnatomySection.FleshKind.Limb;
            // Without a part or rig, the cut shows no skin or fat under the outer layer.
            if (region == null || rig == null)
            {
                look.skinUnder = false;
                look.fat = 0f;
                return;
            }
            Vector3 fwd = rig.BoneUpperBody != null ? rig.BoneUpperBody.forward : Vector3.forward;
            Vector3 right = rig.BoneUpperBody != null ? rig.BoneUpperBody.right : Vector3.right;
            Vector3 up = rig.BoneUpperBody != null ? rig.BoneUpperBody.up : Vector3.up;
            look.back = -fwd;
            Vector3 at;
            float along;
            switch (region.kind)
            {
                case SwingCharacterRegion.Shoulder:
                case SwingCharacterRegion.UpperArm:
                case SwingCharacterRegion.Elbow:
                    // Arm and leg parts place a bone where the blade crosses the upper or lower
                    // bone segment of their chain.
                    BoneOn(blade, Chain(rig, region.chain), region.kind == SwingCharacterRegion.Elbow ? 1 : 0, 0.013f * s, 0f, false);
                    return;
                case SwingCharacterRegion.Hip:
                case SwingCharacterRegion.Thigh:
                case SwingCharacterRegion.Knee:
                    BoneOn(blade, Chain(rig, region.chain), region.kind == SwingCharacterRegion.Knee ? 1 : 0, 0.016f * s, 0f, false);
                    look.fat = 0.009f * s;
                    return;
                case SwingCharacterRegion.Forearm:
                    // The forearm gets two bones side by side 0.011 * s apart; the shin gets one
                    // centred bone and one offset 0.022 * s to one side.
                    BoneOn(blade, Chain(rig, region.chain), 1, 0.008f * s, 0.011f * s, false);
                    return;
                case SwingCharacterRegion.Shin:
                    BoneOn(blade, Chain(rig, region.chain), 1, 0.012f * s, 0f, false);
                    BoneOn(blade, Chain(rig, region.chain), 1, 0.006f * s, 0.022f * s, true);
                    return;
                case SwingCharacterRegion.Hand:
                case SwingCharacterRegion.Foot:
                {
                    look.kind = SwingAnatomySection.FleshKind.Hand;
                    look.fat = 0.002f * s;
                    Transform[] chain = Chain(rig, region.chain);
                    if (chain != null && chain[2] != null)
                    {
                        Vector3 wrist = chain[2].position;
                        Vector3 tip = region.kind == SwingCharacterRegion.Hand ? HandTip(chain[2]) : Toe(chain[2]);
                        // A cut through a hand or foot shows five small bones in a row across the
                        // wrist-to-tip line.
                        if (blade.Crosses(wrist, tip, 0.05f, out at, out along))
                        {
                            Vector3 across = Vector3.Cross(blade.n, (tip - wrist).normalized).normalized;
                            for (int i = -2; i <= 2; i++)
                                look.Bone(at + across * (i * 0.011f * s), 0.0035f * s, false);
                        }
                    }
                    return;
                }
                case SwingCharacterRegion.Neck:
                {
                    look.kind = SwingAnatomySection.FleshKind.Neck;
                    Transform chest = rig.BoneUpperBody;
                    if (chest != null && rig.BoneHead != null)
                    {
                        Vector3 from = chest.TransformPoint(new Vector3(0f, 1.9f, 0f) / U);
                        Vector3 to = rig.BoneHead.position;
                        if (blade.Crosses(from, to, 0.06f, out at, out along))
                        {
                            // The neck shows one bone behind the crossing point and one in front.
                            look.Bone(at - fwd * 0.022f * s, 0.011f * s, false);
                            look.Bone(at + fwd * 0.024f * s, 0.009f * s, true);
                        }
                    }
                    return;
                }
                case SwingCharacterRegion.Head:
                    look.kind = SwingAnatomySection.FleshKind.Head;
                    look.fat = 0.002f * s;
                    look.skull = 0.007f * s;
                    return;
                case SwingCharacterRegion.Chest:
                    look.kind = SwingAnatomySection.FleshKind.Chest;
                    look.fat = 0.008f * s;
                    Spine(blade, rig, fwd, s);
                    if (rig.BoneUpperBody != null)
                    {
                        Vector3 c = rig.BoneUpperBody.TransformPoint(new Vector3(0f, 0.9f, 0.05f) / U);
                        look.Organ(c - right * 0.125f * s + up * 0.02f * s - fwd * 0.015f * s, 0.12f * s, SwingAnatomySection.Organ.Lung);
                        look.Organ(c + right * 0.125f * s + up * 0.02f * s - fwd * 0.015f * s, 0.12f * s, SwingAnatomySection.Organ.Lung);
                        look.Organ(c - right * 0.035f * s - up * 0.05f * s + fwd * 0.05f * s, 0.06f * s, SwingAnatomySection.Organ.Heart);
                    }
                    return;
                case SwingCharacterRegion.Waist:
                    look.kind = SwingAnatomySection.FleshKind.Trunk;
                    look.fat = 0.014f * s;
                    Spine(blade, rig, fwd, s);
                    if (rig.BoneUpperBody != null)
                    {
                        Vector3 c = rig.BoneUpperBody.TransformPoint(new Vector3(0f, -0.5f, 0.1f) / U);
                        look.Organ(c + right * 0.085f * s + up * 0.07f * s + fwd * 0.02f * s, 0.095f * s, SwingAnatomySection.Organ.Liver);
                        look.Organ(c - right * 0.075f * s + up * 0.06f * s + fwd * 0.04f * s, 0.06f * s, SwingAnatomySection.Organ.Stomach);
                        look.Organ(c - right * 0.07f * s - fwd * 0.075f * s, 0.038f * s, SwingAnatomySection.Organ.Kidney);
                        look.Organ(c + right * 0.07f * s - fwd * 0.075f * s, 0.038f * s, SwingAnatomySection.Organ.Kidney);
                    }
                    return;
                case SwingCharacterRegion.Pelvis:
                    look.kind = SwingAnatomySection.FleshKind.Trunk;
                    look.fat = 0.014f * s;
                    Spine(blade, rig, fwd, s);
                    if (rig.BoneHipL != null && rig.BoneHipR != null)
                    {
                        foreach (Transform hip in new[] { rig.BoneHipL, rig.BoneHipR })
                        {
                            Vector3 top = hip.position + Vector3.up * 0.12f * s;
                            Vector3 bottom = hip.position - Vector3.up * 0.05f * s;
                            if (blade.Crosses(top, bottom, 0.05f, out at, out along))
                                look.Bone(at, 0.018f * s, false);
                        }
                    }
                    return;
                default:
                    return;
            }
        }

        void BoneOn(SwingBodySlice.Blade blade, Transform[] bones, int k, float r, float off, bool far = false)
        {
            // Only links 0 and 1 have a bone below them, so k outside that range or a missing end
            // does nothing.
            if (bones == null || k < 0 || k > 1 || bones[k] == null || bones[k + 1] == null) return;
            Vector3 a = bones[k].position;
            Vector3 b = bones[k + 1].position;
            Vector3 at;
            float along;
            if (!blade.Crosses(a, b, 0.08f, out at, out along)) return;
            // Zero offset: one bone at the crossing point.
            if (off <= 0f)
            {
                _look.Bone(at, r, false);
                return;
            }
            // The offset runs across the limb in the blade plane; a limb along the blade normal
            // falls back to crossing with world up.
            Vector3 across = Vector3.Cross(blade.n, (b - a).normalized);
            if (across.sqrMagnitude < 1e-6f) across = Vector3.Cross(blade.n, Vector3.up);
            across.Normalize();
            // far puts a single bone off to one side; otherwise two bones straddle the point, the
            // second at 0.85 of the radius.
            if (far)
            {
                _look.Bone(at + across * off, r, false);
                return;
            }
            _look.Bone(at + across * off * 0.5f, r, false);
            _look.Bone(at - across * off * 0.5f, r * 0.85f, false);
        }

        void Spine(SwingBodySlice.Blade blade, SwingProceduralRig rig, Vector3 fwd, float s)
        {
            // The spine runs from above the chest bone to below the root, moved toward the back,
            // and gets a bone where the blade crosses it.
            if (rig.BoneUpperBody == null || rig.BoneRoot == null) return;
            Vector3 top = rig.BoneUpperBody.TransformPoint(new Vector3(0f, 2.2f, 0f) / U) - fwd * 0.07f * s;
            Vector3 bottom = rig.BoneRoot.TransformPoint(new Vector3(0f, -2.6f, 0f) / U) - fwd * 0.06f * s;
            Vector3 at;
            float along;
            if (blade.Crosses(top, bottom, 0.2f, out at, out along)) _look.Bone(at, 0.017f * s, false);
        }

        /// Puts back everything a slice changed: moved parts, collider meshes, split meshes and cut faces.
        void UnSlice()
        {
            // Moves are undone newest first, so a transform moved twice ends at its first parent
            // and pose.
            for (int i = _moved.Count - 1; i >= 0; i--)
            {
                Moved m = _moved[i];
                if (m.t == null) continue;
                m.t.SetParent(m.parent, false);
                m.t.localPosition = m.lp;
                m.t.localRotation = m.lr;
                m.t.localScale = m.ls;
            }
            _moved.Clear();
            // Collider meshes and split meshes are restored newest first as well.
            for (int i = _colWas.Count - 1; i >= 0; i--)
                if (_colWas[i].c != null) _colWas[i].c.sharedMesh = _colWas[i].mesh;
            _colWas.Clear();
            for (int i = _halves.Count - 1; i >= 0; i--) SwingBodySlice.Unsplit(_halves[i]);
            _halves.Clear();
            // Only cap objects still under this man's hierarchy are destroyed; those gone
            // elsewhere are left.
            for (int i = 0; i < _faces.Count; i++)
                if (_faces[i] != null && _faces[i].transform.root == transform.root) Destroy(_faces[i]);
            _faces.Clear();
            _jointsCut.Clear();
            _headCut = false;
        }

        /// <summary>
        /// Builds the shared materials and looks up the NPC shader ahead of the first hit.
        /// </summary>
        internal static void Warm()
        {
            Materials();
            NpcShader();
        }

        static void Materials()
        {
            // Materials are created once and shared by all dummies.
            if (_meat != null) return;
            _meat = Std("DummyMeat", new Color(0.55f, 0.07f, 0.08f), 0.7f);
            _guts = Std("DummyGuts", new Color(0.4f, 0.05f, 0.11f), 0.8f);
            _bone = Std("DummyBone", new Color(0.92f, 0.88f, 0.78f), 0.25f);
        }

        /// <summary>
        /// Down while ragdolled or slumped, and for good once shed.
        /// </summary>
        public bool Down { get { return _down || _riding; } }

        /// <summary>
        /// Head bone position, or 1.7 m above the feet when the rig has no head.
        /// </summary>
        public Vector3 Head
        {
            get
            {
                if (_body == null || _body.Rig == null || _body.Rig.BoneHead == null)
                    return _feet + Vector3.up * 1.7f;
                return _body.Rig.BoneHead.position;
            }
        }

        public Vector3 Feet
        {
            get { return _feet; }
            set { _feet = value; }
        }

        public float FacingRadians
        {
            get { return _facing; }
            set { _facing = value; }
        }

        /// Builds a standing man at the feet position, dressed and posed, with meat and bone inside.
        public static SwingFleshDummy Build(Transform parent, Vector3 feet, float yawDegrees, bool quiet = false,
            int look = 23, int wardrobeSet = -1)
        {
            // Builds a standalone dummy: a new root at the feet, an NPC mesh dressed from a
            // bystander outfit, and a settled stance before Fit.
            Materials();
            Transform root = new GameObject("FleshDummy~nomerge").transform;
            root.SetParent(parent, false);
            root.position = feet;
            SwingFleshDummy dummy = root.gameObject.AddComponent<SwingFleshDummy>();
            SwingEnemyMesh body = new SwingEnemyMesh();
            // When the rig fails to build, the new root is destroyed and null returned.
            if (!body.Build(root) || body.Rig == null)
            {
                Debug.LogWarning("[SWING] dummy · the NPC rig would not build; no dummy.");
                Destroy(root.gameObject);
                return null;
            }
            dummy._rig = body.root;
            dummy._body = body;
            dummy._feet = feet;
            dummy._facing = yawDegrees * Mathf.Deg2Rad;
            SwingBystanders.Outfit outfit = SwingBystanders.BystanderOutfit(look);
            // The outfit is forced to a man's, matching body.Shape(false).
            outfit.woman = false;
            body.Shape(false);
            body.Dress(outfit);
            // A negative wardrobeSet picks the pedestrian variant for the look.
            int set = wardrobeSet >= 0 ? wardrobeSet : SwingNpcWardrobe.PedestrianVariant(look, false);
            SwingNpcWardrobe.WearNow(body, set, Hex(outfit.head), SwingNpcWardrobe.GearFor(set));
            SwingBipedAnim.Memory memory = new SwingBipedAnim.Memory();
            SwingBipedAnim.State state = new SwingBipedAnim.State
            {
                PosSource = feet * U,
                FacingY = yawDegrees * Mathf.Deg2Rad,
                SpeedSource = 0f,
                WalkPhase = 0.25f,
                Walk = SwingBipedAnim.Gait.Man,
                Grounded = true,
                AttackKind = "jab"
            };
            // Four animation steps of 0.1 s settle the rig into its standing pose before parts are
            // measured by Fit.
            for (int i = 0; i < 4; i++) SwingBipedAnim.Apply(body.Rig, in state, memory, 0.1f);
            // Each part's cloth colour comes from the outfit; quiet suppresses the fit log.
            Fit(dummy, root, body, r => ClothOf(r, outfit), !quiet);
            return dummy;
        }

        /// The dummy riding on a man's own mesh, fitted the first time it is asked for.
        static SwingFleshDummy Rider(SwingEnemyMesh mesh, Color cloth)
        {
            // Gore must be on and the man's root active; otherwise no dummy is made.
            if (!SwingBreakable.GoreOn || mesh == null || mesh.root == null || mesh.Rig == null
                || !mesh.root.gameObject.activeInHierarchy)
                return null;
            SwingFleshDummy dummy = mesh.root.GetComponent<SwingFleshDummy>();
            if (dummy != null) return dummy;
            Materials();
            dummy = mesh.root.gameObject.AddComponent<SwingFleshDummy>();
            dummy._npc = true;
            dummy._body = mesh;
            dummy._rig = mesh.root;
            // Records the frame of this fit for the crossfire throttle.
            _fitFrame = Time.frameCount;
            Fit(dummy, mesh.root, mesh, _ => cloth, false);
            // A man with no fitted parts or no breakable piece gets no dummy; the component is
            // removed again.
            if (dummy._piece == null || dummy._regions.Count == 0)
            {
                Destroy(dummy);
                return null;
            }
            return dummy;
        }

        /// <summary>
        /// Fits the dummy ahead of the first hit, with no wound.
        /// </summary>
        public static void Prefit(SwingEnemyMesh mesh, Color cloth)
        {
            Rider(mesh, cloth);
        }

        public static void Shot(SwingEnemyMesh mesh, Vector3 at, Vector3 dir, float force, Color cloth,
            Action whenGone = null, Action whenMaimed = null, Vector3? carry = null)
        {
            // Rounds are refused while NotARound is above zero.
            if (NotARound > 0) return;
            // The garment hole and the network wound happen before the dummy is looked up, so they
            // apply even when gore is off.
            if (!_crossing) SwingGarments.Round(mesh, at, dir);
            SwingNet.CivWound(mesh, at, dir, force, cloth);
            SwingFleshDummy dummy = Rider(mesh, cloth);
            if (dummy == null) return;
            if (whenGone != null) dummy.WhenGone = whenGone;
            if (whenMaimed != null) dummy.WhenMaimed = whenMaimed;
            // Listeners are replaced before the shed check, so a later hit can retarget them even
            // on a finished man.
            if (dummy._riding) return;
            dummy._aboard = carry.HasValue;
            Region hit = null;
            float best = float.MaxValue;
            Vector3 hitAt = at;
            // The ray starts 1.5 m back along the shot and runs 3 m, and the nearest part collider
            // it meets is hit.
            Ray ray = new Ray(at - dir * 1.5f, dir);
            foreach (Region r in dummy._regions)
            {
                RaycastHit h;
                if (!r.gone && r.bodyCol != null && r.bodyCol.enabled && r.bodyCol.Raycast(ray, out h, 3f) && h.distance < best)
                {
                    best = h.distance;
                    hit = r;
                    hitAt = h.point;
                }
            }
            // On a miss, the part whose collider lies closest to the point is used, but only
            // within 1 m (squared distance 1).
            if (hit == null)
            {
                best = float.MaxValue;
                foreach (Region r in dummy._regions)
                {
                    if (r.gone || r.bodyCol == null || !r.bodyCol.enabled) continue;
                    Vector3 p = r.bodyCol.ClosestPoint(at);
                    float d = (p - at).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        hit = r;
                        hitAt = p;
                    }
                }
                if (hit == null || best > 1f) return;
            }
            force *= SwingBreakable.GoreForce;
            // When carried, the man is attached to carry.Value for the strike, with the rigidbody
            // above his root if any, and released in finally even if the strike throws.
            if (carry.HasValue)
            {
                Transform up = mesh.root.parent;
                SwingBreakable.Carry(carry.Value, mesh.root, up != null ? up.GetComponentInParent<Rigidbody>() : null, hitAt);
            }
            try
            {
                // Strike returns the meat or bone box collider to chip, or null when nothing
                // should break.
                Collider c = dummy.Strike(hit, hitAt, dir, force);
                if (c != null) dummy._piece.Hit(hitAt, dir, force, c);
            }
            finally
            {
                if (carry.HasValue) SwingBreakable.EndCarry();
            }
        }

        public static void Crossfire(SwingEnemyMesh mesh, Vector3 at, Vector3 dir, float force, Color cloth,
            Action whenGone = null, Action whenMaimed = null)
        {
            // The garment hole is cut here, before _crossing tells Shot to skip it.
            if (NotARound <= 0) SwingGarments.Round(mesh, at, dir);
            if (!SwingBreakable.GoreOn || mesh == null || mesh.root == null) return;
            // Men without a dummy are fitted only outside the throttle window and within
            // CrossfireReach of the camera; existing dummies always take the shot.
            if (mesh.root.GetComponent<SwingFleshDummy>() == null)
            {
                int since = Time.frameCount - _fitFrame;
                if (since >= 0 && since < CrossfireEvery) return;
                Camera cam = Camera.main;
                if (cam == null || (cam.transform.position - at).sqrMagnitude > CrossfireReach * CrossfireReach) return;
            }
            // _crossing is reset in finally so an exception in Shot cannot leave garment holes
            // switched off.
            _crossing = true;
            try
            {
                Shot(mesh, at, dir, force, cloth, whenGone, whenMaimed, null);
            }
            finally
            {
                _crossing = false;
            }
        }

        public static void Clear(Transform root)
        {
            // Mends garments, then restores the dummy if there is one.
            if (root == null) return;
            SwingGarments.Mend(root);
            SwingFleshDummy dummy = root.GetComponent<SwingFleshDummy>();
            if (dummy != null) dummy.Restore();
        }

        /// <summary>
        /// Reverses everything done to the man: slices, limp body, hidden gear, fade, wounds,
        /// materials, colliders and inner boxes, then removes this component.
        /// </summary>
        void Restore()
        {
            UnSlice();
            if (_limp != null)
            {
                _limp.GiveBack();
                _limp = null;
                if (_body != null)
                {
                    _body.Limp = null;
                    if (_body.Rig != null) _body.Rig.PoseHeld = false;
                }
                _limpers.Remove(this);
            }
            foreach (Renderer r in _hidGear)
                if (r != null) r.enabled = true;
            _hidGear.Clear();
            // A corpse fade is released only when this dummy swapped materials.
            if (_swapped && _rig != null && SwingCorpseFade.IsFading(_rig)) SwingCorpseFade.Release(_rig);
            foreach (Region r in _regions)
            {
                if (r.body != null)
                {
                    // Wounds are emptied and pushed as zero, bracketed by replay notes so the
                    // replay sees the change.
                    SwingReplay.NoteWounds(r.body, r.part, r.wounds, r.born, r.frame, MaxWounds, true);
                    r.body.enabled = true;
                    r.wounds.Clear();
                    r.born.Clear();
                    r.seeds.Clear();
                    PushWounds(r);
                    SwingReplay.NoteWounds(r.body, r.part, r.wounds, r.born, r.frame, MaxWounds, false);
                    Unwear(r);
                }
                // NPC colliders live on their own "hit" objects, which are destroyed whole;
                // standalone dummies only lose the collider component.
                if (r.bodyCol != null)
                {
                    if (_npc) Destroy(r.bodyCol.gameObject);
                    else Destroy(r.bodyCol);
                }
                // Inner boxes still under their part are destroyed; shed ones now belong to loose
                // pieces.
                foreach (Transform t in r.stack)
                    if (t != null && r.part != null && t.IsChildOf(r.part)) Destroy(t.gameObject);
            }
            if (_piece != null) Destroy(_piece);
            if (_rig != null) _rig.gameObject.SetActive(true);
            Destroy(this);
        }

        /// Gives every visible body part a hit collider and hidden meat and bone boxes of its shape.
        static void Fit(SwingFleshDummy dummy, Transform root, SwingEnemyMesh body, Func<SwingCharacterRegion, Color> clothOf, bool log)
        {
            // Parts are measured in world space: the mesh bounds are scaled by the part's absolute
            // lossy scale.
            List<Transform> parts = new List<Transform>(120);
            foreach (SwingCharacterPart cp in body.Rig.GetComponentsInChildren<SwingCharacterPart>(true))
            {
                MeshFilter mf = cp.GetComponent<MeshFilter>();
                Renderer rend = cp.GetComponent<Renderer>();
                if (mf == null || mf.sharedMesh == null || rend == null || !rend.enabled) continue;
                Transform t = cp.transform;
                Bounds bounds = mf.sharedMesh.bounds;
                Vector3 centre = t.TransformPoint(bounds.center);
                Quaternion rot = t.rotation;
                Vector3 size = Vector3.Scale(bounds.size, Abs(t.lossyScale));
                float longest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                // Parts whose longest side is above 0.7 m or below 0.03 m get no collider or inner
                // boxes.
                if (longest > 0.7f || longest < 0.03f) continue;
                if (log)
                    Debug.Log(string.Format("[SWING] dummy · part {0} ({1}) {2:0.00}x{3:0.00}x{4:0.00} m at {5}",
                        cp.name, cp.region, size.x, size.y, size.z, centre));
                Region region = new Region { kind = cp.region, side = cp.side, body = rend, part = t, cloth = clothOf(cp.region) };
                LimpPlace(region);
                region.frame = SwingAnatomyFrame.Of(cp.region, t, bounds, body.root);
                MeshCollider col;
                // Standalone dummies put the hit collider on the part itself; NPCs put it on a
                // child "hit" object on layer 2.
                if (!dummy._npc) col = cp.gameObject.AddComponent<MeshCollider>();
                else
                {
                    GameObject hit = new GameObject("hit") { layer = 2 };
                    hit.transform.SetParent(t, false);
                    col = hit.AddComponent<MeshCollider>();
                }
                col.sharedMesh = mf.sharedMesh;
                col.convex = true;
                region.bodyCol = col;
                dummy._byBody[col] = region;
                dummy._regions.Add(region);
                string label = cp.region.ToString();
                // Long axis: x if no smaller than y and z, else y if no smaller than z, else z;
                // ties go to the lower axis.
                int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
                // Round parts (joints, head, hand and trunk) get meat at 0.54 of their size and
                // feet at 0.88. Other parts keep 0.94 along the long axis and 0.7 across: a 0.08 x
                // 0.25 x 0.08 forearm gets 0.056 x 0.235 x 0.056 meat.
                bool round = cp.region == SwingCharacterRegion.Shoulder || cp.region == SwingCharacterRegion.Elbow
                    || cp.region == SwingCharacterRegion.Hip || cp.region == SwingCharacterRegion.Knee
                    || cp.region == SwingCharacterRegion.Head || cp.region == SwingCharacterRegion.Hand
                    || IsTrunk(cp.region);
                Vector3 meat = size;
                if (round) meat *= 0.54f;
                else if (cp.region == SwingCharacterRegion.Foot) meat *= 0.88f;
                else
                    for (int i = 0; i < 3; i++) meat[i] = meat[i] * (i == axis ? 0.94f : 0.7f);
                // Trunk parts are filled with the gut material and others with meat.
                dummy.Stack(region, parts, Box(root, label + " meat", IsTrunk(cp.region) ? _guts : _meat, centre, rot, meat,
                    SwingBreakable.Stuff.Flesh));
                switch (cp.region)
                {
                    case SwingCharacterRegion.UpperArm:
                    case SwingCharacterRegion.Forearm:
                    case SwingCharacterRegion.Thigh:
                    case SwingCharacterRegion.Shin:
                    {
                        // Long bones are a rod 0.24 of the meat across and 0.98 along the long
                        // axis: for that forearm, 0.0134 x 0.2303 x 0.0134.
                        Vector3 bone = meat * 0.24f;
                        bone[axis] = meat[axis] * 0.98f;
                        dummy.Stack(region, parts, Box(root, label + " bone", _bone, centre, rot, bone, SwingBreakable.Stuff.Bone));
                        break;
                    }
                    case SwingCharacterRegion.Neck:
                    {
                        Vector3 bone = meat * 0.3f;
                        bone[axis] = meat[axis];
                        dummy.Stack(region, parts, Box(root, label + " bone", _bone, centre, rot, bone, SwingBreakable.Stuff.Bone));
                        break;
                    }
                    case SwingCharacterRegion.Head:
                        dummy.Stack(region, parts, Box(root, "Skull bone", _bone, centre, rot, meat * 0.55f, SwingBreakable.Stuff.Bone));
                        break;
                    case SwingCharacterRegion.Hand:
                    case SwingCharacterRegion.Foot:
                    {
                        Vector3 bone = meat * 0.28f;
                        bone[axis] = meat[axis] * 0.8f;
                        dummy.Stack(region, parts, Box(root, label + " bone", _bone, centre, rot, bone, SwingBreakable.Stuff.Bone));
                        break;
                    }
                    case SwingCharacterRegion.Shoulder:
                    {
                        // The collar bone is shifted toward the body's midline according to which
                        // side of the root the shoulder lies on.
                        bool onLeft = Vector3.Dot(centre - body.root.position, body.root.right) < 0f;
                        dummy.Stack(region, parts, Box(root, "Collar bone", _bone,
                            centre + rot * new Vector3(onLeft ? meat.x * 0.3f : -meat.x * 0.3f, meat.y * 0.15f, 0f), rot,
                            new Vector3(meat.x * 0.85f, meat.y * 0.12f, meat.z * 0.12f), SwingBreakable.Stuff.Bone));
                        break;
                    }
                    case SwingCharacterRegion.Chest:
                        dummy.Stack(region, parts, Box(root, "Spine bone", _bone, centre + rot * new Vector3(0f, 0f, -meat.z * 0.3f), rot,
                            new Vector3(meat.x * 0.13f, meat.y * 0.98f, meat.z * 0.15f), SwingBreakable.Stuff.Bone));
                        // Four rib pairs step down from 0.32 to -0.28 of the meat height.
                        for (int rib = 0; rib < 4; rib++)
                        {
                            foreach (float side in new[] { -1f, 1f })
                                dummy.Stack(region, parts, Box(root, "Rib bone", _bone,
                                    centre + rot * new Vector3(side * meat.x * 0.27f, meat.y * (0.32f - rib * 0.2f), meat.z * 0.05f), rot,
                                    new Vector3(meat.x * 0.4f, 0.01f, meat.z * 0.6f), SwingBreakable.Stuff.Bone));
                        }
                        break;
                    case SwingCharacterRegion.Waist:
                        dummy.Stack(region, parts, Box(root, "Spine bone", _bone, centre + rot * new Vector3(0f, 0f, -meat.z * 0.3f), rot,
                            new Vector3(meat.x * 0.14f, meat.y * 0.98f, meat.z * 0.16f), SwingBreakable.Stuff.Bone));
                        break;
                    case SwingCharacterRegion.Pelvis:
                        dummy.Stack(region, parts, Box(root, "Pelvis bone", _bone,
                            centre + rot * new Vector3(0f, meat.y * 0.05f, -meat.z * 0.1f), rot,
                            new Vector3(meat.x * 0.6f, meat.y * 0.32f, meat.z * 0.36f), SwingBreakable.Stuff.Bone));
                        break;
                }
            }
            // All boxes are marked as one breakable piece, whose hits go through Redirect, and
            // given the box list as its parts.
            SwingBreakable piece = SwingBreakable.Mark(root, _meat, SwingBreakable.Stuff.Flesh, 1.2f);
            dummy._piece = piece;
            if (piece != null)
            {
                piece.glue = 2.5f;
                piece.anatomy = true;
                piece.Redirect = dummy.Redirect;
                piece.SetParts(parts);
            }
            // Inner boxes were built under the root at world pose; they are moved under their
            // part, keeping world pose, once the piece has them.
            foreach (Region region in dummy._regions)
                foreach (Transform t in region.stack)
                    t.SetParent(region.part, true);
            if (log)
                Debug.Log(string.Format("[SWING] dummy · an NPC of {0} parts with meat and bone inside: {1} pieces.",
                    dummy._regions.Count, parts.Count));
        }

        /// <summary>
        /// Registers a box with its part and the piece, and hides its renderer and collider until
        /// Reveal; NPC boxes go to layer 2.
        /// </summary>
        void Stack(Region region, List<Transform> parts, Transform t)
        {
            if (_npc) t.gameObject.layer = 2;
            region.stack.Add(t);
            _byStack[t] = region;
            parts.Add(t);
            t.GetComponent<Renderer>().enabled = false;
            t.GetComponent<Collider>().enabled = false;
        }

        /// The break kit's hit, turned from the part's skin collider to the meat or bone under it.
        Collider Redirect(Collider hit, Vector3 at, Vector3 dir, float force)
        {
            Region region;
            // A collider that is no part skin passes through unchanged on a standalone dummy and
            // is dropped on an NPC.
            if (hit == null || !_byBody.TryGetValue(hit, out region)) return _npc ? null : hit;
            Struck?.Invoke(this, region.kind, at);
            // Any skin hit keeps the dummy from standing up again.
            stayDown = true;
            force *= SwingBreakable.GoreForce;
            if (noRagdoll) Slump(dir);
            else Knock(region, at, dir, force);
            // With gore off, the hit knocks or slumps the dummy but opens nothing.
            if (!SwingBreakable.GoreOn) return null;
            return Strike(region, at, dir, force);
        }

        Collider Strike(Region region, Vector3 at, Vector3 dir, float force)
        {
            SwingReplay.Touch(transform);
            // A second strike within 0.02 m of the last in the same frame is dropped (squared
            // 0.0004).
            if (_shotFrame == Time.frameCount && (at - _shotAt).sqrMagnitude < 0.0004f) return null;
            _shotFrame = Time.frameCount;
            _shotAt = at;
            // rounds counts frames with a hit, not hits.
            if (region.roundFrame != Time.frameCount)
            {
                region.roundFrame = Time.frameCount;
                region.rounds++;
            }
            Reveal(region);
            SwingBreakable.CarryLook();
            // A hit inside an existing wound opens no new one, but can still chip the inner boxes.
            bool intoOld = false;
            foreach (Vector4 w in region.wounds)
            {
                Vector3 centre = region.part != null ? region.part.TransformPoint((Vector3)w) : (Vector3)w;
                if (SwingGore.IntoWound(at, centre, w.w)) { intoOld = true; break; }
            }
            if (!intoOld) Wound(region, at, dir, force);
            // Sliced parts have their boxes disabled, so nothing is chipped.
            if (region.sliced || _piece == null) return null;
            // Reach grows with force: force 2 gives 0.1 + 0.04 * 2 = 0.18 m for meat and 0.23 m
            // for bone. The first meat box with a chunk in reach, or still uncut, wins; a long
            // bone beats a rib.
            float reach = 0.1f + 0.04f * Mathf.Clamp(force, 0.5f, 4f);
            Transform bone = null;
            foreach (Transform t in region.stack)
            {
                if (t == null) continue;
                if (t.name.EndsWith(" meat") && (_piece.HasChunkNear(t, at, reach) || _piece.Uncut(t)))
                    return t.GetComponent<Collider>();
                if (t.name.EndsWith(" bone") && !t.name.StartsWith("Rib") && bone == null && _piece.HasChunkNear(t, at, reach + 0.05f))
                    bone = t;
            }
            if (bone == null)
            {
                foreach (Transform t in region.stack)
                    if (t != null && t.name.StartsWith("Rib") && _piece.HasChunkNear(t, at, reach + 0.05f)) { bone = t; break; }
            }
            return bone != null ? bone.GetComponent<Collider>() : null;
        }

        void Wound(Region region, Vector3 at, Vector3 dir, float force)
        {
            // Radius scales with force and the part's smallest half-size from its anatomy frame.
            float radius = SwingGore.WoundRadius(force, region.part != null ? region.frame.SmallestHalf(region.part) : 0f);
            // The first wound on the dummy swaps the materials of every part at once and prunes
            // the shared copy cache.
            if (!_worn)
            {
                _worn = true;
                foreach (Region r in _regions) Wearable(r);
                PruneWearable();
            }
            // A random seed in 0 to 2π is stored with the wound and shared with its spread onto
            // joined parts, so AcrossJoints can tell it apart.
            float seed = UnityEngine.Random.value * 6.2832f;
            Open(region, at, radius, seed);
            if (SwingBreakable.UnderSkin) AcrossJoints(region, at, radius, seed, false);
            int style = SwingBreakable.GoreStyle;
            Color worn, flat;
            Color cloth = SwingNpcWardrobe.ClothOf(region.body, out worn) ? worn : FlatOf(region.body, out flat) ? flat : region.cloth;
            // Gore style picks how many cloth flakes and gore bits fly: 3 or more, 2, or fewer.
            SwingBreakable.Flakes(at, dir,
                style >= 3 ? UnityEngine.Random.Range(3, 6) : style >= 2 ? UnityEngine.Random.Range(2, 4) : UnityEngine.Random.Range(1, 3),
                cloth, radius * 0.5f);
            SwingFx.As(SwingFx.Spat.Through);
            SwingBreakable.Gore(at, dir, force, style >= 3 ? 9 : style >= 2 ? 6 : 4);
            SwingFx.Wound(region.part, at, dir, force, region.kind == SwingCharacterRegion.Chest);
        }

        void Open(Region region, Vector3 at, float radius, float seed)
        {
            // With KeepsBreaking, a full part takes no new wound; otherwise the oldest is evicted
            // below.
            if (SwingBreakable.KeepsBreaking && region.wounds.Count >= MaxWounds) return;
            Wearable(region);
            SwingReplay.NoteWounds(region.body, region.part, region.wounds, region.born, region.frame, MaxWounds, true);
            // The oldest wound, its birth time and seed are removed together so the lists stay
            // aligned.
            if (region.wounds.Count >= MaxWounds)
            {
                region.wounds.RemoveAt(0);
                if (region.born.Count > 0) region.born.RemoveAt(0);
                if (region.seeds.Count > 0) region.seeds.RemoveAt(0);
            }
            while (region.born.Count < region.wounds.Count) region.born.Insert(0, -1000f);
            while (region.seeds.Count < region.wounds.Count) region.seeds.Insert(0, 0f);
            // born and seeds are padded at the front first, with an old birth time (fully open)
            // and seed 0. The wound is stored in part-local space so it follows the part as it
            // moves.
            Vector3 local = region.part != null ? region.part.InverseTransformPoint(at) : at;
            region.wounds.Add(new Vector4(local.x, local.y, local.z, region.kind == SwingCharacterRegion.Chest ? -radius : radius));
            region.born.Add(Time.time);
            region.seeds.Add(seed);
            PushWounds(region);
            SwingReplay.NoteWounds(region.body, region.part, region.wounds, region.born, region.frame, MaxWounds, false);
        }

        /// Carries a wound over to the joined parts it reaches, one joint further at most.
        void AcrossJoints(Region from, Vector3 at, float radius, float seed, bool past = false)
        {
            // Reach is 1.33 of the radius. A spread from a joint part goes one step further, but
            // not into the trunk, neck or head, and a part holding this seed already is skipped.
            float reach = radius * 1.33f;
            foreach (Region r in _regions)
            {
                if (r == from || r.gone || r.body == null || r.bodyCol == null || !r.bodyCol.enabled || !Joined(from, r)) continue;
                if (past && (IsTrunk(r.kind) || r.kind == SwingCharacterRegion.Neck || r.kind == SwingCharacterRegion.Head)) continue;
                if (r.seeds.Contains(seed)) continue;
                if ((r.bodyCol.ClosestPoint(at) - at).sqrMagnitude > reach * reach) continue;
                Open(r, at, radius, seed);
                if (!past && (r.kind == SwingCharacterRegion.Shoulder || r.kind == SwingCharacterRegion.Elbow
                    || r.kind == SwingCharacterRegion.Hip || r.kind == SwingCharacterRegion.Knee))
                    AcrossJoints(r, at, radius, seed, true);
            }
        }

        /// <summary>
        /// Two parts are joined when one hangs directly from the other and they share a side or one
        /// is centred.
        /// </summary>
        static bool Joined(Region a, Region b)
        {
            if (a.side != b.side && a.side != SwingCharacterSide.Centre && b.side != SwingCharacterSide.Centre) return false;
            return Above(a.kind) == b.kind || Above(b.kind) == a.kind;
        }

        /// <summary>
        /// OnEnable and OnDisable keep _every to enabled dummies for PushEvery.
        /// </summary>
        void OnEnable() { _every.Add(this); }
        void OnDisable() { _every.Remove(this); }

        /// Pushes the wounds of every live dummy to its skin again.
        public static void PushEvery()
        {
            for (int i = 0; i < _every.Count; i++)
            {
                SwingFleshDummy d = _every[i];
                if (d == null) continue;
                foreach (Region r in d._regions)
                    if (r.wounds.Count > 0 && r.body != null) d.PushWounds(r);
            }
        }

        /// How far a wound of this age has opened, from 0.2 to 1.
        public static float Opening(float age)
        {
            // Eases out cubically from 0.2: age 0 gives 0.2, age 0.03 gives rest 0.5 and 0.2 + 0.8
            // * (1 - 0.125) = 0.9, and from 0.06 on it is 1.
            if (age >= WoundOpen) return 1f;
            float rest = 1f - Mathf.Clamp01(age / WoundOpen);
            return Mathf.Lerp(0.2f, 1f, 1f - rest * rest * rest);
        }

        void PushWounds(Region region)
        {
            if (region.body == null) return;
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            region.body.GetPropertyBlock(_mpb);
            // Wounds are converted to world space each push, so the shader sees them where the
            // part is now, with radius scaled by how far each has opened; unused slots are zero.
            for (int i = 0; i < MaxWounds; i++)
            {
                _seedBuffer[i] = i < region.seeds.Count ? region.seeds[i] : 0f;
                if (i >= region.wounds.Count)
                {
                    _woundBuffer[i] = Vector4.zero;
                    continue;
                }
                Vector4 w = region.wounds[i];
                Vector3 p = region.part != null ? region.part.TransformPoint((Vector3)w) : (Vector3)w;
                float open = i < region.born.Count ? Opening(Time.time - region.born[i]) : 1f;
                _woundBuffer[i] = new Vector4(p.x, p.y, p.z, w.w * open);
            }
            _mpb.SetVectorArray("_Wounds", _woundBuffer);
            _mpb.SetFloatArray("_WoundSeeds", _seedBuffer);
            _mpb.SetFloat("_WoundCount", region.wounds.Count);
            // Gore style 4 and up also sends the part's anatomy frame.
            if (SwingBreakable.GoreStyle >= 4) region.frame.Set(_mpb, region.part);
            region.body.SetPropertyBlock(_mpb);
        }

        /// <summary>
        /// The NPC clothing shader is looked up once and cached; false while it cannot be found.
        /// </summary>
        static bool NpcShader()
        {
            if (_npcShader == null) _npcShader = Shader.Find("Swing/ClothingNpc");
            return _npcShader != null;
        }

        /// <summary>
        /// Materials not on the NPC shader and drawn before queue 2450 get wound-capable copies;
        /// later queues are left as they are.
        /// </summary>
        static bool Unwearable(Material m)
        {
            return m != null && m.shader != _npcShader && m.renderQueue < 2450;
        }

        /// Swaps a part's materials for ones whose shader can show wounds.
        void Wearable(Region region)
        {
            Renderer rend = region.body;
            if (rend == null || !NpcShader()) return;
            Material[] was = rend.sharedMaterials;
            bool any = false, hadNpc = false;
            for (int i = 0; i < was.Length; i++)
            {
                if (Unwearable(was[i])) any = true;
                else if (was[i] != null && was[i].shader == _npcShader) hadNpc = true;
            }
            // Nothing to swap, or a corpse fade in progress, leaves the materials alone.
            if (!any) return;
            if (_rig != null && SwingCorpseFade.IsFading(_rig)) return;
            Material[] wore = new Material[was.Length];
            Material first = null;
            for (int i = 0; i < was.Length; i++)
            {
                wore[i] = Unwearable(was[i]) ? AsNpc(was[i]) : was[i];
                // first is the first textured copy made, since copies with flat maps are in
                // _flatOf.
                if (first == null && wore[i] != was[i] && !_flatOf.ContainsKey(wore[i])) first = wore[i];
            }
            SwingReplay.NoteMaterials(rend, true);
            region.was = was;
            region.wore = wore;
            rend.sharedMaterials = wore;
            SwingReplay.NoteMaterials(rend, false);
            _swapped = true;
            // When a textured copy was swapped in and the renderer had no NPC material before, its
            // colour replaces the block's _SkinColor. The old value is saved only on the first
            // swap.
            if (first != null && !hadNpc)
            {
                if (_mpb == null) _mpb = new MaterialPropertyBlock();
                rend.GetPropertyBlock(_mpb);
                if (_mpb.HasColor("_SkinColor"))
                {
                    if (!region.skinSet)
                    {
                        region.skinSet = true;
                        region.skinWas = _mpb.GetColor("_SkinColor");
                    }
                    _mpb.SetColor("_SkinColor", first.GetColor("_SkinColor"));
                    rend.SetPropertyBlock(_mpb);
                }
            }
        }

        void Unwear(Region region)
        {
            Renderer rend = region.body;
            if (rend == null || region.wore == null) return;
            // Materials go back only while the renderer still wears this swap; the saved skin
            // colour is restored with them.
            if (Same(rend.sharedMaterials, region.wore))
            {
                SwingReplay.NoteMaterials(rend, true);
                rend.sharedMaterials = region.was;
                SwingReplay.NoteMaterials(rend, false);
                if (region.skinSet)
                {
                    if (_mpb == null) _mpb = new MaterialPropertyBlock();
                    rend.GetPropertyBlock(_mpb);
                    _mpb.SetColor("_SkinColor", region.skinWas);
                    rend.SetPropertyBlock(_mpb);
                }
            }
            region.was = region.wore = null;
            region.skinSet = false;
        }

        /// <summary>
        /// Equal when both arrays have the same length and the same material at each index.
        /// </summary>
        static bool Same(Material[] a, Material[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        static Material AsNpc(Material src)
        {
            Texture tex = src.HasProperty("_MainTex") ? src.GetTexture("_MainTex") : null;
            Material npc;
            // Cached copies are reused, with the main texture refreshed when the source's changed.
            if (_npcOf.TryGetValue(src, out npc) && npc != null)
            {
                if (tex != null && npc.mainTexture != tex) npc.mainTexture = tex;
                return npc;
            }
            // Colour comes from _Color, _BaseColor or white. Smoothness comes from ClothShine for
            // cloth, else _Glossiness, _Smoothness or 0.5. Metal is zero for cloth.
            bool cloth = src.shader != null && src.shader.name == "Swing/Clothing";
            Color colour = src.HasProperty("_Color") ? src.GetColor("_Color")
                : src.HasProperty("_BaseColor") ? src.GetColor("_BaseColor") : Color.white;
            float smooth = cloth ? ClothShine
                : src.HasProperty("_Glossiness") ? src.GetFloat("_Glossiness")
                : src.HasProperty("_Smoothness") ? src.GetFloat("_Smoothness") : 0.5f;
            float metal = !cloth && src.HasProperty("_Metallic") ? src.GetFloat("_Metallic") : 0f;
            npc = new Material(_npcShader) { name = src.name + " (holes)" };
            npc.SetColor("_SkinColor", colour);
            // Untextured sources get a flat map of their colour, and the copy is recorded in
            // _flatOf.
            if (tex != null)
            {
                npc.mainTexture = tex;
                npc.mainTextureScale = src.mainTextureScale;
                npc.mainTextureOffset = src.mainTextureOffset;
            }
            else
            {
                npc.mainTexture = FlatMap(colour);
                _flatOf[npc] = colour;
            }
            npc.SetTexture("_DetailTex", DetailMap(smooth, metal));
            Color glow = Color.black;
            // Cloth passes its emission colour through. Other materials with emission on get
            // emission divided by base colour per channel in linear space, capped at 4, turned
            // back to gamma.
            if (cloth)
            {
                if (src.HasProperty("_EmissionColor")) glow = src.GetColor("_EmissionColor");
            }
            else if (src.IsKeywordEnabled("_EMISSION") && src.HasProperty("_EmissionColor"))
            {
                Color g = src.GetColor("_EmissionColor").linear;
                Color c = colour.linear;
                glow = new Color(Ratio(g.r, c.r), Ratio(g.g, c.g), Ratio(g.b, c.b), 1f).gamma;
            }
            npc.SetColor("_EmissionColor", glow);
            _npcOf[src] = npc;
            return npc;
        }

        /// <summary>
        /// glow 0.5 over colour 0.25 gives 2; a colour at or below 0.0001, or NaN, gives 0.
        /// </summary>
        static float Ratio(float glow, float colour)
        {
            if (!(colour > 0.0001f)) return 0f;
            return Mathf.Min(glow / colour, 4f);
        }

        static Texture2D FlatMap(Color c)
        {
            // Key packs the 8-bit colour: (255, 128, 0) gives 0xFF8000.
            Color32 c32 = c;
            c32.a = 0;
            int key = c32.r << 16 | c32.g << 8 | c32.b;
            Texture2D tex;
            if (_flatMaps.TryGetValue(key, out tex) && tex != null) return tex;
            tex = Tiny("Npc flat " + key.ToString("x6"), c32, false);
            _flatMaps[key] = tex;
            return tex;
        }

        static Texture2D DetailMap(float smooth, float metal)
        {
            // Smoothness goes in red and metal, scaled by 0.49, in blue. Smoothness 1 with metal 0
            // keys as 255 << 8 = 0xFF00.
            byte s = (byte)Mathf.RoundToInt(Mathf.Clamp01(smooth) * 255f);
            byte m = (byte)Mathf.RoundToInt(Mathf.Clamp01(metal) * 0.49f * 255f);
            int key = s << 8 | m;
            Texture2D tex;
            if (_detailMaps.TryGetValue(key, out tex) && tex != null) return tex;
            tex = Tiny("Npc flat relief " + key.ToString("x4"), new Color32(s, 128, m, 128), true);
            _detailMaps[key] = tex;
            return tex;
        }

        /// <summary>
        /// 4 x 4 texture of one colour, made non-readable once uploaded.
        /// </summary>
        static Texture2D Tiny(string name, Color32 c, bool linear)
        {
            Texture2D tex = new Texture2D(4, 4, TextureFormat.RGBA32, false, linear)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            Color32[] pixels = new Color32[16];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = c;
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            return tex;
        }

        static void PruneWearable()
        {
            // Pruning only starts once 64 copies are cached; sources Unity has destroyed compare
            // equal to null and their copies are destroyed.
            if (_npcOf.Count < 64) return;
            _lost.Clear();
            foreach (KeyValuePair<Material, Material> pair in _npcOf)
                if (pair.Key == null) _lost.Add(pair.Key);
            foreach (Material src in _lost)
            {
                Material npc = _npcOf[src];
                _npcOf.Remove(src);
                if (npc != null)
                {
                    _flatOf.Remove(npc);
                    Destroy(npc);
                }
            }
            _lost.Clear();
        }

        /// <summary>
        /// Grey with false when the renderer's first material is not a flat-mapped copy.
        /// </summary>
        static bool FlatOf(Renderer r, out Color colour)
        {
            colour = Color.gray;
            Material m = r != null ? r.sharedMaterial : null;
            return m != null && _flatOf.TryGetValue(m, out colour);
        }

        void Slump(Vector3 dir)
        {
            // A slump runs once; later hits while slumped do nothing here.
            if (_slump || _body == null || _body.root == null) return;
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            // A shot straight up or down falls forward.
            flat = flat.sqrMagnitude < 0.0001f ? Vector3.forward : flat.normalized;
            _slump = true;
            _slumpT = 0f;
            _down = true;
            _slumpAxis = Vector3.Cross(Vector3.up, flat);
            _slumpPos0 = _body.root.position;
            _slumpRot0 = _body.root.rotation;
            SwingSfx.BulletImpact(_feet + Vector3.up, SwingSfx.Surface.Body, 0.8f);
        }

        void Update()
        {
            if (_body == null || _body.Rig == null || _riding) return;
            float dt = Time.deltaTime;
            // A slump overrides everything else: the root swings about the feet with quadratic
            // easing and sinks 0.35 m as it tips.
            if (_slump)
            {
                _slumpT = Mathf.Min(1f, _slumpT + dt / 0.55f);
                float eased = _slumpT * _slumpT;
                Quaternion tip = Quaternion.AngleAxis(86f * eased, _slumpAxis);
                Vector3 pivot = _feet + Vector3.up * 0.05f;
                _body.root.SetPositionAndRotation(pivot + tip * (_slumpPos0 - pivot) + Vector3.down * 0.35f * eased, tip * _slumpRot0);
                return;
            }
            if (!_npc)
            {
                // Standalone dummies step their ragdoll while down. After the timer, once grounded
                // and not held down, they stand at the ragdoll's hips on the street height with
                // fresh animation memory.
                if (_down && _rag != null)
                {
                    _rag.Advance(dt);
                    _body.Rig.PoseFromRagdoll(_rag);
                    _downT -= dt;
                    if (_downT <= 0f && _rag.Grounded && !stayDown)
                    {
                        _rag.Brain.Recovered = false;
                        Vector3 hips = _rag.N[0].pos / U;
                        _feet = new Vector3(hips.x, SwingCityBoxes.StreetSurfaceHeightAt(hips.x * U, hips.z * U) / U, hips.z);
                        _down = false;
                        if (_body.root) _body.root.localRotation = Quaternion.identity;
                        _mem = new SwingBipedAnim.Memory();
                    }
                }
                if (!_down)
                {
                    float speed = 0f;
                    // Walks at patrolSpeed toward the current end, turning toward it at rate dt *
                    // 6. Feet height is pinned halfway between the two ends.
                    if (patrolSpeed > 0f)
                    {
                        Vector3 to = (_toB ? patrolB : patrolA) - _feet;
                        to.y = 0f;
                        if (to.magnitude < 0.3f) _toB = !_toB;
                        else
                        {
                            _feet += to.normalized * Mathf.Min(to.magnitude, patrolSpeed * dt);
                            _feet.y = Mathf.Lerp(patrolA.y, patrolB.y, 0.5f);
                            _facing = Mathf.LerpAngle(_facing * Mathf.Rad2Deg, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg,
                                Mathf.Min(1f, dt * 6f)) * Mathf.Deg2Rad;
                            speed = patrolSpeed;
                        }
                    }
                    SwingBipedAnim.State state = new SwingBipedAnim.State
                    {
                        PosSource = _feet * U,
                        FacingY = _facing,
                        SpeedSource = speed * U,
                        WalkPhase = _sway,
                        Walk = SwingBipedAnim.Gait.Man,
                        Grounded = true,
                        AttackKind = "jab"
                    };
                    // Phase advances by speed / 1.4 per second when walking and 0.3 standing.
                    _sway = Mathf.Repeat(_sway + dt * (speed > 0f ? speed / 1.4f : 0.3f), 1f);
                    SwingBipedAnim.Apply(_body.Rig, in state, _mem, dt);
                }
            }
            CheckGone();
            // Once a limp body exists, LimpTick pushes wounds in its place.
            if (_limp != null) return;
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            foreach (Region r in _regions)
                if (r.wounds.Count > 0 && r.body != null) PushWounds(r);
        }

        void CheckGone()
        {
            if (_piece == null || Time.time < _goneAt) return;
            _goneAt = Time.time + 0.25f;
            // With KeepsBreaking on and the man not carried, parts are emptied or cut off in place
            // instead of shed.
            if (SwingBreakable.KeepsBreaking && !_aboard)
            {
                KeepsBreaking();
                return;
            }
            foreach (Region r in _regions)
            {
                // Only revealed parts are checked. One falls off when a long bone is cut through
                // or no chunks are left, unless SwingGore.SeverHeld holds it for its rounds.
                if (r.gone || !r.shown) continue;
                bool through = false;
                int left = 0;
                foreach (Transform t in r.stack)
                {
                    if (t == null) continue;
                    left += _piece.ChunksLeft(t);
                    if (t.name.EndsWith(" bone") && !t.name.StartsWith("Rib") && !t.name.StartsWith("Collar") && _piece.CutThrough(t))
                        through = true;
                }
                if ((through || left <= 0)
                    && !SwingGore.SeverHeld(IsTrunk(r.kind) || r.kind == SwingCharacterRegion.Neck, r.rounds))
                    Gone(r);
            }
        }

        /// The part a part hangs from.
        static SwingCharacterRegion Above(SwingCharacterRegion r)
        {
            // Unknown kinds hang from the chest.
            switch (r)
            {
                case SwingCharacterRegion.Hand: return SwingCharacterRegion.Forearm;
                case SwingCharacterRegion.Forearm: return SwingCharacterRegion.Elbow;
                case SwingCharacterRegion.Elbow: return SwingCharacterRegion.UpperArm;
                case SwingCharacterRegion.UpperArm: return SwingCharacterRegion.Shoulder;
                case SwingCharacterRegion.Shoulder: return SwingCharacterRegion.Chest;
                case SwingCharacterRegion.Foot: return SwingCharacterRegion.Shin;
                case SwingCharacterRegion.Shin: return SwingCharacterRegion.Knee;
                case SwingCharacterRegion.Knee: return SwingCharacterRegion.Thigh;
                case SwingCharacterRegion.Thigh: return SwingCharacterRegion.Hip;
                case SwingCharacterRegion.Hip: return SwingCharacterRegion.Pelvis;
                case SwingCharacterRegion.Pelvis: return SwingCharacterRegion.Waist;
                case SwingCharacterRegion.Head: return SwingCharacterRegion.Neck;
                case SwingCharacterRegion.Neck: return SwingCharacterRegion.Chest;
                case SwingCharacterRegion.Waist: return SwingCharacterRegion.Chest;
                default: return SwingCharacterRegion.Chest;
            }
        }

        /// Whether a part hangs, through any number of joints, from another.
        bool Hangs(Region r, Region from)
        {
            // Walks up at most 12 steps. Once the walk enters the trunk or neck, side becomes
            // centred, so a left hand reaches the chest through the shoulder. A chest match
            // ignores side.
            SwingCharacterRegion kind = r.kind;
            SwingCharacterSide side = r.side;
            for (int i = 0; i < 12; i++)
            {
                if (kind == from.kind
                    && (side == from.side || from.side == SwingCharacterSide.Centre || kind == SwingCharacterRegion.Chest))
                    return true;
                if (kind == SwingCharacterRegion.Chest) return false;
                SwingCharacterRegion up = Above(kind);
                if (up == SwingCharacterRegion.Chest || up == SwingCharacterRegion.Waist
                    || up == SwingCharacterRegion.Pelvis || up == SwingCharacterRegion.Neck)
                    side = SwingCharacterSide.Centre;
                kind = up;
            }
            return false;
        }

        void Gone(Region from)
        {
            // The struck part leaves with every part that hangs from it.
            List<Region> leaving = new List<Region>(8);
            foreach (Region r in _regions)
                if (!r.gone && (r == from || Hangs(r, from))) leaving.Add(r);
            Leave(leaving, false);
            bool any = false, legs = false;
            foreach (Region r in _regions)
            {
                if (r.gone) continue;
                any = true;
                if (r.kind == SwingCharacterRegion.Thigh || r.kind == SwingCharacterRegion.Hip) legs = true;
            }
            // With no parts left, no thigh or hip left, or the chest lost, the rest is shed as one
            // whole piece and the man is finished.
            if (!any || !legs || from.kind == SwingCharacterRegion.Chest)
            {
                List<Region> rest = new List<Region>(24);
                foreach (Region r in _regions)
                    if (!r.gone) rest.Add(r);
                if (rest.Count > 0) Leave(rest, true);
                _riding = true;
                if (_rig != null) _rig.gameObject.SetActive(false);
                WhenGone?.Invoke();
                return;
            }
            WhenMaimed?.Invoke();
        }

        /// Sheds the parts as loose pieces, each with a copy of its wounded skin.
        void Leave(List<Region> leaving, bool whole)
        {
            // Inner boxes of all leaving parts are shed as one chunk. A single part falls with a
            // random spin, a whole body falls gently.
            List<Transform> parts = new List<Transform>(32);
            Vector3 centre = Vector3.zero;
            int count = 0;
            foreach (Region r in leaving)
            {
                r.gone = true;
                if (r.body != null)
                {
                    centre += r.body.bounds.center;
                    count++;
                }
                if (r.bodyCol != null) r.bodyCol.enabled = false;
                Reveal(r);
                foreach (Transform t in r.stack)
                    if (t != null) parts.Add(t);
            }
            if (count > 0) centre /= count;
            Rigidbody chunk = _piece != null
                ? _piece.Shed(parts,
                    whole ? Vector3.down * 0.15f : Vector3.down * 0.3f + UnityEngine.Random.insideUnitSphere * 0.4f,
                    whole ? UnityEngine.Random.insideUnitSphere * 0.5f : UnityEngine.Random.insideUnitSphere * 3f)
                : null;
            // A whole NPC body's chunk goes back to layer 0 from the layer 2 used while it rode
            // the man.
            if (whole && _npc && chunk != null)
                foreach (Transform t in chunk.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = 0;
            foreach (Region r in leaving)
            {
                if (r.body == null) continue;
                MeshFilter mf = r.body.GetComponent<MeshFilter>();
                // Each visible skin is copied with the same mesh, materials and property block
                // plus a SwingSkinOff holding its wounds. It goes into the chunk, or gets its own
                // convex collider and rigidbody when there is none.
                if (mf != null && mf.sharedMesh != null && r.body.enabled)
                {
                    GameObject skin = new GameObject(r.kind.ToString() + " skin", typeof(MeshFilter), typeof(MeshRenderer));
                    skin.transform.SetPositionAndRotation(r.body.transform.position, r.body.transform.rotation);
                    skin.transform.localScale = r.body.transform.lossyScale;
                    if (chunk != null) skin.transform.SetParent(chunk.transform, true);
                    else
                    {
                        skin.transform.SetParent(null, true);
                        MeshCollider mc = skin.AddComponent<MeshCollider>();
                        mc.sharedMesh = mf.sharedMesh;
                        mc.convex = true;
                        Rigidbody rb = skin.AddComponent<Rigidbody>();
                        rb.mass = 0.6f;
                        rb.interpolation = RigidbodyInterpolation.Interpolate;
                        rb.linearVelocity = Vector3.down * 0.3f + UnityEngine.Random.insideUnitSphere * 0.6f;
                        rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 3f;
                        SwingBreakable.Carried(rb);
                    }
                    skin.GetComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                    MeshRenderer mr = skin.GetComponent<MeshRenderer>();
                    mr.sharedMaterials = r.body.sharedMaterials;
                    mr.shadowCastingMode = Rendering.ShadowCastingMode.Off;
                    if (_mpb == null) _mpb = new MaterialPropertyBlock();
                    r.body.GetPropertyBlock(_mpb);
                    mr.SetPropertyBlock(_mpb);
                    SwingSkinOff off = skin.AddComponent<SwingSkinOff>();
                    off.wounds = new List<Vector4>(r.wounds);
                    off.frame = r.frame;
                }
                r.body.enabled = false;
            }
            // A single part tearing off gets more gore, an impact sound and a torn effect; a whole
            // body only gets lighter gore.
            if (!whole)
            {
                SwingBreakable.Gore(centre, Vector3.down, 1.5f, 8);
                SwingSfx.BulletImpact(centre, SwingSfx.Surface.Body, 1f);
                SwingFx.Torn(chunk != null ? chunk.transform : null, centre, 1f);
                return;
            }
            SwingBreakable.Gore(centre, Vector3.down, 1f, 4);
        }

        public void Topple(Vector3 dir, float force)
        {
            // Standalone dummies only. The ragdoll captures the current pose when standing, then
            // is launched flat along dir: force 1 gives 40 + 30 = 70, and he stays down at least 3
            // s.
            if (_npc || _riding || _body == null || _body.Rig == null || !_body.Rig.RigBuilt) return;
            if (_rag == null) _rag = new SwingRigRagdoll();
            if (!_down) _rag.Capture(_body.Rig.ReadRagdollJointsSource());
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            flat = flat.sqrMagnitude < 0.0001f ? Vector3.forward : flat.normalized;
            float speed = 40f + 30f * Mathf.Clamp(force, 0.5f, 4f);
            _rag.Launch(Vector3.zero, flat.x, flat.z, speed, 6f);
            _rag.Think(flat, speed, 1, false, true, (_feet + Vector3.up) * U);
            _down = true;
            _downT = 3f;
        }

        void Knock(Region region, Vector3 at, Vector3 dir, float force)
        {
            if (_npc) return;
            if (_riding || _body == null || _body.Rig == null || !_body.Rig.RigBuilt) return;
            if (_rag == null) _rag = new SwingRigRagdoll();
            if (!_down) _rag.Capture(_body.Rig.ReadRagdollJointsSource());
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            flat = flat.sqrMagnitude < 0.0001f ? Vector3.forward : flat.normalized;
            // Force 2 gives 14 + 8 * 2 = 30.
            float speed = 14f + 8f * Mathf.Clamp(force, 0.5f, 3f);
            bool leg = region.kind == SwingCharacterRegion.Thigh || region.kind == SwingCharacterRegion.Shin
                || region.kind == SwingCharacterRegion.Knee || region.kind == SwingCharacterRegion.Foot
                || region.kind == SwingCharacterRegion.Hip;
            bool onLeft = region.part != null && Vector3.Dot(region.part.position - _rig.position, _rig.right) < 0f;
            // Head hits, leg hits by side, and everything else each steer a different ragdoll
            // joint index.
            int joint = region.kind == SwingCharacterRegion.Head ? 2 : leg ? (onLeft ? 10 : 13) : 1;
            _rag.Launch(Vector3.zero, flat.x, flat.z, speed, 1.5f);
            _rag.Think(flat, speed, joint, false, true, at * U);
            _down = true;
            _downT = 2.6f + UnityEngine.Random.Range(0f, 1.2f);
            // He ends up facing against the push.
            _facing = Mathf.Atan2(-flat.x, -flat.z);
            SwingSfx.BulletImpact(at, SwingSfx.Surface.Body, 0.8f);
        }

        void Reveal(Region region)
        {
            // Each part is revealed once. Colliders always come on, renderers only when
            // SwingBreakable.UnderSkin is off.
            if (region.shown) return;
            region.shown = true;
            foreach (Transform t in region.stack)
            {
                if (t == null) continue;
                Renderer r = t.GetComponent<Renderer>();
                if (r != null && !SwingBreakable.UnderSkin) r.enabled = true;
                Collider c = t.GetComponent<Collider>();
                if (c != null) c.enabled = true;
            }
        }

        /// <summary>
        /// Legs, knees, hips and any other kind take the legs colour.
        /// </summary>
        static Color ClothOf(SwingCharacterRegion region, SwingBystanders.Outfit o)
        {
            int hex;
            switch (region)
            {
                case SwingCharacterRegion.Head: hex = o.head; break;
                case SwingCharacterRegion.Neck: hex = o.head; break;
                case SwingCharacterRegion.Hand: hex = o.hands; break;
                case SwingCharacterRegion.Chest: hex = o.chest; break;
                case SwingCharacterRegion.Waist: hex = o.chest; break;
                case SwingCharacterRegion.Shoulder: hex = o.chest; break;
                case SwingCharacterRegion.UpperArm: hex = o.arms; break;
                case SwingCharacterRegion.Elbow: hex = o.arms; break;
                case SwingCharacterRegion.Forearm: hex = o.arms; break;
                case SwingCharacterRegion.Pelvis: hex = o.pelvis; break;
                case SwingCharacterRegion.Foot: hex = o.feet; break;
                default: hex = o.legs; break;
            }
            return Hex(hex);
        }

        /// <summary>
        /// Unit cube scaled to size, with a unit box collider so it matches the scaled shape,
        /// tagged with what it is made of.
        /// </summary>
        static Transform Box(Transform parent, string name, Material mat,
            Vector3 centre, Quaternion rot, Vector3 size, SwingBreakable.Stuff stuff)
        {
            GameObject g = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer),
                typeof(BoxCollider));
            g.transform.SetParent(parent, false);
            g.transform.SetPositionAndRotation(centre, rot);
            g.transform.localScale = size;
            g.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            g.GetComponent<MeshRenderer>().sharedMaterial = mat;
            g.GetComponent<BoxCollider>().size = Vector3.one;
            g.AddComponent<SwingBreakableStuff>().stuff = stuff;
            return g.transform;
        }

        static Material Std(string name, Color c, float gloss)
        {
            Material m = new Material(Shader.Find("Standard")) { name = name, color = c };
            m.SetFloat("_Glossiness", gloss);
            return m;
        }

        /// <summary>
        /// 0xFF8000 gives (1, 0.502, 0).
        /// </summary>
        static Color Hex(int rgb)
        {
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f,
                (rgb & 0xFF) / 255f);
        }

        static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }

        /// Which limb a part is on the limp body: 0 LeftArm, 1 RightArm, 2 LeftLeg,
        /// 3 RightLeg, with the link down it (0 upper, 1 lower, 2 hand/foot).
        /// Every other part keeps chain -1.
        static void LimpPlace(Region r)
        {
            // Left unless the part is on the right.
            bool right = r.side == SwingCharacterSide.Right;
            int arm = right ? 1 : 0;
            int leg = right ? 3 : 2;
            switch (r.kind)
            {
                case SwingCharacterRegion.Shoulder: case SwingCharacterRegion.UpperArm:
                    r.chain = arm; r.link = 0; break;
                case SwingCharacterRegion.Elbow: case SwingCharacterRegion.Forearm:
                    r.chain = arm; r.link = 1; break;
                case SwingCharacterRegion.Hand:
                    r.chain = arm; r.link = 2; break;
                case SwingCharacterRegion.Hip: case SwingCharacterRegion.Thigh:
                    r.chain = leg; r.link = 0; break;
                case SwingCharacterRegion.Knee: case SwingCharacterRegion.Shin:
                    r.chain = leg; r.link = 1; break;
                case SwingCharacterRegion.Foot:
                    r.chain = leg; r.link = 2; break;
            }
        }

        /// True while the limp body moves this part.
        bool OnLimp(Region r)
        {
            // Any part moves with a seized limp body. Otherwise a limb part moves once its link is
            // free, and the head once it is free.
            if (_limp == null) return false;
            if (_limp.Seized) return true;
            return r.chain < 0 ? r.kind == SwingCharacterRegion.Head && _limp.HeadFree
                               : _limp.Free(r.chain, r.link);
        }

        bool Meets(Vector3 from, Vector3 to, bool limpOnly, out Region hit, out Vector3 at)
        {
            // at defaults to the end point, so a miss reports it.
            hit = null; at = to;
            Vector3 d = to - from;
            float dist = d.magnitude;
            if (dist < 1e-5f) return false;
            int syncFrame = Time.frameCount;
            // Transforms moved by the limp body or animation are synced into physics before the
            // collider raycasts.
            if (_syncFrame != syncFrame) { _syncFrame = syncFrame; Physics.SyncTransforms(); }
            Ray ray = new Ray(from, d / dist);
            // best shrinks as parts are hit, so the nearest part along the segment wins.
            float best = dist;
            foreach (Region r in _regions)
            {
                if (r.gone || r.bodyCol == null || !r.bodyCol.enabled) continue;
                if (limpOnly && !OnLimp(r)) continue;
                RaycastHit h;
                if (!r.bodyCol.Raycast(ray, out h, best)) continue;
                best = h.distance; hit = r; at = h.point;
            }
            return hit != null;
        }

        void Lands(Region r, Vector3 point, Vector3 dir, float hole)
        {
            // Push strength uses the round's hole scaled by gore force, clamped 0.5 to 3. s = 1
            // gives dir * 18 + up * 20, and holes below 0.8 take 0.35 of that.
            float fscale = hole * SwingBreakable.GoreForce;
            float s = Mathf.Clamp(fscale, 0.5f, 3f);
            Vector3 dv = dir * (10f + 8f * s) + Vector3.up * (14f + 6f * s);
            if (hole < 0.8f) dv *= 0.35f;
            // Parts on the limp body are pushed there; otherwise the owner's ragdoll takes the
            // push.
            if (_limp != null && OnLimp(r)) _limp.PushAt(point, dv);
            else if (_ownerRag != null) PushOwner(point, dv);
            WhenRound?.Invoke();
            int left = Left(r);
            Collider pc = Strike(r, point, dir, fscale);
            if (pc != null) _piece.Hit(point, dir, fscale, pc);
            // When the strike chipped nothing, the nearest chunk of a meat box (or of a single-box
            // stack) is taken; only if that fails too, of any box.
            if (left > 0 && !r.gone && Left(r) == left)
                foreach (Transform t in r.stack)
                    if (t != null && _piece.ChunksLeft(t) > 0
                        && (t.name.EndsWith(" meat") || r.stack.Count == 1))
                    { left = -1; _piece.TakeNearest(t, point, dir, fscale, hole < 0.8f ? 2 : 5); break; }
            if (left > 0 && !r.gone && Left(r) == left)
                foreach (Transform t in r.stack)
                    if (t != null && _piece.ChunksLeft(t) > 0)
                    { _piece.TakeNearest(t, point, dir, fscale, hole < 0.8f ? 1 : 3); break; }
        }

        /// <summary>
        /// Chunks left in all of a part's boxes.
        /// </summary>
        int Left(Region r)
        {
            int n = 0;
            foreach (Transform s in r.stack) if (s != null) n += _piece.ChunksLeft(s);
            return n;
        }

        /// Spreads an impulse over the owner's ragdoll nodes in range, nearest
        /// taking the most; the nearest node takes it all when none is in range.
        void PushOwner(Vector3 world, Vector3 dv)
        {
            // Distances are in ragdoll units. Nodes within 0.5 * U take dv falling off linearly,
            // so a node at half range takes half. Without a map, 15 nodes are tried.
            Vector3 at = world * U;
            float range = 0.5f * U;
            float best = float.MaxValue;
            int nearest = -1;
            bool spread = false;
            int nodes = _ownerMap != null ? _ownerMap.Length : 15;
            for (int b = 0; b < nodes; b++)
            {
                int node = _ownerMap != null ? _ownerMap[b] : b;
                float d = (_ownerRag.NodePos(node) - at).magnitude;
                if (d < best) { best = d; nearest = node; }
                if (d >= range) continue;
                _ownerRag.NodeImpulse(node, dv * (1f - d / range));
                spread = true;
            }
            if (!spread && nearest >= 0) _ownerRag.NodeImpulse(nearest, dv);
        }

        /// Runs a round through a man's dummy, building it first when the round
        /// passes near his joints, and reports where it hit.
        public static bool RoundIntoDown(SwingEnemyMesh mesh, Color cloth,
            ISwingRagBody rag, int[] map, Vector3 from, Vector3 to, float hole,
            Action whenGone, Action whenMaimed, Action whenRound,
            bool crossfire, out Vector3 at)
        {
            // A man without a dummy is fitted only when the round passes within 0.45 m of a
            // ragdoll joint. Crossfire also applies the frame and camera throttle.
            at = to;
            if (mesh == null || mesh.root == null || !mesh.root.gameObject.activeInHierarchy)
                return false;
            SwingFleshDummy dummy = mesh.root.GetComponent<SwingFleshDummy>();
            if (dummy == null)
            {
                if (rag == null || !NearJoints(rag, map, from, to, 0.45f))
                    return false;
                if (crossfire)
                {
                    int since = Time.frameCount - _fitFrame;
                    if (since >= 0 && since < CrossfireEvery) return false;
                    Camera cam = Camera.main;
                    if (cam == null || (cam.transform.position - to).sqrMagnitude > CrossfireReach * CrossfireReach)
                        return false;
                }
                dummy = SwingFleshDummy.Rider(mesh, cloth);
                if (dummy == null) return false;
            }
            // A finished man takes no rounds; a hit dummy is marked not carried and gets the
            // caller's ragdoll, map and listeners before the hit lands.
            if (dummy._riding) return false;
            dummy._aboard = false;
            if (!dummy.Meets(from, to, false, out Region r, out at)) return false;
            dummy._ownerRag = rag;
            dummy._ownerMap = map;
            if (whenGone != null) dummy.WhenGone = whenGone;
            if (whenMaimed != null) dummy.WhenMaimed = whenMaimed;
            if (whenRound != null) dummy.WhenRound = whenRound;
            dummy.Lands(r, at, (to - from).normalized, hole);
            return true;
        }

        /// Whether a beam passes within 1.3 m of any of a man's joints.
        public static bool Near(ISwingRagBody rag, int[] map, Vector3 from, Vector3 to)
        {
            return rag != null && NearJoints(rag, map, from, to, 1.3f);
        }

        /// Whether a man has no dummy yet, or one with a listener for its rounds.
        public static bool Kept(SwingEnemyMesh mesh)
        {
            // True when there is no dummy yet, or it has a round listener.
            SwingFleshDummy d = mesh != null && mesh.root != null
                ? mesh.root.GetComponent<SwingFleshDummy>() : null;
            return d == null || d.WhenRound != null;
        }

        /// <summary>
        /// Each node is tested against its nearest point on the segment, with the parameter clamped
        /// to 0..1, in ragdoll units; a zero-length segment tests the start point.
        /// </summary>
        static bool NearJoints(ISwingRagBody rag, int[] map, Vector3 from, Vector3 to, float metres)
        {
            Vector3 fromM = from * U, dvM = (to - from) * U;
            float dd = dvM.sqrMagnitude, r = metres * U;
            int nodes = map != null ? map.Length : rag.NodeTotal;
            for (int b = 0; b < nodes; b++)
            {
                Vector3 p = rag.NodePos(map != null ? map[b] : b);
                float f = dd > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - fromM, dvM) / dd) : 0f;
                if ((fromM + dvM * f - p).sqrMagnitude < r * r) return true;
            }
            return false;
        }

        /// Lands a round on the first limp body it meets.
        public static bool LimpAlong(Vector3 from, Vector3 to, float hole, out Vector3 at)
        {
            // Limpers are tried in list order and the first part hit along the segment takes the
            // round; only parts on a limp body count.
            at = to;
            for (int i = 0; i < _limpers.Count; i++)
            {
                SwingFleshDummy d = _limpers[i];
                if (d == null || d._riding || !d.isActiveAndEnabled) continue;
                if (!d.Meets(from, to, true, out Region r, out at)) continue;
                d.Lands(r, at, (to - from).normalized, hole);
                return true;
            }
            return false;
        }

        /// Whether a line would meet one of a man's parts, without landing anything.
        public static bool LineOn(SwingEnemyMesh mesh, Color cloth, ISwingRagBody rag,
            Vector3 from, Vector3 to, out Vector3 at)
        {
            at = to;
            if (mesh == null || mesh.root == null) return false;
            // A man without a dummy is only fitted when the line passes within 0.45 m of a joint;
            // nothing is landed.
            if (mesh.root.GetComponent<SwingFleshDummy>() == null && !NearJoints(rag, null, from, to, 0.45f))
                return false;
            SwingFleshDummy d = SwingFleshDummy.Rider(mesh, cloth);
            return d != null && !d._riding && d.Meets(from, to, false, out Region r, out at);
        }

        /// Gives a built dummy that has no listener yet its owner's ragdoll and round listener.
        public static void Keeps(SwingEnemyMesh mesh, ISwingRagBody rag, int[] map,
            Action whenRound)
        {
            // Only a dummy without a round listener takes the owner and listener.
            if (mesh == null || mesh.root == null) return;
            SwingFleshDummy d = mesh.root.GetComponent<SwingFleshDummy>();
            if (d == null || d.WhenRound != null) return;
            d._ownerRag = rag;
            d._ownerMap = map;
            d.WhenRound = whenRound;
        }

        /// Shoves a man's limp body, if he has one.
        public static void Shove(SwingEnemyMesh mesh, float nx, float nz, float force, float up)
        {
            if (mesh != null && mesh.Limp != null) mesh.Limp.Shove(nx, nz, force, up);
        }

        SwingLimpBody Limp()
        {
            // The limp body is made once per dummy, registered for stepping, and one shared runner
            // object is created on first need.
            if (_limp != null) return _limp;
            _limp = new SwingLimpBody(_body.Rig);
            _body.Limp = _limp;       // the limp body drives the rig from now on
            _limpers.Add(this);
            if (_runner == null) _runner = new GameObject("~SwingLimp").AddComponent<SwingLimpRunner>();
            return _limp;
        }

        /// <summary>
        /// Drops this dummy from the step list when it is destroyed.
        /// </summary>
        void OnDestroy()
        {
            _limpers.Remove(this);
        }

        /// One step of every limp body; SwingLimpRunner calls this.
        internal static void LimpAll(float dt)
        {
            // Runs backward, removing destroyed dummies. The index check covers entries removed
            // during a step, and inactive dummies are skipped without being stepped.
            for (int i = _limpers.Count - 1; i >= 0; i--)
            {
                if (i >= _limpers.Count) continue;
                SwingFleshDummy d = _limpers[i];
                if (d == null) { _limpers.RemoveAt(i); continue; }
                if (!d.isActiveAndEnabled) continue;
                d.LimpTick(dt);
            }
        }

        void LimpTick(float dt)
        {
            bool wasAsleep = _limp.Asleep;
            _limp.Step(dt);
            // A seized body asleep before and after the step, with an owner ragdoll, is not posed
            // or pushed this step.
            if (wasAsleep && _limp.Asleep && _limp.Seized && _ownerRag != null) return;
            _limp.Pose();
            // A seized body reports its pose to the owner ragdoll, then live wounds follow the
            // moved parts.
            if (_limp.Seized) _limp.TellOwner(_ownerRag, _ownerMap);
            foreach (Region r in _regions)
                if (r.wounds.Count > 0 && r.body != null && !r.gone) PushWounds(r);
        }

        void KeepsBreaking()
        {
            // Parts with no chunks left are emptied. A part whose long bone is cut through is cut
            // off, only if nothing changed earlier in this pass, so at most one cut per check.
            bool changed = false;
            foreach (Region r in _regions)
            {
                if (r.gone || !r.shown) continue;
                int left = 0;
                bool through = false;
                foreach (Transform t in r.stack)
                {
                    if (t == null) continue;
                    left += _piece.ChunksLeft(t);
                    if (t.name.EndsWith(" bone") && !t.name.StartsWith("Rib") && !t.name.StartsWith("Collar") && _piece.CutThrough(t))
                        through = true;
                }
                if (left <= 0)
                {
                    Empty(r);
                    changed = true;
                }
                else if (through && !r.cut && !changed)
                {
                    CutOff(r);
                    changed = true;
                }
            }
            if (changed) Tell();
        }

        void CutOff(Region r)
        {
            // Limb parts free their link, the head or neck frees the head, and any other part
            // splits the trunk and holds the pose. The returned point sizes the torn wound.
            r.cut = true;
            Limp();
            Vector3 at;
            float size = 0.08f;
            if (r.chain >= 0) at = _limp.Cut(r.chain, r.link);
            else if (r.kind == SwingCharacterRegion.Head || r.kind == SwingCharacterRegion.Neck)
            {
                at = _limp.CutHead();
                size = 0.06f;
            }
            else
            {
                at = _limp.Split();
                size = 0.1f;
                _body.Rig.PoseHeld = true;
            }
            Torn(r, at, size);
        }

        void Torn(Region r, Vector3 at, float size)
        {
            // Opens one wound, sharing a seed, on the torn part and on every joined part whose
            // collider lies within 1.5 sizes of the point. The radius is capped at 0.9 of each
            // part's smallest half.
            float seed = UnityEngine.Random.value * 6.2832f;
            foreach (Region c in _regions)
            {
                if (c.gone || c.part == null || c.bodyCol == null || !c.bodyCol.enabled) continue;
                if (c != r && !Joined(c, r)) continue;
                if ((c.bodyCol.ClosestPoint(at) - at).sqrMagnitude > size * size * 2.25f) continue;
                Open(c, at, Mathf.Min(size, c.frame.SmallestHalf(c.part) * 0.9f), seed);
            }
            SwingBreakable.Gore(at, Vector3.down, 1.2f, 6);
            SwingSfx.BulletImpact(at, SwingSfx.Surface.Body, 0.8f);
        }

        void Empty(Region r)
        {
            r.gone = true;
            Limp();
            if (r.bodyCol != null) r.bodyCol.enabled = false;
            Vector3 at = r.body != null ? r.body.bounds.center : r.part != null ? r.part.position : transform.position;
            if (r.body != null)
            {
                // Gear on the emptied part is hidden with it and listed for Restore, except other
                // character parts and renderers named "Sliver".
                foreach (Renderer gear in r.body.GetComponentsInChildren<Renderer>())
                {
                    if (gear != r.body && gear.enabled && gear.GetComponent<SwingCharacterPart>() == null && gear.name != "Sliver")
                    {
                        gear.enabled = false;
                        _hidGear.Add(gear);
                    }
                }
                r.body.enabled = false;
            }
            // An emptied upper arm or thigh frees the link below it, and a forearm or shin frees
            // the hand or foot. The chest frees both arms and the head and hides gear on the chest
            // bone; the pelvis frees both legs.
            switch (r.kind)
            {
                case SwingCharacterRegion.UpperArm:
                case SwingCharacterRegion.Thigh:
                    _limp.Cut(r.chain, 1);
                    break;
                case SwingCharacterRegion.Forearm:
                case SwingCharacterRegion.Shin:
                    _limp.Cut(r.chain, 2);
                    break;
                case SwingCharacterRegion.Neck:
                    _limp.CutHead();
                    break;
                case SwingCharacterRegion.Chest:
                    _limp.Split();
                    _body.Rig.PoseHeld = true;
                    _limp.Cut(0, 0);
                    _limp.Cut(1, 0);
                    _limp.CutHead();
                    foreach (Transform t in _body.Rig.BoneUpperBody)
                    {
                        Renderer rend;
                        if (t.TryGetComponent(out rend) && rend.enabled && t.GetComponent<SwingCharacterPart>() == null)
                        {
                            rend.enabled = false;
                            _hidGear.Add(rend);
                        }
                    }
                    break;
                case SwingCharacterRegion.Waist:
                    _limp.Split();
                    _body.Rig.PoseHeld = true;
                    break;
                case SwingCharacterRegion.Pelvis:
                    _limp.Split();
                    _body.Rig.PoseHeld = true;
                    _limp.Cut(2, 0);
                    _limp.Cut(3, 0);
                    break;
            }
            SwingBreakable.Gore(at, Vector3.up, 1f, 4);
            SwingSfx.BulletImpact(at, SwingSfx.Surface.Body, 0.7f);
        }

        /// Tells the listeners whether the man is finished or only maimed.
        void Tell()
        {
            bool any = false, standing = false;
            foreach (Region r in _regions)
            {
                if (r.gone) continue;
                any = true;
                // A leg still counts as standing while its upper link is not free on the limp
                // body.
                if ((r.kind == SwingCharacterRegion.Thigh || r.kind == SwingCharacterRegion.Hip) && !_limp.Free(r.chain, 0))
                    standing = true;
            }
            // Finished when no part is left, no leg is standing, or the limp body is seized;
            // WhenGone fires once, and anything less raises WhenMaimed.
            bool gone = !any || !standing || _limp.Seized;
            if (gone && !_goneTold)
            {
                _goneTold = true;
                WhenGone?.Invoke();
            }
            else if (!gone) WhenMaimed?.Invoke();
            // With nothing left, the rig is turned off and the dummy stops being stepped.
            if (!any && _rig != null)
            {
                _riding = true;
                _rig.gameObject.SetActive(false);
                _limpers.Remove(this);
            }
        }
    }
}
