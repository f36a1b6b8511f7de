/*
 * Runs the zoo job as one persistent singleton: Start registers it with SwingJobs, and the job's
 * begin callback (Begin) builds the trucks, cages and cats, then plays an intro film. Update then
 * drives a phase machine: Film, then Guard for the Military side or Free for the other, then Look,
 * Out or Chase, until Passed or Failed. LateUpdate then keeps each cage trailing its truck. Most
 * state lives in fields shared across these steps, chiefly _rigs, _phase and the job clock _t.
 * Begin needs the set already placed and the player motor already found, or it throws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using InputKey = UnityEngine.InputSystem.Key;

namespace Swing.UnityPort
{
    // The zoo job. Two sides: the COLONEL is moving the big cats out; the SHARK MAN wants them loose.
    // COLONEL: guard the loading, then guard the trucks until they're out the gate.
    // SHARK MAN: open the cages before the trucks get away.
    public sealed partial class SwingJobZoo : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake and by Boot; Fresh clears it at subsystem registration, so a play session
        /// that skips domain reload still starts from null.
        /// </summary>
        public static SwingJobZoo I { get { return _it; } }
        static SwingJobZoo _it;
        SwingJobs.Job _job;
        SwingPlayerMotor _motor;
        SwingInput _input;
        /// <summary>
        /// Unscaled-time deadlines: the motor search in Update repeats at most every 2 s, and the
        /// job-list and rebuild checks at most every 1 s.
        /// </summary>
        float _findAt, _allowAt;
        bool _todo;

        Phase _phase = Phase.None;
        SwingSides.Side _side0;
        SwingCutscene _film;
        string _failed;
        /// <summary>
        /// _t is the job clock, zeroed in Begin and again when the intro film ends, so loading and
        /// leaving times count from the end of the film; _phaseT is zeroed by every Go call.
        /// </summary>
        float _t, _phaseT, _cardAt, _waveT, _alarmT;
        bool _alarm, _atDoor;
        bool _madeTrucks, _putAway;
        int _wave, _sent, _batch;
        float _arriveWait;
        /// <summary>
        /// In StepLoading a Military-side cat i starts walking at LoadAt + LoadEvery * max(0, i -
        /// _stage): with _stage 0, cat 2 walks at 4 + 20 * 2 = 44 s; on the other side every cat
        /// walks at 1 s.
        /// </summary>
        const float FireFar = 55f, U = 6.76f, LoadAt = 4f, LoadEvery = 20f, WaveGap = 4f;
        /// <summary>
        /// Alarm sets rig i's leave time to _t + FirstLeaves + LeaveEvery * ((i + 1) % 3): rig 0
        /// leaves 40 s after the alarm, rig 1 after 56 s and rig 2 after 24 s.
        /// </summary>
        const float SeenAt = 8f, LeavesAnyway = 80f, FirstLeaves = 24f, LeaveEvery = 16f, HeroLeaveEvery = 7f;
        const float TruckSpeed = 6f, OpenReach = 2f, LeftAt = 90f, LeftFor = 15f, CardFor = 4.5f;
        const float CutFor = 6.5f, CutReach = 1.5f, CrewPace = 3.8f, LockPace = 3.2f, MenRange = 70f;
        const int CrewMost = 15, EndHero = 1, EndVillain = 2, EndHeroLet = 3, EndVillainKept = 4;
        bool _handsOn, _menAhead, _partyDue;
        /// <summary>
        /// True in any phase other than None, Passed and Failed.
        /// </summary>
        bool Live { get { return _phase != Phase.None && _phase != Phase.Passed && _phase != Phase.Failed; } }
        /// <summary>
        /// Fixed from the side chosen when the job was accepted, not the side the player is on now.
        /// </summary>
        bool Hero { get { return _side0 == SwingSides.Side.Military; } }

        SwingJobEyes _eyes;
        const int LookRig = 1;
        const float LookReach = 2.1f, DoorSwing = 0.55f;
        const string ApexName = "APEX cargo~nomerge";
        int _picked;
        bool _lookSaid, _atTruck;
        SwingCutscene _lookFilm;
        float _lookDoor, _lookDoorTo;
        Light _apexLamp;
        SwingBigCat _spared;
        int _sparedFrame;
        Material _apexWood, _apexDark, _apexFoam, _apexGlass, _apexSteel, _apexDose;

        const float NightFirst = 4f, NightEvery = 10f, CatHarm = 0.5f, AmongPeople = 0.3f, ChaseLeft = 400f;
        const string NightHunt = "the zoo's night";
        const string ChaseStage = "THE CATS";
        bool _nightOn, _nightDone;
        float _nightT, _nextOut, _sayFree;
        int _alive, _shot;
        Transform _nightRoot;
        SwingGunner _gun;
        bool _handed, _handTried, _taught;
        string _leftSay;

        const float HowNear = 40f;
        bool _restAsked;

        const float SpawnNear = 60f, SpawnFar = 330f;
        const float WebBind = 0.5f, BoltBind = 0.26f, SlamBind = 0.8f, BindDecay = 0.04f;
        const float WebHold = 30f, StunHold = 16f, WearHolds = 8f, TangleFor = 5f, WebOnce = 0.6f;
        const float DownAt = 0.999f, PreyAt = 18f, PounceAt = 4.8f, SwipeAt = 5.5f;
        const float GoesForHim = 9f, PanicAt = 32f, LopeFrom = 70f;
        Material _strand;
        SwingWebSystem _webs;
        SwingElectricArc _arc;
        float _powersAt;
        bool _webL, _webR;
        int _pulses, _blasts;

        const float HalfX = 21f, HalfZ = 18f;
        const float HouseFront = -8f, HouseBack = -17f, HouseX = 11f, HouseTop = 4.6f;
        const float GateHalf = 4.1f, TruckZ = 9f, TrailerZ = 1.6f;

        Transform _set, _inside;
        Vector3 _o, _n, _r;
        bool _placed, _raising;
        int _raise, _builtFor;
        float _placeRetry;

        Material _cloth, _clothTrim;
        Font _font;
        Material _textMat;

        const int ResidentCount = 5;
        const float PrepAt = 260f;
        bool _cut;
        int _stage;

        /// <summary>
        /// Both flags are cleared near the start of each Update and set again while the player
        /// stands at a cage door or the middle truck's back.
        /// </summary>
        public static bool OwnsY { get { return _it != null && (_it._atDoor || _it._atTruck); } }
        /// <summary>
        /// Horizontal distance, ignoring height. Yaw gives the heading in degrees, measured from +z
        /// toward +x: (1, 0, 0) gives 90.
        /// </summary>
        static float Flat(Vector3 d) { return new Vector2(d.x, d.z).magnitude; }
        static float Yaw(Vector3 d) { return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg; }

        // ---- bootstrap ----

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _it = null; }

        /// <summary>
        /// After the first scene loads, creates the one persistent host object unless an instance
        /// already exists; its Awake stores it in _it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (_it != null) return;
            var go = new GameObject("~SwingJobZoo");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingJobZoo>();
        }

        /// <summary>
        /// Turning off useGUILayout skips Unity's OnGUI layout pass for this component.
        /// </summary>
        void Awake() { _it = this; useGUILayout = false; }

        void Start()
        {
            // The job record: running reports Live, abort calls LetGo, and blocked returns a
            // refusal text while SwingArmy.Active, otherwise null.
            _job = new SwingJobs.Job
            {
                key = "swing.job.zoo",
                name = "SWING CITY ZOO",
                begin = Begin,
                running = () => Live,
                abort = LetGo,
                blocked = () => SwingArmy.Active ? "NOT WHILE THERE'S A FIGHT ON" : null,
            };
            SwingJobs.Register(_job);
            // Unsubscribed in OnDestroy so a save load never calls into a destroyed instance.
            SwingSaveGame.Loaded += Loaded;
        }
        void OnDisable() { StopMusic(); }
        void OnDestroy() { SwingSaveGame.Loaded -= Loaded; }
        /// <summary>
        /// Loading a save ends the night hunt.
        /// </summary>
        void Loaded() { EndNight(true); }

        // ---- accepting it ----

        void Begin(SwingSides.Side side)
        {
            // Clears any earlier set first. Throws if the zoo was never placed or no motor has
            // been found yet, so the exception reaches whoever started the job.
            StrikeAll();
            if (!_placed || _motor == null) throw new InvalidOperationException("the zoo has no place yet");
            EndNight(false);
            _side0 = side;
            _t = 0f;
            _stage = 0;
            _cut = false;
            _picked = 0;
            _lookSaid = false;
            _nightDone = false;
            Array.Clear(_freed, 0, _freed.Length);
            ForgetLetOut();
            // Residents are rebuilt only when some are missing.
            if (ResidentsShort) { StrikeResidents(); Residents(); }
            var t0 = Time.realtimeSinceStartup;
            // The phase becomes Film before anything is built, so the FilmEnd check on Phase.Film
            // holds when the film finishes.
            Go(Phase.Film);
            _beganFrame = Time.frameCount;
            Stand();
            Checkpoint();
            PlayFilm();
            Note("accepted, " + (Hero ? "guard the trucks" : "set the cats loose") + ", made in "
                + ((Time.realtimeSinceStartup - t0) * 1000f).ToString("0") + " ms");
        }

        /// <summary>
        /// Order matters: the set is dressed for the accepting side before the rigs and soldiers
        /// are placed in it.
        /// </summary>
        void Stand()
        {
            DressSet(_side0);
            Rigs();
            Soldiers();
        }

        void Rigs()
        {
            // Each rig gets a truck, a cage and a cat. The index is copied into at because a
            // for-loop variable is shared across iterations, so the cage's opened callback would
            // otherwise see the final value of i.
            for (int i = 0; i < _rigs.Length; i++)
            {
                int at = i;
                var r = new Rig();
                r.truck = TakeTruck(i);
                // Any failed truck aborts the whole build by throwing; _madeTrucks records that at
                // least one truck exists.
                if (r.truck == null || r.truck.root == null)
                    throw new InvalidOperationException("a truck could not be made");
                _madeTrucks = true;
                SwingArmyTrucks.Show(r.truck, true);
                r.cage = TakeCage(i);
                // Cage locks can be shot only on the Shark Man's side.
                r.cage.lockShootable = !Hero;
                r.cage.opened = (c, shot) => CageOpened(at, shot);

                // Which cats start already caged: on the Military side those below the checkpoint
                // stage (with _stage 1, only cat 0); on the other side cats 0 and 1. Every other
                // cage is set to loading and waits for StepLoading to walk its cat in.
                bool theirs = Hero ? i < _stage : i < 2;
                r.cat = TakeCat(i, Ground(W(Lanes[i], 0f, -11.2f)));
                r.cat.shootable = true;
                r.cat.onDown += CatDown;
                if (theirs) { r.cage.Put(r.cat, true); r.loaded = true; }
                else r.cage.Loading(true);
                _rigs[i] = r;
            }
            // SyncTransforms pushes the moved transforms to the physics scene so colliders are at
            // their new places at once.
            OpenTheMiddleTruck();
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Shot times chain off the spoken line lengths: with whoLen 4, up = 5; with howLen 3, at =
        /// 5 + 0.3 + 3 + 0.4 = 8.7; with thenLen 3, end = 8.7 + 0.3 + 3 + 0.7 = 12.7. Each shot
        /// starts where the one before it ends.
        /// </summary>
        void PlayFilm()
        {
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            bool hero = Hero;
            string who = hero ? "THE COLONEL" : "THE SHARK MAN";
            string p = hero ? "job_zoo_colonel_" : "job_zoo_shark_";
            Color col = hero ? new Color(0.8f, 0.86f, 0.66f) : new Color(0.62f, 0.78f, 1f);
            float whoLen;
            SwingJobs.FilmSay(cues, lines, 0.5f, p + "who", who,
                hero ? "The zoo's big cats move out tonight. We're relocating them for their safety."
                     : "They're taking the big cats tonight. For their safety, they say.",
                col, out whoLen);
            float up = 0.5f + whoLen + 0.5f;

            // The opening looks into the middle rig's cage on the Military side, or into rig 0's
            // cage otherwise, but only if it is loaded; if not, it looks at a fixed spot in the
            // lane.
            var first = _rigs[hero ? LookRig : 0];
            Vector3 scene = first.loaded
                ? first.cage.transform.TransformPoint(0f, first.cage.Floor + 0.95f, 0.4f)
                : W(Lanes[LookRig], 1.1f, -10.2f);
            Vector3 from = first.loaded
                ? first.cage.transform.TransformPoint(-2.8f, first.cage.Floor + 1f, 2.1f)
                : W(Lanes[LookRig] + 0.8f, 1.2f, -5.6f);
            var opening = SwingJobs.FilmShot(0f, up, from, scene, PanicAt, "THE BIG CATS", () => scene);
            // Sets eyeTo 14 % of the way from the shot's eye toward the target.
            opening.eyeTo = Vector3.Lerp(opening.eye, scene, 0.14f);
            shots.Add(opening);
            float howLen;
            SwingJobs.FilmSay(cues, lines, up + AmongPeople, p + "how", who,
                hero ? "The Shark Man wants them loose. His men will go for the locks."
                     : "From here they go onto a ship. After that, nobody sees them again.",
                col, out howLen);
            float at = up + AmongPeople + howLen + 0.4f;
            Vector3 trucks = W(0f, TrailerZ, 4f);
            var trucksShot = SwingJobs.FilmShot(up, at - up, W(-9.4f, 1.8f, 14.6f), trucks, 44f, "THE TRUCKS", () => trucks);
            trucksShot.eyeTo = Vector3.Lerp(trucksShot.eye, trucks, 0.1f);
            shots.Add(trucksShot);
            float thenLen;
            SwingJobs.FilmSay(cues, lines, at + AmongPeople, p + "then", who,
                hero ? "Guard those trucks until they're out of the gate. Not one cage opens."
                     : "Stop the trucks. Open every cage. Let them go.",
                col, out thenLen);
            float end = at + AmongPeople + thenLen + 0.7f;
            Vector3 gate = W(0f, LockPace, FirstLeaves);
            var gateShot = SwingJobs.FilmShot(at, end - at, W(2.7f, 1.7f, 4.5f), gate, 46f, "THE GATE", () => gate);
            gateShot.aperture = 8f;
            shots.Add(gateShot);

            // The roar cue is null-checked because the cat may be gone by the time it fires.
            cues.Add(new SwingCutscene.Cue
            {
                at = 0.15f,
                sound = true,
                act = () => { if (first.cat != null) first.cat.Roar(); },
            });

            // The hush is lifted in FilmEnd.
            SwingMusic.CueHush(true, "swing.job.zoo");
            // FilmEnd is passed as the end callback, and Update also calls it when no cutscene is
            // playing during Film, so it can run twice.
            _film = SwingCutscene.Play("THE ZOO AT NIGHT", shots, cues, lines,
                () => scene + Vector3.back,
                FilmEnd,
                null)
                .Fades(AmongPeople, AmongPeople)
                .Exposed();
        }

        /// <summary>
        /// Safe to run twice: the second call clears the hush again, then stops at the phase check.
        /// Zeroing _t here makes StepLoading and leave times count from the end of the film.
        /// </summary>
        void FilmEnd()
        {
            _film = null;
            SwingMusic.CueHush(false, "swing.job.zoo");
            if (_phase != Phase.Film) return;
            _t = 0f;
            Go(Hero ? Phase.Guard : Phase.Free);
            StartMusic("job_zoo_night");
            // Resuming past stage 0 with _cut set raises the alarm at once.
            if (_cut && _stage > 0) Alarm();
            _cut = false;
        }

        // ---- the job ----

        void Go(Phase p) { bool n = p != _phase; _phase = p; _phaseT = 0f; if (n) Note("step: " + p); }

        /// <summary>
        /// Each frame: find the motor (at most every 2 s), clear the prompt flags, run the night
        /// hunt, and do the once-a-second checks. Then the branches run in order: place the set,
        /// prepare it, wait out films, pause while dead, handle the after-phases, and finally the
        /// live steps.
        /// </summary>
        void Update()
        {
            if (_motor == null && Time.unscaledTime >= _findAt)
            {
                _findAt = Time.unscaledTime + 2f;
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor != null) _input = _motor.GetComponent<SwingInput>();
            }
            _atDoor = _atTruck = false;
            if (_motor == null || _job == null) return;
            var me = _motor.transform.position;
            // A cat whose cage was shot open stays unshootable only until a later frame, then
            // becomes shootable again.
            if (_spared != null && Time.frameCount > _sparedFrame) { _spared.shootable = true; _spared = null; }
            StepNight(me);

            if (Time.unscaledTime >= _allowAt)
            {
                _allowAt = Time.unscaledTime + 1f;
                _todo = SwingJobs.Todo(_job.key);
                // When the signage build differs from the one this set was made for, everything is
                // struck and the place forgotten, so StepPlace builds it again.
                if (_placed && _builtFor != SwingSignage.Built)
                {
                    EndNight(true);
                    StrikeAll();
                    StrikeSpares();
                    ForgetPlace();
                }
                // The set is dressed early when the job is on the to-do list and the player is
                // within 420 m.
                if (_placed && _phase == Phase.None && _todo && Flat(me - _o) < 420f)
                {
                    DressSet(SwingJobs.SideNow);
                    MenAhead();
                }
            }
            if (!_placed) { if (SwingSignage.Built != 0) StepPlace(); return; }
            if (_phase == Phase.None) { Prepare(me); return; }
            if (_phase == Phase.Film)
            {
                if (!SwingCutscene.Playing) FilmEnd();
                return;
            }
            if (_choice.Open) _choice.Step();
            if (_lookFilm != null) { if (!SwingCutscene.Playing) LookEnd(); return; }

            if (Live)
            {
                // While the player is dead or retrying, the job clock stops; music stops only on
                // death.
                if (SwingPlayerDamage.Dead || SwingJobs.Retrying)
                {
                    if (SwingPlayerDamage.Dead) StopMusic();
                    return;
                }
            }
            if (_phase == Phase.Passed || _phase == Phase.Failed)
            {
                StepLoose();
                StepAfter();
                return;
            }
            float dt = Time.deltaTime;
            // A zero delta (a paused game) advances nothing.
            if (dt <= 0f) return;
            _t += dt;
            _phaseT += dt;
            if (_phase == Phase.Chase) { StepChase(me); return; }

            // Leash gets the Astray distance with LeftAt and LeftFor as its limits; when it
            // reports true, the job fails.
            if (SwingJobs.Leash(Astray(me), LeftAt, LeftFor, 0f, "GET BACK TO THE ZOO"))
            { Fail("YOU LEFT THE ZOO", false); return; }

            StepLoading();
            StepTrucks();
            // Live is checked again because StepTrucks and StepMen can call Fail part-way through
            // the frame.
            if (!Live) return;
            StepMen(me, dt);
            if (!Live) return;
            if (_phase == Phase.Guard) StepWaves(dt);
            else if (_phase == Phase.Look) StepLook(me);
            else if (_phase == Phase.Out) StepOut();
            else if (_phase == Phase.Free) StepFree(me, dt);
            if (!Live) return;
            StepLoose();
            Post(me);
        }

        // How far the player is from the job: the zoo or the nearest closed cage, whichever is
        // nearer; nothing while a truck with a closed cage is being driven or is driving out.
        float Astray(Vector3 me)
        {
            // Starts with the distance to the zoo origin and takes the minimum over closed cages:
            // 100 m from the zoo but 30 m from a closed cage gives 30.
            float far = Flat(me - _o);
            foreach (var r in _rigs)
            {
                if (r == null || r.gone || r.cage == null || r.cage.Opened) continue;
                if (r.truck != null && r.truck.root != null)
                {
                    if (r.truck.driven) return 0f;
                    if (r.leaving && SwingArmyTrucks.Driving(r.truck)) return 0f;
                }
                far = Mathf.Min(far, Flat(me - r.cage.transform.position));
            }
            return far;
        }

        /// <summary>
        /// Runs after Update, so the cages follow where the trucks ended up this frame.
        /// </summary>
        void LateUpdate()
        {
            LateRest();
            if (!_placed || _phase == Phase.None) return;
            float dt = Time.deltaTime;
            foreach (var r in _rigs)
            {
                if (r == null || r.cage == null || r.truck == null || r.truck.root == null) continue;
                // r.soft remembers the last driven state, so the collider search runs only when
                // that state changes.
                if (r.soft != r.truck.driven)
                {
                    r.soft = r.truck.driven;
                    // The cage's colliders are off while its truck is being driven.
                    foreach (var c in r.cage.GetComponentsInChildren<Collider>())
                        c.enabled = !r.soft;
                }
                // On the Shark Man's side, a truck that is wrecked, loose or uninitialized and not
                // being driven is marked cut once; its cage is no longer towed.
                if (!Hero && !r.cut && !r.truck.driven && (r.truck.wrecked || r.truck.loose || !r.truck.initialized))
                {
                    r.cut = true;
                    Note("a truck stopped: its cage stands where it was");
                }
                if (r.cut) continue;
                // The tow point is 3.55 m behind the truck root. The cage is towed while the truck
                // is leaving or driven, or when its flat gap to that point is off 3.75 m by over
                // 0.35: a gap of 4.2 tows, 3.9 does not.
                Vector3 want3 = r.truck.root.TransformPoint(0f, 0f, -3.5523667f);
                Vector3 wantOff = want3 - r.cage.transform.position;
                wantOff.y = 0f;
                const float Below = 3.75f;
                if (r.leaving || r.truck.driven || Mathf.Abs(wantOff.magnitude - Below) > 0.35f)
                    r.cage.Tow(want3, dt);
            }
            StepDoors(dt);
        }

        // ---- loading ----

        void StepLoading()
        {
            // Skips rigs already loaded, with no cat or cage, with a downed cat, or with an opened
            // cage.
            for (int i = 0; i < _rigs.Length; i++)
            {
                var r = _rigs[i];
                if (r.loaded || r.cat == null || r.cat.Down || r.cage == null || r.cage.Opened) continue;
                if (!r.walking)
                {
                    float due = Hero ? LoadAt + LoadEvery * Mathf.Max(0, i - _stage) : 1f;
                    if (_t >= due)
                    {
                        r.walking = true;
                        // The cat walks to its lane point, then the ramp foot, then the cage
                        // floor; Arrived later triggers the load.
                        r.cat.Walk(new[] { Ground(W(Lanes[i], 0f, -7.2f)), r.cage.RampFoot,
                                       r.cage.transform.TransformPoint(0f, r.cage.Floor, 0f) }, false);
                        r.cat.Growl();
                    }
                }
                else if (r.cat.Arrived)
                {
                    r.loaded = true;
                    r.walking = false;
                    r.cage.Put(r.cat, true);
                    r.cage.Loading(false);
                    Note("cage " + (i + 1) + " loaded");
                    SwingSfx.Scene("car_door_shut", r.cage.Door, 1f, 10f, 22000f);
                }
            }
        }

        // ---- the trucks ----

        void Leave(int i)
        {
            // Guarded, so repeat calls do nothing once a truck is leaving or gone.
            var r = _rigs[i];
            if (r.leaving || r.gone || r.truck == null || r.truck.root == null) return;
            r.leaving = true;
            // From where it stands, into its lane at the front of the lot, then along the way out.
            var at = r.truck.root.position;
            // The path always has at least two points, so path[Count - 2] exists; if _wayOut is
            // empty, the end is the lane point itself.
            var path = new List<Vector3> { at, Ground(W(Lanes[i] * 0.45f, 0f, 14.2f)) };
            foreach (var w in _wayOut) path.Add(Ground(w));
            r.end = path[path.Count - 1];
            var dir = r.end - path[path.Count - 2];
            SwingArmyTrucks.Drive(r.truck, path, TruckSpeed, Yaw(dir), -1, 0);
            // Sets the middle truck's back door to close as it rolls.
            if (i == LookRig) _lookDoorTo = 0f;
            Note("truck " + (i + 1) + " rolls"
                + (SwingArmyTrucks.Driving(r.truck) ? "" : ": it can't drive itself"));
        }

        // A truck is past the gate once its x in the zoo's own frame is below 44.
        bool PastGate(Rig r)
        {
            // False when the truck or its root is gone.
            return r.truck != null && r.truck.root != null
                && SwingZooLand.L(r.truck.root.position).x < 44f;
        }

        // The hero loses if a truck is destroyed; the villain loses if a truck with a closed
        // cage gets near the end of its way out.
        void StepTrucks()
        {
            // r.his is set as soon as the player drives a truck and is never cleared here.
            for (int i = 0; i < _rigs.Length; i++)
            {
                var r = _rigs[i];
                if (r.gone) continue;
                bool alive = r.truck != null && r.truck.root != null;
                if (alive && r.truck.driven) r.his = true;
                if (Hero)
                {
                    // On the Military side, any missing, wrecked or uninitialized truck fails the
                    // job, even one not yet leaving.
                    if (!alive || r.truck.wrecked || !r.truck.initialized)
                    { Fail("A TRUCK WAS DESTROYED", true); return; }
                    if (r.leaving)
                    {
                        if (PastGate(r)) { r.gone = true; Note("truck " + (i + 1) + " is out"); }
                        else
                        {
                            // A leaving truck that neither the player nor the autopilot is driving
                            // is stranded; the note fires only when it first becomes stranded.
                            bool back = !r.truck.driven && !SwingArmyTrucks.Driving(r.truck);
                            if (back && !r.stranded) Note("truck " + (i + 1) + " is stranded: his to drive out");
                            r.stranded = back;
                        }
                    }
                }
                else if (r.leaving && r.cage != null && !r.cage.Opened)
                {
                    // A truck the player drove, one cut loose, one kept or a wreck doesn't count.
                    if (alive && !r.his && !r.cut && !r.kept && !r.truck.wrecked)
                    {
                        // The warning fires once, under 45 m from the end of the way out; under 5
                        // m fails the job.
                        float near = Flat(r.truck.root.position - r.end);
                        if (!r.warned && near < 45f)
                        {
                            r.warned = true;
                            Note("warned: truck " + (i + 1) + " has " + near.ToString("0") + " m left");
                        }
                        if (near < 5f) { Fail("A TRUCK GOT AWAY WITH A CAT", true); return; }
                    }
                }
            }
        }

        /// <summary>
        /// Also true when there are no rigs.
        /// </summary>
        bool AllLoaded { get { foreach (var r in _rigs) if (!r.loaded) return false; return true; } }

        // ---- the villain's ----

        void StepWaves(float dt)
        {
            // While a party is due, only the arrival wait grows; the wave timer holds.
            if (_partyDue) { _arriveWait += dt; return; }
            // After the first wave, the timer stays at zero while any crew is up, so the 4 s gap
            // counts from the last crewman down.
            if (_wave > 0 && CrewUp > 0) { _waveT = 0f; return; }
            _waveT += dt;
            if (_waveT < WaveGap) return;
            Reached(_wave);
            // With every wave sent and every cage loaded, the job goes to Look if nothing has been
            // picked and the middle rig still stands; otherwise the trucks roll out.
            if (_wave >= WaveSize.Length)
            {
                if (!AllLoaded) return;
                if (_picked == 0 && Stands(_rigs[LookRig]))
                {
                    SwingJobs.Speak("job_zoo_colonel_door", "THE COLONEL",
                        "Last thing. The middle truck's back is open. Shut it and we roll.");
                    Go(Phase.Look);
                }
                else
                {
                    SwingJobs.Speak("job_zoo_colonel_go", "THE COLONEL", "That's all three loaded. Roll out.");
                    RollOut();
                }
                return;
            }
            // A wave is due only once the cage with the same index is loaded.
            if (!_rigs[_wave].loaded) return;
            _partyDue = true;
        }

        void StepOut()
        {
            // Finished only when every rig is gone; any rig that is not leaving yet starts out
            // once _t passes its leaveAt.
            int done = 0;
            for (int i = 0; i < _rigs.Length; i++)
            {
                var r = _rigs[i];
                if (r.gone) { done++; continue; }
                if (!r.leaving && _t >= r.leaveAt) Leave(i);
            }
            if (done == _rigs.Length) EndOrChase();
        }

        void EndOrChase()
        {
            // The chase runs only if it is switched on and BeginChase succeeds; otherwise the job
            // passes.
            if (ChaseOn && BeginChase()) return;
            Pass(false);
        }

        void Alarm()
        {
            // Raised at most once while _alarm stays set, and only during a live job; every man
            // turns hot.
            if (_alarm || !Live) return;
            _alarm = true;
            _alarmT = _t;
            Note("the alarm");
            SwingSfx.Ui("crime_alert");
            StartMusic("job_zoo_hunt");
            foreach (var man in _men) man.hot = true;
            if (Hero) return;
            for (int i = 0; i < _rigs.Length; i++) _rigs[i].leaveAt = _t + FirstLeaves + LeaveEvery * ((i + 1) % 3);
            SwingJobs.Speak("job_zoo_shark_going", "THE SHARK MAN", "They know. Don't let one of those trucks out of the gate.");
        }

        /// <summary>
        /// The alarm starts after 80 s, when a standing man is within 8 m, or when any truck is
        /// wrecked, loose or being driven.
        /// </summary>
        void StepFree(Vector3 me, float dt)
        {
            // The alarm: after enough time, when a man sees you, or when a truck is wrecked,
            // loose or driven.
            if (!_alarm)
            {
                if (_t > LeavesAnyway) Alarm();
                else
                {
                    foreach (var man in _men)
                        if (Up(man) && (Feet(man) - me).magnitude <= SeenAt) { Alarm(); break; }
                }
                if (!_alarm)
                    foreach (var r in _rigs)
                        if (r.truck != null && (r.truck.wrecked || r.truck.loose || r.truck.driven)) { Alarm(); break; }
            }

            int open = 0, kept = 0;
            for (int i = 0; i < _rigs.Length; i++)
            {
                var r = _rigs[i];
                if (r.cage == null) continue;
                if (r.cage.Opened) { open++; continue; }
                // The alarm loosens what's still waiting: by then they're going anyway.
                if (_alarm && r.loaded && !r.leaving && _t >= r.leaveAt && r.truck != null && !r.truck.wrecked && !r.truck.driven) Leave(i);
                if (r.kept) { kept++; continue; }
                if (i == LookRig && _picked == 0 && Stands(r) && !_atDoor)
                {
                    if (!_lookSaid && Flat(me - TailOf(r)) < OpenReach * 8f)
                    {
                        _lookSaid = true;
                        SwingJobs.Speak("job_zoo_shark_lookfirst", "THE SHARK MAN", "The middle truck. Its back is open. Look inside before you let that one go.");
                    }
                    // A true result ends this frame's step, skipping the later rigs and the end
                    // check.
                    if (AtTheBack(r, me, "LOOK INSIDE")) return;
                }
                // At a loaded cage's door: open it.
                if (r.loaded && !_atDoor && !SwingDriver.Active)
                {
                    Vector3 to = r.cage.Door - me;
                    // The door prompt shows within 2.3 m horizontally and from 2 m below to 3.2 m
                    // above the door.
                    if (Flat(to) <= 2.3f && to.y >= -2f && to.y <= 3.2f)
                    {
                        _atDoor = true;
                        SwingHud.Prompt(SwingAsk.Interact("OPEN THE CAGE"), SwingHud.Pri.Interact);
                        if (_input != null && _input.InteractPressed)
                        {
                            _input.ConsumeInteract();
                            r.cage.Open(false);
                        }
                    }
                }
            }
            // Ends when at least one cage is open and all the rest are kept: with three rigs, 2
            // open plus 1 kept ends the job, while 0 open plus 3 kept does not.
            if (open > 0 && open + kept == _rigs.Length) EndOrChase();
        }

        /// <summary>
        /// Called from each cage's opened callback with its rig index.
        /// </summary>
        void CageOpened(int i, bool shot)
        {
            var r = _rigs[i];
            if (r == null || !Live) return;
            if (shot && r.cat != null)
            {
                r.cat.shootable = false;
                _spared = r.cat;
                _sparedFrame = Time.frameCount;
            }
            r.outAt = _t;

            if (r.cat != null && !r.cat.Down)
                SwingLooseAnimals.Loose(r.cat.transform, SwingLooseAnimals.Of(r.cat.kind), MiddleOf(r.cat));

            r.kept = false;
            Note("cage " + (i + 1) + " open" + (r.loaded ? "" : " before it was loaded")
                + (shot ? ", shot" : "") + (r.let ? ", his answer" : ""));

            // On the Shark Man's side, the first opening of each cage advances the stage once.
            if (!Hero && !_freed[i])
            {
                _freed[i] = true;
                Reached(_stage + 1);
            }

            if (Hero)
            {
                r.away = true;
                // On the Military side a cage opened by his own answer (r.let) sends the cat off
                // toward the flee path without failing; any other opening releases it and fails.
                if (r.let)
                {
                    if (r.loaded) r.cage.Release(Away(Ground(W(2.75f, 0f, -2.6f)), Ground(W(2.75f, 0f, HalfX))), true);
                    if (r.cat != null) r.cat.Roar();
                    SwingSfx.Ui("gate");
                    return;
                }
                // Anyone else opened this cage: the job is lost.
                if (r.loaded) r.cage.Release(new[] { Ground(W(0f, 0f, -4f)), Ground(W(0f, 0f, 22f)),
                                                     Ground(_wayOut[_wayOut.Count / 2]) }, true);
                if (r.cat != null) r.cat.Roar();
                Fail("A CAGE WAS OPENED", true);
                return;
            }

            Alarm();
            SwingSfx.Ui("gate");
            // An unloaded cage is only marked loaded, with no release, since its cat never went
            // in.
            if (!r.loaded) { r.loaded = true; r.walking = false; }
            else r.cage.Release(new Vector3[0], true);
            if (r.cat != null) r.cat.Roar();
        }

        // The given points, then the flee path.
        Vector3[] Away(params Vector3[] first)
        {
            // The first points are used as given; only the flee points are snapped to the ground
            // here.
            var p = new List<Vector3>(first.Length + _flee.Count);
            p.AddRange(first);
            foreach (var w in _flee) p.Add(Ground(w));
            return p.ToArray();
        }
    }
}
