/*
 * Runs the rooftop skydive as a single persistent component with a state machine. Standing in the
 * stop's circle and pressing interact fades the screen, moves the player to the edge spot and
 * places a landing target. Running off the edge hands the jump to SwingParachute, and the canopy
 * phase walks through lessons. The Landed event scores the landing and shows the results, then End
 * returns to Idle and resets the parachute flags. While Idle, the same Update lets a player who
 * has learned the chute pull it in a high fall, and decides whether the air pack is shown. OnGUI
 * draws the prompts for whichever state is current.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed class SwingSkydive : MonoBehaviour
    {
        /// <summary>
        /// Set to 1 in PlayerPrefs by a canopy landing in story mode; StoryJumpDone reads it, and
        /// once it is set FirstJump is false.
        /// </summary>
        public const string StoryJumpKey = "swing.story.jump";
        /// <summary>
        /// Set to 1 on the first successful base jump in the story; outside the story Learned
        /// ignores it and is true.
        /// </summary>
        public const string LearnedKey = "swing.chute.learned";
        /// <summary>
        /// Used both as the metres of height tolerance for standing in the circle and as the
        /// seconds at the start of Falling during which the flight hint shows.
        /// </summary>
        public const float TeaseOffer = 2.5f;
        /// <summary>
        /// Horizontal metres within which his truck counts as by the mark; End also reuses it as
        /// the seconds before an old target is destroyed.
        /// </summary>
        const float TruckNear = 20f;
        /// <summary>
        /// States run Idle, Fading, Edge, Falling, Canopy, Results, then Idle again; End can drop
        /// back to Idle from any of them.
        /// </summary>
        enum State { Idle, Fading, Edge, Falling, Canopy, Results }
        /// <summary>
        /// The one instance made by Boot; every static property below reports false while it is
        /// null.
        /// </summary>
        static SwingSkydive _it;
        /// <summary>
        /// Starts at -10 so the "NOT YET." window in OnGUI cannot open before any tease has
        /// happened.
        /// </summary>
        float _teasedAt = -10f;
        /// <summary>
        /// Cleared at the top of every Update and set again only while he stands in an open circle,
        /// so it is true just for frames where Y starts the jump.
        /// </summary>
        public static bool OwnsY { get; private set; }
        public static bool Running => _it != null && _it._state != State.Idle;
        public static bool OnTheEdge => _it != null && (_it._state == State.Fading || _it._state == State.Edge);
        public static bool Learned => !SwingSaveGame.InStory || PlayerPrefs.GetInt(LearnedKey, 0) == 1;
        public static bool StoryJumpDone => PlayerPrefs.GetInt(StoryJumpKey, 0) == 1;
        static bool FirstJump => SwingSaveGame.InStory && !StoryJumpDone;
        public static bool TellPending => _it != null && _it._tellUnlock;
        /// <summary>
        /// _t is the seconds since the last Go or End, and each state's timers read it.
        /// </summary>
        State _state;
        /// <summary>
        /// _fade is the alpha of the black overlay, from 0 to 1; _faded makes the move to the edge
        /// happen once per fade.
        /// </summary>
        float _t, _fade;
        bool _faded;
        SwingPlayerMotor _motor;
        SwingInput _input;
        Transform _target;
        Vector3 _targetAt;
        Vector3 _via;
        /// <summary>
        /// The default radius of 4.5 is replaced by the zone's radius in ToTheEdge.
        /// </summary>
        float _targetR = 4.5f;
        /// <summary>
        /// True when there is no street corner to fly by before the target.
        /// </summary>
        bool _viaDone = true;
        float _landD;
        bool _truckThere;
        float _clearedAt;
        bool _landCanopy;
        /// <summary>
        /// 0 to 3 is the current canopy lesson, and 4 means all lessons are done.
        /// </summary>
        int _lesson;
        /// <summary>
        /// _did holds the seconds spent doing the current lesson, which need not be in a row;
        /// _lessonT holds the seconds spent on that lesson.
        /// </summary>
        float _did, _lessonT;
        bool _canPull;
        /// <summary>
        /// _aPress is true only on the frame JumpHeld turns from false to true.
        /// </summary>
        bool _aWas, _aPress;
        bool _onRope;
        bool _tellUnlock, _telling;
        /// <summary>
        /// Starts far in the past so the unlock card's age is past CardFor and Telling is false
        /// before any unlock.
        /// </summary>
        float _unlockAt = -99f;
        /// <summary>
        /// Set while he stands in the circle before the stop opens, so OnGUI shows "NOT YET" in
        /// place of the jump prompt.
        /// </summary>
        bool _notYet;

        /// <summary>
        /// Clears the statics at subsystem registration, so a play session started without a domain
        /// reload does not see an old instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _it = null; OwnsY = false; }

        /// <summary>
        /// Creates the host object after the first scene load and keeps it across scene loads; the
        /// null check keeps a second one from being made.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (_it != null) return;
            var go = new GameObject("~SwingSkydive");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingSkydive>();
        }

        /// <summary>
        /// Subscribes to landings, flight teases and rope grab/release; OnDisable removes the same
        /// four handlers.
        /// </summary>
        void OnEnable()
        {
            SwingParachute.Landed += OnLanded;
            SwingParachute.FlightTeased += OnTeased;
            SwingRope.Grabbed += OnRope;
            SwingRope.Released += OffRope;
        }

        void OnDisable()
        {
            SwingParachute.Landed -= OnLanded;
            SwingParachute.FlightTeased -= OnTeased;
            // Clearing this keeps a disabled component from leaving Y claimed.
            OwnsY = false;
            SwingRope.Grabbed -= OnRope;
            SwingRope.Released -= OffRope;
        }

        /// <summary>
        /// The rope flag blocks both the air pack and pulling his own chute while he hangs on a
        /// rope.
        /// </summary>
        void OnRope(SwingRope r) { _onRope = true; }
        void OffRope(SwingRope r) { _onRope = false; }

        /// <summary>
        /// Each frame runs in this order: clear OwnsY, keep the stop, find the motor, read the A
        /// edge, handle the chute while Idle, update the air pack and mission range, then step the
        /// state.
        /// </summary>
        void Update()
        {
            OwnsY = false;
            SwingSkyStop.Keep();
            // The motor is searched for only while none is cached, and the frame is skipped until
            // one exists.
            if (_motor == null)
            {
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor != null) _input = _motor.GetComponent<SwingInput>();
            }
            if (_motor == null) return;
            _t += Time.deltaTime;
            var pos = _motor.transform.position;
            bool aNow = _input != null && _input.JumpHeld;
            _aPress = aNow && !_aWas;
            _aWas = aNow;
            // Out of a skydive, a high fall with no power on lets him pull his own chute.
            if (_state == State.Idle) OwnChute(Time.deltaTime);
            else _canPull = false;
            // _telling ends as soon as the power grant stops surging, even if the grant's callback
            // has not run yet.
            if (_telling && !SwingPowerGrant.Surging) _telling = false;
            SwingParachute.AirPack(PackWanted());
            // On the edge the range is worked out below; everywhere else in the jump it holds.
            if (_state != State.Idle && _state != State.Edge) SwingMissionRange.Stay("the skydive", 0f, 80f);
            switch (_state)
            {
                // Idle checks for the circle: within CircleRadius horizontally and within
                // TeaseOffer (2.5 m) vertically, and only when not driving, holding a chute or in
                // a cutscene.
                case State.Idle:
                    _notYet = false;
                    if (SwingSkyStop.Ready && !SwingDriver.Active && !SwingParachute.Holding
                        && !SwingCutscene.Playing
                        && Flat(pos - SwingSkyStop.Circle) <= SwingSkyStop.CircleRadius
                        && Mathf.Abs(pos.y - SwingSkyStop.Circle.y) <= TeaseOffer)
                    {
                        if (!SwingSkyStop.Open) { _notYet = true; break; }   // the prologue: not just yet
                        OwnsY = true;
                        if (_input != null && _input.InteractPressed) Go(State.Fading);
                    }
                    break;
                case State.Fading:
                    // Uses unscaled time, so it reaches black in about 0.45 s whatever the time
                    // scale is.
                    _fade = Mathf.MoveTowards(_fade, 1f, Time.unscaledDeltaTime / 0.45f);
                    if (_fade >= 1f && !_faded)
                    {
                        _faded = true;
                        ToTheEdge();
                    }
                    // _t counts from Go(Fading), so the edge state starts at least 0.9 s after the
                    // fade began and only after the move succeeded.
                    if (_faded && _t > 0.9f) Go(State.Edge);
                    break;
                case State.Edge:
                    // Fades back out from black over about 0.6 s.
                    _fade = Mathf.MoveTowards(_fade, 0f, Time.unscaledDeltaTime / 0.6f);
                    // Dropping 1.5 m below the edge spot counts as having run off; BaseJump gets
                    // his current velocity, or zero when there is no Rigidbody.
                    if (pos.y < SwingSkyStop.EdgeSpot.y - 1.5f)
                    {
                        var rb = _motor.GetComponent<Rigidbody>();
                        if (SwingParachute.BaseJump(pos, rb != null ? rb.linearVelocity : Vector3.zero))
                        {
                            Go(State.Falling);
                            // He learns by doing: the first jump teaches the chute.
                            if (!Learned || (SwingSaveGame.InStory && PlayerPrefs.GetInt(LearnedKey, 0) == 0))
                            {
                                PlayerPrefs.SetInt(LearnedKey, 1);
                                PlayerPrefs.Save();
                                Debug.Log("[SWING] skydive · learned: from now on, A in a fall with no powers pulls his chute");
                            }
                            // In the story, the first jump earns the parachute; it's told
                            // (NEW ABILITY: PARACHUTE) once the jump is over.
                            if (SwingSaveGame.InStory && !StoryJumpDone && !SwingPowerGrant.PerkTold(1))
                                _tellUnlock = true;
                        }
                        else End("NO JUMP");
                    }
                    else
                    {
                        // Up here the panel still knows where he can stand.
                        float off = Flat(pos - SwingSkyStop.EdgeSpot);
                        if (pos.y < SwingSkyStop.EdgeSpot.y - 40f)
                            off = Mathf.Max(off, 80f + (SwingSkyStop.EdgeSpot.y - 40f - pos.y));
                        SwingMissionRange.Stay("the skydive", off, 80f);
                    }
                    break;
                case State.Falling:
                    KeepZoneClear();
                    // The 0.3 s grace gives Holding time to turn true after the jump before losing
                    // it ends the run.
                    if (SwingParachute.Deployed) Go(State.Canopy);
                    else if (!SwingParachute.Holding && _t > 0.3f) End("out of the chute in the fall");
                    break;
                case State.Canopy:
                    KeepZoneClear();
                    if (!SwingParachute.Holding && _t > 0.3f) { End("out of the chute before the ground"); break; }
                    Lessons(Time.deltaTime);
                    break;
                case State.Results:
                    // Results stay up for 6.5 s; the fade in OnGUI finishes by 6.4 s.
                    if (_t > 6.5f) End(null);
                    break;
            }
        }

        // The zone was drawn where the truck was or where the line has to go, so
        // the town doesn't get to put a ride and a row there while he's up here.
        void KeepZoneClear()
        {
            // Clears only when this jump has a street zone, and at most once a second while he is
            // in the air.
            if (!_zone || Time.time < _clearedAt + 1f) return;
            _clearedAt = Time.time;
            SwingSkyStop.ClearZone();
        }

        /// <summary>
        /// Every change of state restarts _t; entering Canopy restarts the lessons, and entering
        /// Fading allows a new move to the edge.
        /// </summary>
        void Go(State s)
        {
            _state = s;
            _t = 0f;
            if (s == State.Canopy) { _lesson = 0; _did = 0f; _lessonT = 0f; }
            if (s == State.Fading) { _faded = false; Debug.Log("[SWING] skydive · up to the edge"); }
        }

        /// <summary>
        /// Called once, when the fade reaches black. If the fast travel fails, the reason is logged
        /// and the jump ends at once. Otherwise it faces him and the camera along the edge yaw,
        /// asks the stop for the landing point, settles the truck, and rebuilds the target and
        /// windsock. It then arms the parachute flags and logs a summary of the jump.
        /// </summary>
        void ToTheEdge()
        {
            if (!SwingFastTravel.ToSpot(_motor, SwingSkyStop.EdgeSpot, out string why))
            {
                Debug.Log("[SWING] skydive · not now — " + why);
                End(null);
                return;
            }
            _motor.FaceYaw(SwingSkyStop.EdgeYaw);
            var cam = FindFirstObjectByType<SwingCameraRig>();
            if (cam != null) cam.SnapLook(SwingSkyStop.EdgeYaw, -12f);
            // The landing point: the landing zone on a street corridor, or the
            // small circle on an ordinary roof.
            bool zoneWas = SwingSkyStop.LandingZone(out Vector3 at);
            _zone = zoneWas;
            _targetR = SwingSkyStop.ZoneRadius;
            _via = SwingSkyStop.ZoneVia;
            // A zero via vector means there is no corner, so the target is marked from the start.
            _viaDone = _via == Vector3.zero;   // no turn on the way: nothing to fly by first
            _truckThere = false;
            var van = SwingDepot.HisTruck;
            // The landing zone wants its truck by it; when it's allowed, the truck
            // is brought there.
            bool onTheLot = !SwingDepot.TruckInTheLot || (SwingSaveGame.InStory && PlayerPrefs.GetInt("swing.story.stage", 0) >= 2);
            if (zoneWas && van != null && van.root != null)
            {
                // The "near" margin: the truck is either by the mark or it isn't.
                if (Flat(van.root.position - at) <= (FirstJump ? 9f : TruckNear)) _truckThere = true;
                else if (onTheLot && SwingDepot.BringHisTruck(SwingSkyStop.ZoneTruck))
                    _truckThere = Flat(van.root.position - at) <= 90f;
            }
            // Clears the zone once now; KeepZoneClear repeats it while he is in the air.
            if (zoneWas) SwingSkyStop.ClearZone();
            // Destroys a target left over from a retry before a new one is made, so only one is
            // shown.
            if (_target != null) Destroy(_target.gameObject);
            _target = SwingSkyStop.MakeTarget(at, _targetR, zoneWas ? "Landing zone" : "Landing target (his circle)");
            Windsock(_target, at);
            _targetAt = at;
            // On the story's first jump into a landing zone, the canopy flies him
            // onto the target hands off.
            SwingParachute.Easy = FirstJump && zoneWas;
            SwingParachute.EasyTarget = at;
            SwingParachute.TeaseFlight = true;
            SwingParachute.Gear(true);
            // Names the zone's ground for the log line only.
            string where = SwingSkyStop.ZoneGround == SwingSkyStop.Ground.Open ? "open ground"
                : SwingSkyStop.ZoneGround == SwingSkyStop.Ground.Pavement ? "a pavement"
                : SwingSkyStop.ZoneGround == SwingSkyStop.Ground.Kerb ? "the kerb of the street" : "the street's kerbside bay";
            Debug.Log("[SWING] skydive · on the edge, " + (SwingSkyStop.EdgeSpot.y - at.y).ToString("0")
                + " m up; the target " + Flat(at - SwingSkyStop.EdgeSpot).ToString("0") + " m out at "
                + at.ToString("0") + ", " + (!zoneWas ? "on the circle"
                : "the landing zone: " + where + " (r " + _targetR.ToString("0.0") + ")"
                    + (SwingSkyStop.ZoneShort ? ", as far toward the course's start as he can be asked to fly" : " by the course's start")
                    + ", " + SwingSkyStop.ZoneFly.ToString("0") + " m to fly"
                    + (_viaDone ? "" : " by the street (the turn at " + _via.ToString("0") + ")")
                    + (_truckThere ? ", his truck by it" : ", no truck of his by it")) + (zoneWas ? " · the canopy makes "
                + SwingSkyStop.ReachMetres.ToString("0") + " m off this roof opened late" : ""));
        }

        // A sock on a short pole beside the mark, leaning with the ocean's wind;
        // the landing zone may give its own spot for it.
        static Material _sockWhite, _sockOrange;
        /// <summary>
        /// The ocean's wind angle in degrees becomes a direction on the ground plane. The sock
        /// stands to the side of the mark at the target radius plus 1.6 m, unless a zone gives its
        /// own spot. Its parts are children of the target, so they are destroyed with it.
        /// </summary>
        void Windsock(Transform target, Vector3 at)
        {
            if (target == null) return;
            float a = SwingOcean.Wind * Mathf.Deg2Rad;
            Vector3 dir = new Vector3(Mathf.Cos(a), 0.0f, Mathf.Sin(a));
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            Vector3 sock = at + side * (_targetR + 1.6f);
            if (_zone && SwingSkyStop.ZoneSock != Vector3.zero) sock = SwingSkyStop.ZoneSock;
            // The two materials are static and made once, then shared by every windsock.
            if (_sockWhite == null)
                _sockWhite = new Material(Shader.Find("Standard")) { name = "Windsock white", color = new Color(0.92f, 0.92f, 0.9f) };
            if (_sockOrange == null)
                _sockOrange = new Material(Shader.Find("Standard")) { name = "Windsock orange", color = new Color(1.0f, 0.42f, 0.08f) };
            var white = _sockWhite;
            var orange = _sockOrange;
            var pole = SwingPrimitives.Create(target, "Windsock pole", PrimitiveType.Cylinder, white);
            pole.position = sock + Vector3.up * 1.6f;
            pole.localScale = new Vector3(0.07f, 1.6f, 0.07f);
            // The extra 90° about X turns each cylinder's long axis from up to the wind direction,
            // so the bands lie along the wind.
            var rot = Quaternion.LookRotation(dir, Vector3.up) * Quaternion.Euler(90f, 0f, 0f);
            for (int i = 0; i < 4; i++)
            {
                var band = SwingPrimitives.Create(target, "Windsock", PrimitiveType.Cylinder, (i % 2 == 0) ? orange : white);
                // Four bands alternate orange and white, starting with orange. Their radius
                // narrows from 0.34 to 0.2, and each one sits 0.36 m further downwind and 0.04 m
                // lower than the one before, so the sock droops.
                float r = Mathf.Lerp(0.34f, 0.2f, i / 3f);
                band.position = sock + Vector3.up * 3.05f + dir * (0.22f + i * 0.36f) + Vector3.down * (0.04f * i);
                band.rotation = rot;
                band.localScale = new Vector3(r, 0.18f, r);
            }
        }

        /// <summary>
        /// Records when the flight tease fired; OnGUI times the "NOT YET." card from it.
        /// </summary>
        void OnTeased()
        {
            _teasedAt = Time.time;
            Debug.Log("[SWING] skydive · the tease: flight, for a moment");
        }

        /// <summary>
        /// Ignores landings outside Falling and Canopy. It scores the flat distance to the mark and
        /// reacts with 2 for no chute, 0 inside the radius and 1 otherwise. A story canopy landing
        /// sets StoryJumpKey, which ends FirstJump.
        /// </summary>
        void OnLanded(Vector3 at, float speed, bool canopy)
        {
            if (_state != State.Falling && _state != State.Canopy) return;
            _landD = Flat(at - _targetAt);
            _landCanopy = canopy;
            if (canopy && SwingSaveGame.InStory)
            {
                PlayerPrefs.SetInt(StoryJumpKey, 1);
                PlayerPrefs.Save();
            }
            Debug.Log("[SWING] skydive · down " + _landD.ToString("0.0") + " m from the target at "
                + speed.ToString("0.0") + " m/s" + (canopy ? "" : ", no chute"));
            SwingSkyStop.React(!canopy ? 2 : _landD < _targetR ? 0 : 1, at);
            Go(State.Results);
        }

        // Retry from the pause menu is back on the edge.
        public static void MenuRetry()
        {
            // Going back to Fading fades again and reruns ToTheEdge, which moves him and rebuilds
            // the target.
            if (Running) _it.Go(State.Fading);
        }

        // Quit ends the jump; if he's still in the air he's put back at the
        // foot of the stop.
        public static void MenuQuit()
        {
            if (!Running) return;
            var m = _it._motor;
            // Whether he is in the air is read before End runs, and only then is he moved to the
            // foot spot.
            bool never = m != null && !m.Grounded;   // still in the air
            _it.End("quit from the pause menu");
            if (never && SwingSkyStop.Ready) SwingFastTravel.ToSpot(m, SwingSkyStop.FootSpot, out _);
        }

        /// <summary>
        /// Grants a queued unlock; the grant's callback clears _telling and starts the unlock
        /// card's timer. It then resets the state and the parachute flags. The target is destroyed
        /// after a delay, and clearing the reference keeps ToTheEdge from destroying it a second
        /// time.
        /// </summary>
        void End(string why)
        {
            // The unlock is told once the jump is over.
            if (_tellUnlock)
            {
                _tellUnlock = false;
                _telling = true;
                SwingPowerGrant.GrantPerk(1,
                    "NEW ABILITY  ·  PARACHUTE", () => { _telling = false; _unlockAt = Time.time; });
            }
            _state = State.Idle;
            _t = 0f;
            _fade = 0f;
            SwingParachute.TeaseFlight = false;
            SwingParachute.Easy = false;
            SwingParachute.Gear(false);
            if (why != null) Debug.Log("[SWING] skydive · " + why.ToLowerInvariant());
            if (_target != null) Destroy(_target.gameObject, TruckNear);
            _target = null;
        }

        /// <summary>
        /// Distance on the ground plane only; for example, (3, 10, 4) gives 5.
        /// </summary>
        static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        // One at a time: each lesson moves on once he's done it for a moment,
        // or after a few seconds.
        void Lessons(float dt)
        {
            // Lessons run in order: steer with |x| over 0.35 for 0.9 s or 8 s, brake with y under
            // -0.35 for 0.8 s or 8 s, dive with y over 0.35 for 0.6 s or 7 s, then a soft landing
            // or 10 s. Each advance plays a confirm sound.
            if (_lesson >= 4) return;
            var mv = _input != null ? _input.Move : Vector2.zero;
            _lessonT += dt;
            bool done;
            switch (_lesson)
            {
                case 0: _did += Mathf.Abs(mv.x) > 0.35f ? dt : 0f; done = _did > 0.9f || _lessonT > 8f; break;
                case 1: _did += mv.y < -0.35f ? dt : 0f; done = _did > 0.8f || _lessonT > 8f; break;
                case 2: _did += mv.y > 0.35f ? dt : 0f; done = _did > 0.6f || _lessonT > 7f; break;
                default: done = SwingParachute.Soft || _lessonT > 10f; break;
            }
            if (!done) return;
            _lesson++;
            _did = 0f;
            _lessonT = 0f;
            SwingSfx.HitConfirm(false);
        }

        // The pack goes on once he's been aloft a moment, out of a skydive, and
        // first high enough above the ground under him to pull.
        const float AirPackAfter = 0.2f;
        const float PullHeight = 22f;
        const float CardFor = 6f;
        bool _packUp;
        /// <summary>
        /// _aloftFor counts unscaled seconds aloft and resets on the ground. The pack needs 0.2 s
        /// aloft, the Idle state, no power, the chute learned and perk 1 shown, and none of the
        /// blocking activities. Once _packUp is set, the height is not checked again until he lands
        /// or a state starts.
        /// </summary>
        bool PackWanted()
        {
            bool high = _motor != null && _motor.isActiveAndEnabled && _motor.Aloft;
            _aloftFor = high ? _aloftFor + Time.unscaledDeltaTime : 0f;
            if (!high || _aloftFor < AirPackAfter || _state != State.Idle) { _packUp = false; return false; }
            if (!SwingAbilityWheel.NoAbility || !Learned
                || !SwingPowerGrant.PerkShown(1)) return false;
            if (SwingParachute.Holding || SwingDriver.Active || SwingDriver.Transitioning
                || SwingCutscene.Playing || SwingCutscene.HidesHim || SwingBoats.AtHelm
                || SwingAircraft.Piloting || SwingDirector.On || SwingHomeScreen.Active || _onRope
                || SwingPlayerDamage.Dead || SwingSpace.InSpace || SwingSwim.Wet) return false;
            if (_combat == null) _combat = _motor.GetComponent<SwingPlayerCombatState>();
            if (_rb == null) _rb = _motor.GetComponent<Rigidbody>();
            if (_rb == null || _rb.isKinematic || (_combat != null && _combat.IsDown)) return false;
            if (!_packUp)
            {
                var here = _motor.transform.position;
                // Only the first showing needs him PullHeight (22 m) above the ground under him.
                if (here.y - SwingParachute.GroundAt(here) < PullHeight) return false;   // not yet — the pack waits
                _packUp = true;
            }
            return true;
        }

        SwingPlayerCombatState _combat;

        Rigidbody _rb;
        float _fallT, _aloftFor;

        /// <summary>
        /// Counts a fall only when he is ungrounded, not climbing, not down, and dropping faster
        /// than 4 m/s. Any blocking condition resets the fall timer. After 0.35 s of falling at 22
        /// m or more above the ground, _canPull shows the prompt, and a fresh A press calls Pull.
        /// </summary>
        void OwnChute(float dt)
        {
            _canPull = false;
            // Uses the press edge worked out earlier in Update, so holding A from before the fall
            // does not pull the chute.
            bool aNow = _aPress;
            if (!Learned || !SwingAbilityWheel.NoAbility || SwingParachute.Holding
                || SwingDriver.Active || SwingCutscene.Playing || _onRope || SwingPlayerDamage.Dead
                || SwingSpace.InSpace || SwingSpace.Heat > 0.25f)
            { _fallT = 0f; return; }
            if (_rb == null) _rb = _motor.GetComponent<Rigidbody>();
            if (_combat == null) _combat = _motor.GetComponent<SwingPlayerCombatState>();
            if (_rb == null || _rb.isKinematic || _motor.Grounded || _motor.Climbing
                || (_combat != null && _combat.IsDown)) { _fallT = 0f; return; }
            var vel = _rb.linearVelocity;
            if (vel.y > -4f) { _fallT = 0f; return; }
            _fallT += dt;
            var pos = _motor.transform.position;
            // From the air proper: the ground under him reads his height.
            if (_fallT < 0.35f || pos.y - SwingParachute.GroundAt(pos) < PullHeight) return;
            _canPull = true;
            if (aNow && SwingParachute.Pull(pos, vel))
            {
                _canPull = false;
                Debug.Log("[SWING] skydive · his own chute, pulled in a fall " + (pos.y - SwingParachute.GroundAt(pos)).ToString("0") + " m up");
            }
        }

        // NEW ABILITY, followed by how to use it, for a few seconds after the
        // unlock has been told.
        void UnlockCard(float W, float H, float k)
        {
            // Shows for CardFor (6 s) after the unlock, but not while the HUD card owns the screen
            // or the ability wheel is open. Alpha rises over 0.3 s and falls from 5.2 s to 6.0 s;
            // at 5.5 s it is 1 × (1 - 0.375) = 0.625.
            float age = Time.time - _unlockAt;
            if (age < 0f || age > CardFor) return;
            if (SwingHud.Now == SwingHud.Owner.Card) return;
            if (SwingAbilityWheel.Open) return;
            float a = Mathf.Clamp01(age / 0.3f) * (1f - Mathf.Clamp01((age - 5.2f) / 0.8f));
            // The bindings inside the line are the game's own — {A} is the action,
            // whatever it's bound to.
            SwingUI.HintLine(H * 0.24f, "ANY TIME YOU FALL FROM HIGH UP WITH NO POWER ON", SwingUI.Ink, a);
            SwingUI.HintLine(H * 0.24f + 42f * k, "PRESS {A} TO OPEN YOUR CHUTE", SwingUI.Ink, a);
        }

        // True while the unlock is being told or its card is on screen.
        public static bool Telling => _it != null && (_it._telling
            || (Time.time - _it._unlockAt >= 0f && Time.time - _it._unlockAt < CardFor));
        bool _zone;   // a street's corridor this time?

        // His mark, on the way down: a diamond on the target with its distance,
        // or an arrow line when it's off screen. While there's a turn to fly by
        // first, the mark is on the street's corner instead.
        void TargetMark(float a)
        {
            // While a corner is pending, his progress is his flat offset from the edge, projected
            // onto the edge-to-corner line. The corner counts as passed within 8 m of its end, or
            // once he is 10 m nearer the target than the corner is. For example, with the corner
            // 60 m out, a progress of 53 (more than 52) passes it. Once set, _viaDone stays true
            // until the next ToTheEdge.
            if (a <= 0.002f) return;
            var cam = Camera.main;
            if (cam == null || _target == null || _motor == null) return;
            float W = Screen.width, H = Screen.height, k = SwingUI.K;
            var tgt = _targetAt;
            string tag = "TARGET";
            // Past the corner (or already nearer the target than it is), the
            // mark goes to the target for good.
            if (!_viaDone)
            {
                var me = _motor.transform.position;
                var to = _via - SwingSkyStop.EdgeSpot;
                to.y = 0f;
                float on = to.magnitude;
                float played = on > 0.1f
                    ? Vector3.Dot(new Vector3(me.x - SwingSkyStop.EdgeSpot.x, 0.0f, me.z - SwingSkyStop.EdgeSpot.z), to / on)
                    : on;
                if (played > on - 8f || Flat(me - _targetAt) < Flat(_via - _targetAt) - 10f) _viaDone = true;
                else { tgt = _via; tag = "THE STREET"; }
            }
            string meters = Flat(_motor.transform.position - tgt).ToString("0") + " M";
            var vp = cam.WorldToViewportPoint(tgt + Vector3.up * 0.6f);
            var col = new Color(1f, 0.42f, 0.18f, a);
            // The mark counts as on screen only in front of the camera and inside a 4% side margin
            // and a 6% top and bottom margin.
            bool on2d = vp.z > 0.0f && vp.x > 0.04f && vp.x < 0.96f && vp.y > 0.06f && vp.y < 0.94f;
            if (on2d)
            {
                // Viewport y runs upward, while GUI y runs downward, hence the flip.
                float mx = vp.x * W, my = (1f - vp.y) * H;
                float d = 9f * k;
                var old = GUI.matrix;
                // A square rotated 45° about the mark's point draws the diamond; the saved matrix
                // is put back before the text.
                GUIUtility.RotateAroundPivot(45f, new Vector2(mx, my));
                SwingUI.Fill(new Rect(mx - d - 2f * k, my - d - 2f * k, 2f * (d + 2f * k), 2f * (d + 2f * k)), new Color(0, 0, 0, 0.55f * a));
                SwingUI.Fill(new Rect(mx - d, my - d, 2f * d, 2f * d), col);
                GUI.matrix = old;
                SwingUI.Text(new Rect(mx - 100f * k + 1.5f * k, my + 14f * k + 1.5f * k, 200f * k, 22f * k), tag + "  " + meters, 16, new Color(0, 0, 0, 0.7f * a), TextAnchor.MiddleCenter, false);
                SwingUI.Text(new Rect(mx - 100f * k, my + 14f * k, 200f * k, 22f * k), tag + "  " + meters, 16, col, TextAnchor.MiddleCenter, false);
            }
            else
            {
                // Off screen to him: which way first and how far after.
                var toT = tgt - cam.transform.position;
                toT.y = 0f;
                var fwdF = cam.transform.forward;
                fwdF.y = 0f;
                // The angle is measured on the ground plane from the camera's forward direction.
                // Within ±25° the target reads as below him; negative angles get the left arrow
                // and the rest get the right arrow.
                float ang = toT.sqrMagnitude > 0.01f && fwdF.sqrMagnitude > 0.01f ? Vector3.SignedAngle(fwdF, toT, Vector3.up) : 0f;
                string arrow = Mathf.Abs(ang) < 25f ? tag + " BELOW  ·  " + meters
                    : ang < 0f ? "<  " + tag + "  ·  " + meters : tag + "  ·  " + meters + "  >";
                Line(H * 0.37f, arrow, col, a);
            }
        }

        /// <summary>
        /// Draws on repaint events only. The two text rows sit at 20% of the screen height and 56
        /// scaled pixels below it. Idle shows the unlock card and the jump, not-yet or pull
        /// prompts; other states draw the fade overlay, then their own text.
        /// </summary>
        void OnGUI()
        {
            if (Event.current.type != EventType.Repaint) return;
            float W = Screen.width, H = Screen.height, k = SwingUI.K;
            GUI.depth = -35;
            float lower = H * 0.2f;
            float second = lower + 56f * k;
            if (_state == State.Idle)
            {
                UnlockCard(W, H, k);
                if (OwnsY) Line(H * 0.72f, "PRESS {Y}  ·  JUMP", SwingUI.GoodC, 1f);
                else if (_notYet) Line(H * 0.72f, "NOT YET", SwingUI.Ink, 1f);
                // The pulse swings the alpha between 0.3 and 1.0.
                if (_canPull) Big(lower, "PULL YOUR CHUTE  ·  {A}", SwingUI.GoodC,
                    0.65f + 0.35f * Mathf.Sin(Time.time * 6f));
                return;
            }
            if (_fade > 0.001f) SwingUI.Fill(new Rect(0, 0, W, H), new Color(0, 0, 0, _fade));
            float pulse = 0.65f + 0.35f * Mathf.Sin(Time.time * 6f);
            switch (_state)
            {
                case State.Edge:
                    Big(lower, "RUN OFF THE EDGE", SwingStoryGuide.Directive, 1f - _fade);
                    Line(second, !_zone ? "THE TARGET'S ON THE CIRCLE BELOW"
                        : !_viaDone ? (_truckThere ? "FOLLOW THE STREET TO YOUR TRUCK" : "FOLLOW THE STREET TO THE TARGET")
                        : (_truckThere ? "FLY BACK TO YOUR TRUCK" : SwingSkyStop.ZoneShort ? "FLY TO THE TARGET" : "FLY BACK TO THE COURSE"), SwingUI.Ink, 1f - _fade);
                    break;
                case State.Falling:
                    // For the first 2.5 s of Falling the fly hint shows, unless the tease was
                    // used. Between 1.5 and 3.2 s after a tease, "NOT YET." shows and fades from
                    // 2.6 s. After that, the pull prompt shows.
                    float seen = Time.time - _teasedAt;
                    if (!SwingParachute.TeaseUsed && _t < TeaseOffer)
                        Big(lower, "HOLD {RT|E}  ·  FLY", SwingStoryGuide.Directive, pulse);
                    else if (seen < 3.2f && seen > 1.5f)
                        Big(lower, "NOT YET.", SwingStoryGuide.Directive, 1f - Mathf.Clamp01((seen - 2.6f) / 0.6f));
                    else
                    {
                        Big(lower, "PULL YOUR CHUTE  ·  {A}", SwingStoryGuide.Directive, pulse);
                        Line(second, "PULL IT HIGH: MORE TIME TO STEER FOR THE TARGET", SwingUI.Ink, 0.9f);
                    }
                    TargetMark(0.9f);
                    break;
                case State.Canopy:
                    float ground = SwingParachute.AboveGround;
                    string work, how;
                    // Below 9 m above the ground, the flare prompt replaces any lesson; each
                    // string holds two variants split by "||".
                    if (ground < 9f) { work = "FLARE  ·  PULL BACK NOW||FLARE  ·  HOLD S NOW"; how = "THE BRAKES, ALL THE WAY, AS YOUR FEET COME DOWN"; }
                    else
                    {
                        switch (_lesson)
                        {
                            case 0: work = "STEER  ·  LEFT STICK||STEER  ·  A / D"; how = "LEFT AND RIGHT TURN THE CANOPY"; break;
                            case 1: work = "SLOW DOWN  ·  PULL BACK||SLOW DOWN  ·  HOLD S"; how = "THE BRAKES: LESS SPEED, A SOFTER LANDING"; break;
                            case 2: work = "SPEED UP  ·  PUSH FORWARD||SPEED UP  ·  HOLD W"; how = "A DIVE: FAST AND STEEP. PULL OUT OF IT TO SWOOP"; break;
                            case 3: work = "CLICK THE LEFT STICK  ·  SOFT LANDING||CTRL  ·  SOFT LANDING"; how = "A RING SHOWS WHERE YOU'LL COME DOWN"; break;
                            default:
                                work = SwingParachute.Soft ? "PUT THE RING ON THE TARGET"
                                    : (!_zone ? "HEAD FOR THE TARGET"
                                    : (_truckThere ? "HEAD FOR THE TARGET BY YOUR TRUCK" : "HEAD FOR THE LANDING ZONE"));
                                how = SwingParachute.Soft
                                    ? "STEER IT ONTO THE RED AND WHITE  ·  CLICK AGAIN TO SWOOP||STEER IT ONTO THE RED AND WHITE  ·  CTRL AGAIN TO SWOOP"
                                    : (SwingParachute.Easy
                                    ? "HANDS OFF AND IT FLIES YOU IN  ·  STEER WHENEVER YOU LIKE"
                                    : "CLICK THE LEFT STICK: THE RING SHOWS WHERE YOU'LL LAND||CTRL: THE RING SHOWS WHERE YOU'LL LAND");
                                break;
                        }
                    }
                    Big(lower, work, SwingStoryGuide.Directive, ground < 9f ? pulse : 1f);
                    Line(second, how, SwingUI.Ink, 0.9f);
                    TargetMark(0.95f);
                    break;
                case State.Results:
                    float ra = Mathf.Clamp01(_t / 0.3f) * (1f - Mathf.Clamp01((_t - 5.6f) / 0.8f));
                    // Under 1.5 m is a bullseye, under the target radius is on target, and
                    // anything else is down. With a radius of 4.5, a landing 3.2 m away reads ON
                    // TARGET in the good colour.
                    string verdict = !_landCanopy ? "NO CHUTE" : _landD < 1.5f ? "BULLSEYE" : _landD < _targetR ? "ON TARGET" : "DOWN";
                    Big(lower, verdict, !_landCanopy ? SwingUI.DangerC : _landD < _targetR ? SwingUI.GoodC : SwingUI.Ink, ra);
                    Line(second, _landCanopy ? _landD.ToString("0.0") + " M FROM THE TARGET" : "PULL IT SOONER NEXT TIME", SwingUI.Ink, ra);
                    break;
            }
        }

        /// <summary>
        /// The id under which the big text reserves its HUD block.
        /// </summary>
        static readonly int BigTag = SwingHud.Id("skydive.big");

        /// <summary>
        /// Measures the text at size 28 into a box centred on the screen. SwingHud.Block may move
        /// the box, so y shifts by the same amount before the shadow and text are drawn, and
        /// EndBlock closes the block.
        /// </summary>
        static void Big(float y, string text, Color c, float a)
        {
            if (a <= 0.002f) return;
            float W = Screen.width, k = SwingUI.K;
            float h = SwingType.Size(SwingType.Clean(text), SwingType.Step(28), false).y, w = SwingUI.Width(text, 28) + 16f * k;
            var box = new Rect(W * 0.5f - w * 0.5f, y + 25f * k - h * 0.5f - 6f * k, w, h + 12f * k);
            y += SwingHud.Block(box, BigTag).y - box.y;
            SwingUI.Text(new Rect(2f * k, y + 2f * k, W, 50f * k), text, 28, new Color(0, 0, 0, 0.7f * a), TextAnchor.MiddleCenter, false);
            SwingUI.Text(new Rect(0, y, W, 50f * k), text, 28, new Color(c.r, c.g, c.b, a), TextAnchor.MiddleCenter, false);
            SwingHud.EndBlock();
        }

        // The same one-line card the centre of the screen uses.
        static void Line(float y, string text, Color c, float a)
        {
            // Skips near-invisible text, as Big does, before handing the line to the shared hint
            // card.
            if (a <= 0.002f) return;
            SwingUI.HintLine(y, text, c, a);
        }
    }
}
