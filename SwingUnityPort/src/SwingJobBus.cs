/*
 * Runs the prison-bus job as one persistent component. A load hook makes a single hidden object
 * that survives scene loads, and Start registers the job with SwingJobs, whose begin callback sets
 * the side, resets the try and enters the Brief phase. Update drives everything: it finds the
 * player motor, steps the route measuring, casts the convoy one frame after Begin, and dispatches
 * on the current phase. It also leashes the player to the bus or the man, then posts objectives
 * and markers. Pass and Fail both end in a terminal phase that stamps the card time, and StepAfter
 * retires the job once that card has been held long enough.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// THE PRISON BUS. The hero gets the Colonel's witness off a prison bus, the villain the Shark
    /// Man's crewman; the rest of the prisoners are killed or let go.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public sealed partial class SwingJobBus : MonoBehaviour
    {
        const float U = 6.76f;
        public const string Title = "THE PRISON BUS";
        /// <summary>
        /// CardFor is how many seconds StepAfter holds the end card before retiring. LeftFor and
        /// LeftWarnBy go with StopLeftAt into SwingJobs.Leash from StepLeft.
        /// </summary>
        const float CardFor = 4.5f, LeftFor = 10f, LeftWarnBy = 80f;
        /// <summary>
        /// StopLeftAt is the flat distance, in metres from the leash point, that StepLeft measures
        /// the player against.
        /// </summary>
        const float RouteLeftAt = 650f, StopLeftAt = 260f;
        /// <summary>
        /// Codes handed to SwingJobs.Done, split by side and by whether any other prisoner was
        /// killed; a villain run that killed at least one ends with 4.
        /// </summary>
        const int EndHeroLet = 1, EndHeroKilled = 2, EndVillainLet = 3, EndVillainKilled = 4;

        static SwingJobBus _it;
        /// <summary>
        /// Cleared to false at the top of every Update and on disable.
        /// </summary>
        public static bool OwnsY { get; private set; }

        /// <summary>
        /// Runs at subsystem registration, before the first scene loads, so the static instance and
        /// flag from an earlier play session are dropped before Boot checks them.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _it = null; OwnsY = false; }

        [RuntimeInitializeOnLoadMethod]
        static void Boot()
        {
            // Stops Boot from making a second object when an instance already exists.
            if (_it != null) return;
            var go = new GameObject("~SwingJobBus");
            // The object and everything parented to it live across scene changes.
            DontDestroyOnLoad(go);
            // AddComponent runs Awake at once, and Awake also sets _it.
            _it = go.AddComponent<SwingJobBus>();
        }

        SwingJobs.Job _job;
        SwingPlayerMotor _motor;
        SwingInput _input;
        /// <summary>
        /// Unscaled-time throttles: the motor search retries every 2 s and the job's ring position
        /// is republished every 1 s.
        /// </summary>
        float _findAt, _allowAt;
        Phase _phase = Phase.Off;
        SwingSides.Side _side0 = SwingSides.Side.Military;
        string _failed;
        /// <summary>
        /// _t is the job's running time, _phaseT the time in the current phase (zeroed by Go), and
        /// _cardAt the unscaled time from which the end card is counted.
        /// </summary>
        float _t, _phaseT, _cardAt;

        SwingCutscene _film;
        System.Action _filmEnd;
        /// <summary>
        /// The frame on which CastAll runs; 0 means no cast is pending.
        /// </summary>
        int _spawnAt;
        const float CrimeWaveFor = 240f;
        float _crimeNudgeAt;
        /// <summary>
        /// Blocked asks the hand pool for FewestHero when the current side is Shark and FewestMen
        /// otherwise; both are 8, so either way it wants eight hands free.
        /// </summary>
        const int FewestMen = 8, Guards = 4, OfficersEach = 2, Fighters = 3, CageCount = 12, ManSlot = 4;
        const float BehindAt = 26f, FollowNear = 3.2f, Stray = 160f, ManHitGap = 1.5f, DoorRate = 1.8f;
        /// <summary>
        /// Hits the man takes before his bar reads empty. After one hit 3 remain and Post shows
        /// ceil(3 × 100 / 4) = 75 %; at one left the count turns to the danger colour.
        /// </summary>
        const int ManHits = 4;

        SwingActor _man;
        bool _manOut, _manWalk, _manOnStreet, _manBlow, _killedAny, _letAny, _guardSaid;
        int _killed, _let, _manHits;
        float _manWalkAt, _manStepAt;
        string _manDownWhy;
        Vector3 _lastBusAt;
        Quaternion _lastBusRot = Quaternion.identity;
        float _frontOpen, _rearOpen, _gateOpen, _frontTo, _rearTo, _gateTo;
        int _fightersMade;

        // The CONVOY: the bus in the middle, cruisers in front and behind, the hands aboard it.
        const int GuardsHero = 2, OfficersHero = 1, CrewPosts = 9, FewestHero = 8, ManHitsHero = 6;
        const float EscortLeftAt = 320f;
        const float BreachFor = 4.5f, CatchFor = 70f, WheelFor = 3f;
        float _resumeT, _sidesAt, _owedAt;
        bool _cageBlown, _manBare, _runnersHeld, _runnersFree;
        SwingOpponent _breacher, _wheelMan;
        float _breachT, _breachNextAt, _breachSentAt, _wheelT;
        int _breachTries, _cornersWant, _cornersMade;
        float _cornersUntil, _catchUntil;
        int _caught, _gotAway;

        Vector3 _restRing; bool _inRestRing;
        Transform _restRingT;
        float _restLeftT, _killLeftT;

        const float DropReach = 7f;
        SwingTraffic.Car _dropCar;
        Vector3 _dropAt;
        float _dropYaw, _dropGoFrom;
        bool _dropPicked, _dropGoing;
        Vector3 _dropFrom;
        int _dropTry;
        float _dropTryAt;

        /// <summary>
        /// Also lifts the rest-ring marker that far above the ring's centre in Post.
        /// </summary>
        const float RestRingR = 2.4f;
        bool _ringCleared;
        const float Cruise = 11f, Accel = 1.6f, Brake = 3.2f, BrakeHard = 7f, Spacing = 5f, LookAhead = 34f, ScanEvery = 0.12f;
        const float MinRun = 520f, MaxRun = 880f, RingAlong = 0.4f;
        const float BlockedFor = 2.2f, BlockNear = 6f, RoofFor = 0.6f;
        const float BusWearToStop = 0.05f, EscortWearToStop = 0.028f;

        // The three vehicles, nose first. The bus is THE mover; the escorts hold a gap either side.
        Rig _lead, _busRig, _rear;
        /// <summary>
        /// Each live frame Update forces this bus's van state to "dead".
        /// </summary>
        SwingJobBusBody.Built _bus;
        bool _routeOk, _measured;
        /// <summary>
        /// ClearLane measures a car's place along the route as the dot product of its offset from
        /// _a with _fwd; _ringAt is what Update publishes as the job's ring.
        /// </summary>
        Vector3 _a, _fwd, _ringAt;
        float _len, _laneSU, _centreSU, _ringS;
        bool _alongZ;

        // The route's measuring, driven one frame at a time.
        IEnumerator _measure;
        int _measureSig;
        bool _bAlongZ;
        float _bCentre, _bDir, _bLane, _bFrom, _bTo, _bScore;

        float _roofT;

        Vector3 _haltAt;

        SwingVan _rideOn; int _rideFrame; Vector3 _rideSpot;
        static MaterialPropertyBlock _mpb;

        const float NearRing = 260f;
        const float PrepareGap = 0.2f;
        SwingSides.Side _readyFor; float _readyAt;
        float _aheadAt; int _clip;
        const float RaidTop = 19f, RaidAccel = 3.4f, RaidBrake = 6.5f, LatRate = 1.7f, RaidTurn = 75f, WinRange = 42f;
        const float RaidWearToStop = 0.06f, PaceFor = 13f, HeliOff = 170f;
        SwingStoryDamChopper _heli;
        Transform _raidHold;
        int _wave;
        float _waveAt, _haltT, _heliSaidAt;

        /// <summary>
        /// True for every phase except Off, Passed and Failed.
        /// </summary>
        bool Live { get { return _phase != Phase.Off && _phase != Phase.Passed && _phase != Phase.Failed; } }
        /// <summary>
        /// Any side but Shark counts as the hero's, including the default Military.
        /// </summary>
        bool Hero { get { return _side0 != SwingSides.Side.Shark; } }
        string Who { get { return Hero ? "THE COLONEL" : "THE SHARK MAN"; } }
        string Key { get { return Hero ? "job_bus_colonel_" : "job_bus_shark_"; } }
        string ManWord { get { return Hero ? "THE WITNESS" : "YOUR MAN"; } }

        // ===================================================================== the bus

        static float Flat(Vector3 d) { return new Vector2(d.x, d.z).magnitude; }
        /// <summary>
        /// Yaw in degrees with +Z as 0 and +X as 90, from atan2(x, z).
        /// </summary>
        static float YawOf(Vector3 d) { return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg; }

        void Awake()
        {
            // Whichever instance wakes last becomes the static one.
            _it = this;
            // Skips the GUILayout pass of OnGUI, which draws only on Repaint events.
            useGUILayout = false;
            gameObject.AddComponent<SwingJobEyes>().look = AfterTheCamera;
        }

        void Start()
        {
            // Begin, running and blocked are all callbacks into this component. Abort clears
            // everything at once when SwingJobs reports the screen covered, and otherwise retires
            // the job.
            _job = new SwingJobs.Job
            {
                key = "swing.job.bus", name = Title,
                begin = Begin, running = () => Live,
                abort = () => { if (SwingJobs.Covered) ClearNow(); else Retire(); },
                blocked = Blocked,
            };
            SwingJobs.Register(_job);
        }

        void OnDisable() { StopMusic(); OwnsY = false; }

        /// <summary>
        /// Returns the reason shown for refusing the job, or null when it may start. The phase is
        /// checked first, so a running or ending job always reads "ONE MOMENT" before the route or
        /// the hands are considered.
        /// </summary>
        string Blocked()
        {
            if (_phase != Phase.Off) return "ONE MOMENT";
            if (!_routeOk) return "NOT JUST YET";
            if (SwingTraffic.Instance == null || !_hands.CanHire(SwingJobs.SideNow == SwingSides.Side.Shark ? FewestHero : FewestMen)) return "NOT JUST YET";
            return null;
        }

        /// <summary>
        /// Called through the job registration with the chosen side. A job still running is retired
        /// first; a missing motor, route or traffic throws instead of starting.
        /// </summary>
        void Begin(SwingSides.Side side)
        {
            // Times the setup for the note written at the end of Begin.
            var sw = Stopwatch.StartNew();
            if (_phase != Phase.Off) Retire();
            if (_motor == null || !_routeOk) throw new System.InvalidOperationException("no road for the bus");
            if (SwingTraffic.Instance == null) throw new System.InvalidOperationException("no traffic for the escorts");
            _side0 = side;
            // The hero side colours the left button and the villain side the right, matching the
            // choices OnGUI draws: "BRING THEM BACK" and "KILL THEM".
            _choice.LeftColour = Hero ? SwingUI.HeroC : SwingChoice.Neutral;
            _choice.RightColour = Hero ? SwingChoice.Neutral : SwingUI.VillainC;
            ResetTry();
            _t = 0f;
            // Casting is deferred to the next frame; Update calls CastAll once the frame count
            // reaches this while the phase is still Brief.
            _spawnAt = Time.frameCount + 1;
            Go(Phase.Brief);
            PlayBrief();
            // Argument {2} is the measured run length, formatted after the elapsed milliseconds in
            // {1}.
            SwingJobs.Note(string.Format("the prison bus accepted, {0}, a {2:0} m run: {1} ms",
                Hero ? "the hero's: the Colonel's witness" : "the villain's: the Shark Man's crewman", sw.ElapsedMilliseconds, _len));
        }

        /// <summary>
        /// Every phase change restarts the phase clock and releases any leash from SwingJobs; only
        /// changes to a phase other than Off are noted.
        /// </summary>
        void Go(Phase p) { _phase = p; _phaseT = 0f; SwingJobs.Unleash(); if (p != Phase.Off) SwingJobs.Note("the prison bus's step: " + p); }

        void Update()
        {
            OwnsY = false;
            if (SwingReplay.Replaying) return;
            // While no motor is known, the scene is searched for one every 2 s of unscaled time,
            // and its input is taken from the same object.
            if (_motor == null && Time.unscaledTime >= _findAt)
            {
                _findAt = Time.unscaledTime + 2f;
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor != null) _input = _motor.GetComponent<SwingInput>();
            }
            if (_motor == null || _job == null) return;
            StepMeasure();
            StepRaidGone(Time.deltaTime);
            // A missing route publishes the zero vector as the ring position.
            if (Time.unscaledTime >= _allowAt) { _allowAt = Time.unscaledTime + 1f; _job.ringAt = _routeOk ? _ringAt : Vector3.zero; }
            StepCrimeWave();
            // With no job running, the component only prepares for the next one.
            if (_phase == Phase.Off) { Prepare(); return; }
            if (_phase == Phase.Passed || _phase == Phase.Failed) { StepAfter(); return; }
            StepMusic();
            if (_phase == Phase.Brief && _spawnAt > 0 && Time.frameCount >= _spawnAt) CastAll();
            if (_choice.Open) _choice.Step();
            float dt = Time.deltaTime;
            StepFilmWorld(dt);
            // While a cutscene object is held, only its world steps run; FilmDone fires on the
            // first frame the cutscene system stops playing.
            if (_film != null)
            {
                if (!SwingCutscene.Playing) FilmDone();
                return;
            }
            // A paused frame, a dead player or a retry in progress freezes both job clocks and all
            // phase steps.
            if (dt <= 0f || SwingPlayerDamage.Dead || SwingJobs.Retrying) return;
            _t += dt;
            _phaseT += dt;
            var me = _motor.transform.position;
            if (_bus != null && _bus.van != null)
            {
                _bus.van.state = "dead";
                // Losing the bus or its van fails the job in every live phase except Drop and
                // Kill.
                if (_phase != Phase.Drop && _phase != Phase.Kill && (_bus.root == null || !_bus.van.initialized)) { Fail("THE BUS IS GONE"); return; }
            }
            StepLater();
            switch (_phase)
            {
                // Each phase step can Pass or Fail, so Live and the retry flag are checked again
                // before the next step. The Bus phase has no leash, and Guards, Cage, Rest and
                // Kill all leash the player to the halt point.
                case Phase.Bus: StepConvoy(dt); StepCage(); if (Live && !SwingJobs.Retrying) StepRun(me, dt); break;
                case Phase.Guards: StepConvoy(dt); StepCage(); StepLeft(me, dt, _haltAt); if (Live && !SwingJobs.Retrying) StepGuards(dt); break;
                case Phase.Cage: StepCage(); StepLeft(me, dt, _haltAt); if (Live && !SwingJobs.Retrying) StepBackDoor(me); break;
                case Phase.Rest: StepCage(); StepLeft(me, dt, _haltAt); if (Live && !SwingJobs.Retrying) StepRest(me, dt); break;
                case Phase.Kill: StepLeft(me, dt, _haltAt); if (Live && !SwingJobs.Retrying) StepKill(me, dt); break;
                // During Drop the leash follows the man's feet while he stands, and falls back to
                // the halt point once he is down.
                case Phase.Drop: StepLeft(me, dt, _man != null && !_man.Down ? _man.Feet : _haltAt); if (Live && !SwingJobs.Retrying) StepDrop(me, dt); break;
                case Phase.Escort: StepEscort(me, dt); break;
                case Phase.Stand: StepStand(me, dt); break;
                case Phase.Catch: StepCatch(me, dt); break;
            }
            if (Live && !SwingJobs.Retrying && _film == null) StepWaves(me, dt);
            if (!Live || SwingJobs.Retrying || _film != null) return;
            Post(me);
        }

        void StepLeft(Vector3 me, float dt, Vector3 from)
        {
            // A true result from Leash fails the job with no retry offered.
            if (SwingJobs.Leash(Flat(me - from), StopLeftAt, LeftFor, LeftWarnBy, "GO BACK TO THE BUS")) Fail("YOU LEFT THE BUS", again: false);
        }

        /// <summary>
        /// Draws the HUD for the mainland phases; the escort, stand and catch phases go through
        /// PostHero instead.
        /// </summary>
        void Post(Vector3 me)
        {
            if (!SwingHud.Play) return;
            SwingHud.Step("job.bus", Title);
            if (_phase == Phase.Escort || _phase == Phase.Stand || _phase == Phase.Catch) { PostHero(me); return; }
            // The leash anchor for the distance readout: the route's middle while chasing the bus,
            // the man's feet during Drop while he stands, and the halt point otherwise.
            var front = _phase == Phase.Bus ? RouteMiddle : _phase == Phase.Drop && _man != null && !_man.Down ? _man.Feet : _haltAt;
            // While the player is leashed, only the bus marker shows, with the distance back to
            // that anchor.
            if (SwingJobs.Leashed)
            {
                if (_bus != null && _bus.root != null) SwingMarker.Post(_bus.root.position + Vector3.up * 4.5f, "THE BUS", SwingMarker.Kind.Place, SwingType.Metres(Flat(me - front)));
                return;
            }
            switch (_phase)
            {
                case Phase.Bus:
                    SwingJobs.Objective("STOP THE PRISON BUS");
                    if (_bus != null && _bus.root != null)
                        SwingMarker.Post(_bus.root.position + Vector3.up * 4.5f, "THE BUS", SwingMarker.Kind.Target,
                            SwingType.Metres(Flat(me - _bus.root.position)));
                    break;
                case Phase.Guards:
                {
                    int g = GuardsLeft;
                    // A unit index of -1 means the unit was never made, as on the hero's side; any
                    // living SWAT or cruiser officer, or any raider aboard, widens the objective
                    // to include the police.
                    bool rh = (_uSwat >= 0 && _hands.Living(_uSwat) > 0) || (_uCops >= 0 && _hands.Living(_uCops) > 0) || RaidersAboard(true) > 0;
                    SwingJobs.Objective(rh ? "TAKE OUT THE GUARDS AND THE POLICE" : "TAKE OUT THE GUARDS");
                    SwingHud.Count("job.bus.guards", rh ? "LEFT" : "GUARDS", g, SwingUI.DangerC);
                    if (_bus != null && _bus.root != null && g > 0)
                        SwingMarker.Post(_bus.root.position + Vector3.up * 4.5f, "THE BUS", SwingMarker.Kind.Danger);
                    break;
                }
                case Phase.Cage:
                    SwingJobs.Objective("GET " + ManWord + " OFF THE BUS  ·  THE BACK DOOR");
                    SwingMarker.Post(BusFlat(SwingJobBusBody.RearDoorOut) + Vector3.up * BlockedFor, "THE BACK DOOR", SwingMarker.Kind.Place,
                        SwingType.Metres(Flat(me - BusFlat(SwingJobBusBody.RearDoorOut))));
                    break;
                case Phase.Rest:
                    SwingJobs.Objective("THE OTHER PRISONERS  ·  KILL THEM OR LET THEM GO  ·  WALK AWAY AND THEY GO");
                    if (!_inRestRing) SwingMarker.Post(_restRing + Vector3.up * RestRingR, "THE PRISONERS", SwingMarker.Kind.Place, SwingType.Metres(Flat(me - _restRing)));
                    PostMan();
                    break;
                case Phase.Kill:
                {
                    int stood = PrisonersStanding;
                    SwingJobs.Objective("KILL THE PRISONERS  ·  WALK AWAY AND THE REST GO");
                    SwingHud.Count("job.bus.prisoners", "PRISONERS", stood, SwingUI.DangerC);
                    break;
                }
                case Phase.Drop:
                {
                    if (_man != null && !_man.Down)
                    {
                        // Past BehindAt (26 m) from the man, the objective tells the player to go
                        // back for him.
                        SwingJobs.Objective(Flat(me - _man.Feet) > BehindAt ? "HE'S FALLING BEHIND  ·  GO BACK FOR HIM" : "GET " + ManWord + " TO THE CAR  ·  KEEP HIM ALIVE");
                        int hp = Mathf.Max(0, ManHits - _manHits);
                        SwingHud.Count("job.bus.man", "HIM", Mathf.CeilToInt(hp * 100f / ManHits) + " %", hp <= 1 ? SwingUI.DangerC : SwingUI.Ink);
                        PostMan();
                        // The car's own position is used while it exists; otherwise, once a drop
                        // point has been picked, that point is used.
                        if (_dropCar != null && _dropCar.root != null) SwingMarker.Post(_dropCar.root.position + Vector3.up * 2.6f, "THE CAR", SwingMarker.Kind.Place, SwingType.Metres(Flat(me - _dropCar.root.position)));
                        else if (_dropPicked) SwingMarker.Post(_dropAt + Vector3.up * 2.6f, "THE CAR", SwingMarker.Kind.Place, SwingType.Metres(Flat(me - _dropAt)));
                    }
                    break;
                }
            }
        }

        void PostMan()
        {
            if (_man != null && !_man.Down) SwingMarker.Post(_man.Head + Vector3.up * RoofFor, Hero ? "THE WITNESS" : "HIM", SwingMarker.Kind.Target);
        }

        // ===================================================================== done / failed

        void Pass()
        {
            // The Live check makes this run once; the terminal phase blocks every later Pass or
            // Fail.
            if (!Live) return;
            Go(Phase.Passed);
            _failed = null;
            // The card starts RoofFor seconds after the pass, which StepAfter counts from.
            _cardAt = Time.unscaledTime + RoofFor;
            StopMusic();
            // On the villain's side the man is hidden and ghosted when the job ends.
            if (_man != null && !Hero) { _man.Show(false); _man.ghost = true; }
            _hands.Over();
            SwingGoals.Xp(300);
            if (Hero) SwingMorality.Help(RoofFor, "kept the Colonel's witness alive on the prison bus"); else SwingMorality.Nudge(-0.1f, "took the Shark Man's man off a prison bus");
            RaidersOver();
            bool killed = _killedAny;
            // The end code comes from the side and whether any prisoner was killed; a hero run
            // with none killed ends with 1.
            SwingJobs.Done("swing.job.bus", Hero ? (killed ? EndHeroKilled : EndHeroLet) : (killed ? EndVillainKilled : EndVillainLet), RoofFor, true);
            // Letting any prisoner go starts the crime wave that StepCrimeWave runs for
            // CrimeWaveFor seconds.
            if (_letAny) _crimeWaveUntil = Time.unscaledTime + CrimeWaveFor;
            SwingSfx.Ui("finish");
            UnityEngine.Debug.Log(string.Format("[SWING] job · the prison bus: over, {0}, {1} of the rest killed, {2} let go, {3:0} s", Hero ? "the Colonel's" : "the Shark Man's", _killed, _let, _t));
        }

        void Fail(string why, bool again = true)
        {
            if (!Live || SwingJobs.Retrying) return;
            // When SwingJobs.Fail returns true, it has taken over the failure, and the phase is
            // left as it is.
            if (SwingJobs.Fail(why, again, "THE RING IS BACK ON THE AVENUE")) return;
            SwingJobs.Note("the prison bus failed: " + why);
            RaidersOver();
            Go(Phase.Failed);
            _failed = why;
            _cardAt = Time.unscaledTime;
            StopMusic();
            UnityEngine.Debug.Log("[SWING] job · the prison bus: failed, " + why);
        }

        /// <summary>
        /// Retires once the card has been held CardFor seconds and SwingJobs is no longer carding;
        /// a dead player retires at once.
        /// </summary>
        void StepAfter()
        {
            float held = Time.unscaledTime - _cardAt;
            if (!SwingPlayerDamage.Dead && (held < CardFor || SwingJobs.Carding)) return;
            Retire();
        }

        // ===================================================================== crime wave

        // Letting a man off a prison bus is big news: the police vans check the bus stations a while.
        void StepCrimeWave()
        {
            // A negative time means no wave; once the time passes, the wave is switched off.
            if (_crimeWaveUntil < 0f) return;
            if (Time.unscaledTime > _crimeWaveUntil) { _crimeWaveUntil = -1f; return; }
            // While no crime is active and no job is running, SwingCrime is asked for one soon, at
            // most every 20 s.
            if (Time.unscaledTime < _crimeNudgeAt || SwingCrime.Active || SwingJobs.Running) return;
            _crimeNudgeAt = Time.unscaledTime + 20f;
            SwingCrime.Soon(25f);
        }

        // ===================================================================== the music

        void Hush(bool on)
        {
            SwingMusic.CueHush(on, "swing.job.bus");
        }

        void StartMusic(string clip)
        {
            SwingMusic.Cue(clip, "swing.job.bus");
        }

        void StepMusic()
        {
            // The film takes it down while it plays.
            if (_film != null) SwingMusic.CueUnder(0.45f);
        }

        void StopMusic()
        {
            SwingMusic.CueOff("swing.job.bus");
        }

        // The choice's two buttons.
        void OnGUI()
        {
            // Draws only on Repaint events, and only while the choice is open; depth -62 puts it
            // above GUI drawn at higher depths.
            if (Event.current.type != EventType.Repaint || !_choice.Open) return;
            GUI.depth = -62;
            if (Hero) _choice.Draw(Screen.height * 0.62f, "BRING THEM BACK", "LET THEM GO");
            else _choice.Draw(Screen.height * 0.62f, "LET THEM GO", "KILL THEM");
        }

        /// <summary>
        /// Starts from the default skin and clears headgear, beard, medals and extra parts, so only
        /// the outfit, skin and clothing colour vary.
        /// </summary>
        static SwingCharacterSkinData Dressed(int outfit, string skin, string colour)
        {
            var d = SwingCharacterSkin.Default();
            d.outfitPreset = outfit; d.skinColor = skin; d.clothingColor = colour;
            d.headgear = 0; d.facialHair = 0; d.medals = 0; d.parts.Clear();
            return d;
        }

        // The men in the cell block: orange suits.
        static SwingCharacterSkinData InmateLook(int i)
        {
            // Skins cycle by index, so index InmateSkins.Length gets the first skin again.
            return Dressed(1, InmateSkins[i % InmateSkins.Length], "#D8641E");
        }

        // The witness / the crewman: the same orange, and a beard.
        static SwingCharacterSkinData ManLook(bool hero)
        {
            // The man's skin tone depends on the side; the beard marks him out from the other
            // prisoners.
            var d = Dressed(1, hero ? "#C98E66" : "#A8714C", "#D8641E");
            d.facialHair = 2;
            return d;
        }

        // ===================================================================== the walk down the cages

        SwingActor Performer(string name, SwingCastDresser.Look look, Vector3 feet, float yaw)
        {
            // Actors are parented under this persistent object and keep their world position.
            var actor = _dress.Make(look, name, feet, yaw);
            actor.transform.SetParent(transform, true);
            actor.keepHeight = true;
            actor.slowestSteps = 0.5f;
            if (actor.Rig != null) actor.Rig.postureLift = SwingSideJobs.Upright;
            return actor;
        }

        /// <summary>
        /// Index 0 is the man, who gets the hit and down callbacks; every other prisoner ignores
        /// hits and reports through PrisonerDown. All start hidden and ghosted.
        /// </summary>
        SwingActor MakeCaged(int i, bool hero, Vector3 park)
        {
            SwingActor actor;
            if (i == 0)
            {
                actor = Performer(hero ? "The Colonel's witness" : "The Shark Man's crewman", Dress(0, hero), park, 0f);
                actor.notHisRound = ManTakesRound;
                actor.onDown = ManDown;
            }
            else
            {
                actor = Performer("A prisoner", Dress(i, hero), park, 0f);
                actor.notHisRound = (w, d, h) => { };
                actor.onDown = PrisonerDown;
            }
            actor.Show(false);
            actor.ghost = true;
            return actor;
        }

        // The man takes slot four; the rest fill the row around him.
        static int SlotOf(int i)
        {
            // Slots run 0→4, 1→0, 4→3 and 5→5, so indices 0 to 11 fill slots 0 to 11 once each.
            return i == 0 ? ManSlot : (i <= ManSlot ? i - 1 : i);
        }

        // ===================================================================== the hands

        // THE FORCES: on the hero's side the bus has his two guards aboard and one officer in each
        // cruiser; on the villain's the bus has four guards and the two cruisers four officers
        // between them, with the SWAT and the cruiser by him as units of their own.
        void CastAll()
        {
            // Zeroed first so a failed cast isn't retried the next frame. The lane is cleared only
            // after the rigs exist, because its bounds come from their positions.
            _spawnAt = 0;
            if (!MakeConvoy(0f)) { SwingJobs.Note("the convoy couldn't be made"); Fail("THE BUS DIDN'T COME", again: false); return; }
            ClearLane();
            ClearCageLens();
            HireAboard();
            CageAll();
            SwingJobs.Note(string.Format("the convoy at the start: {0} guards aboard, {1} officers in the cruisers, {2} in the cage",
                _busRig.aboard.Count, _lead.aboard.Count + _rear.aboard.Count, _rest.Count + (_man != null ? 1 : 0)));
        }

        // Any car already on the road in the bus's corridor when the cut arrives is put away — the
        // escorts come up astern and the convoy's lane is not anyone's to stand in.
        void ClearLane()
        {
            // Cars belonging to the convoy, the man's car and the guide's car are never removed.
            var tr = SwingTraffic.Instance;
            if (tr == null || _rear == null || _lead == null) return;
            // The whole convoy's length, nose to tail, just under the cut — a car in the lane is a problem wherever it sits in it.
            float lo = _rear.s - _rear.halfL - 6f, hi = _lead.s + _lead.halfL + 8f;
            int n = 0;
            var cars = tr.Cars;
            // Walking from the end keeps the loop valid if despawning takes the car out of the
            // list.
            for (int i = cars.Count - 1; i >= 0; i--)
            {
                var c = cars[i];
                if (c == null || c.root == null || Ours(c) || HisCar(c) || c == SwingStoryGuide.HisCar) continue;
                Vector3 e = c.root.position - _a;
                float along = Vector3.Dot(e, _fwd), aside = Mathf.Abs(Vector3.Dot(e, Right));
                // Only cars within 2.6 m of the route's centreline, inside that range, are
                // despawned.
                if (along < lo || along > hi || aside > 2.6f) continue;
                tr.DespawnCar(c);
                n++;
            }
            if (n > 0) SwingJobs.Note(string.Format("{0} car(s) out of the convoy's lane under the cut", n));
        }

        // The spot the cage is filmed from is cleared before the cut.
        void ClearCageLens()
        {
            // The lens spot is 18 m along the route and 4.2 to the side, cleared facing the
            // route's yaw.
            float along = 18f;
            SwingSpotClear.Clear(Lane(along, 4.2f), RouteYaw, 6f, Accel, "the prison bus's cage lens", RoofFor);
        }

        // Hire the side's men and seat them aboard: the bus its guards, each cruiser its officers.
        void HireAboard()
        {
            // Every rig's seating and door state is reset before new hands are hired.
            foreach (var r in Rigs()) { r.aboard.Clear(); r.outN = 0; r.door0 = r.door1 = 0f; }
            _guardSaid = false;
            if (Hero) HireHero();
            else
            {
                _hands.Begin(true, false);
                var at = OnRoute(_busRig.s);
                // Every post is the same point at the bus's route position, so each unit starts
                // from there.
                List<Vector3> Posts(int n) { var l = new List<Vector3>(n); for (int i = 0; i < n; i++) l.Add(at); return l; }
                _uGuards = _hands.AddUnit("the bus's guards", Posts(Guards), RouteYaw, SwingArmyBodies.Look.Swat);
                _uOfficers = _hands.AddUnit("the cruisers' officers", Posts(OfficersEach * 2), RouteYaw, SwingArmyBodies.Look.Cop);
                _uFree = _hands.AddUnit("the ones who came back", Posts(Fighters), RouteYaw, SwingArmyBodies.Look.Crew);
                var made = new List<SwingOpponent>(Guards);
                _hands.Fill(_uGuards, Guards, false, false, made);
                foreach (var op in made) Aboard(op, _busRig);
                made.Clear();
                _hands.Fill(_uOfficers, OfficersEach * 2, false, false, made);
                // The first OfficersEach officers go to the lead cruiser and the rest to the rear;
                // with four made, 0 and 1 ride ahead and 2 and 3 behind.
                for (int i = 0; i < made.Count; i++) Aboard(made[i], i < OfficersEach ? _lead : _rear);
                // Fires when the pool couldn't fill either count.
                if (_busRig.aboard.Count < Guards || made.Count < OfficersEach * 2) SwingJobs.Note(string.Format("only {0} guards and {1} officers: no bodies to spare (the others stay in their seats)", _busRig.aboard.Count, made.Count));
                // The SWAT and the cruiser outside the bus are units only; nobody is cast in them up front.
                _uSwat = _hands.AddUnit("the SWAT's truck", Posts(3), RouteYaw, SwingArmyBodies.Look.Swat);
                _uCops = _hands.AddUnit("the cruiser by him", Posts(2), RouteYaw, SwingArmyBodies.Look.Cop);
            }
        }

        void HireHero()
        {
            // The hero's side starts the hand pool with its first flag false, where the villain's
            // passes true.
            _hands.Begin(false, false);
            var at = OnRoute(_busRig.s);
            List<Vector3> Posts(int n) { var l = new List<Vector3>(n); for (int i = 0; i < n; i++) l.Add(at); return l; }
            _uGuards = _hands.AddUnit("the bus's guards", Posts(GuardsHero), RouteYaw, SwingArmyBodies.Look.Guard);
            _uOfficers = _hands.AddUnit("the escort's officers", Posts(OfficersHero * 2), RouteYaw, SwingArmyBodies.Look.Cop);
            _uCrew = _hands.AddUnit("the Shark Man's crew", Posts(CrewPosts), RouteYaw, SwingArmyBodies.Look.Crew);
            // Marks these units as absent; Post and the other checks look for an index of at least
            // 0.
            _uFree = -1; _uSwat = _uCops = -1;
            var made = new List<SwingOpponent>(Guards);
            _hands.Fill(_uGuards, GuardsHero, false, false, made);
            // The hero's guards are flagged as allies of the army.
            foreach (var op in made) { Aboard(op, _busRig); op.armyAlly = true; }
            made.Clear();
            _hands.Fill(_uOfficers, OfficersHero * 2, false, false, made);
            // ONE officer each of the two cruisers (ahead and behind the bus, both holding the same line).
            for (int i = 0; i < made.Count; i++) { Aboard(made[i], i < OfficersHero ? _lead : _rear); made[i].armyAlly = true; }
            // The cruisers' officers are seated in their cars.
            foreach (var r in Rigs()) if (!r.isBus) SeatOfficers(r);
            SwingJobs.Note(string.Format("his side aboard: {0} guards, {1} officers", _busRig.aboard.Count, made.Count));
        }
    }
}
