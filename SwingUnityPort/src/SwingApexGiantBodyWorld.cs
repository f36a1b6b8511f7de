/*
 * Pushes the giant's body against the world and feeds back into the motion code. BodyWorldLate
 * reads the gore pose, fits it to nearby colliders and rebuilds `_bwCaps`. BwImpact and BwBodies
 * read those capsules. BwStepHim, BwImpact, BwScrape, BwCars and BwBodies reshape a velocity
 * passed by ref and fire sound, shake, rumble and log effects. BwReact sends a hit to the flinch
 * of whichever body type is live and records a head kick in `_bwKick*`, which the next
 * BodyWorldLate turns into a pose offset. LensJolt stores a camera kick, and BwLensLast pulls the
 * main camera in front of whatever blocks its view of the body.
 */
namespace Swing.UnityPort
{
    using System;
    using UnityEngine;

    /// <summary>The giant's body against the world: steps, impacts, scrapes, cars, other bodies and the camera lens.</summary>
    public sealed partial class SwingApexGiant
    {
        /// <summary>
        /// Lifts the body over a step ahead of it when its sweep meets a face it can climb over.
        /// </summary>
        private void BwStepHim(
            ref UnityEngine.Vector3 v,
            float floor,
            float up,
            int mask,
            UnityEngine.Transform self,
            UnityEngine.Transform him,
            float dt)
        {
            // A capsule on the motor is required, and an `up` allowance of 0.5 or less disables
            // stepping entirely.
            var body = _motor.GetComponent<CapsuleCollider>();
            if (body == null || up <= 0.5f) return;
            var flat = new Vector3(v.x, 0f, v.z);
            float flatMag = flat.magnitude;
            var wish = _motor.WishDirection;
            wish.y = 0f;
            // Below AimHold horizontal speed, the motor's wish direction stands in, scaled to
            // RoomHeadroom, so a body pushing from rest can still climb. A wish shorter than 0.2
            // (squared 0.04) counts as no intent.
            if (flatMag < AimHold)
            {
                if (wish.sqrMagnitude < 0.04f) return;
                flat = wish.normalized * RoomHeadroom;
                flatMag = RoomHeadroom;
            }
            var dir = flat / flatMag;
            var pos = _rb.position + body.center;
            // `half` is the capsule's inner half-segment, clamped at zero when radius exceeds half
            // the height. The two ends are built from it.
            float half = Mathf.Max(0f, body.height * 0.5f - body.radius);
            var bot = pos + Vector3.up * half;
            var top = pos - Vector3.up * half;
            // Sweep distance is at least 0.6 m, else 35% of speed: 4 m/s sweeps 1.4 m.
            float reach = Mathf.Max(0.6f, flatMag * 0.35f);
            // One end is raised by BodyLens, the other by 0.08, and the radius is shrunk 5%, so
            // the cast slides over the floor it stands on.
            if (Physics.CapsuleCast(
                    bot + Vector3.up * BodyLens, top + Vector3.up * 0.08f, body.radius * 0.95f,
                    dir, out var hit, reach, mask, QueryTriggerInteraction.Ignore) == false) return;
            // A face whose normal has y above 0.62 is a walkable slope, not a step.
            if (hit.normal.y > 0.62f) return;
            if (!SwingBodyWorld.Stops(hit.collider, self, him)) return;
            float wall = SwingBodyWorld.StepTop(hit.collider, hit.point, hit.normal, floor, up);
            // StepTop signals "no climbable top" with NaN.
            if (float.IsNaN(wall)) return;
            // `raise` is the top above the floor plus 4 cm clearance. Steps of 0.3 m or less are
            // left to ordinary movement.
            float raise = wall - floor + 0.04f;
            if (raise <= 0.3f)
            {
                return;
            }
            // `time` is the time to reach the face: distance over speed, with speed floored at 0.5
            // and the result at least one frame. 1 m at 4 m/s gives 0.25 s.
            float time = Mathf.Max(dt, hit.distance / Mathf.Max(0.5f, flatMag));
            float gravity = Mathf.Max(1f, _motor.gravity);
            // From y = v·t − g·t²/2, the speed that climbs `raise` in `time` is raise/time +
            // g·time/2. With raise 1, time 0.25 and g 20, that is 6.5 m/s. It is capped at
            // ApeLineMost times the ballistic takeoff speed √(2·g·raise).
            float lift = Mathf.Min(raise / time + gravity * time * 0.5f, ApeLineMost * Mathf.Sqrt(2f * gravity * raise));
            // Only raises v.y, so a stronger upward speed already present is kept.
            if (v.y < lift)
            {
                v.y = lift;
            }
            // A crawling body gets RoomHeadroom of horizontal speed along the sweep, so it carries
            // onto the step after rising.
            if (flatMag < 1f)
            {
                v.x = dir.x * RoomHeadroom;
                v.z = dir.z * RoomHeadroom;
            }
        }

        /// <summary>
        /// Handles a face hit at `sIn` m/s into normal `n`. `massK` is (kg/20000)^0.12, clamped, so
        /// 20 000 kg gives 1. `k` is (sIn − 2.2)/12, so 2.2 m/s gives 0 and 8.2 m/s gives 0.5 at
        /// massK 1.
        /// </summary>
        private void BwImpact(SwingBodyWorld.Hit hit, Vector3 n, float sIn, Vector3 flat, ref Vector3 nv)
        {
            float now = Time.time;
            float massK = Mathf.Clamp(Mathf.Pow(BwKg / 20000f, 0.12f), 0.75f, ApeFlipFor);
            float k = Mathf.Clamp((sIn - 2.2f) / 12f, 0f, RoomHeadroom) * massK;
            // At massK 1, anything under about 2.7 m/s returns here with no effect and no rebound.
            if (k <= 0.04f) return;
            // A climbing APE steering into the face, with its wish against the normal beyond
            // SwallowFor, is approaching deliberately, so no impact registers.
            if (_form != null && _form.name == "APE" && SwingAbilityWheel.ClimbEnabled && _motor.InputMagnitude > 0.3f && !ApeChargingNow)
            {
                var wish = _motor.WishDirection;
                wish.y = 0f;
                if (wish.sqrMagnitude > 0.0001f && Vector3.Dot(wish.normalized, -n) > SwallowFor) return;
            }
            // The struck thing is boxed as an object so an int box index compares by value through
            // Equals. The same thing again within 0.35 s is ignored.
            object on = hit.c != null ? (object)hit.c : hit.box;
            if (Equals(on, _bwImpactOn) && now - _bwImpactAt < 0.35f) return;
            _bwImpactOn = on;
            _bwImpactAt = now;
            // `_bwThinHit` is set for a small struck object: no box, with bounds under 60% of body
            // length. BwReact then skips the stagger.
            _bwThinHit = hit.c != null && hit.box < 0 && hit.c.bounds.size.magnitude < 0.6f * Mathf.Max(1f, _body.Length);
            // An elephant mid-charge or mid-stagger skips every effect below and only rebounds.
            bool charging = _body is ElephantBody && (_elDo == ElDo.Charge || _elDo == ElDo.Stagger);
            // Clamped so an out-of-range capsule index still reads a valid entry.
            var cap = _bwCaps[Mathf.Clamp(hit.cap, 0, _bwCaps.Count - 1)];
            int mask = _motor.environmentMask;
            if (!charging)
            {
                // The shatter radius is at least BwFat, or 2.2 times the struck capsule's radius.
                SwingBodyWorld.Shatter(hit.at, n, hit.c, k, Mathf.Max(BwFat, 2.2f * cap.r), mask);
                SwingSfx.Scene("impact_concrete", hit.at, Mathf.Clamp(0.6f + GrabHunt * k, 0.6f, 1.6f), 22f + 18f * k, 22000f);
                if (k > SwallowFor)
                {
                    SwingSfx.Scene("land_heavy", hit.at, Mathf.Clamp(GrabHunt + 0.5f * k, GrabHunt, RoomHeadroom), 30f, 22000f);
                }
                SwingBodyImpacts.Landing(hit.at, BwKg * 0.05f * k, 4f + 8f * k, false);
                if (_combat != null)
                {
                    _combat.RaiseShake(Mathf.Min(ApeLineMost, 0.25f + 0.75f * k));
                    if (k > 0.35f)
                    {
                        _combat.RaiseStop(Mathf.Clamp(0.03f + 0.08f * k, 0.03f, 0.14f) * HitStopK);
                    }
                }
                SwingRumble.Pulse(Mathf.Min(1f, 0.35f + 0.55f * k), Mathf.Min(1f, 0.25f + SwallowFor * k), 0.1f + 0.2f * k, 0f, 0f);
                LensJolt(n, k);
                BwReact(hit.at, n, k, flat);
            }
            // Rebound adds n·back·sIn, with `back` running from 0.08 to 0.3 by k. For k 0.5 at 8.2
            // m/s that is 0.19·8.2 ≈ 1.56 m/s outward.
            float back = Mathf.Lerp(0.08f, 0.3f, Mathf.Clamp01(k));
            nv = nv + n * (back * sIn);
            Say(string.Format("body · {0} into {1} at {2:0.0} m/s (k {3:0.00}){4}",
                _form.name.ToLowerInvariant(),
                hit.c != null ? hit.c.name : hit.box >= 0 ? "a building's face" : "a face",
                sIn,
                k,
                charging ? ", its charge's own" : ""));
        }

        /// <summary>
        /// `side` is +1 when the normal points toward the body's right, since Cross(up, forward) is
        /// its right axis, and −1 otherwise.
        /// </summary>
        private void BwReact(Vector3 at, Vector3 n, float k, Vector3 flat)
        {
            float now = Time.time;
            var fwd = _body.Forward;
            float side = Vector3.Dot(Vector3.Cross(Vector3.up, fwd), n) >= 0f ? 1f : -1f;
            // The kick stored here is turned into a head offset by BodyWorldLate for a short while
            // after the hit.
            _bwKickN = n;
            _bwKickK = Mathf.Clamp01(k);
            _bwKickAt = now;
            var body = _body;
            // Only the first matching body type reacts. Unlisted types get just the kick and the
            // possible stagger below.
            if (body is CatBody cat)
            {
                cat.Flinch(at, Mathf.Clamp01(AimHold + 0.6f * k));
            }
            else if (body is BeastBody beast)
            {
                beast.Flinch(side);
            }
            else if (body is ElephantBody elephant)
            {
                // Above GrabHunt, the elephant staggers along a mix of the normal and 0.6 of the
                // sideways axis. Otherwise its rig only flinches.
                if (k > GrabHunt && elephant.Rig != null)
                {
                    ElStagger((n * SpinCatch + Vector3.Cross(Vector3.up, fwd) * (0.6f * side)).normalized, k, now, elephant, elephant.Rig, fwd);
                }
                else if (elephant.Rig != null)
                {
                    elephant.Rig.Flinch(Mathf.Clamp01(k));
                }
            }
            else if (body is ApeBody ape)
            {
                ape.Flinch();
            }
            else if (body is SnakeBody snake)
            {
                if (snake.Snake != null)
                {
                    snake.Snake.Flinch(side, Mathf.Clamp01(k));
                }
            }
            else if (body is CrocBody croc)
            {
                croc.Flinch(side, Mathf.Clamp01(k));
            }
            else if (body is EagleBody)
            {
                // The eagle's reaction is deferred through flags rather than called here.
                _reactDue = true;
                _reactSide = side;
                _reactAt = now;
            }
            // Hard hits (k > 0.75) start a 0.6 s stagger, except on elephants or thin hits. At k 1
            // it pushes 4 m/s along the normal plus RoomHeadroom sideways.
            if (k > 0.75f && !(_body is ElephantBody) && !_bwThinHit)
            {
                _bwStagUntil = now + 0.6f;
                var stagger = n * (2f + 4f * Mathf.Clamp01(k - 0.5f)) + Vector3.Cross(Vector3.up, n) * (side * RoomHeadroom);
                _bwStagV = stagger;
                Say("body · " + _form.name.ToLowerInvariant() + " staggers off the face");
            }
        }

        private void BwScrape(SwingBodyWorld.Hit hit, Vector3 n, float press, ref Vector3 nv, float dt)
        {
            // Splits velocity into the part along the face. Below 3 m/s tangential speed there is
            // no scrape.
            var along = nv - n * Vector3.Dot(nv, n);
            float speed = along.magnitude;
            if (speed < 3f) return;
            _bwScrapeSeen = Time.time;
            _bwScraping = true;
            float length = Mathf.Max(1f, _body.Length);
            SwingBodyWorld.Scrape(hit.at, n, along / speed, speed, press, _motor.environmentMask, length / 12f);
            // Drag per frame grows with press. It shrinks only the tangential part, never past
            // zero, and the normal part is rebuilt unchanged. At dt 0.02 and press 0, 10 m/s loses
            // 0.07.
            float drag = (3.5f + SpinCatch * press) * dt;
            var kept = along * Mathf.Max(0f, speed - drag) / speed;
            nv = kept + n * Vector3.Dot(nv, n);
            if (_combat != null)
            {
                _combat.RaiseShake(Mathf.Min(0.35f, 0.08f + speed / 80f));
            }
            SwingRumble.Pulse(0.25f, 0.35f, JumpCoilRun, 0f, 0f);
        }

        private void BwScrapeEnd()
        {
            // Ends only an active scrape, so ScrapeOff runs once per scrape.
            if (!_bwScraping) return;
            _bwScraping = false;
            SwingBodyWorld.ScrapeOff();
        }

        private void BwCars(Vector3 off, ref Vector3 v, float floor, float up)
        {
            // Speed lost to cars is the push's component along the motion divided by BwKg, capped
            // at the speed. A push of 12 000 along the heading on 6000 kg takes 2 m/s.
            var push = BodyOnCars();
            var flat = new Vector3(v.x, 0f, v.z);
            float speed = flat.magnitude;
            if (speed < 0.05f || push.sqrMagnitude < 1f) return;
            var dir = flat / speed;
            float taken = Mathf.Min(speed, Mathf.Max(0f, Vector3.Dot(push, dir)) / BwKg);
            if (taken <= 0.0001f) return;
            flat -= dir * taken;
            v.x = flat.x;
            v.z = flat.z;
            // Losses under 0.05 m/s change velocity quietly. k saturates at 6 m/s taken.
            if (taken < 0.05f) return;
            float k = Mathf.Clamp01(taken / 6f);
            float now = Time.time;
            if (_combat != null)
            {
                _combat.RaiseShake(Mathf.Min(1f, 0.2f + 0.6f * k));
            }
            LensJolt(-dir, AimHold * k);
            // The log is rate-limited to once per 0.6 s.
            if (now - _bwCarAt > 0.6f)
            {
                _bwCarAt = now;
                Say(string.Format("body · {0} through a car: {1:0.00} m/s of it taken", _form.name.ToLowerInvariant(), taken));
            }
        }

        private void BwBodies(Vector3 off, ref Vector3 v)
        {
            float now = Time.time;
            var mid = _body.Middle + off;
            float reach = 0.75f * _body.Length;
            for (int bi = 0; bi < SwingAnimals.Bodies.Count; bi++)
            {
                var other = SwingAnimals.Bodies[bi];
                // Skips its own gore, gone or absent bodies, bodies under 400 kg, and anything
                // parented under this giant's root.
                if (other == null || ReferenceEquals(other, _bwGore) || other.Gone || !other.There || other.plan == null || other.plan.kg < 400f) continue;
                if (other.root != null && _root != null && other.root.IsChildOf(_root)) continue;
                var otherMid = other.Middle;
                float near = reach + other.Reach + 1f;
                // Broad phase on horizontal distance between middles, against both reaches plus 1
                // m.
                if (new Vector2(otherMid.x - mid.x, otherMid.z - mid.z).sqrMagnitude > near * near) continue;
                if (!SwingBodyWorld.Read(other, ref _bwOther)) continue;
                float depth = 0f;
                var push = Vector3.zero;
                var contact = Vector3.zero;
                // Each of the other's parts is a segment from its parent point, with radius the
                // larger of its own and Oswald times its parent's.
                for (int part = 1; part < _bwOther.Length; part++)
                {
                    if (other.PartGone(part)) continue;
                    int parent = Mathf.Max(0, other.plan.Parent[part]);
                    float radius = Mathf.Max(other.plan.R[part], Oswald * other.plan.R[parent]) / U;
                    for (int ci = 0; ci < _bwCaps.Count; ci++)
                    {
                        var cap = _bwCaps[ci];
                        if (!BwPushes(cap)) continue;
                        SegSeg(cap.a + off, cap.b + off, _bwOther[parent], _bwOther[part], out var onMine, out var onHis);
                        var gap = onMine - onHis;
                        float dist = gap.magnitude;
                        float touch = cap.r + radius;
                        // Keeps only the deepest overlap over all capsule–segment pairs. `push`
                        // points from his surface toward mine, falling back to the line between
                        // middles when the closest points coincide.
                        if (dist >= touch || touch - dist <= depth) continue;
                        depth = touch - dist;
                        push = dist > 0.0001f ? gap / dist : (mid - otherMid).normalized;
                        contact = onHis + push * radius;
                    }
                }
                if (depth <= 0.01f) continue;
                push.y = 0f;
                if (push.sqrMagnitude < 0.0001f) continue;
                push.Normalize();
                // Depenetrates horizontally by half the depth, at most 0.3 m per call.
                _rb.position += push * Mathf.Min(0.5f * depth, 0.3f);
                var flat = new Vector3(v.x, 0f, v.z);
                // Removes only the velocity heading into him, leaving sideways and away motion.
                float into = Mathf.Max(0f, -Vector3.Dot(flat, push));
                if (into > 0f)
                {
                    flat += push * into;
                    v.x = flat.x;
                    v.z = flat.z;
                }
                if (into < PlungePullG) continue;
                // Strikes each body at most once per 0.5 s. The table is cleared past 32 entries
                // so it cannot grow without bound.
                if (_bwBodyAt.TryGetValue(other, out var lastAt) && now - lastAt < 0.5f) continue;
                _bwBodyAt[other] = now;
                if (_bwBodyAt.Count > 32)
                {
                    _bwBodyAt.Clear();
                }
                float myKg = BwKg;
                float hisKg = Mathf.Max(50f, other.plan.kg);
                // Seven m/s into an equal mass gives k = 0.5 and a force of 60 + 30·7 = 270,
                // clamped to 60–600.
                float k = Mathf.Clamp((into - 2f) / 10f, 0f, 1.4f) * Mathf.Clamp(Mathf.Pow(myKg / hisKg, 0.25f), 0.5f, 1.6f);
                float force = Mathf.Clamp(60f + 30f * into * Mathf.Sqrt(myKg / hisKg), 60f, 600f);
                other.Struck(-push.x, -push.z, force, 12f + 4f * into, false, contact, "his body", true);
                SwingSfx.Scene("impact_body", contact, Mathf.Clamp(SpinCatch + 0.6f * k, SpinCatch, 1.6f), 30f, 22000f);
                SwingSfx.Scene("land_heavy", contact, Mathf.Clamp(0.6f + 0.5f * k, 0.6f, 1.4f), 30f, 22000f);
                if (_combat != null)
                {
                    _combat.RaiseShake(Mathf.Min(ApeLineMost, 0.3f + GrabHunt * k));
                    if (k > 0.3f)
                    {
                        _combat.RaiseStop(Mathf.Clamp(0.03f + 0.08f * k, 0.03f, 0.14f) * HitStopK);
                    }
                }
                SwingRumble.Pulse(Mathf.Min(1f, AimHold + 0.5f * k), Mathf.Min(1f, 0.3f + AimHold * k), 0.12f + HeaveUp * k, 0f, 0f);
                LensJolt(push, k);
                // The reaction is scaled by his mass over mine, so a lighter body jolts the giant
                // less.
                BwReact(contact, push, k * Mathf.Clamp(hisKg / myKg, 0.3f, RoomHeadroom), flat);
                // Bounce is 0.25·clamp01(2·his/(mine + his)). Equal masses bounce 0.25 of `into`
                // back out, and a much lighter body almost nothing.
                float bounce = 0.25f * Mathf.Clamp01(hisKg / (myKg + hisKg) * 2f);
                v.x += push.x * bounce * into;
                v.z += push.z * bounce * into;
                Say(string.Format("body · {0} into {1} at {2:0.0} m/s (k {3:0.00})", _form.name.ToLowerInvariant(), other.what, into, k));
            }
        }

        /// <summary>
        /// Closest points between segments p1–q1 and p2–q2, found as parameters s and t clamped to
        /// [0, 1]. Degenerate segments collapse to their start point.
        /// </summary>
        private static void SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            var d1 = q1 - p1;
            var d2 = q2 - p2;
            var r = p1 - p2;
            float a = Vector3.Dot(d1, d1);
            float e = Vector3.Dot(d2, d2);
            float f = Vector3.Dot(d2, r);
            if (a <= 1e-06f && e <= 1e-06f)
            {
                c1 = p1;
                c2 = p2;
                return;
            }
            float s, t;
            if (a <= 1e-06f)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-06f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denom = a * e - b * b;
                    // Near-parallel segments (denominator about zero) take s = 0 and let t follow.
                    s = denom > 1e-06f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    // When t leaves the segment it is clamped, and s is recomputed against that
                    // end.
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / a);
                    }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }

        public static float DeepestDrawn
        {
            get
            {
                // Without a live giant this reads 0. Otherwise it is the deepest post-fit
                // penetration in the current one-second log window.
                if (_it == null) return 0f;
                return _it._bwDeepOut;
            }
        }

        internal void BodyWorldLate()
        {
            // Clearing `_bwHave` marks the capsules stale, and any running scrape is ended.
            if (!BwUp())
            {
                _bwHave = false;
                BwScrapeEnd();
                return;
            }
            BwLensLast();
            BwFeetUp();
            var gore = _bwGore;
            // The pose binding is rebuilt when the gore object or its drawn count changes.
            if (!ReferenceEquals(_bwPose.g, gore) || _bwDrawnN != gore.DrawnCount)
            {
                _bwPose.Bind(gore);
                _bwDrawnN = gore.DrawnCount;
            }
            if (!SwingBodyWorld.Read(gore, ref _bwN))
            {
                _bwHave = false;
                return;
            }
            int mask = _motor.environmentMask;
            var anchor = _rig.transform.position;
            float length = Mathf.Max(1f, _body.Length);
            // Stepping is off while the eagle flies, while climbing, clinging bear-like to a face,
            // or when an APE's top value is below 0.62.
            float step = _body is EagleBody && _eFly ? 0f : BwStep;
            bool bearOnFace = _body is BeastBody beast && beast.BearOnFace;
            if (_motor.Climbing || bearOnFace || _form.name == "APE" && _apeTopAt >= 0f && ApeTopU(Time.time) < 0.62f)
            {
                step = 0f;
            }
            // The gather box encloses every read point, padded by 2 m plus 15% of length.
            var box = new Bounds(_bwN[0], Vector3.one);
            for (int q = 0; q < _bwN.Length; q++)
            {
                box.Encapsulate(_bwN[q]);
            }
            box.Expand(2f + 0.15f * length);
            _bwNear.Gather(box, mask, _root, _motor.transform, true);
            var face = default(SwingBodyWorld.Face);
            if ((_motor.Climbing || _cling) && !bearOnFace)
            {
                face = SwingBodyWorld.FaceAt(_motor.Climbing ? _motor.ClimbContactPoint : _clingP, mask, _root, _motor.transform);
            }
            float wrap = 1f;
            if (_form.name == "CAT")
            {
                if (face.ok)
                {
                    _bwRelFace = face;
                    _bwRelHave = true;
                }
                // For the CAT, `_bwWrapK` eases toward 1 while a face is found and toward 0
                // otherwise. While it fades, the last face is reused, and `wrap` is its
                // smoothstep.
                _bwWrapK = Mathf.MoveTowards(_bwWrapK, face.ok ? 1f : 0f, Time.deltaTime / Mathf.Max(0.05f, 0.15f * SwingHeave.MoveTime(Size(_form))));
                if (!face.ok && _bwRelHave && _bwWrapK > 0f)
                {
                    face = _bwRelFace;
                }
                if (_bwWrapK <= 0f)
                {
                    _bwRelHave = false;
                }
                wrap = _bwWrapK * _bwWrapK * (3f - 2f * _bwWrapK);
            }
            else
            {
                _bwRelHave = false;
                _bwWrapK = 0f;
            }
            if (bearOnFace || _form.name == "CAT" && (_motor.Climbing || _cling))
            {
                // On a face, points Leg(leg) + 2 and + 3 of all four legs are flagged in the
                // pose's keep array.
                if (_bwPose.keep != null && _bwPose.keep.Length > 20)
                {
                    for (int leg = 0; leg < 4; leg++)
                    {
                        int s = SwingBodyPlan.Q.Leg(leg);
                        _bwPose.keep[s + 2] = true;
                        _bwPose.keep[s + 3] = true;
                    }
                }
            }
            int kickPart = -1;
            var kick = Vector3.zero;
            float since = Time.time - _bwKickAt;
            if (since >= 0f && since < SwallowFor && _bwKickK > 0f)
            {
                kickPart = gore.plan.Index("head");
                // The kick fade ramps linearly over JumpCoilRun, decays with a 0.12 s time
                // constant, and stops at SwallowFor. Its size scales with body length.
                float fade = since < JumpCoilRun ? since / JumpCoilRun : Mathf.Exp(-(since - JumpCoilRun) / 0.12f);
                kick = (_bwKickN + Vector3.up * 0.6f).normalized * (0.05f + GrabClose * _bwKickK) * length * fade;
            }
            var ape = _body as ApeBody;
            if (ape != null && ape.Primate != null && _bwPose.keep != null && _bwPose.keep.Length > 8)
            {
                for (int hand = 0; hand < 2; hand++)
                {
                    if (!ape.Primate.HandKept(hand)) continue;
                    // Hand 0 covers points 3–5 and hand 1 covers points 6–8. A pinned hand also
                    // flags its first point and the trunk.
                    int w = hand == 0 ? 3 : 6;
                    _bwPose.keep[w + 1] = true;
                    _bwPose.keep[w + 2] = true;
                    if (ape.Primate.HandPinned(hand))
                    {
                        _bwPose.keep[w] = true;
                        _bwPose.keepTrunk = true;
                    }
                }
            }
            if (ape != null && ape.Primate != null)
            {
                if (ape.Primate.LegsHung || ape.Primate.LegsSoft && !Physics.Raycast(anchor + Vector3.up * 0.3f, Vector3.down, SwallowFor * ApeS, mask, QueryTriggerInteraction.Ignore))
                {
                    if ((ape.Primate.LegsSoft || ape.Primate.LegsBraced) && !(ape.Primate.LegWorld is null) && _bwPose.keep != null && _bwPose.keep.Length > 14)
                    {
                        for (int x = 9; x <= 14; x++)
                        {
                            _bwPose.keep[x] = true;
                        }
                    }
                }
            }
            // A clinging bear passes −1e6 in place of the anchor height.
            SwingBodyWorld.Conform(_bwPose, _bwNear, bearOnFace ? -1e+06f : anchor.y, step, face, kickPart, kick, BwFat, 0.01f, wrap);
            // Capsules come from the striking parts when any are listed, else from the whole gore.
            var parts = SwingContact.Of(gore, SwingContact.Strikes.All, null);
            if (parts != null)
            {
                SwingBodyWorld.Caps(parts, gore, _bwPose.t, _bwCaps, BwFat);
            }
            else
            {
                SwingBodyWorld.Caps(gore, _bwPose.t, _bwCaps, BwFat);
            }
            _bwAnchor0 = anchor;
            _bwN0Mid = _bwPose.t[0];
            _bwRigOff = anchor - _motor.transform.position;
            _bwHave = true;
            // Records how far the body's middle leads the rig anchor along its forward axis, per
            // form, for BodyLead.
            _bwLead[_form.name] = Vector3.Dot(_body.Middle - anchor, _body.Forward);
            // Depths are maxima over the window. They are logged when in-depth exceeds 5 cm, then
            // reset every second.
            _bwDeepIn = Mathf.Max(_bwDeepIn, _bwPose.deepestIn);
            _bwDeepOut = Mathf.Max(_bwDeepOut, _bwPose.deepestOut);
            if (Time.time - _bwLogAt > 1f)
            {
                if (_bwDeepIn > 0.05f)
                {
                    Say(string.Format("body · {0}'s parts: {1:0.00} m into the world as its rig drew them, {2:0.00} m after", _form.name.ToLowerInvariant(), _bwDeepIn, _bwDeepOut));
                }
                _bwLogAt = Time.time;
                _bwDeepIn = 0f;
                _bwDeepOut = 0f;
            }
        }

        private void BwFeetUp()
        {
            var elephant = _body as ElephantBody;
            // Hooks each elephant rig once, wrapping the ground function it already had.
            if (elephant == null || elephant.Rig == null || ReferenceEquals(_bwFeetRig, elephant.Rig)) return;
            var rig = elephant.Rig;
            _bwFeetRig = rig;
            var own = rig.ground;
            var self = _root;
            var him = _motor.transform;
            int mask = _motor.environmentMask;
            rig.ground = p =>
            {
                float street = own != null ? own(p) : p.y;
                // Once this elephant is no longer the live giant, the hook gives back the plain
                // street height.
                if (_it == null || !ReferenceEquals(_it._body, elephant) || _it._phase != Phase.Giant)
                {
                    return street;
                }
                float stepUp = StepOf("ELEPHANT", Mathf.Max(0.5f, elephant.Height), Mathf.Max(1f, elephant.Length));
                // Feet stand on the higher of the street and a surface found within one step
                // height of it.
                float under = SwingBodyWorld.SurfaceUnder(p, street, stepUp, 0.3f, mask, self, him, true);
                if (!float.IsNaN(under))
                {
                    return Mathf.Max(street, under);
                }
                return street;
            };
            Say("body · the elephant's feet on what's under them (a kerb, a step, a car's roof), not the street under it");
        }

        public static float BodyLead(string form)
        {
            // Unknown or null forms lead by 0.
            if (form == null || !_bwLead.TryGetValue(form, out var lead)) return 0f;
            return lead;
        }

        public static float LensSwing { get; private set; }

        private void LensJolt(Vector3 n, float k)
        {
            if (k <= 0.03f || _body == null) return;
            float length = Mathf.Max(1f, _body.Length);
            // The jolt is 0.12 + 0.5·k, scaled by √(length/12), so a 48 m body doubles it. It is
            // timed on unscaled time.
            _bwJolt = n.normalized * (0.12f + 0.5f * Mathf.Clamp01(k)) * Mathf.Sqrt(length / 12f);
            _bwJoltK = Mathf.Clamp01(k);
            _bwJoltAt = Time.unscaledTime;
        }

        public static Vector3 LensKeep(Vector3 lens, Vector3 focus, Vector3 wanted, float radius, int mask, float realDt)
        {
            // Without a live giant, or when Has is false, the lens position is returned untouched.
            if (_it == null || !Has) return lens;
            return _it.BwLens(lens, focus, wanted, radius, mask, realDt);
        }

        private void BwLensLast()
        {
            var cam = UnityEngine.Camera.main;
            // First-person views are left alone.
            if (cam == null || _motor == null || _body == null || ViewOf(_form.name) == View.First) return;
            int mask = _motor.environmentMask;
            float radius = Mathf.Max(0.12f, cam.nearClipPlane * 1.6f);
            var camPos = cam.transform.position;
            var look = _body.Middle + Vector3.up * (0.6f * Mathf.Max(0.5f, _body.Height));
            // When the look point sits inside geometry, it falls back to 1.6 m above the motor.
            if (Physics.CheckSphere(look, radius, mask, QueryTriggerInteraction.Ignore))
            {
                look = _motor.transform.position + Vector3.up * 1.6f;
            }
            var toCam = camPos - look;
            float dist = toCam.magnitude;
            if (dist < 0.001f) return;
            if (Physics.SphereCast(look, radius, toCam / dist, out var hit, dist, mask, QueryTriggerInteraction.Ignore)
                && LensStops(hit.collider, _root, _motor.transform))
            {
                // The camera moves to 5 cm short of the blocking hit, but never nearer than 0.2 m
                // to the look point.
                cam.transform.position = look + toCam / dist * Mathf.Max(0.2f, hit.distance - 0.05f);
            }
        }

        private static bool LensStops(Collider c, Transform self, Transform him)
        {
            // Triggers, disabled colliders and anything under the giant's root or the motor never
            // block the lens.
            if (c == null || c.isTrigger || !c.enabled) return false;
            if (self != null && c.transform.IsChildOf(self)) return false;
            return him == null || !c.transform.IsChildOf(him);
        }
    }
}
