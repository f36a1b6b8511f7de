/*
 * Runs a job in which the player, as either side, is taken to an island prison and must get one
 * inmate out: a briefing film, an arrest or a report to a marshal, van and boat films, a locked
 * cell, shorting the block's power, the break, then over the wall and through the water or carried
 * straight to a waiting boat. One persistent MonoBehaviour registers a SwingJobs.Job whose begin,
 * abort and blocked delegates drive a Phase state machine that Update advances each frame. Each
 * film step is a SwingCutscene started by Roll, and its end action moves the phase on. Begin needs
 * the jail, island marks and a pier route before it casts anyone; Retire returns everything to
 * Off. Vans, bodies and boats left behind go into the _goneCars, _goneMen and _goneProps lists,
 * which AfterTheCamera empties once each item is out of the camera's sight.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Swing.UnityPort {
    /// <summary>
    /// Unity runs this component's Update ahead of components with the default order of 0, so phase
    /// changes and placement happen before those components read the world.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public sealed class SwingJobConvoy : MonoBehaviour {
        /// <summary>
        /// World metres are multiplied by U before they go to SwingCityBoxes, SwingRoads and
        /// SwingVan positions, speeds and lanes, and the heights those calls return are divided by
        /// U to get metres back.
        /// </summary>
        private const float U = 6.76f;

        public const string Title = "SWING DISTRICT CORRECTIONAL FACILITY";
        /// <summary>
        /// Unscaled seconds StepAfter waits after _cardAt before it calls Retire, unless the player
        /// is dead.
        /// </summary>
        private const float CardFor = 4.5f;

        /// <summary>
        /// The three leash values handed to SwingJobs.Leash by StepLeft: the seconds allowed
        /// outside, the smallest radius around the yard, and the warning band before that radius.
        /// </summary>
        private const float LeftFor = 10f;
        /// <summary>
        /// LeftAt never goes below this; with the pickup 400 m from the yard it is max(520, 400 +
        /// 220) = 620 m.
        /// </summary>
        private const float LeftAtLeast = 520f;
        private const float LeftWarnBy = 140f;

        /// <summary>
        /// End codes handed to SwingJobs.Done by Pass: which ending was played depends on Hero.
        /// </summary>
        private const int EndHero = 1;
        private const int EndVillain = 2;

        /// <summary>
        /// The single instance. Fresh clears it at subsystem registration, so a play session that
        /// starts without a domain reload does not see a destroyed instance, and Boot only builds
        /// one when this is null.
        /// </summary>
        private static SwingJobConvoy _it;

        /// <summary>
        /// Built and registered in Start; Update does nothing until both this and the player motor
        /// exist.
        /// </summary>
        private SwingJobs.Job _job;
        private SwingPlayerMotor _motor;
        /// <summary>
        /// Unscaled time of the next search for the player motor; it is searched every 2 s while
        /// none is found.
        /// </summary>
        private float _findAt;
        /// <summary>
        /// Unscaled time of the next once-a-second check of island readiness, the ring position and
        /// the jail gates in Update.
        /// </summary>
        private float _allowAt;

        /// <summary>
        /// Off until Begin; Live is true for every phase after Off up to, but not including, Passed
        /// and Failed.
        /// </summary>
        private Phase _phase = Phase.Off;

        // The side the job was taken under, copied here in Begin.
        private SwingSides.Side _side0;
        /// <summary>
        /// Reason given to the last Fail; Pass and Forgotten clear it.
        /// </summary>
        private string _failed;
        /// <summary>
        /// Job seconds that advance only while no film plays, the player lives and no retry is
        /// under way; speech, riot, walk and stab timers are all measured against it.
        /// </summary>
        private float _t;
        /// <summary>
        /// Seconds in the current phase; Go sets it back to zero.
        /// </summary>
        private float _phaseT;
        /// <summary>
        /// Unscaled time the end card began; StepAfter measures CardFor from it, and Pass sets it
        /// IslandGap ahead of now.
        /// </summary>
        private float _cardAt;

        private SwingCutscene _film;

        // What the film ends on.
        private Action _filmEnd;

        private SwingActor _him;
        private SwingActor _himIn;
        /// <summary>
        /// The two escorts come from jail slots 0 and 1; BookedEnd destroys them once he is locked
        /// in.
        /// </summary>
        private SwingActor _escortA;
        private SwingActor _escortB;
        /// <summary>
        /// A copy of the man standing on the pickup deck in the final film, made by WallEnd or
        /// PlayPickup.
        /// </summary>
        private SwingActor _aboard;
        /// <summary>
        /// The player's renderers, with their enabled flags in _hideWas, captured by HideHim(true)
        /// and restored exactly by HideHim(false); non-null means he is hidden.
        /// </summary>
        private Renderer[] _hide;
        private bool[] _hideWas;
        /// <summary>
        /// Found lazily by PutHim so the camera can be snapped to his new facing.
        /// </summary>
        private SwingCameraRig _rig;

        /// <summary>
        /// Frame on which the van is built during the brief; Begin sets it one frame ahead and zero
        /// means no spawn is pending.
        /// </summary>
        private int _spawnAt;

        /// <summary>
        /// Van film timings read by VanS. PlayVan sets every start to 1e6 and every length to 1, so
        /// for any film time below that VanS returns _standS and the van holds at its stand.
        /// </summary>
        private float _v2At, _v2Len;
        private float _v3At, _v3Len;
        private float _v4At, _v4Len;
        /// <summary>
        /// Route distance used as the centre of VanS's middle stretch, which runs from 45 m before
        /// it to 25 m after it.
        /// </summary>
        private float _sMid;

        /// <summary>
        /// Crossing start and length, read by BoatK and set in PlayVan from the water line's
        /// duration.
        /// </summary>
        private float _b2At, _b2Len;
        private float _b3At, _b3Len;
        private float _b4At, _b4Len;
        /// <summary>
        /// Start and length of the pickup's sail-away, read by PickupOnClock.
        /// </summary>
        private float _p2At, _p2Len;

        /// <summary>
        /// Where the pickup starts its sail-away and the flat direction from the yard to it;
        /// PlayPickup sets both.
        /// </summary>
        private Vector3 _pickupFrom;
        private Vector3 _pickupAway;

        /// <summary>
        /// Speaker names shown with lines through SwingJobs.FilmSay and Speak.
        /// </summary>
        private const string ManWho = "THE MAN";
        private const string EscortWho = "THE ESCORT";
        private const string PaWho = "THE ISLAND'S SPEAKERS";

        /// <summary>
        /// Unseen treats anything whose bounds come within 6 m of the camera or of the player's
        /// chest as seen, whatever blocks the view.
        /// </summary>
        private const float NeverM = 6f;
        /// <summary>
        /// Beyond this distance from the camera, Unseen first tries the cheap frustum test before
        /// casting any rays.
        /// </summary>
        private const float NearM = 20f;

        /// <summary>
        /// Radius around the jail's middle used to decide which leftovers are cleared on Begin,
        /// whether the gates may close, and where Ground looks for floors under the van.
        /// </summary>
        private const float JailReach = 70f;
        /// <summary>
        /// True while the jail gates are open for this job or its leftovers; AfterTheCamera closes
        /// them once the job is Off, nothing is left within JailReach and the player is outside
        /// that radius.
        /// </summary>
        private bool _gatesOwed;

        /// <summary>
        /// Blocked refuses the job unless _hands can hire this many; Post also passes it to
        /// SwingHud.Count.
        /// </summary>
        private const int FewestMen = 10;
        /// <summary>
        /// Floor guards asked for in SetIsland; if fewer come, a note records the shortfall.
        /// </summary>
        private const int FloorMen = 4;
        /// <summary>
        /// Riot squad size: StartBreak sets _riotLeft to it and StepRiot sends them one at a time.
        /// </summary>
        private const int RiotMen = 6;

        /// <summary>
        /// Counted hits the man survives; the fourth counted hit kills him through ManTakesRound.
        /// </summary>
        private const int ManHits = 4;
        /// <summary>
        /// Seconds after a counted hit during which further rounds on the man are ignored; WalkOut
        /// also passes it as the walking pace.
        /// </summary>
        private const float ManHitGap = 1.5f;

        /// <summary>
        /// Radius handed to _hands.Keep around a point 6 m under the yard while locked in and
        /// during the break.
        /// </summary>
        private const float Stray = 200f;

        /// <summary>
        /// StepMan stops following the player when within this flat distance.
        /// </summary>
        private const float FollowNear = 3.2f;
        /// <summary>
        /// Beyond this flat distance from the man, the break objective tells the player to go back
        /// for him.
        /// </summary>
        private const float BehindAt = 26f;

        /// <summary>
        /// The knife strikes after the killer has stayed within 1.4 m flat and 2.2 m vertically of
        /// the man for 1.1 s in a row; any frame outside that resets the count.
        /// </summary>
        private const float StabAt = 1.4f;
        private const float StabFor = 1.1f;

        /// <summary>
        /// StepKiller walks the killer when he is more than KillerRunsAt metres from the man and
        /// runs him when closer.
        /// </summary>
        private const float KillerWalk = 2.4f;
        private const float KillerRun = 4.3f;
        private const float KillerRunsAt = 6f;

        /// <summary>
        /// A shared short delay: the gap between building island bodies, the marker lift above
        /// heads, the first line's start in several films, and the delay handed to SwingJobs.Done.
        /// </summary>
        private const float IslandGap = 0.6f;

        /// <summary>
        /// Flat distance from the wall mark at which the player, with the man close by or carried,
        /// triggers the wall film.
        /// </summary>
        private const float WallReach = 6.5f;
        /// <summary>
        /// Flat distance from the pickup boat that triggers the pickup film, with a height limit of
        /// PickupAirUp when carrying and 6 m otherwise.
        /// </summary>
        private const float PickupReach = 9f;
        /// <summary>
        /// Also the van's speed cap in StepFilmWorld: a per-second jump above 30 is treated as 12.
        /// </summary>
        private const float PickupAirUp = 30f;

        /// <summary>
        /// Paces for _hands.Send; RiotPace also sets the speed at which the van engine's pitch
        /// reaches its top.
        /// </summary>
        private const float RoundPace = 9.5f;
        private const float RiotPace = 22f;

        // How long the riot squad may wait for a way in before the shortfall is let stand.
        private const float RiotGiveUp = 45f;

        /// <summary>
        /// Seconds of arc on the panel needed to short it. While the arc is off it, _fed drains at
        /// half a second per second, so 0.8 s of charge is gone after 1.6 s.
        /// </summary>
        private const float ShortAfter = 1f;

        // How close the arc's aim must be to the panel to short it.
        private const float PanelReach = 1.1f;

        /// <summary>
        /// Seconds of job time after EnterLocked before the first line in the cell.
        /// </summary>
        private const float SayFirstAt = 2.5f;
        /// <summary>
        /// Each blackout zap lasts DarkFor seconds, and Dark repeats no sooner than every DarkAgain
        /// seconds unless forced.
        /// </summary>
        private const float DarkFor = 15f;
        private const float DarkAgain = 6f;

        /// <summary>
        /// Clothing colour given to every inmate look, including the player's prison suit.
        /// </summary>
        private const string InmateOrange = "#D8641E";

        /// <summary>
        /// Riot squad members still to send, the job time of the next try, and the time of the last
        /// one sent, which RiotGiveUp is measured from.
        /// </summary>
        private int _riotLeft;
        private float _riotAt;
        private float _riotSince;
        /// <summary>
        /// The man to be freed and, on the hero side only, the inmate sent to kill him; both are
        /// built by MakeIslandOne.
        /// </summary>
        private SwingActor _man;
        private SwingActor _killer;
        /// <summary>
        /// How many of the IslandCount island bodies have been built so far.
        /// </summary>
        private int _islandMade;
        private int _manHits;
        /// <summary>
        /// Unscaled time before which MakeIslandOne will not build another body unless asked to
        /// build now.
        /// </summary>
        private float _islandAt;
        /// <summary>
        /// Job times of the next re-path for the man and the killer, and of the next wall-men step;
        /// _stabT is the killer's current time in stabbing reach.
        /// </summary>
        private float _manStepAt;
        private float _killerStepAt;
        private float _stabT;
        private float _wallStepAt;
        /// <summary>
        /// Set only around this class's own Shot calls on the man, so ManDown does not charge the
        /// player for a kill made by the knife or by the fourth round.
        /// </summary>
        private bool _manBlow;
        /// <summary>
        /// The man's line after the killer falls is said once per try.
        /// </summary>
        private bool _killerSaid;
        /// <summary>
        /// Whether the killer's and the man's first walk out of their cells has been issued;
        /// StartBreak clears both.
        /// </summary>
        private bool _killerOut;
        private bool _manOut;
        /// <summary>
        /// Failure reason chosen by the knife or the fourth round; ManDown uses it once and clears
        /// it.
        /// </summary>
        private string _manDownWhy;
        /// <summary>
        /// The player's ability components, looked up once in EnterLocked; only the arc is read
        /// here.
        /// </summary>
        private SwingWebSystem _webs;
        private SwingGunner _gunner;
        private SwingFirePower _fire;
        private SwingElectricArc _arc;
        /// <summary>
        /// Whether the prison look is on the player, and whether it has been warmed once in
        /// SwingCharacterSkin.
        /// </summary>
        private bool _suited;
        private bool _suitWarmed;
        /// <summary>
        /// Whether ELECTRIC was lent onto a story-locked wheel, and the value Hand gave back, which
        /// GiveBackElectric restores.
        /// </summary>
        private bool _lent;
        private int _lentHad;
        /// <summary>
        /// Where the arc must be aimed to short the block; _panelSet is false when the set had no
        /// panel mark and a point in front of his cell is used instead.
        /// </summary>
        private Vector3 _panel;
        private bool _panelSet;
        /// <summary>
        /// Seconds the arc has been held on the panel, out of ShortAfter.
        /// </summary>
        private float _fed;
        /// <summary>
        /// Time.time before which no more sparks or crackle play while feeding; they repeat every
        /// 0.18 s.
        /// </summary>
        private float _sparkAt;
        /// <summary>
        /// StepSaid's schedule: the job time of the next line and how many of its three lines have
        /// been said.
        /// </summary>
        private float _sayAt;
        private float _darkAt;
        private int _said;
        /// <summary>
        /// Mirrors SwingElectricArc.StoryNoShove so NoShove writes the static only when the value
        /// changes.
        /// </summary>
        private bool _noShove;

        /// <summary>
        /// Names of the island set's marks read through SwingRock.Mark; MBlock is also the zone
        /// name InBlock compares with.
        /// </summary>
        private const string MDock = "dock";
        private const string MCell = "cell";
        private const string MYard = "yard";
        private const string MWall = "wall";
        private const string MCliff = "cliff";
        private const string MPickup = "pickup";
        private const string MBlock = "block";

        /// <summary>
        /// Positions of the island marks, with their forward vectors in the fields near the end of
        /// the class; ReadIsland fills them and _blockFloor falls back to _cell.
        /// </summary>
        private Vector3 _dock;
        private Vector3 _cell;
        private Vector3 _yard;
        private Vector3 _wall;
        private Vector3 _cliff;
        private Vector3 _pickupAt;
        private Vector3 _blockFloor;
        /// <summary>
        /// Re-read once a second only while Off; it gates Blocked and the ring on the map.
        /// </summary>
        private bool _islandOk;
        /// <summary>
        /// Mirrors the island alarm so Alarm calls SwingRock only on a change.
        /// </summary>
        private bool _alarmOn;
        /// <summary>
        /// Created once by ClaimArrest so that it can later recognise its own delegate in
        /// SwingSurrender.Claim by reference; _claimTaken is set when the claim accepts a surrender
        /// and StepArrest reads it.
        /// </summary>
        private Func<bool> _claim;
        private bool _claimTaken;
        /// <summary>
        /// The marshal from jail slot MarshalI, and whether the player has already reported to him
        /// this try.
        /// </summary>
        private SwingActor _marshal;
        private bool _marshalGo;

        private const string MarshalWho = "THE MARSHAL";

        /// <summary>
        /// Largest sideways offset of the van from the route's centre line, applied by LaneAt.
        /// </summary>
        private const float Lane = 3.5f;
        private const float Corner = 9f;
        /// <summary>
        /// Cap on junction checks in DropBy, each of which may cost an OpenRun.
        /// </summary>
        private const int MostRuns = 80;

        /// <summary>
        /// Boat design keys handed to SwingBoats.NetCopy for the prison boat and for the two sides'
        /// pickup boats.
        /// </summary>
        private const string PrisonBoat = "Police_0";
        private const string ColonelBoat = "Speedboat_2";
        private const string SharkBoat = "Speedboat_1";

        /// <summary>
        /// Route distances nearest the jail's gate mouth and the van's stand, set by BuildRoute.
        /// </summary>
        private float _gateS;
        private float _standS;
        /// <summary>
        /// Points built by FindPier and DropBy: the drop at the route's end, spots on the pier, the
        /// two berths, and the pier's sideways direction towards the dock.
        /// </summary>
        private Vector3 _drop;
        private Vector3 _pierLand;
        private Vector3 _pierBoard;
        private Vector3 _berthCity;
        private Vector3 _berthIsland;
        private Vector3 _pierAcross;
        private float _berthCityYaw;
        private float _berthIslandYaw;
        /// <summary>
        /// Copied boats; _pickupIsSub records that the villain's pickup came from the sub copy,
        /// which PickupWord and DeckZ read.
        /// </summary>
        private Prop _prisonBoat;
        private Prop _pickupBoat;
        private bool _pickupIsSub;

        /// <summary>
        /// Id handed to SwingVan.Create for the transport.
        /// </summary>
        private const int VanId = 1121;
        /// <summary>
        /// Prepare only builds ahead while the player is within this flat distance of the ring.
        /// </summary>
        private const float NearRing = 240f;

        /// <summary>
        /// Seconds between Prepare steps; it also pads a standing body's bounds above the head and
        /// lifts the low sample points in Unseen.
        /// </summary>
        private const float PrepareGap = 0.2f;
        /// <summary>
        /// The side the prebuilt escorts were made for, Prepare's next step time, the next hands
        /// warm-up, and the next clip to preload.
        /// </summary>
        private SwingSides.Side _readyFor;
        private float _readyAt;
        private float _aheadAt;
        private int _clip;

        /// <summary>
        /// Slot of _ready that holds the marshal; slots 0 and 1 are the escorts and 2 to 5 are
        /// inmates.
        /// </summary>
        private const int MarshalI = 6;

        private bool Live {
            // Brief through Pickup all count as live.
            get { return _phase != Phase.Off && _phase != Phase.Passed && _phase != Phase.Failed; }
        }

        private bool Hero {
            // Every side other than Shark plays the hero's version, with the Colonel.
            get { return _side0 != SwingSides.Side.Shark; }
        }

        private string Who {
            get { return Hero ? "THE COLONEL" : "THE SHARK MAN"; }
        }

        private string Key {
            get { return Hero ? "job_prison_colonel_" : "job_prison_shark_"; }
        }

        private string PickupWord {
            // The sub is named only on the villain's side when the sub copy worked; otherwise each
            // side's boat.
            get { return Hero ? "THE COLONEL'S BOAT" : !_pickupIsSub ? "THE SHARK MAN'S BOAT" : "THE SUB"; }
        }

        private float LeftAt {
            // The leash radius grows with the distance from the yard to the pickup so the boat
            // always stays inside it.
            get { return Mathf.Max(LeftAtLeast, Flat(_pickupAt - _yard) + 220f); }
        }

        /// <summary>
        /// Horizontal length only, so height differences such as a man up on a walkway do not
        /// count.
        /// </summary>
        private static float Flat(Vector3 d) { return new Vector2(d.x, d.z).magnitude; }
        /// <summary>
        /// Degrees clockwise from +z seen from above: (1, 0, 0) gives 90 and (0, 0, -1) gives 180.
        /// </summary>
        private static float YawOf(Vector3 d) { return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg; }

        // The jail site's frame to the world.
        private static Vector3 J(Vector3 local) { return SwingJobConvoyJail.World(local); }

        /// <summary>
        /// Runs before any scene loads in a play session and clears the static left by an earlier
        /// session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() { _it = null; }

        /// <summary>
        /// After the first scene loads, makes one persistent object carrying this component unless
        /// one exists; Awake then records it in _it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot() {
            if (_it != null) return;
            GameObject g = new GameObject("~SwingJobConvoy");
            UnityEngine.Object.DontDestroyOnLoad(g);
            _it = g.AddComponent<SwingJobConvoy>();
        }

        private void Awake() {
            // The newest instance takes the static slot.
            _it = this;
            // Turns off Unity's GUI layout pass for this component.
            useGUILayout = false;
            // Gives a SwingJobConvoyEyes on the same object a reference back to this job.
            gameObject.AddComponent<SwingJobConvoyEyes>().job = this;
        }

        private void Start() {
            // The job's delegates: begin starts a run, running reports Live, and abort tears down
            // either at once when SwingJobs.Covered is true or through Retire, which leaves
            // leftovers for the unseen sweep.
            _job = new SwingJobs.Job {
                key = "swing.job.prison",
                name = Title,
                begin = Begin,
                running = () => Live,
                abort = () => { if (SwingJobs.Covered) ClearNow(); else Retire(); },
                blocked = Blocked,
            };
            SwingJobs.Register(_job);
            // Subscribes to arrests; OnDestroy unsubscribes and withdraws any surrender claim this
            // instance made.
            Listen(true);
        }

        private void OnDestroy() {
            Listen(false);
            ClaimArrest(false);
        }

        /// <summary>
        /// Stops only this job's music cue when the component is disabled.
        /// </summary>
        private void OnDisable() { StopMusic(); }

        private string Blocked() {
            // The checks run in order, so a run in progress reports first, then an island that is
            // not ready, then too few hands to hire; null means the job may be taken.
            if (_phase != Phase.Off) return "ONE MOMENT";
            if (!_islandOk) return "THE ISLAND ISN'T READY YET";
            if (!_hands.CanHire(FewestMen)) return "NOT JUST YET";
            return null;
        }

        private void Begin(SwingSides.Side side) {
            // Times how long Begin takes, for the note at its end.
            Stopwatch sw = Stopwatch.StartNew();
            // A run still in progress is torn down before anything else.
            if (_phase != Phase.Off) Retire();
            // Each missing prerequisite throws before any state is set, so a failed start leaves
            // the job Off.
            if (_motor == null || !SwingJobConvoyJail.Ready)
                throw new InvalidOperationException("no jail");
            if (!ReadIsland()) throw new InvalidOperationException("no island");
            // BuildRoute also needs the jail and a pier near the dock mark, and fails when no open
            // drop is found near the pier or the route runs less than 60 m past the gate.
            if (!BuildRoute()) throw new InvalidOperationException("no road from the jail to a pier");
            if (SwingTraffic.Instance == null)
                throw new InvalidOperationException("no traffic for the transport");

            _side0 = side;
            // Leftovers of earlier runs within JailReach of the jail are removed now, because the
            // new cast stands there.
            ClearAtTheJail();
            ResetTry();
            _gatesOwed = false;
            // The gates begin closed for the brief.
            SwingJobConvoyJail.Gates(false, false);
            // Puts the jail cast in place, building any body Prepare did not make in advance.
            CastJail();
            // The van is built on the next frame, from Update, during the brief.
            _spawnAt = Time.frameCount + 1;
            _t = 0f;
            Go(Phase.Brief);
            PlayBrief();
            // Logs the side taken and the milliseconds the start took.
            SwingJobs.Note("the prison accepted, " + (Hero ? "the hero's: get him out alive" : "the villain's: break him out") +
                           ": " + sw.ElapsedMilliseconds + " ms");
        }

        // The one place the step changes, so the log says what was playing.
        private void Go(Phase p) {
            // Every phase change but the final reset to Off in Retire goes through here, which
            // also restarts _phaseT.
            _phase = p;
            _phaseT = 0f;
            if (p != Phase.Off) SwingJobs.Note("the prison's step: " + p);
        }

        private void Update() {
            // The motor is searched for at most every 2 s until found.
            if (_motor == null && Time.unscaledTime >= _findAt) {
                _findAt = Time.unscaledTime + 2f;
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
            }
            if (_motor == null || _job == null) return;

            // Readiness, ring and gate checks run once a second in unscaled time, so pauses do not
            // stop them.
            if (Time.unscaledTime >= _allowAt) {
                _allowAt = Time.unscaledTime + 1f;
                // The island is re-read only while Off; a running job keeps the marks it read in
                // Begin or a restage.
                if (_phase == Phase.Off) _islandOk = SwingJobConvoyJail.Ready && ReadIsland();
                // The map ring sits on the jail only while both island and jail are ready;
                // otherwise it is zero.
                _job.ringAt = _islandOk && SwingJobConvoyJail.Ready ? J(SwingJobConvoyJail.Ring) : Vector3.zero;
                // If the jail goes away while a run is active or leftovers remain, everything is
                // destroyed at once and the frame ends here.
                if (!SwingJobConvoyJail.Ready && (_phase != Phase.Off || _goneCars.Count + _goneMen.Count > 0)) {
                    ClearNow();
                    return;
                }
                // Likewise if the island is no longer built while a run is active.
                if (_phase != Phase.Off && !IslandBuilt) {
                    SwingJobs.Note("the island went from under it");
                    ClearNow();
                    return;
                }
                // While Off, the player standing inside the jail opens the gates, and _gatesOwed
                // has them closed later once he is clear.
                if (_phase == Phase.Off && SwingJobConvoyJail.Ready && SwingJobConvoyJail.Inside(_motor.transform.position)) {
                    SwingJobConvoyJail.Gates(true, true);
                    _gatesOwed = true;
                }
            }

            // While Off the frame is spent preparing bodies and sounds ahead; after a pass or fail
            // it only waits out the card.
            if (_phase == Phase.Off) { Prepare(); return; }
            if (_phase == Phase.Passed || _phase == Phase.Failed) { StepAfter(); return; }

            StepMusic();
            // Builds the van if the brief is still playing on or after the frame set by Begin.
            if (_phase == Phase.Brief && _spawnAt > 0 && Time.frameCount >= _spawnAt) SpawnVanAtStand();

            float dt = Time.deltaTime;
            // The film's world moves even while a film plays, because the van and boats follow
            // film time.
            StepFilmWorld(dt);
            if (_film != null) {
                // When the cutscene has stopped, FilmDone runs the end action; FilmDone clears
                // _film first, so whichever of this check and the cutscene's callback comes first
                // runs the action and the other finds nothing to run.
                if (!SwingCutscene.Playing) FilmDone();
                return;
            }
            // A zero step (paused), a dead player or a retry freezes all job timers and steps.
            if (dt <= 0f || SwingPlayerDamage.Dead || SwingJobs.Retrying) return;

            _t += dt;
            _phaseT += dt;
            Vector3 me = _motor.transform.position;
            switch (_phase) {
                // Arrest and the live island phases step here; the film phases are driven only by
                // StepFilmWorld and their end actions.
                case Phase.Arrest:
                    StepArrest();
                    break;
                case Phase.Locked:
                    // The leash runs first; if it fails the job, Live turns false and the phase's
                    // own step is skipped.
                    StepLeft(me, dt);
                    if (Live && !SwingJobs.Retrying) StepLocked(me, dt);
                    break;
                case Phase.Break:
                    StepLeft(me, dt);
                    if (Live && !SwingJobs.Retrying) StepBreak(me, dt);
                    break;
                case Phase.Water:
                    StepLeft(me, dt);
                    if (Live && !SwingJobs.Retrying) StepWater(me, dt);
                    break;
            }
            // The HUD is posted only while still live and with no film started during this frame.
            if (!Live || SwingJobs.Retrying || _film != null) return;
            Post(me);
        }

        private void StepArrest() {
            // The prison look is warmed once while the arrest is pending.
            WarmSuit();
            // On the villain's side the surrender claim sets _claimTaken; the van starts only
            // after the arrest's own film and any title card are gone.
            if (_claimTaken && !SwingCutscene.Playing && !SwingTitleCard.Up) {
                _claimTaken = false;
                StartVan();
            }
        }

        private void StepLeft(Vector3 me, float dt) {
            // SwingJobs.Leash is given the flat distance from the yard; when it returns true the
            // job fails with no retry.
            if (SwingJobs.Leash(Flat(me - _yard), LeftAt, LeftFor, LeftWarnBy, "GO BACK TO THE ISLAND"))
                Fail("YOU LEFT THE ISLAND", false);
        }

        private void Post(Vector3 me) {
            // Nothing is posted unless the HUD is in its play state.
            if (!SwingHud.Play) return;
            if (_phase == Phase.Arrest) {
                // During a surrender the HUD is left to that system.
                if (SurrenderBusy) return;
                if (Hero) {
                    SwingJobs.Objective("REPORT TO THE TRANSPORT");
                    // The marshal's marker shows only while he is up and not yet reported to, with
                    // the flat distance to him.
                    if (MarshalUp) SwingMarker.Post(_marshal.Head + Vector3.up * IslandGap, MarshalWho,
                        SwingMarker.Kind.Target, SwingType.Metres(Flat(me - _marshal.Feet)), true);
                }
                else SwingJobs.Objective(SwingWanted.Stars == 0 ? "GET WANTED, THEN GIVE YOURSELF UP TO AN OFFICER ON FOOT" :
                                                                   "GIVE YOURSELF UP TO AN OFFICER ON FOOT");
                return;
            }

            SwingHud.Step("job.prison", Title, 0);
            // While leashed, the only marker is the island's and the rest of the HUD is skipped.
            if (SwingJobs.Leashed) {
                SwingMarker.Post(_yard + Vector3.up * 12f, "THE ISLAND", SwingMarker.Kind.Place, SwingType.Metres(Flat(me - _yard)), true);
                return;
            }

            switch (_phase) {
                case Phase.Locked: {
                    // The prompt changes with whether ELECTRIC is the selected power.
                    bool electric = SwingAbilityWheel.ElectricEnabled;
                    SwingJobs.Objective(electric ? "SHORT THE BLOCK'S POWER  ·  ACROSS THE HALL FROM YOUR CELL" :
                                                   "PICK ELECTRIC  ·  YOUR CELL DOOR RUNS ON THE BLOCK'S POWER");
                    // The hold prompt shows the short's progress as _fed / ShortAfter, for example
                    // 0.55 s of feed gives 0.5; -1 shows no progress yet.
                    if (electric) SwingHud.Prompt(SwingAsk.Hold(SwingBtn.RT, "LEFT CLICK", "SHORT IT",
                        _fed > 0f ? Mathf.Clamp01(_fed / ShortAfter) : -1f), SwingHud.Pri.Mission);
                    else SwingHud.Prompt(SwingAsk.Hold(SwingBtn.LB, "TAB", "PICK ELECTRIC", -1f), SwingHud.Pri.Mission);
                    // The panel's marker sits 0.4 m out along the panel's facing.
                    SwingMarker.Post(_panel + _panelF * 0.4f, "THE BLOCK'S POWER", SwingMarker.Kind.Target, null, true);
                    if (_man != null && !_man.Down) SwingMarker.Post(_man.Head + Vector3.up * IslandGap, "HIM", SwingMarker.Kind.Target, null, true);
                    break;
                }
                case Phase.Break:
                    if (_man != null && !_man.Down) {
                        // The objective picks, in order: carrying him, him far behind, the knife
                        // still up on the hero's side, and otherwise the two ways out.
                        bool on = ManOnHim;
                        float back = Flat(me - ManAt);
                        bool knife = Hero && _killer != null && !_killer.Down;
                        SwingJobs.Objective(on ? "TAKE HIM TO " + PickupWord + "  ·  OR OVER THE WALL" :
                            back > BehindAt ? "HE'S FALLING BEHIND  ·  GO BACK FOR HIM" :
                            knife ? "STOP THE SHARK MAN'S KNIFE  ·  KEEP HIM ALIVE" :
                                    "GET HIM OUT  ·  OVER THE WALL, OR CARRY HIM TO " + PickupWord);
                        // His health is shown as the share of counted hits left: after one hit,
                        // left is 3 and the HUD shows ceil(3 × 100 / 4) = 75 %, in the danger
                        // colour once left is 1 or less.
                        int left = Mathf.Max(0, ManHits - _manHits);
                        SwingHud.Count("job.prison.man", "HIM",
                            Mathf.CeilToInt(left * 100f / ManHits) + " %", left <= 1 ? SwingUI.DangerC : SwingUI.Ink, FewestMen);
                        if (!on) SwingMarker.Post(_man.Head + Vector3.up * IslandGap, "HIM", SwingMarker.Kind.Target, null, true);
                        // With the knife up and the man not carried, the knife is marked instead
                        // of the wall.
                        if (knife && !on) SwingMarker.Post(_killer.Head + Vector3.up * IslandGap, "THE KNIFE", SwingMarker.Kind.Danger, null, true);
                        else SwingMarker.Post(_wall + Vector3.up * 3f, "THE WALL", SwingMarker.Kind.Place, SwingType.Metres(Flat(me - _wall)), true);
                        // While he is carried the pickup boat is marked too, with its flat
                        // distance.
                        if (on && _pickupBoat != null && _pickupBoat.root != null) {
                            Vector3 w = _pickupBoat.root.position;
                            SwingMarker.Post(w + Vector3.up * 3f, PickupWord, SwingMarker.Kind.Place, SwingType.Metres(Flat(me - w)), true);
                        }
                    }
                    break;
                case Phase.Water:
                    // The objective says to jump while he is dry and more than 2 m above sea
                    // level, then to swim to the pickup.
                    SwingJobs.Objective(!SwingSwim.Wet && me.y > SeaLevel + 2f ? "JUMP INTO THE SEA" :
                                        "SWIM UNDER THE NETS TO " + PickupWord);
                    if (_pickupBoat != null && _pickupBoat.root != null) {
                        Vector3 w = _pickupBoat.root.position;
                        SwingMarker.Post(w + Vector3.up * 3f, PickupWord, SwingMarker.Kind.Place, SwingType.Metres(Flat(me - w)), true);
                    }
                    break;
            }
        }

        private void Pass() {
            // Only a live run can pass, so repeated calls, such as the pickup film ending after a
            // retire, do nothing.
            if (!Live) return;
            // The phase changes first, which ends Live before anything else runs.
            Go(Phase.Passed);
            _failed = null;
            // The card starts IslandGap seconds from now; StepAfter measures CardFor from there.
            _cardAt = Time.unscaledTime + IslandGap;
            StopMusic();
            Alarm(false);
            if (_him != null) { _him.Show(false); _him.ghost = true; }
            if (_himIn != null) { _himIn.Show(false); _himIn.ghost = true; }
            Suit(false);
            GiveBackElectric();
            HideHim(false);
            PutHim(_pierLand, YawOf(_dock - _pierLand));
            SwingGoals.Xp(300);
            // The hero's side rewards helping; the villain's side nudges morality down.
            if (Hero) SwingMorality.Help(1f, "got the Shark Man's man out alive for the Colonel", false);
            else SwingMorality.Nudge(-0.1f, "broke the Shark Man's man out of prison");
            // Reports the ending that matches the side.
            SwingJobs.Done("swing.job.prison", Hero ? EndHero : EndVillain, IslandGap, true);
            SwingSfx.Ui("finish");
            UnityEngine.Debug.Log("[SWING] job · the prison: over, " + (Hero ? "the Colonel's boat" : PickupWord.ToLowerInvariant()) + ", " + _t.ToString("0") + " s");
        }

        private void Fail(string why, bool again = true) {
            // A dead run or one already retrying cannot fail again.
            if (!Live || SwingJobs.Retrying) return;
            // When SwingJobs.Fail returns true, this method returns at once and the phase stays as
            // it is.
            if (SwingJobs.Fail(why, again, "THE RING IS BACK AT THE JAIL", 0f)) return;
            SwingJobs.Note("the prison failed: " + why);
            // Otherwise the run enters Failed, and StepAfter retires it after the card.
            Go(Phase.Failed);
            _failed = why;
            _cardAt = Time.unscaledTime;
            StopMusic();
            UnityEngine.Debug.Log("[SWING] job · the prison: failed, " + why);
        }

        private void StepAfter() {
            // Unscaled seconds since the card began.
            float a = Time.unscaledTime - _cardAt;
            // A dead player skips the wait and is retired at once.
            if (!SwingPlayerDamage.Dead) {
                // The prison look comes off half a second into the card.
                if (_suited && a >= 0.5f) Suit(false);
                // Retire waits for CardFor seconds and for SwingJobs to finish carding.
                if (a < CardFor || SwingJobs.Carding) return;
            }
            Retire();
        }

        private void Forgotten() {
            // Only drops references and empties the lists; Retire has already handed every body to
            // Away before this runs, so nothing is lost without being destroyed or queued.
            _film = null; _filmEnd = null;
            _him = _escortA = _escortB = _aboard = _marshal = _himIn = null;
            _jailMen.Clear();
            _man = _killer = null;
            _inmates.Clear();
            _wallMen.Clear();
            _islandMade = 0;
            _failed = null;
            ResetTry();
            StopMusic();
            Hush(false);
        }

        /// <summary>
        /// Every music call names this job's cue so only its own music is hushed, cued or stopped.
        /// </summary>
        private void Hush(bool on) { SwingMusic.CueHush(on, "swing.job.prison"); }

        private void StartMusic(string clip) {
            SwingMusic.Cue(clip, "swing.job.prison");
        }

        private void StepMusic() {
            // During a film the job's music is set lower under the scene.
            if (_film != null) SwingMusic.CueUnder(0.45f);
        }

        private void StopMusic() { SwingMusic.CueOff("swing.job.prison"); }

        private Color Ink {
            // Subtitle colour for the side's boss.
            get { return Hero ? new Color(0.8f, 0.86f, 0.66f) : new Color(0.62f, 0.78f, 1f); }
        }

        private void Roll(string name, List<SwingCutscene.Shot> shots, List<SwingCutscene.Cue> cues,
                          List<SwingCutscene.Line> lines, Func<Vector3> ear, Action end) {
            // The end action is stored before Play, since FilmDone reads it when the film ends.
            _filmEnd = end;
            Hush(true);
            _film = SwingCutscene.Play(name, shots, cues, lines, ear, FilmDone, null).Fades(0.45f, 0.35f).Exposed();
        }

        private void FilmDone() {
            // The end action is taken and both fields cleared before it runs, so an end action
            // that starts another film through Roll keeps that new film.
            Action a = _filmEnd;
            _film = null;
            _filmEnd = null;
            if (a == null) return;
            try { a(); }
            catch (Exception x) {
                UnityEngine.Debug.LogException(x);
                Fail("THE FILM BROKE", false);
            }
        }

        private static SwingCutscene.Shot Held(float at, float len, Vector3 eye, Vector3 look, float fov, string note,
                                               Func<Vector3> on) {
            SwingCutscene.Shot s = SwingJobs.FilmShot(at, len, eye, look, fov, note, on);
            s.hand = 0.04f;
            return s;
        }

        private static void PushIn(SwingCutscene.Shot s, float metres) {
            // Moves the shot's end eye along the view line: eye (0, 0, 0), look (0, 0, 10) and 0.9
            // m gives eyeTo (0, 0, 0.9).
            s.eyeTo = s.eye + (s.look - s.eye).normalized * metres;
        }

        private static Vector3 Beside(Vector3 at, Vector3 dir, float side, float back, float up) {
            // right is the horizontal perpendicular of dir: dir +z gives right +x.
            Vector3 right = Vector3.Cross(Vector3.up, dir);
            // Tries the full offset on either side, then 60 % of it on either side, each moved
            // back along dir, and takes the first point with 0.8 m of open ground around it, set
            // on the street surface plus up.
            foreach (float k in new[] { 1f, -1f, 0.6f, -0.6f }) {
                Vector3 p = at + right * (side * k) - dir * back;
                if (Open(p, 0.8f)) {
                    p.y = SwingCityBoxes.StreetSurfaceHeightAt(p.x * U, p.z * U) / U + up;
                    return p;
                }
            }
            // With no open spot it falls back to straight behind, at the height of at plus up.
            Vector3 behind = at - dir * back;
            behind.y = at.y + up;
            return behind;
        }

        private void PlayBrief() {
            // Shot and cue times chain from the lengths FilmSay returns: with a first line of 4 s
            // the overhead shot lasts 0.6 + 4 + 0.5 = 5.1 s, the second line starts at 5.4 s, and
            // so on.
            List<SwingCutscene.Shot> shots = new List<SwingCutscene.Shot>();
            List<SwingCutscene.Cue> cues = new List<SwingCutscene.Cue>();
            List<SwingCutscene.Line> lines = new List<SwingCutscene.Line>();

            float w;
            // FilmSay adds the line and its cue at the given time and returns its duration in w.
            SwingJobs.FilmSay(cues, lines, IslandGap, Key + "who", Who,
                Hero
                    ? "The Shark Man's right hand is out on the island, in Swing District Correctional. He's ready to talk to us, and the Shark Man has a man inside to see he never does."
                    : "They've got my right hand out on the island. Swing District Correctional. Any day now he talks to the Colonel.",
                Ink, out w);

            float at = IslandGap + w + 0.5f;
            Vector3 lookA = J(new Vector3(0f, 1.7f, 5.5f));
            SwingCutscene.Shot overhead = Held(0f, at,
                J(new Vector3(0.4f, 1.8f, -14f)), lookA, 30f, "B BLOCK",
                () => lookA);
            // The overhead shot moves from 14 m to 7.5 m behind the block, in the jail's frame.
            overhead.eyeTo = J(new Vector3(0.3f, 1.8f, -7.5f));
            shots.Add(overhead);

            float hero;
            SwingJobs.FilmSay(cues, lines, at + 0.3f, Hero ? "job_prison_colonel_transfer" : Key + "how", Who,
                Hero
                    ? "Nobody walks onto that island. They get sent. You're going in on paper. A federal transfer, under another name. The marshals at the transport will take you out to the boat."
                    : "Get yourself picked up. Everyone they take from this jail goes out to the island on the same boat.",
                Ink, out hero);

            // The van shot lasts until 0.4 s after the second line ends.
            float done = at + 0.3f + hero + 0.4f;
            // The van shot looks at the van stand, lifted to roughly window height.
            Vector3 lookB = J(SwingJobConvoyJail.VanStand + new Vector3(0f, 1.4349111f, 0f));
            SwingCutscene.Shot vanSquare = Held(at, done - at,
                J(new Vector3(-8.4f, 1.75f, 23f)), lookB, 40f, "THE TRANSPORT",
                () => lookB);
            PushIn(vanSquare, 0.9f);
            shots.Add(vanSquare);

            float w2;
            SwingJobs.FilmSay(cues, lines, done + 0.3f, Hero ? "job_prison_colonel_payroll" : Key + "then", Who,
                Hero
                    ? "Half the guards in that block are on the Shark Man's payroll. Leave him in there and he's dead by morning. Get him out alive. My boat will be waiting past the nets."
                    : "Find him. When it starts, it starts fast: get him over the wall. My sub will be waiting past the nets.",
                Ink, out w2);

            // The last shot runs to 0.7 s after the third line ends.
            float tEnd = done + 0.3f + w2 + 0.7f;
            Vector3 lookC = J(new Vector3(0f, 2f, 38f));
            SwingCutscene.Shot push = Held(done, tEnd - done,
                J(new Vector3(-1.8f, 2.1f, 63f)), lookC, 34f, "THE GATE",
                () => lookC);
            // This shot gets a larger aperture value than the others.
            push.aperture = 9f;
            shots.Add(push);

            // The brief's sound is heard from the van stand, and BriefEnd runs when it ends.
            Roll(Title, shots, cues, lines, () => lookB, BriefEnd);
        }

        private void BriefEnd() {
            // A stale end action after a retire or restage does nothing.
            if (_phase != Phase.Brief) return;
            // If the van was not built during the brief, it is built now.
            if (_spawnAt > 0) SpawnVanAtStand();
            Hush(false);
            Go(Phase.Arrest);
            _claimTaken = false;
            // ArrestBegins sets up the side's way in, then the arrest becomes the restart point.
            ArrestBegins();
            StageArrest();
        }

        private void SpawnVanAtStand() {
            // The pending spawn is cleared first so Update does not try again.
            _spawnAt = 0;
            // An existing van is kept.
            if (_van.car != null) return;
            // With no van the films still play; the note records that.
            if (!SpawnVan())
                SwingJobs.Note("no shell for the transport: the van's shots go without it");
        }

        private void StartVan() {
            // The surrender claim is withdrawn, any surrender in progress released, and the player
            // taken out of any vehicle before he is moved.
            ClaimArrest(false);
            ReleaseHim();
            OutOfEverything();
            // A van that is missing, loose or being driven by the player is handed to _goneCars
            // with its engine off, and a fresh one is built at the stand.
            if (_van.car == null || _van.car.root == null || _van.car.loose || HisCar(_van.car)) {
                if (_van.car != null) {
                    Engine(_van, false);
                    _goneCars.Add(_van);
                }
                _van = new Ride();
                SpawnVanAtStand();
            }
            HideHim(true);
            PutHim(J(SwingJobConvoyJail.DoorIn + new Vector3(0f, 0f, -4f)), SwingJobConvoyJail.Yaw(0f));
            Suit(true);
            MakeStandInBooked();
            MakeStandIn();
            Stand(_him, J(SwingJobConvoyJail.DoorIn), SwingJobConvoyJail.Yaw(0f));
            _him.ghost = true;
            // Escorts still standing are shown again for the van film.
            foreach (SwingActor e in new[] { _escortA, _escortB }) {
                if (e != null && !e.Down) {
                    e.gameObject.SetActive(true);
                    e.Show(true);
                }
            }
            // The prison boat waits at the city berth.
            if (_prisonBoat == null) _prisonBoat = MakePrisonBoat();
            Lie(_prisonBoat, _berthCity, _berthCityYaw);
            // From here the van film's cues move the phase on to Boat and Booked.
            Go(Phase.Van);
            StartMusic("job_convoy_roll");
            PlayVan();
        }

        private void PlayVan() {
            // The film has three stretches: the walk to the van's back doors, the crossing, and
            // the cell.
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            // These timings keep VanS at the stand for the whole film.
            _v2At = _v3At = _v4At = 1e6f;
            _v2Len = _v3Len = _v4Len = 1f;

            Vector3 along, door, side;
            float halfW = 1.3f;
            SwingVan v = _van.car;
            // With a van, the door point is 0.55 m past the back of its box along its flat
            // heading, at the height of the jail's van-door mark.
            if (v != null && v.root != null) {
                along = v.root.forward;
                along.y = 0f;
                along = along.sqrMagnitude > 0.001f ? along.normalized : Vector3.forward;
                side = Vector3.Cross(Vector3.up, along);
                Vector3 mid = v.root.TransformPoint(v.BoxMidLocal);
                Vector3 half = v.BoxHalfM;
                halfW = half.x;
                door = mid - along * (half.z + 0.55f);
                door.y = J(SwingJobConvoyJail.VanDoor).y;
            }
            else {
                door = J(SwingJobConvoyJail.VanDoor);
                along = J(SwingJobConvoyJail.VanDoor) - J(SwingJobConvoyJail.VanDoor + new Vector3(0f, 0f, -1f));
                along.y = 0f;
                along = along.sqrMagnitude > 0.001f ? along.normalized : Vector3.forward;
                side = Vector3.Cross(Vector3.up, along);
            }
            // He starts 2.2 m short of the door; the first escort waits by the back corner,
            // outside the box's half-width by 0.45 m.
            Vector3 from = door - along * 2.2f;
            Vector3 corner = door + along * 0.35f - side * (halfW + 0.45f);

            cues.Add(new SwingCutscene.Cue {
                at = 0f, note = "to the transport's back doors", act = () => {
                    Stand(_him, from, YawOf(along));
                    _him.ghost = true;
                    _him.Walk(new[] { door }, 1f, YawOf(along));
                    if (_escortA != null) {
                        Stand(_escortA, corner, YawOf(-along));
                        _escortA.LookAt(() => _him != null ? _him.Head : door + Vector3.up * 1.6f, 0.2f, 90f);
                    }
                    if (_escortB != null) {
                        Stand(_escortB, from - along * 1.1f, YawOf(along));
                        _escortB.Walk(new[] { door - along * 1.15f }, 1f, YawOf(along));
                    }
                }
            });
            float said;
            SwingJobs.FilmSay(cues, lines, IslandGap, "job_prison_guard_transport", EscortWho,
                "Transport. Eyes front, hands where I can see them.", GuardInk, out said);
            // The van shot lasts at least 4.6 s: a line of 2.5 s gives max(4.6, 0.6 + 2.5 + 0.8) =
            // 4.6, one of 3.5 s gives 4.9.
            float t2 = Mathf.Max(4.6f, IslandGap + said + 0.8f);
            Vector3 lookA = door - along * 0.7f + Vector3.up * 1.45f;
            // The eye is set 4.6 m to the side of the door and handed to SwingJobFrame.Clear.
            Vector3 eye = SwingJobFrame.Clear(door - along * 0.7f - side * 4.6f + Vector3.up * 1.8f, lookA, 1.6f, 40f);
            SwingCutscene.Shot van = Held(0f, t2, eye, lookA, 40f, "THE VAN", () => _him != null ? _him.Head : lookA);
            PushIn(van, 0.45f);
            shots.Add(van);

            // The doors' sound plays 0.3 s before the cut to the water.
            cues.Add(new SwingCutscene.Cue {
                at = t2 - 0.3f, sound = true,
                act = () => SwingSfx.Scene("van_doors", door + Vector3.up, 1f, 9f, 22000f)
            });
            // At the cut the people are hidden, the van is parked at the route's end, and the
            // crossing begins.
            cues.Add(new SwingCutscene.Cue {
                at = t2, note = "on the water", act = () => {
                    Aboard();
                    VanToThePier();
                    Go(Phase.Boat);
                    BoatOnClock(t2);
                    Searchlights(true);
                }
            });

            _b2At = t2;
            float water;
            SwingJobs.FilmSay(cues, lines, t2 + 0.9f, "job_prison_guard_water", EscortWho,
                "Swing District. Nobody's ever swum it.", GuardInk, out water);
            // The crossing lasts at least 7 s: a 3 s line gives 0.9 + 3 + 2.2 = 6.1, so 7.
            _b2Len = Mathf.Max(7f, 0.9f + water + 2.2f);
            float booked = t2 + _b2Len;
            // The crossing's eye and look follow the moving boat through eyeOn and lookOn, and it
            // has more shake than the other shots.
            SwingCutscene.Shot crossing = Held(t2, _b2Len, _berthCity, _berthIsland, 36f, "THE CROSSING",
                () => OnDeck(_prisonBoat, 0.45f, -3.7f) + Vector3.up * 1.7f);
            crossing.eyeOn = () => BoatEye(5.5f, -11f, 3f);
            crossing.lookOn = () => OnDeck(_prisonBoat, 0f, 3.5f) + Vector3.up * 2.4f;
            crossing.hand = 0.15f;
            shots.Add(crossing);

            Vector3 cellIn = CellFeet;
            Vector3 cellRight = RightOf(_cellF);
            // At the booked time ToTheCell puts the boat at the island, the player in his cell and
            // the escorts at the bars.
            cues.Add(new SwingCutscene.Cue { at = booked, note = "booked in", act = ToTheCell });
            float intake;
            SwingJobs.FilmSay(cues, lines, booked + 0.4f, "job_prison_pa_intake", PaWho,
                "New intake to processing.", PaInk, out intake);
            float home = booked + 0.4f + intake + 0.5f;
            float homeW;
            SwingJobs.FilmSay(cues, lines, home, "job_prison_guard_home", EscortWho, "Home.", GuardInk, out homeW);
            // The cell door shuts 0.35 s after the last line with a metal sound; the film ends 2 s
            // later.
            float shut = home + homeW + 0.35f;
            cues.Add(new SwingCutscene.Cue {
                at = shut, act = () => {
                    Door(MCell, false);
                    SwingSfx.Scene("impact_metal", cellIn + _cellF + Vector3.up, 0.8f, 9f, 22000f);
                }
            });
            float end = shut + 2f;
            // The cell shot looks in from 3.4 m out along the cell's facing, slightly to one side.
            Vector3 cellEye = cellIn + _cellF * 3.4f - cellRight * 0.75f + Vector3.up * 1.8f;
            Vector3 cellLook = cellIn - cellRight * 0.35f + Vector3.up * 1.7f;
            SwingCutscene.Shot cell = Held(booked, end - booked, cellEye, cellLook, 34f, "THE CELL",
                () => _himIn != null ? _himIn.Head : cellLook);
            PushIn(cell, 0.12f);
            shots.Add(cell);

            Roll("THE TRANSPORT", shots, cues, lines,
                () => _himIn != null && _himIn.isActiveAndEnabled ? _himIn.Head :
                      _him != null && _him.isActiveAndEnabled ? _him.Head : VanHead(),
                SentEnd);
        }

        private void VanToThePier() {
            // The van is parked 1 m before the route's end, still, in its lane at that point, with
            // its engine off.
            if (_van.car != null) {
                _van.s = RouteLength - 1f;
                _van.speed = 0f;
                _van.side = LaneAt(_van.s);
                _van.yaw = YawOf(Way(_van.s));
                Place(_van, 0f);
                Engine(_van, false);
            }
            // The jail gates close once the van has left.
            SwingJobConvoyJail.Gates(false, false);
        }

        private void ToTheCell() {
            // Makes the prison boat if needed and lays it at the island berth.
            if (_prisonBoat == null) _prisonBoat = MakePrisonBoat();
            Lie(_prisonBoat, _berthIsland, _berthIslandYaw);
            Go(Phase.Booked);
            PutHim(CellFeet, YawOf(_cellF));
            // Builds and places the island's whole cast at once, with the man shot-proof and the
            // floor guards easing.
            SetIsland(false);
            Suit(true);
            MakeStandInBooked();
            // The van is handed to the sweep and forgotten.
            if (_van.car != null) {
                Engine(_van, false);
                _goneCars.Add(_van);
                _van = new Ride();
            }
            Vector3 feet = CellFeet;
            Vector3 right = RightOf(_cellF);
            // The cell door is snapped open so the cue at shut can close it on camera.
            DoorNow(MCell, true);
            if (_him != null) { _him.Show(false); _him.ghost = true; }
            if (_himIn != null) {
                Stand(_himIn, feet, YawOf(_cellF));
                _himIn.ghost = true;
                _himIn.LookAway(0f);
            }
            if (_escortA != null) Stand(_escortA, feet + _cellF * 2.25f - right * 1.9f, YawOf(-_cellF));
            if (_escortB != null) Stand(_escortB, feet + _cellF * 2.25f + right * 1.9f, YawOf(-_cellF));
        }

        private void SentEnd() {
            // Runs only for the van film's phases, so it does nothing after a retire or restage.
            if (_phase != Phase.Van && _phase != Phase.Boat && _phase != Phase.Booked) return;
            Hush(false);
            // If the film ended before its cues at t2 and booked ran, their steps are done here so
            // the player still ends up in the cell.
            if (_phase == Phase.Van) {
                Aboard();
                VanToThePier();
            }
            if (_phase != Phase.Booked) ToTheCell();
            BookedEnd();
        }

        private Vector3 VanHead() {
            // Without a van, the jail's van stand is used.
            if (_van.car == null || _van.car.root == null) return J(SwingJobConvoyJail.VanStand);
            return _van.car.root.TransformPoint(_van.car.BoxMidLocal);
        }

        private Vector3 VanEar() {
            if (_phase != Phase.Van || _film == null || !(_film.Now < _v2At) || _him == null) return VanHead();
            return _him.Head;
        }

        private void WalkOut() {
            // Walks him from the jail's outer door to the van door, with the escorts on set
            // offsets each side, at ManHitGap pace.
            if (_him == null) return;
            Vector3 door = SwingJobConvoyJail.VanDoor;
            _him.Walk(new[] { J(SwingJobConvoyJail.DoorOut), J(door) }, ManHitGap);
            if (_escortA != null) _escortA.Walk(
                new[] { J(SwingJobConvoyJail.DoorOut + new Vector3(-0.9f, 0f, -0.5f)), J(door + new Vector3(-1.1f, 0f, -0.6f)) },
                ManHitGap);
            if (_escortB != null) _escortB.Walk(
                new[] { J(SwingJobConvoyJail.DoorOut + new Vector3(0.9f, 0f, -0.9f)), J(door + new Vector3(1.1f, 0f, -0.9f)) },
                ManHitGap);
        }

        private void Aboard() {
            // Hides and ghosts whoever was walked to the van.
            foreach (SwingActor a in new[] { _him, _escortA, _escortB }) {
                if (a != null) { a.Show(false); a.ghost = true; }
            }
        }

        private float VanS(float t) {
            // The van's route distance at a film time, in four stretches: held at the stand; then
            // pulling off quadratically up to 52 m, so with _v2Len 5.2 and 2 s into the move, k is
            // 0.5 and it is 13 m on; then linearly from 45 m before _sMid to 25 m after; and last
            // easing into the route's end over the final 50 m.
            float end = RouteLength - 1f;
            if (t < _v2At + 1.2f) return _standS;
            if (t < _v3At) {
                float k = Mathf.Clamp01((t - _v2At - 1.2f) / (_v2Len - 1.2f));
                return _standS + 52f * k * k;
            }
            if (t < _v4At) {
                float k = Mathf.Clamp01((t - _v3At) / _v3Len);
                return Mathf.Lerp(_sMid - 45f, _sMid + 25f, k);
            }
            float f = Mathf.Clamp01((t - _v4At) / Mathf.Max(0.5f, _v4Len - 1.5f));
            return Mathf.Lerp(Mathf.Max(_standS, end - 50f), end, 1f - (1f - f) * (1f - f));
        }

        private Vector3 BoatEye(float side, float aft, float up) {
            // Without the boat, the city berth raised by up.
            if (_prisonBoat == null || _prisonBoat.root == null) return _berthCity + Vector3.up * up;
            // The offset is turned by the boat's yaw and set at sea level plus up.
            Quaternion q = Quaternion.Euler(0f, _prisonBoat.yaw, 0f);
            Vector3 p = _prisonBoat.at + q * new Vector3(side, 0f, aft);
            p.y = SeaLevel + up;
            return p;
        }

        private float BoatK(float t) {
            // The share of the city-to-island line the boat has covered: 0 before the crossing,
            // then 0.32 rising to 0.52 over its length, so halfway through the crossing it is
            // 0.42.
            if (t < _b2At) return 0f;
            return Mathf.Lerp(0.32f, 0.52f, Mathf.Clamp01((t - _b2At) / Mathf.Max(0.5f, _b2Len)));
        }

        private void BoatOnClock(float t) {
            if (_prisonBoat == null || _prisonBoat.root == null) return;
            float k = BoatK(t);
            float across = YawOf(_berthIsland - _berthCity);
            // The boat keeps the city berth's heading at rest, heads straight across while under
            // 0.95, and above that turns towards the island berth's heading.
            float yaw = k <= 0f ? _berthCityYaw : k < 0.95f ? across : Mathf.LerpAngle(across, _berthIslandYaw, (k - 0.95f) / 0.05f);
            Lie(_prisonBoat, Vector3.Lerp(_berthCity, _berthIsland, k), yaw);
            if (t < _b2At) return;
            if (_him != null) {
                Stand(_him, OnDeck(_prisonBoat, 0.45f, -3.7f), yaw + 180f);
                _him.ghost = true;
            }
            if (_escortA != null) Stand(_escortA, OnDeck(_prisonBoat, -0.75f, -2.8f), yaw + 150f);
            if (_escortB != null) Stand(_escortB, OnDeck(_prisonBoat, 0.85f, -1.7f), yaw);
        }

        private void BookedEnd() {
            if (_phase != Phase.Booked) return;
            // The cell door is snapped shut and the escorts destroyed, since the island has its
            // own cast from here.
            DoorNow(MCell, false);
            foreach (SwingActor e in new[] { _escortA, _escortB }) {
                if (e != null) {
                    e.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(e.gameObject);
                }
            }
            _escortA = _escortB = null;
            if (_him != null) { _him.Show(false); _him.ghost = true; }
            if (_himIn != null) { _himIn.Show(false); _himIn.ghost = true; }
            Suit(true);
            // The player is put back in his cell facing out, with his renderers shown again, and
            // the locked phase begins.
            PutHim(CellFeet, YawOf(_cellF));
            HideHim(false);
            EnterLocked();
        }

        private void PlayWall() {
            // The break's guards are released through _hands.Over, and the pickup waits at the
            // pickup mark.
            Go(Phase.Wall);
            _hands.Over();
            if (_pickupBoat == null) _pickupBoat = MakePickup();
            Lie(_pickupBoat, PickupLies, YawOf(_pickupF));

            // The flat direction from the yard to the wall, or the yard's facing when they share a
            // spot.
            Vector3 yw = _wall - _yard;
            yw.y = 0f;
            yw = yw.sqrMagnitude > 0.001f ? yw.normalized : _yardF;
            Vector3 across = Vector3.Cross(Vector3.up, yw);
            Vector3 cliffRight = RightOf(_cliffF);

            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();

            // The man stands 2.3 m short of the wall and 0.8 m across, on the ground, looking up
            // the wall.
            Vector3 foot = OnGround(_wall - yw * 2.3f + across * 0.8f, 0f);
            cues.Add(new SwingCutscene.Cue {
                at = 0f, act = () => {
                    if (_man != null) {
                        Stand(_man, foot, YawOf(yw));
                        _man.LookAt(_wall + Vector3.up * 1.5f, 0.2f, 40f);
                    }
                }
            });
            SwingCutscene.Shot wall = Held(0f, 3.6f, OnGround(_wall - yw * 8.2f + across * 2.4f, 1.6f),
                foot + Vector3.up * 2.6f, 38f, "THE WALL", () => foot + Vector3.up * 1.5f);
            shots.Add(wall);

            float hand;
            SwingJobs.FilmSay(cues, lines, 0.5f, "job_prison_man_hand", ManWho, "Give me your hand.", ManInk, out hand);
            // At 3.6 s the film cuts to the cliff and OnTheCliff moves the player there.
            cues.Add(new SwingCutscene.Cue { at = 3.6f, act = OnTheCliff });
            float rocks;
            SwingJobs.FilmSay(cues, lines, 4.3f, Hero ? "job_prison_man_rocks_colonel" : "job_prison_man_rocks_shark", ManWho,
                Hero ? "I can't swim that. There's a path down to the rocks. Bring the boat in under the light."
                     : "I'm no swimmer. There's a path down to the rocks. Bring the sub in under the light.",
                ManInk, out rocks);
            // The cliff shot runs from 3.6 s until 1.4 s after the rocks line, which starts at 4.3
            // s.
            SwingCutscene.Shot cliff = Held(3.6f, 0.7f + rocks + 1.4f,
                OnGround(CliffFeet - _cliffF * 4f + cliffRight * 2.6f, 1.7f),
                _cliff + _cliffF * 25f - Vector3.up * 4f, 40f, "THE CLIFF", () => CliffFeet + Vector3.up * 1.5f);
            cliff.aperture = 9f;
            shots.Add(cliff);

            Roll("OVER THE WALL", shots, cues, lines, () => CliffFeet + Vector3.up * 1.5f, WallEnd);
        }

        private void OnTheCliff() {
            // The player stands just back from the cliff mark, the man 1.3 m to his right, both
            // facing out.
            PutHim(CliffFeet, YawOf(_cliffF));
            if (_man != null) {
                Stand(_man, CliffFeet + RightOf(_cliffF) * 1.3f, YawOf(_cliffF));
                _man.LookAway(0f);
            }
            Searchlights(true);
        }

        private void WallEnd() {
            if (_phase != Phase.Wall) return;
            // If the film ended before the cut, the cliff move is done now.
            if (Flat(_motor.transform.position - CliffFeet) > 3f) OnTheCliff();
            Hush(false);
            // The man leaves this job's cast: his hits no longer count, his fall is reported only
            // as a kill or hurt, and he walks down the cliff path or a point off to the side
            // before joining the sweep.
            if (_man != null) {
                SwingActor a = _man;
                _man = null;
                a.notHisRound = (w, d, h) => { };
                a.onDown = x => SwingJobs.Fell(x, "killed the man he came for", "hurt the man he came for");
                a.keepHeight = false;
                if (Way("cliffpath", _wayDown)) a.Walk(_wayDown, 1.4f);
                else a.Walk(new[] { CliffFeet + RightOf(_cliffF) * 9f - _cliffF * 3f }, 1.6f);
                _goneMen.Add(a);
            }
            // The copy of him for the pickup deck is made now, hidden 40 m under the yard.
            if (_aboard == null) {
                _aboard = Man("The Shark Man's man, aboard", ManLook(), _yard + Vector3.down * 40f, 0f);
                _aboard.notHisRound = (w, d, h) => { };
                _aboard.Show(false);
                _aboard.ghost = true;
            }
            // The water is the new restart point.
            Go(Phase.Water);
            StartMusic("job_convoy_roll");
            StageWater();
            SwingJobs.Note("over the wall: the water");
        }

        private float DeckZ(int i) {
            // Deck seats run aft from -3 m on the sub and -1.4 m on a boat, 1.05 m apart: seat 1
            // on the sub is at -4.05 m.
            return (_pickupIsSub ? -3f : -1.4f) - i * 1.05f;
        }

        private void PlayPickup() {
            // Without a pickup boat the job passes without the film.
            if (_pickupBoat == null || _pickupBoat.root == null) { Pass(); return; }
            Go(Phase.Pickup);
            HideHim(true);
            MakeStandInBooked();
            Suit(false);
            // The man's own body is hidden and sent to the sweep; the deck copy stands in for him.
            if (_man != null) {
                SwingActor m = _man;
                _man = null;
                m.Show(false);
                m.ghost = true;
                if (!_goneMen.Contains(m)) _goneMen.Add(m);
            }
            // Carried bodies are hidden so none is left in the player's arms on camera.
            foreach (SwingActor a in _goneMen) {
                if (a != null && a.Carried) { a.Show(false); a.ghost = true; }
            }
            if (_aboard == null) {
                _aboard = Man("The Shark Man's man, aboard", ManLook(), _yard + Vector3.down * 40f, 0f);
                _aboard.notHisRound = (w, d, h) => { };
            }
            // The boat turns to point away from the yard, and falls back to the pickup's facing
            // when over the yard.
            Vector3 away = _pickupBoat.at - _yard;
            away.y = 0f;
            _pickupAway = away.sqrMagnitude > 0.001f ? away.normalized : _pickupF;
            _pickupFrom = _pickupBoat.at;
            Lie(_pickupBoat, _pickupFrom, YawOf(_pickupAway));
            OnPickupDeck();

            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();

            Vector3 deck = OnDeck(_pickupBoat, 0f, DeckZ(0) - 0.5f);
            Vector3 right = Quaternion.Euler(0f, _pickupBoat.yaw, 0f) * Vector3.right;
            float said;
            SwingJobs.FilmSay(cues, lines, 0.8f, Key + "done", Who,
                Hero ? "He's alive, and he'll talk. Let's hear what he has to say." : "There he is. I knew you'd bring him home.",
                Ink, out said);
            SwingCutscene.Shot aboard = Held(0f, 0.8f + said + 1f, deck + right * 3.6f + Vector3.up * 1.5f,
                deck + Vector3.up * 1.45f, 36f, "ABOARD", () => deck + Vector3.up * 1.45f);
            PushIn(aboard, 0.5f);
            shots.Add(aboard);

            // The sail-away starts when the aboard shot ends and lasts 7 s.
            _p2At = aboard.at + aboard.len;
            _p2Len = 7f;
            // The eye sits 48 m ahead of the boat's start and 10 m to the side, 3 m above the sea,
            // looking back.
            Vector3 eye = _pickupFrom + _pickupAway * 48f + Vector3.Cross(Vector3.up, _pickupAway) * 10f;
            eye.y = SeaLevel + 3f;
            SwingCutscene.Shot behind = Held(_p2At, _p2Len, eye, _pickupFrom, 34f, "THE ISLAND BEHIND",
                () => _pickupBoat != null && _pickupBoat.root != null ? _pickupBoat.root.position : _pickupFrom);
            behind.lookOn = () => _pickupBoat != null && _pickupBoat.root != null
                ? _pickupBoat.root.position + Vector3.up * 1.5f : _pickupFrom;
            behind.aperture = 9f;
            shots.Add(behind);

            // Pass runs when the film ends.
            Roll(PickupWord, shots, cues, lines,
                () => _pickupBoat != null && _pickupBoat.root != null ? _pickupBoat.root.position + Vector3.up * 2f : _pickupFrom,
                Pass);
        }

        private void PickupOnClock(float t) {
            if (_pickupBoat == null || _pickupBoat.root == null) return;
            // After the aboard shot the boat gathers speed quadratically to 40 m out: halfway
            // through, 40 × 0.25 = 10 m.
            if (t >= _p2At) {
                float k = Mathf.Clamp01((t - _p2At) / _p2Len);
                _pickupBoat.at = _pickupFrom + _pickupAway * (40f * k * k);
            }
            // The boat bobs, and the two on deck are placed again so they ride with it.
            Swell(_pickupBoat);
            OnPickupDeck();
        }

        private void OnPickupDeck() {
            float yaw = _pickupBoat.yaw;
            if (_himIn != null) {
                Stand(_himIn, OnDeck(_pickupBoat, 0f, DeckZ(0)), yaw + 180f);
                _himIn.ghost = true;
            }
            if (_aboard != null) {
                Stand(_aboard, OnDeck(_pickupBoat, 0.1f, DeckZ(1)), yaw + 180f);
                _aboard.ghost = true;
            }
        }

        private void StepFilmWorld(float dt) {
            // Each boat bobs except the one whose position film time drives in the current phase.
            if (_phase != Phase.Boat && _prisonBoat != null) Swell(_prisonBoat);
            if (_phase != Phase.Pickup && _pickupBoat != null) Swell(_pickupBoat);
            if (_film == null) return;
            float now = _film.Now;
            switch (_phase) {
                case Phase.Van:
                    // During the van and boat films the island's cast is built one body at a time.
                    MakeIslandOne(false);
                    if (_van.car != null && _van.car.root != null) {
                        float s = VanS(now);
                        float ds = _van.s;
                        _van.s = s;
                        // The van's speed is its route distance per second this frame; a jump
                        // above PickupAirUp counts as 12.
                        float per = dt > 0f ? Mathf.Abs(s - ds) / dt : 0f;
                        _van.speed = per > PickupAirUp ? 12f : per;
                        _van.side = LaneAt(s);
                        _van.yaw = YawOf(Way(s));
                        Place(_van, dt);
                        // The engine runs once the film reaches the pull-off time.
                        Engine(_van, now >= _v2At);
                    }
                    break;
                case Phase.Boat:
                    MakeIslandOne(false);
                    BoatOnClock(now);
                    break;
                case Phase.Pickup:
                    PickupOnClock(now);
                    break;
            }
        }

        private void MakeStandIn() {
            // Made once per run from the player's saved look, shot-proof, ignoring rounds and
            // hidden until a film stands it.
            if (_him != null) return;
            _him = SwingActor.Create("His stand-in", SwingCharacterSkin.Load(), J(SwingJobConvoyJail.DoorIn),
                                     SwingJobConvoyJail.Yaw(0f));
            _him.transform.SetParent(transform, true);

            _him.keepHeight = true;
            _him.slowestSteps = 0.5f;
            if (_him.Rig != null) _him.Rig.postureLift = SwingSideJobs.Upright;
            _him.shotproof = true;
            _him.ghost = true;
            _him.notHisRound = (w, d, h) => { };
            _him.Show(false);
        }

        private void MakeStandInBooked() {
            // Made once per run in the prison look and parked 40 m under the cell.
            if (_himIn != null) return;
            _himIn = SwingActor.Create("His stand-in, booked", PrisonLook(), CellFeet + Vector3.down * 40f, 0f);
            _himIn.transform.SetParent(transform, true);

            _himIn.keepHeight = true;
            _himIn.slowestSteps = 0.5f;
            if (_himIn.Rig != null) _himIn.Rig.postureLift = SwingSideJobs.Upright;
            _himIn.shotproof = true;
            _himIn.ghost = true;
            _himIn.notHisRound = (w, d, h) => { };
            _himIn.Show(false);
        }

        private void HideHim(bool hide) {
            if (_motor == null) return;

            if (hide) {
                // Hiding twice would overwrite the saved flags, so a second hide is ignored; a
                // show without a hide is ignored too.
                if (_hide != null) return;
                _hide = _motor.GetComponentsInChildren<Renderer>(true);
                _hideWas = new bool[_hide.Length];
                for (int i = 0; i < _hide.Length; i++) {
                    _hideWas[i] = _hide[i] != null && _hide[i].enabled;
                    if (_hide[i] != null) _hide[i].enabled = false;
                }
                // Tells SwingCutscene the player's body is hidden.
                SwingCutscene.HidesHim = true;
            }
            else {
                if (_hide == null) return;
                for (int i = 0; i < _hide.Length; i++) if (_hide[i] != null) _hide[i].enabled = _hideWas[i];
                _hide = null;
                _hideWas = null;
                SwingCutscene.HidesHim = false;
            }
        }

        private void OutOfEverything() {
            // A vehicle the player is in or entering is left at once, then any seat.
            if (SwingDriver.Active || SwingDriver.Transitioning) {
                if (SwingDriver.Instance != null) SwingDriver.Instance.ExitNow();
            }
            if (_motor != null && _motor.Seated) _motor.StandUp();
        }

        private void PutHim(Vector3 at, float yaw) {
            if (_motor == null) return;
            OutOfEverything();
            string why;
            // A failed move is only noted; he is still turned to the yaw.
            if (!SwingFastTravel.ToSpot(_motor, at, out why))
                SwingJobs.Note("couldn't stand him at the step: " + why);
            _motor.FaceYaw(yaw);
            if (_rig == null) _rig = FindFirstObjectByType<SwingCameraRig>();
            // The camera is snapped to the new facing, level.
            if (_rig != null) _rig.SnapLook(yaw, 0f);
        }

        private void Retire() {
            // A body still fading out is left to finish, and picked up by the sweep later.
            void Away(SwingActor a) {
                // Queued bodies are not added twice.
                if (a == null) return;
                if (!a.isActiveAndEnabled) {
                    a.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(a.gameObject);
                }
                else if (!_goneMen.Contains(a)) _goneMen.Add(a);
            }
            // A running film is stopped with its fields cleared first, so its end action never
            // runs.
            if (_film != null && SwingCutscene.Playing) {
                SwingCutscene c = _film; _film = null; _filmEnd = null; c.Stop(false);
            }
            _film = null; _filmEnd = null;
            HideHim(false);
            ClaimArrest(false);
            // The van is handed to the car sweep unless already there.
            Engine(_van, false);
            if (_van.car != null && !_goneCars.Contains(_van)) _goneCars.Add(_van);
            _van = new Ride();
            Away(_him); Away(_himIn); Away(_escortA); Away(_escortB); Away(_aboard);
            foreach (SwingActor a in _jailMen) Away(a);
            foreach (SwingActor a in IslandCast()) Away(a);
            // Both boats go to the prop sweep, without duplicates.
            foreach (Transform t in new[] { _prisonBoat == null ? null : _prisonBoat.root, _pickupBoat == null ? null : _pickupBoat.root }) {
                if (t == null || _goneProps.Contains(t)) continue;
                _goneProps.Add(t);
            }
            _prisonBoat = _pickupBoat = null;
            // Guards hired for the run are given back through _hands.Over.
            _hands.Over();
            Alarm(false);
            // On a built island, the player's cell door is opened if he was left booked or locked
            // in; otherwise the riot doors and the cells are closed.
            if (IslandBuilt) {
                if (_phase == Phase.Locked || _phase == Phase.Booked) Door(MCell, true);
                else {
                    RiotDoors(false);
                    Door("cells", false);
                }
            }
            Suit(false);
            GiveBackElectric();
            // The gates may still be open from the run; AfterTheCamera closes them later.
            _gatesOwed = true;
            Forgotten();
            // The phase is set directly, with no note for Off.
            _phase = Phase.Off;
        }

        private void ClearNow() {
            // Unlike Retire, every leftover is destroyed now, except a van the player is driving,
            // which stays in the list.
            Retire();
            _hands.Now();
            for (int i = _goneCars.Count - 1; i >= 0; i--) {
                if (HisCar(_goneCars[i].car)) continue;
                Clear(_goneCars[i]);
                _goneCars.RemoveAt(i);
            }
            foreach (SwingActor a in _goneMen) if (a != null) UnityEngine.Object.Destroy(a.gameObject);
            foreach (Transform t in _goneProps) if (t != null) UnityEngine.Object.Destroy(t.gameObject);
            _goneMen.Clear(); _goneProps.Clear();
            // The gates close immediately when the jail exists.
            if (SwingJobConvoyJail.Ready) SwingJobConvoyJail.Gates(false, false);
            _gatesOwed = false;
        }

        private void ClearAtTheJail() {
            // Only leftovers within JailReach of the jail, or already gone, are removed; farther
            // ones stay for the sweep.
            Vector3 j = SwingJobConvoyJail.Middle;
            for (int i = _goneCars.Count - 1; i >= 0; i--) {
                Ride r = _goneCars[i];
                if (HisCar(r.car)) continue;
                if (r.car == null || r.car.root == null || !(Flat(r.car.root.position - j) > JailReach)) {
                    Clear(r);
                    _goneCars.RemoveAt(i);
                }
            }
            for (int i = _goneMen.Count - 1; i >= 0; i--) {
                SwingActor a = _goneMen[i];
                if (a == null || !(Flat(a.Body - j) > JailReach)) {
                    if (a != null) UnityEngine.Object.Destroy(a.gameObject);
                    _goneMen.RemoveAt(i);
                }
            }
        }

        private void Clear(Ride r) {
            // Removes the engine sound and the cab driver, then the van's object after handing it
            // to SwingReplay.Ghost.
            if (r.engine != null) UnityEngine.Object.Destroy(r.engine.gameObject);
            r.engine = null;
            if (r.driver != null) SwingCabCrew.Clear(r.driver);
            r.driver = null;
            SwingVan v = r.car;
            r.car = null;
            if (v == null || v.root == null) return;
            SwingReplay.Ghost(v.root.gameObject);
            UnityEngine.Object.Destroy(v.root.gameObject);
        }

        private static bool HisCar(SwingVan v) {
            // A van counts as his when the driver system is active or switching and the van is
            // driven or is the truck of the car he is in.
            return v != null && SwingDriver.Instance != null && (SwingDriver.Active || SwingDriver.Transitioning) &&
                   (v.driven || (SwingDriver.Instance.Car != null && SwingDriver.Instance.Car.truck == v));
        }

        // What the camera really saw this frame.
        internal void AfterTheCamera() {
            // Works from the main camera's view for this frame: the frustum is read into _frame,
            // and each leftover car, body and prop is destroyed once the camera cannot see it. No
            // sweep runs while a film plays.
            if (_motor == null || SwingCutscene.Playing) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            GeometryUtility.CalculateFrustumPlanes(cam, _frame);
            Vector3 eye = cam.transform.position;
            _hands.Eyes();
            // The riot squad is sent from here during the break.
            if (_phase == Phase.Break && !SwingPlayerDamage.Dead && !SwingJobs.Retrying)
                StepRiot();

            for (int i = _goneCars.Count - 1; i >= 0; i--) {
                Ride r = _goneCars[i];
                SwingVan v = r.car;
                // A car is cleared if it is gone, or is not his and Unseen finds it out of sight.
                if (v == null || v.root == null || (!HisCar(v) && Unseen(BoundsOf(v), eye, v.root))) {
                    Clear(r);
                    _goneCars.RemoveAt(i);
                }
            }
            for (int i = _goneMen.Count - 1; i >= 0; i--) {
                SwingActor a = _goneMen[i];
                if (a != null) {
                    // A body's bounds are a 1.8 m cube at its centre, stretched to the feet and
                    // above the head while it stands.
                    Bounds b = new Bounds(a.Body, Vector3.one * 1.8f);
                    if (!a.Down) {
                        b.Encapsulate(a.Feet + Vector3.up * 0.1f);
                        b.Encapsulate(a.Head + Vector3.up * PrepareGap);
                    }
                    // Only active bodies that are seen stay; inactive ones go at once.
                    if ((a.isActiveAndEnabled && !Unseen(b, eye, a.transform))) continue;
                    UnityEngine.Object.Destroy(a.gameObject);
                }
                _goneMen.RemoveAt(i);
            }
            for (int i = _goneProps.Count - 1; i >= 0; i--) {
                Transform t = _goneProps[i];
                if (t != null) {
                    // Props rely on SwingJobUnseen.SeenDrawn and stay while active and seen.
                    if (t.gameObject.activeInHierarchy && SwingJobUnseen.SeenDrawn(t)) continue;
                    UnityEngine.Object.Destroy(t.gameObject);
                }
                _goneProps.RemoveAt(i);
            }
            // The owed gates close once the job is Off, nothing of it is near the jail, and the
            // player is beyond JailReach.
            if (_gatesOwed && _phase == Phase.Off && SwingJobConvoyJail.Ready &&
                !LeftAtTheJail() && Flat(_motor.transform.position - SwingJobConvoyJail.Middle) > JailReach) {
                SwingJobConvoyJail.Gates(false, false);
                _gatesOwed = false;
            }
        }

        // Everything this build left behind there, so the gates close once nothing of it is
        // in the street and the player is back outside them.
        private bool LeftAtTheJail() {
            // Without a jail there is nothing there to wait for.
            if (!SwingJobConvoyJail.Ready) return false;
            Vector3 j = SwingJobConvoyJail.Middle;
            foreach (Ride r in _goneCars) if (r.car != null && r.car.root != null &&
                Flat(r.car.root.position - j) < JailReach) return true;
            foreach (SwingActor a in _goneMen) if (a != null &&
                Flat(a.Body - j) < JailReach) return true;
            return false;
        }

        private static Bounds BoundsOf(SwingVan v) {
            // Builds a world-aligned box around the van's turned box, with its height padded by
            // 0.15 m and its centre raised by as much. Each world axis takes the sum of every
            // local half-size times the size of its axis' part on that world axis: a van turned
            // 90° with forward along +x spans twice its half-length on x.
            Vector3 half = v.BoxHalfM;
            Vector3 mid = v.root.TransformPoint(v.BoxMidLocal);
            half.y += 0.15f;
            Vector3 r = v.root.right;
            Vector3 u = v.root.up;
            Vector3 f = v.root.forward;
            Vector3 size = 2f * new Vector3(
                Mathf.Abs(r.x) * half.x + Mathf.Abs(u.x) * half.y + Mathf.Abs(f.x) * half.z,
                Mathf.Abs(r.y) * half.x + Mathf.Abs(u.y) * half.y + Mathf.Abs(f.y) * half.z,
                Mathf.Abs(r.z) * half.x + Mathf.Abs(u.z) * half.y + Mathf.Abs(f.z) * half.z);
            return new Bounds(mid + u * 0.15f, size);
        }

        private bool Unseen(Bounds b, Vector3 eye, Transform own) {
            // Anything within 6 m of the camera or of the player's chest is seen.
            float near = b.SqrDistance(eye);
            if (near < NeverM * NeverM ||
                b.SqrDistance(_motor.transform.position + Vector3.up) < NeverM * NeverM) return false;

            // Far away, a box outside the frustum even after growing it by 1.5 m is unseen without
            // any rays.
            if (near >= NearM * NearM) {
                Bounds g = b;
                g.Expand(1.5f);
                if (!GeometryUtility.TestPlanesAABB(_frame, g)) return true;
            }

            // Nine sample points: the centre and eight corners, with the low corners raised 0.2 m
            // but never above the centre, so the ground does not hide them.
            Vector3 lo = b.min, hi = b.max;
            lo.y = Mathf.Min(lo.y + PrepareGap, b.center.y);
            _points[0] = b.center;
            for (int k = 0; k < 8; k++)
                _points[k + 1] = new Vector3((k & 1) == 0 ? lo.x : hi.x, (k & 2) == 0 ? lo.y : hi.y,
                                             (k & 4) == 0 ? lo.z : hi.z);

            // It counts as seen if any one point has a clear line.
            foreach (Vector3 q in _points) if (!Walled(eye, q, own)) return false;
            return true;
        }

        private bool Walled(Vector3 eye, Vector3 p, Transform own) {
            // A point closer than 0.4 m to the eye is treated as visible.
            Vector3 d = p - eye;
            float dist = d.magnitude;
            if (dist < 0.4f) return false;
            // The ray stops 0.1 m short of the point so the target's own surface is not hit; the
            // mask -5 leaves out only layer 2, Unity's Ignore Raycast layer; triggers are ignored.
            int n = Physics.RaycastNonAlloc(eye, d / dist, _between, dist - 0.1f, -5,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++) {
                Collider c = _between[i].collider;
                if (c == null) continue;
                // Moving bodies, the target, the player, apartment glass, see-through names, job
                // vans, traffic and materials drawn at render queue 2450 or later (alpha-tested
                // and transparent) do not block the view.
                if (c.attachedRigidbody != null) continue;
                if (own != null && c.transform.IsChildOf(own)) continue;
                if (c.transform.IsChildOf(_motor.transform)) continue;
                if (c.GetComponent<SwingApartmentGlass>() != null) continue;
                if (SeeThrough(c.transform)) continue;
                if (OnACar(c.transform)) continue;
                if (OnWheels(c.transform)) continue;
                Renderer ren = c.GetComponent<Renderer>();
                if (ren != null && ren.sharedMaterial != null && ren.sharedMaterial.renderQueue >= 2450) continue;
                // The first hit that is left is taken as a wall; the hits are not sorted by
                // distance, so any blocking hit counts.
                return true;
            }
            return false;
        }

        private static bool SeeThrough(Transform t) {
            // A case-blind substring test against _thin: a name like "Cell Bars_03" matches "cell
            // bar".
            string n = t.name;
            foreach (string s in _thin) if (n.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static bool OnWheels(Transform t) {
            // Anything under the traffic system's object counts as part of traffic.
            SwingTraffic tr = SwingTraffic.Instance;
            return tr != null && t.IsChildOf(tr.transform);
        }

        private bool OnACar(Transform t) {
            // Anything under the current van or a queued one.
            if (_van.car != null && _van.car.root != null && t.IsChildOf(_van.car.root)) return true;
            foreach (Ride r in _goneCars)
                if (r.car != null && r.car.root != null && t.IsChildOf(r.car.root)) return true;
            return false;
        }

        private static SwingCharacterSkinData Dressed(int outfit, string skin, string colour) {
            // Starts from the default look, sets outfit, skin and clothes, and removes headgear,
            // facial hair, medals and extra parts.
            SwingCharacterSkinData d = SwingCharacterSkin.Default();
            d.outfitPreset = outfit;
            d.skinColor = skin;
            d.clothingColor = colour;
            d.headgear = 0;
            d.facialHair = 0;
            d.medals = 0;
            d.parts.Clear();
            return d;
        }

        private static SwingCharacterSkinData GuardLook(bool hero) {
            return Dressed(33, "#C9A27E", "#22324A");
        }

        private static SwingCharacterSkinData InmateLook(int i) {
            // Inmates cycle through six skins by index: inmate 7 uses skin 7 % 6 = 1.
            return Dressed(1, InmateSkins[i % InmateSkins.Length], InmateOrange);
        }

        private static SwingCharacterSkinData ManLook() {
            // The man wears the inmate outfit with facial hair, so he stands out from the other
            // inmates.
            SwingCharacterSkinData d = Dressed(1, "#A8714C", InmateOrange);
            d.facialHair = 2;
            return d;
        }

        private static SwingCharacterSkinData PrisonLook() {
            // The player's own saved look with the inmate outfit and clothes, headgear and medals
            // removed.
            SwingCharacterSkinData d = SwingCharacterSkin.Load();
            d.outfitPreset = 1;
            d.clothingColor = InmateOrange;
            d.headgear = 0;
            d.medals = 0;
            return d;
        }

        private void WarmSuit() {
            // Done once per component life; an exception is logged and not retried.
            if (_suitWarmed) return;
            _suitWarmed = true;
            try { SwingCharacterSkin.Warm(PrisonLook()); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }

        private void Suit(bool on) {
            // Only a change is applied; _suited updates only after Apply succeeds, so a failed
            // change is tried again on the next call.
            if (on == _suited || _motor == null) return;
            SwingProceduralRig rig = _motor.GetComponentInChildren<SwingProceduralRig>();
            if (rig == null) return;
            try {
                SwingCharacterSkin.Apply(rig, on ? PrisonLook() : SwingCharacterSkin.Load());
            } catch (Exception e) {
                UnityEngine.Debug.LogException(e);
                return;
            }
            _suited = on;
            SwingJobs.Note(on ? "in the island's orange" : "his own clothes back");
        }

        private void LendElectric() {
            // Lends only when the story locks the wheel and has not given ELECTRIC yet, and only
            // once.
            if (_lent || !SwingAbilityWheel.StoryLocked || SwingAbilityWheel.StoryHas("ELECTRIC")) return;
            int k;
            // Hand gives back a value that Restore later uses to undo the lending; if ELECTRIC
            // cannot be put on the wheel, the panel cannot be shorted and only a note is left.
            if (!SwingAbilityWheel.Hand("ELECTRIC", out k)) {
                SwingJobs.Note("no ELECTRIC on the wheel to lend him: the panel can't be shorted");
                return;
            }
            _lent = true;
            _lentHad = k;
            SwingJobs.Note("ELECTRIC lent for the job (the story hasn't given it yet)");
        }

        private void GiveBackElectric() {
            // Gives back only what was lent.
            if (!_lent) return;
            _lent = false;
            SwingAbilityWheel.Restore(_lentHad);
        }

        private SwingActor Man(string name, SwingCharacterSkinData look, Vector3 feet, float yaw,
                               SwingActor twin = null) {
            // Every body made here is parented under this object, keeps its height, stands upright
            // and counts as an innocent when it falls, unless the caller replaces onDown.
            SwingActor a = SwingActor.Create(name, look, feet, yaw, twin);
            a.transform.SetParent(transform, true);

            a.keepHeight = true;
            a.slowestSteps = 0.5f;
            if (a.Rig != null) a.Rig.postureLift = SwingSideJobs.Upright;
            a.onDown = x => SwingJobs.Fell(x, "innocent killed", "innocent hurt");
            return a;
        }

        private IEnumerable<SwingActor> IslandCast() {
            if (_man != null) yield return _man;
            if (_killer != null) yield return _killer;
            foreach (SwingActor a in _inmates) if (a != null) yield return a;
            foreach (SwingActor a in _wallMen) if (a != null) yield return a;
        }

        /// <summary>
        /// x metres to the yard mark's right and z metres along its facing.
        /// </summary>
        private Vector3 InYard(float x, float z) { return _yard + RightOf(_yardF) * x + _yardF * z; }
        private Vector3 OnWall(float along) { return _wall + RightOf(_wallF) * along; }

        private Vector3 PickupLies {
            // The pickup mark's spot at sea level.
            get { return new Vector3(_pickupAt.x, SeaLevel, _pickupAt.z); }
        }

        // His own cell on the upper tier: the one nearest the cell mark.
        private int HisN {
            // Cached until SetIsland or ResetInside sets it back to -1. Of the 13 upper-tier north
            // cells, the one whose spot is nearest the cell mark wins; with none found it is 0.
            get {
                if (_hisN >= 0) return _hisN;
                int best = 0;
                float bestD = float.MaxValue;
                for (int n = 0; n < 13; n++) {
                    Vector3 at;
                    float yaw;
                    if (CellAt(1, true, n, false, out at, out yaw)) {
                        float d = (at - _cell).sqrMagnitude;
                        if (d < bestD) { bestD = d; best = n; }
                    }
                }
                return _hisN = best;
            }
        }

        /// <summary>
        /// Cell numbers run from 0 to 12.
        /// </summary>
        private int ClampN(int n) { return Mathf.Clamp(n, 0, 12); }

        private int ManN {
            get { return HisN; }
        }

        private int KillerN {
            // Three cells along, and back the other way from cell 3 on: HisN 1 gives 4 and HisN 7
            // gives 4.
            get { return HisN < 3 ? HisN + 3 : HisN - 3; }
        }

        private static bool CellAt(int tier, bool north, int n, bool atBars, out Vector3 at, out float yaw) {
            // These wrappers log any exception from the island set and report false, so a missing
            // cell or door reads as absent.
            at = Vector3.zero; yaw = 0f;
            try { return SwingRock.Cell(tier, north, n, atBars, out at, out yaw); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); return false; }
        }

        private static bool DoorOf(int tier, bool north, int n, out Vector3 inside, out Vector3 outside) {
            inside = outside = Vector3.zero;
            try { return SwingRock.CellDoor(tier, north, n, out inside, out outside); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); return false; }
        }

        private static bool InBlock(Vector3 p) {
            try { return SwingRock.ZoneOf(p) == MBlock; }
            catch (Exception e) { UnityEngine.Debug.LogException(e); return false; }
        }

        private bool ManOnHim {
            // True while the carry system has the man on the player.
            get { return _man != null && SwingCarry.OnHim(_man); }
        }

        private Vector3 ManAt {
            get {
                if (_man == null) return _yard;
                // His feet when standing, his body's centre when carried or thrown.
                return !_man.Carried && !_man.Heaved ? _man.Feet : _man.Body;
            }
        }

        private int IslandCount {
            // The man, each inmate cell, two wall men, and the killer on the hero's side only: 1 +
            // 5 + 2 + 1 = 9 on that side.
            get { return 1 + InmateCells.Length + 2 + (Hero ? 1 : 0); }
        }

        // One body of the island's cast at a time, so building them is spread over frames.
        private bool MakeIslandOne(bool now = false) {
            // Builds one island body per call, at least IslandGap apart unless now is true, and
            // reports whether more are to come. Index 0 is the man, then the inmates, then the two
            // wall men, then the killer; later bodies of a kind pass the first of that kind as the
            // twin to SwingActor.Create.
            if (_islandMade >= IslandCount) return false;
            if (!now && Time.unscaledTime < _islandAt) return true;
            _islandAt = Time.unscaledTime + IslandGap;
            int i = _islandMade++;
            SwingActor a;
            Vector3 away = _yard + Vector3.down * 40f;
            if (i == 0) {
                // The man's rounds go to ManTakesRound and his fall to ManDown.
                a = Man("The Shark Man's man", ManLook(), away, 0f);
                a.notHisRound = ManTakesRound;
                a.onDown = ManDown;
                _man = a;
            }
            else if (i <= InmateCells.Length) {
                a = Man("An inmate", InmateLook(i), away, 0f, _inmates.Count > 0 ? _inmates[0] : null);
                a.onDown = x => SwingJobs.Fell(x, "inmate killed", "inmate hurt");
                _inmates.Add(a);
            }
            else if (i <= InmateCells.Length + 2) {
                a = Man(_wallMen.Count == 0 ? "A guard on the walkway" : "A guard on the wall", GuardLook(Hero), away, 0f,
                        _wallMen.Count > 0 ? _wallMen[0] : null);
                a.gear = true;
                a.stepSound = "boot_step";
                a.onDown = x => SwingJobs.Fell(x, SwingMorality.Who.Cop);
                _wallMen.Add(a);
            }
            else {
                // The killer is registered with SwingJobs.Ordered; his fall also counts as an
                // innocent's, then KillerDown runs.
                a = Man("The Shark Man's knife", InmateLook(4), away, 0f, _inmates.Count > 0 ? _inmates[0] : null);
                SwingJobs.Ordered(a);
                a.onDown = x => {
                    SwingJobs.Fell(x, "innocent killed", "innocent hurt");
                    KillerDown();
                };
                _killer = a;
            }
            // Every body starts hidden and ghosted, 40 m under the yard, until Stand places it.
            a.Show(false);
            a.ghost = true;
            return _islandMade < IslandCount;
        }

        private void SetIsland(bool riot) {
            // Builds whatever is left at once, then reads his cell again.
            while (MakeIslandOne(true)) { }
            _hisN = -1;
            Vector3 at;
            float yaw;
            // The man and the killer stand at the bars of lower-tier south cells.
            if (_man != null && CellAt(0, false, ManN, true, out at, out yaw)) Stand(_man, at, yaw);
            if (_killer != null && CellAt(0, false, KillerN, true, out at, out yaw)) Stand(_killer, at, yaw);
            for (int i = 0; i < _inmates.Count && i < InmateCells.Length; i++) {
                var c = InmateCells[i];
                // Each inmate's cell is offset from his own, clamped to 0–12; even-numbered
                // inmates stand at the bars.
                if (CellAt(c.tier, c.north, ClampN(HisN + c.n), i % 2 == 0, out at, out yaw)) Stand(_inmates[i], at, yaw);
            }
            if (_man != null) _man.keepHeight = false;
            // The man is shot-proof unless this is the riot.
            if (_man != null) _man.shotproof = !riot;
            if (_killer != null) _killer.keepHeight = false;
            foreach (SwingActor a in _inmates) if (a != null) a.keepHeight = false;
            for (int i = 0; i < _wallMen.Count; i++) {
                Vector3 from, to;
                LineOf(i, out from, out to);
                Vector3 d = to - from;
                d.y = 0f;
                // The walkway guard starts a quarter of the way along his line and the wall guard
                // halfway, each facing along it.
                Stand(_wallMen[i], Vector3.Lerp(from, to, i == 0 ? 0.25f : 0.5f), YawOf(d.sqrMagnitude > 0.001f ? d : _yardF));
            }

            // Two units are hired: the floor guards, on the hall's four corners, and the riot
            // squad, posted alternately at the block floor and the dock.
            _hands.Begin(true, false);
            HallCorners(_corners);
            float facing = _corners.Count >= 2 ? YawOf(_corners[1] - _corners[0]) : YawOf(_yardF);
            _uFloor = _hands.AddUnit("the floor", new List<Vector3>(_corners), facing, SwingArmyBodies.Look.Guard);
            var posts = new List<Vector3>(RiotMen);
            for (int i = 0; i < RiotMen; i++) posts.Add((i & 1) == 0 ? _blockFloor : _dock);
            _uRiot = _hands.AddUnit("the riot squad", posts, facing, SwingArmyBodies.Look.Swat);
            _floor.Clear();
            _roundIdle.Clear();
            _hands.Fill(_uFloor, FloorMen, false, true, _floor);
            foreach (SwingOpponent o in _floor) {
                // Before a riot the guards ease; their idle clocks start at 1.5 s, so StepRounds
                // sends each on a round after 1 more second, or after 2.5 s in a riot.
                o.armyEase = !riot;
                _roundIdle.Add(riot ? 0f : 1.5f);
            }
            if (_floor.Count < FloorMen)
                SwingJobs.Note("only " + _floor.Count + " of the floor's " + FloorMen + " guards: no bodies to spare");
        }

        private void HallCorners(List<Vector3> into) {
            // Four corners at 12, 38, 62 and 88 % along the straight line from the hall patrol's
            // first to last point.
            into.Clear();
            var hall = new List<Vector3>(4);
            if (Way("hall", hall) && hall.Count >= 2) {
                Vector3 a = hall[0];
                Vector3 b = hall[hall.Count - 1];
                foreach (float f in new[] { 0.12f, 0.38f, 0.62f, 0.88f }) into.Add(Vector3.Lerp(a, b, f));
                return;
            }
            // Without a hall patrol, four points 6 m apart across the block floor, from 9 m to one
            // side to 9 m to the other.
            for (int i = 0; i < 4; i++) into.Add(_blockFloor + RightOf(_cellF) * (i * 6f - 9f));
        }

        private void LineOf(int i, out Vector3 a, out Vector3 b) {
            var walk = new List<Vector3>(4);
            if (i == 0 && Way("walkway", walk) && walk.Count >= 2) {
                a = walk[0];
                b = walk[walk.Count - 1];
                return;
            }
            if (i == 0) {
                a = _cell - _cellF * 2.6f - RightOf(_cellF) * 10f;
                b = a + RightOf(_cellF) * 20f;
                return;
            }
            a = OnWall(-11f);
            b = OnWall(11f);
        }

        private static void Stand(SwingActor a, Vector3 at, float yaw) {
            // Activates, places and shows the body and makes it solid again.
            if (a == null) return;
            a.gameObject.SetActive(true);
            a.Place(at, yaw);
            a.Show(true);
            a.ghost = false;
        }

        private void ResetInside() {
            // Clears everything one try of the locked and break phases built, and sets the hit
            // clock far enough back that the first round always counts.
            _floor.Clear();
            _roundIdle.Clear();
            _corners.Clear();
            _uFloor = _uRiot = -1;
            _riotLeft = 0;
            _riotAt = _riotSince = 0f;
            _manHits = 0;
            _manHitAt = -99f;
            _manStepAt = _killerStepAt = _stabT = _wallStepAt = 0f;
            _manBlow = _killerSaid = _killerOut = _manOut = false;
            _manDownWhy = null;
            _fed = 0f;
            _sparkAt = 0f;
            _said = 0;
            _sayAt = 0f;
            _darkAt = 0f;
            _hisN = -1;
            NoShove(false);
        }

        private void ReadPanel() {
            // Without a panel mark, the point 1.2 m out from his cell at 1.1 m up, facing the
            // cell, is what he has to short.
            _panelSet = Mark("panel", out _panel, out _panelF);
            if (!_panelSet) {
                _panel = _cell + _cellF * 1.2f + Vector3.up * 1.1f;
                _panelF = -_cellF;
                SwingJobs.Note("the set has no \"panel\": his door's lock is the thing to short");
            }
        }

        private void EnterLocked() {
            // The player's ability components are looked up only once per life of this component.
            if (_webs == null) _webs = _motor.GetComponentInChildren<SwingWebSystem>();
            if (_gunner == null) _gunner = _motor.GetComponentInChildren<SwingGunner>();
            if (_fire == null) _fire = _motor.GetComponentInChildren<SwingFirePower>();
            if (_arc == null) _arc = _motor.GetComponentInChildren<SwingElectricArc>();
            ReadPanel();
            _fed = 0f;
            _said = 0;
            // The first line comes SayFirstAt seconds of job time after the cell is entered.
            _sayAt = _t + SayFirstAt;
            LendElectric();
            // While locked in, the arc's story no-shove flag is on; StartBreak and ResetInside
            // turn it off.
            NoShove(true);
            Go(Phase.Locked);
            StartMusic("job_convoy_roll");
            StageLocked();
        }

        private void StepLocked(Vector3 me, float dt) {
            // The hired guards walk and are held near the island.
            _hands.Walks();
            _hands.Keep(_yard - Vector3.up * 6f, Stray);
            StepRounds(dt);
            StepWallMen();
            StepSaid();
            Vector3 hit;
            if (PanelFed(out hit)) {
                _fed += dt;
                // Sparks and crackle repeat every 0.18 s while feeding.
                if (Time.time >= _sparkAt) {
                    _sparkAt = Time.time + 0.18f;
                    SwingFire.Sparks(hit, 6, 2.6f);
                    SwingSfx.Scene("arc_crack", hit, 0.45f, 7f, 22000f);
                }
                // Once the feed reaches ShortAfter the block is shorted and this step ends.
                if (_fed >= ShortAfter) {
                    Short(hit);
                    return;
                }
            }
            else if (_fed > 0f) _fed = Mathf.MoveTowards(_fed, 0f, dt * 0.5f);

            // Leaving the cell by more than 4.5 m flat or 3 m up or down starts the break without
            // the short.
            Vector3 off = me - CellFeet;
            if (new Vector2(off.x, off.z).magnitude > 4.5f || Mathf.Abs(off.y) > 3f)
                StartBreak("out of his cell", true);
        }

        private void StepSaid() {
            // At most three lines, spaced by their own length plus IslandGap, and only while the
            // man stands and no story guide is talking.
            if (_said >= 3 || _t < _sayAt || _man == null || _man.Down || SwingStoryGuide.Talking) return;
            float w;
            if (_said == 0) {
                w = SwingJobs.Speak("job_prison_pa_level", PaWho, "New intake on level three. High risk. No yard.");
            }
            else if (_said == 1) {
                w = SwingJobs.Speak(Hero ? "job_prison_man_hello_colonel" : "job_prison_man_hello_shark", ManWho,
                    Hero ? "The Colonel sent you. He took his time." : "He sent you. Good.");
                // From the second line on, the man watches the player.
                _man.LookAt(() => _motor != null ? _motor.transform.position + Vector3.up * 1.6f : _man.Head, 0.2f, 80f);
            }
            else {
                w = SwingJobs.Speak(Hero ? "job_prison_man_watched" : "job_prison_man_fast", ManWho,
                    Hero ? "There's one in here been watching me since the day I came. He's the Shark Man's."
                         : "When it starts, it starts fast. Get me to the wall.");
            }
            _said++;
            _sayAt = _t + w + IslandGap;
        }

        private void NoShove(bool on) {
            // The static is written only on a change.
            if (on == _noShove) return;
            _noShove = on;
            SwingElectricArc.StoryNoShove = on;
        }

        private bool PanelFed(out Vector3 hit) {
            hit = Vector3.zero;
            // Either hand counts once its fire animation is at least 0.3 in and it aims within
            // PanelReach of the panel.
            if (_arc == null || !_arc.isActiveAndEnabled || !SwingAbilityWheel.ElectricEnabled) return false;
            for (int i = 0; i < 2; i++) {
                bool left = i == 0;
                if (_arc.FireAnim(left) < 0.3f) continue;
                Vector3 aim = _arc.AimPoint(left);
                if ((aim - _panel).sqrMagnitude > PanelReach * PanelReach) continue;
                hit = aim;
                return true;
            }
            return false;
        }

        private void Short(Vector3 hit) {
            // Sparks, sound, a blackout and every cell door open, then the break.
            SwingFire.Sparks(hit, 24, 4f);
            SwingSfx.Scene("zap_hit", hit, 0.9f, 10f, 22000f);
            SwingSfx.Scene("relay_clunk", hit, 1f, 10f, 22000f);
            SwingSfx.SceneInRoom("power_down", _blockFloor + Vector3.up * 4f, 0.6f, 20f);
            Dark(true);
            Door(MCell, true);
            Door("cells", true);
            SwingJobs.Note("the block's power shorted: dark, and the cells' doors open");
            StartBreak("he shorted the block's power", false);
        }

        private void Dark(bool now) {
            // Unless forced, a zap repeats at most every DarkAgain seconds.
            if (!now && Time.time < _darkAt) return;
            _darkAt = Time.time + DarkAgain;
            var hall = new List<Vector3>(4);
            // Both ends of the hall patrol are zapped, or the block floor when there is no hall.
            if (Way("hall", hall) && hall.Count >= 2) {
                SwingBlackout.Zap(hall[0] + Vector3.up * 3f, 0f, DarkFor);
                SwingBlackout.Zap(hall[hall.Count - 1] + Vector3.up * 3f, 0f, DarkFor);
                return;
            }
            SwingBlackout.Zap(_blockFloor + Vector3.up * 3f, 0f, DarkFor);
        }

        private void StepRounds(float dt) {
            // Rounds need all four corners.
            if (_corners.Count < 4) return;
            for (int i = 0; i < _floor.Count; i++) {
                SwingOpponent o = _floor[i];
                // Only living unit guards that are holding a post count down.
                if (o == null || o.Dead || o.corpseRemoved || !o.armyMan || !o.armyHold) continue;
                // A guard with somewhere to go restarts its idle clock.
                _roundIdle[i] = o.armyGo.HasValue ? 0f : _roundIdle[i] + dt;
                if (_roundIdle[i] < 2.5f) continue;
                _roundIdle[i] = 0f;
                // Each guard's round starts one corner later than the last guard's and shifts
                // every 20 s of job time: guard 1 at 45 s starts at (1 + 2) % 4 = 3 and walks
                // corners 0, 1, 2, 3.
                int start = (i + Mathf.FloorToInt(_t / 20f)) % 4;
                var round = new List<Vector3>(4);
                for (int k = 1; k <= 4; k++) round.Add(_corners[(start + k) % 4]);
                _hands.Send(o, round, RoundPace);
            }
        }

        private void StepWallMen() {
            // Every half second, each wall man who has reached his end walks to the farther end of
            // his line, so he paces to and fro.
            if (_t < _wallStepAt) return;
            _wallStepAt = _t + 0.5f;
            for (int i = 0; i < _wallMen.Count; i++) {
                SwingActor a = _wallMen[i];
                if (a == null || a.Down || a.Carried || a.Heaved || !a.Arrived) continue;
                Vector3 from, to;
                LineOf(i, out from, out to);
                Vector3 next = (a.Feet - from).sqrMagnitude > (a.Feet - to).sqrMagnitude ? from : to;
                a.Walk(new[] { next }, 1.2f);
            }
        }

        private void StartBreak(string why, bool early) {
            // Only a locked-in player can start the break; RestageBreak sets the phase first for
            // that reason.
            if (_phase != Phase.Locked) return;
            Go(Phase.Break);
            NoShove(false);
            Alarm(true);
            Searchlights(true);
            Dark(true);
            Door(MCell, true);
            Door("cells", true);
            // Floor guards stop easing and their unit is set free.
            foreach (SwingOpponent o in _floor) if (o != null) o.armyEase = false;
            if (_uFloor >= 0) _hands.Free(_uFloor);
            // The first riot member comes 1.5 s after the break.
            _riotLeft = RiotMen;
            _riotAt = _t + 1.5f;
            _riotSince = _t;
            // Without the riot patrols, each way is a single point: the block floor or the dock.
            if (!Way("riotblock", _riotBlock)) {
                _riotBlock.Clear();
                _riotBlock.Add(_blockFloor);
            }
            if (!Way("riotdock", _riotDock)) {
                _riotDock.Clear();
                _riotDock.Add(_dock);
            }
            RiotDoors(true);
            for (int i = 0; i < _wallMen.Count; i++) {
                SwingActor a = _wallMen[i];
                if (a == null || a.Down || a.Carried) continue;
                Vector3 from, to;
                LineOf(i, out from, out to);
                // Wall men hurry to the farther end of their line.
                Vector3 next = (a.Feet - from).sqrMagnitude > (a.Feet - to).sqrMagnitude ? from : to;
                a.Walk(new[] { next }, 2.6f);
            }
            foreach (SwingActor a in _inmates) {
                if (a == null || a.Down || a.Carried) continue;
                // Inmates put their hands up.
                a.HandsUp(true, 0.6f);
            }
            // The man can now be shot.
            if (_man != null) _man.shotproof = false;
            if (_man != null && !_man.Down) {
                _man.LookAt(() => _motor != null ? _motor.transform.position + Vector3.up * 1.5f : _yard, 0.2f, 80f);
                // On the hero's side with a killer standing, the man warns and the killer turns to
                // him; the villain's side gets the go line instead.
                if (Hero && _killer != null && !_killer.Down) {
                    SwingJobs.Speak("job_prison_man_blade", ManWho, "He's got a blade!");
                    _killer.LookAt(_man, 0f, 180f);
                }
                else if (!Hero) SwingJobs.Speak("job_prison_man_now", ManWho, "Now. Get me to the wall.");
            }
            _stabT = 0f;
            _manOut = _killerOut = false;
            // The man and the killer set off 0.8 s into the break.
            _manStepAt = _killerStepAt = _t + 0.8f;
            // The pickup waits at its mark.
            if (_pickupBoat == null || _pickupBoat.root == null) _pickupBoat = MakePickup();
            if (_pickupBoat != null) Lie(_pickupBoat, PickupLies, YawOf(_pickupF));
            StartMusic("job_convoy_fight");
            StageBreak();
            SwingJobs.Note("the break: " + why + (early ? " (not by the block's power)" : ""));
        }

        private void StepBreak(Vector3 me, float dt) {
            _hands.Walks();
            _hands.Keep(_yard - Vector3.up * 6f, Stray);
            // The blackout is repeated while the player is within 260 m of the block floor.
            if (Flat(me - _blockFloor) < 260f) Dark(false);
            if (_pickupBoat != null) Swell(_pickupBoat);
            // With the man down, the break waits on ManDown's fail.
            if (_man == null || _man.Down) return;
            StepKiller(dt);
            // The knife may have failed the run.
            if (!Live || SwingJobs.Retrying) return;
            StepMan(me);
            bool on = ManOnHim;
            // Carrying the man to the pickup, low enough and not driving, ends the break with the
            // pickup film.
            if (on && _pickupBoat != null && _pickupBoat.root != null && !SwingDriver.Active) {
                Vector3 boat = _pickupBoat.root.position;
                if (Flat(me - boat) < PickupReach && me.y < SeaLevel + PickupAirUp) {
                    SwingJobs.Note("the man carried to the pickup");
                    PlayPickup();
                    return;
                }
            }
            // The wall film needs the player near the wall, between the yard and 9 m above the
            // wall, with the man carried or within 12.5 m of it, not driving, and no living killer
            // within 4 m of the man.
            if (Flat(me - _wall) < WallReach && me.y > _yard.y - 2f && me.y < _wall.y + 9f &&
                (on || Flat(ManAt - _wall) < 12.5f) && !SwingDriver.Active &&
                (_killer == null || _killer.Down || Flat(_killer.Feet - ManAt) > 4f))
                PlayWall();
        }

        private void StepKiller(float dt) {
            // Only the hero's side has a killer, and he stops while down, carried or thrown.
            if (!Hero || _killer == null || _killer.Down || _killer.Carried || _killer.Heaved) return;
            // He re-paths every quarter second.
            if (_t >= _killerStepAt) {
                _killerStepAt = _t + 0.25f;
                Vector3 man = ManAt;
                // First he walks out of his own cell.
                if (!_killerOut) {
                    Vector3 inside, outside;
                    if (DoorOf(0, false, KillerN, out inside, out outside))
                        _killer.Walk(new[] { inside, outside }, KillerWalk);
                    _killerOut = true;
                }
                else if (_killer.Arrived || !InBlock(_killer.Feet) || InBlock(man) || ManOnHim) {
                    // He heads out of the block when the man has left it on foot; otherwise
                    // straight at the man, running once within KillerRunsAt.
                    if (InBlock(_killer.Feet) && !InBlock(man) && !ManOnHim) {
                        List<Vector3> way = WayOut(_killer.Feet);
                        if (way.Count > 0) _killer.Walk(way, KillerRun);
                    }
                    else _killer.Walk(new[] { new Vector3(man.x, _killer.Feet.y, man.z) },
                        Flat(_killer.Feet - man) > KillerRunsAt ? KillerWalk : KillerRun);
                }
            }
            float near = Flat(_killer.Feet - ManAt);
            // The time in reach builds only while close enough flat and in height, and any frame
            // outside it starts over.
            _stabT = near < StabAt && Mathf.Abs(_killer.Feet.y - ManAt.y) < 2.2f ? _stabT + dt : 0f;
            if (_stabT < StabFor) return;
            Vector3 dir = ManAt - _killer.Feet;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) dir = _yardF;
            _manBlow = true;
            _manDownWhy = "THEY KILLED HIM";
            // The stab is a shot at the man's chest along the killer's flat line to him, with
            // _manBlow set so ManDown uses the reason given here.
            _man.Shot(_man.Chest - dir.normalized * 0.15f, dir.normalized, 30f, 0.5f, false);
            _manBlow = false;
        }

        private void KillerDown() {
            if (!Live) return;
            // The man's thanks come only once per try and only during the break.
            if (_phase == Phase.Break && _man != null && !_man.Down && !_killerSaid) {
                _killerSaid = true;
                SwingJobs.Speak("job_prison_man_over", ManWho, "That's him. Now get me over the wall.");
            }
            SwingJobs.Note("the Shark Man's knife is down");
        }

        private void StepMan(Vector3 me) {
            // He does not walk while carried or thrown.
            if (_man.Carried || _man.Heaved) return;
            if (_t < _manStepAt) return;
            _manStepAt = _t + 0.3f;
            // First: his cell door, then the block's way out from there.
            if (!_manOut) {
                _manOut = true;
                var path = new List<Vector3>(8);
                Vector3 inside, outside;
                if (DoorOf(0, false, ManN, out inside, out outside)) {
                    path.Add(inside);
                    path.Add(outside);
                }
                path.AddRange(WayOut(path.Count > 0 ? path[path.Count - 1] : _man.Feet));
                if (path.Count > 0) _man.Walk(path, 2.4f);
                return;
            }
            // Inside the block he keeps to the way out once he arrives.
            if (InBlock(_man.Feet)) {
                if (_man.Arrived) {
                    List<Vector3> way = WayOut(_man.Feet);
                    if (way.Count > 0) _man.Walk(way, 2.4f);
                }
                return;
            }
            // Outside it he follows the player, stopping 2.2 m short on the line between them, and
            // moves faster beyond 9 m.
            Vector3 to = me - _man.Feet;
            to.y = 0f;
            float dist = to.magnitude;
            if (dist < FollowNear) return;
            Vector3 stop = me - to / dist * 2.2f;
            stop.y = _man.Feet.y;
            _man.Walk(new[] { stop }, dist > 9f ? 3.8f : 2.2f);
        }

        // The rest of the block's way out, from the point that is shortest to walk to and then on.
        private List<Vector3> WayOut(Vector3 from) {
            // toEnd[i] is the path length still left from point i: points A, B, C with AB 5 m and
            // BC 3 m give 8, 3 and 0. The start chosen is the point with the smallest flat
            // distance from the start plus that remainder, and the path runs from there to the
            // last point.
            var way = new List<Vector3>(8);
            int n = _riotBlock.Count;
            if (n == 0) {
                // Without a riot-block patrol, a point 3 m behind the yard mark.
                way.Add(InYard(0f, -3f));
                return way;
            }
            int best = 0;
            float bestD = float.MaxValue;
            float rest = 0f;
            float[] toEnd = new float[n];
            for (int i = n - 1; i >= 0; i--) {
                toEnd[i] = rest;
                if (i > 0) rest += Vector3.Distance(_riotBlock[i - 1], _riotBlock[i]);
            }
            for (int i = 0; i < n; i++) {
                float d = Flat(_riotBlock[i] - from) + toEnd[i];
                if (d < bestD) { bestD = d; best = i; }
            }
            for (int i = best; i < n; i++) way.Add(_riotBlock[i]);
            return way;
        }

        private void ManTakesRound(Vector3 at, Vector3 dir, float hole) {
            // Rounds count only on a standing man during the break, with the player alive and no
            // retry.
            if (_man == null || _man.Down || _phase != Phase.Break || SwingPlayerDamage.Dead || SwingJobs.Retrying) return;
            // Rounds within ManHitGap of the last counted one are ignored.
            if (_t - _manHitAt < ManHitGap) return;
            _manHitAt = _t;
            // The fourth counted round kills him, with _manBlow set so the fall is not charged to
            // the player.
            if (++_manHits >= ManHits) {
                _manBlow = true;
                _manDownWhy = "HE'S DEAD";
                _man.Shot(at, dir, 45f, hole, false);
                _manBlow = false;
                return;
            }
            if (SwingBreakable.GoreOn) SwingBreakable.BloodSpray(at, -dir, 14f);
            SwingSfx.PersonHit(_man, _man.Chest, false, false, false, false, false);
            // He speaks at the second hit.
            if (_manHits == 2) SwingJobs.Speak("job_prison_man_hit", ManWho, "I'm hit. Keep going.");
        }

        private void ManDown(SwingActor a) {
            // Falls not caused by the knife or the fourth round are charged to the player.
            if (!_manBlow) SwingJobs.Fell(a, "killed the man he came for", "hurt the man he came for");
            if (!Live || SwingJobs.Retrying) return;
            // Only a fall in the cell or during the break fails the run, with a retry.
            if (_phase != Phase.Locked && _phase != Phase.Break) return;
            // The reason comes from the knife or the fourth round if one was set; otherwise a
            // death or the player's doing.
            string why = _manDownWhy ?? (a.DownDead ? "HE'S DEAD" : "YOU PUT HIM DOWN");
            _manDownWhy = null;
            SwingJobs.Note("the man is down: " + why);
            Fail(why, true);
        }

        private void StepRiot() {
            // Nothing is sent before _riotAt, with no one left, or with no riot unit.
            if (_riotLeft <= 0 || _t < _riotAt || _uRiot < 0) return;
            bool inside = InBlock(_motor != null ? _motor.transform.position : _yard);
            for (int k = 0; k < 2; k++) {
                // The starting way alternates with the number left: with 6 left the block comes
                // first, and if no one is free there the dock is tried.
                bool fromBlock = ((_riotLeft + k) & 1) == 0;
                List<Vector3> way = fromBlock ? _riotBlock : _riotDock;
                Vector3 start = way.Count > 0 ? way[0] : fromBlock ? _blockFloor : _dock;
                SwingOpponent o = _hands.NextAt(_uRiot, start, false, false);
                if (o == null) continue;
                Vector2 r = UnityEngine.Random.insideUnitCircle * 4f;
                var path = new List<Vector3>(way.Count + 1);
                // While the player is in the block, the path stops at the first way point inside
                // it and ends within 2.4 m of the block floor; otherwise it runs the whole way and
                // ends near the yard, 3 m behind its mark.
                if (inside) {
                    for (int i = 1; i < way.Count; i++) {
                        path.Add(way[i]);
                        if (InBlock(way[i])) break;
                    }
                    path.Add(_blockFloor + new Vector3(r.x, 0f, r.y) * 0.6f);
                }
                else {
                    for (int i = 1; i < way.Count; i++) path.Add(way[i]);
                    path.Add(InYard(r.x, r.y - 3f));
                }
                _hands.Send(o, path, RiotPace);
                // One member per call; the next comes 2.2 s later.
                _riotLeft--;
                _riotAt = _t + 2.2f;
                _riotSince = _t;
                SwingJobs.Note("the riot squad: one out of " + (fromBlock ? "the block" : "the dock") + ", " + _riotLeft + " to come");
                return;
            }
            // A call that sends no one tries again in 1 s and gives up on the rest after
            // RiotGiveUp seconds without sending.
            _riotAt = _t + 1f;
            if (_t - _riotSince > RiotGiveUp) {
                SwingJobs.Note("no way in out of his sight, or nobody free: " + _riotLeft + " of the riot squad never came");
                _riotLeft = 0;
            }
        }

        private void StepWater(Vector3 me, float dt) {
            if (_pickupBoat != null) Swell(_pickupBoat);
            if (_pickupBoat == null || _pickupBoat.root == null) return;
            Vector3 boat = _pickupBoat.root.position;
            // Carrying someone allows a height up to PickupAirUp above the sea; otherwise 6 m.
            if (Flat(me - boat) < PickupReach &&
                me.y < SeaLevel + (SwingCarry.Carrying ? PickupAirUp : 6f) && !SwingDriver.Active)
                PlayPickup();
        }

        private static bool IslandBuilt {
            // Logs and reports false if the set throws.
            get { try { return SwingRock.Built; } catch (Exception e) { UnityEngine.Debug.LogException(e); return false; } }
        }

        private bool ReadIsland() {
            // All six marks are needed; the block mark falls back to his cell mark.
            if (!IslandBuilt) return false;
            bool ok = Mark(MDock, out _dock, out _dockF) && Mark(MCell, out _cell, out _cellF) &&
                      Mark(MYard, out _yard, out _yardF) && Mark(MWall, out _wall, out _wallF) &&
                      Mark(MCliff, out _cliff, out _cliffF) && Mark(MPickup, out _pickupAt, out _pickupF);
            Vector3 blockF;
            if (ok && !Mark(MBlock, out _blockFloor, out blockF)) _blockFloor = _cell;
            return ok;
        }

        private static bool Way(string name, List<Vector3> into) {
            // The list is cleared first, and an empty patrol counts as missing.
            into.Clear();
            try { return SwingRock.Patrol(name, into) && into.Count > 0; }
            catch (Exception e) { UnityEngine.Debug.LogException(e); return false; }
        }

        private static Vector3 IslandTop {
            // The island's location 7 m up, or zero if the set throws.
            get { try { return SwingRock.Location + Vector3.up * 7f; } catch (Exception e) { UnityEngine.Debug.LogException(e); return Vector3.zero; } }
        }

        /// <summary>
        /// The street surface height in metres, using the U scale both ways.
        /// </summary>
        private static float GroundAt(Vector3 p) { return SwingCityBoxes.StreetSurfaceHeightAt(p.x * U, p.z * U) / U; }

        private static Vector3 OnGround(Vector3 p, float up) {
            p.y = GroundAt(p) + up;
            return p;
        }

        private static void RiotDoors(bool open) {
            // Closing leaves the yard door as it is; the Now version snaps all four.
            Door(MWall, open);
            Door("processing", open);
            Door("intake", open);
            if (open) Door(MYard, true);
        }

        private static void RiotDoorsNow(bool open) {
            DoorNow(MWall, open);
            DoorNow("processing", open);
            DoorNow("intake", open);
            DoorNow(MYard, open);
        }

        private static bool Mark(string name, out Vector3 at, out Vector3 forward) {
            // A missing mark gives zero and +z; yaw in degrees becomes a flat forward vector.
            at = Vector3.zero; forward = Vector3.forward;
            float yaw;
            try { if (!SwingRock.Mark(name, out at, out yaw)) return false; }
            catch (Exception e) { UnityEngine.Debug.LogException(e); return false; }
            forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            return true;
        }

        /// <summary>
        /// The horizontal right of a flat forward vector: +z gives +x.
        /// </summary>
        private static Vector3 RightOf(Vector3 forward) { return Vector3.Cross(Vector3.up, forward); }

        private static void Door(string name, bool open) {
            try { SwingRock.Door(name, open); } catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }

        private static void DoorNow(string name, bool open) {
            try { SwingRock.Door(name, open, true); } catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }

        private static void Searchlights(bool on) {
            try { SwingRock.Searchlights(on); } catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }

        private void Alarm(bool on) {
            // Calls SwingRock only on a change.
            if (on == _alarmOn) return;
            _alarmOn = on;
            try { SwingRock.Alarm(on); } catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }

        // Only this instance's own claim is ever retracted.
        private void ClaimArrest(bool on) {
            // The claim accepts a surrender only during the arrest, with no retry and a living
            // player, and flags it for StepArrest.
            if (_claim == null) _claim = () => {
                bool can = _phase == Phase.Arrest && !SwingJobs.Retrying && !SwingPlayerDamage.Dead;
                if (can) _claimTaken = true;
                return can;
            };
            // Off withdraws the claim only if it is still this instance's.
            if (on) { SwingSurrender.Claim = _claim; return; }
            if (SwingSurrender.Claim == _claim) SwingSurrender.Claim = null;
        }

        private void Listen(bool on) {
            // Always unsubscribes first, so subscribing twice never doubles the handler.
            SwingSurrender.Arrested -= OnArrested;
            if (on) SwingSurrender.Arrested += OnArrested;
        }

        private void OnArrested(Vector3 where) {
            // Only logs; the van starts from StepArrest once the claim was taken.
            if (_phase != Phase.Arrest || SwingJobs.Retrying) return;
            SwingJobs.Note($"arrested at ({where.x:0.0}, {where.z:0.0}): the van next");
        }

        private static void ReleaseHim() {
            try { if (SwingSurrender.Busy) SwingSurrender.Release(); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }

        private static bool SurrenderBusy {
            get { try { return SwingSurrender.Busy; } catch (Exception e) { UnityEngine.Debug.LogException(e); return false; } }
        }

        private static SwingCharacterSkinData MarshalLook() {
            return Dressed(38, "#8D5A3C", "#1F2A3A");
        }

        private void ArrestBegins() {
            // The villain gets arrested through the surrender claim; the hero has the gates opened
            // to reach the marshal.
            ClaimArrest(!Hero);
            if (Hero && SwingJobConvoyJail.Ready) SwingJobConvoyJail.Gates(true, true);
        }

        private bool MarshalUp {
            // Up while set, not yet reported to, active and standing.
            get { return _marshal != null && !_marshalGo && _marshal.isActiveAndEnabled && !_marshal.Down; }
        }

        private void Marshal(SwingActor a) {
            // Adds the talk option once; it is offered only during the hero's arrest while the
            // marshal is free and the player is on foot with no film or surrender running.
            if (a == null || a.GetComponent<SwingJobGalaTalker>() != null) return;
            SwingJobGalaTalker t = a.gameObject.AddComponent<SwingJobGalaTalker>();
            t.actor = a;
            t.can = () => _phase == Phase.Arrest && Hero && MarshalUp && !a.Carried && !a.Heaved &&
                          !SurrenderBusy && !SwingCutscene.Playing && _motor != null && !_motor.Seated &&
                          !SwingDriver.Active;
            t.verb = () => "REPORT IN";
            t.act = ReportToMarshal;
        }

        private void MarshalBack() {
            // A restage sends the marshal back to his mark by the van stand and lets the player
            // report again.
            _marshalGo = false;
            if (_marshal == null || _marshal.Down) return;
            Stand(_marshal, J(JailAt(MarshalI)), SwingJobConvoyJail.Yaw(JailYaw(MarshalI)));
        }

        private void ReportToMarshal() {
            // Ignored unless the hero's arrest is waiting and the marshal is up.
            if (_phase != Phase.Arrest || !Hero || !MarshalUp || _motor == null) return;
            _marshalGo = true;
            PlayTransfer();
        }

        private void PlayTransfer() {
            Vector3 mAt = _marshal.Feet;
            Vector3 b = _motor.transform.position;
            Vector3 toHim = b - mAt; toHim.y = 0f;
            // The player is set 1.7 m from the marshal on the line between them, or along the
            // jail's facing when they overlap, at his own height.
            toHim = toHim.sqrMagnitude > 0.001f ? toHim.normalized
                                                : Quaternion.Euler(0f, SwingJobConvoyJail.Yaw(0f), 0f) * Vector3.forward;
            Vector3 himAt = mAt + toHim * 1.7f;
            himAt.y = b.y;
            SwingJobCut.Put(_motor, himAt, mAt + Vector3.up * 1.8f);
            _marshal.TurnTo(YawOf(toHim), 0.3f);
            _marshal.LookAt(() => _motor != null ? _motor.transform.position + Vector3.up * 1.8f : _marshal.Head,
                            0f, 60f);
            // The distance SwingJobFrame.Roomier gives is used for both camera angles, mirrored.
            float dist = SwingJobFrame.Roomier(mAt, himAt, 32f, 2.6f, 1f, 1.8f, 30f);
            Vector3 mEyes = mAt + Vector3.up * 1.8f;
            Vector3 hEyes = himAt + Vector3.up * 1.8f;
            Vector3 d = J(SwingJobConvoyJail.VanStand) + Vector3.up * 1.2f;
            Vector3 toVan = d - himAt; toVan.y = 0f;

            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();

            cues.Add(new SwingCutscene.Cue {
                at = 0f, act = () => {
                    if (_marshal != null) _marshal.LookAt(mAt + toHim * 0.45f + Vector3.up * 1.05f, 0.25f, 60f);
                }
            });
            cues.Add(new SwingCutscene.Cue {
                at = 1.1f, act = () => {
                    if (_marshal != null) _marshal.LookAt(() => _motor != null ? _motor.transform.position + Vector3.up * 1.8f : _marshal.Head,
                                                          0.2f, 60f);
                }
            });
            float w;
            SwingJobs.FilmSay(cues, lines, 1.2f, "job_prison_marshal_transfer", MarshalWho,
                "Transfer for Swing District. Face the van. Hands behind your back.", GuardInk, out w);

            // The marshal's shot lasts until 0.4 s after his line.
            float done = 1.2f + w + 0.4f;
            SwingCutscene.Shot let = Held(0f, done,
                SwingJobFrame.Clear(SwingJobFrame.Single(mAt, himAt, 32f, 2.6f, dist, 1.8f),
                                    mEyes, 0.9f, 40f),
                mEyes, 30f, MarshalWho, () => _marshal != null ? _marshal.Head : mEyes);
            PushIn(let, 0.25f);
            shots.Add(let);
            // At the cut he turns to face the van, or away from the marshal when over the van
            // stand.
            cues.Add(new SwingCutscene.Cue {
                at = done, act = () => {
                    if (_motor != null) _motor.FaceYaw(toVan.sqrMagnitude > 0.001f
                        ? YawOf(toVan) : YawOf(toHim));
                }
            });
            // The cuffs sound 0.9 s after the turn.
            cues.Add(new SwingCutscene.Cue {
                at = done + 0.9f, sound = true,
                act = () => SwingSfx.Scene("handcuffs", himAt + Vector3.up, 1f, 3f, 22000f)
            });
            SwingCutscene.Shot its = Held(done, 2.6f,
                SwingJobFrame.Clear(SwingJobFrame.Single(himAt, mAt, 32f, 2.6f, -dist, 1.8f),
                                    hEyes, 0.9f, 40f),
                hEyes, 30f, "THE CUFFS", () => hEyes);
            PushIn(its, 0.2f);
            shots.Add(its);

            Roll("THE TRANSFER", shots, cues, lines, () => mEyes, TransferEnd);
            SwingJobs.Note("reported to the marshal at the transport: a transfer on paper");
        }

        private void TransferEnd() {
            // Stale ends do nothing; otherwise the van film starts.
            if (_phase != Phase.Arrest) return;
            if (_marshal != null) _marshal.LookAway(0f);
            StartVan();
        }

        /// <summary>
        /// Fixed sea height that boats, berths and the water checks measure from.
        /// </summary>
        private static float SeaLevel { get { return -2.0710058f; } }

        /// <summary>
        /// The last cumulative distance, or zero with no route.
        /// </summary>
        private float RouteLength { get { return _along.Count > 0 ? _along[_along.Count - 1] : 0f; } }

        private bool FindPier() {
            // Picks the pier whose centre is flattest-nearest to the dock mark.
            bool got = false;
            float best = float.MaxValue;
            SwingWaterfront.PierDeck d = default(SwingWaterfront.PierDeck);
            foreach (SwingWaterfront.PierDeck p in SwingWaterfront.Piers) {
                float f = Flat(p.centre - _dock);
                if (f < best) { best = f; d = p; got = true; }
            }
            if (!got) return false;

            Vector3 along = d.along; along.y = 0f;
            if (along.sqrMagnitude < 0.0001f) return false;
            along.Normalize();
            Vector3 across = Vector3.Cross(Vector3.up, along);
            // across is turned so it points from the pier towards the dock's side.
            if (Vector3.Dot(_dock - d.centre, across) < 0f) across = -across;
            _pierAcross = across;

            float top = d.centre.y;

            // Landing is 44 % of the length back from the centre; boarding is 30 % forward, 0.7 m
            // in from the dock-side edge.
            _pierLand = d.centre - along * d.length * 0.44f; _pierLand.y = top;
            _pierBoard = d.centre + along * d.length * 0.3f + across * (d.width * 0.5f - 0.7f); _pierBoard.y = top;

            // The city berth is 2.4 m out from that edge, at sea level, lying along the pier.
            _berthCity = d.centre + along * d.length * 0.3f + across * (d.width * 0.5f + 2.4f); _berthCity.y = SeaLevel;
            _berthCityYaw = YawOf(along);

            Vector3 shore = RightOf(_dockF);
            Vector3 at;
            float yaw;
            // The island berth is the set's boat mark, or 3.4 m behind the dock mark.
            if (SwingRock.Mark("boat", out at, out yaw)) _berthIsland = at;
            else _berthIsland = _dock - _dockF * 3.4f;
            _berthIsland.y = SeaLevel;
            Vector3 toIt = _berthIsland - _berthCity; toIt.y = 0f;
            // The island berth lies along the shore to the dock's right, in the sense that points
            // the same way as the city-to-island line.
            _berthIslandYaw = YawOf(Vector3.Dot(toIt, shore) >= 0f ? shore : -shore);
            return true;
        }

        private static bool Open(Vector3 p, float reach) {
            // Open means dry at the point and at four points reach away, with no building
            // footprint within reach, all in city units.
            float x = p.x * U, z = p.z * U, r = reach * U;
            if (!SwingRoads.Dry(x, z) || !SwingRoads.Dry(x + r, z) || !SwingRoads.Dry(x - r, z) ||
                !SwingRoads.Dry(x, z + r) || !SwingRoads.Dry(x, z - r)) return false;
            return !SwingCityBoxes.FootprintAt(x, z, r);
        }

        private static bool OpenRun(Vector3 a, Vector3 b) {
            // Samples about every 4 m, ends included: 10 m gives n = 3 and tests 0, 3.3, 6.7 and
            // 10 m.
            int n = Mathf.CeilToInt(Flat(b - a) / 4f);
            for (int i = 0; i <= n; i++) {
                if (!Open(Vector3.Lerp(a, b, i / (float)Mathf.Max(1, n)), 2.2f)) return false;
            }
            return true;
        }

        // Open ground near the pier's mouth with a straight open run to a street junction.
        private bool DropBy(Vector3 mouth, out Vector3 drop, out Vector3 junction) {
            // Searches rings 4 m apart out to 220 m, with at least 12 points a ring and about 0.8
            // per metre of radius beyond that. For each open point, the four grid points at
            // half-cell offsets around it are tried as junctions, up to MostRuns tries in all.
            drop = junction = Vector3.zero;
            float cx = SwingCityBoxes.CellX / U, cz = SwingCityBoxes.CellZ / U;
            int runs = 0;
            for (float r = 0f; r <= 220f && runs < MostRuns; r += 4f) {
                int n = r < 1f ? 1 : Mathf.Max(12, Mathf.CeilToInt(r * 0.8f));
                for (int i = 0; i < n; i++) {
                    float a = i * Mathf.PI * 2f / n;
                    Vector3 p = new Vector3(mouth.x + Mathf.Cos(a) * r, 0f, mouth.z + Mathf.Sin(a) * r);
                    if (!Open(p, 4f)) continue;
                    // With a cell 100 m wide, x = 130 gives floor(0.8) = 0, so the junctions tried
                    // lie at 50 and 150.
                    float ix = Mathf.Floor(p.x / cx - 0.5f), iz = Mathf.Floor(p.z / cz - 0.5f);
                    for (int block = 0; block < 4; block++) {
                        Vector3 j = new Vector3((ix + (block & 1) + 0.5f) * cx, 0f,
                                                (iz + (block >> 1) + 0.5f) * cz);
                        if (runs >= MostRuns || !Open(j, 4f)) continue;
                        runs++;
                        if (!OpenRun(p, j)) continue;
                        p.y = SwingCityBoxes.StreetSurfaceHeightAt(p.x * U, p.z * U) / U;
                        j.y = SwingCityBoxes.StreetSurfaceHeightAt(j.x * U, j.z * U) / U;
                        drop = p; junction = j;
                        SwingJobs.Note("the drop (" + p.x.ToString("0.0") + ", " + p.z.ToString("0.0") +
                                       "): open ground " + r.ToString("0") + " m from the pier's mouth, a straight open run to the junction (" +
                                       j.x.ToString("0.0") + ", " + j.z.ToString("0.0") + ")");
                        return true;
                    }
                }
            }
            SwingJobs.Note("no drivable drop by the pier's mouth (" + mouth.x.ToString("0.0") +
                           ", " + mouth.z.ToString("0.0") + ")");
            return false;
        }

        private bool BuildRoute() {
            // The route runs from a point inside the gate, past the van stand and out to the
            // street, across to the junction's x, down to the junction, and on to the drop.
            _route.Clear(); _along.Clear();
            if (!SwingJobConvoyJail.Ready || !FindPier()) return false;

            Vector3 drop, junction;
            if (!DropBy(_pierLand, out drop, out junction)) return false;
            _drop = drop;

            Vector3 yard = J(SwingJobConvoyJail.VanStand);
            Vector3 street = J(new Vector3(0f, 0f, SwingJobConvoyJail.StreetZ));

            var pts = new List<Vector3> {
                J(new Vector3(0f, 0f, 12f)), yard, street, new Vector3(junction.x, 0f, street.z), junction, drop
            };
            // A point within 1 m of the next one is dropped, so no leg has zero length.
            for (int i = pts.Count - 1; i > 0; i--) if (Flat(pts[i] - pts[i - 1]) < 1f) pts.RemoveAt(i - 1);

            AddPoint(pts[0]);
            for (int i = 1; i < pts.Count - 1; i++) {
                Vector3 input = pts[i] - pts[i - 1], out_ = pts[i + 1] - pts[i];
                input.y = out_.y = 0f;
                // Each inner corner is rounded by a quadratic curve of seven points, starting and
                // ending at most 9 m, or 45 % of the shorter leg, from the corner: legs of 30 and
                // 10 m give 4.5 m.
                float reach = Mathf.Min(9f, Mathf.Min(input.magnitude, out_.magnitude) * 0.45f);
                Vector3 from = pts[i] - input.normalized * reach, on = pts[i] + out_.normalized * reach;
                for (int k = 0; k <= 6; k++) {
                    float t = k / 6f;
                    AddPoint(Vector3.Lerp(Vector3.Lerp(from, pts[i], t), Vector3.Lerp(pts[i], on, t), t));
                }
            }
            AddPoint(pts[pts.Count - 1]);

            _gateS = NearestS(J(SwingJobConvoyJail.GateMouth));
            _standS = NearestS(yard);
            // The route must run more than 60 m past the gate mouth.
            return RouteLength > _gateS + 60f;
        }

        private float NearestS(Vector3 p) {
            float best = float.MaxValue, on = 0f;
            // Projects the flat point onto every segment and returns the cumulative distance at
            // the nearest foot.
            for (int i = 1; i < _route.Count; i++) {
                Vector3 u = _route[i - 1]; Vector3 v = _route[i];
                u.y = v.y = 0f;
                Vector3 uv = v - u;
                Vector3 pq = new Vector3(p.x, 0f, p.z);
                float t = Mathf.Clamp01(Vector3.Dot(pq - u, uv) / Mathf.Max(0.0001f, uv.sqrMagnitude));
                float d = (pq - u - uv * t).sqrMagnitude;
                if (d < best) { best = d; on = Mathf.Lerp(_along[i - 1], _along[i], t); }
            }
            return on;
        }

        private Vector3 OnRoute(float s) {
            // Distance along the route to position: at or before 0 gives the first point, beyond
            // the end the last.
            if (_route.Count == 0) return Vector3.zero;
            for (int i = 1; i < _route.Count; i++) {
                if (_along[i] >= s) return Vector3.Lerp(_route[i - 1], _route[i],
                    Mathf.InverseLerp(_along[i - 1], _along[i], s));
            }
            return _route[_route.Count - 1];
        }

        private Vector3 Way(float s) {
            // The flat heading over 3 m centred on s, clamped to the route, or +z when that span
            // is flat.
            Vector3 d = OnRoute(Mathf.Min(RouteLength, s + 1.5f)) - OnRoute(Mathf.Max(0f, s - 1.5f));
            d.y = 0f;
            return d.sqrMagnitude > 0.0001f ? d.normalized : Vector3.forward;
        }

        private float LaneAt(float s) {
            // Sideways offset 0 until 6 m past the gate, full 3.5 m from 20 m past it, and falling
            // to 0 over the last 24 m: 13 m past the gate gives 0.5 × 3.5 = 1.75 m.
            return Lane * Mathf.Clamp01((s - _gateS - 6f) / 14f) * Mathf.Clamp01((RouteLength - s - 6f) / 18f);
        }

        // The street's height, or near the jail whatever flat floor lies just under the van.
        private float Ground(Vector3 p, float nearY) {
            // Rays are cast from 2.2 m above the higher of the last height and the street, 7 m
            // down; the highest flat hit (normal.y at least 0.8) below that start plus 0.7 m wins,
            // skipping moving bodies, vans and the player.
            float street = SwingCityBoxes.StreetSurfaceHeightAt(p.x * U, p.z * U) / U;
            if (!SwingJobConvoyJail.Ready || Flat(p - SwingJobConvoyJail.Middle) > JailReach) return street;
            float top = Mathf.Max(nearY, street);
            int n = Physics.RaycastNonAlloc(new Vector3(p.x, top + 2.2f, p.z), Vector3.down, _under, 7f, -5,
                QueryTriggerInteraction.Ignore);
            float best = street;
            for (int i = 0; i < n; i++) {
                RaycastHit h = _under[i];
                if (h.rigidbody != null || h.normal.y < 0.8f || OnACar(h.transform)) continue;
                if (_motor != null && h.transform.IsChildOf(_motor.transform)) continue;
                if (h.point.y > best && h.point.y < top + 0.7f) best = h.point.y;
            }
            return best;
        }

        private bool SpawnVan() {
            // A failed create is logged, and the caller carries on without a van.
            SwingVan v = null;
            try { v = SwingVan.Create(transform, SwingVan.Kind.Police, VanId, new List<SwingOpponent>(0), null, SwingVan.Model.Transport); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); }
            if (v == null || v.root == null) return false;

            v.root.name = "The prison transport~nomerge";
            // The van is marked as spawned, taken and not driven, with state "dead".
            v.state = "dead"; v.initialized = true; v.taken = true; v.driven = false;

            // A box collider the size of the van body is added to its root.
            var trig = v.root.gameObject.AddComponent<BoxCollider>();
            trig.center = new Vector3(0f, 1.5236686f, -0.3402367f);
            trig.size = new Vector3(2.1893492f, 3.0473373f, 6.1242604f);
            v.SetVisible(true);
            v.Bodywork(null);
            SwingVanController.RegisterOwned(v, false, false);
            SwingFidelityCar.VanLights(v, true);
            // Kept for replay and given a looping 3D engine sound that fades linearly from 8 m to
            // 120 m.
            SwingReplay.Keep(v.root);

            var r = new Ride { car = v };
            r.engine = new GameObject("The transport's engine").AddComponent<AudioSource>();
            r.engine.transform.SetParent(transform, false);
            r.engine.clip = Resources.Load<AudioClip>("SFX/car_eng_mid_on_1");
            r.engine.loop = true;
            r.engine.spatialBlend = 1f;
            r.engine.rolloffMode = AudioRolloffMode.Linear;
            r.engine.minDistance = 8f;
            r.engine.maxDistance = 120f;
            r.engine.volume = 0.6f;
            r.engine.dopplerLevel = 0.2f;
            _van = r;

            // Placed at the van stand on the centre line, on the ground there.
            r.s = _standS;
            r.side = 0f;
            r.y = Ground(OnRoute(r.s), OnRoute(r.s).y);
            r.yaw = YawOf(Way(r.s));
            Place(r, 0f);
            SwingReplay.Touch(v.root);
            return true;
        }

        private void Place(Ride r, float dt) {
            SwingVan v = r.car;
            // A van that has been taken from the scene is not moved.
            if (v == null || v.root == null || v.TakenFromScene) return;
            // The spot on the route shifted sideways by the lane offset, on the ground below.
            Vector3 on = OnRoute(r.s) + Vector3.Cross(Vector3.up, Way(r.s)) * r.side;
            on.y = Ground(on, r.y);
            r.y = on.y;

            // A jump of more than max(2 m, 40 m/s × dt) is written with zero time, so the van is
            // not shown travelling the gap: at dt 0.02 the limit is 2 m.
            bool blink = dt > 0f && Mathf.Abs(r.s - r.placedS) > Mathf.Max(2f, 40f * dt);
            r.placedS = r.s;

            float yaw = r.yaw * Mathf.Deg2Rad;
            v.pos = on * U;
            v.yaw = yaw;
            v.speed = r.speed * U;
            // SwingVan's lane fields use whichever axis the heading runs closer to, its sign, and
            // the cross-axis position in city units.
            v.alongZ = Mathf.Abs(Mathf.Cos(yaw)) >= Mathf.Abs(Mathf.Sin(yaw));
            v.dir = (v.alongZ ? Mathf.Cos(yaw) : Mathf.Sin(yaw)) >= 0f ? 1f : -1f;
            v.lane = (v.alongZ ? on.x : on.z) * U;
            v.WriteTransform(blink ? 0f : dt, Time.time);

            // The root is set after WriteTransform, so the van ends up exactly on the computed
            // spot.
            v.root.position = on;
            v.pos = on * U;

            if (r.engine != null) {
                r.engine.transform.position = on;
                // The engine pitch goes from 0.6 at rest to 1.3 at RiotPace, multiplied by the
                // time scale with a floor of 0.05.
                r.engine.pitch = Mathf.Lerp(0.6f, 1.3f, r.speed / RiotPace) * Mathf.Max(0.05f, Time.timeScale);
            }
            Seat(r);
        }

        private void Seat(Ride r) {
            SwingVan v = r.car;
            if (v == null || v.root == null) return;
            // The driver's seat is made once per ride.
            if (r.driver == null) r.driver = Driver(v);
            SwingCabCrew.Seat s = r.driver;
            SwingCabCrew.Tick(s);
            // If the driver was killed while a film plays, the seat is cleared and the van mended,
            // so the film keeps a driver.
            if (s.dead && SwingCutscene.Playing) { SwingCabCrew.Clear(s); v.noDriver = false; v.Mend(); }
            // A seat with no person and no death gets one made on the van's layer.
            if (s.civ == null && !s.dead)
                SwingCabCrew.MakeNow(s, v.root.gameObject.layer);
        }

        private static SwingCabCrew.Seat Driver(SwingVan v) {
            // The cab seat sits under CabInside when the van has one.
            Transform inside = v.root.Find("CabInside");
            SwingCabCrew.Seat seat = SwingVanController.CabSeat(
                inside != null ? inside : (Transform)v.root, Vector3.zero, true);

            int c = SwingHeliCrew.Skins[2];
            // The packed skin value is split into its three bytes to make the colour.
            Color skin = new Color(((c >> 16) & 0xFF) / 255f, ((c >> 8) & 0xFF) / 255f, (c & 0xFF) / 255f);
            seat.who = "the prison transport's driver";
            seat.side = SwingBystanders.Side.Officer;
            seat.outfit = new SwingBystanders.Outfit {
                head = c, chest = 0x22324A, arms = 0x22324A, hands = c,
                pelvis = 0x1A2638, legs = 0x1A2638, feet = 0x121214, hair = 0x2D1A10 };
            seat.dress = m => m.WearPainted(1004, skin, SwingNpcWardrobe.Gear.None);
            // The driver moves with the van: its loose velocity, or its heading times its speed,
            // both back in metres.
            seat.moving = () => v.loose ? v.lv / U :
                new Vector3(Mathf.Sin(v.yaw), 0f, Mathf.Cos(v.yaw)) * (v.speed / U);
            // A shot driver leaves the van without one and is noted.
            seat.died = (_, __, ___) => {
                v.noDriver = true;
                SwingJobs.Note("the transport's driver shot dead at the wheel");
            };
            seat.bled = (at, dir) => {
                if (v.root != null) SwingCarGore.StainInterior(v.root, at + dir * 0.12f, dir,
                    UnityEngine.Random.Range(0.32f, 0.5f), 1f, 2.2f);
            };
            return seat;
        }

        private void Engine(Ride r, bool on) {
            // Starts or stops the loop only on a change, and never plays a missing clip.
            if (r.engine == null) return;
            if (on && !r.engine.isPlaying && r.engine.clip != null) r.engine.Play();
            else if (!on && r.engine.isPlaying) r.engine.Stop();
        }

        private Prop CopyBoat(string key, string name, float draft, float deck) {
            // A failed copy is logged and noted, and the caller receives null.
            Transform t = null;
            try { t = SwingBoats.NetCopy(key, transform); } catch (Exception e) { UnityEngine.Debug.LogException(e); }
            if (t == null) { SwingJobs.Note("no boat of design " + key + " to copy"); return null; }
            t.name = name;
            return new Prop { root = t, draft = draft, deck = deck };
        }

        private Prop MakePickup() {
            // The villain's side tries the sub first and falls back to a boat.
            if (!Hero) {
                Transform t = null;
                try { t = SwingSub.NetCopy(transform); } catch (Exception e) { UnityEngine.Debug.LogException(e); }
                if (t != null) {
                    _pickupIsSub = true;
                    t.name = "The Shark Man's sub, for the prison job";
                    return new Prop { root = t, draft = 0.72f, deck = 1.17f };
                }
            }
            _pickupIsSub = false;
            return CopyBoat(Hero ? ColonelBoat : SharkBoat,
                            Hero ? "The Colonel's boat" : "The Shark Man's boat",
                            0f, 0.95f);
        }

        private Prop MakePrisonBoat() { return CopyBoat(PrisonBoat, "The prison's boat", 0f, 1.27f); }

        private static void Lie(Prop p, Vector3 at, float yaw) {
            // Stores the resting spot and heading, then bobs the boat there at once.
            if (p == null || p.root == null) return;
            p.at = at; p.yaw = yaw;
            Swell(p);
        }

        private static void Swell(Prop p) {
            if (p == null || p.root == null) return;
            Vector3 pos = p.at;
            // The boat sits at sea level plus the ocean's height at its spot, sunk by its draft,
            // and is activated if hidden.
            pos.y = SeaLevel + SwingOcean.HeightAt(pos.x, pos.z) - p.draft;
            p.root.SetPositionAndRotation(pos, Quaternion.Euler(0f, p.yaw, 0f));
            if (!p.root.gameObject.activeSelf) p.root.gameObject.SetActive(true);
        }

        private static Vector3 OnDeck(Prop p, float x, float z) {
            // A point on deck in the boat's own frame, at its deck height.
            if (p == null || p.root == null) return Vector3.zero;
            return p.root.position + Quaternion.Euler(0f, p.yaw, 0f) * new Vector3(x, p.deck, z);
        }

        private void StageArrest() {
            // Each phase that can be restarted registers its spot and the method that rebuilds it
            // with SwingJobs.Stage.
            SwingJobs.Stage(Hero ? "THE TRANSPORT" : "GET ARRESTED", J(SwingJobConvoyJail.Ring),
                            SwingJobConvoyJail.Yaw(0f), RestageArrest);
        }

        private void StageLocked() {
            SwingJobs.Stage("BOOKED IN", CellFeet, YawOf(_cellF), RestageLocked);
        }

        private void StageBreak() {
            SwingJobs.Stage("THE BREAK", CellFeet, YawOf(_cellF), RestageBreak);
        }

        private void StageWater() {
            SwingJobs.Stage("THE WATER", CliffFeet, YawOf(_cliffF), RestageWater);
        }

        private Vector3 CellFeet {
            get { return _cell; }
        }

        private Vector3 CliffFeet {
            // Standing 0.8 m back from the cliff edge mark.
            get { return _cliff - _cliffF * 0.8f; }
        }

        private void RestageArrest() {
            // Back to the arrest, in his own clothes, with the marshal at his mark.
            _claimTaken = false;
            Go(Phase.Arrest);
            ArrestBegins();
            Suit(false);
            MarshalBack();
            SwingJobs.Note("made again: get arrested");
        }

        private void RestageLocked() {
            // A missing island retires the run.
            if (!ReadIsland()) { SwingJobs.Note("the island is gone: no step to make again"); Retire(); return; }
            WipeIsland();
            // The cast is rebuilt in its calm state and every door snapped shut before he is
            // locked in again.
            SetIsland(false);
            DoorNow(MCell, false);
            DoorNow("cells", false);
            RiotDoorsNow(false);
            Alarm(false);
            Searchlights(true);
            Suit(true);
            EnterLocked();
            SwingJobs.Note("made again: booked in");
        }

        private void RestageBreak() {
            if (!ReadIsland()) { SwingJobs.Note("the island is gone: no step to make again"); Retire(); return; }
            WipeIsland();
            // The cast is rebuilt in its riot state with the cells open.
            SetIsland(true);
            DoorNow(MCell, true);
            DoorNow("cells", true);
            Suit(true);
            ReadPanel();
            LendElectric();
            // Set directly, since StartBreak only starts from the locked phase.
            _phase = Phase.Locked;
            StartBreak("made again", false);
            SwingJobs.Note("made again: the break");
        }

        private void RestageWater() {
            if (!ReadIsland()) { SwingJobs.Note("the island is gone: no step to make again"); Retire(); return; }
            WipeIsland();
            // The hired guards are sent back at once, and the pickup waits at its mark.
            _hands.Now();
            Alarm(true);
            Searchlights(true);
            Suit(true);
            if (_pickupBoat == null || _pickupBoat.root == null) _pickupBoat = MakePickup();
            Lie(_pickupBoat, PickupLies, YawOf(_pickupF));
            Go(Phase.Water);
            StartMusic("job_convoy_roll");
            SwingJobs.Note("made again: the water");
        }

        private void WipeIsland() {
            // Destroys the island's cast at once, resets _hands and every try counter, so
            // SetIsland builds the whole cast again.
            foreach (SwingActor a in IslandCast()) if (a != null) {
                a.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(a.gameObject);
            }
            _man = _killer = null;
            _inmates.Clear();
            _wallMen.Clear();
            _islandMade = 0;
            _hands.Again();
            ResetInside();
        }

        private void ResetTry() {
            // Drops the pending van spawn and any van reference without destroying it, and resets
            // the arrest flags and the try state.
            _spawnAt = 0;
            _van = new Ride();
            _claimTaken = false;
            _marshalGo = false;
            ResetInside();
        }

        // Builds the jail's cast ahead of time, one body per call, while the player is near the ring.
        private void Prepare() {
            // Each call does at most one piece of work, PrepareGap seconds apart: it hides the
            // body built last time, warms the hands every quarter second, loads one clip, or
            // builds one jail body. Nothing happens during films, title cards or the home screen.
            if (Time.unscaledTime < _readyAt || !SwingJobConvoyJail.Ready || !_islandOk) return;
            if (SwingCutscene.Playing || SwingTitleCard.Up || SwingHomeScreen.Active) return;
            _readyAt = Time.unscaledTime + PrepareGap;

            // The body built on the previous call is deactivated now.
            if (_settle >= 0) {
                if (_ready[_settle] != null) _ready[_settle].gameObject.SetActive(false);
                _settle = -1;
            }

            // Only near the ring, and only while the job is still to do.
            if (Flat(_motor.transform.position - J(SwingJobConvoyJail.Ring)) > NearRing) return;
            if (!SwingJobs.Todo("swing.job.prison")) return;
            if (Time.unscaledTime >= _aheadAt) {
                _aheadAt = Time.unscaledTime + 0.25f;
                _hands.Ahead(GuardLooks);
            }
            // Each clip's data is loaded and the clip kept in _clips.
            if (_clip < _preload.Length) {
                AudioClip c = Resources.Load<AudioClip>(_preload[_clip++]);
                if (c != null) { c.LoadAudioData(); _clips.Add(c); }
                return;
            }

            SwingSides.Side now = SwingJobs.SideNow;
            // A side change rebuilds only the escorts; the marshal and inmates look the same for
            // both sides.
            if (now != _readyFor) {
                for (int k = 0; k <= 1; k++) {
                    if (_ready[k] != null) UnityEngine.Object.Destroy(_ready[k].gameObject);
                    _ready[k] = null;
                }
                _readyFor = now;
            }
            for (int i = 0; i < _ready.Length; i++) {
                if (_ready[i] != null) continue;
                SwingActor a = MakeJailMan(i, now != SwingSides.Side.Shark);
                a.Show(false);
                a.ghost = true;
                _ready[i] = a;
                _settle = i;
                return;
            }
        }

        private static Vector3 JailAt(int i) {
            // Escort spots by the inner door, the marshal by the van stand, and inmates at the
            // jail's cell marks, all in the jail's frame.
            if (i == 0) return SwingJobConvoyJail.DoorIn + new Vector3(-0.9f, 0f, -1f);
            if (i == 1) return SwingJobConvoyJail.DoorIn + new Vector3(0.9f, 0f, -1.5f);
            if (i == MarshalI) return SwingJobConvoyJail.VanStand + new Vector3(2f, 0f, 3.8f);
            return SwingJobConvoyJail.CellMarks[i - 2];
        }

        private static float JailYaw(int i) {
            // Cops face along the jail; inmates face across it, towards the middle from whichever
            // side of x they are on.
            return i == 0 || i == 1 || i == MarshalI ? 0f : JailAt(i).x >= 0f ? -90f : 90f;
        }

        private SwingActor MakeJailMan(int i, bool hero) {
            // The second escort takes the first as its twin, and inmates after the first take the
            // first inmate.
            bool cop = i == 0 || i == 1 || i == MarshalI;
            string name = i == MarshalI ? "The marshal" : i == 1 ? "The escort, behind" : i == 0 ? "The escort" : "An inmate";
            SwingActor twin = cop ? (i == 1 ? _ready[0] : null) : (i > 2 ? _ready[2] : null);
            SwingCharacterSkinData look = i == MarshalI ? MarshalLook() : cop ? GuardLook(hero) : InmateLook(0);
            SwingActor a = Man(name, look, J(JailAt(i)), SwingJobConvoyJail.Yaw(JailYaw(i)), twin);
            if (cop) { a.gear = true; a.stepSound = "boot_step"; }
            if (cop) a.onDown = x => SwingJobs.Fell(x, SwingMorality.Who.Cop);
            else a.onDown = x => SwingJobs.Fell(x, "inmate killed", "inmate hurt");
            return a;
        }

        private void CastJail() {
            // Anything not made ahead is made now; then every slot is emptied, so Prepare builds
            // afresh for the next run.
            _settle = -1;
            if (_readyFor != _side0) {
                for (int k = 0; k <= 1; k++) {
                    if (_ready[k] != null) UnityEngine.Object.Destroy(_ready[k].gameObject);
                    _ready[k] = null;
                }
                _readyFor = _side0;
            }
            int made = 0;
            for (int i = 0; i < _ready.Length; i++) {
                if (_ready[i] != null) continue;
                _ready[i] = MakeJailMan(i, Hero);
                made++;
            }
            for (int i = 0; i < _ready.Length; i++) {
                SwingActor a = _ready[i];
                _ready[i] = null;
                a.gameObject.SetActive(true);
                a.ghost = false;
                // Each body is activated, made solid and placed at its spot.
                a.Place(J(JailAt(i)), SwingJobConvoyJail.Yaw(JailYaw(i)));
                a.Show(true);
                // Slots 0 and 1 become the escorts and the rest the jail men Retire hands away;
                // the marshal also gets the talk option.
                if (i == 0) _escortA = a;
                else if (i == 1) _escortB = a;
                else _jailMen.Add(a);
                if (i == MarshalI) { _marshal = a; Marshal(a); }
            }
            if (made > 0) SwingJobs.Note(made + " of the jail's cast weren't made ahead");
        }

        private void AddPoint(Vector3 p) {
            // Points under 5 cm apart are skipped, so _along always rises.
            if (_route.Count > 0) {
                float step = Flat(p - _route[_route.Count - 1]);
                if (step < 0.05f) return;
                _along.Add(_along[_along.Count - 1] + step);
            }
            else _along.Add(0f);
            _route.Add(p);
        }

        /// <summary>
        /// The cliff path the man walks down after the wall.
        /// </summary>
        private readonly List<Vector3> _wayDown = new List<Vector3>(8);

        /// <summary>
        /// Leftovers waiting to be swept once out of sight.
        /// </summary>
        private readonly List<Ride> _goneCars = new List<Ride>(4);
        private readonly List<SwingActor> _goneMen = new List<SwingActor>(16);
        private readonly List<Transform> _goneProps = new List<Transform>(4);
        /// <summary>
        /// Camera planes and sample points reused by every sweep.
        /// </summary>
        private readonly Plane[] _frame = new Plane[6];
        private readonly Vector3[] _points = new Vector3[9];
        /// <summary>
        /// Hires, places and frees the guard bodies for the run.
        /// </summary>
        private readonly SwingJobHands _hands = new SwingJobHands();
        /// <summary>
        /// The floor guards, with each one's idle time kept at the same index.
        /// </summary>
        private readonly List<SwingOpponent> _floor = new List<SwingOpponent>(4);
        private readonly List<float> _roundIdle = new List<float>(4);
        private readonly List<Vector3> _corners = new List<Vector3>(4);
        /// <summary>
        /// Unit ids in _hands for the floor and the riot squad; -1 when none.
        /// </summary>
        private int _uFloor = -1;
        private int _uRiot = -1;
        /// <summary>
        /// The riot squad's ways in from the block and the dock; the block's way is also the man's
        /// and the killer's way out.
        /// </summary>
        private readonly List<Vector3> _riotBlock = new List<Vector3>(8);
        private readonly List<Vector3> _riotDock = new List<Vector3>(24);
        private readonly List<SwingActor> _inmates = new List<SwingActor>(6);
        private readonly List<SwingActor> _wallMen = new List<SwingActor>(2);
        private readonly List<SwingActor> _jailMen = new List<SwingActor>(4);
        /// <summary>
        /// Far enough back that the first round always counts.
        /// </summary>
        private float _manHitAt = -99f;
        private int _hisN = -1;

        /// <summary>
        /// The facing of the panel and of each island mark; +z until read.
        /// </summary>
        private Vector3 _panelF = Vector3.forward;

        private Vector3 _dockF = Vector3.forward, _cellF = Vector3.forward, _yardF = Vector3.forward;
        private Vector3 _wallF = Vector3.forward, _cliffF = Vector3.forward, _pickupF = Vector3.forward;

        /// <summary>
        /// The current van; an empty Ride when none.
        /// </summary>
        private Ride _van = new Ride();

        /// <summary>
        /// The route's points and the cumulative flat distance to each, always the same length.
        /// </summary>
        private readonly List<Vector3> _route = new List<Vector3>(128);
        private readonly List<float> _along = new List<float>(128);

        /// <summary>
        /// Jail bodies built ahead: escorts, inmates and the marshal.
        /// </summary>
        private readonly SwingActor[] _ready = new SwingActor[7];
        /// <summary>
        /// Keeps preloaded clips referenced while they are loaded.
        /// </summary>
        private readonly List<AudioClip> _clips = new List<AudioClip>(40);
        private int _settle = -1;

        private static readonly Color GuardInk = new Color(0.84f, 0.84f, 0.8f);
        private static readonly Color ManInk = new Color(0.95f, 0.72f, 0.48f);
        private static readonly Color PaInk = new Color(0.7f, 0.78f, 0.8f);

        /// <summary>
        /// Shared hit buffer; RaycastNonAlloc keeps at most 24 hits per ray.
        /// </summary>
        private static readonly RaycastHit[] _between = new RaycastHit[24];

        // Names of things a view is taken to pass through.
        private static readonly string[] _thin = {
            "glass", "pane", "skylight", "gate", "cell front", "cell bar", "rail", "post",
            "fence", "barrier", "wire", "pole", "lamp", "cable", "mesh", "net" };

        /// <summary>
        /// Looks _hands warms ahead of time.
        /// </summary>
        private static readonly SwingArmyBodies.Look[] GuardLooks = { SwingArmyBodies.Look.Guard, SwingArmyBodies.Look.Swat };

        private static readonly string[] InmateSkins = {
            "#B97854", "#E0B48C", "#6B4226", "#C98E66", "#8D5A3C", "#F1C9A5" };
        /// <summary>
        /// Each inmate's tier, side and cell offset from his own cell.
        /// </summary>
        private static readonly (int tier, bool north, int n)[] InmateCells = {
            (1, true, -1), (1, true, 1), (1, false, 0), (0, false, 2), (0, true, -2) };

        /// <summary>
        /// Floor hits under the van; at most 12 per ray.
        /// </summary>
        private static readonly RaycastHit[] _under = new RaycastHit[12];

        /// <summary>
        /// Clips Prepare loads one per call before it builds any bodies.
        /// </summary>
        private static readonly string[] _preload = {
            "VO/job_prison_colonel_who", "VO/job_prison_colonel_how", "VO/job_prison_colonel_then", "VO/job_prison_colonel_done",
            "VO/job_prison_shark_who", "VO/job_prison_shark_how", "VO/job_prison_shark_then", "VO/job_prison_shark_done",
            "VO/job_prison_guard_transport", "VO/job_prison_guard_water", "VO/job_prison_guard_home",
            "VO/job_prison_pa_intake", "VO/job_prison_pa_lights", "VO/job_prison_pa_level",
            "VO/job_prison_colonel_transfer", "VO/job_prison_colonel_payroll", "VO/job_prison_marshal_transfer",
            "VO/job_prison_man_hello_colonel", "VO/job_prison_man_watched", "VO/job_prison_man_blade",
            "VO/job_prison_man_hello_shark", "VO/job_prison_man_fast", "VO/job_prison_man_now",
            "VO/job_prison_man_hand", "VO/job_prison_man_over", "VO/job_prison_man_rocks_colonel",
            "VO/job_prison_man_rocks_shark", "VO/job_prison_man_hit",
            "Music/job_convoy_roll", "Music/job_convoy_fight", "SFX/car_eng_mid_on_1" };

        /// <summary>
        /// The van's state along the route: distance, speed, sideways offset, yaw, last ground
        /// height and last placed distance, which Place uses to spot jumps.
        /// </summary>
        private sealed class Ride {
            public SwingVan car;
            public SwingCabCrew.Seat driver;
            public AudioSource engine;
            public float s;
            public float speed;
            public float side;
            public float yaw;
            public float y;
            public float placedS;
        }

        /// <summary>
        /// A copied boat: its resting spot without the bob, heading, how deep it sits and its deck
        /// height.
        /// </summary>
        private sealed class Prop {
            public Transform root;
            public Vector3 at;
            public float yaw;
            public float draft;
            public float deck;
        }

        /// <summary>
        /// The phases in the order a run plays them, with Passed and Failed as its ends.
        /// </summary>
        private enum Phase { Off, Brief, Arrest, Van, Boat, Booked, Locked, Break, Wall, Water, Pickup, Passed, Failed }
    }
}
