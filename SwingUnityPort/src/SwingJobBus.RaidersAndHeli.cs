/*
 * Runs the vehicles that chase or flank the bus and the gunship helicopter that backs them up.
 * Each raider moves either in route coordinates (distance s along the route and lateral lat) or,
 * while onPath, toward world-space waypoints. Put then writes that pose into a traffic car or a
 * van, and EngineOf, WindowGun and StepUnload drive its sound, shooting and dismounting men.
 * Active raiders sit in _raiders and the helicopter in _heli. RaidersOver moves them to
 * _goneRaiders and _goneHelis, RaidersEyes removes gone ones once they are no longer seen, and
 * RaidersNow tears everything down at once.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobBus : MonoBehaviour
    {
        /// <summary>
        /// Moves a leaving raider down the route and then off it: it heads for the inner lane with
        /// its gun off, finds a junction at least 30 units ahead, and slows to fit the nearest gap
        /// ahead.
        /// </summary>
        private void StepAway(Raider r, float dt)
        {
            // Coming off a waypoint path, route coordinates are rebuilt once from the world
            // position, so lane motion carries on from where the vehicle is.
            if (r.onPath)
            {
                r.s = AlongOf(r.at);
                r.lat = LatOf(r.at);
                r.onPath = false;
            }
            r.latTo = _innerLat;
            r.gun = false;
            // NaN means no junction has been picked yet. NextJunction returns NaN when the side
            // street is not road, so the search is repeated each frame until one passes.
            if (float.IsNaN(r.turnS))
                r.turnS = NextJunction(r.s + 30f);
            // The turn starts 9 units before the junction, which hands the raider to the waypoint
            // follower.
            if (!float.IsNaN(r.turnS) && r.s >= r.turnS - 9f)
            {
                // onDir is the crossing road's lane centre in route units, and past is the lateral
                // edge of the route's road. The three waypoints run outward from that edge: 2
                // inside it, then 30 beyond, then RaidTurn beyond.
                float onDir = SwingRoads.LaneCentre(!_alongZ, 0) / U;
                float past = _centreLat - SwingRoads.HalfWidth(_alongZ) / U;
                r.onPath = true;
                r.at = Lane(r.s, r.lat);
                r.yaw = RouteYaw;
                r.path.Clear();
                r.pathI = 0;
                r.path.Add(Lane(r.turnS + onDir, past + 2f));
                r.path.Add(Lane(r.turnS + onDir, past - 30f));
                r.path.Add(Lane(r.turnS + onDir, past - RaidTurn));
                r.then = Ride.Away;
                // leaving keeps RaidersOver from turning this In ride into a Stop.
                r.leaving = true;
                r.ride = Ride.In;
                return;
            }
            float top = RaidTop;
            // The gap is rescanned only every ScanEvery seconds. Between scans the last value
            // keeps capping speed.
            if (_t >= r.scanAt)
            {
                r.scanAt = _t + ScanEvery;
                r.gap = RaidGap(r);
            }
            if (!float.IsPositiveInfinity(r.gap))
                top = Mathf.Min(top, Mathf.Sqrt(PaceFor * Mathf.Max(0f, r.gap - ManHitGap)));
            // If the lane point 20 units ahead is not road within radius 4, the target speed drops
            // to zero.
            if (!SwingRoads.RoadAllowed(Lane(r.s + 20f, r.lat).x * U, Lane(r.s + 20f, r.lat).z * U, 4f))
                top = 0f;
            r.speed = Mathf.MoveTowards(r.speed, top, (top > r.speed ? RaidAccel : RaidBrake) * dt);
            Advance(r, dt);
        }

        /// <summary>
        /// Turns route distance s into the route distance of the next cross-street centre in the
        /// travel direction. It uses half-cell offsets, so junctions sit at (i + 0.5) * cell. For
        /// example, with cell 100 and a forward position of 230, ceil(1.8) = 2 gives 250; exactly
        /// 250 also maps to 250. The result is measured from the bus position, signed by _dirAlong
        /// and divided by U. It is NaN when a point 40 units past the road edge on that street is
        /// not road.
        /// </summary>
        private float NextJunction(float s)
        {
            float cell = _alongZ ? SwingCityBoxes.CellZ : SwingCityBoxes.CellX;
            float now = AlongSU(OnRoute(s));
            float bus = AlongSU(_a);
            float cellIndex = _dirAlong > 0f ? Mathf.CeilToInt(now / cell - 0.5f) : Mathf.FloorToInt(now / cell - 0.5f);
            float at = ((cellIndex + 0.5f) * cell - bus) * _dirAlong / U;
            Vector3 far = Lane(at + LeftFor, _centreLat - SwingRoads.HalfWidth(_alongZ) / U - 40f);
            return !SwingRoads.RoadAllowed(far.x * U, far.z * U, 4f) ? float.NaN : at;
        }

        /// <summary>
        /// Returns the free distance ahead of r along the route's forward axis, or positive
        /// infinity if nothing is found. It checks rigs, other raiders, the _motor object and
        /// traffic cars in turn, keeping the smallest bumper gap.
        /// </summary>
        private float RaidGap(Raider r)
        {
            float half = HalfLOf(r), hw = HalfWOf(r);
            Vector3 at = Lane(r.s, r.lat), fwd = _fwd;
            float near2 = float.PositiveInfinity;
            foreach (Rig rig in Rigs())
            {
                Vector3 d = PosOf(rig) - at;
                // Objects count only if they overlap the raider's width laterally, with a 0.3
                // margin.
                if (Mathf.Abs(Vector3.Dot(d, Right)) > hw + rig.halfW + 0.3f)
                    continue;
                float g = Vector3.Dot(d, fwd) - rig.halfL - half;
                // A gap at or below -half puts the other object's front behind this raider's
                // centre, so it is ignored. Overlaps that are less deep are clamped to a gap of 0.
                if (g <= -half || g >= near2)
                    continue;
                near2 = Mathf.Max(0f, g);
            }
            foreach (Raider o in _raiders)
            {
                if (o == r)
                    continue;
                Transform ot = RootOf(o);
                if (ot == null)
                    continue;
                Vector3 d = ot.position - at;
                if (Mathf.Abs(Vector3.Dot(d, Right)) > hw + HalfWOf(o) + 0.3f)
                    continue;
                float g = Vector3.Dot(d, fwd) - HalfLOf(o) - half;
                if (g <= -half || g >= near2)
                    continue;
                near2 = Mathf.Max(0f, g);
            }
            if (_motor != null)
            {
                Vector3 d = _motor.transform.position - at;
                float fd = Vector3.Dot(d, fwd) - half;
                float sd = Mathf.Abs(Vector3.Dot(d, Right));
                // _motor counts only if it is slightly behind to LookAhead ahead, inside the width
                // plus 0.7, and within DoorRate vertically. RoofFor is then taken off its gap.
                if (fd > -0.5f && fd < LookAhead && sd < hw + 0.7f && Mathf.Abs(d.y) < DoorRate)
                    near2 = Mathf.Min(near2, Mathf.Max(0f, fd - RoofFor));
            }
            // The raider's own body is passed to the lookup: the van's shell for trucks, the car
            // otherwise.
            SwingTraffic.Car shell = r.truck ? (r.van != null ? r.van.Shell : null) : r.car;
            float reach = hw * U * 0.7f;
            // Probes points every DoorRate from just past the nose out to LookAhead. It stops
            // early once beyond the nearest gap already found, and stops at the first traffic car
            // that is neither a raider's nor Ours.
            for (float step = half + 0.5f; step < half + LookAhead && step - half < near2; step += DoorRate)
            {
                Vector3 world = (at + fwd * step) * U;
                SwingTraffic.Car car = SwingTraffic.VanCarAt(world.x, world.z, reach, shell);
                if (car == null || IsRaiderCar(car) || Ours(car))
                    continue;
                near2 = Mathf.Min(near2, Mathf.Max(0f, step - half - 3.2307692f));
                break;
            }
            return near2;
        }

        /// <summary>
        /// True if c is any active raider's car or the shell of any active raider's van.
        /// </summary>
        private bool IsRaiderCar(SwingTraffic.Car c)
        {
            foreach (Raider o in _raiders)
            {
                if (o.car == c || (o.van != null && o.van.Shell == c))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Steers along r.path in world space. With no waypoints left, it keeps its heading and
        /// brakes to a stop. A waypoint is passed within 3.5 units, or 1 unit for the last, and
        /// that frame is spent advancing the index without moving.
        /// </summary>
        private void Follow(Raider r, float dt, float pace)
        {
            if (r.pathI >= r.path.Count)
            {
                r.speed = Mathf.MoveTowards(r.speed, 0f, RaidBrake * dt);
                r.at += YawFwd(r.yaw) * r.speed * dt;
                return;
            }
            Vector3 to = r.path[r.pathI] - r.at;
            to.y = 0f;
            float dist = to.magnitude;
            bool last = r.pathI == r.path.Count - 1;
            if (dist < (last ? 1f : 3.5f))
            {
                r.pathI++;
                return;
            }
            // Atan2(x, z) gives a yaw with 0 along +z, the same convention as Quaternion.Euler's y
            // angle used in Put.
            float steer = Mathf.DeltaAngle(r.yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
            // The turn rate scales with speed up to 3, plus the PrepareGap floor, so a stopped
            // vehicle does not pivot in place at full rate.
            float turn = RaidTurn * dt * Mathf.Clamp01(r.speed / 3f + PrepareGap);
            r.yaw += Mathf.Clamp(steer, -turn, turn);
            // Speed falls from pace toward 5 as the heading error nears CatchFor. An error of
            // CatchFor / 2 gives the midpoint.
            float want = Mathf.Lerp(pace, 5f, Mathf.Clamp01(Mathf.Abs(steer) / CatchFor));
            // A raider pulling in to stop uses the same square-root stopping curve to halt about
            // 0.8 units short of the final point.
            if (last && r.then == Ride.Out)
                want = Mathf.Min(want, Mathf.Sqrt(PaceFor * Mathf.Max(0f, dist - 0.8f)));
            r.speed = Mathf.MoveTowards(r.speed, want, (want > r.speed ? RaidAccel + 1.7f : RaidBrake) * dt);
            r.at += YawFwd(r.yaw) * r.speed * dt;
        }

        /// <summary>
        /// Writes the raider's pose into its van or car. Off-path raiders take the route yaw plus a
        /// bank angle from lateral speed. For example, latV 2 at speed 10 gives atan(0.2), about
        /// 11.3 degrees, clamped to ±25. Below speed 0.5 there is no bank.
        /// </summary>
        private void Put(Raider r, float dt)
        {
            Vector3 at;
            float yaw;
            if (r.onPath)
            {
                at = r.at;
                at.y = Street(at);
                yaw = r.yaw;
            }
            else
            {
                at = Lane(r.s, r.lat);
                float banked = r.speed > 0.5f
                    ? Mathf.Clamp(Mathf.Atan2(r.latV, Mathf.Max(2f, r.speed)) * Mathf.Rad2Deg, -25f, 25f)
                    : 0f;
                yaw = RouteYaw + banked;
                r.yaw = yaw;
            }
            if (r.truck)
            {
                SwingVan v = r.van;
                if (v == null || v.root == null)
                    return;
                // Van fields are in world units (times U) with yaw in radians. The dominant
                // heading axis picks alongZ, dir is that axis's sign, and lane is the other
                // coordinate.
                v.pos = at * U;
                v.yaw = yaw * Mathf.Deg2Rad;
                v.speed = r.speed * U;
                v.alongZ = Mathf.Abs(Mathf.Cos(v.yaw)) >= Mathf.Abs(Mathf.Sin(v.yaw));
                v.dir = (v.alongZ ? Mathf.Cos(v.yaw) : Mathf.Sin(v.yaw)) >= 0f ? 1f : -1f;
                v.lane = (v.alongZ ? at.x : at.z) * U;
                v.WriteTransform(dt, Time.time);
                return;
            }
            SwingTraffic.Car c = r.car;
            if (c == null || c.root == null)
                return;
            // The car's traffic fields are derived from its new forward vector: pos along the
            // dominant axis, lane across it. laneGoal is set equal to lane.
            c.root.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
            Vector3 f = c.root.forward;
            c.alongZ = Mathf.Abs(f.z) >= Mathf.Abs(f.x);
            c.dir = (c.alongZ ? f.z : f.x) >= 0f ? 1f : -1f;
            c.pos = (c.alongZ ? at.z : at.x) * U;
            c.lane = (c.alongZ ? at.x : at.z) * U;
            c.laneGoal = c.lane;
            c.speed = r.speed * U;
            c.vel = c.speed * c.dir;
            // Animation is skipped when dt is zero.
            if (dt > 0f)
                SwingFidelityCar.Animate(c, 0f, c.speed, 0f, dt);
        }

        /// <summary>
        /// Keeps the engine source on the vehicle and playing while the raider rides or has moved
        /// more than 0.5. Pitch goes linearly from 0.65 to 1.4 for cars (0.55 to 1.15 for trucks)
        /// over speeds 0 to 18 and clamps above that, so a car at 9 gets 1.025. It is then scaled
        /// by the time scale, floored at BusWearToStop.
        /// </summary>
        private void EngineOf(Raider r, float speed)
        {
            AudioSource eng = r.engine;
            Transform rt = RootOf(r);
            if (eng == null || rt == null)
                return;
            eng.transform.position = rt.position;
            bool on = r.ride != Ride.Off || r.moved > 0.5f;
            if (on && !eng.isPlaying && eng.clip != null)
                eng.Play();
            else if (!on && eng.isPlaying)
                eng.Stop();
            eng.pitch = Mathf.Lerp(r.truck ? 0.55f : 0.65f, r.truck ? 1.15f : 1.4f, speed / 18f)
                        * Mathf.Max(BusWearToStop, Time.timeScale);
        }

        /// <summary>
        /// Fires side-window bursts of 3 to 5 shots, 0.14 s apart, with a random cooldown between
        /// bursts. Any failed check (no target, wrong side, out of range, blocked line) ends the
        /// current burst.
        /// </summary>
        private void WindowGun(Raider r, float dt)
        {
            if (!r.gun || r.ride == Ride.Off || r.ride == Ride.Out || r.ride == Ride.Stop
                || SwingPlayerDamage.Dead || SwingSurrender.Busy)
            {
                r.burst = 0f;
                return;
            }
            // A car stops shooting once two of its men have got out.
            if (!r.truck && r.outN >= 2)
            {
                r.burst = 0f;
                return;
            }
            Transform rt = RootOf(r);
            if (rt == null)
                return;
            r.cool -= dt;
            if (r.burst <= 0f && r.cool > 0f)
                return;
            // The muzzle sits just outside the vehicle's right side, higher and further forward on
            // trucks.
            Vector3 from = rt.TransformPoint(new Vector3(HalfWOf(r) + PrepareGap, r.truck ? 2.05f : 1.25f, r.truck ? 0.95f : 0.15f));
            if (r.burst <= 0f)
            {
                // At the start of each burst, targets _motor if not Hero, if there is no bus rig,
                // or if _motor is within 30 flat units of it. Otherwise it is a coin flip, and a
                // spot along the bus side is picked for the other case.
                r.atHim = !Hero || _busRig == null || Flat(_motor.transform.position - PosOf(_busRig)) < 30f
                          || UnityEngine.Random.value < 0.5f;
                r.markZ = UnityEngine.Random.Range(-3.8f, 1.4f);
            }
            Vector3? hit = GunMark(r, from);
            if (!hit.HasValue)
            {
                r.burst = 0f;
                return;
            }
            // Targets to the left of local x = RoofFor are skipped, since the muzzle is on the
            // right side.
            if (rt.InverseTransformPoint(hit.Value).x < RoofFor)
            {
                r.burst = 0f;
                return;
            }
            Vector3 aim = hit.Value - from;
            float along = aim.magnitude;
            if (along > WinRange || along < 2f)
            {
                r.burst = 0f;
                return;
            }
            if (r.burst <= 0f)
            {
                // Random.Range(0, 3) on ints yields 0 to 2, giving 3 to 5 shots. fireT 0 makes the
                // first shot go out at once.
                r.burst = 3f + UnityEngine.Random.Range(0, 3);
                r.cool = UnityEngine.Random.Range(ManHitGap, 2.9f);
                r.fireT = 0f;
            }
            r.fireT -= dt;
            if (r.fireT > 0f)
                return;
            r.fireT = 0.14f;
            // The shot is counted even if no bullet system exists.
            r.burst--;
            SwingBullets b = SwingBullets.Instance;
            if (b == null)
                return;
            Vector3 muzzle = from * U;
            Vector3 far = hit.Value * U;
            if (!SwingBullets.ClearLine(muzzle, far))
            {
                r.burst = 0f;
                return;
            }
            // Bullet reach is the aim distance plus 12, in world units.
            b.FireFrom(muzzle, far - muzzle, (along + 12f) * U, BusWearToStop);
        }

        /// <summary>
        /// Picks a shot target. Without Hero, _motor is the only target, and only when within
        /// WinRange flat and 14 vertically. With Hero, _motor is used if in range and chosen for
        /// this burst; otherwise the target is a point on the bus body on the side facing the
        /// shooter, 2.05 up and markZ along.
        /// </summary>
        private Vector3? GunMark(Raider r, Vector3 from)
        {
            if (_motor == null)
                return null;
            Vector3 him = HimMark(from);
            bool inRange = Flat(him - from) < WinRange && Mathf.Abs(him.y - from.y) < 14f;
            if (!Hero)
                return inRange ? him : (Vector3?)null;
            if (inRange && r.atHim)
                return him;
            if (_bus != null && _bus.root != null)
            {
                Vector3 side = _bus.root.InverseTransformPoint(from);
                return SwingJobBusBody.World(_bus, new Vector3(side.x >= 0f ? 1.275f : -1.275f, 2.05f, r.markZ));
            }
            return inRange ? him : (Vector3?)null;
        }

        /// <summary>
        /// Aims 1.1 above _motor and, if it has a Rigidbody, leads it by its velocity times half of
        /// the distance divided by a fixed constant.
        /// </summary>
        private Vector3 HimMark(Vector3 from)
        {
            Vector3 mark = _motor.transform.position + Vector3.up * 1.1f;
            Rigidbody rb = _motor.GetComponent<Rigidbody>();
            if (rb != null)
            {
                float lead = Vector3.Distance(mark, from) / 63.609467f * 0.5f;
                mark += rb.linearVelocity * lead;
            }
            return mark;
        }

        /// <summary>
        /// Waits until the raider has moved less than RingAlong for RingAlong seconds, since restT
        /// resets whenever it moves more. Once stood, it opens truck doors and starts the wave
        /// chatter. Men then step out one at a time, the first 0.5 s after stopping and then every
        /// 0.75 s, with SeatRaider run after each.
        /// </summary>
        private void StepUnload(Raider r, float dt)
        {
            if (!r.stood)
            {
                r.restT = r.moved < RingAlong ? r.restT + dt : 0f;
                if (r.restT < RingAlong)
                    return;
                r.stood = true;
                r.outAt = _t + 0.5f;
                Transform rt = RootOf(r);
                if (r.aboard.Count > 0 && rt != null)
                {
                    if (r.truck && r.van != null)
                    {
                        r.van.SetDoors(1.32f, 1.32f);
                        SwingSfx.Scene("van_doors", rt.TransformPoint(0f, 1.2f, -3.4023666f), 0.9f, 8f, 22000f);
                    }
                    SwingStoryChatter.Wave(r.police, rt.position);
                }
                if (r.raid == Raid.Box && Hero)
                    BoxedIn();
            }
            if (r.outN >= r.aboard.Count || _t < r.outAt)
                return;
            OutOf(r, r.outN);
            r.outN++;
            r.outAt = _t + 0.75f;
            SeatRaider(r);
        }

        /// <summary>
        /// Dismounts passenger k: clears its riding and army flags, picks a standing spot, and
        /// hands it to the van or car exit routine. A nearby free spot is used only within a fixed
        /// squared distance of the first choice.
        /// </summary>
        private void OutOf(Raider r, int k)
        {
            SwingOpponent o = r.aboard[k];
            Transform rt = RootOf(r);
            if (o == null || o.Dead || o.corpseRemoved || rt == null)
                return;
            Vector3 face = rt.forward;
            face.y = 0f;
            // Falls back to the route forward if the vehicle faces nearly straight up or down.
            face = face.sqrMagnitude > 1e-4f ? face.normalized : _fwd;
            // Cross(up, forward) is the right-hand side in Unity's axes.
            Vector3 side = Vector3.Cross(Vector3.up, face);
            o.vanPassenger = false;
            o.populationDisabled = false;
            o.dismount = false;
            o.armyGo = null;
            o.returning = false;
            o.armyPin = false;
            o.armyHold = false;
            if (r.truck)
            {
                // Truck men stand behind the vehicle, even indices on the left and odd on the
                // right.
                Vector3 spot = rt.position + face * -5.8023667f + side * (k % 2 == 0 ? -1.3f : 1.3f);
                spot.y = Street(spot);
                Vector3 world = spot * U;
                Vector3 want = world;
                if (SwingOpponentAI.FreeStandingSpot(ref want) && (want - world).sqrMagnitude < 731.1616f)
                    world = want;
                SwingVanController.DismountTo(r.van, o, k, world);
            }
            else
            {
                // In a car, man 0 takes the left door and any other takes the right. They move
                // from inside the door, to its opening, to a spot beside and behind it, all on the
                // street surface.
                float onSide = k == 0 ? -1f : 1f;
                Vector3 outside = side * onSide;
                Vector3 inside = rt.position;
                float half = HalfWOf(r);
                Vector3 doorSkin = inside + face * 0.3f + outside * half * 0.5f;
                Vector3 doorMouth = inside + face * 0.3f + outside * (half + 0.18f);
                Vector3 stood = inside - face * 1.2f + outside * (half + 0.5695266f + 0.45f);
                doorSkin.y = doorMouth.y = stood.y = Street(inside);
                Vector3 spot = stood * U;
                Vector3 want = spot;
                if (SwingOpponentAI.FreeStandingSpot(ref want) && (want - spot).sqrMagnitude < 731.1616f)
                    spot = want;
                o.anchor = spot;
                o.sx = spot.x;
                o.sz = spot.z;
                o.forward = outside;
                SwingOpponentPose.PrepareStanding(o, "chase");
                o.vanJumpT = 0f;
                SwingVanController.StepOutOfCar(o, doorSkin * U, doorMouth * U, spot);
            }
            o.tgtCd = 0f;
            // Later men hold fire longer: RingAlong plus k times PrepareGap.
            o.attackCool = Mathf.Max(o.attackCool, RingAlong + k * PrepareGap);
            SwingJobs.Note(string.Format("{0}: one of its men out ({1} of {2})", r.name, k + 1, r.aboard.Count));
        }

        /// <summary>
        /// Counts men still seated (indices from outN on) who are alive and not removed, for police
        /// or non-police raiders only.
        /// </summary>
        private int RaidersAboard(bool police)
        {
            int n = 0;
            foreach (Raider r in _raiders)
            {
                if (r.police != police)
                    continue;
                for (int i = r.outN; i < r.aboard.Count; i++)
                {
                    SwingOpponent o = r.aboard[i];
                    if (o != null && !o.Dead && !o.corpseRemoved)
                        n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Returns true if a helicopter is already up or one was just made. Otherwise it tries
        /// seven spots around the focus, from behind the camera's flat forward round to its sides,
        /// HeliOff out and 55 up. It uses the first spot whose 16x6x16 box is unseen, and returns
        /// false if all are seen. A failed Make still returns true.
        /// </summary>
        private bool HeliIn()
        {
            if (_heli != null && !_heli.Down)
                return true;
            Camera cam = Camera.main;
            Vector3 center = HeliFocus();
            Vector3 cf = cam != null ? cam.transform.forward : _fwd;
            cf.y = 0f;
            cf = cf.sqrMagnitude > 1e-3f ? cf.normalized : _fwd;
            Vector3 cr = Vector3.Cross(Vector3.up, cf);
            Vector3[] dirs = { -cf, -cf + cr, -cf - cr, cr, -cr, cr - cf * 0.3f, -cr - cf * 0.3f };
            foreach (Vector3 pick in dirs)
            {
                Vector3 d = pick.normalized;
                Vector3 at = center + d * HeliOff + Vector3.up * 55f;
                if (SwingJobUnseen.Seen(new Bounds(at, new Vector3(16f, 6f, 16f)), null))
                    continue;
                SwingStoryDamChopper c = SwingStoryDamChopper.Make(transform, at, YawOf(center - at), RaidPolice);
                if (c == null)
                    return true;
                c.plan = SwingStoryDamChopper.Plan.Gunship;
                // The chopper reads its focus and door-gun target through these delegates each
                // time, so they follow the job as it changes.
                c.focus = HeliFocus;
                c.doorGunAt = HeliMark;
                c.topSpeed = 30f;
                c.gunshipRange = Hero ? 22f : 20f;
                c.gunshipHeight = Hero ? 17f : 15f;
                if (RaidPolice)
                    c.ArmDoor(1780298, 2698806);
                else
                    c.ArmDoor(1513499, 2369067);
                c.onDown = HeliDown;
                SwingReplay.Keep(c.transform);
                _heli = c;
                _heliSaidAt = _t;
                if (Hero)
                    SwingJobs.Speak("job_bus_radio_air", "POLICE RADIO", "Helicopter coming in low over the roofs. That's not one of ours.");
                else
                    SwingJobs.Speak("job_bus_radio_police_air", "POLICE RADIO", "Air One on scene. We have eyes on him.");
                SwingJobs.Note(string.Format("the {0} helicopter, made {1:0} m off over the roofs out of his sight", RaidPolice ? "police" : "Shark Man's", HeliOff));
                return true;
            }
            return false;
        }

        /// <summary>
        /// With Hero this is the bus root raised by ManHitGap. Otherwise it is _motor raised 1.2,
        /// or _ringAt when there is no _motor.
        /// </summary>
        private Vector3 HeliFocus()
        {
            if (Hero && _bus != null && _bus.root != null)
                return _bus.root.position + Vector3.up * ManHitGap;
            return _motor != null ? _motor.transform.position + Vector3.up * 1.2f : _ringAt;
        }

        /// <summary>
        /// The door gun gets nothing while the job is not Live, after player death, or while _film
        /// is set. With Hero it shoots _motor only within 60 flat units of the helicopter,
        /// otherwise the bus roof.
        /// </summary>
        private Vector3? HeliMark()
        {
            if (_motor == null || !Live || SwingPlayerDamage.Dead || _film != null)
                return null;
            Vector3 him = _motor.transform.position + Vector3.up * 1.1f;
            if (!Hero)
                return him;
            if (_heli != null && Flat(him - _heli.Position) < 60f)
                return him;
            if (_bus != null && _bus.root != null)
                return SwingJobBusBody.World(_bus, new Vector3(0f, 3.45f, -1f));
            return null;
        }

        /// <summary>
        /// Called by the chopper when it goes down. It is ignored once the job is no longer Live.
        /// </summary>
        private void HeliDown(SwingStoryDamChopper c)
        {
            if (!Live)
                return;
            SwingJobs.Note("the helicopter is going down");
            if (Hero)
                SwingJobs.Speak("job_bus_radio_heli_down", "POLICE RADIO", "Helicopter's down. Keep the bus moving.");
        }

        private void StepRaidBars()
        {
            if (_raiders.Count == 0 && _goneRaiders.Count == 0)
                return;
            // Uses the replay's pose time while replaying, so light bars flash the same way.
            // Per-index offsets keep vehicles from flashing in step.
            float clock = SwingReplay.Replaying ? SwingReplay.PoseTime : Time.time;
            for (int i = 0; i < _raiders.Count; i++)
                Bars(_raiders[i], clock + 0.17f * i);
            for (int i = 0; i < _goneRaiders.Count; i++)
                Bars(_goneRaiders[i], clock + 0.23f * i);
        }

        private static void Bars(Raider r, float clock)
        {
            // && binds tighter than ||: this skips non-police raiders, or those with neither bar.
            if (!r.police || r.barRed == null && r.barBlue == null)
                return;
            SwingCopCars.Flash(r.barRed, r.barBlue, clock, true);
        }

        /// <summary>
        /// Ends the raid without deleting anything. Pacing raiders leave, and arriving ones that
        /// are not leaving stop and drop their men. All guns go off and every raider moves to
        /// _goneRaiders for RaidersEyes to remove later.
        /// </summary>
        private void RaidersOver()
        {
            foreach (Raider r in _raiders)
            {
                if (r.ride == Ride.Pace)
                    r.ride = Ride.Away;
                else if (r.ride == Ride.In && !r.leaving)
                {
                    r.ride = Ride.Stop;
                    r.aboard.Clear();
                }
                r.gun = false;
                _goneRaiders.Add(r);
            }
            _raiders.Clear();
            _owed.Clear();
            HeliAway();
        }

        /// <summary>
        /// Detaches the callbacks before escaping, so a downed or firing chopper no longer calls
        /// back into this job. It flies directly away from _motor, with a zero vector when there is
        /// no _motor, and is kept once in _goneHelis.
        /// </summary>
        private void HeliAway()
        {
            if (_heli == null)
                return;
            SwingStoryDamChopper c = _heli;
            _heli = null;
            c.doorGunAt = null;
            c.onDown = null;
            if (!c.Down)
            {
                Vector3 away = c.Position - (_motor != null ? _motor.transform.position : c.Position);
                c.Escape(away);
            }
            if (!_goneHelis.Contains(c))
                _goneHelis.Add(c);
        }

        /// <summary>
        /// Immediate teardown: deletes every raider's vehicle, releases all helicopters, and resets
        /// _boxS to NaN.
        /// </summary>
        private void RaidersNow()
        {
            foreach (Raider r in _raiders)
                ClearRaider(r);
            foreach (Raider r in _goneRaiders)
                ClearRaider(r);
            _raiders.Clear();
            _goneRaiders.Clear();
            _owed.Clear();
            if (_heli != null)
            {
                _heli.onDown = null;
                _heli.doorGunAt = null;
                _heli.Release();
                _heli = null;
            }
            foreach (SwingStoryDamChopper h in _goneHelis)
            {
                if (h != null)
                    h.Release();
            }
            _goneHelis.Clear();
            _boxS = float.NaN;
        }

        /// <summary>
        /// Destroys the engine audio, then the vehicle. A van marked driven is left in place, and
        /// so is a car for which HisCar is true. Car raiders lose their car reference in every
        /// case.
        /// </summary>
        private void ClearRaider(Raider r)
        {
            if (r.engine != null)
                Destroy(r.engine.gameObject);
            r.engine = null;
            if (r.truck)
            {
                SwingVan vv = r.van;
                if (vv == null || vv.driven)
                    return;
                if (vv.driver != null)
                    SwingCabCrew.Clear(vv.driver);
                vv.initialized = false;
                if (vv.bodywork && vv.Shell != null)
                    SwingCarDamage.Forget(vv.Shell);
                if (vv.root != null)
                    Destroy(vv.root.gameObject);
                r.van = null;
                return;
            }
            SwingCarJumps.Clear(r.block);
            SwingTraffic.Car cc = r.car;
            r.car = null;
            if (cc == null || cc.root == null || HisCar(cc) || SwingTraffic.Instance == null)
                return;
            SwingFidelityCar.SetSeatedDriverVisible(cc, false);
            SwingFidelityCar.SetSeatedPassengerVisible(cc, false);
            SwingTraffic.Instance.DespawnCar(cc);
        }

        /// <summary>
        /// Walks the lists backward so RemoveAt keeps the indices valid. A gone raider is kept
        /// while its root is active and seen as drawn, its van is driven, or HisCar holds for its
        /// car. Helicopters are dropped when null or Gone, and released when airborne and unseen.
        /// Downed ones stay until Gone.
        /// </summary>
        private void RaidersEyes()
        {
            for (int i = _goneRaiders.Count - 1; i >= 0; i--)
            {
                Raider r = _goneRaiders[i];
                Transform rt = RootOf(r);
                bool keep = rt != null
                            && ((rt.gameObject.activeInHierarchy && SwingJobUnseen.SeenDrawn(rt))
                                || (r.van != null && r.van.driven) || HisCar(r.car));
                if (!keep)
                {
                    ClearRaider(r);
                    _goneRaiders.RemoveAt(i);
                }
            }
            for (int i = _goneHelis.Count - 1; i >= 0; i--)
            {
                SwingStoryDamChopper c = _goneHelis[i];
                if (c == null)
                    _goneHelis.RemoveAt(i);
                else if (c.Gone)
                    _goneHelis.RemoveAt(i);
                else if (!c.Down && !SwingJobUnseen.SeenDrawn(c.transform))
                {
                    c.Release();
                    _goneHelis.RemoveAt(i);
                }
            }
        }
    }
}
