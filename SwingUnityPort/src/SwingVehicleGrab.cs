using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Every vehicle-scale thing a player can grab and move: traffic cars, vans, loose street lamps,
    /// police cruisers, aircraft, helicopters, boats and street props. One record, one hit test and one
    /// shove / throw path, so the verbs know which box they are looking at.
    ///
    ///  - Hits are exact oriented boxes (per-kind width / length / height), so the web latches onto the
    ///    thing itself and not onto the empty road beside it.
    ///  - A shove is applied at the grab point, so an off-centre grab turns the thing about its centre.
    /// </summary>
    public static class SwingVehicleGrab
    {
        private const float U = 6.76f;           // source units per metre

        public const float ThrowV = 175f;             // the release speed in source units

        /// <summary>
        /// The closest vehicle-scale thing the ray meets within maxDist. Returns false when nothing
        /// vehicular is in the way.
        /// </summary>
        public static bool Pick(Ray ray, float maxDist, out Ref found, out Vector3 point, bool props = false)
        {
            found = null;
            point = Vector3.zero;
            float best = maxDist;

            SwingTraffic s = SwingTraffic.Instance;
            if (s != null)
                foreach (SwingTraffic.Car c in s.Cars)
                {
                    if (c == null || c.root == null) continue;
                    // Kind sizes are in source units, so they are halved and divided by U to get
                    // metre half-extents. The half-height is also used as the centre height, so
                    // the box spans from the root's origin up to the full top, resting on the
                    // ground and not sunk into it.
                    float hx = c.kind.w * 0.5f / U, hz = c.kind.l * 0.5f / U, top = c.kind.top * 0.5f / U;
                    // Passing best as the limit means a later candidate replaces the current one
                    // only when it is strictly nearer. On an exact tie, the earlier kind in this
                    // scan keeps the grab.
                    if (BoxHit(ray, c.root, hx, top, hz, top, best, out float d, out Vector3 wp))
                    { best = d; point = wp; found = new Ref { car = c }; }
                }

            System.Collections.Generic.IReadOnlyList<SwingVan> vans = SwingVanController.AllVans;
            for (int i = 0; vans != null && i < vans.Count; i++)
            {
                SwingVan v = vans[i];
                if (v == null || !v.initialized || v.root == null || !v.root.gameObject.activeSelf) continue;
                bool hasKind = v.carKind.HasValue;
                // When the van has no car kind, fixed metre half-sizes are used. Its centre height
                // then differs from its half-height, so the box does not sit flush on the root
                // origin.
                float hx = hasKind ? v.carKind.Value.w * 0.5f / U : 1.2721894f,
                      hz = hasKind ? v.carKind.Value.l * 0.5f / U : 3.1804733f,
                      top = hasKind ? v.carKind.Value.top * 0.5f / U : 1.5828402f,
                      cy = hasKind ? top : 1.2869822f;
                // Same nearest-wins rule as traffic cars, now competing against any car already
                // found.
                if (BoxHit(ray, v.root, hx, top, hz, cy, best, out float d, out Vector3 wp))
                { best = d; point = wp; found = new Ref { van = v }; }
            }

            System.Collections.Generic.List<SwingLooseLamp> testLamps = SwingLooseLamp.All;
            for (int i = 0; i < testLamps.Count; i++)
            {
                SwingLooseLamp l = testLamps[i];
                if (l == null || l.body == null) continue;
                // The lamp box is square in x and z with the lamp's radius, and is centred hl up
                // so that it stands on the lamp's local origin.
                float r = l.radiusSource / U, hl = l.halfLenSource / U;
                if (BoxHit(ray, l.transform, r, hl, r, hl, best, out float d, out Vector3 wp))
                { best = d; point = wp; found = new Ref { lamp = l }; }
            }

            // Police cruisers: a box over the cruiser shell. Inactive cruisers are skipped.
            System.Collections.Generic.IReadOnlyList<SwingCopCars.Cruiser> crs = SwingCopCars.AllCruisers;
            for (int i = 0; crs != null && i < crs.Count; i++)
            {
                SwingCopCars.Cruiser c = crs[i];
                if (c == null || c.root == null || !c.root.gameObject.activeSelf) continue;
                float hx = 1.3420118f, hz = 3.3136094f,
                      top = 0.91124254f;
                if (BoxHit(ray, c.root, hx, top, hz, top, best, out float d, out Vector3 wp))
                { best = d; point = wp; found = new Ref { cruiser = c }; }
            }

            // Aircraft: the hold box and the wing box.
            System.Collections.Generic.List<SwingAircraft> aircraft = SwingAircraft.All;
            for (int i = 0; i < aircraft.Count; i++)
            {
                SwingAircraft jet = aircraft[i];
                if (jet == null || !jet.Holdable) continue;
                // An aircraft is tested against two boxes. Whichever is nearer wins, and both
                // resolve to the same Ref.
                if (BoxHit(ray, jet.transform, jet.HoldBox, best, out float d, out Vector3 wp))
                {
                    best = d; point = wp; found = new Ref { jet = jet };
                }

                if (BoxHit(ray, jet.transform, jet.WingBox, best, out d, out wp))
                {
                    best = d; point = wp; found = new Ref { jet = jet };
                }
            }

            System.Collections.Generic.List<SwingHeliFlight> flights = SwingHeliFlight.All;
            for (int i = 0; i < flights.Count; i++)
            {
                SwingHeliFlight h = flights[i];
                if (h == null || !h.Holdable) continue;
                // Helicopters, boats and props get a 0.05 m allowance past the current best, so
                // they can take a near-tie from a box found earlier.
                if (h.RayHit(ray, best + 0.05f, out float d, out Vector3 wp))
                { best = d; point = wp; found = new Ref { heli = h }; }
            }

            // Boats use the shared boat pick.
            if (SwingBoats.PickBoat(ray, best + 0.05f, out Transform bh, out Vector3 bwp, out float bd))
            { best = bd; point = bwp; found = new Ref { boat = bh }; }

            // Store cars that are not regular street traffic use the same car box.
            SwingStoreResponders.Shells(_scene);
            // _scene is a shared static buffer filled by Shells. It is cleared after use, so Pick
            // must not be re-entered while this loop runs.
            for (int i = 0; i < _scene.Count; i++)
            {
                SwingTraffic.Car c = _scene[i];
                if (c == null || c.root == null) continue;
                float hx = c.kind.w * 0.5f / U, hz = c.kind.l * 0.5f / U, top = c.kind.top * 0.5f / U;
                if (BoxHit(ray, c.root, hx, top, hz, top, best, out float d, out Vector3 wp))
                { best = d; point = wp; found = new Ref { car = c }; }
            }
            // Clearing here keeps stale store cars from leaking into the next pick.
            _scene.Clear();

            // Street props are found with a physics raycast.
            if (props && Physics.Raycast(ray, out RaycastHit pHit, best + 0.05f, ~(1 << 2 | 1 << 5 | 1 << 6 | 1 << 30), QueryTriggerInteraction.Ignore))
            {
                SwingStreetProp sp = pHit.collider.GetComponentInParent<SwingStreetProp>();
                // Kinematic or non-webbable props are skipped, so a kinematic prop in front does
                // not hide anything already picked.
                if (sp != null && sp.Webbable && !sp.body.isKinematic)
                { best = pHit.distance; point = pHit.point; found = new Ref { prop = sp }; }
            }

            return found != null;
        }

        /// <summary>Exact OBB hit at local centre (0,cy,0), half sizes (hx,hy,hz): slab test, near >= 0, nearest face's world point.</summary>
        private static bool BoxHit(Ray ray, Transform t, float hx, float hy, float hz, float centreLocalY, float limit, out float dist, out Vector3 point)
            => BoxHit(ray, t, new Bounds(new Vector3(0, centreLocalY, 0), new Vector3(hx, hy, hz) * 2), limit, out dist, out point);

        /// <summary>The same exact OBB rule with an arbitrary local box.</summary>
        private static bool BoxHit(Ray ray, Transform t, Bounds local, float limit, out float dist, out Vector3 point)
        {
            dist = 0; point = Vector3.zero;
            // The ray is moved into the box's local frame so the oriented box becomes an
            // axis-aligned slab test.
            Vector3 o = t.InverseTransformPoint(ray.origin) - local.center;
            Vector3 d = t.InverseTransformDirection(ray.direction);
            float hx = local.extents.x, hy = local.extents.y, hz = local.extents.z;
            // Starting far at limit rejects any hit beyond the current best early, before all
            // three slabs are tested.
            float near = 0f, far = limit;
            if (!Slab(o.x, d.x, hx, ref near, ref far)) return false;
            if (!Slab(o.y, d.y, hy, ref near, ref far)) return false;
            if (!Slab(o.z, d.z, hz, ref near, ref far)) return false;
            // A negative near means the ray starts inside the box or the box is behind it, and
            // either case counts as a miss. A near at or past the limit is not closer than the
            // current best.
            if (near < 0f || near >= limit) return false;
            dist = near;
            // The world point uses the world ray with the same parameter. This holds only if the
            // transform has no scale, so that local and world distances match.
            point = ray.origin + ray.direction * near;
            return true;
        }

        private static bool Slab(float o, float d, float h, ref float tMin, ref float tMax)
        {
            // A ray parallel to this axis can never enter or leave the slab. It hits only if its
            // origin already lies between -h and h.
            if (Mathf.Abs(d) < 1e-6f) return o >= -h && o <= h;
            float inv = 1f / d, t0 = (-h - o) * inv, t1 = (h - o) * inv;
            // Swapping makes t0 the entry and t1 the exit whatever the sign of d.
            if (t0 > t1) { float s = t0; t0 = t1; t1 = s; }
            if (t0 > tMin) tMin = t0;
            if (t1 < tMax) tMax = t1;
            // An empty interval means the three slabs never overlap along the ray, so the ray
            // misses.
            return tMin <= tMax;
        }

        /// <summary>The grab point expressed in the thing's own space, and back.</summary>
        public static Vector3 ToLocal(Ref r, Vector3 worldMetres) => r.Root.InverseTransformPoint(worldMetres);
        public static Vector3 ToWorld(Ref r, Vector3 local) => r.Root.TransformPoint(local);

        /// <summary>
        /// A plain shove on any grabbed vehicle-scale thing: a push along the player -> grab direction,
        /// applied at the grab point so an off-centre grab also turns it.
        /// </summary>
        public static void Shove(Ref r, Vector3 grabWorldMetres, Vector3 playerMetres)
        {
            if (r == null || !r.Valid) return;
            // Metres are converted to source units, where 1 m is 6.76 units, because every push
            // below is in source units.
            Vector3 gS = grabWorldMetres * U, pS = playerMetres * U;
            float dx = gS.x - pS.x, dz = gS.z - pS.z;
            float len = Mathf.Sqrt(dx * dx + dz * dz);
            // When the player stands on the grab point there is no direction, so the push defaults
            // to +z instead of dividing by zero.
            if (len < 0.001f) { dx = 0; dz = 1; len = 1; }
            float nx = dx / len, nz = dz / len;
            // The shove speed is 29.75 for a car, 16.36 for a heavy kind and 34.21 for a lamp.
            float V = 29.75f * r.ShoveScale;
            Apply(r, nx, nz, V, gS, 0f);
        }

        /// <summary>
        /// The throw for a grabbed vehicle-scale thing: aim at the best target in the aim direction,
        /// launch at ThrowV scaled per kind, lift it on a ballistic arc and cap its planar speed.
        /// Returns the launch speed and the planar direction.
        /// </summary>
        public static bool Hurl(Ref r, Vector3 grabWorldMetres, Vector3 aimFlatDir, out float launchV, out Vector3 nOut)
        {
            launchV = 0f; nOut = Vector3.zero;
            if (r == null || !r.Valid) return false;
            if (r.IsJet && !r.jet.Tuggable) return false;
            if (r.IsBoat && !SwingBoats.Movable(r.boat)) return false;
            Vector3 cS = r.CentreSource;
            float nx, nz;
            bool hit = SwingThrowTarget.Best(cS.x, cS.z, aimFlatDir.x, aimFlatDir.z, r.Key, out Vector3 target);
            if (hit)
            {
                float dx = target.x - cS.x, dz = target.z - cS.z;
                float len = Mathf.Sqrt(dx * dx + dz * dz);
                // If the target coincides with the centre, len becomes 1 and the direction stays
                // near zero, so the planar push is nearly nothing.
                if (len < 1e-4f) len = 1f;
                nx = dx / len; nz = dz / len;
            }
            else if (r.IsJet || r.IsHeli || r.IsBoat || r.IsProp) { nx = aimFlatDir.x; nz = aimFlatDir.z; }   // no target: go where the aim goes
            else return false;   // no target: no throw

            // The launch speed is 175 for a car, 87.5 for a heavy kind and 210 for a lamp.
            float V = ThrowV * r.ThrowScale;
            Vector3 gS = grabWorldMetres * U;   // grab point in source units
            Apply(r, nx, nz, V, gS, 2f);
            float dy = hit
                ? SwingThrowTarget.BallisticLift(cS, target, V, SwingLooseCars.Gravity, -40f, V)
                : V * 0.3f;
            AddLift(r, dy);
            // The cap runs after the lift so that it bounds only the horizontal speed the launch
            // produced.
            CapPlanar(r, r.PlanarCap);
            launchV = V; nOut = new Vector3(nx, 0, nz);
            return true;
        }

        /// <summary>
        /// The in-flight jump throw.
        /// </summary>
        public static bool HurlOnJump(Ref r, float ax, float az, float ay, bool both, out float launchV, out Vector3 dirOut)
        {
            launchV = 0f; dirOut = Vector3.zero;
            if (r == null || !r.Valid) return false;
            if (r.IsJet && !r.jet.Tuggable) return false;
            if (r.IsBoat && !SwingBoats.Movable(r.boat)) return false;
            // Example: a van thrown with both set goes out at 175 × 1.5 × 0.52 = 136.5.
            float V = ThrowV * (both ? 1.5f : 1f) * (r.IsVan || r.IsJet ? 0.52f : 1f);
            float k = r.MassRatio, nx = ax, nz = az;
            // Without a target, the lift follows the aim's vertical part plus a fixed 38 upward.
            float dyLift = ay * V + 38f;
            Vector3 cS = r.CentreSource;
            // With a target in the aim direction, aim at it and take the lift from its height.
            if (SwingThrowTarget.Best(cS.x, cS.z, ax, az, r.Key, out Vector3 punt))
            {
                float dx = punt.x - cS.x, dz = punt.z - cS.z, dh = Mathf.Sqrt(dx * dx + dz * dz);
                if (dh < 1e-4f) dh = 1f;
                nx = dx / dh; nz = dz / dh;
                // t is the time to cover the horizontal distance at V. The lift is the vertical
                // speed that lands on the target's height under gravity, clamped to between -40
                // and 1.1 V.
                float t = dh / V;
                dyLift = Mathf.Clamp(0.5f * SwingLooseCars.Gravity * t + (punt.y - cS.y) / t, -40f, V * 1.1f);
            }
            // A small random yaw spread for each thrown body.
            float dmgJ = (UnityEngine.Random.value - 0.5f) * (both ? 3.4f : 2.6f);
            if (r.IsVan) r.van.GoLoose(nx * V * k, nz * V * k, dmgJ, 2f, 0f, true);
            else if (r.IsLamp) r.lamp.Launch(nx * V, nz * V, cS);
            else if (r.IsCruiser) SwingCopCars.GrabImpulse(r.cruiser, nx * V * k, nz * V * k, dmgJ);
            else if (r.IsJet) r.jet.Tug(nx * V, nz * V);
            else if (r.IsHeli) r.heli.Tug(new Vector3(nx * V, 0f, nz * V));
            else if (r.IsBoat) SwingBoats.Tug(r.boat, nx * V, nz * V, r.boat.position);
            else if (r.IsProp) r.prop.WebTug(new Vector3(nx * V, 0, nz * V) / U, r.prop.body.worldCenterOfMass);
            else { SwingStoreResponders.Grabbed(r.car); SwingLooseCars.GoLoose(r.car, nx * V * k, nz * V * k, dmgJ, 2f, true); SwingLooseCars.MarkTouched(r.car); }
            AddLift(r, dyLift);
            // Caps used here: 150 for a van, 270 when both is set, otherwise 240.
            CapPlanar(r, r.IsVan ? 150f : both ? 270f : 240f);
            launchV = V; dirOut = new Vector3(nx, 0, nz);
            return true;
        }

        /// The moment arm follows the thing's own footprint (w^2+l^2) and applies at the grab point, so rotation only comes from an off-centre grab.
        private static void Apply(Ref r, float nx, float nz, float V, Vector3 grabSrc, float dmg)
        {
            Vector3 cS = r.CentreSource;
            float ax = grabSrc.x - cS.x, az = grabSrc.z - cS.z;
            float W = r.BoxW, Lk = r.BoxL;
            // This is the cross product of the grab offset and the push direction, divided by the
            // footprint. Example: V = 29.75, a grab 10 units ahead with a push along +x, and the
            // 17.92 × 43.68 box give 12 × 29.75 × 10 / 2229 ≈ 1.6. A centred grab gives 0.
            float yaw = 12f * V * (az * nx - ax * nz) / (W * W + Lk * Lk);   // cross-track moment -> angular speed
            // Example: a car of mass 3000 pushes twice as hard, since 3000 / 1500 = 2.
            float k = r.MassRatio;
            if (r.IsLamp)
                r.lamp.Launch(nx * V, nz * V, grabSrc);
            else if (r.IsVan)
                r.van.GoLoose(nx * V * k, nz * V * k, yaw * k, dmg, 0f, true);
            else if (r.IsJet)
                r.jet.Tug(nx * V, nz * V);
            else if (r.IsHeli)
                r.heli.Tug(new Vector3(nx * V, 0f, nz * V));
            else if (r.IsBoat)
                SwingBoats.Tug(r.boat, nx * V, nz * V, grabSrc / U);   // applied at the grab point
            else if (r.IsProp)
                r.prop.WebTug(new Vector3(nx * V, 0, nz * V) / U, grabSrc / U);
            else if (r.IsCruiser)
                SwingCopCars.GrabImpulse(r.cruiser, nx * V * k, nz * V * k, yaw * k);
            else
            {
                SwingStoreResponders.Grabbed(r.car);
                SwingLooseCars.GoLoose(r.car, nx * V * k, nz * V * k, yaw * k, dmg, true);
                SwingLooseCars.MarkTouched(r.car);
            }
        }

        private static void AddLift(Ref r, float dy)
        {
            // Aircraft and boats get no lift.
            if (r.IsJet || r.IsBoat) return;
            // Helicopters only take an upward tug.
            if (r.IsHeli) { if (dy > 0) r.heli.Tug(new Vector3(0f, dy, 0f)); return; }
            // Props take the lift in metres, not source units.
            if (r.IsProp) { r.prop.WebLift(dy / U); return; }
            if (r.IsLamp) r.lamp.AddLift(dy);
            else if (r.IsVan) r.van.AddLift(dy);
            else if (r.IsCruiser) SwingCopCars.GrabLift(r.cruiser, dy);
            else SwingLooseCars.AddLift(r.car, dy);
        }

        private static void CapPlanar(Ref r, float max)
        {
            // Aircraft, helicopters and boats are not capped here.
            if (r.IsJet || r.IsHeli || r.IsBoat) return;
            // Props take the cap in metres.
            if (r.IsProp) { r.prop.WebCap(max / U); return; }
            if (r.IsLamp) r.lamp.CapPlanar(max);
            else if (r.IsVan) r.van.CapPlanar(max);
            else if (r.IsCruiser) SwingCopCars.GrabCapPlanar(r.cruiser, max);
            else SwingLooseCars.CapPlanar(r.car, max);
        }

        /// <summary>
        /// Reused for every pick so that no list is allocated per frame.
        /// </summary>
        private static readonly System.Collections.Generic.List<SwingTraffic.Car> _scene = new System.Collections.Generic.List<SwingTraffic.Car>(8);

        /// <summary>A resolved vehicle-scale thing: exactly one of its references is set.</summary>
        public sealed class Ref
        {
            public SwingTraffic.Car car;
            public SwingVan van;
            public SwingLooseLamp lamp;
            public SwingCopCars.Cruiser cruiser;
            public SwingAircraft jet;
            public SwingHeliFlight heli;
            public Transform boat;
            public SwingStreetProp prop;   // a street or club prop

            public bool IsLamp => lamp != null;
            public bool IsCruiser => cruiser != null;
            public bool IsJet => jet != null;
            public bool IsHeli => heli != null;
            public bool IsBoat => boat != null;
            public bool IsProp => prop != null;
            public bool Tows => IsHeli || IsBoat;

            /// <summary>Heavy things -- vans, aircraft and helicopters -- are thrown and shoved more gently.</summary>
            private bool Heavy => IsVan || IsJet || IsHeli;
            /// <summary>
            /// The first non-null reference decides validity. A van counts only once it is
            /// initialized.
            /// </summary>
            public bool Valid => car != null ? car.root != null : lamp != null ? lamp.body != null : cruiser != null ? cruiser.root != null : jet != null ? jet.Holdable : heli != null ? heli.Holdable : boat != null ? SwingBoats.Holds(boat) : prop != null ? prop.Webbable : van != null && van.root != null && van.initialized;
            public bool IsVan => van != null;
            /// <summary>
            /// If no reference is set, this falls through to van.root and throws.
            /// </summary>
            public Transform Root => car != null ? car.root : lamp != null ? lamp.transform : cruiser != null ? cruiser.root : jet != null ? jet.transform : heli != null ? heli.transform : boat != null ? boat : prop != null ? prop.transform : van.root;
            /// <summary>
            /// This is in source units. Cruisers and vans report a stored position, while the other
            /// kinds scale a transform position by U.
            /// </summary>
            public Vector3 CentreSource => car != null ? car.root.position * U : lamp != null ? lamp.CentreSource : cruiser != null ? cruiser.pos : jet != null ? jet.transform.position * U : heli != null ? heli.transform.position * U : boat != null ? boat.position * U : prop != null ? prop.body.worldCenterOfMass * U : van.pos;
            public object Key => car != null ? (object)car : lamp != null ? lamp : cruiser != null ? (object)cruiser : jet != null ? (object)jet : heli != null ? (object)heli : boat != null ? (object)boat : prop != null ? (object)prop : van;
            public float ThrowScale => Heavy ? 0.5f : IsLamp ? 1.2f : 1f;
            public float ShoveScale => Heavy ? 0.55f : IsLamp ? 1.15f : 1f;
            public float PlanarCap => Heavy ? 145f : IsLamp ? 260f : 235f;
            /// <summary>
            /// Box sizes here are in source units and feed only the yaw moment arm. Every kind
            /// other than a car or a cruiser shares the fallback box.
            /// </summary>
            public float BoxW => car != null ? car.kind.w : cruiser != null ? 18.144001f : 17.92f;
            public float BoxL => car != null ? car.kind.l : cruiser != null ? 44.8f : 43.68f;
            public float MassRatio => car != null ? car.kind.m / 1500f : cruiser != null ? 1.2f : 1f;
        }
    }
}
