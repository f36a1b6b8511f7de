/*
 * Keeps a rolling recording of play, sampled once a frame in LateUpdate under a Stopwatch
 * deadline, and plays it back by posing objects at a chosen time. Boot creates one persistent
 * instance at scene load. Govern sets the always-on budget from frame times, and Record samples
 * the player, tracked units, lines, sky, fire, engine, particles, lights and sounds within that
 * budget. A once-a-second check scales _rateK down when over a quarter of frames leave work due,
 * and up when cost fits. Particle sampling runs in Update when _psDue is set, and its ticks are
 * charged to the same frame's LateUpdate budget. Taping lifts the budget to its fixed ceiling and
 * widens the kept window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Swing.UnityPort
{
    // <summary>A tape of the last couple of minutes of play, recorded within
    // a per-frame time budget.</summary>
    [DefaultExecutionOrder(32000)]
    public sealed partial class SwingReplay : MonoBehaviour
    {
        public static bool LeaveHim;

        /// <summary>
        /// Distance bands used by Look: inside Near a unit is sampled at NearRate (30/s), inside
        /// Mid at MidRate (15/s), inside Far at FarRate (6/s), and beyond Far not at all.
        /// </summary>
        private const float Near = 90f;
        private const float Mid = 260f;
        private const float Far = 800f;
        private const float NearRate = 30f;
        private const float MidRate = 15f;
        private const float FarRate = 6f;
        /// <summary>
        /// Rates are samples per second, turned into intervals by Every.
        /// </summary>
        private const float PsRate = 30f;
        private const float LineRate = 30f;
        private const float ShotRate = 30f;
        private const float HotRate = 60f;
        /// <summary>
        /// Rigged units closer than RigNear metres are sampled at RigRate, twice the near rate.
        /// </summary>
        private const float RigRate = 60f;
        private const float RigNear = 30f;
        private const float PsRange = 160f;
        private const float LineRange = 220f;

        /// <summary>
        /// Example: a 100 s take gives Clamp(105, 65, 190) = 105 s kept; a 200 s take is capped at
        /// 190 s; outside a take the window is 65 s.
        /// </summary>
        public static float Window => Taping ? Mathf.Clamp(TakeLength + 5f, 65f, 190f) : 65f;

        /// <summary>
        /// _it is the recording instance; P reads pose state from _play first when a second
        /// instance is playing.
        /// </summary>
        private static SwingReplay _it;
        private static SwingReplay _play;
        // Set while a second instance is being made: its own Awake must not
        // take the static or start a recorder of its own.
        private static bool _making;
        private bool _room;

        /// <summary>
        /// Length of the last stopped take; TakeLength returns it whenever no live take can be
        /// measured.
        /// </summary>
        private static float _takeLen;
        private float _takeT;

        /// <summary>
        /// Single-bit flags, so they can be combined in one byte.
        /// </summary>
        private const byte FVis = 1;
        private const byte FWorld = 2;
        private const byte FOut = 4;
        private Unit _player;
        private int _cpTail;
        private int _cpLen;
        private const int CpMax = 4194304;
        private static MaterialPropertyBlock _lnMpb;
        private float _trimAt;
        private float _psAt;
        private float _lnAt;
        private float _shotAt;
        private bool _replaying;
        private float _poseT;

        private int _stamp;

        private SwingPlayerMotor _motor;
        private SwingProceduralRig _rig;
        private Camera _cam;
        private Transform _pool;
        private int _errors;

        /// <summary>
        /// Budget is the per-frame ceiling in ms while taping; PsMs and PsMsAlways cap particle
        /// sampling in the taping and always-on modes.
        /// </summary>
        private const float Budget = 8f;
        private const float PsMs = 1.5f;
        private const float FindMs = 0.25f;
        private const float AlwaysBudget = 3f;
        private const float PsMsAlways = 0.8f;
        /// <summary>
        /// Smoothed per-frame cost in ms, compared with BudgetNow in the once-a-second rate check.
        /// </summary>
        private float _costMs;
        private float _budgetAt;
        private float _sumMs;
        private float _maxMs;
        private float _lateHot;
        private float _lateCold;
        private int _sumFrames;
        private int _frames;
        private int _behind;
        private long _psTicks;
        /// <summary>
        /// Stopwatch tick totals per work group, printed by Report as ms per frame and then zeroed.
        /// </summary>
        private long _tkHim, _tkPs, _tkFind, _tkLooks;
        private float _governAt;
        private float _ceilUntil;
        private bool _psDue;
        private float _psT;

        private const float SystemEvery = 2.5f;

        private IEnumerator _finder;
        private float _findNow;
        private float _passAt;
        private Vector3 _findMe;

        private const float GatherMs = 5f;
        private bool _gathering;
        private bool _gathered;
        private int _findPass;
        private int _gatherFrames;
        private float _gatherMs;
        private float _gatherWorst;
        private int _psFirst;
        private int _trimNext;

        private const float LogGap = 0.08f;
        private static MaterialPropertyBlock _holeMpb;
        private int _goreNotes;

        private static MaterialPropertyBlock _growMpb;

        private Transform _nursery, _grave;

        private const float DrawnRate = 30f;

        private bool _headShown;
        private int _psShown;

        private const int FileVersion = 4;
        private const int TexMax = 128;
        private const int TexLimit = 6000;
        private const int ChunkSky = 1;
        private const int ChunkGlobals = 2;
        private const int ChunkFires = 3;
        private const int ChunkEngine = 4;
        private const int ChunkDrawn = 5;
        private const int ChunkLogs = 6;
        private const int ChunkCookies = 7;
        private const int ChunkSkins = 8;

        private static MaterialPropertyBlock _snapMpb;

        private bool _fileWorld;
        private float[] _fwT;
        private float[] _fwG;
        private Transform _fileRoot;
        private int _looks0;
        private float _rehideAt;

        private const float LightRange = 150f;
        private const float LightNear = 45f;
        private float _ltFindAt;
        private int _ltKept;
        private const float SkyRate = 4f;

        private SwingTimeOfDay _todOf;

        private static Dictionary<int, string> _globalNames;
        private bool _firePosed;
        private float _sky0Cloud, _sky0Rain, _sky0Storm, _sky0Fog, _sky0Wet;
        private Vector4 _skyShownW;
        private bool _skySaved;

        private const float SoundRange = 250f;
        private const int SoundVoices = 64;
        private long _tkSnd;
        private bool _engPosed;
        private int _sndMade;
        private float _sndT;
        private float _sndLast;
        private bool _sndSet;
        private bool _sndRun;

        private static FileStream _capFs;
        private static string _capPath;
        private static int _capCh;
        private static int _capRate;
        private static long _capFrames;
        private static long _capWanted;

        public static bool LeaveForms;

        /// <summary>
        /// Runs before any scene loads, so the static rig table starts empty for each play session
        /// even when statics survive between runs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void FreshRigs()
        {
            _rigs.Clear();
        }

        /// <summary>
        /// Example: while a playback instance exists, pose queries read it; otherwise they read the
        /// recorder.
        /// </summary>
        private static SwingReplay P => _play != null ? _play : _it;

        /// <summary>
        /// Only the main instance records, and only while it is enabled, not replaying itself, and
        /// no playback instance exists.
        /// </summary>
        public static bool Recording =>
            _it != null && _it.isActiveAndEnabled
            && !_it._replaying && _play == null;

        public static bool Taping { get; private set; }

        /// <summary>
        /// Example: a take started at 10 s whose last sample was at 42.5 s reads 32.5 s; once
        /// taping stops, the stored _takeLen is returned.
        /// </summary>
        public static float TakeLength =>
            Taping && _it != null && _it._lastT >= _it._takeT
                ? _it._lastT - _it._takeT
                : _takeLen;

        /// <summary>
        /// Ends any playback first, because Recording stays false while _play is set and the take
        /// would capture nothing.
        /// </summary>
        public static void StartTaping()
        {
            if (_it == null || _it._replaying) { return; }
            if (_play != null) { End(); }
            _it._takeT = Time.time;
            _takeLen = 0f;
            Taping = true;
            Debug.Log("[SWING] tape · recording");
        }

        public static void StopTaping()
        {
            if (!Taping) { return; }
            // Freezes the live length before Taping is cleared, since TakeLength stops measuring
            // once Taping is false.
            _takeLen = TakeLength;
            Taping = false;
            if (_it != null && _it._sumFrames > 0) { _it.Report(); }
            Debug.Log($"[SWING] tape · stopped after {_takeLen:0.0} s ({To - From:0.0} s kept)");
        }

        private void OnGUI()
        {
            // Drawn only on Repaint and only by the recorder during a take; the dot is lit for 0.6
            // s of each second.
            if (this != _it || !Taping || _replaying) { return; }
            if (SwingDirector.On || SwingPathRecorder.Recording) { return; }
            if (SwingHomeScreen.HudSuppressed) { return; }
            if (Event.current.type != EventType.Repaint) { return; }
            // Whole seconds of the take, shown as minutes and seconds: 75 s reads 1:15.
            int m = Mathf.FloorToInt(TakeLength);
            bool on = Time.unscaledTime % 1f < 0.6f;
            Rect PA = new Rect(Screen.width - 210, 88, 202, 26);
            // When the HUD layout is active the badge is placed by Dock, and it is not drawn if
            // Dock refuses the slot.
            if (SwingHud.Furniture
                && !SwingHud.Dock(SwingHud.Region.TopRight, "replay.rec", PA.size,
                    -900, out PA))
            { return; }
            SwingUI.Fill(PA, new Color(0, 0, 0, 0.55f));
            if (on) { SwingUI.Fill(new Rect(PA.x + 10, PA.y + 8, 10, 10), new Color(1f, 0.16f, 0.12f)); }
            SwingUI.Text(new Rect(PA.x + 28, PA.y, PA.width - 36, PA.height),
                $"REC  {m / 60}:{m % 60:00}", 14, new Color(1f, 0.3f, 0.26f), TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// Playback needs more than 2 s of kept tape.
        /// </summary>
        public static bool Ready => _it != null && _it._lastT - _it.StartT > 2f;
        public static float From => _it != null ? _it.StartT : 0f;
        public static float To => _it != null ? _it._lastT : 0f;

        /// <summary>
        /// True when the recorder replays its own tape, or when a playback instance replays with
        /// _room unset.
        /// </summary>
        public static bool Replaying => _it != null
            && (_it._replaying
                || (_play != null && _play._replaying && !_play._room));

        public static bool PlayingFile => _play != null && !_play._room && _play._replaying;

        public static bool Showing => P != null && P._replaying;
        public static float PoseTime => P != null && P._replaying ? P._poseT : Time.time;

        /// <summary>
        /// A loaded file world keeps its whole span; otherwise only the trailing window: _firstT 0,
        /// _lastT 100 and Window 65 give a start of 35.
        /// </summary>
        private float StartT => _fileWorld ? _firstT : Mathf.Max(_firstT, _lastT - Window);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Not created on WebGL, and not created again if an instance already exists; the
            // object survives scene changes.
            if (Application.platform == RuntimePlatform.WebGLPlayer) { return; }
            if (FindFirstObjectByType<SwingReplay>() != null) { return; }
            var go = new GameObject("~SwingReplay");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingReplay>();
        }

        private void Awake()
        {
            // Turns off the GUI layout pass, which OnGUI does not need because it draws only on
            // Repaint.
            useGUILayout = false;
            // Replays registrations queued before the recorder existed: tag 0 goes to Container,
            // anything else to Keep; entries whose object was destroyed are skipped.
            if (_making) { return; }
            _it = this;
            foreach (var e in _early)
            {
                if (e.Item1 == null) { continue; }
                if (e.Item2 == 0) { Container(e.Item1); }
                else { Keep(e.Item1); }
            }
            foreach (var lr in _earlyLines)
            {
                if (lr != null) { NoteLine(lr); }
            }
            _early.Clear();
            _earlyLines.Clear();
        }

        /// <summary>
        /// Scrambles the bits of x with xor-shifts and multiplies so that close inputs give widely
        /// different outputs; an input of 0 stays 0.
        /// </summary>
        private static uint Mix(uint x)
        {
            x ^= x >> 16;
            x *= 2146121005u;
            x ^= x >> 15;
            x *= 2221713035u;
            x ^= x >> 16;
            return x;
        }

        private SwingPlayerMotor Motor
        {
            get
            {
                // Finds the motor lazily and clears the rig whenever a new motor is found, so the
                // rig is always looked up under the current motor.
                if (_motor == null)
                {
                    _motor = FindFirstObjectByType<SwingPlayerMotor>();
                    _rig = null;
                }
                if (_motor != null && _rig == null)
                {
                    _rig = _motor.GetComponentInChildren<SwingProceduralRig>();
                }
                return _motor;
            }
        }

        /// <summary>
        /// Interval between samples in game seconds: at timeScale 1 and 30/s it is 1/30 − 0.004 ≈
        /// 0.0293 s, a bit short of a 30 fps frame so jitter does not push a sample to the next
        /// frame; slow motion shortens it to keep the real-time rate.
        /// </summary>
        private static float Every(float rate) =>
            Mathf.Clamp(Time.timeScale, 0.02f, 1f) * (1f / rate - 0.004f);

        /// <summary>
        /// Only extends the dense period, never shortens it; while it lasts, particles are prepared
        /// every frame.
        /// </summary>
        public static void Dense(float seconds)
        {
            if (_it != null) { _it._denseUntil = Mathf.Max(_it._denseUntil, Time.time + seconds); }
        }

        private static long Clock => Stopwatch.GetTimestamp();

        /// <summary>
        /// Example: 8 ms at a 10 MHz Stopwatch frequency gives 80,000 ticks.
        /// </summary>
        private static long Ticks(float ms) => (long)(ms * 0.001 * Stopwatch.Frequency);

        private void LateUpdate()
        {
            // A replaying instance only poses; every other step here belongs to the recorder.
            if (_replaying) { Apply(_poseT); return; }
            if (this != _it) { return; }
            if (SwingHomeScreen.HudSuppressed && !Taping) { return; }
            if (SwingDirector.On) { return; }
            if (Motor == null) { return; }
            float now = Time.time;
            // Skips frames where game time has not moved on, such as while paused, so no time is
            // sampled twice.
            if (now <= _prevNow) { return; }
            _prevNow = now;
            long t0 = Clock;

            // The first frame folds the scene's whole part table, in buckets
            // under the take's own budget.
            bool firstFrame = _firstT == float.MaxValue;
            if (firstFrame && !_gathered)
            {
                bool done;
                try { done = Gather(now, _motor.transform.position, t0); }
                catch (Exception e)
                {
                    Fault(e);
                    _gathering = false;
                    _finder = null;
                    return;
                }
                // Record does not run until the gather has finished, which may take several
                // frames.
                if (!done) { return; }
            }

            Govern();

            // Particle work already done in Update this frame comes off the deadline, so both
            // share one budget.
            long deadline = t0 + Ticks(BudgetNow) - _psTicks;
            try { Record(now, deadline); }
            catch (Exception e) { Fault(e); }

            float cost = (Clock - t0 + _psTicks) * 1000f / Stopwatch.Frequency;
            _psTicks = 0;
            // The first frame's cost is only logged and the counters are zeroed, so the gather
            // spike is not counted in the averages or the rate.
            if (firstFrame)
            {
                Debug.Log($"[SWING] tape · the take starts with {_units.Count} things " +
                          $"({_gatherMs + cost:0} ms to find them all, over {_gatherFrames + 1} frames, " +
                          $"the dearest {Mathf.Max(_gatherWorst, cost):0.0} ms)");
                _tkHim = _tkPs = _tkFind = _tkLooks = 0;
                return;
            }
            // Slow average: each frame moves _costMs 5% toward the frame's cost.
            _costMs = Mathf.Lerp(_costMs, cost, 0.05f);
            _sumMs += cost;
            _maxMs = Mathf.Max(_maxMs, cost);
            _sumFrames++;
            if (now >= _budgetAt)
            {
                _budgetAt = now + 1f;
                // A second that did not fit in its budget cuts the capture
                // rate; where a second does fit, the rate comes back up.
                float adj = _behind * 4 > _frames
                    ? 0.8f
                    : Mathf.Sqrt(BudgetNow / Mathf.Max(0.2f, _costMs));
                _rateK = Mathf.Clamp(_rateK * Mathf.Min(adj, 1.25f), 0.12f, 1f);
                _behind = _frames = 0;
            }
            if (now >= _reportAt)
            {
                _reportAt = now + 30f;
                Report();
            }
        }

        private float BudgetNow => Taping ? Budget : _alwaysMs;
        /// <summary>
        /// Outside a take the particle cap follows the always-on budget: at 5.5 ms it is Lerp(0.8,
        /// 1.5, 0.5) = 1.15 ms.
        /// </summary>
        private float PsMsNow => Taping
            ? PsMs
            : Mathf.Lerp(PsMsAlways, PsMs, Mathf.InverseLerp(3f, Budget, _alwaysMs));

        /// <summary>Raises the always-on budget while frames are fast and
        /// lowers it, to no less than 3 ms, while they are slow.</summary>
        private void Govern()
        {
            // Frame times are capped at 0.25 s before averaging, so one hitch does not dominate
            // the average.
            _frameAvg = Mathf.Lerp(_frameAvg, Mathf.Min(Time.unscaledDeltaTime, 0.25f), 0.05f);
            float now = Time.unscaledTime;
            if (now < _governAt) { return; }
            _governAt = now + 1f;
            // Target frame rate: the explicit target, or the display refresh divided by the vSync
            // count, whichever is lower; 120 Hz with vSyncCount 2 gives 60, and an unknown target
            // falls back to 60.
            float target = Application.targetFrameRate > 0 ? Application.targetFrameRate : 0f;
            if (QualitySettings.vSyncCount > 0 || target <= 0f)
            {
                float rate = (float)Screen.currentResolution.refreshRateRatio.value;
                if (rate > 1f)
                {
                    target = target > 0f
                        ? Mathf.Min(target, rate / Mathf.Max(1, QualitySettings.vSyncCount))
                        : rate / Mathf.Max(1, QualitySettings.vSyncCount);
                }
            }
            if (target <= 1f) { target = 60f; }
            // A frame counts as fast within 8% of the target: at 60 fps, an average of 18 ms or
            // less.
            bool fast = _frameAvg <= 1.08f / target;
            if (now >= _ceilUntil) { _ceilMs = Budget; }
            // Fast seconds raise the budget 1 ms up to the ceiling; a slow second drops it 2 ms
            // and holds the ceiling 1 ms below its old value for 30 s. Example: slow at 6 ms gives
            // 4 ms now and at most 5 ms until the hold ends.
            if (fast)
            {
                _alwaysMs = Mathf.Min(_ceilMs, _alwaysMs + 1f);
                return;
            }
            if (_alwaysMs > 3f)
            {
                _ceilMs = Mathf.Max(3f, _alwaysMs - 1f);
                _ceilUntil = now + 30f;
            }
            _alwaysMs = Mathf.Max(3f, _alwaysMs - 2f);
        }

        private void Update()
        {
            if (!_psDue) { return; }
            // The flag is cleared before the checks, so a request that is skipped is not carried
            // to a later frame.
            _psDue = false;
            if (_replaying || this != _it
                || (SwingHomeScreen.HudSuppressed && !Taping)
                || SwingDirector.On)
            { return; }
            long t0 = Clock;
            try { SamplePs(_psT, t0 + Ticks(PsMsNow)); }
            catch (Exception e) { Fault(e); }
            long dt = Clock - t0;
            // Update runs before LateUpdate, so these ticks count against this frame's recording
            // deadline.
            _psTicks += dt;
            _tkPs += dt;
        }

        private void Fault(Exception e)
        {
            // Only the first three errors are logged; after 30 the component disables itself,
            // which also makes Recording false.
            if (++_errors <= 3) { Debug.LogWarning("[SWING] tape · " + e); }
            if (_errors > 30)
            {
                Debug.LogWarning("[SWING] tape · switched off after repeated errors");
                enabled = false;
            }
        }

        private void Report()
        {
            int off = 0;
            foreach (var u in _units) { if (u.dormant) off++; }
            // Per-frame averages divide by at least 1, and ms converts summed ticks into
            // milliseconds per frame.
            float n = Mathf.Max(1, _sumFrames);
            float ms = 1000f / Stopwatch.Frequency / n;
            // Lateness is reported only when looks fall more than 0.05 s behind overall or 0.02 s
            // behind within 30 m.
            string late = _lateCold > 0.05f || _lateHot > 0.02f
                ? $" · looks up to {_lateCold:0.0} s late ({_lateHot:0.00} s within 30 m)" : "";
            Debug.Log($"[SWING] tape · {_sumMs / n:0.00} ms a frame at {_rateK:0.00} of full rate (a ceiling of {BudgetNow:0} ms) · " +
                      $"{_units.Count} things ({off} still), {_byId.Count} parts, {_pss.Count} particle systems, {_lns.Count} lines, " +
                      $"{_lts.Count} lights ({_ltKept} kept), {_svs.Count} sounds · " +
                      $"him {_tkHim * ms:0.00}, looks {_tkLooks * ms:0.00}, particles {_tkPs * ms:0.00}, " +
                      $"finding {_tkFind * ms:0.00}, lights and sound {_tkSnd * ms:0.00}; worst frame {_maxMs:0.0} ms{late}");
            _sumMs = _maxMs = _lateHot = _lateCold = 0;
            _sumFrames = 0;
            _tkHim = _tkPs = _tkFind = _tkLooks = _tkSnd = 0;
        }

        private void Record(float now, long deadline)
        {
            // The first call fixes _firstT, which also ends the first-frame handling in
            // LateUpdate.
            if (_hatching.Count > 0) { Hatch(); }
            bool first = _firstT == float.MaxValue;
            if (first) { _firstT = now; }
            _lastT = now;
            Vector3 me = _motor.transform.position;
            long t0 = Clock;

            // When the motor changes, the old player unit is dropped if its object is gone, or
            // else kept as an ordinary far-reaching unit in the cold lane.
            if (_player == null || _player.root != _motor.transform)
            {
                if (_player != null)
                {
                    if (_player.root == null) { Gone(_player, now); }
                    else { _player.player = false; _player.reach = Far; _cold.Push(_player); }
                }
                _player = AddUnit(_motor.transform, true, now, Far);
            }
            if (first && !_gathered) { FindAll(now, me); }

            if (_player != null && now >= _player.next) { Look(_player, now, me); }
            if (_woken.Count > 0) { Wakes(now); }

            if (now - _shotAt >= Every(ShotRate)) { _shotAt = now; TakeShot(now); }

            bool drawLines = now - _lnAt >= Every(LineRate);
            if (drawLines) { _lnAt = now; }
            SampleLines(now, me, drawLines);

            SampleSky(now);
            SampleFire(now);
            SampleEngine(now);

            if (now - _psAt >= (now < _denseUntil ? 0f : Every(PsRate)))
            { _psAt = now; PreparePs(now, me); }

            // Time up to here counts as "him"; finding new objects then gets at most FindMs, and
            // never runs past the frame deadline.
            long t1 = Clock;
            _tkHim += t1 - t0;

            Find(now, me, Math.Min(deadline, t1 + Ticks(FindMs)));

            long t2 = Clock;
            _tkFind += t2 - t1;

            SampleLights(now, me);
            SampleSounds(now, me);
            // Lights and sounds are searched for every 0.5 s, but sampled every frame.
            if (now >= _ltFindAt)
            {
                _ltFindAt = now + 0.5f;
                FindLights(me, now);
                FindSounds();
            }
            long t3 = Clock;
            _tkSnd += t3 - t2;
            t2 = t3;

            Looks(now, me, deadline);
            // The cutoff keeps one second beyond the window, so the tape can still cover its
            // start.
            TrimUnits(now - Window - 1f, deadline);
            if (now >= _trimAt)
            {
                _trimAt = now + 1f;
                TrimTape(now - Window - 1f);
            }

            _tkLooks += Clock - t2;
        }

        private bool Look(Unit u, float now, Vector3 me)
        {
            if (u.root == null) { Gone(u, now); return false; }
            if (u.anchor == null) { u.anchor = u.root; }
            float d = u.player ? 0f : (u.anchor.position - me).magnitude;
            // Example: a unit 120 m away gets 15/s; 500 m away gets 6 × _rateK but at least 3; a
            // rig at 20 m gets 60 × _rateK but at least 30. Units in the Near and Mid bands never
            // drop below their band rate.
            float r = d > u.reach ? 0f
                : u.rig && d < RigNear ? RigRate
                : d < Near ? NearRate : d < Mid ? MidRate : d < Far ? FarRate : 0f;
            // Inactive objects are not sampled; the player always samples at 30/s.
            if (!u.player && !u.root.gameObject.activeInHierarchy) { r = 0f; }
            if (u.player) { r = NearRate; }
            else if (r > 0f)
            {
                r = Mathf.Max(r * _rateK,
                    d < Near ? NearRate : d < Mid ? MidRate : 3f);
            }
            u.near = false;
            // An out-of-range unit closes its tracks once, on the frame it leaves, and is checked
            // again a second later.
            if (r <= 0f)
            {
                if (!u.far)
                {
                    u.far = true; u.farSince = now;
                    for (int i = 0; i < u.tracks.Count; i++) { Out(u.tracks[i], now); }
                }
                u.next = now + 1f;
                return true;
            }
            u.far = false;

            if (now >= u.refresh) { Refresh(u, now); u.refresh = now + u.refreshEvery; }

            // Beyond the near range, and not hot, a unit is shown one look in three.
            bool show = u.player || d < Near || now < u.hotUntil || ++u.visTick % 3 == 0;

            // Any changed track wakes the unit; two seconds without change marks it dormant.
            bool any = false;
            for (int i = 0; i < u.tracks.Count; i++) { any |= SampleTrack(u.tracks[i], now, show); }

            if (any)
            {
                u.lastChange = now;
                if (u.dormant) { u.dormant = false; }
            }
            else if (now - u.lastChange > 2f) { u.dormant = true; }

            // What nothing has moved in a while is checked more rarely.
            if (u.dormant && !u.player) { r = Mathf.Min(r, d < 30f ? 4f : 1f); }
            u.next = now + Every(r);
            // The near flag decides the lane Serve puts the unit back into: hot for awake units
            // within 30 m, cold otherwise.
            u.near = !u.player && !u.dormant && d < 30f;
            return true;
        }

        private void Looks(float now, Vector3 me, long deadline)
        {
            long t1 = Clock;
            // The hot lane may use up to 70% of the time left, the cold lane the rest; any time
            // still left goes back to hot. With 10 ms left, hot runs until 7 ms.
            Serve(_hot, now, me, t1 + (deadline - t1) / 10 * 7);
            Serve(_cold, now, me, deadline);
            Serve(_hot, now, me, deadline);
            _frames++;
            // A frame that ends with units still due counts as behind for the once-a-second rate
            // check.
            if (_hot.Due(now) || _cold.Due(now)) { _behind++; }
            _lateHot = Mathf.Max(_lateHot, _hot.Late(now));
            _lateCold = Mathf.Max(_lateCold, _cold.Late(now));
        }

        private void Serve(Lane lane, float now, Vector3 me, long end)
        {
            // At least one due unit is served per call even past the deadline, so neither lane
            // stalls.
            for (int n = 0; lane.Due(now) && (n == 0 || Clock < end); n++)
            {
                Unit u = lane.Pop();
                // Dropped or gone units, and units whose object has been destroyed, are not
                // requeued; every other unit goes back into a lane.
                if (u.dropped || u.gone) { continue; }
                if (!Look(u, now, me)) { continue; }
                (u.near ? _hot : _cold).Push(u);
            }
        }

        // ---------------------------------------------------------------------
        // registration
        // ---------------------------------------------------------------------

        public static void Container(Transform root)
        {
            if (root == null) { return; }
            // Before the recorder exists, up to 4096 roots are queued for Awake; further ones are
            // dropped.
            if (_it == null)
            {
                if (_early.Count < 4096)
                { _early.Add((root, 0)); }
                return;
            }
            int id = root.GetInstanceID();
            // Roots are kept once each, by instance id.
            if (_it._containerSet.Add(id))
            { _it._containers.Add((root, id)); }
        }

        /// <summary>A driven rig's root, remembered by its id, with the
        /// anchor the unit tracks when one is given.</summary>
        public static void KeepRig(Transform root, Transform anchor = null)
        {
            if (root == null) { return; }
            int id = root.GetInstanceID();
            // Past 4096 entries the table drops every entry whose anchor compares null, which
            // includes destroyed anchors.
            if (_rigs.Count > 4096)
            {
                var stale = new List<int>();
                foreach (var kv in _rigs) { if (kv.Value == null) { stale.Add(kv.Key); } }
                foreach (int k in stale) { _rigs.Remove(k); }
            }
            _rigs[id] = anchor;
            // A unit already tracking this root becomes a rig at once and follows the new anchor
            // when one is given.
            if (_it != null && _it._byId.TryGetValue(id, out var t)
                && t.unit != null && t.unit.root == root)
            {
                t.unit.rig = true;
                if (anchor != null) { t.unit.anchor = anchor; }
            }
            Keep(root);
        }

        public static void Keep(Transform root)
        {
            if (root == null) { return; }
            if (_it == null)
            {
                // Queued with tag 1, so Awake sends it to Keep rather than Container.
                if (_early.Count < 4096)
                { _early.Add((root, 1)); }
                return;
            }
            int id = root.GetInstanceID();
            if (_it._keepSet.Add(id))
            { _it._keeps.Add((root, id)); }
            // While recording, what is kept comes in right away.
            if (!Recording || _it.Motor == null) { return; }
            // Added as a unit at once only while recording with a motor present; a failure is
            // counted by Fault rather than thrown to the caller.
            try { _it.AddUnit(root, false, Time.time, Far); }
            catch (Exception e) { _it.Fault(e); }
        }
    }
}
