using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// NEWS 6 IN THE FIELD, the story's News 6 job. Its ring stands at the station's door. News 6
    /// is live from a pier (SwingJobNews6Field), and when he gets there two of the Shark Man's men
    /// step out from the crates, take the reporter, lead her to the crates and then to their launch,
    /// which leaves by the field's way out to sea.
    /// On the colonel's job the Shark Man's crew guard the pier: Y by her frees her (passed), or,
    /// once the launch is away, Y at the boat on the other side takes him after it, and Y by her
    /// aboard frees her there. It fails when she goes down, or when the launch gets out with her.
    /// On the Shark Man's job the colonel's soldiers guard the pier: Y by her sends her to the
    /// launch, and it passes once the launch is out with her. It fails when she goes down, or when
    /// his two men are down before she is aboard. The set is struck once he can't see it.
    /// </summary>
    public sealed class SwingJobNews6 : MonoBehaviour
    {
        const string Name = "NEWS 6 IN THE FIELD";
        const float U = 6.76f;
        /// <summary>The field's sea level (SwingJobNews6Field's berths), as the boats' own.</summary>
        const float SeaLevel = -2.0710058f;
        /// <summary>The job's boats are SwingBoats' Speedboat: 8 m long, 2.6 m beam, 1.1 m over
        /// the water and 0.5 m under it; a copy's hull runs from 0 to draft + tall.</summary>
        const float BoatLength = 8f, BoatBeam = 2.6f, BoatDraft = 0.5f, BoatDeck = 1.6f;
        /// <summary>The Shark Man's boat and the colonel's, as the prison job paints them.</summary>
        const string SharkBoat = "Speedboat_1", ColonelBoat = "Speedboat_2";
        /// <summary>SwingBoats' cruising speed, and the top speed at an 8 m boat's helm
        /// (16 to 8 m/s over 0 to 30 m of length).</summary>
        const float LaunchSpeed = 9f, RideSpeed = 13.87f;
        /// <summary>SwingBoats' boats turn at most 25° a second and take a way point within 15 m.</summary>
        const float TurnRate = 25f, WayReach = 15f;
        /// <summary>The boat at his side counts as his within this, as the prison job's pickup.</summary>
        const float CatchAt = 9f;
        /// <summary>A ring's reach: the ring's radius and its 0.4 m beyond (SwingJobs).</summary>
        const float Reach = 2.8f;
        /// <summary>On the colonel's job the takers hold her at the crates this long before they make
        /// for the launch.</summary>
        const float HoldFor = 30f;      // chosen: no file says how long they wait
        const float LeashAt = 230f;     // as the bank's range
        /// <summary>As the side job's News 6 people: past this from the camera, nothing is seen to come or go.</summary>
        const float FarNoPop = 650f;
        const float Walk = 1.3f;        // an actor's own walking pace
        /// <summary>The takers hold her by the arms this far either side, as at TakerTo.</summary>
        const float ArmOff = 0.62f;
        /// <summary>Where she and the two takers stand aboard the launch, behind her cabin (which
        /// runs from 0.4 m ahead to 1.6 m behind the middle).</summary>
        static readonly Vector3[] Aboard = { new Vector3(0f, BoatDeck, -2.6f), new Vector3(0.8f, BoatDeck, -2.6f), new Vector3(-0.8f, BoatDeck, -2.6f) };
        /// <summary>His seat in the boat he rides, in the same place, and where he is put aboard the
        /// launch when he has caught her.</summary>
        static readonly Vector3 SeatAt = new Vector3(0f, BoatDeck, -2.6f);
        static readonly Vector3 Stern = new Vector3(0f, BoatDeck + 0.1f, -3.5f);

        /// <summary>The side job's News 6 people: the reporter and the cameraman.</summary>
        static readonly (int outfit, string skin)[] NewsLooks = { (28, "#3E2A1E"), (25, "#E8C4A0") };

        enum Phase { Off, ToPier, Film, Lead, Held, Boarding, Away, Passed, Failed }

        sealed class Boat
        {
            public Transform root;
            public Vector3 at;
            public float yaw, speed;
            public List<Vector2> way;
            public int next, outAt;
        }

        static SwingJobNews6 _it;
        SwingJobs.Job _job;
        SwingPlayerMotor _motor;
        SwingInput _input;
        SwingSides.Side _side;
        Phase _phase;
        float _findAt, _ringAt, _heldT, _cardAt;
        bool _ownsY, _handsOn, _freed, _caught, _flee, _out;
        /// <summary>Who stepped aboard the launch: her, then the two takers.</summary>
        readonly bool[] _on = new bool[3];
        int _guardUnit = -1;
        SwingCutscene _film;
        SwingSeat _seat;
        Boat _launch, _ride;
        SwingActor _reporter, _cameraman;
        readonly SwingActor[] _takers = new SwingActor[2];
        readonly SwingJobHands _hands = new SwingJobHands();
        readonly SwingCastDresser _dress = new SwingCastDresser("news 6 in the field");
        readonly List<Vector3> _posts = new List<Vector3>(6);
        readonly List<float> _yaws = new List<float>(6);
        readonly List<SwingOpponent> _guards = new List<SwingOpponent>(6);

        /// <summary>The job's own prompt took Y this frame.</summary>
        public static bool OwnsY => _it != null && _it._ownsY;

        bool Hero => _side == SwingSides.Side.Military;
        bool Live => _phase != Phase.Off && _phase != Phase.Passed && _phase != Phase.Failed;
        string Who => Hero ? "THE COLONEL" : "THE SHARK MAN";

        static void Log(string what) { Debug.Log("[SWING] job · news 6 in the field: " + what); }
        static float Flat(Vector3 d) { return new Vector2(d.x, d.z).magnitude; }
        static float YawOf(Vector3 d) { return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg; }
        static Vector3 Across => SwingJobNews6Field.P(1f, 0f, 0f) - SwingJobNews6Field.P(0f, 0f, 0f);
        /// <summary>A taker's place beside her at a point: the first on the A side, as at TakerTo.</summary>
        static Vector3 Beside(Vector3 p, int i) { return p + Across * (i == 0 ? ArmOff : -ArmOff); }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _it = null; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (_it != null) return;
            var go = new GameObject("~SwingJobNews6");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingJobNews6>();
        }

        void Awake()
        {
            _it = this;
            useGUILayout = false;
            // The boats and what stands on them move before he does (SwingJobNews6Deck runs first).
            gameObject.AddComponent<SwingJobNews6Deck>().carry = Carry;
            gameObject.AddComponent<SwingJobEyes>().look = () => { if (_handsOn) _hands.Eyes(); };
        }

        void Start()
        {
            _job = new SwingJobs.Job
            {
                key = SwingJobs.NewsKey, name = Name, begin = Begin,
                running = () => Live,
                abort = () => LetGo(SwingJobs.Covered),
                blocked = Blocked,
            };
            SwingJobs.Register(_job);
        }

        void OnDestroy()
        {
            if (_it != this) return;
            StrikeAll(true);
            _it = null;
        }

        string Blocked()
        {
            if (_phase != Phase.Off || SwingJobNews6Field.Up) return "ONE MOMENT";
            if (_motor == null || !SwingJobNews6Field.Find() || SwingJobNews6Field.Escape() == null) return "THE PIER ISN'T READY YET";
            SwingJobNews6Field.Guards(_posts, _yaws);
            if (!_hands.CanHire(_posts.Count)) return "NOT JUST YET";
            return null;
        }

        // ---------------------------------------------------------------- the cast

        static SwingCharacterSkinData Dressed(int outfit, string skin)
        {
            SwingCharacterSkinData d = SwingCharacterSkin.Default();
            d.outfitPreset = outfit;
            d.skinColor = skin;
            d.clothingColor = "";
            d.headgear = 0;
            d.facialHair = 0;
            d.medals = 0;
            d.parts.Clear();
            return d;
        }

        /// <summary>The Shark Man's man, as the gala dresses him.</summary>
        static SwingCharacterSkinData TakerLook() { return Dressed(46, "#B97854"); }

        /// <summary>The colonel's job fights the Shark Man's crew, his the colonel's soldiers.</summary>
        static SwingArmyBodies.Look GuardLook(SwingSides.Side side)
        {
            return side != SwingSides.Side.Shark ? SwingArmyBodies.Look.Crew : SwingArmyBodies.Look.Soldier;
        }

        /// <summary>Asks for the looks while he is near the ring, so they are dressed by the time he takes it.</summary>
        void Prepare()
        {
            if (_phase != Phase.Off || _dress.Count > 0 || _job == null || _job.ringAt == Vector3.zero) return;
            if (Flat(_motor.transform.position - _job.ringAt) > 300f) return;
            foreach (var l in NewsLooks) _dress.Want(Dressed(l.outfit, l.skin));
            _dress.Want(TakerLook());
        }

        SwingActor Make(SwingCharacterSkinData look, string name, Vector3 feet, float yaw)
        {
            SwingActor a = _dress.Make(look, name, feet, yaw);
            a.transform.SetParent(transform, true);
            // Their marks are on the deck's level; the pier's floors or a boat carry them.
            a.keepHeight = true;
            a.slowestSteps = 0.5f;
            if (a.Rig != null) a.Rig.postureLift = SwingSideJobs.Upright;
            a.notHisRound = (w, d, h) => { };
            return a;
        }

        /// <summary>The takers by the crates first, then the cameraman and the reporter, each on the field's mark.</summary>
        void Cast()
        {
            for (int i = 0; i < 2; i++)
            {
                Vector3 from = SwingJobNews6Field.TakerFrom(i);
                SwingActor t = Make(TakerLook(), "The Shark Man's man " + i + " (news 6)", from, YawOf(SwingJobNews6Field.Reporter - from));
                SwingJobs.Ordered(t);
                t.onDown = x => { SwingJobs.Fell(x); if (Live && !Hero && !_on[0] && TakersUp == 0) Fail("THE SHARK MAN'S MEN ARE DOWN"); };
                _takers[i] = t;
            }
            Vector3 cam = SwingJobNews6Field.Cameraman, her = SwingJobNews6Field.Reporter;
            _cameraman = Make(Dressed(NewsLooks[1].outfit, NewsLooks[1].skin), "News 6's cameraman", cam, YawOf(her - cam));
            _cameraman.civilian = true;
            _cameraman.onDown = x => SwingJobs.Fell(x);
            // Made last, she is the first a web's cone finds among them.
            _reporter = Make(Dressed(NewsLooks[0].outfit, NewsLooks[0].skin), "News 6's reporter", her, YawOf(cam - her));
            _reporter.civilian = true;
            _reporter.LookAt(SwingJobNews6Field.CameraEye);
            _reporter.onDown = x =>
            {
                SwingJobs.Fell(x, "killed the reporter", "hurt the reporter");
                if (Live) Fail("THE REPORTER IS DOWN");
            };
        }

        int TakersUp
        {
            get { int n = 0; foreach (var t in _takers) if (t != null && !t.Down) n++; return n; }
        }

        /// <summary>The guards on the field's posts, held and watching the land until the takers strike.</summary>
        void PostGuards()
        {
            SwingJobNews6Field.Guards(_posts, _yaws);
            if (!_handsOn) { _handsOn = true; _hands.Begin(!Hero, true); }
            _guardUnit = _hands.AddUnit("news 6's guards", new List<Vector3>(_posts), _yaws.Count > 0 ? _yaws[0] : 0f, GuardLook(_side));
            _guards.Clear();
            _hands.Fill(_guardUnit, _posts.Count, true, true, _guards);
            Vector3 land = Quaternion.Euler(0f, SwingJobNews6Field.YawTo(180f), 0f) * Vector3.forward;
            // Each watches a point 8 m ahead of him at chest height, in world units, as the sniper's guards do.
            foreach (var o in _guards) o.hunts = (o.anchor / U + land * 8f + Vector3.up * 1.3f) * U;
        }

        void GuardsLoose()
        {
            if (!_handsOn || _guardUnit < 0) return;
            foreach (var o in _guards) if (o != null) o.hunts = null;
            _hands.Free(_guardUnit);
        }

        // ---------------------------------------------------------------- the boats

        Boat MakeBoat(string design, string name, Vector3 berth)
        {
            Transform t = null;
            try { t = SwingBoats.NetCopy(design, transform); } catch (Exception e) { Debug.LogException(e); }
            if (t == null) throw new InvalidOperationException("no boat of design " + design);
            t.name = name;
            // A deck to stand on, the hull's outline and height.
            var deck = t.gameObject.AddComponent<BoxCollider>();
            deck.center = new Vector3(0f, BoatDeck * 0.5f, 0f);
            deck.size = new Vector3(BoatBeam, BoatDeck, BoatLength);
            var b = new Boat { root = t, at = berth, yaw = SwingJobNews6Field.Yaw, outAt = -1 };
            Swell(b);
            SwingReplay.Keep(t);
            return b;
        }

        static void Swell(Boat b)
        {
            Vector3 p = b.at;
            p.y = SeaLevel + SwingOcean.HeightAt(p.x, p.z) - BoatDraft;
            b.root.SetPositionAndRotation(p, Quaternion.Euler(0f, b.yaw, 0f));
        }

        /// <summary>Sends a boat along a way at a speed; a null way heaves her to.</summary>
        static void Sail(Boat b, List<Vector2> way, float speed)
        {
            if (b == null) return;
            b.way = way; b.next = 0; b.speed = speed;
        }

        /// <summary>One step of a boat: towards her way's next point (or the chased boat), turning as the boats do.</summary>
        void StepBoat(Boat b, Vector3? chase, float dt)
        {
            if (b == null || b.root == null) return;
            Vector2 goal = default;
            bool going = false;
            if (chase.HasValue) { goal = new Vector2(chase.Value.x, chase.Value.z); going = true; }
            else if (b.way != null)
            {
                while (b.next < b.way.Count && (b.way[b.next] - new Vector2(b.at.x, b.at.z)).magnitude < WayReach) b.next++;
                if (b.next < b.way.Count) { goal = b.way[b.next]; going = true; }
                else b.way = null;
            }
            if (going)
            {
                Vector2 to = goal - new Vector2(b.at.x, b.at.z);
                b.yaw = Mathf.MoveTowardsAngle(b.yaw, Mathf.Atan2(to.x, to.y) * Mathf.Rad2Deg, TurnRate * dt);
                b.at += Quaternion.Euler(0f, b.yaw, 0f) * Vector3.forward * (b.speed * dt);
            }
            Swell(b);
        }

        bool OnTheRide => _motor != null && _seat != null && _motor.Seated && _motor.SeatedOn == _seat;

        /// <summary>SwingJobNews6Deck's step: the boats move, and carry the three aboard the launch
        /// and him in the boat's seat with them.</summary>
        void Carry()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f || _launch == null) return;
            StepBoat(_launch, null, dt);
            if (_launch.outAt >= 0 && !_out && _launch.next > _launch.outAt) { _out = true; LaunchOut(); }
            if (_ride != null)
            {
                Vector3 seatWas = _ride.root.TransformPoint(SeatAt);
                bool chasing = OnTheRide && _phase == Phase.Away && !_caught;
                // The colonel's boat runs her down; his own keeps station behind the launch.
                if (chasing) _ride.speed = Hero || Flat(_launch.at - _ride.at) > 20f ? RideSpeed : LaunchSpeed;
                StepBoat(_ride, chasing ? _launch.at : (Vector3?)null, dt);
                if (OnTheRide)
                {
                    Vector3 now = _ride.root.TransformPoint(SeatAt);
                    _motor.SeatCarried(_seat, Vector3.zero, now - seatWas, now);
                }
                if (chasing && Hero && _on[0] && Flat(_launch.at - _ride.at) < CatchAt) Caught();
            }
            for (int i = 0; i < 3; i++)
            {
                SwingActor a = i == 0 ? _reporter : _takers[i - 1];
                if (_on[i] && a != null && !a.Down) a.Ride(_launch.root.TransformPoint(Aboard[i]), _launch.yaw);
            }
        }

        // ---------------------------------------------------------------- the job

        void Begin(SwingSides.Side side)
        {
            if (_motor == null || !SwingJobNews6Field.Find()) throw new InvalidOperationException("no pier for the field");
            if (SwingJobNews6Field.Escape() == null) throw new InvalidOperationException("no way out to sea from the pier");
            // Whatever an earlier run left standing goes; the looks asked for at the ring stay.
            StrikeAll(false);
            _side = side;
            _freed = _caught = _flee = _out = false;
            Array.Clear(_on, 0, _on.Length);
            _heldT = 0f;
            SwingJobNews6Field.Dress();
            Cast();
            PostGuards();
            _launch = MakeBoat(SharkBoat, "The Shark Man's launch (news 6)", SwingJobNews6Field.BerthA);
            _ride = MakeBoat(Hero ? ColonelBoat : SharkBoat, Hero ? "The colonel's boat (news 6)" : "The Shark Man's boat (news 6)", SwingJobNews6Field.BerthB);
            var go = new GameObject("His seat in the boat");
            go.transform.SetParent(_ride.root, false);
            _seat = go.AddComponent<SwingSeat>();
            _seat.ConfigureRiding(new Bounds(SeatAt, new Vector3(0.5f, 0.3f, 0.5f)), SeatAt, Vector3.forward, s => null);
            Go(Phase.ToPier);
            SwingJobs.Speak(Hero ? "job_news6_colonel_brief" : "job_news6_shark_brief", Who, Hero
                ? "The Shark Man's people are on the pier where News 6 is live tonight. They mean to take the reporter off it, on air, by boat. Don't let them."
                : "News 6 is live on the pier tonight, and their reporter has been asking about me. My men will take her off it by boat. See that they do.");
            Log("accepted, " + (Hero ? "the hero's: get the reporter back" : "the villain's: see her away") + "; the field dressed, the reporter at ("
                + SwingJobNews6Field.Reporter.x.ToString("0.0") + ", " + SwingJobNews6Field.Reporter.z.ToString("0.0") + ") and her cameraman on their marks, "
                + TakersUp + " takers by the crates, " + _guards.Count + " of " + _posts.Count + " guards on their posts ("
                + (GuardLook(side) == SwingArmyBodies.Look.Crew ? "the Shark Man's crew" : "the colonel's soldiers") + "), the launch and the boat at their berths");
        }

        void Go(Phase p)
        {
            _phase = p;
            if (p != Phase.Off) SwingJobs.Note("news 6's step: " + p);
        }

        void Update()
        {
            _ownsY = false;
            if (_motor == null && Time.unscaledTime >= _findAt)
            {
                _findAt = Time.unscaledTime + 2f;
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor != null) _input = _motor.GetComponent<SwingInput>();
            }
            if (_motor == null) return;
            PlaceRing();
            Prepare();
            if (_handsOn) _hands.Walks();
            if (_flee) StepFlee();
            if (!Live) { StepAfter(); return; }
            if (_film != null || SwingJobs.Retrying) return;
            _hands.Keep(SwingJobNews6Field.Middle, LeashAt);
            Vector3 me = _motor.transform.position;
            switch (_phase)
            {
                case Phase.ToPier: StepToPier(me); break;
                case Phase.Lead: StepLead(me); break;
                case Phase.Held: StepHeld(me); break;
                case Phase.Boarding: StepBoarding(me); break;
                case Phase.Away: StepAway(me); break;
            }
        }

        /// <summary>The ring at the station's door, while the station and the field's pier are there.</summary>
        void PlaceRing()
        {
            if (_job == null || _phase != Phase.Off || Time.unscaledTime < _ringAt) return;
            _ringAt = Time.unscaledTime + 1f;
            _job.ringAt = SwingJobNews6Station.Built && SwingJobNews6Field.Find() ? SwingJobNews6Station.RingAt : Vector3.zero;
        }

        void StepToPier(Vector3 me)
        {
            SwingJobs.Objective("GET TO THE PIER  ·  NEWS 6 IS LIVE");
            SwingMarker.Post(SwingJobNews6Field.Start + Vector3.up * 1.3f, "NEWS 6", SwingMarker.Kind.Target);
            if (SwingJobNews6Field.Around.Contains(me)) Seize();
        }

        /// <summary>He is at the pier: the takers step out from the crates and take her, live, and the camera goes down.</summary>
        void Seize()
        {
            SwingJobs.Stage("THE PIER", SwingJobNews6Field.Start, SwingJobNews6Field.Yaw);
            for (int i = 0; i < 2; i++)
                if (_takers[i] != null && !_takers[i].Down) _takers[i].Walk(new[] { SwingJobNews6Field.TakerTo(i) }, Walk, YawOf(SwingJobNews6Field.Reporter - SwingJobNews6Field.TakerTo(i)));
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            SwingJobs.FilmSay(cues, lines, 0.4f, "job_news6_reporter_live", "THE REPORTER",
                "Good evening. This is News 6, live from the waterfront.", new Color(0.85f, 0.87f, 0.9f), out float l1);
            float t2 = 0.4f + l1 + 0.3f;
            SwingJobs.FilmSay(cues, lines, t2, "job_news6_taker", "THE SHARK MAN'S MAN",
                "Not tonight. You're coming with us.", SwingUI.Ink, out float l2);
            cues.Add(new SwingCutscene.Cue { at = t2, act = () => { if (_reporter != null && !_reporter.Down) _reporter.HandsUp(true, 0.45f); } });
            Vector3 look = SwingJobNews6Field.CameraLook;
            shots.Add(SwingJobs.FilmShot(0f, t2, SwingJobNews6Field.CameraEye, look, 30f, "LIVE", () => look));
            shots.Add(SwingJobs.FilmShot(t2, l2 + 1.2f, SwingJobNews6Field.CameraDown, look, 40f, "THE CAMERA DOWN", () => look));
            Go(Phase.Film);
            _film = SwingCutscene.Play(Name, shots, cues, lines, () => SwingJobNews6Field.Reporter, FilmEnd).Fades(0.3f, 0.3f);
            Log("he's at the pier: the takers take her, live");
        }

        void FilmEnd()
        {
            _film = null;
            if (_phase != Phase.Film) return;
            if (_cameraman != null && !_cameraman.Down) _cameraman.HandsUp(true, 0.45f);
            GuardsLoose();
            Lead(new[] { SwingJobNews6Field.Led, SwingJobNews6Field.Held }, SwingJobNews6Field.YawTo(180f));
            Go(Phase.Lead);
            Log("the takers lead her to the crates; the guards are loose");
        }

        /// <summary>She walks through the points, the takers that stand at her arms.</summary>
        void Lead(Vector3[] through, float endYaw)
        {
            if (_reporter != null && !_reporter.Down && TakersUp > 0)
            {
                _reporter.LookAway(0f);
                _reporter.Walk(through, Walk, endYaw);
            }
            for (int i = 0; i < 2; i++)
            {
                if (_takers[i] == null || _takers[i].Down) continue;
                var at = new Vector3[through.Length];
                for (int k = 0; k < through.Length; k++) at[k] = Beside(through[k], i);
                _takers[i].Walk(at, Walk, endYaw);
            }
        }

        void StepLead(Vector3 me)
        {
            Held(me);
            if (_reporter.Arrived || TakersUp == 0)
            {
                _heldT = 0f;
                Go(Phase.Held);
                Log("held at the crates by " + TakersUp + " of his men");
            }
        }

        void StepHeld(Vector3 me)
        {
            Held(me);
            if (!Live || _phase != Phase.Held) return;
            // On his job his men wait for him to send her; on the colonel's they go when they're ready.
            if (Hero && TakersUp > 0 && (_heldT += Time.deltaTime) >= HoldFor) Board();
        }

        /// <summary>While they have her: the fight round her, and Y by her.</summary>
        void Held(Vector3 me)
        {
            SwingJobs.Leash(SwingJobNews6Field.Around, LeashAt, 10f, 80f, "GO BACK TO THE PIER");
            SwingJobs.Objective(Hero ? "GET TO THE REPORTER" : "KEEP THE SOLDIERS OFF YOUR MEN  ·  THEN SEND HER TO THE BOAT");
            SwingMarker.Post(_reporter.Head + Vector3.up * 0.5f, "THE REPORTER", SwingMarker.Kind.Target);
            BackOnTheDeck(me);
            if (!ByHer(me, Hero ? "FREE HER" : "TO THE BOAT")) return;
            if (Hero) Free();
            else Board();
        }

        /// <summary>Off the pier in the water, the nearest edge of the deck is marked for him.</summary>
        static void BackOnTheDeck(Vector3 me)
        {
            if (SwingJobNews6Field.OverDeck(me) || me.y > SwingJobNews6Field.Start.y - 1f) return;
            SwingMarker.Post(SwingJobNews6Field.EdgeNear(me) + Vector3.up * 0.4f, "THE PIER", SwingMarker.Kind.Place);
        }

        /// <summary>His Y, in reach of her and on his feet: true on the press.</summary>
        bool ByHer(Vector3 me, string verb)
        {
            if (_reporter == null || _reporter.Down || SwingCutscene.Playing || _motor.Seated || SwingDriver.Active) return false;
            Vector3 d = me - _reporter.Feet;
            if (Flat(d) > Reach || Mathf.Abs(d.y) > 2.5f) return false;
            return Pressed(verb);
        }

        bool Pressed(string verb)
        {
            _ownsY = true;
            SwingHud.Prompt(SwingAsk.Interact(verb), SwingHud.Pri.Interact);
            if (_input == null || !_input.InteractPressed) return false;
            _input.ConsumeInteract();
            return true;
        }

        /// <summary>The takers take her to the launch's step on the pier.</summary>
        void Board()
        {
            Lead(new[] { SwingJobNews6Field.LaunchStep }, SwingJobNews6Field.Yaw);
            Go(Phase.Boarding);
            Log(Hero ? "they make for the launch with her" : "he sends her to the launch");
        }

        void StepBoarding(Vector3 me)
        {
            SwingJobs.Leash(SwingJobNews6Field.Around, LeashAt, 10f, 80f, "GO BACK TO THE PIER");
            SwingJobs.Objective(Hero ? "THEY'RE TAKING HER TO THE LAUNCH  ·  GET TO HER" : "SEE HER ONTO THE LAUNCH");
            SwingMarker.Post(_reporter.Head + Vector3.up * 0.5f, "THE REPORTER", SwingMarker.Kind.Target);
            if (Hero && ByHer(me, "FREE HER")) { Free(); return; }
            if (!_reporter.Arrived || TakersUp == 0) return;
            Embark();
            Sail(_launch, Way(), LaunchSpeed);
            Go(Phase.Away);
            Log("the launch is away with her, out by the field's way to sea (" + (_launch.outAt + 1) + " points)");
        }

        /// <summary>The three (those standing) step down onto the launch's after deck.</summary>
        void Embark()
        {
            for (int i = 0; i < 3; i++)
            {
                SwingActor a = i == 0 ? (_freed ? null : _reporter) : _takers[i - 1];
                if (a == null || a.Down) continue;
                _on[i] = true;
                SwingReplay.Touch(a.transform);
                a.Place(_launch.root.TransformPoint(Aboard[i]), _launch.yaw);
                SwingReplay.Touch(a.transform);
            }
        }

        /// <summary>The field's way out to sea, then on to the launch's park out of sight.</summary>
        List<Vector2> Way()
        {
            var way = new List<Vector2>(SwingJobNews6Field.Escape());
            _launch.outAt = way.Count - 1;
            way.Add(SwingJobNews6Field.ParkA);
            return way;
        }

        void StepAway(Vector3 me)
        {
            if (Hero && _caught)
            {
                SwingJobs.Objective("FREE HER");
                if (ByHer(me, "FREE HER")) Free();
                return;
            }
            if (!OnTheRide)
            {
                SwingJobs.Objective(Hero ? "AFTER THE LAUNCH  ·  THE BOAT AT THE PIER" : "SEE THE LAUNCH OUT  ·  THE BOAT AT THE PIER RIDES WITH HER");
                SwingMarker.Post(SwingJobNews6Field.RideStep + Vector3.up * 1.3f, "THE BOAT", SwingMarker.Kind.Place);
                Vector3 d = me - SwingJobNews6Field.RideStep;
                if (Flat(d) < Reach && Mathf.Abs(d.y) < 2.5f && !_motor.Seated && !SwingDriver.Active
                    && Pressed(Hero ? "AFTER THEM" : "RIDE WITH THEM") && _motor.SitOn(_seat))
                    Log("he's in the boat at the pier, " + (Hero ? "after the launch" : "with the launch"));
            }
            else SwingJobs.Objective(Hero ? "CATCH THE LAUNCH" : "SEE THE LAUNCH OUT");
            SwingMarker.Post(_launch.root.position + Vector3.up * 3f, "THE LAUNCH", SwingMarker.Kind.Target);
        }

        /// <summary>The colonel's boat is alongside: the launch heaves to and he's put aboard her.</summary>
        void Caught()
        {
            _caught = true;
            Sail(_launch, null, 0f);
            Sail(_ride, null, 0f);
            foreach (var t in _takers) if (t != null && !t.Down) t.HandsUp(true, 0.45f);
            _motor.StandUp();
            SwingFastTravel.ToSpot(_motor, _launch.root.TransformPoint(Stern), out _);
            Log("the launch caught " + Flat(_launch.at - SwingJobNews6Field.BerthA).ToString("0") + " m out: he's aboard her");
        }

        /// <summary>The launch is past the way's last point: she's gone, with the men who had her.</summary>
        void LaunchOut()
        {
            if (!Live || _phase != Phase.Away) return;
            // His boat heaves to with him in it, or, empty, makes for her own park out of sight.
            if (!OnTheRide && _ride != null) Sail(_ride, new List<Vector2> { SwingJobNews6Field.ParkB }, LaunchSpeed);
            if (Hero) Fail("THEY GOT AWAY WITH HER");
            else Pass();
        }

        /// <summary>His Y frees her: the takers let go (and make for the launch, if they're on the pier).</summary>
        void Free()
        {
            _freed = true;
            _reporter.HandsUp(false, 0.45f);
            if (_cameraman != null && !_cameraman.Down) _cameraman.HandsUp(false, 0.45f);
            if (_on[0]) foreach (var t in _takers) { if (t != null && !t.Down) t.HandsUp(true, 0.45f); }
            else
            {
                _reporter.Walk(new[] { SwingJobNews6Field.Reporter }, Walk, YawOf(SwingJobNews6Field.Cameraman - SwingJobNews6Field.Reporter));
                for (int i = 0; i < 2; i++)
                    if (_takers[i] != null && !_takers[i].Down) _takers[i].Walk(new[] { Beside(SwingJobNews6Field.LaunchStep, i) }, Walk, SwingJobNews6Field.Yaw);
                _flee = TakersUp > 0;
            }
            Log("he frees her" + (_on[0] ? " aboard the launch" : "; his men make for the launch"));
            Pass();
        }

        /// <summary>After she's freed on the pier, the men who had her leave by the launch without her.</summary>
        void StepFlee()
        {
            bool there = false;
            foreach (var t in _takers) if (t != null && !t.Down && t.Arrived) there = true;
            if (TakersUp == 0) { _flee = false; return; }
            if (!there) return;
            _flee = false;
            Embark();
            Sail(_launch, Way(), LaunchSpeed);
            _launch.outAt = -1;
            Log("the launch is away without her");
        }

        void Pass()
        {
            Go(Phase.Passed);
            _cardAt = Time.unscaledTime;
            if (_handsOn) _hands.Over();
            SwingGoals.Xp(250);
            if (Hero) SwingMorality.Help(1f, "did the colonel's job");
            SwingJobs.Done(SwingJobs.NewsKey, Hero ? 1 : 2, SwingJobs.PassBeat, true);
            if (Hero && _reporter != null && !_reporter.Down)
                SwingJobs.Speak("news_reporter_thanks", "THE REPORTER", "Thank you. Okay... okay. Get the camera. We are still live in ten.");
            else SwingJobs.Speak("job_news6_shark_done", "THE SHARK MAN", "She's on her way to me. Thank you.");
            SwingSfx.Ui("finish");
            Log("passed, " + (Hero ? "the reporter's free" : "the launch is out with her"));
        }

        void Fail(string why)
        {
            if (!Live) return;
            Go(Phase.Failed);
            _cardAt = Time.unscaledTime;
            if (_film != null && SwingCutscene.Playing) _film.Stop(false);
            _film = null;
            if (_handsOn) _hands.Over();
            SwingJobs.Fail(why, false, "THE RING IS BACK AT THE STATION", 0f);
            Log("over, failed: " + why);
        }

        /// <summary>Let go by SwingJobs: put away at once when the game is handed over, else when unseen.</summary>
        void LetGo(bool covered)
        {
            if (_film != null && SwingCutscene.Playing) _film.Stop(false);
            _film = null;
            if (OnTheRide) _motor.StandUp();
            Go(Phase.Off);
            _cardAt = -100f;             // let go, no card to wait for
            if (_handsOn) _hands.Over();
            if (covered) StrikeAll(true);
        }

        /// <summary>Once the card is over and nobody can see the field, its people or the boats, the set is struck.</summary>
        void StepAfter()
        {
            if (!SwingJobNews6Field.Up && _launch == null && !_handsOn) return;
            if (Time.unscaledTime - _cardAt < SwingJobs.CardFor || SwingJobs.Carding || OnTheRide) return;
            // Past the side job's no-pop distance nothing is seen to go; nearer, each part must be out of sight.
            Camera cam = Camera.main;
            bool far = cam != null && Flat(cam.transform.position - SwingJobNews6Field.Middle) > FarNoPop;
            foreach (var b in new[] { _launch, _ride })
                if (b != null && b.root != null && cam != null && Flat(cam.transform.position - b.at) <= FarNoPop) far = false;
            if (!far)
            {
                if (SwingJobNews6Field.Up && SwingJobUnseen.Seen(SwingJobNews6Field.Around)) return;
                foreach (var a in People()) if (a != null && SwingJobUnseen.Seen(a)) return;
                foreach (var b in new[] { _launch, _ride }) if (b != null && b.root != null && SwingJobUnseen.SeenDrawn(b.root)) return;
                if (_handsOn && !_hands.Empty) return;
            }
            StrikeAll(true);
            Log("the set struck" + (far ? ", out past " + FarNoPop.ToString("0") + " m" : ", out of his sight"));
        }

        IEnumerable<SwingActor> People()
        {
            yield return _reporter;
            yield return _cameraman;
            foreach (var t in _takers) yield return t;
        }

        void StrikeAll(bool looks)
        {
            SwingJobNews6Field.Strike();
            foreach (var a in People()) if (a != null) Destroy(a.gameObject);
            _reporter = _cameraman = null;
            _takers[0] = _takers[1] = null;
            foreach (var b in new[] { _launch, _ride })
                if (b != null && b.root != null) { SwingReplay.Ghost(b.root.gameObject); Destroy(b.root.gameObject); }
            _launch = _ride = null;
            _seat = null;
            if (looks) _dress.Clear();
            if (_handsOn) { _hands.Now(); _handsOn = false; }
            _guardUnit = -1;
            _guards.Clear();
            _flee = false;
        }
    }
}
