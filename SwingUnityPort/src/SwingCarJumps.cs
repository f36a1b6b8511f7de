using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Swing.UnityPort
{
    /// <summary>
    /// Car physics with an airborne state: real gravity and an attitude, so the driven car
    /// leaves a ramp on its current heading, climbs, and comes down on the road, a ramp or
    /// in the sea.
    ///
    ///   Coordinates: cars run on world METRES, not the port's ~6.76-unit world units, so
    ///   everything here converts by 6.76; `U` is that conversion.
    ///
    ///   A car far from every ramp takes the first branch and costs nothing beyond a couple
    ///   of distance tests.
    /// </summary>
    public static class SwingCarJumps
    {
        /// <summary>Boxes that traffic treats as standing in its lane.</summary>
        private sealed class Block
        {
            public Transform t;   // a switched-off or destroyed transform is skipped
            public Vector3 centre, half;
            public object owner;
        }
        static readonly List<Block> _blocks = new List<Block>(8);
        /// <summary>
        /// Colliders that have been registered, each keyed to the owner that registered it.
        /// </summary>
        static readonly Dictionary<Collider, object> _rides = new Dictionary<Collider, object>();

        const float U = 6.76f;          // world units → metres
        const float NearM = 160f;       // skip everything if no ramp is within this of the car
        const float DropAway = 0.15f;   // off the road and still rising → airborne
        const float StepUp = 0.55f;     // a kerb you can drive up
        const float SeaY = -2.0710058f; // sea level, m
        const float LandAttitude = -1.5f; // nose angle the car settles to while falling, degrees

        static SwingTraffic.Car _car;
        static bool _air;
        static float _vy;               // vertical velocity, m/s
        static float _vyGround;         // climb over the surface on the way off it, m/s
        static float _pitch;            // degrees, nose up +
        static float _road;             // road height beneath, m — the floor for this car
        static int _onRamp = -1;
        static float _airT;
        static float _trail;            // spray left after a landing
        static float _lastTarget;
        static float _fly;              // horizontal speed limit for this flight; 0 = none
        static Vector3 _lastP;
        static bool _hasLast;
        static ParticleSystem _sparks;
        static ParticleSystem.EmitParams _ep;

        public static float Gravity = 14.715f;   // m/s² — 1.5× real gravity
        public static float MaxClimb = 18f;      // m/s — 65 km/h straight off a ramp
        public static bool Airborne => _air && _car != null && SwingDriver.Active;
        public static float Climb => _air ? _vy : 0f;
        public static float AirTime => _air ? _airT : 0f;

        /// <summary>Tag, owner and lip for the launch announced last, so a listener can trust
        /// these when it hears the event rather than when it gets around to asking.</summary>
        public static object LaunchOwner { get; private set; }
        public static int LaunchTag { get; private set; } = -1;
        public static Vector3 LaunchAt { get; private set; }
        public static float LaunchSpeed { get; private set; }
        static int _entered = -1;

        /// <summary>Fired as the car leaves a ramp lip, with the tag, the lip's world point
        /// and the speed, so a stunt can watch without polling the flight.</summary>
        public static event Action<int, Vector3, float> Launched;

        /// <summary>Fired each time the airborne car comes down in the sea: the world
        /// point it went in at.</summary>
        public static event Action<Vector3> Splashed;

        /// <summary>Horizontal speed taken off the car in flight and at landing, m/s. Reading
        /// it clears it.</summary>
        public static Vector3 TakeForgiven() { var f = _forgiven; _forgiven = Vector3.zero; return f; }
        static Vector3 _forgiven;

        /// <summary>Fired once when a flight comes down hard enough to be heard: the world
        /// point it touched down at and how hard, in m/s.</summary>
        public static event Action<Vector3, float> Landed;

        public static int Jumps;
        public static float Highest;     // metres above the road, this play
        public static Vector3 LaunchFoot { get; private set; }   // the airborne car keeps its lip's XZ

        /// <summary>The car's nose-up attitude this tick, as a rotation about its own X.</summary>
        public static Quaternion Pitch { get; private set; } = Quaternion.identity;

        /// <summary>
        /// Runtime state is statics, so it is reset when play starts.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            _ramps.Clear();
            _blocks.Clear();
            _rides.Clear();
            _car = null; _air = false; _onRamp = -1; Pitch = Quaternion.identity;
            // Statics survive between plays when domain reload is off, so subscribers from a
            // previous play are dropped here.
            Landed = null;
            Jumps = 0; Highest = 0f; _sparks = null; Launched = null;
            Splashed = null;
            LaunchTag = -1; LaunchOwner = null; _forgiven = Vector3.zero; _fly = 0f;
        }

        /// <summary>
        /// Shortens a traffic car's free gap ahead to the nearest active block standing in
        /// its lane. With no blocks registered this returns the gap unchanged.
        /// </summary>
        public static float NarrowGapForLane(SwingTraffic.Car c, float gap)
        {
            // Without blocks, or without a car, the gap is returned as given.
            if (_blocks.Count == 0 || c == null) return gap;
            const float PLATE = 43.68f;
            for (int i = 0; i < _blocks.Count; i++)
            {
                var b = _blocks[i];
                if (b.t == null || !b.t.gameObject.activeInHierarchy) continue;
                Vector3 c0 = b.t.TransformPoint(b.centre) * U;
                Vector3 ax = b.t.right, az = b.t.forward;
                Vector3 lat = c.alongZ ? Vector3.forward : Vector3.right;
                Vector3 along = c.alongZ ? Vector3.right : Vector3.forward;
                // These are the box's half extents projected onto the lane's axes, in metres, so a
                // rotated box is measured by its footprint.
                float cG = (Mathf.Abs(Vector3.Dot(ax, along)) * b.half.x
                          + Mathf.Abs(Vector3.Dot(az, along)) * b.half.z) * U;
                float cAl = (Mathf.Abs(Vector3.Dot(ax, lat)) * b.half.x
                           + Mathf.Abs(Vector3.Dot(az, lat)) * b.half.z) * U;
                // A box more than 8.96 m plus its projected half-width from the lane's centre line
                // is not in this lane.
                if (Mathf.Abs((c.alongZ ? c0.x : c0.z) - c.lane) > 8.96f + cG) continue;
                // The distance ahead is taken from the front of the car's PLATE-long body to the
                // near face of the box.
                float d = ((c.alongZ ? c0.z : c0.x) - c.pos) * c.dir - PLATE * 0.5f - cAl;
                // Boxes already passed by a whole PLATE, or 420 m or more ahead, are ignored.
                if (d <= -PLATE || d >= 420f) continue;
                if (d < gap) gap = d;
            }
            return gap;
        }
        public static void Burst(Vector3 at, Vector3 v, int n) { Spray(at, Vector3.right, 0.3f, v, n, 0.7f); }

        private sealed class Ramp
        {
            public Vector3 foot;      // world metres, ground level, the bottom edge
            public Vector3 dir;       // unit, uphill
            public Vector3 right;     // unit, across
            public float len, rise, width;
            public object owner;
            public bool curved;       // kicker: height follows a parabola
            public float fly;         // horizontal speed limit at takeoff; 0 = no limit
            public float climb;       // top climb rate off this lip, m/s
            public int tag = -1;      // passed through on launch; -1 = not a gated stunt
        }
        static readonly List<Ramp> _ramps = new List<Ramp>(8);

        /// <summary>
        /// Height of a ramp's surface above its foot at distance a along it; a kicker's
        /// carries on at the lip's slope past its end.
        /// </summary>
        private static float H(Ramp r, float a)
        {
            // A straight ramp rises linearly; a kicker rises as rise·f², so it leaves the foot
            // flat. With len 10 and rise 2, at a = 5 a ramp stands 1 m high and a kicker 0.5 m.
            if (!r.curved) return r.rise * a / r.len;
            if (a <= r.len) { float f = Mathf.Max(0f, a) / r.len; return r.rise * f * f; }
            // Past a kicker's end the surface carries on at the lip's slope, so height stays
            // continuous across the lip.
            return r.rise + LipSlope(r) * (a - r.len);
        }

        private static float Slope(Ramp r, float a)
        {
            // This is the derivative of rise·(a/len)², clamped to the ramp so the grade never
            // exceeds the lip's.
            if (r.curved) return 2f * r.rise * Mathf.Clamp(a, 0f, r.len) / (r.len * r.len);
            return r.rise / r.len;
        }

        /// <summary>Slope at the lip, i.e. the launch angle along the ramp's axis.</summary>
        private static float LipSlope(Ramp r)
        {
            if (!r.curved) return r.rise / r.len;
            // A kicker's lip is twice as steep as a straight ramp of the same len and rise. With
            // len 10 and rise 2 it is 0.4 (about 21.8°) against 0.2.
            return 2f * r.rise / r.len;
        }

        public static void AddRamp(object owner, Vector3 foot, Vector3 dir, float len, float rise, float width)
        {
            dir.y = 0f;
            // A horizontal direction is required, and len is a divisor in H and Slope, so a flat
            // direction or a stub shorter than 0.5 m is dropped.
            if (dir.sqrMagnitude < 0.0001f || len < 0.5f) return;
            dir.Normalize();
            _ramps.Add(new Ramp { owner = owner, foot = foot, dir = dir,
                right = Vector3.Cross(Vector3.up, dir), len = len, rise = rise, width = width,
                climb = MaxClimb });
        }

        /// <summary>A stunt's own lip: curved rise, its own speed limit, its own
        /// launch speed. Tagged so listeners to Launched know which one the car left.</summary>
        public static void AddKicker(object owner, int tag, Vector3 foot, Vector3 dir,
            float len, float rise, float width, float fly, float climb)
        {
            dir.y = 0f;
            // This is the same guard as AddRamp: len divides in H, Slope and LipSlope.
            if (dir.sqrMagnitude < 0.0001f || len < 0.5f) return;
            dir.Normalize();
            _ramps.Add(new Ramp { owner = owner, foot = foot, dir = dir,
                right = Vector3.Cross(Vector3.up, dir), len = len, rise = rise, width = width,
                curved = true, tag = tag, fly = fly, climb = climb > 0f ? climb : MaxClimb });
        }

        /// <summary>Whether this collider has been registered.</summary>
        public static bool Rides(Collider col) { return col != null && _rides.Count > 0 && _rides.ContainsKey(col); }
        /// <summary>Registers a collider under its owner, so Clear can drop it with the rest.</summary>
        public static void Rides(object owner, Collider col) { if (col != null) _rides[col] = owner; }

        /// <summary>A box that traffic treats as in its lane, keyed by owner like the rest so
        /// Clear can drop it.</summary>
        public static void AddBlock(object owner, Transform t, Vector3 centre, Vector3 half)
        {
            if (t != null) _blocks.Add(new Block { owner = owner, t = t, centre = centre, half = half });
        }

        /// <summary>Forget everything one owner registered.</summary>
        public static void Clear(object owner)
        {
            _ramps.RemoveAll(r => r.owner == owner);
            _blocks.RemoveAll(b => b.owner == owner || b.t == null);
            if (_rides.Count > 0)
            {
                // Buffered: removing while the enumerator is still walking it throws.
                var gone = new List<Collider>();
                // Destroyed colliders compare equal to null in Unity and are dropped with the
                // owner's.
                foreach (var kv in _rides) if (kv.Value == owner || kv.Key == null) gone.Add(kv.Key);
                foreach (var k in gone) _rides.Remove(k);
            }
            // A ramp index is kept only while there are ramps and no flight to finish.
            if (_ramps.Count == 0 && !_air) _onRamp = -1;
        }

        public static bool Any => _ramps.Count > 0;

        // ------------------------------------------------------------------- runtime

        /// <summary>
        /// One car, one frame, once the road height and the heading have been decided.
        /// Returns whether the height was handled here, so the caller knows it must not
        /// also own it.
        /// </summary>
        public static bool Ride(SwingTraffic.Car car, ref Vector3 w, ref Vector3 vel,
            float surface, Vector3 fwd, float dt)
        {
            // Returning false means no car is handled here, so the caller keeps the height.
            if (car == null || car.root == null) return false;
            // Only one car is tracked. Switching cars drops any flight and ramp state.
            if (!ReferenceEquals(car, _car))
            {
                // a new car, e.g. after a restart: there is nothing in the air yet
                _car = car; _air = false; _vy = _vyGround = 0f; _onRamp = -1;
                _entered = -1; _hasLast = false; _pitch = 0f; Pitch = Quaternion.identity;
            }
            // A zero or negative step changes nothing but still reports whether a flight is in
            // progress.
            if (dt <= 0f) return _air;

            Vector3 p = w / U;                       // position, metres
            float y = w.y / U;
            if (!_air && !NearAny(p))
            {
                _onRamp = -1; _vyGround = 0f; _entered = -1; _hasLast = false;
                // Far from every ramp, a tilted nose levels out at 30°/s.
                if (_pitch != 0f) { _pitch = Mathf.MoveTowards(_pitch, 0f, 30f * dt); Pitch = Quaternion.Euler(-_pitch, 0f, 0f); }
                return false;
            }

            fwd.y = 0f;
            // A vanishing heading falls back to the car's transform forward.
            if (fwd.sqrMagnitude < 0.0001f) fwd = car.root.forward;
            fwd.y = 0f; fwd.Normalize();
            float hw = car.kind.w * 0.5f / U;                          // half hull width, m
            // The axle offset is a third of the length, at least 0.8 m.
            float tyre = Mathf.Max(0.8f, car.kind.l / U * 0.33f);      // axle offset from the centre, m
            Vector3 prev = _hasLast ? _lastP : p;
            Vector3 v = new Vector3(vel.x, 0f, vel.z) / U;             // m/s

            // which ramp the car drove onto from its foot
            if (_air) { _entered = -1; }     // an airborne car leaves whatever it was on
            else Entered(prev, p);

            // a ramp's raised side stops the car, and cannot be driven into
            if (!_air && KeepOut(ref p, ref v, y, hw, fwd, car.kind.l * 0.5f / U))
            { w.x = p.x * U; w.z = p.z * U; vel.x = v.x * U; vel.z = v.z * U; }

            // ---- take off
            // `entering` marks the frame of the takeoff, whose flight has already been advanced.
            bool entering = false;
            if (!_air && LipCrossed(prev, p, y, out int crossed, out float fracT))
            {
                var r = _ramps[crossed];
                // speed along the ramp, capped at the kicker's own limit
                float tv = Vector3.Dot(r.dir, v);
                if (r.fly > 0f) tv = Mathf.Min(tv, r.fly);
                // The launch climb is the lip slope times the speed along the ramp, capped by the
                // ramp's climb. At 20 m/s on a 0.4 lip that is 8 m/s, under the 18 m/s default.
                float g0a = Mathf.Min(r.climb, LipSlope(r) * tv);
                // Only the part of the step after the lip counts as flight. With dt 0.02 and the
                // lip crossed a quarter of the way in, tz is 0.015 s.
                float tz = (1f - fracT) * dt;            // time spent over the remainder of the frame
                _air = true; _airT = tz; entering = true;
                // The flight is advanced here for tz, which is why the airborne block skips its
                // own step on this frame.
                _vy = g0a - Gravity * tz;
                y = r.foot.y + r.rise + g0a * tz - 0.5f * Gravity * tz * tz;
                // The nose starts at the lip's angle, 21.8° for a 0.4 slope, then eases towards
                // pitchTarget in flight.
                _pitch = Mathf.Atan(LipSlope(r)) * Mathf.Rad2Deg;
                _entered = -1;
                OffTheLip(car, r, p, fwd, v, g0a);
            }

            // Under is asked before the road, so a ramp under the car can lift the target above
            // the road.
            int under = Under(p, y, -1, out float roofH, out Vector3 roofGrad);
            float drop = Mathf.Max(surface / U, RoadAt(p, y));
            float robotH = Mathf.Max(RoadAt(p + fwd * tyre, y), Plane(p + fwd * tyre, y, under));
            float rearH = Mathf.Max(RoadAt(p - fwd * tyre, y), Plane(p - fwd * tyre, y, under));
            // The car counts as raised only when a ramp surface under either axle is above the
            // road by more than 2 cm. Otherwise the road alone sets the height.
            bool raised = robotH > RoadAt(p + fwd * tyre, y) + 0.02f ||
                          rearH > RoadAt(p - fwd * tyre, y) + 0.02f;
            float target = Mathf.Max((robotH + rearH) * 0.5f, drop);
            if (under >= 0) target = Mathf.Max(target, roofH);
            _road = drop;
            float speed = v.magnitude;

            // ---- leave the ground
            if (!_air)
            {
                // The car leaves the ground only when the surface has dropped more than DropAway
                // below it and it is still moving. A slow car just settles.
                if (target < y - DropAway && speed > 1f)
                {
                    bool offRamp = _onRamp >= 0 && _onRamp < _ramps.Count;
                    _air = true;
                    // The climb carried off a surface is whatever it had over that surface, capped
                    // by the ramp's climb, or by MaxClimb off a plain ledge.
                    _vy = Mathf.Min(offRamp ? _ramps[_onRamp].climb : MaxClimb, _vyGround);
                    _airT = 0f;
                    if (offRamp && _ramps[_onRamp].fly > 0f)
                        _vy = Mathf.Min(_vy, LipSlope(_ramps[_onRamp]) * _ramps[_onRamp].fly);
                    if (offRamp) OffTheLip(car, _ramps[_onRamp], p, fwd, v, _vy);
                    else { LaunchFoot = new Vector3(p.x, -999f, p.z); LaunchTag = -1; LaunchOwner = null; _fly = 0f;
                           LaunchAt = new Vector3(p.x, y, p.z); LaunchSpeed = speed; }
                    if (!offRamp && _vyGround > 0.5f)
                        Debug.Log("[SWING] jumps · off a ledge at " + (speed * 2.237f).ToString("0") + " mph, climbing "
                            + _vyGround.ToString("0.0") + " m/s, from " + y.ToString("0.0") + " m");
                }
                else
                {
                    // On a ramp the car snaps to the surface. On the road it eases with 1 −
                    // e^(−22·dt), closing about 31% of the gap per 60 Hz frame.
                    bool snap = under >= 0 || raised;
                    if (snap) y = target;
                    else y += (target - y) * (1f - Mathf.Exp(-dt * 22f));
                    // The climb over the surface is remembered here for a later drop-off. On a
                    // ramp it is the grade times the velocity; on snapped road it is the target's
                    // change per second.
                    _vyGround = under >= 0 ? Vector3.Dot(roofGrad, v) : (snap ? (target - _lastTarget) / dt : 0f);
                    _onRamp = under;
                    // The ground pitch is read from the two axle heights. A 0.5 m difference over
                    // a 2 m wheelbase gives about 14°.
                    float pitch = Mathf.Atan2(robotH - rearH, tyre * 2f) * Mathf.Rad2Deg;
                    _pitch = snap ? pitch : Mathf.MoveTowards(_pitch, pitch, 40f * dt);
                }
            }

            // ---- airborne
            if (_air)
            {
                if (!entering) { _airT += dt; _vy -= Gravity * dt; y += _vy * dt; }
                bool sea = !SwingOcean.IsLand(p.x * U, p.z * U) && !SwingDam.OnBridge(p.x * U, p.z * U);
                // Over the sea, away from ramps, the floor is put 4 m below sea level. The y ≤
                // target landing branch then cannot fire before the splash test.
                if (sea && under < 0) target = SeaY - 4f;
                // height over the sea is not a jump's height
                if (!sea) Highest = Mathf.Max(Highest, y - drop);
                // While rising, the nose follows the climb angle at 45%, with speed floored at 4
                // so a slow car does not stand on its tail. While falling, it turns to
                // LandAttitude.
                float pitchTarget = _vy > 0f ? Mathf.Atan2(_vy, Mathf.Max(4f, speed)) * Mathf.Rad2Deg * 0.45f : LandAttitude;
                _pitch = Mathf.MoveTowards(_pitch, pitchTarget, (_vy > 0f ? 12f : 18f) * dt);
                // a flight with a speed limit sheds what it carries over it
                if (_fly > 0f && speed > _fly + 0.05f)
                {
                    // Speed over the flight's limit is scaled down, and the removed part is added
                    // to _forgiven for TakeForgiven to report.
                    float keep = _fly / speed; _forgiven.x += vel.x * (1f - keep); _forgiven.z += vel.z * (1f - keep);
                    vel.x *= keep; vel.z *= keep;
                }
                SwingCarShadow.Hug(car, new Vector3(p.x, y, p.z) * U);
                // The splash is tested before the landing, and only away from ramps, so a ramp
                // over the water still lands the car.
                if (sea && under < 0 && y <= SeaY + 0.25f)
                {
                    _air = false; _onRamp = -1; _vyGround = 0f; _pitch = 0f; _fly = 0f; _trail = 0f;
                    Vector3 water = new Vector3(p.x, SeaY, p.z);
                    SwingCarShadow.Settle(car);
                    Debug.Log("[SWING] jumps · into the sea at " + water.ToString("0.0") + ", " + (-_vy).ToString("0.0") + " m/s");
                    try { Splashed?.Invoke(water); } catch (Exception e) { Debug.LogException(e); }
                }
                else if (y <= target)
                {
                    // On a ramp the impact is measured against the surface's own climb. Landing
                    // along a downslope therefore counts softer than the raw fall speed.
                    float hardA = under >= 0 ? Mathf.Max(0f, -_vy + Vector3.Dot(roofGrad, v)) : Mathf.Max(0f, -_vy);
                    y = target;
                    _air = false; _onRamp = under; _fly = 0f;
                    _vyGround = 0f;
                    Down(car, new Vector3(p.x, y, p.z), fwd, v, hardA);
                    // a landing takes up to 8% of the horizontal speed, more the harder it is
                    float keepA = 1f - Mathf.Clamp(hardA * 0.008f, 0f, 0.08f);
                    _forgiven.x += vel.x * (1f - keepA); _forgiven.z += vel.z * (1f - keepA);
                    vel.x *= keepA; vel.z *= keepA;
                    SwingCarShadow.Settle(car);
                }
            }

            // the tyre marks and gravel behind a car that has just come down
            if (_trail > 0f && !_air)
            {
                _trail -= dt;
                if (speed > 3f) Trail(car, new Vector3(p.x, y, p.z), fwd, v, hw);
            }

            _lastTarget = target;
            _lastP = p; _hasLast = true;
            // Unity's positive X rotation tips the nose down, and _pitch is nose-up positive, so
            // it is negated.
            Pitch = Mathf.Abs(_pitch) < 0.01f ? Quaternion.identity : Quaternion.Euler(-_pitch, 0f, 0f);
            w.y = y * U;
            return true;
        }

        /// <summary>Tracks the ramp the car drove onto from its foot, until it leaves that
        /// ramp's area. Overlapping ramps pick the first added.</summary>
        private static void Entered(Vector3 prev, Vector3 p)
        {
            // Ramps are indexed by list position, so Clear can leave _entered past the end.
            if (_entered >= _ramps.Count) _entered = -1;   // the ramp that counted has been removed
            if (_entered >= 0)
            {
                var r = _ramps[_entered];
                Vector3 d = p - r.foot;
                float a = Vector3.Dot(d, r.dir), s = Vector3.Dot(d, r.right);
                // The margins let the car stray 0.5 m behind the foot and 0.3 m past each side
                // before it stops counting as on this ramp.
                if (a < -0.5f || a > r.len || Mathf.Abs(s) > r.width * 0.5f + 0.3f) _entered = -1;
            }
            if (_entered >= 0) return;
            for (int i = 0; i < _ramps.Count; i++)
            {
                var r = _ramps[i];
                float a0 = Vector3.Dot(prev - r.foot, r.dir);
                float a1 = Vector3.Dot(p - r.foot, r.dir);
                float s = Vector3.Dot(p - r.foot, r.right);
                // A car counts as entering only if it started at or before the foot, with 0.3 m
                // slack, moved uphill and is now on the ramp within its width. A car coming in
                // from the side does not count.
                if (a0 <= 0.3f && a1 > 0f && a1 <= r.len && a1 > a0 && Mathf.Abs(s) <= r.width * 0.5f + 0.3f)
                { _entered = i; return; }
            }
        }

        /// <summary>
        /// The lip a climb crosses in this step, and how far along the step it was crossed.
        /// The crossing has to be within the ramp's width, and a car that did not drive on
        /// from the foot has to be near the ramp's surface height.
        /// </summary>
        private static bool LipCrossed(Vector3 prev, Vector3 p, float y, out int which, out float frac)
        {
            which = -1; frac = 0f;
            for (int i = 0; i < _ramps.Count; i++)
            {
                var r = _ramps[i];
                float ap = Vector3.Dot(prev - r.foot, r.dir);
                float ac = Vector3.Dot(p - r.foot, r.dir);
                // Only steps that go from before the lip to at or past it count. A step of 20 m or
                // more is taken for a teleport and ignored.
                if (ap >= r.len || ac < r.len || ac - ap >= 20f) continue;
                // f is the fraction of the step at which the lip was crossed. The Max keeps the
                // divisor above zero.
                float f = (r.len - ap) / Mathf.Max(0.0001f, ac - ap);
                if (Mathf.Abs(Mathf.Lerp(Vector3.Dot(prev - r.foot, r.right), Vector3.Dot(p - r.foot, r.right), f)) > r.width * 0.5f) continue;
                float top = r.foot.y + H(r, Mathf.Clamp(ap, 0f, r.len));
                // A car that did not drive up from the foot must be within 0.6 m of the surface
                // height. Passing under or over the lip does not launch it.
                if (i != _entered && ap > 0.3f && Mathf.Abs(top - y) > 0.6f) continue;
                which = i; frac = Mathf.Clamp01(f);
                return true;
            }
            return false;
        }

        /// <summary>A takeoff: records the launch, throws sparks off a fast one, and tells
        /// the listeners.</summary>
        private static void OffTheLip(SwingTraffic.Car car, Ramp r, Vector3 p, Vector3 fwd, Vector3 vm, float vy0)
        {
            LaunchFoot = r.foot;
            LaunchTag = r.tag; LaunchOwner = r.owner; _fly = r.fly;
            float sv = new Vector3(vm.x, 0f, vm.z).magnitude;
            LaunchAt = new Vector3(p.x, r.foot.y + r.rise, p.z);
            LaunchSpeed = sv;
            Debug.Log("[SWING] jumps · off a " + (r.curved ? "kicker" : "ramp") + "'s lip at " + (sv * 2.237f).ToString("0")
                + " mph, climbing " + vy0.ToString("0.0") + " m/s, from " + (r.foot.y + r.rise).ToString("0.0") + " m"
                + (r.tag >= 0 ? " (stunt " + r.tag + ")" : ""));
            // Only launches above 8 m/s throw sparks. The amount grows until 58 m/s, where f
            // reaches 1.
            if (car != null && sv > 8f)
            {
                float hw = car.kind.w * 0.5f / U, yaw = car.kind.l / U;
                Vector3 at = new Vector3(p.x, r.foot.y + r.rise + 0.05f, p.z) - fwd * (yaw * 0.42f);
                // At 33 m/s f is 0.5, giving 47 sparks at power 0.85.
                float f = Mathf.Clamp01((sv - 8f) / 50f);
                Spray(at, r.right, hw * 0.7f, vm + Vector3.up * vy0 * 0.3f,
                    Mathf.RoundToInt(Mathf.Lerp(24f, 70f, f)), 0.6f + 0.5f * f);
                SwingSfx.Scene("car_scrape", at, Mathf.Lerp(0.45f, 0.85f, f), 12f, 22000f);
            }
            try { Launched?.Invoke(r.tag, LaunchAt, sv); } catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>Whether this car is the airborne one and is above this height.</summary>
        public static bool Clears(SwingTraffic.Car car, float topY)
        {
            return _air && car != null && ReferenceEquals(car, _car)
                && car.root != null && car.root.position.y > topY;
        }

        /// <summary>Whether this car is the airborne one and is more than this far above the
        /// road under it.</summary>
        public static bool High(SwingTraffic.Car car, float metres)
        {
            return _air && car != null && ReferenceEquals(car, _car)
                && car.root != null && (car.root.position.y - _road) > metres;
        }

        private static bool NearAny(Vector3 p)
        {
            for (int i = 0; i < _ramps.Count; i++)
            {
                var r = _ramps[i];
                Vector3 d = r.foot - p; d.y = 0f;
                // The test is on the horizontal distance to each ramp's foot only. A ramp longer
                // than NearM can be far from its foot yet under the car.
                if (d.sqrMagnitude < NearM * NearM) return true;
            }
            return false;
        }

        /// <summary>
        /// Ground height under a point, in metres, sampled from just above the car so a
        /// surface overhead is not taken for the road.
        /// </summary>
        private static float RoadAt(Vector3 p, float y)
        {
            // Sampling 3 world units above the car keeps a roof or deck overhead from being read
            // as the ground.
            float h = SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U, y * U + 3f);
            if (SwingWarehouseDistrict.IsWarehouseWorld(p.x * U, p.z * U))
                h = Mathf.Max(h, 1.2f);
            return h / U;
        }

        /// <summary>The highest ramp surface at or below the car that its column is over,
        /// plus the grade at that point so the car's speed along it can count towards its
        /// vertical motion.</summary>
        private static int Under(Vector3 p, float y, int skip, out float h, out Vector3 grad)
        {
            int best = -1; h = float.NegativeInfinity; grad = Vector3.zero;
            for (int i = 0; i < _ramps.Count; i++)
            {
                // Plane passes its own ramp as skip, so that ramp is not counted twice.
                if (i == skip) continue;
                var r = _ramps[i];
                Vector3 d = p - r.foot;
                float a = Vector3.Dot(d, r.dir), s = Vector3.Dot(d, r.right);
                if (a < 0f || a > r.len || Mathf.Abs(s) > r.width * 0.5f) continue;
                float top = r.foot.y + H(r, a);
                // a lip that would have to be climbed is not "under" the car
                if (top > y + StepUp && i != _entered) continue;
                if (top > h) { best = i; h = top; grad = r.dir * Slope(r, a); }
            }
            return best;
        }

        /// <summary>The highest ramp surface over this point: the given ramp, a little past
        /// its edges, or any other under the car.</summary>
        private static float Plane(Vector3 p, float y, int i)
        {
            float h = float.NegativeInfinity;
            if (i >= 0 && i < _ramps.Count)
            {
                var r = _ramps[i];
                Vector3 d = p - r.foot;
                float a = Vector3.Dot(d, r.dir), s = Vector3.Dot(d, r.right);
                // The given ramp is still read 4 m past its end and 0.6 m past each side. Near an
                // edge the axles keep the ramp's height instead of dropping off it.
                if (a >= 0f && a <= r.len + 4f && Mathf.Abs(s) <= r.width * 0.5f + 0.6f)
                    h = r.foot.y + H(r, a);
            }
            if (Under(p, y, i, out float rh, out _) >= 0 && rh > h) h = rh;
            return h;
        }

        /// <summary>A ramp's side, where it stands higher than the car can step, keeps the
        /// car out: it is pushed out the nearer way and loses the speed it had into it.</summary>
        private static bool KeepOut(ref Vector3 p, ref Vector3 v, float y, float hw, Vector3 fwd, float hl)
        {
            bool blocked = false;
            for (int i = 0; i < _ramps.Count; i++)
            {
                // The ramp the car is driving up from its foot is never a wall to it.
                if (i == _entered) continue;
                var r = _ramps[i];
                // a car heading up the ramp is tested at its centre only, otherwise at its nose too
                bool straight = Vector3.Dot(fwd, r.dir) > 0.3f;
                int probes = straight ? 1 : 2;
                for (int pr = 0; pr < probes; pr++)
                {
                    Vector3 q = pr == 0 ? p : p + fwd * (hl * 0.9f);
                    Vector3 d = q - r.foot;
                    float a = Vector3.Dot(d, r.dir), s = Vector3.Dot(d, r.right);
                    // The side is widened by 80% of the half hull, so the body is stopped before
                    // its centre reaches the ramp.
                    float hside = r.width * 0.5f + hw * 0.8f;
                    if (a <= 0f || a >= r.len || Mathf.Abs(s) >= hside) continue;
                    if (r.foot.y + H(r, a) <= y + StepUp) continue;
                    float sOver = hside - Mathf.Abs(s), aOver = r.len - a;
                    Vector3 n;
                    // The car is pushed out the shorter way: sideways, or forward past the lip.
                    // The 2 cm extra keeps it from touching the ramp again next frame.
                    if (sOver <= aOver)
                    {
                        n = r.right * Mathf.Sign(s == 0f ? 1f : s);
                        p += n * (sOver + 0.02f);
                    }
                    else
                    {
                        n = r.dir;
                        p += n * (aOver + 0.02f);
                    }
                    float into = -Vector3.Dot(v, n);
                    // 1.15 times the inward speed is removed. That cancels the motion into the
                    // side and adds a 15% bounce back out.
                    if (into > 0f) v += n * into * 1.15f;
                    blocked = true;
                    break;
                }
            }
            if (blocked) return true;
            return false;
        }

        /// <summary>
        /// Thumps and a puff at the instant of contact, the heavier the harder the car
        /// came down. Below 1.2 m/s it is just landing, and says nothing.
        /// </summary>
        private static void Down(SwingTraffic.Car car, Vector3 at, Vector3 fwd, Vector3 v, float hard)
        {
            if (hard < 1.2f) return;
            // f runs from 0 at 1.2 m/s to 1 at 10.2 m/s. At 5.7 m/s it is 0.5, giving 73 sparks
            // split across the two axles.
            float f = Mathf.Clamp01((hard - 1.2f) / 9f);
            Jumps++;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            float yaw = car.kind.l / U * 0.4f, hw = car.kind.w * 0.5f / U;
            int n = Mathf.RoundToInt(Mathf.Lerp(26f, 120f, f));
            for (int end = -1; end <= 1; end += 2)
                Spray(at + fwd * (yaw * end) + Vector3.up * 0.08f, right,
                    hw * 0.8f, v, n / 2, StepUp + 0.6f * f);
            // The gravel trail behind lasts 0.25 s plus up to StepUp more on the hardest landing.
            _trail = 0.25f + StepUp * f;
            SwingSfx.Scene("car_scrape", at, Mathf.Lerp(StepUp, 1f, f), 12f, 22000f);
            SwingSfx.CarThump(Mathf.Lerp(0.35f, 1f, f));
            if (f > 0.45f) SwingSfx.CarCrunch(at, f);
            // The camera works in world units, so the impact speed is converted by U.
            SwingDriverCamera.Kick(hard * U * 0.9f);
            Debug.Log("[SWING] jumps · down at " + at.ToString("0.0") + ", " + hard.ToString("0.0") + " m/s");
            try { Landed?.Invoke(at, hard); } catch (Exception e) { Debug.LogException(e); }
        }

        // ------------------------------------------------------------------ sparks

        /// <summary>Gravel off the tyres for a moment after touching down.</summary>
        private static void Trail(SwingTraffic.Car car, Vector3 at, Vector3 fwd, Vector3 v, float hw)
        {
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            float yaw = car.kind.l / U;
            Spray(at - fwd * (yaw * 0.42f) + Vector3.up * 0.06f, right,
                hw * 0.6f, v, Random.Range(2, 5), 0.5f);
        }

        /// <summary>Scatter at the car: backwards away from it and out to either side, so
        /// the two streaks read as coming off the wheels rather than off the bonnet.</summary>
        private static void Spray(Vector3 at, Vector3 right, float across, Vector3 v, int n, float power)
        {
            // The particle system is built on first use. If building it yields nothing, sparks are
            // skipped.
            if (_sparks == null) _sparks = Build();
            if (_sparks == null) return;
            float sp = v.magnitude;
            // Below 0.5 m/s there is no clear backwards, so nothing is thrown back. This also
            // avoids dividing by a near-zero speed.
            Vector3 back = sp > 0.5f ? -v / sp : Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                _ep.position = at + right * Random.Range(-across, across);
                Vector3 vv = v * Random.Range(0.35f, 0.8f) + back * Random.Range(1f, 5f) * power
                    + right * Random.Range(-3.5f, 3.5f) * power + Vector3.up * Random.Range(0.3f, 2.6f) * power;
                _ep.velocity = vv;
                _ep.startSize = Random.Range(0.02f, 0.05f);
                _ep.startLifetime = Random.Range(0.25f, 0.8f);
                _ep.startColor = Color.white;
                _sparks.Emit(_ep, 1);
            }
        }

        private static ParticleSystem Build()
        {
            var go = new GameObject("~Car Sparks");
            // The spark system outlives scene loads and is reused. Fresh drops only the reference
            // to it.
            UnityEngine.Object.DontDestroyOnLoad(go);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.maxParticles = 1200;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 1.4f;
            main.startSpeed = 0f;
            var emission = ps.emission;
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1f, 0.97f, 0.88f), 0f),
                    new GradientColorKey(new Color(1f, 0.64f, 0.22f), 0.35f),
                    new GradientColorKey(new Color(0.85f, 0.24f, 0.05f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.9f, 0.5f), new GradientAlphaKey(0f, 1f)
                });
            col.color = grad;

            var lim = ps.limitVelocityOverLifetime;
            lim.enabled = true;
            lim.limit = 60f;
            lim.dampen = 0.08f;

            // collides with every layer but Ignore Raycast
            var coll = ps.collision;
            coll.enabled = true;
            coll.type = ParticleSystemCollisionType.World;
            coll.mode = ParticleSystemCollisionMode.Collision3D;
            coll.quality = ParticleSystemCollisionQuality.Low;
            coll.bounce = 0.35f;             // gravel: a little life, no more
            coll.dampen = 0.3f;
            coll.lifetimeLoss = 0.15f;
            coll.radiusScale = 0.5f;
            coll.collidesWith = ~(1 << 2);

            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = SwingFire.EmberMaterial;
            rend.renderMode = ParticleSystemRenderMode.Stretch;
            rend.velocityScale = 0.02f;
            rend.lengthScale = 1.4f;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            ps.Play();
            return ps;
        }
    }
}
