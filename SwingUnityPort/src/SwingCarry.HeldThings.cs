using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// THROW WHAT'S IN THE HAND. This is the general throw path: anything put
    /// into his hand can be aimed and thrown, and it keeps flying until it
    /// lands. The grenade is the same motion with a different object in it.
    /// Every throw aims along the crosshair ray (or his facing), may go over a
    /// cover top inside <see cref="ThrowReach"/>, and flies the arc
    /// <see cref="Solve"/> works out for it.
    ///
    /// A held thing's longest measured axis tracks the hand's elbow→wrist
    /// direction and its thinnest the body's forward. In flight it tumbles and
    /// comes down flat: the long axis turns into the surface it lands on, the
    /// thin axis into that surface's normal.
    /// </summary>
    public sealed partial class SwingCarry : MonoBehaviour
    {
        private bool ThingHandTaken()
        {
            if (SwingPlayerDamage.Dead || (_rig != null && _rig.Ragdolled)) return true;
            if (SwingParachute.Holding || SwingCase.HandsOn || SwingShark.Holding
                || SwingSwim.Holding) return true;

            return SwingDriver.Active || SwingDriver.Transitioning || SwingRide.On
                || SwingBoats.AtHelm || SwingAircraft.Piloting || SwingHeliFlight.Piloting;
        }

        private void ThingWatch()
        {
            if (_thing == null) { PutAwayThing("its owner destroyed it"); return; }
            if (_ride != null)   { PutAwayThing("somebody on his shoulder");  return; }
            if (_grenade != null) { PutAwayThing("a grenade");                return; }
            if (ThingHandTaken()) { PutAwayThing("his hands are taken");      return; }
        }

        private bool Aim(Vector3 from, int kind, out Vector3 to)
        {
            // The cover flag is cleared on every aim. Only OverCover sets it again, and Solve
            // reads it, so a stale cover from an earlier throw cannot lift this arc.
            _over = false;
            float a = AimYaw();
            Vector3 f = new Vector3(Mathf.Sin(a * Mathf.Deg2Rad), 0f, Mathf.Cos(a * Mathf.Deg2Rad));
            float rad = kind == 2 ? 0.045f : ThingRadius;
            int mask = kind == 2 ? GrenadeMask : ThingMask;
            // The crosshair ray: his throw lands where the reticle points.
            Transform ownThing = kind == 3 ? _thing : null;
            // A throw never takes the object it throws as the surface it lands on.
            if (SwingInteract.CrosshairRay(out Ray ray))
            {
                // The ray reaches as far as the hand plus 1.6 times the throw reach, so aim points
                // past the reach limit are still found and then capped below.
                float cap = Vector3.Distance(ray.origin, from) + ThrowReach * 1.6f;
                int count = Physics.RaycastNonAlloc(ray, _aimHits, cap, mask, QueryTriggerInteraction.Ignore);
                float best = float.MaxValue;
                RaycastHit bh = default;
                bool hit = false;
                for (int i = 0; i < count; i++)
                {
                    RaycastHit h = _aimHits[i];
                    if (Skip(h.collider, kind, ownThing)) continue;
                    // Hits more than slightly behind his facing are skipped, so a ray that grazes
                    // his back never makes him throw backwards.
                    if (Vector3.Dot(h.point - from, f) < -0.3f) continue;
                    if (h.distance < best) { best = h.distance; bh = h; hit = true; }
                }
                if (hit)
                {
                    // Off the near face + the prop's own radius.
                    Vector3 p0 = bh.point + bh.normal * (rad + 0.01f);
                    Vector3 flat0 = p0 - from; flat0.y = 0f;
                    // Closer than 1.2 m along his facing is treated as a wall at his feet, even
                    // when the hit lies off to the side.
                    if (Vector3.Dot(flat0, f) < 1.2f)
                    {
                        // A wall at his feet: don't drop it behind his back, put it
                        // down 1.2 m out ahead, on the floor there.
                        Vector3 p = from + f * 1.2f;
                        to = new Vector3(p.x, Floor(p, from.y, kind, ownThing) + rad + 0.01f, p.z);
                        return true;
                    }
                    // A hit beyond ThrowReach falls through to the default landing spot at full
                    // reach along his facing. That path returns false, which means no aimed hit
                    // was used.
                    if (flat0.magnitude <= ThrowReach)
                    {
                        if (OverCover(bh, from, f, kind, ownThing, rad, out Vector3 um))
                        {
                            to = um;
                            return true;
                        }
                        to = p0;
                        return true;
                    }
                }
            }
            Vector3 p3 = from + f * ThrowReach;
            to = new Vector3(p3.x, Floor(p3, from.y, kind, ownThing) + rad + 0.01f, p3.z);
            return false;
        }

        private float Floor(Vector3 xz, float overY, int kind, Transform thing)
        {
            int mask = kind == 2 ? GrenadeMask : ThingMask;
            // The first ray probes upward for a ceiling, so the downward ray starts 5 cm below the
            // nearest overhead surface (up to 40 m). Without it, the floor test could land on a
            // roof above an indoor target.
            float moveCap = overY + 40f;
            int cu = Physics.RaycastNonAlloc(new Vector3(xz.x, overY, xz.z), Vector3.up, _aimHits,
                40f, mask, QueryTriggerInteraction.Ignore);
            float gonest = float.MaxValue;
            for (int i = 0; i < cu; i++)
            {
                RaycastHit h = _aimHits[i];
                if (Skip(h.collider, kind, thing)) continue;
                if (h.distance < gonest) gonest = h.distance;
            }
            if (gonest < 40f) moveCap = overY + Mathf.Max(0f, gonest - 0.05f);

            int count = Physics.RaycastNonAlloc(new Vector3(xz.x, moveCap, xz.z), Vector3.down, _aimHits,
                120f, mask, QueryTriggerInteraction.Ignore);
            float got = float.MaxValue; float bestY = float.NegativeInfinity;
            for (int i = 0; i < count; i++)
            {
                RaycastHit h = _aimHits[i];
                if (Skip(h.collider, kind, thing)) continue;
                if (h.distance < got) { got = h.distance; bestY = h.point.y; }
            }
            // The height from SwingCityBoxes is taken in units scaled by U. The higher of it and
            // the raycast floor wins. If nothing is hit, bestY stays at negative infinity and the
            // box height decides.
            float cookedY = SwingCityBoxes.GroundHeightAt(xz.x * U, xz.z * U, moveCap * U) / U;
            return Mathf.Max(bestY, cookedY);
        }

        private bool OverCover(RaycastHit bh, Vector3 from, Vector3 f, int kind, Transform thing, float r, out Vector3 to)
        {
            to = default;
            Collider hit = bh.collider;
            // Only near-vertical faces count as cover, and the face must point back toward him
            // (dot below -0.3).
            if (hit == null || Mathf.Abs(bh.normal.y) > 0.5f) return false;
            Vector3 outward = new Vector3(bh.normal.x, 0f, bh.normal.z);
            if (outward.sqrMagnitude < 1e-4f) return false;
            outward.Normalize();
            if (Vector3.Dot(outward, f) > -0.3f) return false;
            // The top is found by casting down onto this collider alone, 5 cm inside the face,
            // from 4 m up.
            if (!hit.Raycast(new Ray(bh.point - outward * 0.05f + Vector3.up * 4f,
                Vector3.down), out RaycastHit top, 8f)) return false;
            float W = top.point.y;
            // The cover top must be no higher than 0.2 m above the hand, and 0.3 m to CoverTop
            // above the ground on his side.
            if (W > from.y + 0.2f) return false;
            Vector3 far = bh.point + outward * (r + 0.3f);
            float ground = Floor(far, W, kind, thing);
            if (W - ground > CoverTop || W - ground < 0.3f) return false;
            // The far face is found by casting back out from 4 m inside at half the cover's
            // height. The wall depth must be between 5 cm and 3 m, so a building is not treated as
            // cover.
            Vector3 inner = new Vector3(bh.point.x, Mathf.Lerp(ground, W, 0.5f), bh.point.z) - outward * 4f;
            if (!hit.Raycast(new Ray(inner, outward), out RaycastHit back, 4f)) return false;
            float depth = Vector3.Dot(bh.point - back.point, outward);
            if (depth < 0.05f || depth > 3f) return false;
            Vector3 land = back.point - outward * 1.2f;
            Vector3 toLand = land - from; toLand.y = 0f;
            if (toLand.magnitude > ThrowReach) return false;
            float landedY = Floor(land, W + 0.5f, kind, thing);
            // The landing spot 1.2 m past the far face must lie at least 0.1 m below the top, or
            // it is on top of the cover rather than behind it.
            if (landedY > W - 0.1f) return false;
            to = new Vector3(land.x, landedY + r + 0.01f, land.z);
            _over = true;
            _overNear = new Vector3(bh.point.x, W, bh.point.z);
            _overFar = new Vector3(back.point.x, W, back.point.z);
            return true;
        }

        private static bool ClearsCover(Vector3 from, Vector3 d, float flat, float T, float gy)
        {
            // This vertical speed matches Solve's formula. Each cover edge is placed in time by
            // its share of the flat distance, and the edge must be cleared by 0.3 m.
            float vy = d.y / T - 0.5f * gy * T;
            Vector2 a = new Vector2(from.x, from.z);
            for (int i = 0; i < 2; i++)
            {
                Vector3 c = i == 0 ? _overNear : _overFar;
                // Clamp01 keeps an edge that lies beyond the landing point at the end time, T.
                float t = Mathf.Clamp01(Vector2.Distance(a, new Vector2(c.x, c.z)) / flat) * T;
                if (from.y + vy * t + 0.5f * gy * t * t < c.y + 0.3f) return false;
            }
            return true;
        }

        private static Vector3 Solve(Vector3 from, Vector3 to, bool physx)
        {
            Vector3 d = to - from;
            float flat = new Vector2(d.x, d.z).magnitude;
            // Flight time grows with horizontal distance and with any climb, held between 0.42 s
            // and 2.3 s. For example, a 10 m flat throw gives 0.4 + 0.5 = 0.9 s, and a 5 m throw
            // up 3 m gives 0.4 + 0.25 + 0.06 = 0.71 s.
            float T = Mathf.Clamp(0.4f + 0.05f * flat + Mathf.Max(0f, d.y) * 0.02f, 0.42f, 2.3f);
            Vector3 g = Physics.gravity;
            // Over cover, the time is stretched in 0.05 s steps, which raises the arc, until both
            // cover edges are cleared, T reaches 2.3 s, or RingPts tries are used up. Throws
            // shorter than 0.5 m skip this, because ClearsCover divides by flat.
            if (_over && flat > 0.5f)
                for (int i = 0; i < RingPts && T < 2.3f && !ClearsCover(from, d, flat, T, g.y); i++)
                    T = Mathf.Min(2.3f, T + 0.05f);
            // This is the launch velocity that reaches d after T seconds under gravity g: v = d/T
            // - g·T/2.
            Vector3 vel = d / T - 0.5f * g * T;
            // For a physics-stepped body, half a fixed step of gravity is taken off the launch
            // velocity, so the integrated path lands on the solved arc instead of dropping short.
            if (physx) vel -= 0.5f * g * Time.fixedDeltaTime;
            return vel;
        }

        private bool RightIsR()
        {
            if (_rig == null || _rig.BoneUpperBody == null || _rig.BoneShoulderR == null || _rig.BoneShoulderL == null)
                return true;
            return Vector3.Dot(_rig.BoneShoulderR.position - _rig.BoneShoulderL.position,
                _rig.BoneUpperBody.right) >= 0f;
        }

        private Vector3 HandAt()
        {
            if (_rig == null) return _motor.transform.position + Vector3.up * 1.2f;
            return _rig.GetWristWorld(!RightIsR());
        }

        private void PlaceHeld()
        {
            if ((_grenade == null && !_thingUp) || _rig == null) return;
            bool right = RightIsR();
            Vector3 wP = _rig.GetWristWorld(!right);
            Transform elP = right ? _rig.BoneElbowR : _rig.BoneElbowL;
            Vector3 wrF = elP != null ? (wP - elP.position) : Vector3.forward;
            wrF = wrF.sqrMagnitude > 1e-6f ? wrF.normalized : Vector3.forward;
            Transform up = _rig.BoneUpperBody;
            Vector3 bf = up != null ? up.forward : _motor.transform.forward;
            // The held pose's "down" axis is the body's forward with the forearm direction
            // removed. If the two are parallel, world up is used, and after that a cross product,
            // so LookRotation always gets a non-zero axis.
            Vector3 dn = Vector3.ProjectOnPlane(bf, wrF);
            if (dn.sqrMagnitude < 1e-4f) dn = Vector3.ProjectOnPlane(Vector3.up, wrF);
            dn = dn.sqrMagnitude > 1e-6f ? dn.normalized : Vector3.Cross(wrF, Vector3.right).normalized;

            if (_grenade != null)
            {
                _grenade.Hold(wP + wrF * 0.072f, Quaternion.LookRotation(dn, wrF));
                return;
            }
            if (_thing == null) return;
            _img[_thingLong] = wrF;
            _img[_thingThin] = dn;
            // Long and thin are always different indices (MeasureThing makes sure of it), so 3 -
            // long - thin is the third axis. Crossing the next two in cyclic order keeps the frame
            // right-handed.
            int dt = 3 - _thingLong - _thingThin;
            _img[dt] = Vector3.Cross(_img[(dt + 1) % 3], _img[(dt + 2) % 3]);
            // _img holds the thing's local x, y and z axes in world space, so z and y together
            // define its rotation.
            Quaternion rot = Quaternion.LookRotation(_img[2], _img[1]);
            // The thing sits 85% of its half-length out from the wrist along the forearm, so a 0.4
            // m object has its centre 0.17 m past the wrist.
            _thing.SetPositionAndRotation(wP + wrF * (_thingSize[_thingLong] * 0.5f * 0.85f), rot);
        }

        private static bool CookTaught
        {
            // -1 means the saved flag has not been read yet. The setter writes PlayerPrefs only
            // when the value actually changes.
            get { if (_cookTaught < 0) _cookTaught = PlayerPrefs.GetInt("swing.grenadeCookTaught", 0); return _cookTaught == 1; }
            set
            {
                int v = value ? 1 : 0;
                if (_cookTaught == v) return;
                _cookTaught = v;
                PlayerPrefs.SetInt("swing.grenadeCookTaught", v);
            }
        }

        /// <summary>
        /// A thin axis of 0.1 m gives a 0.05 m radius. The result is clamped to between 3 cm and 12
        /// cm.
        /// </summary>
        private float ThingRadius => Mathf.Clamp(_thingSize[_thingThin] * 0.5f, 0.03f, 0.12f);

        /// <summary>True while a thing is in his hand.</summary>
        public static bool HoldingThing => _it != null && _it._thingUp;

        /// <summary>True while a thing is in his hand and he is aiming it.</summary>
        public static bool ThingAiming => _it != null && _it._thingUp && _it._aiming;

        /// <summary>THROW WHAT'S IN THE HAND — puts a thing that came into his
        /// hand any other way into it, to be aimed and thrown. The caller owns
        /// the object's setup. Returns false when he's busy throwing something
        /// else or has no body to hold with, and the caller keeps the object
        /// (null <paramref name="thrown"/>: a plain flying thing). While a thing
        /// is in the hand its longest axis lies along his forearm.
        /// </summary>
        public static bool HoldThing(Transform thing, Action<Vector3, Vector3> thrown)
            => HoldThing(thing, new ThingThrow { thrown = thrown });

        /// <inheritdoc cref="HoldThing(Transform, Action{Vector3, Vector3})"/>
        public static bool HoldThing(Transform thing, ThingThrow how)
        {
            SwingCarry c = _it;
            if (thing == null || c == null || !c.isActiveAndEnabled || !c.Find()) return false;
            how = how ?? new ThingThrow();
            // Handing over the same thing again only swaps in its throw settings and keeps the
            // current hold.
            if (c._thingUp && c._thing == thing) { c._thingHow = how; return true; }
            // Something else in the hand, or a throw under way: no.
            if (c._ride != null || c._grenade != null || c._grenadeThrowT >= 0f || c.ThingHandTaken()) return false;
            if (c._thingUp) c.PutAwayThing("another in its place");
            c.ScopeOff();
            // Any flight still running for this transform is removed first, or StepThingFlights
            // would keep moving it out of the hand.
            c.ForgetFlight(thing);
            c._thing = thing; c._thingHow = how; c._thingUp = true;
            c.MeasureThing(thing);
            c._grenadeThrowT = -1f;
            c._void = true; c._voidL = true;
            c.PlaceHeld();
            SwingSfx.Scene("cloth_turn", c._motor.transform.position + Vector3.up * 1.3f,
                0.6f, 3f, 22000f);
            Debug.Log($"[SWING] carry · a thing in his hand: {thing.name} " +
                      $"(LT aims it, RT throws it, any set{(how.thrown == null ? ", flown by the throw" : "")})");
            return true;
        }

        /// <summary>Put down whatever thing is in his hand without throwing it.</summary>
        public static void DropThing()
        {
            if (_it != null && _it._thingUp) _it.PutAwayThing("put away by its owner");
        }

        /// <summary>THE SIZE. The mesh's own bounds over the lossy scale,
        /// turned into the prop transform's own frame when the mesh sits on a
        /// child. Long = the largest axis; thin = the smallest axis that isn't
        /// the long one.
        /// </summary>
        private void MeasureThing(Transform t)
        {
            // Fallback size when no mesh can be measured.
            Vector3 dims = new Vector3(0.2f, 0.1f, 0.2f);
            MeshFilter mf = t.GetComponentInChildren<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                Vector3 b = mf.sharedMesh.bounds.size;
                Vector3 s = mf.transform.lossyScale;
                dims = new Vector3(Mathf.Abs(b.x * s.x), Mathf.Abs(b.y * s.y), Mathf.Abs(b.z * s.z));
                if (mf.transform != t)
                {
                    // The child's extents are rotated into the prop's frame and made positive
                    // again. This only exactly matches a box when the rotations differ by
                    // multiples of 90°.
                    Vector3 wWorld = mf.transform.rotation * dims;
                    Vector3 wProp = Quaternion.Inverse(t.rotation) * wWorld;
                    dims = new Vector3(Mathf.Abs(wProp.x), Mathf.Abs(wProp.y), Mathf.Abs(wProp.z));
                }
            }
            dims = Vector3.Max(dims, Vector3.one * 0.02f);
            _thingSize = dims;
            _thingLong = dims.x >= dims.y && dims.x >= dims.z ? 0 : (dims.y >= dims.z ? 1 : 2);
            // "Thin" is the measured axis that is NOT the long one, even when
            // two axes tie.
            _thingThin = dims.x <= dims.y && dims.x <= dims.z ? 0 : (dims.y <= dims.z ? 1 : 2);
            // A cube-like mesh can make thin and long the same axis, so thin moves to the next
            // axis to keep three distinct indices.
            if (_thingThin == _thingLong) _thingThin = (_thingLong + 1) % 3;
        }

        private void PutAwayThing(string why)
        {
            if (!_thingUp) return;
            Debug.Log($"[SWING] carry · the thing out of his hand, not thrown: {why}");
            _thing = null; _thingHow = null; _thingUp = false;
            if (_grenade == null) _grenadeThrowT = -1f;
        }

        private void ReleaseThing(Vector3 from)
        {
            _passesNow = _thingHow != null ? _thingHow.passes : null;
            Vector3 to; Aim(from, 3, out to);
            Vector3 vel = Solve(from, to, false);
            Transform t = _thing;
            ThingThrow how = _thingHow;
            // The hand state is cleared before the callbacks run, so a thrown callback may hand
            // him something new right away.
            _thing = null; _thingHow = null; _thingUp = false;
            Debug.Log($"[SWING] carry · the thing thrown at {vel.magnitude:0.0} m/s to {to:F1}, from {from:F1}");
            if (t == null) return;
            t.position = from;
            // A caller-supplied thrown handler takes over the flight completely. _passesNow is
            // cleared on both paths.
            if (how != null && how.thrown != null) { _passesNow = null; how.thrown(from, vel); return; }
            FlyThing(t, from, vel, how);
            _passesNow = null;
        }

        /// <summary>Hand a thrown prop to its flight: the solved path, a spin,
        /// and the pose it comes to rest in.</summary>
        private void FlyThing(Transform t, Vector3 from, Vector3 vel, ThingThrow how)
        {
            ThingFlight f = new ThingFlight { t = t, how = how, rot0 = t.rotation };
            Fly(from, vel, 3, t, f.pts, f.times, out f.at, out f.normal);
            Vector3 flat = new Vector3(vel.x, 0f, vel.z);
            f.flat = flat.sqrMagnitude > 1e-4f ? flat.normalized : Vector3.forward;
            f.spin = 470f + UnityEngine.Random.Range(-60f, 60f);
            // THE LANDING POSE: the surface normal says what the prop lands on;
            // its long axis turns into that surface along the flat part of the
            // throw, its thin axis into the face normal, so it comes to rest
            // lying flat.
            Vector3 n = f.normal.sqrMagnitude > 1e-4f ? f.normal.normalized : Vector3.up;
            // The resting long axis is the throw's flat direction laid into the landing surface,
            // with world forward as the fallback when the throw runs along the normal.
            Vector3 lf = Vector3.ProjectOnPlane(f.flat, n);
            if (lf.sqrMagnitude < 1e-4f) lf = Vector3.ProjectOnPlane(Vector3.forward, n);
            lf.Normalize();
            Vector3[] a = _img;
            a[_thingLong] = lf;
            a[_thingThin] = n;
            int other = 3 - _thingLong - _thingThin;
            a[other] = Vector3.Cross(a[(other + 1) % 3], a[(other + 2) % 3]);
            f.rest = Quaternion.LookRotation(a[2], a[1]);
            _thingFlights.Add(f);
        }

        /// <summary>Drop a thing's flight state before it goes into a hand
        /// again.</summary>
        private void ForgetFlight(Transform t)
        {
            for (int i = _thingFlights.Count - 1; i >= 0; i--)
                if (_thingFlights[i].t == t) _thingFlights.RemoveAt(i);
        }

        /// <summary>Walk every thrown thing along its solved polyline, tumbling
        /// as it goes, then hand it to its own
        /// <see cref="ThingThrow.landed"/>.</summary>
        private void StepThingFlights(float dt)
        {
            for (int i = _thingFlights.Count - 1; i >= 0; i--)
            {
                ThingFlight f = _thingFlights[i];
                if (f.t == null) { _thingFlights.RemoveAt(i); continue; }
                f.age += dt;
                int n = f.pts.Count;
                float len = n > 0 ? f.times[n - 1] : 0f;
                // A path with fewer than two points, or an elapsed flight, snaps to the rest pose
                // and reports the landing exactly once before it is removed.
                if (n < 2 || f.age >= len)
                {
                    // Down where it fell, lying flat.
                    f.t.SetPositionAndRotation(f.at, f.rest);
                    _thingFlights.RemoveAt(i);
                    Debug.Log($"[SWING] carry · the thing came down at {f.at:F2}");
                    f.how?.landed?.Invoke(f.at, f.normal);
                    continue;
                }
                int sIdx = 1;
                while (sIdx < n - 1 && f.times[sIdx] < f.age) sIdx++;
                float t0 = f.times[sIdx - 1], t1 = f.times[sIdx];
                float u = t1 > t0 ? Mathf.Clamp01((f.age - t0) / (t1 - t0)) : 1f;
                Vector3 p = Vector3.Lerp(f.pts[sIdx - 1], f.pts[sIdx], u);
                Vector3 axis = Vector3.Cross(Vector3.up, f.flat);
                // The tumble is about 470° per second end over end about the horizontal axis
                // across the throw, plus a slow 35° per second yaw. Both are applied on top of the
                // rotation the thing had at release.
                Quaternion r = Quaternion.AngleAxis(f.spin * f.age, axis)
                             * Quaternion.AngleAxis(35f * f.age, Vector3.up);
                f.t.SetPositionAndRotation(p, r * f.rot0);
            }
        }
    }
}
