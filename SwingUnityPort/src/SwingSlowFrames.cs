/*
 * Watches frame times in the editor and in development builds. It logs a line for any played frame
 * over 60 ms, at most one every 3 s, and a summary line once a minute. A hidden object that
 * survives scene loads holds ProfilerRecorders on a fixed set of player-loop markers, and on every
 * script Update, LateUpdate, FixedUpdate and OnGUI Invoke marker it finds. When a frame is slow,
 * Update snapshots the stage times and, in the editor or once script markers are known, waits two
 * to four frames for new script markers before writing the line. MinuteLine sums up the minute and
 * resets its totals.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;
using UnityEngine.InputSystem;
using MB = UnityEngine.MonoBehaviour;

namespace Swing.UnityPort
{
    /// <summary>
    /// A slow frame, logged together with the stages of Unity's player loop that took its time.
    /// The stages are read through ProfilerRecorders, so no Profiler window has to be recording.
    /// Once a minute it also logs the average frame rate and where that time went.
    /// Editor and development builds only.
    /// </summary>
    [DefaultExecutionOrder(-32000)]
    public sealed class SwingSlowFrames : MB
    {
        /// <summary>
        /// SlowMs is the frame time a frame must exceed to count as slow. EverySeconds is the least
        /// gap between two slow-frame lines. TopN and MinuteTopN cap how many entries each kind of
        /// line lists.
        /// </summary>
        const double SlowMs = 60, EverySeconds = 3, MinuteSeconds = 60;
        const int TopN = 8, MinuteTopN = 5;
        /// <summary>How much of a slow frame has to lie outside the stages read, while those stages come to less than
        /// half of it, before the line says so.</summary>
        const double OutsideMs = 40;
        /// <summary>
        /// Each row holds alternative marker names for one stage, and OnEnable records the first
        /// one that exists. The row index lines up with StageSays, StageHoldsScripts, StageNested
        /// and the four per-stage arrays below, so all of them must keep the same length and order.
        /// </summary>
        static readonly string[][] StageNames =
        {
            new[] { "BehaviourUpdate" },
            new[] { "LateBehaviourUpdate" },
            new[] { "FixedBehaviourUpdate" },
            new[] { "FixedUpdate.PhysicsFixedUpdate", "Physics.Simulate" },
            new[] { "Camera.Render" },
            new[] { "GC.Collect" },
            new[] { "GC.Alloc" },
            new[] { "CoroutinesDelayedCalls" },
            new[] { "GUI.Repaint" },
            new[] { "PostLateUpdate.UpdateAllRenderers" },
            new[] { "Gfx.WaitForPresentOnGfxThread" },
            new[] { "LogStringToConsole" },
            new[] { "Destroy" },
            new[] { "ReflectionProbes.Update", "ReflectionProbes.RenderProbe" },
        };
        /// <summary>
        /// The label each stage gets in the log. IsStage also matches against these labels to tell
        /// stages from scripts.
        /// </summary>
        static readonly string[] StageSays = { "scripts' Update", "scripts' LateUpdate", "scripts' FixedUpdate",
            "physics", "render", "GC collect", "GC alloc", "coroutines", "OnGUI",
            "renderers", "waiting on the GPU", "writing the log", "destroying", "reflection probes" };
        /// <summary>
        /// Marks the stages that run script callbacks (Update, LateUpdate, FixedUpdate, OnGUI).
        /// When scripts are named, these stages are left out, so their time is not listed twice.
        /// </summary>
        static readonly bool[] StageHoldsScripts = { true, true, true, false, false, false, false, false, true, false, false, false, false, false };
        /// <summary>
        /// Marks stages that run inside other stages (GC collect, GC alloc, writing the log). These
        /// are left out of the sum used for the outside-the-stages check, so their time is not
        /// added twice.
        /// </summary>
        static readonly bool[] StageNested = { false, false, false, false, false, true, true, false, false, false, false, true, false, false };
        readonly ProfilerRecorder[] _stage = new ProfilerRecorder[StageSays.Length];
        /// <summary>
        /// _stageMs holds the latest frame's stage times in ms. _stageSlow holds the copy taken on
        /// the slow frame. _stageSum holds the minute's running totals.
        /// </summary>
        readonly double[] _stageMs = new double[StageSays.Length];
        readonly double[] _stageSlow = new double[StageSays.Length];
        readonly double[] _stageSum = new double[StageSays.Length];
        /// <summary>
        /// One script callback under its readable name. rec is the first recorder found for the raw
        /// marker name, and more holds any later markers with the same raw name, whose values are
        /// added in.
        /// </summary>
        sealed class Probe { public string name; public ProfilerRecorder rec; public List<ProfilerRecorder> more; }
        readonly List<Probe> _scripts = new List<Probe>(512);
        /// <summary>
        /// Keyed by the raw marker name, so a second marker with the same name joins the existing
        /// Probe instead of making a new entry.
        /// </summary>
        readonly Dictionary<string, Probe> _known = new Dictionary<string, Probe>();
        readonly List<ProfilerRecorderHandle> _handles = new List<ProfilerRecorderHandle>(8192);
        readonly List<(string name, double ms)> _top = new List<(string, double)>(512);
        /// <summary>
        /// For each script named in a slow line, the sum of its ms and the number of lines it
        /// appeared in. MinuteLine reads this and then clears it.
        /// </summary>
        readonly Dictionary<string, (double sum, int n)> _slowNamed = new Dictionary<string, (double, int)>();
        readonly StringBuilder _sb = new StringBuilder(512);
        /// <summary>
        /// Starting at -99 means the first slow frame is never held back by EverySeconds, and a pad
        /// is not taken as recently touched at startup: 0 - (-99) is not under 3.
        /// </summary>
        double _lineAt = -99;
        float _padAt = -99;

        /// <summary>
        /// Runs once after the first scene loads and creates the single watcher. The hidden object
        /// is kept across scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (!Application.isEditor && !Debug.isDebugBuild) return;
            // Leaves any existing instance alone, whether it was made here or placed in a scene.
            if (_it != null || FindAnyObjectByType<SwingSlowFrames>() != null) return;
            var go = new GameObject("~SwingSlowFrames") { hideFlags = HideFlags.HideInHierarchy };
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingSlowFrames>();
        }

        /// <summary>
        /// Resets the discovery state and starts the stage recorders, the allocation recorder and
        /// the script recorders. It also restarts the frame clock and the minute, so the first
        /// Update after enabling measures no gap.
        /// </summary>
        void OnEnable()
        {
            _it = this;
            _seen = 0;
            _known.Clear();
            _scripts.Clear();
            try
            {
                _handles.Clear();
                ProfilerRecorderHandle.GetAvailable(_handles);
                // Two markers can share a name; the first handle with that name is the one a stage reads.
                var seen = new Dictionary<string, ProfilerRecorderHandle>(_handles.Count);
                foreach (var h in _handles)
                {
                    var d = ProfilerRecorderHandle.GetDescription(h);
                    if (!string.IsNullOrEmpty(d.Name) && !seen.ContainsKey(d.Name)) seen[d.Name] = h;
                }
                _seen = _handles.Count;
                // The break stops at the first alternative name that exists, so a stage never gets
                // two recorders.
                for (int s = 0; s < StageNames.Length; s++)
                    foreach (var n in StageNames[s])
                        if (seen.TryGetValue(n, out var h))
                        {
                            _stage[s] = new ProfilerRecorder(h);
                            _stage[s].Start();
                            break;
                        }
                // Read in Update as bytes allocated; Say mentions it once it reaches 1 MB, that is
                // 1048576 bytes.
                _alloc = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame");
                _seen = 0;
                // With _seen back at 0, Discover walks every handle and picks up the script
                // markers that already exist.
                Discover();
            }
            catch (Exception e) { Debug.LogException(e); }
            _last = 0;
            _minuteAt = Time.realtimeSinceStartupAsDouble;
            _minuteIdle = 0;
            _saidIdle = false;
        }

        /// <summary>
        /// Also runs when the play stops in the editor. A stretch shorter than 10 s, or one with no
        /// counted frames, is not logged.
        /// </summary>
        void OnApplicationQuit()
        {
            // A play that stops after at least 10 s of an unfinished minute still gets its line.
            double now = Time.realtimeSinceStartupAsDouble;
            if (_minuteFrames > 0 && now - _minuteAt >= 10)
                try { MinuteLine(now, true); } catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Disposes every recorder this component started, the extra same-name recorders included.
        /// It then clears the lists, so OnEnable can build everything again from scratch.
        /// </summary>
        void OnDisable()
        {
            ProfilerBack();
            for (int i = 0; i < _stage.Length; i++) if (_stage[i].Valid) _stage[i].Dispose();
            if (_alloc.Valid) _alloc.Dispose();
            for (int i = 0; i < _scripts.Count; i++)
            {
                if (_scripts[i].rec.Valid) _scripts[i].rec.Dispose();
                if (_scripts[i].more != null) foreach (var m in _scripts[i].more) if (m.Valid) m.Dispose();
            }
            _scripts.Clear();
            _known.Clear();
            _seen = 0;
            _arm = false;
            if (_it == this) _it = null;
        }

        static SwingSlowFrames _it;
        static Dictionary<string, List<Type>> _nested;
        /// <summary>
        /// _steps counts FixedUpdate calls since the last Update. _stepsDone holds the count from
        /// the Update before.
        /// </summary>
        int _steps, _stepsDone, _minuteFrames, _minuteSlow;
        double _minuteMs, _minuteWorst, _minuteIdle;
        bool _saidIdle;

        // Counts the physics steps; Update reports them one frame late.
        void FixedUpdate() { _steps++; }


        /// <summary>
        /// Runs every frame, early thanks to DefaultExecutionOrder. It times the frame, feeds the
        /// minute's totals, then either moves a pending slow frame forward or starts a new one, and
        /// finally closes the minute when 60 s have passed.
        /// </summary>
        void Update()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            // The gap since the last frame, which on a slow frame is that frame's time.
            double ms = _last > 0 ? (now - _last) * 1000 : 0;
            _last = now;
            // Hands over the counters: this Update reports the steps stored by the previous one
            // and keeps the current count for the next. For example, 3 fixed steps counted now
            // show up one frame later.
            int steps = _stepsDone; _stepsDone = _steps; _steps = 0;
            // Skips the first frames after startup, and the first Update after enabling, when
            // _last was 0 and ms is 0.
            if (Time.frameCount < 5 || ms <= 0) return;
            // The recorders give nanoseconds; 1e-6 turns them into ms, so 2,500,000 ns becomes 2.5
            // ms.
            for (int i = 0; i < _stage.Length; i++) _stageMs[i] = _stage[i].Valid ? _stage[i].LastValue * 1e-6 : 0;
            double alloc = _alloc.Valid ? _alloc.LastValue : 0;
            // Frames while nobody is playing are counted as idle time, not as frames of the minute.
            bool played = Played();
            if (played) {
                // Only played frames count toward fps, the worst frame, the stage averages and the
                // slow count.
                _minuteFrames++; _minuteMs += ms; if (ms > _minuteWorst) _minuteWorst = ms;
                for (int i = 0; i < _stageMs.Length; i++) _stageSum[i] += _stageMs[i];
                if (ms > SlowMs) _minuteSlow++;
            } else _minuteIdle += ms;
            try
            {
                // While a slow frame is pending, each frame picks up any new script markers.
                // Otherwise a played frame over 60 ms, at least 3 s after the last line, starts a
                // new slow line.
                if (_arm)
                {
                    int fresh = Discover();
                    // The line is written on the second pending frame if that frame found no new
                    // markers, and on the fourth at the latest. For example: frame 1 only counts,
                    // frame 2 finds 3 new markers, frame 3 finds none, and the line is written.
                    if ((++_armFrames >= 2 && fresh == 0) || _armFrames >= 4)
                    {
                        _arm = false;
                        ProfilerBack();
                        Named(ms);
                    }
                }
                else if (played && ms > SlowMs && now - _lineAt >= EverySeconds)
                    Slow(ms, steps, alloc, now);
            }
            catch (Exception e) { _arm = false; ProfilerBack(); Debug.LogException(e); }
            // Closes the minute measured from _minuteAt, which OnEnable and each MinuteLine set.
            if (now - _minuteAt >= MinuteSeconds)
                try { MinuteLine(now, false); } catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Whether someone is playing: the window has focus or this runs in batch mode, or a pad was touched
        /// within the last 3 s.
        /// </summary>
        bool Played()
        {
            // A focused window or batch mode always counts as played; otherwise the game pad
            // decides.
            if (Application.isFocused || Application.isBatchMode) return true;
            var g = Gamepad.current;
            // A squared magnitude over 0.04 means a stick or dpad moved more than 0.2, and a
            // trigger counts above 0.05. Any of these, or a pressed face button or shoulder,
            // stamps the time.
            if (g != null && (g.leftStick.ReadValue().sqrMagnitude > 0.04f || g.rightStick.ReadValue().sqrMagnitude > 0.04f ||
                g.leftTrigger.ReadValue() > 0.05f || g.rightTrigger.ReadValue() > 0.05f ||
                g.buttonSouth.isPressed || g.buttonNorth.isPressed || g.buttonEast.isPressed || g.buttonWest.isPressed ||
                g.leftShoulder.isPressed || g.rightShoulder.isPressed || g.dpad.ReadValue().sqrMagnitude > 0.04f))
                _padAt = Time.unscaledTime;
            return Time.unscaledTime - _padAt < 3;
        }

        double _armMs, _armAlloc; int _armFrames, _armSteps;
        bool _arm, _weTurnedOn;

        /// <summary>
        /// Keeps the slow frame's time, stage times, steps and allocation, because the line may
        /// only be written a few frames later. It also stamps _lineAt for the 3 s spacing.
        /// </summary>
        void Slow(double ms, int steps, double alloc, double now)
        {
            _lineAt = now;
            Array.Copy(_stageMs, _stageSlow, _stageMs.Length);
            _armMs = ms; _armSteps = steps; _armAlloc = alloc;
            // When pending, Update calls Named later. With no script markers found outside the
            // editor, the line is written at once from the stages alone.
            if (Application.isEditor || _scripts.Count > 0) { _arm = true; _armFrames = 0; return; }
            Say(ms, steps, alloc, false, "a built game: its scripts have no timers to read");
        }

        /// <summary>
        /// Nothing to undo: nothing here turns the Profiler on.
        /// </summary>
        void ProfilerBack()
        {
        }

        /// <summary>
        /// Starts recorders for new script callback markers and returns how many new script names
        /// it added. Markers that join an existing name are not counted.
        /// </summary>
        int Discover()
        {
            int added = 0;
            _handles.Clear();
            ProfilerRecorderHandle.GetAvailable(_handles);
            // A count that shrank means the list is not the one walked before, so the walk starts over.
            if (_handles.Count < _seen) _seen = 0;
            // Resumes after the handles walked last time. This relies on GetAvailable listing
            // earlier handles in the same order.
            for (int i = _seen; i < _handles.Count; i++)
            {
                var d = ProfilerRecorderHandle.GetDescription(_handles[i]);
                string n = d.Name;
                if (d.UnitType != ProfilerMarkerDataUnit.TimeNanoseconds || string.IsNullOrEmpty(n)) continue;
                // Only parameterless Invoke markers of Update, LateUpdate, FixedUpdate or OnGUI
                // are kept. Markers of this class are left out.
                if (!n.EndsWith("() [Invoke]", StringComparison.Ordinal)) continue;
                if (!n.Contains(".Update()") && !n.Contains(".LateUpdate()") && !n.Contains(".FixedUpdate()") && !n.Contains(".OnGUI()")) continue;
                if (n.Contains("SwingSlowFrames")) continue;
                var r = new ProfilerRecorder(_handles[i]);
                r.Start();
                // A marker whose recorder fails to start is skipped and not remembered, so the
                // next walk does not meet it again, because _seen moves past it.
                if (!r.Valid) continue;
                if (_known.TryGetValue(n, out var probe))
                {
                    if (probe.more == null) probe.more = new List<ProfilerRecorder>(1);
                    probe.more.Add(r);
                    continue;
                }
                var made = new Probe { name = Pretty(n), rec = r };
                _known[n] = made;
                _scripts.Add(made);
                added++;
            }
            _seen = _handles.Count;
            return added;
        }

        /// <summary>
        /// The script recorders now hold the latest frame, not the slow one. They are only used
        /// when that frame was slow too; otherwise the line falls back to the stages snapshotted on
        /// the slow frame.
        /// </summary>
        void Named(double msAfter)
        {
            if (msAfter <= SlowMs) Say(_armMs, _armSteps, _armAlloc, false, "a one-off: the frames after it ran " + msAfter.ToString("0") + " ms, so its scripts can't be named");
            else Say(_armMs, _armSteps, _armAlloc, true, "scripts timed on the frame after it, " + msAfter.ToString("0") + " ms");
        }

        /// <summary>
        /// The top stages of a slow frame, named with their cost. When scripts are read, the stages holding scripts
        /// give way to the scripts themselves; otherwise the stages stand alone.
        /// </summary>
        void Say(double ms, int steps, double alloc, bool scripts, string note)
        {
            // Entries under 0.05 ms are dropped.
            _top.Clear();
            if (scripts)
            {
                for (int i = 0; i < _scripts.Count; i++)
                {
                    double s = _scripts[i].rec.Valid ? _scripts[i].rec.LastValue * 1e-6 : 0;
                    if (_scripts[i].more != null)
                        foreach (var r in _scripts[i].more) if (r.Valid) s += r.LastValue * 1e-6;
                    if (s >= 0.05) _top.Add((_scripts[i].name, s));
                }
                for (int i = 0; i < _stageMs.Length; i++) if (!StageHoldsScripts[i] && _stageMs[i] >= 0.05) _top.Add((StageSays[i], _stageMs[i]));
            }
            else for (int i = 0; i < _stageSlow.Length; i++) if (_stageSlow[i] >= 0.05) _top.Add((StageSays[i], _stageSlow[i]));
            // Sorted from most to least costly, so TopN keeps the largest.
            _top.Sort((a, b) => b.ms.CompareTo(a.ms));
            _sb.Length = 0;
            _sb.Append("[SWING] slow frame · ").Append(ms.ToString("0")).Append(" ms · top: ");
            int n = Mathf.Min(TopN, _top.Count);
            for (int i = 0; i < n; i++)
            {
                if (i > 0) _sb.Append(", ");
                // Values under 10 ms get one decimal (3.4 ms); larger ones are rounded to whole ms
                // (27 ms).
                _sb.Append(_top[i].name).Append(' ').Append(_top[i].ms.ToString(_top[i].ms < 10 ? "0.0" : "0")).Append(" ms");
                if (scripts && !IsStage(_top[i].name))
                {
                    // Only scripts that make the printed top count toward the minute's "slow
                    // frames went on" list; stage labels are kept out.
                    _slowNamed.TryGetValue(_top[i].name, out var acc);
                    _slowNamed[_top[i].name] = (acc.sum + _top[i].ms, acc.n + 1);
                }
            }
            if (n == 0) _sb.Append("(no timer read anything)");
            // The share outside the stages read, counting only stages that are not nested inside others.
            double stageSum = 0;
            for (int i = 0; i < _stageSlow.Length; i++) if (!StageNested[i]) stageSum += _stageSlow[i];
            // Both conditions must hold. For a 150 ms frame whose stages add to 50 ms, 100 is over
            // 40 and 50 is under 75, so the hint is added; with stages at 80 ms it is not.
            if (ms - stageSum > OutsideMs && stageSum < ms * 0.5)
                _sb.Append(" · most of it is outside the stages read (they add to ").Append(stageSum.ToString("0"))
                  .Append(" ms): the GPU, a camera's render, a shader compiling or loading?");
            _sb.Append(" · ").Append(steps).Append(steps == 1 ? " physics step" : " physics steps");
            if (alloc >= 1048576) _sb.Append(" · ").Append((alloc / 1048576).ToString("0.0")).Append(" MB allocated");
            _sb.Append(" · ").Append(note);
            Debug.LogFormat(LogType.Log, LogOption.NoStacktrace, null, "{0}", _sb.ToString());
        }

        static bool IsStage(string name) { return Array.IndexOf(StageSays, name) >= 0; }

        /// <summary>One line a minute: what the minute cost on average, which says what a slow spell is made of
        /// before one of its frames is opened, and whether the minute's slow frames went on the same thing or not.</summary>
        void MinuteLine(double now, bool stopping)
        {
            if (_minuteFrames > 0)
            {
                _saidIdle = false;
                _sb.Length = 0;
                // fps is frames times 1000 over the played ms: 3000 frames in 60000 ms gives 50.0.
                // Math.Max keeps the divisor at least 1.
                _sb.Append("[SWING] frames · ").Append(stopping ? "the last " + (now - _minuteAt).ToString("0") + " s, as the play stopped" : "the last minute").Append(" · ")
                    .Append(((double)_minuteFrames * 1000 / Math.Max(1, _minuteMs)).ToString("0.0")).Append(" fps on average · worst ")
                    .Append(_minuteWorst.ToString("0")).Append(" ms · ").Append(_minuteSlow).Append(_minuteSlow == 1 ? " frame" : " frames")
                    .Append(" over ").Append(SlowMs.ToString("0")).Append(" ms · on average: ");
                _top.Clear();
                // Per-frame averages: each stage's total divided by the counted frames.
                for (int i = 0; i < _stageSum.Length; i++) _top.Add((StageSays[i], _stageSum[i] / _minuteFrames));
                _top.Sort((a, b) => b.ms.CompareTo(a.ms));
                for (int i = 0; i < MinuteTopN && i < _top.Count; i++)
                    _sb.Append(i == 0 ? "" : ", ").Append(_top[i].name).Append(' ').Append(_top[i].ms.ToString("0.0")).Append(" ms");
                if (_slowNamed.Count > 0)
                {
                    _top.Clear();
                    // Ranked by total ms over the minute, then shown as the average per line with
                    // its count. For example, 90 ms over 3 lines shows as 30 ms (in 3 lines).
                    foreach (var kv in _slowNamed) _top.Add((kv.Key, kv.Value.sum));
                    _top.Sort((a, b) => b.ms.CompareTo(a.ms));
                    _sb.Append(" · its slow frames went on: ");
                    for (int i = 0; i < 3 && i < _top.Count; i++) { var o = _slowNamed[_top[i].name]; _sb.Append(i == 0 ? "" : ", ").Append(_top[i].name).Append(' ').Append((o.sum / o.n).ToString("0")).Append(" ms (in ").Append(o.n).Append(o.n == 1 ? " line)" : " lines)"); }
                }
                // Idle ms are whole seconds once they reach 1000.
                if (_minuteIdle >= 1000) _sb.Append(" · ").Append((_minuteIdle / 1000).ToString("0")).Append(" s of it not counted (Unity behind another app, the pad idle)");
                Debug.LogFormat(LogType.Log, LogOption.NoStacktrace, null, "{0}", _sb.ToString());
            }
            else if (_minuteIdle > 0 && !_saidIdle && !stopping)
            {
                _saidIdle = true;
                Debug.LogFormat(LogType.Log, LogOption.NoStacktrace, null, "{0}", "[SWING] frames · nothing counted this minute: Unity is behind another app and the pad is idle (the editor idling, not the game) · counting again when either changes");
            }
            _minuteAt = now; _minuteFrames = 0; _minuteSlow = 0; _minuteMs = 0; _minuteWorst = 0; _minuteIdle = 0;
            Array.Clear(_stageSum, 0, _stageSum.Length);
            _slowNamed.Clear();
        }

        ProfilerRecorder _alloc;
        int _seen;
        double _last, _minuteAt;

        /// <summary>
        /// A readable name for an Invoke marker: the type and method. For a nested script in the game's own assembly
        /// (Assembly-CSharp) the type that declares it goes in front, since more than one nested script can share a name;
        /// where several declare that method, their declaring types are listed after it.
        /// </summary>
        static string Pretty(string n)
        {
            // Example: "Assembly-CSharp.dll!::Foo.Update() [Invoke]" is cut to "Foo.Update" at the
            // last "::". Without "::", the text after the first '!' is kept.
            int invoke = n.IndexOf("() [Invoke]", StringComparison.Ordinal);
            string body = invoke > 0 ? n.Substring(0, invoke) : n;
            int cut = body.LastIndexOf("::", StringComparison.Ordinal);
            if (cut >= 0) body = body.Substring(cut + 2);
            else { int bang = body.IndexOf('!'); if (bang >= 0) body = body.Substring(bang + 1); }
            // Only markers from the global namespace of Assembly-CSharp are checked for nested
            // types; others keep the short form.
            if (n.IndexOf("Assembly-CSharp.dll!::", StringComparison.Ordinal) < 0) return body;
            int dot = body.LastIndexOf('.');
            if (dot <= 0) return body;
            string type = body.Substring(0, dot);
            string method = body.Substring(dot + 1);
            try
            {
                // Built once, and then shared: a map from a short type name to every nested
                // MonoBehaviour type with that name in the assembly holding this class.
                if (_nested == null)
                {
                    _nested = new Dictionary<string, List<Type>>();
                    foreach (var t in typeof(SwingSlowFrames).Assembly.GetTypes())
                        if (t.IsNested && typeof(MB).IsAssignableFrom(t))
                        {
                            if (!_nested.TryGetValue(t.Name, out var l)) _nested[t.Name] = l = new List<Type>(2);
                            l.Add(t);
                        }
                }
                if (!_nested.TryGetValue(type, out var list)) return body;
                var owners = new List<string>(list.Count);
                foreach (var t in list)
                    if (t.GetMethod(method, BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null) != null)
                        owners.Add(t.DeclaringType != null ? t.DeclaringType.Name : "?");
                // One owner gives "Outer.Foo.Update". Several give "Foo.Update (A/B)". None, or
                // any exception, leaves the short form.
                if (owners.Count == 1) return owners[0] + "." + body;
                if (owners.Count > 1) return body + " (" + string.Join("/", owners) + ")";
            }
            catch { }
            return body;
        }
    }

    /// <summary>
    /// An empty MonoBehaviour: it declares no members of its own.
    /// </summary>
    public sealed class SwingUpdateNotice : MB { }
}
