/*
 * Keeps one persistent responders object alive across scenes and routes the jewelry store scene's
 * static calls to its current store response, alongside a list of other responses still out in the
 * city. When the player commandeers a cruiser from the store response or a city response, it moves
 * into a shared taken list. The lookups here search that list as well as the responses, and the
 * per-frame tick settles, sinks or shows those cruisers up close. Each frame the store response
 * ticks first, then the city responses, then the taken cruisers and the remaining per-frame
 * helpers. The rest builds the scene's props in code: cones from shared tapered meshes, a sagging
 * two-sided police tape with a drawn lettering texture, and small kits and cuffs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoreResponders : MonoBehaviour
    {
        /// <summary>
        /// Linear scan of the taken list, matching the car against each entry's shell, so its cost
        /// grows with the number of taken cruisers.
        /// </summary>
        static bool IsTaken(SwingTraffic.Car c)
        {
            for (int i = 0; i < _takenCars.Count; i++)
            {
                if (_takenCars[i].shell == c) return true;
            }
            return false;
        }

        /// <summary>
        /// Both flags read false whenever the singleton or the store scene is missing, so callers
        /// need no null checks of their own.
        /// </summary>
        public static bool PoliceHere => _it != null && _it._store != null && _it._store.PoliceParked;
        public static bool FireHere => _it != null && _it._store != null && _it._store.EngineParked;

        /// <summary>
        /// Runs on load without any scene object; the host is marked DontDestroyOnLoad so the
        /// singleton survives scene changes, and the early return keeps a second host from being
        /// made.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        static void Boot()
        {
            if (_it != null) return;
            var host = new GameObject("~SwingStoreResponders");
            DontDestroyOnLoad(host);
            _it = host.AddComponent<SwingStoreResponders>();
        }

        // ---- entry points ---------------------------------------------------

        // The store's scene begins.
        internal static void Begin()
        {
            // Every static entry point below is a no-op until Boot has created the singleton, and
            // most also do nothing while no store response exists.
            if (_it != null) _it.BeginStore();
        }

        // The van pulled away: the store's scene calls the responders.
        internal static void VanAway()
        {
            // The reason string is handed to the store response's Call.
            if (_it != null && _it._store != null) _it._store.Call("the five's van pulled away");
        }

        internal static void AtTheDoor()
        {
            if (_it != null && _it._store != null) _it._store.AtDoor();
        }

        // Any actor went down.
        internal static void Down(int who, SwingActor a)
        {
            if (_it != null && _it._store != null) _it._store.OnDown(who, a);
        }

        /// <summary>
        /// Reports false when there is no store scene at all, otherwise whatever the store
        /// response's OnOver decides.
        /// </summary>
        internal static bool Over()
        {
            return _it != null && _it._store != null && _it._store.OnOver();
        }

        // The scene is struck, and the responders' part of it ends with it.
        internal static void Strike()
        {
            // Only the store response ends here; responses in the city list keep running.
            if (_it != null) _it.EndStore("struck with the scene");
        }

        // Whether this responder is ready to talk.
        internal static bool CanTalk(SwingStoreResponderTalk t)
        {
            // False until a store response exists; otherwise the store response's TalkReady
            // decides for this talker.
            return _it != null && _it._store != null && _it._store.TalkReady(t);
        }

        internal static void Talk()
        {
            if (_it != null && _it._store != null) _it._store.Answer();
        }

        // ---- start / stop ---------------------------------------------------

        void BeginStore()
        {
            // Any previous store response is cleared first, with a null reason, so calling Begin
            // twice never leaves two store scenes alive.
            EndStore(null);
            // Responses still out in the city near the store are cleared before the new one starts.
            for (int i = _city.Count - 1; i >= 0; i--)
            {
                // Walks backwards so RemoveAt does not skip entries. The 200 reach is compared
                // squared to avoid a square root: if Flat of the offset from the door comes to 150
                // on x and 150 on z, that is 45000 against 40000, so that response is kept.
                // Nothing is cleared while SwingJewelryStore is not Ready.
                if (SwingJewelryStore.Ready
                    && (Flat(_city[i].fireAt - SwingJewelryStore.Door).sqrMagnitude <= 200f * 200f))
                {
                    _city[i].Clear("the store's scene is starting near it", true);
                    _city.RemoveAt(i);
                }
            }
            // If the new response fails ReadyStore it is cleared quietly and _store stays null,
            // since EndStore has already dropped the old one.
            var r = new Response(true);
            if (!r.ReadyStore()) { r.Clear(null, false); return; }
            _store = r;
        }

        /// <summary>
        /// Does nothing without a store response; otherwise clears it with the given reason and
        /// drops the reference, so Update stops ticking it.
        /// </summary>
        void EndStore(string why)
        {
            if (_store == null) return;
            _store.Clear(why, true);
            _store = null;
        }

        // ---- hooks the script asks ------------------------------------------

        // The closest drivable cruiser, taken or the responders', within reach of pSource, or null.
        internal static SwingTraffic.Car NearestCruiser(Vector3 pSource, float reach, ref float bd)
        {
            // bd carries a squared distance in and out, and a car wins only when strictly closer
            // than the incoming bd, so a caller can seed it with a best found elsewhere. Taken
            // cars are skipped when driven, loose, burning, tilted past up.y 0.94, or more than 30
            // apart vertically after scaling by U. The store and city responses then continue the
            // search on the same bd and best. With pSource at the origin and reach 10, a car at x
            // 6, z 8 gives d 100, not below 100, so it is rejected; at z 7, d is 85 and it can
            // win.
            SwingTraffic.Car best = null;
            for (int i = 0; i < _takenCars.Count; i++)
            {
                var c = _takenCars[i].shell;
                if (c == null || c.root == null || !c.root.gameObject.activeInHierarchy) continue;
                if (DrivenNow(c)) continue;
                if (SwingLooseCars.Holds(c) || SwingCarFire.Burning(c)) continue;
                if (c.root.up.y < 0.94f) continue;
                Vector3 uc = c.root.position * U;
                if (Mathf.Abs(uc.y - pSource.y) > 30f) continue;
                float dx = uc.x - pSource.x, dz = uc.z - pSource.z;
                float d = dx * dx + dz * dz;
                if (d < reach * reach && d < bd) { bd = d; best = c; }
            }
            if (_it != null)
            {
                if (_it._store != null) _it._store.DrivableCruiser(pSource, reach, ref bd, ref best);
                for (int i = 0; i < _it._city.Count; i++)
                    _it._city[i].DrivableCruiser(pSource, reach, ref bd, ref best);
            }
            return best;
        }

        // Whether this car belongs to the responders or has been taken by the player.
        internal static bool TheirCruiser(SwingTraffic.Car car)
        {
            // A car whose cruiser or truck field is set never counts. After that the taken list is
            // asked first, then the store response, then each city response.
            if (car == null || car.cruiser != null || car.truck != null) return false;
            if (IsTaken(car)) return true;
            if (_it == null) return false;
            if (_it._store != null && _it._store.Owns(car)) return true;
            for (int i = 0; i < _it._city.Count; i++)
                if (_it._city[i].Owns(car)) return true;
            return false;
        }

        // Whether the player has taken this cruiser.
        internal static bool TakenCruiser(SwingTraffic.Car car)
        {
            return car != null && IsTaken(car);
        }

        // The player took the wheel of this one: the responders let go of it and it becomes his.
        internal static void CommandeerCruiser(SwingTraffic.Car car)
        {
            // The car joins the taken list only when some response gives it up: the store response
            // is asked first, then city responses in order until one returns true. The IsTaken
            // check keeps duplicates out.
            if (car == null || IsTaken(car)) return;
            bool taken = false;
            if (_it != null)
            {
                taken = _it._store != null && _it._store.LetGoCruiser(car);
                for (int i = 0; !taken && i < _it._city.Count; i++)
                    taken = _it._city[i].LetGoCruiser(car);
            }
            if (taken) _takenCars.Add(new TakenCar { shell = car });
        }

        // Same distance-and-reach walk as above but for the cruisers the player has taken.
        static void TakenNear(float x, float z, float pad, SwingTraffic.Car skip,
                              ref SwingTraffic.Car best, ref float bd)
        {
            // Reach is half the car's larger footprint side plus pad: kind.w 20, kind.l 44 and pad
            // 5 give 27, so the centre must lie within a squared distance of 729. Unlike
            // NearestCruiser, this walk does not skip driven, loose or tilted cars; only skip and
            // inactive ones are left out.
            for (int i = 0; i < _takenCars.Count; i++)
            {
                var c = _takenCars[i].shell;
                if (c == null || c == skip || c.root == null || !c.root.gameObject.activeInHierarchy) continue;
                Vector3 uc = c.root.position * U;
                float reach = Mathf.Max(c.kind.w, c.kind.l) * 0.5f + pad;
                float dx = uc.x - x, dz = uc.z - z;
                float d = dx * dx + dz * dz;
                if (d < reach * reach && d < bd) { bd = d; best = c; }
            }
        }

        // Adds the player's taken cruisers that are still out in the world.
        static void TakenShells(List<SwingTraffic.Car> into)
        {
            // Appends without clearing the list it is given, so callers can gather shells from
            // several sources into one list.
            for (int i = 0; i < _takenCars.Count; i++)
            {
                var c = _takenCars[i].shell;
                if (c != null && c.root != null && c.root.gameObject.activeInHierarchy) into.Add(c);
            }
        }

        // A blast at pointSource knocks the taken cruisers within radiusSource loose.
        // Returns how many were hit.
        static int TakenStrike(Vector3 pointSource, float radiusSource, Vector3 originSource,
                               float force, float lift, float spinAdd, bool falloff)
        {
            // Without the loose-car system nothing can be knocked, and 0 is returned.
            if (SwingLooseCars.Instance == null) return 0;
            int hit = 0;
            for (int i = 0; i < _takenCars.Count; i++)
            {
                var c = _takenCars[i].shell;
                if (c == null || c.root == null || !c.root.gameObject.activeInHierarchy) continue;
                // struckT set below gives each car a 0.3 lockout that TakenTick counts down, so
                // one car is not struck again at once; driven cars and the exploding car are also
                // left alone.
                if (DrivenNow(c) || c.struckT > 0f || c == SwingCarFire.Exploding) continue;
                Vector3 uc = c.root.position * U;
                float dx = uc.x - pointSource.x, dz = uc.z - pointSource.z, d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d > radiusSource) continue;
                // The push points away from originSource. If the car sits on the origin it falls
                // back to the direction from pointSource, and if it sits on that too, dio becomes
                // 1 so the division stays finite while the push is near zero.
                float dix = uc.x - originSource.x, diz = uc.z - originSource.z;
                float dio = Mathf.Sqrt(dix * dix + diz * diz);
                if (dio < 1e-4f) { dix = dx; diz = dz; dio = d < 1e-4f ? 1f : d; }
                // With falloff on, strength goes from 1 at the centre to 0.4 at the edge: at half
                // the radius, 1 - 0.5 = 0.5, and the lerp gives 0.7.
                float fall = falloff ? Mathf.Lerp(0.4f, 1f, 1f - Mathf.Clamp01(d / radiusSource)) : 1f;
                // A car not already loose is stopped and marked parked before being handed to the
                // loose-car system.
                if (!SwingLooseCars.Holds(c)) { c.vel = c.speed = 0f; c.parked = true; }
                c.struckT = 0.3f;
                SwingLooseCars.GoLoose(c, dix / dio * force * fall, diz / dio * force * fall,
                                       spinAdd * fall, 1.00f, false);
                // Lift is divided by the car's MassRatio, so heavier cars rise less; the planar
                // speed is then capped at 320.
                SwingLooseCars.AddLift(c, lift * fall / c.MassRatio);
                SwingLooseCars.CapPlanar(c, 320f);
                hit++;
            }
            return hit;
        }

        // The one cruiser the player is driving right now, or null.
        static SwingTraffic.Car His()
        {
            // Null unless the driver is active and has an instance.
            return SwingDriver.Active && SwingDriver.Instance != null ? SwingDriver.Instance.Car : null;
        }

        // The cruisers and the engines the player has taken.
        static int HisLeftCount { get { return _takenCars.Count + _takenEngines.Count; } }

        /// <summary>
        /// Indices run over the taken cars first, then the taken engines, so index _takenCars.Count
        /// is engine 0. A null return, with zeroed outputs, covers the car being driven, inactive
        /// or missing entries, and an index past both lists.
        /// </summary>
        static Transform HisLeft(int i, out float lenM, out float widM, out bool loose)
        {
            lenM = widM = 0f; loose = false;
            SwingTraffic.Car his = His();
            if (i < _takenCars.Count)
            {
                var c = _takenCars[i].shell;
                if (c == null || c == his || c.root == null || !c.root.gameObject.activeInHierarchy) return null;
                // Sizes are divided by U here, and NarrowGapForLane multiplies them back by U.
                lenM = c.kind.l / U; widM = c.kind.w / U; loose = SwingLooseCars.Holds(c);
                return c.root;
            }
            i -= _takenCars.Count;
            if (i >= _takenEngines.Count) return null;
            var v = _takenEngines[i];
            if (v == null || v.root == null || !v.root.gameObject.activeInHierarchy || v.carKind == null)
                return null;
            if (his != null && his.truck == v) return null; // driving it: it is in his lane
            lenM = v.carKind.Value.l / U; widM = v.carKind.Value.w / U; loose = v.loose;
            return v.root;
        }

        // A car holding its lane stops short of any cruiser or engine the player has taken
        // that lies across it.
        public static float NarrowGapForLane(SwingTraffic.Car c, float gap)
        {
            // Only ever lowers gap. For each taken vehicle it projects the rotated footprint onto
            // the lane's two axes: mainAxis is the across-lane coordinate tested against c.lane,
            // and lateralAxis runs along travel, against c.pos.
            for (int i = 0, n = HisLeftCount; i < n; i++)
            {
                float lenM, widM; bool loose;
                Transform t = HisLeft(i, out lenM, out widM, out loose);
                if (t == null) continue;
                Vector3 p = t.position * U;
                float mainAxis = c.alongZ ? p.x : p.z;
                float lateralAxis = c.alongZ ? p.z : p.x;
                float halfWid = widM * U * 0.5f, halfLen = lenM * U * 0.5f;
                // Half extents of a box turned by yaw use the absolute sine and cosine. At 90
                // degrees, s is 1 and cq 0, so for a car along z, halfA becomes halfLen and halfU
                // becomes halfWid.
                float rad = t.eulerAngles.y * Mathf.Deg2Rad;
                float s = Mathf.Abs(Mathf.Sin(rad)), cq = Mathf.Abs(Mathf.Cos(rad));
                float halfA = c.alongZ ? halfWid * cq + halfLen * s : halfWid * s + halfLen * cq;
                float halfU = c.alongZ ? halfLen * cq + halfWid * s : halfLen * s + halfWid * cq;
                // A vehicle is ignored when its across-lane distance from the lane's centre
                // exceeds its half extent plus 10.96.
                if (Mathf.Abs(mainAxis - c.lane) > halfA + 8.96f + 2f) continue;
                // Signed distance of the vehicle ahead along the car's travel direction, negative
                // when it lies behind.
                float dot = (lateralAxis - c.pos) * c.dir;
                float ahead = dot - halfU - 21.84f - 4f;
                // Since ahead is dot - halfU - 25.84, this skips exactly when dot is at or below
                // -17.84. A vehicle just behind that point still sets gap, and gap can come back
                // negative.
                if (ahead <= -43.68f - halfU) continue; // behind us
                if (ahead < gap) gap = ahead;
            }
            return gap;
        }

        // Looks after the taken cruisers: settles the ones knocked loose and shows their cabins up close.
        static void TakenTick()
        {
            // Walks backwards so entries can be removed in place. Entries whose shell or root is
            // gone are dropped, while inactive ones stay listed but untouched.
            float dt = Time.deltaTime;
            for (int i = _takenCars.Count - 1; i >= 0; i--)
            {
                var c = _takenCars[i];
                SwingTraffic.Car k = c.shell;
                if (k == null || k.root == null) { _takenCars.RemoveAt(i); continue; }
                if (!k.root.gameObject.activeInHierarchy) continue;
                if (k.struckT > 0f) k.struckT = Mathf.Max(0f, k.struckT - dt);
                // While driven, the entry's loose timer and cabin flag are reset and the rest is
                // skipped.
                if (DrivenNow(k)) { c.looseFor = 0f; c.cabin = false; continue; }
                if (SwingLooseCars.Holds(k))
                {
                    c.looseFor += dt;
                    Vector3 pk = k.root.position;
                    // A loose cruiser off land that sinks below -14 minus its kind's top after
                    // scaling is released, its damage forgotten, its object deactivated and its
                    // entry removed.
                    if (!SwingOcean.IsLand(pk.x * U, pk.z * U) && pk.y * U < -14f - k.kind.top)
                    {
                        SwingLooseCars.Release(k);
                        SwingCarDamage.Forget(k);
                        k.root.gameObject.SetActive(false);
                        _takenCars.RemoveAt(i);
                        Debug.Log("[SWING] responders · his cruiser went under in the sea: put away");
                        continue;
                    }
                    // 30s cap, so a cruiser that never comes to rest is still settled
                    if (!SwingLooseCars.Resting(k, 1.2f) && c.looseFor < 30f) continue;
                    SwingLooseCars.Release(k);
                    k.parked = true;
                    k.vel = k.speed = 0f;
                    // overturned where it landed: it hugs the street there
                    if (k.root.up.y > 0.94f) SwingCarShadow.Settle(k);
                    else
                    {
                        Vector3 se = pk * U; se.y = SwingCityBoxes.StreetSurfaceHeightAt(se.x, se.z);
                        SwingCarShadow.Hug(k, se);
                    }
                    c.looseFor = 0f;
                    Debug.Log("[SWING] responders · his cruiser at rest where it was knocked to: it stays there");
                }
                if (Cam == null) continue;
                float dist = Vector3.Distance(Cam.transform.position, k.root.position);
                // The two thresholds keep the cabin from flickering: it turns on below 40 and only
                // turns off at 46 or beyond, so a camera at 43 keeps the current state.
                bool want = c.cabin ? dist < 46f : dist < 40f;
                if (want == c.cabin) continue;
                c.cabin = want;
                // The cockpit follows distance, while the seated driver is always hidden on a
                // change.
                SwingFidelityCar.SetCockpitVisible(k, want);
                SwingFidelityCar.SetSeatedDriverVisible(k, false);
            }
        }

        // ---- per frame ------------------------------------------------------

        void Update()
        {
            // While Motor is missing the scene search is retried at most once per second of
            // unscaled time, so it keeps retrying even when time scale is zero.
            if (Motor == null && Time.unscaledTime - _lookedFor > 1f)
            {
                _lookedFor = Time.unscaledTime;
                Motor = FindFirstObjectByType<SwingPlayerMotor>();
            }
            // Falls back to Camera.main whenever the cached camera is gone or disabled.
            if (Cam == null || !Cam.isActiveAndEnabled) Cam = Camera.main;
            // Lamps(false) is only called while some response is alive.
            if (_store != null || _city.Count > 0) Lamps(false);

            if (_store != null)
            {
                _store.Tick();
                // A store response that reports dead is dropped here; a new one only comes from
                // Begin.
                if (_store.dead) _store = null;
            }
            // Backwards so dead city responses can be removed during the walk.
            for (int i = _city.Count - 1; i >= 0; i--)
            {
                Response r = _city[i];
                r.Tick();
                if (r.dead) _city.RemoveAt(i);
            }
            // The taken cruisers tick after all responses, so a cruiser let go this frame is
            // handled in the same frame.
            TakenTick();
            Watch();
            StaffTick();
            Blockers();
        }

        void LateUpdate()
        {
            // Runs after every Update, giving the store and each city response a pass once the
            // frame's movement is done.
            if (_store != null) _store.Late();
            for (int i = 0; i < _city.Count; i++) _city[i].Late();
        }

        void Awake()
        {
            // Turns off OnGUI's layout pass, so OnGUI and the Subtitle call must not use
            // GUILayout.
            useGUILayout = false;
        }

        // The scene's captions.
        void OnGUI()
        {
            // Captions draw only while a store response exists.
            if (_store != null) _store.Subtitle();
        }

        void OnDestroy()
        {
            // Ends the store response and clears every city response with a null reason, then
            // empties the list.
            EndStore(null);
            for (int i = 0; i < _city.Count; i++) _city[i].Clear(null, true);
            _city.Clear();
        }

        // ---- kneeling -------------------------------------------------------

        // Which side of the rescued actor a kneeling responder takes, away from the line.
        static float KneelSide(Rescued r)
        {
            // Returns -1 when the line's lower end lies on the actor's right side, +1 when it is
            // to the left or exactly level.
            return Vector3.Dot(SwingJewelryStore.LineBottom - r.a.Feet, r.a.transform.right) > 0f ? -1f : 1f;
        }

        // Whether a standing body would fit at this spot.
        static bool Blocked(Vector3 at)
        {
            // True when the capsule, from 0.35 to 1.5 above the point with radius 0.28, overlaps
            // any collider outside layer 2 (Unity's Ignore Raycast layer). Trigger colliders are
            // not counted.
            return Physics.CheckCapsule(at + Vector3.up * 0.35f, at + Vector3.up * 1.5f, 0.28f,
                                        ~(1 << 2), QueryTriggerInteraction.Ignore);
        }

        // ---- props ----------------------------------------------------------

        // A six-pointed star of life: three crossed bars and a staff over them.
        static void Star(Transform b, float x, float y, float z, Material blue, Material white, int axis)
        {
            // Each of the three passes differs only by i times 60 in one angle argument: the first
            // angle when axis is 0, the last one otherwise.
            for (int i = 0; i < 3; i++)
            {
                if (axis == 0) B(b, "Star bar", blue, 0.1f, 2.7f, 0.9f, x, y, z, i * 60f, 0f, 0f);
                else B(b, "Star bar", blue, 0.9f, 2.7f, 0.1f, x, y, z, 0f, 0f, i * 60f);
            }
            if (axis == 0)
            {
                // For axis 0 the staff is nudged 0.02 away from zero on x; otherwise it moves 0.02
                // toward negative z.
                B(b, "Star staff", white, 0.12f, 2f, 0.18f, x + Mathf.Sign(x) * 0.02f, y, z, 0f, 0f, 0f);
                return;
            }
            B(b, "Star staff", white, 0.18f, 2f, 0.12f, x, y, z - 0.02f, 0f, 0f, 0f);
        }

        /// <summary>
        /// Body and bands take their meshes from ConeMesh's cache, so every cone shares the same
        /// two meshes.
        /// </summary>
        static Transform ConeProp(Transform parent)
        {
            Transform cone = new GameObject("Cone").transform;
            cone.SetParent(parent, false);
            B(cone, "Cone base", Mat("Cone base", 0x111111, 0.2f, 0f, null),
              2.4f, 0.24f, 2.4f, 0f, 0.12f, 0f, 0f, 0f, 0f);
            var body = new GameObject("Cone body", typeof(MeshFilter), typeof(MeshRenderer));
            body.transform.SetParent(cone, false);
            body.GetComponent<MeshFilter>().sharedMesh = ConeMesh(0);
            body.GetComponent<MeshRenderer>().sharedMaterial =
                Mat("Cone orange", 0xF05A14, 0.55f, 0f, new Color(0.94f, 0.35f, 0.08f) * 0.12f);
            var bands = new GameObject("Cone bands", typeof(MeshFilter), typeof(MeshRenderer));
            bands.transform.SetParent(cone, false);
            bands.GetComponent<MeshFilter>().sharedMesh = ConeMesh(1);
            bands.GetComponent<MeshRenderer>().sharedMaterial =
                Mat("Cone band", 0xF4F4F0, 0.6f, 0f, new Color(0.9f, 0.9f, 0.9f) * 0.12f);
            return cone;
        }

        // 0: the cone's body, 1: its two reflective bands. Built once and shared.
        static Mesh ConeMesh(int which)
        {
            // Each mesh is built on the first request for its kind and stored in a static field;
            // later calls return the cached one.
            if (which == 0 && _coneBody != null) return _coneBody;
            if (which == 1 && _coneBands != null) return _coneBands;
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var tris = new List<int>();

            // The radius tapers linearly from 0.145 at height 0.035 to 0.022 at 0.71, and grow
            // adds to it. At height 0.3 with grow 0.003 the radius is 0.145 - 0.123 × 0.3926 +
            // 0.003, about 0.0997.
            void Ring(float y0, float y1, float grow)
            {
                float r0 = Mathf.Lerp(0.145f, 0.022f, (y0 - 0.035f) / 0.67499995f) + grow;
                float r1 = Mathf.Lerp(0.145f, 0.022f, (y1 - 0.035f) / 0.67499995f) + grow;
                // Equals the taper's radius drop over its height, 0.123 / 0.675, so the normal
                // tilts up to match the cone's side.
                float slope = 0.18222223f;
                int start = verts.Count;
                // Fifteen columns of vertex pairs, the last at the same angle as the first, close
                // the ring with 14 quads, or 28 triangles.
                for (int s = 0; s <= 14; s++)
                {
                    float ang = s / 14f * Mathf.PI * 2f;
                    var out0 = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                    Vector3 normal = (out0 + Vector3.up * slope).normalized;
                    verts.Add(out0 * r0 + Vector3.up * y0);
                    norms.Add(normal);
                    verts.Add(out0 * r1 + Vector3.up * y1);
                    norms.Add(normal);
                }
                for (int s = 0; s < 14; s++)
                {
                    int q = start + s * 2;
                    Tri(verts, tris, q, q + 1, q + 2, norms[q]);
                    Tri(verts, tris, q + 1, q + 3, q + 2, norms[q + 1]);
                }
            }

            if (which == 0) Ring(0.035f, 0.71f, 0f);
            else
            {
                // Bands get grow 0.003 so they sit just outside the body's surface.
                Ring(0.3f, 0.39f, 0.003f);
                Ring(0.47f, 0.53f, 0.003f);
            }
            var mesh = new Mesh { name = which == 0 ? "Cone" : "Cone bands" };
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            if (which == 0) _coneBody = mesh;
            else _coneBands = mesh;
            return mesh;
        }

        static Transform TapeRollProp(Transform parent)
        {
            Transform roll = new GameObject("Tape roll").transform;
            roll.SetParent(parent, false);
            // The roll and its core are given with the same centre values and differ only in size
            // and material.
            C(roll, "Roll", Mat("Tape yellow", 0xF2CF1C, 0.4f, 0f, null), 0.62f, 0.5f, 0f, 0f, 0f, 0);
            C(roll, "Roll core", Mat("Engine black", 0x121315, 0.35f, 0.2f, null), 0.26f, 0.55f, 0f, 0f, 0f, 0);
            return roll;
        }

        static Transform FoldedBlanket(Transform parent)
        {
            Transform blanket = new GameObject("Blanket").transform;
            blanket.SetParent(parent, false);
            // The edge stripe is slightly larger than the folded block and raised 0.2 on y.
            B(blanket, "Blanket folded", Mat("Blanket grey", 0x6F6A62, 0.1f, 0f, null),
              2.6f, 0.9f, 1.9f, 0f, 0f, 0f, 0f, 0f, 0f);
            B(blanket, "Blanket edge", Mat("Blanket stripe", 0x3F3A33, 0.1f, 0f, null),
              2.62f, 0.2f, 1.92f, 0f, 0.2f, 0f, 0f, 0f, 0f);
            return blanket;
        }

        static Transform OxygenKit(Transform parent)
        {
            Transform kit = new GameObject("Oxygen").transform;
            kit.SetParent(parent, false);
            // The valve shares the bottle's last argument and is raised 1.8 from it.
            C(kit, "Oxygen bottle", Mat("Oxygen green", 0x2F8F4F, 0.6f, 0.2f, null), 0.45f, 3.2f, 0f, 0f, 0f, 1);
            C(kit, "Oxygen valve", Mat("Engine chrome", 0xD4D9DE, 0.88f, 0.92f, null), 0.18f, 0.5f, 0f, 1.8f, 0f, 1);
            return kit;
        }

        // A pair of handcuffs on the actor's right wrist, kept at world scale whatever the bone's scale.
        static Transform Cuffs(SwingActor four)
        {
            // Returns null when the actor has no rig or no right wrist bone.
            SwingProceduralRig rig = four.Rig;
            if (rig == null || rig.BoneWristR == null) return null;
            Transform cuffs = new GameObject("Cuffs").transform;
            cuffs.SetParent(rig.BoneWristR, false);
            cuffs.localPosition = Vector3.zero;
            cuffs.localRotation = Quaternion.identity;
            Vector3 ls = rig.BoneWristR.lossyScale;
            // Local scale is set to the inverse of the bone's absolute lossy scale on each axis,
            // clamped at 1e-5 to avoid dividing by zero: a wrist at lossy scale 0.5 gets local
            // scale 2, so the cuffs keep world size.
            cuffs.localScale = new Vector3(1f / Mathf.Max(1e-5f, Mathf.Abs(ls.x)),
                                           1f / Mathf.Max(1e-5f, Mathf.Abs(ls.y)),
                                           1f / Mathf.Max(1e-5f, Mathf.Abs(ls.z)));
            Material steel = Mat("Cuff steel", 0xC8CDD2, 0.85f, 0.9f, null);
            // Both rings get their local scale overwritten after creation, to (0.84, 0.08, 0.84)
            // divided by U.
            C(cuffs, "Cuff", steel, 0.42f, 0.16f, 0f, 0f, 0f, 1).localScale = new Vector3(0.84f, 0.08f, 0.84f) / U;
            B(cuffs, "Cuff chain", steel, 0.08f, 0.08f, 0.9f, -0.5f, 0f, 0f, 0f, 90f, 0f);
            C(cuffs, "Cuff", steel, 0.42f, 0.16f, -1f, 0f, 0f, 1).localScale = new Vector3(0.84f, 0.08f, 0.84f) / U;
            return cuffs;
        }

        // ---- police line ----------------------------------------------------

        // A two-sided strip of tape through the given posts, sagging a little between each pair.
        static void BuildTape(Mesh mesh, List<Vector3> pts)
        {
            // The mesh is always cleared first, so fewer than two posts leaves it empty rather
            // than stale.
            mesh.Clear();
            if (pts.Count < 2) return;
            var verts = new List<Vector3>(256);
            var norms = new List<Vector3>(256);
            var uvs = new List<Vector2>(256);
            var tris = new List<int>(512);
            var path = new List<Vector3>(128);
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                Vector3 p0 = pts[i], p1 = pts[i + 1];
                float span = Vector3.Distance(p0, p1);
                // Sag grows with span up to 0.12, and the step count is ceil(span / 0.3) clamped
                // to 2..24. A span of 2 gives sag 0.07 in 7 steps; a span of 10 gives sag 0.12 in
                // 24 steps. The sine makes the drop zero at the posts and deepest mid-span.
                float sag = Mathf.Min(0.12f, 0.035f * span);
                int steps = Mathf.Clamp(Mathf.CeilToInt(span / 0.3f), 2, 24);
                for (int s = 0; s < steps; s++)
                {
                    float f = (float)s / steps;
                    path.Add(Vector3.Lerp(p0, p1, f) + Vector3.down * (sag * Mathf.Sin(f * Mathf.PI)));
                }
            }
            // Each span stops short of its end point, so the final post is added once here.
            path.Add(pts[pts.Count - 1]);
            // Two passes lay the same strip twice with opposite normals. On the second pass u is
            // negated, so the texture runs the other way there.
            for (int side = 0; side < 2; side++)
            {
                int start = verts.Count;
                float run = 0f;
                for (int i = 0; i < path.Count; i++)
                {
                    if (i > 0) run += Vector3.Distance(path[i - 1], path[i]);
                    // The direction comes from the neighbouring points with height dropped.
                    // Vertical or coincident points fall back to forward, so the normal is never
                    // zero.
                    Vector3 dir = path[Mathf.Min(path.Count - 1, i + 1)] - path[Mathf.Max(0, i - 1)];
                    dir.y = 0f;
                    if (dir.sqrMagnitude < 1e-6f) dir = Vector3.forward;
                    dir.Normalize();
                    Vector3 normal = Vector3.Cross(Vector3.up, dir) * (side == 0 ? 1f : -1f);
                    // The lettering texture repeats every 0.75 of run along the tape, and the
                    // strip is 0.075 tall, centred on the path.
                    float u = (side == 0 ? run : -run) / 0.75f;
                    verts.Add(path[i] + Vector3.up * 0.075f * 0.5f);
                    norms.Add(normal);
                    uvs.Add(new Vector2(u, 1f));
                    verts.Add(path[i] - Vector3.up * 0.075f * 0.5f);
                    norms.Add(normal);
                    uvs.Add(new Vector2(u, 0f));
                }
                for (int i = 0; i + 1 < path.Count; i++)
                {
                    int q = start + i * 2;
                    Tri(verts, tris, q, q + 1, q + 2, norms[q]);
                    Tri(verts, tris, q + 2, q + 1, q + 3, norms[q]);
                }
            }
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
        }

        // The tape's material: black block letters drawn on yellow, built once.
        static Material TapeMaterial()
        {
            // Built on the first call and cached. The 24 characters give a width of 24 × 18 + 48 =
            // 480 pixels.
            if (_tapeMat != null) return _tapeMat;
            const string words = "POLICE LINE DO NOT CROSS";
            int width = words.Length * 18 + 48;
            var tex = new Texture2D(width, 48, TextureFormat.RGBA32, true)
            {
                name = "Police tape",
                wrapModeU = TextureWrapMode.Repeat,
                wrapModeV = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4
            };
            var px = new Color32[width * 48];
            var yellow = new Color32(247, 212, 23, 255);
            var ink = new Color32(18, 16, 12, 255);
            for (int i = 0; i < px.Length; i++) px[i] = yellow;
            const int baseRow = 13;
            for (int ch = 0; ch < words.Length; ch++)
            {
                string[] rows;
                // A character missing from Glyphs is skipped, which leaves a blank cell.
                if (!Glyphs.TryGetValue(words[ch], out rows)) continue;
                for (int row = 0; row < 7; row++)
                {
                    for (int col = 0; col < 5; col++)
                    {
                        if (rows[row][col] != '1') continue;
                        for (int dy = 0; dy < 3; dy++)
                        {
                            for (int dx = 0; dx < 3; dx++)
                            {
                                // Each glyph cell becomes a 3 × 3 pixel block, so a 5 × 7 glyph is
                                // 15 × 21 pixels with an 18-pixel advance after a 24-pixel margin.
                                // The row index is flipped because texture row 0 is at the bottom,
                                // and the bounds check keeps writes inside the buffer.
                                int x = 24 + ch * 18 + col * 3 + dx;
                                int y = baseRow + (6 - row) * 3 + dy;
                                if (x < width && y < 48) px[y * width + x] = ink;
                            }
                        }
                    }
                }
            }
            tex.SetPixels32(px);
            // Apply(true) also rebuilds the mipmaps that trilinear filtering samples.
            tex.Apply(true);
            _tapeTex = tex;
            _tapeMat = new Material(Shader.Find("Standard")) { name = "Responders police tape", mainTexture = tex };
            _tapeMat.SetFloat("_Glossiness", 0.45f);
            _tapeMat.SetFloat("_Metallic", 0f);
            _tapeMat.EnableKeyword("_EMISSION");
            _tapeMat.SetTexture("_EmissionMap", tex);
            // The same texture is used as a faint emission map, so the tape stays slightly visible
            // in shade.
            _tapeMat.SetColor("_EmissionColor", new Color(0.08f, 0.08f, 0.08f));
            return _tapeMat;
        }

        // ---- work bodies ----------------------------------------------------

        public static WorkBody MakeWorkBody(bool engine, int number, Transform parent)
        {
            // A throwaway non-store Response is made only to build the work body.
            return new Response(false).MakeWorkBody(engine, number, parent);
        }

        public static void WorkHelmet(SwingEnemyMesh body)
        {
            // A null body is ignored.
            if (body != null) Helmet(body.HeadBone, false);
        }
    }
}
