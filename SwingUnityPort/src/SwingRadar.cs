/*
 * Draws the round radar at the bottom-left of the HUD, with everything turned about the player by
 * the camera's yaw. Update eases the drive factor, polls the story target, picks and road-plans
 * the job route, and advances a time-boxed bake of the street texture. About thirty times a second
 * it also refills the static contact list. OnGUI runs on Repaint only: it fixes the frame fields
 * (_sf, _cf, _sc, _mid, _at) before any helper that converts positions, then draws the street mask
 * and route as GL triangles clipped to the rim. After that it places job and animal marks clear of
 * each other and of the north badge, then draws contacts, marks, truck, heading arrow and the
 * speed plaque. World positions are multiplied by U into dial units; Range, the route thresholds
 * and the street mask are all measured in dial units.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // The round city gauge at the foot of the screen. Everything swings round the player by its
    // real bearing: opponents, vans, boats, places, the current job or story marker, loose
    // animals and his parked truck, over the streets baked from the city's layout.
    public sealed class SwingRadar : MonoBehaviour
    {
        /// world metres to dial units
        private const float U = 6.76f;

        /// how much larger the dial grows while the player is driving
        private const float Grow = 1.32f;

        /// <summary>
        /// The most recently woken instance; TopY reads its current dial so other HUD elements can
        /// place themselves above it.
        /// </summary>
        private static SwingRadar _it;

        /// <summary>
        /// OnGUI is drawn without layout events. The stopwatch must exist before the first Update,
        /// because StepStreets times every bake frame with it.
        /// </summary>
        private void Awake() { useGUILayout = false; _it = this; _sw = new System.Diagnostics.Stopwatch(); }

        /// <summary>
        /// Master switch: when false, Update returns before doing any work and OnGUI draws nothing.
        /// </summary>
        public bool on = true;

        /// <summary>
        /// Dial radius in dial units while on foot; Range widens it by up to 35% at the wheel, so
        /// 2200 becomes 2970 at _drive 1.
        /// </summary>
        public float range = 2200f;

        /// off empties the dial of streets and ground
        public bool minimap = true;

        /// 0 on foot, 1 at the wheel, eased between
        private float _drive;

        /// <summary>
        /// Scene references looked up lazily by Resolve and looked up again only while they are
        /// null.
        /// </summary>
        private SwingPlayerMotor _motor;
        private SwingCameraRig _cam;
        private SwingOpponentDirector _director;
        /// <summary>
        /// Countdown to the next GatherContacts, reset to 1/30 s in unscaled time.
        /// </summary>
        private float _wait;
        /// <summary>
        /// Stays false until the first gather, so OnGUI never draws from a contact list this
        /// instance has not filled yet.
        /// </summary>
        private bool _gathered;
        /// <summary>
        /// Time of the last story query; -9 makes the first Update ask at once.
        /// </summary>
        private float _storyAsked = -9f;

        // the dial's frame for this OnGUI: sin/cos of the view yaw, dial units to pixels, centre, player
        private float _sf, _cf, _sc;
        private Vector2 _mid;
        private Vector3 _at;

        /// <summary>
        /// Whether a story target exists, and whether a route line should lead to it: within 6
        /// units of height, or more than 150 flat units away.
        /// </summary>
        private bool _storyHas, _storyByRoad;
        private Vector3 _storyAt;

        /// <summary>
        /// The job counterpart of the story fields, written by PickJob every Update.
        /// </summary>
        private bool _jobHas, _jobByRoad;
        private Vector3 _jobAt;
        /// <summary>
        /// Name and kind of the chosen job marker; PickJob uses them to keep the same marker from
        /// pick to pick, and PlanJob to notice a change of job.
        /// </summary>
        private string _jobName;
        private SwingMarker.Kind _jobKind;

        // read once and reused every frame
        private readonly System.Collections.Generic.List<SwingMarker.Posted> _seen =
            new System.Collections.Generic.List<SwingMarker.Posted>(64);

        // The job's planned roadway, in world metres and in dial units.
        private readonly System.Collections.Generic.List<Vector3> _jobWay3 =
            new System.Collections.Generic.List<Vector3>(64);
        /// <summary>
        /// The same way in dial units; the route line and the off-route test both work on this
        /// copy.
        /// </summary>
        private readonly System.Collections.Generic.List<Vector2> _jobWay =
            new System.Collections.Generic.List<Vector2>(64);
        /// <summary>
        /// Time of the last planning attempt; -9 allows the first one at once.
        /// </summary>
        private float _jobPlanAt = -9f;
        /// <summary>
        /// -1 while the player is on the way, otherwise the time he first strayed past JobOffRoute.
        /// </summary>
        private float _jobOffSince = -1f;
        /// <summary>
        /// True only when the latest plan produced at least two points.
        /// </summary>
        private bool _jobWayOk;
        /// <summary>
        /// Index of the way segment the player is on; JobProgress only ever moves it forward, by at
        /// most two segments per call.
        /// </summary>
        private int _jobProg;
        /// <summary>
        /// Foot point of the player on the way; the drawn route begins here, not at the dial's
        /// centre.
        /// </summary>
        private Vector2 _jobOn;
        /// <summary>
        /// Target position and job name the current way was planned for; a change of either forces
        /// a new plan.
        /// </summary>
        private Vector2 _jobPlannedTo;
        private string _jobPlannedName;

        // Boats on the dial.
        private readonly System.Collections.Generic.List<SwingBoats.MapBoat> _radarBoats =
            new System.Collections.Generic.List<SwingBoats.MapBoat>(96);

        // shared officer tags
        private readonly System.Collections.Generic.List<SwingTags.Dial> _tagDial =
            new System.Collections.Generic.List<SwingTags.Dial>(8);

        /// how far off the planned way the player may stray before it is planned again
        private const float JobOffRoute = 215f;
        /// how far the target may move before the way is planned again
        private const float JobMoved = 169f;
        /// <summary>
        /// Previous position and whether one exists; TrackMotion derives a velocity from them.
        /// </summary>
        private Vector3 _lastAt;

        private bool _hadAt;
        /// <summary>
        /// Smoothed heading of actual movement, used as his heading while StandsDown is true.
        /// </summary>
        private float _moveYaw;

        // What one contact on the dial is supposed to be: a square, a pin or a diamond.
        private const byte Square = 0, Pin = 1, Diamond = 2;

        // ---- the streets under it -------------------------------------------------------

        private const float StreetTexelM = 1.25f, LaneHalfM = 5.7f;
        /// <summary>
        /// Single-channel street mask covering the baked area.
        /// </summary>
        private Texture2D _mask;
        /// <summary>
        /// Set on the first upload and never cleared, so the old mask stays on the dial while a
        /// newer bake runs.
        /// </summary>
        private bool _maskReady;
        /// <summary>
        /// Origin and size of the uploaded mask in dial units; FanVert turns dial positions into
        /// UVs with them.
        /// </summary>
        private float _mX0, _mZ0, _mSpanX, _mSpanZ;
        /// <summary>
        /// Maximum number of mip levels packed into the bake buffer.
        /// </summary>
        private const int StreetMips = 4;

        /// Baking is slice-bounded and time-bounded: no frame spends more than this on it.
        private const float StreetBudgetMs = 1.5f;

        /// <summary>
        /// Bake stages in the order they run, Land to Upload, before returning to Idle.
        /// </summary>
        private enum Bake
        {
            Idle, Land, Isles, Plazas, Boxes, Mips, Upload
        }

        /// <summary>
        /// Current bake stage; Idle means StepStreets only checks the key.
        /// </summary>
        private Bake _bake;
        /// <summary>
        /// One byte per texel, all mip levels packed one after another at the starts in _offs. 0 is
        /// open land where street grey shows, and 255 is covered with ground colour.
        /// </summary>
        private byte[] _buf;
        /// <summary>
        /// Level-0 size in texels, level count, and the resumable cursors (row, item, level) that
        /// let a stage continue on a later frame.
        /// </summary>
        private int _bw, _bh, _levels, _row, _item, _level;
        private readonly int[] _offs = new int[StreetMips];
        /// <summary>
        /// Key of the running bake, key of the uploaded mask, and a pending key waiting to settle;
        /// int.MinValue means none.
        /// </summary>
        private int _bakeKey, _haveKey = int.MinValue, _waitKey = int.MinValue;
        /// <summary>
        /// Frames spent on the running bake, reported in the upload log.
        /// </summary>
        private int _bakeFrames;
        /// <summary>
        /// Grid origin and texel size of the running bake in dial units, the time of the last key
        /// check, and when the pending key was first seen.
        /// </summary>
        private float _bx0, _bz0, _bt, _keyAt = -9f, _waitSince;
        /// <summary>
        /// North and south shoreline limits per texel column, sampled once in BeginStreets and
        /// reused for every row in Land.
        /// </summary>
        private float[] _north, _south;
        /// <summary>
        /// Scratch list that an island fills with its lane segments.
        /// </summary>
        private readonly System.Collections.Generic.List<Vector4> _isleLines =
            new System.Collections.Generic.List<Vector4>(8);
        /// <summary>
        /// Total milliseconds of bake work so far, reported in the upload log.
        /// </summary>
        private double _bakeMs;
        private System.Diagnostics.Stopwatch _sw;

        // ---- the native shape path -----------------------------------------------------

        /// the rim is cut into this many arcs; a route joint is a dot of this many sides
        private const int RimN = 72, DotN = 12;
        /// <summary>
        /// Unit directions round the rim; RimN+1 entries so that index RimN repeats index 0 and
        /// closes the fan.
        /// </summary>
        private static Vector2[] _rimDir;
        /// <summary>
        /// Outward normals at each arc's midpoint angle; Poly and Cut use them as clipping planes.
        /// </summary>
        private static Vector2[] _rimNrm;
        /// <summary>
        /// Unit directions round a route joint dot, with DotN+1 entries so the last closes the dot.
        /// </summary>
        private static Vector2[] _dotDir;
        /// <summary>
        /// One material shared by all instances. _inkMissing stops the shader search and warning
        /// from repeating once the shader has proved absent.
        /// </summary>
        private static Material _ink;
        private static bool _inkMissing;

        /// <summary>
        /// The GUI matrix captured in OnGUI; Vert transforms each GL vertex by it unless it is the
        /// identity.
        /// </summary>
        private Matrix4x4 _gm;
        private bool _gmPlain;
        /// <summary>
        /// Clip circle for route strokes. _clipIn is the radius of the circle inscribed in the
        /// 72-sided rim, clipR·cos(π/72), about 59.94 for clipR 60. Cutting by chord planes at that
        /// distance keeps geometry inside the round rim.
        /// </summary>
        private Vector2 _clipMid;
        private float _clipR, _clipIn;
        /// <summary>
        /// Ping-pong polygon buffers with per-vertex alphas; Cut writes into the B pair and swaps,
        /// so the result is always in _pA.
        /// </summary>
        private Vector2[] _pA = new Vector2[128];
        private Vector2[] _pB = new Vector2[128];
        private float[] _aA = new float[128];
        private float[] _aB = new float[128];

        /// <summary>
        /// Builds the material once; returns null when the shader is missing, and Begin then
        /// refuses, which leaves streets and route undrawn.
        /// </summary>
        private static Material Ink()
        {
            if (_ink) return _ink;
            if (_inkMissing) return null;
            var sh = Shader.Find("UI/Default");
            if (sh == null)
            {
                _inkMissing = true;
                Debug.LogWarning("[SWING] radar · no UI/Default shader in this build: the dial's streets and route are off");
                return null;
            }
            _ink = new Material(sh) { name = "SwingRadarInk", hideFlags = HideFlags.HideAndDontSave };
            return _ink;
        }

        /// <summary>
        /// Fills the direction tables once, guarded by _rimDir.
        /// </summary>
        private static void Shapes()
        {
            if (_rimDir != null) return;
            _rimDir = new Vector2[RimN + 1];
            _rimNrm = new Vector2[RimN];
            _dotDir = new Vector2[DotN + 1];
            for (int i = 0; i <= RimN; i++)
            {
                float a = i * 2f * Mathf.PI / RimN;
                _rimDir[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            }
            for (int i = 0; i < RimN; i++)
            {
                float a = (i + 0.5f) * 2f * Mathf.PI / RimN;
                // the arc's outward normal, exact on a circle
                _rimNrm[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            }
            for (int i = 0; i <= DotN; i++)
            {
                float a = i * 2f * Mathf.PI / DotN;
                _dotDir[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            }
        }

        // GL.Color reads its argument in the project's colour space, so every GL colour goes
        // through this one deliberate conversion.
        private static Color Lin(Color32 c)
        {
            // Color32 converts to a 0–1 Color implicitly; in a linear-space project that colour is
            // then converted to linear.
            Color k = c;
            return QualitySettings.activeColorSpace == ColorSpace.Linear ? k.linear : k;
        }

        /// <summary>
        /// Sets up a GL triangle batch in GUI pixel space; Y runs downward from the top, as in
        /// OnGUI. When it returns true, the caller must close with End.
        /// </summary>
        private bool Begin(Texture tex)
        {
            var m = Ink();
            if (!m || !tex) return false;
            m.mainTexture = tex;
            GL.PushMatrix();
            GL.LoadPixelMatrix(0, Screen.width, Screen.height, 0);
            // A failed pass pops the matrix it pushed, so the GL matrix stack stays balanced.
            if (!m.SetPass(0)) { GL.PopMatrix(); return false; }
            GL.Begin(GL.TRIANGLES);
            return true;
        }

        private static void End() { GL.End(); GL.PopMatrix(); }

        /// <summary>
        /// Settings switch for the dial; it also gates job picking and route ticking in Update.
        /// </summary>
        public static bool Shown = true;

        /// one settings switch each
        public static bool SpeedoShown = true;

        private static readonly Color32 Fact = SwingUI.White, Enemy = SwingUI.DangerC, Story = SwingUI.Paper;

        private static readonly Color32 Ground = SwingUI.Black;

        private static readonly Color32 StreetInk = new Color32(0x52, 0x52, 0x54, 0xFF);

        private static readonly Color HalfRing = new Color(1f, 1f, 1f, 0.45f);

        /// <summary>
        /// Static and shared: filled by GatherContacts and by the public Add, cleared by Clear,
        /// read in OnGUI.
        /// </summary>
        private static readonly List<Contact> _contacts = new List<Contact>();

        /// Below this a route is not drawn: the target is close enough to read off its mark.
        private const float RouteNear = 300f;

        /// <summary>
        /// Route points in screen pixels, grown to the next power of two when a way is longer.
        /// </summary>
        private Vector2[] _pts = new Vector2[64];

        /// <summary>
        /// Last rounded speed shown; the text is rebuilt only when this value changes.
        /// </summary>
        private int _mphShown = int.MinValue;
        private string _mphText = "0";

        /// <summary>
        /// Makes the truck's position log appear only once per run.
        /// </summary>
        private static bool _truckLogged;

        // ---- the job marks ---------------------------------------------------------------
        // Squares are exact locations; pins are named places; red diamonds are danger.

        private int _jobMarkN;
        /// <summary>
        /// Count of rectangles in _keep for the current PlaceJobMarks pass.
        /// </summary>
        private int _keepN;
        /// <summary>
        /// Capacity 24: marks beyond that are not placed.
        /// </summary>
        private readonly JobMark[] _jobMarks = new JobMark[24];
        /// <summary>
        /// Rectangles job marks must avoid: the north badge and the pins and diamonds on the dial,
        /// up to 16.
        /// </summary>
        private readonly Rect[] _keep = new Rect[16];
        /// <summary>
        /// Indices into _seen, sorted by descending _orderKey with an insertion sort, at most 64
        /// candidates.
        /// </summary>
        private readonly int[] _order = new int[64];
        private readonly float[] _orderKey = new float[64];

        // ---- the loose animals over the city -------------------------------------------
        private readonly LooseMark[] _looseMarks = new LooseMark[16];

        /// <summary>
        /// Arrow length shared by both placers and both drawers.
        /// </summary>
        private float _pointerLen;

        private int _looseN, _looseKeepN;
        private readonly List<SwingLooseAnimals.Seen> _looseSeen =
            new List<SwingLooseAnimals.Seen>(24);
        /// <summary>
        /// Rectangles animal marks must avoid: north badge, truck, pins and diamonds.
        /// </summary>
        private readonly Rect[] _looseKeep = new Rect[24];

        /// <summary>
        /// Dial radius in dial units; at _drive 0.5 a range of 2200 becomes 2200 × 1.175 = 2585.
        /// </summary>
        private float Range => range * (1f + 0.35f * _drive);

        /// <summary>
        /// Grows from the HUD's radar rect, anchored at its bottom-left corner. Width 200 at full
        /// drive gives a side of 264 whose top sits 264 above the bottom edge.
        /// </summary>
        private Rect Dial()
        {
            var r = SwingHud.Radar;
            float side = Mathf.Round(r.width * (1f + (Grow - 1f) * _drive));
            return new Rect(r.x, r.yMax - side, side, side);
        }

        /// <summary>
        /// Falls back to the HUD rect when no radar instance exists.
        /// </summary>
        public static float TopY => _it != null ? _it.Dial().y : SwingHud.Radar.y;

        /// <summary>
        /// FindFirstObjectByType searches the scene, so each lookup is made only while its
        /// reference is missing.
        /// </summary>
        private void Resolve()
        {
            if (!_motor) _motor = FindFirstObjectByType<SwingPlayerMotor>();
            if (!_cam) _cam = FindFirstObjectByType<SwingCameraRig>();
            if (!_director) _director = FindFirstObjectByType<SwingOpponentDirector>();
        }

        /// <summary>
        /// Order matters: TrackMotion and the story poll come before PickJob, PickJob before
        /// PlanJob, and PlanJob reads the job PickJob just chose.
        /// </summary>
        private void Update()
        {
            if (!on) return;
            Resolve();
            if (!_motor) return;
            float now = Time.unscaledTime;
            // A rate of 2.2 per second eases from foot to wheel in about 0.45 s.
            _drive = Mathf.MoveTowards(_drive, SwingDriver.Active ? 1f : 0f, Time.unscaledDeltaTime * 2.2f);
            TrackMotion();
            // The story target is polled about three times a second rather than every frame.
            if (now - _storyAsked > 0.33f)
            {
                _storyAsked = now;
                Vector3 me = _motor.transform.position;
                _storyHas = SwingStoryGuide.RouteTarget(me, out _storyAt);
                float dx = _storyAt.x - me.x, dz = _storyAt.z - me.z;
                // 22500 is 150 squared. A target far below or above the player within 150 flat
                // units gets no road route.
                _storyByRoad = _storyHas && (Mathf.Abs(_storyAt.y - me.y) < 6f || dx * dx + dz * dz > 22500f);
            }
            PickJob(_motor.transform.position);
            // && binds tighter than ||, so this reads Shown && (waypoint || (story by road && no
            // job route)).
            bool route = Shown && (SwingWaypoint.Active || _storyByRoad && !JobRoute);
            // The shared route also ticks while the settings map is open, even if the dial wants
            // no route.
            SwingRoute.Tick(_motor, SwingSettingsMenu.MapShowing | route);
            PlanJob(_motor.transform.position, now);
            if (Shown && minimap) StepStreets();
            // Gathering is throttled to 30 Hz in unscaled time, so it continues under slow motion
            // or a zero time scale.
            _wait -= Time.unscaledDeltaTime;
            if (_wait > 0f) return;
            _wait = 1f / 30f;
            GatherContacts();
            _gathered = true;
        }

        /// <summary>
        /// The job owns the route unless a waypoint is set or a story target exists during a story
        /// run; outside story runs the job takes precedence over the story.
        /// </summary>
        private bool JobRoute => _jobHas && !SwingWaypoint.Active
                                 && (!_storyHas || !StoryRun);

        private static bool StoryRun => SwingStoryGuide.OnTheDamRun || SwingStoryGuide.InChapter2Story;

        /// <summary>
        /// True in any state where street routing does not apply, so PlanJob drops the way and
        /// DrawRoute falls back to a straight line.
        /// </summary>
        private static bool OffStreets => StandsDown || SwingSub.Piloting;

        /// <summary>
        /// True while the player's heading comes from movement rather than his body facing.
        /// </summary>
        private static bool StandsDown => SwingBoats.AtHelm || SwingAircraft.Piloting
                                       || SwingParachute.Holding || SwingSwim.Holding;

        /// <summary>
        /// Marker priority; 0 excludes a kind from job picking and job marks.
        /// </summary>
        private static int Rank(SwingMarker.Kind k)
        {
            switch (k)
            {
                case SwingMarker.Kind.Story: return 4;
                case SwingMarker.Kind.Target: return 3;
                case SwingMarker.Kind.Place: return 2;
                case SwingMarker.Kind.Danger: return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// Horizontal distance, ignoring height.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// The job the route leads to: the highest-ranked edge marker, nearest first, holding on
        /// to the last one while it is about as close.
        private void PickJob(Vector3 me)
        {
            // Cleared every call; it becomes true only when an edge marker of nonzero rank is
            // found.
            _jobHas = false;
            if (!Shown || !SwingMarker.InMission) { _jobName = null; return; }
            SwingMarker.Read(_seen);
            // best is the winning index; same is the previous job if it is still listed with the
            // same kind and name within 40 units.
            int best = -1, bestRank = 0, same = -1;
            float bestM = 0f;
            for (int i = 0; i < _seen.Count; i++)
            {
                var m = _seen[i];
                int rank = Rank(m.kind);
                if (rank == 0 || !m.edge) continue;
                float mt = Flat(m.world, me);
                // Higher rank wins outright, and nearer wins on a tie: a Target 500 away beats a
                // Place 10 away.
                if (rank > bestRank || rank == bestRank && mt < bestM) { best = i; bestRank = rank; bestM = mt; }
                if (same < 0 && m.kind == _jobKind && string.Equals(m.name, _jobName) && Flat(m.world, _jobAt) < 40f)
                    same = i;
            }
            if (best < 0) { _jobName = null; return; }
            // Hysteresis: the previous job stays while it has the best rank and is no more than
            // 25% plus 10 farther than the winner, so with bestM 200 it holds up to 260.
            if (same >= 0 && same != best && Rank(_seen[same].kind) == bestRank
                && Flat(_seen[same].world, me) < bestM * 1.25f + 10f)
                best = same;
            var job = _seen[best];
            _jobHas = true;
            _jobAt = job.world;
            _jobName = job.name;
            _jobKind = job.kind;
            float dx = _jobAt.x - me.x, dz = _jobAt.z - me.z;
            // The same road test as for the story target: similar height, or more than 150 flat
            // units away.
            _jobByRoad = Mathf.Abs(_jobAt.y - me.y) < 6f || dx * dx + dz * dz > 22500f;
        }

        private void PlanJob(Vector3 me, float now)
        {
            // No road way is kept when the job doesn't own the route, isn't reachable by road, or
            // the player is off the streets.
            if (!JobRoute || !_jobByRoad || OffStreets) { DropJobWay(); return; }
            // Converted to dial units, the space SwingRoute ways and all route thresholds use.
            Vector2 from = new Vector2(me.x, me.z) * U;
            Vector2 to = new Vector2(_jobAt.x, _jobAt.z) * U;
            // RouteNear is 300 dial units, about 44 world units with U at 6.76.
            if ((to - from).sqrMagnitude < RouteNear * RouteNear) { DropJobWay(); return; }
            // Replan when there is no way, the job changed, or its target moved more than 169 dial
            // units, about 25 world units.
            bool replan = !_jobWayOk || !string.Equals(_jobName, _jobPlannedName)
                          || (to - _jobPlannedTo).sqrMagnitude > JobMoved * JobMoved;
            if (_jobWayOk)
            {
                // Straying more than 215 dial units must last 0.33 s before it forces a replan, so
                // a brief swerve keeps the way.
                if (JobProgress(from) > JobOffRoute)
                {
                    if (_jobOffSince < 0f) _jobOffSince = now;
                    if (now - _jobOffSince > 0.33f) replan = true;
                }
                else _jobOffSince = -1f;
            }
            // Replans are throttled to one per 0.3 s while a way exists, and one per second after
            // a failed attempt.
            if (!replan || now - _jobPlanAt < (_jobWayOk ? 0.3f : 1f)) return;
            _jobPlanAt = now;
            _jobOffSince = -1f;
            _jobPlannedTo = to;
            _jobPlannedName = _jobName;
            _jobWay.Clear();
            _jobProg = 0;
            // Heights are flattened so the planner works on the ground plane only.
            _jobWayOk = SwingRoute.WayFor(new Vector3(me.x, 0f, me.z), new Vector3(_jobAt.x, 0f, _jobAt.z), _jobWay3);
            if (_jobWayOk)
                for (int i = 0; i < _jobWay3.Count; i++)
                    _jobWay.Add(new Vector2(_jobWay3[i].x, _jobWay3[i].z) * U);
            // Fewer than two points counts as failure even when WayFor reports success.
            _jobWayOk = _jobWay.Count >= 2;
            // Sets the progress index and the foot point for the fresh way.
            if (_jobWayOk) JobProgress(from);
        }

        private void DropJobWay()
        {
            _jobWayOk = false;
            _jobWay.Clear();
            _jobProg = 0;
            _jobOffSince = -1f;
            _jobPlannedName = null;
        }

        /// How far the player is off the planned way; moves the progress index and the foot point along.
        private float JobProgress(Vector2 me)
        {
            _jobOn = me;
            float bestD = float.MaxValue;
            int best = _jobProg;
            // Never past the last segment's start, Count-2.
            int last = Mathf.Min(_jobWay.Count - 2, _jobProg + 2);
            for (int i = _jobProg; i <= last; i++)
            {
                Vector2 a = _jobWay[i];
                Vector2 ab = _jobWay[i + 1] - a;
                // A zero-length segment projects to its start.
                float t = ab.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector2.Dot(me - a, ab) / ab.sqrMagnitude) : 0f;
                Vector2 foot = a + ab * t;
                float d = (me - foot).magnitude;
                // A later segment must be closer by more than half a unit, so near-ties keep the
                // earlier index and it doesn't flicker.
                if (d < bestD - 0.5f) { bestD = d; _jobOn = foot; best = i; }
            }
            _jobProg = best;
            return bestD;
        }

        /// <summary>
        /// Yaw of the main camera flattened to the ground. When it looks straight down or up, the
        /// camera's up vector stands in, reversed when looking up. Without a usable camera it falls
        /// back to the rig's yaw, then the player's facing.
        /// </summary>
        private float ViewYaw()
        {
            var cam = Camera.main;
            if (cam != null)
            {
                var t = cam.transform;
                Vector3 f = t.forward;
                float up = f.y;
                f.y = 0f;
                if (f.sqrMagnitude < 0.0001f)
                {
                    f = up < 0f ? t.up : -t.up;
                    f.y = 0f;
                }
                // Atan2(x, z) measures clockwise from +z, so yaw 90 faces +x.
                if (f.sqrMagnitude > 1e-08f) return Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            }
            return _cam != null ? _cam.CameraYawDegrees : _motor.FacingYaw;
        }

        /// <summary>
        /// His heading for the dial arrow: a driven or ridden car's forward, else the sub heading,
        /// else movement heading while standing down, else body facing.
        /// </summary>
        private float HisYaw()
        {
            SwingTraffic.Car car = null;
            if (SwingDriver.Active && SwingDriver.Instance != null) car = SwingDriver.Instance.Car;
            else if (SwingRide.On) car = SwingRide.Car;
            if (car != null && car.root != null)
            {
                Vector3 f = car.root.forward;
                f.y = 0f;
                if (f.sqrMagnitude > 1e-06f) return Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            }
            if (SwingSub.Piloting) return SwingSub.Heading;
            return StandsDown ? _moveYaw : _motor.FacingYaw;
        }

        /// While he stands down from his own legs, his heading is the way he is moving.
        private void TrackMotion()
        {
            Vector3 p = _motor.transform.position;
            float dt = Time.deltaTime;
            if (!StandsDown) _moveYaw = _motor.FacingYaw;
            else if (_hadAt && dt > 1e-05f)
            {
                float vx = (p.x - _lastAt.x) / dt, vz = (p.z - _lastAt.z) / dt;
                float v2 = vx * vx + vz * vz;
                // Only speeds between 1.5 and 400 units a second turn the heading (2.25 and 160000
                // are their squares), so standing still or a teleport leaves it alone.
                if (v2 > 2.25f && v2 < 160000f)
                    _moveYaw = Mathf.LerpAngle(_moveYaw, Mathf.Atan2(vx, vz) * Mathf.Rad2Deg, 1f - Mathf.Exp(-dt * 8f));
            }
            _lastAt = p;
            _hadAt = true;
        }

        /// <summary>
        /// Rebuilds the whole static list; any contacts other code added through the public Add are
        /// cleared here too.
        /// </summary>
        private void GatherContacts()
        {
            Clear();
            // Opponents and vans are listed only while the director reports any shown.
            IReadOnlyList<SwingOpponent> opponents = _director != null && _director.AnyShown ? _director.Opponents : null;
            if (opponents != null)
            {
                bool aggro = SwingOpponentAI.PolicePlayerAggro;
                for (int i = 0; i < opponents.Count; i++)
                {
                    var o = opponents[i];
                    // Skipped: disabled, riding in a van, dead, hidden by the director, or
                    // carrying a shared tag (tags appear separately below).
                    if (o.populationDisabled || o.vanPassenger || o.state == "dead" || !_director.Shows(o) || SwingTags.Has(o)) continue;
                    // Anchors are divided by U before Add. Cops take the neutral colour unless the
                    // police are hostile to the player.
                    Add(o.anchor / U, o.faction == "cop" && !aggro ? Fact : Enemy, 3.1f, Square);
                }
                SwingVanController.ForEachVisibleVan((pos, police) =>
                    Add(pos / U, police && !SwingOpponentAI.PolicePlayerAggro ? Fact : Enemy, 3.4f, Square));
            }
            if (SwingRival.OnTheMap(out Vector3 rival))
                Add(rival, SwingUI.VillainC, 4.6f, Square);
            // ForDial fills the list and returns how many entries to read.
            for (int i = 0, n = SwingTags.ForDial(_tagDial); i < n; i++)
                Add(_tagDial[i].at, _tagDial[i].ink, 3.4f, Square);

            // Free-roam landmarks appear only outside a mission.
            bool free = !SwingMarker.InMission;
            var mouths = SwingSubway.Mouths;
            for (int i = 0; free && i < mouths.Count; i++)
                Add(mouths[i] / U, Fact, 3.6f, Square);
            if (free) Add(SwingWarehouseDistrict.Location / U, Fact, 4.2f, Square);
            // Far landmarks go through AddBearing so they sit at the dial's edge instead of
            // vanishing.
            if (free && SwingDam.Built) AddBearing(SwingDam.BridgeCityEnd, Fact, 4.2f, Square);
            if (free && SwingGunRange.Built) AddBearing(SwingGunRange.Door, Fact, 4.2f, Square);
            if (free && SwingAlleyCourse.BlockBuilt) AddBearing(SwingAlleyCourse.MissionStart, Fact, 4.2f, Square);
            if (free && SwingBoats.MarinaAt(out Vector3 marina)) AddBearing(marina, Fact, 4.2f, Square);
            // A car on its way takes the slot; the razor shows only when there is none.
            if (free && SwingCarDelivery.OnItsWay(out Vector3 delivery)) AddBearing(delivery, Fact, 4.2f, Diamond);
            else if (free && SwingRazor.At(out Vector3 razor)) AddBearing(razor, Enemy, 4.2f, Square);

            // The player's own boat is skipped; during a mission only ripper boats remain, and
            // boats longer than 60 get a larger square.
            SwingBoats.MapBoats(_radarBoats);
            for (int i = 0; i < _radarBoats.Count; i++)
            {
                var b = _radarBoats[i];
                if (b.mine) continue;
                if (free || b.ripper)
                    Add(b.at, b.ripper ? Enemy : Fact, b.length > 60f ? 3.6f : 2.5f, Square);
            }

            if (SwingCrime.Active && SwingSaveGame.InStory)
                AddBearing(SwingCrime.Site, new Color32(255, 92, 77, 255), 5f, Pin);
            // A waypoint suppresses the story diamond, and nothing is added after it.
            if (SwingWaypoint.Active)
            {
                AddBearing(new Vector3(SwingWaypoint.Target.x / U, 0f, SwingWaypoint.Target.y / U), Fact, 5f, Pin);
                return;
            }
            if (_storyHas) AddBearing(_storyAt, Story, 5f, Diamond);
        }

        /// A contact pulled in to the dial's edge when it is further than the dial reaches.
        private void AddBearing(Vector3 world, Color32 color, float radius, byte shape)
        {
            Vector3 me = _motor.transform.position;
            Vector2 d = new Vector2(world.x - me.x, world.z - me.z) * U;
            float len = d.magnitude, lim = Range * 0.86f;
            if (len > lim) d *= lim / Mathf.Max(0.001f, len);
            Add(new Vector3(me.x + d.x / U, 0f, me.z + d.y / U), color, radius, shape);
        }

        // ---- the drawing ----------------------------------------------------------------

        /// <summary>
        /// What the streets are keyed on: everything that changes what the bake would produce.
        /// </summary>
        private static int StreetKey()
        {
            int k = SwingCityBoxes.Count;
            k = k * 397 + SwingShoreline.Version;
            k = k * 397 + Mathf.RoundToInt(SwingOcean.GroundX);
            k = k * 397 + Mathf.RoundToInt(SwingOcean.GroundZ);
            k = k * 397 + SwingPocketPlaza.Plots.Count;
            k = k * 397 + (SwingCentralPark.Root != null ? 1 : 0);
            for (int i = 0; i < SwingIslands.Count; i++)
            {
                var isl = SwingIslands.Get(i);
                k = k * 397 + (isl != null && isl.Built ? i + 1 : 0);
            }
            return k;
        }

        /// <summary>
        /// Runs every Update while the dial and minimap are on. While idle it checks the key at
        /// most twice a second; while baking it spends up to StreetBudgetMs on slices.
        /// </summary>
        private void StepStreets()
        {
            float now = Time.unscaledTime;
            if (_bake == Bake.Idle)
            {
                // A fixed interval decides when the key is measured; the bake it triggers is slice-bounded.
                if (now - _keyAt < 0.5f) return;
                _keyAt = now;
                // Nothing is baked before city boxes exist and the ground has a size.
                bool built = SwingCityBoxes.Count > 0 && SwingOcean.GroundX > 0f;
                if (!built) return;
                int key = StreetKey();
                // The baked key is current, so any pending key is dropped.
                if (key == _haveKey) { _waitKey = int.MinValue; return; }
                // A key that is not the last one seen postpones the bake until it has held for a
                // second; until the texture exists there is nothing to wait for.
                if (key != _waitKey)
                {
                    _waitKey = key; _waitSince = now;
                    if (_maskReady) return;
                }
                else if (_maskReady && now - _waitSince < 1f) return;
                // Bounds that come out empty leave the bake idle; the key is tried again at the
                // next check.
                if (!BeginStreets(key)) return;
            }

            _sw.Reset(); _sw.Start();
            _bakeFrames++;
            // Elapsed time is tested before each slice, so at least one slice runs per frame, and
            // any overrun is at most one slice: four rows, one island chunk, 48 boxes or 16 mip
            // rows.
            while (_bake != Bake.Idle && _sw.Elapsed.TotalMilliseconds < StreetBudgetMs)
                StreetSlice();
            _sw.Stop();
            _bakeMs += _sw.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Sizes the grid to cover the ground, centred on the origin, and every built island's
        /// circle padded by 30 and scaled by U.
        /// </summary>
        private bool BeginStreets(int key)
        {
            float gx = SwingOcean.GroundX, gz = SwingOcean.GroundZ;
            // The union of the ground and every island under it.
            float minx = -gx * 0.5f, maxx = gx * 0.5f, minz = -gz * 0.5f, maxz = gz * 0.5f;
            for (int o = 0; o < SwingIslands.Count; o++)
            {
                var isl = SwingIslands.Get(o);
                if (isl == null || !isl.Built || isl.circle == null
                    || !isl.circle(out Vector2 c, out float r)) continue;
                float cr = (r + 30f) * U;
                minx = Mathf.Min(minx, c.x * U - cr); maxx = Mathf.Max(maxx, c.x * U + cr);
                minz = Mathf.Min(minz, c.y * U - cr); maxz = Mathf.Max(maxz, c.y * U + cr);
            }
            float spanX = maxx - minx, spanZ = maxz - minz;
            if (spanX <= 0f || spanZ <= 0f) return false;

            // One bounded budget for the whole set.
            int budget = Mathf.Min(4096, SystemInfo.maxTextureSize) - 2;
            // A texel is at least 1.25 × U dial units, coarser when the span needs it: a
            // 40000-unit span gives 40000/4094 ≈ 9.77 over 8.45.
            float texel = Mathf.Max(StreetTexelM * U, Mathf.Max(spanX, spanZ) / budget);

            // The grid starts one texel before the bounds, so the border ring lies outside every
            // shore and stays covered.
            _bx0 = minx - texel; _bz0 = minz - texel;
            _bt = texel;
            _bw = Mathf.CeilToInt(spanX / texel) + 2;
            _bh = Mathf.CeilToInt(spanZ / texel) + 2;

            _levels = 1;
            while (_levels < StreetMips && (Mathf.Max(_bw, _bh) >> _levels) >= 1) _levels++;
            int total = 0;
            // Each level halves with floor, with a minimum of 1. A 1000×600 base packs 600000,
            // 150000, 37500 and 9375 bytes in a row.
            for (int i = 0; i < _levels; i++)
            {
                _offs[i] = total;
                total += Mathf.Max(1, _bw >> i) * Mathf.Max(1, _bh >> i);
            }
            // The buffer is reused when it is already large enough.
            if (_buf == null || _buf.Length < total) _buf = new byte[total];

            if (_north == null || _north.Length < _bw) { _north = new float[_bw]; _south = new float[_bw]; }
            for (int i = 0; i < _bw; i++)
            {
                float wx = _bx0 + (i + 0.5f) * texel;
                _south[i] = SwingShoreline.SouthEdge(wx);
                _north[i] = SwingShoreline.NorthEdge(wx);
            }

            // Resets every cursor so the slices start at Land row 0.
            _bakeKey = key; _bake = Bake.Land; _row = 0; _item = 0; _bakeFrames = 0; _bakeMs = 0;
            return true;
        }

        /// <summary>
        /// One slice of the bake. Returns when the slice is done; the caller repeats.
        /// </summary>
        private void StreetSlice()
        {
            switch (_bake)
            {
                case Bake.Land:
                {
                    // Four rows per slice.
                    int end = Mathf.Min(_bh, _row + 4);
                    for (; _row < end; _row++)
                    {
                        float wz = _bz0 + (_row + 0.5f) * _bt;
                        float west = SwingShoreline.WestEdge(wz);
                        float east = SwingShoreline.EastEdge(wz);
                        int runStart = _row * _bw;
                        // Border rows and columns are forced to 255 so that clamped sampling past
                        // the edge shows ground colour.
                        bool skip = (_row == 0 || _row == _bh - 1);
                        for (int i = 0; i < _bw; i++)
                        {
                            float wx = _bx0 + (i + 0.5f) * _bt;
                            // Land is open (0) inside the west, east, south and north shorelines
                            // and outside the park; everything else is covered (255).
                            bool land = !skip && i > 0 && i < _bw - 1
                                && wx >= west && wx <= east
                                && wz >= _south[i] && wz <= _north[i]
                                && !SwingCentralPark.IsParkWorld(wx, wz);
                            _buf[runStart + i] = land ? (byte)0 : (byte)255;
                        }
                    }
                    // Row -1 tells Isles to start at the first island's first row.
                    if (_row >= _bh) { _bake = Bake.Isles; _item = 0; _row = -1; }
                    break;
                }

                case Bake.Isles:
                {
                    if (_item >= SwingIslands.Count) { _bake = Bake.Plazas; break; }
                    var isl = SwingIslands.Get(_item);
                    // An island without land, circle or build is skipped whole.
                    if (isl == null || !isl.Built || isl.land == null || isl.circle == null
                        || !isl.circle(out Vector2 c, out float r)) { _item++; _row = -1; break; }

                    // The island's circle, padded by 10 and scaled by U, bounds the texels tested.
                    float er = (r + 10f) * U;
                    float cx = c.x * U, cz = c.y * U;
                    int ix0 = Mathf.Clamp(Mathf.FloorToInt((cx - er - _bx0) / _bt), 0, _bw - 1);
                    int ix1 = Mathf.Clamp(Mathf.CeilToInt((cx + er - _bx0) / _bt), 0, _bw - 1);
                    int rz0 = Mathf.Clamp(Mathf.FloorToInt((cz - er - _bz0) / _bt), 0, _bh - 1);
                    int rz1 = Mathf.Clamp(Mathf.CeilToInt((cz + er - _bz0) / _bt), 0, _bh - 1);
                    if (_row < 0) _row = rz0;

                    // Four rows per slice; _row keeps the place across frames.
                    int end = Mathf.Min(rz1 + 1, _row + 4);
                    for (; _row < end; _row++)
                    {
                        float wz = _bz0 + (_row + 0.5f) * _bt;
                        int runStart = _row * _bw;
                        for (int i = ix0; i <= ix1; i++)
                            if (isl.land(_bx0 + (i + 0.5f) * _bt, wz)) _buf[runStart + i] = 0;
                    }
                    // After the last row the island's lanes are cut in one go, then the next
                    // island starts at row -1.
                    if (_row > rz1)
                    {
                        _isleLines.Clear();
                        isl.mapLines?.Invoke(_isleLines);
                        for (int i = 0; i < _isleLines.Count; i++)
                        {
                            var l = _isleLines[i];
                            // Lane segments are scaled by U and cut with a half width of 5.7 × U.
                            Lane(l.x * U, l.y * U, l.z * U, l.w * U, LaneHalfM * U);
                        }
                        _item++; _row = -1;
                    }
                    break;
                }

                // Every plaza plot is covered in this one slice.
                case Bake.Plazas:
                {
                    var plots = SwingPocketPlaza.Plots;
                    for (int i = 0; i < plots.Count; i++)
                    {
                        var p = plots[i];
                        Cover(p.cx - p.w * 0.5f, p.cz - p.d * 0.5f,
                              p.cx + p.w * 0.5f, p.cz + p.d * 0.5f);
                    }
                    _bake = Bake.Boxes; _item = 0;
                    break;
                }

                case Bake.Boxes:
                {
                    var boxes = SwingCityBoxes.Boxes;
                    // 48 boxes per slice; boxes narrower than 8 on either side are skipped.
                    int end = Mathf.Min(boxes.Count, _item + 48);
                    for (; _item < end; _item++)
                    {
                        var b = boxes[_item];
                        if (b.w < 8f || b.d < 8f) continue;
                        Cover(b.MinX, b.MinZ, b.MaxX, b.MaxZ);
                    }
                    if (_item >= boxes.Count) { _bake = Bake.Mips; _level = 1; _row = 0; }
                    break;
                }

                case Bake.Mips:
                {
                    // 2x2 average into the next level down, one pass each; level 0 is the bake.
                    if (_level >= _levels) { _bake = Bake.Upload; break; }
                    // Source level size; the new level is half of it with floor, minimum 1.
                    int tw = Mathf.Max(1, _bw >> (_level - 1)), th = Mathf.Max(1, _bh >> (_level - 1));
                    int nw = Mathf.Max(1, _bw >> _level), nh = Mathf.Max(1, _bh >> _level);
                    int src = _offs[_level - 1], dst = _offs[_level];
                    int end = Mathf.Min(nh, _row + 16);
                    for (; _row < end; _row++)
                    {
                        // Rows and columns are clamped at odd edges so the last texel is reused
                        // instead of reading past the level.
                        int r0 = src + Mathf.Min(th - 1, _row * 2) * tw;
                        int r1 = src + Mathf.Min(th - 1, _row * 2 + 1) * tw;
                        int o = dst + _row * nw;
                        for (int i = 0; i < nw; i++)
                        {
                            int i0 = Mathf.Min(tw - 1, i * 2), i1 = Mathf.Min(tw - 1, i * 2 + 1);
                            // Rounded 2×2 average: 255, 255, 0, 0 gives (510 + 2) >> 2 = 128.
                            _buf[o + i] = (byte)((_buf[r0 + i0] + _buf[r0 + i1]
                                                + _buf[r1 + i0] + _buf[r1 + i1] + 2) >> 2);
                        }
                    }
                    if (_row >= nh) { _level++; _row = 0; }
                    break;
                }

                case Bake.Upload:
                {
                    // The texture is recreated only when its size or level count changes; the
                    // final constructor argument makes it linear, so the alpha is not colour-space
                    // converted.
                    if (_mask == null || _mask.width != _bw || _mask.height != _bh
                        || _mask.mipmapCount != _levels)
                    {
                        if (_mask != null) Destroy(_mask);
                        _mask = new Texture2D(_bw, _bh, TextureFormat.Alpha8, _levels, true)
                            { name = "SwingRadarStreets" };
                        _mask.filterMode = FilterMode.Trilinear;
                        _mask.wrapMode = TextureWrapMode.Clamp;
                        _mask.anisoLevel = 0;
                        _mask.mipMapBias = -0.25f;
                        _mask.hideFlags = HideFlags.HideAndDontSave;
                    }
                    for (int l = 0; l < _levels; l++)
                        _mask.SetPixelData(_buf, l, _offs[l]);
                    // Mips are uploaded as packed, not regenerated, and the texture stays
                    // readable.
                    _mask.Apply(false, false);
                    // The mapping and the key are switched in the same slice as the upload, so the
                    // dial never pairs a new texture with old bounds.
                    _mX0 = _bx0; _mZ0 = _bz0;
                    _mSpanX = _bw * _bt; _mSpanZ = _bh * _bt;
                    _maskReady = true;
                    _haveKey = _bakeKey;
                    _bake = Bake.Idle;
                    Debug.Log($"[SWING] radar · streets baked {_bw}x{_bh} at {_bt / U:0.00} m a texel, {_levels} mips · "
                              + $"{_bakeFrames} frames, {_bakeMs:0} ms of work in all");
                    break;
                }

                default:
                    _bake = Bake.Idle;
                    break;
            }
        }

        /// Adds a rectangle's coverage to the bake, partial texels by their covered fraction.
        private void Cover(float x0, float z0, float x1, float z1)
        {
            float fx0 = (x0 - _bx0) / _bt, fx1 = (x1 - _bx0) / _bt;
            float fz0 = (z0 - _bz0) / _bt, fz1 = (z1 - _bz0) / _bt;
            int ix0 = Mathf.Max(0, Mathf.FloorToInt(fx0));
            int ix1 = Mathf.Min(_bw - 1, Mathf.CeilToInt(fx1) - 1);
            int iz0 = Mathf.Max(0, Mathf.FloorToInt(fz0));
            int iz1 = Mathf.Min(_bh - 1, Mathf.CeilToInt(fz1) - 1);
            if (ix0 > ix1 || iz0 > iz1) return;
            for (int z = iz0; z <= iz1; z++)
            {
                float cz = Mathf.Clamp01(Mathf.Min(z + 1f, fz1) - Mathf.Max((float)z, fz0));
                int row = z * _bw;
                // A fully covered row spanning more than two texels fills its middle with 255
                // directly, since full coverage saturates anyway; only its two ends are partial.
                if (cz == 1f && ix1 - ix0 > 1)
                {
                    System.Array.Fill(_buf, (byte)255, row + ix0 + 1, ix1 - ix0 - 1);
                    CoverEdge(row, ix0, fx0, fx1, cz);
                    CoverEdge(row, ix1, fx0, fx1, cz);
                }
                else
                {
                    for (int i = ix0; i <= ix1; i++) CoverEdge(row, i, fx0, fx1, cz);
                }
            }
        }

        private void CoverEdge(int row, int i, float fx0, float fx1, float cz)
        {
            // Fraction of this texel's width inside the rectangle, multiplied by the row's height
            // fraction.
            float cx = Mathf.Clamp01(Mathf.Min(i + 1f, fx1) - Mathf.Max((float)i, fx0));
            int v = _buf[row + i] + (int)(cx * cz * 255f + 0.5f);
            _buf[row + i] = (byte)Mathf.Min(v, 255);
        }

        /// Clears a soft-edged lane of the given half width along a segment.
        private void Lane(float ax, float az, float bx, float bz, float half)
        {
            // Bounding box padded by the half width plus one texel, clamped to the grid.
            float pad = half + _bt;
            int ix0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(ax, bx) - pad - _bx0) / _bt), 0, _bw - 1);
            int ix1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(ax, bx) + pad - _bx0) / _bt), 0, _bw - 1);
            int iz0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(az, bz) - pad - _bz0) / _bt), 0, _bh - 1);
            int iz1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(az, bz) + pad - _bz0) / _bt), 0, _bh - 1);
            float dx = bx - ax, dz = bz - az;
            // A zero-length segment becomes a disc round its start.
            float len2 = Mathf.Max(0.0001f, dx * dx + dz * dz);
            for (int z = iz0; z <= iz1; z++)
            {
                float wz = _bz0 + (z + 0.5f) * _bt;
                int row = z * _bw;
                for (int i = ix0; i <= ix1; i++)
                {
                    float wx = _bx0 + (i + 0.5f) * _bt;
                    float t = Mathf.Clamp01(((wx - ax) * dx + (wz - az) * dz) / len2);
                    float ox = wx - (ax + dx * t), oz = wz - (az + dz * t);
                    float cover = Mathf.Clamp01((half - Mathf.Sqrt(ox * ox + oz * oz)) / _bt + 0.5f);
                    if (cover <= 0f) continue;
                    int v = (int)(255f * (1f - cover) + 0.5f);
                    if (v < _buf[row + i]) _buf[row + i] = (byte)v;
                }
            }
        }

        /// <summary>
        /// Every GL vertex goes through here, so the GUI matrix applies to streets and routes as it
        /// does to GUI-drawn items.
        /// </summary>
        private void Vert(Vector2 p, Color c, float u, float v)
        {
            if (!_gmPlain) p = _gm.MultiplyPoint3x4(p);
            GL.Color(c);
            GL.TexCoord2(u, v);
            GL.Vertex3(p.x, p.y, 0f);
        }

        /// Dial units in the world to screen points on the dial.
        private Vector2 ToDial(float xs, float zs)
        {
            float dx = xs - _at.x * U, dz = zs - _at.z * U;
            float rx = dx * _cf - dz * _sf, rd = dx * _sf + dz * _cf;
            return new Vector2(_mid.x + rx * _sc, _mid.y - rd * _sc);
        }

        /// <summary>
        /// Two passes: a street-grey disc, then ground colour through the mask, so grey shows where
        /// the mask is low.
        /// </summary>
        private void DrawStreets(float radius)
        {
            if (Begin(Texture2D.whiteTexture))
            {
                Fan(radius, Lin(StreetInk), false);
                End();
            }
            if (Begin(_mask))
            {
                Fan(radius, Lin(Ground), true);
                End();
            }
        }

        /// <summary>
        /// RimN triangles from the centre, following the same 72 chords Poly clips against.
        /// </summary>
        private void Fan(float radius, Color c, bool uv)
        {
            for (int i = 0; i < RimN; i++)
            {
                FanVert(_mid, c, uv);
                FanVert(_mid + _rimDir[i] * radius, c, uv);
                FanVert(_mid + _rimDir[i + 1] * radius, c, uv);
            }
        }

        /// <summary>
        /// For the mask pass it inverts ToDial: pixels back to rotated offsets, rotated back by the
        /// transpose, then offset into the mask's span to get 0–1 UVs.
        /// </summary>
        private void FanVert(Vector2 p, Color c, bool uv)
        {
            float u = 0f, v = 0f;
            if (uv)
            {
                float rx = (p.x - _mid.x) / _sc, rd = (_mid.y - p.y) / _sc;
                float wx = _cf * rx + _sf * rd, wz = -_sf * rx + _cf * rd;
                u = (_at.x * U + wx - _mX0) / _mSpanX;
                v = (_at.z * U + wz - _mZ0) / _mSpanZ;
            }
            Vert(p, c, u, v);
        }

        /// The route line: the job's planned way, the shared route, or a straight line to the target.
        private void DrawRoute(Rect dial, float clipR)
        {
            bool waypoint = SwingWaypoint.Active;
            int n;
            Color32 ink;
            if (!waypoint && JobRoute)
            {
                // A job not reachable by road gets no line at all, not even a straight one.
                if (!_jobByRoad) return;
                float tx = _jobAt.x * U, tz = _jobAt.z * U;
                float dx = tx - _at.x * U, dz = tz - _at.z * U;
                if (dx * dx + dz * dz < RouteNear * RouteNear) return;
                ink = _jobKind == SwingMarker.Kind.Story ? Story : _jobKind == SwingMarker.Kind.Danger ? Enemy : Fact;
                if (_jobWayOk && !OffStreets)
                {
                    int need = _jobWay.Count + 1;
                    if (_pts.Length < need) _pts = new Vector2[Mathf.NextPowerOfTwo(need)];
                    n = 0;
                    // The line starts at the player's foot point. Way points closer than 2 units
                    // (4 squared) to the last kept one are dropped, and the way's final point is
                    // replaced by the target itself.
                    _pts[n++] = ToDial(_jobOn.x, _jobOn.y);
                    Vector2 last = _jobOn;
                    for (int i = _jobProg + 1; i < _jobWay.Count - 1; i++)
                    {
                        if ((_jobWay[i] - last).sqrMagnitude > 4f)
                        {
                            last = _jobWay[i];
                            _pts[n++] = ToDial(last.x, last.y);
                        }
                    }
                    _pts[n++] = ToDial(tx, tz);
                }
                else
                {
                    // Without a usable way, or off the streets, a straight line runs from the
                    // dial's centre to the target.
                    _pts[0] = _mid;
                    _pts[1] = ToDial(tx, tz);
                    n = 2;
                }
            }
            else
            {
                bool story = !waypoint && _storyHas;
                if (story && !_storyByRoad) return;
                // A shared route needs at least two points to count.
                bool shared = SwingRoute.Showing && SwingRoute.Count >= 2;
                if (!shared && !waypoint && !story) return;
                if (shared)
                {
                    ink = SwingRoute.Mission ? Story : Fact;
                    n = SwingRoute.Count;
                    if (_pts.Length < n) _pts = new Vector2[Mathf.NextPowerOfTwo(n)];
                    for (int i = 0; i < n; i++)
                    {
                        Vector2 p = SwingRoute.At(i);
                        _pts[i] = ToDial(p.x, p.y);
                    }
                }
                else
                {
                    // Waypoint targets are already in dial units; the story target is scaled by U.
                    float tx = waypoint ? SwingWaypoint.Target.x : _storyAt.x * U;
                    float tz = waypoint ? SwingWaypoint.Target.y : _storyAt.z * U;
                    float dx = tx - _at.x * U, dz = tz - _at.z * U;
                    if (dx * dx + dz * dz < RouteNear * RouteNear) return;
                    ink = waypoint ? Fact : Story;
                    _pts[0] = _mid;
                    _pts[1] = ToDial(tx, tz);
                    n = 2;
                }
            }
            if (!Begin(Texture2D.whiteTexture)) return;
            _clipMid = _mid;
            _clipR = clipR;
            // Strokes are cut against the inscribed 72-gon; see _clipIn.
            _clipIn = clipR * Mathf.Cos(Mathf.PI / RimN);
            // A wider ground-coloured stroke under the ink makes an outline; widths scale with
            // dial width over 132, so a 264-wide dial gives 11.2 and 6.8 pixels.
            Stroke(n, 5.6f * dial.width / 132f, Lin(Ground));
            Stroke(n, 3.4f * dial.width / 132f, Lin(ink));
            End();
        }

        /// <summary>
        /// Each segment is a solid core quad plus a one-pixel feather on each side fading to alpha
        /// 0; each point gets a round dot of the same profile to join the segments.
        /// </summary>
        private void Stroke(int n, float w, Color c)
        {
            float core = Mathf.Max(0f, w * 0.5f - 0.5f);
            float edge = w * 0.5f + 0.5f;
            // Segments are first trimmed to a circle a little past the rim, so long ones cost
            // little; Poly then cuts exactly.
            float reach = _clipR + edge + 1f;
            for (int i = 0; i + 1 < n; i++)
            {
                Vector2 a = _pts[i], b = _pts[i + 1];
                if (!IntoCircle(ref a, ref b, reach)) continue;
                Vector2 ab = b - a;
                float len = ab.magnitude;
                if (len < 0.001f) continue;
                Vector2 nrm = new Vector2(-ab.y, ab.x) / len;
                Quad(a + nrm * core, b + nrm * core, b - nrm * core, a - nrm * core, 1f, 1f, 1f, 1f, c);
                Quad(a + nrm * core, b + nrm * core, b + nrm * edge, a + nrm * edge, 1f, 1f, 0f, 0f, c);
                Quad(a - nrm * core, b - nrm * core, b - nrm * edge, a - nrm * edge, 1f, 1f, 0f, 0f, c);
            }
            for (int i = 0; i < n; i++)
            {
                Vector2 p = _pts[i];
                if ((p - _clipMid).sqrMagnitude > reach * reach) continue;
                for (int s = 0; s < DotN; s++)
                {
                    Vector2 d0 = _dotDir[s], d1 = _dotDir[s + 1];
                    _pA[0] = p;
                    _pA[1] = p + d0 * core;
                    _pA[2] = p + d1 * core;
                    _aA[0] = 1f;
                    _aA[1] = 1f;
                    _aA[2] = 1f;
                    Poly(3, c);
                    Quad(p + d0 * core, p + d1 * core, p + d1 * edge, p + d0 * edge, 1f, 1f, 0f, 0f, c);
                }
            }
        }

        private void Quad(Vector2 a, Vector2 b, Vector2 c, Vector2 d, float aa, float ab, float ac, float ad, Color col)
        {
            _pA[0] = a; _pA[1] = b; _pA[2] = c; _pA[3] = d;
            _aA[0] = aa; _aA[1] = ab; _aA[2] = ac; _aA[3] = ad;
            Poly(4, col);
        }

        /// Emits the polygon in _pA, cut to the dial's rim where it reaches past it.
        private void Poly(int n, Color c)
        {
            float in2 = _clipIn * _clipIn;
            bool inside = true;
            for (int i = 0; i < n && inside; i++)
                if ((_pA[i] - _clipMid).sqrMagnitude > in2) inside = false;
            if (!inside)
            {
                for (int r = 0; r < RimN && n >= 3; r++)
                {
                    Vector2 nk = _rimNrm[r];
                    bool past = false;
                    for (int i = 0; i < n && !past; i++)
                        if (Vector2.Dot(_pA[i] - _clipMid, nk) > _clipIn) past = true;
                    if (past) n = Cut(n, nk);
                }
            }
            for (int i = 1; i + 1 < n; i++)
            {
                Vert(_pA[0], new Color(c.r, c.g, c.b, c.a * _aA[0]), 0.5f, 0.5f);
                Vert(_pA[i], new Color(c.r, c.g, c.b, c.a * _aA[i]), 0.5f, 0.5f);
                Vert(_pA[i + 1], new Color(c.r, c.g, c.b, c.a * _aA[i + 1]), 0.5f, 0.5f);
            }
        }

        /// Cuts the polygon in _pA by one rim arc's half-plane.
        private int Cut(int n, Vector2 nk)
        {
            int m = 0;
            for (int i = 0; i < n && m < _pB.Length - 1; i++)
            {
                int j = i + 1 == n ? 0 : i + 1;
                float di = Vector2.Dot(_pA[i] - _clipMid, nk) - _clipIn;
                float dj = Vector2.Dot(_pA[j] - _clipMid, nk) - _clipIn;
                if (di <= 0f)
                {
                    _pB[m] = _pA[i];
                    _aB[m] = _aA[i];
                    m++;
                }
                if (di <= 0f != dj <= 0f)
                {
                    float t = di / (di - dj);
                    _pB[m] = Vector2.LerpUnclamped(_pA[i], _pA[j], t);
                    _aB[m] = Mathf.LerpUnclamped(_aA[i], _aA[j], t);
                    m++;
                }
            }
            var p = _pA; _pA = _pB; _pB = p;
            var a = _aA; _aA = _aB; _aB = a;
            return m;
        }

        /// Clips a segment to the circle of radius r round the clip centre; false if none of it is inside.
        private bool IntoCircle(ref Vector2 a, ref Vector2 b, float r)
        {
            Vector2 d = b - a, f = a - _clipMid;
            float qa = Vector2.Dot(d, d);
            float qb = 2f * Vector2.Dot(f, d);
            float qc = Vector2.Dot(f, f) - r * r;
            // A point-like segment is kept only when it lies inside.
            if (qa < 1e-06f) return qc <= 0f;
            float disc = qb * qb - 4f * qa * qc;
            if (disc <= 0f) return false;
            float s = Mathf.Sqrt(disc);
            float t0 = (-qb - s) / (2f * qa), t1 = (-qb + s) / (2f * qa);
            if (t1 < 0f || t0 > 1f) return false;
            Vector2 start = a;
            a = start + d * Mathf.Max(0f, t0);
            b = start + d * Mathf.Min(1f, t1);
            return true;
        }

        /// <summary>
        /// Public: other code can clear the list, but GatherContacts clears it anyway on each
        /// gather.
        /// </summary>
        public static void Clear() => _contacts.Clear();

        /// <summary>
        /// The public overload always adds a square.
        /// </summary>
        public static void Add(Vector3 world, Color32 color, float radius) =>
            Add(world, color, radius, Square);

        private static void Add(Vector3 world, Color32 color, float radius, byte shape) =>
            _contacts.Add(new Contact { world = world, color = color, radius = radius, shape = shape });

        /// <summary>
        /// The speed plaque beside the dial, while driving or while the speed ability is on.
        /// </summary>
        private void PaintSpeed(Rect dial)
        {
            if (!SpeedoShown) return;
            float o, t;
            string gear = null;
            Color ink = SwingUI.White;
            if (SwingDriver.Active)
            {
                o = SwingDriver.Mph; t = Mathf.Max(1f, SwingDriver.TopMph);
                gear = SwingDriver.Gear;
            }
            else if (SwingAbilityWheel.Current.name == "SPEED" && _motor != null)
            {
                var v = _motor.Velocity;
                // Horizontal speed only; vertical motion does not count.
                o = new Vector2(v.x, v.z).magnitude * 2.236936f; t = 76.108765f;
                ink = new Color(1f, 0.74f, 0.22f);
            }
            else return;

            var k = SwingUI.K;
            var bw = Mathf.Round(138f * k);
            var bh = Mathf.Round(78f * k);
            var gap = Mathf.Round(12f * k);
            var plaque = new Rect(dial.xMax + gap, dial.yMax - bh, bw, bh);

            var radius = SwingBox.Edge(false);
            var rule = SwingBox.RuleW(false);
            var hug = Mathf.Round(14f * k);
            SwingInk.Fill(plaque, SwingUI.Black);
            SwingBox.Rule(new Rect(plaque.x + radius, plaque.y + radius, plaque.width - 2f * radius, plaque.height - 2f * radius),
                          SwingUI.White, rule);
            SwingHud.Used(plaque);
            int mph = Mathf.RoundToInt(o);
            // The string is rebuilt only when the rounded speed changes.
            if (mph != _mphShown)
            {
                _mphShown = mph;
                _mphText = mph.ToString();
            }
            SwingUI.Text(new Rect(plaque.x + hug, plaque.y + Mathf.Round(4f * k), bw * 0.6f, bh * 0.68f),
                         _mphText, 44f, SwingUI.White, TextAnchor.MiddleLeft, true);
            SwingUI.Text(new Rect(plaque.x + bw * 0.56f, plaque.y + Mathf.Round(10f * k), bw * 0.44f - hug, bh * 0.28f),
                         "MPH", 16f, SwingUI.Dim, TextAnchor.MiddleRight, true);
            if (gear != null)
                SwingUI.Text(new Rect(plaque.x + bw * 0.56f, plaque.y + bh * 0.36f, bw * 0.44f - hug, bh * 0.30f),
                             gear, 18f, SwingUI.White, TextAnchor.MiddleRight, true);

            var thick = Mathf.Max(2f, Mathf.Round(4f * k));
            float tx = plaque.x + hug, barW = bw - 2f * hug, by = plaque.yMax - hug - thick;
            SwingInk.Fill(new Rect(tx, by, barW, thick), new Color(1f, 1f, 1f, 0.18f));
            var lx = Mathf.Clamp01(o / t);
            SwingInk.Fill(new Rect(tx, by, Mathf.Round(barW * lx), thick), lx > 0.92f ? SwingUI.HeroC : ink);
        }

        private void OnGUI()
        {
            // Only Repaint draws; the GL batches and GUI textures all belong to that event.
            GUI.depth = 40;
            if (Event.current.type != EventType.Repaint) return;
            if (SwingHomeScreen.HudSuppressed || SwingStoryGuide.HidesHud || SwingPauseMenu.Up) return;
            if (!SwingHud.Furniture) return;
            if (SwingSpace.InSpace || SwingShark.Holding) return;
            if (!on || !Shown || _motor == null || !_gathered) return;

            float k = SwingUI.K;
            Rect home = SwingHud.Radar;
            Rect dial = Dial();
            // The grown dial rises above the HUD rect; the extra height, less 8k, is docked in the
            // bottom-left region under "radar" so neighbours there can move up.
            float extra = dial.height - home.height - Mathf.Round(8f * k);
            if (extra >= 1f)
                SwingHud.Dock(SwingHud.Region.BottomLeft, "radar", new Vector2(dial.width, extra), -100, out _);
            SwingHud.Used(dial);
            PaintSpeed(dial);

            // The disc and ring textures use the fully grown size whenever driving has begun at
            // all; scale maps that size onto the current dial. With home 200 and _drive 0.5 the
            // dial is 232, size 264 and scale about 0.879.
            float size = _drive > 0.001f ? Mathf.Round(home.width * Grow) : home.width;
            float scale = dial.width / size;
            float half = dial.width * 0.5f;
            Vector2 mid = dial.center;
            float edge = SwingBox.Edge(false);
            float rule = SwingBox.RuleW(false);
            float yaw = ViewYaw();
            float yr = yaw * Mathf.Deg2Rad;
            _sf = Mathf.Sin(yr);
            _cf = Mathf.Cos(yr);
            _at = _motor.transform.position;
            _mid = mid;
            float range = Range;
            // Pixels per dial unit: half 100 at range 2200 gives about 0.0455.
            _sc = half / range;
            _gm = GUI.matrix;
            _gmPlain = _gm.isIdentity;
            Shapes();

            SwingInk.Tex(dial, SwingInk.Disc(size), SwingUI.Black);
            // Streets and route stop inside the rim's edge and half its rule width.
            float clipR = half - (edge + 0.5f * rule) * scale;
            if (minimap && _maskReady && _mask != null) DrawStreets(clipR);
            DrawRoute(dial, clipR);

            float inset = edge * scale;
            SwingInk.Tex(new Rect(dial.x + inset, dial.y + inset, dial.width - 2f * inset, dial.height - 2f * inset),
                         SwingInk.Ring(size - 2f * edge, rule), SwingUI.White);
            float ringSize = Mathf.Round(size * 0.5f);
            SwingInk.Tex(new Rect(mid.x - half * 0.5f, mid.y - half * 0.5f, half, half),
                         SwingInk.DashedRing(ringSize, Mathf.Max(1f, Mathf.Round(1.5f * k)), 24), HalfRing);

            float reach = range * 0.9f;
            float nSide = Mathf.Round(36f * k);
            // Screen direction of world +z after rotation; at yaw 0 it points straight up. The N
            // badge sits on the rim along it.
            Vector2 north = new Vector2(-_sf, -_cf);
            Rect nb = SwingBox.Snap(new Rect(mid.x + north.x * (half - nSide * 0.5f) - nSide * 0.5f,
                                             mid.y + north.y * (half - nSide * 0.5f) - nSide * 0.5f, nSide, nSide));
            bool mission = SwingMarker.InMission;
            _jobMarkN = 0;
            // Job marks are placed before animal marks because LooseClear avoids them.
            if (mission) PlaceJobMarks(half - (edge + rule) * scale, nb, reach, k);
            Rect truck = default;
            // Out of missions the truck's rect is found first so animal marks keep clear of it.
            if (!mission && TruckRect(dial, range, out var tr, out _)) truck = tr;
            PlaceLoose(half - (edge + rule) * scale, nb, reach, k, truck);

            for (int i = 0; i < _contacts.Count; i++)
            {
                var c = _contacts[i];
                if (!ContactAt(in c, reach, k, out var at, out float side)) continue;
                // Plain squares under an animal mark, and in missions under a job mark, are
                // skipped rather than drawn beneath.
                if (c.shape == Square && UnderLoose(SquareBounds(at, side, false, k))) continue;
                if (mission && c.shape == Square && UnderJobMark(SquareBounds(at, side, false, k))) continue;
                if (c.shape == Diamond)
                    SwingBox.Diamond(at, side * 0.8f, c.color, 1f, true);
                else
                    SwingBox.Square(at, side, c.color, 1f, c.shape == Pin);
            }
            // Marks, animals and truck are drawn after contacts, so they sit on top.
            DrawJobMarks();
            DrawLoose();
            if (!mission) DrawTruck(dial, range);

            // His heading relative to the view; the arrow sits just off centre, pointing that way.
            float heading = (HisYaw() - yaw) * Mathf.Deg2Rad;
            Vector2 hd = new Vector2(Mathf.Sin(heading), -Mathf.Cos(heading));
            float arrow = Mathf.Round(20f * k);
            SwingBox.Arrow(mid + hd * (arrow * 0.55f), hd, arrow, SwingUI.SwingC, 1f);
            SwingBox.Draw(nb, 1f, true);
            SwingType.Caps(nb, "N", 27f, SwingUI.White, TextAnchor.MiddleCenter);
        }

        private void DrawTruck(Rect dial, float range)
        {
            if (!TruckRect(dial, range, out var r, out var at)) return;
            GUI.DrawTexture(r, SwingMap.Truck, ScaleMode.StretchToFill, true);
            if (!_truckLogged)
            {
                _truckLogged = true;
                Debug.Log($"[SWING] radar · his truck marked at ({at.x:0}, {at.z:0})");
            }
        }

        // Where his truck is, ranged into the dial so it never leaves it.
        private bool TruckRect(Rect dial, float range, out Rect r, out Vector3 at)
        {
            r = default;
            at = default;
            var t = SwingDepot.HisTruck;
            if (t == null || t.root == null || t.driven) return false;
            at = t.root.position;
            Vector3 a = _at;
            float sf = _sf, cf = _cf;
            float dx = (at.x - a.x) * U, dz = (at.z - a.z) * U;
            float rx = dx * cf - dz * sf, rd = dx * sf + dz * cf;
            float len = Mathf.Sqrt(rx * rx + rd * rd), lim = range * 0.74f;
            if (len > lim) { rx *= lim / len; rd *= lim / len; }
            float s = dial.width * 0.5f / range;
            float side = Mathf.Round(dial.width * 0.20f);
            float h = Mathf.Round(side * 0.75f);
            r = new Rect(Mathf.Round(dial.center.x + rx * s - side * 0.5f),
                         Mathf.Round(dial.center.y - rd * s - h * 0.5f), side, h);
            return true;
        }

        /// <summary>
        /// Off the dial past reach returns false. The side is at least 8k pixels, so radius 3.1 at
        /// k 1 gives round(9.92) = 10.
        /// </summary>
        private bool ContactAt(in Contact c, float reach, float k, out Vector2 at, out float side)
        {
            at = default;
            side = 0f;
            float dx = (c.world.x - _at.x) * U, dz = (c.world.z - _at.z) * U;
            float rx = dx * _cf - dz * _sf, rd = dx * _sf + dz * _cf;
            if (rx * rx + rd * rd > reach * reach) return false;
            at = new Vector2(_mid.x + rx * _sc, _mid.y - rd * _sc);
            side = Mathf.Max(Mathf.Round(8f * k), Mathf.Round(c.radius * 3.2f * k));
            return true;
        }

        /// The job mark's size, shared by the placer's clearance maths and the drawer.
        private static float JobSize(SwingMarker.Kind kind, float k)
        {
            float pt = kind == SwingMarker.Kind.Story ? 5.0f
                     : kind == SwingMarker.Kind.Target ? 4.6f
                     : kind == SwingMarker.Kind.Place ? 4.2f : 3.4f;
            float px = Mathf.Max(Mathf.Round(8f * k), Mathf.Round(pt * 3.2f * k));
            return kind == SwingMarker.Kind.Story ? px * 0.8f : px;
        }

        private static Color JobInk(SwingMarker.Kind kind)
        {
            if (kind == SwingMarker.Kind.Story) return Story;
            if (kind == SwingMarker.Kind.Danger) return Enemy;
            return Fact;
        }

        /// <summary>
        /// Snapped square; an unruled square gains a margin of at least one pixel on every side.
        /// </summary>
        private static Rect SquareBounds(Vector2 at, float side, bool ruled, float k)
        {
            Rect r = SwingBox.Snap(new Rect(at.x - side * 0.5f, at.y - side * 0.5f, side, side));
            if (ruled) return r;
            float o = Mathf.Max(1f, Mathf.Round(2f * k));
            return new Rect(r.x - o, r.y - o, r.width + 2f * o, r.height + 2f * o);
        }

        /// <summary>
        /// A square's diagonal (size·√2) plus allowance for its outline, centred on the rounded
        /// point.
        /// </summary>
        private static Rect DiamondBounds(Vector2 at, float size, float k)
        {
            float w = size * 1.41421f + 2.82842f * Mathf.Max(1f, 3.75f * k);
            at = new Vector2(Mathf.Round(at.x), Mathf.Round(at.y));
            return new Rect(at.x - w * 0.5f, at.y - w * 0.5f, w, w);
        }

        /// <summary>
        /// Box round an arrow from tip+grow forward to len+kl back, with a half width of 0.6 of
        /// that length.
        /// </summary>
        private static Rect PointerBounds(Vector2 tip, Vector2 dir, float len, float kl, float grow)
        {
            Vector2 side = new Vector2(-dir.y, dir.x) * (0.6f * (len + grow + kl));
            Vector2 front = tip + dir * grow;
            Vector2 back = tip - dir * (len + kl);
            Vector2 l = back + side, r = back - side;
            return Rect.MinMaxRect(Mathf.Min(front.x, Mathf.Min(l.x, r.x)), Mathf.Min(front.y, Mathf.Min(l.y, r.y)),
                                   Mathf.Max(front.x, Mathf.Max(l.x, r.x)), Mathf.Max(front.y, Mathf.Max(l.y, r.y)));
        }

        private static Rect Union(Rect a, Rect b) =>
            Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin),
                            Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));

        /// Whether a job mark may go here: clear of what is kept and of the marks already placed.
        private bool Clear(Rect r, float gap)
        {
            var c = new Rect(r.x - gap, r.y - gap, r.width + 2f * gap, r.height + 2f * gap);
            for (int i = 0; i < _keepN; i++)
                if (_keep[i].Overlaps(c)) return false;
            for (int i = 0; i < _jobMarkN; i++)
                if (_jobMarks[i].bounds.Overlaps(c)) return false;
            return true;
        }

        private bool UnderJobMark(Rect r)
        {
            // A one-pixel probe margin also hides squares that only touch a mark.
            var probe = new Rect(r.x - 1f, r.y - 1f, r.width + 2f, r.height + 2f);
            for (int i = 0; i < _jobMarkN; i++)
                if (_jobMarks[i].bounds.Overlaps(probe)) return true;
            return false;
        }

        /// <summary>
        /// Candidates are sorted by key: 9 for the current job, else rank, times 100000, minus
        /// distance capped at 99999. A Target 500 away keys 299500, a Place 10 away 199990.
        /// </summary>
        private void PlaceJobMarks(float inner, Rect nb, float reach, float k)
        {
            _jobMarkN = 0;
            _keepN = 0;
            float clear = Mathf.Max(2f, Mathf.Round(3f * k));

            _keep[_keepN++] = nb;
            for (int i = 0; i < _contacts.Count && _keepN < _keep.Length; i++)
            {
                var c = _contacts[i];
                if (c.shape == Square) continue;
                if (!ContactAt(in c, reach, k, out var at, out float side)) continue;
                _keep[_keepN++] = c.shape == Diamond
                    ? DiamondBounds(at, side * 0.8f, k)
                    : SquareBounds(at, side, ruled: true, k);
            }

            SwingMarker.Read(_seen);

            bool dupStory = !SwingWaypoint.Active && _storyHas;

            // Class order first, then metres
            int n = 0;
            for (int i = 0; i < _seen.Count && n < _order.Length; i++)
            {
                var m = _seen[i];
                int rank = Rank(m.kind);
                if (rank == 0) continue;
                if (SwingLooseAnimals.Posted(m.world)) continue;   // already the beast there
                float mt = Flat(m.world, _at);
                if (mt < 4f) continue;   // it is already the player's square
                if (m.kind == SwingMarker.Kind.Story && dupStory && Flat(m.world, _storyAt) < 40f)
                    continue;

                float wt = (_jobHas && m.kind == _jobKind && string.Equals(m.name, _jobName)
                                && Flat(m.world, _jobAt) < 40f ? 9f : rank) * 100000f
                           - Mathf.Min(mt, 99999f);
                int at = n++;
                while (at > 0 && _orderKey[at - 1] < wt) { _order[at] = _order[at - 1]; _orderKey[at] = _orderKey[at - 1]; at--; }
                _order[at] = i;
                _orderKey[at] = wt;
            }
            if (n == 0) return;

            // Arrow width, length and throw, plus the sweep clearance round the centre arrow;
            // marks stay at least this far from the middle.
            float pw = Mathf.Max(1f, 3f * k);
            float len = pw * 1.9437f;
            float thr = Mathf.Round(8f * k);
            _pointerLen = thr;
            float sqSize = Mathf.Round(20f * k);
            float sweep = Mathf.Max(0.55f * sqSize + len,
                Mathf.Sqrt((0.45f * sqSize + pw) * (0.45f * sqSize + pw)
                           + 0.36f * (sqSize + len + pw) * (sqSize + len + pw)));
            float outer = Mathf.Max(1f, Mathf.Round(2f * k));

            for (int t = 0; t < n && _jobMarkN < _jobMarks.Length; t++)
            {
                var m = _seen[_order[t]];
                float dx = (m.world.x - _at.x) * U, dz = (m.world.z - _at.z) * U;
                float rx = dx * _cf - dz * _sf, rd = dx * _sf + dz * _cf;
                var off = new Vector2(rx * _sc, -rd * _sc);
                float rm = off.magnitude;
                if (rm < 0.001f) continue;
                var dir = off / rm;
                bool diamond = m.kind == SwingMarker.Kind.Story;
                float w = JobSize(m.kind, k);
                // Half extent of the mark along its bearing: a square's support is half side times
                // |x|+|y|, a diamond's is half its box times the larger component.
                float helm = diamond ? DiamondBounds(Vector2.zero, w, k).width * 0.5f * Mathf.Max(Mathf.Abs(dir.x), Mathf.Abs(dir.y))
                                     : (w * 0.5f + outer) * (Mathf.Abs(dir.x) + Mathf.Abs(dir.y));
                // The band for marks: beyond far, a mark becomes a rim pointer with room for its
                // arrow; inside near it would crowd the centre.
                float far = inner - 1f - len - thr - pw - clear - helm;
                float near = sweep + clear + helm;
                // A dial too small for the band places nothing for this mark.
                if (far < near)
                    continue;

                bool arrow = rm > far;
                // Only edge markers may point in from the rim; a Danger mark that falls inside
                // near is dropped.
                if (arrow && !m.edge) continue;
                if (!arrow && rm < near && m.kind == SwingMarker.Kind.Danger)
                    continue;

                // Outside the ring the mark arrows in from the rim, stepping inward while taken.
                int tries = arrow ? 24 : 1;
                float step = (far - near) / 23f;
                for (int u = 0; u < tries; u++)
                {
                    // An inside mark sits at its true radius, pushed out to near if closer.
                    float rr = arrow ? far - u * step : Mathf.Max(rm, near);
                    if (rr < near - 0.01f) break;

                    var at = _mid + dir * rr;
                    Vector2 tip = default;
                    var bounds = diamond ? DiamondBounds(at, w, k) : SquareBounds(at, w, false, k);
                    if (arrow) { tip = _mid + dir * (rr + helm + clear + pw + thr); bounds = Union(bounds, PointerBounds(tip, dir, thr, pw, len)); }
                    // The first clear position wins; when none is clear the mark is not drawn.
                    if (!Clear(bounds, clear)) continue;

                    _jobMarks[_jobMarkN++] = new JobMark { at = at, dir = dir, tip = tip,
                        kind = m.kind, size = w, pointer = arrow, bounds = bounds };
                    break;
                }
            }
        }

        private bool UnderLoose(Rect r)
        {
            var probe = new Rect(r.x - 1f, r.y - 1f, r.width + 2f, r.height + 2f);
            for (int i = 0; i < _looseN; i++)
                if (_looseMarks[i].bounds.Overlaps(probe)) return true;
            return false;
        }

        /// against what is kept, the job marks, and the other animals' marks: two marks must not
        /// stack on the same bearing
        private bool LooseClear(Rect r, float gap)
        {
            var c = new Rect(r.x - gap, r.y - gap, r.width + 2f * gap, r.height + 2f * gap);
            for (int i = 0; i < _looseKeepN; i++)
                if (_looseKeep[i].Overlaps(c)) return false;
            for (int i = 0; i < _jobMarkN; i++)
                if (_jobMarks[i].bounds.Overlaps(c)) return false;
            for (int i = 0; i < _looseN; i++)
                if (_looseMarks[i].bounds.Overlaps(c)) return false;
            return true;
        }

        /// <summary>
        /// Where each visible animal is, on the dial.
        /// </summary>
        private void PlaceLoose(float inner, Rect nb, float reach, float k, Rect truck)
        {
            _looseN = 0;
            _looseKeepN = 0;
            int n = SwingLooseAnimals.Read(_looseSeen, _at);
            if (n == 0) return;
            bool hunting = SwingLooseAnimals.Hunting;

            float clear = Mathf.Max(2f, Mathf.Round(3f * k));
            _looseKeep[_looseKeepN++] = nb;
            if (truck.width > 0f) _looseKeep[_looseKeepN++] = truck;
            for (int i = 0; i < _contacts.Count && _looseKeepN < _looseKeep.Length; i++)
            {
                var c = _contacts[i];
                if (c.shape == Square) continue;
                if (!ContactAt(in c, reach, k, out var at, out float side)) continue;
                _looseKeep[_looseKeepN++] = c.shape == Diamond
                    ? DiamondBounds(at, side * 0.8f, k)
                    : SquareBounds(at, side, ruled: true, k);
            }

            float w = Mathf.Round(26f * k * SwingLooseAnimals.Grow);
            float h = Mathf.Round(19.5f * k * SwingLooseAnimals.Grow);
            float pw = Mathf.Max(1f, 3f * k);
            float len = pw * 1.9437f;
            float thr = Mathf.Round(8f * k);
            _pointerLen = thr;
            float sqSize = Mathf.Round(20f * k);
            float sweep = Mathf.Max(0.55f * sqSize + len, Mathf.Sqrt((0.45f * sqSize + pw) * (0.45f * sqSize + pw)
                                                                 + 0.36f * (sqSize + len + pw) * (sqSize + len + pw)));
            bool pinned = false;   // one rim pointer at a time unless hunting
            for (int i = 0; i < n && _looseN < _looseMarks.Length; i++)
            {
                var s = _looseSeen[i];
                if (s.metres < 4f) continue;   // the beast's own square is on the player

                float dx = (s.at.x - _at.x) * U, dz = (s.at.z - _at.z) * U;
                float rx = dx * _cf - dz * _sf, rd = dx * _sf + dz * _cf;
                var at0 = new Vector2(rx * _sc, -rd * _sc);
                float rm = at0.magnitude;
                if (rm < 0.001f) continue;   // dead ahead: the player's own square is there
                var dir = at0 / rm;
                // Half extent of the w×h icon along its bearing.
                float rz = 0.5f * (Mathf.Abs(dir.x) * w + Mathf.Abs(dir.y) * h);
                float far = inner - 1f - len - thr - pw - clear - rz;
                float near = sweep + clear + rz;
                if (far < near) continue;
                bool out_ = rm > far;
                if (out_ && !hunting && pinned) continue;
                // Outside the ring the mark arrows in from the rim, stepping inward while taken.
                int tries = out_ ? 24 : 1;
                float step = (far - near) / 23f;
                for (int t = 0; t < tries; t++)
                {
                    float rr = out_ ? far - t * step : Mathf.Max(rm, near);
                    if (rr < near - 0.01f) break;
                    var at = _mid + dir * rr;
                    Vector2 tip = default;
                    var r = new Rect(Mathf.Round(at.x - w * 0.5f), Mathf.Round(at.y - h * 0.5f), w, h);
                    var bounds = r;
                    if (out_) { tip = _mid + dir * (rr + rz + clear + pw + thr); bounds = Union(bounds, PointerBounds(tip, dir, thr, pw, len)); }
                    if (!LooseClear(bounds, clear)) continue;
                    _looseMarks[_looseN++] = new LooseMark { at = at, dir = dir, tip = tip, r = r, bounds = bounds, pointer = out_, icon = s.icon };
                    break;
                }
                if (out_) pinned = true;
            }
        }

        /// <summary>
        /// Each icon is scaled by the pulse about its centre at a faded alpha; pointers use full
        /// ink, and GUI.color is restored afterwards.
        /// </summary>
        private void DrawLoose()
        {
            if (_looseN == 0) return;
            var ink = SwingLooseAnimals.Ink;
            var saved = GUI.color;
            float p = SwingLooseAnimals.Pulse;
            var faint = new Color(ink.r, ink.g, ink.b, ink.a * SwingLooseAnimals.PulseAlpha);
            for (int i = 0; i < _looseN; i++)
            {
                ref readonly var l = ref _looseMarks[i];
                GUI.color = faint;
                GUI.DrawTexture(new Rect(l.r.center.x - l.r.width * p * 0.5f,
                    l.r.center.y - l.r.height * p * 0.5f,
                    l.r.width * p, l.r.height * p), SwingMap.Beast(l.icon), ScaleMode.StretchToFill, true);
                GUI.color = saved;
                if (l.pointer)
                    SwingBox.Arrow(l.tip, l.dir, _pointerLen, ink, 1f);
            }
            GUI.color = saved;
        }

        /// <summary>
        /// Story marks draw as ruled diamonds, all others as squares, each with its arrow when it
        /// points in from the rim.
        /// </summary>
        private void DrawJobMarks()
        {
            for (int i = 0; i < _jobMarkN; i++)
            {
                ref readonly var m = ref _jobMarks[i];
                var c = JobInk(m.kind);
                if (m.kind == SwingMarker.Kind.Story)
                    SwingBox.Diamond(m.at, m.size, c, 1f, true);
                else
                    SwingBox.Square(m.at, m.size, c, 1f, false);
                if (m.pointer)
                    SwingBox.Arrow(m.tip, m.dir, _pointerLen, c, 1f);
            }
        }

        /// <summary>
        /// A dial entry in world position; shape is Square, Pin or Diamond, and radius sets its
        /// pixel size through ContactAt.
        /// </summary>
        public struct Contact
        {
            public Vector3 world;
            public Color32 color;
            public float radius;
            public byte shape;
        }

        /// <summary>
        /// A placed job mark in screen pixels; bounds include the pointer and are what later
        /// placements test against.
        /// </summary>
        private struct JobMark
        {
            public Vector2 at;
            public Vector2 dir;
            public Vector2 tip;
            public SwingMarker.Kind kind;
            public float size;
            public bool pointer;
            public Rect bounds;
        }

        /// <summary>
        /// A placed animal mark; r is the icon rectangle, bounds adds the pointer.
        /// </summary>
        private struct LooseMark
        {
            public Vector2 at;
            public Vector2 dir;
            public Vector2 tip;
            public Rect r;
            public Rect bounds;
            public bool pointer;
            public SwingLooseAnimals.Icon icon;
        }
    }
}
