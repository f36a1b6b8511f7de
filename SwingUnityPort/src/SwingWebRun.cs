/*
 * Runs a timed race along a recorded path that is loaded from a text resource when the component
 * starts. The idle samples at the start of the recording are trimmed, gates are placed along the
 * path, and the start pad, hoops, ghost and guide line are built. Each frame, Update steps a
 * three-state machine: Idle waits on the start pad, Running times the player through the gates in
 * order, and Results shows the outcome until it is dismissed. Begin, Step, PutBack, Finish and
 * Quit move between these states and share the run fields. Post then draws the HUD for whichever
 * state is current, so it always runs after that frame's state change.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    // A timed run along a recorded path. The start pad sits at the path's first point. Rings are placed
    // about every 38 m along the path, and a ghost replays the recorded run. Finishing saves the best time.
    public sealed class SwingWebRun : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still refers to this component.
        /// </summary>
        public static SwingWebRun Instance { get; private set; }
        public static bool Running => Instance != null && Instance._state == State.Running;
        /// <summary>
        /// Cleared at the top of every Update. It becomes true near the start pad while Idle, and
        /// for the whole of Running and Results, which marks frames where this run claims the
        /// interact input.
        /// </summary>
        public static bool OwnsY { get; private set; }
        // True while the player stands on the start pad and the run has not begun.
        public static bool AtStart => Instance != null && Instance._state == State.Idle && OwnsY;
        /// <summary>
        /// Null until a path has loaded, otherwise the first path sample, which is also where the
        /// start pad sits.
        /// </summary>
        public static Vector3? Start0 => Instance != null && Instance._path.Count > 0 ? Instance._path[0].p : (Vector3?)null;
        /// <summary>
        /// A stored best of zero or less means no finished run. For example, 83.47 is shown as
        /// "best 1:23.4".
        /// </summary>
        public static string BestText => PlayerPrefs.GetFloat(BestKey, 0f) > 0f
            ? "best " + Clock(PlayerPrefs.GetFloat(BestKey, 0f))
            : "not run yet";

        /// <summary>
        /// t is seconds from the recording's start, shifted after trimming, and p is the position.
        /// g is read from the recording's g flag, and PutBack treats it as marking a grounded
        /// sample.
        /// </summary>
        private struct Pt { public float t; public Vector3 p; public bool g; }
        private readonly List<Pt> _path = new List<Pt>(300);
        /// <summary>
        /// The four gate lists grow together in Start, so index k in each describes gate k.
        /// </summary>
        private readonly List<Vector3> _ring = new List<Vector3>();
        private readonly List<Vector3> _ringDir = new List<Vector3>();
        private readonly List<int> _ringIdx = new List<int>();   // the path point each gate sits on
        private readonly List<Transform> _ringTf = new List<Transform>();

        private const string BestKey = "swing.webrun.bestTime";
        /// <summary>
        /// Hoop radius used when building the shared torus mesh.
        /// </summary>
        private const float RingR = 3.4f;
        /// <summary>
        /// Path length in metres between consecutive gates.
        /// </summary>
        private const float RingEvery = 38f;
        private const float StartRadius = 3f;
        /// <summary>
        /// Seconds added to the clock for each tap-triggered reset.
        /// </summary>
        private const float ResetCost = 3f;
        /// <summary>
        /// How many upcoming gates are visible at once; it also bounds how far ahead the guide line
        /// reaches.
        /// </summary>
        private const int Ahead = 3;
        /// <summary>
        /// Horizontal distance within which the start sign is posted, further capped by
        /// SwingMarker.Range.
        /// </summary>
        private const float SignFrom = 400f;
        private static readonly string BackNotice = "BACK TO THE ROOF  ·  +" + ResetCost.ToString("0") + " S";
        private static readonly string BackVerb = "BACK TO THE ROOF  +" + ResetCost.ToString("0") + " S";

        private enum State { Idle, Running, Results }
        private State _state = State.Idle;
        private Transform _root, _start, _ghost;
        private LineRenderer _line;
        private Material _ringMat;
        private SwingPlayerMotor _motor;
        private SwingInput _input;
        /// <summary>
        /// _next is the index of the gate to fly through next. It reaches _ring.Count on the frame
        /// the run finishes.
        /// </summary>
        private int _next, _resets;
        /// <summary>
        /// _needSwing starts at -9 so that Time.time - _needSwing already exceeds the 2-second hint
        /// window at startup.
        /// </summary>
        private float _t0, _clock, _penalty, _resultsAt, _holdY, _needSwing = -9f;
        private bool _newBest;
        // Set once T is let go after Begin, so the press that started the run can't count as a tap.
        private bool _armed;
        /// <summary>
        /// Previous frame's position for the plane-crossing test; _prevSet is cleared after Begin
        /// and PutBack so no crossing is measured across a teleport.
        /// </summary>
        private Vector3 _prevP;
        private bool _prevSet;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            OwnsY = false;
        }

        /// <summary>
        /// Runs after the first scene loads, creating a single persistent instance that survives
        /// later scene loads, unless one already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (Instance != null) return;
            var go = new GameObject("~SwingWebRun");
            DontDestroyOnLoad(go);
            go.AddComponent<SwingWebRun>();
        }

        private void Start()
        {
            var ta = Resources.Load<TextAsset>("WebRun");
            // Without the resource the component disables itself, so Update never runs.
            if (ta == null) { enabled = false; return; }
            // Each match is one sample whose fields appear in the order t, p, v, g. Groups 1 to 5
            // are the time, the x, y and z coordinates, and the grounded flag, while v is matched
            // but ignored. Numbers written with an exponent don't match, so such samples are
            // skipped.
            foreach (System.Text.RegularExpressions.Match m in new Regex(@"\{""t"":(-?[0-9.]+),""p"":\[(-?[0-9.]+),(-?[0-9.]+),(-?[0-9.]+)\],""v"":\[[^\]]*\],""g"":(true|false)").Matches(ta.text))
            {
                // Invariant culture keeps '.' as the decimal separator whatever the device locale.
                float F(int o) => float.Parse(m.Groups[o].Value, CultureInfo.InvariantCulture);
                _path.Add(new Pt { t = F(1), p = new Vector3(F(2), F(3), F(4)), g = m.Groups[5].Value == "true" });
            }
            // The recording begins with a few samples of standing still. Those are dropped and the
            // remaining times are shifted so the run starts when the movement does.
            int drop = 0;
            while (drop < _path.Count - 2 && (_path[drop + 1].p - _path[0].p).magnitude < 0.5f) drop++;
            // For example, if samples 1 to 3 lie within 0.5 m of sample 0, drop is 3. Those
            // samples are removed, and the old sample 4 becomes index 1 with its time reduced by
            // sample 3's time. Index 0 keeps its own time. The loop bound always leaves at least
            // two samples after the first.
            if (drop > 0)
            {
                float off = _path[drop].t; _path.RemoveRange(1, drop);
                for (int i = 1; i < _path.Count; i++) { var q = _path[i]; q.t -= off; _path[i] = q; }
            }
            // Fewer than four samples leaves no usable course; Update checks the same bound.
            if (_path.Count < 4) { enabled = false; return; }

            // acc is the distance walked since the last gate, and any overshoot past 38 m is
            // dropped when it resets. With 20 m segments, gates land at every second sample, and
            // the final sample always gets a gate.
            float acc = 0f;
            for (int i = 1; i < _path.Count; i++)
            {
                acc += (_path[i].p - _path[i - 1].p).magnitude;
                bool last = i == _path.Count - 1;
                if (acc >= RingEvery || last)
                {
                    // The direction is taken from the samples two either side, clamped at the
                    // ends. A near-zero length falls back to world forward. Gates are lifted 0.9 m
                    // above the path.
                    var tangent = _path[Mathf.Min(_path.Count - 1, i + 2)].p - _path[Mathf.Max(0, i - 2)].p;
                    _ring.Add(_path[i].p + Vector3.up * 0.9f);
                    _ringDir.Add(tangent.sqrMagnitude > 0.01f ? tangent.normalized : Vector3.forward);
                    _ringIdx.Add(i);
                    acc = 0f;
                }
            }
            Build();
            Debug.Log($"[SWING] web run · {_ring.Count} rings over {Length():0} m, his time {Clock(Recorded)}");
        }

        /// <summary>
        /// Duration of the recorded run after trimming, used for the ghost, the TO BEAT readout and
        /// the results card.
        /// </summary>
        private float Recorded => _path[_path.Count - 1].t;
        private float Length()
        {
            float m = 0f;
            for (int i = 1; i < _path.Count; i++) m += (_path[i].p - _path[i - 1].p).magnitude;
            return m;
        }

        // --- building the course -------------------------------------------------------------------------
        private static Material Glow(Color c, float glow)
        {
            // The Standard shader needs the _EMISSION keyword enabled for _EmissionColor, here
            // colour times glow, to render.
            var m = new Material(Shader.Find("Standard")) { color = c };
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", c * glow);
            return m;
        }

        private void Build()
        {
            // Every course object is parented under _root, which is a child of this persistent
            // object.
            _root = new GameObject("WebRun").transform;
            _root.SetParent(transform, false);
            var cheese = SwingAbilityWheel.ColourOf("SWING");
            _ringMat = Glow(cheese, 2.6f);

            for (int i = 0; i < _ring.Count; i++)
            {
                var g = new GameObject("Ring" + (i + 1), typeof(MeshFilter), typeof(MeshRenderer));
                g.transform.SetParent(_root, false);
                // The hoop mesh lies in local XY, so its local Z follows the path direction. The
                // up hint switches to forward for near-vertical directions, because LookRotation
                // is undefined when forward and up are parallel.
                g.transform.SetPositionAndRotation(_ring[i], Quaternion.LookRotation(_ringDir[i],
                    Mathf.Abs(_ringDir[i].y) > 0.95f ? Vector3.forward : Vector3.up));
                g.GetComponent<MeshFilter>().sharedMesh = Hoop();
                var mr = g.GetComponent<MeshRenderer>();
                mr.sharedMaterial = _ringMat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _ringTf.Add(g.transform);
            }

            _start = new GameObject("Start", typeof(MeshFilter), typeof(MeshRenderer)).transform;
            _start.SetParent(_root, false);
            // Flat disc six units wide, lifted 5 cm so it doesn't z-fight with the surface at the
            // first sample.
            _start.position = _path[0].p + Vector3.up * 0.05f;
            _start.localScale = new Vector3(6f, 0.03f, 6f);
            _start.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            _start.GetComponent<MeshRenderer>().sharedMaterial = Glow(cheese, 2.0f);

            _ghost = new GameObject("Ghost", typeof(MeshFilter), typeof(MeshRenderer)).transform;
            _ghost.SetParent(_root, false);
            _ghost.localScale = Vector3.one * 0.8f;
            _ghost.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Sphere;
            _ghost.GetComponent<MeshRenderer>().sharedMaterial = Glow(new Color(1f, 0.35f, 0.4f), 3.0f);
            SwingReplay.Keep(_ghost);

            var lg = new GameObject("Line");
            lg.transform.SetParent(_root, false);
            _line = lg.AddComponent<LineRenderer>();
            _line.useWorldSpace = true;
            _line.widthMultiplier = 0.35f;
            _line.numCornerVertices = 2;
            _line.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
            var grad = new Gradient();
            // Alpha fades from 0.7 to 0 along the line, so the guide thins toward the farthest
            // visible gate.
            grad.SetKeys(new[] { new GradientColorKey(cheese, 0f), new GradientColorKey(cheese, 1f) },
                         new[] { new GradientAlphaKey(0.7f, 0f), new GradientAlphaKey(0.0f, 1f) });
            _line.colorGradient = grad;
            // Everything except the start pad stays hidden until Begin.
            Show(false);
        }

        // A torus that reads as a hoop from either side, built once and shared by all rings.
        private static Mesh _hoop;
        /// <summary>
        /// Builds 65 by 11 vertices, with the seam columns duplicated so the ends close. Each
        /// vertex is offset RingR along the ring and 0.2 along the tube direction, which doubles as
        /// its normal. Two triangles per quad give 64 × 10 × 2 = 1280 triangles.
        /// </summary>
        private static Mesh Hoop()
        {
            if (_hoop != null) return _hoop;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var t = new List<int>();
            const int seg = 64, tube = 10;
            for (int i = 0; i <= seg; i++)
            {
                float a = i * Mathf.PI * 2f / seg;
                var ring = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                for (int j = 0; j <= tube; j++)
                {
                    float b = j * Mathf.PI * 2f / tube;
                    var dir = ring * Mathf.Cos(b) + Vector3.forward * Mathf.Sin(b);
                    v.Add(ring * RingR + dir * 0.2f);
                    n.Add(dir);
                }
            }
            for (int i = 0; i < seg; i++)
                for (int j = 0; j < tube; j++)
                {
                    // s is a vertex on one ring slice, and e is the same tube position on the next
                    // slice.
                    int s = i * (tube + 1) + j, e = s + tube + 1;
                    t.Add(s); t.Add(e); t.Add(s + 1);
                    t.Add(s + 1); t.Add(e); t.Add(e + 1);
                }
            _hoop = new Mesh { name = "WebRunHoop" };
            _hoop.SetVertices(v); _hoop.SetNormals(n); _hoop.SetTriangles(t, 0); _hoop.RecalculateBounds();
            return _hoop;
        }

        /// <summary>
        /// Passing false hides every gate, the ghost and the line, and shows the start pad.
        /// </summary>
        private void Show(bool running)
        {
            // Gates already flown are hidden; only the next few are shown.
            for (int i = 0; i < _ringTf.Count; i++)
                _ringTf[i].gameObject.SetActive(running && i >= _next && i < _next + Ahead);
            _ghost.gameObject.SetActive(running);
            _line.gameObject.SetActive(running);
            _start.gameObject.SetActive(!running);
        }

        // --- run -----------------------------------------------------------------------------------------
        private void Update()
        {
            // Any early return below leaves OwnsY false for this frame.
            OwnsY = false;
            if (_path.Count < 4) return;
            if (_motor == null)
            {
                // The motor is searched for on each frame until one exists; input is taken from
                // the same object.
                _motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor) _input = _motor.GetComponent<SwingInput>();
            }
            // Losing the motor or having the HUD suppressed ends a running run like Quit, with
            // nothing saved.
            if (_motor == null || SwingHomeScreen.HudSuppressed) { if (_state == State.Running) Quit(); return; }
            var p = _motor.transform.position;

            switch (_state)
            {
                case State.Idle:
                    // Near means within 3 m horizontally and 3 m vertically of the first sample,
                    // and not while SwingDriver is active.
                    bool near = new Vector2(p.x - _path[0].p.x, p.z - _path[0].p.z).magnitude < StartRadius
                             && Mathf.Abs(p.y - _path[0].p.y) < 3f && !SwingDriver.Active;
                    OwnsY = near;
                    // When webs are disabled, pressing only stamps _needSwing, and Post shows the
                    // hint for the next 2 seconds.
                    if (near && _input != null && _input.InteractPressed)
                    {
                        // The run needs the swing ability; without it, a hint is shown instead.
                        if (!SwingAbilityWheel.WebsEnabled) _needSwing = Time.time;
                        else Begin();
                    }
                    break;
                case State.Running:
                    Step(p);
                    break;
                case State.Results:
                    OwnsY = true;
                    // A press is accepted only after 1.2 s, matching when the DONE prompt appears;
                    // after 10 s the card closes by itself.
                    if ((Time.time - _resultsAt > 1.2f && _input != null && _input.InteractPressed) || Time.time - _resultsAt > 10f)
                    {
                        _state = State.Idle; Show(false);
                    }
                    break;
            }
            Post(p);
        }

        private void Begin()
        {
            // _armed starts false so the press that began the run is ignored until the button is
            // released.
            _state = State.Running; _next = 0; _t0 = Time.time; _clock = 0f; _penalty = 0f; _resets = 0; _holdY = 0f; _armed = false;
            _prevSet = false;
            Show(true);
            SwingSfx.Ui("checkpoint");
        }

        private void Step(Vector3 p)
        {
            OwnsY = true;
            // The shown clock includes penalties, but the ghost below uses raw elapsed time.
            _clock = Time.time - _t0 + _penalty;

            // The ghost follows the recorded run at its own times and stops at its end.
            float theirs = Mathf.Min(Time.time - _t0, Recorded);
            for (int i = 1; i < _path.Count; i++)
                if (_path[i].t >= theirs)
                {
                    _ghost.position = Vector3.Lerp(_path[i - 1].p, _path[i].p,
                        Mathf.InverseLerp(_path[i - 1].t, _path[i].t, theirs)) + Vector3.up;
                    break;
                }

            // A short tap puts the player back with a time penalty; holding quits the run.
            if (!_armed) _armed = _input != null && !_input.InteractHeld;
            else if (_input != null && _input.InteractHeld)
            {
                _holdY += Time.deltaTime;
                if (_holdY > 0.9f) { Quit(); return; }
            }
            else
            {
                if (_holdY > 0.01f && _holdY < 0.4f)
                {
                    _penalty += ResetCost;
                    SwingToast.Say(BackNotice, SwingToast.Rank.Danger, 2f, "webrun", false); PutBack();
                }
                _holdY = 0f;
            }

            // A direct hit is the body point, 1 m above the feet, lying within 2.0400002 m of the
            // gate centre.
            var gate = _ring[_next]; var dir = _ringDir[_next];
            var body = p + Vector3.up;
            bool hit = (body - gate).magnitude < 2.0400002f;
            if (_prevSet)
            {
                // Through the plane between two steps at speed, not close enough to either one.
                var prev = _prevP + Vector3.up;
                // a0 and a1 are signed distances along the gate direction, so only a back-to-front
                // crossing counts. a0/(a0-a1) locates the crossing on the segment; for example, a0
                // = -1 and a1 = 3 give 0.25, which must land within 4 m of the centre.
                float a0 = Vector3.Dot(prev - gate, dir), a1 = Vector3.Dot(body - gate, dir);
                if (a0 < 0f && a1 >= 0f && (Vector3.Lerp(prev, body, a0 / (a0 - a1)) - gate).magnitude < 4f)
                    hit = true;
            }
            _prevP = p; _prevSet = true;
            if (hit)
            {
                // At most one gate is taken per frame.
                _next++;
                SwingSfx.Ui(_next >= _ring.Count ? "finish" : "gate");
                // Passing the last gate finishes the run; otherwise the visible window of gates
                // slides forward.
                if (_next >= _ring.Count) { Finish(); return; }
                Show(true);
            }

            // Well below the current gates and on the ground: put back on the path.
            float floor = Mathf.Min(_ring[_next].y, _next > 0 ? _ring[_next - 1].y : _path[0].p.y) - 25f;
            if (p.y < floor && _motor.Grounded) PutBack();

            // Only what is near, so the line cost does not grow with how far in you are.
            int lo = _next > 0 ? _ringIdx[_next - 1] : 0;
            int hi = Mathf.Min(_path.Count - 1, _ringIdx[Mathf.Min(_ring.Count - 1, _next + Ahead - 1)]);
            var pts = new List<Vector3>();
            for (int i = lo; i <= hi; i += 2) pts.Add(_path[i].p + Vector3.up * 0.9f);
            _line.positionCount = pts.Count; _line.SetPositions(pts.ToArray());
        }

        private void PutBack()
        {
            // Counts both tap resets and fall resets; the total appears in the finish log.
            _resets++;
            // Searches back from the previous gate's sample, or the start, for a grounded sample,
            // falling back to index 0 if none is found.
            int from = _next > 0 ? _ringIdx[_next - 1] : 0;
            // The last grounded path point at or before the previous gate.
            int step = 0;
            for (int i = from; i >= 0; i--) if (_path[i].g) { step = i; break; }
            string why;
            if (SwingFastTravel.ToSpot(_motor, _path[step].p, out why))
            {
                // Face along the path.
                var ahead = _path[Mathf.Min(_path.Count - 1, step + 8)].p - _path[step].p;
                ahead.y = 0f;
                if (ahead.sqrMagnitude > 0.01f) _motor.FaceYaw(Mathf.Atan2(ahead.x, ahead.z) * Mathf.Rad2Deg);
            }
            // Prevents the next frame from testing a crossing between the old position and the
            // teleported one.
            _prevSet = false;
        }

        private void Finish()
        {
            _state = State.Results; _resultsAt = Time.time;
            float best = PlayerPrefs.GetFloat(BestKey, 0f);
            // Only a strictly lower time replaces a stored best, and a tie doesn't count.
            _newBest = best <= 0f || _clock < best;
            if (_newBest) { PlayerPrefs.SetFloat(BestKey, _clock); PlayerPrefs.Save(); }
            // Submitted on every finish, whether or not it is a new best.
            SwingOnline.Submit("web-run", _clock);
            // Show(false) re-enables the start pad, so it is hidden again during Results.
            Show(false); _start.gameObject.SetActive(false);
            Debug.Log($"[SWING] web run · finish {_clock:0.0} s (his {Recorded:0.0}), {_resets} put back");
        }

        /// <summary>
        /// Returns to Idle without saving anything or submitting a time.
        /// </summary>
        private void Quit() { _state = State.Idle; Show(false); }

        // m:ss.t — tenths, as a stopwatch reads.
        private static string Clock(float s)
        {
            // Negative input clamps to zero. For example, 83.47 gives t = 834, which reads as 1
            // minute, 23 seconds and 4 tenths: "1:23.4".
            int t = Mathf.FloorToInt(Mathf.Max(0f, s) * 10f);
            return (t / 600) + ":" + (t % 600 / 10).ToString("00") + "." + (t % 10);
        }

        // --- HUD -----------------------------------------------------------------------------------------
        private readonly SwingAsk[] _asks = new SwingAsk[2];
        private readonly SwingCardRow[] _rows = new SwingCardRow[3];
        private float _rowsFor = -1f, _noteFor = -1f;
        private int _ringFor = -1;
        private string _note, _ringName;

        private string BestNote()
        {
            float b = PlayerPrefs.GetFloat(BestKey, 0f);
            if (b <= 0f) return null;
            // Rebuilt only when the best time changes, not per frame.
            if (b != _noteFor) { _noteFor = b; _note = "BEST " + SwingType.Clock(b, true); }
            return _note;
        }

        private void Post(Vector3 p)
        {
            // While Idle, the player sees either the start prompt on the pad or a map sign from
            // farther away.
            if (_state == State.Idle)
            {
                if (OwnsY)
                {
                    // The run needs the swing ability; prompt to pick it first.
                    if (!SwingAbilityWheel.WebsEnabled && Time.time - _needSwing < 2f)
                    {
                        SwingHud.Prompt(SwingAsk.Hold(SwingBtn.LB, "TAB", "PICK SWING FIRST", -1f), SwingHud.Pri.Interact);
                        return;
                    }
                    SwingHud.Prompt(SwingAsk.Interact("START THE LINE RUN"), SwingHud.Pri.Interact);
                }
                else
                {
                    // Within range, a map sign marks the start with the best time.
                    var at = _path[0].p;
                    if (new Vector2(p.x - at.x, p.z - at.z).magnitude < Mathf.Min(SignFrom, SwingMarker.Range))
                        SwingMarker.City(at + Vector3.up * 3f, "LINE RUN", SwingMarker.Kind.Place, BestNote());
                }
                return;
            }
            if (_state == State.Results)
            {
                // Result rows are built once per finished run.
                if (_rowsFor != _resultsAt)
                {
                    _rowsFor = _resultsAt;
                    var c = _newBest ? SwingUI.GoodC : SwingUI.Ink;
                    _rows[0] = new SwingCardRow { key = "TIME", value = SwingType.Clock(_clock, true), ink = c };
                    _rows[1] = new SwingCardRow { key = "HIS RUN", value = SwingType.Clock(Recorded, true), ink = SwingUI.Ink };
                    // Reads the stored best, falling back to this run's time if none is stored.
                    _rows[2] = new SwingCardRow { key = _newBest ? "NEW BEST" : "BEST", value = SwingType.Clock(PlayerPrefs.GetFloat(BestKey, _clock), true), ink = c };
                }
                float r = Time.time - _resultsAt;
                // The card fades in over 0.35 s, and the DONE prompt appears after the same 1.2 s
                // that Update waits before accepting a press.
                SwingCard.Results("LINE RUN", _rows, _rows.Length, null,
                    r > 1.2f ? SwingAsk.Interact("DONE") : default, default,
                    Mathf.Clamp01(r / 0.35f));
                return;
            }
            if (_state != State.Running) return;

            SwingHud.Step("webrun", "LINE RUN", 0);
            // Shows the gate being aimed at, one-based, capped at the total once all are passed.
            SwingHud.Count("webrun.ring", "RING", SwingType.Ratio(Mathf.Min(_next + 1, _ring.Count), _ring.Count), SwingUI.Ink, 10);
            SwingHud.Clock("webrun.time", "TIME", _clock, true, SwingUI.Ink, 20);
            SwingHud.Clock("webrun.beat", "TO BEAT", Recorded, true, SwingUI.Ink, 21);
            SwingHud.Objective("FLY THROUGH THE RINGS", SwingHud.Pri.Mission);
            if (_next < _ring.Count)
            {
                // The gate label string is rebuilt only when _next changes.
                if (_ringFor != _next) { _ringFor = _next; _ringName = "RING " + (_next + 1); }
                SwingMarker.Post(_ring[_next], _ringName, SwingMarker.Kind.Target, null, true);
            }
            int a = 0;
            // Past the 0.4 s tap window, only STOP is shown, filling toward the 0.9 s quit.
            // Otherwise both tap and hold choices are offered, and a is the number of entries
            // passed on.
            if (_holdY > 0.4f) _asks[a++] = SwingAsk.Hold(SwingBtn.Y, "T", "STOP", Mathf.Clamp01(_holdY / 0.9f));
            else { _asks[a++] = SwingAsk.Tap(SwingBtn.Y, "T", BackVerb); _asks[a++] = SwingAsk.Hold(SwingBtn.Y, "T", "STOP", -1f); }
            SwingHud.Prompt(_asks, a, SwingHud.Pri.Mission, false);
        }
    }
}
