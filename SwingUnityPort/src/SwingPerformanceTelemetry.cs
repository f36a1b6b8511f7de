/*
 * Keeps a rolling history of per-frame timing and render-scale samples in a fixed ring buffer and
 * writes it to CSV on a key press, along with a census of scene materials. A spawner creates one
 * hidden, scene-persistent instance if none exists. Update adds a row every frame with a non-zero
 * interval, and in the same pass hands that row to the heartbeat writer. The heartbeat runs only
 * when a marker file was present at the first check, and it adds profiler-recorder timings from
 * recorders that OnEnable starts and OnDisable disposes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Unity.Profiling;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Rolling per-frame performance history, dumped to CSV with one key.
    ///
    /// Cost discipline: a struct per rendered frame into a preallocated ring. The dump is
    /// the allocating path and it runs when asked. When the run-record marker file exists,
    /// a summary row is also appended to a heartbeat CSV about once a second.
    /// </summary>
    [DefaultExecutionOrder(210)]
    public sealed class SwingPerformanceTelemetry : MonoBehaviour
    {
        [Tooltip("Write the buffer to CSV.")]
        public KeyCode dumpKey = KeyCode.K;

        [Tooltip("Clear the buffer and start a clean take.")]
        public KeyCode clearKey = KeyCode.J;

        /// <summary>
        /// Read only in Awake to size the buffer, so changing it at runtime does not resize the
        /// history.
        /// </summary>
        [Tooltip("Seconds of history kept, at one row per rendered frame.")]
        [Range(5f, 240f)]
        public float historySeconds = 60f;

        /// <summary>One row per rendered frame. Kept small and POD on purpose: this runs
        /// every frame and must not perturb the thing it is measuring.</summary>
        private struct Row
        {
            public float t;            // Time.time
            public float dt;           // unscaled frame interval, seconds
            public float fps;
            public float smoothedFps;

            // SwingRenderPath
            public float renderScale;
            public float autoScale;
            public float effectiveScale;

            // GC -- bytes allocated during this frame, GC count.
            public long gcAllocBytes;
            public int  gcCollections;

            // Pipeline load
            public int  batches;
            public int  setPassCalls;
            public int  drawCalls;
            public int  triangles;
            public int  vertices;

            // Written as 0/1 so the CSV stays purely numeric.
            public bool deferred;
        }

        private Row[]  _buf;
        /// <summary>
        /// Wraps to 0 after the last slot. Once the buffer is full it points at the oldest row.
        /// </summary>
        private int    _head;        // next write slot
        /// <summary>
        /// Number of valid rows, capped at _buf.Length. Dump reads exactly this many.
        /// </summary>
        private int    _count;

        /// <summary>
        /// Exponentially smoothed unscaled frame interval, and the source of smoothedFps.
        /// </summary>
        private float  _smoothedDt;
        private long   _lastTotalAlloc;
        /// <summary>
        /// Gen-0 collection count seen on the previous sampled frame.
        /// </summary>
        private int    _lastGcCount;

        /// <summary>Heartbeat CSV, appended at most once a second so a process that dies
        /// without running a handler still leaves samples behind.</summary>
        private const string HeartbeatFile = "PerfLogs/live.csv";
        /// <summary>
        /// Set once the header has been written, so later heartbeats append rather than truncate.
        /// </summary>
        private bool _hbStarted;
        /// <summary>
        /// A negative value means no heartbeat has been written yet, so the first one goes out at
        /// once.
        /// </summary>
        private float _hbClock = -1f;

        /// <summary>
        /// Started in OnEnable. Each is default (Valid false) if starting it threw.
        /// </summary>
        ProfilerRecorder _recBehaviour, _recPhysics, _recRender, _recAlloc;
        // Whether the heartbeat was asked for, and whether that has been checked yet.
        bool _hbAsked, _hbAskedRead;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Spawn()
        {
            // Skips spawning when an instance already exists, so only one sampler records.
            if (FindAnyObjectByType<SwingPerformanceTelemetry>()) return;
            var go = new GameObject("~SwingPerformanceTelemetry") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            go.AddComponent<SwingPerformanceTelemetry>();
        }

        void Awake()
        {
            // Assumes up to 90 rows a second: 60 s gives 5400 rows and 5 s gives 450, with a floor
            // of 64. At 144 fps, 5400 rows covers only 37.5 s.
            int cap = Mathf.Max(64, Mathf.CeilToInt(historySeconds * 90f));
            _buf     = new Row[cap];
            // Seeding with the current interval keeps the first smoothed fps from starting at the
            // 1e-5 clamp.
            _smoothedDt   = Time.unscaledDeltaTime;
            // Baseline, so the first row's gcCollections counts only collections since Awake.
            _lastGcCount  = System.GC.CollectionCount(0);
        }

        private static ProfilerRecorder Rec(ProfilerCategory category, string name)
        {
            try
            {
                // Capacity 1 with summed samples makes LastValue the whole previous frame's total.
                // A failed start falls through to default, which Ms reports as 0.
                return ProfilerRecorder.StartNew(category, name, 1,
                    ProfilerRecorderOptions.WrapAroundWhenCapacityReached | ProfilerRecorderOptions.SumAllSamplesInFrame);
            }
            catch
            {
                return default;
            }
        }

        void OnEnable()
        {
            // Recorders are restarted on every enable, which pairs with the disposal in OnDisable.
            _recBehaviour = Rec(ProfilerCategory.Scripts, "BehaviourUpdate");
            _recPhysics   = Rec(ProfilerCategory.Scripts, "PhysicsFixedUpdate");
            _recRender    = Rec(ProfilerCategory.Render,  "Camera.Render");
            _recAlloc     = Rec(ProfilerCategory.Memory,  "GC.Allocated In Frame");
        }

        void OnDisable()
        {
            // Default recorders from a failed start are not Valid and are skipped.
            if (_recBehaviour.Valid) _recBehaviour.Dispose();
            if (_recPhysics.Valid)   _recPhysics.Dispose();
            if (_recRender.Valid)    _recRender.Dispose();
            if (_recAlloc.Valid)     _recAlloc.Dispose();
        }

        void Update()
        {
            float dt = Time.unscaledDeltaTime;
            // Frames with a zero unscaled interval store no row and write no heartbeat. Key
            // handling still runs.
            if (dt > 0f)
            {
                // Smoothed frame rate with a 0.35 s time constant, independent of frame rate.
                float rate = 1f - Mathf.Exp(-dt / 0.35f);
                // The blend factor scales with dt, so smoothing takes the same wall-clock time at
                // any frame rate. At 60 fps it is about 0.047; at 30 fps it is about 0.091.
                _smoothedDt = Mathf.Lerp(_smoothedDt, dt, rate);

                // Bytes charged to THIS frame, and advances the last-frame mark.
                long total = 0L;
                var gcCount = System.GC.CollectionCount(0);
                long alloc = _lastTotalAlloc == 0 ? 0 : Math.Max(0, total - _lastTotalAlloc);
                _lastTotalAlloc = total;
                // Collections that happened since the previous sampled frame.
                int gcRun = gcCount - _lastGcCount;
                _lastGcCount = gcCount;

                int batches = 0, setPass = 0, draws = 0, tris = 0, verts = 0;

                var row = new Row
                {
                    t = Time.time, dt = dt,
                    fps = 1f / Mathf.Max(dt, 1e-5f),
                    smoothedFps = 1f / Mathf.Max(_smoothedDt, 1e-5f),

                    renderScale   = SwingRenderPath.RenderScale,
                    autoScale      = SwingRenderPath.AutoScale,
                    effectiveScale = SwingRenderPath.EffectiveRenderScale,

                    gcAllocBytes  = alloc,
                    gcCollections = gcRun,

                    batches      = batches,
                    setPassCalls = setPass,
                    drawCalls  = draws,
                    triangles  = tris,
                    vertices   = verts,
                    deferred    = SwingRenderPath.Deferred,
                };

                // Rebuilds the buffer if it is missing. This also resets the smoothed dt and the
                // GC baseline.
                if (_buf == null) Awake();
                _buf[_head] = row;
                // With 450 slots, the write after slot 449 goes to slot 0 and overwrites the
                // oldest row.
                _head = (_head + 1) % _buf.Length;
                if (_count < _buf.Length) _count++;

                WriteHeartbeat(row);
            }

            // The else means a dump takes priority if both keys are pressed in the same frame.
            if (Input.GetKeyDown(dumpKey)) Dump();
            else if (Input.GetKeyDown(clearKey))
            {
                // The old rows stay in the array but cannot be reached, because Dump reads only
                // _count rows starting at slot 0.
                _head = 0; _count = 0;
                Debug.Log("[SWING] PERF TELEMETRY cleared — buffer empty, take a clean run.");
            }
        }

        /// <summary>Last sampled value of a recorder, nanoseconds to milliseconds.</summary>
        private static double Ms(ProfilerRecorder r)
        {
            if (!r.Valid || r.LastValue <= 0L) return 0d;
            // For example, 2,500,000 ns becomes 2.5 ms.
            return r.LastValue * 1e-6;                              // stat value is nanoseconds.
        }

        /// <summary>Append the current frame, throttled to ~1 Hz, when the run-record marker
        /// file exists. The marker is checked once.</summary>
        private void WriteHeartbeat(Row r)
        {
            // The marker is checked once per instance. Creating it later in the run has no effect
            // on this instance.
            if (!_hbAskedRead)
            {
                _hbAskedRead = true;
                _hbAsked = File.Exists("Library/SwingRunRecord.on");
            }
            if (!_hbAsked) return;
            // Throttled on unscaled time, so a time scale of 0 does not stop heartbeats.
            if (_hbClock >= 0f && Time.unscaledTime - _hbClock < 1f) return;
            _hbClock = Time.unscaledTime;

            try
            {
                Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "PerfLogs"));
                string path = Path.Combine(Directory.GetCurrentDirectory(), HeartbeatFile);
                // The first heartbeat of each instance truncates live.csv and writes the header,
                // so each run starts a fresh file.
                if (!_hbStarted)
                {
                    _hbStarted = true;
                    File.WriteAllText(path,
                        "time,fps,ms,scriptsMs,physicsMs,renderMs,allocKB,batches,setPass,drawCalls,triangles,renderScale\n");
                }
                // Column order matches the header. The time is wall-clock HH:mm:ss, and allocKB is
                // integer-divided, so 3000 bytes becomes 2.
                File.AppendAllText(path,
                    string.Join(",", DateTime.Now.ToString("HH:mm:ss"), F(r.smoothedFps), F(r.dt * 1000f),
                        Ms(_recBehaviour).ToString("0.##", CultureInfo.InvariantCulture),
                        Ms(_recPhysics).ToString("0.##", CultureInfo.InvariantCulture),
                        Ms(_recRender).ToString("0.##", CultureInfo.InvariantCulture),
                        (_recAlloc.Valid ? _recAlloc.LastValue / 1024L : 0L).ToString(),
                        r.batches.ToString(), r.setPassCalls.ToString(), r.drawCalls.ToString(),
                        r.triangles.ToString(), F(r.effectiveScale)) + "\n");
            }
            catch { /* telemetry must never throw into the game */ }
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal point so commas stay field separators. For
        /// example, 59.87654 becomes "59.877".
        /// </summary>
        private static string F(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);

        private void Dump()
        {
            // An empty history writes neither the frame CSV nor the material census.
            if (_count == 0)
            {
                Debug.LogWarning("[SWING] PERF TELEMETRY empty — nothing to write.");
                return;
            }

            // Capacity is estimated at about 96 characters per row.
            var sb = new StringBuilder(_count * 96);
            sb.Append("t,dt,fps,smoothedFps,renderScale,autoScale,effectiveScale,")
              .Append("gcAllocBytes,gcCollections,batches,setPassCalls,drawCalls,triangles,vertices,deferred\n");

            // Before wrapping, rows sit in slots 0 to _count-1. After wrapping, the oldest is at
            // _head. With 450 slots and a head of 10, the order is 10 to 449, then 0 to 9.
            int start = _count < _buf.Length ? 0 : _head;
            for (int i = 0; i < _count; i++)
            {
                Row r = _buf[(start + i) % _buf.Length];
                sb.Append(F(r.t)).Append(',')
                  .Append(F(r.dt)).Append(',')
                  .Append(F(r.fps)).Append(',')
                  .Append(F(r.smoothedFps)).Append(',')
                  .Append(F(r.renderScale)).Append(',')
                  .Append(F(r.autoScale)).Append(',')
                  .Append(F(r.effectiveScale)).Append(',')
                  .Append(r.gcAllocBytes).Append(',')
                  .Append(r.gcCollections).Append(',')
                  .Append(r.batches).Append(',')
                  .Append(r.setPassCalls).Append(',')
                  .Append(r.drawCalls).Append(',')
                  .Append(r.triangles).Append(',')
                  .Append(r.vertices).Append(',')
                  .Append(r.deferred ? 1 : 0).Append('\n');
            }

            string dir = Path.Combine(Directory.GetCurrentDirectory(), "PerfLogs");
            string path;
            try
            {
                Directory.CreateDirectory(dir);
                // Named by time of day to the second, so two dumps within the same second write to
                // the same name.
                path = Path.Combine(dir, "perf_" + DateTime.Now.ToString("HHmmss") + ".csv");
                File.WriteAllText(path, sb.ToString());
            }
            catch (Exception e)
            {
                // If the working-directory write throws, the file goes to persistentDataPath
                // instead. The reassigned dir also sends the census there.
                dir = Application.persistentDataPath;
                path = Path.Combine(dir, "perf_" + DateTime.Now.ToString("HHmmss") + ".csv");
                File.WriteAllText(path, sb.ToString());
                Debug.LogWarning("[SWING] PERF TELEMETRY fell back to persistentDataPath: " + e.Message);
            }
            Debug.Log($"[SWING] PERF TELEMETRY WROTE {_count} rows -> {path}");

            DumpMaterialCensus(dir);
        }
        private void DumpMaterialCensus(string dir)
        {
            // Keyed by cleaned material name plus shader name. Holds slot count, distinct material
            // objects and summed triangles.
            var groups = new Dictionary<(string name, string shader), (int renderers, int instances, long tris)>();
            // Shared across all renderers, so each material object counts as an instance only
            // once, in the first group it reaches.
            var seen = new HashSet<Material>();

            foreach (var mr in FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                var mf = mr.GetComponent<MeshFilter>();
                long tris = 0;
                if (mf && mf.sharedMesh)
                {
                    var mesh = mf.sharedMesh;
                    // Triangles are index count / 3 per submesh. For example, submeshes of 36 and
                    // 12 indices give 16.
                    for (int s = 0; s < mesh.subMeshCount; s++)
                        tris += mesh.GetIndexCount(s) / 3;
                }
                // Each material slot counts its renderer and adds the renderer's whole triangle
                // count. A two-material renderer therefore adds its triangles to both groups.
                foreach (var m in mr.sharedMaterials)
                {
                    if (!m) continue;
                    var shaderName = m.shader ? m.shader.name : "(none)";

                    // Removing " (Instance)" groups runtime copies under their source name, while
                    // seen still counts them as separate instances.
                    var key = (m.name.Replace(" (Instance)", ""), shaderName);
                    // A new key yields the default (0, 0, 0). The tuple is a value copy, so it is
                    // stored back after updating.
                    groups.TryGetValue(key, out var g);
                    g.renderers += 1;
                    g.tris      += tris;
                    if (seen.Add(m)) g.instances += 1;
                    groups[key] = g;
                }
            }

            var sb = new StringBuilder();
            sb.Append("materialName,shader,renderers,uniqueMaterialInstances,totalTriangles\n");
            // Groups with the most distinct material instances come first.
            foreach (var kv in System.Linq.Enumerable.OrderByDescending(groups, g => g.Value.instances))
            {
                // Commas in names become semicolons so the columns stay aligned.
                sb.Append(kv.Key.name.Replace(",", ";")).Append(',')
                  .Append(kv.Key.shader.Replace(",", ";")).Append(',')
                  .Append(kv.Value.renderers).Append(',')
                  .Append(kv.Value.instances).Append(',')
                  .Append(kv.Value.tris).Append('\n');
            }

            var path = Path.Combine(dir, "perf_" + DateTime.Now.ToString("HHmmss") + "_materials.csv");
            File.WriteAllText(path, sb.ToString());
            Debug.Log($"[SWING] PERF TELEMETRY material census ({groups.Count} groups) -> {path}");
        }
    }
}
