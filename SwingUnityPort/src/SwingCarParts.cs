/*
 * Tracks how much hit force each loose part of a car has absorbed, and drops the part as a physics
 * clone once its running total reaches that part's threshold. Hurt is the entry point. It gathers
 * candidate parts from the car's visual hierarchy (by mesh name for vans, by part name for other
 * cars), spreads the force over parts within a reach that grows with force, and then tries the
 * bumpers. ComeOff does the shared work for every drop: cloning, copying bent meshes, ignoring
 * collisions, hiding the original renderers, darkening beams and playing a sound. All per-car
 * state lives in a Shed kept in a static dictionary until Forget restores what was hidden.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Loose pieces that come off a car once it has taken enough damage near them. Each one drops away as a
    /// physics body, and the original is hidden until the car is forgotten.
    /// </summary>
    public static class SwingCarParts
    {
        /// <summary>
        /// Scale divisor between source units and scene units; source-unit velocities and car sizes
        /// are divided by it.
        /// </summary>
        private const float U = 6.76f;
        /// <summary>
        /// Beam lookups under the car root: every child of whichever holder path exists counts as a
        /// beam, while SceneBeam matches direct children by name.
        /// </summary>
        private const string Beams = "driverFidelityRoot/driverHeadlightProjectors";
        private const string TruckBeamsHeld = "vanHeadlights";
        private const string SceneBeam = "Headlight beam";

        /// <summary>
        /// Returns the accumulated force a part must absorb before it comes off, plus its drop
        /// mass, whether it rolls, and whether it shatters as glass. A return of 0 means the name
        /// is not detachable, and the out values then keep their defaults of 2 kg, not round, not
        /// glass. Names starting with driverDoor and ending with Hinge all get 30 with 26 kg.
        /// </summary>
        private static float Stands(string name, out float kg, out bool round, out bool glass)
        {
            kg = 2f; round = false; glass = false;
            switch (name)
            {
                case "mirrorArm": kg = 1.4f; return 1.6f;
                case "headlamp": case "taillamp": glass = true; kg = 1.2f; return 0.9f;
                case "frontMarker": glass = true; kg = 0.2f; return 0.6f;
                case "grille": case "luxuryGrille": kg = 3f; return 7f;
                case "exhaust": kg = 4f; return 9f;

                case "taxiRoofSign": kg = 3f; return 3f;
                case "policeBarBase":
                case "policeBarRed":
                case "policeBarBlue":
                    glass = true; kg = 2.5f; return 4f;
                case "coupeSpoiler":
                case "coupeSpoilerPost":
                    kg = 5f; return 8f;
                case "suvBrushGuard": kg = 14f; return 16f;
                case "muscleHoodScoop": kg = 3f; return 9f;
                case "luxurySideTrim": kg = 1f; return 5f;
                case "wheelFront": case "wheelRear":
                    kg = 18f; round = true; return 55f;
            }
            if (name.StartsWith("driverDoor") && name.EndsWith("Hinge"))
            {
                kg = 26f; return 30f;
            }
            return 0f;
        }

        // ------------------------------------------------------------------ the van, by mesh name

        private static float StandsTruck(string name, out float kg, out bool round, out bool glass)
        {
            // Same thresholds as Stands, keyed by the van's mesh names. There is no wheel or hinge
            // case here, so round stays false for every van part.
            kg = 2f; round = false; glass = false;
            switch (name)
            {
                case "MirrorHead": kg = 1.4f; return 1.6f;
                case "Headlamp": case "TailLamp": glass = true; kg = 1.2f; return 0.9f;
                case "Indicator": case "MarkerFront": case "MarkerRear":
                    glass = true; kg = 0.2f; return 0.6f;
                case "Grille": kg = 3f; return 7f;
                case "GrilleBar": kg = 1f; return 5f;
                case "Stack": kg = 4f; return 9f;
                case "BarRed": case "BarBlue": case "BarCentre": case "BarPlinth":
                    glass = true; kg = 2.5f; return 4f;
                case "PushBar": case "PushBarTop": case "PushBarLow":
                    kg = 14f; return 16f;
            }
            return 0f;
        }

        /// <summary>
        /// Searches the van depth-first. A child with a threshold is listed and not descended into,
        /// so its own children are never listed separately. Childless nodes, transforms in
        /// truck.swings, and the Bay, CabInside and vanDriverSeat branches are skipped without
        /// recursion.
        /// </summary>
        private static void CollectTruck(Transform under, SwingVan truck, List<Transform> into)
        {
            for (int i = 0; i < under.childCount; i++)
            {
                Transform c = under.GetChild(i);
                if (StandsTruck(c.name, out float _, out bool _, out bool _) > 0f) { into.Add(c); continue; }
                if (c.childCount == 0 || truck.swings.Contains(c)) continue;
                switch (c.name)
                {
                    case "Bay": case "CabInside": case "vanDriverSeat": continue;
                    default: CollectTruck(c, truck, into); break;
                }
            }
        }

        /// <summary>
        /// Handles the front end and then the rear. Once an end's wear reaches 0.55, it is flagged
        /// so it is never tried again. Every direct root child named Bumper or RearBumper is then
        /// dropped through ComeOff, plus PushBar* children at the front: push bars at 14 kg,
        /// bumpers at 30 kg.
        /// </summary>
        private static void TruckBumper(SwingTraffic.Car car, Shed shed, Vector3 carVel, Vector3 dir)
        {
            for (int i = 0; i < 2; i++)
            {
                bool wantFront = i == 0;
                if (wantFront ? shed.bumperFront : shed.bumperBack) continue;
                if (SwingCarDamage.WearOf(car, wantFront ? SwingCarDamage.Zone.Front : SwingCarDamage.Zone.Rear) < 0.55f) continue;
                if (wantFront) shed.bumperFront = true; else shed.bumperBack = true;

                Vector3 toward = car.root.TransformDirection(wantFront ? Vector3.forward : Vector3.back);
                for (int c = 0; c < car.root.childCount; c++)
                {
                    Transform ch = car.root.GetChild(c);
                    string n = ch.name;
                    bool bar = wantFront && n.StartsWith("PushBar");
                    if (n != (wantFront ? "Bumper" : "RearBumper") && !bar) continue;
                    // Pieces already dropped, and pieces with no enabled mesh renderer, are
                    // skipped.
                    if (shed.gone.Contains(ch) || !BoundsOf(ch, out Bounds b)) continue;
                    // The launch keeps 80% of the car's motion and adds 1.2–2.6 outward from that
                    // end, 0.6–1.4 up and up to 1 sideways.
                    Vector3 vel = carVel * 0.8f + toward * Random.Range(1.2f, 2.6f)
                                + Vector3.up * Random.Range(0.6f, 1.4f) + car.root.right * Random.Range(-1f, 1f);
                    ComeOff(shed, ch, vel, bar ? 14f : 30f, false, false, b, dir, carVel, car);
                }
            }
        }

        // ------------------------------------------------------------------

        public static void Hurt(SwingTraffic.Car car, Vector3 at, Vector3 dir, float force)
        {
            // Does nothing when destruction is switched off, the car has no root, or the force is
            // zero or negative.
            if (!SwingBreakable.Destruction || car == null || car.root == null || force <= 0f) return;

            // Only a van with bodywork takes the van path and searches from the root. Other cars
            // search under driverFidelityVisual and stop if that node is missing.
            SwingVan truck = car.truck != null && car.truck.bodywork ? car.truck : null;
            Transform skin = truck != null ? car.root : car.root.Find("driverFidelityRoot/driverFidelityVisual");
            if (skin == null) return;

            // The Shed is created on the first hit, and force keeps accumulating in it across
            // calls.
            if (!_cars.TryGetValue(car, out Shed shed)) { shed = new Shed(); _cars[car] = shed; }

            // Reach starts at 0.22 and grows 0.035 per unit of force, clamped to 0.25–1.7. Force
            // 10 gives 0.57, force 2 gives 0.29, and force 50 is capped at 1.7.
            float reach = Mathf.Clamp(0.22f + force * 0.035f, 0.25f, 1.7f);
            Vector3 carVel = VelocityOf(car);
            // Marks the car the player is driving; its wheels are spared below while it is alive.
            bool mine = SwingDriver.Active && SwingDriver.Instance != null && SwingDriver.Instance.Car == car;

            // _pieces is a static scratch list shared by every call, so it is emptied before it is
            // filled and after the loop.
            _pieces.Clear();
            if (truck != null) CollectTruck(skin, truck, _pieces); else Collect(skin, _pieces);
            for (int i = 0; i < _pieces.Count; i++)
            {
                Transform p = _pieces[i];
                if (p == null || shed.gone.Contains(p)) continue;
                float floor = truck != null ? StandsTruck(p.name, out float kg, out bool round, out bool glassPart)
                                            : Stands(p.name, out kg, out round, out glassPart);
                if (floor <= 0f) continue;
                // The wheels of the car being driven stay on while it is still alive.
                if (round && mine && !SwingCarDamage.Dead_(car)) continue;
                if (!BoundsOf(p, out Bounds b)) continue;

                // Distance runs from the hit point to the nearest point of the part's renderer
                // bounds, and is 0 when the hit lies inside them.
                float dist = Mathf.Sqrt(b.SqrDistance(at));
                if (dist > reach) continue;
                // Force falls off linearly to zero at reach. For example, force 10 with reach 0.57
                // on a part 0.285 away gives 5, so a 0.9 headlamp drops at once while a 55 wheel
                // needs many such hits.
                float taken = force * (1f - dist / reach);
                shed.taken.TryGetValue(p, out float had);
                had += taken;
                shed.taken[p] = had;
                if (had < floor) continue;

                // When the part's centre nearly coincides with the hit, a random unit direction is
                // used instead of normalizing a near-zero vector.
                Vector3 fromHit = b.center - at;
                if (fromHit.sqrMagnitude < 1e-4f) fromHit = UnityEngine.Random.onUnitSphere;
                else fromHit = fromHit.normalized;
                // Scatter is 0.8 plus 0.12 per unit of force, capped at 6, so force 10 gives 2. It
                // scales the push away from the hit, along the hit direction and upward, which is
                // added to 85% of the car's velocity.
                float scatter = Mathf.Clamp(0.8f + force * 0.12f, 0.8f, 6f);
                Vector3 vel = carVel * 0.85f
                            + (fromHit * 0.7f + dir.normalized * 0.5f + Vector3.up * Random.Range(0.4f, 1.1f)) * scatter;
                ComeOff(shed, p, vel, kg, round, glassPart, b, dir, carVel, car);
            }
            _pieces.Clear();
            // Bumpers are checked after every hit, even one that dropped nothing, because they
            // depend on zone wear rather than this hit's distance.
            if (truck != null) TruckBumper(car, shed, carVel, dir);
            else Bumper(car, shed, carVel, dir);
        }

        /// <summary>Makes a part come off without a hit landing on it. Once per part.</summary>
        public static bool Off(SwingTraffic.Car car, Transform piece, Vector3 velocity, float kg, bool round = false)
        {
            // Returns false for an unusable car or piece, a piece already gone, or a piece with no
            // visible mesh. The given velocity is added to the car's, and its direction (straight
            // up when near zero) is passed on as the hit direction.
            if (car == null || car.root == null || piece == null) return false;
            if (!_cars.TryGetValue(car, out Shed shed)) { shed = new Shed(); _cars[car] = shed; }
            if (shed.gone.Contains(piece) || !BoundsOf(piece, out Bounds b)) return false;
            Vector3 carVel = VelocityOf(car);
            ComeOff(shed, piece, carVel + velocity, kg, round, false, b,
                    velocity.sqrMagnitude > 1e-6f ? velocity.normalized : Vector3.up, carVel, car);
            return true;
        }

        /// <summary>Whether a part of this car has already come off.</summary>
        public static bool IsOff(SwingTraffic.Car car, Transform piece)
        {
            // A car with no Shed reads every part as attached.
            return car != null && piece != null && _cars.TryGetValue(car, out Shed shed) && shed.gone.Contains(piece);
        }

        /// <summary>
        /// Re-enables every renderer hidden by ComeOff and every beam switched off, then drops the
        /// Shed so force totals and bumper and beam flags start over. The dropped clones are not
        /// touched.
        /// </summary>
        public static void Forget(SwingTraffic.Car car)
        {
            if (car == null || !_cars.TryGetValue(car, out Shed shed)) return;
            foreach (Renderer r in shed.hidden) if (r != null) r.enabled = true;
            foreach (GameObject b in shed.dark) if (b != null) b.SetActive(true);
            _cars.Remove(car);
        }

        /// <summary>Switches off all of this car's head beams, once.</summary>
        public static void BeamsOut(SwingTraffic.Car car)
        {
            if (car == null || car.root == null) return;
            // Once beamsOut is set, later calls return at once. A car with no beam nodes gets no
            // Shed.
            if (_cars.TryGetValue(car, out Shed shed) && shed.beamsOut) return;
            if (!HasBeams(car.root)) return;
            // shed is null here only when TryGetValue found none.
            if (shed == null) { shed = new Shed(); _cars[car] = shed; }
            DarkenBeams(shed, car.root, null);
            shed.beamsOut = true;
        }

        /// <summary>
        /// A wrecked van, or one already blacked out, has beamsOut cleared and BeamsOut run again,
        /// so beams present now are switched off as well. Otherwise only the beams on the side of
        /// each dropped Headlamp go dark. A van with no bodywork that is not wrecked is left alone.
        /// </summary>
        public static void TruckBeams(SwingVan truck)
        {
            if (truck == null || truck.root == null) return;
            if (!truck.bodywork && !truck.wrecked) return;
            Shed shed;
            SwingTraffic.Car car = truck.AsCar();
            _cars.TryGetValue(car, out shed);
            if (truck.wrecked || (shed != null && shed.beamsOut))
            {
                if (shed != null) shed.beamsOut = false;
                BeamsOut(car);
                return;
            }
            if (shed == null) return;
            foreach (Transform g in shed.gone)
                if (g != null && g.name == "Headlamp") DarkenBeams(shed, truck.root, g);
        }

        private static readonly List<Transform> _pieces = new List<Transform>(48);

        /// <summary>
        /// The same depth-first search for cars: a detachable part is listed but not entered, and
        /// any node with children is searched.
        /// </summary>
        private static void Collect(Transform under, List<Transform> into)
        {
            for (int i = 0; i < under.childCount; i++)
            {
                Transform c = under.GetChild(i);
                if (Stands(c.name, out float _, out bool _, out bool _) > 0f) { into.Add(c); continue; }
                if (c.name == "driverCabin" || c.name == "driverExterior" || c.childCount > 0) Collect(c, into);
            }
        }

        private static readonly List<Renderer> _renderers = new List<Renderer>(32);

        /// <summary>
        /// Merges the world bounds of every enabled MeshRenderer on active objects under the piece.
        /// It returns false when there are none, which stops that piece from being dropped.
        /// </summary>
        private static bool BoundsOf(Transform piece, out Bounds b)
        {
            b = default;
            bool any = false;
            piece.GetComponentsInChildren(false, _renderers);
            for (int i = 0; i < _renderers.Count; i++)
            {
                Renderer r = _renderers[i];
                if (r == null || !r.enabled || !(r is MeshRenderer)) continue;
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            _renderers.Clear();
            return any;
        }

        private static void ComeOff(Shed shed, Transform piece, Vector3 velocity, float kg, bool round,
                                    bool glass, Bounds b, Vector3 dir, Vector3 carVel, SwingTraffic.Car car)
        {
            Transform skin = car.root;
            // Marked gone first, so the piece is never counted or dropped twice.
            shed.gone.Add(piece);
            // Losing a headlamp darkens the beams on its side of the car.
            if (piece.name == "headlamp" || piece.name == "Headlamp") DarkenBeams(shed, skin, piece);
            // Wheels get a random spin of up to 9; other parts get up to 5.
            Rigidbody body = SwingBreakable.DropClone(piece, SwingBreakable.Stuff.Metal,
                                                       velocity, UnityEngine.Random.insideUnitSphere * (round ? 9f : 5f),
                                                       kg, round);

            // A bent mesh gets its own copy on the dropped part.
            if (body != null)
                foreach (MeshFilter mf in body.GetComponentsInChildren<MeshFilter>(false))
                {
                    if (mf == null) continue;
                    Mesh stock = mf.sharedMesh;
                    if (stock == null || !SwingCarDamage.Bends(car, stock)) continue;
                    Mesh own = UnityEngine.Object.Instantiate(stock);
                    own.name = stock.name + " (off)";
                    mf.sharedMesh = own;
                    _own.Add(own);
                }

            // The clone is handed to SwingFidelityCar.Lend, and each mesh copied above goes to
            // Release. _own is emptied after each drop.
            if (body != null) SwingFidelityCar.Lend(body.transform);
            foreach (Mesh m in _own) SwingFidelityCar.Release(m);
            _own.Clear();

            // The dropped part does not collide with the colliders the car kept for it.
            var owned = SwingCarGlass.OwnColliders(piece, skin);
            // Each enabled collider on the clone is set to ignore each owned collider, pair by
            // pair.
            if (body != null && owned.Count > 0)
                foreach (Collider c in body.GetComponentsInChildren<Collider>())
                    if (c != null && c.enabled)
                        for (int i = 0; i < owned.Count; i++)
                            if (owned[i] != null) Physics.IgnoreCollision(c, owned[i], true);

            // Hidden until Forget shows it again.
            piece.GetComponentsInChildren(false, _renderers);
            for (int i = 0; i < _renderers.Count; i++)
            {
                Renderer r = _renderers[i];
                // Only renderers enabled at this moment are recorded, so Forget re-enables exactly
                // what was hidden here.
                if (r == null || !r.enabled) continue;
                r.enabled = false;
                shed.hidden.Add(r);
            }
            _renderers.Clear();

            // With no clone, the original stays hidden and marked gone, but no shards or sound
            // follow.
            if (body == null) return;
            if (glass)
            {
                // Shard bounds are at least 0.06 on each axis, so tiny markers still break into a
                // volume. Parts of 12 kg or more crunch; lighter ones strike metal.
                SwingGlassShards.Break(new Bounds(b.center, Vector3.Max(b.size, Vector3.one * 0.06f)),
                                       b.center, dir, 0.3f, true, null, SwingGlassShards.Style.Plain,
                                       null, carVel, owned, null);
                SwingSfx.BulletImpact(b.center, SwingSfx.Surface.GlassSmall);
            }
            else if (kg >= 12f) SwingSfx.CarCrunch(b.center, 0.5f);
            else SwingSfx.StrikeMetal(b.center);
        }

        /// <summary>
        /// Per-car memory: which bumpers are done, whether beams are out, the beams and renderers
        /// Forget must restore, force absorbed per part, and parts already dropped.
        /// </summary>
        private sealed class Shed
        {
            public bool bumperFront, bumperBack;
            public bool beamsOut;
            public readonly List<GameObject> dark = new List<GameObject>(2);
            public readonly Dictionary<Transform, float> taken = new Dictionary<Transform, float>();
            public readonly List<Renderer> hidden = new List<Renderer>(16);
            public readonly HashSet<Transform> gone = new HashSet<Transform>();
        }

        /// <summary>
        /// Entries stay until Forget removes them.
        /// </summary>
        private static readonly Dictionary<SwingTraffic.Car, Shed> _cars = new Dictionary<SwingTraffic.Car, Shed>();
        private static readonly List<Mesh> _own = new List<Mesh>(4);
        private static readonly List<GameObject> _beams = new List<GameObject>(4);

        private static bool HasBeams(Transform carRoot)
        {
            return carRoot.Find(Beams) != null || carRoot.Find(TruckBeamsHeld) != null
                || carRoot.Find(SceneBeam) != null;
        }

        /// <summary>Fills the shared beam list with this car's head beams; the caller clears it.</summary>
        private static void CollectBeams(Transform carRoot)
        {
            _beams.Clear();
            if (carRoot == null) return;
            // The first holder path found wins, and its children are added before any root-level
            // SceneBeam children.
            Transform t = carRoot.Find(Beams) ?? carRoot.Find(TruckBeamsHeld);
            if (t != null) for (int i = 0; i < t.childCount; i++) _beams.Add(t.GetChild(i).gameObject);
            for (int i = 0; i < carRoot.childCount; i++)
            {
                Transform c = carRoot.GetChild(i);
                if (c.name == SceneBeam) _beams.Add(c.gameObject);
            }
        }

        /// <summary>Switches off the car's head beams: all of them, or only those on the lamp's side.</summary>
        /// <param name="lamp">The lamp being taken off, or null for all beams.</param>
        private static void DarkenBeams(Shed shed, Transform carRoot, Transform lamp)
        {
            CollectBeams(carRoot);
            if (_beams.Count == 0) return;

            // The lamp's local x picks the side: a beam is darkened only when its local x has the
            // same sign. A lamp at x 0.7 turns off the beams at positive x. A lamp or beam exactly
            // at x 0 never matches. With no lamp, every beam goes.
            float side = lamp != null ? carRoot.InverseTransformPoint(lamp.position).x : 0f;
            for (int i = 0; i < _beams.Count; i++)
            {
                GameObject b = _beams[i];
                if (lamp != null && carRoot.InverseTransformPoint(b.transform.position).x * side <= 0f) continue;
                // A beam already darkened is not added to dark a second time.
                if (shed.dark.Contains(b)) continue;
                b.SetActive(false);
                shed.dark.Add(b);
            }
            _beams.Clear();
        }

        /// <summary>Knocks each bumper off once, as a painted cover, when its end of the car is worn enough.</summary>
        private static void Bumper(SwingTraffic.Car car, Shed shed, Vector3 carVel, Vector3 dir)
        {
            // Unlike TruckBumper, no child is cloned: SwingAnatomyDebris builds a cover painted
            // with the body shell's material.
            for (int i = 0; i < 2; i++)
            {
                bool wantFront = i == 0;
                if (wantFront ? shed.bumperFront : shed.bumperBack) continue;
                if (SwingCarDamage.WearOf(car, wantFront ? SwingCarDamage.Zone.Front : SwingCarDamage.Zone.Rear) < 0.55f) continue;
                if (wantFront) shed.bumperFront = true; else shed.bumperBack = true;

                Material paint = null;
                Transform shell = car.root.Find("driverFidelityRoot/driverFidelityVisual/driverExterior/driverBodyShell");
                if (shell != null) { Renderer r = shell.GetComponent<Renderer>(); if (r != null) paint = r.sharedMaterial; }
                // With no shell material the method returns. The end just flagged is never
                // retried, and the rear is skipped in this call.
                if (paint == null) return;

                // Source-unit sizes are scaled by U. The cover sits at 22% of the height on the
                // end face, is nudged 0.12 outward, and is 94% of the car's width.
                float w = car.kind.w / U, l = car.kind.l / U, h = car.kind.h / U;
                float side = wantFront ? 1f : -1f;
                Vector3 at = car.root.TransformPoint(new Vector3(0f, h * 0.22f, side * l * 0.5f));
                Vector3 toward = car.root.TransformDirection(wantFront ? Vector3.forward : Vector3.back);
                Vector3 vel = carVel * 0.8f + toward * Random.Range(1.2f, 2.6f)
                            + Vector3.up * Random.Range(0.6f, 1.4f) + car.root.right * Random.Range(-1f, 1f);
                SwingAnatomyDebris.BumperCover(car, wantFront, at + toward * 0.12f, paint, vel,
                                               UnityEngine.Random.insideUnitSphere * 4f, w * 0.94f);
                SwingSfx.CarCrunch(at, 0.7f);
            }
        }

        /// <summary>The car's current velocity: the player's while driven, a cruiser's or van's own, a loose car's
        /// state, zero when parked, else its forward speed.</summary>
        public static Vector3 VelocityOf(SwingTraffic.Car car)
        {
            if (car == null || car.root == null) return Vector3.zero;
            if (SwingDriver.Active && SwingDriver.Instance != null && SwingDriver.Instance.Car == car)
                return SwingDriver.Velocity;
            SwingCopCars.Cruiser cop = car.cruiser;
            if (cop != null)
                return cop.loose ? cop.lv / U
                     : new Vector3(Mathf.Sin(cop.yaw), 0f, Mathf.Cos(cop.yaw)) * (cop.speed / U);
            SwingVan v = car.truck;
            if (v != null && v.bodywork && v.loose) return v.lv / U;
            if (car.loose)
            {
                SwingLooseCars.ReadState(car, out Vector3 lv, out _);
                return lv / U;
            }
            if (car.parked) return Vector3.zero;
            // The absolute speed always points along the root's forward axis, even when the car
            // reverses.
            return car.root.forward * (Mathf.Abs(car.speed) / U);
        }
    }
}
