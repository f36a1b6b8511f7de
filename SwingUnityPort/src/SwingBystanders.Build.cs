using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The crowd: setting up the pool, building a body, the wardrobe and its
    /// shared materials, frontage routes, cars and props in the walkers' way, ducking and
    /// watching, and the walkers a car lane has to stop for.
    /// </summary>
    public sealed partial class SwingBystanders : MonoBehaviour
    {
        /* ------------- life cycle ------------- */

        void Awake()
        {
            Instance = this;
            // A count saved under an older count version is dropped; the field's own default
            // stands and the version is stamped.
            if (PlayerPrefs.GetInt(CountVersionPref, 0) != CountVersion)
                PlayerPrefs.SetInt(CountVersionPref, CountVersion);
            else
            {
                int saved = PlayerPrefs.GetInt(CountPref, -1);
                if (saved >= 0) activeCount = Mathf.Clamp(saved, 0, Max);
            }
            // The pool: one slot per possible walker, ids matching the slot index so net hits by
            // id find the right one.
            for (int i = _civs.Count; i < Max; i++)
            {
                _civs.Add(new Civ
                {
                    id = i, route = Array.Empty<Vector3>(),
                    // Height varies 0.9..1.06 by id, fixed per slot.
                    scale = 0.9f + Frac01(i * 0.381966f) * 0.16f,
                    spawnDelay = Frac01(i * 0.618034f) * 2f,
                });
            }
            FindPlayer();
        }

        void Start() => FindPlayer();

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        void FindPlayer()
        {
            if (_motor == null) _motor = FindAnyObjectByType<SwingPlayerMotor>();
            if (_motor != null) _playerT = _motor.transform;
        }

        /* ------------- small helpers ------------- */

        /// <summary>Fractional part, 0..1, of <paramref name="v"/>.</summary>
        static float Frac01(float v) => v - Mathf.Floor(v);

        /// <summary>A grid index within <paramref name="spread"/> cells of <paramref name="n0"/>,
        /// held inside min..max.</summary>
        static int NearCell(int n0, int min, int max, int spread)
            => Mathf.Clamp(n0 + UnityEngine.Random.Range(-spread, spread + 1), min, max);

        static Color Hex(int rgb)
            => new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);

        /// <summary>One shared material per colour and roughness.</summary>
        static Material MatFor(int rgb, float rough)
        {
            int key = (rgb & 0xFFFFFF) | (Mathf.Clamp(Mathf.RoundToInt(rough * 100f), 0, 127) << 24);
            if (_matCache.TryGetValue(key, out var m) && m) return m;
            m = new Material(Shader.Find("Standard")) { name = "Civ#" + (rgb & 0xFFFFFF).ToString("X6") };
            m.color = Hex(rgb);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 1f - rough);
            _matCache[key] = m;
            return m;
        }

        /// <summary>The crowd's shared material for a packed rgb colour; the second argument is
        /// roughness.</summary>
        public static Material CivMaterial(int rgb, float rough) => MatFor(rgb, rough);

        /// <summary>A plain mesh piece under <paramref name="parent"/>; size and offset are in
        /// source units and divided by U.</summary>
        static Transform Part(Transform parent, string name, Mesh mesh, Material mat, Vector3 sizeSource, Vector3 localSource)
        {
            var go = new GameObject(name);
            var t = go.transform;
            t.SetParent(parent, false);
            t.localPosition = localSource / U;
            t.localScale = sizeSource / U;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return t;
        }

        /// <summary>A pivot at <paramref name="jointSource"/> with a box hanging below it, so a
        /// rotation of the pivot swings the limb from its joint.</summary>
        static Transform Limb(Transform parent, string name, Material mat, Vector3 jointSource, Vector3 sizeSource)
        {
            var pivot = new GameObject(name).transform;
            pivot.SetParent(parent, false);
            pivot.localPosition = jointSource / U;
            Part(pivot, name + "Box", SwingPrimitives.Cube, mat, sizeSource, new Vector3(0f, -sizeSource.y * 0.5f, 0f));
            return pivot;
        }

        /* ------------- wardrobe ------------- */

        static uint Mix(uint h, uint salt)
        {
            h ^= salt * 0x9E3779B9u;
            h ^= h >> 16; h *= 0x7FEB352Du;
            h ^= h >> 15; h *= 0x846CA68Bu;
            h ^= h >> 16;
            return h;
        }

        /// <summary>The outfit a look number stands for. The same number always gives the same
        /// clothes; any int is a valid look.</summary>
        public static Outfit BystanderOutfit(int look)
        {
            uint h = Mix((uint)look, 1u);
            int Pick(int[] from, uint salt) => from[(int)(Mix(h, salt) % (uint)from.Length)];
            bool woman = (Mix(h, 2u) & 1u) == 1u;
            int skin = Pick(CivSkin, 3u);
            // About one in seven wears office whites: a pale shirt over dark trousers.
            bool office = Mix(h, 4u) % 7u == 0u;
            int top = office ? 0xE7EDF4 : Pick(CivTops, 5u);
            int pants = office ? CivPants[(int)(Mix(h, 6u) % 2u) * 6] : Pick(CivPants, 6u);
            // Short sleeves on about a third: the arms show skin.
            bool bareArms = !office && Mix(h, 7u) % 3u == 0u;
            return new Outfit
            {
                head = skin, hands = skin,
                chest = top, arms = bareArms ? skin : top,
                pelvis = pants, legs = pants,
                feet = Pick(CivShoes, 8u), hair = Pick(CivHair, 9u),
                woman = woman,
            };
        }

        /// <summary>The look number for a civ: pooled walkers are offset by the city's seed so each
        /// session dresses the street differently; seated bodies and ejected drivers keep the
        /// outfit id they were made with.</summary>
        static int LookFor(Civ c)
        {
            if (!_seedResolved)
            {
                _seedResolved = true;
                _citySeed = UnityEngine.Random.Range(0, StyleCount) * 97;
            }
            if (c.id >= 10000 && c.id < 20000) return c.id - 10000;
            return c.id < Max ? c.id + _citySeed : c.id;
        }

        /* ------------- the body ------------- */

        /// <summary>Build (or rebuild) a civ's body under this object: a dressed rig when one can
        /// be built, plain boxes otherwise.</summary>
        void Build(Civ c)
        {
            if (c.root) Destroy(c.root.gameObject);
            if (c.mesh != null && c.mesh.root != null) SwingFleshDummy.Clear(c.mesh.root);
            c.mesh = null;
            c.phone = null; c.flash = null;
            c.head = c.body = c.legL = c.legR = c.armL = c.armR = null;

            var go = new GameObject("Bystander" + c.id);
            c.root = go.transform;
            c.root.SetParent(transform, false);
            c.root.position = c.pos / U;
            c.root.rotation = Quaternion.Euler(0f, c.facing * Mathf.Rad2Deg, 0f);

            int look = LookFor(c);
            Outfit o = c.hasPostOutfit ? c.postOutfit : BystanderOutfit(look);
            c.woman = o.woman;
            c.gait = c.woman ? SwingBipedAnim.Gait.Woman : SwingBipedAnim.Gait.Man;
            c.mem = new SwingBipedAnim.Memory();
            c.skin = MatFor(o.head, 0.58f);
            c.shirt = MatFor(o.chest, 0.72f);
            c.trousers = MatFor(o.legs, 0.78f);

            var mesh = new SwingEnemyMesh();
            if (mesh.Build(c.root) && mesh.Rig != null)
            {
                mesh.Shape(c.woman);
                mesh.Dress(o);
                int set = SwingNpcWardrobe.PedestrianVariant(look, c.woman);
                mesh.WearPainted(set, Hex(o.head), SwingNpcWardrobe.GearFor(set));
                c.mesh = mesh;
                if (c.postDress != null) c.postDress(mesh);
                return;
            }

            // No rig: a box figure the simple-limb swing in Present can animate. Sizes are in
            // source units, about 1.75 m tall at scale 1.
            float s = c.scale;
            c.body = Part(c.root, "Body", SwingPrimitives.Cube, c.shirt,
                new Vector3(3f, 4.6f, 1.7f) * s, new Vector3(0f, 8.1f, 0f) * s);
            c.head = Part(c.root, "Head", SwingPrimitives.Sphere, c.skin,
                new Vector3(1.6f, 1.9f, 1.7f) * s, new Vector3(0f, 11.1f, 0f) * s);
            Material shoes = MatFor(o.feet, 0.6f);
            c.legL = Limb(c.root, "LegL", c.trousers, new Vector3(-0.75f, 5.8f, 0f) * s, new Vector3(1.15f, 5.8f, 1.15f) * s);
            c.legR = Limb(c.root, "LegR", c.trousers, new Vector3(0.75f, 5.8f, 0f) * s, new Vector3(1.15f, 5.8f, 1.15f) * s);
            Part(c.legL, "FootL", SwingPrimitives.Cube, shoes, new Vector3(1.2f, 0.6f, 2f) * s, new Vector3(0f, -5.8f, 0.4f) * s);
            Part(c.legR, "FootR", SwingPrimitives.Cube, shoes, new Vector3(1.2f, 0.6f, 2f) * s, new Vector3(0f, -5.8f, 0.4f) * s);
            Material sleeve = MatFor(o.arms, 0.72f);
            c.armL = Limb(c.root, "ArmL", sleeve, new Vector3(-1.95f, 10.1f, 0f) * s, new Vector3(0.9f, 4.6f, 0.9f) * s);
            c.armR = Limb(c.root, "ArmR", sleeve, new Vector3(1.95f, 10.1f, 0f) * s, new Vector3(0.9f, 4.6f, 0.9f) * s);
        }

        /* ------------- routes ------------- */

        /// <summary>A frontage loop along one block face near the player, starting out of
        /// sight.</summary>
        bool MakeRoute(Civ c)
        {
            if (!_playerT) return false;
            Vector3 s = _playerT.position * U;
            int R = SwingCityBoxes.CityRadius;
            int nx0 = Mathf.RoundToInt(s.x / SwingCityBoxes.CellX);
            int nz0 = Mathf.RoundToInt(s.z / SwingCityBoxes.CellZ);
            for (int tries = 0; tries < 16; tries++)
            {
                int gx = NearCell(nx0, -R, R, 2);
                int gz = NearCell(nz0, SwingCityBoxes.GridZMin, SwingCityBoxes.GridZMax, 2);
                float x0 = gx * SwingCityBoxes.CellX, z0 = gz * SwingCityBoxes.CellZ;
                // Each new route takes the next inset in turn, so walkers spread across the
                // sidewalk instead of sharing one line.
                float inset = Insets[_routeTurn++ % Insets.Length];
                if (_routeTurn > 1000000) _routeTurn = 0;
                float hx = SwingCityBoxes.SidewalkX * 0.5f - inset;
                float hz = SwingCityBoxes.SidewalkZ * 0.5f - inset;
                float dir = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                bool shortFrontage = UnityEngine.Random.value < 0.5f;
                Vector3[] pts = FrontageRoute(x0, z0, dir, side, shortFrontage, hx, hz);
                Vector3 start = pts[0];
                if (SwingCentralPark.IsParkWorld(start.x, start.z)) continue;
                if (SwingVan.PointBlocked(start.x, start.z, 4f)) continue;
                if (SwingSubway.BlocksWalker(start.x, start.z)) continue;
                if (!RouteClear(pts)) continue;
                if (!OutOfSight(start, 1.8f)) continue;
                c.route = pts;
                c.routeIndex = 0; c.routeActive = true; c.routeAge = 0f;
                c.crossIndex = -1; c.kerbT = 0f;
                c.pos = start;
                c.hasExit = false;
                c.idleT = 0.1f + UnityEngine.Random.value * 0.4f;
                c.facing = Mathf.Atan2(pts[1].x - start.x, pts[1].z - start.z);
                return true;
            }
            return false;
        }

        /* ------------- reactions ------------- */

        /// <summary>Drops every reaction a civ is in the middle of: aim and gun responses, renown,
        /// watching, ducking, dodging and the phone.</summary>
        static void ClearReactions(Civ c)
        {
            c.aimMode = 0; c.aimT = 0f;
            c.handsUp = 0f; c.cower = 0f; c.flinch = 0f;
            c.gunMode = 0; c.gunT = 0f;
            c.fameMode = 0; c.fameT = 0f;
            c.filmWant = 0f;
            c.watchT = 0f; c.duckT = 0f;
            c.dodgeCarT = 0f;
        }

        /// <summary>Look for cover from the alert on rings around the walker, nearest ring first,
        /// headings away from the source first. Sets the duck point when one shelters.</summary>
        void TryDuck(Civ c)
        {
            Vector3 threat = new Vector3(_alertX, c.pos.y, _alertZ);
            float away = Mathf.Atan2(c.pos.x - _alertX, c.pos.z - _alertZ);
            foreach (float ring in DuckRings)
            {
                for (int k = 0; k < 8; k++)
                {
                    // 0, +45°, -45°, +90° ... so the way away from the shot is tried first.
                    int step = (k + 1) / 2;
                    float a = away + step * (Mathf.PI / 4f) * (k % 2 == 1 ? 1f : -1f);
                    float x = c.pos.x + Mathf.Sin(a) * ring, z = c.pos.z + Mathf.Cos(a) * ring;
                    float y = SwingCityBoxes.StreetSurfaceHeightAt(x, z);
                    if (!WalkerFree(x, z, y)) continue;
                    var p = new Vector3(x, y, z);
                    if (SwingTactics.Shielded(p, new Vector3(threat.x, y, threat.z)) == 0) continue;
                    c.duckPos = p;
                    c.duckT = 2.5f + UnityEngine.Random.value * 2.5f;
                    return;
                }
            }
        }

        /// <summary>Calm again after fleeing: walk part of the way back and look at where the
        /// trouble was, keeping at least <see cref="LeftBehindM"/> from it.</summary>
        void BeginWatch(Civ c)
        {
            if (c.posted) return;
            Vector3 to = c.watchAt - c.pos;
            to.y = 0f;
            float d = to.magnitude;
            // Too far off to bother, or standing right on it: carry on.
            if (d > 260f || d < 1f) { c.watchT = 0f; return; }
            float keep = Mathf.Max(LeftBehindM, d * (0.55f + 0.35f * UnityEngine.Random.value));
            Vector3 spot = c.watchAt - to / d * Mathf.Min(keep, d);
            spot.y = SwingCityBoxes.StreetSurfaceHeightAt(spot.x, spot.z);
            c.watchPos = WalkerFree(spot.x, spot.z, spot.y) ? spot : c.pos;
            c.watchT = 4f + UnityEngine.Random.value * 5f;
            c.lookT = Mathf.Max(c.lookT, 1f);
        }

        /* ------------- cars and props in the way ------------- */

        /// <summary>True when (x, z) lies inside a nearby traffic car's footprint, padded by a
        /// walker's radius.</summary>
        static bool CrowdCarAt(float x, float z)
        {
            for (int i = 0; i < _crowdCars.Count; i++)
            {
                Transform t = _crowdCars[i];
                if (t == null) continue;
                Vector3 w = t.position * U;
                float dx = x - w.x, dz = z - w.z;
                Vector2 half = _crowdCarHalf[i];
                float reach = half.x + half.y + 1.6f;
                if (dx * dx + dz * dz > reach * reach) continue;
                Vector3 f = t.forward;
                float fl = Mathf.Sqrt(f.x * f.x + f.z * f.z);
                float fx = fl > 1e-4f ? f.x / fl : 0f, fz = fl > 1e-4f ? f.z / fl : 1f;
                float along = dx * fx + dz * fz;
                float across = dx * fz - dz * fx;
                if (Mathf.Abs(along) < half.y + 1.6f && Mathf.Abs(across) < half.x + 1.6f) return true;
            }
            return false;
        }

        /// <summary>True when (x, z) lies within a street prop's radius plus a walker's.</summary>
        static bool PropAt(float x, float z)
        {
            for (int i = 0; i < _props.Count; i++)
            {
                var p = _props[i];
                float dx = x - p.x, dz = z - p.z, rr = p.r + 1.6f;
                if (dx * dx + dz * dz < rr * rr) return true;
            }
            return false;
        }

        /// <summary>Once a frame: the street props within range of the player, with their
        /// velocity and mass.</summary>
        void RefreshProps()
        {
            _props.Clear();
            if (!_playerT) return;
            Vector3 pl = _playerT.position * U;
            float r2 = CrowdCarRange * CrowdCarRange;
            var all = SwingStreetProp.All;
            for (int i = 0; i < all.Count; i++)
            {
                var sp = all[i];
                if (sp == null || !sp.enabled || !sp.gameObject.activeInHierarchy) continue;
                Vector3 pos = sp.transform.position;
                // A prop that fell out of the level is not in anyone's way.
                if (pos.y < SwingStreetProp.FloorY + 1f) continue;
                Vector3 w = pos * U;
                float dx = w.x - pl.x, dz = w.z - pl.z;
                if (dx * dx + dz * dz >= r2) continue;
                Rigidbody body = sp.body;
                Vector3 v = body != null && !body.isKinematic ? body.linearVelocity * U : Vector3.zero;
                _props.Add(new PropInfo
                {
                    x = w.x, z = w.z, r = sp.radius * U,
                    vx = v.x, vz = v.z, speed = Mathf.Sqrt(v.x * v.x + v.z * v.z),
                    // A prop without a body counts as immovable.
                    mass = body != null ? body.mass : 1000f,
                    prop = sp,
                });
            }
        }

        /// <summary>A prop rolling at the walker starts a sideways hop (true: the step is taken);
        /// a standing prop ahead bends the heading around it.</summary>
        bool PropSteer(Civ c, ref float dx, ref float dz, bool running)
        {
            for (int i = 0; i < _props.Count; i++)
            {
                var p = _props[i];
                // Slower than about 1.8 m/s it is not coming at anyone.
                if (p.speed < 12f) continue;
                float rx = c.pos.x - p.x, rz = c.pos.z - p.z;
                float t = (rx * p.vx + rz * p.vz) / (p.speed * p.speed);
                if (t <= 0f || t > 1f) continue;
                float ux = p.vx / p.speed, uz = p.vz / p.speed;
                float lat = -rx * uz + rz * ux;
                if (Mathf.Abs(lat) > p.r + CivShoulder + 2f) continue;
                float side = lat >= 0f ? 1f : -1f;
                float sx = -uz * side, sz = ux * side;
                if (!WalkerFree(c.pos.x + sx * 8f, c.pos.z + sz * 8f, c.pos.y)
                    && WalkerFree(c.pos.x - sx * 8f, c.pos.z - sz * 8f, c.pos.y))
                { sx = -sx; sz = -sz; }
                c.dodgeX = sx; c.dodgeZ = sz;
                c.dodgeCarT = 0.45f;
                c.lookT = Mathf.Max(c.lookT, 1f);
                return true;
            }
            float look = running ? 20f : 14f;
            bool bent = false;
            for (int i = 0; i < _props.Count; i++)
            {
                var p = _props[i];
                float ox = p.x - c.pos.x, oz = p.z - c.pos.z;
                float along = ox * dx + oz * dz;
                if (along <= 0f || along > look) continue;
                // lat > 0: the prop is on the walker's right (the normal (dz, -dx)).
                float lat = ox * dz - oz * dx;
                float need = p.r + 2.6f;
                if (Mathf.Abs(lat) >= need) continue;
                float push = (need - Mathf.Abs(lat)) / need * (1f - along / look);
                float sgn = lat >= 0f ? -1f : 1f;
                float nx = dz * sgn * push, nz = -dx * sgn * push;
                dx += nx; dz += nz;
                bent = true;
            }
            if (bent)
            {
                float m = Mathf.Sqrt(dx * dx + dz * dz);
                if (m > 1e-4f) { dx /= m; dz /= m; }
            }
            return false;
        }

        /// <summary>Keep clear of other walkers ahead and beside: each within three shoulders
        /// pushes the heading away, more for a calm walker than a runner.</summary>
        void CrowdSteer(Civ c, ref float dx, ref float dz, bool running)
        {
            float reach = CivShoulder * 3f;
            float rx = 0f, rz = 0f;
            for (int i = 0; i < _civs.Count; i++)
            {
                Civ o = _civs[i];
                if (o == c || !o.routeActive || o.state != "stand" || o.root == null || !o.root.gameObject.activeSelf) continue;
                float ox = c.pos.x - o.pos.x, oz = c.pos.z - o.pos.z;
                if (Mathf.Abs(ox) > reach || Mathf.Abs(oz) > reach) continue;
                float d2 = ox * ox + oz * oz;
                if (d2 >= reach * reach || d2 < 1e-6f) continue;
                // Someone behind is theirs to avoid.
                if (-(ox * dx + oz * dz) < -CivShoulder) continue;
                float d = Mathf.Sqrt(d2);
                float w = (reach - d) / reach;
                rx += ox / d * w; rz += oz / d * w;
            }
            if (rx == 0f && rz == 0f) return;
            float k = running ? 0.5f : 0.8f;
            dx += rx * k; dz += rz * k;
            float m = Mathf.Sqrt(dx * dx + dz * dz);
            if (m > 1e-4f) { dx /= m; dz /= m; }
        }

        /// <summary>A blocked walker shoves the light props just ahead (up to
        /// <see cref="BumpMaxKg"/>); a runner knocks them hard.</summary>
        void BumpProps(Civ c, float dx, float dz, bool running)
        {
            float now = Time.time;
            float ax = c.pos.x + dx * 2f, az = c.pos.z + dz * 2f;
            for (int i = 0; i < _props.Count; i++)
            {
                var p = _props[i];
                if (p.prop == null || p.mass > BumpMaxKg) continue;
                float ox = p.x - ax, oz = p.z - az, rr = p.r + 2.6f;
                if (ox * ox + oz * oz > rr * rr) continue;
                // One bump per prop every half second.
                if (now - p.prop.walkerBumpAt < 0.5f) continue;
                p.prop.walkerBumpAt = now;
                // A walk pushes at about 1 m/s, a run at about 2.5 m/s, times the prop's mass.
                float v = running ? 2.5f : 1f;
                Vector3 at = p.prop.transform.position + Vector3.up * 0.4f;
                p.prop.Knock(new Vector3(dx, 0.1f, dz) * (v * p.mass), at, running);
            }
        }

        /// <summary>Shrink a traffic car's gap to the nearest walker standing in its lane ahead
        /// (source units along the lane).</summary>
        public static float WalkerGapForLane(SwingTraffic.Car c, float gap)
        {
            var self = Instance;
            if (self == null || c == null) return gap;
            // Same half width and one-car-length behind cut as the street props use.
            const float carHalfW = 8.96f;
            for (int i = 0; i < self._civs.Count; i++)
            {
                Civ w = self._civs[i];
                if (!w.routeActive || w.seated || w.carried || w.root == null || !w.root.gameObject.activeSelf) continue;
                float across = c.alongZ ? w.pos.x : w.pos.z;
                if (Mathf.Abs(across - c.lane) > carHalfW + CivShoulder) continue;
                float along = c.alongZ ? w.pos.z : w.pos.x;
                float ahead = (along - c.pos) * c.dir - c.NoseReach - CivShoulder;
                if (ahead > -43.68f && ahead < gap) gap = ahead;
            }
            return gap;
        }
    }
}
