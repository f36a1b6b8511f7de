using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>The rival's brain — a direct port of `SwingVillain.gd`.</summary>
    public sealed partial class SwingRival : MonoBehaviour
    {
        [Tooltip("The blue rival — the one who fights back properly and respawns.")]
        public bool rivalEnabled = true;

        readonly SwingRigRagdoll _rag = new SwingRigRagdoll();
        readonly SwingRivalAnim.Memory _animMemory = new SwingRivalAnim.Memory();
        /// <summary>The fat the car has shed in the melt. Stand-up width is always
        /// measured against the original — the reforge has to put back what it
        /// took off, and the figure really is narrower now.</summary>
        float _takenSize = 2.5f;
        /// <summary>Which brawl stage a crumple is currently playing, so a hard
        /// enough car can knock the body down THROUGH it.</summary>
        int _struckStage = -1;

        /// <summary>What it is animating with RIGHT NOW — for the rig's telltale.</summary>
        string _doing = "";

        /// <summary>What a car does to them — only when it takes hits at all.</summary>
        public void CarStruck(Transform car, Vector3 vel)
        {
            // A rival that doesn't take hits ignores cars entirely, so no gore call is made for
            // it.
            if (!Takes) return;
            // The last argument is evaluated only when called, so it reads the hip node if the
            // body is ragdolling by then, or a point 6 above pos if not; both results are divided
            // by U.
            SwingCarGore.StruckRival(car, vel, pos / U, Flesh, Cloth, Ruined,
                () => (mode == "ragdoll" ? _rag.N[0].pos : pos + Vector3.up * 6f) / U);
        }

        // ── Ragdoll entry and exit ───────────────────────────────────────
        public void GoRagdoll(
            float nx,
            float nz,
            float force,
            float dur,
            float? up = null,
            int hurtJoint = -1)
        {
            // A second hit while already ragdolling is ignored, so it never restarts the timer or
            // recaptures the pose mid-fall.
            if (mode == "ragdoll") return;
            // Normalise the push direction, e.g. (3, 4) becomes (0.6, 0.8). A zero direction keeps
            // nl at 1 to avoid dividing by zero, which leaves nx and nz at 0 and the facing at
            // Atan2(0, 0) = 0.
            float nl = Mathf.Sqrt(nx * nx + nz * nz);
            if (nl < 0.0001f) nl = 1f;
            nx /= nl; nz /= nl;
            mode = "ragdoll";
            ragdollT = dur;
            ragdollFall = 0f;
            // Punch state is cleared so that no half-thrown punch resumes after the getup.
            punchT = 0f;
            punchStage = 0;
            punchHit = false;
            aiCool = 1.8f;
            cd = 0.3f;
            _ragdollFacingY = Mathf.Atan2(nx, nz);   // the figure owns which way up it is now
            // Captured from the figure's CURRENT pose rather than resting prepared:
            // ragdoll is entered mid-stride, mid-throw, and blending it INTO rest
            // bends a limb that should go straight.
            grounded = false;
            if (_rig != null && _rig.RigBuilt)
            {
                _rag.Capture(_rig.ReadRagdollJointsSource());
                // With an explicit up, the vertical velocity starts at 0 and the lift goes to
                // Launch separately. Without one, the body leaves the ground at least 4 upward.
                Vector3 ragVel = new Vector3(
                    vel.x,
                    up.HasValue ? 0f : Mathf.Max(vel.y, 4f),
                    vel.z);
                _rag.Launch(ragVel, nx, nz, force, up);
                // The script names the joint it hit; straight on the chest when a
                // caller, not a wound, drove it.
                _rag.Think(new Vector3(nx, 0f, nz), force, hurtJoint, !Defeated,
                    up.HasValue, ChestPos);
            }
            else
            {
                // With no rig built, the hit only changes velocity. For example, force 50 adds 11
                // along the push and at least 9 upward unless up is given.
                vel.x += nx * force * 0.22f;
                vel.z += nz * force * 0.22f;
                vel.y = Mathf.Max(vel.y, up ?? force * 0.18f);
            }
        }

        void StepRagdoll(float dt)
        {
            // ragdollFall climbs from 0 to 1 over FadeFor seconds and is capped there.
            ragdollFall = Mathf.Min(1f, ragdollFall + dt / FadeFor);
            ragdollT = Mathf.Max(0f, ragdollT - dt);
            if (_ragLive)
            {
                // Everything else holds still while the body is being thrown.
                _rag.Advance(dt);
                // The flag is cleared at once so this branch runs only once per recovery.
                if (_rag.Brain.Recovered && !Defeated)
                {
                    // Rose again mid-fall — the arch settles and the tumble stops
                    // answering the player, back under the body's own recovery.
                    _rag.Brain.Recovered = false;
                    Vector3 hip = _rag.N[0].pos;
                    pos = new Vector3(hip.x, LimpGround(hip), hip.z);
                    // A hips-to-node-1 span under 0.15 horizontally gives no reliable direction,
                    // so the facing is left as it was.
                    Vector3 dh = _rag.N[1].pos - hip;
                    if (Mathf.Sqrt(dh.x * dh.x + dh.z * dh.z) > 0.15f)
                        facing = Mathf.Atan2(dh.x, dh.z);
                    vel = Vector3.zero;
                    grounded = true;
                    ragdollT = 0f;
                    mode = "backoff";
                    aiCool = Mathf.Max(aiCool, LeaveUp);
                    return;
                }
                // Following the hips keeps the loop's camera on it — a body yanked
                // sideways by a car stays in view, not a standstill that leaves.
                Vector3 t = _rag.N[0].pos;
                pos = new Vector3(t.x, LimpGround(t), t.z);
                vel = Vector3.zero;
                grounded = true;
                // Full presence from the first frame of contact, so the light goes
                // green at once, not two frames in.
                ragdollFall = 1f;
                // Held down while it still has fight in it; standing once it gives out.
                if (ragdollT <= 0f && !Defeated && _rag.motion < 0.3f || (ragdollT <= 0f && !Defeated && _rag.age > 4f))
                {
                    Vector3 dh = _rag.N[1].pos - _rag.N[0].pos;
                    if (Mathf.Sqrt(dh.x * dh.x + dh.z * dh.z) > 0.15f)
                        facing = Mathf.Atan2(dh.x, dh.z);
                    getupT = GetupDur;
                    mode = "getup";
                }
                return;
            }
            // On the path without a rig, the rival waits until it has landed and slowed below 3.
            if (ragdollT <= 0f && !Defeated && grounded && vel.magnitude < 3f)
            {
                getupT = GetupDur;
                mode = "getup";
            }
        }

        /// <summary>
        /// The node simulation runs only while a built rig is present and the mode is ragdoll.
        /// </summary>
        bool _ragLive => _rig != null && _rig.RigBuilt && mode == "ragdoll";

        /// <summary>The body as the live script left it — limb centers in world
        /// metres, hips at ground, torso length carried in metres. Proportion is
        /// the caller's to set once.</summary>
        void Present(float dt)
        {
            // Worked example at sp 25: runK is 0.5 and sprintK is 0 (below 36), so stanceFrac is
            // 0.61 − 0.09 = 0.52.
            float sp = Mathf.Sqrt(vel.x * vel.x + vel.z * vel.z);
            float runK = Mathf.Clamp01((sp - 15f) / 20f);
            float sprintK = Mathf.Clamp01((sp - 36f) / WalkOffSpeed);
            // Same arithmetic as on the player — the visible sum of both phases.
            float stanceFrac = 0.61f - runK * 0.18f - sprintK * MostOfHim;
            float stepLen = Mathf.Min(5.8f, _rig.strideBase + sp * _rig.strideCoefficient);
            float stride = sp * stanceFrac / (2f * Mathf.Max(FadeFor, stepLen));
            // The phase rate is clamped to 1..28 on the ground and is 0 in the air, so the walk
            // cycle freezes while airborne.
            float phaseRate = grounded
                ? Mathf.Clamp(stride, 1f, 28f)
                : 0f;
            // Below 0.5 speed the phase doesn't advance, so the legs hold their current step.
            if (grounded && sp > 0.5f)
                _walkPhase += phaseRate * dt;

            // While ragdolling the pose comes from the nodes alone. The root stays unrotated, and
            // facing is not applied.
            if (mode == "ragdoll")
            {
                // 15 nodes, geometry carried over from the body already on stage —
                // an A-pose would make the joints judge a body that is not there.
                _root.position = pos / U;
                _root.rotation = Quaternion.identity;
                _rig.PoseFromRagdoll(_rag);
                return;
            }

            // The swing the body is actually making — read fresh every frame.
            var swp = SwingPoseNow();
            // With no player transform, the player position falls back to the rival's own, which
            // makes the fight distance 0.
            var st = new SwingRivalAnim.State
            {
                PositionSource = pos,
                VelocitySource = vel,
                PlayerPositionSource = _playerT ? _playerT.position * U : pos,
                Facing = facing,
                WalkPhase = _walkPhase,
                HitTime = hitT,
                PunchTime = punchT,
                PunchStage = punchStage,
                Grounded = grounded,
                Mode = mode,
                Swing = swp,
            };
            SwingRivalAnim.Apply(_rig, st, _animMemory, dt);

            // As getupT drains, u goes from 0 to 1 and b is its smoothstep, e.g. u 0.25 gives b
            // 0.156 and u 0.5 gives b 0.5. Because each frame lerps nodes that were already moved,
            // they close in faster than b alone would suggest.
            if (mode == "getup" && _rig.RigBuilt)
            {
                // Getting up blends the ragdoll nodes onto the animated pose over
                // the getup time.
                Vector3[] target = _rig.ReadRagdollJointsSource();
                float u = 1f - Mathf.Clamp01(getupT / GetupDur);
                float b = u * u * (3f - 2f * u);
                // The loop stops at 15 nodes or the length of the target array, whichever comes
                // first.
                for (int jd = 0; jd < 15 && jd < target.Length; jd++)
                {
                    var n = _rag.N[jd];
                    n.pos = Vector3.Lerp(n.pos, target[jd], b);
                    // prev is set equal to pos, so the nodes carry no displacement between pos and
                    // prev into a later step.
                    n.prev = n.pos;
                }
                _root.position = pos / U;
                _root.rotation = Quaternion.identity;
                _rig.PoseFromRagdoll(_rag);
            }
        }

        float _rideSince = -1f;
        float _rideSwipeAt = -1f;
        float _pourFor = -1f;
        float _scSwipeAt = -1f;
        int _scDir = 1;
        float _scRunTo = -1f;
        float _twRiseSpeed = 18f;
        int _faceLast = -1;
        readonly HashSet<int> _faceTried = new HashSet<int>();
        float _twSpin = 1f;
        float _twBrawlUntil = -9f;
        int _twPerch = -1;
        int _phase = 1;
        float _engagedSince = -1f;
        float _lastEngaged = -99f;
        float _dispatchAt = -99f;
        float _hurtAtRetreat = 1f;
        int _dressedAs = 1;
        Act _lastAttack = Act.Rest;
        bool _swingLeap = true;
        /// <summary>
        /// There are seven slots, one per entry of ManPlain.
        /// </summary>
        readonly int[] _manCount = new int[7];
        readonly float[] _manW = new float[7];
        int _dressingAs = 1;

        public float health = 1.0f * 6f, villainSkill = 0.5f;   // meters: street mode starts at 1.0, roster fights at 0.5
        bool _rivalEnabledApplied = true;                        // survives the sidecar's OPEN reset — see Start()/ApplyRivalEnabled
        public bool grounded = true;
        public string mode = "approach";
        public float aiCool = 0.5f;
        public float staggerDur = 0.38f;

        public static int StreetMost = 6;   // Street worked them up to six

        static readonly List<Vector3> _way = new List<Vector3>(8);

        public static int VillainMan = 1;
        public static readonly string[] VillainNames = { "THE SHARK MAN", "THE COLONEL" };
        public static float VillainHard = 1f;
        public static float VillainHealth = 24f;    // the roster's flat count — street has its own
        public static bool MayFly = true, MayClimb = true, MaySpray = true,
            MaySlam = true, MayChange = true,       // may take the size at all — a wall, not a weight
            MayMegas = true,                        // the bursts themselves: a bogey (5) may take the size, not burst — 8 acts it
            MaySwing = true;                        // only man 2 (the Colonel) swings; nobody else has it
        public static int VillainAnimals = 16;      // Colonel's fatigue pick per feature (Anim.keyOf)

        static readonly Stopwatch _dressClock = new Stopwatch();

        /// <summary>
        /// Slot 0 is null, and _phase starts at 1.
        /// </summary>
        static readonly Act[][] Cycle =
        {
            null,
            new[] { Act.Brawl, Act.Slam, Act.Spray },
            new[] { Act.Spray, Act.Fly, Act.Change, Act.Slam },
            new[] { Act.Spray, Act.Slam, Act.Fly, Act.Spray, Act.Change },
        };

        static readonly float[] ChaseOff = { 4.5f, 1.5f, 0f };   // Street's distance-based share switch

        /// <summary>
        /// The weights add up to exactly 1.00 (0.12 + 0.34 + 0.24 + 0.08 + 0.08 + 0.07 + 0.07).
        /// </summary>
        static readonly float[] ManPlain = { 0.12f, 0.34f, 0.24f, 0.08f, 0.08f, 0.07f, 0.07f };   // 0 mugger, 1 lunker, 2 agile, 3 tophalf, 4 bottomhalf, 5 bogey, 6 bruiser

        static readonly UnityEngine.Color Apex = new UnityEngine.Color(0.95f, 0.78f, 0.38f);

        static readonly RaycastHit[] _sightHits = new RaycastHit[16];

        public static readonly Color Cloth = new Color(0.07f, 0.07f, 0.08f);  // SLATE — the rig.json's near-black, just clear of its own base

        public sealed class TowerSet
        {
            public Vector3 mid;      // shaft centre at ground
            public float deck;       // the hold height — kept on any rung
            public Bounds tower;     // footprint + head: climbing from inside the upright pulls back to a point above it
            public Vector3 turnAt;    // every building ends —
            public Func<Vector3, Vector3> onCrown;   // roof land: the pass lands on the CURRENT deck, not overhead — a difference only on a rung, which is where the roof catch happens
            public Vector3 axis = Vector3.forward;   // the run, ground-level
            public float ringR = 18f;
            public float halfW = 10f;                // along the run
            public readonly List<Bounds> faces = new List<Bounds>(12);   // the sides with no roof — only they get flown across
            public readonly List<Vector3> route = new List<Vector3>(8);
            public readonly List<Vector3> perches = new List<Vector3>(32);
            public bool street;                      // Liberty Street: refinements on, sprays below, where — a tower with perches is climbed, its route out of reach is not
            public int man = 1;                      // a bare route builds whose body here — street worked them up toward six
            public bool onTracks;      // rides roll to a stop, as on the real tracks
            public float endBelow;     // clearing this end floors the line
            public Action<Vector3> onManOut, onLast;
            public int sprays = 4, kind = 11, kind2 = -1;
            public float formShare = 0.2f;
            public float hurtEnds = 0.4f;
        }

        enum Act { Chase, Brawl, Spray, Slam, Climb, Roof, Fly, Travel, ToOpen, Change, Giant, Unchange, Rest, Enter, Swing }
        enum Giant { None, Grow, Out, Shrink, Leave }   // the roster's oversized run — Fortress entry

        /// <summary>What the rival is doing over its hard count, so the read is one name.</summary>
        enum Move { None, Leap, Climb, Fly, Dive, Swing }

        /// <summary>Liberty Street's sequence — one bout, then a run, repeating
        /// from Wait. While Running it does not choose between the three: the
        /// school has to go down the stairs, the spans, and land at the van.</summary>
        enum Sc { Wait, Bout, Run }
        enum Tw { Hidden, Hold, Breath, Go, Perched, Tell, Pour, ToTurn, Swell, Gone, Form, Last, Rise }   // portico's three — the rest belong to the real thing
    }
}
