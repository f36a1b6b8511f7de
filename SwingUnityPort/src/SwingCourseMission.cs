/*
 * Runs a timed free-run course in three states: a glowing start circle while idle, a run through
 * generated gates, and a results card. Each Update finds the player motor, checks that the course
 * is built and shown, runs the tick for the current state, and then posts the HUD. LateUpdate
 * places the ring, beam and arrow, and marks bars and zip lines on the current stretch. Begin
 * reads the route corners, BuildGates turns them into gates and a par time, and Advance walks
 * `_next` through the gates and moves the checkpoint that respawns and resets use. Static
 * properties expose the last enabled instance's state and guide point.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Runs after scripts with a lower execution order, so the motor and course state it reads this
    /// frame are already updated.
    /// </summary>
    [DefaultExecutionOrder(70)]
    public sealed class SwingCourseMission : MonoBehaviour
    {
        /// <summary>
        /// Idle goes to Running through Begin. Running goes to Results through Finish, or back to
        /// Idle through Abandon. Results returns to Idle after a press or after 10 seconds.
        /// </summary>
        private enum State
        {
            Idle,
            Running,
            Results
        }

        /// <summary>
        /// Scale applied to a gate's x and z before they are handed to SwingWaypoint.Set.
        /// </summary>
        private const float U = 6.76f;
        /// <summary>
        /// Radius of the start circle; the in-circle test adds 0.4 of slack, so it accepts up to
        /// 2.8 horizontally.
        /// </summary>
        private const float CircleRadius = 2.4f;
        /// <summary>
        /// Longest ground stretch without a gate: a 120 m ground stretch gets CeilToInt(120/50) = 3
        /// gates.
        /// </summary>
        private const float GateSpacing = 50f;
        /// <summary>
        /// Horizontal reach of a ground gate; GateHeightBand allows up to 25 above or below it.
        /// </summary>
        private const float GateRadius = 7f;
        private const float GateHeightBand = 25f;
        /// <summary>
        /// Horizontal reach of an elevated gate, also the height of the start circle's column.
        /// </summary>
        private const float ClimbRadius = 3.2f;
        private const float ArrowHeight = 2.9f;
        /// <summary>
        /// Seconds the interact key must be held to quit a run; also the delay before results
        /// accept CONTINUE.
        /// </summary>
        private const float QuitHoldSeconds = 1.2f;
        /// <summary>
        /// Passed to SwingMissionRange.Stay together with the flat distance to the next gate.
        /// </summary>
        private const float WanderMetres = 260f;
        private const float CheckpointNear = 4f;
        /// <summary>
        /// Sideways offset of the four floor probes in FloorUnder; Post also uses it as the hold
        /// time before the quit progress prompt shows.
        /// </summary>
        private const float SurfaceProbe = 0.35f;

        // Grabs near the current stretch, and how far off they are pointed at.
        private const float GrabOnStretch = 6.5f;
        /// <summary>
        /// A grab farther than this on the flat from the player is not marked.
        /// </summary>
        private const float GrabSeeFrom = 30f;

        /// <summary>
        /// Par speeds: a 90 m ground stretch adds 10 s, and a 30 m elevated stretch also adds 10 s.
        /// </summary>
        private const float ParSpeed = 9f;
        private const float ParClimbSpeed = 3f;
        /// <summary>
        /// PlayerPrefs key for the best clean-run time; 0 means no best yet.
        /// </summary>
        private const string BestKey = "swing.course.bestTime.home";
        /// <summary>
        /// Set to 1 in PlayerPrefs when a run finishes during story play.
        /// </summary>
        public const string StoryRunKey = "swing.story.course";

        private static readonly Color Green = SwingUI.HeroC;
        private static readonly Color Mint = new Color(0.42f, 1f, 0.64f);

        /// <summary>
        /// Set on enable; cleared on disable only if it still points here, so a later enabled
        /// instance is not wiped.
        /// </summary>
        private static SwingCourseMission _instance;

        // The run's state as other systems see it.
        public static bool StoryRunDone => PlayerPrefs.GetInt(StoryRunKey, 0) == 1;
        /// <summary>
        /// Cleared at the top of every Update and on disable, and set again only in frames where
        /// this mission reads the interact input: in the circle, running, or on results.
        /// </summary>
        public static bool OwnsY { get; private set; }
        public static bool AtStart => _instance != null && _instance._state == State.Idle && OwnsY;
        /// <summary>
        /// Running and ResultsUp also need the instance to be active and enabled, unlike AtStart.
        /// </summary>
        public static bool Running => _instance != null && _instance.isActiveAndEnabled && _instance._state == State.Running;
        public static bool ResultsUp => _instance != null && _instance.isActiveAndEnabled && _instance._state == State.Results;

        // GUIDE: a point at the next gate, leaning toward the gate after it as he closes in.
        public static bool GuideActive => Running && !SwingPlayerDamage.Dead && _instance._guideValid;
        /// <summary>
        /// Holds the last placed point even when no run is up; read it together with GuideActive.
        /// </summary>
        public static Vector3 GuidePoint => _instance == null ? Vector3.zero : _instance._guidePoint;

        // A point counts as "up" when it sits more than 2.5 over the start's ground.
        private bool Elevated(Vector3 g) => g.y > _ground + 2.5f;
        /// <summary>
        /// Horizontal distances at which the guide starts sliding toward the gate after: 16 for
        /// ground gates, 6 for elevated ones.
        /// </summary>
        private const float GuideTurnGround = 16f;
        private const float GuideTurnClimb = 6f;
        private Vector3 _guidePoint;
        private bool _guideValid;

        /// <summary>
        /// Route corners come from SwingAlleyCourse.GetRoute; `_gates` is built from them, and
        /// `_next` indexes the gate still to reach.
        /// </summary>
        private State _state = State.Idle;
        private SwingPlayerMotor _motor;
        private SwingInput _input;
        private readonly List<Vector3> _corners = new List<Vector3>(16);
        private readonly List<Vector3> _gates = new List<Vector3>(48);
        private float _routeLength;
        private float _par;
        private float _parBuilt;
        private int _next;
        private float _startTime;
        private float _runTime;
        /// <summary>
        /// Starts at -10 so the gate counter does not flash green before any gate is taken.
        /// </summary>
        private float _gateAt = -10f;
        private float _resultsAt;
        private float _quitHeld;
        private float _wanderFor;
        private float _arrowYaw;
        private string _rank = "";
        private bool _quitArmed;
        private bool _inCircle;
        private bool _circleShown;
        /// <summary>
        /// `_moves` totals free-run moves over the run, and `_chain` counts them since the last
        /// reset or death; `_bestChain` keeps the highest chain.
        /// </summary>
        private int _moves;
        private int _chain;
        private int _bestChain;
        private int _missed;
        private int _lastFlow;
        private int _deaths;
        private bool _wasDead;
        /// <summary>
        /// Height of the first corner; Elevated compares against it.
        /// </summary>
        private float _ground;
        private float _arrowPitch;
        private int _score;
        private bool _newBest;
        private float _best;
        private bool _hadWaypoint;
        private Vector2 _wpTarget;
        private string _wpLabel = "";
        /// <summary>
        /// Where a respawn or reset puts the player, and the yaw he faces there. `_checkpointGate`
        /// is -1 while the checkpoint is still the run's start.
        /// </summary>
        private Vector3 _checkpoint;
        private float _checkpointYaw;
        /// <summary>
        /// True from taking a gate until SettleCheckpoint replaces the probed floor with a spot the
        /// player really stood on.
        /// </summary>
        private bool _checkpointPending;
        private int _checkpointGate = -1;
        /// <summary>
        /// Shared hit buffer for downward rays; hits beyond 12 are dropped by RaycastNonAlloc.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[12];
        private int _resets;
        private bool _yDown;
        /// <summary>
        /// Bars and zip lines near the current stretch, plus the ones already held on it;
        /// `_stretchFor` records which stretch they belong to.
        /// </summary>
        private readonly List<SwingHangBar> _stretchBars = new List<SwingHangBar>(8);
        private readonly List<SwingZipLine> _stretchZips = new List<SwingZipLine>(2);
        private readonly HashSet<Object> _grabbed = new HashSet<Object>();
        /// <summary>
        /// Parallel lists of grab mark positions and labels, rebuilt each LateUpdate.
        /// </summary>
        private readonly List<Vector3> _markAt = new List<Vector3>(8);
        private readonly List<string> _markName = new List<string>(8);
        /// <summary>
        /// -1 forces the first UpdateGrabMarks to gather the stretch.
        /// </summary>
        private int _stretchFor = -1;
        /// <summary>
        /// Starts at -10 so the first motor lookup happens on the first Update.
        /// </summary>
        private float _lookedAt = -10f;
        private SwingCameraRig _rig;
        private Transform _root;
        private Transform _circle;
        private Transform _gate;
        private Transform _gateAfter;
        private Transform _arrow;
        private Material _circleGlow;
        private Material _gateBeam;

        // TEACHING: the free-run hold, then the wall run at the first tall wall.
        private bool _heldThisRun;
        private const float WallAskFrom = 34f;
        /// <summary>
        /// Static, so once a wall run-up is seen the wall prompt stays off for every later run and
        /// instance.
        /// </summary>
        private static bool _wallRunDone;
        private bool _hasWall;
        private bool _wallAsk;
        private Vector3 _wallFoot;
        private float _wallTop;
        /// <summary>
        /// Reused each frame for the three run prompts, so no array is allocated per frame.
        /// </summary>
        private readonly SwingAsk[] _runAsks = new SwingAsk[3];
        /// <summary>
        /// Sentinel values that force the best-time note and gate name to be built on first use.
        /// </summary>
        private float _bestNoteFor = -1f;
        private string _bestNote;
        private int _gateNameFor = -1;
        private string _gateName;

        // CARDS: the results sheet holds ROWS; `_rowsN` is how many.
        private readonly SwingCardRow[] _rows = new SwingCardRow[8];
        private int _rowsN;
        /// <summary>
        /// Compared with `_resultsAt`, so the rows are built once for each results screen.
        /// </summary>
        private float _rowsAt = -1f;

        /// <summary>
        /// Reads the best time now and again whenever a save is loaded.
        /// </summary>
        private void Start()
        {
            ReadBest();
            SwingSaveGame.Loaded += ReadBest;
        }

        /// <summary>
        /// Unsubscribes so a loaded save does not call back into a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            SwingSaveGame.Loaded -= ReadBest;
        }

        private void ReadBest()
        {
            _best = PlayerPrefs.GetFloat(BestKey, 0f);
        }

        /// <summary>
        /// The most recently enabled instance is the one that the static properties read.
        /// </summary>
        private void OnEnable()
        {
            _instance = this;
        }

        private void OnDisable()
        {
            OwnsY = false;
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Resets OwnsY first so it only stays true when a tick claims it this frame.
        /// </summary>
        private void Update()
        {
            OwnsY = false;

            // When the motor is missing, it is searched for at most every 0.5 s of unscaled time,
            // and the input is taken from the same object.
            if (!_motor && Time.unscaledTime - _lookedAt > 0.5f)
            {
                _lookedAt = Time.unscaledTime;
                _motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor) _input = _motor.GetComponent<SwingInput>();
            }

            // The course must be built and shown, and the HUD up.
            Transform lane = SwingAlleyCourse.LaneRoot;
            // Playable needs a motor, a built block, an active lane root, and no home screen
            // hiding the HUD.
            bool playable = _motor && SwingAlleyCourse.BlockBuilt && lane
                            && lane.gameObject.activeInHierarchy && !SwingHomeScreen.HudSuppressed;
            if (!playable)
            {
                // A run belongs to the course; leaving it ends the run quietly.
                if (_state == State.Running) Abandon("", false);
                _state = State.Idle;
                _inCircle = false;
                _circleShown = false;
                Show(false, false);
                return;
            }

            // Builds the marker meshes once; later calls return at once.
            EnsureMarkers();

            switch (_state)
            {
                case State.Idle:    TickIdle(); break;
                case State.Running: TickRunning(); break;
                case State.Results: TickResults(); break;
            }
            // Runs after the tick so the HUD reflects any state change made this frame.
            Post();
        }

        // Guides and grab marks are rebuilt every late frame.
        private void LateUpdate()
        {
            // Cleared every frame, so outside a run no grab marks are posted.
            _markAt.Clear();
            _markName.Clear();
            // Also guards against an index past the last gate once Finish has advanced `_next`.
            if (_state != State.Running || !_motor || !_arrow || _next >= _gates.Count) return;

            PlaceGuides(_motor.transform.position);
            // While dead the guides still track him, but no grab marks are posted.
            if (SwingPlayerDamage.Dead) return;

            UpdateGrabMarks(BodyPosition());
            for (int m = 0; m < _markAt.Count; m++)
                SwingMarker.Post(_markAt[m], _markName[m], SwingMarker.Kind.Target, null, false);
        }

        // POINT AT THE GRABS: bars and zip lines along the current stretch are marked until grabbed.
        private void UpdateGrabMarks(Vector3 p)
        {
            // The stretch runs from the gate just passed, or from the first corner before gate 0,
            // to the next gate.
            Vector3 a = _next > 0 ? _gates[_next - 1] : _corners[0];
            Vector3 b = _gates[_next];
            // Rebuilt once per stretch. A bar counts when its midpoint is within 6.5 of the
            // stretch; a zip line counts when either end is.
            if (_stretchFor != _next)
            {
                _stretchFor = _next;
                _grabbed.Clear();
                _stretchBars.Clear();
                _stretchZips.Clear();
                foreach (var bar in SwingHangBar.All)
                    if (bar && ToSegment(0.5f * (bar.a + bar.b), a, b) <= GrabOnStretch) _stretchBars.Add(bar);
                foreach (var zip in SwingZipLine.All)
                    if (zip && (ToSegment(zip.a, a, b) <= GrabOnStretch || ToSegment(zip.b, a, b) <= GrabOnStretch)) _stretchZips.Add(zip);
            }
            if (_stretchBars.Count == 0 && _stretchZips.Count == 0) return;
            // Held grabs stay in `_grabbed` until the stretch changes, a reset, or a death, so a
            // grab used once on a stretch is not marked again.
            if (_motor.HeldBar) _grabbed.Add(_motor.HeldBar);
            if (_motor.HeldZip) _grabbed.Add(_motor.HeldZip);

            Vector3 along = Flat(b - a);
            // Left at zero when the stretch is shorter than 0.1 on the flat, which turns off the
            // behind-the-player test in Mark.
            along = along.sqrMagnitude > 0.01f ? along.normalized : Vector3.zero;
            Rigidbody lb = _motor.GetComponent<Rigidbody>();
            Vector3 vel = Flat(lb ? lb.linearVelocity : Vector3.zero);
            Vector3 heading = vel.sqrMagnitude > 1f ? vel.normalized : _motor.transform.forward;
            // The closest point is taken from 2 m above the feet, near hand height.
            Vector3 reach = p + Vector3.up * 2f;
            foreach (var bar in _stretchBars)
            {
                if (!bar || !bar.isActiveAndEnabled || _grabbed.Contains(bar)) continue;
                Mark(p, heading, along, bar.Closest(reach), "BAR");
            }
            foreach (var zip in _stretchZips)
            {
                if (!zip || !zip.isActiveAndEnabled || _grabbed.Contains(zip)) continue;
                Vector3 at = zip.Closest(reach, out float btw);
                // A zip line is marked only when the out value from Closest is at most 0.9.
                if (btw <= 0.9f) Mark(p, heading, along, at, "ZIP LINE");
            }
        }

        /// <summary>
        /// Skips a grip more than 30 away on the flat, more than 4 below or 12 above, or more than
        /// 2.5 behind him along the stretch. For example, a player 3 m past a bar along the stretch
        /// gives a dot of 3, so that bar is not marked.
        /// </summary>
        private void Mark(Vector3 p, Vector3 heading, Vector3 along, Vector3 grip, string name)
        {
            Vector3 d = grip - p;
            if (Flat(d).magnitude > GrabSeeFrom || d.y < -4f || d.y > 12f) return;
            if (along != Vector3.zero && Vector3.Dot(Flat(p - grip), along) > 2.5f) return;
            _markAt.Add(grip);
            _markName.Add(name);
        }

        // Distance from a point to a stretch's own straight — the same polyline the gates walk.
        private static float ToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return Vector3.Distance(p, a + ab * t);
        }

        // ===== IDLE: the circle, and lining yourself up with it ======================

        private void TickIdle()
        {
            Vector3 start = SwingAlleyCourse.MissionStart;
            // The circle sits 0.25 below the start point so it lies just under the ground level
            // there.
            _circle.position = new Vector3(start.x, start.y - 0.25f, start.z);
            Show(true, false);
            _circleShown = true;

            // Pulses the circle glow's alpha between 0.16 and 0.32 at a rate of 3 radians per
            // second.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 3f);
            _circleGlow.color = new Color(Green.r, Green.g, Green.b, 0.16f + 0.16f * pulse);

            Vector3 to = _motor.transform.position - start;
            // Within 2.8 horizontally and 2.5 vertically of the start, and CanStart must also
            // hold.
            _inCircle = new Vector2(to.x, to.z).sqrMagnitude < (CircleRadius + 0.4f) * (CircleRadius + 0.4f) &&
                        Mathf.Abs(to.y) < 2.5f &&
                        CanStart();

            if (!_inCircle) return;

            // Inside the circle, T starts the course.
            OwnsY = true;
            if (_input != null && _input.InteractPressed) Begin();
        }

        /// <summary>
        /// Refuses while driving, while a car transition runs, or while seated. With no input
        /// component the menu checks pass.
        /// </summary>
        private bool CanStart()
        {
            if (SwingDriver.Active || SwingDriver.Transitioning || _motor.Seated) return false;
            return _input == null || (!_input.MenuOpen && !_input.SettingsOpen && !_input.CharacterStudioActive);
        }

        // ===== The run ===============================================================

        // TEACHING: until he holds free-run, the hold is taught; after that, the wall run
        // while he is near the first tall wall.
        void OnGUI()
        {
            if (_state != State.Running || !SwingHud.Play) return;
            // Draws only on Repaint, so layout and input events do no work.
            if (Event.current.type != EventType.Repaint) return;
            GUI.depth = 40;

            // Once free-run has been held this run, the only box left is the wall lesson, and only
            // while `_wallAsk` is set.
            if (_heldThisRun)
            {
                if (_wallAsk)
                    SwingTeachBox.Draw("WALL RUN",
                        SwingAsk.Hold(SwingBtn.RT, "LEFT CLICK", "FREE RUN"),
                        SwingAsk.Press(SwingBtn.A, "SPACE", "AT ITS FOOT"),
                        "Sprint straight at the wall: he runs up it and grabs the top. Going slow? A does it.");
                return;
            }

            SwingTeachBox.Draw("HOLD TO FREE RUN",
                default,
                SwingAsk.Hold(SwingBtn.RT, "LEFT CLICK", "FREE RUN"),
                "Run at things. He does the rest.");
        }

        // The first wall near a gate that is too tall to mantle.
        private void FirstWall()
        {
            _hasWall = false;
            var walls = SwingConstructionZone.BigWalls;
            // Walks gates in order and takes the first wall taller than the motor's mantle height
            // whose foot lies within 9 of a gate. The break leaves the inner loop, and `_hasWall`
            // stops the outer one.
            for (int g = 0; g < _gates.Count && !_hasWall; g++)
                for (int w = 0; w < walls.Count; w++)
                {
                    if (walls[w].top - walls[w].foot.y <= _motor.mantleMaxHeight) continue;
                    if (Vector3.Distance(_gates[g], walls[w].foot) >= 9f) continue;
                    _wallFoot = walls[w].foot;
                    _wallTop = walls[w].top;
                    _hasWall = true;
                    break;
                }
        }

        // TEACHING: the wall prompt shows near that wall until he has done a wall run-up once.
        private void StepWallAsk(Vector3 p)
        {
            _wallAsk = false;
            if (!_hasWall || _wallRunDone) return;
            float d = Flat(_wallFoot - p).magnitude;
            // A wall run-up reported by the motor within 12 of the foot ends the lesson for the
            // session.
            if (d < 12f && _motor.FlowLast == "wall run-up") { _wallRunDone = true; return; }
            // Asks within 34 on the flat, between 5 below the wall's foot and 1 below its top.
            _wallAsk = d < WallAskFrom && p.y > _wallFoot.y - 5f && p.y < _wallTop - 1f;
        }

        private void Begin()
        {
            useGUILayout = false; // OnGUI uses no GUILayout
            _heldThisRun = false;
            // With no route yet, the banner shows and the state stays Idle.
            if (!SwingAlleyCourse.GetRoute(_corners))
            {
                Banner("THE COURSE IS STILL BEING BUILT");
                return;
            }

            BuildGates();
            // A route that yields no gates leaves the state Idle without a message.
            if (_gates.Count == 0) return;
            FirstWall();

            _next = 0;
            _moves = 0;
            _chain = 0;
            _bestChain = 0;
            _missed = 0;
            _deaths = 0;
            _resets = 0;
            _wasDead = false;
            // Respawns go to CheckpointSpot while the run is up; Finish and Abandon clear this.
            SwingPlayerDamage.RespawnOverride = CheckpointSpot;
            // The motor's count is the baseline, so only moves made during the run are counted.
            _lastFlow = _motor.FlowCount;
            _quitHeld = 0f;
            _quitArmed = false;
            _yDown = false;
            _wanderFor = 0f;
            _par = _parBuilt;
            // The player's own waypoint is saved here so RestoreWaypoint can bring it back at the
            // end.
            _hadWaypoint = SwingWaypoint.Active;
            _wpTarget = SwingWaypoint.Target;
            _wpLabel = SwingWaypoint.Label;
            _startTime = Time.time;
            _state = State.Running;

            // GUIDE: no point until the run's first tick sets one.
            _guideValid = false;
            _inCircle = false;
            _circleShown = false;

            // The arrow starts already pointing at gate 0, so it does not swing in from an old
            // yaw.
            Vector3 away = _gates[0] - _motor.transform.position;
            _arrowYaw = Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg;

            // Until the first gate, the checkpoint is where the run began.
            _checkpoint = BodyPosition() + Vector3.up * 0.05f;
            _checkpointYaw = _arrowYaw;
            _checkpointGate = -1;
            _checkpointPending = false;
            _stretchFor = -1; // re-read which grabs the next stretch holds
            PointWaypoint();
            Show(false, true);
            Debug.Log($"[SWING] course mission · start: {_gates.Count} gates over {_routeLength:0} m, par {Clock(_par)}.");
        }

        // Ground stretches: a gate every 50 m at most. Elevated stretches: one gate at each corner.
        // Par is the route at sprint speed on the ground and climb speed up high.
        private void BuildGates()
        {
            _gates.Clear();
            _routeLength = 0f;
            _parBuilt = 0f;
            _ground = _corners[0].y;
            Vector3 from = _corners[0];
            int last = _corners.Count - 1;
            for (int i = 1; i <= last; i++)
            {
                Vector3 a = _corners[i - 1];
                Vector3 b = _corners[i];
                // A stretch counts as up when either end is more than 2.5 above the first corner;
                // its length is then measured in 3D rather than on the flat.
                bool up = Elevated(a) || Elevated(b);
                float d = up ? Vector3.Distance(a, b) : Flat(b - a).magnitude;
                _routeLength += d;
                _parBuilt += d / (up ? ParClimbSpeed : ParSpeed);

                int steps = Mathf.Max(1, up ? 1 : Mathf.CeilToInt(d / GateSpacing));
                float reach = up ? ClimbRadius - 0.7f : 12f;
                for (int s = 1; s <= steps; s++)
                {
                    Vector3 t = Vector3.Lerp(a, b, (float)s / steps);
                    float from_d = up ? Vector3.Distance(t, from) : Flat(t - from).magnitude;
                    if (i == last && s == steps)
                    {
                        if (_gates.Count > 0 && Flat(t - _gates[_gates.Count - 1]).magnitude < 12f)
                            _gates.RemoveAt(_gates.Count - 1);
                        _gates.Add(t);
                    }
                    else if (from_d >= reach)
                    {
                        _gates.Add(t);
                        from = t;
                    }
                }
            }
        }

        // ===== CHECKPOINTS: one per gate, settled where the game puts him down ==============

        // What a respawn lands on while this run is up; null once it is over.
        private System.Nullable<Vector3> CheckpointSpot()
        {
            if (_state != State.Running || _gates.Count == 0) return null;
            return _checkpoint;
        }

        // The rigidbody is the body; the transform can sit off it.
        private Vector3 BodyPosition()
        {
            Rigidbody body = _motor.GetComponent<Rigidbody>();
            return body ? body.position : _motor.transform.position;
        }

        // The way a respawn should face: toward the gate he still has left to run, on the flat.
        private float YawToward(Vector3 from, int gate)
        {
            // The index is clamped, so after the last gate he faces the last gate. When he stands
            // on a gate, the current checkpoint yaw is kept.
            Vector3 to = Flat(_gates[Mathf.Clamp(gate, 0, _gates.Count - 1)] - from);
            return to.sqrMagnitude > 0.01f ? Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg : _checkpointYaw;
        }

        private void OnGateTaken(int gate)
        {
            _checkpointGate = gate;
            _checkpointPending = true;
            // The level floor under the gate is the first guess; SettleCheckpoint refines it.
            Vector3 at = _gates[gate];
            // Probes from 1.5 above the gate down 5 units, to 3.5 below it; a found floor is
            // raised by 0.25 to clear the surface.
            if (FloorUnder(at + Vector3.up * 1.5f, 5f, out Vector3 floor))
            {
                _checkpoint = floor + Vector3.up * 0.25f;
                _checkpointYaw = YawToward(floor, gate + 1);
            }
            // else: the previous spot stands — a run never loses its checkpoint over one gate.
        }

        // Re-take the spot once he stands grounded near the gate, with no move under way.
        private void SettleCheckpoint(Vector3 p)
        {
            if (!_checkpointPending || _checkpointGate < 0) return;
            // Waits until he is grounded and not climbing, vaulting, hanging or rolling, so the
            // spot is one he can stand on.
            if (!_motor.Grounded || _motor.Climbing || _motor.Vaulting || _motor.BarHanging || _motor.Rolling) return;
            Vector3 gate = _gates[_checkpointGate];
            // Accepts standing within 7.2 of an elevated gate or 11 of a ground gate on the flat,
            // from 1.5 below to 3 above it.
            float reach = (Elevated(gate) ? ClimbRadius : GateRadius) + 4f;
            if (Flat(gate - p).sqrMagnitude > reach * reach || p.y < gate.y - 1.5f || p.y > gate.y + 3f) return;
            _checkpoint = p + Vector3.up * 0.05f; // settled by the game itself
            _checkpointYaw = YawToward(p, _checkpointGate + 1);
            _checkpointPending = false;
        }

        // A floor counts only when the ground a step to each side sits at the same height.
        private bool FloorUnder(Vector3 from, float depth, out Vector3 floor)
        {
            floor = default;
            if (!Nearest(from, depth, out floor)) return false;
            for (int c = 0; c < 4; c++)
            {
                Vector3 corner = new Vector3(c == 0 ? SurfaceProbe : c == 1 ? -SurfaceProbe : 0f, 0f,
                                             c == 2 ? SurfaceProbe : c == 3 ? -SurfaceProbe : 0f);
                if (!Nearest(floor + corner + Vector3.up * 0.4f, 0.6f, out Vector3 p) ||
                    Mathf.Abs(p.y - floor.y) > 0.12f)
                    return false;
            }
            return true;
        }

        private bool Nearest(Vector3 from, float depth, out Vector3 point)
        {
            point = default;
            // Hits on the player's own colliders are skipped, and the closest remaining hit wins.
            int count = Physics.RaycastNonAlloc(from, Vector3.down, _hits, depth, (int)_motor.environmentMask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int h = 0; h < count; h++)
            {
                RaycastHit hit = _hits[h];
                if (hit.collider.transform.IsChildOf(_motor.transform)) continue;
                if (hit.distance < best) { best = hit.distance; point = hit.point; }
            }
            if (best == float.MaxValue) return false;
            // A sloped face at the nearest distance rules the spot out.
            for (int h = 0; h < count; h++)
                if (Mathf.Approximately(_hits[h].distance, best) && _hits[h].normal.y < 0.7f) return false;
            return true;
        }

        // Back to the last gate reached, facing the gate still to run.
        private void ResetToCheckpoint()
        {
            // A reset is refused while driving, during a car transition, or while seated.
            if (SwingDriver.Active || SwingDriver.Transitioning || _motor.Seated) return;
            SwingSfx.Ui("checkpoint");

            // Releases both webs, clears air tricks and resets traversal so no move carries over
            // into the teleport.
            var web = _motor.GetComponent<SwingWebSystem>();
            if (web)
            {
                web.Release(web.leftHand);
                web.Release(web.rightHand);
            }
            var air = _motor.GetComponent<SwingAirTricks>();
            if (air) air.Clear(); // a checkpoint is a new attempt: no trick is mid-flight
            _motor.ResetTraversalState();

            Rigidbody body = _motor.GetComponent<Rigidbody>();
            _motor.ForgetSafePosition(); // ordinary falling still sets it from the new spot
            if (body)
            {
                // Both the rigidbody and the transform are moved, and all velocity is zeroed, so
                // he lands still at the checkpoint.
                body.position = _checkpoint;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            _motor.transform.position = _checkpoint;
            FaceCheckpoint();

            // A reset breaks the flow chain but keeps the clock, gates and score.
            _resets++;
            _chain = 0;
            _wanderFor = 0f;
            _grabbed.Clear(); // the run is back at its start: point at the grabs again
            Banner("CHECKPOINT");
            Debug.Log($"[SWING] course mission · RESET to the checkpoint {(_checkpointGate < 0 ? "at the start" : $"at gate {_checkpointGate + 1}/{_gates.Count}")}{(_checkpointPending ? " (floor under the gate)" : "")} · reset {_resets} at {Clock(Time.time - _startTime)}.");
        }

        // Face the checkpoint's way: the body, the camera and the arrow together.
        private void FaceCheckpoint()
        {
            _motor.FaceYaw(_checkpointYaw);
            // The camera rig is found lazily and cached; without one, only the body and arrow
            // turn.
            if (!_rig) _rig = Object.FindFirstObjectByType<SwingCameraRig>();
            if (_rig) _rig.SnapLook(_checkpointYaw, 0f);
            _arrowYaw = _checkpointYaw;
        }

        // ===== TICK: gates back to back, huge rings on the climbs ====================

        private void TickRunning()
        {
            OwnsY = true;

            if (SwingDriver.Active)
            {
                // Getting into a car ends the run with a banner.
                Abandon("COURSE QUIT  ·  YOU TOOK A CAR", true);
                return;
            }

            bool dead = SwingPlayerDamage.Dead;
            if (dead) _wasDead = true;

            // T: a tap resets to the last gate, a hold quits, and while dead a press respawns.
            if (_input != null)
            {
                bool ty = _input.InteractHeld;
                if (!_quitArmed)
                {
                    if (!ty) _quitArmed = true;
                    _yDown = false;
                    _quitHeld = 0f;
                }
                else if (dead)
                {
                    _yDown = false;
                    _quitHeld = 0f;
                    if (_input.InteractPressed)
                    {
                        _quitArmed = false;
                        SwingPlayerDamage.RespawnNow();
                    }
                }
                else if (ty)
                {
                    _yDown = true;
                    _quitHeld += Time.unscaledDeltaTime;
                    if (_quitHeld >= QuitHoldSeconds) { Abandon("COURSE QUIT", true); return; }
                }
                else
                {
                    // Released before the quit: reset here.
                    if (_yDown) ResetToCheckpoint();
                    _yDown = false;
                    _quitHeld = 0f;
                }
            }

            // Dead: the run keeps running — clock, gates and score stay the player's.
            // Once respawned, he is turned to face the way of the run.
            if (SwingPlayerDamage.Dead) { _wasDead = true; return; }
            // Runs once, on the first live tick after a respawn, counting the death and turning
            // him toward the run.
            if (_wasDead)
            {
                _wasDead = false;
                _deaths++;
                _wanderFor = 0f;
                _chain = 0;
                _grabbed.Clear(); // a death puts the run back at its start: point at the grabs again
                FaceCheckpoint();
            }

            Show(false, true);
            Vector3 p = _motor.transform.position;

            SettleCheckpoint(BodyPosition());
            UpdateGuide(p);

            // For example, with `_lastFlow` 5 and flow 8, both totals gain 3. If flow drops to 2,
            // the motor restarted its count: moves gain 2 and the chain becomes 2.
            int flow = _motor.FlowCount;
            if (flow > _lastFlow)
            {
                _moves += flow - _lastFlow;
                _chain += flow - _lastFlow;
            }
            else if (flow < _lastFlow)
            {
                // The motor's count restarted: the chain restarts with it.
                _moves += flow;
                _chain = flow;
            }
            _lastFlow = flow;
            if (_chain > _bestChain) _bestChain = _chain;

            StepWallAsk(p);

            // At most one skipped gate is detected per frame: taking the gate after the next
            // counts one miss and advances by two.
            if (Reached(p, _next))
            {
                Advance(1);
            }
            // A whole gate skipped: keep going, count it.
            else if (_next + 1 < _gates.Count && Reached(p, _next + 1))
            {
                _missed++;
                Advance(2);
            }

            // Finish may have switched to Results during Advance.
            if (_state != State.Running) return;
            SwingMissionRange.Stay("the free-run course", Flat(_gates[_next] - p).magnitude, WanderMetres, null);
        }

        // The guide aims at the next gate and, once he is close, slides toward the gate after it.
        private void UpdateGuide(Vector3 p)
        {
            Vector3 gate = _gates[_next];
            bool up = Elevated(gate);
            float near = up ? GuideTurnClimb : GuideTurnGround;
            float d = Flat(gate - p).magnitude;
            Vector3 point = gate;
            if (_next + 1 < _gates.Count && d < near)
                point = Vector3.Lerp(_gates[_next + 1], gate, d / near);
            _guidePoint = point + Vector3.up;
            _guideValid = true;
        }

        // A ground gate takes a wide ring and a tall band; a climb gate needs him at its height.
        private bool Reached(Vector3 p, int i)
        {
            Vector3 g = _gates[i];
            bool up = Elevated(g);
            return up
                ? Flat(g - p).sqrMagnitude < ClimbRadius * ClimbRadius && p.y > g.y - 1f && p.y < g.y + 2.5f
                : Flat(g - p).sqrMagnitude < GateRadius * GateRadius && Mathf.Abs(p.y - g.y) < GateHeightBand;
        }

        /// <summary>
        /// Passing the final gate calls Finish without moving the checkpoint. After a skip by two,
        /// the gate actually reached becomes the checkpoint.
        /// </summary>
        private void Advance(int by)
        {
            _next += by;
            _gateAt = Time.time;
            if (_next >= _gates.Count) { Finish(); return; }
            SwingSfx.Ui("gate");
            OnGateTaken(_next - 1); // the gate just passed becomes the checkpoint

            PointWaypoint();
        }

        private void PointWaypoint()
        {
            Vector3 gate = _gates[_next];
            // The label reads like "course 3/12" for `_next` 2 of 12 gates.
            SwingWaypoint.Set(gate.x * U, gate.z * U, $"course {_next + 1}/{_gates.Count}");
        }

        private void RestoreWaypoint()
        {
            if (_hadWaypoint) SwingWaypoint.Set(_wpTarget.x, _wpTarget.y, _wpLabel);
            else SwingWaypoint.Clear();
        }

        // ===== Guides: RING + BEAM + ARROW =========================

        private void PlaceGuides(Vector3 p)
        {
            Vector3 gate = _gates[_next];
            // The ring and beam sit 0.14 above the gate so they do not clip into the ground.
            _gate.position = gate + Vector3.up * 0.14f;

            // The second beam shows the gate after next only when one exists.
            bool wantNext = _next + 1 < _gates.Count;
            if (_gateAfter.gameObject.activeSelf != wantNext) _gateAfter.gameObject.SetActive(wantNext);
            if (wantNext) _gateAfter.position = _gates[_next + 1] + Vector3.up * 0.14f;

            float lit = 0.5f + 0.5f * Mathf.Sin(Time.time * 4f);
            _gateBeam.color = new Color(Green.r, Green.g, Green.b, 0.5f + 0.3f * lit);

            Vector3 along = Flat(gate - p);
            if (along.sqrMagnitude > 0.01f)
            {
                float want = Mathf.Atan2(along.x, along.z) * Mathf.Rad2Deg;
                // Frame-rate independent smoothing: at 60 fps each frame closes about 15% of the
                // gap to the gate's yaw.
                _arrowYaw = Mathf.LerpAngle(_arrowYaw, want, 1f - Mathf.Exp(-10f * Time.deltaTime));
            }
            Vector3 relative = gate - p;
            // Pitch applies only when the gate is more than 1.5 above or below. It is negated and
            // clamped to 55 degrees: a gate 5 above and 5 away on the flat gives -45.
            float want2 = Mathf.Abs(relative.y) > 1.5f
                ? -Mathf.Clamp(Mathf.Atan2(relative.y, Mathf.Max(0.5f, Flat(relative).magnitude)) * Mathf.Rad2Deg, -55f, 55f)
                : 0f;
            _arrowPitch = Mathf.Lerp(_arrowPitch, want2, 1f - Mathf.Exp(-8f * Time.deltaTime));

            // The arrow bobs over his head and tilts toward a gate above or below him.
            _arrow.position = p + Vector3.up * (ArrowHeight + Mathf.Sin(Time.time * 2.4f) * 0.08f);
            _arrow.rotation = Quaternion.Euler(_arrowPitch, _arrowYaw, 0f);
        }

        // ===== Finish + results ======================================================

        // Time vs PAR sets the rank; too many missed gates make it a C, and a death caps it at B.
        private void Finish()
        {
            SwingSfx.Ui("finish");
            _runTime = Time.time - _startTime;
            int speedBonus = Mathf.RoundToInt(Mathf.Max(0f, _par * 1.5f - _runTime) * 20f);
            _score = Mathf.Max(0, 1000 + speedBonus + _moves * 25 + _bestChain * 50 - _missed * 150 - _deaths * 300);
            float ratio = _runTime / Mathf.Max(1f, _par);
            _rank = _missed > _gates.Count / 4 ? "C" : ratio <= 0.85f ? "S" : ratio <= 1f ? "A" : ratio <= 1.25f ? "B" : "C";
            if (_deaths > 0 && (_rank == "S" || _rank == "A")) _rank = "B";
            // A best time counts only over a run with every gate and no deaths.
            _newBest = _missed == 0 && _deaths == 0 && (_best <= 0f || _runTime < _best);

            // Respawns go back to the game's default now that the run is over.
            SwingPlayerDamage.RespawnOverride = null;
            if (_newBest)
            {
                _best = _runTime;
                PlayerPrefs.SetFloat(BestKey, _runTime);
                PlayerPrefs.Save();
            }
            // Only runs with no misses and no deaths are submitted online, the same rule as the
            // local best.
            if (_missed == 0 && _deaths == 0) SwingOnline.Submit("Free-Run_Coursefree-run-course", _runTime);

            RestoreWaypoint();
            SwingGoals.Count("course");
            SwingGoals.Xp(100);
            // Results is set before the story flag, and `_resultsAt` uses unscaled time so the
            // results timing ignores time scale.
            _state = State.Results;
            // A finished story course is remembered.
            if (SwingSaveGame.InStory)
            {
                PlayerPrefs.SetInt(StoryRunKey, 1);
                PlayerPrefs.Save();
            }
            _resultsAt = Time.unscaledTime;
            Show(false, false);
            Debug.Log($"[SWING] course mission · FINISH {Clock(_runTime)} (par {Clock(_par)}, {_routeLength:0} m, {_routeLength / Mathf.Max(1f, _runTime):0.0} m/s) · moves {_moves} · best flow {_bestChain} · missed {_missed}/{_gates.Count} · deaths {_deaths} · checkpoint resets {_resets} · score {_score} rank {_rank}{(_newBest ? " · NEW BEST" : "")}");
        }

        // Pause menu: Retry resets to the last checkpoint, Quit ends the run.
        public static void MenuRetry() { if (Running) _instance.ResetToCheckpoint(); }
        public static void MenuQuit() { if (Running) _instance.Abandon("COURSE QUIT", true); }

        /// <summary>
        /// Restores the player's waypoint and clears the respawn override before returning to Idle.
        /// </summary>
        private void Abandon(string why, bool show)
        {
            RestoreWaypoint();
            SwingPlayerDamage.RespawnOverride = null;
            Debug.Log($"[SWING] course mission · {(why.Length > 0 ? why : "ended")} at gate {_next}/{_gates.Count} after {Clock(Time.time - _startTime)}.");
            _state = State.Idle;
            Show(false, false);
            if (show) Banner(why);
        }

        private void TickResults()
        {
            Show(false, false);
            OwnsY = true;
            float heldFor = Time.unscaledTime - _resultsAt;
            // Groups as (past 1.2 s and a press) or past 10 s: a press leaves after the hold time,
            // and 10 s leaves by itself.
            if (heldFor > QuitHoldSeconds && _input != null && _input.InteractPressed ||
                heldFor > 10f) _state = State.Idle;
        }

        private void Post()
        {
            if (!_motor) return;

            if (_state == State.Idle)
            {
                // The start marker and prompt, idle only.
                if (!_circleShown) return;
                Vector3 at = SwingAlleyCourse.MissionStart;
                Vector3 mine = _motor.transform.position - at;
                // Exact float compare against the stored best, so the note string is rebuilt only
                // when the best time changes.
                if (_bestNoteFor != _best)     // built once per best time, not every frame
                {
                    _bestNoteFor = _best;
                    _bestNote = _best > 0f ? "BEST " + Clock(_best) : null;
                }
                // The course label shows only within 45 m of the start on the flat.
                if (new Vector2(mine.x, mine.z).sqrMagnitude < 45f * 45f)
                    SwingMarker.City(at + Vector3.up * 3.6f, "FREE-RUN COURSE", SwingMarker.Kind.Place, _bestNote);
                if (_inCircle)
                    SwingHud.Prompt(SwingAsk.Interact("START THE COURSE"), SwingHud.Pri.Interact);
                return;
            }

            if (_state == State.Results)
            {
                PostResults();
                return;
            }

            // Running.
            if (_next >= _gates.Count) return;
            bool isFinal = _next == _gates.Count - 1;

            SwingHud.Step("course", "FREE-RUN COURSE", 0);
            SwingHud.Count("course.gate", "GATE", SwingType.Ratio(_next + 1, _gates.Count),
                        Time.time - _gateAt < 0.6f ? SwingUI.GoodC : SwingUI.Ink, order: 10);
            SwingHud.Clock("course.time", "TIME", Time.time - _startTime, true, SwingUI.Ink, order: 20);
            SwingHud.Objective(isFinal ? "REACH THE FINISH" : "RUN THE GATES", SwingHud.Pri.Mission);

            // The gate's name is built only when the gate changes, not every frame.
            int gateKey = _next * 4096 + _gates.Count;
            if (_gateNameFor != gateKey)
            {
                _gateNameFor = gateKey;
                _gateName = isFinal ? "FINISH" : $"GATE {_next + 1}";
            }
            SwingMarker.Post(_gates[_next] + Vector3.up, _gateName, SwingMarker.Kind.Target, null, true);
            // Holding free-run during a run flips the teaching box to the wall lesson.
            if (_input != null && _input.FreeRunHeld) _heldThisRun = true;

            // Once the hold passes 0.35 s, the normal prompts give way to a quit prompt showing
            // progress toward 1.2 s.
            if (_quitHeld > SurfaceProbe)
            {
                SwingHud.Prompt(SwingAsk.Hold(SwingBtn.Y, "T", "QUIT", _quitHeld / QuitHoldSeconds), SwingHud.Pri.Mission);
            }
            else
            {
                int n = 0;
                _runAsks[n++] = SwingAsk.Hold(SwingBtn.RT, "LEFT CLICK", "FREE RUN");
                _runAsks[n++] = SwingAsk.Press(SwingBtn.Y, "T", "CHECKPOINT");
                _runAsks[n++] = SwingAsk.Hold(SwingBtn.Y, "T", "QUIT");
                SwingHud.Prompt(_runAsks, n, SwingHud.Pri.Mission);
            }
        }

        private void PostResults()
        {
            // Rows are rebuilt once per results screen, keyed on the time results opened.
            if (_rowsAt != _resultsAt)
            {
                _rowsAt = _resultsAt;
                _rowsN = 0;
                AddRow("SCORE", _score.ToString("N0"));
                AddRow("TIME", Clock(_runTime));
                AddRow("PAR", Clock(_par));
                AddRow("FREE-RUN MOVES", SwingType.Int(_moves));
                AddRow("BEST FLOW", "×" + _bestChain);
                AddRow("GATES MISSED", _missed == 0 ? "NONE" : SwingType.Int(_missed),
                    _missed > 0 ? SwingUI.DangerC : default);
                AddRow("DEATHS", _deaths == 0 ? "NONE" : SwingType.Int(_deaths),
                    _deaths > 0 ? SwingUI.DangerC : default);
                if (_newBest) AddRow("NEW BEST", Clock(_best), SwingUI.GoodC);
                else AddRow("BEST TIME", _best > 0f ? Clock(_best) : "—");
            }

            float shown = Time.unscaledTime - _resultsAt;
            // The card fades in; CONTINUE is offered once the quit hold time has passed.
            SwingCard.Results("COURSE COMPLETE", _rows, _rowsN, _rank,
                              shown > QuitHoldSeconds ? SwingAsk.Interact("CONTINUE") : default,
                              default, Mathf.Clamp01(shown / 0.35f));
        }

        /// <summary>
        /// Rows past the eighth are dropped; the results use exactly eight.
        /// </summary>
        private void AddRow(string key, string value, Color ink = default)
        {
            if (_rowsN < _rows.Length) _rows[_rowsN++] = new SwingCardRow { key = key, value = value, ink = ink };
        }

        private void Banner(string text)
        {
            SwingToast.Say(text, SwingToast.Rank.Info, 2.5f, "course");
        }

        /// <summary>
        /// Floors to tenths and formats m:ss.t. For 75.37 s, tenths is 753, giving "1:15.3".
        /// Negative input shows 0:00.0.
        /// </summary>
        private static string Clock(float seconds)
        {
            int tenths = Mathf.Max(0, Mathf.FloorToInt(seconds * 10f));
            return $"{tenths / 600}:{tenths % 600 / 10:00}.{tenths % 10}";
        }

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        // ===== Meshes ================================================================

        private void Show(bool circle, bool guide)
        {
            if (!_root) return;
            if (_circle.gameObject.activeSelf != circle) _circle.gameObject.SetActive(circle);
            if (_gate.gameObject.activeSelf != guide) _gate.gameObject.SetActive(guide);
            if (!guide && _gateAfter.gameObject.activeSelf) _gateAfter.gameObject.SetActive(false);
            if (_arrow.gameObject.activeSelf != guide) _arrow.gameObject.SetActive(guide);
        }

        /// <summary>
        /// Builds every marker once under a child root of this object and leaves them all hidden
        /// until Show turns them on.
        /// </summary>
        private void EnsureMarkers()
        {
            if (_root) return;
            _root = new GameObject("CourseMissionMarkers").transform;
            _root.SetParent(transform, false);

            Texture2D fade = FadeUp();
            Material ring = Solid("CourseRing", Mint);
            _circleGlow = Glow("CourseCircleGlow", new Color(Green.r, Green.g, Green.b, 0.25f), null);
            Material column = Glow("CourseCircleColumn", new Color(Green.r, Green.g, Green.b, 0.45f), fade);
            _gateBeam = Glow("CourseGateBeam", new Color(Green.r, Green.g, Green.b, 0.7f), fade);
            Material after = Glow("CourseGateAfter", new Color(Green.r, Green.g, Green.b, 0.22f), fade);

            _circle = Group("StartCircle");
            // The glow fills the ring's inner edge, so the two read as one disc.
            Part(_circle, "Glow", Disc(CircleRadius - 0.3f, 48), _circleGlow, 0.05f);
            Part(_circle, "Ring", Ring(CircleRadius - 0.3f, CircleRadius, 64), ring, 0.07f);
            // A faint column of radius CircleRadius and height ClimbRadius, faded upward by the
            // FadeUp texture.
            Part(_circle, "Column", Tube(CircleRadius, ClimbRadius, 48), column, 0.07f);

            _gate = Group("NextGate");
            Part(_gate, "Ring", Ring(1.9f, 2.3f, 48), ring, 0f);
            // The next gate's beam is 45 tall; the gate-after beam is thinner, shorter and dimmer.
            Part(_gate, "Beam", Tube(1.1f, 45f, 24), _gateBeam, 0f);

            _gateAfter = Group("GateAfter");
            Part(_gateAfter, "Beam", Tube(0.7f, 28f, 16), after, 0f);

            _arrow = Group("GuideArrow");
            Material fill = Solid("CourseArrow", Mint);
            Material edge = Solid("CourseArrowEdge", new Color(Green.r * 0.55f, Green.g * 0.55f, Green.b * 0.55f));
            var wedge = Part(_arrow, "Arrow", Arrow(), fill, 0f).GetComponent<MeshRenderer>();
            // Two materials, matching the arrow mesh's two sub-meshes: fill for the caps and edge
            // for the sides.
            wedge.sharedMaterials = new[] { fill, edge };

            _circle.gameObject.SetActive(false);
            _gate.gameObject.SetActive(false);
            _gateAfter.gameObject.SetActive(false);
            _arrow.gameObject.SetActive(false);
        }

        private Transform Group(string name)
        {
            Transform g = new GameObject(name).transform;
            g.SetParent(_root, false);
            return g;
        }

        // A child mesh lifted off its group, with no shadows or probes.
        internal static Transform Part(Transform parent, string name, Mesh mesh, Material mat, float lift)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, lift, 0f);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return go.transform;
        }

        internal static Material Solid(string name, Color c)
        {
            // Falls back to Sprites/Default when Unlit/Color cannot be found.
            Material m = new Material(Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default")) { name = name, color = c };
            return m;
        }

        internal static Material Glow(string name, Color c, Texture2D map)
        {
            // Uses the additive shader when found, and sets the texture only if the shader has
            // _MainTex.
            Material m = new Material(Shader.Find("Swing/Additive") ?? Shader.Find("Sprites/Default")) { name = name, color = c };
            if (map != null && m.HasProperty("_MainTex")) m.SetTexture("_MainTex", map);
            // 0 is CullMode.Off, so both faces of the single-winding tubes draw.
            if (m.HasProperty("_CullMode")) m.SetFloat("_CullMode", 0f);
            return m;
        }

        /// <summary>
        /// A 2×64 texture whose alpha runs from 1 at the bottom row to 0 at the top, along (1 -
        /// y/63)^1.6; row 32 gets about 0.32. The tubes map v from 0 at the base to 1 at the top,
        /// so their beams fade upward. Apply with true drops the CPU copy.
        /// </summary>
        internal static Texture2D FadeUp()
        {
            var t = new Texture2D(2, 64, TextureFormat.RGBA32, false) { name = "CourseFadeUp", wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 64; y++)
            {
                float v = Mathf.Pow(1f - y / 63f, 1.6f);
                t.SetPixel(0, y, new Color(1f, 1f, 1f, v));
                t.SetPixel(1, y, new Color(1f, 1f, 1f, v));
            }
            t.Apply(false, true);
            return t;
        }

        /// <summary>
        /// Adds each triangle in both windings, so the flat meshes show from above and below
        /// whatever the material's culling.
        /// </summary>
        private static void Tri(List<int> t, int a, int b, int c)
        {
            t.Add(a); t.Add(b); t.Add(c);
            t.Add(a); t.Add(c); t.Add(b);
        }

        /// <summary>
        /// Builds n inner and outer vertex pairs on the XZ plane and a quad between each pair and
        /// the next, wrapping at n.
        /// </summary>
        internal static Mesh Ring(float r0, float r1, int n)
        {
            var v = new List<Vector3>(n * 2);
            var t = new List<int>(n * 12);
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                float s = Mathf.Sin(a), c = Mathf.Cos(a);
                v.Add(new Vector3(s * r0, 0f, c * r0));
                v.Add(new Vector3(s * r1, 0f, c * r1));
            }
            for (int i = 0; i < n; i++)
            {
                int a0 = i * 2, b0 = a0 + 1;
                int a1 = ((i + 1) % n) * 2, b1 = a1 + 1;
                Tri(t, a0, a1, b0);
                Tri(t, b0, a1, b1);
            }
            return Build("CourseRing", v, t, null);
        }

        /// <summary>
        /// A centre vertex plus n rim vertices, joined as a fan.
        /// </summary>
        internal static Mesh Disc(float r, int n)
        {
            var v = new List<Vector3>(n + 1) { Vector3.zero };
            var t = new List<int>(n * 6);
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                v.Add(new Vector3(Mathf.Sin(a) * r, 0f, Mathf.Cos(a) * r));
            }
            for (int i = 0; i < n; i++)
                Tri(t, 0, 1 + i, 1 + (i + 1) % n);
            return Build("CourseDisc", v, t, null);
        }

        /// <summary>
        /// An open cylinder with n+1 columns, so the seam has both u = 0 and u = 1. Its triangles
        /// use a single winding and it has no caps.
        /// </summary>
        internal static Mesh Tube(float r, float height, int n)
        {
            var v = new List<Vector3>((n + 1) * 2);
            var uv = new List<Vector2>((n + 1) * 2);
            var t = new List<int>(n * 6);
            for (int i = 0; i <= n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                float s = Mathf.Sin(a) * r, c = Mathf.Cos(a) * r;
                v.Add(new Vector3(s, 0f, c)); uv.Add(new Vector2((float)i / n, 0f));
                v.Add(new Vector3(s, height, c)); uv.Add(new Vector2((float)i / n, 1f));
            }
            for (int i = 0; i < n; i++)
            {
                int a = i * 2;
                t.Add(a); t.Add(a + 1); t.Add(a + 2);
                t.Add(a + 2); t.Add(a + 1); t.Add(a + 3);
            }
            return Build("CourseTube", v, t, uv);
        }

        // A flat arrow in two sub-meshes: the caps take the mint fill, the sides the darker edge.
        private static Mesh Arrow()
        {
            // The outline on the XZ plane: the tip at +z, two wing points, and a stem down to
            // -0.7.
            var loop = new[] { new Vector2(0f, 0.8f), new Vector2(-0.6f, 0.05f), new Vector2(-0.21f, 0.05f),
                        new Vector2(-0.21f, -0.7f), new Vector2(0.21f, -0.7f), new Vector2(0.21f, 0.05f),
                        new Vector2(0.6f, 0.05f) };
            var v = new List<Vector3>(64);
            int At(Vector2 p, float y) { v.Add(new Vector3(p.x, y, p.y)); return v.Count - 1; }

            var caps = new List<int>(6 * 8);
            var sides = new List<int>(24 * 4);
            // The top and bottom caps at ±0.08: a triangle for the head and two triangles for the
            // stem.
            foreach (float y in new[] { 0.08f, -0.08f })
            {
                Tri(caps, At(loop[0], y), At(loop[1], y), At(loop[6], y));
                int[] fan = { At(loop[2], y), At(loop[3], y), At(loop[4], y), At(loop[5], y) };
                Tri(caps, fan[0], fan[1], fan[2]);
                Tri(caps, fan[0], fan[2], fan[3]);
            }
            // Each side face gets its own four vertices, so recalculated normals stay flat per
            // face instead of blending with the caps.
            for (int i = 0; i < loop.Length; i++)
            {
                Vector2 a = loop[i], b = loop[(i + 1) % loop.Length];
                int a0 = At(a, -0.08f), a1 = At(b, -0.08f), b1 = At(b, 0.08f), b0 = At(a, 0.08f);
                Tri(sides, a0, a1, b1);
                Tri(sides, a0, b1, b0);
            }

            var mesh = new Mesh { name = "CourseArrow", subMeshCount = 2 };
            mesh.SetVertices(v);
            mesh.SetTriangles(caps, 0);
            mesh.SetTriangles(sides, 1);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// UVs are set only when given; only Tube passes them.
        /// </summary>
        private static Mesh Build(string name, List<Vector3> v, List<int> t, List<Vector2> uv)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(v);
            if (uv != null) mesh.SetUVs(0, uv);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
