/*
 * Keeps a set number of delivery trucks, fire engines and ambulances moving in traffic, and also
 * handles how the player bumps into them and stands on them. Each frame, Update takes off the
 * lanes any truck that no longer passes the lane test, and pools it once it is out of sight. Keep
 * then tops up each trade, taking a pooled truck out before building a new one. Each Work record
 * ties a van to its traffic rail, and _byRail lets Rolled find that record to spin and steer
 * wheels. CollidePlayer tests the player against each truck's padded box and its Roof deck bands.
 * Remove is the only place a truck's meshes and materials are destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The trucks that are going somewhere: the Package Deal delivery trucks,
    /// the fire engines and the ambulance. Each trade keeps as many trucks on
    /// the lanes as it is asked for. Spares wait in a pool out of sight and are
    /// taken out again before a new one is built.
    ///
    /// Units, 6.76 per meter. Name a number with what it measures.
    /// </summary>
    public sealed class SwingWorkTrucks : MonoBehaviour
    {
        /// <summary>
        /// Scale between scene positions and the units used for truck sizes, decks and collision;
        /// player.position * U turns 1 scene unit into 6.76.
        /// </summary>
        const float U = 6.76f;
        // Small pieces are hidden past DetailOut and shown again inside DetailIn.
        const float DetailOut = 170f;
        /// <summary>
        /// These are compared with the camera-to-root distance in scene space, not scaled by U. The
        /// 20-wide band between them keeps a truck near 160 in whatever state it already had.
        /// </summary>
        const float DetailIn = 150f;

        /// <summary>
        /// The live instance. The static methods return nothing or zero while it is null.
        /// </summary>
        static SwingWorkTrucks _it;

        /// The counts are statics that outlive a scene load, so they are reset here.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reloaded()
        {
            _it = null;
            // The cached motor is dropped too, so SpotOk looks it up again in the new session.
            _motor = null;
            // These are reset to the same defaults as their initializers.
            DeliveryCount = 8;
            EngineCount = 2;
            AmbulanceCount = 1;
        }

        /// <summary>
        /// Runs after the first scene loads. It adds the component only if none exists, and Awake
        /// then sets _it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Object.FindFirstObjectByType<SwingWorkTrucks>() != null) return;
            new GameObject("SwingWorkTrucks").AddComponent<SwingWorkTrucks>();
        }

        // All of them, whatever their trade.
        readonly List<Work> _all = new List<Work>(16);
        /// <summary>
        /// Build count, bumped before each build. It feeds the van id and the engine choice and is
        /// never lowered, so numbers are not reused after a Remove.
        /// </summary>
        int _made;
        /// <summary>
        /// Unscaled time before which Keep builds nothing. It is shared by all three trades and
        /// pushed 5 s ahead after a failed build.
        /// </summary>
        float _nextBuild;
        /// <summary>
        /// Unscaled time of the next Beams pass.
        /// </summary>
        float _nextLook;
        // The van the player last stood on, the frame of it, and his spot on its deck.
        SwingVan _rideOn;
        /// <summary>
        /// Frame of the last landing on _rideOn. A landing within 4 frames of it counts as the same
        /// ride.
        /// </summary>
        int _rideFrame;
        /// <summary>
        /// Stored in the truck's local space at its root height, so it moves with the truck.
        /// </summary>
        Vector3 _rideSpot;
        /// <summary>
        /// Taken lazily from the motor's object the first time CollidePlayer needs it.
        /// </summary>
        SwingInput _input;
        static SwingPlayerMotor _motor;

        /// <summary>
        /// Built once and shared by every truck. They are not in any Work.mats, so Remove leaves
        /// them alone.
        /// </summary>
        static Material _amberLens, _clearLens;

        public enum Trade { Delivery, Engine, Ambulance }

        /// How many of each the store wants out there.
        public static int DeliveryCount = 8;
        public static int EngineCount = 2;
        public static int AmbulanceCount = 1;

        /// <summary>
        /// Maps a trade to its count and clamps it at zero. EngineCount = -3 gives 0, so Keep pools
        /// every engine on the lanes.
        /// </summary>
        static int Want(Trade t)
        {
            return Mathf.Max(0, t == Trade.Engine ? EngineCount
                                 : t == Trade.Delivery ? DeliveryCount : AmbulanceCount);
        }

        /// <summary>
        /// Deck bands, back to front, in units. From z -24.6 to 0.4 the deck top is 20.6 above the
        /// root, then 17.3 up to 12.2, then 11 up to 19.8. CollidePlayer needs them ascending and
        /// contiguous: it takes the first z0 and the last z1 as the ends and picks the first band
        /// whose z1 passes the player.
        /// </summary>
        static readonly Roof[] DeliveryRoof = {
            new Roof(-24.6f, 0.4f, 20.6f), new Roof(0.4f, 12.2f, 17.3f),
            new Roof(12.2f, 19.8f, 11f) };

        /// <summary>
        /// Engine decks span z -35.9 to 37.2, tallest in the middle band at 20.4.
        /// </summary>
        static readonly Roof[] EngineRoof = {
            new Roof(-35.9f, 9f, 19.2f), new Roof(9f, 34.5f, 20.4f),
            new Roof(34.5f, 37.2f, 7f) };

        /// <summary>
        /// Ambulance decks span z -24.4 to 24.4 and step down from 19.6 at the back to 10.4 at the
        /// front.
        /// </summary>
        static readonly Roof[] AmbulanceRoof = {
            new Roof(-24.4f, 7.5f, 19.6f), new Roof(7.5f, 14.5f, 15.4f),
            new Roof(14.5f, 24.4f, 10.4f) };

        /// <summary>
        /// Empty crew list handed to SwingVan.Create for delivery vans.
        /// </summary>
        static readonly List<SwingOpponent> NoCrew = new List<SwingOpponent>(0);
        /// <summary>
        /// Numbers given to engines in turn. BuildResponder picks by how many engines already
        /// exist, so the fifth engine gets 4 again.
        /// </summary>
        static readonly int[] EngineNumbers = { 4, 12, 9, 21 };

        /// <summary>
        /// One truck. onLane and pooled are never both true. A truck with neither is off the lanes,
        /// either waiting to be pooled or in the player's hands.
        /// </summary>
        sealed class Work
        {
            public Trade trade;
            public SwingVan v;
            public SwingTraffic.Car rail;
            public bool onLane;
            public bool pooled;
            public bool doorsShut;
            public float offAt;         // Time.unscaledTime it went off the lanes
            public MeshRenderer shadow;  // contact quad
            // The small pieces hidden at distance, and whether they are hidden now.
            public List<Renderer> small;
            /// <summary>
            /// True while the small pieces are hidden, so Detail only flips them when the distance
            /// test gives a new answer.
            /// </summary>
            public bool far;
            /// <summary>
            /// Points at one of the shared static Roof arrays.
            /// </summary>
            public Roof[] roof;
            /// <summary>
            /// Found by the child name "vanHeadlights". It may stay null, in which case Beams skips
            /// the truck.
            /// </summary>
            public Transform beams;
            // A rolling truck turns its own wheels: hubs and tyres spin at V/r.
            public List<Transform> spin;
            /// <summary>
            /// Front wheels, turned about y by Rolled.
            /// </summary>
            public List<Transform> steer;
            /// <summary>
            /// Read against speed already divided by U, and floored at 0.2 in Rolled.
            /// </summary>
            public float wheelR;
            public float wheelBase;
            /// <summary>
            /// Accumulated roll in degrees, kept in [0, 360).
            /// </summary>
            public float spinA;
            /// <summary>
            /// Set only for fire engines and ambulances, and freed in Remove.
            /// </summary>
            public SwingStoreResponders.WorkBody body;
            // Meshes and materials this truck owns; destroyed with it.
            public readonly List<Mesh> meshes = new List<Mesh>(24);
            public readonly List<Material> mats = new List<Material>(3);
        }

        /// <summary>
        /// Rail-to-record lookup for Rolled. Entries are added in Build and dropped only in Remove,
        /// so pooled trucks stay in it.
        /// </summary>
        readonly Dictionary<SwingTraffic.Car, Work> _byRail =
            new Dictionary<SwingTraffic.Car, Work>(16);

        /// <summary>
        /// Yields lazily from the live list, with pooled and off-lane trucks included. The loop
        /// should finish before Update or Keep changes _all.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<SwingVan> Trucks(Trade t)
        {
            if (_it == null) yield break;
            foreach (var w in _it._all) if (w.trade == t) yield return w.v;
        }

        /// <summary>
        /// Counts only the trucks of one trade that are currently on the lanes.
        /// </summary>
        public static int OnLanes(Trade t)
        {
            int n = 0;
            if (_it != null) foreach (var w in _it._all)
                if (w.trade == t && w.onLane) n++;
            return n;
        }

        /// <summary>
        /// source is in units and is divided by U into scene space. The point is refused within 60
        /// of the player, 40 of his car or 70 of the tower centre, inside the depot, or within 30
        /// of its gate, all measured flat. For example, a point 50 from the player gives 2500 &lt;
        /// 3600, so it is refused.
        /// </summary>
        public static bool SpotOk(Vector3 source)
        {
            Vector3 m = source / U;
            // Looked up once and cached. With no motor found, the player check is skipped.
            if (_motor == null) _motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
            // Not on top of the player.
            if (_motor != null && Flat(m - _motor.transform.position) < 60f * 60f) return false;
            // Not on top of his car.
            var his = SwingStoryGuide.HisCar;
            if (his != null && his.root != null && Flat(m - his.root.position) < 40f * 40f)
                return false;
            // Not at the tower.
            {
                Vector3 c;
                Vector2 half; float radius; float top;
                // When no tower is reported, the tower check is skipped.
                if (SwingApartment.TowerMetres(out c, out half, out radius, out top)
                    && Flat(m - c) < 70f * 70f)
                    return false;
            }
            // Not in the lot or at its gate.
            var depot = SwingDepot.Instance;
            // The depot tests apply only once the depot reports itself built.
            if (depot != null && SwingDepot.Built)
            {
                if (depot.Inside(m)) return false;
                if (Flat(m - depot.Gate) < 30f * 30f) return false;
            }
            return true;
        }

        /// <summary>
        /// Squared horizontal distance with y ignored, so it is compared with squared limits.
        /// </summary>
        static float Flat(Vector3 d) => d.x * d.x + d.z * d.z;

        /// Every truck on the lanes near a point is put back onto its rail afresh.
        public static int ClearAround(Vector3 at, float metres)
        {
            // at and metres are compared with root positions in scene space. Pooled and off-lane
            // trucks are skipped by the onLane test. The return value is how many trucks were
            // reset.
            var w = _it; var traffic = SwingTraffic.Instance;
            if (w == null || traffic == null) return 0;
            int n = 0;
            foreach (var e in w._all)
            {
                if (!e.onLane || e.v.root == null
                    || Flat(e.v.root.position - at) > metres * metres) continue;
                traffic.RemoveRail(e.rail);
                traffic.AddRail(e.rail);
                n++;
            }
            return n;
        }

        /// Turns the wheels of a rolling truck near the camera, and steers its
        /// front wheels through a turn.
        public static void Rolled(SwingTraffic.Car rail, float dt)
        {
            var it = _it;
            Work w;
            if (it == null || !it._byRail.TryGetValue(rail, out w) || w.spin == null) return;
            var cam = Camera.main;
            if (cam == null || (cam.transform.position - rail.root.position).sqrMagnitude > 120f * 120f)
                return;
            w.spinA = Mathf.Repeat(w.spinA + Mathf.Abs(rail.speed) / U * dt
                / Mathf.Max(0.2f, w.wheelR) * Mathf.Rad2Deg, 360f);
            var roll = Quaternion.Euler(w.spinA, 0f, 0f);
            for (int i = 0; i < w.spin.Count; i++)
                if (w.spin[i] != null) w.spin[i].localRotation = roll;
            // The steer angle is atan(wheelBase / TurnRadius), signed by the turn's sweep and
            // negated. A wheelBase of 4 on a radius of 12 gives about 18.4 degrees. With no turn
            // the wheels point straight.
            float steerAngle = 0f;
            if (rail.turn != null)
                steerAngle = -Mathf.Atan2(w.wheelBase, rail.TurnRadius) * Mathf.Rad2Deg
                    * Mathf.Sign(rail.turn.sweep);
            var steer = Quaternion.Euler(0f, steerAngle, 0f);
            for (int i = 0; i < w.steer.Count; i++)
                if (w.steer[i] != null) w.steer[i].localRotation = steer;
        }

        /// Deck heights along the truck: z0..z1 in its travel axis, top above its root.
        struct Roof
        {
            public float z0, z1, top;
            public Roof(float z0, float z1, float top) { this.z0 = z0; this.z1 = z1; this.top = top; }
        }

        /// <summary>
        /// Every unpooled, initialized, undriven, active truck is tested. The check runs only when
        /// the player is within 80 units flat and no more than 10 below the root. In the truck's
        /// frame the box is half the car kind's width (or 7.4) plus 4.2 across, and runs from the
        /// first band's z0 to the last band's z1, each end padded by 4.2. Inside that box, the
        /// player is either stood on the deck or pushed out.
        /// </summary>
        public static void CollidePlayer(Transform player, Rigidbody rb,
            SwingPlayerMotor motor, float spd, bool flying)
        {
            var w = _it;
            if (w == null) return;
            for (int i = 0; i < w._all.Count; i++)
            {
                var e = w._all[i];
                if (e.pooled) continue;
                var v = e.v;
                if (v == null || v.root == null || !v.initialized) continue;
                if (v.driven || !v.root.gameObject.activeSelf) continue;
                Vector3 p = player.position * U, t = v.root.position * U;
                float dx = p.x - t.x, dz = p.z - t.z;
                // Cheap flat test in units before the transform into local space.
                if (dx * dx + dz * dz > 80f * 80f || p.y < t.y - 10f) continue;
                Vector3 lp = v.root.InverseTransformPoint(player.position) * U;
                float px = lp.x, pz = lp.z;
                float sidePad = (v.carKind.HasValue
                    ? v.carKind.Value.w * 0.5f : 7.4f) + 4.2f;
                // The gaps are how deep the player is inside the box on each axis. With px 5,
                // sidePad 11.6, pz -20, fore -28.8 and aft 24: gapX = 6.6 and gapZ = min(8.8, 44)
                // = 8.8.
                float fore = e.roof[0].z0 - 4.2f;
                float aft = e.roof[e.roof.Length - 1].z1 + 4.2f;
                float gapX = sidePad - Mathf.Abs(px);
                float gapZ = Mathf.Min(pz - fore, aft - pz);
                if (gapX <= 0f || gapZ <= 0f) continue;
                float top = e.roof[e.roof.Length - 1].top;
                // Picks the deck over pz, and falls back to the last band past the front.
                for (int z = 0; z < e.roof.Length; z++)
                    if (pz < e.roof[z].z1) { top = e.roof[z].top; break; }
                top += t.y;
                // More than one unit above the deck means no contact.
                if (p.y > top + 1f) continue;
                var vel = rb ? rb.linearVelocity : Vector3.zero;
                // The landing area is 2.1 inside the padded box on every side, so a player at the
                // edge is pushed off rather than landing.
                bool onRoof = Mathf.Abs(px) < sidePad - 2.1f
                    && pz > fore + 2.1f && pz < aft - 2.1f;
                // Landing needs the player not flying, no more than 3.2 below the deck top, and
                // not rising. His height is snapped to the deck and his downward velocity is
                // dropped.
                if (!flying && onRoof && p.y > top - 3.2f && vel.y <= 0f)
                {
                    p.y = top;
                    if (vel.y < 0f) vel.y = 0f;
                    // Scene-space velocity along the truck's nose. It is zero when the truck is
                    // loose.
                    Vector3 truckVel = v.loose
                        ? Vector3.zero
                        : v.root.forward * (Mathf.Abs(v.speed) / U);
                    bool sameTruck = w._rideOn == v
                        && Time.frameCount - w._rideFrame <= 4;
                    if (w._input == null) w._input = motor.GetComponent<SwingInput>();
                    bool idle = w._input == null
                        || w._input.Move.sqrMagnitude < 0.01f;
                    // Idle on the same moving truck, the player is set back onto the stored local
                    // spot so he rides along. Any move input, a new truck or a loose truck records
                    // the spot again from where he stands.
                    if (sameTruck && idle && !v.loose)
                    {
                        Vector3 s = v.root.TransformPoint(w._rideSpot) * U;
                        p.x = s.x; p.z = s.z;
                    }
                    else
                    {
                        w._rideSpot = v.root.InverseTransformPoint(
                            new Vector3(p.x, t.y, p.z) / U);
                    }
                    w._rideOn = v;
                    w._rideFrame = Time.frameCount;
                    player.position = p / U;
                    // The body's position and velocity are written too when it is not kinematic,
                    // so the snap and the cleared fall speed carry into the physics.
                    if (rb && !rb.isKinematic) { rb.position = p / U; rb.linearVelocity = vel; }
                    motor.StandOnVehicleRoof(v.root, truckVel);
                    continue;
                }
                if (w._input == null) w._input = motor.GetComponent<SwingInput>();
                // Pushes out across the shallower axis: sideways to the near side when gapX <
                // gapZ, otherwise to the nearer end. In the example above, 6.6 < 8.8 moves him to
                // x = 11.6.
                float nx = px, nz = pz;
                if (gapX < gapZ) nx = (px >= 0f ? 1f : -1f) * sidePad;
                else nz = (pz - fore < aft - pz) ? fore : aft;
                // Local point back to world space, in units, with the player's local height kept.
                Vector3 npos = v.root.TransformPoint(new Vector3(nx, lp.y, nz) / U) * U;
                // The throw goes along the truck-minus-player direction, so away from him. Its
                // strength is capped at 240, then scaled by 0.9: a speed of 300 gives 216. The
                // third argument is random in [-0.7, 0.7).
                if (spd > 55f && !v.loose && SwingVehicleImpact.FistPowered)
                {
                    // Clipping a truck at speed throws it off its rail.
                    float dist = Mathf.Sqrt(dx * dx + dz * dz);
                    // Guards the division when the two centres meet.
                    if (dist < 0.0001f) dist = 1f;
                    float thrown = Mathf.Min(spd, 240f);
                    v.GoLoose(-dx / dist * thrown * 0.9f, -dz / dist * thrown * 0.9f,
                        (UnityEngine.Random.value - 0.5f) * 1.4f);
                    var combat = motor.GetComponent<SwingCombat>();
                    if (combat) combat.RaiseShake(flying ? 0.8f : 0.45f);
                }
                p.x = npos.x; p.z = npos.z;
                player.position = p / U;
                // Horizontal speed drops to 40% on a push, and vertical speed does too while
                // flying.
                vel.x *= 0.4f; vel.z *= 0.4f;
                if (flying) vel.y *= 0.4f;
                if (rb && !rb.isKinematic) rb.linearVelocity = vel;
            }
        }

        static string Name(Work w)
        {
            // Delivery trucks are named by their van id, the others by the workName set at build.
            return w.trade == Trade.Delivery
                ? "Package Deal truck " + w.v.id
                : w.v.workName;
        }

        void Awake() => _it = this;
        void OnDestroy() { if (_it == this) _it = null; }

        void Update()
        {
            // Stops during replays, and until traffic exists and the apartment is ready.
            if (SwingReplay.Replaying) return;
            var traffic = SwingTraffic.Instance;
            if (traffic == null || !SwingApartment.Ready) return;
            float now = Time.unscaledTime;

            // Walks backwards because Remove deletes from _all.
            for (int i = _all.Count - 1; i >= 0; i--)
            {
                var e = _all[i];
                var v = e.v;
                // Root null: the truck was destroyed elsewhere.
                if (v == null || v.root == null) { Remove(e, traffic); continue; }
                // Any of loose, wrecked, taken, driven, driverless or uninitialized fails this
                // test and takes the truck off the lanes.
                bool parked = v.initialized && !v.loose && !v.wrecked
                    && !v.taken && !v.driven && !v.noDriver;
                if (e.onLane && !parked)
                {
                    // Off the lanes: out of other cars' beams, horns and speed read.
                    traffic.RemoveRail(e.rail);
                    e.onLane = false;
                    e.offAt = now;
                    e.doorsShut = false;
                    Debug.Log("[SWING] work · " + Name(e) + " off the lanes ("
                        + (v.driven ? "he took it" : v.wrecked ? "wrecked"
                            : v.noDriver ? "its man dead at its wheel" : v.loose ? "knocked loose"
                            : "put away") + ")");
                }
                // For a truck off the lanes: while the player drives it, it is handed to ShutBack
                // every frame. An uninitialized one is pooled at once. Otherwise it waits 3 s
                // after leaving and until CanGoAway passes, which needs 300 from the camera for a
                // taken van and 45 for the rest.
                if (!e.onLane && !e.pooled)
                {
                    if (v.driven)
                    {
                        SwingDepot.ShutBack(v);
                    }
                    else if (!v.initialized)
                    {
                        ToPool(e);
                    }
                    else if (now - e.offAt > 3f && CanGoAway(v))
                    {
                        // Unseen after its three seconds.
                        ToPool(e);
                    }
                }
                // The contact shadow is off while the van is loose.
                if (e.shadow != null && !e.pooled)
                {
                    bool on = !v.loose;
                    if (e.shadow.enabled != on) e.shadow.enabled = on;
                }
            }

            // The lights, a few times a second.
            if (now >= _nextLook) { _nextLook = now + 0.4f; Beams(); }

            // Each Keep call makes at most one change per frame for its trade.
            Keep(traffic, Trade.Delivery, now);
            Keep(traffic, Trade.Engine, now);
            Keep(traffic, Trade.Ambulance, now);
        }

        /// <summary>
        /// Counts this trade's trucks in three states. sleeping ends as the last pooled one, and
        /// far as the first on-lane one that passes only the sight test, since a distance of 0
        /// skips the camera-range check. With want 2, none on the lanes and one pooled, the pooled
        /// truck goes out this frame and a build can follow on a later frame.
        /// </summary>
        void Keep(SwingTraffic traffic, Trade t, float now)
        {
            int want = Want(t);
            int on = 0, inPool = 0, parked = 0;
            Work sleeping = null, far = null;
            for (int i = 0; i < _all.Count; i++)
            {
                var e = _all[i];
                if (e.trade != t) continue;
                if (e.pooled)
                {
                    inPool++;
                    sleeping = e;
                }
                else if (e.onLane)
                {
                    on++;
                    if (far == null && CanGoAway(e.v, 0f)) far = e;
                }
                else parked++;
            }
            if (on < want)
            {
                // Reuse a pooled one before making a new one.
                if (sleeping != null) { TakeOut(traffic, sleeping); return; }
                // Hard ceiling on trucks standing off the lanes.
                if (parked >= 6) return;
                // Also holds builds back for 5 s after a failure.
                if (now < _nextBuild) return;
                var made = Build(traffic, t);
                // No spacing in the first 8 s after a level load, then at least 0.2 s between
                // builds. Max keeps a 5 s delay set by a failed build.
                _nextBuild = Mathf.Max(_nextBuild,
                    now + (Time.timeSinceLevelLoad < 8f ? 0f : 0.2f));
                if (made != null) TakeOut(traffic, made);
            }
            else if (on > want && far != null) ToPool(far);
            else if (sleeping != null && inPool + on > want + (want > 0 ? 1 : 0))
                Remove(sleeping, traffic); // surplus after a want drop
        }

        /// Onto the lanes. The van is made ready for it: intact, moving,
        /// doors shut, lights on.
        void TakeOut(SwingTraffic traffic, Work w)
        {
            var v = w.v;
            w.pooled = false;
            w.onLane = true;
            w.doorsShut = false;
            v.Mend();                       // intact on every departure
            ClearDriver(v);
            v.initialized = true;
            v.taken = false;
            v.driven = false;
            v.loose = false;
            v.wrecked = false;
            v.noDriver = false;
            v.hp = v.maxHp;
            v.speed = 0f;
            v.state = "hunt";
            v.wheelMan = true;
            v.SetDoors(0f, 0f);
            v.SetVisible(true);
            SwingFidelityCar.VanLights(v, true);
            // Looked up again here. Beams also retries while it is null.
            w.beams = v.root.Find("vanHeadlights");
            // The rail is added last, once the van is ready to roll.
            traffic.AddRail(w.rail);
            Debug.Log("[SWING] work · " + Name(w) + " out on the lanes at "
                + v.root.position.ToString("0"));
        }

        /// Off the lanes and out of the way, hidden until it is taken out again.
        void ToPool(Work w)
        {
            var v = w.v;
            // Only an on-lane truck still holds a rail, so one taken off in Update is not removed
            // twice.
            if (w.onLane && SwingTraffic.Instance != null)
                SwingTraffic.Instance.RemoveRail(w.rail);
            w.onLane = false;
            w.pooled = true;
            v.Mend();                       // intact, ready for the next run
            ClearDriver(v);
            v.loose = false;
            v.wrecked = false;
            v.taken = false;
            v.noDriver = false;
            v.driven = false;
            // This flag marks the van as empty. The Work stays in _all and _byRail so TakeOut can
            // reuse it.
            v.initialized = false;          // parked empty
            v.SetVisible(false);
        }

        static void ClearDriver(SwingVan v)
        {
            if (v.driver != null) SwingCabCrew.Clear(v.driver);
        }

        /// A rail truck readied to roll again: repaired, and a dead or wounded
        /// driver cleared out.
        public static void Fresh(SwingTraffic.Car rail)
        {
            if (rail == null || rail.truck == null) return;
            var v = rail.truck;
            v.Mend();
            if (v.driver != null && (v.driver.dead || v.driver.wounded)) ClearDriver(v);
        }

        /// Gone for good: off the rail, out of the damage index, the van destroyed
        /// with the meshes and materials it owns.
        void Remove(Work w, SwingTraffic traffic)
        {
            // Taken out of the list and lookup first, so nothing else reaches the record while its
            // van and assets are destroyed.
            _all.Remove(w);
            if (w.rail != null)
            {
                _byRail.Remove(w.rail);
                if (traffic != null) traffic.RemoveRail(w.rail);
            }
            var v = w.v;
            if (v != null)
            {
                ClearDriver(v);
                v.initialized = false;
                // Only vans with bodywork and a shell are dropped from the damage index.
                if (v.bodywork && v.Shell != null)
                    SwingCarDamage.Forget(v.Shell);
                if (v.root != null) Object.Destroy(v.root.gameObject);
            }
            for (int i = 0; i < w.meshes.Count; i++)
                if (w.meshes[i] != null) Object.Destroy(w.meshes[i]);
            for (int i = 0; i < w.mats.Count; i++)
                if (w.mats[i] != null) Object.Destroy(w.mats[i]);
            if (w.body != null) w.body.Free();
        }

        /// <summary>
        /// A null van or root counts as gone. With far left at -1 the camera limit is 45, or 300
        /// for a taken van. A far of 0 skips the range check, since no squared distance is below 0.
        /// Then the centre, nose and tail must all pass the sight test.
        /// </summary>
        static bool CanGoAway(SwingVan v, float far = -1f)
        {
            if (v == null || v.root == null) return true;
            // Too near the camera to vanish; a taken van has to be much further off.
            var cam = Camera.main;
            if (cam != null)
            {
                float g = far >= 0f ? far : (v.taken ? 300f : 45f);
                if ((cam.transform.position - v.root.position).sqrMagnitude < g * g) return false;
            }
            // Centre, nose and tail all out of sight.
            float hw = v.BoxHalfL / U;
            Vector3 nose = v.root.position + v.root.forward * hw;
            Vector3 tail = v.root.position - v.root.forward * hw;
            return SwingBystanders.OutOfSight(v.root.position * U, 3.2f)
                && SwingBystanders.OutOfSight(nose * U, 3.2f)
                && SwingBystanders.OutOfSight(tail * U, 3.2f);
        }

        /// The mesh pieces that scale to nothing at distance, gathered once per truck.
        static System.Collections.Generic.List<Renderer> SmallPieces(Transform root)
        {
            var list = new List<Renderer>(64);
            // Inactive children included.
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.GetComponent<TextMesh>() != null) continue;
                if (SwingCarShadow.Is(r)) continue;             // the blob is this file's own
                var mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                Vector3 s = Vector3.Scale(mf.sharedMesh.bounds.size, r.transform.lossyScale);
                if (Mathf.Max(s.x, Mathf.Max(s.y, s.z)) >= 0.7f) continue;
                list.Add(r);
            }
            return list;
        }

        void Beams()
        {
            var cam = Camera.main;
            if (cam == null) return;
            Vector3 eye = cam.transform.position;
            // Counts as night once the lamp night level passes 0.02.
            bool night = SwingTimeOfDay.LampNight > 0.02f;
            for (int i = 0; i < _all.Count; i++)
            {
                var w = _all[i];
                if (w.pooled || w.v.root == null) continue;
                if (w.beams == null) w.beams = w.v.root.Find("vanHeadlights");
                if (w.beams == null) continue;
                {
                    float d = (eye - w.v.root.position).sqrMagnitude;
                    // Lit when driven, when close, or at night within a longer reach.
                    bool want = w.v.driven || d < 70f * 70f
                        || (night && d < 340f * 340f);
                    if (w.beams.gameObject.activeSelf != want)
                        w.beams.gameObject.SetActive(want);
                }
            }
            // The detail pass runs in the same 0.4 s tick, after the lights.
            for (int i = 0; i < _all.Count; i++)
                Detail(_all[i], eye);
        }

        /// Hides a truck's small pieces past DetailOut and shows them again
        /// inside DetailIn, so the flips only happen at crossings of that band.
        void Detail(Work w, Vector3 eye)
        {
            var v = w.v;
            if (w.pooled || v.root == null) return;
            float d = (eye - v.root.position).sqrMagnitude;
            // A driven truck always counts as near. Shown at 160 it stays shown, since 160 is not
            // past 170. At 175 it hides. Back at 160 it stays hidden, since 160 is still past 150.
            // At 149 it shows again.
            bool far = !v.driven && (w.far ? d > DetailIn * DetailIn : d > DetailOut * DetailOut);
            if (far == w.far) return;
            w.far = far;
            for (int i = 0; i < w.small.Count; i++)
            {
                var r = w.small[i];
                if (r == null) continue;
                // Renderers no longer under the truck's root are left showing.
                r.forceRenderingOff = far && r.transform.IsChildOf(v.root);
            }
        }

        /// <summary>
        /// _made is bumped before building, so numbers start at 1 and a failed build still uses one
        /// up. Any exception is logged, holds builds back for 5 s and returns null, so Keep takes
        /// nothing out. On success the van is flagged as working, registered, its small pieces
        /// gathered, and it is indexed by rail.
        /// </summary>
        Work Build(SwingTraffic traffic, Trade t)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            Work w;
            try
            {
                _made++;
                w = t == Trade.Delivery
                    ? BuildDelivery(traffic.transform, _made)
                    : BuildResponder(traffic.transform, t, _made);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[SWING] work · a " + t + " could not be made: " + ex);
                _nextBuild = Time.unscaledTime + 5f;
                return null;
            }
            var v = w.v;
            v.work = true;
            v.wheelMan = true;
            v.state = "hunt";
            v.taken = false;
            v.driven = false;
            SwingVanController.RegisterOwned(v, false, false);
            SwingDynamicLightProbe.Attach(v.root.gameObject, 0.25f, 12);
            // Gathered once every part, lamp and shadow is in place.
            w.small = SmallPieces(v.root);
            _all.Add(w);
            _byRail[w.rail] = w;
            int renderers = v.root.GetComponentsInChildren<Renderer>(true).Length;
            Debug.Log(string.Format(
                "[SWING] work · {0} made in {1:0.0} ms: {2} renderers, {3:0} kg, {4:0} units turning",
                Name(w), clock.Elapsed.TotalMilliseconds, renderers, v.mass, w.rail.railTurn));
            return w;
        }

        /// <summary>
        /// Built as a van model with 7000 kg mass and 28 hit points. The cargo bay's renderers are
        /// switched off and the lamps relensed.
        /// </summary>
        Work BuildDelivery(Transform under, int n)
        {
            var v = SwingVan.Create(under, SwingVan.Kind.Villain, 100 + n, NoCrew,
                SwingDepot.TruckWhite, SwingVan.Model.Swat);
            v.root.name = "PackageDeal_" + n + "~nomerge";
            v.mass = 7000f;
            v.maxHp = 28f;
            v.hp = 28f;
            v.workName = "Package Deal truck";
            v.initialized = true;
            v.alongZ = true;
            v.dir = 1f;
            var w = new Work { trade = Trade.Delivery, v = v, roof = DeliveryRoof };
            SwingArmyTrucks.BakeWork(v, w.meshes, w.mats);
            var bay = v.root.Find("Bay");
            if (bay != null)
                foreach (var r in bay.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            SwingDepot.Letter(v.root);
            Lenses(v.root);
            v.Bodywork(null);
            var car = v.AsCar();
            w.shadow = SwingCarShadow.Attach(v.root, 15.8f, 44.4f);
            if (w.shadow != null)
            {
                w.shadow.transform.localPosition += new Vector3(0f, 0f, -0.3402367f);
                car.shadow = w.shadow;
            }
            // The rail figures come from the Roof extents. With lead 14, railNose = 19.8 + 14 =
            // 33.8 and railTail = 24.6 - 14 = 10.6, where 19.8 and 24.6 are the front z1 and rear
            // z0 of DeliveryRoof.
            float lead = 14f;
            w.rail = new SwingTraffic.Car
            {
                root = v.root, truck = v, kind = car.kind,
                railLead = lead, railNose = 19.8f + lead, railTail = 24.6f - lead,
                railTurn = 55f, railCruise = 104f
            };
            return w;
        }

        /// <summary>
        /// The engine number comes from how many engines already exist, pooled ones included. With
        /// two engines, EngineNumbers[2] = 9. Ambulances get 0. The rail is set from the body's
        /// rear axle, nose and tail. Engines get turn 66 and cruise 92, the ambulance 52 and 108.
        /// </summary>
        Work BuildResponder(Transform under, Trade t, int n)
        {
            bool engine = t == Trade.Engine;
            int count = 0;
            foreach (var e in _all) if (e.trade == t) count++;
            int number = engine ? EngineNumbers[count % EngineNumbers.Length] : 0;
            var body = SwingStoreResponders.MakeWorkBody(engine, number, under);
            var v = body.van;
            v.id = 200 + n;
            v.workName = engine ? "Engine " + number : "the ambulance";
            v.alongZ = true;
            v.dir = 1f;
            Lenses(v.root);
            var w = new Work
            {
                trade = t, v = v, roof = engine ? EngineRoof : AmbulanceRoof, body = body,
                spin = body.spin, steer = body.steer, wheelR = body.wheelR, wheelBase = body.wheelBase
            };
            // Found by name. When it is missing, shadow stays null and Update skips it.
            var shadow = v.root.Find("ContactShadow");
            if (shadow != null) w.shadow = shadow.GetComponent<MeshRenderer>();
            var car = v.AsCar();
            float lead = body.rearAxle;
            w.rail = new SwingTraffic.Car
            {
                root = v.root, truck = v, kind = car.kind,
                railLead = lead, railNose = body.nose + lead, railTail = -body.tail - lead,
                railTurn = engine ? 66f : 52f, railCruise = engine ? 92f : 108f
            };
            return w;
        }

        /// Head, tail, clear and amber lens materials for the truck's lamps.
        static void Lenses(Transform root)
        {
            var white = SwingFidelityCar.LensWhite != null ? SwingFidelityCar.LensWhite : SwingTraffic.LampHead;
            var red = SwingFidelityCar.LensRed != null ? SwingFidelityCar.LensRed : SwingTraffic.LampTail;
            if (_amberLens == null) _amberLens = Lens("WorkLensAmber", new Color(0.32f, 0.2f, 0.05f));
            if (_clearLens == null) _clearLens = Lens("WorkLensClear", new Color(0.5f, 0.52f, 0.54f));
            foreach (var r in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                var mat = r.sharedMaterial;
                if (mat == null) continue;
                string node = r.name;
                string matName = mat.name;
                if (node == "Headlamp")
                    r.sharedMaterial = white;
                else if (matName == "Lamp head" || matName == "Lamp scene"
                    || matName.EndsWith("Lamp scene") || matName.EndsWith("Lamp head"))
                    r.sharedMaterial = _clearLens;
                else if (node == "TailLamp" || node == "MarkerRear" || matName == "Lamp tail")
                    r.sharedMaterial = red;
                else if (node == "Indicator" || node == "MarkerFront" || matName == "Lamp amber")
                    r.sharedMaterial = _amberLens;
            }
        }

        static Material Lens(string name, Color c)
        {
            // Uses the built-in Standard shader, with glossiness 0.85 and metallic 0.1.
            var m = new Material(Shader.Find("Standard")) { name = name, color = c };
            m.SetFloat("_Glossiness", 0.85f);
            m.SetFloat("_Metallic", 0.1f);
            return m;
        }
    }
}
