/*
 * Lays a chain of joints along a cubic curve between two end poses, springing its bends, kinks and
 * twists toward per-frame targets. It also clears spawned cars off a ground rectangle by sliding
 * them along their own heading or despawning them. It computes sloped runs and corner landings for
 * a grid stair flight and answers walking-height queries against them. It batches a hierarchy's
 * meshes while holding marked subtrees out, and holds a set of station textures. The spine expects
 * its targets rebuilt each frame, Bow first since it overwrites and then the additive calls,
 * before Solve reads them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Holds n joints at normalised places along the span (at[0] = 0, at[n-1] = 1); the end joints
    /// are pinned to the poses given to Solve and only the interior ones carry spring state.
    /// </summary>
    public sealed class SwingSpine
    {
        /// <summary>
        /// Fewer than three joints are raised to three, so there is always an interior joint.
        /// Places missing from the array default to even spacing, e.g. n = 5 gives 0, 0.25, 0.5,
        /// 0.75, 1; the ends are forced to 0 and 1 whatever the array holds.
        /// </summary>
        public SwingSpine(int joints, float[] places = null)
        {
            n = Mathf.Max(3, joints);
            at = new float[n];
            target = new Vector2[n];
            rest = new Vector2[n];
            bow = new Vector2[n];
            _v = new Vector2[n];
            pos = new Vector3[n];
            rot = new Quaternion[n];
            frame = new Quaternion[n];
            kinkTarget = new Vector3[n];
            kink = new Vector3[n];
            _kv = new Vector3[n];
            share = new float[n];
            for (int i = 0; i < n; i++)
            {
                at[i] = places != null && i < places.Length ? places[i] : i / (n - 1f);
                rot[i] = frame[i] = Quaternion.identity;
            }
            at[0] = 0f; at[n - 1] = 1f;
            for (int i = 0; i < n; i++) share[i] = at[i];   // y = x until another curve is laid
        }
        /// <summary>
        /// Sets the bind-pose axis the spine runs along and an up made perpendicular to it, with
        /// right completing the basis. The inverse look rotation turns that bind axis onto the
        /// forward used when Solve builds joint rotations.
        /// </summary>
        public SwingSpine Axis(Vector3 along, Vector3 upAxis)
        {
            _axis = along.normalized;
            _up = Vector3.ProjectOnPlane(upAxis, _axis).normalized;
            _right = Vector3.Cross(_up, _axis);
            _bindInv = Quaternion.Inverse(Quaternion.LookRotation(_axis, _up));
            return this;
        }
        /// <summary>
        /// Zeroes the sprung offsets and velocities and clears _set, so the next Solve snaps each
        /// interior joint onto its goal instead of springing from the old pose; targets, rest
        /// offsets and the kinked flag are left as they are.
        /// </summary>
        public void Reset()
        {
            _set = false;
            for (int i = 0; i < n; i++) { bow[i] = _v[i] = Vector2.zero; kink[i] = _kv[i] = Vector3.zero; }
        }
        /// <summary>
        /// Overwrites every target with the hump 4t(1−t), 0 at the ends and 1 mid-span, e.g. t =
        /// 0.25 gives 0.75 of side and up. Because it replaces rather than adds, it must come
        /// before Wave, Breathe, Add and Kink each frame.
        /// </summary>
        public SwingSpine Bow(float up, float side)
        {
            for (int i = 0; i < n; i++)
            {
                float t = at[i];
                float hump = 4f * t * (1f - t);
                target[i] = new Vector2(side * hump, up * hump);
            }
            // Kink targets accumulate, so once any kink has been set they are zeroed here to start
            // the frame's sum afresh.
            if (_kinked) for (int i = 0; i < n; i++) kinkTarget[i] = Vector3.zero;
            return this;
        }

        /// <summary>A break at joint j: across, up, and a twist of that joint's frame about the axis.
        /// The end joints cannot be kinked.</summary>
        public SwingSpine Kink(int j, float side, float up, float twist = 0f)
        {
            if (j <= 0 || j >= n - 1) return this;
            // Repeated calls for one joint add up until Bow clears them.
            kinkTarget[j] += new Vector3(side, up, twist);
            // Nothing in this class clears this flag, so Solve keeps running the kink springs and
            // shaping from here on.
            _kinked = true;
            return this;
        }
        /// <summary>
        /// Per interior joint, how far Solve's slerp turns its frame from qa toward qb, clamped to
        /// 0..1; a null array or missing entry falls back to the joint's place.
        /// </summary>
        public SwingSpine Share(float[] s)
        {
            for (int i = 1; i < n - 1; i++) share[i] = s != null && i < s.Length ? Mathf.Clamp01(s[i]) : at[i];
            return this;
        }
        /// <summary>
        /// Adds a sideways travelling wave to interior targets. The envelope sin(πt) vanishes at
        /// both ends; growth blends it toward t so the far end swings more, e.g. growth 1 at t =
        /// 0.5 gives 0.5 of amp instead of 1. Raising phase moves crests toward larger t, with
        /// `waves` cycles over the span.
        /// </summary>
        public SwingSpine Wave(float amp, float phase, float waves, float growth = 0f)
        {
            for (int i = 1; i < n - 1; i++)
            {
                float t = at[i];
                float env = Mathf.Sin(Mathf.PI * t)
                          * Mathf.Lerp(1f, t, Mathf.Clamp01(growth));
                target[i].x += amp * env * Mathf.Sin(phase - Mathf.PI * 2f * waves * t);
            }
            return this;
        }
        /// <summary>
        /// Lifts the last two interior joints, the second-to-last by the full amount and the one
        /// before by 0.6 of it; n is at least three, so the first guard always holds and the second
        /// only skips the extra joint on a three-joint spine.
        /// </summary>
        public SwingSpine Breathe(float amount)
        {
            if (n > 2) target[n - 2].y += amount;
            if (n > 3) target[n - 3].y += amount * 0.6f;
            return this;
        }
        /// <summary>
        /// End and out-of-range indices are ignored.
        /// </summary>
        public SwingSpine Add(int j, Vector2 d)
        {
            if (j > 0 && j < n - 1) target[j] += d;
            return this;
        }
        /// <summary>
        /// Pins the ends, advances the kink and bow springs by dt, then places each interior joint
        /// on a Hermite curve from A to B plus its offset in a frame slerped between qa and qb.
        /// Rotations come last, from neighbouring positions, so all positions must be written
        /// first.
        /// </summary>
        public void Solve(Vector3 A, Quaternion qa, Vector3 B, Quaternion qb, float dt)
        {
            // End tangents follow the bind axis as turned by each end rotation, scaled by chord
            // length times tangentK.
            float arcLen = (B - A).magnitude * tangentK;
            Vector3 ta = qa * _axis * arcLen;
            Vector3 tb = qb * _axis * arcLen;
            // Base angular frequency in rad/s; each joint scales it from stiffA at t = 0 to stiffB
            // at t = 1, e.g. the defaults at t = 0 give 2π·2.3·1·0.7 ≈ 10.1.
            float w = Mathf.PI * 2f * hz * k;
            pos[0] = A; pos[n - 1] = B;
            frame[0] = rot[0] = qa; frame[n - 1] = rot[n - 1] = qb;
            if (_kinked)
                for (int i = 1; i < n - 1; i++)
                {
                    // On the first solve after construction or Reset the kink snaps to its target
                    // with no velocity.
                    if (!_set) { kink[i] = kinkTarget[i]; _kv[i] = Vector3.zero; continue; }
                    float wi = w * Mathf.Lerp(stiffA, stiffB, at[i]);
                    // Components spring independently: x across, y up, z twist in radians.
                    Spring(ref kink[i].x, ref _kv[i].x, kinkTarget[i].x, wi, zeta, dt);
                    Spring(ref kink[i].y, ref _kv[i].y, kinkTarget[i].y, wi, zeta, dt);
                    Spring(ref kink[i].z, ref _kv[i].z, kinkTarget[i].z, wi, zeta, dt);
                }
            float span = (B - A).magnitude;
            for (int i = 1; i < n - 1; i++)
            {
                float t = at[i];
                // The goal is the frame's target plus rest, which this class only reads.
                Vector2 goal = target[i] + rest[i];
                if (!_set) { bow[i] = goal; _v[i] = Vector2.zero; }
                else
                {
                    float wi = w * Mathf.Lerp(stiffA, stiffB, t);
                    Spring(ref bow[i].x, ref _v[i].x, goal.x, wi, zeta, dt);
                    Spring(ref bow[i].y, ref _v[i].y, goal.y, wi, zeta, dt);
                }
                // The frame turns from qa to qb by share[i], so offsets follow the ends' roll.
                Quaternion frameI = Quaternion.Slerp(qa, qb, share[i]);
                Vector2 off = bow[i];
                if (_kinked)
                {
                    for (int j = 1; j < n - 1; j++)
                    {
                        float tj = at[j];
                        // Each kink bends every interior joint like a string pinned at both ends
                        // and pulled at tj: a triangle peaking there. E.g. tj = 0.5 gives
                        // 0.25·span at t = 0.5 and 0.125·span at t = 0.25, falling to zero at the
                        // ends.
                        float f = (t <= tj ? t * (1f - tj) : tj * (1f - t)) * span;
                        off.x += kink[j].x * f;
                        off.y += kink[j].y * f;
                    }

                    // Twist turns only this joint's frame about the bind axis, in radians
                    // converted for AngleAxis; since it is applied before the position is built,
                    // it also turns this joint's own offset.
                    if (kink[i].z != 0f) frameI *= Quaternion.AngleAxis(kink[i].z * Mathf.Rad2Deg, _axis);
                }
                frame[i] = frameI;
                pos[i] = Hermite(A, ta, B, tb, t) + frameI * (_right * off.x + _up * off.y);
            }
            // From here on Solve springs instead of snapping.
            _set = true;
            for (int i = 1; i < n - 1; i++)
            {
                // The previous-to-next difference stands in for the tangent; the end joints keep
                // the rotations copied from qa and qb.
                Vector3 fwd = pos[i + 1] - pos[i - 1];
                // LookRotation aims forward along the tangent with the frame's up, and _bindInv
                // first turns the bind axis onto forward, so the joint's bind axis ends up along
                // the curve. Coincident neighbours fall back to the frame.
                rot[i] = fwd.sqrMagnitude > 1e-12f
                       ? Quaternion.LookRotation(fwd, frame[i] * _up) * _bindInv
                       : frame[i];
            }
        }
        /// <summary>
        /// Linear interpolation between the two joints bracketing t; at or beyond either end it
        /// returns that end joint's position.
        /// </summary>
        public Vector3 Point(float t)
        {
            Between(t, at, out int i, out float f);
            return Vector3.LerpUnclamped(pos[i], pos[Mathf.Min(n - 1, i + 1)], f);
        }
        /// <summary>
        /// Steady-state phase lag in radians and amplitude gain of the spring at place t driven at
        /// omega rad/s, from the second-order response w²/(w²−ω²+i·2ζwω). E.g. at omega = w with
        /// zeta 0.55, a = 0, so lag is π/2 and gain 1/(2·0.55) ≈ 0.91.
        /// </summary>
        public float Lag(float omega, float t, out float gain)
        {
            float w = Mathf.PI * 2f * hz * k * Mathf.Lerp(stiffA, stiffB, t);
            float a = w * w - omega * omega, b = 2f * zeta * w * omega;
            float mag = Mathf.Sqrt(a * a + b * b);
            gain = mag > 1e-6f ? w * w / mag : 1f;
            return omega > 1e-4f ? Mathf.Atan2(b, a) : 0f;
        }
        /// <summary>
        /// Returns a at t = 0 and b at t = 1, with ta and tb as the derivatives there; outside 0..1
        /// it extrapolates.
        /// </summary>
        public static Vector3 Hermite(Vector3 a, Vector3 ta, Vector3 b, Vector3 tb, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * a
                 + (t3 - 2f * t2 + t) * ta
                 + (-2f * t3 + 3f * t2) * b
                 + (t3 - t2) * tb;
        }
        /// <summary>
        /// Places points on the same rest curve Solve uses, with no springs, bows or kinks: Hermite
        /// position plus rest offset in a frame slerped by the place itself. Only as many entries
        /// as both places and into hold are written; missing rest offsets count as zero.
        /// </summary>
        public static void Lay(Vector3 A, Quaternion qa, Vector3 B, Quaternion qb,
                               float[] places, Vector3 along, Vector3 upAxis,
                               Vector3[] into, Vector2[] restOffsets = null,
                               float tangentK = 1f)
        {
            Vector3 ax = along.normalized;
            Vector3 u = Vector3.ProjectOnPlane(upAxis, ax).normalized;
            Vector3 r = Vector3.Cross(u, ax);
            float arcLen = (B - A).magnitude * tangentK;
            Vector3 ta = qa * ax * arcLen, tb = qb * ax * arcLen;
            for (int i = 0; i < places.Length && i < into.Length; i++)
            {
                float t = places[i];
                Quaternion frame = Quaternion.Slerp(qa, qb, t);
                Vector2 off = restOffsets != null && i < restOffsets.Length ? restOffsets[i] : Vector2.zero;
                into[i] = Hermite(A, ta, B, tb, t) + frame * (r * off.x + u * off.y);
            }
        }
        /// <summary>
        /// Finds the segment of an ascending array holding x and the fraction across it. Below the
        /// first place it gives (0, 0), at or past the last (last−1, 1). E.g. places 0, 0.5, 1 and
        /// x = 0.75 step to i = 1, f = 0.5. Arrays of length 0 or 1 give (0, 0).
        /// </summary>
        public static void Between(float x, float[] places, out int i, out float f)
        {
            int last = places.Length - 1;
            if (last <= 0 || x <= places[0]) { i = 0; f = 0f; return; }
            if (x >= places[last]) { i = Mathf.Max(0, last - 1); f = 1f; return; }
            i = 0;
            while (i < last - 1 && x > places[i + 1]) i++;
            float span = places[i + 1] - places[i];
            f = span > 1e-6f ? Mathf.Clamp01((x - places[i]) / span) : 0f;
        }
        /// <summary>
        /// Advances a damped spring by the closed-form solution rather than an integration step, so
        /// large dt stays stable. The damping ratio is clamped to 0.05..0.98 to keep the
        /// underdamped form valid; tiny error and velocity snap to rest so it settles exactly, and
        /// dt ≤ 0 changes nothing.
        /// </summary>
        public static void Spring(ref float x, ref float v, float to, float w, float z, float dt)
        {
            if (dt <= 0f) return;
            float e = x - to;
            if (e * e < 1e-12f && v * v < 1e-10f) { x = to; v = 0f; return; }
            z = Mathf.Clamp(z, 0.05f, 0.98f);
            float wd = w * Mathf.Sqrt(1f - z * z);
            float zw = z * w;
            float d = Mathf.Exp(-zw * dt);
            float c = Mathf.Cos(wd * dt);
            float s = Mathf.Sin(wd * dt);
            // Sine coefficient that makes the solution's starting slope equal v; at dt = 0 the two
            // updates return x and v unchanged.
            float b = (v + zw * e) / wd;
            x = to + d * (e * c + b * s);
            v = d * (v * c - (e * wd + zw * b) * s);
        }
        public readonly int n;
        public readonly float[] at;
        /// <summary>
        /// hz is the base frequency in cycles per second scaled by k; stiffA and stiffB are the
        /// multipliers at the start and end of the span, zeta the damping ratio.
        /// </summary>
        public float k = 1f, hz = 2.3f, zeta = 0.55f, stiffA = 0.7f, stiffB = 1f;
        /// <summary>
        /// Per-frame goals in the (right, up) plane, rebuilt by Bow and the additive calls.
        /// </summary>
        public readonly Vector2[] target;
        public readonly Vector2[] rest;
        public readonly Vector3[] pos;
        public readonly Quaternion[] rot;
        public readonly Quaternion[] frame;
        /// <summary>
        /// Current sprung offsets; _v holds their velocities.
        /// </summary>
        public readonly Vector2[] bow;
        private readonly Vector2[] _v;
        /// <summary>
        /// x across, y up, z twist in radians; kink and _kv hold the sprung values and velocities.
        /// </summary>
        public readonly Vector3[] kinkTarget;
        public readonly Vector3[] kink;
        private readonly Vector3[] _kv;
        public readonly float[] share;
        private bool _kinked;
        /// <summary>
        /// False until the first Solve after construction or Reset; while false the springs snap.
        /// </summary>
        private bool _set;
        public float tangentK = 1f;
        /// <summary>
        /// Defaults describe a spine along +Z with +Y up, for which the look rotation and _bindInv
        /// are the identity.
        /// </summary>
        private Vector3 _axis = Vector3.forward, _up = Vector3.up, _right = Vector3.right;
        private Quaternion _bindInv = Quaternion.identity;
    }
}

namespace Swing.UnityPort
{
    /// <summary>
    /// Clears spawned cars off a yawed ground rectangle: each is slid along its own heading to a
    /// free, level spot outside it, and one that cannot move is despawned unless it is his car or a
    /// loose one.
    /// </summary>
    public static class SwingSpotClear
    {
        /// <summary>
        /// Scale between scene units and the metres used by the street height query and by parked
        /// cars' pos and lane.
        /// </summary>
        private const float MetresPerUnit = 6.76f;
        /// <summary>
        /// Car half extents, used to widen the box tests and to size the overlap probe.
        /// </summary>
        private const float CarHalfLen = 2.4f;
        private const float CarHalfWid = 1.1f;

        /// <summary>Push every real car off this box along its own road until it is not on it.
        /// `halfLen` runs with the box's heading, `halfWid` across it; `margin` is the gap left over.</summary>
        public static int Clear(Vector3 centre, float yaw, float halfLen, float halfWid,
                                string why, float margin = 1.2f)
        {
            // Returns how many cars were moved or despawned; with no traffic instance it does
            // nothing and returns 0.
            SwingTraffic t = SwingTraffic.Instance;
            if (t == null) return 0;
            int moved = 0;
            // Any exception stops the sweep and is logged with why; cars handled before it still
            // count.
            try
            {
                // Yaw is degrees about world up; f and s are the box's length and width axes.
                Quaternion q = Quaternion.Euler(0f, yaw, 0f);
                Vector3 f = q * Vector3.forward, s = q * Vector3.right;     // along, across
                var cars = t.Cars;                                          // despawning mutates the list
                for (int i = cars.Count - 1; i >= 0; i--)
                {
                    SwingTraffic.Car c = cars[i];
                    if (c == null || c.root == null || !c.root.gameObject.activeInHierarchy) continue;
                    if (!c.parked && !c.loose) continue;                    // only the spawner's stock
                    if (SwingDriver.Active && SwingDriver.Instance != null
                        && SwingDriver.Instance.Car == c) continue;         // the player is driving it
                    // The box is grown by the margin and the car's half extents, so a car whose
                    // centre is just outside but whose body overlaps is still caught.
                    if (!Over(c.root.position, centre, f, s,
                              halfLen + margin + CarHalfLen, halfWid + margin + CarHalfWid)) continue;

                    // His car and loose cars are never despawned; if they cannot move they stay.
                    bool his = c == SwingStoryGuide.HisCar || c.loose;
                    if (MoveAlong(c, centre, f, s, halfLen + margin, halfWid + margin))
                    {
                        moved++;
                        continue;
                    }
                    // Despawning also counts toward the result.
                    if (!his) { t.DespawnCar(c); moved++;
                        Debug.Log($"[SWING] spot · a parked car taken away from {why}: nowhere along its kerb to put it"); }
                    else Debug.Log($"[SWING] spot · his car stays where it is at {why}: nowhere along its kerb to put it");
                }
            }
            catch (Exception e) { Debug.LogWarning($"[SWING] spot · {why} · {e}"); }
            if (moved > 0) Debug.Log($"[SWING] spot · {moved} car(s) moved off {why}");
            return moved;
        }

        /// <summary>
        /// Strict inside test on the ground plane; height is ignored.
        /// </summary>
        private static bool Over(Vector3 p, Vector3 centre, Vector3 f, Vector3 s,
                                 float halfLen, float halfWid)
        {
            Vector3 d = p - centre; d.y = 0f;
            return Mathf.Abs(Vector3.Dot(d, f)) < halfLen && Mathf.Abs(Vector3.Dot(d, s)) < halfWid;
        }

        /// <summary>
        /// Tries 15 distances, 3 to 45 units in steps of 3, behind before in front, for 30 spots in
        /// all. It takes the first that is off the box, within 0.6 of the car's height and not
        /// overlapping another collider, and returns false if none qualifies.
        /// </summary>
        private static bool MoveAlong(SwingTraffic.Car c, Vector3 centre, Vector3 f, Vector3 s,
                                      float halfLen, float halfWid)
        {
            Vector3 start = c.root.position;
            Vector3 along = c.root.forward; along.y = 0f;               // its own road, not the spot's
            // A heading with almost no ground component falls back to world forward.
            along = along.sqrMagnitude > 0.01f ? along.normalized : Vector3.forward;
            // Inactive colliders are included so no part of the car counts as blocking itself.
            Collider[] own = c.root.GetComponentsInChildren<Collider>(true);

            // first back then forward, creeping outward until there is room
            for (float d = 3f; d <= 45f; d += 3f)
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    Vector3 p = start + along * (d * sign);
                    // halfLen already carries the margin; adding the car's extents keeps the whole
                    // body off the box.
                    if (Over(p, centre, f, s, halfLen + CarHalfLen, halfWid + CarHalfWid)) continue;
                    // The height query works in metres, so the point is scaled up and the answer
                    // back down.
                    p.y = SwingCityBoxes.StreetSurfaceHeightAt(p.x * MetresPerUnit, p.z * MetresPerUnit) / MetresPerUnit;
                    if (Mathf.Abs(p.y - start.y) > 0.6f) continue;      // too far up or down is a slope
                    if (Blocked(p, c.root.rotation, own)) continue;
                    Put(c, p);
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Probes a car-sized box rotated like the car and centred 1.05 up, so its bottom is 0.25
        /// above p; triggers are ignored and any hit not among own counts as blocked.
        /// </summary>
        private static bool Blocked(Vector3 p, Quaternion rot, Collider[] own)
        {
            Collider[] hits = Physics.OverlapBox(p + Vector3.up * 1.05f, new Vector3(CarHalfWid, 0.8f, CarHalfLen),
                                                 rot, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                bool mine = false;
                for (int j = 0; j < own.Length && !mine; j++) mine = hits[i] == own[j];
                if (!mine) return true;
            }
            return false;
        }

        /// <summary>
        /// A non-kinematic body is moved through its Rigidbody with velocities zeroed, so no old
        /// motion carries into the new spot. A parked car also gets pos and lane rewritten in
        /// metres, along and across its road as alongZ picks.
        /// </summary>
        private static void Put(SwingTraffic.Car c, Vector3 p)
        {
            Rigidbody rb = c.root.GetComponent<Rigidbody>();
            if (rb != null && !rb.isKinematic)
            {
                rb.position = p; rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero;
            }
            c.root.position = p;
            if (c.parked) { c.pos = c.alongZ ? p.z * MetresPerUnit : p.x * MetresPerUnit;
                                 c.lane = c.alongZ ? p.x * MetresPerUnit : p.z * MetresPerUnit; }
        }
    }
}

namespace Swing.UnityPort
{
    /// <summary>
    /// Geometry for the shelf stairs, so the rules are checkable without a scene.
    /// Grid x is world x, grid y is world z.
    /// </summary>
    public sealed class SwingStairBuilder
    {
        public struct Cell
        {
            public int x, y;
            public Cell(int x, int y) { this.x = x; this.y = y; }
            public override string ToString() => $"({x},{y})";
        }

        /// <summary>
        /// Two or three cells: start, optional corner, end; Build ignores them unless Valid accepts
        /// them.
        /// </summary>
        public readonly List<Cell> Points = new List<Cell>(4);
        /// <summary>
        /// Total height from origin.y to the top, shared over the runs by length.
        /// </summary>
        public float rise;
        public float cellSize = 1f;
        public float width = 1f;
        public Vector3 origin;

        /// <summary>
        /// Either a sloped run from (ax, az) at y0 to (bx, bz) at y1 with the given width, or, when
        /// landing is set, a flat rectangle at y between the min and max bounds; each kind uses
        /// only its own fields.
        /// </summary>
        public struct Surface
        {
            public bool landing;
            public float ax, az, bx, bz, y0, y1, width;
            public float y, minX, minZ, maxX, maxZ;
        }
        public readonly List<Surface> Surfaces = new List<Surface>(4);
        /// <summary>Axis cells from a → b inclusive of both; assumes a valid input.</summary>
        public static void AxisCells(Cell a, Cell b, List<Cell> into)
        {
            // Steps by the sign of each difference for as many steps as the Manhattan distance,
            // e.g. (0,0) to (3,0) adds four cells.
            int dx = Math.Sign(b.x - a.x), dy = Math.Sign(b.y - a.y);
            int len = Mathf.Abs(b.x - a.x) + Mathf.Abs(b.y - a.y);
            int x = a.x, y = a.y;
            into.Add(new Cell(x, y));
            for (int i = 0; i < len; i++)
            {
                x += dx; y += dy;
                into.Add(new Cell(x, y));
            }
        }

        /// <summary>The full flight cell by cell, without near-duplicates where two runs meet.</summary>
        public static List<Cell> PathCells(IList<Cell> pts)
        {
            // Later legs skip their first cell, the previous leg's last, and a repeat of the cell
            // just added is dropped. E.g. (0,0), (2,0), (2,2) gives (0,0), (1,0), (2,0), (2,1),
            // (2,2). Fewer than two points gives an empty list.
            var all = new List<Cell>();
            if (pts == null || pts.Count < 2) return all;
            var leg = new List<Cell>();
            for (int i = 0; i < pts.Count - 1; i++)
            {
                leg.Clear();
                AxisCells(pts[i], pts[i + 1], leg);
                for (int j = i > 0 ? 1 : 0; j < leg.Count; j++)
                {
                    if (all.Count > 0)
                    {
                        Cell last = all[all.Count - 1];
                        if (last.x == leg[j].x && last.y == leg[j].y) continue;
                    }
                    all.Add(leg[j]);
                }
            }
            return all;
        }

        /// <summary>
        /// Accepts two or three points with axis-aligned legs, a turn at any corner, and every path
        /// cell inside a cols × rows grid from 0; the defaults leave the grid unbounded above.
        /// </summary>
        public static bool Valid(IList<Cell> pts, int cols = int.MaxValue, int rows = int.MaxValue)
        {
            if (pts == null || pts.Count < 2 || pts.Count > 3) return false;
            for (int i = 0; i < pts.Count - 1; i++)
            {
                Cell a = pts[i], b = pts[i + 1];
                // Exactly one coordinate may differ: both equal is a zero leg, both different a
                // diagonal.
                if ((a.x == b.x) == (a.y == b.y)) return false;     // must run along either x or y
                if (Mathf.Abs(a.x - b.x) + Mathf.Abs(a.y - b.y) < 1) return false;
            }
            if (pts.Count == 3)                                     // straight corners make no flight
            {
                // h1 and h2 say whether each leg runs along x; equal values mean both legs share
                // an axis.
                bool h1 = pts[0].y == pts[1].y, h2 = pts[1].y == pts[2].y;
                if (h1 == h2) return false;
            }
            foreach (Cell c in PathCells(pts))
                if (c.x < 0 || c.y < 0 || c.x >= cols || c.y >= rows) return false;
            return true;
        }

        /// <summary>Riser count for a given rise, clamped to what stairs can actually be built at.</summary>
        public static int RiserCount(float riseWorld, float unitsPerFoot)
        {
            // Converts the rise to feet, divides by 7/12 ft (a seven-inch riser) and rounds, e.g.
            // 10 units at 1 unit per foot gives 17.1, so 17; the result is held to 14..22.
            return Mathf.Clamp(Mathf.RoundToInt(riseWorld / Mathf.Max(0.0001f, unitsPerFoot) / (7f / 12f)), 14, 22);
        }

        /// <summary>The end cell of the flight (top or bottom) and the direction leading out of it.</summary>
        public static bool ExitDir(IList<Cell> pts, bool top, out Cell at, out int dx, out int dy)
        {
            at = default(Cell); dx = 0; dy = 0;
            if (pts == null || pts.Count < 2) return false;
            // The direction points out of the flight along its end leg, from the neighbouring
            // corner point to the end point.
            Cell end = top ? pts[pts.Count - 1] : pts[0];
            Cell prev = top ? pts[pts.Count - 2] : pts[1];
            at = end;
            dx = Math.Sign(end.x - prev.x);
            dy = Math.Sign(end.y - prev.y);
            return true;
        }

        /// <summary>Keys of the cells in front of the top or bottom end of the flight: `forward`
        /// steps along the exit and `halfWidth` cells either side.</summary>
        public static HashSet<long> LandingCells(IList<Cell> pts, bool top, int forward = 2, int halfWidth = 1)
        {
            // Covers forward + 1 rows starting at the end cell, each 2·halfWidth + 1 wide across
            // the exit, so the defaults give 9 keys. E.g. dx = 1 from (5,2) covers x 5..7, y 1..3.
            // Invalid input gives an empty set.
            var keep = new HashSet<long>();
            if (!ExitDir(pts, top, out Cell at, out int dx, out int dy)) return keep;
            for (int k = 0; k <= forward; k++)
                for (int w = -halfWidth; w <= halfWidth; w++)
                {
                    int x = at.x + dx * k + (dy != 0 ? w : 0);
                    int y = at.y + dy * k + (dx != 0 ? w : 0);
                    keep.Add(Key(x, y));
                }
            return keep;
        }

        /// <summary>
        /// Packs x into the high 32 bits and y, taken as unsigned, into the low 32, so every pair
        /// of ints, negatives included, gets a distinct key.
        /// </summary>
        public static long Key(int x, int y) => ((long)x << 32) ^ (uint)y;

        /// <summary>
        /// Refills Surfaces from Points: one sloped run per leg and, on a three-point flight, a
        /// flat landing at the corner. Invalid points leave the list empty.
        /// </summary>
        public void Build()
        {
            Surfaces.Clear();
            if (!Valid(Points)) return;
            float half = width * 0.5f;
            int n = Points.Count - 1;
            var starts = new Vector3[n];
            var ends = new Vector3[n];
            var lens = new float[n];
            float total = 0f;
            for (int i = 0; i < n; i++)
            {
                Vector3 a = World(Points[i]) , b = World(Points[i + 1]);
                Vector3 dir = (b - a).normalized;             // cells are squared, so axis-aligned
                // At a corner each run is trimmed by half the width so it stops at the landing
                // square's edge; outer ends stay at cell centres.
                if (i > 0) a += dir * half;
                if (i < n - 1) b -= dir * half;
                starts[i] = a; ends[i] = b;
                lens[i] = Vector3.Distance(a, b); total += lens[i];
            }
            // Runs with no length leave the list empty.
            if (total < 1e-4f) return;
            float y = 0f;
            for (int i = 0; i < n; i++)
            {
                float ay = y;
                // Rise is shared by length, so every run has one slope: runs of 3 and 2 with rise
                // 5 climb 0 to 3, land at 3, then climb 3 to 5.
                y += rise * (lens[i] / total);
                Surfaces.Add(new Surface { landing = false,
                    ax = starts[i].x, az = starts[i].z, bx = ends[i].x, bz = ends[i].z,
                    y0 = origin.y + ay, y1 = origin.y + y, width = width });
                if (i < n - 1)
                {
                    // Square of the stair width centred on the corner cell, at the height where
                    // the previous run ends.
                    Vector3 q = World(Points[i + 1]);
                    Surfaces.Add(new Surface { landing = true, y = origin.y + y,
                        minX = q.x - half, maxX = q.x + half, minZ = q.z - half, maxZ = q.z + half });
                }
            }
        }
        /// <summary>
        /// Every cell maps to origin.y; only x and z vary.
        /// </summary>
        public Vector3 World(Cell c) => new Vector3(origin.x + c.x * cellSize, origin.y, origin.z + c.y * cellSize);

        /// <summary>Walking height at (x,z); surfaces well above maxY are skipped.</summary>
        public float HeightAt(float x, float z, float maxY = float.PositiveInfinity)
        {
            // Highest surface under (x, z) no more than 0.55 above maxY for runs or 0.35 for
            // landings; negative infinity if none.
            float best = float.NegativeInfinity;
            for (int i = 0; i < Surfaces.Count; i++)
            {
                Surface s = Surfaces[i];
                bool found;
                // Landings accept points up to 0.28 outside their square.
                if (s.landing)
                    found = x >= s.minX - 0.28f && x <= s.maxX + 0.28f && z >= s.minZ - 0.28f && z <= s.maxZ + 0.28f;
                else
                {
                    float dx = s.bx - s.ax, dz = s.bz - s.az;
                    float len2 = dx * dx + dz * dz;
                    if (len2 < 1e-6f) continue;
                    // Projection along the run, 0 at a and 1 at b; slightly past either end is
                    // still accepted, then clamped.
                    float u = ((x - s.ax) * dx + (z - s.az) * dz) / len2;
                    if (u < -0.06f || u > 1.06f) continue;
                    u = Mathf.Clamp01(u);
                    float px = s.ax + dx * u, pz = s.az + dz * u;
                    // Points beyond half the width plus 0.32 from the centre line are off the run.
                    if (Mathf.Sqrt((x - px) * (x - px) + (z - pz) * (z - pz)) > s.width * 0.5f + 0.32f) continue;
                    // Height is linear along the run, e.g. u = 0.5 on a run from 0 to 3 gives 1.5.
                    float y = Mathf.Lerp(s.y0, s.y1, u);
                    if (y <= maxY + 0.55f) best = Mathf.Max(best, y);
                    continue;
                }
                if (found && s.y <= maxY + 0.35f) best = Mathf.Max(best, s.y);
            }
            return best;
        }

    }
}

namespace Swing.UnityPort
{
        /// <summary>
        /// Runs static batching on a hierarchy while keeping marked subtrees out: they are detached
        /// first, the rest is combined, then they are reattached.
        /// </summary>
        public static class SwingStaticMerge
        {

            /// <summary>Name marker for a child that must stay out of the batch.</summary>
            public const string NoMergeMarker = "~nomerge";

            /// <summary>
            /// Statically batch every mesh under root. Children whose name carries the marker
            /// are held out with their subtrees, so they can still move afterwards.
            /// </summary>
            public static void Merge(Transform root, string label = "static")
            {
                // A null or destroyed root does nothing.
                if (!root) return;

                // Batched meshes can no longer move, so anything that is spun or swung after the
                // scene is built carries its own ~nomerge. Pull those subtrees out first (keeping
                // where they sat among their siblings) and put them back.
                var held = new List<Transform>();
                var parents = new List<Transform>();
                var slots = new List<int>();
                // Only the topmost marked transform on a branch is collected; its descendants
                // travel with it.
                CollectMarked(root, held);
                foreach (var h in held)
                {
                    parents.Add(h.parent);
                    slots.Add(h.GetSiblingIndex());
                    // World position stays, so held subtrees keep their pose while the batch is
                    // built.
                    h.SetParent(null, true);
                }
                // Counts only active renderers, and the detached subtrees are excluded from both
                // counts.
                int before = root.GetComponentsInChildren<MeshRenderer>(false).Length;
                StaticBatchingUtility.Combine(root.gameObject);
                int after = root.GetComponentsInChildren<MeshRenderer>(false).Length;
                for (int i = 0; i < held.Count; i++)
                {
                    // A parent destroyed meanwhile falls back to root; a reattached child starts
                    // last, so the recorded index is clamped to that slot.
                    held[i].SetParent(parents[i] ? parents[i] : root, true);
                    if (parents[i]) held[i].SetSiblingIndex(Mathf.Min(slots[i], parents[i].childCount - 1));
                }
                Debug.Log($"[SWING] static merge · {label}: {before} renderers batched "
                        + $"({held.Count} held out){(after != before ? $", {after} after" : "")}");
            }

            /// <summary>
            /// Depth-first search that stops at a marked child, so nothing under a marked subtree
            /// is searched.
            /// </summary>
            private static void CollectMarked(Transform root, List<Transform> into)
            {
                for (int i = 0; i < root.childCount; i++)
                {
                    Transform c = root.GetChild(i);
                    if (c.name.Contains(NoMergeMarker)) into.Add(c);
                    else CollectMarked(c, into);
                }
            }
        }
    }

namespace Swing.UnityPort
{
    /// Shared textures for the station: wood, stone, marble and a set of photographs.
    internal sealed class SwingStationArtwork : ScriptableObject
    {
        /// <summary>
        /// Plain texture references held by the asset; the class has no behaviour of its own.
        /// </summary>
        public Texture2D planks, stone, marble;
        public Texture2D[] photos;
    }
}
