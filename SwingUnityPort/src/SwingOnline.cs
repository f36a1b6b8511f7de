using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Leaderboards;

namespace Swing.UnityPort
{
    /// <summary>
    /// The online end of the project: Unity Authentication and Leaderboards.
    ///
    /// Everything here is optional. Signed in, a finished run's score goes to the
    /// board and a Top 10 shows how it sits against everyone's; signed out,
    /// no score is sent and the game is the game it was. A run is never
    /// held back waiting for the network — <see cref="Submit"/> is handed the
    /// number and forgets it.
    /// </summary>
    [DefaultExecutionOrder(215)]
    public sealed class SwingOnline : MonoBehaviour
    {
        /// <summary>One board per scoring mode. These ids are the ones set up on
        /// the Leaderboards service.</summary>
        public static class Boards
        {
            public const string Course = "Free-Run_Coursefree-run-course";
            public const string ShootingLesson = "shooting-lesson";
            public const string ShootHouse = "shoot-house";
            public const string Sniper = "overwatch";
            public const string SwingSchool = "swing-school";
            public const string RooftopRun = "rooftop-run";
            public const string WebRun = "web-run";
            public const string SpeedRun = "speed-run";
        }

        public enum State { Starting, SignedOut, Working, SignedIn, Offline }

        /// <summary>
        /// Cap on the numbered login ids tried by SignUp. Past it, an "already exists" error is no
        /// longer retried.
        /// </summary>
        private const int MostLogins = 500;
        private const string DeclinedKey = "swing.online.declined";
        private static SwingOnline _it;

        public static State Status { get; private set; } = State.Starting;
        public static string Error { get; private set; } = "";
        public static string Name { get; private set; } = "";
        public static string LoginId { get; private set; } = "";
        public static bool SignedIn => Status == State.SignedIn;

        /// <summary>Kept across runs in PlayerPrefs.</summary>
        public static bool Declined
        {
            get => PlayerPrefs.GetInt(DeclinedKey, 0) == 1;
            set { PlayerPrefs.SetInt(DeclinedKey, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        private static bool Web => Application.platform == RuntimePlatform.WebGLPlayer;

        /// <summary>
        /// Runs once after the first scene loads. The guard keeps an object already placed in the
        /// scene from getting a second copy.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (FindFirstObjectByType<SwingOnline>() != null) return;
            var go = new GameObject("~SwingOnline");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingOnline>();
        }

        /// <summary>Start the services; a session left from last time signs
        /// straight back in.</summary>
        private async void Start()
        {
            // WebGL never touches the services, and Offline stays for the whole session.
            if (Web) { Status = State.Offline; return; }
            try
            {
                await UnityServices.InitializeAsync();
                // Only a stored session signs straight back in. Without one the player has to
                // choose to sign in from the home screen.
                if (AuthenticationService.Instance.SessionTokenExists)
                {
                    Status = State.Working;
                    await AuthenticationService.Instance.SignInAnonymouslyAsync();
                    await Signed();
                    return;
                }
                Status = State.SignedOut;
            }
            catch (Exception e) { Fail(e, State.Offline, "Can't reach the SWING servers right now."); }
        }

        /// <summary>Why a name can't be used, or "" when it can.</summary>
        public static string CheckName(string user)
        {
            user = (user ?? "").Trim();
            if (user.Length < 3 || user.Length > 20) return "A name is 3 to 20 characters.";
            for (int i = 0; i < user.Length; i++)
            {
                char c = user[i];
                bool plain = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
                if (!plain && c != '.' && c != '-' && c != '@' && c != '_')
                    return "A name uses letters, numbers and . - @ _ only.";
            }
            return "";
        }

        /// <summary>The one rule the service enforces, told where it is broken.</summary>
        public static string CheckPassword(string pass)
        {
            pass = pass ?? "";
            if (pass.Length < 8 || pass.Length > 30) return "A password is 8 to 30 characters.";
            bool upper = false, lower = false, digit = false, other = false;
            foreach (char c in pass)
            {
                if (char.IsUpper(c)) upper = true;
                else if (char.IsLower(c)) lower = true;
                else if (char.IsDigit(c)) digit = true;
                else other = true;
            }
            return upper && lower && digit && other
                ? ""
                : "A password needs a capital, a small letter, a number and a symbol.";
        }

        public static void ClearError() => Error = "";

        /// <summary>Sign in — a typed number is taken as the numbered login id.</summary>
        public static async void SignIn(string user, string pass)
        {
            // Ignored while a call is in flight or before Start has settled, so two sign-ins never
            // overlap.
            if (Web || Status == State.Working || Status == State.Starting) return;
            // This must run before CheckName. Typing "42" becomes "id_42", which passes the name
            // rule.
            user = LoginOf(user);
            var problem = CheckName(user);
            if (problem.Length == 0 && string.IsNullOrEmpty(pass)) problem = "Type your password.";
            if (problem.Length > 0) { Error = problem; return; }
            Status = State.Working;
            Error = "";
            try
            {
                // Any current session is dropped first, so the new sign-in replaces it rather than
                // mixing with it.
                if (AuthenticationService.Instance.IsSignedIn) AuthenticationService.Instance.SignOut(true);
                await AuthenticationService.Instance.SignInWithUsernamePasswordAsync(user.Trim(), pass);
                await Signed();
            }
            catch (Exception e) { Fail(e, State.SignedOut, "Couldn't sign in. Try again."); }
        }

        /// <summary>The login ID a typed number opens. Anything else is itself.</summary>
        private static string LoginOf(string typed)
        {
            typed = (typed ?? "").Trim();
            return typed.Length > 0 && long.TryParse(typed, out _) ? "id_" + typed : typed;
        }

        /// <summary>Make an account under the first free numbered login ID, then
        /// give it the chosen name.</summary>
        public static async void SignUp(string user, string pass)
        {
            if (Web || Status == State.Working || Status == State.Starting) return;
            var problem = CheckName(user);
            if (problem.Length == 0) problem = CheckPassword(pass);
            if (problem.Length > 0) { Error = problem; return; }
            Status = State.Working;
            Error = "";
            try
            {
                if (AuthenticationService.Instance.IsSignedIn) AuthenticationService.Instance.SignOut(true);
                // Tries id_1, id_2 and so on. A taken id throws, and the filter swallows it and
                // moves on. Once n reaches 500, or on any other error, the exception reaches the
                // outer catch.
                for (int n = 1;; n++)
                {
                    try
                    {
                        await AuthenticationService.Instance.SignUpWithUsernamePasswordAsync("id_" + n, pass);
                        break;
                    }
                    catch (Exception e) when (n < MostLogins && Taken((e.Message ?? "").ToString()))
                    {
                        // somebody got there first — take the next number, and the
                        // next, until a free one comes up
                    }
                }
                // the display name the play services shows
                try { await AuthenticationService.Instance.UpdatePlayerNameAsync(user.Trim()); }
                catch (Exception e) { Debug.LogWarning("[SWING] online · couldn't set the player name: " + e.Message); }
                // A failed name update is only logged. The account still signs in and falls back
                // to "Player" if it has no name.
                await Signed();
                Debug.Log("[SWING] online · account made: " + Name);
            }
            catch (Exception e) { Fail(e, State.SignedOut, "Couldn't make the account. Try again."); }
        }

        public static void SignOut()
        {
            if (Web) return;
            try { if (AuthenticationService.Instance.IsSignedIn) AuthenticationService.Instance.SignOut(true); }
            catch (Exception e) { Debug.LogWarning("[SWING] online · sign out: " + e.Message); }
            Status = State.SignedOut;
            Name = "";
            LoginId = "";
            Error = "";
            Tables.Clear();
        }

        /// <summary>
        /// Shared end of every sign-in. It clears Declined and drops cached tables so boards
        /// refetch for this player.
        /// </summary>
        private static async Task Signed()
        {
            // The name first: GetPlayerNameAsync fetches it when it isn't already here.
            var name = AuthenticationService.Instance.PlayerName;
            if (string.IsNullOrEmpty(name))
            {
                try { name = await AuthenticationService.Instance.GetPlayerNameAsync(false); }
                catch (Exception e) { Debug.LogWarning("[SWING] online · player name: " + e.Message); }
            }
            Name = Clean(name);
            if (Name.Length == 0) Name = "Player";

            // The login id is the username this account signs in with.
            LoginId = AuthenticationService.Instance.PlayerInfo?.Username ?? "";
            if (LoginId.Length == 0)
            {
                try
                {
                    var info = await AuthenticationService.Instance.GetPlayerInfoAsync();
                    LoginId = info?.Username ?? "";
                }
                catch (Exception e) { Debug.LogWarning("[SWING] online · login id: " + e.Message); }
            }
            Status = State.SignedIn;
            Error = "";
            Declined = false;
            Tables.Clear();
            Debug.Log("[SWING] online · signed in as " + Name);
        }

        /// <summary>The name before its hash — the service keeps
        /// "Name#1234" and every screen wants to show just what the player chose.</summary>
        private static string Clean(string n)
        {
            if (string.IsNullOrEmpty(n)) return "";
            int i = n.LastIndexOf('#');
            // "Ann#1234" gives "Ann". A name that starts with '#' is kept whole, so it never
            // becomes empty here.
            return i > 0 ? n.Substring(0, i) : n;
        }

        private static bool Taken(string m) =>
            m.Contains("USERNAME_ALREADY_EXISTS") || m.Contains("ENTITY_EXISTS") || m.Contains("already exists");

        private static void Fail(Exception e, State fallback, string otherwise)
        {
            Status = fallback;
            var m = e.Message ?? "";
            // Known credential and network messages get fixed wording. Anything else shows the
            // caller's fallback text.
            Error = m.Contains("WRONG_USERNAME_PASSWORD") || m.Contains("Invalid username or password")
                  ? "That login ID and password don't match."
                  : m.Contains("Network") || m.Contains("Transport") || m.Contains("resolve host") || m.Contains("Cannot connect")
                    ? "Can't reach the SWING servers right now."
                    : otherwise;
            Debug.LogWarning("[SWING] online · " + e.GetType().Name + ": " + m);
        }

        // ----------------------------------------------------------------- scores

        /// <summary>Send a run's score. Higher is better on every board — a time is
        /// sent as the score it is worth — so the services' own Descending rule does
        /// the ordering and nothing on either side has to know which way is best.</summary>
        public static async void Submit(string board, double score)
        {
            // Signed-out, zero or negative scores are dropped without a call.
            if (!SignedIn || score <= 0 || string.IsNullOrEmpty(board)) return;
            try
            {
                await LeaderboardsService.Instance.AddPlayerScoreAsync(board, score);
                // -999 puts the last fetch well over 45 s back, so the next Top call refetches.
                if (Tables.TryGetValue(board, out var t)) t.at = -999; // stale — refetch next look
                Debug.Log($"[SWING] online · {board}: {score:0.###} sent");
            }
            catch (Exception e) { Debug.LogWarning($"[SWING] online · {board}: couldn't send {score:0.###} — {e.Message}"); }
        }

        public sealed class Row { public int rank; public string name; public double score; public bool me; }

        public sealed class Table
        {
            public readonly List<Row> top = new List<Row>(10);
            public Row me;
            public bool loading, loaded;
            public float at = -999;   // unscaled time of the last fetch
            public string error = "";
        }

        private static readonly Dictionary<string, Table> Tables = new Dictionary<string, Table>();

        /// <summary>A board's Top 10 plus this player's own row for it. Fetched when
        /// first asked for and kept ~45 seconds, so calling this every frame costs
        /// nothing. Signed out: an empty, "not loaded" table.</summary>
        public static Table Top(string board)
        {
            if (!Tables.TryGetValue(board, out var t)) Tables[board] = t = new Table();
            // The 45 s cache keeps per-frame calls cheap. The loading flag stops a second fetch
            // starting while one is pending.
            if (SignedIn && !t.loading && Time.unscaledTime - t.at > 45f) Fetch(board, t);
            return t;
        }

        private static async void Fetch(string board, Table t)
        {
            t.loading = true;
            try
            {
                var page = await LeaderboardsService.Instance.GetScoresAsync(board, new GetScoresOptions { Limit = 10 });
                var me = AuthenticationService.Instance.PlayerId;
                t.top.Clear();
                t.me = null;
                // Ranks are shown one-based, so the service's rank is shifted up by one.
                if (page?.Results != null)
                    foreach (var e in page.Results)
                        t.top.Add(new Row { rank = e.Rank + 1, name = Clean(e.PlayerName), score = e.Score, me = e.PlayerId == me });
                // Not in the Top 10 — ask for this player's own entry on its own.
                if (!t.top.Exists(r => r.me))
                try
                {
                    var mine = await LeaderboardsService.Instance.GetPlayerScoreAsync(board);
                    if (mine != null) t.me = new Row { rank = mine.Rank + 1, name = Clean(mine.PlayerName), score = mine.Score, me = true };
                }
                catch (Exception) { /* no score on this board yet — nothing to show */ }
                t.error = "";
                t.loaded = true;
            }
            catch (Exception e)
            {
                t.error = "Couldn't load the Top 10.";
                Debug.LogWarning($"[SWING] online · {board}: couldn't load the Top 10 — {e.Message}");
            }
            // This is stamped even on failure, so an error retries after 45 s rather than every
            // frame.
            t.at = Time.unscaledTime;
            t.loading = false;
        }

        // -------------------------------------------------------------------- HUD

        /// <summary>The board for the mission the player stands at, in free play
        /// with no menu up.</summary>
        private static bool Showing(out string board, out string title, out bool time)
        {
            board = null; title = null; time = true;
            // A mission board shows while the player is standing at that
            // mission — the same test that would start it.
            if (SwingHomeScreen.Chosen == SwingHomeScreen.Mode.Sandbox && !SwingHomeScreen.HudSuppressed && !SwingPauseMenu.Up && !SwingDirector.On
                && !SwingSettingsMenu.IsOpen && !SwingSettingsMenu.MapShowing)
            {
                if (SwingCourseMission.AtStart) { board = Boards.Course; title = "Free-run course"; }
                else if (SwingRangeMission.AtStartRing == 1) // Shooting 1 — the lesson range
                    { board = Boards.ShootingLesson; title = "Shooting lesson"; time = false; }
                else if (SwingRangeMission.AtStartRing == 2)
                    { board = Boards.ShootHouse; title = "Shoot house"; }
                else if (SwingOverwatch.AtStart) 
                    { board = Boards.Sniper; title = "Sniper lesson"; time = false; }
                else if (SwingSwingSchool.AtStart) { board = Boards.SwingSchool; title = "Swing school"; }
                else if (SwingRooftopRun.AtStart) { board = Boards.RooftopRun; title = "Rooftop run"; }
                else if (SwingWebRun.AtStart) { board = Boards.WebRun; title = "Line run"; }
                else if (SwingSpeedRun.AtStart) { board = Boards.SpeedRun; title = "Speed run"; }
            }
            return board != null;
        }

        private static string Value(double v, bool time)
        {
            if (!time) return Math.Round(v).ToString("N0");
            // Time boards show m:ss.s, so 125.37 reads "2:05.4". Score boards show a rounded,
            // grouped whole number.
            int min = (int)(v / 60);
            double sec = v - min * 60;
            return min + ":" + sec.ToString("00.0");
        }

        private void Awake() => useGUILayout = false;

        private void OnGUI()
        {
            if (!Showing(out var board, out var title, out var time)) return;
            GUI.depth = -12;
            // Drawing only happens on Repaint. Showing still runs first on every event.
            if (Event.current.type != EventType.Repaint) return;
            var k = SwingUI.K;
            float w = Screen.width;
            const float width = 380f;
            float pw = width * k;
            float x = w - pw - 32f * k * 1.5f;
            float y = Screen.height * 0.24f;
            float row = 30f * k;
            var t = SignedIn ? Top(board) : null;
            // One line is kept for a status message when the list is empty, plus one for the
            // player's own row outside the Top 10.
            int rows = t != null ? Mathf.Max(1, t.top.Count) + (t.me != null ? 1 : 0) : 1;
            var rect = new Rect(x - 50f * k, y - 26f * k, pw + 100f * k, 84f * k + rows * row + 26f * k);
            // its own place in the shared top-right region
            if (!SwingHud.Dock(SwingHud.Region.TopRight, "online.top10", rect.size,
                               -400, out rect)) return;
            // Dock may move the plate, so the text origin is taken again from the docked rect.
            x = rect.x + 50f * k;
            y = rect.y + 26f * k;
            SwingUI.Plate(rect, 0.55f);
            SwingUI.Text(new Rect(x, y, pw, 34f * k), "Top 10", 28, SwingUI.HeroC);
            SwingUI.Text(new Rect(x, y + 34f * k, pw, 22f * k), title + "  ·  every player", 16, SwingUI.Dim);
            y += 70f * k;
            // Checked in order: offline, signed out, error, loading, empty. An error only replaces
            // the rows when there are none to show.
            string why = Status == State.Offline ? "Offline" : !SignedIn ? "Sign in on the home screen to see it"
                         : t.error.Length > 0 && t.top.Count == 0 ? t.error
                         : !t.loaded ? "Loading…" : t.top.Count == 0 ? "No runs yet. Be the first." : "";
            if (why.Length > 0) { SwingUI.Text(new Rect(x, y, pw, row), why, 18, SwingUI.Dim); return; }
            foreach (var r in t.top) { DrawRow(new Rect(x, y, pw, row), r, time, k); y += row; }
            if (t.me != null) { y += 6f * k; DrawRow(new Rect(x, y, pw, row), t.me, time, k); }
        }

        private static void DrawRow(Rect r, Row row, bool time, float k)
        {
            Color ink = row.me ? SwingUI.SwingC : SwingUI.Ink;
            SwingUI.Text(new Rect(r.x, r.y, 44f * k, r.height), row.rank.ToString(), 18, row.me ? SwingUI.SwingC : SwingUI.Dim);
            SwingUI.Text(new Rect(r.x + 48f * k, r.y, r.width - 170f * k, r.height), row.name, 18, ink, TextAnchor.MiddleLeft, false);
            SwingUI.Text(new Rect(r.xMax - 120f * k, r.y, 120f * k, r.height), Value(row.score, time), 18, ink, TextAnchor.MiddleRight);
        }
    }
}
