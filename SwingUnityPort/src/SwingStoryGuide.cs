using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The story's guide: which chapter and step he is on (kept in the story keys), the chapter it
    /// runs step by step, the checkpoint a failure or a death goes back to, and what the city and the
    /// HUD may do meanwhile.
    /// </summary>
    public sealed class SwingStoryGuide : MonoBehaviour
    {
        const string StepKey = "swing.story.step", StageKey = "swing.story.stage", CpKey = "swing.story.cp";
        // Steps of the chapters the guide runs itself; the dam's own steps sit between Drive and Passed.
        const int Zoo = 10, Couch = 20, Warehouse = 21, Trap = 22, Lair = 23, Free = 100;

        struct Chapter { public string name, note; public int step; }
        static readonly Chapter[] Chapters =
        {
            new Chapter { name = "1 · THE DELIVERY", note = "the zoo's feed", step = Zoo },
            new Chapter { name = "2 · HIS FLAT", note = "the couch", step = Couch },
            new Chapter { name = "2 · THE TRAP", note = "the warehouse office", step = Trap },
            new Chapter { name = "3 · THE DAM", note = "the drive to the bridge", step = SwingStoryDam.Drive },
        };

        static SwingStoryGuide _it;
        int _entered = -1;
        float _t;
        string _line;
        string _failWhy; float _failAt = -99f;
        float _talkUntil;
        int _honks;
        bool _dressing;
        SwingPlayerMotor _motor;
        static SwingTraffic.Car _hisCar;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _it = null; _hisCar = null; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (_it != null) return;
            var go = new GameObject("~SwingStoryGuide") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingStoryGuide>();
        }

        void Awake() { _it = this; useGUILayout = false; }

        // ---------------------------------------------------------------- where the story stands

        static int Step { get => PlayerPrefs.GetInt(StepKey, 0); set { PlayerPrefs.SetInt(StepKey, value); PlayerPrefs.Save(); } }
        static bool InStory => SwingSaveGame.InStory;
        static bool OnDam => Step >= SwingStoryDam.Drive && Step < SwingStoryDam.Passed;

        /// <summary>The colour of the story's objective lines: his side's.</summary>
        public static Color Directive => SwingStoryOpening.Path == 2 ? SwingUI.VillainC : SwingUI.HeroC;

        /// <summary>A chapter is being played.</summary>
        public static bool Up => InStory && Step > 0 && Step < Free;
        public static bool OnTheDamRun => InStory && OnDam;
        public static bool OnEscape => OnTheDamRun && Step >= SwingStoryDam.WayOut;
        public static bool CoreLive => OnTheDamRun && Step >= SwingStoryDam.Signal;
        public static bool OnCouch => InStory && Step == Couch;
        public static bool InChapter2Story => InStory && (Step == Couch || Step == Trap);
        public static bool ZooAhead => InStory && Step <= Zoo;
        public static bool PastCourse => InStory && (Step > Zoo || SwingCourseMission.StoryRunDone);
        /// <summary>Before the first chapter: the story wants him in his delivery outfit.</summary>
        public static bool WantsUniform => InStory && Step == 0 && SwingStoryOpening.Path != 0 && !SwingStoryOpening.Up;
        /// <summary>Between chapters, on the way home to his flat.</summary>
        public static bool GoingHome => InStory && Step > Zoo && Step <= Couch && !SwingStoryCouch.Running;
        public static bool ConciergeWaiting => GoingHome && Time.unscaledTime >= (_it != null ? _it._talkUntil : 0f);
        /// <summary>The case on the dam run: 0 not aboard yet, 1 aboard, 2 on its way in.</summary>
        public static int CaseStage => !OnTheDamRun ? 0 : Step < SwingStoryDam.Load ? 0 : Step < SwingStoryDam.In ? 1 : 2;
        public static bool Talking => _it != null && Time.unscaledTime < _it._talkUntil;
        static bool Failing => _it != null && _it._failWhy != null;
        /// <summary>The city keeps its cops, crooks and fights out of a story scene.</summary>
        public static bool CityQuiet => Up && (OnCouch || Step == Trap || Failing || Talking);
        public static bool CrimesBelong => !InStory || !CityQuiet && !OnTheDamRun;
        public static bool HidesHud => Failing;
        public static bool HidesMeter => Failing || OnCouch;
        public static bool HoldsTheQuestion => Up && (OnCouch || Step == Trap || Failing);
        /// <summary>A death in a chapter replays it from its checkpoint.</summary>
        public static bool DeathReplays => Up && PlayerPrefs.HasKey(CpKey);
        /// <summary>The car he drives in the story, kept off the traffic's despawning.</summary>
        public static SwingTraffic.Car HisCar => InStory ? _hisCar : null;

        // ---------------------------------------------------------------- chapters

        public static int ChapterCount => Chapters.Length;
        public static string ChapterName(int k) => k >= 0 && k < Chapters.Length ? Chapters[k].name : "";
        public static string ChapterNote(int k) => k >= 0 && k < Chapters.Length ? Chapters[k].note : "";
        /// <summary>The chapter being played, -1 when none.</summary>
        public static int ChapterNow
        {
            get
            {
                if (!Up) return -1;
                int s = Step, now = -1;
                for (int k = 0; k < Chapters.Length; k++) if (s >= Chapters[k].step) now = k;
                return now;
            }
        }

        /// <summary>Why the chapter can't be played from now, "" when it can.</summary>
        public static string PlayFromBlocked(int k)
        {
            if (k < 0 || k >= Chapters.Length) return "no such chapter";
            if (SwingNet.InRoom) return "not in a room";
            if (Up && ChapterNow == k) return "you're playing it";
            return InStory ? "" : SwingSaveGame.LendBlocked();
        }

        /// <summary>Starts a chapter from its first step, lending sandbox's keys to it when played from sandbox.</summary>
        public static void PlayFrom(int k)
        {
            if (PlayFromBlocked(k).Length > 0) return;
            if (!InStory && !SwingSaveGame.LendToStory(Chapters[k].name, out string why)) { Debug.Log("[SWING] story · " + why); return; }
            if (_it == null) Boot();
            StrikeRunning();
            PlayerPrefs.DeleteKey(CpKey);
            PlayerPrefs.SetInt(StageKey, Mathf.Max(1, PlayerPrefs.GetInt(StageKey, 0)));
            Step = Chapters[k].step;
            if (OnDam) SwingStoryDam.Picked(Chapters[k].name);
            _it._entered = -1;
            Debug.Log("[SWING] story · played from " + Chapters[k].name);
        }

        /// <summary>The story is left for the home screen: whatever chapter runs is put away.</summary>
        public static void PutAway()
        {
            StrikeRunning();
            if (_it == null) return;
            _it._entered = -1;
            _it._failWhy = null;
            _it._talkUntil = 0f;
            _it._line = null;
        }

        static void StrikeRunning()
        {
            if (SwingStoryZooDelivery.Running) SwingStoryZooDelivery.Strike();
            if (SwingStoryTrap.Running) SwingStoryTrap.Strike();
            if (SwingStoryDam.Running) SwingStoryDam.Strike();
        }

        // ---------------------------------------------------------------- checkpoints and failing

        public static void CheckpointHere(Vector3 at, float yaw)
        {
            PlayerPrefs.SetString(CpKey, string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2},{3}", at.x, at.y, at.z, yaw));
            PlayerPrefs.Save();
            Debug.Log("[SWING] story · checkpoint at " + at.ToString("0") + ", facing " + yaw.ToString("0"));
        }

        public static bool Respawn(out Vector3 at, out float yaw)
        {
            at = Vector3.zero; yaw = 0f;
            if (!InStory) return false;
            var p = PlayerPrefs.GetString(CpKey, "").Split(',');
            if (p.Length != 4) return false;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            if (!float.TryParse(p[0], System.Globalization.NumberStyles.Float, inv, out at.x)
                || !float.TryParse(p[1], System.Globalization.NumberStyles.Float, inv, out at.y)
                || !float.TryParse(p[2], System.Globalization.NumberStyles.Float, inv, out at.z)
                || !float.TryParse(p[3], System.Globalization.NumberStyles.Float, inv, out yaw)) return false;
            return true;
        }

        /// <summary>The chapter again from its last checkpoint: the step set back, and him put there.</summary>
        public static void RetryCheckpoint()
        {
            if (_it != null) _it._failWhy = null;
            int s = Step;
            if (s >= SwingStoryDam.Drive && s < SwingStoryDam.Passed) Step = SwingStoryDam.Retry(s);
            else if (s == Zoo) { SwingStoryZooDelivery.Retry(); return; }
            var m = FindAnyObjectByType<SwingPlayerMotor>();
            if (m == null || !Respawn(out Vector3 at, out float yaw)) return;
            var rb = m.GetComponent<Rigidbody>();
            if (rb != null) { rb.position = at; rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
            m.transform.position = at;
            m.FaceYaw(yaw);
            var rig = FindFirstObjectByType<SwingCameraRig>();
            if (rig != null) rig.SnapLook(yaw, 0f);
            Debug.Log("[SWING] story · back to the checkpoint at " + at.ToString("0"));
        }

        /// <summary>The chapter is failed: the card says why, then it goes again from the checkpoint.</summary>
        public static void MissionFailed(string why)
        {
            if (_it == null) Boot();
            if (_it._failWhy != null) return;
            _it._failWhy = why ?? "";
            _it._failAt = Time.unscaledTime;
            Debug.Log("[SWING] story · mission failed: " + why);
        }

        // ---------------------------------------------------------------- the street

        /// <summary>Bystanders honked out of his way: counted against him in the story.</summary>
        public static void Honked(int people)
        {
            if (!InStory || people <= 0 || _it == null) return;
            _it._honks += people;
            Debug.Log("[SWING] story · " + people + " honked out of the way (" + _it._honks + " so far)");
        }

        public static void TalkToConcierge()
        {
            if (_it == null || !ConciergeWaiting) return;
            _it._talkUntil = Time.unscaledTime + 4f;
            _it._line = "THE RENT'S DUE. GO ON UP.";
            Debug.Log("[SWING] story · the concierge has his word");
        }

        /// <summary>Where the story wants him next, for the radar's route.</summary>
        public static bool RouteTarget(Vector3 me, out Vector3 at)
        {
            at = Vector3.zero;
            if (!Up) return false;
            if (OnDam) return SwingStoryDam.Mark(Step, me, out at, out _, out _, out _);
            if (Step == Trap) return SwingStoryTrap.Mark(me, out at, out _, out _, out _);
            return Respawn(out at, out _);
        }

        // ---------------------------------------------------------------- running the steps

        void Update()
        {
            if (!InStory || SwingHomeScreen.Active) return;
            if (_motor == null) _motor = FindAnyObjectByType<SwingPlayerMotor>();
            if (SwingDriver.Active)
            {
                var d = FindAnyObjectByType<SwingDriver>();
                if (d != null && d.Car != null) _hisCar = d.Car;
            }
            if (_failWhy != null)
            {
                if (Time.unscaledTime - _failAt > 3f) RetryCheckpoint();
                return;
            }
            int s = Step;
            if (WantsUniform)
            {
                // Dressed for work: the editor he was sent to has closed, and the first chapter begins.
                if (SwingCharacterEditor.Active) _dressing = true;
                else if (_dressing) { _dressing = false; Step = s = Zoo; Debug.Log("[SWING] story · in uniform: off to work"); }
            }
            if (s <= 0 || s >= Free || _motor == null) return;
            Vector3 me = _motor.transform.position;
            bool fresh = s != _entered;
            if (fresh) { _entered = s; _t = 0f; }
            _t += Time.deltaTime;
            int next = s;
            if (s >= SwingStoryDam.Drive && s < SwingStoryDam.Passed)
            {
                if (fresh) SwingStoryDam.Enter(s);
                next = SwingStoryDam.Tick(s, me, _t);
                _line = SwingStoryDam.Objective(next, me);
                if (next >= SwingStoryDam.Passed) { SwingStoryDam.Finished(); next = Free; }
            }
            else if (s == Zoo)
            {
                if (fresh) SwingStoryZooDelivery.Enter();
                if (SwingStoryZooDelivery.Tick(me)) next = Couch;
                _line = null;
            }
            else if (s == Couch)
            {
                if (fresh) SwingStoryCouch.Stage();
                // Home, on his flat's floor: the scene staged ahead of him begins.
                else if (!SwingStoryCouch.Running && !SwingStoryCouch.Over && SwingStoryDam.HeIsHome(me)) SwingStoryCouch.Begin();
                if (SwingStoryCouch.Over) next = Warehouse;
                _line = SwingStoryCouch.Running ? null : "GO HOME";
            }
            else if (s == Warehouse)
            {
                if (fresh) SwingStoryWarehouse.Begin(SwingStoryWarehouse.PathOn);
                _line = SwingStoryWarehouse.Objective(me);
                if (SwingStoryWarehouse.Done) next = Trap;
            }
            else if (s == Trap)
            {
                if (fresh) SwingStoryTrap.Begin(Mathf.Max(1, SwingStoryOpening.Path));
                _line = SwingStoryTrap.Objective(me);
                if (SwingStoryTrap.Done) next = Lair;
            }
            else if (s == Lair)
            {
                // The trap's held black is the lair's to take over; he leaves it by its own way.
                if (fresh) SwingLair.enter();
                _line = SwingLair.Objective;
                if (SwingLair.Over) next = SwingStoryDam.Drive;
            }
            if (next != s)
            {
                Step = next;
                PlayerPrefs.SetInt(StageKey, Mathf.Max(PlayerPrefs.GetInt(StageKey, 0), ChapterNow + 1));
                Debug.Log("[SWING] story · step " + s + " → " + next);
            }
        }

        void OnGUI()
        {
            if (Event.current.type != EventType.Repaint || !InStory || SwingHomeScreen.HudSuppressed) return;
            float h = Screen.height;
            if (_failWhy != null)
            {
                SwingUI.Fill(new Rect(0, 0, Screen.width, h), new Color(0f, 0f, 0f, 0.5f));
                SwingUI.Text(new Rect(0, h * 0.4f, Screen.width, h * 0.08f), "MISSION FAILED", 48f, SwingUI.VillainC);
                SwingUI.Text(new Rect(0, h * 0.48f, Screen.width, h * 0.05f), _failWhy, 24f, SwingUI.Ink);
                return;
            }
            if (!string.IsNullOrEmpty(_line)) SwingUI.HintLine(h * 0.06f, _line, Directive);
        }
    }
}
