/*
 * Runs the chapter's lifecycle and its first-person eye view. At scene load a single persistent
 * component creates itself, registers the chapter as a job and adds five map replays. Each frame
 * it finds the player motor, keeps the player held during the clamped parts, and moves a state
 * machine of parts that Go switches and Begin, Again and LetGo start, restart or end. Strike,
 * ResetWing and ReleaseWheel clear the spawned cast, the dam wing's props and the ability wheel.
 * The eye helpers turn film time into head keys, lid closure and a double image, which DrawEyes
 * paints with IMGUI.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>"THE TURN" — chapter 3 of the HARBOR DAM story (THE SHARK MAN /
    /// THE COLONEL): out over the bridge to the island, through the yellow door and
    /// down into the sea hall, where the man waits with his guards.</summary>
    public sealed partial class SwingStoryTurn : MonoBehaviour
    {
        /// <summary>
        /// Stores the one instance that the static job and map lambdas reach through _it; turning
        /// off useGUILayout skips Unity's IMGUI layout pass, so the GUI drawing here uses only
        /// plain GUI calls.
        /// </summary>
        void Awake()
        {
            _it = this;
            useGUILayout = false;
        }

        static void Log(string s) => Debug.Log("[SWING] the turn · " + s);

        /// <summary>
        /// Every part change restarts _partT at zero, and the timed branches in Update read it
        /// (White waits 0.55 s, Grant at least 1 s).
        /// </summary>
        void Go(Part p)
        {
            _part = p;
            _partT = 0f;
            Log("part: " + p + (_hero ? " (the colonel's)" : " (the shark man's)")
                + (_test ? ", a test" : ""));
        }

        // ── small helpers ────────────────────────────────────────

        static float Flat(Vector3 d) => new Vector2(d.x, d.z).magnitude;

        /// <summary>
        /// Unity yaw in degrees, with +Z at 0 and +X at 90: a direction of (1, 0, 0) gives atan2(1,
        /// 0) = 90.
        /// </summary>
        static float YawOf(Vector3 d) => Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;

        string Who => _hero ? "THE COLONEL" : "THE SHARK MAN";

        Color Ink => _hero ? SwingUI.HeroC : SwingUI.VillainC;

        string GuardWho => _hero ? "SOLDIER" : "HIS MAN";

        /// <summary>
        /// Null means the chapter may start; otherwise the returned text gives the reason. The dam
        /// check comes first, so an unbuilt dam is reported even when the motor is also missing.
        /// </summary>
        string Blocked()
        {
            if (!SwingDam.Built || !SwingDam.ApexBuilt)
                return "THE DAM ISN'T READY YET";
            if (_motor == null)
                return "NOT JUST YET";
            return null;
        }

        // ══════════════════════════════════════════════════════════
        // THE CLOCK
        // ══════════════════════════════════════════════════════════

        void Update()
        {
            // While no motor is known, the search runs at most once every 2 unscaled seconds. When
            // the motor is found, its input and rig are cached from the same object.
            if (_motor == null && Time.unscaledTime >= _findAt)
            {
                _findAt = Time.unscaledTime + 2f;
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor != null)
                {
                    _input = _motor.GetComponent<SwingInput>();
                    _rig = _motor.GetComponentInChildren<SwingProceduralRig>();
                }
            }
            // With no motor or no registered job there is nothing to drive, so any hold is
            // released.
            if (_motor == null || _job == null)
            {
                Hold(false);
                return;
            }
            // The player is held in every clamped or film part. Hold acts only on a change, so
            // calling it each frame is cheap.
            Hold(_part == Part.Contained || _part == Part.Beam || _part == Part.White || _part == Part.Card
                 || _part == Part.Grant || _part == Part.Escape);
            // The apex glass is live only while walking the hall or on the way out.
            SwingDam.ApexGlassLive = _part == Part.Walk || _part == Part.Out;
            // If the dam is taken down, the job ring is zeroed and a running chapter is torn down
            // at once rather than left pointing at missing geometry.
            if (!SwingDam.Built || !SwingDam.ApexBuilt)
            {
                _job.ringAt = Vector3.zero;
                if (_part != Part.Idle)
                {
                    Log("the dam was put away under it");
                    LetGo();
                }
                return;
            }
            _job.ringAt = SwingDam.BridgeCityEnd;
            // While idle, the ring sits at the bridge's city end and the only work is warming
            // looks ahead of time.
            if (_part == Part.Idle)
            {
                WarmAhead();
                return;
            }
            // _partT advances before the switch, so a threshold such as White's 0.55 s counts this
            // frame's time. The dart, floats, heart and seals step in every active part before the
            // part's own step.
            float dt = Time.deltaTime;
            _partT += dt;
            Vector3 me = _motor.transform.position;
            StepDart(dt);
            // A NaN _faceYaw means no facing is forced during the desk part.
            if (_part == Part.Desk && !float.IsNaN(_faceYaw))
                _motor.FaceYaw(_faceYaw);
            StepFloatThings(dt);
            StepHeart();
            SwingDam.ApexSealsStep(dt);
            switch (_part)
            {
                case Part.ToDam:
                    StepToDam(me);
                    break;
                case Part.Walk:
                    StepWalk(me);
                    break;
                case Part.Contained:
                    StepContained(dt);
                    break;
                case Part.Beam:
                    Pin();
                    // The beam is stepped by the film's own clock, and only while a film exists.
                    if (_film != null) StepBeam(_film.Now);
                    break;
                case Part.White:
                    Pin();
                    if (_partT > 0.55f)
                    {
                        ShowCard();
                        Go(Part.Card);
                    }
                    break;
                case Part.Card:
                    Pin();
                    StepCard();
                    break;
                case Part.Grant:
                    Pin();
                    // Grant stays pinned until _grantDone is set, or until both 1 s has passed and
                    // no surge is running. For example, at _partT 0.8 it waits; at 1.2 with
                    // Surging true it waits; once the surge ends, StartEscape runs.
                    if (!_grantDone && (_partT <= 1.0f || SwingPowerGrant.Surging))
                        break;
                    StartEscape();
                    break;
                case Part.Escape:
                    StepEscape(dt);
                    break;
                case Part.Out:
                    StepOut(me, dt);
                    break;
            }
        }

        /// <summary>
        /// Mirrors the state into the motor's static StoryHold and logs only when it actually
        /// changes.
        /// </summary>
        void Hold(bool on)
        {
            if (on == _held)
                return;
            _held = on;
            SwingPlayerMotor.StoryHold = on;
            Log(on ? "held still in the clamps (his feet the story's, his look his own)"
                   : "his feet his own again");
        }

        /// <summary>
        /// Releases any hold so a disabled component never leaves the player frozen. It also drops
        /// the apex glass flag and the wheel handler.
        /// </summary>
        void OnDisable()
        {
            if (_held)
            {
                _held = false;
                SwingPlayerMotor.StoryHold = false;
            }
            SwingDam.ApexGlassLive = false;
            SwingAbilityWheel.PickRefused -= OnPickRefused;
        }

        void OnEnable()
        {
            // Removing before adding keeps a single subscription however many times the component
            // is enabled.
            SwingAbilityWheel.PickRefused -= OnPickRefused;
            SwingAbilityWheel.PickRefused += OnPickRefused;
        }

        // ── NO LOADING SCREEN ────────────────────────────────────
        // The looks of both sides' men are warmed one a frame while
        // the player is near the bridge end's ring.

        void WarmAhead()
        {
            // Warms at most four looks, one every 20th frame, and only while the job is still to
            // do and the player is within 320 m flat of the ring. The current side's man and guard
            // go first, then the other side's. The post-increment of _warmed picks the step.
            if (_warmed >= 4 || Time.frameCount % 20 != 0) return;
            if (!SwingJobs.Todo(Key)
                || Flat(_motor.transform.position - _job.ringAt) > 320f)
                return;
            bool hero = SwingJobs.SideNow == SwingSides.Side.Military;
            int step = _warmed++;
            switch (step)
            {
                case 0: SwingCharacterSkin.Warm(ManLook(hero)); break;
                case 1: SwingCharacterSkin.Warm(GuardLook(hero)); break;
                case 2: SwingCharacterSkin.Warm(ManLook(!hero)); break;
                case 3: SwingCharacterSkin.Warm(GuardLook(!hero)); break;
            }
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so the statics are cleared even
        /// when the domain is not reloaded, and Boot then builds a fresh instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            _it = null;
            _job = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Creates at most one instance and keeps it across scene loads. The job's lambdas
            // check _it for null, except begin.
            if (_it != null) return;
            var go = new GameObject("~SwingStoryTurn");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingStoryTurn>();
            _job = new SwingJobs.Job
            {
                key = Key, name = Name,
                begin = side => _it.Begin(side),
                running = () => _it != null && _it._part != Part.Idle,
                abort = () => { if (_it != null) _it.LetGo(); },
                blocked = () => _it != null ? _it.Blocked() : "THE DAM ISN'T READY YET",
            };
            SwingJobs.Register(_job);
        }

        // ══════════════════════════════════════════════════════════
        // THE MAP'S REPLAYS
        // ══════════════════════════════════════════════════════════

        /// <summary>One map entry per film of THE TURN.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void RegisterMapFilms()
        {
            // These exact strings are matched by StageMapFilm to choose what to stage. "THE BEAM"
            // matches none of its tests and so takes its final branch.
            string[] names =
            {
                "THE TURN · THE CALL",
                "THE TURN · THE MAN",
                "THE TURN · HIS EYES",
                "THE TURN · THE BEAM",
                "THE TURN · THE FLOAT",
            };
            for (int i = 0; i < names.Length; i++)
            {
                // The name is copied into a variable inside the loop so that each entry's watch
                // lambda captures its own film name.
                var name = names[i];
                SwingCutscenes.Add(new SwingCutscenes.Entry
                {
                    name = name,
                    where = "HARBOR DAM · CHAPTER 3",
                    blocked = () => SwingCutscene.MapReplayBlocked(_it != null ? _it._motor : null),
                    watch = () => SwingCutscene.WatchFromMap(_it._motor,
                        () => _it.StageMapFilm(name), _it.CloseMapFilm),
                });
            }
        }

        /// <summary>The map's own stage for one THE TURN film.</summary>
        SwingCutscene StageMapFilm(string name)
        {
            // Stages a replay as a test on the player's current side. It gets a new set object and
            // clears the door flag so OpenDoor acts again. It returns whatever _film holds once
            // staging is done.
            _hero = SwingJobs.SideNow == SwingSides.Side.Military;
            _test = true;
            _set = new GameObject("THE TURN · map replay").transform;
            _doorOpened = false;
            if (name == "THE TURN · THE CALL")
            {
                // The call replay places the motor using the bridge's city and island ends, then
                // enters the Call part.
                SwingJobCut.Put(_motor, SwingDam.BridgeCityEnd,
                                SwingDam.BridgeIslandEnd);
                Go(Part.Call); PlayCall();
            }
            else
            {
                OpenDoor();
                // The apex is shown after OpenDoor, which itself hides it, so this order leaves it
                // visible.
                SwingDam.ApexShow(true);
                PlaceCast();
                if (name == "THE TURN · THE MAN")
                { Go(Part.Desk); PlayDesk(); }
                else if (name == "THE TURN · HIS EYES")
                    WakeUnder();
                else if (name == "THE TURN · THE FLOAT")
                { Go(Part.Float); PlayFloat(); }
                else
                {
                    // The beam replay puts the player at the hold facing the pod glass and cages
                    // him before the beam film.
                    SwingJobCut.Put(_motor, SwingDam.ApexHold, SwingDam.ApexPodGlass);
                    Cage();
                    Go(Part.Beam); PlayBeam();
                }
            }
            return _film;
        }

        void CloseMapFilm()
        {
            // _film is cleared before LetGo, so LetGo does not try to stop the same film again.
            _film = null;
            Hold(false);
            LetGo();
            _blastAsked = false;
        }

        // ══════════════════════════════════════════════════════════
        // BEGIN · LET GO
        // ══════════════════════════════════════════════════════════

        void Begin(SwingSides.Side side)
        {
            // Resets every per-run flag. -1 in _strainFrom marks that no strain has started.
            // Strike and ResetWing clear leftovers from any earlier run before the new set is
            // made.
            _hero = side == SwingSides.Side.Military;
            _test = SwingSaveGame.InStory && SwingJobs.TurnTest;
            _bridgeSaid = _pierSaid = _doorOpened = _picAsked = _grantDone = _panelCut = false;
            _strainFrom = -1f;
            _panelHeat = 0f;
            _island = false;
            _islandAt = 0f;
            Strike();
            ResetWing();
            SwingDam.HoldBridgeOpen(true);
            // The set is created before any guard is spawned, because Person parents actors under
            // it and Strike later removes them through it.
            _set = new GameObject("~THE TURN~nomerge").transform;
            if (FromWayOut)
            {
                BeginAtWayOut();
                return;
            }
            // The gate's local right, as a flat direction; the pier guard stands 1.6 m along it
            // and faces back toward the gate (+180°).
            Vector3 ppOut = Quaternion.Euler(0f, SwingDam.PierGateYaw, 0f) * Vector3.right;
            _pierMan = Guard("The man at the pier gate (THE TURN)",
                             SwingDam.PierGate + ppOut * 1.6f, SwingDam.PierGateYaw + 180f);
            // When the staged start at the bridge's city end finishes, the chapter moves to ToDam.
            SwingJobs.Stage("THE DAM", SwingDam.BridgeCityEnd, SwingDam.BridgeCityEndYaw, () =>
            {
                Go(Part.ToDam);
            });
            _bridgeMan = Guard("The man at the boom (THE TURN)",
                               SwingDam.BridgeGuardPost.at, SwingDam.BridgeGuardPost.yaw);
            // Turns the player toward the island end before the call film plays.
            _motor.FaceYaw(YawOf(SwingDam.BridgeIslandEnd - _motor.transform.position));
            PlayCall();
            Go(Part.Call);
        }

        /// <summary>
        /// Full teardown in every case: a playing film is stopped, and overlays, wheel, cage, set
        /// and wing are all reset. The "let go" line is logged only if a part was running, and the
        /// state returns to Idle.
        /// </summary>
        void LetGo()
        {
            if (_film != null && SwingCutscene.Playing)
                _film.Stop(false);
            _film = null;
            EndOverlays();
            HideHim(false);
            FloatAway();
            ReleaseWheel();
            Uncage();
            Strike();
            ResetWing();
            SwingDam.HoldBridgeOpen(false);
            SwingSfx.LoopAt("turn_klaxon", 0f, null, 14f, 1f, 3f);
            SwingSfx.LoopAt("space_ship_hum", 0f, null, 14f, 1f, 3f);
            SwingSfx.LoopAt("substation_hum", 0f, null, 14f, 1f, 3f);
            SwingSfx.LoopAt("underwater_loop", 0f, null, 14f, 1f, 3f);
            if (_part != Part.Idle)
                Log("let go");
            _part = Part.Idle;
            _partT = 0f;
        }

        /// <summary>
        /// Destroying the set root also removes every actor that Person parented under it. The
        /// references are nulled so later null checks treat them as gone, and -1 in _dartT marks
        /// that no dart is in flight.
        /// </summary>
        void Strike()
        {
            if (_cut != null)
            {
                Destroy(_cut);
                _cut = null;
            }
            if (_set != null)
                Destroy(_set.gameObject);
            _set = null;
            _man = _pierMan = _bridgeMan = null;
            _men.Clear();
            _gun = _dart = null;
            _dartT = -1f;
        }

        /// <summary>
        /// Returns each apex prop to its resting state: door shut, clamps closed, brownout and
        /// readouts at 1, and the rest at 0 or off.
        /// </summary>
        static void ResetWing()
        {
            SwingDam.ApexDoor(false);
            SwingDam.ApexShow(false);
            SwingDam.ApexLids(false);
            SwingDam.ApexLeverPull(false);
            SwingDam.ApexBeam(0f);
            SwingDam.ApexBrownout(1f);
            SwingDam.ApexCables(0f);
            SwingDam.ApexArc(0f, Vector3.zero);
            SwingDam.ApexCharge(0f);
            SwingDam.ApexPodGlassState(0f, 0f);
            SwingDam.ApexPodOpen(false, false);
            SwingDam.ApexPodGlow(0f);
            SwingDam.ApexShadow(0, 0f);
            SwingDam.ApexReadoutsAt(1f);
            SwingDam.ApexPanelBlow(false);
            SwingDam.ApexClamps(true);
            SwingDam.ApexEmergency(false);
            SwingDam.ApexSeals(false, false);
        }

        // ── THE YELLOW DOOR ──────────────────────────────────────

        void OpenDoor()
        {
            // Acts only once until _doorOpened is cleared, so per-frame calls from StepToDam are
            // harmless.
            if (_doorOpened)
                return;
            _doorOpened = true;
            SwingDam.ApexDoor(true);
            SwingDam.ApexShow(false);
            Log("the yellow door stands open");
        }

        // ══════════════════════════════════════════════════════════
        // THE DECISION WHEEL
        // ══════════════════════════════════════════════════════════

        void ReleaseWheel()
        {
            // The wheel's shared Refuse is cleared only if it is still this chapter's delegate, so
            // a refusal set by another owner is left alone.
            if (_blockedWheel)
            {
                SwingAbilityWheel.StoryBlock = false;
                _blockedWheel = false;
            }
            if (_refuse != null && SwingAbilityWheel.Refuse == _refuse)
            {
                SwingAbilityWheel.Refuse = null;
                SwingAbilityWheel.RefuseWhy = null;
            }
            _refuse = null;
            _roomUntil = -1f;
        }

        // ══════════════════════════════════════════════════════════
        // THE THINGS IN IT
        // ══════════════════════════════════════════════════════════

        // ── his head, per side ───────────────────────────────────

        static SwingCharacterSkinData ManLook(bool hero)
        {
            // Starts from the default look and sets one side's fields or the other's. Extra parts
            // are then cleared on both paths.
            SwingCharacterSkinData look = SwingCharacterSkin.Default();
            if (hero)
            {
                look.outfitPreset = 1;
                look.skinColor = "#C49A7A";
                look.clothingColor = "#4C5A3B";
                look.headgear = 12;
                look.facialHair = 1;
                look.medals = 1;
            }
            else
            {
                look.outfitPreset = 48;
                look.skinColor = "#B07A55";
                look.clothingColor = "";
                look.headgear = 0;
            }
            look.parts.Clear();
            return look;
        }

        static SwingCharacterSkinData GuardLook(bool hero)
            => hero ? SwingStoryLanding.SoldierLook() : SwingStoryLanding.CrewLook();

        /// <summary>
        /// Every actor spawned here is parented under the current set, keeping its world position,
        /// and gets the upright posture, shotproof and ghost set, and an empty handler for
        /// notHisRound.
        /// </summary>
        SwingActor Person(string name, SwingCharacterSkinData look, Vector3 feet, float yaw)
        {
            var p = SwingActor.Create(name, look, feet, yaw, null);
            if (_set != null)
                p.transform.SetParent(_set, true);
            p.Rig.postureLift = SwingSideJobs.Upright;
            p.shotproof = true;
            p.ghost = true;
            p.notHisRound = (hit, dir, hole) => { };
            return p;
        }

        SwingActor Guard(string name, Vector3 feet, float yaw)
            => Person(name, GuardLook(_hero), feet, yaw);

        void PlaceCast()
        {
            // The man stands 1.7 m up the aisle from the hold and faces inward.
            Vector3 inward = SwingDam.ApexUpAisle;
            Vector3 stand = SwingDam.ApexHold + inward * 1.7f;
            // The man is created once per set and re-placed on every call, so Again puts him back
            // at his mark.
            if (_man == null)
                _man = Person(_hero ? "The Colonel (THE TURN)" : "The Shark Man (THE TURN)",
                              ManLook(_hero), stand, YawOf(inward));
            _man.Show(true);
            _man.Place(stand, YawOf(inward));
            _man.AimAt(null, 0.3f);
            _man.HandsUp(false, 0.05f);
            if (_men.Count == 0)
            {
                // Two rifle guards at along 80.6 and 91.4 are created only when the list is empty.
                foreach (float along in new[] { 80.6f, 91.4f })
                {
                    var g = Guard(_hero ? "A soldier (THE TURN)" : "His man (THE TURN)",
                                  SwingDam.ApexAt(along, 0f, 23.1f), YawOf(inward));
                    g.ArmRifle();
                    g.Ease(true);
                    _men.Add(g);
                }
            }
            // The list index picks each guard's spot (index 0 at 80.6, others at 91.4), and
            // destroyed entries are skipped.
            for (int i = 0; i < _men.Count; i++)
                if (_men[i] != null)
                {
                    _men[i].Show(true);
                    _men[i].Place(SwingDam.ApexAt(i == 0 ? 80.6f : 91.4f, 0f, 23.1f), YawOf(inward));
                }
        }

        void StepToDam(Vector3 me)
        {
            // Each guard speaks once: the bridge man within 18 m flat, the pier man within 14 m
            // flat and 6 m vertical. For example, at 15 m the bridge line plays and its flag stops
            // any repeat.
            if (!_bridgeSaid && _bridgeMan != null && Flat(me - _bridgeMan.Feet) < 18f)
            {
                _bridgeSaid = true;
                _bridgeMan.LookAt(() => _motor != null ? _motor.transform.position + Vector3.up * 1.5f
                                                       : _bridgeMan.Head, 0f, 120f);
                SwingJobs.Speak("dam_guard_expected", GuardWho, "He's expecting you.");
            }
            if (!_pierSaid && _pierMan != null && Flat(me - _pierMan.Feet) < 14 && Mathf.Abs(me.y - _pierMan.Feet.y) < 6)
            {
                _pierSaid = true;
                _pierMan.LookAt(() => _motor != null ? _motor.transform.position + Vector3.up * 1.5f : _pierMan.Head, 0f, 120f);
                SwingJobs.Speak("dam_marina_paperwork", GuardWho, "Paperwork says you.");
            }
            // The island test runs every 0.5 unscaled seconds. The player counts as on the island
            // within 60 m flat of its end, or where ShoreNear reports a height of 0 or less.
            if (Time.unscaledTime >= _islandAt)
            {
                _islandAt = Time.unscaledTime + 0.5f;
                bool was = _island;
                _island = Flat(me - SwingDam.BridgeIslandEnd) < 60f ||
                          (SwingDam.ShoreNear(me, out _, out float h) && h <= 0f);
                if (_island && !was) Log("on the island");
            }
            if (_island || Flat(me - SwingDam.ApexDoorAt) < 90f)
                OpenDoor();
            // Entering the sea hall places the cast, stages the hall with Again as its restart,
            // and starts the walk.
            if (SwingDam.SeaHallIn(me))
            {
                OpenDoor();
                PlaceCast();
                Vector3 origin = me;
                SwingJobs.Stage("THE SEA HALL", origin, YawOf(SwingDam.ApexDoorAt - origin), Again);
                Go(Part.Walk);
            }
            else if (!_island)
            {
                SwingJobs.Objective("GO TO THE DAM");
                SwingMarker.Post(SwingDam.BridgeIslandEnd + Vector3.up * 3f, "HARBOR DAM",
                                 SwingMarker.Kind.Story, null, true);
            }
            else
            {
                SwingJobs.Objective("GO DOWN TO THE SEA HALL");
                SwingMarker.Post(SwingDam.ApexPierLiftTop + Vector3.up * 1.6f, "THE PIER LIFT",
                                 SwingMarker.Kind.Story, null, true);
            }
        }

        /// <summary>
        /// Restart handler for the sea hall. It clears the live pieces but keeps the set, then
        /// resets the wing. ResetWing shuts the door, so _doorOpened is cleared first; otherwise
        /// OpenDoor would return without reopening it.
        /// </summary>
        void Again()
        {
            if (_film != null && SwingCutscene.Playing)
                _film.Stop(false);
            EndOverlays();
            Uncage();
            ReleaseWheel();
            DartAway();
            FloatAway();
            HideHim(false);
            ResetWing();
            _doorOpened = false;
            OpenDoor();
            PlaceCast();
            Go(Part.Walk);
        }

        // ══════════════════════════════════════════════════════════
        // HIS EYES
        // ══════════════════════════════════════════════════════════

        // Where his eyes are and where they look at time t of the film: the keyed
        // head path, turned towards the man, with a slow drift that settles.
        void EyesPose(float t, out Vector3 eye, out Quaternion rot)
        {
            // Looks at a point 6 cm below the man's head, or 1.5 m above the pod glass if there is
            // no man. The flat distance is floored at 0.3 so a steep look cannot blow up the
            // pitch. The pitch eases in from 2.4 s over 3 s. Noise drift shrinks from 2.4 to 0.5
            // across the film, and the eye sits 12 cm below the head, offset by the rotation.
            Vector3 up = Vector3.up;
            Vector3 head = HisHead;
            Vector3 toMan = (_man != null ? _man.Head - up * 0.06f : SwingDam.ApexPodGlass + up * 1.5f) - head;
            float yaw = YawOf(FlatDir(toMan));
            float pitch = -Mathf.Atan2(toMan.y, Mathf.Max(0.3f, Flat(toMan))) * Mathf.Rad2Deg;
            Vector3 keyed = EyesHeadAt(t);
            float drift = Mathf.Lerp(2.4f, 0.5f, EyesEase(t / EyesLen));
            float driftX = Mathf.PerlinNoise(t * 0.33f, 1.7f) - 0.5f;
            float driftY = Mathf.PerlinNoise(t * 0.29f, 6.1f) - 0.5f;
            float driftZ = Mathf.PerlinNoise(t * 0.25f, 9.4f) - 0.5f;
            rot = Quaternion.Euler(keyed.x + pitch * EyesEase((t - 2.4f) / 3f) + driftX * 2f * drift,
                                   yaw + keyed.y + driftY * 2.4f * drift,
                                   keyed.z + driftZ * 1.6f * drift);
            eye = head - up * 0.12f + rot * new Vector3(0f, 0.15f, 0.2f);
        }

        // The head keys (time, pitch, yaw, roll) as a smooth Hermite curve.
        static Vector3 EyesHeadAt(float t)
        {
            // Times before the first key or after the last give that key's pose. Otherwise it
            // finds the segment and blends with Hermite bases, using tangents from neighbouring
            // keys scaled for uneven spacing and zero at the ends. At u = 0 the result is p0, and
            // at u = 1 it is p1. Key times must strictly increase or span becomes zero.
            Vector4[] keys = EyesHead;
            int n = keys.Length;
            if (t <= keys[0].x)
                return HeadKey(keys[0]);
            if (t >= keys[n - 1].x)
                return HeadKey(keys[n - 1]);
            int i = 0;
            while (i < n - 2 && t > keys[i + 1].x)
                i++;
            float t0 = keys[i].x;
            float t1 = keys[i + 1].x;
            float span = t1 - t0;
            float u = (t - t0) / span;
            float u2 = u * u;
            float u3 = u2 * u;
            Vector3 p0 = HeadKey(keys[i]);
            Vector3 p1 = HeadKey(keys[i + 1]);
            Vector3 m0 = i > 0 ? (p1 - HeadKey(keys[i - 1])) * (span / (t1 - keys[i - 1].x)) : Vector3.zero;
            Vector3 m1 = i + 2 < n ? (HeadKey(keys[i + 2]) - p0) * (span / (keys[i + 2].x - t0)) : Vector3.zero;
            return p0 * (2f * u3 - 3f * u2 + 1f) + m0 * (u3 - 2f * u2 + u)
                 + p1 * (-2f * u3 + 3f * u2) + m1 * (u3 - u2);
        }

        /// <summary>
        /// Drops the time (x) and keeps pitch, yaw and roll.
        /// </summary>
        static Vector3 HeadKey(Vector4 k) => new Vector3(k.y, k.z, k.w);

        // How far his lids are closed (1 = shut): they part in steps, blink twice,
        // and close again at the end.
        static float EyesShutAt(float t)
        {
            // Shut until 1.1 s. Then 0.42 by 1.9 s, back to 0.62 by 2.2 s, 0.1 by 3.0 s and open
            // at 5.0 s. Blinks and the closing from 7.05 s override through Max.
            if (t < 1.1f)
                return 1f;
            float shut = t < 1.9f ? Mathf.Lerp(1f, 0.42f, EyesEase((t - 1.1f) / 0.8f))
                       : t < 2.2f ? Mathf.Lerp(0.42f, 0.62f, EyesEase((t - 1.9f) / 0.3f))
                       : t < 3f ? Mathf.Lerp(0.62f, 0.1f, EyesEase((t - 2.2f) / 0.8f))
                       : Mathf.Lerp(0.1f, 0f, EyesEase((t - 3f) / 2f));
            shut = Mathf.Max(shut, Blink(t, 3.2f, 0.32f, 0.14f, 0.36f));
            shut = Mathf.Max(shut, Blink(t, 5.45f, 0.12f, 0.04f, 0.16f));
            return Mathf.Max(shut, EyesEase((t - 7.05f) / 0.35f));
        }

        /// <summary>
        /// A blink profile: 0 before at, easing shut over down, fully shut for held, easing open
        /// over up, then 0. The blink at 3.2 shuts by 3.52 s, holds to 3.66 s and opens by 4.02 s.
        /// </summary>
        static float Blink(float t, float at, float down, float held, float up)
        {
            float s = t - at;
            if (s <= 0f)
                return 0f;
            if (s < down)
                return EyesEase(s / down);
            s -= down;
            if (s < held)
                return 1f;
            s -= held;
            if (!(s < up))
                return 0f;
            return 1f - EyesEase(s / up);
        }

        // The double image's offset, as a share of the width, closing over time.
        static float EyesApart(float t)
        {
            // 5.5% of the width until 1.6 s, easing to 0 by 5.8 s. The sine factor ranges from
            // 0.56 to 1.0, so the gap wobbles.
            float apart = t < 1.6f ? 0.055f : Mathf.Lerp(0.055f, 0f, EyesEase((t - 1.6f) / 4.2f));
            return apart * (0.78f + 0.22f * Mathf.Sin(t * 1.35f));
        }

        /// <summary>
        /// Creates on first use a 2D, top-priority source exempt from cabin muffling. The clip
        /// comes from the sound library and falls back to HeartClip. PlayOneShot lets beats
        /// overlap, but the pitch is shared by the source.
        /// </summary>
        void Beat(float vol, float pitch)
        {
            if (_heart == null)
            {
                _heart = gameObject.AddComponent<AudioSource>();
                _heart.spatialBlend = 0f;
                _heart.playOnAwake = false;
                _heart.priority = 0;
                SwingCabinMuffle.Exempt(_heart);
            }
            if (_heartClip == null)
                _heartClip = SwingSfx.Clip("turn_heartbeat");
            if (_heartClip == null)
                _heartClip = HeartClip();
            _heart.pitch = pitch;
            _heart.PlayOneShot(_heartClip, vol);
        }

        void DrawEyes()
        {
            Camera cam = Camera.main;
            // Without a playing film, t is 0, so the lids are fully shut.
            float t = _film != null && SwingCutscene.Playing ? _film.Now : 0f;
            Rect view = cam != null ? cam.rect : new Rect(0f, 0f, 1f, 1f);
            float sw = Screen.width;
            float sh = Screen.height;
            // Converts the camera's viewport rect to GUI pixels; GUI y runs downward, hence 1 -
            // yMax.
            Rect area = new Rect(view.x * sw, (1f - view.yMax) * sh, view.width * sw, view.height * sh);
            float w = area.width;
            float h = area.height;
            Color was = GUI.color;
            GUI.BeginGroup(area);
            RenderTexture copy = _seen != null ? _seen.copy : null;
            float apart = EyesApart(t);
            // The double image is drawn at half alpha, fading out as the gap drops toward 0.006 of
            // the width.
            if (copy != null && apart > VisibleDoubleImage)
            {
                GUI.color = new Color(1f, 1f, 1f, 0.5f * Mathf.Clamp01(apart / 0.006f));
                GUI.DrawTexture(new Rect(apart * w, apart * 0.28f * w * Mathf.Sin(t * 0.9f + 1f), w, h),
                                copy, ScaleMode.StretchToFill, true);
            }
            float shut = EyesShutAt(t);
            // Darkness is the larger of the lid closure and a vignette fading from 0.75 to 0 over
            // 5 s from 1.1 s.
            float dark = Mathf.Max(shut, Mathf.Lerp(0.75f, 0f, EyesEase((t - 1.1f) / 5f)));
            if (dark > 0.003f)
            {
                GUI.color = new Color(0f, 0f, 0f, dark);
                GUI.DrawTexture(new Rect(0f, 0f, w, h), Vignette());
            }
            if (shut > 0.001f)
            {
                float lid = 0.2f * h;
                // With lid = 0.2h, shut = 1 gives edge = 0.5h so the bands meet mid-screen, and
                // shut = 0 gives -lid so the soft edge sits off screen. For h = 1000 and shut =
                // 0.5, edge = 0.5·700 − 200 = 150.
                float edge = shut * (0.5f * h + lid) - lid;
                GUI.color = Color.black;
                if (edge > 0f)
                {
                    GUI.DrawTexture(new Rect(0f, 0f, w, edge + 1f), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(0f, h - edge - 1f, w, edge + 1f), Texture2D.whiteTexture);
                }
                GUI.DrawTexture(new Rect(0f, edge, w, lid), LidTex());
                // The bottom lid reuses the texture with flipped V coordinates so its soft side
                // faces up.
                GUI.DrawTextureWithTexCoords(new Rect(0f, h - edge - lid, w, lid), LidTex(),
                                             new Rect(0f, 1f, 1f, -1f));
            }
            GUI.EndGroup();
            GUI.color = was;
        }

        // A soft lid edge: white, its alpha easing in down a 64-pixel column.
        static Texture2D LidTex()
        {
            // Built once and cached: a 1×64 eased alpha ramp, clamped so it does not wrap, then
            // uploaded with Apply(false, true), which also frees the CPU copy.
            if (_lidTex != null)
                return _lidTex;
            var tex = new Texture2D(1, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "THE TURN lid";
            _lidTex = tex;
            var pixels = new Color32[64];
            for (int i = 0; i < 64; i++)
            {
                float a = EyesEase(i / 63f);
                pixels[i] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
            _lidTex.SetPixels32(pixels);
            _lidTex.Apply(false, true);
            return _lidTex;
        }
    }
}
