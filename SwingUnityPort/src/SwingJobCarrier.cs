/*
 * Runs the carrier-and-sub mission from both sides of one map, as a single persistent component
 * that registers a job with SwingJobs and reacts through the begin, abort and blocked delegates it
 * hands over. Begin builds a set holding the transport, and either a quarry sub for the hero to
 * hunt from a jet or a hunter jet that stalks the villain's sub. Update then moves a Step state
 * machine on each frame: Intro, Boarding for the villain, Hunt, the Outro film, then the cages for
 * the villain or her deck and crew for the hero, and finally After, where the set waits to be torn
 * down out of sight. Missile events from SwingAircraft and SwingSub arrive through Listen, which
 * has to be switched off again on every exit. Checkpoint callbacks restore spent state through
 * SetAgain or ResetCrew, and the static _it feeds OwnsY and FloorUnder.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>The carrier and the sub. Two points of view, one map. The hero flies off one of the
    /// carrier's catapults, finds the submarine and stops her with missiles before she fires on the
    /// transport, then takes her crew. The villain takes the sub, marks the transport and stops her
    /// from under the water, then opens the cats' cages before she goes down.</summary>
    [DefaultExecutionOrder(245)]
    public sealed class SwingJobCarrier : MonoBehaviour
    {
        /// <summary>
        /// The job's phases in the order they are normally reached. The running delegate treats Off
        /// and After as idle, but they differ: Off means no set exists, while After means the job
        /// is over and the set still stands until StepAfter finds it out of sight.
        /// </summary>
        private enum Step
        {
            Off,
            Intro,
            Boarding,
            Hunt,
            Fired,
            Outro,
            Cages,
            ToDeck,
            Crew,
            Ask,
            Kill,
            After
        }

        /// <summary>
        /// Ending codes handed to SwingJobs.Done. Finish uses EndHeld for the hero and EndStopped
        /// for the villain unless it is given a code; CrewOver passes EndHeldKilled when one or
        /// more of her crew died.
        /// </summary>
        public const int EndHeld = 1;
        public const int EndStopped = 2;
        public const int EndHeldKilled = 3;
        private const string Name = "CARRIER AND SUB";
        private const string HudKey = "job.carrier";

        /// <summary>
        /// The one live instance. Fresh clears it at subsystem registration so a new play session
        /// starts without a leftover reference, Boot creates it, and Awake overwrites it.
        /// </summary>
        private static SwingJobCarrier _it;
        /// <summary>The job took Y this frame, so the boats' menu stands back.</summary>
        public static bool OwnsY => _it != null && _it._ownsY;

        /// <summary>
        /// Step start time in scaled time; the step timeouts (Intro 1 s, Boarding 5 s, Fired 25 s,
        /// After AfterFor) measure from it.
        /// </summary>
        private Step _step = Step.Off;
        private bool _hero;
        private float _stepAt;
        /// <summary>
        /// Unscaled-time throttles: _findAt paces the player-motor search to every 2 s, _ringAt the
        /// ring placement to once a second.
        /// </summary>
        private float _findAt;
        private float _ringAt;
        private readonly SwingJobWarm _warm = new SwingJobWarm();

        // The hero's clock: the sub fires when it has run out.
        private const float FiresIn = 240f;
        /// <summary>
        /// The "low over her" contact test in HeroHunt: less than 420 m across the water and less
        /// than 300 m above her surface. A jet 400 m across at 250 m up finds her; one 430 m across
        /// at the same height does not.
        /// </summary>
        private const float FindAcross = 420f;
        private const float FindUnder = 300f;
        /// <summary>The periscope is seen within this range and this cone of the jet's nose.</summary>
        private const float SeeScope = 1100f;
        /// <summary>
        /// Degrees between the jet's forward vector and the line to the sub; with SeeScope, a
        /// raised periscope 1000 m off at 15 degrees is seen, and at 25 degrees it is not.
        /// </summary>
        private const float SeeCone = 22f;
        /// <summary>
        /// Hits needed to stop either target: the quarry sub for the hero, the transport for the
        /// villain. Hull is how many charges the villain's sub takes, so with 3 the third Hurt call
        /// sends him to the checkpoint.
        /// </summary>
        private const int ToStop = 2;
        private const int Hull = 3;
        private const float WarnAt = 60f;
        private const float ReadyFrom = 90f;
        private const float DropFrom = 500f;
        private const float WarmFrom = 250f;
        /// <summary>
        /// Per-attempt state, all freshened by SetAgain.
        /// </summary>
        private float _firesIn;
        private float _hull;
        private bool _warned;
        private bool _againSaid;
        private bool _boardAsked;
        private bool _timeWarned;
        /// <summary>
        /// Hero on-foot bookkeeping for JetLost: _flying means he was airborne in a jet last frame,
        /// _down that he came out of a jet near where it was (the jet is lost), _away that he is
        /// off the carrier without having just left a jet.
        /// </summary>
        private bool _flying;
        private bool _down;
        private bool _away;
        /// <summary>
        /// Last position of his jet while he flew it; JetLost compares where he stands against it
        /// on the frame he leaves the jet.
        /// </summary>
        private Vector3 _jetAt;
        private float _readyAt;
        private float _stockAt;
        /// <summary>
        /// A transport built ahead of time by StepReady, far under the sea; Begin takes it over
        /// instead of making one in the same frame.
        /// </summary>
        private SwingJobCarrierShip _readyShip;
        /// <summary>
        /// Marks in the quarry's local space that the crewmen move between: 1.75 m below the hatch
        /// where they wait hidden, 1 m below it where the second man stands, and up on the sail
        /// where the first man climbs.
        /// </summary>
        private static readonly Vector3 BelowMark = SwingJobCarrierQuarry.HatchLocal + new Vector3(0f, -1.75f, 0f);
        private static readonly Vector3 HatchMark = SwingJobCarrierQuarry.HatchLocal + new Vector3(0f, -1f, 0f);
        private static readonly Vector3 SailMark = new Vector3(0f, 2.55f, 1.75f);
        /// <summary>
        /// Where the hero last saw the periscope; it starts at the search point, and the search
        /// marker and "LOWER" hint are placed from it rather than from the sub's real position.
        /// </summary>
        private Vector3 _lastSeen;
        private bool _everSeen;
        /// <summary>
        /// Mirrors whether the missile events are subscribed, so Listen never adds or removes a
        /// handler twice.
        /// </summary>
        private bool _listening;
        private SwingPlayerMotor _motor;
        private SwingJobs.Job _job;
        private SwingCutscene _film;
        private Transform _set;
        private SwingJobCarrierShip _ship;
        private SwingJobCarrierQuarry _quarry;
        private SwingJobCarrierHunter _hunter;

        private static readonly Color CDim = new Color(0.8f, 0.82f, 0.86f);

        // The cages: she settles while he opens them, and the freed cats swim clear.
        private const float SinkFor = 150f;
        private const float SinkWarn = 45f;
        private const float StartDrop = 8.5f;
        private const float OpenReach = 2.8f;
        private const float WreckOff = 70f;
        private const float CatSwim = 0.9f;
        private const float CatGone = 38f;
        /// <summary>
        /// Seconds left before she goes down; counts only while a cage is still shut.
        /// </summary>
        private float _sinkLeft;
        /// <summary>
        /// The depth she finally rests at, from RestDrop; computed in the villain's outro and
        /// reused by CagesBegin while it is above zero.
        /// </summary>
        private float _rest;
        private bool _sinkWarned;
        private bool _firstSaid;
        private bool _allOpen;
        /// <summary>
        /// True while the sub could not be seated at the helm off her beam; StepCages keeps asking
        /// JobBoard until one succeeds.
        /// </summary>
        private bool _seatAsk;
        /// <summary>
        /// Set only by StepCages on a frame a cage door is in reach, and cleared at the top of
        /// every Update, so OwnsY is true just for frames the job shows its own prompt.
        /// </summary>
        private bool _ownsY;
        /// <summary>
        /// Kept so Gather(false) can tell whether SwingSeaSharks still holds this job's delegate
        /// before clearing it.
        /// </summary>
        private Func<Vector3?> _gather;
        private SwingInput _input;
        private readonly List<Freed> _freed = new List<Freed>(6);

        /// <summary>
        /// One spoken line: the voice clip name, the speaker shown, and the subtitle text, passed
        /// together to SwingJobs.Speak or into a film.
        /// </summary>
        private struct Said
        {
            public string clip;
            public string who;
            public string text;
            public Said(string clip, string who, string text)
            {
                this.clip = clip;
                this.who = who;
                this.text = text;
            }
        }

        private const string Colonel = "THE COLONEL";
        private const string SharkMan = "THE SHARK MAN";
        private const string Radio = "THE CARRIER";
        private const string Crewman = "A CREWMAN";

        /// <summary>
        /// Two lines per side, said in order by PlayIntro; index 0 sets up the cargo, index 1 gives
        /// the order, and the intro's shot timing is cut between them.
        /// </summary>
        private static readonly Said[] BriefHero =
        {
            new Said("job_carrier_brief_colonel", Colonel, "Son, that transport is carrying the zoo's cats. We're relocating them for their safety."),
            new Said("job_carrier_why_colonel", Colonel, "There's a submarine out there waiting to put a missile in her. Take a jet off my catapult. Find it, and stop it before it fires.")
        };
        private static readonly Said[] BriefVillain =
        {
            new Said("job_carrier_brief_shark", SharkMan, "The military is shipping the zoo's cats out past its carrier. For their safety, they say."),
            new Said("job_carrier_why_shark", SharkMan, "Take my submarine. Raise the periscope, mark that transport, and fire from under the water. Stop her. And do not let their jet find you.")
        };
        private static readonly Said Contact_ = new Said("job_carrier_contact", Radio, "Contact. That's your submarine. Lock the water over it and fire.");
        private static readonly Said AgainHero = new Said("job_carrier_again", Radio, "Good hit. It's coming up. Hit it again.");
        private static readonly Said LostHero = new Said("job_carrier_lost_colonel", Colonel, "The transport is hit. Come back to the carrier. We are not finished.");
        private static readonly Said EndHero = new Said("job_carrier_end_colonel", Colonel, "It's dead in the water. The transport goes on through.");
        private static readonly Said Seen = new Said("job_carrier_seen", SharkMan, "They have seen the periscope. Take her deep.");
        private static readonly Said AgainVillain = new Said("job_carrier_again_shark", SharkMan, "That is one. Once more, and she stops.");
        private static readonly Said LostVillain = new Said("job_carrier_lost_shark", SharkMan, "She will take no more. My men will bring you back to the pier.");
        private static readonly Said EndVillain = new Said("job_carrier_end_shark", SharkMan, "She is stopped. My boats will see to the cargo. Nobody is relocated through my sea.");
        private static readonly Said SinkingShark = new Said("job_carrier_sinking_shark", SharkMan, "She's taking on water. She'll go down with the cats in their cages. Get out of my sub and open them.");
        private static readonly Said FirstCage = new Said("job_carrier_cage_shark", SharkMan, "Good. Now the rest.");
        private static readonly Said HurryShark = new Said("job_carrier_hurry_shark", SharkMan, "She's nearly on the bottom. Hurry.");
        private static readonly Said FreedShark = new Said("job_carrier_freed_shark", SharkMan, "That's all of them. My boats will pick them up. Come home.");

        // Her crew: two men, and a question.
        private const float LeftAt = 400f, LeftWarnBy = 120f, LeftFor = 10f, AwayFrom = 900f, GoneFrom = 750f;
        private const float AwayInJet = 3000f;
        /// <summary>
        /// Walking off her crew: during the Crew step he must stay more than 60 m off for over 4 s,
        /// during Kill more than 40 m for over 3 s, before the men are let go.
        /// </summary>
        private const float CrewLeftAt = 60f, CrewLeftFor = 4f, KillLeftAt = 40f, KillLeftFor = 3f;
        /// <summary>
        /// Radius around the quarry inside which FloorUnder answers; also the distance above which
        /// the sub markers add a metre readout.
        /// </summary>
        private const float FloorRoom = 30f;
        private const float AskFrom = 5.5f;
        private const float AfterFor = 20f, OnCarrier = 260f, Jumped = 220f;
        /// <summary>
        /// Scale between the coordinates FloorUnder is called with and world space: x, z and maxY
        /// are divided by it before the raycast, and the height found is multiplied by it on the
        /// way out.
        /// </summary>
        private const float U = 6.76f;
        private SwingActor _crewA, _crewB;
        /// <summary>
        /// Each crewman's place in his loop: Below hidden under the hatch, Rising to the hatch,
        /// Climbing to the sail (first man only), Up standing, Going back below, Gone hidden again.
        /// Below and Gone are both hidden; Place moves only the other four.
        /// </summary>
        private enum Man { Below, Rising, Climbing, Up, Going, Gone }
        private Man _aIs = Man.Below;
        private Man _bIs = Man.Below;
        private float _aT, _bT;
        private float _crewT, _crewLeftT;
        private bool _saidUp, _saidDone;
        private bool _floorOn;
        private int _killed;
        /// <summary>
        /// The nearest horizontal distance to her reached during ToDeck; the leash measures from
        /// it, so coming close then moving away is what counts.
        /// </summary>
        private float _nearest = float.MaxValue;
        /// <summary>
        /// The let-or-kill question; left answer is neutral, right is drawn in the villain colour,
        /// and Answered treats pick 2 as kill.
        /// </summary>
        private readonly SwingChoice _choice = new SwingChoice { LeftColour = SwingChoice.Neutral, RightColour = SwingUI.VillainC };
        private readonly SwingCastDresser _crewDress = new SwingCastDresser("the carrier's sub crew");
        private static readonly Said CrewColonel = new Said("job_carrier_crew_colonel", "THE COLONEL", "Her crew are still aboard. Get down on that deck and take them. The Navy's on its way.");
        private static readonly Said CrewUp = new Said("job_carrier_crew_up", "A CREWMAN", "Don't shoot! We're coming out.");
        private static readonly Said CrewDone = new Said("job_carrier_crew_done", "A CREWMAN", "She's finished. So are we.");
        private static readonly Said CrewAsk = new Said("job_carrier_crew_ask", "A CREWMAN", "So. What happens to us now?");
        private static readonly Said KilledColonel = new Said("job_carrier_killed_colonel", "THE COLONEL", "They had their hands up, son. I told you to take them.");
        private static readonly Said LetColonel = new Said("job_carrier_let_colonel", "THE COLONEL", "Leave them to the Navy. That was good flying.");

        /// <summary>A freed cat: it goes over the side its cage was on and swims clear, and we follow it
        /// only until it is out of the way.</summary>
        private sealed class Freed
        {
            public SwingBigCat cat;
            public int phase;
            public float side;
            public float at;
            public bool roared;
            public bool away;
        }

        /// <summary>
        /// Runs before the first scene loads, so a static left from an earlier session cannot block
        /// Boot.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            _it = null;
        }

        /// <summary>
        /// Makes the component once per session after the first scene loads; DontDestroyOnLoad
        /// keeps it across later scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (_it != null) return;
            var go = new GameObject("~SwingJobCarrier");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingJobCarrier>();
        }

        private void Awake()
        {
            _it = this;
            // OnGUI acts only on Repaint events, so the layout pass is switched off.
            useGUILayout = false;
        }

        private void Start()
        {
            // The job as SwingJobs sees it: begin starts it on a side, running is true between Off
            // and After, abort lets it go, and blocked returns a reason string or null.
            _job = new SwingJobs.Job
            {
                key = "swing.job.carrier",
                name = Name,
                begin = Begin,
                running = () => _step != Step.Off && _step != Step.After,
                abort = Abort,
                blocked = Blocked
            };
            SwingJobs.Register(_job);
            // Clips and crew looks are queued on _warm here and loaded later by _warm.Step, which
            // StepReady calls near the mark or while the job runs; the clip names are
            // "VO/job_carrier_" plus each listed suffix.
            _warm.Sound("Music/job_carrier");
            foreach (string c in new[] { "brief_colonel", "why_colonel", "brief_shark", "why_shark", "contact", "again", "seen",
                "again_shark" }) _warm.Sound("VO/job_carrier_" + c);
            foreach (string c in new[] { "end_shark", "sinking_shark", "cage_shark", "hurry_shark", "freed_shark", "end_colonel",
                "crew_colonel", "crew_up", "crew_done", "crew_ask", "killed_colonel", "let_colonel" }) _warm.Sound("VO/job_carrier_" + c);
            _warm.Look(() => CrewLook(0));
            _warm.Look(() => CrewLook(1));
        }

        private void OnDestroy()
        {
            // Unhooks the missile events and the shark gatherer, which are static hooks that would
            // otherwise outlive this component.
            Listen(false);
            Gather(false);
            _ownsY = false;
        }

        /// <summary>The mark stands where the job does: the catapult deck for the hero, the pier for
        /// the villain.</summary>
        private void PlaceRing()
        {
            // Runs at most once a second and only while no job step is live. The ring stays at
            // zero, meaning no ring, unless the job is still to do and the sea set is laid; the
            // shark side uses the old pier's ring when one exists, else zero.
            if (_job == null || (_step != Step.Off && _step != Step.After) || Time.unscaledTime < _ringAt) return;
            _ringAt = Time.unscaledTime + 1f;
            Vector3 ring = Vector3.zero;
            if (SwingJobs.Todo("swing.job.carrier") && SwingJobCarrierSea.Lay())
            {
                ring = SwingJobs.SideNow == SwingSides.Side.Shark
                    ? (SwingSub.OldPierRing(out Vector3 pierRing) ? pierRing : Vector3.zero)
                    : SwingJobCarrierSea.DeckRing;
            }
            _job.ringAt = ring;
        }

        /// <summary>
        /// The first reason that applies wins: world not ready, in a plane, at a boat's helm, then
        /// for the villain a sub that is busy. Null lets the job start.
        /// </summary>
        private string Blocked()
        {
            if (_motor == null || !SwingJobCarrierSea.Lay() || SwingBoats.Instance == null || !SwingSub.Built)
                return "NOT JUST YET  ·  TRY AGAIN IN A MOMENT";
            if (SwingAircraft.Piloting) return "CLIMB OUT TO TAKE THE MISSION";
            if (SwingBoats.AtHelm) return "LEAVE THE HELM TO TAKE THE MISSION";
            if (SwingJobs.SideNow == SwingSides.Side.Shark && !SwingSub.FreeForJob) return "THE SUB'S IN USE";
            return null;
        }

        private void Begin(SwingSides.Side side)
        {
            // Reuse a transport left in _ship or the prebuilt one. It is unsighted and unparented
            // before PutAway runs, because PutAway destroys the old set and would take the
            // transport with it.
            var away = _ship != null ? _ship : _readyShip;
            if (away != null) { SwingSub.Unsight(away.Aim); away.transform.SetParent(null, true); }
            // A prebuilt transport that was not chosen would otherwise be left lying under the
            // sea.
            if (_readyShip != null && _readyShip != away) Destroy(_readyShip.gameObject);
            _ship = null;
            _readyShip = null;
            PutAway();
            // Every side except the shark's plays as the hero.
            _hero = side != SwingSides.Side.Shark;
            if (_motor == null || !SwingJobCarrierSea.Lay())
            {
                if (away != null) Destroy(away.gameObject);
                SwingCompass.Say("NOT JUST YET  ·  TRY AGAIN IN A MOMENT", CDim, 3f);
                return;
            }
            // A fresh root for everything the job builds; PutAway destroys it as one object.
            _set = new GameObject("Carrier and sub (the set)~nomerge").transform;
            if (away != null) away.transform.SetParent(_set, true);
            // With no transport ready one is made now at the ship's start point and heading; the
            // last argument differs from StepReady's call.
            _ship = away != null ? away : SwingJobCarrierShip.Make(_set, SwingJobCarrierSea.ShipFrom, SwingJobCarrierSea.Yaw, false);
            // SetAgain fails only when the hero's quarry cannot be made; the half-built set is
            // then removed again.
            if (_ship == null || !SetAgain(false))
            {
                PutAway();
                SwingCompass.Say("NOT JUST YET  ·  TRY AGAIN IN A MOMENT", CDim, 3f);
                return;
            }
            // Order matters: listeners go on before anything can fire, Go(Intro) sets the step
            // that IntroOver checks, and HisCheckpoint reads _quarry.Found, still false here, so
            // the hero's first stage is "THE CATAPULT".
            Listen(true);
            MusicOn();
            Go(Step.Intro);
            HisCheckpoint();
            PlayIntro();
            // Only the hero meets her crew, so only his run asks for their looks ahead of time.
            if (_hero) WantCrew();
            SwingJobs.Note("carrier and sub · begun, " + (_hero ? "the hero's: the jet" : "the villain's: the sub") + ", the transport " + (away != null ? "made ahead" : "made in this frame"));
        }

        /// <summary>Freshens everything that can be spent: the hull, the transport, the clock. Called
        /// at the start and again from the checkpoint.</summary>
        private bool SetAgain(bool found)
        {
            // Cats from an earlier attempt are struck before the ship is re-caged. The clock, hull
            // and one-shot line flags go back to their starts, and found restores the hero's
            // contact so a retry from the "STOP THE SUB" stage does not make him search again.
            StrikeFreed();
            _ship.Again(SwingJobCarrierSea.ShipFrom, SwingJobCarrierSea.Yaw);
            _ship.Recage();
            _firesIn = FiresIn;
            _hull = Hull;
            _warned = false;
            _againSaid = false;
            _boardAsked = false;
            _timeWarned = false;
            _flying = _down = _away = false;
            _everSeen = found;
            _lastSeen = SwingJobCarrierSea.SearchFrom;
            // The quarry and hunter are struck and rebuilt rather than reset, so every attempt
            // starts from a new one at the start point.
            if (_hero)
            {
                if (_quarry != null) _quarry.Strike();
                _quarry = SwingJobCarrierQuarry.Make(_set, SwingJobCarrierSea.SubFrom, SwingJobCarrierSea.SubFires);
                if (_quarry == null) return false;
                if (found) { _quarry.Found = true; SwingAircraft.LockMark(_quarry.Mark, true); }
                SwingAircraft.StockCats(true);
            }
            else
            {
                if (_hunter != null) _hunter.Strike();
                _hunter = SwingJobCarrierHunter.Make(_set, SwingJobCarrierSea.ShipFrom);
                // The hunter jet reports its runs and damaging charges back through these two
                // callbacks.
                _hunter.OnRun = JetRuns;
                _hunter.OnHurt = Hurt;
            }
            return true;
        }

        /// <summary>
        /// Records the step and its scaled start time, then writes a note with the distance that
        /// matters for the side: the villain's sub depth and range to the transport, or the hero's
        /// jet range to the sub.
        /// </summary>
        private void Go(Step s, string why = null)
        {
            _step = s;
            _stepAt = Time.time;
            string d = _ship != null && !_hero && SwingSub.Built
                ? string.Format(" · sub {0:0} m down, {1:0} m off the transport", SwingSub.Depth, Vector3.Distance(SwingSub.Position, _ship.transform.position))
                : _quarry != null && SwingAircraft.Flown != null
                    ? string.Format(" · jet {0:0} m off the sub", Vector3.Distance(SwingAircraft.Flown.transform.position, _quarry.Position))
                    : "";
            SwingJobs.Note("carrier and sub · " + s + (why != null ? ": " + why : "") + d);
        }

        /// <summary>Puts the fight he is in on the checkpoint: the catapult for the hero, the pier for
        /// the villain.</summary>
        private void HisCheckpoint()
        {
            // The hero's stage name records whether the sub was found; HeroAgain reads it back by
            // string, so the two names here must match the test there. The villain's stage stands
            // on the old pier's feet, or at zero when there is none.
            if (_hero)
                SwingJobs.Stage(_quarry != null && _quarry.Found ? "STOP THE SUB" : "THE CATAPULT",
                    SwingJobCarrierSea.DeckRing + Vector3.up * 0.05f, SwingJobCarrierSea.Yaw, HeroAgain);
            else
                SwingJobs.Stage("THE SUB", SwingSub.OldPierFeet(out Vector3 onPier) ? onPier : Vector3.zero, null, VillainAgain);
        }

        private void HeroAgain()
        {
            // Recovers the found state from the stage name set by HisCheckpoint.
            bool found = SwingJobs.StageName == "STOP THE SUB";
            if (_ship == null || !SetAgain(found)) { Fail("THE SEA WAS LOST"); return; }
            Listen(true);
            Go(Step.Hunt, "again from the catapult");
        }

        private void VillainAgain()
        {
            if (_ship == null || !SetAgain(false)) { Fail("THE SEA WAS LOST"); return; }
            // The transport is sighted for the sub's periscope again, with its label.
            SwingSub.Sight(_ship.Aim, "THE TRANSPORT", 180f, _ship.transform);
            Listen(true);
            Vector3 at = SubAt(out float yaw);
            // When the sub cannot be seated at once the step falls back to Boarding, which keeps
            // asking and gives up after 5 s.
            if (SwingSub.JobSeat(at, yaw)) Go(Step.Hunt, "again from the helm");
            else Go(Step.Boarding, "again, the sub not free this frame");
        }

        /// <summary>Where the sub is set down for him: 6 m down at her start, nose on the transport's lane.</summary>
        private static Vector3 SubAt(out float yaw)
        {
            // Starts from the sub's start point, drops by DepthFor at that point, and turns the
            // bow toward the lane's start, P(Lane, 0).
            Vector3 at = SwingJobCarrierSea.SubFrom;
            at.y -= SwingJobCarrierSea.DepthFor(at, 6f);
            yaw = SwingJobCarrierSea.YawTo(at, SwingJobCarrierSea.P(SwingJobCarrierSea.Lane, 0f));
            return at;
        }

        private void IntroOver()
        {
            // Reached from the intro film's end callback and from Update after 1 s in Intro once
            // no film runs; the step check makes the second call do nothing.
            if (_step != Step.Intro) return;
            if (_hero) Go(Step.Hunt);
            else
            {
                SwingSub.Sight(_ship.Aim, "THE TRANSPORT", 180f, _ship.transform);
                Go(Step.Boarding);
            }
        }

        private void Finish(int ending = 0)
        {
            // The step goes to After first, so Fail, Again and the missile handlers, which all
            // check the step, ignore anything that lands after the finish.
            Go(Step.After, "done");
            _ownsY = false;
            Gather(false);
            _choice.Close();
            SwingMorality.Choice(_hero, SwingMorality.Weight.Step, _hero ? "stopped the sub before it fired on the transport" : "stopped the military's transport from the sub", null);
            SwingGoals.Xp(400);
            // An ending of 0 takes the side's default code.
            SwingJobs.Done("swing.job.carrier", ending > 0 ? ending : (_hero ? EndHeld : EndStopped), 1.2f, true);
            SwingSfx.Ui("finish");
            // After text depends on what he is in: a hero still in a jet is told how to land or
            // eject, a villain at the helm of a sub that JobHome brings home is told where it
            // lies.
            string after = _hero
                ? (SwingAircraft.Flown != null ? SwingPrompt.Say("THE TRANSPORT IS THROUGH  ·  LAND: GEAR, HOOK, THE CARRIER  ·  OR HOLD {Y} TO EJECT||THE TRANSPORT IS THROUGH  ·  LAND: G THE GEAR, H THE HOOK, THE CARRIER  ·  OR HOLD F TO EJECT") : "THE TRANSPORT IS THROUGH")
                : (SwingSub.AtHelm && SwingSub.JobHome() ? "THE TRANSPORT IS STOPPED  ·  THE SUB IS BY YOU AT THE OLD PIER" : "THE TRANSPORT IS STOPPED");
            SwingCompass.Say(after, _hero ? SwingUI.GoodC : SwingUI.VillainC, 9f);
            MusicOff();
            Listen(false);
        }

        private void Fail(string say, string clip = null, string who = null, string words = null)
        {
            // Nothing to fail once finished or before starting, so a second failure in the same
            // frame is ignored.
            if (_step == Step.After || _step == Step.Off) return;
            SwingSfx.Ui("mission_failed");
            if (clip != null) SwingJobs.Speak(clip, who, words);
            _ownsY = false;
            Gather(false);
            _choice.Close();
            // The villain at the helm of a sub that is home keeps it.
            bool keepSub = !_hero && SwingSub.AtHelm && !SwingPlayerDamage.Dead && SwingSub.JobHome();
            SwingJobs.Fail(say, false, null, keepSub ? 0.6f : 0f);
            // The jet's lock on the sub's mark is released so the plane does not keep targeting a
            // dead job.
            if (_quarry != null && _quarry.Mark != null) SwingAircraft.LockMark(_quarry.Mark, false);
            Go(Step.After, "failed: " + say);
            MusicOff();
            Listen(false);
        }

        /// <summary>Back to the checkpoint when one is left, else the job fails.</summary>
        private void Again(string why, string clip = null, string who = null, string words = null)
        {
            // Retrying blocks a second retry while one is under way; when no retry is left the
            // same reason and line go to Fail instead.
            if (_step == Step.After || _step == Step.Off || SwingJobs.Retrying) return;
            if (!SwingJobs.CanRetry) { Fail(why, clip, who, words); return; }
            if (clip != null) SwingJobs.Speak(clip, who, words);
            SwingSfx.Ui("mission_failed");
            SwingJobs.Retry(why, true);
        }

        /// <summary>The job let go: the film stops, the freed cats and the marks are dropped.</summary>
        private void Abort()
        {
            // A film still playing is stopped without its end callback being relied on, and the
            // film reference is dropped.
            if (_film != null && SwingCutscene.Playing) _film.Stop(false);
            _film = null;
            MusicOff();
            _ownsY = false;
            Gather(false);
            _choice.Close();
            // If the world is covered, nothing was built, or the job never started, the set can go
            // straight away; otherwise it stays in After so StepAfter removes it once the camera
            // is far off and it is out of sight.
            if (SwingJobs.Covered || _ship == null || _step == Step.Off) { PutAway(); return; }
            foreach (var f in _freed) if (f.cat != null) f.cat.PutAway();
            Listen(false);
            if (_quarry != null && _quarry.Mark != null) SwingAircraft.LockMark(_quarry.Mark, false);
            SwingSub.Unsight(_ship.Aim);
            Go(Step.After, "let go");
        }

        /// <summary>The missile listeners, on and off with the job.</summary>
        private void Listen(bool on)
        {
            // Guarded by _listening so repeated calls leave exactly one subscription of each
            // handler.
            if (on == _listening) return;
            _listening = on;
            if (on) { SwingAircraft.Burst += JetMissile; SwingSub.MissileLanded += SubMissile; SwingSub.MissileAway += SubFired; }
            else { SwingAircraft.Burst -= JetMissile; SwingSub.MissileLanded -= SubMissile; SwingSub.MissileAway -= SubFired; }
        }

        /// <summary>The set off and the listeners down.</summary>
        private void PutAway()
        {
            // Tears down everything this job made or hooked and returns to Off; safe to call with
            // nothing built, since each piece is checked for null.
            Listen(false);
            Gather(false);
            _ownsY = false;
            _choice.Close();
            StrikeFreed();
            _floorOn = false;
            if (_ship != null) SwingSub.Unsight(_ship.Aim);
            if (_quarry != null) _quarry.Strike();
            if (_hunter != null) _hunter.Strike();
            if (_set != null) Destroy(_set.gameObject);
            _ship = null;
            _quarry = null;
            _hunter = null;
            _set = null;
            _crewA = null;
            _crewB = null;
            _crewDress.Clear();
            // The step is set directly, without Go, so no note is written for the tear-down.
            _step = Step.Off;
        }

        private void Update()
        {
            // The player motor is looked up again every 2 s of unscaled time until one exists; the
            // job does nothing further without it.
            if (_motor == null && Time.unscaledTime >= _findAt)
            {
                _findAt = Time.unscaledTime + 2f;
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
            }
            // Cleared each frame; StepCages sets it again on frames it shows the cage prompt.
            _ownsY = false;
            // These run even while idle: ring placement, the music dip and ahead-of-time loading
            // all work before a job starts.
            PlaceRing();
            MusicStep();
            StepReady();
            // While the villain's job is live the sub is held to it each frame.
            if (!_hero && _step != Step.Off && _step != Step.After) SwingSub.JobHold();
            if (_step == Step.Off || _motor == null) return;
            // The transport is gone, so the job cannot go on; Abort lets it go.
            if (_ship == null) { Abort(); return; }
            float dt = Time.deltaTime;
            // World pieces keep moving under films: the quarry, the hunter (which only hunts
            // during Hunt), the freed cats, the crewmen and the choice box.
            _quarry?.Step(dt);
            _hunter?.Step(dt, _ship.transform.position, _step == Step.Hunt);
            StepFreed();
            StepCrewWorld(dt);
            if (_choice.Open) _choice.Step();
            // A running film pauses the step logic; during the hero's outro his jet is flown by
            // FilmFly so it keeps its course. When the film ends the reference is dropped and the
            // steps resume next line.
            if (_film != null)
            {
                if (SwingCutscene.Playing)
                {
                    if (_step == Step.Outro && _hero) SwingAircraft.FilmFly(dt);
                    return;
                }
                _film = null;
            }
            if (_step == Step.After)
            {
                StepAfter();
                return;
            }
            // A dead player or a retry in progress freezes the step, so no timeout or failure
            // stacks on top of it.
            if (SwingPlayerDamage.Dead || SwingJobs.Retrying) return;
            switch (_step)
            {
                case Step.Intro:
                    if (Time.time - _stepAt > 1f) IntroOver();
                    break;
                case Step.Boarding:
                    StepBoarding();
                    break;
                case Step.Hunt:
                    if (_hero) HeroHunt(dt); else VillainHunt(dt);
                    break;
                case Step.Fired:
                    SwingJobs.Objective("THE SUB HAS FIRED");
                    // If nothing has ended the step within 25 s of the launch, it goes back to the
                    // checkpoint on its own.
                    if (Time.time - _stepAt > 25f) Again("THE SUB FIRED");
                    break;
                case Step.Outro:
                    OutroOver();
                    break;
                case Step.Cages:
                    StepCages(dt);
                    break;
                case Step.ToDeck:
                    StepToDeck(dt);
                    break;
                case Step.Crew:
                    StepCrew(dt);
                    break;
                case Step.Ask:
                    // The question's film is over without an answer: take what the choice holds.
                    if (_film == null) Answered();
                    break;
                case Step.Kill:
                    StepKill(dt);
                    break;
            }
        }

        private void StepBoarding()
        {
            // JobBoard is asked until it accepts once; the step then waits for the sub to report
            // Piloting. The 5 s timeout runs from entering Boarding whether or not the request was
            // accepted.
            if (!_boardAsked) _boardAsked = SwingSub.JobBoard(SubAt(out float yaw), yaw);
            if (_boardAsked && SwingSub.Piloting) Go(Step.Hunt, "at the helm");
            else if (Time.time - _stepAt > 5f) Again("THE SUB WASN'T READY");
        }

        /// <summary>Warms the job's sounds and looks near its mark, and builds the transport ahead of
        /// time, far under the sea, when he comes close to the mark.</summary>
        private void StepReady()
        {
            // Loading runs within 250 m (62500 = 250 squared) of the ring while the job is to do,
            // or at any time while it runs.
            if (_motor == null || _job == null) return;
            bool asleep = _step == Step.Off;
            Vector3 d = _motor.transform.position - _job.ringAt;
            d.y = 0f;
            bool meet = _job.ringAt != Vector3.zero && SwingJobs.Todo("swing.job.carrier");
            if (meet && d.sqrMagnitude < 62500f || (!asleep && _step != Step.After)) _warm.Step();
            // The prebuilt transport is checked at most once a second and only while idle.
            if (!asleep || Time.unscaledTime < _readyAt) return;
            _readyAt = Time.unscaledTime + 1f;
            if (_readyShip != null)
            {
                // A prebuilt transport is dropped once the ring goes or he is more than 500 m off
                // (250000 = 500 squared).
                if (!meet || d.sqrMagnitude > 250000f)
                {
                    Destroy(_readyShip.gameObject);
                    _readyShip = null;
                }
                return;
            }
            // A new one is built only within 90 m (8100 = 90 squared), with no other job or film
            // running and the sea and boats in place, and 320 m below the ship's start so it stays
            // out of sight until Begin raises it.
            if (!meet || d.sqrMagnitude > 8100f || SwingJobs.Running || SwingCutscene.Playing
                || !SwingJobCarrierSea.Lay() || SwingBoats.Instance == null) return;
            _readyShip = SwingJobCarrierShip.Make(null, SwingJobCarrierSea.ShipFrom - Vector3.up * 320f, SwingJobCarrierSea.Yaw, true);
        }

        private void HeroHunt(float dt)
        {
            var q = _quarry;
            if (q == null) return;
            // Two hits stop her; the outro film takes over from here.
            if (q.Hits >= ToStop) { Go(Step.Outro, "the sub is stopped"); PlayOutro(); return; }
            var jet = SwingAircraft.Flown;
            // Leaving or losing a jet is handled before the clock, so a jet lost to retry does not
            // also count down.
            if (JetLost(jet)) return;
            if (HeroLeft(jet, dt)) return;
            _firesIn -= dt;
            if (_firesIn <= 0f)
            {
                // When he is away from the carrier as time runs out, the job fails outright
                // instead of playing the launch he could not stop.
                if (_away) Fail("THE SUB FIRED  ·  YOU LEFT THE CARRIER");
                else ItFires();
                return;
            }
            // The clock turns to the danger colour below 60 s, and the one-minute warning plays
            // once per attempt because _timeWarned is reset only by SetAgain.
            SwingHud.Clock("job.carrier.clock", "THE SUB FIRES IN", _firesIn, false, _firesIn < 60f ? SwingUI.DangerC : SwingUI.Ink, 20);
            if (!_timeWarned && _firesIn < 60f)
            {
                _timeWarned = true;
                SwingCompass.Say("ONE MINUTE  ·  THEN THE SUB FIRES", SwingUI.DangerC, 5f);
                SwingSfx.Sea("sub_ping", _motor.transform.position, 0.6f, AfterFor);
            }
            // The place he last saw her periscope is the only place on the map he knows.
            if (q.ScopeShown) { _lastSeen = q.Surface; _everSeen = true; }
            // The transport is marked over its own position, tagged "DON'T HIT" once she is found,
            // since a missile on it sends him back.
            SwingMarker.Post(_ship.transform.position + Vector3.up * FloorRoom, "THE TRANSPORT", SwingMarker.Kind.Place,
                q.Found ? "DON'T HIT" : null, false);
            // On foot: while leashed only the carrier is marked. Otherwise a jet on a catapult
            // near him is marked, and when none is ready StockCats(false) is asked again every 3 s
            // of scaled time.
            if (jet == null)
            {
                if (SwingJobs.Leashed) { SwingMarker.Post(SwingJobCarrierSea.Deck + Vector3.up * 4f, Radio, SwingMarker.Kind.Story, null, true); return; }
                var cat = SwingAircraft.ReadyOnCat(_motor.transform.position);
                if (cat == null && Time.time >= _stockAt) { _stockAt = Time.time + 3f; SwingAircraft.StockCats(false); }
                if (SwingSpaceplane.OnTheCarrier(out var flat) && !_away) SwingMarker.Post(flat + Vector3.up * 3.5f, "STARFIGHTER", SwingMarker.Kind.Story, null, true);
                if (cat != null)
                {
                    SwingJobs.Objective(SwingPrompt.Say("PICK A PLANE  ·  {Y} AT ITS COCKPIT||PICK A PLANE  ·  F AT ITS COCKPIT"));
                    SwingMarker.Post(cat.transform.position + Vector3.up * 3f, "JET", SwingMarker.Kind.Story, null, true);
                    return;
                }
                SwingJobs.Objective(_away ? "BACK TO THE CARRIER, OR THE SUB FIRES" : "PICK A PLANE ON THE DECK");
                SwingMarker.Post(SwingJobCarrierSea.Deck + Vector3.up * 4f, Radio, SwingMarker.Kind.Story, null, true);
                return;
            }
            // In a jet still on a catapult or standing on deck the objective is only about getting
            // it airborne.
            if (SwingAircraft.FlownOnCat)
            {
                SwingJobs.Objective(SwingPrompt.Say("HOLD {RT} TO FULL THROTTLE, THEN {A} TO LAUNCH||HOLD SHIFT TO FULL THROTTLE, THEN SPACE TO LAUNCH"));
                return;
            }
            // He left it standing on the deck: taxiing to a catapult is how the next sortie starts.
            if (SwingAircraft.FlownOnDeck)
            {
                SwingJobs.Objective(SwingPrompt.Say("STOPPED ON THE DECK: D-PAD RIGHT TOWS IT TO A CATAPULT||STOPPED ON THE DECK: T TOWS IT TO A CATAPULT"));
                return;
            }
            Vector3 from = jet.transform.position;
            // Height above her surface and distance across the water, the two values the contact
            // test and the search hint use.
            float alt = from.y - q.Surface.y;
            Vector3 toSub = q.Surface - from;
            float across = new Vector2(toSub.x, toSub.z).magnitude;
            if (!q.Found)
            {
                // Either test finds her: low over her, or seeing a raised periscope within 1100 m
                // and 22 degrees of the nose.
                bool lowOver = across < FindAcross && alt < FindUnder;
                bool periscope = q.ScopeUp && toSub.magnitude < SeeScope
                                 && Vector3.Angle(jet.transform.forward, toSub) < SeeCone;
                if (lowOver || periscope) Contact();
            }
            if (q.Found)
            {
                SwingJobs.Objective(SwingPrompt.Say("STOP THE SUB  ·  NOSE ON IT, A MISSILE: {B}  ·  NOT THE TRANSPORT||STOP THE SUB  ·  NOSE ON IT, A MISSILE: RIGHT CLICK  ·  NOT THE TRANSPORT"));
                SwingMarker.Post(q.Surface + Vector3.up * 2f, "THE SUB", SwingMarker.Kind.Story, null, true);
                SwingHud.Count("job.carrier.hits", "HITS", q.Hits + " / " + ToStop, SwingUI.Ink, 10);
                return;
            }
            // Where the search is: her position is not his to know.
            Vector3 seen = _lastSeen - from;
            seen.y = 0f;
            // The "LOWER" hint shows only when he is 300 m or more above her surface and within
            // 1200 m horizontally of the last sighting; otherwise the general search line shows.
            SwingJobs.Objective(alt >= FindUnder && seen.sqrMagnitude < 1200f * 1200f
                ? "LOWER  ·  UNDER 1,000 FEET TO FIND THE SUB" : "FIND THE SUB  ·  FLY LOW OVER THE MARK, WATCH FOR ITS PERISCOPE");
            SwingMarker.Post(_lastSeen + Vector3.up * 4f, _everSeen ? "PERISCOPE SIGHTED" : "SEARCH HERE", SwingMarker.Kind.Story, null, true);
        }

        /// <summary>His jet lost: out of a jet near where it was, off the carrier, he goes back to the
        /// checkpoint; hanging under a parachute holds the job until he is down.</summary>
        private bool JetLost(SwingAircraft jet)
        {
            // Returns true while the job should wait or has just gone back to the checkpoint, and
            // keeps _flying, _down and _away up to date.
            Vector3 now = _motor.transform.position;
            if (jet != null)
            {
                // Airborne means in the jet but neither on a catapult nor on deck; leaving a
                // parked jet therefore never marks it lost.
                _flying = !SwingAircraft.FlownOnCat && !SwingAircraft.FlownOnDeck;
                _jetAt = jet.transform.position;
                _down = false;
                return false;
            }
            Vector3 off = now - SwingJobCarrierSea.Middle;
            off.y = 0f;
            // On the carrier means within 260 m across of its middle and more than 6 m above the
            // sea.
            bool aboard = off.sqrMagnitude < 260f * 260f && now.y > SwingJobCarrierSea.Sea + 6f;
            if (aboard) _away = false;
            else if (!_flying && !_down && off.sqrMagnitude > 900f * 900f) _away = true;
            // On the first frame out of an airborne jet: within 220 m of it (for example having
            // ejected) means the jet is lost; farther means he got there some other way and counts
            // as away.
            if (_flying)
            {
                _flying = false;
                if ((now - _jetAt).sqrMagnitude < 220f * 220f) _down = true;
                else _away = true;
            }
            if (!_down) return false;
            // Under a parachute the job holds with "THE JET IS LOST" until he lands; landing on
            // the carrier clears the loss without a retry.
            if (SwingParachute.Holding) { SwingJobs.Objective("THE JET IS LOST"); return true; }
            _down = false;
            if (aboard) return false;
            Again("THE JET IS LOST");
            return true;
        }

        /// <summary>Off his jet and away from the carrier: a leash back to it.</summary>
        private bool HeroLeft(SwingAircraft jet, float dt)
        {
            // The leash gets his distance across from the carrier's middle only while he is away
            // and not under a parachute; any other time it is given 0.
            if (jet != null) return false;
            if (SwingShark.Holding) { Again("A SHARK TOOK YOU"); return true; }
            Vector3 off = _motor.transform.position - SwingJobCarrierSea.Middle;
            off.y = 0f;
            if (SwingJobs.Leash(_away && !SwingParachute.Holding ? off.magnitude : 0f, AwayFrom, LeftFor, 0f, "GET BACK TO THE CARRIER"))
            { Fail("YOU LEFT THE CARRIER"); return true; }
            return false;
        }

        /// <summary>The sub is found: her mark is locked and the checkpoint moves on.</summary>
        private void Contact()
        {
            // Finding her locks the jet's targeting onto her mark and moves the hero's checkpoint
            // to "STOP THE SUB".
            if (_quarry == null) return;
            _quarry.Found = true;
            SwingAircraft.LockMark(_quarry.Mark, true);
            HisCheckpoint();
            SwingJobs.Note("carrier and sub · contact: the sub is found");
            SwingSfx.Ui("gate");
            SwingJobs.Speak(Contact_.clip, Contact_.who, Contact_.text);
        }

        /// <summary>The clock ran out: it goes for the transport after all.</summary>
        private void ItFires()
        {
            // The transport and its aim are captured now, so the landing callback can tell the
            // same transport still stands and the step is still Fired; if the aim is gone the
            // missile heads for the ship's start point.
            Go(Step.Fired, "the clock ran out");
            var ship = _ship;
            var aim = ship.Aim;
            SwingAircraft.LockMark(_quarry.Mark, false);
            SwingSubMissile.Launch(_quarry.Tube, () => aim != null ? aim.position : SwingJobCarrierSea.ShipFrom, null, false, at =>
            {
                if (_step != Step.Fired || _ship != ship || ship == null) return;
                ship.Hit();
                Again("THE TRANSPORT IS HIT", LostHero.clip, LostHero.who, LostHero.text);
            });
        }

        /// <summary>
        /// Only the hero's missiles during Hunt count. A burst within 9 m of the transport is
        /// checked first and sends him back with the Colonel's line, even if it was also near the
        /// sub.
        /// </summary>
        private void JetMissile(Vector3 at)
        {
            if (!_hero || _step != Step.Hunt || _ship == null || _quarry == null || SwingJobs.Retrying) return;
            if (_ship.Takes(at, 9f))
            {
                _ship.Hit();
                Again("YOU HIT THE TRANSPORT", LostHero.clip, LostHero.who, LostHero.text);
                return;
            }
            var q = _quarry;
            // gap is only for the note; whether it counts is decided by the quarry's own Takes
            // test.
            float gap = new Vector2(at.x - q.Position.x, at.z - q.Position.z).magnitude;
            if (!q.Takes(at))
            {
                SwingJobs.Note($"carrier and sub · his missile went off {gap:0} m from the sub: no hit");
                return;
            }
            bool wasFound = q.Found;
            q.Hit();
            // A hit on a sub not found before this hit moves the checkpoint to match her current
            // found state.
            if (!wasFound) HisCheckpoint();
            SwingJobs.Note($"carrier and sub · the sub hit, {q.Hits} of {ToStop}");
            // The lock stays on while she still lives; the stop itself is picked up by HeroHunt on
            // the next frame.
            SwingAircraft.LockMark(_quarry.Mark, !_quarry.Dead);
            if (q.Hits < ToStop) SwingJobs.Speak(AgainHero.clip, AgainHero.who, AgainHero.text);
        }

        private void VillainHunt(float dt)
        {
            // Two hits on the transport stop her here, before the distance check, so a stopping
            // hit at the end of the lane still counts.
            if (_ship.Hits >= ToStop)
            {
                _ship.Stop();
                Go(Step.Outro, "the transport is stopped");
                PlayOutro();
                return;
            }
            // The transport is through at 2350 m along her lane. Example: 600 m left at 10 m/s
            // reads 60 s; the speed floor of 1 keeps a stopped ship from dividing by zero.
            float left = 2350f - _ship.Along;
            if (left <= 0f)
            {
                Again("THE TRANSPORT GOT THROUGH");
                return;
            }
            float eta = left / Mathf.Max(1f, _ship.Velocity.magnitude);
            SwingHud.Clock("job.carrier.clock", "THE TRANSPORT IS THROUGH IN", eta, false, eta < 60f ? SwingUI.DangerC : SwingUI.Ink, 20);
            if (!_timeWarned && eta < 60f)
            {
                _timeWarned = true;
                SwingCompass.Say("ONE MINUTE  ·  THEN THE TRANSPORT IS THROUGH", SwingUI.DangerC, 5f);
            }
            // Out of the sub the leash and return prompt replace the hunt prompts for this frame.
            if (!SwingSub.Piloting) { OutOfHer(dt); return; }
            Vector3 toShip = _ship.Aim.position - SwingSub.Position;
            toShip.y = 0f;
            float dist = toShip.magnitude;
            string say;
            // Prompt priority: an incoming jet first, then closing to within 1300 m, then fire
            // once the transport is marked, then mark with the periscope raised, then raise it.
            if (_hunter != null && _hunter.Attacking)
                say = SwingPrompt.Say("THE JET IS COMING IN  ·  {LB} DIVE, AND TURN||THE JET IS COMING IN  ·  SHIFT DIVE, AND TURN");
            else if (dist > 1300f)
                say = "CLOSE ON THE TRANSPORT  ·  " + dist.ToString("0") + " M, FIRE FROM " + 1300f.ToString("0");
            else if (SwingSub.MarkedOn(_ship.Aim))
                say = SwingPrompt.Say("STOP THE TRANSPORT  ·  FIRE: {B}, AT ANY DEPTH||STOP THE TRANSPORT  ·  FIRE: LEFT CLICK, AT ANY DEPTH");
            else if (SwingSub.ScopeRaised)
                say = SwingPrompt.Say("STOP THE TRANSPORT  ·  CROSSHAIR ON IT, MARK: {A}||STOP THE TRANSPORT  ·  CROSSHAIR ON IT, MARK: RIGHT CLICK");
            else say = SwingPrompt.Say("STOP THE TRANSPORT  ·  THE PERISCOPE: D-PAD UP||STOP THE TRANSPORT  ·  THE PERISCOPE: R");
            SwingJobs.Objective(say);
            SwingMarker.Post(_ship.Aim.position + Vector3.up * 24f, "THE TRANSPORT", SwingMarker.Kind.Story, null, true);
            SwingHud.Count("job.carrier.hits", "HITS", _ship.Hits + " / " + ToStop, SwingUI.Ink, 10);
            SwingHud.Count("job.carrier.hull", "YOUR HULL", _hull.ToString("0") + " / " + Hull, _hull <= 1f ? SwingUI.DangerC : SwingUI.Ink, 11);
            if (_hunter != null)
            {
                float sus = _hunter.Suspicion;
                string jetSay = "THE JET";
                // Jet status for the HUD: DOWN when not aloft, HAS YOU when attacking or at full
                // suspicion, SUSPECTS above 0.45, otherwise SEARCHING.
                string st = !_hunter.Aloft ? "DOWN" : _hunter.Attacking || sus >= 1f ? "HAS YOU" : sus > 0.45f ? "SUSPECTS" : "SEARCHING";
                SwingHud.Count("job.carrier.jet", jetSay, st, sus > 0.45f ? SwingUI.DangerC : SwingUI.Ink, 12);
            }
        }

        /// <summary>Out of the sub: a leash back to her hatch.</summary>
        private void OutOfHer(float dt)
        {
            // If the sub no longer exists there is nothing to get back to, so the job fails at
            // once.
            if (!SwingSub.Built) { Fail("YOU LEFT THE SUB"); return; }
            if (SwingShark.Holding) { Again("A SHARK TOOK YOU"); return; }
            // The leash measures across the water from the sub, ignoring depth.
            Vector3 off = SwingSub.Position - _motor.transform.position;
            off.y = 0f;
            float d = off.magnitude;
            if (SwingJobs.Leash(d, LeftAt, LeftFor, LeftWarnBy, "GET BACK IN THE SUB")) { Fail("YOU LEFT THE SUB"); return; }
            SwingJobs.Objective(SwingPrompt.Say("GET BACK IN THE SUB  ·  {Y} AT HER HATCH||GET BACK IN THE SUB  ·  T AT HER HATCH"));
            SwingMarker.Post(SwingSub.Position + Vector3.up * 3f, "THE SUB", SwingMarker.Kind.Story, d > FloorRoom ? SwingType.Metres(d) : null, true);
        }

        private void SubFired()
        {
            // Firing is noticed by the hunter jet only while the villain is hunting.
            if (!_hero && _step == Step.Hunt && _hunter != null) _hunter.SawLaunch();
        }

        private void SubMissile(Vector3 at)
        {
            // Only the villain's missiles during Hunt count. A hit on the hunter jet is checked
            // first, and that missile then does not count against the transport.
            if (_hero || _step != Step.Hunt || _ship == null || SwingJobs.Retrying) return;
            if (_hunter != null && _hunter.TakeHit(at))
            {
                SwingJobs.Note("carrier and sub · the jet is shot down");
                SwingCompass.Say("THE JET IS DOWN", SwingUI.VillainC, 4f);
                return;
            }
            // A burst counts on the transport only within 9 m of it.
            if (!_ship.Takes(at, 9f))
            {
                SwingJobs.Note($"carrier and sub · the sub's missile went off {Vector3.Distance(at, _ship.Aim.position):0} m from the engine room: no hit");
                return;
            }
            _ship.Hit();
            SwingJobs.Note($"carrier and sub · the transport hit, {_ship.Hits} of {ToStop}");
            // The "once more" line plays once per attempt, after the first hit that does not stop
            // her.
            if (_ship.Hits < ToStop && !_againSaid)
            {
                _againSaid = true;
                SwingJobs.Speak(AgainVillain.clip, AgainVillain.who, AgainVillain.text);
            }
        }

        /// <summary>The jet runs in on the sub: she knows she is seen.</summary>
        private void JetRuns()
        {
            // Each run pings near the sub; the "seen" line plays only on the first run of an
            // attempt, as _warned is cleared in SetAgain.
            if (_step != Step.Hunt) return;
            SwingSfx.Sea("sub_ping", SwingSub.Position, 1f, FloorRoom);
            SwingJobs.Note("carrier and sub · the jet runs in on the sub");
            if (_warned) return;
            _warned = true;
            SwingJobs.Speak(Seen.clip, Seen.who, Seen.text);
        }

        /// <summary>A charge close enough to hurt the hull.</summary>
        private void Hurt()
        {
            // Each damaging charge during Hunt takes one point of hull; at zero he goes back to
            // the checkpoint, or fails if none is left.
            if (_step != Step.Hunt || SwingJobs.Retrying) return;
            _hull--;
            SwingJobs.Note($"carrier and sub · a charge hurt the hull, {_hull:0} left, {SwingSub.Depth:0} m down");
            SwingSfx.Sea("hull_scrape", SwingSub.Position, 1f, AfterFor);
            SwingRumble.Pulse(1f, 0.8f, 0.5f, 0f, 0f);
            if (_hull <= 0f) Again("THE HULL WON'T TAKE ANY MORE");
        }

        /// <summary>
        /// The outro film's end callback; the step check keeps it from running twice.
        /// </summary>
        private void OutroOver()
        {
            if (_step != Step.Outro) return;
            if (_hero) { DeckBegin(); return; }
            CagesBegin();
        }

        private void StepAfter()
        {
            // Going to the home screen removes the set at once.
            if (SwingHomeScreen.Active) { PutAway(); MusicOff(); return; }
            // The set stays for AfterFor seconds, then until the camera (or the player when there
            // is no camera) is far from each piece and each is out of sight.
            if (Time.time - _stepAt < AfterFor) return;
            Vector3 me = _motor.transform.position;
            var cam = Camera.main;
            if (cam != null) me = cam.transform.position;
            // Sizes passed for the visibility test: 90 for the transport, 12 for the sub, 18 for
            // the hunter jet.
            if (!CanGo(me, _ship.transform.position, ReadyFrom)) return;
            if (_quarry != null && !CanGo(me, _quarry.Position, 12f)) return;
            if (_hunter != null && _hunter.Body != null && !CanGo(me, _hunter.Body.position, 18f)) return;
            PutAway();
        }

        /// <summary>
        /// Far means beyond GoneFrom, 750 m, so both tests must pass before a piece may vanish.
        /// </summary>
        private static bool CanGo(Vector3 me, Vector3 at, float size) =>
            (me - at).sqrMagnitude > GoneFrom * GoneFrom && SwingOutOfSight.Of(at, null, size);

        /// <summary>
        /// Shared hit buffer for FloorUnder's raycast; past eight hits the rest are not seen.
        /// </summary>
        private static readonly RaycastHit[] _floorHits = new RaycastHit[8];

        // ── The music ─────────────────────────────────────────────────────────

        private void MusicOn() => SwingMusic.Cue("job_carrier", "swing.job.carrier");
        /// <summary>
        /// Releases the job's music cue under the job key used by MusicOn.
        /// </summary>
        private void MusicOff() => SwingMusic.CueOff("swing.job.carrier");

        /// <summary>The music dips under a film.</summary>
        private void MusicStep()
        {
            // Dips the music on each frame a film plays.
            if (_film != null) SwingMusic.CueUnder(0.45f);
        }

        // ── The cages ─────────────────────────────────────────────────────────

        private void CagesBegin()
        {
            // _rest is computed here only when the outro has not already set it. The ship jumps to
            // StartDrop, the clock restarts at SinkFor, and every cage reports its opening to
            // CageOpened.
            if (_ship == null) { Fail("THE SEA WAS LOST"); return; }
            SwingSub.Unsight(_ship.Aim);
            if (_rest <= 0f) _rest = _ship.RestDrop(12.5f);
            _ship.SettleNow(StartDrop, _rest);
            _sinkLeft = SinkFor;
            _sinkWarned = false;
            _firstSaid = false;
            _allOpen = false;
            foreach (var cage in _ship.Cages)
                if (cage != null) cage.opened = CageOpened;
            Gather(true);
            // Seating the sub off her beam may fail; _seatAsk then keeps StepCages asking JobBoard
            // each frame.
            _seatAsk = !SwingSub.JobSeat(WreckSub(out float yaw), yaw);
            Go(Step.Cages, _seatAsk ? "the sub not free under the cut: she'll take him by her own dip" : "at the helm off her beam");
            // The cages get their own checkpoint on the pier, whose callback re-cages and restarts
            // this phase.
            SwingJobs.Stage("THE CAGES", SwingSub.OldPierFeet(out Vector3 pier) ? pier : Vector3.zero, null, CagesAgain);
            SwingJobs.Note(string.Format("carrier and sub · the cages: {0}, she rests at {1:0.0} m", _ship.Cages.Count, _rest));
        }

        private void CagesAgain()
        {
            // Cats released before are struck and the cages refilled, so the retry starts with
            // every cage shut.
            if (_ship == null) { Fail("THE SEA WAS LOST"); return; }
            StrikeFreed();
            _ship.Recage();
            CagesBegin();
        }

        /// <summary>Where the sub waits off the sinking ship's beam, nose on her.</summary>
        private Vector3 WreckSub(out float yaw)
        {
            // 85 m out from her side and 7 m back along her heading, at DepthFor's depth below the
            // sea, bow turned toward the ship.
            Vector3 ship = _ship.transform.position;
            Vector3 at = ship + SwingJobCarrierSea.Out * 85f - SwingJobCarrierSea.Fwd * 7f;
            at.y = SwingJobCarrierSea.Sea - SwingJobCarrierSea.DepthFor(at, 6f);
            yaw = SwingJobCarrierSea.YawTo(at, ship);
            return at;
        }

        private Vector3 CagesMid
        {
            get
            {
                // A point on her deck in ship space, kept at least 3 m under the sea level, so the
                // sharks gather below the surface even while she is still high.
                Vector3 mid = _ship.transform.TransformPoint(new Vector3(2f, 10f, -7f));
                mid.y = Mathf.Min(mid.y, SwingJobCarrierSea.Sea - 3f);
                return mid;
            }
        }

        /// <summary>The sharks gather at the cages while they are being opened.</summary>
        private void Gather(bool on)
        {
            // The delegate returns null outside the Cages step, so sharks stop gathering even if
            // it is still installed.
            if (on)
            {
                if (_gather == null)
                    _gather = () => _ship != null && _step == Step.Cages ? CagesMid : (Vector3?)null;
                SwingSeaSharks.Gather = _gather;
                return;
            }
            // Cleared only when the installed gatherer is still this job's, so one set by
            // something else is left alone.
            if (_gather != null && SwingSeaSharks.Gather == _gather) SwingSeaSharks.Gather = null;
        }

        private void StepCages(float dt)
        {
            // Null entries in the cage list are skipped and not counted; with no live cages open
            // equals count and the all-open branch runs at once.
            var cages = _ship.Cages;
            int open = 0;
            int count = 0;
            foreach (var cage in cages)
            {
                if (cage == null) continue;
                count++;
                if (cage.Opened) open++;
            }
            if (open < count)
            {
                _sinkLeft -= dt;
                // The sink fraction grows as the clock drains. Example: 75 s left of 150 gives
                // 0.5, so she settles halfway between StartDrop and her rest depth.
                float sunk = 1f - Mathf.Clamp01(_sinkLeft / SinkFor);
                _ship.Settle(Mathf.Lerp(StartDrop, _rest, sunk), 0.6f, _rest);
                if (_sinkLeft <= 0f) { Again("SHE WENT DOWN WITH THE CATS"); return; }
                SwingHud.Clock("job.carrier.clock", "SHE GOES DOWN IN", _sinkLeft, false, _sinkLeft < SinkWarn ? SwingUI.DangerC : SwingUI.Ink, 20);
                SwingHud.Count("job.carrier.cages", "CAGES OPEN", open + " / " + count, SwingUI.Ink, 10);
                if (!_sinkWarned && _sinkLeft < SinkWarn)
                {
                    _sinkWarned = true;
                    SwingCompass.Say("SHE'S NEARLY ON THE BOTTOM", SwingUI.DangerC, 5f);
                    SwingJobs.Speak(HurryShark.clip, HurryShark.who, HurryShark.text);
                }
            }
            else if (!_allOpen)
            {
                // Runs once when the last cage opens: she settles to rest, the clock stops
                // draining, and the checkpoint moves to a stage whose callback seats him in the
                // sub again.
                _allOpen = true;
                _ship.Settle(_rest, 0.15f, _rest);
                SwingJobs.Note(string.Format("carrier and sub · every cage open, {0:0} s to spare", _sinkLeft));
                SwingJobs.Speak(FreedShark.clip, FreedShark.who, FreedShark.text);
                SwingJobs.Stage("BACK TO THE SUB", SwingSub.OldPierFeet(out Vector3 pier) ? pier : Vector3.zero, null, () =>
                {
                    _seatAsk = !SwingSub.JobSeat(WreckSub(out float seatYaw), seatYaw);
                });
            }
            // At the helm the phase finishes if every cage is open; otherwise he is told to get
            // out.
            if (SwingSub.Piloting)
            {
                _seatAsk = false;
                if (_allOpen) { Finish(); return; }
                SwingJobs.Objective(SwingPrompt.Say("OPEN THE CAGES BEFORE SHE GOES DOWN  ·  OUT OF THE SUB: HOLD {Y}||OPEN THE CAGES BEFORE SHE GOES DOWN  ·  OUT OF THE SUB: HOLD F"));
                SwingMarker.Post(CagesMid, "THE CAGES", SwingMarker.Kind.Story, null, true);
                return;
            }
            if (_seatAsk)
            {
                if (SwingSub.JobBoard(WreckSub(out float yaw), yaw)) _seatAsk = false;
                SwingJobs.Objective("THE CAGES");
                return;
            }
            // The rest is on foot: the sub must still exist, a shark ends the attempt, and the
            // leash runs from the sub.
            if (!SwingSub.Built) { Fail("YOU LEFT THE SUB"); return; }
            if (SwingShark.Holding) { Again("A SHARK TOOK YOU"); return; }
            Vector3 me = _motor.transform.position;
            Vector3 off = SwingSub.Position - me;
            off.y = 0f;
            float d = off.magnitude;
            if (SwingJobs.Leash(d, LeftAt, LeftFor, LeftWarnBy, "BACK TO THE CAGES")) { Fail("YOU LEFT THE SUB"); return; }
            if (_allOpen)
            {
                SwingJobs.Objective(SwingPrompt.Say("BACK TO THE SUB  ·  {Y} AT HER HATCH||BACK TO THE SUB  ·  T AT HER HATCH"));
                SwingMarker.Post(SwingSub.Position + Vector3.up * 3f, "THE SUB", SwingMarker.Kind.Story, d > FloorRoom ? SwingType.Metres(d) : null, true);
                return;
            }
            // Reach is measured from 0.6 m above his feet to each shut cage's door; reach holds
            // the closest within 2.8 m, nearest the closest at any range, which gets the
            // highlighted marker.
            Vector3 hand = me + Vector3.up * 0.6f;
            SwingBigCatCage reach = null;
            SwingBigCatCage nearest = null;
            float reachSq = OpenReach * OpenReach;
            float nearSq = float.MaxValue;
            foreach (var cage in cages)
            {
                if (cage == null || cage.Opened) continue;
                float sq = (cage.Door - hand).sqrMagnitude;
                if (sq < reachSq) { reachSq = sq; reach = cage; }
                if (sq < nearSq) { nearSq = sq; nearest = cage; }
            }
            foreach (var cage in cages)
            {
                if (cage != null && !cage.Opened)
                    SwingMarker.Post(cage.Door + Vector3.up * 0.4f, "CAGE", SwingMarker.Kind.Target, null, cage == nearest);
            }
            SwingJobs.Objective("OPEN THE CAGES BEFORE SHE GOES DOWN");
            // No prompt while he drives something; _ownsY is set only when a door is in reach.
            if (reach == null || SwingDriver.Active) return;
            _ownsY = true;
            SwingHud.Prompt(SwingAsk.Interact("OPEN THE CAGE"), SwingHud.Pri.Interact);
            if (_input == null) _input = _motor.GetComponent<SwingInput>();
            if (_input == null || !_input.InteractPressed) return;
            // The press is consumed before the cage opens so the same press is not read again
            // elsewhere this frame.
            _input.ConsumeInteract();
            reach.Open(false);
        }

        private void CageOpened(SwingBigCatCage cage, bool shot)
        {
            // Ignored outside the cages phase, so cages opened during a retry or after the finish
            // do nothing here.
            if (_step != Step.Cages || cage == null || _ship == null) return;
            SwingSfx.Ui("gate");
            int open = 0;
            foreach (var c in _ship.Cages)
                if (c != null && c.Opened) open++;
            SwingJobs.Note(string.Format("carrier and sub · a cage open, {0} of {1}, {2:0} s left", open, _ship.Cages.Count, _sinkLeft));
            // "Good. Now the rest." plays once and not on the last cage.
            if (!_firstSaid && open < _ship.Cages.Count)
            {
                _firstSaid = true;
                SwingJobs.Speak(FirstCage.clip, FirstCage.who, FirstCage.text);
            }
            var cat = cage.Cat;
            if (cat == null || cat.Down) return;
            var t = _ship.transform;
            // Cats leave over the side whose right axis agrees with the sea's Out direction: +1
            // for the ship's right side, -1 for her left.
            float side = Vector3.Dot(SwingJobCarrierSea.Out, t.right) >= 0f ? 1f : -1f;
            cat.transform.SetParent(_set, true);
            Vector3 foot = cage.RampFoot;
            float swim = SwingJobCarrierSea.Sea - CatSwim;
            var f = new Freed { cat = cat, side = side, at = Time.time };
            // A ramp foot higher than 0.7 m above swimming height is still above water, so the cat
            // walks to the rail 9.2 m out in ship space and leaps later; otherwise it walks
            // straight down to swimming height.
            if (foot.y > swim - 0.7f)
            {
                // Still above the water: along the deck to the rail first.
                Vector3 local = t.InverseTransformPoint(foot);
                Vector3 rail = t.TransformPoint(new Vector3(side * 9.2f, local.y, local.z));
                rail.y = foot.y;
                cage.Release(new[] { rail }, true);
                f.phase = 0;
            }
            else
            {
                Vector3 water = foot;
                water.y = swim;
                cage.Release(new[] { water }, false);
                f.phase = 2;
            }
            _freed.Add(f);
        }

        private void StepFreed()
        {
            if (_freed.Count == 0) return;
            float swim = SwingJobCarrierSea.Sea - CatSwim;
            // Walked backwards so destroyed cats can be removed during the loop; downed or
            // finished cats are skipped but kept.
            for (int i = _freed.Count - 1; i >= 0; i--)
            {
                var f = _freed[i];
                if (f.cat == null) { _freed.RemoveAt(i); continue; }
                if (f.cat.Down || f.away) continue;
                switch (f.phase)
                {
                    case 0:
                        // Phase 0 waits for arrival at the rail, or 12 s at most, then leaps to a
                        // point 11 m out at swimming height.
                        if (!f.cat.Arrived && Time.time - f.at <= 12f) break;
                        Vector3 into = f.cat.Feet + Out(f.side) * 11f;
                        into.y = swim;
                        f.cat.Leap(into, 1.1f, null);
                        f.phase = 1;
                        f.at = Time.time;
                        break;
                    case 1:
                        // Phase 1 waits for the leap to end, or 3 s at most, then splashes at the
                        // sea surface and starts the swim.
                        if (f.cat.Leaping && Time.time - f.at <= 3f) break;
                        SwingBoats.Splash(new Vector3(f.cat.Feet.x, SwingJobCarrierSea.Sea, f.cat.Feet.z), Vector3.up * 4f, 2.2f);
                        SwingSfx.Sea("resurface", f.cat.Feet, 1f, AfterFor);
                        Swim(f);
                        break;
                    case 2:
                        // Phase 2 is a cat already under water: it starts the swim on arrival, or
                        // after 15 s.
                        if (!f.cat.Arrived && Time.time - f.at <= 15f) break;
                        Swim(f);
                        break;
                    case 3:
                        // The roar plays once, when the cat is within 0.5 m of swimming height.
                        if (!f.roared && Mathf.Abs(f.cat.Feet.y - swim) < 0.5f)
                        {
                            f.roared = true;
                            f.cat.Roar();
                        }
                        // A swimming cat is put away once the ship is gone, it is more than
                        // CatGone past 15 m abeam (53 m from her centreline), it arrives, or
                        // WreckOff seconds pass.
                        if (_ship == null || Abeam(f.cat.Feet) > CatGone || f.cat.Arrived || Time.time - f.at > WreckOff)
                        {
                            f.away = true;
                            f.cat.PutAway();
                        }
                        break;
                }
            }
        }

        private void Swim(Freed f)
        {
            // Puts the cat in phase 3 and restarts its timer; with no ship left there is no side
            // to swim from, so it is put away.
            f.phase = 3;
            f.at = Time.time;
            if (_ship == null)
            {
                f.cat.PutAway();
                f.away = true;
                return;
            }
            float swim = SwingJobCarrierSea.Sea - CatSwim;
            var t = _ship.transform;
            Vector3 local = t.InverseTransformPoint(f.cat.Feet);
            // Path of three points at swimming height: 20 m abeam level with the cat, then 45 m
            // and 110 m farther out, with a random sideways drift of up to 12 m that doubles on
            // the last leg.
            Vector3 clear = t.TransformPoint(new Vector3(f.side * 20f, 0f, local.z));
            clear.y = swim;
            Vector3 outward = Out(f.side);
            Vector3 drift = Vector3.Cross(Vector3.up, outward) * UnityEngine.Random.Range(-12f, 12f);
            Vector3 mid = clear + outward * 45f + drift;
            mid.y = swim;
            Vector3 far = clear + outward * 110f + drift * 2f;
            far.y = swim;
            f.cat.Walk(new[] { clear, mid, far }, false);
        }

        private Vector3 Out(float side)
        {
            // The ship's right axis flattened to the water and signed by side; if she lies so her
            // right points almost straight up, the sea's Out is used instead.
            if (_ship == null) return SwingJobCarrierSea.Out;
            Vector3 right = _ship.transform.right;
            right.y = 0f;
            if (right.sqrMagnitude <= 0.0001f) return SwingJobCarrierSea.Out;
            return right.normalized * side;
        }

        /// <summary>
        /// Distance from her centreline past 15 m; a point 20 m to either side gives 5.
        /// </summary>
        private float Abeam(Vector3 p) => Mathf.Abs(_ship.transform.InverseTransformPoint(p).x) - 15f;

        private void StrikeFreed()
        {
            // Freed cats are struck and the list emptied.
            foreach (var f in _freed)
                if (f.cat != null) f.cat.Strike();
            _freed.Clear();
        }

        // ── Her crew ──────────────────────────────────────────────────────────

        /// <summary>Her two men, made if they are not yet, and put below with the hatch shut.</summary>
        private void MakeCrew()
        {
            // Needs the quarry and the set; MakeCrewman runs only for a missing man, so calling
            // this again reuses the same two and puts them back below.
            if (_quarry == null || _set == null) return;
            if (_crewA == null) _crewA = MakeCrewman(0);
            if (_crewB == null) _crewB = MakeCrewman(1);
            ToBelow(_crewA, ref _aIs);
            ToBelow(_crewB, ref _bIs);
            _quarry.Hatch(false, true);
        }

        /// <summary>Asks ahead for the crew's looks, so they are dressed when they are made.</summary>
        private void WantCrew()
        {
            // Requests both looks in advance so the dresser has them when MakeCrewman asks.
            _crewDress.Want(CrewLook(0));
            _crewDress.Want(CrewLook(1));
        }

        private SwingActor MakeCrewman(int i)
        {
            // Index 0 becomes the pilot and index 1 the crewman, both made at the below-hatch mark
            // facing her heading.
            var m = _crewDress.Make(CrewLook(i), i == 0 ? "Her pilot (carrier job)" : "Her crewman (carrier job)", _quarry.W(BelowMark), _quarry.Yaw);
            m.transform.SetParent(_set, true);
            m.keepHeight = true;
            m.slowestSteps = 0.5f;
            if (m.Rig != null) m.Rig.postureLift = SwingSideJobs.Upright;
            // The round handler is a no-op, and going down reports to CrewDown.
            m.notHisRound = (_, __, ___) => { };
            m.onDown = CrewDown;
            return m;
        }

        /// <summary>Puts a man below her hatch, hidden.</summary>
        private void ToBelow(SwingActor a, ref Man state)
        {
            // The state goes to Below even for a missing or downed man; a live one is hidden, made
            // a ghost and parked at the below mark with hands down.
            state = Man.Below;
            if (a == null || a.Down) return;
            SwingReplay.Touch(a.transform);
            a.HandsUp(false, 0.05f);
            a.Place(_quarry.W(BelowMark), _quarry.Yaw);
            a.Show(false);
            a.ghost = true;
            SwingReplay.Touch(a.transform);
        }

        /// <summary>Both men wear the sub pilot's kit: the pilot's skin and colours, the second man a
        /// darker skin and a beard.</summary>
        private static SwingCharacterSkinData CrewLook(int i)
        {
            // Starts from the default skin and takes the sub pilot's outfit and colours; the
            // second man gets a fixed darker skin and facial hair 2, and extra parts are cleared.
            var c = SwingCharacterSkin.Default();
            c.outfitPreset = SwingSub.PilotLook;
            c.skinColor = i == 0 ? SwingSub.PilotSkin : "#C98E66";
            c.clothingColor = SwingSub.PilotColour ?? "";
            c.headgear = 0;
            c.facialHair = i == 1 ? 2 : 0;
            c.medals = 0;
            c.parts.Clear();
            return c;
        }

        /// <summary>One of her men went down: it counts against him, and a kill is counted for the ending.</summary>
        private void CrewDown(SwingActor a)
        {
            // Goes to SwingJobs.Fell with one text for a kill and one for a wound; only deaths
            // raise _killed, which picks the ending.
            SwingJobs.Fell(a, "killed a man with his hands up", "hurt a man with his hands up");
            if (a.DownDead) _killed++;
            SwingJobs.Note(string.Format("carrier and sub · one of her crew {0} ({1} killed)", a.DownDead ? "killed" : "put down", _killed));
        }

        private void ResetCrew()
        {
            // Downed men are destroyed so MakeCrew builds fresh ones; men still standing are
            // reused and sent back below.
            if (_crewA != null && _crewA.Down)
            {
                Destroy(_crewA.gameObject);
                _crewA = null;
            }
            if (_crewB != null && _crewB.Down)
            {
                Destroy(_crewB.gameObject);
                _crewB = null;
            }
            MakeCrew();
            _killed = 0;
            _saidUp = _saidDone = false;
            _crewT = 0f;
            _crewLeftT = 0f;
            _nearest = float.MaxValue;
        }

        /// <summary>She is dead in the water: he has to get down onto her deck to take her crew.</summary>
        private void DeckBegin()
        {
            // With no quarry left there is no deck to reach, so the job finishes as held. Hold,
            // Solid and the floor mode keep her still and standable; MakeCrew after the outro's
            // own call puts the same two men back below.
            var q = _quarry;
            if (q == null || q.Root == null) { Finish(); return; }
            q.Hold();
            q.Solid();
            _floorOn = true;
            MakeCrew();
            if (q.Mark != null) SwingAircraft.LockMark(q.Mark, false);
            _killed = 0;
            _saidUp = _saidDone = false;
            _nearest = float.MaxValue;
            Go(Step.ToDeck, "onto her");
            // Her crew get a checkpoint on her deck; its callback stops any film, closes the
            // choice and resets the men.
            SwingJobs.Stage("HER CREW", q.DeckFeet, q.Yaw, HeroCrewAgain);
        }

        private void HeroCrewAgain()
        {
            if (_quarry == null || _quarry.Root == null) { Fail("THE SEA WAS LOST"); return; }
            if (_film != null && SwingCutscene.Playing) _film.Stop(false);
            _film = null;
            _choice.Close();
            ResetCrew();
            Go(Step.ToDeck, "again on her deck");
        }

        private void StepToDeck(float dt)
        {
            var q = _quarry;
            if (q == null || q.Root == null) { Fail("THE SEA WAS LOST"); return; }
            Vector3 me = _motor.transform.position;
            // Standing on her, out of the parachute and out of a plane, starts the crew step.
            if (q.OnHer(me) && !SwingParachute.Holding && !SwingAircraft.Piloting) { CrewBegin(); return; }
            if (SwingShark.Holding) { Again("A SHARK TOOK YOU"); return; }
            Vector3 off = q.Position - me;
            off.y = 0f;
            float d = off.magnitude;
            bool flying = SwingAircraft.Piloting;
            bool chute = SwingParachute.Holding;
            Vector3 fromCarrier = me - SwingJobCarrierSea.Middle;
            fromCarrier.y = 0f;
            bool onCarrier = fromCarrier.sqrMagnitude < 260f * 260f && me.y > SwingJobCarrierSea.Sea + 6f;
            // Reach is 3000 m in a plane and 400 m otherwise. The leash gets his distance beyond
            // his closest approach: closest 50 m, now 480 m on foot gives 430 m, past the 400 m
            // reach. It gets 0 while under a parachute or on the carrier.
            float reach = flying ? AwayInJet : LeftAt;
            // The leash runs from the closest he has come to her, and not while he is on the carrier.
            if (!chute && !onCarrier) _nearest = Mathf.Min(_nearest, d);
            float gone = _nearest < float.MaxValue ? Mathf.Max(0f, d - _nearest) : 0f;
            if (SwingJobs.Leash(!chute && !onCarrier ? gone : 0f, reach, LeftFor, LeftWarnBy, "BACK TO THE SUB"))
            { Fail("YOU LEFT HER CREW"); return; }
            SwingMarker.Post(q.Surface + Vector3.up * 3f, "THE SUB", SwingMarker.Kind.Story, d > FloorRoom ? SwingType.Metres(d) : null, true);
            if (SwingJobs.Leashed) return;
            string say;
            // The prompt follows what he is in: a jet he flies, another plane, a parachute, the
            // water, the carrier, or on foot elsewhere.
            if (SwingAircraft.Flown != null)
                say = SwingPrompt.Say("TAKE HER CREW  ·  OVER HER, HOLD {Y} TO EJECT||TAKE HER CREW  ·  OVER HER, HOLD F TO EJECT");
            else if (flying) say = "TAKE HER CREW  ·  DOWN ONTO HER DECK";
            else if (chute) say = "DOWN ONTO HER DECK";
            else if (SwingSwim.Holding)
                say = SwingPrompt.Say("ONTO HER DECK  ·  {A} BY HER SIDE||ONTO HER DECK  ·  SPACE BY HER SIDE");
            else if (onCarrier) say = "TAKE HER CREW  ·  TAKE A PLANE OUT TO HER";
            else say = "ONTO THE SUB'S DECK";
            SwingJobs.Objective(say);
        }

        private void CrewBegin()
        {
            Go(Step.Crew, "his feet on her: her hatch opens");
            // Both timers restart from his landing, so the men's rise runs from this moment.
            _crewT = 0f;
            _crewLeftT = 0f;
            if (_crewA == null || _crewB == null) MakeCrew();
            // The hatch opens for the men to come up.
            _quarry.Hatch(true, false);
        }

        private void StepCrewWorld(float dt)
        {
            // Runs every frame whatever the step, so the men finish their moves under films and
            // after the finish.
            if (_quarry == null || _quarry.Root == null) return;
            var a = _aIs;
            var b = _bIs;
            Place(_crewA, ref a, ref _aT, true, dt);
            Place(_crewB, ref b, ref _bT, false, dt);
            _aIs = a;
            _bIs = b;
        }

        /// <summary>Her men come up one after the other with their hands up; once both are settled and
        /// he is by her hatch, he is asked the question.</summary>
        private void StepCrew(float dt)
        {
            // Timeline from landing: the first man rises at 0.6 s and speaks once he is up after
            // 0.9 s, the second rises at 2.8 s and speaks after 3.6 s.
            _crewT += dt;
            if (_aIs == Man.Below && _crewT > 0.6f) Rise(_crewA, ref _aIs, ref _aT);
            if (!_saidUp && _crewT > CatSwim && Up(_crewA)) { _saidUp = true; SwingJobs.Speak(CrewUp.clip, CrewUp.who, CrewUp.text); }
            if (_bIs == Man.Below && _crewT > OpenReach) Rise(_crewB, ref _bIs, ref _bT);
            if (!_saidDone && _crewT > 3.6f && Up(_crewB)) { _saidDone = true; SwingJobs.Speak(CrewDone.clip, CrewDone.who, CrewDone.text); }
            // Walking off before the question lets both men go below and ends the job as held.
            if (WalkedOff(dt, CrewLeftAt, CrewLeftFor))
            {
                SwingJobs.Note("carrier and sub · he went off her before the question: her crew let go");
                GoBelow(_crewA);
                GoBelow(_crewB);
                CrewOver();
                return;
            }
            SwingJobs.Objective("TAKE HER CREW");
            // The question waits for both men to be settled and at least 5.6 s; with no one
            // standing the job ends, and he must be within 11 m of the hatch for the question to
            // come.
            if (!(Settled(_crewA, _aIs) && Settled(_crewB, _bIs)) || _crewT < 5.6f) return;
            if (Standing(false) == null) { CrewOver(); return; }
            Vector3 hatch = _quarry.W(SwingJobCarrierQuarry.HatchLocal);
            if ((_motor.transform.position - hatch).sqrMagnitude > 11f * 11f) return;
            PlayAsk();
        }

        /// <summary>Out of reach of her for the given time.</summary>
        private bool WalkedOff(float dt, float at, float secs)
        {
            // The off-time counts only while he is beyond the given distance across the water, and
            // drops to zero as soon as he is back inside.
            Vector3 off = _quarry.Position - _motor.transform.position;
            off.y = 0f;
            _crewLeftT = off.sqrMagnitude > at * at ? _crewLeftT + dt : 0f;
            return _crewLeftT > secs;
        }

        private static bool Up(SwingActor a) => a != null && !a.Down;

        /// <summary>
        /// A missing or downed man counts as settled, so a kill does not hold the question up.
        /// </summary>
        private static bool Settled(SwingActor a, Man s) => a == null || a.Down || s == Man.Up || s == Man.Gone;

        /// <summary>One of her men still on his feet; with up, only one who has finished coming up.</summary>
        private SwingActor Standing(bool up)
        {
            // The pilot is preferred; with up, a man still on his way counts as not standing.
            if (Up(_crewA) && (!up || _aIs == Man.Up)) return _crewA;
            if (Up(_crewB) && (!up || _bIs == Man.Up)) return _crewB;
            return null;
        }

        private void Rise(SwingActor a, ref Man state, ref float t)
        {
            // Shows the man, ends his ghost state, raises his hands and restarts his timer at the
            // start of the rise.
            if (a == null || a.Down) return;
            state = Man.Rising;
            t = 0f;
            SwingReplay.Touch(a.transform);
            a.ghost = false;
            a.Show(true);
            a.HandsUp(true, 0.35f);
            SwingReplay.Touch(a.transform);
        }

        private void GoBelow(SwingActor a)
        {
            // A man still below or already gone goes straight to Gone. A pilot sent back while
            // still rising gets 0.8 s on his timer so the sail descent is skipped and he drops
            // straight from the hatch.
            if (a == null || a.Down) return;
            if (a == _crewA)
            {
                if (_aIs != Man.Gone && _aIs != Man.Below) { _aT = _aIs == Man.Rising ? 0.8f : 0f; _aIs = Man.Going; }
                else _aIs = Man.Gone;
            }
            else if (a == _crewB)
            {
                if (_bIs != Man.Gone && _bIs != Man.Below) { _bIs = Man.Going; _bT = 0f; }
                else _bIs = Man.Gone;
            }
            a.LookAway(0.1f);
        }

        private void Place(SwingActor m, ref Man state, ref float t, bool sail, float dt)
        {
            // Only visible states move; each man turns to face the player, or keeps his heading
            // without one.
            if (m == null || m.Down || state == Man.Below || state == Man.Gone) return;
            t += dt;
            float yaw = Yaw(m.Feet, _motor != null ? _motor.transform.position : m.Feet);
            switch (state)
            {
                case Man.Rising:
                {
                    // The rise eases over 0.9 s from the below mark to the hatch mark; the pilot
                    // then climbs, the second man stands at the hatch.
                    float p = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / CatSwim));
                    m.Place(_quarry.W(Vector3.Lerp(BelowMark, HatchMark, p)), yaw);
                    if (t >= CatSwim)
                    {
                        if (sail) { state = Man.Climbing; t = 0f; }
                        else Stand(m, ref state, HatchMark);
                    }
                    break;
                }
                case Man.Climbing:
                {
                    // Up onto the sail, with a little lift through the middle of the climb.
                    float p = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / CatSwim));
                    // The sine adds 0.18 m at the middle of the climb and none at either end.
                    Vector3 local = Vector3.Lerp(HatchMark, SailMark, p) + Vector3.up * (Mathf.Sin(p * Mathf.PI) * 0.18f);
                    m.Place(_quarry.W(local), yaw);
                    if (t >= CatSwim) Stand(m, ref state, SailMark);
                    break;
                }
                case Man.Up:
                {
                    Vector3 at = _quarry.W(sail ? SailMark : HatchMark);
                    // She may drift, so a standing man is put back on his mark once he is more
                    // than 2 cm (4e-4 squared metres) off it.
                    if ((m.Feet - at).sqrMagnitude > 4e-4f) { m.Place(at, m.Yaw); Look(m); }
                    break;
                }
                case Man.Going:
                {
                    // The pilot first takes 0.8 s down from the sail to the hatch; both then take
                    // 1 s from hatch to below, and on arrival are hidden again as Gone.
                    float up = sail ? 0.8f : 0f;
                    if (t < up)
                    {
                        float q1 = Mathf.SmoothStep(0f, 1f, t / up);
                        m.Place(_quarry.W(Vector3.Lerp(SailMark, HatchMark, q1) + Vector3.up * (Mathf.Sin(q1 * Mathf.PI) * 0.12f)), m.Yaw);
                    }
                    else
                    {
                        float q = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - up) / 1f));
                        m.Place(_quarry.W(Vector3.Lerp(HatchMark, BelowMark, q)), m.Yaw);
                        if (q >= 1f)
                        {
                            state = Man.Gone;
                            SwingReplay.Touch(m.transform);
                            m.HandsUp(false, 0.05f);
                            m.Show(false);
                            m.ghost = true;
                            SwingReplay.Touch(m.transform);
                        }
                    }
                    break;
                }
            }
        }

        private void Stand(SwingActor m, ref Man state, Vector3 mark)
        {
            // Places the man on his mark, keeps his heading and starts his look at the player.
            state = Man.Up;
            m.Place(_quarry.W(mark), m.Yaw);
            Look(m);
        }

        private void Look(SwingActor m)
        {
            if (m == null) return;
            // Each man starts looking after a random 0.05 to 0.3 s, at the player's head height,
            // or at his own head when there is no player.
            m.LookAt(() => _motor != null ? _motor.transform.position + Vector3.up * 1.5f : m.Head,
                UnityEngine.Random.Range(0.05f, 0.3f), 80f);
        }

        private static float Yaw(Vector3 from, Vector3 to)
        {
            // Heading in degrees about the vertical from the flat direction between the points: a
            // target due +x gives 90, due +z gives 0; points closer than 1 cm give 0.
            Vector3 d = to - from;
            d.y = 0f;
            return d.sqrMagnitude > 1e-4f ? Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg : 0f;
        }

        private void Answered()
        {
            // No pick counts as 1, letting them go; only 2 is the kill.
            int picked = _choice.Picked == 0 ? 1 : _choice.Picked;
            _choice.Close();
            // The choice closes first so it cannot stay on screen even when the step has moved on.
            if (_step != Step.Ask) return;
            if (picked == 2)
            {
                SwingJobs.Note("carrier and sub · her crew: KILL THEM");
                PlayHeld(false);
            }
            else
            {
                SwingJobs.Note("carrier and sub · her crew: LET THEM GO");
                PlayHeld(true);
            }
        }

        /// <summary>Kill leaves it in his hands: the step waits until her men are down or he walks off.</summary>
        private void KillBegin()
        {
            // Only from the question step; the walk-off timer restarts so the kill step measures
            // from here.
            if (_step != Step.Ask) return;
            _crewLeftT = 0f;
            Go(Step.Kill, "his hands");
        }

        private void StepKill(float dt)
        {
            // The step ends as soon as no one stands, and CrewOver picks the ending from the kill
            // count.
            if (Standing(false) == null) { CrewOver(); return; }
            // Walking off sends the living men below and ends the job.
            if (WalkedOff(dt, KillLeftAt, KillLeftFor))
            {
                SwingJobs.Note("carrier and sub · he went off her: the rest of her crew let go");
                GoBelow(_crewA);
                GoBelow(_crewB);
                CrewOver();
            }
        }

        /// <summary>Let: both men go below.</summary>
        private void LetOver()
        {
            // The film's end callback on a let; sends any man not already gone below and ends the
            // job.
            if (_step != Step.Ask) return;
            GoBelow(_crewA);
            GoBelow(_crewB);
            CrewOver();
        }

        private void CrewOver()
        {
            // Any kill brings the Colonel's reproach and the killed ending.
            if (_killed > 0) SwingJobs.Speak(KilledColonel.clip, KilledColonel.who, KilledColonel.text);
            Finish(_killed > 0 ? EndHeldKilled : EndHeld);
        }

        private void OnGUI()
        {
            // Drawn only on Repaint while the choice is open.
            if (Event.current.type != EventType.Repaint || !_choice.Open) return;
            GUI.depth = -62;
            // The singular wording applies when no man is fully up or one of the two is missing or
            // down.
            bool one = Standing(true) == null || !Up(_crewA) || !Up(_crewB);
            _choice.Draw(Screen.height * 0.62f, one ? "LET HIM GO" : "LET THEM GO",
                one ? "KILL HIM" : "KILL THEM", 1f);
        }

        /// <summary>The floor under her crew while she is held: her own colliders, else the sea level.</summary>
        public static bool FloorUnder(float x, float z, float maxY, out float under)
        {
            // Returns false unless her floor is on and she exists. Inside FloorRoom of her, in the
            // divided space, it reports the highest upward-facing hit on her own colliders, else
            // the sea surface there less 0.3, scaled back up by U.
            under = 0f;
            var q = _it != null && _it._floorOn ? _it._quarry : null;
            if (q == null || q.Root == null) return false;
            float bx = x / U, bz = z / U;
            Vector3 shipAt = q.Position;
            float dx = bx - shipAt.x, dz = bz - shipAt.z;
            if (dx * dx + dz * dz > FloorRoom * FloorRoom) return false;
            float top = (maxY + 2.5f) / U;
            // The ray starts 2.5 above maxY, both divided by U, and reaches 6 units down.
            int n = Physics.RaycastNonAlloc(new Vector3(bx, top, bz), Vector3.down, _floorHits, 6f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float u = float.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                var h = _floorHits[i];
                // Steep faces (normal.y under 0.5) and colliders that are not hers are ignored.
                if (h.normal.y < 0.5f || !q.Owns(h.collider)) continue;
                u = Mathf.Max(u, h.point.y);
            }
            under = u > float.NegativeInfinity ? u * U : (SwingJobCarrierSea.Sea + SwingOcean.HeightAt(bx, bz) - 0.3f) * U;
            return true;
        }

        // ── The films ─────────────────────────────────────────────────────────

        private static Color InkOf(string who)
        {
            // The villain's and the hero's speakers get their side colours; anyone else gets plain
            // ink.
            if (who == SharkMan) return SwingUI.VillainC;
            if (who == Colonel) return SwingUI.HeroC;
            return SwingUI.Ink;
        }

        private static float Say(List<SwingCutscene.Cue> cues, List<SwingCutscene.Line> lines, float at, Said s)
        {
            // Adds the line to the film and returns when it ends, so each next beat can start from
            // it.
            SwingJobs.FilmSay(cues, lines, at, s.clip, s.who, s.text, InkOf(s.who), out float len);
            return at + len;
        }

        private static SwingCutscene.Shot On(Transform t, float at, float len, Vector3 eye, Vector3 eyeTo, Vector3 look, float fov, string note)
        {
            // The camera glides from eye to eyeTo in t's space over len seconds of unscaled time
            // and keeps looking at t's look point. If t is destroyed the last positions are kept,
            // so a removed object does not break the shot.
            Vector3 first = t.TransformPoint(eye), forTo = t.TransformPoint(look);
            Vector3 lastEye = first, lastLook = forTo;
            float born = -1f;
            var s = SwingJobs.FilmShot(at, len, first, forTo, fov, note, () =>
            {
                if (t != null) lastLook = t.TransformPoint(look);
                return lastLook;
            });
            s.eyeTo = t.TransformPoint(eyeTo);
            s.lookTo = forTo;
            s.focus = Mathf.Max(4f, Vector3.Distance(first, forTo));
            s.aperture = 9f;
            s.lookOn = () =>
            {
                if (t != null) lastLook = t.TransformPoint(look);
                return lastLook;
            };
            s.eyeOn = () =>
            {
                // The glide starts on the first frame the shot asks for its eye, not when it is
                // built.
                if (born < 0f) born = Time.unscaledTime;
                float p = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.unscaledTime - born) / Mathf.Max(0.1f, len)));
                if (t != null) lastEye = t.TransformPoint(Vector3.Lerp(eye, eyeTo, p));
                return lastEye;
            };
            return s;
        }

        private void PlayIntro()
        {
            var say = _hero ? BriefHero : BriefVillain;
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            // Shot cuts follow the spoken lines. Example: a first line of 3.2 s makes brief 4.4
            // and the first cut at 2.42; a second line ending at 9.0 makes why 9.8 and the second
            // cut at 4.4 + 5.4 × 0.45 = 6.83.
            float brief = Say(cues, lines, 0.8f, say[0]) + 0.4f;
            float why = Say(cues, lines, brief + 0.2f, say[1]) + 0.8f;
            var ship = _ship.transform;
            float toCats = brief * 0.55f;
            float toSide = brief + (why - brief) * 0.45f;
            shots.Add(On(ship, 0f, toCats,
                new Vector3(62f, 3.5f, 152f), new Vector3(58f, 3.5f, 140f), new Vector3(0f, 10f, 5f), 40f, "THE TRANSPORT"));
            shots.Add(On(ship, toCats, toSide - toCats,
                new Vector3(9.5f, 10.7f, 14.5f), new Vector3(9.3f, 10.7f, 11.5f), new Vector3(4.6f, 10.1f, -6f), 40f, "THE CATS"));
            Transform near = null;
            float nearScale = 1f;
            if (_hero)
            {
                // The hero's last shot is a jet ready on a catapult near him, when there is one.
                var cat = SwingAircraft.ReadyOnCat(_motor.transform.position);
                if (cat != null) near = cat.transform;
            }
            else
            {
                // His sub, when it lies close by the old pier.
                if (SwingSub.OldPierFeet(out Vector3 pier))
                {
                    Vector3 off = SwingSub.Position - pier;
                    off.y = 0f;
                    // The villain's sub counts as close within 20 m (400 = 20 squared) across;
                    // when the pier lies on its +x side the shot is mirrored so the camera stands
                    // on the pier's side.
                    if (off.sqrMagnitude < 400f) near = SwingSub.Root;
                    if (near != null && near.InverseTransformPoint(pier).x > 0f) nearScale = -1f;
                }
            }
            if (near != null)
            {
                Vector3 quarter = _hero ? new Vector3(7.5f, 0.6f, 14f) : new Vector3(6.5f * nearScale, 2.2f, 9f);
                Vector3 heading = _hero ? new Vector3(0f, 0.6f, 1f) : new Vector3(0f, 1.4f, 0.8f);
                shots.Add(On(near, toSide, why - toSide, quarter, Vector3.Lerp(quarter, heading, 0.12f), heading, 42f,
                    _hero ? "THE CATAPULT" : "THE SUB"));
            }
            else
            {
                shots.Add(On(ship, toSide, why - toSide,
                    new Vector3(-48f, 6f, -120f), new Vector3(-44f, 6f, -112f), new Vector3(0f, 14f, -50f), 40f, "THE TRANSPORT, ASTERN"));
            }
            // The sound position is taken now from the player's feet and kept for the whole film.
            Vector3 ear = _motor.transform.position;
            _film = SwingCutscene.Play(Name, shots, cues, lines, () => ear, IntroOver).Fades(0.3f, 0.4f).Exposed();
        }

        /// <summary>The film after she is stopped: for the hero the sub dead in the water and her hatch,
        /// for the villain the transport settling with the cats aboard.</summary>
        private void PlayOutro()
        {
            // The first spoken line sets how long the opening shot lasts; sound is heard from the
            // camera, or the player without one.
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            float after = Say(cues, lines, 0.9f, _hero ? EndHero : EndVillain) + (_hero ? 0.5f : 0.4f);
            var cam = Camera.main;
            Vector3 ear = cam != null ? cam.transform.position : _motor.transform.position;
            if (_hero)
            {
                // Off her quarter and over the sea, looking down at her.
                Vector3 look = _quarry.Surface + Vector3.up * 1.2f;
                // The camera stands 19 m out and 12 m aft of her surface, 1.2 m above the look
                // point, and drifts 14% toward her.
                Vector3 eye = look + SwingJobCarrierSea.Out * 19f - SwingJobCarrierSea.Fwd * 12f + Vector3.up * 1.2f;
                var half = SwingJobs.FilmShot(0f, after, eye, look, 40f, "DEAD IN THE WATER", () => look);
                half.eyeTo = Vector3.Lerp(eye, look, 0.14f);
                half.lookTo = look;
                half.focus = Vector3.Distance(eye, look);
                half.aperture = 9f;
                shots.Add(half);
                // She is held where she is and her crew are made, below her shut hatch.
                _quarry.Hold();
                _quarry.Solid();
                _floorOn = true;
                MakeCrew();
                // A second shot on the hatch runs for the Colonel's order plus 1 s, with the
                // camera at sea level 1.1 m up off her side.
                float ask = Say(cues, lines, after + 0.2f, CrewColonel) + 1f;
                Vector3 hatch = _quarry.W(SwingJobCarrierQuarry.HatchLocal) + Vector3.up * 0.35f;
                Vector3 face = _quarry.W(new Vector3(6.5f, 0f, AskFrom));
                face.y = SwingJobCarrierSea.Sea + 1.1f;
                var tensed = SwingJobs.FilmShot(after, ask - after, face, hatch, FloorRoom, "HER HATCH", () => hatch);
                tensed.eyeTo = face + (hatch - face).normalized * 0.6f;
                tensed.lookTo = hatch;
                tensed.focus = Vector3.Distance(face, hatch);
                tensed.aperture = 4f;
                tensed.hand = 0.04f;
                shots.Add(tensed);
            }
            else
            {
                // Off her starboard quarter at the water, looking at her as she stops.
                _rest = _ship.RestDrop(12.5f);
                var ship = _ship;
                var t = ship.transform;
                Vector3 eye = t.TransformPoint(new Vector3(64f, 0f, -118f));
                Vector3 pan = t.TransformPoint(new Vector3(58f, 0f, -108f));
                eye.y = pan.y = SwingJobCarrierSea.Sea + 4f;
                Vector3 look = t.TransformPoint(new Vector3(0f, 12f, -46f));
                Vector3 lastLook = look;
                // The look point follows the ship while it exists and keeps the last one if it is
                // destroyed.
                Func<Vector3> lookOn = () =>
                {
                    if (ship != null) lastLook = ship.transform.TransformPoint(new Vector3(0f, 12f, -46f));
                    return lastLook;
                };
                var a = SwingJobs.FilmShot(0f, after, eye, look, 40f, "STOPPED", lookOn);
                a.eyeTo = pan;
                a.lookOn = lookOn;
                a.focus = Vector3.Distance(eye, look);
                a.aperture = 9f;
                a.hand = 0.05f;
                shots.Add(a);
                // The cats in their cages as the sea comes up.
                float movesOut = Say(cues, lines, after + 0.2f, SinkingShark) + 1f;
                shots.Add(On(t, after, movesOut - after,
                    new Vector3(9.5f, 10.7f, 14.5f), new Vector3(9.3f, 10.7f, 12f), new Vector3(4.6f, 9.8f, -12f), CatGone, "THE CATS, THE SEA COMING UP"));
                // She settles to her first drop over the film.
                cues.Add(new SwingCutscene.Cue { at = 0.05f, act = () =>
                {
                    // The settle cue fires 0.05 s in; the second argument is StartDrop over the
                    // film's rest, at least 4 s, for a slower sink in a longer film.
                    if (ship != null) ship.Settle(StartDrop, StartDrop / Mathf.Max(4f, movesOut - 1f), _rest);
                } });
                ear = eye;
            }
            // OutroOver runs when this film ends and chooses the deck or the cages.
            _film = SwingCutscene.Play(Name, shots, cues, lines, () => ear, OutroOver).Fades(0.3f, 0.3f).Exposed();
            // His jet flies itself through the film, so it cannot be skipped.
            if (_hero && SwingAircraft.Flown != null) _film.noSkip = true;
        }

        /// <summary>The question: a crewman asks what happens to them, and the choice opens.</summary>
        private void PlayAsk()
        {
            // The question is asked by a man who has finished coming up; with none left it ends
            // the job.
            var face = Standing(true);
            if (face == null) { CrewOver(); return; }   // nobody left standing to ask
            Go(Step.Ask, "the question");
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            Vector3 look = face.Head;
            Vector3 me = _motor.transform.position + Vector3.up * 1.62f;
            // The camera sits by his eyes, 1.62 m above his feet, moved toward the man by 0.6 m or
            // less, and at most 30% of the gap when they are close.
            Vector3 eye = me + (look - me).normalized * Mathf.Min(0.6f, Vector3.Distance(me, look) * 0.3f);
            SwingJobs.FilmSay(cues, lines, 0.5f, CrewAsk.clip, CrewAsk.who, CrewAsk.text, InkOf(CrewAsk.who), out float askLen);
            // The choice opens 0.3 s after the line ends; the film's end callback Answered reads
            // whatever was picked.
            float cardedAt = 0.5f + askLen + 0.3f;
            var close = SwingJobs.FilmShot(0f, cardedAt + 1.6f, eye, look, 34f, "THE BRIDGE", () => look);
            close.eyeTo = eye + (look - eye).normalized * 0.35f;
            close.lookTo = look;
            close.hand = 0.04f;
            close.focus = Vector3.Distance(eye, look);
            close.aperture = OpenReach;
            shots.Add(close);
            // The choice opens once the line is said, and the film waits for the answer.
            cues.Add(new SwingCutscene.Cue { at = cardedAt, act = () => { _choice.Begin(); } });
            _film = SwingCutscene.Play("CARRIER AND SUB: her crew", shots, cues, lines, () => look, Answered).Fades(0.35f, 0.01f)
                .WaitAt(cardedAt + 0.8f, () => _choice.Picked != 0).Exposed();
            _film.noSkip = true;
        }

        /// <summary>His answer: on LET both men go below and the hatch shuts, with the Colonel's line;
        /// on KILL the shot holds on them with their hands up and it is left to him.</summary>
        private void PlayHeld(bool let)
        {
            // Both answers use one shot on the hatch from her other side; only on let do the cues
            // add the men going below, the hatch closing at 4.4 s and the Colonel's line.
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            Vector3 look = _quarry.W(SwingJobCarrierQuarry.HatchLocal) + Vector3.up * CatSwim;
            Vector3 face = _quarry.W(new Vector3(-7.5f, 0f, 6f));
            face.y = SwingJobCarrierSea.Sea + 1.4f;
            float len = 4.4f;
            if (let)
            {
                cues.Add(new SwingCutscene.Cue { at = 0.3f, act = () => GoBelow(_crewB) });
                cues.Add(new SwingCutscene.Cue { at = 1.3f, act = () => GoBelow(_crewA) });
                cues.Add(new SwingCutscene.Cue { at = 4.4f, act = () => { if (_quarry != null) _quarry.Hatch(false, false); } });
                float said = Say(cues, lines, 1.6f, LetColonel);
                // The let film lasts the Colonel's line plus 1.2 s, and no less than 5.4 s, so the
                // hatch cue at 4.4 s always plays.
                len = Mathf.Max(said + 1.2f, 5.4f);
            }
            var shot = SwingJobs.FilmShot(0f, len, face, look, 32f, let ? "BELOW" : "THEIR HANDS UP", () => look);
            shot.eyeTo = face + (look - face).normalized * 0.8f;
            shot.lookTo = look;
            shot.hand = 0.04f;
            shot.focus = Vector3.Distance(face, look);
            shot.aperture = 5f;
            shots.Add(shot);
            // The film's end hands over to LetOver or to KillBegin, which leaves the men on deck
            // with their hands up for him to deal with.
            _film = SwingCutscene.Play(Name + (let ? ": let go" : ": held"), shots, cues, lines, () => look,
                let ? (Action)LetOver : KillBegin).Fades(0.3f, 0.35f).Exposed();
        }
    }
}
