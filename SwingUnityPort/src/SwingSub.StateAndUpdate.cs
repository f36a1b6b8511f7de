using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingSub : MonoBehaviour
    {
        // Seats and who drives her.
        enum In { Out, Helm, Passenger, Seat, None = Out }   // None and Out both mean: not aboard
        enum Drive { Hold, Player, Pilot }
        enum RideKind { None, Live, Film }

        /// <summary>A thing shown on the periscope: a sighted transform with a name and length.</summary>
        sealed class SightMark
        {
            public Transform t;
            public string name;
            public float length;
            public Transform middle;
        }

        /// <summary>What the periscope has marked: a sighted thing (kind 1) or a boat (kind 0).</summary>
        sealed class Marked
        {
            public int kind;
            public Transform t;
            public Vector3 pos;
            public string name;
            public float length;
            public bool gone;
            public float lookAt;

            /// <summary>Where a sighted thing is now (its middle when it has one); kept when it is gone.</summary>
            public Vector3 Now()
            {
                if (t != null) pos = t.position;
                return pos;
            }
        }

        /// <summary>The lair's pen: her berth and the way out under the old steamer's keel.</summary>
        internal sealed class PenBerth
        {
            public Vector3[] wayOut;        // berth, shaft foot, then out to open water
            public float faceY;             // the pen's water face
            public Vector3 outAt;           // where he steps off in the pen
            public Vector3 keelMin, keelMax; // the keel's box over the pit
            public Vector3 shaftMin, shaftMax; // the open shaft through the keel, up to the berth
            public Vector3 edgeEye, pitEye, pitLook;
        }

        // Dimensions of the boat (body-local metres; chosen where the build does not fix them).
        const float TailEnd = -5.2f;        // chosen
        const float BodyAft = -3.4f;        // chosen
        const float CollarZ = 3.2f;         // chosen: the dome collar, forward of the cabin
        const float CabinZ0 = 1.6f;         // chosen
        const float SailTop = 1.35f;        // chosen
        const float FloorY = -0.8f;         // chosen: a little under the cabin floor box
        const float SeatX = 0.42f;          // chosen
        const float SeatZ = 2.3f;           // chosen
        const float FloatDraft = 0.9f;      // chosen: draft with empty tanks
        const float FloodDraft = 1.6f;      // chosen: extra draft with full tanks
        static readonly Vector3 HatchLocal = new Vector3(0f, 2.6f, 0.8f);     // chosen: on the sail top
        static readonly Vector3 HelmSeat = new Vector3(-SeatX, -0.3f, SeatZ);  // chosen
        static readonly Vector3 RightSeat = new Vector3(SeatX, -0.3f, SeatZ);  // chosen
        static readonly Vector3 LampL = new Vector3(-0.7f, 0.25f, 4.1f);      // chosen
        static readonly Vector3 LampR = new Vector3(0.7f, 0.25f, 4.1f);       // chosen
        static readonly Vector3 ChinL = new Vector3(-0.5f, -0.7f, 3.8f);      // chosen
        static readonly Vector3 ChinR = new Vector3(0.5f, -0.7f, 3.8f);       // chosen
        static readonly Vector3[] TopPoints =
        {
            new Vector3(0f, 2.6f, 0.8f), new Vector3(0f, 1.2f, 4f), new Vector3(0f, 1.2f, -3.4f),
            new Vector3(-1.2f, 0.6f, 0f), new Vector3(1.2f, 0.6f, 0f),
        };                                  // chosen: sail top, bow, stern and the beam tops

        // Handling (chosen values).
        const float TopSpeedSurface = 6f;
        const float TopSpeedUnder = 8f;
        const float Accel = 1.6f;
        const float AsternK = 0.4f;
        const float BlowAt = 2.5f;
        const float BlowSeconds = 2.2f;
        const float MaxDepth = 60f;
        const float HisDeepest = 18f;
        const float ScopeDepth = 3.2f;
        const float MastSeconds = 1.2f;
        const float LeaveHold = 1.5f;
        const float PenCut = 3.5f;
        const float BoatAim = 3f;
        const float SightRange = 900f;
        const float FireNear = 40f;
        const float FireRange = 600f;
        const float LeftBehind = 400f;      // sonar range, metres
        const float Cell = 6f;
        const float U = 1f / 6.76f;         // source units per metre (the world is 6.76 m a unit)
        static readonly int HelmTag = SwingHud.Id("sub.helm");
        static readonly float[] Telegraph = { -0.5f, 0f, 0.25f, 0.5f, 0.75f, 1f };             // chosen, ascending
        static readonly string[] TelegraphName = { "ASTERN", "STOP", "SLOW", "HALF", "FULL", "FLANK" };
        static readonly float[] ScopeFov = { 40f, 20f, 8f };                                  // chosen

        static float SeaLevel => SwingOpenSea.SeaLevel;

        static SwingSub _it;
        static SwingCharacterSkinData _pilotLookData;
        public static int PilotLook = 3;                // chosen outfit preset
        public static string PilotSkin = "#8D5A3B";     // chosen
        public static string PilotColour = "#1B2430";   // chosen

        public static event Action<bool> Boarded;
        public static event Action Left;
        public static event Action<bool> Surfacing;

        // The boat.
        Transform _root, _prop, _yoke, _mast, _mastHead, _planeL, _planeR, _hatchLid;
        Quaternion _planeLBase, _planeRBase;
        Rigidbody _body;
        SwingSubHatch _hatch;
        Material _glass, _lensOn, _lensOff, _strobeOn, _strobeOff, _screenSonar, _screenNav, _screenDepth;
        Renderer _strobeR;
        Light _strobeLight, _cabinLight;
        readonly List<Light> _floods = new List<Light>();
        readonly List<Light> _navLights = new List<Light>();
        readonly List<Renderer> _lensR = new List<Renderer>();
        readonly List<Collider> _cols = new List<Collider>();
        readonly Transform[] _flaps = new Transform[4];
        readonly Quaternion[] _flapBase = new Quaternion[4];
        readonly RaycastHit[] _hits = new RaycastHit[16];
        readonly List<SwingBoats.MapBoat> _boatsNear = new List<SwingBoats.MapBoat>();
        bool _lights = true, _cutAway;

        // Motion.
        Vector3 _pos, _vel;
        float _yaw, _pitch, _roll, _yawRate, _u, _vy, _vTrim, _planeAngle, _rpm;
        float _depth, _depthOrder, _water, _ballast, _ballastWant;
        float _thr, _thrSet, _rudSet, _vertSet;
        float _scrapeAt, _surfaceAt, _ventBurst;
        bool _wasUnder, _onDeck;

        // Who is aboard.
        In _in = In.Out, _boardTo;
        Drive _drive, _boardDrive, _leaveDrive;
        SwingPlayerMotor _motor;
        Rigidbody _prb;
        SwingCameraRig _camRig;
        SwingInput _input;
        SwingActor _him, _pilot;
        bool _pilotAboard;
        Renderer[] _standInHead, _hide;
        UnityEngine.Rendering.ShadowCastingMode[] _standInHeadMode;
        bool[] _hideWas;
        float _seatedAt;

        // Helm input.
        float _upHeld, _downHeld, _outHeld, _skipHold;
        bool _upPrev, _downPrev, _lightsPrev, _pingPrev, _viewPrev, _v1Prev, _v2Prev, _outPrev;
        bool _scopePrev, _inPrev, _firePrev, _markPrev, _wayOutPrev, _skipArmed, _viewTold;
        float _wheelAt, _pingShow;
        string _say;
        float _sayUntil;

        // Camera.
        int _helmView = -1;
        bool _camHas, _camSaved, _filmCam;
        Vector3 _camPos;
        float _camYaw, _camPitchS, _camRollS, _orbit, _orbitPitch, _orbitIdle, _fov0, _near0;

        // Periscope and marks.
        static readonly List<SightMark> _sights = new List<SightMark>();
        Marked _marked;
        bool _scopeWant, _scopeView;
        float _mastK, _scopeYaw, _scopePitch, _reload;
        int _zoom;
        Texture2D _disc, _ring;

        // Hatch and fades.
        float _hatchOpen, _hatchWant, _black, _blackWant;
        Action _underBlack;
        Vector3 _bubbleBurstAt;

        // Berth, pier and the ride.
        Vector3 _berthAt, _homeBerth, _alongside, _toPier, _pierAlong, _pierFeet;
        float _berthYaw, _alongYaw, _arrivedAt;
        bool _berthKnown, _berthUnder, _arrived, _skipToSurfacing, _surfacingFilm;
        readonly List<Vector3> _route = new List<Vector3>();
        int _wp, _penRoute;
        RideKind _ride;
        Action _rideDone;
        AudioSource _rideVoice;
        SwingCutscene _film, _penFilm;

        // Leaving the pen.
        PenBerth _pen;
        readonly List<Vector3> _leavePath = new List<Vector3>();
        readonly List<float> _leaveLen = new List<float>();
        float _leaveT = -1f, _leaveS, _leaveV;
        bool _leaveUnder;

        SwingStoreFire.Puppet _himSeat, _pilotSeat;

        // Seated poses (chosen): at the helm his hands are on the yoke; riding they rest in his lap.
        static readonly SwingStoreFire.Pose DrivePose = new SwingStoreFire.Pose
        {
            torso = new Vector3(0f, 0.55f, -0.3f), torsoRot = new Vector3(5f, 0f, 0f), spine = 6f,
            footL = new Vector3(-0.16f, 0.09f, 0.35f), footRotL = new Vector3(0f, 0f, 0f), kneePoleL = Vector3.forward,
            footR = new Vector3(0.16f, 0.09f, 0.35f), footRotR = new Vector3(0f, 0f, 0f), kneePoleR = Vector3.forward,
            handL = new Vector3(-0.17f, 0.55f, 0.3f), elbowPoleL = new Vector3(-0.5f, -0.5f, 0f),
            handR = new Vector3(0.17f, 0.55f, 0.3f), elbowPoleR = new Vector3(0.5f, -0.5f, 0f),
            headPitch = 0f,
        };
        static readonly SwingStoreFire.Pose RidePose = new SwingStoreFire.Pose
        {
            torso = new Vector3(0f, 0.56f, -0.33f), torsoRot = new Vector3(12f, 0f, 0f), spine = 10f,
            footL = new Vector3(-0.16f, 0.09f, 0.3f), footRotL = new Vector3(0f, 0f, 0f), kneePoleL = Vector3.forward,
            footR = new Vector3(0.16f, 0.09f, 0.3f), footRotR = new Vector3(0f, 0f, 0f), kneePoleR = Vector3.forward,
            handL = new Vector3(-0.15f, 0.32f, 0.05f), elbowPoleL = new Vector3(-0.5f, 0f, -0.8f),
            handR = new Vector3(0.15f, 0.32f, 0.05f), elbowPoleR = new Vector3(0.5f, 0f, -0.8f),
            headPitch = 8f,
        };

        // ---------- her own run: the one sub, built alongside the old pier, stepped each frame ----------
        void Awake() { _it = this; }

        void OnDestroy() { if (_it == this) _it = null; }

        void Update()
        {
            if (_root == null)
            {
                // She waits for the open sea to say where the old pier lies, then lies alongside it.
                if (!SwingOpenSea.Ready || !FindOldPier()) return;
                Build();
                Berth(_alongside, Quaternion.Euler(0f, _alongYaw, 0f));
                Debug.Log("[SWING] sub · alongside the old pier at " + _pos);
                return;
            }
            float dt = Time.deltaTime;
            // Seating and stepping out happen under the fade (Dip): the work runs once it is black.
            _black = Mathf.MoveTowards(_black, _blackWant, dt / 0.35f);
            if (_black >= 1f && _underBlack != null)
            {
                var work = _underBlack;
                _underBlack = null;
                _blackWant = 0f;
                work();
            }
            _hatchOpen = Mathf.MoveTowards(_hatchOpen, _hatchWant, dt);
            if (_in == In.Helm && _drive == Drive.Player) HelmInput(dt);
            RideUpdate(dt);
            Step(dt);
        }

        void LateUpdate()
        {
            if (_root == null) return;
            float dt = Time.deltaTime;
            Pin(dt);
            PlaceStandIns();
            PoseStandIns(dt);
            if (_in != In.Out) HelmCamera();
        }

        // ---------- what other files read ---------------------------------
        public static Transform Root => _it != null ? _it._root : null;
        public static bool Built => _it != null && _it._root != null;
        public static Vector3 Position => _it != null ? _it._pos : Vector3.zero;
        public static float Heading => _it != null ? Mathf.Repeat(_it._yaw, 360f) : 0f;
        public static float Depth => _it != null ? Mathf.Max(0f, _it._depth) : 0f;
        public static bool Surfaced => _it != null && _it._depth <= 1.6f;
        public static bool AtHelm => _it != null && _it._in == In.Helm;
        public static bool Piloting => AtHelm && _it._drive == Drive.Player;
        public static bool FreeForJob => Built && _it._in == In.Out && _it._ride == RideKind.None && _it._leaveT < 0f && _it._film == null;
        internal bool PilotAboardNow => _pilotAboard;
        bool BaseThere => _pen != null && _pen.wayOut != null && _pen.wayOut.Length > 0;

        /// <summary>Sends her back to her home berth, putting him out first if he is aboard.</summary>
        public static void Home()
        {
            var s = _it;
            if (s == null || s._root == null) return;
            if (s._in != In.Out) s.Out(s._root.TransformPoint(new Vector3(0f, 1.26f, -1.2f)), false, false);
            if (s._leaveT >= 0f) s.StopLeaving();
            s._ride = RideKind.None;
            if (s._berthKnown) s.Place(s._homeBerth, s._berthYaw);
            else if (s.FindOldPier()) s.Place(s._alongside, s._alongYaw);
        }

        /// <summary>Berths her at a world point facing the given way; below the sea she waits flooded.</summary>
        public static void Berth(Vector3 at, Quaternion rot)
        {
            var s = _it;
            if (s == null) return;
            float yaw = rot.eulerAngles.y;
            s._berthAt = at; s._berthYaw = yaw; s._berthKnown = true;
            s._homeBerth = at;
            s._berthUnder = at.y < SeaLevel - 1.6f;
            s._ballast = s._ballastWant = s._berthUnder ? 1f : 0f;
            s.Place(at, yaw);
        }

        /// <summary>
        /// The lair's pen: she is berthed at its first way point and leaves by its way out when
        /// boarded there; null lets the pen go and sends her back alongside the old pier.
        /// </summary>
        internal static void Pen(PenBerth pen, float yaw)
        {
            var s = _it;
            if (s == null || s._root == null) return;
            s._pen = pen;
            if (pen != null) Berth(pen.wayOut[0], Quaternion.Euler(0f, yaw, 0f));
            else if (s.FindOldPier() && !s.InUse) Berth(s._alongside, Quaternion.Euler(0f, s._alongYaw, 0f));
        }

        void Place(Vector3 at, float yaw)
        {
            _pos = at; _yaw = yaw; _pitch = 0f; _roll = 0f;
            _u = 0f; _vy = 0f; _vTrim = 0f; _yawRate = 0f; _vel = Vector3.zero;
            _thr = _thrSet = _rudSet = _vertSet = 0f;
            _depth = SeaLevel - at.y;
            _depthOrder = Mathf.Max(0f, _depth);
            if (_root != null) _root.SetPositionAndRotation(_pos, Rot());
            if (_body != null) { _body.position = _pos; _body.rotation = Rot(); }
        }

        /// <summary>Lays her alongside a job's point and seats him at the helm; false when that can't be done now.</summary>
        public static bool JobSeat(Vector3 at, float yaw)
        {
            var s = _it;
            if (s == null || s._root == null || !s.Resolve() || s._film != null || s._leaveT >= 0f) return false;
            s.Place(at, yaw);
            s.SeatHim(In.Helm, Drive.Player);
            return s._in == In.Helm;
        }

        /// <summary>Lays her at a job's point and asks for him to board at the helm (with a fade); false when she can't take him.</summary>
        public static bool JobBoard(Vector3 at, float yaw)
        {
            var s = _it;
            if (s == null || s._root == null || !s.Resolve() || s._film != null || s._leaveT >= 0f || s._in != In.Out) return false;
            s.Place(at, yaw);
            s.BoardNow(In.Helm, Drive.Player);
            return true;
        }

        /// <summary>Brings her alongside the old pier, where a job leaves her; false without a pier.</summary>
        public static bool JobHome()
        {
            var s = _it;
            if (s == null || s._root == null || !s.FindOldPier()) return false;
            s._depthOrder = 0f;
            s._ballastWant = 0f;
            s.Place(s._alongside, s._alongYaw);
            return true;
        }

        /// <summary>Keeps her for the job this frame: no pilot ride starts, and any ride under way stops.</summary>
        public static void JobHold()
        {
            var s = _it;
            if (s == null) return;
            if (s._ride == RideKind.Live) { s._ride = RideKind.None; s._rideDone = null; }
            if (s._drive == Drive.Pilot && s._in == In.Passenger) s._drive = Drive.Hold;
        }

        /// <summary>True when the periscope has this thing marked.</summary>
        public static bool MarkedOn(Transform t)
        {
            return t != null && _it != null && _it._marked != null && !_it._marked.gone && _it._marked.t == t;
        }

        /// <summary>The ring on the water where she lies alongside the old pier.</summary>
        public static bool OldPierRing(out Vector3 at)
        {
            at = default;
            if (_it == null || !_it.FindOldPier()) return false;
            at = new Vector3(_it._alongside.x, SeaLevel, _it._alongside.z);
            return true;
        }

        // ---------- helpers ------------------------------------------------
        Quaternion Rot() { return Quaternion.Euler(-_pitch, _yaw, _roll); }

        static float WaveAt(float x, float z) { return SwingOcean.HeightAt(x, z); }

        /// <summary>Finds the player's motor, body, camera rig and input; false until the player exists.</summary>
        bool Resolve()
        {
            if (_motor == null) _motor = FindFirstObjectByType<SwingPlayerMotor>();
            if (_motor == null) return false;
            if (_prb == null) _prb = _motor.GetComponent<Rigidbody>();
            if (_camRig == null) _camRig = FindFirstObjectByType<SwingCameraRig>();
            if (_input == null) _input = FindFirstObjectByType<SwingInput>();
            return _prb != null;
        }

        /// <summary>Finds the old pier among the waterfront's piers and works out where she lies alongside it.</summary>
        bool FindOldPier()
        {
            // The open sea lays its "pier N" landmarks only once it is drawn; the piers themselves are
            // the waterfront's from the start, and a landmark's feet are the pier's centre on the bed.
            var piers = SwingWaterfront.Piers;
            for (int i = 0; i < piers.Count; i++)
            {
                Vector3 feet = piers[i].centre;
                feet.y = SwingOpenSea.BedY(feet.x, feet.z);
                // The pier runs out from the shore; the city's middle is taken as landward.
                Vector3 toPier = new Vector3(-feet.x, 0f, -feet.z);
                toPier = toPier.sqrMagnitude > 1e-4f ? toPier.normalized : Vector3.forward;
                _pierFeet = feet;
                _toPier = toPier;
                _pierAlong = Vector3.Cross(Vector3.up, toPier).normalized;
                _alongside = new Vector3(feet.x, SeaLevel, feet.z) - toPier * 6f;     // chosen: 6 m off the pier
                _alongYaw = Mathf.Atan2(_pierAlong.x, _pierAlong.z) * Mathf.Rad2Deg;
                return true;
            }
            return false;
        }

        /// <summary>Plans the pilot's ride from where she lies to the old pier, under way at depth.</summary>
        void PlanRoute()
        {
            _route.Clear();
            _wp = 0;
            _arrived = false;
            _route.Add(_pos);
            if (FindOldPier())
            {
                Vector3 mid = Vector3.Lerp(_pos, _alongside, 0.5f);
                mid.y = SeaLevel - 12f;                          // chosen: the run goes at 12 m
                _route.Add(mid);
                _route.Add(_alongside);
            }
            float len = 0f;
            for (int i = 1; i < _route.Count; i++) len += Vector3.Distance(_route[i - 1], _route[i]);
            RouteLength = len;
        }

        /// <summary>Puts her short of the pier by <paramref name="back"/> metres along the last leg, <paramref name="down"/> metres down, ready to surface.</summary>
        void JumpToSurfacing(float back, float down)
        {
            if (_route.Count < 2) PlanRoute();
            if (_route.Count < 2) return;
            Vector3 end = _route[_route.Count - 1];
            Vector3 dir = end - _route[_route.Count - 2]; dir.y = 0f;
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward;
            Vector3 at = new Vector3(end.x, SeaLevel - down, end.z) - dir * back;
            Place(at, Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg);
            _wp = _route.Count - 1;
            _thrSet = _thr = Telegraph[2];
        }

        /// <summary>She has reached the pier: all stop, tanks blown, held alongside.</summary>
        void Arrive()
        {
            _arrived = true;
            _arrivedAt = Time.time;
            _thrSet = 0f; _rudSet = 0f; _vertSet = 0f;
            _ballastWant = 0f;
            _depthOrder = 0f;
            if (FindOldPier()) { _berthAt = _alongside; _berthYaw = _alongYaw; }
        }

        /// <summary>A sonar ping: the sound goes out and the sonar screen shows a fresh sweep.</summary>
        void Ping()
        {
            _pingShow = Time.unscaledTime;
            SwingSfx.Sea("sub_ping", _pos, 1f, 30f);
        }

        /// <summary>Lamps, nav lights and lens glow on or off; <paramref name="quiet"/> skips the switch's click.</summary>
        void SetLights(bool on, bool quiet)
        {
            _lights = on;
            foreach (var l in _floods) if (l != null) l.enabled = on;
            foreach (var l in _navLights) if (l != null) l.enabled = on;
            foreach (var r in _lensR) if (r != null) r.sharedMaterial = on ? _lensOn : _lensOff;
            if (!quiet) SwingSfx.Ui("ui_click");
        }

        /// <summary>Makes whole the hull a cutaway left open: every piece of her is shown again.</summary>
        void LaserMend()
        {
            _cutAway = false;
            if (_root == null) return;
            foreach (var r in _root.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
        }

        /// <summary>Strips a visual copy to bare hull: no scripts run on it.</summary>
        static void Hull(Transform copy)
        {
            foreach (var b in copy.GetComponentsInChildren<MonoBehaviour>(true)) DestroyImmediate(b);
        }

        // ---------- materials and meshes for the build ---------------------
        static Material Std(string name, Color c, float smooth, float metal)
        {
            var m = new Material(Shader.Find("Standard")) { name = name, color = c };
            m.SetFloat("_Glossiness", smooth);
            m.SetFloat("_Metallic", metal);
            return m;
        }

        static Material Lit(string name, Color c, Color emission, float smooth)
        {
            var m = Std(name, c, smooth, 0f);
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", emission);
            return m;
        }

        static Material Glow(string name, Color hdr, Texture2D tex = null)
        {
            var m = Lit(name, Color.black, hdr, 0.8f);
            if (tex != null) { m.mainTexture = tex; m.SetTexture("_EmissionMap", tex); }
            return m;
        }

        static Material GlassMat()
        {
            var m = Std("Viewport glass", new Color(0.55f, 0.7f, 0.75f, 0.22f), 0.95f, 0f);
            m.SetFloat("_Mode", 3f);               // transparent
            m.renderQueue = 3000;
            return m;
        }

        /// <summary>Turns a profile of (z, radius) points about the body's z axis; <paramref name="inward"/> faces it inside; <paramref name="flat"/> squashes it top to bottom (0 = round).</summary>
        static Mesh Lathe(string name, List<Vector2> profile, int sides, bool inward, float flat)
        {
            return Revolve(name, profile, sides, inward, flat, false);
        }

        /// <summary>A closed ring turned from a closed (z, radius) outline.</summary>
        static Mesh RingMesh(string name, List<Vector2> outline, int sides)
        {
            return Revolve(name, outline, sides, false, 0f, true);
        }

        static Mesh Revolve(string name, List<Vector2> prof, int sides, bool inward, float flat, bool closed)
        {
            int n = prof.Count, rows = closed ? n + 1 : n;
            var v = new List<Vector3>(rows * (sides + 1));
            var uv = new List<Vector2>(v.Capacity);
            for (int i = 0; i < rows; i++)
            {
                Vector2 p = prof[i % n];
                for (int j = 0; j <= sides; j++)
                {
                    float a = j * Mathf.PI * 2f / sides;
                    v.Add(new Vector3(Mathf.Cos(a) * p.y, Mathf.Sin(a) * p.y * (1f - flat), p.x));
                    uv.Add(new Vector2(j / (float)sides, i / (float)Mathf.Max(1, rows - 1)));
                }
            }
            var tri = new List<int>();
            for (int i = 0; i < rows - 1; i++)
                for (int j = 0; j < sides; j++)
                {
                    int a = i * (sides + 1) + j, b = a + 1, c = a + sides + 1, d = c + 1;
                    if (inward) { tri.Add(a); tri.Add(c); tri.Add(b); tri.Add(b); tri.Add(c); tri.Add(d); }
                    else { tri.Add(a); tri.Add(b); tri.Add(c); tri.Add(b); tri.Add(d); tri.Add(c); }
                }
            var m = new Mesh { name = name };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(tri, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }

        /// <summary>A tapered foil along +y: <paramref name="span"/> long, chord from <paramref name="rootChord"/> to <paramref name="tipChord"/> along z, the tip swept aft by <paramref name="sweep"/>, thickness a share of the chord.</summary>
        static Mesh Foil(string name, float span, float rootChord, float tipChord, float sweep, float thick, int steps)
        {
            const int Around = 12;
            steps = Mathf.Max(1, steps);
            var v = new List<Vector3>();
            for (int i = 0; i <= steps; i++)
            {
                float k = i / (float)steps;
                float chord = Mathf.Lerp(rootChord, tipChord, k), y = span * k, zc = -sweep * k;
                for (int j = 0; j < Around; j++)
                {
                    float a = j * Mathf.PI * 2f / Around;
                    v.Add(new Vector3(Mathf.Sin(a) * chord * thick * 0.5f, y, zc + Mathf.Cos(a) * chord * 0.5f));
                }
            }
            int rootC = v.Count; v.Add(new Vector3(0f, 0f, 0f));
            int tipC = v.Count; v.Add(new Vector3(0f, span, -sweep));
            var tri = new List<int>();
            for (int i = 0; i < steps; i++)
                for (int j = 0; j < Around; j++)
                {
                    int a = i * Around + j, b = i * Around + (j + 1) % Around, c = a + Around, d = b + Around;
                    tri.Add(a); tri.Add(c); tri.Add(b); tri.Add(b); tri.Add(c); tri.Add(d);
                }
            for (int j = 0; j < Around; j++)
            {
                int b = (j + 1) % Around;
                tri.Add(rootC); tri.Add(j); tri.Add(b);
                tri.Add(tipC); tri.Add(steps * Around + b); tri.Add(steps * Around + j);
            }
            var m = new Mesh { name = name };
            m.SetVertices(v); m.SetTriangles(tri, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }

        /// <summary>The sail: a thick foil standing on the hull's back, up to the hatch.</summary>
        static Mesh SailMesh()
        {
            var m = Foil("Sail", HatchLocal.y - 0.9f, 2.4f, 1.8f, 0.25f, 0.42f, 4);   // chosen proportions
            var v = new List<Vector3>();
            m.GetVertices(v);
            for (int i = 0; i < v.Count; i++) v[i] += new Vector3(0f, 0.9f, HatchLocal.z);
            m.SetVertices(v);
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }

        /// <summary>Aboard, under way out of the pen, or in a film: not free to be placed.</summary>
        bool InUse => _in != In.Out || _leaveT >= 0f || _film != null || _penFilm != null || _ride != RideKind.None;

        /// <summary>The periscope sight: dark round the lens, a cross, the bearing, the zoom and what is marked.</summary>
        void DrawScope()
        {
            if (!_scopeView || SwingCutscene.Playing || Event.current.type != EventType.Repaint) return;
            if (_disc == null) { _disc = Disc(32, false); _ring = Disc(128, true); }
            float w = Screen.width, h = Screen.height, K = SwingUI.K;
            float R = Mathf.Min(w, h) * 0.46f;
            Vector2 c = new Vector2(w * 0.5f, h * 0.5f);
            var dark = new Color(0f, 0f, 0f, 0.92f);
            SwingUI.Fill(new Rect(0f, 0f, c.x - R, h), dark);
            SwingUI.Fill(new Rect(c.x + R, 0f, w - c.x - R, h), dark);
            SwingUI.Fill(new Rect(c.x - R, 0f, R * 2f, c.y - R), dark);
            SwingUI.Fill(new Rect(c.x - R, c.y + R, R * 2f, h - c.y - R), dark);
            GUI.DrawTexture(new Rect(c.x - R, c.y - R, R * 2f, R * 2f), _ring);
            var line = new Color(0.05f, 0.05f, 0.05f, 0.8f);
            SwingUI.Fill(new Rect(c.x - R, c.y - 0.5f * K, R * 2f, 1f * K), line);
            SwingUI.Fill(new Rect(c.x - 0.5f * K, c.y - R, 1f * K, R * 2f), line);
            SwingUI.Text(new Rect(c.x - 80f * K, c.y - R + 8f * K, 160f * K, 22f * K),
                "BRG " + Mathf.RoundToInt(Mathf.Repeat(_scopeYaw, 360f)).ToString("000") + "°  ·  ×" + (60f / ScopeFov[_zoom]).ToString("0.#"),
                16f, new Color(0.8f, 0.85f, 0.9f, 0.8f), TextAnchor.MiddleCenter, true);
            Marked k = _marked;
            if (k != null && !k.gone && k.name != null)
                SwingUI.Text(new Rect(c.x - 200f * K, c.y + R - 34f * K, 400f * K, 22f * K), "MARKED · " + k.name, 16f, SwingUI.DangerC, TextAnchor.MiddleCenter, true);
            if (Time.unscaledTime < _sayUntil && !string.IsNullOrEmpty(_say))
                SwingUI.Text(new Rect(c.x - 300f * K, c.y + R * 0.5f, 600f * K, 24f * K), _say, 18f, SwingUI.DangerC, TextAnchor.MiddleCenter, true);
        }
    }
}
