/*
 * Keeps a Burn record for each vehicle, fed by hits (Hurt), blasts (Blast, Blasted) and direct
 * heat (Heat), and lights a car once its heat reaches one. Each frame Update walks the records: it
 * drips leaking fuel, cools unlit heat, douses cars in the sea, and drives flames, light, cinders
 * and spreading fire from a strength curve that runs from 0 up to 1.25. When the fuse runs out it
 * calls Explode, which with its jet and boat versions detonates, sheds glass and parts through
 * coroutines, chars the paint and lays a road scorch. Damp and the sea put fires out, and Forget
 * and ClearAll undo them. The Net methods replay another machine's fires, using a static flag that
 * lets Ignite skip its ownership check.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// Sets fire to vehicles that rounds, blasts and hits heat up. A car catches, burns for its
    /// fuse with its own flames, smoke and light, and then blows up: glass out, parts off, the
    /// body charred and a scorch left on the road. Water puts a fire out; the sea douses one.
    /// A fire set by his round is marked as his.
    /// </summary>
    public sealed class SwingCarFire : MonoBehaviour
    {
        /// <summary>
        /// Car kind sizes (w, h, l) are in source units: dividing by this gives metres, and
        /// multiplying a local metre offset by it converts back, as Hurt does.
        /// </summary>
        private const float U = 6.76f; // source unit → metres

        /// <summary>
        /// Both collections hold the same Burn records. The dictionary finds one by car and the
        /// list gives an order for the per-frame walk, so every add and remove must touch both.
        /// </summary>
        private readonly Dictionary<SwingTraffic.Car, Burn> _burns = new Dictionary<SwingTraffic.Car, Burn>();
        private readonly List<Burn> _list = new List<Burn>(16);
        /// <summary>
        /// True only while NetLit or NetBlown are inside Ignite, and reset in a finally block so an
        /// exception can't leave it set.
        /// </summary>
        private static bool _net;             // see Ignite()

        /// <summary>
        /// One record per vehicle ever heated, made by Get and kept after the fire ends. Its heat,
        /// tank leak and blown flag last until Forget, ClearAll or the loss of the car's root
        /// removes it.
        /// </summary>
        private sealed class Burn
        {
            public SwingTraffic.Car car;
            /// <summary>
            /// Set only when Get first creates the record; a cruiser is not thrown loose when it
            /// blows up but is given 999 damage instead.
            /// </summary>
            public bool cruiser;
            public float heat;            // rises as round energy reaches the car
            public bool lit;              // has caught — the timer is running
            public bool blown;            // the timer ran out: it's up now, and it stays up
            /// <summary>
            /// litAt is Time.time when it caught, or backdated by NetLit; fuse is the seconds from
            /// litAt to the blast, shortened by nearer blasts and lengthened by water.
            /// </summary>
            public float litAt, fuse;
            public float blownAt;         // when it went up, for the glow and the fade
            /// <summary>
            /// The CarFire object parented to the car; destroying it removes the emitters and the
            /// light together.
            /// </summary>
            public Transform fx;
            public ParticleSystem flames, smoke, embers;
            public Light light;
            /// <summary>
            /// A random offset from 0 to 100 that keeps each car's light flicker out of step with
            /// the others.
            /// </summary>
            public float seed;
            public Renderer[] rends;      // its paint, kept and given back if it's undone
            /// <summary>
            /// mats[i] holds the original shared materials of rends[i], which Undo puts back.
            /// </summary>
            public Material[][] mats;
            public bool told;             // said so once, when it's his that's on fire
            public float wet;             // water that has reached it
            public float leakUntil;       // until when its fuel is running out
            public float leakAt;          // when the next drop falls
            public float spreadAt;        // when to catch the next ring of things
            public float hisHeat;         // heat sent by his round
            public bool his;              // the fire is his: stamped when it catches if his heat was at least half
        }

        /// <summary>
        /// The single instance; every static method returns early while it is null.
        /// </summary>
        private static SwingCarFire _it;
        /// <summary>
        /// Runs once after the first scene loads and makes a persistent instance unless one is
        /// already in the scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (FindFirstObjectByType<SwingCarFire>() != null)
            {
                return;
            }
            var go = new GameObject("~SwingCarFire");
            Object.DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingCarFire>();
        }

        private void Awake()
        {
            // A scene-placed instance also takes the static slot, so static calls reach whichever
            // instance woke last.
            _it = this;
        }

        /// <summary>
        /// Round energy within this of a car's centre catches it.
        /// </summary>
        private const float BlastRadius = 9f;

        /// <summary>
        /// A jet's blast radius, and the water a burning car takes before it goes out.
        /// </summary>
        private const float JetBlast = 15f;

        /// <summary>
        /// How many panes a blast throws.
        /// </summary>
        private const int ThrowPanes = 2;

        /// <summary>
        /// Set when a replay poses the glow at a replay time; once the replay has ended, Update
        /// calls GlowBack to restore the live glow.
        /// </summary>
        private bool _glowPosed;

        /// <summary>
        /// Road scorch quads, oldest first, capped at thirty by Scorch and emptied by ClearAll.
        /// </summary>
        private static readonly List<Transform> _scorches = new List<Transform>(32);

        /// <summary>
        /// Reused scratch list, filled by SwingStoreResponders.Shells during Blast and cleared
        /// right after.
        /// </summary>
        private static readonly List<SwingTraffic.Car> _shells = new List<SwingTraffic.Car>(8);

        /// <summary>
        /// Reused scratch list for Glass, copied to an array and cleared before Glass returns.
        /// </summary>
        private static readonly List<Pane> _panes = new List<Pane>(12);

        /// <summary>
        /// Engine health left by the fire: 1 when not burning and 0 once blown. While burning it
        /// falls 1.4 times faster than the fuse, reaching zero at about 71 percent of it. With an 8
        /// s fuse, 4 s in gives 1 − 0.5 × 1.4 = 0.3, and zero comes at about 5.7 s. The fuse is
        /// floored at 0.5 s so a tiny fuse doesn't make a near-zero divisor.
        /// </summary>
        public static float EngineLeft(SwingTraffic.Car car)
        {
            if (_it == null || car == null || !_it._burns.TryGetValue(car, out var b) || !b.lit)
            {
                return 1f;
            }

            if (b.blown)
            {
                return 0f;
            }

            return Mathf.Clamp01(1f - (Time.time - b.litAt) / Mathf.Max(0.5f, b.fuse) * 1.4f);
        }

        /// <summary>
        /// A car counts as burning from the moment it catches until it is put out, including after
        /// it has blown.
        /// </summary>
        public static bool Burning(SwingTraffic.Car car)
        {
            return _it != null && car != null && _it._burns.TryGetValue(car, out var b) && b.lit;
        }

        /// <summary>
        /// Nothing but a fresh record resets blown, so this stays true even after water puts the
        /// wreck out.
        /// </summary>
        public static bool Blown(SwingTraffic.Car car)
        {
            return _it != null && car != null && _it._burns.TryGetValue(car, out var b) && b.blown;
        }

        /// <summary>
        /// Whether this fire is his — stamped when it lit if his round was at least half its heat.
        /// Cleared when it's put out.
        /// </summary>
        public static bool HisFire(SwingTraffic.Car car)
        {
            return _it != null && car != null && _it._burns.TryGetValue(car, out var b) && b.lit && b.his;
        }

        /// <summary>
        /// A hit on a car: a round in the tank starts a fuel leak, and every hit adds heat — more
        /// from a round, more again when the engine is nearly gone.
        /// </summary>
        public static void Hurt(SwingTraffic.Car car, Vector3 local, SwingCarDamage.Zone zone, float force, bool round, bool his = false, bool? tankHit = null)
        {
            if (_it == null || car == null || car.root == null || force <= 0f)
            {
                return;
            }

            // A round counts as his when the caller says so or when the crew flag is set at the
            // moment of the hit.
            his |= SwingCabCrew.HisRound;
            Burn b = _it.Get(car);
            float l = car.kind.l / U;
            float h = car.kind.h / U;
            SwingVan van = car.truck;
            SwingAircraft jet = car.jet;
            // Where the round landed decides whether it hit the tank. For rounds an explicit
            // tankHit wins. Otherwise a boat counts its whole hull box (local scaled back to
            // source units against half the kind's size), a jet asks its engines, and a van with a
            // tank box tests against that box. Any other car counts its rear lower part: more than
            // 18 percent of its length behind the centre and below half its height. A hit that is
            // not a round never counts as the tank.
            bool tank = round && tankHit.HasValue
                ? tankHit.Value
                : round && (car.boat != null
                    ? InBox(local * U, new Vector3(car.kind.w, car.kind.h, car.kind.l) * 0.5f)
                    : jet != null
                        ? jet.InEngines(local)
                        : van != null && van.bodywork && van.tankHalf.x > 0f
                            ? InBox(local * U - van.tankAt, van.tankHalf)
                            : local.z < -l * 0.18f && local.y < h * 0.5f);
            // A holed tank leaks for 25 s from the latest hit, even on a car already burning;
            // boats never leak.
            if (tank && !b.blown && car.boat == null)
            {
                b.leakUntil = Time.time + 25f;
            }

            // Heat builds only on a car that hasn't caught yet, though the leak above still
            // renews.
            if (b.blown || b.lit)
            {
                return;
            }

            float engine = SwingCarDamage.Engine(car);
            float add;
            // Heat per unit of force: 0.06 in the tank, nothing for a boat outside its tank, 0.024
            // for a round in the default zone of a non-jet, and 0.006 elsewhere; hits that aren't
            // rounds give 0.004. A round of force 10 in the tank adds 0.6, so a second one lights
            // the car.
            if (round)
            {
                add = force * (tank ? 0.06f
                    : car.boat != null ? 0f
                    : zone == default(SwingCarDamage.Zone) && jet == null ? 0.024f
                    : 0.006f);
            }
            else
            {
                add = force * 0.004f;
            }

            // An engine below 0.2 adds 0.012 per unit of force for rounds and 0.016 for other
            // hits, so a force-10 round in the default zone gives 0.24 + 0.12 = 0.36.
            if (engine < 0.2f)
            {
                add += force * (round ? 0.012f : 0.016f);
            }

            b.heat += add;
            if (his)
            {
                b.hisHeat += add;
            }

            // Catching from hits gives a long fuse of 6.5 to 10 s.
            if (b.heat >= 1f)
            {
                _it.Ignite(b, Random.Range(6.5f, 10f));
            }
        }

        /// <summary>
        /// True when d lies strictly inside the axis-aligned box with half-extents half, centred on
        /// the origin.
        /// </summary>
        private static bool InBox(Vector3 d, Vector3 half)
        {
            return Mathf.Abs(d.x) < half.x && Mathf.Abs(d.y) < half.y && Mathf.Abs(d.z) < half.z;
        }

        /// <summary>
        /// Tests whether a vehicle counts as in the water. A land vehicle must be off land in the
        /// ocean map (queried in source units) and have its root below the given height. A boat
        /// instead tests whether its middle has sunk a fixed depth below the ocean surface at that
        /// point, so below is ignored for boats.
        /// </summary>
        private static bool InSea(SwingTraffic.Car car, float below)
        {
            Transform t = car.root;
            if (car.boat == null)
            {
                return !SwingOcean.IsLand(t.position.x * U, t.position.z * U) && t.position.y < below;
            }

            Vector3 mid = t.TransformPoint(new Vector3(0f, car.kind.h / U * 0.5f, 0f));
            return mid.y < -2.0710058f + SwingOcean.HeightAt(mid.x, mid.z);
        }

        /// <summary>
        /// A blast heats every car, cruiser, shell and van around it, and the boats.
        /// </summary>
        public static void Blast(Vector3 at, float radius)
        {
            if (_it == null)
            {
                return;
            }

            // Vehicles are measured from their own centre, except vans, which are measured from
            // the nearest point on their box so a long van is reached by a blast near either end.
            // Boats are handed to SwingBoats rather than heated here.
            SwingTraffic traffic = SwingTraffic.Instance;
            if (traffic != null)
            {
                foreach (SwingTraffic.Car car in traffic.Cars)
                {
                    _it.Heat(car, at, radius);
                }
            }

            var cruisers = SwingCopCars.AllCruisers;
            if (cruisers != null)
            {
                foreach (SwingCopCars.Cruiser cruiser in cruisers)
                {
                    if (cruiser != null && cruiser.shell != null)
                    {
                        // Cruisers pass true, so a record first created here is marked as a
                        // cruiser.
                        _it.Heat(cruiser.shell, at, radius, true);
                    }
                }
            }

            SwingStoreResponders.Shells(_shells);
            for (int i = 0; i < _shells.Count; i++)
            {
                _it.Heat(_shells[i], at, radius);
            }

            // Cleared after use so the static list carries nothing into the next Blast.
            _shells.Clear();
            var vans = SwingVanController.AllVans;
            for (int i = 0; vans != null && i < vans.Count; i++)
            {
                SwingVan van = vans[i];
                // Skips vans that are unbuilt, uninitialised or hidden; a wrecked army van is not
                // reheated by a blast.
                if (van == null || !van.bodywork || !van.initialized || van.root == null
                    || !van.root.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (van.army && van.wrecked)
                {
                    continue;
                }

                _it.HeatBy(van.AsCar(), (van.NearestOnBox(at) - at).magnitude, radius);
            }

            SwingBoats.Blasted(at, radius);
        }

        /// <summary>
        /// Adds heat straight to a car; it catches at one.
        /// </summary>
        public static void Heat(SwingTraffic.Car car, float amount, bool player)
        {
            if (_it == null || car == null || car.root == null || amount <= 0f)
            {
                return;
            }

            Burn b = _it.Get(car);
            if (b.blown || b.lit)
            {
                return;
            }

            // Unlike blast heat, direct heat never touches a car that is already alight or blown.
            b.heat += amount;
            // The heat counts toward his share when the caller marks it as the player's, or when
            // his round flag is set now.
            if (player || SwingCabCrew.HisRound)
            {
                b.hisHeat += amount;
            }

            SwingLooseCars.Wake(car);
            if (b.heat >= 1f)
            {
                // Direct heat gives a fuse of 5 to 8.5 s.
                _it.Ignite(b, Random.Range(5f, 8.5f));
            }
        }

        /// <summary>
        /// Drops a car's fire and gives its paint back.
        /// </summary>
        public static void Forget(SwingTraffic.Car car)
        {
            // Fire that SwingFire has attached to the car is cleared even when this component
            // holds no record for it.
            if (car != null)
            {
                SwingFire.ClearOn(car.root);
            }

            if (_it == null || car == null || !_it._burns.TryGetValue(car, out var b))
            {
                return;
            }

            // Undo restores the paint and destroys the fire object before the record leaves both
            // collections.
            _it.Undo(b);
            _it._burns.Remove(car);
            _it._list.Remove(b);
        }

        /// <summary>
        /// Puts every burning car out and clears the scorches — his death's reset.
        /// </summary>
        public static int ClearAll()
        {
            // The count returned is every record dropped, including cars that were only warm and
            // never caught.
            int n = 0;
            if (_it != null)
            {
                for (int i = 0; i < _it._list.Count; i++)
                {
                    Burn b = _it._list[i];
                    if (b.car != null && b.car.root != null)
                    {
                        SwingFire.ClearOn(b.car.root);
                    }
                    _it.Undo(b);
                    n++;
                }

                // Cleared once after the loop rather than per item, so the loop index stays valid.
                _it._burns.Clear();
                _it._list.Clear();
            }

            // Scorches are static and are cleared even when no instance exists.
            for (int i = 0; i < _scorches.Count; i++)
            {
                if (_scorches[i] != null)
                {
                    Object.Destroy(_scorches[i].gameObject);
                }
            }

            _scorches.Clear();
            return n;
        }

        /// <summary>
        /// Adds every burning car's fire as a light source: position and heat, the heat rising over
        /// its fuse and falling away after it went up.
        /// </summary>
        public static int Burning(List<Vector4> into)
        {
            // Each entry holds the point at half the car's height above its root as xyz, and the
            // strength as w.
            if (_it == null || into == null)
            {
                return 0;
            }

            int n = 0;
            float now = Time.time;
            for (int i = 0; i < _it._list.Count; i++)
            {
                Burn b = _it._list[i];
                if (!b.lit || b.car == null || b.car.root == null
                    || !b.car.root.gameObject.activeInHierarchy || b.car.boat != null)
                {
                    continue;
                }

                // Uses the same curve as Update. While burning it rises from 0.25 at the catch to
                // 1 at the fuse. After the blast it starts at 1.25, falls to 0.55 over 32 s, then
                // drops 0.04 a second to zero at about 45.75 s. For example, 40 s after the blast
                // it is 0.55 − 8/25 = 0.23.
                float alpha;
                if (!b.blown)
                {
                    alpha = Mathf.Lerp(0.25f,
                        1f,
                        Mathf.Clamp01((now - b.litAt) / Mathf.Max(0.5f, b.fuse)));
                }
                else
                {
                    float t = now - b.blownAt;
                    alpha = t < 32f
                        ? Mathf.Lerp(1.25f,
                            0.55f,
                            t / 32.0f)
                        : Mathf.Max(0f, 0.55f - (t - 32f) / 25f);
                }

                // Faint fires are left out; this cuts in at about 44.5 s after a blast.
                if (alpha <= 0.05f)
                {
                    continue;
                }

                // Boats were skipped above, so only land vehicles and jets are reported.
                Vector3 c = b.car.root.position + Vector3.up * (b.car.kind.h / U * 0.5f);
                // Strength is 2.4 times alpha capped at 1, so the early part of the 1.25 peak
                // reports the same 2.4 as a full-grown fire, while 0.23 reports 0.552.
                into.Add(new Vector4(c.x, c.y, c.z, 2.4f * Mathf.Min(1f, alpha)));
                n++;
            }

            return n;
        }

        /// <summary>
        /// Water hits burning cars in the radius: a burning one's fuse is stretched and it goes out
        /// once wet enough; a blown one cools faster and goes out once long enough gone. Returns how
        /// many burning cars the water reaches.
        /// </summary>
        public static int Damp(Vector3 at, float radius, float amount)
        {
            if (_it == null || amount <= 0f)
            {
                return 0;
            }

            // Only lit records are considered, so a car that has been put out is not counted
            // again.
            int hits = 0;
            for (int i = 0; i < _it._list.Count; i++)
            {
                Burn b = _it._list[i];
                if (!b.lit || b.car == null || b.car.root == null
                    || !b.car.root.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // the radius plus the car's own half-length
                float reach = radius + b.car.kind.l / U * 0.5f;
                if ((b.car.root.position - at).sqrMagnitude > reach * reach)
                {
                    continue;
                }

                hits++;
                // Wetness adds up across calls and only PutOut resets it, so several small hoses
                // work together.
                b.wet += amount;
                // A burning car's fuse grows by 1.3 s per unit of water, and the fire goes out
                // once total water passes JetBlast (15). At 2 per call, the eighth call (16) puts
                // it out, having added 20.8 s to the fuse.
                if (!b.blown)
                {
                    b.fuse += amount * 1.3f;
                    if (b.wet > JetBlast)
                    {
                        _it.PutOut(b);
                    }
                }
                else
                {
                    // A blown car is aged instead: each unit of water pulls blownAt back 4 s so
                    // its glow and flames fade sooner. It goes out once it counts as more than 57
                    // s gone.
                    b.blownAt -= amount * 4f;
                    if (Time.time - b.blownAt > 57f)
                    {
                        _it.PutOut(b);
                    }
                }
            }

            return hits;
        }

        /// <summary>
        /// Ends a fire without undoing the char: blown stays set, and heat, water and his share
        /// restart from zero so heat can build again.
        /// </summary>
        private void PutOut(Burn b)
        {
            if (b.fx != null)
            {
                // The object is destroyed after a 4 s delay, while StopFx lets the particles
                // already in the air finish.
                Object.Destroy(b.fx.gameObject, 4f);
                StopFx(b);
                b.fx = null;
            }

            b.lit = false;
            b.heat = 0f;
            b.wet = 0f;
            b.hisHeat = 0f;
            b.his = false;
            // Reports the fire out on the network, including when the call came from NetOut.
            SwingNet.CarFireOut(b.car);
            if (b.car != null && b.car.root != null)
            {
                SwingFire.SteamAt(b.car.root.position + Vector3.up * 0.8f, 1.4f);
            }

            Debug.Log("[SWING] car fire · " + (b.car != null && b.car.root != null ? b.car.root.name : "a car")
                                             + " put out under the hose");
        }

        // ---- finding and heating cars -------------------------------------------

        private Burn Get(SwingTraffic.Car car, bool cruiser = false)
        {
            // Records are made on first contact; the cruiser flag and seed are fixed then and
            // never revisited.
            if (!_burns.TryGetValue(car, out var b))
            {
                b = new Burn { car = car, cruiser = cruiser, seed = Random.value * 100f };
                _burns[car] = b;
                _list.Add(b);
            }

            return b;
        }

        /// <summary>
        /// Distance is taken from the car's middle along its own up axis, so a car on its side is
        /// measured from the middle of its body.
        /// </summary>
        private void Heat(SwingTraffic.Car car, Vector3 at, float radius, bool cruiser = false)
        {
            if (car == null || car.root == null || !car.root.gameObject.activeInHierarchy)
            {
                return;
            }

            Vector3 mid = car.root.position + car.root.up * (car.kind.h / U * 0.5f);
            HeatBy(car, (mid - at).magnitude, radius, cruiser);
        }

        /// <summary>
        /// One car's heat at a strike range the caller already measured.
        /// </summary>
        public static void Blasted(SwingTraffic.Car car, float d, float radius)
        {
            if (_it == null || car == null || car.root == null || !car.root.gameObject.activeInHierarchy)
            {
                return;
            }

            _it.HeatBy(car, d, radius);
        }

        /// <summary>
        /// Heat falls off with the square of distance over 1.25 times the blast radius: k = 1 −
        /// d/reach, and the car gains 2.6k². With radius 9 (reach 11.25), a car at the centre gains
        /// 2.6, one at 5.6 m gains 0.65 and one at 9 m gains 0.104. One blast alone therefore
        /// lights a cold car only within about 4.3 m.
        /// </summary>
        private void HeatBy(SwingTraffic.Car car, float d, float radius, bool cruiser = false)
        {
            float reach = radius * 1.25f;
            if (d > reach)
            {
                return;
            }

            Burn b = Get(car, cruiser);
            // A lit car still takes blast heat, unlike with Hurt and Heat, so a nearby blast can
            // hurry its fuse.
            if (b.blown)
            {
                return;
            }

            float k = 1f - d / reach;
            b.heat += 2.6f * k * k; // a clean hit or two from full, far less near the edge
            bool his = SwingCabCrew.HisRound;
            if (his)
            {
                b.hisHeat += 2.6f * k * k;
            }

            SwingLooseCars.Wake(car);
            // The fuse runs from 3.2 s at the edge of reach down to 0.45 s at the centre, plus up
            // to 0.6 s at random; k of 0.5 gives 1.825 to 2.425 s.
            if (b.heat >= 1f)
            {
                // nearer catches faster
                float fuse = Mathf.Lerp(3.2f, 0.45f, k) + Random.Range(0f, 0.6f);
                if (!b.lit)
                {
                    Ignite(b, fuse);
                }
                else
                {
                    // On a car already burning, the fuse is cut so that at most the new fuse
                    // remains. At age 2 s with an 8 s fuse and a new fuse of 1.5 s, the fuse
                    // becomes min(8, 3.5) = 3.5. A blast of his also stamps the fire as his.
                    b.fuse = Mathf.Min(b.fuse, Time.time - b.litAt + fuse);
                    if (his)
                    {
                        b.his = true;
                    }
                }
            }
        }

        private void Ignite(Burn b, float fuse)
        {
            // Does nothing for a car already alight or blown, or one whose root is gone.
            if (b.lit || b.blown || b.car.root == null)
            {
                return;
            }

            // a fire the host owns is lit by the host's broadcast, not here
            if (!_net && SwingNet.CarFireIsHosts(b.car))
            {
                return;
            }

            if (InSea(b.car, 0.2f))
            {
                return; // lying in the water can't catch
            }

            b.lit = true;
            b.litAt = Time.time;
            b.fuse = fuse;
            // The fire is his when his heat is positive and at least half the total: heat 1.2 with
            // 0.6 of it his counts, but 0.5 of it does not.
            b.his = b.hisHeat > 0f && b.hisHeat * 2f >= b.heat;
            // The effects object must exist before the catch sound is placed at its position.
            Build(b);
            SwingAnatomy.PrepareForCarFire(b.car);
            // Falls back to a generic whoosh when no dedicated catch clip is loaded.
            SwingSfx.Sea(SwingSfx.Clip("car_fire_catch") != null ? "car_fire_catch" : "fire_whoosh", b.fx.position, 1.0f, 16.0f);
            // The told flag makes each record warn him at most once, whether he is in the car,
            // flying the jet or aboard the boat.
            if (SwingDriver.Active && SwingDriver.Instance != null && SwingDriver.Instance.Car == b.car && !b.told)
            {
                b.told = true;
                SwingCompass.Say("YOUR CAR IS ON FIRE  ·  GET OUT", new Color(1, 0.45f, 0.2f), 3.5f);
            }

            if (b.car.jet != null && b.car.jet == SwingAircraft.Flown && !b.told)
            {
                b.told = true;
                SwingCompass.Say("YOUR JET IS ON FIRE  ·  GET OUT", new Color(1, 0.45f, 0.2f), 3.5f);
            }

            if (b.car.boat != null && SwingBoats.HisBoat(b.car) && !b.told)
            {
                b.told = true;
                SwingCompass.Say("YOUR BOAT IS ON FIRE  ·  GET OFF HER", new Color(1, 0.45f, 0.2f), 3.5f);
            }

            Debug.Log($"[SWING] car fire · {b.car.root.name} alight, {fuse:0.0} s to go"
                      + (b.his ? " (his fire)" : ""));
            // Reports the catch with zero age.
            SwingNet.CarFireLit(b.car, fuse, 0f, false);
        }

        // ---- the network --------------------------------------------------------------

        /// <summary>
        /// The owner reported a car alight: light it here and set its clock to the owner's.
        /// </summary>
        public static void NetLit(SwingTraffic.Car car, float fuse, float age)
        {
            if (_it == null || car == null || car.root == null)
            {
                return;
            }

            // A record made from the network takes its cruiser flag from the car itself.
            Burn b = _it.Get(car, car.cruiser != null);
            if (b.lit || b.blown)
            {
                return;
            }

            // Lets Ignite past the host-ownership check it would otherwise refuse.
            _net = true;
            try
            {
                _it.Ignite(b, fuse);
            }
            finally
            {
                _net = false;
            }

            // re-anchor onto the owner's own clock
            if (b.lit)
            {
                // Backdating litAt puts the local fire as far along as the owner's: a fuse of 8 s
                // reported at age 3 s leaves 5 s here, and EngineLeft and the flame curve match.
                b.litAt = Time.time - Mathf.Max(0f, age);
            }
        }

        /// <summary>
        /// Handles a remote blast. A car not yet burning is first lit with a token 0.5 s fuse
        /// through the same bypass, so it has flames.
        /// </summary>
        public static void NetBlown(SwingTraffic.Car car, float since, bool quiet)
        {
            if (_it == null || car == null || car.root == null)
            {
                return;
            }

            Burn b = _it.Get(car, car.cruiser != null);
            if (b.blown)
            {
                return;
            }

            if (!b.lit)
            {
                _net = true;
                try
                {
                    _it.Ignite(b, 0.5f);
                }
                finally
                {
                    _net = false;
                }
            }

            if (quiet) // already gone up a while: no bang owed
            {
                // Forces the flags even if Ignite refused, so the record reads as blown with its
                // age taken from since. Effects are built if missing and the body is charred, with
                // no detonation, sound or shed parts.
                b.lit = true;
                b.blown = true;
                b.blownAt = Time.time - Mathf.Max(0f, since);
                if (b.fx == null)
                {
                    _it.Build(b);
                }

                _it.Char(b);
                return;
            }

            // Echo is raised around the local explosion and cleared in the finally block.
            SwingNet.Echo = true;
            try
            {
                _it.Explode(b);
            }
            finally
            {
                SwingNet.Echo = false;
            }

            // Explode stamps blownAt with now; moving it back starts the glow curve at the owner's
            // age.
            b.blownAt = Time.time - Mathf.Max(0f, since); // the glow at the time the owner measured
        }

        /// <summary>
        /// The owner reported a burning car out.
        /// </summary>
        public static void NetOut(SwingTraffic.Car car)
        {
            // Only a car that is burning and not yet blown is put out from the network.
            if (_it == null || car == null || !_it._burns.TryGetValue(car, out Burn b) || !b.lit || b.blown)
            {
                return;
            }

            _it.PutOut(b);
        }

        /// <summary>
        /// Tells every lit or blown car: the car, lit, blown, its fuse, and the seconds since it lit
        /// or went up.
        /// </summary>
        public static int TellAll(System.Action<SwingTraffic.Car, bool, bool, float, float> tell)
        {
            // Includes blown cars that water has put out, since blown stays set. The age is
            // seconds since the blast for blown cars and since catching otherwise.
            if (_it == null || tell == null)
            {
                return 0;
            }

            int n = 0;
            float now = Time.time;
            foreach (Burn b in _it._list)
            {
                if (b.car == null || b.car.root == null)
                {
                    continue;
                }

                if (!b.lit && !b.blown)
                {
                    continue;
                }

                tell(b.car, b.lit, b.blown, b.fuse, b.blown ? now - b.blownAt : now - b.litAt);
                n++;
            }

            return n;
        }

        // ---- the burn ---------------------------------------------------------------

        private void Update()
        {
            // With nothing tracked, the fire loop sound is faded to silence and nothing else runs.
            if (_list.Count == 0)
            {
                SwingSfx.LoopAt("car_fire", 0f, null, 14f, 1f, 3f);
                return;
            }

            // Once a replay has ended, glow that was posed at replay time is set back to live
            // time.
            if (_glowPosed && !SwingReplay.Replaying)
            {
                GlowBack();
            }

            float now = Time.time;
            // Without a main camera, distances are measured from the origin.
            Vector3 cam = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
            Burn nearest = null;
            float best = float.MaxValue;
            // Walks backwards so removing a dead record does not skip the next one.
            for (int i = _list.Count - 1; i >= 0; i--)
            {
                Burn b = _list[i];
                // A record whose car root is gone has its paint and effects undone before it
                // leaves both collections.
                if (b.car == null || b.car.root == null)
                {
                    Undo(b);
                    _burns.Remove(b.car);
                    _list.RemoveAt(i);
                    continue;
                }

                // a holed tank drips fuel
                if (now < b.leakUntil && now >= b.leakAt && b.car.root.gameObject.activeInHierarchy)
                {
                    b.leakAt = now + 0.22f;
                    SwingVan van = b.car.truck;
                    Vector3 leak = b.car.jet != null
                        ? b.car.jet.LeakAt
                        : van != null && van.bodywork && van.tankHalf.x > 0f
                            ? new Vector3(van.tankAt.x / U, 0.25f, van.tankAt.z / U)
                            : new Vector3(0f, 0.25f, -b.car.kind.l / U * 0.36f);
                    SwingFire.Leak(b.car.root.TransformPoint(leak), 0.8f);
                    SwingFx.FuelLeak(b.car.root, b.car.root.TransformPoint(leak));
                }

                // Heat on an unlit car drains 0.01 a second, so 0.9 takes 90 s to vanish. His
                // share is capped by the total, so the half-share test at the catch still compares
                // like with like.
                if (!b.lit)
                {
                    // unlit heat cools slowly
                    b.heat = Mathf.Max(0f, b.heat - Time.deltaTime * 0.01f);
                    b.hisHeat = Mathf.Min(b.hisHeat, b.heat);
                    continue;
                }

                // A hidden car keeps its timers. Because age is measured from litAt, a car hidden
                // past its fuse blows up on the first frame it is visible again.
                if (!b.car.root.gameObject.activeInHierarchy)
                {
                    continue;
                }

                Vector3 pos = b.car.root.position;
                // A burning car that sinks into the sea is doused rather than blown up.
                if (InSea(b.car, 0.4f))
                {
                    Douse(b);
                    continue;
                }

                float age = now - b.litAt;
                // The fuse blast is left to NetBlown for fires SwingNet.CarFireIsHosts reports as
                // the host's. Army trucks are never blown up by the fuse here and go on burning.
                if (!b.blown && age >= b.fuse
                    && (b.car.truck == null || !b.car.truck.army)
                    && !SwingNet.CarFireIsHosts(b.car))
                {
                    Explode(b);
                    continue;
                }

                // f is the fire's strength, on the same curve as Burning(List): 0.25 to 1 over the
                // fuse, then 1.25 easing to 0.55 over 32 s and on down to zero.
                float f;
                if (!b.blown)
                {
                    f = Mathf.Lerp(0.25f, 1f, Mathf.Clamp01(age / Mathf.Max(0.5f, b.fuse)));
                }
                else
                {
                    float t = now - b.blownAt;
                    f = t < 32f
                        ? Mathf.Lerp(1.25f, 0.55f, t / 32f)
                        : Mathf.Max(0f, 0.55f - (t - 32f) / 25f);
                }

                // With the fluid fire on, a burning car feeds one source at its effects object. A
                // blown one feeds three along its body, at −0.3, 0 and +0.3 of its length from the
                // middle.
                if (SwingFire.Fluid && f > 0.05f)
                {
                    Transform t = b.car.root;
                    float l = b.car.kind.l / U;
                    float h = b.car.kind.h / U;
                    if (!b.blown)
                    {
                        SwingFluidFire.Feed(b.fx.position, 0.45f + 0.5f * f, 1.1f, 4.8f * f, 1.4f, 0.6f);
                    }
                    else
                    {
                        for (int k = -1; k <= 1; k++)
                        {
                            SwingFluidFire.Feed(t.position + t.up * (h * 0.5f) + t.forward * (k * l * 0.3f),
                                0.8f * Mathf.Min(1f, f),
                                1.15f,
                                5.2f * Mathf.Min(1f, f),
                                1.4f,
                                0.6f);
                        }
                    }
                }

                Fuel(b, f, now);
                // Cinders fly at random, about 0.9 a second for a full-strength burning fire and
                // 2.2 for a blown one, scaled by strength. They start on the upper half of the
                // body and are thrown outward and upward.
                if (f > 0.25f
                    && Random.value < Time.deltaTime * (b.blown ? 2.2f : 0.9f) * Mathf.Min(1f, f))
                {
                    Transform t = b.car.root;
                    float w = b.car.kind.w / U;
                    float h = b.car.kind.h / U;
                    float l = b.car.kind.l / U;
                    Vector3 local = new Vector3(Random.Range(-0.45f, 0.45f) * w,
                        Random.Range(0.5f, 0.95f) * h,
                        Random.Range(-0.45f, 0.45f) * l);
                    Vector3 at = t.TransformPoint(local);
                    Vector3 outward = t.TransformDirection(new Vector3(local.x, 0f, local.z));
                    SwingCinders.Shed(at,
                        outward.normalized * Random.Range(0.5f, 2f) + Vector3.up * Random.Range(0.5f, 2.5f),
                        Random.Range(0.04f, 0.11f),
                        false);
                }

                // a strong fire catches what's around it
                if (f > 0.3f && now >= b.spreadAt)
                {
                    // Every half second, a fire stronger than 0.3 calls SwingFire.Ignite at 40
                    // percent of the body height, passing 1.4 plus 0.3 times the length, 0.25
                    // times f, and whether the fire is his.
                    b.spreadAt = now + 0.5f;
                    SwingFire.Ignite(pos + b.car.root.up * (b.car.kind.h / U * 0.4f),
                        1.4f + b.car.kind.l / U * 0.3f,
                        0.25f * f,
                        b.his);
                }

                // The visible fire nearest the camera carries the one looping fire sound.
                float dist = (pos - cam).sqrMagnitude;
                if (f > 0.05f && dist < best)
                {
                    best = dist;
                    nearest = b;
                }
            }

            if (nearest != null)
            {
                // The loop plays at volume 0.805 for a car still burning and 1 once blown, placed
                // at that car's effects object.
                SwingSfx.LoopAt("car_fire",
                    Mathf.Clamp01(0.35f + 0.65f * Mathf.Min(1f, nearest.blown ? 1f : 0.7f)),
                    nearest.fx.position,
                    12f,
                    1f,
                    3f);
                return;
            }

            SwingSfx.LoopAt("car_fire", 0f, null, 14f, 1f, 3f);
        }

        /// <summary>
        /// Drives a fire's per-frame effects from strength f. The old particle emitters run only
        /// under SwingFire's old-flames or old-smoke switches and are built on first need, while
        /// SwingFire.Car handles the rest. The light and a blown body's glow are updated for every
        /// fire that has effects.
        /// </summary>
        private void Fuel(Burn b, float f, float now)
        {
            // A record without effects, because it was put out or never built, has nothing to
            // drive.
            if (b.fx == null) return;
            bool oldFlames = SwingFire.OldFlames, oldSmoke = SwingFire.OldSmoke;
            if (oldFlames || oldSmoke)
            {
                // A missing smoke emitter means the old set hasn't been built yet.
                if (b.smoke == null) BuildOldFx(b);
                // Where the fluid fire already covers this spot and no replay is being taped, old
                // flames drop to 30 percent and smoke to 10 percent so the two don't double up.
                bool holdOff = SwingFire.Fluid && !SwingReplay.Taping && SwingFluidFire.Covers(b.fx.position);
                var em = b.flames.emission;
                // The flame rate runs from 18 to 150 a second with strength, times 1.6 after the
                // blast: f of 0.5 gives 84, or 134.4 when blown.
                em.rateOverTime = oldFlames && f > 0.02f
                    ? Mathf.Lerp(18f, 150f, Mathf.Clamp01(f))
                        * (b.blown ? 1.6f : 1f)
                        * (holdOff ? 0.3f : 1f)
                    : 0f;
                var smem = b.smoke.emission;
                // Smoke gets 0.3 extra strength after the blast, and unlike flames it never falls
                // below 3 a second while its switch is on.
                smem.rateOverTime = oldSmoke
                    ? Mathf.Lerp(3f, 22f, Mathf.Clamp01(f + (b.blown ? 0.3f : 0f))) * (holdOff ? 0.1f : 1f)
                    : 0f;
                var em2 = b.embers.emission;
                em2.rateOverTime = oldFlames && f > 0.02f ? Mathf.Lerp(6f, 40f, Mathf.Clamp01(f)) : 0f;
                if (oldFlames)
                {
                    var fm = b.flames.main;
                    // Flames are 1.35 times larger after the blast and 1.4 times with flipbook
                    // sprites, and they grow from 0.6 to 1.2 times their base size with strength.
                    float boom = (b.blown ? 1.35f : 1f) * (SwingFire.Flipbook ? 1.4f : 1f);
                    fm.startSize = new ParticleSystem.MinMaxCurve(0.35f * boom * (0.6f + 0.6f * f), 0.9f * boom * (0.6f + 0.6f * f));
                    Vector3 driftFl = SwingFire.VelocityOf(b.fx, b.fx.position, Time.deltaTime);
                    // The flames' lean comes from the rise and the wind, minus half the effects
                    // object's own velocity as SwingFire measures it.
                    fm.startRotation = SwingFire.LeanCurve(
                        Vector3.up * (1.6f + f) + SwingFire.WindNow * 0.45f - driftFl * 0.5f,
                        55f,
                        14f);
                    SwingFire.Haze(b.fx.position + Vector3.up * (0.6f + f),
                        0.8f + f * (b.blown ? 1.6f : 1f),
                        5f + 5f * f,
                        Time.deltaTime);
                }
            }
            else if (b.smoke != null)
            {
                // the switch went off: the old emitters stop
                var emNone = b.flames.emission;
                emNone.rateOverTime = 0f;
                var smemNone = b.smoke.emission;
                smemNone.rateOverTime = 0f;
                var emNoneB = b.embers.emission;
                emNoneB.rateOverTime = 0f;
            }

            // SwingFire's own car fire runs whenever either old switch is off. It takes the flame
            // box as its size when there is one.
            if (!oldFlames || !oldSmoke)
            {
                SwingFire.Car(b.fx,
                    b.flames != null ? b.flames.shape.scale : Vector3.one,
                    f,
                    b.blown,
                    Time.deltaTime);
            }

            if (b.light != null)
            {
                // Two layers of noise make the flicker run from 0.7 to 1.15. Intensity is strength
                // times 3.2 times the flicker, and 1.4 times that after the blast. The range
                // widens from 6 to 14 m, and the light switches off below 0.05.
                float flick = 0.7f + 0.3f * Mathf.PerlinNoise(now * 9f + b.seed, b.seed)
                                   + 0.15f * Mathf.PerlinNoise(now * 23f, b.seed * 2f);
                b.light.intensity = Mathf.Clamp01(f) * 3.2f * flick * (b.blown ? 1.4f : 1f);
                b.light.range = 6f + 8f * Mathf.Clamp01(f);
                b.light.enabled = b.light.intensity > 0.05f;
            }

            // a blown body glows and cools over nine seconds
            if (b.blown && b.rends != null)
            {
                bool replaying = SwingReplay.Replaying;
                // During a replay the glow follows the replay's pose time, and a pose from before
                // the blast shows no glow.
                float at = replaying ? SwingReplay.PoseTime : now;
                // Glow falls linearly from 1 to 0 over nine seconds: 3 s after the blast it is
                // 0.667.
                float glow = at < b.blownAt ? 0f : Mathf.Clamp01(1f - (at - b.blownAt) / 9f);
                if (replaying)
                {
                    _glowPosed = true;
                }

                // Glow is written while positive, once more after the last positive write so the
                // zero lands, and always during a replay. _lastGlow is a single flag shared by all
                // cars and holds the result of the most recent SetGlow.
                if (glow > 0f || _lastGlow || replaying)
                {
                    SetGlow(b, glow);
                }
            }
        }

        /// <summary>
        /// Clears the replay flag, then rewrites every blown car's glow for the current time.
        /// </summary>
        private void GlowBack()
        {
            _glowPosed = false;
            float now = Time.time;
            for (int i = 0; i < _list.Count; i++)
            {
                Burn b = _list[i];
                if (b.blown && b.rends != null)
                {
                    SetGlow(b, Mathf.Clamp01(1f - (now - b.blownAt) / 9f));
                }
            }
        }

        /// <summary>
        /// Works like PutOut but for the sea: a hiss instead of steam, no log line, and wetness is
        /// left as it was.
        /// </summary>
        private void Douse(Burn b)
        {
            if (b.fx != null)
            {
                Object.Destroy(b.fx.gameObject, 4f);
                StopFx(b);
                b.fx = null;
            }

            b.lit = false;
            b.heat = 0f;
            b.hisHeat = 0f;
            b.his = false;
            SwingNet.CarFireOut(b.car);
            SwingSfx.Sea("fire_hiss", b.car.root.position, 1f, 10f);
        }

        /// <summary>
        /// Unity's object checks skip emitters already destroyed or never built; particles already
        /// in the air are left to finish.
        /// </summary>
        private void StopFx(Burn b)
        {
            if (b.flames)
            {
                b.flames.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }

            if (b.smoke)
            {
                b.smoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }

            if (b.embers)
            {
                b.embers.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }

            if (b.light)
            {
                b.light.enabled = false;
            }
        }

        // ---- the blast ---------------------------------------------------------------

        private void Explode(Burn b)
        {
            // Jets and boats have their own blasts; the rest of this method handles road vehicles.
            if (b.car.jet != null)
            {
                ExplodeJet(b, b.car.jet);
                return;
            }

            if (b.car.boat != null)
            {
                ExplodeBoat(b);
                return;
            }

            SwingTraffic.Car car = b.car;
            Transform t = car.root;
            float h = car.kind.h / U;
            float l = car.kind.l / U;
            float w = car.kind.w / U;
            Vector3 mid = t.position + t.up * (h * 0.5f);
            // The car is marked blown and broadcast first, so Still and the status calls already
            // read it as blown while the rest runs.
            b.blown = true;
            b.blownAt = Time.time;
            SwingNet.CarFireBlown(b.car, 0f, false);
            bool inIt = SwingDriver.Active && SwingDriver.Instance != null && SwingDriver.Instance.Car == car;
            // If he is driving this car he is ejected before the detonation.
            if (inIt)
            {
                SwingDriver.Instance.Eject();
            }

            bool his = b.his;
            Transform driver = SwingFidelityCar.SeatedDriverTransform(car);
            Transform passenger = SwingFidelityCar.SeatedPassengerTransform(car);
            // The driver, then the passenger, is killed and thrown away from the centre. The kill
            // runs either way; it scores against him as an innocent killed only when the fire is
            // his.
            if (SwingTrafficOccupants.KillDriver(car, AwayFrom(driver, mid), null) & his)
            {
                SwingBystanders.ByHim(SwingBystanders.Side.Innocent, false, true, 1f, "innocent killed",
                    driver != null ? driver.position : mid);
            }

            if (SwingTrafficOccupants.KillPassenger(car, AwayFrom(passenger, mid), null) & his)
            {
                SwingBystanders.ByHim(SwingBystanders.Side.Innocent, false, true, 1f, "innocent killed",
                    passenger != null ? passenger.position : mid);
            }

            if (car.cruiser != null)
            {
                SwingCopCars.KillAboard(car.cruiser, mid, his);
            }
            else
            {
                SwingStoreResponders.KillAboard(car, mid, his);
            }

            // Fixings, glass and parts go before the body is thrown. Glass records the panes in
            // car-local terms, so Shed can throw them from wherever the car ends up.
            SwingCarFixings.Blast(car, mid, his);
            Pane[] panes = Glass(t, mid);
            StartCoroutine(Shed(b, car, panes, true));
            SwingCarParts.BeamsOut(car);
            SwingVan van = car.truck != null && car.truck.bodywork ? car.truck : null;
            // A van handles its own blast. Any other car except a cruiser is turned loose with
            // random values up to ±18, ±18 and ±3, given lift of 3.5 to 5 scaled by U, and sent
            // into a random tumble.
            if (van != null)
            {
                van.GoneUp(his);
            }
            else if (!b.cruiser)
            {
                SwingLooseCars.GoLoose(car,
                    Random.Range(-1f, 1f) * 18f,
                    Random.Range(-1f, 1f) * 18f,
                    Random.Range(-3f, 3f),
                    999f,
                    his);
                SwingLooseCars.AddLift(car, Random.Range(3.5f, 5f) * U);
                SwingLooseCars.Tumble(car, Random.Range(-1f, 1f) * 2.2f, Random.Range(-1f, 1f) * 1.4f);
            }

            // The scorch spot and size are taken now, before the car moves. ring is 1.25 times the
            // larger of length and width, so a 4.5 by 1.8 m car gets 5.625. The char waits 0.15 s
            // and the scorch 0.2 s.
            Vector3 here = t.position;
            float ring = Mathf.Max(l, w) * 1.25f;
            StartCoroutine(After(0.15f, () =>
            {
                if (car.root != null)
                {
                    Char(b);
                }
            }));
            StartCoroutine(After(0.2f, () => Scorch(here, ring)));
            // Exploding names this car only while Detonate runs.
            Exploding = car;
            Detonate(mid, BlastRadius, "car_explode", his);
            Exploding = null;
            // Cruisers are not thrown loose; they take 999 damage after the detonation instead.
            if (b.cruiser)
            {
                SwingLooseCars.Damage(car, 999f);
            }

            SwingFire.Burst(mid, Vector3.up, 45, 9f, true, his);
            Flash(mid);
            Sparks(mid);
            // After the blast the flame emitter spreads to a box over most of the body, centred at
            // 45 percent of its height.
            if (b.fx != null)
            {
                var sh = b.flames.shape;
                sh.shapeType = ParticleSystemShapeType.Box;
                sh.scale = new Vector3(w * 0.8f, h * 0.5f, l * 0.8f);
                b.fx.localPosition = new Vector3(0f, h * 0.45f, 0f);
            }

            Debug.Log("[SWING] car fire · " + t.name + " blew up" + (inIt ? " with him in it" : "")
                      + (his ? " (his fire)" : ""));
        }

        /// <summary>
        /// His flag is ORed in for this detonation only and restored in the finally block, so a
        /// blast from his fire is credited to him without leaving the flag on.
        /// </summary>
        private static void Detonate(Vector3 at, float radius, string sound, bool his)
        {
            bool was = SwingCabCrew.HisRound;
            SwingCabCrew.HisRound = was | his;
            try
            {
                SwingAircraft.Detonate(at, radius, false, sound);
            }
            finally
            {
                SwingCabCrew.HisRound = was;
            }
        }

        private void ExplodeJet(Burn b, SwingAircraft jet)
        {
            // A jet detonates at the JetBlast radius (15) with its own sound, throws glass but no
            // parts, and gets a scorch ring of half its length.
            SwingTraffic.Car car = b.car;
            Transform t = car.root;
            float h = car.kind.h / U;
            float l = car.kind.l / U;
            float w = car.kind.w / U;
            Vector3 mid = t.position + t.up * (h * 0.5f);
            b.blown = true;
            b.blownAt = Time.time;
            // Whether he is flying it is read before the blast, for the log line.
            bool flown = jet == SwingAircraft.Flown;
            Exploding = car;
            Detonate(mid, JetBlast, "jet_explosion", b.his);
            Exploding = null;
            jet.GoneUp();
            StartCoroutine(Shed(b, car, Glass(t, mid), false));
            Vector3 here = t.position;
            float ring = l * 0.5f;
            StartCoroutine(After(0.15f, () =>
            {
                if (car.root != null)
                {
                    Char(b);
                }
            }));
            StartCoroutine(After(0.2f, () => Scorch(here, ring)));
            SwingFire.Burst(mid, Vector3.up, 45, 9f, true, b.his);
            Flash(mid);
            Sparks(mid);
            if (b.fx != null)
            {
                var sh = b.flames.shape;
                sh.shapeType = ParticleSystemShapeType.Box;
                sh.scale = new Vector3(w * 0.8f, h * 0.5f, l * 0.8f);
                b.fx.localPosition = new Vector3(0f, h * 0.45f, 0f);
            }

            Debug.Log("[SWING] car fire · " + jet.label + " went up" + (flown ? " with him in her" : ""));
        }

        private void ExplodeBoat(Burn b)
        {
            // A boat's centre is taken lower, at 30 percent of its height. Its blast radius is 1.2
            // times its larger dimension, held between 9 and 15, so a 10 m boat gets 12. It throws
            // no glass or parts and leaves no scorch.
            SwingTraffic.Car car = b.car;
            Transform t = car.root;
            float h = car.kind.h / U;
            float l = car.kind.l / U;
            float w = car.kind.w / U;
            Vector3 mid = t.position + t.up * (h * 0.3f);
            b.blown = true;
            b.blownAt = Time.time;
            // GoingUp is asked before the blast whether he is at her helm, for the log line.
            bool atHelm = SwingBoats.GoingUp(car);
            Exploding = car;
            Detonate(mid, Mathf.Clamp(Mathf.Max(l, w) * 1.2f, 9f, JetBlast), "car_explode", b.his);
            Exploding = null;
            SwingBoats.GoneUp(car);
            StartCoroutine(After(0.15f, () =>
            {
                if (car.root != null)
                {
                    Char(b);
                }
            }));
            SwingFire.Burst(mid, Vector3.up, 45, 9f, true, b.his);
            Flash(mid);
            Sparks(mid);
            if (b.fx != null)
            {
                var sh = b.flames.shape;
                sh.shapeType = ParticleSystemShapeType.Box;
                sh.scale = new Vector3(w * 0.8f, h * 0.3f, l * 0.8f);
                b.fx.localPosition = new Vector3(0f, h * 0.5f, 0f);
            }

            Transform hull = SwingBoats.HullOf(car);
            Debug.Log("[SWING] car fire · the boat " + (hull != null ? hull.name : "?") + " went up"
                      + (atHelm ? " with him at her helm" : ""));
        }

        /// <summary>
        /// Shatters the car's intact panes away from the blast and keeps the biggest to throw.
        /// </summary>
        private static Pane[] Glass(Transform root, Vector3 mid)
        {
            _panes.Clear();
            foreach (var g in root.GetComponentsInChildren<SwingCarGlass>())
            {
                if (g == null || !g.Intact)
                {
                    continue;
                }

                var r = g.GetComponent<Renderer>();
                // A pane without a renderer is treated as a point at its transform.
                var b = r != null ? r.bounds : new Bounds(g.transform.position, Vector3.zero);
                Vector3 away = b.center - mid;
                // The throw direction points from the blast centre to the pane, or straight up
                // when the two coincide.
                away = away.sqrMagnitude > 0.000001f ? away.normalized : Vector3.up;
                // Only panes that shatter here are kept for throwing.
                if (g.Shatter(b.center, away, false))
                {
                    Vector3 s = b.size;
                    _panes.Add(new Pane
                    {
                        g = g,
                        local = root.InverseTransformPoint(b.center),
                        dir = root.InverseTransformDirection(away),
                        size = s,
                        area = Mathf.Max(s.x * s.y, Mathf.Max(s.y * s.z, s.x * s.z)),
                    });
                }
            }

            // Sorted by largest face area first, then cut to ThrowPanes (2); the others stay
            // shattered but are not thrown.
            _panes.Sort(_bigger);
            if (_panes.Count > ThrowPanes)
            {
                _panes.RemoveRange(ThrowPanes, _panes.Count - ThrowPanes);
            }

            // Copied out so the static list can be reused.
            var outPanes = _panes.ToArray();
            _panes.Clear();
            return outPanes;
        }

        /// <summary>
        /// A shattered pane in the car's local space: its centre, outward direction and bounds
        /// size, ranked by the largest of its bounding box's three face areas.
        /// </summary>
        private struct Pane
        {
            public SwingCarGlass g;
            public Vector3 local;
            public Vector3 dir;
            public Vector3 size;
            public float area;
        }

        /// <summary>
        /// Sorts by area, largest first.
        /// </summary>
        private static readonly System.Comparison<Pane> _bigger = (p, q) => q.area.CompareTo(p.area);

        /// <summary>
        /// Gives the unit direction from the centre to a seat, or straight up when the seat is
        /// missing or sits at the centre.
        /// </summary>
        private static Vector3 AwayFrom(Transform seat, Vector3 centre)
        {
            Vector3 d = seat != null ? seat.position - centre : Vector3.zero;
            return d.sqrMagnitude > 0.0001f ? d.normalized : Vector3.up;
        }

        /// <summary>
        /// The car that is detonating right now — set and cleared around its blast. Null the rest
        /// of the time.
        /// </summary>
        public static SwingTraffic.Car Exploding { get; private set; }

        /// <summary>
        /// Throws the panes one a frame, then six parts every 0.05 s around the body.
        /// </summary>
        private System.Collections.IEnumerator Shed(Burn b,
            SwingTraffic.Car car,
            Pane[] panes,
            bool parts)
        {
            // Each pane waits one frame first, and the whole sequence stops if the car is gone or
            // hidden, or its record has changed.
            for (int n = 0;
                n
                < panes
                    .Length;
                n++)
            {
                yield return null;
                if (!Still(b, car))
                {
                    yield break;
                }

                Pane pane = panes[n];
                if (pane.g == null)
                {
                    continue;
                }

                Vector3 at = car.root.TransformPoint(pane.local);
                pane.g.ThrowLate(new Bounds(at, pane.size), at, car.root.TransformDirection(pane.dir));
            }

            if (!parts)
            {
                yield break;
            }

            // The parts get six hits 60 degrees apart around the car's forward, each jittered by
            // up to 15 degrees. Each strikes at half the larger of length and width from the
            // middle with force 90, and one wait object is reused for all of them.
            var wait = new WaitForSeconds(0.05f);
            for (int n = 0; n < 6; n++)
            {
                yield return wait;
                if (!Still(b, car))
                {
                    yield break;
                }

                Transform t = car.root;
                float l = car.kind.l / U;
                float w = car.kind.w / U;
                Vector3 mid = t.position + t.up * (car.kind.h / U * 0.5f);
                Vector3 dir = Quaternion.Euler(0f, n * 60f + Random.Range(-15f, 15f), 0f) * t.forward;
                SwingCarParts.Hurt(car, mid + dir * Mathf.Max(l, w) * 0.5f, dir, 90f);
            }
        }

        /// <summary>
        /// True while the car is present and active, its record is still this same Burn rather than
        /// one made after Forget or ClearAll, and it is blown.
        /// </summary>
        private bool Still(Burn b, SwingTraffic.Car car)
        {
            return car.root != null
                   && car
                       .root.gameObject
                       .activeInHierarchy
                   && _burns.TryGetValue(car, out var c)
                   && c == b
                   && b.blown;
        }

        /// <summary>
        /// Runs the action after a delay in scaled game time.
        /// </summary>
        private static System.Collections.IEnumerator After(float seconds, System.Action then)
        {
            yield return new WaitForSeconds(seconds);
            then?.Invoke();
        }

        /// <summary>
        /// Eases the scale from 30 percent of full to full with u = 1 − (1 − u)², fast at first and
        /// then slowing: halfway through, u is 0.75 and the scale is 82.5 percent. It stops early
        /// if the transform is destroyed and otherwise ends exactly at full.
        /// </summary>
        private static System.Collections.IEnumerator Spread(Transform t, float full, float seconds)
        {
            float t0 = Time.time;
            while (t != null && Time.time - t0 < seconds)
            {
                float u = (Time.time - t0) / seconds;
                u = 1f - (1f - u) * (1f - u);
                t.localScale = Vector3.one * full * Mathf.Lerp(0.3f, 1f, u);
                yield return null;
            }

            if (t != null)
            {
                t.localScale = Vector3.one * full;
            }
        }

        // ---- the body --------------------------------------------------------------

        private void Char(Burn b)
        {
            // a boat chars her whole hull; the boats keep her paint to give back
            var hull = b.car.boat != null ? SwingBoats.HullOf(b.car) : null;
            // SwingBoats chars a boat's hull and fills in the renderers and original materials
            // kept here. A second call finds them already stored and does nothing.
            if (hull != null)
            {
                if (b.rends != null)
                {
                    return;
                }

                var bRends = new List<Renderer>(8);
                var bMats = new List<Material[]>(8);
                SwingBoats.Burnt(b.car, bRends, bMats);
                b.rends = bRends.ToArray();
                b.mats = bMats.ToArray();
                SetGlow(b, 1f);
                return;
            }

            Transform body = hull != null ? hull : b.car.root;
            var rends = new List<Renderer>(32);
            // Every mesh renderer under the body is charred, inactive ones included. Glass is
            // skipped, as are alpha-tested or transparent materials (render queue 2450 and up) and
            // meshes named as shadows, blood, stains or marks.
            foreach (var r in body.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r == null || r.GetComponent<SwingCarGlass>() != null)
                {
                    continue;
                }

                var m = r.sharedMaterial;
                if (m == null || m.renderQueue >= 2450)
                {
                    continue;
                }

                var nm = r.name;
                if (nm.Contains("Shadow") || nm.Contains("Blood") || nm.Contains("Stain") || nm.Contains("Mark"))
                {
                    continue;
                }

                if (hull != null && nm == "Lights")
                {
                    continue;
                }

                rends.Add(r);
            }

            b.rends = rends.ToArray();
            b.mats = new Material[b.rends.Length][];
            for (int i = 0; i < b.rends.Length; i++)
            {
                // The replay is told about each renderer's materials before and after the swap.
                SwingReplay.NoteMaterials(b.rends[i], true);
                // The original shared materials are kept for Undo, and each slot is replaced with
                // SwingFire's charred-metal version of it.
                b.mats[i] = b.rends[i].sharedMaterials;
                var charred = new Material[b.mats[i].Length];
                for (int j = 0; j < charred.Length; j++)
                {
                    charred[j] = SwingFire.CharredAs(SwingFire.Burnt.Metal, b.mats[i][j]);
                }

                b.rends[i].sharedMaterials = charred;
                SwingReplay.NoteMaterials(b.rends[i], false);
            }

            // The body starts at full glow, and Fuel cools it.
            SetGlow(b, 1f);
        }

        /// <summary>
        /// The glow is written through a property block, so the charred materials themselves are
        /// not changed per car.
        /// </summary>
        private static readonly int GlowId = Shader.PropertyToID("_Glow");
        private MaterialPropertyBlock _mpb;
        private bool _lastGlow;

        /// <summary>
        /// Writes glow² × 1.3, so the glow drops fast at first: glow 0.5 gives 0.325. The block is
        /// read from the renderer first so any other properties already in it survive.
        /// </summary>
        private void SetGlow(Burn b, float glow)
        {
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            _lastGlow = glow > 0f;
            for (int i = 0; i < b.rends.Length; i++)
            {
                var r = b.rends[i];
                if (r == null)
                {
                    continue;
                }

                r.GetPropertyBlock(_mpb);
                _mpb.SetFloat(GlowId, glow * glow * 1.3f);
                r.SetPropertyBlock(_mpb);
            }
        }

        /// <summary>
        /// Destroys the effects at once, unlike the delayed removal in PutOut. Each renderer gets
        /// its saved materials back and its property block cleared, which removes the glow.
        /// </summary>
        private void Undo(Burn b)
        {
            if (b.fx != null)
            {
                Object.Destroy(b.fx.gameObject);
            }

            b.fx = null;
            if (b.rends != null)
            {
                for (int i = 0; i < b.rends.Length; i++)
                {
                    if (b.rends[i] != null)
                    {
                        b.rends[i].sharedMaterials = b.mats[i];
                        b.rends[i].SetPropertyBlock(null);
                    }
                }
            }

            b.rends = null;
            b.mats = null;
        }

        // ---- the fire on the car ----------------------------------------------------

        /// <summary>
        /// The car's own fire: a hidden flame emitter over where its engine is, and a light on the
        /// road. The whole object goes when the car is put out or removed.
        /// </summary>
        private void Build(Burn b)
        {
            Transform t = b.car.root;
            float h = b.car.kind.h / U;
            float l = b.car.kind.l / U;
            float w = b.car.kind.w / U;
            var root = new GameObject("CarFire");
            root.transform.SetParent(t, false);
            // The effects sit at the jet's fire point, amidships on a boat, or 55 percent up and a
            // third of the length forward on other cars.
            root.transform.localPosition = b.car.jet != null
                ? b.car.jet.FireAt
                : b.car.boat != null
                    ? new Vector3(0, h * 0.5f, 0) // amidships
                    : new Vector3(0, h * 0.55f, l * 0.33f); // the engine is at the front
            b.fx = root.transform;

            b.flames = Particles(root.transform, "Flames", SwingFire.FlameMaterial, 1);
            // The flame emitter's renderer is hidden, but the emitter still carries the flame box
            // that SwingFire.Car and BuildOldFx read.
            b.flames.GetComponent<ParticleSystemRenderer>().enabled = false;
            {
                var sh = b.flames.shape;
                sh.enabled = true;
                sh.shapeType = ParticleSystemShapeType.Box;
                sh.scale = new Vector3(w * 0.6f, 0.2f, l * 0.28f); // over the bonnet
            }

            // the fire's own light
            GameObject lg = new GameObject("FireLight");
            lg.transform.SetParent(root.transform, false);
            lg.transform.localPosition = new Vector3(0, 0.6f, 0);
            b.light = lg.AddComponent<Light>();
            b.light.type = LightType.Point;
            b.light.color = new Color(1f, 0.55f, 0.22f);
            b.light.shadows = LightShadows.None;
            // The light starts dark; Fuel sets its intensity and range each frame.
            b.light.intensity = 0f;
            b.light.range = 8f;
        }

        /// <summary>
        /// The old-style particle fire: flames, smoke and embers as their own emitters. Built only
        /// when the switch is on at a fire's update, so the default run stays untouched.
        /// </summary>
        private void BuildOldFx(Burn b)
        {
            // With no effects object there is nothing to attach the emitters to.
            if (b.fx == null)
            {
                return;
            }

            GameObject root = b.fx.gameObject;
            float h = b.car.kind.h / U;
            float l = b.car.kind.l / U;
            float w = b.car.kind.w / U;
            // Keeps the current flame box, including one widened by a blast, or else uses the
            // default bonnet box.
            var fs = b.flames != null ? b.flames.shape.scale : new Vector3(w * 0.6f, 0.2f, l * 0.28f);
            if (b.flames != null)
            {
                Object.Destroy(b.flames.gameObject);
            }

            // Visible flames replace the hidden emitter: up to 700 particles that live 0.35 to
            // 0.85 s and rise at 0.4 to 1.4 m/s in world space.
            b.flames = Particles(root.transform, "Flames", SwingFire.FlameMaterial, 700);
            {
                var m = b.flames.main;
                m.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.85f);
                m.startSpeed = 0f;
                m.startRotation = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
                m.gravityModifier = new ParticleSystem.MinMaxCurve(-0.32f);
                var sh = b.flames.shape;
                sh.enabled = true;
                sh.shapeType = ParticleSystemShapeType.Box;
                sh.scale = fs;
                sh.position = new Vector3(0f, 0.1f, 0f);
                var v = b.flames.velocityOverLifetime;
                v.enabled = true;
                v.space = ParticleSystemSimulationSpace.World;
                v.x = new ParticleSystem.MinMaxCurve(0f, 0f);
                v.y = new ParticleSystem.MinMaxCurve(0.4f, 1.4f);
                v.z = new ParticleSystem.MinMaxCurve(0f, 0f);
                var col = b.flames.colorOverLifetime;
                col.enabled = true;
                var fg = new Gradient();
                fg.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.93f, 0.7f), 0f), new GradientColorKey(new Color(1f, 0.55f, 0.12f), 0.3f), new GradientColorKey(new Color(0.85f, 0.18f, 0.03f), 0.7f), new GradientColorKey(new Color(0.25f, 0.05f, 0.02f), 1f) }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.95f, 0.1f), new GradientAlphaKey(0.6f, 0.6f), new GradientAlphaKey(0f, 1f) });
                col.color = new ParticleSystem.MinMaxGradient(fg);
                var sz = b.flames.sizeOverLifetime;
                sz.enabled = true;
                sz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.55f), new Keyframe(0.35f, 1f), new Keyframe(1f, 0.25f)));
                var noise = b.flames.noise;
                noise.enabled = true;
                noise.strength = 1.1f;
                noise.frequency = 1.6f;
                noise.scrollSpeed = 1.2f;
                noise.octaveCount = 2;
                var ro = b.flames.rotationOverLifetime;
                ro.enabled = true;
                ro.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
                SwingFire.UseFlipbook(b.flames);
            }

            // Smoke lives 3.5 to 6.5 s, starts near black, grows up to 3.6 times its size, and
            // drifts sideways at 0.4 and up at 0.5.
            b.smoke = Particles(root.transform, "Smoke", SwingSmokeSprite.Material, 260);
            {
                var m = b.smoke.main;
                m.startLifetime = new ParticleSystem.MinMaxCurve(3.5f, 6.5f);
                m.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.6f);
                m.startSize = new ParticleSystem.MinMaxCurve(0.9f, 1.8f);
                m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                m.startColor = new ParticleSystem.MinMaxGradient(new Color(0.02f, 0.018f, 0.016f, 0.88f), new Color(0.055f, 0.048f, 0.04f, 0.8f));
                m.gravityModifier = new ParticleSystem.MinMaxCurve(-0.09f);
                var sh = b.smoke.shape;
                sh.enabled = true;
                sh.shapeType = ParticleSystemShapeType.Box;
                sh.scale = new Vector3(w * 0.5f, 0.3f, l * 0.3f);
                var col = b.smoke.colorOverLifetime;
                col.enabled = true;
                var sg = new Gradient();
                sg.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.85f, 0.12f), new GradientAlphaKey(0.45f, 0.6f), new GradientAlphaKey(0f, 1f) });
                col.color = new ParticleSystem.MinMaxGradient(sg);
                var sz = b.smoke.sizeOverLifetime;
                sz.enabled = true;
                sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 3.6f));
                var noise = b.smoke.noise;
                noise.enabled = true;
                noise.strength = 0.6f;
                noise.frequency = 0.35f;
                noise.scrollSpeed = 0.25f;
                var v = b.smoke.velocityOverLifetime;
                v.enabled = true;
                v.x = new ParticleSystem.MinMaxCurve(0.4f);
                v.y = new ParticleSystem.MinMaxCurve(0.5f);
                v.z = new ParticleSystem.MinMaxCurve(0f);
                var ro = b.smoke.rotationOverLifetime;
                ro.enabled = true;
                ro.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
            }
            // Embers spray upward from a 35-degree cone.
            b.embers = Particles(root.transform, "Embers", SwingFire.EmberMaterial, 200);
            {
                var m = b.embers.main;
                m.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 2.4f);
                m.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4f);
                m.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.06f);
                m.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.75f, 0.35f), new Color(1f, 0.4f, 0.1f));
                m.gravityModifier = new ParticleSystem.MinMaxCurve(-0.05f);
                var sh = b.embers.shape;
                sh.enabled = true;
                sh.shapeType = ParticleSystemShapeType.Cone;
                sh.angle = 35f;
                sh.radius = 0.4f;
                sh.rotation = new Vector3(-90f, 0f, 0f);
                var noise = b.embers.noise;
                noise.enabled = true;
                noise.strength = 1.6f;
                noise.frequency = 1.2f;
                var col = b.embers.colorOverLifetime;
                col.enabled = true;
                var eg = new Gradient();
                eg.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.7f), new GradientAlphaKey(0f, 1f) });
                col.color = new ParticleSystem.MinMaxGradient(eg);
            }
        }

        /// <summary>
        /// Builds a looping world-space emitter, stopped and emptied, with emission at zero, and
        /// starts it. Its particles stay where they were born as the car moves, and Fuel sets the
        /// rates.
        /// </summary>
        private static ParticleSystem Particles(Transform parent, string name, Material mat, int max)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.maxParticles = max;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            var ren = go.GetComponent<ParticleSystemRenderer>();
            ren.sharedMaterial = mat;
            ren.shadowCastingMode = ShadowCastingMode.Off;
            ren.receiveShadows = false;
            ps.Play();
            return ps;
        }

        // ---- the flash and the sparks ------------------------------------------------

        private void Flash(Vector3 at)
        {
            // Makes a brief point light with no shadows, 1.5 m above the blast with a range of 38,
            // and hands it to Fade.
            var go = new GameObject("BlastFlash");
            go.transform.position = at + Vector3.up * 1.5f;
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.72f, 0.4f);
            light.range = 38f;
            light.intensity = 0f;
            light.shadows = LightShadows.None;
            StartCoroutine(Fade(light, 9f, 0.45f));
        }

        /// <summary>
        /// Intensity ramps up over 35 ms and falls off with the square of the time left: i0 × down²
        /// × up². With 9 over 0.45 s, at 0.2 s down is 0.556 and the intensity about 2.78. The
        /// light is destroyed at the end.
        /// </summary>
        private System.Collections.IEnumerator Fade(Light l, float i0, float seconds)
        {
            float t0 = Time.time;
            while (l != null && Time.time - t0 < seconds)
            {
                float t = Time.time - t0;
                float down = 1f - t / seconds;
                float up = Mathf.Clamp01(t / 0.035f);
                l.intensity = i0 * down * down * up * up;
                yield return null;
            }

            if (l != null)
            {
                Object.Destroy(l.gameObject);
            }
        }

        /// <summary>
        /// One shared spark system under this component serves every blast.
        /// </summary>
        private static ParticleSystem _sparks;
        /// <summary>
        /// Built once by Scorch and shared by every scorch quad.
        /// </summary>
        private static Material _scorchMat;

        private void Sparks(Vector3 at)
        {
            // Configured once with emission and shape off, so sparks appear only through Emit
            // below.
            if (_sparks == null)
            {
                var go = new GameObject("BlastSparks");
                go.transform.SetParent(transform, false);
                _sparks = go.AddComponent<ParticleSystem>();
                _sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = _sparks.main;
                main.loop = false;
                main.playOnAwake = false;
                main.maxParticles = 600;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.gravityModifier = 1f;
                main.startSpeed = 0f;
                var emission = _sparks.emission;
                emission.enabled = false;
                var sh = _sparks.shape;
                sh.enabled = false;
                var col = _sparks.colorOverLifetime;
                col.enabled = true;
                var g = new Gradient();
                g.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.9f, 0.6f), 0f), new GradientColorKey(new Color(1f, 0.35f, 0.08f), 1f) }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                col.color = new ParticleSystem.MinMaxGradient(g);
                var ren = go.GetComponent<ParticleSystemRenderer>();
                ren.renderMode = ParticleSystemRenderMode.Stretch;
                ren.velocityScale = 0.05f;
                ren.lengthScale = 1f;
                ren.sharedMaterial = SwingFire.EmberMaterial;
                ren.shadowCastingMode = ShadowCastingMode.Off;
                _sparks.Play();
            }

            var ep = new ParticleSystem.EmitParams();
            // Each blast emits 90 sparks with directions forced upward (y from 0.1 to 0.9) and
            // speeds of 8 to 30. They are stretched along their velocity and pulled down by full
            // gravity.
            for (int i = 0; i < 90; i++)
            {
                Vector3 d = Random.onUnitSphere;
                d.y = Mathf.Abs(d.y) * 0.8f + 0.1f;
                ep.position = at + d * 0.5f;
                ep.velocity = d * Random.Range(8f, 30f);
                ep.startSize = Random.Range(0.03f, 0.08f);
                ep.startLifetime = Random.Range(0.4f, 1.6f);
                ep.startColor = Color.white;
                _sparks.Emit(ep, 1);
            }
        }

        // ---- the scorch ---------------------------------------------------------------

        /// <summary>
        /// A dark patch on the road under the burned-out car: a soft dark disc that lies flat on
        /// whatever's under it and spreads out. The oldest go past thirty.
        /// </summary>
        private static void Scorch(Vector3 at, float size)
        {
            // Casts 6 m down from 2 m above the spot, ignoring triggers; nothing is laid if the
            // cast misses.
            if (!Physics.Raycast(at + Vector3.up * 2f,
                Vector3.down,
                out var hit,
                6f,
                ~68,
                QueryTriggerInteraction.Ignore))
            {
                return;
            }

            // No scorch goes on a rigid body or on a slope steeper than about 53 degrees (normal y
            // below 0.6).
            if (hit.collider.attachedRigidbody != null || hit.normal.y < 0.6f)
            {
                return;
            }

            if (_scorchMat == null)
            {
                // The texture is generated once: black, with alpha that is full near the centre
                // and fades out across 0.3 of the radius. The fade ends between 0.72 and 0.92 of
                // the radius as noise on the angle wobbles the edge. A second noise makes the
                // inside patchy, and alpha is capped at 235 of 255.
                var tex = new Texture2D(128, 128, TextureFormat.RGBA32, true)
                {
                    hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp
                };
                var pix = new Color32[128 * 128];
                for (int y = 0; y < 128; y++)
                {
                    for (int x = 0; x < 128; x++)
                    {
                        float fx = (x + 0.5f) / 128f * 2f - 1f;
                        float fy = (y + 0.5f) / 128f * 2f - 1f;
                        float ang = Mathf.Atan2(fy, fx);
                        float r = Mathf.Sqrt(fx * fx + fy * fy);
                        float a = Mathf.Clamp01(
                            (0.72f
                                + 0.20f
                                * Mathf.PerlinNoise(Mathf.Cos(ang) * 2.2f + 5f,
                                    Mathf.Sin(ang) * 2.2f
                                    + 5f)
                                - r)
                            / 0.30f);
                        a *= 0.55f + 0.45f * Mathf.PerlinNoise(x * 0.09f, y * 0.09f);
                        pix[y * 128 + x] = new Color32(0,
                            0,
                            0,
                            (byte)(Mathf.Clamp01(a) * 235));
                    }
                }

                tex.SetPixels32(pix);
                tex.Apply(true, true);
                // Falls back to a sprite shader if the particle shader is absent, then sets up
                // alpha blending without depth writes, drawn late in the transparent queue.
                _scorchMat = new Material(Shader.Find("Particles/Standard Unlit")
                                           ?? Shader.Find("Sprites/Default"))
                {
                    name = "Scorch", mainTexture = tex, color = Color.white
                };
                if (_scorchMat.HasProperty("_Mode"))
                {
                    _scorchMat.SetFloat("_Mode",
                        2f);
                }

                _scorchMat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                _scorchMat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                _scorchMat.SetInt("_ZWrite", 0);
                _scorchMat.EnableKeyword("_ALPHABLEND_ON");
                _scorchMat.renderQueue = 2980;
            }

            var qGo = SwingPrimitives.Create(_it.transform,
                "Scorch~nomerge",
                PrimitiveType.Quad,
                _scorchMat).gameObject;
            // Each scorch sits just off the surface, 0.012 m plus a 0.0015 m step that cycles
            // through eight values, so overlapping scorches don't fight in depth. It faces the
            // surface and gets a random spin.
            qGo.transform.SetPositionAndRotation(hit.point + hit.normal * (0.012f + _scorches.Count % 8 * 0.0015f),
                Quaternion.LookRotation(-hit.normal) * Quaternion.Euler(0f, 0f, Random.Range(0f, 360f)));
            // Starts at 0.6 of size, and Spread grows it to twice size over 0.35 s; 0.3 of twice
            // size is that same starting 0.6.
            qGo.transform.localScale = Vector3.one * size * 0.6f;
            _it.StartCoroutine(Spread(qGo.transform, size * 2f, 0.35f));
            SwingReplay.NoteLaid(qGo);
            var qr = qGo.GetComponent<MeshRenderer>();
            qr.sharedMaterial = _scorchMat;
            qr.shadowCastingMode = ShadowCastingMode.Off;
            qr.receiveShadows = false;
            _scorches.Add(qGo.transform);
            // Past thirty, the oldest scorch leaves the list, and its quad is destroyed unless
            // SwingFx.KeepQuad says to keep it.
            while (_scorches.Count > 30)
            {
                if (_scorches[0] != null && !SwingFx.KeepQuad(_scorches[0].GetComponent<MeshRenderer>(), null, _it.transform))
                {
                    Object.Destroy(_scorches[0].gameObject); // the quad only, never the shared material
                }

                _scorches.RemoveAt(0);
            }
        }
    }
}
