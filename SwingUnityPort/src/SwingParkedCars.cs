// Kerbside parked cars that keep the streets from looking deserted. Each one
// is a traffic car standing still: yaw-only, ride height from the street
// surface right there, speed 0, so the traffic scan treats it as stopped.
// Far ones out of his sight are re-placed, and nearby parking lots get their
// bays laid down as real cars.
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {
    public sealed class SwingParkedCars : MonoBehaviour {
        const float U = 6.76f;
        public const int SourceParkedCount = 18;

        [Tooltip("Kerbside parked cars. Source ships 18. These are nearly free — " +
                 "no lane logic, one visibility test a second.")]
        [Range(0, 120)]
        public int parkedCount = 44;

        SwingParkedCars.Run _run;
        SwingTraffic _traffic;
        SwingPlayerMotor _motor;
        SwingWebSystem _webs;
        float _parkSide = 1f;
        float _recycleClock;

        // -------- parking lots --------
        // Each lot fills its own bays — and only those. The fill is sampled on
        // a quarter-second clock: out of his sight (or inside LotForce) it lays
        // the bays down as real cars, out of reach it lays the outlines, and the
        // per-tick budget spreads the spawn work over a few frames. No work when
        // there are no lots, nor while following.
        const float LotRealM  = 250f;
        const float LotBoxM   = 310f;
        const float LotForceM =  40f;
        const float LotTick   = 0.25f;
        const int   LotMax    = 24;
        const int   LotPerTick = 6;
        readonly Dictionary<SwingTraffic.Car, SwingParkedCars.Hold> _lotOf =
            new Dictionary<SwingTraffic.Car, SwingParkedCars.Hold>();
        readonly List<SwingTraffic.Car> _lotScratch = new List<SwingTraffic.Car>(16);
        readonly HashSet<SwingTraffic.Car> _kerb = new HashSet<SwingTraffic.Car>();
        static readonly System.Predicate<SwingTraffic.Car> Gone =
            delegate (SwingTraffic.Car k) { return k == null || k.root == null; };
        /// <summary>
        /// -1 matches no generation, so the first tick always runs LotsLetGo and records the city.
        /// </summary>
        int _lotGen = -1;   // which city's lots those are
        int _lent;          // kerb cars handed to a lot — paid back as the lot frees them
        int _lotOwned;
        float _lotClock;
        bool _lotSaid;

        static readonly Plane[] _frustum = new Plane[6];
        static readonly RaycastHit[] _sight = new RaycastHit[24];

        void Start() {
            _traffic = SwingTraffic.Instance;
            if (_traffic == null) return;
            // Spawn the pool's car objects ourselves and park them.
            for (int i = 0; i < parkedCount; i++) {
                SwingTraffic.Car c = _traffic.SpawnParkedShell();
                if (c == null) continue;
                // A shell that finds no bay is returned to the pool rather than left standing at
                // its spawn point.
                if (!Place(c, true)) { _traffic.DespawnCar(c); continue; }
                _kerb.Add(c);
            }
        }

        void Update() {
            // Not on the client: what it sees of a parked car is told over the
            // wire — re-deriving one here would second-guess that.
            if (SwingNet.Following) return;
            _lotClock += Time.deltaTime;
            if (_lotClock >= LotTick) { _lotClock = 0f; LotsTick(); }
            _recycleClock += Time.deltaTime;
            if (_recycleClock < 1f) return;   // once a second
            _recycleClock = 0f;
            Recycle();
        }

        // ============ placement run — a kerbside stretch ================
        // Placement is player-anchored: each run picks a road within four cells
        // of him and a stretch of bays along it, the kerb side flipping every
        // run. Bays in a junction, off land, in a park, a district or a building
        // footprint are skipped. Later placements also end the run when the bay
        // is close to him or in his view.
        public bool Place(SwingTraffic.Car c, bool first) {
            if (_traffic == null) _traffic = SwingTraffic.Instance;
            if (_traffic == null || c == null) return false;
            if (_motor == null) _motor = FindFirstObjectByType<SwingPlayerMotor>();
            // City queries work in the scaled world, so positions are multiplied by U here and
            // divided back by U when written to transforms.
            Vector3 me = _motor ? _motor.transform.position * U : Vector3.zero;

            // At most 24 bay attempts per call. Failing all of them returns false and leaves the
            // car where it was.
            for (int guard = 0; guard < 24; guard++) {
                if (_run == null || _run.i >= _run.n) {
                    bool alongZ = UnityEngine.Random.value < 0.5f;
                    float cell = alongZ ? SwingCityBoxes.CellX : SwingCityBoxes.CellZ;
                    float ax = me.x, az = me.z;
                    float acrossM = alongZ ? ax : az;   // across the run's travel
                    float travM   = alongZ ? az : ax;   // along it
                    _parkSide = -_parkSide;
                    _run = new SwingParkedCars.Run {
                        alongZ   = alongZ,
                        dir      = _parkSide,   // kerb side
                        centre   = (Mathf.Round(acrossM / cell - 0.5f) + UnityEngine.Random.Range(-4, 5) + 0.5f) * cell,
                        baseAlong = travM + (UnityEngine.Random.value * 2f - 1f) * (alongZ ? SwingCityBoxes.CellZ : SwingCityBoxes.CellX) * 4f,
                        n = 2 + UnityEngine.Random.Range(0, 4),
                        bay = 53.76f,
                        i = 0,
                    };
                }
                SwingParkedCars.Run K = _run;
                float cell2 = K.alongZ ? SwingCityBoxes.CellZ : SwingCityBoxes.CellX;
                float bay = K.bay;
                int slot = K.i; K.i++;
                float lane = SwingRoads.ParkAt(K.alongZ, K.centre, K.dir);
                // Each bay is snapped to a grid of bay lengths, then stepped along by slot on the
                // kerb side. For example, baseAlong 1000 with bay 53.76 rounds 18.6 to 19, giving
                // 1021.44. Slot 2 with dir +1 then lands at 1128.96.
                float pos = Mathf.Round(K.baseAlong / bay) * bay + K.dir * slot * bay;
                // cellCentre is the nearest crossing road on the travel axis, which the junction
                // test measures from.
                float cellCentre = (Mathf.Round(pos / cell2 - 0.5f) + 0.5f) * cell2;
                // inside a junction — over the crossing road, into the intersection
                if (Mathf.Abs(pos - cellCentre) < SwingRoads.JunctionHalf(K.alongZ) + bay) continue;
                float px = K.alongZ ? lane : pos, pz = K.alongZ ? pos : lane;
                if (!SwingOcean.IsLand(px, pz)) continue;
                if (SwingCentralPark.IsParkWorld(px, pz)) continue;
                if (!SwingRoads.OnLand(px, pz, K.alongZ,
                        c.kind.l * 0.5f + 4f, c.kind.w * 0.5f + 4f)) continue;
                if (SwingWarehouseDistrict.IsWarehouseWorld(px, pz)) continue;
                if (SwingApartment.IsApartmentWorld(px, pz)) continue;
                // rolled building footprint
                if (SwingCityBoxes.FootprintAt(px, pz, 2f)) continue;
                if (!first) {
                    float ex = px - me.x, ez = pz - me.z;
                    if (ex*ex + ez*ez < 700f*700f || !SwingOpponentDirector.HiddenFromViewStatic(
                            new Vector3(px, SwingCityBoxes.StreetSurfaceHeightAt(px, pz), pz))) {
                        // A bay that is too close or in view ends the whole run, not just the bay,
                        // so the next attempt starts a fresh run elsewhere.
                        K.i = K.n; continue;
                    }
                }
                // skip a bay already holding a parked car this close
                bool taken = false;
                foreach (SwingTraffic.Car k in _traffic.Cars) {
                    // The car being placed is skipped so it never blocks its own current bay when
                    // re-placed.
                    if (k == c || !k.parked || k.root == null) continue;
                    Vector3 kp = k.root.position * U;
                    // 0.92 of a bay on both axes counts as the same bay, which tolerates small
                    // drift of an already parked car.
                    if (Mathf.Abs(kp.x - px) < bay * 0.92f && Mathf.Abs(kp.z - pz) < bay * 0.92f) { taken = true; break; }
                }
                if (taken) continue;
                float y = SwingCityBoxes.StreetSurfaceHeightAt(px, pz);
                c.root.position = new Vector3(px, y, pz) / U;
                // parallel to its lane, the way its 'dir' says it's facing
                float yaw = K.alongZ ? (K.dir > 0f ? 180f : 0f) : (K.dir > 0f ? -90f : 90f);
                c.root.rotation = Quaternion.Euler(0f, yaw, 0f);
                c.parked = true; c.alongZ = K.alongZ; c.dir = K.dir;
                // Speed and vel are zeroed so the traffic scan reads the car as stopped.
                c.lane = lane; c.pos = pos; c.speed = 0f; c.vel = 0f;
                if (c.root) c.root.gameObject.SetActive(true);
                return true;
            }
            return false;
        }

        // The kerbside cars, once a second:
        //   (a) off the road -> loose cars go loose, the rest are re-placed or despawned
        //   (b) past 2.5 km and out of his sight -> an untouched kerb car is handed
        //       to a lot while the lots own more than were lent, else it is re-placed
        //   (c) one kerb car back per pass while more were lent than the lots own
        void Recycle() {
            if (_traffic == null) return;
            if (_motor == null) _motor = FindFirstObjectByType<SwingPlayerMotor>();
            if (_motor == null) return;
            if (_webs == null) _webs = _motor.GetComponent<SwingWebSystem>();
            Vector3 me = _motor.transform.position * U;

            // Kerb cars destroyed elsewhere are dropped first, so Contains below only sees live
            // cars.
            _kerb.RemoveWhere(Gone);
            IReadOnlyList<SwingTraffic.Car> all = _traffic.Cars;
            for (int i = 0; i < all.Count; i++) {
                SwingTraffic.Car c = all[i];
                if (c == null || !c.parked || c.root == null) continue;
                if (SwingRazor.Is(c)) continue;
                // Lot cars are managed by the lot pass, not by kerb recycling.
                if (_lotOf.ContainsKey(c)) continue;
                Vector3 p = c.root.position * U;
                if (!SwingRoads.OnLand(p.x, p.z, c.alongZ, c.kind.l * 0.5f, c.kind.w * 0.5f)) {
                    if (_webs != null && _webs.HoldsCar(c)) continue;
                    if (c.loose) SwingLooseCars.GoLoose(c, 0f, 0f, 0f, 0f, false);
                    else if (!Place(c, false)) { _traffic.DespawnCar(c); i--; }
                    continue;
                }
                if (c.loose) continue;
                float dx = p.x - me.x, dz = p.z - me.z;
                if (dx*dx + dz*dz <= 2500f * 2500f) continue;
                if (_webs != null && _webs.HoldsCar(c)) continue;
                if (!SwingOpponentDirector.HiddenFromViewStatic(p)) continue;
                // Lending ledger: a kerb car is given up only while the lots own more cars than
                // were lent, which keeps the total near parkedCount. Only untouched kerb cars can
                // be lent.
                if (_lent < _lotOwned && _kerb.Contains(c) && Untouched(c)) {
                    _kerb.Remove(c);
                    _traffic.DespawnCar(c);
                    i--;
                    _lent++;
                } else {
                    Place(c, false);
                }
            }

            // The loan is paid back one car per pass, spreading the spawns out. If the new shell
            // can't be placed, the debt stays for the next pass.
            if (_lent > _lotOwned) {
                SwingTraffic.Car freeCar = _traffic.SpawnParkedShell();
                if (freeCar != null && Place(freeCar, false)) {
                    _kerb.Add(freeCar);
                    _lent--;
                } else if (freeCar != null) {
                    _traffic.DespawnCar(freeCar);
                }
            }
        }

        // Untouched kerb car — nothing is owed for parting with it.
        static bool Untouched(SwingTraffic.Car c) {
            if (SwingCarDamage.Wear(c) > 0f || SwingCarFire.Burning(c) || SwingCarFire.Blown(c)) return false;
            SwingCarGlass[] panes = c.root.GetComponentsInChildren<SwingCarGlass>(true);
            for (int i = 0; i < panes.Length; i++)
                if (panes[i] != null && panes[i].Broken) return false;
            return true;
        }

        // The lots' quarter-second pass. Nothing runs while replaying or while
        // there are no lots; a new city's lots let the old ones' cars go.
        void LotsTick() {
            if (SwingReplay.Replaying) return;
            if (_traffic == null) _traffic = SwingTraffic.Instance;
            if (_traffic == null) return;
            if (SwingLotFill.Generation != _lotGen) { LotsLetGo(); _lotGen = SwingLotFill.Generation; }
            IReadOnlyList<SwingLotFill.Lot> lots = SwingLotFill.ParkingLots;
            if (lots.Count == 0) return;
            if (_motor == null) _motor = FindFirstObjectByType<SwingPlayerMotor>();
            if (_motor == null) return;
            if (_webs == null) _webs = _motor.GetComponent<SwingWebSystem>();
            if (!_lotSaid) {
                _lotSaid = true;
                int total = 0;
                for (int l = 0; l < lots.Count; l++) total += lots[l].spots.Count;
                Debug.Log($"[SWING] parked cars · the lots' {total} bays with a car, in {lots.Count} lots: " +
                          $"real cars within {LotRealM:0} m of him " +
                          $"(out of his sight, or at once inside {LotForceM:0} m), the lot's boxes past {LotBoxM:0} m");
            }
            Vector3 me  = _motor.transform.position * U;
            Vector3 eye = SwingDetailFocus.Centre(_motor.transform.position) * U;
            Camera cam = Camera.main;
            if (cam != null) GeometryUtility.CalculateFrustumPlanes(cam, _frustum);
            bool net = SwingLotFill.Live;
            int budget = LotPerTick;
            for (int i = 0; i < lots.Count; i++) {
                SwingLotFill.Lot lot = lots[i];
                for (int s = 0; s < lot.spots.Count; s++) Whose(lot.spots[s]);
                float dx = lot.centre.x - me.x, dz = lot.centre.z - me.z;
                // Near the session's eye, not the player alone.
                float seen = Mathf.Sqrt(Mathf.Min(dx * dx + dz * dz,
                    (lot.centre.x - eye.x) * (lot.centre.x - eye.x) +
                    (lot.centre.z - eye.z) * (lot.centre.z - eye.z))) / U;
                // A lot that is already real keeps its cars out to LotBoxM. This hysteresis stops
                // it flipping at the LotRealM edge.
                bool near  = net && (seen < LotRealM || (lot.real && seen < LotBoxM));
                // Nothing to do when a near lot is already real and full, or a far lot already
                // shows boxes.
                if (near ? (lot.real && lot.full) : !lot.real) continue;
                bool force = near && seen < LotForceM;
                // This is force || !net. Forced or non-live lots change at once; otherwise the
                // change waits until the lot is out of the camera's sight.
                if (!(!force && net) || Unseen(lot, cam))
                    if (near) Fill(lot, force, ref budget); else Empty(lot);
            }
        }

        // A lot's car changes hands when it leaves its bay or is touched:
        // moved away, loose or no longer parked lets the bay go; a touched car
        // stays where it is but is no longer the lot's own.
        void Whose(SwingLotFill.Spot s) {
            SwingTraffic.Car c = s.car;
            if (c == null) return;
            bool let = c.root == null || c.loose || !c.parked;
            if (!let) {
                Vector3 d = c.root.position * U - s.at;
                // Leaving the bay means more than 26 units away in the horizontal plane; height is
                // ignored.
                let = d.x * d.x + d.z * d.z > 26f * 26f;
            }
            // An untouched car still in its bay is left alone. A touched one drops ownership but
            // keeps its bay until it leaves.
            if (!let && (!s.owned || !Touched(c, s))) return;
            if (s.owned) {
                    // handed to traffic
                    s.owned = false; _lotOwned--;
            }
            if (!let) return;
            _lotOf.Remove(c);
            // taken keeps the bay from being refilled until Empty finds it clear.
            s.car = null; s.taken = true;
        }

        bool Touched(SwingTraffic.Car c, SwingLotFill.Spot s) {
            if (c.struckT > 0f) return true;
            Transform t = c.root;
            // This compares a squared distance against LotTick (0.25), so any move past 0.5 units
            // counts as touched.
            if ((t.position * U - s.at).sqrMagnitude > LotTick) return true; // crept, or nudged
            // 0.9998 for up.y allows roughly a one-degree tilt before the car counts as tipped.
            if (Mathf.Abs(Mathf.DeltaAngle(t.eulerAngles.y, s.yaw)) > 0.5f || t.up.y < 0.9998f) return true;
            if (SwingCarDamage.Wear(c) > 0f) return true;
            if (SwingCarFire.Burning(c) || SwingCarFire.Blown(c)) return true;
            if (_webs != null && _webs.HoldsCar(c)) return true;
            if (SwingDriver.Active && SwingDriver.Instance != null && SwingDriver.Instance.Car == c) return true;
            Hold h;
            if (!_lotOf.TryGetValue(c, out h)) return false;
            bool dressed = SwingFidelityCar.Built(c);
            // A fidelity change rebuilds the car's children, so the cached panes are walked again.
            if (h.panes == null || h.dressed != dressed) {
                // re-walk after a fidelity flip — the car's own pane set now
                h.panes   = t.GetComponentsInChildren<SwingCarGlass>(true);
                h.dressed = dressed;
            }
            for (int i = 0; i < h.panes.Length; i++)
                if (h.panes[i] != null && h.panes[i].Broken) return true;
            return false;
        }

        // Lays real cars on a lot's free bays within the tick's budget; a bay
        // something else stands on just hides its boxes. The lot counts as full
        // once every bay has been seen to.
        void Fill(SwingLotFill.Lot lot, bool force, ref int budget) {
            lot.real = true; lot.full = false;
            for (int i = 0; i < lot.spots.Count; i++) {
                SwingLotFill.Spot s = lot.spots[i];
                if (s.car != null || s.taken) continue;
                if (BayTaken(s)) { SwingLotFill.ShowBoxes(s, false); continue; }
                // Returning early leaves full false, so the next tick resumes at the first bay
                // still free. force ignores the LotMax cap but not the budget.
                if (budget <= 0 || (_lotOwned >= LotMax && !force)) return;   // lot stays not full,
                                                   // fill the rest later
                if (Lay(s) == null) return;
                budget--;
            }
            lot.full = true;
        }

        // A real parked car laid onto a lot bay: speed and cruise zero, the
        // lot's own body and paint.
        SwingTraffic.Car Lay(SwingLotFill.Spot s) {
            SwingTraffic.Car c = _traffic.SpawnParkedShell(s.kind, s.paint);
            if (c == null || c.root == null) return null;
            c.root.SetPositionAndRotation(s.at / U, Quaternion.Euler(0f, s.yaw, 0f));
            c.parked = true; c.alongZ = s.alongZ; c.dir = s.dir;
            c.lane = s.alongZ ? s.at.x : s.at.z;
            c.pos = s.alongZ ? s.at.z : s.at.x;
            // hasPreviousWorld is cleared so that nothing carries over from the shell's previous
            // placement.
            c.speed = 0f; c.vel = 0f; c.cruise = 0f; c.hasPreviousWorld = false;
            SwingLotFill.ShowBoxes(s, false);
            s.car = c; s.owned = true; s.taken = false;
            _lotOf[c] = new SwingParkedCars.Hold { spot = s };
            _lotOwned++;
            return c;
        }

        // Lot out of range: its own cars go back to the pool and free bays show
        // their boxes again.
        void Empty(SwingLotFill.Lot lot) {
            for (int i = 0; i < lot.spots.Count; i++) {
                SwingLotFill.Spot s = lot.spots[i];
                // Only owned cars are despawned; a car handed to traffic stays in the world.
                if (s.owned) {
                    SwingTraffic.Car c = s.car;
                    // The car leaves the map and the count before it is despawned, so no lookup
                    // outlives it.
                    _lotOf.Remove(c); s.car = null; s.owned = false; _lotOwned--;
                    _traffic.DespawnCar(c);
                }
                if (s.car == null) {
                    bool empty = !BayTaken(s);
                    if (empty) s.taken = false;     // gone — the bay is allowed back
                    SwingLotFill.ShowBoxes(s, empty);   // ...but a car still standing on
                }                                   // it keeps the boxes hidden
            }
            lot.real = false; lot.full = false;
        }

        // Anything else standing on the bay: within 12 across, 24 along and
        // 20 up or down of it.
        bool BayTaken(SwingLotFill.Spot s) {
            IReadOnlyList<SwingTraffic.Car> all = _traffic.Cars;
            for (int i = 0; i < all.Count; i++) {
                SwingTraffic.Car c = all[i];
                if (c == null || c.root == null || c == s.car) continue;
                Vector3 cp = c.root.position * U;
                float lat = Mathf.Abs(cp.x - s.at.x), along = Mathf.Abs(cp.z - s.at.z);
                // Across and along swap with the bay's axis: 12 units across and 24 along the bay.
                if ((s.alongZ ? lat : along) >= 12f || (s.alongZ ? along : lat) >= 24f) continue;
                if (Mathf.Abs(cp.y - s.at.y) >= 20f) continue;
                return true;
            }
            return false;
        }

        void LotsLetGo() {
            _lotScratch.Clear();
            // Only owned cars are despawned. Cars already handed to traffic stay, but they are
            // forgotten once the map is cleared.
            foreach (var kv in _lotOf) if (kv.Value.spot.owned) _lotScratch.Add(kv.Key);
            for (int i = 0; i < _lotScratch.Count; i++) _traffic.DespawnCar(_lotScratch[i]);
            _lotScratch.Clear();
            _lotOf.Clear();
            _lotOwned = 0;
        }

        // Off his screen: outside the frustum, or no bay within 220 with a
        // clear line of sight at either height.
        static bool Unseen(SwingLotFill.Lot lot, Camera cam) {
            if (cam == null) return true;
            // A lot whose view box is outside the frustum is unseen without any ray tests.
            if (!GeometryUtility.TestPlanesAABB(_frustum, lot.view)) return true;
            Vector3 eye = cam.transform.position;
            for (int i = 0; i < lot.spots.Count; i++) {
                Vector3 at = lot.spots[i].at / U;
                if (Vector3.Distance(eye, at) > 220f) continue;      // past a lot's reach
                // A bay is visible if either the 1.5 or the 2.4 height has a clear ray. Checking
                // both heights covers low and tall cars.
                if (!SightCut(eye, at + Vector3.up * 1.5f) || !SightCut(eye, at + Vector3.up * 2.4f)) return false;
            }
            return true;
        }
        // A hit cuts the view when it's scenery — a collider without a
        // rigidbody, not under the lots' own root — anywhere on the ray.
        static bool SightCut(Vector3 a, Vector3 b) {
            Vector3 ray = b - a;
            // The ray stops 0.8 short of the target so the bay's own surroundings don't cut it. A
            // ray shorter than 0.5 counts as clear.
            float reach = ray.magnitude - 0.8f;
            if (reach < 0.5f) return false;
            Transform root = SwingLotFill.Root;
            int n = Physics.RaycastNonAlloc(a, ray.normalized, _sight, reach,
                                            ~((1 << 2) | (1 << 5)), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++) {
                Collider c = _sight[i].collider;
                // Rigidbody colliders, such as cars, never block the view; only static scenery
                // does.
                if (c == null || c.attachedRigidbody != null) continue;
                if (root == null || !c.transform.IsChildOf(root)) return true;
            }
            return false;
        }

        // One kerbside run: a stretch of bays along one road, used until exhausted.
        sealed class Run {
            public bool alongZ;
            /// <summary>
            /// The same sign also gives the direction the run steps along and the car's facing.
            /// </summary>
            public float dir;          // world side of the road the kerb sits on
            public float centre;       // across: a road centre within four cells of him
            public float baseAlong;    // along: where the run starts
            public float bay;
            /// <summary>
            /// n is the number of bays in the run (2 to 5) and i is the next slot; the run is used
            /// up once i reaches n.
            /// </summary>
            public int n, i;
        }

        // A lot bay's real car and what it is now, for the state tests.
        sealed class Hold {
            public SwingLotFill.Spot spot;
            public SwingCarGlass[] panes;   // its glass panes, walked on demand
            public bool dressed;            //   dressed -> re-walk panes on a fidelity flip
        }
    }
}
