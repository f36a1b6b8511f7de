/*
 * Runs a scripted subway job on the train held at station 0, from one persistent component that
 * registers the job and builds the scene only when Begin is called, apart from commuters built
 * ahead near the ring. Begin holds and runs the train, builds the fit-out, the tunnel and the
 * opposing units, and seats the commuters. Each Update then reads the player's position in the
 * train's local frame and, by Phase and step index, checks for falls, tunnel beams and the
 * triggers that lead through the last car, the middle car, the roof, the front car and the next
 * train. The cars behind the front one move as one block through the _strand offset, which PS,
 * InStranded and SetStrand all read, so riders, opponents and loose props are carried whenever it
 * changes. Each step records who is still up so a retry can restage from that step, and Strike
 * tears everything down and hands the train back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Swing.UnityPort
{
    /// <summary>THE SUBWAY HIJACK: a held train runs through the tunnel. The hero clears the
    /// hijackers car by car for the colonel, the villain clears the soldiers for the Shark Man;
    /// the roof is crossed under the tunnel's beams, the cars behind are uncoupled and the
    /// front car is braked at the controls. Then the next train comes up behind the stranded
    /// cars: their commuters are got out through the emergency exit, or the car is driven on.</summary>
    public sealed class SwingJobSubway : MonoBehaviour
    {
        /// <summary>
        /// World-to-local scale: Local multiplies a world offset by it, and local measures are
        /// divided by it to place things in the world, so 22 local units span 22 / 6.76 ≈ 3.25
        /// world units.
        /// </summary>
        const float U = 6.76f;

        /// <summary>
        /// The station whose train is held, passed to Hold, TakeOver, HeldPoint and the other
        /// held-train calls.
        /// </summary>
        const int Station = 0;
        /// <summary>
        /// Running speed handed to RunHeld while the job runs; SendBack also uses it as the spacing
        /// between the men it sends.
        /// </summary>
        const float RunMps = 18f;
        /// <summary>
        /// Second argument to RunHeld when the whole train brakes to a stop.
        /// </summary>
        const float BrakeFor = 5f;
        /// <summary>
        /// Seconds after _cardAt before Eyes may put the job away; OnTrain also uses it as the side
        /// margin beyond half the car width.
        /// </summary>
        const float CardFor = 4.5f;
        /// <summary>
        /// Seconds he may spend outside OnTrain before the step fails; also used as the film fade
        /// length and as a small height in many points.
        /// </summary>
        const float OffFor = 0.3f;
        /// <summary>
        /// Seconds into the last-car step before that car's unit is sent back through the door for
        /// him.
        /// </summary>
        const float BackAfter = 3f;
        /// <summary>
        /// Seconds into the front-car step before the front car's men are let go, even if none of
        /// them has been hit.
        /// </summary>
        const float FreeAfter = 1.2f;
        const float BeamWarn = 2f;
        /// <summary>
        /// Seconds the "beam's gone over" prompt stays up after a beam is seen to pass.
        /// </summary>
        const float ByFor = 1.2f;

        /// <summary>
        /// Step numbers, matching StepWord; the switches below use the literal values.
        /// </summary>
        const int StepLast = 0;
        const int StepMiddle = 1;
        const int StepRoof = 2;
        const int StepFront = 3;
        const int StepNext = 4;

        /// <summary>
        /// Unit numbers, indexing Posts, UnitName and _units alike.
        /// </summary>
        const int UBack = 0;
        const int UMiddle = 1;
        const int UFront = 2;
        const int UDriver = 3;

        /// <summary>
        /// Heading in degrees about the vertical, with +z as 0 and +x as 90: (1, 0, 0) gives 90 and
        /// (0, 0, -1) gives 180.
        /// </summary>
        static float Yaw(Vector3 d) { return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg; }

        /// <summary>
        /// Step names by step number, for the HUD, the staging and the log.
        /// </summary>
        static readonly string[] StepWord =
        { "THE LAST CAR", "THE MIDDLE CAR", "THE ROOF", "THE FRONT CAR", "THE NEXT TRAIN" };

        /// <summary>
        /// Unit labels by unit number, given to AddUnit and used in the log when a unit can't be
        /// fully manned.
        /// </summary>
        static readonly string[] UnitName =
        { "the two who come back", "the middle car", "the front car", "the man at the controls" };

        // The men's places on the running train, per unit: car, across, along the car.
        static readonly Vector3[][] Posts =
        {
            new Vector3[] { new Vector3( 1f, -4.5f, -64f), new Vector3( 1f,  4.5f, -59f) },
            new Vector3[] { new Vector3( 1f, -6f, -40f), new Vector3( 1f,  6f,  18f), new Vector3( 1f, -6f,  52f) },
            new Vector3[] { new Vector3( 2f,  6f, -54f), new Vector3( 2f, -6f, -14f), new Vector3( 2f,  6f,  14f) },
            new Vector3[] { new Vector3( 2f, -7f,  64.6f) },
        };

        /// <summary>
        /// A point on the held train, with car -1 standing for the train as a whole: Local measures
        /// from P(-1, 0, 0, 0). This ignores the strand; PS adds it for the cars behind.
        /// </summary>
        static Vector3 P(int car, float x, float y, float z)
        { return SwingSubwayTrain.HeldPoint(Station, car, x, y, z); }

        /// <summary>
        /// Unit z direction the held train faces, taken from the sign of HeldSign; a sign of zero
        /// counts as forward along +z.
        /// </summary>
        static Vector3 Fwd
        { get { return new Vector3(0f, 0f, SwingSubwayTrain.HeldSign >= 0 ? 1f : -1f); } }

        /// <summary>
        /// The current station spec's train dimensions, read afresh on every use.
        /// </summary>
        static SwingStationSpec.Train T
        { get { return SwingSubway.Spec.train; } }

        /// <summary>
        /// Local z just past car g: its centre plus half a car and half the coupling gap. Moving 2
        /// past Gangway(0) below height 20 ends step 0, and 2 past Gangway(1) ends step 2.
        /// </summary>
        static float Gangway(int g)
        { return T.CarZ(g) + T.carLength * .5f + T.carGap * .5f; }

        /// <summary>
        /// Cleared at the top of each Update and set only by Press when it puts up this job's
        /// interact prompt, so it tells other code whether that prompt belongs to this job this
        /// frame.
        /// </summary>
        public static bool OwnsY { get; private set; }

        /// <summary>
        /// Strand offsets behind the train: with Fwd at +z, HiddenZ is -75 and ApartZ is -16; with
        /// Fwd at -z both flip sign.
        /// </summary>
        float HiddenZ { get { return -Fwd.z * HiddenBack; } }
        float ApartZ { get { return -Fwd.z * StandApart; } }

        const float StandApart = 16f;
        const float HiddenBack = 75f;
        /// <summary>
        /// Length of the single brake shot in BrakeFilmWhole.
        /// </summary>
        const float CutPull = 3.4f;
        /// <summary>
        /// Cap on how far the cars behind fall back while the coupling film plays, before
        /// CutFilmEnd snaps them to HiddenZ.
        /// </summary>
        const float CutShown = 34f;
        /// <summary>
        /// Second argument to RunHeld when the front car alone brakes.
        /// </summary>
        const float BrakeTo = 3.4f;
        /// <summary>
        /// Passed to the next train's Begin when the next-train step starts.
        /// </summary>
        const float NextFor = 35f;
        /// <summary>
        /// Passed to the next train's Hurry once no commuter is left in the stranded cars.
        /// </summary>
        const float NextHurry = 6f;
        const float LostD = 1f;
        /// <summary>
        /// Amount given to SwingMorality.Help for each good act here; PlayFilm also uses it as a
        /// camera offset.
        /// </summary>
        const float SavedR = 1.5f;
        /// <summary>
        /// How far the next train's hit shoves the stranded cars forward; also a side margin in
        /// UpThrough and OnRoof, and an along offset for the controls marker.
        /// </summary>
        const float Lurch = 2.5f;
        /// <summary>
        /// Delay before the cut cars start falling back, and the length of the lurch after the hit.
        /// </summary>
        const float LurchFor = 0.35f;

        /// <summary>
        /// Outfit preset and skin colour per commuter, picked by commuter number modulo the table's
        /// length.
        /// </summary>
        static readonly (int outfit, string skin)[] RiderLooks =
        {
            (35, "#E0B898"), (38, "#6B4A32"), (25, "#C9A27E"), (24, "#8A5A3C"), (17, "#E8C4A0"),
        };
        /// <summary>
        /// Each commuter's seat, packed like Posts: x is the car, y is across and its sign sets his
        /// facing, z is along the car. The index is the number at the end of his name, which
        /// RiderIndex reads back.
        /// </summary>
        static readonly Vector3[] RiderAt =
        {
            new Vector3(1f,  8.4f, -56f), new Vector3(1f, -8.4f,  26f), new Vector3(1f,  8.4f,  29f),
            new Vector3(2f,  8.4f, -30f), new Vector3(2f, -8.4f,   2f),
        };
        /// <summary>
        /// The controls' across and along offsets, measured from the centre of car 2 in AtControls;
        /// the markers measure them from the last car instead.
        /// </summary>
        static readonly Vector3 Controls = new Vector3(-7f, 0f, 63.5f);

        /// <summary>
        /// The one live instance: set in Boot and Awake, cleared by Fresh and by OnDestroy of that
        /// same instance.
        /// </summary>
        static SwingJobSubway _it;
        SwingJobs.Job _job;
        SwingPlayerMotor _motor;
        SwingPlayerCombatState _state;
        SwingProceduralRig _rig;
        Phase _phase;
        SwingSides.Side _side;
        int _step;
        /// <summary>
        /// Owns the opposing units: hiring, manning, freeing, holding and counting them all go
        /// through it.
        /// </summary>
        readonly SwingJobHands _hands = new SwingJobHands();
        /// <summary>
        /// Handle per unit from AddUnit, -1 when there is none; every use checks for -1 first.
        /// </summary>
        readonly int[] _units = { -1, -1, -1, -1 };
        /// <summary>
        /// Commuters placed for the running job; ClearRiders destroys them.
        /// </summary>
        readonly List<SwingActor> _riders = new List<SwingActor>(5);
        /// <summary>
        /// Commuters built ahead, hidden and ghosted, taken first by CastRiders.
        /// </summary>
        readonly List<SwingActor> _spareRiders = new List<SwingActor>(5);
        /// <summary>
        /// Scratch list of opponents, cleared before and after each use so no caller sees another's
        /// contents.
        /// </summary>
        readonly List<SwingOpponent> _up = new List<SwingOpponent>(12);
        /// <summary>
        /// The living men's anchors scaled back to world, handed to the fit-out each frame.
        /// </summary>
        readonly List<Vector3> _walking = new List<Vector3>(12);
        /// <summary>
        /// The groups of steps BuildSteps makes, destroyed together by ClearSteps.
        /// </summary>
        readonly List<GameObject> _steps = new List<GameObject>(8);
        /// <summary>
        /// Foot points of the steps off the train, filled by BuildSteps.
        /// </summary>
        readonly List<Vector3> _boardAt = new List<Vector3>(8);
        /// <summary>
        /// Tops of the track steps at the held station, for the nearest "steps up" marker.
        /// </summary>
        readonly List<Vector3> _tracksAt = new List<Vector3>(2);
        /// <summary>
        /// Unscaled times before which the player search and the once-a-second ring check may run
        /// again.
        /// </summary>
        float _findAt, _lookAt;
        float _t, _stepT;
        /// <summary>
        /// Which side of the track the ring and the platform are on, -1 or 1; it changes only when
        /// he stands near the bumper past the track's half width.
        /// </summary>
        float _ringSide = -1f;
        /// <summary>
        /// _cardAt is when the pass or fail card went up; _offFor counts seconds off the train.
        /// </summary>
        float _cardAt, _offFor;
        float _aheadAt, _spareAt;
        float _wantedAt;
        /// <summary>
        /// Once-per-attempt flags for the running train: each is reset in Begin or Restage and set
        /// the first time its event happens.
        /// </summary>
        bool _todo, _wanted, _backSent, _chainSaid, _controlsSaid, _middleFreed, _frontFreed;
        bool _opened, _darkLifted, _painted;
        /// <summary>
        /// The reason the job failed, or null.
        /// </summary>
        string _failed;
        SwingCutscene _film;
        SwingSides.Side _spareFor;
        SwingSides.Side _warmFor;
        int _warmed;
        SwingJobSubwayFit _fit;
        SwingJobSubwayTunnel _tunnel;
        /// <summary>
        /// Record taken at the start of the current step; Restage uses it only when retrying that
        /// same step.
        /// </summary>
        Began _began;
        float _reachAt;
        bool _coverNear;
        float _outFor;
        SwingInput _input;
        SwingJobSubwayNext _next;
        SwingOpponentDirector _dir;
        bool _cut, _cutting, _quietCut, _couplingSaid;
        bool _trainHit, _hitDone, _settled, _driving, _wayOut, _runOver;
        /// <summary>
        /// _strand is the cars behind's offset along z in world units, 0 while coupled; _cutAt and
        /// _hitAt time the cut and the hit.
        /// </summary>
        float _strand, _cutAt, _hitAt;
        float _lurchT = -1f, _lurchFrom;
        float _screamAt, _driveAt;
        float _driveTravel, _driveFrom;
        /// <summary>
        /// Commuters lost and saved at the next train; the _paid counts record how many morality
        /// entries have gone out, so Settle pays each only once.
        /// </summary>
        int _lost, _saved, _paidLost, _paidSaved;
        /// <summary>
        /// Per commuter number: _told once sent for the exit, _gone once through it and removed.
        /// </summary>
        readonly bool[] _told = new bool[5];
        readonly bool[] _gone = new bool[5];
        readonly List<Vector3> _walkers = new List<Vector3>(6);

        /// <summary>
        /// Who was up when a step began: living men per unit, and which commuters by number were
        /// seated and standing.
        /// </summary>
        sealed class Began
        {
            public int step;
            public bool chain;
            public readonly int[] men = new int[4];
            public readonly bool[] riders = new bool[5];
        }

        /// <summary>
        /// Off is idle; Film, Run, Brake and Next are live; Out waits for him to leave after a win;
        /// Passed and Failed wait to be put away.
        /// </summary>
        enum Phase
        {
            Off = 0,
            Film = 1,
            Run = 2,
            Brake = 3,
            Next = 4,
            Out = 5,
            Passed = 6,
            Failed = 7,
        }

        /// <summary>
        /// Men across all posts: 2 + 3 + 3 + 1 = 9, the number CanHire must allow before the job
        /// may start.
        /// </summary>
        static int TotalMen
        {
            get { int n = 0; foreach (Vector3[] a in Posts) n += a.Length; return n; }
        }

        /// <summary>
        /// Military is the hero's side; any other side plays the villain's.
        /// </summary>
        bool Hero { get { return _side == SwingSides.Side.Military; } }
        /// <summary>
        /// The job is in play from the opening film until it passes or fails.
        /// </summary>
        bool Live { get { return _phase != Phase.Off && _phase != Phase.Passed && _phase != Phase.Failed; } }

        string Who { get { return Hero ? "THE COLONEL" : "THE SHARK MAN"; } }

        /// <summary>
        /// Clears the statics before scenes load, so a play session without a domain reload starts
        /// with no instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _it = null; OwnsY = false; }

        /// <summary>The hijack job exists from the moment the game does: its object waits
        /// for the player instead of being built when a train arrives.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // A second call finds _it already set and builds nothing.
            if (_it != null) return;
            GameObject go = new GameObject("~SwingJobSubway");
            // Kept across scene loads; the job waits on this one object for the whole session.
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingJobSubway>();
            // Eyes is handed to SwingJobEyes, which calls it to put the job away.
            go.AddComponent<SwingJobEyes>().look = _it.Eyes;
        }

        void Awake()
        {
            _it = this;
            // No OnGUI layout pass is needed for this component.
            useGUILayout = false;
        }

        void Start()
        {
            // The job table entry: Begin starts it, running reports Live, LetGo aborts it and
            // Blocked says why it can't start.
            _job = new SwingJobs.Job
            {
                key = "swing.job.subway", name = "THE SUBWAY HIJACK", begin = Begin,
                running = delegate { return Live; }, abort = LetGo, blocked = Blocked,
            };
            SwingJobs.Register(_job);
        }

        /// <summary>
        /// Music stops if the object is disabled mid-job.
        /// </summary>
        void OnDisable() { StopMusic(); }

        void OnDestroy()
        {
            // Only the live instance tears the job down and clears _it.
            if (_it != this) return;
            if (_phase != Phase.Off) Strike();
            _it = null;
        }

        /// <summary>
        /// Why the job can't start now, or null when it can.
        /// </summary>
        string Blocked()
        {
            if (_motor == null || !SwingSubwayTrain.HasLine) return "THE SUBWAY ISN'T READY YET";
            if (SwingSubwayTrain.Riding) return "NOT FROM ON A TRAIN";
            if (!_hands.CanHire(TotalMen)) return "THE SUBWAY ISN'T READY YET";
            // Until the spare commuters are built and the bodies preloaded it waits, but once he
            // has been within the ring's reach for 20 seconds it starts regardless.
            if ((_spareRiders.Count < RiderAt.Length || !_painted) && (!_wanted || Time.unscaledTime - _wantedAt < 20f))
                return "ONE MOMENT  ·  THE TRAIN IS GETTING READY";
            return null;
        }

        /// <summary>
        /// Train-local position: the offset from the train's reference point, scaled by U, so
        /// Local(world) / U is back in world units.
        /// </summary>
        static Vector3 Local(Vector3 world)
        { return (world - P(-1, 0f, 0f, 0f)) * U; }

        /// <summary>
        /// The default skin with outfit and skin colour set, and clothing colour, headgear, facial
        /// hair, medals and parts stripped.
        /// </summary>
        static SwingCharacterSkinData Dressed(int outfit, string skin)
        {
            SwingCharacterSkinData d = SwingCharacterSkin.Default();
            d.outfitPreset = outfit;
            d.skinColor = skin;
            d.clothingColor = "";
            d.headgear = 0;
            d.facialHair = 0;
            d.medals = 0;
            d.parts.Clear();
            return d;
        }

        /// <summary>
        /// Built at the station hidden and ghosted, parented to this object; CastRiders shows and
        /// places it.
        /// </summary>
        SwingActor MakeRider(int i)
        {
            (int outfit, string skin) p = RiderLooks[i % RiderLooks.Length];
            SwingActor a = SwingActor.Create("The hijack's commuter " + i,
                Dressed(p.outfit, p.skin), SwingSubwayTrain.StationPoint(Station, 0, 0f, 0f), 90f);
            a.transform.SetParent(transform, true);
            a.Show(false);
            a.ghost = true;
            return a;
        }

        /// <summary>Builds the spare commuters one at a time and preloads the bodies of the
        /// side the player is on, while he is near the job's ring.</summary>
        void PrepareCast()
        {
            // One step every quarter second, building at most one commuter per call, so all five
            // take about a second.
            if (Time.unscaledTime < _spareAt) return;
            _spareAt = Time.unscaledTime + 0.25f;
            if (_spareRiders.Count < RiderAt.Length) _spareRiders.Add(MakeRider(_spareRiders.Count));
            SwingSides.Side t = SwingJobs.SideNow;
            // A change of side invalidates the preloaded bodies.
            if (t != _spareFor) { _spareFor = t; _painted = false; }
            // Ahead is asked at most twice a second until it reports the bodies ready.
            if (!_painted && Time.unscaledTime >= _aheadAt)
            {
                _aheadAt = Time.unscaledTime + 0.5f;
                _painted = _hands.Ahead(t == SwingSides.Side.Shark
                    ? new[] { SwingArmyBodies.Look.Swat }
                    : new[] { SwingArmyBodies.Look.Crew, SwingArmyBodies.Look.CrewHelmet });
            }
        }
        /// <summary>
        /// Warms one commuter look per call; Update calls it at most once a second while he is
        /// wanted, so all five are warmed over about five seconds, restarting if his side changes.
        /// </summary>
        void WarmCast()
        {
            SwingSides.Side t = SwingJobs.SideNow;
            if (t != _warmFor) { _warmFor = t; _warmed = 0; }
            if (_warmed < RiderLooks.Length)
            {
                SwingCharacterSkin.Warm(Dressed(RiderLooks[_warmed].outfit, RiderLooks[_warmed].skin));
                _warmed++;
            }
        }

        void MakeUnits()
        {
            SwingArmyBodies.Look look = Hero ? SwingArmyBodies.Look.Crew : SwingArmyBodies.Look.Swat;
            for (int u = 0; u < Posts.Length; u++)
            {
                List<Vector3> pts = new List<Vector3>(Posts[u].Length);
                // Posts pack car, across and along into x, y and z; the height given to P is left
                // at 0.
                foreach (Vector3 m in Posts[u]) pts.Add(P((int)m.x, m.y, 0f, m.z));
                // The front car's men wear helmets on the hero's side.
                SwingArmyBodies.Look l = u == 3 || u == 2
                    ? (Hero ? SwingArmyBodies.Look.CrewHelmet : SwingArmyBodies.Look.Swat) : look;
                // The driver faces forward and every other unit faces back, towards the rear where
                // he comes aboard.
                _units[u] = _hands.AddUnit(UnitName[u], pts, Yaw(u == 3 ? Fwd : -Fwd), l);
            }
        }

        /// <summary>
        /// Fills each unit to the count given, skipping missing units and zeros; a short fill is
        /// only logged.
        /// </summary>
        void Man(int[] men)
        {
            for (int u = 0; u < _units.Length; u++)
            {
                if (_units[u] < 0 || men[u] <= 0) continue;
                int got = _hands.Fill(_units[u], men[u], true, true);
                if (got < men[u])
                    Log(string.Format("{0}: {1} of {2} (nobody free for the rest)", UnitName[u], got, men[u]));
            }
        }

        void Ready(SwingActor a)
        {
            a.transform.SetParent(transform, true);
            // Held at its height, slowed to a walk and kept upright while riding the train.
            a.keepHeight = true;
            a.slowestSteps = .5f;   // a walk on a train, never a run
            if (a.Rig != null) a.Rig.postureLift = SwingSideJobs.Upright;
            // An empty callback, so the commuter runs nothing on that event.
            a.notHisRound = delegate { };
        }

        // The commuters, at their seats; alive, when given, leaves out those already lost.
        void CastRiders(bool[] alive)
        {
            for (int i = 0; i < RiderAt.Length; i++)
            {
                if (alive != null && i < alive.Length && !alive[i]) continue;
                SwingActor a;
                // Spares built ahead are used first; new ones are built only when they run out.
                if (_spareRiders.Count > 0)
                {
                    a = _spareRiders[0];
                    _spareRiders.RemoveAt(0);
                }
                else a = MakeRider(i);
                Vector3 at = RiderAt[i];
                // A seat on the positive side faces -90 degrees and one on the negative side faces
                // 90, so each faces across the aisle.
                a.Place(PS((int)at.x, at.y, 0f, at.z), at.y > 0f ? -90f : 90f);
                a.Show(true);
                a.ghost = false;
                Ready(a);
                a.HandsUp(true, .45f);
                a.onDown = RiderDown;
                // Renamed so RiderIndex reads back the seat number, whichever spare was taken.
                a.name = "The hijack's commuter " + i;
                _riders.Add(a);
            }
        }

        void ClearRiders()
        {
            foreach (SwingActor a in _riders)
                if (a != null) { SwingReplay.Ghost(a.gameObject); Destroy(a.gameObject); }
            _riders.Clear();
        }

        /// <summary>
        /// The commuter number is the text after the last space of the name: "The hijack's commuter
        /// 3" gives 3; a null actor or an unparsable name gives -1, which every caller skips.
        /// </summary>
        int RiderIndex(SwingActor a)
        {
            if (a == null) return -1;
            string n = a.name;
            int d = n.LastIndexOf(' '), i;
            return d >= 0 && int.TryParse(n.Substring(d + 1), out i) ? i : -1;
        }

        /// <summary>
        /// Living men in a unit, 0 for a unit that doesn't exist.
        /// </summary>
        int Living(int u)
        { return _units[u] >= 0 ? _hands.Living(_units[u]) : 0; }

        int LivingAll
        {
            get { int n = 0; for (int u = 0; u < _units.Length; u++) n += Living(u); return n; }
        }

        /// <summary>
        /// Starts the job for a side. The train must be held first; then it is run, the fit-out and
        /// tunnel built, the cut state reset, the units hired and fully manned and the commuters
        /// seated, before the opening film plays and FilmEnd moves on to Run.
        /// </summary>
        void Begin(SwingSides.Side side)
        {
            if (_motor == null || !SwingSubwayTrain.HasLine)
                throw new InvalidOperationException("there is no line to hold a train on");
            // Beginning again over a job not yet Off tears the old one down first.
            if (_phase != Phase.Off) Strike();
            _side = side;
            _failed = null;
            _began = null;
            // Hold can refuse; the job then throws with the phase still Off.
            if (!SwingSubwayTrain.Hold(Station))
                throw new InvalidOperationException("the train can't be held just now");
            // The marks are set for a line running north; the job still runs the other way, with a
            // warning.
            if (SwingSubwayTrain.HeldSign < 0) Debug.LogWarning("[SWING] job · the subway hijack: the line runs south from the first station (the front is car 0): the marks assume north");
            SwingSubwayTrain.TakeOver(Station);
            SwingSubwayTrain.HeldDoorsShut(true, true);
            SwingSubwayTrain.RunHeld(RunMps, 0f);
            _fit = new SwingJobSubwayFit(Station, !Hero);
            _fit.Build();
            _tunnel = new SwingJobSubwayTunnel(Station);
            _tunnel.Build(transform);
            // The cut flags and strand are cleared before the units are made, so nothing starts
            // stranded.
            FreshCut();
            _hands.Begin(!Hero, false);
            MakeUnits();
            // Every post is manned at the start: 2, 3, 3 and 1 men.
            Man(new[] { Posts[0].Length, Posts[1].Length, Posts[2].Length, Posts[3].Length });
            CastRiders(null);
            _t = 0f;
            _step = 0;
            _stepT = 0f;
            _offFor = 0f;
            _backSent = _chainSaid = _controlsSaid = _middleFreed = _frontFreed = _opened = _darkLifted = false;
            _phase = Phase.Film;
            Log(string.Format("accepted, {0}: {1} men up, {2} commuters, the train running at {3:0} m/s",
                Hero ? "the hero's" : "the villain's", LivingAll, _riders.Count, RunMps));
            PlayFilm();
        }

        // --- the route ---------------------------------------------------------------------

        static Vector3 SpotOf(int step)
        {
            // Where he is put when a step is staged or retried; step 4 uses SpotNext and any other
            // number falls to step 0's spot in car 0.
            switch (step)
            {
                case 1: return P(1, 0f, OffFor, -62f);
                case 2: return P(1, 0f, 29.34f, 11f);
                case 3: return P(2, 2f, OffFor, 58.5f);
                case 4: return SpotNext;
                default: return P(0, 0f, OffFor, -58f);
            }
        }

        static Vector3 LookOf(int step)
        {
            // What he looks at from each step's spot; Mark turns the difference into the staged
            // heading.
            switch (step)
            {
                case 1: return P(1, 0f, 11f, 10f);
                case 2: return P(1, 0f, 39.04f, 70f);
                case 3: return P(2, -4f, 10f, 70f);
                case 4: return LookNext;
                default: return P(0, 0f, 11f, 10f);
            }
        }

        /// <summary>
        /// Sets the step, restarts its timer, runs the step's entry effects and records it for
        /// retries, in that order so the record sees the effects.
        /// </summary>
        void BeginStep(int step)
        {
            _step = step;
            _stepT = 0f;
            switch (step)
            {
                // Reaching the middle car lets its men and the last car's loose.
                case 1: FreeMiddle("he's in the middle car"); break;
                // On the hero's side the front car is cut loose the moment he reaches it; a retry
                // does it without the film.
                case 3: if (Hero) Uncouple(!_quietCut); break;
            }
            Mark(step);
            Log("step: " + StepWord[step]);
        }

        // Remembers who is still up at the start of a step, for a retry from there.
        void Mark(int step)
        {
            // The chain line's state is recorded so a retry from this step doesn't say it again.
            Began b = new Began { step = step, chain = _chainSaid };
            for (int u = 0; u < _units.Length; u++) b.men[u] = Living(u);
            // Every commuter starts as lost; only those found and standing are marked.
            for (int i = 0; i < b.riders.Length; i++) b.riders[i] = false;
            foreach (SwingActor a in _riders)
            {
                int i = RiderIndex(a);
                if (i >= 0 && i < b.riders.Length) b.riders[i] = a != null && !a.Down;
            }
            _began = b;
            // The step is staged with its spot and heading; a retry calls back into Restage with
            // the same step.
            SwingJobs.Stage(StepWord[step], SpotOf(step), Yaw(LookOf(step) - SpotOf(step)), () => Restage(step));
        }

        void Restage(int step)
        {
            // Nothing to restage once the job is torn down.
            if (_phase == Phase.Off || _fit == null || _tunnel == null) return;
            // The record applies only if it was taken at this step; otherwise full posts and all
            // commuters come back.
            Began b = _began == null || _began.step != step ? null : _began;
            // The next-train step has its own restage.
            if (step == 4) { RestageNext(b); return; }
            if (_film != null) _film.Stop(false);
            _film = null;
            _phase = Phase.Run;
            _hands.Again();
            // Rejoins the cars, dropping any strand and next train, before the men and commuters
            // are placed back.
            Recouple();
            int[] men = new int[_units.Length];
            for (int u = 0; u < men.Length; u++)
            {
                // Only the units still ahead of the step are manned again.
                bool stay = step == 0 || (step == 1 && u > 0)
                    || (step >= 2 && step <= 3 && (u == 2 || u == 3));
                // A kept unit gets its recorded count, or its full post count without a record; a
                // unit behind the step gets 0. From step 1, for example, unit 0 stays empty and
                // units 1 to 3 come back.
                men[u] = !stay ? 0 : b != null ? b.men[u] : Posts[u].Length;
            }
            Man(men);
            ClearRiders();
            CastRiders(b != null ? b.riders : null);
            _fit.Reset();
            if (_state != null) _state.EndKnockdown();
            SwingSubwayTrain.HeldDoorsShut(true, true);
            SwingSubwayTrain.RunHeld(RunMps, 0f);
            // He is put at the step's spot, and the tunnel is told to clear ahead of that spot at
            // the running speed.
            SwingJobCut.Put(_motor, SpotOf(step), LookOf(step));
            _tunnel.ClearAhead(SpotOf(step), 3f, RunMps);
            _chainSaid = b != null && b.chain;
            // Past step 0 the last car's unit is not sent back again.
            _backSent = step > 0;
            _middleFreed = false;
            _frontFreed = false;
            _controlsSaid = false;
            _offFor = 0f;
            // Resets the beam warning's passed-by tracking.
            _aheadWas = -1f;
            _byAt = -9f;
            StartMusic();
            _couplingSaid = false;
            _quietCut = true;   // a retry uncouples without its film
            BeginStep(step);
            _quietCut = false;
            Log("again from " + StepWord[step]);
        }

        /// <summary>
        /// A failure while live: a retry offered by SwingJobs keeps the job and only stops the
        /// music, coming back through Restage; with no retry the job fails.
        /// </summary>
        void Stumble(string why)
        {
            // Ignored when the job is over or a retry is already under way, so several failures in
            // one frame count once.
            if (!Live || SwingJobs.Retrying) return;
            Log("failed in " + StepWord[_step] + ": " + why);
            if (SwingJobs.Retry(why, true))
            {
                StopMusic();
                return;
            }
            Fail(why);
        }

        /// <summary>
        /// Abort from outside. After a win it just finishes; when covered, or during the opening
        /// film, it is torn down at once; otherwise it fails as QUIT.
        /// </summary>
        void LetGo()
        {
            if (_phase == Phase.Off) return;
            Log("let go" + (SwingJobs.Covered ? ", covered" : ", in his sight"));
            if (_phase == Phase.Out) { Done(); if (SwingJobs.Covered) Strike(); return; }
            if (SwingJobs.Covered || _phase == Phase.Film) { Strike(); return; }
            _phase = Phase.Failed;
            _failed = "QUIT";
            // Dated back by CardFor so Eyes may put it away as soon as nothing of it is seen.
            _cardAt = Time.unscaledTime - CardFor;
            Over();
        }

        void Log(string what)
        { Debug.Log("[SWING] job · the subway hijack: " + what + " · " + Where()); }

        /// <summary>
        /// A one-line account of where he is, for the log: train-local position, whether on the
        /// roof, in the train or on the tracks, the step, men up, speed, strand and power.
        /// </summary>
        string Where()
        {
            if (_motor == null) return "him unknown";
            Vector3 p = _motor.transform.position;
            if (!SwingSubwayTrain.HasLine || _phase == Phase.Off)
                return "him at " + p.ToString("F1");
            // Local divided by U gives world-scale distances from the train's reference point.
            Vector3 L = Local(p) / U;
            return string.Format("him at {0:F1}, {1:0.0} m along the train from its middle, {2:0.0} m across, {3:0.0} m over its deck",
                p, L.z, L.x, L.y)
                + (OnRoof(Local(p)) ? ", on the roof" : InTheTrain(p) ? ", in the train"
                    : SwingSubwayFloors.OnTheTracks(p) ? ", on the tracks" : "")
                + string.Format(", step {0}, {1} men up, the train at {2:0.0} m/s",
                    StepWord[_step], LivingAll, SwingSubwayTrain.HeldRun)
                + (_cut ? string.Format(", the cars behind {0:0} m back", Mathf.Abs(_strand)) : "")
                + ", with " + (SwingAbilityWheel.GunnerEnabled ? "GUNNER"
                    : SwingAbilityWheel.SuperSpeedActive ? "SPEED" : SwingAbilityWheel.NoAbility ? "NONE" : "a power");
        }

        // --- the cut ----------------------------------------------------------------------

        void PlayFilm()
        {
            // The opening film. Each spoken line's length, returned through its out value, sets
            // when the next shot starts: a 4-second first line puts the first cut at 0.5 + 4 + 0.5
            // = 5 seconds.
            List<SwingCutscene.Shot> shots = new List<SwingCutscene.Shot>();
            List<SwingCutscene.Cue> cues = new List<SwingCutscene.Cue>();
            List<SwingCutscene.Line> lines = new List<SwingCutscene.Line>();
            string key = Hero ? "job_subway_colonel_" : "job_subway_shark_";
            Color c = Hero ? new Color(.8f, .86f, .66f) : new Color(.62f, .78f, 1f);
            SwingStationSpec.Train t = T;
            SwingJobs.FilmSay(cues, lines, .5f, key + "train", Who,
                Hero
                    ? "The Shark Man's people have taken a train under the city. There are commuters aboard, and it isn't stopping."
                    : "The army is moving a night train under the city. My cargo is in its front car.",
                c, out float aboard0);
            float at = .5f + aboard0 + .5f;
            Vector3 cab = P(-1, 0f, 12f, t.halfLength);
            SwingCutscene.Shot shot0 = SwingJobs.FilmShot(0f, at, P(-1, 10f, 2f, t.halfLength + 120f), cab, 38f,
                "THE TRAIN", () => cab);
            shot0.eyeTo = Vector3.Lerp(shot0.eye, cab, .22f);
            shot0.hand = .12f;
            shots.Add(shot0);
            cues.Add(new SwingCutscene.Cue { at = .2f, sound = true, act = () => SwingSfx.Subway("subway_arrive", cab, 24f) });
            SwingJobs.FilmSay(cues, lines, at + OffFor, key + "aboard", Who,
                Hero
                    ? "You're on the last car. Work your way forward, car to car, and keep those people alive."
                    : "You're on the last car. Work your way forward, car to car. Their soldiers will be waiting.",
                c, out float aboard1);
            float tail = at + OffFor + aboard1 + .45f;
            Vector3 down = P(1, 0f, 10f, 30f);
            SwingCutscene.Shot shot1 = SwingJobs.FilmShot(at, tail - at, P(1, SavedR, 11f, -50f),
                down, 44f, "ABOARD", () => down);
            shot1.eyeTo = Vector3.Lerp(shot1.eye, down, .1f);
            shots.Add(shot1);
            SwingJobs.FilmSay(cues, lines, tail + OffFor, key + "front", Who,
                Hero ? "Take the man at the controls, and stop that train."
                     : "Take the man at the controls. Stop it where my people are waiting.",
                c, out float front0);
            float end = tail + OffFor + front0 + .6f;
            Vector3 head = P(2, -6f, 9.5f, 68f);
            SwingCutscene.Shot shot2 = SwingJobs.FilmShot(tail, end - tail, P(2, 7f, 11.5f, 42f),
                head, 36f, "THE FRONT", () => head);
            shot2.eyeTo = Vector3.Lerp(shot2.eye, head, .14f);
            shots.Add(shot2);
            // Hushes the music under the film; FilmEnd lifts it.
            SwingMusic.CueHush(true, "swing.job.subway");
            // FilmEnd runs when the film finishes; Update also calls FilmEnd if the film stops
            // playing without it.
            _film = SwingCutscene.Play("THE SUBWAY HIJACK", shots, cues, lines, () => down, FilmEnd)
                .Fades(OffFor, OffFor).Exposed();
        }

        void FilmEnd()
        {
            _film = null;
            SwingMusic.CueHush(false, "swing.job.subway");
            // Only the opening film moves the job to Run; a strike or restart during it leaves the
            // phase alone.
            if (_phase != Phase.Film) return;
            // He is put at the last car's spot before the running starts.
            SwingJobCut.Put(_motor, SpotOf(0), LookOf(0));
            _phase = Phase.Run;
            _t = 0f;
            StartMusic();
            BeginStep(0);
        }

        // --- the train stopping -------------------------------------------------------------

        void BrakeFilm()
        {
            // If the cars are still coupled here they are cut now, without a film, before the
            // brake film begins.
            if (!_cut) Uncouple(false);   // under the black
            BrakeFilmApart();
        }

        void BrakeFilmWhole()
        {
            // Brakes the whole train to a stop over BrakeFor, under a single shot.
            _phase = Phase.Brake;
            SwingSubwayTrain.RunHeld(0f, BrakeFor);
            List<SwingCutscene.Shot> shots = new List<SwingCutscene.Shot>();
            List<SwingCutscene.Cue> cues = new List<SwingCutscene.Cue>();
            List<SwingCutscene.Line> lines = new List<SwingCutscene.Line>();
            Color c = Hero ? new Color(.8f, .86f, .66f) : new Color(.62f, .78f, 1f);
            Vector3 look = P(2, -2f, 9f, 80f);
            SwingCutscene.Shot b0 = SwingJobs.FilmShot(0f, CutPull, P(2, 5f, 12f, 47f), look, 36f, "THE BRAKE", () => look);
            b0.eyeTo = Vector3.Lerp(b0.eye, look, .12f);
            shots.Add(b0);
            cues.Add(new SwingCutscene.Cue { at = .1f, sound = true, act = () => SwingSfx.Subway("air_brake", look, 14f) });
            cues.Add(new SwingCutscene.Cue { at = .4f, sound = true, act = () => SwingSfx.Subway("subway_screech", P(2, 0f, 2f, 40f), 22f) });
            SwingJobs.FilmSay(cues, lines, .8f, Hero ? "job_subway_colonel_brake" : "job_subway_shark_brake", Who,
                Hero ? "That's it. Bring her down easy." : "Gently. That cargo is mine.", c, out float brake0);
            Log("at the controls: the brake");
            _film = SwingCutscene.Play("THE BRAKE", shots, cues, lines, () => look, () => _film = null)
                .Fades(.2f, OffFor).Exposed();
        }

        // --- play ---------------------------------------------------------------------------

        void Update()
        {
            // Reset each frame; Press sets it again if it shows a prompt.
            OwnsY = false;
            // The player is looked up at most every two seconds until found, along with his combat
            // state, rig and input.
            if (_motor == null && Time.unscaledTime >= _findAt)
            {
                _findAt = Time.unscaledTime + 2f;
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor != null)
                {
                    _state = FindFirstObjectByType<SwingPlayerCombatState>();
                    _rig = _motor.GetComponentInChildren<SwingProceduralRig>();
                    _input = _motor.GetComponent<SwingInput>();
                }
            }
            if (_motor == null || _job == null) return;
            Vector3 me = _motor.transform.position;
            // Once a second: whether the job is on the list, and where its ring stands.
            if (Time.unscaledTime >= _lookAt)
            {
                _lookAt = Time.unscaledTime + 1f;
                _todo = SwingJobs.Todo("swing.job.subway") && SwingSubwayTrain.HasLine;
                if (!Live)
                {
                    Vector3 ring = Vector3.zero;
                    if (_todo)
                    {
                        float trackHalf = T.trackHalf;
                        Vector3 bumper = SwingSubwayTrain.StationPoint(Station, 0f, OffFor, 120f);
                        // Standing by the bumper (within 3 in height and 80 over the ground) and
                        // off the track, past its half width in local measure, sets which side the
                        // ring is on.
                        if (Mathf.Abs(me.y - bumper.y) < 3f && (me - bumper).sqrMagnitude < 80f * 80f
                            && Mathf.Abs(me.x - bumper.x) * U > trackHalf)
                            _ringSide = me.x < bumper.x ? -1f : 1f;
                        // The ring sits 38 past the track's half width on that side; a zero ring
                        // means no ring.
                        ring = SwingSubwayTrain.StationPoint(Station, _ringSide * (trackHalf + 38f), OffFor, 120f);
                    }
                    _job.ringAt = ring;
                    bool was = _wanted;
                    // Wanted while idle and within 150 of the ring; the moment it turns true is
                    // kept for Blocked's 20-second allowance.
                    _wanted = _phase == Phase.Off && ring != Vector3.zero
                        && (me - ring).sqrMagnitude < 150f * 150f;
                    if (_wanted && !was) _wantedAt = Time.unscaledTime;
                    if (_wanted) WarmCast();
                }
            }
            if (_phase == Phase.Off)
            {
                // Within 80 of the ring the cast is prepared ahead of a start.
                if (_todo && _job.ringAt != Vector3.zero
                    && (me - _job.ringAt).sqrMagnitude < 80f * 80f)
                    PrepareCast();
                return;
            }
            float dt = Time.deltaTime;
            // The tunnel and fit-out keep stepping in every phase but Off, including after the job
            // has passed or failed.
            if (_tunnel != null) _tunnel.Step(dt, SwingSubwayTrain.HeldRun);
            if (_fit != null)
            {
                _walking.Clear();
                _up.Clear();
                _hands.Up(-1, _up);
                // The living men's anchors, scaled back to world, for the fit-out.
                foreach (SwingOpponent o in _up) _walking.Add(o.anchor / U);
                _fit.Step(dt, me, _walking);
            }
            if (_tunnel != null && Camera.main != null)
                _tunnel.Heard(Camera.main.transform.position, P(-1, 0f, 0f, 0f), T.halfLength / U);
            // After the job, Passed and Failed only open up and wait, while Out also watches him
            // leave.
            if (_phase == Phase.Passed || _phase == Phase.Failed) { After(dt); return; }
            if (_phase == Phase.Out) { After(dt); StepOut(me, dt); StepWayOut(me); PostWayOut(me); return; }
            if (_phase == Phase.Film)
            {
                // Waits out the opening film; FilmEnd runs when it stops.
                if (_film != null && SwingCutscene.Playing) return;
                FilmEnd();
                return;
            }
            // While the coupling film plays only the strand moves.
            if (_cutting) { StepCutting(); return; }
            if (_phase == Phase.Next && _driving) { StepDriving(); return; }
            // Frozen while he is dead or a retry is pending.
            if (SwingPlayerDamage.Dead || SwingJobs.Retrying) return;
            if (dt <= 0f) return;   // a hit stops the clock
            _t += dt;
            _stepT += dt;
            _hands.Walks();
            // Passed a radius of half the train plus 12, plus however far the cars behind stand
            // off.
            _hands.Keep(P(-1, 0f, 0f, 0f), T.halfLength / U + 12f + Mathf.Abs(_strand));
            // If the line takes the held train away, the job can't go on.
            if (SwingSubwayTrain.HeldTrain != Station)
            {
                Fail("THE LINE WAS CLEARED");
                return;
            }
            if (_phase == Phase.Next)
            {
                StepNextTrain(me, dt);
                if (Live && !SwingJobs.Retrying && _phase == Phase.Next) PostNext(me);
                return;
            }
            Vector3 L = Local(me);
            // More than OffFor seconds off the train fails the step; any frame back on resets the
            // count.
            if (!OnTrain(L))
            {
                _offFor += dt;
                if (_offFor > OffFor) { Stumble("YOU CAME OFF THE TRAIN"); return; }
            }
            else _offFor = 0f;
            // A beam hit ends this frame's checks.
            if (Beam(me, L)) return;
            switch (_phase)
            {
                case Phase.Run:
                    StepRun(L);
                    break;
                case Phase.Brake:
                    // The brake film must finish and the train be nearly still before the
                    // next-train step begins.
                    if (_film == null && SwingSubwayTrain.HeldRun < .05f) Stopped();
                    break;
            }
            // The HUD is posted only while still live and not mid-retry, since the checks above
            // may have ended the job.
            if (Live && !SwingJobs.Retrying) Post(me, L);
        }

        /// <summary>
        /// Local box around the train: within half its width plus CardFor across, half its length
        /// plus 3 along, and from -2.5 to 51.04 in height.
        /// </summary>
        bool OnTrain(Vector3 L)
        {
            return Mathf.Abs(L.x) < T.carWidth * .5f + CardFor
                && Mathf.Abs(L.z) < T.halfLength + 3f && L.y > -2.5f && L.y < 51.04f;
        }

        // Up through the middle car's hatch.
        static bool UpThrough(Vector3 L)
        {
            // Above height 22 and within the car's width plus Lurch counts as having climbed out.
            return L.y > 22f && Mathf.Abs(L.x) < T.carWidth * .5f + Lurch;
        }

        static bool OnRoof(Vector3 L)
        {
            // Within one unit of the car's height or above it, over the train's footprint with
            // small margins.
            return L.y > T.carHeight - 1f && Mathf.Abs(L.z) < T.halfLength + 3f && Mathf.Abs(L.x) < T.carWidth * .5f + Lurch;
        }

        // In the train as it stands now: the whole train, or the front car and the stranded cars.
        bool InTheTrain(Vector3 me)
        {
            Vector3 L = Local(me);
            // Coupled, only the train's own box counts.
            if (_strand == 0f)
                return L.y > -2f && L.y < T.carHeight
                    && Mathf.Abs(L.x) < T.carWidth * .5f && Mathf.Abs(L.z) < T.halfLength;
            // The back end of the front car; with a strand only from there forward counts, plus
            // the stranded cars where they now stand.
            float near = T.CarZ(T.carCount - 1) - T.carLength * .5f;
            return (L.y > -2f && L.y < T.carHeight && Mathf.Abs(L.x) < T.carWidth * .5f
                    && L.z > near && L.z < T.halfLength)
                || InStranded(me, _strand);
        }

        bool AtControls(Vector3 L)
        {
            // The controls' spot in local measure: car 2's centre plus Controls.z along,
            // Controls.x across.
            Vector3 straight = new Vector3(Controls.x, 0f, T.CarZ(2) + Controls.z);
            // Within 9.5 across the floor and below height 8.
            return new Vector2(L.x - straight.x, L.z - straight.z).sqrMagnitude < 9.5f * 9.5f
                && L.y < 8f;
        }

        void StepRun(Vector3 L)
        {
            if (_cutting) return;
            // A hit on a waiting unit lets its car's men loose early.
            if (!_middleFreed && _units[1] >= 0 && _hands.AnyHit(_units[1])) FreeMiddle("one of them hit");
            if (!_frontFreed)
                if ((_units[2] >= 0 && _hands.AnyHit(_units[2])) || (_units[3] >= 0 && _hands.AnyHit(_units[3])))
                    FreeFront("one of them hit");
            switch (_step)
            {
                case 0:
                    // Lingering past BackAfter seconds in the last car sends that car's men back
                    // through the door for him.
                    if (!_backSent && _stepT > BackAfter) SendBack();
                    // Past the gangway below height 20, so walking through, not crossing on the
                    // roof.
                    if (L.z > Gangway(0) + 2f && L.y < 20f) BeginStep(1);
                    break;
                case 1:
                    // The chain is said once he is at the chained door, or once those two are down.
                    if (!_chainSaid && ((_fit.ChainedAt != Vector3.zero
                            && (_motor.transform.position - _fit.ChainedAt).sqrMagnitude
                                < 3.2f * 3.2f)
                        || Living(1) + Living(0) == 0))
                        SayChain();
                    // Climbing out through the hatch starts the roof.
                    if (UpThrough(L)) BeginStep(2);
                    break;
                case 2:
                    // Down past the next gangway below 20 is the front car.
                    if (L.z > Gangway(1) + 2f && L.y < 20f) BeginStep(3);
                    break;
                case 3:
                    if (!_frontFreed && _stepT > FreeAfter) FreeFront("he's down in the front car");
                    // With the front car clear, the villain must first cut the coupling; once cut,
                    // the controls line plays once and the standing commuters lower their hands.
                    if (Living(2) + Living(3) <= 0)
                    {
                        if (!_cut) { StepCoupling(_motor.transform.position); break; }
                        if (!_controlsSaid)
                        {
                            _controlsSaid = true;
                            SwingJobs.Speak(Hero ? "job_subway_colonel_controls" : "job_subway_shark_controls", Who,
                                Hero ? "That's all of them. The controls, son. Stop that train."
                                     : "That is all of them. The controls, please.");
                            foreach (SwingActor r in _riders)
                                if (r != null && !r.Down) r.HandsUp(false, .45f);
                            Log("the front car is clear: to the controls");
                        }
                        // Reaching the controls starts the brake.
                        if (AtControls(L)) BrakeFilm();
                    }
                    break;
            }
        }

        void SendBack()
        {
            // Marked sent even when the unit is missing, so it is tried once.
            _backSent = true;
            if (_units[0] < 0) return;
            _up.Clear();
            _hands.Up(_units[0], _up);
            // The unit is let loose and each standing man walked back: out of the middle car's
            // rear, into the last car's front, then down the aisle, the first on the -3.5 side and
            // the rest on +3.5, each RunMps further back, so the first stops at 38 and the second
            // at 20.
            _hands.Free(_units[0]);
            for (int i = 0; i < _up.Count; i++)
            {
                float side = i == 0 ? -3.5f : 3.5f;
                Vector3[] back = { P(1, side * .5f, 0f, -70f), P(0, side * .5f, 0f, 62f),
                    P(0, side, 0f, 38f - RunMps * i) };
                _hands.Send(_up[i], back, RunMps);
            }
            Log(string.Format("{0} come back through the door for him", _up.Count));
            _up.Clear();
        }

        /// <summary>
        /// Frees the middle car's and the last car's men once; later calls do nothing.
        /// </summary>
        void FreeMiddle(string why)
        {
            if (_middleFreed) return;
            _middleFreed = true;
            if (_units[1] >= 0) _hands.Free(_units[1]);
            if (_units[0] >= 0) _hands.Free(_units[0]);
            Log("the middle car opens up: " + why);
        }

        /// <summary>
        /// Once: the front car's men are let loose and the driver's hold lifted.
        /// </summary>
        void FreeFront(string why)
        {
            if (_frontFreed) return;
            _frontFreed = true;
            if (_units[2] >= 0) _hands.Free(_units[2]);
            if (_units[3] >= 0) _hands.Hold(_units[3], false);
            Log("the front car opens up: " + why);
        }

        /// <summary>
        /// Says the chained-door line and plays a latch sound at the door; _chainSaid keeps it from
        /// repeating.
        /// </summary>
        void SayChain()
        {
            _chainSaid = true;
            SwingJobs.Speak(Hero ? "job_subway_colonel_chained" : "job_subway_shark_chained", Who,
                Hero ? "That door's chained. Up through the hatch and over the top. Keep your head down in that tunnel."
                     : "Chained. Then over the roof. Mind your head in that tunnel.");
            SwingSfx.Scene("latch_pop", _fit.ChainedAt + Vector3.up * 1.1f, .7f, 6f, 22000f);
            Log("the door into the front car is chained: up through the hatch");
        }

        /// <summary>
        /// The head's top from the rig's head bone plus 0.13, or 1.85 above his feet without one.
        /// </summary>
        float HeadTop(Vector3 me)
        {
            if (_rig != null && _rig.BoneHead != null) return _rig.BoneHead.position.y + .13f;
            return me.y + 1.85f;
        }

        // --- the beams ----------------------------------------------------------------------

        // Low in cover, not aiming out.
        static bool DownInCover
        {
            get
            {
                return SwingCover.Active && SwingCover.Low && SwingCover.AimOut < .35f && SwingCover.Blind < .5f;
            }
        }

        /// <summary>
        /// A tunnel beam meeting him on the running train, checked from one unit above his feet to
        /// the top of his head, with low cover counting: he is hurt, knocked down and the step
        /// fails.
        /// </summary>
        bool Beam(Vector3 me, Vector3 L)
        {
            if (_tunnel == null || _phase != Phase.Run) return false;
            if (!_tunnel.Hit(me + Vector3.up, HeadTop(me), DownInCover)) return false;
            Log("a beam hit him");
            // Sounds play at the beam's underside above him.
            Vector3 at = new Vector3(me.x, _tunnel.BeamBottom, me.z);
            SwingSfx.Scene("impact_steel", at, 1f, 12f, 22000f);
            SwingSfx.Scene("impact_body", at, .9f, 10f, 22000f);
            if (_state != null)
            {
                SwingPlayerDamage.Hurt(_state, 2f, "a beam in the subway tunnel");
                // Knocked off to his side of the train and back along the track.
                Vector3 sideways = new Vector3(Mathf.Sign(L.x) * .55f, 0f, -Fwd.z).normalized;
                _state.Knockdown(sideways.x, sideways.z, 2f, 42f, 95f);
            }
            Stumble("A BEAM KNOCKED YOU OFF THE TRAIN");
            return true;
        }

        /// <summary>
        /// A commuter down is credited through Fell, and on the hero's side it fails the step.
        /// </summary>
        void RiderDown(SwingActor a)
        {
            if (_trainHit) return;   // the next train's hit is settled later
            SwingJobs.Fell(a, "innocent killed", "innocent hurt");
            if (!Live) return;
            if (Hero) Stumble("A COMMUTER WAS HURT");
        }

        // --- the markers --------------------------------------------------------------------

        float _aheadWas = -1f, _byAt = -9f;   // the beam warning's passed-by timer

        /// <summary>
        /// Posts the HUD for the running job each frame: title, counts, the step's objective and
        /// its markers.
        /// </summary>
        void Post(Vector3 me, Vector3 L)
        {
            if (!SwingHud.Play) return;
            SwingHud.Step("job.subway", "THE SUBWAY HIJACK  ·  " + StepWord[_step], 0);
            string mod = Hero ? "  ·  KEEP THE COMMUTERS ALIVE" : "";
            int men = LivingAll;
            // The men count shows only while any are up; the commuters count only on the hero's
            // side.
            if (men > 0) SwingHud.Count("job.subway.men", Hero ? "HIJACKERS" : "SOLDIERS", men, SwingUI.DangerC, 11);
            if (Hero)
            {
                int riders = 0;
                foreach (SwingActor r in _riders) if (r != null && !r.Down) riders++;
                SwingHud.Count("job.subway.riders", "COMMUTERS", riders, SwingUI.HeroC, 12);
            }
            // Braking shows only the stopping objective.
            if (_phase == Phase.Brake)
            { SwingJobs.Objective(_cut ? "STOPPING THE CAR" : "STOPPING THE TRAIN"); return; }
            switch (_step)
            {
                case 0:
                    SwingJobs.Objective("WORK FORWARD TO THE FRONT OF THE TRAIN" + mod);
                    // Points at the next car's door until he is within 4 of the gangway.
                    if (_fit != null && L.z < Gangway(0) - 4f)
                        SwingMarker.Post(_fit.DoorAt(0) + Vector3.up * 2.2f, "THE NEXT CAR", SwingMarker.Kind.Place);
                    MarkFew(0, 1);
                    break;
                case 1:
                    // Until the middle car is cleared or the chain is said, clearing it is the
                    // goal; after, the hatch is.
                    if (Living(1) + Living(0) > 0 && !_chainSaid)
                    {
                        SwingJobs.Objective("CLEAR THE MIDDLE CAR" + mod);
                        MarkFew(1, 0);
                    }
                    else
                    {
                        SwingJobs.Objective("THE DOOR AHEAD IS CHAINED  ·  UP THROUGH THE HATCH ONTO THE ROOF");
                        SwingMarker.Post(P(1, 0f, 2.2f, -24f), "THE HATCH", SwingMarker.Kind.Target);
                    }
                    break;
                case 2:
                    SwingJobs.Objective("CROSS THE ROOF TO THE FRONT CAR'S HATCH  ·  STAY DOWN UNDER THE BEAMS");
                    SwingMarker.Post(P(2, 0f, 32.04f, 26.8f), "THE HATCH", SwingMarker.Kind.Target);
                    // A beam that jumped far ahead has just gone over him.
                    if (OnRoof(L) && _tunnel != null)
                    {
                        // Distance to the next beam ahead; a jump of over 15 from last frame means
                        // the beam he was under has passed.
                        float ahead = _tunnel.NextAhead(me);
                        float pace = Mathf.Max(1f, SwingSubwayTrain.HeldRun);
                        if (_aheadWas >= 0f && ahead > _aheadWas + 15f) _byAt = Time.time;
                        _aheadWas = ahead;
                        // A beam more than two seconds off at the train's speed (36 at 18 m/s, the
                        // pace never taken under 1) needs no warning; closer, the distance is
                        // shown and he is told to get into cover unless already down in it.
                        if (ahead > 2f * pace)
                        {
                            if (Time.time - _byAt < ByFor) SwingHud.PromptLine(
                                "THE BEAM'S GONE OVER  ·  MOVE UP TO THE NEXT HOUSING", SwingHud.Pri.Mission);
                        }
                        else
                        {
                            SwingHud.Count("job.subway.beam", "BEAM", SwingType.Metres(Mathf.Max(0f, ahead)), SwingUI.DangerC, 10);
                            if (!DownInCover)
                            {
                                if (!SwingAbilityWheel.GunnerEnabled)
                                    SwingHud.PromptLine("A BEAM  ·  GET DOWN IN COVER: SELECT GUNNER", SwingHud.Pri.Danger);
                                else
                                {
                                    // Whether cover is in reach is asked five times a second, not
                                    // every frame.
                                    if (Time.unscaledTime >= _reachAt) { _reachAt = Time.unscaledTime + .2f; _coverNear = SwingCover.InReach; }
                                    SwingHud.PromptLine(_coverNear
                                        ? SwingPrompt.Say("A BEAM  ·  GET DOWN IN COVER  {LSC}||A BEAM  ·  GET DOWN IN COVER  SHIFT")
                                        : "A BEAM  ·  GET BEHIND A ROOF HOUSING", SwingHud.Pri.Danger);
                                }
                            }
                        }
                    }
                    else _aheadWas = -1f;
                    break;
                case 3:
                    if (Living(2) + Living(3) > 0)
                    {
                        SwingJobs.Objective((_cut ? "TAKE THE DRIVER  ·  STOP THE CAR" : "TAKE THE DRIVER  ·  STOP THE TRAIN") + mod);
                        _up.Clear();
                        if (_units[3] >= 0) _hands.Up(_units[3], _up);
                        // Each man of the driver's unit is marked while up.
                        foreach (SwingOpponent o in _up)
                            SwingMarker.Post(o.N[1].pos / U + Vector3.up * 1.1f, "THE DRIVER", SwingMarker.Kind.Danger, null, false);
                        _up.Clear();
                        MarkFew(2, 2);
                    }
                    else if (!_cut)
                    {
                        SwingJobs.Objective("UNCOUPLE THE FRONT CAR FROM THE TRAIN");
                        // The coupling is marked until he is within 2.4 of it.
                        if ((me - CouplingAt).sqrMagnitude > 2.4f * 2.4f)
                            SwingMarker.Post(CouplingAt + Vector3.up * 1.2f, "THE COUPLING", SwingMarker.Kind.Target);
                    }
                    else
                    {
                        SwingJobs.Objective("STOP THE CAR AT THE CONTROLS" + mod);
                        SwingMarker.Post(P(2, Controls.x, 8f, Controls.z + Lurch), "THE CONTROLS", SwingMarker.Kind.Target);
                    }
                    break;
            }
        }

        // Markers over the last one or two of these units.
        void MarkFew(int a, int b)
        {
            // Marks only when one or two are left; none, or three and more, gives no markers. With
            // a equal to b the unit is counted once.
            int n = Living(a) + (b != a ? Living(b) : 0);
            if (n == 0 || n > 2) return;
            _up.Clear();
            if (_units[a] >= 0) _hands.Up(_units[a], _up);
            if (b != a && _units[b] >= 0) _hands.Up(_units[b], _up);
            foreach (SwingOpponent o in _up)
                SwingMarker.Post(o.N[1].pos / U + Vector3.up * 1.1f, Hero ? "HIJACKER" : "SOLDIER", SwingMarker.Kind.Danger, null, false);
            _up.Clear();
        }

        // --- the stopping --------------------------------------------------------------------

        void Stopped()
        {
            // Once the front car stands, the next-train step begins.
            BeginNext();
        }

        /// <summary>
        /// Wins the job at the stop with the train still whole: the pass card, reward and closing
        /// line, and the way out staged on the platform.
        /// </summary>
        void StoppedWhole()
        {
            _phase = Phase.Out;
            _failed = null;
            _cardAt = Time.unscaledTime;
            _outFor = 0f;
            SwingJobs.PassCard("swing.job.subway", 0f);
            Over();
            StopMusic();
            SwingGoals.Xp(300);
            if (Hero) SwingMorality.Help(SavedR, "stopped the hijacked train");
            SwingJobs.Speak(Hero ? "job_subway_colonel_safe" : "job_subway_shark_stopped", Who,
                Hero ? "They're safe. Every one of them." : "Right where my people are waiting. Thank you.");
            SwingSfx.Ui("finish");
            Vector3 ground = Platform();
            SwingJobs.Stage("THE WAY OUT", ground, Yaw(SwingSubwayTrain.StationPoint(Station, 0f, OffFor, 120f) - ground), null);
            Log("stopped in the bore: the job's won; done once he's back on a platform");
        }

        /// <summary>
        /// The ground point by the ring, on the platform side he used.
        /// </summary>
        Vector3 Platform()
        { return SwingSubwayTrain.StationPoint(Station, _ringSide * (T.trackHalf + 38f), OffFor, 120f); }

        /// <summary>
        /// After a win he must leave the train and the bore: half a second outside both the train
        /// and the tracks finishes the job.
        /// </summary>
        void StepOut(Vector3 me, float dt)
        {
            if (SwingPlayerDamage.Dead || SwingJobs.Retrying) return;
            bool safe = InTheTrain(me) || SwingSubwayFloors.OnTheTracks(me);
            _outFor = safe ? 0f : _outFor + dt;
            if (_outFor > .5f) { Done(); return; }
            // While the doors are open and the emergency exit isn't the way out, he is pointed to
            // the steps up.
            if (_opened && SwingHud.Play && !_wayOut)
            {
                SwingJobs.Objective(InTheTrain(me) ? "STEP OFF THE TRAIN  ·  BACK UP THE TUNNEL TO THE PLATFORM"
                    : "BACK UP THE TUNNEL TO THE PLATFORM");
                if (!InTheTrain(me) && _tracksAt.Count > 0)
                {
                    // The nearest step top at the held station.
                    Vector3 near = _tracksAt[0];
                    foreach (Vector3 a in _tracksAt)
                        if ((a - me).sqrMagnitude < (near - me).sqrMagnitude) near = a;
                    SwingMarker.Post(near + Vector3.up * 1.3f, "THE STEPS UP", SwingMarker.Kind.Target);
                }
            }
        }

        void Done()
        {
            // Only from Out; Done is called from several places but acts once.
            if (_phase != Phase.Out) return;
            _phase = Phase.Passed;
            SwingJobs.Done("swing.job.subway", Hero ? 1 : 2, 1.2f, false);
            Log("passed, and saved: back up out of the bore");
        }

        /// <summary>
        /// Fails once, with its card, then wraps up.
        /// </summary>
        void Fail(string why)
        {
            if (!Live) return;
            _phase = Phase.Failed;
            _failed = why;
            _cardAt = Time.unscaledTime;
            SwingJobs.Fail(why, false, "THE RING IS BACK ON THE PLATFORM");
            Over();
            StopMusic();
            Log("over, failed: " + why);
        }

        /// <summary>
        /// Wraps up a job that has passed or failed: the next train held, the coupling film ended,
        /// the units told, the commuters' hands down, the train brought to rest over 3 seconds and
        /// any film stopped.
        /// </summary>
        void Over()
        {
            if (_next != null) _next.Hold();
            _cutting = false;
            // Cars left far back are brought to the stand-apart spot, unless that is seen.
            if (_cut && !_driving && Mathf.Abs(_strand) > 17f
                && !SeenHere(PS(T.carCount - 2, 0f, 12f, T.carLength * .5f))
                && !SeenHere(P(-1, 0f, 12f, -T.halfLength - 60f)))
                SetStrand(ApartZ);
            _hands.Over();
            foreach (SwingActor r in _riders)
                if (r != null && !r.Down) r.HandsUp(false, .45f);
            if (SwingSubwayTrain.HeldRun > .05f) SwingSubwayTrain.RunHeld(0f, 3f);
            if (_film != null) _film.Stop(false);
            _film = null;
        }

        // Once the train stands: its doors open and the steps down are built.
        void After(float dt)
        {
            // The doors open once, when the train has all but stopped: the fit-out's side doors
            // too, the steps built and the sound played.
            if (!_opened && SwingSubwayTrain.HeldRun < .05f)
            {
                _opened = true;
                SwingSubwayTrain.HeldDoorsShut(false, false);
                if (_fit != null) _fit.SideDoors(false);
                BuildSteps();
                SwingSfx.Subway("subway_doors_open", P(-1, 0f, 12f, 0f), 12f);
                Log("stood in the bore: its doors open, the steps down");
            }
            // A failed player still aboard is told to get off and back up.
            if (_phase == Phase.Failed && _opened && InTheTrain(_motor.transform.position) && SwingHud.Play)
                SwingHud.Objective("STEP OFF THE TRAIN  ·  BACK UP THE TUNNEL TO THE PLATFORM",
                    SwingHud.Pri.Interact, Hero ? SwingUI.HeroC : SwingUI.VillainC);
        }

        /// <summary>Puts the job away once it is over and nothing of it is in sight: the steps,
        /// the riders, the stranded cars and the next train.</summary>
        void Eyes()
        {
            if (_phase == Phase.Off || _motor == null || SwingJobs.Retrying) return;
            // The units' own put-away runs on every call from the job's start, not only after it
            // ends.
            _hands.Eyes();
            if (_phase != Phase.Passed && _phase != Phase.Failed) return;
            // Waits for the doors, CardFor seconds after the card, and no card showing.
            if (!_opened || Time.unscaledTime - _cardAt < CardFor || SwingJobs.Carding) return;
            Vector3 me = _motor.transform.position;
            // The tunnel's darkness is lifted on its own as soon as none of it is seen, before the
            // rest.
            if (!_darkLifted && _tunnel != null && !_tunnel.DarkSeen(SeenHere))
            {
                _darkLifted = true;
                _tunnel.LiftDark();
                Log("the dark down the bore lifted");
            }
            // Nothing is put away while he is in the train, on the tracks, or any man is still
            // about.
            if (InTheTrain(me) || SwingSubwayFloors.OnTheTracks(me) || !_hands.Empty) return;
            foreach (GameObject g in _steps)
            {
                if (g == null) continue;
                for (int i = 0; i < g.transform.childCount; i++)
                    if (SeenHere(g.transform.GetChild(i).position)) return;
            }
            foreach (SwingActor r in _riders)
                if (SwingJobUnseen.Seen(r)) return;
            if (_strand != 0f)
                for (int i = 0; i < T.carCount - 1; i++)
                    if (SeenHere(PS(i, 0f, 12f, 0f)) || SeenHere(PS(i, 0f, 37.04f, 0f))) return;
            if (_next != null && _next.Seen(SeenHere)) return;
            SwingStationSpec.Train t = T;
            float out1 = 37.04f;
            // Three points along the roof line, at -0.9, 0 and 0.9 of the half length, then two 40
            // past each end.
            for (int i = -1; i <= 1; i++)
                if (SeenHere(P(-1, 0f, out1, i * t.halfLength * .9f))) return;
            if (SeenHere(P(-1, 0f, 12f, -t.halfLength - 40f)) || SeenHere(P(-1, 0f, 12f, t.halfLength + 40f))) return;
            Log("put away: nothing of it in his sight");
            Strike();
        }

        // In the camera's view and not hidden behind something solid.
        bool SeenHere(Vector3 at)
        {
            Camera cam = Camera.main;
            if (cam == null) return false;
            Vector3 eye = cam.transform.position;
            Vector3 d = at - eye;
            float dist = d.magnitude;
            // Closer than 6 counts as seen, whatever the view.
            if (dist < 6f) return true;
            Vector3 view = cam.WorldToViewportPoint(at);
            // Outside the view, with a little slack round the edges, counts as unseen.
            if (view.z <= 0f || view.x < -.1f || view.x > 1.1f || view.y < -.15f || view.y > 1.15f)
                return false;
            // A clear line, stopping 0.7 short so the target's own collider is not struck, means
            // seen; layer 2 and triggers are skipped.
            if (!Physics.Raycast(eye, d / dist, out RaycastHit hit, dist - .7f, ~(1 << 2), QueryTriggerInteraction.Ignore))
                return true;
            // The player's own body does not hide it.
            return _motor != null && hit.collider.transform.IsChildOf(_motor.transform);
        }

        /// <summary>
        /// Tears the job down in full and hands the train back; the phase ends Off.
        /// </summary>
        void Strike()
        {
            if (_film != null) _film.Stop(false);
            _film = null;
            if (_next != null) _next.Strike();
            _next = null;
            // The cars go home and every car's lights come back on before the rest is cleared.
            SwingSubwayTrain.CarsHome(Station);
            if (SwingSubway.Spec != null && SwingSubway.Spec.train != null)
                for (int i = 0; i < T.carCount; i++) SwingSubwayTrain.CarLit(Station, i, true);
            _cut = _cutting = _driving = _wayOut = false;
            _strand = 0f;
            _lurchT = -1f;
            _hands.Now();
            if (_fit != null) _fit.Strike();
            _fit = null;
            if (_tunnel != null) _tunnel.Strike();
            _tunnel = null;
            ClearRiders();
            ClearSteps();
            for (int i = 0; i < _units.Length; i++) _units[i] = -1;
            SwingSubwayTrain.HeldDoorsShut(false, false);
            SwingSubwayTrain.RunHeld(0f, 0f);
            // The held train is released last, after its doors are opened and its run stopped.
            SwingSubwayTrain.LetItGo();
            SwingSubwayTrain.GiveBack();
            StopMusic();
            _phase = Phase.Off;
            _failed = null;
            _began = null;
        }

        // A stair or walkway plate from a to b, with edge strips and, where it climbs, treads.
        internal static void Plate(Transform set, Vector3 a, Vector3 b, float wide, Material steel, Material edge)
        {
            Vector3 along = b - a;
            float n = along.magnitude;
            // A segment shorter than 0.05 builds nothing.
            if (n < .05f) return;
            Quaternion q = Quaternion.LookRotation(along / n, Vector3.up);
            // A box of that size, turned along a to b, whose top face is centred on topMiddle.
            Transform Piece(string name, Vector3 topMiddle, Vector3 size, Material m, bool solid)
            {
                Transform t = SwingLairKit.Box(set, set.InverseTransformPoint(
                    topMiddle - q * Vector3.up * (size.y * .5f)), size, m, solid, 0f, name);
                t.rotation = q;
                return t;
            }
            Piece("StairRamp", (a + b) * .5f, new Vector3(wide, .12f, n + .04f), steel, true);
            foreach (float side in new[] { -1f, 1f })
                Piece("Step edge", (a + b) * .5f + q * new Vector3(side * (wide * .5f - .04f), .006f, 0f),
                    new Vector3(.07f, .01f, n), edge, false);
            // No treads on a level run.
            if (Mathf.Abs(along.y) < .3f) return;
            // About one tread per 0.4 along, at least 2: a run of 2 gives 5, of which the 4 inner
            // ones are placed.
            int treads = Mathf.Max(2, Mathf.RoundToInt(n / .4f));
            for (int i = 1; i < treads; i++)
                Piece("Tread", Vector3.Lerp(a, b, i / (float)treads) + q * Vector3.up * .012f,
                    new Vector3(wide - .18f, .015f, .06f), edge, false);
        }

        // The ways back up: steps off each station's platform to the tracks, and steps off
        // both ends of the train.
        void BuildSteps()
        {
            // Built afresh each time, so a second call replaces the first set.
            ClearSteps();
            SwingStationSpec.Train t = T;
            Material steel = SwingLairKit.Std("Track steps", new Color(.24f, .25f, .27f), .35f, .6f);
            Material edge = SwingLairKit.Lit("Track steps' edge",
                new Color(.95f, .75f, .12f), new Color(.7f, .5f, .05f), .3f);
            Transform Set(string name)
            { GameObject set = new GameObject(name); set.transform.SetParent(transform, false); _steps.Add(set); return set.transform; }
            // Width of the short runs across to the track: 22 in local measure.
            float run = 22f / U;
            _tracksAt.Clear();
            // Every station with a train gets steps on both sides of its track.
            for (int i = 0; i < SwingSubway.Origins.Count; i++)
            {
                if (SwingSubwayTrain.TrainRoot(i) == null) continue;
                int st = i;
                foreach (float side in new[] { -1f, 1f })
                {
                    Vector3 Q(float a, float y, float z)
                    { return SwingSubwayTrain.StationPoint(st, side * a, y, z); }
                    Transform set = Set("Track steps off the platform " + i + (side < 0f ? " west" : " east"));
                    {
                        // The walkway stands by the wall, halfway between stand and rise; it runs
                        // level from 164 to 186 and then drops 10.5 down to 226, with a cross run
                        // from the track edge at 175.
                        float stand = t.trackHalf - OffFor, rise = 7.3f, away = (stand - rise) / U;
                        float wall = (stand + rise) * .5f;
                        Plate(set, Q(wall, 1f, 164f), Q(wall, 1f, 186f), away, steel, edge);
                        Plate(set, Q(wall, 1f, 186f), Q(wall, -9.5f, 226f), away, steel, edge);
                        Plate(set, Q(t.trackHalf + 6.5f, .02f, 175f), Q(t.trackHalf + 1.6f, 1f, 175f), run, steel, edge);
                        Plate(set, Q(t.trackHalf + 1.6f, 1f, 175f), Q(stand - .2f, 1f, 175f), run, steel, edge);
                        // Only the held station's step tops are kept for the marker.
                        if (i == Station) _tracksAt.Add(Q(wall, 1f, 176f));
                    }
                }
            }
            _boardAt.Clear();
            // Across measures: the train's side plus OffFor, the track's inner edge and its far
            // side.
            float inner = t.carWidth * .5f + OffFor, innerEnd = t.trackHalf + 1.2f, far = t.trackHalf + 9.6f;
            bool thisNext = _next != null && _next.Built;
            foreach (int end in new[] { -1, 1 })
                foreach (int side in new[] { -1, 1 })
            {
                int car = end < 0 ? 0 : t.carCount - 1;
                // The rear steps follow the strand, so they stand where the cars behind now are.
                float moved = end < 0 ? _strand : 0f;   // the steps the way the train stands
                Vector3 H(float a, float y, float z)
                { return SwingSubwayTrain.HeldPoint(Station, car, side * a, y, end * z)
                    + Vector3.forward * moved; }
                // With the next train built, only the front end's -x side keeps its steps.
                if (thisNext && (end < 0 || side > 0)) continue;
                Transform set = Set("Track steps off the train");
                float wall = (innerEnd + far) * .5f;
                Plate(set, H(wall, 0f, 3f), H(wall, 0f, 36f), (far - innerEnd) / U, steel, edge);
                float zfront = (inner + far) * .5f;
                Plate(set, H(zfront, 0f, 36f), H(zfront, -9.5f, 63f), (far - inner) / U, steel, edge);
                _boardAt.Add(H(zfront, -9.5f, 63f));
                Plate(set, H(wall, 0f, 3f), H(wall, -9.5f, -26f), (far - innerEnd) / U, steel, edge);
                _boardAt.Add(H(wall, -9.5f, -26f));
            }
            // The new steps' colliders are synced at once, so a raycast in the same frame finds
            // them.
            Physics.SyncTransforms();
        }

        void ClearSteps()
        {
            // Each set is disabled before its deferred destroy, so it stops showing and colliding
            // this frame.
            foreach (GameObject g in _steps)
                if (g != null) { g.SetActive(false); Destroy(g); }
            _steps.Clear();
            _boardAt.Clear();
        }

        void StartMusic()
        {
            SwingMusic.Cue("job_subway_run", "swing.job.subway");
        }

        void StopMusic()
        {
            SwingMusic.CueOff("swing.job.subway");
            SwingMusic.CueHush(false, "swing.job.subway");
        }

        // --- the stranded cars --------------------------------------------------------------

        /// <summary>The cars behind the front one.</summary>
        static bool StrandedCar(int car) => car >= 0 && car < T.carCount - 1;

        /// <summary>Where a car's floor is now, with the cars behind moved by the strand.</summary>
        Vector3 PS(int car, float x, float y, float z)
        { return P(car, x, y, z) + (StrandedCar(car) ? Vector3.forward * _strand : Vector3.zero); }

        /// <summary>
        /// Tunnel along-positions of the stranded cars' rear, their front, and the front car's
        /// back; 0 with no tunnel.
        /// </summary>
        float TailAlong => _tunnel == null ? 0f : _tunnel.AlongOf(PS(0, 0f, 0f, -T.carLength * .5f));
        float FrontOfThem => _tunnel == null ? 0f : _tunnel.AlongOf(PS(T.carCount - 2, 0f, 0f, T.carLength * .5f));
        float BackOfCargo => _tunnel == null ? 0f : _tunnel.AlongOf(P(T.carCount - 1, 0f, 0f, -T.carLength * .5f));

        /// <summary>Inside the stranded cars, moved back by the given strand.</summary>
        bool InStranded(Vector3 p, float strand, float margin = 1.2f)
        {
            SwingStationSpec.Train t = T;
            Vector3 near = P(0, 0f, 0f, -t.carLength * .5f) + Vector3.forward * strand;
            Vector3 far = P(t.carCount - 2, 0f, 0f, t.carLength * .5f) + Vector3.forward * strand;
            // Across and height are in local measure from the stranded rear; along is compared in
            // world z between the two ends with 0.2 slack, so the test works whichever way the
            // train faces.
            float side = (p.x - near.x) * U, rise = (p.y - near.y) * U;
            return Mathf.Abs(side) < t.carWidth * .5f + margin && rise > -3f && rise < t.carHeight + 2f
                && p.z > Mathf.Min(near.z, far.z) - .2f && p.z < Mathf.Max(near.z, far.z) + .2f;
        }

        /// <summary>Moves the cars behind to the given strand, and everyone and everything
        /// in them with them.</summary>
        void SetStrand(float z)
        {
            // A change under 1e-5 does nothing.
            if (Mathf.Abs(z - _strand) < 1e-5f) return;
            SwingStationSpec.Train t = T;
            Vector3 step = Vector3.forward * (z - _strand);
            // Ragdoll and opponent node positions are elsewhere divided by U to reach world, so
            // they move by step times U.
            Vector3 dp = step * U;
            float was = _strand;
            foreach (SwingActor a in _riders)
            {
                // Who is inside is judged at the old strand, before anything moves.
                if (a == null || !InStranded(a.Down ? a.Body : a.Feet, was)) continue;
                if (a.Down)
                {
                    SwingRigRagdoll rag = a.Rag;
                    if (rag != null)
                        foreach (SwingRigRagdoll.Node n in rag.N)
                            if (n != null) { n.pos += dp; n.prev += dp; n.lastGood += dp; }
                }
                else a.Place(a.Feet + step, a.Yaw);
            }
            if (_dir == null) _dir = FindFirstObjectByType<SwingOpponentDirector>();
            if (_dir != null)
                foreach (SwingOpponent opp in _dir.Opponents)
                {
                    if (opp == null || opp.corpseRemoved) continue;
                    // An opponent is carried only when his first node is inside the cars.
                    if (opp.N == null || opp.N.Length == 0 || opp.N[0] == null || !InStranded(opp.N[0].pos / U, was)) continue;
                    foreach (SwingOpponent.Node n in opp.N)
                        if (n != null) { n.pos += dp; n.prev += dp; n.rest += dp; n.lastGood += dp; }
                    opp.anchor += dp;
                    if (opp.armyGo.HasValue) opp.armyGo = opp.armyGo.Value + dp;
                }
            // Loose breakables inside the cars, with no margin, move too.
            SwingBreakable.Carry(p => InStranded(p, was, 0f), step);
            // Each car behind is shifted to the absolute offset, and the fit-out with them.
            for (int i = 0; i < t.carCount - 1; i++) SwingSubwayTrain.ShiftCar(Station, i, z);
            if (_fit != null) _fit.Shift(z);
            _strand = z;
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Rejoins the train: no cut, the strand at 0 (through SetStrand when a fit-out exists, so
        /// all aboard come back too), every car lit, the dark taken back and the next train
        /// removed.
        /// </summary>
        void Recouple()
        {
            _cut = _cutting = false;
            _lurchT = -1f;
            if (_fit != null) SetStrand(0f);
            else { _strand = 0f; SwingSubwayTrain.CarsHome(Station); }
            for (int c = 0; c < T.carCount; c++) SwingSubwayTrain.CarLit(Station, c, true);
            if (_tunnel != null) _tunnel.DarkBack(false);
            if (_next != null) _next.Strike();
            _next = null;
        }

        Vector3 CouplingAt
        {
            get
            {
                // The coupling point: 1.1 ahead of the chained door, or 7 in from the front car's
                // back when there is none.
                return _fit == null || _fit.ChainedAt == Vector3.zero
                    ? P(T.carCount - 1, 0f, 0f, -T.carLength * .5f + 7f)
                    : _fit.ChainedAt + Fwd * 1.1f;
            }
        }

        // The villain uncouples the cars behind himself, at the back of the front car.
        void StepCoupling(Vector3 me)
        {
            // The coupling line plays once and counts as the controls line, so that line doesn't
            // follow after the cut.
            if (!_couplingSaid)
            {
                _couplingSaid = true;
                _controlsSaid = true;
                SwingJobs.Speak("job_subway_shark_coupling", Who,
                    "That is all of them. Now the coupling, at the back of that car. Cut the passengers loose.");
                foreach (SwingActor r in _riders)
                    if (r != null && !r.Down) r.HandsUp(false, .45f);
                Log("the front car is clear: to the coupling");
            }
            // Pressing within 2.4 cuts the coupling with its film.
            if (Press(me, CouplingAt, 2.4f, "UNCOUPLE THE CAR")) Uncouple(true);
        }

        // --- the uncoupling --------------------------------------------------------------------

        void FreshCut()
        {
            // Every flag and count of the cut and the next train is cleared.
            _cut = _cutting = _couplingSaid = _driving = _wayOut = _hitDone = _settled = _trainHit = false;
            _strand = 0f;
            _lurchT = -1f;
            _lost = _saved = _paidLost = _paidSaved = 0;
            for (int i = 0; i < _told.Length; i++) { _told[i] = false; _gone[i] = false; }
        }

        void Uncouple(bool film)
        {
            // Cuts once; the doors stay shut and the units in the cars behind are held.
            if (_cut) return;
            _cut = true;
            SwingSubwayTrain.HeldDoorsShut(true, true);
            if (_units[0] >= 0) _hands.Hold(_units[0], true);
            if (_units[1] >= 0) _hands.Hold(_units[1], true);
            if (!film)
            {
                // Without a film the cars go straight to the hidden spot behind.
                SetStrand(HiddenZ);
                Log("uncoupled (under the black): the cars behind back in the dark");
                return;
            }
            Log(Hero
                ? "the Shark Man's man at the controls cuts the cars behind loose"
                : "he cuts the passengers loose");
            CutFilm();
        }

        void CutFilm()
        {
            // Update calls StepCutting while this flag is set; CutFilmEnd clears it.
            _cutting = true;
            _cutAt = Time.time;
            List<SwingCutscene.Shot> shots = new List<SwingCutscene.Shot>();
            List<SwingCutscene.Cue> cues = new List<SwingCutscene.Cue>();
            List<SwingCutscene.Line> lines = new List<SwingCutscene.Line>();
            Color c = Hero ? new Color(.8f, .86f, .66f) : new Color(.62f, .78f, 1f);
            int front = T.carCount - 1;
            Vector3 gap = P(front, 6f, 8f, -T.carLength * .5f - 6f);
            SwingCutscene.Shot shot0 = SwingJobs.FilmShot(0f, 2.3f, P(front, 21f, 11f, -46f), gap, 40f,
                "THE COUPLING", () => gap);
            shot0.eyeTo = Vector3.Lerp(shot0.eye, gap, .08f);
            shot0.hand = .1f;
            shots.Add(shot0);
            // Evaluated each frame, so the second shot follows the falling cars.
            Func<Vector3> behind = () => PS(front - 1, 4f, 9f, T.carLength * .5f - 10f);
            SwingCutscene.Shot shot1 = SwingJobs.FilmShot(2.3f, 2.7f, P(front, 19.5f, 12f, -T.carLength * .5f - 3f),
                behind(), 38f, "THE CARS BEHIND", behind);
            shot1.lookOn = behind;
            shot1.hand = .12f;
            shots.Add(shot1);
            Vector3 coupling = CouplingAt;
            cues.Add(new SwingCutscene.Cue { at = .05f, sound = true, act = () =>
            {
                SwingSfx.Scene("latch_pop", coupling + Vector3.up * .6f, 1f, 8f, 22000f);
                SwingSfx.Scene("relay_clunk", coupling, 1f, 10f, 22000f);
            } });
            cues.Add(new SwingCutscene.Cue { at = .45f, sound = true, act = () =>
                SwingSfx.Scene("air_brake", PS(front - 1, 0f, -4f, T.carLength * .5f), 1f, 14f, 22000f) });
            cues.Add(new SwingCutscene.Cue { at = 1.2f, sound = true, act = () =>
                SwingSfx.Subway("subway_screech", PS(front - 1, 0f, 0f, 0f), RunMps) });
            SwingJobs.FilmSay(cues, lines, .5f, Hero ? "job_subway_colonel_cut" : "job_subway_shark_cut", Who,
                Hero ? "They've cut the cars behind you loose. Take that car, stop it, and get back to those people."
                     : "Let them sit in the dark. Now stop my car, at the controls.",
                c, out float cut0);
            _film = SwingCutscene.Play("THE COUPLING", shots, cues, lines, () => gap, CutFilmEnd)
                .Fades(.2f, OffFor).Exposed();
        }

        // The cars behind falling back while the coupling film plays.
        void StepCutting()
        {
            if (SwingReplay.Replaying) return;
            // After LurchFor the cars fall back as 1.7 t², capped at CutShown: 6.8 after 2
            // seconds, reaching 34 about 4.5 seconds in.
            float dt = Time.time - _cutAt - LurchFor;
            if (dt > 0f) SetStrand(-Fwd.z * Mathf.Min(CutShown, 1.7f * dt * dt));
            // A film stopped early still ends the cut.
            if (_film == null || !SwingCutscene.Playing) CutFilmEnd();
        }

        void CutFilmEnd()
        {
            // Runs once, from the film's end or from StepCutting.
            if (!_cutting) return;
            _cutting = false;
            _film = null;
            // The cars are snapped out of sight, whatever the film showed.
            SetStrand(HiddenZ);
            _stepT = 0f;
            Log("the coupling's cut: the front car runs on alone");
        }

        /// <summary>
        /// Brakes the front car alone, then in a second shot shows the cars behind standing apart
        /// with their doors opening.
        /// </summary>
        void BrakeFilmApart()
        {
            _phase = Phase.Brake;
            SwingSubwayTrain.RunHeld(0f, BrakeTo);
            List<SwingCutscene.Shot> shots = new List<SwingCutscene.Shot>();
            List<SwingCutscene.Cue> cues = new List<SwingCutscene.Cue>();
            List<SwingCutscene.Line> lines = new List<SwingCutscene.Line>();
            Color c = Hero ? new Color(.8f, .86f, .66f) : new Color(.62f, .78f, 1f);
            int front = T.carCount - 1;
            Vector3 look = P(front, -2f, 9f, 80f);
            SwingCutscene.Shot b0 = SwingJobs.FilmShot(0f, 4.2f, P(front, 5f, 12f, 47f),
                look, 36f, "THE BRAKE", () => look);
            b0.eyeTo = Vector3.Lerp(b0.eye, look, .12f);
            shots.Add(b0);
            cues.Add(new SwingCutscene.Cue { at = .1f, sound = true, act = () => SwingSfx.Subway("air_brake", look, 14f) });
            cues.Add(new SwingCutscene.Cue { at = .4f, sound = true, act = () => SwingSfx.Subway("subway_screech", P(front, 0f, 2f, 40f), 22f) });
            SwingJobs.FilmSay(cues, lines, .8f, Hero ? "job_subway_colonel_brake" : "job_subway_shark_brake", Who,
                Hero ? "That's it. Bring her down easy." : "Gently. That cargo is mine.", c, out float brake0);
            // The cars are set apart at 4.15 seconds, just before the second shot cuts to them.
            cues.Add(new SwingCutscene.Cue { at = 4.15f, act = StandApartNow });
            Func<Vector3> rear = () => PS(front - 1, 5f, 9f, T.carLength * .5f - 12f);
            // Where the cars will stand once StandApartNow runs; the shot also follows them live
            // through rear.
            Vector3 stranded = P(front - 1, 5f, 9f, T.carLength * .5f - 12f) + Vector3.forward * ApartZ;
            SwingCutscene.Shot b1 = SwingJobs.FilmShot(4.2f, 4.4f, P(front, 20f, 11.5f, -T.carLength * .5f - 2f),
                stranded, 40f, "THE CARS BEHIND", rear);
            b1.lookOn = rear;
            b1.eyeTo = Vector3.Lerp(b1.eye, stranded, .06f);
            b1.hand = .1f;
            shots.Add(b1);
            cues.Add(new SwingCutscene.Cue { at = 4.4f, sound = true, act = () => SwingSfx.Subway("subway_doors_open", P(-1, 0f, 12f, 0f), 12f) });
            SwingJobs.FilmSay(cues, lines, 4.7f, Hero ? "job_subway_colonel_next" : "job_subway_shark_next", Who,
                Hero ? "There's a train coming up behind them, son, and nobody can raise it. Get those people out of there."
                     : "A train is coming up behind them. Not our concern. Bring my car on to my people.",
                c, out float next0);
            // The second shot lasts until the line ends, at least to 8.6 seconds: a 5-second line
            // makes it 4.7 + 5 + 0.4 - 4.2 = 5.9 long.
            float hold = Mathf.Max(8.6f, 4.7f + next0 + .4f);
            b1.len = hold - 4.2f;
            Log("at the controls: the brake, and the cars behind");
            _film = SwingCutscene.Play("THE BRAKE", shots, cues, lines, () => look, () => _film = null)
                .Fades(.2f, OffFor).Exposed();
        }

        // The cars behind stood apart in the dark, their doors open and the next train on its way.
        void StandApartNow()
        {
            if (_fit == null || _tunnel == null) return;
            // The front car stops dead; the cars behind are placed apart and darkened, the next
            // train built and every door opened; standing commuters drop their hands and watch its
            // nose.
            SwingSubwayTrain.RunHeld(0f, 0f);
            _cut = true;
            SetStrand(ApartZ);
            _tunnel.DarkBack(true);
            BuildNext();
            SwingSubwayTrain.HeldDoorsShut(false, false);
            _fit.SideDoors(false);
            foreach (SwingActor r in _riders)
                if (r != null && !r.Down)
                {
                    r.HandsUp(false, .45f);
                    r.LookAt(() => _next != null ? _next.Nose : r.Head, 0.6f, HiddenBack);
                }
            Log(string.Format("stood apart: the cars behind {0:0} m back, the next train coming", StandApart));
        }

        void BuildNext()
        {
            // Built once per cut.
            if (_next != null && _next.Built) return;
            _next = new SwingJobSubwayNext(Station, _tunnel);
            _next.Build(transform, TailAlong, FrontOfThem, BackOfCargo);
        }

        /// <summary>
        /// Where a retry of the next-train step puts him, and where he looks.
        /// </summary>
        static Vector3 SpotNext => P(T.carCount - 1, -3f, OffFor, 50f);
        static Vector3 LookNext => P(T.carCount - 1, 8f, 10f, -30f);

        // --- the next train -------------------------------------------------------------------

        void BeginNext()
        {
            // If the brake film ended before its stand-apart cue, that is done now.
            if (_next == null || !_next.Built) StandApartNow();
            _phase = Phase.Next;
            _failed = null;
            if (Hero) SwingMorality.Help(SavedR, "stopped the hijacked train");
            // The rear units are let loose for the next train.
            if (_units[0] >= 0) _hands.Free(_units[0]);
            if (_units[1] >= 0) _hands.Free(_units[1]);
            BeginStep(4);
            FreshNext();
        }

        /// <summary>
        /// Clears the next-train step's counts and flags, then starts the next train's approach.
        /// </summary>
        void FreshNext()
        {
            for (int i = 0; i < _told.Length; i++) { _told[i] = false; _gone[i] = false; }
            _hitDone = _settled = _trainHit = _driving = _wayOut = _runOver = false;
            _lost = _saved = 0;
            _lurchT = -1f;
            _screamAt = 0f;
            _stepT = 0f;
            if (_next != null) _next.Begin(NextFor);
        }

        /// <summary>
        /// A retry of the next-train step rebuilds the scene as StandApartNow left it: cut, cars
        /// apart and dark, the next train built, the commuters back with hands down facing it, the
        /// car stopped and its doors open.
        /// </summary>
        void RestageNext(Began b)
        {
            if (_film != null) _film.Stop(false);
            _film = null;
            _cutting = false;
            _hands.Again();
            _cut = true;
            ClearRiders();
            SetStrand(ApartZ);
            for (int c = 0; c < T.carCount; c++) SwingSubwayTrain.CarLit(Station, c, true);
            if (_tunnel != null) _tunnel.DarkBack(true);
            BuildNext();
            CastRiders(b != null ? b.riders : null);
            foreach (SwingActor a in _riders)
                if (a != null)
                {
                    a.HandsUp(false, .05f);
                    a.LookAt(() => _next != null ? _next.Nose : a.Head, 0f, HiddenBack);
                }
            _fit.Reset();
            _fit.SideDoors(false);
            if (_state != null) _state.EndKnockdown();
            SwingSubwayTrain.RunHeld(0f, 0f);
            SwingSubwayTrain.HeldDoorsShut(false, true);
            SwingJobCut.Put(_motor, SpotNext, LookNext);
            _phase = Phase.Next;
            _offFor = 0f;
            StartMusic();
            BeginStep(4);
            FreshNext();
            Log("again from " + StepWord[4]);
        }

        void StepNextTrain(Vector3 me, float dt)
        {
            if (SwingReplay.Replaying) return;
            _stepT += dt;
            // With no next train the scene is gone.
            if (_next == null || !_next.Built) { Fail("THE LINE WAS CLEARED"); return; }
            // Leaving the dark stretch of the tunnel is leaving the job.
            float along = _tunnel.AlongOf(me);
            float band = Fwd.z >= 0f ? 1f : -1f;
            // More than 2 outside the dark stretch, at either end, is leaving.
            if ((along - _tunnel.DarkBehind) * band < -2f || (along - _tunnel.DarkAhead) * band > 2f)
            { Fail(Hero ? "YOU LEFT THEM" : "YOU LEFT THE CAR"); return; }
            // While the car drives on, only the bounds check runs.
            if (_driving) return;
            if (_lurchT >= 0f)
            {
                _lurchT += dt;
                float f = Mathf.Clamp01(_lurchT / LurchFor);
                // The lurch eases out over LurchFor: halfway, the cars have moved 0.75 of Lurch,
                // 1.875 forward.
                SetStrand(_lurchFrom + Fwd.z * Lurch * (1f - (1f - f) * (1f - f)));
                if (f >= 1f) _lurchT = -1f;
            }
            float prev = _next.NoseAlong;
            // True on the frame the next train strikes the tail.
            bool hit = _next.Step(dt, TailAlong);
            // Standing on the track in the next train's way.
            if (!_runOver && !_next.Hit | hit)
            {
                Vector3 L = (me - P(-1, 0f, 0f, 0f)) * U;
                // He is between where the nose was last frame, with 1 of slack, and 2 past where
                // it is now: the nose swept over him this frame.
                float behind = (along - prev) * band, reach = (along - _next.NoseAlong) * band;
                if (Mathf.Abs(L.x) < T.carWidth * .5f + 2f && L.y > -14f && L.y < T.carHeight
                    && behind >= -1f && reach <= 2f)
                {
                    _runOver = true;
                    Log("the next train ran him down");
                    SwingSfx.Scene("impact_body", me + Vector3.up, 1f, 10f, 22000f);
                    SwingPlayerDamage.Hurt(_state, 99f, "the next train");
                }
            }
            if (hit) Impact(me);
            _walkers.Clear();
            int stranded = 0;
            // Backwards, so removing one doesn't skip the next.
            for (int i = _riders.Count - 1; i >= 0; i--)
            {
                SwingActor a = _riders[i];
                int idx = RiderIndex(a);
                if (a == null || idx < 0 || a.Down) continue;
                // Commuters already walking out are handed to the next train's door each frame.
                if (_told[idx]) _walkers.Add(a.Feet);
                // Through the exit he is gone for good and is counted saved later through _gone.
                if (_told[idx] && _next.Through(a.Feet))
                {
                    _gone[idx] = true;
                    SwingReplay.Ghost(a.gameObject);
                    Destroy(a.gameObject);
                    _riders.RemoveAt(i);
                    Log("a commuter through the emergency exit");
                    continue;
                }
                if (InStranded(a.Feet, _strand)) stranded++;
            }
            _next.Door(dt, me, _walkers);
            // With no commuter left in the cars, the next train is hurried.
            if (stranded == 0 && !_next.Hit) _next.Hurry(NextHurry);
            // Inside 90 and before the hit, one commuter still in the cars screams every 1.1 to 2
            // seconds.
            if (stranded > 0 && !_next.Hit && _next.Metres < 90f && Time.time >= _screamAt)
            {
                _screamAt = Time.time + Random.Range(1.1f, 2f);
                foreach (SwingActor a in _riders)
                    if (a != null && !a.Down && InStranded(a.Feet, _strand))
                    { SwingSfx.Scene(Random.value < .5f ? "scream_female" : "scream_male", a.Head, .8f, 7f, 22000f); break; }
            }
            if (_next.Hit && !_hitDone)
            {
                // A moment after the hit before it is judged.
                if (Time.time - _hitAt > (Hero && _lost > 0 ? 2.6f : 1.4f))
                {
                    _hitDone = true;
                    AfterTheBlow();
                    if (!Live) return;
                }
            }
            if (SwingPlayerDamage.Dead || SwingJobs.Retrying) return;
            int carNow = CarAt(me);
            // The villain at the controls may drive on; otherwise, at a car with untold commuters,
            // he may send them out.
            if (!Hero && AtControls(Local(me)))
            {
                if (Press(me, me, 99f, "DRIVE THE CAR ON")) DriveOn();
            }
            else if (carNow >= 0 && ToTell(carNow) > 0 && Press(me, me, 99f, "GET THEM OUT")) Tell(carNow);
        }

        // Which car the man is at, in it or on the track beside it.
        int CarAt(Vector3 me)
        {
            // The track beside a car counts too, out to 10 past the track's half width.
            SwingStationSpec.Train t = T;
            for (int c = 0; c < t.carCount; c++)
            {
                Vector3 o = PS(c, 0f, 0f, 0f);
                float side = (me.x - o.x) * U, rise = (me.y - o.y) * U;
                if (Mathf.Abs(me.z - o.z) * U < t.carLength * .5f + 1f
                    && Mathf.Abs(side) < t.trackHalf + 10f && rise > -12f && rise < t.carHeight)
                    return c;
            }
            return -1;
        }

        /// <summary>The commuters of that car still to be told.</summary>
        int ToTell(int car)
        {
            int n = 0;
            foreach (SwingActor a in _riders)
            {
                int idx = RiderIndex(a);
                if (a != null && idx >= 0 && !a.Down && !_told[idx] && (int)RiderAt[idx].x == car) n++;
            }
            return n;
        }

        // Each commuter of the car walks out of his door, along the track and out by the
        // emergency exit.
        void Tell(int car)
        {
            // Only the first commuter sent speaks.
            bool spoke = true;
            foreach (SwingActor a in _riders)
            {
                int idx = RiderIndex(a);
                if (a == null || idx < 0 || a.Down || _told[idx] || (int)RiderAt[idx].x != car) continue;
                _told[idx] = true;
                Vector3 off = RiderAt[idx];
                // Each walks across to his aisle side, along to a door at 19 or -19 (19 for a seat
                // beyond 10), out past the car's +x side onto the track, along to the exit's z, to
                // the exit and inside it.
                float gone = off.y, seat = off.z, past = seat > 10f ? 19f : -19f;
                float tSide = (gone >= 0f ? 1f : -1f) * 6.5f, inner = T.trackHalf + 3.3f, outerV = -.4f;
                Vector3 onTrack = PS(car, inner, outerV, past), exit = _next.ExitAt;
                List<Vector3> path = new List<Vector3>
                {
                    PS(car, tSide, 0f, seat), PS(car, tSide, 0f, past), PS(car, T.carWidth * .5f + 2.6f, 0f, past),
                    onTrack, new Vector3(onTrack.x, onTrack.y, exit.z), exit, _next.ExitIn,
                };
                a.HandsUp(false, .45f);
                a.LookAway(0f);
                a.slowestSteps = .6f;
                a.Walk(path, 1.75f);
                if (spoke) { spoke = false; SwingSfx.Scene("aim_civ_okay", a.Head, .9f, 6f, 22000f); }
            }
            Log(string.Format("GET THEM OUT: car {0}'s commuters to the emergency exit", car));
        }

        /// <summary>
        /// The next train strikes: its crash, the cars' lurch and lights out, and every standing
        /// commuter still in the cars flung and counted lost.
        /// </summary>
        void Impact(Vector3 me)
        {
            _hitAt = Time.time;
            _next.Crash();
            _lurchFrom = _strand;
            _lurchT = 0f;
            for (int c = 0; c < T.carCount - 1; c++) SwingSubwayTrain.CarLit(Station, c, false);
            float fx = Fwd.z >= 0f ? 1f : -1f;
            // Set while striking them, so RiderDown neither fails the step nor credits these
            // deaths one by one.
            _trainHit = true;
            foreach (SwingActor a in _riders.ToArray())
            {
                if (a == null || a.Down || !InStranded(a.Feet, _strand)) continue;
                _lost++;
                a.Struck(Random.Range(-.25f, .25f), fx, Random.Range(70f, 95f), Random.Range(StandApart, 30f),
                    true, a.Chest, "the next train", 1.3f, default, true);
                a.CarStruck(null, Fwd * 12f);
            }
            _trainHit = false;
            // And the player, if he is in the cars or just behind them.
            Vector3 B = (me - PS(0, 0f, 0f, -T.carLength * .5f)) * U;
            // Close behind the tail: within half the car width plus 2 across, below the car top,
            // from 30 back to 2 inside the tail.
            bool near = Mathf.Abs(B.x) < T.carWidth * .5f + 2f && B.y < T.carHeight
                && B.z * fx < 2f && B.z * fx > -30f;
            // As before the | binds first: in the cars or just behind, and not already run over.
            if (!_runOver && InStranded(me, _strand) | near)
            {
                _runOver = true;
                Log("the next train hit him");
                SwingPlayerDamage.Hurt(_state, 99f, "the next train");
            }
            // The villain's count is settled at once; the hero's waits for AfterTheBlow.
            if (!Hero) Settle(false);
            Log(string.Format("the next train into the stranded cars: {0} killed in them", _lost));
        }

        // Counts the lost and the saved, and pays the morality for them once.
        void Settle(bool drivenOn)
        {
            if (_settled) return;
            _settled = true;
            _saved = 0;
            foreach (SwingActor a in _riders)
            {
                int idx = RiderIndex(a);
                // Saved: told commuters of the stranded cars now standing outside them, plus those
                // gone through the exit, who are no longer in _riders and so are not counted
                // twice.
                if (a != null && idx >= 0 && !a.Down && _told[idx] && StrandedCar((int)RiderAt[idx].x)
                    && !InStranded(a.Feet, _strand)) _saved++;
            }
            for (int i = 0; i < _gone.Length; i++) if (_gone[i] && StrandedCar((int)RiderAt[i].x)) _saved++;
            int lost = _lost;
            // Driving on leaves everyone still standing in the cars as lost.
            if (drivenOn)
            {
                foreach (SwingActor a in _riders)
                    if (a != null && !a.Down && InStranded(a.Feet, _strand)) lost++;
            }
            _lost = lost;
            if (!Hero)
            {
                // The villain is charged one harm per loss not yet paid.
                while (_paidLost < lost)
                { SwingMorality.Harm(SwingMorality.Who.Defenceless, 1f, "left the commuters to the next train", PS(0, 0f, 12f, 0f), false, false, false); _paidLost++; }
            }
            // Each saved commuter not yet paid earns one help.
            while (_paidSaved < _saved) { SwingMorality.Help(SavedR, "got the stranded commuters out before the next train"); _paidSaved++; }
            Log(string.Format("settled: {0} left to the next train, {1} got out", lost, _saved));
        }

        /// <summary>Once the next train has hit the stranded cars.</summary>
        void AfterTheBlow()
        {
            // The hero fails with any loss, otherwise the count is settled and won. The villain is
            // only spoken to; driving on ends his job.
            if (Hero)
            {
                if (_lost > 0)
                { Stumble(_lost == 1 ? "A COMMUTER WAS LEFT IN THE CARS" : "COMMUTERS WERE LEFT IN THE CARS"); return; }
                Settle(false);
                SwingJobs.Speak("job_subway_colonel_safe", Who, "They're safe. Every one of them.");
                Safe();
                return;
            }
            if (_saved > 0 && _lost == 0)
                SwingJobs.Speak("job_subway_shark_warned", Who, "Sentimental. Drive my car on, then.");
            else
                SwingJobs.Speak("job_subway_shark_left", Who, "That will keep the police busy. Drive my car on.");
        }

        /// <summary>The commuters are safe and the job is won; it is done once he is out by
        /// the emergency exit or back up the tunnel.</summary>
        void Safe()
        {
            // Wins the next-train step on the hero's side; the way out is by the emergency exit
            // through StepWayOut or, through StepOut, back up the tunnel.
            _phase = Phase.Out;
            _wayOut = true;
            _failed = null;
            _cardAt = Time.unscaledTime;
            _outFor = 0f;
            SwingJobs.PassCard("swing.job.subway", 0f);
            Over();
            StopMusic();
            SwingGoals.Xp(300);
            SwingSfx.Ui("finish");
            Vector3 ground = Platform();
            SwingJobs.Stage("THE WAY OUT", ground, Yaw(SwingSubwayTrain.StationPoint(Station, 0f, OffFor, 120f) - ground), null);
            Log("the commuters safe: the job's won; done once he's out by the emergency exit or up the bore");
        }

        void PostWayOut(Vector3 me)
        {
            // Only on the emergency-exit way out, once the doors are open.
            if (!_wayOut || !_opened || !SwingHud.Play || _next == null) return;
            SwingJobs.Objective("TAKE THE EMERGENCY EXIT");
            if ((me - _next.ExitAt).sqrMagnitude > 3f * 3f)
                SwingMarker.Post(_next.ExitAt + Vector3.up * 2.4f, "THE EMERGENCY EXIT", SwingMarker.Kind.Target);
        }

        // Up the emergency stair: a title card and out on the platform.
        void StepWayOut(Vector3 me)
        {
            if (!_wayOut || _next == null || !_next.Built) return;
            _walkers.Clear();
            // The exit door keeps working with no walkers.
            _next.Door(Time.deltaTime, me, _walkers);
            if (SwingPlayerDamage.Dead || SwingJobs.Retrying || SwingTitleCard.Up) return;
            // Pressing within 2.6 of the exit cuts to a title card and puts him on the platform.
            if (Press(me, _next.ExitAt, 2.6f, "TAKE THE EMERGENCY EXIT"))
            {
                Vector3 ground = Platform();
                SwingTitleCard.Cut(null, "THE SUBWAY HIJACK", "UP THE EMERGENCY STAIR", () =>
                {
                    SwingJobCut.Put(_motor, ground, SwingSubwayTrain.StationPoint(Station, 0f, 10f, 120f));
                }, 1.2f);
                Log("up the emergency stair: out on the platform");
            }
        }

        // The villain drives the front car on to his people.
        void DriveOn()
        {
            // Drives the villain's car on under a film: the count settled with anyone left in the
            // cars lost, Away called on the next train if it hasn't hit, the doors shut and the
            // car run at 9.
            _driving = true;
            _driveAt = Time.time;
            _driveTravel = 0f;
            _driveFrom = _strand;
            Settle(true);
            bool gap = _next.Hit;
            if (!gap) _next.Away();
            SwingSubwayTrain.HeldDoorsShut(true, false);
            SwingSubwayTrain.RunHeld(9f, 3f);
            List<SwingCutscene.Shot> shots = new List<SwingCutscene.Shot>();
            List<SwingCutscene.Cue> cues = new List<SwingCutscene.Cue>();
            List<SwingCutscene.Line> lines = new List<SwingCutscene.Line>();
            Color c = new Color(.62f, .78f, 1f);
            int front = T.carCount - 1;
            Vector3 look = P(front, -2f, 9f, 80f);
            SwingCutscene.Shot shot0 = SwingJobs.FilmShot(0f, 2.6f, P(front, 5f, 12f, 47f),
                look, 36f, "DRIVEN ON", () => look);
            shot0.eyeTo = Vector3.Lerp(shot0.eye, look, .1f);
            shots.Add(shot0);
            cues.Add(new SwingCutscene.Cue { at = .1f, sound = true, act = () => SwingSfx.Subway("subway_depart", look, 20f) });
            SwingJobs.FilmSay(cues, lines, .5f, "job_subway_shark_driveon", Who, "Good. Bring it to me.", c, out float driveOn0);
            Func<Vector3> rear = () => PS(front - 1, 3f, 9f, T.carLength * .5f - 10f);
            SwingCutscene.Shot shot1 = SwingJobs.FilmShot(2.6f, 4.4f, P(front, 19.5f, 12f, -T.carLength * .5f - 3f),
                rear(), 38f, "THE CARS BEHIND", rear);
            shot1.lookOn = rear;
            shot1.hand = .12f;
            shots.Add(shot1);
            // Without a hit yet the film stages it: the horn at 3.6, a scream at 4.4 if anyone is
            // lost, the crash and the lights out at 5.2.
            if (!gap)
            {
                // The next train reaches the stranded cars during the film.
                bool scream = _lost > 0;
                cues.Add(new SwingCutscene.Cue { at = 3.6f, sound = true, act = () =>
                    SwingSfx.Scene("air_horn", PS(0, 0f, 8f, -T.carLength * .5f), 1f, 14f, 22000f) });
                if (scream) cues.Add(new SwingCutscene.Cue { at = 4.4f, sound = true, act = () =>
                    SwingSfx.Scene("scream_female", PS(front - 1, 0f, 10f, 0f), .9f, 12f, 22000f) });
                cues.Add(new SwingCutscene.Cue { at = 5.2f, act = () =>
                {
                    if (_next != null) _next.CrashAt(TailAlong);
                    for (int i = 0; i < T.carCount - 1; i++) SwingSubwayTrain.CarLit(Station, i, false);
                } });
            }
            SwingJobs.FilmSay(cues, lines, 6.2f, "job_subway_shark_stopped", Who,
                "Right where my people are waiting. Thank you.", c, out float driven);
            // The last shot runs to the end of the closing line, at least 1.6: a 3-second line
            // gives 6.2 + 3 + 0.3 - 7 = 2.5.
            SwingCutscene.Shot shot2 = SwingJobs.FilmShot(7f, Mathf.Max(1.6f, 6.2f + driven + OffFor - 7f),
                P(front, 5f, 12f, 47f), look, 36f, "MY PEOPLE", () => look);
            shots.Add(shot2);
            Log(string.Format("DRIVE THE CAR ON: {0} left in the cars behind", _lost));
            _film = SwingCutscene.Play("THE CARGO", shots, cues, lines, () => look, DriveOnEnd)
                .Fades(.2f, .4f).Exposed();
        }

        // While the car drives on: the cars behind and the next train drift back.
        void StepDriving()
        {
            if (SwingReplay.Replaying) return;
            // Distance the car moves this frame: its speed times the frame time.
            float dt = SwingSubwayTrain.HeldRun * Time.deltaTime;
            // For 80 of travel the cars behind and the next train are moved back by it, so the gap
            // to the front car grows.
            if (_driveTravel < 80f && dt > 0f)
            {
                _driveTravel += dt;
                SetStrand(_driveFrom - Fwd.z * _driveTravel);
                if (_next != null) _next.Drift(-Fwd.z * _driveTravel);
                Vector3 dp = -Fwd * dt;
                foreach (SwingActor a in _riders)
                {
                    int idx = RiderIndex(a);
                    if (a == null || idx < 0 || a.Down || !_told[idx]) continue;
                    // Told commuters beyond the car's half width plus 1.2 are on the track and
                    // carried back with it; those still inside move with the cars through
                    // SetStrand.
                    if ((a.Feet.x - P(-1, 0f, 0f, 0f).x) * U < T.carWidth * .5f + 1.2f) continue;
                    a.Place(a.Feet + dp, a.Yaw);
                }
            }
            if (_next != null) _next.Step(0f, TailAlong);
            if (_film == null || !SwingCutscene.Playing) DriveOnEnd();
        }

        // At the next station with the cargo: the job is done.
        void DriveOnEnd()
        {
            // Runs once, from the film's end or from StepDriving.
            if (!_driving || _phase != Phase.Next) return;
            _film = null;
            SwingSubwayTrain.RunHeld(0f, 0f);
            // The platform at station 1 on the same side; a zero point falls back to the held
            // station's platform.
            Vector3 ground = SwingSubwayTrain.StationPoint(1, _ringSide * (T.trackHalf + 38f), OffFor, -120f);
            if (ground == Vector3.zero) ground = Platform();
            SwingJobCut.Put(_motor, ground, ground + Vector3.forward * 10f + Vector3.up * 1.6f);
            _phase = Phase.Out;
            _failed = null;
            // Set 0.6 ahead, the same value passed to PassCard.
            _cardAt = Time.unscaledTime + .6f;
            _outFor = 0f;
            SwingJobs.PassCard("swing.job.subway", .6f);
            Over();
            StopMusic();
            SwingGoals.Xp(300);
            SwingSfx.Ui("finish");
            Log("driven on: at the next station with the cargo");
            // Done at once: driving on needs no walk out.
            Done();
        }

        // --- the command points -----------------------------------------------------------------

        // The interact prompt at a point: within reach (a reach of 90 or more is anywhere),
        // never while driving, seated or under a film. True once pressed.
        bool Press(Vector3 me, Vector3 at, float reach, string what)
        {
            // A reach of 90 or more skips the distance test; otherwise he must be within reach
            // over the ground and within 2.2 in height.
            if (reach < 90f)
            {
                Vector3 d = me - at;
                float rise = d.y;
                d.y = 0f;
                if (d.sqrMagnitude > reach * reach || Mathf.Abs(rise) > 2.2f) return false;
            }
            if (SwingDriver.Active || SwingDriver.Transitioning || (_motor != null && _motor.Seated) || SwingCutscene.Playing)
                return false;
            // Set once the prompt would show, even if the HUD then hides it.
            OwnsY = true;
            if (!SwingHud.Play) return false;
            SwingHud.Prompt(SwingAsk.Interact(what), SwingHud.Pri.Interact);
            // The press is consumed so nothing else acts on it.
            if (_input == null || !_input.InteractPressed) return false;
            _input.ConsumeInteract();
            return true;
        }

        // --- markers ---------------------------------------------------------------------------

        void PostNext(Vector3 me)
        {
            // The HUD for the next-train step; nothing while driving.
            if (!SwingHud.Play || _driving) return;
            SwingHud.Step("job.subway", "THE SUBWAY HIJACK  ·  " + StepWord[4], 0);
            int inCars = 0, untold = 0, riders = 0;
            foreach (SwingActor a in _riders)
            {
                int idx = RiderIndex(a);
                if (a == null || idx < 0 || a.Down) continue;
                riders++;
                // inCars counts standing commuters of the stranded cars still inside them; untold
                // counts those of the stranded cars not yet sent out.
                if (StrandedCar((int)RiderAt[idx].x) && InStranded(a.Feet, _strand)) inCars++;
                if (!_told[idx] && StrandedCar((int)RiderAt[idx].x)) untold++;
            }
            if (Hero) SwingHud.Count("job.subway.riders", "COMMUTERS", riders, SwingUI.HeroC, 12);
            if (_next != null && !_next.Hit)
                SwingHud.Count("job.subway.next", "THE NEXT TRAIN", SwingType.Metres(_next.Metres), SwingUI.DangerC, 10);
            // After the hit the hero gets no objective here; the villain is sent to the controls.
            if (_next != null && _next.Hit)
            {
                if (!Hero)
                {
                    SwingJobs.Objective("DRIVE THE CAR ON AT THE CONTROLS");
                    if (!AtControls(Local(me)))
                        SwingMarker.Post(P(T.carCount - 1, Controls.x, 8f, Controls.z + Lurch), "THE CONTROLS", SwingMarker.Kind.Target);
                }
                return;
            }
            if (Hero)
                SwingJobs.Objective(inCars > 0 ? "A TRAIN IS COMING UP BEHIND THE STRANDED CARS  ·  GET THE COMMUTERS OUT"
                    : "THE COMMUTERS ARE OUT  ·  STAND CLEAR OF THE CARS");
            else
                SwingJobs.Objective(inCars > 0 ? "A TRAIN IS COMING UP BEHIND THE STRANDED CARS  ·  GET THEM OUT, OR DRIVE THE CAR ON"
                    : "DRIVE THE CAR ON AT THE CONTROLS");
            // The stranded cars are marked while any are untold and he isn't at the last of them.
            if (untold > 0 && CarAt(me) != T.carCount - 2)
                SwingMarker.Post(PS(T.carCount - 2, T.carWidth * .5f + 3f, 9f, 0f), "THE STRANDED CARS", SwingMarker.Kind.Target);
            // The villain sees the controls marker once the cars are empty or he is in the front
            // car, unless already there.
            if (!Hero && (inCars == 0 || CarAt(me) == T.carCount - 1) && !AtControls(Local(me)))
                SwingMarker.Post(P(T.carCount - 1, Controls.x, 8f, Controls.z + Lurch), "THE CONTROLS", SwingMarker.Kind.Target);
        }
    }
}
