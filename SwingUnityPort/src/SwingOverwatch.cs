using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The sniper lesson: its nest on the tallest big roof, the ring at the nest where it is
    /// started (which owns the Y button while he stands in it), its run and the best score kept
    /// in the save. Y in the ring opens rooms behind windows of a tower in view of the nest
    /// (SwingRealCells) and stands one of the range's figures in each; he shoots them from the
    /// nest with the gunner's sniper rifle. Its rules are the gun range's shooting lesson's as its
    /// sniper stage runs them: every man up at once, a full magazine, done when every one is hit,
    /// scored on hit quality and on the rounds spent; holding Y quits.
    /// </summary>
    public static class SwingOverwatch
    {
        private const float U = 6.76f;
        /// <summary>A roof must be at least this wide and deep, in metres.</summary>
        private const float RoofMetres = 26f;
        /// <summary>The start ring's radius, in metres.</summary>
        private const float Ring = 4f;
        private const string BestKey = "swing.overwatch.lesson.best";
        /// <summary>Men in the rooms: the range's sniper stage stands three targets.</summary>
        private const int Men = 3;
        /// <summary>The nest stands this far in from the roof's edge, and his eye this high over it: the sniper job's lip and eye.</summary>
        private const float Lip = 1f, EyeY = 1.65f;
        /// <summary>
        /// A figure's chest and head over its feet: the range target's board runs from its post's
        /// top at 1.0 m to 1.9 m, the head its top fifth.
        /// </summary>
        private const float ChestY = 1.45f, HeadY = 1.81f;
        /// <summary>How far from the nest he may go, and how long Y is held to quit: the range's.</summary>
        private const float LeaveMetres = 14f, QuitHold = 1f;

        private static Vector3? _nest;
        private static int _boxesRead = -1;
        private static SwingPlayerMotor _him;

        /// <summary>Whether a lesson is being run.</summary>
        public static bool Running { get; private set; }

        /// <summary>
        /// The nest, in metres: on the tallest big roof, at the middle of its edge on the side
        /// toward the middle of the city, a metre in from it (the sniper job's lip). From the
        /// roof's middle the roof itself hides every window lower than it. Null with no such roof.
        /// </summary>
        public static Vector3? Nest
        {
            get
            {
                IReadOnlyList<SwingCityBoxes.Box> boxes = SwingCityBoxes.Boxes;
                int n = boxes != null ? boxes.Count : 0;
                if (n == _boxesRead) return _nest;
                // The city is read again whenever its boxes change (a new city).
                _boxesRead = n;
                _nest = null;
                float best = float.MinValue, x = 0f, z = 0f;
                int ground = 0;
                SwingCityBoxes.Box roof = default(SwingCityBoxes.Box);
                for (int i = 0; i < n; i++)
                {
                    SwingCityBoxes.Box b = boxes[i];
                    if (b.floorOnly || b.baseY != 0f) continue;
                    x += b.x; z += b.z; ground++;
                    if (b.w < RoofMetres * U || b.d < RoofMetres * U || b.top <= best) continue;
                    best = b.top;
                    roof = b;
                }
                if (best == float.MinValue) return null;
                // The side is picked as the sniper job picks its roof's face toward the lawn.
                Vector2 to = new Vector2(x / ground - roof.x, z / ground - roof.z);
                bool alongX = Mathf.Abs(to.x) / roof.w > Mathf.Abs(to.y) / roof.d;
                Facing = alongX ? new Vector3(Mathf.Sign(to.x), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(to.y));
                float half = (alongX ? roof.w : roof.d) * 0.5f / U;
                _nest = new Vector3(roof.x, roof.top, roof.z) / U + Facing * (half - Lip);
                return _nest;
            }
        }

        /// <summary>Which way the nest looks out over its roof's edge.</summary>
        public static Vector3 Facing { get; private set; }

        /// <summary>Whether he stands in the nest's start ring with no lesson on.</summary>
        public static bool AtStart
        {
            get
            {
                if (Running) return false;
                Vector3? nest = Nest;
                if (!nest.HasValue) return false;
                if (_him == null) _him = Object.FindFirstObjectByType<SwingPlayerMotor>();
                if (_him == null) return false;
                Vector3 d = _him.transform.position - nest.Value;
                return new Vector2(d.x, d.z).sqrMagnitude < Ring * Ring && Mathf.Abs(d.y) < 3f;
            }
        }

        /// <summary>The lesson owns the Y button in its start ring and while it runs.</summary>
        public static bool OwnsY => Running || AtStart;

        /// <summary>The best score from the save, for the map.</summary>
        public static string BestText
        {
            get
            {
                int best = PlayerPrefs.GetInt(BestKey, 0);
                return best > 0 ? "best " + best : "not run yet";
            }
        }

        /// <summary>The lesson's run, on an object of its own made at load.</summary>
        [DefaultExecutionOrder(71)]
        private sealed class Lesson : MonoBehaviour
        {
            enum State { Idle, Running, Results }

            State _state;
            SwingPlayerMotor _motor;
            SwingInput _input;
            SwingGunner _gunner;
            float _lookedAt = -10f;
            /// <summary>The tower whose rooms are open, and a figure in each: they stay for the next run.</summary>
            SwingFacadeWindows _tower;
            readonly List<SwingRangeTarget> _men = new List<SwingRangeTarget>(Men);
            int _had;
            bool _handed, _yFromRing, _newBest;
            int _shotsAtStart, _hits, _score, _best;
            float _startTime, _resultsAt, _held, _points, _accuracy, _time;
            string _rank = "";
            readonly SwingAsk[] _asks = new SwingAsk[4];
            readonly SwingCardRow[] _rows = new SwingCardRow[5];
            float _rowsAt = -1f;

            [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
            static void Boot()
            {
                var go = new GameObject("~SwingOverwatch");
                DontDestroyOnLoad(go);
                go.AddComponent<Lesson>();
            }

            void Update()
            {
                // The player is looked up at most twice a second while missing.
                if (_motor == null && Time.unscaledTime - _lookedAt > 0.5f)
                {
                    _lookedAt = Time.unscaledTime;
                    _motor = FindFirstObjectByType<SwingPlayerMotor>();
                    if (_motor != null)
                    {
                        _input = _motor.GetComponent<SwingInput>();
                        _gunner = _motor.GetComponentInChildren<SwingGunner>();
                        if (_gunner == null) _gunner = FindFirstObjectByType<SwingGunner>();
                    }
                }
                // No player, no nest or a hidden HUD: a running lesson is left silently.
                if (_motor == null || SwingHomeScreen.HudSuppressed || !Nest.HasValue)
                {
                    if (Running) Leave("");
                    _state = State.Idle;
                    return;
                }
                switch (_state)
                {
                    case State.Idle:
                        if (AtStart && CanStart() && _input != null && _input.InteractPressed) Begin();
                        break;
                    case State.Running: Tick(); break;
                    case State.Results:
                        float elapsed = Time.time - _resultsAt;
                        // DONE is read after 1.2 s, so a press meant for the last man does not close
                        // the card; it closes itself after 12 s.
                        if (elapsed > 1.2f && _input != null && _input.InteractPressed || elapsed >= 12f) Close();
                        break;
                }
                Post();
            }

            bool CanStart()
            {
                if (SwingDriver.Active || SwingDriver.Transitioning || _motor.Seated || SwingPlayerDamage.Dead) return false;
                if (SwingCourseMission.Running || SwingRangeMission.Running) return false;
                return _input == null || !_input.MenuOpen && !_input.SettingsOpen && !_input.CharacterStudioActive;
            }

            void Begin()
            {
                if (_gunner == null) { Banner("NO GUN TO SHOOT WITH"); return; }
                if (!OpenRooms())
                {
                    Debug.Log("[SWING] sniper lesson · no rooms to open: " + SwingRealCells.LastWhy);
                    Banner(SwingRealCells.LastWhy.ToUpperInvariant());
                    return;
                }
                // Gunner is lent for the run; what it replaced is given back when the card closes.
                _handed = SwingAbilityWheel.Hand("GUNNER", out _had);
                if (!_handed) { Banner("GUNNER IS NOT ON THE WHEEL"); return; }
                _gunner.MissionWeapon(SwingGunner.Weapon.Sniper, 0);
                foreach (SwingRangeTarget man in _men)
                {
                    man.Struck = OnStruck;
                    man.Raise();
                }
                _hits = 0; _points = 0f; _held = 0f;
                _shotsAtStart = _gunner.ShotCount;
                _startTime = Time.time;
                // The press that started it is still held; it must be let go before a hold quits.
                _yFromRing = true;
                Running = true;
                _state = State.Running;
                Vector3 d = _tower.transform.position - Nest.Value;
                Debug.Log(string.Format("[SWING] sniper lesson · started: {0} rooms open on {1}, {2:0} m from the nest, a man in each",
                    _men.Count, _tower.name, new Vector2(d.x, d.z).magnitude));
            }

            /// <summary>
            /// Opens rooms on the nearest tower out past the nest where a man in each can be seen from it,
            /// from both ends of a lean, and stands a figure in each facing out. Rooms opened by an
            /// earlier run are used again.
            /// </summary>
            bool OpenRooms()
            {
                if (_tower != null && _men.Count > 0) return true;
                _men.Clear();
                Vector3 nest = Nest.Value, eye = nest + Vector3.up * EyeY;
                var towers = new List<SwingFacadeWindows>(FindObjectsByType<SwingFacadeWindows>(FindObjectsSortMode.None));
                towers.Sort((a, b) => Flat(a.transform.position - nest).CompareTo(Flat(b.transform.position - nest)));
                foreach (SwingFacadeWindows t in towers)
                {
                    // Only towers out past the nest's edge are in view of it.
                    Vector3 to = t.transform.position - nest;
                    if (Vector3.Dot(to, Facing) <= 0f) continue;
                    Vector3 lean = Vector3.Cross(Vector3.up, new Vector3(to.x, 0f, to.z).normalized) * _gunner.leanDistance;
                    if (SwingRealCells.CanOpen(t, eye - lean, eye + lean, Men, eye.y, SwingCameraRig.FpLookDown, ChestY, HeadY) < Men) continue;
                    List<SwingRealCells.Room> rooms = SwingRealCells.Open(t, eye - lean, eye + lean, Men, eye.y,
                        SwingCameraRig.FpLookDown, ChestY, HeadY);
                    foreach (SwingRealCells.Room r in rooms)
                    {
                        SwingRangeTarget man = SwingRangeTarget.Create(t.transform, SwingRangeTarget.Kind.Hostile, r.stand,
                            Mathf.Atan2(r.outward.x, r.outward.z) * Mathf.Rad2Deg, 1f);
                        man.practice = false;
                        man.Lower();
                        _men.Add(man);
                    }
                    _tower = t;
                    return _men.Count > 0;
                }
                return false;
            }

            static float Flat(Vector3 d) { return new Vector2(d.x, d.z).magnitude; }

            void Tick()
            {
                if (SwingDriver.Active || SwingPlayerDamage.Dead) { Leave("RANGE CLOSED"); return; }
                // Gunner taken off the wheel by other means: nothing is handed back.
                if (!SwingAbilityWheel.GunnerEnabled) { _handed = false; Leave("RANGE CLOSED"); return; }
                SwingMissionRange.Stay("the sniper lesson", Flat(_motor.transform.position - Nest.Value), LeaveMetres, null,
                    () => Leave("LEFT THE RANGE"));
                bool hold = _input != null && _input.InteractHeld;
                if (_yFromRing)
                {
                    if (!hold) _yFromRing = false;
                    hold = false;
                }
                // Unscaled time, so a slowed clock does not stretch the one-second hold.
                _held = hold ? _held + Time.unscaledDeltaTime : 0f;
                if (_held >= QuitHold) { Leave("LEFT THE RANGE"); return; }
                if (_hits >= _men.Count) Finish();
            }

            void OnStruck(SwingRangeTarget t, float score, Vector3 at, SwingGunner.Weapon weapon)
            {
                // 0.95 and up plays the top hit sound.
                SwingSfx.HitConfirm(score >= 0.95f);
                _hits++;
                _points += score;
            }

            void Finish()
            {
                int possible = _men.Count;
                // At least one round, so no shots does not divide by zero.
                int shots = Mathf.Max(1, _gunner.ShotCount - _shotsAtStart);
                _accuracy = Mathf.Clamp01((float)_hits / shots);
                // Mean hit quality over every man, and men over rounds spent, scored as the range's lesson.
                float quality = _points / possible;
                _score = SwingRangeMission.LessonScore(quality, Mathf.Clamp01((float)possible / shots), out _rank);
                _best = PlayerPrefs.GetInt(BestKey, 0);
                _newBest = _score > _best;
                if (_newBest)
                {
                    PlayerPrefs.SetInt(BestKey, _score);
                    PlayerPrefs.Save();
                    _best = _score;
                }
                SwingOnline.Submit(SwingOnline.Boards.Sniper, _score);
                _time = Time.time - _startTime;
                Debug.Log(string.Format("[SWING] sniper lesson · done: {0}/{1} hit with {2} rounds ({3:0}%), ",
                    _hits, possible, shots, _accuracy * 100f) + string.Format("quality {0:0.00}, score {1} rank {2}, {3:0.0} s", quality, _score, _rank, _time));
                End();
                _state = State.Results;
                _resultsAt = Time.time;
                _gunner.LeaveScope();
                SwingSfx.Ui("finish");
                SwingGoals.Count("overwatch", 1);
                SwingGoals.Xp(100);
            }

            /// <summary>The men go down and unhooked, the rooms' lamps are mended and the lesson is off.</summary>
            void End()
            {
                foreach (SwingRangeTarget man in _men)
                {
                    if (man == null) continue;
                    man.Struck = null;
                    if (man.Up) man.Lower();
                }
                SwingRoomLamp.MendAll();
                Running = false;
            }

            void Leave(string why)
            {
                End();
                if (_handed) SwingAbilityWheel.Restore(_had);
                _handed = false;
                _state = State.Idle;
                // An empty reason leaves without a banner.
                if (why.Length > 0) Banner(why);
                Debug.Log("[SWING] sniper lesson · left" + (why.Length > 0 ? ": " + why : ""));
            }

            void Close()
            {
                if (_handed) SwingAbilityWheel.Restore(_had);
                _handed = false;
                _state = State.Idle;
            }

            void Banner(string text)
            {
                SwingToast.Say(text, SwingToast.Rank.Info, 2.5f, "overwatch", false);
            }

            void Post()
            {
                if (_state == State.Idle)
                {
                    if (AtStart) SwingHud.Prompt(SwingAsk.Interact("START THE LESSON"), SwingHud.Pri.Interact);
                    else if ((Nest.Value - _motor.transform.position).sqrMagnitude < 40f * 40f)
                        SwingMarker.City(Nest.Value + Vector3.up * 2.9f, "SNIPER LESSON", SwingMarker.Kind.Place,
                            PlayerPrefs.GetInt(BestKey, 0) > 0 ? "BEST " + PlayerPrefs.GetInt(BestKey, 0) : null);
                    return;
                }
                if (_state == State.Results)
                {
                    // Rows are built once for each results card.
                    if (_rowsAt != _resultsAt)
                    {
                        _rowsAt = _resultsAt;
                        _rows[0] = new SwingCardRow { key = "TARGETS HIT", value = SwingType.Ratio(_hits, _men.Count), ink = SwingUI.Ink };
                        _rows[1] = new SwingCardRow { key = "ACCURACY", value = Mathf.RoundToInt(_accuracy * 100f) + "%", ink = SwingUI.Ink };
                        _rows[2] = new SwingCardRow { key = "TIME", value = SwingType.Clock(_time, true), ink = SwingUI.Ink };
                        _rows[3] = new SwingCardRow { key = "SCORE", value = SwingType.Int(_score), ink = SwingUI.Ink };
                        _rows[4] = new SwingCardRow { key = _newBest ? "NEW BEST" : "BEST", value = _best.ToString(),
                            ink = _newBest ? SwingUI.GoodC : SwingUI.Ink };
                    }
                    float elapsed = Time.time - _resultsAt;
                    SwingCard.Results("LESSON COMPLETE", _rows, _rows.Length, _rank,
                        elapsed > 1.2f ? SwingAsk.Interact("DONE") : default(SwingAsk), default(SwingAsk),
                        Mathf.Clamp01(elapsed / 0.35f));
                    return;
                }
                SwingHud.Step("overwatch", "SNIPER LESSON", 0);
                SwingHud.Count("overwatch.hits", "SNIPER", _hits + " / " + _men.Count, SwingUI.Ink, 10);
                SwingHud.Objective("LONG RANGE: THE ROUND DROPS", SwingHud.Pri.Mission);
                int n = 0;
                if (_gunner.CurrentAmmo <= 0 && !_gunner.Reloading) _asks[n++] = SwingAsk.Press(SwingBtn.LB, "R", "RELOAD");
                else if (_gunner.IsSniper && !_gunner.Scoped) _asks[n++] = SwingAsk.Click(SwingBtn.RS, "MIDDLE MOUSE", "INTO THE SCOPE");
                else if (_gunner.IsSniper)
                {
                    _asks[n++] = SwingAsk.Press(SwingBtn.DPad, "WHEEL", "ZOOM");
                    _asks[n++] = SwingAsk.Together(SwingBtn.LT, SwingBtn.DPad, "RIGHT CLICK", "[ ]", "LEAN");
                }
                _asks[n++] = SwingAsk.Hold(SwingBtn.Y, "T", "QUIT", _held > 0.25f ? Mathf.Clamp01(_held / QuitHold) : -1f);
                SwingHud.Prompt(_asks, n, SwingHud.Pri.Mission, false);
            }
        }
    }
}
