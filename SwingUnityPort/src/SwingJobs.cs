using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Keeps the registered jobs, shows a ring for each one the player can take,
    /// and runs the job he takes. That covers its checkpoint and retry, the respawn
    /// hold while it runs, its end card and the save once it's done.
    /// </summary>
    public sealed class SwingJobs : MonoBehaviour
    {
        // --- data -------------------------------------------------------------------

        /// <summary>"swing.job.bank": the bank job.</summary>
        public const string BankKey = "swing.job.bank";
        /// <summary>"swing.job.news6": the news station.</summary>
        public const string NewsKey = "swing.job.news6";
        public const string SniperKey = "swing.job.sniper";
        public const string ConvoyKey = "swing.job.prison";
        public const string SubwayKey = "swing.job.subway";
        public const string GalaKey = "swing.job.gala";
        public const string ZooKey = "swing.job.zoo";
        public const string CarrierKey = "swing.job.carrier";
        public const string PowerKey = "swing.job.power";
        /// <summary>The bus job.</summary>
        public const string BusKey = "swing.job.bus";
        /// <summary>The turnaround: opens once every story job before it has an ending.</summary>
        public const string TurnKey = "swing.job.turn";
        /// <summary>The tower job.</summary>
        public const string TowerKey = "swing.job.apex.tower";
        /// <summary>Set once the map has been opened to show the jobs on a story save.</summary>
        public const string ToldKey = "swing.job.told";

        /// <summary>
        /// The ring's outer radius; its inner edge is 0.3 m in, and taking it allows 0.4 m beyond.
        /// </summary>
        private const float RingRadius = 2.4f;
        private const float RingShowAt = 300f;
        private const float NameAt = 45f;
        /// <summary>How long the "jobs are on your map" line stays up.</summary>
        private const float LineSeconds = 20f;
        /// <summary>Delay before the map is opened, and the base length of a line with no clip.</summary>
        private const float MapAfter = 1.5f;

        private static SwingJobs _it;
        private static Job _on;
        private static int _acceptFrame;
        /// <summary>The side the running job was taken on.</summary>
        private static SwingSides.Side _side;
        private static int _orders;
        private static float _lineLeft;
        private static Checkpoint _stage;
        private static Vector3 _runRing;
        private static Func<Vector3?> _before;
        private static bool _held, _retrying, _wasDead, _saveOwed;

        // --- life -------------------------------------------------------------------------

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            _jobs.Clear();
            _it = null;
            _on = null;
            _side = SwingSides.Side.None;
            _orders = 0;
            _lineLeft = 0f;
            OwnsY = false;
            _stage = null;
            _runRing = Vector3.zero;
            // All four flags start false.
            _before = null; bool d = false; _saveOwed = d; _wasDead = d; _retrying = d; _held = d;  Covered = false;
            // -100 keeps Carding false from the start, since the card would need a start inside
            // the last 4.5 s.
            _cardAt = -100f; _cardFailed = null; _cardName = null;
            Unleash();
            TurnTest = false;
            TowerTest = false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            Ensure();
        }

        static void Ensure()
        {
            // Only one manager, and only in play mode; Awake points _it at the new component.
            if (_it != null || !Application.isPlaying) return;
            var go = new GameObject("~SwingJobs");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingJobs>();
        }

        void Awake()
        {
            _it = this;
            useGUILayout = false;
        }

        public static void Register(Job j)
        {
            if (j == null || string.IsNullOrEmpty(j.key) || j.begin == null || j.running == null)
            {
                Debug.LogError("[SWING] jobs · a job needs a key, begin and running");
                return;
            }

            // A job registered again under the same key replaces the old one: its ring goes, and
            // it stops being the running job without its abort being called.
            int i = _jobs.FindIndex(o => o.key == j.key);
            if (i >= 0)
            {
                RingOff(_jobs[i]);
                if (_on == _jobs[i]) _on = null;
                _jobs[i] = j;
            }
            else _jobs.Add(j);

            // A fixed order, whatever order the scripts happened to register in.
            _jobs.Sort((a, b) =>
            {
                // BusKey shares order 3 with ConvoyKey, so the two fall back on the ordinal key
                // compare; with ConvoyKey "swing.job.prison" and BusKey "swing.job.bus", the bus
                // sorts first.
                int c = Order(a.key).CompareTo(Order(b.key));
                return c != 0 ? c : string.CompareOrdinal(a.key, b.key);
            });
        }

        /// <summary>Story order of a job key.</summary>
        static int Order(string key)
        {
            switch (key)
            {
                case BankKey: return 0;
                case NewsKey: return 1;
                case SniperKey: return 2;
                case ConvoyKey: return 3;
                case SubwayKey: return 4;
                case GalaKey: return 5;
                case ZooKey: return 6;
                case CarrierKey: return 7;
                case PowerKey: return 8;
                case BusKey: return 3;
                case TurnKey: return 10;
                case TowerKey: return 11;
                // Unlisted keys take 9, after the power job and before the turnaround and the
                // tower.
                default: return 9;
            }
        }

        /// <summary>Every job, in story order.</summary>
        public static IReadOnlyList<Job> All => _jobs;

        /// <summary>
        /// Whether jobs can be reached at all: not in a network room or on the home
        /// screen; in sandbox when sandbox was chosen, in story only outside a
        /// chapter played from the map and once the lair card has been seen.
        /// </summary>
        public static bool Reached =>
            !SwingNet.InRoom && !SwingHomeScreen.Active && (
                !SwingSaveGame.InStory
                    ? SwingHomeScreen.Chosen == SwingHomeScreen.Mode.Sandbox
                    : !SwingSaveGame.Lent && !SwingStoryGuide.Up && SwingStoryLair.CardSeen);

        /// <summary>
        /// Whether a job can be played: jobs are reached, and the turnaround and
        /// the tower are open.
        /// </summary>
        public static bool Todo(string key)
        {
            if (!Reached) return false;
            if (key == TurnKey && !TurnOpen) return false;
            if (key == TowerKey && !TowerOpen) return false;
            return true;
        }

        /// <summary>Whether the job rings and name markers are drawn.</summary>
        internal static bool ShowStoryMarkers =>
            SwingHomeScreen.Chosen != SwingHomeScreen.Mode.Sandbox ||
            SwingSaveGame.InStory;

        /// <summary>The job can be played and, on a story save, has no ending yet.</summary>
        public static bool Undone(string key)
        {
            return Todo(key) && !(SwingSaveGame.InStory && Ending(key) != 0);
        }

        /// <summary>The turnaround is open outside story, under test, once ended, or once every job it waits on has an ending.</summary>
        public static bool TurnOpen
        {
            get
            {
                if (!Reached) return false;
                // Outside story, under test, or once it has an ending of its own, the turnaround
                // is open without checking the jobs it waits on.
                if (!SwingSaveGame.InStory || TurnTest || Ending(TurnKey) > 0) return true;
                foreach (string k in TurnWaitsOn)
                { if (Ending(k) == 0) return false; }
                return true;
            }
        }

        /// <summary>The tower is open once begun, or whenever jobs are reached under test.</summary>
        public static bool TowerOpen =>
            TowerTest ? Reached : TowerBegun;

        /// <summary>The tower counts as begun outside story, once ended, or once chapter 4 is flagged.</summary>
        public static bool TowerBegun =>
            Reached && (!SwingSaveGame.InStory ||
                        Ending(TowerKey) > 0 ||
                        PlayerPrefs.GetInt("swing.story.ch4", 0) != 0);

        /// <summary>
        /// Like Reached, but on a story save only asks that the lair card has been seen.
        /// </summary>
        public static bool Opened => !SwingNet.InRoom && !SwingHomeScreen.Active && (
            !SwingSaveGame.InStory
                ? SwingHomeScreen.Chosen == SwingHomeScreen.Mode.Sandbox
                : SwingStoryLair.CardSeen);

        /// <summary>Why the rings are away. Null while they're up.</summary>
        public static string HeldWhy
        {
            get
            {
                if (Reached) return null;
                if (SwingSaveGame.Lent) return "not in a chapter played from the map";
                if (SwingStoryGuide.Up) return "after the chapter you're playing";
                return "not just now";
            }
        }

        /// <summary>Has this job been played through (story ending stored, else done this run)?</summary>
        public static bool Passed(Job j) =>
            j != null && (SwingSaveGame.InStory ? Ending(j.key) != 0 : j.doneHere);

        public static bool Open(string key) => Todo(key) && Clear();

        /// <summary>The ending stored for a job key: 0 while it hasn't been ended yet.</summary>
        public static int Ending(string key) =>
            string.IsNullOrEmpty(key) ? 0 : Mathf.Max(0, PlayerPrefs.GetInt(key, 0));

        public static bool Running => _on != null;

        /// <summary>The running job's key, or null when none is running.</summary>
        public static string Now => _on != null ? _on.key : null;
        /// <summary>The side the running job was taken on (None when none is running).</summary>
        public static SwingSides.Side Side => _on != null ? _side : SwingSides.Side.None;

        /// <summary>The running job was taken on the hero's side.</summary>
        public static bool Hero => Side == SwingSides.Side.Military;

        /// <summary>
        /// The side a job would be taken on right now: in story the latched side,
        /// else the lair's; outside story by the morality record.
        /// </summary>
        public static SwingSides.Side SideNow
        {
            get
            {
                if (SwingSaveGame.InStory)
                {
                    SwingSides.Side s = SwingSides.His;
                    if (s != SwingSides.Side.None) return s;
                    // With no latched side, only lair Who 3 takes the hero's side; every other
                    // value takes the villain's.
                    return SwingStoryLair.Who != 3
                        ? SwingSides.Side.Shark
                        : SwingSides.Side.Military;
                }
                // A record of exactly 0 counts for the hero.
                return SwingMorality.RecordNow >= 0f
                    ? SwingSides.Side.Military
                    : SwingSides.Side.Shark;
            }
        }

        /// <summary>
        /// The job played to its end, with the ending reached (at least 1).
        /// Shows the pass card unless card is false.
        /// </summary>
        public static void Done(string key, int ending, float cardAfter = PassBeat, bool card = true)
        {
            if (string.IsNullOrEmpty(key)) return;
            // An ending below 1 is stored as 1, since 0 means the job has no ending yet.
            int endingNow = Mathf.Max(1, ending);
            Job j = _jobs.Find(o => o.key == key);

            Unleash();
            if (card) PassCard(key, cardAfter);

            if (j != null) { RingOff(j); j.doneHere = true; }
            // Done may be called for a job that isn't running; then only its ring, done flag and
            // card change.
            if (_on != null && _on.key == key)
            {
                Note("done, ending " + endingNow);
                _on = null;
                _stage = null;
            }
            _lineLeft = LineSeconds;

            // Read before any write, so a replay in story keeps the first ending and the log can
            // name it.
            int again = Ending(key);
            // A chapter played from the map changes nothing in the story.
            if (SwingSaveGame.InStory && !SwingSaveGame.Lent)
            {
                if (again == 0) PlayerPrefs.SetInt(key, endingNow);
                SwingMorality.Flush();
                PlayerPrefs.Save();
                // Saved now, or held until he's alive and no save or film is running.
                _saveOwed = SwingPlayerDamage.Dead || SwingSaveGame.Busy || SwingDirector.On;
                if (!_saveOwed) SwingSaveGame.Checkpoint();
            }
            Debug.Log("[SWING] jobs · " + key + ": done, ending " + endingNow +
                      (again > 0 && SwingSaveGame.InStory
                          ? " (played again: the story keeps ending " + again + ")"
                          : ""));
        }

        /// <summary>
        /// Shows the passed card for a job after a delay.
        /// </summary>
        public static void PassCard(string key, float after = PassBeat)
        {
            Job j = _jobs.Find(o => o.key == key);
            _cardName = j != null ? j.name : null;
            _cardFailed = null;
            _cardAt = Time.unscaledTime + after;
        }

        /// <summary>
        /// The running job went wrong: retry from its stage when again is true and
        /// a stage is set, else show the failed card. Returns whether a retry ran.
        /// </summary>
        public static bool Fail(string why, bool again = true, string more = null, float after = 0f)
        {
            // A retry replaces the failed card; Fail shows the card only when no retry ran.
            if (again && Retry(why)) return true;
            Unleash();
            _cardName = null;
            _cardFailed = string.IsNullOrEmpty(more) ? why : why + "  ·  " + more;
            _cardAt = Time.unscaledTime + after;
            return false;
        }

        /// <summary>Whether a job's end card is up.</summary>
        public static bool Carding => Time.unscaledTime - _cardAt < CardFor;

        /// <summary>
        /// Draws the end card; holds it back over a cutscene, title card or bullet cam.
        /// </summary>
        static void StepCard()
        {
            float now = Time.unscaledTime;
            float age = now - _cardAt;
            // Before its start time or past CardFor, no card is drawn.
            if (age < 0f || age >= CardFor) return;

            // A save, the menu or a network room drops the card for good, where the film cases
            // below only push it back.
            if (SwingSaveGame.Busy || SwingHomeScreen.Active || SwingNet.InRoom)
            { _cardAt = -100f; return; }

            // While the card is still fading in, a cutscene or title card holds it at the start,
            // so it shows in full afterwards.
            if (SwingCutscene.Playing || SwingTitleCard.Up) { if (age < 0.3f) _cardAt = now; return; }
            // A bullet cam pushes the start FilmBeat past now; once the card is past 0.3 s it just
            // hides and keeps ageing.
            if (SwingBulletCam.Active) { if (age < 0.3f) _cardAt = now + FilmBeat; return; }

            if (SwingPlayerDamage.Dead) return;

            // Fade in over 0.3 s and out over the last 0.4 s; at age 1.0 with CardFor 4.5 that's
            // min(3.33, 8.75), clamped to 1.
            float fade = Mathf.Clamp01(Mathf.Min(age / 0.3f, (CardFor - age) / 0.4f));
            if (_cardFailed == null) SwingCard.Passed(_cardName, fade);
            else SwingCard.Failed(_cardFailed, default, fade);
        }

        /// <summary>
        /// Keep the player within a radius of a point while a job runs.
        /// </summary>
        public static bool Leash(Vector3 centre, float failAt, float seconds, float warnBy, string words)
        {
            if (_it == null || _it._motor == null) return false;
            Vector3 rel = _it._motor.transform.position - centre;
            return Leash(new Vector2(rel.x, rel.z).magnitude, failAt, seconds, warnBy, words);
        }

        /// <summary>
        /// The leash against an area: measured from the area's nearest edge.
        /// </summary>
        public static bool Leash(Bounds area, float failAt, float seconds, float warnBy, string words)
        {
            if (_it == null || _it._motor == null) return false;
            Vector3 at = _it._motor.transform.position;
            // The player is brought to the area's centre height, so only the flat distance to the
            // nearest edge counts.
            Vector3 edge = area.ClosestPoint(new Vector3(at.x, area.center.y, at.z));
            return Leash(
                new Vector2(at.x - edge.x, at.z - edge.z).magnitude,
                failAt, seconds, warnBy, words);
        }

        /// <summary>The leash against a measured distance.</summary>
        public static bool Leash(float away, float failAt, float seconds, float warnBy, string words)
        {
            // It never fails the job and always returns false; SwingMissionRange gets the
            // distance, the limit and the words, while seconds and warnBy go unused here.
            if (_on == null) return false;
            SwingMissionRange.Stay(_on.name, away, failAt, words);
            return false;
        }

        /// <summary>The running job's leash is warning.</summary>
        public static bool Leashed => _on != null && SwingMissionRange.Warning;

        /// <summary>Stand the leash down.</summary>
        public static void Unleash() => SwingMissionRange.Clear();

        /// <summary>Cached "N S" strings.</summary>
        static readonly string[] _secs = new string[100];

        /// <summary>
        /// Cached for 0 to 99 so a countdown builds no new string each frame; 120 gives "120 S",
        /// built fresh every call.
        /// </summary>
        static string Secs(int n) => n >= 0 && n < _secs.Length
            ? _secs[n] ?? (_secs[n] = n + " S")
            : n + " S";

        /// <summary>
        /// A checkpoint for the running job: step names it, at is where he comes
        /// back, yaw the way he faces, and restage what the job puts back on a retry.
        /// </summary>
        public static void Stage(string step, Vector3 at, float? yaw = null, Action restage = null)
        {
            if (_on == null) return;
            bool fresh = _stage == null || _stage.step != step;
            _stage = new Checkpoint { step = step, at = at, yaw = yaw, restage = restage };
            if (fresh) Note("step: " + step + " (a retry from (" + at.x.ToString("0.0") + ", " +
                               at.y.ToString("0.0") + ", " + at.z.ToString("0.0") + "))");
        }

        /// <summary>The running job has a stage to retry from.</summary>
        public static bool CanRetry => _on != null && _stage != null;
        /// <summary>The current stage's step, or null when none is set.</summary>
        public static string StageName => _stage != null ? _stage.step : null;
        /// <summary>A retry is under way.</summary>
        public static bool Retrying => _retrying;
        /// <summary>
        /// True while a job's abort runs because the whole game is being handed
        /// over (menu, another game, a chapter from the map).
        /// </summary>
        public static bool Covered { get; private set; }
        /// <summary>
        /// Retry the running job from its stage behind a title card. Returns true
        /// when a retry runs or is already under way, or he's dead.
        /// </summary>
        public static bool Retry(string why, bool failed = true)
        {
            if (!CanRetry || _it == null) return false;
            // Returns true while dead so Fail doesn't show a failed card; the death path in
            // StepCheckpoint restages once he comes round.
            if (_retrying || SwingPlayerDamage.Dead) return true;

            Job j = _on;
            Note((failed ? "failed" : "his own retry") + " (" + why + "): again from " + _stage.step);
            _retrying = true;
            Unleash();
            SwingTitleCard.Cut(failed ? "MISSION FAILED" : null, failed ? why : j.name,
                "AGAIN FROM  ·  " + _stage.step, () => Restage(j, true), VoiceGain);
            return true;
        }

        /// <summary>
        /// move is true for a chosen retry and false after a death, since the respawn has already
        /// stood him back up.
        /// </summary>
        static void Restage(Job j, bool move)
        {
            // Cleared first so that an early return, or a restage that throws, never leaves the
            // retry flag stuck.
            _retrying = false;
            Checkpoint back = _stage;
            SwingJobs mgr = _it;
            // Drops the restage when the job changed or was let go while the title card was up.
            if (_on != j || back == null || mgr == null || mgr._motor == null) return;
            SwingPlayerMotor mo = mgr._motor;

            if (move)
            {
                // Out of any vehicle and back at the scene checkpoint.
                if (SwingDriver.Active || SwingDriver.Transitioning)
                    if (SwingDriver.Instance != null) SwingDriver.Instance.ExitNow();
                SwingBoats.LetGo();
                SwingAircraft.LetGo();
                SwingParachute.LetGo();
                SwingShark.Cancel();
                if (mo.Seated) mo.StandUp();
                if (!SwingPlayerDamage.ToSceneCheckpoint())
                    Debug.LogWarning("[SWING] jobs · the retry had nowhere to stand him");
            }

            // The job puts its world back.
            try { back.restage?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); Abort("its retry threw", true); return; }
            // The restage may call Stage itself, so the newest stage is what sets the facing and
            // the note.
            back = _stage ?? back;

            if (back.yaw is { } face)
            {
                mo.FaceYaw(face);
                SwingCameraRig rig = UnityEngine.Object.FindFirstObjectByType<SwingCameraRig>();
                if (rig != null) rig.SnapLook(face, 0f);
            }

            Note("restaged: " + back.step);
        }

        /// <summary>
        /// Where he comes back up while a job holds the respawn: the stage's spot,
        /// else near the ring the job started from.
        /// </summary>
        static Vector3? RespawnSpot()
        {
            if (!_held) return null;
            // Vector3.zero counts as no spot, both for the stage and for the ring.
            if (_stage != null && _stage.at != Vector3.zero) return _stage.at;

            // The 1e6 radius lets StoodNear take a standing spot near the ring from almost any
            // distance; the raw ring point is used only when it finds none.
            if (_runRing != Vector3.zero && SwingPlayerDamage.StoodNear(_runRing, 1e6f, out Vector3 from))
                return from;
            if (_runRing != Vector3.zero) return _runRing;
            return null;
        }

        static void HoldRespawn()
        {
            // The earlier override is kept once, at the first hold; ComesRound itself is never
            // kept, so a second hold can't make it its own fallback.
            if (!_held)
                _before = SwingPlayerDamage.RespawnOverride != ComesRound
                    ? SwingPlayerDamage.RespawnOverride : null;
            _held = true;
            SwingPlayerDamage.RespawnOverride = ComesRound;
        }

        static void LetRespawnGo()
        {
            if (!_held) return;
            _held = false;
            // The earlier override comes back only when no one else has set a new one since the
            // hold.
            if (SwingPlayerDamage.RespawnOverride == null || SwingPlayerDamage.RespawnOverride == ComesRound)
                SwingPlayerDamage.RespawnOverride = _before;
            _before = null;
        }

        /// <summary>
        /// Watches his deaths while a job runs: on coming round, the stage's
        /// restage runs behind a title card; also keeps the respawn hold and
        /// runs the save owed by Done.
        /// </summary>
        void StepCheckpoint()
        {
            bool dead = SwingPlayerDamage.Dead;

            // A retry counts as finished once its title card is gone, even if the restage never
            // ran.
            if (_retrying && !SwingTitleCard.Up) _retrying = false;

            if (dead && !_wasDead && _on != null)
                Note("he died" + (_stage != null ? " in " + _stage.step : ""));

            if (dead && !_wasDead) Unleash();

            // Coming round with a restage set reruns the stage behind a title card, without moving
            // him, since the respawn already placed him.
            if (!dead && _wasDead && _on != null)
            {
                if (_stage != null && _stage.restage != null)
                {
                    Job j = _on;
                    _retrying = true;
                    SwingTitleCard.Cut(null, j.name, "AGAIN FROM  ·  " + _stage.step,
                        () => Restage(j, false), PassBeat);
                }
                else Note("he came round" + (_stage != null ? " at " + _stage.step : ""));
            }

            _wasDead = dead;

            // Hold the respawn spot while a job's running.
            if (_held && _on != null && SwingPlayerDamage.RespawnOverride == null)
                SwingPlayerDamage.RespawnOverride = ComesRound;
            // The hold is released only once he's alive; while dead, the respawn still needs the
            // job's spot.
            if (_held && _on == null && !dead) LetRespawnGo();

            // The delayed save (Done): once he's up and no save or film is running.
            if (_saveOwed && !dead && !SwingSaveGame.Busy && !SwingDirector.On)
            {
                _saveOwed = false;
                SwingSaveGame.Checkpoint();
            }
        }

        public static void Note(string what)
        {
            string where = String.Empty;
            if (_it != null && _it._motor != null)
            { Vector3 p=_it._motor.transform.position; where=" · him ("+p.x.ToString("0.0")+", "+p.y.ToString("0.0")+", "+p.z.ToString("0.0")+")"; }
            Debug.Log("[SWING] jobs · " + (_on != null ? _on.key : "none") +
                      (_stage != null ? " [" + _stage.step + "]" : "") + ": " + what + where);
        }

        /// <summary>The running job's name, or null.</summary>
        public static string NowName => _on?.name;
        /// <summary>
        /// Give the running job up.
        /// </summary>
        public static void Quit()
        {
            Abort("QUIT MISSION", false);
        }

        /// <summary>
        /// Stamp the running job's order onto an opponent.
        /// </summary>
        public static void Ordered(SwingOpponent man)
        {
            if (man != null && _on != null) man.ordered = _orders;
        }

        /// <summary>Stamp the running job's order onto an actor.</summary>
        public static void Ordered(SwingActor man)
        {
            if (man != null && _on != null) man.ordered = _orders;
        }

        /// <summary>
        /// The same, for a GameObject with an actor on it or above it.
        /// </summary>
        public static void Ordered(GameObject man)
        {
            SwingActor a = man != null ? man.GetComponentInParent<SwingActor>() : null;
            if (a != null) { Ordered(a); return; }
            Debug.LogWarning("[SWING] jobs · Ordered: no performer on " + (man != null ? man.name : "nothing"));
        }
        /// <summary>The order belongs to the running hero's job.</summary>
        private static bool HerosOrder(int order) =>
            order != 0 && order == _orders && _on != null && _side == SwingSides.Side.Military && !SwingNet.InRoom;
        /// <summary>An opponent of the running hero's job, not a cop and not an army ally.</summary>
        public static bool Excused(SwingOpponent o) =>
            o != null && o.faction != "cop" && !o.armyAlly && HerosOrder(o.ordered);
        /// <summary>An actor of the running hero's job.</summary>
        public static bool Excused(SwingActor a) =>
            a != null && HerosOrder(a.ordered);
        /// <summary>The order belongs to the running villain's job.</summary>
        private static bool VillainsOrder(int order) =>
            order != 0 && order == _orders && _on != null && _side == SwingSides.Side.Shark && !SwingNet.InRoom;
        /// <summary>
        /// An opponent of the running villain's job who is an officer and not a cop.
        /// </summary>
        public static bool OwnOfficer(SwingOpponent o) =>
            o != null && o.faction != "cop" && VillainsOrder(o.ordered) && SwingMorality.Officer(o);
        /// <summary>An actor of the running villain's job.</summary>
        public static bool OwnOfficer(SwingActor a) => a != null && VillainsOrder(a.ordered);

        /// <summary>An actor he downed, counted as defenceless.</summary>
        public static void Fell(SwingActor a,
            string killed = "innocent killed", string hurt = "innocent hurt") =>
            Fell(a, SwingMorality.Who.Defenceless, killed, hurt);

        public static void Fell(SwingActor a, SwingMorality.Who who,
            string killed = null, string hurt = null)
        {
            if (a == null) return;
            if (!a.DownByHim) { Note(a.name + " down by another's hand: nothing to him"); return; }
            // A sedated actor counts as subdued, not harmed.
            if (!a.DownDead && SwingSedation.Asleep(a)) { Note(a.name + " darted asleep: a subdue, nothing to the meter"); return; }
            bool cop = who == SwingMorality.Who.Cop;
            // Harming the hero job's own actors costs nothing, but cops are never excused here.
            if (!cop && Excused(a)) return;
            if (killed == null) killed = cop ? "officer killed" : "innocent killed";
            if (hurt == null) hurt = cop ? "officer hurt" : "innocent hurt";
            // A kill costs 1; a hurt costs 0.25 for a cop and 0.3 for anyone else.
            SwingMorality.Harm(who, a.DownDead ? 1f : (cop ? 0.25f : 0.3f),
                a.DownDead ? killed : hurt, a.Body, false, false,
                cop && OwnOfficer(a));
        }

        AudioSource Voice()
        {
            if (_voice != null) return _voice;
            _voice = new GameObject("A job's voice").AddComponent<AudioSource>();
            _voice.transform.SetParent(transform, false);
            _voice.priority = 0;
            _voice.spatialBlend = 0f;
            _voice.playOnAwake = false;
            // Kept out of the cabin muffle, so job voices play at full clarity inside vehicles.
            SwingCabinMuffle.Exempt(_voice);
            return _voice;
        }

        /// <summary>
        /// Adds a voiced line to a cutscene: the subtitle line and a cue that plays
        /// the clip. len is the clip's length, or an estimate from the text.
        /// </summary>
        public static void FilmSay(List<SwingCutscene.Cue> cues, List<SwingCutscene.Line> lines,
                                   float at, string clip, string who, string text, Color ink, out float len)
        {
            AudioClip ac = Resources.Load<AudioClip>("VO/" + clip);
            // With no clip, the length is 1.5 s plus 0.04 s a letter; 50 letters give 3.5 s.
            len = ac != null ? ac.length : MapAfter + text.Length * 0.04f;
            lines.Add(new SwingCutscene.Line { at = at, len = len, who = who, text = text, colour = ink });
            cues.Add(new SwingCutscene.Cue { at = at, sound = true, act = () =>
            { if (ac != null && _it != null) _it.Voice().PlayOneShot(ac, VoiceGain); } });
        }

        /// <summary>Play a VO clip and show its subtitle for the line's length.</summary>
        public static float Speak(string clip, string who, string text)
        {
            AudioClip ac = Resources.Load<AudioClip>("VO/" + clip);
            float len = ac != null ? ac.length : MapAfter + text.Length * 0.04f;
            if (ac != null && _it != null) _it.Voice().PlayOneShot(ac, VoiceGain);
            SwingSubtitle.Say(who, text, len, false);
            return len;
        }

        /// <summary>
        /// A camera shot for a job's filmed line.
        /// </summary>
        public static SwingCutscene.Shot FilmShot(float at, float len, Vector3 eye, Vector3 look,
                                                  float fov, string note, Func<Vector3> on)
        {
            return new SwingCutscene.Shot {
                at = at, len = len, eye = eye, look = look, fov = fov, focus = 8f,
                focusOn = on, aperture = 3.5f, hand = 0.1f, note = note,
                keep = SwingJobFrame.Keeper() };
        }

        // --- the running job's own events ------------------------------------------------
        /// <summary>Show the running job's objective in its side's colour. Null or empty shows nothing.</summary>
        public static void Objective(string text)
        {
            if (!String.IsNullOrEmpty(text))
                SwingHud.Objective(text, SwingHud.Pri.Interact,
                    Side == SwingSides.Side.Shark ? SwingUI.VillainC : SwingUI.HeroC);
        }

        /// <summary>A ring's prompt took the interact key this frame.</summary>
        public static bool OwnsY { get; private set; }

        // --- the ring -----------------------------------------------------------------------

        /// <summary>Nothing is blocking right now.</summary>
        private static bool Clear() =>
            Showable() && WhyNot() == null;

        /// <summary>No job running, no network room, film, cutscene, title card or save.</summary>
        private static bool Showable() =>
            _on == null && !SwingNet.InRoom && !SwingDirector.On && !SwingCutscene.Playing &&
            !SwingTitleCard.Up && !SwingSaveGame.Busy;

        /// <summary>
        /// Why another activity keeps the rings from being taken, or null.
        /// </summary>
        static string WhyNot() =>
              SwingArmy.Active ? "FINISH THE FIGHT FIRST"
            : SwingStoreFire.Running ? "FINISH THE FIRE FIRST"
            : SwingSideJobs.Running || SwingCourseMission.Running || SwingRangeMission.Running
            || SwingOverwatch.Running || SwingRingRun.Now != null ? "FINISH THE MISSION YOU'RE ON FIRST"
            : null;

        private void Update()
        {
            // Cleared every frame; only InRing sets it, for the frame a prompt is shown.
            OwnsY = false;
            StepCard();
            if (_motor == null && Time.unscaledTime >= _findAt)
            {
                _findAt = Time.unscaledTime + 2f;
                _motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor != null)
                {
                    _input = _motor.GetComponent<SwingInput>();
                }
            }

            if (_on != null) StepRunning();
            StepCheckpoint();

            // Leaving reach resets the map delay and the line, so both come around again when jobs
            // are reached once more.
            if (_motor == null || !Reached)
            {
                _wasReached = false;
                _lineLeft = 0f;
                _mapIn = MapAfter;
                foreach (Job j in _jobs) RingOff(j);
                return;
            }
            if (!_wasReached)
            {
                _wasReached = true;
                // The map line shows again each time jobs come back into reach on a story save.
                if (SwingSaveGame.InStory && _jobs.Count > 0) _lineLeft = LineSeconds;
            }

            Vector3 me = _motor.transform.position;
            bool ok = Showable() && !SwingHomeScreen.HudSuppressed;
            string busy = ok ? WhyNot() : null;
            bool clear = ok && busy == null;
            SwingSides.Side side = ok ? SideNow : SwingSides.Side.None;

            for (int i = 0; i < _jobs.Count; i++)
            {
                Job j = _jobs[i];
                Vector3 off = me - j.ringAt;
                // A ring shows only when it's placed away from the origin, within 300 flat metres,
                // and its job can be played; else its object is destroyed.
                if (!(ok && j.ringAt != Vector3.zero && new Vector2(off.x, off.z).sqrMagnitude < RingShowAt * RingShowAt && Todo(j.key)))
                {
                    RingOff(j);
                    continue;
                }

                if (ShowStoryMarkers)
                {
                    // The ring is rebuilt when the side changes, since its colour comes from the
                    // side.
                    if (j.ring == null || j.ringSide != side)
                    {
                        RingOff(j);
                        j.ring = MakeRing(transform, j.ringAt, side);
                        j.ringSide = side;
                    }
                    j.ring.position = j.ringAt;
                }
                else RingOff(j);

                // Accept returns at once, so later rings, the map and the line aren't handled on
                // the accept frame.
                if (InRing(me, j, busy)) { Accept(j); return; }
            }

            if (!clear) return;
            StepMap();
            StepLine();
        }

        /// <summary>
        /// The running job's cycle: aborted by a network room, the menu or a
        /// chapter from the map; let go without failing when running() says it's over.
        /// </summary>
        private void StepRunning()
        {
            // A network room is let go uncovered; the menu and a chapter from the map count as a
            // handover and set Covered for the job's abort.
            if (SwingNet.InRoom) { Abort("a room", false); return; }
            if (SwingHomeScreen.Active) { Abort("the menu", true); return; }
            if (SwingSaveGame.InStory && (SwingSaveGame.Lent || SwingStoryGuide.Up)) { Abort("a chapter played from the map", true); return; }
            // A one-frame settle after the accept.
            if (Time.frameCount <= _acceptFrame + 1) return;

            bool going;
            try { going = _on.running(); }
            catch (Exception e) { Debug.LogException(e); Abort("its running() threw", false); return; }
            // running() returning false ends the job without a card, a save or a fail; the respawn
            // hold goes once he's alive.
            if (!going)
            {
                Note("over, not done: the ring's back");
                _on = null;
                _stage = null;
            }
        }

        private static void Abort(string why, bool covered = false)
        {
            Job back = _on;
            if (back == null) return;
            Note("let go (" + why + ")");
            _on = null;
            _stage = null;
            _retrying = false;
            Unleash();
            // Covered is true only while the job's abort runs, so the job can tell a handover from
            // a plain quit.
            Covered = covered;
            try { back.abort?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            Covered = false;

            // Not while he's dead, unless the whole game is being handed over.
            if (covered || !SwingPlayerDamage.Dead) LetRespawnGo();
        }

        /// <summary>
        /// A new game's start: lets go of the running job, the respawn hold,
        /// the card and the rings, and resets the test flags.
        /// </summary>
        public static void Forget()
        {
            Abort("another game", true);
            LetRespawnGo();
            _saveOwed = false;
            _wasDead = false;
            _stage = null;
            _retrying = false;
            _side = SwingSides.Side.None;
            // A new game bumps the order too, so actors stamped in the old game no longer count as
            // the job's.
            _orders++;
            _lineLeft = 0f;
            _cardAt = -100f;
            Unleash();
            foreach (Job j in _jobs) { j.doneHere = false; RingOff(j); }
            TurnTest = false;
            TowerTest = false;
            SwingStoryApex.RowPart = -1;
            SwingStoryApex.RowTest = false;
            if (_it != null) { _it._wasReached = false; _it._mapIn = MapAfter; }
        }

        private bool InRing(Vector3 me, Job j, string busy)
        {
            Vector3 rel = me - j.ringAt;
            // The name marker uses the full 3D distance, and shows before any of the gates below.
            if (ShowStoryMarkers && rel.sqrMagnitude < NameAt * NameAt)
                SwingMarker.City(j.ringAt + Vector3.up * 3.6f, j.name, SwingMarker.Kind.Place, "MISSION");

            float r = RingRadius + 0.4f;
            // Taking a ring needs him within the radius plus 0.4, 2.8 m flat, and within 2.5 m in
            // height.
            if (new Vector2(rel.x, rel.z).sqrMagnitude > r * r || Mathf.Abs(rel.y) > 2.5f) return false;
            if (SwingPlayerDamage.Dead || SwingSettingsMenu.MapShowing) return false;

            if (SwingDriver.Active)
            { SwingHud.Objective("GET OUT OF THE CAR TO TAKE THE MISSION", SwingHud.Pri.Interact); return false; }
            if (SwingDriver.Transitioning || _motor.Seated) return false;
            if (busy != null) { SwingHud.Objective(busy, SwingHud.Pri.Interact); return false; }

            OwnsY = true;
            string blocked = null;
            // Optional gate: the job's own reason it can't be taken yet.
            if (j.blocked != null)
            {
                try { blocked = j.blocked(); }
                catch (Exception e) { Debug.LogException(e); blocked = "NOT JUST YET"; }
            }
            if (!String.IsNullOrEmpty(blocked)) { SwingHud.Objective(blocked, SwingHud.Pri.Interact); return false; }

            // The tower says "START THE FINAL BATTLE" only before it is passed and while
            // SwingStoryApex.RowPart is below 0.
            string action = (j.key == TowerKey && SwingStoryApex.RowPart < 0 && !Passed(j))
                ? "START THE FINAL BATTLE"
                : Passed(j) ? "PLAY THE MISSION AGAIN" : "ACCEPT THE MISSION";
            SwingHud.Prompt(SwingAsk.Interact(action), SwingHud.Pri.Interact);

            // The key is consumed only when it leads to an accept, so other users of the interact
            // key still see it otherwise.
            if (_input == null || !_input.InteractPressed) return false;
            _input.ConsumeInteract();
            return true;
        }

        /// <summary>
        /// Take a job now, skipping the ring and the key. False, with the reason,
        /// when the job can't be taken right now.
        /// </summary>
        public static bool TakeNow(string key, out string why)
        {
            why = null;
            if (_it == null) { why = "NOT JUST YET"; return false; }
            if (_on != null) { why = "FINISH THE MISSION YOU'RE ON FIRST"; return false; }
            if (!Reached) { why = "NOT IN THIS GAME YET"; return false; }
            Job j = _jobs.Find(o => o.key == key);
            if (j == null) { why = "NO SUCH MISSION"; return false; }

            // The job's own gate, as the ring would have said it.
            if (j.blocked != null)
            {
                try { why = j.blocked(); }
                catch (Exception e) { Debug.LogException(e); why = "NOT JUST YET"; }
                if (!string.IsNullOrEmpty(why)) return false;
            }

            _it.Accept(j);
            // Accept sets _on before begin(); only a throwing begin() clears it again through
            // Abort, so this catches that case.
            if (_on != j)   // the job didn't begin
            { why = "NOT JUST YET"; return false; }
            return true;
        }

        void Accept(Job j)
        {
            SwingCrime.StandDown();

            foreach (Job x in _jobs) RingOff(x);
            SwingSides.Latch("job · " + j.key);
            // Read now, before the running job is in place.
            SwingSides.Side taken = SideNow;
            _on = j;
            _side = taken;
            // Each accept bumps the order, so opponents and actors stamped by an earlier job no
            // longer match HerosOrder or VillainsOrder.
            _orders++;
            _acceptFrame = Time.frameCount;
            _lineLeft = 0f;
            SwingSides.Again();
            _stage = null;
            _retrying = false;
            _runRing = j.ringAt;
            _wasDead = false;

            _cardAt = -100f;             // a previous job's card isn't ours
            Unleash();
            // The hold is set before begin() runs, so a death inside begin() already finds the
            // job's respawn spot.
            HoldRespawn();               // before begin(): an early death finds the hold
            Note("accepted, " + (taken == SwingSides.Side.Military ? "the hero's" : "the villain's") +
                 ", stars " + SwingWanted.Stars +
                 (SwingSaveGame.InStory && Ending(j.key) > 0
                     ? ", played again (the story keeps ending " + Ending(j.key) + ")"
                     : ""));

            try { j.begin(taken); }
            catch (Exception e)
            {
                // It couldn't begin: let it go and say so.
                Debug.LogException(e);
                // A throwing begin() is let go with Abort, so the job's own abort still runs and
                // the respawn hold is released unless he's dead.
                Abort("it couldn't begin", false);
                SwingCompass.Say("NOT JUST YET  ·  TRY AGAIN IN A MOMENT", CDim, 3f);
                return;
            }
        }

        /// <summary>
        /// On a story save, open the map once, a moment after he's free, while a
        /// ring is placed; the save remembers it was shown.
        /// </summary>
        void StepMap()
        {
            if (!SwingSaveGame.InStory || PlayerPrefs.GetInt(ToldKey, 0) != 0 || !AnyPlaced()) return;
            if (SwingPlayerDamage.Dead || SwingSettingsMenu.IsOpen || _motor.Seated) return;
            // Counts down only on frames that get here; a failed OpenMap retries next frame with
            // the delay already spent.
            if ((_mapIn -= Time.deltaTime) > 0f) return;
            if (!SwingSettingsMenu.OpenMap(true)) return;

            // Stored only once the map really opened, so a refused open is tried again.
            PlayerPrefs.SetInt(ToldKey, 1);
            PlayerPrefs.Save();
            SwingSaveGame.Checkpoint();
            Debug.Log("[SWING] jobs · Chapter 3: the map's up with the jobs on it");
        }

        /// <summary>Any job with a placed ring that is still undone.</summary>
        static bool AnyPlaced()
        {
            foreach (Job j in _jobs)
            { if (j.ringAt != Vector3.zero && Undone(j.key)) return true; }
            return false;
        }

        /// <summary>Shows the "jobs are on your map" line for a while.</summary>
        void StepLine()
        {
            if (_lineLeft <= 0f || SwingSettingsMenu.MapShowing) return;
            bool any = false;
            foreach (Job j in _jobs)
            { if (j.ringAt != Vector3.zero && Undone(j.key) && !j.doneHere) { any = true; break; } }
            if (!any) return;

            _lineLeft -= Time.deltaTime;
            SwingHud.Objective(SwingPrompt.Say(
                "THE JOBS ARE ON YOUR MAP  ·  {VIEW|M}"),
                SwingHud.Pri.Mission,
                SideNow == SwingSides.Side.Shark ? SwingUI.VillainC : SwingUI.HeroC);
        }

        // --- the ring visuals -------------------------------------------------------------

        private static void RingOff(Job j)
        {
            if (j.ring != null) Destroy(j.ring.gameObject);
            j.ring = null;
        }

        private static Transform MakeRing(Transform under, Vector3 at, SwingSides.Side side)
        {
            // Villain's rings in the villain's colour, the rest in the hero's.
            Color c = side == SwingSides.Side.Shark ? SwingUI.VillainC : SwingUI.HeroC;
            Material solid = SwingCourseMission.Solid("Job ring", c);
            Material fade = SwingCourseMission.Glow("Job glow", new Color(c.r, c.g, c.b, 0.22f), null);
            Material inside = SwingCourseMission.Glow("Job column", new Color(c.r, c.g, c.b, 0.45f),
                SwingCourseMission.FadeUp());

            var go = new GameObject("Job ring");
            Transform root = go.transform;
            void Layer(string n, Mesh mesh, Material m, float y)
            {
                var o = new GameObject(n, typeof(MeshFilter), typeof(MeshRenderer));
                o.transform.SetParent(root, false);
                o.transform.localPosition = Vector3.up * y;
                o.GetComponent<MeshFilter>().sharedMesh = mesh;
                var mr = o.GetComponent<MeshRenderer>();
                mr.sharedMaterial = m;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }
            root.SetParent(under, false);
            root.position = at;
            Layer("Glow", SwingCourseMission.Disc(RingRadius - 0.3f, 48), fade, 0.05f);
            Layer("Ring", SwingCourseMission.Ring(RingRadius - 0.3f, RingRadius, 64), solid, 0.07f);
            Layer("Column", SwingCourseMission.Tube(RingRadius, 3.2f, 48), inside, 0.07f);
            return root;
        }

        // --- data ---------------------------------------------------------------------------

        float _mapIn = MapAfter;
        /// <summary>
        /// Every story job before the turnaround; each needs an ending before the turnaround opens
        /// on a story save.
        /// </summary>
        static readonly string[] TurnWaitsOn = { BankKey, NewsKey, SniperKey, ConvoyKey, SubwayKey, GalaKey, ZooKey, CarrierKey, PowerKey, BusKey };

        static readonly List<Job> _jobs = new List<Job>(12);
        static readonly Color CDim = new Color(0.8f, 0.82f, 0.86f);
        /// <summary>When the end card starts; -100 means no card.</summary>
        static float _cardAt = -100f;
        static readonly Func<Vector3?> ComesRound = RespawnSpot;
        public const float CardFor = 4.5f, PassBeat = 1.2f, FilmBeat = 0.6f;
        const float VoiceGain = 1.6f;
        static string _cardName, _cardFailed;

        /// <summary>
        /// Test switches that open the turnaround and the tower.
        /// </summary>
        public static bool TurnTest, TowerTest;

        private sealed class Checkpoint
        {
            public string   step;
            public Vector3  at;
            public float?   yaw;
            public Action   restage;
        }

        public sealed class Job
        {
            public string               key;
            public string               name;
            public Vector3              ringAt;
            /// <summary>What the job does when accepted, for the side taking it.</summary>
            public Action<SwingSides.Side> begin;
            /// <summary>True while the job is still going.</summary>
            public Func<bool> running;
            /// <summary>The job's own clean-up when it's let go.</summary>
            public Action abort;
            /// <summary>
            /// Optional: why the job can't be taken right now. Null or empty means
            /// it can.
            /// </summary>
            public Func<string> blocked;

            internal Transform ring;
            internal SwingSides.Side ringSide;
            /// <summary>
            /// Reset by Forget and never saved; outside story it is the only record of a pass.
            /// </summary>
            internal bool         doneHere;                     // this run only
        }

        SwingPlayerMotor _motor;
        SwingInput  _input;
        AudioSource _voice;
        float       _findAt;
        bool        _wasReached;
    }
}
