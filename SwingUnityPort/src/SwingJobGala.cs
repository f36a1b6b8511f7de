/*
 * Runs the rooftop gala job as one persistent MonoBehaviour. It registers itself with SwingJobs,
 * waits until the roof set has a place, and on Begin dresses the set, casts the room and plays an
 * opening film. Update then drives a phase machine. Cutscene phases wait for SwingCutscene to
 * stop, the Lair phase runs by itself, and live phases step the men, the army and the current
 * phase before posting HUD objectives and markers. On the shark man's side, taking the senator
 * moves the run through Glass and Ship. Carrying her far enough off the roof switches it to the
 * Run to his sub, and Pass closes the job with the side's ending.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// THE ROOFTOP GALA - the senator hosts a gala on a roof. Working for the colonel, you stay
    /// near her, find the shark man's man among her guests and hold off his attacks. Working for
    /// the shark man, you carry her out through the glass to his helicopter on the terrace, or
    /// off the building and on to his sub at the old pier.
    /// </summary>
    public sealed partial class SwingJobGala : MonoBehaviour
    {
        private const float U = 6.76f;
        private const float TakeReach = 1.8f;
        private const float LeftAt = 70f;                  // out past this: away from the gala
        private const float LeftFor = 15f;
        private const float CardFor = 4.5f;

        /// <summary>
        /// Ending codes handed to SwingJobs.Done in Pass: EndHero for the colonel's side,
        /// EndVillain for the shark man's.
        /// </summary>
        private const int EndHero = 1, EndVillain = 2;
        /// <summary>
        /// The one live instance. Fresh clears it and Boot creates it, so every other static member
        /// reads the job through this field.
        /// </summary>
        private static SwingJobGala _it;

        private SwingJobs.Job _job;
        private SwingPlayerMotor _motor;
        private SwingInput _input;
        /// <summary>
        /// Unscaled-time gates. _findAt spaces the player search two seconds apart, and _allowAt
        /// spaces the once-a-second job and placement checks in Update.
        /// </summary>
        private float _findAt, _allowAt;
        private bool _todo;

        // --- the run ---
        private Phase _phase = Phase.Off;
        /// <summary>
        /// The side chosen when the job began. It defaults to Military, so Hero reads true until
        /// Begin sets a side.
        /// </summary>
        private SwingSides.Side _side0 = SwingSides.Side.Military;
        private SwingCutscene _film;
        private string _failed;
        /// <summary>
        /// _t counts the whole live run and _phaseT the current phase. Both advance only in
        /// Update's live branch with a positive delta time, and Go zeroes _phaseT.
        /// </summary>
        private float _t, _phaseT;
        private float _cardAt;
        /// <summary>
        /// _atHer is cleared at the top of every Update along with the cradle, glass and ship
        /// flags, so it only holds for the frame it was set in.
        /// </summary>
        private bool _atHer, _putAway;
        private SwingProceduralRig _hisRig;
        private float _armyRetryAt;
        private bool _armyCame, _armyPending;
        private SwingStoryDamChopper _army;
        private Material _armyPaint, _armyStripe;

        private const float BoardFilmAt = 6f;
        private const float BoardAskAt = 9f;
        private const float B1 = 3.4f, B2 = 6.3f, B3 = 6.5f, BEnd = 9.9f;
        private SwingActor _standIn;
        private Renderer[] _hide;
        private bool[] _hideWas;
        private bool _hidHim;
        private bool _boardCut;
        private const float WaveGap = 3f, FireFar = 45f, GrabReach = 1.1f;
        private const float WalksHerAt = 1.15f, InTheLift = 1.6f, AtTheRail = 1.3f;
        private const int Attacks = 3;

        private SwingActor _senator;
        private bool _carried;
        private bool _alarm;
        private bool _herWay;
        private bool _found;
        private bool _soldierSaid;

        private int _wave, _sent;
        private float _waveT;
        private float _liftUntil;

        private float _dueWait;
        private const float CarefulGapMin = 1.4f, CarefulGapMax = 2.2f;
        private float _carefulAt;

        private const float LoudGunFor = 0.5f;
        private const float WatchAt = 8f;
        private const float AskedWindow = 12f;
        private const float CalmAfter = 4f, CalmRate = 0.12f;
        private const float RunInRoom = 12f;
        private const float SoftCap = 2.4f;
        private const float PoliceAgain = 45f;

        private bool _suited;
        private float _gunUpFor;
        private float _gunFindAt;
        private float _suspicion;         // how sure they are something's off
        private float _calmT;
        private float _followAt;
        private int _brushOff;
        private int _suspLevel;
        private bool _quiet;
        private bool _quietHeld;
        private float _runFor;

        private SwingGunner _gun;
        private SwingElectricArc _volt;
        private SwingFirePower _flame;
        private const float TalkApartMin = 1.6f, TalkApartMax = 2.1f, TalkAngle = 32f;
        private const float TalkLens = 2.6f;
        private const float SoldierPace = 2.9f;
        private const int SoldiersAtMost = 8;
        private const int SwapsAtMost = 8;
        private const float SwapGap = 0.6f;
        private const float GunmenRange = 45f;

        private bool _handsOn;
        private bool _heldCareful;
        private float _swapAt;
        private SwingJobEyes _gunEyes;

        // --- the lair: below decks with him ---
        private LairStage _lairStage = LairStage.Off;
        private bool _lairByShip, _lairSubUnder, _lairWarm;
        private bool _lairHid;
        private SwingCutscene _lairFilm;
        private GameObject _lairKey;
        private SwingActor _lairHim, _lairMan, _lairEscort, _lairGuard;
        private Renderer[] _lairHide;
        private bool[] _lairHideWas;
        private Vector3 _lairAt, _lairBase;
        private float _lairYaw;

        // the gala's own cast
        private const string Host = "THE HOST", Barman = "THE BARTENDER", Coat = "THE COAT CHECK";
        private const string AGuest = "A GUEST";

        private int _seed;
        private int _seedNext;

        // --- THE GALA: THE NAME ---
        private int _target;
        private Folk _killer;
        private int _wrongWomen, _wrongMen;
        private Line _sayNext;

        private const float KillerAfter = 270f, KillerTellFor = 30f;
        private const float AccuseAimFor = 0.6f, AccuseAimFar = 16f;
        private float _findT, _aimAtT;
        private bool _killerOut, _killerTold;
        private Folk _aimAtF;
        private SwingActor _wrongOn;
        private int _notHerN;
        private int _waiterLeg;
        private float _waiterNext;

        // --- the set: the roof, the glass, the lift ---
        private const float Half = 10.4f, CoreZ = -7.6f, FrontZ = 3.5f, WallX = 10f, RoomTop = 4.4f;
        private const float DoorHalf = 1.2f;
        private Transform _set, _inside, _glassRoot, _liftL, _liftR;
        private Vector3 _o, _n, _r, _foot;
        private float _roofY, _liftOpen;
        private int _raise;
        private bool _placed, _raising, _gearOk;
        private int _builtFor;
        private int _candI;
        private float _placeRetry;
        private List<SwingCityBoxes.Box> _cands;

        private Material _glass, _bronze, _cloth, _clothTrim;

        // --- the helicopter, both ways ---
        private const float ShipMadeAt = 190f, ShipCruise = 36f, ShipAccel = 9f;
        private const float GateLatch = 30f, OnStationAt = 1.6f, RideCruise = 32f;
        private const float LiftTurnAt = 3.5f;
        private const int ShipMen = 3;
        private SwingStoryDamChopper _ship;                // his, when they board
        private SwingStoryDamChopper _police;
        private SwingJobGalaPilot _pilot;
        private Rigidbody _shipBody, _motorBody;
        private ShipStep _shipStep = ShipStep.None;
        private SwingHeliAttitude _shipAtt, _rideAtt;
        private Vector3 _shipVel, _shipGoal;
        private bool _shipHasGoal;
        private bool _shipIn, _shipPending, _shipSaid, _shipOffSaid;
        private bool _atShip;
        private bool _policeMade, _riding, _raisedStars, _offSaid;
        private float _shipYaw, _shipT, _shipRetryAt;
        private float _stepNext, _menGoneT, _policeAt;
        private int _shipDue;
        private bool _shipGrabber;
        private SwingSeat _seat;

        private Vector3 _rideFrom, _ridePos, _dropAt;
        private float _rideAlong, _rideCruise, _rideT, _rideV;
        private float _dropYaw, _rideYaw, _rideClimb;
        private bool _shipMeet, _rideToSub, _rideArrived;
        private Vector3 _meetAt, _rideTo, _rideHV;
        private const float RideApproach = 160f, RideHover = 5.5f;
        private const float RideTurnRate = 30f, RideTurnAccel = 24f, RideAccel = 4f;
        private const float RideMaxPitch = 10f, RideMaxBank = 15f, RideEase = 1.6f;
        private const float RideHoldNose = 20f;
        private float _rideYawRate;
        private const float AtTheSub = 35f, MeetReach = 22f, MeetFrom = 90f;
        private const float CradleReach = 2.2f, CradleShownAt = 140f, PrepAt = 260f;
        private bool _atCradle, _atGlass;
        private bool _cut;
        private int _stage;

        private bool _wantedHero, _suitWarm;

        /// <summary>
        /// True only during a frame in which the cradle, glass or ship flag was set. Update clears
        /// all three every frame before any stepper runs.
        /// </summary>
        public static bool OwnsY => _it != null && (_it._atCradle || _it._atGlass || _it._atShip);

        /// <summary>
        /// Live covers every phase from Film through Lair. Off, Passed and Failed are the only
        /// phases that count as not running, and SwingJobs reads this through the job's running
        /// callback.
        /// </summary>
        private bool Live => _phase != Phase.Off && _phase != Phase.Passed && _phase != Phase.Failed;
        private bool Hero => _side0 == SwingSides.Side.Military;

        /// <summary>
        /// Distance across the ground, ignoring height. For example, (3, 10, 4) gives 5.
        /// </summary>
        private static float Flat(Vector3 d) => new Vector2(d.x, d.z).magnitude;
        /// <summary>
        /// Compass heading in degrees, with 0 along +z and 90 along +x. For example, (1, 0, 0)
        /// gives 90 and (0, 0, -1) gives 180.
        /// </summary>
        private static float Yaw(Vector3 d) => Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;

        // --- lifecycle ---
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() { _it = null; }

        /// <summary>
        /// Runs after the first scene loads and builds the host object only if none exists.
        /// DontDestroyOnLoad keeps it, and the job with it, across scene changes. The
        /// SubsystemRegistration hook above clears _it first, so a play session that skips the
        /// domain reload still gets a fresh instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (_it != null) return;
            var host = new GameObject("~SwingJobGala");
            DontDestroyOnLoad(host);
            _it = host.AddComponent<SwingJobGala>();
        }

        private void Awake()
        {
            // Awake runs inside AddComponent, so _it is set here as well as by Boot.
            _it = this;
            useGUILayout = false;
        }

        private void Start()
        {
            // The job's hooks: SwingJobs calls begin with the chosen side, polls running for Live,
            // and calls abort to let the run go.
            _job = new SwingJobs.Job
            {
                key = "swing.job.gala",
                name = "THE ROOFTOP GALA",
                begin = Begin,
                running = () => Live,
                abort = LetGo,
            };
            SwingJobs.Register(_job);
        }

        private void OnDisable() => StopMusic();

        /// <summary>
        /// Starts a run for the given side. The order matters: clear the last run, reset the
        /// per-run state, enter Film, build the room, checkpoint, then play the film whose end
        /// hands control to the first playing phase.
        /// </summary>
        private void Begin(SwingSides.Side side)
        {
            // Strikes the previous run before the placement check, so even a begin that throws
            // leaves no old cast or set standing.
            StrikeAll();
            // Begin can only succeed once StepPlace has found a place and Update has found the
            // player's motor. Otherwise it throws.
            if (!_placed || _motor == null) throw new InvalidOperationException("the gala has no place yet");
            _side0 = side;
            _stage = 0;
            _cut = false;
            _raisedStars = false;
            _seed = SeedNext;
            _seedNext = 0;
            _wantedFor = -1;
            _notes.Clear();
            _brushOff = 0;
            // Measured in real time, so the "made in" note reports the wall-clock cost of building
            // the run in milliseconds, whatever the time scale.
            float t0 = Time.realtimeSinceStartup;
            _beganFrame = Time.frameCount;
            _t = 0f;
            // Go(Phase.Film) comes before Stand and PlayFilm, so Update already treats the run as
            // in the film and only waits for the cutscene to end.
            Go(Phase.Film);
            Stand();
            Checkpoint();
            PlayFilm();
            Note("accepted, " + (Hero ? "protect" : "take") + " the senator, made in "
                + ((Time.realtimeSinceStartup - t0) * 1000f).ToString("0") + " ms");
        }

        /// <summary>
        /// Builds the scene for the current side. The set is dressed first, then the glass, then
        /// the lift is stepped a whole second so it snaps to its resting state, and the cast is
        /// placed last.
        /// </summary>
        private void Stand()
        {
            DressSet(_side0);
            BuildGlass();
            StepLift(1f, false);
            Cast();
        }

        /// <summary>
        /// Builds the three-shot opening film. Each shot's length comes from how long the spoken
        /// line under it runs, as FilmSay reports in its out value.
        /// </summary>
        private void PlayFilm()
        {
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            string who = Hero ? "THE COLONEL" : "THE SHARK MAN";
            string key = Hero ? "job_gala_colonel_" : "job_gala_shark_";
            var col = Hero ? new Color(0.8f, 0.86f, 0.66f) : new Color(0.62f, 0.78f, 1f);

            // The cue at time zero puts the player in the suit and in the lift before the first
            // frame shows.
            cues.Add(new SwingCutscene.Cue { at = 0f, note = "in a suit, in the lift",
                act = () => {
                    Suit(true);
                    IntoTheLift();
                } });
            float dS;
            SwingJobs.FilmSay(cues, lines, 0.5f, key + "who", who, Hero
                ? "The senator is hosting a gala on this roof tonight. She chairs the committee that funds us."
                : "The senator is hosting a gala on this roof tonight. She knows where every dollar of theirs goes.",
                col, out dS);
            // Shot A ends half a second after its line, which starts at 0.5. For example, a 3 s
            // line gives t = 0.5 + 3 + 0.5 = 4.
            float t = 0.5f + dS + 0.5f;
            Vector3 lookA = W(-1.5f, 1.35f, -3.6f);
            Vector3 p1 = SwingJobFrame.Clear(W(CarefulGapMin, TakeReach, SoldierPace), lookA, 0.9f, 38f);
            var shotA = Held(0f, t, p1, lookA, 38f, "THE ROOM", () => lookA);
            PushIn(shotA, 0.5f);
            shots.Add(shotA);
            float dK;
            SwingJobs.FilmSay(cues, lines, t + 0.3f, Hero ? "job_gala_colonel_killer" : "job_gala_shark_police", who, Hero
                ? "One of her guests tonight is the Shark Man's. We don't know which one. He'll be patient."
                : "The police have the doors. They'll notice a man who asks too many questions.",
                col, out dK);
            // The second line starts 0.3 s into shot B and the shot holds 0.4 s after it. With t =
            // 4 and a 2.5 s line, t1 = 4 + 0.3 + 2.5 + 0.4 = 7.2.
            float t1 = t + 0.3f + dK + 0.4f;
            // The police shot frames the first uniformed post, so Uniformed must hold at least one
            // position before the film is built.
            Vector3 policeAt = Uniformed[0];
            Vector3 policeLook = W(policeAt + Vector3.up * 1.5f);
            var shotB = Held(t, t1 - t, W(policeAt + new Vector3(2.2f, 1.6f, 2.7f)), policeLook, 30f, "THE POLICE", () => policeLook);
            PushIn(shotB, 0.4f);
            shots.Add(shotB);
            float dF;
            SwingJobs.FilmSay(cues, lines, t1 + 0.3f, Hero ? "job_gala_colonel_find" : "job_gala_shark_name", who, Hero
                ? "Senator Hale is at the glass. Stay near her. Talk to people. Find him before he moves."
                : "Senator Hale is here tonight. That's all I have. Nobody I trust has met her.",
                col, out dF);
            // Shot C runs from t1 to t2, holding 0.7 s after the third line so the film ends on
            // the lift.
            float t2 = t1 + 0.3f + dF + 0.7f;
            Vector3 lookC = W(0f, CarefulGapMin, CoreZ);
            Vector3 p3 = SwingJobFrame.Clear(W(0.4f, TakeReach, -1.5999999f), lookC, 1.5f, 40f);
            var shotC = Held(t1, t2 - t1, p3, lookC, 40f, "THE LIFT", () => lookC);
            PushIn(shotC, 0.5f);
            shots.Add(shotC);
            // Music is hushed for the film. FilmEnd lifts the hush, whether the cutscene calls it
            // or Update does.
            SwingMusic.CueHush(true, "swing.job.gala");
            // FilmEnd is passed as the finish callback. The fallback look point sits just behind
            // the room shot's target.
            _film = SwingCutscene.Play("THE ROOFTOP GALA", shots, cues, lines,
                    () => lookA + Vector3.back, FilmEnd, null).Fades(0.3f, 0.3f).Exposed();
        }

        /// <summary>
        /// Can be reached twice: as the cutscene's callback and from Update once nothing is
        /// playing. The phase check makes only the first call advance the run.
        /// </summary>
        private void FilmEnd()
        {
            _film = null;
            SwingMusic.CueHush(false, "swing.job.gala");
            if (_phase != Phase.Film) return;
            Go(StagePhase);
            StartMusic("job_gala_room");
            // A restage requested during the film is run once the playing phase has begun, then
            // the flag is cleared.
            if (_cut) Restaged();
            _cut = false;
        }

        /// <summary>
        /// Re-entering the same phase still restarts _phaseT, but only a real change writes a note.
        /// </summary>
        private void Go(Phase p)
        {
            bool changed = p != _phase;
            _phase = p;
            _phaseT = 0f;
            if (changed) Note("step: " + p);
        }

        // --- every frame ---
        private void Update()
        {
            // find the player and the job, slowly
            if (_motor == null && Time.unscaledTime >= _findAt)
            {
                // The search repeats every two unscaled seconds until a motor is found. After that
                // the block is skipped for good while the motor lives.
                _findAt = Time.unscaledTime + 2f;
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor != null) _input = _motor.GetComponent<SwingInput>();
            }
            // These per-frame flags are cleared before any early return, so OwnsY turns false on
            // any frame no stepper sets them.
            _atHer = _atCradle = _atGlass = _atShip = false;
            if (_motor == null || _job == null) return;
            if (Time.unscaledTime >= _allowAt)
            {
                // Checked once a real second: whether the job is still to do, and whether the
                // city's signage was rebuilt.
                _allowAt = Time.unscaledTime + 1f;
                _todo = SwingJobs.Todo("swing.job.gala");
                // A rebuilt city, where Built no longer matches the build the set was placed for,
                // tears down the run, the spares and the chosen place, so the set is placed again.
                if (_placed && _builtFor != SwingSignage.Built) { StrikeAll(); StrikeSpares(); ForgetPlace(); }
                // The set is only dressed while idle, while the job is to do, and while the player
                // is within 320 units of the set's origin.
                if (_placed && _phase == Phase.Off && _todo && (_motor.transform.position - _o).magnitude < 320f)
                    DressSet(SwingJobs.SideNow);
            }
            // Until a place is found nothing else runs. Placement only starts once the job is to
            // do and the signage reports a build.
            if (!_placed) { if (_todo && SwingSignage.Built != 0) StepPlace(); return; }

            Vector3 me = _motor.transform.position;
            // Film, Talk and Board are cutscene phases. Each waits for SwingCutscene to stop, then
            // runs its end handler, which also covers a cutscene that ended without calling back.
            if (_phase == Phase.Film)
            {
                if (!SwingCutscene.Playing) FilmEnd();
                return;
            }
            if (_phase == Phase.Talk)
            {
                if (!SwingCutscene.Playing) TalkEnd();
                return;
            }
            if (_phase == Phase.Board)
            {
                if (!SwingCutscene.Playing) BoardEnd();
                return;
            }
            if (_phase == Phase.Lair) { LairStep(me, Time.deltaTime); return; }
            // The squared distance avoids a square root. The glass reacts only within 40 units of
            // the set's origin, using DoorHalf in the Glass phase and FrontZ otherwise.
            if ((me - _o).sqrMagnitude < 40f * 40f)
            {
                StepGlass(me, _motor.Velocity, _phase == Phase.Glass ? DoorHalf : FrontZ);
                ShootGlass();
            }

            if (Live)
            {
                // While the player is dead or the job is retrying, the run freezes here. Music
                // stops only on death.
                if (SwingPlayerDamage.Dead || SwingJobs.Retrying)
                {
                    if (SwingPlayerDamage.Dead) StopMusic();
                    return;
                }
            }
            StepCradle(me);

            if (SwingCutscene.Playing) return;
            if (_phase == Phase.Off) { Prepare(me); return; }
            // After the run ends, the lift keeps moving and StepAfter runs, but no phase logic
            // does.
            if (_phase == Phase.Passed || _phase == Phase.Failed)
            {
                StepLift(Time.deltaTime, InTheShaft(me));
                StepAfter();
                return;
            }
            float dt = Time.deltaTime;
            // A paused frame (zero delta time) neither advances the clocks nor steps the phase.
            if (dt <= 0f) return;
            _t += dt;
            _phaseT += dt;

            // carried her off the whole job: on to the sub on foot
            if (!Hero && _carried && OnHisShoulder && (_phase == Phase.Glass || _phase == Phase.Ship)
                && (me - _o).magnitude > LeftAt) { BeginRun(); return; }

            // left the job well behind: away from the gala
            if (_phase != Phase.Away && _phase != Phase.Run && SwingJobs.Leash((me - _o).magnitude, LeftAt, LeftFor, 0f, "GET BACK TO THE GALA"))
            { Fail("YOU LEFT THE GALA", false); return; }

            // StepMen can end the run, so Live is checked again before anything else steps.
            if (_phase != Phase.Away && _phase != Phase.Run) StepMen(me, dt);
            if (!Live) return;
            StepArmy(me);
            // While the shark man's side has her, LairHold runs every live frame before the
            // phase's own stepper.
            if (!Hero && _carried) LairHold();

            switch (_phase)
            {
                case Phase.Find: StepFind(me, dt); break;
                case Phase.Guard: StepSaid(); StepWaves(dt); break;
                case Phase.Walk: StepWalk(me, dt); break;
                case Phase.Glass: StepOut(me); StepPickUp(me); break;
                case Phase.Ship: StepBoard(me); StepPickUp(me); break;
                case Phase.Away: StepAway(me); break;
                case Phase.Run: StepRun(me); break;
            }
            if (Live) Post(me);
        }

        /// <summary>
        /// StepHands can end the run or leave Walk, so suspicion is only stepped if the run is
        /// still in Walk afterwards.
        /// </summary>
        private void StepWalk(Vector3 me, float dt)
        {
            StepHands(me);
            if (!Live || _phase != Phase.Walk) return;
            if (!_alarm) StepSuspicion(me, dt);            // once it's gone loud, the howl has the better say
        }

        /// <summary>
        /// Marks her as carried and found, then puts her on his shoulder when lift is set and his
        /// rig exists. It raises the alarm, shuts the doors, records stage 2, moves to Glass and
        /// sends for his helicopter.
        /// </summary>
        private void TakeHer(Vector3 me, bool lift)
        {
            _carried = true;
            _found = true;
            // Her ghost flag follows OnHisShoulder, and StepPickUp keeps it in step every frame
            // afterwards.
            _senator.ghost = OnHisShoulder;
            _senator.LookAway(0f);
            _senator.HandsUp(false, 0.05f);
            var rig = HisRig();
            if (lift)
            {
                if (rig != null) _senator.Carry(rig, 0.45f);
                else Note("his body's rig not found: she can't be put on his shoulder");
            }
            SwingMorality.Harm(SwingMorality.Who.Defenceless, 0.3f, "took the senator", _senator.Chest, false, false, false);
            SwingSfx.Scene("cloth_turn", me + Vector3.up, 1f, 4f, 22000f);
            Alarm();
            ShutDoors();
            Reached(2);
            Go(Phase.Glass);
            MakeShip(false);
            SwingJobs.Speak("job_gala_shark_taken", "THE SHARK MAN", "Now. Through the glass. My helicopter is coming to the terrace.");
        }

        /// <summary>
        /// L gives the player's position in the set's local frame. While that stays inside the
        /// room's box (just wider than WallX, up to just past the front glass, back to -Half, and
        /// from below the floor to just over RoomTop), the glass step runs. The first frame outside
        /// it records stage 3 and moves to Ship.
        /// </summary>
        private void StepOut(Vector3 me)
        {
            var l = L(me);
            if (Mathf.Abs(l.x) < 10.15f && l.z < FrontZ + 0.15f && l.z > -Half
                && l.y > -1.8f && l.y < RoomTop + 0.4f) { GlassAtHand(me, l); return; }
            Reached(3);
            Go(Phase.Ship);
        }

        // the run on foot: off the building with her, to his sub
        private void BeginRun()
        {
            Go(Phase.Run);
            Note("off the building with her: to the sub himself");
            if (ShipBusy) ShipLeaves("he's gone with the senator");
            if (!_raisedStars) { SwingWanted.Pursuit(4, "the senator taken off the gala's roof"); _raisedStars = true; }
            // The police helicopter is due six run seconds later. StepRun makes it once _t passes
            // _policeAt.
            _policeAt = _t + 6f;                            // the police come a little after
            Vector3 at; float cap;
            // With a sub to meet, he names the pier. Without one, the run passes later on distance
            // alone, as StepRun shows.
            if (LairRendezvous(out at, out cap))
            {
                SwingJobs.Speak("job_gala_shark_run", "THE SHARK MAN", "The sub's at the old pier. Bring her to me.");
                return;
            }
            Note("no sub to go to: passed once he's well away with her");
        }

        // you've got her off the roof: take her to his sub
        private void StepRun(Vector3 me)
        {
            // Made once only, guarded by _policeMade.
            if (!_policeMade && _t >= _policeAt) MakePolice();
            StepPickUp(me);
            bool held = OnHisShoulder;
            Vector3 at; float cap;
            if (!LairRendezvous(out at, out cap))
            {
                // With no sub, the run passes on any frame she is on his shoulder and the player
                // is more than 300 units from the set's origin.
                if (held) { Vector3 d = me - _o; if (d.magnitude > 300f) Pass(); }   // no sub: away with her is the passed leg
                return;
            }
            // With a sub, the lair starts when the player is within 7 units of its deck with her
            // on his shoulder and not driving.
            if (held && !SwingDriver.Active)
            {
                Vector3 d = me - LairDeck;
                if (d.magnitude < 7f) { Go(Phase.Lair); LairBegin(false); return; }
            }
            else if (!held && _senator != null && !_senator.Down)
            {
                Vector3 sd = me - _senator.Body;
                if (sd.magnitude > RideApproach) Fail("YOU LEFT THE SENATOR", false);
            }
        }

        /// <summary>
        /// Keeps her ghost flag matched to whether she is on his shoulder. It also releases her
        /// from SwingCarry on every frame she is held there.
        /// </summary>
        private void StepPickUp(Vector3 me)
        {
            if (!_carried || _senator == null) return;
            bool held = OnHisShoulder;
            if (_senator.ghost != held) _senator.ghost = held;
            if (held) SwingCarry.Release(_senator);
        }

        /// <summary>
        /// Writes the HUD for the frame: one objective line chosen by phase (ObjectiveOver wins
        /// when it returns text), then markers for her, the goal and the hostile men nearby.
        /// Nothing is posted unless the HUD is in play.
        /// </summary>
        private void Post(Vector3 me)
        {
            if (!SwingHud.Play) return;
            Man holder = Holder;
            switch (_phase)
            {
                case Phase.Find: SwingJobs.Objective(FindObjective()); break;
                case Phase.Guard:
                    SwingJobs.Objective(holder != null
                        ? (holder.viaShip ? "STOP HIM BEFORE HE GETS THE SENATOR INTO THE HELICOPTER" : "STOP HIM BEFORE HE GETS THE SENATOR TO THE LIFT")
                        : (ShipBusy ? "STOP THE HELICOPTER  ·  KEEP THE SENATOR UNHURT" : "PROTECT THE SENATOR  ·  KEEP THE SENATOR UNHURT"));
                    // The attack counter is clamped into 1 to Attacks. A _wave of 0 shows "1 OF 3"
                    // and a _wave of 4 shows "3 OF 3".
                    SwingHud.Count("job.gala.waves", "ATTACK", Mathf.Clamp(_wave, 1, Attacks) + " OF " + Attacks, SwingUI.Ink, 10);
                    break;
                case Phase.Walk: SwingJobs.Objective(holder == null
                    ? "TAKE THE SENATOR ALIVE"
                    : (_quiet && !_alarm
                        ? "THE POLICE ARE TAKING THE SENATOR OUT  ·  TAKE HER BEFORE THE LIFT"
                        : "THE POLICE ARE TAKING THE SENATOR OUT  ·  STOP THEM BEFORE THE LIFT")); break;
                case Phase.Glass: SwingJobs.Objective((_carried && !OnHisShoulder && !_senator.Down) ? "PICK UP THE SENATOR" : "TAKE THE SENATOR OUT THROUGH THE GLASS TO THE TERRACE"); break;
                case Phase.Ship: SwingJobs.Objective((_carried && !OnHisShoulder) ? "PICK UP THE SENATOR" : ((ShipReady || _shipMeet) ? "CARRY THE SENATOR TO THE HELICOPTER'S DOOR" : "THE HELICOPTER IS COMING  ·  HOLD THE TERRACE")); break;
                case Phase.Away:
                    SwingJobs.Objective(_rideToSub ? "THE HELICOPTER TAKES YOU TO THE SUBMARINE" : "GET THE SENATOR OUT OVER THE WATER");
                    // Distance left is rounded up and never shown below 0. For example, 12.2 reads
                    // "13 M".
                    SwingHud.Count("job.gala.away", _rideToSub ? "THE SUBMARINE" : "OPEN WATER", Mathf.Max(0, Mathf.CeilToInt(RideLeft)) + " M", SwingUI.Ink, 10);
                    break;
                case Phase.Run:
                    SwingJobs.Objective(OnHisShoulder ? "TAKE THE SENATOR TO THE SUBMARINE" : "PICK UP THE SENATOR");
                    if (LairRendezvous(out _, out _))
                        SwingHud.Count("job.gala.away", "THE SUBMARINE", Mathf.CeilToInt((LairDeck - me).magnitude) + " M", SwingUI.Ink, 10);
                    break;
            }
            string mine = ObjectiveOver();
            if (mine != null) SwingJobs.Objective(mine);
            // Away shows no markers. Run shows a single marker: her when she is off his shoulder
            // and still up, otherwise the sub's deck.
            if (_phase == Phase.Away) return;
            if (_phase == Phase.Run)
            {
                if (!OnHisShoulder && _senator != null && !_senator.Down) SwingMarker.Post(_senator.Body + Vector3.up * CarefulGapMin, "THE SENATOR", SwingMarker.Kind.Target, null, true);
                else if (LairRendezvous(out _, out _)) SwingMarker.Post(LairDeck + Vector3.up * SoftCap, "THE SUBMARINE", SwingMarker.Kind.Story, null, true);
                return;
            }
            // her, once they know her
            if (_found && !_carried && _senator != null && !_senator.Down && (_phase == Phase.Guard || _phase == Phase.Walk || (Hero && _phase == Phase.Find)))
                SwingMarker.Post(_senator.Feet + Vector3.up * 2.3f, "THE SENATOR", Hero ? SwingMarker.Kind.Story : SwingMarker.Kind.Target, null, true);
            else if (_carried && !OnHisShoulder && _senator != null && !_senator.Down && (_phase == Phase.Glass || _phase == Phase.Ship))
                SwingMarker.Post(_senator.Body + Vector3.up * CarefulGapMin, "THE SENATOR", SwingMarker.Kind.Target, null, true);
            if (!Hero)
            {
                if (_phase == Phase.Glass) SwingMarker.Post(W(0f, 2.3f, FrontZ), "THE TERRACE", SwingMarker.Kind.Story, null, true);
                else if (_phase == Phase.Ship && (ShipBusy || _shipPending) && OnHisShoulder)
                    SwingMarker.Post((ShipReady || _shipMeet ? DoorAt : W(DoorStation)) + Vector3.up * GrabReach, "THE HELICOPTER'S DOOR", SwingMarker.Kind.Story, null, true);
            }
            else if (ShipUp && (_shipStep == ShipStep.Coming || _shipStep == ShipStep.Station))
                SwingMarker.Post(_ship.transform.position + Vector3.up * 3f, "THE HELICOPTER", SwingMarker.Kind.Danger, null, true);
            // men up close: the ones who'd hurt her or stop him
            if ((me - _o).magnitude > 80f) return;
            foreach (Man m in _men)
                if (m.a != null && !m.a.Down && m.hot && !m.stepping && Hostile(m) && !m.a.Carried && !m.a.Heaved)
                SwingMarker.Post(m.a.Feet + Vector3.up * 2.3f, m.holds ? "HAS THE SENATOR"
                    : (m.kind == Kind.Killer || m.kind == Kind.Raider) ? "THE SHARK MAN'S MAN"
                    : (m.kind == Kind.Soldier ? "SOLDIER" : "POLICE"), SwingMarker.Kind.Danger, null, false);
        }

        /// <summary>
        /// Only a live run can pass, so a second call after the end does nothing.
        /// </summary>
        private void Pass()
        {
            if (!Live) return;
            // Read before Go changes the phase. A pass from the lair skips the closing line, so
            // the spoken line only plays for passes outside it.
            bool full = _phase == Phase.Lair;
            Go(Phase.Passed);
            _failed = null;
            // The result card waits 1.2 real seconds, matching the delay handed to SwingJobs.Done.
            _cardAt = Time.unscaledTime + 1.2f;
            StopMusic();
            SwingGoals.Xp(250);
            if (Hero)
            {
                SwingMorality.Help(1f, "did the colonel's job", false);
                // On the colonel's side, if she is still up, she lowers her hands and turns to
                // watch the player.
                if (_senator != null && !_senator.Down)
                { _senator.HandsUp(false, 0.45f); _senator.LookAt(() => _motor.transform.position + Vector3.up * 1.6f, 0f, 75f); }
            }
            SwingJobs.Done("swing.job.gala", Hero ? EndHero : EndVillain, 1.2f, true);
            if (!full)
                SwingJobs.Speak(Hero ? "job_gala_colonel_done" : "job_gala_shark_done", Hero ? "THE COLONEL" : "THE SHARK MAN",
                    Hero ? "She's safe. That's all I needed to hear." : "Thank you. She and I have a great deal to discuss.");
            SwingSfx.Ui("finish");
            Note("passed");
        }
    }
}
