/*
 * Runs "THE SNIPER" job as one persistent MonoBehaviour that creates itself after scene load and
 * registers with SwingJobs. Each frame Update looks for the player motor, refreshes readiness once
 * a second, builds the set while it is unplaced, and then drives a phase machine: Begin either
 * plays an opening film and hands off to Meet or Guards through FilmEnd, or resumes from a
 * checkpoint through a title card and Restage. Checkpoints are stage numbers 0, 1 and 2 (guards,
 * target, chase), recorded by Mark. Mark hands SwingJobs a callback that rebuilds that stage.
 * While the job is off, PrepareCast builds the target actor ahead of time for the side in play,
 * and Cast reuses it. The fields _phase, _cp, _side0 and the _spare* group carry this state
 * between the steps.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobSniper : MonoBehaviour
    {
        /// <summary>
        /// Divisor that converts the central park bounds into the world units LeftUpThere compares
        /// against.
        /// </summary>
        private const float U = 6.76f;

        private const float CarBy = 110f;

        private const float SightFar = 15f;

        private const float SightHalf = 55f;

        private const float SawFor = 1.1f;

        private const float BodyFor = 2.2f;

        private const float StandsFor = 8f;

        private const float LooksFor = 2.5f;

        private const float StaysFor = 35f;

        private const float SpottedAt = 30f;

        private const float LeftAt = 420f;

        private const float WarnAt = 300f;

        private const float LostAt = 420f;

        private const float LostFor = 15f;

        private const float CardFor = 4.5f;

        private const float LeftFor = 10f;

        private const float NearlyOut = 320f;

        private const float WayR = 1.6f;

        /// <summary>
        /// Checkpoint stage numbers as StepName, SpotOf, Cast and Restage read them: 0 guards, 1
        /// target, anything else the chase.
        /// </summary>
        private const int StageGuards = 0;

        private const int StageTarget = 1;

        private const int StageChase = 2;

        private const int EndHero = 1;

        private const int EndVillain = 2;

        /// <summary>
        /// Single live instance; OwnsY reads it, Boot checks it and Awake sets it.
        /// </summary>
        private static SwingJobSniper _it;

        /// <summary>
        /// Job record registered in Start; Update does nothing until it exists.
        /// </summary>
        private SwingJobs.Job _job;

        private SwingPlayerMotor _motor;

        private SwingInput _input;

        private SwingGunner _gun;

        /// <summary>
        /// Set true only during a frame in which StepWays offers a way up or down. Update clears it
        /// at the start of each frame.
        /// </summary>
        private bool _atY;

        private bool _carSaid;

        /// <summary>
        /// Current checkpoint stage. It is reset to 0 by Begin when the side changes, by LetGo when
        /// covered, and whenever the home screen is active.
        /// </summary>
        private int _cp;

        /// <summary>
        /// Side that _cp was earned on, so a checkpoint never carries across to the other side.
        /// </summary>
        private SwingSides.Side _cpFor;

        /// <summary>
        /// Unscaled time before which PrepareCast does nothing; each pass pushes it 0.3 s ahead.
        /// </summary>
        private float _spareAt;

        /// <summary>
        /// Side the prebuilt cast was prepared for. DropSpares sets it to None so that the next
        /// PrepareCast pass starts over.
        /// </summary>
        private SwingSides.Side _spareFor;

        /// <summary>
        /// Target actor built in advance while the job is off. Cast takes it over and clears this
        /// field.
        /// </summary>
        private SwingActor _spareTarget;

        /// <summary>
        /// Unscaled time of the next search for the player motor, spaced 2 s apart while none is
        /// found.
        /// </summary>
        private float _findAt;

        /// <summary>
        /// Unscaled time of the next once-a-second refresh in Update.
        /// </summary>
        private float _allowAt;

        private bool _todo;

        /// <summary>
        /// Job state machine. Off, Passed and Failed count as not live; Film and Resume are live
        /// but not in play.
        /// </summary>
        private SwingJobSniper.Phase _phase;

        /// <summary>
        /// Side the job was accepted on; Hero and every side-specific choice read this, not the
        /// current side.
        /// </summary>
        private SwingSides.Side _side0;

        /// <summary>
        /// Set when the chase stage is restaged. While set, the leash distance is passed as zero
        /// and the way up from the street is not offered.
        /// </summary>
        private bool _alarm;

        private bool _targetAboard;

        private string _failed;

        /// <summary>
        /// Seconds of active play. Only the in-play branch of Update advances it, so it stops while
        /// dead, retrying, paused or in a film.
        /// </summary>
        private float _t;

        /// <summary>
        /// Seconds in the current phase, zeroed by Go and Restage.
        /// </summary>
        private float _phaseT;

        private float _lostT;

        /// <summary>
        /// Unscaled time of the end card. LetGo backdates it by CardFor seconds.
        /// </summary>
        private float _cardAt;

        private float _closed;

        private Vector3 _lostMe;

        private Vector3 _aimEye;

        private Vector3 _aimDir;

        private int _downs;

        /// <summary>
        /// Gun ShotCount captured when play starts or restarts, so that shots fired earlier are not
        /// counted.
        /// </summary>
        private int _shotsSeen;

        private SwingActor _target;

        private SwingCutscene _film;

        private SwingCastDresser.Look _dressTarget;

        private const float ChasePace = 4f;

        private const float TravelJump = 60f;

        private const float ArriveSpeed = 14f;

        private const float FleeSpeed = 19.5f;

        private const float WearToStop = 0.028f;

        private const float Corner = 8f;

        private SwingTraffic.Car _car;

        private AudioSource _engine;

        private float _s;

        private float _speed;

        private float _side;

        private float _sideGoal;

        private float _wear0;

        private float _lookT;

        private float _honkT;

        private float _carYaw;

        private Vector3 _carLast;

        private SwingTraffic.Car _ride;

        private float _wallX;

        private bool _hops;

        private bool _scraped;

        private bool _seated;

        private const float GuardsRange = 80f;

        private const float BeatPace = 1.15f;

        private const float WatchOut = 8f;

        private bool _handsOn;

        private bool _guardsOver;

        private bool _guardsAhead;

        private SwingSides.Side _guardsAheadFor;

        private SwingJobEyes _eyes;

        private const float FamilyGoesAt = 13f;

        private const float CompanyGoesAt = 28f;

        private const float FoundAt = 46f;

        private const float MeetFor = 62f;

        private const float Sink = 0.35f;

        private const float SeatTop = 0.49f;

        private const float SeatedHead = 1.22f;

        private const float StandingHead = 1.6f;

        private const float RunPace = 3.4f;

        private const int MeetLookCount = 8;

        private const float LaneClear = 1.5f;

        private const float SeesBodyFrom = 22f;

        private const float QuickFrom = 2.5f;

        private const float QuickBy = 6f;

        private const float QuickSees = 12f;

        private SwingJobSniper.Diner _hisSeat;

        private SwingJobSniper.Diner _company;

        private Transform _meetRoot;

        private float _meetT;

        private float _seenAt;

        private float _spotAt;

        private bool _meetStaged;

        private bool _familyIn;

        private bool _companyGone;

        private bool _lookedRound;

        private bool _heSees;

        private const float LookTurn = 1.2f;

        private float _planFamLane;

        private float _planCoLane;

        private bool _planClear;

        private int _planSees;

        private Material _whisky;

        private Material _redWine;

        private Material _whiteWine;

        private Material _water;

        private Material _glassStem;

        private Material _bottleGreen;

        private const string WhoHero = "He's here. Grey suit. He's sat down to dinner.";

        private const string WhoVillain = "He is here. In uniform, sat down to dinner.";

        private const string DrinkHero = "Whisky. He takes it neat.";

        private const string DrinkVillain = "He drinks whisky. Always whisky.";

        private const string WithHero = "He's meeting a woman, and there's a family by his table. Your call, son.";

        private const string WithVillain = "He is meeting a man in a grey suit. There is a family beside him. Choose your moment.";

        private const float SlabTop = 0.11f;

        private const float EaveY = 3.3f;

        private const float EaveZ = 8.8f;

        private const float NestInset = 4.4f;

        private const float LipStand = 1f;

        private const float EyeUp = 1.65f;

        private const int GuardCount = 5;

        private const float ChairOut = 0.72f;

        private const float StepsOut = 3.6f;

        private const float DoorOut = 1.9f;

        private const float StopFar = 30f;

        private Transform _set;

        private Vector3 _nest;

        private Vector3 _facing;

        private Vector3 _foot;

        private Vector3 _stop;

        private Vector3 _stopWay;

        private Vector3 _stand;

        private Vector3 _door;

        private Vector3 _front;

        private Vector3 _o;

        private Vector3 _n;

        private Vector3 _r;

        private bool _placed;

        private int _builtFor;

        private int _loopAt;

        private Vector2 _lawn;

        private float _placeRetry;

        private float _lawnY;

        private int _nestI;

        private int _tryI;

        private bool _looking;

        private Bounds _park;

        private const int TriesAFrame = 90;

        private const int MostNests = 24;

        private const double LookBudget = 0.002;

        private Material _cloth;

        private Material _clothTrim;

        private const float RoofTop = 3.82f;

        private const float PostApart = 4f;

        private const float EdgesApart = 8f;

        private const float DriveClear = 3.5f;

        /// <summary>
        /// True only while the live instance has the player standing at the nest or the foot, where
        /// interact is taken over.
        /// </summary>
        public static bool OwnsY => _it != null && _it._atY;

        /// <summary>
        /// False in Off, Passed and Failed; every other phase, Film and Resume included, counts as
        /// live.
        /// </summary>
        private bool Live
        {
            get
            {
                if (_phase != Phase.Off && _phase != Phase.Passed)
                {
                    return _phase != Phase.Failed;
                }

                return false;
            }
        }

        /// <summary>
        /// Narrower than Live: it excludes Film, Resume and any SwingJobs retry, so game rules only
        /// run while the player is actually playing the stage.
        /// </summary>
        private bool InPlay
        {
            get
            {
                if (Live && _phase != Phase.Film && _phase != Phase.Resume)
                {
                    return !SwingJobs.Retrying;
                }

                return false;
            }
        }

        /// <summary>
        /// The Military side plays the hero version; every other side plays the villain version.
        /// </summary>
        private bool Hero => _side0 == SwingSides.Side.Military;

        private string TargetWord
        {
            get
            {
                if (!Hero)
                {
                    return "GENERAL";
                }

                return "LIEUTENANT";
            }
        }

        /// <summary>
        /// Horizontal distance, ignoring height: (3, 10, 4) gives 5.
        /// </summary>
        private static float Flat(Vector3 d)
        {
            return new Vector2(d.x, d.z).magnitude;
        }

        /// <summary>
        /// Compass heading in degrees with +z as 0 and +x as 90, using 57.29578 degrees per radian.
        /// </summary>
        private static float Yaw(Vector3 d)
        {
            return Mathf.Atan2(d.x, d.z) * 57.29578f;
        }

        /// <summary>
        /// Clears the static at subsystem registration so that a play session started without a
        /// domain reload does not see the last session's instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            _it = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (!(_it != null))
            {
                GameObject go = new GameObject("~SwingJobSniper");
                Object.DontDestroyOnLoad(go);
                _it = go.AddComponent<SwingJobSniper>();
            }
        }

        private void Awake()
        {
            _it = this;
            useGUILayout = false;
        }

        /// <summary>
        /// Registers the job with callbacks: begin starts it, running reports Live, and abort goes
        /// to LetGo. It also adds the seats component, whose tick is SeatsTick.
        /// </summary>
        private void Start()
        {
            _job = new SwingJobs.Job
            {
                key = "swing.job.sniper",
                name = "THE SNIPER",
                begin = Begin,
                running = () => Live,
                abort = LetGo
            };
            SwingJobs.Register(_job);
            gameObject.AddComponent<SwingJobSniperSeats>().tick = SeatsTick;
        }

        private void OnDisable()
        {
            CrownsBack();
            StopMusic();
        }

        /// <summary>
        /// Starts from the default skin and sets outfit and colours, then zeroes headgear, facial
        /// hair and medals and clears parts, so no default extras carry over.
        /// </summary>
        private static SwingCharacterSkinData Dressed(int outfit, string skin, string colour)
        {
            SwingCharacterSkinData look = SwingCharacterSkin.Default();
            look.outfitPreset = outfit;
            look.skinColor = skin;
            look.clothingColor = colour;
            look.headgear = 0;
            look.facialHair = 0;
            look.medals = 0;
            look.parts.Clear();
            return look;
        }

        /// <summary>
        /// The Shark side gets outfit 1 with headgear 12 and medals. Any other side, None included,
        /// gets outfit 28.
        /// </summary>
        private static SwingCharacterSkinData TargetLook(SwingSides.Side side)
        {
            if (side != SwingSides.Side.Shark)
            {
                return Dressed(28, "#8A5A3C", "#76808A");
            }

            SwingCharacterSkinData result = Dressed(1, "#E0B898", "#4C5A3B");
            result.headgear = 12;
            result.medals = 1;
            return result;
        }

        private static SwingArmyBodies.Look GuardLook(SwingSides.Side side)
        {
            if (side != SwingSides.Side.Shark)
            {
                return SwingArmyBodies.Look.Crew;
            }

            return SwingArmyBodies.Look.Soldier;
        }

        /// <summary>
        /// Requests the target look and each meet look from the dresser. Meet slots beyond the
        /// number of looks are set to null, so no slot keeps an old request.
        /// </summary>
        private void WantCast(SwingSides.Side side)
        {
            _dressTarget = _dress.Want(TargetLook(side));
            SwingCharacterSkinData[] looks = MeetLooks(side);
            for (int i = 0;
                 i < _dressMeet.Length;
                 i++)
            {
                _dressMeet[i] = (i < looks.Length ? _dress.Want(looks[i]) : null);
            }
        }

        /// <summary>
        /// Does nothing when the dresser holds no looks; otherwise it drops every request and the
        /// references to them.
        /// </summary>
        private void DressAway()
        {
            if (_dress.Count != 0)
            {
                _dress.Clear();
                _dressTarget = null;
                for (int i = 0;
                     i < _dressMeet.Length;
                     i++)
                {
                    _dressMeet[i] = null;
                }
            }
        }

        private static bool IsDressed(SwingCastDresser.Look l)
        {
            if (l != null)
            {
                return l.Ready;
            }

            return false;
        }

        /// <summary>
        /// The actor starts hidden and ghosted under this object; Cast shows and places it once the
        /// job starts.
        /// </summary>
        private SwingActor MakeTarget(SwingCharacterSkinData look)
        {
            SwingActor actor = _dress.Make(look, "The sniper's target", _stand, 0f);
            actor.transform.SetParent(base.transform, true);
            actor.Show(false);
            actor.ghost = true;
            return actor;
        }

        /// <summary>
        /// Runs at most every 0.3 s and does one piece of work per pass. A change of side drops the
        /// old spares, warms the new skins and requests them. A missing or gone request is
        /// re-requested. Otherwise the guard preparation runs, and either the spare target is built
        /// once its look is dressed or a diner is prepared. For example, the first pass after a
        /// switch only warms and requests; a pass at least 0.3 s later can build the target.
        /// </summary>
        private void PrepareCast()
        {
            if (!(Time.unscaledTime < _spareAt))
            {
                _spareAt = Time.unscaledTime + 0.3f;
                SwingSides.Side sideNow = SwingJobs.SideNow;
                if (sideNow != _spareFor)
                {
                    DropSpares();
                    _spareFor = sideNow;
                    SwingCharacterSkin.Warm(TargetLook(sideNow));
                    SwingCharacterSkinData[] looks = MeetLooks(sideNow);
                    foreach (SwingCharacterSkinData look in looks)
                    {
                        SwingCharacterSkin.Warm(look);
                    }

                    WantCast(sideNow);
                }
                else if (_dressTarget == null || _dressTarget.Gone)
                {
                    WantCast(sideNow);
                }
                else
                {
                    GuardsAhead(sideNow);
                    if (_spareTarget == null && IsDressed(_dressTarget))
                    {
                        _spareTarget = MakeTarget(TargetLook(sideNow));
                    }
                    else
                    {
                        PrepareDiner(sideNow);
                    }
                }
            }
        }

        /// <summary>
        /// Destroys the spare target, drops spare diners and looks, and resets _spareFor so that
        /// PrepareCast treats the side as new.
        /// </summary>
        private void DropSpares()
        {
            if (_spareTarget != null)
            {
                Object.Destroy(_spareTarget.gameObject);
            }

            _spareTarget = null;
            DropSpareDiners();
            DressAway();
            _spareFor = SwingSides.Side.None;
        }

        /// <summary>
        /// Spares built for a side other than _side0 are dropped first so that the wrong look is
        /// never reused.
        /// </summary>
        private void Cast(int stage)
        {
            if (_spareFor != _side0)
            {
                DropSpares();
            }

            // Only a fresh start, stage 0, adds guards: five of them, on posts 0 to 4, each with a
            // 1.5 s wait.
            if (stage == 0)
            {
                for (int i = 0;
                     i < 5;
                     i++)
                {
                    _guards.Add(new SwingJobSniper.Guard
                    {
                        post = i,
                        atEnd = false,
                        waitT = 1.5f
                    });
                }
            }

            // Reuses the prebuilt actor when there is one; otherwise builds one now for the
            // accepted side.
            _target = ((_spareTarget != null) ? _spareTarget : MakeTarget(TargetLook(_side0)));
            _spareTarget = null;
            _target.Place(_stand, Yaw(_front - _stand));
            Ready(_target);
            // This must follow Ready, which sets keepHeight true; the target alone ends with it
            // off.
            _target.keepHeight = false;
            _target.onDown = delegate
            {
                TargetDown();
            };
            _target.Show(false);
            _target.ghost = true;
            // Marks the target as present for this run.
            _targetAboard = true;
        }

        /// <summary>
        /// Shared setup for job actors: reparented here, held at height, slowest step pace 0.6,
        /// upright posture where a rig exists, and an empty notHisRound handler before handing the
        /// actor to SwingJobs.Ordered.
        /// </summary>
        private void Ready(SwingActor a)
        {
            a.transform.SetParent(base.transform, true);
            a.keepHeight = true;
            a.slowestSteps = 0.6f;
            if (a.Rig != null)
            {
                a.Rig.postureLift = SwingSideJobs.Upright;
            }

            a.notHisRound = delegate
            {
            };
            SwingJobs.Ordered(a);
        }

        /// <summary>
        /// Called by SwingJobs when the job is accepted. It throws unless the set is placed and the
        /// motor is known, so the job cannot start into an empty scene.
        /// </summary>
        private void Begin(SwingSides.Side side)
        {
            if (!_placed || _motor == null)
            {
                throw new System.InvalidOperationException("the sniper has no place yet");
            }

            if (_cpFor != side)
            {
                _cp = 0;
            }

            _cpFor = side;
            _side0 = side;
            _t = 0f;
            Log($"accepted, the {(Hero ? "lieutenant" : "general")}, from step {_cp}");
            // Resume path: phase Resume, with Restage on the title card's callback. Update also
            // restages once the card is down. Whichever runs first switches the phase to Guards,
            // so the other finds it no longer Resume and does not restage twice.
            if (_cp > 0)
            {
                int from = _cp;
                _phase = Phase.Resume;
                Mark(from);
                SwingTitleCard.Cut(null, "THE SNIPER", "AGAIN FROM  ·  " + StepName(from), delegate
                {
                    if (_phase == Phase.Resume)
                    {
                        Restage(from);
                    }
                }, 0.9f);
            }
            else
            {
                // Fresh path: clear everything, dress and show the set for this side, cast stage
                // 0, place his car, seat the meet and post the guards, then play the opening film.
                StrikeAll();
                DressSet(side);
                _set.gameObject.SetActive(true);
                Cast(0);
                PutHisRide();
                bool meet = SitAndPost();
                _phase = Phase.Film;
                Mark(0);
                PlayFilm(meet);
            }
        }

        /// <summary>
        /// SyncTransforms first, so physics queries in the meet planning see objects that were
        /// moved this frame. Returns true when a meet table was found and staged; the guards are
        /// posted either way.
        /// </summary>
        private bool SitAndPost()
        {
            Physics.SyncTransforms();
            bool meet = PlanMeet();
            if (meet)
            {
                StageMeet();
            }
            else
            {
                Log("no table for the meet in this city: the guards first, and his car comes in as it did");
            }

            PostGuards();
            return meet;
        }

        private string StepName(int stage)
        {
            switch (stage)
            {
                case 1:
                    return "THE " + TargetWord;
                case 0:
                    return "THE GUARDS";
                default:
                    return "THE CHASE";
            }
        }

        /// <summary>
        /// Stage 2 puts the player at the street foot; stages 0 and 1 put the player at the nest
        /// lip.
        /// </summary>
        private Vector3 SpotOf(int stage)
        {
            if (stage != 2)
            {
                return Lip;
            }

            return _foot;
        }

        /// <summary>
        /// Direction the player faces on restage: toward the stop for the chase, otherwise into the
        /// set.
        /// </summary>
        private Vector3 LookOf(int stage)
        {
            if (stage != 2)
            {
                return W(0f, 1.2f, 6f);
            }

            return _stop + Vector3.up;
        }

        /// <summary>
        /// Records the checkpoint and registers its name and spot with SwingJobs, with a callback
        /// that restages this exact stage.
        /// </summary>
        private void Mark(int stage)
        {
            _cp = stage;
            SwingJobs.Stage(StepName(stage), SpotOf(stage), null, () => Restage(stage));
        }

        /// <summary>
        /// Rebuilds a checkpoint from scratch: it moves the player, clears and recasts, re-places
        /// the car and resets the shot baseline. The alarm is only raised for stage 2.
        /// </summary>
        private void Restage(int stage)
        {
            _film = null;
            _phase = Phase.Guards;
            _phaseT = 0f;
            SwingJobCut.Put(_motor, SpotOf(stage), LookOf(stage));
            ClearCast();
            DressSet(_side0);
            _set.gameObject.SetActive(true);
            Cast(stage);
            PutHisRide();
            _alarm = stage == 2;
            _shotsSeen = ((_gun != null) ? _gun.ShotCount : 0);
            StartMusic((stage == 2) ? "job_sniper_chase" : "job_sniper_wait");
            Mark(stage);
            // Chase restage with the car already at its stop seats him and starts the flight at
            // once. With no car there the phase stays Guards, with the alarm raised.
            if (stage == 2 && CarAtStop())
            {
                SeatHim();
                Flee();
            }
            else if (stage != 2 && SitAndPost())
            {
                Go(Phase.Meet);
                SayMeet("who", "He's here. Grey suit. He's sat down to dinner.", "He is here. In uniform, sat down to dinner.");
            }

            Log($"step {stage} again");
        }

        /// <summary>
        /// Ignored unless in play. When SwingJobs declines a retry the job fails outright;
        /// otherwise music, engine and scope are shut down while the retry runs.
        /// </summary>
        private void Stumble(string why)
        {
            if (InPlay)
            {
                Log("failed at step " + _cp + ": " + why);
                if (!SwingJobs.Retry(why, true))
                {
                    Fail(why);
                    return;
                }

                StopMusic();
                if (_engine != null)
                {
                    _engine.Stop();
                }

                if (_gun != null)
                {
                    _gun.LeaveScope();
                }
            }
        }

        /// <summary>
        /// Abort handler. Covered means out of the target's sight: the checkpoint is wiped and
        /// everything is struck. In sight, the job fails, with the card time backdated by CardFor
        /// seconds and sound stopped.
        /// </summary>
        private void LetGo()
        {
            if (_phase != Phase.Off)
            {
                Log("let go" + (SwingJobs.Covered ? ", covered" : ", in his sight"));
                if (SwingJobs.Covered)
                {
                    _cp = 0;
                    StrikeAll();
                }
                else
                {
                    _phase = Phase.Failed;
                    GuardsOver();
                    _cardAt = Time.unscaledTime - 4.5f;
                    StopMusic();
                    if (_engine != null)
                    {
                        _engine.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Offers a way between the nest and the street foot. It does nothing during title cards,
        /// bullet cam, driving or seated, or while the HUD is not in play.
        /// </summary>
        private void StepWays(Vector3 me)
        {
            if (!SwingHud.Play || SwingTitleCard.Up || SwingBulletCam.Active || SwingDriver.Active || SwingDriver.Transitioning || _motor.Seated)
            {
                return;
            }

            // Outside play, a marker shows the nest when the player is within 3 m of its height
            // and 25 m across.
            if (!InPlay && Mathf.Abs(me.y - _nest.y) < 3f && Flat(me - _nest) < 25f)
            {
                SwingMarker.Post(_nest + Vector3.up * 0.9f, "THE WAY DOWN", SwingMarker.Kind.Place);
            }

            // Within 1.6 m across and 3 m in height of the spot.
            bool Near(Vector3 s)
            {
                if (Flat(me - s) < 1.6f)
                {
                    return Mathf.Abs(me.y - s.y) < 3f;
                }

                return false;
            }

            bool atNest = Near(_nest);
            // The nest takes priority. The way up from the foot is only offered in play and before
            // any alarm.
            bool atFoot = !atNest && InPlay && !_alarm && Near(_foot);
            if (atNest || atFoot)
            {
                _atY = true;
                SwingHud.Prompt(SwingAsk.Interact(atNest ? "DOWN TO THE STREET" : "UP TO THE NEST"), SwingHud.Pri.Interact);
                // Interact is consumed before the cut so it does not trigger anything else that
                // frame; the move itself runs in the title card's callback.
                if (!(_input == null) && _input.InteractPressed)
                {
                    _input.ConsumeInteract();
                    Vector3 to = atNest ? _foot : Lip;
                    Vector3 look = (atNest ? (_stop + Vector3.up) : W(0f, 1.2f, 6f));
                    if (atNest && _gun != null)
                    {
                        _gun.LeaveScope();
                    }

                    Log(atNest ? "he took the way down" : "he took the way up");
                    SwingTitleCard.Cut(null, atNest ? "DOWN TO THE STREET" : "UP TO THE NEST", null, delegate
                    {
                        SwingJobCut.Put(_motor, to, look);
                    }, 0.9f);
                }
            }
        }

        /// <summary>
        /// Builds the diagnostic tail for Log: player position, distance to the meet, nest or
        /// driving, car distance, guards up and the active ability.
        /// </summary>
        private string Where()
        {
            if (_motor == null)
            {
                return "him unknown";
            }

            Vector3 position = _motor.transform.position;
            string place = ((_placed && Flat(position - _nest) < 14f && Mathf.Abs(position.y - _nest.y) < 3f) ? ", in the nest" : ((!SwingDriver.Active) ? "" : ", driving"));
            string carOff = ((_car != null && _car.root != null) ? $", his car {Flat(_car.root.position - position):0} m off" : "");
            float meet = _placed ? Flat(position - _o) : 0f;
            return $"him at {position:F1}, {meet:0} m from the meet{place}{carOff}, {GuardsUp} guards up, with " +
                ((SwingAbilityWheel.GunnerEnabled) ? ((_gun != null && _gun.IsSniper) ? "GUNNER and the sniper" : "GUNNER") : (SwingAbilityWheel.NoAbility ? "NONE" : "a power"));
        }

        private void Log(string what)
        {
            Debug.Log("[SWING] job · the sniper: " + what + " · " + Where());
        }

        /// <summary>
        /// Lays out the opening film on one timeline t. The "who" line starts at 0.5 and t becomes
        /// 1 + its length. In the hero version a second line starts 0.2 s before that and adds its
        /// length plus 0.3 s. For example, a 4 s first line and a 6 s second line give t = 5, then
        /// 11.3. The glasshouse shot covers 0 to t; the meet shots, when staged, push t on; then
        /// come the guards shot and either a terrace shot or the nest shot.
        /// </summary>
        private void PlayFilm(bool meet)
        {
            if (_gun != null)
            {
                _gun.LeaveScope();
            }

            List<SwingCutscene.Shot> shots = new List<SwingCutscene.Shot>();
            List<SwingCutscene.Cue> cues = new List<SwingCutscene.Cue>();
            List<SwingCutscene.Line> lines = new List<SwingCutscene.Line>();
            string who = (Hero ? "THE COLONEL" : "THE SHARK MAN");
            string clip = (Hero ? "job_sniper_colonel_" : "job_sniper_shark_");
            Color ink = (Hero ? new Color(0.8f, 0.86f, 0.66f) : new Color(0.62f, 0.78f, 1f));
            SwingJobs.FilmSay(cues, lines, 0.5f, clip + "who", who, Hero ? "One of the Shark Man's lieutenants is meeting here. He runs every gun on that waterfront." : "A general is coming here. He signs the orders for everything they do in my water.", ink, out var whoLen);
            float t = 0.5f + whoLen + 0.5f;
            if (Hero)
            {
                SwingJobs.FilmSay(cues, lines, t - 0.2f, clip + "why", who, "Tonight he sells the Shark Man missiles. For a submarine. He's been in court twice. Both times the witness changed his story.", ink, out var dur);
                t += -0.2f + dur + 0.5f;
            }

            Vector3 lookA = W(0f, 1.5f, 8f);
            SwingCutscene.Shot glassShot = SwingJobs.FilmShot(0f, t, Eye(W(-1.6f, 1.6f, -11f), lookA, W(1.6f, DoorOut, -2f)), lookA, 38f, "THE GLASSHOUSE", () => lookA);
            // The eye eases 12% of the way toward the look point during the shot.
            glassShot.eyeTo = Vector3.Lerp(glassShot.eye, lookA, 0.12f);
            shots.Add(glassShot);
            if (meet)
            {
                t = MeetShots(shots, cues, lines, t, who, ink);
            }

            SwingJobs.FilmSay(cues, lines, t + 0.3f, clip + "how", who, Hero ? "Guards first. Never take one that another can see. A miss, or a body found, and they'll know." : "His guards first. Never one that another can see. Miss, or let them find a body, and he'll run.", ink, out var dur2);
            float guardsEnd = t + 0.3f + dur2 + 0.4f;
            // The guards shot runs from t to guardsEnd, which is when the "how" line ends plus 0.4
            // s.
            GuardSingle(out var eye, out var look);
            SwingCutscene.Shot guardsShot = SwingJobs.FilmShot(t, guardsEnd - t, eye, look, 30f, "THE GUARDS", () => look);
            guardsShot.eyeTo = Vector3.Lerp(guardsShot.eye, look, 0.12f);
            shots.Add(guardsShot);
            if (meet)
            {
                TerraceShot(shots, cues, lines, guardsEnd, who, ink);
            }
            else
            {
                SwingJobs.FilmSay(cues, lines, guardsEnd + 0.3f, clip + "then", who, Hero ? "Then wait for the car. He does not leave that park." : "Then the general. He does not leave that park.", ink, out var dur3);
                float nestEnd = guardsEnd + 0.3f + dur3 + 0.7f;
                Vector3 lookC = W(0f, 1f, 6f);
                Vector3 eye2 = Lip + _facing * 3f + Vector3.up * 2.85f;
                SwingCutscene.Shot nestShot = SwingJobs.FilmShot(guardsEnd, nestEnd - guardsEnd, eye2, lookC, 20f, "THE NEST", () => lookC);
                nestShot.aperture = 11f;
                shots.Add(nestShot);
            }

            // Music is hushed under this key for the film; FilmEnd lifts it with the same key.
            SwingMusic.CueHush(on: true, "swing.job.sniper");
            _film = SwingCutscene.Play("THE SNIPER", shots, cues, lines, () => (lookA + Vector3.back), FilmEnd).Fades(0.3f, 0.3f)
                .Exposed();
        }

        /// <summary>
        /// Frames a guard for the film. It prefers a posted guard not on a roof, then any posted
        /// guard, then a fixed view into the set. The camera sits 4.6 m out along the guard's yaw
        /// plus 35 degrees, falling back to 3 m when blocked.
        /// </summary>
        private void GuardSingle(out Vector3 eye, out Vector3 look)
        {
            SwingJobSniper.Guard guard = null;
            foreach (SwingJobSniper.Guard g in _guards)
            {
                if (g.posted && !g.onRoof)
                {
                    guard = g;
                    break;
                }
            }

            if (guard == null)
            {
                foreach (SwingJobSniper.Guard g in _guards)
                {
                    if (g.posted)
                    {
                        guard = g;
                        break;
                    }
                }
            }

            if (guard == null)
            {
                look = W(0f, 1.5f, 6f);
                eye = W(-4.2f, 1.6f, 3.4f);
            }
            else
            {
                look = guard.home + Vector3.up * 1.55f;
                Vector3 dir = Quaternion.Euler(0f, guard.yaw + 35f, 0f) * Vector3.forward;
                eye = Eye(guard.home + dir * 4.6f + Vector3.up * 1.6f, look, guard.home + dir * 3f + Vector3.up * 1.6f);
            }
        }

        /// <summary>
        /// Returns the wanted eye only when no collider lies within 0.3 m of it and Clear passes
        /// between it and the look point; otherwise returns the nearer one. Mask -5 tests every
        /// layer but layer 2, Unity's Ignore Raycast.
        /// </summary>
        private static Vector3 Eye(Vector3 want, Vector3 look, Vector3 nearer)
        {
            if (!Physics.CheckSphere(want, 0.3f, -5, QueryTriggerInteraction.Ignore) && Clear(want, look))
            {
                return want;
            }

            return nearer;
        }

        /// <summary>
        /// Acts only while still in Film. Update also calls this when the cutscene is no longer
        /// playing, so a film that ends without its callback still moves on.
        /// </summary>
        private void FilmEnd()
        {
            _film = null;
            SwingMusic.CueHush(false, "swing.job.sniper");
            if (_phase == Phase.Film)
            {
                SwingJobCut.Put(_motor, Lip, W(0f, 1.2f, 6f));
                _aimDir = Vector3.zero;
                SwingToast.Say("A ROUND THAT MISSES, OR A BODY FOUND, RAISES THE ALARM", SwingToast.Rank.Info, 6f, "job.sniper");
                // Shots fired before this point are taken as seen, and pending rounds are cleared,
                // so nothing from the film counts against the player.
                _shotsSeen = ((_gun != null) ? _gun.ShotCount : 0);
                _rounds.Clear();
                StartMusic("job_sniper_wait");
                if (_meetStaged)
                {
                    _meetT = 0f;
                    Go(Phase.Meet);
                }
                else
                {
                    Go(Phase.Guards);
                }
            }
        }

        /// <summary>
        /// Entering Flee or OnFoot records the chase as checkpoint 2.
        /// </summary>
        private void Go(Phase p)
        {
            _phase = p;
            _phaseT = 0f;
            if (p == Phase.Flee || p == Phase.OnFoot)
            {
                Mark(2);
            }

            Log("step " + p);
        }

        private void Update()
        {
            // The motor is searched for every 2 s until found; the gun and input come from the
            // same object.
            if (_motor == null && Time.unscaledTime >= _findAt)
            {
                _findAt = Time.unscaledTime + 2f;
                _motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor != null)
                {
                    _gun = _motor.GetComponent<SwingGunner>();
                    _input = _motor.GetComponent<SwingInput>();
                }
            }

            if (!(_motor == null) && _job != null)
            {
                // Once-a-second housekeeping that does not need to run every frame.
                if (Time.unscaledTime >= _allowAt)
                {
                    _allowAt = Time.unscaledTime + 1f;
                    if (SwingHomeScreen.Active)
                    {
                        _cp = 0;
                    }

                    _todo = SwingJobs.Todo("swing.job.sniper");
                    if (!_todo && _phase == Phase.Off)
                    {
                        DressAway();
                    }

                    // A new SwingSignage build invalidates the placement, so the set is struck and
                    // placed again.
                    if (_placed && _builtFor != SwingSignage.Built)
                    {
                        StrikeAll();
                        ForgetPlace();
                    }

                    // While off, the set is shown only within 600 m of the meet. The switch is
                    // skipped while SetSeen reports or the player is within 18 m of a point 11 m
                    // into the set, so it never changes at those times.
                    if (_placed && _phase == Phase.Off)
                    {
                        bool nearMeet = Flat(_motor.transform.position - _o) < 600f;
                        bool seen = SetSeen() || Flat(_motor.transform.position - (W(0f, 0f, 11f))) <= 18f;
                        if (!seen)
                        {
                            if (_set.gameObject.activeSelf != nearMeet)
                            {
                                _set.gameObject.SetActive(nearMeet);
                            }

                            if (_todo && nearMeet)
                            {
                                DressSet(SwingJobs.SideNow);
                            }
                        }
                    }
                }

                // Cleared each frame; StepWays sets it again only while a way is on offer.
                _atY = false;
                Vector3 position = _motor.transform.position;
                if (!_placed)
                {
                    // Placement runs only once signage exists, and only when the job is on the
                    // list or the player is up high by the park after an ending.
                    if (SwingSignage.Built != 0 && (_todo || LeftUpThere(position)))
                    {
                        StepPlace();
                    }
                }
                else
                {
                    switch (_phase)
                    {
                        case Phase.Off:
                            // 14400 is 120 squared: the cast is prepared within 120 m of the foot.
                            if (_todo && (position - _foot).sqrMagnitude < 14400f)
                            {
                                PrepareCast();
                            }

                            if (!SwingPlayerDamage.Dead)
                            {
                                StepWays(position);
                            }
                            break;
                        default:
                            {
                                // Meet logic runs in every non-off phase before the phase checks
                                // below.
                                MeetTick();
                                if (_phase == Phase.Passed || _phase == Phase.Failed)
                                {
                                    if (!SwingPlayerDamage.Dead)
                                    {
                                        StepWays(position);
                                    }

                                    StepAfter();
                                    break;
                                }

                                if (_phase == Phase.Film)
                                {
                                    if (_film != null && SwingCutscene.Playing)
                                    {
                                        break;
                                    }

                                    FilmEnd();
                                    break;
                                }
                                if (_phase == Phase.Resume)
                                {
                                    if (!SwingTitleCard.Up)
                                    {
                                        Restage(_cp);
                                    }

                                    break;
                                }

                                // Death, a retry and a zero frame time (a paused game) all freeze
                                // the job's clocks and rules.
                                if (SwingPlayerDamage.Dead || SwingJobs.Retrying)
                                {
                                    break;
                                }

                                float deltaTime = Time.deltaTime;
                                if (deltaTime <= 0f)
                                {
                                    break;
                                }

                                // With the alarm raised the distance is passed as 0, so the leash
                                // cannot fail the chase; otherwise 420 m from the meet fails the
                                // job.
                                if (SwingJobs.Leash(_alarm ? 0f : Flat(position - _o), 420f, 10f, 120f, "GET BACK TO THE MEET"))
                                {
                                    Fail("YOU LEFT THE MEET");
                                    break;
                                }

                                _t += deltaTime;
                                _phaseT += deltaTime;
                                // All guards down on stage 0 with no alarm promotes the checkpoint
                                // to the target stage.
                                if (_cp == 0 && !_alarm && GuardsUp == 0)
                                {
                                    Mark(1);
                                }

                                WatchRounds();
                                // Rounds, guards and target can each end or retry the job, so
                                // InPlay is checked after each step.
                                if (!InPlay)
                                {
                                    break;
                                }

                                StepGuards(position, deltaTime);
                                if (!InPlay)
                                {
                                    break;
                                }

                                StepTarget(position, deltaTime);
                                if (InPlay)
                                {
                                    Post(position);
                                    StepWays(position);
                                }
                                break;
                            }
                    }
                }
            }
        }

        /// <summary>
        /// True only after the job has an ending, while the player is grounded between 14 and 135 m
        /// up and the park exists. The player must also be within 70 m either side of the park, no
        /// further than 90 m short of its near edge, and short of the park's midpoint in z. For
        /// example, minZ 0 and dMax 1352 put that midpoint at 676 * 0.5... no: (0 + 1352) * 0.5 /
        /// 6.76 = 100.
        /// </summary>
        private bool LeftUpThere(Vector3 me)
        {
            if (SwingJobs.Ending("swing.job.sniper") != 0 && me.y >= 14f && me.y <= 135f && _motor.Grounded && SwingCentralPark.Root != null)
            {
                SwingCentralPark.Bounds(out var minX, out var maxX, out var minZ, out var dMax);
                if (me.x > minX / U - 70f && me.x < maxX / U + 70f && me.z > minZ / U - 90f)
                {
                    return me.z < (minZ + dMax) * 0.5f / U;
                }
            }

            return false;
        }
    }
}
