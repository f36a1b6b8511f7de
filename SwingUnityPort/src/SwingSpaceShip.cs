/*
 * Builds a large capital ship out of generated primitives under one root, with a walk-in interior
 * scaled up by Inside, and then drives its effects each frame. Build makes the materials, the
 * hull, a chain of rooms with furniture and loose cargo, the exterior beacons and two parked
 * starfighters. Every helper builder parents to whatever _root points at, so Build and the
 * furniture methods swap _root to a sub-transform and then restore it. Step blinks the beacons,
 * spins the holo globe and dims room lights by their broken strips. Once a second while the player
 * is near, it also turns gravity off for bodies near the centre. FixedStep then pushes those
 * bodies with a fifth of gravity, and Drawn hides or shows the built renderers as one batch.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public static class SwingSpaceShip
    {
        /// <summary>
        /// Holds the rigidbody of every crate and drum made by Loose.
        /// </summary>
        private static readonly List<Rigidbody> _floaters = new List<Rigidbody>();
        public const float HullR = 1300f;
        /// <summary>
        /// Overall hull size in hull-local units: length along z, width along x, height along y.
        /// Hull derives every wall, the stern opening and the wedge length from these.
        /// </summary>
        public const float ShipL = 2400f, ShipW = 700f, ShipH = 260f;
        /// <summary>
        /// Scale of the Interior transform, so one interior unit is three hull units; a room 40
        /// wide is 120 across in the hull.
        /// </summary>
        public const float Inside = 3f;
        /// <summary>
        /// _root is where the builders parent new objects. Outside Build it is the ship root;
        /// during Build it is temporarily the interior or a furniture group. _hull is the wedge and
        /// doubles as the built flag for InZone and Step.
        /// </summary>
        private static Transform _root, _hull, _interior;
        /// <summary>
        /// World position the ship was built at or last moved to; the zone tests measure from it.
        /// </summary>
        private static Vector3 _centre;
        private static Vector3 _out;
        public static Vector3 Centre { get { return _centre; } }
        /// <summary>
        /// World point just above the hangar floor between the pads: interior y -10.5 is 1.5
        /// interior units over the floor top at -12. Before Build there is no interior, so it falls
        /// back to SwingSpace.Ship.
        /// </summary>
        public static Vector3 Deck { get {
            return _interior != null ? _interior.TransformPoint(new Vector3(0f, -10.5f, -58f)) : SwingSpace.Ship;
        } }
        /// <summary>
        /// A point 250 hull units astern of the stern plate at z -1200, level with the hangar
        /// opening centred at y -10. It is computed from the live transform, so it follows MoveTo.
        /// </summary>
        public static Vector3 HangarMouth { get {
            return _root != null ? _root.TransformPoint(new Vector3(0f, -10f, -1450f)) : SwingSpace.Ship;
        } }
        /// <summary>
        /// Does nothing before Build. The centre is updated together with the pose, so InZone and
        /// the gravity zone follow the ship.
        /// </summary>
        public static void MoveTo(Vector3 at, Quaternion facing)
        {
            if (_root == null) return;
            _root.SetPositionAndRotation(at, facing);
            _centre = at;
            // Pushes the new transforms to the physics scene now, so raycasts and overlap queries
            // made before the next simulation step already see the colliders in their new place.
            Physics.SyncTransforms();
        }
        /// <summary>
        /// _weightless holds the bodies whose gravity this class turned off or never turned on.
        /// _inside is rebuilt at each zone check from the overlap result and decides which of those
        /// bodies keep gravity off.
        /// </summary>
        private static readonly HashSet<Rigidbody> _weightless = new HashSet<Rigidbody>();
        private static readonly HashSet<Rigidbody> _inside = new HashSet<Rigidbody>();
        /// <summary>
        /// Reusable buffer for the overlap query, so the once-a-second check allocates nothing; one
        /// query reports at most 4096 colliders.
        /// </summary>
        private static readonly Collider[] _hits = new Collider[4096];
        /// <summary>
        /// Compares squared distances to avoid a square root. A point 1500 from the centre gives
        /// 2,250,000 against 2,890,000 and counts as inside. Always false before Build, since only
        /// Hull sets _hull.
        /// </summary>
        public static bool InZone(Vector3 p) { return _hull != null && (p - _centre).sqrMagnitude < 1700f * 1700f; }
        private static Material _wall, _floor, _trim, _glow, _glass, _engine, _beacon;
        private static Material _plate, _window, _hazard, _screen, _holo, _white, _seat, _plant,
            _pipeRed, _pipeBlue, _starboard;
        private static Material[] _crateMats;
        private static Transform _holoGlobe;
        /// <summary>
        /// Builds the whole ship under parent at world position at. It empties the renderer cache
        /// and marks the ship drawn, so a later Drawn(false) captures the new renderers. It also
        /// clears the room lamp list before BuildRoom refills it.
        /// </summary>
        public static void Build(Transform parent, Vector3 at)
        {
            _drawnR.Clear();
            _drawn = true;
            _roomLamps.Clear();
            _root = new GameObject("SpaceShip").transform;
            _root.SetParent(parent, false);
            _root.position = at;
            _centre = at;
            // Materials are made first because every builder below reads these fields.
            _wall = Mat("ShipWall", new Color(0.62f, 0.66f, 0.71f), 0.55f, 0.6f);
            _floor = Mat("ShipFloor", new Color(0.24f, 0.26f, 0.29f), 0.4f, 0.7f);
            _trim = Mat("ShipTrim", new Color(0.12f, 0.13f, 0.15f), 0.5f, 0.5f);
            _glow = Mat("ShipGlow", new Color(0.75f, 0.9f, 1f), 0.6f, 0f, new Color(0.7f, 0.9f, 1f) * 2.2f);
            _engine = Mat("ShipEngine", new Color(0.3f, 0.6f, 1f), 0.6f, 0f, new Color(0.3f, 0.7f, 1f) * 4f);
            _beacon = Mat("ShipBeacon", new Color(1f, 0.1f, 0.1f), 0.5f, 0f, new Color(1f, 0.08f, 0.08f) * 6f);
            // Glass uses the Standard shader's transparent mode: premultiplied blending (One,
            // OneMinusSrcAlpha), no depth writes and render queue 3000. This lets the 0.18-alpha
            // tint draw over the opaque interior behind it.
            _glass = new Material(Shader.Find("Standard")) { name = "ShipGlass", color = new Color(0.55f, 0.75f, 0.9f, 0.18f) };
            _glass.SetFloat("_Mode", 3f); _glass.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            _glass.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha); _glass.SetInt("_ZWrite", 0);
            _glass.EnableKeyword("_ALPHAPREMULTIPLY_ON"); _glass.renderQueue = 3000; _glass.SetFloat("_Glossiness", 0.95f);
            _window = Mat("ShipWindow", new Color(1f, 0.93f, 0.78f), 0.6f, 0f, new Color(1f, 0.88f, 0.66f) * 1.8f);
            _hazard = Mat("ShipHazard", new Color(0.95f, 0.72f, 0.1f), 0.4f, 0.1f);
            _screen = Mat("ShipScreen", new Color(0.08f, 0.3f, 0.36f), 0.8f, 0f, new Color(0.25f, 0.85f, 0.95f) * 1.6f);
            _holo = Mat("ShipHolo", new Color(0.2f, 0.7f, 0.9f), 0.8f, 0f, new Color(0.3f, 0.85f, 1f) * 2.5f);
            _white = Mat("ShipWhite", new Color(0.86f, 0.87f, 0.88f), 0.55f, 0.3f);
            _seat = Mat("ShipSeat", new Color(0.12f, 0.16f, 0.26f), 0.3f, 0f);
            _plant = Mat("ShipPlant", new Color(0.18f, 0.42f, 0.14f), 0.25f, 0f);
            _pipeRed = Mat("ShipPipeRed", new Color(0.55f, 0.16f, 0.12f), 0.45f, 0.5f);
            _pipeBlue = Mat("ShipPipeBlue", new Color(0.2f, 0.32f, 0.5f), 0.45f, 0.5f);
            _starboard = Mat("ShipStarboard", new Color(0.1f, 1f, 0.2f), 0.5f, 0f, new Color(0.1f, 1f, 0.25f) * 5f);
            _crateMats = new[] {
                Mat("CargoOrange", new Color(0.95f, 0.45f, 0.1f), 0.45f, 0.2f),
                Mat("CargoGrey", new Color(0.5f, 0.52f, 0.55f), 0.5f, 0.6f),
                Mat("CargoWhite", new Color(0.9f, 0.9f, 0.88f), 0.4f, 0.1f),
                Mat("CargoYellow", new Color(0.95f, 0.8f, 0.15f), 0.45f, 0.2f),
                Mat("CargoBlue", new Color(0.18f, 0.35f, 0.75f), 0.5f, 0.3f)
            };
            _out = Vector3.back;
            // Hull runs while _root is still the ship root, so all hull parts sit in hull-local
            // units.
            Hull();
            var body = _root;
            _interior = new GameObject("Interior").transform;
            // The interior gets identity world rotation when it is built and afterwards turns with
            // the ship as its child.
            _interior.SetParent(body, false); _interior.rotation = Quaternion.identity;
            // The interior origin sits 10 below and 960 aft of the centre. With the scale of 3,
            // the hangar's stern wall at interior z -80.5 lands at about -1201.5 for an unrotated
            // ship, at the hull's stern plate at -1200.
            _interior.localScale = Vector3.one * Inside; _interior.position = _centre + Vector3.down * 10f + Vector3.back * 960f;
            // Until the restore below, every Slab, Cyl and Sph parents to the interior and uses
            // its scaled units.
            _root = _interior;
            // Seven rooms along z: hangar, corridor, atrium with a cargo bay on each side,
            // corridor and bridge. Door sizes match the neighbour they open into; the hangar's 16
            // x 16 pz door meets the open end of the 16-wide corridor.
            foreach (var r in new[] {
                new Room { c = new Vector3(0, 0, -60), s = new Vector3(40, 24, 40), nz = new Vector2(30, 18), pz = new Vector2(16, 16) },
                new Room { c = new Vector3(0, 0, -20), s = new Vector3(16, 16, 40), openNZ = true, openPZ = true },
                new Room { c = new Vector3(0, 0, 20), s = new Vector3(44, 32, 40), nz = new Vector2(16, 16), pz = new Vector2(16, 16), nx = new Vector2(12, 12), px = new Vector2(12, 12) },
                new Room { c = new Vector3(-37, 0, 20), s = new Vector3(30, 20, 30), px = new Vector2(12, 12) },
                new Room { c = new Vector3(37, 0, 20), s = new Vector3(30, 20, 30), nx = new Vector2(12, 12) },
                new Room { c = new Vector3(0, 0, 60), s = new Vector3(16, 16, 40), openNZ = true, openPZ = true },
                new Room { c = new Vector3(0, 0, 95), s = new Vector3(30, 18, 30), nz = new Vector2(16, 16) }
            }) BuildRoom(r);
            // The bridge window and its frame sit on the bridge room's forward face at z 110.5,
            // which is 95 + 15 + 0.5.
            Slab("Window", _glass, new Vector3(0, 1, 110.5f), new Vector3(24, 10, 0.3f), true);
            Slab("WindowFrameTop", _trim, new Vector3(0, 6.4f, 110.5f), new Vector3(25, 0.8f, 0.8f), false);
            Slab("WindowFrameLow", _trim, new Vector3(0, -4.4f, 110.5f), new Vector3(25, 0.8f, 0.8f), false);
            Furnish();
            Cargo();
            // Light range and intensity were set in interior units. The range is tripled to match
            // the Inside scale, because a light's range is not affected by its transform's scale;
            // the hangar light's 48 becomes 144.
            foreach (var l in _interior.GetComponentsInChildren<Light>()) { l.range *= 3; l.intensity *= 1.6f; }
            // This must come after the boost. full stores the boosted intensity, which
            // StepRoomLamps scales by the share of working strips; recorded any earlier, it would
            // drop the lights to their pre-boost brightness on the first step.
            foreach (var rl in _roomLamps) if (rl.light != null) rl.full = rl.light.intensity;
            // Back on the ship root, so the beacons and fighters are placed in hull units.
            _root = body;
            Dressing();
            Starfighters();
        }
        /// <summary>
        /// Spawns one fighter on each hangar pad at interior x -9 and 9, z -63, the same spots
        /// Hangar marks. Positions come from the interior transform, so they land in world space on
        /// the scaled deck.
        /// </summary>
        private static void Starfighters()
        {
            // two fighters on the hangar pads, facing into the ship
            if (_interior == null || _root == null) return;
            foreach (float x in new[] { -9f, 9f })
            {
                Vector3 nose = _interior.TransformPoint(new Vector3(x, -11.94f, -63f));
                Quaternion face = _interior.rotation * Quaternion.Euler(0, 180, 0);
                var f = SwingAircraft.Spawn(SwingAircraftBuild.Type.Starfighter, _root, nose, face, -1);
                // The home pose is lifted from the nose point on the pad surface along the
                // interior's up axis by the rig's wheelDrop.
                f.SetHome(nose + _interior.rotation * Vector3.up * f.rig.wheelDrop, face);
            }
        }
        /// <summary>
        /// The aft section is a hollow box of four slabs from z -1200 to -570 (L = 630), closed by
        /// a bulkhead at z1. The stern plate at z0 is split around the hangar opening, and forward
        /// of z1 the ship is a solid tapered wedge.
        /// </summary>
        private static void Hull()
        {
            _plate = Mat("HullPlate", new Color(0.52f, 0.54f, 0.58f), 0.35f, 0.55f);
            var trim = _trim;
            float L = 630f, z0 = -1200f, z1 = z0 + L;
            float halfW = ShipW * 0.5f, halfH = ShipH * 0.5f, T = 8f;
            var tc = new Vector3(0f, 0f, (z0 + z1) * 0.5f);
            Slab("AftTop", _plate, tc + new Vector3(0f, halfH, 0f), new Vector3(ShipW, T, L), true);
            Slab("AftBottom", _plate, tc + new Vector3(0f, -halfH, 0f), new Vector3(ShipW, T, L), true);
            Slab("AftPort", _plate, tc + new Vector3(-halfW, 0f, 0f), new Vector3(T, ShipH, L), true);
            Slab("AftStarboard", _plate, tc + new Vector3(halfW, 0f, 0f), new Vector3(T, ShipH, L), true);
            Slab("AftBulkhead", trim, new Vector3(0f, 0f, z1), new Vector3(ShipW, ShipH, T), true);
            float mw = 110f, mh = 74f, my = -10f;
            // The stern plate is cut into four slabs around a 110 x 74 opening centred at y -10.
            // flank = (700 - 110) / 2 = 295, so each side slab spans from the hull side to 55 off
            // the centre line.
            float flank = (ShipW - mw) * 0.5f;
            Slab("SternPort", _plate, new Vector3(-(mw + flank) * 0.5f, 0f, z0), new Vector3(flank, ShipH, T), true);
            Slab("SternStarboard", _plate, new Vector3((mw + flank) * 0.5f, 0f, z0), new Vector3(flank, ShipH, T), true);
            // upper = 130 - (-10 + 37) = 103 and lower = -10 - 37 + 130 = 83. The top slab covers
            // y 27 to 130 and the low one -130 to -47, which leaves the opening from -47 to 27.
            float upper = halfH - (my + mh * 0.5f), lower = my - mh * 0.5f + halfH;
            Slab("SternTop", _plate, new Vector3(0f, halfH - upper * 0.5f, z0), new Vector3(mw, upper, T), true);
            Slab("SternLow", _plate, new Vector3(0f, -halfH + lower * 0.5f, z0), new Vector3(mw, lower, T), true);
            Slab("HangarFrame", _glow, new Vector3(0f, my + mh * 0.5f + 3f, z0 - 5f), new Vector3(mw, 3f, 3f), false);
            Slab("HangarFrameLow", _glow, new Vector3(0f, my - mh * 0.5f - 3f, z0 - 5f), new Vector3(mw, 3f, 3f), false);
            // The wedge takes the remaining 2400 - 630 = 1770. Its centre at z -570 + 885 = 315
            // makes it run from the bulkhead to the bow at 1200.
            float length = ShipL - L;
            // the wedge is solid hull, so its collider is a convex mesh
            var wedge = new GameObject("Wedge", typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider));
            wedge.transform.SetParent(_root, false);
            wedge.transform.localPosition = new Vector3(0f, 0f, z1 + length * 0.5f);
            // Rotating 90 degrees about x turns the mesh's y axis, which carries the length passed
            // to Taper, onto the ship's z axis.
            wedge.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            var wm = SwingPrimitives.Taper(new Vector3(ShipW, length, ShipH), 84f, 91f, 65f);
            wedge.GetComponent<MeshFilter>().sharedMesh = wm;
            wedge.GetComponent<MeshRenderer>().sharedMaterial = _plate;
            var wc = wedge.GetComponent<MeshCollider>(); wc.sharedMesh = wm; wc.convex = true;
            // Marks the hull as built; InZone and Step check it before using the centre.
            _hull = wedge.transform;
            Slab("Spine", trim, new Vector3(0f, halfH + 14f, z1 + length * 0.35f), new Vector3(40f, 28f, length * 0.7f), true);
            Slab("Keel", trim, new Vector3(0f, -halfH - 20f, -240f), new Vector3(90f, 40f, 1680f), true);
            // tz = -1200 + 0.45 * 630 = -916.5, the tower's centre line over the aft box.
            float tz = z0 + L * 0.45f;
            Slab("Tower1", _plate, new Vector3(0f, halfH + 60f, tz), new Vector3(360f, 120f, 280f), true);
            Slab("Tower2", _plate, new Vector3(0f, halfH + 160f, tz - 30f), new Vector3(240f, 80f, 180f), true);
            Slab("Tower3", _plate, new Vector3(0f, halfH + 225f, tz - 50f), new Vector3(300f, 50f, 90f), true);
            Slab("BridgeWindows", _glow, new Vector3(0f, halfH + 225f, tz - 4f), new Vector3(280f, 12f, 2f), false);
            foreach (float sx in new[] { -1f, 1f })
            {
                var d = new GameObject("Dome", typeof(MeshFilter), typeof(MeshRenderer), typeof(SphereCollider));
                d.transform.SetParent(_root, false);
                d.transform.localPosition = new Vector3(sx * 110f, halfH + 265f, tz - 50f);
                d.transform.localScale = Vector3.one * 60f;
                d.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Sphere;
                d.GetComponent<MeshRenderer>().sharedMaterial = _plate;
                // Each sponson spans z -1020 to 300 and its top lies at y 30. The six turrets
                // stand there, 180 apart from z -960.
                Slab("Sponson", _plate, new Vector3(sx * (halfW + 50f), -30f, -360f), new Vector3(100, 120, 1320), true);
                for (int t = 0; t < 6; t++) Turret(new Vector3(sx * (halfW + 50f), 30f, -960f + t * 180f), 0.7f);
                // Two engine bells per side at the stern plate: a large one low beside the hangar
                // opening and a smaller one higher up.
                Engine(new Vector3(sx * (mw * 0.5f + 150f), -20f, z0), 110f);
                Engine(new Vector3(sx * (mw * 0.5f + 70f), 90f, z0), 55f);
            }
            HullDetail(z0, z1, halfW, halfH, T, tz, mw, mh, my);
        }
        /// <summary>window rows along each flank, ribs, radiators, the hangar frame sides, tower windows,
        /// dorsal turrets, the mast with its light, the dish and the approach lights</summary>
        private static void HullDetail(float z0, float z1, float halfW, float halfH, float T,
            float tz, float mw, float mh, float my)
        {
            foreach (float s in new[] { -1f, 1f })
            {
                // ox is the outer face of the side plates, 350 + 4 = 354. The details sit a
                // fraction beyond it so they show on the skin.
                float ox = s * (halfW + T * 0.5f);
                // Windows start 40 past the stern and stop before z1 - 30. z = -1160 + 24k below
                // -600 gives 24 per row, so 72 per side over the three rows.
                foreach (float a in new[] { -70f, -20f, 30f })
                    for (float z = z0 + 40; z < z1 - 30; z += 24)
                        Slab("Window", _window, new Vector3(ox + s * 0.3f, a, z), new Vector3(0.6f, 4f, 9f), false);
                for (float z = z0 + 35; z < z1; z += 70)
                    Slab("Rib", _trim, new Vector3(ox + s * 0.75f, 0f, z), new Vector3(1.5f, halfH * 2 - 12, 5), false);
                for (float z = z0 + 60; z < z1 - 40; z += 36)
                    Slab("Radiator", _trim, new Vector3(s * 290f, halfH + T * 0.5f + 13f, z), new Vector3(2f, 26f, 22f), true);
                Slab("HangarFrameSide", _glow, new Vector3(s * (mw * 0.5f + 3f), my, z0 - 5f), new Vector3(3, mh + 6, 3), false);
                for (float z = tz - 120; z <= tz + 120; z += 30)
                    foreach (float a in new[] { halfH + 35f, halfH + 80f })
                        Slab("TowerWindow", _window, new Vector3(s * (90 + 90.4f), a, z), new Vector3(0.6f, 5, 12), false);
            }
            // Front windows of Tower1 sit at tz - 140.4, just ahead of its 280-deep box. The row
            // below sits on Tower2's front face at tz - 30 - 90.
            for (float x = -150; x <= 150; x += 25) foreach (float a in new[] { halfH + 35f, halfH + 80f })
                Slab("TowerWindow", _window, new Vector3(x, a, tz - 140.4f), new Vector3(10, 5, 0.6f), false);
            for (float x = -100; x <= 100; x += 25)
                Slab("TowerWindow", _window, new Vector3(x, halfH + 165f, tz - 120.4f), new Vector3(10, 5, 0.6f), false);
            foreach (float z in new[] { -420f, -120f, 180f, 480f }) Turret(new Vector3(0f, halfH + 28f, z), 1f);
            // stern here is the top of Tower3 (halfH + 225 + 25 = 380). The 70-long mast runs from
            // there to 450, and the light sits at 452.
            float stern = halfH + 250f;
            Cyl("Mast", _trim, new Vector3(0f, stern + 35f, tz - 50f), 3f, 70f);
            Slab("MastYard", _trim, new Vector3(0f, stern + 30f, tz - 50f), new Vector3(40, 1.5f, 1.5f), false);
            Slab("MastYard", _trim, new Vector3(0f, stern + 52f, tz - 50f), new Vector3(24, 1.5f, 1.5f), false);
            // The mast light joins _beacons, so Step blinks it with the other red lights.
            _beacons.Add(Sph("MastLight", _beacon, new Vector3(0f, stern + 72f, tz - 50f),
                Vector3.one * 6f, Vector3.zero).GetComponent<MeshRenderer>());
            Cyl("DishMast", _trim, new Vector3(150f, halfH + 130f, tz + 90f), 4f, 20f);
            Sph("Dish", _plate, new Vector3(150f, halfH + 146f, tz + 90f), new Vector3(46, 8, 46), new Vector3(-40f, 0f, 0f));
            Cyl("DishFeed", _trim, new Vector3(150f, halfH + 156f, tz + 82f), 1.5f, 22f, new Vector3(-40f, 0f, 0f));
            // the ventral approach lights below the hangar mouth
            for (int a = 0; a < 5; a++)
                Slab("ApproachLight", _glow, new Vector3(0f, my - mh * 0.5f - 14f - a * 14f, z0 - 5f),
                    new Vector3(12f - a * 1.5f, 3f, 3f), false);
        }
        /// <summary>
        /// Builds a turret standing on foot, with every dimension scaled by s. The two barrels, 8 *
        /// s either side, are turned 90 degrees about x to point along +z.
        /// </summary>
        private static void Turret(Vector3 foot, float s)
        {
            Cyl("TurretBase", _trim, foot + Vector3.up * (4 * s), 34 * s, 8 * s);
            Slab("TurretHousing", _plate, foot + Vector3.up * (16 * s), new Vector3(40, 16, 34) * s, true);
            foreach (float b in new[] { -8f, 8f }) Cyl("TurretBarrel", _trim, foot + new Vector3(b * s, 17 * s, 45 * s), 4 * s, 56 * s, new Vector3(90, 0, 0), true);
        }
        /// <summary>
        /// The bell is centred 0.6 r forward of at, the glow disc 0.22 r aft and the rim 0.16 r
        /// aft. Each is turned 90 degrees about x so the cylinder axis lies along z.
        /// </summary>
        private static void Engine(Vector3 at, float r)
        {
            var go = new GameObject("EngineBell", typeof(MeshFilter), typeof(MeshRenderer), typeof(CapsuleCollider));
            go.transform.SetParent(_root, false);
            go.transform.localPosition = at + Vector3.forward * (r * 0.6f);
            go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            go.transform.localScale = new Vector3(r * 2f, r * 0.8f, r * 2f);
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            go.GetComponent<MeshRenderer>().sharedMaterial = _trim;
            var glow = new GameObject("EngineGlow", typeof(MeshFilter), typeof(MeshRenderer));
            glow.transform.SetParent(_root, false);
            glow.transform.localPosition = at - Vector3.forward * (r * 0.22f);
            glow.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            glow.transform.localScale = new Vector3(r * 1.7f, 2f, r * 1.7f);
            glow.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            glow.GetComponent<MeshRenderer>().sharedMaterial = _engine;
            Cyl("EngineRim", _trim, at - Vector3.forward * (r * 0.16f), r * 2.25f, r * 0.12f, new Vector3(90f, 0f, 0f));
        }
        // a room: centre, size, and the door opening (width, height) in each wall; open ends have no wall
        private struct Room { public Vector3 c, s; public Vector2 nx, px, ny, py, nz, pz; public bool openNZ, openPZ; }

        /// <summary>
        /// Floor and ceiling overhang the room by 1 on each side, and every wall sits half its
        /// 1-unit thickness outside the room, so the pieces overlap at the edges. For the hangar
        /// (40 x 24 x 40 at z -60) the floor top is at -12 and the side walls are at x ±20.5.
        /// </summary>
        private static void BuildRoom(Room r)
        {
            Vector3 h = r.s * 0.5f;
            Slab("Floor", _floor, r.c + new Vector3(0, -h.y - 0.5f, 0), new Vector3(r.s.x + 2, 1, r.s.z + 2), true);
            Slab("Ceiling", _wall, r.c + new Vector3(0, h.y + 0.5f, 0), new Vector3(r.s.x + 2, 1, r.s.z + 2), true);
            Face(r.c + new Vector3(-h.x - 0.5f, 0, 0), r.s.z, r.s.y, r.nx, true);
            Face(r.c + new Vector3(h.x + 0.5f, 0, 0), r.s.z, r.s.y, r.px, true);
            if (!r.openNZ) Face(r.c + new Vector3(0, 0, -h.z - 0.5f), r.s.x, r.s.y, r.nz, false);
            if (!r.openPZ) Face(r.c + new Vector3(0, 0, h.z + 0.5f), r.s.x, r.s.y, r.pz, false);
            // Two glow strips run along the room's longer axis, a quarter of the width either side
            // of centre, each 4 shorter than that axis. Each strip gets a lamp-flagged
            // SwingCarGlass whose Broken state StepRoomLamps reads, and its renderer is kept for
            // Drawn.
            float stripLen = Mathf.Max(r.s.x, r.s.z) - 4f;
            bool alongZ = r.s.z >= r.s.x;
            var lamp = new RoomLamp();
            int k = 0;
            foreach (float t in new[] { -0.25f, 0.25f })
            {
                Vector3 at = r.c + new Vector3(alongZ ? r.s.x * t : 0f, h.y - 0.15f, alongZ ? 0f : r.s.z * t);
                var strip = Slab("LightStrip", _glow, at, alongZ ? new Vector3(0.6f, 0.2f, stripLen) : new Vector3(stripLen, 0.2f, 0.6f), false);
                lamp.lens[k] = strip.GetComponent<Renderer>();
                lamp.strips[k] = strip.gameObject.AddComponent<SwingCarGlass>();
                lamp.strips[k++].lamp = true;
            }
            // FloorGlow strips run along z at both side walls, whichever axis is longer.
            foreach (float sx in new[] { -1f, 1f })
                Slab("FloorGlow", _glow, r.c + new Vector3(sx * (h.x - 0.2f), -h.y + 0.2f, 0), new Vector3(0.15f, 0.15f, r.s.z - 2), false);
            // One shadowless point light per room, half way up. Its range is 1.2 times the longer
            // side before Build scales it up.
            var light = new GameObject("RoomLight").AddComponent<Light>();
            light.transform.SetParent(_root, false);
            light.transform.localPosition = r.c + new Vector3(0, h.y * 0.5f, 0);
            light.type = LightType.Point;
            light.range = Mathf.Max(r.s.x, r.s.z) * 1.2f;
            light.intensity = 2.2f;
            light.color = new Color(0.85f, 0.93f, 1f);
            light.shadows = LightShadows.None;
            lamp.light = light;
            _roomLamps.Add(lamp);
        }

        /// <summary>
        /// Makes a box of the given size at a local position under _root. A solid box gets its
        /// BoxCollider after the mesh is set, so the collider fits the mesh. Non-solid boxes are
        /// decoration and cast no shadow.
        /// </summary>
        private static Transform Slab(string name, Material m, Vector3 local, Vector3 size, bool solid)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(_root, false);
            go.transform.localPosition = local;
            go.transform.localScale = size;
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            var r = go.GetComponent<MeshRenderer>(); r.sharedMaterial = m;
            if (solid) go.AddComponent<BoxCollider>(); else r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }
        /// <summary>
        /// Places 16 pairs of red beacons along the sides from z -1200 to 1200 in steps of 160,
        /// plus one at the bow and one above the tower. node runs from 0 at the bow to 1 at z -240,
        /// clamped beyond that. At z 480, node = 0.5 and hw = 203 + 12 = 215; aft of -240, hw is
        /// 362, which is 12 outside the 350 side.
        /// </summary>
        private static void Dressing()
        {
            var red = new List<Vector3>();
            for (int i = 0; i < 16; i++)
            {
                float z = -1200f + i * ShipL / 15;
                float node = Mathf.InverseLerp(1200f, -240f, z);
                float hw = Mathf.Lerp(56f, 350f, Mathf.Clamp01(node)) + 12f; // just off the skin
                red.Add(new Vector3(-hw, 0, z)); red.Add(new Vector3(hw, 0, z));
            }
            red.Add(new Vector3(0, 0, 1220f));
            red.Add(new Vector3(0f, 430f, -900f)); // the tower's red mast light
            foreach (var p in red)
            {
                var go = new GameObject("Beacon", typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(_root, false);
                go.transform.localPosition = p;
                go.transform.localScale = Vector3.one * 12;
                go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Sphere;
                go.GetComponent<MeshRenderer>().sharedMaterial = _beacon;
                _beacons.Add(go.GetComponent<MeshRenderer>());
            }
        }
        /// <summary>
        /// Every red light; Step blinks them on together.
        /// </summary>
        private static readonly List<Renderer> _beacons = new List<Renderer>();
        /// <summary>
        /// Ties a room's point light to its two strips. full is the boosted intensity. lit is the
        /// strip count last applied and starts at -1, so the first step always writes the light.
        /// </summary>
        private sealed class RoomLamp
        {
            public Light light;
            public float full;
            public readonly SwingCarGlass[] strips = new SwingCarGlass[2];
            public readonly Renderer[] lens = new Renderer[2];
            public int lit = -1;
        }
        private static readonly List<RoomLamp> _roomLamps = new List<RoomLamp>();
        /// <summary>
        /// Writes a light only when its count of intact strips changes. With full at 3.52 and one
        /// of the two strips broken, intensity becomes 1.76; with none intact the light is switched
        /// off.
        /// </summary>
        private static void StepRoomLamps()
        {
            for (int i = 0; i < _roomLamps.Count; i++)
            {
                var rl = _roomLamps[i];
                if (rl.light == null) continue;
                int up = 0;
                for (int k = 0; k < rl.strips.Length; k++)
                    if (rl.strips[k] != null && !rl.strips[k].Broken) up++;
                if (up == rl.lit) continue;
                rl.lit = up;
                rl.light.intensity = rl.full * up / rl.strips.Length;
                rl.light.enabled = up > 0;
            }
        }
        /// <summary>
        /// Builds a wall centred at c; width runs along z for an x-facing wall and along x
        /// otherwise. A hole of zero or negative size gives one solid panel. Otherwise the wall is
        /// two side pieces plus a lintel and a sill, each overlapping by 1, leaving the opening
        /// centred on the wall.
        /// </summary>
        private static void Face(Vector3 c, float width, float height, Vector2 hole, bool xFace)
        {
            Vector3 Size(float a, float e) => xFace ? new Vector3(1, e, a) : new Vector3(a, e, 1);
            Vector3 Off(float a, float g) => xFace ? new Vector3(0, g, a) : new Vector3(a, g, 0);
            if (hole.x <= 0 || hole.y <= 0) { Slab("Wall", _wall, c, Size(width + 2, height + 2), true); return; }
            // Hangar stern wall: width 40, hole 30 x 18, height 24. hx = 5, so each side piece is
            // 6 wide and centred at ±18 (15 to 21). hy = 3, so lintel and sill are 4 tall and
            // centred at ±11, and the opening spans y -9 to 9.
            float hx = (width - hole.x) * 0.5f, hy = (height - hole.y) * 0.5f;
            // A side gap under 0.01 is skipped, so a door as wide as the wall leaves no sliver.
            if (hx > 0.01f) { Slab("Wall", _wall, c + Off(-(hole.x + hx) * 0.5f - 0.5f, 0), Size(hx + 1, height + 2), true); Slab("Wall", _wall, c + Off((hole.x + hx) * 0.5f + 0.5f, 0), Size(hx + 1, height + 2), true); }
            if (hy > 0.01f) { Slab("Wall", _wall, c + Off(0, (hole.y + hy) * 0.5f + 0.5f), Size(hole.x, hy + 1), true); Slab("Wall", _wall, c + Off(0, -(hole.y + hy) * 0.5f - 0.5f), Size(hole.x, hy + 1), true); }
            // A glow strip along the top edge of the opening, made 0.3 thicker than the wall.
            Slab("DoorGlow", _glow, c + Off(0, hole.y * 0.5f + 0.1f), Size(hole.x, 0.2f) + (xFace ? new Vector3(0.3f, 0, 0) : new Vector3(0, 0, 0.3f)), false);
        }
        /// <summary>
        /// Runs after all rooms exist and while _root is the interior, so the furniture uses the
        /// same interior coordinates as the rooms.
        /// </summary>
        private static void Furnish()
        {
            Hangar();
            Corridor(-20f);
            Corridor(60f);
            Atrium();
            CargoBay(-1f);
            CargoBay(1f);
            Bridge();
        }
        private static void Hangar()
        {
            // The three discs sit a few hundredths apart just above the floor top at -12, so they
            // don't share a depth with it or with each other.
            foreach (float x in new[] { -9f, 9f })
            {
                Cyl("PadRim", _glow, new Vector3(x, -11.985f, -63f), 10.6f, 0.03f);
                Cyl("Pad", _trim, new Vector3(x, -11.965f, -63f), 10f, 0.03f);
                Cyl("PadMark", _hazard, new Vector3(x, -11.945f, -63f), 1.2f, 0.02f);
            }
            for (int i = 0; i < 6; i++)
                Slab("DeckLine", _hazard, new Vector3(0, -11.98f, -77f + i * 4.4f), new Vector3(0.25f, 0.04f, 2.4f), false);
            Slab("MouthBand", _hazard, new Vector3(0, -11.98f, -78.6f), new Vector3(30f, 0.04f, 0.6f), false);
            Slab("MouthSill", _glow, new Vector3(0, -11.97f, -79.6f), new Vector3(30f, 0.05f, 0.3f), false);
            // Side 1 starts five entries later in this list, so the two container walls don't
            // mirror each other. Bottom containers are centred at -11.565 with height 0.87, so
            // they rest on the floor at -12; each further level adds 0.88.
            int[] heights = { 2, 3, 1, 2, 3, 2, 1, 3, 2, 2, 3, 1 };
            for (int side = 0; side < 2; side++)
                for (int j = 0; j < 12; j++)
                    for (int k = 0; k < heights[(j + side * 5) % heights.Length]; k++)
                        Slab("Container", _crateMats[(j * 3 + k + side) % _crateMats.Length],
                            new Vector3(side == 0 ? -18.3f : 18.3f, -11.565f + k * 0.88f, -77f + j * 2.25f),
                            new Vector3(0.85f, 0.87f, 2.15f), true);
            foreach (float sx in new[] { -1f, 1f })
                foreach (float ox in new[] { 15.2f, 12.4f })
                {
                    var p = new Vector3(sx * ox, -9f, -43.2f);
                    Cyl("FuelTank", _white, p, 2.4f, 6f, Vector3.zero, true);
                    Cyl("TankBand", _hazard, p + Vector3.up * 1.6f, 2.46f, 0.3f);
                    Cyl("TankPipe", _pipeRed, new Vector3(p.x, -6.8f, -41.3f), 0.35f, 1.8f, new Vector3(90, 0, 0));
                }
            // The ramp climbs 4 over 12.5, from z -53 at the floor to z -40.5 at y -8. pitch =
            // atan2(4, 12.5), about 17.7 degrees, and rampLen = sqrt(172.25), about 13.12. Tilting
            // by -pitch about x raises the +z end.
            float pitch = Mathf.Atan2(4f, 12.5f) * Mathf.Rad2Deg;
            float rampLen = Mathf.Sqrt(12.5f * 12.5f + 4f * 4f);
            Box("Ramp", _floor, new Vector3(0, -10.21f, -46.75f), new Vector3(8f, 0.4f, rampLen), true, new Vector3(-pitch, 0, 0));
            foreach (float x in new[] { -4.1f, 4.1f })
            {
                Box("RampRail", _trim, new Vector3(x, -9.63f, -46.75f), new Vector3(0.1f, 0.1f, rampLen), false, new Vector3(-pitch, 0, 0));
                for (int i = 0; i <= 3; i++)
                {
                    // Four posts per rail at equal steps along the same slope, each 0.37 tall and
                    // standing on the ramp line.
                    float z = -53f + i * (12.5f / 3f);
                    float y = -12f + i * (4f / 3f);
                    Slab("RampPost", _trim, new Vector3(x, y + 0.185f, z), new Vector3(0.08f, 0.37f, 0.08f), false);
                }
            }
            // All booth parts are offsets from this one point, so moving it moves the whole booth.
            var booth = new Vector3(13f, 0.67f, -40.67f);
            Slab("BoothFloor", _floor, booth + new Vector3(0, -0.72f, 0), new Vector3(3.2f, 0.1f, 1.4f), true);
            Slab("BoothRoof", _wall, booth + new Vector3(0, 0.72f, 0), new Vector3(3.2f, 0.1f, 1.4f), true);
            foreach (float x in new[] { -1.55f, 1.55f })
                Slab("BoothSide", _wall, booth + new Vector3(x, 0, 0), new Vector3(0.1f, 1.44f, 1.4f), true);
            Slab("BoothSill", _trim, booth + new Vector3(0, -0.47f, -0.67f), new Vector3(3f, 0.4f, 0.06f), true);
            Slab("BoothGlass", _glass, booth + new Vector3(0, 0.2f, -0.67f), new Vector3(3f, 0.94f, 0.04f), true);
            Slab("BoothConsole", _trim, booth + new Vector3(0, -0.52f, -0.4f), new Vector3(2.6f, 0.3f, 0.35f), false);
            Slab("BoothScreens", _screen, booth + new Vector3(0, -0.36f, -0.42f), new Vector3(2.4f, 0.02f, 0.28f), false);
            Slab("BoothLight", _glow, booth + new Vector3(0, 0.66f, 0), new Vector3(2.4f, 0.03f, 0.2f), false);
            foreach (float x in new[] { -14f, 14f })
                Slab("CraneRail", _trim, new Vector3(x, 11.6f, -60f), new Vector3(0.5f, 0.6f, 38f), false);
            Slab("CraneBridge", _hazard, new Vector3(0, 11.05f, -58f), new Vector3(28.5f, 0.7f, 0.9f), false);
            Slab("CraneTrolley", _trim, new Vector3(-5f, 10.45f, -58f), new Vector3(1.4f, 0.6f, 1.4f), false);
            Cyl("CraneCable", _trim, new Vector3(-5f, 6.7f, -58f), 0.06f, 7f);
            Slab("CraneHook", _hazard, new Vector3(-5f, 2.9f, -58f), new Vector3(0.5f, 0.7f, 0.5f), true);
            // Ribs and roof beams every 6 from z -78 to -42, seven of each in all.
            for (float z = -78f; z <= -42f; z += 6f)
            {
                foreach (float x in new[] { -19.7f, 19.7f })
                    Slab("WallRib", _trim, new Vector3(x, 0, z), new Vector3(0.6f, 24f, 0.6f), true);
                Slab("RoofBeam", _trim, new Vector3(0, 11.7f, z), new Vector3(40f, 0.6f, 0.6f), false);
            }
        }
        /// <summary>
        /// Furnishes the 40-long corridor centred at zc. Eight frames stand 5 apart from zc - 17.5
        /// to zc + 17.5, three 40-long pipes per side are turned to lie along z, and handrails and
        /// a walkway sit just above the floor at -8.
        /// </summary>
        private static void Corridor(float zc)
        {
            for (int i = 0; i < 8; i++)
            {
                float z = zc - 17.5f + i * 5f;
                foreach (float x in new[] { -7.75f, 7.75f })
                    Slab("Frame", _trim, new Vector3(x, 0, z), new Vector3(0.5f, 16f, 0.5f), true);
                Slab("FrameTop", _trim, new Vector3(0, 7.75f, z), new Vector3(16f, 0.5f, 0.5f), false);
            }
            foreach (float s in new[] { -1f, 1f })
            {
                Cyl("Coolant", _pipeBlue, new Vector3(s * 7.1f, 6.9f, zc), 0.35f, 40f, new Vector3(90, 0, 0));
                Cyl("Power", _pipeRed, new Vector3(s * 7.15f, 6.35f, zc), 0.28f, 40f, new Vector3(90, 0, 0));
                Cyl("Water", _trim, new Vector3(s * 7.2f, 5.85f, zc), 0.22f, 40f, new Vector3(90, 0, 0));
                Slab("Handrail", _trim, new Vector3(s * 7.55f, -7.63f, zc), new Vector3(0.08f, 0.08f, 39.5f), false);
                for (int i = 0; i < 3; i++)
                    Slab("WallScreen", _screen, new Vector3(s * 7.96f, -7.38f, zc - 10f + i * 10f), new Vector3(0.04f, 0.3f, 0.5f), false);
            }
            Slab("Walkway", _trim, new Vector3(0, -7.98f, zc), new Vector3(4f, 0.04f, 39.5f), false);
        }
        /// <summary>
        /// The atrium room is 44 x 32 x 40, centred at z 20, with its floor at -16. The core column
        /// is 32 long, filling floor to ceiling. The walkways form a deck at y -8 that links both
        /// end doors, rings the core and runs out to the side doors at x ±22.
        /// </summary>
        private static void Atrium()
        {
            Cyl("Core", _trim, new Vector3(0, 0, 20f), 6f, 32f, Vector3.zero, true);
            for (int i = 0; i < 8; i++)
                Cyl("CoreRing", _glow, new Vector3(0, -14f + i * 4f, 20f), 6.6f, 0.25f);
            // These two spans cover z 0 to 12.5 and 27.5 to 40, from each end door to the cross
            // walk near the core.
            Walk(new Vector3(0, -8f, 6.25f), new Vector2(4f, 12.5f), true);
            Walk(new Vector3(0, -8f, 33.75f), new Vector2(4f, 12.5f), true);
            foreach (float s in new[] { -1f, 1f })
            {
                Walk(new Vector3(s * 5.5f, -8f, 20f), new Vector2(2f, 11f), false);
                // The side spans run from x 6.5 to 22 (±14.25 with a 15.5 width), reaching the
                // doors into the cargo bays.
                Walk(new Vector3(s * 14.25f, -8f, 20f), new Vector2(15.5f, 3f), true);
                // Posts rise from the floor at -16 to the walkway at -8 under the ring around the
                // core.
                foreach (float z in new[] { 13.5f, 26.5f })
                    Slab("WalkPost", _trim, new Vector3(s * 5.5f, -12f, z), new Vector3(0.3f, 8f, 0.3f), true);
            }
            foreach (float z in new[] { 13.5f, 26.5f })
                Walk(new Vector3(0, -8f, z), new Vector2(13f, 2f), false);
            foreach (float s in new[] { -1f, 1f })
            {
                // Planters on the atrium floor, each holding two rows of five crop spheres 0.95
                // apart.
                foreach (float z in new[] { 11f, 29f })
                {
                    Slab("Planter", _trim, new Vector3(s * 9f, -15.7f, z), new Vector3(5f, 0.6f, 2.4f), true);
                    Slab("Soil", _floor, new Vector3(s * 9f, -15.39f, z), new Vector3(4.7f, 0.04f, 2.1f), false);
                    Slab("GrowLight", _glow, new Vector3(s * 9f, -15.95f, z - 1.22f), new Vector3(4.6f, 0.06f, 0.04f), false);
                    for (int row = 0; row < 2; row++)
                        for (int col = 0; col < 5; col++)
                            Sph("Crop", _plant, new Vector3(s * 9f - 1.9f + col * 0.95f, -15.22f, z - 0.5f + row * 1f),
                                new Vector3(0.6f, 0.36f, 0.6f), Vector3.zero);
                }
                Slab("BenchSeat", _seat, new Vector3(s * 9f, -15.85f, 20f), new Vector3(1.4f, 0.06f, 0.4f), true);
                Slab("BenchFoot", _trim, new Vector3(s * 9f, -15.94f, 20f), new Vector3(1.2f, 0.12f, 0.25f), false);
                foreach (float z in new[] { 7f, 33f })
                    Slab("StatusScreen", _screen, new Vector3(s * 21.95f, 6f, z), new Vector3(0.05f, 3.5f, 6f), false);
                foreach (float z in new[] { 3f, 11f, 29f, 37f })
                    Slab("WallRib", _trim, new Vector3(s * 21.7f, 0, z), new Vector3(0.6f, 32f, 0.6f), true);
            }
        }
        /// <summary>
        /// Builds a walkway whose top surface is at top, size.x across x and size.y along z. Rails,
        /// when asked for, run along the longer side on both edges, 0.37 above the deck.
        /// </summary>
        private static void Walk(Vector3 top, Vector2 size, bool rails)
        {
            Slab("Walkway", _floor, top - new Vector3(0, 0.15f, 0), new Vector3(size.x, 0.3f, size.y), true);
            if (!rails) return;
            bool alongZ = size.y >= size.x;
            float half = (alongZ ? size.x : size.y) * 0.5f;
            float len = alongZ ? size.y : size.x;
            foreach (float s in new[] { -1f, 1f })
            {
                Vector3 side = alongZ ? new Vector3(s * half, 0, 0) : new Vector3(0, 0, s * half);
                Slab("WalkRail", _trim, top + side + Vector3.up * 0.37f,
                    alongZ ? new Vector3(0.08f, 0.08f, len) : new Vector3(len, 0.08f, 0.08f), false);
                // posts = max(2, round(len / 3) + 1), spread from end to end. For len 12.5 that is
                // round(4.17) + 1 = 5 posts, 3.125 apart. The minimum of two keeps posts - 1 from
                // being zero in the division below.
                int posts = Mathf.Max(2, Mathf.RoundToInt(len / 3f) + 1);
                for (int i = 0; i < posts; i++)
                {
                    float t = -len * 0.5f + len * i / (posts - 1);
                    Slab("WalkRailPost", _trim, top + side + (alongZ ? new Vector3(0, 0.185f, t) : new Vector3(t, 0.185f, 0)),
                        new Vector3(0.06f, 0.37f, 0.06f), false);
                }
            }
        }
        /// <summary>
        /// sx picks the side. The bay's outer wall is at x = sx * 52, the far side of a room
        /// centred at ±37 and 30 wide. Seven upright pairs stand 4.33 apart from z 7 to 33, with
        /// three shelf levels 1.2 apart.
        /// </summary>
        private static void CargoBay(float sx)
        {
            float wall = sx * 52f;
            for (int i = 0; i < 7; i++)
                foreach (float d in new[] { 0.3f, 2.3f })
                    Slab("RackUpright", _hazard, new Vector3(wall - sx * d, -7.9f, 7f + i * 4.33f), new Vector3(0.15f, 4.2f, 0.15f), true);
            for (int level = 0; level < 3; level++)
            {
                float y = -9f + level * 1.2f;
                Slab("RackShelf", _trim, new Vector3(wall - sx * 1.3f, y, 20f), new Vector3(2.3f, 0.08f, 26.4f), true);
                // A slot is left empty when the expression below is a multiple of 4; on the left
                // bay's lowest level that is 4 of the 18 slots. Slot i is centred at 9.17 + 4.33
                // i, midway between uprights, and holds three boxes 1.2 apart.
                for (int i = 0; i < 6; i++)
                    for (int j = 0; j < 3; j++)
                        if ((i * 7 + j * 3 + level * 5 + (sx > 0f ? 1 : 0)) % 4 != 0)
                            Slab("Stock", _crateMats[(i + j * 2 + level) % _crateMats.Length],
                                new Vector3(wall - sx * 1.3f, y + 0.3f, 9.17f + i * 4.33f + (j - 1) * 1.2f), Vector3.one * 0.52f, true);
            }
            // Floor markings outline a 10 x 12 rectangle centred at x ±37, z 20, just above the
            // floor at -10.
            float zone = sx * 37f;
            foreach (float dz in new[] { -6f, 6f })
                Slab("ZoneLine", _hazard, new Vector3(zone, -9.98f, 20f + dz), new Vector3(10f, 0.04f, 0.2f), false);
            foreach (float dx in new[] { -5f, 5f })
                Slab("ZoneLine", _hazard, new Vector3(zone + dx, -9.98f, 20f), new Vector3(0.2f, 0.04f, 12f), false);
            foreach (float z in new[] { 7f, 33f })
                Slab("CraneRail", _trim, new Vector3(sx * 37f, 9.5f, z), new Vector3(29f, 0.5f, 0.5f), false);
            Slab("CraneBridge", _hazard, new Vector3(sx * 40f, 9.05f, 20f), new Vector3(0.9f, 0.7f, 26.5f), false);
            Slab("CraneTrolley", _trim, new Vector3(sx * 40f, 8.45f, 18f), new Vector3(1.4f, 0.6f, 1.4f), false);
            Cyl("CraneCable", _trim, new Vector3(sx * 40f, 5.45f, 18f), 0.06f, 5.4f);
            Slab("CraneHook", _hazard, new Vector3(sx * 40f, 2.5f, 18f), new Vector3(0.5f, 0.7f, 0.5f), true);
        }
        /// <summary>
        /// The bridge room is 30 x 18 x 30, centred at z 95, with its floor at -9. The captain's
        /// chair is built in its own group at 1.35 scale. Five forward stations face the window,
        /// and three per side are turned 90 degrees.
        /// </summary>
        private static void Bridge()
        {
            Slab("CommandDais", _floor, new Vector3(0, -8.85f, 86f), new Vector3(8f, 0.3f, 5f), true);
            Slab("DaisEdge", _glow, new Vector3(0, -8.69f, 88.52f), new Vector3(8f, 0.02f, 0.06f), false);
            // Swapping _root makes Chair's slabs children of the group. It must be restored before
            // the stations, which make their own groups under the interior.
            var outer = _root;
            _root = Group("CaptainsChair", new Vector3(0, -8.7f, 86f), 0f);
            Chair(1.35f);
            _root = outer;
            for (int i = 0; i < 5; i++)
                Station(new Vector3(-8f + i * 4f, -9f, 105.2f), 0f);
            // Yaw s * 90 turns each side station's desk, which sits at local +z, toward the nearer
            // side wall and its screen at x ±14.95.
            foreach (float s in new[] { -1f, 1f })
                for (int i = 0; i < 3; i++)
                    Station(new Vector3(s * 11.7f, -9f, 92f + i * 4.5f), s * 90f);
            Cyl("PlotStand", _trim, new Vector3(0, -8.8f, 97f), 0.8f, 0.4f, Vector3.zero, true);
            Cyl("PlotTable", _trim, new Vector3(0, -8.58f, 97f), 3.4f, 0.06f);
            Cyl("PlotTop", _holo, new Vector3(0, -8.54f, 97f), 3.1f, 0.02f);
            // Kept so Step can spin it.
            _holoGlobe = Sph("PlotGlobe", _holo, new Vector3(0, -7.7f, 97f), Vector3.one * 1.1f, Vector3.zero);
            foreach (float s in new[] { -1f, 1f })
                Slab("BridgeScreen", _screen, new Vector3(s * 14.95f, -6.5f, 95f), new Vector3(0.05f, 2.4f, 8f), false);
            foreach (float x in new[] { -6f, 0f, 6f })
                Slab("Mullion", _trim, new Vector3(x, 1f, 110.3f), new Vector3(0.3f, 10f, 0.3f), false);
        }
        /// <summary>
        /// Builds a desk, a screen tilted 15 degrees and a chair in a group at at, turned by yaw,
        /// and restores _root afterwards.
        /// </summary>
        private static void Station(Vector3 at, float yaw)
        {
            var outer = _root;
            _root = Group("Station", at, yaw);
            Slab("Desk", _trim, new Vector3(0, 0.165f, 1.3f), new Vector3(1.6f, 0.33f, 0.6f), true);
            Box("Screen", _screen, new Vector3(0, 0.55f, 1.5f), new Vector3(1.4f, 0.45f, 0.03f), false, new Vector3(15f, 0, 0));
            Chair(1f);
            _root = outer;
        }
        /// <summary>
        /// Every offset and size is multiplied by s; only the seat is solid.
        /// </summary>
        private static void Chair(float s)
        {
            Slab("ChairFoot", _trim, new Vector3(0, 0.075f * s, 0), new Vector3(0.12f, 0.15f, 0.12f) * s, false);
            Slab("ChairSeat", _seat, new Vector3(0, 0.17f * s, 0), new Vector3(0.5f, 0.06f, 0.5f) * s, true);
            Slab("ChairBack", _seat, new Vector3(0, 0.42f * s, -0.23f * s), new Vector3(0.5f, 0.5f, 0.06f) * s, false);
            foreach (float x in new[] { -0.27f, 0.27f })
                Slab("ChairArm", _trim, new Vector3(x * s, 0.28f * s, 0), new Vector3(0.05f, 0.04f, 0.4f) * s, false);
        }
        /// <summary>
        /// An empty transform under the current _root at a local point, with only a yaw. Builders
        /// parent to it once it is assigned to _root.
        /// </summary>
        private static Transform Group(string name, Vector3 at, float yaw)
        {
            var t = new GameObject(name).transform;
            t.SetParent(_root, false);
            t.localPosition = at;
            t.localRotation = Quaternion.Euler(0, yaw, 0);
            return t;
        }
        /// <summary>
        /// Slab plus a local rotation; the box collider turns with the transform.
        /// </summary>
        private static Transform Box(string name, Material m, Vector3 local, Vector3 size, bool solid, Vector3 euler)
        {
            var t = Slab(name, m, local, size, solid);
            t.localRotation = Quaternion.Euler(euler);
            return t;
        }
        /// <summary>
        /// d is the diameter and len the length along the local y axis, before euler is applied.
        /// The y scale is len * 0.5, so a solid capsule of radius 0.5 and height 2 along y comes
        /// out at radius d / 2 and height len.
        /// </summary>
        private static Transform Cyl(string name, Material m, Vector3 local, float d, float len, Vector3 euler = default, bool solid = false)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(_root, false);
            go.transform.localPosition = local;
            go.transform.localRotation = Quaternion.Euler(euler);
            go.transform.localScale = new Vector3(d, len * 0.5f, d);
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            var r = go.GetComponent<MeshRenderer>(); r.sharedMaterial = m;
            if (solid)
            {
                var cc = go.AddComponent<CapsuleCollider>();
                cc.direction = 1;
                cc.radius = 0.5f;
                cc.height = 2f;
            }
            else r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }
        private static Transform Sph(string name, Material m, Vector3 local, Vector3 size, Vector3 euler)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(_root, false);
            go.transform.localPosition = local;
            go.transform.localRotation = Quaternion.Euler(euler);
            go.transform.localScale = size;
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Sphere;
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            return go.transform;
        }
        // loose cargo: crates and drums that float in the ship
        private static void Cargo()
        {
            // The fixed seed makes the crate and drum colours the same on every build. Each side
            // gets the same layout: a stack and drums in the hangar, four stacks and drums in the
            // cargo bay, and a crate by each atrium planter.
            var rng = new System.Random(2250);
            foreach (float s in new[] { -1f, 1f })
            {
                Stack(new Vector3(s * 15.3f, -12f, -68f), 2, 2, 2, rng);
                Drums(new Vector3(s * 8f, -12f, -44.5f), 2, 3, rng);
                foreach (float z in new[] { 8.5f, 31.5f })
                    foreach (float x in new[] { 29f, 35f })
                        Stack(new Vector3(s * x, -10f, z), 2, 2, 2, rng);
                Drums(new Vector3(s * 44f, -10f, 20f), 2, 3, rng);
                // y -15.74 is 0.26 above the atrium floor at -16, so the 0.52 crate rests on it.
                Crate(new Vector3(s * 13.5f, -15.74f, 11f), 0.52f, rng);
                Crate(new Vector3(s * 13.5f, -15.74f, 29f), 0.52f, rng);
            }
        }
        /// <summary>
        /// A pallet, then an nx by nz by ny block of 0.5 crates 0.54 apart, centred on foot. The
        /// first layer's centre is 0.08 + 0.25 above foot (pallet top plus half a crate), and each
        /// further layer adds 0.51.
        /// </summary>
        private static void Stack(Vector3 foot, int nx, int nz, int ny, System.Random rng)
        {
            Slab("Pallet", _trim, foot + new Vector3(0, 0.04f, 0), new Vector3(nx * 0.54f + 0.1f, 0.08f, nz * 0.54f + 0.1f), true);
            for (int y = 0; y < ny; y++)
                for (int x = 0; x < nx; x++)
                    for (int z = 0; z < nz; z++)
                        Crate(foot + new Vector3((x - (nx - 1) * 0.5f) * 0.54f, 0.08f + 0.25f + y * 0.51f, (z - (nz - 1) * 0.5f) * 0.54f), 0.5f, rng);
        }
        /// <summary>
        /// A cube of side s with a box collider, coloured by the next random draw and then made
        /// loose with mass 120.
        /// </summary>
        private static void Crate(Vector3 at, float s, System.Random rng)
        {
            var go = Shape("Crate", SwingPrimitives.Cube, Vector3.one * s);
            go.AddComponent<BoxCollider>();
            go.transform.localPosition = at;
            go.GetComponent<MeshRenderer>().sharedMaterial = _crateMats[rng.Next(_crateMats.Length)];
            Loose(go, 120f);
        }
        /// <summary>
        /// Cylinders 0.3 across on a 0.34 grid centred on foot, raised 0.201 so they sit just above
        /// the floor. Each has a one-in-three draw for blue, else red, and a box collider around
        /// it.
        /// </summary>
        private static void Drums(Vector3 foot, int nx, int nz, System.Random rng)
        {
            for (int x = 0; x < nx; x++)
                for (int z = 0; z < nz; z++)
                {
                    var go = Shape("Drum", SwingPrimitives.Cylinder, new Vector3(0.3f, 0.2f, 0.3f));
                    go.AddComponent<BoxCollider>();
                    go.transform.localPosition = foot + new Vector3((x - (nx - 1) * 0.5f) * 0.34f, 0.201f, (z - (nz - 1) * 0.5f) * 0.34f);
                    go.GetComponent<MeshRenderer>().sharedMaterial = rng.Next(3) == 0 ? _pipeBlue : _pipeRed;
                    Loose(go, 90f);
                }
        }
        /// <summary>
        /// Sets up a free body with no gravity, light damping, interpolation and continuous dynamic
        /// collision. Adding it to _weightless at once lets FixedStep's slow sink act on it before
        /// the first zone check.
        /// </summary>
        private static void Loose(GameObject go, float mass)
        {
            var rb = go.AddComponent<Rigidbody>();
            rb.useGravity = false;
            rb.mass = mass;
            rb.linearDamping = 0.05f;
            rb.angularDamping = 0.1f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            go.AddComponent<SwingFloater>();
            _floaters.Add(rb);
            _weightless.Add(rb);
        }
        /// <summary>
        /// A bare renderer object under _root with the given mesh and scale; the callers add the
        /// collider and the position.
        /// </summary>
        private static GameObject Shape(string name, Mesh mesh, Vector3 scale)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(_root, false);
            go.transform.localScale = scale;
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            return go;
        }
        /// <summary>
        /// _zoneT is the time of the next zone check. _motorNow caches the player motor once it is
        /// found. _near keeps the result of the last check and gates FixedStep.
        /// </summary>
        private static float _zoneT;
        private static SwingPlayerMotor _motorNow;
        private static bool _near;
        public static void Step()
        {
            // Beacons are lit for the first 0.18 s of each 1.6 s cycle. While a replay runs they
            // are timed from the replay pose time, so playback shows the same blinks. They stay
            // dark while Drawn(false) hides the ship.
            bool blink = Mathf.Repeat(SwingReplay.Replaying ? SwingReplay.PoseTime : Time.time, 1.6f) < 0.18f && _drawn;
            foreach (var b in _beacons) if (b != null) b.enabled = blink;
            // the command table's holo: slowly spinning, while it is shown
            if (_holoGlobe != null) _holoGlobe.Rotate(0, 12f * Time.deltaTime, 0, Space.Self);
            StepRoomLamps();
            if (Time.time < _zoneT) return;
            // the zero-gravity zone is refreshed once a second, and only while the player is near
            _zoneT = Time.time + 1f;
            if (_hull == null) return;
            // The search repeats at every check until a motor exists; after that the found one is
            // reused.
            if (_motorNow == null) _motorNow = Object.FindFirstObjectByType<SwingPlayerMotor>();
            var motor = _motorNow;
            // The player must be within 3800 of the centre, compared squared, before any bodies
            // are scanned.
            _near = motor != null && (motor.transform.position - _centre).sqrMagnitude <= 3800f * 3800f;
            if (!_near) return;
            _inside.Clear();
            // All layers (~0), triggers ignored, within a radius of 1600 around the centre.
            int n = Physics.OverlapSphereNonAlloc(_centre, 1600f,
                _hits, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var rb = _hits[i] != null ? _hits[i].attachedRigidbody : null;
                // Kinematic bodies and the player's own body are left with their own gravity
                // setting.
                if (rb == null || rb.isKinematic || rb.GetComponent<SwingPlayerMotor>() != null) continue;
                _inside.Add(rb);
                // A body is recorded only when this class switches its gravity off, so the removal
                // below turns gravity on only for bodies made weightless here or created that way
                // by Loose.
                if (rb.useGravity) { rb.useGravity = false; _weightless.Add(rb); }
            }
            // exited/destroyed bodies drop out of the set
            _weightless.RemoveWhere(rb =>
            {
                // A destroyed body compares equal to null and is dropped without being touched.
                // Bodies still inside stay. Any other tracked body gets gravity back and leaves
                // the set.
                if (rb == null) return true;
                if (_inside.Contains(rb)) return false;
                rb.useGravity = true;
                return true;
            });
        }
        /// <summary>
        /// Runs only while the last zone check found the player near.
        /// </summary>
        public static void FixedStep()
        {
            if (!_near) return;
            // weightless bodies still sink slowly, at a fifth of normal gravity
            var f = Physics.gravity * 0.2f;
            // With a gravity of (0, -9.81, 0) the push is about 1.96 down per second squared, the
            // same for every mass.
            foreach (var rb in _weightless)
                if (rb != null && !rb.isKinematic) rb.AddForce(f, ForceMode.Acceleration);
        }
        /// <summary>
        /// Standard-shader material with colour, smoothness and metallic values. Emission is
        /// switched on only when a colour is passed; the multipliers in Build give emission values
        /// above 1.
        /// </summary>
        private static Material Mat(string name, Color c, float smooth, float metal, Color? emission = null)
        {
            var m = new Material(Shader.Find("Standard")) { name = name, color = c };
            m.SetFloat("_Glossiness", smooth); m.SetFloat("_Metallic", metal);
            if (emission.HasValue) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", emission.Value); }
            return m;
        }
        /// <summary>
        /// _drawn mirrors the last state set. _drawnR caches the renderers Drawn toggles and is
        /// filled on first use after each Build.
        /// </summary>
        private static bool _drawn = true;
        private static readonly List<Renderer> _drawnR = new List<Renderer>(4096);
        /// <summary>
        /// Ignores repeated states and calls made before Build. The cache takes renderers that are
        /// enabled at that moment and don't belong to a SwingAircraft. The fighters are left alone,
        /// and anything hidden at capture time stays hidden when the ship is shown again.
        /// </summary>
        public static void Drawn(bool on)
        {
            if (_root == null || on == _drawn) return;
            _drawn = on;
            if (_drawnR.Count == 0)
                foreach (var r in _root.GetComponentsInChildren<Renderer>(true))
                    if (r.enabled && r.GetComponentInParent<SwingAircraft>() == null)
                        _drawnR.Add(r);
            foreach (var r in _drawnR) if (r != null) r.enabled = on;
            // strips that broke before stay dark
            if (on) foreach (var rl in _roomLamps)
                    for (int k = 0; k < rl.strips.Length; k++)
                        if (rl.strips[k] != null && rl.strips[k].Broken && rl.lens[k] != null)
                            rl.lens[k].enabled = false;
        }
    }
}
