using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// <para>Navigation buoys on the water: the police ferry's channel, the
    /// marina's approach and moorings, and four cardinal marks around each
    /// island.</para>
    ///
    /// <para>Each buoy is a kinematic <see cref="Rigidbody"/> that this script
    /// moves itself every fixed tick: a spring on the mooring chain pulls her
    /// back toward home and never lets her drift further than the chain's
    /// scope, she heaves and lists with the sea, and a boat or a player
    /// landing on her shoves her.</para>
    ///
    /// <para>They are laid once <see cref="SwingBoats.BuoysReady"/> says the
    /// runs are scanned, and laid again when <see cref="SwingBoats.BuoyCoast"/>
    /// changes under them. The whole root is shown or hidden each frame by
    /// <see cref="SwingBoats.BuoysLive"/>; the hulls are not drawn past
    /// <see cref="BodyDraw"/> metres and the lamps flash at night to
    /// <see cref="LampDraw"/> metres.</para>
    /// </summary>
    [DefaultExecutionOrder(32001)]
    public sealed class SwingBuoys : MonoBehaviour
    {
        private const float U = 6.76f;

        private const float BodyDraw = 520f;           // a hull at all
        private const float LampDraw = 1600f;           // a lamp at night
        private const float Solid = 320f;
        // The buoy's motion in world metres.
        private const float Scope = 5f;                 // tether
        private const float SwingT = 7f;                // tether span's period of swing
        private const float Wait = 60f;                 // seconds to wait for the rock and the dam
        private const int Fl4 = 0, Fl25 = 1, Quick = 2, Quick3 = 3, Quick6L = 4,
                          Quick9 = 5, Fl6 = 6;

        private static float SeaLevel => -2.0710058f;

        // --------------------------------------------------- the bridge -----
        private static SwingBuoys _it;
        private readonly List<Buoy> _buoys = new(32);
        private readonly Dictionary<Collider, Buoy> _byCollider = new(64);
        private readonly List<Vector2> _run = new(512);

        private Transform _root;
        private float _findAt;
        private bool _laidRest, _laidFerry;
        private float _laidFor = float.NaN;   // the BuoyCoast the scatter was laid under
        private float _readyAt = -1f;         // when the boats said the runs are scanned
        private bool _night;
        private int _step;
        private SwingPlayerMotor _motor;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (Object.FindFirstObjectByType<SwingBuoys>() != null) return;
            new GameObject("~SwingBuoys").AddComponent<SwingBuoys>();
        }

        private void Awake() => _it = this;

        private void OnEnable() => SwingPlayerMotor.Landed += OnLanded;
        private void OnDisable() => SwingPlayerMotor.Landed -= OnLanded;
        private void OnDestroy() { if (_it == this) _it = null; }

        // Update decides each frame whether the whole set is shown at all.
        private void Update()
        {
            bool live = SwingBoats.BuoysLive;
            if (_root != null && _root.gameObject.activeSelf != live)
                _root.gameObject.SetActive(live);

            if (!live || !SwingBoats.BuoysReady) return;

            // A changed coast clears the scatter and lays it again.
            float coast = SwingBoats.BuoyCoast;
            // Compared against the coast the scatter was laid under; _laidFor starts as NaN, and
            // NaN never equals any value, so the first ready frame always lays.
            if (coast != _laidFor)
            {
                Clear();
                _laidFor = coast;
                _laidRest = _laidFerry = false;
                // The wait for the rock and the dam starts over from this moment, so a relaid
                // scatter gets its full Wait seconds again.
                _readyAt = Time.unscaledTime;
            }

            bool built = SwingRock.Built && SwingDam.Built;
            if (!_laidFerry && SwingBoats.BuoyFerryLaid)
            {
                _laidFerry = true;
                LayFerry();
            }

            // The rest lay once the rock and the dam are built, or after
            // waiting long enough for them.
            if (!_laidRest)
            {
                // After Wait seconds (60) the rest is laid even without the rock and the dam, so
                // their berths and colliders may not yet be kept clear.
                if (built || Time.unscaledTime - _readyAt > Wait)
                {
                    _laidRest = true;
                    LayRest();
                }
            }
        }

        private void Clear()
        {
            foreach (Buoy b in _buoys)
            {
                if (b.root != null) Destroy(b.root.gameObject);
            }
            _buoys.Clear();
            _byCollider.Clear();
        }

        private static readonly Collider[] _room = new Collider[16];
        /// <summary>
        /// Indexed by rhythm, in the order of the rhythm constants; each is that light's cycle in
        /// seconds.
        /// </summary>
        private static readonly float[] Period = { 4f, 2.5f, 1f, 10f, 15f, 15f, 6f };

        // A spot a buoy may hold: on the water, far enough off the land,
        // clear of the other buoys, the carrier and the dam's berth, free of
        // any static collider but the water floor, and far enough off the
        // boats' ways.
        private bool Room(Vector2 p, float landMin, float wayMin, bool ferry,
                          float spacing, float roomR)
        {
            if (SwingShoreline.IsLand(p.x * U, p.y * U)) return false;
            if (SwingBoats.BuoyLandDist(p) < landMin) return false;
            foreach (Buoy b in _buoys)
            {
                if ((b.home - p).sqrMagnitude < spacing * spacing) return false;
            }
            if (SwingCarrier.At(out Vector3 at, out _))
            {
                Vector2 h = new Vector2(at.x, at.z) - p;
                if (h.sqrMagnitude < 320f * 320f) return false;
            }
            if (SwingDam.Built)
            {
                Vector3 b = SwingDam.BoatBerth.position;
                Vector2 h = new Vector2(b.x, b.z) - p;
                if (h.sqrMagnitude < 90f * 90f) return false;
            }
            int n = Physics.OverlapBoxNonAlloc(
                new Vector3(p.x, SeaLevel + 8f, p.y),
                new Vector3(roomR, 10f, roomR), _room, Quaternion.identity,
                ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = _room[i];
                if (c == null || c.attachedRigidbody != null) continue;
                if (c == SwingWaterRun.Floor) continue;
                return false;
            }
            return SwingBoats.BuoyWayGap(p, ferry) >= wayMin;
        }

        // The yaw in degrees of a heading along the ground plane.
        private static float YawAlong(Vector2 along)
        {
            return Mathf.Atan2(-along.y, along.x) * Mathf.Rad2Deg;
        }

        // A hash of the spot, so every client computes the same scatter.
        private static float Hash(Vector2 p, int k)
        {
            // Coordinates are rounded to a seventh of a metre before hashing, so spots within that
            // of each other give the same value; k picks a separate stream for each use.
            int s = Mathf.RoundToInt(p.x * 7f) * 374761393
                  + Mathf.RoundToInt(p.y * 7f) * 668265263 + k * -2048144777;
            int t = (s ^ (int)((uint)s >> 13)) * 1274126177;
            // The low 16 bits over 65536 give a value in [0, 1), e.g. 32768 gives 0.5, so scaling
            // by 360 or a period never reaches the top.
            return (uint)((t ^ (int)((uint)t >> 16)) & 65535) / 65536f;
        }

        // -------------------------------------------------- the ferry's ----
        private void LayFerry()
        {
            if (!SwingBoats.BuoyFerryRun(_run, out Vector2 from, out Vector2 to)) return;
            Vector2 along = to - from;
            float len = along.magnitude;
            if (len < 160f)
            {
                Debug.Log("[SWING] buoys · the police ferry's run is too short "
                        + "to mark");
                return;
            }
            along /= len;
            Vector2 cross = new(along.y, -along.x);

            // Every northing's span across her lane.
            int bands = Mathf.FloorToInt((len - 110f) / 5f) + 1;
            var lane = new List<(float room, float northing, Vector2 west, Vector2 east)>(bands);
            for (int k = 0; k < bands; k++)
            {
                float n = 55f + k * 5f;
                // West and east start inverted; only run points within 30 m of this band's
                // northing widen them, so a band with none is skipped below.
                float west = -1e9f, east = 1e9f;
                foreach (Vector2 q in _run)
                {
                    Vector2 r = q - from;
                    if (Mathf.Abs(Vector2.Dot(r, along) - n) > 30f) continue;
                    float s = Vector2.Dot(r, cross);
                    if (s > west) west = s;
                    if (s < east) east = s;
                }
                // No run points fell in this band, so it has no lane to mark.
                if (west < east) continue;

                Vector2 axis = from + along * n;
                // Each side is pushed at least to the axis and then 16 m beyond the lane, so the
                // pair always straddles the centre line even if the run lies to one side.
                Vector2 a = axis + cross * (Mathf.Min(east, 0f) - 16f);
                Vector2 b = axis + cross * (Mathf.Max(west, 0f) + 16f);
                if (!Room(a, 14f, 20f, false, 40f, 6f)) continue;
                if (!Room(b, 14f, 20f, false, 40f, 6f)) continue;
                // A band's room is its tighter side's gap to the other boats' ways, so the sort
                // favours bands where both marks stand well clear.
                float room = Mathf.Min(SwingBoats.BuoyWayGap(a, false),
                                       SwingBoats.BuoyWayGap(b, false));
                lane.Add((room, n, a, b));
            }
            // Up to four stations at least 60 m apart along the lane, the
            // band with the most room first.
            lane.Sort((x, y) => y.room.CompareTo(x.room));
            List<float> taken = new(4);
            foreach (var q in lane)
            {
                if (taken.Count >= 4) break;
                bool near = false;
                foreach (float n in taken)
                {
                    if (Mathf.Abs(n - q.northing) < 60f) { near = true; break; }
                }
                if (!near) taken.Add(q.northing);
            }
            taken.Sort();

            float deg = YawAlong(along);
            for (int i = 0; i < taken.Count; i++)
            {
                // Northings come from the same band sums, so the exact float match finds the band
                // that was taken.
                var ch = lane.Find(v => v.northing == taken[i]);
                // The stations are numbered down from the far end: with four taken, the first in
                // order is pair 4 (G7, R8) and the last is pair 1 (G1, R2).
                int numbered = taken.Count - i;
                int phase = numbered % 2 == 1 ? Fl4 : Fl25;

                // The first argument is a design index, 1 being green and 0 red as the names show;
                // the bell alternates between the pair's sides from one pair to the next.
                Make(1, ch.east, deg, phase, "Buoy G" + (numbered * 2 - 1) + " (police ferry)",
                     (numbered & 1) == 0);
                Make(0, ch.west, deg, phase, "Buoy R" + (numbered * 2) + " (police ferry)",
                     (numbered & 1) == 1);
            }
            Debug.Log($"[SWING] buoys · the police ferry's channel: {taken.Count} pairs "
                    + $"along her {len:0} m run, {16f:0} m outside her lane either side "
                    + $"(of {lane.Count} stations with room, {20f:0} m and more off every "
                    + "other boat's way)");
        }

        // ------------------------------------------- the marina + islands --
        private void LayRest()
        {
            int approach = 0, moorings = 0, cards = 0;
            var cardStr = new StringBuilder(64);

            // The marina's approach channel and its moorings.
            if (SwingWaterfront.HasMarina && SwingWaterfront.MarinaSeaward.sqrMagnitude > 0.0001f)
            {
                Vector2 mset = SwingWaterfront.MarinaMouth;
                Vector2 seaward = SwingWaterfront.MarinaSeaward;
                Vector2 tan = seaward.normalized;
                Vector2 cross = new(tan.y, -tan.x);
                float deg = YawAlong(tan);
                foreach (float dist in new[] { 38f, 85f })
                {
                    foreach (float half in new[] { 12f, 16f, 21f, 27f })
                    {
                        Vector2 prow = mset + tan * dist;
                        Vector2 port = prow - cross * half, stbd = prow + cross * half;
                        if (Room(port, 8f, 18f, true, 25f, 4.5f)
                            && Room(stbd, 8f, 18f, true, 25f, 4.5f))
                        {
                            approach++;
                            int nn = approach * 2 - 1;
                            // Here Fl25 and Fl4 are used as design indices for green and red; the
                            // outermost-first pair flashes Fl25, the others Fl4.
                            Make(Fl25, stbd, deg, approach == 1 ? Fl25 : Fl4,
                                 "Buoy G" + nn + " (marina)", false);
                            Make(Fl4, port, deg, approach == 1 ? Fl25 : Fl4,
                                 "Buoy R" + (nn + 1) + " (marina)", approach == 1);
                            // Only the narrowest half-width that fits on both sides is used, so
                            // each distance gives at most one pair.
                            break;
                        }
                    }
                }
                var slots = new[] { -40f, 40f, -62f, 62f, -84f, 84f };
                var rows = new[] { 58f, 82f };
                for (int i = 0; i < slots.Length; i++)
                {
                    foreach (float d in rows)
                    {
                        // At most five moorings; the break only leaves the row loop, so the later
                        // slots go round without placing any.
                        if (moorings >= 5) break;
                        Vector2 p = mset + tan * d + cross * slots[i];
                        if (!Room(p, 15f, 15f, true, 20f, 4f)) continue;
                        moorings++;
                        Make(Fl6, p, Hash(p, 3) * 360f, Fl6,
                             "Buoy M" + moorings + " (marina)", false);
                    }
                }
            }

            // The islands: four cardinals per island, searched outward in
            // 5 m steps from its centre to the first clear water, on the
            // bearing or a few degrees either side of it.
            float[] alternates = { 0f, 12f, -12f, 24f, -24f, 36f, -36f };
            for (int i = 0; i < SwingIslands.Count; i++)
            {
                SwingIslands.Island isl = SwingIslands.Get(i);
                // Joined islands and those without a circle get no cardinals.
                if (isl == null || isl.joined || isl.circle == null) continue;
                bool has = isl.circle(out Vector2 c, out float r);
                if (!has) continue;
                int charted = 0;
                for (int k = 0; k < 4; k++)
                {
                    Vector2 roughly = k switch
                    {
                        2 => Vector2.down, 1 => Vector2.right, 0 => Vector2.up, _ => Vector2.left,
                    };
                    int design = k switch { 2 => Quick6L, 1 => Quick3, 0 => Quick, _ => Quick9 };
                    // Design and rhythm are the same cardinal index, so a mark's shape and its
                    // lamp always agree.
                    int rhythm = k switch { 2 => Quick6L, 1 => Quick3, 0 => Quick, _ => Quick9 };
                    bool placed = false;
                    foreach (float da in alternates)
                    {
                        float a = da * Mathf.Deg2Rad;
                        Vector2 towards = new(
                            roughly.x * Mathf.Cos(a) - roughly.y * Mathf.Sin(a),
                            roughly.x * Mathf.Sin(a) + roughly.y * Mathf.Cos(a));
                        float d = 0f;
                        bool clear = false;
                        // The search gives up 260 m beyond the island's radius, stepping 5 m each
                        // time.
                        for (; d < r + 260f; d += 5f)
                        {
                            Vector2 p = c + towards * d;
                            if (!SwingShoreline.IsLand(p.x * U, p.y * U)
                                && SwingBoats.BuoyLandDist(p) >= 32f) { clear = true; break; }
                        }
                        if (!clear) continue;
                        // A little further out if it will not fit here, then
                        // the next bearing.
                        foreach (float da2 in new[] { 0f, 18f, 36f })
                        {
                            // A clear spot that fails Room is tried 18 and 36 m further out before
                            // turning to the next bearing.
                            Vector2 p = c + towards * (d + da2);
                            if (!Room(p, 28f, 22f, true, 40f, 9f)) continue;
                            string name = k switch { 2 => "S", 1 => "E", 0 => "N", _ => "W" };
                            Make(design, p, Hash(p, 5) * 360f, rhythm,
                                 "Buoy " + name + " (" + isl.name + ")", false);
                            placed = true;
                            charted++;
                            cards++;
                            break;
                        }
                        if (placed) break;
                    }
                }
                if (cardStr.Length > 0) cardStr.Append(", ");
                cardStr.Append(isl.name).Append(' ').Append(charted);
            }
            Debug.Log($"[SWING] buoys · laid: the marina's approach {approach} pairs, "
                    + $"{moorings} moorings, {cards} cardinal marks ({cardStr}) · "
                    + $"{_buoys.Count} buoys in all, "
                    + $"{7} designs drawn instanced, nothing drawn past {BodyDraw:0} m "
                    + $"(a lamp at night to {LampDraw:0} m)");
        }

        // One buoy: the root carrying the kinematic rigidbody, the float's
        // collider, an optional tower collider, the body mesh and the lamp
        // as a child of the body, hidden until night.
        private void Make(int design, Vector2 at, float yaw, int rhythm, string name, bool bell)
        {
            Material[] body = SwingBoats.BuoyBodyMats, lamp = SwingBoats.BuoyLampMats;
            if (body == null || lamp == null) return;

            // One parent for all buoys.
            if (_root == null)
            {
                _root = new GameObject("Buoys").transform;
                _root.SetParent(transform, false);
            }

            SwingBoats.BuoyDims d = SwingBoats.BuoyDimsOf(design);
            Transform part = new GameObject(name).transform;
            part.SetParent(_root, false);
            part.SetPositionAndRotation(new Vector3(at.x, SeaLevel, at.y),
                                        Quaternion.Euler(0f, yaw, 0f));

            // Kinematic and without gravity: this script owns every buoy's
            // motion in FixedUpdate.
            Rigidbody rb = part.gameObject.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.interpolation = RigidbodyInterpolation.Interpolate;

            Transform floater = new GameObject("Float").transform;
            floater.SetParent(part, false);
            // The float collider's centre is halfway between deck and bottom; a Y scale of half
            // the height suggests a cylinder mesh two units tall.
            floater.localPosition = new Vector3(0f, (d.deck + d.bottom) * 0.5f, 0f);
            floater.localScale = new Vector3(d.r * 2f, (d.deck - d.bottom) * 0.5f, d.r * 2f);
            MeshCollider col = floater.gameObject.AddComponent<MeshCollider>();
            col.sharedMesh = SwingPrimitives.Cylinder;
            col.convex = true;

            var buoy = new Buoy
            {
                design = design, rhythm = rhythm, phase = Hash(at, 1) * Period[rhythm],
                wobble = Hash(at, 2) * 6.2832f, yaw = yaw,
                home = at, dims = d, root = part, rb = rb, bell = bell,
                bellAt = Time.time + 2f + Hash(at, 4) * 4f,
            };
            // Both colliders map to the buoy, so a landing ray hitting either the float or the
            // tower finds her.
            _byCollider[col] = buoy;

            if (d.tower != Vector3.zero)
            {
                Transform frame = new GameObject("Tower").transform;
                frame.SetParent(part, false);
                BoxCollider hi = frame.gameObject.AddComponent<BoxCollider>();
                hi.center = new Vector3(0f, d.towerY, 0f);
                hi.size = d.tower;
                _byCollider[hi] = buoy;
            }
            // What draws the hull, and the lamp as its child, hidden until
            // night.
            Transform visual = new GameObject("Body", typeof(MeshFilter), typeof(MeshRenderer)).transform;
            visual.SetParent(part, false);
            visual.GetComponent<MeshFilter>().sharedMesh = SwingBoats.BuoyMesh(design);
            MeshRenderer bodyR = visual.GetComponent<MeshRenderer>();
            bodyR.sharedMaterials = body;
            bodyR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            Transform l = new GameObject("Lamp", typeof(MeshFilter), typeof(MeshRenderer)).transform;
            l.SetParent(visual, false);
            l.localPosition = d.lamp;
            l.GetComponent<MeshFilter>().sharedMesh = SwingBoats.BuoyLampMesh(design);
            MeshRenderer lampR = l.GetComponent<MeshRenderer>();
            lampR.sharedMaterials = lamp;
            lampR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lampR.receiveShadows = false;
            lampR.enabled = false;

            buoy.vis = visual;
            buoy.bodyR = bodyR;
            buoy.lampR = lampR;

            _buoys.Add(buoy);
            SwingReplay.Keep(part);
        }

        // The player's position, on his own motor where there is one, else
        // the main camera.
        private Vector3 Him()
        {
            // The motor is looked for at most once a second while none is found, since
            // FindFirstObjectByType scans the scene.
            if (_motor == null && Time.unscaledTime >= _findAt)
            {
                _findAt = Time.unscaledTime + 1f;
                _motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
            }
            if (_motor != null) return _motor.transform.position;
            Camera cam = Camera.main;
            return cam != null ? cam.transform.position : Vector3.zero;
        }

        // ---- the motion -------------------------------------------------
        // Buoys near the player are stepped every fixed tick and are solid
        // against the boats; those only in sight are stepped every fourth
        // tick; the rest are left where they are.
        private void FixedUpdate()
        {
            if (_buoys.Count == 0 || _root == null || !_root.gameObject.activeInHierarchy
                || SwingReplay.Replaying) return;

            float dt = Time.fixedDeltaTime;
            _step++;
            Vector3 him = Him();
            Camera mainCam = Camera.main;
            Vector3 cam = mainCam != null ? mainCam.transform.position : him;

            for (int bi = 0; bi < _buoys.Count; bi++)
            {
                Buoy b = _buoys[bi];
                if (b.root == null) continue;
                Vector2 cell = b.home + b.o;

                float whoD = (new Vector2(him.x, him.z) - cell).sqrMagnitude;
                float seeD = (new Vector2(cam.x, cam.z) - cell).sqrMagnitude;
                // 320 m matches Solid; within it a buoy is stepped every tick and is touched by
                // boats.
                bool solid = whoD < 320f * 320f;
                // 520 m matches BodyDraw; beyond both ranges the buoy is not stepped at all and
                // stays frozen where she is.
                if (!solid && seeD > 520f * 520f) continue;
                int stride = solid ? 1 : 4;
                // Adding the buoy's index spreads the far buoys over the four ticks, so about a
                // quarter of them step on any one tick rather than all at once.
                if ((_step + bi) % stride != 0) continue;
                // A buoy stepped every fourth tick is given four ticks' time, so she moves at the
                // same pace as a near one, only more coarsely.
                Step(b, dt * stride, solid);
            }
        }

        // A spring-mass on the water's plane answering the tether, a
        // vertical one answering the sea's height, and the waves' own slope
        // driving the list.
        private void Step(Buoy b, float dt, bool solid)
        {
            // The tether: the buoy's own spring-mass back toward home.
            float w = Mathf.PI * 2f / SwingT;
            // Damping ratio 0.45 (0.9·w = 2·0.45·w); with a 7 s period w ≈ 0.898 rad/s, so the
            // spring constant is w² ≈ 0.806 per second squared.
            b.vo += (-w * w * b.o - 0.9f * w * b.vo) * dt;
            // The spring's velocity is applied before the boats push, so a touch works from the
            // already moved spot.
            Vector2 o = b.home + b.o + b.vo * dt;
            Vector2 ov = b.vo;

            // Solid against the boats; a shove sets her listing too.
            if (solid)
            {
                Vector2 before = o, beforeV = ov;
                // A shove counts either when the touch reports an impulse or when it moved the
                // spot by more than a hundredth of a millimetre.
                if (SwingBoats.BuoyTouch(ref o, ref ov, b.dims.r, b.dims.mass, out _) > 0f
                    || (o - before).sqrMagnitude > 1e-8f)
                {
                    // The replay is told of a touch at most once a second while she stays in
                    // contact.
                    if (Time.time - b.touchAt > 1f) SwingReplay.Touch(b.root);
                    b.touchAt = Time.time;
                    // The change in velocity from the shove, times 9, becomes list speed in
                    // degrees a second.
                    b.tiltV += (ov - beforeV) * 9f;
                }
            }

            // The scope: never further from home than the chain allows, and
            // no speed outward at its edge.
            Vector2 fromHome = o - b.home;
            float mag = fromHome.magnitude;
            if (mag > Scope)
            {
                Vector2 d = fromHome / mag;
                fromHome = d * Scope;
                float outward = Vector2.Dot(ov, d);
                // Only the outward part of the speed is removed at the chain's end, so she can
                // still slide along the circle or come back in.
                if (outward > 0f) ov -= d * outward;
            }
            b.o = fromHome; b.vo = ov;

            float wx = b.home.x + fromHome.x, wz = b.home.y + fromHome.y;
            // The slope is sampled at least 1 m away, or the buoy's radius if larger, so small
            // buoys do not follow ripples finer than that.
            float sea = Mathf.Max(1f, b.dims.r);
            float h0 = SwingOcean.HeightAt(wx, wz);
            float fx = (SwingOcean.HeightAt(wx + sea, wz) - h0) / sea;
            float fz = (SwingOcean.HeightAt(wx, wz + sea) - h0) / sea;
            // She rides 90% of the wave's height, with damping 0.35 and her own heave period.
            Spring(ref b.heave, ref b.heaveV, h0 * 0.9f, b.dims.heaveT, 0.35f, dt);

            // The list: the sea's slope, the pull of the chain and a slow
            // sway of her own.
            Vector2 tiltCmd = new Vector2(-Mathf.Atan(fx), -Mathf.Atan(fz)) * 48.701416f;
            if (mag > 0.05f)
                tiltCmd += fromHome / Mathf.Max(mag, 1e-4f) * Mathf.Min(mag * 2.5f, 12f);
            tiltCmd += new Vector2(Mathf.Sin(Time.time * 0.9f + b.wobble),
                                   Mathf.Sin(Time.time * 0.7f + b.wobble * 1.7f)) * 0.7f;
            float k = Mathf.PI * 2f / b.dims.tiltT;
            // Damping ratio 0.3 on the list, with the design's own tilt period.
            b.tiltV += (k * k * (tiltCmd - b.tilt) - 0.6f * k * b.tiltV) * dt;
            b.tilt += b.tiltV * dt;
            // The list is never more than 25° in any direction.
            if (b.tilt.sqrMagnitude > 25f * 25f) b.tilt = b.tilt.normalized * 25f;

            // Only the position goes through the rigidbody; the list is shown on the Body child in
            // LateUpdate.
            b.rb.MovePosition(new Vector3(wx, SeaLevel + b.heave, wz));
        }

        /// <summary>A damped spring toward <paramref name="target"/> with the given period.</summary>
        private static void Spring(ref float x, ref float v, float target,
                                   float period, float zeta, float dt)
        {
            // Periods under 0.3 s are clamped there, which keeps w from growing large enough to
            // make the explicit step blow up.
            float w = Mathf.PI * 2f / Mathf.Max(0.3f, period);
            v += (w * w * (target - x) - 2f * zeta * w * v) * dt;
            x += v * dt;
        }

        // ------------------------------------------------- the players -----
        // A player landing on a buoy pushes her down and tips her toward
        // where he landed.
        private void OnLanded(SwingPlayerMotor m, float speed, bool soft)
        {
            if (_buoys.Count == 0 || m == null || SwingReplay.Replaying) return;
            Vector3 at = m.transform.position;
            // The ray starts 0.4 m above the player's position and reaches 0.8 m below it, so only
            // a surface right under his feet counts.
            if (!Physics.Raycast(at + Vector3.up * 0.4f, Vector3.down, out RaycastHit hit, 1.2f,
                                 ~0, QueryTriggerInteraction.Ignore)) return;
            if (hit.collider == null || !_byCollider.TryGetValue(hit.collider, out Buoy b)
                || b.root == null) return;

            // Landing speed is capped at 40, so the impulse is never more than 3200.
            float impulse = 80f * Mathf.Min(speed, 40f);
            SwingReplay.Touch(b.root);
            b.heaveV -= impulse / b.dims.mass * 1.5f;
            Vector3 off = at - b.root.position;
            // She tips toward where he stood off her centre, harder the further out he landed.
            b.tiltV += new Vector2(off.x, off.z) * (impulse / b.dims.mass * 25f);
            if (speed > 4f)
                SwingSfx.Sea("hull_ram", at, Mathf.Clamp01(speed / 25f), 20f);
        }

        private sealed class Buoy
        {
            public int design;             // 0 = Fl4, 1 = Fl25, 2 = Quick, 3 = Quick3, 4 = Quick6L, 5 = Quick9, 6 = Fl6
            public int rhythm;
            public float phase;            // this lamp's place in the sequence, seconds
            public float yaw;              // degrees, about +y
            public Vector2 home;
            public Vector2 o;              // offset from home, metres
            public Vector2 vo;             // its velocity, metres a second
            public Vector2 tilt;           // degrees
            public Vector2 tiltV;          // degrees a second
            public float heave;            // metres the hull is held above the sea level
            public float heaveV;
            public bool drawn = true;
            public float wobble;           // this buoy's own sway, radians, fixed at laying
            public float touchAt = -9f;
            public bool bell;
            public float bellAt;

            public SwingBoats.BuoyDims dims;
            public Transform root, vis;    // vis is Body, which the lamp is parented under
            public Rigidbody rb;
            public Renderer bodyR, lampR;
        }

        // ------------------------------------------- drawing, lamps, bells
        private void LateUpdate()
        {
            if (_buoys.Count == 0 || _root == null || !_root.gameObject.activeInHierarchy) return;

            bool replaying = SwingReplay.Replaying;
            // A live replay reads the pose clock so the lamps match the recorded flashes; a file
            // played back and normal play use Time.time.
            float tt = replaying && !SwingReplay.PlayingFile ? SwingReplay.PoseTime : Time.time;
            // Lamps switch on past 0.35 and off below 0.25.
            float lampDim = SwingTimeOfDay.LampNight;
            // The gap between the two thresholds keeps the lamps from flickering on and off around
            // dusk.
            _night = _night ? lampDim > 0.25f : lampDim > 0.35f;

            // The draw limits are measured from the main camera.
            Camera mainCam = Camera.main;
            Vector3 cam = mainCam != null ? mainCam.transform.position : Him();
            Vector3 should = Him();
            for (int i = 0; i < _buoys.Count; i++)
            {
                Buoy b = _buoys[i];
                if (b.root == null) continue;
                Vector3 p = b.root.position;
                float dx = p.x - cam.x, dz = p.z - cam.z;
                float d2 = dx * dx + dz * dz;

                bool hull = d2 < BodyDraw * BodyDraw;
                if (hull != b.drawn) { b.drawn = hull; b.bodyR.enabled = hull; }

                bool flashing = _night && d2 < LampDraw * LampDraw
                                       && Flash(b.rhythm, tt + b.phase);
                if (b.lampR.enabled != flashing) b.lampR.enabled = flashing;

                // During a replay only visibility and lamps are set; the replay poses the list
                // itself and no bells ring.
                if (replaying) continue;

                if (hull)
                {
                    // Rotations are applied in world order over the root's yaw: tilt.x rolls about
                    // the world forward axis and tilt.y pitches about the world right axis.
                    b.vis.rotation = Quaternion.AngleAxis(b.tilt.y, Vector3.right)
                                   * Quaternion.AngleAxis(-b.tilt.x, Vector3.forward)
                                   * b.root.rotation;
                }

                // A bell rings when its buoy is rocking hard enough.
                if (b.bell && hull && Time.time >= b.bellAt && b.tiltV.sqrMagnitude > 4.5f * 4.5f)
                {
                    // The next ring is 2.4 to 4.4 s away; hashing by the whole second varies the
                    // gap between rings.
                    b.bellAt = Time.time + 2.4f + Hash(b.home, (int)Time.time) * 2f;
                    // A bell is heard only within 160 m of the player, though her timer is reset
                    // whatever the distance.
                    if ((p - should).sqrMagnitude < 160f * 160f)
                        SwingSfx.Sea("buoy_bell", p + Vector3.up * 2.4f, 0.5f, 60f);
                }
            }
        }

        // Whether a rhythm's lamp is lit at this instant, in seconds.
        private static bool Flash(int rhythm, float t)
        {
            switch (rhythm)
            {
                case Fl4: return Mathf.Repeat(t, 4.0f) < 0.45f;
                case Fl25: return Mathf.Repeat(t, 2.5f) < 0.30f;
                case Quick: return Mathf.Repeat(t, 1.0f) < 0.30f;
                case Quick3:
                    { float c = Mathf.Repeat(t, 10f); return c < 3f && Mathf.Repeat(c, 1f) < 0.30f; }
                case Quick6L:
                    { float c = Mathf.Repeat(t, 15f); return c < 6f ? Mathf.Repeat(c, 1f) < 0.30f : c < 8f; }
                case Quick9:
                    { float c = Mathf.Repeat(t, 15f); return c < 9f && Mathf.Repeat(c, 1f) < 0.30f; }
                // Fl6 and any unknown rhythm flash 0.5 s in every 6 s.
                default: return Mathf.Repeat(t, 6f) < 0.50f;
            }
        }
    }
}
