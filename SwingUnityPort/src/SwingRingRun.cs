/*
 * Loads a recorded flight (timed positions, with where each hand's web landed) from a Resources
 * text asset. From it, this builds glowing rings spaced by how sharply the line bends, web cue
 * targets, a start pad with a beam, and a ghost sphere, all under one root object. Update drives
 * three states: Idle waits for an interact press on the start pad, Running times the player, and
 * Results shows a scored card until dismissed. While Running, each frame's movement is tested
 * against the next two rings, the player's place in the recording is tracked to show cues and slow
 * time, and fresh web attachments are noted. Notes are saved as marks to a JSON file at each ring
 * taken and put back on the cues at the next build. Slow motion changes the global Time.timeScale
 * and fixedDeltaTime, which ResetSlow puts back on finish, quit, restart and destroy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;


namespace Swing.UnityPort
{
    /// <summary>
    /// Fly the recording. Find the start, take off, and take the rings one at a time while a
    /// ghost of the recorded run flies the same route. Web cues show where the recording shot
    /// its webs, time slows near them, and the run is scored, ranked and remembered.
    /// </summary>
    public sealed class SwingRingRun : MonoBehaviour
    {
        /// <summary>
        /// Pass distance for a ring and the divisor of its centring score; AddRing passes a literal
        /// 5 to Torus, so the mesh only matches this while both stay equal.
        /// </summary>
        private const float RingRadius = 5f;
        /// <summary>
        /// Tube thickness of each ring's torus mesh.
        /// </summary>
        private const float TubeRadius = 0.32f;
        /// <summary>
        /// Used three ways: the start pad's torus radius, the horizontal distance that counts as
        /// standing on the pad, and the emission strength of the next-ring material.
        /// </summary>
        private const float StartRadius = 3.2f;
        /// <summary>
        /// Ring spacing in metres on straight legs; BuildRings blends towards SpacingTight as the
        /// bend angle goes from 10 to 70 degrees.
        /// </summary>
        private const float SpacingLong = 42f;
        private const float SpacingTight = 16f;
        /// <summary>
        /// Distance from the next ring handed to SwingMissionRange.Stay each running frame.
        /// </summary>
        private const float OffRouteMetres = 320f;
        /// <summary>
        /// Time scale held while a web cue is pending; StepSlow eases towards it rather than
        /// jumping.
        /// </summary>
        private const float SlowScale = 0.25f;
        /// <summary>
        /// Also used as the upper limit on the corrected acceleration in InferCues, besides the
        /// distance the start marker shows from.
        /// </summary>
        private const float SignFrom = 400f;

        // Per sample: t, p, and optionally where a web from either hand lands. routeFile names a
        // TextAsset in Resources.
        public string routeFile = "RingRunPath";
        /// <summary>
        /// Base name of the marks: read as a JSON file under Application.dataPath/SWING/Resources
        /// when present, else as a Resources TextAsset, and always written to that file.
        /// </summary>
        public string hintsFile = "RingRunHints";
        public string title = "RING RUN";
        /// <summary>
        /// Forms the PlayerPrefs keys swing.&lt;key&gt;.bestTime and swing.&lt;key&gt;.bestScore,
        /// so two runs given the same key share their bests.
        /// </summary>
        public string key = "ringrun";

        // ----- Web prompts -----------------------------------------------------------------
        // A cue is an interval of the recording (wl/wr) with the point the web went to.
        private readonly List<WebCue> _cues = new List<WebCue>(64);
        /// <summary>
        /// Index of the first visible cue whose time has come (within 0.15 s), or -1; StepCues
        /// recomputes it every running frame.
        /// </summary>
        private int _cueNow = -1;

        /// <summary>
        /// Samples in file order; Sample and the cue search assume their times ascend.
        /// </summary>
        private readonly List<PathPoint> _path = new List<PathPoint>(1024);
        /// <summary>
        /// Every live instance, added in Awake and removed in OnDestroy; OwnsY, Running and Now
        /// scan it.
        /// </summary>
        public static readonly List<SwingRingRun> All = new List<SwingRingRun>();
        private readonly List<Ring> _rings = new List<Ring>(48);

        /// <summary>
        /// Group 1 is t, groups 2 to 4 the position, group 5 the rest of the object, ending at a
        /// brace followed by another {"t" or by the array's close. "t": and "p":[ must appear with
        /// no spaces, and numbers are plain digits and dots with no exponent.
        /// </summary>
        private static readonly Regex PointRx = new Regex("\\{\"t\":(-?[0-9.]+),\"p\":\\[(-?[0-9.]+),(-?[0-9.]+),(-?[0-9.]+)\\](.*?)\\}(?=,\\s*\\{\"t\"|\\s*\\])", RegexOptions.Singleline);
        /// <summary>
        /// Finds each "wl" or "wr" array inside a sample's remainder; Parse reads only entries 3 to
        /// 5 as the landing point.
        /// </summary>
        private static readonly Regex WebRx = new Regex("\"(wl|wr)\":\\[([^\\]]*)\\]");
        /// <summary>
        /// Reads back what SaveMarks writes: whitespace is allowed, but the keys must come in the
        /// order t, anchor, left.
        /// </summary>
        private static readonly Regex MarkRx = new Regex("\"t\":\\s*(-?[0-9.]+),\\s*\"anchor\":\\s*\\[\\s*(-?[0-9.]+),\\s*(-?[0-9.]+),\\s*(-?[0-9.]+)\\s*\\],\\s*\"left\":\\s*(true|false)");

        // ----- Slow-mo on the web cues -----------------------------------------------------
        // Approach a cue and time slows until the web is shot or the window closes.
        public static bool SlowMo = true;
        /// <summary>
        /// _slowCue is the cue slowing time now, _slowDone the last cue dealt with (searching
        /// resumes after it), _holdCue the cue whose web was caught while slowed; each is -1 for
        /// none.
        /// </summary>
        private int _slowCue = -1, _slowDone = -1, _holdCue = -1;
        /// <summary>
        /// _baseFixed keeps fixedDeltaTime from before the first change, and -1 means time was
        /// never touched, so ResetSlow then leaves it alone; _scaleNow is the eased scale.
        /// </summary>
        private float _baseFixed = -1f, _scaleNow = 1f;
        /// <summary>
        /// Unscaled time the current slowdown began, for the three-real-second limit.
        /// </summary>
        private float _slowStart;
        private bool _fired;

        /// <summary>
        /// Prompt buffer reused each frame by Post, which fills at most three entries.
        /// </summary>
        private readonly SwingAsk[] _asks = new SwingAsk[4];
        /// <summary>
        /// Result rows; Finish writes exactly eight, and Row drops anything past the end.
        /// </summary>
        private readonly SwingCardRow[] _rows = new SwingCardRow[8];
        /// <summary>
        /// The cached strings below are rebuilt only when the value they were made from changes, so
        /// the HUD does not allocate a new string each frame.
        /// </summary>
        private float _noteFor = -1f;
        private int _ringFor = -1, _gapFor = -1;
        private int _rowN;
        private string _rank, _note, _ringName, _gapText;

        /// <summary>
        /// Cleared at the top of each Update and set again on the pad, while running or on results,
        /// so it only holds for the current frame.
        /// </summary>
        private bool _owns;
        private State _state;
        private Transform _root, _startRing, _beam, _ghost;
        private Material _matNext, _matSoon, _matFar, _matStart, _matGhost;
        private SwingPlayerMotor _motor;
        private SwingInput _input;
        private SwingCameraRig _camRig;
        /// <summary>
        /// _lookedAt throttles the motor search; _t0 is the run's start in scaled time; _clock the
        /// elapsed run time; _holdY how long T has been held.
        /// </summary>
        private float _lookedAt, _t0, _clock, _holdY;
        /// <summary>
        /// Index of the ring to take next; it equals _rings.Count when the run is complete.
        /// </summary>
        private int _next;
        /// <summary>
        /// Player position last frame, the start of the swept ring test.
        /// </summary>
        private Vector3 _lastPos;
        private float _offFor;
        private string _rangeName;
        /// <summary>
        /// Time.time when Finish ran, aging the results card.
        /// </summary>
        private float _resultsAt;
        private bool _newBest;
        // Set once T is let go after Begin, so the press that started the run can't count as a tap.
        private bool _armed;

        private string BestTimeKey { get { return "swing." + key + ".bestTime"; } }
        private string BestScoreKey { get { return "swing." + key + ".bestScore"; } }
        public static SwingRingRun Instance { get; private set; }
        /// <summary>
        /// True when any instance claims this frame; it is only current after every instance's
        /// Update has run this frame.
        /// </summary>
        public static bool OwnsY { get { foreach (var c in All) if (c._owns) return true; return false; } }
        public static bool Running { get { foreach (var c in All) if (c._state == State.Running) return true; return false; } }

        /// <summary>The run begins here: the first recorded spot, moved by startOffset.</summary>
        public Vector3? Start0 { get { return _path.Count > 0 ? _path[0].p + startOffset : (Vector3?)null; } }
        public string Title { get { return title; } }
        /// <summary>
        /// A stored best time of 0 means never run; otherwise it is shown as m:ss.t through Clock.
        /// </summary>
        public string BestText { get { return PlayerPrefs.GetFloat(BestTimeKey, 0f) > 0f ? "best " + Clock(PlayerPrefs.GetFloat(BestTimeKey, 0f)) : "not run yet"; } }
        /// <summary>What the mission board sends you to. Null before the scene has loaded.</summary>
        public static Vector3? StartPoint { get { return Instance != null ? Instance.Start0 : null; } }
        /// <summary>
        /// Added to the first sample to give the start pad; PlaceBeside overwrites it.
        /// </summary>
        public Vector3 startOffset;

        // ----- Beside the first point ------------------------------------------------------
        // The start is moved to ground next to wherever the route begins: the first of four
        // compass points with ground at about the same height. Only the start moves — the
        // rings, the line and the ghost stay on the recording.
        public bool besideFirst;
        /// <summary>
        /// Rotates which compass direction is tried first: 0 starts with right, 1 left, 2 forward,
        /// 3 back, then the list wraps.
        /// </summary>
        public int besideSlot;
        /// <summary>
        /// Set only when real ground was found, so the fallback placement leaves it false and
        /// Update tries again when the player comes near.
        /// </summary>
        private bool _besidePlaced;

        /// <summary>
        /// For each direction in turn, tries 8, 6.5 and 5 m out, casting down from 4 m above over 8
        /// m, so ground from 4 m above the first sample to 4 m below it is found; the hit counts
        /// only within 0.8 m of that sample's height. With besideSlot 2 the order is forward, back,
        /// right, left.
        /// </summary>
        private void PlaceBeside()
        {
            if (!besideFirst || _path.Count == 0 || _besidePlaced) return;
            Vector3 roof = _path[0].p;
            var dirs = new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
            for (int n = 0; n < dirs.Length; n++)
            {
                Vector3 dir = dirs[(n + besideSlot) % dirs.Length];
                for (float road = 8f; road >= 5f; road -= 1.5f)
                {
                    RaycastHit hit;
                    // All layers, triggers ignored; the first ground hit wins.
                    if (Physics.Raycast(roof + dir * road + Vector3.up * 4f, Vector3.down, out hit, 8f, ~0, QueryTriggerInteraction.Ignore)
                        && Mathf.Abs(hit.point.y - roof.y) < 0.8f)
                    {
                        startOffset = hit.point - roof;
                        _besidePlaced = true;
                        MoveStart();
                        return;
                    }
                }
            }
            // No flag is set here, so this 6 m sideways spot stands only until a later call finds
            // ground.
            startOffset = new Vector3(6f, 0f, 0f);   // nothing flat to stand on
            MoveStart();
        }

        /// <summary>Put the start pad and beam where startOffset says.</summary>
        private void MoveStart()
        {
            // The pad sits 0.08 m up, clear of the surface, and the beam is centred 30 m above the
            // start.
            if (_path.Count == 0) return;
            Vector3 s0 = _path[0].p + startOffset;
            if (_startRing) _startRing.position = s0 + Vector3.up * 0.08f;
            if (_beam) _beam.position = s0 + Vector3.up * 30f;
        }

        /// <summary>Where the recording was at a given time.</summary>
        public bool GhostAt(float t, out Vector3 at) { return Sample(t, out at); }

        /// <summary>
        /// Only the first instance becomes Instance, so StartPoint and UseRoute act on it alone.
        /// </summary>
        private void Awake() { if (Instance == null) Instance = this; All.Add(this); }

        /// <summary>
        /// ResetSlow here puts the global time scale back if the object goes away during a
        /// slowdown.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            All.Remove(this);
            ResetSlow();
        }
        // name -> baked mesh, shared across runs
        private static readonly Dictionary<string, Mesh> _torus = new Dictionary<string, Mesh>();
        private Material _matCue, _matCueNow;

        /// <summary>
        /// Index of the sample nearest the player, the centre of the next frame's nearest-sample
        /// search.
        /// </summary>
        private int _tauIdx;
        private float _tau;            // where you are in the recording now (s)

        /// <summary>Length of the recorded run in seconds.</summary>
        private float RecordedSeconds { get { return _path.Count > 0 ? _path[_path.Count - 1].t : 0f; } }
        /// <summary>
        /// A route needs at least two samples; otherwise the component disables itself. PlaceBeside
        /// runs before BuildRings so the pad and beam are made at the moved start.
        /// </summary>
        private void Start()
        {
            Load();
            if (_path.Count < 2)
            {
                Debug.LogWarning("[SWING] ring run · no recorded path (Resources/RingRunPath.json)");
                enabled = false;
                return;
            }
            PlaceBeside();
            BuildRings();
            Debug.Log(string.Format("[SWING] ring run ({0}) · {1} rings over {2:0} m, par {3} (the recorded run), start at {4}",
                title, _rings.Count, RouteLength(), Clock(RecordedSeconds), _path[0].p));
        }

        /// <summary>
        /// A missing asset leaves the path empty, which Start treats as no route.
        /// </summary>
        private void Load()
        {
            var asset = Resources.Load<TextAsset>(routeFile);
            if (asset != null) Parse(asset.text);
        }

        /// <summary>
        /// Each match becomes one sample. Web arrays with fewer than six entries are skipped, and a
        /// second array of the same hand in one sample overwrites the first.
        /// </summary>
        private void Parse(string text)
        {
            _path.Clear();
            foreach (Match m in PointRx.Matches(text))
            {
                // float.Parse with the invariant culture; the pattern lets through strings such as
                // 1.2.3, which would throw here.
                float F(int i) { return float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture); }
                var pt = new PathPoint { t = F(1), p = new Vector3(F(2), F(3), F(4)) };
                foreach (Match w in WebRx.Matches(m.Groups[5].Value))
                {
                    string[] parts = w.Groups[2].Value.Split(',');
                    if (parts.Length < 6) continue;
                    var end = new Vector3(float.Parse(parts[3], CultureInfo.InvariantCulture),
                                          float.Parse(parts[4], CultureInfo.InvariantCulture),
                                          float.Parse(parts[5], CultureInfo.InvariantCulture));
                    if (w.Groups[1].Value == "wl") { pt.hasL = true; pt.endL = end; }
                    else { pt.hasR = true; pt.endR = end; }
                }
                _path.Add(pt);
            }
        }

        /// <summary>Replaces the route in play. A run in progress is dropped, not re-timed.</summary>
        public static void UseRoute(string text)
        {
            // Acts only on Instance. A run in progress ends silently, and destroying the root
            // takes every ring, cue, pad, beam and ghost with it because Part parents them all
            // there.
            var r = Instance;
            if (r == null) return;
            if (r._state != State.Idle) r.Quit("new route", false);
            r.Parse(text);
            if (r._root) Destroy(r._root.gameObject);
            r._rings.Clear();
            r._cues.Clear();
            // Cleared so the next Begin moves cues onto surfaces again for the new route.
            r._planted = false;
            // With fewer than two samples the old visuals are gone and none are built; Update then
            // returns early.
            if (r._path.Count < 2) return;
            r.enabled = true;
            r.BuildRings();
            Debug.Log(string.Format("[SWING] ring run · new route: {0} rings, {1} web hints over {2:0} m", r._rings.Count, r._cues.Count, r.RouteLength()));
        }

        /// <summary>
        /// Sum of straight segment lengths between samples, used only in log lines.
        /// </summary>
        private float RouteLength()
        {
            float t = 0f;
            for (int i = 1; i < _path.Count; i++) t += (_path[i].p - _path[i - 1].p).magnitude;
            return t;
        }

        /// <summary>Where the recorded player was at time t, interpolated between samples.</summary>
        private bool Sample(float t, out Vector3 at)
        {
            at = Vector3.zero;
            if (_path.Count == 0) return false;
            if (t <= _path[0].t) { at = _path[0].p; return true; }
            for (int i = 1; i < _path.Count; i++)
            {
                if (_path[i].t >= t)
                {
                    float f = Mathf.InverseLerp(_path[i - 1].t, _path[i].t, t);
                    at = Vector3.Lerp(_path[i - 1].p, _path[i].p, f);
                    return true;
                }
            }
            at = _path[_path.Count - 1].p; return true;
        }

        /// <summary>
        /// Direction from three samples behind to three ahead, clamped at the ends, so
        /// single-sample jitter does not tilt the rings; a zero-length span falls back to world
        /// forward. At index 1 it spans samples 0 and 4.
        /// </summary>
        private Vector3 Tangent(int i)
        {
            int a = Mathf.Max(0, i - 3), b = Mathf.Min(_path.Count - 1, i + 3);
            Vector3 d = _path[b].p - _path[a].p;
            return d.sqrMagnitude > 0.0001f ? d.normalized : Vector3.forward;
        }

        /// <summary>
        /// Closest approach to c along the move from a (last frame) to b (this frame), so fast
        /// flight can't skip through a ring between two frames.
        /// </summary>
        /// <param name="crossed">Whether the closest point lies within the move, or the move
        /// ends close to c.</param>
        private static float SegmentPointDistance(Vector3 a, Vector3 b, Vector3 c, out bool crossed)
        {
            // f is c's projection onto the move as a 0..1 fraction, and the return value is the
            // distance from c to that closest point. For a = (0,0,-2), b = (0,0,2), c = (1,0,0): f
            // = 0.5, distance 1, crossed. A move of no length measures from a and counts as
            // crossed only by the 3 m rule.
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            float f = len > 1e-6f ? Mathf.Clamp01(Vector3.Dot(c - a, ab) / len) : 0f;
            crossed = len > 1e-6f && Vector3.Dot(c - a, ab) >= 0f && Vector3.Dot(c - b, ab) <= 0f;
            // Ending within 3 m of the centre also counts, so hovering at a ring takes it as long
            // as the distance stays under RingRadius.
            if (!crossed && (c - b).magnitude < 3f) crossed = true;
            return (a + ab * f - c).magnitude;
        }
        // ----- Build ---------------------------------------------------------------------

        /// <summary>Ring density by the shape of the line: sparse on straight legs, close
        /// together through bends.</summary>
        private void BuildRings()
        {
            // travelled is distance from the start; since is distance from the last ring dropped.
            // A ring goes down once since reaches the wanted spacing, and at the final sample
            // whenever more than 8 m have passed since the last one.
            Materials();
            _root = new GameObject("RingRun").transform;
            _root.SetParent(transform, false);

            float travelled = 0f, since = 0f;
            for (int i = 1; i < _path.Count; i++)
            {
                float d = (_path[i].p - _path[i - 1].p).magnitude;
                travelled += d;
                since += d;
                // since keeps growing through these first 18 m, so a ring can appear right at 18 m
                // only where the wanted spacing is that short, as in a tight bend.
                if (travelled < 18f) continue;     // never ring your own starting point
                // Angle between the line's direction six samples back and six ahead. Worked
                // example: 40 degrees gives InverseLerp(10,70,40) = 0.5, so want = Lerp(42,16,0.5)
                // = 29 m.
                float bend = Vector3.Angle(Tangent(Mathf.Max(0, i - 6)), Tangent(Mathf.Min(_path.Count - 1, i + 6)));
                float want = Mathf.Lerp(SpacingLong, SpacingTight, Mathf.InverseLerp(10f, 70f, bend));
                bool last = i == _path.Count - 1;
                if (since < want && !(last && since > 8f)) continue;
                AddRing(i);
                since = 0f;
            }
            // The torus is built in the XY plane, so 90 degrees about X lays the start ring flat
            // on the ground.
            _startRing = Part("Start", Torus(StartRadius, 0.2f), _matStart, _path[0].p + startOffset + Vector3.up * 0.08f, Quaternion.Euler(90f, 0f, 0f));
            _beam = Part("Beam", SwingPrimitives.Cylinder, _matStart, _path[0].p + startOffset + Vector3.up * 30f, Quaternion.identity);
            _beam.localScale = new Vector3(0.6f, 30f, 0.6f);

            // The ghost starts on the recording's first point, not on the moved start.
            _ghost = Part("Ghost", SwingPrimitives.Sphere, _matGhost, _path[0].p, Quaternion.identity);
            _ghost.localScale = Vector3.one * 1.1f;
            SwingReplay.Keep(_ghost);
            _ghost.gameObject.SetActive(false);
            BuildCues();
            // Rings and cues hidden, pad and beam shown, ready for Idle.
            ShowRings(false);
        }

        /// <summary>
        /// A cue on every interval of wl/wr, on the point that web landed. Without any, cues
        /// are inferred from the shape of the flight; marked spots are applied on top.
        /// </summary>
        private void BuildCues()
        {
            // For each hand, finds each unbroken stretch of samples with that web flag. The loop
            // runs one past the end so a stretch reaching the final sample still closes. The cue
            // spans the first to the last sample's time and aims at the last sample's landing
            // point; stretches under 0.15 s, or landing within 4 m of where they started, are
            // skipped.
            for (int hand = 0; hand < 2; hand++)
            {
                bool left = hand == 0;
                int open = -1;
                for (int i = 0; i <= _path.Count; i++)
                {
                    bool on = i < _path.Count && (left ? _path[i].hasL : _path[i].hasR);
                    if (on && open < 0) open = i;
                    if (on || open < 0) continue;
                    int close = i - 1;
                    float t = _path[open].t, release = _path[close].t;
                    Vector3 anchor = left ? _path[close].endL : _path[close].endR;
                    if (release - t >= 0.15f && (anchor - _path[open].p).magnitude > 4f) AddCue(t, release, anchor, left, _path[open].p);
                    open = -1;
                }
            }
            // Inference runs only when the recorded webs gave no cue. Marks apply either way, and
            // the sort by time is needed because StepSlow stops at the first cue too far ahead.
            if (_cues.Count == 0) InferCues();
            ApplyMarks();
            _cues.Sort((x, y) => x.t.CompareTo(y.t));
        }

        // ----- Marking the spots -------------------------------------------------------
        // Where the player attaches a web during a run is noted, committed when the next ring
        // is taken, saved to the hints file, and put on the cue nearest it in time.
        private struct Mark { public float t; public Vector3 anchor; public bool left; }
        /// <summary>
        /// Committed marks, kept sorted by time and mirrored to the file by SaveMarks.
        /// </summary>
        private readonly List<Mark> _marks = new List<Mark>();
        private readonly List<Mark> _pendingMarks = new List<Mark>();   // heard, not yet on the cues

        /// <summary>
        /// Loading prefers this file over the Resources asset of the same name.
        /// </summary>
        private string MarksFile { get { return Path.Combine(Application.dataPath, "SWING", "Resources", hintsFile + ".json"); } }

        /// <summary>
        /// Reads the file if it exists, else the Resources asset; with neither, the list stays
        /// empty.
        /// </summary>
        private void LoadMarks()
        {
            _marks.Clear();
            string text = null;
            if (File.Exists(MarksFile)) text = File.ReadAllText(MarksFile);
            else { var a = Resources.Load<TextAsset>(hintsFile); if (a != null) text = a.text; }
            if (string.IsNullOrEmpty(text)) return;
            foreach (Match m in MarkRx.Matches(text))
            {
                float F(int i) { return float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture); }
                _marks.Add(new Mark { t = F(1), anchor = new Vector3(F(2), F(3), F(4)), left = m.Groups[5].Value == "true" });
            }
        }

        /// <summary>
        /// Writes every mark with up to three decimals in the invariant culture, in the layout
        /// MarkRx reads. A failed write is only logged; the marks in memory stay as they are.
        /// </summary>
        private void SaveMarks()
        {
            var sb = new StringBuilder("{\n  \"hints\": [\n");
            for (int i = 0; i < _marks.Count; i++)
            {
                var k = _marks[i];
                sb.Append("    {\"t\": ").Append(k.t.ToString("0.###", CultureInfo.InvariantCulture))
                  .Append(", \"anchor\": [").Append(k.anchor.x.ToString("0.###", CultureInfo.InvariantCulture))
                  .Append(", ").Append(k.anchor.y.ToString("0.###", CultureInfo.InvariantCulture))
                  .Append(", ").Append(k.anchor.z.ToString("0.###", CultureInfo.InvariantCulture))
                  .Append("], \"left\": ").Append(k.left ? "true" : "false").Append('}')
                  .Append(i < _marks.Count - 1 ? ",\n" : "\n");
            }
            sb.Append("  ]\n}\n");
            try { File.WriteAllText(MarksFile, sb.ToString()); }
            catch (Exception e) { Debug.LogWarning("[SWING] ring run · could not save marks: " + e.Message); }
        }

        /// <summary>Notes where each hand attaches a web. Held as pending until the next ring
        /// is taken (CommitMarks).</summary>
        private void WatchWebs()
        {
            if (_webs == null && _motor != null)
                _webs = _motor.GetComponent<SwingWebSystem>();
            if (_webs == null) return;
            bool left = _webs.leftHand.attached, right = _webs.rightHand.attached;
            if (left && !_wasL) _pendingMarks.Add(new Mark { t = _tau, anchor = _webs.leftHand.anchor, left = true });
            if (right && !_wasR) _pendingMarks.Add(new Mark { t = _tau, anchor = _webs.rightHand.anchor, left = false });
            _wasL = left; _wasR = right;
        }
        /// <summary>
        /// Found once from the motor and then reused.
        /// </summary>
        private SwingWebSystem _webs;
        private bool _wasL, _wasR;

        /// <summary>Puts the pending spots on the marks and the cues, replacing any mark within
        /// a second and a half of each, and saves them.</summary>
        private void CommitMarks()
        {
            if (_pendingMarks.Count == 0) return;
            foreach (Mark k in _pendingMarks)
            {
                int old = _marks.FindIndex(x => Mathf.Abs(x.t - k.t) < 1.5f);
                if (old >= 0) _marks[old] = k; else _marks.Add(k);
                PlaceMark(k);
            }
            _marks.Sort((x, y) => x.t.CompareTo(y.t));
            // PlaceMark may change a cue's time or add a cue, so the time order StepSlow needs is
            // restored.
            _cues.Sort((x, y) => x.t.CompareTo(y.t));
            Debug.Log(string.Format("[SWING] ring run · marked {0} web spot(s) — {1} marked on this route", _pendingMarks.Count, _marks.Count));
            _pendingMarks.Clear();
            SaveMarks();
        }

        /// <summary>A written spot lands on the cue nearest it in time (or makes one), and
        /// replaces whatever was there.</summary>
        private void ApplyMarks()
        {
            LoadMarks();
            foreach (Mark k in _marks) PlaceMark(k);
        }

        /// <summary>Put one spot on the cue it belongs on, or make one where there was none.</summary>
        private void PlaceMark(Mark k)
        {
            int near = -1; float best = 1.5f;
            for (int i = 0; i < _cues.Count; i++)
            {
                float d = Mathf.Abs(_cues[i].t - k.t);
                if (d < best) { best = d; near = i; }
            }
            Sample(k.t, out Vector3 at);
            Vector3 away = at - k.anchor;
            // LookRotation needs a non-zero direction.
            if (away.sqrMagnitude < 1e-4f) away = Vector3.up;
            if (near >= 0)
            {
                WebCue c = _cues[near];
                c.anchor = k.anchor;
                c.left = k.left;
                c.t = k.t;
                c.release = Mathf.Max(c.release, k.t + 0.5f);
                c.tf.SetPositionAndRotation(k.anchor + away.normalized * 0.08f, Quaternion.LookRotation(away.normalized));
                if (c.label != null) c.label.text = "SHOOT HERE NOW";
                c.marked = true;
                _cues[near] = c;
            }
            else
            {
                AddCue(k.t, k.t + 1.5f, k.anchor, k.left, at);
                WebCue c = _cues[_cues.Count - 1];
                c.marked = true;
                _cues[_cues.Count - 1] = c;
            }
        }

        // ----- The run -------------------------------------------------------------------

        /// <summary>
        /// Cues from the shape of the flight when the route carries no web data: the path is
        /// sampled every tenth of a second, and where the acceleration (gravity taken out)
        /// bends the line hard enough for long enough, a cue goes on the median anchor of
        /// that stretch, on the side it pulls towards.
        /// </summary>
        private void InferCues()
        {
            const float DT = 0.1f;
            var pos = new List<Vector3>();
            var tt = new List<float>();
            for (float t = 0f; t <= RecordedSeconds; t += 0.1f) { Sample(t, out Vector3 q); pos.Add(q); tt.Add(t); }
            int start = -1;
            var gathered = new List<Vector3>();
            for (int i = 1; i < pos.Count; i++)
            {
                bool aim = false;
                Vector3 anchor = default;
                // The final sample has no neighbour after it, so it never qualifies, which closes
                // any stretch still open.
                if (i < pos.Count - 1)
                {
                    Vector3 acc = (pos[i + 1] - 2f * pos[i] + pos[i - 1]) / (DT * DT);
                    Vector3 vel = (pos[i + 1] - pos[i - 1]) / (2f * DT);
                    Vector3 peeled = acc + Vector3.up * 27f;
                    Vector3 sideways = peeled - Vector3.Project(peeled, vel.sqrMagnitude > 1e-3f ? vel.normalized : Vector3.up);
                    aim = peeled.y > 10f && peeled.magnitude > 20f && peeled.magnitude < SignFrom && vel.magnitude > 8f;
                    if (aim && sideways.magnitude > 1f) anchor = pos[i] + peeled.normalized * Mathf.Clamp(vel.sqrMagnitude / sideways.magnitude, 8f, 120f);
                    else aim = false;
                }
                if (aim) { if (start < 0) start = i; gathered.Add(anchor); continue; }
                if (start < 0) continue;
                // A stretch needs at least two qualifying samples, about 0.2 s.
                if (i - start >= 2)
                {
                    // Anchors sorted by height; the middle one is taken as the cue's anchor.
                    gathered.Sort((x, y) => x.y.CompareTo(y.y));
                    Vector3 centre = gathered[gathered.Count / 2];
                    Vector3 a = pos[Mathf.Max(0, start - 1)], b = pos[Mathf.Min(pos.Count - 1, start + 1)];
                    // Cross(up, heading) points to the heading's right, so a negative dot means
                    // the anchor lies to the left.
                    bool left = Vector3.Dot(Vector3.Cross(Vector3.up, b - a), centre - a) < 0f;
                    // The cue opens 0.2 s before the stretch (never before zero) and closes at its
                    // last qualifying sample.
                    AddCue(Mathf.Max(0f, tt[start] - 0.2f), tt[i - 1], centre, left, a);
                    // Tells SettleInferred these cues still need moving onto surfaces.
                    _inferred = true;
                }
                start = -1; gathered.Clear();
            }
        }
        private bool _inferred;
        /// <summary>
        /// Per run: rings taken, rings skipped, and the score before the time bonus.
        /// </summary>
        private int _hit, _missed, _points;
        /// <summary>
        /// Sum of each taken ring's 0..1 centring, averaged in Finish.
        /// </summary>
        private float _accSum;
        private bool _planted;

        /// <summary>
        /// Once, at the start of a run: a cue whose line of sight from the recording hits
        /// something within three metres of its anchor is moved onto that surface.
        /// </summary>
        private void Plant()
        {
            if (_planted) return;
            _planted = true;
            for (int i = 0; i < _cues.Count; i++)
            {
                var c = _cues[i];
                Sample(c.t, out Vector3 at);
                Vector3 d = c.anchor - at;
                float dist = d.magnitude;
                if (dist < 0.5f) continue;
                if (!Physics.Raycast(at, d / dist, out RaycastHit h, dist + 3f, ~0, QueryTriggerInteraction.Ignore))
                    continue;
                if (_motor != null && h.transform.IsChildOf(_motor.transform)) continue;
                if ((h.point - c.anchor).magnitude >= 3f) continue;
                c.tf.SetPositionAndRotation(h.point + h.normal * 0.06f, Quaternion.LookRotation(h.normal));
            }
        }

        /// <summary>
        /// Inferred cues that are not marked are moved onto the first surface the line from
        /// the recording towards them hits (ignoring the player), then Plant runs.
        /// </summary>
        private void SettleInferred()
        {
            if (!_inferred) { Plant(); return; }
            for (int i = 0; i < _cues.Count; i++)
            {
                var c = _cues[i];
                if (c.marked) continue;
                Sample(c.t, out Vector3 at);
                Vector3 away = c.anchor - at;
                if (away.sqrMagnitude < 1f) continue;
                if (Physics.Raycast(at, away.normalized, out RaycastHit h, away.magnitude * 1.4f, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (_motor != null && h.transform.IsChildOf(_motor.transform)) continue;
                    c.anchor = h.point;
                    c.tf.SetPositionAndRotation(h.point + h.normal * 0.08f, Quaternion.LookRotation(h.normal));
                    _cues[i] = c;
                }
            }
            _inferred = false;
            Plant();
        }
        /// <summary>
        /// The ring sits 0.06 m off the anchor towards from and faces back along that line. A
        /// flattened disc is parented inside it and a label placed 1.9 m above in its local space;
        /// the label stays empty until StepCues writes the countdown. r is the ring's renderer,
        /// whose material StepCues swaps.
        /// </summary>
        private void AddCue(float t, float release, Vector3 anchor, bool left, Vector3 from)
        {
            Vector3 away = from - anchor;
            if (away.sqrMagnitude < 1e-4f) away = Vector3.up;
            var tf = Part("WebHint", Torus(0.95f, 0.09f), _matCue, anchor + away.normalized * 0.06f, Quaternion.LookRotation(away.normalized));
            var disc = Part("WebHintDisc", SwingPrimitives.Cylinder, _matCue, anchor, Quaternion.identity);
            disc.SetParent(tf, false);
            disc.localPosition = Vector3.zero; disc.localRotation = Quaternion.Euler(90f, 0f, 0f);
            disc.localScale = new Vector3(1.3f, 0.01f, 1.3f);   // the target itself, not a ring around it
            var labelGo = new GameObject("WebHintLabel");
            labelGo.transform.SetParent(tf, false);
            labelGo.transform.localPosition = new Vector3(0f, 1.9f, 0f);
            var tm = labelGo.AddComponent<TextMesh>();
            tm.text = ""; tm.fontSize = 96; tm.characterSize = 0.09f;
            tm.anchor = TextAnchor.MiddleCenter; tm.alignment = TextAlignment.Center; tm.fontStyle = FontStyle.Bold;
            tm.color = Color.white;
            _cues.Add(new WebCue { t = t, release = release, anchor = anchor, left = left, tf = tf, r = tf.GetComponent<Renderer>(), label = tm });
        }
        /// <summary>
        /// Faces along the path's direction so the opening lies across the line of flight; ring
        /// names count from 1, and t is the recording's time there, used for on-time scoring and
        /// the ghost gap.
        /// </summary>
        private void AddRing(int i)
        {
            Vector3 f = Tangent(i);
            int n = _rings.Count + 1;
            var tf = Part("Ring" + n, Torus(5f, TubeRadius), _matFar, _path[i].p, Quaternion.LookRotation(f));
            _rings.Add(new Ring { at = _path[i].p, facing = f, t = _path[i].t, tf = tf, r = tf.GetComponent<Renderer>() });
        }
        /// <summary>
        /// Every part goes under _root, so destroying the root clears the lot; mesh and material
        /// are shared, not copied.
        /// </summary>
        private Transform Part(string name, Mesh mesh, Material m, Vector3 at, Quaternion rot)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(_root, false);
            go.transform.SetPositionAndRotation(at, rot);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        /// <summary>
        /// Makes new materials on every build; the next ring's glow strength reuses the StartRadius
        /// value.
        /// </summary>
        private void Materials()
        {
            Color swing = SwingAbilityWheel.ColourOf("SWING");
            _matNext = Glow("RingNext", swing, StartRadius);
            _matSoon = Glow("RingSoon", swing, 1.2f);
            _matFar = Glow("RingFar", swing * 0.5f, 0.35f);
            _matStart = Glow("RingStart", swing, 2f);
            _matGhost = Glow("RingGhost", new Color(1f, 0.35f, 0.4f), 2.6f);
            _matCue = Glow("WebHint", new Color(0.92f, 0.95f, 1f), 1.8f);
            _matCueNow = Glow("WebHintNow", new Color(1f, 1f, 1f), 4f);
        }
        /// <summary>
        /// Standard shader with emission turned on at the colour times the strength.
        /// </summary>
        private static Material Glow(string name, Color c, float emission)
        {
            var m = new Material(Shader.Find("Standard")) { name = name, color = c };
            m.SetFloat("_Glossiness", 0.6f);
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", c * emission);
            return m;
        }
        /// <summary>A torus in the XY plane, built once per size.</summary>
        private static Mesh Torus(float R, float r)
        {
            string key = R.ToString("F3") + "/" + r.ToString("F3");
            if (_torus.TryGetValue(key, out Mesh cached) && cached) return cached;
            const int seg = 48, side = 10;
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var tris = new List<int>();
            for (int i = 0; i <= seg; i++)
            {
                float a = i / (float)seg * Mathf.PI * 2f;
                Vector3 ring = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                for (int j = 0; j <= side; j++)
                {
                    float b = j / (float)side * Mathf.PI * 2f;
                    // Each normal blends the outward direction around the ring with the ring's
                    // axis (z) as the tube is swept.
                    Vector3 n = ring * Mathf.Cos(b) + Vector3.forward * Mathf.Sin(b);
                    verts.Add(ring * R + n * r);
                    norms.Add(n);
                }
            }
            for (int i = 0; i < seg; i++) for (int j = 0; j < side; j++)
            {
                int a = i * (side + 1) + j, bI = a + side + 1;
                tris.Add(a); tris.Add(a + 1); tris.Add(bI);
                tris.Add(a + 1); tris.Add(bI + 1); tris.Add(bI);
            }
            var mesh = new Mesh { name = "RingTorus" };
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            _torus[key] = mesh;
            return mesh;
        }

        /// <summary>
        /// Looks for the motor at most every half second of real time. With no motor, or the HUD
        /// suppressed, a running run ends without a log line. Post runs after the state step so the
        /// HUD shows this frame's result.
        /// </summary>
        private void Update()
        {
            _owns = false;
            if (_path.Count < 2) return;
            if (!_motor && Time.unscaledTime - _lookedAt > 0.5f)
            {
                _lookedAt = Time.unscaledTime;
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor) _input = _motor.GetComponent<SwingInput>();
            }
            if (!_motor || SwingHomeScreen.HudSuppressed)
            {
                if (_state == State.Running) Quit("", false);
                return;
            }
            Vector3 p = _motor.transform.position;
            switch (_state)
            {
                case State.Idle:
                    Pulse(_startRing, 1f);
                    // Compared squared: within 250 m of the first sample, a start that did not
                    // find ground tries again.
                    if (besideFirst && !_besidePlaced && (p - _path[0].p).sqrMagnitude < 250f * 250f) PlaceBeside();
                    Vector3 s0 = _path[0].p + startOffset;
                    // On the pad means less than StartRadius away horizontally and within 3 m in
                    // height, and not driving.
                    bool onPad = Flat(p - s0) < StartRadius && Mathf.Abs(p.y - s0.y) < 3f && !SwingDriver.Active;
                    _owns = onPad;
                    if (onPad && _input != null && _input.InteractPressed) Begin();
                    break;
                case State.Running:
                    StepRun(p);
                    break;
                case State.Results:
                    _owns = true;
                    float age = Time.time - _resultsAt;
                    // The card closes on interact once 1.2 s old, or by itself after 12 s.
                    if ((age > 1.2f && _input != null && _input.InteractPressed) || age > 12f)
                    {
                        _state = State.Idle;
                        ShowRings(false);
                    }
                    break;
            }
            Post(p);
        }

        /// <summary>
        /// Resets every counter and the place in the recording. Clearing _armed stops the press
        /// that started the run from counting as a restart tap. Cues are hidden here and StepCues
        /// shows them as they come into range.
        /// </summary>
        private void Begin()
        {
            _state = State.Running;
            _t0 = Time.time;
            _clock = 0f;
            _next = 0; _hit = 0; _missed = 0; _points = 0;
            _accSum = 0f; _offFor = 0f; _holdY = 0f; _armed = false;
            _lastPos = _motor.transform.position;
            _tauIdx = 0; _tau = 0f;
            _cueNow = -1;
            _pendingMarks.Clear();
            _wasL = _wasR = false;
            ResetSlow();
            SettleInferred();
            ShowRings(true);
            foreach (var c in _cues) if (c.tf) c.tf.gameObject.SetActive(false);
            _ghost.gameObject.SetActive(true);
            Paint();
            Point();
            SwingSfx.Ui("checkpoint");
            Debug.Log("[SWING] ring run · start");
        }

        /// <summary>
        /// The clock runs on scaled time, so slowdowns slow the run timer and the ghost too. The
        /// ghost disappears half a second after the recording ends.
        /// </summary>
        private void StepRun(Vector3 p)
        {
            _owns = true;
            _clock = Time.time - _t0;
            if (Sample(_clock, out Vector3 ghostAt)) _ghost.position = ghostAt;
            _ghost.gameObject.SetActive(_clock <= RecordedSeconds + 0.5f);

            // T tapped restarts, held quits.
            if (_input != null)
            {
                // Released under 0.35 s restarts, held past 0.9 s quits, and released between the
                // two only resets the hold.
                if (!_armed) _armed = !_input.InteractHeld;
                else if (_input.InteractHeld)
                {
                    _holdY += Time.deltaTime;
                    if (_holdY > 0.9f) { Quit("quit", true); return; }
                }
                else if (_holdY > 0f)
                {
                    if (_holdY < 0.35f) { Restart(); return; }
                    _holdY = 0f;
                }
            }
            if (SwingPlayerDamage.Dead || SwingDriver.Active)
            {
                Quit(SwingPlayerDamage.Dead ? "down" : "in a car", true);
                return;
            }

            // The next ring, or the one after it (which skips the next as missed).
            for (int k = 0; k < 2 && _next + k < _rings.Count; k++)
            {
                Ring ring = _rings[_next + k];
                float miss = SegmentPointDistance(_lastPos, p, ring.at, out bool crossed);
                if (crossed && miss < RingRadius)
                {
                    if (k == 1) { _missed++; Hide(_next); _next++; }
                    Take(miss, ring);
                    break;
                }
            }
            _lastPos = p;
            StepCues(p);
            StepSlow();
            WatchWebs();
            // Cues, slowdown and web watching still run on the frame the last ring is taken,
            // before Finish.
            if (_next >= _rings.Count) { Finish(); return; }

            if (_rangeName == null) _rangeName = "the " + (string.IsNullOrEmpty(title) ? "ring run" : title.ToLowerInvariant());
            SwingMissionRange.Stay(_rangeName, (_rings[_next].at - p).magnitude, OffRouteMetres, null);
            // The next ring pulses fully and the one after it at 0.35.
            for (int i = _next; i < Mathf.Min(_rings.Count, _next + 2); i++) Pulse(_rings[i].tf, i == _next ? 1f : 0.35f);
        }

        /// <summary>Scores a ring: 50, plus up to 100 for the middle and up to 100 for keeping
        /// time with the recording.</summary>
        private void Take(float miss, Ring ring)
        {
            float centred = Mathf.Clamp01(1f - miss / RingRadius);
            float onTime = Mathf.Exp(-Mathf.Abs(_clock - ring.t) / 3.5f);
            _points += 50 + Mathf.RoundToInt(100f * centred) + Mathf.RoundToInt(100f * onTime);
            _hit++;
            _accSum += centred;
            CommitMarks();
            Hide(_next);
            _next++;
            SwingSfx.Ui("gate");
            Paint();
            Point();
        }

        /// <summary>The running run, for the pause menu to abandon it.</summary>
        public static SwingRingRun Now { get { foreach (var c in All) if (c._state == State.Running) return c; return null; } }
        public void MenuRetry() { if (_state == State.Running) Restart(); }
        public void MenuQuit() { if (_state == State.Running) Quit("the pause menu", true); }
        /// <summary>
        /// Moves the player back to the start and shows every ring again before Begin resets the
        /// run; the travel result is discarded.
        /// </summary>
        private void Restart()
        {
            _holdY = 0f;
            var m = _motor;
            if (m != null)
            {
                SwingFastTravel.ToSpot(m, _path[0].p + startOffset, out _);
            }
            foreach (var r in _rings) r.tf.gameObject.SetActive(true);
            Begin();
        }
        /// <summary>
        /// Time bonus: recorded 60 s, run 55 s gives +5 × 40 = 200; a 75 s run clamps to -10 s,
        /// -400. Rank is the share of par after the bonus: 20 rings, par 5000, 4200 points gives
        /// 0.84, an A. Best points are kept whatever the misses; the score never goes below 0.
        /// </summary>
        private void Finish()
        {
            ResetSlow();
            _state = State.Results;
            _resultsAt = Time.time;
            _ghost.gameObject.SetActive(false);
            SwingWaypoint.Clear();
            SwingSfx.Ui("finish");

            int possible = _rings.Count;
            int par = possible * 250;
            float accuracy = _hit > 0 ? _accSum / _hit : 0f;
            float rec = RecordedSeconds;
            // Under the recorded time scores more, over it less, at 40 points a second.
            int timeBonus = Mathf.RoundToInt(Mathf.Clamp(rec - _clock, -10f, 10f) * 40f);
            _points = Mathf.Max(0, _points + timeBonus);

            float pct = (float)_points / Mathf.Max(1, par);
            string rank = pct >= 0.92f ? "S" : pct >= 0.80f ? "A" : pct >= 0.65f ? "B" : pct >= 0.45f ? "C" : "D";

            float best = PlayerPrefs.GetFloat(BestTimeKey, 0f);
            int bestPoints = PlayerPrefs.GetInt(BestScoreKey, 0);
            _newBest = _missed == 0 && (best <= 0f || _clock < best);     // a best is a clean run
            if (_newBest) PlayerPrefs.SetFloat(BestTimeKey, _clock);
            if (_points > bestPoints) PlayerPrefs.SetInt(BestScoreKey, _points);
            PlayerPrefs.Save();

            Color ink = SwingUI.Ink, good = SwingUI.GoodC;
            _rowN = 0;
            // Eight rows, exactly the size of _rows.
            Row("TIME", SwingType.Clock(_clock, true), _newBest ? good : ink);
            Row("THE RECORDED RUN", SwingType.Clock(rec, true), ink);
            Row(_clock <= rec ? "AHEAD OF IT" : "BEHIND IT", Mathf.Abs(_clock - rec).ToString("0.0", CultureInfo.InvariantCulture) + " S", _clock <= rec ? good : ink);
            Row("RINGS", SwingType.Ratio(_hit, possible), ink);
            Row("THROUGH THE MIDDLE", (accuracy * 100f).ToString("0", CultureInfo.InvariantCulture) + "%", ink);
            Row("POINTS", _points.ToString("N0", CultureInfo.InvariantCulture), ink);
            Row(_newBest ? "NEW BEST TIME" : "BEST TIME", best > 0f || _newBest ? SwingType.Clock(_newBest ? _clock : best, true) : "—", _newBest ? good : ink);
            Row("BEST POINTS", Mathf.Max(bestPoints, _points).ToString("N0", CultureInfo.InvariantCulture), ink);
            _rank = rank;

            Debug.Log(string.Format("[SWING] ring run · finish {0:0.00} s (recorded {1:0.00}), rings {2}/{3}, missed {4}, accuracy {5:0.00}, points {6}, rank {7}",
                _clock, rec, _hit, possible, _missed, accuracy, _points, rank));
        }

        /// <summary>
        /// Puts time back, hides the run visuals and clears the waypoint; the state goes straight
        /// to Idle with no results card.
        /// </summary>
        private void Quit(string why, bool log)
        {
            ResetSlow();
            _state = State.Idle;
            ShowRings(false);
            if (_ghost) _ghost.gameObject.SetActive(false);
            SwingWaypoint.Clear();
            if (log) Debug.Log("[SWING] ring run · quit (" + why + ") at ring " + (_next + 1) + "/" + _rings.Count + " after " + _clock.ToString("0.0") + " s");
        }

        // Where you are in the recording, which cues are showing, which one is on you, and the
        // soonest one that hasn't passed. A cue shows from five seconds before it to its release.
        private void StepCues(Vector3 p)
        {
            // The closest sample near the last one.
            int near = _tauIdx;
            float best = float.MaxValue;
            for (int i = Mathf.Max(0, _tauIdx - 20); i < Mathf.Min(_path.Count, _tauIdx + 120); i++)
            {
                float v = (_path[i].p - p).sqrMagnitude;
                if (v < best) { best = v; near = i; }
            }
            _tauIdx = near;
            _tau = _path[near].t;

            _cueNow = -1;
            int soonest = -1;
            for (int i = 0; i < _cues.Count; i++)
            {
                var w = _cues[i];
                float until = w.t - _tau;
                bool visible = until < 5f && _tau < w.release;
                w.tf.gameObject.SetActive(visible);
                if (!visible) continue;

                // Within 0.15 s counts as now: bright material and a wobble.
                bool now = until <= 0.15f;
                w.r.sharedMaterial = now ? _matCueNow : _matCue;
                float close = Mathf.Clamp01(1f - until / 5f);
                // Scale grows from 0.75 at five seconds out to 1.1 at the cue's time, plus a
                // wobble of ±0.12 while it is now.
                w.tf.localScale = Vector3.one * (0.75f + 0.35f * close + (now ? 0.12f * Mathf.Sin(Time.time * 18f) : 0f));
                if (w.label != null)
                {
                    // Blank above 3 s, then 3, 2, 1, each covering one second until 0.15 s; the
                    // first cue of the route gets the longer call.
                    string t = until > 3f ? "" : until > 2f ? "3" : until > 1f ? "2" : until > 0.15f ? "1" : (i == 0 ? "SHOOT HERE NOW" : "NOW");
                    w.label.text = t;
                    w.label.gameObject.SetActive(t.Length > 0);
                    if (Camera.main != null) w.label.transform.rotation = Camera.main.transform.rotation;
                }
                // _cueNow is the first cue that is now; soonest is the first no more than 0.3 s
                // past, which Guide aims at.
                if (now && _cueNow < 0) _cueNow = i;
                if (soonest < 0 && until > -0.3f) soonest = i;
            }
            Guide(soonest);
        }

        /// <summary>
        /// Picks the next cue after _slowDone due within 1.8 s; a cue whose window has already
        /// closed is marked done and the search waits for the next frame. The slowdown ends when
        /// the matching hand's web is held, three real seconds pass, or the window closes. The
        /// scale eases on unscaled time: down at 3.5 per second (1 to 0.25 takes about 0.21 s), up
        /// at 6.
        /// </summary>
        private void StepSlow()
        {
            float want = 1f;
            if (SlowMo && _state == State.Running)
            {
                if (_slowCue < 0)
                {
                    // The next cue within 1.8 s whose window is still open.
                    for (int i = _slowDone + 1; i < _cues.Count; i++)
                    {
                        if (_cues[i].t - _tau > 1.8f) break;
                        if (_tau >= _cues[i].release) { _slowDone = i; break; }
                        _slowCue = i; _slowStart = Time.unscaledTime; _fired = false;
                        break;
                    }
                }
                if (_slowCue >= 0)
                {
                    var cue = _cues[_slowCue];
                    // Slow until the web is held, three real seconds pass, or the window closes.
                    bool held = _input != null && (cue.left ? _input.LeftWebHeld : _input.RightWebHeld);
                    if (held || Time.unscaledTime - _slowStart > 3.0f || _tau > cue.release)
                    {
                        _fired = held;
                        _holdCue = held ? _slowCue : -1;
                        _slowDone = _slowCue; _slowCue = -1;
                    }
                    else want = SlowScale;
                }
                // The caught cue keeps its prompt until 0.6 s past its release.
                if (_holdCue >= 0 && _tau > _cues[_holdCue].release + 0.6f) _holdCue = -1;
            }
            else { _slowCue = -1; _holdCue = -1; }
            _scaleNow = Mathf.MoveTowards(_scaleNow, want, Time.unscaledDeltaTime * (want < _scaleNow ? 3.5f : 6f));
            SetScale(_scaleNow);
        }
        /// <summary>
        /// fixedDeltaTime is scaled with the time scale so physics keeps the same steps per real
        /// second while slowed.
        /// </summary>
        private void SetScale(float k)
        {
            // Never in an online room: the clock there is shared.
            if (SwingNet.InRoom) return;
            if (_baseFixed < 0f) _baseFixed = Time.fixedDeltaTime;
            if (Mathf.Approximately(Time.timeScale, k)) return;
            Time.timeScale = k;
            Time.fixedDeltaTime = _baseFixed * k;
        }
        /// <summary>
        /// Restores the global time only if SetScale ever stored the original step.
        /// </summary>
        private void ResetSlow()
        {
            _slowCue = _slowDone = _holdCue = -1;
            _scaleNow = 1f;
            if (_baseFixed >= 0f) { Time.timeScale = 1f; Time.fixedDeltaTime = _baseFixed; }
        }

        /// <summary>Nudges the camera towards the soonest cue's anchor, less the more the
        /// player is using the look stick.</summary>
        private void Guide(int i)
        {
            if (i < 0 || _motor == null) return;
            if (_camRig == null) _camRig = FindFirstObjectByType<SwingCameraRig>();
            if (_camRig == null) return;
            Vector3 toAnchor = _cues[i].anchor - (_motor.transform.position + Vector3.up * 1.55f);
            float flat = new Vector2(toAnchor.x, toAnchor.z).magnitude;
            if (flat < 2f) return;
            float wantYaw = Mathf.Atan2(toAnchor.x, toAnchor.z) * Mathf.Rad2Deg;
            float wantPitch = Mathf.Clamp(Mathf.Atan2(toAnchor.y, flat) * 0.8f, -0.6f, 0.6f) * Mathf.Rad2Deg;
            float hand = _input != null ? Mathf.Clamp01(_input.LookInputMag * 1.6f) : 0f;
            _camRig.NudgeTowards(wantYaw, wantPitch, Mathf.Min(1f, Time.deltaTime * 2.4f) * (1f - hand));
        }

        // ----- Visuals -------------------------------------------------------------------

        private void ShowRings(bool on)
        {
            // Turning off also hides cues; turning on leaves cues to StepCues. The pad and beam
            // always show the opposite way to the rings.
            if (!on) foreach (var w in _cues) { if (w.tf) w.tf.gameObject.SetActive(false); }
            for (int i = 0; i < _rings.Count; i++) _rings[i].tf.gameObject.SetActive(on);
            if (_startRing) _startRing.gameObject.SetActive(!on);
            if (_beam) _beam.gameObject.SetActive(!on);
        }
        private void Hide(int i) { if (i >= 0 && i < _rings.Count) _rings[i].tf.gameObject.SetActive(false); }
        /// <summary>
        /// Next ring bright, the one after medium, the rest dim.
        /// </summary>
        private void Paint()
        {
            for (int i = 0; i < _rings.Count; i++)
                _rings[i].r.sharedMaterial = i == _next ? _matNext : i == _next + 1 ? _matSoon : _matFar;
        }
        /// <summary>
        /// Sets the shared waypoint at the next ring's horizontal position, with the label ring
        /// n/total.
        /// </summary>
        private void Point()
        {
            if (_next >= _rings.Count) return;
            Vector3 at = _rings[_next].at;
            SwingWaypoint.Set(at.x * 6.76f, at.z * 6.76f, "ring " + (_next + 1) + "/" + _rings.Count);
        }
        /// <summary>
        /// Scales by ±5% times amount, six radians a second; a missing transform is ignored.
        /// </summary>
        private void Pulse(Transform t, float amount)
        {
            if (!t) return;
            float s = 1f + Mathf.Sin(Time.time * 6f) * 0.05f * amount;
            t.localScale = Vector3.one * s;
        }
        private static float Flat(Vector3 v) { return new Vector2(v.x, v.z).magnitude; }
        // ----- Report --------------------------------------------------------------------

        private void Row(string k, string v, Color ink)
        {
            // Rows past the buffer are dropped; Finish resets the count before writing.
            if (_rowN < _rows.Length) _rows[_rowN++] = new SwingCardRow { key = k, value = v, ink = ink };
        }

        /// <summary>
        /// Idle shows the start prompt on the pad, or else a marker with the best time when within
        /// the smaller of SignFrom and the marker range. Results shows the card, fading in over
        /// 0.35 s with DONE after 1.2 s to match Update. Running fills the run HUD.
        /// </summary>
        private void Post(Vector3 p)
        {
            if (_state == State.Idle)
            {
                if (_owns)
                {
                    SwingHud.Prompt(SwingAsk.Interact("START THE " + title), SwingHud.Pri.Interact);
                    return;
                }
                Vector3 here = _path[0].p + startOffset;
                if (Flat(p - here) < Mathf.Min(SignFrom, SwingMarker.Range))
                    SwingMarker.City(here + Vector3.up * StartRadius, title, SwingMarker.Kind.Place, BestNote());
                return;
            }
            if (_state == State.Results)
            {
                float age = Time.time - _resultsAt;
                SwingCard.Results(title, _rows, _rowN, _rank,
                    age > 1.2f ? SwingAsk.Interact("DONE") : default(SwingAsk), default(SwingAsk),
                    Mathf.Clamp01(age / 0.35f));
                return;
            }
            if (_state != State.Running) return;

            SwingHud.Step("ringrun", title, 0);
            SwingHud.Count("ringrun.ring", "RING", SwingType.Ratio(Mathf.Min(_next + 1, _rings.Count), _rings.Count), SwingUI.Ink, 10);
            SwingHud.Count("ringrun.points", "POINTS", _points, SwingUI.Ink, 11);
            if (_missed > 0) SwingHud.Count("ringrun.missed", "MISSED", _missed, SwingUI.DangerC, 12);
            SwingHud.Clock("ringrun.time", "TIME", _clock, true, SwingUI.Ink, 20);
            // Only between the first ring and the last, comparing the clock with the recording's
            // time at the ring last taken.
            if (_next > 0 && _next < _rings.Count)
            {
                // How far in time you are from the ghost at the last ring taken.
                float gap = _clock - _rings[_next - 1].t;
                // Floors to tenths: a gap of -2.37 s gives 23 and shows 2.3 S, ahead of the ghost.
                int tenths = Mathf.FloorToInt(Mathf.Abs(gap) * 10f);
                if (tenths != _gapFor) { _gapFor = tenths; _gapText = (tenths / 10) + "." + (tenths % 10) + " S"; }
                SwingHud.Count("ringrun.ghost", gap <= 0f ? "AHEAD OF THE GHOST" : "BEHIND THE GHOST", _gapText,
                    gap <= 0f ? SwingUI.GoodC : SwingUI.Ink, 21);
            }
            SwingHud.Objective("SWING THROUGH THE RINGS", SwingHud.Pri.Mission);

            if (_next < _rings.Count)
            {
                if (_ringFor != _next) { _ringFor = _next; _ringName = "RING " + (_next + 1); }
                SwingMarker.Post(_rings[_next].at, _ringName, SwingMarker.Kind.Target, null, true);
            }

            int n = 0;
            // Once the hold passes 0.35 s, only the quit meter is shown.
            if (_holdY > 0.35f)
                _asks[n++] = SwingAsk.Hold(SwingBtn.Y, "T", "QUIT", Mathf.Clamp01(_holdY / 0.9f));
            else
            {
                // Prompts for the cue slowing time first, then the caught cue, then the cue that
                // is now.
                int show = _slowCue >= 0 ? _slowCue : _holdCue >= 0 ? _holdCue : _cueNow;
                if (show >= 0 && show < _cues.Count)
                {
                    WebCue cue = _cues[show];
                    SwingBtn button = cue.left ? SwingBtn.LB : SwingBtn.RB;
                    string name = cue.left ? "RIGHT CLICK" : "LEFT CLICK";
                    if (show == _slowCue && cue.tf) SwingMarker.Post(cue.tf.position, "SHOOT HERE", SwingMarker.Kind.Target, null, false);
                    // Still held past the release: let go.
                    if (show == _holdCue && show != _slowCue)
                        _asks[n++] = _tau >= cue.release
                            ? SwingAsk.Release(button, name, "LET GO")
                            : SwingAsk.Hold(button, name, "HOLD ON", -1f);
                    else
                        _asks[n++] = SwingAsk.Hold(button, name, "SHOOT THE WEB", -1f);
                }
                _asks[n++] = SwingAsk.Tap(SwingBtn.Y, "T", "RESTART");
                _asks[n++] = SwingAsk.Hold(SwingBtn.Y, "T", "QUIT", -1f);
            }
            SwingHud.Prompt(_asks, n, SwingHud.Pri.Mission, false);
        }

        /// <summary>
        /// Null when no best is stored, so the marker shows no note.
        /// </summary>
        private string BestNote()
        {
            float best = PlayerPrefs.GetFloat(BestTimeKey, 0f);
            if (best <= 0f) return null;
            if (best != _noteFor) { _noteFor = best; _note = "BEST " + SwingType.Clock(best, true); }
            return _note;
        }

        /// <summary>
        /// Floors to tenths of a second: 75.46 s gives t = 754, minutes 1, seconds 15, tenths 4,
        /// shown as 1:15.4.
        /// </summary>
        private static string Clock(float s)
        {
            int t = Mathf.FloorToInt(Mathf.Max(0f, s) * 10f);
            return (t / 600) + ":" + (t % 600 / 10).ToString("00") + "." + (t % 10);
        }

        private enum State { Idle, Running, Results }
        /// <summary>
        /// t is when the web should go; release closes the window. It is a value type, so edits to
        /// a copy must be stored back into the list.
        /// </summary>
        private struct WebCue { public float t; public float release; public Vector3 anchor; public bool left, marked; public Transform tf; public Renderer r; public TextMesh label; }

        // ----- Geometry -------------------------------------------------------------------

        private struct PathPoint
        {
            /// <summary>
            /// Seconds into the recording.
            /// </summary>
            public float t;
            public Vector3 p;
            /// <summary>
            /// Whether a web from that hand is out at this sample; BuildCues turns unbroken
            /// stretches of these into cues.
            /// </summary>
            public bool hasL, hasR;
            public Vector3 endL, endR;      // where that hand's web lands
        }

        /// <summary>
        /// at and facing are the ring's centre and opening direction, and t is the recording time
        /// there, for on-time scoring and the ghost gap.
        /// </summary>
        private struct Ring { public Vector3 at, facing; public float t; public Transform tf; public Renderer r; }
    }
}
