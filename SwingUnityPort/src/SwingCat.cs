/*
 * Simulates and poses one house cat each frame. Step runs Think, which picks a body Shape and an
 * easing time from the current Mode or resting Act. It then runs Move, which walks or leaps her
 * ground point c along the path list, and finally Animate. Animate rebuilds target pose values,
 * eases the live pose towards them, adds gait, breath, tail, ear and blink motion, and writes
 * world transforms for trunk, head, legs and tail. When a skinned rig is present, Animate hands
 * the computed points to PoseSkin; MakeBody gives the same transforms to a gore body, and TakeBack
 * rebuilds her state from it. Aim tests whether a point lies in a gun's line, and Voice spaces out
 * loud sounds and counts every sound played.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// A house cat: what she is doing, where she is going, and how her body is posed.
    ///
    /// <para>Behaviour is a small set of modes (<see cref="Mode"/>) and resting acts
    /// (<see cref="Act"/>); each names a body <see cref="Shape"/>, and the pose eases towards
    /// that shape's targets in <see cref="Animate"/>.  Legs are placed by <see cref="SwingPaws"/>,
    /// the back and neck are bent by <see cref="SwingSpine"/>, and the tail is a chain of six
    /// links that each trail the one before.</para>
    ///
    /// <para>The same bones can be handed over to a <see cref="SwingGoreBody"/>
    /// (<see cref="MakeBody"/>), and, when a skinned rig is present, they drive it through
    /// <see cref="PoseSkin"/>.</para>
    /// </summary>
    public class SwingCat
    {
        // --- the situation --------------------------------------------------------------------

        public enum Coat { Ginger, GreyTabby, Black, White, Calico, Tuxedo, Siamese, BrownTabby, Cream, GingerWhite, Grey, Tortie }
        /// <summary>
        /// Think switches on this: Stretch becomes Walk after 1.95 s, Startle becomes Bolt after
        /// 0.45 s, Hide becomes Peek once `until` passes, and Peek ends in Walk or a long Loaf
        /// rest. Move only moves her in Walk and Bolt.
        /// </summary>
        public enum Mode { Rest, Stretch, Walk, Startle, Bolt, Hide, Peek }
        /// <summary>
        /// Read by Idle only while mode is Rest; each act sets a Shape and uses `sub` and
        /// `subUntil` for its own alternating phases.
        /// </summary>
        public enum Act { Sleep, Loaf, Sit, Groom, Eat, Sprawl, Perch, Wander, Scratch, Litter }
        public enum Goal { None, Home, Visit, Hide, Away, Spot, Follow }

        /// <summary>The body's shape.  Each one is a set of pose targets in <see cref="Pose"/>.</summary>
        public enum Shape { Stand, Sit, Loaf, Curl, Sprawl, Eat, Bow, Reach, Arch, Crouch, Run, Air, Ready, Scratch, Perch }

        /// <summary>
        /// One waypoint of `path`. Move walks straight to `to` unless `jump` is set, in which case
        /// Jump runs a timed arc. `quick` skips the wind-up and the facing check, and a positive
        /// `ledge` becomes the cat's ledge on landing.
        /// </summary>
        public struct Leg
        {
            public Vector3 to;
            public bool jump;
            public bool quick;
            public float ledge;
        }

        /// <summary>
        /// Everything the cat asks of the world. Think, Idle and Move call these without a null
        /// check, so a host must be set before Step; Animate's footstep sound alone tests for it.
        /// </summary>
        public interface IHost
        {
            /// <summary>Where the cat's person stands.</summary>
            bool Him(out Vector3 feet);
            /// <summary>
            /// Same parameter order as Voice.Say: sound name, position, loudness scale, near
            /// distance, current time, and the minimum gap a loud sound needs since the last one.
            /// </summary>
            void Say(string name, Vector3 at, float scale, float near, float now, float gap);
            void Idled(SwingCat k, float now);
            bool PlanHome(SwingCat k);
            void Arrived(SwingCat k, float now);
        }

        /// <summary>
        /// Extra scale on top of `size`: Animate works with s = size * K, and PlanFor multiplies
        /// its body dimensions by the same factor.
        /// </summary>
        public const float K = 1.15f;

        /// <summary>
        /// Slot offsets into the pose arrays. SX, HX, DX and the four paw slots each start a
        /// triplet (x, y, z). DP, DW and DR are head pitch, yaw and roll in degrees. RX, HUMP and
        /// RZ form the hump offset, and TP and TY are the tail base pitch and yaw. TCP and TCY each
        /// start six per-link tail values. N = 47 is the array length and Segs the link count.
        /// </summary>
        public const int SX = 0, SY = 1, SZ = 2, HX = 3, HY = 4, HZ = 5, DX = 6, DY = 7, DZ = 8, DP = 9,
                         DW = 10, DR = 11, PFL = 12, PFR = 15, PBL = 18, PBR = 21, HUMP = 24, RX = 25,
                         RZ = 26, RYAW = 27, HAUNCH = 28, TP = 29, TY = 30, TCP = 31, TCY = 37,
                         EARS = 43, EYES = 44, PUFF = 45, FLAT = 46, N = 47, Segs = 6;

        /// <summary>
        /// Required by Think, Idle, Move and LookAbout, which dereference it directly.
        /// </summary>
        public IHost host;
        public int id;
        public Coat coat;
        /// <summary>
        /// Body scale. PlanFor rounds it to twentieths and clamps it to 0.5..1.5, and Lerp calls in
        /// Move and Animate clamp it to 0..1 when it tunes speed or loudness.
        /// </summary>
        public float size;
        public bool collar;
        public bool scruffy;
        /// <summary>
        /// Added to the PUFF channel after easing, so it bulks up the fur and tail at once rather
        /// than growing in.
        /// </summary>
        public float scruff;

        // --- the body -------------------------------------------------------------------------

        public Transform root;
        /// <summary>
        /// Simple-rig bones. Animate writes their world pose every frame and uses hips, ribs, chest
        /// and head without null checks.
        /// </summary>
        public Transform hips, ribs, chest, head;
        public Transform collarT, bell;
        public Transform earL, earR, eyeL, eyeR;
        /// <summary>
        /// Optional: Animate, ReadBody and MakeBody skip each of these when it is null.
        /// </summary>
        public Transform back1, back2, neck;
        /// <summary>
        /// Index 0..3 is front-left, front-right, back-left, back-right, matching the paw slots,
        /// paws.at and SwingBodyPlan.Q.Leg(i).
        /// </summary>
        public readonly Transform[] legs = new Transform[4];        // PFL PFR PBL PBR
        public readonly Transform[] tail = new Transform[6];
        /// <summary>
        /// When set, MakeBody, ReadBody, HitPart and Animate take the skinned-rig branch instead of
        /// the simple bones.
        /// </summary>
        internal SwingBigCatBody skin;

        public readonly List<Renderer> small = new List<Renderer>(10);
        public readonly List<Renderer> casters = new List<Renderer>(5);
        public float earScaleL = 1f, earScaleR = 1f;

        /// <summary>
        /// Made once by MakeBody. Out reads its state, and TakeBack reads its nodes and facing.
        /// </summary>
        public SwingGoreBody body;

        // --- where she is ---------------------------------------------------------------------

        public Vector3 c;
        public bool perched;
        public string down;
        /// <summary>
        /// Move resets it to 99 at every reached waypoint, and Jump sets it to 0 in flight so no
        /// tail link is held up. On landing Jump takes the leg's ledge if that is positive.
        /// </summary>
        public float ledge = 99f;               // the hop down past which the tail does not follow
        /// <summary>
        /// heading is the yaw she wants. front (the shoulders) eases towards heading and rear (the
        /// hips) eases towards front, so a turn runs through the body from front to back. frontV
        /// and rearV are the SmoothDampAngle velocities.
        /// </summary>
        public float heading, front, rear, frontV, rearV;
        /// <summary>
        /// lookYaw and lookPitch are the head's offset from `front` in degrees. The want values are
        /// set by Think, LookAbout, or Animate's walking rule and are eased towards with the V
        /// velocities scaled by lookK.
        /// </summary>
        public float lookYaw, lookPitch, lookYawV, lookPitchV, wantLookYaw, wantLookPitch;
        public float lookNext;
        /// <summary>
        /// Distance within which LookAbout tracks the person instead of glancing at random.
        /// </summary>
        public float lookNear = 5.5f;

        // --- the gait -------------------------------------------------------------------------

        public float phase;
        /// <summary>
        /// Ground speed in m/s; Move eases it and Jump zeroes it.
        /// </summary>
        public float speed;
        /// <summary>
        /// Walk and run blend weights, eased towards 1 while she is moving in the Stand or Run
        /// shape; the V fields are their SmoothDamp velocities.
        /// </summary>
        public float walkW, runW, walkWV, runWV;
        /// <summary>
        /// Multipliers set outside: stride scales stride length in Animate, pace scales the wanted
        /// speed in Move. The 0.05 floor in Animate keeps the phase step finite if stride is zero.
        /// </summary>
        public float stride, pace;
        /// <summary>
        /// Per-cat rate factors, derived once from the seeds on the first Animate: life scales
        /// lick, chew, scratch and dig speed, and lookK scales gaze easing time.
        /// </summary>
        public float life = 1f, lookK = 1f;
        /// <summary>
        /// Speed multipliers that Move applies to bolting and walking respectively.
        /// </summary>
        public float runK = 1f, walkK = 1f;
        /// <summary>
        /// Her position at the previous Animate, used for ground velocity; meaningful only while
        /// _cSet is true.
        /// </summary>
        private Vector3 _cWas;
        /// <summary>
        /// _cSet false means there is no previous position, so the next velocity reads as zero.
        /// _lifeSet guards the one-time seeding in Animate.
        /// </summary>
        private bool _cSet, _lifeSet;

        // --- where she is going ---------------------------------------------------------------

        public readonly List<Leg> path = new List<Leg>(16);
        /// <summary>
        /// Index of the waypoint she is on. Reaching path.Count calls host.Arrived, and Move keeps
        /// calling it each frame while she stays in Walk or Bolt with no waypoints left.
        /// </summary>
        public int at;
        /// <summary>
        /// Otherwise it counts seconds from the start of the leap, wind-up included.
        /// </summary>
        public float jumpT = -1f;               // < 0: there is no leap running
        /// <summary>
        /// jumpDur is flight time after the wind-up, jumpH the extra apex height above the straight
        /// line, ready the wind-up length in seconds, and arcPitch the body pitch in degrees along
        /// the arc.
        /// </summary>
        public float jumpDur, jumpH, ready, arcPitch;
        /// <summary>
        /// Start point of the running leap; the arc is interpolated from it rather than from c.
        /// </summary>
        public Vector3 jumpFrom;

        /// <summary>
        /// Setting mode directly skips the reset of `t` that Go and Rest perform.
        /// </summary>
        public Mode mode;
        public Act act;
        public Goal goal;
        public Act goalAct;
        public float goalYaw;
        public bool goalTurn;
        public string goalNode;
        /// <summary>
        /// Cleared when Peek ends and by TakeBack.
        /// </summary>
        public int hideAt = -1;
        /// <summary>
        /// t is seconds in the current mode or rest; until ends a rest or a hide; subUntil is the
        /// next sub-phase switch; nextLook is the next random glance.
        /// </summary>
        public float t, until, subUntil, nextLook;
        /// <summary>
        /// Sub-phase of the current act. Sleep, Sprawl, Sit and Eat toggle 0 and 1, Groom cycles
        /// 0..3, Scratch counts sounds played, and Litter marks its one sound.
        /// </summary>
        public int sub;
        /// <summary>
        /// The point Startle turns away from and looks back at.
        /// </summary>
        public Vector3 threat;
        /// <summary>
        /// Set by the first Startle hop so the hop and its sound fire once; Think never clears it.
        /// </summary>
        public bool hopped;
        /// <summary>
        /// A low, cautious walk: Tweak lowers shoulders, hips, head and tail, Move uses a 0.32 base
        /// speed instead of 0.5, and Think clears it after slinkUntil.
        /// </summary>
        public bool slink;
        public float slinkUntil;

        // --- the pose -------------------------------------------------------------------------

        public readonly float[] pose = new float[N], vel = new float[N], want = new float[N];
        /// <summary>
        /// Picked each frame by Think or Idle, overridden during a leap by Jump; Animate rebuilds
        /// the pose targets from it.
        /// </summary>
        public Shape shape = Shape.Sit;
        /// <summary>
        /// Below zero Pose mirrors left for right; in groom step 2 its sign also picks the side the
        /// head turns to.
        /// </summary>
        public int side = 1;
        /// <summary>
        /// SmoothDamp time for most pose channels; Think sets it at the end of every call.
        /// </summary>
        public float ease = 0.22f;
        /// <summary>
        /// Foot placement. Animate fills its home, free, ground and ahead arrays, then calls Step
        /// and reads back at[] and up[].
        /// </summary>
        public readonly SwingPaws paws = new SwingPaws();
        /// <summary>
        /// Five points from haunch to shoulder: the ribs sit on pos[2], back1 on pos[1] and back2
        /// on pos[3], and PoseSkin samples it for seven spine bones.
        /// </summary>
        public readonly SwingSpine backLine = new SwingSpine(5, null);
        /// <summary>
        /// Three points from chest to head; the neck bone sits on pos[1], and the simple collar on
        /// Point(0.42).
        /// </summary>
        public readonly SwingSpine neckLine = new SwingSpine(3, null);
        /// <summary>
        /// Per-cat value of 0.88..1.12 from the seeds, copied to both spine lines' k.
        /// </summary>
        public float kSpine = 1f;
        /// <summary>
        /// Eased weight of the resting round of the back, added as an upward bow.
        /// </summary>
        public float roundW, roundWV;
        /// <summary>
        /// Jaw opening 0..1; it opens only in the first 0.8 s of Startle on the skinned rig.
        /// </summary>
        public float jaw, jawV;

        // --- the moment-to-moment animation ---------------------------------------------------

        public float breath, breathRate;
        /// <summary>
        /// 0..1; raises breathing rate and depth. Bolt sets it to 1 every frame, and it falls 0.12
        /// per second, so full panting fades over about 8.3 s.
        /// </summary>
        public float pant;
        /// <summary>
        /// Per-cat numbers that offset her rhythms and, through Frac, give the derived factors
        /// life, lookK, kSpine, React and the starting phases.
        /// </summary>
        public float seedA, seedB;
        /// <summary>
        /// Multipliers set outside for tail sway speed and sway amplitude.
        /// </summary>
        public float tailRate, swish;
        /// <summary>
        /// earL0 and earR0 are each ear's swivel in degrees, eased towards earWant by the V
        /// velocities.
        /// </summary>
        public float earL0, earR0, earLV, earRV, earWantL, earWantR;
        /// <summary>
        /// earNext is when each ear picks a new target; earFlick is the start of a 0.18 s twitch.
        /// Starting at -9 keeps any twitch from showing at time zero.
        /// </summary>
        public float earNextL, earNextR, earFlickL = -9f, earFlickR = -9f;
        /// <summary>
        /// blinkAt schedules the next blink, blinkT is its start, and slowBlink set to 1 makes it a
        /// long, partial blink.
        /// </summary>
        public float blinkAt, blinkT = -9f, slowBlink;
        /// <summary>
        /// flickAt schedules the next tail-tip flick, flickT is its start, and flickDir its side.
        /// </summary>
        public float flickAt, flickT = -9f, flickDir = 1f;
        /// <summary>
        /// World yaw and pitch in degrees of each tail link, with their SmoothDampAngle velocities.
        /// </summary>
        public readonly float[] tYaw = new float[6], tPitch = new float[6],
                                tYawV = new float[6], tPitchV = new float[6];
        /// <summary>
        /// Seven points: the tail root, then the end of each of the six links.
        /// </summary>
        public readonly Vector3[] tp = new Vector3[7];
        /// <summary>
        /// False makes the next Animate lay the tail straight from its targets instead of easing,
        /// so it does not whip across on the first frame or after TakeBack.
        /// </summary>
        public bool tailSet;

        /// <summary>
        /// Landing spring. Positive values lower shoulders and hips, widen and flatten the body;
        /// squashV is its velocity.
        /// </summary>
        public float squash, squashV;
        /// <summary>
        /// Height above c of a small hop, with vertical speed hopV under gravity.
        /// </summary>
        public float hop, hopV;
        /// <summary>
        /// Times in seconds: until hurtAt + 1 s she makes no startle sound, and the At fields are
        /// earliest next times for bell, growl, groom and eat sounds.
        /// </summary>
        public float hurtAt = -9f, bellAt, chirpAt, groomSaidAt, eatSaidAt, perchCheckAt, growlAt;
        /// <summary>
        /// Last half-stride index for which a footstep sound was considered.
        /// </summary>
        public int padBeat;

        /// <summary>
        /// One plan per size step, shared by all cats and kept for the program's life.
        /// </summary>
        private static readonly Dictionary<int, SwingBodyPlan> _plans = new Dictionary<int, SwingBodyPlan>(12);
        /// <summary>
        /// Scratch pose shared by all instances. It is refilled from pose at the start of each
        /// Animate and is valid only within that call.
        /// </summary>
        private static readonly float[] _q = new float[N];
        private static readonly Vector3 One = Vector3.one;

        /// <summary>
        /// Fractional part in [0, 1), also for negatives: Frac(-0.25) is 0.75.
        /// </summary>
        private static float Frac(float x) { return x - Mathf.Floor(x); }

        /// <summary>Her reaction delay, from her two seeds.</summary>
        public float React { get { return 0.06f + 0.3f * Frac(seedB * 0.5311f + seedA * 0.0713f); } }

        /// <summary>
        /// False while no gore body exists.
        /// </summary>
        public bool Out { get { return body != null && (body.Dead || body.Limp || body.Gone); } }

        #region the gore body

        /// <summary>The shared body plan of every cat at this size step.</summary>
        public static SwingBodyPlan PlanFor(float size)
        {
            // Rounds size to twentieths, clamped to 10..30. For example, size 0.83 gives 16.6,
            // rounded to 17, so s is 0.85.
            int step = Mathf.Clamp(Mathf.RoundToInt(size * 20f), 10, 30);        // 0.5 … 1.5
            // A null entry is treated as missing and rebuilt.
            if (_plans.TryGetValue(step, out var p) && p != null) return p;
            var s = step / 20f;
            var k = s * K;
            // The first three dimensions scale with s * K. The last grows with the cube of s and
            // is clamped: s = 1 gives 4, and s = 0.5 gives 0.5, which is lifted to 2.2.
            p = SwingBodyPlan.Quadruped("a house cat", 0.40f * k, 0.26f * k, 0.30f * k,
                                        Mathf.Clamp(4.0f * s * s * s, 2.2f, 6f));
            // Sets SeverFrom to zero at each leg's upper + 2 node; this is stored in the cached
            // plan, so every cat at this step shares it.
            for (int i = 0; i < 4; i++) p.SeverFrom[SwingBodyPlan.Q.Leg(i) + 2] = 0;
            _plans[step] = p;
            return p;
        }

        /// <summary>
        /// Returns the existing body if one was made, and null if root is missing. Otherwise it
        /// builds one from the shared plan, hooks ReadBody, HitPart, the takes callback and ground
        /// lookup, then ties bones to node pairs.
        /// </summary>
        public SwingGoreBody MakeBody(string what, Func<bool> takes)
        {
            if (body != null || root == null) return body;
            body = new SwingGoreBody(PlanFor(size), root, what, -1f);
            body.coat = SwingCatKit.FurColour(coat);
            body.ReadNodes = ReadBody;
            body.HitTest = HitPart;
            body.Takes = takes;
            body.GroundAt = SwingCatGround.At;
            // The skinned branch ties rig bones to nodes through GoreSeg's table and returns
            // before the simple bones are wired.
            if (skin != null)
            {
                body.Skin = skin.Renderer;
                // Bone indices 0..42 cover the rig bones PoseSkin writes, including neck bone 42;
                // GoreSeg decides which of them get tied.
                for (int i = 0; i < 43; i++)
                {
                    if (SwingBigCatBody.GoreSeg(i, out int from, out int to, out bool stiff))
                        body.Drive(skin.bones[i], from, to, stiff);
                }
                if (collarT != null) body.Drive(collarT, 3, 4, false);
                if (bell != null) body.Drive(bell, 3, 4, false);
                return body;
            }
            // Node numbering matches ReadBody: 0 hips, 1 ribs, 2 chest, 3 neck point, 4 head.
            body.Drive(hips, 0, 1, true);
            body.Drive(ribs, 1, 2, true);
            body.Drive(chest, 2, 1, true);
            body.Drive(head, 3, 4, false);
            if (back1 != null) body.Drive(back1, 0, 1, true);
            if (back2 != null) body.Drive(back2, 1, 2, true);
            if (neck != null) body.Drive(neck, 3, 4, false);
            if (collarT != null) body.Drive(collarT, 3, 4, false);
            if (bell != null) body.Drive(bell, 3, 4, false);
            // Each leg runs from its top node to its paw node, four nodes on.
            for (int i = 0; i < 4; i++)
            {
                int upper = SwingBodyPlan.Q.Leg(i);
                body.Drive(legs[i], upper, upper + 3, false);
            }
            // The first three tail links follow nodes 21 to 22, the last three 22 to 23, matching
            // the tail points ReadBody writes.
            for (int i = 0; i < 6; i++)
            {
                if (i < 3) body.Drive(tail[i], 21, 22, false);
                else body.Drive(tail[i], 22, 23, false);
            }
            return body;
        }

        /// <summary>
        /// Writes node positions from the current bones into n. With hips, chest or head unset it
        /// writes nothing and the array keeps whatever it held.
        /// </summary>
        private void ReadBody(Vector3[] n)
        {
            if (skin != null)
            {
                SwingBigCatBody.ReadJoints(skin.bones, SkullOf(skin), n);
                return;
            }
            if (hips == null || chest == null || head == null) return;      // not built: hold the forced pose
            var ch = chest.position;
            var hd = head.position;
            n[0] = hips.position;
            n[1] = ribs.position;
            n[2] = ch;
            // With a neck bone the neck point sits 10% from it towards the head; without one, 55%
            // of the way from chest to head.
            n[3] = neck != null ? Vector3.Lerp(neck.position, hd, 0.1f) : Vector3.Lerp(ch, hd, 0.55f);
            n[4] = hd;
            for (int i = 0; i < 4; i++)
            {
                var leg = legs[i];
                var sc = leg.localScale;
                // Inverts the leg scale Animate sets (y = half length + 0.3 * thickness, x =
                // thickness). For example, half length 0.1 and thickness 0.04 give y = 0.112, and
                // 0.112 - 0.012 returns 0.1, so a is the hip end and b the foot.
                var up = leg.up * Mathf.Max(0f, sc.y - 0.3f * sc.x);
                var a = leg.position + up;
                var b = leg.position - up;
                var upper = SwingBodyPlan.Q.Leg(i);
                n[upper] = a;
                // The middle nodes sit at 45% and 80% down the leg.
                n[upper + 1] = Vector3.Lerp(a, b, 0.45f);
                n[upper + 2] = Vector3.Lerp(a, b, 0.8f);
                n[upper + 3] = b;
            }
            // Tail nodes: the root end of link 0, the end of link 2, and the tip of link 5.
            n[21] = TailEnd(0, -1f);
            n[22] = TailEnd(2, 1f);
            n[23] = TailEnd(5, 1f);
        }

        /// <summary>One end of a tail link: half the link's length along its local +Y.</summary>
        private Vector3 TailEnd(int i, float end)
        {
            // Inverts Animate's tail scale (y = 0.62 * length + 0.2 * thickness). For example, a
            // 0.05 link 0.03 thick has y = 0.037, and (0.037 - 0.006) / 0.62 gives back 0.05.
            var b = tail[i];
            var h = b.localScale;
            return b.position + b.up * (Mathf.Max(0f, (h.y - 0.2f * h.x) / 0.62f) * 0.5f * end);
        }

        /// <summary>
        /// Tests the segment against the plan's shapes. On the simple rig it then folds hits on a
        /// leg's two middle nodes onto that leg's top node.
        /// </summary>
        private bool HitPart(Vector3 a, Vector3 b, out float t, out int part,
                             out Vector3 at, out Vector3 normal)
        {
            bool hit = body.PlanHit(a, b, out t, out part, out at, out normal);
            if (skin != null) return hit;
            // A hit on the middle joints of a leg counts as a hit on its top.
            if (part >= 5 && part <= 20)
            {
                // (part - 5) / 4 picks the leg whose four-node block holds the part; only the
                // upper + 1 and upper + 2 nodes are renumbered, so top and paw hits keep their
                // index.
                int limb = SwingBodyPlan.Q.Leg((part - 5) / 4);
                if (part == limb + 1 || part == limb + 2) part = limb;
            }
            return hit;
        }

        /// <summary>Back on her feet where the gore body left her.</summary>
        public void TakeBack()
        {
            // Does nothing without a gore body.
            if (body == null) return;
            var nd = body.Nodes;
            // Her new ground point is under the midpoint of the hips and chest nodes, dropped to
            // the ground height there.
            var mid = (nd[0] + nd[2]) * 0.5f;
            c = new Vector3(mid.x, SwingCatGround.At(mid), mid.z);
            // All three facings snap to the body's facing, and their velocities are zeroed, so she
            // does not swing round on the first frame.
            heading = front = rear = body.FacingNow;
            frontV = rearV = 0f;
            lookYaw = lookPitch = lookYawV = lookPitchV = wantLookYaw = wantLookPitch = 0f;
            path.Clear();
            at = 0;
            goal = Goal.None;
            hideAt = -1;
            jumpT = -1f;
            arcPitch = 0f;
            hop = hopV = squash = squashV = speed = 0f;
            perched = false;
            ledge = 99f;
            slink = false;
            tailSet = false;
            // Forgets the last position so the jump back to the body's spot does not read as
            // ground speed.
            _cSet = false;
            paws.Reset();
            backLine.Reset();
            neckLine.Reset();
            roundW = roundWV = 0f;
            mode = Mode.Rest;
            act = Act.Sit;
            t = 0f;
            sub = 0;
            until = 0f;
            // Think's first Idle call replaces this with Sit's shape; the crouch holds only for
            // this one Animate.
            shape = Shape.Crouch;
            // With dt zero, Animate skips all easing and springs. It places the bones at the new c
            // from the current pose, lays the tail afresh, and snaps the round weight.
            Animate(this, 0f, Time.time);
        }

        #endregion
        #region the pose

        /// <param name="side">Below zero the pose is mirrored left for right.</param>
        public static void Pose(float[] p, Shape s, int side)
        {
            // The defaults are the standing shape. Stand has no case, and every case overrides
            // only the slots it lists, keeping the rest from here.
            V3(p, SX, 0f, 0.205f, 0.115f);
            V3(p, HX, 0f, 0.195f, -0.115f);
            V3(p, DX, 0f, 0.07f, 0.075f);
            p[DP] = 5f;
            p[DW] = 0f;
            p[DR] = 0f;
            V3(p, PFL, -0.036f, 0f, 0.12f);
            V3(p, PFR, 0.036f, 0f, 0.12f);
            V3(p, PBL, -0.042f, 0f, -0.125f);
            V3(p, PBR, 0.042f, 0f, -0.125f);
            p[HUMP] = 0.01f;
            p[RX] = 0f;
            p[RZ] = 0f;
            p[RYAW] = 0f;
            p[HAUNCH] = 1f;
            // The standing tail is carried up.
            p[TP] = 32f;
            p[TY] = 0f;
            // The first six arguments are per-link pitch steps and the last six per-link yaw
            // steps; Animate adds them link by link onto the base tail angles.
            Tail(p, 18f, 12f, 6f, -8f, -16f, -20f, 0f, 0f, 0f, 0f, 0f, 0f);
            p[EARS] = 0f;
            p[EYES] = 1f;
            p[PUFF] = 0f;
            p[FLAT] = 1f;

            // Some cases, such as Reach and Ready, change only a few slots; their paws and head
            // keep the standing values.
            switch (s)
            {
                case Shape.Sit:     // haunched: weight behind
                    V3(p, SX, 0f, 0.215f, 0.045f);
                    V3(p, HX, 0f, 0.085f, -0.055f);
                    V3(p, DX, 0f, 0.085f, 0.035f);
                    p[DP] = 0f;
                    V3(p, PFL, -0.03f, 0f, 0.075f);
                    V3(p, PFR, 0.03f, 0f, 0.075f);
                    V3(p, PBL, -0.058f, 0f, 0.02f);
                    V3(p, PBR, 0.058f, 0f, 0.02f);
                    p[HUMP] = 0f;
                    p[HAUNCH] = 1.13f;
                    p[TP] = -25f;
                    p[TY] = 35f;
                    Tail(p, 0f, 0f, 0f, 0f, 0f, 0f, 35f, 35f, 30f, 25f, 20f, 15f);
                    break;

                case Shape.Loaf:    // paws tucked under
                    V3(p, SX, 0f, 0.1f, 0.085f);
                    V3(p, HX, 0f, 0.095f, -0.085f);
                    V3(p, DX, 0f, 0.07f, 0.06f);
                    p[DP] = 3f;
                    V3(p, PFL, -0.03f, 0.03f, 0.115f);
                    V3(p, PFR, 0.03f, 0.03f, 0.115f);
                    V3(p, PBL, -0.045f, 0.03f, -0.05f);
                    V3(p, PBR, 0.045f, 0.03f, -0.05f);
                    p[HUMP] = 0.005f;
                    p[HAUNCH] = 1.08f;
                    p[TP] = -15f;
                    p[TY] = 70f;
                    Tail(p, 0f, 0f, 0f, 0f, 0f, 0f, 30f, 25f, 20f, 15f, 10f, 8f);
                    p[EYES] = 0.7f;
                    p[FLAT] = 0.92f;
                    break;

                case Shape.Perch:   // tucked, tail hanging over the edge
                    V3(p, SX, 0f, 0.1f, 0.085f);
                    V3(p, HX, 0f, 0.095f, -0.085f);
                    V3(p, DX, 0f, 0.08f, 0.06f);
                    p[DP] = 12f;
                    V3(p, PFL, -0.03f, 0.03f, 0.115f);
                    V3(p, PFR, 0.03f, 0.03f, 0.115f);
                    V3(p, PBL, -0.045f, 0.03f, -0.05f);
                    V3(p, PBR, 0.045f, 0.03f, -0.05f);
                    p[HUMP] = 0.005f;
                    p[HAUNCH] = 1.08f;
                    p[TP] = 0f;
                    p[TY] = 85f;
                    Tail(p, -10f, -35f, -40f, -15f, -5f, 5f, 5f, 0f, 0f, 0f, 0f, 0f);
                    break;

                case Shape.Curl:    // round-backed, tail to nose
                    V3(p, SX, 0.045f, 0.066f, 0.04f);
                    V3(p, HX, -0.045f, 0.068f, -0.035f);
                    V3(p, DX, -0.036f, 0.04f, 0.089f);
                    p[DP] = 15f;
                    p[DW] = -100f;
                    p[DR] = -25f;
                    V3(p, PFL, 0f, 0.025f, 0.09f);
                    V3(p, PFR, 0.03f, 0.025f, 0.085f);
                    V3(p, PBL, -0.06f, 0.03f, 0.02f);
                    V3(p, PBR, -0.04f, 0.03f, 0.03f);
                    p[HUMP] = 0f;
                    p[RX] = 0.03f;
                    p[RZ] = -0.035f;
                    p[RYAW] = 45f;
                    p[HAUNCH] = 1.05f;
                    p[TP] = -10f;
                    p[TY] = 95f;
                    Tail(p, 0f, 0f, 0f, 0f, 0f, 0f, 28f, 30f, 30f, 28f, 25f, 22f);
                    p[EARS] = 0.15f;
                    p[EYES] = 0f;
                    p[FLAT] = 0.78f;
                    break;

                case Shape.Sprawl:  // legs laid long, back flat
                    V3(p, SX, 0f, 0.085f, 0.1f);
                    V3(p, HX, 0f, 0.085f, -0.12f);
                    V3(p, DX, 0f, 0.03f, 0.085f);
                    p[DP] = 25f;
                    p[DR] = 10f;
                    V3(p, PFL, -0.035f, 0.012f, 0.23f);
                    V3(p, PFR, 0.03f, 0.012f, 0.25f);
                    V3(p, PBL, -0.06f, 0.012f, -0.16f);
                    V3(p, PBR, 0.065f, 0.012f, -0.12f);
                    p[HUMP] = 0f;
                    p[TP] = -5f;
                    p[TY] = 15f;
                    Tail(p, 0f, 0f, 0f, 0f, 0f, 0f, 10f, 10f, 10f, 5f, 0f, -5f);
                    p[EARS] = 0.1f;
                    p[EYES] = 0f;
                    p[FLAT] = 0.86f;
                    break;

                case Shape.Eat:     // head down to the bowl
                    V3(p, SX, 0f, 0.14f, 0.11f);
                    V3(p, HX, 0f, 0.165f, -0.11f);
                    V3(p, DX, 0f, 0f, 0.085f);
                    p[DP] = 50f;
                    V3(p, PFL, -0.035f, 0f, 0.13f);
                    V3(p, PFR, 0.035f, 0f, 0.13f);
                    V3(p, PBL, -0.045f, 0f, -0.1f);
                    V3(p, PBR, 0.045f, 0f, -0.1f);
                    p[TP] = -10f;
                    Tail(p, -10f, -10f, 0f, 0f, 5f, 10f, 10f, 10f, 15f, 15f, 10f, 5f);
                    p[EYES] = 0.8f;
                    break;

                case Shape.Bow:     // forelegs stretched out, rump up
                    V3(p, SX, 0f, 0.085f, 0.16f);
                    V3(p, HX, 0f, 0.215f, -0.1f);
                    V3(p, DX, 0f, 0.06f, 0.07f);
                    p[DP] = -15f;
                    V3(p, PFL, -0.035f, 0f, 0.29f);
                    V3(p, PFR, 0.035f, 0f, 0.27f);
                    p[TP] = 70f;
                    Tail(p, 10f, 10f, 5f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f);
                    p[EYES] = 0.4f;
                    p[EARS] = 0.2f;
                    break;

                case Shape.Reach:   // one hind leg stretched back
                    V3(p, SX, 0f, 0.2f, 0.13f);
                    V3(p, HX, 0f, 0.165f, -0.13f);
                    p[DP] = 0f;
                    V3(p, PBR, 0.045f, 0.03f, -0.27f);
                    p[TP] = 20f;
                    p[EYES] = 0.6f;
                    break;

                case Shape.Arch:    // fear: bushed, ears back, tail up
                    V3(p, SX, 0f, 0.225f, 0.1f);
                    V3(p, HX, 0f, 0.23f, -0.1f);
                    V3(p, DX, 0f, 0.03f, 0.08f);
                    p[DP] = 8f;
                    V3(p, PFL, -0.03f, 0f, 0.085f);
                    V3(p, PFR, 0.03f, 0f, 0.085f);
                    V3(p, PBL, -0.035f, 0f, -0.085f);
                    V3(p, PBR, 0.035f, 0f, -0.085f);
                    p[HUMP] = 0.06f;
                    p[HAUNCH] = 1.05f;
                    p[TP] = 85f;
                    Tail(p, 0f, 0f, -5f, -5f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f);
                    p[EARS] = 1f;
                    p[EYES] = 1.4f;
                    p[PUFF] = 1f;
                    break;

                case Shape.Crouch:  // body low, ears back, tail wrapped
                    V3(p, SX, 0f, 0.08f, 0.09f);
                    V3(p, HX, 0f, 0.09f, -0.09f);
                    V3(p, DX, 0f, 0.05f, 0.07f);
                    p[DP] = -5f;
                    V3(p, PFL, -0.03f, 0.02f, 0.13f);
                    V3(p, PFR, 0.03f, 0.02f, 0.13f);
                    V3(p, PBL, -0.045f, 0.03f, -0.05f);
                    V3(p, PBR, 0.045f, 0.03f, -0.05f);
                    p[HUMP] = 0f;
                    p[TP] = -15f;
                    p[TY] = 80f;
                    Tail(p, 0f, 0f, 0f, 0f, 0f, 0f, 35f, 30f, 25f, 20f, 15f, 10f);
                    p[EARS] = 0.75f;
                    p[EYES] = 1.3f;
                    p[PUFF] = 0.25f;
                    p[FLAT] = 0.9f;
                    break;

                case Shape.Run:
                    V3(p, SX, 0f, 0.17f, 0.125f);
                    V3(p, HX, 0f, 0.175f, -0.12f);
                    V3(p, DX, 0f, 0.055f, 0.09f);
                    p[DP] = 12f;
                    V3(p, PFL, -0.03f, 0f, 0.13f);
                    V3(p, PFR, 0.03f, 0f, 0.13f);
                    V3(p, PBL, -0.04f, 0f, -0.13f);
                    V3(p, PBR, 0.04f, 0f, -0.13f);
                    p[TP] = 8f;
                    Tail(p, -3f, -3f, 0f, 3f, 5f, 6f, 0f, 0f, 0f, 0f, 0f, 0f);
                    p[EARS] = 0.55f;
                    p[EYES] = 1.2f;
                    p[PUFF] = 0.15f;
                    break;

                case Shape.Air:     // stretched long in the leap
                    V3(p, SX, 0f, 0.2f, 0.13f);
                    V3(p, HX, 0f, 0.2f, -0.13f);
                    V3(p, DX, 0f, 0.06f, 0.08f);
                    p[DP] = 10f;
                    V3(p, PFL, -0.03f, 0.07f, 0.24f);
                    V3(p, PFR, 0.03f, 0.06f, 0.25f);
                    V3(p, PBL, -0.04f, 0.06f, -0.23f);
                    V3(p, PBR, 0.04f, 0.07f, -0.24f);
                    p[TP] = 10f;
                    Tail(p, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f);
                    p[EARS] = 0.3f;
                    break;

                case Shape.Ready:   // gathered before a jump
                    V3(p, SX, 0f, 0.12f, 0.1f);
                    V3(p, HX, 0f, 0.14f, -0.12f);
                    V3(p, DX, 0f, 0.06f, 0.08f);
                    p[DP] = -12f;
                    p[TP] = -5f;
                    Tail(p, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f);
                    break;

                case Shape.Scratch:     // forelimbs up the post
                    V3(p, SX, 0f, 0.34f, 0.1f);
                    V3(p, HX, 0f, 0.11f, -0.06f);
                    V3(p, DX, 0f, 0.07f, 0.04f);
                    p[DP] = -10f;
                    V3(p, PFL, -0.035f, 0.36f, 0.17f);
                    V3(p, PFR, 0.035f, 0.4f, 0.17f);
                    V3(p, PBL, -0.045f, 0f, -0.02f);
                    V3(p, PBR, 0.045f, 0f, -0.02f);
                    p[HAUNCH] = 1.1f;
                    p[TP] = 20f;
                    p[EARS] = 0.1f;
                    p[EYES] = 0.6f;
                    break;
            }

            // Mirroring runs last, so a case is written for one side only.
            if (side < 0) Mirror(p);
        }

        /// <summary>
        /// Writes x, y, z into three consecutive slots from i.
        /// </summary>
        private static void V3(float[] p, int i, float x, float y, float z) { p[i] = x; p[i + 1] = y; p[i + 2] = z; }

        /// <summary>
        /// Writes the six pitch steps from TCP and the six yaw steps from TCY.
        /// </summary>
        private static void Tail(float[] p, float p0, float p1, float p2, float p3, float p4, float p5,
                                 float y0, float y1, float y2, float y3, float y4, float y5)
        {
            p[TCP] = p0; p[TCP + 1] = p1; p[TCP + 2] = p2; p[TCP + 3] = p3; p[TCP + 4] = p4; p[TCP + 5] = p5;
            p[TCY] = y0; p[TCY + 1] = y1; p[TCY + 2] = y2; p[TCY + 3] = y3; p[TCY + 4] = y4; p[TCY + 5] = y5;
        }

        /// <summary>Lateral offsets and rolls are negated, and left and right legs swap places.</summary>
        private static void Mirror(float[] p)
        {
            // Lateral offsets of shoulder, haunch and head are negated.
            p[SX] = -p[SX]; p[HX] = -p[HX]; p[DX] = -p[DX];
            // Paw slots sit three apart from PFL, so i * 3 reaches the x of all four paws.
            for (int i = 0; i < 4; i++)
                p[PFL + i * 3] = -p[PFL + i * 3];
            // Sideways hump, head yaw and roll, ribs twist and tail yaw change sign; RZ and
            // pitches are fore-aft values and stay.
            p[RX] = -p[RX]; p[DW] = -p[DW]; p[DR] = -p[DR]; p[RYAW] = -p[RYAW]; p[TY] = -p[TY];
            for (int i = 0; i < 6; i++) p[TCY + i] = -p[TCY + i];
            // After negation the left and right triplets swap. For example, Curl's PFL (0, ...)
            // and PFR (0.03, ...) become PFL (-0.03, ...) and PFR (0, ...), while symmetric pairs
            // come out unchanged.
            for (int k = 0; k < 3; k++)
            {
                float t = p[PFL + k]; p[PFL + k] = p[PFR + k]; p[PFR + k] = t;
                t = p[PBL + k]; p[PBL + k] = p[PBR + k]; p[PBR + k] = t;
            }
        }

        /// <summary>
        /// Yaw in degrees from +Z towards +X, the angle Quaternion.Euler(0, yaw, 0) turns forward
        /// by: (1, 0, 0) gives 90.
        /// </summary>
        public static float YawOf(Vector3 d) { return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg; }
        /// <summary>
        /// Length of the horizontal part of v.
        /// </summary>
        public static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

        /// <summary>
        /// Acts without a case, Sit, Groom, Wander, Scratch and Litter, map to Sit here, even
        /// though Idle poses Scratch with its own shape.
        /// </summary>
        public static Shape ShapeOf(Act a)
        {
            switch (a)
            {
                case Act.Sprawl: return Shape.Sprawl;
                case Act.Sleep: return Shape.Curl;
                case Act.Perch: return Shape.Perch;
                case Act.Loaf: return Shape.Loaf;
                case Act.Eat: return Shape.Eat;
                default: return Shape.Sit;
            }
        }

        #endregion
        #region choosing what to do

        /// <summary>
        /// The order matters: Think sets shape and ease, Move may then override the shape during a
        /// leap, and Animate poses from both in the same frame.
        /// </summary>
        public void Step(float dt, float now)
        {
            Think(this, dt, now);
            Move(this, dt, now);
            Animate(this, dt, now);
        }

        /// <summary>
        /// Resets only the mode clock; sub, until and the path are left as they were.
        /// </summary>
        public static void Go(SwingCat k, Mode m)
        {
            k.mode = m;
            k.t = 0f;
        }

        /// <summary>
        /// Deep rests (Sleep, Sprawl) switch their first sub-phase after 15..60 s, others after
        /// 3..8 s. Both times use Time.time rather than the Step clock. The path is dropped and
        /// speed is zeroed at once.
        /// </summary>
        public static void Rest(SwingCat k, Act act, float forSecs)
        {
            k.mode = Mode.Rest;
            k.act = act;
            k.t = 0f;
            k.sub = 0;
            bool deep = act == Act.Sleep || act == Act.Sprawl;
            k.subUntil = Time.time + (deep ? UnityEngine.Random.Range(15f, 60f) : UnityEngine.Random.Range(3f, 8f));
            k.until = Time.time + forSecs;
            k.path.Clear();
            k.at = 0;
            k.speed = 0f;
        }

        /// <summary>
        /// False when there is no person.
        /// </summary>
        public static bool Near(SwingCat k, float m)
        {
            return k.host.Him(out var feet) && Vector3.Distance(feet, k.c) < m;
        }

        /// <summary>
        /// t advances first, so on the first frame in a mode t already equals dt.
        /// </summary>
        public static void Think(SwingCat k, float dt, float now)
        {
            k.t += dt;
            bool urgent = false;
            switch (k.mode)
            {
                case Mode.Rest:
                    Idle(k, now);
                    break;

                case Mode.Stretch:
                    // Bow for the first 1.15 s, then Reach until 1.95 s, then walking.
                    k.shape = k.t < 1.15f ? Shape.Bow : Shape.Reach;
                    k.ease = 0.3f;
                    if (k.t > 1.95f) Go(k, Mode.Walk);
                    break;

                case Mode.Startle:
                    // A negative t holds the startle back until t has counted up to zero.
                    if (k.t >= 0f)
                    {
                        urgent = true;
                        k.shape = Shape.Arch;
                        // She turns side-on to the threat, to whichever perpendicular needs less
                        // turning. For example, with front 0 and away 0 the two are 90 and -90;
                        // neither is nearer, so she takes -90.
                        float away = YawOf(k.c - k.threat);
                        float left = away + 90f;
                        float right = away - 90f;
                        k.heading = Mathf.Abs(Mathf.DeltaAngle(k.front, left)) < Mathf.Abs(Mathf.DeltaAngle(k.front, right)) ? left : right;
                        // The head looks back towards the threat, relative to the shoulders,
                        // limited to 100 degrees either way.
                        k.wantLookYaw = Mathf.Clamp(Mathf.DeltaAngle(k.front, away + 180f), -100f, 100f);
                        k.wantLookPitch = -10f;
                        if (!k.hopped && k.t > 0.07f)
                        {
                            k.hopped = true;
                            k.hopV = 1.55f;
                            // No hiss or yowl within a second of being hurt.
                            if (now - k.hurtAt > 1f)
                                k.host.Say(UnityEngine.Random.value < 0.65f ? "cat_hiss" : "cat_yowl", k.c, 0.5f, 2.5f, now, 0.3f);
                        }
                        // Bolt begins 0.45 s into the startle and keeps the path she already has.
                        if (k.t > 0.45f)
                        {
                            Go(k, Mode.Bolt);
                            k.host.Say("cat_scamper", k.c, 0.45f, 2f, now, 0.18f);
                        }
                    }
                    break;

                case Mode.Bolt:
                    urgent = true;
                    k.shape = Shape.Run;
                    k.pant = 1f;
                    // With a collar, a bell sounds every 0.8..1.3 s, heard only if the person is
                    // within 6 m.
                    if (k.collar && now > k.bellAt)
                    {
                        k.bellAt = now + UnityEngine.Random.Range(0.8f, 1.3f);
                        if (Near(k, 6f)) k.host.Say("cat_bell", k.c, 0.25f, 1.5f, now, 0f);
                    }
                    break;

                case Mode.Walk:
                    k.shape = Shape.Stand;
                    if (k.slink && now > k.slinkUntil) k.slink = false;
                    break;

                case Mode.Hide:
                    k.shape = Shape.Crouch;
                    LookAbout(k, now, 0.8f);
                    // her warning goes out once while she stays close
                    if (now > k.growlAt && k.t > 0.6f && Near(k, 2.2f))
                    {
                        // The next growl may come 5..9 s later.
                        k.growlAt = now + UnityEngine.Random.Range(5f, 9f);
                        k.host.Say("cat_growl", k.c, 0.45f, 2f, now, 0.8f);
                    }
                    // until is not reset on entering Hide here, so its length comes from whoever
                    // set it.
                    if (now > k.until) Go(k, Mode.Peek);
                    break;

                case Mode.Peek:
                    k.shape = Shape.Loaf;
                    LookAbout(k, now, 1.6f);
                    // After 1.8 s of peeking she slinks for 2.5..5 s on a route home; if the host
                    // finds none, she loafs with a 9999 s rest.
                    if (k.t > 1.8f)
                    {
                        k.slink = true;
                        k.slinkUntil = now + UnityEngine.Random.Range(2.5f, 5f);
                        k.hideAt = -1;
                        if (!k.host.PlanHome(k)) Rest(k, Act.Loaf, 9999f);
                        else Go(k, Mode.Walk);
                    }
                    break;
            }
            // Urgent modes ease in 0.075 s and deep rests in 0.38 s. Otherwise the ease left by
            // the last call, or Stretch's 0.3, is kept within 0.16..0.3.
            k.ease = urgent ? 0.075f
                   : k.mode == Mode.Rest && (k.act == Act.Sleep || k.act == Act.Sprawl) ? 0.38f
                   : Mathf.Clamp(k.ease, 0.16f, 0.3f);
        }

        /// <summary>
        /// Sets the shape and the alternating sub-phase for the current act, then reports to the
        /// host every frame she rests.
        /// </summary>
        private static void Idle(SwingCat k, float now)
        {
            switch (k.act)
            {
                case Act.Sleep:
                    k.shape = Shape.Curl;
                    if (now > k.subUntil)
                    {
                        // Sleep alternates sub 0, asleep for 40..90 s, with sub 1, a 2.5..4.5 s
                        // waking glance; setting nextLook to now makes the glance start at once.
                        k.sub = k.sub == 0 ? 1 : 0;
                        k.subUntil = now + (k.sub == 1 ? UnityEngine.Random.Range(2.5f, 4.5f) : UnityEngine.Random.Range(40f, 90f));
                        k.nextLook = now;
                    }
                    if (k.sub == 1) LookAbout(k, now, 1.2f);
                    break;

                case Act.Sprawl:
                    k.shape = Shape.Sprawl;
                    if (now > k.subUntil)
                    {
                        // Sprawl works the same way: 35..80 s down, then a 2..3.5 s glance.
                        k.sub = k.sub == 0 ? 1 : 0;
                        k.subUntil = now + (k.sub == 1 ? UnityEngine.Random.Range(2f, 3.5f) : UnityEngine.Random.Range(35f, 80f));
                    }
                    if (k.sub == 1) LookAbout(k, now, 1.2f);
                    break;

                case Act.Loaf:
                    k.shape = Shape.Loaf;
                    LookAbout(k, now, 3f);
                    break;

                case Act.Perch:
                    k.shape = Shape.Perch;
                    LookAbout(k, now, 2.2f);
                    break;

                case Act.Sit:
                    k.shape = Shape.Sit;
                    LookAbout(k, now, 2f);
                    if (now > k.subUntil)
                    {
                        // Sit alternates 8..20 s of looking about with 4..7 s of grooming.
                        k.sub = k.sub == 0 ? 1 : 0;
                        k.subUntil = now + (k.sub == 1 ? UnityEngine.Random.Range(4f, 7f) : UnityEngine.Random.Range(8f, 20f));
                    }
                    if (k.sub == 1) GroomBits(k, now);
                    break;

                case Act.Groom:
                    k.shape = Shape.Sit;
                    if (now > k.subUntil)
                    {
                        // Range(0, 2) on ints gives 0 or 1, so the step moves on by one or two,
                        // wrapping at 4: from 3 it goes to 0 or 1. Step 3 has no pose in Tweak and
                        // makes no sound.
                        k.sub = (k.sub + 1 + UnityEngine.Random.Range(0, 2)) % 4;
                        k.subUntil = now + UnityEngine.Random.Range(1.8f, 3.4f);
                    }
                    GroomBits(k, now);
                    break;

                case Act.Eat:
                    if (now > k.subUntil)
                    {
                        k.sub = k.sub == 0 ? 1 : 0;
                        // Eating (sub 0) lasts 8..14 s and a sit-and-groom break (sub 1) 4..7 s.
                        // The first switch comes at the time Rest set.
                        k.subUntil = now + (k.sub == 0 ? UnityEngine.Random.Range(8f, 14f) : UnityEngine.Random.Range(4f, 7f));
                    }
                    k.shape = k.sub == 0 ? Shape.Eat : Shape.Sit;
                    if (k.sub == 1)
                    {
                        GroomBits(k, now);
                        LookAbout(k, now, 1.5f);
                    }
                    else if (now > k.eatSaidAt && Near(k, 5f))
                    {
                        k.eatSaidAt = now + UnityEngine.Random.Range(5f, 9f);
                        k.host.Say("cat_eat", k.c, 0.3f, 1.5f, now, 0f);
                    }
                    break;

                case Act.Scratch:
                    k.shape = Shape.Scratch;
                    // The first frame plays the scratch sound and sets sub to 1; after 2.6 s it
                    // plays once more and sub becomes 2, after which no more sound plays.
                    if (k.sub == 0 || (k.sub == 1 && k.t > 2.6f))
                    {
                        k.sub++;
                        k.host.Say("cat_scratch_post", k.c, 0.35f, 1.8f, now, 0f);
                    }
                    break;

                case Act.Litter:
                    k.shape = Shape.Sit;
                    // One litter sound, 0.4 s in.
                    if (k.sub == 0 && k.t > 0.4f)
                    {
                        k.sub = 1;
                        k.host.Say("cat_litter", k.c, 0.3f, 1.5f, now, 0f);
                    }
                    break;
            }
            k.host.Idled(k, now);
        }

        /// <summary>
        /// Only the sound: the licking pose comes from Tweak and the motion from Animate. Step 3 of
        /// Groom stays silent.
        /// </summary>
        private static void GroomBits(SwingCat k, float now)
        {
            if (k.sub != 3 && now > k.groomSaidAt && Near(k, 4.5f))
            {
                k.groomSaidAt = now + UnityEngine.Random.Range(10f, 16f);
                k.host.Say("cat_groom", k.c, 0.25f, 1.2f, now, 0f);
            }
        }

        /// <summary>
        /// When the person is within lookNear and she is not hiding, she tracks the person's face
        /// every call. Otherwise she glances at a random angle, each held for 0.6..1.6 times
        /// `every` seconds.
        /// </summary>
        public static void LookAbout(SwingCat k, float now, float every)
        {
            if (k.host.Him(out var feet) && Vector3.Distance(feet, k.c) < k.lookNear && k.mode != Mode.Hide)
            {
                // The face point is 1.2..1.7 m above the person's feet, a fixed height per cat
                // from seedA.
                var face = feet + Vector3.up * (1.2f + 0.5f * Frac(k.seedA * 0.77f));
                var eye = k.head.position;
                k.wantLookYaw = Mathf.Clamp(Mathf.DeltaAngle(k.front, YawOf(face - eye)), -110f, 110f);
                // Upward angles are clamped to 50 degrees and downward to 30, then negated,
                // because a positive x Euler angle pitches the head down.
                k.wantLookPitch = -Mathf.Clamp(Mathf.Atan2(face.y - eye.y, Flat(face - eye)) * Mathf.Rad2Deg, -30f, 50f);
                return;
            }
            if (now < k.nextLook) return;
            k.nextLook = now + every * UnityEngine.Random.Range(0.6f, 1.6f);
            k.wantLookYaw = UnityEngine.Random.Range(-75f, 75f);
            k.wantLookPitch = UnityEngine.Random.Range(-15f, 12f);
        }

        #endregion
        #region moving

        /// <summary>
        /// Outside Walk and Bolt she only slows, at 6 m/s per second. Otherwise she walks or leaps
        /// to the current waypoint and advances `at` on reaching it.
        /// </summary>
        public static void Move(SwingCat k, float dt, float now)
        {
            if (k.mode != Mode.Walk && k.mode != Mode.Bolt)
            {
                k.speed = Mathf.MoveTowards(k.speed, 0f, 6f * dt);
                return;
            }
            // With no waypoint left, Arrived is called again every frame until the mode changes.
            if (k.at >= k.path.Count)
            {
                k.host.Arrived(k, now);
                return;
            }
            var leg = k.path[k.at];
            if (leg.jump)
            {
                Jump(k, leg, dt, now);
                return;
            }
            var to = leg.to - k.c;
            to.y = 0f;
            float dist = to.magnitude;
            // Heading is kept when less than 1 cm remains, so she does not spin on the spot.
            if (dist > 0.01f) k.heading = YawOf(to);
            float turn = Mathf.Abs(Mathf.DeltaAngle(k.front, k.heading));
            bool bolt = k.mode == Mode.Bolt;
            // For example, walking with walkK and pace of 1 and size 0.5 gives 0.5 * Lerp(0.8, 1,
            // 0.5) = 0.45 m/s.
            float wantSpeed = (bolt ? 3.3f * k.runK : (k.slink ? 0.32f : 0.5f) * k.walkK) * k.pace * Mathf.Lerp(0.8f, 1f, k.size);
            // She slows while turning: 15 degrees off keeps full speed, 60 gives 0.55 of it, and
            // from about 103 the 0.12 floor holds.
            wantSpeed *= Mathf.Clamp(1.15f - turn / 100f, 0.12f, 1f);
            // On the last leg she brakes towards the end: 0.1 m out at a walk allows at most 0.1 *
            // 2.5 + 0.06 = 0.31 m/s.
            if (k.at == k.path.Count - 1)
                wantSpeed = Mathf.Min(wantSpeed, dist * (bolt ? 5f : 2.5f) + 0.06f);
            // Bolting changes speed at 16 m/s per second, walking at 2.2.
            k.speed = Mathf.MoveTowards(k.speed, wantSpeed, (bolt ? 16f : 2.2f) * dt);
            float stepLen = k.speed * dt;
            // Middle waypoints count as reached within 12 cm walking or 25 cm bolting, the last
            // one within 1.5 cm.
            float close = k.at < k.path.Count - 1 ? (bolt ? 0.25f : 0.12f) : 0.015f;
            if (stepLen >= dist || dist < close)
            {
                // Only the last waypoint snaps her exactly onto it; middle ones leave her where
                // she is, so corners are cut.
                if (k.at >= k.path.Count - 1) k.c = leg.to;
                k.ledge = 99f;
                k.at++;
                if (k.at >= k.path.Count) k.host.Arrived(k, now);
            }
            else
            {
                float f = stepLen / dist;
                k.c += to / dist * stepLen;
                // Height moves by the same fraction as the step takes of the remaining distance,
                // so y reaches the target's height when the horizontal distance runs out.
                k.c.y += (leg.to.y - k.c.y) * f;
            }
            k.perched = false;
        }

        /// <summary>
        /// A leap runs over several frames: first turning, then a wind-up in Ready, then a
        /// parabolic flight. Landing adds a squash kick and moves `at` on.
        /// </summary>
        private static void Jump(SwingCat k, Leg leg, float dt, float now)
        {
            if (k.jumpT < 0f)
            {
                var flat = leg.to - k.c;
                flat.y = 0f;
                if (flat.sqrMagnitude > 0.0001f) k.heading = YawOf(flat);
                // If the leap is not quick and she is more than 35 degrees off, she waits crouched
                // with jumpT still negative, so the check repeats each frame while `front` swings
                // round.
                if (!leg.quick && Mathf.Abs(Mathf.DeltaAngle(k.front, k.heading)) > 35f)
                {
                    k.shape = Shape.Ready;
                    k.speed = 0f;
                    return;
                }
                k.jumpT = 0f;
                k.jumpFrom = k.c;
                // Quick leaps skip the 0.17 s wind-up.
                k.ready = leg.quick ? 0f : 0.17f;
                float rise = leg.to.y - k.c.y;
                float span = flat.magnitude;
                // For example, a 1 m span with a 0.5 m rise takes 0.26 + 0.12 + 0.06 = 0.44 s; any
                // leap stays within 0.28..0.6 s, and quick ones take 0.24 s.
                k.jumpDur = leg.quick ? 0.24f : Mathf.Clamp(0.26f + 0.12f * span + 0.12f * Mathf.Abs(rise), 0.28f, 0.6f);
                // Climbing 0.5 m gives an apex 0.315 m above the line; flat or downward leaps rise
                // 0.08 m, or 0.12 m when quick.
                k.jumpH = rise > 0.05f ? rise * 0.35f + 0.14f : leg.quick ? 0.12f : 0.08f;
            }
            k.jumpT += dt;
            k.speed = 0f;
            if (k.jumpT < k.ready)
            {
                k.shape = Shape.Ready;
                return;
            }
            float u = Mathf.Clamp01((k.jumpT - k.ready) / k.jumpDur);
            // The last 32% of the flight already uses the standing shape, so the legs reach down
            // before touchdown.
            k.shape = u > 0.68f ? Shape.Stand : Shape.Air;
            // Zero ledge lets the tail hang freely in flight.
            k.ledge = 0f;
            var from = k.jumpFrom;
            var to = leg.to;
            var p = Vector3.Lerp(from, to, u);
            // 4h·u·(1-u) is zero at both ends and h at u = 0.5, on top of the straight height
            // blend.
            p.y = Mathf.Lerp(from.y, to.y, u) + 4f * k.jumpH * u * (1f - u);
            // The derivative of the height with respect to u, over the horizontal run (at least
            // 0.05), gives the slope the body pitches to, clamped to ±50 degrees.
            float climb = to.y - from.y + 4f * k.jumpH * (1f - 2f * u);
            float run = Mathf.Max(0.05f, Flat(to - from));
            k.arcPitch = Mathf.Clamp(Mathf.Atan2(climb, run) * Mathf.Rad2Deg, -50f, 50f);
            k.c = p;
            k.perched = false;
            if (u < 1f) return;

            float drop = from.y - to.y;
            k.c = to;
            k.arcPitch = 0f;
            k.jumpT = -1f;
            // The landing kick grows with the drop: 1 m gives 3.5 + 2.5 = 6, the drop counts up to
            // 1.6 m, and upward landings give 3.5.
            k.squashV += 3.5f + Mathf.Clamp(drop, 0f, 1.6f) * 2.5f;
            k.ledge = leg.ledge > 0f ? leg.ledge : 99f;
            // The landing sound plays only for drops over 0.3 m or quick leaps.
            if (drop > 0.3f || leg.quick) k.host.Say("cat_land", to, 0.35f, 1.5f, now, 0.12f);
            k.at++;
            if (k.at >= k.path.Count) k.host.Arrived(k, now);
        }

        /// <summary>
        /// True when p lies within r of the line from a towards b. Points nearer than 0.4 m along
        /// from a are ignored, the line counts up to 0.3 m past b, and lines shorter than 0.3 m
        /// never match.
        /// </summary>
        public static bool OnLine(Vector3 p, Vector3 a, Vector3 b, float r)
        {
            var d = b - a;
            float len = d.magnitude;
            if (len < 0.3f) return false;
            var dir = d / len;
            float along = Vector3.Dot(p - a, dir);
            if (along < 0.4f || along > len + 0.3f) return false;
            return (a + dir * along - p).sqrMagnitude < r * r;
        }

        /// <summary>
        /// Returns the unit horizontal direction across the aim line, on the side where c already
        /// is. Cross(up, look) points to the right of the aim and is flipped when c lies to the
        /// left; a vertical aim falls back to world forward.
        /// </summary>
        public static Vector3 SideOff(Vector3 c, Vector3 eye, Vector3 aim)
        {
            var look = aim - eye;
            look.y = 0f;
            if (look.sqrMagnitude < 0.0001f) look = Vector3.forward;
            var side = Vector3.Cross(Vector3.up, look.normalized);
            var off = c - eye;
            off.y = 0f;
            if (Vector3.Dot(off, side) < 0f) side = -side;
            return side;
        }

        #endregion
        #region the moment-to-moment animation

        /// <summary>
        /// With dt zero, every eased value, spring and smoothed state is left alone and the bones
        /// are simply placed from the current state.
        /// </summary>
        public static void Animate(SwingCat k, float dt, float now)
        {
            if (!k._lifeSet)
            {
                k._lifeSet = true;
                // life falls in 0.87..1.13, lookK in 0.75..1.35, and kSpine below in 0.88..1.12;
                // breath and phase start at per-cat offsets.
                k.life = 0.87f + 0.26f * Frac(k.seedA * 0.3819f + k.seedB * 0.1377f);
                k.lookK = 0.75f + 0.6f * Frac(k.seedB * 0.7071f + 0.31f);
                k.breath = Frac(k.seedB * 0.917f) * Mathf.PI * 2f;
                k.phase = Frac(k.seedA * 0.5713f);
                k.paws.seed = Frac(k.seedA * 0.2311f + k.seedB * 0.618f);
                k.kSpine = 0.88f + 0.24f * Frac(k.seedA * 0.6491f + k.seedB * 0.2113f);
                k.backLine.k = k.kSpine;
                k.backLine.hz = 3f;
                k.backLine.zeta = 0.55f;
                k.backLine.stiffA = 0.7f;
                k.backLine.stiffB = 1f;
                k.neckLine.k = k.kSpine;
                k.neckLine.hz = 4f;
                k.neckLine.zeta = 0.6f;
                k.neckLine.stiffA = 1f;
                k.neckLine.stiffB = 1f;
            }
            // All pose offsets are in units of this scale; s = 1.15 for size 1.
            float s = k.size * K;
            // The targets are rebuilt from scratch every frame, so a Tweak change lasts only while
            // its condition holds.
            Pose(k.want, k.shape, k.side);
            Tweak(k, now);

            // Each channel of pose eases towards want with vel holding the SmoothDamp velocity.
            // Ears and eyes use fixed short times, puff rises in 0.05 s but settles in 0.7 s, the
            // tail runs 1.25 times ease, the head 0.7 times ease, and a paw target below the paw's
            // height caps the time at 0.06 s.
            if (dt > 0f)
            {
                for (int i = 0; i < N; i++)
                {
                    float smooth = k.ease;
                    if (i == EARS) smooth = 0.05f;
                    else if (i == EYES) smooth = 0.045f;
                    else if (i == PUFF) smooth = k.want[i] > k.pose[i] ? 0.05f : 0.7f;
                    else if (i >= TCP && i < EARS) smooth = k.ease * 1.25f;
                    else if ((i == PFL + 1 || i == PFR + 1 || i == PBL + 1 || i == PBR + 1) && k.want[i] < k.pose[i])
                        smooth = Mathf.Min(k.ease, 0.06f);      // a paw comes down slowly
                    else if (i >= DX && i <= DR) smooth = k.ease * 0.7f;
                    k.pose[i] = Mathf.SmoothDamp(k.pose[i], k.want[i], ref k.vel[i], smooth, float.PositiveInfinity, dt);
                }
            }
            // Motion is added onto the scratch copy, so the sway, bob and breath offsets never
            // accumulate in pose.
            Array.Copy(k.pose, _q, N);
            var p = _q;
            p[PUFF] += k.scruff;

            // --- gait weights and phase ---
            bool moving = k.speed > 0.03f;
            // Walk weight aims for 1 only while moving in the Stand shape, run weight only while
            // moving in Run.
            float walkTo = moving && k.shape == Shape.Stand ? 1f : 0f;
            float runTo = moving && k.shape == Shape.Run ? 1f : 0f;
            if (dt > 0f)
            {
                k.walkW = Mathf.SmoothDamp(k.walkW, walkTo, ref k.walkWV, 0.12f, float.PositiveInfinity, dt);
                k.runW = Mathf.SmoothDamp(k.runW, runTo, ref k.runWV, 0.07f, float.PositiveInfinity, dt);
            }
            float walk = Mathf.Clamp01(k.walkW);
            float run = Mathf.Clamp01(k.runW);
            float gait = Mathf.Max(walk, run);
            // Share of running in the blend, 0 when both weights are near zero.
            float runFrac = walk + run > 0.001f ? run / (walk + run) : 0f;
            // For example, a pure walk at s = 1.15 and stride 1 gives 0.44 * 1.15 = 0.506 m per
            // stride; a pure run gives 0.95 * 1.15.
            float strideLen = Mathf.Lerp(0.44f, 0.95f, runFrac) * s * k.stride;
            // Phase advances by distance over stride length, so one stride of ground is one whole
            // cycle.
            k.phase += k.speed * dt / Mathf.Max(0.05f, strideLen);
            float ph = k.phase - Mathf.Floor(k.phase);

            if (dt > 0f && k.host != null)
            {
                // beat counts half-strides. A walk may sound on every beat, a gallop only on even
                // beats, once per stride; either needs gait above 0.3, no leap running, and the
                // person within 3.5 m.
                int beat = Mathf.FloorToInt(k.phase * 2f);
                if (beat != k.padBeat)
                {
                    k.padBeat = beat;
                    bool gallop = runFrac > 0.5f;
                    if (gait > 0.3f && (!gallop || (beat & 1) == 0) && k.jumpT < 0f && Near(k, 3.5f))
                        k.host.Say("cat_step", k.c, (gallop ? 0.6f : 0.35f) * Mathf.Lerp(0.8f, 1.1f, Mathf.Clamp01(k.size)), 1f, now, 0f);
                }
            }

            // Fraction of the cycle a foot is planted: 0.62 walking, down to 0.38 running; lift
            // grows from 0.035 to 0.065 times s.
            float stance = Mathf.Lerp(0.62f, 0.38f, runFrac);
            float lift = Mathf.Lerp(0.035f, 0.065f, runFrac) * s;
            const float Tau = Mathf.PI * 2f;
            if (gait > 0.001f)
            {
                // Walking bobs twice per stride, front and rear half a cycle apart. Running bobs
                // once per stride, its rear half a cycle behind the front.
                float bobFront = walk * 0.008f * Mathf.Cos(2f * Tau * ph) + run * 0.022f * Mathf.Sin(Tau * ph + 0.6f);
                float bobRear = walk * 0.008f * Mathf.Cos(2f * Tau * ph + Mathf.PI) + run * 0.022f * Mathf.Sin(Tau * ph + Mathf.PI + 0.6f);
                p[SY] += bobFront;
                p[HY] += bobRear;
                p[SX] += walk * 0.005f * Mathf.Sin(Tau * ph);
                p[HX] -= walk * 0.005f * Mathf.Sin(Tau * ph);
                // The run stretches shoulders forward and haunch back on the same wave,
                // lengthening and gathering the body.
                float reach = run * 0.032f * Mathf.Sin(Tau * ph + Mathf.PI * 0.5f);
                p[SZ] += reach;
                p[HZ] -= reach;
                float cycle = Mathf.Cos(Tau * ph);
                // The run hump swings from -0.006 at phase 0 (stretched) to 0.024 at phase 0.5
                // (gathered), times the run weight.
                p[HUMP] += run * (0.012f * (1f - cycle) - 0.003f * (1f + cycle));
                // The head counters 60% of the shoulder bob, steadying it.
                p[DY] -= bobFront * 0.6f;
                p[TY] += walk * 7f * Mathf.Sin(Tau * ph);
                p[TP] += run * 6f * Mathf.Sin(Tau * ph);
            }

            // --- breath, hop and landing squash ---
            bool asleep = k.shape == Shape.Curl || k.shape == Shape.Sprawl;
            // With dt zero the pant does not decay.
            k.pant = Mathf.Max(0f, k.pant - dt * 0.12f);
            // Breaths per second: 0.33 asleep, 0.62 awake, times breathRate, plus 1.2 per unit of
            // pant; a full pant at breathRate 1 gives 1.82.
            float rate = (asleep ? 0.33f : 0.62f) * k.breathRate + k.pant * 1.2f;
            k.breath += dt * rate * Mathf.PI * 2f;
            float inhale = (asleep ? 0.045f : 0.02f + k.pant * 0.03f) * Mathf.Sin(k.breath);
            p[SY] += inhale * 0.01f;
            if (dt > 0f)
            {
                // Ballistic hop under 9.8 m/s². Startle's 1.55 m/s peaks about 0.12 m up, and
                // landing faster than 0.6 m/s kicks the squash spring.
                if (k.hop > 0f || k.hopV > 0f)
                {
                    k.hopV -= 9.8f * dt;
                    k.hop += k.hopV * dt;
                    if (k.hop <= 0f)
                    {
                        k.hop = 0f;
                        if (k.hopV < -0.6f) k.squashV += 2.8f;
                        k.hopV = 0f;
                    }
                }
                // A damped spring: stiffness 361 gives 19 rad/s, about 3 Hz, and damping 11.4 = 2
                // * 0.3 * 19, a damping ratio of 0.3, so a kick dies out in a few wobbles.
                k.squashV += (-361f * k.squash - 11.400001f * k.squashV) * dt;
                k.squash += k.squashV * dt;
                k.squash = Mathf.Clamp(k.squash, -0.6f, 0.9f);
            }
            float sq = k.squash;
            // Only the squashed side lowers the trunk: squash 0.5 drops shoulders and hips by
            // 0.025 pose units.
            p[SY] -= 0.05f * Mathf.Max(0f, sq);
            p[HY] -= 0.05f * Mathf.Max(0f, sq);

            // --- tail sway and flick ---
            float tailRate = k.tailRate * (k.mode == Mode.Hide ? 2.1f : asleep ? 0.45f : 1f);
            // Sway amplitude in degrees: 3 asleep, otherwise 16 hiding, 14 perched and 9
            // elsewhere, times the cat's swish.
            float swish = asleep ? 3f : (k.mode == Mode.Hide ? 16f : k.shape == Shape.Perch ? 14f : 9f) * k.swish;
            float tailLift = asleep ? 1.5f : 6f;
            for (int i = 0; i < 6; i++)
            {
                // A wave runs down the tail, each link 0.75 rad behind the one before and swinging
                // wider, from 0.35 to 1.0 times the sway.
                p[TCY + i] += swish * (0.35f + 0.13f * i) * Mathf.Sin(now * 1.7f * tailRate + k.seedA - i * 0.75f);
                p[TCP + i] += tailLift * (0.4f + 0.1f * i) * Mathf.Sin(now * 1.1f * tailRate + k.seedB - i * 0.9f);
            }
            // Tail-tip flicks come every 5..14 s asleep or 2.5..8 s awake, to a random side.
            if (now > k.flickAt)
            {
                k.flickAt = now + UnityEngine.Random.Range(asleep ? 5f : 2.5f, asleep ? 14f : 8f);
                k.flickT = now;
                k.flickDir = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            }
            float sinceFlick = now - k.flickT;
            if (sinceFlick < 0.35f)
            {
                // A half-sine over 0.35 s on the last two links, peaking at 34 degrees awake or 18
                // asleep at the tip.
                float flick = Mathf.Sin(sinceFlick / 0.35f * Mathf.PI) * (asleep ? 18f : 34f) * k.flickDir;
                p[TCY + 4] += flick * 0.6f;
                p[TCY + 5] += flick;
            }

            // --- resting motions: licking, chewing, scratching, digging ---
            if (k.mode == Mode.Rest)
            {
                // The head bobs in a lick during grooming steps 0 and 2, and while sitting or
                // eating in sub 1.
                if (k.act == Act.Groom || (k.act == Act.Sit && k.sub == 1) || (k.act == Act.Eat && k.sub == 1))
                {
                    if (k.sub == 0 || k.sub == 2 || k.act != Act.Groom)
                        p[DP] += 7f * Mathf.Sin(now * 21f * k.life + k.seedA);
                }
                // Groom step 1 circles the raised right forepaw.
                if (k.act == Act.Groom && k.sub == 1)
                {
                    float a = now * 9f * k.life + k.seedB;
                    p[PFR] += 0.015f * Mathf.Cos(a);
                    p[PFR + 1] += 0.02f * Mathf.Sin(a);
                }
                // Chewing nods the head while eating.
                if (k.act == Act.Eat && k.sub == 0)
                {
                    float chew = Mathf.Sin(now * 13f * k.life + k.seedB);
                    p[DP] += 5f * chew;
                    p[DY] += 0.004f * chew;
                }
                // The forepaws claw up and down in turn, the shoulders rising a little on each
                // stroke.
                if (k.act == Act.Scratch)
                {
                    float claw = Mathf.Sin(now * 10f * k.life + k.seedA);
                    p[PFL + 1] += 0.05f * claw;
                    p[PFR + 1] -= 0.05f * claw;
                    p[SY] += 0.01f * Mathf.Abs(claw);
                }
                // Digging runs for the first 4 s of Litter with the head pitched 25 degrees down.
                if (k.act == Act.Litter && k.t < 4f)
                {
                    float dig = Mathf.Sin(now * 11f * k.life + k.seedB);
                    p[PFL + 2] += 0.04f * dig;
                    p[PFL + 1] += 0.02f * Mathf.Max(0f, dig);
                    p[PFR + 2] -= 0.04f * dig;
                    p[PFR + 1] += 0.02f * Mathf.Max(0f, -dig);
                    p[DP] += 25f;
                }
            }

            // --- ears and eyes ---
            if (now > k.earNextL)
            {
                // Each ear picks a new swivel every 1.2..5.5 s, within a narrow range asleep. It
                // twitches every time asleep and a quarter of the time awake.
                k.earNextL = now + UnityEngine.Random.Range(1.2f, 5.5f);
                k.earWantL = asleep ? UnityEngine.Random.Range(-5f, 15f) : UnityEngine.Random.Range(-25f, 50f);
                if (asleep || UnityEngine.Random.value < 0.25f) k.earFlickL = now;
            }
            if (now > k.earNextR)
            {
                k.earNextR = now + UnityEngine.Random.Range(1.2f, 5.5f);
                k.earWantR = asleep ? UnityEngine.Random.Range(-5f, 15f) : UnityEngine.Random.Range(-25f, 50f);
                if (asleep || UnityEngine.Random.value < 0.25f) k.earFlickR = now;
            }
            if (dt > 0f)
            {
                k.earL0 = Mathf.SmoothDamp(k.earL0, k.earWantL, ref k.earLV, 0.06f, float.PositiveInfinity, dt);
                k.earR0 = Mathf.SmoothDamp(k.earR0, k.earWantR, ref k.earRV, 0.06f, float.PositiveInfinity, dt);
            }
            // A twitch is a half-sine of 30 degrees over 0.18 s.
            float twitchL = now - k.earFlickL < 0.18f ? Mathf.Sin((now - k.earFlickL) / 0.18f * Mathf.PI) * 30f : 0f;
            float twitchR = now - k.earFlickR < 0.18f ? Mathf.Sin((now - k.earFlickR) / 0.18f * Mathf.PI) * 30f : 0f;
            // Blinks come every 2.2..6 s. A quarter of them are slow, lasting 0.9 s and closing
            // only to 15% open; fast ones close fully at 0.08 s.
            if (now > k.blinkAt)
            {
                k.blinkAt = now + UnityEngine.Random.Range(2.2f, 6f);
                k.blinkT = now;
                k.slowBlink = UnityEngine.Random.value < 0.25f ? 1f : 0f;
            }
            float sinceBlink = now - k.blinkT;
            float blinkLen = k.slowBlink > 0f ? 0.9f : 0.16f;
            if (sinceBlink < blinkLen)
                p[EYES] *= 1f - Mathf.Sin(sinceBlink / blinkLen * Mathf.PI) * (k.slowBlink > 0f ? 0.85f : 1f);

            // --- facing and gaze ---
            bool urgent = run > 0.5f || k.mode == Mode.Startle;
            if (dt > 0f)
            {
                if (k.mode == Mode.Walk || k.mode == Mode.Bolt)
                {
                    // While walking, the head leads the turn by 90% of what remains, up to 70
                    // degrees.
                    k.wantLookYaw = Mathf.Clamp(Mathf.DeltaAngle(k.front, k.heading) * 0.9f, -70f, 70f);
                    k.wantLookPitch = urgent ? 6f : 0f;
                }
                k.lookYaw = Mathf.SmoothDamp(k.lookYaw, k.wantLookYaw, ref k.lookYawV, (urgent ? 0.05f : 0.09f) * k.lookK, float.PositiveInfinity, dt);
                k.lookPitch = Mathf.SmoothDamp(k.lookPitch, k.wantLookPitch, ref k.lookPitchV, 0.1f * k.lookK, float.PositiveInfinity, dt);
                // front chases heading and rear chases front, capped at 420 and 500 degrees per
                // second, or 900 and 1100 when urgent, which gives the visible front-then-back
                // turn.
                k.front = Mathf.SmoothDampAngle(k.front, k.heading, ref k.frontV, urgent ? 0.07f : 0.17f, urgent ? 900f : 420f, dt);
                k.rear = Mathf.SmoothDampAngle(k.rear, k.front, ref k.rearV, urgent ? 0.06f : 0.14f, urgent ? 1100f : 500f, dt);
            }
            // Set after the easing, so deep sleep brings the head back to rest from the next frame
            // on.
            if (asleep && k.sub == 0)
            {
                k.wantLookYaw = 0f;
                k.wantLookPitch = 0f;
            }

            // --- the trunk ---
            var centre = k.c + Vector3.up * k.hop;
            // arcPitch is negated so a climbing leap lifts the nose.
            var qFront = Quaternion.Euler(-k.arcPitch, k.front, 0f);
            var qRear = Quaternion.Euler(-k.arcPitch, k.rear, 0f);
            // Shoulder and haunch offsets are turned by their own half's facing, so the two ends
            // can point different ways mid-turn.
            var shoulder = centre + qFront * new Vector3(p[SX], p[SY], p[SZ]) * s;
            var haunch = centre + qRear * new Vector3(p[HX], p[HY], p[HZ]) * s;
            var span = shoulder - haunch;
            float len = span.magnitude;
            var along = len > 0.0001f ? span / len : qFront * Vector3.forward;
            // Halfway between rear and front along the shorter arc: rear 350 and front 10 give 0,
            // not 180.
            float midYaw = k.rear + Mathf.DeltaAngle(k.rear, k.front) * 0.5f;
            var hump = (shoulder + haunch) * 0.5f + Quaternion.Euler(0f, midYaw, 0f) * new Vector3(p[RX], p[HUMP], p[RZ]) * s;
            // Puff thickens the trunk by up to 14%; squash widens and lowers it, and FLAT is
            // clamped to 0.6..1.1 before scaling height.
            float fur = 1f + 0.14f * Mathf.Clamp01(p[PUFF]);
            float wide = 1f + 0.12f * sq;
            float tall = (1f - 0.22f * sq) * Mathf.Clamp(p[FLAT], 0.6f, 1.1f);
            var up = Vector3.up;
            var spineRot = Quaternion.LookRotation(along, up);
            float lean = Mathf.Clamp(k.lookYaw * 0.12f, -10f, 10f);
            float gc = Mathf.Cos(Tau * ph);
            // The running rock pitches the hips and shoulders in opposite directions, between -4
            // and 10 degrees over a stride.
            float rock = run * (5f * (1f - gc) - 2f * (1f + gc));
            // Each girdle is twisted about world up by its offset from the middle yaw (hips take
            // -0.3 times the lean, shoulders the full lean), then aligned with the spine and
            // rocked.
            var qHips = Quaternion.AngleAxis(Mathf.DeltaAngle(midYaw, k.rear) - 0.3f * lean, up) * spineRot * Quaternion.Euler(-rock, 0f, 0f);
            var qShoulders = Quaternion.AngleAxis(Mathf.DeltaAngle(midYaw, k.front) + lean, up) * spineRot * Quaternion.Euler(rock, 0f, 0f);
            var qMid = Quaternion.Slerp(qHips, qShoulders, 0.5f);
            var humpOff = hump - (shoulder + haunch) * 0.5f;
            // Resting shapes round the back: Sit fully, Loaf and Perch at 0.6, Eat at 0.4. The
            // eased weight adds up to 0.014 * s of bow.
            float round = k.shape == Shape.Sit ? 1f
                        : k.shape == Shape.Loaf || k.shape == Shape.Perch ? 0.6f
                        : k.shape == Shape.Eat ? 0.4f : 0f;
            if (dt > 0f)
                k.roundW = Mathf.SmoothDamp(k.roundW, round, ref k.roundWV, k.ease, float.PositiveInfinity, dt);
            else
            {
                k.roundW = round;
                k.roundWV = 0f;
            }
            // Bow amounts are the hump's offset measured in the mid frame's up and right axes;
            // walking adds a small sideways sway.
            float bowUp = Vector3.Dot(humpOff, qMid * Vector3.up) + 0.014f * s * k.roundW;
            float bowSide = Vector3.Dot(humpOff, qMid * Vector3.right) + walk * 0.004f * s * Mathf.Cos(Tau * ph);
            var spine = k.backLine;
            // The back line gets the bend and a breathing swell, is solved between the haunch and
            // shoulder frames, and its pos and rot arrays are read right after.
            spine.Bow(bowUp, bowSide).Breathe(inhale * 0.06f * s).Solve(haunch, qHips, shoulder, qShoulders, dt);
            // Trunk length for scaling is capped at 0.26 * s, so a long stretch does not stretch
            // the rib bones past that.
            float trunk = Mathf.Min(len, 0.26f * s);

            // Ribs take the middle back point, twisted by RYAW (45 degrees in Curl).
            k.ribs.SetPositionAndRotation(spine.pos[2], Quaternion.Euler(0f, p[RYAW], 0f) * spine.rot[2]);
            k.ribs.localScale = new Vector3(0.158f * s * fur * (1f + inhale) * wide, 0.156f * s * fur * (1f + inhale * 0.7f) * tall, 0.75f * trunk + 0.07f * s);
            if (k.back1 != null)
            {
                k.back1.SetPositionAndRotation(spine.pos[1], spine.rot[1]);
                k.back1.localScale = new Vector3(0.152f * s * fur * wide, 0.153f * s * fur * tall, 0.7f * trunk + 0.06f * s);
            }
            if (k.back2 != null)
            {
                k.back2.SetPositionAndRotation(spine.pos[3], spine.rot[3]);
                k.back2.localScale = new Vector3(0.15f * s * fur * (1f + inhale * 0.6f) * wide, 0.157f * s * fur * (1f + inhale * 0.4f) * tall, 0.7f * trunk + 0.06f * s);
            }
            // Chest and hips each face halfway between the spine line and their own half's facing.
            k.chest.SetPositionAndRotation(shoulder, Quaternion.LookRotation(Vector3.Slerp(along, qFront * Vector3.forward, 0.5f), up));
            k.chest.localScale = new Vector3(0.142f * wide, 0.158f * tall, 0.145f) * (s * fur);
            k.hips.SetPositionAndRotation(haunch, Quaternion.LookRotation(Vector3.Slerp(along, qRear * Vector3.forward, 0.5f), up));
            k.hips.localScale = new Vector3(0.145f * wide, 0.15f * tall, 0.16f) * (s * fur * p[HAUNCH]);

            // --- head and neck ---
            float headYaw = k.lookYaw + p[DW];
            // The head position swings by only 40% of the head yaw, while its rotation takes the
            // full yaw, so a turned head stays near the shoulders.
            var headAt = shoulder + Quaternion.Euler(-k.arcPitch, k.front + 0.4f * headYaw, 0f) * new Vector3(p[DX], p[DY], p[DZ]) * s;
            k.head.SetPositionAndRotation(headAt, Quaternion.Euler(0f, k.front + headYaw, 0f) * Quaternion.Euler(p[DP] + k.lookPitch - k.arcPitch, 0f, p[DR]));
            k.head.localScale = Vector3.one * s;
            // The neck line runs from the chest's frame to the head's frame with no extra bow.
            k.neckLine.Bow(0f, 0f).Solve(shoulder, k.chest.rotation, headAt, k.head.rotation, dt);
            if (k.neck != null)
            {
                k.neck.SetPositionAndRotation(k.neckLine.pos[1], k.neckLine.rot[1]);
                // Neck length follows the shoulder-to-head distance, kept within 0.05..0.12 times
                // s.
                k.neck.localScale = new Vector3(0.072f * s * fur * wide, 0.078f * s * fur * tall,
                                                Mathf.Clamp((headAt - shoulder).magnitude * 0.95f, 0.05f * s, 0.12f * s));
            }
            float earsFlat = Mathf.Clamp01(p[EARS]);
            Ear(k.earL, -1f, earsFlat, k.earL0 + twitchL, k.earScaleL);
            Ear(k.earR, 1f, earsFlat, k.earR0 + twitchR, k.earScaleR);
            // Eyes never scale below 0.06 open.
            float eyesOpen = Mathf.Max(0.06f, p[EYES]);
            Eye(k.eyeL, -1f, eyesOpen);
            Eye(k.eyeR, 1f, eyesOpen);

            // --- paws ---
            var paws = k.paws;
            // Airborne once a leap is past its wind-up, or while the hop is above 4 mm; airborne
            // paws get zero ground weight and zero speed.
            bool airborne = (k.jumpT >= 0f && k.jumpT >= k.ready) || k.hop > 0.004f;
            var aheadFront = qFront * Vector3.forward;
            var aheadRear = qRear * Vector3.forward;
            aheadFront.y = 0f;
            aheadRear.y = 0f;
            aheadFront = aheadFront.sqrMagnitude > 1e-6f ? aheadFront.normalized : Vector3.forward;
            aheadRear = aheadRear.sqrMagnitude > 1e-6f ? aheadRear.normalized : aheadFront;
            for (int i = 0; i < 4; i++)
            {
                // Legs 0..3 map to the four paw slots; front legs use the shoulder frame, back
                // legs the hip frame.
                int slot = i == 0 ? PFL : i == 1 ? PFR : i == 2 ? PBL : PBR;
                var q = i < 2 ? qFront : qRear;
                // home is the rest spot on the ground at c's height, free the pose-driven paw
                // point, and ground the weight of being planted: 1 below 6 mm paw height, 0 above
                // 2 cm, smoothstepped between.
                var home = k.c + q * new Vector3(p[slot], 0f, p[slot + 2]) * s;
                home.y = k.c.y;
                paws.home[i] = home;
                paws.free[i] = centre + q * new Vector3(p[slot], p[slot + 1], p[slot + 2]) * s;
                paws.ground[i] = airborne ? 0f : 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.006f, 0.02f, p[slot + 1]));
                paws.ahead[i] = i < 2 ? aheadFront : aheadRear;
            }
            // Per-leg phase offsets, blended from walking (0, 0.5, 0.54, 0.04) to running (0,
            // 0.12, 0.62, 0.52).
            paws.offs[0] = 0f;
            paws.offs[1] = Mathf.Lerp(0.5f, 0.12f, runFrac);
            paws.offs[2] = Mathf.Lerp(0.54f, 0.62f, runFrac);
            paws.offs[3] = Mathf.Lerp(0.04f, 0.52f, runFrac);
            var groundVel = Vector3.zero;
            // Ground velocity from the change in c, horizontal only and capped at 6 m/s; it reads
            // zero when no previous position is stored.
            if (k._cSet && dt > 0f)
            {
                groundVel = (k.c - k._cWas) / dt;
                groundVel.y = 0f;
                if (groundVel.sqrMagnitude > 36f) groundVel = groundVel.normalized * 6f;
            }
            k._cWas = k.c;
            k._cSet = true;
            // length is the planted part of a stride: a walk with stance 0.62 and stride 0.506
            // gives 0.314.
            var step = new SwingPaws.Stride
            {
                stance = stance,
                length = stance * strideLen,
                speed = airborne ? 0f : k.speed,
                vel = airborne ? Vector3.zero : groundVel,
                lift = lift,
                gait = gait,
                settle = 0.03f * s,
                settleTime = 0.15f,
                minSwing = 0.06f,
                maxSwing = 0.32f
            };
            paws.Step(dt, ref k.phase, in step);

            // Each leg is a single stretched bone from a hip point to its paw. scale.y is half the
            // length plus 0.3 times the thickness, which ReadBody reverses; a zero-length leg is
            // shrunk to nothing.
            for (int i = 0; i < 4; i++)
            {
                bool fore = i < 2;
                float sideSign = i % 2 == 0 ? -1f : 1f;
                var q = fore ? qFront : qRear;
                var hip = (fore ? shoulder : haunch)
                        + q * (fore ? new Vector3(sideSign * 0.035f, -0.035f, 0.012f) : new Vector3(sideSign * 0.042f, -0.03f, -0.005f)) * s;
                var foot = k.paws.at[i];
                var bone = hip - foot;
                float boneLen = bone.magnitude;
                float thick = (fore ? 0.04f : 0.046f) * s;
                var leg = k.legs[i];
                if (boneLen < 0.0001f)
                    leg.localScale = Vector3.one * 0.0001f;
                else
                {
                    leg.SetPositionAndRotation((hip + foot) * 0.5f, Quaternion.FromToRotation(up, bone / boneLen));
                    leg.localScale = new Vector3(thick, boneLen * 0.5f + thick * 0.3f, thick);
                }
            }

            // --- tail: each link trails the one before ---
            var tailRoot = haunch + qRear * new Vector3(0f, 0.03f, -0.075f) * (s * p[HAUNCH]);
            // The tail base points backwards from the hips, turned by TY and pitched by TP less
            // the leap pitch.
            float baseYaw = k.rear + 180f + p[TY];
            float basePitch = p[TP] - k.arcPitch;
            // On the first frame the links take their targets directly, each the sum of all
            // offsets up to it, pitches kept within ±88 degrees.
            if (!k.tailSet)
            {
                k.tailSet = true;
                float yaw = baseYaw;
                float pitch = basePitch;
                for (int i = 0; i < 6; i++)
                {
                    yaw += p[TCY + i];
                    pitch += p[TCP + i];
                    k.tYaw[i] = yaw;
                    k.tPitch[i] = Mathf.Clamp(pitch, -88f, 88f);
                }
            }
            k.tp[0] = tailRoot;
            float link = 0.05f * s;
            // Each link eases towards its parent's angle plus its own offset, with lag growing
            // from 0.022 s at the root to 0.132 s at the tip, so motion travels down the tail.
            for (int i = 0; i < 6; i++)
            {
                float parentYaw = i == 0 ? baseYaw : k.tYaw[i - 1];
                float parentPitch = i == 0 ? basePitch : k.tPitch[i - 1];
                if (dt > 0f)
                {
                    float lag = 0.022f + 0.022f * i;
                    k.tYaw[i] = Mathf.SmoothDampAngle(k.tYaw[i], parentYaw + p[TCY + i], ref k.tYawV[i], lag, float.PositiveInfinity, dt);
                    k.tPitch[i] = Mathf.Clamp(Mathf.SmoothDampAngle(k.tPitch[i], parentPitch + p[TCP + i], ref k.tPitchV[i], lag, float.PositiveInfinity, dt), -88f, 88f);
                }
                float cosPitch = Mathf.Cos(k.tPitch[i] * Mathf.Deg2Rad);
                float yawRad = k.tYaw[i] * Mathf.Deg2Rad;
                // Unit direction from yaw and pitch; positive pitch points up.
                var dir = new Vector3(Mathf.Sin(yawRad) * cosPitch, Mathf.Sin(k.tPitch[i] * Mathf.Deg2Rad), Mathf.Cos(yawRad) * cosPitch);
                var end = k.tp[i] + dir * link;
                float thick = (0.036f - 0.0022f * i) * s * (1f + 0.95f * Mathf.Clamp01(p[PUFF]));
                float floor = k.c.y + thick * 0.5f;
                // Within `ledge` metres of c horizontally, a link end is held above the floor by
                // half its thickness; farther out, over an edge, it may hang below.
                if (end.y < floor && Flat(end - k.c) < k.ledge) end.y = floor;
                k.tp[i + 1] = end;
                var seg = end - k.tp[i];
                float segLen = seg.magnitude;
                var bone = k.tail[i];
                if (segLen >= 1e-5f)
                {
                    // The link's local Y is turned along the segment; its scale is what TailEnd
                    // inverts.
                    bone.SetPositionAndRotation((k.tp[i] + end) * 0.5f, Quaternion.LookRotation(seg / segLen, up) * Quaternion.Euler(90f, 0f, 0f));
                    bone.localScale = new Vector3(thick, segLen * 0.62f + thick * 0.2f, thick);
                }
            }

            // --- skinned rig and collar ---
            if (k.skin != null)
            {
                // The skinned rig gets the already-solved points; the collar is then hung from rig
                // neck bones 42, 5 and 4 rather than from the neck line.
                PoseSkin(k, dt, s, centre, haunch, shoulder, qHips, qShoulders, headYaw, p[DP] + k.lookPitch - k.arcPitch, p[DR],
                         inhale, wide, tall, fur, earsFlat, twitchL, twitchR, eyesOpen, Mathf.Clamp01(p[PUFF]));
                if (k.collarT != null)
                {
                    var bones = k.skin.bones;
                    var neckMid = bones[42].position;
                    var neckTop = bones[5].position;
                    var neckDir = neckTop - bones[4].position;
                    var q = neckDir.sqrMagnitude > 1e-8f ? Quaternion.FromToRotation(up, neckDir.normalized) : Quaternion.identity;
                    var collarAt = Vector3.Lerp(neckMid, neckTop, 0.35f) + q * new Vector3(0f, 0f, -0.004f) * s;
                    k.collarT.SetPositionAndRotation(collarAt, q);
                    k.collarT.localScale = new Vector3(0.112f, 0.008f, 0.112f) * s;
                    k.bell.position = collarAt + Quaternion.Euler(0f, k.front + headYaw * 0.4f, 0f) * new Vector3(0f, -0.04f, 0.04f) * s;
                    k.bell.localScale = Vector3.one * 0.019f * s;
                }
                // Returning here skips the simple-rig collar placement below.
                return;
            }
            if (k.collarT != null)
            {
                // The collar sits 42% along the neck line and is tilted to the shoulder-to-head
                // direction.
                var collarAt = k.neckLine.Point(0.42f);
                var neckDir = headAt - shoulder;
                var q = neckDir.sqrMagnitude > 1e-6f ? Quaternion.FromToRotation(up, neckDir.normalized) : Quaternion.identity;
                k.collarT.SetPositionAndRotation(collarAt, q);
                k.collarT.localScale = new Vector3(0.088f, 0.007f, 0.088f) * s;
                k.bell.position = collarAt + q * new Vector3(0f, -0.004f, 0f) * s
                                + Quaternion.Euler(0f, k.front + headYaw * 0.4f, 0f) * new Vector3(0f, -0.035f, 0.032f) * s;
                k.bell.localScale = Vector3.one * 0.019f * s;
            }
        }

        /// <summary>
        /// Offset from the skull bone to the head point, in rig units; multiplied by s it is
        /// subtracted from the head's position to find the skull.
        /// </summary>
        private static Vector3 SkullOf(SwingBigCatBody b)
        {
            return new Vector3(0f, 0.036f, 0.105f) * (b.Anatomy.head * b.Unit);
        }

        /// <summary>
        /// Drives the skinned rig from the points Animate computed: root, seven spine bones sampled
        /// from the back line, skull, jaw, ears and lids, a Hermite neck, four legs solved from the
        /// paw points, and eight tail bones along the tail chain. FurNow is called last.
        /// </summary>
        private static void PoseSkin(SwingCat k, float dt, float s, Vector3 C, Vector3 H, Vector3 S, Quaternion qHp, Quaternion qSh,
                                     float yaw, float pitch, float roll, float br, float sx, float sy, float fur, float ears,
                                     float twL, float twR, float eo, float puff)
        {
            var rig = k.skin;
            var up = Vector3.up;
            var spine = k.backLine;
            // Root bone 0 sits 0.2 * s above the hop-lifted centre, turned to the front facing.
            rig.Put(0, C + up * (0.2f * s), Quaternion.Euler(0f, k.front, 0f), One);
            // Spine bones take 70% of the puff swell.
            float furK = Mathf.Lerp(1f, fur, 0.7f);

            // spine
            for (int i = 0; i < 7; i++)
            {
                // Seven bones are spread evenly over the back line's parameter. Between gives the
                // segment and the fraction inside it, and the last segment's next point is clamped
                // to the end.
                SwingSpine.Between(i / 6f, spine.at, out int seg, out float u);
                int next = Mathf.Min(spine.n - 1, seg + 1);
                var scale = new Vector3(sx * furK, sy * furK, 1f);
                if (i >= 4)
                {
                    // Bones 4..6 swell with breath by one, two and three thirds of the inhale.
                    float swell = br * (i - 3) / 3f;
                    scale.x *= 1f + swell;
                    scale.y *= 1f + swell * 0.7f;
                }
                rig.Put(SwingBigCatRig.SpineBones[i], Vector3.LerpUnclamped(spine.pos[seg], spine.pos[next], u),
                        Quaternion.Slerp(spine.rot[seg], spine.rot[next], u), scale);
            }

            // head, jaw, ears, eyes
            var headRot = k.head.rotation;
            // The skull position is backed out with the head yaw clamped to ±40 degrees, while its
            // rotation takes the head's full rotation.
            var skullRot = Quaternion.Euler(0f, k.front + Mathf.Clamp(yaw, -40f, 40f), 0f) * Quaternion.Euler(pitch, 0f, roll);
            var skull = k.head.position - skullRot * (SkullOf(rig) * s);
            var skullBind = rig.BindOf(6);
            rig.Put(6, skull, headRot, One);
            // The jaw opens 28 degrees in the first 0.8 s of a startle and eases shut in 0.06 s.
            float jawTo = k.mode == Mode.Startle && k.t < 0.8f ? 1f : 0f;
            if (dt > 0f) k.jaw = Mathf.SmoothDamp(k.jaw, jawTo, ref k.jawV, 0.06f, float.PositiveInfinity, dt);
            // Jaw, ears and eyes keep their bind-pose offsets from the skull, turned with the
            // head.
            rig.Put(7, skull + headRot * ((rig.BindOf(7) - skullBind) * s), headRot * Quaternion.Euler(28f * k.jaw, 0f, 0f), One);
            for (int e = 0; e < 2; e++)
            {
                int bone = e == 0 ? 8 : 9;
                float side = e == 0 ? -1f : 1f;
                float swivel = e == 0 ? k.earL0 + twL : k.earR0 + twR;
                // Flat ears fold back by up to 55 degrees and out by 28, and their swivel drops by
                // up to 60%.
                var tilt = Quaternion.Euler(-ears * 55f, side * (0.8f * swivel * (1f - ears * 0.6f) + ears * 28f), -side * ears * 32f);
                rig.Put(bone, skull + headRot * ((rig.BindOf(bone) - skullBind) * s), headRot * tilt,
                        One * (e == 0 ? k.earScaleL : k.earScaleR));
            }
            // Lid height follows the eye openness, clamped to 0.06..1.15.
            float lid = Mathf.Clamp(eo, 0.06f, 1.15f);
            for (int e = 0; e < 2; e++)
            {
                int bone = e == 0 ? 10 : 11;
                rig.Put(bone, skull + headRot * ((rig.BindOf(bone) - skullBind) * s), headRot, new Vector3(1f, lid, 1f));
            }

            // neck: a Hermite curve from the shoulders to the skull
            var neckBase = S + qSh * ((rig.BindOf(4) - rig.BindOf(3)) * s);
            // The neck curve starts halfway between the shoulder's forward and the neck line, and
            // ends blended with the head's forward unless the head faces back past a dot of -0.2.
            var toSkull = skull - neckBase;
            float neckLen = toSkull.magnitude;
            var neckDir = neckLen > 1e-5f ? toSkull / neckLen : qSh * Vector3.forward;
            var headFwd = headRot * Vector3.forward;
            var tanA = Vector3.Slerp(qSh * Vector3.forward, neckDir, 0.5f) * neckLen;
            var tanBDir = Vector3.Dot(headFwd, neckDir) > -0.2f ? (neckDir + headFwd).normalized : neckDir;
            var tanB = tanBDir * neckLen;
            var upA = qSh * up;
            var upB = headRot * up;
            // Bones 4, 42 and 5 sit at u = 0, 1/3 and 2/3. Each faces along a ±0.05 difference of
            // the curve, with up turning from shoulder to head and thickness going from furK to 1.
            for (int i = 0; i < 3; i++)
            {
                int bone = i == 0 ? 4 : i == 1 ? 42 : 5;
                float u = i / 3f;
                var at = SwingSpine.Hermite(neckBase, tanA, skull, tanB, u);
                var dir = SwingSpine.Hermite(neckBase, tanA, skull, tanB, Mathf.Min(1f, u + 0.05f))
                        - SwingSpine.Hermite(neckBase, tanA, skull, tanB, Mathf.Max(0f, u - 0.05f));
                float thick = Mathf.Lerp(furK, 1f, u);
                rig.Put(bone, at, dir.sqrMagnitude > 1e-12f ? Quaternion.LookRotation(dir, Vector3.Slerp(upA, upB, u)) : qSh,
                        new Vector3(thick, thick, 1f));
            }

            // legs: two-bone reach to the ankle, then the foot
            var anatomy = rig.Anatomy;
            // Pad and heel lengths come from the rig's anatomy in rig units times s.
            float unit = rig.Unit * s;
            float pad = anatomy.Pad * unit;
            float heel = anatomy.Back * unit;
            for (int i = 0; i < 4; i++)
            {
                bool fore = i < 2;
                int sideSign = i % 2 == 0 ? -1 : 1;
                // Forelegs have a shoulder-blade bone at top, so their upper bone is top + 1; hind
                // legs start at top.
                int top = SwingBigCatRig.LegBone(i);
                int upper = fore ? top + 1 : top;
                var q = fore ? qSh : qHp;
                var girdle = fore ? S : H;
                var girdleBind = rig.BindOf(fore ? 3 : 1);
                var fwd = q * Vector3.forward;
                var lateral = q * Vector3.right;
                var bodyUp = q * Vector3.up;
                var flatFwd = fwd;
                flatFwd.y = 0f;
                flatFwd = flatFwd.sqrMagnitude > 1e-6f ? flatFwd.normalized : Vector3.forward;
                var across = Vector3.Cross(up, flatFwd);
                // Bone lengths are the bind-pose distances scaled by s.
                float l1 = (rig.BindOf(upper + 1) - rig.BindOf(upper)).magnitude * s;
                float l2 = (rig.BindOf(upper + 2) - rig.BindOf(upper + 1)).magnitude * s;
                float l3 = (rig.BindOf(upper + 3) - rig.BindOf(upper + 2)).magnitude * s;
                var joint = girdle + q * ((rig.BindOf(upper) - girdleBind) * s);
                var blade = Vector3.zero;
                var paw = k.paws.at[i];
                if (fore)
                {
                    blade = girdle + q * ((rig.BindOf(top) - girdleBind) * s);
                    var pivot = Vector3.Lerp(blade, joint, 0.3f);
                    // The blade and joint swing about the lateral axis by -0.35 of the paw's
                    // fore-aft angle, pivoting 30% of the way from blade to joint.
                    float swing = Mathf.Atan2(Vector3.Dot(paw - joint, fwd), Mathf.Max(0.01f * s, Vector3.Dot(joint - paw, bodyUp))) * Mathf.Rad2Deg;
                    var turn = Quaternion.AngleAxis(-0.35f * swing, lateral);
                    joint = pivot + turn * (joint - pivot);
                    blade = pivot + turn * (blade - pivot);
                }
                // sin² of pi times the paw's lift: 0 at lift-off and touchdown, 1 mid-swing.
                float raise = Mathf.Sin(Mathf.PI * Mathf.Clamp01(k.paws.up[i]));
                raise *= raise;
                // The ball of the foot sits pad above the paw point and heel behind it.
                var ball = paw + up * pad - flatFwd * heel;
                var meta = MetaUp(joint, ball, flatFwd, fore);
                float total = l1 + l2 + l3;
                // fold is 0 while the joint is higher than 0.6 of the whole leg length above the
                // ball, and 1 at 0.3. The hind metatarsal then eases towards lying nearly flat
                // backwards.
                float fold = Mathf.Clamp01((total * 0.6f - (joint.y - ball.y)) / (total * 0.3f));
                if (!fore && fold > 0f)
                    meta = Vector3.Slerp(meta, (-flatFwd * 0.96f + up * 0.28f).normalized, fold * fold * (3f - 2f * fold));
                // A lifted paw curls its metatarsal about the sideways axis, by up to 70 degrees
                // in front and 25 behind.
                if (raise > 0f)
                    meta = Quaternion.AngleAxis((fore ? 70f : 25f) * raise, across) * meta;
                var ankle = ball + meta * l3;
                // Elbows bend backwards and knees forwards, each pushed slightly down and
                // outwards.
                var pole = (fore ? -fwd : fwd) - bodyUp * 0.1f + lateral * (sideSign * 0.12f);
                var knee = Reach(joint, ankle, l1, l2, pole, out float stretch);
                // If the ankle is out of reach it is pulled in to just short of l1 + l2, and the
                // ball is moved with it, so the foot stays joined but leaves the planted point.
                if (stretch > 1f)
                {
                    ankle = joint + (ankle - joint).normalized * (l1 + l2 - 0.0001f);
                    ball = ankle - meta * l3;
                }
                // The hock sits exactly l2 from the knee towards the ankle.
                var hock = knee + (ankle - knee).normalized * l2;
                var bind = q * rig.BindRotOf(upper);
                var boneDown = q * Vector3.down;
                // The paw faces flat forward, pitched up by the lift and, behind, by the fold.
                var pawRot = Quaternion.LookRotation(flatFwd, up) * Quaternion.Euler((fore ? 60f : 22f) * raise + 10f * fold * (fore ? 0f : 1f), 0f, 0f);
                if (fore)
                {
                    var bindDir = (rig.BindOf(top + 1) - rig.BindOf(top)).normalized;
                    var arm = joint - blade;
                    // The blade bone is turned from its bind direction onto the actual
                    // blade-to-joint line.
                    rig.Put(top, blade,
                            (arm.sqrMagnitude > 1e-12f ? Quaternion.FromToRotation(q * bindDir, arm.normalized) : Quaternion.identity) * q * rig.BindRotOf(top),
                            One);
                }
                // Each bone is turned so that its bind down axis runs along its segment.
                rig.Put(upper, joint, Quaternion.FromToRotation(boneDown, (knee - joint).normalized) * bind, One);
                rig.Put(upper + 1, knee, Quaternion.FromToRotation(boneDown, (hock - knee).normalized) * bind, One);
                rig.Put(upper + 2, hock, Quaternion.FromToRotation(boneDown, (ball - hock).normalized) * bind, One);
                rig.Put(upper + 3, ball, pawRot, One);
            }

            // tail: eight bones laid along the simulated chain
            float linkLen = (rig.BindOf(31) - rig.BindOf(30)).magnitude * s;
            var tailUp = qHp * up;
            var tailDir = qHp * Vector3.back;
            float tailThick = 1f + 0.9f * puff;
            for (int i = 0; i < 8; i++)
            {
                float d = i * linkLen;
                var at = TailAt(k, d);
                var dir = TailAt(k, d + 0.5f * linkLen) - TailAt(k, d - 0.5f * linkLen);
                dir = dir.sqrMagnitude > 1e-12f ? dir.normalized : tailDir;
                tailUp = Quaternion.FromToRotation(tailDir, dir) * tailUp;
                tailDir = dir;
                rig.Put(30 + i, at, Quaternion.LookRotation(dir, tailUp), new Vector3(tailThick, tailThick, 1f));
            }
            // Called once per pose, after every rig bone for this cat is placed.
            SwingBigCatBody.FurNow();
        }

        /// <summary>The point a distance <paramref name="d"/> along the tail chain.</summary>
        private static Vector3 TailAt(SwingCat k, float d)
        {
            // Negative d extends back from the root along the first link, and d past the end
            // extends along the last link. For example, with 0.05 links, d = 0.12 lands 0.02 into
            // link 2.
            var pts = k.tp;
            if (d <= 0f)
            {
                var first = pts[1] - pts[0];
                return pts[0] + (first.sqrMagnitude > 1e-12f ? first.normalized : Vector3.back) * d;
            }
            for (int i = 0; i < 6; i++)
            {
                var seg = pts[i + 1] - pts[i];
                float len = seg.magnitude;
                if (d <= len || i == 5)
                    return pts[i] + (len > 1e-6f ? seg / len : Vector3.back) * d;
                d -= len;
            }
            return pts[6];
        }

        /// <summary>Two-bone reach: the middle joint, bent towards the pole.</summary>
        private static Vector3 Reach(Vector3 a, Vector3 b, float l1, float l2, Vector3 pole, out float reach)
        {
            // reach reports distance over total length, so above 1 means out of reach. A zero
            // distance bends straight towards the pole.
            var d = b - a;
            float dist = d.magnitude;
            reach = dist / Mathf.Max(1e-5f, l1 + l2);
            if (dist < 1e-5f) return a + pole.normalized * l1;
            var dir = d / dist;
            // g is clamped so a triangle always exists. along is the law-of-cosines foot of the
            // knee on the line; for l1 = l2 = 0.1 at distance 0.1, along is 0.05 and the offset is
            // 0.0866.
            float g = Mathf.Clamp(dist, Mathf.Abs(l1 - l2) + 0.0001f, l1 + l2 - 1e-5f);
            float along = (l1 * l1 - l2 * l2 + g * g) / (2f * g);
            float off = Mathf.Sqrt(Mathf.Max(0f, l1 * l1 - along * along));
            // The pole is projected off the reach line; a pole on that line falls back to a
            // direction across it.
            var bend = pole - dir * Vector3.Dot(pole, dir);
            if (bend.sqrMagnitude < 1e-10f) bend = Vector3.Cross(dir, Vector3.right);
            return a + dir * along + bend.normalized * off;
        }

        /// <summary>
        /// Returns a unit direction in the plane of up and f for the metatarsal, tilted by the lean
        /// of the joint over the foot.
        /// </summary>
        private static Vector3 MetaUp(Vector3 joint, Vector3 m, Vector3 f, bool fore)
        {
            float lean = Mathf.Atan2(Vector3.Dot(joint - m, f), Mathf.Max(0.02f, joint.y - m.y));
            // The angle is 0.8 of the lean less 18 degrees in front, or 0.9 of it less 14 behind,
            // then kept within -50..45 degrees.
            float angle = fore ? 0.8f * lean - 0.31415927f : 0.9f * lean - 0.2443461f;
            angle = Mathf.Clamp(angle, -0.87266463f, 0.7853982f);
            return Vector3.up * Mathf.Cos(angle) + f * Mathf.Sin(angle);
        }

        /// <summary>Per-act adjustments on top of the shape's targets.</summary>
        private static void Tweak(SwingCat k, float now)
        {
            // Slinking lowers the targets in any shape. The other changes apply only at rest and
            // are rebuilt each frame from the shape's targets.
            var w = k.want;
            if (k.mode == Mode.Walk && k.slink)
            {
                w[SY] *= 0.78f;
                w[HY] *= 0.82f;
                w[EARS] = 0.35f;
                w[TP] = -5f;
                w[DP] = -2f;
            }
            if (k.mode != Mode.Rest) return;
            if (k.act == Act.Groom || ((k.act == Act.Sit || k.act == Act.Eat) && k.sub == 1))
            {
                // Sit and Eat grooming breaks always use step 1, the paw raised to the face; Groom
                // follows its own sub, and step 3 matches no branch.
                int step = k.act == Act.Groom ? k.sub : 1;
                if (step == 0)
                {
                    V3(w, PFR, 0.025f, 0.17f, 0.1f);
                    w[DP] = 28f;
                    w[DW] = 12f;
                    w[EYES] = 0.35f;
                }
                else if (step == 1)
                {
                    V3(w, PFR, 0.035f, 0.27f, 0.08f);
                    w[DP] = 5f;
                    w[DW] = 22f;
                    w[DR] = 15f;
                    w[EYES] = 0.15f;
                }
                else if (step == 2)
                {
                    // Step 2 turns the head 112 degrees to one side, picked by `side`, and shifts
                    // it that way.
                    w[DW] = 112f * k.side;
                    w[DP] = 32f;
                    w[DX] = 0.05f * k.side;
                    w[RX] = -0.02f * k.side;
                    w[EYES] = 0.3f;
                }
            }
            // During a waking glance the head lifts and the eyes half open; while sleeping, the
            // curled head turn is reduced to 35%.
            if ((k.act == Act.Sleep || k.act == Act.Sprawl) && k.sub == 1)
            {
                w[DP] = -5f;
                w[DY] += 0.03f;
                w[EYES] = 0.55f;
                w[EARS] = 0f;
                if (k.act == Act.Sleep)
                {
                    w[DW] *= 0.35f;
                    w[DR] = 0f;
                }
            }
        }

        /// <summary>
        /// Poses an ear in the head's local space. Flatness folds it back by up to 58 degrees, cuts
        /// the swivel by 60% and rolls it outwards; the 0.021 offset along the turned up axis makes
        /// it pivot at its base.
        /// </summary>
        private static void Ear(Transform e, float side, float flat, float swivel, float size)
        {
            var rot = Quaternion.Euler(-flat * 58f, side * (swivel * (1f - flat * 0.6f) + flat * 25f), -side * (16f + flat * 38f));
            var pos = new Vector3(side * 0.03f, 0.034f, -0.004f - flat * 0.01f);
            e.localRotation = rot;
            e.localPosition = pos + rot * new Vector3(0f, 0.021f, 0f);
            e.localScale = Vector3.one * size;
        }

        /// <summary>
        /// Eye height scales with openness, capped at 1.4.
        /// </summary>
        private static void Eye(Transform e, float side, float open)
        {
            e.localPosition = new Vector3(side * 0.025f, 0.009f, 0.045f);
            e.localRotation = Quaternion.Euler(0f, side * 14f, side * -8f);
            e.localScale = new Vector3(0.022f, 0.02f * Mathf.Min(open, 1.4f), 0.01f);
        }

        #endregion
        #region aim and voice

        /// <summary>Where a gun is pointing, for a cat that keeps out of the line of fire.</summary>
        public struct Aim
        {
            public bool on;
            public Vector3 eye;
            public Vector3 at;
            public Vector3 chest;

            /// <summary>
            /// on is set only when the gunner is active, aiming above 0.03, and a camera is found,
            /// preferring the gun's own camera. chest is taken as 1.35 m above `me`.
            /// </summary>
            public static Aim Read(SwingGunner gun, Vector3 me)
            {
                var aim = new Aim { on = false, eye = Vector3.zero, at = Vector3.zero, chest = me + Vector3.up * 1.35f };
                if (gun != null && gun.isActiveAndEnabled && gun.AimBlend > 0.03f)
                {
                    var cam = gun.aimCamera != null ? gun.aimCamera : Camera.main;
                    if (cam != null)
                    {
                        aim.on = true;
                        aim.eye = cam.transform.position;
                        aim.at = gun.AimPoint;
                    }
                }
                return aim;
            }

            /// <summary>
            /// The body counts as covered when it lies near either the camera's line or the chest's
            /// line to the aim point.
            /// </summary>
            public bool Covers(Vector3 body, float r)
            {
                return on && (OnLine(body, eye, at, r) || OnLine(body, chest, at, r));
            }
        }

        /// <summary>Plays a cat's sounds, spacing out the loud ones, and counts what was said.</summary>
        public sealed class Voice
        {
            private readonly string _who;
            /// <summary>
            /// Counts per sound name, in a dictionary handed in by the caller.
            /// </summary>
            private readonly Dictionary<string, int> _said;
            /// <summary>
            /// Last play times: scamper and land each keep their own, while hiss, yowl and growl
            /// share one.
            /// </summary>
            private float _loudAt, _landAt, _scamperAt;

            public Voice(string who, Dictionary<string, int> said)
            {
                _who = who;
                _said = said;
            }

            /// <summary>
            /// Loud sounds are dropped if less than `gap` seconds have passed since the last of
            /// their group. For example, a hiss at 10 s blocks a growl with gap 0.8 until 10.8 s;
            /// other names always play.
            /// </summary>
            public void Say(string name, Vector3 at, float scale, float near, float now, float gap)
            {
                if (name == "cat_hiss" || name == "cat_yowl" || name == "cat_scamper" || name == "cat_land" || name == "cat_growl")
                {
                    float since = name == "cat_scamper" ? now - _scamperAt
                                : name == "cat_land" ? now - _landAt
                                : now - _loudAt;
                    if (since < gap) return;
                    if (name == "cat_scamper") _scamperAt = now;
                    else if (name == "cat_land") _landAt = now;
                    else _loudAt = now;
                }
                SwingSfx.Animal(name, at, scale, near, 1f, -1f);
                Tally(name);
            }

            /// <summary>
            /// The first time a name is counted it is also logged.
            /// </summary>
            public void Tally(string name)
            {
                _said.TryGetValue(name, out int count);
                _said[name] = count + 1;
                if (count == 0) Debug.Log("[SWING] " + _who + " · " + name + " (the first)");
            }
        }

        #endregion
    }
}
