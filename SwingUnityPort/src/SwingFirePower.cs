/*
 * Drives a fire power for the player object. Each LateUpdate it aims every held hand through the
 * camera crosshair, a hover lock or a marked target, sprays and pours fuel along that aim, and on
 * a per-hand cooldown shoves the body off the surface it hit. Per-hand state lives in two Hand
 * objects: Aim fills them, and Step, Push, FireAnim and AimPoint read them. The static StrikeBlast
 * and StrikeLanded reach the instance through a static field set in Awake, and StrikeBlast leaves
 * a flare that LateUpdate emits for a short while. FireSlam knocks back opponents, the rival,
 * vehicles and bystanders in a radius, and Update burns a hover chopper while the stream is held.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// FIRE's pointable powers.
    ///
    /// The stream. Aim with the crosshair, hold wall-run, and fuel pours from his palms at the
    /// surface the crosshair is on. A locked or marked target gets a lobbed stream that allows
    /// for the fuel's fall and drag.
    ///
    /// The shove. When the stream hits a surface within reach it pushes him off it, at most
    /// once per cooldown per hand.
    ///
    /// The slam. Ignites the ground and knocks back opponents, the rival, vehicles and
    /// bystanders inside the slam radius.
    ///
    /// The flare. A short burst of licks off the hand or foot that struck.
    /// </summary>
    [DefaultExecutionOrder(60)]
    public sealed class SwingFirePower : MonoBehaviour
    {
        /// <summary>The crosshair the beam looks down: the web system's, else main.</summary>
        [Tooltip("Camera the crosshair is measured from. Left empty it takes the web system's aim camera, then Camera.main.")]
        public Camera aimCamera;
        /// <summary>
        /// FireSlam multiplies the slam centre and radius by this before every distance test
        /// against opponents, the rival, vehicles and standing bystanders.
        /// </summary>
        private const float U = 6.76f;

        /// <summary>
        /// Aim also reuses this value to stop the locked raycast this many metres short of the
        /// target.
        /// </summary>
        private const float Tail = 0.15f; // the burst goes on a moment after the hand closes
        /// <summary>
        /// Counts shoves and blocked shoves since the stream was pressed; it resets on a fresh
        /// press, so only the first of them raises a shake.
        /// </summary>
        private int _pulses;
        /// <summary>
        /// StoryNoShove blocks the shove while grounded; StoryFireproof keeps SwingFire.Fireproof
        /// on even when the fire power is off.
        /// </summary>
        public static bool StoryNoShove, StoryFireproof;

        /// <summary>
        /// Runs at subsystem registration, so both story flags start false in each play session,
        /// also when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void FreshStory()
        {
            StoryNoShove = false;
            StoryFireproof = false;
        }

        private SwingInput _input;
        private SwingPlayerMotor _motor;
        private SwingProceduralRig _rig;
        private SwingWebSystem _webs;
        private Rigidbody _rb;
        private SwingCombat _combat;
        /// <summary>
        /// The latest instance to run Awake. The static strike hooks act through it and return at
        /// once while it is null.
        /// </summary>
        private static SwingFirePower _it;

        /// <summary>Is he playing FIRE with the stream held.</summary>
        public bool Holding { get; private set; }

        /// <summary>
        /// Gives index 0 for the left Hand and 1 for the right into _marked and _markAt; any Hand
        /// that is not _l counts as right.
        /// </summary>
        private int Ix(Hand h) => h == _l ? 0 : 1;

        /// <summary>How far a hover target may be from him to be locked.</summary>
        public const float HoverReach = 30f;

        private SwingLockOn _lock;

        /// <summary>
        /// Physics of the simulated fuel in Lob: gravity in m/s², a drag factor multiplied by speed
        /// and velocity, and the longest flight in seconds that the simulation samples.
        /// </summary>
        private const float FuelGravity = 9.81f;
        private const float FuelDrag = 0.035f;
        private const float FuelLife = 1.7f;
        /// <summary>
        /// Damage a second fed to the hover chopper by Update, scaled by frame time.
        /// </summary>
        private const float ChopperFlameRate = 1.1f;
        private Transform _flaring;  // the hand or foot flaring, set for the life of its flare
        /// <summary>
        /// Time.time at which Flare stops emitting; this is scaled time, unlike the stream's
        /// unscaled timers.
        /// </summary>
        private float _flareUntil;
        private bool _flareKick;     // a kick's flare is bigger
        private SwingOpponentDirector _director;
        private SwingRival _rival;

        /// <summary>How far the hand's fire animation is still running, 1 while spraying, down to 0.</summary>
        public float FireAnim(bool left) => Mathf.Clamp01(((left ? _l : _r).until - Time.unscaledTime) / Tail);

        /// <summary>Where the given hand's stream is aimed.</summary>
        public Vector3 AimPoint(bool left) => left ? _l.to : _r.to;

        /// <summary>The slam's animation weight, 1 at the slam and fading over a moment.</summary>
        public float SlamAnim => Mathf.Clamp01(1f - (Time.unscaledTime - _slamAt) / 0.22f);

        /// <summary>
        /// Caches sibling components once. Later code null-checks each of them, except _input,
        /// which is read only after live has confirmed it exists.
        /// </summary>
        private void Awake()
        {
            _it = this;
            _input = GetComponent<SwingInput>();
            _motor = GetComponent<SwingPlayerMotor>();
            _webs = GetComponent<SwingWebSystem>();
            _rb = GetComponent<Rigidbody>();
            _combat = GetComponent<SwingCombat>();
        }

        private void LateUpdate()
        {
            // Looked up each frame until found. While it is null, the stream starts at the chest,
            // and strike flares and pilot flames do nothing.
            if (_rig == null)
                _rig = GetComponentInChildren<SwingProceduralRig>();
            // Filled only when empty: the web system's aim camera if set, else Camera.main. A
            // destroyed camera also tests as empty under Unity's bool check.
            if (!aimCamera)
                aimCamera = _webs && _webs.aimCamera ? _webs.aimCamera : Camera.main;
            // The crosshair height follows the web system every frame, overriding the inspector
            // value whenever a web system exists.
            if (_webs)
                aimViewportY = _webs.aimViewportY;
            // Fireproofing tracks whether the power is chosen, and the story flag forces it on
            // regardless.
            bool on = SwingAbilityWheel.FireEnabled;
            SwingFire.Fireproof = on;
            if (StoryFireproof)
                SwingFire.Fireproof = true;
            // The stream is live only with the power on, input present, no menu or settings open,
            // SwingDirector off, and not wet.
            bool live = on && _input != null && !_input.MenuOpen && !_input.SettingsOpen && !SwingDirector.On;
            bool wet = SwingSwim.Wet;
            if (wet)
                live = false;
            float now = Time.unscaledTime;
            float dt = Time.deltaTime;
            bool held = live && (_input.WallRunLeftHeld || _input.WallRunRightHeld);
            // A press that follows a frame without one restarts the pulse count, so the next shove
            // shakes again.
            if (held && !Holding)
                _pulses = 0;
            Holding = held;
            // A nonzero AnimalSpray makes Step pour beasts instead of fuel, and it silences pilot
            // flames, flares and the flamethrower loop.
            int beasts = SwingAbilityWheel.AnimalSpray;
            Step(_l, true, live, now, dt, beasts);
            Step(_r, false, live, now, dt, beasts);
            // Pilot flames run on each hand that is not spraying, even while the stream is not
            // live, but not while paused (dt of zero), while the director is on, or while wet.
            if (on && beasts == 0 && dt > 0f && !SwingDirector.On && !wet)
            {
                if (!live || !_input.WallRunLeftHeld) Pilot(HandOf(true));
                if (!live || !_input.WallRunRightHeld) Pilot(HandOf(false));
            }
            if (on && beasts == 0 && dt > 0f && !wet)
                Flare();
            Vector3 chest = transform.position + Vector3.up * 1.2f;
            // The loop gets volume 1 while either hand streams fuel and 0 otherwise, placed at the
            // chest.
            SwingSfx.LoopAt("flamethrower", held && beasts == 0 ? 1f : 0f, chest, 6f, 1f, 3f);
        }

        /// <summary>A small pilot flame on an idle hand.</summary>
        private void Pilot(Transform hand)
        {
            // About 45% of calls skip the flame, so an idle hand flickers rather than burning
            // steadily.
            if (hand == null || Random.value > 0.55f)
                return;
            SwingFire.Lick(hand.position + Random.insideUnitSphere * 0.03f,
                Vector3.up * 0.7f + (_rb ? _rb.linearVelocity * 0.8f : Vector3.zero), Random.Range(0.06f, 0.12f));
        }

        private Transform HandOf(bool left)
        {
            if (_rig == null)
                return null;
            return left ? _rig.BoneWristL : _rig.BoneWristR;
        }

        /// <summary>
        /// Returns at once unless the stream is live and this hand's wall-run is held; otherwise it
        /// aims, refreshes the animation window, settles direction and speed, emits, and shoves on
        /// cooldown.
        /// </summary>
        private void Step(Hand h, bool left, bool live, float now, float dt, int beasts = 0)
        {
            if (!live || !(left ? _input.WallRunLeftHeld : _input.WallRunRightHeld))
                return;
            Aim(h);
            // FireAnim reads this: it stays at 1 while the hand is held and fades to 0 over Tail
            // seconds after release.
            h.until = now + Tail;
            Transform hand = HandOf(left);
            Vector3 from = hand != null ? hand.position : transform.position + Vector3.up * 1.2f;
            Vector3 dir = h.to - from;
            // When the aim point is under 1 cm from the hand, the body's forward is used instead
            // of a zero vector.
            if (dir.sqrMagnitude < 0.0001f)
                dir = transform.forward;
            dir.Normalize();
            // The body's velocity goes to the emitters and to Lob, whose simulation adds it to the
            // launch velocity.
            Vector3 inherit = _rb ? _rb.linearVelocity : Vector3.zero;
            float speed = spraySpeed;
            // A lock leads the moving target by its velocity. A mark has no velocity, so Lob only
            // allows for fall and drag, after the direction is first pointed straight at the mark.
            if (h.locked)
                Lob(from, h.to, h.lockVel, inherit, ref dir, ref speed);
            else if (_marked[Ix(h)])
            {
                Vector3 md = _markAt[Ix(h)] - from;
                if (md.sqrMagnitude > 0.0001f) dir = md.normalized;
                Lob(from, _markAt[Ix(h)], Vector3.zero, inherit, ref dir, ref speed);
            }
            // With beasts chosen the hand pours them and returns before the fuel, the network
            // message and the shove.
            if (beasts > 0)
            {
                SwingApexBeasts.Pour(left, from, dir, h.to, h.hit, h.locked || _marked[Ix(h)], beasts, dt, false);
                return;
            }
            SwingFire.Spray(from + dir * 0.1f, dir, inherit, speed, sprayRate, dt, spread, true, true);
            SwingFire.Pour(left ? 0 : 1, from + dir * 0.05f, dir, inherit, speed);
            SwingNet.PowerFire(left, from, dir, speed);
            // h.ready limits the shove and rumble to once per cooldown per hand. With cooldown
            // 0.16 and frames every 1/60 s, that is about every tenth frame.
            if (now >= h.ready)
            {
                h.ready = now + cooldown;
                // Only a hit within pushRange, measured from a metre above the transform, shoves;
                // the rumble still fires on a miss.
                if (h.hit && h.hitDist <= pushRange)
                    Push(h);
                SwingRumble.Zap(left, h.hit);
            }
        }

        /// <summary>A punch or kick thrown: a flare off the nearer hand or foot.</summary>
        public static void StrikeBlast(bool kick, Vector3 at)
        {
            // Picks the hand, or for a kick the foot, nearer the strike point by squared distance;
            // a tie goes to the right side.
            if (_it == null || !SwingAbilityWheel.FireEnabled || _it._rig == null || SwingSwim.Wet)
                return;
            if (SwingAbilityWheel.AnimalSpray > 0)
                return;
            SwingProceduralRig r = _it._rig;
            Transform a = kick ? r.BoneAnkleL : r.BoneWristL, b = kick ? r.BoneAnkleR : r.BoneWristR;
            if (a == null || b == null)
                return;
            _it._flaring = (a.position - at).sqrMagnitude < (b.position - at).sqrMagnitude ? a : b;
            // A kick flares for 0.42 s of scaled time and a punch for 0.32 s.
            _it._flareUntil = Time.time + (kick ? 0.42f : 0.32f);
            _it._flareKick = kick;
            SwingSfx.Sea("fire_punch", at, kick ? 1f : 0.8f, 8f);
        }

        /// <summary>A punch or kick has landed: ignite where it landed and throw licks from there.</summary>
        public static void StrikeLanded(bool kick, Vector3 at)
        {
            // Needs no rig, unlike StrikeBlast. It ignites at the point, sends the strike over the
            // network, and throws 16 licks for a kick or 10 for a punch within 0.25 m.
            if (_it == null || !SwingAbilityWheel.FireEnabled || SwingSwim.Wet)
                return;
            if (SwingAbilityWheel.AnimalSpray > 0)
                return;
            SwingFire.Ignite(at, kick ? 0.8f : 0.6f, 1.3f, true);
            SwingNet.FireStrike(at, kick);
            int n = kick ? 16 : 10;
            for (int i = 0; i < n; i++)
            {
                Vector3 p = Random.insideUnitSphere * 0.25f;
                SwingFire.Lick(at + p, Random.insideUnitSphere * 2.5f + Vector3.up, Random.Range(0.2f, 0.4f));
            }
        }

        private void Flare()
        {
            // Emits in every LateUpdate while the flare lasts, 9 licks a frame for a kick and 6
            // for a punch, so the total grows with frame rate.
            if (_flaring == null || Time.time > _flareUntil)
                return;
            Vector3 v = _rb != null ? _rb.linearVelocity : Vector3.zero; // the licks carry the thrower's own speed
            int n = _flareKick ? 9 : 6;
            for (int i = 0; i < n; i++)
            {
                Vector3 p = Random.insideUnitSphere * (_flareKick ? 0.16f : 0.12f);
                SwingFire.Lick(_flaring.position + p, v * 0.9f + Random.insideUnitSphere * 0.6f + Vector3.up * 0.9f,
                    Random.Range(0.14f, _flareKick ? 0.34f : 0.26f));
            }
        }

        /// <summary>
        /// Starting at -9 keeps SlamAnim at 0 before the first slam, because the elapsed time is
        /// far past 0.22 s.
        /// </summary>
        private float _slamAt = -9f;

        /// <summary>FIRE's slam: with fuel it bursts and ignites the ground; either way it knocks back
        /// opponents, the rival, vehicles and bystanders within the slam radius.</summary>
        public void FireSlam(Vector3 center, Vector3 normal, bool fuel = true)
        {
            _slamAt = Time.unscaledTime;
            // A near-zero normal falls back to world up.
            Vector3 n = normal.sqrMagnitude > 0.0001f ? normal.normalized : Vector3.up;
            if (fuel)
            {
                SwingFire.Burst(center + n * 0.25f, n, 110, 16f, true, true);
                // With slamRadius 7 the ground ignites over a radius of 3.15.
                SwingFire.Ignite(center, slamRadius * 0.45f, 1.2f, true);
            }
            SwingRumble.Slam();
            if (fuel)
            {
                SwingSfx.Sea("fire_slam", center, 1f, 20f);
                SwingNet.PowerSlam(center, n, false);
            }
            else { SwingSfx.Scene("land_heavy", center, 1.25f, 20f, 22000f); SwingSfx.Scene("impact_concrete", center, 1f, 16f, 22000f); }
            // A slam without fuel shakes harder, 0.8 against 0.5.
            if (_combat != null) _combat.RaiseShake(fuel ? 0.5f : 0.8f);
            // With slamRadius 7 the tested radius rr is 47.32 in the scaled units.
            Vector3 ep = center * U; float rr = slamRadius * U;
            // Cause is set to blast only for the opponent loop and restored right after it.
            string cause = SwingArmy.Cause;
            SwingArmy.Cause = "blast";
            // The director and the rival are each found once by scene search, then cached.
            if (_director == null) _director = Object.FindFirstObjectByType<SwingOpponentDirector>();
            System.Collections.Generic.IReadOnlyList<SwingOpponent> opps = _director != null ? _director.Opponents : null;
            if (opps != null)
            {
                for (int i = 0; i < opps.Count; i++)
                {
                    SwingOpponent o = opps[i];
                    if (SwingOpponentDirector.Off(o)) continue;
                    // Distance is measured flat in x and z from the opponent's node 1, and the
                    // height gap must also stay within rr, so the test is a cylinder.
                    Vector3 hp = o.N[1].pos; float dx = hp.x - ep.x, dz = hp.z - ep.z;
                    float d = Mathf.Sqrt(dx * dx + dz * dz);
                    // At the exact centre d is replaced by 1, so the push direction comes out near
                    // zero instead of dividing by zero.
                    if (d > rr || Mathf.Abs(hp.y - ep.y) > rr) continue;
                    { float dd = d < 0.0001f ? 1f : d; float s = 1f - Mathf.Clamp01(d / rr);
                        o.cd = 0f;
                        // read before the blow, so the kill is credited to the slam
                        bool blastKilled = !o.Dead;
                        // Force, lift and damage fall off with s = 1 - d/rr. At the edge they are
                        // 40%, 50% and 35% of full; at half of rr the force is 70%.
                        SwingOpponentDamage.Hit(o, dx / dd, dz / dd, slamForce * Mathf.Lerp(0.4f, 1f, s), slamUp * Mathf.Lerp(0.5f, 1f, s),
                            null, slamDamage * Mathf.Lerp(0.35f, 1f, s), false, -1, false, false);
                        // SlamKilled receives whether the opponent was alive before the blow,
                        // together with the push direction.
                        SwingCarGore.SlamKilled(o, blastKilled, dx / dd, dz / dd, _director); }
                }
            }
            SwingArmy.Cause = cause;
            if (_rival == null) _rival = Object.FindFirstObjectByType<SwingRival>();
            if (_rival != null)
            {
                // The rival takes full slamForce and slamUp with no falloff, and is tested flat
                // only, with no height limit.
                float dx = _rival.pos.x - ep.x, dz = _rival.pos.z - ep.z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d <= rr)
                { { float dd = d < 0.0001f ? 1f : d; _rival.cd = 0f; _rival.TakeHit(dx / dd, dz / dd, slamForce, slamUp, 0.25f, null, true); } }
            }
            // Vehicles within rr of the scaled centre get 3.2 times slamForce, plus a random term
            // from -7 to 7.
            SwingVehicleImpact.ApplyAt(ep, rr, ep, slamForce * 3.2f, 70f, (Random.value - 0.5f) * 14f, 4f, true, true, true, false,
                slamForce * SwingCarCrush.SlamKJ);

            SwingBystanders crowd = SwingBystanders.Instance;
            if (crowd != null)
                foreach (SwingBystanders.Civ ci in crowd.Civs)
                {
                    // Only active, visible bystanders on a route in the stand state are struck
                    // here, with the same falloff as opponents; HitSeated then applies full force
                    // over the same radius.
                    if (ci == null || !ci.routeActive || ci.root == null || !ci.root.gameObject.activeSelf || ci.state != "stand") continue;
                    float dx = ci.pos.x - ep.x, dz = ci.pos.z - ep.z;
                    float d = Mathf.Sqrt(dx * dx + dz * dz);
                    if (d > rr || Mathf.Abs(ci.pos.y - ep.y) > rr) continue;
                    { float dd = d < 0.0001f ? 1f : d; float s = 1f - Mathf.Clamp01(d / rr);
                        SwingBystanders.HisBlow(ci, dx / dd, dz / dd, slamForce * Mathf.Lerp(0.4f, 1f, s), slamUp * Mathf.Lerp(0.5f, 1f, s),
                            true, SwingBystanders.SlamGore, -1, null); }
                }
            SwingBystanders.HitSeated(ep, rr, 0f, 0f, slamForce, slamUp, false, SwingBystanders.Harm.Blow, true, 0f, null, true, null);
            // Ring gets the unscaled centre and radius, force from 0.4 to 1 times slamForce, lift
            // from half to full slamUp, and a label naming FIRE only when fuel burned.
            SwingActor.Ring(center, slamRadius, slamForce * 0.4f, slamForce, slamUp * 0.5f, slamUp,
                fuel ? "thrown by FIRE's slam" : "thrown by his slam", 2f, false);
        }

        [Header("The stream")]
        [Tooltip("How far the crosshair looks for something to aim the stream at, metres.")]
        [Range(5f, 80f)] public float range = 30f;
        [Tooltip("Droplets a second from each hand.")]
        [Range(10f, 200f)] public float sprayRate = 95f;
        [Tooltip("How fast the fuel leaves the palm, m/s (the air slows it: about eighteen metres of reach).")]
        [Range(5f, 60f)] public float spraySpeed = 26f;
        [Tooltip("How wide the stream spreads, radians.")]
        [Range(0f, 0.3f)] public float spread = 0.04f;

        [Header("The shove (ELECTRIC's)")]
        [Tooltip("How far off a surface can be for the stream to push him off it, metres.")]
        [Range(2f, 60f)] public float pushRange = 24f;
        [Range(2f, 60f)] public float pushSpeed = 15f;
        /// <summary>
        /// Blends the shove from straight away-from-hit (0) to along the surface normal (1).
        /// </summary>
        [Range(0f, 1f)] public float pushAlongNormal = 0.35f;
        [Range(5f, 90f)] public float pushSpeedCap = 32f;
        [Range(0.05f, 1.5f)] public float cooldown = 0.16f;
        /// <summary>
        /// The share of downward speed removed before an upward shove is added.
        /// </summary>
        [Range(0f, 1f)] public float cancelFall = 0.8f;
        public bool requireAirborneForUpwardPush = true;

        [Header("The slam")]
        [Range(1f, 20f)] public float slamRadius = 7f;
        [Range(10f, 600f)] public float slamForce = 180f;
        [Range(0f, 200f)] public float slamUp = 60f;
        [Range(1f, 100f)] public float slamDamage = 45f;
        [Range(0f, 1f)] public float aimViewportY = 0.66f;

        private readonly Hand _l = new(), _r = new();
        /// <summary>
        /// Per-hand marked-target flags and points, indexed by Ix; Aim clears and refills them on
        /// each frame that hand streams.
        /// </summary>
        private readonly bool[] _marked = new bool[2];
        private readonly Vector3[] _markAt = new Vector3[2];

        public float HoverReachNow => Mathf.Max(range, HoverReach);
        /// <summary>
        /// Returns false without a lock-on component or hover target. Otherwise it reports the
        /// target and whether it lies within HoverReachNow of a point a metre above the transform,
        /// compared squared.
        /// </summary>
        private bool HoverAim(out Vector3 at, out Vector3 vel, out bool inReach)
        {
            at = Vector3.zero; vel = Vector3.zero; inReach = false;
            if (_lock == null) _lock = GetComponent<SwingLockOn>();
            if (_lock == null || !_lock.HoverAim(out at, out vel)) return false;
            float hr = HoverReachNow;
            inReach = (at - (transform.position + Vector3.up)).sqrMagnitude <= hr * hr;
            return true;
        }

        private void Aim(Hand h)
        {
            Vector3 from;
            Vector3 dir;
            // The ray leaves the camera through the crosshair, centred across and aimViewportY up.
            // Without a camera it starts a metre above him along his forward.
            if (aimCamera != null)
            {
                Ray ray = aimCamera.ViewportPointToRay(new Vector3(0.5f, aimViewportY, 0f));
                from = ray.origin;
                dir = ray.direction;
            }
            else
            {
                from = transform.position + Vector3.up;
                dir = transform.forward;
            }
            float reach = range;
            h.locked = false;
            // A hover target more than 0.5 m from the ray origin always steers the direction, but
            // it only locks when in reach, and the lock also limits the ray to its distance.
            if (HoverAim(out Vector3 hAt, out Vector3 hVel, out bool hIn))
            {
                Vector3 d = hAt - from;
                float dist = d.magnitude;
                if (dist > 0.5f)
                {
                    dir = d / dist;
                    if (hIn) { h.locked = true; reach = dist; h.lockVel = hVel; }
                }
            }
            // a marked target, when nothing is locked, steers the stream at its own point
            int mh = Ix(h);
            _marked[mh] = false;
            // A mark is used only when nothing is locked, no army hover lock is on, the lock-on
            // has no hover target, and Resolve finds a point within range more than 0.5 m away.
            if (!h.locked && SwingArmyAim.Marked && !(SwingArmyAim.HoverOn && SwingArmyAim.HoverLocked)
                && !(_lock != null && _lock.HoverAim(out _, out _))
                && SwingArmyAim.Resolve(new Ray(from, dir), range, out Vector3 ap))
            {
                Vector3 ad = ap - from;
                if (ad.sqrMagnitude > 0.25f) { dir = ad.normalized; _marked[mh] = true; _markAt[mh] = ap; }
            }
            // Hits only the motor's environment layers when a motor exists, and ignores triggers.
            int mask = _motor != null ? (int)_motor.environmentMask : Physics.DefaultRaycastLayers;
            // A locked ray stops Tail short of the target. Hitting anything but the locked object,
            // such as a wall in front of the chopper, drops the lock for this frame.
            if (Physics.Raycast(from, dir, out RaycastHit hit, h.locked ? Mathf.Max(0f, reach - Tail) : reach, mask, QueryTriggerInteraction.Ignore))
            { h.to = hit.point; h.hit = true; h.hitPoint = hit.point; h.hitNormal = hit.normal; h.hitDist = (hit.point - (transform.position + Vector3.up)).magnitude; if (h.locked && !OnLock(hit.collider)) h.locked = false; }
            else if (h.locked) { h.to = hAt; h.hit = false; }
            else { h.to = from + dir * range; h.hit = false; }
        }

        /// <summary>True when the hit is the chopper or the object the stream is locked on.</summary>
        private bool OnLock(Collider c)
        {
            // A chopper target matches any collider of the same SwingHeliDamage; otherwise the
            // collider must sit under the lock-on's PointOn transform.
            if (c == null || _lock == null) return false;
            SwingHeliDamage hd = _lock.HoverHeli;
            if (hd != null) return SwingHeliDamage.Of(c) == hd;
            return _lock.PointOn != null && c.transform.IsChildOf(_lock.PointOn);
        }

        /// <summary>Rewrites one stream's direction and speed so the fuel, falling and slowed by the air,
        /// meets a moving target: the flight is simulated, and the aim point is corrected by the miss
        /// at the closest approach, a few times over.</summary>
        private void Lob(Vector3 from, Vector3 at, Vector3 vel, Vector3 inherit, ref Vector3 dir, ref float speed)
        {
            float d = (at - from).magnitude;
            if (d < 6f) return; // close spans go straight
            float v0 = speed;
            // First speed guess is (e^(0.035 d) - 1)/0.0315, kept between the base speed and 60.
            // At d = 20 that is about 32.2 m/s, above the default 26; at d = 10 it stays at 26.
            speed = Mathf.Clamp(Mathf.Max(v0, (Mathf.Exp(FuelDrag * d) - 1f) / 0.0315f), v0, 60f);
            Vector3 r = at;
            // Six rounds: fly a droplet in 0.02 s steps for up to 1.7 s, note where it came
            // closest to the target's position at that moment, and shift the aim point by the
            // miss.
            for (int it = 0; it < 6; it++)
            {
                Vector3 su = (r - from).normalized;
                Vector3 p = from; Vector3 v = su * speed + inherit;
                float best = float.MaxValue, bestT = 0f; Vector3 bestP = p;
                for (int k = 1; (float)k * 0.02f <= FuelLife; k++)
                {
                    v.y -= FuelGravity * 0.02f;
                    // Drag takes away a share of velocity proportional to speed, so fast fuel
                    // loses speed fastest.
                    v -= v * (FuelDrag * v.magnitude * 0.02f);
                    p += v * 0.02f;
                    float t = (float)k * 0.02f;
                    float miss = (p - (at + vel * t)).sqrMagnitude;
                    if (miss < best) { best = miss; bestP = p; bestT = t; }
                    else if (miss > best + 4f) break; // past the closest approach, no later sample can win
                }
                r += at + vel * bestT - bestP; // move the aim point by the miss
                // Speed is estimated again from the distance to where the target will be at the
                // best time.
                float dd = (at + vel * bestT - from).magnitude;
                speed = Mathf.Clamp(Mathf.Max(v0, (Mathf.Exp(FuelDrag * dd) - 1f) / 0.0315f), v0, 60f);
            }
            Vector3 u = r - from;
            // Only the direction and speed change; the caller still launches from the hand.
            if (u.sqrMagnitude > 0.0001f) dir = u.normalized;
        }

        private void Update()
        {
            // Runs only while fuel streams and the game is not paused, then asks the lock-on
            // whether a hover chopper is owed damage within reach.
            if (!Holding || !SwingAbilityWheel.FireEnabled || SwingAbilityWheel.AnimalSpray > 0 || Time.deltaTime <= 0f) return;
            if (_lock == null) _lock = GetComponent<SwingLockOn>();
            if (_lock == null || !_lock.HoverChopperOwed(aimViewportY, Mathf.Max(HoverReach, range), HoverReachNow, out SwingStoryDamChopper ch, out Vector3 ep, out Vector3 imp)) return;
            // At 1.1 a second and 60 frames a second, each frame deals about 0.018.
            ch.Hurt(ChopperFlameRate * Time.deltaTime, imp, false);
            if (Random.value < 0.5f) SwingFire.Lick(ep, Random.insideUnitSphere * 1.2f + Vector3.up, Random.Range(0.4f, 0.8f));
        }

        /// <summary>
        /// Floating, or grounded under StoryNoShove, only counts the pulse and shakes on the first,
        /// leaving velocity alone.
        /// </summary>
        private void Push(Hand h)
        {
            if (_rb == null)
                return;
            if (_motor != null && _motor.Floating) // floating, there is nothing to push off
            {
                if (_combat != null && _pulses == 0) _combat.RaiseShake(0.1f);
                _pulses++;
                return;
            }
            if (StoryNoShove && _motor != null && _motor.Grounded)
            {
                if (_combat != null && _pulses == 0) _combat.RaiseShake(0.1f);
                _pulses++;
                return;
            }
            Vector3 toBody = _rb.worldCenterOfMass - h.hitPoint;
            if (toBody.sqrMagnitude < 0.0001f)
                toBody = h.hitNormal;
            toBody.Normalize();
            // With pushAlongNormal at 0.35, the shove turns 35% of the angle from away-from-hit
            // toward the normal.
            Vector3 dir = Vector3.Slerp(toBody, h.hitNormal, pushAlongNormal).normalized;
            // An upward shove on the ground is skipped entirely, pulse and shake included, when
            // requireAirborneForUpwardPush is set.
            if (requireAirborneForUpwardPush && dir.y > 0.2f && _motor != null && _motor.Grounded)
                return;

            Vector3 v = _rb.linearVelocity;
            // Falling at -10 m/s with cancelFall 0.8 keeps -2 before an upward push is added.
            if (dir.y > 0.2f && v.y < 0f)
                v.y *= 1f - cancelFall;
            v += dir * pushSpeed;
            float sp = v.magnitude;
            // Caps speed but keeps direction: a result of 40 m/s is scaled by 32/40 down to 32.
            if (sp > pushSpeedCap)
                v *= pushSpeedCap / sp;
            _rb.linearVelocity = v;
            // Only upward shoves call LeaveGroundForImpulse; sideways and downward ones leave the
            // ground state as it is.
            if (_motor != null && dir.y > 0.2f)
                _motor.LeaveGroundForImpulse();
            if (_combat != null && _pulses == 0) _combat.RaiseShake(0.1f); // one shake per press
            _pulses++;
        }

        /// <summary>
        /// Per-hand state. ready is the next shove time, until is the end of the fire animation, to
        /// is the current aim point, the hit fields hold the last raycast hit, and locked and
        /// lockVel hold the hover lock.
        /// </summary>
        private sealed class Hand
        {
            public float ready;
            public float until;
            public Vector3 to;
            public Vector3 hitPoint;
            public Vector3 hitNormal;
            public bool hit;
            public float hitDist;
            public bool locked;
            public Vector3 lockVel;
        }
    }
}
