/*
 * Keeps a saved progression bar with levels and a set of up to three goals drawn from a fixed
 * pool. Progress comes in through Count from outside code, and also from Update, which watches for
 * activities starting and for nearness to goal places. Counted advances matching goals, and Done
 * pays the goal's reward through Earn, which rolls levels over. State is read lazily from
 * PlayerPrefs by Load and written back by Save after every change. Finished goals stay ticked for
 * a moment, then Update swaps each one for a fresh Pick, while Hint and OnGUI read the same list
 * for a compass line and a top-left panel.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Swing.UnityPort
{
    // Everything you do in the city feeds one bar — INFAMY or INFLUENCE, whichever stands
    // (SwingMorality.Record). Finish a goal and it counts up; fill the bar and the level
    // rises. Three goals are open at a time, and a finished one is swapped for a new one.
    public sealed class SwingGoals : MonoBehaviour
    {
        /// <summary>
        /// Reads as 1 while no instance exists, so callers never see level 0.
        /// </summary>
        public static int Level => _it != null ? _it._level : 1;

        /// <summary>
        /// A Record of exactly zero counts as not negative, so it shows INFLUENCE.
        /// </summary>
        public static string NameWord => SwingMorality.Record < 0f ? "INFAMY" : "INFLUENCE";
        public static string NameTitle => SwingMorality.Record < 0f ? "Infamy" : "Influence";

        /// <summary>
        /// Set by Awake, and again by Boot, so every static entry point below does nothing while it
        /// is null.
        /// </summary>
        private static SwingGoals _it;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // If a SwingGoals is already in the scene, its own Awake has already claimed the
            // singleton.
            if (FindFirstObjectByType<SwingGoals>() != null) return;
            var go = new GameObject("~SwingGoals");
            // Keeps the goals object alive across scene loads, so progress is not reset by a scene
            // change.
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingGoals>();
        }

        private void Awake()
        {
            _it = this;
            // Turns off the layout pass, since OnGUI only ever draws on Repaint.
            useGUILayout = false;
        }

        /// <summary>
        /// Counts sent before the instance exists are dropped, not queued.
        /// </summary>
        public static void Count(string key, int n = 1) { if (_it != null) _it.Counted(key, n); }

        /// <summary>
        /// Only clears the flag; the next Load then throws away the in-memory goals and XP and
        /// rebuilds them from PlayerPrefs.
        /// </summary>
        public static void Reload() { if (_it != null) _it._loaded = false; }

        /// <summary>
        /// Adds to the bar directly, with no goal involved; Earn clamps negative amounts to zero.
        /// </summary>
        public static void Xp(int amount) { if (_it != null) _it.Earn(amount, quiet: true); }

        /// <summary>
        /// Totals live only in memory, are never saved, and count every key whether or not a goal
        /// uses it.
        /// </summary>
        public static int Total(string key) => _totals.TryGetValue(key, out int n) ? n : 0;

        private void Counted(string key, int n)
        {
            // The running total is bumped before Load, so it grows even if the key matches no open
            // goal.
            _totals[key] = Total(key) + n;
            Load();
            foreach (var g in _goals)
            {
                // Goals still counting down after completion have a positive doneT and must not
                // complete twice.
                if (g.doneT > 0f || g.d.key != key) continue;
                // Progress caps at the goal's size: with crook (n 8) at 7, a count of 3 gives
                // min(8, 10) = 8, which completes it.
                g.have = Mathf.Min(g.d.n, g.have + n);
                if (g.have >= g.d.n) Done(g);
            }
            Save();
        }

        private void Done(Goal g)
        {
            // A positive doneT marks the goal finished; Update counts it down in unscaled seconds
            // before replacing it.
            g.doneT = 2.4f;
            SwingCompass.Say("GOAL COMPLETE  ·  " + Title(g) + "  ·  +" + g.d.xp + " " + NameWord,
                SwingUI.GoodC, 3.8f);
            SwingSfx.Ui("finish");
            // Earn may also announce a level-up, which then follows the goal message.
            Earn(g.d.xp, quiet: false);
            Debug.Log($"[SWING] goals · done: {Title(g)} (+{g.d.xp} XP)");
        }

        private void Earn(int amount, bool quiet)
        {
            Load();
            _xp += Mathf.Max(0, amount);
            bool up = false;
            // The loop allows several levels from one award: at level 1 with 200 XP, +300 gives
            // 500, minus 250 leaves 250 at level 2, below the 375 it needs.
            while (_xp >= Need(_level)) { _xp -= Need(_level); _level++; up = true; }
            if (up)
            {
                SwingCompass.Say(NameWord + " UP  ·  " + _level, SwingUI.HeroC, 4f);
                SwingSfx.Ui("checkpoint");
                Debug.Log($"[SWING] goals · level {_level}");
            }
            Save();
        }

        // The bar a level asks for; each level asks a little more than the one before.
        private static int Need(int level) => 250 + 125 * (level - 1);

        /// <summary>
        /// Pool entry; title is a format string whose {0} takes n, and place names a compass place
        /// the goal depends on.
        /// </summary>
        private sealed class Def { public string key, title, place; public int n, xp; }
        /// <summary>
        /// One open goal: have is progress toward d.n, doneT the countdown after completion, and
        /// title the cached formatted text.
        /// </summary>
        private sealed class Goal { public Def d; public int have; public float doneT;
            public string title; }

        private readonly List<Goal> _goals = new List<Goal>(3);
        /// <summary>
        /// Keys of the last five finished goals, which Pick tries to avoid drawing again.
        /// </summary>
        private readonly List<string> _recent = new List<string>(6);
        private int _xp;
        private int _level = 1;
        private bool _loaded;
        /// <summary>
        /// Last frame's state for each watched activity, used by Edge to spot the frame it begins.
        /// </summary>
        private bool _wasHelm, _wasJet, _wasChute, _wasRun, _wasSpace, _wasSub;
        /// <summary>
        /// Unscaled time at which the next visit check may run.
        /// </summary>
        private float _visitAt;
        private SwingPlayerMotor _motor;

        /// <summary>
        /// PlayerPrefs keys used by Load and Save.
        /// </summary>
        private const string KeyXp = "swing.rep.xp";
        private const string KeyLevel = "swing.rep.level";
        private const string KeyGoals = "swing.goals";
        private const string KeyRecent = "swing.goals.recent";

        /// <summary>
        /// Hint text is cached with the goal, distance and progress it was built from, so a new
        /// string is made only when one of them changes.
        /// </summary>
        private static string _hint, _hintFar;
        private static Goal _hintGoal;

        private string _lvText, _xpText, _lvWord;
        /// <summary>
        /// -1 never matches a real value, so the first OnGUI always builds the strings.
        /// </summary>
        private int _lvFor = -1, _xpFor = -1, _xpNeedFor = -1;

        private void Load()
        {
            // The flag is set first and cleared only by Reload, so later calls cost nothing.
            if (_loaded) return;
            _loaded = true;
            _xp = PlayerPrefs.GetInt(KeyXp, 0);
            // A stored level below 1 is raised to 1.
            _level = Mathf.Max(1, PlayerPrefs.GetInt(KeyLevel, 1));
            _recent.Clear();
            // Recent keys are stored joined by semicolons; empty pieces, such as from an empty
            // string, are skipped.
            foreach (string k in PlayerPrefs.GetString(KeyRecent, "").Split(';'))
                if (!string.IsNullOrEmpty(k)) _recent.Add(k);
            _goals.Clear();
            // Goals are stored as "key:have;" entries.
            foreach (string pair in PlayerPrefs.GetString(KeyGoals, "").Split(';'))
            {
                // The last colon is taken because keys like visit:MARINA hold a colon themselves:
                // "visit:MARINA:0" splits into visit:MARINA and 0.
                int colon = pair.LastIndexOf(':');
                // Skips the empty piece after the trailing semicolon and any entry with no key
                // before the colon.
                if (colon <= 0) continue;
                var d = Find(pair.Substring(0, colon));
                // Keys not in the pool and repeats of a goal already loaded are dropped.
                if (d == null || _goals.Exists(x => x.d == d)) continue;
                // A progress value that fails to parse leaves have at 0.
                int.TryParse(pair.Substring(colon + 1), out int have);
                // Clamping to n-1 means a loaded goal is never already complete, so completion
                // still goes through Counted and Done.
                _goals.Add(new Goal { d = d, have = Mathf.Clamp(have, 0, d.n - 1) });
            }
            // This runs whenever no saved goal survives the parse, not only on a first load;
            // starter goals whose place is not Available are skipped.
            if (_goals.Count == 0)
            {
                // The very first load opens on a fixed set of starter goals, where the
                // city offers them, and fills the rest from the pool.
                foreach (string key in new[] { "crook", "course", "visit:MARINA" })
                {
                    var d = Find(key);
                    if (d != null && Available(d)) _goals.Add(new Goal { d = d });
                }
            }
            // Tops the list up to three, stopping early if Pick has nothing left to offer.
            while (_goals.Count < 3)
            {
                var d = Pick();
                if (d == null) break;
                _goals.Add(new Goal { d = d });
            }
        }

        private void Save()
        {
            PlayerPrefs.SetInt(KeyXp, _xp);
            PlayerPrefs.SetInt(KeyLevel, _level);
            var sb = new StringBuilder();
            // Goals in their completion countdown are left out, so after a restart Load draws
            // replacements for them.
            foreach (var g in _goals) if (g.doneT <= 0f) sb.Append(g.d.key).Append(':').Append(g.have).Append(';');
            PlayerPrefs.SetString(KeyGoals, sb.ToString());
            PlayerPrefs.SetString(KeyRecent, string.Join(";", _recent));
            // Flushes to disk on every change.
            PlayerPrefs.Save();
        }

        // The pool is everything the game knows how to measure from Update and from its
        // own counts. A goal whose place is not in the scene is left out of the draw.
        private static readonly Def[] Pool =
        {
            new Def { key = "crime", title = "STOP {0} CRIMES", n = 3, xp = 300 },
            new Def { key = "crook", title = "TAKE DOWN {0} CROOKS", n = 8, xp = 200 },
            new Def { key = "course", title = "FINISH THE FREE-RUN COURSE", n = 1, xp = 250,
                place = "FREE-RUN COURSE" },
            new Def { key = "lesson", title = "FINISH THE SHOOTING LESSON", n = 1, xp = 250,
                place = "GUN RANGE" },
            new Def { key = "house", title = "CLEAR THE SHOOT HOUSE", n = 1, xp = 250,
                place = "GUN RANGE" },
            new Def { key = "overwatch", title = "FINISH THE SNIPER LESSON", n = 1, xp = 300,
                place = "SNIPER LESSON" },
            new Def { key = "visit:CARRIER", title = "GET TO THE CARRIER", n = 1, xp = 150,
                place = "CARRIER" },
            new Def { key = "visit:MARINA", title = "VISIT THE MARINA", n = 1, xp = 100,
                place = "MARINA" },
            new Def { key = "visit:TIMES SQUARE", title = "SWING THROUGH TIMES SQUARE", n = 1,
                xp = 100, place = "TIMES SQUARE" },
            new Def { key = "boat", title = "TAKE A BOAT OUT", n = 1, xp = 150, place = "MARINA" },
            new Def { key = "jet", title = "FLY A JET OFF THE CARRIER", n = 1, xp = 250,
                place = "CARRIER" },
            new Def { key = "eject", title = "EJECT AND RIDE THE CHUTE DOWN", n = 1, xp = 200 },
            new Def { key = "waterrun", title = "RUN ACROSS THE WATER (SPEED)", n = 1, xp = 150 },
            new Def { key = "space", title = "REACH SPACE", n = 1, xp = 400 },
            new Def { key = "subway", title = "RIDE THE SUBWAY", n = 1, xp = 100 },
            new Def { key = "shark", title = "FEED SOMEONE TO THE SHARK", n = 1, xp = 150 },
        };

        private static readonly Dictionary<string, int> _totals = new Dictionary<string, int>();

        private static Def Find(string key)
        {
            // First match by key, or null.
            foreach (var d in Pool) if (d.key == key) return d;
            return null;
        }

        /// <summary>
        /// Checks that the scene actually holds what a goal needs; keys without a case are always
        /// open.
        /// </summary>
        private static bool Available(Def d)
        {
            string key = d.key;
            switch (key)
            {
                case "course":   return SwingAlleyCourse.BlockBuilt;
                case "lesson":
                case "house":    return SwingGunRange.Built;
                case "overwatch": return SwingOverwatch.Nest.HasValue;
                case "visit:CARRIER":
                case "jet":      return SwingCarrier.At(out _, out _);
                case "visit:MARINA":
                case "boat":     return SwingBoats.MarinaAt(out _);
                // Space needs the space system active and either the orbit or the flight route
                // open.
                case "space":    return SwingSpace.Active && (SwingSpace.OrbitOpen || SwingSpace.FlightOpen);
                case "subway":   return SwingSubway.Origins.Count > 0;
                default:         return true;
            }
        }

        /// <summary>
        /// Draws from pool entries that are open, not already shown and not recent; if none are
        /// left, it allows recent ones, and returns null only when nothing is open at all.
        /// </summary>
        private Def Pick()
        {
            var ok = new List<Def>(Pool.Length);
            foreach (var d in Pool)
                if (!_goals.Exists(g => g.d == d) && !_recent.Contains(d.key) && Available(d)) ok.Add(d);
            if (ok.Count == 0)
                foreach (var d in Pool)
                    if (!_goals.Exists(g => g.d == d) && Available(d)) ok.Add(d);
            // Random.Range with int bounds excludes the upper bound, so every index in ok can be
            // chosen.
            return ok.Count > 0 ? ok[UnityEngine.Random.Range(0, ok.Count)] : null;
        }

        private void Update()
        {
            Load();
            if (_motor == null)
                _motor = FindFirstObjectByType<SwingPlayerMotor>();

            // Unscaled time lets the completion countdown run even when the game's time scale is
            // changed.
            float dt = Time.unscaledDeltaTime;
            for (int i = 0; i < _goals.Count; i++)
            {
                var g = _goals[i];
                if (g.doneT <= 0f) continue;
                g.doneT -= dt;
                if (g.doneT > 0f) continue;
                // The finished key goes on the recent list, trimmed to the newest five.
                _recent.Add(g.d.key);
                while (_recent.Count > 5) _recent.RemoveAt(0);
                var next = Pick();
                // Replacement keeps the goal's row position; when nothing can be drawn the row is
                // removed and i steps back so the next goal is not skipped.
                if (next != null) _goals[i] = new Goal { d = next };
                else { _goals.RemoveAt(i); i--; }
                Save();
            }

            // Things you only find out about by doing — rising edges, so holding a control does not count twice.
            Edge(SwingBoats.AtHelm, ref _wasHelm, "boat");
            Edge(SwingAircraft.Piloting, ref _wasJet, "jet");
            // The chute counts only when it is held outside a skydive.
            Edge(SwingParachute.Holding && !SwingSkydive.Running, ref _wasChute, "eject");
            Edge(SwingWaterRun.Running, ref _wasRun, "waterrun");
            Edge(SwingSpace.InSpace, ref _wasSpace, "space");
            Edge(SwingSubwayTrain.Riding, ref _wasSub, "subway");

            // Visit checks run at most twice a second.
            if (_motor != null && Time.unscaledTime > _visitAt)
            {
                _visitAt = Time.unscaledTime + 0.5f;
                Vector3 me = _motor.transform.position;
                foreach (var g in _goals)
                {
                    if (g.doneT > 0f || !g.d.key.StartsWith("visit:")) continue;
                    if (!SwingCompass.PlaceAt(g.d.place, out var t)) continue;
                    // Distance uses only x and z, ignoring height; Counted may complete the goal,
                    // and its doneT then excludes it from later checks.
                    if (new Vector2(t.x - me.x, t.z - me.z).magnitude < 45f) Counted(g.d.key, 1);
                }
            }
        }

        /// <summary>
        /// Counts once per rising edge; was is updated every frame so holding the state does not
        /// count again.
        /// </summary>
        private void Edge(bool now, ref bool was, string key)
        {
            if (now && !was) Counted(key, 1);
            was = now;
        }

        /// <summary>
        /// Gives the first unfinished goal tied to a place, with its distance, or else the first
        /// unfinished goal with its progress; false in story mode, with no instance, or when no
        /// goal is open.
        /// </summary>
        public static bool Hint(Vector3 me, out string text)
        {
            text = null;
            if (SwingSaveGame.InStory) return false;
            if (_it == null) return false;
            _it.Load();
            var list = _it._goals;

            // A goal that has to be reached catches the eye first, with how far it is — that's the thing to walk toward.
            for (int i = 0; i < list.Count; i++)
            {
                var g = list[i];
                if (g.doneT > 0f || string.IsNullOrEmpty(g.d.place)) continue;
                if (!SwingCompass.PlaceAt(g.d.place, out var t)) continue;
                // The cache compares the formatted distance, so the hint string is rebuilt only
                // when the shown text changes.
                string far = SwingType.Metres(new Vector2(t.x - me.x, t.z - me.z).magnitude);
                if (_hint == null || _hintGoal != g || _hintFar != far)
                {
                    _hintGoal = g;
                    _hintFar = far;
                    _hint = "GOAL · " + Title(g) + " · " + far;
                }
                text = _hint;
                return true;
            }

            // Otherwise, what is still to do.
            for (int i = 0; i < list.Count; i++)
            {
                var g = list[i];
                if (g.doneT > 0f) continue;
                // A null _hintFar tells a cached progress line apart from a cached distance line
                // for the same goal.
                if (_hint == null || _hintGoal != g || _hintFar != null || _hintHave != g.have)
                {
                    _hintGoal = g;
                    _hintFar = null;
                    _hintHave = g.have;
                    // The have/n ratio is shown only for goals that need more than one count.
                    _hint = "GOAL · " + Title(g) + (g.d.n > 1 ? "  " + SwingType.Ratio(g.have, g.d.n) : "");
                }
                text = _hint;
                return true;
            }
            return false;
        }

        /// <summary>
        /// -1 forces the first progress line to be built.
        /// </summary>
        private static int _hintHave = -1;

        // The page is open or it is not.
        public static bool Shown = true;

        private void OnGUI()
        {
            GUI.depth = 40;
            // Drawing happens only on Repaint and only while the page is shown.
            if (Event.current.type != EventType.Repaint || !Shown) return;
            if (!SwingCompass.Visible || SwingSaveGame.InStory || SwingPauseMenu.Up) return;
            if (SwingHud.MissionUp || SwingMarker.InMission) return;
            // Ga scales every size below for the current UI scale.
            float Ga = SwingUI.K;
            float pad = 26f * Ga, gap = 28f * Ga, lvH = 40f * Ga, rowH = 32f * Ga, barH = 12f * Ga;
            int rows = _goals.Count;

            // The panel is at least 420 scaled units wide and grows to fit the widest title and
            // ratio.
            float w = 420f * Ga;
            foreach (var g in _goals)
            {
                float gw = pad * 2f + gap + SwingType.CapsWidth(Title(g), 27f);
                if (g.d.n > 1) gw += 16f * Ga + SwingType.CapsWidth(SwingType.Ratio(g.have, g.d.n), 27f);
                if (gw > w) w = gw;
            }
            // The page stops where the compass column starts.
            float cap = (Screen.width - SwingHud.CompassRow.width) * 0.5f - SwingHud.Margin - 12f * Ga;
            // If the room left beside the compass is under 300 scaled units, the panel is not
            // drawn at all.
            if (cap < 300f * Ga) return;
            w = Mathf.Ceil(Mathf.Min(w, cap));
            // Height is top pad, level line, gap, bar, one block per goal and bottom pad: at Ga 1
            // with three goals, 14+40+6+12+3×60+18 = 270.
            float h = Mathf.Round(14f * Ga + lvH + 6f * Ga + barH + rows * (12f * Ga + rowH + 4f * Ga + barH) + 18f * Ga);
            // Nothing is drawn when Dock gives no frame for the panel.
            if (!SwingHud.Dock(SwingHud.Region.TopLeft, "goals", new Vector2(w, h),
                               50, out var df))
                return;
            SwingBox.Draw(df, 1f, false);

            float x = df.x + pad, iw = df.width - pad * 2f, y = df.y + 14f * Ga;

            // Level and XP labels are rebuilt only when their inputs change, not every repaint.
            if (_lvFor != _level || _lvWord != NameWord) { _lvFor = _level; _lvWord = NameWord;
                _lvText = _lvWord + " " + _level; }
            int need = Need(_level);
            if (_xpFor != _xp || _xpNeedFor != need) { _xpFor = _xp; _xpNeedFor = need;
                _xpText = _xp + " / " + need; }
            SwingType.Caps(new Rect(x, y, iw, lvH), _lvText, 36f, SwingUI.White, TextAnchor.MiddleLeft);
            SwingType.Caps(new Rect(x, y, iw, lvH), _xpText, 27f, SwingUI.Paper, TextAnchor.MiddleRight);
            y += lvH + 6f * Ga;
            // Bar fill is XP over the current level's need, clamped to 0–1.
            SwingMeter.Bar(new Rect(x, y, iw, barH), Mathf.Clamp01(_xp / (float)need), SwingUI.White, 1f);
            y += barH;

            for (int i = 0; i < rows; i++)
            {
                var g = _goals[i];
                y += 12f * Ga;
                bool done = g.doneT > 0f;
                Color c = done ? SwingUI.GoodC : SwingUI.White;
                if (done)
                    SwingBox.Tick(new Rect(x, y + (rowH - 20f * Ga) * 0.5f, 20f * Ga, 20f * Ga), SwingUI.GoodC, 1f);
                else
                    SwingBox.Square(new Vector2(x + 9f * Ga, y + rowH * 0.5f), 10f * Ga, SwingUI.White, 1f, false);
                SwingType.Caps(new Rect(x + gap, y, iw - gap, rowH), Title(g), 27f, c, TextAnchor.MiddleLeft);
                if (g.d.n > 1)
                    SwingType.Caps(new Rect(x, y, iw, rowH), SwingType.Ratio(g.have, g.d.n), 27f,
                                   SwingUI.Paper, TextAnchor.MiddleRight);
                y += rowH + 4f * Ga;
                // A finished goal shows a full bar; Max guards against dividing by zero.
                float f = done ? 1f : g.have / (float)Mathf.Max(1, g.d.n);
                SwingMeter.Bar(new Rect(x + gap, y, iw - gap, barH), f, c, 1f);
                y += barH;
            }
        }

        /// <summary>
        /// Formats the title once per Goal; a replacement Goal starts with no title and formats its
        /// own.
        /// </summary>
        private static string Title(Goal g) => g.title ??= string.Format(g.d.title, g.d.n);
    }
}
