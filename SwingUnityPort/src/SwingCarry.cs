/*
 * Runs the player's carry system as one persistent singleton: it picks up bystanders, opponents,
 * scripted actors and animal bodies, readies grenades and held things, and publishes its state
 * through static properties for other systems to read. Update reads the carry buttons and sends
 * control to exactly one branch: an active carry, a grenade or thing in hand, or a pickup offer.
 * LateUpdate then moves the carried body, strands and flights after animation. Candidates pass a
 * per-kind takeable check, then Closer, which keeps the nearest target in front of the player that
 * no wall blocks. Node positions are in su units, and U converts them to world units.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections.Generic;
using Swing;

namespace Swing.UnityPort
{
    [DefaultExecutionOrder(50)]
    public sealed partial class SwingCarry : MonoBehaviour
    {
        /// <summary>
        /// Scale between su units (opponent and civilian node positions, city ground heights) and
        /// world units: a world height of 1.3 is 1.3 × 6.76 = 8.788 su.
        /// </summary>
        private const float U = 6.76f;
        /// <summary>
        /// Largest flat distance at which any pickup target is considered; it seeds the running
        /// best distance in Closer.
        /// </summary>
        private const float PickReach = 1.8f;

        /// <summary>
        /// The single live instance, set in Awake and cleared in OnDestroy; every static accessor
        /// returns a neutral value while it is null.
        /// </summary>
        static SwingCarry _it;
        SwingPlayerMotor _motor;
        SwingInput _input;
        SwingProceduralRig _rig;
        Rigidbody _rb;
        SwingWebSystem _webs;
        SwingGunner _gunner;

        /// <summary>
        /// Set while a trigger's press is being swallowed; Update clears each one once its button
        /// is released.
        /// </summary>
        bool _void;
        bool _voidL;
        bool _leftFree;
        bool _aiming;
        float _aim, _aimWant;

        /// <summary>
        /// Weight limits for animal bodies in AnimalTakeable: a living animal up to 230 kg, a dead
        /// one up to 600 kg.
        /// </summary>
        public const float LiftAliveKg = 230f;
        public const float LiftDeadKg = 600f;
        public const float UnderArmKg = 15f;

        Transform _carT;
        Bounds _carB;

        public const float AirMax = 60f;
        const float AirBack = 3f;
        const float AirLimpFrom = 12f;
        const float AirLimpAt = 2f;
        const float GaspAfter = 1.5f;
        const float WetAfter = 1.2f;
        const float FlowMax = 8f;
        const string TheirAir = "THEIR AIR";
        const string AirKey = "carry.air";

        const float ReelSpeed = 24f;
        const float HoldFor = 3f;
        const float LowerSpeed = 1.8f;
        const float RescueFrom = 4f;

        Strand _sL, _sR;
        SwingCombatWeb.Grab _gL, _gR;

        const float ThrowRelease = 0.11f;
        const float ThrowAll = 0.55f;
        const float PoseAll = 0.72f;

        SwingGrenade _grenade;
        bool _released;
        int _ticks;
        float _coilNow;
        float _coilAt0;
        float _faceYaw;
        float _faceW;
        System.Func<Collider, bool> _passesNow;

        static bool _over;
        static Vector3 _overNear;
        static Vector3 _overFar;
        const float CoverTop = 1.4f;
        const float CoverDeep = 3f;
        const float PastCover = 1.2f;

        Transform _thing;
        ThingThrow _thingHow;
        bool _thingUp;
        int _thingLong;

        Turned _tLumbar;
        Turned _tChest;
        Turned _tHead;

        Ride _ride;
        Person _unghostWho;
        float _ghostAt;

        const float AimLoft = 6f;
        const float StraightLoft = 14f;

        LineRenderer _arc;
        LineRenderer _arcEdge;
        LineRenderer _ring;
        LineRenderer _ringEdge;
        LineRenderer _fuseRing;
        static Material _arcMat;
        const float ArcK = 0.0034f;
        const int RingPts = 40;

        object _offWho;
        string _offWhy;
        float _offAt;

        /// <summary>
        /// True while the player holds a person, a grenade or a raised thing, and only while this
        /// component is active and enabled.
        /// </summary>
        public static bool HandsFull => _it != null && _it.isActiveAndEnabled
            && (_it._ride != null || _it._grenade != null || _it._thingUp);

        public static bool TriggersVoid => _it != null && (_it._void || _it._voidL);
        public static bool LeftVoid => _it != null && _it._voidL;
        public static bool RightVoid => _it != null && _it._void;
        public static bool LeftWebFree => _it != null && _it._ride != null && _it._leftFree;
        public static bool GrenadeUp => _it != null && (_it._grenade != null || _it._thingUp);
        public static float AimBlend => _it != null ? _it._aim : 0f;

        public static bool Carrying => _it != null && _it._ride != null;

        public static bool OnHim(SwingActor a)
            => a != null && a.Carried && _it != null && _it._rig != null
               && a.CarriedBy == _it._rig;

        public static bool OnHim(SwingBystanders.Civ c) => c != null && c.carried;
        public static bool OnHim(SwingOpponent o) => o != null && o.carried;

        /// <summary>
        /// Runs once after the first scene loads; the object survives later scene loads, so the
        /// guard stops a second copy when one already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (FindFirstObjectByType<SwingCarry>() != null) return;
            var go = new GameObject("SwingCarry");
            DontDestroyOnLoad(go);
            go.AddComponent<SwingCarry>();
            // The companion component is added to the same object, so both share its lifetime.
            go.AddComponent<SwingCarryLate>();
        }

        void Awake()
        {
            _it = this;
            // Turns off Unity's OnGUI layout pass for this component.
            useGUILayout = false;
        }

        void OnDestroy()
        {
            // Checked so that a destroyed duplicate cannot clear the reference held by the live
            // instance.
            if (_it == this) _it = null;
        }

        /// <summary>
        /// Resolves and caches the player's components; once motor, rig and input are all found it
        /// returns true at no cost. Otherwise it searches at most every half second of unscaled
        /// time, so a missing player does not trigger a scene search every frame.
        /// </summary>
        bool Find()
        {
            if (_motor != null && _rig != null && _input != null) return true;

            if (Time.unscaledTime - _lookedAt < 0.5f) return false;
            _lookedAt = Time.unscaledTime;

            if (_motor == null) _motor = FindFirstObjectByType<SwingPlayerMotor>();
            if (_motor == null) return false;
            _input = _motor.GetComponent<SwingInput>();
            _rb = _motor.GetComponent<Rigidbody>();
            _webs = _motor.GetComponent<SwingWebSystem>();
            _gunner = _motor.GetComponent<SwingGunner>();
            _rig = _motor.GetComponentInChildren<SwingProceduralRig>();
            // Refreshes the list of the player's own colliders, inactive ones included, each time
            // the motor is found again.
            _his.Clear();
            _motor.GetComponentsInChildren<Collider>(true, _his);
            // Returns false while the rig or input is missing, even if the motor was found, so the
            // next lookup happens after the throttle.
            return _rig != null && _input != null;
        }

        static bool CarrySet => true;

        void ScopeOff()
        {
            if (_gunner == null && _motor != null) _gunner = _motor.GetComponent<SwingGunner>();
            if (_gunner != null && _gunner.Scoped) _gunner.LeaveScope();
        }

        /// <summary>
        /// True while any menu, cutscene, director sequence, title card, wheel or story dialogue is
        /// up, or the player is dead; offers and pickups are held back then.
        /// </summary>
        bool Quiet()
        {
            if (_input.MenuOpen || _input.SettingsOpen || _input.CharacterStudioActive) return true;
            if (SwingHomeScreen.HudSuppressed) return true;
            if (SwingDirector.On || SwingCutscene.Playing || SwingPlayerDamage.Dead) return true;
            if (SwingTitleCard.Up) return true;
            if (SwingAbilityWheel.Open || SwingStoryGuide.Talking) return true;
            return false;
        }

        /// <summary>
        /// The Y/interact button counts as free only when no other system owns it, no interactable
        /// has focus or is held, and nothing nearer claims Y; the hands must be free as well.
        /// </summary>
        bool YFree()
        {
            if (Quiet()) return false;
            if (SwingOwnsY.Any || SwingInteract.Focus != null || SwingInteract.Holding
                || SwingInteract.NearerThingHasY(_motor)) return false;
            return HandsFree();
        }

        /// <summary>
        /// False while the hands or body are busy with another system: parachute, case, shark,
        /// bullet cam, driving or its transition, rides, boats, aircraft or helicopter.
        /// </summary>
        bool HandsFree()
        {
            if (Quiet()) return false;
            if (SwingParachute.Holding || SwingCase.HandsOn || SwingShark.Holding
                || SwingBulletCam.Active) return false;
            if (SwingDriver.Active || SwingDriver.Transitioning || SwingRide.On
                || SwingBoats.AtHelm || SwingAircraft.Piloting || SwingHeliFlight.Piloting) return false;
            return true;
        }

        public static string TapVerb(SwingOpponent o)
        {
            if (_it == null || !_it.CanTake(o)) return null;
            return "PICK UP";
        }

        /// <summary>
        /// A tap on an opponent first tries a pickup. If that fails and the gunner ability is
        /// enabled, it readies a grenade instead, which needs a live gun and free hands. It returns
        /// a short description of what happened, or null if nothing did.
        /// </summary>
        public static string TapOn(SwingOpponent o)
        {
            // Refused while a person or grenade is already held or a grenade throw is still
            // running, because _grenadeThrowT is non-negative during a throw.
            if (_it == null || !_it.Find() || _it._ride != null || _it._grenade != null
                || _it._grenadeThrowT >= 0f) return null;
            if (_it.CanTake(o) && _it.Take(Person.Of(o), 0.45f)) return "picked up";
            if (SwingAbilityWheel.GunnerEnabled)
            {
                if (!_it.GunLive() || !_it.HandsFree()) return null;
                if (!_it.ReadyGrenade()) return null;
                return "a grenade";
            }
            return null;
        }

        /// <summary>
        /// Checks one opponent with the same rules as the scan in NearestToTake: general readiness,
        /// then takeability, then reach, facing and line of sight from a fresh PickReach.
        /// </summary>
        bool CanTake(SwingOpponent o)
        {
            if (!CanTakeNow() || !OppTakeable(o)) return false;
            Vector3 me = _motor.transform.position;
            float yaw = _motor.FacingYaw * Mathf.Deg2Rad;
            // Facing yaw converted to a flat forward vector: yaw 0 gives +z and yaw 90 gives +x.
            Vector3 fwd = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            float best = PickReach;
            return Closer(me, fwd, o.N[0].pos / U, o.state == "stand", ref best);
        }

        /// <summary>
        /// General readiness for any pickup: player found, nothing held or being thrown, not
        /// following over the network, free hands, and standing on the ground in normal movement
        /// without ragdoll or swimming.
        /// </summary>
        bool CanTakeNow()
        {
            if (!Find() || _ride != null || _grenade != null || _grenadeThrowT >= 0f
                || !CarrySet || SwingNet.Following || !HandsFree()) return false;
            if (!_motor.Grounded || _motor.Seated || _motor.Climbing || _motor.Vaulting
                || _motor.Flying || _motor.Rolling) return false;
            return !_rig.Ragdolled && !SwingSwim.Holding && !SwingSwim.Wet;
        }

        public static string TapVerb(SwingActor a)
        {
            if (_it == null || !_it.CanTake(a)) return null;
            return "PICK UP";
        }

        public static string TapOn(SwingActor a)
        {
            if (_it == null || !_it.CanTake(a)) return null;
            if (!_it.Take(Person.Of(a), 0.45f)) return null;
            return "picked up";
        }

        bool CanTake(SwingActor a)
        {
            if (!CanTakeNow() || !ActorTakeable(a)) return false;
            Vector3 me = _motor.transform.position;
            float yaw = _motor.FacingYaw * Mathf.Deg2Rad;
            Vector3 fwd = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            float best = PickReach;
            return Closer(me, fwd, a.Down ? a.Body : a.Feet, !a.Down, ref best);
        }

        public static string TapVerb(SwingBystanders.Civ c)
        {
            if (_it == null || !_it.CanTake(c)) return null;
            return "PICK UP";
        }

        public static string TapOn(SwingBystanders.Civ c)
        {
            if (_it == null || !_it.CanTake(c)) return null;
            if (!_it.Take(Person.Of(c), 0.45f)) return null;
            return "picked up";
        }

        bool CanTake(SwingBystanders.Civ c)
        {
            if (!CanTakeNow() || !CivTakeable(c)) return false;
            Vector3 me = _motor.transform.position;
            float yaw = _motor.FacingYaw * Mathf.Deg2Rad;
            Vector3 fwd = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            float best = PickReach;
            return Closer(me, fwd, c.state == "stand" ? c.pos / U : c.rag.N[0].pos / U,
                c.state == "stand", ref best);
        }

        /// <summary>
        /// Per-frame input and state dispatch; replays skip it completely. Only one of ride,
        /// grenade/thing and offer runs each frame, in that priority order.
        /// </summary>
        void Update()
        {
            if (SwingReplay.Replaying) return;
            if (!Find()) return;

            float dt = Time.deltaTime;
            bool aimHeld = _input.CarryAimHeld;
            bool throwHeld = _input.CarryThrowHeld;
            // A swallowed trigger stays swallowed until its button is released, so a press that
            // started a carry action is not read again as a new one.
            if (_void && !throwHeld) _void = false;
            if (_voidL && !aimHeld) _voidL = false;

            JobCarry();
            // The aim target resets each frame, so the aim blend falls back to zero unless the
            // active branch asks for aiming again.
            _aimWant = 0f;
            _aiming = false;
            if (_thingUp) ThingWatch();

            if (_ride != null) RideUpdate(aimHeld);
            else if (_grenade != null || _thingUp || _grenadeThrowT >= 0f || _cookT >= 0f) GrenadeUpdate(dt, aimHeld);
            else if (!Quiet()) Offer();

            StepThrow(dt);

            // Moves at 5 per unscaled second, so a full blend takes 0.2 s at any time scale.
            _aim = Mathf.MoveTowards(_aim, _aimWant, Time.unscaledDeltaTime * 5f);
        }

        /// <summary>
        /// Body placement runs after animation. dt is capped at 0.1 s so a hitch cannot throw a
        /// carried body far, and a zero dt during a pause hides the aim arc.
        /// </summary>
        void LateUpdate()
        {
            if (SwingReplay.Replaying) { HideArc(); return; }
            if (_rig == null) return;
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            if (dt <= 0f) { HideArc(); return; }
            // Only non-job rides are stepped here: animal bodies through their own step, and
            // people who are not scripted actors through RideStep.
            if (_ride != null && !_ride.job && _ride.who.animal != null) AnimalRideStep(_ride, dt);
            else if (_ride != null && !_ride.job && _ride.who.actor == null) RideStep(_ride, dt);
            StepUnghost();
            StepStrands(dt);
            StepFlights(dt);
            WatchFallers();
        }

        /// <summary>
        /// Offers in priority order: reeling, then a person pickup, then, with the gunner ability
        /// on, a grenade.
        /// </summary>
        void Offer()
        {
            if (OfferReel()) return;
            bool gun = SwingAbilityWheel.GunnerEnabled;
            if (OfferPerson(gun)) return;
            if (gun) OfferGrenade();
        }

        /// <summary>
        /// Shows the pickup prompt for the nearest takeable person and handles the press; it
        /// returns true when it has taken the prompt, even if nothing was pressed.
        /// </summary>
        bool OfferPerson(bool gun)
        {
            if (SwingNet.Following) return false;
            if (!_motor.Grounded || _motor.Seated || _motor.Climbing || _motor.Vaulting
                || _motor.Flying || _motor.Rolling) return false;
            if (_rig.Ragdolled || SwingSwim.Holding || SwingSwim.Wet) return false;
            if (!CarrySet) return false;
            if (!YFree()) return false;

            Person who = NearestToTake(out float dist);
            if (who == null) return false;

            // On a gamepad near a drivable car, YMine decides whether Y goes to this person or to
            // the car; if it goes to the car, the prompt reads GET IN and nothing is picked up.
            bool mine = YMine(who, dist);
            if (mine) SwingInteract.OutlineAlso(who.Root);

            // A person with an interactable hold on their root takes over the prompt and the press
            // from the plain pickup.
            ISwingPersonHold hold = mine ? PersonHold(who) : null;
            if (hold != null)
            {
                SwingInteract.SayPersonHold(hold, -1f);
                if (!_input.InteractPressed) return true;
                _input.ConsumeInteract();
                SwingInteract.PressPerson(hold);
                return true;
            }

            SwingHud.Prompt(mine ? SwingAsk.Interact("PICK UP") : SwingAsk.Press(SwingBtn.Y, "F", "GET IN"),
                SwingHud.Pri.Interact);
            if (!mine) return true;

            // Without the gunner ability, a single interact press picks up.
            if (!gun)
            {
                if (!_input.InteractPressed) return true;
                _input.ConsumeInteract();
                Take(who, 0.45f);
                return true;
            }

            // With the gunner ability, a keyboard press still picks up at once. On a pad, a tap
            // keeps its tap meaning and only a held Y picks up.
            if (_input.InteractPressed && _input.InteractFromKeys)
            {
                _input.ConsumeInteract();
                Take(who, 0.45f);
                return true;
            }
            if (_input.PadYPressed) _input.KeepPadYForTap();
            if (_input.PadYHoldPressed) Take(who, 0.45f);
            return true;
        }

        /// <summary>
        /// Returns the person's hold interactable only when it exists, is not a destroyed Unity
        /// object and allows interaction right now.
        /// </summary>
        static ISwingPersonHold PersonHold(Person who)
        {
            Transform root = who != null ? who.Root : null;
            if (root == null) return null;
            ISwingInteractable it = root.GetComponentInChildren<ISwingInteractable>();
            ISwingPersonHold hold = it as ISwingPersonHold;
            if (hold == null) return null;
            Object obj = it as Object;
            // A Unity object that has been destroyed still has a C# reference but compares equal
            // to null; this pair of checks catches that case.
            if (!ReferenceEquals(obj, null) && obj == null) return null;
            return it.CanInteract ? hold : null;
        }

        /// <summary>
        /// Height of an su point above the city ground. The ground lookup starts one world unit
        /// above the point, so a floor just overhead is not counted.
        /// </summary>
        static float OverGroundSu(Vector3 su)
            => su.y - SwingCityBoxes.GroundHeightAt(su.x, su.z, su.y + U);
        static float OverGround(Vector3 m) => OverGroundSu(m * U) / U;

        /// <summary>
        /// A bystander can be taken while on an active route, visible, not seated or already
        /// carried, not held limp and not grabbed by a web. A ragdoll must also have its first node
        /// less than 1.3 world units above the ground.
        /// </summary>
        bool CivTakeable(SwingBystanders.Civ c)
        {
            if (c == null || !c.routeActive || c.carried || c.seated || c.root == null
                || !c.root.gameObject.activeInHierarchy) return false;
            if (c.mesh == null || c.mesh.Rig == null || !c.mesh.Rig.RigBuilt || c.mesh.root == null
                || !c.mesh.root.gameObject.activeInHierarchy || c.mesh.LimpHeld) return false;
            if (SwingCombatWeb.HeldCountFor(c) > 0) return false;
            if (c.state == "stand") return true;
            return c.state == "ragdoll" && c.rag != null && OverGroundSu(c.rag.N[0].pos) < 8.788f;
        }

        /// <summary>
        /// Opponents can be taken while standing, ragdolled or dead, but not once removed, fading,
        /// riding in a van or already carried. A standing one must also be alive and not
        /// dismounting, with no surrender in progress.
        /// </summary>
        static bool OppTakeable(SwingOpponent o)
        {
            if (o == null || SwingOpponentDirector.Off(o) || o.corpseRemoved || o.vanPassenger
                || o.carried || o.corpseFade < 1f) return false;
            if (o.state == "stand")
            {
                if (o.Dead || o.dismount || SwingSurrender.Busy) return false;
                // A cop is not taken while a press would make them give up and the wanted level is
                // above zero.
                if (o.faction == "cop" && SwingSurrender.PressGivesUp && SwingWanted.Stars > 0) return false;
            }
            else if (o.state != "ragdoll" && o.state != "dead") return false;
            if (SwingCombatWeb.HeldCountFor(o) > 0) return false;
            SwingOpponentDirector dir = SwingOpponentDirector.Live;
            SwingEnemyMesh mesh = dir != null ? dir.MeshOf(o) : null;
            if (mesh != null && mesh.LimpHeld) return false;
            return OverGroundSu(o.N[0].pos) < 8.788f;
        }

        /// <summary>
        /// Scripted actors can be taken when active with a built rig, outside cutscenes and title
        /// cards. Ghost or no-pickup actors are allowed only if they belong to the current job, and
        /// a downed actor's body must be less than 1.3 above the ground.
        /// </summary>
        bool ActorTakeable(SwingActor a)
        {
            if (a == null || !a.isActiveAndEnabled || a.Carried || a.Heaved || a.Rig == null
                || !a.Rig.gameObject.activeInHierarchy || !a.Rig.RigBuilt) return false;
            if (SwingCutscene.Playing || SwingTitleCard.Up) return false;
            if (a.ghost && !_jobActors.Contains(a)) return false;
            if (a.noPickUp && !_jobActors.Contains(a)) return false;
            return !a.Down || OverGround(a.Body) < 1.3f;
        }

        /// <summary>
        /// Animal bodies must be present and whole, with a wound scale of at most 1.01, and not an
        /// elephant; a living beast of the default kind is refused. Weight limits depend on death:
        /// a 300 kg body is refused alive (limit 230) and accepted dead (limit 600).
        /// </summary>
        static bool AnimalTakeable(SwingGoreBody b)
        {
            if (b == null || b.Gone || b.Carried || !b.There) return false;
            if (b.woundScale > 1.01f || b.keeper is SwingElephant) return false;
            SwingBeast beast = b.keeper as SwingBeast;
            if (beast != null && beast.kind == default && !b.Dead) return false;
            if (b.plan.kg > (b.Dead ? LiftDeadKg : LiftAliveKg)) return false;
            return !b.Limp || OverGround(b.Middle) < 1.3f;
        }

        /// <summary>
        /// Scans bystanders, opponents, actors and then animal bodies, sharing one running
        /// distance. Each later match has to be strictly nearer, so a tie goes to the earlier
        /// group. It returns null with dist equal to PickReach when nothing is in reach.
        /// </summary>
        Person NearestToTake(out float dist)
        {
            dist = PickReach;
            Person best = null;
            Vector3 me = _motor.transform.position;
            float yaw = _motor.FacingYaw * Mathf.Deg2Rad;
            Vector3 fwd = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));

            IReadOnlyList<SwingBystanders.Civ> civs = SwingBystanders.Instance != null ? SwingBystanders.Instance.Civs : null;
            if (civs != null)
            {
                for (int i = 0; i < civs.Count; i++)
                {
                    SwingBystanders.Civ c = civs[i];
                    if (!CivTakeable(c)) continue;
                    Vector3 at = c.state == "stand" ? c.pos / U : c.rag.N[0].pos / U;
                    if (Closer(me, fwd, at, c.state == "stand", ref dist)) best = Person.Of(c);
                }
            }

            SwingOpponentDirector dir = SwingOpponentDirector.Live;
            if (dir != null)
            {
                IReadOnlyList<SwingOpponent> opps = dir.Opponents;
                for (int i = 0; i < opps.Count; i++)
                {
                    SwingOpponent o = opps[i];
                    if (OppTakeable(o) && Closer(me, fwd, o.N[0].pos / U, o.state == "stand", ref dist))
                        best = Person.Of(o);
                }
            }

            for (int i = 0; i < SwingActor.All.Count; i++)
            {
                SwingActor a = SwingActor.All[i];
                if (!ActorTakeable(a)) continue;
                if (Closer(me, fwd, a.Down ? a.Body : a.Feet, !a.Down, ref dist)) best = Person.Of(a);
            }

            List<SwingGoreBody> bodies = SwingAnimals.Bodies;
            for (int i = 0; TakeAnimals && i < bodies.Count; i++)
            {
                SwingGoreBody b = bodies[i];
                if (AnimalTakeable(b) && Closer(me, fwd, b.Middle, false, ref dist)) best = Person.Of(b);
            }
            return best;
        }

        /// <summary>
        /// Accepts a target only if it is within 1.6 vertically and strictly nearer on the flat
        /// than dist, and then shrinks dist to the new distance. A standing target more than 0.9
        /// away and behind the player is refused: one 1.2 directly behind gives a dot of -1, below
        /// -0.2, and fails, while one 0.8 behind passes.
        /// </summary>
        static bool Closer(Vector3 me, Vector3 fwd, Vector3 at, bool standing, ref float dist)
        {
            if (Mathf.Abs(at.y - me.y) > 1.6f) return false;
            Vector3 flat = at - me;
            flat.y = 0f;
            float d = flat.magnitude;
            if (d >= dist) return false;
            if (standing && d > 0.9f && Vector3.Dot(flat / d, fwd) < -0.2f) return false;
            if (Walled(me, at, standing)) return false;
            dist = d;
            return true;
        }

        /// <summary>
        /// Casts from chest height to the target's chest, or to just above a lying body; the end
        /// point is capped 1.3 above the higher of the two feet so it does not aim over a wall. The
        /// ray stops 0.1 short, and layer 2 and triggers are ignored.
        /// </summary>
        static bool Walled(Vector3 me, Vector3 at, bool standing)
        {
            Vector3 from = me + Vector3.up * 1.1f;
            Vector3 to = at + Vector3.up * (standing ? 1.1f : 0.25f);
            to.y = Mathf.Min(to.y, Mathf.Max(me.y, at.y) + 1.3f);
            Vector3 ray = to - from;
            float len = ray.magnitude;
            if (len < 0.2f) return false;
            int n = Physics.RaycastNonAlloc(from, ray / len, _wallHits, len - 0.1f,
                ~(1 << 2), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = _wallHits[i].collider;
                // Hits on physics bodies, on the player's own colliders and on any actor are
                // ignored; only static scenery counts as a wall.
                if (c == null || c.attachedRigidbody != null) continue;
                if (_it != null && _it._motor != null && c.transform.IsChildOf(_it._motor.transform)) continue;
                if (c.GetComponentInParent<SwingActor>() != null) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Settles who gets Y on a gamepad when a drivable car is near. Aiming the screen centre
        /// within 0.6 of the person and within 9 ahead gives it to the person; aiming at the car
        /// box within 9 gives it to the car. Otherwise the nearer of the person and the car's
        /// closest box point wins, and the person wins a tie.
        /// </summary>
        bool YMine(Person who, float dist)
        {
            if (!SwingPrompt.Pad) return true;
            SwingTraffic.Car car = NearCar();
            if (car == null) return true;
            Camera cam = Camera.main;
            if (cam == null) return true;

            Ray ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            Vector3 at;
            if (who.animal != null) at = who.animal.Middle;
            else if (who.civ != null)
                at = who.civ.state == "stand" ? who.civ.pos / U + Vector3.up * 1.2f : who.civ.rag.N[1].pos / U;
            else if (who.opp != null) at = who.opp.N[1].pos / U;
            else at = who.actor.Down ? who.actor.Body : who.actor.Chest;

            Vector3 to = at - ray.origin;
            float along = Vector3.Dot(to, ray.direction);
            if (along > 0f && along < 9f && (to - ray.direction * along).sqrMagnitude < 0.36f) return true;

            Bounds box = CarBounds(car);
            if (box.IntersectRay(ray, out float hit) && hit < 9f) return false;

            Vector3 me = _motor.transform.position;
            return dist <= Vector3.Distance(box.ClosestPoint(me), me);
        }

        /// <summary>
        /// Returns the nearest drivable car within 46 that has a root, or null while already
        /// driving or switching in or out of a car.
        /// </summary>
        SwingTraffic.Car NearCar()
        {
            SwingDriver driver = SwingDriver.Instance;
            if (driver == null || SwingDriver.Active || SwingDriver.Transitioning) return null;
            SwingTraffic.Car car = driver.NearestDrivable(46f);
            if (car == null || car.root == null) return null;
            return car;
        }

        /// <summary>
        /// Bounds of the car's enabled renderers, without particles, lines and trails, computed at
        /// most once per frame per car. With no renderer, a 2-unit box at the root is used.
        /// </summary>
        Bounds CarBounds(SwingTraffic.Car car)
        {
            if (car.root == _carT && _carFrame == Time.frameCount) return _carB;
            _carT = car.root;
            _carFrame = Time.frameCount;
            _carRs.Clear();
            car.root.GetComponentsInChildren<Renderer>(false, _carRs);
            bool any = false;
            Bounds box = new Bounds(car.root.position, Vector3.one * 2f);
            for (int i = 0; i < _carRs.Count; i++)
            {
                Renderer r = _carRs[i];
                if (r == null || !r.enabled || r is ParticleSystemRenderer || r is LineRenderer
                    || r is TrailRenderer) continue;
                if (!any) { box = r.bounds; any = true; }
                else box.Encapsulate(r.bounds);
            }
            _carB = box;
            return box;
        }

        /// <summary>
        /// near is set once a drivable car is close, even when no camera is found or the crosshair
        /// misses.
        /// </summary>
        bool CarUnderCrosshair(out bool near)
        {
            near = false;
            SwingTraffic.Car car = NearCar();
            if (car == null) return false;
            near = true;
            Camera cam = Camera.main;
            if (cam == null) return false;
            Ray ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            return CarBounds(car).IntersectRay(ray, out float hit) && hit < 9f;
        }

        static bool FKey()
        {
            Keyboard kb = Keyboard.current;
            return kb != null && kb.fKey.wasPressedThisFrame;
        }

        /// <summary>
        /// Finds a spot 0.75 to the player's right, since (cos, 0, -sin) is facing turned 90
        /// degrees clockwise. A downward ray from 0.9 up for 3 units snaps it to static ground;
        /// otherwise the city ground height is used, capped at the player's own height.
        /// </summary>
        Vector3 BesideHim()
        {
            Vector3 me = _motor.transform.position;
            float yaw = _motor.FacingYaw * Mathf.Deg2Rad;
            Vector3 fwd = new Vector3(Mathf.Cos(yaw), 0f, -Mathf.Sin(yaw));
            Vector3 at = me + fwd * 0.75f;
            if (Physics.Raycast(at + Vector3.up * 0.9f, Vector3.down,
                    out RaycastHit h, 3f,
                    ~(1 << 2), QueryTriggerInteraction.Ignore)
                && h.collider != null && h.collider.attachedRigidbody == null) at = h.point;
            else at.y = Mathf.Min(me.y,
                SwingCityBoxes.GroundHeightAt(at.x * U, at.z * U, (me.y + 1f) * U) / U);
            return at;
        }

        /// <summary>
        /// Runs on subsystem registration, so the static air table starts empty on every play
        /// session even when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void AirFresh()
        {
            _airWords.Clear();
        }

        /// <summary>
        /// Sets an actor's air readout: the label falls back to the default text, the maximum is at
        /// least 1, and the remaining air is clamped to 0..max. Entries for destroyed actors are
        /// pruned first.
        /// </summary>
        public static void AirFor(SwingActor a, string say, float left, float max = AirMax)
        {
            if (a == null) return;
            _airGone.Clear();
            foreach (SwingActor k in _airWords.Keys)
                if (k == null) _airGone.Add(k);
            foreach (SwingActor k in _airGone)
                _airWords.Remove(k);

            if (!_airWords.TryGetValue(a, out AirWord w))
                _airWords[a] = w = new AirWord();
            w.say = string.IsNullOrEmpty(say) ? TheirAir : say;
            w.max = Mathf.Max(1f, max);
            w.left = Mathf.Clamp(left, 0f, w.max);

            // If that actor is being carried right now, the air readout is restarted so the new
            // values apply at once.
            if (_it != null && _it._ride != null && ReferenceEquals(_it._ride.who.actor, a))
                _it.AirStart(_it._ride);
        }
    }
}
