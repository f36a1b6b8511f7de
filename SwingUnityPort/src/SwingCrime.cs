/*
 * Stages and runs at most one background street crime at a time, from a single component created
 * after the first scene load. Update counts `_next` down while nothing is Busy. Begin then picks a
 * kind and a spot, has the opponent director spawn the crew, and StageScene builds the props,
 * bystanders and starting poses. While `_on`, SceneTick runs the tick for the current kind, then
 * the down, getaway, follow and marker steps. A crime ends through Stopped, GotAway or a
 * stand-down; each calls End and then SceneStopped or SceneStrike. Props, the parked car and past
 * getaway rides are queued and removed later by SceneAfter once unseen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Background street crimes. Every so often a hold-up, a mugging, a gang fight or a
    /// carjacking is staged somewhere away from the player, with its own crooks, bystanders
    /// and props. The player can go and stop it; otherwise the crooks get away and the
    /// scene is cleared once nobody can see it.
    /// </summary>
    public sealed class SwingCrime : MonoBehaviour
    {
        /// <summary>
        /// Scale between transform positions and the units used by opponent anchors, traffic lane
        /// and position values and city queries: multiply by U to go into those units, divide to
        /// come back.
        /// </summary>
        const float U = 6.76f;
        /// <summary>
        /// The single instance, set by Boot and by Awake; every static accessor returns a neutral
        /// value while it is null.
        /// </summary>
        static SwingCrime _it;

        /// <summary>
        /// Folded into StoryLets together with the other running modes that keep crimes off.
        /// </summary>
        public static bool InStory = true;

        /// <summary>
        /// True from a successful Begin until End.
        /// </summary>
        bool _on;
        string _name = "";
        /// <summary>
        /// Seconds until the next start attempt, counted down only while no crime runs and Busy is
        /// false; 30 at launch.
        /// </summary>
        float _next = 30f;
        /// <summary>
        /// Set only when this crime placed the waypoint, so End and Follow touch only a waypoint it
        /// owns.
        /// </summary>
        bool _pinned;
        /// <summary>
        /// Latches once the distance check in Update drops below MarkedAt; only then does a stopped
        /// crime count as the player's good deed.
        /// </summary>
        bool _heThere;
        /// <summary>
        /// Seconds since Begin; checked against WarnAt and LeftTooLong.
        /// </summary>
        float _t;
        /// <summary>
        /// Live point for the waypoint and distance checks, in transform space; Follow moves it
        /// onto a runner or the getaway car.
        /// </summary>
        Vector3 _site;
        /// <summary>
        /// Opponents spawned for this crime; members leave the list as they escape on foot or are
        /// swapped for a driver in the getaway car.
        /// </summary>
        readonly List<SwingOpponent> _crew = new List<SwingOpponent>(6);
        SwingOpponentDirector _dir;
        SwingPlayerMotor _motor;
        /// <summary>
        /// Unscaled time of the next lookup retry for the director and motor.
        /// </summary>
        float _findAt;

        // Shirts of the two crews in a gang fight
        const int RedTee = 0;
        /// <summary>
        /// Shirt indices written to teeIdx in StageFight, so the two crews can be told apart.
        /// </summary>
        const int GreenTee = 5;

        /// <summary>
        /// The rest of the class compares these texts directly, and Begin forces "MUGGING" and
        /// "GANG FIGHT" by literal, so the entries must keep exactly this spelling.
        /// </summary>
        static readonly string[] Kinds =
        {
            "HOLD-UP",      // a robber at a shop front, with lookouts
            "MUGGING",      // one mugger and his victim
            "GANG FIGHT",   // two crews fighting each other
            "CARJACKING",   // a car at the kerb, its driver hauled out
        };

        /// <summary>
        /// Compass colours: CDanger for alerts and warnings, CGood for a stopped crime, CDim for a
        /// getaway.
        /// </summary>
        static readonly Color CDanger = new Color(1f, 0.36f, 0.3f);
        static readonly Color CGood = new Color(0.42f, 0.9f, 0.52f);
        static readonly Color CDim = new Color(0.8f, 0.82f, 0.86f);

        // The getaway
        const float RunSpeed = 27f;

        // How often he reconsiders which way he is going.
        const float RunTurnEvery = 0.45f;

        // A runner is gone once he is this far off and out of sight. See CarGoneAt.
        const float RunGoneAt = 85f;
        // A car that drives off is sent farther before it is written off.
        const float CarGoneAt = 170f;
        const float RunsAfter = 3f;

        // Gang fight
        const float FightHit = 0.08f;
        /// <summary>
        /// Damage of a swing that lands in FightTick; FightHit is the chance that a detected swing
        /// lands at all.
        /// </summary>
        const float FightDamage = 26f;
        /// <summary>
        /// Seconds with no blow landed, while the player is within MarkedAt, before FightTick
        /// forces one.
        /// </summary>
        const float FightQuiet = 4.5f;

        /// <summary>
        /// After 240 s, GotAway is called if the nearest player is beyond MarkedAt; WarnAt gives a
        /// 40 s earlier warning when beyond 110.
        /// </summary>
        const float LeftTooLong = 240f;
        const float WarnAt = 200f;
        /// <summary>
        /// Seconds a carjacker has, from the start of the haul-out, to reach the door before he
        /// gives up and runs.
        /// </summary>
        const float DoorBy = 9f;
        /// <summary>
        /// Seconds the getaway car may crawl below speed 4 before the jacker is thrown out.
        /// </summary>
        const float JamFor = 20f;

        /// <summary>
        /// Within this flat distance of the stage the crooks stop holding their poses; a runner
        /// this close is never written off, whatever his age.
        /// </summary>
        const float LetGoAt = 38f;
        /// <summary>
        /// Range for pleas and thanks, for the carjacking to start, and for deciding whether a
        /// jammed car counts as stopped.
        /// </summary>
        const float HeardAt = 60f;
        /// <summary>
        /// Range for crook markers and for counting the crime as reached; beyond it, gang fight
        /// blows are held off.
        /// </summary>
        const float MarkedAt = 150f;
        /// <summary>
        /// Seconds from a stopped crime until its scene is struck.
        /// </summary>
        const float GoneAfter = 25f;
        /// <summary>
        /// Index into Looks used for the clerk; StageMugging draws victims from indices 0 to 3
        /// only.
        /// </summary>
        const int ClerkLook = 4;

        /// <summary>
        /// Local x of the shop door, shared by BuildShop and StageHoldUp so the clerk stands in the
        /// doorway that is built.
        /// </summary>
        const float DoorX = 1.45f;

        /// <summary>
        /// A queued kind for Begin to take; it is cleared only after a spot is found, so a failed
        /// attempt keeps it.
        /// </summary>
        internal static string NextKind;

        Ride _ride;
        Transform _bag;
        /// <summary>
        /// The crook who takes the bag in a hold-up; the others are lookouts.
        /// </summary>
        SwingOpponent _robber;
        /// <summary>
        /// World point at the parked car's driver side, on the pavement; the jacker walks here
        /// before DriveOff.
        /// </summary>
        Vector3 _door;
        Vector3 _pavementWay;
        /// <summary>
        /// Set once the player joins a gang fight; from then on FightTick does nothing more.
        /// </summary>
        bool _joined;
        /// <summary>
        /// Set when the driver has been pulled or thrown out, so the haul-out runs once; also gates
        /// the driver's thanks.
        /// </summary>
        bool _driverOut;
        /// <summary>
        /// Time of the last blow in a gang fight, or of the moment the player was last beyond
        /// MarkedAt.
        /// </summary>
        float _hitAt;
        bool _warned;

        /// <summary>
        /// The parked car of a carjacking until DriveOff takes it or SceneStrike hands it over for
        /// removal.
        /// </summary>
        SwingTraffic.Car _car;
        /// <summary>
        /// Parent of every prop and bystander of the current scene, so the whole scene can be put
        /// away as one.
        /// </summary>
        Transform _sceneRoot;
        AudioSource _voice;
        /// <summary>
        /// While true, crooks keep their staged poses and the victim keeps pleading; the kind's
        /// tick clears it on proximity or contact.
        /// </summary>
        bool _holding;
        bool _pleaded;
        /// <summary>
        /// Fixed point the scene was staged at, in transform space; unlike `_site`, it never
        /// follows a runner.
        /// </summary>
        Vector3 _stagedAt;
        float _pleaAt;
        /// <summary>
        /// How many of the Looks have been warmed; Painted needs all of them.
        /// </summary>
        int _warmed;
        /// <summary>
        /// Wall point found by SpotFor and consumed by StageHoldUp.
        /// </summary>
        Vector3 _wall;

        readonly List<Run> _runs = new List<Run>(4);
        readonly List<Ride> _ridesLeft = new List<Ride>(2);
        readonly List<SwingOpponent> _red = new List<SwingOpponent>(3);
        readonly List<SwingOpponent> _green = new List<SwingOpponent>(3);
        /// <summary>
        /// Health snapshot per crook; a drop of more than 0.5 below it counts as a hit.
        /// </summary>
        readonly Dictionary<SwingOpponent, float> _was = new Dictionary<SwingOpponent, float>(6);
        /// <summary>
        /// Last recoil value per crook, so FightTick can spot the rising edge of a swing.
        /// </summary>
        readonly Dictionary<SwingOpponent, float> _kick = new Dictionary<SwingOpponent, float>(6);
        /// <summary>
        /// Time the hold-up lookouts were released; -1 means not yet, or the robber has already
        /// run.
        /// </summary>
        float _actAt = -1f;
        /// <summary>
        /// Starts far in the past so PoliceFiring is false until a cop is actually seen firing.
        /// </summary>
        float _copFiredAt = -99f;
        readonly List<SwingActor> _people = new List<SwingActor>(2);
        /// <summary>
        /// Scenes struck but not yet removed, each waiting to be unseen.
        /// </summary>
        readonly List<Left> _left = new List<Left>(4);
        /// <summary>
        /// Time at which a stopped scene is struck; -1 when none is pending, which is also when
        /// WarmLooks is allowed to run.
        /// </summary>
        float _sceneGoesAt = -1f;
        float _walkAt = -1f;

        /// <summary>
        /// Built once by ShopMaterials or MakeBag and shared by every crime afterwards.
        /// </summary>
        static Material[] _paint;
        static Material[] _goods;
        static Material _cream;
        static Material _room;
        static Material _shelf;
        static Material _dark;
        static Material _metal;
        static Material _leather;
        static Material _shopText;
        static Font _shopFont;

        /// <summary>
        /// Kinds handed to SpawnParkedShell for the carjacked car.
        /// </summary>
        static readonly string[] CarKinds = { "sedan", "compact", "coupe", "wagon", "luxury", "suv" };

        // Turns, in radians, a runner weighs each time he reconsiders.
        static readonly float[] RunTurns = { 0f, 0.5f, -0.5f, 1.05f, -1.05f, 1.57f, -1.57f, 2.4f, -2.4f };

        /// <summary>
        /// Outfit preset and skin colour per bystander look, used by Look(i) and warmed in index
        /// order.
        /// </summary>
        static readonly (int outfit, string skin)[] Looks =
        {
            (17, "#E8C4A0"),
            (35, "#3E2A1E"),
            (25, "#E0B898"),
            (38, "#B97854"),
            (13, "#C68E6A"),
        };

        /// <summary>
        /// ShopNames and ShopPaint are picked with the same random index in BuildShop, so both must
        /// keep the same length.
        /// </summary>
        static readonly string[] ShopNames = { "CORNER MARKET", "DELI  &  GROCERY", "LIQUOR", "PHARMACY" };

        static readonly Color[] ShopPaint =
        {
            new Color(0.07f, 0.3f, 0.17f),
            new Color(0.55f, 0.12f, 0.1f),
            new Color(0.11f, 0.17f, 0.38f),
            new Color(0.05f, 0.36f, 0.36f),
        };

        static readonly Color[] Goods =
        {
            new Color(0.85f, 0.2f, 0.15f),
            new Color(0.95f, 0.72f, 0.15f),
            new Color(0.2f, 0.55f, 0.25f),
            new Color(0.2f, 0.4f, 0.8f),
            new Color(0.42f, 0.22f, 0.1f),
        };

        /// <summary>
        /// State of one crook getting away on foot: current flat heading, last anchor for stall
        /// detection, start time, time left until the next rethink, seconds spent barely moving,
        /// whether the warning was shown, and the carried bag if any.
        /// </summary>
        sealed class Run
        {
            public SwingOpponent o;
            public Vector3 dir;
            public Vector3 last;
            public float at;
            public float think;
            public float still;
            public bool warned;
            public Transform bag;
        }

        sealed class Ride
        {
            public SwingTraffic.Car car;
            public SwingCabCrew.Seat seat;
            public int gen;
            public float at;
            public float looseAt;
            public float jam;
            public bool warned;
            public Vector3 outward;
            public bool died;
            public bool waits;
        }

        /// <summary>
        /// A struck scene's props and parked car, kept until nobody can see them; waits marks the
        /// removal callbacks as registered.
        /// </summary>
        sealed class Left
        {
            public Transform root;
            public SwingTraffic.Car car;
            public bool waits;
        }

        /// <summary>
        /// True only when the story allows crimes and no skydive, store fire, ring run or lent-save
        /// state is active.
        /// </summary>
        static bool StoryLets { get { return InStory && !SwingSaveGame.Lent && SwingStoryGuide.CrimesBelong && !SwingStoreFire.Running && !SwingSkydive.Running && SwingRingRun.Now == null; } }
        public static bool Active { get { return _it != null && _it._on; } }
        public static Vector3 Site { get { return _it != null ? _it._site : Vector3.zero; } }
        public static string Name { get { return _it != null ? _it._name : ""; } }

        /// <summary>
        /// Runs after the first scene load and makes one persistent instance unless one already
        /// exists in the scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (FindFirstObjectByType<SwingCrime>() != null) return;
            var go = new GameObject("~SwingCrime");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingCrime>();
        }

        void Awake() { _it = this; }

        /// <summary>
        /// True while another mode has the player, while in space or director mode, while enemies
        /// are off outside story, or while the director or motor is missing. No new crime starts
        /// then, and in story mode a running one is struck.
        /// </summary>
        bool Busy()
        {
            if (SwingNet.Following) return true;
            if (SwingSideJobs.Running) return true;
            if (SwingJobs.Running) return true;
            if (SwingHomeScreen.HudSuppressed) return true;
            if (SwingCourseMission.Running) return true;
            if (SwingRangeMission.Running) return true;
            if (SwingOverwatch.Running) return true;
            // In space there is nothing of this world to crash into.
            if (SwingSpace.InSpace || SwingDirector.On) return true;
            if (_dir == null || (!_dir.enemiesEnabled && !SwingSaveGame.InStory)) return true;
            return _motor == null;
        }

        void Update()
        {
            // The director and motor may appear after this object does, so they are looked up
            // again every 2 unscaled seconds until both are found.
            if (_dir == null || _motor == null)
            {
                if (Time.unscaledTime > _findAt)
                {
                    _findAt = Time.unscaledTime + 2f;
                    if (_dir == null) _dir = FindFirstObjectByType<SwingOpponentDirector>();
                    if (_motor == null) _motor = FindFirstObjectByType<SwingPlayerMotor>();
                }
            }
            float dt = Time.deltaTime;

            // Before the Busy() gate: what a finished scene left behind has to be
            // cleared up even while crimes are stood down.
            if (_motor != null) SceneAfter();

            // In story mode a running crime is struck as soon as the story no longer lets it run.
            if (SwingSaveGame.InStory && (!StoryLets || Busy()))
            {
                // A running crime is struck only outside cutscenes and title cards; during one it
                // carries on below and is struck on a later frame.
                if (_on && _dir != null && !SwingCutscene.Playing && !SwingTitleCard.Up)
                {
                    Step("the story moved on");
                    RetireCrew(); End(); SceneStrike(); _next = UnityEngine.Random.Range(35f, 70f);
                    return;
                }
                // In story mode with no crime running, nothing may start, so the frame ends here.
                if (!_on) return;
            }

            if (!_on)
            {
                if (Busy()) return;
                _next -= dt;
                if (_next > 0f) return;

                // A failed start retries after 6 s instead of a full random wait.
                if (!Begin())
                {
                    // Nowhere suitable this time. Try again shortly rather than not at all.
                    _next = 6f;
                }
                return;
            }

            // A crime is in progress.
            if (_dir == null || (!_dir.enemiesEnabled && !SwingSaveGame.InStory))
            {
                if (_dir != null) RetireCrew();
                End();
                SceneStrike();
                return;
            }
            _t += dt;

            // Did he actually get there?
            if (!_heThere)
            {
                // Distance checks pass SwingNet.NearestFlat the local player's flat distance and
                // compare its result; once that is under MarkedAt, the crime counts as reached.
                float att = SwingNet.NearestFlat(_site,
                    Flat(_motor.transform.position - _site));
                if (att < MarkedAt) _heThere = true;
            }

            // The per-kind tick can end the crime through Stopped or GotAway, hence the check
            // right after it.
            SceneTick(dt);

            // The scene can end the thing itself.
            if (!_on) return;

            // Nobody counts as up and no getaway car is running, so the crime is stopped.
            if (!AnyUp() && _ride == null)
            {
                Stopped();
                return;
            }
            // Warned once: after WarnAt seconds with the nearest player beyond 110.
            if (!_warned && _t > WarnAt && SwingNet.NearestFlat(_site,
                    Flat(_motor.transform.position - _site)) > 110f)
            {
                _warned = true;
                SwingCompass.Say("THEY'RE GETTING AWAY  ·  " + _name, CDanger, 4f);
                Step("warned: they're getting away");
            }
            if (_t > LeftTooLong && SwingNet.NearestFlat(_site,
                    Flat(_motor.transform.position - _site)) > MarkedAt)
            {
                GotAway();
            }
        }

        /// <summary>
        /// Starts a crime between the given distances. If one is already running,
        /// that one counts and nothing new is started.
        /// </summary>
        public static bool CallIn(float nearSrc, float farSrc)
        {
            if (_it == null) return false;
            if (_it._on) return true;
            if (_it._dir == null || _it._motor == null || !_it._dir.enemiesEnabled) return false;
            return _it.Begin(nearSrc, farSrc);
        }

        /// <summary>
        /// Default search ring for the spot, in scaled units around the chosen centre.
        /// </summary>
        bool Begin() { return Begin(1700f, 4700f); }

        /// <summary>
        /// A mission is about to need everybody's attention: the running crime is called off.
        /// </summary>
        public static void StandDown()
        {
            if (_it == null || !_it._on || _it._dir == null) return;
            _it.RetireCrew();
            UnityEngine.Debug.Log("[SWING] crime · " + _it._name + ": stood down for a mission");
            _it.End();
            _it.SceneStrike();
            _it._next = UnityEngine.Random.Range(35f, 70f);
        }

        /// <summary>
        /// Brings the next crime forward to within the given number of seconds.
        /// </summary>
        public static void Soon(float seconds = 12f)
        {
            if (_it != null && !_it._on) _it._next = Mathf.Min(_it._next, seconds);
        }

        /// <summary>
        /// In story mode, before the GUNNER ability has been won.
        /// </summary>
        static bool Unarmed { get { return SwingSaveGame.InStory && !SwingAbilityWheel.StoryHas("GUNNER"); } }

        /// <summary>
        /// Picks a kind, finds a spot, spawns and stages the crew, then announces the crime.
        /// Returns false without side effects beyond vanishing any partly spawned crew.
        /// </summary>
        bool Begin(float nearSrc, float farSrc)
        {
            // Player position in scaled units; FocusOf receives it by ref with a random index, and
            // the possibly changed p is the centre of the spot search.
            Vector3 p = _motor.transform.position * U;
            float facing = 0f;
            SwingNet.FocusOf(UnityEngine.Random.Range(0, 64), ref p, ref facing);

            // A queued kind is taken first; an unarmed player only gets muggings.
            string kind;
            // When unarmed, a queued NextKind is ignored but stays queued.
            if (!Unarmed)
                kind = NextKind ?? Kinds[UnityEngine.Random.Range(0, Kinds.Length)];
            else
                kind = "MUGGING";
            // SwingNet.InRoom rules out carjackings.
            if (kind == "CARJACKING" && SwingNet.InRoom) kind = "MUGGING";

            // Until the bystanders' looks are warmed up only a gang fight, which needs none, is staged.
            if (!Painted)
            {
                if (Unarmed) return false;
                kind = "GANG FIGHT";
            }

            // SpotFor may turn a hold-up or carjacking into a mugging when no fitting place turns
            // up.
            var spot = SpotFor(ref kind, p, nearSrc, farSrc);
            if (!spot.HasValue) return false;
            NextKind = null;

            int n = CrewFor(kind);
            // At least two of them, or there is no crew and not much of a crime.
            if (_dir.StageCrime(spot.Value, n, _crew, p) < Mathf.Min(2, n))
            {
                foreach (var o in _crew) _dir.Vanish(o);
                _crew.Clear();
                return false;
            }

            foreach (var o in _crew)
            {
                Tidy(o);
                o.crimeMan = true;
            }

            // StageScene overwrites `_site` with its own staged point straight after.
            _site = spot.Value / U;
            _name = kind;
            _on = true;
            _t = 0f;
            _heThere = false;
            _warned = false;
            // Down times left from an earlier crime would otherwise count against the new crew.
            _downFor.Clear();

            StageScene(spot.Value);

            // Pin a waypoint unless one is already set or a story is running.
            _pinned = !SwingWaypoint.Active && !SwingSaveGame.InStory;
            if (_pinned) SwingWaypoint.Set(_site.x * U, _site.z * U, _name.ToLowerInvariant());

            // Rounded to tens for the alert: 1734 gives 173.4, rounded to 173, shown as 1730 M.
            float dist = Flat(_motor.transform.position - _site);
            SwingCompass.Say("⚠  " + _name + " IN PROGRESS  ·  "
                + Mathf.RoundToInt(dist / 10f) * 10 + " M", CDanger, 5f);
            SwingSfx.Ui("crime_alert");
            UnityEngine.Debug.Log("[SWING] crime · " + _name + " with " + _crew.Count
                + " crooks, " + dist.ToString("0") + " m off");
            SwingNet.CrimeCalled(_name, _site);
            return true;
        }

        /// <summary>
        /// Credits the stop, then lets the victim thank the player and leave through SceneStopped
        /// instead of striking the scene now.
        /// </summary>
        void Stopped()
        {
            SwingCompass.Say("CRIME STOPPED  ·  " + _name, CGood, 4f);
            SwingSfx.Ui("finish");
            // It counts as your doing only if you got there.
            if (_heThere) SwingMorality.Help(1f, "crime stopped", false);
            SwingGoals.Count("crime", 1);
            SwingGoals.Xp(100);

            Step("stopped");
            SceneStopped();
            End();
            _next = UnityEngine.Random.Range(35f, 70f);
        }

        /// <summary>
        /// Sends every remaining crook away, strikes the scene, and waits a shorter 25 to 50 s
        /// before the next crime.
        /// </summary>
        void GotAway()
        {
            RetireCrew();
            SwingCompass.Say("THEY GOT AWAY  ·  " + _name, CDim, 3.5f);
            Step("they got away");

            End();
            SceneStrike();
            _next = UnityEngine.Random.Range(25f, 50f);
        }

        /// <summary>
        /// Clears only a waypoint with this crime's label and this crime's pin, tidies dead crew,
        /// retires the living ones, then resets the acts.
        /// </summary>
        void End()
        {
            if (_pinned && SwingWaypoint.Active
                && SwingWaypoint.Label == _name.ToLowerInvariant())
                SwingWaypoint.Clear();
            _pinned = false;

            // Anyone alive who is still on the crew goes home.
            foreach (var o in _crew)
            {
                if (o != null)
                {
                    // Dead or removed crooks are only tidied; Retire would return for them anyway.
                    if (o.Dead || o.corpseRemoved)
                    {
                        Tidy(o);
                    }
                    else Retire(o);
                }
            }
            _crew.Clear();
            ActsEnd();

            _on = false;
        }

        static float Flat(Vector3 d) { return new Vector2(d.x, d.z).magnitude; }

        /// <summary>
        /// Logs each change with the local player position, the site, the flat distance between
        /// them and the running time.
        /// </summary>
        void Step(string what)
        {
            // Where he was, where it was, and how long it has run, each time the crime changes.
            Vector3 at = _motor != null ? _motor.transform.position : Vector3.zero;
            UnityEngine.Debug.Log("[SWING] crime · " + _name + ": " + what
                + " · him at " + at.ToString("F1") + ", it at " + _site.ToString("F1")
                + ", " + Flat(at - _site).ToString("0") + " m, " + _t.ToString("0") + " s in");
        }

        /// <summary>
        /// Seconds each crook has spent not in the "stand" state; cleared whenever he stands again.
        /// </summary>
        readonly Dictionary<SwingOpponent, float> _downFor = new Dictionary<SwingOpponent, float>(6);

        /// <summary>
        /// How long a crook may stay down before he no longer counts as up.
        /// </summary>
        const float DownForGood = 20f;

        /// <summary>
        /// Adds dt for every living crook not standing and logs once when he crosses DownForGood:
        /// at d = 19.99 and dt = 0.02 the sum reaches 20.01 and the line is written; on later
        /// frames d is already past 20.
        /// </summary>
        void DownTick(float dt)
        {
            for (int i = 0; i < _crew.Count; i++)
            {
                var o = _crew[i];
                if (o == null || o.Dead || o.corpseRemoved) continue;
                if (o.state == "stand") { _downFor.Remove(o); continue; }

                float d; _downFor.TryGetValue(o, out d);
                _downFor[o] = d + dt;
                if (d < DownForGood && d + dt >= DownForGood)
                    Step("one of them can't get up: out of it");
            }
        }

        void ActsEnd()
        {
            _runs.Clear(); _red.Clear(); _green.Clear(); _was.Clear(); _kick.Clear();
            if (_ride != null) { _ridesLeft.Add(_ride); _ride = null; }
            _actAt = -1f; _joined = false; _driverOut = false;
            _robber = null;
        }

        /// <summary>
        /// Hands a crook back to his ordinary behaviour.
        /// </summary>
        static void Tidy(SwingOpponent o)
        {
            if (o == null) return;
            o.hunts = null;
            o.armyHold = false;
            o.armyPin = false;
            o.armyGo = null;
            o.armyGoSpeed = 16f;
            if (o.tac == "flee") { o.tac = ""; o.tacT = 0f; }
            o.broke = false;
            o.tgtCd = 0f;
        }

        /// <summary>
        /// Counts a crook as standing when he is alive and either held by no web or already back in
        /// the "stand" state.
        /// </summary>
        static bool Standing(SwingOpponent o)
        {
            return o != null && !o.corpseRemoved && !o.Dead
                && (SwingCombatWeb.HeldCountFor(o) <= 0
                || o.state == "stand");
        }

        /// <summary>
        /// A crook counts as up when Standing holds and he has not been down for DownForGood. One
        /// who lies unheld on the ground passes Standing, so only the 20 s limit stops him from
        /// keeping the crime running.
        /// </summary>
        bool AnyUp()
        {
            for (int i = 0; i < _crew.Count; i++)
                if (Standing(_crew[i]))
                {
                    float d;
                    if (!_downFor.TryGetValue(_crew[i], out d) || d < DownForGood) return true;
                }
            return false;
        }

        /// <summary>
        /// Whether he has been hurt, held or knocked down.
        /// </summary>
        bool Touched(SwingOpponent o)
        {
            if (o == null || o.Dead || o.corpseRemoved || o.state != "stand" || SwingCombatWeb.HeldCountFor(o) > 0) return true;
            float was;
            return _was.TryGetValue(o, out was) && o.health < was - 0.5f;
        }
        bool AnyTouched()
        {
            for (int i = 0; i < _crew.Count; i++) if (Touched(_crew[i])) return true;
            return false;
        }

        /// <summary>
        /// Sends a crook off the way he is facing; he is removed once nobody can see him.
        /// </summary>
        void Retire(SwingOpponent o, bool stands = true)
        {
            if (o == null || o.Dead || o.corpseRemoved) return;
            Vector3 away = Flatten(o.forward);
            o.crimeMan = true;
            o.armyHold = true;
            o.tac = "";
            o.broke = false;

            if (stands) { o.armyGo = null; o.armyPin = true; }

            // The mark is kept so the unseen callback can tell whether anything gave him a new
            // target meanwhile.
            Vector3 mark = o.anchor + away * 600f + Vector3.up * 9.137f;
            o.hunts = mark;
            o.tgtCd = 0f;

            var dir = _dir;
            // Runs once SwingUnseen.Of reports him out of view; a crook no longer marked crimeMan,
            // dead, or hunting something else is left alone.
            SwingUnseen.When(() => SwingUnseen.Of(o), () =>
            {
                if (dir == null || !o.crimeMan || o.Dead || o.corpseRemoved) return;
                if (!o.hunts.HasValue || o.hunts.Value != mark) return; // met somebody on the way
                Tidy(o);
                dir.Vanish(o);
            }, null, null);
        }

        void RetireCrew()
        {
            // Copied first: retiring can reach back into this list.
            var left = _crew.ToArray();
            _crew.Clear();
            foreach (var o in left) Retire(o);
        }

        /// <summary>
        /// The mugger lets go once a player is within LetGoAt or a crook is touched. The victim
        /// pleads and drops his hands, and the mugger runs with the bag.
        /// </summary>
        void MuggingTick(float near)
        {
            if (!_holding || _crew.Count == 0 || (near >= LetGoAt && !AnyTouched())) return;
            _holding = false;
            Step(near < LetGoAt ? "he's close: the mugger goes" : "touched: the mugger goes");

            var mugger = _crew[0];
            if (!Standing(mugger)) return;
            if (_people.Count > 0 && !_people[0].Down)
            {
                var victim = _people[0];
                Plead(victim.Head);
                victim.HandsUp(false, 0.9f);
                victim.LookAt(() => mugger.anchor / U + Vector3.up * 1.3f, 0f, 75f);
            }
            StartRun(mugger, _bag);
        }

        /// <summary>
        /// Two steps: getting close or touching a crook frees the lookouts to fight and starts the
        /// clock; the robber then runs with the bag.
        /// </summary>
        void HoldUpTick(float near)
        {
            var robber = _robber;
            if (robber == null) return;

            if (_holding)
            {
                if (near >= LetGoAt && !AnyTouched()) return;
                _holding = false;
                Step(near < LetGoAt ? "he's close: the lookouts fight" : "touched: the lookouts fight");
                foreach (var o in _crew)
                {
                    if (o == robber) continue;
                    o.armyHold = false;
                    o.armyPin = false;
                    o.hunts = null;
                    o.tgtCd = 0f;
                }
                _actAt = Time.time;
                return;
            }

            // Waits until the lookouts were released, and does nothing once the robber is down or
            // already running.
            if (_actAt < 0f || !Standing(robber) || RunOf(robber) != null) return;

            // The robber waits a moment behind his lookouts, unless he is touched himself.
            bool lookouts = false;
            foreach (var o in _crew)
                if (o != robber && Standing(o)) lookouts = true;
            // The robber stays up to 3 s while any lookout stands, unless he himself is touched.
            if (lookouts && !Touched(robber) && Time.time - _actAt < 3f) return;

            _actAt = -1f;
            if (_people.Count > 0 && !_people[0].Down)
            {
                _people[0].HandsUp(false, 0.9f);
                _people[0].LookAt(() => robber.anchor / U + Vector3.up * 1.3f, 0f, 75f);
            }
            StartRun(robber, _bag);
        }

        Run RunOf(SwingOpponent o)
        {
            for (int i = 0; i < _runs.Count; i++)
                if (_runs[i].o == o) return _runs[i];
            return null;
        }

        /// <summary>
        /// Starts a getaway along the pavement for a standing crook not already running; the
        /// optional bag goes with him.
        /// </summary>
        void StartRun(SwingOpponent o, Transform bag)
        {
            if (!Standing(o) || RunOf(o) != null) return;

            Vector3 toStreet, run;
            Kerbward(o.anchor, out toStreet, out run);
            Vector3 him = _motor.transform.position * U;
            Vector3 other = Vector3.zero;
            ISwingMeleeVictim victim = null;
            // him starts as the local player and NearestPlayer may replace it through ref; the
            // result is taken as the player to run from.
            SwingNet.NearestPlayer(o.anchor, ref him, ref other, ref victim);
            SwingNet.DoneTargeting();
            // Along the pavement, away from the nearest player.
            if (Vector3.Dot(run, o.anchor - him) < 0f) run = -run;

            _runs.Add(new Run { o = o, dir = run, last = o.anchor, at = Time.time, bag = bag });
            if (bag != null) SwingReplay.Touch(bag);

            o.armyHold = true;
            o.armyPin = false;
            o.broke = true;
            o.tgtCd = 0f;
            if (bag != null) SwingSfx.Scene("cloth_turn", o.anchor / U + Vector3.up, 0.9f, 4f, 22000f);
            Step(bag != null ? "he has the bag and he runs" : "he runs");
        }

        /// <summary>
        /// Walks backwards so a runner can be removed mid-loop. It carries the bag even for downed
        /// runners, steers only free, standing ones, and writes runners off once far enough and
        /// hidden.
        /// </summary>
        void RunTick(float dt)
        {
            for (int i = _runs.Count - 1; i >= 0; i--)
            {
                var r = _runs[i];
                var o = r.o;
                Carry(r);
                if (!Standing(o)) continue;

                o.armyHold = true;
                o.tac = "flee";
                o.tacT = 0f;
                o.hasCover = false;
                // Steering is skipped while he is knocked over or webbed, so he is not moved
                // against his state.
                if (o.state == "stand" && SwingCombatWeb.HeldCountFor(o) == 0) RunOn(r, dt);

                Vector3 at = o.anchor / U;
                float near = SwingNet.NearestFlat(at, Flat(at - _motor.transform.position));
                float age = Time.time - r.at;
                // Warned once: after 4 s with the nearest player beyond 51 (RunGoneAt 85 × 0.6).
                if (!r.warned && age > 4f && near > RunGoneAt * 0.6f)
                {
                    r.warned = true;
                    SwingCompass.Say("HE'S GETTING AWAY  ·  " + _name, CDanger, 3f);
                    Step("warned: the runner's getting away");
                }

                if (age < 6f) continue;
                // He stays in play for his first 6 s, then while within RunGoneAt and younger than
                // 45 s, and always while within LetGoAt. At 50 s and 40 away, he may go; at 30 s
                // and 70 away, he may not.
                if (near < RunGoneAt && (age < 45f || near < LetGoAt)) continue;
                // Out of range is not enough; the raised point must also be hidden from view.
                if (!SwingBystanders.HiddenFromView(o.anchor + Vector3.up * 8f)) continue;

                _runs.RemoveAt(i);
                Step("a runner got out of sight");
                if (r.bag != null)
                {
                    var bag = r.bag.gameObject;
                    // The bag is hidden only once it is out of view, marked for replay before and
                    // after.
                    SwingUnseen.When(() => SwingUnseen.Of(bag.transform), () =>
                    {
                        SwingReplay.Touch(bag.transform);
                        bag.SetActive(false);
                        SwingReplay.Touch(bag.transform);
                    }, bag.transform, null);
                }
                _crew.Remove(o);
                // Removed from `_crew` first, and retired with stands false so he keeps moving.
                Retire(o, false);
                if (!AnyUp())
                {
                    GotAway();
                    return;
                }
            }
        }

        /// <summary>
        /// Keeps one runner moving: it tracks whether he is stalled, rethinks his heading every
        /// RunTurnEvery seconds, and re-issues move orders every frame.
        /// </summary>
        void RunOn(Run r, float dt)
        {
            var o = r.o;
            r.think -= dt;
            Vector3 moved = o.anchor - r.last;
            moved.y = 0f;
            r.last = o.anchor;
            // Moving less than 5.4 units per second counts as stalled; any faster frame resets the
            // stall time.
            r.still = moved.magnitude < 5.4f * dt ? r.still + dt : 0f;

            if (r.think <= 0f)
            {
                r.think = RunTurnEvery;
                bool stuck = r.still > 0.5f;
                r.still = 0f;

                Vector3 him = _motor.transform.position * U;
                Vector3 other = Vector3.zero;
                ISwingMeleeVictim victim = null;
                SwingNet.NearestPlayer(o.anchor, ref him, ref other, ref victim);
                SwingNet.DoneTargeting();

                Vector3 away = o.anchor - him;
                away.y = 0f;
                // 1 with the player on top of him, falling to 0 at 40·U; it weights running away
                // more heavily when the player is close.
                float fear = Mathf.Clamp01(1f - away.magnitude / (40f * U));
                away = Flatten(away);

                // Score each turn by how clear the way is, how little it turns, and how far from him it goes.
                float best = float.NegativeInfinity;
                Vector3 pick = r.dir;
                for (int k = 0; k < RunTurns.Length; k++)
                {
                    // A runner who is stuck does not try straight on or the slight turns.
                    if (stuck && k < 3) continue;
                    Vector3 way = Quaternion.Euler(0f, RunTurns[k] * Mathf.Rad2Deg, 0f) * r.dir;
                    float clear = SwingCityBoxes.WalkerClearRun(o.anchor.x, o.anchor.z, o.anchor.y, way.x, way.z, 110f, 2.4f);
                    Vector3 close = o.anchor + way * Mathf.Min(clear, 45f);
                    Vector3 far = o.anchor + way * 110f;
                    if (!SwingOcean.IsLand(close.x, close.z) || !SwingOcean.IsLand(far.x, far.z) || SwingCentralPark.IsInPond(close.x, close.z))
                        clear *= 0.1f;
                    float score = clear / 110f * 1.6f + Vector3.Dot(way, r.dir) * 0.8f + Vector3.Dot(way, away) * (0.2f + fear);
                    if (score > best)
                    {
                        best = score;
                        pick = way;
                    }
                }
                r.dir = Flatten(pick);
            }

            o.armyPin = false;
            // Move goal 60 units ahead at RunSpeed, hunt point 600 ahead, and a facing eased
            // towards the heading at 10 per second.
            o.armyGo = o.anchor + r.dir * 60f;
            o.armyGoSpeed = RunSpeed;
            o.hunts = o.anchor + r.dir * 600f + Vector3.up * 9f;
            o.forward = Vector3.Lerp(o.forward, r.dir, Mathf.Min(1f, dt * 10f)).normalized;
        }

        /// <summary>
        /// Keeps the bag on a runner's back, or on the ground beside him while he is down. A dead
        /// runner lets go of it for good, so it stays where it fell.
        /// </summary>
        static void Carry(Run r)
        {
            if (r.bag == null) return;
            var o = r.o;
            // A runner who was removed without dying is skipped and the bag is left where it is.
            if (o.corpseRemoved && !o.Dead) return;

            Vector3 chest = o.N[1].pos / U;
            if (o.Dead || o.state != "stand")
            {
                // Dropped beside him.
                Vector3 ground = Street(chest + Vector3.Cross(Vector3.up, o.forward) * 0.45f);
                r.bag.SetPositionAndRotation(ground + Vector3.up * 0.17f, Quaternion.LookRotation(Flatten(o.forward)));
                if (o.Dead) r.bag = null;
                return;
            }
            r.bag.SetPositionAndRotation(chest - Flatten(o.forward) * 0.3f - Vector3.up * 0.05f,
                Quaternion.LookRotation(Flatten(o.forward)) * Quaternion.Euler(0f, 0f, 18f));
        }

        static int UpIn(List<SwingOpponent> side)
        {
            int n = 0;
            for (int i = 0; i < side.Count; i++)
                if (Standing(side[i])) n++;
            return n;
        }

        /// <summary>
        /// Pins every free, non-running crook in place and aims him at the chest of his nearest
        /// opponent from the other crew.
        /// </summary>
        void AimAtEachOther()
        {
            foreach (var o in _crew)
            {
                if (!Standing(o) || RunOf(o) != null) continue;
                var foe = FoeOf(o);
                if (foe == null) continue;
                o.armyHold = false;
                o.armyPin = true;
                o.hunts = foe.N[1].pos;
            }
        }

        SwingOpponent FoeOf(SwingOpponent o)
        {
            // Nearest standing crook of the other colour. The 1e6 penalty on squared distance puts
            // crooks in "stand" ahead of downed ones unless none is up.
            var side = _red.Contains(o) ? _green : _red;
            SwingOpponent best = null;
            float bestD = float.MaxValue;
            for (int i = 0; i < side.Count; i++)
            {
                var e = side[i];
                if (!Standing(e)) continue;
                float d = (e.anchor - o.anchor).sqrMagnitude + (e.state == "stand" ? 0f : 1e6f);
                if (d < bestD)
                {
                    bestD = d;
                    best = e;
                }
            }
            return best;
        }

        /// <summary>
        /// Latches the time whenever an active cop within 420 scaled units of the stage (176400
        /// squared) shows fresh recoil. Returns true for 0.5 s after that, so police hits are not
        /// blamed on the player.
        /// </summary>
        bool PoliceFiring()
        {
            var all = _dir.Opponents;
            Vector3 at = _stagedAt * U;
            for (int i = 0; i < all.Count; i++)
            {
                var o = all[i];
                if (o.faction == "cop" && !o.populationDisabled && !o.vanPassenger && !o.corpseRemoved
                    && o.state == "stand" && o.recoilT > 0.2f
                    && (o.anchor - at).sqrMagnitude < 176400f)
                {
                    _copFiredAt = Time.time;
                    break;
                }
            }
            return Time.time - _copFiredAt < 0.5f;
        }

        /// <summary>
        /// Runs the gang fight: spots the player joining, sends the winners off, keeps the crews
        /// aimed, forces a blow after a quiet spell, and turns detected swings into hits.
        /// </summary>
        void FightTick(float near)
        {
            if (_joined) return;
            bool police = PoliceFiring();

            // Anyone of theirs held, or hurt by something other than the police, means he joined in.
            foreach (var o in _crew)
            {
                bool held = SwingCombatWeb.HeldCountFor(o) > 0;
                float was;
                bool hurt = _was.TryGetValue(o, out was) && o.health < was - 0.5f;
                // The snapshot is refreshed every frame, so hurt means health fell more than 0.5
                // since the last frame.
                _was[o] = o.health;
                if (held || (hurt && !police))
                {
                    _joined = true;
                    foreach (var r in _runs) Tidy(r.o);
                    _runs.Clear();
                    // LetGo clears hold, pin and hunt on every crook not running, and runners are
                    // tidied first.
                    LetGo();
                    Step("he joined in: both crews are on him");
                    return;
                }
            }

            int red = UpIn(_red);
            int green = UpIn(_green);
            // Once one crew has nobody standing, every member of the other crew starts a getaway
            // without a bag.
            if (red == 0 || green == 0)
            {
                foreach (var o in red == 0 ? _green : _red) StartRun(o, null);
                return;
            }

            AimAtEachOther();

            // While the player is beyond MarkedAt the quiet timer is held at now, so no forced
            // blow lands unseen.
            if (near > MarkedAt)
            {
                _hitAt = Time.time;
            }
            else if (Time.time - _hitAt > FightQuiet)
            {
                // Nobody has landed anything for a while: one of them does.
                _hitAt = Time.time;
                // A random crook; if he is down, or has no standing foe in "stand", this quiet
                // spell passes without a blow.
                var from = _crew[UnityEngine.Random.Range(0, _crew.Count)];
                var to = Standing(from) ? FoeOf(from) : null;
                if (to != null && to.state == "stand")
                {
                    Vector3 push = Flatten(to.anchor - from.anchor);
                    // The same call as a landed swing, but with 52 in the slot where swings pass
                    // FightDamage.
                    SwingOpponentDamage.Hit(to, push.x, push.z, 60f, 6f, from, 52f, false, -1, true, false);
                    _was[to] = to.health;
                }
            }

            foreach (var o in _crew)
            {
                float recoil = o.recoilT;
                float last;
                // A swing is a rise in recoil of more than 0.2 since the last frame, or a first
                // reading above 0.8. Only FightHit (8 %) of detected swings land.
                bool swung = _kick.TryGetValue(o, out last) ? recoil > last + 0.2f : recoil > 0.8f;
                _kick[o] = recoil;
                if (!swung || near > MarkedAt || !Standing(o) || UnityEngine.Random.value > FightHit) continue;

                var foe = FoeOf(o);
                if (foe == null || foe.state != "stand") continue;
                Vector3 push = Flatten(foe.anchor - o.anchor);
                SwingOpponentDamage.Hit(foe, push.x, push.z, 60f, 6f, o, FightDamage, false, -1, true, false);
                _was[foe] = foe.health;
                _hitAt = Time.time;
            }
        }

        /// <summary>
        /// True when the local player is driving this car.
        /// </summary>
        static bool HisCar(SwingTraffic.Car c)
        {
            return SwingDriver.Active && SwingDriver.Instance != null && SwingDriver.Instance.Car == c;
        }

        /// <summary>
        /// Carjacking timeline after the trigger: 1.1 s until the driver is hauled out, from 2.3 s
        /// a walk to the door, and DriveOff on arrival. Past DoorBy (9 s), or more than 14 from the
        /// door, he runs instead.
        /// </summary>
        void JackTick(float near)
        {
            if (_ride != null)
            {
                RideTick();
                return;
            }
            if (_crew.Count == 0) return;

            var jacker = _crew[0];
            if (!Standing(jacker) || RunOf(jacker) != null) return;

            var car = _car;
            // The car is gone, loose or taken by the player, so the jacker just runs.
            if (car == null || !car.root || car.loose || HisCar(car))
            {
                _holding = false;
                StartRun(jacker, null);
                return;
            }

            if (_holding)
            {
                // Held until a player is within HeardAt or the jacker is touched; then the clock
                // starts with a plea and the door sound.
                if (near >= HeardAt && !Touched(jacker)) return;
                _holding = false;
                _actAt = Time.time;
                Step(near < HeardAt ? "he's close: the driver's being hauled out" : "touched: the driver's being hauled out");
                Plead(car.root.position + Vector3.up * 1.2f);
                SwingSfx.Scene("car_door_open", _door + Vector3.up, 1f, 6f, 22000f);
                return;
            }

            float since = Time.time - _actAt;
            // The clock keeps running while he is down or held, so a long enough knockdown runs
            // out DoorBy.
            if (jacker.state != "stand" || SwingCombatWeb.HeldCountFor(jacker) > 0) return;

            if (since > DoorBy)
            {
                Step("he can't get to the door");
                jacker.armyGo = null;
                StartRun(jacker, null);
                return;
            }

            if (!_driverOut)
            {
                if (since < 1.1f) return;
                _driverOut = true;
                // A live driver is pulled out towards the pavement; otherwise a dead one is thrown
                // out; with neither, the step simply passes.
                if (SwingTrafficOccupants.HasDriver(car))
                {
                    SwingTrafficOccupants.PullDriver(car, 26f, 8f, 2.2f, false, _pavementWay);
                    return;
                }
                if (SwingTrafficOccupants.HasDeadDriver(car))
                    SwingTrafficOccupants.ThrowOutDeadDriver(car, _pavementWay, 58f, 19f);
                return;
            }

            if (since < 2.3f) return;

            float toDoor = Flat(jacker.anchor / U - _door);
            if (toDoor > 14f)
            {
                StartRun(jacker, null);
                return;
            }
            if (toDoor > 1.4f)
            {
                jacker.armyGo = _door * U;
                jacker.armyGoSpeed = 24f;
                return;
            }
            DriveOff(car, jacker);
        }

        static SwingFidelityCar.BodySize StreetMan
        {
            get
            {
                return new SwingFidelityCar.BodySize
                {
                    hipsToTorso = 0.31952658f,
                    hipsToShoulder = 0.54674554f,
                    hipsToTop = 0.9514792f,
                    shoulderHalf = 0.31242603f,
                    shoulderOut = 0.4288757f,
                    reach = 0.80662715f,
                    thigh = 0.5453254f,
                    shin = 0.46863905f,
                };
            }
        }

        /// <summary>
        /// Seats a stand-in for the carjacker at the wheel, dressed as he was.
        /// </summary>
        static SwingCabCrew.Seat WheelSeat(SwingTraffic.Car c, SwingOpponent who)
        {
            SwingFidelityCar.Build(c);
            Transform seated = SwingFidelityCar.SeatedDriverTransform(c);
            if (seated == null) return null;

            Transform footL = seated.Find("footL");
            Transform footR = seated.Find("footR");
            Transform handL = seated.Find("handL");
            Transform handR = seated.Find("handR");
            if (footL == null || footR == null || handL == null || handR == null) return null;

            var size = StreetMan;
            var fit = SwingFidelityCar.FitOf(c, in size, false);
            // Hips of the fitted pose in car-root space; hands and feet are stored relative to
            // them, the way the seat frame sees them.
            Vector3 pelvis = c.root.InverseTransformPoint(seated.TransformPoint(fit.hips));
            Func<Transform, Vector3> local = t => c.root.InverseTransformPoint(t.position) - pelvis;
            Vector3 fl = local(footL);
            Vector3 fr = local(footR);
            Vector3 hl = local(handL);
            Vector3 hr = local(handR);

            Transform frame = new GameObject("seatedGetawaySeat").transform;
            frame.SetParent(c.root, false);
            frame.localPosition = pelvis;
            frame.localRotation = Quaternion.identity;
            // A kinematic body without gravity, so the frame rides with the car.
            var body = frame.gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;

            // Skin and shirt are captured now. dress puts them on `who` only while dressing, then
            // restores whatever `who` holds by then.
            int skin = who.skinIdx;
            int tee = who.teeIdx;
            var seat = new SwingCabCrew.Seat
            {
                who = "a carjacker",
                frame = frame,
                side = SwingBystanders.Side.Crook,
                moving = () => c.root && !c.loose ? c.root.forward * (c.speed / U) : Vector3.zero,
                round = () => CabinBoxes(c, frame),
                dress = m =>
                {
                    int wasSkin = who.skinIdx;
                    int wasTee = who.teeIdx;
                    who.skinIdx = skin;
                    who.teeIdx = tee;
                    m.Dress(who);
                    who.skinIdx = wasSkin;
                    who.teeIdx = wasTee;
                },
            };

            var marks = default(SwingCabCrew.Marks);
            marks.hips = Vector3.zero;
            marks.lean = -fit.lean;
            marks.elbowsOut = 0.4f;
            // Sorted by local x, so footL and handL are always the ones with the smaller x,
            // whatever order the marks were found in.
            marks.footL = fl.x < fr.x ? fl : fr;
            marks.footR = fl.x < fr.x ? fr : fl;
            marks.handL = hl.x < hr.x ? hl : hr;
            marks.handR = hl.x < hr.x ? hr : hl;
            marks.knees = new Vector3(0f, 0.4f, 1f);
            seat.marks = marks;

            // On failure the frame made above is destroyed, so nothing is left on the car.
            if (!SwingCabCrew.MakeNow(seat, c.root.gameObject.layer))
            {
                Destroy(frame.gameObject);
                return null;
            }
            return seat;
        }

        /// <summary>
        /// The driver's side of the cabin as boxes in the seat's frame.
        /// </summary>
        static (Vector3, Vector3, Quaternion)[] CabinBoxes(SwingTraffic.Car c, Transform frame)
        {
            var boxes = new List<(Vector3, Vector3, Quaternion)>(32);
            if (c.root == null || frame == null) return boxes.ToArray();

            Transform seated = SwingFidelityCar.SeatedDriverTransform(c);
            Transform cabin = seated != null ? seated.parent : null;
            if (cabin == null) return boxes.ToArray();

            Quaternion unturn = Quaternion.Inverse(frame.rotation);
            foreach (var mr in c.root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr == null || mr.GetComponent<SwingCarGlass>() != null) continue;

                bool inCabin = false;
                bool skip = false;
                for (Transform t = mr.transform; t != null && t != c.root; t = t.parent)
                {
                    string n = t.name;
                    if (n.StartsWith("seated") || n.StartsWith("~") || n.StartsWith("BloodStain"))
                    {
                        skip = true;
                        break;
                    }
                    if (t == cabin || n == "driverDoorCabin") inCabin = true;
                }
                if (skip || !inCabin) continue;

                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;

                Bounds b = mf.sharedMesh.bounds;
                Matrix4x4 m = mr.transform.localToWorldMatrix;
                Vector3 right = m.MultiplyVector(Vector3.right);
                Vector3 up = m.MultiplyVector(Vector3.up);
                Vector3 fwd = m.MultiplyVector(Vector3.forward);
                // Axis lengths of the matrix give the scale: bounds of size (1, 0.5, 2) under
                // scale (0.5, 1, 1) become a box of (0.5, 0.5, 2).
                float sx = right.magnitude;
                float sy = up.magnitude;
                float sz = fwd.magnitude;
                if (sx < 1e-6f || sy < 1e-6f || sz < 1e-6f) continue;

                Vector3 size = new Vector3(b.size.x * sx, b.size.y * sy, b.size.z * sz);
                if (size.x > 6f || size.y > 6f || size.z > 6f) continue;

                boxes.Add((frame.InverseTransformPoint(m.MultiplyPoint3x4(b.center)), size,
                    Quaternion.LookRotation(unturn * (fwd / sz), unturn * (up / sy))));
            }
            return boxes.ToArray();
        }

        void DriveOff(SwingTraffic.Car c, SwingOpponent o)
        {
            var seat = WheelSeat(c, o);
            if (seat == null)
            {
                StartRun(o, null);
                return;
            }

            var ride = new Ride { car = c, seat = seat, gen = c.netGen, at = Time.time, looseAt = -1f, outward = _pavementWay };
            seat.died = (s, at, d) =>
            {
                ride.died = true;
                if (c.root && SwingTraffic.Instance != null) SwingTraffic.Instance.MakeDriverless(c);
            };

            Tidy(o);
            _crew.Remove(o);
            // The real opponent is vanished; from here on the crime is carried by the ride alone.
            // MakeRoom takes another car away in exchange.
            _dir.Vanish(o);
            MakeRoom();

            // Back into traffic, in the outside lane, and away fast.
            bool alongZ = c.alongZ;
            // Outermost lane, with lane and position rebuilt from the car's transform in scaled
            // units.
            int lane = SwingRoads.LaneCount(alongZ) - 1;
            c.lane = (alongZ ? c.root.position.x : c.root.position.z) * U;
            c.pos = (alongZ ? c.root.position.z : c.root.position.x) * U;
            c.laneIdx = lane;
            c.laneGoal = SwingRoads.LaneAt(alongZ, SwingRoads.CentreLine(alongZ, c.lane), c.dir, lane);
            c.span = (SwingCityBoxes.CityRadius + 0.5f) * (alongZ ? SwingCityBoxes.CellZ : SwingCityBoxes.CellX);
            c.cruise = 190f;
            c.speed = 0f;
            c.vel = 0f;
            c.turn = null;
            c.hasPending = false;
            c.pendingForced = false;
            c.deadEnd = false;
            // Traffic state left over from the parked shell is reset, so the car starts fresh at
            // cruise 190 from a standstill, scared of the player for 4 s.
            c.decidedK = int.MinValue;
            c.jamT = 0f;
            c.panic = false;
            c.react = 0f;
            c.hasPullDelay = false;
            c.pullT = 0f;
            c.hasPreviousWorld = false;
            c.scaredT = 4f;
            c.scaredFrom = _motor.transform.position * U;
            c.parked = false;

            _ride = ride;
            // Cleared so SceneStrike does not queue the now-moving car for the parked-car despawn.
            _car = null;
            SwingSfx.Scene("car_door_shut", _door + Vector3.up, 1f, 6f, 22000f);
            SwingSfx.Scene("car_skid", c.root.position, 1f, 10f, 22000f);
            SwingTrafficOccupants.ForgetCabin(c);
            Step("the driver's on the pavement and the car is away");
        }

        /// <summary>
        /// Takes one ordinary car off the road, far away and out of sight, to make up for the getaway car.
        /// </summary>
        void MakeRoom()
        {
            var traffic = SwingTraffic.Instance;
            if (traffic == null) return;

            var cars = traffic.Cars;
            Vector3 me = _motor.transform.position;
            for (int i = cars.Count - 1; i >= 0; i--)
            {
                var car = cars[i];
                if (car == null || !car.root || car.loose || car.parked || car.bway
                    || car.truck != null || car.cruiser != null || car.jet != null || car.boat != null) continue;

                Vector3 at = car.root.position;
                if (SwingNet.NearestFlat(at, Flat(at - me)) < 120f) continue;
                if (!SwingOutOfSight.Of(at, null, 16f) || !SwingBystanders.HiddenFromView((at + Vector3.up) * U)) continue;

                traffic.DespawnCar(car);
                return;
            }
        }

        void RideTick()
        {
            var r = _ride;
            var car = r.car;
            SwingCabCrew.Tick(r.seat);

            if (!car.root || car.netGen != r.gen)
            {
                Step(car.root ? "the car came to the end of its road" : "the car's gone");
                GotAway();
                return;
            }
            if (r.died)
            {
                Step("the jacker died at the wheel");
                Stopped();
                return;
            }
            if (HisCar(car))
            {
                Step("he took the car");
                PutOut(r);
                Stopped();
                return;
            }
            if (car.loose)
            {
                if (r.looseAt < 0f) r.looseAt = Time.time;
                if (Time.time - r.looseAt < 1.2f) return;
                Step("the car was knocked off the road");
                PutOut(r);
                Stopped();
                return;
            }

            Vector3 at = car.root.position;
            Vector3 me = _motor.transform.position;
            float near = SwingNet.NearestFlat(at, Flat(at - me));
            if (near < 25f)
            {
                car.scaredT = Mathf.Max(car.scaredT, 1f);
                car.scaredFrom = me * U;
            }

            // The jam timer runs only after the first 3 s and resets on any frame at speed 4 or
            // more.
            r.jam = car.speed < 4f && Time.time - r.at > 3f ? r.jam + Time.deltaTime : 0f;
            if (r.jam > JamFor)
            {
                Step("the car is going nowhere: he's out of it");
                PutOut(r);
                // A car stuck within HeardAt counts as stopped by the player; farther off it
                // counts as a getaway.
                if (near < HeardAt)
                {
                    Stopped();
                    return;
                }
                GotAway();
                return;
            }

            if (!r.warned && near > 119f)
            {
                r.warned = true;
                SwingCompass.Say("THE CAR IS GETTING AWAY  ·  " + _name, CDanger, 3f);
                Step("warned: the car's getting away");
            }
            if (Time.time - r.at > 8f && near > CarGoneAt && SwingBystanders.HiddenFromView((at + Vector3.up) * U))
                GotAway();
        }

        static void PutOut(Ride r)
        {
            if (r.seat.civ == null) return;
            Vector3 side = r.car.root ? r.car.root.right : r.outward;
            if (Vector3.Dot(side, r.outward) < 0f) side = -side;
            SwingCabCrew.ThrowOut(r.seat, side * 1.2f, Vector3.zero, side);
        }

        void RidesLeftTick()
        {
            for (int i = _ridesLeft.Count - 1; i >= 0; i--)
            {
                var r = _ridesLeft[i];
                var car = r.car;
                SwingCabCrew.Tick(r.seat);

                bool done = false;
                if (!car.root)
                {
                    SwingCabCrew.Clear(r.seat);
                    done = true;
                }
                else if (car.netGen != r.gen)
                {
                    SwingCabCrew.Clear(r.seat);
                    SwingTrafficOccupants.Forget(car);
                    done = true;
                }
                else if (HisCar(car))
                {
                    PutOut(r);
                    done = true;
                }
                else if (!r.waits)
                {
                    r.waits = true;
                    SwingUnseen.When(() => SwingUnseen.Of(car.root), () =>
                    {
                        // The Remove result makes this run once and skips rides already handled by
                        // the loop.
                        if (!_ridesLeft.Remove(r)) return;
                        SwingCabCrew.Clear(r.seat);
                        if (!car.loose) SwingTrafficOccupants.Forget(car);
                        if (r.seat.frame != null && r.seat.civ == null) Destroy(r.seat.frame.gameObject);
                    }, car.root, () => HisCar(car) || SwingNet.NearPeer(car.root.position * U, HeardAt));
                }

                if (done)
                {
                    if (r.seat.frame != null && r.seat.civ == null) Destroy(r.seat.frame.gameObject);
                    _ridesLeft.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// A fresh default look with outfit and skin from the table, and extra parts and clothing
        /// colour emptied.
        /// </summary>
        static SwingCharacterSkinData Look(int i)
        {
            var look = SwingCharacterSkin.Default();
            look.outfitPreset = Looks[i].outfit;
            look.skinColor = Looks[i].skin;
            look.clothingColor = "";
            look.parts.Clear();
            return look;
        }

        // One look is warmed every 90 frames while no scene is up.
        void WarmLooks()
        {
            if (_warmed >= Looks.Length || Time.frameCount % 90 != 0) return;
            SwingCharacterSkin.Warm(Look(_warmed));
            _warmed++;
        }

        bool Painted { get { return _warmed >= Looks.Length; } }

        /// <summary>
        /// One crook for a mugging or carjacking, four for a gang fight, and otherwise 3 or 4,
        /// because the upper bound of the integer Random.Range is exclusive.
        /// </summary>
        static int CrewFor(string kind)
        {
            if (kind == "MUGGING" || kind == "CARJACKING") return 1;
            if (kind == "GANG FIGHT") return 4;
            return UnityEngine.Random.Range(3, 5);
        }

        /// <summary>
        /// Finds a place for the crime. A hold-up needs a flat wall out of sight and a
        /// carjacking a kerb; if none turns up it becomes a mugging at the first spot found.
        /// </summary>
        Vector3? SpotFor(ref string kind, Vector3 p, float nearSrc, float farSrc)
        {
            Vector3? first = null;
            int tries = kind == "HOLD-UP" ? 24 : kind == "CARJACKING" ? 14 : 1;
            for (int i = 0; i < tries; i++)
            {
                var spot = SwingOpponentDirector.CrimeSpot(p, nearSrc, farSrc);
                if (!spot.HasValue) continue;
                if (!first.HasValue) first = spot;

                Vector3 at = spot.Value / U;
                if (kind == "HOLD-UP")
                {
                    Vector3 toStreet, run, wall;
                    Kerbward(spot.Value, out toStreet, out run);
                    // The wall must pass WallBehind, and a point just in front of it at head
                    // height must be hidden from view.
                    if (WallBehind(at, toStreet, run, out wall)
                        && SwingBystanders.HiddenFromView((wall + toStreet * 0.8f + Vector3.up * 1.8f) * U))
                    {
                        _wall = wall;
                        return spot;
                    }
                }
                else if (kind == "CARJACKING")
                {
                    Vector3 kerb;
                    float yaw;
                    bool kerbAlongZ;
                    float kerbDir;
                    // A kerb within 12 of the spot whose raised point is hidden from view.
                    if (SwingDepot.KerbSpot(at, out kerb, out yaw, out kerbAlongZ, out kerbDir)
                        && Flat(kerb - at) <= 12f
                        && SwingBystanders.HiddenFromView((kerb + Vector3.up) * U))
                        return spot;
                }
                else return spot;
            }

            if (first.HasValue && tries > 1)
            {
                UnityEngine.Debug.Log("[SWING] crime · nowhere round here for a " + kind + ": a mugging instead");
                kind = "MUGGING";
            }
            return first;
        }

        /// <summary>
        /// Which way the street is from a spot on the pavement, and which way the pavement runs.
        /// </summary>
        static void Kerbward(Vector3 site, out Vector3 toStreet, out Vector3 run)
        {
            float dx = site.x - Mathf.Round(site.x / SwingCityBoxes.CellX) * SwingCityBoxes.CellX;
            float dz = site.z - Mathf.Round(site.z / SwingCityBoxes.CellZ) * SwingCityBoxes.CellZ;
            bool acrossX = Mathf.Abs(dx) / SwingCityBoxes.SidewalkX > Mathf.Abs(dz) / SwingCityBoxes.SidewalkZ;
            toStreet = acrossX ? new Vector3(Mathf.Sign(dx), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(dz));
            run = acrossX ? Vector3.forward : Vector3.right;
        }

        /// <summary>
        /// Flat unit vector; near-zero input falls back to forward, so callers never normalise a
        /// zero vector.
        /// </summary>
        static Vector3 Flatten(Vector3 d)
        {
            d.y = 0f;
            if (d.sqrMagnitude > 0.0001f) return d.normalized;
            return Vector3.forward;
        }

        /// <summary>
        /// Heading in degrees, 0 along +z and 90 along +x.
        /// </summary>
        static float Yaw(Vector3 d) { return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg; }

        /// <summary>
        /// Snaps a transform-space point to the street surface; the height is queried in scaled
        /// units and scaled back.
        /// </summary>
        static Vector3 Street(Vector3 metres)
        {
            metres.y = SwingCityBoxes.StreetSurfaceHeightAt(metres.x * U, metres.z * U) / U;
            return metres;
        }

        /// <summary>
        /// Places a crook at a transform-space point on the street and sets him into an idle
        /// standing pose at once.
        /// </summary>
        internal static void MoveTo(SwingOpponent o, Vector3 metres)
        {
            Vector3 at = metres * U;
            at.y = SwingCityBoxes.StreetSurfaceHeightAt(at.x, at.z);
            o.anchor = at;
            o.sx = at.x;
            o.sz = at.z;
            SwingOpponentPose.PrepareStanding(o, "idle");
            SwingOpponentPose.Write(o, 1f);
        }

        /// <summary>
        /// Like MoveTo, but FreeStandingSpot may shift the point first so he does not stand inside
        /// something.
        /// </summary>
        static void Post(SwingOpponent o, Vector3 metres)
        {
            Vector3 at = Street(metres) * U;
            SwingOpponentAI.FreeStandingSpot(ref at);
            MoveTo(o, at / U);
        }

        /// <summary>
        /// Strikes any previous scene, resets the acts, and stages the kind named in `_name`. A
        /// carjacking without a kerb car becomes a mugging here. The staged point becomes `_site`,
        /// and health snapshots start here.
        /// </summary>
        void StageScene(Vector3 site)
        {
            SceneStrike();
            ActsEnd();
            _pleaded = false;
            _holding = true;
            _pleaAt = 0f;

            Vector3 at = site / U;
            _stagedAt = at;
            _sceneRoot = new GameObject("~Crime: " + _name).transform;

            Vector3 toStreet, run;
            Kerbward(site, out toStreet, out run);
            if (_name == "GANG FIGHT") StageFight(at, toStreet, run);
            else if (_name == "HOLD-UP") StageHoldUp(toStreet, run);
            else
            {
                if (_name == "CARJACKING" && !PullOver(at)) _name = "MUGGING";
                if (_name == "MUGGING") StageMugging(at, toStreet, run);
            }

            _site = _stagedAt;
            foreach (var o in _crew) _was[o] = o.health;
            _hitAt = Time.time;
            Step("staged");
        }

        /// <summary>
        /// Creates a bystander under the scene root with hands up. Hurting him reports harm: 1 if
        /// killed, 0.3 if only downed.
        /// </summary>
        SwingActor Person(string name, int look, Vector3 feet, float yaw)
        {
            var person = SwingActor.Create("Crime's " + name, Look(look), Street(feet), yaw, null);
            person.transform.SetParent(_sceneRoot, true);
            person.slowestSteps = 0.4f;
            person.Rig.postureLift = SwingSideJobs.Upright;
            person.HandsUp(true, 0.45f);
            person.onDown = x => SwingMorality.Harm(SwingMorality.Who.Defenceless, x.DownDead ? 1f : 0.3f,
                x.DownDead ? "innocent killed" : "innocent hurt", x.Body, false, false, false);
            person.notHisRound = (w, dir, hole) => { };
            _people.Add(person);
            return person;
        }

        /// <summary>
        /// Pins a crook in place and aims him 9 scaled units above the given transform-space point.
        /// </summary>
        static void HoldOn(SwingOpponent o, Vector3 on)
        {
            o.armyHold = true;
            o.armyPin = true;
            o.noticed = false;
            o.hunts = on * U + Vector3.up * 9f;
            o.tgtCd = 0f;
        }

        void StageMugging(Vector3 at, Vector3 toStreet, Vector3 run)
        {
            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            // Mostly along the pavement and a little towards the street: 0.95 along run and 0.31
            // towards the street, normalised.
            Vector3 facing = (run * side * 0.95f + toStreet * 0.31f).normalized;
            var victim = Person("victim", UnityEngine.Random.Range(0, 4), at, Yaw(facing));
            // The bag sits 0.42 along the pavement on the other side of the victim from the way he
            // faces.
            _bag = MakeBag(_sceneRoot, victim.Feet + run * -side * 0.42f + Vector3.up * 0.2f);
            SwingReplay.Keep(_bag);

            // 31/U in transform space puts the mugger 31 scaled units in front of the victim.
            Post(_crew[0], at + facing * (31f / U));
            HoldOn(_crew[0], victim.Feet);
        }

        void StageHoldUp(Vector3 toStreet, Vector3 run)
        {
            Vector3 foot = Street(_wall);
            Transform shop = BuildShop(_sceneRoot, foot, toStreet);
            // The shop's local z points to the street, so this is the doorway 0.75 out from the
            // wall, and the stage point is moved onto it.
            Vector3 door = shop.TransformPoint(DoorX, 0f, 0.75f);
            Vector3 along = shop.right;
            _stagedAt = Street(door);

            Vector3 facing = (along * 0.97f + toStreet * 0.26f).normalized;
            var clerk = Person("clerk", ClerkLook, door, Yaw(facing));
            _bag = MakeBag(_sceneRoot, shop.TransformPoint(-0.2f, 1.22f, 0.42f));
            SwingReplay.Keep(_bag);

            _robber = _crew[0];
            Post(_robber, door + facing * (30f / U));
            HoldOn(_crew[0], clerk.Feet);

            // The lookouts stand along the front, watching the street.
            for (int i = 1; i < _crew.Count; i++)
            {
                // Lookouts step back along the front from the door, 2.6, 4.3 and 6.0 for i = 1 to
                // 3, each 1.1 towards the street and watching a point 2.9 farther out.
                Vector3 post = door - along * (2.6f + 1.7f * (i - 1)) + toStreet * 1.1f;
                Post(_crew[i], post);
                HoldOn(_crew[i], _crew[i].anchor / U + toStreet * 2.9f);
            }
        }

        /// <summary>
        /// Spawns a parked car at a kerb within 12 of the spot and puts the jacker on its pavement
        /// side. Returns false when there is no traffic, no kerb or no car.
        /// </summary>
        bool PullOver(Vector3 at)
        {
            var traffic = SwingTraffic.Instance;
            Vector3 kerb;
            float yaw;
            bool kerbAlongZ;
            float kerbDir;
            if (traffic == null || !SwingDepot.KerbSpot(at, out kerb, out yaw, out kerbAlongZ, out kerbDir) || Flat(kerb - at) > 12f)
                return false;

            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            SwingSpotClear.Clear(kerb, yaw, 3.2f, 1.4f, "the car of a carjacking", 0.6f);
            var car = traffic.SpawnParkedShell(CarKinds[UnityEngine.Random.Range(0, CarKinds.Length)], null);
            if (car == null || car.root == null) return false;

            car.root.SetPositionAndRotation(kerb, turn);
            Vector3 fwd = turn * Vector3.forward;
            bool alongZ = Mathf.Abs(fwd.z) > 0.7f;
            car.parked = true;
            car.alongZ = alongZ;
            car.dir = alongZ ? Mathf.Sign(fwd.z) : Mathf.Sign(fwd.x);
            car.pos = (alongZ ? kerb.z : kerb.x) * U;
            car.lane = (alongZ ? kerb.x : kerb.z) * U;
            car.laneGoal = car.lane;
            car.speed = 0f;
            car.vel = 0f;
            car.root.gameObject.SetActive(true);
            // Seats an occupant in the parked car, so the jack has a driver to haul out.
            SwingTrafficOccupants.NetSeat(car, 1, UnityEngine.Random.Range(1, 9999), 0, 0);
            _car = car;

            _pavementWay = turn * Vector3.right;
            // The car's right is flipped if needed so it points from the kerb towards the crime
            // spot, that is towards the pavement.
            if (Vector3.Dot(_pavementWay, at - kerb) < 0f) _pavementWay = -_pavementWay;
            _door = Street(kerb + _pavementWay * 1.9f);
            MoveTo(_crew[0], _door);
            HoldOn(_crew[0], kerb);
            _stagedAt = kerb;
            return true;
        }

        void StageFight(Vector3 at, Vector3 toStreet, Vector3 run)
        {
            // With four crooks, indices 0 and 1 are red at -6 along the pavement and 2 and 3 green
            // at +6. The first of each crew stands 1.2 back from the street and the second 1.2
            // towards it.
            int half = _crew.Count / 2;
            for (int i = 0; i < _crew.Count; i++)
            {
                var o = _crew[i];
                bool red = i < half;
                int n = red ? i : i - half;
                Post(o, at + run * (red ? -6f : 6f) + toStreet * (n == 0 ? -1.2f : 1.2f));
                (red ? _red : _green).Add(o);
                o.teeIdx = red ? RedTee : GreenTee;
                _dir.MeshOf(o)?.Dress(o);
            }
            AimAtEachOther();
        }

        /// <summary>
        /// Distance is measured to `_stagedAt`, not `_site`, so holds and hearing refer to the
        /// scene even while the site follows a runner.
        /// </summary>
        void SceneTick(float dt)
        {
            Vector3 me = _motor.transform.position;
            float near = SwingNet.NearestFlat(_stagedAt, Flat(me - _stagedAt));
            if (_name == "GANG FIGHT") FightTick(near);
            else if (_name == "CARJACKING") JackTick(near);
            else if (_name == "HOLD-UP") HoldUpTick(near);
            else MuggingTick(near);
            if (!_on) return;

            // The down timers and runners are ticked after the kind's tick, since that tick may
            // have started a run this frame.
            DownTick(dt);
            RunTick(dt);
            if (!_on) return;

            Follow();
            Marks(me);

            // The victim keeps begging while he is within earshot.
            if (_people.Count > 0 && _holding && !_people[0].Down && Flat(me - _stagedAt) < HeardAt)
            {
                if (!_pleaded || Time.time > _pleaAt)
                {
                    _pleaded = true;
                    _pleaAt = Time.time + 14f;
                    Plead(_people[0].Head);
                }
            }
        }

        /// <summary>
        /// Any kind other than a mugging or carjacking gets the clerk's line.
        /// </summary>
        void Plead(Vector3 from)
        {
            if (_name == "MUGGING")
            {
                Say("crime_mug_please", "THE MAN", "Take it! Just take it, please, it's all I have!", from);
                return;
            }
            if (_name == "CARJACKING")
            {
                Say("crime_car_please", "THE DRIVER", "It's yours! The keys are in it, take the car, just take it!", from);
                return;
            }
            Say("crime_holdup_please", "THE CLERK", "Okay! Okay, don't shoot, I'm not doing anything!", from);
        }

        // The crime's site follows the getaway car or the first runner, and the waypoint with it.
        void Follow()
        {
            // The car's transform is already in transform space; a runner's anchor is scaled back.
            // With neither, `_site` and the waypoint stay put.
            if (_ride != null && _ride.car.root) _site = _ride.car.root.position;
            else if (_runs.Count > 0 && Standing(_runs[0].o)) _site = _runs[0].o.anchor / U;
            else return;

            if (_pinned && SwingWaypoint.Active && SwingWaypoint.Label == _name.ToLowerInvariant())
                SwingWaypoint.Set(_site.x * U, _site.z * U, SwingWaypoint.Label);
        }

        void Marks(Vector3 me)
        {
            // Markers show while the player is within MarkedAt of either the live site or the
            // staged point.
            if (Flat(me - _site) >= MarkedAt && Flat(me - _stagedAt) >= MarkedAt) return;

            foreach (var o in _crew)
                if (Standing(o))
                    SwingMarker.Post(o.N[1].pos / U + Vector3.up * 1f, MarkFor(o), SwingMarker.Kind.Danger, null, false);

            if (_ride != null && _ride.car.root)
                SwingMarker.Post(_ride.car.root.position + Vector3.up * 2.1f, "CARJACKER", SwingMarker.Kind.Danger, null, false);
        }

        /// <summary>
        /// Label shown over each crook; in a gang fight anyone not red is labelled green.
        /// </summary>
        string MarkFor(SwingOpponent o)
        {
            if (_name == "MUGGING") return "MUGGER";
            if (_name == "CARJACKING") return "CARJACKER";
            if (_name == "HOLD-UP") return o == _robber ? "ROBBER" : "LOOKOUT";
            return _red.Contains(o) ? "RED CREW" : "GREEN CREW";
        }

        /// <summary>
        /// Frees every crook not running to fight on his own, and ends the holding phase.
        /// </summary>
        void LetGo()
        {
            _holding = false;
            foreach (var o in _crew)
            {
                if (o == null || RunOf(o) != null) continue;
                o.armyHold = false;
                o.armyPin = false;
                o.hunts = null;
                o.tgtCd = 0f;
            }
        }

        /// <summary>
        /// Plays a voice clip from Resources at the speaker, with its subtitle for the clip's
        /// length. If the clip is missing, neither is played.
        /// </summary>
        void Say(string clip, string who, string line, Vector3 from)
        {
            var sound = Resources.Load<AudioClip>("VO/" + clip);
            if (sound == null) return;

            // One source is made lazily and reused, mostly 3D with linear fade from 10 to 75.
            if (_voice == null)
            {
                _voice = new GameObject("Crime's voice").AddComponent<AudioSource>();
                _voice.transform.SetParent(transform, false);
                _voice.priority = 0;
                _voice.playOnAwake = false;
                _voice.dopplerLevel = 0f;
                _voice.spatialBlend = 0.8f;
                _voice.spread = 110f;
                _voice.rolloffMode = AudioRolloffMode.Linear;
                _voice.minDistance = 10f;
                _voice.maxDistance = 75f;
                SwingCabinMuffle.Exempt(_voice);
            }
            _voice.transform.position = from;
            _voice.PlayOneShot(sound, 1.4f);
            SwingSubtitle.Say(who, line, sound.length, false);
        }

        /// <summary>
        /// Lowers hands, plays thanks only within HeardAt, then schedules the walk-off in 3 s and
        /// the strike in GoneAfter.
        /// </summary>
        void SceneStopped()
        {
            foreach (var p in _people)
                if (p != null && !p.Down) p.HandsUp(false, 0.45f);

            if (Flat(_motor.transform.position - _stagedAt) < HeardAt)
            {
                bool up = _people.Count > 0 && !_people[0].Down;
                if (_name == "CARJACKING")
                {
                    // The driver thanks the player only if he was actually hauled out.
                    if (_driverOut)
                        Say("crime_car_thanks", "THE DRIVER", "That's my car. Thank you. That's my whole car.", _stagedAt + Vector3.up * 1.6f);
                }
                else if (up && _name == "MUGGING")
                {
                    Say("crime_mug_thanks", "THE MAN", "Oh, thank God. Thank you. Thank you.", _people[0].Head);
                }
                else if (up)
                {
                    Say("crime_holdup_thanks", "THE CLERK", "Whoa. Okay. Thanks, man. Thank you.", _people[0].Head);
                }
            }

            _walkAt = Time.time + 3f;
            _sceneGoesAt = Time.time + GoneAfter;
        }

        /// <summary>
        /// Each standing bystander walks 22 along the pavement, on whichever side leads away from
        /// the player.
        /// </summary>
        void WalkOff()
        {
            _walkAt = -1f;
            foreach (var p in _people)
            {
                if (p == null || p.Down) continue;
                p.HandsUp(false, 0.45f);
                Vector3 toStreet, run;
                Kerbward(p.Feet * U, out toStreet, out run);
                // Along the pavement, away from the player.
                if (Vector3.Dot(run, p.Feet - _motor.transform.position) < 0f) run = -run;
                p.Walk(new[] { Street(p.Feet + run * 22f) }, 1.25f, null);
            }
        }

        /// <summary>
        /// Runs every frame once the motor exists: leftovers first, then either look warming (no
        /// strike pending) or the pending walk-off and strike.
        /// </summary>
        void SceneAfter()
        {
            LeftTick();
            if (_sceneGoesAt < 0f)
            {
                WarmLooks();
                return;
            }
            if (_walkAt > 0f && Time.time >= _walkAt) WalkOff();
            if (Time.time >= _sceneGoesAt) SceneStrike();
        }

        void SceneStrike()
        {
            // Bystanders are sent off unless their walk has already been started, so nobody is
            // left standing when the scene is handed over.
            if (_motor != null && _people.Count > 0 && (_walkAt > 0f || _sceneGoesAt < 0f))
                WalkOff();

            _sceneGoesAt = -1f;
            _walkAt = -1f;
            _holding = false;
            _people.Clear();

            // The props and the parked car are put away later, once nobody can see them.
            if (_sceneRoot != null || _car != null)
                _left.Add(new Left { root = _sceneRoot, car = _car });
            _sceneRoot = null;
            _car = null;
            _bag = null;
        }

        /// <summary>
        /// First visit registers one put-away per prop and, for a parked car, a despawn once
        /// unseen, vetoed while a peer is within HeardAt or the player drives it. The entry is
        /// dropped once its root has no children left.
        /// </summary>
        void LeftTick()
        {
            RidesLeftTick();
            for (int i = _left.Count - 1; i >= 0; i--)
            {
                var l = _left[i];
                if (!l.waits)
                {
                    l.waits = true;
                    if (l.root != null)
                    {
                        for (int k = 0; k < l.root.childCount; k++)
                        {
                            Transform piece = l.root.GetChild(k);
                            SwingUnseen.PutAway(piece.gameObject, () => SwingNet.NearPeer(piece.position * U, HeardAt));
                        }
                    }

                    var car = l.car;
                    if (car != null && car.root)
                    {
                        SwingUnseen.When(() => SwingUnseen.Of(car.root), () =>
                        {
                            var traffic = SwingTraffic.Instance;
                            // Only a car still parked and not loose is despawned; one the player
                            // moved is left in traffic.
                            if (traffic != null && car.parked && !car.loose) traffic.DespawnCar(car);
                        }, car.root, () => HisCar(car) || SwingNet.NearPeer(car.root.position * U, HeardAt));
                    }
                }

                if (l.root == null || l.root.childCount <= 0)
                {
                    if (l.root != null) Destroy(l.root.gameObject);
                    _left.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Whether there is a flat, solid wall straight back from the pavement, far enough
        /// off to stand a shop front against.
        /// </summary>
        static bool WallBehind(Vector3 at, Vector3 toStreet, Vector3 run, out Vector3 wall)
        {
            wall = Vector3.zero;
            at.y = SwingCityBoxes.StreetSurfaceHeightAt(at.x * U, at.z * U) / U;

            float depth = -1f;
            for (int s = -1; s <= 1; s++)
            {
                for (int h = 0; h < 2; h++)
                {
                    RaycastHit hit;
                    Vector3 from = at + run * (s * 2.3f) + Vector3.up * (h == 0 ? 1.2f : 3.2f);
                    if (!Physics.Raycast(from, -toStreet, out hit, 13f, ~(1 << 2), QueryTriggerInteraction.Ignore)) return false;
                    if (hit.rigidbody != null || Vector3.Dot(hit.normal, toStreet) < 0.98f) return false;
                    if (depth < 0f) depth = hit.distance;
                    else if (Mathf.Abs(hit.distance - depth) > 0.12f) return false;
                }
            }
            if (depth < 1.2f) return false;

            float clear = SwingCityBoxes.WalkerClearRun(at.x * U, at.z * U, at.y * U, -toStreet.x, -toStreet.z, 13f * U, 0f) / U;
            if (Mathf.Abs(clear - depth) > 0.7f) return false;

            wall = at - toStreet * depth;
            return true;
        }

        static void ShopMaterials()
        {
            // `_cream` stands for the whole set: it is made last, so once it exists every material
            // here is built.
            if (_cream) return;

            _paint = new Material[ShopPaint.Length];
            for (int i = 0; i < _paint.Length; i++)
                _paint[i] = SwingLairKit.Std("Shop paint " + i, ShopPaint[i], 0.4f, 0f);

            _goods = new Material[Goods.Length];
            for (int i = 0; i < _goods.Length; i++)
                _goods[i] = SwingLairKit.Lit("Shop goods " + i, Goods[i], Goods[i] * 0.35f, 0.6f);

            _cream = SwingLairKit.Std("Shop awning", new Color(0.93f, 0.89f, 0.78f), 0.1f, 0f);
            _room = SwingLairKit.Lit("Shop window", new Color(0.75f, 0.58f, 0.36f), new Color(1f, 0.72f, 0.42f) * 0.85f, 0.2f);
            _shelf = SwingLairKit.Std("Shop shelf", new Color(0.33f, 0.2f, 0.11f), 0.3f, 0f);
            _dark = SwingLairKit.Std("Shop doorway", new Color(0.04f, 0.04f, 0.05f), 0.75f, 0f);
            _metal = SwingLairKit.Std("Shop brass", new Color(0.78f, 0.62f, 0.3f), 0.7f, 0.8f);
        }

        /// <summary>
        /// Adds a primitive under a parent with local position and scale, tilted about its local x.
        /// </summary>
        static Transform Piece(Transform under, string name, PrimitiveType type, Material m, Vector3 at, Vector3 size, float tilt = 0f)
        {
            Transform piece = SwingPrimitives.Create(under, name, type, m);
            piece.localPosition = at;
            piece.localScale = size;
            piece.localRotation = Quaternion.Euler(tilt, 0f, 0f);
            return piece;
        }

        /// <summary>
        /// Builds a shop front facing the street, with local z towards the street. One random index
        /// picks both the name and the paint.
        /// </summary>
        static Transform BuildShop(Transform under, Vector3 foot, Vector3 toStreet)
        {
            ShopMaterials();
            int which = UnityEngine.Random.Range(0, ShopNames.Length);
            Material paint = _paint[which];

            Transform shop = new GameObject("Shop front").transform;
            shop.SetParent(under, false);
            shop.SetPositionAndRotation(foot, Quaternion.LookRotation(toStreet, Vector3.up));

            Piece(shop, "Fascia", PrimitiveType.Cube, paint, new Vector3(0f, 3.27f, 0.1f), new Vector3(4.6f, 0.62f, 0.14f));
            Piece(shop, "Cornice", PrimitiveType.Cube, _cream, new Vector3(0f, 3.63f, 0.13f), new Vector3(4.75f, 0.1f, 0.2f));
            for (int s = -1; s <= 1; s += 2)
                Piece(shop, "Pilaster", PrimitiveType.Cube, paint, new Vector3(2.22f * s, 1.5f, 0.1f), new Vector3(0.2f, 3f, 0.16f));

            // The window, with two shelves of goods behind it.
            Piece(shop, "Stall riser", PrimitiveType.Cube, paint, new Vector3(-0.67f, 0.43f, 0.09f), new Vector3(2.9f, 0.86f, 0.14f));
            Piece(shop, "Sill", PrimitiveType.Cube, _shelf, new Vector3(-0.67f, 0.9f, 0.17f), new Vector3(2.95f, 0.08f, 0.3f));
            Piece(shop, "Window", PrimitiveType.Cube, _room, new Vector3(-0.67f, 1.72f, 0.04f), new Vector3(2.8f, 1.6f, 0.03f));
            for (int row = 0; row < 2; row++)
            {
                float y = 1.5f + row * 0.48f;
                Piece(shop, "Shelf", PrimitiveType.Cube, _shelf, new Vector3(-0.67f, y, 0.1f), new Vector3(2.7f, 0.035f, 0.1f));
                for (int g = 0; g < 15; g++)
                {
                    // Heights follow the index: g 0 in row 0 gives 0.3 (0 mod 3), g 1 gives 0.22,
                    // and g 4 gives 0.15 (28 mod 3 is 1, 20 mod 4 is 0).
                    float h = (g * 7 + row) % 3 == 0 ? 0.3f : (g * 5 + row) % 4 == 0 ? 0.15f : 0.22f;
                    Piece(shop, "Goods", PrimitiveType.Cylinder, _goods[(g * 3 + row + which) % _goods.Length],
                        new Vector3(-1.92f + g * 0.178f, y + 0.02f + h * 0.5f, 0.11f), new Vector3(0.1f, h * 0.5f, 0.07f));
                }
            }
            for (int m = 0; m < 3; m++)
                Piece(shop, "Mullion", PrimitiveType.Cube, paint, new Vector3(-2.07f + m * 1.4f, 1.72f, 0.17f), new Vector3(0.07f, 1.64f, 0.06f));

            Piece(shop, "Till", PrimitiveType.Cube, _dark, new Vector3(0.45f, 1.04f, 0.22f), new Vector3(0.36f, 0.2f, 0.24f));
            Piece(shop, "Till keys", PrimitiveType.Cube, _metal, new Vector3(0.45f, 1.15f, 0.27f), new Vector3(0.3f, 0.04f, 0.14f), 18f);

            // The door.
            Piece(shop, "Doorway", PrimitiveType.Cube, _dark, new Vector3(DoorX, 1.2f, 0.05f), new Vector3(1.04f, 2.4f, 0.04f));
            Piece(shop, "Door light", PrimitiveType.Cube, _room, new Vector3(DoorX, 2.67f, 0.06f), new Vector3(1.04f, 0.36f, 0.04f));
            for (int s = -1; s <= 1; s += 2)
                Piece(shop, "Door jamb", PrimitiveType.Cube, paint, new Vector3(DoorX + 0.56f * s, 1.42f, 0.11f), new Vector3(0.1f, 2.84f, 0.14f));
            Piece(shop, "Push bar", PrimitiveType.Cube, _metal, new Vector3(1.35f, 1.05f, 0.1f), new Vector3(0.6f, 0.05f, 0.05f));
            Piece(shop, "Step", PrimitiveType.Cube, _shelf, new Vector3(DoorX, 0.02f, 0.2f), new Vector3(1.2f, 0.04f, 0.36f));

            // A striped awning.
            for (int k = 0; k < 11; k++)
            {
                Material stripe = k % 2 == 0 ? paint : _cream;
                // Eleven stripes 0.418 wide from -2.09 cover about 4.6, the width of the fascia.
                float x = -2.09f + k * 0.418f;
                Piece(shop, "Awning", PrimitiveType.Cube, stripe, new Vector3(x, 2.82f, 0.62f), new Vector3(0.418f, 0.035f, 1.05f), 20f);
                Piece(shop, "Valance", PrimitiveType.Cube, stripe, new Vector3(x, 2.55f, 1.11f), new Vector3(0.418f, 0.18f, 0.025f));
            }

            ShopName(shop, ShopNames[which]);
            return shop;
        }

        /// <summary>
        /// Adds the shop's name as a TextMesh on the fascia. All shop names share one material,
        /// made on first use from the label shader or, failing that, the font's own.
        /// </summary>
        static void ShopName(Transform shop, string name)
        {
            if (_shopFont == null) _shopFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (_shopFont == null) return;

            var go = new GameObject("Shop name~nomerge");
            go.transform.SetParent(shop, false);
            go.transform.localPosition = new Vector3(0f, 3.28f, 0.19f);
            // A TextMesh reads from its back (-z) side, so it is turned 180° to read from the
            // street, which is local +z.
            go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

            var text = go.AddComponent<TextMesh>();
            text.text = name;
            text.font = _shopFont;
            text.fontSize = 96;
            text.fontStyle = FontStyle.Bold;
            text.anchor = TextAnchor.MiddleCenter;
            text.alignment = TextAlignment.Center;
            text.characterSize = 0.036f;
            text.color = new Color(0.98f, 0.94f, 0.82f);

            if (_shopText == null)
            {
                Shader shader = Shader.Find("Swing/Label3D");
                Material mat;
                if (shader != null)
                {
                    mat = new Material(shader);
                    mat.name = "Shop name 3D";
                    mat.mainTexture = _shopFont.material.mainTexture;
                }
                else mat = _shopFont.material;
                _shopText = mat;

                // The dynamic font can rebuild its atlas; this keeps the shared material on the
                // current texture. It is registered once, along with the material.
                Font.textureRebuilt += f =>
                {
                    if (_shopText != null && f == _shopFont) _shopText.mainTexture = f.material.mainTexture;
                };
            }
            go.GetComponent<MeshRenderer>().sharedMaterial = _shopText;
        }

        /// <summary>
        /// A capsule bag with a handle under the given parent; its material is made on first use.
        /// </summary>
        static Transform MakeBag(Transform under, Vector3 at)
        {
            if (!_leather) _leather = SwingLairKit.Std("Crime's bag", new Color(0.75f, 0.45f, 0.14f), 0.35f, 0f);

            Transform bag = new GameObject("The bag").transform;
            bag.SetParent(under, true);
            bag.position = at;
            Piece(bag, "Body", PrimitiveType.Capsule, _leather, Vector3.zero, new Vector3(0.3f, 0.24f, 0.2f)).localRotation = Quaternion.Euler(0f, 0f, 90f);
            Piece(bag, "Handle", PrimitiveType.Cylinder, _leather, new Vector3(0f, 0.17f, 0f), new Vector3(0.04f, 0.11f, 0.04f)).localRotation = Quaternion.Euler(0f, 0f, 90f);
            return bag;
        }
    }
}
