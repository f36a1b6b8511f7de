/*
 * Loads a recorded flight from a Resources text asset, turns its touchdowns into checkpoint pads,
 * and races the player against a ghost that replays the flight in time. A single persistent
 * instance is created after the first scene load. Start parses the samples and builds hidden
 * markers, and Update then drives an Idle, Running, Results cycle from the player motor's position
 * and the interact input. Step advances the pads in order, moves the ghost and puts a fallen
 * player back on a roof, while Finish stores a best time in PlayerPrefs and submits it. Post
 * publishes the HUD, markers and results card each frame after the state has changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Swing.UnityPort
{
    // A timed run over a recorded flight: reach the start pad, press interact, and race the
    // recorded ghost across its checkpoints. Holding interact quits; falling well below the
    // roofs puts the player back on the last one.
    public sealed class SwingRooftopRun : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key for the best time in seconds; a stored value of 0 or below, or no value,
        /// counts as no best.
        /// </summary>
        const string BestKey = "swing.rooftop.bestTime";
        /// <summary>
        /// PadRadius is the horizontal capture radius of a checkpoint and half the minimum spacing
        /// between pads; StartRadius bounds both the horizontal and vertical distance to the start.
        /// </summary>
        const float PadRadius = 6f, StartRadius = 3f;

        /// <summary>
        /// Recorded samples in file order; the ghost lookup takes the first sample whose time
        /// reaches the clock, so times are expected to rise.
        /// </summary>
        readonly List<Pt> _path = new List<Pt>(600);
        /// <summary>
        /// Pad positions, index-matched with _padTf; SnapPads may lower or raise their y.
        /// </summary>
        readonly List<Vector3> _pads = new List<Vector3>();
        readonly List<Transform> _padTf = new List<Transform>();
        State _state;
        Transform _root, _start, _ghost;
        Material _padNext, _padLater, _padDone;
        SwingPlayerMotor _motor;
        SwingInput _input;
        SwingCameraRig _camRig;
        /// <summary>
        /// Index of the pad to reach next; it equals the pad count once the run is finished.
        /// </summary>
        int _next;
        /// <summary>
        /// _t0 is Time.time at Begin, _clock the elapsed run time, and _resultsAt the time Finish
        /// ran, which also keys the rebuild of the results rows.
        /// </summary>
        float _t0, _clock, _resultsAt;
        /// <summary>
        /// Seconds the interact button has been held during a run; past 0.9 the run quits.
        /// </summary>
        float _holdY;
        int _resets;
        /// <summary>
        /// _snapped stays true for the component's lifetime, so pads are snapped to the ground only
        /// on the first run.
        /// </summary>
        bool _newBest, _snapped;
        const float SignFrom = 400f;           // how far off the start sign shows
        /// <summary>
        /// The roof label is rebuilt only when _next changes, so no string is built every frame.
        /// </summary>
        string _note; int _roofFor = -1; string _roofName;
        readonly SwingCardRow[] _rows = new SwingCardRow[3];
        /// <summary>
        /// -1 never equals a Time.time value or a positive best, so the first check always builds.
        /// </summary>
        float _rowsFor = -1f, _noteFor = -1f;

        public static SwingRooftopRun Instance { get; private set; }
        /// <summary>
        /// True only while a race is in progress.
        /// </summary>
        public static bool Running { get { return Instance != null && Instance._state == State.Running; } }
        public static bool OwnsY { get; private set; }
        /// <summary>
        /// True on Idle frames where Update found the player standing on the start disc.
        /// </summary>
        public static bool AtStart { get { return Instance != null && Instance._state == State.Idle && OwnsY; } }
        /// <summary>
        /// The first sample's position, or null before any samples are loaded.
        /// </summary>
        public static Vector3? Start0 { get { return Instance != null && Instance._path.Count > 0 ? Instance._path[0].p : (Vector3?)null; } }
        // No best until one exists.
        public static string BestText { get { return PlayerPrefs.GetFloat(BestKey, 0f) > 0f ? "best " + Clock(PlayerPrefs.GetFloat(BestKey, 0f)) : "not run yet"; } }

        /// <summary>
        /// One sample: t is seconds into the flight, p the position, and g the parsed "g" flag that
        /// pad placement reads as a landing.
        /// </summary>
        struct Pt { public float t; public Vector3 p; public bool g; }
        enum State { Idle, Running, Results }

        void Awake() { Instance = this; }
        /// <summary>
        /// OwnsY is cleared even if this is not the registered instance.
        /// </summary>
        void OnDestroy() { if (Instance == this) Instance = null; OwnsY = false; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // The component on the DontDestroyOnLoad object survives scene changes, so one
            // instance serves all scenes.
            if (Instance != null) return;
            var go = new GameObject("~SwingRooftopRun");
            DontDestroyOnLoad(go);
            go.AddComponent<SwingRooftopRun>();
        }

        void Start()
        {
            var ta = Resources.Load<TextAsset>("RooftopRun");
            // Without the asset the component is disabled and Update never runs.
            if (ta == null) { enabled = false; return; }
            // Each sample must match exactly: fields t, p, v, g in that order with no spaces,
            // plain digits and dots in numbers; v is skipped. Non-matching samples are silently
            // dropped.
            foreach (Match m in Regex.Matches(ta.text,
                @"\{""t"":(-?[0-9.]+),""p"":\[(-?[0-9.]+),(-?[0-9.]+),(-?[0-9.]+)\],""v"":\[[^\]]*\],""g"":(true|false)"))
            {
                // Invariant culture makes the dot the decimal separator whatever the device
                // locale.
                float F(int i) { return float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture); }
                _path.Add(new Pt { t = F(1), p = new Vector3(F(2), F(3), F(4)), g = m.Groups[5].Value == "true" });
            }
            // At least two samples are needed for one ghost segment and for the pad loop.
            if (_path.Count < 2) { enabled = false; return; }
            // A checkpoint wherever the flight touches down again, two pad radii clear of the
            // last one; the end of the flight is always one.
            bool wasG = false;
            // wasG is set by samples with g false and cleared by ones with g true, so a pad is
            // taken at each g-true sample following a g-false one. Example: g = false, false, true
            // gives a pad at the third sample, unless it lies within 12 m of the previous pad.
            for (int i = 1; i < _path.Count; i++)
            {
                if (!_path[i].g) { wasG = true; continue; }
                if (wasG && (_pads.Count == 0 ||
                    (_path[i].p - _pads[_pads.Count - 1]).magnitude > PadRadius * 2f)) _pads.Add(_path[i].p);
                wasG = false;
            }
            // The final sample becomes a pad unless the last pad already lies within 6 m of it; a
            // touchdown 4 m from the end adds none.
            if (_pads.Count == 0 || (_pads[_pads.Count - 1] - _path[_path.Count - 1].p).magnitude > PadRadius)
                _pads.Add(_path[_path.Count - 1].p);

            Build();
            Debug.Log(string.Format("[SWING] rooftop run · {0} checkpoints over {1:0} m, the recorded run {2}",
                _pads.Count, Length(), Clock(Recorded)));
        }

        /// <summary>
        /// The recorded flight's duration, the time to beat.
        /// </summary>
        float Recorded { get { return _path[_path.Count - 1].t; } }
        /// <summary>
        /// Sums straight segment lengths; it is only logged.
        /// </summary>
        float Length()
        {
            float d = 0f;
            for (int i = 1; i < _path.Count; i++) d += (_path[i].p - _path[i - 1].p).magnitude;
            return d;
        }

        void Build()
        {
            _root = new GameObject("RooftopRun").transform;
            _root.SetParent(transform, false);
            var col = SwingAbilityWheel.ColourOf("SWING");
            // The three pad materials are shared by all pads, so Paint swaps references instead of
            // editing colours.
            _padNext = Glow(col, 2.4f); _padLater = Glow(col * 0.6f, 0.6f); _padDone = Glow(new Color(0.4f, 1f, 0.5f), 1f);

            _start = Disc("Start", _path[0].p, StartRadius, Glow(col, 2f));
            for (int i = 0; i < _pads.Count; i++) _padTf.Add(Disc("Checkpoint" + (i + 1), _pads[i], PadRadius, _padLater));

            _ghost = new GameObject("Ghost", new[] { typeof(MeshFilter), typeof(MeshRenderer) }).transform;
            _ghost.SetParent(_root, false);
            _ghost.localScale = Vector3.one * 0.9f;
            _ghost.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Sphere;
            _ghost.GetComponent<MeshRenderer>().sharedMaterial = Glow(new Color(1f, 0.35f, 0.4f), 3f);
            SwingReplay.Keep(_ghost);
            Show(false);
        }

        /// <summary>
        /// Builds a flat disc 2r wide and 0.03 high, lifted 0.06 above the point, with its beam as
        /// child 0, which Paint relies on.
        /// </summary>
        Transform Disc(string name, Vector3 at, float r, Material m)
        {
            var go = new GameObject(name, new[] { typeof(MeshFilter), typeof(MeshRenderer) });
            go.transform.SetParent(_root, false);
            go.transform.position = at + Vector3.up * 0.06f;
            go.transform.localScale = new Vector3(r * 2f, 0.03f, r * 2f);
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            var mr = go.GetComponent<MeshRenderer>(); mr.sharedMaterial = m;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The height cue: a thin column up.
            var beam = new GameObject("Beam", new[] { typeof(MeshFilter), typeof(MeshRenderer) });
            beam.transform.SetParent(go.transform, false);
            // Beam values are local, so the disc's scale multiplies them: on a 6 m pad the beam is
            // 0.6 wide, 7.5 on y, and sits 7.5 up.
            beam.transform.localScale = new Vector3(0.05f, 250f, 0.05f);
            beam.transform.localPosition = new Vector3(0f, 250f, 0f);
            beam.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            beam.GetComponent<MeshRenderer>().sharedMaterial = m;
            return go.transform;
        }

        static Material Glow(Color c, float e)
        {
            // Standard with emission: opaque, so the pads write depth.
            var m = new Material(Shader.Find("Standard")) { color = c };
            // The Standard shader uses emission only with this keyword; e scales the colour's
            // brightness.
            m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * e);
            return m;
        }

        // Once, when a run first starts, each pad settles onto the surface found just below it.
        void SnapPads()
        {
            if (_snapped) return;
            _snapped = true;
            for (int i = 0; i < _pads.Count; i++)
            {
                var p = _pads[i];
                // The ray starts 3 m above the pad and reaches 1.5 m below it on all layers,
                // ignoring triggers and the run's own discs; a pad with nothing in that span keeps
                // its recorded height.
                if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out var hit, 4.5f, -1, QueryTriggerInteraction.Ignore)
                    && !hit.collider.transform.IsChildOf(_root))
                {
                    p.y = hit.point.y; _pads[i] = p;
                    if (i < _padTf.Count) _padTf[i].position = p + Vector3.up * 0.06f;
                }
            }
        }

        void Show(bool running)
        {
            if (running) SnapPads();
            // Pads and ghost show only during a race and the start disc only outside one.
            for (int i = 0; i < _padTf.Count; i++) _padTf[i].gameObject.SetActive(running);
            _ghost.gameObject.SetActive(running);
            _start.gameObject.SetActive(!running);
        }

        // Cleared pads green, the next one bright, the rest dim; a cleared pad's beam goes out.
        void Paint()
        {
            for (int i = 0; i < _padTf.Count; i++)
            {
                var mr = _padTf[i].GetComponent<MeshRenderer>();
                // Pads before _next are cleared, _next is lit and later ones are dim.
                mr.sharedMaterial = i < _next ? _padDone : i == _next ? _padNext : _padLater;
                _padTf[i].GetChild(0).GetComponent<MeshRenderer>().sharedMaterial = mr.sharedMaterial;
                // Cleared pads hide their beams.
                _padTf[i].GetChild(0).gameObject.SetActive(i >= _next);
            }
        }

        void Update()
        {
            // Cleared every frame; the live run re-asserts below.
            OwnsY = false;
            if (_path.Count < 2) return;
            if (_motor == null)
            {
                // Searched every frame until a motor appears; the input is read from the same
                // object.
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor) _input = _motor.GetComponent<SwingInput>();
            }
            // A missing motor or suppressed HUD ends a live race; Idle and Results just wait.
            if (_motor == null || SwingHomeScreen.HudSuppressed) { if (_state == State.Running) Quit(); return; }

            var p = _motor.transform.position;
            switch (_state)
            {
                case State.Idle:
                    // Start needs the player within 3 m horizontally and vertically of the first
                    // sample, with SwingDriver not active.
                    bool at = new Vector2(p.x - _path[0].p.x, p.z - _path[0].p.z).magnitude < StartRadius
                        && Mathf.Abs(p.y - _path[0].p.y) < StartRadius && !SwingDriver.Active;
                    OwnsY = at;
                    if (at && _input != null && _input.InteractPressed) Begin();
                    break;
                case State.Running: Step(p); break;
                case State.Results:
                    OwnsY = true;
                    // Results close on interact once 1.2 s have passed, or by themselves after 10
                    // s.
                    if ((Time.time - _resultsAt > 1.2f && _input != null && _input.InteractPressed) || Time.time - _resultsAt > 10f)
                    { _state = State.Idle; Show(false); }
                    break;
            }
            // Post runs after the state change, so the HUD shows this frame's state.
            Post(p);
        }

        void Begin()
        {
            // Every run resets its counters here; _snapped is not reset.
            _state = State.Running; _next = 0; _t0 = Time.time; _clock = 0f; _resets = 0; _holdY = 0f;
            Show(true);
            Paint();
            SwingSfx.Ui("checkpoint");
        }

        void Step(Vector3 p)
        {
            OwnsY = true;
            _clock = Time.time - _t0;
            // The ghost parks at the end once the clock passes the recording. Example: clock 5.5
            // between samples at 5.0 and 6.0 gives InverseLerp 0.5, the segment midpoint.
            float at = Mathf.Min(_clock, Recorded);
            for (int i = 1; i < _path.Count; i++)
                if (_path[i].t >= at)
                {
                    _ghost.position = Vector3.Lerp(_path[i - 1].p, _path[i].p,
                        Mathf.InverseLerp(_path[i - 1].t, _path[i].t, at)) + Vector3.up * 1f;   // chest height
                    break;
                }

            // Quit: hold Y a beat.
            if (_input != null && _input.InteractHeld) { _holdY += Time.deltaTime; if (_holdY > 0.9f) { Quit(); return; } }
            else _holdY = 0f;

            // A pad counts within 6 m horizontally and 4 m vertically. Finish returns before the
            // later code, which would index _pads past its end once the last pad is taken.
            var need = _pads[_next];
            if (new Vector2(p.x - need.x, p.z - need.z).magnitude < PadRadius && Mathf.Abs(p.y - need.y) < 4f)
            {
                _next++;
                SwingSfx.Ui(_next >= _pads.Count ? "finish" : "gate");
                if (_next >= _pads.Count) { Finish(); return; }
                Paint();
            }
            // Falling well below the roofs puts the player back on the last one.
            var last = _next == 0 ? _path[0].p : _pads[_next - 1];
            var aim = _pads[_next];
            // Example: last roof at 30, next at 45 gives a floor of 20; a player standing on a
            // street at 0 is moved back to the last roof.
            float floor = Mathf.Min(last.y, aim.y) - 10f;
            // _resets counts every put-back attempt, successful or not, and is logged at the
            // finish.
            if (_motor.Grounded && p.y < floor && aim.y > floor + 6f) { _resets++;
                if (SwingFastTravel.ToSpot(_motor, last, out _)) SwingToast.Say("BACK ON THE LAST ROOF", SwingToast.Rank.Info, 2.5f, "rooftoprun", false); }

            Guide(p, aim);
        }

        // The race camera turns the boom toward the next pad; the player's own look input
        // always wins, and the nudge leaks in once they let go.
        void Guide(Vector3 p, Vector3 target)
        {
            // Looked up lazily and again on each call while missing.
            if (_camRig == null) _camRig = FindFirstObjectByType<SwingCameraRig>();
            if (_camRig == null) return;
            var to = target - p;
            float flat = new Vector2(to.x, to.z).magnitude;
            if (flat < 3f) return;   // next to the marker: its own beam holds the frame
            // Look input of magnitude 0.625 or more cancels the nudge entirely.
            float held = _input != null ? Mathf.Clamp01(_input.LookInputMag * 1.6f) : 0f;
            // Yaw points at the target; pitch is 0.6 of its elevation, clamped to -0.5..0.4 rad.
            // Example: 20 m up over 40 m flat is 0.464 rad, so about 15.9 degrees. Weight is
            // deltaTime*1.6, capped at 1.
            _camRig.NudgeTowards(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg,
                Mathf.Clamp(Mathf.Atan2(to.y, flat) * 0.6f, -0.5f, 0.4f) * Mathf.Rad2Deg,
                Mathf.Min(1f, Time.deltaTime * 1.6f) * (1f - held));
        }

        void Finish()
        {
            _state = State.Results; _resultsAt = Time.time;
            float best = PlayerPrefs.GetFloat(BestKey, 0f);
            // A new best is any time when none is stored, or a faster time.
            _newBest = best <= 0f || _clock < best;
            if (_newBest) { PlayerPrefs.SetFloat(BestKey, _clock); PlayerPrefs.Save(); }
            // Every finish is submitted, best or not.
            SwingOnline.Submit("rooftop-run", _clock);
            Debug.Log(string.Format("[SWING] rooftop run · finish {0:0.0} s (recorded {1:0.0}), {2} put back",
                _clock, Recorded, _resets));
        }

        /// <summary>
        /// Quitting records nothing.
        /// </summary>
        void Quit() { _state = State.Idle; Show(false); }

        static string Clock(float s)
        {
            // m:ss.t, no negatives.
            int tenths = Mathf.FloorToInt(Mathf.Max(0f, s) * 10f);
            // Example: 75.36 s gives 753 tenths, shown as 1:15.3.
            return (tenths / 600) + ":" + (tenths % 600 / 10).ToString("00") + "." + (tenths % 10);
        }

        void Post(Vector3 p)
        {
            if (_state == State.Idle)
            {
                // At the start, only the interact prompt is shown.
                if (OwnsY) { SwingHud.Prompt(SwingAsk.Interact("START THE ROOFTOP RUN"), SwingHud.Pri.Interact); return; }
                var at = _path[0].p;
                // Away from it, the start sign shows within the smaller of 400 m and the marker
                // system's range.
                if (new Vector2(p.x - at.x, p.z - at.z).magnitude < Mathf.Min(SignFrom, SwingMarker.Range))
                    SwingMarker.City(at + Vector3.up * 3f, "ROOFTOP RUN", SwingMarker.Kind.Place, BestNote());
                return;
            }
            if (_state == State.Results)
            {
                const string title = "ROOFTOP RUN";
                // The rows are built once per result.
                if (_rowsFor != _resultsAt)
                {
                    _rowsFor = _resultsAt;
                    // Time and best rows turn the good colour only on a new best.
                    Color tc = _newBest ? SwingUI.GoodC : SwingUI.Ink;
                    _rows[0] = new SwingCardRow { key = "TIME", value = SwingType.Clock(_clock, true), ink = tc };
                    _rows[1] = new SwingCardRow { key = "THE RECORDED RUN", value = SwingType.Clock(Recorded, true), ink = SwingUI.Ink };
                    // The best row reads PlayerPrefs, which already holds _clock after a new best.
                    _rows[2] = new SwingCardRow { key = _newBest ? "NEW BEST" : "BEST",
                        value = SwingType.Clock(PlayerPrefs.GetFloat(BestKey, _clock), true), ink = tc };
                }
                // The DONE prompt appears only after the same 1.2 s Update waits for.
                SwingAsk skip = (Time.time - _resultsAt > 1.2f) ? SwingAsk.Interact("DONE") : default;
                // The card fades in over 0.35 s.
                float inA = Mathf.Clamp01((Time.time - _resultsAt) / 0.35f);
                SwingCard.Results(title, _rows, 3, null, skip, default, inA);
                return;
            }
            if (_state != State.Running) return;
            SwingHud.Step("rooftoprun", "ROOFTOP RUN", 0);
            // Shows the next pad's number, capped at the count, so 2/5 while heading for the
            // second pad.
            SwingHud.Count("rooftoprun.roof", "ROOF", SwingType.Ratio(Mathf.Min(_next + 1, _pads.Count), _pads.Count), SwingUI.Ink, 10);
            SwingHud.Clock("rooftoprun.time", "TIME", _clock, true, SwingUI.Ink, 20);
            SwingHud.Clock("rooftoprun.beat", "TO BEAT", Recorded, true, SwingUI.Ink, 21);
            SwingHud.Objective("LAND ON THE GLOWING PADS", SwingHud.Pri.Mission);
            if (_next < _pads.Count)
            {
                if (_roofFor != _next) { _roofFor = _next; _roofName = "ROOF " + (_next + 1); }
                // The marker sits 2 m above the next pad.
                SwingMarker.Post(_pads[_next] + Vector3.up * 2f, _roofName, SwingMarker.Kind.Target, null, true);
            }
            // The hold bar fills over the same 0.9 s that quits; -1 is passed until the hold
            // exceeds 0.05 s.
            SwingHud.Prompt(SwingAsk.Hold(SwingBtn.Y, "T", "STOP", _holdY > 0.05f ? Mathf.Clamp01(_holdY / 0.9f) : -1f),
                SwingHud.Pri.Mission);
        }

        string BestNote()
        {
            float best = PlayerPrefs.GetFloat(BestKey, 0f);
            if (best <= 0f) return null;
            // The note string is rebuilt only when the stored best changes; with no best, null is
            // returned.
            if (best != _noteFor) { _noteFor = best; _note = "BEST " + SwingType.Clock(best, true); }
            return _note;
        }
    }
}
