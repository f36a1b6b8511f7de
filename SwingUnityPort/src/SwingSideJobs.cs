/*
 * Runs two optional side missions from one persistent component that builds itself after the scene
 * loads. One is a walk along a courthouse wall that the player may protect or end. The other is a
 * news truck the player must clear before a countdown runs out. Update gates everything on Allowed
 * and looks up the director and player motor every two seconds until both are found. Once a second
 * it re-reads the saved flags, warms one look, restarts the street and kerb searches when the city
 * is rebuilt, and announces at most one job; then it steps each job's state machine. Each job
 * builds a set near the player, waits in a mission ring for interact, stages a crew through the
 * opponent director and ends by writing an ending code under its PlayerPrefs key. Striking a set
 * vanishes the crew, destroys the props and returns the state to Off. Player and set positions are
 * world metres, while crews, the city grid and the street search work in units, converted with U.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>Side jobs: two small missions offered around the city.
    ///
    /// THE MAN WHO WALKED: a man acquitted of a deadly fire comes out of the courthouse and
    /// walks along the wall to his car while a crew waits for him. Protect him and he walks,
    /// let the crew have him, or kill him yourself.
    ///
    /// NEWS 6: a crew takes the news truck in Times Square and goes out live in ninety
    /// seconds unless stopped. Stop them, then either put NEWS 6 back on the air or go on
    /// air yourself; the picture is rendered to the square's screens.
    /// </summary>
    [DefaultExecutionOrder(250)]
    public sealed class SwingSideJobs : MonoBehaviour
    {
        /// 1 m at 6.76 units per metre.
        const float U = 6.76f;

        /// <summary>
        /// Shown as the walk's ring marker, on-screen marker and cutscene title; NewsName plays the
        /// same part for the truck and is also painted on the truck's sides and back.
        /// </summary>
        public const string ManName = "THE MAN WHO WALKED";
        public const string NewsName = "NEWS 6";

        /// 0 untold · -1 told · then the ending: ManWalked, ManShot, ManCrew or ManKilled.
        public const string ManKey = "swing.sidejob.man";
        /// 0 untold · -1 told · then the ending: NewsRestored, NewsOnAir or NewsOut.
        public const string NewsKey = "swing.sidejob.news6";
        /// <summary>
        /// Written the moment a job is announced, so Tell never announces it again; every ending is
        /// positive, so the Max(0, …) in ManEnding and NewsEnding reports a told but unfinished job
        /// as 0.
        /// </summary>
        const int Told = -1;
        /// <summary>
        /// ManWalked when the crew are all down and he reaches the end of his walk; ManCrew when
        /// the crew's fourth hit drops him; ManShot or ManKilled when he goes down any other way,
        /// chosen by DownToRound.
        /// </summary>
        public const int ManWalked = 1;
        public const int ManShot = 2;
        public const int ManCrew = 3;
        public const int ManKilled = 4;
        /// <summary>
        /// NewsRestored and NewsOnAir come from the choice at the truck, NewsOut from the clock
        /// running out; NewsOut is the only ending StepNews treats like an untold job, so that job
        /// can be offered again.
        /// </summary>
        public const int NewsRestored = 1;
        public const int NewsOnAir = 2;
        public const int NewsOut = 3;

        // -- man who walked -----------------------------------------------------
        enum Man { Off, Set, Walk, After }
        /// <summary>
        /// Off until the player comes within TruckAt; Parked with the ring up; Taken while the
        /// clock runs; Clear once the crew is down; Asking while the choice panel is up; OnAir or
        /// OutLive while the square's screens show the air camera; After until the player is 300 m
        /// off.
        /// </summary>
        enum Truck { Off, Parked, Taken, Clear, Asking, OnAir, OutLive, After }

        /// Inside this of the door the set is built.
        const float SetAt = 300f;
        /// Out past this, the set is struck.
        const float StrikeAt = 420f;
        const float WalkAt = 150f;
        /// Further than this from him, or from the truck, and the job is given up.
        const float AbandonAt = 620f;
        const float PutAwayAt = 300f;
        /// <summary>
        /// Metres; StreetOf multiplies it by U and skips any grid cell whose centre is within that
        /// distance of the square's centre at (0, -950) units.
        /// </summary>
        const float OffTheSquare = 340f;
        /// <summary>
        /// Walk speed handed to Walk; the opening cutscene also uses it to predict where he is:
        /// WalkAt(t) = max(0, t - 1) × 1.05, so at 5 s he is about 4.2 m along.
        /// </summary>
        const float Pace = 1.05f;
        /// <summary>
        /// His pace after each hit that does not drop him; also the top of the random delay before
        /// each crowd member turns to look when the job ends.
        /// </summary>
        const float SlowPace = 0.8f;
        /// At latest, the crew opens up this far into his walk.
        const float AmbushAt = 9f;
        /// Or as soon as the player is this close to one of them.
        const float CrewSeesHimAt = 35f;
        /// <summary>
        /// Hits must be at least HitGap seconds of game time apart, so a burst of rounds counts
        /// once; the fourth goes through CrewRoundIn and marks the down as the crew's.
        /// </summary>
        const int HitsToDie = 4;
        const float HitGap = 2.4f;
        /// <summary>
        /// Crew members other than the lead stop hunting him once the player is within this many
        /// metres; the lead switches at 9 m.
        /// </summary>
        const float PlayerDrawsAt = 24f;
        const float PlayerDrawsLastAt = 9f;

        /// Told no closer together than this.
        const float ClockFrom = 90f;
        const float TakeAt = 230f;
        const float TruckAt = 520f;
        const float TruckGoneAt = 640f;
        /// <summary>
        /// Seconds the player stays on air; StageCrew also reuses it as the wait before a crew of
        /// two is accepted.
        /// </summary>
        const float AirSeconds = 20f;
        /// <summary>
        /// Seconds the crew's broadcast lasts after the clock runs out, before they flee.
        /// </summary>
        const float OutSeconds = 10f;
        /// <summary>
        /// Metres from the truck's kerb spot inside which the player is offered TAKE THE SIGNAL.
        /// </summary>
        const float TruckReach = 6.2f;
        /// <summary>
        /// Size of both air render textures, a 16:9 picture.
        /// </summary>
        const int AirWide = 512;
        const int AirHigh = 288;
        /// <summary>
        /// Pictures per second for the air camera, paced in LateUpdate on unscaled time.
        /// </summary>
        const float AirHz = 8f;
        /// <summary>
        /// Far clip of the air camera in metres; it only ever frames a subject a few metres away.
        /// </summary>
        const float AirFar = 150f;
        /// Every layer but Ignore Raycast.
        const int NotIgnoreRaycast = ~(1 << 2);

        /// <summary>
        /// The one live instance; the static properties read through it and report closed or zero
        /// when there is none.
        /// </summary>
        static SwingSideJobs _it;
        Man _man = Man.Off;
        Truck _truck = Truck.Off;
        /// <summary>
        /// True during the man's walk or any active truck state; Tell refuses to announce while it
        /// holds, so two jobs never run together.
        /// </summary>
        public static bool Running => _it != null && (_it._man == Man.Walk || _it.NewsRuns);
        /// <summary>
        /// Reset to false at the start of every Update and set only on frames that show this
        /// component's interact prompt, so it describes the current frame alone.
        /// </summary>
        public static bool OwnsY { get; private set; }
        public static bool ManOpen => _it != null && _it._manOpen;
        /// <summary>
        /// The courthouse door in metres, or zero when no street was found.
        /// </summary>
        public static Vector3 ManAt => _it != null ? _it._door : Vector3.zero;
        public static bool NewsOpen => _it != null && _it._newsOpen;
        public static Vector3 NewsAt => _it != null ? _it._truckAt : Vector3.zero;
        /// <summary>
        /// Ending code read straight from PlayerPrefs, so it works with no instance; untold and
        /// told both read as 0.
        /// </summary>
        public static int ManEnding => Mathf.Max(0, PlayerPrefs.GetInt(ManKey, 0));
        public static int NewsEnding => Mathf.Max(0, PlayerPrefs.GetInt(NewsKey, 0));

        /// <summary>
        /// The truck states between acceptance and the end of the broadcast; while any holds, the
        /// man's ring does not accept.
        /// </summary>
        bool NewsRuns => _truck == Truck.Taken || _truck == Truck.Clear
            || _truck == Truck.Asking || _truck == Truck.OnAir || _truck == Truck.OutLive;

        /// <summary>
        /// Found lazily in Update; until both the director and the motor exist, Update does nothing
        /// else.
        /// </summary>
        SwingOpponentDirector _dir;
        SwingPlayerMotor _motor;
        SwingInput _input;

        /// <summary>
        /// Clears the statics at subsystem registration, so a play session that starts without a
        /// domain reload does not see a previous session's instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _it = null; OwnsY = false; }

        /// <summary>
        /// After the first scene loads, creates one instance on an object that survives scene
        /// changes, unless one already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Object.FindFirstObjectByType<SwingSideJobs>() != null) return;
            var go = new GameObject("~SwingSideJobs");
            Object.DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingSideJobs>();
        }

        /// <summary>
        /// Also makes any instance placed in a scene the static one. The added SwingJobEyes calls
        /// AfterTheCamera, where the truck's two people are made.
        /// </summary>
        void Awake()
        {
            _it = this;
            // Turns off the layout pass for OnGUI.
            useGUILayout = false;
            gameObject.AddComponent<SwingJobEyes>().look = AfterTheCamera;
        }

        // =====================================================================
        // Eligibility
        // =====================================================================

        bool Allowed()
        {
            // Any of these vetoes both jobs outright; Update then strikes whatever is built.
            if (SwingNet.InRoom || SwingHomeScreen.HudSuppressed || SwingHomeScreen.Active) return false;
            if (SwingCourseMission.Running || SwingRangeMission.Running || SwingOverwatch.Running) return false;
            if (SwingSpace.InSpace || SwingDirector.On || SwingArmy.Active || SwingJobs.Running) return false;
            if (SwingCutscene.Playing || SwingTitleCard.Up || SwingSaveGame.Busy) return false;
            // In story mode the jobs also need crimes to belong to this part of the story and none
            // of the other story activities running.
            if (SwingSaveGame.InStory)
                return !SwingSaveGame.Lent && SwingStoryGuide.CrimesBelong
                    && !SwingStoreFire.Running && !SwingSkydive.Running && SwingRingRun.Now == null;
            // Outside story only sandbox with enemies enabled qualifies; _dir is never null here
            // because Update returns before this without it.
            return SwingHomeScreen.Chosen == SwingHomeScreen.Mode.Sandbox && _dir.enemiesEnabled;
        }

        void Update()
        {
            // Cleared first so a prompt from an earlier frame never leaves it set.
            OwnsY = false;
            if (_dir == null || _motor == null)
            {
                if (Time.unscaledTime > _findAt)
                {
                    // Searches at most every two unscaled seconds until found.
                    _findAt = Time.unscaledTime + 2f;
                    if (_dir == null) _dir = Object.FindFirstObjectByType<SwingOpponentDirector>();
                    if (_motor == null)
                    {
                        _motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
                        // Input comes from the motor's own object; InRing and the take-signal
                        // prompt treat a missing input as no press.
                        if (_motor != null) _input = _motor.GetComponent<SwingInput>();
                    }
                }
            }
            if (_dir == null || _motor == null) return;

            // While this component's cutscene plays nothing steps, so the truck clock and the walk
            // time stand still; afterwards the music hush is lifted here as well as in the
            // film-end callbacks.
            if (_film != null)
            {
                if (SwingCutscene.Playing) return;
                _film = null;
                SwingMusic.Hush = false;
            }
            // During the story's opening a running set is frozen in place rather than struck.
            if (SwingStoryOpening.Up && (_man != Man.Off || _truck != Truck.Off)) return;

            if (!Allowed())
            {
                // Leaving the allowed state tears both sets down and closes both jobs; _allowedFor
                // restarts, so Tell waits another 45 s after jobs are allowed again.
                if (_man != Man.Off) ManStrike();
                if (_truck != Truck.Off) TruckStrike();
                _manOpen = _newsOpen = false;
                _allowedFor = 0f;
                return;
            }
            float dt = Time.deltaTime;
            // Unscaled, so pauses and slow motion neither hurry nor hold back the first
            // announcement.
            _allowedFor += Time.unscaledDeltaTime;

            /// Once a second: the flags, one warm figure, and the searches.
            if (Time.unscaledTime >= _lookAt)
            {
                // Runs once a second on unscaled time.
                _lookAt = Time.unscaledTime + 1f;
                // Re-read each second, so an ending saved anywhere else is picked up here.
                _manFlag = PlayerPrefs.GetInt(ManKey, 0);
                _newsFlag = PlayerPrefs.GetInt(NewsKey, 0);
                Warm();

                /// Nothing to search until the city is built.
                if (SwingSignage.Built == 0) return;
                // Each search reruns when SwingSignage.Built changes, which happens when the city
                // is rebuilt; FindStreet only starts the search, which then runs a cell a frame.
                if (!_streetTried || _streetFor != SwingSignage.Built) FindStreet();
                if (!_truckTried || _truckFor != SwingSignage.Built) FindTruckSpot();

                Tell();
            }
            // One grid cell per frame until the search has covered the whole grid.
            if (_searching) StreetStep();

            // World metres, as used by every step below.
            Vector3 me = _motor.transform.position;
            StepMan(me, dt);
            StepNews(me, dt);
        }

        /// Told once, one job at a time.
        void Tell()
        {
            // Needs no job running, 45 s of allowed time, ClockFrom (90 s) since the last
            // announcement, the HUD showing and no subtitle up.
            if (Running || _allowedFor < 45f || Time.unscaledTime - _toldAt < ClockFrom
                || !SwingHud.Furniture || SwingSubtitle.Up) return;
            Vector3 me = _motor.transform.position;
            // The man is checked first; the return after announcing him means the news job waits
            // at least another 90 s.
            if (_manFlag == 0 && _manOpen)
            {
                // Saved before the announcement, so a restart never repeats it.
                PlayerPrefs.SetInt(ManKey, Told);
                PlayerPrefs.Save();
                _manFlag = Told;
                _toldAt = Time.unscaledTime;
                // Flat distance from the player to the door, shown in metres.
                SwingCompass.Say("NEW MISSION  ·  THE MAN WHO WALKED  ·  "
                    + SwingType.Metres(Flat(_door - me)), CDim, 6f);
                SwingSfx.Ui("crime_alert");
                Debug.Log("[SWING] side job · told: the man who walked, " + Flat(_door - me).ToString("0") + " m off");
                return;
            }
            if (_newsFlag == 0 && _newsOpen)
            {
                PlayerPrefs.SetInt(NewsKey, Told);
                PlayerPrefs.Save();
                _newsFlag = Told;
                _toldAt = Time.unscaledTime;
                SwingCompass.Say("NEW MISSION  ·  NEWS 6  ·  TIMES SQUARE  ·  "
                    + SwingType.Metres(Flat(_truckAt - me)), CDim, 6f);
                SwingSfx.Ui("crime_alert");
                Debug.Log("[SWING] side job · told: news 6, " + Flat(_truckAt - me).ToString("0") + " m off");
            }
        }

        /// <summary>
        /// Starts far in the past so the first announcement is not held by the 90 s gap.
        /// </summary>
        float _toldAt = -999f;

        // =====================================================================
        // Crews
        // =====================================================================

        float _stageTry = -1f;

        /// Three or four, or after a while two; otherwise none, and the offer comes round again.
        bool StageCrew(Vector3 siteSu, List<SwingOpponent> crew, Vector3 me)
        {
            // Remembers when the first try for the current crew was made; reset to -1 only on
            // success.
            if (_stageTry < 0f) _stageTry = Time.unscaledTime;
            // Asks for three or four (Random.Range's integer upper bound is exclusive) at the site
            // in units; the player is converted to units too.
            int banked = _dir.StageCrime(siteSu, Random.Range(3, 5), crew, me * U);
            // Three or more are kept; two are kept only once more than AirSeconds have passed
            // since the first try. Two at 10 s fails, two at 25 s succeeds; anything short is
            // vanished so no partial crew is left.
            if (banked < 3 && (banked != 2 || Time.unscaledTime - _stageTry <= AirSeconds))
            {
                foreach (var c in crew) { Clean(c); _dir.Vanish(c); }
                crew.Clear();
                Debug.Log($"[SWING] side job · a crew: only {banked} free just now, asked for three");
                return false;
            }
            _stageTry = -1f;
            // Each member is marked a crime man; one whose anchor spot is taken is moved to a free
            // spot and its pose rewritten there.
            foreach (var x in crew)
            {
                Clean(x);
                x.crimeMan = true;
                Vector3 p = x.anchor;
                if (!SwingOpponentAI.StandingSpotFree(p.x, p.z, p.y)
                    && SwingOpponentAI.FreeStandingSpot(ref p))
                {
                    x.anchor = p;
                    x.sx = p.x; x.sz = p.z;
                    SwingOpponentPose.Write(x, 1f);
                }
            }
            return true;
        }

        /// <summary>
        /// Clears the job-specific orders: hunt target, holds, broken state, and a flee tactic; any
        /// other tactic is left as it is.
        /// </summary>
        static void Clean(SwingOpponent o)
        {
            if (o == null) return;
            o.hunts = null; o.armyHold = false; o.armyPin = false; o.broke = false;
            if (o.tac == "flee") { o.tac = ""; o.tacT = 0f; }
        }

        /// <summary>
        /// True when no street crime is active or it is more than 60 m off; both rings refuse to
        /// accept otherwise.
        /// </summary>
        static bool CrimeClear(Vector3 me)
        {
            return !SwingCrime.Active || Flat(me - SwingCrime.Site) > 60f;
        }

        // =====================================================================
        // Shared
        // =====================================================================

        static float Flat(Vector3 d) { return new Vector2(d.x, d.z).magnitude; }
        /// <summary>
        /// Heading in degrees from +z toward +x, the convention of Unity's Y rotation: (1, 0, 0)
        /// gives 90.
        /// </summary>
        static float Yaw(Vector3 d) { return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg; }
        /// <summary>
        /// The man's look; Warm and WalkDress pass the same pair with the outfit written as a
        /// literal.
        /// </summary>
        const int SuitOutfit = 28;
        const string SuitSkin = "#D8B090";

        static readonly Color CDim = new Color(0.8f, 0.82f, 0.86f);
        /// <summary>
        /// Six looks, one per crowd member; the index also sets where that member stands along the
        /// walk.
        /// </summary>
        static readonly (int outfit, string skin)[] Crowd =
        {
            (17, "#E8C4A0"), (18, "#6B4A32"), (24, "#C9A27E"),
            (35, "#3E2A1E"), (25, "#E0B898"), (38, "#B97854"),
        };
        /// <summary>
        /// Posture lift handed to every actor built here.
        /// </summary>
        public static float Upright = 1.55f;
        /// <summary>
        /// Index 0 is the reporter and index 1 the cameraman, the names NewsPerson gives them.
        /// </summary>
        static readonly (int outfit, string skin)[] NewsPeopleLooks = { (28, "#3E2A1E"), (25, "#E8C4A0") };

        /// <summary>
        /// Default skin data with the outfit and skin set, the clothing colour blanked and the
        /// parts list emptied, so the same pair always describes the same look.
        /// </summary>
        static SwingCharacterSkinData Look(int outfit, string skin)
        {
            var d = SwingCharacterSkin.Default();
            d.outfitPreset = outfit;
            d.skinColor = skin;
            d.clothingColor = "";       // use the preset's own
            d.parts.Clear();
            return d;
        }

        /// Warmed one a second in Update rather than all at once when the set is built.
        int _warmed = -1;
        /// <summary>
        /// Time the last look was warmed, or -1 until then.
        /// </summary>
        float _warmDoneAt = -1f;
        /// <summary>
        /// True 8 s after warming finished; ManBuild waits for it.
        /// </summary>
        bool Painted => _warmDoneAt >= 0f && Time.unscaledTime - _warmDoneAt > 8f;

        /// <summary>
        /// WalkDress asks for the looks within 900 m and drops them beyond 1100 m; the 200 m
        /// between keeps the request from flickering at one distance.
        /// </summary>
        const float DressFrom = 900f;
        const float DressDropAt = 1100f;
        /// <summary>
        /// Each dresser fetches looks on request and makes actors from them; its Clear drops both.
        /// </summary>
        readonly SwingCastDresser _walkDress = new SwingCastDresser("the man who walked");
        readonly SwingCastDresser _newsDress = new SwingCastDresser("NEWS 6's people (the side job)");

        /// <summary>
        /// Posts a danger marker 1 m above the member's N[1] node, converted from units to metres.
        /// </summary>
        static void MarkCrew(SwingOpponent o)
        {
            SwingMarker.Post(o.N[1].pos / U + Vector3.up * 1f, "CREW", SwingMarker.Kind.Danger, null, false);
        }

        /// <summary>
        /// One look per call, once a second from Update: the man's at -1, then crowd looks 0 to 5.
        /// Warming ends on the seventh call, about seven seconds after the first, and stops for
        /// good once the man's job has an ending.
        /// </summary>
        void Warm()
        {
            if (_manFlag > 0 || _warmed >= Crowd.Length) return;
            if (_warmed < 0) SwingCharacterSkin.Warm(Look(28, SuitSkin));
            else SwingCharacterSkin.Warm(Look(Crowd[_warmed].outfit, Crowd[_warmed].skin));
            _warmed++;
            if (_warmed >= Crowd.Length) _warmDoneAt = Time.unscaledTime;
        }

        /// <summary>
        /// Asks for all seven looks once, when the job is open and within 900 m and nothing is
        /// asked yet; drops them when the job closes or the player goes past 1100 m.
        /// </summary>
        void WalkDress(Vector3 me)
        {
            float dist = Flat(me - _door);
            if (!_manOpen || dist > DressDropAt) { if (_walkDress.Count > 0) _walkDress.Clear(); return; }
            if (dist > DressFrom || _walkDress.Count > 0) return;
            _walkDress.Want(Look(28, SuitSkin));
            foreach (var c in Crowd) _walkDress.Want(Look(c.outfit, c.skin));
        }

        /// <summary>
        /// True only once every requested look is ready; ManBuild waits for it so no actor is made
        /// half dressed.
        /// </summary>
        bool WalkDressed => _walkDress.Count > 0 && _walkDress.AllReady;

        // =====================================================================
        // The man who walked
        // =====================================================================

        bool _streetTried, _searching;
        /// <summary>
        /// _streetFor is the SwingSignage.Built count the street search ran for; _searchGx and
        /// _searchGz are the next cell to scan and _searchBest the best rank seen.
        /// </summary>
        int _streetFor, _searchGx, _searchGz;
        float _searchBest;
        /// <summary>
        /// The chosen street in units: _lineX the walk's x, _doorZ and _endZ its ends, _dz the
        /// walk's direction along z (±1), _s the side (±1) and _wallX the wall line.
        /// </summary>
        float _lineX, _doorZ, _endZ, _dz, _s, _wallX;
        Vector3 _door;
        Transform _manSet;
        SwingActor _manA;
        SwingTraffic.Car _car;
        /// <summary>
        /// _manT counts seconds since acceptance; _manHitAt is the game time of the last counted
        /// hit.
        /// </summary>
        float _manT, _manHitAt, _fleeAt, _setRetryAt;
        int _manHits, _manPending, _manSaid, _crowdNext;
        /// <summary>
        /// _ambushed once the crew are released; _crewBlow only during the crew's fatal round;
        /// _gotIn when he heads for the car and _manIn once he is in it; _crewGone while the crew
        /// fades.
        /// </summary>
        bool _ambushed, _crewBlow, _manIn, _gotIn, _crewGone;
        readonly List<SwingActor> _crowd = new List<SwingActor>(6);
        readonly List<SwingOpponent> _crew = new List<SwingOpponent>(4);
        /// <summary>
        /// One flag per crew member, set on the frame an attack lands so a swing counts only once;
        /// grown to the crew size at acceptance.
        /// </summary>
        bool[] _blew = new bool[8];

        /// Started once per built city; searched a cell a frame.
        void FindStreet()
        {
            // Closes the job and clears the door until the search finds somewhere.
            _streetTried = true; _streetFor = SwingSignage.Built; _manOpen = false;
            _door = Vector3.zero; _searching = true;
            // Starts at one corner of the grid; StreetStep moves along gx and then to the next row
            // of gz.
            _searchGx = -SwingCityBoxes.CityRadius; _searchGz = SwingCityBoxes.GridZMin;
            _searchBest = float.NegativeInfinity;
        }

        /// <summary>
        /// Scans the current cell, then advances: gx runs from -CityRadius to CityRadius, then gz
        /// rises by one, until gz passes GridZMax.
        /// </summary>
        void StreetStep()
        {
            StreetOf(_searchGx, _searchGz);
            if (++_searchGx > SwingCityBoxes.CityRadius)
            {
                _searchGx = -SwingCityBoxes.CityRadius;
                if (++_searchGz > SwingCityBoxes.GridZMax) _searching = false;
            }
            if (!_searching)
            {
                // Nothing ranked: the door stays zero, which keeps the job closed until the next
                // rebuild.
                if (float.IsNegativeInfinity(_searchBest))
                {
                    Debug.Log("[SWING] side job · the man who walked: no street in this city with room for him");
                    return;
                }
                // The door sits on the wall line at the chosen door z, in metres.
                _door = OnStreet(_wallX, _doorZ);
                Debug.Log($"[SWING] side job · the man who walked: door at {_door:F1}, walks {Mathf.Abs(_endZ - _doorZ) / U:0} m along x {_lineX / U:0.0}, {(_lineX - _wallX) * _s / U:0.0} m off the wall");
            }
        }

        /// A run of sidewalk long enough to walk, beside a tall wall of even depth at the door,
        /// away from the square and from other jobs.
        const float PorticoHalf = 38f;

        /// <summary>
        /// Tries the sidewalk down each x side of one grid cell and keeps the best street seen so
        /// far in the _line… fields.
        /// </summary>
        void StreetOf(int gx, int gz)
        {
            // Samples run along z inside the cell's sidewalk length, kept 14 units from each end
            // and spaced 10 units.
            float inset = SwingCityBoxes.SidewalkZ * 0.5f;
            const float margin = 14f;
            const float step = 10f;
            float xc = gx * SwingCityBoxes.CellX, zc = gz * SwingCityBoxes.CellZ;
            // Water, the park and the warehouse district are never used.
            if (!SwingOcean.IsLand(xc, zc) || SwingCentralPark.IsParkWorld(xc, zc)
                || SwingWarehouseDistrict.IsWarehouseWorld(xc, zc)) return;
            // OffTheSquare is in metres, hence the U.
            if (Vector2.Distance(new Vector2(xc, zc), new Vector2(0f, -950f)) < OffTheSquare * U) return;
            for (int side = -1; side <= 1; side += 2)
            {
                // walk is the longest walk taken, want the shortest run of standable sidewalk
                // worth trying.
                const float walk = 380f, want = 300f;
                float x = xc + side * (SwingCityBoxes.SidewalkX * 0.5f - 9f), z = zc;
                // Finds the longest run of consecutive standable samples; run grows by step per
                // sample. Thirty-one standable samples in a row give best = 310 starting at s0,
                // which passes want.
                float best = 0f, s0 = 0f, run = 0f, runAt = 0f;
                for (float s = z - inset + margin; s <= z + inset - margin; s += step)
                {
                    bool stand = Stand(x, s);
                    if (!stand) run = 0f;
                    else { if (run == 0f) runAt = s; run += step; if (run > best) { best = run; s0 = runAt; } }
                }
                // A run shorter than 300 units is not tried.
                if (best < want) continue;
                // The door is tried at each end of the run, PorticoHalf in from it, walking toward
                // the other end.
                for (int end = 0; end < 2; end++)
                {
                    float sign = end == 0 ? 1f : -1f;
                    float z0 = end == 0 ? s0 + PorticoHalf : s0 + best - PorticoHalf;
                    // The wall must be at least 14 units in, within 5 units of that depth
                    // PorticoHalf either side of the door, and the building 2 units behind the
                    // wall at least 90 high.
                    float wlY = WallIn(x, z0, side);
                    if (wlY < 14f || Mathf.Abs(WallIn(x, z0 - PorticoHalf, side) - wlY) > 5f
                        || Mathf.Abs(WallIn(x, z0 + PorticoHalf, side) - wlY) > 5f
                        || SwingCityBoxes.GroundHeightAt(x - side * (wlY + 2f), z0, 99999f) < 90f) continue;
                    // Walk length is capped at 380 and must be at least 280: with best = 330, ext
                    // = min(330 - 38 - 8, 380) = 284, which passes.
                    float ext = Mathf.Min(best - PorticoHalf - 8f, walk);
                    if (ext < walk - 100f) continue;
                    // The midpoint of the walk is what is kept away from other jobs.
                    float z1 = z0 + sign * ext * 0.5f;
                    if (NearAPlace(x, z1)) continue;
                    float dist = Vector2.Distance(new Vector2(x, z1), new Vector2(0f, -950f));
                    /// Prefers the longest run, then closer in.
                    float rank = ext / walk * 2f + Mathf.Min(best - ext - 16f, 110f) / 110f - dist / 3000f;
                    if (rank <= _searchBest) continue;
                    _searchBest = rank;
                    // _wallX lies on the far side of the walk line from _s, so +_s points away
                    // from the wall.
                    _lineX = x; _doorZ = z0; _endZ = z0 + sign * ext; _dz = sign; _s = side; _wallX = x - side * wlY;
                }
            }
        }

        /// How far sideways from the kerb the first building footprint starts, or 0.
        static float WallIn(float x, float z, int side)
        {
            // Steps 3 units at a time from 5 to 77; 0 means no building within reach, which
            // StreetOf's 14-unit test rejects.
            for (float d = 5f; d < 80f; d += 3f)
                if (SwingCityBoxes.FootprintAt(x - side * d, z, 0f)) return d;
            return 0f;
        }

        /// Somewhere a body can stand: free, walkable, outside the park and the towers.
        static bool Stand(float x, float z)
        {
            // Checks at the street surface height, which also feeds the tower test.
            float g = SwingCityBoxes.StreetSurfaceHeightAt(x, z);
            return SwingOpponentAI.StandingSpotFree(x, z, g) && !SwingSubway.BlocksWalker(x, z)
                && !SwingCentralPark.IsParkWorld(x, z)
                && !SwingApartment.IsInsideTower(x, g, z);
        }

        /// Somewhere that already has a job.
        static bool NearAPlace(float x, float z)
        {
            // Scaled to metres; any listed door, start or spot within 60 m of it counts as taken.
            var p = new Vector2(x, z) / U;
            bool Near(Vector3 at) { return Vector2.Distance(p, new Vector2(at.x, at.z)) < 60f; }
            if (SwingGunRange.Built && Near(SwingGunRange.Door)) return true;
            if (SwingJewelryStore.Door != Vector3.zero && Near(SwingJewelryStore.Door)) return true;
            if (SwingDepot.Built && Near(SwingDepot.Instance.Door)) return true;
            if (SwingAlleyCourse.BlockBuilt && Near(SwingAlleyCourse.MissionStart)) return true;
            if (SwingSkyStop.Ready && Near(SwingSkyStop.Circle)) return true;
            if (SwingOverwatch.Nest != null && Near(SwingOverwatch.Nest.Value)) return true;
            if (SwingApartment.SpawnSource != Vector3.zero && Near(SwingRoomStart.HomeWorld)) return true;
            return false;
        }

        bool _manOpen, _newsOpen;
        int _manFlag, _newsFlag;
        float _findAt, _lookAt, _allowedFor;

        void StepMan(Vector3 me, float dt)
        {
            // An ending set by ManDown is applied on the next step rather than inside the down
            // callback.
            if (_manPending != 0 && (_man == Man.Set || _man == Man.Walk))
            {
                ManEnds(_manPending);
                return;
            }
            switch (_man)
            {
                case Man.Off:
                    // Open while there is no ending yet and a door was found.
                    _manOpen = _manFlag <= 0 && _door != Vector3.zero;
                    WalkDress(me);
                    // Built only once the looks are warmed and dressed, within 300 m, and after
                    // _setRetryAt.
                    if (_manOpen && Painted && WalkDressed && Flat(me - _door) < SetAt
                        && Time.unscaledTime >= _setRetryAt)
                        ManBuild(me);
                    break;

                case Man.Set:
                    _manOpen = true;
                    /// The crowd one a frame.
                    if (_crowdNext < Crowd.Length) { CrowdOne(_crowdNext++); break; }
                    // The 120 m gap between SetAt and StrikeAt keeps the set from being built and
                    // struck back and forth.
                    if (Flat(me - _door) > StrikeAt) { ManStrike(); break; }
                    // No acceptance while the news job runs or a street crime is close.
                    if (!NewsRuns && CrimeClear(me) && InRing(me, _manRingAt, ManName)) ManAccept(me);
                    break;

                case Man.Walk:
                    _manOpen = false;
                    ManWalk(me, dt);
                    break;

                case Man.After:
                    _manOpen = false;
                    ManAfter(me);
                    break;
            }
        }

        void ManBuild(Vector3 me)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Half a metre out from the wall toward the street, in units; he is made there facing
            // outward.
            Vector3 doorSu = new Vector3(_wallX + _s * 0.5f * U, 0f, _doorZ);
            Vector3 at = OnStreet(doorSu.x, doorSu.z);
            _manSet = new GameObject("~The man who walked").transform;
            Portico();
            ParkTheCar();
            Vector3 outward = new Vector3(_s, 0f, 0f);
            _manA = _walkDress.Make(Look(SuitOutfit, SuitSkin), "The man who walked", at, Yaw(outward));
            _manA.transform.SetParent(_manSet, true);
            // onDown ends the job; notHisRound sends every round that reaches him through ManHit.
            _manA.onDown = ManDown;
            _manA.notHisRound = ManTakesRound;
            _manA.LookSpeed(0.35f, SlowPace);
            _manA.slowestSteps = 0.4f;
            _manA.Rig.postureLift = Upright;
            // Every per-run field is reset, since a struck set can be built again.
            _crowd.Clear();
            _crowdNext = 0;
            _manT = 0f;
            _manHits = 0;
            _manHitAt = -99f;
            _manPending = 0;
            _manSaid = 0;
            _ambushed = false;
            _crewBlow = false;
            _manIn = false;
            _gotIn = false;
            _crewGone = false;

            // The ring sits 6.5 m behind the door, opposite the direction of his walk, on the walk
            // line.
            Vector3 ring = new Vector3(_lineX, 0f, _doorZ - _dz * 6.5f * U);
            ring.y = SwingCityBoxes.StreetSurfaceHeightAt(ring.x, ring.z);
            SwingOpponentAI.FreeStandingSpot(ref ring);
            // Stored in metres for InRing and MakeRing.
            _manRingAt = ring / U;
            _manRing = MakeRing(_manSet, _manRingAt);
            _man = Man.Set;
            Debug.Log($"[SWING] side job · the man who walked: the set is up, the ring at {_manRingAt:F1}, car {_car != null}, {watch.ElapsedMilliseconds} ms");
        }

        /// One of the crowd along his walk, facing in toward him.
        void CrowdOne(int i)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Metres between the walk line and the wall, signed so it is positive on the street
            // side.
            float off = (_lineX - _wallX) * _s / U;
            // Member i stands a fraction along the walk: 0.06 for i = 0, 0.885 for i = 5.
            float along = 0.06f + i * 0.165f;
            float z = Mathf.Lerp(_doorZ, _endZ, along);
            // Odd members try the wall side first when there is more than 3 m there; each member
            // gets two tries, switching side after each.
            bool wallSide = (i & 1) == 1 && off > 3f;
            Vector3 at = default(Vector3);
            bool free = false;
            for (int k = 0; k < 2 && !free; k++)
            {
                // 1.4 m toward the wall, or 1.15 m out toward the street.
                float x = _lineX + (wallSide ? -_s * 1.4f * U : _s * 1.15f * U);
                free = SwingOpponentAI.StandingSpotFree(x, z, SwingCityBoxes.StreetSurfaceHeightAt(x, z));
                at = OnStreet(x, z);
                wallSide = !wallSide;
            }
            // A member with no free spot is skipped, so the crowd can hold fewer than six.
            if (!free) return;
            // Faces toward the walk line and back toward the door, so they watch him come.
            Vector3 face = new Vector3(_lineX / U - at.x, 0f, -_dz * 2f);
            var a = _walkDress.Make(Look(Crowd[i].outfit, Crowd[i].skin), "Crowd " + i, at, Yaw(face));
            a.transform.SetParent(_manSet, true);
            a.Rig.postureLift = Upright;
            a.onDown = CrowdDown;
            a.notHisRound = (w, dir, hole) => { };
            // Each turns to follow him after its own delay, 0.4 s plus 0.15 s per index.
            a.LookAt(_manA, 0.4f + i * 0.15f, 60f);
            _crowd.Add(a);
            Debug.Log($"[SWING] side job · the man who walked: {a.name} in {watch.ElapsedMilliseconds} ms");
        }

        /// His car, parked at the end of the walk on the nearer kerb.
        void ParkTheCar()
        {
            var t = SwingTraffic.Instance;
            if (t == null) return;
            // Uses whichever parking line at the walk's end is nearer the walk line.
            float centre = SwingRoads.CentreLine(true, _lineX);
            float right = SwingRoads.ParkAt(true, centre, 1f);
            float left = SwingRoads.ParkAt(true, centre, -1f);
            Vector3 at = OnStreet(Mathf.Abs(right - _lineX) < Mathf.Abs(left - _lineX) ? right : left, _endZ);
            var cars = t.Cars;
            // Backwards, so a despawn that removes from Cars leaves the remaining indices valid.
            for (int i = cars.Count - 1; i >= 0; i--)
            {
                var c = cars[i];
                // Clears any parked car within 8 m of the spot first.
                if (c != null && c.parked && !c.loose && c.root != null && Flat(c.root.position - at) < 8f)
                    t.DespawnCar(c);
            }
            var car = t.SpawnParkedShell("luxury", new Color(0.05f, 0.05f, 0.06f));
            if (car == null || car.root == null) return;
            car.root.position = at;
            // Faces the way he walks; pos and lane repeat the root's position in units along and
            // across the road.
            car.root.rotation = Quaternion.Euler(0f, _dz > 0f ? 0f : 180f, 0f);
            car.parked = true;
            car.alongZ = true;
            car.dir = _dz;
            car.pos = at.z * U;
            car.lane = at.x * U;
            car.speed = 0f;
            car.vel = 0f;
            car.root.gameObject.SetActive(true);
            _car = car;
        }

        /// Steps, door, columns and pediment on the courthouse wall.
        void Portico()
        {
            // Materials are cached by name, so each build reuses them.
            var stone = Mat("Courthouse stone", 0xC4BFB2, 0.15f);
            var doorMat = Mat("Courthouse door", 0x14110E, 0.25f);
            Vector3 door = OnStreet(_wallX, _doorZ);
            Vector3 outward = new Vector3(_s, 0f, 0f);
            // Every piece is placed from the door in metres: outward from the wall, up, and along
            // z.
            Part(PrimitiveType.Cube, stone, door + outward * 0.75f + Vector3.up * 0.07f,
                new Vector3(1.5f, 0.14f, 10.4f), Quaternion.identity, false);
            Part(PrimitiveType.Cube, doorMat, door + outward * 0.06f + Vector3.up * 1.75f,
                new Vector3(0.12f, 3.5f, 2.4f), Quaternion.identity, false);
            Part(PrimitiveType.Cube, stone, door + outward * 0.1f + Vector3.up * 1.75f + Vector3.forward * 1.32f,
                new Vector3(0.2f, 3.5f, 0.24f), Quaternion.identity, false);
            Part(PrimitiveType.Cube, stone, door + outward * 0.1f + Vector3.up * 1.75f - Vector3.forward * 1.32f,
                new Vector3(0.2f, 3.5f, 0.24f), Quaternion.identity, false);
            Part(PrimitiveType.Cube, stone, door + outward * 0.1f + Vector3.up * 3.62f,
                new Vector3(0.2f, 0.24f, 2.88f), Quaternion.identity, false);
            // The four columns keep their colliders; every other piece is for looks only.
            foreach (float z in new[] { -3.9f, -2.2f, 2.2f, 3.9f })
                Part(PrimitiveType.Cylinder, stone, door + outward * 1.1f + Vector3.up * 2.74f + Vector3.forward * z,
                    new Vector3(0.56f, 2.6f, 0.56f), Quaternion.identity, true);
            float top = 5.34f;
            Part(PrimitiveType.Cube, stone, door + outward * 0.72f + Vector3.up * (top + 0.4f),
                new Vector3(1.6f, 0.8f, 10.2f), Quaternion.identity, false);
            foreach (float side in new[] { -1f, 1f })
                Part(PrimitiveType.Cube, stone, door + outward * 0.72f + Vector3.up * (top + 1.45f) + Vector3.forward * (side * 2.6f),
                    new Vector3(1.6f, 0.3f, 5.6f), Quaternion.Euler(side * 21f, 0f, 0f), false);
            // The name faces the street, 1.54 m out from the wall.
            Label(_manSet, "COUNTY COURTHOUSE", door + outward * 1.54f + Vector3.up * (top + 0.4f),
                Quaternion.LookRotation(-outward, Vector3.up), 0.42f, new Color(0.13f, 0.11f, 0.09f));
        }

        /// <summary>
        /// Parents under _manSet unless another parent is given, so striking the set removes every
        /// piece; the world position is set after parenting.
        /// </summary>
        Transform Part(PrimitiveType type, Material m, Vector3 at, Vector3 size, Quaternion turn, bool solid, Transform under = null)
        {
            var go = GameObject.CreatePrimitive(type);
            if (!solid)
            {
                var col = go.GetComponent<Collider>();
                if (col != null) Object.Destroy(col);
            }
            go.transform.SetParent(under != null ? under : _manSet, false);
            go.transform.SetPositionAndRotation(at, turn);
            go.transform.localScale = size;
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            return go.transform;
        }

        // ---- mission rings ---------------------------------------------------

        const float RingRadius = 2.4f;
        Vector3 _manRingAt, _newsRingAt;
        bool _manSeen, _newsSeen;
        Transform _manRing, _newsRing;

        static void RingOff(ref Transform ring)
        {
            // Takes the field by ref so it is nulled as the ring is destroyed.
            if (ring != null) Object.Destroy(ring.gameObject);
            ring = null;
        }

        /// <summary>
        /// A glow disc, a ring and a fading column, all unlit by shadow, parented under the set so
        /// it goes with it.
        /// </summary>
        Transform MakeRing(Transform under, Vector3 at)
        {
            Color hero = SwingUI.HeroC;
            var ringMat = SwingCourseMission.Solid("Side job ring", hero);
            var glowMat = SwingCourseMission.Glow("Side job glow", new Color(hero.r, hero.g, hero.b, 0.22f), null);
            var columnMat = SwingCourseMission.Glow("Side job column", new Color(hero.r, hero.g, hero.b, 0.45f), SwingCourseMission.FadeUp());
            Transform root = new GameObject("Mission ring").transform;
            void Layer(string n, Mesh mesh, Material m, float y)
            {
                var go = new GameObject(n, typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(root, false);
                go.transform.localPosition = Vector3.up * y;
                go.GetComponent<MeshFilter>().sharedMesh = mesh;
                var r = go.GetComponent<MeshRenderer>();
                r.sharedMaterial = m;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            root.SetParent(under, false);
            root.position = at;
            Layer("Glow", SwingCourseMission.Disc(RingRadius - 0.3f, 48), glowMat, 0.05f);
            Layer("Ring", SwingCourseMission.Ring(RingRadius - 0.3f, RingRadius, 64), ringMat, 0.07f);
            Layer("Column", SwingCourseMission.Tube(RingRadius, 3.2f, 48), columnMat, 0.07f);
            return root;
        }

        /// True on the frame the player accepts, standing in the ring.
        bool InRing(Vector3 me, Vector3 at, string name)
        {
            // A zero spot means no ring was placed.
            if (at == Vector3.zero) return false;
            Vector3 d = me - at;
            // The ring's marker shows within 45 m.
            if (d.sqrMagnitude < 45f * 45f)
                SwingMarker.City(at + Vector3.up * 3.6f, name, SwingMarker.Kind.Place, "MISSION");
            const float reach = RingRadius + 0.4f;
            // Accepts within 2.8 m across and 2.5 m up or down.
            if (new Vector2(d.x, d.z).sqrMagnitude > reach * reach || Mathf.Abs(d.y) > 2.5f) return false;
            if (SwingDriver.Active || SwingDriver.Transitioning || _motor.Seated || SwingPlayerDamage.Dead) return false;
            // Claims the interact button for this frame and shows the prompt.
            OwnsY = true;
            SwingHud.Prompt(SwingAsk.Interact("ACCEPT THE MISSION"), SwingHud.Pri.Interact);
            if (_input == null || !_input.InteractPressed) return false;
            // Consumes the press so nothing else acts on it.
            _input.ConsumeInteract();
            return true;
        }

        // ---- openings --------------------------------------------------------

        SwingCutscene _film;
        AudioSource _filmVoice;
        const float FilmVoiceGain = 1.6f;

        void FilmSay(List<SwingCutscene.Cue> cues, List<SwingCutscene.Line> lines, float at,
                     string clip, string who, string text, Color ink, out float len)
        {
            // Line length is the clip's length, or 1.5 s plus 0.04 s per character without one: 40
            // characters give 3.1 s. Callers chain the next line's start from len.
            var c = Resources.Load<AudioClip>("VO/" + clip);
            len = c != null ? c.length : 1.5f + text.Length * 0.04f;
            lines.Add(new SwingCutscene.Line { at = at, len = len, who = who, text = text, colour = ink });
            cues.Add(new SwingCutscene.Cue
            {
                at = at,
                sound = true,
                act = () =>
                {
                    // Without a clip the subtitle line still shows but nothing plays.
                    if (c == null) return;
                    MakeVoice();
                    _filmVoice.PlayOneShot(c, FilmVoiceGain);
                }
            });
        }

        /// <summary>
        /// A live line outside any cutscene; without its clip there is no subtitle either.
        /// </summary>
        void FilmVoice(string clip, string who, string text)
        {
            var c = Resources.Load<AudioClip>("VO/" + clip);
            if (c == null) return;
            MakeVoice();
            _filmVoice.PlayOneShot(c, FilmVoiceGain);
            SwingSubtitle.Say(who, text, c.length, false);
        }

        /// <summary>
        /// A 2D source at the highest priority, parented to this object, made once and exempt from
        /// the cabin muffle.
        /// </summary>
        void MakeVoice()
        {
            if (_filmVoice != null) return;
            _filmVoice = new GameObject("Side job's voice").AddComponent<AudioSource>();
            _filmVoice.transform.SetParent(transform, false);
            _filmVoice.priority = 0;
            _filmVoice.spatialBlend = 0f;
            _filmVoice.playOnAwake = false;
            SwingCabinMuffle.Exempt(_filmVoice);
        }

        /// <summary>
        /// Every shot shares the same focus distance, aperture and hand shake; focusOn keeps the
        /// focus on a moving subject.
        /// </summary>
        static SwingCutscene.Shot FilmShot(float at, float len, Vector3 eye, Vector3 look, float fov,
                                           string note, System.Func<Vector3> on)
        {
            return new SwingCutscene.Shot
            {
                at = at, len = len, eye = eye, look = look, fov = fov,
                focus = 8f, focusOn = on, aperture = 3.5f, hand = 0.1f, note = note
            };
        }

        /// The first of a few eye positions that is not inside anything and sees its subject.
        static Vector3 FilmClear(Vector3 eye, Vector3 at, Vector3 other)
        {
            // Candidates in order: the given eye, the other eye, 40% of the way from each to the
            // subject, then 65% from the first. One fails if a 0.3 m sphere there touches anything
            // or a ray toward the subject hits something more than 1.2 m short of it.
            foreach (var c in new[] { eye, other, Vector3.Lerp(eye, at, 0.4f), Vector3.Lerp(other, at, 0.4f), Vector3.Lerp(eye, at, 0.65f) })
            {
                if (Physics.CheckSphere(c, 0.3f, NotIgnoreRaycast, QueryTriggerInteraction.Ignore)) continue;
                Vector3 d = at - c;
                float dist = d.magnitude;
                if (dist <= 1.3f || !Physics.Raycast(c, d / dist, dist - 1.2f, NotIgnoreRaycast, QueryTriggerInteraction.Ignore))
                    return c;
            }
            // When every candidate fails, the given eye is used.
            return eye;
        }

        void ManAccept(Vector3 me)
        {
            // Predicted metres walked t seconds into the film, allowing a one-second start.
            float WalkAt(float t) { return Mathf.Max(0f, t - 1f) * Pace; }

            // Any street crime stands down before the crew is staged.
            SwingCrime.StandDown();
            // The crew waits 11 units toward the street side and 14 m past the end of the walk.
            Vector3 siteSu = new Vector3(_lineX + _s * 11f, 0f, _endZ + _dz * 14f * U);
            siteSu.y = SwingCityBoxes.StreetSurfaceHeightAt(siteSu.x, siteSu.z);
            SwingOpponentAI.FreeStandingSpot(ref siteSu);
            // On failure the set and ring stay up, so the player can accept again.
            if (!StageCrew(siteSu, _crew, me))
            {
                SwingCompass.Say("NOT JUST YET  ·  TRY AGAIN IN A MOMENT", CDim, 3f);
                return;
            }
            RingOff(ref _manRing);
            // Held and pinned with his chest as their target until Ambush lets them go.
            foreach (var o in _crew)
            {
                o.armyHold = true;
                o.armyPin = true;
                o.hunts = _manA.Chest * U;
                o.noticed = false;
            }
            // The flags are cleared for every acceptance, grown first if this crew is larger.
            if (_blew.Length < _crew.Count) _blew = new bool[_crew.Count];
            System.Array.Clear(_blew, 0, _blew.Length);
            _man = Man.Walk;
            _manT = 0f;
            _manSaid = 2;
            // Two waypoints: 1.5 m out from the door, then the end of the walk.
            Vector3[] marks = { OnStreet(_lineX, _doorZ + _dz * 1.5f * U), OnStreet(_lineX, _endZ) };
            Debug.Log("[SWING] side job · the man who walked: accepted");
            SwingSides.Latch("side job · the man who walked");
            // Later acceptances skip the film and go straight to the walk.
            if (_manSeen)
            {
                _manA.Walk(marks, Pace);
                ManFilmEnd();
                return;
            }
            _manSeen = true;

            // Metres from here on; NamAt gives a point dx out from the walk line and along metres
            // from the door, at the street height plus y.
            float lineX = _lineX / U, dz = _dz, door = _doorZ / U, end = _endZ / U;
            Vector3 NamAt(float dx, float along, float y)
            {
                float px = lineX + _s * dx;
                float pz = door + dz * along;
                return new Vector3(px, SwingCityBoxes.StreetSurfaceHeightAt(px * U, pz * U) / U + y, pz);
            }

            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            // He starts walking 0.6 s in, so the shots that follow him use WalkAt's prediction.
            cues.Add(new SwingCutscene.Cue { at = 0.6f, act = () => _manA.Walk(marks, Pace) });
            var ink = new Color(0.85f, 0.87f, 0.9f);

            FilmSay(cues, lines, 0.7f, "man_reporter_fire", "A REPORTER",
                "He burned down his own building with eleven people inside. "
                + "Yesterday a jury let him walk.", ink, out float fLen);
            float l1 = 0.7f + fLen + 0.3f;
            Vector3 front = OnStreet(_wallX, _doorZ) + Vector3.up * 2f;
            var courthouse = FilmShot(0f, l1, FilmClear(NamAt(9f, 9f, 1.5f), front, NamAt(6f, 7f, 1.5f)), front, 42f,
                "THE COURTHOUSE", () => _manA.Chest);
            courthouse.lookOn = () => _manA.Head;
            shots.Add(courthouse);
            FilmSay(cues, lines, l1 + 0.2f, "man_reporter_ask", "A REPORTER",
                "Sir! Anything to say to the families?", ink, out float qLen);
            float l2 = l1 + 0.2f + qLen + 0.3f;
            FilmSay(cues, lines, l2, "man_wiring", "THE MAN", "I'm told it was the wiring.",
                SwingUI.Ink, out float aLen);
            float l3 = l2 + aLen + 0.5f;
            // The HIM shot looks back at him from 3.3 m ahead of where he is predicted to be;
            // eyeOn then follows his real feet.
            var him = FilmShot(l1, l3 - l1, NamAt(0.15f, WalkAt(l1) + 3.3f, 1.55f),
                NamAt(0f, WalkAt(l1), 1.6f), 30f, "HIM", () => _manA.Chest);
            him.eyeOn = () => _manA.Feet + new Vector3(_s * 0.15f, 1.55f, dz * 3.6f);
            him.lookOn = () => _manA.Head;
            shots.Add(him);

            /// The lead of the crew once there is one, else where they were staged.
            Vector3 CrewLead() => _crew.Count > 0 && _crew[0] != null
                ? _crew[0].N[1].pos / U : siteSu / U + Vector3.up * 1.3f;
            float l4 = l3 + 2.8f;
            // The full length of the walk in metres, whichever way he walks.
            float walked = (end - door) * dz;
            shots.Add(FilmShot(l3, l4 - l3, FilmClear(NamAt(2.5f, walked - 4f, 1.5f), CrewLead(), NamAt(-0.5f, walked - 4f, 1.5f)),
                CrewLead(), 26f, "THE CREW", CrewLead));
            FilmSay(cues, lines, l4 + 0.4f, "man_crowd_something", "THE CROWD",
                "Somebody ought to do something.", ink, out float cLen);
            float l5 = l4 + 0.4f + cLen + 0.8f;
            // Frames the crew from 6 m behind him and slightly to the street side.
            var behind = FilmShot(l4, l5 - l4, NamAt(0.8f, WalkAt(l4) - 6f, 1.7f),
                CrewLead(), 32f, "BEHIND HIM", () => _manA.Chest);
            behind.eyeOn = () => _manA.Feet + new Vector3(_s * 1.1f, 1.7f, -dz * 6f);
            shots.Add(behind);

            // The music is hushed until the film ends; ManFilmEnd lifts it.
            SwingMusic.Hush = true;
            _film = SwingCutscene.Play(ManName, shots, cues, lines, () => _manA != null ? _manA.Head : me, ManFilmEnd, null)
                .Fades(0.3f, 0.3f).Exposed();
        }

        void ManFilmEnd()
        {
            _film = null;
            SwingMusic.Hush = false;
            // If the set was struck during the film, nothing more happens.
            if (_man != Man.Walk || _manA == null) return;
            // Counts the walk as 6.5 s old, so the crew open up at most 2.5 s later.
            _manT = 6.5f;
            Debug.Log("[SWING] side job · the man who walked: he comes out, and it's his");
        }

        void ManWalk(Vector3 me, float dt)
        {
            _manT += dt;

            // Going past AbandonAt strikes the set but leaves the job open, so it is offered
            // again.
            if (Flat(me - _manA.Feet) > AbandonAt)
            {
                Debug.Log("[SWING] side job · the man who walked: he left; it goes again when he's back");
                ManStrike();
                return;
            }

            bool anyUp = false, didit = false;
            float nearest = float.MaxValue;
            Vector3 meSource = me * U;
            for (int i = 0; i < _crew.Count; i++)
            {
                var o = _crew[i];
                if (o == null || o.corpseRemoved || o.Dead) continue;
                // A member counts as up unless held by the web and off its feet.
                bool hu = SwingCombatWeb.HeldCountFor(o) <= 0 || o.state == "stand";
                if (hu) anyUp = true;
                if (hu) MarkCrew(o);
                Vector3 oAt = o.N[1].pos;
                float away = new Vector2(oAt.x - meSource.x, oAt.z - meSource.z).magnitude / U;
                nearest = Mathf.Min(nearest, away);
                if (o.state != "stand") didit = true;
                // The lead turns on the player within 9 m, the others within PlayerDrawsAt;
                // outside that each hunts his chest, inside it the hunt is cleared.
                bool far = away > (i == 0 ? 9f : PlayerDrawsAt);
                o.hunts = away <= (i == 0 ? 9f : PlayerDrawsAt) ? null : (Vector3?)(_manA.Chest * U);
                /// One round per swing, and only while they are after him rather than the player.
                if (o.aiMode == "attack" && o.attackHit)
                {
                    // A landed attack counts once per swing and only from a member still far from
                    // the player.
                    if (i < _blew.Length && !_blew[i] && far)
                    {
                        _blew[i] = true;
                        Vector3 dir = _manA.Chest * U - oAt; dir.y = 0f;
                        // Horizontal distance in units to his chest, within the attack range plus
                        // 3.
                        if (dir.magnitude < o.attackRange + 3f) ManHit(_manA.Chest, dir.normalized, 1f);
                    }
                }
                else if (i < _blew.Length) _blew[i] = false;
            }

            // The crew open up 9 s into the walk, or once the player is within 35 m of one, or
            // once any is off its feet.
            if (!_ambushed && (_manT >= AmbushAt || nearest < CrewSeesHimAt || didit)) Ambush(me);
            SwingMarker.Post(_manA.Head + Vector3.up * 0.55f, ManName, SwingMarker.Kind.Story, null, true);
            SwingHud.Step("sidejob.man", ManName);
            SwingHud.Objective(anyUp ? "PROTECT HIM, OR KILL HIM YOURSELF" : "THE CREW ARE DOWN  ·  LET HIM WALK, OR DON'T", SwingHud.Pri.Interact);
            // The crew all down and him at the end of his walk ends it as ManWalked.
            if (!anyUp && _manA.Arrived) ManEnds(ManWalked);
        }

        void Ambush(Vector3 me)
        {
            _ambushed = true;
            // Holds are released once, here.
            ReleaseHolds();
            // The crowd's line plays only within 90 m.
            if (Flat(me - _manA.Feet) < 90f)
                SwingSubtitle.Say("THE CROWD", "Finally.", 2.5f);
            Debug.Log($"[SWING] side job · the man who walked: the crew open up, {_manT:0.0} s into his walk");
        }

        void ReleaseHolds()
        {
            for (int i = 0; i < _crew.Count; i++)
                if (_crew[i] != null) { _crew[i].armyHold = false; _crew[i].armyPin = false; }
        }

        // ---- rounds into him -------------------------------------------------

        void ManTakesRound(Vector3 at, Vector3 dir, float hole) { ManHit(at, dir, hole); }

        void ManHit(Vector3 at, Vector3 dir, float hole)
        {
            // Crew hits and stray rounds both land here; hits inside HitGap of game time, or after
            // he is down, do not count.
            if (_manA == null || _manA.Down || Time.time - _manHitAt < HitGap) return;
            _manHitAt = Time.time;
            _manHits++;
            Debug.Log($"[SWING] side job · the man who walked: hit {_manHits} of {HitsToDie}, {_manT:0.0} s in");
            // The fourth hit goes through CrewRoundIn so the down is marked as the crew's.
            if (_manHits >= HitsToDie) { CrewRoundIn(_manA, at, dir, hole); return; }
            if (SwingBreakable.GoreOn) SwingBreakable.BloodSpray(at, -dir, 18f);
            SwingSfx.PersonHit(_manA, _manA.Chest);
            /// He keeps going, slower.
            if (_man == Man.Walk)
                _manA.Walk(new[] { OnStreet(_lineX, _endZ) }, SlowPace);
        }

        /// The crew's last round: marks the down as theirs.
        void CrewRoundIn(SwingActor a, Vector3 at, Vector3 dir, float hole)
        {
            // ManDown reads _crewBlow; it is true only for the length of this Shot call.
            _crewBlow = true;
            a.Shot(at, dir, 55f, hole, false);
            _crewBlow = false;
        }

        void ManDown(SwingActor a)
        {
            // After the ending, only the player's own killing of him is counted against them.
            if (_man == Man.After)
            {
                if (!_crewBlow) SwingMorality.Harm(SwingMorality.Who.Defenceless, 1f, "killed the man who walked", a.Body);
                return;
            }
            // Only the first down while set or walking sets an ending; StepMan applies it next
            // frame.
            if (_manPending != 0 || (_man != Man.Set && _man != Man.Walk)) return;
            if (_crewBlow) { _manPending = ManCrew; return; }
            // A crew kill is not counted against the player; both other endings are.
            _manPending = a.DownToRound ? ManShot : ManKilled;
            SwingMorality.Harm(SwingMorality.Who.Defenceless, 1f, "killed the man who walked", a.Body);
        }

        void CrowdDown(SwingActor a)
        {
            // A dead member of the crowd weighs 1, a hurt one 0.3.
            SwingMorality.Harm(SwingMorality.Who.Defenceless, a.DownDead ? 1f : 0.3f,
                a.DownDead ? "innocent killed" : "innocent hurt", a.Body);
        }

        void ManEnds(int how)
        {
            _manPending = 0;
            PlayerPrefs.SetInt(ManKey, how);
            PlayerPrefs.Save();
            _manFlag = how;
            // Metres he got from the door along z.
            int toDoor = Mathf.RoundToInt(Mathf.Abs(_manA.Feet.z * U - _doorZ) / U);
            // The crowd's reaction is subtitled only within 110 m.
            bool saw = Flat(_motor.transform.position - _manA.Body) < 110f;
            string line = SwingNewsLine.ManLine(how);

            // Returns the player's position raised 1.5 m, for the crowd to look at.
            System.Func<Vector3> atCar = () => _motor != null
                ? _motor.transform.position + Vector3.up * 1.5f : Vector3.zero;
            if (how == ManWalked)
            {
                SwingMorality.Help(1.5f, "saved the man who walked");
                SwingGoals.Xp(200);
                SwingCompass.Say("HE WALKED. AGAIN.", SwingUI.GoodC, 5f);
                if (saw) SwingSubtitle.Say("THE CROWD", "Boo.", 3f);
                foreach (var o in _crowd)
                    if (o != null && !o.Down) o.LookAt(atCar, Random.Range(0f, SlowPace), 70f);
                /// Into his car, if it is near enough.
                _gotIn = _car != null && _car.root != null && Flat(_car.root.position - _manA.Feet) < 6f;
                if (_gotIn)
                {
                    _manA.LookAway(0f);
                    _manA.Walk(new[] { _car.root.position }, Pace);
                }
            }
            else if (how == ManCrew)
            {
                // The crew ending reports how far he got.
                SwingCompass.Say("THE MAN WHO WALKED GOT " + toDoor + " M", CDim, 4f);
                if (saw) SwingSubtitle.Say("THE CROWD", "(Some applause.)", 3f);
            }
            else
            {
                SwingGoals.Xp(200);
                SwingCompass.Say("THE MAN WHO WALKED IS DEAD", SwingUI.VillainC, 5f);
                if (saw) SwingSubtitle.Say("THE CROWD", "(Applause.)", 3f);
                foreach (var o in _crowd)
                    if (o != null && !o.Down) o.LookAt(atCar, Random.Range(0f, SlowPace), 70f);
            }

            // SwingNewsLine may have no line for an ending.
            if (line != null) SwingToast.Say("NEWS 6  ·  " + line, SwingToast.Rank.Info, 6f);

            // The crew flee from his body, or from the player if he is gone, in units.
            CrewLeaves(_crew, (_manA != null ? _manA.Body : _motor.transform.position) * U);
            _man = Man.After;
            Debug.Log($"[SWING] side job · the man who walked ends: {how} ({(how == ManCrew ? "the crew" : how == ManWalked ? "he walked" : "by his hand")}) after {_manT:0.0} s, {toDoor} m, hits {_manHits}; meter {SwingMorality.Record:F3}");
        }

        /// The crew breaks off and flees.
        void CrewLeaves(List<SwingOpponent> crew, Vector3 from)
        {
            // Starts CrewFade's clock.
            _fleeAt = Time.time; _crewGone = true;
            for (int i = 0; i < crew.Count; i++)
            {
                var o = crew[i];
                if (o == null || o.corpseRemoved || o.Dead) continue;
                o.armyHold = false; o.armyPin = false; o.hunts = from;
                // Every living member flees, its cover dropped, broken, circling, and held off
                // attacking for 3 s.
                o.tac = "flee"; o.tacT = 0f; o.hasCover = false; o.broke = true;
                o.aiMode = "circle"; o.attackCool = 3f; o.tgtCd = 0f;
            }
        }

        /// Fleeing members vanish once out of sight; held-down ones are left alone.
        void CrewFade(List<SwingOpponent> crew)
        {
            // Does nothing until CrewLeaves has run.
            if (!_crewGone || crew.Count == 0) return;
            float t = Time.time - _fleeAt;
            bool gone = true;
            for (int i = 0; i < crew.Count; i++)
            {
                var o = crew[i];
                if (o == null || o.corpseRemoved || o.Dead) continue;
                // A member held down by the web is skipped and does not hold up the finish.
                if (SwingCombatWeb.HeldCountFor(o) > 0 && o.state != "stand") continue;
                // Five seconds after the flight starts, each member out of sight vanishes.
                if (t > 5f && SwingBystanders.OutOfSight(o.N[1].pos, 0.5f))
                    { Clean(o); _dir.Vanish(o); }
                else gone = false;
            }
            // Once none is left standing in sight, the rest are released and fading stops.
            if (gone) { ReleaseCrew(crew); _crewGone = false; }
        }

        void ReleaseCrew(List<SwingOpponent> crew)
        {
            foreach (var o in crew)
                if (o != null) { Clean(o); if (!o.Dead) o.crimeMan = false; }
            crew.Clear();
        }

        void ManAfter(Vector3 me)
        {
            CrewFade(_crew);

            /// He gets into his car and is gone.
            if (!_manIn && _manFlag == ManWalked && _manA != null && !_manA.Down && _gotIn
                && (_manA.Arrived
                    || _car == null || _car.root == null || Flat(_car.root.position - _manA.Feet) < 1.1f))
            { _manIn = true; _manA.Show(false); }

            // Struck only when the player is 300 m from both the door and the end of the walk.
            if (Flat(me - _door) > 300f && Flat(me - new Vector3(_lineX, 0f, _endZ) / U) > 300f)
                ManStrike();
        }

        void ManStrike()
        {
            // Living members vanish first; ReleaseCrew then clears the list.
            foreach (var o in _crew)
                if (o != null && !o.Dead && !o.corpseRemoved) { Clean(o); _dir.Vanish(o); }
            ReleaseCrew(_crew);
            _crewGone = false;

            // The car is despawned only while it is still parked and not loose.
            if (_car != null)
            {
                var t = SwingTraffic.Instance;
                if (t != null && _car.parked && !_car.loose) t.DespawnCar(_car);
                _car = null;
            }
            // Destroying the set also removes the man, the crowd, the props and the ring. The
            // saved flag is left alone, so the job reopens only if it had no ending.
            if (_manSet != null) Object.Destroy(_manSet.gameObject);
            _manSet = null; _manA = null; _crowd.Clear(); _manPending = 0;
            _man = Man.Off;
        }

        // =====================================================================
        // NEWS 6
        // =====================================================================

        const int TruckBlockOwner = 31;

        bool _truckTried; int _truckFor;
        Vector3 _truckAt, _crewSpot;                 // world metres: kerb spot; world units: the crew's own
        float _truckYaw;
        /// <summary>
        /// _clock is the countdown to going live, _airLeft the broadcast time left; _carCheckAt
        /// paces KeepTheKerbClear.
        /// </summary>
        float _clock, _airLeft, _truckRetryAt, _carCheckAt;
        /// <summary>
        /// True from the choice until its panel is closed.
        /// </summary>
        bool _settling;
        float _settleAt;

        /// On the kerb by the crew's spot, either side.
        Vector3 NewsSpot(int i)
        {
            // The two people stand 0.7 m either way along the truck's forward from the crew's
            // spot, at street height.
            Vector3 crew = _crewSpot / U;
            Vector3 along = _truckBody != null ? _truckBody.forward : Vector3.forward;
            Vector3 p = crew + along * (i == 0 ? -0.7f : 0.7f);
            p.y = SwingCityBoxes.StreetSurfaceHeightAt(p.x * U, p.z * U) / U;
            return p;
        }

        /// <summary>
        /// Where the crew's lead stands, or 4 m behind the truck from the crew's spot when there is
        /// no crew.
        /// </summary>
        Vector3 NewsCrewAt => _newsCrew.Count > 0 && _newsCrew[0] != null
            ? _newsCrew[0].anchor / U : _crewSpot / U + (_truckBody != null ? -_truckBody.forward : Vector3.back) * 4f;
        readonly List<SwingOpponent> _newsCrew = new List<SwingOpponent>(4);
        readonly List<SwingActor> _newsPeople = new List<SwingActor>(2);
        /// <summary>
        /// The looks asked for at build, filled by TruckBuild and cleared by TruckStrike.
        /// </summary>
        readonly SwingCastDresser.Look[] _newsLooks = new SwingCastDresser.Look[2];
        readonly SwingChoice _choice = new SwingChoice();
        Transform _truckSet, _truckBody;
        /// <summary>
        /// Metres from the camera beyond which a person may be made even in view.
        /// </summary>
        const float FarNoPop = 650f;

        /// After the camera: the truck's two people are made only where the player cannot see them appear.
        void AfterTheCamera()
        {
            // Only while parked or taken, and never during a replay.
            if (_motor == null || SwingReplay.Replaying || _truckSet == null) return;
            if (_truck != Truck.Parked && _truck != Truck.Taken) return;
            Camera cam = Camera.main;
            for (int i = 0; i < _newsPeople.Count && i < _newsLooks.Length; i++)
            {
                if (_newsPeople[i] != null) continue;
                var look = _newsLooks[i];
                if (look == null || !look.Ready) continue;
                Vector3 p = NewsSpot(i);
                // A person is made when the spot is beyond FarNoPop from the camera or not seen;
                // at most one per call.
                if (cam != null && (p - cam.transform.position).magnitude > FarNoPop || !SwingJobUnseen.Seen(p))
                {
                    NewsPerson(i, p);
                    return;
                }
            }
        }

        void NewsPerson(int i, Vector3 p)
        {
            var look = NewsPeopleLooks[i];
            bool taken = _truck == Truck.Taken;
            // Taken: each faces the crew's lead; otherwise the two face each other.
            float yaw = taken ? Yaw(NewsCrewAt - p) : Yaw(NewsSpot(1 - i) - p);
            // Uses the look asked for at build, or asks for one now.
            var a = _newsDress.Make(_newsLooks[i] != null ? _newsLooks[i] : _newsDress.Want(Look(look.outfit, look.skin)),
                i == 0 ? "News 6's reporter" : "News 6's cameraman", p, yaw);
            a.transform.SetParent(_truckSet, true);
            a.slowestSteps = 0.4f;
            a.Rig.postureLift = Upright;
            a.onDown = x => SwingMorality.Harm(SwingMorality.Who.Defenceless, x.DownDead ? 1f : 0.3f,
                x.DownDead ? "innocent killed" : "innocent hurt", x.Body);
            a.notHisRound = (w, dir, hole) => { };
            // Made after the truck is taken, a person starts with hands up.
            if (taken) a.HandsUp(true, 0.45f);
            _newsPeople[i] = a;
            Debug.Log("[SWING] side job · news 6: " + a.name + " by the truck" + (taken ? ", hands up (made once he couldn't see the place)" : ""));
        }

        void NewsPeopleUp()
        {
            // Turns each living person to the crew's lead with hands up; one not yet made gets
            // hands up as NewsPerson makes it.
            var crew = NewsCrewAt;
            int n = 0;
            foreach (var person in _newsPeople)
            {
                if (person == null) continue;
                n++;
                if (person.Down) continue;
                person.LookAway(0f);
                person.TurnTo(Yaw(crew - person.Feet), 0.6f);
                person.HandsUp(true, 0.45f);
            }
            // n counts those already made, down or not.
            if (n < _newsPeople.Count)
                Debug.Log($"[SWING] side job · news 6: {n} of the two by the truck at Y; the other's made where he can't see it");
        }

        void NewsPeopleDown(bool thanks)
        {
            foreach (var x in _newsPeople)
                if (x != null && !x.Down) x.HandsUp(false, 0.45f);
            // The thanks line plays only when the reporter exists and is up.
            if (!thanks || _newsPeople.Count == 0 || _newsPeople[0] == null || _newsPeople[0].Down) return;
            FilmVoice("news_reporter_thanks", "THE REPORTER",
                "Thank you. Okay... okay. Get the camera. We are still live in ten.");
        }

        /// The free kerb nearest the middle of the square, on either avenue.
        void FindTruckSpot()
        {
            _truckTried = true; _truckFor = SwingSignage.Built; _newsOpen = false;
            float best = float.MaxValue;
            for (int ex = -1; ex <= 1; ex += 2)
            {
                // One avenue half a cell either side of x = 0, snapped to its centre line.
                float xc = 0f + ex * SwingCityBoxes.CellX * 0.5f;
                xc = SwingRoads.CentreLine(true, xc);
                for (int side = -1; side <= 1; side += 2)
                {
                    float x = SwingRoads.ParkAt(true, xc, side);
                    // Only the parking line on the side nearer x = 0 is used.
                    if (Mathf.Abs(x) > Mathf.Abs(xc)) continue;
                    for (int step = -6; step <= 6; step++)
                    {
                        // Thirteen samples 55 units apart, centred on the square at z = -950.
                        float z = -950f + step * 55f;
                        // The nearest junction's z; samples within its half width plus 45 units of
                        // it are skipped.
                        float r = (Mathf.Round(z / SwingCityBoxes.CellZ - 0.5f) + 0.5f) * SwingCityBoxes.CellZ;
                        if (Mathf.Abs(z - r) < SwingRoads.JunctionHalf(true) + 45f) continue;
                        if (!SwingRoads.OnLand(x, z, true, 28f, 12f)) continue;
                        if (SwingVan.PointBlocked(x, z, 2f) || SwingSubway.BlocksWalker(x, z)) continue;
                        float g = SwingCityBoxes.StreetSurfaceHeightAt(x, z);
                        if (SwingWalkBlockers.Blocked(x, z, g, 8f, false)) continue;
                        // The sample nearest z = -950 wins; ties keep the first.
                        float dist = Mathf.Abs(z - -950f);
                        if (dist >= best) continue;
                        best = dist;
                        _truckAt = OnStreet(x, z); _truckYaw = side > 0 ? 0f : 180f;
                        // The crew's spot is 7 m along z from the truck, on the side given by
                        // -side, in units.
                        _crewSpot = new Vector3(x, 0f, z - side * 7f * U);
                        _crewSpot.y = SwingCityBoxes.StreetSurfaceHeightAt(_crewSpot.x, _crewSpot.z);
                    }
                }
            }
            // No spot leaves _truckAt at zero, which keeps the job closed.
            if (best == float.MaxValue)
            { _truckAt = Vector3.zero; Debug.Log("[SWING] side job · news 6: no kerb free in the square"); return; }
            SwingOpponentAI.FreeStandingSpot(ref _crewSpot);
            Debug.Log($"[SWING] side job · news 6: the truck's kerb is {_truckAt:F1}, yaw {_truckYaw:0}, the crew at {_crewSpot / U:F1}");
        }

        void StepNews(Vector3 me, float dt)
        {
            // With no kerb spot the player counts as infinitely far.
            float away = _truckAt == Vector3.zero ? float.MaxValue : Flat(me - _truckAt);
            switch (_truck)
            {
                case Truck.Off:
                    // Open while untold or told, and again after NewsOut.
                    _newsOpen = (_newsFlag <= 0 || _newsFlag == NewsOut) && _truckAt != Vector3.zero;
                    if (_newsOpen && away < TruckAt) TruckBuild();
                    break;

                case Truck.Parked:
                    _newsOpen = true;
                    KeepTheKerbClear();
                    // Past TruckGoneAt the parked set is struck; it is rebuilt inside TruckAt.
                    if (away > TruckGoneAt) { TruckStrike(); break; }
                    // No acceptance during the man's walk or near a street crime.
                    if (_man != Man.Walk && CrimeClear(me) && InRing(me, _newsRingAt, NewsName))
                        TruckTaken(me);
                    break;

                case Truck.Taken:
                    _newsOpen = false;
                    KeepTheKerbClear();
                    // Walking off strikes the set but keeps the job open.
                    if (away > AbandonAt)
                    {
                        Debug.Log("[SWING] side job · news 6: he left; it goes again when he's back");
                        TruckStrike(); break;
                    }
                    // The crew all down or held clears the truck.
                    if (!CrewUp(_newsCrew)) { Cleared(); break; }
                    foreach (var x in _newsCrew)
                        if (x != null && !x.corpseRemoved && !x.Dead) MarkCrew(x);
                    // The clock only ticks here, and Update does not step during the opening, so
                    // the film costs no time.
                    _clock -= dt;
                    // Rounded up: 89.2 s shows 90.
                    SwingHud.Count("sidejob.news", "ON AIR IN", Mathf.Max(0, Mathf.CeilToInt(_clock)), SwingUI.DangerC, 5);
                    SwingHud.Step("sidejob.news", NewsName);
                    SwingHud.Objective("STOP THE CREW BEFORE THEY GO ON AIR", SwingHud.Pri.Interact);
                    SwingMarker.Post(TruckTop, NewsName, SwingMarker.Kind.Danger, null, true);
                    if (_clock <= 0f) OutLive();
                    break;

                case Truck.Clear:
                    _newsOpen = false;
                    KeepTheKerbClear();
                    if (away > AbandonAt) { TruckStrike(); break; }
                    SwingHud.Step("sidejob.news", NewsName);
                    SwingHud.Objective("THE TRUCK IS YOURS  ·  PUT THE NEWS BACK ON, OR GO ON AIR YOURSELF", SwingHud.Pri.Interact);
                    SwingMarker.Post(TruckTop, NewsName, SwingMarker.Kind.Story, null, true);
                    // No prompt while driving, seated or dead.
                    bool seated = SwingDriver.Active || SwingDriver.Transitioning
                        || _motor.Seated || SwingPlayerDamage.Dead;
                    if (away < TruckReach && !seated)
                    {
                        OwnsY = true;
                        SwingHud.Prompt(SwingAsk.Interact("TAKE THE SIGNAL"), SwingHud.Pri.Interact);
                        if (_input != null && _input.InteractPressed)
                        {
                            _input.ConsumeInteract();
                            // The choice starts here; Asking holds the settings-open input state
                            // each frame until the panel is settled.
                            _truck = Truck.Asking;
                            _choice.Begin();
                            Debug.Log("[SWING] side job · news 6: the choice is up");
                        }
                    }
                    break;

                case Truck.Asking:
                    _newsOpen = false;
                    if (_input != null) _input.SetSettingsOpen(true);
                    SwingSubtitle.Hold(NewsName, "One switch. The whole square.", 1f, false);
                    // Step reports true once a pick is made; Answered moves on.
                    if (_choice.Step()) Answered(_choice.Picked);
                    break;

                case Truck.OnAir:
                    _newsOpen = false;
                    Settle();
                    _airLeft -= dt;
                    SwingHud.Count("sidejob.news", "ON AIR", Mathf.Max(0, Mathf.CeilToInt(_airLeft)), SwingUI.VillainC, 5);
                    // Off the air after 20 s, or when the player goes past StrikeAt.
                    if (_airLeft <= 0f || away > StrikeAt) { AirOff(); _truck = Truck.After; Debug.Log("[SWING] side job · news 6: off the air"); break; }
                    break;

                case Truck.OutLive:
                    _newsOpen = false;
                    _airLeft -= dt;
                    SwingHud.Count("sidejob.news", "LIVE", Mathf.Max(0, Mathf.CeilToInt(_airLeft)), SwingUI.VillainC, 5);
                    // After ten seconds live the crew flee from the truck and the two lower their
                    // hands without thanks.
                    if (_airLeft <= 0f || away > StrikeAt)
                    {
                        AirOff();
                        CrewLeaves(_newsCrew, _truckAt * U);
                        NewsPeopleDown(false);
                        _truck = Truck.After;
                        break;
                    }
                    break;

                case Truck.After:
                    _newsOpen = false;
                    Settle();
                    CrewFade(_newsCrew);
                    // Struck once the player is 300 m off.
                    if (away > 300f) TruckStrike();
                    break;
            }
        }

        Vector3 TruckTop => _truckAt + Vector3.up * 5.4f;

        /// True while any living member is still standing or not held down.
        bool CrewUp(List<SwingOpponent> crew)
        {
            for (int i = 0; i < crew.Count; i++)
            {
                var o = crew[i];
                if (o == null || o.corpseRemoved || o.Dead) continue;
                // Held down by the web and off its feet counts as out.
                if (SwingCombatWeb.HeldCountFor(o) > 0 && o.state != "stand") continue;
                return true;
            }
            return false;
        }

        /// Parked traffic that lands on the truck's kerb is removed.
        void KeepTheKerbClear()
        {
            // Every two unscaled seconds.
            if (Time.unscaledTime < _carCheckAt) return;
            _carCheckAt = Time.unscaledTime + 2f;
            var t = SwingTraffic.Instance;
            if (t == null) return;
            var cars = t.Cars;
            for (int i = cars.Count - 1; i >= 0; i--)
            {
                var c = cars[i];
                if (c == null || !c.parked || c.loose || c.root == null || c == _car) continue;
                var d = c.root.position - _truckAt;
                // A box 2.8 m across x and 7.5 m along z around the kerb spot, in world axes; the
                // man's car is never removed.
                if (Mathf.Abs(d.x) < 2.8f && Mathf.Abs(d.z) < 7.5f)
                    t.DespawnCar(c);
            }
        }

        void TruckBuild()
        {
            // The news looks are warmed and asked for as the truck is built; the people themselves
            // come later in AfterTheCamera.
            foreach (var look in NewsPeopleLooks) SwingCharacterSkin.Warm(Look(look.outfit, look.skin));
            for (int i = 0; i < _newsLooks.Length; i++)
                _newsLooks[i] = _newsDress.Want(Look(NewsPeopleLooks[i].outfit, NewsPeopleLooks[i].skin));
            _newsPeople.Clear();
            // Two empty slots, filled by AfterTheCamera.
            for (int i = 0; i < _newsLooks.Length; i++) _newsPeople.Add(null);
            _truckSet = new GameObject("~News 6's truck").transform;

            _truckBody = new GameObject("NewsTruck~nomerge").transform;
            _truckBody.SetParent(_truckSet, false);
            _truckBody.SetPositionAndRotation(_truckAt, Quaternion.Euler(0f, _truckYaw, 0f));
            var white = Mat("News 6 white", 0xEDEDE8, 0.45f);
            var dark = Mat("News 6 dark", 0x1B1D21, 0.3f);
            var red = Mat("News 6 red", 0xB5201C, 0.4f);
            var metal = Mat("News 6 metal", 0x8A9098, 0.5f);
            SwingVanBody.Build(_truckBody, false, 906, white, dark);
            /// The van's bay is hidden; the box colliders below stand in for it.
            var cab = _truckBody.Find("Bay");
            if (cab != null) foreach (var r in cab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;

            // Box colliders sized in units and converted to metres, 14.8 units wide and centred on
            // their z span; three boxes stand in for the body.
            void Solid(float top, float z0, float z1)
            {
                var wl = _truckBody.gameObject.AddComponent<BoxCollider>();
                wl.center = new Vector3(0f, top * 0.5f, (z0 + z1) * 0.5f) / U;
                wl.size = new Vector3(14.8f, top, z1 - z0) / U;
            }
            Solid(20.6f, -23f, 0.4f);
            Solid(17.3f, 0.4f, 12.2f);
            Solid(11f, 12.2f, 18.4f);
            // A walk blocker over the truck, cleared under the same owner id by TruckStrike.
            SwingWalkBlockers.BoxMetres(TruckBlockOwner,
                _truckAt + _truckBody.forward * -0.34023666f + Vector3.up * 1.5f,
                new Vector3(2.3372781f, 3f, 6.272189f),
                _truckYaw);

            /// The name and a red stripe down each side, and the name across the back.
            float signY = 2.04142f, bodyZ = -1.6715976f;
            foreach (float sx in new[] { -1f, 1f })
            {
                // Once for each side, ±1 along the truck's right.
                Vector3 side = new Vector3(sx * 1.1146746f, signY + 0.1f, bodyZ);
                Vector3 face = _truckBody.TransformDirection(new Vector3(sx, 0f, 0f));
                Label(_truckBody, NewsName, _truckBody.TransformPoint(side), Quaternion.LookRotation(-face, Vector3.up),
                    0.72f, new Color(0.08f, 0.13f, 0.32f));
                Part(PrimitiveType.Cube, red, _truckBody.TransformPoint(
                    new Vector3(sx * 1.1046746f, 1.3555028f, bodyZ)), new Vector3(0.02f, 0.2f, 3.4615383f), _truckBody.rotation, false, _truckBody);
            }
            Label(_truckBody, NewsName, _truckBody.TransformPoint(new Vector3(0f, signY + 0.1f, -3.4223666f)),
                Quaternion.LookRotation(_truckBody.forward, Vector3.up), 0.55f, new Color(0.08f, 0.13f, 0.32f));
            Vector3 aerial = new Vector3(0f, 3.0473373f, -1.8713018f);
            Part(PrimitiveType.Cylinder, metal, _truckBody.TransformPoint(aerial + Vector3.up * 0.45f), new Vector3(0.14f, 0.45f, 0.14f), _truckBody.rotation, false, _truckBody);

            /// The satellite dish: a flattened sphere on the mast, tilted up, with its arm and feed.
            Quaternion disc = _truckBody.rotation * Quaternion.Euler(-50f, 30f, 0f);
            Vector3 dishAt = _truckBody.TransformPoint(aerial + Vector3.up * 1.05f);
            // The dish's up axis places its arm and feed.
            var up = Part(PrimitiveType.Sphere, white, dishAt, new Vector3(1.75f, 0.32f, 1.75f), disc * Quaternion.Euler(90f, 0f, 0f), false, _truckBody).up;
            Part(PrimitiveType.Cylinder, metal, dishAt + up * 0.5f, new Vector3(0.05f, 0.42f, 0.05f), Quaternion.FromToRotation(Vector3.up, up), false, _truckBody);
            Part(PrimitiveType.Cube, dark, dishAt + up * 0.92f, new Vector3(0.16f, 0.16f, 0.16f), Quaternion.FromToRotation(Vector3.up, up), false, _truckBody);

            Part(PrimitiveType.Cube, dark, _truckBody.TransformPoint(aerial + Vector3.up * 0.12f + Vector3.forward * 0.7f),
                new Vector3(0.9f, 0.24f, 0.6f), _truckBody.rotation, false, _truckBody);

            // Clears the kerb at once rather than waiting up to two seconds.
            KeepTheKerbClear();

            // The ring sits 12 m ahead of the truck.
            Vector3 ring = (_truckAt + _truckBody.forward * 12f) * U;
            ring.y = SwingCityBoxes.StreetSurfaceHeightAt(ring.x, ring.z);
            SwingOpponentAI.FreeStandingSpot(ref ring);
            _newsRingAt = ring / U;
            _newsRing = MakeRing(_truckSet, _newsRingAt);

            _truck = Truck.Parked;
            Debug.Log($"[SWING] side job · news 6: the truck is parked at {_truckAt:F1}, the ring at {_newsRingAt:F1}");
        }

        void TruckTaken(Vector3 me)
        {
            SwingCrime.StandDown();

            // On failure the truck stays parked with its ring, so the player can try again.
            if (!StageCrew(_crewSpot, _newsCrew, me))
            {
                SwingCompass.Say("NOT JUST YET  ·  TRY AGAIN IN A MOMENT", CDim, 3f);
                return;
            }

            RingOff(ref _newsRing);
            // The clock starts at 90 s; NewsFilmEnd sets it again after the film.
            _clock = ClockFrom; _truck = Truck.Taken;
            NewsPeopleUp();
            Debug.Log("[SWING] side job · news 6: accepted");
            SwingSides.Latch("side job · news 6");

            /// The opening plays once; later acceptances go straight to the clock.
            if (_newsSeen) { NewsFilmEnd(); return; }
            _newsSeen = true;

            // Each member is moved 30 units from the crew's spot along its own direction from it,
            // or +z when on it, held, pinned and aimed 9 units above the spot.
            foreach (var x in _newsCrew)
            {
                /// Held back from the truck for the opening.
                if (x == null) continue;
                var away = x.anchor - _crewSpot;
                away.y = 0f;
                var stage = _crewSpot + (away.sqrMagnitude > 1f ? away.normalized : Vector3.forward) * 30f;
                stage.y = SwingCityBoxes.StreetSurfaceHeightAt(stage.x, stage.z);
                SwingOpponentAI.FreeStandingSpot(ref stage);
                SwingCrime.MoveTo(x, stage / U);
                x.armyHold = true; x.armyPin = true;
                x.hunts = _crewSpot + Vector3.up * 9f;
            }

            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();

            var truck = _truckAt + Vector3.up * 1.6f;

            Vector3 fl = _truckBody.forward, fr = _truckBody.right;
            // The truck's forward and right frame every eye in the film.
            FilmSay(cues, lines, 0.5f, "news_lost_truck", NewsName,
                "We seem to have lost our truck in Times Square. We will have more on that... if they let us.",
                new Color(0.85f, 0.87f, 0.9f), out float tLen);
            float l1 = 0.5f + tLen + 0.2f;
            shots.Add(FilmShot(0f, l1, FilmClear(_truckAt + fl * 15f + fr * 5f + Vector3.up * 1.5f,
                truck, _truckAt + fl * 15f - fr * 5f + Vector3.up * 1.5f), truck, 40f, "THE TRUCK", () => truck));

            System.Func<Vector3> lead = () => _newsCrew.Count > 0 && _newsCrew[0] != null
                ? _newsCrew[0].N[1].pos / U : _crewSpot / U + Vector3.up * 1.3f;
            FilmSay(cues, lines, l1 + 0.2f, "news_crew_ninety", "THE CREW",
                "Ninety seconds, and every screen in this square is ours.", SwingUI.Ink, out float nLen);
            float l2 = l1 + 0.2f + nLen + 0.6f;
            /// Framed from beside the crew's lead, looking at the reporter.
            Vector3 leadAt = lead();
            Vector3 spkAt = _newsPeople.Count > 0 && _newsPeople[0] != null ? _newsPeople[0].Chest : leadAt;
            Vector3 talk = leadAt - spkAt; talk.y = 0f;
            // From the reporter toward the lead, or back along the truck when the two coincide.
            Vector3 toward = talk.sqrMagnitude > 0.01f ? talk.normalized : -fl;
            Vector3 sideOf = Vector3.Cross(Vector3.up, toward);
            System.Func<Vector3> spk = () => _newsPeople.Count > 0 && _newsPeople[0] != null ? _newsPeople[0].Chest : lead();
            // The eye is 2.8 m beyond the lead from the reporter, 1 m to one side, 0.3 m up.
            shots.Add(FilmShot(l1, l2 - l1, FilmClear(leadAt + toward * 2.8f + sideOf * 1.0f + Vector3.up * 0.3f,
                spkAt, leadAt + toward * 2.8f - sideOf * 1.0f + Vector3.up * 0.3f), spkAt, 36f, "THE CREW", spk));

            SwingMusic.Hush = true;
            // The film looks toward the truck; NewsFilmEnd runs when it ends.
            _film = SwingCutscene.Play(NewsName, shots, cues, lines, () => _truckAt, NewsFilmEnd, null)
                .Fades(0.3f, 0.3f).Exposed();
        }

        void NewsFilmEnd()
        {
            _film = null; SwingMusic.Hush = false;
            // The crew are let go to fight.
            foreach (var x in _newsCrew)
                if (x != null) { x.armyHold = false; x.armyPin = false; x.hunts = null; }
            // Only a truck still taken restarts the clock.
            if (_truck != Truck.Taken) return;
            _clock = ClockFrom;
            SwingCompass.Say("THEY GO OUT LIVE IN " + Mathf.RoundToInt(ClockFrom), SwingUI.DangerC, 4f);
            Debug.Log($"[SWING] side job · news 6: {_newsCrew.Count} on the truck, the clock is running");
        }

        void Cleared()
        {
            // The crew are released where they lie, not vanished.
            ReleaseCrew(_newsCrew);
            NewsPeopleDown(true);
            _truck = Truck.Clear;
            // Time to spare rounds up: 12.3 s shows 13.
            SwingCompass.Say("NEWS 6's TRUCK IS CLEAR  ·  " + Mathf.CeilToInt(_clock) + " TO SPARE", SwingUI.GoodC, 4f);
            Debug.Log($"[SWING] side job · news 6: clear, {_clock:0.0} s to spare");
        }

        /// 1 restores the signal; anything else puts the player on air.
        void Answered(int pick)
        {
            // The panel stays up until Settle closes it.
            _settling = true;
            _settleAt = Time.unscaledTime;
            string line;
            if (pick == 1)
            {
                PlayerPrefs.SetInt(NewsKey, NewsRestored);
                PlayerPrefs.Save();
                _newsFlag = NewsRestored;
                SwingMorality.Choice(true, SwingMorality.Weight.Step, "put NEWS 6 back on the air", null);
                SwingGoals.Xp(150);
                SwingCompass.Say("SIGNAL RESTORED", SwingUI.GoodC, 4f);
                line = SwingNewsLine.NewsLine(NewsRestored);
                _truck = Truck.After;
                Debug.Log($"[SWING] side job · news 6 ends: restored; meter {SwingMorality.Record:F3}");
            }
            else
            {
                PlayerPrefs.SetInt(NewsKey, NewsOnAir);
                PlayerPrefs.Save();
                _newsFlag = NewsOnAir;
                SwingMorality.Choice(false, SwingMorality.Weight.Step, "went on air on NEWS 6", null);
                SwingGoals.Xp(250);
                SwingCompass.Say("YOU ARE ON AIR", SwingUI.VillainC, 4f);
                line = SwingNewsLine.NewsLine(NewsOnAir);
                // On air for AirSeconds, the air camera on the player.
                _airLeft = AirSeconds;
                _truck = Truck.OnAir;
                AirOn("HE HAS NOT SAID WHAT HE WANTS", true);
                Debug.Log($"[SWING] side job · news 6 ends: on air; meter {SwingMorality.Record:F3}");
            }
            if (line != null) SwingToast.Say("NEWS 6  ·  " + line, SwingToast.Rank.Info, 6f);
        }

        /// Closes the choice panel once it has settled, or after three seconds.
        void Settle()
        {
            if (!_settling) return;
            // Closes once the panel settles or three unscaled seconds pass, holding the
            // settings-open state until then.
            if (_choice.Settled || Time.unscaledTime - _settleAt > 3f)
            {
                _settling = false;
                _choice.Close();
                if (_input != null) _input.SetSettingsOpen(false);
            }
            else if (_input != null) _input.SetSettingsOpen(true);
        }

        void OutLive()
        {
            PlayerPrefs.SetInt(NewsKey, NewsOut);
            PlayerPrefs.Save();
            _newsFlag = NewsOut;
            // The crew broadcast for OutSeconds with the camera on their lead.
            _airLeft = OutSeconds;
            _truck = Truck.OutLive;
            SwingCompass.Say("THEY WENT OUT LIVE", SwingUI.VillainC, 5f);
            AirOn("THESE MEN HAVE DEMANDS", false);
            Debug.Log("[SWING] side job · news 6: the clock ran out, they went out live");
        }

        void TruckStrike()
        {
            // Whether the choice is settling or still being asked, the panel is closed and input
            // released.
            if (_settling)
            {
                _settling = false;
                _choice.Close();
                if (_input != null) _input.SetSettingsOpen(false);
            }
            else if (_truck == Truck.Asking)
            {
                _choice.Close();
                if (_input != null) _input.SetSettingsOpen(false);
            }
            // The broadcast ends first, then the crew vanish.
            AirOff();
            foreach (var o in _newsCrew)
                if (o != null && !o.Dead && !o.corpseRemoved) { Clean(o); _dir.Vanish(o); }
            ReleaseCrew(_newsCrew);
            // The blocker is cleared only once a body has been built.
            if (_truckBody != null) SwingWalkBlockers.Clear(TruckBlockOwner);
            if (_truckSet != null) Object.Destroy(_truckSet.gameObject);
            _truckSet = null;
            _truckBody = null;
            _newsPeople.Clear();
            for (int i = 0; i < _newsLooks.Length; i++) _newsLooks[i] = null;
            // Every look is dropped; the saved flag is left as it is.
            _newsDress.Clear();
            _truck = Truck.Off;
        }

        void OnGUI()
        {
            if (!_choice.Open) return;
            // Drawn in front of GUI with a higher depth.
            GUI.depth = -62;
            _choice.Draw(0f, "RESTORE THE SIGNAL", "GO ON AIR YOURSELF", 1f);
        }

        // =====================================================================
        // On air: a second camera rendered to the square's screens
        // =====================================================================

        Camera _airCam;
        RenderTexture _airRt, _airHdr;
        GameObject _lower;
        bool _airHim;
        float _airNext;
        Vector3 _airEye;
        bool _airEyeSet;
        /// <summary>
        /// Timing totals for the log AirOff writes.
        /// </summary>
        long _airTicks, _airWorst;
        int _airN;
        /// <summary>
        /// Degrees of turn from the subject's heading tried in order: front, then pairs further
        /// round.
        /// </summary>
        static readonly float[] AirAngles = { 0f, 45f, -45f, 95f, -95f, 150f, -150f };

        void AirOn(string line, bool him)
        {
            // Any earlier broadcast is torn down first, so only one air camera exists.
            AirOff();
            Camera main = Camera.main;
            // Renders into an HDR texture when the main camera allows HDR, then copies into a
            // mipmapped ARGB32 texture for the screens.
            _airHdr = new RenderTexture(AirWide, AirHigh, 16,
                main != null && main.allowHDR ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.ARGB32)
            { name = "SideJobAirLens", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            _airHdr.Create();
            _airRt = new RenderTexture(AirWide, AirHigh, 0, RenderTextureFormat.ARGB32)
            {
                name = "SideJobAir", useMipMap = true, autoGenerateMips = true,
                filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp, anisoLevel = 2
            };
            _airRt.Create();
            var go = new GameObject("~SideJobAirCamera");
            _airCam = go.AddComponent<Camera>();
            if (main != null) _airCam.CopyFrom(main);
            // Disabled, so it renders only when AirRender calls Render.
            _airCam.enabled = false;
            _airCam.allowMSAA = false;
            _airCam.depthTextureMode = DepthTextureMode.None;
            _airCam.fieldOfView = 48f;
            _airCam.nearClipPlane = 0.15f;
            _airCam.farClipPlane = AirFar;
            _airCam.cullingMask |= 1 << 6;
            _airCam.targetTexture = _airHdr;
            // The lower third is parented to the air camera and active only during its render, so
            // the main camera never draws it.
            _lower = LowerThird(go.transform, line);
            _lower.SetActive(false);
            _airHim = him;
            _airNext = 0f;
            _airEyeSet = false;
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            // The first picture is rendered now, so the screens have one before LateUpdate.
            AirRender();
            Debug.Log($"[SWING] side job · air: the first picture took {(System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000f / System.Diagnostics.Stopwatch.Frequency:0.0} ms");
            _airTicks = 0L;
            _airWorst = 0L;
            _airN = 0;
            // Relay reports false when there are no screens.
            if (!SwingTimesNews.Relay(_airRt))
                Debug.Log("[SWING] side job · air: no screens to put it on in this city");
            SwingSfx.Scene("pa_crackle", _truckAt + Vector3.up * 3f, 1f, 40f, 22000f);
        }

        void AirOff()
        {
            // Nothing to do when no broadcast exists.
            if (_airCam == null && _airRt == null && _airHdr == null) return;
            // The screens are unhooked before the textures are destroyed.
            SwingTimesNews.Relay(null);
            if (_airN > 0)
            {
                float ms = 1000f / System.Diagnostics.Stopwatch.Frequency;
                Debug.Log($"[SWING] side job · air: {_airN} pictures, {_airTicks * ms / _airN:0.00} ms each, worst {_airWorst * ms:0.00} ms");
            }
            if (_airCam != null)
            {
                _airCam.targetTexture = null;
                Object.Destroy(_airCam.gameObject);
            }
            _airCam = null;
            _lower = null;
            if (_airRt != null)
            {
                _airRt.Release();
                Object.Destroy(_airRt);
                _airRt = null;
            }
            if (_airHdr != null)
            {
                _airHdr.Release();
                Object.Destroy(_airHdr);
                _airHdr = null;
            }
        }

        void LateUpdate()
        {
            // Paced to AirHz on unscaled time and skipped while time is all but stopped.
            if (_airCam == null || Time.unscaledTime < _airNext || Time.timeScale < 0.01f) return;
            _airNext = Time.unscaledTime + 1f / AirHz;
            AirRender();
        }

        /// One picture: of the player if he went on air, else of the crew's lead.
        void AirRender()
        {
            Vector3 look, eye;
            if (_airHim)
            {
                // The player, with the eye chosen from his facing.
                look = _motor.transform.position + Vector3.up * 1.25f;
                eye = AirEye(look, _motor.FacingYaw);
            }
            else
            {
                look = _truckAt + Vector3.up * 1.4f;
                // The first living crew member's N[1] node, or the truck when there is none.
                foreach (var o in _newsCrew)
                {
                    if (o != null && !o.corpseRemoved && !o.Dead)
                    {
                        look = o.N[1].pos / U;
                        break;
                    }
                }
                // The eye starts from the heading from the subject toward the truck.
                eye = AirEye(look, Yaw(_truckAt - look));
            }
            // The eye jumps on the first picture or when the new eye is 20 m or more away (400 =
            // 20²); otherwise it moves 35% of the way each picture.
            _airEye = !_airEyeSet || !((eye - _airEye).sqrMagnitude < 400f) ? eye : Vector3.Lerp(_airEye, eye, 0.35f);
            _airEyeSet = true;
            _airCam.transform.SetPositionAndRotation(_airEye, Quaternion.LookRotation(look - _airEye, Vector3.up));
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            ShadowQuality shadows = QualitySettings.shadows;
            // Shadows are off for this render only and put back after.
            QualitySettings.shadows = ShadowQuality.Disable;
            _lower.SetActive(true);
            _airCam.Render();
            _lower.SetActive(false);
            QualitySettings.shadows = shadows;
            // Copies the HDR picture into the screens' texture.
            Graphics.Blit(_airHdr, _airRt);
            long took = System.Diagnostics.Stopwatch.GetTimestamp() - started;
            _airTicks += took;
            _airN++;
            if (took > _airWorst) _airWorst = took;
        }

        /// The first of a few angles round the subject with a clear line to it, else the clearest.
        static Vector3 AirEye(Vector3 look, float yawDeg)
        {
            // Fallback when no angle gives any clear reach: 1.2 m above the subject.
            Vector3 best = look + Vector3.up * 1.2f;
            float bestReach = 0f;
            foreach (float turn in AirAngles)
            {
                float rad = (yawDeg + turn) * Mathf.Deg2Rad;
                // Each eye is 4.4 m from the subject at its angle and 0.45 m up; eyes over a
                // building footprint are skipped.
                Vector3 eye = look + new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad)) * 4.4f + Vector3.up * 0.45f;
                if (SwingCityBoxes.FootprintAt(eye.x * U, eye.z * U, 2f)) continue;
                Vector3 d = eye - look;
                float dist = d.magnitude;
                float reach = dist;
                // Two linecasts, outward from the subject and inward from the eye; the inward one
                // ignores the player's own colliders. An outward hit at 3.0 m leaves a reach of
                // 2.7 m.
                if (Physics.Linecast(look, eye, out RaycastHit outward, NotIgnoreRaycast, QueryTriggerInteraction.Ignore))
                    reach = Mathf.Min(reach, outward.distance - 0.3f);
                if (Physics.Linecast(eye, look, out RaycastHit inward, NotIgnoreRaycast, QueryTriggerInteraction.Ignore) && !IsHim(inward.collider))
                    reach = Mathf.Min(reach, dist - inward.distance - 0.3f);
                // The first fully clear angle is used at once.
                if (reach >= dist - 0.01f) return eye;
                if (reach > bestReach)
                {
                    bestReach = reach;
                    // Otherwise the longest partial reach wins, placed that far along its
                    // direction.
                    best = look + d / dist * reach;
                }
            }
            return best;
        }

        static bool IsHim(Collider c)
        {
            // True for any collider under the player motor.
            return c != null && c.GetComponentInParent<SwingPlayerMotor>() != null;
        }

        /// The LIVE slab and the caption, in front of the air camera's lens.
        GameObject LowerThird(Transform lens, string line)
        {
            var root = new GameObject("Lower third");
            // A flat cube with no collider and no shadow, 0.5 in front of the lens and 0.165 below
            // centre.
            void Slab(Material m, float x, float w, float z)
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                var col = go.GetComponent<Collider>();
                if (col != null) Object.Destroy(col);
                go.transform.SetParent(root.transform, false);
                go.transform.localPosition = new Vector3(x, -0.165f, z);
                go.transform.localScale = new Vector3(w, 0.058f, 0.001f);
                var r = go.GetComponent<MeshRenderer>();
                r.sharedMaterial = m;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            root.transform.SetParent(lens, false);
            var slab = Mat("News 6 slab", 0x0B0C10, 0.1f);
            var slabRed = Mat("News 6 slab red", 0xB5201C, 0.1f);
            // Emission keeps the slabs visible without light.
            slab.EnableKeyword("_EMISSION");
            slab.SetColor("_EmissionColor", new Color(0.03f, 0.03f, 0.04f));
            slabRed.EnableKeyword("_EMISSION");
            slabRed.SetColor("_EmissionColor", new Color(0.7f, 0.08f, 0.06f));
            Slab(slab, 0f, 0.8f, 0.5f);
            Slab(slabRed, -0.335f, 0.12f, 0.499f);
            // The text sits 0.003 in front of the slabs so it draws over them.
            Text(root.transform, "LIVE", new Vector3(-0.335f, -0.165f, 0.497f), 0.028f, Color.white);
            Text(root.transform, "NEWS 6  ·  " + line, new Vector3(0.06f, -0.165f, 0.497f), 0.024f, Color.white);
            return root;
        }

        void Text(Transform under, string text, Vector3 local, float height, Color colour)
        {
            // Label places in world space; the local position and rotation are then set so the
            // text sits in the parent's own space.
            var t = Label(under, text, under.TransformPoint(local), under.rotation, height, colour);
            if (t != null)
            {
                t.localPosition = local;
                t.localRotation = Quaternion.identity;
            }
        }

        // =====================================================================
        // Materials and labels
        // =====================================================================

        static readonly Dictionary<string, Material> _mats = new Dictionary<string, Material>();
        static Font _font;
        static Material _textMat;

        static Material Mat(string name, int rgb, float smooth)
        {
            // The cache keeps one material per name; the truth test also catches a material
            // destroyed since.
            if (_mats.TryGetValue(name, out var known) && known) return known;
            // Colour comes from a packed 0xRRGGBB value: 0x102030 gives (16, 32, 48).
            var m = new Material(Shader.Find("Standard"))
            {
                name = name,
                color = new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255)
            };
            m.SetFloat("_Glossiness", smooth);
            m.SetFloat("_Metallic", 0f);
            _mats[name] = m;
            return m;
        }

        static Transform Label(Transform parent, string text, Vector3 at, Quaternion turn, float height, Color colour)
        {
            if (_font == null) _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // No built-in font, no label; callers get null.
            if (_font == null) return null;
            var go = new GameObject("SideJobText~nomerge");
            go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(at, turn);
            var tm = go.AddComponent<TextMesh>();
            tm.text = text;
            tm.font = _font;
            tm.fontSize = 96;
            tm.fontStyle = FontStyle.Bold;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            // characterSize at a tenth of height pairs with fontSize 96 for the glyph size.
            tm.characterSize = height * 0.1f;
            tm.color = colour;
            if (_textMat == null)
            {
                // Prefers the project's label shader, then the built-in text shader, then the
                // font's own material.
                var shader = Shader.Find("Swing/Label3D") ?? Shader.Find("GUI/3D Text Shader");
                if (shader != null)
                {
                    _textMat = new Material(shader) { name = "SideJob label" };
                    _textMat.mainTexture = _font.material.mainTexture;
                }
                else _textMat = _font.material;
                // Subscribed once, as the shared material is made; keeps its texture current when
                // the font atlas is rebuilt.
                Font.textureRebuilt += f =>
                {
                    if (_textMat != null && f == _font) _textMat.mainTexture = f.material.mainTexture;
                };
            }
            go.GetComponent<MeshRenderer>().sharedMaterial = _textMat;
            return go.transform;
        }

        static Vector3 OnStreet(float xSu, float zSu)
        {
            // Takes units, samples the street height there, and returns the point in metres.
            return new Vector3(xSu, SwingCityBoxes.StreetSurfaceHeightAt(xSu, zSu), zSu) / U;
        }
    }
}
