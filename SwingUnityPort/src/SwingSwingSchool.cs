/*
 * Builds a four-stage swinging course of platforms and glowing blocks out over the water, then
 * runs it as a timed lesson. Construction is retried every 90 frames until TryBuild finds water,
 * and `_built` gates everything after that. Once built, Update drives an Idle → Running → Results
 * → Idle cycle: the interact press at the start circle calls Begin, Step checks web hits and
 * landings each frame against `_stage`, `_anchorNext` and `_stageDone`, and Finish stores the best
 * time. Post runs after the state logic in the same frame, so the HUD and prompts always match the
 * state just decided.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// SWING SCHOOL. Four stages laid out across platforms over the sea, each one
    /// teaching one piece of swinging. Stage three asks for a left-hand shot and a
    /// right-hand shot. Stage four asks for left, right, left, and then a landing.
    ///
    /// Webbing a block with the wrong hand is called out, but it still counts.
    /// Falling puts you back on the stage's platform. Quitting is a long Y press.
    /// </summary>
    public sealed class SwingSwingSchool : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key for the best finish time in seconds; a missing key reads as 0, and any
        /// value of 0 or below means no run has been recorded.
        /// </summary>
        const string BestKey = "swing.school.bestTime";
        /// <summary>
        /// Added to the base sea height to place `_origin`, so every platform and block sits this
        /// far above it; the fall check in Step also measures from this height.
        /// </summary>
        const float H = 26f;       // how high the school's platforms stand

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points at this component, so a
        /// second instance being destroyed does not clear the live one.
        /// </summary>
        public static SwingSwingSchool Instance { get; private set; }

        /// <summary>
        /// Idle waits at the start circle, Running is a lesson in progress, and Results shows the
        /// score card until it is dismissed or times out.
        /// </summary>
        enum State { Idle, Running, Results }

        State _state = State.Idle;
        bool _built;
        /// <summary>
        /// The basis used by P_: `_fwd` is world +Z and `_side` is world −X, so a positive side
        /// offset moves toward −X.
        /// </summary>
        Vector3 _origin, _fwd, _side;
        Vector3 _startCircle;

        /// <summary>
        /// Parallel lists: `_platTf[i]` is the box built for `_plats[i]`, and stages refer to
        /// platforms by these indexes.
        /// </summary>
        readonly List<Vector3> _plats = new List<Vector3>();
        readonly List<Transform> _platTf = new List<Transform>();
        /// <summary>
        /// Filled by Block in TryBuild; each entry's `tf` stays null until the block box is created
        /// in the loop after the stages are defined.
        /// </summary>
        readonly List<Anchor> _anchors = new List<Anchor>();

        // the start circle, for the prompt
        public static bool OwnsY { get; private set; }
        /// <summary>
        /// True only while idle with the player standing inside the start circle, because OwnsY is
        /// set from the proximity test only in the Idle branch.
        /// </summary>
        public static bool AtStart => Instance != null && Instance._state == State.Idle && OwnsY;
        /// <summary>
        /// Null until TryBuild has completed, so callers can tell a missing course from a course at
        /// the origin.
        /// </summary>
        public static Vector3? Start0 => Instance != null && Instance._built ? Instance._startCircle : (Vector3?)null;

        /// <summary>
        /// A struct, so changing a copied element has no effect until it is written back into
        /// `_anchors`.
        /// </summary>
        struct Anchor { public Vector3 at; public bool left; public Transform tf; }

        /// <summary>
        /// `from` is the platform a stage starts on and `to` is where it must land; the blocks in
        /// `anchors` must be webbed in list order.
        /// </summary>
        sealed class Stage
        {
            public string title, how;
            public int from, to;                     // indexes into _plats
            public List<int> anchors = new List<int>();   // indexes into _anchors, in ORDER
        }
        readonly List<Stage> _stages = new List<Stage>();

        Transform _root, _circle, _goalRing;
        TextMesh _label;
        Material _glow, _glowHot, _plat, _pillar;
        SwingPlayerMotor _motor;
        SwingInput _input;
        SwingWebSystem _webs;

        /// <summary>
        /// `_stage` indexes `_stages`, `_anchorNext` is the position within the current stage's
        /// anchor list of the next block to web, and `_falls` counts resets across the whole run.
        /// </summary>
        int _stage, _anchorNext, _falls;
        /// <summary>
        /// `_t0` is when the run began and `_clock` is the elapsed time, refreshed on every Step; a
        /// fall does not reset `_t0`.
        /// </summary>
        float _t0, _clock, _resultsAt;
        bool _newBest, _wasAttached, _stageDone;
        float _stageDoneAt;
        /// <summary>
        /// Prompt buffer: at most one step prompt from Now plus the quit prompt, so two slots are
        /// enough.
        /// </summary>
        readonly SwingAsk[] _asks = new SwingAsk[2];
        /// <summary>
        /// Three result rows: the time, the falls, and either the new best or the stored best.
        /// </summary>
        readonly SwingCardRow[] _rows = new SwingCardRow[3];

        /// <summary>
        /// Reads the stored best each time it is called, so a new best saved by Finish shows up at
        /// once.
        /// </summary>
        public static string BestText => PlayerPrefs.GetFloat(BestKey, 0) > 0f ? "best " + Clock(PlayerPrefs.GetFloat(BestKey, 0)) : "not run yet";

        void Awake() => Instance = this;
        /// <summary>
        /// OwnsY is static, so it is cleared here to stop a destroyed course from keeping its claim
        /// on Y.
        /// </summary>
        void OnDestroy() { if (Instance == this) Instance = null; OwnsY = false; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Boot() { }

        /// <summary>
        /// Walks west from x = 0 in steps of 2, for up to 4000 steps, until the ocean check reports
        /// water. It then anchors the rig 45 units farther west and searches back east for land to
        /// hold the start circle. Returning early leaves `_built` false, so Update will call this
        /// again later.
        /// </summary>
        void TryBuild()
        {
            // the rig goes out on the open sea, at the first water to the west
            float baseY = -2.0710058f;
            float probe = 0;
            for (int i = 0; i < 4000 && SwingOcean.IsLand(probe * 6.76f, 0f); probe -= 2f, i++) { }
            if (SwingOcean.IsLand(probe * 6.76f, 0f)) return;   // still on land, try again later
            _fwd = Vector3.forward; _side = Vector3.left;
            // The origin sits at z = −120 and stands H above the base height.
            _origin = new Vector3(probe - 45f, baseY + H, -120f);

            // the start circle: the nearest land east of that water
            var start = probe + 6f;
            // Steps east from 6 past the water sample, up to 20 steps of 2, until land is found;
            // if none turns up, the circle stays wherever the loop stopped.
            for (int i = 0; i < 20 && !SwingOcean.IsLand(start * 6.76f, -811.2f); start += 2f, i++) { }
            // Casts down 120 units from height 60 against all layers, ignoring triggers, to set
            // the circle on the ground; if nothing is hit, the circle uses y = 0.12.
            var hit = Physics.Raycast(new Vector3(start, 60f, -120f), Vector3.down, out var rh, 120f, ~0, QueryTriggerInteraction.Ignore)
                ? rh.point.y : 0.12f;
            _startCircle = new Vector3(start, hit, -120f);

            // ---- the four rungs ------------------------------------------------
            _root = new GameObject("SwingSchool").transform;
            _root.SetParent(transform, false);
            var c = SwingAbilityWheel.ColourOf("SWING");
            // Both glows use the SWING wheel colour; the hot one's emission is roughly three times
            // stronger and marks the blocks still to come.
            _glow = Glow(c, 1.6f); _glowHot = Glow(c, 5.0f);
            _plat = Plain(new Color(0.26f, 0.28f, 0.31f));
            _pillar = Plain(new Color(0.18f, 0.19f, 0.21f));

            // Adds a platform centred on the course line at the given distance along `_fwd` and
            // returns its index for the stage definitions.
            int P(float along) { _plats.Add(P_(0, 0, along)); return _plats.Count - 1; }

            // every anchor rides a pillar up out of the platform, so the eye is drawn
            // to it and "where do I go" answers itself
            int Block(float side, float up, float along, bool left)
            {
                // Records only a position and handedness here; the visible block and its pillar
                // are built after all stages exist.
                _anchors.Add(new Anchor { at = P_(side, up, along), left = left });
                return _anchors.Count - 1;
            }

            // the rung platforms
            int p0 = P(0),  p1 = P(30), p2 = P(78), p3 = P(140), p4 = P(238);

            // Titles keep a four-character numbered prefix that Post strips with Substring(4), so
            // "1 · THE LINE" shows as "THE LINE".
            var s1 = new Stage { title = "1 · THE LINE", how = "Look up at the glowing block, HOLD  {RT}, and step off the edge.",
                                 from = p0, to = p1,
                                 anchors = { Block(-5, 20, 15, false) } };
            var s2 = new Stage { title = "2 · LET GO", how = "HOLD  {RT} on the block, swing through — and LET GO at the top to fly on.",
                                 from = p1, to = p2,
                                 anchors = { Block(-5, 22, 50, false) } };
            var s3 = new Stage { title = "3 · LEFT & RIGHT", how = "Left block: {LT}. Right block: {RT}. Shoot one, let go, shoot the other.",
                                 from = p2, to = p3,
                                 anchors = { Block(7, 21, 96, true), Block(-7, 21, 120, false) } };
            var s4 = new Stage { title = "4 · FLOW", how = "Hand to hand, all the way — {LT}, {RT}, {LT} — and land it.",
                                 from = p3, to = p4,
                                 anchors = { Block(7, 22, 160, true), Block(-7, 22, 188, false), Block(7, 22, 214, true) } };
            _stages.Add(s1); _stages.Add(s2); _stages.Add(s3); _stages.Add(s4);

            foreach (var p in _plats)
                _platTf.Add(Box("Platform", p + Vector3.down * 0.5f, new Vector3(7f, 1f, 7f), _plat, true));
            for (int i = 0; i < _anchors.Count; i++)
            {
                var a = _anchors[i];
                // Each pillar runs from one unit below the base height to 3 units above its
                // block's centre, and the box is centred between the two ends.
                float deck = baseY - 1f, top = a.at.y + 3f;
                Box("Pillar", new Vector3(a.at.x, (deck + top) * 0.5f, a.at.z) + _side * (a.at.x > _origin.x ? 0 : 0),
                    new Vector3(1.4f, top - deck, 1.4f), _pillar, true);
                a.tf = Box("Block", a.at, new Vector3(3.2f, 3.2f, 3.2f), _glow, true);
                // Writes the struct copy back so the block's transform is kept.
                _anchors[i] = a;
            }
            _goalRing = Ring(_glowHot);

            // the start circle
            _circle = Box("StartCircle", _startCircle + Vector3.up * 0.04f, new Vector3(6f, 0.05f, 6f), _glow, false);
            // Box has already removed the cube's collider; the mesh is then swapped for a cylinder
            // and flattened into a disc.
            _circle.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            _circle.localScale = new Vector3(6f, 0.03f, 6f);

            // floating label
            var l = new GameObject("Label");
            l.transform.SetParent(_root, false);
            l.transform.position = _startCircle + Vector3.up * 3.0f;
            _label = l.AddComponent<TextMesh>();
            _label.text = "SWING SCHOOL"; _label.fontSize = 96; _label.characterSize = 0.07f;
            _label.anchor = TextAnchor.MiddleCenter; _label.fontStyle = FontStyle.Bold;
            _label.color = c;

            _built = true;
            Debug.Log($"[SWING] swing school · the rig off the west shore at {_origin}, the start circle at {_startCircle}");
        }

        /// <summary>
        /// Every part is parented under `_root`. A non-solid part loses its collider through
        /// Object.Destroy, which takes effect at the end of the frame.
        /// </summary>
        Transform Box(string name, Vector3 at, Vector3 size, Material m, bool solid)
        {
            var b = GameObject.CreatePrimitive(PrimitiveType.Cube);
            b.name = name;
            b.transform.SetParent(_root, false);
            b.transform.position = at;
            b.transform.localScale = size;
            b.GetComponent<MeshRenderer>().sharedMaterial = m;
            if (!solid) Object.Destroy(b.GetComponent<Collider>());
            return b.transform;
        }

        Transform Ring(Material m)
        {
            // Built with only a filter and a renderer, so the goal ring has no collider and never
            // blocks the landing.
            var r = new GameObject("GoalRing", typeof(MeshFilter), typeof(MeshRenderer));
            r.transform.SetParent(_root, false);
            r.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            r.GetComponent<MeshRenderer>().sharedMaterial = m;
            r.transform.localScale = new Vector3(6.4f, 0.02f, 6.4f);
            return r.transform;
        }

        /// <summary>
        /// Turns on the Standard shader's emission and scales the emission colour by `e`, so a
        /// larger `e` glows brighter.
        /// </summary>
        static Material Glow(Color c, float e)
        {
            var m = new Material(Shader.Find("Standard")) { color = c };
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", c * e);
            return m;
        }
        static Material Plain(Color c)
        {
            var m = new Material(Shader.Find("Standard")) { color = c };
            m.SetFloat("_Glossiness", 0.2f);
            return m;
        }

        // ---- state --------------------------------------------------------------

        void Update()
        {
            // Cleared at the top of every frame so the claim lapses whenever no branch below sets
            // it again, including on the early returns.
            OwnsY = false;

            if (!_built)
            {
                // try again every 90 frames until the rig finds open sea
                if (Time.frameCount % 90 == 0) TryBuild();
                return;
            }

            // Looks up the motor lazily because it may appear after this component starts; the
            // input and web components are taken from the same object.
            if (_motor == null)
            {
                _motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor) { _input = _motor.GetComponent<SwingInput>(); _webs = _motor.GetComponent<SwingWebSystem>(); }
            }
            // A missing motor or a suppressed HUD ends a running lesson, and returning here also
            // skips Post, so no prompts are shown.
            if (_motor == null || SwingHomeScreen.HudSuppressed)
            {
                if (_state == State.Running) Quit();
                return;
            }

            var p = _motor.transform.position;

            // Copies the camera's rotation so the label always faces the view.
            if (_label && Camera.main) _label.transform.rotation = Camera.main.transform.rotation;

            switch (_state)
            {
                case State.Idle:
                    // Near means within 3 units horizontally and 3 units vertically of the
                    // circle's centre.
                    bool near = new Vector2(p.x - _startCircle.x, p.z - _startCircle.z).magnitude < 3
                             && Mathf.Abs(p.y - _startCircle.y) < 3f;
                    OwnsY = near;
                    if (near && _input != null && _input.InteractPressed)
                    {
                        if (!SwingAbilityWheel.WebsEnabled) Say("PICK SWING ON THE WHEEL FIRST", false);
                        else Begin();
                    }
                    break;

                case State.Running:
                    Step(p);
                    break;

                case State.Results:
                    OwnsY = true;
                    // Interact closes the results only after 1.2 s, the same moment Post starts
                    // offering DONE; the card closes by itself after 12 s.
                    if ((Time.time - _resultsAt > 1.2f && _input != null && _input.InteractPressed)
                        || Time.time - _resultsAt > 12f) _state = State.Idle;
                    break;
            }

            if (_circle) _circle.gameObject.SetActive(_state != State.Running);
            if (_label) _label.gameObject.SetActive(_state != State.Running);
            if (_goalRing) _goalRing.gameObject.SetActive(_state == State.Running);

            Post();
        }

        // ---- run ----------------------------------------------------------------

        void Begin()
        {
            _state = State.Running;
            // The quit-hold timer is reset so a hold left over from an earlier run is not counted
            // toward a quit.
            _stage = 0; _falls = 0; _holdY = 0;
            _t0 = Time.time;
            StartStage();
            SwingSfx.Ui("checkpoint");
        }

        /// <summary>
        /// Used both for a fresh run and after a fall. It releases any webs, clears the stage's
        /// block progress, teleports the player 0.1 above the start platform facing along `_fwd`
        /// (yaw 0 for +Z), and moves the goal ring onto the landing platform.
        /// </summary>
        void StartStage()
        {
            _anchorNext = 0;
            _wasAttached = false;
            _stageDone = false;
            if (_webs != null) _webs.ReleaseAll();

            SwingFastTravel.ToSpot(_motor, _plats[_stages[_stage].from] + Vector3.up * 0.1f, out _);
            if (_motor != null) _motor.FaceYaw(Mathf.Atan2(_fwd.x, _fwd.z) * Mathf.Rad2Deg);

            _goalRing.position = _plats[_stages[_stage].to] + Vector3.up * 0.06f;
            Paint();
        }

        // only the blocks still to come wear the hot glow
        void Paint()
        {
            var s = _stages[_stage];
            for (int i = 0; i < _anchors.Count; i++)
            {
                // Block indexes are not repeated within a stage, so IndexOf gives the block's
                // position in the order. For example, in stage four with `_anchorNext` = 1, the
                // first block returns to the plain glow and the other two stay hot.
                bool lit = s.anchors.Contains(i) && s.anchors.IndexOf(i) >= _anchorNext;
                _anchors[i].tf.GetComponent<MeshRenderer>().sharedMaterial = lit ? _glowHot : _glow;
            }
        }

        void Step(Vector3 p)
        {
            OwnsY = true;
            _clock = Time.time - _t0;
            var s = _stages[_stage];

            // ---- the next block pulses ---
            int want = _anchorNext < s.anchors.Count ? s.anchors[_anchorNext] : -1;
            if (want >= 0)
            {
                // Scales the next block between 0.88 and 1.12 of its size at 7 radians per second.
                float pulse = 1f + 0.12f * Mathf.Sin(Time.time * 7f);
                _anchors[want].tf.localScale = Vector3.one * 3.2f * pulse;
            }

            // did a web land within reach of the next block? The wrong hand is called
            // out from stage three on, but the block counts anyway.
            bool attached = false;
            // Hand 0 asks for the left web (true), which matches the left/right test below. Both
            // hands are checked in one frame, so each can take a consecutive block in that frame.
            if (_webs != null)
                for (int hand = 0; hand < 2; hand++)
                    if (_webs.TryGetAnchor(hand == 0, out var hit))
                    {
                        attached = true;
                        if (_anchorNext < s.anchors.Count)
                        {
                            var a = _anchors[s.anchors[_anchorNext]];
                            // A hit counts when it lands within 3.5 units of the block's centre,
                            // about the reach of its 3.2-unit cube.
                            if ((hit - a.at).magnitude < 3.5f)
                            {
                                // Stage index 2 is stage three, so the first two stages never
                                // check which hand was used.
                                if ((hand == 0) != a.left && _stage >= 2)
                                    Say(a.left ? "WRONG HAND  ·  A LEFT BLOCK TAKES THE LEFT HAND"
                                               : "WRONG HAND  ·  A RIGHT BLOCK TAKES THE RIGHT HAND", false);
                                // Restores the normal size, because the pulse has left the block
                                // at whatever scale it reached this frame.
                                _anchors[s.anchors[_anchorNext]].tf.localScale = Vector3.one * 3.2f;  // and it takes it anyway
                                _anchorNext++;
                                Paint();
                                SwingSfx.Ui("gate");
                            }
                        }
                    }
            _wasAttached = attached;

            // ---- the landing ---
            var landAt = _plats[s.to];
            // The landing test checks only position and grounding, within 4 units horizontally and
            // 1.5 vertically of the platform point; it does not look at how many blocks were
            // webbed.
            if (!_stageDone && _motor.Grounded)
            {
                var d = new Vector2(p.x - landAt.x, p.z - landAt.z).magnitude;
                if (d < 4f && Mathf.Abs(p.y - landAt.y) < 1.5f)
                {
                    _stageDone = true; _stageDoneAt = Time.time;
                    SwingSfx.Ui(_stage == _stages.Count - 1 ? "finish" : "checkpoint");
                }
            }

            // ---- on to the next rung ---
            if (_stageDone && Time.time - _stageDoneAt > 1.4f)
            {
                if (_stage == _stages.Count - 1) { Finish(); return; }
                _stage++;
                _anchorNext = 0;
                _stageDone = false;
                _goalRing.position = _plats[_stages[_stage].to] + Vector3.up * 0.06f;
                Paint();
            }

            // fell well below the rig: back to the stage's platform
            if (p.y < _origin.y - 10f)
            {
                _falls++;
                Say("FELL  ·  BACK TO THE PLATFORM", true);
                StartStage();
            }

            // quit
            if (_input != null && _input.InteractHeld)
            {
                _holdY += Time.deltaTime;
                if (_holdY > 0.9f) { Quit(); return; }
            }
            else _holdY = 0;
        }

        float _holdY;

        /// <summary>
        /// Picks the objective text and the matching button prompt for the current moment. Returns
        /// an empty string with no prompt once the stage has been landed.
        /// </summary>
        string Now(out SwingAsk ask)
        {
            ask = default;
            var s = _stages[_stage];
            bool attached = _webs != null && _webs.HasAttachedWeb;

            if (_stageDone) return "";
            if (_anchorNext < s.anchors.Count)
            {
                var a = _anchors[s.anchors[_anchorNext]];

                // clearing a gap with one hand: teach the release
                if (attached && _motor != null && _motor.Velocity.y > 1.5f
                    && Vector3.Dot(_motor.transform.position - _anchors[s.anchors[Mathf.Max(0, _anchorNext - 1)]].at, _fwd) > 0
                    && _anchorNext > 0)
                {
                    ask = LetGo();
                    return "LET GO AT THE TOP";
                }

                ask = Web(a.left);
                if (_stage == 0) return "WEB THE GLOWING BLOCK AND STEP OFF";
                else if (_stage == 1) return a.left ? "WEB THE LEFT BLOCK" : "WEB THE GLOWING BLOCK";
                else if (_stage == 2) return a.left ? "WEB THE LEFT BLOCK" : "WEB THE RIGHT BLOCK";
                else return a.left ? "WEB THE LEFT BLOCK" : "WEB THE RIGHT BLOCK";
            }

            // With every block taken, any upward speed above 0.5 while still on a web asks for the
            // release before the landing.
            if (attached && _motor != null && _motor.Velocity.y > 0.5f)
            {
                ask = LetGo();
                return "LET GO AT THE TOP";
            }

            return attached ? "SWING THROUGH" : "LAND ON THE RING";
        }

        /// <summary>
        /// A left block maps to LT labelled "RIGHT CLICK", and a right block maps to RT labelled
        /// "LEFT CLICK".
        /// </summary>
        static SwingAsk Web(bool left) =>
            left ? SwingAsk.Hold(SwingBtn.LT, "RIGHT CLICK", "WEB")
                 : SwingAsk.Hold(SwingBtn.RT, "LEFT CLICK", "WEB");

        /// <summary>
        /// Shows the LT release only when the left web alone is attached; both webs attached, or
        /// the right web alone, shows RT.
        /// </summary>
        SwingAsk LetGo() =>
            _webs != null && _webs.TryGetAnchor(true, out _) && !_webs.TryGetAnchor(false, out _)
                ? SwingAsk.Release(SwingBtn.LT, "RIGHT CLICK", "LET GO")
                : SwingAsk.Release(SwingBtn.RT, "LEFT CLICK", "LET GO");

        // ---- finish -------------------------------------------------------------

        void Finish()
        {
            _state = State.Results;
            _resultsAt = Time.time;

            float best = PlayerPrefs.GetFloat(BestKey, 0);
            _newBest = best <= 0f || _clock < best;
            if (_newBest) { PlayerPrefs.SetFloat(BestKey, _clock); PlayerPrefs.Save(); }
            SwingOnline.Submit("swing-school", _clock);

            if (_webs != null) _webs.ReleaseAll();
            SwingFastTravel.ToSpot(_motor, _startCircle + Vector3.up * 0.2f, out _);
            Debug.Log($"[SWING] swing school · finished in {_clock:0.0} s with {_falls} falls");
        }

        /// <summary>
        /// Leaves without recording a time and sends the player back to the start circle, if a
        /// motor exists.
        /// </summary>
        void Quit()
        {
            _state = State.Idle;
            if (_webs != null) _webs.ReleaseAll();
            if (_motor != null) SwingFastTravel.ToSpot(_motor, _startCircle + Vector3.up * 0.2f, out _);
        }

        /// <summary>
        /// Shows a 2.5 s toast; `bad` switches it from the Info rank to the Danger rank.
        /// </summary>
        static void Say(string text, bool bad = false) =>
            SwingToast.Say(text, bad ? SwingToast.Rank.Danger : SwingToast.Rank.Info, 2.5f, "swingschool", false);

        /// <summary>
        /// Formats time as minutes:seconds.tenths, clamping negatives to 0. For example, 83.47 s
        /// gives t = 834, which becomes 1, then 23, then 4, shown as "1:23.4".
        /// </summary>
        static string Clock(float s)
        {
            int t = Mathf.FloorToInt(Mathf.Max(0, s) * 10f);
            return $"{t / 600}:{(t % 600) / 10:00}.{t % 10}";
        }

        // ---- the HUD ------------------------------------------------------------

        void Post()
        {
            switch (_state)
            {
                case State.Idle:
                    // Idle prompts appear only while the player stands in the start circle.
                    if (!OwnsY) break;
                    // with webs off there is no hand to teach with yet, so the prompt
                    // asks the player to pick swing on the wheel first
                    if (SwingAbilityWheel.WebsEnabled) SwingHud.Prompt(SwingAsk.Interact("START SWING SCHOOL"), SwingHud.Pri.Interact);
                    else SwingHud.Prompt(SwingAsk.Hold(SwingBtn.LB, "TAB", "PICK SWING ON THE WHEEL"), SwingHud.Pri.Interact);
                    break;

                case State.Running:
                    var s = _stages[_stage];
                    SwingHud.Step("swingschool", "SWING SCHOOL  ·  STAGE " + (_stage + 1) + " OF " + _stages.Count, 0);
                    // The counter turns the good colour once the stage's landing is done.
                    SwingHud.Count("swingschool.blocks", s.title.Substring(4), SwingType.Ratio(_anchorNext, s.anchors.Count), _stageDone ? SwingUI.GoodC : SwingUI.Ink, 10);
                    if (_falls > 0) SwingHud.Count("swingschool.falls", "FALLS", _falls, SwingUI.DangerC, 11);
                    SwingHud.Clock("swingschool.time", "TIME", _clock, true, SwingUI.Ink, 20);

                    int k = 0;
                    if (_stageDone) SwingHud.Objective(s.title.Substring(4) + " LEARNED", SwingHud.Pri.Mission, SwingUI.GoodC);
                    else
                    {
                        SwingAsk ask;
                        SwingHud.Objective(Now(out ask), SwingHud.Pri.Mission);
                        if (!ask.None) _asks[k++] = ask;
                    }
                    // The quit prompt's fill is shown only after 0.05 s of holding; −1 means no
                    // fill. At most two prompts are shown.
                    _asks[k++] = SwingAsk.Hold(SwingBtn.Y, "T", "QUIT", _holdY > 0.05f ? Mathf.Clamp01(_holdY / 0.9f) : -1f);
                    SwingHud.Prompt(_asks, k, SwingHud.Pri.Mission);
                    break;

                case State.Results:
                    float best = PlayerPrefs.GetFloat(BestKey, 0);
                    _rows[0] = new SwingCardRow { key = "TIME", value = SwingType.Clock(_clock, true), ink = SwingUI.Ink };
                    _rows[1] = new SwingCardRow { key = "FALLS", value = SwingType.Int(_falls), ink = SwingUI.Ink };
                    _rows[2] = _newBest ? new SwingCardRow { key = "NEW BEST", value = SwingType.Clock(_clock, true), ink = SwingUI.GoodC }
                                        : new SwingCardRow { key = "BEST", value = SwingType.Clock(best, true), ink = SwingUI.Ink };
                    // Seconds since the results opened: the card fades in over 0.3 s, and DONE
                    // appears after 1.2 s.
                    float a = Time.time - _resultsAt;
                    SwingCard.Results("SWING SCHOOL", _rows, 3, null,
                        a > 1.2f ? SwingAsk.Interact("DONE") : default, default, Mathf.Clamp01(a / 0.3f));
                    break;
            }
        }

        /// <summary>
        /// Converts course coordinates into world space. For example, Block(7, 21, 96) becomes
        /// `_origin` + (−7, 21, 96).
        /// </summary>
        Vector3 P_(float side, float up, float along) => _origin + _side * side + Vector3.up * up + _fwd * along;
    }
}
