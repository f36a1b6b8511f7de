/*
 * Runs the prisoner bus and its two escort cruisers along a straight route and decides when the
 * convoy stops, then stages each later phase of the job. Each rig's Scan fills three gaps
 * (gapStreet, gapBlock, gapPeople) from traffic, other vans, people, the player and parked cars
 * along its passing line. Place then writes the rig's pose into either the bus van or a traffic
 * car. StepRun asks HaltWhy for a reason to stop; Halt records the stop and calls StageGuards,
 * which saves each rig's restS so that RestoreConvoy(true) can later put the convoy back there.
 * The Restage methods rebuild one phase each and share the order WipeMen, RestoreConvoy, CageAll,
 * ResetAnswer, then phase-specific setup.
 */
namespace Swing.UnityPort
{
    using System;
    using System.Collections.Generic;

    using UnityEngine;
    using UnityEngine.InputSystem;

    /// <summary>A bus convoy in the open.</summary>
    public sealed partial class SwingJobBus : MonoBehaviour
    {
        /// <summary>Metres of free road to the bumper ahead.</summary>
        private float ConvoyGap(Rig r)
        {
            // With no rig ahead, or one flagged off, the gap is infinite, so nothing in the convoy
            // holds this rig back.
            Rig a = Ahead(r);
            if (a == null || a.off)
            {
                return float.PositiveInfinity;
            }

            // The leader's rear bumper minus this rig's front bumper, less a 5 margin; e.g. a.s
            // 30, a.halfL 2.5, r.s 20, r.halfL 5.8 gives 27.5 - 25.8 - 5 = -3.3, and a negative
            // result means the rig is inside that margin.
            return a.s - a.halfL - (r.s + r.halfL) - 5f;
        }

        private void Scan(Rig r)
        {
            // Throttled by _t: a scan runs at most once per ScanEvery, and between scans the three
            // gap fields keep their last values.
            if (_t < r.scanAt)
            {
                return;
            }

            r.scanAt = _t + ScanEvery;
            SwingTraffic traffic = SwingTraffic.Instance;
            if (traffic == null)
            {
                // Without a traffic system all three gaps are infinite, so only the convoy itself
                // can hold the rig.
                r.gapStreet = r.gapBlock = r.gapPeople = float.PositiveInfinity;
                return;
            }

            // The rig's point on the route, shifted sideways by r.lat, is converted by AlongSU and
            // LaneSU into the traffic system's along and lane values that the car tests below
            // compare against.
            Vector3 centre = OnRoute(r.s) + Right * r.lat;
            Vector3 fwd = _fwd;
            float along = AlongSU(centre);
            float lane = LaneSU(r.lat);

            // a probe car for the traffic scan
            SwingTraffic.Car probe = r.probe;
            // The rig's reused probe car is filled with this rig's axis, heading, lane and nose
            // and tail lengths so the NarrowGapForLane helpers can measure from it as if it were a
            // traffic car.
            probe.alongZ = _alongZ;
            probe.dir = _dirAlong;
            probe.lane = lane;
            probe.laneGoal = lane;
            probe.pos = along;
            probe.railNose = r.halfL * U;
            probe.railTail = r.halfL * U;
            if (_bus != null)
            {
                probe.truck = _bus.van;
            }

            float street = float.PositiveInfinity;
            IReadOnlyList<SwingTraffic.Car> cars = traffic.Cars;
            for (int i = 0; i < cars.Count; i++)
            {
                SwingTraffic.Car c = cars[i];
                // Loose, parked and bway cars are not counted as street traffic here; the sweep
                // along the passing line below turns them into a block instead.
                if (c == null || c.loose || c.parked || c.bway)
                {
                    continue;
                }

                // Only cars on the same axis and heading the same way can be followed.
                if (c.alongZ != _alongZ || c.dir != _dirAlong)
                {
                    continue;
                }

                if (Mathf.Abs(c.lane - lane) > 6f)
                {
                    continue;
                }

                // Multiplying by _dirAlong makes distance ahead positive in either heading, then
                // half the car's length and this rig's scaled half length are taken off; cars down
                // to -43.68 still count, so one slightly overlapping the nose is not missed, and
                // the nearest wins.
                float d = (c.pos - along) * _dirAlong - c.kind.l * 0.5f - r.halfL * U;
                if (d > -43.68f && d < street)
                {
                    street = d;
                }
            }

            // Stays infinite when no car qualified.
            r.gapStreet = street / U;

            // loose cars, cops, responders and props in the lane
            float block = float.PositiveInfinity;
            // Each helper gets the best gap so far and may only narrow it, so this chain gives the
            // minimum over loose cars, cops, responders and props.
            block = SwingLooseCars.NarrowGapForLane(probe, block);
            block = SwingCopCars.NarrowGapForLane(probe, block);
            block = SwingStoreResponders.NarrowGapForLane(probe, block);
            block = SwingStreetProps.NarrowGapForLane(probe, block);
            // A longer rig stops earlier: for the bus's halfL 5.8 the pad is about 2.57. Infinity
            // is passed through untouched so that no subtraction turns "nothing found" into a
            // finite gap.
            float pad = r.halfL - 3.2307692f;
            block = float.IsPositiveInfinity(block) ? block : block / U - pad;

            // people: walking citizens, then anyone standing in the way
            float walk = SwingBystanders.WalkerGapForLane(probe, float.PositiveInfinity);
            r.gapPeople = float.IsPositiveInfinity(walk) ? walk : walk / U - pad;
            if (Hero)
            {
                // With Hero set, standing opponents ahead also count, using the same lane window
                // as the player test below.
                r.gapPeople = Mathf.Min(r.gapPeople, MenInLane(centre, fwd, r.halfL, r.halfW));
            }

            // the player, standing in the way
            if (_motor != null)
            {
                // The player counts only from 0.5 behind this rig's nose to LookAhead ahead,
                // within the rig's half width plus 0.7 sideways and within Accel vertically; the
                // resulting block is clamped at zero.
                Vector3 rel = _motor.transform.position - centre;
                float ahead = Vector3.Dot(rel, fwd) - r.halfL;
                float side = Mathf.Abs(Vector3.Dot(rel, Vector3.Cross(Vector3.up, fwd)));
                if (ahead > -0.5f && ahead < LookAhead
                    && side < r.halfW + 0.7f && Mathf.Abs(rel.y) < Accel)
                {
                    block = Mathf.Min(block, Mathf.Max(0f, ahead - RoofFor));
                }
            }

            // other vans near this one
            IReadOnlyList<SwingVan> vans = SwingVanController.AllVans;
            // The null check sits in the loop condition, so a missing van list just skips this
            // section.
            for (int i = 0; vans != null && i < vans.Count; i++)
            {
                SwingVan v = vans[i];
                if (v == null || v.root == null || !v.initialized || v.army)
                {
                    continue;
                }

                if (_bus != null && v == _bus.van)
                {
                    // Without this the bus would read its own van as an obstacle at its centre.
                    continue; // the bus itself
                }

                if (!v.root.gameObject.activeSelf)
                {
                    continue;
                }

                Vector3 rel = v.root.position - centre;
                // Yaw relative to the route gives the van's box extent across the route (reachL)
                // and along it (reachW); aligned with the route, reachL is its half width and
                // reachW its half length, and turned 90° they swap.
                float yaw = v.root.eulerAngles.y * Mathf.Deg2Rad - RouteYaw * Mathf.Deg2Rad;
                float ui = Mathf.Abs(Mathf.Sin(yaw));
                float uj = Mathf.Abs(Mathf.Cos(yaw));
                float halfL = v.BoxHalfL / U;
                float halfW = v.BoxHalfW / U;
                float reachL = ui * halfL + uj * halfW;
                float reachW = uj * halfL + ui * halfW;
                // Skip vans whose sideways offset exceeds both half widths added together, since
                // they cannot touch this lane.
                if (Mathf.Abs(Vector3.Dot(rel, Vector3.Cross(Vector3.up, fwd))) > r.halfW + reachL)
                {
                    continue;
                }

                // ahead runs from this rig's nose to the van's near edge; vans more than a full
                // rig length behind the nose or 60 or more ahead are ignored.
                float ahead = Vector3.Dot(rel, fwd) - reachW - r.halfL;
                if (ahead <= -r.halfL * 2 || ahead >= 60f)
                {
                    continue;
                }

                // A stopped, loose, driverless, driven, non-working or nearly still van is a
                // block; a working van moving above 1 only narrows gapStreet, as traffic to
                // follow.
                if (!v.work || v.loose || v.noDriver || v.driven || v.speed <= 1f)
                {
                    block = Mathf.Min(block, ahead);
                }
                else
                {
                    r.gapStreet = Mathf.Min(r.gapStreet, ahead);
                }
            }

            // loose or parked cars along the line it will take
            float reach = r.halfW * U * 0.7f;
            // Steps of DoorRate from just past the nose; the sweep ends at LookAhead or at a block
            // already found, because nothing past that can stop the rig sooner.
            for (float a = r.halfL + 0.5f; a < r.halfL + LookAhead && a < block; a += DoorRate)
            {
                // his line if he swings out, the way he means to pass
                Vector3 at = (OnRoute(r.s + a)
                              + Right * Mathf.Lerp(r.lat, PassLat(r.s + a), Mathf.Clamp01(a / 12f))) * U;
                // The sample blends from r.lat toward PassLat over the first 12 of a: at a = 6 it
                // sits halfway, from a = 12 fully on the passing line.
                SwingTraffic.Car door = SwingTraffic.VanCarAt(at.x, at.z, reach, null);
                // The convoy's own cars and the drop car are skipped by Ours; the first loose,
                // parked or bway car found ends the sweep as the block.
                if (door != null && !Ours(door) && (door.loose || door.parked || door.bway))
                {
                    block = Mathf.Min(block, a - r.halfL - 3.2307692f);
                    break;
                }
            }

            // gapBlock includes the player and any stopped vans found above, not just the helpers'
            // result.
            r.gapBlock = block;
        }

        private bool Ours(SwingTraffic.Car c)
        {
            // True only for the lead's car, the rear's car or the drop car.
            return c != null
                   && ((_lead != null && _lead.car == c) || (_rear != null && _rear.car == c) || _dropCar == c);
        }

        /// <summary>
        /// Returns the distance to the next intersection if its light holds the rig there, else -1
        /// (also when there is no traffic system).
        /// </summary>
        private float SignalGapM(Rig r)
        {
            SwingTraffic traffic = SwingTraffic.Instance;
            if (traffic == null)
            {
                return -1f;
            }

            // Intersections sit at (node + 0.5) * pitch; ceiling when heading up the axis and
            // floor when heading down picks the next one ahead, e.g. pitch 100, along 230, heading
            // + gives ceil(1.8) = 2, an intersection at 250.
            float pitch = _alongZ ? SwingCityBoxes.CellZ : SwingCityBoxes.CellX;
            float along = AlongSU(OnRoute(r.s));
            int node = _dirAlong > 0f
                ? Mathf.CeilToInt(along / pitch - 0.5f)
                : Mathf.FloorToInt(along / pitch - 0.5f);
            // Distance to that centre, less the cross street's half width and the rig's scaled
            // half length, gives room up to the stop point.
            float metres = ((node + 0.5f) * pitch - along) * _dirAlong
                - SwingRoads.HalfWidth(!_alongZ) - r.halfL * U;
            // Already past the stop point, or 393.12 or more away, the light is not considered.
            if (metres <= 0f || metres >= 393.12f)
            {
                return -1f;
            }

            // The cross index comes from _centreSU, rounded to the nearest cell on the other axis.
            int sx = _alongZ ? Mathf.RoundToInt(_centreSU / SwingCityBoxes.CellX - 0.5f) : node;
            int sz = _alongZ ? node : Mathf.RoundToInt(_centreSU / SwingCityBoxes.CellZ - 0.5f);
            string state = traffic.TlState(sx, sz, _alongZ);
            // Red always holds; amber holds only when farther than 52.416, so a rig close to the
            // line runs the amber.
            bool hold = state == "red" || (state == "amber" && metres > 52.416004f);
            return hold ? (metres / U) : -1f;
        }

        /// <summary>
        /// Same window as the player test in Scan but with a fixed height of 2 and a 0.8 offset;
        /// dead, removed, passenger, disabled and any opponent whose state is not "stand" are
        /// ignored.
        /// </summary>
        private float MenInLane(Vector3 me, Vector3 f, float halfL, float halfW)
        {
            SwingOpponentDirector s = SwingOpponentDirector.Live;
            if (s == null)
            {
                return float.PositiveInfinity;
            }

            Vector3 sd = Vector3.Cross(Vector3.up, f);
            float ped = float.PositiveInfinity;
            IReadOnlyList<SwingOpponent> mine = s.Opponents;
            for (int i = 0; i < mine.Count; i++)
            {
                SwingOpponent o = mine[i];
                if (o == null || o.Dead || o.corpseRemoved || o.vanPassenger
                    || o.populationDisabled || (o.state != "stand"))
                {
                    continue;
                }

                // anchor is divided by U to compare with me.
                Vector3 rel = o.anchor / U - me;
                float ahead = Vector3.Dot(rel, f) - halfL;
                float side = Mathf.Abs(Vector3.Dot(rel, sd));
                if (ahead > -0.5f && ahead < LookAhead
                    && side < halfW + 0.7f && Mathf.Abs(rel.y) < 2f)
                {
                    ped = Mathf.Min(ped, Mathf.Max(0f, ahead - 0.8f));
                }
            }

            return ped;
        }

        private void Place(Rig r, float dt)
        {
            Vector3 p = OnRoute(r.s) + Right * r.lat;
            p.y = Street(p);
            // The body turns toward lateral motion by atan2(latV, max(2, speed)) in degrees,
            // clamped to ±18 and only above 0.5 speed; e.g. latV 1 at speed 10 gives about 5.7°.
            float yaw = RouteYaw
                + (r.speed > 0.5f
                    ? Mathf.Clamp(Mathf.Atan2(r.latV, Mathf.Max(2f, r.speed)) * Mathf.Rad2Deg, -18f, 18f)
                    : 0f);
            if (r.isBus)
            {
                SwingVan V = _bus.van;
                if (V == null || V.root == null)
                {
                    return;
                }

                // The bus's pose goes through its van fields (scaled by U, yaw in radians) and
                // WriteTransform, not by moving its transform directly.
                V.pos = p * U;
                V.yaw = yaw * Mathf.Deg2Rad;
                V.speed = r.speed * U;
                V.alongZ = _alongZ;
                V.dir = _dirAlong;
                V.lane = LaneSU(r.lat);
                V.WriteTransform(dt, Time.time);
            }
            else
            {
                SwingTraffic.Car c = r.car;
                if (c == null || c.root == null)
                {
                    return;
                }

                // An escort's transform is set first; its traffic fields are then read back from
                // the facing: the axis is whichever of |f.z| and |f.x| is larger and dir is its
                // sign.
                c.root.SetPositionAndRotation(p, Quaternion.Euler(0f, yaw, 0f));
                Vector3 f = c.root.forward;
                c.alongZ = Mathf.Abs(f.z) >= Mathf.Abs(f.x);
                c.dir = (c.alongZ ? f.z : f.x) >= 0f ? 1f : -1f;
                c.pos = (c.alongZ ? p.z : p.x) * U;
                c.lane = (c.alongZ ? p.x : p.z) * U;
                // laneGoal equals lane, keeping the car's goal on the lane it is placed in.
                c.laneGoal = c.lane;
                c.speed = r.speed * U;
                c.vel = c.speed * c.dir;
                // RestoreConvoy calls Place with dt 0, which sets the pose without running the
                // animation step.
                if (dt > 0f)
                {
                    SwingFidelityCar.Animate(c, 0f, c.speed, 0f, dt);
                }
            }
        }

        private void EngineAt(Rig r, float speed)
        {
            if (r.engine == null)
            {
                return;
            }

            // The sound follows the rig and keeps playing while the rig runs or, once off, while
            // moved exceeds 0.5.
            r.engine.transform.position = PosOf(r);
            bool heard = !r.off || r.moved > 0.5f;
            if (heard && !r.engine.isPlaying && r.engine.clip != null)
            {
                r.engine.Play();
            }
            else if (!heard && r.engine.isPlaying)
            {
                r.engine.Stop();
            }

            // Pitch ramps with speed up to 16 (Lerp clamps, so faster stays at the top): bus 0.5
            // to 1.05, escorts RoofFor to 1.3; e.g. the bus at 8 gets 0.775 before the time-scale
            // factor.
            r.engine.pitch = Mathf.Lerp(
                                 r.isBus ? 0.5f : RoofFor,
                                 r.isBus ? 1.05f : 1.3f,
                                 speed / 16f)
                             * Mathf.Max(BusWearToStop, Time.timeScale);
        }

        private string HaltWhy()
        {
            // The order of checks decides which reason is reported: a rig off first, then bus
            // damage, escort damage, the roof timer and finally a blocked rig; null keeps the
            // convoy rolling.
            foreach (Rig r in Rigs())
            {
                if (r.off)
                {
                    return r.name + " " + OffWhy(r);
                }
            }

            SwingVan V = _bus.van;
            if (V != null && V.Shell != null)
            {
                // Wear is measured from wear0, the value taken when the convoy was restored, so
                // earlier damage does not count.
                float wear = SwingCarDamage.Wear(V.Shell) - _busRig.wear0;
                if (wear >= BusWearToStop || SwingCarDamage.Dead_(V.Shell))
                {
                    return "the bus shot up";
                }
            }

            foreach (Rig r in Rigs())
            {
                if (r.isBus || r.car == null)
                {
                    continue;
                }

                float wear = SwingCarDamage.Wear(r.car) - r.wear0;
                if (wear >= EscortWearToStop || SwingCarDamage.Dead_(r.car))
                {
                    return r.name + " shot up";
                }
            }

            if (_roofT > RoofFor)
            {
                return "him on the bus's roof";
            }

            foreach (Rig r in Rigs())
            {
                if (r.blockedT > BlockedFor)
                {
                    return "something across the road ahead of " + r.name;
                }
            }

            return null;
        }

        private void StepRun(Vector3 me, float dt)
        {
            // _roofT grows while Collide has marked the current bus's roof within the last 3
            // frames and drops to 0 otherwise.
            _roofT = Time.frameCount - _roofFrame <= 3 ? _roofT + dt : 0f;

            string why = HaltWhy();
            if (why != null)
            {
                Halt(why);
                return;
            }

            // The lead cruiser sets the pace while running, else the bus; reaching within 1 of
            // _len fails the run, with got telling whether the player was within 300 of the bus.
            Rig lead = _lead != null && !_lead.off ? _lead : _busRig;
            if (lead.s >= _len - 1f)
            {
                bool got = Flat(me - PosOf(_busRig)) < 300f;
                Fail("THE BUS GOT AWAY", got);
                return;
            }

            // When SwingJobs.Leash returns true, the player has strayed from the route middle for
            // too long and the run fails.
            if (SwingJobs.Leash(Flat(me - RouteMiddle), RouteLeftAt, LeftFor, LeftWarnBy, "GO BACK TO THE BUS"))
            {
                Fail("YOU LEFT THE BUS", false);
            }
        }

        private void Halt(string why)
        {
            // _haltAt is the bus position the guards' stage faces; each rig's outAt is set 1.1
            // after _t for the bus and Accel after for escorts, and blocked timers restart.
            _haltAt = PosOf(_busRig);
            foreach (Rig r in Rigs())
            {
                r.outAt = _t + (r.isBus ? 1.1f : Accel);
                r.blockedT = 0f;
            }

            Go(Phase.Guards);
            _haltT = _t;
            StartMusic("job_convoy_fight");
            // StageGuards also records each rig's restS, which a later RestoreConvoy(true) needs.
            StageGuards();
            SwingJobs.Note("the bus stopped: " + why);
        }

        /// <summary>True once r has come to rest.</summary>
        private bool AtRest(Rig r)
        {
            // A running rig is at rest below speed 0.3; an off rig when moved is under RingAlong.
            return !r.off ? (r.speed < 0.3f) : (r.moved < RingAlong);
        }

        /// <summary>Lets the player stand on or bump off the convoy's buses.</summary>
        public static void CollidePlayer(Transform player, Rigidbody rb, SwingPlayerMotor motor, float spd, bool flying)
        {
            // Acts on the static _it instance; the current bus is tested with current true, and
            // buses from earlier runs with false so they never feed the roof halt.
            SwingJobBus J = _it;
            if (J == null || player == null || motor == null)
            {
                return;
            }

            if (J._bus != null)
            {
                J.Collide(J._bus.van, player, rb, motor, spd, flying, true);
            }

            // buses from earlier runs still in the world
            for (int i = 0; i < J._goneBuses.Count; i++)
            {
                if (J._goneBuses[i] != null)
                {
                    J.Collide(J._goneBuses[i].van, player, rb, motor, spd, flying, false);
                }
            }
        }

        private void Collide(SwingVan V, Transform player, Rigidbody rb, SwingPlayerMotor motor, float spd,
                             bool flying, bool current)
        {
            // Inactive, uninitialised or driven vans take no contact.
            if (V == null || V.root == null || !V.initialized || V.driven
                || !V.root.gameObject.activeInHierarchy)
            {
                return;
            }

            Vector3 pw = player.position * U;
            Vector3 cw = V.root.position * U;
            float dx = pw.x - cw.x;
            float dz = pw.z - cw.z;
            // A quick reject: more than 90 away horizontally (8100 squared) or below the van by
            // LeftFor.
            if (dx * dx + dz * dz > 8100f || pw.y < cw.y - LeftFor)
            {
                return;
            }

            // The player in the van's local space is tested against a fixed box 12.819 by 43.408
            // half size; rx and rz are how deep inside each side he is, and outside either
            // returns.
            Vector3 local = V.root.InverseTransformPoint(player.position) * U;
            float lx = local.x;
            float lz = local.z;
            float halfW = 12.819f;
            float halfL = 43.408005f;
            float rx = halfW - Mathf.Abs(lx);
            float rz = halfL - Mathf.Abs(lz);
            if (rx <= 0f || rz <= 0f)
            {
                return;
            }

            float lidY = cw.y + 23.322f;
            // More than 1 above the lid is clear of the van.
            if (pw.y > lidY + 1f)
            {
                return;
            }

            Vector3 vel = rb != null ? rb.linearVelocity : Vector3.zero;
            // Landing needs not flying, at least 2.1 inside every edge, no more than 3.2 below the
            // lid and not rising; he is then set on the lid and any downward speed removed.
            bool over = Mathf.Abs(lx) < halfW - 2.1f && Mathf.Abs(lz) < halfL - 2.1f;
            if (!flying && over && pw.y > lidY - 3.2f && vel.y <= 0f)
            {
                pw.y = lidY;
                if (vel.y < 0f)
                {
                    vel.y = 0f;
                }

                // along is the van's forward velocity divided by U, or zero for a loose van,
                // handed to StandOnVehicleRoof.
                Vector3 along = V.loose ? Vector3.zero : V.root.forward * (Mathf.Abs(V.speed) / U);
                if (_input == null)
                {
                    _input = motor.GetComponent<SwingInput>();
                }

                // On the same van within 4 frames with move input under 0.01 squared, he is held
                // at the saved local _rideSpot so he rides with the bus instead of sliding; any
                // move refreshes that spot.
                bool riding = _rideOn == V && Time.frameCount - _rideFrame <= 4;
                bool idle = _input == null || _input.Move.sqrMagnitude < 0.01f;
                if (riding && idle && !V.loose)
                {
                    Vector3 held = V.root.TransformPoint(_rideSpot) * U;
                    pw.x = held.x;
                    pw.z = held.z;
                }
                else
                {
                    // where he stands on the lid, to hold him there next frame
                    _rideSpot = V.root.InverseTransformPoint(new Vector3(pw.x, cw.y, pw.z) / U);
                }

                _rideOn = V;
                _rideFrame = Time.frameCount;

                // only the current bus counts toward the roof halt
                if (current)
                {
                    _roofFrame = Time.frameCount;
                }

                player.position = pw / U;
                // Rigidbody position and velocity are written only when the body is not kinematic.
                if (rb != null && !rb.isKinematic)
                {
                    rb.position = pw / U;
                    rb.linearVelocity = vel;
                }

                motor.StandOnVehicleRoof(V.root, along);
                return;
            }

            float cx = lx;
            float cz = lz;
            // He is pushed out through the shallower side: at lx 10, lz 5 rx is 2.8 and rz 38.4,
            // so he goes to x = 12.819 on his own side.
            if (rx < rz)
            {
                cx = (lx >= 0f ? 1f : -1f) * halfW;
            }
            else
            {
                cz = (lz >= 0f ? 1f : -1f) * halfL;
            }

            Vector3 edge = V.root.TransformPoint(new Vector3(cx, local.y, cz) / U) * U;
            // A hit faster than 55 with FistPowered knocks the van loose away from the player, at
            // 0.9 of the speed capped at CrimeWaveFor; len is kept at least 1 when tiny to avoid
            // dividing by zero.
            if (spd > 55f && !V.loose && SwingVehicleImpact.FistPowered)
            {
                float len = Mathf.Sqrt(dx * dx + dz * dz);
                if (len < 0.0001f)
                {
                    len = 1f;
                }

                float effective = Mathf.Min(spd, CrimeWaveFor);
                V.GoLoose(
                    -dx / len * effective * 0.9f,
                    -dz / len * effective * 0.9f,
                    (UnityEngine.Random.value - 0.5f) * 1.4f,
                    1f,
                    0f,
                    true);
                SwingCombat combat = motor.GetComponent<SwingCombat>();
                if (combat)
                {
                    combat.RaiseShake(flying ? 0.8f : 0.45f);
                }
            }

            pw.x = edge.x;
            pw.z = edge.z;
            player.position = pw / U;
            // After the push, horizontal speed is scaled by RingAlong, and vertical speed too when
            // flying.
            vel.x *= RingAlong;
            vel.z *= RingAlong;
            if (flying)
            {
                vel.y *= RingAlong;
            }

            if (rb != null && !rb.isKinematic)
            {
                rb.linearVelocity = vel;
            }
        }

        private void LateUpdate()
        {
            StepRaidBars();
            if (_lead == null && _rear == null && _bus == null)
            {
                return;
            }

            // During replay the pose time drives the lights so playback matches; the rear's 0.31
            // offset keeps the two escorts' bars out of step.
            float clock = SwingReplay.Replaying ? SwingReplay.PoseTime : Time.time;
            Bars(_lead, clock);
            Bars(_rear, clock + 0.31f);
            if (_bus != null && _bus.beacon != null)
            {
                // The beacon glows at Accel inside a strobe window and 0.15 outside it.
                Emit(_bus.beacon.transform,
                    new Color(1.4f, 0.7f, 0.1f),
                    Strobe(Mathf.Repeat(clock * 0.9f, 1f)) ? Accel : 0.15f);
            }
        }

        private static void Bars(Rig r, float clock)
        {
            if (r == null || r.car == null || r.car.root == null)
            {
                return;
            }

            SwingCopCars.Flash(r.barRed, r.barBlue, clock, true);
        }

        private static bool Strobe(float w)
        {
            // Two flashes per cycle, w under 0.1 and between 0.17 and 0.27; with clock * 0.9 a
            // cycle lasts about 1.11 s.
            return (w < 0.1f) || (w > 0.17f && w < 0.27f);
        }

        private static void Emit(Transform t, Color c, float k)
        {
            if (t == null)
            {
                return;
            }

            Renderer r = t.GetComponent<Renderer>();
            if (r == null)
            {
                return;
            }

            // One shared block is cleared before each use so only the emission colour is set on
            // that renderer.
            if (_mpb == null)
            {
                _mpb = new MaterialPropertyBlock();
            }

            _mpb.Clear();
            _mpb.SetColor("_EmissionColor", c * k);
            r.SetPropertyBlock(_mpb);
        }

        private static bool HisCar(SwingTraffic.Car c)
        {
            // True only while the player's driver has this car and is driving or changing in or
            // out.
            return c != null && SwingDriver.Instance != null && SwingDriver.Instance.Car == c
                   && (SwingDriver.Active || SwingDriver.Transitioning);
        }

        /// <summary>
        /// BusFlat maps a fixed local offset behind the bus; FacingBackDoor is the yaw from there
        /// toward the rear door.
        /// </summary>
        private Vector3 BehindBus => BusFlat(new Vector3(3.875f, 0f, -8.3f));

        private float FacingBackDoor => YawOf(BusFlat(SwingJobBusBody.RearDoorOut) - BehindBus);

        private void StageBus()
        {
            // The bus stage faces from the ring point toward _a.
            SwingJobs.Stage("THE BUS", _ringAt, YawOf(_a - _ringAt), RestageBus);
        }

        private void StageGuards()
        {
            foreach (Rig r in Rigs())
            {
                // Each rig's place is projected onto the route and clamped to 0.._len;
                // RestoreConvoy(true) puts rigs back at these values.
                r.restS = Mathf.Clamp(Vector3.Dot(PosOf(r) - _a, _fwd), 0f, _len);
            }

            // The stage point is 12 behind the rear escort's tail (or LeftFor behind the bus
            // without one), kept at or after the route start, 4.2 to the right, facing the halt
            // point.
            float head = (_rear != null ? _rear.restS - _rear.halfL : _busRig.restS - LeftFor) - 12f;
            Vector3 at = OnRoute(Mathf.Max(0f, head)) + Right * 4.2f;
            at.y = Street(at);
            SwingJobs.Stage("THE GUARDS", at, YawOf(_haltAt - at), RestageGuards);
        }

        private void StageCage()
        {
            SwingJobs.Stage("THE BACK DOOR", BehindBus, FacingBackDoor, RestageCage);
        }

        private void StageRest()
        {
            SwingJobs.Stage("THE PRISONERS", BehindBus, FacingBackDoor, RestageRest);
        }

        private void StageDrop()
        {
            SwingJobs.Stage("THE CAR", BehindBus, FacingBackDoor, RestageDrop);
        }

        private void RestageBus()
        {
            WipeMen();
            // A failed restore retires the job; otherwise the convoy is standing at the start and
            // the first wave is due 6 after _t.
            if (!RestoreConvoy(false))
            {
                SwingJobs.Note("no convoy to make again");
                Retire();
                return;
            }

            ClearLane();
            HireAboard();
            CageAll();
            ResetAnswer();
            _roofT = 0f;
            _wave = 0;
            _waveAt = _t + 6f;
            _owed.Clear();
            Go(Phase.Bus);
            StartMusic("job_convoy_roll");
            SwingJobs.Note("made again: the bus");
        }

        private void RestageGuards()
        {
            WipeMen();
            // Here the guards wave (1) is due at once and the rigs get the same outAt delays as in
            // Halt.
            if (!RestoreConvoy(true))
            {
                SwingJobs.Note("no convoy to make again");
                Retire();
                return;
            }

            HireAboard();
            CageAll();
            ResetAnswer();
            foreach (Rig r in Rigs())
            {
                r.outAt = _t + (r.isBus ? 1.1f : Accel);
            }

            _wave = 1;
            _waveAt = 0f;
            _haltT = _t;
            _owed.Clear();
            Go(Phase.Guards);
            StartMusic("job_convoy_fight");
            SwingJobs.Note("made again: the guards");
        }

        private void RestageCage()
        {
            WipeMen();
            if (!RestoreConvoy(true))
            {
                SwingJobs.Note("no convoy to make again");
                Retire();
                return;
            }

            // Unlike the bus and guards restages, no crew is hired aboard; wave 2 is due LeftFor
            // after _t.
            CageAll();
            ResetAnswer();
            _wave = 2;
            _waveAt = _t + LeftFor;
            _owed.Clear();
            Go(Phase.Cage);
            StartMusic("job_convoy_roll");
            SwingJobs.Note("made again: the back door");
        }

        private void RestageRest()
        {
            WipeMen();
            if (!RestoreConvoy(true))
            {
                SwingJobs.Note("no convoy to make again");
                Retire();
                return;
            }

            CageAll();
            ResetAnswer();
            // ResetAnswer has just shut and applied every door, so the rear is set fully open and
            // applied immediately after it.
            _rearTo = _rearOpen = 1f;
            SwingJobsBusDoorsNow();
            _man.keepHeight = false;
            _man.ghost = false;
            _man.Show(true);
            _man.Place(BusFlat(new Vector3(2.675f, 0f, -8f)), FacingBackDoor);
            _manOut = true;
            // He watches the player's head height, or his own head with no player.
            _man.LookAt(
                () => _motor != null
                    ? _motor.transform.position + Vector3.up * ManHitGap
                    : _man.Head,
                PrepareGap,
                LeftWarnBy);
            foreach (SwingActor a in _rest)
            {
                if (a != null && !a.Down)
                {
                    a.LookAt(
                        () => _motor != null
                            ? _motor.transform.position + Vector3.up * ManHitGap
                            : a.Head,
                        UnityEngine.Random.Range(0.1f, 0.8f),
                        LeftWarnBy);
                }
            }

            _restRing = BusFlat(new Vector3(0f, 0f, -8.3f));
            _wave = 2;
            _waveAt = _t + LeftFor;
            _owed.Clear();
            Go(Phase.Rest);
            StartMusic("job_convoy_roll");
            SwingJobs.Note("made again: the prisoners");
        }

        private void RestageDrop()
        {
            WipeMen();
            // A missing or downed man is replaced by a new caged one made 40 below _a, then placed
            // behind the bus.
            if (_man == null || _man.Down)
            {
                if (_man != null)
                {
                    UnityEngine.Object.Destroy(_man.gameObject);
                }

                _man = MakeCaged(0, Hero, _a + Vector3.down * 40f);
                _man.gameObject.SetActive(true);
            }

            _man.keepHeight = false;
            _man.ghost = false;
            _man.Show(true);
            _man.Place(BehindBus + Right * 1.2f, FacingBackDoor);
            _manOut = true;
            _manWalk = false;
            _manHits = 0;
            _man.LookAt(
                () => _motor != null
                    ? _motor.transform.position + Vector3.up * ManHitGap
                    : _man.Head,
                PrepareGap,
                LeftWarnBy);
            if (PrisonersStanding > 0)
            {
                Scatter(_line, false);
            }

            // Fighters come 4 after _t only when any prisoner was let go; -1 means none are
            // scheduled.
            _fightersAt = _letAny ? _t + 4f : -1f;
            _fightersMade = 0;
            _wave = 2;
            _waveAt = _t + LeftFor;
            _owed.Clear();
            Go(Phase.Drop);
            StartMusic("job_convoy_roll");
            SwingJobs.Note("made again: the car");
        }

        /// <summary>Clear the men and shut the escorts' doors before a try is made again.</summary>
        private void WipeMen()
        {
            // Men, crews and escort door state are cleared so each restage starts from the same
            // empty convoy.
            _hands.Again();
            RaidersNow();
            _crewMen.Clear();
            foreach (Rig r in Rigs())
            {
                r.aboard.Clear();
                r.outN = 0;
                r.door0 = r.door1 = 0f;
                if (!r.isBus && r.car != null && r.car.root != null)
                {
                    SwingFidelityCar.SetFrontDoorOpen(r.car, -1f, 0f);
                    SwingFidelityCar.SetFrontDoorOpen(r.car, 1f, 0f);
                }
            }

            _fightersAt = -1f;
            _fightersMade = 0;
        }

        /// <summary>Get the convoy back, held at a stop or already rolling on the road.</summary>
        private bool RestoreConvoy(bool atHalt)
        {
            SwingTraffic traffic = SwingTraffic.Instance;
            // Fails when there is no traffic system or the bus cannot be made; the bus rig, its
            // probe and its engine are each created once and reused.
            if (traffic == null || !EnsureBus())
            {
                return false;
            }

            if (_busRig == null)
            {
                _busRig = new Rig { name = "the bus", isBus = true, halfL = 5.8f, halfW = 1.275f };
            }

            ReadyBus(_bus.van);
            if (_busRig.probe == null)
            {
                _busRig.probe = new SwingTraffic.Car
                { truck = _bus.van, kind = _bus.van.carKind.Value, root = _bus.root };
            }

            if (_busRig.engine == null)
            {
                _busRig.engine = Engine(_bus.root, "The bus's engine", 0.75f);
            }

            _busRig.off = false;
            _lead = Fresh(_lead, traffic, "the lead cruiser", 0);
            _rear = Fresh(_rear, traffic, "the cruiser behind", 2);
            // Either escort failing to be made fails the whole restore.
            if (_lead == null || _rear == null)
            {
                return false;
            }

            if (!atHalt)
            {
                // Not at a halt, StandConvoy(0) stands the convoy as at the start.
                StandConvoy(0f);
                return true;
            }

            // At a halt each rig goes back to its saved restS with no speed or sideways drift and
            // is placed with dt 0.
            foreach (Rig r in Rigs())
            {
                r.s = r.restS;
                r.speed = 0f;
                r.off = false;
                r.blockedT = 0f;
                r.lat = r.latV = 0f;
                Place(r, 0f);
                r.lastAt = PosOf(r);
            }

            // New wear baselines, so HaltWhy counts only damage from this try.
            _busRig.wear0 = SwingCarDamage.Wear(_bus.van.Shell);
            _haltAt = PosOf(_busRig);
            return true;
        }

        /// <summary>A standing escort is kept; anything that has been thrown out is cleared and made again.</summary>
        private Rig Fresh(Rig r, SwingTraffic traffic, string name, int seed)
        {
            // A running escort that is not Gone and not the player's car is kept, with its damage
            // record, glass and wear baseline reset.
            if (r != null && !r.off && !Gone(r) && !HisCar(r.car))
            {
                SwingCarDamage.Forget(r.car);
                SwingCarGlass.RestoreAll(r.car.root);
                r.wear0 = SwingCarDamage.Wear(r.car);
                return r;
            }

            // The old restS is carried over to the new escort so a halt restore still places it
            // where it stood.
            float seen = r != null ? r.restS : 0f;
            if (r != null)
            {
                SwingTraffic.Car car = r.car;
                Leave(r);
                if (car != null && !HisCar(car))
                {
                    // Walked backwards so RemoveAt does not skip an entry.
                    for (int i = _goneCars.Count - 1; i >= 0; i--)
                    {
                        if (_goneCars[i].car == car)
                        {
                            ClearCar(_goneCars[i]);
                            _goneCars.RemoveAt(i);
                        }
                    }
                }
            }

            Rig made = MakeEscort(traffic, name, seed);
            if (made != null)
            {
                made.restS = seen;
            }

            return made;
        }

        private void SwingJobsBusDoorsNow()
        {
            // Doors jump straight to their targets instead of easing there.
            _frontOpen = _frontTo;
            _rearOpen = _rearTo;
            _gateOpen = _gateTo;
            SwingJobBusBody.Front(_bus, _frontOpen);
            SwingJobBusBody.Rear(_bus, _rearOpen);
            SwingJobBusBody.Gate(_bus, _gateOpen);
        }

        /// <summary>Put everything back the way this try began, for another go.</summary>
        private void ResetTry()
        {
            // Counters, the drop car, the escort and wave timing are cleared, and ResetAnswer
            // shuts the bus doors.
            _roofT = 0f;
            _killed = 0;
            _let = 0;
            _killedAny = _letAny = false;
            ResetAnswer();
            _dropPicked = false;
            if (_dropCar != null)
            {
                LeaveCar(_dropCar);
                _dropCar = null;
            }

            ResetEscort(0, false);
            _wave = 0;
            _waveAt = 0f;
            _resumeT = 0f;
            _haltT = 0f;
            _caught = _gotAway = 0;
        }

        /// <summary>Clear what the guard question built, so the next try begins clean.</summary>
        private void ResetAnswer()
        {
            // All three door targets are shut and applied at once, and the choice and rest ring
            // are closed.
            _manOut = _manWalk = _manOnStreet = false;
            _restInCage = true;
            _manHits = 0;
            _manHitAt = -99f;
            _manDownWhy = null;
            _manBlow = false;
            _fightersAt = -1f;
            _fightersMade = 0;
            _frontTo = _rearTo = _gateTo = 0f;
            SwingJobsBusDoorsNow();
            _restLeftT = _killLeftT = 0f;
            _choice.Close();
            RestRingOff();
        }
    }
}
