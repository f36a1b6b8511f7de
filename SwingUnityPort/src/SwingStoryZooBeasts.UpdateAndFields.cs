/*
 * Each frame, Update does nothing while a replay is playing and clamps the time step. Until the
 * scene is built, it retries building every half second and skips all animal work. Once built, it
 * samples the player position once and advances each animal, thrown object and record in a fixed
 * order. The remaining declarations are the state those steps share: path cursors, thrown lumps,
 * per-animal records, glass-pane geometry and the state enums.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryZooBeasts : MonoBehaviour
    {
        public enum Who { Lion, Silverback, Crocodile }
        /// <summary>
        /// Both tables have three entries, one per Who value in enum order; the silverback cage is
        /// scaled by 1.4, giving (3.36, 3.36, 3.64).
        /// </summary>
        static readonly float[] OutAfter = { 0.4f, 1.2f, 0.8f };
        static readonly Vector3[] CageOf =
        {
            new Vector3(2f, 1.95f, 3.8f),
            new Vector3(2.4f, 2.4f, 2.6f) * 1.4f,
            new Vector3(1.6f, 1f, 4.6f),
        };

        // ------------------------------------------------------------------
        void Update()
        {
            if (SwingReplay.Replaying) return;
            // A long frame, say 0.2 s, advances the simulation by only 0.05 s; a zero or negative
            // step, as when time is stopped, returns before anything moves.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 0f) return;
            // In this state the monkey is stepped even before the build succeeds.
            if (_monkeySt == MonkeySt.NoWay) StepMonkey(dt, Him);
            if (!_built)
            {
                // The retry countdown uses unscaled time; after a failed Build the next attempt
                // waits 0.5 s, and no animal is stepped until one attempt succeeds.
                _tryAt -= Time.unscaledDeltaTime;
                if (_tryAt > 0f) return;
                _tryAt = 0.5f;
                if (!Build(false)) return;
            }
            // The player position is read once, so every step in this frame sees the same value.
            Vector3 me = Him, feet = HimFeet;
            StepLion(dt, me);
            StepLioness(dt, me);
            StepApe(dt, me);
            StepCroc(dt, me);
            StepSwimmer(dt, me);
            StepMonkey(dt, me);
            StepThrown(dt, me);
            StepBooks(dt, me);
        }

        // ------------------------------------------------------------------
        // Level of detail for an animal by its distance to the player:
        // under 45 m full, under 110 m medium, beyond that low.
        static int CatLod(Vector3 p, Vector3 me)
        {
            // Squared distances are compared with squared thresholds to avoid a square root; at 50
            // m, 2500 is at least 2025 but below 12100, so the result is 1.
            float d = (p - me).sqrMagnitude;
            return d < 45f * 45f ? 0 : d < 110f * 110f ? 1 : 2;
        }

        // ------------------------------------------------------------------
        readonly Vector3[] _ring = new Vector3[4];
        readonly List<Rung> _rungs = new List<Rung>(8);
        struct Rung { public Vector3 p; public bool leap; }

        readonly List<int> _chain = new List<int>(6);
        readonly List<int> _tops = new List<int>(4);

        int _lionDir = 1;

        readonly Trail _crocWay = new Trail();
        int _crocHeadK = -1;

        readonly Trail _apeWay = new Trail();
        int _apeTop = -1;

        readonly Lump[] _lumps = new Lump[2];

        readonly bool[] _scareOn = new bool[3];
        readonly List<Vector3> _apeHolds = new List<Vector3>(10);

        /// <summary>
        /// NaN marks a yaw with no value yet; every comparison with NaN is false, so it must be
        /// tested with float.IsNaN.
        /// </summary>
        float _apeYaw = float.NaN;
        readonly List<Vector3> _apeHops = new List<Vector3>(10);
        float _apeBeatT0 = -1f;
        readonly bool[] _apeHit = new bool[2];

        readonly Vector3[] _swimWay = new Vector3[5];

        // ------------------------------------------------------------------
        float _monkeyNoWayAt = -1f;
        /// <summary>
        /// Uses the same NaN convention as _apeYaw.
        /// </summary>
        float _monkeyYaw = float.NaN;
        int _monkeyStep = 1;
        float _monkeySmokeT = -1f;

        readonly bool[] _scared = new bool[3];

        // ------------------------------------------------------------------
        // The three animals the class has to catch.
        readonly Book[] _b =
        {
            new Book { who = Who.Lion,        name = "the lion" },
            new Book { who = Who.Silverback,   name = "the silverback" },
            new Book { who = Who.Crocodile,    name = "the crocodile" },
        };

        readonly List<Vector3> _marks = new List<Vector3>(16);

        readonly Pane[] _pane = new Pane[3];

        readonly List<Roof> _roofs = new List<Roof>(6);
        struct Roof { public Vector3 stand; public Bounds over; }

        public static bool MonkeyLives = true;

        public static bool DartsBySpec = true;
        public static readonly float[] Darts = { 1f, 3f, 2f };

        public static bool SwimmerOnEntry = true;

        public static bool GlassThudOwn, SparkOwn;

        /// <summary>
        /// Returns true only when neither cutscene is playing.
        /// </summary>
        static readonly Func<bool> NotInAFilm = () => !SwingCutscene.Playing && !SwingIntroCutscene.Playing;

        // ------------------------------------------------------------------
        sealed class Trail
        {
            public int at;
            /// <summary>
            /// Done becomes true once the cursor reaches the point count; reading Next at that
            /// point indexes past the list and throws.
            /// </summary>
            public bool Done => at >= pts.Count;
            public Vector3 Next => pts[at];
            /// <summary>
            /// Empties the points and rewinds the cursor together, so a reused trail starts from
            /// its first new point.
            /// </summary>
            public void Clear()
            {
                pts.Clear();
                at = 0;
            }
            public readonly List<Vector3> pts = new List<Vector3>(12);
        }

        sealed class Lump
        {
            public Transform t;
            public Vector3 v;
            public Vector3 spin;
            public bool flying;
            public bool held;
            public bool hit;
        }

        sealed class Book
        {
            public Who who;
            public string name;
            public SwingGoreBody body;
            public SwingAnimalCatch grab;
            public Transform mark;
            public Func<Vector3> where;
            public bool released;
            public bool caught;
            public bool dead;
            public bool limp;
            public bool charging;
            public int darts;
            public Vector3 at;
            public bool hasAt;
            public float closing;
            public float outAt = -1f;
        }

        struct Pane
        {
            public bool ok;
            public Vector3 a;
            public Vector3 along;
            public Vector3 inward;
            public float len;
            public float y0;
            public float y1;
            public float floor;

            /// <summary>
            /// Depth and Along project the XZ offset from a onto a direction and ignore height;
            /// with a at the origin, inward (0,0,1) and p (3,5,2), Depth is 2.
            /// </summary>
            public float Depth(Vector3 p) => (p.x - a.x) * inward.x + (p.z - a.z) * inward.z;

            public float Along(Vector3 p) => (p.x - a.x) * along.x + (p.z - a.z) * along.z;

            /// <summary>
            /// Inverts the projections: it steps s along and depth inward from a, then replaces the
            /// height with y instead of adding to it.
            /// </summary>
            public Vector3 At(float s, float depth, float y)
            {
                Vector3 p = a + along * s + inward * depth;
                p.y = y;
                return p;
            }
        }

        enum ApeSt
        {
            None, Top, Still, Down, ToGlass, Beat, Chest, Back, Den, ToFood,
            /// <summary>
            /// Hunt shares Door's value, so the two are indistinguishable in any comparison or
            /// switch.
            /// </summary>
            Eat, Door, Out, ToRoof, Climb, Roof, ComeDown, Charge, Blow, Caged, Hunt = Door,
        }

        enum CrocSt
        {
            None, Rest, Wait, Still, Lunge, OnGlass, Slide, ToFood, Feed, Door,
            /// <summary>
            /// Hunt again equals Door.
            /// </summary>
            Out, Settle, Ambush, HuntLunge, HuntBack, Caged, Hunt = Door,
        }

        enum LionSt
        {
            None, Lair, Still, Charge, Leap, AtGlass, Pace, ToFood, Eat, Door,
            /// <summary>
            /// Hunt equals Door and Eating equals Eat.
            /// </summary>
            Out, Prowl, Stare, Charging, Pounce, Bolt, Caged, Hunt = Door, Eating = Eat,
        }

        enum MonkeySt
        {
            None, Ready, NoWay, Climb, Run, ToBox, Fiddle, Perch, Pull, Jolt,
            /// <summary>
            /// Idle and Unborn are both None, and Done is Gone, so the default field value counts
            /// as all three.
            /// </summary>
            Up, Flee, Over, Gone, Idle = None, Unborn = None, Done = Gone,
        }

        /// <summary>
        /// Idle is None and Gone is Done.
        /// </summary>
        enum SwimSt { None, Ready, Pass, Away, Done, Idle = None, Gone = Done }
    }
}
