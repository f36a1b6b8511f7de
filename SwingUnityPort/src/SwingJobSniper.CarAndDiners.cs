/*
 * Drives the sniper job's getaway car, the parked ride near the nest, the posted guards and the
 * diners at the meet. MakeCar spawns a traffic shell and lays a route with SetRoute; each frame
 * DriveCar advances the distance _s along it, samples positions with OnRoute, and hands them to
 * PlaceCar, which writes the car back into the traffic fields. FleeRoute replaces the route with
 * an escape through the park and over its wall; it arms _hops, which PlaceCar turns into the jump
 * and the landing. OnRoute reads _along[i] beside _route[i], so the two lists must stay
 * index-aligned. Guards run through _hands between HireGuards and GuardsOver or GuardsNow, and
 * spare diners sit in _spareDiners until TakeDiner hands them out.
 */
namespace Swing.UnityPort
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using Rng = UnityEngine.Random;

    public sealed partial class SwingJobSniper : MonoBehaviour
    {
        /// <summary>
        /// Returns false, and changes nothing, when there is no traffic instance or the shell fails
        /// to spawn. The military side gets a near-black luxury body and any other side an olive
        /// SUV. The route laid here must hold at least one point, because _route[0] is read below.
        /// </summary>
        private bool MakeCar(List<Vector3> pts, float speed)
        {
            SwingTraffic t = SwingTraffic.Instance;
            if (t == null)
            {
                return false;
            }

            bool military = _side0 == SwingSides.Side.Military;
            SwingTraffic.Car c = t.SpawnShell(military ? "luxury" : "suv", military ? new Color(0.025f, 0.025f, 0.03f) : new Color(0.2f, 0.24f, 0.15f));
            if (c == null || c.root == null)
            {
                return false;
            }

            c.bway = true;
            c.parked = false;

            // Called before the wear baseline is read on the following lines.
            SwingCarDamage.Forget(c);

            SwingTrafficOccupants.NetSeat(c, 0, 0, 0, 0);

            _car = c;
            _seated = false;
            // Baseline for CarBeat, which stops the car once wear has risen by WearToStop since
            // this point.
            _wear0 = SwingCarDamage.Wear(c);
            // Passing false keeps every given point as a sharp waypoint; only FleeRoute rounds
            // corners.
            SetRoute(pts, false);
            _hops = false;
            _speed = speed;
            _side = _sideGoal = 0f;

            // Facing the way the route sets him running, so the very first frame
            // is already pointed right.
            Vector3 run = _route.Count > 1 ? _route[1] - _route[0] : Vector3.forward;
            // With fewer than two route points the car faces world forward.
            _carYaw = Yaw(run);
            c.root.gameObject.SetActive(true);
            // A dt of zero snaps the car into place and skips the wheel animation in PlaceCar.
            PlaceCar(_route[0], 0f);

            // Destroying any earlier source keeps repeated calls from leaving a second looping
            // engine.
            if (_engine != null)
            {
                Destroy(_engine.gameObject);
            }

            // A 3D looping source with linear fall-off from 10 to 160; PlaceCar then moves it with
            // the car and sets its pitch. It plays only if the clip loaded.
            _engine = new GameObject("His car's engine").AddComponent<AudioSource>();
            _engine.transform.SetParent(transform, false);
            _engine.clip = Resources.Load<AudioClip>("SFX/car_eng_mid_on_1");
            _engine.loop = true;
            _engine.spatialBlend = 1f;
            _engine.rolloffMode = AudioRolloffMode.Linear;
            _engine.minDistance = 10f;
            _engine.maxDistance = 160f;
            _engine.volume = 0.7f;
            _engine.dopplerLevel = 0.2f;
            _engine.transform.position = c.root.position;
            if (_engine.clip != null)
            {
                _engine.Play();
            }

            return true;
        }

        // The parked car he comes off, set down on the kerb near where he walks from.
        private void PutHisRide()
        {
            SwingTraffic t = SwingTraffic.Instance;
            // Nothing is laid when there is no traffic, no kerb spot, or the spot lies more than
            // 45 flat from _foot.
            if (t == null || !SwingDepot.KerbSpot(_foot, out Vector3 world, out float yaw, out bool alongZ, out float dir) || Flat(world - _foot) > 45f)
            {
                return;
            }

            if (_ride != null && _ride.root != null)
            {
                // The player is driving the old one: leave it be.
                if (SwingDriver.Active && SwingDriver.Instance != null && SwingDriver.Instance.Car == _ride)
                {
                    return;
                }

                // The old ride is kept only when traffic still lists it, it sits within 4 of the
                // new spot and it is not dead. If traffic still lists it otherwise, it is
                // despawned; if traffic no longer lists it, only the reference is dropped.
                bool still = false;
                foreach (SwingTraffic.Car other in t.Cars)
                {
                    if (other == _ride)
                    {
                        still = true;
                        break;
                    }
                }
                if (still && Flat(_ride.root.position - world) < 4f && !SwingCarDamage.Dead_(_ride))
                {
                    return;
                }

                if (still)
                {
                    t.DespawnCar(_ride);
                }
            }
            _ride = null;

            // Clear the spot before the car is laid, so nothing stands inside it.
            SwingSpotClear.Clear(world, yaw, RunPace, LaneClear, "the car under the sniper's nest", 0.8f);

            SwingTraffic.Car c = t.SpawnParkedShell("muscle", new Color(0.12f, 0.13f, 0.15f));
            if (c == null || c.root == null)
            {
                return;
            }

            c.root.SetPositionAndRotation(world, Quaternion.Euler(0f, yaw, 0f));
            c.parked = true;
            c.alongZ = alongZ;
            c.dir = dir;
            // Traffic units come from multiplying by U, and the car's axis decides which
            // coordinate is which: a car along Z at (3, 0, 10) gets pos 10·U and lane 3·U.
            c.pos = (alongZ ? world.z : world.x) * U;
            c.lane = (alongZ ? world.x : world.z) * U;
            c.laneGoal = c.lane;
            c.speed = 0f;
            c.vel = 0f;
            SwingCarDamage.Forget(c);

            c.root.gameObject.SetActive(true);

            _ride = c;
        }

        /// <summary>
        /// Nudge can insert detour points into the caller's own list before the waypoints are laid.
        /// With round set, each interior corner becomes seven samples of a quadratic curve; the
        /// first and last points are always kept as given. The drive distance _s starts again at
        /// zero.
        /// </summary>
        private void SetRoute(List<Vector3> pts, bool round)
        {
            _route.Clear();
            _along.Clear();
            Nudge(pts);

            for (int i = 0; i < pts.Count; i++)
            {
                if (!round || i == 0 || i == pts.Count - 1)
                {
                    Waypoint(pts[i]);
                    continue;
                }

                Vector3 a = pts[i] - pts[i - 1];
                Vector3 b = pts[i + 1] - pts[i];
                a.y = b.y = 0f;
                // The cut is at most 8 and at most 45% of each leg, so the curves at neighbouring
                // corners never overlap. Legs of 10 and 30 give min(8, 4.5, 13.5) = 4.5.
                float cut = Mathf.Min(8f, a.magnitude * 0.45f, b.magnitude * 0.45f);

                // Round the corner with a quadratic curve between the cut points.
                Vector3 inp = pts[i] - a.normalized * cut;
                Vector3 outp = pts[i] + b.normalized * cut;

                // k runs 0 to 6: u = 0 lands on the entry cut point and u = 1 on the exit.
                for (int k = 0; k <= 6; k++)
                {
                    float u = k / 6f;
                    Waypoint(Vector3.Lerp(Vector3.Lerp(inp, pts[i], u), Vector3.Lerp(pts[i], outp, u), u));
                }
            }

            _s = 0f;
        }

        /// <summary>
        /// Walks the legs from the last to the first, so a point inserted at at + 1 never shifts
        /// the index of any leg still to be checked. Only legs 2 to 20 long whose start lies in the
        /// park are tested, with a 0.95 sphere swept 1.4 above the start.
        /// </summary>
        private void Nudge(List<Vector3> pts)
        {
            for (int at = pts.Count - 2; at >= 1; at--)
            {
                Vector3 a = pts[at];
                Vector3 d = pts[at + 1] - a;
                d.y = 0f;
                float len = d.magnitude;
                if (len < 2f || len > 20f || !SwingCentralPark.IsParkWorld(a.x * U, a.z * U))
                {
                    continue;
                }

                Vector3 dir = d / len;
                Vector3 right = Vector3.Cross(Vector3.up, dir);
                RaycastHit hit;
                if (!Physics.SphereCast(a + Vector3.up * 1.4f, 0.95f, dir, out hit, len, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                // Hits on rigidbodies are skipped, so only static geometry adds a detour.
                if (hit.rigidbody != null)
                {
                    continue;
                }

                // A hit on the right (dot ≥ 0) sends the detour left, and the reverse.
                float side = Vector3.Dot(hit.point - a, right) >= 0f ? -1f : 1f;
                // The detour sits beside the hit, at least 0.5 from either end of the leg and
                // BodyFor out to the side.
                pts.Insert(at + 1, a + dir * Mathf.Clamp(Vector3.Dot(hit.point - a, dir), 0.5f, len - 0.5f) + right * side * BodyFor);
            }
        }

        /// <summary>
        /// _along holds cumulative distances, so its last entry is the whole route length; an empty
        /// route has length 0.
        /// </summary>
        private float RouteLength => _along.Count > 0 ? _along[_along.Count - 1] : 0f;

        /// <summary>
        /// Finds the first waypoint whose cumulative distance reaches s and interpolates within
        /// that leg. With _along = {0, 5, 12} and s = 8, leg 1–2 gives t = 3/7 ≈ 0.43. InverseLerp
        /// clamps, so s at or below 0 gives the first point, s beyond the end gives the last, and
        /// an empty route gives _o.
        /// </summary>
        private Vector3 OnRoute(float s)
        {
            if (_route.Count == 0)
            {
                return _o;
            }

            for (int i = 1; i < _route.Count; i++)
            {
                if (_along[i] >= s)
                {
                    return Vector3.Lerp(_route[i - 1], _route[i], Mathf.InverseLerp(_along[i - 1], _along[i], s));
                }
            }

            return _route[_route.Count - 1];
        }

        // The route a flee takes: round the park's loop to the nearest path out,
        // along that path to its end, over the wall and then through the blocks
        // beyond for as long as the road stays dry.
        private void FleeRoute()
        {
            if (_car == null || _car.root == null)
            {
                return;
            }

            Vector3 at = _car.root.position;
            List<Vector3> route = new List<Vector3> { at };
            float best = float.MaxValue;

            // Nearest loop point to the car on the ground plane; the loop is then followed from
            // here in _loopDir.
            int from = 0;
            for (int i = 0; i < _loop.Count; i++)
            {
                Vector2 d = _loop[i] - new Vector2(at.x, at.z);
                float k = d.sqrMagnitude;
                if (k < best)
                {
                    best = k;
                    from = i;
                }
            }

            List<List<Vector2>> paths = SwingCentralPark.ParkPaths;
            int useAhead = int.MaxValue;
            int useP = -1;
            int useI = 0;
            // Paths before index 2 are skipped. For each point on the others, the first loop step
            // ahead (starting at two) that comes within 6 of it (36 = 6²) is recorded. The a <
            // useAhead bound means only a nearer exit ahead replaces the one found.
            for (int pi = 2; pi < paths.Count; pi++)
            {
                for (int i = 0; i < paths[pi].Count; i++)
                {
                    Vector2 w = paths[pi][i] / U;
                    for (int a = 2; a < _loop.Count && a < useAhead; a++)
                    {
                        Vector2 d = _loop[LoopI(from + (_loopDir * a))] - w;
                        if (d.sqrMagnitude < 36f)
                        {
                            useAhead = a;
                            useP = pi;
                            useI = i;
                            break;
                        }
                    }
                }
            }

            // Bounds are in traffic units, so the car's x is scaled by U before it is compared
            // with the park's middle.
            SwingCentralPark.Bounds(out float x0, out float x1, out _, out _);
            float exitSide = at.x * U < (x0 + x1) * 0.5f ? -1f : 1f;
            float exitZ = at.z * U;

            // When an exit path was found, the route runs the loop up to that point, then along
            // the path toward whichever end is nearer by index. For a ten-point path entered at
            // index 3, the end is 0 and the route adds points 3, 2, 1 and then 0. The exit side
            // and z then come from that end.
            if (useP >= 0)
            {
                for (int a = 1; a <= useAhead; a++)
                {
                    route.Add(Ground(_loop[LoopI(from + (_loopDir * a))]));
                }

                List<Vector2> path = paths[useP];
                int end = useI < path.Count / 2 ? 0 : path.Count - 1;
                int step = end == 0 ? -1 : 1;
                for (int i = useI; i != end; i += step)
                {
                    route.Add(Ground(path[i] / U));
                }

                route.Add(Ground(path[end] / U));
                exitSide = path[end].x < (x0 + x1) * 0.5f ? -1f : 1f;
                exitZ = path[end].y;
            }

            // The wall line sits 2 inside the park edge on the exit side, in route units; PlaceCar
            // lifts the car as it crosses it.
            float wallX = (exitSide < 0f ? x0 + 2f : x1 - 2f) / U;
            _wallX = wallX;
            _hops = true;
            _scraped = false;

            float depth = SwingCityBoxes.CellX;
            float between = SwingCityBoxes.CellZ;
            // lane is 70 beyond the park edge on the exit side and keeps its sign: x1 + 70 on the
            // east, x0 − 70 on the west. farLane lies two cells further out and deep three.
            float lane = exitSide * ((exitSide < 0 ? -x0 : x1) + 70f);
            float farLane = lane + (exitSide * depth * 2f);
            float deep = lane + (exitSide * depth * 3f);

            // The exit, the avenue beyond, the far block and a zigzag through the
            // streets; each stretch is driven only as far as the road is dry.
            Vector2[] points =
            {
                new Vector2(lane, exitZ), new Vector2(lane, between * 1.5f), new Vector2(farLane, between * 1.5f),
                new Vector2(farLane, -between * 0.5f), new Vector2(farLane, -between * 2.5f),
                new Vector2(-lane, -between * 2.5f), new Vector2(-lane, -between * 0.5f),
                new Vector2(-deep, -between * 0.5f), new Vector2(-deep, between * 2.5f),
            };

            // Each leg is sampled in steps no longer than 40 and cut at its first sample that is
            // not dry. A 100-long leg is sampled at 33.3, 66.7 and 100; if the second sample is
            // wet, only the first is added and no further legs follow. If the very first sample is
            // wet, nothing of that leg is added.
            route.Add(Ground(points[0] / U));
            for (int i = 1; i < points.Length; i++)
            {
                Vector2 from2 = points[i - 1];
                Vector2 to = points[i];
                Vector2 d2 = to - from2;
                int steps = Mathf.CeilToInt(d2.magnitude / 40f);
                bool wholly = true;
                Vector2 prev = from2;
                for (int k = 1; k <= steps; k++)
                {
                    Vector2 s = Vector2.Lerp(from2, to, k / (float)steps);
                    if (!SwingRoads.Dry(s.x, s.y))
                    {
                        wholly = false;
                        break;
                    }

                    prev = s;
                }

                if (prev != from2)
                {
                    route.Add(Ground(prev / U));
                }

                if (!wholly)
                {
                    break;
                }
            }

            // Rounded, so the car takes the corners of the escape smoothly.
            SetRoute(route, true);
            _sideGoal = 0f;

            SwingSfx.Scene("car_skid", at, 1f, QuickSees, 22000f);
        }

        // Drive his car a frame along the route. Returns true once it has reached
        // the route's end; false when there is no car to drive or no route.
        private bool DriveCar(float dt, bool flee)
        {
            // Returns false for a missing or loose car and for a route of fewer than two points.
            if (_car == null || _car.root == null || _car.loose)
            {
                return false;
            }

            if (_route.Count < 2)
            {
                return false;
            }

            float left = RouteLength - _s;
            // Arriving, the target speed follows √(2·2.6·left), so the car eases to a stop at the
            // route's end; 10 left gives √52 + 0.3 ≈ 7.5, capped at ArriveSpeed. Fleeing always
            // aims for FleeSpeed.
            float want = flee ? FleeSpeed : Mathf.Min(ArriveSpeed, Mathf.Sqrt(5.2f * Mathf.Max(0f, left)) + 0.3f);
            if (flee)
            {
                _lookT -= dt;
                _honkT -= dt;

                // Every 0.15 seconds the car looks 6 to 11 ahead. Outside the park it takes the
                // first lane offset where CarAt finds nothing; inside the park, or when every
                // offset is blocked, it returns to the middle.
                if (_lookT <= 0f)
                {
                    _lookT = 0.15f;
                    Vector3 a = OnRoute(_s + 11f);
                    Vector3 d = a - OnRoute(_s + 6f);
                    d.y = 0f;
                    Vector3 right = d.sqrMagnitude > 0.0001f ? Vector3.Cross(Vector3.up, d.normalized) : Vector3.zero;
                    _sideGoal = 0f;
                    if (!SwingCentralPark.IsParkWorld(a.x * U, a.z * U))
                    {
                        // Weave to the first offset with no traffic in it.
                        foreach (float off in new[] { 0f, 2.4f, -2.4f, 4.8f, -4.8f })
                        {
                            Vector3 p = (a + (right * off)) * U;
                            bool clear = SwingTraffic.CarAt(p.x, p.z, _car, 4f) == null;
                            if (clear)
                            {
                                _sideGoal = off;
                                break;
                            }
                        }
                    }
                }

                // Slows by a fifth while more than 0.5 from the chosen offset.
                if (Mathf.Abs(_sideGoal - _side) > 0.5f)
                {
                    want *= 0.8f;
                }

                // Honks every 2.5 to 4 seconds, but only outside the park.
                if (_honkT <= 0f)
                {
                    _honkT = Rng.Range(2.5f, 4f);
                    if (!SwingCentralPark.IsParkWorld(_car.root.position.x * U, _car.root.position.z * U))
                    {
                        SwingTraffic.Honked(_car.root.position * U, _car.root.forward, _car);
                    }
                }
            }

            // Speed changes by up to 7 per second each second when fleeing and 4 when arriving; _s
            // never passes the route's end.
            _speed = Mathf.MoveTowards(_speed, want, dt * (flee ? 7f : 4f));
            _s = Mathf.Min(RouteLength, _s + (_speed * dt));
            _side = Mathf.MoveTowards(_side, _sideGoal, dt * 6f);

            Vector3 p0 = OnRoute(_s);
            // The heading comes from the points LaneClear ahead and behind, and the side offset is
            // applied across it. The yaw eases by 1 − e^(−9·dt) of the gap each frame, about 0.14
            // at 60 frames a second, whatever the frame rate.
            Vector3 dir = OnRoute(_s + LaneClear) - OnRoute(Mathf.Max(0f, _s - LaneClear));
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.0001f)
            {
                dir.Normalize();
                p0 += Vector3.Cross(Vector3.up, dir) * _side;
                _carYaw = Mathf.LerpAngle(_carYaw, Yaw(dir), 1f - Mathf.Exp(-dt * 9f));
            }

            PlaceCar(p0, dt);
            // Arrival counts once within 0.15 of the end.
            return _s >= RouteLength - 0.15f;
        }

        private void PlaceCar(Vector3 p, float dt)
        {
            SwingTraffic.Car c = _car;
            // Height always comes from the street surface, so the route's own y is ignored.
            p.y = SwingCityBoxes.StreetSurfaceHeightAt(p.x * U, p.z * U) / U;

            // Near the wall the car is lifted along a parabola, 1.05 at the wall line and zero at
            // a gap of 3.5 (3.5² = 12.25). The scrape fires once, within 0.6 of the wall. The
            // landing fires once the car is outside DriveClear after a scrape, and only then is
            // _hops cleared.
            if (_hops)
            {
                float gap = Mathf.Abs(p.x - _wallX);
                if (gap < DriveClear)
                {
                    p.y += 1.05f * (1f - ((gap * gap) / 12.25f));
                    if (!_scraped && gap < 0.6f)
                    {
                        _scraped = true;
                        SwingFire.Sparks(p, 22, DriveClear);
                        SwingSfx.Scene("car_scrape", p, 1f, QuickSees, 22000f);
                    }
                }
                else if (_scraped)
                {
                    SwingFire.Sparks(p + Vector3.up * 0.15f, 16, 3f);
                    SwingSfx.Scene("car_crunch", p, 0.7f, QuickSees, 22000f);
                    _hops = false;
                }
            }

            c.root.SetPositionAndRotation(p, Quaternion.Euler(0f, _carYaw, 0f));
            Vector3 fwd = c.root.forward;
            // The traffic axis is whichever of z and x dominates the car's facing, and dir is the
            // sign of that component.
            c.alongZ = Mathf.Abs(fwd.z) >= Mathf.Abs(fwd.x);
            c.dir = (c.alongZ ? fwd.z : fwd.x) >= 0f ? 1f : -1f;
            c.pos = (c.alongZ ? p.z : p.x) * U;
            c.lane = (c.alongZ ? p.x : p.z) * U;
            c.laneGoal = c.lane;

            // World units per second, as the traffic reads it.
            c.speed = _speed * U;
            c.vel = c.speed * c.dir;

            // Animation is skipped for the zero-dt placement used when the car is spawned.
            if (dt > 0f)
            {
                SwingFidelityCar.Animate(c, 0f, c.speed, 0f, dt);
            }

            _carLast = p;
            if (_engine != null)
            {
                _engine.transform.position = p;
                // Pitch runs from 0.6 at rest to 1.45 at FleeSpeed; Lerp clamps anything faster.
                // It also follows time scale, floored at 0.05.
                _engine.pitch = Mathf.Lerp(0.6f, 1.45f, _speed / FleeSpeed) * Mathf.Max(0.05f, Time.timeScale);
            }
        }

        // Puts the target in his car's driver's seat.
        private void SeatHim()
        {
            // Does nothing unless the target is aboard and the car has a seated-driver transform.
            if (_car == null || _car.root == null || !_targetAboard)
            {
                return;
            }

            Transform head = SwingFidelityCar.SeatedDriverTransform(_car);
            if (head == null)
            {
                return;
            }

            // An avatar that was hidden since it was last seated is dressed and shown again.
            if (_seated && head.gameObject.activeSelf)
            {
                return;
            }

            SwingBystanders.Outfit o = SwingBystanders.BystanderOutfit(0);
            bool military = _side0 == SwingSides.Side.Military;
            // Military and other sides get different body colours; the feet share one colour.
            o.chest = o.arms = o.pelvis = o.legs = military ? 0x2B2D31 : 0x4C5A3B;
            o.feet = 0x141416;
            SwingTrafficOccupants.DressAvatar(head, o);

            SwingFidelityCar.SetSeatedDriverVisible(_car, true);
            _seated = true;
        }

        /// <summary>
        /// Clears the flag even when the car is already gone.
        /// </summary>
        private void SeatEmpty()
        {
            if (_car != null && _car.root != null)
            {
                SwingFidelityCar.SetSeatedDriverVisible(_car, false);
            }

            _seated = false;
        }

        /// <summary>Where the front seat's head is.</summary>
        private Vector3 SeatPoint => _car.root.TransformPoint(new Vector3(-0.38f, 1.05f, 0.05f));

        /// <summary>
        /// True when the car is gone, loose or dead, has worn WearToStop since MakeCar, or the
        /// player is driving it.
        /// </summary>
        private bool CarBeat
        {
            get
            {
                return _car == null || _car.root == null || _car.loose || SwingCarDamage.Dead_(_car)
                    || SwingCarDamage.Wear(_car) - _wear0 >= WearToStop
                    || (SwingDriver.Active && SwingDriver.Instance != null && SwingDriver.Instance.Car == _car);
            }
        }

        // He coasts where the wheel let go, unless the player has taken the car over.
        private void CoastCar()
        {
            // The engine is stopped but kept; StrikeCar or the next MakeCar destroys it.
            if (_engine != null)
            {
                _engine.Stop();
            }

            if (_car == null || _car.root == null || _car.loose)
            {
                return;
            }

            if (SwingDriver.Active && SwingDriver.Instance != null && SwingDriver.Instance.Car == _car)
            {
                return;
            }

            // The car is handed off moving along its facing at its driven speed in traffic units,
            // flattened, with its yaw in radians.
            Vector3 o = _car.root.forward * _speed * U;
            SwingLooseCars.ReleaseDriverless(_car, new Vector3(o.x, 0f, o.z), 0f, _carYaw * Mathf.Deg2Rad);
        }

        // Whether the car is seen this frame, at its position and a little ahead
        // of and behind it.
        private bool CarSeen()
        {
            if (_car == null || _car.root == null)
            {
                return false;
            }

            // Three checks: the car's position and points 3 ahead of it and 3 behind it.
            Vector3 p = _car.root.position;
            Vector3 ahead = _car.root.forward * 3f;
            return SwingJobUnseen.Seen(p) || SwingJobUnseen.Seen(p + ahead) || SwingJobUnseen.Seen(p - ahead);
        }

        // Removes his car, unless the player is driving it.
        private void StrikeCar()
        {
            if (_engine != null)
            {
                Destroy(_engine.gameObject);
            }
            _engine = null;

            // The fields are cleared before the checks, so the job lets go of the car even when
            // the player keeps it.
            SwingTraffic.Car c = _car;
            _car = null;
            _seated = false;
            if (c == null || c.root == null || SwingTraffic.Instance == null)
            {
                return;
            }

            if (SwingDriver.Active && SwingDriver.Instance != null && SwingDriver.Instance.Car == c)
            {
                return;
            }

            SwingFidelityCar.SetSeatedDriverVisible(c, false);
            SwingTraffic.Instance.DespawnCar(c);
        }

        // Foot in metres, from the registry's ground frame.
        private static Vector3 Feet(Guard g) => g.o.anchor / U;

        // Chest in metres.
        private static Vector3 Body(Guard g) => (g.o.N != null && g.o.N.Length > 0 ? g.o.N[0].pos : g.o.anchor) / U;

        /// <summary>
        /// Atan2(x, z): 0° faces +z and 90° faces +x.
        /// </summary>
        private static float YawOf(Guard g) => Mathf.Atan2(g.o.forward.x, g.o.forward.z) * Mathf.Rad2Deg;

        /// <summary>
        /// A standing, living army man whose corpse has not been removed.
        /// </summary>
        private static bool Up(Guard g) => g != null && g.o != null && !g.down && !g.o.Dead && !g.o.corpseRemoved && g.o.armyMan;

        private static bool Fallen(Guard g) => g != null && g.o != null && g.down && g.o.Dead && !g.o.corpseRemoved;

        /// <summary>
        /// Hurt when out of the stand state, below full health by more than 0.01, or held. It reads
        /// g.o without a null check.
        /// </summary>
        private static bool Hurt(Guard g) => g.o.state != "stand" || g.o.health < g.o.maxHealth - 0.01f || SwingCombatWeb.HeldCountFor(g.o) > 0;

        // Fifteen metres and the sight cone's half angle.
        private static bool Sees(Guard g, Vector3 p)
        {
            // 225 = 15²; a spot within 0.1 of his feet counts as unseen too.
            Vector3 to = p - Feet(g);
            to.y = 0f;
            if (to.sqrMagnitude > 225f || to.sqrMagnitude < 0.01f)
            {
                return false;
            }

            return Mathf.Abs(Mathf.DeltaAngle(YawOf(g), Yaw(to))) < SightHalf;
        }

        /// <summary>
        /// The check runs until it succeeds once, then stays latched for that side; asking for a
        /// new side starts over.
        /// </summary>
        private void GuardsAhead(SwingSides.Side side)
        {
            if (side != _guardsAheadFor)
            {
                _guardsAheadFor = side;
                _guardsAhead = false;
            }

            if (_guardsAhead)
            {
                return;
            }

            try
            {
                _guardsAhead = _hands.Ahead(new[] { GuardLook(side) });
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                // After an exception the check is marked done, so it is not retried on every call.
                _guardsAhead = true;
            }
        }

        /// <summary>
        /// Adds the eyes component once; its callback reaches _hands only while the guards are on.
        /// </summary>
        private void GuardEyesOn()
        {
            if (_eyes == null)
            {
                _eyes = gameObject.AddComponent<SwingJobEyes>();
                _eyes.look = () => { if (_handsOn) { _hands.Eyes(); } };
            }
        }

        /// <summary>
        /// _hands is begun only once until GuardsNow turns it off again; each call also clears
        /// _guardsOver.
        /// </summary>
        private void HireGuards()
        {
            GuardEyesOn();
            if (!_handsOn)
            {
                _handsOn = true;
                _hands.Begin(!Hero, true);
            }

            _guardsOver = false;
            SwingArmyBodies.Look look = GuardLook(_side0);

            // One unit per posted guard; posts nobody could fill are dropped.
            List<Guard> take = new List<Guard>(1);
            foreach (Guard g in _guards)
            {
                // Only posted guards without an opponent are filled, so calling again does not
                // double a post.
                if (!g.posted || g.o != null)
                {
                    continue;
                }

                int unit = _hands.AddUnit("the sniper's guard " + g.post, new List<Vector3> { g.home }, g.yaw, look);
                SwingOpponent o = _hands.Next(unit, true, true, true);
                // Posts the roster cannot fill are collected and removed after the loop, since
                // removing from _guards while iterating it would throw.
                if (o == null)
                {
                    take.Add(g);
                    continue;
                }

                g.o = o;
                g.down = false;
                g.noticed = false;
                g.calm = false;
                // A walking guard faces his beat's end; any other guard faces 8 ahead of his post
                // along his yaw.
                Calm(g, g.walks ? g.beatTo : g.home + (Quaternion.Euler(0f, g.yaw, 0f) * Vector3.forward * 8f));
            }

            foreach (Guard g in take)
            {
                _guards.Remove(g);
            }

            Log(string.Format("the guards: {0} of the street's men in the {1}", _guards.Count, look == SwingArmyBodies.Look.Soldier ? "military's olive" : "crew's black") + (take.Count > 0 ? string.Format(", {0} post{1} unmanned: the roster had nobody to spare", take.Count, take.Count == 1 ? "" : "s") : ""));
        }

        // Points the guard at a spot and holds him calm, without reissuing the
        // hold while he already has it.
        private void Calm(Guard g, Vector3 at)
        {
            // The aim is refreshed on every call, 1.3 above the spot in traffic units, even when
            // the hold is not reissued.
            g.o.hunts = (at + (Vector3.up * 1.3f)) * U;
            if (g.calm && g.o.armyHold && g.o.armyEase)
            {
                return;
            }

            g.calm = true;
            _hands.Hold(g.o, true, true);
        }

        private void Loose(Guard g)
        {
            g.o.hunts = null;
            g.calm = false;
            _hands.Hold(g.o, false, false);
        }

        /// <summary>
        /// Calms him toward the spot, then sends him to it as a single waypoint.
        /// </summary>
        private void Beat(Guard g, Vector3 to)
        {
            Calm(g, to);
            _hands.Send(g.o, new[] { to }, 7.774f);
        }

        private void GuardsOver()
        {
            // Runs once per hire; GuardsNow clears the latch.
            if (!_handsOn || _guardsOver)
            {
                return;
            }

            _guardsOver = true;
            _hands.Over();
        }

        private bool GuardsLeft => _handsOn && !_hands.Empty;

        /// <summary>
        /// Ends the guards at once and clears both flags, so the next HireGuards starts them
        /// afresh.
        /// </summary>
        private void GuardsNow()
        {
            _hands.Now();
            _handsOn = false;
            _guardsOver = false;
        }

        private string MeetObjective => Hero
            ? "FIND THE LIEUTENANT  ·  GREY SUIT  ·  WHISKY  ·  WITH A WOMAN"
            : "FIND THE GENERAL  ·  UNIFORM  ·  WHISKY  ·  WITH A MAN IN A GREY SUIT";

        /// <summary>
        /// The speech key prefix, the speaker and the line all follow Hero.
        /// </summary>
        private void SayMeet(string what, string hero, string villain)
        {
            SwingJobs.Speak(
                (Hero ? "job_sniper_colonel_meet_" : "job_sniper_shark_meet_") + what,
                Hero ? "THE COLONEL" : "THE SHARK MAN",
                Hero ? hero : villain);
        }

        /// <summary>
        /// Returns eight looks in seat order; WomanAt and MeetNames follow the same indices. The
        /// last three, two guards and mc, are the same for both sides.
        /// </summary>
        private static SwingCharacterSkinData[] MeetLooks(SwingSides.Side side)
        {
            SwingCharacterSkinData InGrey(string skin)
            {
                SwingCharacterSkinData look = Dressed(1, skin, "#4C5A3B");
                look.headgear = 12; // cap
                look.medals = 1;
                return look;
            }

            SwingCharacterSkinData guardL = Dressed(25, "#E8C4A0", "#4F7099"), guardR = Dressed(42, "#C9A27E", "#E6E2D2"), mc = Dressed(34, "#E8C4A0", "#2B4970");
            if (side != SwingSides.Side.Shark)
            {
                return new[]
                {
                    Dressed(39, "#C9A27E", "#8E1F2C"),
                    Dressed(28, "#E0B898", "#76808A"),
                    Dressed(39, "#3E2A1E", "#C9A24A"),
                    Dressed(28, "#6B4A32", "#76808A"),
                    Dressed(28, "#E8C4A0", "#202737"),
                    guardL, guardR, mc,
                };
            }

            return new[]
            {
                Dressed(28, "#B97854", "#76808A"),
                InGrey("#8A5A3C"),
                Dressed(28, "#E8C4A0", "#76808A"),
                InGrey("#C9A27E"),
                Dressed(39, "#C9A27E", "#8E1F2C"),
                guardL, guardR, mc,
            };
        }

        /// <summary>
        /// The name index is clamped, so an index past MeetNames reuses its last name. The diner
        /// starts hidden and its notHisRound callback does nothing.
        /// </summary>
        private SwingActor MakeDiner(SwingCharacterSkinData look, int i)
        {
            SwingActor diner = _dress.Make(look, "The sniper's meet · " + MeetNames[Mathf.Clamp(i, 0, MeetNames.Length - 1)], _stand, 0f);
            diner.transform.SetParent(transform, true);
            diner.Show(false);
            diner.ghost = true;
            diner.keepHeight = true;
            diner.slowestSteps = 0.6f;
            diner.civilian = true;

            if (diner.Rig != null)
            {
                diner.Rig.postureLift = SwingSideJobs.Upright;
            }

            diner.notHisRound = (w, d, dist) => { };
            return diner;
        }

        /// <summary>
        /// A spare is handed out once and its slot emptied; without one, a diner is built on the
        /// spot from looks[i].
        /// </summary>
        private SwingActor TakeDiner(SwingCharacterSkinData[] looks, int i)
        {
            if (i < _spareDiners.Count && _spareDiners[i] != null)
            {
                SwingActor d = _spareDiners[i];
                _spareDiners[i] = null;
                return d;
            }

            return MakeDiner(looks[i], i);
        }

        // Builds one missing spare diner ahead of need; true when one was made.
        private bool PrepareDiner(SwingSides.Side side)
        {
            // Pads the list to eight slots so it can be indexed by seat.
            while (_spareDiners.Count < 8)
            {
                _spareDiners.Add(null);
            }

            // Builds at most one diner per call, and only for a seat whose _dressMeet entry passes
            // IsDressed. MeetLooks builds a fresh array each time.
            for (int i = 0; i < 8; i++)
            {
                if (_spareDiners[i] == null && IsDressed(_dressMeet[i]))
                {
                    _spareDiners[i] = MakeDiner(MeetLooks(side)[i], i);
                    return true;
                }
            }

            return false;
        }

        private void DropSpareDiners()
        {
            foreach (SwingActor d in _spareDiners)
            {
                if (d != null)
                {
                    Destroy(d.gameObject);
                }
            }

            // Clears the slots too, so the next PrepareDiner pads the list again.
            _spareDiners.Clear();
        }

        /// <summary>
        /// Seat indices that hold a woman, per side, matching MeetLooks' order.
        /// </summary>
        private static bool WomanAt(SwingSides.Side side, int i) =>
            side == SwingSides.Side.Shark ? i == 4 || i == 6 : i == 0 || i == 2 || i == 6;

        /// <summary>
        /// s picks the side of the table; the head sits 0.68 out per unit of s, and the chest
        /// ChairOut out.
        /// </summary>
        private Vector3 SeatHead(int ti, float s) => W(Tables[ti].x + (s * 0.68f), SeatedHead, Tables[ti].z);

        private Vector3 SeatChest(int ti, float s) => W(Tables[ti].x + (s * ChairOut), 0.98f, Tables[ti].z);

        // A seat is seen when both the head and the chest of whoever sits there are.
        private bool SeatSeen(Vector3 eye, int ti, float s) => Clear(eye, SeatHead(ti, s)) && Clear(eye, SeatChest(ti, s));

        /// <summary>
        /// Flat distance to the nearest avoided spot; 99 when there are none.
        /// </summary>
        private float AvoidFrom(float x, float z)
        {
            float best = 99f;
            foreach (Vector3 a in _avoid)
            {
                best = Mathf.Min(best, new Vector2(x - a.x, z - a.z).magnitude);
            }

            return best;
        }

        // Inside the room, off the tables, clear of the avoided spots by r and
        // off the two door spots at either end.
        private bool Standable(Vector3 l, float r)
        {
            // The room is x −9.3 to 9.3 and z 2.4 to 8.5.
            if (l.x < -9.3f || l.x > 9.3f || l.z < 2.4f || l.z > 8.5f)
            {
                return false;
            }

            foreach (Vector3 t in Tables)
            {
                // Each table blocks an ellipse with half-widths 1.25 in x and 0.8 in z. A point
                // 1.0 and 0.5 off gives 0.64 + 0.39 = 1.03 and is allowed.
                if (new Vector2((l.x - t.x) / 1.25f, (l.z - t.z) / 0.8f).sqrMagnitude < 1f)
                {
                    return false;
                }
            }

            foreach (Vector3 a in _avoid)
            {
                if (new Vector2(l.x - a.x, l.z - a.z).sqrMagnitude < r * r)
                {
                    return false;
                }
            }

            // A door square is 0.5 either side of x = ±9.7 at z = 4.2; with the room bounds, it
            // only removes the strip where |x| is 9.2 to 9.3.
            if (Mathf.Abs(Mathf.Abs(l.x) - 9.7f) < 0.5f && Mathf.Abs(l.z - 4.2f) < 0.5f)
            {
                return false;
            }

            return true;
        }
    }
}
