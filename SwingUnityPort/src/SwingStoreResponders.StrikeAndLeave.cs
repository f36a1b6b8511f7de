/*
 * Handles responder vehicles, each held as a Truck in _trucks. StrikeAt throws trucks near a blast
 * point loose, pushing them away from an origin. KillAboard turns one truck into a dark, stranded,
 * burnt wreck and kills the people aboard. StartLeave marks a parked truck as leaving; Leave must
 * then run each frame with dt: a cruiser first backs out, then LeavePath builds a forward path
 * that Leave follows until the truck is hidden and marked gone. MakeCruiser builds a hidden
 * cruiser Truck, and BarLight gives it a point light that starts switched off.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoreResponders : MonoBehaviour
    {
        private sealed partial class Response
        {
            /// <summary>
            /// Returns how many trucks were thrown, or 0 when not live or there is no
            /// SwingLooseCars instance. Distance is measured in X and Z only, so height is ignored.
            /// </summary>
            public int StrikeAt(Vector3 pointSource, float radiusSource, Vector3 originSource, float force, float lift, float spinAdd, bool falloff)
            {
                if (!live || SwingLooseCars.Instance == null) return 0;
                int struck = 0;
                for (int i = 0; i < _trucks.Count; i++)
                {
                    Truck tr = _trucks[i];
                    SwingTraffic.Car car = tr.shell;
                    if (car == null || tr.root == null || tr.gone || !tr.root.gameObject.activeInHierarchy) continue;
                    // A car whose struckT is still positive is skipped, so setting it to 0.3 below
                    // stops a second hit until struckT is back to zero or below.
                    if (car.struckT > 0f || car == SwingCarFire.Exploding) continue;
                    Vector3 at = tr.root.position * U;
                    float px = at.x - pointSource.x;
                    float pz = at.z - pointSource.z;
                    float dist = Mathf.Sqrt(px * px + pz * pz);
                    if (dist > radiusSource) continue;
                    float ox = at.x - originSource.x;
                    float oz = at.z - originSource.z;
                    float len = Mathf.Sqrt(ox * ox + oz * oz);
                    // A truck sitting on the origin is pushed along the direction from the blast
                    // point instead. If it also sits on the point, len is 1 and ox and oz are near
                    // zero, so it gets almost no planar push, only lift and spin.
                    if (len < 0.0001f)
                    {
                        ox = px;
                        oz = pz;
                        len = dist < 0.0001f ? 1f : dist;
                    }
                    // With falloff, scale runs from 1 at the point to 0.4 at the rim. For example,
                    // dist at half the radius gives Lerp(0.4, 1, 0.5) = 0.7; without falloff it is
                    // 1.
                    float scale = falloff ? Mathf.Lerp(0.4f, 1f, 1f - Mathf.Clamp01(dist / radiusSource)) : 1f;
                    // Unbake and Sync come before the car is handed to SwingLooseCars, in the same
                    // order KillAboard uses.
                    Unbake(tr);
                    Sync(tr);
                    car.struckT = 0.3f;
                    // The planar impulse is the unit direction (ox, oz)/len times force*scale. For
                    // example, force 100 with scale 0.7 gives 70 along the away direction.
                    SwingLooseCars.GoLoose(car, ox / len * force * scale, oz / len * force * scale, spinAdd * scale, 1f, false);
                    // Lift is divided by MassRatio, so a car with a larger ratio rises less.
                    SwingLooseCars.AddLift(car, lift * scale / car.MassRatio);
                    SwingLooseCars.CapPlanar(car, 320f);
                    struck++;
                }
                return struck;
            }

            /// <summary>
            /// Returns false when not live, when car is null or when no truck matches. Otherwise it
            /// finishes the truck as a wreck and returns true.
            /// </summary>
            public bool KillAboard(SwingTraffic.Car car, Vector3 centre, bool his = false)
            {
                if (!live || car == null) return false;
                Truck tr = null;
                // A match on the truck's own shell is tried first. A second pass then looks for a
                // not-gone truck whose van's Shell is the car. Each loop stops once tr is set.
                for (int i = 0; i < _trucks.Count && tr == null; i++)
                {
                    if (_trucks[i].shell == car) tr = _trucks[i];
                }
                for (int i = 0; i < _trucks.Count && tr == null; i++)
                {
                    Truck other = _trucks[i];
                    if (other.van != null && other.van.Shell == car && !other.gone) tr = other;
                }
                if (tr == null || tr.root == null) return false;

                Unbake(tr);
                Sync(tr);
                // Every lamp group, the lamp note and the real light go off, and the siren and
                // motor audio objects are destroyed.
                tr.blown = tr.burnt = true;
                Glow(tr.flashA, tr.colA, false);
                Glow(tr.flashB, tr.colB, false);
                Glow(tr.flashC, tr.colC, false);
                Glow(tr.flashD, tr.colD, false);
                LitNote(tr, false);
                if (tr.light != null) tr.light.enabled = false;
                if (tr.siren != null)
                {
                    Object.Destroy(tr.siren.gameObject);
                    tr.siren = null;
                }
                if (tr.motor != null)
                {
                    Object.Destroy(tr.motor.gameObject);
                    tr.motor = null;
                }
                tr.motorClip = null;

                // Kills each hand seated in this truck who is not already dead. The seated driver
                // is left to the KillAtWheel block below.
                foreach (Hand h in _hands)
                {
                    if (h.car != tr || !h.inCar || h.dead) continue;
                    if (h == tr.wheel && tr.driverIn && tr.shell != null) continue;
                    h.dead = true;
                    h.talking = false;
                    h.crouch = 0f;
                    Debug.Log(Mark + h.name.ToLowerInvariant() + " killed in " + tr.name + " as it went up" + (his ? " (his fire)" : ""));
                    // When his is true, each death is reported with side Officer for a cruiser and
                    // Innocent otherwise. It is placed at the rider's frame if there is one, else
                    // at the truck root.
                    if (his)
                    {
                        SwingBystanders.ByHim(tr.kind == Kind.Cruiser ? SwingBystanders.Side.Officer : SwingBystanders.Side.Innocent, false, true, 1f, "innocent killed",
                            h.ride != null && h.ride.frame != null ? h.ride.frame.position : tr.root.position);
                    }
                    if (h.ride != null)
                    {
                        Vector3 at = h.ride.frame != null ? h.ride.frame.position : tr.root.position;
                        // The body is flung away from centre; if it sits on centre, it goes
                        // straight up instead.
                        Vector3 away = at - centre;
                        SwingCabCrew.Kill(h.ride, at, away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.up);
                        SwingTrafficOccupants.Char(h.ride.slump);
                    }
                }

                // The driver is killed only when still in and not already dead at the wheel. It
                // happens at the seated-driver transform, or one unit above the root when there is
                // none.
                if (tr.driverIn && !tr.wheelDead && tr.shell != null)
                {
                    Transform seat = SwingFidelityCar.SeatedDriverTransform(tr.shell);
                    Vector3 at = seat != null ? seat.position : tr.root.position + Vector3.up;
                    Vector3 away = at - centre;
                    away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.up;
                    KillAtWheel(tr, away, at, "killed at the wheel of " + tr.name + " as it went up");
                    if (his) SwingBystanders.ByHim(SwingBystanders.Side.Officer, false, true, 1f, "officer killed", at);
                }
                // The wreck stays where it lies: it is marked dark and stranded as burnt out.
                tr.dark = true;
                Strand(tr, "burnt out");
                Debug.Log(Mark + tr.name + " went up: a burnt-out wreck where it lies, its lamps out");
                return true;
            }

            private void StartLeave(Truck tr, string why)
            {
                // Only a parked truck that is not leaving, gone or stuck can start. Setting
                // leaving makes repeat calls do nothing.
                if (tr == null || tr.leaving || tr.gone || !tr.parked || tr.stuck) return;
                tr.leaving = true;
                tr.parked = false;
                tr.leaveT = 0f;
                // The truck stops being parked, so _blockersDirty is set.
                _blockersDirty = true;
                // Cruisers back out first and reach LeavePath later from Leave; other kinds get
                // their path now.
                tr.reverse = tr.kind == Kind.Cruiser;
                tr.leaveFrom = tr.root.position;
                tr.leaveYaw0 = tr.root.eulerAngles.y;
                // The final yaw faces along _ax times _dir, the direction the path runs.
                tr.leaveYaw1 = YawOf(_ax * _dir);
                if (tr.col != null) tr.col.enabled = false;
                if (!tr.reverse) LeavePath(tr);
                Debug.Log(Mark + tr.name + " pulls away (" + why + ")" + (store ? ", lights and no siren" : ", no lights, no siren"));
            }

            /// <summary>
            /// Builds the forward path in the road frame from Loc: an S-shaped Bezier from the
            /// current spot to the lane, then a straight tail. Both are resampled every 0.5 into
            /// tr.pts and tr.acc. It also resets the state that Leave's reverse branch used.
            /// </summary>
            private void LeavePath(Truck tr)
            {
                tr.reverse = false;
                tr.leaveT = 0f;
                tr.v = 0f;
                // The lane is _zNearOut when _dir equals _flow, else _zFar.
                float lane = _dir == _flow ? _zNearOut : _zFar;
                List<Vector2> path = new List<Vector2>(400);
                Vector2 from = Loc(tr.root.position);
                // The pull-out length starts at 16; Round can shorten it, but not below 6.
                float run = 16f;
                float half = tr.wid * 0.5f;

                // Pull the lane clear of an obstacle ahead and shorten the pull-out before it.
                void Round(Transform o, float oLen, float oWid)
                {
                    Vector3 fwd = o.forward;
                    Vector2 heading = new Vector2(Vector3.Dot(fwd, _ax), Vector3.Dot(fwd, _az));
                    // Takes the obstacle's footprint corners, using its heading projected onto _ax
                    // and _az, or (_dir, 0) when the heading is flat or vertical.
                    Corners(Loc(o.position), heading.sqrMagnitude > 0.0001f ? heading.normalized : new Vector2(_dir, 0f), oLen, oWid, _c4);
                    float minX = float.MaxValue;
                    float maxX = float.MinValue;
                    float minZ = float.MaxValue;
                    float maxZ = float.MinValue;
                    for (int k = 0; k < 4; k++)
                    {
                        minX = Mathf.Min(minX, _c4[k].x);
                        maxX = Mathf.Max(maxX, _c4[k].x);
                        minZ = Mathf.Min(minZ, _c4[k].y);
                        maxZ = Mathf.Max(maxZ, _c4[k].y);
                    }
                    // near is the signed distance from the start to the obstacle's nearer edge
                    // along the travel direction.
                    float near = (_dir > 0f ? minX : maxX) - from.x;
                    // Obstacles wholly behind the start or starting beyond RideDropOut are
                    // ignored.
                    if (((_dir > 0f ? maxX : minX) - from.x) * _dir <= 0f || near * _dir > RideDropOut) return;
                    // Obstacles outside the band between the start and the lane, widened by half
                    // the truck's width plus 0.3, are ignored.
                    if (maxZ < Mathf.Min(from.y, lane) - half - 0.3f || minZ > Mathf.Max(from.y, lane) + half + 0.3f) return;
                    // lane only ever decreases. For example, minZ 5 with half 1 caps it at 3.4.
                    lane = Mathf.Min(lane, minZ - 0.6f - half);
                    // The curve must end 0.6 plus half the truck's length before the obstacle. For
                    // example, near 14 and len 4 give run 11.4.
                    run = Mathf.Min(run, Mathf.Max(6f, near * _dir - tr.len * 0.5f - 0.6f));
                }

                // Only wrecked trucks, meaning stuck or thrown, active and not gone, are rounded,
                // and only while _anyWreck is set.
                for (int i = 0; _anyWreck && i < _trucks.Count; i++)
                {
                    Truck other = _trucks[i];
                    if (other == tr || !(other.stuck || other.thrown)) continue;
                    if (other.gone || other.root == null || !other.root.gameObject.activeSelf) continue;
                    Round(other.root, other.len, other.wid);
                }
                for (int i = 0, n = HisLeftCount; i < n; i++)
                {
                    Transform hisCar = HisLeft(i, out float hisLen, out float hisWid, out _);
                    if (hisCar != null) Round(hisCar, hisLen, hisWid);
                }

                Vector2 to = new Vector2(from.x + _dir * run, lane);
                // Inner control points sit 0.375 of run in from each end along _dir, so the curve
                // leaves and joins the lane parallel to the road. For example, run 16 gives pull
                // 6.
                float pull = run * 0.375f;
                for (int i = 0; i <= 24; i++)
                {
                    path.Add(Bez(from, from + new Vector2(_dir * pull, 0f), to - new Vector2(_dir * pull, 0f), to, i / 24f));
                }
                // The straight tail continues in 0.5 steps until it is RideDropOut from the start.
                float x = to.x + _dir * 0.5f;
                while (Mathf.Abs(x - from.x) < RideDropOut)
                {
                    path.Add(new Vector2(x, lane));
                    x += _dir * 0.5f;
                }
                Resample(path, 0.5f, tr.pts, tr.acc);
                // total is 0 when resampling produced no points.
                tr.total = tr.acc.Count > 0 ? tr.acc[tr.acc.Count - 1] : 0f;
                tr.s = 0f;
                tr.motorClip = "car_eng_low_on";
                // The old motor object is destroyed before the new loop is made, so only one
                // exists.
                if (tr.motor != null)
                {
                    Object.Destroy(tr.motor.gameObject);
                    tr.motor = null;
                }
                tr.motor = Loop(tr.root, tr.motorClip, 5f, 140f, out tr.motorLp);
            }

            /// <summary>
            /// Reverse branch: over 3.2 s, eased by Smooth, the truck backs 4.2 along its start
            /// heading and drifts 0.9 along minus _az. The drift goes with k squared, so it comes
            /// late. Height is taken from RoadY.
            /// </summary>
            private void Leave(Truck tr, float dt)
            {
                tr.leaveT += dt;
                if (tr.reverse)
                {
                    float k = Smooth(tr.leaveT / 3.2f);
                    Vector3 fwd = Quaternion.Euler(0f, tr.leaveYaw0, 0f) * Vector3.forward;
                    Vector3 p = tr.leaveFrom - fwd * 4.2f * k - _az * 0.9f * k * k;
                    p.y = RoadY(p);
                    // tr.v is a triangle in time: zero at 0 and 3.2 s, peaking at 1.6 s.
                    tr.v = 1.8374999f * (1f - Mathf.Abs(2f * Mathf.Clamp01(tr.leaveT / 3.2f) - 1f));
                    tr.root.position = p;
                    tr.root.rotation = Quaternion.Euler(0f, Mathf.LerpAngle(tr.leaveYaw0, tr.leaveYaw1, k), 0f);
                    // Steering starts at 24 times the negated KerbSide and fades to zero as k
                    // reaches 1.
                    tr.steer = -KerbSide(tr) * 24f * (1f - k);
                    Wheels(tr, dt);
                    // Once leaveT reaches Brake, LeavePath switches to the forward mode, which
                    // resets leaveT.
                    if (tr.leaveT >= Brake) LeavePath(tr);
                    return;
                }

                // The target is 12, or 0 when something is in the way, a wreck is ahead or his car
                // is ahead. The look-ahead is v squared over SightWait plus 6, so it grows fast
                // with speed.
                float target = InTheWay(tr) || DeadAhead(tr, tr.v * tr.v / SightWait + 6f, out _) >= 0f ? 0f : 12f;
                if (HisAhead(tr, tr.v * tr.v / SightWait + 6f, out _) >= 0f) target = 0f;
                // tr.v rises at 2.4 per second and falls at 7 per second, so going from 0 to 12
                // takes 5 s.
                tr.v = Mathf.MoveTowards(tr.v, target, (target > tr.v ? 2.4f : 7f) * dt);
                tr.s = Mathf.Min(tr.total, tr.s + tr.v * dt);
                float decel = (tr.lastV - tr.v) / dt;
                tr.lastV = tr.v;
                PlaceOnPath(tr, dt, decel);
                // The truck is gone once it is past 90 on the path and out of sight, within 0.5 of
                // the path end, or 45 s into the forward phase, since LeavePath reset leaveT.
                if ((tr.s > 90f && !InSight(tr.root.position + Vector3.up)) || tr.s >= tr.total - 0.5f || tr.leaveT > 45f)
                {
                    tr.gone = true;
                    tr.root.gameObject.SetActive(false);
                    if (tr.motor != null)
                    {
                        Object.Destroy(tr.motor.gameObject);
                        tr.motor = null;
                    }
                    Debug.Log(Mark + tr.name + " gone" + tr.goneNote);
                }
            }

            /// <summary>
            /// Wraps a marked cruiser from SwingCopCars in a Truck. Size comes from the shell's
            /// kind divided by U. The cruiser starts hidden and is added to _trucks.
            /// </summary>
            private Truck MakeCruiser(int i)
            {
                Truck tr = new Truck
                {
                    kind = Kind.Cruiser,
                    name = "cruiser " + i,
                    speed = PoliceSpeed,
                    rate = 1.55f,
                    phase = Random.value
                };
                SwingCopCars.Cruiser body = SwingCopCars.NewCruiser(_root, "Responders cruiser " + i + "~nomerge", i + 1, SwingCopCars.Model.Marked);
                tr.root = body.root;
                tr.shell = body.shell;
                SwingTraffic.Kind spec = tr.shell.kind;
                tr.cabinShown = false;
                tr.driverShown = false;
                tr.len = spec.l / U;
                tr.wid = spec.w / U;
                tr.tall = 1.7562131f;
                tr.wheelR = SirenPeak;
                tr.wheelBase = 2.9f;
                tr.col = tr.root.GetComponent<BoxCollider>();
                if (tr.col != null) tr.col.enabled = false;

                Renderer red = body.barRed != null ? body.barRed.GetComponent<Renderer>() : null;
                Renderer blue = body.barBlue != null ? body.barBlue.GetComponent<Renderer>() : null;
                // flashA and flashC stay null when the bar renderer is missing; flashB and flashD
                // are not set here.
                tr.flashA = red != null ? new[] { red } : null;
                tr.colA = Red;
                tr.flashC = blue != null ? new[] { blue } : null;
                tr.colC = Blue;
                List<Renderer> lamps = new List<Renderer>(2);
                if (red != null) lamps.Add(red);
                if (blue != null) lamps.Add(blue);
                tr.barLamps = lamps.ToArray();

                Transform visual = tr.root.Find("driverFidelityRoot/driverFidelityVisual");
                if (visual != null)
                {
                    // Only the rear door hinges, slots 2 and 3, are looked up here.
                    tr.doors[2] = visual.Find("driverDoorRearLeftHinge");
                    tr.doors[3] = visual.Find("driverDoorRearRightHinge");
                    Transform exterior = visual.Find("driverExterior");
                    if (exterior != null)
                    {
                        foreach (Transform part in exterior)
                        {
                            // Each wheel's spin child is baked on its own and kept for turning,
                            // and front wheels are also kept for steering.
                            if (part.name != "wheelFront" && part.name != "wheelRear") continue;
                            Transform spin = part.Find("spin");
                            if (spin != null)
                            {
                                tr.spin.Add(spin);
                                Bake(spin, null, null, null);
                            }
                            if (part.name == "wheelFront") tr.steerers.Add(part);
                        }
                    }
                }
                // Left doors get sign +1 and right doors -1. All four open to 62. The step-out
                // points sit half a unit outside the body, 0.45 forward for front doors and 0.75
                // back for rear doors.
                tr.doorSign[0] = 1f;
                tr.doorSign[1] = -1f;
                tr.doorSign[2] = 1f;
                tr.doorSign[3] = -1f;
                for (int d = 0; d < 4; d++) tr.doorMax[d] = 62f;
                float side = tr.wid * 0.5f + 0.5f;
                tr.doorOut[0] = new Vector3(-side, 0f, 0.45f);
                tr.doorOut[1] = new Vector3(side, 0f, 0.45f);
                tr.doorOut[2] = new Vector3(-side, 0f, -0.75f);
                tr.doorOut[3] = new Vector3(side, 0f, -0.75f);

                tr.unbaked = new List<MeshRenderer>(64);
                tr.baked = new List<GameObject>(MaxRiding);
                // The predicate matches the doors, cabin, wheels, bar, contact shadow and
                // responder lights. The count Bake returns is logged as static meshes.
                int meshes = Bake(tr.root, t =>
                    t.name.StartsWith("driverDoor") || t.name == "driverCabin" || t.name == "wheelFront" || t.name == "wheelRear" ||
                    t.name.StartsWith("policeBar") || t.name == "ContactShadow" || t.name.StartsWith("Responders light"),
                    tr.unbaked, tr.baked);
                // Only cruiser 1 gets a real bar light.
                if (i == 1) tr.light = BarLight(tr.root, new Vector3(0f, 1.75f, PumpLevel));
                tr.root.gameObject.SetActive(false);
                _trucks.Add(tr);
                Debug.Log("[SWING] responders · cruiser " + i + " made (the city's body, " + meshes + " meshes for what doesn't move" +
                          (tr.light != null ? ", one real light on its bar" : "") + ")");
                return tr;
            }

            /// <summary>
            /// Adds a red point light as a child at the given local position, with no shadows. It
            /// starts disabled with intensity 0, so it gives no light until other code turns it on.
            /// </summary>
            private Light BarLight(Transform on, Vector3 local)
            {
                GameObject go = new GameObject("Responders light~nomerge");
                go.transform.SetParent(on, false);
                go.transform.localPosition = local;
                Light light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.range = AmbulanceSpeed;
                light.intensity = 0f;
                light.color = Red;
                light.shadows = LightShadows.None;
                light.renderMode = LightRenderMode.Auto;
                light.enabled = false;
                return light;
            }
        }
    }
}
