/*
 * Simulates per-car body sway and hanging-strap swing from the train's change in speed and
 * distance travelled, then applies those poses to each rig's car bodies and straps, blended
 * between fixed steps. StepSway writes the _swayWas/_swayNow poses and strap angle arrays that
 * StepCars reads, and StepCars then runs StepSeats and StepSparks, so seat toggling and spark
 * bursts follow its per-frame call. SeatWorld moves seat points about each car's pivot in the same
 * way as the car bodies, so a seated player is carried by the sway. The rest builds the seat
 * outline, roof hatch lid, panel and colliders, the spark particles and flash, and the shared trim
 * and lamp materials.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingSubwayTrain : MonoBehaviour
    {
        /// <summary>
        /// Advances sway by one fixed step. The change in speed over dt gives acceleration; on the
        /// first call there is no previous speed, so zero is used instead of a jump from 0. Pitch
        /// and surge lean against acceleration, roll and bounce follow sine waves of per-car
        /// distance scaled by speed, and each truck crossing an 88-unit boundary kicks bounce and
        /// pitch. Example: at half cruise speed speed01 = 0.5, so roll targets stay within 0.5 *
        /// 0.30 * 1.55, about 0.23.
        /// </summary>
        static void StepSway(float dt, SwingStationSpec.Train t)
        {
            int N = _pitch != null ? _pitch.Length : 0;
            if (N == 0 || t == null) return;

            float s = Speed();                              // fps
            float ddx = _swayKnown ? (s - _speedWas) / dt : 0f;
            _speedWas = s;
            _swayKnown = true;
            // _sign flips acceleration with the direction of travel, matching the sign used for
            // the per-car distance offsets below.
            float accel = _sign * ddx / U;
            float speed01 = Mathf.Clamp01(s / Mathf.Max(1f, CruiseSource));
            _odo += s * dt;

            // Tanh squashes acceleration smoothly into (-1, 1); accel = 15 gives about 0.76, so
            // lean targets saturate gently instead of cutting off.
            float ax = Tanh(accel / 15f);       // hyperbolic tangent, not a clamp

            for (int i = 0; i < N; i++)
            {
                _swayWas[i] = _swayNow[i];
                // Each car gets its own position along the track, so waves and rail joints reach
                // the cars one after another rather than all at once.
                float odo = _odo + _sign * t.CarZ(i);

                // With ax at its full value of 1, pitch settles at -0.22 and surge at -0.03,
                // reached through underdamped springs that overshoot slightly.
                Drive(ref _pitch[i],  -0.22f * ax,           6.9f, 0.28f, dt);
                Drive(ref _surge[i],  -0.03f * ax,           6.9f, 0.30f, dt);
                // Two sines with wavelengths 260 and 97 plus a phase offset combine into a rolling
                // pattern; the amplitude scales with speed01 and is zero when the train stands
                // still.
                float roadway = 0.30f * speed01 *
                    (Mathf.Sin(odo * 2f * Mathf.PI / 260f) +
                     0.55f * Mathf.Sin(odo * 2f * Mathf.PI / 97f + 1.7f));
                Drive(ref _roll[i], roadway, 5.0f, 0.30f, dt);
                Drive(ref _bounce[i], 0.003f * speed01 * Mathf.Sin(odo * 2f * Mathf.PI / 53f),
                      13.8f, 0.35f, dt);

                // j = 0 and j = 1 are the trucks at -TruckZ and +TruckZ; k is the index of the
                // 88-unit rail section under that truck, so a change in k means a joint was
                // crossed.
                for (int j = 0; j < 2; j++)
                {
                    int k = Mathf.FloorToInt((odo + _sign * (j == 0 ? -TruckZ : TruckZ)) / 88f);
                    if (k != _jointAt[i, j])
                    {
                        _jointAt[i, j] = k;
                        // The kicks go into velocity, not position, so the spring turns them into
                        // a damped jolt; the trucks use opposite pitch signs, so the car nods one
                        // way at the front joint and back at the rear one.
                        _bounce[i].v  -= 0.06f * speed01;
                        _pitch[i].v   += (j == 0 ? 1f : -1f) * 0.9f * speed01;
                    }
                }

                // Pitch and roll are used as Euler degrees; the pose is applied about each car's
                // pivot in StepCars and SeatWorld.
                Quaternion body = Quaternion.Euler(_pitch[i].x, 0f, _roll[i].x);
                _swayNow[i] = new Pose(new Vector3(0f, _bounce[i].x, _surge[i].x), body);
            }

            // Fore-aft strap pull uses a softer tanh scale than the body lean and reaches at most
            // 4.5 in magnitude.
            float pull = 4.5f * Tanh(accel / 25f);
            for (int i = 0; i < N; i++)
            {
                // Sideways strap forcing is the component of gravity along the car's current roll,
                // so the straps swing with body roll.
                float grav = 9.81f * Mathf.Sin(_roll[i].x * Mathf.Deg2Rad);
                float[] a = _strapA[i], va = _strapAV[i];
                float[] b = _strapB[i], vb = _strapBV[i];
                float[] len = _strapLen[i];
                for (int k = 0; k < a.Length; k++)
                {
                    _strapAWas[i][k] = a[k];
                    _strapBWas[i][k] = b[k];
                    float l = len[k];
                    // Each strap is a damped pendulum of length l, integrated semi-implicitly:
                    // velocity is updated first, then the angle from the new velocity. The
                    // fore-aft angle is clamped to ±1.2 rad and the sideways angle to ±0.8 rad.
                    va[k] += (-(9.81f / l) * Mathf.Sin(a[k]) - pull / l * Mathf.Cos(a[k]) - 1.1f * va[k]) * dt;
                    a[k]   = Mathf.Clamp(a[k] + va[k] * dt, -1.2f, 1.2f);
                    vb[k] += (-(9.81f / l) * Mathf.Sin(b[k]) - grav / l * Mathf.Cos(b[k]) - 1.1f * vb[k]) * dt;
                    b[k]   = Mathf.Clamp(b[k] + vb[k] * dt, -0.8f, 0.8f);
                }
            }
        }

        /// <summary>
        /// Damped spring toward target with natural frequency w and damping ratio zeta, stepped
        /// with semi-implicit Euler. Because zeta is below 1 in every call here, each channel
        /// overshoots and rings before it settles. The step is stable only while w * dt stays
        /// small; for example w = 13.8 at dt = 0.02 gives 0.276.
        /// </summary>
        static void Drive(ref Spring s, float target, float w, float zeta, float dt)
        {
            s.v += (w * w * (target - s.x) - 2f * zeta * w * s.v) * dt;
            s.x += s.v * dt;
        }

        /// <summary>
        /// Computes tanh from exp(-2|x|), which stays in (0, 1], so large inputs cannot overflow;
        /// the sign is reapplied afterwards. At x = 0 the fraction is 0, so Mathf.Sign returning 1
        /// there does no harm; x = 1 gives about 0.762.
        /// </summary>
        static float Tanh(float x)
        {
            float e = Mathf.Exp(-2f * Mathf.Abs(x));
            return Mathf.Sign(x) * (1f - e) / (1f + e);
        }


        /// <summary>
        /// World position of seat k with the rig at track offset off and car poses taken from pose.
        /// The car-local seat point is turned about the car pivot and shifted by the pose in the
        /// same way StepCars moves the body, then mapped through the parent's rotation and scale
        /// and added to RigAt. A missing car or pose leaves the point unswayed.
        /// </summary>
        static Vector3 SeatWorld(Rig r, int k, float off, Pose[] pose)
        {
            Kit kit = r.kit;
            int c = kit.seatCar[k];
            var car = c < kit.cars.Count ? kit.cars[c] : null;
            Vector3 l = kit.seatLocal[k];
            if (car != null && pose != null && car.index < pose.Length)
            {
                var p = pose[car.index];
                l = car.pivot + p.rotation * (l - car.pivot) + p.position;
            }
            return RigAt(r, off) + (r.root.parent ? r.root.parent.TransformVector(l) : l);
        }

        /// <summary>
        /// Finds the rig and seat index the player sits on. Returns false if the player is not
        /// seated, the seat does not ride, the seat is not registered in _seatRig, or it is absent
        /// from the kit's seat list.
        /// </summary>
        bool SeatedIn(out Rig rig, out int k)
        {
            rig = null; k = -1;
            if (_motor == null || !_motor.Seated) return false;
            var s = _motor.SeatedOn;
            if (s == null || !s.Rides || !_seatRig.TryGetValue(s, out rig) || rig == null || rig.kit == null)
                return false;
            k = rig.kit.seats.IndexOf(s);
            return k >= 0;
        }

        /// <summary>
        /// The seat's movement over the step is the difference between its position at the old
        /// offset and old poses and at the new ones, so both travel along the track and sway carry
        /// the seated player.
        /// </summary>
        void CarrySeated(Rig r, int k, float offWas, float offNow,
                         Vector3 jump, SwingSeat on)
        {
            Vector3 now = SeatWorld(r, k, offNow, _swayNow);
            Vector3 was = SeatWorld(r, k, offWas, _swayWas);
            _motor.SeatCarried(on, jump, now - was, now);
        }

        void StepCars()
        {
            if (_swayNow == null) return;
            // a is how far the render frame lies past the last fixed step, as a 0..1 fraction; for
            // example fixedDeltaTime 0.02 with 0.013 s elapsed gives 0.65. It blends _swayWas
            // toward _swayNow so sway looks smooth at any frame rate.
            float a = Time.fixedDeltaTime > 0f ? Mathf.Clamp01((Time.time - Time.fixedTime) / Time.fixedDeltaTime) : 1f;
            Vector3 camPos = _cam ? _cam.position : Vector3.zero;
            // During the chime the door lamps blink: they are on for the first half of each
            // quarter second.
            bool chime = _phase == Phase.Chime && Mathf.Repeat(Time.time * 4f, 1f) < 0.5f;
            bool lit = (_doorOpen > 0.01f && _phase != Phase.Chime) || chime
                       || _phase == Phase.Closing || _phase == Phase.Opening;

            foreach (var r in _rigs)
            {
                var k = r.kit;
                if (k == null || !r.root || !r.root.gameObject.activeInHierarchy) continue;
                Vector3 local = TrainAt(r) - camPos;
                // Straps are only animated within 420 units of the camera; car bodies still move
                // at any distance.
                bool near = local.sqrMagnitude < 420f * 420f;

                foreach (var z in k.cars)
                {
                    if (z.body == null) continue;
                    int i = z.index;
                    if (i >= _swayNow.Length) continue;
                    Vector3 p = Vector3.Lerp(_swayWas[i].position, _swayNow[i].position, a);
                    Quaternion q = Quaternion.Slerp(_swayWas[i].rotation, _swayNow[i].rotation, a);
                    z.body.localRotation = q;
                    // Setting the position to pivot - q * pivot + p makes q turn the body about
                    // z.pivot rather than about its origin, then offsets it by p.
                    z.body.localPosition = z.pivot - q * z.pivot + p;
                    if (near && z.straps != null && _strapA != null && i < _strapA.Length)
                    {
                        for (int j = 0; j < z.straps.Length; j++)
                        {
                            var t = z.straps[j];
                            if (t == null) continue;
                            float ang   = Mathf.Lerp(_strapAWas[i][j], _strapA[i][j], a) * Mathf.Rad2Deg;
                            float side = Mathf.Lerp(_strapBWas[i][j], _strapB[i][j], a) * Mathf.Rad2Deg;
                            t.localRotation = Quaternion.Euler(-ang, 0f, side);
                        }
                    }
                }
                // Direction UVs and door lamp materials are rewritten only when their state
                // changes, cached per kit in litSign and doorsLit, so a steady state costs nothing
                // per frame. The UVs are written into the shared mesh.
                if (k.litSign != _sign)
                {
                    k.litSign = _sign;
                    foreach (var z in k.cars)
                        if (z.lit != null && z.lit.sharedMesh != null)
                            z.lit.sharedMesh.uv = _sign >= 0 ? z.litNorth : z.litSouth;
                }
                if (k.doorsLit != lit)
                {
                    k.doorsLit = lit;
                    foreach (var z in k.cars)
                        if (z.doorLamps != null)
                            z.doorLamps.sharedMaterial = lit ? _lit : _trim;
                }
            }
            StepSeats();
            StepSparks();
        }

        /// <summary>
        /// Enables only the seats the player could use: within 6 units of the player's feet, not
        /// occupied by a crew rider, not in a car for which LaserCarGone is true, and inside a rig
        /// near the player. The seat currently sat on always stays enabled. Runs at most four times
        /// a second by unscaled time, so it keeps running when time is scaled.
        /// </summary>
        void StepSeats()
        {
            // The outline proxy is hidden as soon as focus leaves a riding seat, ahead of the
            // throttle, so it never lingers for up to a quarter second.
            if (_seatProxy != null && _seatProxy.enabled)
            {
                var f = SwingInteract.Focus as SwingSeat;
                if (f is null || !f.Rides) _seatProxy.enabled = false;
            }
            if (Time.unscaledTime - _seatsCheckedAt < 0.25f) return;
            _seatsCheckedAt = Time.unscaledTime;
            // Without a rigidbody the point is pushed far away, so no rig counts as near.
            Vector3 me = _rb ? _rb.position * U : new Vector3(1e9f, 1e9f, 1e9f);
            float off = TrackOffset();
            var was = _motor != null && _motor.Seated ? _motor.SeatedOn : null;
            foreach (var r in _rigs)
            {
                var k = r.kit;
                if (k == null) continue;
                // Box test around the rig with margins of 10 vertically and 30 horizontally; z is
                // shifted by the track offset because the rig moves along z.
                bool near = r.root && r.root.gameObject.activeInHierarchy
                    && me.y > r.floorY - 10f && me.y < r.topY + 10f
                    && Mathf.Abs(me.x - r.origin.x) < r.halfWide + 30f
                    && Mathf.Abs(me.z - (r.origin.z + off)) < r.halfLen + 30f;
                // A far rig whose seats are already switched off is skipped, so once one pass has
                // disabled them it costs nothing.
                if (!near && !k.seatsOn) continue;
                k.seatsOn = near;
                Vector3 feet = _rb ? _rb.position : Vector3.zero;
                for (int i = 0; i < k.seats.Count; i++)
                {
                    var s = k.seats[i];
                    if (s == null) continue;
                    bool on = ReferenceEquals(s, was)
                        || (near && (s.transform.position - feet).sqrMagnitude < 36f
                            && !TakenByRider(r, s)
                            && !LaserCarGone(r, i < k.seatCar.Count ? k.seatCar[i] : -1));
                    if (s.enabled != on) s.enabled = on;
                }
            }
        }

        /// <summary>
        /// A rider blocks a seat when its frame lies within 0.3 units of the sit point horizontally
        /// (0.09 is 0.3 squared); height is ignored and standing riders do not count.
        /// </summary>
        static bool TakenByRider(Rig r, SwingSeat s)
        {
            if (r.crew == null) return false;
            s.Resolve();
            Vector3 seat = s.SitPoint;
            for (int i = 0; i < r.crew.riders.Count; i++)
            {
                var c = r.crew.riders[i];
                if (c == null || c.frame == null || c.marks.standing) continue;
                var flat = c.frame.position - seat; flat.y = 0f;
                if (flat.sqrMagnitude < 0.09f) return true;
            }
            return false;
        }

        /// <summary>
        /// Shows one shared outline renderer on the given seat, creating it on first use and
        /// reparenting it when focus moves to another seat. Its mesh comes from PlaceMesh, keyed by
        /// the seat's yellow flag, the side its facing points to and its place width. The layer is
        /// copied from the seat so both render under the same culling. Returns null for seats not
        /// registered in _seatRig.
        /// </summary>
        static Renderer SeatOutline(SwingSeat s)
        {
            if (s == null || !_seatRig.TryGetValue(s, out var k) || k.kit == null) return null;
            int i = k.kit.seats.IndexOf(s);
            if (i < 0) return null;
            if (_seatProxy == null)
            {
                _seatProxy = new GameObject("SeatOutline", typeof(MeshFilter), typeof(MeshRenderer))
                    .GetComponent<MeshRenderer>();
                _seatProxy.sharedMaterial = _trim;
                _seatProxy.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _seatProxy.receiveShadows = false;
            }
            if (_seatProxy.transform.parent != s.transform)
            {
                _seatProxy.transform.SetParent(s.transform, false);
                _seatProxy.transform.localPosition = Vector3.zero;
                _seatProxy.transform.localRotation = Quaternion.identity;
            }
            s.Resolve();
            _seatProxy.GetComponent<MeshFilter>().sharedMesh = PlaceMesh(
                k.kit.seatYellow[i], s.Facing.x < 0f ? 1 : -1, PlaceWidth(i));
            _seatProxy.gameObject.layer = s.gameObject.layer;
            _seatProxy.enabled = true;
            return _seatProxy;
        }

        /// <summary>
        /// Within each run of 16 places, the last two get the wider 3.6 width. Example: with
        /// _placeCount 16, k = 14 gives 14 and width 3.6, while k = 5 gives 3.4285715. A
        /// _placeCount of zero or less uses 1 as the divisor, so the result is 0 and every seat
        /// gets the narrow width.
        /// </summary>
        static float PlaceWidth(int k)
            => k % (_placeCount > 0 ? _placeCount : 1) % 16 >= 14
                ? 3.6f
                : 3.4285715f;

        static Mesh PlaceMesh(bool yellow, int side, float pw)
        {
            // Caches one mesh per combination of three flags packed into bits: 1 for yellow, 2 for
            // a positive side, 4 for the wide width. The 3.4385715 threshold lies between the two
            // widths PlaceWidth returns, so 3.4285715 clears bit 4 and 3.6 sets it. Without a spec
            // train nothing is built or cached and null is returned.
            int key = (yellow ? 1 : 0) + (side > 0 ? 2 : 0) + (pw > 3.4385715f ? 4 : 0);
            if (_placeMeshes.TryGetValue(key, out var m) && m != null) return m;
            var s = SwingSubway.Spec;
            var t = s != null ? s.train : null;
            if (t == null) return null;
            float seatFront = SeatFront(t);
            float reachX = t.carWidth * 0.5f - 2f;
            var k = new Kit3(Vector3.zero);
            Place(k, Vector3.zero, side, pw, reachX - seatFront, yellow);
            m = k.Build("SeatPlace" + key, false);
            _placeMeshes[key] = m;
            return m;
        }

        // ----------------------------------------------------------------
        // Sparks: one pooled system, fed by speed.
        // ----------------------------------------------------------------
        void StepSparks()
        {
            // The flash is switched off once its time is up, before the replay check, so it cannot
            // stay lit during replay. A burst then needs speed of at least 20, a ridden or nearest
            // rig, and the camera within 120 units.
            if (_flash != null && _flash.enabled && Time.time > _flashUntil) _flash.enabled = false;
            if (SwingReplay.Replaying) return;
            float v = Speed();
            if (v < 20f) return;
            Rig r = _riding && _ridden != null ? _ridden : NearestRig();
            if (r == null || r.kit == null || !r.root || !r.root.gameObject.activeInHierarchy) return;
            if (_cam && (TrainAt(r) - _cam.position).sqrMagnitude > 120f * 120f) return;
            if (Time.time < _sparkAt) return;
            float inten = Mathf.Clamp01(v / CruiseSource)
                * (_phase == Phase.Transit ? 0.6f : 1.2f);
            // The gap to the next burst shrinks as intensity grows; intensity is floored at 0.2,
            // so the gap is at most 12 s. Example: cruise speed in Transit gives 0.6 and a gap of
            // 0.67 to 4 s. About 70% of scheduled bursts then go ahead.
            _sparkAt = Time.time + Random.Range(0.4f, 2.4f) / Mathf.Max(0.2f, inten);
            if (Random.value > 0.7f) return;

            var car = r.kit.cars[Random.Range(0, r.kit.cars.Count)];
            if (car.shoes == null || car.body == null) return;
            // Shoe points are stored local to the car group, or to the rig root when the car has
            // no group.
            Vector3 at = (car.group != null ? car.group : r.root)
                .TransformPoint(car.shoes[Random.Range(0, car.shoes.Length)]);
            EnsureSparks();
            if (_sparks == null) return;
            var ep = new ParticleSystem.EmitParams();
            // Random.Range with ints excludes the upper bound, so each burst emits 14 to 29
            // particles.
            int n = Random.Range(14, 30);
            for (int i = 0; i < n; i++)
            {
                ep.position = at + Random.insideUnitSphere * 0.08f;
                ep.velocity = new Vector3(Random.Range(-2.5f, 0.6f), Random.Range(-0.5f, 2.2f),
                                          Random.Range(-3f, 3f));
                ep.startSize = Random.Range(0.02f, 0.06f);
                ep.startLifetime = Random.Range(0.12f, 0.45f);
                ep.startColor = Color.Lerp(new Color(0.75f, 0.85f, 1f), new Color(1f, 0.9f, 0.6f),
                                           Random.value);
                _sparks.Emit(ep, 1);
            }
            if (_flash != null)
            {
                // The offset is in world axes, not the car's axes, and is divided by U.
                _flash.transform.position = at + new Vector3(-10f, 3.5f, 0f) / U;
                _flash.intensity = Random.Range(2f, 3.5f);
                _flash.enabled = true;
                _flashUntil = Time.time + Random.Range(0.04f, 0.09f);
            }
        }

        /// <summary>
        /// Creates the spark system and flash light once, both parented to this object. Emission
        /// and shape are disabled, so particles come only from the Emit calls in StepSparks, each
        /// carrying its own position, velocity, size, life and color. World simulation space leaves
        /// sparks where they were emitted while the train moves on.
        /// </summary>
        void EnsureSparks()
        {
            if (_sparks != null) return;
            var go = new GameObject("SubwaySparks");
            go.transform.SetParent(transform, false);
            _sparks = go.AddComponent<ParticleSystem>();
            _sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _sparks.main;
            main.loop = false;
            main.playOnAwake = false;
            main.maxParticles = 400;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 1.4f;
            main.startSpeed = 0f;
            var emission = _sparks.emission; emission.enabled = false;
            var shape = _sparks.shape; shape.enabled = false;

            var col = _sparks.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(new Color(0.85f, 0.92f, 1f), 0f),
                        new GradientColorKey(new Color(1f, 0.55f, 0.15f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.9f, 0.6f),
                        new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);

            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = SwingFire.EmberMaterial;
            // Stretch mode lengthens each spark along its velocity.
            pr.renderMode = ParticleSystemRenderMode.Stretch;
            pr.velocityScale = 0.04f;
            pr.lengthScale = 1.5f;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;

            var lg = new GameObject("SparkFlash");
            lg.transform.SetParent(transform, false);
            _flash = lg.AddComponent<Light>();
            _flash.type = LightType.Point;
            _flash.color = new Color(0.62f, 0.75f, 1f);
            _flash.range = 5f;
            _flash.shadows = LightShadows.None;
            _flash.enabled = false;
        }

        /// <summary>
        /// Bakes the roof mesh m as four tiles that frame a rectangular hole: full-width strips
        /// before z0 and after z1, and side strips between them outside ±hx. Each tile scales s by
        /// its share of the width cw and length CL, and scales the texture tiling by the same share
        /// so texel density matches the whole roof. Example: cw = 20 and hx = 5 give side strips 5
        /// wide at scale 0.25. Tiles 0.01 or thinner are skipped.
        /// </summary>
        static void BakeAroundHole(Kit3 sk, Mesh m, Transform s, Transform into, Vector4 st,
                                   float cw, float CL, float hx, float z0, float z1)
        {
            var tmp = new GameObject("RoofPiece").transform;
            void Piece(float x0, float x1, float a, float f)
            {
                float X = x1 - x0, Z = f - a;
                if (X <= 0.01f || Z <= 0.01f) return;
                tmp.localRotation = s.localRotation;
                tmp.localScale = new Vector3(s.localScale.x * X / cw, s.localScale.y, s.localScale.z * Z / CL);
                tmp.localPosition = s.localPosition + s.localRotation
                    * (new Vector3((x0 + x1) * 0.5f, 0f, (a + f) * 0.5f) / U);
                sk.Bake(m, tmp, into, new Vector4(st.x * X / cw, st.y * Z / CL, st.z, st.w));
            }
            // Parenting under s.parent keeps the local position, rotation and scale copied from s
            // in the same space; the temporary object is destroyed afterwards.
            tmp.SetParent(s.parent, false);
            float hw = cw * 0.5f, hL = CL * 0.5f;
            Piece(-hw, hw, -hL, z0);
            Piece(-hw, hw, z1, hL);
            Piece(-hw, -hx, z0, z1);
            Piece(hx, hw, z0, z1);
            tmp.SetParent(null);
            Destroy(tmp.gameObject);
        }

        /// <summary>
        /// Builds the hatch lid under a hinge at the -X edge of the opening and a frame panel
        /// around the opening, both on car.body so they sway with the car. The lid boxes are
        /// centred at x = hw in hinge space, so when closed the lid spans from the hinge across the
        /// full 2 * hw opening.
        /// </summary>
        static void HatchParts(Car car, Vector3 co, float half, float CH)
        {
            float hw = 5f, z0 = car.hatchZ0, z1 = car.hatchZ1, cz = 0.5f * (z0 + z1), fz = z1 - z0;
            float hh = 1f, fx = 2f * hw;

            // The hinge runs along the -X edge of the opening.
            Vector3 pivot = new Vector3(-hw, CH + hh, cz);
            var lk = new Kit3(Vector3.zero);
            lk.Box(new Vector3(hw, -0.35f, 0f), new Vector3(fx - 0.3f, 0.9f * hh, fz - 0.3f), 1);
            lk.Box(new Vector3(hw, 0.12f, 0f), new Vector3(fx, 0.12f * hh, fz), 4);
            lk.Box(new Vector3(hw, 0.2f, 0f), new Vector3(fx - 1.2f, 0.12f * hh, fz - 1.2f), 0);
            lk.Prism(new Vector3(1.6f * hw, 0.45f * hh, -2.2f), new Vector3(1.6f * hw, 0.45f * hh, 2.2f),
                     0.22f, 6, 9, caps: true);
            car.hatchHinge = new GameObject("HatchHinge").transform;
            car.hatchHinge.SetParent(car.body, false);
            car.hatchHinge.localPosition = (co + pivot) / U;
            Draw(car.hatchHinge, "HatchLid", lk.Build("TrainHatchLid", false), _trim,
                 UnityEngine.Rendering.ShadowCastingMode.Off);

            // The panel kit is built at the car offset co, so its boxes use car coordinates rather
            // than hinge coordinates.
            var pk = new Kit3(co);
            pk.Box(new Vector3(0f, CH - 1.15f, cz), new Vector3(fx, 0.2f * hh, fz), 11);
            for (int sgn = -1; sgn <= 1; sgn += 2)
            {
                pk.Box(new Vector3(sgn * (hw - 0.2f), CH - 1.3f, cz), new Vector3(0.4f * hh, 0.12f * hh, fz), 4);
                pk.Box(new Vector3(0f, CH - 1.3f, cz + sgn * (0.5f * fz - 0.2f)),
                       new Vector3(fx, 0.12f * hh, 0.4f * hh), 4);
            }
            car.hatchPanel = Draw(car.body, "HatchPanel", pk.Build("TrainHatchPanel", false),
                                  _trim, UnityEngine.Rendering.ShadowCastingMode.Off);
        }

        /// <summary>
        /// Opens or closes the roof hatch of one car in one rig, returning false if the rig, car,
        /// hinge, group or train spec is missing. If several rigs share the index, the last one
        /// with a live root is used. On the first open, four disabled box colliders are made around
        /// the opening in the layout BakeAroundHole uses, so the roof stays solid except over the
        /// hole.
        /// </summary>
        public static bool Hatch(int index, int car, bool open)
        {
            Rig r = null;
            foreach (var x in _rigs) if (x.index == index && x.root) r = x;
            if (r == null || r.kit == null) return false;
            Car z = null;
            foreach (var c in r.kit.cars) if (c.index == car) z = c;
            if (z == null || z.hatchHinge == null || z.group == null) return false;
            var t = SwingSubway.Spec != null ? SwingSubway.Spec.train : null;
            if (t == null) return false;
            if (open && z.hatchCols.Count == 0)
            {
                float hw = t.carWidth * 0.5f, hL = t.carLength * 0.5f, hx = 5f;
                float z0 = z.hatchZ0, z1 = z.hatchZ1, CH = t.carHeight;
                var co = new Vector3(r.origin.x, r.origin.y + r.floorY, r.origin.z + t.CarZ(car));
                void Col(float x0, float x1, float a, float f)
                {
                    var go = new GameObject("HatchRoof");
                    go.transform.SetParent(z.group, false);
                    go.transform.localPosition = (co + new Vector3((x0 + x1) * 0.5f, CH, (a + f) * 0.5f)) / U;
                    var bc = go.AddComponent<BoxCollider>();
                    bc.size = new Vector3(x1 - x0, 2f, f - a) / U;
                    bc.enabled = false;
                    z.hatchCols.Add(bc);
                }
                Col(-hw, hw, -hL, z0);
                Col(-hw, hw, z1, hL);
                Col(-hw, -hx, z0, z1);
                Col(hx, hw, z0, z1);
            }
            // Touching before and after the change lets the replay record both states of the hinge
            // and panel.
            SwingReplay.Touch(z.hatchHinge);
            if (z.hatchPanel != null) SwingReplay.Touch(z.hatchPanel.transform);
            // Opening swings the lid 128 degrees about the hinge, hides the panel and the car
            // light, and swaps the solid roof collider for the framing colliders.
            z.hatchHinge.localRotation = open ? Quaternion.Euler(0f, 0f, 128f) : Quaternion.identity;
            if (z.hatchPanel != null) z.hatchPanel.enabled = !open;
            if (z.carLight != null) z.carLight.SetActive(!open);
            if (z.roofCollider != null) z.roofCollider.enabled = !open;
            foreach (var bc in z.hatchCols) if (bc != null) bc.enabled = open;
            SwingReplay.Touch(z.hatchHinge);
            if (z.hatchPanel != null) SwingReplay.Touch(z.hatchPanel.transform);
            return true;
        }

        /// <summary>
        /// Both accessors build the materials on demand, so callers never get them unset.
        /// </summary>
        internal static Material TrimMaterial { get { EnsureCarMaterials(); return _trim; } }
        internal static Material LampMaterial { get { EnsureCarMaterials(); return _lit; } }

        /// <summary>
        /// Returns early only when all three exist; otherwise the atlas is loaded or painted and
        /// both materials are recreated. Each uses the atlas as albedo and emission map, with a
        /// gray emission color of TrimGlow or LampGlow, so glow follows the atlas scaled by that
        /// value.
        /// </summary>
        static void EnsureCarMaterials()
        {
            if (_trim && _lit && _atlas) return;
            _atlas = Resources.Load<Texture2D>("TrainArtwork");
            if (_atlas == null) _atlas = PaintAtlas();

            var std = Shader.Find("Standard");
            _trim = new Material(std) { name = "TrainTrim", mainTexture = _atlas,
                                        enableInstancing = true };
            if (_trim.HasProperty("_Glossiness")) _trim.SetFloat("_Glossiness", TrimGlow);
            if (_trim.HasProperty("_Metallic"))   _trim.SetFloat("_Metallic", 0.12f);
            _trim.EnableKeyword("_EMISSION");
            _trim.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            _trim.SetTexture("_EmissionMap", _atlas);
            _trim.SetColor("_EmissionColor", new Color(TrimGlow, TrimGlow, TrimGlow));

            _lit = new Material(std) { name = "TrainLamps", mainTexture = _atlas };
            if (_lit.HasProperty("_Glossiness")) _lit.SetFloat("_Glossiness", 0.9f);
            _lit.EnableKeyword("_EMISSION");
            _lit.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            _lit.SetTexture("_EmissionMap", _atlas);
            _lit.SetColor("_EmissionColor", new Color(LampGlow, LampGlow, LampGlow));
        }
    }
}
