/*
 * Builds a crawling reptile as a flat array of bone transforms under one root, from a per-species
 * spec of sizes, colours and gait speeds. Each Step either walks toward a goal or copies an
 * externally driven position, then eases the public pose targets (liftTo, gapeTo and so on) into
 * private current values and advances a distance-based gait phase that reports footfalls. Pose
 * then rebuilds every bone's local position from the unscaled bind pose and those eased values,
 * while the root's scale carries the size. MakeBody links a ragdoll that reads node positions from
 * the bones and, once limp, Step stops touching them. The expected order is: construct, optionally
 * Resize, set targets, and call Step each frame.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// A crawling reptile (crocodile, monitor, iguana, dragon, agama): a flat bone set under one
    /// root, walked to a goal or driven by its owner, posed each step from eased targets
    /// (lift, gape, sink, lurk, roll...), skinned by SwingReptileBody.
    public sealed class SwingReptileRig
    {
        public enum Kind { Crocodile, Monitor, Iguana, Dragon, Agama }

        /// Sizes in metres (widths and heights are half sizes), colours of the hide, gait speeds.
        public sealed class Spec
        {
            public Kind kind;
            public string name;
            public float Length, head, neck, tail, sprawlF, headW, headH, snoutW, trunk, trunkW, trunkH, tailW, tailH, legR;
            public float crawlH, highH, walk, run, gloss;
            public Color back, flank, belly, mark, eye;
            public bool forked, crest, dewlap, beard;

            /// <summary>
            /// MemberwiseClone carries kind, colours, flags and gloss over unchanged, so only
            /// lengths, heights and the two gait speeds scale with k.
            /// </summary>
            public Spec Scaled(float k)
            {
                Spec s = (Spec)MemberwiseClone();
                s.Length *= k; s.head *= k; s.neck *= k; s.tail *= k; s.sprawlF *= k; s.headW *= k; s.headH *= k; s.snoutW *= k; s.trunk *= k;
                s.trunkW *= k; s.trunkH *= k; s.tailW *= k; s.tailH *= k; s.legR *= k;
                s.crawlH *= k; s.highH *= k; s.walk *= k; s.run *= k;
                return s;
            }
        }

        /// Where each run of bones starts in the bone array.
        public struct BoneMap
        {
            /// <summary>
            /// The runs are contiguous in the order trunk, neck, head, jaw, tail, legs, and the
            /// legs take three bones each (shoulder, knee, foot) for four legs.
            /// </summary>
            public int trunk0, nTrunk, neck0, nNeck, head, jaw, tail0, nTail, leg0, count;
        }

        /// The rest pose in model space (root at the ground under mid trunk, facing +z).
        public sealed class BindPose
        {
            public Vector3[] pos;
            public Quaternion[] rot;
            public BoneMap map;
            public Vector3 tailTip;
            public Vector3[] toe = new Vector3[4];
        }

        /// <summary>
        /// head, trunk, w, h, crawl and high are fractions of len, while walk is used as given. For
        /// example, for the crocodile, head 0.15 of 3.8 gives 0.57, and headW is 0.32 × 0.57 ≈
        /// 0.18.
        /// </summary>
        static Spec Make(Kind k, string name, float len, float head, float trunk, float w, float h, float crawl, float high,
            float walk, Color back, Color flank, Color belly, Color mark, Color eye, float gloss)
        {
            var s = new Spec
            {
                kind = k, name = name, Length = len, head = head * len, headW = 0.32f * head * len, headH = 0.22f * head * len,
                snoutW = (k == Kind.Crocodile ? 0.15f : 0.2f) * head * len, trunk = trunk * len, trunkW = w * len, trunkH = h * len,
                tailW = 0.05f * w * len, tailH = 0.08f * h * len, legR = 0.18f * h * len, crawlH = crawl * len, highH = high * len,
                walk = walk, run = walk * 3.5f, back = back, flank = flank, belly = belly, mark = mark, eye = eye, gloss = gloss,
                forked = k == Kind.Monitor || k == Kind.Dragon, crest = k == Kind.Iguana, dewlap = k == Kind.Iguana, beard = k == Kind.Agama
            };
            s.neck = 0.06f * len;
            // The tail takes whatever length is left, but never less than a tenth. For the
            // crocodile that is 3.8 − 0.57 − 0.228 − 1.14 ≈ 1.86.
            s.tail = Mathf.Max(0.1f * len, len - s.head - s.neck - s.trunk);
            // how far the feet stand out to the side of the trunk
            s.sprawlF = 0.7f * (s.crawlH + s.trunkH);
            return s;
        }

        public static Spec SpecOf(Kind k)
        {
            // The default branch covers Crocodile and any value outside the enum.
            switch (k)
            {
                case Kind.Monitor: return Make(k, "a monitor lizard", 1.6f, 0.09f, 0.28f, 0.055f, 0.045f, 0.03f, 0.09f, 0.5f,
                    new Color(.24f, .23f, .18f), new Color(.30f, .28f, .21f), new Color(.52f, .48f, .36f), new Color(.62f, .56f, .32f), new Color(.55f, .42f, .2f), 0.35f);
                case Kind.Iguana: return Make(k, "an iguana", 1.3f, 0.08f, 0.26f, 0.05f, 0.05f, 0.03f, 0.08f, 0.35f,
                    new Color(.30f, .45f, .22f), new Color(.36f, .52f, .28f), new Color(.55f, .62f, .42f), new Color(.22f, .30f, .16f), new Color(.7f, .55f, .25f), 0.4f);
                case Kind.Dragon: return Make(k, "a komodo dragon", 2.6f, 0.1f, 0.3f, 0.065f, 0.055f, 0.035f, 0.1f, 0.6f,
                    new Color(.30f, .27f, .22f), new Color(.36f, .32f, .26f), new Color(.46f, .40f, .32f), new Color(.26f, .22f, .18f), new Color(.5f, .35f, .18f), 0.25f);
                case Kind.Agama: return Make(k, "an agama", 0.35f, 0.12f, 0.3f, 0.07f, 0.06f, 0.04f, 0.12f, 0.3f,
                    new Color(.55f, .38f, .22f), new Color(.48f, .35f, .24f), new Color(.72f, .62f, .46f), new Color(.85f, .45f, .15f), new Color(.7f, .5f, .2f), 0.3f);
                default: return Make(Kind.Crocodile, "a crocodile", 3.8f, 0.15f, 0.3f, 0.075f, 0.05f, 0.02f, 0.09f, 0.6f,
                    new Color(.20f, .22f, .15f), new Color(.26f, .28f, .19f), new Color(.55f, .52f, .40f), new Color(.14f, .15f, .10f), new Color(.6f, .52f, .22f), 0.5f);
            }
        }

        public static BoneMap MapFor(Spec s)
        {
            // For a crocodile the indices are trunk 0–3, neck 4–5, head 6, jaw 7, tail 8–15 and
            // legs 16–27, for a count of 28. Every other kind has one more tail bone, so its count
            // is 29.
            var m = new BoneMap { trunk0 = 0, nTrunk = 4, nNeck = 2, nTail = s.kind == Kind.Crocodile ? 8 : 9 };
            m.neck0 = m.trunk0 + m.nTrunk; m.head = m.neck0 + m.nNeck; m.jaw = m.head + 1; m.tail0 = m.jaw + 1;
            m.leg0 = m.tail0 + m.nTail; m.count = m.leg0 + 12;
            return m;
        }

        public static BindPose Bind(Spec s)
        {
            BoneMap m = MapFor(s);
            var b = new BindPose { map = m, pos = new Vector3[m.count], rot = new Quaternion[m.count] };
            // Bind rotations stay identity, so only the head and jaw ever get a non-identity
            // rotation, and that happens in Pose.
            for (int i = 0; i < m.count; i++) b.rot[i] = Quaternion.identity;
            // y is the spine height: the crawl clearance plus the trunk half height.
            float y = s.crawlH + s.trunkH, half = s.trunk * 0.5f, neck = s.neck, tail = s.tail;
            // The trunk bones are spaced evenly from −half to +half. The divisor nTrunk − 1
            // requires at least two trunk bones.
            for (int i = 0; i < m.nTrunk; i++) b.pos[m.trunk0 + i] = new Vector3(0f, y, -half + s.trunk * i / (m.nTrunk - 1));
            // With two neck bones these sit at one third and two thirds of the neck, and the head
            // closes it at the full neck length.
            for (int i = 0; i < m.nNeck; i++) b.pos[m.neck0 + i] = new Vector3(0f, y, half + neck * (i + 1) / (m.nNeck + 1));
            b.pos[m.head] = new Vector3(0f, y, half + neck);
            b.pos[m.jaw] = b.pos[m.head] + new Vector3(0f, -0.3f * s.headH, -0.15f * s.head);
            for (int i = 0; i < m.nTail; i++)
            {
                float f = (i + 1f) / (m.nTail + 1f);
                // f never reaches 1, so the last tail bone stops short of the tip. The tip is
                // stored separately in tailTip.
                b.pos[m.tail0 + i] = new Vector3(0f, Mathf.Lerp(y, s.tailH * 1.5f, f), -half - tail * f);
            }
            b.tailTip = new Vector3(0f, s.tailH, -half - tail);
            float legLen = s.crawlH + s.trunkH;
            for (int li = 0; li < 4; li++)
            {
                // Legs 0 and 1 are the front pair and 2 and 3 the hind pair. Even-numbered legs
                // are on the −x side and odd-numbered legs on the +x side.
                float side = li % 2 == 0 ? -1f : 1f, z = li < 2 ? half * 0.8f : -half * 0.8f;
                int i = m.leg0 + li * 3;
                b.pos[i] = new Vector3(side * s.trunkW * 0.8f, y - s.trunkH * 0.3f, z);
                // The Max keeps the knee at least one leg radius above the ground.
                b.pos[i + 1] = new Vector3(side * (s.trunkW + legLen * 0.6f), Mathf.Max(s.legR, y - s.trunkH * 0.5f), z);
                b.pos[i + 2] = new Vector3(side * (s.trunkW + s.sprawlF), s.legR * 0.8f, z);
                b.toe[li] = b.pos[i + 2] + new Vector3(side * 0.1f * legLen, -s.legR * 0.7f, 0.45f * legLen);
            }
            return b;
        }

        // ------------------------------------------------------------ the live rig

        public Spec spec;
        /// <summary>
        /// _base stays unscaled, and Pose reads it because root.localScale already applies the
        /// size. spec is the scaled copy that movement and the gore body use.
        /// </summary>
        readonly Spec _base;
        readonly BindPose _bind;
        readonly Transform[] _bones;
        readonly SwingReptileBody _skin;
        readonly System.Random _rng;
        float _size = 1f;

        public Transform root;
        public SwingGoreBody body;
        public Vector3 pos, goal, look, driveAt, driveVel;
        /// <summary>
        /// turnMax and driveTurn are in degrees per second. A faceTo of NaN means there is no
        /// facing override.
        /// </summary>
        public float yaw, speed, want, turnMax = 90f, driveTurn = 160f, faceTo = float.NaN;
        public bool hasGoal, hasLook, driven, floating, limp, flicks, Flicked;
        /// <summary>
        /// A rollAt of NaN leaves roll free to spin at rollRate or settle back to zero.
        /// </summary>
        public float waterY, shut, rollRate, rollAt = float.NaN;
        /// <summary>
        /// Owners write these targets, and Step eases each private counterpart toward its target at
        /// a fixed rate per second.
        /// </summary>
        public float liftTo, gapeTo, frontTo, cockTo, pitchTo, headPitchTo, crouchTo, sinkTo, lurkTo, tuckTo, scullTo, airTo, displayTo;
        public Func<Vector3, float> groundAt;
        public Func<Vector3, Vector3> keep;
        /// The foot (0..3) that came down this step, or -1.
        public int Footfall { get; private set; } = -1;

        float _lift, _gape, _front, _cock, _pitch, _headPitch, _crouch, _sink, _lurk, _tuck, _scull, _air, _display;
        float _wet, _roll, _gait, _bend, _flinch, _flinchV, _land, _time, _flickIn = 3f, _tongue;
        /// <summary>
        /// A _swipeT of −1 means no swipe is running. Otherwise it holds the seconds elapsed since
        /// the swipe began.
        /// </summary>
        float _swipeT = -1f, _swipeSide, _swipeSize = 1f;

        public SwingReptileRig(Spec s, Transform parent, Vector3 at, float yaw, int seed)
        {
            _base = spec = s;
            _bind = Bind(s);
            _rng = new System.Random(seed);
            var go = new GameObject(s.name);
            root = go.transform;
            root.SetParent(parent, false);
            _bones = new Transform[_bind.map.count];
            for (int i = 0; i < _bones.Length; i++)
            {
                _bones[i] = new GameObject("bone " + i).transform;
                _bones[i].SetParent(root, false);
                _bones[i].localPosition = _bind.pos[i];
            }
            // For non-negative seeds the seed gives the skin a variation value in [0, 1).
            _skin = new SwingReptileBody(root, _bones, s, _bind.map.trunk0, (seed % 997) / 997f, true);
            pos = goal = driveAt = at;
            this.yaw = yaw;
            // Starting _lift at its target avoids a rise at spawn, and Pose lays the bones out
            // before the first Step.
            _lift = liftTo;
            Pose();
        }

        public SkinnedMeshRenderer SkinRenderer => _skin != null ? _skin.Renderer : null;
        public Vector3 HeadAt => _bones[_bind.map.head].position;
        public Vector3 Snout => _bones[_bind.map.head].position + _bones[_bind.map.head].forward * spec.head;
        public Vector3 Loin => _bones[_bind.map.trunk0 + _bind.map.nTrunk / 2].position;
        /// <summary>
        /// The rig counts as afloat only while floating and its spine height is above two trunk
        /// heights below the water line.
        /// </summary>
        public bool Afloat => floating && pos.y + spec.crawlH + spec.trunkH > waterY - 2f * spec.trunkH;
        public bool Swiping => _swipeT >= 0f;
        /// <summary>
        /// The duration grows with the square root of size, so size 4 gives 0.9 × 2 = 1.8 s.
        /// </summary>
        public float SwipeFor => 0.9f * Mathf.Sqrt(_size);
        /// <summary>
        /// The strike lands at 40% of the swipe, and a chained swipe may begin from 75% of it.
        /// </summary>
        public float SwipeStrikeIn => Swiping ? Mathf.Max(0f, 0.4f * SwipeFor - _swipeT) : 0.4f * SwipeFor;
        public float SwipeChainIn => Swiping ? Mathf.Max(0f, 0.75f * SwipeFor - _swipeT) : 0f;

        public void Resize(float k)
        {
            // The 0.01 floor keeps the scale positive even for zero or negative input.
            _size = Mathf.Max(0.01f, k);
            spec = _base.Scaled(_size);
            if (root != null) root.localScale = Vector3.one * _size;
            _skin?.Size(_size);
        }

        public void Place(Vector3 at, float yawDeg)
        {
            pos = goal = driveAt = at;
            yaw = yawDeg;
            speed = 0f; hasGoal = false;
            Pose();
        }

        public void Show(bool on)
        {
            if (SkinRenderer != null) SkinRenderer.enabled = on;
        }

        public void Flinch(float side, float k = 1f) { _flinchV += side * 6f * k; }
        public void Land(float down) { _land = Mathf.Max(_land, Mathf.Clamp01(down)); }

        public void TailSwipe(float side, float size = 1f)
        {
            // A new swipe is ignored until the current one passes 75% of its duration. After that
            // it restarts the timer, which lets swipes chain.
            if (Swiping && _swipeT < 0.75f * SwipeFor) return;
            _swipeT = 0f; _swipeSide = side >= 0f ? 1f : -1f; _swipeSize = size;
        }

        public void Destroy()
        {
            if (root != null) UnityEngine.Object.Destroy(root.gameObject);
            root = null; body = null;
        }

        /// A ragdoll body that follows the bones while alive and drives them once limp.
        public SwingGoreBody MakeBody(string name, Func<bool> takes)
        {
            BoneMap m = _bind.map;
            // Mass scales with the cube of length, relative to 220 kg at 3.8 m. For example, an
            // agama at 0.35 m gets about 0.17 kg.
            float kg = 220f * Mathf.Pow(spec.Length / 3.8f, 3f);
            var plan = SwingBodyPlan.Quadruped(name, spec.trunk + spec.neck + spec.head, 2f * (spec.crawlH + spec.trunkH), spec.tail, kg);
            var g = new SwingGoreBody(plan, root, name) { coat = spec.flank, keeper = this };
            // Once Destroy clears root, the body no longer takes anything, whatever the callback
            // says.
            g.Takes = () => root != null && (takes == null || takes());
            // Without a ground function, the ground is taken as the rig's current height.
            g.GroundAt = p => groundAt != null ? groundAt(p) : pos.y;
            g.ReadNodes = nodes =>
            {
                nodes[SwingBodyPlan.Q.Pelvis] = _bones[m.trunk0].position;
                nodes[SwingBodyPlan.Q.Loin] = Loin;
                nodes[SwingBodyPlan.Q.Chest] = _bones[m.trunk0 + m.nTrunk - 1].position;
                nodes[SwingBodyPlan.Q.Neck] = _bones[m.neck0].position;
                nodes[SwingBodyPlan.Q.Head] = HeadAt;
                for (int li = 0; li < 4; li++)
                {
                    int q = SwingBodyPlan.Q.Leg(li), b = m.leg0 + li * 3;
                    for (int j = 0; j < 3; j++) nodes[q + j] = _bones[b + j].position;
                    // Bone rotations are identity relative to the root, so this fourth node
                    // extends forward along the root's heading.
                    nodes[q + 3] = _bones[b + 2].position + _bones[b + 2].forward * 0.3f * spec.crawlH;
                }
                // This samples the first, middle and last tail bones: 0, 4 and 8 for nine tail
                // bones, or 0, 3 and 7 for eight.
                for (int j = 0; j < 3; j++) nodes[SwingBodyPlan.Q.Tail0 + j] = _bones[m.tail0 + (m.nTail - 1) * j / 2].position;
            };
            for (int i = 0; i < m.nTrunk; i++) g.Drive(_bones[m.trunk0 + i], SwingBodyPlan.Q.Pelvis, SwingBodyPlan.Q.Chest, true);
            for (int i = 0; i < m.nNeck; i++) g.Drive(_bones[m.neck0 + i], SwingBodyPlan.Q.Neck, SwingBodyPlan.Q.Head);
            g.Drive(_bones[m.head], SwingBodyPlan.Q.Neck, SwingBodyPlan.Q.Head);
            g.Drive(_bones[m.jaw], SwingBodyPlan.Q.Neck, SwingBodyPlan.Q.Head);
            for (int i = 0; i < m.nTail; i++)
                g.Drive(_bones[m.tail0 + i], i < m.nTail / 2 ? SwingBodyPlan.Q.Tail0 : SwingBodyPlan.Q.Tail1, i < m.nTail / 2 ? SwingBodyPlan.Q.Tail1 : SwingBodyPlan.Q.Tail2);
            for (int li = 0; li < 4; li++)
            {
                int q = SwingBodyPlan.Q.Leg(li), b = m.leg0 + li * 3;
                g.Drive(_bones[b], q, q + 1); g.Drive(_bones[b + 1], q + 1, q + 2); g.Drive(_bones[b + 2], q + 2, q + 3);
            }
            body = g;
            return g;
        }

        /// <summary>
        /// Moves linearly at rate per second and never overshoots the target.
        /// </summary>
        static float Ease(float v, float to, float rate, float dt) => Mathf.MoveTowards(v, to, rate * dt);

        /// Moves the reptile one step (to its goal or where it is driven) and, when pose is
        /// set, lays the bones out for that step.
        public void Step(float dt, bool pose)
        {
            // Resetting here means Footfall only ever reports a landing from this call.
            Footfall = -1;
            // A limp rig returns early and leaves its bones to the gore body.
            if (root == null || limp || dt <= 0f) return;
            _time += dt;
            Vector3 was = pos;
            float wantYaw = yaw, turn = turnMax;
            if (driven)
            {
                // Driven positions are taken exactly as given, with no keep, ground or water
                // snapping.
                pos = driveAt;
                Vector3 v = driveVel; v.y = 0f;
                speed = v.magnitude;
                // Below 0.05 the heading holds rather than following a near-zero velocity.
                if (!float.IsNaN(faceTo)) wantYaw = faceTo;
                else if (speed > 0.05f) wantYaw = Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;
                turn = driveTurn;
            }
            else
            {
                Vector3 to = goal - pos; to.y = 0f;
                float dist = to.magnitude;
                // This is the arrival radius. For a crocodile's 1.14 m trunk it is 0.114 m.
                if (hasGoal && dist < Mathf.Max(0.05f, 0.1f * spec.trunk)) hasGoal = false;
                // Capping the target speed at twice the remaining distance slows the approach, so
                // a goal 0.5 m away allows at most 1.0.
                float target = hasGoal ? Mathf.Min(want, dist * 2f) : 0f;
                speed = Mathf.MoveTowards(speed, target, Mathf.Max(1f, spec.run * 2f) * dt);
                if (hasGoal) wantYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                else if (!float.IsNaN(faceTo)) wantYaw = faceTo;
                // Walking on needs the head roughly toward the goal first.
                float off = Mathf.Abs(Mathf.DeltaAngle(yaw, wantYaw));
                // The factor is full up to 30° off the wanted heading, drops to 0.5 at 60°, and is
                // zero beyond 90°, so the rig turns in place first.
                pos += Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * (speed * dt * Mathf.Clamp01(1.5f - off / 60f));
                if (keep != null) pos = keep(pos);
                // The waterline sits between 0.6 and 1.4 trunk heights above the spine depending
                // on lurk, and _sink pushes the body deeper.
                if (floating) pos.y = waterY - spec.crawlH - spec.trunkH * (0.6f + 0.8f * _lurk) - _sink;
                else if (groundAt != null) pos.y = groundAt(pos);
            }
            float before = yaw;
            yaw = Mathf.MoveTowardsAngle(yaw, wantYaw, turn * dt);
            // The turn rate in degrees per second is divided by 180 and clamped to ±1, so turning
            // at 90°/s aims _bend at 0.5, smoothed at 6 per second.
            _bend = Mathf.Lerp(_bend, Mathf.Clamp(Mathf.DeltaAngle(before, yaw) / Mathf.Max(1e-4f, dt) / 180f, -1f, 1f), Mathf.Clamp01(6f * dt));

            _lift = Ease(_lift, liftTo, 2f, dt); _gape = Ease(_gape, gapeTo, 5f, dt); _front = Ease(_front, frontTo, 4f * Mathf.Max(1f, _size), dt);
            _cock = Ease(_cock, cockTo, 5f, dt); _pitch = Ease(_pitch, pitchTo, 90f, dt); _headPitch = Ease(_headPitch, headPitchTo, 90f, dt);
            _crouch = Ease(_crouch, crouchTo, 4f, dt); _sink = Ease(_sink, sinkTo, 1.5f * _size, dt); _lurk = Ease(_lurk, lurkTo, 1.5f, dt);
            _tuck = Ease(_tuck, tuckTo, 3f, dt); _scull = Ease(_scull, scullTo, 3f, dt); _air = Ease(_air, airTo, 4f, dt);
            _display = Ease(_display, displayTo, 3f, dt); _land = Ease(_land, 0f, 3f, dt);
            // The flinch is a damped spring with stiffness 60 and damping 8. Flinch kicks its
            // velocity, and the offset then rings out.
            _flinchV -= (_flinch * 60f + _flinchV * 8f) * dt; _flinch += _flinchV * dt;
            // The priority is a fixed rollAt, then a continuous spin wrapped to 0–360, then a
            // return to upright at 180°/s.
            if (!float.IsNaN(rollAt)) _roll = rollAt;
            else if (rollRate != 0f) _roll = Mathf.Repeat(_roll + rollRate * dt, 360f);
            else _roll = Mathf.MoveTowardsAngle(_roll, 0f, 180f * dt);
            if (Swiping && (_swipeT += dt) > SwipeFor) _swipeT = -1f;

            // the gait: a full cycle per stride, each foot landing at its quarter
            Vector3 moved = pos - was; moved.y = 0f;
            float stride = Mathf.Max(0.05f, 0.45f * spec.trunk);
            float g0 = _gait;
            // The phase advances one cycle per stride of ground distance and holds still while
            // floating. A crocodile's stride is 0.45 × 1.14 ≈ 0.51 m before scaling.
            _gait = Mathf.Repeat(_gait + (floating ? 0f : moved.magnitude / stride), 1f);
            if (moved.sqrMagnitude > 1e-8f)
                for (int f = 0; f < 4; f++)
                {
                    float at = FootPhase(f);
                    // A foot lands when its phase falls in (g0, _gait], and the second form
                    // handles the wrap. For example, with g0 at 0.9 and _gait at 0.1, foot 0 at
                    // phase 0 lands. Only the first match is reported.
                    if (g0 < _gait ? g0 < at && at <= _gait : g0 < at || at <= _gait) { Footfall = f; break; }
                }
            // After the first flick at 3 s, the gap between flicks is random between 2 and 6 s.
            // Flicked stays set until the owner clears it.
            if (flicks && (_flickIn -= dt) <= 0f) { Flicked = true; _tongue = 0.4f; _flickIn = 2f + 4f * (float)_rng.NextDouble(); }
            _tongue = Mathf.Max(0f, _tongue - dt);
            // Being in water sets wetness to 1, and on land it dries linearly to zero over 30 s.
            _wet = floating ? 1f : Mathf.Max(0f, _wet - dt / 30f);
            _skin?.Wet(_wet);
            if (pose) Pose();
        }

        /// <summary>
        /// The feet land in the sequence 0, 3, 1, 2, each a quarter cycle apart, so diagonal pairs
        /// alternate.
        /// </summary>
        static float FootPhase(int f) => f == 0 ? 0f : f == 3 ? 0.25f : f == 1 ? 0.5f : 0.75f;

        /// Lays the bones out from the bind pose and the eased pose values.
        void Pose()
        {
            if (root == null) return;
            Spec s = _base;
            BoneMap m = _bind.map;
            Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // _front shifts the whole body along its heading without changing pos.
            root.position = pos + fwd * _front;
            root.rotation = Quaternion.Euler(_pitch, yaw, _roll);
            // Lift raises the body from crawl height toward high stance, while crouch and landing
            // lower it. Display adds a bob at 9 rad/s using only the positive half of the sine.
            float rise = Mathf.Lerp(0f, s.highH - s.crawlH, _lift) - _crouch * 0.7f * s.crawlH - _land * 0.5f * s.crawlH
                + _display * 0.3f * s.trunkH * Mathf.Max(0f, Mathf.Sin(_time * 9f));
            float bend = _bend * 0.25f + _flinch * 0.1f;
            float swipe = Swiping ? _swipeSide * _swipeSize * Mathf.Sin(Mathf.PI * _swipeT / SwipeFor) : 0f;
            float half = s.trunk * 0.5f, tail = s.tail;
            for (int i = 0; i < m.count; i++)
            {
                Vector3 p = _bind.pos[i];
                bool leg = i >= m.leg0, tailBone = i >= m.tail0 && i < m.leg0;
                // Leg bones skip the rise here because the shoulder adds it below.
                if (!leg) p.y += rise;
                // the spine bends along a curve through its middle; the tail sculls and swipes
                float along = p.z / Mathf.Max(0.01f, half);
                // along is ±1 at the trunk ends, and along·|along| bends the front and rear to
                // opposite sides. Tail bones lie beyond −1, so they swing farther.
                p.x += bend * s.trunk * 0.15f * along * along * Mathf.Sign(along);
                if (tailBone)
                {
                    // f runs from 0 at the trunk's rear to 1 at the tail tip. Squaring it keeps
                    // the tail base nearly still while the tip swings most.
                    float f = (-p.z - half) / Mathf.Max(0.01f, tail);
                    p.x += f * f * tail * (0.35f * swipe + 0.15f * _scull * Mathf.Sin(_time * 6f - f * 4f) + 0.05f * (speed > 0.05f ? Mathf.Sin(_gait * Mathf.PI * 2f) : 0f));
                }
                _bones[i].localPosition = p;
                // Every bone's rotation is reset so nothing carries over from the previous pose.
                _bones[i].localRotation = Quaternion.identity;
            }
            // the head: pitched, cocked back, jaw open
            Transform head = _bones[m.head];
            Vector3 hp = head.localPosition;
            hp.z -= _cock * 0.3f * s.head;
            head.localPosition = hp;
            // Cocking the head back adds 12° of pitch per unit on top of the head pitch.
            Quaternion hq = Quaternion.Euler(-_headPitch - 12f * _cock, 0f, 0f);
            if (hasLook && root != null)
            {
                Vector3 to = root.InverseTransformPoint(look) - hp;
                // The look can turn the head at most 35° away from its posed angle.
                if (to.sqrMagnitude > 1e-6f) hq = Quaternion.RotateTowards(hq, Quaternion.LookRotation(to.normalized, Vector3.up), 35f);
            }
            head.localRotation = hq;
            Transform jaw = _bones[m.jaw];
            // The jaw keeps its bind offset from the head, rotated with the head, and then opens
            // by up to 35° with gape.
            jaw.localPosition = hp + hq * (_bind.pos[m.jaw] - _bind.pos[m.head]);
            jaw.localRotation = hq * Quaternion.Euler(_gape * 35f, 0f, 0f);
            // legs: shoulder rides the body; foot walks the gait, tucked back when swimming
            for (int li = 0; li < 4; li++)
            {
                int b = m.leg0 + li * 3;
                float side = li % 2 == 0 ? -1f : 1f;
                // ph is this foot's phase relative to its own landing moment.
                float ph = Mathf.Repeat(_gait - FootPhase(li), 1f);
                float reach = 0.35f * s.trunk * 0.5f;
                Vector3 sh = _bind.pos[b]; sh.y += rise;
                Vector3 foot = _bind.pos[b + 2];
                if (speed > 0.02f && !floating)
                {
                    // For 75% of the cycle the planted foot slides back from +reach to −reach. In
                    // the last quarter it swings forward, lifted up to two leg radii.
                    foot.z += ph < 0.75f ? Mathf.Lerp(reach, -reach, ph / 0.75f) : Mathf.Lerp(-reach, reach, (ph - 0.75f) / 0.25f);
                    if (ph >= 0.75f) foot.y += s.legR * 2f * Mathf.Sin(Mathf.PI * (ph - 0.75f) / 0.25f);
                }
                // Tuck and air fold the foot back toward the flank, and the stronger of the two
                // wins.
                float fold = Mathf.Max(_tuck, _air);
                Vector3 tucked = sh + new Vector3(side * s.trunkW * 0.4f, -s.trunkH * 0.3f, -(s.crawlH + s.trunkH));
                foot = Vector3.Lerp(foot, tucked, fold);
                // The knee sits at the midpoint between shoulder and foot, pushed outward and
                // slightly up so the leg keeps its sprawl.
                Vector3 knee = Vector3.Lerp(sh, foot, 0.5f) + new Vector3(side * 0.3f * (s.crawlH + s.trunkH), 0.1f * s.crawlH, 0f);
                _bones[b].localPosition = sh;
                _bones[b + 1].localPosition = knee;
                _bones[b + 2].localPosition = foot;
            }
        }
    }
}
