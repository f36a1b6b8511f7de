/*
 * Stages and plays a scripted scene in the player's flat. A seated character smokes on a sofa,
 * makes an offer through two on-screen choices, shoots a dart that drops a copy of the player,
 * then runs for a window, breaks the glass and leaps onto a helicopter ladder. Stage, Begin and
 * Watch create one shared instance in _it, and Make builds the whole set under one transform.
 * Update waits until the player is close or looking, then PlayTalk, Asked1, Asked2 and End chain
 * three SwingCutscene plays, each started by the previous play's end callback. LateUpdate drives
 * the seated character's pose tracks into a Puppet, and Update advances the exit state machine,
 * the dart and the sirens. Strike destroys the set and resets shared state; it runs at the start
 * of every Make and whenever the story leaves the couch.
 */
namespace Swing.UnityPort
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using Object = UnityEngine.Object;
    using Random = UnityEngine.Random;

    /// The couch: the Shark Man on his sofa, smoking, with the TV behind him.
    /// 
    /// Beats: he makes his offer; the choice — ACCEPT or DECLINE — comes to you in shots;
    /// he answers it, draws his dart gun, and the dart puts you down. Then he runs for
    /// the window, goes through the glass and dives for his helicopter's ladder.
    [DefaultExecutionOrder(72)]
    public sealed class SwingStoryCouch : MonoBehaviour {

        /// <summary>
        /// True from Waiting through After. Idle, Staged and Over all read as not running, so a
        /// character placed early by Stage does not make WatchBlocked refuse a replay.
        /// </summary>
        public static bool Running => _it != null && _it._phase != Phase.Idle && _it._phase != Phase.Staged && _it._phase != Phase.Over;
        /// <summary>
        /// True only after After has lasted 0.6 s and Update has moved the phase to Over, or after
        /// Make fails to find a sofa and TV and gives up.
        /// </summary>
        public static bool Over => _it != null && _it._phase == Phase.Over;

        /// 1 when he took the deal, 2 when he turned it down.
        public const string AnswerKey = "swing.story.couch";
        /// <summary>
        /// Set to 1 alongside the answer when the choice is made outside watch mode. Nothing in
        /// this class reads it back.
        /// </summary>
        const string NudgedKey = "swing.story.couch.nudged";

        /// <summary>
        /// The order is Idle, Staged (only reached through Stage), Waiting, Talk, Ask1, Offer,
        /// Ask2, Answer, After, Over. Update returns at once in Idle and Over. Only Staged is
        /// allowed to survive while the story is still on its way home.
        /// </summary>
        enum Phase { Idle, Staged, Waiting, Talk, Ask1, Offer, Ask2, Answer, After, Over }
        /// <summary>
        /// Exit stages, advanced by StepExit: None while seated or standing, ToWindow during the
        /// timed run, Sill for the step-up or gather, Dive during the ballistic flight, and Hanging
        /// once Catch has run. StepHang works only in Hanging.
        /// </summary>
        enum Exit { None, ToWindow, Sill, Dive, Hanging }

        /// <summary>
        /// Every use of SwingApartment.SpawnSource is divided by this factor before it is compared
        /// with world positions, and so is the pistol prop's MuzzleWorld in MakeProps.
        /// </summary>
        const float FlatScale = 6.76f;
        /// <summary>
        /// StandTime is the length of StandUp's track. On a decline it is also the gap between
        /// standAt and runAt, and Asked1 uses it as the duration of the settle back into the
        /// sitting pose.
        /// </summary>
        const float StandTime = 1.5f;
        const float DrawTime = 1.35f;
        const float RunSpeed = 4.4f;
        const float StepUpTime = 0.16f;
        const float CrouchTime = 0.17f;
        /// <summary>
        /// Seconds from leaving the sill to the catch. DivePath solves its launch velocity so the
        /// arc reaches CatchMiddle exactly at this time, and StepExit calls Catch when _exitT
        /// passes it.
        /// </summary>
        const float FlightTime = 0.86f;
        /// <summary>
        /// Used three ways: as the duration of the lean into the offer, as the seconds of looking
        /// that ReadyToTalk requires near the guest's mark, and as a height term in Grip and
        /// EnsureChopper.
        /// </summary>
        const float Rise = 1.3f;
        /// <summary>
        /// HoverOut, DoorX, LadderTop and GripDown fix where the ladder hangs. The hover point is
        /// HoverOut from the pane. The ladder sits DoorX along the chopper's local x and LadderTop
        /// below its origin. The grip is GripDown down the ladder, which is 3.85 / 0.35, the
        /// eleventh rung that EnsureChopper builds.
        /// </summary>
        const float HoverOut = 7.3f;
        const float DoorX = 1.25f;
        const float LadderTop = -0.55f;
        const float GripDown = 3.85f;
        const float GatherTime = 0.17f;
        const float DiveG = 12f;
        /// <summary>
        /// DiveTake is a recorded take, played from DiveFrom to DiveTo of its length at DiveRate by
        /// SwingActorTake in OffTheSill. Make warms it ahead of time so the load does not fall on
        /// the leap.
        /// </summary>
        const string DiveTake = "Takes/couch_dive";
        const float DiveFrom = 0.03f;
        const float DiveTo = 0.4f;
        const float DiveRate = 0.85f;

        /// <summary>
        /// The one instance that Watch, Begin and Stage create when needed. It is never destroyed
        /// here, so repeated runs reuse the same component and only its set is rebuilt.
        /// </summary>
        static SwingStoryCouch _it;
        /// <summary>
        /// While true, Update never starts the talk from Waiting, however close the player gets.
        /// </summary>
        static bool _holdForPreview;
        /// <summary>
        /// Set by Watch before Make. It skips paying rent, the PlayerPrefs answer, the nudge flag
        /// and the morality calls, and makes ReadyToTalk start after 0.8 s. Update clears it when
        /// the replay reaches Over, and Listed clears it on every scene load.
        /// </summary>
        static bool _watching;

        static readonly Color SharkC = new Color(0.62f, 0.78f, 1f);
        /// <summary>
        /// Indexed by _pick1 - 1, so pick 1 (the left button) says the first reply.
        /// </summary>
        static readonly string[] Replies = { "I'm not looking for any new friends.", "What did you have in mind?" };
        /// <summary>
        /// Left is ACCEPT and right is DECLINE. Asked2 treats a pick of 1 as accept, and when
        /// nothing was picked it treats the answer as a decline.
        /// </summary>
        static readonly string[] Deal = { "ACCEPT", "DECLINE" };

        /// <summary>
        /// The crouch on a low sill, reached at the end of the step-up track in ToSill, just before
        /// the leap. All five poses below are in the body's local frame, with y up and z forward.
        /// </summary>
        static readonly SwingStoreFire.Pose Wound = new SwingStoreFire.Pose
        {
            torso = new Vector3(0f, 0.7f, 0.14f), torsoRot = new Vector3(52f, 0f, 0f), spine = 16f,
            footL = new Vector3(-0.14f, 0.08f, -0.02f), footRotL = new Vector3(-4f, 0f, 0f), kneePoleL = new Vector3(-0.2f, 0.2f, 1f),
            footR = new Vector3(0.14f, 0.08f, 0.02f), footRotR = new Vector3(-4f, 0f, 0f), kneePoleR = new Vector3(0.2f, 0.2f, 1f),
            handL = new Vector3(-0.26f, 0.82f, -0.32f), elbowPoleL = new Vector3(-0.4f, 0.3f, 1f),
            handR = new Vector3(0.26f, 0.82f, -0.32f), elbowPoleR = new Vector3(0.4f, 0.3f, 1f),
            headPitch = -20f,
        };
        /// <summary>
        /// Arms above the head toward the rung, knees tucked. RollUp holds it through the flight,
        /// and Catch starts its hang track from it.
        /// </summary>
        static readonly SwingStoreFire.Pose Reach = new SwingStoreFire.Pose
        {
            torso = new Vector3(0f, 1.15f, 0f), torsoRot = new Vector3(-12f, 0f, 0f), spine = -8f,
            footL = new Vector3(-0.12f, 0.3f, -0.32f), footRotL = new Vector3(40f, 0f, 0f), kneePoleL = Vector3.forward,
            footR = new Vector3(0.12f, 0.16f, -0.2f), footRotR = new Vector3(30f, 0f, 0f), kneePoleR = Vector3.forward,
            handL = new Vector3(-0.19f, 2.1f, 0.3f), elbowPoleL = new Vector3(-1f, 0f, -0.3f),
            handR = new Vector3(0.19f, 2.1f, 0.3f), elbowPoleR = new Vector3(1f, 0f, -0.3f),
            headPitch = -25f,
        };
        /// <summary>
        /// The first hang key, 0.3 s after the catch, with the feet swung forward under the rung.
        /// </summary>
        static readonly SwingStoreFire.Pose HangKnees = new SwingStoreFire.Pose
        {
            torso = new Vector3(0f, 1.15f, 0.02f), torsoRot = new Vector3(-6f, 0f, 0f), spine = -6f,
            footL = new Vector3(-0.11f, 0.2f, 0.14f), footRotL = new Vector3(30f, 0f, 0f), kneePoleL = Vector3.forward,
            footR = new Vector3(0.11f, 0.14f, 0.18f), footRotR = new Vector3(25f, 0f, 0f), kneePoleR = Vector3.forward,
            handL = new Vector3(-0.17f, 2.1f, 0.06f), elbowPoleL = new Vector3(-1f, 0f, -0.4f),
            handR = new Vector3(0.17f, 2.1f, 0.06f), elbowPoleR = new Vector3(1f, 0f, -0.4f),
            headPitch = -10f,
        };
        /// <summary>
        /// The hang's resting pose, reached at 1.1 s and held to 1.6 s. StepHang reads its hand
        /// positions to hang the body from the grip.
        /// </summary>
        static readonly SwingStoreFire.Pose HangStill = new SwingStoreFire.Pose
        {
            torso = new Vector3(0f, 1.15f, 0f), torsoRot = new Vector3(3f, 0f, 0f), spine = -3f,
            footL = new Vector3(-0.1f, 0.13f, 0.04f), footRotL = new Vector3(25f, 0f, 0f), kneePoleL = Vector3.forward,
            footR = new Vector3(0.1f, 0.08f, 0.1f), footRotR = new Vector3(20f, 0f, 0f), kneePoleR = Vector3.forward,
            handL = new Vector3(-0.17f, 2.1f, 0.04f), elbowPoleL = new Vector3(-1f, 0f, -0.4f),
            handR = new Vector3(0.17f, 2.1f, 0.04f), elbowPoleR = new Vector3(1f, 0f, -0.4f),
            headPitch = 8f,
        };
        /// <summary>
        /// The launch crouch used when the sill is too high to step onto. ToSill blends into it
        /// over GatherTime before the jump.
        /// </summary>
        static readonly SwingStoreFire.Pose Gather = new SwingStoreFire.Pose
        {
            torso = new Vector3(0f, 0.95f, 0.12f), torsoRot = new Vector3(34f, 0f, 0f), spine = 12f,
            footL = new Vector3(-0.13f, 0.04f, 0.16f), footRotL = new Vector3(-8f, 0f, 0f), kneePoleL = new Vector3(-0.1f, 0.2f, 1f),
            footR = new Vector3(0.14f, 0.1f, -0.36f), footRotR = new Vector3(40f, 0f, 0f), kneePoleR = new Vector3(0.1f, 0.2f, 1f),
            handL = new Vector3(-0.27f, 0.88f, -0.3f), elbowPoleL = new Vector3(-0.4f, 0.3f, 1f),
            handR = new Vector3(0.27f, 0.88f, -0.3f), elbowPoleR = new Vector3(0.4f, 0.3f, 1f),
            headPitch = -20f,
        };

        Phase _phase;
        /// <summary>
        /// Root of everything Make spawns: both actors, props, lights, smoke, sounds and the
        /// chopper. Strike destroys it in one call, and the cameras' ray tests skip anything under
        /// it.
        /// </summary>
        Transform _set;
        SwingPlayerMotor _motor;
        SwingScreen _tv;
        SwingActor _shark;
        SwingActor _him;
        /// <summary>
        /// Drives the seated character's limbs. ToSill and RollUp replace it with fresh puppets for
        /// the sill and the flight, so the stored reference can change during the exit.
        /// </summary>
        SwingStoreFire.Puppet _sharkSeat;
        /// <summary>
        /// Drives the guest actor once the dart lands; HisPose feeds it the fall track.
        /// </summary>
        SwingStoreFire.Puppet _himHurt;
        /// <summary>
        /// Built by MakePoses from the measured seat height. Its torso and hand heights add h, so a
        /// lower sofa seats him lower.
        /// </summary>
        SwingStoreFire.Pose _sit;
        SwingStoreFire.Pose _puff;
        SwingStoreFire.Pose _lean;
        Transform _cigar;
        Transform _tip;
        Transform _dartGun;
        Transform _dart;
        Transform _ladder;
        SwingStoryDamChopper _chopper;
        SwingApartmentGlass _pane;
        /// <summary>
        /// The chosen pane's world bounds. Make clamps the sill height from their bottom.
        /// </summary>
        Bounds _paneBox;
        /// <summary>
        /// _paneAt is the pane's centre and _out is the horizontal unit axis pointing out of the
        /// flat. Both are set by WindowNear only when a pane is found.
        /// </summary>
        Vector3 _paneAt;
        Vector3 _out;
        /// <summary>
        /// Horizontal unit vector the sofa faces. _sofaSide is it turned a quarter right when seen
        /// from above: a face of (0,0,1) gives a side of (1,0,0).
        /// </summary>
        Vector3 _sofaFace;
        Vector3 _sofaSide;
        Vector3 _hisMark;
        /// <summary>
        /// The seat point from SwingSeat. The floor probe, his seat position and the smoke and
        /// light placement are all measured from it.
        /// </summary>
        Vector3 _hips;
        Vector3 _doorAt;
        Vector3 _hisEye;
        Light _ember;
        float _hisYaw;
        float _sharkYaw;
        float _floorY;
        /// <summary>
        /// Seconds since the component started updating. Never reset by Strike, so the puff, smoke
        /// and flicker timers compare against it.
        /// </summary>
        float _t;
        float _smokeAt;
        float _puffAt;
        /// <summary>
        /// Seconds in the current phase. Begin, Make and End reset it. ReadyToTalk's timeout and
        /// End's 0.6 s hold read it.
        /// </summary>
        float _phaseT;
        /// <summary>
        /// The first reply, 1 or 2, after Asked1. _pick2 is 1 for accept and 2 for decline;
        /// PutGunAway and End read it.
        /// </summary>
        int _pick1;
        int _pick2;
        SwingCutscene _cut;
        /// <summary>
        /// The player's renderers, with _hideWas holding each one's enabled state, so
        /// HideHim(false) can restore exactly what was on.
        /// </summary>
        Renderer[] _hide;
        bool[] _hideWas;
        AudioSource _voice;
        AudioSource _horn;
        Light _sirenLight;
        Exit _exit;
        float _exitT;
        /// <summary>
        /// _base is the pose a track ends on and the rest that Pose shows when no track runs. _now
        /// is the last pose handed to the puppet, and new tracks start from it so nothing pops.
        /// </summary>
        SwingStoreFire.Pose _base;
        SwingStoreFire.Pose _now;
        /// <summary>
        /// The running pose track with its clock _moveT and its end callback _moveDone. Cues in
        /// _moveCues fire at times on the same clock.
        /// </summary>
        SwingPoseTrack _move;
        float _moveT;
        Action _moveDone;
        /// <summary>
        /// While true, Pose feeds the puppet every frame. False hands the body back to whatever
        /// else moves the actor: Follow during the run, or the dive take.
        /// </summary>
        bool _posing;
        SwingPoseTrack _hisMove;
        float _hisMoveT;
        /// <summary>
        /// Blend weight of the arm's aim at the guest's neck, moving toward _aimTo at _aimRate per
        /// second. GunInHand reads it as well.
        /// </summary>
        float _aimW;
        float _aimTo;
        bool _gunInHand;
        float _seenT;
        float _puffW;
        float _puffTo;
        Material _emberMat;
        Vector3 _cigarAt0;
        Quaternion _cigarRot0;
        bool _gunDrawn;
        /// <summary>
        /// Once set by the draw track, CigarToLips keeps the cigar at full weight in the mouth even
        /// after the hand leaves it, and after the exit starts.
        /// </summary>
        bool _clenched;
        /// <summary>
        /// The rest pose at the moment the gun was drawn, so PutGunAway can return the hand to the
        /// jacket relative to the same body.
        /// </summary>
        SwingStoreFire.Pose _rest;
        /// <summary>
        /// The right shoulder in the rig's local space, taken after posing each frame. Aim reads it
        /// on the next frame, before the puppet moves the bone again.
        /// </summary>
        Vector3 _shoulderR;
        float _hangT;
        float _yawOut;
        float _sillY;
        float _ladderYaw0;
        Bounds _sofaBox;
        /// <summary>
        /// During the run these hold the path ends. ToSill overwrites _runFrom with his actual
        /// feet, where the sill moves start.
        /// </summary>
        Vector3 _runFrom;
        Vector3 _runTo;
        Vector3 _sillAt;
        /// <summary>
        /// World position his root bone had when he left the sill. Every DivePath and TopTime
        /// calculation is measured from it.
        /// </summary>
        Vector3 _launch;
        Quaternion _ladderRest;
        Vector3 _swingAxis;
        SwingActorTake _dive;
        bool _reaching;
        ParticleSystem _haze;
        ParticleSystem _plume;
        ParticleSystem.Particle[] _parts;
        /// <summary>
        /// 0 until Line first picks the side of the two heads with more room; Strike resets it.
        /// Keeping it fixed keeps every shot of one run on the same side of the line between the
        /// two heads.
        /// </summary>
        int _sideSign;

        /// <summary>
        /// Muzzle position in the gun's local space. MakeProps measures it from the pistol prop,
        /// and Fire turns it back into world space.
        /// </summary>
        Vector3 _dartMuzzle = new Vector3(0f, 0f, 0.21f);
        readonly List<Light> _lights = new List<Light>(4);
        readonly SwingChoice _c1 = new SwingChoice { LeftColour = SwingChoice.Neutral, RightColour = SwingChoice.Neutral };
        readonly SwingChoice _c2 = new SwingChoice { LeftColour = SwingUI.VillainC, RightColour = SwingUI.HeroC };
        /// <summary>
        /// Negative means the siren light is idle. Sirens and End set it to 0, and Update then
        /// advances it to cycle the light's colour.
        /// </summary>
        float _sirenT = -1f;
        float _dartT = -1f;
        /// <summary>
        /// Cues for the current pose track, as (seconds, action). Move clears the list, so callers
        /// add cues only after calling Move.
        /// </summary>
        readonly List<(float, Action)> _moveCues = new List<(float, Action)>(4);
        /// <summary>
        /// Ramp time handed to Puppet.Enter with each pose. Make, DrawGun, ToSill, RollUp and Catch
        /// each set their own value.
        /// </summary>
        float _ramp = 0.3f;
        float _h = 0.45f;
        float _aimRate = 3f;
        /// <summary>
        /// Next _t at which an idle puff starts. The first comes at 2.5 s, and later ones come 6.5
        /// to 9.5 s apart.
        /// </summary>
        float _idlePuffAt = 2.5f;
        /// <summary>
        /// Seconds into the current exhale, or -1 when none is running. A puff cue sets it to 0,
        /// and Exhale emits smoke until it passes 0.6.
        /// </summary>
        float _exhaleT = -1f;
        /// <summary>
        /// Duration of the run to the window. Asked2 computes it before any shot is built, so the
        /// shot timings and GoToWindow's marks agree.
        /// </summary>
        float _runDur = 1f;

        // ── Replays ──

        /// The scene's entry in the in-game replay menu.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Listed()
        {
            // Cleared on every scene load, so a replay cut short by a load cannot leave later
            // story runs in watch mode.
            _watching = false;
            SwingCutscenes.Add(new SwingCutscenes.Entry
            {
                name = "THE SHARK MAN · THE COUCH",
                where = "HIS FLAT · CHAPTER 2",
                blocked = WatchBlocked,
                watch = Watch,
            });
        }

        /// <summary>
        /// Returns why a replay can't start; an empty string means it can. The checks run in order
        /// and the first that matches gives the reason shown.
        /// </summary>
        static string WatchBlocked()
        {
            if (SwingCutscene.Playing) return "a scene is playing";
            if (Running) return "it's on";
            if (SwingStoryGuide.OnCouch || SwingStoryGuide.OnEscape) return "the story's there now";
            if (SwingPlayerDamage.Dead) return "not while he's down";
            if (SwingDriver.Active || SwingBoats.AtHelm) return "not from a car or a helm";
            if (!SwingApartment.Ready || Object.FindFirstObjectByType<SwingPlayerMotor>() == null) return "no flat";
            return "";
        }

        static void Watch()
        {
            // Checks again, because the menu may call this after conditions have changed.
            if (WatchBlocked().Length > 0) return;
            // Moves the player to the flat's spawn first, because Make searches for the TV, sofa
            // and door around that spot and reads the motor's position.
            SwingFastTravel.ToSpot(Object.FindFirstObjectByType<SwingPlayerMotor>(),
                SwingApartment.SpawnSource / FlatScale, out _);
            if (_it == null)
                _it = new GameObject("~Story · the couch").AddComponent<SwingStoryCouch>();
            // To watch, from the menu: nothing is read from or written to the story.
            _watching = true;
            // A Staged scene is not Running, so it can reach here. Make's Strike then discards the
            // staging and builds the set again for the replay.
            _it.Make();
            Log("to watch, from the map: nothing of the story moves");
        }

        // ── Run ──

        public static void Begin()
        {
            if (_it == null) _it = new GameObject("~Story · the couch").AddComponent<SwingStoryCouch>();
            // A staged scene already has its set, so it is only moved on to Waiting. _seenT is
            // cleared so looking at him before the story began does not count.
            if (_it._phase == Phase.Staged)
            {
                _it._phase = Phase.Waiting;
                _it._phaseT = 0f;
                _it._seenT = 0f;
                Log("he's in: the scene when he's seen the man, or comes up to him");
            }
            else _it.Make();
        }

        /// <summary>
        /// He is put on his sofa ahead of time; the scene waits until the story begins it.
        /// </summary>
        public static void Stage()
        {
            // Stage builds the set only from Idle or Over. A scene that is already staged or
            // playing is left alone.
            if (_it == null) _it = new GameObject("~Story · the couch").AddComponent<SwingStoryCouch>();
            if (_it._phase != Phase.Idle && _it._phase != Phase.Over) return;
            _it.Make();
            // Make sets Over when it finds no sofa or TV. Only a successful build reaches Waiting
            // and is turned into Staged, which Update tolerates while the story heads home.
            if (_it._phase == Phase.Waiting)
            {
                _it._phase = Phase.Staged;
                Log("staged ahead of him: on the couch, smoking, before his door opens");
            }
        }

        /// <summary>
        /// Builds the set in a fixed order. The seat and floor come first, then poses, the seated
        /// character and the guest's mark, then props, the window and lights. Smoke comes last
        /// because MakeSmoke and MakeLights read the pane and mark found earlier.
        /// </summary>
        void Make()
        {
            // Strike first, so a rebuild over an old set cannot leave its actors, lights or
            // chopper behind.
            Strike();
            _motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
            Vector3 at = SwingApartment.Ready ? SwingApartment.SpawnSource / FlatScale
                       : _motor != null ? _motor.transform.position : Vector3.zero;
            // The nearest screen within 14 m of the flat's spawn. The sofa is then chosen as the
            // one that faces it.
            _tv = SwingScreen.Nearest(at, 14f);
            Bounds sofa;
            Vector3 face;
            SwingSeat seat;
            // Without a motor, TV or facing sofa there is nothing to stage. The phase becomes
            // Over, so Update ignores the component until Stage or Begin rebuilds it.
            if (_motor == null || _tv == null || !SwingStoryOpening.SofaFacing(_tv.Centre, out sofa, out face, out seat))
            {
                Debug.LogWarning("[SWING] couch · no set or sofa to put him on: the chapter rests here");
                _phase = Phase.Over;
                return;
            }

            _set = new GameObject("Couch (scene)").transform;
            _set.SetParent(transform, false);

            // Interact is used here to switch the TV off, and only when it is on.
            if (_tv.On) _tv.Interact();
            int awayTvs = SwingScreen.SwitchOffNear(_tv.Centre, 16f);
            if (awayTvs > 0) Log($"{awayTvs} more set(s) in the flat switched off for the talk");
            if (!_watching) SwingConcierge.PayRent();

            // The seat is resolved before SitPoint is read below.
            seat.Resolve();
            _sofaFace = new Vector3(face.x, 0f, face.z).normalized;
            _sofaBox = sofa;
            _sofaSide = new Vector3(_sofaFace.z, 0f, -_sofaFace.x);
            _hips = seat.SitPoint;
            // Probes 0.75 m in front of the hips, clear of the cushions, so the ray reaches the
            // floor rather than the sofa.
            _floorY = FloorUnder(_hips + _sofaFace * 0.75f, _hips.y);
            // Seat height over the floor, clamped to 0.3–0.65 m. Hips 0.5 m up give 0.5; a
            // measured 0.9 m gives 0.65, so the sitting pose never reaches beyond its legs.
            float h = Mathf.Clamp(_hips.y - _floorY, 0.3f, 0.65f);
            // Unity's yaw from a direction: a face of (1,0,0) gives atan2(1,0) = 90 degrees.
            _sharkYaw = Mathf.Atan2(_sofaFace.x, _sofaFace.z) * Mathf.Rad2Deg;
            MakePoses(h);

            // ── HIM ──
            SwingCharacterSkinData sharkSkin = SwingCharacterSkin.Default();
            sharkSkin.outfitPreset = 48;
            sharkSkin.skinColor = "#B07A55";
            sharkSkin.clothingColor = "";
            sharkSkin.parts.Clear();
            // Placed 2 cm back from the seat point, on the floor. The sitting pose's torso height
            // carries him up onto the cushion.
            Vector3 seatAt = new Vector3(_hips.x, _floorY, _hips.z) - _sofaFace * 0.02f;
            _shark = SwingActor.Create("The Shark Man (the couch)", sharkSkin, seatAt, _sharkYaw, null);
            _shark.transform.SetParent(_set, true);
            // keepHeight and the puppet's noFloor stop anything from snapping his feet or hips to
            // the floor while he sits above it.
            _shark.keepHeight = true;

            _sharkSeat = new SwingStoreFire.Puppet(_shark)
            {
                calm = true, noFloor = true, mouthAt = new Vector3(0.082f, -0.14f, 0.175f),
            };
            // The sitting pose is held at once, before the first LateUpdate, so he never shows in
            // a standing frame. _base and _now start there too.
            _sharkSeat.Hold(_sit);
            _base = _now = _sit;
            _posing = true;
            _ramp = 0.3f;
            _move = null;
            _moveCues.Clear();

            // ── YOU ──
            if (!AtTheDoor()) PickHisMark(sofa);
            SwingCharacterSkinData myself = SwingCharacterSkin.Load().Clone();
            _him = SwingActor.Create("Him (the couch)", myself, _hisMark, _hisYaw, null);
            _him.transform.SetParent(_set, true);
            // The guest actor is built hidden. PlayTalk places him, and a cue shows him once the
            // opening shot ends.
            _him.Show(false);              // until the talk shows him
            if (_him.Rig != null) _him.Rig.postureLift = SwingSideJobs.Upright;
            if (_shark.Rig != null) _shark.Rig.postureLift = SwingSideJobs.Upright;

            _himHurt = new SwingStoreFire.Puppet(_him) { calm = true };
            // He watches the guest's head. Until the guest exists, he watches the point 1.6 m
            // above the mark.
            _sharkSeat.lookF = () => _him != null ? _him.Head : _hisMark + Vector3.up * 1.6f;

            MakeProps();
            SwingTake.Warm(DiveTake);

            // ── THE WINDOW ──
            _pane = WindowNear(sofa.center);
            // Without a pane, the sill is assumed to be 0.45 m up.
            _sillY = _floorY + 0.45f;
            if (_pane != null)
            {
                // The measure, not the guess, clamped to a man's reach.
                _sillY = Mathf.Clamp(_paneBox.min.y, _floorY + 0.05f, _floorY + 0.95f);
            }

            MakeLights();
            MakeSmoke();

            // Waiting starts Update's readiness checks. Stage changes it to Staged at once when
            // called ahead of the story.
            _phase = Phase.Waiting;
            _phaseT = 0f;
            Debug.Log($"[SWING] couch · the Shark Man on the sofa (seat {h:0.00} m), the set dark, the window {(_pane != null ? "found" : "NOT found")}; the scene in a moment");
        }

        // ── Waiting, talking ──

        void PlayTalk()
        {
            // Hushes the music for the whole talk; End lifts it again.
            _phase = Phase.Talk;
            SwingMusic.Hush = true;

            // He turns up on HIS OWN MARK, at his own yaw.
            HideHim(true);
            string _;
            // The real player is moved onto the guest's mark, so when End returns control it
            // stands where the guest stood.
            SwingFastTravel.ToSpot(_motor, _hisMark, out _);
            _motor.FaceYaw(_hisYaw);
            _him.Place(_hisMark, _hisYaw);
            _him.Show(false);
            _him.LookAt(() => _shark != null ? _shark.Head : (_hips + Vector3.up * 0.6f), 0f, 200f);

            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            // The stored result of an earlier scene picks which remembered line, if any, opens the
            // talk. Values other than 4 and 1 skip it.
            int boss = PlayerPrefs.GetInt("swing.story.boss", 0);
            string remember = boss switch { 4 => "ch2_couch_bold", 1 => "ch2_couch_partner", _ => null };
            string rememberLine = boss switch
            {
                4 => "You came at me on the dam. Bold. I like bold.",
                1 => "Partner. I said I'd be in touch.",
                _ => null,
            };
            // Extra seconds the opening shot is held for the remembered line: its clip length, or
            // 3 if the clip is missing, plus 0.5. With 3 s, the drive-in runs 8.1 s instead of
            // 4.6.
            float ask = (remember != null ? Len(remember, 3f) + 0.5f : 0f);
            shots.Add(DriveIn(0f, 4.6f + ask));

            // He is shown when the drive-in ends.
            Cue(cues, 4.62f + ask, () => { if (_him != null) _him.Show(true); });

            // He remembers the dam — only if the story recorded one.
            if (remember != null)
            {
                // The remembered line starts 1.9 s in, during the drive-in, ahead of the rent
                // line, which is pushed back by the same `ask`.
                Say(cues, lines, 1.9f, remember, rememberLine);
                Log($"he remembers the dam ({boss}): \"{rememberLine}\"");
            }

            float after = Say(cues, lines, 2.4f + ask, "ch2_paid",
                "Don't worry. I paid your rent.");

            // The long line is split across three shots. The single runs until 47% of the clip, an
            // insert on the cigar until 60%, then a turned shot until 0.35 s after the line ends.
            // An 11 s clip with no `ask` gives cuts at 4.6, 10.37, 11.8 and an end at 16.55 s.
            float sharksAt = 4.6f + ask;
            float sharksLen = Len("ch2_sharks", 11f);
            float soupLen = Len("ch2_soup", 3.6f);
            float insertAt = sharksAt + 0.6f;
            float onHim = insertAt + sharksLen * 0.47f;
            float overTables = insertAt + sharksLen * 0.6f;
            shots.Add(Single(sharksAt, onHim - sharksAt, true, 34f, 0.1f, "SHARKS"));
            // A puff 0.3 s into the first single.
            Cue(cues, sharksAt + 0.3f, Puff);
            shots.Add(Insert(onHim, overTables - onHim, "OLDER THAN TREES"));
            shots.Add(Turned(overTables, insertAt + sharksLen + 0.35f - overTables, 30f, 25f, "FIVE EXTINCTIONS"));
            after = Say(cues, lines, insertAt, "ch2_sharks",
                "Do you know how long sharks have been around? Four hundred million years. Older than trees. Five extinctions, and they swam through every one of them.");
            // The two-shot and the next line both start 0.35 s after the long line ends; Say
            // returns that end time.
            shots.Add(Two(after + 0.35f, soupLen + 0.6f, "FOR SOUP"));
            after = Say(cues, lines, after + 0.35f, "ch2_soup",
                "Now we kill a hundred million a year. For soup.");

            float reminds = after + 0.4f;
            float remindsLen = Len("ch2_remind", 5.3f);
            shots.Add(Single(reminds, remindsLen + 0.8f, false, 32f, 0.12f, "YOU REMIND ME"));
            after = Say(cues, lines, reminds + 0.3f, "ch2_remind",
                "You remind me of them. Hard to kill. Feared by people who don't understand them.");

            float offer = after + 0.35f;
            float amazing = Len("ch2_amazing", 7.2f);
            shots.Add(Single(offer, amazing + 1f, true, 30f, 0.2f, "THE OFFER", 27f));
            // He leans forward as the offer begins, taking Rise seconds.
            Cue(cues, offer, () => SettleTo(_lean, Rise));
            after = Say(cues, lines, offer + 0.35f, "ch2_amazing",
                "You are amazing. With your incredible abilities, and my resources, we could be unstoppable.");

            float answer = after + 0.3f;
            shots.Add(Single(answer, 3.6f, false, 30f, 0.05f, "HIS ANSWER"));
            // The reply buttons open 0.5 s into the answer shot. The cutscene holds at answer +
            // 1.4 until one is picked, then Asked1 runs as its end callback. noSkip keeps the
            // choice from being skipped.
            Cue(cues, answer + 0.5f, () => _c1.Begin());

            _cut = SwingCutscene.Play("the couch", shots, cues, lines,
                () => HimHead(), Asked1)
                .Fades(0.6f, 0f)
                // Holds until a reply is picked.
                .WaitAt(answer + 1.4f, () => _c1.Picked != 0);
            _cut.noSkip = true;
            _phase = Phase.Ask1;
            Log("the couch: part one");
        }

        void Asked1()
        {
            // A pick of 0 at this point counts as the first reply.
            _pick1 = _c1.Picked == 0 ? 1 : _c1.Picked;
            _c1.Close();
            _phase = Phase.Offer;

            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();

            shots.Add(Single(0f, 1.9f, false, 30f, 0.05f, "HE SAYS"));
            // The guest's chosen reply is shown as a subtitle only, with no voice clue.
            lines.Add(new SwingCutscene.Line { at = 0.15f, len = 1.6f, who = "YOU",
                text = Replies[_pick1 - 1], colour = SwingUI.Ink });

            float partnersLen = Len("ch2_partners", 11.4f);
            // The two-shot covers the first 45% of the partners line, at most 4.6 s. With the 11.4
            // s default, 0.45 × 11.4 = 5.13, so 4.6 is used and the single covers the remaining
            // 6.8 s plus 1.1.
            float afterQuestion = Mathf.Min(4.6f, partnersLen * 0.45f);
            shots.Add(Two(1.9f, afterQuestion, "PARTNERS"));
            shots.Add(Single(1.9f + afterQuestion, partnersLen - afterQuestion + 1.1f, true, 28f, 0.15f, "CERTAIN TASKS"));
            // He sinks back from the lean into the sitting pose as the two-shot begins.
            Cue(cues, 1.9f, () => SettleTo(_sit, StandTime));
            Cue(cues, 1.9f + afterQuestion + 0.3f, Puff);
            float end2 = Say(cues, lines, 2.2f, "ch2_partners",
                "Think more like business partners. I can give you a new home, a new car, and a new way of life. I would just need you to perform certain tasks. From time to time.") + 0.3f;
            shots.Add(Two(end2, 3.6f, "ACCEPT OR DECLINE"));
            Cue(cues, end2 + 0.5f, () => _c2.Begin());

            // Asked2 runs when the cutscene ends, after the hold releases on a pick. The near-zero
            // fade-in keeps the cut from the first play seamless.
            _cut = SwingCutscene.Play("the couch: terms", shots, cues, lines,
                () => HimHead(), Asked2)
                .Fades(0.01f, 0f)
                .WaitAt(end2 + 1.4f, () => _c2.Picked != 0);
            _cut.noSkip = true;
            _phase = Phase.Ask2;
        }

        void Asked2()
        {
            // With no pick, the answer falls back to 2, decline.
            _pick2 = _c2.Picked == 0 ? 2 : _c2.Picked;
            _c2.Close();
            _phase = Phase.Answer;
            bool accept = _pick2 == 1;
            if (!_watching) PlayerPrefs.SetInt(AnswerKey, accept ? 1 : 2);
            if (!_watching)
            {
                PlayerPrefs.SetInt(NudgedKey, 1);
                if (accept)
                    SwingMorality.Pledge(true, "took the Shark Man's deal", "couch", false);
                else
                    SwingMorality.Choice(true, SwingMorality.Weight.Step,
                        "turned the Shark Man down", "couch");
            }
            // Saved in both modes; only the writes above depend on watch mode.
            PlayerPrefs.Save();

            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();

            float guns;
            // On a decline he draws while seated. The draw cue is set so the gun comes out around
            // the end of the line: the track reaches the hand-in-jacket key 0.86 s after the cue.
            // With the 3 s default clip, guns = 3.4 and the cue fires at 3.4 − 1.35 + 0.25 = 2.3
            // s, never before 0.5 s.
            if (!accept)
            {
                float pityLen = Len("ch2_pity", 3f);
                shots.Add(Single(0f, pityLen + 1.1f, true, 28f, 0.35f, "A PITY", 22f));
                guns = Say(cues, lines, 0.4f, "ch2_pity",
                    "It's a pity. But I don't ask twice.");
                Cue(cues, Mathf.Max(0.5f, guns - DrawTime + 0.25f), DrawGun);
            }
            else
            {
                float carLen = Len("ch2_carfront", 3f);
                shots.Add(Single(0f, carLen + 0.9f, true, 28f, 0.1f, "OUT FRONT"));
                guns = Say(cues, lines, 0.4f, "ch2_carfront",
                    "Your new car's out front. Meet me at the warehouse.");
                float polAt = guns + 0.4f;
                float polLen = Len("ch2_police_surrounded", 2.6f);
                // On accept he stands without running as the police are heard, so he is on his
                // feet when he draws.
                Cue(cues, polAt, () => StandUp(false));
                shots.Add(Two(polAt, polLen + 1.6f, "SURROUNDED"));
                Cue(cues, polAt + 0.3f, Sirens);
                Cue(cues, polAt + 0.7f, Horn);
                lines.Add(new SwingCutscene.Line { at = polAt + 0.7f, len = polLen, who = "POLICE",
                    text = "This is the police. We have you surrounded.", colour = new Color(0.55f, 0.7f, 1f) });
                // The apology waits 1.6 s after the bullhorn line, leaving the siren heard alone.
                float sorryAt = polAt + polLen + 1.6f;   // let the siren ride — don't talk over it
                float sorryLen = Len("ch2_sorry", 3.5f);
                shots.Add(Single(sorryAt, sorryLen + 0.9f, true, 30f, 0.2f, "SORRY", -1f, 0.45f));
                guns = Say(cues, lines, sorryAt + 0.3f, "ch2_sorry",
                    "Sorry. I can't let your abilities fall into their hands.");
                // The draw is clamped to start no earlier than the apology itself.
                Cue(cues, Mathf.Max(sorryAt + 0.3f, guns - DrawTime + 0.25f), DrawGun);
            }

            // From `at`, the gun shot runs 0.95 s with the shot fired at +0.6. The neck close-up
            // follows, the dart is launched at +1.02, and the wide of him falling runs from +1.85
            // to +4.05.
            float at = guns + 0.1f;
            shots.Add(Gun(at, 0.95f, accept, "THE GUN"));
            Cue(cues, at + 0.6f, Fire);
            shots.Add(Neck(at + 0.95f, 0.9f, accept, "THE DART"));
            // When the flash is ON the neck, not when the sting is told to start.
            Cue(cues, at + 1.02f, DartIn);
            shots.Add(Down(at + 1.85f, 2.2f, "DOWN"));
            if (!accept)
            {
                // On a decline, a lift chime sounds 6 m behind the guest along the sofa's line,
                // with a 12 m minimum distance so it reads as offstage.
                Cue(cues, at + 2.6f, () => SwingSfx.Scene("lift_ding", _hisMark + Vector3.up * 1.5f - _sofaFace * 6f, 1.2f, 12f, 22000f));
            }

            // He moves once the fall shot ends, at 1.85 + 2.2 = 4.05 s after `at`.
            float standAt = at + 4.05f;
            _runDur = RunTime(accept);
            // On accept he is already standing and runs 0.45 s later. On a decline he first stands
            // for StandTime, and Stood calls GoToWindow itself, so runAt only times the shots.
            float runAt = accept ? standAt + 0.45f : standAt + StandTime;
            Cue(cues, standAt, () => { if (!accept) StandUp(true); });
            if (accept) Cue(cues, runAt, GoToWindow);

            // The dive is from the sill: a run, a step up, a crouch, the leap, and the catch on the rung.
            float leaveAt = runAt + _runDur + LeaveTime;
            float diveAt = leaveAt + FlightTime;
            float throughSill = leaveAt + 0.06f;
            shots.Add(Run(standAt, throughSill - standAt, accept, "THE RUN"));
            shots.Add(Leap(throughSill, diveAt - 0.1f - throughSill, "THE DIVE"));
            shots.Add(CatchShot(diveAt - 0.1f, 2.9f, "THE CATCH"));

            // End is given for both callbacks; its phase guard makes any second call do nothing.
            _cut = SwingCutscene.Play($"the couch: {(accept ? "accept" : "decline")}", shots, cues, lines,
                () => HimHead(), End, End)
                .Fades(0.01f, 0.5f);
            Log($"the couch: {(accept ? "ACCEPT" : "DECLINE")}");
        }

        /// <summary>
        /// Over, once: he is put back where he stood and shown again, and the set is left to strike.
        /// </summary>
        void End()
        {
            // Only the first call does anything. After it, the phase is After, and Update turns
            // that into Over and strikes the set 0.6 s later.
            if (_phase == Phase.After || _phase == Phase.Over) return;
            _phase = Phase.After;
            _phaseT = 0f;

            // The player returns to wherever the guest actor's feet ended up after the fall, at
            // the guest's original yaw.
            Vector3 feet = _him != null ? _him.Feet : _hisMark;
            HideHim(false);
            if (_motor != null)
            {
                string _;
                SwingFastTravel.ToSpot(_motor, feet, out _);
                _motor.FaceYaw(_hisYaw);
            }
            if (_him != null) _him.Show(false);
            // Sends the helicopter away if it is still holding.
            if (_chopper != null && _chopper.plan != SwingStoryDamChopper.Plan.Escape)
                _chopper.Escape(_out);
            // If the cutscene ended before the catch, he is put on the ladder at once when there
            // is one. Otherwise the exit is marked Hanging so StepExit stops.
            if (_exit != Exit.Hanging)
            {
                // He never made the rung: he is caught anyway, or left hanging when there is no ladder.
                if (_ladder != null && _shark != null) Catch();
                else _exit = Exit.Hanging;
            }
            // Restarts the siren cycle for the light that remains until the strike.
            if (_sirenLight != null) _sirenT = 0f;
            SwingMusic.Hush = false;
            Log($"the couch: over ({(_pick2 == 1 ? "accepted" : "declined")})");
        }

        // ── Update ──

        void Update()
        {
            // Idle and Over do nothing, so a finished or failed set costs nothing per frame.
            if (_phase == Phase.Idle || _phase == Phase.Over) return;

            // Outside watch mode, the scene lives only while the story is on the couch. A staged
            // scene also survives while the story is on the way home. Otherwise the set is struck
            // and the phase goes to Idle.
            if (!_watching && !SwingStoryGuide.OnCouch &&
                !(_phase == Phase.Staged && SwingStoryGuide.GoingHome))
            {
                Strike();
                _phase = Phase.Idle;
                return;
            }

            float dt = Time.deltaTime;
            _t += dt;
            _phaseT += dt;

            // The talk can only start when no other cutscene is playing.
            if (_phase == Phase.Waiting && !SwingCutscene.Playing && !_holdForPreview)
            {
                if (ReadyToTalk(dt)) PlayTalk();
            }

            // Between scenes he keeps smoking: a puff every few seconds.
            if (_phase == Phase.Staged || _phase == Phase.Waiting)
            {
                if (_t > _idlePuffAt)
                {
                    Puff();
                    _idlePuffAt = _t + Random.Range(6.5f, 9.5f);
                }
            }

            // Each choice is stepped only in its own phase and while its panel is open.
            if (_phase == Phase.Ask1 && _c1.Open) _c1.Step();
            if (_phase == Phase.Ask2 && _c2.Open) _c2.Step();

            // After holds 0.6 s so End's moves settle before the set is destroyed.
            if (_phase == Phase.After && _phaseT > 0.6f)
            {
                _phase = Phase.Over;
                Strike();
                if (_watching) { _watching = false; Log("watched: nothing of the story moved"); }
            }

            // These run every frame in every live phase. Each returns early when its part isn't
            // active.
            Smoke();
            StepExit(dt);
            StepDart(dt);

            // The colour swaps 1.55 times a second, red for the first half of each cycle and blue
            // for the second. Brightness pulses between 2.2 × 0.6 = 1.32 and 2.2.
            if (_sirenT >= 0f && _sirenLight != null)
            {
                _sirenT += dt;
                float s = (_sirenT * 1.55f) % 1f;
                _sirenLight.color = s < 0.5f ? new Color(1f, 0.15f, 0.2f) : new Color(0.2f, 0.4f, 1f);
                _sirenLight.intensity = 2.2f * (0.6f + 0.4f * Mathf.Abs(Mathf.Sin(_sirenT * 9f)));
            }
        }

        /// <summary>
        /// Runs after animation, so each step overrides the animated bones in order. The dive take
        /// moves the body, the pose track is sent to the puppet and the hang pins him under the
        /// rung. The cigar, gun and smoke then read the bones where the puppet left them.
        /// </summary>
        void LateUpdate()
        {
            float dt = Time.deltaTime;
            if (_dive != null) _dive.Apply(dt);
            Pose(dt);           // HIS pose, from the track or the rest
            StepHang(dt);
            // The shoulder is captured after the puppet applies, so the next frame's Aim, which
            // runs inside Pose before the puppet moves, sees where the shoulder actually was.
            if (_sharkSeat != null) _sharkSeat.Apply(dt, _t);
            // His right shoulder, kept in his rig's space for the aim on the next frame.
            if (_shark != null && _shark.Rig != null && _shark.Rig.BoneShoulderR != null)
                _shoulderR = _shark.Rig.transform.InverseTransformPoint(_shark.Rig.BoneShoulderR.position);
            HeadDip();          // his head, where a pose dips it
            GunInHand();        // the gun: carried until the pose puts it away
            CigarToLips(dt);    // the cigar, on HIS head bone — tracked, not placed
            Exhale(dt);
            LightSmoke();
            HisPose(dt);        // the guest going down after the dart
            if (_himHurt != null) _himHurt.Apply(dt, _t);
        }

        /// <summary>
        /// Draws the open choice at 62% of the screen height, on a GUI depth in front of other GUI
        /// drawn at a greater depth.
        /// </summary>
        void OnGUI()
        {
            if (_phase == Phase.Ask1 && _c1.Open) { GUI.depth = -62; _c1.Draw(Screen.height * 0.62f, Replies[0], Replies[1], 1f); }
            if (_phase == Phase.Ask2 && _c2.Open) { GUI.depth = -62; _c2.Draw(Screen.height * 0.62f, Deal[0], Deal[1], 1f); }
        }

        /// <summary>
        /// The talk starts when you come near the sofa, or have looked at him for a while,
        /// or after long enough of waiting.
        /// </summary>
        bool ReadyToTalk(float dt)
        {
            // In watch mode, or without a motor, the talk starts 0.8 s after Waiting begins.
            if (_motor == null || _watching) return _phaseT > 0.8f;
            Vector3 me = _motor.transform.position;
            Vector3 near = me - _hips; near.y = 0f;
            Vector3 atHim = me - _hisMark; atHim.y = 0f;
            // Looking time builds while he is seen and drains at the same rate when he isn't, so
            // glancing away does not reset it outright.
            _seenT = SeesHim() ? _seenT + dt : Mathf.Max(0f, _seenT - dt);
            // Starts when the player is within 3.4 m of the seat, or has looked for 1.3 s while
            // within 3.5 m of the guest's mark, or has looked for 3.5 s from anywhere. Distances
            // are measured flat.
            bool nearby = near.magnitude < 3.4f || (_seenT > Rise && atHim.magnitude < 3.5f) || _seenT > 3.5f;
            // After 25 s in Waiting the talk starts regardless.
            return nearby || _phaseT > 25f;
        }

        bool SeesHim()
        {
            Camera cam = Camera.main;
            if (cam == null || _shark == null) return false;
            Vector3 head = SharkHead();
            Vector3 vp = cam.WorldToViewportPoint(head);
            // Counts as seen only when his head is 0.3–14 m in front of the camera and inside the
            // middle of the frame (x 0.12–0.88, y 0.1–0.9), with nothing solid between the camera
            // and the head.
            if (vp.z < 0.3f || vp.z > 14f || vp.x < 0.12f || vp.x > 0.88f || vp.y < 0.1f || vp.y > 0.9f) return false;
            return !Blocked(cam.transform.position, head);
        }

        // ── Cigar ──

        void Puff()
        {
            // A puff is refused during the exit, while posing is off, with the gun out or with the
            // cigar clenched, so it never fights those poses.
            if (_sharkSeat == null || _exit != Exit.None || !_posing || _gunInHand || _clenched) return;
            // Not while another pose track is still running.
            if (_move != null && _moveT < _move.Length - 0.05f) return;
            // The puff starts from the current pose and ends on the rest pose, so a puff begun
            // mid-lean still lands on the right pose. Each key adjusts only the mouth, right hand,
            // head pitch and spine.
            SwingStoreFire.Pose keep = _now, from = _base;
            var breath = keep; breath.mouth = 0.45f; breath.handR = keep.handR + new Vector3(0.07f, 0.12f, 0.12f); breath.headPitch = 1.5f;
            var tilt = keep; tilt.mouth = 1f; tilt.headPitch = 4f; tilt.spine = keep.spine - 1f;
            var hold = tilt; hold.spine = keep.spine - 3f; hold.torso.y += 0.008f; hold.headPitch = 2.5f;
            var lower = from; lower.mouth = 0.4f; lower.handR = from.handR + new Vector3(0.07f, 0.1f, 0.12f); lower.headPitch = 0f;
            var down = from; down.headPitch = -4f; down.spine = from.spine + 1f;
            // A 3.1 s track: the hand rises by 0.3 s, the cigar reaches the lips around 0.7 s and
            // is held to 1.5 s, the hand drops by 1.8 s and the body settles by 3.1 s.
            Move(new SwingPoseTrack().Key(0f, keep, false).Key(0.3f, breath, false).Key(0.7f, tilt, false).Key(1.5f, hold, true).Key(1.8f, lower, false).Key(2.35f, down, false).Key(3.1f, from, false));
            _moveCues.Add((0.65f, () => _puffTo = 1f));
            _moveCues.Add((1.75f, () => _puffTo = 0f));
            // The exhale starts at 2.05 s, after the hand has come down.
            _moveCues.Add((2.05f, () => _exhaleT = 0f));
        }

        // ── His poses ──

        void Move(SwingPoseTrack track, Action done = null)
        {
            // Replaces any running track outright. Its cues are dropped and its end callback will
            // never run. _base becomes the new track's end pose.
            _move = track;
            _moveT = 0f;
            _moveDone = done;
            _moveCues.Clear();
            _posing = true;
            _base = track.At(track.Length);
        }

        /// <summary>
        /// Refused once the exit has begun.
        /// </summary>
        void SettleTo(in SwingStoreFire.Pose to, float seconds)
        {
            if (_sharkSeat == null || _exit != Exit.None) return;
            SwingStoreFire.Pose from = _now;
            // The midpoint key moves the body 60% of the way but the hands only 35%, so the hands
            // trail the body.
            var half = SwingStoreFire.Pose.Lerp(from, to, 0.6f);
            half.handL = Vector3.Lerp(from.handL, to.handL, 0.35f);
            half.handR = Vector3.Lerp(from.handR, to.handR, 0.35f);
            // The 80% key is built from `to` and `from` with weights 1.07 and −0.07. Its hands and
            // mouth are set straight to `to`'s values, and the final key lands on `to`.
            var past = SwingPoseTrack.Mad(to, 1.07f, from, -0.07f);
            past.handL = to.handL;
            past.handR = to.handR;
            past.mouth = to.mouth;
            Move(new SwingPoseTrack().Key(0f, from, false).Key(seconds * 0.5f, half, false).Key(seconds * 0.8f, past, false).Key(seconds, to, true));
            _base = to;
        }

        /// <summary>
        /// Samples the track at the old clock, then advances it. Cues fire when their time falls in
        /// (old, new], so each fires once, in the frame its moment passes.
        /// </summary>
        void Pose(float dt)
        {
            if (!_posing || _sharkSeat == null) return;
            SwingStoreFire.Pose p = _move != null ? _move.At(_moveT) : _base;
            if (_move != null)
            {
                float was = _moveT;
                _moveT += dt;
                for (int i = 0; i < _moveCues.Count; i++)
                {
                    if (_moveCues[i].Item1 > was && _moveCues[i].Item1 <= _moveT) _moveCues[i].Item2();
                }
                // The end callback is taken off before it runs, because it may start a new track
                // (Stood) or turn posing off. When posing is off, the puppet gets no pose this
                // frame.
                if (_moveT >= _move.Length)
                {
                    _move = null;
                    _moveCues.Clear();
                    Action done = _moveDone;
                    _moveDone = null;
                    done?.Invoke();
                    if (!_posing) return;
                }
            }
            // The arm's aim is blended over whatever the track or rest gives, so aiming works from
            // any pose.
            p = Aim(p, dt);
            // Kept as the start for the next track.
            _now = p;
            _sharkSeat.Enter(p, _ramp);
        }

        void HeadDip()
        {
            // Skipped during the exit, after lookF has been cleared, or when the pitch is under
            // 0.05 degrees.
            if (!_posing || _exit != Exit.None || _sharkSeat == null || _sharkSeat.lookF == null || Mathf.Abs(_now.headPitch) < 0.05f) return;
            Transform head = _shark != null && _shark.Rig != null ? _shark.Rig.BoneHead : null;
            // Added on top of the rotation the puppet left on the head bone this frame, so the dip
            // and the look combine.
            if (head != null) head.localRotation = head.localRotation * Quaternion.AngleAxis(_now.headPitch, Vector3.right);
        }

        void CigarToLips(float dt)
        {
            if (_cigar == null || _shark == null || _shark.Rig == null || _shark.Rig.BoneHead == null) return;
            // The puff weight is rebuilt from scratch each frame; Smoke reads it for the ember's
            // glow.
            _puffW = 0f;
            // Once he leaves the sofa without the cigar clenched, or when the cigar has no parent,
            // it stays at its rest offset under the hand.
            if ((_exit != Exit.None && !_clenched) || _cigar.parent == null)
            {
                _cigar.localPosition = _cigarAt0;
                _cigar.localRotation = _cigarRot0;
                return;
            }
            Transform head = _shark.Rig.BoneHead;
            Transform hand = _cigar.parent;
            Transform body = _shark.transform;
            // Two mouth points: `lips` is where the cigar sits, and `mouth`, which matches the
            // puppet's mouthAt, is where the hand's distance is measured from.
            Vector3 lips = head.position + head.forward * 0.136f - head.up * 0.078f + head.right * 0.026f;
            Vector3 mouth = head.position + head.right * 0.082f - head.up * 0.14f + head.forward * 0.175f;
            Vector3 inHand = (body.up * 0.8f + body.forward * 0.45f + body.right * 0.2f).normalized;
            Vector3 inMouth = (head.forward * 0.55f + head.right * 0.83f + head.up * 0.06f).normalized;
            Vector3 held = hand.TransformPoint(_cigarAt0);
            // Full weight when the hand is within 3 cm of the mouth, none at 25 cm or more. At 14
            // cm, w = 1 − 0.11 / 0.22 = 0.5, which smoothsteps to 0.5; at 8 cm, w ≈ 0.77 becomes
            // 0.86.
            float w = _clenched ? 1f : 1f - Mathf.Clamp01((Vector3.Distance(hand.position, mouth) - 0.03f) / 0.22f);
            _puffW = w * w * (3f - 2f * w);
            Vector3 dir = Vector3.Slerp(inHand, inMouth, _puffW);
            // The cigar slides from its place in the hand to the lips and turns from the hand's
            // angle to the mouth's, both by the same weight.
            _cigar.SetPositionAndRotation(Vector3.Lerp(held, lips + inMouth * 0.012f, _puffW), Quaternion.LookRotation(dir, body.up));
        }

        void Smoke()
        {
            // Stops once he is hanging from the ladder.
            if (_tip == null || _exit == Exit.Hanging) return;
            if (_ember != null)
                _ember.intensity = 0.35f + 0.15f * Mathf.PerlinNoise(_t * 2.3f, 0.4f) + 0.15f * _puffW;
            if (_emberMat != null)
                _emberMat.SetColor("_EmissionColor", new Color(1f, 0.32f, 0.06f) * (2.5f + 3.5f * _puffW));
            // A wisp rises from the tip every 0.11 s, whatever the frame rate.
            if (_t < _smokeAt) return;
            _smokeAt = _t + 0.11f;
            Puffs(_plume, _tip.position + Vector3.up * 0.015f,
                new Vector3(Random.Range(-0.006f, 0.006f), 0.085f, Random.Range(-0.006f, 0.006f)), 0.06f, 7f, 0.22f);
        }

        void StandUp(bool thenRun)
        {
            // When he can't be posed, standing is skipped; if a run was asked for, he goes
            // straight for the window.
            if (_shark == null || _sharkSeat == null || !_posing || _exit != Exit.None)
            {
                if (thenRun) GoToWindow();
                return;
            }
            // Heights of the early keys are measured from the seat height, so lower sofas give a
            // lower lean and push.
            float seat = _h;
            SwingStoreFire.Pose from = _now;
            var feetIn = from;
            feetIn.footL = new Vector3(-0.17f, 0.13f, 0.53f);
            feetIn.footR = new Vector3(0.19f, 0.13f, 0.5f);
            feetIn.mouth = 0f;
            var lean = from;
            lean.torso = new Vector3(0f, seat + 0.4f, 0.1f);
            lean.torsoRot = new Vector3(30f, 0f, 0f);
            lean.spine = 10f;
            lean.mouth = 0f;
            lean.footL = new Vector3(-0.17f, 0.08f, 0.48f);
            lean.footR = new Vector3(0.19f, 0.08f, 0.46f);
            lean.footRotL = lean.footRotR = Vector3.zero;
            lean.handL = new Vector3(-0.16f, seat + 0.17f, 0.42f);
            lean.elbowPoleL = new Vector3(-0.7f, 0.1f, -0.6f);
            lean.handR = new Vector3(0.31f, seat + 0.06f, 0.14f);
            lean.elbowPoleR = new Vector3(0.8f, 0.2f, -0.5f);
            var push = lean;
            push.torso = new Vector3(0f, seat + 0.62f, 0.33f);
            push.torsoRot = new Vector3(36f, 0f, 0f);
            push.spine = 8f;
            push.handL = new Vector3(-0.17f, seat + 0.23f, 0.47f);
            push.handR = new Vector3(0.31f, seat + 0.13f, 0.24f);
            var off = push;
            off.torso = new Vector3(0f, 0.97f, 0.45f);
            off.torsoRot = new Vector3(30f, 0f, 0f);
            off.spine = 6f;
            off.handL = new Vector3(-0.24f, 0.78f, 0.52f);
            off.handR = new Vector3(0.29f, 0.82f, 0.52f);
            off.elbowPoleL = new Vector3(-0.5f, -0.6f, -0.6f);
            off.elbowPoleR = new Vector3(0.5f, -0.6f, -0.6f);
            var rising = off;
            rising.torso = new Vector3(0f, 1.12f, 0.5f);
            rising.torsoRot = new Vector3(9f, 0f, 0f);
            rising.spine = 1f;
            rising.handL = new Vector3(-0.25f, 0.84f, 0.47f);
            rising.handR = new Vector3(0.28f, 0.87f, 0.55f);
            var overshoot = rising;
            overshoot.torso = new Vector3(0f, 1.165f, 0.5f);
            overshoot.torsoRot = new Vector3(-1.5f, 0f, 0f);
            overshoot.spine = -1f;
            var settle = rising;
            settle.torso = new Vector3(0f, 1.15f, 0.5f);
            settle.torsoRot = new Vector3(1f, 0f, 0f);
            settle.spine = 0f;
            // The track ends standing 0.5 m forward of the seat in body space; Stood then moves
            // the root under it.
            _base = settle;
            Move(new SwingPoseTrack().Key(0f, from, false).Key(0.18f, feetIn, false).Key(0.42f, lean, false).Key(0.72f, push, false)
                    .Key(0.98f, off, false).Key(1.18f, rising, false).Key(1.32f, overshoot, false).Key(StandTime, settle, true),
                () => Stood(settle, thenRun));
            Log("up off the sofa" + (thenRun ? ", and for the window" : ""));
        }

        /// <summary>
        /// Runs when the stand track ends. The root moves 0.5 m forward and the pose moves back by
        /// the same amount, so the body stays where the track left it while the root catches up.
        /// The puppet is then released, so normal animation and LookAt take over.
        /// </summary>
        void Stood(SwingStoreFire.Pose p, bool thenRun)
        {
            Transform body = _shark.transform;
            Vector3 fwd = body.forward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : _sofaFace;
            _shark.Place(_shark.Feet + fwd * 0.5f, _shark.Yaw);
            // The body is moved directly as well as through Place.
            body.position = body.position + fwd * 0.5f;
            p.torso.z -= 0.5f;
            p.footL.z -= 0.5f;
            p.footR.z -= 0.5f;
            p.handL.z -= 0.5f;
            p.handR.z -= 0.5f;
            _now = _base = p;
            // The shifted pose is applied once with a short ramp, so there is no visible jump
            // before the release.
            _sharkSeat.Enter(p, 0.1f);
            _sharkSeat.Release(thenRun ? 0.3f : 0.5f);
            _posing = false;
            _shark.LookAt(() => HimHead(), 0f, 200f);
            if (thenRun) GoToWindow();
        }

        // ── The gun ──

        void DrawGun()
        {
            // Stops any puff in progress, so the cigar and the draw don't fight.
            if (_shark == null || _dartGun == null || _sharkSeat == null) return;
            _puffAt = -1f;
            _puffTo = 0f;
            // Standing after an accept, posing is off. The current animated pose is captured to
            // start from, and posing resumes with a 0.2 s ramp.
            if (!_posing)
            {
                _now = _base = SwingPoseTrack.Capture(_shark, 0f, 0f);
                _ramp = 0.2f;
                _posing = true;
            }
            SwingStoreFire.Pose from = _now, rest = _base;
            _rest = rest;
            Vector3 jacket = Jacket(rest);
            var lift = from; lift.mouth = 0.45f; lift.handR = from.handR + new Vector3(0.07f, 0.12f, 0.12f);
            var bite = from; bite.mouth = 1f; bite.headPitch = 3f;
            var reach = rest; reach.mouth = 0.35f; reach.handR = jacket + new Vector3(0.14f, 0.02f, 0.1f); reach.elbowPoleR = new Vector3(1f, -0.3f, -0.2f);
            var inside = rest; inside.handR = jacket; inside.elbowPoleR = new Vector3(1f, -0.2f, 0.1f); inside.torsoRot.x += 3f; inside.headPitch = 2f;
            var drawn = rest; drawn.handR = jacket + new Vector3(0.1f, -0.04f, 0.14f); drawn.elbowPoleR = new Vector3(0.8f, -0.6f, 0f);
            // A 1 s draw: the cigar goes to the lips by 0.25, is bitten at 0.45, the hand reaches
            // the jacket at 0.65 and goes inside at 0.85, then comes out by 1.0. Cues set the
            // cigar clenched at 0.46 and show the gun at 0.86. From 0.98 the aim blends in over
            // 0.35 s.
            Move(new SwingPoseTrack().Key(0f, from, false).Key(0.25f, lift, false).Key(0.45f, bite, true).Key(0.65f, reach, false).Key(0.85f, inside, true).Key(1f, drawn, false));
            _moveCues.Add((0.46f, () => _clenched = true));
            _moveCues.Add((0.86f, () => { _gunInHand = true; _gunDrawn = true; }));
            _moveCues.Add((0.98f, () => { _aimTo = 1f; _aimRate = 1f / 0.35f; }));
            Log("the gun from his jacket");
        }

        /// <summary>
        /// A point on the chest in the torso's rotated frame, so the hand finds the jacket wherever
        /// the torso leans.
        /// </summary>
        static Vector3 Jacket(in SwingStoreFire.Pose p)
        {
            return p.torso + Quaternion.Euler(p.torsoRot) * new Vector3(-0.07f, 0.19f, 0.17f);
        }

        /// <summary>
        /// Invoked 0.35 s after the dart lands. The aim blends out at 2 per second, 0.5 s from
        /// full, and the gun disappears 0.56 s into the 1.3 s track.
        /// </summary>
        void PutGunAway()
        {
            if (_sharkSeat == null || !_posing) return;
            _aimTo = 0f;
            _aimRate = 2f;
            SwingStoreFire.Pose rest = _rest;
            var inside = rest; inside.handR = Jacket(rest); inside.elbowPoleR = new Vector3(1f, -0.2f, 0.1f);
            var outOf = rest; outOf.handR = Jacket(rest) + new Vector3(0.12f, -0.08f, 0.12f); outOf.elbowPoleR = new Vector3(0.8f, -0.6f, -0.2f);
            bool stood = _pick2 == 1;
            // After an accept he was standing before the draw, so at the end the puppet is
            // released back to animation. A seated man stays posed.
            Move(new SwingPoseTrack().Key(0f, rest, false).Key(0.55f, inside, true).Key(0.8f, outOf, false).Key(1.3f, rest, true), () =>
            {
                if (!stood || _sharkSeat == null) return;
                _sharkSeat.Release(0.45f);
                _posing = false;
            });
            _moveCues.Add((0.56f, () => _gunInHand = false));
        }

        /// <summary>
        /// Moves the right hand toward the point 0.8 m from the shoulder along the line to the
        /// guest's neck. The point is converted into the rig's local space to match the pose. A
        /// smoothstep of _aimW sets the blend, so the arm eases in and out.
        /// </summary>
        SwingStoreFire.Pose Aim(SwingStoreFire.Pose p, float dt)
        {
            _aimW = Mathf.MoveTowards(_aimW, _aimTo, _aimRate * dt);
            if (_aimW <= 0f || _shark == null || _shark.Rig == null || _shark.Rig.BoneShoulderR == null) return p;
            float w = _aimW * _aimW * (3f - 2f * _aimW);
            Transform rig = _shark.Rig.transform;
            // The shoulder from last frame's capture is used when one exists; otherwise the bone's
            // current position.
            Vector3 shoulder = _shoulderR.sqrMagnitude > 0.0001f ? rig.TransformPoint(_shoulderR) : _shark.Rig.BoneShoulderR.position;
            Vector3 dir = HimNeck() - shoulder;
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : rig.forward;
            p.handR = Vector3.Lerp(p.handR, rig.InverseTransformPoint(shoulder + dir * 0.8f), w);
            p.elbowPoleR = Vector3.Lerp(p.elbowPoleR, new Vector3(0.35f, -1f, -0.15f), w);
            p.mouth *= 1f - w;
            p.torsoRot.x += 4f * w;
            p.spine += 3f * w;
            return p;
        }

        void GunInHand()
        {
            if (_dartGun == null) return;
            Transform wrist = _shark != null && _shark.Rig != null ? _shark.Rig.BoneWristR : null;
            Transform elbow = wrist != null ? _shark.Rig.BoneElbowR : null;
            // The gun shows only while held and when the wrist and elbow bones exist to place it.
            bool show = _gunInHand && wrist != null && elbow != null;
            if (_dartGun.gameObject.activeSelf != show) _dartGun.gameObject.SetActive(show);
            if (!show) return;
            Vector3 forearm = wrist.position - elbow.position;
            if (forearm.sqrMagnitude < 1e-08f) return;
            forearm.Normalize();
            // With no aim, the barrel points forward and down; as the aim weight rises it swings
            // onto the forearm's line.
            Vector3 low = (_shark.transform.forward * 0.8f - Vector3.up * 0.6f + _shark.transform.right * 0.15f).normalized;
            float w = _aimW * _aimW * (3f - 2f * _aimW);
            Vector3 dir = Vector3.Slerp(low, forearm, w);
            // Sits 9 cm past the wrist along the forearm.
            _dartGun.SetPositionAndRotation(wrist.position + forearm * 0.09f, Quaternion.LookRotation(dir, Vector3.up));
        }

        void Fire()
        {
            if (_dartGun == null) return;
            Vector3 muzzle = _dartGun.TransformPoint(_dartMuzzle);
            SwingSfx.Scene("rcs_puff", muzzle, 1f, 6f, 22000f);
            SwingSfx.Scene("pistol_mech", muzzle, 0.45f, 5f, 22000f);
            // Six puffs along the barrel, each 2 cm further out, faster and larger than the one
            // before, for a short jet from the muzzle.
            for (int i = 0; i < 6; i++)
            {
                Puffs(_plume, muzzle + _dartGun.forward * (0.02f * i),
                    _dartGun.forward * (0.5f + 0.25f * i) + Random.insideUnitSphere * 0.08f, 0.05f + 0.015f * i, 1.4f, 0.55f);
            }
        }

        /// <summary>
        /// The dart starts 0.9 m short of the neck on the line from the gun, so its flight is short
        /// and stays in the neck close-up.
        /// </summary>
        void DartIn()
        {
            if (_dart == null || _him == null) return;
            Vector3 neck = HimNeck();
            Vector3 from = _dartGun != null ? _dartGun.position : SharkHead();
            Log($"the dart: from {from:0.00} to his neck {neck:0.00} (stand-in posed {_him.enabled})");
            Vector3 dir = neck - from;
            // With the gun on the neck itself, the dart comes in along the sofa's back direction.
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : -_sofaFace;
            _dart.SetParent(_set, true);
            _dart.gameObject.SetActive(true);
            _dart.position = neck - dir * 0.9f;
            _dart.rotation = Quaternion.LookRotation(dir);
            _dartT = 0f;
        }

        /// <summary>
        /// Each frame the dart heads for where the neck is now, at 4 m/s. At 0.9 m that takes about
        /// 0.23 s; after 0.4 s it snaps to the neck whatever the distance.
        /// </summary>
        void StepDart(float dt)
        {
            if (_dartT < 0f || _dart == null || _him == null) return;
            _dartT += dt;
            Vector3 neck = HimNeck();
            Vector3 toNeck = neck - _dart.position;
            float step = 4f * dt;
            if (toNeck.magnitude <= step || _dartT > 0.4f)
            {
                _dart.position = neck - toNeck.normalized * 0.01f;
                // Parented to the head bone, or the body if there is none, so the dart rides the
                // fall.
                _dart.SetParent(_him.Rig != null && _him.Rig.BoneHead != null ? _him.Rig.BoneHead : _him.transform, true);
                _dartT = -1f;
                SwingSfx.Scene("impact_fabric", neck, 0.8f, 3f, 22000f);
                SwingSfx.Scene("zap_hit", neck, 0.25f, 3f, 22000f);
                // The fall and the putting away both start from the hit, not from the cue times.
                Down();
                Invoke("PutGunAway", 0.35f);
                return;
            }
            _dart.position += toNeck.normalized * step;
            _dart.rotation = Quaternion.LookRotation(toNeck.normalized);
        }

        /// He goes down: a hand to the neck, a sag, a knee, and the slump.
        void Down()
        {
            // Builds the fall from the guest's current pose in his own frame: a flinch at 0.1 s,
            // the hand at the neck by 0.32, a sag, a step, a drop onto the right knee, then a
            // kneel at 1.65 and a slump at 2.5 s.
            if (_him == null || _himHurt == null || _him.Rig == null) return;
            SwingStoreFire.Pose start = SwingPoseTrack.Capture(_him, 0f, 0f);
            // The hand goes just off the dart, or off the neck when there is no dart, in the
            // guest's local space.
            Vector3 neckHand = _him.transform.InverseTransformPoint(_dart != null ? _dart.position : NeckOf(_him)) + new Vector3(0.07f, -0.11f, 0.06f);
            Vector3 pole = new Vector3(0.45f, -0.6f, 1f);
            var flinch = start;
            flinch.torsoRot = start.torsoRot + new Vector3(-7f, 0f, 6f);
            flinch.torso = start.torso + new Vector3(-0.03f, 0.01f, -0.04f);
            flinch.handR = Vector3.Lerp(start.handR, neckHand, 0.5f) + new Vector3(0.05f, -0.05f, 0.1f);
            flinch.elbowPoleR = pole;
            flinch.headPitch = -8f;
            var clutch = flinch;
            clutch.handR = neckHand;
            clutch.torsoRot = start.torsoRot + new Vector3(-3f, 0f, 4f);
            clutch.headPitch = -4f;
            var sag = clutch;
            sag.torso = start.torso + new Vector3(0.02f, -0.03f, 0f);
            sag.torsoRot = start.torsoRot + new Vector3(5f, 0f, -5f);
            sag.spine = 6f;
            sag.headPitch = 14f;
            sag.handL = start.handL + new Vector3(-0.07f, 0.06f, 0.05f);
            sag.handR = neckHand + new Vector3(0f, -0.04f, 0.06f);
            // The right foot plants 26 cm ahead of where it stands. `shift` moves the library
            // crouch sideways and forward so its right foot lands on that plant, keeping the kneel
            // under him.
            Vector3 plant = new Vector3(start.footR.x + 0.03f, start.footR.y, start.footR.z + 0.26f);
            Vector3 shift = plant - SwingStoreFire.Crouch.footR;
            shift.y = 0f;
            var step = sag;
            step.footR = start.footR + new Vector3(0.02f, 0.12f, 0.14f);
            step.torso = start.torso + new Vector3(0f, -0.08f, 0.05f);
            step.torsoRot = start.torsoRot + new Vector3(12f, 0f, -3f);
            step.spine = 10f;
            step.handR = neckHand + new Vector3(0f, -0.1f, 0.12f);
            var drop = step;
            drop.footR = plant;
            drop.torso = start.torso + new Vector3(0f, -0.16f, 0.1f);
            drop.torsoRot = new Vector3(18f, 0f, -2f);
            drop.handR = neckHand + new Vector3(0.02f, -0.2f, 0.16f);
            SwingStoreFire.Pose crouch = SwingStoreFire.Crouch;
            var sink = drop;
            sink.footL = Vector3.Lerp(start.footL, crouch.footL + shift, 0.5f) + new Vector3(0f, 0.09f, 0f);
            sink.footRotL = new Vector3(60f, 0f, 0f);
            sink.handR = Vector3.Lerp(drop.handR, plant + new Vector3(-0.02f, 0.66f, 0.03f), 0.5f) + new Vector3(0.04f, 0.06f, 0f);
            sink.torso = Vector3.Lerp(drop.torso, crouch.torso + shift, 0.55f);
            sink.torsoRot = new Vector3(28f, 0f, 0f);
            sink.spine = 14f;
            var kneel = crouch;
            kneel.torso = crouch.torso + shift;
            kneel.footL = crouch.footL + shift;
            kneel.footR = plant;
            kneel.mouth = 0f;
            kneel.handR = plant + new Vector3(-0.02f, 0.66f, 0.03f);
            kneel.elbowPoleR = new Vector3(0.7f, -0.2f, -0.6f);
            kneel.handL = new Vector3(-0.22f, 0.42f, 0.12f) + shift;
            kneel.elbowPoleL = new Vector3(-0.7f, -0.2f, -0.6f);
            kneel.headPitch = 26f;
            var slump = kneel;
            slump.torsoRot = crouch.torsoRot + new Vector3(10f, 0f, 0f);
            slump.spine = crouch.spine + 6f;
            slump.torso = kneel.torso + new Vector3(0f, -0.04f, 0.02f);
            slump.headPitch = 38f;
            slump.handL = new Vector3(-0.33f, 0.14f, 0.26f) + shift;
            slump.elbowPoleL = new Vector3(-0.6f, 0.3f, -0.6f);
            _hisMove = new SwingPoseTrack().Key(0f, start, false).Key(0.1f, flinch, false).Key(0.32f, clutch, true).Key(0.75f, sag, false)
                .Key(1f, step, false).Key(1.2f, drop, false).Key(1.42f, sink, false).Key(1.65f, kneel, true).Key(2.5f, slump, true);
            _hisMoveT = 0f;
            // He stops tracking the seated man's head as he falls.
            _him.LookAway(0f);
            Log($"him: down, from his feet at {start.footL:F2} / {start.footR:F2} (his frame)");
        }

        /// <summary>
        /// Samples the fall every frame from LateUpdate. _hisMove stays set until Strike, so the
        /// last pose keeps being applied.
        /// </summary>
        void HisPose(float dt)
        {
            if (_hisMove == null || _himHurt == null) return;
            _hisMoveT += dt;
            SwingStoreFire.Pose p = _hisMove.At(_hisMoveT);
            _himHurt.Enter(p, 0.1f);
        }

        // ── The run ──

        void RunPath(bool standing, out Vector3 from, out Vector3 to)
        {
            // Standing, the run starts at his feet. Otherwise it starts 0.48 m in front of the
            // seat, which RunTime uses before he has stood.
            from = _shark != null & standing ? _shark.Feet : new Vector3(_hips.x, _floorY, _hips.z) + _sofaFace * 0.48f;
            from.y = _floorY;
            // Ends 1 m inside the pane for a high sill or 0.5 m for a low one. With no pane, he
            // runs 2 m straight ahead.
            to = _pane != null ? _paneAt - _out * (HighSill ? 1f : 0.5f) : from + _sofaFace * 2f;
            to.y = _floorY;
        }

        /// <summary>
        /// Marks are the start, a corner around the sofa when the straight line would cross it, an
        /// approach point short of the target, and the target. A Catmull-Rom curve through them
        /// gives a smooth path.
        /// </summary>
        List<Vector3> RunRoute(Vector3 from, Vector3 to)
        {
            var marks = new List<Vector3> { from };
            Vector3 approach = to - _out * (HighSill ? 0.8f : 1.1f);
            approach.y = _floorY;
            Bounds keepOff = _sofaBox;
            // The sofa's box grows 0.6 m each way flat and 4 m tall, so the path clears it with
            // room and the test does not depend on height.
            keepOff.Expand(new Vector3(0.6f, 4f, 0.6f));
            Vector3 centre = keepOff.center;
            centre.y = _floorY;
            if (SegmentCrosses(keepOff, from, approach))
            {
                // The corner goes on the side of the sofa the approach point lies toward, at the
                // front edge of the grown box.
                float side = Vector3.Dot(approach - centre, _sofaSide) >= 0f ? 1f : -1f;
                float across = Mathf.Abs(Vector3.Dot(keepOff.extents, new Vector3(Mathf.Abs(_sofaSide.x), 0f, Mathf.Abs(_sofaSide.z))));
                float ahead = Mathf.Abs(Vector3.Dot(keepOff.extents, new Vector3(Mathf.Abs(_sofaFace.x), 0f, Mathf.Abs(_sofaFace.z))));
                Vector3 corner = centre + _sofaSide * side * across + _sofaFace * ahead;
                corner.y = _floorY;
                marks.Add(corner);
            }
            // The approach point is dropped when it lies within 0.3 m of the previous mark, so the
            // curve never gets a near-zero segment.
            if ((approach - marks[marks.Count - 1]).sqrMagnitude > 0.09f) marks.Add(approach);
            marks.Add(to);

            // Catmull-Rom through the marks, a point every 0.2 m or so.
            var route = new List<Vector3>();
            for (int k = 0; k + 1 < marks.Count; k++)
            {
                // At the ends the first and last marks repeat, so the curve starts and ends on
                // them.
                Vector3 p0 = marks[Mathf.Max(0, k - 1)];
                Vector3 p1 = marks[k];
                Vector3 p2 = marks[k + 1];
                Vector3 p3 = marks[Mathf.Min(marks.Count - 1, k + 2)];
                // About one point per 0.2 m, at least two per segment: a 1 m segment gives 5
                // points, a 0.1 m one gives 2.
                int steps = Mathf.Max(2, Mathf.CeilToInt(Vector3.Distance(p1, p2) / 0.2f));
                for (int q = 0; q < steps; q++)
                {
                    float t = (float)q / steps;
                    float t2 = t * t;
                    float t3 = t2 * t;
                    route.Add(0.5f * (2f * p1 + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (-p0 + 3f * p1 - 3f * p2 + p3) * t3));
                }
            }
            // The loop stops short of t = 1 on each segment, so the target is added at the end.
            route.Add(to);
            return route;
        }

        /// <summary>
        /// Both points are moved to the box's centre height, so the test is flat. The segment
        /// crosses when the ray hits the box within its own length.
        /// </summary>
        static bool SegmentCrosses(Bounds box, Vector3 a, Vector3 b)
        {
            a.y = b.y = box.center.y;
            Vector3 d = b - a;
            float len = d.magnitude;
            return len > 0.001f && box.IntersectRay(new Ray(a, d / len), out float hit) && hit <= len;
        }

        static float Length(List<Vector3> route)
        {
            float sum = 0f;
            for (int i = 1; i < route.Count; i++) sum += Vector3.Distance(route[i - 1], route[i]);
            return sum;
        }

        /// <summary>
        /// Route length at 4.4 m/s, plus the 0.3 s before he starts moving, clamped to 0.6–2.8 s. A
        /// 4 m route gives 4 / 4.4 + 0.3 ≈ 1.21 s.
        /// </summary>
        float RunTime(bool accept)
        {
            RunPath(false, out Vector3 from, out Vector3 to);
            return Mathf.Clamp(Length(RunRoute(from, to)) / RunSpeed + 0.3f, 0.6f, 2.8f);
        }

        void GoToWindow()
        {
            if (_shark == null) return;
            // Posing stops and the puppet is released, so the run is driven by Follow. Clearing
            // lookF also stops HeadDip.
            if (_sharkSeat != null)
            {
                if (_posing)
                {
                    _posing = false;
                    _move = null;
                    _sharkSeat.Release(0.3f);
                }
                _sharkSeat.lookF = null;
            }
            RunPath(true, out _runFrom, out _runTo);
            _yawOut = Mathf.Atan2(_out.x, _out.z) * Mathf.Rad2Deg;
            List<Vector3> route = RunRoute(_runFrom, _runTo);
            float length = Length(route);
            float walked = 0f;
            var marks = new List<(float, Vector3)>(route.Count);
            for (int i = 0; i < route.Count; i++)
            {
                if (i > 0) walked += Vector3.Distance(route[i - 1], route[i]);
                // Each route point gets a time from 0.3 s to _runDur in proportion to the distance
                // covered, so he runs at an even speed after a 0.3 s start.
                marks.Add((Mathf.Lerp(0.3f, _runDur, length > 0.001f ? walked / length : 1f), route[i]));
            }
            // Follow reads _exitT as its clock, so the run stays in step with StepExit's switch to
            // the sill at _runDur.
            _shark.Follow(() => _exitT, marks, null, true, false);
            _shark.LookAt(() => _pane != null ? _paneAt + _out * 3f : _runTo + Vector3.up * 1.5f, 0.2f, 200f);
            _exit = Exit.ToWindow;
            _exitT = 0f;
            // The helicopter and ladder appear as the run starts, in time for the window shots.
            EnsureChopper();
            Log($"the run: {length:0.0} m through {route.Count} marks in {_runDur:0.00} s");
        }

        /// <summary>
        /// The right foot lands on top of the sill, 8 cm above the height given.
        /// </summary>
        static SwingStoreFire.Pose StepUp(float sill)
        {
            return new SwingStoreFire.Pose
            {
                torso = new Vector3(0f, 0.95f, 0.06f), torsoRot = new Vector3(24f, 0f, 0f), spine = 12f,
                footL = new Vector3(-0.15f, 0.08f, -0.3f), footRotL = new Vector3(30f, 0f, 0f), kneePoleL = Vector3.forward,
                footR = new Vector3(0.13f, sill + 0.08f, 0.3f), footRotR = new Vector3(-6f, 0f, 0f), kneePoleR = Vector3.forward,
                handL = new Vector3(0.06f, 1.55f, 0.34f), elbowPoleL = new Vector3(-1f, -0.3f, 0.4f),
                handR = new Vector3(0.34f, 0.92f, -0.24f), elbowPoleR = new Vector3(1f, 0f, -0.6f),
                headPitch = 18f,
            };
        }

        /// <summary>
        /// A sill more than 0.6 m up is not stepped onto. He gathers at the floor and jumps from
        /// there, starting at floor + 0.95 m, instead of 0.7 m above the sill.
        /// </summary>
        bool HighSill => _sillY - _floorY > 0.6f;
        float LaunchY => HighSill ? _floorY + 0.95f : _sillY + 0.7f;
        float LeaveTime => HighSill ? GatherTime : StepUpTime + CrouchTime;

        /// <summary>
        /// With no ladder, the grip falls back to a point matching EnsureChopper's numbers: 0.95 m
        /// above LaunchY + Rise, and HoverOut − DoorX = 6.05 m out from the pane.
        /// </summary>
        Vector3 Grip()
        {
            if (_ladder == null)
                return new Vector3(_paneAt.x, LaunchY + Rise + 0.95f, _paneAt.z) + _out * 6.05f;
            return _ladder.TransformPoint(new Vector3(0f, -GripDown, 0f));
        }

        /// <summary>
        /// Where the root should be at the catch: 0.95 m under the hands and 0.3 m back toward the
        /// window.
        /// </summary>
        Vector3 CatchMiddle()
        {
            return Grip() - Vector3.up * 0.95f - _out * 0.3f;
        }

        /// <summary>
        /// Constant acceleration: v0 = (end − launch − ½gT²) / T, so the path passes through
        /// CatchMiddle at T. With launch y = 0, end y = 2, T = 0.86 and g = 12, ½gT² = −4.44 and
        /// the upward speed is (2 + 4.44) / 0.86 ≈ 7.49 m/s.
        /// </summary>
        Vector3 DivePath(float t)
        {
            Vector3 g = Vector3.down * DiveG;
            Vector3 end = CatchMiddle();
            float time = FlightTime;
            Vector3 v0 = (end - _launch - 0.5f * g * time * time) / time;
            return _launch + v0 * t + 0.5f * g * t * t;
        }

        /// <summary>
        /// Time of the top of the arc, the upward launch speed divided by g. For the example above,
        /// 7.49 / 12 ≈ 0.62 s.
        /// </summary>
        float TopTime()
        {
            Vector3 g = Vector3.down * DiveG;
            float time = FlightTime;
            return (CatchMiddle().y - _launch.y - 0.5f * g.y * time * time) / time / DiveG;
        }

        void StepExit(float dt)
        {
            if (_exit == Exit.None || _shark == null) return;
            _exitT += dt;
            if (_exit == Exit.ToWindow && _exitT >= _runDur)
            {
                ToSill();
                return;
            }
            // A high sill: he eases out over GatherTime onto a point 0.2 m ahead of where he
            // stood, then leaves.
            if (_exit == Exit.Sill && HighSill)
            {
                float k = Mathf.Clamp01(_exitT / GatherTime);
                _shark.Place(Vector3.Lerp(_runFrom, _sillAt, 1f - (1f - k) * (1f - k)), _yawOut);
                if (_exitT >= GatherTime) OffTheSill();
            }
            else if (_exit == Exit.Sill)
            {
                // A low sill: a 0.16 s step of 0.3 m outward that slows as it lands, then a 0.17 s
                // eased move onto the sill, then the leap.
                if (_exitT < StepUpTime)
                {
                    float k = _exitT / StepUpTime;
                    _shark.Place(Vector3.Lerp(_runFrom, _runFrom + _out * 0.3f, 1f - (1f - k) * (1f - k)), _yawOut);
                }
                else
                {
                    float k = Mathf.Clamp01((_exitT - StepUpTime) / CrouchTime);
                    _shark.Place(Vector3.Lerp(_runFrom + _out * 0.3f, _sillAt, k * k * (3f - 2f * k)), _yawOut);
                }
                if (_exitT >= StepUpTime + CrouchTime) OffTheSill();
            }
            else if (_exit == Exit.Dive)
            {
                // He reaches up 0.12 s before the top of the arc. When the top comes after the
                // catch, Catch does the reach itself.
                if (!_reaching && _exitT >= TopTime() - 0.12f) RollUp();
                if (_exitT >= FlightTime) Catch();
            }
        }

        /// <summary>
        /// Runs when the run's time is up. The exit restarts its clock here, and a new puppet takes
        /// the body for the short sill moves.
        /// </summary>
        void ToSill()
        {
            _exit = Exit.Sill;
            _exitT = 0f;
            _runFrom = _shark.Feet;
            _runFrom.y = _floorY;
            // The sill point is 6 cm outside the pane's centre, at the sill height; a high sill
            // replaces it with the floor point used for the gather.
            _sillAt = _pane != null ? _paneAt + _out * 0.06f : _runTo + _out * 0.56f;
            _sillAt.y = _sillY;
            if (HighSill) _sillAt = _runFrom + _out * 0.2f;
            _shark.Place(_runFrom, _yawOut);
            _shark.LookAt(() => Grip(), 0f, 200f);
            SwingStoreFire.Pose from = SwingPoseTrack.Capture(_shark, 0f, 0f);
            _sharkSeat = new SwingStoreFire.Puppet(_shark) { calm = true, noFloor = true, lookF = () => Grip() };
            _posing = true;
            _ramp = 0.06f;
            float sill = _sillY - _floorY;
            _now = from;
            SwingStoreFire.Pose stepUp = StepUp(sill);
            SwingStoreFire.Pose wound = Wound;
            if (HighSill)
                Move(new SwingPoseTrack().Key(0f, from, false).Key(GatherTime, Gather, true));
            else
                Move(new SwingPoseTrack().Key(0f, from, false).Key(StepUpTime, stepUp, true).Key(StepUpTime + CrouchTime, wound, true));

            // A cool light rides with him out of the window, 1.4 m ahead and 1.6 m up. It joins
            // _lights, so the smoke picks it up as well.
            if (_shark.Rig != null && _shark.Rig.BoneHead != null && _set != null)
            {
                var go = new GameObject("Couch light · on him out there");
                go.transform.SetParent(_shark.transform, false);
                go.transform.localPosition = new Vector3(0.6f, 1.6f, 1.4f);
                Light light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(0.62f, 0.72f, 1f);
                light.intensity = 1.6f;
                light.range = 4.5f;
                light.shadows = LightShadows.None;
                _lights.Add(light);
            }
            // On a high sill the glass breaks 0.23 s later, after the 0.17 s gather, as he meets
            // it. On a low sill it breaks as he steps up.
            if (HighSill) Invoke("Glass", 0.23f);
            else Glass();
            Log($"the sill: {sill:0.00} m up, the ladder's rung {Grip():F2} ({Vector3.Dot(Grip() - _paneAt, _out):0.0} m out, {Grip().y - _sillY:0.0} m over the sill)");
        }

        void Glass()
        {
            if (_pane != null) _pane.Shatter(_paneAt, _out);
            SwingSfx.Scene("window_shatter", _paneAt, 1.2f, 30f, 22000f);
            SwingSfx.Scene("impact_glass", _paneAt, 1.3f, 12f, 22000f);
        }

        void OffTheSill()
        {
            _exit = Exit.Dive;
            _exitT = 0f;
            _reaching = false;
            // The arc starts at the root bone's current position, so the take and the path begin
            // where the body already is.
            _launch = _shark.Rig != null && _shark.Rig.BoneRoot != null ? _shark.Rig.BoneRoot.position
                : _sillAt + Vector3.up * (LaunchY - _sillAt.y);
            SwingTake take = SwingTake.Load(DiveTake);
            if (take != null)
            {
                // The take's motion is carried along DivePath, facing outward. Without the take,
                // only the puppet's release and Catch move him.
                _dive = new SwingActorTake(_shark, take, DiveFrom, DiveTo)
                {
                    middle = DivePath, face = _yawOut, bendIn = 0.14f, headPitch = -12f, rate = DiveRate, alignBody = true,
                };
                _dive.Play(0.08f);
            }
            if (_sharkSeat != null)
            {
                _posing = false;
                _move = null;
                _sharkSeat.Release(take != null ? 0.14f : 0.3f);
            }
            SwingSfx.Scene("swing_whoosh", _sillAt + Vector3.up, 0.8f, 12f, 22000f);
            // The launch velocity, measured from the first 0.02 s of the path, goes only into the
            // log.
            Vector3 v = (DivePath(0.02f) - _launch) / 0.02f;
            float up = Mathf.Asin(Mathf.Clamp(v.y / Mathf.Max(0.01f, v.magnitude), -1f, 1f)) * Mathf.Rad2Deg;
            Log($"off the sill: {v.magnitude:0.0} m/s, {up:0} degrees up, the top at {TopTime():0.00} s, caught at {FlightTime:0.00} s"
                + (take == null ? " (NO TAKE: Takes/couch_dive)" : ""));
        }

        void RollUp()
        {
            _reaching = true;
            // A new puppet holding Reach for the rest of the flight, looking at the rung.
            _sharkSeat = new SwingStoreFire.Puppet(_shark) { calm = true, noFloor = true, lookF = () => Grip() };
            _posing = true;
            _ramp = 0.28f;
            _now = Reach;
            Move(new SwingPoseTrack().Key(0f, Reach, false).Key(FlightTime, Reach, false));
        }

        void Catch()
        {
            _exit = Exit.Hanging;
            _hangT = 0f;
            if (_dive != null) _dive.Release(0.3f);
            // The reach is forced when the catch comes before the top of the arc.
            if (_sharkSeat == null || !_reaching) RollUp();
            _ramp = 0.1f;
            Move(new SwingPoseTrack().Key(0f, Reach, false).Key(0.3f, HangKnees, false).Key(1.1f, HangStill, false).Key(1.6f, HangStill, true));
            if (_ladder != null)
            {
                Vector3 flat = new Vector3(_out.x, 0f, _out.z).normalized;
                // The ladder's rest rotation and yaw are saved for StepHang. The swing axis is
                // horizontal, across the outward direction, in the ladder's own space.
                _ladderRest = _ladder.localRotation;
                _ladderYaw0 = _ladder.eulerAngles.y;
                _swingAxis = _ladder.InverseTransformDirection(Vector3.Cross(flat, Vector3.up));
            }
            Vector3 grip = Grip();
            SwingSfx.Scene("line_taut", grip, 1f, 20f, 22000f);
            SwingSfx.Scene("rigging", grip, 0.7f, 20f, 22000f);
            if (_chopper != null)
            {
                // The helicopter is tugged down and out by his weight, and leaves 1.1 s later
                // through Away.
                _chopper.Tug(Vector3.down * 1.1f + _out * 0.6f);
                _chopper.topSpeed = 30f;
                Invoke("Away", 1.1f);
            }
            Log("the catch: his hands on the rung at " + grip.ToString("F2"));
        }

        void StepHang(float dt)
        {
            if (_exit != Exit.Hanging || _shark == null || _ladder == null) return;
            _hangT += dt;
            // The ladder swings 20 degrees, halving about every 1.5 s, at 2.1 radians per second.
            // At 0.75 s, sin(1.58) ≈ 1 and e^(−0.34) ≈ 0.71, giving about 14 degrees.
            float swing = 20f * Mathf.Exp(-_hangT / 2.2f) * Mathf.Sin(_hangT * 2.1f);
            _ladder.localRotation = _ladderRest * Quaternion.AngleAxis(swing, _swingAxis);
            // His body pitches through a larger swing, −34 degrees, that dies away faster.
            float pitch = -34f * Mathf.Exp(-_hangT / 1.4f) * Mathf.Sin(_hangT * 3f);
            float yaw = Mathf.DeltaAngle(_ladderYaw0, _ladder.eulerAngles.y);
            Quaternion rot = Quaternion.Euler(0f, _yawOut + yaw, 0f) * Quaternion.Euler(pitch, 0f, 0f);
            Vector3 hands = (_now.handL + _now.handR) * 0.5f;
            Transform body = _shark.transform;
            // The body is placed so the midpoint of the pose's hands lands on the grip, which
            // makes him hang from the rung however the ladder moves.
            body.SetPositionAndRotation(Grip() - rot * hands, rot);
            _shark.Place(body.position, _yawOut);
        }

        void Away()
        {
            if (_chopper != null) _chopper.Escape(_out);
        }

        // ── The street ──

        void Sirens()
        {
            // The police light and siren need a window. The light sits 2.5 m outside and 1.5 m
            // below the pane; the siren sounds from far out and below, across a 200 m minimum
            // distance.
            if (_pane == null) return;
            var go = new GameObject("Their lights");
            go.transform.SetParent(_set, false);
            go.transform.position = _paneAt + _out * 2.5f - Vector3.up * 1.5f;
            _sirenLight = go.AddComponent<Light>();
            _sirenLight.type = LightType.Point;
            _sirenLight.range = 16f;
            _sirenLight.intensity = 0f;
            _sirenLight.shadows = LightShadows.None;
            _sirenT = 0f;
            SwingSfx.Scene("siren_police", _paneAt + _out * 40f - Vector3.up * 150f, 1f, 200f, 22000f);
        }

        /// <summary>
        /// The bullhorn plays the same voice clip as the police line, from 150 m below the window.
        /// Its 30–400 m linear fall-off keeps it loud in the flat. With no pane, it plays from
        /// below the seat.
        /// </summary>
        void Horn()
        {
            AudioClip clip = Resources.Load<AudioClip>("VO/ch2_police_surrounded");
            if (clip == null) return;
            if (_horn == null)
            {
                _horn = new GameObject("Their bullhorn").AddComponent<AudioSource>();
                _horn.transform.SetParent(_set, false);
                _horn.spatialBlend = 1f;
                _horn.minDistance = 30f;
                _horn.maxDistance = 400f;
                _horn.rolloffMode = AudioRolloffMode.Linear;
                _horn.dopplerLevel = 0f;
                _horn.priority = 0;
            }
            _horn.transform.position = (_pane != null ? _paneAt + _out * 40f : _hips) - Vector3.up * 150f;
            _horn.PlayOneShot(clip);
        }

        // ── Smoke ──

        void MakeSmoke()
        {
            // Twenty-six slow haze particles hang in the room for 900 s, 1.35–2.35 m above the
            // floor. They spread more toward the window than away from it. _parts holds 220, the
            // plume's limit, which also fits the haze's 64.
            _haze = SmokeSystem("Haze", 64, 0f, false);
            _plume = SmokeSystem("Plume", 220, -0.01f, true);
            _parts = new ParticleSystem.Particle[220];
            Vector3 toWindow = _pane != null ? _paneAt - _hips : -_sofaFace;
            toWindow.y = 0f;
            toWindow = toWindow.sqrMagnitude > 0.001f ? toWindow.normalized : -_sofaFace;
            for (int i = 0; i < 26; i++)
            {
                Vector3 at = _hips + toWindow * Random.Range(-0.6f, 2.2f) + _sofaSide * Random.Range(-2f, 2f) - _sofaFace * Random.Range(-0.4f, 1.2f);
                at.y = _floorY + Random.Range(1.35f, 2.35f);
                _haze.Emit(new ParticleSystem.EmitParams
                {
                    position = at,
                    velocity = new Vector3(Random.Range(-0.012f, 0.012f), 0f, Random.Range(-0.012f, 0.012f)),
                    startSize = Random.Range(1.2f, 2.1f),
                    startLifetime = 900f,
                    rotation = Random.Range(0f, 360f),
                    angularVelocity = Random.Range(-1.2f, 1.2f),
                    startColor = new Color(0.5f, 0.5f, 0.5f, Random.Range(0.13f, 0.2f)),
                }, 1);
            }
        }

        /// <summary>
        /// Both systems emit nothing by themselves: emission and shape are off and every particle
        /// comes from Emit. Simulation is in world space, so wisps stay where they were puffed.
        /// </summary>
        ParticleSystem SmokeSystem(string name, int max, float gravity, bool ages)
        {
            var go = new GameObject("His smoke · " + name);
            go.transform.SetParent(_set, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.duration = 10f;
            main.playOnAwake = false;
            main.maxParticles = max;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = gravity;
            main.startSpeed = 0f;
            var emission = ps.emission;
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = ages ? 0.05f : 0.015f;
            noise.frequency = 0.35f;
            noise.scrollSpeed = 0.06f;
            noise.quality = ParticleSystemNoiseQuality.Low;
            // Ageing wisps fade in over the first 8% of life, thin to 0.55 by 60% and vanish at
            // the end. They also grow from 0.45 to 3.2 times their size and are slowed to 0.09
            // m/s.
            if (ages)
            {
                var colour = ps.colorOverLifetime;
                colour.enabled = true;
                var fade = new Gradient();
                fade.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f), new GradientAlphaKey(0.55f, 0.6f), new GradientAlphaKey(0f, 1f) });
                colour.color = new ParticleSystem.MinMaxGradient(fade);
                var size = ps.sizeOverLifetime;
                size.enabled = true;
                size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.45f, 1f, 3.2f));
                var limit = ps.limitVelocityOverLifetime;
                limit.enabled = true;
                limit.limit = 0.09f;
                limit.dampen = 0.06f;
            }
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = SwingSmokeSprite.Material;
            r.sortMode = ParticleSystemSortMode.Distance;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Size and life vary by ±15% per particle.
        /// </summary>
        static void Puffs(ParticleSystem ps, Vector3 at, Vector3 v, float size, float life, float alpha)
        {
            if (ps == null) return;
            ps.Emit(new ParticleSystem.EmitParams
            {
                position = at,
                velocity = v,
                startSize = size * Random.Range(0.85f, 1.15f),
                startLifetime = life * Random.Range(0.85f, 1.15f),
                rotation = Random.Range(0f, 360f),
                angularVelocity = Random.Range(-8f, 8f),
                startColor = new Color(0.5f, 0.5f, 0.5f, alpha),
            }, 1);
        }

        void Exhale(float dt)
        {
            if (_exhaleT < 0f || _shark == null || _shark.Rig == null || _shark.Rig.BoneHead == null) return;
            float was = _exhaleT;
            _exhaleT += dt;
            Transform head = _shark.Rig.BoneHead;
            Vector3 mouth = head.position + head.forward * 0.16f - head.up * 0.07f;
            // One puff for each multiple of 0.07 s passed this frame, up to 0.56 s, so the exhale
            // gives about nine puffs however the frames fall.
            for (float t = Mathf.Ceil(was / 0.07f) * 0.07f; t < _exhaleT && t <= 0.56f; t += 0.07f)
            {
                Puffs(_plume, mouth, head.forward * Random.Range(0.32f, 0.5f) + Vector3.up * 0.05f + Random.insideUnitSphere * 0.05f, 0.2f, 9f, 0.75f);
            }
            if (_exhaleT > 0.6f) _exhaleT = -1f;
        }

        /// The smoke is lit by hand: the set's lights, the ember, the sirens and the window.
        void LightSmoke()
        {
            Camera cam = Camera.main;
            if (cam == null || _parts == null) return;
            Vector3 eye = cam.transform.position;
            Light sun = RenderSettings.sun;
            // Daylight is the sun's intensity times how far it points down, times 1.6, clamped to
            // 0–1. Without an active sun it is 0.3.
            float day = sun != null && sun.isActiveAndEnabled
                ? Mathf.Clamp01(sun.intensity * Mathf.Max(0f, -sun.transform.forward.y) * 1.6f) : 0.3f;
            Color outside = Color.Lerp(new Color(0.3f, 0.36f, 0.52f), new Color(0.95f, 0.92f, 0.85f), day) * (0.9f + 0.9f * day);
            for (int s = 0; s < 2; s++)
            {
                ParticleSystem ps = s == 0 ? _haze : _plume;
                if (ps == null) continue;
                int count = ps.GetParticles(_parts);
                for (int i = 0; i < count; i++)
                {
                    Vector3 p = _parts[i].position;
                    Vector3 view = (p - eye).normalized;
                    Color lit = new Color(0.05f, 0.055f, 0.07f);
                    for (int l = 0; l < _lights.Count; l++) lit += Lamp(_lights[l], p, view);
                    lit += Lamp(_ember, p, view) * 0.35f + Lamp(_sirenLight, p, view);
                    if (_pane != null)
                    {
                        Vector3 fromPane = p - _paneAt;
                        // Only particles inside the flat, or within 0.2 m outside it, catch the
                        // window light. It fades to nothing 6.5 m from the pane and grows when the
                        // window is behind the particle from the camera.
                        if (Vector3.Dot(fromPane, -_out) > -0.2f)
                        {
                            float d = fromPane.magnitude;
                            float fall = Mathf.Clamp01(1f - d / 6.5f);
                            fall *= fall;
                            float back = Mathf.Max(0f, Vector3.Dot(fromPane / Mathf.Max(d, 0.001f), -view));
                            lit += outside * (fall * (0.15f + 2.2f * back * back * back));
                        }
                    }
                    byte alpha = _parts[i].startColor.a;
                    // The haze is lit 1.15 times and the plume 1.5 times, then each channel is
                    // capped at 1.
                    float gain = s == 0 ? 1.15f : 1.5f;
                    _parts[i].startColor = new Color32((byte)(Mathf.Min(1f, lit.r * gain) * 255f), (byte)(Mathf.Min(1f, lit.g * gain) * 255f),
                        (byte)(Mathf.Min(1f, lit.b * gain) * 255f), alpha);
                }
                ps.SetParticles(_parts, count);
            }
        }

        /// <summary>
        /// Light reaching a smoke point: fall-off (1 − (d/r)²)², which at half the range is 0.75² ≈
        /// 0.56. Smoke between the lamp and the camera glows up to five times more than smoke lit
        /// from the front (2.0 against 0.4).
        /// </summary>
        static Color Lamp(Light l, Vector3 p, Vector3 view)
        {
            if (l == null || !l.isActiveAndEnabled || l.intensity <= 0.001f) return Color.clear;
            Vector3 d = p - l.transform.position;
            float dist = d.magnitude;
            if (dist >= l.range) return Color.clear;
            float fall = 1f - dist / l.range * (dist / l.range);
            fall *= fall;
            float back = Mathf.Max(0f, Vector3.Dot(d / Mathf.Max(dist, 0.001f), -view));
            return l.color * (l.intensity * fall * (0.4f + 1.6f * back * back * back) * 0.55f);
        }

        // ── The set ──

        void MakePoses(float h)
        {
            _h = h;
            _sit = new SwingStoreFire.Pose
            {
                torso = new Vector3(0f, h + 0.41f, -0.06f), torsoRot = new Vector3(-9f, 0f, 0f), spine = -4f,
                footL = new Vector3(-0.17f, 0.08f, 0.6f), footRotL = Vector3.zero, kneePoleL = new Vector3(-0.15f, 0.3f, 1f),
                footR = new Vector3(0.2f, 0.08f, 0.56f), footRotR = Vector3.zero, kneePoleR = new Vector3(0.15f, 0.3f, 1f),
                handL = new Vector3(-0.24f, h + 0.16f, 0.38f), elbowPoleL = new Vector3(-0.6f, -0.5f, -0.5f),
                handR = new Vector3(0.34f, h + 0.28f, 0.12f), elbowPoleR = new Vector3(0.8f, -0.6f, -0.4f),
                headPitch = 0f,
            };
            _puff = _sit;
            _puff.mouth = 1f;
            _lean = _sit;
            _lean.torso = new Vector3(0f, h + 0.39f, 0.04f);
            _lean.torsoRot = new Vector3(12f, 0f, 0f);
            _lean.spine = 6f;
            _lean.handL = new Vector3(-0.2f, h + 0.18f, 0.42f);
            _lean.handR = new Vector3(0.24f, h + 0.22f, 0.42f);
        }

        /// <summary>
        /// A warm key on the side away from the window, a cool edge light from the window side and
        /// a fill toward the guest's mark. A tiny ember light rides the cigar's tip.
        /// </summary>
        void MakeLights()
        {
            Vector3 head = SharkHead();
            Vector3 toWindow = _pane != null ? _paneAt - _hips : _sofaSide;
            toWindow.y = 0f;
            toWindow = toWindow.sqrMagnitude > 0.0001f ? toWindow.normalized : _sofaSide;
            Light(head - toWindow * 1.15f + _sofaFace * 0.75f + Vector3.up * 0.35f, new Color(1f, 0.74f, 0.48f), 2.4f, 4.6f, "Key");
            Light(head + toWindow * 1.1f - _sofaFace * 0.55f + Vector3.up * 0.55f, new Color(0.55f, 0.66f, 1f), 1.1f, 2.8f, "Edge");
            Light(_hisEye + (_hips - _hisMark).normalized * 0.9f + Vector3.up * 0.4f, new Color(1f, 0.82f, 0.62f), 0.9f, 3.4f, "Guest");
            if (_tip != null)
            {
                var go = new GameObject("Ember light");
                go.transform.SetParent(_tip, false);
                _ember = go.AddComponent<Light>();
                _ember.type = LightType.Point;
                _ember.color = new Color(1f, 0.42f, 0.12f);
                _ember.intensity = 0.45f;
                _ember.range = 0.4f;
                _ember.shadows = LightShadows.None;
            }
        }

        /// <summary>
        /// Every light made here joins _lights, which the smoke lighting walks.
        /// </summary>
        void Light(Vector3 at, Color c, float intensity, float range, string name)
        {
            var go = new GameObject("Couch light · " + name);
            go.transform.SetParent(_set, false);
            go.transform.position = at;
            Light l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.intensity = intensity;
            l.range = range;
            l.shadows = LightShadows.None;
            _lights.Add(l);
        }

        void MakeProps()
        {
            Material leaf = Mat("Cigar", new Color(0.32f, 0.2f, 0.12f), 0f, 0.25f);
            Material ember = Mat("Ember", new Color(1f, 0.38f, 0.08f), 0f, 0.3f);
            ember.EnableKeyword("_EMISSION");
            ember.SetColor("_EmissionColor", new Color(1f, 0.32f, 0.06f) * 2.5f);
            _emberMat = ember;
            Transform wrist = _shark.Rig != null ? _shark.Rig.BoneWristR : null;
            _cigar = new GameObject("His cigar").transform;
            // The cigar hangs from the wrist bone when there is one, so CigarToLips only has to
            // move it relative to the hand.
            _cigar.SetParent(wrist != null ? wrist : _shark.transform, false);
            _cigar.localPosition = new Vector3(0.02f, -0.07f, 0.06f);
            _cigar.localRotation = Quaternion.identity;
            _cigarAt0 = _cigar.localPosition;
            _cigarRot0 = _cigar.localRotation;
            Transform body = SwingPrimitives.Create(_cigar, "Body", PrimitiveType.Cylinder, leaf);
            body.localRotation = Quaternion.Euler(90f, 0f, 0f);
            body.localScale = new Vector3(0.018f, 0.065f, 0.018f);
            body.localPosition = new Vector3(0f, 0f, 0.05f);
            _tip = SwingPrimitives.Create(_cigar, "Ember", PrimitiveType.Sphere, ember);
            _tip.localScale = Vector3.one * 0.019f;
            _tip.localPosition = new Vector3(0f, 0f, 0.115f);

            _dartGun = new GameObject("His dart gun").transform;
            _dartGun.SetParent(_set, false);
            SwingGunProp pistol = SwingGunProp.DartPistol(_dartGun, false);
            // The pistol is made at its own scale and reduced by 1.5. Its muzzle is converted into
            // the gun's local space before the gun is hidden until the draw.
            pistol.root.localScale /= 1.5f;
            pistol.SetVisible(true);
            _dartMuzzle = _dartGun.InverseTransformPoint(pistol.MuzzleWorld / FlatScale);
            _dartGun.gameObject.SetActive(false);
            _dart = new GameObject("The dart").transform;
            _dart.SetParent(_set, false);
            SwingGunProp.DartRound(_dart).localScale /= 1.5f;
            SwingReplay.Keep(_dartGun);
            SwingReplay.Keep(_dart);
            _dart.gameObject.SetActive(false);

            // His voice is 3D with a linear fall-off from 3 to 30 m and no doppler. Voice moves it
            // to his head before each line.
            _voice = new GameObject("His voice").AddComponent<AudioSource>();
            _voice.transform.SetParent(_set, false);
            _voice.spatialBlend = 1f;
            _voice.minDistance = 3f;
            _voice.maxDistance = 30f;
            _voice.rolloffMode = AudioRolloffMode.Linear;
            _voice.dopplerLevel = 0f;
            _voice.priority = 0;
        }

        void EnsureChopper()
        {
            // Made once, and only when a pane was found.
            if (_chopper != null || _pane == null) return;
            // The hover height puts the grip GripDown below the ladder's top at LaunchY + Rise +
            // 0.95.
            Vector3 hover = _paneAt + _out * HoverOut + Vector3.up * (LaunchY + Rise + 0.95f + GripDown - LadderTop - _paneAt.y);
            Vector3 along = Vector3.Cross(-_out, Vector3.up);
            _chopper = SwingStoryDamChopper.Make(_set, hover, Mathf.Atan2(along.x, along.z) * Mathf.Rad2Deg, false);
            _chopper.his = true;
            _chopper.takeable = false;
            _chopper.plan = SwingStoryDamChopper.Plan.Hold;
            Material rope = Mat("Ladder", new Color(0.16f, 0.15f, 0.13f), 0f, 0.2f);
            _ladder = new GameObject("His ladder").transform;
            _ladder.SetParent(_chopper.transform, false);
            _ladder.localPosition = new Vector3(DoorX, LadderTop, 0f);
            _ladder.localRotation = Quaternion.identity;
            // Two ropes 0.4 m apart, each a cylinder stretched to 4.2 m, hanging from the ladder's
            // top.
            for (int s = -1; s <= 1; s += 2)
            {
                Transform side = SwingPrimitives.Create(_ladder, "Rope", PrimitiveType.Cylinder, rope);
                side.localPosition = new Vector3(0f, -2.1f, s * 0.2f);
                side.localScale = new Vector3(0.02f, 2.1f, 0.02f);
            }
            // Twelve rungs every 0.35 m, down to 4.2 m.
            for (int i = 0; i < 12; i++)
            {
                Transform rung = SwingPrimitives.Create(_ladder, "Rung", PrimitiveType.Cube, rope);
                rung.localPosition = new Vector3(0f, -0.35f * (i + 1), 0f);
                rung.localScale = new Vector3(0.03f, 0.03f, 0.42f);
            }
            SwingReplay.Keep(_ladder);
        }

        /// <summary>
        /// Uses the door nearest the flat's spawn within 12 m (144 is 12²) and within 1.5 m of the
        /// floor's height. It counts only if it is 2.2–9 m from the seat. The guest's mark is 1.75
        /// m in from the door toward the sofa.
        /// </summary>
        bool AtTheDoor()
        {
            Vector3 from = SwingApartment.Ready ? SwingApartment.SpawnSource / FlatScale : _hips;
            SwingApartmentDoor door = null;
            float best = 144f;
            foreach (SwingApartmentDoor d in Object.FindObjectsByType<SwingApartmentDoor>(FindObjectsSortMode.None))
            {
                if (d == null || Mathf.Abs(d.transform.position.y - _floorY) > 1.5f) continue;
                float sq = (d.transform.position - from).sqrMagnitude;
                if (sq < best)
                {
                    best = sq;
                    door = d;
                }
            }
            if (door == null) return false;
            _doorAt = new Vector3(door.transform.position.x, _floorY, door.transform.position.z);
            Vector3 toSofa = _hips - _doorAt;
            toSofa.y = 0f;
            float dist = toSofa.magnitude;
            if (dist < 2.2f || dist > 9f) return false;
            toSofa /= dist;
            _hisMark = _doorAt + toSofa * 1.75f;
            _hisMark.y = _floorY;
            Vector3 across = new Vector3(toSofa.z, 0f, -toSofa.x);
            // Tries the middle, then 0.45 m and 0.8 m to either side, and takes the first spot
            // with room for a 0.28 m capsule. If none has room, the middle is kept.
            foreach (float s in new[] { 0f, 0.45f, -0.45f, 0.8f, -0.8f })
            {
                Vector3 p = _hisMark + across * s;
                if (!Physics.CheckCapsule(p + Vector3.up * 0.35f, p + Vector3.up * 1.6f, 0.28f, -1, QueryTriggerInteraction.Ignore))
                {
                    _hisMark = p;
                    break;
                }
            }
            Vector3 look = _hips - _hisMark;
            look.y = 0f;
            look = look.normalized;
            _hisYaw = Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg;
            _hisEye = _hisMark + Vector3.up * 1.62f;
            return true;
        }

        /// <summary>
        /// Tries one spot each side of the sofa, 1 m past its half-width and 0.9 m in front. Each
        /// spot's room is the widest capsule, up to 0.6 m, that fits. The roomier spot wins, and on
        /// a tie or no room at all, the first side tried is kept.
        /// </summary>
        void PickHisMark(Bounds sofa)
        {
            float half = Mathf.Abs(Vector3.Dot(sofa.extents, new Vector3(Mathf.Abs(_sofaSide.x), 0f, Mathf.Abs(_sofaSide.z))));
            Vector3 best = Vector3.zero;
            float bestRoom = -1f;
            for (int s = -1; s <= 1; s += 2)
            {
                Vector3 spot = new Vector3(sofa.center.x, _floorY, sofa.center.z) + _sofaSide * s * (half + 1f) + _sofaFace * 0.9f;
                float room = 0f;
                for (float r = 0.2f; r <= 0.6f; r += 0.2f)
                {
                    if (!Physics.CheckCapsule(spot + Vector3.up * (r + 0.3f), spot + Vector3.up * 1.6f, r, -1, QueryTriggerInteraction.Ignore))
                        room = r;
                }
                if (room > bestRoom)
                {
                    bestRoom = room;
                    best = spot;
                }
            }
            _hisMark = best;
            Vector3 look = _hips - best;
            look.y = 0f;
            _hisYaw = Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg;
            _hisEye = _hisMark + Vector3.up * 1.62f;
            // A door point is set 2 m behind the mark, so the drive-in shot has somewhere to
            // start.
            _doorAt = _hisMark - look.normalized * 2f;
        }

        /// <summary>
        /// Looks at every pane within 15 m of the sofa with its centre within 2 m of 1.4 m above
        /// the floor. ShutWhole is called on each before the nearest is chosen.
        /// </summary>
        SwingApartmentGlass WindowNear(Vector3 sofaAt)
        {
            SwingApartmentGlass best = null;
            float bestSq = float.MaxValue;
            int shut = 0;
            Vector3 inside = SwingApartment.Ready ? SwingApartment.SpawnSource / FlatScale : sofaAt;
            foreach (SwingApartmentGlass glass in Object.FindObjectsByType<SwingApartmentGlass>(FindObjectsSortMode.None))
            {
                if (glass == null) continue;
                Vector3 c = PaneBox(glass).center;
                if (Mathf.Abs(c.y - (_floorY + 1.4f)) > 2f) continue;
                float sq = (c - sofaAt).sqrMagnitude;
                if (sq >= 225f) continue;
                if (glass.ShutWhole()) shut++;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    best = glass;
                }
            }
            if (shut > 0) Log($"{shut} of his windows open or broken: shut and glazed for the scene");
            if (best == null) return null;
            Bounds box = PaneBox(best);
            _paneAt = box.center;
            _paneBox = box;
            Vector3 ext = box.extents;
            // The pane faces along its thinner flat axis: extents of (0.05, 1, 0.8) give x. That
            // axis is then flipped, if needed, to point away from the inside point.
            Vector3 normal = ext.x < ext.z ? Vector3.right : Vector3.forward;
            Vector3 away = _paneAt - inside;
            away.y = 0f;
            _out = Vector3.Dot(normal, away) >= 0f ? normal : -normal;
            return best;
        }

        /// <summary>
        /// Uses the collider's bounds while it is active, and the interaction bounds otherwise.
        /// </summary>
        static Bounds PaneBox(SwingApartmentGlass g)
        {
            Collider c = g.GetComponent<Collider>();
            if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) return g.InteractBounds;
            return c.bounds;
        }

        Vector3 SharkHead()
        {
            return _shark != null ? _shark.Head : _hips + Vector3.up * 0.7f;
        }

        static Vector3 NeckOf(SwingActor a)
        {
            // 12 cm under the head bone and 5 cm to the side, where the dart and the aim go.
            if (a.Rig == null || a.Rig.BoneHead == null) return a.Head - Vector3.up * 0.12f;
            return a.Rig.BoneHead.position - Vector3.up * 0.12f + a.transform.right * 0.05f;
        }

        // ── Voice ──

        static float Len(string clip, float dflt)
        {
            AudioClip c = Resources.Load<AudioClip>("VO/" + clip);
            return c != null ? c.length : dflt;
        }

        /// <summary>
        /// Schedules the clip and its subtitle together and returns when the line ends, which
        /// callers use to place what follows.
        /// </summary>
        float Say(List<SwingCutscene.Cue> cues, List<SwingCutscene.Line> lines, float at, string clip, string text)
        {
            float len = Len(clip, 3f);
            cues.Add(new SwingCutscene.Cue { at = at, sound = true, act = () => Voice(clip) });
            lines.Add(new SwingCutscene.Line { at = at, len = len, who = "THE SHARK MAN", text = text, colour = SharkC });
            return at + len;
        }

        void Voice(string clip)
        {
            AudioClip c = Resources.Load<AudioClip>("VO/" + clip);
            if (c == null || _voice == null) return;
            _voice.transform.position = SharkHead();
            _voice.Stop();
            _voice.clip = c;
            _voice.Play();
        }

        static void Cue(List<SwingCutscene.Cue> cues, float at, Action act)
        {
            cues.Add(new SwingCutscene.Cue { at = at, act = act });
        }

        // ── Shots ──

        Vector3 HimHead()
        {
            // Once the guest actor is disabled or gone, shots aim at the mark's eye point.
            if (_him == null || !_him.enabled) return _hisEye;
            return _him.Head;
        }

        /// The line between the two heads, and the side of it the cameras keep to.
        void Line(out Vector3 along, out Vector3 side)
        {
            along = HimHead() - SharkHead();
            along.y = 0f;
            along = along.sqrMagnitude > 0.0001f ? along.normalized : _sofaSide;
            side = new Vector3(along.z, 0f, -along.x);
            // The side is chosen once per set: whichever way from the point between the heads has
            // more open room, 1.3 m up.
            if (_sideSign == 0)
            {
                Vector3 mid = (HimHead() + SharkHead()) * 0.5f;
                mid.y = _floorY + 1.3f;
                _sideSign = Room(mid, side) >= Room(mid, -side) ? 1 : -1;
                Log($"the couch: the line's side {(_sideSign > 0 ? "+" : "-")} (room {Room(mid, side):0.0} / {Room(mid, -side):0.0} m)");
            }
            side = side * _sideSign;
        }

        /// <summary>
        /// A 0.2 m sphere swept up to 6 m. Hits on the player, the set or any actor are ignored, so
        /// only the room's walls and furniture count.
        /// </summary>
        float Room(Vector3 from, Vector3 dir)
        {
            float room = 6f;
            ReadOnlySpan<RaycastHit> hits = SwingRayHits.Sphere(from, 0.2f, dir, 6f, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit hit = hits[i];
                Collider c = hit.collider;
                if (c == null || hit.distance <= 0f) continue;
                if (_motor != null && c.transform.IsChildOf(_motor.transform)) continue;
                if (_set != null && c.transform.IsChildOf(_set)) continue;
                if (c.GetComponentInParent<SwingActor>() != null) continue;
                room = Mathf.Min(room, hit.distance);
            }
            return room;
        }

        /// <summary>
        /// When something lies between the subject and the camera, the camera moves in to 12 cm
        /// short of it, but never closer than 0.4 m to the subject.
        /// </summary>
        Vector3 Clear(Vector3 subject, Vector3 eye)
        {
            Vector3 dir = eye - subject;
            float dist = dir.magnitude;
            if (dist < 0.05f) return eye;
            dir /= dist;
            ReadOnlySpan<RaycastHit> hits = SwingRayHits.Sphere(subject, 0.14f, dir, dist, -1, QueryTriggerInteraction.Ignore);
            float free = dist;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit hit = hits[i];
                Collider c = hit.collider;
                if (c == null || hit.distance <= 0f) continue;
                if (_motor != null && c.transform.IsChildOf(_motor.transform)) continue;
                if (_set != null && c.transform.IsChildOf(_set)) continue;
                if (c.GetComponentInParent<SwingActor>() != null) continue;
                free = Mathf.Min(free, hit.distance);
            }
            // The eye is kept unless something was hit short of it.
            if (!(free < dist)) return eye;
            return subject + dir * Mathf.Max(0.4f, free - 0.12f);
        }

        /// <summary>
        /// Starts near the door, 1.7 m up, and pushes to just behind the guest's eye, narrowing
        /// from 48 to 40 degrees, onto the seated man's head.
        /// </summary>
        SwingCutscene.Shot DriveIn(float at, float len)
        {
            Vector3 head = SharkHead();
            Vector3 toHim = head - _hisEye;
            toHim.y = 0f;
            toHim = toHim.sqrMagnitude > 0.0001f ? toHim.normalized : _sofaFace;
            Vector3 eye = Clear(_hisEye, _doorAt + toHim * 0.45f + Vector3.up * 1.7f);
            Vector3 eyeTo = Clear(head, _hisEye + toHim * 0.35f);
            Vector3 look = head - Vector3.up * 0.18f;
            return new SwingCutscene.Shot
            {
                at = at, len = len, eye = eye, eyeTo = eyeTo, look = look, lookTo = head - Vector3.up * 0.1f,
                fov = 48f, fovTo = 40f, aperture = 4f, focusOn = SharkHead, hand = 0.25f, ease = 1f, easeOut = true, note = "IN",
            };
        }

        /// <summary>
        /// A shot over the other person's shoulder: 1.6 m back along the line between heads from
        /// the subject, offset to the chosen side, pushing in by `push`.
        /// </summary>
        SwingCutscene.Shot Single(float at, float len, bool onHim, float fov, float push, string note, float fovTo = -1f, float lift = 0f)
        {
            Line(out Vector3 along, out Vector3 side);
            Func<Vector3> subj = onHim ? new Func<Vector3>(SharkHead) : new Func<Vector3>(HimHead);
            Vector3 head = subj();
            Vector3 back = onHim ? along : -along;
            Vector3 eye = Clear(head, head + back * 1.6f + side * (onHim ? 0.75f : 0.95f) + Vector3.up * (0.03f + lift));
            Vector3 eyeTo = Clear(head, eye + (head - eye).normalized * push);
            Vector3 look = head - Vector3.up * 0.13f;
            return new SwingCutscene.Shot
            {
                at = at, len = len, eye = eye, eyeTo = eyeTo, look = look, lookTo = look, fov = fov, fovTo = fovTo,
                aperture = 2.8f, focusOn = subj, lookOn = () => subj() - Vector3.up * 0.13f, hand = 0.1f, ease = 1f, note = note,
            };
        }

        /// <summary>
        /// A close shot on the ember, from the guest's side of the line.
        /// </summary>
        SwingCutscene.Shot Insert(float at, float len, string note)
        {
            Line(out Vector3 along, out Vector3 side);
            Vector3 tip = _tip != null ? _tip.position : SharkHead() - Vector3.up * 0.5f;
            Vector3 eye = Clear(tip, tip + along * 0.5f + side * 0.22f + Vector3.up * 0.12f);
            Func<Vector3> onTip = () => _tip != null ? _tip.position + Vector3.up * 0.04f : tip;
            return new SwingCutscene.Shot
            {
                at = at, len = len, eye = eye, eyeTo = Clear(tip, eye + (tip - eye).normalized * 0.06f), look = tip, lookTo = tip,
                fov = 30f, aperture = 1.8f, focusOn = onTip, lookOn = onTip, hand = 0.08f, ease = 1f, note = note,
            };
        }

        /// <summary>
        /// A shot of the seated man from further round the chosen side, pushing in by 0.25 m.
        /// </summary>
        SwingCutscene.Shot Turned(float at, float len, float fov, float fovTo, string note)
        {
            Line(out Vector3 along, out Vector3 side);
            Vector3 head = SharkHead();
            Vector3 eye = Clear(head, head + along * 1.05f + side * 1.25f + Vector3.up * 0.02f);
            Vector3 eyeTo = Clear(head, eye + (head - eye).normalized * 0.25f);
            Vector3 look = head - Vector3.up * 0.1f;
            return new SwingCutscene.Shot
            {
                at = at, len = len, eye = eye, eyeTo = eyeTo, look = look, lookTo = look, fov = fov, fovTo = fovTo,
                aperture = 2.8f, focusOn = SharkHead, lookOn = () => SharkHead() - Vector3.up * 0.1f, hand = 0.1f, ease = 1f, note = note,
            };
        }

        /// <summary>
        /// Tries angles from 40 degrees down to square on, and for each angle the farthest spot
        /// from 3.6 m in that has a clear view of both heads and their midpoint. It keeps the spot
        /// needing the narrowest lens. With none found, the camera goes 2.2 m out on the side,
        /// pulled in if blocked.
        /// </summary>
        SwingCutscene.Shot Two(float at, float len, string note)
        {
            Line(out Vector3 along, out Vector3 side);
            Vector3 shark = SharkHead();
            Vector3 him = HimHead();
            Vector3 mid = (shark + him) * 0.5f;
            Vector3 look = mid - Vector3.up * 0.22f;
            Vector3 eye = Vector3.zero;
            float best = 999f;
            float turn = Vector3.Dot(Vector3.Cross(side, along), Vector3.up) > 0f ? 1f : -1f;
            foreach (float angle in new[] { 40f, 30f, 20f, 0f })
            {
                foreach (float dist in new[] { 3.6f, 3.1f, 2.6f, 2.1f })
                {
                    Vector3 spot = mid + Quaternion.AngleAxis(angle * turn, Vector3.up) * side * dist + Vector3.up * 0.1f;
                    if (Blocked(mid, spot) || Blocked(shark, spot) || Blocked(him, spot)) continue;
                    float fov = FovFor(spot, look, shark, him);
                    if (fov < best)
                    {
                        best = fov;
                        eye = spot;
                    }
                    break;
                }
            }
            if (best > 900f)
            {
                eye = Clear(mid, mid + side * 2.2f);
                best = FovFor(eye, look, shark, him);
            }
            // The lens is kept within 36–68 degrees.
            float lens = Mathf.Clamp(best, 36f, 68f);
            Log($"the couch: two-shot {note} from {Vector3.Distance(eye, mid):0.0} m, {Vector3.SignedAngle(side, eye - mid, Vector3.up):0} deg off square, lens {lens:0}");
            return new SwingCutscene.Shot
            {
                at = at, len = len, eye = eye, eyeTo = eye + (look - eye).normalized * 0.1f, look = look, lookTo = look,
                fov = lens, aperture = 6f, hand = 0.1f, note = note,
            };
        }

        /// <summary>
        /// The same filters as Room, but any other hit counts as blocked.
        /// </summary>
        bool Blocked(Vector3 a, Vector3 b)
        {
            Vector3 d = b - a;
            float dist = d.magnitude;
            if (dist < 0.05f) return false;
            ReadOnlySpan<RaycastHit> hits = SwingRayHits.Sphere(a, 0.12f, d / dist, dist, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit hit = hits[i];
                Collider c = hit.collider;
                if (c == null || hit.distance <= 0f) continue;
                if (_motor != null && c.transform.IsChildOf(_motor.transform)) continue;
                if (_set != null && c.transform.IsChildOf(_set)) continue;
                if (c.GetComponentInParent<SwingActor>() != null) continue;
                return true;
            }
            return false;
        }

        /// The vertical field of view that keeps both heads in a 16:9 frame.
        static float FovFor(Vector3 eye, Vector3 look, Vector3 a, Vector3 b)
        {
            Vector3 ahead = look - eye;
            ahead.y = 0f;
            ahead.Normalize();
            float half = 0f;
            foreach (Vector3 p in new[] { a, b })
            {
                Vector3 to = p - eye;
                to.y = 0f;
                float dist = Mathf.Max(0.3f, to.magnitude);
                half = Mathf.Max(half, Vector3.Angle(ahead, to) + Mathf.Atan(0.85f / dist) * Mathf.Rad2Deg);
            }
            half = Mathf.Min(half, 80f);
            return 2f * Mathf.Atan(Mathf.Tan(half * Mathf.Deg2Rad) / (16f / 9f)) * Mathf.Rad2Deg;
        }

        SwingCutscene.Shot Down(float at, float len, string note)
        {
            Line(out Vector3 along, out Vector3 side);
            // The fall shot is built around his mark, 0.95 m up, from behind him and to the chosen
            // side; it follows the body a third of the way from head to feet.
            Vector3 chest = _hisMark + Vector3.up * 0.95f;
            Vector3 eye = Clear(chest, chest - along * 2.3f + side * 0.9f + Vector3.up * 0.3f);
            Func<Vector3> onHim = () => _him != null ? Vector3.Lerp(_him.Head, _him.Feet, 0.3f) : chest;
            return new SwingCutscene.Shot
            {
                at = at, len = len, eye = eye, eyeTo = Clear(chest, eye + (chest - eye).normalized * 0.2f),
                look = chest + Vector3.up * 0.3f, lookTo = chest, fov = 40f, aperture = 3.5f, lookOn = onHim, focusOn = onHim,
                hand = 0.1f, ease = 1f, note = note,
            };
        }

        /// <summary>
        /// Where the gun should be before it is drawn: along the line from his head to the guest's
        /// neck, with the aim raised 0.45 m when he is standing. `across` points to the camera side
        /// of the line.
        /// </summary>
        void GunAt(bool accept, out Vector3 gun, out Vector3 aim, out Vector3 across)
        {
            Line(out Vector3 along, out Vector3 side);
            Vector3 from = SharkHead() + (accept ? Vector3.up * 0.45f : Vector3.zero);
            Vector3 target = _hisMark + Vector3.up * 1.45f;
            aim = target - from;
            aim = aim.sqrMagnitude > 0.0001f ? aim.normalized : -_sofaFace;
            Vector3 flat = new Vector3(aim.x, 0f, aim.z).normalized;
            Vector3 right = new Vector3(flat.z, 0f, -flat.x);
            gun = from + aim * 0.55f - Vector3.up * 0.26f + right * 0.12f;
            across = Vector3.Cross(Vector3.up, flat).normalized;
            if (Vector3.Dot(across, side) < 0f) across = -across;
        }

        Vector3 HimNeck()
        {
            if (_him == null || !_him.enabled) return _hisMark + Vector3.up * 1.45f;
            return NeckOf(_him);
        }

        float RoomySide(Vector3 at, Vector3 axis)
        {
            return Room(at, axis) >= Room(at, -axis) ? 1f : -1f;
        }

        /// <summary>
        /// Until the gun appears, the camera frames the expected spot. Once drawn, the eye and look
        /// follow the gun every frame, staying on the roomier side of the barrel.
        /// </summary>
        SwingCutscene.Shot Gun(float at, float len, bool accept, string note)
        {
            GunAt(accept, out Vector3 gun0, out Vector3 aim0, out Vector3 across0);
            float sgn = RoomySide(gun0, across0);
            Func<bool> drawn = () => _gunDrawn && _dartGun != null && _dartGun.gameObject.activeInHierarchy;
            Func<Vector3> gunNow = () => drawn() ? _dartGun.position : gun0;
            Func<Vector3> aimNow = () => drawn() ? _dartGun.forward : aim0;
            Func<Vector3> eyeOn = () =>
            {
                Vector3 g = gunNow();
                Vector3 aim = aimNow();
                Vector3 flat = new Vector3(aim.x, 0f, aim.z);
                flat = flat.sqrMagnitude > 0.0001f ? flat.normalized : new Vector3(aim0.x, 0f, aim0.z).normalized;
                Vector3 side = Vector3.Cross(Vector3.up, flat);
                if (Vector3.Dot(side, across0 * sgn) < 0f) side = -side;
                return g + aim * 0.62f + side * 0.24f + Vector3.up * 0.06f;
            };
            Func<Vector3> lookOn = () => Vector3.Lerp(gunNow(), SharkHead(), 0.4f);
            Vector3 eye = eyeOn();
            Log($"the couch: THE GUN from {eye:0.00} on {gun0:0.00} (side {sgn:+0;-0})");
            return new SwingCutscene.Shot
            {
                at = at, len = len, eye = eye, eyeTo = eye, look = lookOn(), lookTo = lookOn(), eyeOn = eyeOn, lookOn = lookOn,
                fov = 33f, aperture = 2.2f, focusOn = () => gunNow() + aimNow() * 0.12f, hand = 0.03f, note = note,
            };
        }

        /// <summary>
        /// A close shot on the guest's neck from in front of him, on the roomier side. It is pulled
        /// in to fit the room, between 0.5 m and about 0.88 m, and follows the neck as he falls.
        /// </summary>
        SwingCutscene.Shot Neck(float at, float len, bool accept, string note)
        {
            Vector3 neck = HimNeck();
            Vector3 facing = _him != null ? _him.transform.forward : -_sofaFace;
            facing.y = 0f;
            facing = facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector3.forward;
            Vector3 across = new Vector3(facing.z, 0f, -facing.x);
            float sideSign = RoomySide(neck, across);
            Func<Vector3> neckNow = HimNeck;
            Vector3 off = facing * 0.72f + across * sideSign * 0.5f + Vector3.up * 0.04f;
            float dist = Mathf.Clamp(Room(neck, off.normalized) - 0.15f, 0.5f, off.magnitude);
            off = off.normalized * dist;
            Func<Vector3> eyeOn = () => neckNow() + off;
            Vector3 eye = eyeOn();
            Log($"the couch: THE DART from {eye:0.00} on his neck {neck:0.00} (facing {facing:0.00}, {dist:0.00} m off)");
            return new SwingCutscene.Shot
            {
                at = at, len = len, eye = eye, eyeTo = eye, look = neck, lookTo = neck, eyeOn = eyeOn, lookOn = neckNow,
                fov = 38f, aperture = 2.6f, focusOn = neckNow, hand = 0.03f, note = note,
            };
        }

        /// <summary>
        /// A side-on shot of the run from the roomier side, 1.6–3.6 m out. Its look drifts from the
        /// midpoint of the run to the window.
        /// </summary>
        SwingCutscene.Shot Run(float at, float len, bool accept, string note)
        {
            RunPath(false, out Vector3 from, out Vector3 to);
            if (_pane != null)
            {
                to = _paneAt - _out * 0.5f;
                to.y = _floorY;
            }
            Vector3 dir = to - from;
            dir.y = 0f;
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : _out;
            Vector3 side = new Vector3(dir.z, 0f, -dir.x);
            Vector3 mid = (from + to) * 0.5f + Vector3.up * 1.15f;
            float room = Room(mid, side);
            float other = Room(mid, -side);
            if (other > room)
            {
                side = -side;
                room = other;
            }
            Vector3 eye = Clear(mid, mid + side * Mathf.Clamp(room - 0.35f, 1.6f, 3.6f) - dir * 0.9f + Vector3.up * 0.1f);
            Vector3 win = _pane != null ? _paneAt : to + dir;
            Func<Vector3> lookOn = () => _shark != null ? Vector3.Lerp(_shark.Head - Vector3.up * 0.35f, win, 0.35f) : win;
            return new SwingCutscene.Shot
            {
                at = at, len = len, eye = eye, eyeTo = eye + dir * 0.25f, look = Vector3.Lerp(mid, win, 0.4f), lookTo = win,
                fov = 50f, aperture = 5f, lookOn = lookOn, focusOn = () => _shark != null ? _shark.Head : win, hand = 0.25f, note = note,
            };
        }

        float OutsideSide(Vector3 at, Vector3 along)
        {
            return Room(at, along) >= Room(at, -along) ? 1f : -1f;
        }

        /// <summary>
        /// A wide shot from 8.2 m to the open side of the window and 1.6 m below, drifting outward
        /// as he flies.
        /// </summary>
        SwingCutscene.Shot Leap(float at, float len, string note)
        {
            Vector3 win = _pane != null ? _paneAt : _hips + _sofaFace * 2f;
            Vector3 side = Vector3.Cross(Vector3.up, _out).normalized;
            Vector3 grip = Grip();
            Vector3 mid = Vector3.Lerp(new Vector3(win.x, _sillY + 1f, win.z), grip - Vector3.up * 1.2f, 0.5f);
            side *= OutsideSide(mid, side);
            Vector3 eye = mid + side * 8.2f + _out * 0.4f - Vector3.up * 1.6f;
            Func<Vector3> lookOn = () =>
            {
                if (_shark == null) return mid;
                return Vector3.Lerp(_shark.Rig != null && _shark.Rig.BoneRoot != null ? _shark.Rig.BoneRoot.position : _shark.Head, mid, 0.45f);
            };
            return new SwingCutscene.Shot
            {
                at = at, len = len, eye = eye, eyeTo = eye + _out * 0.5f, look = mid, lookTo = mid + _out * 1.5f,
                fov = 46f, aperture = 8f, lookOn = lookOn, focusOn = () => _shark != null ? _shark.Head : mid, hand = 0.25f, note = note,
            };
        }

        /// <summary>
        /// Looks up from 2.9 m below the rung, 4.6 m to the open side, as he catches it.
        /// </summary>
        SwingCutscene.Shot CatchShot(float at, float len, string note)
        {
            Vector3 side = Vector3.Cross(Vector3.up, _out).normalized;
            Vector3 grip = Grip();
            side *= OutsideSide(grip - Vector3.up * 1.5f, side);
            Vector3 eye = grip + side * 4.6f - _out * 1.1f - Vector3.up * 2.9f;
            Func<Vector3> lookOn = () => Vector3.Lerp(Grip(), _shark != null ? _shark.Head : Grip(), 0.35f) - Vector3.up * 0.5f;
            return new SwingCutscene.Shot
            {
                at = at, len = len, eye = eye, eyeTo = eye + side * 0.4f - Vector3.up * 0.3f, look = lookOn(), lookTo = lookOn(),
                fov = 50f, aperture = 6f, lookOn = lookOn, focusOn = () => _shark != null ? _shark.Head : Grip(), hand = 0.3f, note = note,
            };
        }

        /// <summary>
        /// Built only by PlanShots.
        /// </summary>
        SwingCutscene.Shot Out(float at, float len, string note)
        {
            Line(out Vector3 along, out Vector3 side);
            Vector3 chest = _hisMark + Vector3.up * 0.85f;
            Vector3 eye = Clear(chest, chest - along * 0.95f + side * 0.35f);
            Vector3 win = _pane != null ? _paneAt : _hips + _sofaFace * 2f;
            return new SwingCutscene.Shot
            {
                at = at, len = len, eye = eye, eyeTo = eye + Vector3.up * 0.04f, look = win, lookTo = win + _out * 6f + Vector3.up * 2f,
                fov = 50f, aperture = 7f, hand = 0.5f, note = note, lookOn = () => _shark != null ? _shark.Head : win,
            };
        }

        /// The set's cameras as planned: note, eye, eye to, look, lens.
        internal List<(string, Vector3, Vector3, Vector3, float)> PlanShots()
        {
            var shots = new List<SwingCutscene.Shot>
            {
                DriveIn(0f, 4f),
                Single(0f, 4f, true, 28f, 0.08f, "SINGLE ON HIM"),
                Single(0f, 4f, false, 30f, 0.05f, "SINGLE ON THE GUEST"),
                Two(0f, 4f, "TWO"),
                Out(0f, 4f, "OUT"),
            };
            var plan = new List<(string, Vector3, Vector3, Vector3, float)>();
            foreach (SwingCutscene.Shot s in shots)
                plan.Add((s.note, s.eye, s.eyeTo, s.lookOn != null ? s.lookOn() : s.look, s.fov));
            return plan;
        }

        // ── Helpers ──

        static float FloorUnder(Vector3 above, float fallback)
        {
            if (Physics.Raycast(above + Vector3.up * 0.4f, Vector3.down, out RaycastHit hit, 2.5f, -1, QueryTriggerInteraction.Ignore))
                return hit.point.y;
            return fallback - 0.45f;
        }

        static Material Mat(string name, Color c, float metal, float gloss)
        {
            var m = new Material(Shader.Find("Standard")) { name = name + " (couch)", color = c };
            m.SetFloat("_Metallic", metal);
            m.SetFloat("_Glossiness", gloss);
            return m;
        }

        /// <summary>
        /// Each renderer's own state is recorded, so restoring leaves off those that were already
        /// off.
        /// </summary>
        void HideHim(bool hide)
        {
            if (_motor == null) return;
            if (hide)
            {
                _hide = _motor.GetComponentsInChildren<Renderer>(true);
                _hideWas = new bool[_hide.Length];
                for (int i = 0; i < _hide.Length; i++)
                {
                    _hideWas[i] = _hide[i] != null && _hide[i].enabled;
                    if (_hide[i] != null) _hide[i].enabled = false;
                }
                SwingCutscene.HidesHim = true;
                return;
            }
            if (_hide != null)
            {
                for (int i = 0; i < _hide.Length; i++)
                {
                    if (_hide[i] != null) _hide[i].enabled = _hideWas[i];
                }
            }
            _hide = null;
            SwingCutscene.HidesHim = false;
        }

        /// <summary>
        /// Pending Invokes are cancelled first, so delayed glass, helicopter or gun moves don't run
        /// against a destroyed set. The helicopter is unparented before the set is destroyed, so it
        /// stays in the world. Strike does not change the phase; callers set it.
        /// </summary>
        void Strike()
        {
            CancelInvoke();
            if (_hide != null) HideHim(false);
            if (_chopper != null && _chopper.plan != SwingStoryDamChopper.Plan.Escape)
                _chopper.Escape(_out.sqrMagnitude > 0.1f ? _out : Vector3.forward);
            if (_chopper != null) _chopper.transform.SetParent(null, true);
            _chopper = null;
            if (_set != null) Object.Destroy(_set.gameObject);
            _set = null;
            _shark = null;
            _him = null;
            _sharkSeat = null;
            _himHurt = null;
            _ladder = null;
            _tip = null;
            _cigar = null;
            _dart = null;
            _dartGun = null;
            _dive = null;
            _posing = false;
            _move = null;
            _moveDone = null;
            _moveCues.Clear();
            _hisMove = null;
            _aimW = _aimTo = 0f;
            _gunInHand = false;
            _reaching = false;
            _hangT = 0f;
            _exit = Exit.None;
            _gunDrawn = false;
            _clenched = false;
            _sideSign = 0;
            _puffW = 0f;
            _puffTo = 0f;
            _exhaleT = -1f;
            _haze = null;
            _plume = null;
            _sirenT = -1f;
            _dartT = -1f;
            _sirenLight = null;
            _horn = null;
            _voice = null;
            _ember = null;
            _lights.Clear();
            _c1.Close();
            _c2.Close();
        }

        static void Log(string s)
        {
            Debug.Log("[SWING] couch · " + s);
        }
    }
}
