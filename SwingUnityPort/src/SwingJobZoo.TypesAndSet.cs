/*
 * Holds the zoo job's nested state types, its fixed layout tables and the code that sets up and
 * resets the scene. Prepare builds trucks, cages and cats before the man arrives, one piece per
 * call. TakeTruck, TakeCage and TakeCat hand those spares over, or make fresh ones when a spare is
 * missing; StrikeSpares throws away what is left. Residents places five enclosure cats, and
 * ResidentsShort reports when one is missing or down. Reached moves the stage forward and
 * registers a checkpoint. That checkpoint's hook, Again, strikes everything and rebuilds from the
 * stored stage through Stand and Restore.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    /// <summary>
    /// The Zoo. Trucks back into the zoo with a lion, a tiger and a lioness, one to a cage,
    /// while five resident big cats lie, sit and pace in the enclosures around them.
    /// Trucks, cages and cats are made ahead of the man's arrival, and every checkpoint
    /// rebuilds the scene from the stage he reached.
    /// </summary>
    public sealed partial class SwingJobZoo : MonoBehaviour
    {
        /// <summary>
        /// Off is declared first, so it is the value a fresh Phase field holds. Because None shares
        /// Off's value, a test against either name matches the same state.
        /// </summary>
        enum Phase
        {
            Off,
            Film,
            Guard,
            Look,
            Out,
            Free,
            Chase,
            Passed,
            Failed,
            None = Off,     // SwingJobZoo.cs calls the job's off state None
        }

        /// <summary>
        /// None is declared last here, so a fresh Mode field holds Coming, not None.
        /// </summary>
        enum Mode { Coming, Roam, Stalk, AtHim, Bolt, Bound, Crated, Dead, Gone, None }

        // One van, one cage, one animal.
        sealed class Rig
        {
            public SwingVan truck;
            public SwingBigCatCage cage;
            public SwingBigCat cat;
            public bool loaded;
            public bool walking;
            public bool leaving;
            public bool gone;
            public bool stranded;
            public bool his;
            public bool cut;
            public bool soft;
            public bool warned;
            public bool let;
            public bool kept;
            public float leaveAt;
            public Vector3 end;
            public Man prey;
            public int kills;
            public bool away;
            public float huntAt;
            public float outAt;
        }

        sealed class Man
        {
            public SwingOpponent o;
            public bool military;
            public bool hot;
            public bool cutter;
            public bool byCat;
            /// <summary>
            /// Starts at -1, which is not an index into the three-entry _rigs array.
            /// </summary>
            public int rig = -1;
            public bool down;
            public bool calm;
            public float cutT;
            public float retargetAt;
            public Vector3 post;
            public Vector3 watch;
            public Man foe;
        }

        sealed class Prowler
        {
            public SwingBigCat.Kind kind;
            public SwingBigCat cat;
            public Mode mode;
            public bool resolved;
            public bool leaving;
            public bool webbed;
            public bool run;
            public bool exiting;
            public bool limp;
            public bool noted;
            public int gx, gz, px, pz;
            public float bind, hold;
            public float near = 999f;
            public float hitAt = -99f, webAt = -99f, cool, farT, scanAt, alertAt, growlAt, repathAt;
            public int holds, webs;
            public SwingBystanders.Civ prey;
            public Transform wrap;
            public SwingAnimalCatch grab;
        }

        /// <summary>A cat caught and not put down yet.</summary>
        sealed class Lifted
        {
            public SwingAnimalCatch grab;
            public SwingBigCat cat;
            public SwingStoryDamChopper ship;
        }

        /// <summary>One of the other enclosures: its name, its animals, a snake or eagles.</summary>
        sealed class RestCage
        {
            public string what;
            public SwingAnimalCatch grab;
            public SwingSnake snake;
            public float ph;
            public readonly List<Component> animals = new List<Component>(3);
            public readonly List<SwingRaptorRig> eagles = new List<SwingRaptorRig>(2);
            public readonly List<Vector3> perch = new List<Vector3>(2);
            public readonly List<float> perchYaw = new List<float>(2);
        }

        /// <summary>
        /// Its length of 3 bounds the hero's stages. StageWord names stages 1 and 2 "AFTER ATTACK
        /// n" and any stage from 3 up "THE TRUCKS OUT", and Restore caps _wave at 3.
        /// </summary>
        static readonly int[] WaveSize = { 4, 5, 6 };
        /// <summary>
        /// Index i matches lane i and spare slot i, so Prepare and TakeCat make the same kind for a
        /// slot, with seed 71 + i.
        /// </summary>
        static readonly SwingBigCat.Kind[] Cargo = { SwingBigCat.Kind.Lion, SwingBigCat.Kind.Tiger, SwingBigCat.Kind.Lioness };
        public static bool ChaseOn = true;
        static readonly Vector3[] Corners =
        {
            new Vector3(-13.5f, 0f, -20f), new Vector3(13f, 0f, -20f), new Vector3(8.5f, 0f, 30f), new Vector3(-8.5f, 0f, 30f),
        };
        static readonly Vector3[] Posts =
        {
            new Vector3(-9f, 0f, -4.5f), new Vector3(9f, 0f, -4.5f), new Vector3(-8.8f, 0f, 5f),
            new Vector3(8.8f, 0f, 5f), new Vector3(-2.8f, 0f, 14.5f), new Vector3(2.8f, 0f, 14.5f),
        };
        /// <summary>
        /// Same size as the tiger row in Rest.
        /// </summary>
        static readonly Vector3 CatCage = new Vector3(2f, 1.95f, 3.8f);
        static readonly (string, Vector3, float, float, float)[] Rest =
        {
            ("the wolves", new Vector3(3.2f, 1.5f, 2.6f), -7.5f, 0.5f, 0f),
            ("the bears", new Vector3(3.4f, 2f, 3.3f), 7.5f, 0.5f, 0f),
            ("the elephant", new Vector3(3.6f, 3.4f, 6.8f), 0f, 6.5f, 90f),
            ("the tiger", new Vector3(2f, 1.95f, 3.8f), -7.5f, 13f, 0f),
            ("the python", new Vector3(1.9f, 0.9f, 5.4f), 7.5f, 13f, 0f),
            ("the eagles", new Vector3(1.8f, 2.05f, 1.8f), 0f, 15f, 0f),
        };
        /// <summary>
        /// Read together by index, StepX and StepZ give the four axis steps: +x, -x, +z, -z.
        /// </summary>
        static readonly int[] StepX = { 1, -1, 0, 0 };
        static readonly int[] StepZ = { 0, 0, 1, -1 };

        /// <summary>The three truck lanes.</summary>
        static readonly float[] Lanes = { -5.5f, 0f, 5.5f };
        static readonly Vector3[] RingMarks = { new Vector3(8.5f, 0f, 22.5f), new Vector3(-8.5f, 0f, 22.5f), new Vector3(0f, 0f, 22f) };

        /// <summary>
        /// One rig per lane. Restore treats index 1 as the middle truck.
        /// </summary>
        readonly Rig[] _rigs = new Rig[3];
        readonly List<Man> _men = new List<Man>(24);
        readonly SwingJobHands _hands = new SwingJobHands();
        int _uLoaders = -1, _uGuards = -1, _uCrew = -1;
        readonly SwingChoice _choice = new SwingChoice { LeftColour = SwingChoice.Neutral, RightColour = SwingChoice.Neutral };
        readonly List<Prowler> _night = new List<Prowler>(3);
        readonly List<SwingBigCat> _letOut = new List<SwingBigCat>(2);
        readonly List<Lifted> _lifts = new List<Lifted>(3);
        readonly Queue<(string, string, string)> _says = new Queue<(string, string, string)>(8);
        int _hadSet = -1, _hadGun = -1;        // what MenAhead watched last
        float _teachUntil = -1f;
        readonly SwingAsk[] _teach = new SwingAsk[2];
        int _leftSayN = -1;
        readonly List<RestCage> _rest = new List<RestCage>(6);
        int _restAt = -1;
        readonly Dictionary<long, bool> _edges = new Dictionary<long, bool>(256);
        readonly List<Vector3> _wayOut = new List<Vector3>(48);
        readonly List<Vector3> _flee = new List<Vector3>(8);
        readonly List<SwingBigCat> _residents = new List<SwingBigCat>(5);   // the five resident big cats
        /// <summary>
        /// LetGo compares this with Time.frameCount, so letting go in the frame the job began
        /// strikes everything instead of failing the job.
        /// </summary>
        int _beganFrame = -1;
        readonly bool[] _freed = new bool[3];                // cat i got out
        readonly SwingVan[] _spareTrucks = new SwingVan[3];  // the equipment for truck 1..3, made ahead
        readonly SwingBigCatCage[] _spareCages = new SwingBigCatCage[3];   // and the cage still to come
        readonly SwingBigCat[] _spareCats = new SwingBigCat[3];             // the cat still to come

        internal static Transform Span(Transform to, float x0, float x1, float y0, float y1, float z0, float z1, Material m, bool solid = true, string name = "Part")
            => SwingLairKit.Span(to, x0, x1, y0, y1, z0, z1, m, solid, name);

        /// <summary>
        /// Unity's cylinder primitive is two units tall, so a y scale of tall/2 centred at y +
        /// tall/2 fills y up to y + tall. For example, tall 4 at y 1 is centred at 3 and spans 1 to
        /// 5.
        /// </summary>
        internal static void Round(Transform to, float x, float y, float z, float dia, float tall, Material m, string name = "Round")
            => SwingLairKit.Shape(to, PrimitiveType.Cylinder, new Vector3(x, y + tall * 0.5f, z), new Vector3(dia, tall * 0.5f, dia), m, Vector3.zero, name);

        /// <summary>
        /// Converts the set-local point with W and adds SetYaw to the given yaw. It then hooks
        /// CatDown and records the cat in _residents. The cat is returned so a caller can chain
        /// Pace onto it.
        /// </summary>
        SwingBigCat Resident(SwingBigCat.Kind k, Vector3 at, float yaw, SwingBigCat.Doing doing, int seed)
        {
            var cat = SwingBigCat.Make(k, transform, W(at), SetYaw + yaw, seed);
            cat.Do(doing);
            cat.onDown += CatDown;
            _residents.Add(cat);
            return cat;
        }

        /// <summary>Dresses the crew for the side they play.</summary>
        void DressSet(SwingSides.Side side)
        {
            if (_cloth == null) return;
            bool us = side != SwingSides.Side.Shark;
            _cloth.color = us ? new Color(0.16f, 0.22f, 0.14f) : new Color(0.12f, 0.2f, 0.3f);
            _clothTrim.color = us ? new Color(0.86f, 0.8f, 0.6f) : new Color(0.7f, 0.76f, 0.8f);
        }

        void Residents()                      // five big cats in the enclosures
        {
            // how and yaw are read by position, one entry for each of the five Resident calls
            // below.
            SwingBigCat.Doing[] how = { SwingBigCat.Doing.Lie, SwingBigCat.Doing.Sit, SwingBigCat.Doing.Stand, SwingBigCat.Doing.Lie, SwingBigCat.Doing.Sleep };
            float[] yaw = { 90f, 50f, 0, -70f, 30f };
            // Strikes the current residents first, so calling Residents again replaces them
            // instead of stacking a second set.
            StrikeResidents();
            Resident(SwingBigCat.Kind.Lion, new Vector3(-14.8f, 0.5f, 1.4f), yaw[0], how[0], 31);
            Resident(SwingBigCat.Kind.Lioness, new Vector3(-14f, 0f, 6.5f), yaw[1], how[1], 32);
            // This tiger paces along x = 13.2, between z -3.5 and z 1.2 in set coordinates.
            Resident(SwingBigCat.Kind.Tiger, new Vector3(13.2f, 0f, -2f), yaw[2], how[2], 33).Pace(W(13.2f, 0f, -3.5f), W(13.2f, 0f, 1.2f));
            Resident(SwingBigCat.Kind.Tiger, new Vector3(14.4f, 0f, 9.8f), yaw[3], how[3], 34);
            Resident(SwingBigCat.Kind.Lioness, new Vector3(-8.2f, 0.1f, -15), 30f, how[4], 35);
        }

        /// <summary>True once the set is placed and a resident is missing or down.</summary>
        bool ResidentsShort
        {
            get
            {
                if (!_placed) return false;
                if (_residents.Count < 5) return true;
                foreach (var b in _residents) if (b == null || b.Down) return true;
                return false;
            }
        }

        /// <summary>
        /// Strikes every resident still alive and empties the list, so ResidentsShort reads true
        /// afterwards.
        /// </summary>
        void StrikeResidents()
        {
            foreach (var b in _residents) if (b != null) b.Strike();
            _residents.Clear();
        }

        /// <summary>
        /// The set-local position is added only when _placed is true, and _t is printed in whole
        /// seconds.
        /// </summary>
        void Note(string what)
        {
            var me = _motor != null ? _motor.transform.position : Vector3.zero;
            Debug.Log($"[SWING] job · the zoo · {what} · {_phase}, stage {_stage}, him at {me:F1}"
                + (_placed ? $" ({L(me):F1} in the set)" : "")
                + $", {_t:0} s");
        }

        Vector3 StagePoint => _job.ringAt;

        /// <summary>
        /// Registers the label, StagePoint and reversed facing with SwingJobs.Stage, with Again as
        /// the hook run on returning to the checkpoint.
        /// </summary>
        void Checkpoint()
            => SwingJobs.Stage(StageWord, StagePoint, StageYaw, Again);

        /// <summary>
        /// Only moves forward. An equal or lower stage is ignored, so a repeated trigger does not
        /// register the checkpoint again.
        /// </summary>
        void Reached(int stage)
        {
            if (stage <= _stage) return;
            _stage = stage;
            Checkpoint();
            Note("a checkpoint");
        }

        /// <summary>
        /// Hero stages are 0 "THE FIRST ATTACK", then 1 and 2 "AFTER ATTACK n", then "THE TRUCKS
        /// OUT". Otherwise stage 0 is "THE CAGES", and stage 2, for example, reads "2 OF 3 LOOSE".
        /// </summary>
        string StageWord
        {
            get
            {
                if (Hero)
                {
                    if (_stage == 0) return "THE FIRST ATTACK";
                    return _stage < WaveSize.Length ? $"AFTER ATTACK {_stage}" : "THE TRUCKS OUT";
                }
                return _stage == 0 ? "THE CAGES" : $"{_stage} OF {_rigs.Length} LOOSE";
            }
        }

        /// <summary>
        /// Faces the other way from the set's own yaw.
        /// </summary>
        float StageYaw => SetYaw + 180f;

        /// <summary>Back onto the checkpoint, with the scene rebuilt from the stage he reached.</summary>
        void Again()
        {
            // The stage is kept aside and put back because StrikeAll may change _stage.
            int at = _stage;
            StrikeAll();
            if (_stage != at) _stage = at;
            _t = 0f;
            // The enclosure cats are rebuilt only when one is gone or down; otherwise the ones
            // standing stay.
            if (ResidentsShort) { StrikeResidents(); Residents(); }
            Stand(); Restore();
            // Enters Film and then ends it at once with _cut set, so a retry skips the opening
            // film.
            Go(Phase.Film);
            _cut = true; FilmEnd();
            // Registered again because StrikeAll ran before this point.
            Checkpoint();
            Note("again, from the stage");
        }

        /// <summary>Hold-to-leave's hook.</summary>
        void LetGo()
        {
            // Ignored when the job is off. When SwingJobs is covered, or the job began this frame,
            // everything is struck without a failure card.
            if (_phase == Phase.Off) return;
            if (SwingJobs.Covered || Time.frameCount == _beganFrame) { StrikeAll(); return; }
            if (!Live) return;
            if (Chasing) ChaseOff(false);
            // _cardAt is set back by CardFor plus one second, so the card's shown time has already
            // run out by one second.
            Go(Phase.Failed); _failed = null; _cardAt = Time.unscaledTime - CardFor - 1f;   // card already gone
            StopMusic(); Note("let go");
        }

        void Restore()
        {
            // The middle rig is the one _picked refers to.
            var mine = _rigs[1];
            if (_picked != 0 && mine != null) ShutTheMiddleTruck(true);
            // In hero play, _wave follows the stage, capped at three. Choice 2 empties the middle
            // cage: it is shut and marked loaded and away, and its cat is struck.
            if (Hero)
            {
                _wave = Mathf.Min(_stage, WaveSize.Length);
                if (_picked == 2 && mine != null && mine.cage != null)
                {
                    mine.let = true; mine.cage.opened = null; mine.cage.Loading(false);
                    mine.cage.Open(false); mine.loaded = true; mine.away = true;
                    if (mine.cat != null) mine.cat.Strike();
                    mine.cat = null;
                }
                return;
            }
            // Otherwise choice 1 keeps the middle cat, unless it already got out. Each rig whose
            // cat got out has its cage shut and its cat struck, so it stays empty after a retry.
            if (_picked == 1 && mine != null && !_freed[1]) mine.kept = true;
            for (int i = 0; i < _rigs.Length; i++)
            {
                if (!_freed[i]) continue;
                var r = _rigs[i];
                r.cage.opened = null; r.cage.Loading(false); r.cage.Open(false);
                r.loaded = true; r.away = true;
                if (r.cat != null) r.cat.Strike();
                r.cat = null;
            }
        }

        /// <summary>Makes the trucks, cages and cats ahead of the man's arrival, one piece per call.</summary>
        void Prepare(Vector3 me)
        {
            // Runs on every fifth frame only, and only while the job is off, still to do, within
            // PrepAt of _o on the ground plane, and with no army, job or finished trucks.
            if (!_todo || _phase != Phase.Off || Time.frameCount % 5 != 0
                || Flat(me - _o) > PrepAt || SwingArmy.Active || _madeTrucks || SwingJobs.Running) return;
            // Each call builds one piece and returns. Missing trucks come first, then each lane's
            // cage followed by its cat. For example, three trucks and three cage-and-cat pairs
            // take nine calls, which is 45 frames, before MenAhead runs.
            int n = _spareTrucks.Length;
            for (int i = 0; i < n; i++)
            {
                if (_spareTrucks[i] != null && _spareTrucks[i].root != null) continue;
                float before = Time.realtimeSinceStartup;
                var stand = MakeTruck(i);
                if (stand == null) return;
                // Marked uninitialized while it waits as a spare; TakeTruck sets it back to true.
                stand.initialized = false;
                _spareTrucks[i] = stand;
                Note($"truck {i + 1} made ahead in {(Time.realtimeSinceStartup - before) * 1000f:0} ms");
                return;
            }
            for (int i = 0; i < _spareCages.Length; i++)
            {
                if (_spareCages[i] == null)
                {
                    _spareCages[i] = SwingBigCatCage.Make(transform, Ground(W(Lanes[i], 0f, TrailerZ)),
                        Quaternion.Euler(0f, SetYaw, 0f), true);
                    // Kept inactive until TakeCage shows it.
                    _spareCages[i].gameObject.SetActive(false);
                    return;
                }
                if (_spareCats[i] == null)
                {
                    _spareCats[i] = SwingBigCat.Make(Cargo[i], transform, Ground(W(Lanes[i], 0f, -11.2f)), SetYaw, 71 + i);
                    _spareCats[i].gameObject.SetActive(false);
                    return;
                }
            }
            MenAhead();
        }

        /// <summary>One truck at lane i.</summary>
        SwingVan MakeTruck(int i)
        {
            // i % 2 alternates the truck variant across lanes, so lanes 0 and 2 match.
            var stand = SwingArmyTrucks.Make(false, i % 2, Ground(W(Lanes[i], 0f, 9f)), SetYaw);
            if (stand == null || stand.root == null) return null;
            // The label offset is divided by U, and each side gets its own yaw: -90 on the right,
            // LeftAt on the left.
            foreach (float sx in new[] { -1f, 1f })           // both sides
                Label(stand.root, "MILITARY", new Vector3(sx * 7.6f, 15.6f, -11.3f) / U, sx > 0f ? -90f : LeftAt, 0.5f, new Color(0.88f, 0.86f, 0.74f));
            return stand;
        }

        /// <summary>Take truck i made ahead, or make it now.</summary>
        SwingVan TakeTruck(int i)
        {
            var stand = _spareTrucks[i];
            // The slot is cleared before use, so one spare is never handed out twice.
            _spareTrucks[i] = null;
            // A spare whose root has been destroyed is dropped and a new truck is made.
            if (stand != null && stand.root != null) { stand.initialized = true; return stand; }
            return MakeTruck(i);
        }

        SwingBigCatCage TakeCage(int i)
        {
            var stand = _spareCages[i];
            _spareCages[i] = null;
            // A spare cage only needs to be shown again, since it was made at this lane's trailer
            // spot.
            if (stand != null) { stand.gameObject.SetActive(true); return stand; }
            return SwingBigCatCage.Make(transform, Ground(W(Lanes[i], 0f, TrailerZ)), Quaternion.Euler(0f, SetYaw, 0f), true);
        }

        SwingBigCat TakeCat(int i, Vector3 feet)
        {
            var stand = _spareCats[i];
            _spareCats[i] = null;
            if (stand != null)
            {
                stand.gameObject.SetActive(true);
                // The spare was made at the lane's waiting point, so it is moved to the given feet
                // before it is returned.
                stand.Place(feet, SetYaw);
                return stand;
            }
            return SwingBigCat.Make(Cargo[i], transform, feet, SetYaw, 71 + i);
        }

        void StrikeSpares()
        {
            // Cages are destroyed and cats struck; the truck slots are only cleared.
            for (int i = 0; i < _spareTrucks.Length; i++)
            {
                if (_spareCages[i] != null) Destroy(_spareCages[i].gameObject);
                if (_spareCats[i] != null) _spareCats[i].Strike();
                _spareCages[i] = null; _spareCats[i] = null; _spareTrucks[i] = null;
            }
        }
    }
}
