/*
 * Keeps police cruisers built on street-car shells and steps the listed ones each frame. Make asks
 * SwingTraffic for a cruiser shell, links it back through shell.cruiser and hangs two lamp lights
 * on it. NewListedCruiser then adds it to the static _all list that every query and Update walk.
 * Report, PullOver, the Grab calls, the take calls and KillAboard only change a Cruiser's fields,
 * and Update reads those fields to drive, hold, settle and flash. Update copies position and yaw
 * back from the transform each frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Police cruisers: a street car shell of the cruiser kind with a light bar, its seated
    /// officers and its state (parked, responding to a report, held still, knocked loose, driven
    /// or taken by the player). Listed cruisers are the city's and are stepped here; others are
    /// made for a scene that keeps them itself. Positions are source units.
    /// </summary>
    public sealed class SwingCopCars : MonoBehaviour
    {
        /// <summary>
        /// Drive is the top speed in units of pos per second, and Arrive is the distance at which a
        /// responding cruiser parks.
        /// </summary>
        private const float U = 6.76f, Drive = 180f, Arrive = 80f;

        public enum Model { Marked, Unmarked }

        public sealed class Cruiser
        {
            public Transform root;
            public SwingTraffic.Car shell;
            public Transform barRed, barBlue;
            public Model model;
            public Vector3 pos, lv, target;
            public float yaw, speed, pullUntil;
            /// <summary>
            /// Update compares state with "responding" and "pursue"; the methods here also set
            /// "parked", "loose" and "taken".
            /// </summary>
            public string state = "parked";
            public bool loose, driven, taken, taking, crewDead;
            /// <summary>
            /// CarOf and KillAboard read responders.
            /// </summary>
            public readonly List<SwingOpponent> responders = new List<SwingOpponent>(2);
        }

        private static readonly List<Cruiser> _all = new List<Cruiser>(8);
        private static SwingCopCars _it;

        public static IReadOnlyList<Cruiser> AllCruisers => _all;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() { _it = null; _all.Clear(); }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot() => Ensure();

        private static void Ensure()
        {
            if (_it != null) return;
            // A component already in the scene is reused before a new one is made.
            _it = FindFirstObjectByType<SwingCopCars>();
            if (_it != null) return;
            var go = new GameObject("~SwingCopCars") { hideFlags = HideFlags.HideInInspector };
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingCopCars>();
        }

        /// <summary>A cruiser for a scene, under parent; it is not one of the city's.</summary>
        public static Cruiser NewCruiser(Transform parent, string name, int index, Model model)
        {
            var cr = Make(name, index, model);
            // Scene cruisers keep their world position under parent and aren't added to _all, so
            // Update never steps them.
            if (cr != null && parent != null) cr.root.SetParent(parent, true);
            return cr;
        }

        /// <summary>One of the city's cruisers; hands back its shell and light bar lamps.</summary>
        public static SwingTraffic.Car NewListedCruiser(int seed, out Transform red, out Transform blue, Model model)
        {
            var cr = Make("Cruiser " + seed, seed, model);
            // Both lamps are handed back, as null, even when making fails.
            red = cr?.barRed;
            blue = cr?.barBlue;
            if (cr == null) return null;
            Ensure();
            _all.Add(cr);
            return cr.shell;
        }

        private static Cruiser Make(string name, int index, Model model)
        {
            var traffic = SwingTraffic.Instance;
            if (traffic == null) return null;
            // Marked cars are near-white and unmarked ones near-black.
            Color paint = model == Model.Marked ? new Color(0.92f, 0.92f, 0.94f) : new Color(0.12f, 0.13f, 0.15f);
            SwingTraffic.Car shell = traffic.SpawnShell("cruiser", paint);
            if (shell == null || shell.root == null) return null;
            shell.root.name = name;
            // pos holds the root position times U.
            var cr = new Cruiser { root = shell.root, shell = shell, model = model, pos = shell.root.position * U };
            shell.cruiser = cr;
            // The bar sits on the roof, or hidden behind the grille on an unmarked car.
            Mesh cube = shell.root.Find("StreetBody/HeadBar")?.GetComponent<MeshFilter>()?.sharedMesh;
            float top = shell.kind.top / U;
            // On a marked car the bar sits 0.08 above the roof; on an unmarked one it sits at half
            // height at the front end. The two lamps stand 0.35 either side.
            Vector3 at = model == Model.Marked ? new Vector3(0f, top + 0.08f, 0f) : new Vector3(0f, shell.kind.h * 0.5f / U, shell.kind.l * 0.5f / U);
            cr.barRed = Lamp(shell.root, "BarRed", cube, at + Vector3.left * 0.35f, new Color(1f, 0.05f, 0.05f), model == Model.Marked);
            cr.barBlue = Lamp(shell.root, "BarBlue", cube, at + Vector3.right * 0.35f, new Color(0.1f, 0.3f, 1f), model == Model.Marked);
            // With on false both lamps start dark; the index phase matters only once flashing
            // starts.
            Flash(cr.barRed, cr.barBlue, index * 0.37f, false);
            return cr;
        }

        private static Transform Lamp(Transform car, string name, Mesh cube, Vector3 at, Color c, bool shown)
        {
            var t = new GameObject(name).transform;
            t.SetParent(car, false);
            t.localPosition = at;
            t.localScale = new Vector3(0.6f, 0.14f, 0.25f);
            if (cube != null && shown)
            {
                t.gameObject.AddComponent<MeshFilter>().sharedMesh = cube;
                // Each lamp gets its own material, so setting emission on its sharedMaterial
                // changes only that lamp.
                t.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse")) { name = name, color = c };
            }
            var l = t.gameObject.AddComponent<Light>();
            l.color = c;
            l.range = 12f;
            l.intensity = 2f;
            return t;
        }

        /// <summary>Alternates the bar's red and blue at 1.55 a second; off puts both out.</summary>
        public static void Flash(Transform red, Transform blue, float t, bool on)
        {
            // One cycle lasts about 0.645 s: t 0.2 gives 0.31 (red), and t 0.4 gives 0.62 (blue).
            bool redOn = on && Mathf.Repeat(t * 1.55f, 1f) < 0.5f;
            Light(red, redOn);
            Light(blue, on && !redOn);
        }

        private static void Light(Transform lamp, bool on)
        {
            if (lamp == null) return;
            var l = lamp.GetComponent<Light>();
            if (l != null) l.enabled = on;
            var r = lamp.GetComponent<Renderer>();
            // Emission is twice the light colour when on and black when off. Hidden unmarked lamps
            // have no renderer, so only their light is switched.
            if (r != null && l != null && r.sharedMaterial != null) r.sharedMaterial.SetColor("_EmissionColor", on ? l.color * 2f : Color.black);
        }

        /// <summary>Shows the officers seated in a police car: at the wheel and beside him.</summary>
        public static void Seats(SwingTraffic.Car car, bool driver, bool passenger)
        {
            if (car == null || car.root == null) return;
            // Build comes first, and the passenger is ensured before any seat is shown or hidden.
            SwingFidelityCar.Build(car);
            if (passenger) SwingFidelityCar.EnsurePassenger(car);
            SwingFidelityCar.SetCockpitVisible(car, driver || passenger);
            SwingFidelityCar.SetSeatedDriverVisible(car, driver);
            SwingFidelityCar.SetSeatedPassengerVisible(car, passenger);
        }

        /// <summary>A crime reported at a point: the nearest free cruiser answers it.</summary>
        public static void Report(Vector3 at)
        {
            Cruiser best = null;
            float bd = float.MaxValue;
            foreach (var c in _all)
            {
                // Cruisers that are driven, taken, loose, crewless or already responding are
                // skipped. If none are left the report goes unanswered, and on equal distances the
                // first listed wins.
                if (c.root == null || c.driven || c.taken || c.loose || c.crewDead || c.state == "responding") continue;
                float d = (c.pos - at).sqrMagnitude;
                if (d < bd) { bd = d; best = c; }
            }
            if (best == null) return;
            best.state = "responding";
            best.target = at;
            Debug.Log($"[SWING] police · a cruiser answers a report at ({at.x / U:0}, {at.z / U:0}) m");
        }

        /// <summary>Holds a cruiser still for the given seconds (renewed by calling again).</summary>
        public static void PullOver(Cruiser cr, float seconds)
        {
            if (cr == null) return;
            // Max keeps the later end, so a shorter call never cuts a longer hold.
            cr.pullUntil = Mathf.Max(cr.pullUntil, Time.time + seconds);
            cr.speed = 0f;
        }

        public static void LetGo(Cruiser cr) { if (cr != null) cr.pullUntil = 0f; }

        public static Cruiser CarOf(SwingOpponent o)
        {
            if (o == null) return null;
            foreach (var c in _all) if (c.responders.Contains(o)) return c;
            return null;
        }

        public static SwingTraffic.Car ShellNear(float x, float z, float reach, SwingTraffic.Car skip = null)
        {
            SwingTraffic.Car best = null;
            // bd starts at reach squared, so only shells strictly inside reach can win.
            float bd = reach * reach;
            foreach (var c in _all)
            {
                if (c.shell == null || c.shell == skip || c.root == null || !c.root.gameObject.activeInHierarchy) continue;
                float dx = c.pos.x - x, dz = c.pos.z - z, d = dx * dx + dz * dz;
                if (d < bd) { bd = d; best = c.shell; }
            }
            return best;
        }

        /// <summary>Whether a cruiser's footprint, widened by r, covers the point.</summary>
        public static bool CruiserAt(float x, float z, float r)
        {
            foreach (var c in _all)
            {
                if (c.root == null || !c.root.gameObject.activeInHierarchy) continue;
                // The offset is turned into the car's frame: dx·sin + dz·cos runs along its length
                // and the other term across. At yaw 0, along is just dz.
                float dx = x - c.pos.x, dz = z - c.pos.z, s = Mathf.Sin(c.yaw), co = Mathf.Cos(c.yaw);
                if (Mathf.Abs(dx * s + dz * co) < c.shell.kind.l * 0.5f + r && Mathf.Abs(dx * co - dz * s) < c.shell.kind.w * 0.5f + r) return true;
            }
            return false;
        }

        /// <summary>Shortens a lane car's clear road to stop behind a cruiser in its lane.</summary>
        public static float NarrowGapForLane(SwingTraffic.Car c, float gap)
        {
            if (c == null) return gap;
            foreach (var cr in _all)
            {
                if (cr.shell == c || cr.root == null || !cr.root.gameObject.activeInHierarchy) continue;
                float across = c.alongZ ? cr.pos.x : cr.pos.z, along = c.alongZ ? cr.pos.z : cr.pos.x;
                // A cruiser counts as in the lane when its centre is within half its width plus
                // 10.96 across.
                if (Mathf.Abs(across - c.lane) > cr.shell.kind.w * 0.5f + 10.96f) continue;
                // ahead is the clear road to the cruiser's tail, less the car's nose reach and 4.
                // Only cruisers with ahead above −43.68 count, and gap only ever shrinks.
                float ahead = (along - c.pos) * c.dir - cr.shell.kind.l * 0.5f - c.NoseReach - 4f;
                if (ahead > -43.68f && ahead < gap) gap = ahead;
            }
            return gap;
        }

        /// <summary>A blast or blow over an area: cruisers inside are thrown off it. Returns how many.</summary>
        public static int StrikeAt(Vector3 point, float radius, Vector3 origin, float force, float lift, float spin, bool falloff)
        {
            int n = 0;
            foreach (var c in _all.ToArray())
            {
                if (c.root == null || c.driven) continue;
                // The push runs from origin, but membership is measured from point, both
                // flattened.
                Vector3 d = c.pos - origin;
                d.y = 0f;
                float dist = Vector3.Distance(new Vector3(c.pos.x, 0f, c.pos.z), new Vector3(point.x, 0f, point.z));
                if (dist > radius) continue;
                // With falloff the strength drops from 1 at the centre to 0.4 at the edge; halfway
                // out gives 0.7.
                float fall = falloff ? Mathf.Lerp(1f, 0.4f, dist / Mathf.Max(0.01f, radius)) : 1f;
                // A cruiser exactly at origin is pushed along +z.
                d = d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.forward;
                GrabImpulse(c, d.x * force * fall, d.z * force * fall, spin * fall);
                GrabLift(c, lift * fall);
                // Damage scales with force·fall / 160, clamped to 0.35..1.6, so force 400 at full
                // strength gives 1.6.
                SwingCarDamage.Struck(c.shell, c.root.position + Vector3.up * 0.6f, d, Mathf.Clamp(force * fall / 160f, 0.35f, 1.6f));
                n++;
            }
            return n;
        }

        public static void GrabImpulse(Cruiser cr, float vx, float vz, float spin)
        {
            if (cr == null || cr.shell == null || cr.driven) return;
            cr.loose = true;
            // GrabImpulse sets the state to "loose"; GrabLift only sets the flag and leaves the
            // state as it was.
            cr.state = "loose";
            SwingLooseCars.GoLoose(cr.shell, vx, vz, spin, 0f, true);
        }

        public static void GrabLift(Cruiser cr, float dy)
        {
            if (cr == null || cr.shell == null || cr.driven) return;
            cr.loose = true;
            SwingLooseCars.AddLift(cr.shell, dy);
        }

        public static void GrabCapPlanar(Cruiser cr, float max)
        {
            if (cr != null && cr.shell != null) SwingLooseCars.CapPlanar(cr.shell, max);
        }

        /// <summary>Everyone aboard dies (a fire or blast in the car).</summary>
        public static void KillAboard(Cruiser cr, Vector3 mid, bool his)
        {
            if (cr == null || cr.crewDead) return;
            cr.crewDead = true;
            // Parking the car stops any response. Only living responders marked vanPassenger are
            // hit, pushed away from mid.
            cr.state = "parked";
            foreach (var o in cr.responders)
                if (o != null && o.vanPassenger && !o.Dead)
                {
                    Vector3 d = o.N[0].pos / U - mid;
                    SwingOpponentDamage.Hit(o, d.x, d.z, 40f, 10f, null, 9999f, !his, -1, false, his);
                }
            Seats(cr.shell, false, false);
        }

        /// <summary>A round along a to b into an officer seated in a cruiser; true when one is hit.</summary>
        public static bool ShootAboard(Vector3 a, Vector3 b, Vector3 vel, float hole, out bool killed, bool his, SwingOpponent owner)
        {
            killed = false;
            foreach (var c in _all)
            {
                if (c.shell == null || c.crewDead || c.driven) continue;
                Transform[] seats = { SwingFidelityCar.SeatedDriverTransform(c.shell), SwingFidelityCar.SeatedPassengerTransform(c.shell) };
                foreach (var s in seats)
                {
                    if (s == null || !s.gameObject.activeInHierarchy) continue;
                    // The chest point sits 0.55 up and 0.16 back in the seat's frame.
                    Vector3 chest = s.TransformPoint(new Vector3(0f, 0.55f, -0.16f));
                    Vector3 ab = b - a;
                    // t clamps the chest's projection onto the round to 0..1, and a hit needs the
                    // nearest point within 0.3 of the chest.
                    float t = Mathf.Clamp01(Vector3.Dot(chest - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
                    if ((a + ab * t - chest).sqrMagnitude > 0.3f * 0.3f) continue;
                    killed = true;
                    // The first hit ends the search, with killed true and that seat hidden.
                    s.gameObject.SetActive(false);
                    SwingGore.RoundBlood(chest, ab.normalized, hole, 0.5f, new Color(0.1f, 0.12f, 0.2f), false);
                    if (his) SwingBystanders.ByHim(SwingBystanders.Side.Officer, false, true, 1f, "officer killed", chest);
                    return true;
                }
            }
            return false;
        }

        /// <summary>A blow on the street reaching officers seated in cruisers; returns how many it struck.</summary>
        public static int StruckAboard(in SwingBystanders.SeatBlow b)
        {
            int n = 0;
            foreach (var c in _all)
            {
                // Cruisers under b.not are left out.
                if (c.shell == null || c.crewDead || c.driven || (b.not != null && c.root != null && c.root.IsChildOf(b.not))) continue;
                Transform s = SwingFidelityCar.SeatedDriverTransform(c.shell);
                if (s == null || !s.gameObject.activeInHierarchy) continue;
                // Only the driver's seat is tested, and the area test applies only when b.only is
                // null.
                if (b.only == null && b.Near(s.position, 0.4f, true) < 0f) continue;
                if (!SwingBystanders.SeatReady(c, in b)) continue;
                n++;
                if (b.lethal) KillAboard(c, b.at, b.his);
            }
            return n;
        }

        /// <summary>The player takes a cruiser's wheel; true when there is an officer to pull out.</summary>
        public static bool BeginTake(Cruiser cr)
        {
            if (cr == null) return false;
            cr.taking = true;
            // The car is held 30 s while the take plays out.
            PullOver(cr, 30f);
            Transform d = SwingFidelityCar.SeatedDriverTransform(cr.shell);
            // taking is set in every case, but the result is true only when a live driver is
            // shown.
            return d != null && d.gameObject.activeInHierarchy && !cr.crewDead;
        }

        public static void CancelTake(Cruiser cr)
        {
            if (cr == null) return;
            cr.taking = false;
            cr.pullUntil = 0f;
        }

        /// <summary>The officer is out on the given side; the car is the player's.</summary>
        public static void FinishTake(Cruiser cr, float side)
        {
            if (cr == null) return;
            cr.taking = false;
            SwingFidelityCar.SetSeatedDriverVisible(cr.shell, false);
            Commandeer(cr);
        }

        public static void Commandeer(Cruiser cr)
        {
            if (cr == null) return;
            // driven and taken both go true, and the bar goes dark.
            cr.driven = cr.taken = true;
            cr.loose = false;
            cr.state = "taken";
            cr.pullUntil = 0f;
            Flash(cr.barRed, cr.barBlue, 0f, false);
        }

        public static void Relinquish(Cruiser cr)
        {
            if (cr == null) return;
            // taken stays true, so Report and Update's responding branch keep skipping this car.
            cr.driven = false;
            cr.state = "parked";
            cr.speed = 0f;
        }

        /// <summary>Takes every city cruiser off the street but one being driven; returns how many.</summary>
        public static int PutAllAway()
        {
            int n = 0;
            var traffic = SwingTraffic.Instance;
            // Walking backward lets RemoveAt go on without skipping an entry.
            for (int i = _all.Count - 1; i >= 0; i--)
            {
                var c = _all[i];
                if (c.driven) continue;
                _all.RemoveAt(i);
                n++;
                // The shell is despawned through traffic when it can be; otherwise its root is
                // destroyed.
                if (c.shell != null && traffic != null) traffic.DespawnCar(c.shell);
                else if (c.root != null) Destroy(c.root.gameObject);
            }
            return n;
        }

        private void Update()
        {
            float dt = Time.deltaTime, now = Time.time;
            // The list is walked backward because cruisers with destroyed roots are removed along
            // the way.
            for (int i = _all.Count - 1; i >= 0; i--)
            {
                var c = _all[i];
                if (c.root == null) { _all.RemoveAt(i); continue; }
                if (c.loose)
                {
                    SwingLooseCars.ReadState(c.shell, out c.lv, out _);
                    // Once Resting holds for the shell, the cruiser parks and its shell is
                    // released from loose handling.
                    if (SwingLooseCars.Resting(c.shell, 2f)) { c.loose = false; c.state = "parked"; SwingLooseCars.Release(c.shell); c.shell.loose = false; }
                }
                else if (!c.driven && !c.taken && now >= c.pullUntil && c.state == "responding")
                {
                    Vector3 to = c.target - c.pos;
                    to.y = 0f;
                    // Within Arrive of the target, the cruiser parks at speed 0.
                    if (to.magnitude < Arrive) { c.state = "parked"; c.speed = 0f; }
                    else
                    {
                        // Speed rises by 60 a second toward Drive, so it reaches 180 from rest in
                        // 3 s.
                        c.speed = Mathf.MoveTowards(c.speed, Drive, 60f * dt);
                        c.yaw = Mathf.Atan2(to.x, to.z);
                        Vector3 p = c.pos + to.normalized * c.speed * dt;
                        // The cruiser heads straight for the target, and its height follows the
                        // street surface.
                        p.y = SwingCityBoxes.StreetSurfaceHeightAt(p.x, p.z);
                        c.root.SetPositionAndRotation(p / U, Quaternion.Euler(0f, c.yaw * Mathf.Rad2Deg, 0f));
                        SwingFidelityCar.Animate(c.shell, 0f, c.speed, 0f, dt);
                    }
                }
                else if (now < c.pullUntil) c.speed = 0f;
                // These are read back every frame, so moves made elsewhere (loose or driven) show
                // up in pos and yaw.
                c.pos = c.root.position * U;
                c.yaw = c.root.eulerAngles.y * Mathf.Deg2Rad;
                if (c.driven) c.speed = Mathf.Abs(c.shell.vel);
                // Bars flash only while responding or pursuing, each cruiser offset by 0.37 s per
                // index.
                Flash(c.barRed, c.barBlue, now + i * 0.37f, c.state == "responding" || c.state == "pursue");
            }
        }
    }
}
