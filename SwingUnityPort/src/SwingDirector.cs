/*
 * Runs a replay directing mode: a single persistent component, created before the first scene
 * loads, keeps a playback clock with optional speed keys and can build a whole camera cut from a
 * saved take. MakeItEpic turns the take's events into ranked moments, then Put and Ride add camera
 * keys around the subject and Ramp adds slow-downs, all into the shared _keys and _ramp lists.
 * Those lists are sorted, saved and played back through PlaySpeed and RampAt. OpenTake only stages
 * a file and does not open it. SaveBody and PutBodyBack snapshot and restore the character's local
 * pose, pairing entries by index.
 */
using UnityEngine;
using System.IO;
using System.Collections.Generic;

namespace Swing.UnityPort
{
    [DefaultExecutionOrder(20000)]
    public sealed partial class SwingDirector : MonoBehaviour
    {
        /// <summary>
        /// Set by both Boot and Awake; the static openers return false while it is missing.
        /// </summary>
        static SwingDirector _it;
        /// <summary>
        /// OpenReplay and OpenTake refuse while this is set, and OnDisable calls Close when it is.
        /// </summary>
        public static bool On { get; private set; }

        /// <summary>
        /// Index into Speeds that MakeItEpic sets _speed back to.
        /// </summary>
        const int Normal = 7;
        /// <summary>
        /// Windows shell file operation; with FO_DELETE plus FOF_ALLOWUNDO the shell moves files to
        /// the Recycle Bin instead of erasing them.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "SHFileOperationW")]
        static extern int SHFileOperationW(ref SHFILEOPSTRUCTW op);
        const uint FO_DELETE = 3;
        const ushort FOF_SILENT = 4, FOF_NOCONFIRMATION = 16, FOF_ALLOWUNDO = 64, FOF_NOERRORUI = 1024;
        /// <summary>
        /// OpenTake stores a null file as an empty string, so the field is never null once a take
        /// has been staged.
        /// </summary>
        string _takePending;
        bool _takeExport;
        bool _fromGame;
        bool _exporting;
        bool _closeAfter;
        Src _src;

        const int OutW = 1920, OutH = 1080;
        const float FovMin = 5f, FovMax = 120f;

        // the clock and where the head is between markers
        float _t, _t0, _t1, _in, _out;
        bool _paused = true;

        /// <summary>
        /// Speed keys apply only while the base speed is above zero; at zero or below (paused or
        /// reversed), Speeds[_speed] is used as it stands.
        /// </summary>
        bool Ramped => _ramp.Count > 0 && Speeds[_speed] > 0f;
        /// <summary>
        /// Holds the first rate before the first key and the last rate after the last key. Between
        /// keys it eases the fraction, then interpolates in log space. This needs _ramp sorted by x
        /// and every rate above zero. Example: halfway between 0.1 and 1 gives exp of the mean log,
        /// about 0.32, not 0.55.
        /// </summary>
        float RampAt(float t)
        {
            if (_ramp.Count == 0) return 1f;
            if (t <= _ramp[0].x) return _ramp[0].y;
            for (int i = 1; i < _ramp.Count; i++)
                if (t <= _ramp[i].x)
                {
                    float u = Mathf.InverseLerp(_ramp[i - 1].x, _ramp[i].x, t);
                    // Smoothstep gives zero slope at both ends; for example u = 0.25 becomes
                    // 0.15625.
                    u = u * u * (3f - 2f * u);                                              // both points still, both
                    return Mathf.Exp(Mathf.Lerp(Mathf.Log(_ramp[i - 1].y), Mathf.Log(_ramp[i].y), u));
                }
            return _ramp[^1].y;
        }
        float PlaySpeed(float t) => Ramped ? RampAt(t) : Speeds[_speed];

        // A speed key at the head, or the one already there stepped to the next rate;
        // past the last rate it goes.
        void RampKey()
        {
            Remember("SPEED KEY");
            int hit = -1;
            // A key within 0.12 s of the head counts as the one at the head, and the first match
            // wins.
            for (int i = 0; i < _ramp.Count; i++) if (Mathf.Abs(_ramp[i].x - _t) < 0.12f) { hit = i; break; }
            if (hit < 0)
            {
                // The list is re-sorted because RampAt walks keys in time order.
                _ramp.Add(new Vector2(_t, RampSpeeds[0]));
                _ramp.Sort((a, b) => a.x.CompareTo(b.x));
                Say("SPEED " + Times(RampSpeeds[0]) + " HERE  ·  {R3|R} AGAIN FOR FASTER", 4f);
            }
            else
            {
                // IndexOf uses exact float equality, so a rate not in RampSpeeds is removed, the
                // same as stepping past the last rate.
                int r = System.Array.IndexOf(RampSpeeds, _ramp[hit].y);
                if (r < 0 || r + 1 >= RampSpeeds.Length)
                { _ramp.RemoveAt(hit); Say("SPEED KEY GONE  ·  " + _ramp.Count + " LEFT", 3f); }
                else
                { _ramp[hit] = new Vector2(_ramp[hit].x, RampSpeeds[r + 1]); Say("SPEED " + Times(RampSpeeds[r + 1]) + " HERE", 3f); }
            }
            SaveKeys();
        }
        /// <summary>
        /// Uses invariant culture so the decimal point is always '.'; 0.125 prints as "0.13×" and 1
        /// as "1×".
        /// </summary>
        static string Times(float v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "×";

        /// `boom` after `kill` after `crash` after `shot`:
        /// when two happen together, keep the one people came to see.
        static int Rank(string k) => k switch { "boom" => 4, "kill" => 3, "crash" => 2, "shot" => 1, _ => 0 };

        // The take's big moments between in and out, each cut in wide, close on it and looking
        // back after, with the clock slowed through it. The old keys are copied aside first.
        void MakeItEpic()
        {
            if (_src != Src.Take || _take == null)
            {
                Say("MAKE IT EPIC NEEDS A SAVED TAKE  ·  RECORD ONE, THEN OPEN IT HERE", 5f);
                return;
            }
            // Clears follow and pick mode, so every key is placed relative to the subject.
            _follow = null;
            _picking = false;
            // In and out may be set in either order; a span under one second falls back to the
            // whole take, _t0 to _t1.
            float lo = Mathf.Min(_in, _out), hi = Mathf.Max(_in, _out);
            if (hi - lo < 1f) { lo = _t0; hi = _t1; }

            // Sorts a copy, leaving the take's own list order untouched.
            var events = new List<(float t, string kind)>(_take.events);
            events.Sort((a, b) => a.t.CompareTo(b.t));
            var moments = new List<(float t, int rank)>();
            float last = -99f;
            foreach (var ev in events)
            {
                int r = Rank(ev.kind);
                // Events within 0.3 s of either edge are dropped so each moment has room for its
                // shot.
                if (r == 0 || ev.t < lo + 0.3f || ev.t > hi - 0.3f) continue;
                // An event merges into the previous moment if it is within 1.2 s of the last
                // counted event or within 2.2 s of the kept moment. A higher rank takes over the
                // moment's time, while ties keep the earlier one. Example: shot at 10.0, kill at
                // 11.0, boom at 12.5 all collapse into one boom at 12.5.
                bool close = moments.Count > 0 && (ev.t - last < 1.2f || ev.t - moments[^1].t < 2.2f);
                if (close) { if (r > moments[^1].rank) moments[^1] = (ev.t, r); }
                else moments.Add((ev.t, r));
                last = ev.t;
            }
            if (moments.Count == 0)
            {
                Say("NOTHING TO MAKE EPIC BETWEEN IN AND OUT  ·  NO KILLS, BLASTS, CRASHES OR SHOTS", 5f);
                return;
            }
            // Replacing existing keys needs a second press within 3 s of unscaled time, so the
            // check works while the game is paused.
            if ((_keys.Count > 0 || _ramp.Count > 0) && !(_epicArmed && Time.unscaledTime - _epicAt < 3f))
            {
                _epicArmed = true;
                _epicAt = Time.unscaledTime;
                Say("MAKE IT EPIC REPLACES YOUR " + _keys.Count + " KEYS AND " + _ramp.Count + " SPEED KEYS  ·  PRESS AGAIN", 3f);
                return;
            }
            _epicArmed = false;
            // Overwrites any earlier backup. A failed copy is only logged and does not stop the
            // rebuild.
            try
            {
                string f = KeysFile;
                if (f != null && File.Exists(f))
                    File.Copy(f, Path.ChangeExtension(f, null) + ".before-epic.json", true);
            }
            catch (System.Exception e) { Debug.LogWarning("[SWING] director · couldn't keep the old camera keys: " + e.Message); }

            Remember("MAKE IT EPIC");
            _keys.Clear();
            _ramp.Clear();
            // Flips the sideways offset for each moment so shots alternate sides.
            int side = 1;
            float done = lo;
            for (int i = 0; i < moments.Count; i++)
            {
                var (at, rank) = moments[i];
                // Each shot runs from 0.9 s before the moment to at most 1.7 s after, ending 0.15
                // s before the next shot starts and never past hi. With moments at 10 and 12: from
                // 9.1, next 11.1, until 10.95.
                float from = Mathf.Max(lo, at - 0.9f);
                float next = i + 1 < moments.Count ? Mathf.Max(lo, moments[i + 1].t - 0.9f) : hi;
                float until = Mathf.Min(at + 1.7f, next - 0.15f, hi);
                // Gaps over 2.5 s are filled with a trailing ride, 0.1 s inside each end.
                if (from - done > 2.5f) Ride(done + 0.1f, from - 0.1f, side);

                Vector3 fwd = Heading(at);
                Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized * side;
                Put(from, -fwd * 6f + right * 2.5f + Vector3.up * 2.2f, FovOf(28f), true);
                // Kills and booms (rank 3 or more) get a low angle; other moments get a slightly
                // raised one.
                Put(at, -fwd * 1.2f + right * 2.6f + Vector3.up * (rank >= 3 ? -0.35f : 0.3f), FovOf(35f), false);
                // The look-back key is added only if the shot lasts more than 0.4 s past the
                // moment.
                if (until > at + 0.4f) Put(until, fwd * 1.5f + right * 4.2f + Vector3.up * 1.1f, FovOf(40f), false);

                // Full speed 0.55 s before, the rank's slow rate from 0.05 s before to 0.3 s
                // after, and full speed again 1.1 s after.
                float slow = rank >= 3 ? 0.1f : rank == 2 ? 0.25f : 0.5f;
                Ramp(at - 0.55f, 1f);
                Ramp(at - 0.05f, slow);
                Ramp(at + 0.3f, slow);
                Ramp(at + 1.1f, 1f);
                // The max guards against until landing before at when the next moment starts soon
                // after.
                done = Mathf.Max(until, at);
                side = -side;
            }
            if (hi - done > 2.5f) Ride(done + 0.1f, hi, side);

            // A moment's early speed keys can fall before the previous moment's late ones, so both
            // lists are sorted; RampAt relies on that order.
            _keys.Sort((a, b) => a.t.CompareTo(b.t));
            _ramp.Sort((a, b) => a.x.CompareTo(b.x));
            _aim = true;
            _ride = true;
            SaveKeys();
            SetCam(Cam.Keys);
            _speed = Normal;
            _t = lo;
            _snap = true;
            _paused = false;
            Say("EPIC  ·  " + moments.Count + (moments.Count == 1 ? " MOMENT, " : " MOMENTS, ") + _keys.Count + " KEYS, " + _ramp.Count + " SPEED KEYS  ·  ALL OF IT CAN BE CHANGED BY HAND", 6f);
        }

        // a trailing camera between two moments, a key every four seconds or so
        void Ride(float a, float b, int side)
        {
            // One key about every four seconds, never fewer than two. Example: 5 to 15 s gives
            // ceil(2.5)+1 = 4 keys, at 5, 8.33, 11.67 and 15. Only the first is a cut.
            int n = Mathf.Max(2, Mathf.CeilToInt((b - a) / 4f) + 1);
            for (int i = 0; i < n; i++)
            {
                float t = Mathf.Lerp(a, b, i / (n - 1f));
                Vector3 fwd = Heading(t);
                Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized * side;
                Put(t, -fwd * 6.5f + right * 1.2f + Vector3.up * 2.4f, FovOf(30f), i == 0);
            }
        }

        // where the subject is going around t, flat; failing that, away from the take's own camera
        Vector3 Heading(float t)
        {
            Vector3 sum = Vector3.zero;
            // Samples velocity at five times 0.5 s apart, clamped to the take. It flattens each
            // sample and adds only the unit directions of those moving faster than 1 unit/s, so
            // speed doesn't weigh in.
            for (int i = -2; i <= 2; i++)
            {
                Him(Mathf.Clamp(t + i * 0.5f, _t0, _t1), out _, out Vector3 vel);
                vel.y = 0f;
                if (vel.sqrMagnitude > 1f) sum += vel.normalized;
            }
            // If the sum is shorter than 0.5, because samples are few or opposed, it uses the
            // direction from the take's recorded camera to the subject.
            if (sum.sqrMagnitude < 0.25f && _take != null && _take.frames.Count > 0)
            {
                Him(t, out Vector3 pos, out _);
                TakeView(t, out Vector3 camPos, out _, out _);
                sum = pos - camPos;
                sum.y = 0f;
            }
            return sum.sqrMagnitude > 0.0001f ? sum.normalized : Vector3.forward;
        }

        // a key at an offset from the subject, pulled in short of anything solid in the way
        void Put(float t, Vector3 off, float fov, bool cut)
        {
            Him(t, out Vector3 him, out _);
            float len = off.magnitude;
            if (len > 0.01f)
            {
                Vector3 dir = off / len;
                float reach = len;
                // Sphere-casts with radius 0.3 from the subject along the offset. It ignores hits
                // that start overlapped, moving non-kinematic bodies and the subject's own
                // colliders, then stops 0.2 short of the nearest hit, but never nearer than 1.2.
                // Example: length 6.5 with a wall at 3 gives 2.8.
                var hits = SwingRayHits.Sphere(him, 0.3f, dir, len, -1, QueryTriggerInteraction.Ignore);
                foreach (var h in hits)
                {
                    if (h.distance <= 0f) continue;
                    var body = h.collider.attachedRigidbody;
                    if (body && !body.isKinematic) continue;
                    if (_motor && h.collider.transform.IsChildOf(_motor.transform)) continue;
                    reach = Mathf.Min(reach, h.distance - 0.2f);
                }
                off = dir * Mathf.Max(1.2f, reach);
            }
            Vector3 pos = him + off;
            // Stores the shortened offset alongside the world position and a rotation that looks
            // at the subject.
            _keys.Add(new CamKey { t = t, off = off, pos = pos, rot = Look(pos, him), fov = fov, cut = cut });
        }

        // a speed key inside the take; one already close by keeps the slower rate
        void Ramp(float t, float sp)
        {
            // Keys outside the take are dropped. A key within 0.05 s of an existing one moves that
            // key to t and keeps the slower rate.
            if (t < _t0 || t > _t1) return;
            for (int i = 0; i < _ramp.Count; i++)
                if (Mathf.Abs(_ramp[i].x - t) < 0.05f) { _ramp[i] = new Vector2(t, Mathf.Min(_ramp[i].y, sp)); return; }
            _ramp.Add(new Vector2(t, sp));
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            if (Application.platform == RuntimePlatform.WebGLPlayer) return; // no directing suite on web
            // Creates nothing if an instance already exists; DontDestroyOnLoad keeps it across
            // scene loads.
            if (FindFirstObjectByType<SwingDirector>()) return;
            var g = new GameObject("~SwingDirector");
            DontDestroyOnLoad(g);
            _it = g.AddComponent<SwingDirector>();
        }

        /// <summary>
        /// Turning off useGUILayout makes Unity skip the OnGUI layout pass.
        /// </summary>
        void Awake() { _it = this; useGUILayout = false; }
        void OnEnable()
        {
            // Subscribed here and removed in OnDisable, so repeated enables never stack handlers.
            Camera.onPreCull += PreCull;
            StartCoroutine(EndOfFrames());
        }
        /// <summary>
        /// Disabling also ends an open session.
        /// </summary>
        void OnDisable() { Camera.onPreCull -= PreCull; if (On) Close(); }

        public static bool OpenReplay()
        {
            if (!_it || On) return false;
            if (!SwingReplay.Ready)
            {
                SwingCompass.Say("NOTHING RECORDED  ·  PAUSE · RECORDING", SwingUI.Ink, 3f);
                return false;
            }
            return _it.Open(Src.Tape);
        }

        /// Gets one saved take ready to open; no file counts as blank.
        public static bool OpenTake(string file, bool export)
        {
            // Only stores the file and export flag and returns true; the file is not checked here.
            if (!_it || On) return false;
            _it._takePending = file ?? "";
            _it._takeExport = export;
            return true;
        }

        /// <summary>
        /// Lift spans 3.6 units, starting lower for a tape with no follow target.
        /// </summary>
        float LiftLo => _src == Src.Tape && _follow == null ? -1.3f : -0.9f;
        float LiftHi => LiftLo + 3.6f;
        /// <summary>
        /// Converts between vertical FOV and focal length on a 24 mm-tall frame, with 12 as its
        /// half-height. Example: FovOf(35) ≈ 37.8° and FovOf(28) ≈ 46.4°.
        /// </summary>
        static float Mm(float vfov) => 12f / Mathf.Tan(Mathf.Clamp(vfov, 1f, 179f) * 0.5f * Mathf.Deg2Rad);
        static float FovOf(float mm) => 2f * Mathf.Atan(12f / Mathf.Max(1f, mm)) * Mathf.Rad2Deg;

        /// <summary>
        /// Whether the take recorded a camera is judged from its first frame only.
        /// </summary>
        bool TakeCam => _src == Src.Take && _take != null && _take.frames.Count > 0 && _take.frames[0].hasCam;
        static string Folder => SwingPathRecorder.Folder;
        static bool Room => SwingNet.InRoom;
        /// <summary>
        /// 1 while in a network room, otherwise 0.
        /// </summary>
        static float Held => Room ? 1f : 0f;

        SwingPlayerMotor _motor;
        Rigidbody _rb;
        SwingCameraRig _rigCam;
        SwingProceduralRig _rig;
        Camera _camC;
        SwingInput _input;
        SwingPostFX _post;
        SwingDirectorLook _lookFx;
        DepthTextureMode _depth0;

        bool _motorWas, _rbKin, _rigCamWas, _rigWas, _audio0, _postBlur0, _cursor0;
        Vector3 _rbVel, _rbAng, _camP0, _mp0, _rigLp0;
        Quaternion _camR0, _mr0, _rigLq0;
        float _fov0, _near0;
        CursorLockMode _lock0;

        Vector2 _frame;
        bool _frameHome, _liftHome, _bumpBoth, _bumpUsed, _tabUsed;
        float _bumpAt, _tabAt;
        const float LiftRate = 1.5f;

        RenderTexture _view;
        Camera _screen;
        bool _jittered;
        const float FrameMax = 0.6666667f;

        float _yaw, _oYaw, _lift, _liftVel;

        Vector3 _free, _tripod, _camVel;
        bool _tripodSet;
        Vector3 _camPos;
        static bool _tapeAim, _tapeRide;

        bool _epicArmed;
        float _epicAt;

        bool _aim, _ride, _clearArmed;
        float _clearAt;
        int _rate, _shutter, _quality;
        bool _prores = true, _drag, _snap, _hideUi;
        Material _accumMat;
        SwingDirector.Job _readJob;
        int _vsync0, _fpsCap0;
        bool _bgRun0;
        bool _handsOff;
        const float FreezeLen = 3f, FreezeArc = 160f;
        bool _holding;            // B held this frame
        bool _holdHas;
        float _holdT, _holdFov;
        Vector3 _holdRel;

        Take _take;
        bool _dropOpen;
        Vector2 _dropScroll;
        float _delArmUntil;
        bool _keyedLast, _padLast;
        LineRenderer _webL, _webR;
        bool _cameraCard;
        string _toast;
        float _toastT;
        CamKey _grab, _dragCamKey;
        bool _grabMoved, _dragKeyMoved;
        float _dpadAt, _dpadStepAt;
        bool _dpadStepped;
        float _r3At;
        bool _r3Held;
        bool _fine;
        const float FineK = 0.1f, FineEase = 0.2f;
        Vector2 _fMove, _fLook;
        float _fUp;
        Vector3 _subject;
        Transform _follow;
        Vector3 _followOff, _followPrev;
        bool _picking;
        const int NoirWas = 3;
        int _lens, _grade, _shake;
        bool _bars;
        bool _world, _worldFailed;
        string _worldTake;
        SwingTimeOfDay _todC;
        SwingGunner _gunner;
        bool _weatherHeld;
        int _we0State;
        Vector4 _we0;
        float _we0Wet;
        float[] _webBufL, _webBufR;
        SwingWebSystem _webSys;
        string _lookShown;
        SwingCharacterSkinData _lookBefore;
        bool _lookChanged;
        bool _takeHid;
        Job _job, _finishing;
        bool _startJob;

        const string HelpPad = "{A} PLAY  ·  {RT} {LT} SCRUB  ·  D-PAD LEFT RIGHT MARKERS  ·  {X} TRIPOD  ·  {Y} NEXT CAMERA  ·  STICKS, {LB} {RB} DOWN UP FLY\nD-PAD UP DOWN ZOOM  ·  {B} KEY  ·  {RS CLICK} SPEED KEY  ·  HOLD {RS CLICK} TO HIDE  ·  {LS CLICK} FINE  ·  {START} RENDER  ·  {VIEW} LEAVE\nHOLD {B} ON A KEY + D-PAD / SCRUB: NUDGE IT  ·  {B} ON A KEY UPDATES IT  ·  {LB}+{X} UNDO  ·  {LB}+{Y} REDO";
        const string HelpKeys = "SPACE PLAY  ·  LEFT RIGHT SCRUB  ·  UP DOWN MARKERS  ·  , . FRAME  ·  [ ] SPEED  ·  1-6 CAMERA  ·  WASD QE + RIGHT MOUSE FLY  ·  SHIFT FAST\n- = OR WHEEL ZOOM  ·  K KEY  ·  L UNKEY  ·  C CUT  ·  R SPEED KEY  ·  M MAKE IT EPIC  ·  T TRIPOD  ·  I / O IN AND OUT  ·  H HIDE  ·  ENTER RENDER  ·  ESC LEAVE\nF FOLLOW A THING (THEN CLICK IT)  ·  Z FREEZE  ·  CTRL FINE\nHOLD K ON A KEY + LEFT RIGHT: NUDGE IT  ·  OR DRAG IT ON THE TIMELINE  ·  K ON A KEY UPDATES IT  ·  U / CTRL+Z UNDO  ·  Y REDO";

        const string OrbitPad = "ORBIT  ·  {LB} {RB} ANCHOR DOWN UP  ·  HOLD {LB}+{RB} + {RS}: HIM OFF CENTRE  ·  TAP {LB}+{RB}: CENTRE, AGAIN: ANCHOR HOME";
        const string OrbitKeys = "ORBIT  ·  Q E ANCHOR DOWN UP  ·  HOLD TAB + MOUSE OR WASD: HIM OFF CENTRE  ·  TAP TAB: CENTRE, AGAIN: ANCHOR HOME";
        // pad help and key help, split by "||"
        const string Help = HelpPad + "||" + HelpKeys;
        /// <summary>
        /// Uses the same "||" split, with the orbit line appended to each half.
        /// </summary>
        const string HelpOrbit = HelpPad + "\n" + OrbitPad + "||" + HelpKeys + "\n" + OrbitKeys;
        bool _sliding;
        /// <summary>
        /// Clears both lists first, then records the local pose and scale of every transform under
        /// the motor, inactive ones included. With no motor, the lists stay empty.
        /// </summary>
        void SaveBody()
        {
            _bodyT.Clear(); _bodyPose.Clear();
            if (!_motor) return;
            _motor.GetComponentsInChildren(true, _bodyT);
            Vector3 p; Quaternion q;
            foreach (var t in _bodyT)
            {
                t.GetLocalPositionAndRotation(out p, out q);
                _bodyPose.Add((p, q, t.localScale));
            }
        }
        /// <summary>
        /// Restores by index, so it relies on the hierarchy being unchanged since SaveBody. It
        /// stops at the shorter list and skips destroyed transforms.
        /// </summary>
        void PutBodyBack()
        {
            for (int i = 0; i < _bodyT.Count && i < _bodyPose.Count; i++)
            {
                var t = _bodyT[i]; if (!t) continue;
                var (p, q, s) = _bodyPose[i];
                t.SetLocalPositionAndRotation(p, q);
                t.localScale = s;
            }
        }
    }
}
