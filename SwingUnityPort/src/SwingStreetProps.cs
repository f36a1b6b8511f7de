/*
 * Keeps a flat list of placement recipes for small street props and streams them in and out around
 * the player. RootFor must be called first for a city, since it wipes all recipes and live state
 * when the city changes; ScatterForCell, PlaceSidewalk and PlaceFurniture then fill the list.
 * Stream, called with the player position, rescans distances every quarter second, queues nearby
 * recipes and tears down distant ones, then builds a few queued recipes per call under the shared
 * root. Slots in _live line up index for index with _recipes. ResolveDrivenCar and
 * NarrowGapForLane read props from SwingStreetProp.All so that cars react to them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public static class SwingStreetProps
    {
        /// <summary>
        /// Scale between recipe coordinates and the coordinates used by OutOfSight,
        /// StreetSurfaceHeightAt, car positions and the snapshot. Recipe values are multiplied by
        /// it going out and divided by it coming back.
        /// </summary>
        const float U = 6.76f;
        /// <summary>
        /// Number of slots with a built holder. Build raises it, each teardown lowers it, and
        /// ResetAll and RootFor set it to zero.
        /// </summary>
        static int _liveCount;
        /// <summary>
        /// Time.time at which Stream next rescans distances. Setting it to 0 forces a rescan on the
        /// next call.
        /// </summary>
        static float _nextTick;
        static bool _logged;
        /// <summary>
        /// Stream compares against squared literals of these same five values rather than these
        /// constants, so editing one means editing both.
        /// </summary>
        public const float SpawnRadius = 170f;
        public const float DespawnRadius = 200f;
        public const float QuietRadius = 130f;
        public const float ForceRadius = 40f;
        public const float GoneRadius = 260f;
        public const int SpawnPerFrame = 6;
        public static int RecipeCount => _recipes.Count;
        public static int LiveCount => _liveCount;
        static int _sidewalkCount;
        /// <summary>
        /// Furniture recipes use these four radii, together with ForceRadius, in StreamFurniture
        /// instead of the street-prop radii.
        /// </summary>
        public const float FurnitureSpawn = 100f;
        public const float FurnitureQuiet = 80f;
        public const float FurnitureDespawn = 120f;
        public const float FurnitureGone = 160f;

        /// <summary>
        /// Set by Suspend and cleared only by RootFor. While it is set, Stream returns at once.
        /// </summary>
        static bool _suspended;
        
        /// <summary>
        /// Shared materials, created together by Mats the first time anything is built and reused
        /// by every prop.
        /// </summary>
        static Material _steel, _greenCan, _lid, _dumpster, _dumpLid, _news, _mail;
        
        static Material _cone, _coneBand, _meter, _hydrant, _hatch, _tyre;
        /// <summary>
        /// Kind of recipe. Sidewalk and Furniture are built by other classes from the recipe's side
        /// value; the rest are built by the builders below.
        /// </summary>
        enum Piece
        {
            TrashCan,
            Dumpster,
            NewsBox,
            MailBox,
            Cone,
            Meter,
            Hydrant,
            Steam,
            Sidewalk,
            Furniture
        }
        /// <summary>
        /// One placement: position in recipe units, yaw in degrees, and side, which carries the
        /// spot or id handed to the sidewalk or furniture builders.
        /// </summary>
        struct Recipe
        {
            public Piece piece;
            public Vector3 pos;
            public float yaw;
            public bool flag;
            public int side;
        }
        /// <summary>
        /// Recipes are removed only by RootFor, so indices stay stable and double as slot indices.
        /// </summary>
        static readonly List<Recipe> _recipes = new List<Recipe>(4096);
        /// <summary>
        /// Live state for the recipe at the same index. holder is null while unbuilt. parts holds
        /// the SwingStreetProp components found under it, or null when there are none. queued stops
        /// the same index from being enqueued twice.
        /// </summary>
        struct Slot
        {
            public Transform holder;
            public SwingStreetProp[] parts;
            public bool queued;
        }
        static Slot[] _live = new Slot[0];
        /// <summary>
        /// Recipe indices waiting to be built; Stream dequeues a few per call.
        /// </summary>
        static readonly Queue<int> _pending = new Queue<int>(256);
        public const float OverRoof = 2.2f;

        /// <summary>
        /// Appends a street-prop recipe; its side stays 0.
        /// </summary>
        static void Place(Piece piece, Vector3 pos, float yaw = 0f, bool flag = false)
        {
            _recipes.Add(new Recipe { piece = piece, pos = pos, yaw = yaw, flag = flag });
        }

        /// <summary>
        /// Adds a recipe that SwingSidewalkProps.BuildLive later builds from spot, and counts it
        /// for the one-time log line.
        /// </summary>
        public static void PlaceSidewalk(int spot, Vector3 pos, float yawDeg)
        {
            _recipes.Add(new Recipe { piece = Piece.Sidewalk, pos = pos, yaw = yawDeg, side = spot });
            _sidewalkCount++;
        }

        /// <summary>
        /// Adds a recipe that SwingStreetFurniture.BuildLive builds from id; yaw stays 0.
        /// </summary>
        public static void PlaceFurniture(int id, Vector3 pos)
        {
            _recipes.Add(new Recipe { piece = Piece.Furniture, pos = pos, side = id });
        }

        /// <summary>
        /// Spawn and teardown test for one furniture recipe. It follows Stream's rules but with the
        /// smaller Furniture radii; d2 is the squared horizontal distance to the player.
        /// </summary>
        static void StreamFurniture(int i, float d2)
        {
            if (_live[i].holder == null)
            {
                // Within 100, the recipe is queued if it is closer than 40, farther than 80, or
                // out of sight. Between 40 and 80 it appears only when unseen: at 60 (d2 = 3600)
                // it waits for OutOfSight.
                if (d2 < FurnitureSpawn * FurnitureSpawn && !_live[i].queued
                    && (d2 < ForceRadius * ForceRadius || d2 > FurnitureQuiet * FurnitureQuiet
                        || SwingBystanders.OutOfSight(_recipes[i].pos * U, 1.2f)))
                {
                    _live[i].queued = true;
                    _pending.Enqueue(i);
                }
            }
            else if (d2 > FurnitureDespawn * FurnitureDespawn
                && (d2 > FurnitureGone * FurnitureGone
                    || SwingBystanders.OutOfSight(_recipes[i].pos * U, 1.2f)))
            {
                // Teardown past 120 also needs the recipe to be past 160 or out of sight, every
                // moving body to be asleep or kinematic, and no disturbed part kept by
                // SwingPieces.Stay.
                if (AtRest(_live[i].parts) && !StaysAsLeft(_live[i].parts))
                {
                    Object.Destroy(_live[i].holder.gameObject);
                    // Removing the live copy turns this furniture's far representation back on.
                    SwingStreetFurniture.ShowFar(_recipes[i].side, true);
                    _live[i].holder = null;
                    _live[i].parts = null;
                    _liveCount--;
                }
            }
        }

        /// <summary>
        /// Tests recipe positions, not where live props have since moved, against a horizontal
        /// radius. Sidewalk and furniture recipes are skipped here, and the result falls back to
        /// SwingStreetFurniture.Blocks. Cost is linear in the recipe count.
        /// </summary>
        public static bool AnyRecipeWithin(Vector3 pos, float radiusM)
        {
            float r2 = radiusM * radiusM;
            for (int i = 0; i < _recipes.Count; i++)
            {
                Piece p = _recipes[i].piece;
                if (p == Piece.Sidewalk || p == Piece.Furniture) continue;
                float dx = _recipes[i].pos.x - pos.x;
                float dz = _recipes[i].pos.z - pos.z;
                if (dx * dx + dz * dz < r2) return true;
            }
            return SwingStreetFurniture.Blocks(pos, radiusM);
        }
        
        /// <summary>
        /// Fills into with enabled live parts whose current position lies within radiusM
        /// horizontally, and returns how many were added. into is cleared first.
        /// </summary>
        public static int LiveNear(Vector3 at, float radiusM, List<SwingStreetProp> into)
        {
            into.Clear();
            float r2 = radiusM * radiusM;
            // Covers the case where _live has not yet been grown to the recipe count.
            int n = Mathf.Min(_recipes.Count, _live.Length);
            for (int i = 0; i < n; i++)
            {
                if (_live[i].holder == null || _live[i].parts == null) continue;
                float dx = _recipes[i].pos.x - at.x, dz = _recipes[i].pos.z - at.z;
                // Coarse cut on the recipe spot with 30 units of slack, since parts may have been
                // knocked away from where they were placed. The exact test then uses each part's
                // own position.
                if (dx * dx + dz * dz > (radiusM + 30f) * (radiusM + 30f)) continue;
                foreach (var p in _live[i].parts)
                {
                    if (p == null || !p.enabled) continue;
                    Vector3 w = p.transform.position;
                    if ((w.x - at.x) * (w.x - at.x) + (w.z - at.z) * (w.z - at.z) <= r2)
                        into.Add(p);
                }
            }
            return into.Count;
        }
        /// <summary>
        /// Hides the root and freezes streaming. Live props stay built, and only RootFor undoes
        /// this.
        /// </summary>
        public static void Suspend()
        {
            _suspended = true;
            if (_root != null) _root.gameObject.SetActive(false);
        }
        /// <summary>
        /// Each call runs in this order: settle the sidewalk and furniture helpers, stream
        /// rooftops, grow _live to match the recipes, rescan distances at most every 0.25 s, then
        /// build up to six queued recipes.
        /// </summary>
        public static void Stream(Vector3 playerPos)
        {
            if (_suspended || _root == null || _recipes.Count == 0) return;
            SwingStreetFurniture.Settle();
            SwingSidewalkProps.Settle();
            SwingRooftops.Stream(playerPos);
            // Array.Resize keeps existing slots, so recipes added after streaming began simply get
            // empty slots.
            if (_live.Length != _recipes.Count)
                System.Array.Resize(ref _live, _recipes.Count);
            if (!_logged)
            {
                _logged = true;
                Debug.Log($"[SWING] street props · {_recipes.Count} placed across {_cellCount} blocks · " +
                          $"live only within {SpawnRadius:0} m of the player, released past {DespawnRadius:0} m · " +
                          $"of them the pavement's {_sidewalkCount} free-standing carts, bins and banners ({SwingSidewalkProps.SetInCount} stood in a pad), " +
                          $"{SwingSidewalkProps.BuiltInCount} built into something solid left merged");
            }
            if (Time.time >= _nextTick)
            {
                _nextTick = Time.time + 0.25f;
                // Squared spawn 170, quiet 130, despawn 200, force 40 and gone 260. Spawning stops
                // at 170 but teardown starts only past 200, so a prop near one edge does not
                // flicker in and out.
                const float spawn = 170f * 170f, quiet = 130f * 130f,
                            despawn = 200f * 200f, force = 40f * 40f,
                            gone = 260f * 260f;
                for (int i = 0; i < _recipes.Count; i++)
                {
                    float dx = _recipes[i].pos.x - playerPos.x;
                    float dz = _recipes[i].pos.z - playerPos.z;
                    float d2 = dx * dx + dz * dz;
                    if (_recipes[i].piece == Piece.Furniture)
                    {
                        StreamFurniture(i, d2);
                        continue;
                    }
                    if (_live[i].holder == null)
                    {
                        // Inside 40 and from 130 to 170 a recipe is always queued; from 40 to 130
                        // only while OutOfSight says its spot is unseen. Example: at 150, d2 =
                        // 22500 is under 28900 and over 16900, so it is queued at once.
                        if (d2 < spawn && !_live[i].queued
                            && (d2 < force || d2 > quiet
                                || SwingBystanders.OutOfSight(_recipes[i].pos * U, 1.2f)))
                        {
                            _live[i].queued = true;
                            _pending.Enqueue(i);
                        }
                        continue;
                    }
                    // A live prop within 200 is always kept.
                    if (d2 <= despawn) continue;
                    // Between 200 and 260 a prop is kept while still in sight; past 260 sight no
                    // longer matters.
                    if (d2 <= gone && !SwingBystanders.OutOfSight(_recipes[i].pos * U, 1.2f))
                        continue;
                    // Bodies that are still moving keep the prop alive. Holders without parts,
                    // such as steam, count as at rest.
                    if (!AtRest(_live[i].parts)) continue;
                    // With SwingPieces.Stay on, a disturbed or destroyed part keeps the whole
                    // holder.
                    if (StaysAsLeft(_live[i].parts)) continue;
                    Object.Destroy(_live[i].holder.gameObject);
                    // Sidewalk pieces get their far representation shown again when the live copy
                    // goes.
                    if (_recipes[i].piece == Piece.Sidewalk)
                        SwingSidewalkProps.ShowFar(_recipes[i].side, true);
                    _live[i].holder = null;
                    _live[i].parts = null;
                    _liveCount--;
                }
            }
            // Build budget for this call; the post-decrement test lets exactly six plain builds
            // through.
            int budget = 6;
            while (budget-- > 0 && _pending.Count > 0)
            {
                int idx = _pending.Dequeue();
                if (idx >= _live.Length) continue;
                // queued is cleared before the holder check, so an index that was already built
                // can still be enqueued again later.
                _live[idx].queued = false;
                if (_live[idx].holder != null) continue;
                Build(idx);

                // Furniture costs its Weight in builds. Example: with weight 4, the budget goes
                // from 5 to 2, so only two more builds fit after it.
                if (_recipes[idx].piece == Piece.Furniture)
                    budget -= SwingStreetFurniture.Weight(_recipes[idx].side) - 1;
            }
        }
        /// <summary>
        /// Destroys every built prop but keeps the recipes, and shows far representations again for
        /// sidewalk and furniture pieces. It clears the queue and zeroes the tick so the next
        /// Stream rebuilds what is near, and returns how many holders were destroyed.
        /// </summary>
        public static int ResetAll()
        {
            int n = 0;
            for (int i = 0; i < _live.Length; i++)
            {
                if (_live[i].holder != null)
                {
                    Object.Destroy(_live[i].holder.gameObject);
                    if (i < _recipes.Count && _recipes[i].piece == Piece.Sidewalk)
                        SwingSidewalkProps.ShowFar(_recipes[i].side, true);
                    else if (i < _recipes.Count && _recipes[i].piece == Piece.Furniture)
                        SwingStreetFurniture.ShowFar(_recipes[i].side, true);
                    n++;
                }
                _live[i].holder = null;
                _live[i].parts = null;
                _live[i].queued = false;
            }
            _pending.Clear();
            _liveCount = 0;
            _nextTick = 0f;
            SwingHydrantWater.ClearAll();
            return n;
        }
        /// <summary>
        /// True only when SwingPieces.Stay is on and some part is gone or reports Disturbed; a
        /// destroyed part counts as disturbed.
        /// </summary>
        static bool StaysAsLeft(SwingStreetProp[] parts)
        {
            if (!SwingPieces.Stay || parts == null) return false;
            foreach (var p in parts)
                if (p == null || p.Disturbed) return true;
            return false;
        }

        /// <summary>
        /// At rest means every part with a body is kinematic or sleeping. Null parts and null
        /// bodies are ignored, and a null array counts as at rest.
        /// </summary>
        static bool AtRest(SwingStreetProp[] parts)
        {
            if (parts == null) return true;
            foreach (var p in parts)
            {
                if (p == null || p.body == null) continue;
                if (!p.body.isKinematic && !p.body.IsSleeping()) return false;
            }
            return true;
        }
        /// <summary>
        /// Builds recipe i under a holder named Prop followed by the index, then records every
        /// SwingStreetProp beneath it. A trash can yields two: the can and its separate lid.
        /// </summary>
        static void Build(int i)
        {
            Mats();
            Recipe r = _recipes[i];
            var holder = new GameObject("Prop" + i).transform;
            holder.SetParent(_root, false);
            switch (r.piece)
            {
                case Piece.TrashCan: TrashCan(holder, r.pos, r.yaw); break;
                case Piece.Dumpster: Dumpster(holder, r.pos, r.yaw); break;
                case Piece.NewsBox: NewsBox(holder, r.pos, r.yaw); break;
                case Piece.MailBox: MailBox(holder, r.pos, r.yaw); break;
                case Piece.Cone: Cone(holder, r.pos); break;
                case Piece.Meter: Meter(holder, r.pos, r.yaw); break;
                case Piece.Hydrant: Hydrant(holder, r.pos, r.yaw); break;
                case Piece.Steam: Steam(holder, r.pos); break;
                case Piece.Sidewalk: SwingSidewalkProps.BuildLive(holder, r.side); break;
                case Piece.Furniture: SwingStreetFurniture.BuildLive(holder, r.side); break;
            }
            var parts = holder.GetComponentsInChildren<SwingStreetProp>();
            _live[i].holder = holder;
            _live[i].parts = parts.Length > 0 ? parts : null;
            _liveCount++;
        }
        /// <summary>
        /// Makes a Standard-shader material from a packed 0xRRGGBB colour, so 0xFF8000 gives (1,
        /// 0.5, 0). Glossiness is one minus rough, so rough 0.7 gives 0.3.
        /// </summary>
        static Material Mat(string n, int rgb, float rough, float metal)
        {
            var m = new Material(Shader.Find("Standard")) { name = n };
            m.color = new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
            m.SetFloat("_Glossiness", 1f - rough);
            m.SetFloat("_Metallic", metal);
            return m;
        }
        /// <summary>
        /// Creates all shared materials once. _steel serves as the created flag, so if it has been
        /// destroyed the whole set is made again.
        /// </summary>
        static void Mats()
        {
            if (_steel) return;
            _steel = Mat("PropSteel", 0x8D9399, 0.45f, 0.7f);
            _greenCan = Mat("PropCan", 0x3F5A3A, 0.7f, 0.1f);
            _lid = Mat("PropLid", 0x2E2F30, 0.6f, 0.2f);
            _dumpster = Mat("PropDumpster", 0x2F5B3D, 0.75f, 0.15f);
            _dumpLid = Mat("PropDumpLid", 0x1F1F1F, 0.8f, 0.05f);
            _news = Mat("PropNews", 0x1C4F8C, 0.5f, 0.3f);
            _mail = Mat("PropMail", 0x24478C, 0.45f, 0.35f);
            _cone = Mat("PropCone", 0xF26A1B, 0.7f, 0f);
            _coneBand = Mat("PropConeBand", 0xF4F4F0, 0.5f, 0f);
            _meter = Mat("PropMeter", 0x5C6166, 0.4f, 0.6f);
            _hydrant = Mat("PropHydrant", 0xC8342B, 0.5f, 0.2f);
            _hatch = Mat("PropHatch", 0x1A1A1A, 0.5f, 0f);
            // Hatch is the only emissive material; PullNight drives its emission colour.
            _hatch.EnableKeyword("_EMISSION");
            _tyre = Mat("PropTyre", 0x141516, 0.95f, 0f);
        }
        /// <summary>
        /// Lights the hatch material, used by the news box window and mailbox slot, with a warm
        /// tint scaled by 0.9 times night clamped to 0..1; night 0.5 gives 0.45. Does nothing
        /// before Mats has run.
        /// </summary>
        public static void PullNight(float night)
        {
            if (_hatch) _hatch.SetColor("_EmissionColor",
                new Color(1f, .85f, .6f) * (0.9f * Mathf.Clamp01(night)));
        }
        
        /// <summary>
        /// Child cube scaled to size at a local offset, with an optional yaw. collide adds a
        /// BoxCollider; otherwise the piece is only visual.
        /// </summary>
        static Transform Box(Transform p, string n, Material m, Vector3 size, Vector3 local,
                              float yawDeg = 0f, bool collide = true)
        {
            var g = collide
                ? new GameObject(n, typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider))
                : new GameObject(n, typeof(MeshFilter), typeof(MeshRenderer));
            g.transform.SetParent(p, false);
            g.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            g.GetComponent<MeshRenderer>().sharedMaterial = m;
            g.transform.localPosition = local;
            g.transform.localRotation = Quaternion.Euler(0f, yawDeg, 0f);
            g.transform.localScale = size;
            return g.transform;
        }
        /// <summary>
        /// Child cylinder. The scale (2r, h/2, 2r) gives the stated radius and height for a mesh
        /// one unit across and two units tall. collide adds a CapsuleCollider.
        /// </summary>
        static Transform Cyl(Transform p, string n, Material m, float radius, float h,
                              Vector3 local, bool collide = true)
        {
            var g = collide
                ? new GameObject(n, typeof(MeshFilter), typeof(MeshRenderer), typeof(CapsuleCollider))
                : new GameObject(n, typeof(MeshFilter), typeof(MeshRenderer));
            g.transform.SetParent(p, false);
            g.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            g.GetComponent<MeshRenderer>().sharedMaterial = m;
            g.transform.localPosition = local;
            g.transform.localScale = new Vector3(radius * 2f, h * 0.5f, radius * 2f);
            return g.transform;
        }
        
        /// <summary>
        /// Creates one prop root at a world position and yaw under parent, and returns the added
        /// SwingStreetProp that the builders hang pieces on and configure.
        /// </summary>
        static SwingStreetProp Root(Transform parent, string n, Vector3 pos, float yawDeg)
        {
            var g = new GameObject(n);
            g.transform.SetParent(parent, false);
            g.transform.position = pos;
            g.transform.rotation = Quaternion.Euler(0f, yawDeg, 0f);
            return g.AddComponent<SwingStreetProp>();
        }
        static void Lit(SwingStreetProp p)
        {
            SwingDynamicLightProbe.Attach(p.gameObject, 0.5f, 12);
        }
        
        
        
        /// <summary>
        /// Public entry for building a single trash can outside streaming; it makes sure the
        /// materials exist first.
        /// </summary>
        public static void TrashCanAt(Transform parent, Vector3 pos, float yaw)
        {
            Mats();
            TrashCan(parent, pos, yaw);
        }
        /// <summary>
        /// Can and lid are two separate roots under parent, so the lid can come off on its own. The
        /// lid starts just above the 0.95-tall can.
        /// </summary>
        static void TrashCan(Transform parent, Vector3 pos, float yaw)
        {
            var root = Root(parent, "TrashCan", pos, yaw);
            Cyl(root.transform, "Can", _greenCan, 0.30f, 0.95f, new Vector3(0f, 0.475f, 0f));
            Box(root.transform, "Band", _steel, new Vector3(0.66f, 0.06f, 0.66f), new Vector3(0f, 0.70f, 0f), collide: false);
            root.Configure(SwingStreetProp.Kind.TrashCan, 18f, 0.35f, false);
            Lit(root);
            var lid = Root(parent, "TrashLid", pos + Vector3.up * (0.95f + 0.04f), yaw);
            Cyl(lid.transform, "Lid", _lid, 0.33f, 0.08f, Vector3.zero);
            Box(lid.transform, "Knob", _lid, new Vector3(0.1f, 0.08f, 0.1f), new Vector3(0f, 0.08f, 0f), collide: false);
            lid.Configure(SwingStreetProp.Kind.Lid, 1.5f, 0.35f, false);
            Lit(lid);
        }
        /// <summary>
        /// Only the body collides; the lid, the rail and the four wheels from the two-by-two loop
        /// are visual only.
        /// </summary>
        static void Dumpster(Transform parent, Vector3 pos, float yaw)
        {
            var root = Root(parent, "Dumpster", pos, yaw);
            Box(root.transform, "Body", _dumpster, new Vector3(1.90f, 1.25f, 1.15f), new Vector3(0f, 0.72f, 0f));
            Box(root.transform, "Lid", _dumpLid, new Vector3(1.95f, 0.08f, 1.20f), new Vector3(0f, 1.38f, 0f), collide: false);
            Box(root.transform, "Rail", _steel, new Vector3(1.95f, 0.05f, 0.05f), new Vector3(0f, 0.95f, 0.6f), collide: false);
            foreach (float wx in new[] { -0.75f, 0.75f })
                foreach (float wz in new[] { -0.42f, 0.42f })
                    Cyl(root.transform, "Wheel", _tyre, 0.08f, 0.06f, new Vector3(wx, 0.08f, wz), collide: false);
            root.Configure(SwingStreetProp.Kind.Dumpster, 320f, 1.1f, false);
            Lit(root);
        }
        static void NewsBox(Transform parent, Vector3 pos, float yaw)
        {
            var root = Root(parent, "NewsBox", pos, yaw);
            Box(root.transform, "Body", _news, new Vector3(0.5f, 1.15f, 0.45f), new Vector3(0f, 0.575f, 0f));
            Box(root.transform, "Window", _hatch, new Vector3(0.4f, 0.35f, 0.02f), new Vector3(0f, 0.85f, -0.235f), collide: false);
            root.Configure(SwingStreetProp.Kind.NewsBox, 35f, 0.4f, false);
            Lit(root);
        }
        static void MailBox(Transform parent, Vector3 pos, float yaw)
        {
            var root = Root(parent, "MailBox", pos, yaw);
            Box(root.transform, "Body", _mail, new Vector3(0.6f, 0.9f, 0.55f), new Vector3(0f, 0.75f, 0f));
            Box(root.transform, "Legs", _mail, new Vector3(0.5f, 0.30f, 0.45f), new Vector3(0f, 0.15f, 0f), collide: false);
            Box(root.transform, "Slot", _hatch, new Vector3(0.4f, 0.05f, 0.02f), new Vector3(0f, 1.05f, -0.28f), collide: false);
            root.Configure(SwingStreetProp.Kind.MailBox, 110f, 0.45f, false);
            Lit(root);
        }
        
        /// <summary>
        /// Takes no yaw, since the cone is round.
        /// </summary>
        static void Cone(Transform parent, Vector3 pos)
        {
            var root = Root(parent, "Cone", pos, 0f);
            Box(root.transform, "Base", _cone, new Vector3(0.36f, 0.04f, 0.36f), new Vector3(0f, 0.02f, 0f));
            Cyl(root.transform, "Body", _cone, 0.11f, 0.62f, new Vector3(0f, 0.35f, 0f));
            Cyl(root.transform, "Band", _coneBand, 0.115f, 0.10f, new Vector3(0f, 0.42f, 0f), collide: false);
            root.Configure(SwingStreetProp.Kind.Cone, 3f, 0.2f, false);
            Lit(root);
        }
        static void Meter(Transform parent, Vector3 pos, float yaw)
        {
            var root = Root(parent, "ParkingMeter", pos, yaw);
            Cyl(root.transform, "Post", _steel, 0.035f, 1.10f, new Vector3(0f, 0.55f, 0f));
            Box(root.transform, "Head", _meter, new Vector3(0.16f, 0.30f, 0.12f), new Vector3(0f, 1.25f, 0f));
            root.Configure(SwingStreetProp.Kind.Meter, 25f, 0.15f, true);
            Lit(root);
        }
        static void Hydrant(Transform parent, Vector3 pos, float yaw)
        {
            var root = Root(parent, "Hydrant", pos, yaw);
            Cyl(root.transform, "Barrel", _hydrant, 0.13f, 0.60f, new Vector3(0f, 0.30f, 0f));
            Cyl(root.transform, "Cap", _hydrant, 0.10f, 0.14f, new Vector3(0f, 0.66f, 0f), collide: false);
            Box(root.transform, "NozzleL", _hydrant, new Vector3(0.14f, 0.10f, 0.10f), new Vector3(-0.17f, 0.42f, 0f), collide: false);
            Box(root.transform, "NozzleR", _hydrant, new Vector3(0.14f, 0.10f, 0.10f), new Vector3(0.17f, 0.42f, 0f), collide: false);
            Box(root.transform, "Nozzle", _hydrant, new Vector3(0.10f, 0.10f, 0.14f), new Vector3(0f, 0.36f, -0.17f), collide: false);
            root.Configure(SwingStreetProp.Kind.Hydrant, 90f, 0.2f, true);
            Lit(root);
        }
        /// <summary>
        /// Steam has no SwingStreetProp, so Build stores null parts and the holder can always be
        /// torn down once far enough away.
        /// </summary>
        static void Steam(Transform parent, Vector3 pos)
        {
            var holder = new GameObject("ManholeSteam");
            holder.transform.SetParent(parent, false);
            holder.transform.position = pos;
            Box(holder.transform, "Manhole", _lid, new Vector3(0.9f, 0.03f, 0.9f), new Vector3(0f, 0.015f, 0f), collide: false);
            var ps = holder.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.2f, 3.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
            main.startColor = new Color(0.92f, 0.93f, 0.95f, 0.18f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2);
            // A slight negative gravity makes the puffs drift upward.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.02f);
            main.maxParticles = 80;
            main.loop = true;
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-0.35f, 0.35f);
            var em = ps.emission;
            em.rateOverTime = 14f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 14f;
            shape.radius = 0.25f;
            // Pitching -80° about X turns the emitter's forward cone nearly straight up. The
            // random yaw varies the lean per manhole.
            holder.transform.rotation = Quaternion.Euler(-80f, Random.value * 360f, 0f);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            // Alpha rises from 0 to 0.22 at a quarter of the lifetime, then fades back to 0, so
            // puffs neither pop in nor pop out.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.22f, 0.25f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var sz = ps.sizeOverLifetime;
            sz.enabled = true;
            // Size grows from half to 1.6 times the start size over the lifetime.
            sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.5f, 1f, 1.6f));
            var psr = holder.GetComponent<ParticleSystemRenderer>();
            psr.sharedMaterial = SwingSmokeSprite.Material;
            psr.sortMode = ParticleSystemSortMode.Distance;
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        /// <summary>
        /// Pushes a driven car out of live props and trims its velocity; the props themselves are
        /// not moved. carW and vel are in U-scaled units and yaw is in radians.
        /// </summary>
        public static void ResolveDrivenCar(ref Vector3 carW, ref Vector3 vel, float yaw,
                                             float halfW, float halfL, float carMassKg)
        {
            // Car basis: local X runs along (cy, cx) and local Z along (rx, rz). localX is clamped
            // to halfL, so X is the car's length axis.
            float cy = -Mathf.Sin(yaw), cx = -Mathf.Cos(yaw);
            float rx = Mathf.Cos(yaw), rz = -Mathf.Sin(yaw);
            // Quick reject radius: the car's circumscribed radius plus three U.
            float bound = Mathf.Sqrt(halfW * halfW + halfL * halfL) + 3f * U;
            for (int i = SwingStreetProp.All.Count - 1; i >= 0; i--)
            {
                var p = SwingStreetProp.All[i];
                if (p == null || p.body == null) continue;
                Vector3 pw = p.transform.position * U;
                float dx = pw.x - carW.x, dz = pw.z - carW.z;
                if (dx * dx + dz * dz > bound * bound) continue;
                // Props more than 2.2 U above the car are ignored.
                if (pw.y - carW.y > 2.2f * U) continue;
                float r = p.radius * U;
                float localX = dx * cy + dz * cx;
                float localZ = dx * rx + dz * rz;
                // Closest point on the car rectangle to the prop centre. There is overlap when
                // that point lies within the prop's radius.
                float px = Mathf.Clamp(localX, -halfL, halfL);
                float pz = Mathf.Clamp(localZ, -halfW, halfW);
                float qx = localX - px, qz = localZ - pz;
                float d2 = qx * qx + qz * qz;
                if (d2 >= r * r) continue;
                float dist = Mathf.Sqrt(d2);
                // When the prop centre is inside the rectangle, the push goes out the side the
                // centre is on.
                float nx = dist > 1e-4f ? qx / dist : 0f;
                float nz = dist > 1e-4f ? qz / dist : (localZ >= 0f ? 1f : -1f);
                float wx = cy * nx + rx * nz, wz = cx * nx + rz * nz;
                // Weight is prop mass over the larger of 100 and the car mass, clamped to 0..1. An
                // 18 kg can against a 1200 kg car gives 0.015; a 320 kg dumpster gives 0.27.
                float w = Mathf.Clamp01(p.body.mass / Mathf.Max(FurnitureSpawn, carMassKg));
                // Light props do not block the car: they only damp its velocity by 0.36 w, which
                // is under 3% per contact.
                if (w < 0.08f)
                {
                    vel.x *= 1f - 0.03f * w * 12f;
                    vel.z *= 1f - 0.03f * w * 12f;
                    continue;
                }
                // Heavy props move the car back along the normal by the overlap plus 0.02, scaled
                // by w.
                float push = (r - dist);
                carW.x -= wx * (push + 0.02f) * w;
                carW.z -= wz * (push + 0.02f) * w;
                // Only velocity heading into the prop is removed, scaled by 1.3 w, so at w = 1 the
                // car rebounds with 30% of that component.
                float into = vel.x * wx + vel.z * wz;
                if (into > 0f)
                {
                    float k = into * 1.3f * w;
                    vel.x -= wx * k;
                    vel.z -= wz * k;
                }
            }
        }
        /// <summary>
        /// Per-frame copy of prop data that NarrowGapForLane scans for every car.
        /// </summary>
        static PropSnap[] _snap = new PropSnap[64];
        static int _snapFrame = -1;
        static int _snapCount;

        struct PropSnap { public float x, z, r; public bool heavy; }
        /// <summary>
        /// Rebuilds the snapshot at most once per frame. Growth rounds up to the next power of two,
        /// so 65 props give 128 slots.
        /// </summary>
        static void EnsureSnapshot()
        {
            if (_snapFrame == Time.frameCount) return;
            _snapFrame = Time.frameCount;
            var all = SwingStreetProp.All;
            if (_snap.Length < all.Count)
                _snap = new PropSnap[Mathf.NextPowerOfTwo(all.Count)];
            _snapCount = 0;
            for (int i = 0; i < all.Count; i++)
            {
                var p = all[i];
                if (p == null || p.body == null) continue;
                Vector3 w = p.transform.position * U;
                _snap[_snapCount].x = w.x;
                _snap[_snapCount].z = w.z;
                _snap[_snapCount].r = p.radius * U;
                // Heavy means a mass of at least 100, or a hydrant or meter whatever its mass.
                _snap[_snapCount].heavy = p.body.mass >= FurnitureSpawn
                    || p.kind == SwingStreetProp.Kind.Hydrant
                    || p.kind == SwingStreetProp.Kind.Meter;
                _snapCount++;
            }
        }

        /// <summary>
        /// Shortens a traffic car's free gap to the nearest prop ahead in its lane. c.alongZ picks
        /// the travel axis, c.lane is the lateral coordinate, and c.pos and c.dir give the position
        /// and sign of travel.
        /// </summary>
        public static float NarrowGapForLane(SwingTraffic.Car c, float gap)
        {
            EnsureSnapshot();
            if (_snapCount == 0) return gap;
            // Fixed car size, in the same scaled units as the snapshot.
            float carHalfW = 8.96f, carLen = 43.68f;
            for (int i = 0; i < _snapCount; i++)
            {
                float r = _snap[i].r;
                float latGap = Mathf.Abs((c.alongZ ? _snap[i].x : _snap[i].z) - c.lane);
                if (latGap > carHalfW + r) continue;
                // along is the distance ahead in the direction of travel. Subtracting half the car
                // length and the radius gives the clearance from the car's front to the prop's
                // edge.
                float along = ((c.alongZ ? _snap[i].z : _snap[i].x) - c.pos) * c.dir;
                float d = along - carLen * 0.5f - r;
                // Props more than one car length behind, or 420 or more ahead, are ignored.
                if (d <= -carLen || d >= 420f) continue;
                // Heavy props count at their real clearance, which may be negative. Light ones are
                // reported two car lengths (87.36) farther away, so a cone with clearance 10 is
                // reported at 97.36.
                float eff = _snap[i].heavy ? d : Mathf.Max(d, 0f) + carLen * 2f;
                if (eff < gap) gap = eff;
            }
            return gap;
        }
        #region Scattering
        
        
        
        /// <summary>
        /// Parent of all streamed props, named after the city component's instance id.
        /// </summary>
        static Transform _root;
        /// <summary>
        /// Returns the root for city. For a different city it destroys the old root, drops that
        /// root's props from SwingStreetProp.All, and clears every recipe and all streaming state.
        /// It then makes a new root and ensures the driver. Call it before placing recipes for a
        /// city.
        /// </summary>
        public static Transform RootFor(Component city)
        {
            if (_root != null && _root.name == "StreetProps#" + city.GetInstanceID())
                return _root;
            var old = _root;
            if (_root != null) Object.Destroy(_root.gameObject);
            // Object.Destroy is deferred to the end of the frame, so the old hierarchy can still
            // be tested with IsChildOf here. Null entries are dropped too.
            SwingStreetProp.All.RemoveAll(p =>
                p == null || (old != null && p.transform.IsChildOf(old)));
            _recipes.Clear();
            _live = new Slot[0];
            _pending.Clear();
            _liveCount = 0;
            _cellCount = 0;
            _logged = false;
            _nextTick = 0f;
            _sidewalkCount = 0;
            _suspended = false;
            _root = new GameObject("StreetProps#" + city.GetInstanceID()).transform;
            SwingStreetPropsDriver.Ensure();
            return _root;
        }
        /// <summary>
        /// Cells that passed ScatterForCell's size check; used only in the log line.
        /// </summary>
        static int _cellCount;

        
        /// <summary>
        /// Places recipes for one block, in recipe units. All randomness comes from next01, so
        /// adding, removing or reordering a next01 call shifts every later placement.
        /// </summary>
        public static void ScatterForCell(Transform parent, Vector3 center,
                                           float sizeX, float sizeZ,
                                           System.Func<float> next01)
        {
            float hx = sizeX * 0.5f, hz = sizeZ * 0.5f;
            // Blocks narrower than 6 on either axis get nothing and are not counted.
            if (hx < 3f || hz < 3f) return;
            float y = center.y;
            _cellCount++;
            // 80% chance: one hydrant 0.6 inside a randomly chosen side edge, with yaw +90 or -90
            // to match that side.
            if (next01() < 0.80f)
            {
                float s = next01() < 0.5f ? -1f : 1f;
                Place(Piece.Hydrant, new Vector3(
                    center.x + s * (hx - 0.6f), y,
                    center.z + (next01() - 0.5f) * hz * 1.2f), s > 0 ? 90f : -90f);
            }
            if (next01() < 0.55f)
            {
                float s = next01() < 0.5f ? -1f : 1f;
                // 2 to 5 meters for draws below 1, spaced 6 apart and centred on z0, so three
                // meters sit at z0-6, z0 and z0+6.
                int count = 2 + (int)(next01() * 4f);
                float z0 = center.z + (next01() - 0.5f) * hz;
                for (int i = 0; i < count; i++)
                    Place(Piece.Meter, new Vector3(
                        center.x + s * (hx - 0.45f), y, z0 + i * 6f - (count - 1) * 3f),
                        s > 0 ? 90f : -90f);
            }
            {
                // One or two clusters, each at a random corner inset 1.6. A news box may sit 0.9
                // toward the centre in x, and a mailbox 1.0 toward the centre in z.
                int clusters = 1 + (int)(next01() * 2f);
                for (int c = 0; c < clusters; c++)
                {
                    float s = next01() < 0.5f ? -1f : 1f;
                    float t = next01() < 0.5f ? -1f : 1f;
                    var pos = new Vector3(center.x + s * (hx - 1.6f), y, center.z + t * (hz - 1.6f));
                    Place(Piece.TrashCan, pos, next01() * 360f);
                    if (next01() < 0.5f)
                        Place(Piece.NewsBox, pos + new Vector3(-s * 0.9f, 0f, 0f), s > 0 ? 90f : -90f);
                    if (next01() < 0.30f)
                        Place(Piece.MailBox, pos + new Vector3(0f, 0f, -t * 1.0f), s > 0 ? 90f : -90f);
                }
            }
            // 50% chance: a dumpster inset 3.2 from a side edge, with a 40% chance of a second one
            // 2.3 further along z.
            if (next01() < 0.5f)
            {
                float s = next01() < 0.5f ? -1f : 1f;
                var pos = new Vector3(center.x + s * (hx - 3.2f), y,
                                      center.z + (next01() - 0.5f) * hz * 1.4f);
                Place(Piece.Dumpster, pos, s > 0 ? 90f : -90f);
                if (next01() < 0.4f)
                    Place(Piece.Dumpster, pos + new Vector3(0f, 0f, 2.3f), s > 0 ? 90f : -90f);
            }
            // 30% chance: a group of 2 to 4 cones scattered within 1.25 of a point inside the
            // block.
            if (next01() < 0.3f)
            {
                var pos = new Vector3(center.x + (next01() - 0.5f) * hx * 1.6f, y,
                                      center.z + (next01() - 0.5f) * hz * 1.6f);
                int n = 2 + (int)(next01() * 3f);
                for (int i = 0; i < n; i++)
                    Place(Piece.Cone, pos + new Vector3((next01() - 0.5f) * 2.5f, 0f, (next01() - 0.5f) * 2.5f));
            }
            // 20% chance: a steaming manhole 5.5 to 8.5 beyond the block edge, out on the street.
            if (next01() < 0.2f)
            {
                float s = next01() < 0.5f ? -1f : 1f;
                float z = center.z + (next01() - 0.5f) * hz * 1.2f;
                float x = center.x + s * (hx + 5.5f + next01() * 3f);
                // Height comes from the street surface at that spot, converted into U-scaled units
                // and back; the recipe sits 0.05 above it.
                float sy = SwingCityBoxes.StreetSurfaceHeightAt(x * U, z * U) / U;
                Place(Piece.Steam, new Vector3(x, sy + 0.05f, z));
            }
            if (next01() < 0.125f)
            {
                float s = next01() < 0.5f ? -1f : 1f;
                float z = center.z + (next01() - 0.5f) * hz * 0.8f;
                float roofSurface = SwingCityBoxes.StreetSurfaceHeightAt(
                    (center.x + s * (hx + OverRoof)) * U, z * U) / U;
            }
        }
        #endregion
    }
}
