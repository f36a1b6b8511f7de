/*
 * Runs one timed course of gates laid along a fixed avenue. A boot hook makes one persistent
 * instance if the scene has none, and Update lays the gates again whenever SwingCityBoxes.Count
 * changes. In Idle, a player in the start circle is prompted and can press interact to start the
 * clock. In Running, gates are taken in order and a held interact cancels the run; the last gate
 * calls Finish, which keeps the best time in PlayerPrefs and submits it online. OwnsY is cleared
 * each frame and set only at the start circle, while running or while showing results.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The speed run: a timed sprint up the avenue west of the park, from the city's south end to
    /// its north end, through a gate at every cross street. It is laid out again each time the
    /// city publishes its boxes. Stand in the start circle and press interact; hold it to quit.
    /// </summary>
    public sealed class SwingSpeedRun : MonoBehaviour
    {
        private const float U = 6.76f;
        /// <summary>
        /// A stored value of 0, or no value at all, means no best time yet.
        /// </summary>
        private const string BestKey = "swing.speedrun.bestTime";
        /// <summary>
        /// Radii in the same scaled units as the gates, which are divided by U.
        /// </summary>
        private const float StartRadius = 3f, GateRadius = 9f;

        private enum State { Idle, Running, Results }

        private static SwingSpeedRun _it;
        private readonly List<Vector3> _gates = new List<Vector3>(24);
        private State _state;
        /// <summary>
        /// _laidFor −1 forces the first lay; _next is the gate to reach next, with gate 0 as the
        /// start.
        /// </summary>
        private int _laidFor = -1, _next;
        private float _t0, _clock, _resultsAt, _holdY;
        private bool _newBest;
        private SwingPlayerMotor _motor;
        private SwingInput _input;

        public static bool Running => _it != null && _it._state == State.Running;
        public static bool OwnsY { get; private set; }
        /// <summary>
        /// True only while idle with the player standing in the start circle.
        /// </summary>
        public static bool AtStart => _it != null && _it._state == State.Idle && OwnsY;
        /// <summary>The start circle, or null while the city has no avenue laid for it.</summary>
        public static Vector3? Start0 => _it != null && _it._gates.Count >= 2 ? _it._gates[0] : (Vector3?)null;
        public static string BestText
        {
            get
            {
                float best = PlayerPrefs.GetFloat(BestKey, 0f);
                return best > 0f ? "best " + SwingType.Clock(best, true) : "not run yet";
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // An instance already in the scene is used instead of a new one.
            if (_it != null || (_it = FindFirstObjectByType<SwingSpeedRun>()) != null) return;
            var go = new GameObject("~SwingSpeedRun") { hideFlags = HideFlags.HideInInspector };
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingSpeedRun>();
        }

        private void Awake() { _it = this; }
        private void OnDestroy() { if (_it == this) _it = null; OwnsY = false; }

        // A gate at each cross street along the avenue, up to the first that is off the land.
        private void Lay()
        {
            // A run in progress is dropped back to Idle because the gates it used are being
            // replaced.
            _laidFor = SwingCityBoxes.Count;
            _gates.Clear();
            if (_state == State.Running) _state = State.Idle;
            float x = -1.5f * SwingCityBoxes.CellX;
            for (int gz = SwingCityBoxes.GridZMin; gz < SwingCityBoxes.GridZMax; gz++)
            {
                float z = (gz + 0.5f) * SwingCityBoxes.CellZ;
                // Cells off land are skipped until the first land cell; after that, the first one
                // off land ends the course.
                if (!SwingShoreline.IsCityLand(x, z)) { if (_gates.Count > 0) break; continue; }
                // Each gate sits on the street surface there, converted out of city units by U.
                _gates.Add(new Vector3(x, SwingCityBoxes.StreetSurfaceHeightAt(x, z), z) / U);
            }
            if (_gates.Count >= 2)
                Debug.Log("[SWING] speed run · " + (_gates.Count - 1) + " gates up the avenue from " + _gates[0].ToString("0"));
        }

        private void Update()
        {
            OwnsY = false;
            if (SwingCityBoxes.Count > 0 && SwingCityBoxes.Count != _laidFor) Lay();
            if (_gates.Count < 2) return;
            if (!_motor)
            {
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor) _input = _motor.GetComponent<SwingInput>();
            }
            // With no player or with the HUD hidden, a running run is dropped without a result.
            if (!_motor || SwingHomeScreen.HudSuppressed) { if (_state == State.Running) _state = State.Idle; return; }

            Vector3 p = _motor.transform.position;
            bool pressed = _input != null && _input.InteractPressed;
            switch (_state)
            {
                case State.Idle:
                    Vector3 s = _gates[0];
                    // The start circle is 3 wide horizontally and ±3 vertically, and is not open
                    // while driving.
                    OwnsY = new Vector2(p.x - s.x, p.z - s.z).magnitude < StartRadius
                            && Mathf.Abs(p.y - s.y) < StartRadius && !SwingDriver.Active;
                    if (OwnsY) SwingHud.Prompt(SwingAsk.Interact("START THE SPEED RUN"), SwingHud.Pri.Interact);
                    else SwingMarker.City(s + Vector3.up * 3f, "SPEED RUN", SwingMarker.Kind.Place);
                    if (OwnsY && pressed)
                    {
                        _state = State.Running; _next = 1; _t0 = Time.time; _clock = 0f; _holdY = 0f;
                        SwingSfx.Ui("checkpoint");
                    }
                    break;
                case State.Running:
                    Step(p);
                    break;
                case State.Results:
                    OwnsY = true;
                    SwingHud.Objective((_newBest ? "NEW BEST " : "SPEED RUN ") + SwingType.Clock(_clock, true), SwingHud.Pri.Mission);
                    // Results can be dismissed by a press after 1.2 s, and close by themselves
                    // after 10 s.
                    if ((Time.time - _resultsAt > 1.2f && pressed) || Time.time - _resultsAt > 10f) _state = State.Idle;
                    break;
            }
        }

        private void Step(Vector3 p)
        {
            OwnsY = true;
            _clock = Time.time - _t0;
            // Holding interact for 0.9 s cancels the run; letting go resets the count.
            if (_input != null && _input.InteractHeld) { _holdY += Time.deltaTime; if (_holdY > 0.9f) { _state = State.Idle; return; } }
            else _holdY = 0f;
            Vector3 g = _gates[_next];
            // A gate counts within 9 horizontally and 6 vertically. At most one gate is taken per
            // frame.
            if (new Vector2(p.x - g.x, p.z - g.z).magnitude < GateRadius && Mathf.Abs(p.y - g.y) < 6f)
            {
                _next++;
                SwingSfx.Ui(_next >= _gates.Count ? "finish" : "gate");
                if (_next >= _gates.Count) { Finish(); return; }
                g = _gates[_next];
            }
            SwingHud.Step("speedrun", "SPEED RUN", 0);
            SwingHud.Clock("speedrun.time", "TIME", _clock, true, SwingUI.Ink, 20);
            SwingHud.Objective("RUN THE AVENUE · GATE " + _next + " OF " + (_gates.Count - 1), SwingHud.Pri.Mission);
            SwingMarker.Post(g + Vector3.up * 2f, "GATE", SwingMarker.Kind.Target, null, true);
            // The hold meter is hidden (−1) until 0.05 s of holding, then fills to 1 at 0.9 s.
            SwingHud.Prompt(SwingAsk.Hold(SwingBtn.Y, "T", "STOP", _holdY > 0.05f ? Mathf.Clamp01(_holdY / 0.9f) : -1f),
                SwingHud.Pri.Mission);
        }

        private void Finish()
        {
            _state = State.Results;
            _resultsAt = Time.time;
            float best = PlayerPrefs.GetFloat(BestKey, 0f);
            // A stored value of 0 or less means there is no best yet, so any finish becomes the
            // new best.
            _newBest = best <= 0f || _clock < best;
            if (_newBest) { PlayerPrefs.SetFloat(BestKey, _clock); PlayerPrefs.Save(); }
            SwingOnline.Submit(SwingOnline.Boards.SpeedRun, _clock);
            Debug.Log("[SWING] speed run · finish " + _clock.ToString("0.0") + " s" + (_newBest ? " (new best)" : ""));
        }
    }
}
