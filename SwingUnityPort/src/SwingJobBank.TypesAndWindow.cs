/*
 * Runs the front-of-bank part of the job: the queue, the teller's window scene, and the moment the
 * job turns loud, along with the tables of looks, routes, marks and lines the rest of the class
 * draws on. StepUp moves the line forward one place, and PlayWindow films the exchange at the
 * window; its end callback, WindowEnd, sets _windowDone only if the job is still in the queue.
 * StepLoud takes the player's position and a time step, and watches for a hit, a shot, a gun held
 * up, a power or trespass at the back. Any of these calls Loud, which sets _loud, stops the window
 * film, switches to Part.Fight and sets hostages and crew moving differently for hero and villain.
 * QueueAgain and QueueForget clear the state that Loud and the window scene set.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobBank : MonoBehaviour
    {
        /// <summary>
        /// Queried in StepLoud via AnyHit(-1); a true result makes the job loud at once, before any
        /// distance check.
        /// </summary>
        readonly SwingJobHands _hands = new SwingJobHands();
        readonly List<SwingOpponent> _up = new List<SwingOpponent>(16);
        readonly List<(string line, string speaker, string words)> _sayQ
            = new List<(string, string, string)>(4);
        int _uPosts = -1, _uVault = -1, _uMore = -1, _uSwat = -1, _leftWas = -1;
        readonly HashSet<SwingOpponent> _noRun = new HashSet<SwingOpponent>();
        float _warmDoneAt = -1f;

        static readonly SwingArmyBodies.Look[] HerosLooks =
        {
            SwingArmyBodies.Look.Crew, SwingArmyBodies.Look.CrewHelmet,
        };
        static readonly SwingArmyBodies.Look[] VillainsLooks =
        {
            SwingArmyBodies.Look.Cop, SwingArmyBodies.Look.Swat,
        };
        static readonly Vector3[][] MoreWays =
        {
            new[] { new Vector3(-16.4f, 0f, 10.7f), new Vector3(-13.4f, 0f, 10.7f),
                    new Vector3(-8.6f, 0f, 8.2f) },
            new[] { new Vector3(18.4f, 0f, 22.4f), new Vector3(16f, 0f, 19.2f),
                    new Vector3(9f, 0f, 19.2f), new Vector3(9f, 0f, 16f),
                    new Vector3(10.2f, 0f, 12.2f) },
        };
        static readonly Vector3[][] Spine =
        {
            new[] { new Vector3(-10f, 0f, 10f), new Vector3(-10f, 0f, 12.8f) },
            new[] { new Vector3(-6.4f, 0f, 16.4f) },
            new[] { new Vector3(-6f, 0f, 20.3f), new Vector3(-6f, 0f, 23f) },
            new[] { new Vector3(-1f, 0f, 24.9f), new Vector3(1.4f, 0f, 24.9f) },
        };
        /// <summary>
        /// Paired by index with SwatFrom: route i starts from SwatFrom[i]. For example, SwatFrom[0]
        /// at (-29, -3.6) lies on the same z as this route's first point (-12, -3.6).
        /// </summary>
        static readonly Vector3[][] SwatWays =
        {
            // Up the corridor, in at the front.
            new[] { new Vector3(-12f, 0f, -3.6f), new Vector3(0f, 0f, -3.4f),
                    new Vector3(0f, 0f, 2.4f), new Vector3(-3.2f, 0f, 4.2f),
                    new Vector3(-3.2f, 0f, 8.2f) },
            // Down the north aisle and in from the east.
            new[] { new Vector3(27f, 0f, 30.2f), new Vector3(18.75f, 0f, 30.3f),
                    new Vector3(18.75f, 0f, 27f), new Vector3(16.2f, 0f, 19.3f),
                    new Vector3(11f, 0f, 19.3f) },
        };
        // From the other end of each access, well off stage.
        static readonly Vector3[] SwatFrom =
        {
            new Vector3(-29f, 0f, -3.6f),   // out past the west side
            new Vector3(30f, 0f, 27.5f),    // out past the NE corner
        };

        /// <summary>
        /// Eight people; the length also sizes the per-person arrays in Began. By index, 0 is the
        /// one who steps up to the window, 2 is whoever is there before, and 5 is the teller whom
        /// StepUp and PlayWindow turn and film.
        /// </summary>
        static readonly (string name, int head, string hair)[] PeopleLooks =
        {
            ("A customer", 38, "#B97854"), ("A woman in a coat", 40, "#E8C4A0"),
            ("A man in denim", 25, "#6B4A32"), ("A customer in a hoodie", 24, "#C9A27E"),
            ("A woman in a dress", 39, "#5B3B29"), ("A teller", 35, "#E0B898"),
            ("A teller", 40, "#8D5A3B"), ("The manager", 28, "#D8B090"),
        };
        // Who holds whom: each of the crew at a post covers one person.
        static readonly int[] CrewPosts = { 0, 1, 3, 4 };
        /// <summary>
        /// Read in parallel with CrewPosts by crew index k. Crew 1, for example, covers person 3
        /// and falls back to post mark 1; crew 2 covers person 2 with post mark 3.
        /// </summary>
        static readonly int[] CrewHolds = { 0, 3, 2, 4 };
        /// <summary>
        /// Every array here has one slot per entry of PeopleLooks, so a person's index in
        /// PeopleLooks also indexes gone, at and face.
        /// </summary>
        sealed class Began
        {
            public Part part;
            public int posts, vault, more, first, lost;
            public bool sent, freed, gotAway;
            public float t;
            public Vector3 box, halt;
            public readonly bool[] gone = new bool[PeopleLooks.Length];
            public readonly Vector3[] at = new Vector3[PeopleLooks.Length];
            public readonly float[] face = new float[PeopleLooks.Length];
        }
        /// <summary>
        /// One per person in _people; at indexes SwingJobBankSet.PeopleMarks, the mark
        /// AwayFromTheWindow walks the person back to.
        /// </summary>
        sealed class Person
        {
            public SwingActor a;
            public int at, hits;
            public float hitAt = -99f, downAt = -1f;
            public SwingStoreFire.Puppet pup;
            public Vector3 spot, via;  public float spotYaw;
            public bool flat, going, hasVia;
            public int upStep;  public float upAt;
            public List<Vector3> after;  public float afterPace, afterYaw;
        }
        sealed class Dressing
        {
            public SwingActor a;  public SwingCharacterSkinData look;
            public System.Collections.IEnumerator steps;
        }
        /// <summary>
        /// A voice clip key paired with its subtitle text, as used in HeroSays and VillainSays.
        /// </summary>
        struct Said
        {
            public string clip;
            public string text;
            public Said(string c, string t)
            {
                clip = c;
                text = t;
            }
        }
        static readonly Stopwatch DressClock = new Stopwatch();

        static readonly string[] NewLines =
        {
            "job_bank_teller_next", "job_bank_teller_window", "job_bank_teller_sir",
            "job_bank_colonel_window", "job_bank_shark_window", "job_bank_customer_gun",
            "job_bank_manager_back", "job_bank_colonel_truck",
            "job_bank_police_pursuit", "job_bank_crew_out",
            "job_bank_lead_truck", "job_bank_shark_lose", "job_bank_shark_box",
            "job_bank_shark_file", "job_bank_shark_opened", "job_bank_colonel_crew",
            "job_bank_colonel_shut", "job_bank_manager_return",
            "job_bank_manager_opened", "job_bank_colonel_back",
            "job_bank_colonel_read",
        };

        static readonly Vector3[] CrewTurn = { new Vector3(-9.3f, 0f, 4.8f), new Vector3(9.3f, 0f, 4.9f) };

        static readonly Vector2 WestWall = new Vector2(5.5f, 9.1f);
        static readonly Vector2 EastWall = new Vector2(6.5f, 9.5f);

        enum Bx { Drawer, Taking, Carried, Down, Aboard, His }

        readonly List<Person> _people = new List<Person>(8);
        readonly List<SwingActor> _crew = new List<SwingActor>(4);
        readonly List<SwingActor> _officers = new List<SwingActor>(8);
        readonly List<Dressing> _dressing = new List<Dressing>(4);
        readonly SwingChoice _choice = new SwingChoice { LeftColour = SwingChoice.Neutral, RightColour = SwingChoice.Neutral };
        readonly List<Vector3> _laid = new List<Vector3>(16);
        float _wordAt = -1f;
        /// <summary>
        /// Offsets in order of growing size, alternating sides: 0, then ±0.7, then ±1.4.
        /// </summary>
        static readonly float[] Nudges = { 0f, 0.7f, -0.7f, 1.4f, -1.4f };
        // The manager's desk in the offices.
        static readonly Vector3 DeskBack = new Vector3(-18f, 0f, 6.95f);
        static readonly Vector3 DeskWay = new Vector3(-17.6f, 0f, 5.1f);
        /// <summary>
        /// Four lines each for the hero and villain sides, in matching order; the clip key and the
        /// shown text go together in each Said.
        /// </summary>
        static readonly Said[] HeroSays =
        {
            new Said("job_bank_colonel_1", "First Harbor Trust. The Shark Man's men came in the back twenty minutes ago."),
            new Said("job_bank_colonel_police", "The front doesn't know yet. Police go in, they start on the hostages. Get in line like anybody else."),
            new Said("job_bank_colonel_vault", "The Shark Man wants something in that vault. Box eleven thirty-eight. He doesn't get it."),
            new Said("job_bank_colonel_4", "When you move, they'll move. Keep those people alive."),
        };
        static readonly Said[] VillainSays =
        {
            new Said("job_bank_shark_1", "First Harbor Trust. My people are outside. The bank is still open."),
            new Said("job_bank_shark_2", "Walk in. Get in line like anybody else."),
            new Said("job_bank_shark_3", "Box eleven thirty-eight, in the vault. A government file, with your name on it."),
            new Said("job_bank_shark_4", "When you're ready, pull it. My people come in when you do."),
        };
        static readonly Vector3 ManagerWaits = new Vector3(-3.3f, 0f, 19.7f);
        static readonly Vector3 ReturnStand = new Vector3(1.4f, 0f, 18.8f);
        static readonly Vector3 KeptStand = new Vector3(-1.4f, 0f, 19.5f);
        static readonly Color TruckPaint = new Color(0.2f, 0.215f, 0.22f);
        static readonly Color TruckGilt = new Color(0.86f, 0.68f, 0.34f);
        static readonly Vector3 TruckHomeMark = new Vector3(44f, 0f, 17f);
        // Where the keep meets the east wall, and the store yard behind it.
        static readonly Vector3 YardCorner = new Vector3(22.6f, 0f, 30.4f);
        static readonly float[] SlotX = { -11f, 11f, -23.5f, 23.5f };
        static readonly float[] HeroDueAt = { 0f, 0f, 24f, 40f };
        static readonly float[] VillainDueAt = { 12f, 18f, 30f, 42f };
        float _fileRoom = 2.4f;
        Vector3 _laneD = Vector3.forward;
        float _gapAhead = float.PositiveInfinity;
        int _uTruck = -1;
        readonly List<SwingOpponent> _aboard = new List<SwingOpponent>(3);
        readonly List<Chaser> _chasers = new List<Chaser>(4);
        sealed class Chaser
        {
            public SwingTraffic.Car car;
            public Transform red, blue;
            public float s, speed, gap, scanAt, ahead = float.PositiveInfinity;
            public bool made, off, last;
            public readonly object block = new object();
        }
        readonly List<Cruiser> _cruisers = new List<Cruiser>(4);
        sealed class Cruiser
        {
            public SwingTraffic.Car car;
            public Transform root, red, blue;
            public int unit = -1, out_;
            public float slot, x, due, speed, phase;
            public bool made, stood;
        }
        int _shotsWas = -1;

        /// <summary>
        /// Static, so these five-slot arrays are shared by every SwingJobBank instance, not held
        /// per object.
        /// </summary>
        static readonly float[] _cx0 = new float[5], _cx1 = new float[5];
        static readonly float[] _cz0 = new float[5], _cz1 = new float[5];
        enum Ga { Parked, Drive, Halting, Out }
        enum Part { Idle, Film, Queue, Fight, Vault, Box, Getaway, Carry, Run, After, Kept }

        /// <summary>
        /// The window mark is also the first entry of LineMarks, so place 0 in the line is the
        /// window itself.
        /// </summary>
        static readonly Vector3 WindowMark = new Vector3(-3.35f, 0f, 11.95f);
        static readonly Vector3[] LineMarks =
        {
            WindowMark, new Vector3(-2.3f, 0f, 10.7f), new Vector3(-1.3f, 0f, 10.7f),
        };

        /// <summary>
        /// Each call hands the window to the next person. First call: person 2 leaves, person 0
        /// walks to the window and faces forward, _queueStep becomes 1 and the teller watches
        /// person 0 ("one ahead of him"). Second call: person 0 leaves, _queueStep becomes 2 and
        /// the teller now tracks the player's head, or the window mark when there is no _motor
        /// ("the window is his").
        /// </summary>
        void StepUp()
        {
            _lineT = 0f;
            // The one who just finished is person 2 on the first step and person 0 after that;
            // anyone already down is left where they are.
            var gave = PersonOf(_queueStep == 0 ? 2 : 0);
            if (gave != null && gave.a != null && !gave.a.Down) AwayFromTheWindow(gave);
            if (_queueStep == 0)
            {
                var girl = PersonOf(0);
                if (girl != null && girl.a != null && !girl.a.Down)
                    girl.a.Walk(new[] { W(V(-3.6f, 0f, 10.85f)), W(WindowMark) }, InLineReach,
                        SwingJobBankSet.Yaw(Vector3.forward));
            }
            _queueStep++;
            var tell = PersonOf(5);
            if (tell != null && tell.a != null && !tell.a.Down)
            {
                // Tested after the increment, so this is true from the second call onward.
                if (_queueStep >= 2)
                    tell.a.LookAt(() =>
                        _motor != null ? _motor.transform.position + Vector3.up * 1.55f
                                       : W(WindowMark) + Vector3.up * 1.6f, AtTheBox, 60f);
                else
                {
                    var girl = PersonOf(0);
                    if (girl != null && girl.a != null) tell.a.LookAt(girl.a, 1f, 60f);
                }
            }
            SwingJobs.Speak("job_bank_teller_next", "THE TELLER", "Next, please.");
            Log("the queue steps up: " + (_queueStep >= 2
                ? "the window is his" : "one ahead of him"));
        }
        /// <summary>
        /// Routes the person through two points beside the window so they clear it before heading
        /// to their own mark, then turns them to that mark's facing.
        /// </summary>
        void AwayFromTheWindow(Person p)
        {
            var at = SwingJobBankSet.PeopleMarks[p.at];
            p.a.Walk(new[] { W(V(-3.6f, 0f, 10.4f)), W(V(-4.1f, 0f, 9.6f)), W(at) },
                AtTheBox, SwingJobBankSet.Yaw(MarkFaces(at)));
            p.a.LookAway(0f);
        }
        /// <summary>
        /// Free when person 0 is missing, down, or more than 1.1 units away across the floor from
        /// the window mark; height is ignored.
        /// </summary>
        bool WindowFree()
        {
            var w = PersonOf(0);
            return w == null || w.a == null || w.a.Down
                || Flat(w.a.Feet - W(WindowMark)) > 1.1f;
        }
        /// <summary>
        /// Builds a film shot that drifts a short way in: eyeTo lies push units from eye along the
        /// line to look, and lookTo keeps the target still. With push 0.25 the camera ends 0.25
        /// units nearer the subject.
        /// </summary>
        static SwingCutscene.Shot Held(float at, float len,
            Vector3 eye, Vector3 look, float fov, float push, string note,
            System.Func<Vector3> on)
        {
            var t = SwingJobs.FilmShot(at, len, eye, look, fov, note, on);
            t.hand = 0.04f;
            t.eyeTo = eye + (look - eye).normalized * push;
            t.lookTo = look;
            return t;
        }
        /// <summary>
        /// Places the player at the window facing the teller's head, then lays out three
        /// back-to-back shots whose lengths come from the spoken lines. With a herLen of 3, shot
        /// one runs from 0 to 4.2 and his line starts at 4.8. Shot two ends at next, which is 4.8
        /// plus hisLen2 plus 1.1, and shot three adds the teller's second line plus 1.9.
        /// </summary>
        void PlayWindow()
        {
            var tell = PersonOf(5);
            // Null when the teller is missing or down; the head then falls back to a fixed point
            // 1.8 above her mark.
            var You = tell != null && tell.a != null && !tell.a.Down ? tell.a : null;
            var hisFeet = W(WindowMark);
            var herFeet = W(SwingJobBankSet.PeopleMarks[5]);
            SwingJobCut.Put(_motor, hisFeet, herFeet + Vector3.up * 1.8f);
            var herHead = You != null ? You.Head
                                      : herFeet + Vector3.up * 1.8f;
            var hisHead = hisFeet + Vector3.up * 1.8f;
            if (You != null)
                You.LookAt(() =>
                    _motor != null ? _motor.transform.position + Vector3.up * 1.8f
                                   : herHead, 0f, 60f);
            var shots = new List<SwingCutscene.Shot>(3);
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            Color herC = new Color(0.88f, 0.9f, 0.86f);
            Color hisC = _hero ? SwingUI.HeroC : SwingUI.VillainC;
            float herLen;
            // Read again whenever it is called, so shots keep following the teller's live head as
            // she moves.
            System.Func<Vector3> asks = () =>
                You != null ? You.Head : herHead;
            // Three shots: her through the window, him, then her again, closer.
            SwingJobs.FilmSay(cues, lines, 0.5f, "job_bank_teller_window", "THE TELLER",
                "Good afternoon. What can I do for you today?", herC, out herLen);
            float at = 0.5f + herLen + 0.7f;
            shots.Add(Held(0f, at, W(V(-2.25f, 1.8f, 12.2f)), herHead, 30f, 0.25f, "THE TELLER", asks));
            float hisLen2 = 0f;
            // Only the wording differs by side; the cue time and the colour path are the same.
            if (_hero)
                SwingJobs.FilmSay(cues, lines, at + 0.6f, "job_bank_colonel_window",
                    "THE COLONEL", "They're in the back. Nobody out here knows yet. Your call, son.", hisC, out hisLen2);
            else
                SwingJobs.FilmSay(cues, lines, at + 0.6f, "job_bank_shark_window",
                    "THE SHARK MAN", "Take your time. Nobody here knows what's about to happen.", hisC, out hisLen2);
            float next = at + 0.6f + hisLen2 + 1.1f;
            Vector3 hisCam = SwingJobFrame.Clear(
                SwingJobFrame.Single(hisFeet, herFeet, 25f, TakeReach, 1f, 1.8f),
                hisHead, 0.7f, ReinforceMost);
            shots.Add(Held(at, next - at, hisCam, hisHead, 30f, 0.2f, "HIM", () => hisHead));
            float herLen2;
            SwingJobs.FilmSay(cues, lines, next + 0.5f, "job_bank_teller_sir",
                "THE TELLER", "Sir? Is everything all right?", herC, out herLen2);
            float end = next + 0.5f + herLen2 + 1.4f;
            shots.Add(Held(next, end - next, W(V(-2.85f, 1.8f, 12.3f)), herHead, 24f, 0.15f,
                "THE TELLER, CLOSER", asks));
            // WindowEnd runs when the film finishes; Loud and the queue resets clear _windowFilm
            // before stopping it.
            _windowFilm = SwingCutscene.Play("THE BANK: the window", shots, cues, lines,
                () => herHead, WindowEnd, null).Fades(0.35f, 0.35f).Exposed();
            Log("the window: the beat");
        }
        /// <summary>
        /// The reference is cleared in every case, but the window counts as done only if the job is
        /// still on and in the queue.
        /// </summary>
        void WindowEnd()
        {
            _windowFilm = null;
            if (_part != Part.Queue || !_on) return;
            _windowDone = true;
            Log("the window: held, and nothing yet");
        }

        /// <summary>
        /// Nothing happens once loud or while any cutscene plays. The checks run in a fixed order
        /// and the first match calls Loud.
        /// </summary>
        void StepLoud(Vector3 me, float dt)
        {
            if (_loud || SwingCutscene.Playing) return;
            if (Time.unscaledTime >= _gunFindAt)
            {
                // Missing references are looked up again at most once a second until all three are
                // found.
                if (_gun == null || _volt == null || _flame == null)
                {
                    _gunFindAt = Time.unscaledTime + 1f;
                    if (_gun == null) _gun = FindFirstObjectByType<SwingGunner>();
                    if (_volt == null) _volt = _motor.GetComponent<SwingElectricArc>();
                    if (_flame == null) _flame = _motor.GetComponent<SwingFirePower>();
                }
            }
            int shots = _gun != null ? _gun.ShotCount : 0;
            // A shot counts only when the gun's count changes between two calls. _shotsWas is -1
            // whenever there is no gun, so the first count after finding one never triggers.
            bool shotNow = _gun != null && _shotsWas >= 0 && shots != _shotsWas;
            _shotsWas = _gun != null ? shots : -1;
            if (_hands.AnyHit(-1)) { Loud("one of them hit"); return; }
            // Outside LoudNear from Centre the gun timer resets and shots, guns and powers are
            // ignored; only a hit counts from that far.
            if (Flat(me - Centre) > LoudNear) { _gunUpFor = 0f; return; }
            if (shotNow) { Loud("a shot"); return; }
            if (_gun != null
                && SwingAbilityWheel.GunnerEnabled && !SwingDriver.Active
                && (_gun.AimBlend > 0.5f || _gun.Scoped))
            {
                // The gun must stay aimed or scoped for 0.5 seconds without a break; any call
                // where it isn't resets the timer.
                _gunUpFor += dt;
                if (_gunUpFor >= 0.5f) { Loud("a gun drawn"); return; }
            }
            else _gunUpFor = 0f;
            if (_volt != null && _volt.Holding && SwingAbilityWheel.ElectricEnabled
                || _flame != null && _flame.Holding && SwingAbilityWheel.FireEnabled)
            { Loud("a power used"); return; }
            // Hero side only: standing inside the bank at local z above 17.4 and y below 4 is
            // enough.
            if (_hero && SwingJobBankSet.Holds(me, 0f))
            {
                var l = SwingJobBankSet.Local(me);
                if (l.z > 17.4f && l.y < 4f)
                    Loud("he walked in on them at the back");
            }
        }
        /// <summary>
        /// Runs only once per queue, while the job is on and in Part.Queue. The log notes whether
        /// the window scene had played, the line had moved, or neither.
        /// </summary>
        void Loud(string why)
        {
            if (_loud || _part != Part.Queue || !_on) return;
            _loud = true;
            if (_windowFilm != null)
            {
                // The field is cleared before Stop, so it no longer points at the stopped film.
                var film = _windowFilm;
                _windowFilm = null;
                film.Stop(false);
            }
            Log("loud (" + why + ")" + (_windowDone ? ", after the window"
                : _queueStep > 0 ? ", in the queue"
                : ", before the queue: the trick skipped"));
            _t = 0f;
            Go(Part.Fight);
            SwingSfx.Scene("store_alarm", W(V(0f, 5.5f, 1f)), 0.35f, 22f, 22000f);
            // Everyone still standing freezes where they are, hands up.
            foreach (var who in _people)
                if (who.a != null && !who.a.Down && !who.a.ghost)
                {
                    // Re-placed at their current feet and heading, so they stop where they stand
                    // instead of finishing a walk.
                    who.a.Place(who.a.Feet, who.a.transform.eulerAngles.y);
                    who.a.HandsUp(true, 0.35f);
                    who.a.LookAway(0f);
                }
            GetDown(false);
            // The customer shouts only when a gun was seen or heard, not for a hit or a power.
            if (why == "a gun drawn" || why == "a shot")
                Say("job_bank_customer_gun", "A CUSTOMER", "He's got a gun!");
            if (_hero)
            {
                // Hero side: the first wave's count and the timers start from this moment before
                // the carrier is sent.
                _firstLeft = _firstCount;  _moreAt = _t;  _moreSince = _t;
                Rouse("loud: " + why);
                SendCarrier();
            }
            else
            {
                // Villain side: the crew are walked to their posts and aimed before the alarm
                // spreads.
                CrewWalk();
                CrewAim();
                Rouse("loud: " + why);
            }
            Say("ch3_bank_lead_walls", "THE CREW", "Against the walls! Hands where I can see them!");
            Say("ch3_bank_lead_money", "THE CREW", "Nobody is here for your money.");
            Save();
        }

        // Each of the crew covers the person they hold, or their post.
        void CrewAim()
        {
            for (int k = 0; k < _crew.Count && k < CrewHolds.Length; k++)
            {
                var g = _crew[k];
                if (g == null || g.Down) continue;
                var held = _people[CrewHolds[k]];
                var mark = W(SwingJobBankSet.PostMarks[CrewPosts[k]]);
                g.AimAt(() => held.a != null ? held.a.Body : mark, 0.4f);
            }
        }

        // Back to the queue: the alarm and the window beat are reset.
        void QueueAgain()
        {
            _loud = false;
            _windowDone = false;
            _queueStep = 0;
            _lineT = 0f;
            _gunUpFor = 0f;
            _shotsWas = -1;
            if (_windowFilm != null)
            {
                var film = _windowFilm;
                _windowFilm = null;
                film.Stop(false);
            }
        }
        /// <summary>
        /// Does the same resets as QueueAgain, including stopping a running window film.
        /// </summary>
        void QueueForget()
        {
            _loud = false;
            _windowDone = false;
            _queueStep = 0;
            _lineT = 0f;
            _gunUpFor = 0f;
            _shotsWas = -1;
            if (_windowFilm != null)
            {
                var film = _windowFilm;
                _windowFilm = null;
                film.Stop(false);
            }
        }
    }
}
