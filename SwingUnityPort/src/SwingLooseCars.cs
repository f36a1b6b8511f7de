using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Cars knocked off their lanes: each held car flies, falls, lands, slides on its tyres,
    /// tumbles, hits buildings and sinks at sea, in source units (metres times U) with its root
    /// written back every frame. A car the player drives is held but moved by SwingDriver.
    /// </summary>
    public sealed class SwingLooseCars : MonoBehaviour
    {
        private const float U = 6.76f, StepMax = 1f / 30f, HeaveTumble = 14f, Lives = 6f;

        /// <summary>Car gravity in m/s² (the lab's "car gravity").</summary>
        public static float CarG = 25.2f;
        /// <summary>Blow tunables shown in the animal lab.</summary>
        public static float BlowRestitution = 0.25f, BlowFriction = 0.6f, BlowLever = 1f, BlowWreckKJ = 40f;
        /// <summary>Steps a long frame is cut into, at most.</summary>
        public static int StepsMost = 3;
        /// <summary>The most loose cars moved at once; past it the longest at rest are left lying.</summary>
        public static int LooseMax = 24;

        public static SwingLooseCars Instance { get; private set; }

        /// <summary>Gravity in source units a second squared.</summary>
        public static float Gravity => CarG * U;

        private sealed class Held
        {
            public SwingTraffic.Car car;
            public Vector3 pos, v;
            public float yaw, pitch, roll, spin, pv, rv, sinkT, rest, hp = Lives, touchedT;
            public bool driven, airborne, frozen;
        }

        private static readonly Dictionary<SwingTraffic.Car, Held> _held = new Dictionary<SwingTraffic.Car, Held>();
        private static readonly List<Held> _list = new List<Held>(32);
        private static readonly List<int> _near = new List<int>(16);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() { Instance = null; _held.Clear(); _list.Clear(); }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot() => Ensure();

        private static void Ensure()
        {
            if (Instance != null) return;
            Instance = FindFirstObjectByType<SwingLooseCars>();
            if (Instance != null) return;
            var go = new GameObject("~SwingLooseCars") { hideFlags = HideFlags.HideInInspector };
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<SwingLooseCars>();
        }

        private void Awake() { if (Instance == null) Instance = this; }

        private static Held Hold(SwingTraffic.Car car)
        {
            if (_held.TryGetValue(car, out Held h)) { h.frozen = false; return h; }
            Ensure();
            Transform t = car.root;
            h = new Held { car = car, pos = t.position * U, yaw = t.eulerAngles.y * Mathf.Deg2Rad };
            // A car taken off its lane keeps the speed it drove at.
            if (!car.loose && car.turn == null)
                h.v = car.alongZ ? new Vector3(0f, 0f, car.vel) : new Vector3(car.vel, 0f, 0f);
            car.loose = true;
            _held[car] = h;
            _list.Add(h);
            Cap();
            return h;
        }

        /// <summary>Past LooseMax the cars longest at rest stop being moved.</summary>
        private static void Cap()
        {
            int live = 0;
            foreach (var h in _list) if (!h.frozen) live++;
            while (live > Mathf.Max(1, LooseMax))
            {
                Held best = null;
                foreach (var h in _list) if (!h.frozen && !h.driven && (best == null || h.rest > best.rest)) best = h;
                if (best == null) return;
                best.frozen = true;
                live--;
            }
        }

        public static bool Holds(SwingTraffic.Car car) => car != null && _held.ContainsKey(car);

        /// <summary>Knocks a car loose (or pushes one already loose) by a planar speed,
        /// a spin and damage in lives; heavier cars take less of the push.</summary>
        public static void GoLoose(SwingTraffic.Car car, float vx, float vz, float spinAdd = 0f, float dmg = 1f, bool byPlayer = false)
        {
            if (car == null || car.root == null) return;
            Held h = Hold(car);
            float k = 1f / Mathf.Max(0.3f, car.MassRatio);
            h.v.x += vx * k;
            h.v.z += vz * k;
            h.spin += spinAdd * k;
            h.rest = 0f;
            if (byPlayer) h.touchedT = Time.time;
            Damage(car, dmg);
        }

        public static void Damage(SwingTraffic.Car car, float dmg)
        {
            if (car == null || !_held.TryGetValue(car, out Held h)) return;
            h.hp = Mathf.Max(0f, h.hp - Mathf.Max(0f, dmg));
        }

        public static void AddLift(SwingTraffic.Car car, float dy)
        {
            if (car == null || car.root == null) return;
            Held h = Hold(car);
            h.v.y += dy;
            h.rest = 0f;
            // A big lift tips the car over as it goes up.
            if (dy > HeaveTumble)
            {
                float k = Mathf.Min(1.1f, dy / 40f);
                h.pv += (Random.value - 0.25f) * k * 0.75f;
                h.rv += (Random.value - 0.5f) * k * 0.58f;
            }
        }

        /// <summary>Adds roll and pitch rates (radians a second).</summary>
        public static void Tumble(SwingTraffic.Car car, float roll, float pitch)
        {
            if (car == null || car.root == null) return;
            Held h = Hold(car);
            h.rv += roll;
            h.pv += pitch;
        }

        /// <summary>Sets the planar velocity and spin outright, held to max.</summary>
        public static void SetContactVelocity(SwingTraffic.Car car, float vx, float vz, float spin, float max)
        {
            if (car == null || car.root == null) return;
            Held h = Hold(car);
            h.v.x = vx; h.v.z = vz; h.spin = spin;
            h.rest = 0f;
            CapPlanar(car, max);
        }

        public static void CapPlanar(SwingTraffic.Car car, float max)
        {
            if (car == null || !_held.TryGetValue(car, out Held h)) return;
            float p = new Vector2(h.v.x, h.v.z).magnitude;
            if (p > max && p > 1e-4f) { h.v.x *= max / p; h.v.z *= max / p; }
        }

        public static void MarkTouched(SwingTraffic.Car car)
        {
            if (car != null && _held.TryGetValue(car, out Held h)) h.touchedT = Time.time;
        }

        public static void Wake(SwingTraffic.Car car)
        {
            if (car != null && _held.TryGetValue(car, out Held h)) { h.rest = 0f; h.frozen = false; }
        }

        /// <summary>Lets a car go: it is no longer moved here.</summary>
        public static void Release(SwingTraffic.Car car)
        {
            if (car == null || !_held.TryGetValue(car, out Held h)) return;
            _held.Remove(car);
            _list.Remove(h);
        }

        /// <summary>A car left with nobody at the wheel rolls on from its heading (radians).</summary>
        public static void ReleaseDriverless(SwingTraffic.Car car, Vector3 vel, float spin, float yaw)
        {
            if (car == null || car.root == null) return;
            Held h = Hold(car);
            h.driven = false;
            h.v = vel;
            h.spin = spin;
            h.yaw = yaw;
            h.pos = car.root.position * U;
            h.rest = 0f;
        }

        /// <summary>The player drives this car: it is held but not moved here.</summary>
        public static void AttachDriven(SwingTraffic.Car car)
        {
            if (car == null || car.root == null) return;
            Held h = Hold(car);
            h.driven = true;
        }

        /// <summary>The player left the car where it stands.</summary>
        public static void DetachDriven(SwingTraffic.Car car)
        {
            if (car == null || !_held.TryGetValue(car, out Held h)) return;
            h.driven = false;
            h.v = Vector3.zero;
            h.spin = 0f;
            h.pos = car.root.position * U;
            h.yaw = car.root.eulerAngles.y * Mathf.Deg2Rad;
        }

        public static void PushDrivenState(SwingTraffic.Car car, Vector3 vel, float spin)
        {
            if (car == null || !_held.TryGetValue(car, out Held h)) return;
            h.v = vel;
            h.spin = spin;
            h.pos = car.root.position * U;
        }

        public static void ReadState(SwingTraffic.Car car, out Vector3 vel, out float spin)
        {
            if (car != null && _held.TryGetValue(car, out Held h)) { vel = h.v; spin = h.spin; return; }
            vel = Vector3.zero;
            spin = 0f;
        }

        /// <summary>At rest for at least the given seconds (a car not moved here always is).</summary>
        public static bool Resting(SwingTraffic.Car car, float seconds)
            => car == null || !_held.TryGetValue(car, out Held h) || h.frozen || h.rest >= seconds;

        public static bool Sunk(SwingTraffic.Car car) => car != null && _held.TryGetValue(car, out Held h) && h.sinkT > 0f;

        public static bool Airborne(SwingTraffic.Car car) => car != null && _held.TryGetValue(car, out Held h) && h.airborne;

        /// <summary>Whether a loose car's footprint, widened by r, covers the point.</summary>
        public static bool LooseCarAt(float x, float z, float r)
        {
            foreach (var h in _list)
            {
                float dx = x - h.pos.x, dz = z - h.pos.z, s = Mathf.Sin(h.yaw), c = Mathf.Cos(h.yaw);
                float along = dx * s + dz * c, across = dx * c - dz * s;
                if (Mathf.Abs(along) < h.car.kind.l * 0.5f + r && Mathf.Abs(across) < h.car.kind.w * 0.5f + r) return true;
            }
            return false;
        }

        /// <summary>Shortens a lane car's clear road ahead to stop short of a loose car in its lane.</summary>
        public static float NarrowGapForLane(SwingTraffic.Car c, float gap)
        {
            if (c == null) return gap;
            foreach (var h in _list)
            {
                if (h.car == c) continue;
                float across = c.alongZ ? h.pos.x : h.pos.z, along = c.alongZ ? h.pos.z : h.pos.x;
                float halfL = h.car.kind.l * 0.5f, halfW = h.car.kind.w * 0.5f;
                float s = Mathf.Abs(Mathf.Sin(h.yaw)), cq = Mathf.Abs(Mathf.Cos(h.yaw));
                float halfA = c.alongZ ? halfW * cq + halfL * s : halfW * s + halfL * cq;
                float halfU = c.alongZ ? halfL * cq + halfW * s : halfL * s + halfW * cq;
                if (Mathf.Abs(across - c.lane) > halfA + 10.96f) continue;
                float ahead = (along - c.pos) * c.dir - halfU - c.NoseReach - 4f;
                if (ahead <= -43.68f - halfU) continue;
                if (ahead < gap) gap = ahead;
            }
            return gap;
        }

        /// <summary>Clears the street of loose cars: plain traffic goes, other vehicles are let
        /// go to their own systems. The car being driven stays. Returns how many.</summary>
        public static int RetireAll()
        {
            int n = 0;
            var traffic = SwingTraffic.Instance;
            foreach (var h in _list.ToArray())
            {
                if (h.driven) continue;
                var c = h.car;
                Release(c);
                c.loose = false;
                n++;
                if (traffic != null && c.truck == null && c.cruiser == null && c.jet == null && c.boat == null) traffic.DespawnCar(c);
            }
            return n;
        }

        /// <summary>Tyres on the ground: sideways slip is gripped away, rolling is dragged down;
        /// a wreck or locked wheels drag hard, a powered car has no rolling drag.</summary>
        public static void Tyres(ref Vector3 lv, ref float spin, float yaw, float grip, float drag, bool wrecked, bool locked, bool powered, float dt)
        {
            Vector3 fwd = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw)), side = new Vector3(fwd.z, 0f, -fwd.x);
            float a = Vector3.Dot(lv, fwd), s = Vector3.Dot(lv, side);
            float g = grip * (wrecked ? 1.5f : 1f) * dt;
            s = Mathf.MoveTowards(s, 0f, g);
            float d = locked || wrecked ? grip * dt : powered ? 0f : drag * dt;
            a = Mathf.MoveTowards(a, 0f, d);
            lv = new Vector3(fwd.x * a + side.x * s, lv.y, fwd.z * a + side.z * s);
            spin = Mathf.MoveTowards(spin, 0f, (wrecked ? 4f : 2f) * dt);
        }

        /// <summary>A vehicle in the sea slows and goes down; true once it is deeper than depth.</summary>
        public static bool SeaStep(ref Vector3 pos, ref Vector3 lv, ref float spin, ref float sinkT, float depth, float dt)
        {
            sinkT += dt;
            float k = Mathf.Exp(-dt * 1.5f);
            lv.x *= k;
            lv.z *= k;
            lv.y = Mathf.MoveTowards(lv.y, -12f, Gravity * dt);
            if (pos.y > 0f && lv.y < 0f) lv.y *= 0.3f;
            pos += lv * dt;
            spin *= Mathf.Exp(-dt);
            return pos.y < -depth;
        }

        /// <summary>Pushes a body's turned footprint out of a building box along the shallower
        /// axis, bouncing its velocity by restitution; impact is the speed it hit with.</summary>
        public static bool BuildingContact(SwingCityBoxes.Box b, ref Vector3 pos, float yaw, float halfW, float halfL, float mass,
            float restitution, ref Vector3 lv, ref float spin, out float impact)
        {
            impact = 0f;
            float s = Mathf.Abs(Mathf.Sin(yaw)), c = Mathf.Abs(Mathf.Cos(yaw));
            float ex = s * halfL + c * halfW, ez = c * halfL + s * halfW;
            float ox = Mathf.Min(pos.x + ex - b.MinX, b.MaxX - (pos.x - ex));
            float oz = Mathf.Min(pos.z + ez - b.MinZ, b.MaxZ - (pos.z - ez));
            if (ox <= 0f || oz <= 0f) return false;
            Vector3 n = ox < oz ? new Vector3(pos.x < b.x ? -1f : 1f, 0f, 0f) : new Vector3(0f, 0f, pos.z < b.z ? -1f : 1f);
            pos += n * Mathf.Min(ox, oz);
            float vn = Vector3.Dot(lv, n);
            if (vn >= 0f) return true;
            impact = -vn;
            Vector3 tang = lv - n * vn - Vector3.up * lv.y;
            lv += -n * vn * (1f + restitution) - tang * 0.3f;
            // A glancing hit turns the car; heavier cars turn less.
            spin += (tang.x * n.z - tang.z * n.x) * 0.01f / Mathf.Max(0.3f, mass / 1500f);
            return true;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f || _list.Count == 0) return;
            int n = Mathf.Clamp(Mathf.CeilToInt(dt / StepMax), 1, Mathf.Max(1, StepsMost));
            for (int i = _list.Count - 1; i >= 0; i--)
            {
                if (i >= _list.Count) continue;
                Held h = _list[i];
                if (h.car.root == null) { _held.Remove(h.car); _list.RemoveAt(i); continue; }
                if (h.driven || h.frozen) continue;
                for (int k = 0; k < n; k++) Step(h, Mathf.Min(dt / n, StepMax));
                h.car.root.position = h.pos / U;
                h.car.root.rotation = Quaternion.Euler(h.pitch * Mathf.Rad2Deg, h.yaw * Mathf.Rad2Deg, h.roll * Mathf.Rad2Deg);
            }
        }

        private static void Step(Held h, float dt)
        {
            var kind = h.car.kind;
            if (h.sinkT > 0f || (!SwingShoreline.IsLand(h.pos.x, h.pos.z) && !SwingDam.OnBridge(h.pos.x, h.pos.z)))
            {
                if (SwingLooseCars.SeaStep(ref h.pos, ref h.v, ref h.spin, ref h.sinkT, kind.h + 4f, dt)) h.frozen = true;
                h.yaw += h.spin * dt;
                h.pitch = Mathf.Min(h.sinkT * 0.28f, 0.42f);
                return;
            }
            h.v.y = Mathf.Clamp(h.v.y - Gravity * dt, -372f, 372f);
            h.pos += h.v * dt;
            float ground = SwingCityBoxes.StreetSurfaceHeightAt(h.pos.x, h.pos.z);
            h.airborne = h.pos.y > ground + 1f;
            if (h.pos.y <= ground)
            {
                h.pos.y = ground;
                h.v.y = Mathf.Abs(h.v.y) < 22f ? 0f : -h.v.y * 0.2f;
                Tyres(ref h.v, ref h.spin, h.yaw, 43f, 17.2f, h.hp <= 0f, false, false, dt);
                // On the ground it settles on its wheels, or on its roof once past a quarter turn.
                float rollTo = Mathf.Abs(Mathf.DeltaAngle(0f, h.roll * Mathf.Rad2Deg)) > 90f ? Mathf.PI * Mathf.Sign(h.roll) : 0f;
                h.roll = Mathf.Lerp(h.roll, rollTo, Mathf.Min(1f, dt * 3f));
                h.pitch = Mathf.Lerp(h.pitch, 0f, Mathf.Min(1f, dt * 3f));
                h.pv *= Mathf.Pow(0.08f, dt);
                h.rv *= Mathf.Pow(0.08f, dt);
            }
            else
            {
                h.pitch += h.pv * dt;
                h.roll += h.rv * dt;
            }
            h.yaw += h.spin * dt;
            float halfW = kind.w * 0.5f, halfL = kind.l * 0.5f;
            SwingCityBoxes.NearBoxes(h.pos.x, h.pos.z, halfW + halfL, _near);
            var boxes = SwingCityBoxes.Boxes;
            for (int i = 0; i < _near.Count; i++)
            {
                var b = boxes[_near[i]];
                if (h.pos.y > b.top + 2f || (b.baseY > 0f && h.pos.y + kind.h < b.baseY)) continue;
                if (BuildingContact(b, ref h.pos, h.yaw, halfW, halfL, kind.m, 0.04f, ref h.v, ref h.spin, out float impact))
                {
                    if (impact > 58f) SwingCarDamage.Crashed(h.car, h.pos / U, Vector3.zero, impact);
                    break;
                }
            }
            h.rest = h.v.magnitude + Mathf.Abs(h.spin) < 1.2f && !h.airborne ? h.rest + dt : 0f;
        }
    }
}
