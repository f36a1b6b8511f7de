using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoreResponders : MonoBehaviour
    {
        static SwingStoreResponders()
        {
            // The three store voices (0 the captain, 1 the nozzle, 2 the pump), each with a tier
            // of lines per Phase(): 0 arriving, 1 working, 2 over with someone saved.
            // chosen: every clip name and line
            Lines = new Line[][][]
            {
                new Line[][]
                {
                    new[] { new Line("store_captain_0a", "Keep back! Let us work."), new Line("store_captain_0b", "Anyone still inside?") },
                    new[] { new Line("store_captain_1a", "Get water on that door!"), new Line("store_captain_1b", "Stay clear of the front.") },
                    new[] { new Line("store_captain_2a", "Good work getting them out."), new Line("store_captain_2b", "We'll take it from here.") },
                },
                new Line[][]
                {
                    new[] { new Line("store_nozzle_0a", "Charging the line!"), new Line("store_nozzle_0b", "Move, coming through!") },
                    new[] { new Line("store_nozzle_1a", "It's spreading to the back!"), new Line("store_nozzle_1b", "Knocking it down!") },
                    new[] { new Line("store_nozzle_2a", "Almost out."), new Line("store_nozzle_2b", "Nice save back there.") },
                },
                new Line[][]
                {
                    new[] { new Line("store_pump_0a", "Pump's up!"), new Line("store_pump_0b", "Hooking the hydrant!") },
                    new[] { new Line("store_pump_1a", "Pressure's holding."), new Line("store_pump_1b", "Watch the hose!") },
                    new[] { new Line("store_pump_2a", "That was close."), new Line("store_pump_2b", "Everyone's out.") },
                },
            };
        }

        /// <summary>
        /// A crouch written as joint angles (degrees), turned into the body's Pose (feet, knee
        /// poles and torso in the rig's frame) by working the legs down from the hips.
        /// </summary>
        private struct Crouch
        {
            public float bodyRx, headRx, hipR, kneeR, hipL, kneeL;
            public float armRL, elbowRL, armR_out, armR_fwd, elbowRR;
            public float armLL, elbowLL, armL_out, armL_fwd, elbowLR;

            public static implicit operator Pose(Crouch c)
            {
                float up = LegUpper / U, low = LegLower / U;
                // A negative hip angle swings the thigh forward; the knee bends the shin back
                // from the thigh's line.
                Vector2 Leg(float hip, float knee)
                {
                    float t = -hip * Mathf.Deg2Rad, s = (-hip - knee) * Mathf.Deg2Rad;
                    return new Vector2(up * Mathf.Sin(t) + low * Mathf.Sin(s), up * Mathf.Cos(t) + low * Mathf.Cos(s));
                }
                Vector2 l = Leg(c.hipL, c.kneeL), r = Leg(c.hipR, c.kneeR);
                // Both feet stay on the ground (the ankle 0.08 m up); the hips sit on the shorter
                // drop, so the other knee gives. The root bone is taken at hip height (chosen).
                float hipY = 0.08f + Mathf.Min(l.y, r.y);
                return new Pose
                {
                    torso = new Vector3(0f, hipY, 0f),
                    torsoRot = new Vector3(c.bodyRx, 0f, 0f),
                    spine = -c.headRx * 0.5f,
                    footL = new Vector3(-0.12f, 0.08f, l.x),
                    footR = new Vector3(0.12f, 0.08f, r.x),
                    footRotL = Vector3.zero,
                    footRotR = Vector3.zero,
                    kneeL = new Vector3(-0.1f, 0.3f, 1f),
                    kneeR = new Vector3(0.1f, 0.3f, 1f),
                };
            }
        }

        private sealed partial class Response
        {
            /// <summary>Where the crew turn to look: the store's front, or the fire in the city.</summary>
            Vector3 StoreLook => store && SwingJewelryStore.Ready ? SwingJewelryStore.Door + Vector3.up * 1.6f : fireAt + Vector3.up * 1.6f;

            /// <summary>A round along a to b into a driver at the wheel of one of ours; true when one is hit.</summary>
            public bool ShootAboard(Vector3 a, Vector3 b, Vector3 vel, float holeScale, out bool killed, bool his = true)
            {
                killed = false;
                if (!live) return false;
                for (int i = 0; i < _trucks.Count; i++)
                {
                    Truck tr = _trucks[i];
                    if (tr.shell == null || tr.gone || tr.root == null || !tr.spawned || !tr.driverIn || tr.wheelDead) continue;
                    if (!SwingTrafficOccupants.Shoot(tr.shell, a, b, vel, holeScale, out _, out killed)) continue;
                    if (killed)
                    {
                        Transform seat = SwingFidelityCar.SeatedDriverTransform(tr.shell);
                        Vector3 at = seat != null ? seat.position : tr.root.position + Vector3.up;
                        KillAtWheel(tr, vel.sqrMagnitude > 1e-6f ? vel.normalized : Vector3.up, at, "shot dead at the wheel of " + tr.name);
                        if (his) SwingBystanders.ByHim(SwingBystanders.Side.Officer, false, true, 1f, "officer killed", at);
                    }
                    return true;
                }
                return false;
            }

            /// <summary>Offers each of our cars on the street as the nearest shell to (x, z), city units.</summary>
            public void ShellNear(float x, float z, float pad, SwingTraffic.Car skip, ref SwingTraffic.Car best, ref float bd)
            {
                if (!live) return;
                for (int i = 0; i < _trucks.Count; i++)
                {
                    Truck tr = _trucks[i];
                    SwingTraffic.Car c = tr.shell;
                    if (c == null || c == skip || tr.gone || !tr.spawned || tr.root == null || !tr.root.gameObject.activeInHierarchy) continue;
                    Vector3 uc = tr.root.position * U;
                    float reach = Mathf.Max(c.kind.w, c.kind.l) * 0.5f + pad;
                    float dx = uc.x - x, dz = uc.z - z, d = dx * dx + dz * dz;
                    if (d < reach * reach && d < bd) { bd = d; best = c; }
                }
            }

            /// <summary>Adds the shells of our cars that are out on the street.</summary>
            public void Shells(List<SwingTraffic.Car> into)
            {
                if (!live) return;
                for (int i = 0; i < _trucks.Count; i++)
                {
                    Truck tr = _trucks[i];
                    if (tr.shell != null && !tr.gone && tr.spawned && tr.root != null && tr.root.gameObject.activeInHierarchy) into.Add(tr.shell);
                }
            }

            /// <summary>The van sank or went out of reach: the truck is gone from the scene.</summary>
            void PutAway(Truck tr, string why)
            {
                tr.gone = true;
                tr.parked = tr.leaving = false;
                if (tr.siren != null) { Object.Destroy(tr.siren.gameObject); tr.siren = null; }
                if (tr.motor != null) { Object.Destroy(tr.motor.gameObject); tr.motor = null; }
                tr.motorClip = null;
                DarkLamps(tr);
                if (tr.root != null) tr.root.gameObject.SetActive(false);
                _blockersDirty = true;
                Debug.Log(Mark + tr.name + " " + why);
            }

            /// <summary>The truck can't drive any more: it stays where it comes to rest, a wreck in the road.</summary>
            void Strand(Truck tr, string why)
            {
                bool was = tr.stuck;
                tr.stuck = true;
                tr.stuckWhy = why;
                _anyWreck = true;
                _blockersDirty = true;
                if (tr.siren != null) { Object.Destroy(tr.siren.gameObject); tr.siren = null; }
                if (tr.dark) DarkLamps(tr);
                if (!was) Debug.Log(Mark + tr.name + " stranded: " + why);
            }

            /// <summary>Brings the truck to a stop where it is and marks it parked; why is null on its own spot.</summary>
            void Park(Truck tr, string why)
            {
                tr.parked = true;
                tr.leaving = tr.reverse = false;
                tr.v = tr.lastV = 0f;
                tr.parkedAt = _t;
                // The body settles on its springs for 1.5 s after it stops.
                tr.settleUntil = _t + 1.5f;
                tr.parkSteer = tr.steer;
                _blockersDirty = true;
                if (tr.col != null) tr.col.enabled = true;
                if (tr.shell != null)
                {
                    tr.shell.parked = true;
                    tr.shell.vel = tr.shell.speed = 0f;
                }
                Sync(tr);
                Debug.Log(Mark + tr.name + " parked " + (why ?? "on its spot"));
            }

            /// <summary>The truck's flashers and bar light go dark.</summary>
            void DarkLamps(Truck tr)
            {
                Glow(tr.flashA, tr.colA, false);
                Glow(tr.flashB, tr.colB, false);
                Glow(tr.flashC, tr.colC, false);
                Glow(tr.flashD, tr.colD, false);
                if (tr.light != null) tr.light.enabled = false;
                LitNote(tr, false);
            }

            /// <summary>Notes when the truck's lamps go on or off, so a replay can show them as they were.</summary>
            void LitNote(Truck tr, bool on)
            {
                int n = tr.litOn.Count;
                if (n > 0 && tr.litOn[n - 1] == on) return;
                if (n == 0 && !on) return;
                tr.litAt.Add(_t);
                tr.litOn.Add(on);
            }

            /// <summary>Whether the truck's lamps were on at time t of this response.</summary>
            static bool LitAt(Truck tr, float t)
            {
                bool on = false;
                for (int i = 0; i < tr.litAt.Count && tr.litAt[i] <= t; i++) on = tr.litOn[i];
                return on;
            }

            /// <summary>The lamp bars' strobe, the two pairs half a cycle apart, and the one real light with them.</summary>
            void Flash(Truck tr)
            {
                bool lit = tr.spawned && !tr.dark && !tr.burnt && (store || !tr.leaving);
                LitNote(tr, lit);
                float w = Mathf.Repeat(_t * tr.rate + tr.phase, 1f);
                bool a = lit && Strobe(w), b = lit && Strobe(Mathf.Repeat(w + 0.5f, 1f));
                Glow(tr.flashA, tr.colA, a);
                Glow(tr.flashB, tr.colB, lit && Strobe(Mathf.Repeat(w + 0.25f, 1f)));
                Glow(tr.flashC, tr.colC, b);
                Glow(tr.flashD, tr.colD, lit && Strobe(Mathf.Repeat(w + 0.75f, 1f)));
                if (tr.light != null)
                {
                    tr.light.enabled = lit;
                    // chosen: 6 at a pulse, the colour of whichever side is lit.
                    tr.light.intensity = a || b ? 6f : 0f;
                    tr.light.color = a ? tr.colA : tr.colC;
                }
            }

            /// <summary>During a replay the clock stands still: the bars strobe on real time, lit as they last were.</summary>
            void FlashReplay()
            {
                float w0 = Time.unscaledTime;
                for (int i = 0; i < _trucks.Count; i++)
                {
                    Truck tr = _trucks[i];
                    if (tr.root == null || !tr.spawned || tr.gone) continue;
                    bool lit = LitAt(tr, _t);
                    float w = Mathf.Repeat(w0 * tr.rate + tr.phase, 1f);
                    Glow(tr.flashA, tr.colA, lit && Strobe(w));
                    Glow(tr.flashB, tr.colB, lit && Strobe(Mathf.Repeat(w + 0.25f, 1f)));
                    Glow(tr.flashC, tr.colC, lit && Strobe(Mathf.Repeat(w + 0.5f, 1f)));
                    Glow(tr.flashD, tr.colD, lit && Strobe(Mathf.Repeat(w + 0.75f, 1f)));
                }
                _barsPosed = true;
            }

            /// <summary>After a replay: the bars go dark till the next Flash lights them as they are now.</summary>
            void BarsBack()
            {
                for (int i = 0; i < _trucks.Count; i++)
                {
                    Truck tr = _trucks[i];
                    Glow(tr.flashA, tr.colA, false);
                    Glow(tr.flashB, tr.colB, false);
                    Glow(tr.flashC, tr.colC, false);
                    Glow(tr.flashD, tr.colD, false);
                }
                _barsPosed = false;
            }

            /// <summary>A looping sound on 'on' with a low-pass for muffling; null when the clip is missing.</summary>
            AudioSource Loop(Transform on, string clip, float near, float far, out AudioLowPassFilter lp)
            {
                lp = null;
                AudioClip c = SwingSfx.Clip(clip);
                if (on == null || c == null) return null;
                var go = new GameObject("Loop " + clip);
                go.transform.SetParent(on, false);
                go.transform.localPosition = Vector3.up;
                var s = go.AddComponent<AudioSource>();
                s.clip = c;
                s.loop = true;
                s.spatialBlend = 1f;
                s.minDistance = near;
                s.maxDistance = far;
                lp = go.AddComponent<AudioLowPassFilter>();
                lp.cutoffFrequency = 22000f;
                s.Play();
                return s;
            }

            /// <summary>The siren wails while it drives in and dies away once it stops; the motor follows the speed.</summary>
            void Sounds(Truck tr, float dt)
            {
                bool wail = tr.spawned && !tr.parked && !tr.leaving && !tr.stuck && !tr.dark && !tr.burnt;
                tr.sirenK = Mathf.MoveTowards(tr.sirenK, wail ? 1f : 0f, (wail ? 0.8f : 0.35f) * dt);
                if (tr.siren != null)
                {
                    tr.siren.volume = tr.sirenK;
                    if (tr.sirenK <= 0f && tr.siren.isPlaying) tr.siren.Stop();
                    else if (tr.sirenK > 0f && !tr.siren.isPlaying) tr.siren.Play();
                }
                if (tr.motor != null)
                {
                    float k = Mathf.Clamp01(Mathf.Abs(tr.v) / Mathf.Max(1f, tr.speed));
                    tr.motor.pitch = 0.75f + 0.6f * k;
                    tr.motor.volume = 0.35f + 0.4f * k;
                }
            }

            /// <summary>From inside the store, everything out on the street is heard through the walls.</summary>
            void Muffle(float dt)
            {
                Camera cam = Cam != null ? Cam : Camera.main;
                bool inside = store && cam != null && SwingJewelryStore.Ready && SwingJewelryStore.Holds(cam.transform.position);
                _muffle = Mathf.MoveTowards(_muffle, inside ? 1f : 0f, dt * 2f);
                float cut = Mathf.Lerp(22000f, 1100f, _muffle);
                for (int i = 0; i < _trucks.Count; i++)
                {
                    Truck tr = _trucks[i];
                    if (tr.sirenLp != null) tr.sirenLp.cutoffFrequency = cut;
                    if (tr.motorLp != null) tr.motorLp.cutoffFrequency = cut;
                }
                if (_hoseLp != null) _hoseLp.cutoffFrequency = cut;
            }

            /// <summary>The truck at distance s along its path, turned along it, leaning to the braking and the turn.</summary>
            void PlaceOnPath(Truck tr, float dt, float jerk)
            {
                if (tr.pts.Count == 0 || tr.root == null) return;
                Vector3 p = Along(tr.pts, tr.acc, tr.s);
                Vector3 d = Along(tr.pts, tr.acc, tr.s + Mathf.Max(1f, tr.wheelBase)) - p;
                d.y = 0f;
                float was = tr.root.eulerAngles.y;
                float yaw = d.sqrMagnitude > 1e-6f ? YawOf(d) : was;
                tr.root.position = p;
                tr.root.rotation = Quaternion.Euler(0f, yaw, 0f);
                float turn = Mathf.DeltaAngle(was, yaw) * Mathf.Deg2Rad / Mathf.Max(dt, 1e-4f);
                // Bicycle steering: the front wheels' angle for this turn rate at this speed.
                tr.steer = Mathf.Clamp(Mathf.Atan(tr.wheelBase * turn / Mathf.Max(tr.v, 0.5f)) * Mathf.Rad2Deg, -35f, 35f);
                Lean(tr, dt, Mathf.Clamp(jerk * 0.35f, -4f, 4f), Mathf.Clamp(-turn * tr.v * 0.6f, -5f, 5f));
                Wheels(tr, dt);
            }

            /// <summary>Spins the wheels with the speed and turns the front ones to the steer.</summary>
            static void Wheels(Truck tr, float dt)
            {
                float roll = tr.v * dt / Mathf.Max(0.1f, tr.wheelR) * Mathf.Rad2Deg;
                tr.spinA = Mathf.Repeat(tr.spinA + (tr.reverse ? -roll : roll), 360f);
                for (int i = 0; i < tr.spin.Count; i++)
                    if (tr.spin[i] != null) tr.spin[i].localRotation = Quaternion.Euler(tr.spinA, 0f, 0f);
                for (int i = 0; i < tr.steerers.Count; i++)
                    if (tr.steerers[i] != null) tr.steerers[i].localRotation = Quaternion.Euler(0f, tr.steer, 0f);
            }

            /// <summary>+1 when the kerb is on the truck's right, -1 on its left (before it's out: from its spot).</summary>
            float KerbSide(Truck tr)
            {
                Vector2 head, at;
                if (tr.spawned && tr.root != null)
                {
                    Vector3 f = tr.root.forward;
                    head = new Vector2(Vector3.Dot(f, _ax), Vector3.Dot(f, _az));
                    at = Loc(tr.root.position);
                }
                else
                {
                    head = tr.headL;
                    at = tr.spotL;
                }
                // The right of heading (x, z) is (z, -x); the kerb lies across at _zKerb.
                float side = -head.x * (_zKerb - at.y);
                return side >= 0f ? 1f : -1f;
            }

            /// <summary>Where someone stands at the given door, on the road.</summary>
            Vector3 DoorAt(Truck tr, int door)
            {
                if (tr == null || tr.root == null) return _o;
                return Ground(tr.root.TransformPoint(tr.doorOut[door]));
            }

            /// <summary>The way someone faces, stepping out of that door (degrees).</summary>
            static float DoorYaw(Truck tr, int door)
            {
                if (tr == null || tr.root == null) return 0f;
                float side = tr.doorOut[door].x >= 0f ? 1f : -1f;
                return YawOf(tr.root.right * side);
            }

            /// <summary>A step further out than the door, clear of where the taken car will swing.</summary>
            Vector3 ClearOfDoor(Truck tr, SwingTraffic.Car car, int door)
            {
                Transform frame = car != null && car.root != null ? car.root : tr.root;
                float side = tr.doorOut[door].x >= 0f ? 1f : -1f;
                // chosen: 1.2 m more, a man's step and a half.
                return Ground(DoorAt(tr, door) + frame.right * side * 1.2f);
            }

            /// <summary>Opens the door; unless 'stay', it swings shut again after a while.</summary>
            void OpenDoor(Truck tr, int door, bool stay)
            {
                if (tr == null || door < 0 || door > 3) return;
                if (tr.openTo[door] < 1f && tr.open[door] < 0.05f && tr.root != null)
                    SwingSfx.Scene("car_door_open", DoorAt(tr, door) + Vector3.up, Quiet, 4f, 22000f);
                tr.openTo[door] = 1f;
                // chosen: 2.5 s to get clear before it's pushed to.
                tr.shutAt[door] = stay ? -1f : _t + 2.5f;
            }

            /// <summary>Swings each door toward where it's meant to be; shuts those whose time is up.</summary>
            void Doors(Truck tr, float dt)
            {
                for (int i = 0; i < 4; i++)
                {
                    if (tr.shutAt[i] >= 0f && _t >= tr.shutAt[i]) { tr.openTo[i] = 0f; tr.shutAt[i] = -1f; }
                    float was = tr.open[i];
                    // A full swing takes 0.4 s.
                    tr.open[i] = Mathf.MoveTowards(was, tr.openTo[i], dt * 2.5f);
                    if (tr.open[i] == was) continue;
                    float deg = tr.doorSign[i] * tr.doorMax[i] * Smooth(tr.open[i]);
                    if (tr.shell != null && i < 2) SwingFidelityCar.SetFrontDoorOpen(tr.shell, i == 0 ? -1f : 1f, Mathf.Abs(deg));
                    else if (tr.doors[i] != null) SwingFidelityCar.SwingDoor(tr.doors[i], Quaternion.Euler(0f, deg, 0f));
                    if (was > 0f && tr.open[i] <= 0f && tr.root != null)
                        SwingSfx.Scene("car_door_shut", tr.root.position + Vector3.up, Quiet, 4f, 22000f);
                }
            }

            /// <summary>Shows the driver at the wheel while there is one, and the cab once.</summary>
            static void Cabin(Truck tr)
            {
                if (tr.shell == null) return;
                if (!tr.cabinShown)
                {
                    SwingFidelityCar.SetCockpitVisible(tr.shell, true);
                    tr.cabinShown = true;
                }
                bool show = tr.driverIn;
                if (show != tr.driverShown)
                {
                    SwingFidelityCar.SetSeatedDriverVisible(tr.shell, show);
                    tr.driverShown = show;
                }
            }

            /// <summary>The driver is killed where he sits; the car rolls on to a stop with nobody at the wheel.</summary>
            void KillAtWheel(Truck tr, Vector3 away, Vector3 at, string why)
            {
                if (tr.wheelDead) return;
                tr.wheelDead = true;
                if (tr.wheel != null)
                {
                    tr.wheel.dead = true;
                    tr.wheel.talking = false;
                }
                SwingGore.RoundBlood(at, away, 1f, 0.5f, new Color(0.1f, 0.12f, 0.2f), false);
                if (!tr.parked && !tr.stuck)
                {
                    tr.stuck = true;
                    tr.stuckWhy = "nobody at the wheel";
                    _anyWreck = true;
                    _blockersDirty = true;
                }
                Debug.Log(Mark + why);
            }

            /// <summary>The dead still aboard are put out of the truck before it goes to someone else.</summary>
            void DeadOut(Truck tr)
            {
                foreach (Hand h in _hands)
                {
                    if (h.car != tr || !h.inCar || !h.dead) continue;
                    h.inCar = false;
                    if (h.ride != null && tr.root != null)
                    {
                        float side = tr.doorOut[h.door].x >= 0f ? 1f : -1f;
                        SwingCabCrew.ThrowOut(h.ride, Vector3.zero, Vector3.zero, tr.root.right * side);
                    }
                }
            }

            /// <summary>Turns the baked-together body back into its parts, so each can move with the shell.</summary>
            void Unbake(Truck tr)
            {
                if (tr.unbaked != null)
                    foreach (MeshRenderer mr in tr.unbaked)
                        if (mr != null) mr.enabled = true;
                if (tr.baked != null)
                    foreach (GameObject go in tr.baked)
                        if (go != null) Object.Destroy(go);
                tr.unbaked = null;
                tr.baked = null;
            }

            /// <summary>Puts the truck's shell or van record where its body now is, so the free body starts from there.</summary>
            void Sync(Truck tr)
            {
                if (tr.root == null) return;
                if (tr.van != null && tr.van.initialized) tr.van.SyncFromRoot();
                SwingTraffic.Car c = tr.shell;
                if (c == null) return;
                Vector3 p = tr.root.position * U;
                c.pos = c.alongZ ? p.z : p.x;
                c.lane = c.laneGoal = c.alongZ ? p.x : p.z;
                c.vel = c.speed = tr.v * U;
            }

            /// <summary>A car of ours with its own shell: alight, shot out, or knocked loose and coming to rest.</summary>
            void Harm(Truck tr, float dt)
            {
                SwingTraffic.Car c = tr.shell;
                if (!tr.burnt && SwingCarFire.Burning(c))
                {
                    tr.burnt = true;
                    if (tr.motor != null) { Object.Destroy(tr.motor.gameObject); tr.motor = null; }
                    tr.motorClip = null;
                    Strand(tr, "alight");
                }
                else if (!tr.stuck && SwingCarDamage.Dead_(c))
                    Strand(tr, "its engine shot out");
                if (c.loose && !tr.loose)
                {
                    tr.loose = tr.thrown = true;
                    _anyWreck = true;
                    _blockersDirty = true;
                    tr.parked = tr.leaving = tr.reverse = false;
                    tr.v = tr.lastV = 0f;
                    Unbake(tr);
                    Debug.Log(Mark + tr.name + " knocked loose");
                    if (tr == _engine) DropLine("knocked out of its place");
                }
                else if (!c.loose && tr.loose)
                {
                    tr.loose = false;
                    if (tr.root.up.y > 0.94f) SwingCarShadow.Settle(c);
                    Park(tr, "where it was knocked to");
                }
            }

            /// <summary>While the free body has it: wheels with its speed, the shadow under it, let go once at rest.</summary>
            void Adrift(Truck tr, float dt)
            {
                SwingTraffic.Car c = tr.shell;
                SwingLooseCars.ReadState(c, out Vector3 vel, out _);
                tr.v = new Vector2(vel.x, vel.z).magnitude / U;
                Wheels(tr, dt);
                SwingCarShadow.Hug(c, tr.root.position * U);
                // A second still on the ground and it's at rest.
                if (SwingLooseCars.Resting(c, 1f) && !SwingLooseCars.Airborne(c))
                {
                    SwingLooseCars.Release(c);
                    c.loose = false;
                    tr.v = 0f;
                }
            }

            /// <summary>The crew: out of the trucks in turn, each to their job, walking their marks.</summary>
            void People(float dt)
            {
                for (int i = 0; i < _hands.Count; i++)
                {
                    Hand h = _hands[i];
                    if (h.dead || h.home) continue;
                    if (h.inCar) { GetOut(h); continue; }
                    if (h.homeward) Homeward(h);
                    else if (h.with != null) Tend(h);
                    else if (!h.arresting)
                    {
                        switch (h.role)
                        {
                            case Role.Traffic: Traffic(h); break;
                            case Role.Tape: TapeMan(h); break;
                            case Role.Pump: PumpMan(h); break;
                            case Role.Captain: Captain(h); break;
                            case Role.Medic: Medic(h); break;
                            case Role.Layer: Layer(h); break;
                            case Role.Nozzle: Nozzle(h); break;
                            case Role.Perimeter: Post(h, _perimPost, YawOf(_perimOut)); break;
                            case Role.Backup: Post(h, _backup, YawOf(StoreLook - _backup)); break;
                            case Role.Radio:
                                // The radio man stays by his open door, facing the scene.
                                if (h.step == 1) { Face(h, YawOf(StoreLook - Feet(h))); h.step = 3; }
                                break;
                        }
                    }
                    Steer(h);
                    Crouch(h);
                }
            }

            /// <summary>Walks a hand to his post (step 2), and he's there (step 3).</summary>
            void Post(Hand h, Vector3 at, float yaw)
            {
                if (h.step == 1) { GoTo(h, at, yaw); h.step = 2; }
                else if (h.step == 2 && Arrived(h, 0.6f)) h.step = 3;
            }

            /// <summary>The layer walks the hose out along its route from the engine; the line's laid when he's at the end.</summary>
            void Layer(Hand h)
            {
                if (EngineAway || _route.Count < 2) return;
                if (h.step == 1)
                {
                    WalkMarks(h, _route, YawOf(_target - _feed));
                    h.step = 2;
                }
                else if (h.step == 2)
                {
                    // The line runs out as far along the route as he's got.
                    Vector3 f = Feet(h);
                    float best = float.MaxValue, at = 0f;
                    for (int i = 0; i < _route.Count; i++)
                    {
                        float d = (Flat(_route[i] - f)).sqrMagnitude;
                        if (d < best) { best = d; at = _routeAt[i]; }
                    }
                    _laid = Mathf.Max(_laid, at);
                    if (Arrived(h, 0.8f))
                    {
                        _laid = _routeLen;
                        LineLaid();
                        h.step = 3;
                    }
                }
            }

            /// <summary>The nozzle man waits off the line, takes the nozzle at its end once it's laid, and opens up once the water's through.</summary>
            void Nozzle(Hand h)
            {
                switch (h.step)
                {
                    case 1:
                        GoTo(h, _waitNozzle, YawOf(_target - _waitNozzle));
                        h.step = 2;
                        break;
                    case 2:
                        if (_lineLaid && Arrived(h, 0.8f)) { GoTo(h, _feed, YawOf(_target - _feed)); h.step = 3; }
                        break;
                    case 3:
                        if (Arrived(h, 0.8f)) { _nozzleHeld = true; h.step = 4; }
                        break;
                    case 4:
                        // Water once the charge has run the whole line.
                        if (_charged && _chargeFront >= _routeLen)
                        {
                            _waterOn = true;
                            _waterAt = _t;
                            h.step = 5;
                            Debug.Log(Mark + "water on the fire");
                        }
                        break;
                }
            }

            /// <summary>Keeps each seat's body riding with its truck.</summary>
            void Rides()
            {
                for (int i = 0; i < _hands.Count; i++)
                    if (_hands[i].ride != null && _hands[i].inCar) SwingCabCrew.Tick(_hands[i].ride);
            }

            /// <summary>The marks from one spot to another: a straight walk, a mark every 2.5 m, on the ground.</summary>
            List<Vector3> Route(Vector3 from, Vector3 to)
            {
                var marks = new List<Vector3>(8);
                Vector3 d = to - from;
                d.y = 0f;
                int n = Mathf.Max(1, Mathf.CeilToInt(d.magnitude / 2.5f));
                for (int i = 1; i < n; i++) marks.Add(Ground(from + d * ((float)i / n)));
                marks.Add(to);
                return marks;
            }

            /// <summary>The hose line is down from the engine to the nozzle.</summary>
            void LineLaid()
            {
                if (_lineLaid) return;
                _lineLaid = true;
                _laidAt = _t;
                Debug.Log(Mark + "the line's laid, " + _laid.ToString("0") + " m of it");
            }

            /// <summary>Whether he can see the truck.</summary>
            bool WreckSeen(Truck v) => v != null && v.root != null && InSight(v.root.position + Vector3.up);

            /// <summary>Whether he can see any of our wrecks.</summary>
            bool AnyWreckSeen()
            {
                for (int i = 0; i < _trucks.Count; i++)
                {
                    Truck v = _trucks[i];
                    if ((v.stuck || v.thrown) && !v.gone && v.root != null && v.root.gameObject.activeSelf && WreckSeen(v)) return true;
                }
                return false;
            }
        }
    }
}
