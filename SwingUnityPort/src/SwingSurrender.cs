using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Giving himself up: a wanted player holds Y on a police officer on foot, puts his
    /// hands up, and the officers who can see him hold him while one walks up and cuffs
    /// him. A mission may claim the arrest (<see cref="Claim"/>); otherwise he's walked to
    /// a parked cruiser and, under a black, the film at the jail releases him with the
    /// stars gone. Where there's no jail he's let go where he stood. Moving, fighting,
    /// firing or being hit before the cuffs calls it off.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class SwingSurrender : MonoBehaviour
    {
        /// <summary>
        /// Scale between opponent anchors and car positions on one side and metres on the other;
        /// values in those units are divided by U.
        /// </summary>
        const float U = 6.76f;
        const float T2 = 3.6f;
        const float FilmLen = 9.6f;
        const float RaiseTime = 0.6f;
        static SwingSurrender _it;

        public static float HoldFor = 1f;
        public static float OfferReach = 8f;
        public static float HoldReach = 66f;
        public static float LedPace = 1.25f;

        static readonly Vector3 UpperUp = new Vector3(0.82f, 0.42f, 0.22f);
        static readonly Vector3 ForeUp = new Vector3(0.1f, 1f, 0.12f);
        static readonly Vector3 PoleUp = new Vector3(1f, -0.3f, 0.1f);
        static readonly Vector3 HandSide = new Vector3(2.9f, -2.3f, -0.3f);
        static readonly Vector3 PoleSide = new Vector3(0.25f, 0f, -1f);
        static readonly Vector3 HandBack = new Vector3(0.5f, -2.1f, -1.25f);
        static readonly Vector3 PoleBack = new Vector3(0.8f, 0.1f, -1f);

        /// <summary>A mission claims the arrest: when it answers true, he stays cuffed and
        /// held where he is until the mission lets him go (<see cref="Release"/>).</summary>
        public static Func<bool> Claim;

        /// <summary>Cuffed, at his feet in world metres.</summary>
        public static event Action<Vector3> Arrested;

        public static bool PressGivesUp => Claim != null;

        /// <summary>He's in a surrender, or the cut to the jail is on.</summary>
        public static bool Busy => _it != null && _it._phase != Phase.Off;

        /// <summary>From the cuffs on (the cuffing, a mission's hold, the cruiser, the jail).</summary>
        public static bool Held => _it != null && _it._phase >= Phase.Cuffing;

        /// <summary>A mission letting go: he's released where he stands.</summary>
        public static void Release()
        {
            if (_it != null && _it._phase != Phase.Off) _it.End("let go (Release)");
        }

        /// <summary>
        /// Statics are reset before scene load, so play sessions don't share listeners or claims.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            _it = null;
            Arrested = null;
            Claim = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Only one instance is made. Awake of any one found sets _it to it.
            if (FindFirstObjectByType<SwingSurrender>() != null) return;
            var g = new GameObject("~SwingSurrender");
            DontDestroyOnLoad(g);
            _it = g.AddComponent<SwingSurrender>();
        }

        void Awake() => _it = this;

        void Start()
        {
            SwingCutscenes.Add(new SwingCutscenes.Entry
            {
                name = "RELEASED · HARBOR COUNTY",
                where = "HARBOR COUNTY JAIL · GIVING HIMSELF UP",
                blocked = () => !SwingJobConvoyJail.Ready ? "the jail isn't built"
                    : Busy ? "he's giving himself up"
                    : SwingCutscene.Playing ? "a film is on" : "",
                watch = () => { if (_it != null && !Busy && _it.Find() && SwingJobConvoyJail.Ready) _it.BeginFilm(true); },
            });
        }

        void OnEnable() { SwingSaveGame.Loaded += OnLoaded; }

        void OnDisable()
        {
            SwingSaveGame.Loaded -= OnLoaded;
            // Disabling mid-surrender goes through End, so the input, officers and car are all
            // given back.
            if (_phase != Phase.Off) End("gone");

            for (int i = 0; i < _cops.Count; i++) SwingInteract.Unregister(_cops[i]);
            _cops.Clear();
            _syncAt = 0f;

            _press = null;
        }

        static void OnLoaded()
        {
            if (_it != null && _it._phase != Phase.Off) _it.End("a saved game loaded");
        }

        bool Find()
        {
            if (_motor == null || _dir == null || _gun == null || _rig == null)
            {
                if (Time.unscaledTime > _findAt)
                {
                    _findAt = Time.unscaledTime + 1f;
                    if (_motor == null) _motor = FindFirstObjectByType<SwingPlayerMotor>();
                    if (_dir == null) _dir = FindFirstObjectByType<SwingOpponentDirector>();
                    if (_motor != null)
                    {
                        if (_input == null) _input = _motor.GetComponent<SwingInput>();
                        if (_prb == null) _prb = _motor.GetComponent<Rigidbody>();
                        if (_rig == null) _rig = _motor.GetComponentInChildren<SwingProceduralRig>();
                        if (_gun == null) _gun = _motor.GetComponent<SwingGunner>();
                    }
                }
            }
            return _motor != null && _input != null && _dir != null;
        }

        Vector3 Feet => _motor.transform.position;
        Vector3 ChestS => (_motor.transform.position + Vector3.up * 1.3f) * U;

        static float Flat(Vector3 d) => new Vector2(d.x, d.z).magnitude;
        static void Log(string s) => Debug.Log("[SWING] surrender · " + s);

        #region the phases

        enum Phase { Off, Up, Cuffing, Claimed, Led, Black, Film }

        Phase _phase;
        float _phaseT;

        SwingPlayerMotor _motor;
        SwingInput _input;
        Rigidbody _prb;
        SwingProceduralRig _rig;
        SwingGunner _gun;
        SwingOpponentDirector _dir;
        float _findAt;
        float _scanAt;
        float _syncAt;

        float _downFor;                                       // how long Y has been held on an officer
        float _fill;                                          // the part of it held still
        bool _gate;
        bool _yWas;
        SwingOpponent _press;
        SwingOpponent _to;

        Vector3 _spot;
        float _upAt;
        float _stickFor, _airFor, _noneFor;
        int _shots;
        bool _actWas;
        bool _saidHands;

        SwingOpponent _cuffer;
        float _cufferBest = float.MaxValue;
        float _cufferStall;
        float _goAt;
        bool _cufferNear;
        float _faceYaw;
        bool _cuffSaid;
        bool _offStreet;

        SwingCopCars.Cruiser _car;
        Vector3 _door;
        bool _hasDoor, _atDoor, _doorSaid;
        float _atDoorT;
        float _ledYaw;

        float _black, _unblack;
        bool _cutToCuffs;
        bool _watching;
        SwingCutscene _film;
        SwingActor _standIn;
        Renderer[] _hide;
        bool[] _hideWas;
        bool _hidHim;
        bool _holdingInput;

        readonly List<SwingOpponent> _held = new List<SwingOpponent>(16);
        readonly List<SwingOpponent> _tried = new List<SwingOpponent>(8);
        readonly List<CopY> _cops = new List<CopY>(32);      // per opponent, for the Y pass
        float _strayAt = -9f;                                 // the line out why Y did nothing

        void Go(Phase p) { _phase = p; _phaseT = 0f; }

        void Update()
        {
            float dt = Time.deltaTime;

            if (_unblack > 0f)
            {
                SwingFade.Set("surrender", _unblack);
                _unblack -= Time.unscaledDeltaTime / 0.5f;
            }
            if (!Find()) return;
            _phaseT += dt;

            switch (_phase)
            {
                case Phase.Off:      Offer();           break;
                case Phase.Up:       StepUp(dt);        break;
                case Phase.Cuffing:  StepCuffing(dt);   break;
                case Phase.Claimed:  StepClaimed();     break;
                case Phase.Led:      StepLed(dt);       break;
                case Phase.Black:    StepBlack();       break;
                case Phase.Film:     if (_film == null || !SwingCutscene.Playing) FilmEnd(); break;
            }
        }

        #endregion

        #region off the world's top

        /// <summary>Why the offer can't open, or null.</summary>
        string WhyNot()
        {
            if (SwingWanted.Stars <= 0) return "no stars on him";
            if (SwingNet.InRoom) return "in a room (the police are the host's)";
            if (!_dir.policeEnabled) return "no police in this city";
            if (SwingStoryGuide.CityQuiet || SwingStoryGuide.Talking || SwingArmy.Active)
                return "the story has the city";
            if (SwingCutscene.Playing || SwingIntroCutscene.Playing || SwingStoryOpening.Up || SwingTitleCard.Up
                || SwingReplay.Replaying) return "a film or a card";
            if (SwingHomeScreen.Active || SwingHomeScreen.HudSuppressed || SwingCharacterEditor.Active
                || SwingPauseMenu.Up || SwingDirector.On) return "a menu";
            if (_input.MenuOpen || _input.SettingsOpen || _input.CharacterStudioActive) return "a menu";
            if (SwingPlayerDamage.Dead) return "dead";
            if (SwingDriver.Active || SwingDriver.Transitioning || SwingRide.On || SwingAircraft.Piloting
                || SwingBoats.AtHelm || SwingBoats.Aboard) return "in a vehicle";

            if (SwingSwim.Holding || SwingSwim.Wet || SwingParachute.Holding || SwingCase.HandsOn)
                return "his hands or the water have him";
            if (SwingCarry.HandsFull) return "his hands are full (somebody on his shoulder, a grenade)";

            var m = _motor;
            if (!m.Grounded || m.Seated || m.Lying || m.Climbing || m.Vaulting || m.WallHopping
                || m.WebWallRunning || m.FreeWallRunning || m.BarHanging || m.AntennaPerch
                || m.Flying || m.Floating || m.Rolling) return "off his feet";

            if (SwingOwnsY.Any) return "Y is a mission's here";
            return null;
        }

        void Offer()
        {
            // Coming back to Off with officers still held lets them go here as well.
            if (_held.Count > 0) FreeAll();      // the hands went back down: the grip is off
            SyncCops();

            string why = WhyNot();
            _gate = why == null;

            bool held = _input.InteractHeld;
            // The rising edge is taken before StepPress can return, so _yWas follows the button
            // every frame.
            bool down = held && !_yWas;          // the press, for the stray log below
            _yWas = held;

            // A hold of Y on an officer fills, then he gives himself up.
            if (_press != null) { StepPress(why); return; }

            // The prompt: the officer in focus offers the hold.
            var foc = SwingInteract.Focus as CopY;
            if (foc != null && foc.o != null && !PressGivesUp) Row(foc.o, -1f);

            // The stray log is limited to one line every 2 s of unscaled time.
            if (down && PressGivesUp && foc == null && Time.unscaledTime - _strayAt > 2f)
            {
                _strayAt = Time.unscaledTime;
                Log("Y, and no surrender: " + (why ?? $"no officer on foot under his crosshair within {OfferReach:0} m"));
            }
        }

        void Pressed(SwingOpponent o)
        {
            if (_phase != Phase.Off || o == null) return;
            // While a mission claims arrests, a single press gives him up with no hold.
            if (PressGivesUp) { GiveUp(o, "Y on him: the mission's arrest"); return; }
            _press = o; _downFor = 0f; _fill = 0f;
        }

        void StepPress(string why)
        {
            var o = _press;
            if (why != null || !SwingAimThreat.CopOnFoot(o))
            {
                _press = null;
                Log("Y on an officer, and no surrender: " + (why ?? "he's no officer on his feet now"));
                return;
            }
            float dt = Time.unscaledDeltaTime;
            if (_input.InteractHeld)
            {
                _downFor += dt;
                // The fill counts only time spent still, with stick under 0.35 and flat speed
                // under 1.5 m/s. Walking while holding Y doesn't count toward surrender.
                if (_input.Move.sqrMagnitude < 0.35f * 0.35f && Flat(_motor.Velocity) < 1.5f) _fill += dt;
                // HoldFor is floored at 0.1 s so the fill can't divide by zero.
                float p = Mathf.Clamp01(_fill / Mathf.Max(0.1f, HoldFor));
                Row(o, p);
                var root = Root(o);
                if (root != null && SwingInteract.Focus == null) SwingInteract.OutlineAlso(root);
                if (p >= 1f) { _press = null; GiveUp(o, "held Y on him"); }
                return;
            }
            _press = null;
            // A release within 0.25 s is a tap, and a tap goes to the carry. Anything longer only
            // logs how far the hold got.
            if (_downFor <= 0.25f)
            {
                if (SwingCarry.TapOn(o) == null)
                    Log("a tap of Y on an officer: nothing for a tap here; a hold of " + HoldFor.ToString("0.#") + " s gives himself up");
            }
            else Log($"let go of Y on an officer at {Mathf.Clamp01(_fill / Mathf.Max(0.1f, HoldFor)) * 100f:0}%: " +
                     $"a hold of {HoldFor:0.#} s gives himself up");
        }

        void Row(SwingOpponent o, float fill)
        {
            string tap = SwingCarry.TapVerb(o);
            var ask = SwingAsk.Hold(SwingBtn.Y, "T", "HOLD TO SURRENDER", fill > 0.01f ? fill : -1f);
            if (tap != null) SwingHud.Prompt(SwingAsk.Interact(tap), ask, SwingHud.Pri.Interact);
            else SwingHud.Prompt(ask, SwingHud.Pri.Interact);
        }

        void GiveUp(SwingOpponent o, string how)
        {
            string why = WhyNot();
            if (why != null) { Log("refused (" + how + "): " + why); return; }
            if (!SwingAimThreat.CopOnFoot(o)) { Log("refused (" + how + "): he's no officer on his feet now"); return; }
            _to = o;
            HandsUp(how);
        }

        #endregion

        #region hands up

        /// <summary>A cop's root in his mesh: the body the hold's outline runs over.</summary>
        static Transform Root(SwingOpponent o)
        {
            var d = SwingOpponentDirector.Live;
            if (d == null || o == null) return null;
            var mesh = d.MeshOf(o);
            return mesh == null ? null : mesh.root;
        }

        /// <summary>One Y target per opponent (<see cref="SwingInteract"/>), refreshed once a second.</summary>
        void SyncCops()
        {
            // Runs at most once a second of unscaled time. OnDisable resets _syncAt so a re-enable
            // syncs at once.
            if (Time.unscaledTime < _syncAt) return;
            _syncAt = Time.unscaledTime + 1f;

            var os = _dir.Opponents;
            int n = os != null ? os.Count : 0;
            // Targets are reused by index. Extra ones are emptied rather than unregistered, and
            // new ones are registered only when the count grows.
            for (int i = 0; i < _cops.Count; i++) _cops[i].o = i < n ? os[i] : null;
            for (int i = _cops.Count; i < n; i++)
            {
                var c = new CopY { owner = this, o = os[i] };
                _cops.Add(c);
                SwingInteract.Register(c);
            }
        }

        void HandsUp(string how)
        {
            _spot = Feet;
            _upAt = Time.time;
            _shots = _gun != null ? _gun.ShotCount : 0;
            _stickFor = _airFor = _noneFor = 0f;
            _saidHands = false;
            // The buttons held at the raise are recorded so that holding them doesn't count as
            // fighting.
            _actWas = Acting();
            _tried.Clear();
            DropCuffer(false);

            _raiseTo = 1f;
            _cuffTo = 0f;
            _cuff = 0f;
            Go(Phase.Up);

            // The police stand down while his hands are up. Off turns them on him again only if he
            // fought.
            SwingOpponentAI.PolicePlayerAggro = false;
            Scan();

            // the one he walked up to counts as holding him even where his sight of
            // him is blocked
            if (_to != null && !_held.Contains(_to) && SwingAimThreat.CopOnFoot(_to))
                HoldOn(_to, ChestS);

            // Horizontal velocity is zeroed and the vertical kept, so a running start doesn't
            // carry him past the 1.2 m limit.
            if (_input != null && _prb != null && !_prb.isKinematic) _prb.linearVelocity = new Vector3(0f, _prb.linearVelocity.y, 0f);

            SwingSfx.Scene("cloth_turn", Feet + Vector3.up * 1.4f, 0.7f, 4f, 22000f);
            // anchor / U is compared with Feet so the officer's distance is in the same metres.
            float dFt = _to != null ? Flat(_to.anchor / U - Feet) : 0f;
            Log($"he gives himself up to an officer {dFt:0.0} m off ({how}), {SwingWanted.Stars} {(SwingWanted.Stars == 1 ? "star" : "stars")}, " +
                $"{_held.Count} officers on him{(Claim != null ? ", a mission has the arrest" : "")}");
        }

        bool Acting() =>
            _input.PunchHeld || _input.KickHeld || _input.WebComboHeld || _input.LeftWebHeld
            || _input.RightWebHeld || _input.WallRunLeftHeld || _input.WallRunRightHeld || _input.JumpHeld;

        void StepUp(float dt)
        {
            // Fight reasons bring the police back at him; scene changes end it quietly.
            var why = Broken(dt, out bool fight);
            if (why != null) { Off(why, fight); return; }

            if (Time.unscaledTime >= _scanAt) { _scanAt = Time.unscaledTime + 0.25f; Scan(); }
            Keep();

            if (!_saidHands && _phaseT > 0.35f && _held.Count > 0)
            {
                _saidHands = true;
                SwingAimThreat.Say(NearestHeld(), "hands");
            }

            if (_held.Count == 0)
            {
                _noneFor += dt;
                // With nobody holding him for 4 s, the surrender lapses.
                if (_noneFor > 4f) { Off("nobody to give himself up to", false); return; }
            }
            else _noneFor = 0f;

            Approach(dt);

            // Nobody could get there: the cut carries him on, to the cuffs.
            if (_phase == Phase.Up && _phaseT > 30f) { _cutToCuffs = true; Log("nobody could get to him in 30 s: the cut takes him"); ToBlack(); }
        }

        /// <summary>Why the hands drop without the surrender, or null while they hold; the
        /// out value says whether the fight goes on afterwards (he moved, he hit back) or
        /// not (the scene changed under him).</summary>
        string Broken(float dt, out bool fight)
        {
            fight = false;
            var m = _motor;

            if (SwingPlayerDamage.Dead) return "dead";
            if (SwingWanted.Stars <= 0) return "no stars on him now";
            if (SwingNet.InRoom || SwingStoryGuide.CityQuiet || SwingArmy.Active || SwingCutscene.Playing
                || SwingIntroCutscene.Playing || SwingStoryOpening.Up || SwingReplay.Replaying
                || SwingHomeScreen.Active) return "the scene changed";

            fight = true;
            if (SwingDriver.Active || SwingDriver.Transitioning || SwingRide.On || SwingAircraft.Piloting
                || SwingBoats.AtHelm || SwingBoats.Aboard || SwingCase.HandsOn || SwingSwim.Wet
                || SwingParachute.Holding) return "he moved off";
            if (m.Seated || m.Climbing || m.Vaulting || m.WallHopping || m.WebWallRunning
                || m.FreeWallRunning || m.BarHanging || m.Flying || m.Floating) return "he moved off";

            // Up to 0.35 s in the air is forgiven, and a stick push up to 0.15 s, so a bump or a
            // twitch doesn't call it off.
            if (!m.Grounded) { _airFor += dt; if (_airFor > 0.35f) return "off his feet"; }
            else _airFor = 0f;

            // Drifting more than 1.2 m on the flat from where he raised his hands calls it off.
            if (Flat(Feet - _spot) > 1.2f) return "he moved off";
            if (_input.Move.sqrMagnitude > 0.35f * 0.35f)
            {
                _stickFor += dt;
                if (_stickFor > 0.15f) return "he moved off";
            }
            else _stickFor = 0f;

            bool acting = Acting();                       // a press held down isn't a second one
            // Only a new press counts, so a button already down when the hands went up isn't a
            // fight.
            if (acting && !_actWas) { _actWas = true; return "he fought"; }
            _actWas = acting;
            if (_gun != null && _gun.ShotCount != _shots) return "he fired";
            // Hurt in the first 0.5 s after the raise is ignored, so a hit already on its way
            // doesn't count.
            if (SwingPlayerDamage.HurtAt > _upAt + 0.5f) return "he was hit";
            return null;
        }

        void Off(string why, bool fight)
        {
            var first = NearestHeld();
            FreeAll();
            _raiseTo = 0f;
            _cuffTo = 0f;
            _to = null;
            Go(Phase.Off);

            if (fight)
            {
                if (why == "he fired" && first != null) SwingAimThreat.Say(first, "shots");
                // still wanted: the police come back at him
                if (SwingWanted.Stars > 0) SwingOpponentAI.AngerPoliceAtPlayer(ChestS, _dir.Opponents);
            }
            Log("it's off: " + why + (fight ? ", and the fight goes on" : ""));
        }

        #endregion

        #region holding the officers

        /// <summary>Every officer on foot in reach who isn't busy with another and has a
        /// line of sight to his chest (<see cref="SwingBullets.GunnerLOS"/>) holds him.</summary>
        void Scan()
        {
            var me = ChestS;
            var os = _dir.Opponents;
            // The reach is compared squared and in anchor units. With HoldReach at 66 and U at
            // 6.76, that is about 446 units, squared to about 199,000.
            float r2 = HoldReach * U * (HoldReach * U);
            for (int i = 0; i < os.Count; i++)
            {
                var o = os[i];
                if (_held.Contains(o) || !SwingAimThreat.CopOnFoot(o)) continue;

                float dx = o.anchor.x - me.x, dz = o.anchor.z - me.z;
                if (dx * dx + dz * dz > r2) continue;

                // a cop with another to watch stays out of it
                if (SwingAimThreat.Busy(o, me)) continue;

                if (SwingBullets.GunnerLOS(o, me, true)) HoldOn(o, me);
            }
        }

        void HoldOn(SwingOpponent o, Vector3 meS)
        {
            // a cop on his way back to his car stops, and the car pulls over
            if (o.returning)
            {
                // An officer walking back to his car is stopped and his car pulled over for 4 s,
                // so he can hold.
                var car = SwingCopCars.CarOf(o);
                if (car != null) SwingCopCars.PullOver(car, 4f);
                o.returning = false;
                o.moveSpeed = 0f;
            }
            _held.Add(o);
            o.drawn = true;
            o.drawHold = true;
            o.tgtCd = 0f;
            o.tgtPos = meS;
        }

        /// <summary>Holds the grip over the officers and drops one who's gone.</summary>
        void Keep()
        {
            for (int i = _held.Count - 1; i >= 0; i--)
            {
                var o = _held[i];
                if (o == null || o.populationDisabled || o.corpseRemoved || o.Dead || o.state == "dead"
                    || o.vanPassenger || o.armyMan)
                {
                    // Gone or removed officers are freed and taken off the list. If one was the
                    // cuffer, the cuffer is dropped without a tried mark.
                    if (o != null) Free(o);
                    if (o == _cuffer) DropCuffer(false);
                    _held.RemoveAt(i);
                    continue;
                }
                o.drawn = true;
                o.drawHold = true;

                // From the cuffs on, and for the cuffer once he's close, they hold and ease.
                bool round = _phase >= Phase.Cuffing || o == _cuffer && _cufferNear;
                o.armyHold = round;
                o.armyEase = round;
            }
        }

        static void Free(SwingOpponent o)
        {
            o.drawn = false;
            o.drawHold = false;
            o.armyHold = false;
            o.armyEase = false;
            o.armyPin = false;
            o.armyGo = null;
            o.armyGoSpeed = 16f;
        }

        void FreeAll()
        {
            for (int i = 0; i < _held.Count; i++) if (_held[i] != null) Free(_held[i]);
            _held.Clear();
            _tried.Clear();
            _cuffer = null;
            _cufferNear = false;
        }

        SwingOpponent NearestHeld()
        {
            if (_motor == null) return null;
            var me = ChestS;
            SwingOpponent best = null;
            float bd = float.MaxValue;
            foreach (var o in _held)
            {
                if (o == null) continue;
                float dx = o.anchor.x - me.x, dz = o.anchor.z - me.z;
                float d = dx * dx + dz * dz;
                if (d < bd) { bd = d; best = o; }
            }
            return best;
        }

        #endregion

        #region the cuffs, and the road

        /// <summary>Lets the cuffer go; one who couldn't get to him goes on the tried list.</summary>
        void DropCuffer(bool tried)
        {
            if (_cuffer != null) { _cuffer.armyGo = null; _cuffer.armyPin = false; if (tried) _tried.Add(_cuffer); }
            _cuffer = null;
            _cufferBest = float.MaxValue;
            _cufferStall = 0f;
            _cufferNear = false;
        }

        /// <summary>Getting one officer to his side: the next, if he can't be got there.</summary>
        void Approach(float dt)
        {
            // A cuffer who left the stand state or lost his hold is dropped without going on the
            // tried list. He can be picked again later.
            if (_cuffer != null && (_cuffer.state != "stand" || !_held.Contains(_cuffer))) DropCuffer(false);

            // The one he walked up to is the first to come
            if (_cuffer == null && _to != null && _to.state == "stand" && _held.Contains(_to) && !_tried.Contains(_to))
            {
                _cuffer = _to;
                _cufferBest = float.MaxValue;
                _cufferStall = 0f;
                _goAt = 0f;
            }

            if (_cuffer == null)
            {
                float bd = float.MaxValue;
                var me = ChestS;
                foreach (var o in _held)
                {
                    if (o == null || o.state != "stand" || _tried.Contains(o)) continue;
                    float dx = o.anchor.x - me.x, dz = o.anchor.z - me.z, d = dx * dx + dz * dz;
                    if (d < bd) { bd = d; _cuffer = o; }
                }
                if (_cuffer == null)
                {
                    // tried every one: start the list again
                    if (_tried.Count > 0) _tried.Clear();
                    return;
                }
                _cufferBest = float.MaxValue;
                _cufferStall = 0f;
                _goAt = 0f;
            }

            var feet = Feet;
            var to = feet - _cuffer.anchor / U;
            to.y = 0f;
            float d0 = to.magnitude;
            _cufferNear = d0 < 3.2f;

            // He is cuffed at under 1.35 m. He is also cuffed at under 2.1 m once the cuffer has
            // stopped pinned with no target, so an officer who stops a little short still counts.
            if (d0 < 1.35f || (d0 < 2.1f && _cuffer.armyPin && _cuffer.armyGo == null))
            {
                StartCuffing();
                return;
            }

            // Progress must gain at least 0.75 m on his best distance. Four seconds without that
            // drops him to the tried list and the next officer comes.
            if (d0 < _cufferBest - 0.75f) { _cufferBest = d0; _cufferStall = 0f; }
            else if ((_cufferStall += dt) > 4f) { Log("an officer can't get to him: the next"); DropCuffer(true); return; }

            if (Time.time < _goAt) return;
            _goAt = Time.time + 0.25f;
            // The walk target is 0.8 m short of the feet along the line from the cuffer, so he
            // stops at arm's length and not on top of him.
            var at = (feet - to / Mathf.Max(d0, 0.01f) * 0.8f) * U;
            at.y = _cuffer.anchor.y;
            _cuffer.armyGo = at;
            _cuffer.armyPin = false;
            // Beyond 8 m he runs at 17; closer in he walks at 10.
            _cuffer.armyGoSpeed = d0 > 8f ? 17f : 10f;
        }

        /// <summary>The officer reaches behind him; he turns round to the cuffs.</summary>
        void StartCuffing()
        {
            Go(Phase.Cuffing);
            HoldInput(true);
            _cuffSaid = false;

            _cuffTo = 1f;
            _raiseTo = 1f;
            _faceYaw = _motor.FacingYaw;
            if (_cuffer != null)
            {
                var to = Feet - _cuffer.anchor / U;
                to.y = 0f;
                if (to.sqrMagnitude > 0.01f) _faceYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                _cuffer.armyGo = null;
                _cuffer.armyPin = true;
            }
            if (_prb != null && !_prb.isKinematic) _prb.linearVelocity = new Vector3(0f, _prb.linearVelocity.y, 0f);
            Log("the officer is at him: turned round, his hands behind his back");
        }

        void StepCuffing(float dt)
        {
            if (SwingPlayerDamage.Dead) { End("dead"); return; }
            HoldInput(true);
            Keep();

            if (Time.unscaledTime >= _scanAt) { _scanAt = Time.unscaledTime + 0.25f; Scan(); }

            if (!_cuffSaid && _phaseT >= 0.65f)
            {
                _cuffSaid = true;
                SwingSfx.Scene("handcuffs", Feet + Vector3.up, 1f, 3f, 22000f);
            }
            // The sound comes at 0.65 s into the cuffing and the cuffs at 0.95 s.
            if (_phaseT >= 0.95f) CuffsOn();
        }

        void CuffsOn()
        {
            var at = Feet;
            _raise = _raiseTo = 1f;
            _cuff = _cuffTo = 1f;

            // The stars are cleared at the cuffs, before any listener or claim. The film's end
            // doesn't clear them again.
            SwingWanted.Forget();
            Log($"cuffed at ({at.x:0}, {at.y:0.0}, {at.z:0}) m");

            // The listeners first, then a mission's claim.
            var was = _phase;
            // An exception in a listener is logged but doesn't stop the arrest. The claim still
            // runs after it.
            try { Arrested?.Invoke(at); }
            catch (Exception e) { Debug.LogException(e); }
            if (_phase != was) return;                // a listener ended him

            bool claimed = false;
            if (Claim != null) { try { claimed = Claim(); } catch (Exception e) { Debug.LogException(e); } }
            if (_phase != was) return;               // the claim ended him

            // Under a claim, the cuffer's car is kept only so it can be held still. There is no
            // door or walk.
            if (claimed) { _offStreet = false; _car = _cuffer != null ? SwingCopCars.CarOf(_cuffer) : null; Go(Phase.Claimed); Log("a mission has him from here (Claim): cuffed and still till it lets him go"); return; }

            PickCar();
            Go(Phase.Led);
        }

        /// <summary>The mission's: he stays cuffed until it lets him go. Once the mission
        /// moves him well off the spot, the officers are let go and the cruiser too.</summary>
        void StepClaimed()
        {
            if (SwingPlayerDamage.Dead) { End("dead in a mission's hands"); return; }
            HoldInput(true);
            if (_offStreet) return;

            // More than 60 m from the surrender spot, the mission is taken to have moved him. The
            // officers and car are let go once, and _offStreet keeps this from repeating.
            if (Flat(Feet - _spot) > 60f)
            {
                FreeAll();
                LetCar();
                _offStreet = true;
                Log("taken off the street: its officers let go");
                return;
            }

            Keep();
            if (_car != null) SwingCopCars.PullOver(_car, 1f);      // still: the lane holds for the mission
        }

        /// <summary>The cruiser he's put in: the cuffer's, or the nearest parked one.</summary>
        void PickCar()
        {
            _car = null;
            _hasDoor = false;
            _atDoor = false;
            _doorSaid = false;

            var me = Feet;
            var own = _cuffer != null ? SwingCopCars.CarOf(_cuffer) : null;
            // The cuffer's own car is used only if it's near, usable and under 0.5 speed.
            // Otherwise the nearest parked cruiser within 30 m is chosen.
            if (!CarNear(own, me) || own.speed > 0.5f)
            {
                // the cuffer's is gone or moving: the nearest parked one
                own = null;
                float best = 30f;
                var all = SwingCopCars.AllCruisers;
                for (int i = 0; all != null && i < all.Count; i++)
                {
                    var c = all[i];
                    if (!CarNear(c, me) || c.state != "parked" || c.speed > 0.5f) continue;
                    float d = Flat(c.pos / U - me);
                    if (d < best) { best = d; own = c; }
                }
            }
            if (own == null) { Log("no cruiser near: the cut from here"); return; }

            // own.yaw goes to Sin and Cos directly, so it is taken in radians. _ledYaw and
            // _faceYaw are in degrees.
            var fwd = new Vector3(Mathf.Sin(own.yaw), 0f, Mathf.Cos(own.yaw));
            var side = new Vector3(fwd.z, 0f, -fwd.x);
            var cpos = own.pos / U;
            cpos.y = me.y;
            // s picks the car side he is standing on: +1 on the side vector's side, −1 on the
            // other.
            float s = Vector3.Dot(me - cpos, side) >= 0f ? 1f : -1f;
            // The door sits 1.89 m out to that side and 0.66 m back from the car's centre.
            _door = cpos + side * s * 1.8920119f - fwd * 0.6627219f;   // the rear door on his side
            _door.y = me.y;
            _car = own;
            _hasDoor = true;
            SwingCopCars.PullOver(own, 2f);
            Log($"walked to the cruiser, {Flat(_door - me):0.0} m");
        }

        static bool CarNear(SwingCopCars.Cruiser c, Vector3 me)
        {
            return c != null && c.root != null && c.root.gameObject.activeSelf && !c.loose
                   && !c.driven && !c.taken && Flat(c.pos / U - me) < 30f;
        }

        /// <summary>Walked to the cruiser and put in it; then the cut sees to the rest.</summary>
        void StepLed(float dt)
        {
            if (SwingPlayerDamage.Dead) { End("dead"); return; }
            HoldInput(true);
            Keep();
            if (_car != null) SwingCopCars.PullOver(_car, 1f);

            if (!_hasDoor)
            {
                // With no door, there is a short pause of 1.4 s before the black.
                if (_phaseT > 1.4f) ToBlack();
                return;
            }

            var me = Feet;
            var rel = _door - me;
            rel.y = 0f;

            if (!_atDoor)
            {
                if (rel.magnitude < 0.55f)
                {
                    _atDoor = true;
                    _atDoorT = _phaseT;
                    if (_prb != null && !_prb.isKinematic) _prb.linearVelocity = new Vector3(0f, _prb.linearVelocity.y, 0f);
                }
                else if (rel.sqrMagnitude > 0.0001f) _ledYaw = Mathf.Atan2(rel.x, rel.z) * Mathf.Rad2Deg;
                // If the door isn't reached within 9 s of being led, he goes to the black anyway.
                if (_phaseT > 9f) { Log("held up on the way to the car: the cut"); ToBlack(); return; }
            }
            else
            {
                // at the door: front to the car, the door opening
                var to = _car != null ? _car.pos / U - me : rel;
                to.y = 0f;
                if (to.sqrMagnitude > 0.0001f) _ledYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;

                if (!_doorSaid && _phaseT - _atDoorT > 0.35f)
                {
                    _doorSaid = true;
                    SwingSfx.Scene("car_door_open", _door + Vector3.up, 0.9f, 5f, 22000f);
                }
                // Timing at the door: the sound plays at 0.35 s and the black starts at 0.85 s
                // after arrival.
                if (_phaseT - _atDoorT > 0.85f) { ToBlack(); return; }
            }

            if (_cuffer != null && Time.time >= _goAt)
            {
                _goAt = Time.time + 0.2f;
                // Standing on the door, rel is near zero, so the direction falls back to his led
                // yaw.
                var dir = rel.sqrMagnitude > 0.0001f ? rel.normalized : new Vector3(Mathf.Sin(_ledYaw * Mathf.Deg2Rad), 0f, Mathf.Cos(_ledYaw * Mathf.Deg2Rad));
                // The cuffer is steered to a point 0.95 m behind him along the walking direction.
                // That target is in anchor units, scaled by U.
                var behind = (me - dir * 0.95f) * U;
                behind.y = _cuffer.anchor.y;
                float d = Flat(_cuffer.anchor / U - (me - dir * 0.95f));

                // the officer stops where he is at the door, or once he's behind him;
                // further off, he walks round behind
                if (_atDoor || d < 0.5f)
                {
                    _cuffer.armyGo = null;
                    _cuffer.armyPin = true;
                }
                else
                {
                    _cuffer.armyGo = behind;
                    _cuffer.armyPin = false;
                    _cuffer.armyGoSpeed = d > 2.5f ? 14f : 10f;
                }
            }
        }

        /// <summary>The walk to the door at a steady pace, slowing over the last steps.</summary>
        void FixedUpdate()
        {
            // The walk runs only in FixedUpdate, on a non-kinematic body, and only before the
            // door. After that the velocity was zeroed on arrival and stays his.
            if (_phase != Phase.Led || !_hasDoor || _atDoor || _prb == null || _prb.isKinematic) return;

            var rel = _door - _prb.position;
            rel.y = 0f;
            float d = rel.magnitude;
            if (d < 0.02f) return;
            // Speed is capped at LedPace and tapers as 3 times the distance. From 0.4 m off, the
            // walk runs at 1.2 m/s and keeps slowing to the door.
            var v = rel / d * Mathf.Min(LedPace, d * 3f);   // the last steps arrive
            _prb.linearVelocity = new Vector3(v.x, _prb.linearVelocity.y, v.z);
        }

        void ToBlack() { Go(Phase.Black); _black = 0f; }

        void StepBlack()
        {
            HoldInput(true);
            Keep();
            if (_car != null) SwingCopCars.PullOver(_car, 1f);

            // The black takes 0.4 s of scaled time. _unblack later lifts it over 0.5 s of unscaled
            // time.
            _black = Mathf.MoveTowards(_black, 1f, Time.deltaTime / 0.4f);
            SwingFade.Set("surrender", _black);
            if (_black < 1f) return;

            // When the 30-second timeout ran, the cuffs come on under the black. A listener or
            // claim may take him then, and the black is lifted instead of going to the jail.
            if (_cutToCuffs)
            {
                _cutToCuffs = false;
                CuffsOn();
                if (_phase != Phase.Led) { _unblack = 1f; return; }   // a listener or a claim took him: no road
                // After the cut to the cuffs there is no walk. He goes straight on to the film or
                // the release.
                _hasDoor = false;
            }

            // The film needs the jail built and fast travel allowed for him. Otherwise he's
            // released on the spot.
            if (SwingJobConvoyJail.Ready && SwingFastTravel.Blocked(_motor).Length == 0) { BeginFilm(false); return; }

            _unblack = 1f;
            End("no jail to take him to: let go where he stood");
        }

        #endregion

        #region the cut (SwingJobConvoyJail.Film)

        void BeginFilm(bool watch)
        {
            _watching = watch;
            var doorOut = SwingJobConvoyJail.World(SwingJobConvoyJail.DoorOut);   // outside the gate
            var doorIn = SwingJobConvoyJail.World(SwingJobConvoyJail.DoorIn);     // inside it
            float yaw = SwingJobConvoyJail.Yaw(0f);

            if (!watch)
            {
                FreeAll();
                LetCar();
                _raise = _raiseTo = 0f;                       // the cruiser drove off with him
                _cuff = _cuffTo = 0f;

                // Under the black the player is put at the jail's door outside, turned
                // the film's way, with the camera snapped to him.
                string why;
                if (!SwingFastTravel.ToSpot(_motor, doorOut, out why))
                    Log("couldn't put him at the jail's door: " + why);
                _motor.FaceYaw(yaw);
                var camMark = FindFirstObjectByType<SwingCameraRig>();
                if (camMark != null) camMark.SnapLook(yaw, 8f);
            }

            // The film has its own actor for him; the player is hidden while it plays.
            HideHim(true);
            var look = SwingCharacterSkin.PlayerLook ?? SwingCharacterSkin.Load();
            _standIn = SwingActor.Create("Him (released)", look.Clone(), doorIn, yaw);
            // Parented to this, so End() or the scene takes him down with it.
            _standIn.transform.SetParent(transform, worldPositionStays: true);
            _standIn.keepHeight = true;
            _standIn.slowestSteps = 0.5f;
            _standIn.ghost = true;
            if (_standIn.Rig != null) _standIn.Rig.postureLift = SwingSideJobs.Upright;

            var wants = new List<SwingCutscene.Shot>(2);
            var cues = new List<SwingCutscene.Cue>(8);

            // Two shots: the gate with the cruiser up to T2, then the intake block as he
            // walks out.
            var gate = SwingJobConvoyJail.World(-2.5f, 1.6f, 57f);   // where the cruiser stops
            var yard = SwingJobConvoyJail.World(0.8f, 1.6f, 13.5f);
            var lookA = SwingJobConvoyJail.World(-8.8f, 2.7f, 51.3f);  // the front of the jail's roof
            var shotA = SwingJobs.FilmShot(0f, T2, SwingJobConvoyJail.World(-3f, 1.62f, 62.8f), lookA, 38f, "HARBOR COUNTY", () => lookA);
            shotA.eyeTo = SwingJobConvoyJail.World(-3.4f, 1.62f, 61.2f);
            wants.Add(shotA);
            cues.Add(new SwingCutscene.Cue { at = 0.25f, sound = true, act = () => SwingSfx.Scene("police_radio", SwingJobConvoyJail.World(-1.2f, 1.2f, 55.5f), 0.55f, 6f, 22000f) });
            cues.Add(new SwingCutscene.Cue { at = 1.2f, sound = true, act = () => SwingSfx.Scene("car_door_shut", SwingJobConvoyJail.World(-2f, 1f, 55.8f), 0.85f, 6f, 22000f) });
            var lookB = SwingJobConvoyJail.World(0.2f, 1.45f, 8.4f);  // the block, the intake cell
            var shotB = SwingJobs.FilmShot(T2, FilmLen - T2, SwingJobConvoyJail.World(1.9f, 1.6f, 18.2f), lookB, 34f, "INTAKE · RELEASE", () => _standIn != null ? _standIn.Chest : (doorOut + Vector3.up * 1.3f));
            shotB.eyeTo = SwingJobConvoyJail.World(1.55f, 1.6f, 16.3f);
            wants.Add(shotB);

            // the intake door: the card beep, then it opens and he walks out
            const float CutoverAt = 3.85f;
            var doorAt = SwingJobConvoyJail.World(0f, 1.4f, 8f);
            cues.Add(new SwingCutscene.Cue { at = CutoverAt - 0.15f, sound = true, act = () => SwingSfx.Scene("keycard_beep", doorAt + Vector3.right * 1.1f, 0.6f, 4f, 22000f) });
            cues.Add(new SwingCutscene.Cue { at = CutoverAt + 0.0f, sound = true, act = () => SwingSfx.Scene("door_open", doorAt, 0.75f, 5f, 22000f) });

            cues.Add(new SwingCutscene.Cue { at = CutoverAt + 0.05f, act = () => { if (_standIn != null) _standIn.Walk(new[] { doorOut }, 1.15f, yaw); } });
            // near the end he looks up the yard, toward the gate
            cues.Add(new SwingCutscene.Cue { at = FilmLen - 1.4f, act = () => { if (_standIn != null) _standIn.LookAt(SwingJobConvoyJail.World(0f, 5f, 40f), 0f, 120f); } });

            _film = SwingCutscene.Play("RELEASED · HARBOR COUNTY", wants, cues, null,
                () => _film == null || _film.Now < T2 ? gate : yard,
                FilmEnd, null)
                .Fades(0.5f, 0.5f).Exposed();
            Go(Phase.Film);
            Log(watch ? "the film, to watch" : "at the jail under the black: the film");
        }

        /// <summary>The cut's end: he's out through the gate, let go, stars gone, and the
        /// player is back in his own hands.</summary>
        void FilmEnd()
        {
            _film = null;
            // Stop from End also calls FilmEnd. The phase check keeps that call from ending him
            // twice.
            if (_phase != Phase.Film) return;      // an early end already wrapped it
            bool watched = _watching;
            _watching = false;
            _raise = _raiseTo = 0f;
            _cuff = _cuffTo = 0f;
            End(watched ? "watched" : "released at HARBOR COUNTY JAIL, the stars gone, nothing else lost");
            if (!watched) SwingCompass.Say("RELEASED", SwingUI.White, 3f);
        }

        /// <summary>The way out: the officers and the cruiser are let go, the stand-in and
        /// the film are taken down, the hands come down and the input is given back.</summary>
        void End(string why)
        {
            FreeAll();
            LetCar();
            if (_standIn != null) { Destroy(_standIn.gameObject); _standIn = null; }
            if (_hidHim) HideHim(false);

            if (_film != null)
            {
                var f = _film;
                _film = null;
                // _film is cleared before Stop, so the FilmEnd this triggers finds no film.
                if (SwingCutscene.Playing) f.Stop(false);
            }
            _raiseTo = 0f;
            // Ending mid-cuff leaves the cuff weight where it is, so the arms don't snap. Only the
            // raise falls, and that carries the pose out.
            _cuffTo = _cuff;     // the cuffs stay where they were
            _cutToCuffs = false;
            _watching = false;
            _to = null;
            _press = null;
            HoldInput(false);
            Go(Phase.Off);
            Log("over: " + why);
        }

        void LetCar()
        {
            if (_car != null) SwingCopCars.LetGo(_car);
            _car = null;
            _hasDoor = false;
        }

        /// <summary>Holds his input through the settings gate while he's cuffed; lets it go
        /// only if this took it and nothing else still wants it held.</summary>
        void HoldInput(bool on)
        {
            if (_input == null) return;
            if (on)
            {
                // If the settings gate was already open, it is left open. _holdingInput still
                // marks this as a holder, so the release runs the checks below.
                if (!_input.SettingsOpen)
                {
                    _input.SetSettingsOpen(true);
                    Cursor.lockState = CursorLockMode.Locked;
                    Cursor.visible = false;
                }
                _holdingInput = true;
                return;
            }
            if (!_holdingInput) return;
            _holdingInput = false;
            // The gate stays shut while a film, menu, map, editor or story talk still needs it.
            // Only then is input given back.
            if (SwingCutscene.Playing || SwingSettingsMenu.IsOpen || SwingSettingsMenu.MapShowing
                || SwingPauseMenu.Up || SwingHomeScreen.Active || SwingCharacterEditor.Active
                || SwingStoryGuide.Talking) return;
            _input.SetSettingsOpen(false);
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        /// <summary>Out of frame while the film plays its own actor; the saved renderer
        /// state puts him back exactly as he was.</summary>
        void HideHim(bool hide)
        {
            if (hide)
            {
                // A second hide is ignored, so the saved state isn't overwritten with all-false.
                if (_hidHim || _motor == null) return;
                _hide = _motor.GetComponentsInChildren<Renderer>(true);
                _hideWas = new bool[_hide.Length];
                // Each renderer's enabled flag is saved, so ones already off stay off when he is
                // shown again.
                for (int i = 0; i < _hide.Length; i++) { _hideWas[i] = _hide[i] != null && _hide[i].enabled; if (_hide[i] != null) _hide[i].enabled = false; }
                _hidHim = true;
                SwingCutscene.HidesHim = true;
                return;
            }
            if (!_hidHim) return;
            if (_hide != null) for (int i = 0; i < _hide.Length; i++) if (_hide[i] != null) _hide[i].enabled = _hideWas[i];
            _hide = null;
            _hideWas = null;
            _hidHim = false;
            SwingCutscene.HidesHim = false;
        }

        #endregion

        #region the carry, held behind him (LateUpdate, over Animate and the VAT)

        float _raise, _raiseTo, _cuff, _cuffTo;

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            // The hands go up over RaiseTime (0.6 s) but come down faster, over 0.35 s. The cuffs
            // build over 0.8 s either way.
            _raise = Mathf.MoveTowards(_raise, _raiseTo, dt / (_raiseTo > _raise ? RaiseTime : 0.35f));
            _cuff = Mathf.MoveTowards(_cuff, _cuffTo, dt / 0.8f);
            if (_motor == null) return;

            if (_phase == Phase.Up && _to != null && !_to.Dead)
            {
                var to = _to.anchor / U - Feet;
                to.y = 0f;
                if (to.sqrMagnitude > 0.04f)
                    _motor.FaceYaw(Mathf.MoveTowardsAngle(_motor.FacingYaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 240f * dt));
            }
            // While he's held for the cuffs or led with a door, his facing is turned toward the
            // stored yaw at up to 330 degrees a second. That is faster than the 240 used in Up, so
            // the turn to the cuffs reads as snappy.
            if (_phase == Phase.Cuffing || (_phase is Phase.Led or Phase.Black) && _hasDoor)
            {
                float want = _phase == Phase.Cuffing ? _faceYaw : _ledYaw;
                _motor.FaceYaw(Mathf.MoveTowardsAngle(_motor.FacingYaw, want, 330f * dt));
            }

            // With the hands down, no rig, the player hidden for the film or a ragdoll, the
            // animation is left alone; otherwise it would fight the ragdoll or a hidden body.
            if (_raise <= 0.001f || _rig == null || _hidHim || _rig.Ragdolled) return;

            // Both weights are eased with a smoothstep, 3x² − 2x³. They start and stop with zero
            // slope. For example, a raise of 0.5 gives 0.5 and a raise of 0.25 gives about 0.16.
            float w = _raise * _raise * (3f - 2f * _raise);
            float behind = _cuff * _cuff * (3f - 2f * _cuff);
            Pose(_rig, w, behind);
        }

        static void Pose(SwingProceduralRig rig, float w, float behind)
        {
            var ub = rig.BoneUpperBody;
            var shL = rig.BoneShoulderL;
            var shR = rig.BoneShoulderR;
            var wL = rig.BoneWristL;
            var wR = rig.BoneWristR;
            if (ub == null || shL == null || shR == null || wL == null || wR == null) return;

            Vector3 gL, uL, bkL, gR, uR, bkR;
            Grip(ub, shL, -1f, behind, out gL, out uL, out bkL);
            Grip(ub, shR, 1f, behind, out gR, out uR, out bkR);

            // Blended from where the wrists are by the raise: hands up, then behind his back
            // as the cuffs build.
            gL = Vector3.Lerp(wL.position, gL, w); bkL = Vector3.Slerp(-wL.right, bkL, w);
            gR = Vector3.Lerp(wR.position, gR, w); bkR = Vector3.Slerp(wR.right, bkR, w);

            rig.HoldPinArms(gR, gL, bkR, bkL, uR, uL, Vector3.zero, 0f);
        }

        static void Grip(Transform ub, Transform sh, float side, float behind, out Vector3 grip, out Vector3 pole, out Vector3 back)
        {
            // A side of −1 mirrors the right-hand offsets onto the left arm by flipping x only.
            var s = new Vector3(side, 1f, 1f);
            var sLocal = sh.localPosition * U;
            var h = sLocal
                  + Vector3.Scale(UpperUp, s).normalized * 3.04f
                  + Vector3.Scale(ForeUp, s).normalized * 2.64f;
            var pl = Vector3.Scale(PoleUp, s);
            var fwd = -ub.forward;
            var side3 = ub.right * side;

            back = fwd;
            if (behind > 0.001f)
            {
                // The cuff weight splits into two halves. Over 0 to 0.5 the hands swing to his
                // sides (toSide reaches 1), and over 0.5 to 1 they go behind his back (toBack runs
                // 0 to 1). At behind = 0.75, toSide is 1 and toBack is 0.5.
                float toSide = Mathf.Clamp01(behind * 2f), toBack = Mathf.Clamp01(behind * 2f - 1f);
                var hs = Vector3.Scale(HandSide, s);
                var hb = Vector3.Scale(HandBack, s);
                h = Vector3.Lerp(Vector3.Lerp(h, hs, toSide), hb, toBack);
                pl = Vector3.Lerp(Vector3.Lerp(pl, Vector3.Scale(PoleSide, s), toSide), Vector3.Scale(PoleBack, s), toBack);
                back = Vector3.Slerp(fwd, side3, toSide);
            }

            // The offsets are built scaled by U and divided back here, so sLocal and the constants
            // share one scale before TransformPoint.
            grip = ub.TransformPoint(h / U);
            pole = pl;
        }

        #endregion

        /// <summary>One officer as a Y target: offered while he's on foot and close.</summary>
        sealed class CopY : ISwingInteractable
        {
            public SwingSurrender owner;
            public SwingOpponent o;

            public bool CanInteract
            {
                get
                {
                    // Only the live instance, with the gate open and in Off, offers a target.
                    // Targets from an old instance or mid-surrender never interact.
                    if (owner == null || owner != _it || !owner._gate || owner._phase != Phase.Off || o == null || o.carried)
                        return false;
                    if (!SwingAimThreat.CopOnFoot(o) || owner._motor == null) return false;
                    var me = owner._motor.transform.position;
                    var at = o.anchor / U;
                    // The offer reaches 1 m past OfferReach and 3 m up or down, so the prompt
                    // doesn't flicker at the edge.
                    return Mathf.Abs(at.y - me.y) < 3f && Flat(at - me) < OfferReach + 1f;
                }
            }

            public string InteractVerb => PressGivesUp ? "SURRENDER" : "HOLD TO SURRENDER";

            public Bounds InteractBounds => o == null
                ? default
                : new Bounds(o.anchor / U + Vector3.up * 0.95f, new Vector3(0.7f, 1.9f, 0.7f));

            public float InteractReach => OfferReach;

            public Transform InteractRoot => Root(o);

            public void InteractRenderers(List<Renderer> into) => SwingInteract.RenderersUnder(Root(o), into);

            public void Interact()
            {
                if (owner != null) owner.Pressed(o);
            }
        }
    }
}
