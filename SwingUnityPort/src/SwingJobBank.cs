using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The bank job for either side: the film, the queue at the hatch, the fight, the vault and the box,
    /// the carry and the armoured car's getaway, and the police besides.
    /// </summary>
    [DefaultExecutionOrder(250)]
    public sealed partial class SwingJobBank : MonoBehaviour
    {
        const float U = 6.76f;
        const string Key = "swing.job.bank", Name = "THE BANK";
        const int EndClean = 1, EndLoss = 2;
        const float CastAt = 290f, AwayAt = 230f, AwayWarn = 150f, PutAwayAt = 150f, EscapeAt = 85f, Stray = 75f,
            ReadyMost = 20f, Calm = 2.5f;
        const int LastFew = 4;
        const float RouseAfter = 20f, ThreatAfter = 16f, ThreatEvery = 14f, ThreatReach = 5.5f, HitGap = 2.4f,
            CrewMoreAt = 4f, GuardsMoreAt = 2f, ReinforceMost = 40f, VaultOpens = 10f, SwatEvery = 14f;
        const int HitsToDie = 5, MostLost = 2;
        const float RunMost = 600f, RunLeast = 260f, ChaseSlack = 70f, ChaseGap0 = 12f, ChaseGap = 8.5f, ChasePace = 21f;
        const int Chasers = 4;
        const float LinesX = 37f, RunIn = 70f, RunPace = 17f, LaneOut = 3.1f, TakeReach = 1.9f, HandReach = 2.6f, LeftFor = 10f;
        const float TakeFor = 3.5f, PickFor = 0.8f, RunnerGap = 3f, AtTheBox = 1.2f, BoxPace = 24f;
        const int PoliceBlockers = 54, SwatMen = 6, Officers = 8, RunStars = 3;

        static SwingJobBank _it;
        static SwingJobs.Job _job;
        public static bool OwnsY { get; private set; }
        public const string OpenedKey = "swing.job.bank.opened";

        Part _part;
        bool _on, _hero;
        float _t, _partT, _lookAt, _findAt;
        SwingPlayerMotor _motor;
        SwingInput _input;
        SwingCutscene _film;
        const int FewestMen = 8;
        float _wantedAt;
        int _built;
        float _seeAt;
        const int SecondGroup = 4;
        Began _step;
        SwingOpponent _carrier, _threat;
        SwingActor _threatened;
        Vector3 _boxAt;
        Transform _case;
        bool _roused, _moreSent, _hasBox, _leadOpen, _managerSaid, _caseDown, _soldierUp;
        int _lost, _moreLeft, _swatLeft, _firstLeft, _firstCount;
        float _threatAt, _moreAt, _moreSince, _vaultT, _swatAt, _calmTill;
        Bx _bx;
        bool _kept, _fromDrawer;
        float _takeT, _runnerAt, _runSentAt;
        int _runTries;
        Transform _set;
        bool _wanted, _crewBlow;
        int _castAt, _warmed;
        SwingActor _soldier;
        const double DressMs = 2.5, MakeAfterMs = 1d;
        const int DressAtOnce = 3;
        bool _castSaid;
        static int[] _order;
        SwingJobWarm _warm;
        const float CounterBack = 14f, WallLie = 13.6f, DownWalkMost = 3f, WordBeat = 1.1f;
        const string WordKey = "job.bank.hostage";
        string _wordNext;
        int _picked;
        SwingCutscene _boxFilm, _fileFilm;
        Transform _fileSet, _fileLid, _fileCover, _fileOpen, _filePhoto;
        Light _fileLamp;
        RenderTexture _photo;
        Material _photoMat;
        static Material _boxSteel, _boxBrass, _manila, _page, _ink, _redInk;
        const int TheManager = 7;
        SwingCutscene _returnFilm;
        bool _closing;
        const float TruckPace = 13f, YardPace = 6f, TruckAccel = 3.2f, TruckBrake = 7f, TruckTurn = 1.15f, TruckLook = 12f,
            TruckBlockedFor = 3.5f, TruckWearToStop = 0.06f, ScanEvery = 0.12f, ScanAhead = 24f;
        SwingVan _truck;
        Transform _truckHolder;
        AudioSource _truckEngine;
        Ga _ga;
        bool _routeOk, _gotAway, _truckSaid;
        Vector3 _laneO, _haltAt, _lastTruckAt;
        float _laneIn, _laneEnd, _gaSpeed, _blockedT, _wear0, _restT, _outAt, _scanAt, _truckMoved;
        int _outN;
        static Material _bandMat, _portMat;
        bool _truckTried, _chasing;
        float _chaseSirenAt;
        Transform _street;
        bool _policeUp, _policeFreed, _linesUp;
        int _policeSaid;
        float _policeSayAt, _policeHeldTill, _sirenAt;
        static Material _jersey, _horse, _amber;
        static int _closed;
        const int AtWindow = 2, NextInLine = 0, TellerAtWindow = 5;
        const float InLineReach = 0.9f, WindowReach = 1.1f, ServedFor = 3.4f, NextFor = 3.8f, LoudGunFor = 0.5f, LoudNear = 120f;
        bool _loud, _windowDone;
        int _queueStep;
        float _lineT, _gunUpFor, _gunFindAt;
        SwingGunner _gun;
        SwingElectricArc _volt;
        SwingFirePower _flame;
        SwingCutscene _windowFilm;

        // ------------------------------------------------------------ the band that lives with the job

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _it = null; _job = null; OwnsY = false; Open(); }

        [RuntimeInitializeOnLoadMethod]
        static void Boot()
        {
            // The handler is removed before it is added again, so a repeated boot never leaves two
            // handlers subscribed.
            SwingSaveGame.Loaded -= OnLoaded;
            SwingSaveGame.Loaded += OnLoaded;
            // Only one host object is ever made. Fresh clears _it at subsystem registration, so
            // each play session in the editor builds a new one.
            if (_it != null) return;
            var go = new GameObject("~SwingJobBank");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingJobBank>();
            go.AddComponent<SwingJobEyes>().look = _it.Eyes;
            _job = new SwingJobs.Job
            {
                key = Key,
                name = Name,
                begin = side => _it.Begin(side),
                running = () => _it != null && _it._on,
                abort = () => { if (_it != null) _it.LetGo(); },
                blocked = () => _it != null ? _it.Blocked() : "THE BANK ISN'T READY YET"
            };
            SwingJobs.Register(_job);
        }

        /// <summary>
        /// This keeps _it pointing at the live component even if another instance is made some
        /// other way. OnDestroy clears the pointer only when it is still this instance.
        /// </summary>
        void Awake() { _it = this; useGUILayout = false; }

        // ------------------------------------------ the men sorted for each side, from the first moment

        // Kept up a step ahead of the choice, so the men in the street are already in place when the stage
        // lands.
        float _aheadLook;
        bool _painted;
        void PaintAhead()
        {
            // Checked four times a second on unscaled time, so the lookup does not repeat every
            // frame and still runs while the game is paused.
            if (Time.unscaledTime < _aheadLook) return;
            _aheadLook = Time.unscaledTime + 0.25f;
            // The result is kept so Blocked can hold the choice open until the street men for the
            // side now chosen are in place.
            _painted = _hands.Ahead(SwingJobs.SideNow == SwingSides.Side.Shark ? VillainsLooks : HerosLooks);
        }

        string Blocked()
        {
            if (_motor == null || !SwingJobBankSet.Ready) return "THE BANK ISN'T READY YET";
            if (!_hands.CanHire(FewestMen)) return "THE BANK ISN'T READY YET";
            // Hold the choice open until the bank is cast, dressed, painted and its car tried, but once it is
            // wanted for no longer than ReadyMost.
            if (_part == Part.Idle && (!_wanted || _castAt < CastCount || _dressing.Count > 0 || !_painted || (_truck == null && !_truckTried))
                && (!_wanted || Time.unscaledTime - _wantedAt < ReadyMost))
                return "ONE MOMENT  ·  THE BANK IS GETTING READY";
            return null;
        }

        /// <summary>A loaded save drops whatever run was going.</summary>
        static void OnLoaded()
        {
            // Strike(false) tears the run down without counting it. A save taken mid-run does not
            // carry the run's own state, so it cannot be resumed.
            if (_it != null && _it._part != Part.Idle) _it.Strike(false);
        }

        // ----------------------------------------------- the eyes, the body, and where things stand this frame

        void Eyes()
        {
            if (_part == Part.Idle || _motor == null || !SwingJobBankSet.Ready || SwingJobs.Retrying) return;
            _hands.Eyes();

            if (_on && _part != Part.Film && !SwingPlayerDamage.Dead)
            {
                if (_part != Part.Queue) PoliceEyes();
                if (_part == Part.Fight || _part == Part.Vault || _part == Part.Box) StepMore();
                if (_part == Part.Getaway) ChasersEyes();
                if (_part == Part.Carry && !_hero) StepSwat();
                if (_hero && _gotAway && (_part == Part.Box || _part == Part.Carry) && !_soldierUp) _soldierUp = SoldierFromCruiser();
            }

            // Outside the After part, nothing below runs. Inside it, the check happens at most
            // every 0.4 s of unscaled time.
            if (_part != Part.After || Time.unscaledTime < _seeAt) return;
            _seeAt = Time.unscaledTime + 0.4f;
            ChasersAway();
            // The set is cleared only when no men are left, he is more than PutAwayAt from the
            // centre, and the set is out of sight. Otherwise it stays up for him to see.
            if (_hands.Empty && Flat(_motor.transform.position - Centre) > PutAwayAt && !SetSeen()) Strike(false);
        }

        // ------------------------------------------------------------------------ small local helpers

        static Vector3 W(Vector3 local) => SwingJobBankSet.World(local);
        static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);
        static float Flat(Vector3 d) => new Vector2(d.x, d.z).magnitude;
        static float YawOf(Vector3 worldDir) => Mathf.Atan2(worldDir.x, worldDir.z) * Mathf.Rad2Deg;
        static Vector3 Centre => W(V(0f, 0f, 14.5f));
        static Vector3 Floor(Vector3 p)
        {
            // Inside the bank and below Calm height, a point lands on the bank's own floor.
            // Outside, the street height is looked up in city units, which are U = 6.76 times
            // larger, and then scaled back.
            if (SwingJobBankSet.Holds(p, 0.5f) && SwingJobBankSet.Local(p).y < Calm) return new Vector3(p.x, W(Vector3.zero).y, p.z);
            return new Vector3(p.x, SwingCityBoxes.StreetSurfaceHeightAt(p.x * U, p.z * U) / U, p.z);
        }

        /// <summary>
        /// Logs a line; once a run is on, with the side, the part, the clock and where the player stands in
        /// the bank's own frame.
        /// </summary>
        static void Log(string s)
        {
            var it = _it;
            if (it == null || it._motor == null || !SwingJobBankSet.Ready || it._part == Part.Idle)
            {
                Debug.Log("[SWING] bank · " + s);
                return;
            }
            Vector3 p = SwingJobBankSet.Local(it._motor.transform.position);
            Debug.Log($"[SWING] bank · {s} · {(it._hero ? "hero" : "villain")}, {it._part}, {it._t:0} s, him ({p.x:0.0}, {p.y:0.0}, {p.z:0.0}) in its frame");
        }

        void Go(Part p) { _part = p; _partT = 0; Log("part: " + p); }

        // -------------------------------------------------------------------------------- frame

        void Update()
        {
            // This is cleared at the start of every frame. It is only true for the rest of the
            // frame if something sets it again.
            OwnsY = false;
            // The player motor is searched for at most every 2 s until one is found, because the
            // find call scans the whole scene.
            if (_motor == null && Time.unscaledTime >= _findAt) { _findAt = Time.unscaledTime + 2f; _motor = FindFirstObjectByType<SwingPlayerMotor>(); if (_motor != null) _input = _motor.GetComponent<SwingInput>(); }
            if (_motor == null || _job == null) return;
            if (_input == null) _input = _motor.GetComponent<SwingInput>();

            // Without the built bank there is nothing to run on: stand down.
            if (!SwingJobBankSet.Ready)
            {
                _job.ringAt = Vector3.zero;
                if (_part != Part.Idle || _set != null || _truck != null) Strike(false);
                return;
            }
            // If the city is rebuilt, every world position taken from the old build is stale, so
            // the run is dropped.
            if (_part != Part.Idle && _built != SwingJobBankSet.Built)
            {
                Log("the city was built again under it"); Strike(false); return;
            }
            // Once he is back among the rooms or on the home screen, the run reads as over.
            if (_part == Part.After && (SwingNet.InRoom || SwingHomeScreen.Active)) { Strike(false); return; }

            var me = _motor.transform.position;

            // ---------------------------------------- what the ring holds is lit and is one purchase for all

            if (Time.unscaledTime >= _lookAt)
            {
                _lookAt = Time.unscaledTime + 1f;
                _job.ringAt = W(SwingJobBankSet.RingMark);
                // The bank is wanted while a run is on, or while the job is still to do and he is near; a
                // little further once the set is up, so turning for a moment does not switch it.
                bool was = _wanted;
                // Two ranges are used here. Before the set exists the bank must come within
                // CastAt, 290 m. Once the set is up the range widens to 340 m, so a short step
                // back across the line does not tear the set down and rebuild it.
                _wanted = _part != Part.Idle || (SwingJobs.Todo(Key) && Flat(me - Centre) < (_set != null ? 340f : CastAt));
                if (_wanted && !was) _wantedAt = Time.unscaledTime;
                // Walked away before a run began: the set goes.
                if (!_wanted && _part == Part.Idle && _set != null) Strike(false);
            }
            if (_wanted)
            {
                CastStep();
                if (_part == Part.Idle) PaintAhead();
            }
            if (_choice.Open) _choice.Step();
            if (_part == Part.Idle) return;

            float dt = Time.deltaTime;
            // While he is dead or a retry is in progress, the run clock stops. The truck and the
            // chasers are still stepped, with the pause passed in.
            bool paused = _on && (SwingPlayerDamage.Dead || SwingJobs.Retrying);
            // The queue's own time is outside the run's clock.
            if (!paused && _part != Part.Queue) _t += dt;
            KeepHands();
            StepPolice(dt);
            StepTruck(dt, paused);
            StepChasers(dt, paused);
            StepCase(dt);
            StepCue();
            StepSay();
            if (_part == Part.Film) { if (SwingCutscene.Playing) return; if (_film != null) FilmEnd(); }
            if (_part == Part.After) { StepAfter(me, dt); return; }
            if (!_on) return;
            if (paused)
            {
                // Any threat on a hostage is dropped. The next one is put off by ThreatAfter, 16
                // s, so a restart does not open straight into a threat.
                if (_threat != null) { ThreatOff(); _threatAt = _t + ThreatAfter; }
                return;
            }
            _partT += dt;
            // Cutscenes that play mid-run, such as the box, the file and the window, still let the
            // part clock run. Everything below that frame is held back.
            if (SwingCutscene.Playing) return;

            StepCrewBoard();

            // Walking too far from the bank, or from the armoured car on the hero's getaway, fails the run;
            // the villain's carry and run are exempt.
            if (_hero || (_part != Part.Carry && _part != Part.Run))
            {
                // The hero's limit widens by ChaseSlack, 70 m, once the car is out. For example,
                // during the getaway the fail line sits at 230 + 70 = 300 m from the car.
                bool carOut = _hero && (_part == Part.Getaway || _gotAway && _part == Part.Box);
                float from = Flat(me - AwayFrom(me)), limit = AwayAt + (carOut ? ChaseSlack : 0f);
                if (SwingJobs.Leash(from, limit, LeftFor, 80f, carOut ? "GO AFTER THE ARMOURED CAR" : "GO BACK TO THE BANK"))
                { Log($"failed: he left ({from:0} m)"); SwingJobs.Fail(carOut ? "YOU LEFT THE ARMOURED CAR" : "YOU LEFT THE BANK"); End(); return; }
            }

            StepRoutes();
            SwingHud.Step("job.bank", Name, 0);

            if (_part == Part.Queue) { StepQueue(me, dt); return; }
            if (_hero) StepHero(me, dt);
            else StepVillain(me, dt);
        }

        /// <summary>The point the away-meter is measured from: the bank, or on the hero's getaway the armoured car or where it stopped.</summary>
        Vector3 AwayFrom(Vector3 me)
        {
            if (!_hero) return Centre;
            // While the car is still moving its root is used. Once it has stopped or is gone, the
            // fixed halt point is used.
            if (_part == Part.Getaway) return _truck == null || _truck.root == null || _ga == Ga.Out ? _haltAt : _truck.root.position;
            // The carry runs from where the box went into the car to the bank, so it is measured from the
            // nearest point on that line.
            if (_gotAway && _part == Part.Box) return _haltAt;
            if (_gotAway && _part == Part.Carry)
            {
                Vector3 axis = Centre - _haltAt; axis.y = 0f;
                // This projects him onto the segment from the halt point to the bank and clamps
                // the fraction to 0..1, so he is never measured past either end. A segment shorter
                // than 1 m, compared as a squared length, counts as zero length and falls back to
                // the halt point.
                float along = axis.sqrMagnitude > 1f ? Mathf.Clamp01(Vector3.Dot(me - _haltAt, axis) / axis.sqrMagnitude) : 0f;
                return _haltAt + axis * along;
            }
            return Centre;
        }

        // ------------------------------------------------------------------------------- objectives

        void Tell(string objective) { SwingJobs.Objective(objective); }

        void OnDestroy() { if (_it != this) return; Strike(false); _it = null; }

        // Lines for the voice, spoken one at a time and never during a cutscene.
        float _sayAt;
        void Say(string clip, string who, string text) => _sayQ.Add((clip, who, text));
        void StepSay()
        {
            // Lines wait behind a cutscene and behind the last line's length plus 0.3 s, so they
            // are played in the order they were queued and never overlap.
            if (_sayQ.Count == 0 || Time.unscaledTime < _sayAt || SwingCutscene.Playing) return;
            var s = _sayQ[0]; _sayQ.RemoveAt(0);
            _sayAt = Time.unscaledTime + SwingJobs.Speak(s.Item1, s.Item2, s.Item3) + 0.3f;
        }

        // ----------------------------------------------------------------------------------- begin

        /// <summary>
        /// Starts a run on the given side: the men, the people, the police and the armoured car, then the
        /// opening film.
        /// </summary>
        void Begin(SwingSides.Side side)
        {
            // Begin is only reached after Blocked has returned null, so a missing motor or set
            // here is a real error and not a case to handle quietly.
            if (_motor == null || !SwingJobBankSet.Ready) throw new System.InvalidOperationException("no bank to begin in");
            // A run already in progress is struck with true before the new one is set up.
            if (_part != Part.Idle) Strike(true);

            _hero = side == SwingSides.Side.Military;
            _t = 0; _on = true; _wanted = true; _built = SwingJobBankSet.Built;
            CastAll();
            CastFresh();
            ResetRun();

            _hands.Begin(!_hero, false);

            // The villain leaves posts 0, 1, 3 and 4 empty; from post 6 on they stand in the vault.
            var lobby = new List<Vector3>(); var vaultStand = new List<Vector3>();
            var posts = SwingJobBankSet.PostMarks;
            for (int i = 0; i < posts.Length; i++)
                if (_hero || (i != 0 && i != 1 && i != 3 && i != 4))
                    (i >= 6 ? vaultStand : lobby).Add(W(posts[i]));
            // The ways in: two each, at the two marks.
            var ways = new List<Vector3>(); for (int i = 0; i < 4; i++) ways.Add(W(SwingJobBankSet.WayInMarks[i % 2]));
            float door = SwingJobBankSet.Yaw(Vector3.back);
            // The hero's side wears the police, the villains the crew.
            var heroLook = SwingArmyBodies.Look.Officer;
            var villainLook = SwingArmyBodies.Look.Crew;
            _uPosts = Unit("the lobby", lobby, door, _hero ? heroLook : villainLook);
            _uVault = Unit("the vault", vaultStand, door, _hero ? SwingArmyBodies.Look.Swat : villainLook);
            _uMore = Unit("round the corner", ways, door, _hero ? heroLook : villainLook);
            // The hero's armoured car has two of its crew at its home mark; the villain has none there.
            var yardCrew = new List<Vector3> { W(TruckHomeMark), W(TruckHomeMark) };
            _uTruck = _hero ? Unit("the armoured car", yardCrew, SwingJobBankSet.Yaw(Vector3.forward), SwingArmyBodies.Look.Crew) : -1;

            _firstCount = _hero ? lobby.Count : 0;
            // The hero's lobby starts empty and _firstCount holds its size, so those men can come
            // out later. The villain's lobby is filled at once.
            Man(_hero ? 0 : lobby.Count, vaultStand.Count);
            PlaceQueue();

            _bx = Bx.Drawer; _caseDown = true;
            if (_case != null) _case.gameObject.SetActive(false);
            SwingJobBankSet.SetVault(_hero, true);
            SwingJobBankSet.SetDrawer(false, true);
            PoliceBegin();
            TruckBegin();

            CueOn();
            Go(Part.Film);
            PlayFilm();
            Log($"accepted, {(_hero ? "the hero's" : "the villain's")}: {_hands.Living(_uPosts) + _hands.Living(_uVault)} men up, {_people.Count} people in the bank, " + (_routeOk ? "a getaway road behind it" : "no getaway road"));
        }

        int Unit(string name, List<Vector3> posts, float yaw, SwingArmyBodies.Look look) => _hands.AddUnit(name, posts, yaw, look);

        void Man(int lobby, int vault)
        {
            _hands.Fill(_uPosts, lobby, true, true, null);
            _up.Clear();
            _hands.Fill(_uVault, vault, true, true, _up);
            // The hero's man for the box is the first one posted in the vault.
            _carrier = _hero && _up.Count > 0 ? _up[0] : null;
            _up.Clear();
            if (_carrier == null && _hero && vault > 0) Log("no body free for the man for the box: the nearest of the rest goes for it");
        }

        // ------------------------------------------------------------------- save, and the restage

        void Save()
        {
            var s = new Began
            {
                part = _part, posts = _hands.Living(_uPosts), vault = _hands.Living(_uVault), first = _firstLeft,
                more = _moreLeft + _hands.Living(_uMore), lost = _lost, sent = _moreSent, freed = _policeFreed, t = _t,
                box = _boxAt, gotAway = _gotAway, halt = _haltAt
            };
            // Each hostage's state is capped at the size of the saved arrays. A hostage who is
            // missing, dead or a ghost is saved as gone, and one without a body falls back to
            // their mark.
            for (int i = 0; i < _people.Count && i < s.gone.Length; i++)
            {
                var a = _people[i].a;
                s.gone[i] = a == null || a.DownDead || a.ghost;
                s.at[i] = a != null ? a.Feet : W(SwingJobBankSet.PeopleMarks[_people[i].at]);
                s.face[i] = a != null ? a.transform.eulerAngles.y : 0f;
            }
            _step = s;

            // Where the step starts again: its name, the spot and the way he faces.
            var ring = SwingJobBankSet.RingMark; var vaultHere = SwingJobBankSet.VaultMark + new Vector3(4, 0, 0);
            string note; Vector3 mark; float? yaw;
            switch (_part)
            {
                case Part.Queue: { note = "THE QUEUE"; mark = W(ring); yaw = SwingJobBankSet.Yaw(SwingJobBankSet.DoorMark - ring); break; }
                case Part.Vault: case Part.Box:
                    // Once the car has got away, the box lies out in the street, so the restart
                    // puts him beside the box instead of at the bank.
                    if (_gotAway) { note = "BOX 1138"; mark = Beside(_boxAt); yaw = YawOf(_boxAt - mark); break; }
                    note = _part == Part.Vault ? "THE VAULT" : "BOX 1138";
                    // If the vault is already clear, the restart is at the vault door. Otherwise
                    // it is back at the ring, facing the door.
                    var tap = s.vault == 0 ? vaultHere : ring;
                    mark = W(tap); yaw = SwingJobBankSet.Yaw(tap == vaultHere ? SwingJobBankSet.VaultMark - vaultHere : SwingJobBankSet.DoorMark - ring); break;
                case Part.Getaway: note = "THE ARMOURED CAR"; mark = W(YardCorner); yaw = YawOf(_routeOk ? _laneD : SwingJobBankSet.Dir(Vector3.right)); break;
                case Part.Carry:
                    note = _hero ? "BACK TO THE VAULT" : "THE WAY OUT";
                    if (_hero && _gotAway) { mark = Beside(_boxAt); yaw = YawOf(_boxAt - mark); break; }
                    mark = W(_hero ? ReturnStand : SwingJobBankSet.BoxMark);
                    yaw = SwingJobBankSet.Yaw(_hero ? ManagerWaits - ReturnStand : V(-1f, 0f, -1f));
                    break;
                // The villain's run has no fixed spot, so no mark or facing is given.
                case Part.Run: note = "THE POLICE"; mark = default; yaw = null; break;
                default: note = "THE LOBBY"; mark = W(ring); yaw = SwingJobBankSet.Yaw(SwingJobBankSet.DoorMark - ring); break;
            }
            SwingJobs.Stage(note, mark, yaw, Restage);
            Log($"step {note}: men {s.posts} + {s.vault} + {s.more}{(s.first > 0 ? $" ({s.first} still to come out of the back)" : "")}, {_lost} hostages lost");
        }

        /// <summary>A spot on the floor beside the point, on the armoured car's right.</summary>
        Vector3 Beside(Vector3 p)
        {
            // On the truck's own right.
            Vector3 right = _truck != null && _truck.root != null ? _truck.root.right : Vector3.right;
            // The truck's right is flattened onto the ground. If it points nearly straight up or
            // down, world right is used instead of normalising a near-zero vector.
            right.y = 0f; right = right.sqrMagnitude > .0001f ? right.normalized : Vector3.right;
            return Floor(p + right * 2.8f);
        }

        /// <summary>
        /// The steps again, from the state that was saved at each step's own start: the same men up, the
        /// hostages moved back out to where they stood, the vault and the drawer put how they were, the
        /// police people again.
        /// </summary>
        void Restage()
        {
            var s = _step;
            if (!_on || s == null || !SwingJobBankSet.Ready) return;

            ThreatOff();
            FileAway();
            _sayQ.Clear();
            _hands.Again();
            // The clock goes back to the saved time. Calm then starts from that time, so the first
            // Calm seconds after a restart are quiet.
            _t = s.t; _part = s.part; _partT = 0; _vaultT = 0; _threatAt = 0; _calmTill = _t + Calm; _roused = false; _crewBlow = false; _soldierUp = false; _closing = false; _leftWas = -1;
            _lost = s.lost; _boxAt = s.box; _gotAway = s.gotAway; _haltAt = s.halt;
            _bx = BoxAsStepBegan(_part); _kept = false; _takeT = 0;
            _runnerAt = _t; _runTries = 0; _noRun.Clear();
            // The box flags follow from the part alone: the box is in hand for Carry and Run, and
            // the lead is open from Box onwards.
            _hasBox = _part == Part.Carry || _part == Part.Run; _leadOpen = _part == Part.Box || _part == Part.Carry || _part == Part.Run;
            _moreSent = s.sent; _moreLeft = s.more; _firstLeft = s.first; _moreAt = _t + 3f; _moreSince = _t;
            _loud = _part != Part.Queue;
            Man(s.posts, s.vault);
            CastFresh();
            // Only the queue rebuilds the crowd from scratch. Every other part puts each hostage
            // back where they were saved, and leaves the ones saved as gone out.
            if (_part == Part.Queue) { PlaceQueue(); QueueAgain(); }
            else PlaceCast(s.gone, s.at, s.face);

            WordOff();
            // Outside the queue the people get down again, except on the hero's later steps.
            if (_part != Part.Queue && (!_hero || _part == Part.Fight)) GetDown(true);

            SwingJobBankSet.SetVault(_hero || _part == Part.Box || _part == Part.Carry || _part == Part.Run, true);
            SwingJobBankSet.SetDrawer(_hero ? _bx != Bx.Drawer : _part == Part.Carry || _part == Part.Run, true);
            PoliceRestage(s.freed);
            TruckRestage();

            if (_hero)
            {
                if (_part == Part.Getaway)
                {
                    // On the getaway the case is placed at the box spot and hidden at once, since
                    // at that point it is in the car.
                    _caseDown = false; DropCase(_boxAt); _case.gameObject.SetActive(false);
                }
                else if (_bx == Bx.Drawer)
                {
                    _caseDown = true; if (_case != null) _case.gameObject.SetActive(false);
                }
                else
                {
                    _caseDown = true; DropCase(_boxAt);
                    if (_hasBox) _case.gameObject.SetActive(false);
                    StepCase(0);
                }
                if (_part != Part.Fight && _part != Part.Queue) { PeopleOut(); ManagerToVault(true); }
                if (_part == Part.Fight) SendCarrier();
            }
            else
            {
                // On the villain's carry, the crew goes in and straight back out, and the SWAT men
                // are counted down from SwatMen starting 6 s after the restart.
                if (_part != Part.Queue && _part != Part.Run) { CrewIn(); if (_part == Part.Carry) { CrewOut(); _swatLeft = SwatMen; _swatAt = _t + 6f; } }
                if (_part == Part.Run) SwingWanted.Pursuit(RunStars, "box 1138 out of First Harbor Trust, again from the step");
            }
            Log($"again from the step as it began: {_hands.Living(_uPosts)} + {_hands.Living(_uVault)} up, {_firstLeft} + {_moreLeft} to come");
        }
    }
}
