using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Keeps the city's trucks: the registered vans it steps (a loose van tumbles, a roaming one
    /// drives its lane and turns back where the road ends), the vans owned by a scene that steps
    /// them itself, and the men riding in them: who is aboard which van, getting out, dying or
    /// burning aboard. Positions are source units.
    /// </summary>
    public sealed class SwingVanController : MonoBehaviour
    {
        private const float U = 6.76f, Cruise = 150f;

        private static readonly List<SwingVan> _vans = new List<SwingVan>(16);
        private static readonly List<SwingVan> _owned = new List<SwingVan>(8);
        private static SwingPlayerMotor _motor;

        public static SwingVanController Instance { get; private set; }
        public static IReadOnlyList<SwingVan> AllVans => _vans;
        public static IReadOnlyList<SwingVan> OwnedVans => _owned;

        /// <summary>Every van, city and owned.</summary>
        public IEnumerable<SwingVan> Vans
        {
            get
            {
                foreach (var v in _vans) yield return v;
                foreach (var v in _owned) if (!_vans.Contains(v)) yield return v;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() { Instance = null; _vans.Clear(); _owned.Clear(); _motor = null; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot() => Ensure();

        private static void Ensure()
        {
            if (Instance != null) return;
            Instance = FindFirstObjectByType<SwingVanController>();
            if (Instance != null) return;
            var go = new GameObject("~SwingVanController") { hideFlags = HideFlags.HideInInspector };
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<SwingVanController>();
        }

        private void Awake() { if (Instance == null) Instance = this; }

        public static void Register(SwingVan van)
        {
            if (van == null || _vans.Contains(van)) return;
            Ensure();
            _vans.Add(van);
        }

        public static void Unregister(SwingVan van)
        {
            _vans.Remove(van);
            _owned.Remove(van);
        }

        /// <summary>A scene's van: owned marks it the scene's; an active ram is stepped here,
        /// otherwise its owner steps it.</summary>
        public static void RegisterOwned(SwingVan van, bool owned, bool activeRam)
        {
            if (van == null) return;
            Ensure();
            van.owned = owned;
            van.ownerSteps = !activeRam;
            if (!_owned.Contains(van)) _owned.Add(van);
        }

        /// <summary>An army truck kept after its fight becomes an owned van stepped here.</summary>
        public static void ArmyToOwned(SwingVan van)
        {
            if (van == null) return;
            _vans.Remove(van);
            van.army = false;
            RegisterOwned(van, true, true);
        }

        /// <summary>Whether this controller steps the van (its owner does not, nobody drives it).</summary>
        public static bool Steps(SwingVan van)
            => van != null && (_vans.Contains(van) || _owned.Contains(van)) && !van.ownerSteps && !van.driven;

        public static SwingVan VanOf(SwingOpponent o)
        {
            if (o == null) return null;
            foreach (var v in Instance != null ? Instance.Vans : _vans) if (v != null && v.passengers.Contains(o)) return v;
            return null;
        }

        /// <summary>The van whose root is t or holds t.</summary>
        public static SwingVan TruckOf(Transform t)
        {
            if (t == null) return null;
            foreach (var v in Instance != null ? Instance.Vans : _vans) if (v != null && v.root != null && (t == v.root || t.IsChildOf(v.root))) return v;
            return null;
        }

        public static SwingTraffic.Car ShellNear(float x, float z, float reach, SwingTraffic.Car skip = null)
        {
            SwingTraffic.Car best = null;
            float bd = reach * reach;
            foreach (var v in _vans)
            {
                if (v == null || v.root == null || !v.root.gameObject.activeInHierarchy) continue;
                var shell = v.Shell ?? v.AsCar();
                if (shell == null || shell == skip) continue;
                Vector3 p = v.root.position * U;
                float d = (p.x - x) * (p.x - x) + (p.z - z) * (p.z - z);
                if (d < bd) { bd = d; best = shell; }
            }
            return best;
        }

        /// <summary>Whether a point (x, y, z) lies in a van's solid box, widened by pad.</summary>
        public static bool VanSolidAt(float x, float y, float z, float pad)
        {
            foreach (var v in _vans)
            {
                if (v == null || v.root == null || !v.root.gameObject.activeInHierarchy) continue;
                Vector3 l = v.root.InverseTransformPoint(new Vector3(x, y, z) / U) * U;
                if (Mathf.Abs(l.x) < v.BoxHalfW + pad && Mathf.Abs(l.z) < v.BoxHalfL + pad && l.y > -pad && l.y < v.BoxTop + pad) return true;
            }
            return false;
        }

        public static void ForEachVisibleVan(Action<Vector3, bool> each)
        {
            if (each == null) return;
            foreach (var v in _vans)
                if (v != null && v.root != null && v.root.gameObject.activeInHierarchy && v.initialized)
                    each(v.root.position * U, v.kind == SwingVan.Kind.Police);
        }

        /// <summary>Shortens a lane car's clear road to stop behind a van in its lane.</summary>
        public static float NarrowGapForLane(SwingTraffic.Car c, float gap)
        {
            if (c == null) return gap;
            foreach (var v in _vans)
            {
                if (v == null || v.root == null || !v.root.gameObject.activeInHierarchy || v.Shell == c) continue;
                Vector3 p = v.root.position * U;
                float across = c.alongZ ? p.x : p.z, along = c.alongZ ? p.z : p.x;
                if (Mathf.Abs(across - c.lane) > v.BoxHalfW + 10.96f) continue;
                float ahead = (along - c.pos) * c.dir - v.BoxHalfL - c.NoseReach - 4f;
                if (ahead > -43.68f && ahead < gap) gap = ahead;
            }
            return gap;
        }

        /// <summary>A seat at a van's wheel in its cab (raised or moved by shift), for a crew man.</summary>
        public static SwingCabCrew.Seat CabSeat(Transform inside, Vector3 shift, bool driver)
        {
            var f = SwingVanBody.FitOf(shift);
            float x = driver ? SwingVanBody.DriverEye.x : -SwingVanBody.DriverEye.x;
            Transform frame = new GameObject(driver ? "cabDriverSeat" : "cabMateSeat").transform;
            frame.SetParent(inside, false);
            frame.localPosition = (new Vector3(x, f.hipsY, f.hipsZ) + shift) / U;
            var marks = default(SwingCabCrew.Marks);
            marks.hips = Vector3.zero;
            marks.lean = -f.lean;
            marks.elbowsOut = 0.4f;
            Vector3 foot = new Vector3(0f, f.ankleY - f.hipsY, f.ankleZ - f.hipsZ) / U;
            marks.footL = foot + Vector3.left * 0.14f;
            marks.footR = foot + Vector3.right * 0.14f;
            Vector3 wheel = new Vector3(0f, SwingVanBody.DashY + f.wheelUp - f.hipsY, 8.3f - f.wheelBack - f.hipsZ) / U;
            marks.handL = driver ? wheel + Vector3.left * 0.18f : new Vector3(-0.15f, 0.05f, 0.25f);
            marks.handR = driver ? wheel + Vector3.right * 0.18f : new Vector3(0.15f, 0.05f, 0.25f);
            marks.knees = new Vector3(0f, 0.4f, 1f);
            return new SwingCabCrew.Seat { frame = frame, marks = marks, who = driver ? "the driver" : "the mate" };
        }

        /// <summary>The van's crew piles out on the side given (negative left).</summary>
        public static void EjectCrew(SwingVan van, float side)
        {
            if (van == null || van.root == null) return;
            Vector3 right = van.root.right, at = van.root.position * U;
            for (int i = 0; i < van.passengers.Count; i++)
            {
                var o = van.passengers[i];
                if (o == null || o.Dead || !o.vanPassenger) continue;
                Vector3 door = at + right * (Mathf.Sign(side == 0f ? -1f : side) * (van.BoxHalfW + 2f)) - van.root.forward * (i * 6f);
                Vector3 spot = door + right * Mathf.Sign(side == 0f ? -1f : side) * 14f;
                StepOutOfCar(o, at, door, spot);
            }
        }

        /// <summary>A man climbs down out of the van's bay to his post (the idx'th out).</summary>
        public static void DismountTo(SwingVan van, SwingOpponent o, int idx, Vector3 post)
        {
            if (van == null || van.root == null || o == null) return;
            Vector3 back = -van.root.forward, at = van.root.position * U;
            o.dmBay = at + back * (van.BoxHalfL * 0.6f);
            o.dmSill = at + back * (van.BoxHalfL + 1f);
            o.dmStreet = o.dmSill + back * 6f + van.root.right * ((idx % 2 == 0 ? 1f : -1f) * 4f);
            o.dmStreet.y = SwingCityBoxes.StreetSurfaceHeightAt(o.dmStreet.x, o.dmStreet.z);
            o.dmSpot = post;
            o.dismount = true;
            o.vanPassenger = false;
            o.anchor = o.dmStreet;
        }

        /// <summary>The next leg of a dismounted man's walk.</summary>
        public static void DismountOn(SwingOpponent o, Vector3 to)
        {
            if (o == null) return;
            o.dmSpot = to;
            o.anchor = to;
        }

        /// <summary>A man gets out of a car's door: from its skin to its mouth, then to his spot.</summary>
        public static void StepOutOfCar(SwingOpponent o, Vector3 doorSkin, Vector3 doorMouth, Vector3 spot)
        {
            if (o == null) return;
            o.dmSill = doorSkin;
            o.dmStreet = doorMouth;
            o.dmSpot = spot;
            o.dismount = true;
            o.vanPassenger = false;
            o.anchor = doorMouth;
            var v = VanOf(o);
            if (v != null) v.passengers.Remove(o);
        }

        public static void ArmyRiderOut(SwingVan van, SwingOpponent o)
        {
            if (van == null || o == null) return;
            van.passengers.Remove(o);
            o.vanPassenger = false;
        }

        /// <summary>Every soldier still riding in the truck dies with it.</summary>
        public static void ArmyRidersDie(SwingVan van)
        {
            if (van == null) return;
            foreach (var o in van.passengers.ToArray())
                if (o != null && o.vanPassenger && o.armyMan && !o.Dead)
                    SwingOpponentDamage.Hit(o, 0f, 0f, 30f, 20f, null, 9999f, true);
        }

        /// <summary>A burning truck: no one aboard lives through it.</summary>
        public static void CharAboard(SwingVan van)
        {
            if (van == null) return;
            foreach (var o in van.passengers.ToArray())
                if (o != null && o.vanPassenger && !o.Dead)
                    SwingOpponentDamage.Hit(o, 0f, 0f, 10f, 5f, null, 9999f, true);
        }

        /// <summary>A van's occupants felt a jolt of this strength; a hard one kills riders.</summary>
        public static void Jolt(SwingVan van, float strength, Vector3 dir, bool his)
        {
            if (van == null) return;
            int dead = 0;
            foreach (var o in van.passengers.ToArray())
            {
                if (o == null || o.Dead || !o.vanPassenger) continue;
                SwingOpponentDamage.Hit(o, dir.x, dir.z, strength * 0.5f, strength * 0.1f, null, strength > 40f ? 9999f : strength, !his, -1, false, his);
                if (o.Dead) dead++;
            }
            if (dead > 0) Debug.Log($"[SWING] trucks · a jolt of {strength / U:0.0} m/s kills {dead} aboard");
        }

        /// <summary>Villains' vans within the radius (m) of the player go home.</summary>
        public static void RecallVillains(float radius)
        {
            if (_motor == null) _motor = FindFirstObjectByType<SwingPlayerMotor>();
            Vector3 me = _motor != null ? _motor.transform.position * U : Vector3.zero;
            foreach (var v in _vans)
            {
                if (v == null || v.root == null || v.kind != SwingVan.Kind.Villain || v.loose || v.driven) continue;
                if ((v.root.position * U - me).magnitude > radius * U) continue;
                v.state = "recall";
                v.recallT = 0f;
            }
        }

        /// <summary>Blood thrown from a man hit in a crowd at the trucks.</summary>
        public static void Spatter(Vector3 at, Vector3 dir) => SwingCarGore.Spatter(at, dir * 3f + Vector3.up, 30f, 2f);

        /// <summary>Puts every city truck away (hidden, reset); returns how many.</summary>
        public static int PoolAll()
        {
            int n = 0;
            foreach (var v in _vans)
            {
                if (v == null || v.root == null || v.driven || !v.initialized) continue;
                v.loose = v.wrecked = v.taken = false;
                v.lv = Vector3.zero;
                v.speed = 0f;
                v.initialized = false;
                v.SetVisible(false);
                n++;
            }
            return n;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            if (_motor == null) _motor = FindFirstObjectByType<SwingPlayerMotor>();
            Rigidbody rb = _motor != null ? _motor.GetComponent<Rigidbody>() : null;
            foreach (var v in Vans)
            {
                if (v == null || v.root == null || !v.initialized || !Steps(v)) continue;
                if (v.loose) v.StepLoose(dt);
                else if (v.state == "hunt" && v.speed >= 0f) Roam(v, dt);
                if (_motor != null) v.CollidePlayer(_motor.transform, rb, _motor);
            }
        }

        /// <summary>A roaming van drives its lane at a cruise, and turns back where the road ends.</summary>
        private static void Roam(SwingVan v, float dt)
        {
            v.speed = Mathf.MoveTowards(v.speed, Cruise, 40f * dt);
            Vector3 fwd = v.alongZ ? new Vector3(0f, 0f, v.dir) : new Vector3(v.dir, 0f, 0f);
            Vector3 ahead = v.pos + fwd * (v.BoxHalfL + 30f);
            if (!SwingRoads.RoadAllowed(ahead.x, ahead.z, 12f) || SwingVan.MoveCrowded(v, ahead.x, ahead.z))
            {
                float centre = SwingRoads.CentreLine(v.alongZ, v.lane);
                v.dir = -v.dir;
                v.lane = SwingRoads.LaneAt(v.alongZ, centre, v.dir, 0);
                v.speed = 0f;
                fwd = -fwd;
            }
            v.pos += fwd * v.speed * dt;
            if (v.alongZ) v.pos.x = Mathf.MoveTowards(v.pos.x, v.lane, 20f * dt);
            else v.pos.z = Mathf.MoveTowards(v.pos.z, v.lane, 20f * dt);
            v.yaw = Mathf.Atan2(fwd.x, fwd.z);
            v.WriteTransform(dt, Time.time);
        }
    }
}
