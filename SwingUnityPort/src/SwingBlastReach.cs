using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The town answers a blast spread over frames.  <see cref="Reach"/> queues the lamps, signs, glass,
    /// props and ray-found windows in range, each due when the blast front, travelling at
    /// <see cref="Front"/> metres a second, would reach it; the driver runs the due jobs each frame up to a
    /// wall-clock budget.  Jobs queued while the queue runs wait for the next lap.
    /// </summary>
    public static class SwingBlastReach
    {
        /// <summary>
        /// Speed of the blast front in metres a second; a job d metres out is due d / 343 s after
        /// the blast, so 34.3 m waits 0.1 s.
        /// </summary>
        private const float Front = 343f;
        /// <summary>
        /// Wall-clock budget of one lap in milliseconds; anything past it is owed and paid off by
        /// skipping laps.
        /// </summary>
        private const float FrameMs = 2.5f;

        private struct Job
        {
            public float at, k;
            public Kind kind;
            public int i;
            public UnityEngine.Object o;
            public Vector3 from, p;
            public RaycastHit hit;       // Kind.Window: the ray hit that found it
        }
        private enum Kind : byte { Lamp, Beacon, Signal, Bulb, Sign, Fitting, CarPane, FlatPane, Prop, Window }
        private static readonly List<Job> _jobs = new List<Job>(256);
        private static readonly List<Job> _late = new List<Job>(16);   // made while the queue ran — taken next lap
        private static bool _running;

        /// <summary>
        /// Both files mask out layers 5, 6 and 30 from the default layers; the two masks are
        /// written alike and are kept in step by hand.
        /// </summary>
        private static readonly int Env = Physics.DefaultRaycastLayers & ~((1 << 5) | (1 << 6) | (1 << 30));
        private static readonly List<(int i, float d)> _ids = new List<(int, float)>(64);
        private static readonly List<(SwingCarGlass o, Vector3 at, float d)> _carPanes = new List<(SwingCarGlass, Vector3, float)>(64);
        private static readonly List<(SwingApartmentGlass o, Vector3 at, float d)> _flatPanes = new List<(SwingApartmentGlass, Vector3, float)>(32);

        /// <summary>
        /// Cap on jobs in one list; Put and the prop loops stop queueing past it, so a blast into a
        /// full queue breaks nothing more.
        /// </summary>
        private const int Most = 800;

        /// <summary>
        /// Breakables are reached out to 1.4 times the blast radius; props only within the plain
        /// radius.
        /// </summary>
        public const float RangeK = 1.4f;

        // The nearest windscreens that break, up to this many, get the heavy shatter; the rest the light one.
        private const int PanesWithPieces = 3;

        // Golden-angle spiral from straight up to a little below the horizon.
        private const int Rays = 96;

        /// <summary>
        /// Break chance is 1 out to half the reach and then falls linearly to 0 at the reach: with
        /// reach 14, d 10 gives 2 * (1 - 10/14) ≈ 0.57.
        /// </summary>
        private static float Chance(float d, float reach) => Mathf.Clamp01(2f * (1f - d / reach));

        public static void Reach(Vector3 at, float radius)
        {
            // Called before the zero-radius check, so hard glass is told of every blast, even one
            // of radius 0 or less.
            SwingHardGlass.Blast(at, radius * RangeK);

            if (radius <= 0f) return;
            float reach = radius * RangeK;
            float now = Time.time;
            // While Step is running, _jobs is being walked by index, so new jobs go to _late and
            // are merged after the lap.
            var into = _running ? _late : _jobs;
            // Kept to tell afterwards whether this blast queued anything at all.
            int was = into.Count;

            var L = SwingStreetLamps.Instance;
            if (L != null) { _ids.Clear(); L.InReach(at, reach, _ids); PutAll(into, Kind.Lamp, at, reach, now); }
            var B = SwingBeacons.Instance;
            if (B != null) { _ids.Clear(); B.InReach(at, reach, _ids); PutAll(into, Kind.Beacon, at, reach, now); }
            var S = SwingTrafficLights.Instance;
            if (S != null) { _ids.Clear(); S.InReach(at, reach, _ids); PutAll(into, Kind.Signal, at, reach, now); }

            _ids.Clear(); SwingWarehouseLamps.InReach(at, reach, _ids); PutAll(into, Kind.Bulb, at, reach, now);
            _ids.Clear(); SwingSignage.InReach(at, reach, _ids);        PutAll(into, Kind.Sign, at, reach, now);
            var AF = SwingApartmentLights.Instance;
            if (AF != null) { _ids.Clear(); AF.InReach(at, reach, _ids); PutAll(into, Kind.Fitting, at, reach, now); }

            // Windscreens nearest first, so the heavy shatters go to the closest ones.
            _ids.Clear();
            _carPanes.Clear();
            SwingCarGlass.InReach(at, reach, _carPanes);
            // Sorted by distance so the first PanesWithPieces panes that pass the chance roll get
            // the heavy shatter.
            _carPanes.Sort((a, b) => a.d.CompareTo(b.d));
            int pieces = PanesWithPieces;
            for (int n = 0; n < _carPanes.Count; n++)
                if (Put(into, Kind.CarPane, at, reach, now, _carPanes[n].d, pieces > 0 ? 1 : 0, _carPanes[n].o, _carPanes[n].at))
                    pieces--;
            _carPanes.Clear();

            _flatPanes.Clear();
            SwingApartmentGlass.InReach(at, reach, _flatPanes);
            for (int n = 0; n < _flatPanes.Count; n++)
                Put(into, Kind.FlatPane, at, reach, now, _flatPanes[n].d, 0, _flatPanes[n].o, _flatPanes[n].at);
            _flatPanes.Clear();

            // Props within the plain radius are woken and pushed; roofs are measured from their centre of mass.
            var landmarks = SwingStreetProp.All;
            for (int n = landmarks.Count - 1; n >= 0; n--)
            {
                var o = landmarks[n];
                if (o == null || o.body == null) continue;
                // Distance from the blast to the prop's surface, never below 0 when the blast is
                // inside its radius.
                float d = Mathf.Max(0f, (o.transform.position - at).magnitude - o.radius);
                if (d >= radius) continue;
                // Woken even when the queue is full and no push job is added.
                o.FarSleep(false);
                if (into.Count < Most) into.Add(new Job { at = now + d / Front, k = 1f - d / radius,
                                                          kind = Kind.Prop, o = o, from = at });
            }
            var roofs = SwingStreetProp.Roofs;
            for (int n = roofs.Count - 1; n >= 0; n--)
            {
                var o = roofs[n];
                if (o == null || o.body == null) continue;
                // Roofs use the body's centre of mass rather than the transform position.
                float d = Mathf.Max(0f, (o.body.worldCenterOfMass - at).magnitude - o.radius);
                if (d >= radius || into.Count >= Most) continue;
                into.Add(new Job { at = now + d / Front, k = 1f - d / radius,
                                   kind = Kind.Prop, o = o, from = at });
            }

            for (int i = 0; i < Rays; i++)
            {
                // t runs over the middle of each of the 96 slices; y falls from near 1 to about
                // -0.25, so the rays reach a little below the horizon.
                float t = (i + 0.5f) / Rays;
                float y = 1f - t * 1.25f;
                // Ring radius for height y, clamped so rounding never takes the square root of a
                // negative number.
                float r = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
                float a = i * 2.39996f + 1.3f;   // golden angle, offset
                var dir = new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
                if (!Physics.Raycast(at, dir, out var hit, reach, Env,
                                     QueryTriggerInteraction.Ignore)) continue;
                // The hit is stored, so the window is broken where the ray struck once its time
                // comes.
                Put(into, Kind.Window, at, reach, now, hit.distance, 0, null, dir, hit);
            }
            if (into.Count == was) return;     // nothing near enough to break — leave the queue alone

            // Only _jobs is sorted here; jobs put in _late are sorted when Step merges them.
            if (!_running) _jobs.Sort(_byTime);
            // The driver is made once and kept across scene loads; it switches itself off when the
            // queue empties and is switched on again here.
            if (_driver == null)
            {
                var host = new GameObject("~SwingBlastReach");
                UnityEngine.Object.DontDestroyOnLoad(host);
                _driver = host.AddComponent<SwingBlastReachDriver>();
            }
            _driver.enabled = true;
        }

        private static readonly Comparison<Job> _byTime = (a, b) => a.at.CompareTo(b.at);
        private static SwingBlastReachDriver _driver;
        private static double _owed;      // ms the last lap ran over — paid off before the next

        private static void PutAll(List<Job> into, Kind kind, Vector3 at, float reach, float now)
        {
            for (int n = 0; n < _ids.Count; n++)
                Put(into, kind, at, reach, now, _ids[n].d, _ids[n].i, null);
        }

        private static bool Put(List<Job> into, Kind kind, Vector3 at, float reach, float now,
                                float d, int i, UnityEngine.Object o, Vector3 p = default, RaycastHit hit = default)
        {
            if (into.Count >= Most || UnityEngine.Random.value >= Chance(d, reach)) return false;
            into.Add(new Job { at = now + d / Front, k = 1f - d / reach, kind = kind, i = i, o = o, from = at, p = p, hit = hit });
            return true;
        }

        /// <summary>
        /// One lap: the jobs whose time has come, until FrameMs of wall clock is spent.  Only the first job
        /// of a lap may be a heavy one.  Time spent past FrameMs is owed and paid off by skipping later laps.
        /// </summary>
        internal static bool Step()
        {
            // An empty queue forgives any debt, so the next blast starts fresh.
            if (_jobs.Count == 0) { _owed = 0; return false; }
            // A lap that is owed does no work and pays one budget; 6 ms over costs two or three
            // skipped laps.
            if (_owed > 0) { _owed -= FrameMs; return true; }
            float now = Time.time;
            long start = Stopwatch.GetTimestamp();
            // The budget converted to stopwatch ticks.
            long stop = (long)(FrameMs * 0.001 * Stopwatch.Frequency);
            int i = 0;
            _running = true;
            try
            {
                while (i < _jobs.Count && _jobs[i].at <= now)
                {
                    // The first due job always runs, so every lap makes progress; after it the
                    // time budget or a heavy pane ends the lap, leaving the pane first for the
                    // next one.
                    if (i > 0 && (Stopwatch.GetTimestamp() - start >= stop || Heavy(_jobs[i]))) break;
                    var j = _jobs[i++];
                    // A failing job is logged and still counted as done, so it is never retried
                    // and cannot stall the queue.
                    try { Run(j); }
                    catch (Exception e) { UnityEngine.Debug.LogException(e); }
                }
            }
            finally { _running = false; }
            double post = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            if (post > FrameMs) _owed = post - FrameMs;
            // Jobs that ran are removed in one go from the front, in the order they ran.
            if (i > 0) _jobs.RemoveRange(0, i);
            // Late jobs join only after the lap and are re-sorted, so due times stay in order.
            if (_late.Count > 0) { _jobs.AddRange(_late); _late.Clear(); _jobs.Sort(_byTime); }
            return _jobs.Count > 0;
        }

        /// <summary>
        /// Only windscreens given the heavy shatter, i is 1, count as heavy.
        /// </summary>
        private static bool Heavy(in Job j)
            => j.kind == Kind.CarPane && j.i != 0;

        /// <summary>Carries out one job.</summary>
        private static void Run(in Job j)
        {
            switch (j.kind)
            {
                case Kind.Lamp:    { var L = SwingStreetLamps.Instance;       if (L != null) L.BlastOut(j.i, j.from); break; }
                case Kind.Beacon:  { var B = SwingBeacons.Instance;           if (B != null) B.BlastOut(j.i, j.from); break; }
                case Kind.Signal:  { var S = SwingTrafficLights.Instance;     if (S != null) S.BlastOut(j.i, j.from); break; }
                case Kind.Bulb:    SwingWarehouseLamps.BlastOut(j.i, j.from);       break;
                case Kind.Sign:    SwingSignage.BlastOut(j.i, j.from, j.k);         break;
                case Kind.Fitting: { var AF = SwingApartmentLights.Instance;  if (AF != null) AF.BlastOut(j.i, j.from); break; }

                case Kind.CarPane:
                {
                    var glass = j.o as SwingCarGlass;
                    // The pane may have been destroyed or broken since it was queued; either way
                    // it is skipped.
                    if (glass == null || !glass.Intact) break;
                    var dir = j.p - j.from;
                    // Falls back to straight up when the pane sits at the blast point and the
                    // direction would not normalize.
                    glass.Shatter(j.p, dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up, j.i != 0);
                    break;
                }

                case Kind.FlatPane:
                {
                    var glass = j.o as SwingApartmentGlass;
                    if (glass != null) glass.Blasted(j.p, j.from);
                    break;
                }

                case Kind.Prop:
                {
                    var o = j.o as SwingStreetProp;
                    if (o != null) o.Blasted(j.from, j.k);
                    break;
                }

                case Kind.Window:
                {
                    var hit = j.hit;
                    // The hit's collider may have gone since the ray was cast.
                    if (hit.collider == null) break;
                    if (!SwingWindowBreak.TryBreak(j.hit, j.p)) break;
                    // No shatter sound when LastWasOpen is set after the break.
                    if (SwingWindowBreak.LastWasOpen) break;
                    hit = j.hit;
                    SwingSfx.WindowShatter(hit.point);
                    break;
                }
            }
        }
    }

    /// <summary>Runs one lap of <see cref="SwingBlastReach"/> a frame and switches off when the queue is empty.</summary>
    public sealed class SwingBlastReachDriver : MonoBehaviour
    {
        private void Update() { if (!SwingBlastReach.Step()) enabled = false; }
    }
}
