/*
 * Runs one story job on a sealed dam wing: it keeps a chosen music take in step with the film
 * clock, counts down a charge, guides the player through sealed doors, and stages the call film
 * and the dart shot. The current story part in _part drives most choices: BeamWant reads it to
 * pick the score, RetryOut and the cut lesson check it, and the film and title-card callbacks
 * check it again before moving on. ChargeBegin must run before StepCharge, which advances its
 * timers each frame and hands off to Arm and then, if the clock runs out, to Blow. MakeProps must
 * build the gun and dart before Fire launches the dart, which StepDart then carries to his neck.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    [DefaultExecutionOrder(250)]
    public sealed partial class SwingStoryTurn : MonoBehaviour
    {
        // ---- TAKE ONE: RACE THE BEAM ---------------------------------------
        public static int BeamTake;

        /// <summary>
        /// Base clip name; BeamClip adds "_b" when BeamTake is 1 and "_a" for any other value.
        /// </summary>
        const string MusicBeam = "turn_beam";
        const float BeamHitIn = 8.4f;
        const float BeamIn = 1f;
        /// <summary>
        /// Allowed drift in seconds between the music and the film before BeamKeep seeks again;
        /// after BHit it loosens to 0.3 s.
        /// </summary>
        const float BeamTight = 0.1f;
        /// <summary>
        /// _beamCued is set only while the part is Beam. _beamHit latches once the film passes BHit
        /// with the beam score playing. BeamWant clears both in any part other than Beam, Float or
        /// Black.
        /// </summary>
        bool _beamCued;
        bool _beamHit;

        public static bool FromWayOut;

        // ---- THE CHARGE ----------------------------------------------------
        private const string ClockKey = "turn.charge";
        /// <summary>
        /// Both are Time.time stamps: the next beep from the charge itself, and the next extra beep
        /// by the camera once under 10 s.
        /// </summary>
        float _beepAt;
        float _earAt;
        /// <summary>
        /// Armed means the countdown is running. Locked means the wing's seals are shut. Blown
        /// stays set after Blow, until ChargeBegin runs again.
        /// </summary>
        bool _armed;
        bool _locked;
        bool _blown;
        /// <summary>
        /// Static, so the cut lesson stays learned across retries; FreshCharge resets it when play
        /// starts.
        /// </summary>
        static bool _cutTaught;
        Lesson _lesson;

        // ---- THE DART ------------------------------------------------------
        Transform _gun;
        Transform _dart;
        TrailRenderer _trail;
        Vector3 _dartFrom;
        Vector3 _gunGrip;
        Vector3 _dartHit;
        Vector3 _dartLine;
        const float DartFlight = 0.12f;
        const float DartLead = 0.08f;
        const float DartBlack = 0.35f;
        const float DartRoll = 540f;
        Vector3 manHead0;
        Vector3 toHim0;
        Vector3 rH0;
        Light _key;

        // ---- THE BEATS -----------------------------------------------------
        const float BWalk = 0f;
        const float BGlass = 5f;
        const float BLever = 11f;
        /// <summary>
        /// The beats are film-clock seconds. BButton is where the beam take's time zero sits: at
        /// film time 20 the music should be at 6.4 s.
        /// </summary>
        const float BButton = 13.6f;
        const float BWind = 15.8f;
        const float BHit = 22f;
        const float BArc = 25f;
        const float BHeld = 27.6f;
        const float BShadow = 32.6f;
        const float BQuiet = 37.2f;
        const float BWhite = 40.6f;
        const float BEnd = 41.6f;
        const float BBlow = 36.4f;
        int _surge;
        float _sparkNext;
        float _wispNext;
        float _beamT;
        /// <summary>
        /// White flash strength: Blow sets 0.9, StepCharge fades it, and RetryOut zeroes it.
        /// </summary>
        float _red;
        float _white;
        float _pulse;
        float _beatNext;
        AudioSource _heart;
        AudioClip _heartClip;
        static Texture2D _vignette;

        // ---- THE BLAST AND THE SEA HALL ------------------------------------
        const float BlastGo = 0.75f;
        const float BlastShock = 1.15f;
        const float BlastSlow = 0.25f;
        const float BlastWebs = 1.28f;
        const float BlastBreak = 1.75f;
        const float BlastGives = 1.86f;
        const float BlastSwamp = 2.42f;
        const float UnderAt = 2.8f;
        const float JetSpeed = 13.5f;
        const float JetLife = 0.55f;
        const float HallU = 45f;
        const float HallArchY = 1.9f;
        const float HallR = 3.5f;
        const float BreakV = 61f;
        const float BreakPhi = 140f;
        Mesh _finMesh;
        Mesh _finJaw;
        Material _finMat;
        Material _finJawMat;
        SwingActor _standIn;
        Vector3 _floatAt;
        Vector3 _filmEar;
        Vector3 _floatC;
        Vector3 _floatHome;
        Vector3 _drift;
        Vector3 _faceAt;
        bool _floating;
        bool _inSea;
        bool _faceLit;
        bool _blastAsked;
        float _seaTop;
        float _seaBed;
        float _flood;
        Vector3 _hO;
        Vector3 _hU;
        Vector3 _hV;
        float _hallFloor;
        Vector3 _breakAt;
        Vector3 _breakIn;
        float _jetClock;
        float _jetNext;
        Mesh _jetMesh;
        Mesh _floodMesh;
        Material _jetMat;
        Material _floodMat;
        Material _shardMat;
        Material _bubbleMat;
        MaterialPropertyBlock _floodMpb;
        int _websDone;
        ParticleSystem _bubbles;
        float _breathAtF;
        SwingCutscene.Shot _chargeShot;
        Func<Vector3> _him;
        Func<Vector3> _hisFace;
        Func<Vector3> _faceEye;
        Func<Vector3> _lightOn;
        Func<Vector3> _lightEye;
        Vector3 _chestAt;
        Vector3 _handAt;
        Light _glow;
        float _glowPulse;
        float _beatAtF;
        float _beatRateF;
        const float LightLen = 5.2f;
        const float LightPulse = 2.4f;
        const float FloatFade = 2.2f;
        const float SeaDrag = 1.5f;
        static Texture2D _jetTex;

        // ---- THE SCORE -----------------------------------------------------
        const string MusicDrone = "turn_drone";
        const string MusicDread = "turn_dread";
        const float FloatEpicTop = 34f;
        string _floatMusic;
        const float DeskMan = 8.7f;
        Score _score;
        Part _sndPart;
        bool _sndOn;
        bool _woke;
        bool _sndWind;
        bool _sndBrown;
        bool _floatCued;
        bool _bubbled;
        bool _hallGave;
        int _sndSurge;
        int _hallBursts;
        float _filterAt;
        float _breathAt;
        float _eagleAt;
        float _rumbleAt;
        float _megAt;
        float _breathNext;
        float _sinkAt;
        float _hallBurstAt;
        float _floatEnd;
        float _finAny;
        Func<Vector3, string> _stepUnder;

        // ---- THE EYES ------------------------------------------------------
        const float VisibleDoubleImage = 0.0015f;
        const float EyesLen = 7.4f;
        const float EyesShut = 0.35f;
        const float EyesCleared = 4.4f;
        const string EyesFade = "THE TURN · under";
        bool _eyesOn;
        bool _eyesBreathed;
        bool _eyesLensTaken;
        int _eyesBreath;
        float _eyesBeatAt;
        float _eyesMax0;
        float _eyesVig0;
        Vector3 _eyesEye;
        EyesSeen _seen;
        SwingCutsceneLens _eyesLens;
        AudioLowPassFilter _eyesEar;
        static Texture2D _lidTex;

        // ---- THE JOB -------------------------------------------------------
        const float U = 6.76f;
        const string Key = "swing.job.turn";
        const string Name = "COME ALONE";
        public const string Ch4Key = "swing.story.ch4";
        static SwingStoryTurn _it;
        static SwingJobs.Job _job;
        Part _part;
        float _partT;
        bool _hero;
        bool _test;
        bool _bridgeSaid;
        bool _pierSaid;
        bool _doorOpened;
        bool _picAsked;
        bool _grantDone;
        bool _panelCut;
        bool _blockedWheel;
        int _warmed;
        float _strainNext;
        float _crackNext;
        float _islandAt;
        float _panelHeat;
        float _sparkAt;
        const string RoomWord = "NOT ENOUGH ROOM";
        bool _island;
        SwingPlayerMotor _motor;
        SwingInput _input;
        SwingProceduralRig _rig;
        float _findAt;
        SwingCutscene _film;
        Transform _set;
        SwingActor _man;
        SwingActor _bridgeMan;
        SwingActor _pierMan;
        GameObject _cage;
        SwingLaserCuttable _cut;
        Func<int, bool> _refuse;
        bool _held;
        Renderer[] _hide;
        bool[] _hideWas;
        string[] _cardLines;
        Color _cardC;
        const float CardLen = 5.2f;

        /// <summary>
        /// Example: BeamTake 1 gives "turn_beam_b", and 0 or 2 give "turn_beam_a".
        /// </summary>
        static string BeamClip { get { return MusicBeam + (BeamTake == 1 ? "_b" : "_a"); } }

        void BeamCued()
        {
            // Only a cue during the Beam part counts, so a late cue from another part cannot latch
            // the take.
            if (_part == Part.Beam) _beamCued = true;
        }

        /// <summary>
        /// Returns the score the music should play, given the wanted one and the film time ft, and
        /// latches _beamHit when the beat is reached.
        /// </summary>
        Score BeamWant(Score want, float ft)
        {
            switch (_part)
            {
                case Part.Beam:
                    // Until the take is cued the normal choice stands, so the beam never starts on
                    // its own.
                    if (!_beamCued) return want;
                    // The hit latches only if the beam score is actually playing by BHit (22 s).
                    if (ft >= BHit && _score == Score.Beam) _beamHit = true;
                    // Once cued, the beam holds from film time 0. After the hit it holds even when
                    // ft goes negative.
                    if (ft >= 0 || _beamHit) return Score.Beam;
                    return want;
                case Part.Float:
                case Part.Black:
                    // In the float and blackout parts the beam carries on only if it reached the
                    // hit and its cue still reports a time.
                    if (_score != Score.Beam || !_beamHit || SwingMusic.CueTime < 0) return want;
                    return Score.Beam;
                default:
                    // Any other part drops the take, so the next Beam part must be cued again.
                    _beamCued = _beamHit = false;
                    return want;
            }
        }

        /// <summary>
        /// Cues the chosen take under the job's key, then forces a seek so the music starts at the
        /// film's current offset.
        /// </summary>
        void BeamOn(float ft)
        {
            SwingMusic.CueTakes(Key, 1f, BeamTight, true, new[] { BeamClip });
            BeamKeep(ft, true);
        }

        // Seeks the take back onto the beat when it has drifted.
        void BeamKeep(float ft, bool now = false)
        {
            // No syncing before the film runs or from BQuiet (37.2 s) on.
            if (ft < 0 || ft >= BQuiet) return;
            float a = ft - BButton;
            // Before BButton the take is not yet due, so nothing is sought.
            if (a < 0) return;
            float b = SwingMusic.CueTime;
            // Example: at ft 15 the target is 1.4 s; if the music is at 1.55 s the 0.15 s gap
            // exceeds 0.1 and it seeks. A negative CueTime only seeks when forced.
            if (now || (b >= 0 && Mathf.Abs(b - a) > (ft < BHit ? BeamTight : 0.3f)))
                SwingMusic.CueSeek(a, Key);
        }

        /// <summary>
        /// Resets the static lesson flag at the start of each play session, which matters when
        /// static fields survive between runs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void FreshCharge()
        {
            _cutTaught = false;
        }

        /// <summary>
        /// Starts the countdown at ChargeSeconds or 10 s, whichever is larger. A fresh start arms
        /// at +0.9 s and seals at +1.4 s. A retry seals at once, is already locked, and arms at
        /// +0.5 s.
        /// </summary>
        void ChargeBegin(bool fresh)
        {
            _blown = false;
            _armed = false;
            _bombLeft = Mathf.Max(10f, ChargeSeconds);
            float t = Time.time;
            if (fresh)
            {
                _locked = false;
                _armAt = t + 0.9f;
                _lockAt = t + 1.4f;
            }
            else
            {
                SwingDam.ApexSeals(true, true);
                _locked = true;
                _lockAt = -1;
                _armAt = t + 0.5f;
            }
            // The charge goes to stage 1; Arm moves it to 2 and Blow to 0.
            SwingDam.ApexBomb(1);
            // One Lesson component is added and then reused on every retry.
            if (_lesson == null) _lesson = gameObject.AddComponent<Lesson>();
        }

        /// <summary>
        /// Logs the time left only if the clock was running. Setting both timers to -1 marks them
        /// as not pending, so StepCharge ignores them.
        /// </summary>
        void ChargeEnd()
        {
            if (_armed)
                Log("in time: into the sea hall with " + _bombLeft.ToString("0.0") + " s on the charge");
            _armed = false;
            _armAt = _lockAt = -1f;
        }

        private void Arm()
        {
            _armed = true;
            Vector3 at = SwingDam.ApexBombAt;
            SwingDam.ApexBomb(2);
            SwingSfx.Scene("grenade_lever", at, 1f, 8f, 22000f);
            SwingSfx.Scene("relay_clunk", at, 0.9f, 10f, 22000f);
            SwingDam.ApexBombBeep();
            _beepAt = Time.time + 1f;
            _earAt = 0f;
            Log("the charge armed by his chamber: " + _bombLeft.ToString("0") + " s");
        }

        /// <summary>
        /// Returns true when the charge has no further say this frame: blown, player dead, job
        /// retrying, or blown just now. It returns false while the clock is idle, paused or still
        /// running.
        /// </summary>
        bool StepCharge(Vector3 me, float dt)
        {
            if (_blown)
            {
                // Fades on unscaled time at 1.2 per second, so 0.9 clears in 0.75 s even under
                // slowed time.
                if (_white > 0) _white = Mathf.Max(0f, _white - Time.unscaledDeltaTime * 1.2f);
                return true;
            }
            if (SwingPlayerDamage.Dead || SwingJobs.Retrying) return true;
            float t = Time.time;
            if (SwingTitleCard.Up || SwingCutscene.Playing)
            {
                // Past a story beat it is not the player's move: the timers
                // wait over a text card or across a film.
                if (!_armed && _armAt >= 0) _armAt += dt;
                if (!_locked && _lockAt >= 0) _lockAt += dt;
                return false;
            }

            // The lock fires once: _locked stops it repeating, and ApexSeals is called with false
            // here where a retry passes true.
            if (!_locked && _lockAt >= 0 && t >= _lockAt)
            {
                _locked = true;
                SwingDam.ApexSeals(true, false);
                Log("the wing locked down: the core's door, the shutter, the hatch");
            }

            if (!_armed)
            {
                // Until the arm time arrives nothing counts down; a negative time means no arming
                // is pending.
                if (_armAt < 0 || t < _armAt) return false;
                Arm();
            }
            // The countdown uses the dt passed in, not Time.time, so the pause above really stops
            // it.
            _bombLeft -= dt;
            if (_bombLeft <= 0) { Blow(me); return true; }

            // The beeps get faster as the clock runs down.
            float step = _bombLeft > 20f ? 1f : _bombLeft > 10f ? 0.5f : 0.25f;
            // Example for the step above: 25 s left beeps every 1 s, 15 s every 0.5 s, and 8 s
            // every 0.25 s.
            if (t >= _beepAt) { _beepAt = t + step; SwingDam.ApexBombBeep(); }
            // Under 10 s, a second beep plays once a second just in front of the camera. With no
            // main camera it plays at his head height.
            if (_bombLeft <= 10f && t >= _earAt)
            {
                _earAt = t + 1f;
                Camera cam = Camera.main;
                SwingSfx.Scene("keycard_beep", cam != null ? cam.transform.position + cam.transform.forward * 0.6f : me + Vector3.up * 1.6f, 0.55f, 4f);
            }
            // The clock turns to the danger colour under 20 s, and its flag is set under 10 s.
            SwingHud.Clock(ClockKey, "THE CHARGE BLOWS IN", Mathf.Max(0f, _bombLeft), _bombLeft < 10f, _bombLeft < 20f ? SwingUI.DangerC : SwingUI.Ink, 2);
            return false;
        }

        /// <summary>
        /// Ends the run: the blast, a white flash, a rumble, a push away from the charge, and the
        /// death.
        /// </summary>
        private void Blow(Vector3 me)
        {
            _blown = true;
            _armed = false;
            _bombLeft = 0f;
            Vector3 at = SwingDam.ApexBombAt;
            Vector3 away = at - me; away.y = 0f;
            float d = away.magnitude;
            // When he stands right on the charge there is no flat direction, so his back, or world
            // forward, is used instead.
            Vector3 away2 = d > 0.01f ? away / d : (_motor != null ? -_motor.transform.forward : Vector3.forward);
            // Within 9 m the blast sits on the charge. Farther out it is placed 6 m from him
            // toward the charge: at 30 m it still goes off beside him.
            SwingAircraft.Detonate(d < 9f ? at + Vector3.up * 0.4f : me + away2 * 6f + Vector3.up * 1.2f, 5f, false, "core_blast");
            SwingDam.ApexBomb(0);

            _white = 0.9f;
            SwingRumble.Pulse(1f, 0.9f, 0.6f, 0, 0);
            Rigidbody rbd = _motor != null ? _motor.GetComponent<Rigidbody>() : null;
            // The throw is 14 m/s away from the charge plus 3.5 up, and only on a body that
            // physics moves.
            if (rbd != null && !rbd.isKinematic) rbd.linearVelocity = -away2 * 14f + Vector3.up * 3.5f;
            SwingPlayerDamage.Drowned("the charge");
            Log("too slow: the charge went off with him " + d.ToString("0") + " m from it; again from THE WAY OUT");
        }

        /// <summary>
        /// Restarts from the way out: the dam is put into its post-escape state, the cage, wheel
        /// and laser cut target are cleared, and the charge starts in retry mode. Once the float,
        /// the cards or the end have begun, nothing is done.
        /// </summary>
        private void RetryOut()
        {
            if (_part == Part.Float || _part == Part.Cards || _part == Part.Off) return;
            if (!SwingDam.ApexPanelBlown) SwingDam.ApexPanelBlow(true);
            SwingDam.ApexClamps(false);
            SwingDam.ApexEmergency(true);
            Uncage();
            ReleaseWheel();
            if (_cut != null) { Destroy(_cut); _cut = null; }
            _white = 0f;
            ChargeBegin(false);
            _crackNext = Time.time + 1.2f;
            Go(Part.Out);
        }

        // Points at the next sealed door and names it, with the prompt to
        // cut through when near.
        private bool StepSeals(Vector3 me)
        {
            int at = SwingDam.ApexSealNext;
            // Nothing to guide before the lock or after the last seal, and the false return says
            // so.
            if (!_locked || at < 0) return false;
            Vector3 T = SwingDam.ApexSealAt(at);
            float d = Vector3.Distance(me, T);
            // The first time the beam works on a seal, the lesson counts as learned and
            // DrawCutLesson stops.
            if (!_cutTaught && SwingDam.ApexSealTaking(at)) { _cutTaught = true; Log("the beam on a sealed door: taught"); }
            // Within 9 m the prompt says to cut if lasers are already selected, and otherwise to
            // pick them on the wheel.
            if (d < 9f)
            {
                if (SwingAbilityWheel.LaserEnabled)
                    SwingHud.Prompt(SwingAsk.Hold(SwingBtn.RT, "LEFT CLICK", "CUT THROUGH", -1f), SwingHud.Pri.Interact);
                else
                    SwingHud.Prompt(SwingAsk.Hold(SwingBtn.LB, "TAB", "PICK LASERS ON THE WHEEL", -1f), SwingHud.Pri.Interact);
            }
            // Near means the seal is within 25 m, in front, and inside the middle 92% of the view.
            // Only then is the marker dropped, so it shows when the seal is off screen or far
            // away.
            bool near = false;
            Camera cam = Camera.main;
            if (cam != null && d < 25f)
            {
                Vector3 v = cam.WorldToViewportPoint(T);
                near = v.z > 0f && v.x > 0.04f && v.x < 0.96f && v.y > 0.04f && v.y < 0.96f;
            }
            if (!near) SwingMarker.Post(T + Vector3.up * 1.7f, SwingDam.ApexSealWord(at), SwingMarker.Kind.Story, null, true);
            return true;
        }

        /// <summary>
        /// The teaching box shows only in the Out part with the wing locked, the charge unblown,
        /// the player within 9 m of the next seal, and no other screen up.
        /// </summary>
        private void DrawCutLesson()
        {
            if (_cutTaught || _part != Part.Out || !_locked || _blown || _motor == null) return;
            if (!SwingHud.Play || SwingCutscene.Playing || SwingTitleCard.Up || SwingPlayerDamage.Dead || SwingAbilityWheel.Open) return;
            int at = SwingDam.ApexSealNext;
            if (at < 0 || Vector3.Distance(_motor.transform.position, SwingDam.ApexSealAt(at)) > 9f) return;
            // With lasers selected one step is shown; otherwise the wheel step comes first.
            if (SwingAbilityWheel.LaserEnabled) SwingTeachBox.Draw("CUT THROUGH", SwingAsk.Hold(SwingBtn.RT, "LEFT CLICK", "THE BEAM", -1f), default(SwingAsk), "Only the beam goes through these. Hold it on the door till the piece comes out.");
            else SwingTeachBox.Draw("CUT THROUGH", SwingAsk.Hold(SwingBtn.LB, "TAB", "LASERS", -1f), SwingAsk.Hold(SwingBtn.RT, "LEFT CLICK", "THE BEAM", -1f), "Only the beam goes through these. Hold it on the door till the piece comes out.");
        }

        /// <summary>
        /// Jumps straight to the escape. The part is set to Call first because the card's callback
        /// checks it.
        /// </summary>
        private void BeginAtWayOut()
        {
            Go(Part.Call);
            SwingTitleCard.Cut(null, Name, "FROM  ·  THE WAY OUT", () =>
            {
                // The card takes time, so the part is checked again; if anything moved it on, the
                // setup is skipped.
                if (_part != Part.Call || _motor == null) return;
                OpenDoor();
                SwingDam.ApexLeverPull(true);
                SwingDam.ApexLids(true);
                SwingDam.ApexPodGlassState(0f, 0f);
                SwingDam.ApexPodOpen(true, true);
                SwingDam.ApexBrownout(0.45f);
                // Lasers are granted only if missing and then selected, since the seals need the
                // beam.
                if (!SwingAbilityWheel.StoryHas("LASERS")) SwingAbilityWheel.StoryGive("LASERS");
                SwingAbilityWheel.Reselect("LASERS");
                SwingJobCut.Put(_motor, SwingDam.ApexHold, SwingDam.ApexPodGlass);
                SwingDam.ApexEmergency(true);
                Go(Part.Escape);
                Freed();
                Log("the developer's row: from the way out");
            }, 1.2f);
        }

        /// <summary>
        /// Each voice line and its subtitle comes in two forms, picked by _hero.
        /// </summary>
        private string CallClip { get { return _hero ? "turn_colonel_call" : "turn_shark_call"; } }
        private string CallText { get { return _hero ? "That's the last of them, son. Come to the dam. Come alone." : "That is the last of them. Come to the dam. Alone."; } }
        private string FirstClip { get { return _hero ? "turn_colonel_first" : "turn_shark_first"; } }
        private string FirstText { get { return _hero ? "You did everything I asked, son." : "You did everything I asked."; } }
        private string TurnClip { get { return _hero ? "turn_colonel_turn" : "turn_shark_turn"; } }
        private string TurnText { get { return _hero ? "You think you're the soldier. You're the sample." : "You were the proof it works. I don't need the proof anymore."; } }

        // ============================================================ THE CALL

        static SwingCutscene.Shot Shot(float at, float len, Vector3 eye, Vector3 eyeTo, Vector3 look, float fov, string note, float hand = 0.05f)
        {
            // The look point is also the lookTo point and the focus point, so the aim holds still
            // for the whole shot.
            Vector3 l = look;
            return new SwingCutscene.Shot { at = at, len = len, eye = eye, eyeTo = eyeTo, look = l, lookTo = l, fov = fov, hand = hand, note = note, focusOn = () => l };
        }

        /// <summary>
        /// Returns the flat right-hand direction: forward (0,0,1) gives (1,0,0). A vertical or zero
        /// input falls back to world forward.
        /// </summary>
        static Vector3 RightOf(Vector3 fwd)
        {
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 1e-6f ? fwd.normalized : Vector3.forward;
            return new Vector3(fwd.z, 0f, -fwd.x);
        }

        /// <summary>
        /// Drops the height and normalises; a vertical or zero vector becomes world forward.
        /// </summary>
        static Vector3 FlatDir(Vector3 d)
        {
            d.y = 0f;
            return d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.forward;
        }

        // His head: the real bone when his rig is there, his chest line otherwise.
        private Vector3 HisHead {
            // Without a rig, 1.62 m above his feet is used; without a motor, the world origin.
            get { return _rig != null && _rig.BoneHead != null ? _rig.BoneHead.position : (_motor != null ? _motor.transform.position + Vector3.up * 1.62f : Vector3.zero); }
        }
        /// <summary>
        /// The neck is 0.12 m under the head; the dart aims here.
        /// </summary>
        Vector3 HisNeck() { return HisHead - Vector3.up * 0.12f; }

        /// <summary>
        /// Two shots: his face lit from front-right until 42% of the line has played, then from
        /// behind him up toward the dam until 1.1 s after the line ends. Example: a 4 s line gives
        /// 2.48 s and then 5.9 s.
        /// </summary>
        private void PlayCall()
        {
            var shots = new List<SwingCutscene.Shot>(2);
            var cues = new List<SwingCutscene.Cue>(4);
            var lines = new List<SwingCutscene.Line>(2);
            Vector3 me = _motor.transform.position;
            Vector3 T = SwingDam.BridgeIslandEnd;
            Vector3 along = FlatDir(T - me);
            Vector3 right = RightOf(along);
            float len;
            // Adds the line at 0.8 s and returns its length, which times both cuts.
            SwingJobs.FilmSay(cues, lines, 0.8f, CallClip, Who, CallText, Ink, out len);
            float end = 0.8f + len * 0.42f;
            float C2 = 0.8f + len + 1.1f;
            Vector3 head = me + Vector3.up * 1.6f;

            shots.Add(Shot(0f, end,
                head + along * 3.1f + right * 0.55f, head + along * 2.7f + right * 0.5f, head, FloatEpicTop, "HIM, AT THE BRIDGE", 0.05f));
            cues.Add(new SwingCutscene.Cue { at = 0f, note = "his face lit", act = () => KeyLight(head + along * 2.2f + right * 1.1f + Vector3.up * 0.5f, head, 1.4f) });
            cues.Add(new SwingCutscene.Cue { at = end, note = "key off", act = KeyOff });
            shots.Add(Shot(end, C2 - end,
                me - along * 2.6f + right * 0.75f + Vector3.up * 1.95f,
                me - along * 2.1f + right * 0.7f + Vector3.up * 1.9f,
                T + Vector3.up * 14f, 40f, "THE DAM", 0.05f));

            // On finish, the part moves to ToDam only if it is still Call, so a skip or a change
            // of part is not overridden.
            _film = SwingCutscene.Play("THE TURN · THE CALL", shots, cues, lines, () => head, delegate
            {
                if (_part == Part.Call) Go(Part.ToDam);
            }, null).Fades(0.3f, 0.3f).Exposed();
        }

        /// <summary>
        /// Builds the pistol and dart once, hidden under the set, and keeps them for replays; there
        /// is nothing to build without a set.
        /// </summary>
        private void MakeProps()
        {
            if (_gun != null || _set == null) return;
            _gun = new GameObject("His dart pistol (THE TURN)").transform;
            _gun.SetParent(_set, false);
            SwingGunProp p = SwingGunProp.DartPistol(_gun, false);
            p.root.localScale /= SeaDrag;
            p.SetVisible(true);
            _muzzleLocal = _gun.InverseTransformPoint(p.MuzzleWorld / U);
            // The grip is stored in the gun's own space so it follows the gun as it moves.
            _gunGrip = _gun.InverseTransformPoint(p.RearGripWorld);
            _gun.gameObject.SetActive(false);
            _dart = new GameObject("The dart (THE TURN)").transform;
            _dart.SetParent(_set, false);
            SwingGunProp.DartRound(_dart).localScale /= SeaDrag;
            _dart.gameObject.SetActive(false);
            SwingReplay.Keep(_gun);
            SwingReplay.Keep(_dart);
        }

        /// <summary>
        /// The gun's stored muzzle is used while it is visible. Otherwise it is the actor's muzzle,
        /// and with neither it is the origin.
        /// </summary>
        private Vector3 Muzzle {
            get { return _gun != null && _gun.gameObject.activeInHierarchy ? _gun.TransformPoint(_muzzleLocal) : (_man != null ? _man.Muzzle : Vector3.zero); }
        }

        /// <summary>
        /// Plays the shot, puffs smoke, and starts the dart toward his neck. The hit point stays
        /// 0.15 m short of the neck on the muzzle's side.
        /// </summary>
        private void Fire()
        {
            Vector3 m = Muzzle;
            SwingSfx.Scene("turn_dart_shot", m, 1f, 6f);
            SwingSfx.Scene("pistol_mech", m, 0.35f, 5f);
            // Five puffs leave at speeds from 0.4 to 1.2 along the barrel.
            for (int i = 0; i < 5; i++)
                SwingFire.Wisp(m + UnityEngine.Random.insideUnitSphere * 0.02f,
                    (_gun != null ? _gun.forward : Vector3.forward) * (0.4f + 0.2f * i), 0.05f, 1.2f, 0.85f);
            _dartLine = FlatDir(m - HisNeck());
            _dartHit = HisNeck() + _dartLine * 0.15f;
            if (_dart == null) return;
            _dartFrom = m;
            // The trail is made once and reused; it is cleared before each shot so no old streak
            // links the shots.
            if (_trail == null)
            {
                _trail = new GameObject("THE TURN · the dart's trail").AddComponent<TrailRenderer>();
                _trail.transform.SetParent(_dart, false);
                _trail.time = 0.025f;
                _trail.widthMultiplier = 0.008f;
                _trail.minVertexDistance = 0.01f;
                Material mat = new Material(Shader.Find("Sprites/Default")) { name = "THE TURN dart trail" };
                _trail.sharedMaterial = mat;
                _trail.colorGradient = new Gradient
                {
                    colorKeys = new[] { new GradientColorKey(new Color(1, 0.85f, 0.6f), 0), new GradientColorKey(new Color(1, 0.6f, 0.3f), 1) },
                    alphaKeys = new[] { new GradientAlphaKey(0.45f, 0), new GradientAlphaKey(0f, 1) }
                };
                _trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            _trail.Clear();
            _trail.emitting = true;
            // The dart may still hang on his head bone from an earlier hit, so it is returned to
            // the set with its world pose kept.
            _dart.SetParent(_set, true);
            _dart.gameObject.SetActive(true);
            _dart.position = m;
            _dart.rotation = Quaternion.LookRotation(FlatDir(HisNeck() - m));
            // A _dartT of 0 starts the flight, and -1 means no dart is in the air.
            _dartT = 0f;
        }

        private void StepDart(float dt)
        {
            if (_dartT < 0 || _dart == null) return;
            _dartT += dt;
            // The landing point is worked out each frame because his neck moves during the flight.
            Vector3 end = HisNeck() + FlatDir(_dartFrom - HisNeck()) * 0.15f;
            // The flight lasts 0.12 s, about seven or eight frames at 60 fps. It then lands, stops
            // the trail, sticks to his head bone, and fires the hit sound, beat and rumble.
            if (_dartT >= 0.12f)
            {
                _dartT = -1f;
                _dart.position = end;
                if (_trail != null) _trail.emitting = false;
                if (_rig != null && _rig.BoneHead != null) _dart.SetParent(_rig.BoneHead, true);
                SwingSfx.Scene("turn_dart_hit", end, 1f, 3f);
                SwingSfx.Scene("impact_fabric", end, 0.5f, 3f);
                Beat(0.9f, 0.62f);
                SwingRumble.Pulse(0.3f, 0.6f, 0.2f, 0, 0);
                return;
            }
            Vector3 fly = end - _dartFrom;
            // Moves in a straight line. Rolling at 540 degrees a second, the dart turns about 65
            // degrees by the time it lands.
            Vector3 at = _dartFrom + fly * (_dartT / 0.12f);
            Vector3 d = end - at;
            _dart.position = at;
            if (d.sqrMagnitude > 1e-6f)
                _dart.rotation = Quaternion.LookRotation(d.normalized) * Quaternion.Euler(0f, 0f, _dartT * DartRoll);
        }

        /// <summary>
        /// Stops any flight and hides the dart back under the set, so a later Fire starts clean.
        /// </summary>
        private void DartAway()
        {
            _dartT = -1f;
            if (_dart != null) { _dart.SetParent(_set, true); _dart.gameObject.SetActive(false); }
        }
    }
}
