/*
 * Tracks how much load each car's door latches, door hinges and drive-unit mounts have taken, and
 * turns crossed thresholds into loose, hanging or torn-off doors and a shoved drive unit. Load,
 * Unlatch and Blast add load to a per-car Rig. RigOf builds that Rig the first time a car is hit
 * and stores it in a static dictionary. One persistent component, made after scene load, runs
 * Update each frame: it swings freed doors using the car's measured acceleration and drops rigs
 * whose car is gone or inactive. Door states only move forward; Forget closes the doors visually
 * and discards the rig.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed class SwingCarFixings : MonoBehaviour
    {
        /// <summary>
        /// Thresholds in accumulated load: a latch total at or above DoorLatch frees a Shut door,
        /// either hinge at or above DoorHinge makes it Hanging, and both hinges over DoorHinge tear
        /// it off. They are static, so changing one affects every car.
        /// </summary>
        public static float DoorLatch = 9f;
        public static float DoorHinge = 26f;
        public static float EngineMounts = 40f;
        public static float EngineTear = 110f;
        public static float RoofWelds = 70f;
        public static float LidHinges = 30f;
        /// <summary>
        /// DoorSwing scales the sideways sway in Swing. BlastLoad is the base load a blast adds to
        /// each door, and it is also compared against RoofWelds and LidHinges to decide roof and
        /// lid loss.
        /// </summary>
        public static float DoorSwing = 1f;
        public static float BlastLoad = 70f;
        /// <summary>
        /// Divisor that turns the designed body measurements in Points, Load and Blast into local
        /// metres.
        /// </summary>
        const float U = 6.76f;
        /// <summary>
        /// Rigs stay here until Forget runs or Update finds their car gone. _drop holds those keys
        /// because the dictionary can't be changed while Update enumerates it.
        /// </summary>
        static readonly Dictionary<SwingTraffic.Car, Rig> _rigs = new Dictionary<SwingTraffic.Car, Rig>();
        static readonly List<SwingTraffic.Car> _drop = new List<SwingTraffic.Car>(4);
        /// <summary>
        /// Index order matters: even indices are left doors (side -1), odd are right, and 0–1 are
        /// the front doors.
        /// </summary>
        static readonly string[] HingeNames =
        {
            "driverDoorFrontLeftHinge","driverDoorFrontRightHinge",
            "driverDoorRearLeftHinge","driverDoorRearRightHinge"
        };
        static SwingCarFixings _it;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Adds no second instance if one exists; DontDestroyOnLoad keeps Update running across
            // scene changes.
            if (FindFirstObjectByType<SwingCarFixings>() != null) return;
            var go = new GameObject("~SwingCarFixings");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingCarFixings>();
        }
        void Awake() { _it = this; }

        /// <summary>
        /// Declared order is the order of progress: Settle compares with less-than, and no code
        /// moves a door back.
        /// </summary>
        enum DoorState : byte { Shut, Loose, Hanging, Off }
        sealed class Door
        {
            public Transform hinge;
            public float side;
            public bool front;
            public string name;
            public DoorState state;
            /// <summary>
            /// latch, hingeA and hingeB are running load totals. angle is the opening in degrees,
            /// held between 0 and 75. w is its rate in degrees per second. droop is +1 if the upper
            /// hinge A broke first and -1 if the lower hinge B did.
            /// </summary>
            public float latch;
            public float hingeA, hingeB;
            public float angle;
            public float w;
            public float droop;
        }
        sealed class Rig
        {
            public SwingTraffic.Car car;
            public readonly Door[] doors = new Door[4];
            public float mounts;
            /// <summary>
            /// shove is the drive-unit displacement, capped at 0.22. lastPos and lastVel, with
            /// their have flags, let Update difference position twice.
            /// </summary>
            public float shove;
            public bool torn;
            public Vector3 lastPos, lastVel;
            public bool haveVel, haveAcc;
            public float quietFor;
        }

        static Rig RigOf(SwingTraffic.Car car)
        {
            // Cars that aren't covered, or that lack the visual root, get no rig, so later calls
            // skip them. A cached rig is returned as is, so loads keep adding up.
            if (!SwingCarCrush.Covers(car)) return null;
            Rig rig;
            if (_rigs.TryGetValue(car, out rig)) return rig;
            var vis = car.root.Find("driverFidelityRoot/driverFidelityVisual");
            if (vis == null) return null;
            rig = new Rig { car = car };
            for (int i = 0; i < 4; i++)
            {
                var h = vis.Find(HingeNames[i]);
                // A missing hinge leaves a null slot, and every consumer checks for it. "super"
                // cars keep only the front doors.
                if (h == null) continue;
                if (car.kind.k == "super" && i >= 2) continue;
                rig.doors[i] = new Door
                {
                    hinge = h,
                    side = (i & 1) == 0 ? -1f : 1f,
                    front = i < 2,
                    name = HingeNames[i],
                };
            }
            _rigs[car] = rig;
            return rig;
        }

        // Designed places in body units, metres.
        static void Points(SwingTraffic.Car car, Door d, out Vector3 latch, out Vector3 hingeA, out Vector3 hingeB)
        {
            // All points are in car-root local space. The latch sits at the door's rear edge, and
            // both hinges sit at its front edge, A high and B low. At scale 1, x is ±7.4/6.76 ≈
            // ±1.09 m, and a front door's hinges are at z ≈ 1.15 m.
            var s = SwingFidelityCar.BodyScaleOf(car.kind);
            float sill = 5.23f * s.y;
            float x = d.side * 7.4f * s.x / U;
            float fz = d.front ? 7.8f * s.z / U : 0f;
            float bz = d.front ? 0.05f * s.z / U : -7.75f * s.z / U;
            latch = new Vector3(x, (sill + 0.95f * s.y) / U, bz);
            hingeA = new Vector3(x, (sill + 1.4f * s.y) / U, fz);
            hingeB = new Vector3(x, (sill - 0.3f * s.y) / U, fz);
        }

        // Impact found in part-local space. Door fixings take their share as they
        // sit nearer the load than the rest of the door; the drive unit takes its
        // share from load at the end of the car it is bolted into.
        public static void Load(SwingTraffic.Car car, Vector3 at, Vector3 dir,
                                 float force, bool round)
        {
            if (force <= 0f) return;
            var rig = RigOf(car); if (rig == null) return;
            Vector3 p = car.root.InverseTransformPoint(at);
            // reach is the falloff radius. Round hits use a tight 0.12 m with 30x gain. Other hits
            // grow from 0.3 m by 0.02 per unit of force, capped at 1.4 m; force 20 gives 0.7 m.
            float reach = round ? 0.12f : Mathf.Clamp(0.3f + force * 0.02f, 0.3f, 1.4f);
            float gain = round ? 30f : 1f;
            foreach (var d in rig.doors)
            {
                if (d == null || d.state == DoorState.Off) continue;
                Points(car, d, out var l, out var ha, out var hb);
                // A hit 0.35 m from the latch with reach 0.7 adds half the force to it. Non-round
                // hits also load the latch from the door's middle at 0.6 weight over a wider
                // radius, so a blow near the door's centre can still pop the latch.
                float wl = Share(p, l, reach) * force * gain;
                float wa = Share(p, ha, reach) * force * gain;
                float wb = Share(p, hb, reach) * force * gain;
                if (!round)
                {
                    float wf = Share(p, (l + ha) * 0.5f, reach * 1.4f) * force * 0.6f;
                    wl += wf;
                }
                d.latch += wl; d.hingeA += wa; d.hingeB += wb;
                // Settle runs as soon as the totals rise, so one heavy hit can take a door from
                // Shut to Off in a single call.
                Settle(car, d, dir);
            }
            // The unit is bolted to the beam of whichever axle it sits over.
            var du = SwingAnatomy.First(car, SwingAnatomy.Kind.DriveUnit);
            // Only non-round hits above force 8 reach the drive unit. The unit counts as rear when
            // its bounds centre has negative local z, and s then measures how far the hit lies
            // toward that end. Only hits beyond 55% of the half-length count.
            if (du != null && !round && force > 8f)
            {
                bool rear = du.bounds.center.z < 0f;
                float s = rear ? -p.z : p.z;
                float reachZ = car.kind.l / U * 0.5f;
                if (s > reachZ * 0.55f)
                {
                    // mounts sums those forces. Past EngineMounts, shove grows by 0.004 per unit
                    // up to 0.22, so mounts of 60 give 0.08. Past EngineTear, torn sticks.
                    rig.mounts += force;
                    if (rig.mounts > EngineMounts)
                        rig.shove = Mathf.Min(0.22f, (rig.mounts - EngineMounts) * 0.004f);
                    if (rig.mounts > EngineTear) rig.torn = true;
                    SwingAnatomy.Shove(car, rig.shove * (rear ? 1f : -1f), rig.torn);
                }
            }
        }

        static float Share(Vector3 p, Vector3 fix, float reach)
        {
            float d = (p - fix).magnitude;
            // Linear falloff: 1 at the fixing, 0.5 at half of reach, and 0 at reach or beyond.
            return d >= reach ? 0f : 1f - d / reach;
        }

        public static void Unlatch(SwingTraffic.Car car, int door, float kick)
        {
            var rig = RigOf(car); if (rig == null || door < 0 || door > 3) return;
            var d = rig.doors[door]; if (d == null) return;
            // Pushes the latch just past DoorLatch so Settle frees a Shut door without touching
            // the hinges. kick only raises w if the door ends up Loose.
            d.latch = Mathf.Max(d.latch, DoorLatch + 0.01f);
            Settle(car, d, Vector3.zero);
            if (d.state == DoorState.Loose) d.w = Mathf.Max(d.w, kick);
        }

        static void Settle(SwingTraffic.Car car, Door d, Vector3 dir)
        {
            // Three checks run in turn. A latch failure makes a Shut door Loose with 40°/s and a
            // crunch. Either hinge failing makes a door that isn't yet Hanging become Hanging,
            // with 30°/s more; A wins the droop if both cross together. Both hinges failing tears
            // the door off.
            if (d.state == DoorState.Shut && d.latch >= DoorLatch)
            {
                d.state = DoorState.Loose;
                d.w += 40f;
                SwingSfx.Scene("car_crunch", d.hinge.position, 0.35f, 8f, 22000f);
            }
            bool ah = d.hingeA >= DoorHinge, bh = d.hingeB >= DoorHinge;
            if (ah || bh)
            {
                if (d.state < DoorState.Hanging)
                {
                    d.state = DoorState.Hanging;
                    d.droop = ah ? 1f : -1f;
                    d.w += 30f;
                }
            }
            if (ah && bh) TearOff(car, d, dir);
        }

        static void TearOff(SwingTraffic.Car car, Door d, Vector3 dir)
        {
            // Guards against a second removal, because Settle can reach TearOff again. The fling
            // goes outward on the door's side, upward, and 2 along the impact direction when one
            // was given.
            if (d.state == DoorState.Off) return;
            d.state = DoorState.Off;
            Vector3 away = car.root.right * d.side * UnityEngine.Random.Range(1.5f, 3.5f)
                         + Vector3.up * UnityEngine.Random.Range(0.5f, 1.5f)
                         + (dir.sqrMagnitude > 1e-6f ? dir.normalized * 2f : Vector3.zero);
            SwingCarParts.Off(car, d.hinge, away, 26f, false);
            SwingSfx.CarCrunch(d.hinge.position, 0.8f);
        }

        void Update()
        {
            if (_rigs.Count == 0) return;
            // dt is capped at 0.05 so a long frame can't inflate the differenced velocity or the
            // swing step. A zero dt skips the frame, including dropping dead rigs.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 0f) return;
            _drop.Clear();
            foreach (var kv in _rigs)
            {
                var rig = kv.Value;
                var car = kv.Key;
                if (car == null || car.root == null || !car.root.gameObject.activeInHierarchy)
                { _drop.Add(car); continue; }
                bool any = false;
                foreach (var d in rig.doors)
                    if (d != null && (d.state == DoorState.Loose || d.state == DoorState.Hanging)) { any = true; break; }
                var p = car.root.position;
                // With no door swinging, the history resets. Once a door frees, the first frame
                // uses zero velocity and the second zero acceleration, rather than stale
                // differences.
                if (!any) { rig.haveVel = false; rig.haveAcc = false; continue; }
                Vector3 v = rig.haveVel ? (p - rig.lastPos) / dt : Vector3.zero;
                Vector3 a = rig.haveAcc ? (v - rig.lastVel) / dt : Vector3.zero;
                rig.lastPos = p; rig.lastVel = v; rig.haveAcc = rig.haveVel; rig.haveVel = true;
                // felt is acceleration minus gravity, in car-local axes. At rest it points
                // straight up at gravity's size, so sideways parts come only from cornering or
                // knocks.
                var felt = car.root.InverseTransformDirection(a - Physics.gravity);
                var lv = car.root.InverseTransformDirection(v);
                foreach (var d in rig.doors) Swing(car, d, felt, lv, dt);
            }
            foreach (var c in _drop) _rigs.Remove(c);
        }

        static void Swing(SwingTraffic.Car car, Door d, Vector3 felt, Vector3 lv, float dt)
        {
            if (d == null || d.hinge == null) return;
            if (d.state != DoorState.Loose && d.state != DoorState.Hanging) return;
            // The driver's own door stays shut while he is at the wheel.
            var self = SwingDriver.Instance;
            if (SwingDriver.Active && self != null && ReferenceEquals(self.Car, car)
                && d.front && d.side < 0f)
                return;
            // sign makes left and right doors rotate in opposite senses. Sideways felt
            // acceleration drives w. Forward speed squared adds drag against the angle's sign: 10
            // m/s gives 90°/s². Mathf.Sign(0) is 1, so a door at 0 is pushed closed.
            float sign = d.side < 0f ? 1f : -1f;
            float accel = -felt.x * d.side * 95f * DoorSwing;
            accel -= Mathf.Sign(d.angle) * Mathf.Max(0f, lv.z) * Mathf.Max(0f, lv.z) * 0.9f;
            d.w += accel * dt;
            // Roughly 80% of the swing rate dies each second, since exp(-1.6) ≈ 0.2.
            d.w *= Mathf.Exp(-1.6f * dt);
            d.angle += d.w * dt;
            // Closing faster than 60°/s bounces back at a quarter of the speed; slower doors stop.
            // Reaching 0 does not re-latch the door.
            if (d.angle < 0f) { d.angle = 0f; if (d.w < -60f) d.w = -d.w * 0.25f; else d.w = 0f; }
            // Hitting the 75° stop faster than 120°/s strains the hinges: w 220 adds 6 to hingeA
            // and 4.8 to hingeB. The return skips posing a door that was just torn off.
            if (d.angle > 75f)
            {
                d.angle = 75f;
                if (d.w > 120f)
                {
                    float all = (d.w - 120f) * 0.06f;
                    d.hingeA += all; d.hingeB += all * 0.8f;
                    Settle(car, d, car.root.right * d.side);
                }
                d.w = -d.w * 0.2f;
                if (d.state == DoorState.Off) return;
            }
            var rot = Quaternion.Euler(0f, d.angle * sign, 0f);
            if (d.state == DoorState.Hanging)
                rot = rot * Quaternion.Euler(0f, 0f, d.droop * d.side * 16f);
            SwingFidelityCar.SwingDoor(d.hinge, SwingFidelityCar.DoorClosed * rot);
        }

        // ─── blast ──
        public static void Blast(SwingTraffic.Car car, Vector3 mid, bool his)
        {
            if (!SwingCarCrush.Covers(car)) return;
            // The blast still bulges the shell, strips the roof and lids, and throws shrapnel when
            // the car has no rig. The bulges push both sides out from mid-height and push the roof
            // up from the belt line.
            var rig = RigOf(car);
            SwingAnatomy.Expose(car);
            var s = SwingFidelityCar.BodyScaleOf(car.kind);
            float half = 7.4f * s.x / U;          // body half-width, metres
            float len = car.kind.l / U * 0.5f;
            var layers = SwingCarCrush.LayersOf(car);

            // ── the shell opens along the load ──
            var pm = car.root.InverseTransformPoint(mid);
            SwingCarDamage.Bulge(car, new Vector3(0f, (layers.floor + layers.belt) * 0.5f, 0f),
                                 Vector3.left, 0.12f, 1.4f, half + 0.4f);
            SwingCarDamage.Bulge(car, new Vector3(0f, (layers.floor + layers.belt) * 0.5f, 0f),
                                 Vector3.right, 0.12f, 1.4f, half + 0.4f);
            SwingCarDamage.Bulge(car, new Vector3(0f, layers.belt, 0f),
                                 Vector3.up, 0.16f, 1.6f, layers.roof - layers.belt + 0.4f);

            if (rig != null)
            {
                foreach (var d in rig.doors)
                {
                    if (d == null || d.state == DoorState.Off) continue;
                    Points(car, d, out var l, out var ha, out var hb);
                    float mind = (pm - (l + ha) * 0.5f).magnitude;
                    float near = 1f - Mathf.Clamp01(mind / (len * 1.6f));
                    // The load runs from 0.45 of BlastLoad at 1.6 half-lengths or further to 1.2
                    // at the blast, times a random 0.8–1.25. With the defaults, the minimum of
                    // about 25 exceeds DoorLatch, so every Shut door at least comes loose. The
                    // 260°/s kick can then strain the hinges at the open stop.
                    float load = BlastLoad * (0.45f + 0.75f * near) * UnityEngine.Random.Range(0.8f, 1.25f);
                    d.latch += load;
                    d.hingeA += load * UnityEngine.Random.Range(0.4f, 0.8f);
                    d.hingeB += load * UnityEngine.Random.Range(0.4f, 0.8f);
                    d.w += 260f;
                    Settle(car, d, car.root.right * d.side + Vector3.up * 0.3f);
                }
            }

            // ── the roof and the lids. Not everything goes: the wreck reads as a wreck ──
            var skin = car.root.Find("driverFidelityRoot/driverFidelityVisual/driverExterior");
            // With the defaults, 70 is at least 56, so the roof goes. The listed roof parts share
            // one mostly upward fling. Each pillar has a 30% chance to go, thrown away from the
            // blast.
            if (skin != null && BlastLoad >= RoofWelds * 0.8f)
            {
                var dir = car.root.up * UnityEngine.Random.Range(4f, 7f)
                        + car.root.right * UnityEngine.Random.Range(-1.5f, 1.5f)
                        + car.root.forward * UnityEngine.Random.Range(-1f, 1f);
                foreach (var nm in new[] { "roofSkinV2", "panoramicRoof", "taxiRoofSign", "policeBarBase", "policeBarRed", "policeBarBlue" })
                {
                    var t = skin.Find(nm);
                    if (t != null && !SwingCarParts.IsOff(car, t))
                        SwingCarParts.Off(car, t, dir, nm == "roofSkinV2" ? 22f : 4f, false);
                }
                foreach (Transform t in skin)
                {
                    if (t.name != "A_pillar" && t.name != "B_pillar" && t.name != "C_pillar") continue;
                    if (UnityEngine.Random.value < 0.3f && !SwingCarParts.IsOff(car, t))
                        SwingCarParts.Off(car, t, (t.position - mid).normalized * 3f + Vector3.up * 2f, 6f, false);
                }
            }
            // Lids peel from z bands between 8.2 and 18.6 designed units at each end, with
            // opposite random shoves; "super" kinds use their own part names.
            if (BlastLoad >= LidHinges)
            {
                bool sup = car.kind.k == "super";
                var shove = UnityEngine.Random.insideUnitSphere * 4f;
                SwingAnatomyDebris.Peel(car, 8.2f * s.z / U, 18.6f * s.z / U,
                    car.root.up * UnityEngine.Random.Range(5f, 9f) + car.root.forward * UnityEngine.Random.Range(1f, 3f),
                    shove, sup ? "Frunk lid" : "Bonnet");
                SwingAnatomyDebris.Peel(car, -8.2f * s.z / U, -18.6f * s.z / U,
                    car.root.up * UnityEngine.Random.Range(4f, 8f) - car.root.forward * UnityEngine.Random.Range(1f, 3f),
                    -shove, sup ? "Engine cover" : "Boot lid");
            }

            // Bodyshell fragments take the paint of the shell.
            var shell = skin != null ? skin.Find("driverBodyShell") : null;
            var shellRenderer = shell != null ? shell.GetComponent<Renderer>() : null;
            SwingAnatomyDebris.Shrapnel(mid, 10, 12f,
                shellRenderer != null ? shellRenderer.sharedMaterial : null,
                SwingCarParts.VelocityOf(car));
            // With a rig, a blast always leaves torn set, so Intact returns false from then on.
            if (rig != null) { rig.torn = true; SwingAnatomy.Shove(car, 0.12f, true); }
        }

        /// <summary>
        /// Both helpers exist only in editor builds; outside the editor, calls to them are removed
        /// with them.
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        static void Stamp(ref long tick) { tick = System.Diagnostics.Stopwatch.GetTimestamp(); }

        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        static void TraceSlowBreakup(SwingTraffic.Car car, long start, long opened, long bent, long doors, long roof, long lids)
        {
            long end = System.Diagnostics.Stopwatch.GetTimestamp();
            double ms = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            // Bending does not count against the budget here.
            if ((end - start - (bent - opened)) * ms < 35) return;
            Debug.LogFormat(LogType.Log, LogOption.NoStacktrace, null,
                "[SWING] slow {0} breakup (ms) · open {1:F1}, bend {2:F1}, doors {3:F1}, roof {4:F1}, lids {5:F1}, shrapnel and shove {6:F1}",
                car.kind.k, (opened - start) * ms, (bent - opened) * ms, (doors - bent) * ms, (roof - doors) * ms, (lids - roof) * ms, (end - lids) * ms);
        }
        public static bool Intact(SwingTraffic.Car car)
        {
            Rig rig;
            // A car with no rig counts as intact. A torn mount, any shove, or any door that isn't
            // Shut counts as damage.
            if (car == null || !_rigs.TryGetValue(car, out rig)) return true;
            if (rig.torn || rig.shove > 0f) return false;
            foreach (var d in rig.doors)
                if (d != null && d.state != DoorState.Shut) return false;
            return true;
        }

        public static void Forget(SwingTraffic.Car car)
        {
            Rig rig;
            if (car == null || !_rigs.TryGetValue(car, out rig)) return;
            // Snaps every attached door back to closed before dropping the rig, so a later RigOf
            // starts again from zero totals.
            foreach (var d in rig.doors)
                if (d != null && d.hinge != null && d.state != DoorState.Off)
                    SwingFidelityCar.SwingDoor(d.hinge, SwingFidelityCar.DoorClosed);
            _rigs.Remove(car);
        }
    }
}
