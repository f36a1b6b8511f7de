/*
 * Scatters sidewalk carts, bins and banner poles around cell centres, bakes each kind into one
 * shared mesh, and later turns spots with clear room into live props while the rest become static
 * collision. A batch runs BeginBatch, then ScatterForCell per cell, then EndBatch, then Settle.
 * EndBatch records each spot's vertex range in its kind's baked mesh so that ShowFar can collapse
 * it once BuildLive has made a live copy. The static lists, the spot list and the far-mesh arrays
 * hold the state shared across these calls, and BeginBatch resets them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Swing.UnityPort
{
    /// <summary>
    /// Sidewalk furniture scattered between the houses: push-carts, bins and
    /// banner poles. Every spot is baked into one mesh per kind for the whole
    /// batch. On Settle, each spot with enough clear room is handed to
    /// SwingStreetProps to be placed as a live prop. The rest go into a single
    /// static collision mesh.
    /// </summary>
    public static class SwingSidewalkProps
    {
        /// <summary>
        /// Created lazily in EndBatch and never reset by BeginBatch, so every batch reuses the same
        /// material instances.
        /// </summary>
        static Material _cartMat, _binMat, _poleMat, _bannerMat;
        /// <summary>
        /// The kind values double as indices into the three far-mesh arrays, so they must stay 0, 1
        /// and 2.
        /// </summary>
        const byte Cart = 0, Bin = 1, Banner = 2;
        /// <summary>
        /// Makes Settle run once per batch. BeginBatch and EndBatch both reset it.
        /// </summary>
        static bool _settled;
        /// <summary>
        /// Captured by EndBatch so Settle can parent the collision mesh and register it for
        /// ownership. While it stays null, Settle emits no collision mesh.
        /// </summary>
        static Transform _solidRoot;
        static List<Mesh> _solidOwned;
        /// <summary>
        /// Built at the origin by LocalMeshes and shared by every live prop. BeginBatch leaves them
        /// in place.
        /// </summary>
        static Mesh _localCart, _localAwning, _localBin, _localPole, _localFlag;

        /// <summary>
        /// After Settle, LiveCount plus BuiltInCount equals the number of spots. SetInCount counts
        /// the live spots that came with pad colliders.
        /// </summary>
        public static int LiveCount { get; private set; }
        public static int SetInCount { get; private set; }
        public static int BuiltInCount { get; private set; }

        public static void BeginBatch()
        {
            _cartV.Clear(); _cartI.Clear(); _binV.Clear(); _binI.Clear();
            _bannerV.Clear(); _bannerI.Clear(); _solidV.Clear(); _solidI.Clear();
            _spots.Clear();
            _settled = false;
            // Clearing the far slots makes ShowFar do nothing until EndBatch emits new meshes.
            for (int k = 0; k < 3; k++) { _far[k] = null; _farV[k] = null; _farShown[k] = null; }
            LiveCount = SetInCount = BuiltInCount = 0;
            // Clears blocker set 3, the same set that CartBlocker and BinBlocker write to.
            SwingWalkBlockers.Clear(3);
        }

        // ---- between the houses ----------------------------------------

        public static void ScatterForCell(Vector3 center, float sizeX, float sizeZ, Func<float> next01)
        {
            // Uses half the shorter side. A 5 by 8 cell gives half 2.5, so spots land on a circle
            // of radius 1.4.
            float half = Mathf.Min(sizeX, sizeZ) * 0.5f;
            if (half < 2.2f) return;
            // One draw both gates placement and picks the kind. Below 0.62 nothing is placed;
            // [0.62,0.78) gives a cart, [0.78,0.93) a bin, and anything higher a banner. Skipped
            // cells consume one draw and placed cells three, so changing this order changes the
            // layout a seed produces.
            float p = next01();
            if (p < 0.62f) return;

            float a = next01() * Mathf.PI * 2f;
            float rad = half - 1.1f;
            Vector3 pos = center + new Vector3(Mathf.Cos(a) * rad, 0f, Mathf.Sin(a) * rad);
            // Faces along the circle's tangent, a quarter turn past the angle, jittered by up to
            // 0.3 rad either way.
            float along = a + Mathf.PI * 0.5f + (next01() - 0.5f) * 0.6f;
            byte kind = p < 0.78f ? Cart : p < 0.93f ? Bin : Banner;
            _spots.Add(new Spot { kind = kind, pos = pos, yaw = along });
            // Banners get no walk blocker.
            if (kind == Cart) CartBlocker(pos, along);
            else if (kind == Bin) BinBlocker(pos);
        }

        // ---- meshes ------------------------------------------------------

        static void AddCart(List<Vector3> v, List<int> t, Vector3 p, float yaw)
        {
            // The body is raised by half its 1.1 height so that it sits on p.
            AddBoxAt(v, t, p + new Vector3(0f, 0.55f, 0f), new Vector3(0.9f, 1.1f, 1.6f), yaw);
            CartTrim(v, t, p, yaw, awning: true);
        }

        // The awning and both back wheels. The live cart leaves the awning out
        // here and builds it as a separate part.
        static void CartTrim(List<Vector3> v, List<int> t, Vector3 p, float yaw, bool awning)
        {
            // f is the forward direction for a yaw in radians and sE is the right-hand direction.
            // At yaw 0 they are +Z and +X, which matches Quaternion.Euler about Y.
            Vector3 f = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            if (awning)
                AddBoxAt(v, t, p + f * 0.55f + new Vector3(0f, 1.05f, 0f), new Vector3(1.0f, 0.06f, 0.5f), yaw);
            Vector3 sE = new Vector3(Mathf.Cos(yaw), 0f, -Mathf.Sin(yaw));
            // Wheels sit 0.5 to each side and 0.55 behind centre. Each is centred at half its 0.28
            // height so it rests on the ground.
            AddBoxAt(v, t, p + sE * 0.5f - f * 0.55f + new Vector3(0f, 0.14f, 0f), new Vector3(0.18f, 0.28f, 0.18f), yaw);
            AddBoxAt(v, t, p - sE * 0.5f - f * 0.55f + new Vector3(0f, 0.14f, 0f), new Vector3(0.18f, 0.28f, 0.18f), yaw);
        }

        static void CartBlocker(Vector3 p, float yaw)
        {
            // Matches the body box exactly, with the yaw converted to degrees.
            SwingWalkBlockers.BoxMetres(3, p + new Vector3(0f, 0.55f, 0f),
                new Vector3(0.9f, 1.1f, 1.6f), yaw * Mathf.Rad2Deg);
        }

        static void AddBin(List<Vector3> v, List<int> t, Vector3 p)
        {
            // Eight sides, radius 0.35 at the foot tapering to 0.30 at the top, 0.9 tall.
            AddTaperBox(v, t, p, p + Vector3.up * 0.9f, 0.35f, 0.30f, 8);
        }

        static void BinBlocker(Vector3 p)
        {
            // Every value is multiplied by the same 6.76 factor. Position, foot radius and height
            // match AddBin's taper box.
            SwingWalkBlockers.Round(3, p.x * 6.76f,
                p.y * 6.76f, p.z * 6.76f,
                0.35f * 6.76f, 0.9f * 6.76f);
        }

        static void AddBanner(List<Vector3> v, List<int> t, Vector3 p, float yaw)
        {
            AddPole(v, t, p);
            AddFlag(v, t, p, yaw);
        }

        static void AddPole(List<Vector3> v, List<int> t, Vector3 p)
        {
            // A six-sided pole, 3.2 tall, tapering from 0.08 to 0.06.
            AddTaperBox(v, t, p, p + Vector3.up * 3.2f, 0.08f, 0.06f, 6);
        }

        static void AddFlag(List<Vector3> v, List<int> t, Vector3 p, float yaw)
        {
            Vector3 f = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            // The flag centre sits 2.75 up and 0.55 along f. Its 0.05-thick axis turns onto f
            // through the yaw rotation.
            Vector3 c = p + Vector3.up * 2.75f + f * 0.55f;
            AddBoxAt(v, t, c, new Vector3(1.1f, 1.5f, 0.05f), yaw);
        }

        /// <summary>An axis-aligned box turned by yaw about its own centre.</summary>
        static void AddBoxAt(List<Vector3> v, List<int> t, Vector3 c, Vector3 s, float rot)
        {
            // Corner i takes its x, y and z sign from bits 0, 1 and 2. The eight corners are
            // shared by all twelve triangles, so RecalculateNormals averages across faces.
            Vector3 h = s * 0.5f;
            int b = v.Count;
            float cs = Mathf.Cos(rot), sn = Mathf.Sin(rot);
            for (int i = 0; i < 8; i++)
            {
                float sx = (i & 1) == 0 ? -h.x : h.x;
                float sy = (i & 2) == 0 ? -h.y : h.y;
                float sz = (i & 4) == 0 ? -h.z : h.z;
                // The turn about Y uses radians and follows Unity's convention, so it agrees with
                // Quaternion.Euler(0, rot in degrees, 0).
                v.Add(c + new Vector3(sx * cs + sz * sn, sy, -sx * sn + sz * cs));
            }
            // Two triangles per face, indexed relative to the box's first vertex b.
            int[] tri = {
                0,2,3, 0,3,1, 4,5,7, 4,7,6,
                0,1,5, 0,5,4, 2,6,7, 2,7,3,
                0,4,6, 0,6,2, 1,3,7, 1,7,5
            };
            foreach (int i in tri) t.Add(b + i);
        }

        /// <summary>
        /// A tapered prism from a to b with the given number of sides.
        /// </summary>
        static void AddTaperBox(List<Vector3> v, List<int> t, Vector3 a, Vector3 b, float rA, float rB, int sides)
        {
            // Vertices are interleaved: even offsets form the foot ring and odd offsets the top
            // ring. Only the side quads are triangulated, with no end caps.
            int baseV = v.Count;
            Vector3 dir = (b - a).normalized;
            Vector3 side = Vector3.Cross(dir, Vector3.up);
            // Every caller in this file passes a vertical axis, where the cross with up is zero,
            // so this fallback supplies the ring basis.
            if (side.sqrMagnitude < 1e-4f) side = Vector3.Cross(dir, Vector3.right);
            side.Normalize();
            Vector3 fwd = Vector3.Cross(side, dir);
            for (int i = 0; i < sides; i++)
            {
                float ang = (i / (float)sides) * Mathf.PI * 2f;
                Vector3 o = side * Mathf.Cos(ang) + fwd * Mathf.Sin(ang);
                v.Add(a + o * rA);
                v.Add(b + o * rB);
            }
            for (int i = 0; i < sides; i++)
            {
                // The modulo closes the ring by joining the last side back to the first.
                int i0 = baseV + i * 2, j0 = baseV + ((i + 1) % sides) * 2;
                t.Add(i0); t.Add(j0); t.Add(i0 + 1);
                t.Add(j0); t.Add(j0 + 1); t.Add(i0 + 1);
            }
        }

        // ---- the one-shot build ------------------------------------------

        static List<Vector3> V(byte kind) { return kind == Cart ? _cartV : kind == Bin ? _binV : _bannerV; }
        /// <summary>
        /// Any kind other than Cart or Bin selects the banner lists.
        /// </summary>
        static List<int> I(byte kind) { return kind == Cart ? _cartI : kind == Bin ? _binI : _bannerI; }

        /// <summary>
        /// The same builders serve the far meshes in EndBatch and the collision mesh in Settle, so
        /// both copies share geometry.
        /// </summary>
        static void AddSpot(List<Vector3> v, List<int> t, Spot s)
        {
            if (s.kind == Cart) AddCart(v, t, s.pos, s.yaw);
            else if (s.kind == Bin) AddBin(v, t, s.pos);
            else AddBanner(v, t, s.pos, s.yaw);
        }

        public static void EndBatch(Transform root, List<Mesh> owned)
        {
            // The second argument is 0xRRGGBB split by Rgb. Roughness becomes smoothness in Mat.
            if (_cartMat == null) _cartMat = Mat("SidewalkCart", 0x8A5A2F, rough: 0.72f, metal: 0.05f);
            if (_binMat == null) _binMat = Mat("SidewalkBin", 0x2C2F33, rough: 0.55f, metal: 0.35f);
            if (_poleMat == null) _poleMat = Mat("SidewalkPole", 0x1C1E21, rough: 0.42f, metal: 0.55f);
            if (_bannerMat == null) _bannerMat = Mat("SidewalkBanner", 0xB03A3A, rough: 0.85f, metal: 0f);

            // Every spot goes into the far mesh of its kind; its vertex range
            // is kept so ShowFar can hide it later.
            for (int i = 0; i < _spots.Count; i++)
            {
                var s = _spots[i];
                var lv = V(s.kind);
                // The range is recorded around the append. A cart adds 32 vertices, a bin 16 and a
                // banner 20, so a second cart after one cart gets v0 32 and vn 32.
                s.v0 = lv.Count;
                AddSpot(lv, I(s.kind), s);
                s.vn = lv.Count - s.v0;
                // Spot is a struct, so the copy must be written back to keep v0 and vn.
                _spots[i] = s;
            }
            // Passing far 0, 1 and 2 keeps each kind's mesh editable by ShowFar.
            EmitMesh(root, "SidewalkCarts~nomerge", _cartV, _cartI, _cartMat, owned,
                     shadows: true, collide: false, far: 0);
            EmitMesh(root, "SidewalkBins~nomerge", _binV, _binI, _binMat, owned,
                     shadows: true, collide: false, far: 1);
            EmitMesh(root, "SidewalkBanners~nomerge", _bannerV, _bannerI, _bannerMat, owned,
                     shadows: true, collide: false, far: 2);

            _solidRoot = root;
            _solidOwned = owned;
            // Allows Settle to run for this batch even if an earlier batch settled.
            _settled = false;
        }

        public static void Settle()
        {
            if (_settled) return;
            _settled = true;
            if (_spots.Count == 0) return;
            // Pushes pending transform changes into physics so the overlap queries in Clear see
            // current collider positions.
            Physics.SyncTransforms();

            for (int i = 0; i < _spots.Count; i++)
            {
                var s = _spots[i];
                if (Decide(s, out s.setIn))
                {
                    // Bins are placed with yaw 0, matching the identity rotation BuildLive gives
                    // them. The spot index is passed on and is the id that BuildLive and ShowFar
                    // take.
                    SwingStreetProps.PlaceSidewalk(i, s.pos, s.kind == Bin ? 0f : s.yaw * Mathf.Rad2Deg);
                    LiveCount++;
                    if (s.setIn != null) SetInCount++;
                }
                else
                {
                    // Baked spots keep their far-mesh visual, and this adds their shape to the
                    // collision-only mesh.
                    AddSpot(_solidV, _solidI, s);
                    BuiltInCount++;
                }
                // Writes back the struct so setIn survives for BuildLive.
                _spots[i] = s;
            }

            // The props that stay baked share one collision mesh.
            if (_solidRoot != null)
                EmitSolid(_solidRoot, "SidewalkPropsBuiltIn", _solidV, _solidI, _solidOwned);
        }

        /// <summary>
        /// A spot goes live only if the space its live model takes is clear
        /// and no street recipe sits close by. Low colliders it overlaps are
        /// returned in setIn so the live prop can ignore them.
        /// </summary>
        static bool Decide(Spot s, out Collider[] setIn)
        {
            // _pads is shared scratch. Clearing it here lets a banner's two Clear calls pool their
            // pads into one list.
            setIn = null;
            _pads.Clear();
            var rot = Quaternion.Euler(0f, s.yaw * Mathf.Rad2Deg, 0f);
            bool ok;
            if (s.kind == Cart)
                ok = Clear(s.pos, s.pos + Vector3.up * 0.55f, new Vector3(0.45f, 0.55f, 0.8f), rot);
            else if (s.kind == Bin)
                ok = Clear(s.pos, s.pos + Vector3.up * 0.45f, new Vector3(0.35f, 0.45f, 0.35f), Quaternion.identity);
            else
            {
                Vector3 f = new Vector3(Mathf.Sin(s.yaw), 0f, Mathf.Cos(s.yaw));
                // The pole box spans 0 to 3.2. The flag box matches AddFlag's placement and size.
                // If the pole blocks, the flag is never tested.
                ok = Clear(s.pos, s.pos + Vector3.up * 1.6f, new Vector3(0.08f, 1.6f, 0.08f),
                         Quaternion.identity)
                  && Clear(s.pos, s.pos + Vector3.up * 2.75f + f * 0.55f,
                         new Vector3(0.55f, 0.75f, 0.025f), rot);
            }
            // Clearance is tested before the recipe search, and carts need 1.2 of room from
            // recipes where the other kinds need 0.6.
            if (!ok) return false;
            if (SwingStreetProps.AnyRecipeWithin(s.pos, s.kind == Cart ? 1.2f : 0.6f)) return false;
            // Only non-empty pad lists are kept, so setIn stays null when nothing low was touched.
            if (_pads.Count > 0) setIn = _pads.ToArray();
            return true;
        }

        /// <summary>
        /// Collect what the box touches. Triggers, rigidbodies and layers that
        /// ignore the default layer are skipped; anything lying within a low
        /// band around the foot is collected as a pad, anything else blocks.
        /// </summary>
        static bool Clear(Vector3 foot, Vector3 c, Vector3 h, Quaternion q)
        {
            // Raising the centre 0.01 and trimming 0.01 off the half height lifts the box bottom 2
            // cm off the foot while keeping its top. The query covers all layers, and hits past
            // the 24 slots of _hits are not seen.
            int n = Physics.OverlapBoxNonAlloc(c + Vector3.up * 0.01f,
                h - new Vector3(0f, 0.01f, 0f), _hits, q, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var h0 = _hits[i];
                // Colliders with a rigidbody never count as pads or blockers.
                if (h0 == null || h0.attachedRigidbody) continue;
                if (Physics.GetIgnoreLayerCollision(0, h0.gameObject.layer)) continue;
                var b = h0.bounds;
                // A pad must lie wholly between 0.5 below and 0.45 above the foot. A curb from
                // -0.1 to 0.15 at foot 0 is a pad, while a wall up to 3 ends the test at once.
                if (b.max.y <= foot.y + 0.45f
                    && b.min.y >= foot.y - 0.5f)
                {
                    if (!_pads.Contains(h0)) _pads.Add(h0);
                }
                else return false;
            }
            // Reached only when every hit was skipped or collected as a pad.
            return true;
        }

        // ---- meshes and collision ----------------------------------------

        static void EmitMesh(Transform root, string name, List<Vector3> v, List<int> i,
            Material mat, List<Mesh> owned, bool shadows, bool collide, int far = -1)
        {
            // On an empty list no mesh is made and the far slot stays null, so ShowFar ignores
            // that kind.
            if (v.Count == 0) return;
            var mesh = new Mesh { name = name + "_Mesh" };
            // 32-bit indices let a batch exceed 65535 vertices.
            mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(v);
            mesh.SetTriangles(i, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            if (owned != null) owned.Add(mesh);

            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(root, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            if (!shadows) mr.shadowCastingMode = ShadowCastingMode.Off;
            if (collide) go.AddComponent<MeshCollider>().sharedMesh = mesh;

            if (far >= 0)
            {
                mesh.MarkDynamic();
                _far[far] = mesh;
                // _farShown keeps the original vertices and _farV is the working copy that ShowFar
                // edits and uploads.
                _farShown[far] = v.ToArray();
                _farV[far] = v.ToArray();
            }
        }

        static void EmitSolid(Transform root, string name, List<Vector3> v, List<int> i, List<Mesh> owned)
        {
            // Collision only: no renderer and no normals.
            if (v.Count == 0) return;
            var mesh = new Mesh { name = name + "_Collision" };
            mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(v);
            mesh.SetTriangles(i, 0);
            mesh.RecalculateBounds();
            if (owned != null) owned.Add(mesh);
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        /// <summary>
        /// Shows or hides one spot in its kind's baked mesh. Hiding collapses
        /// the spot's vertices onto its first one.
        /// </summary>
        public static void ShowFar(int spot, bool show)
        {
            // Quietly ignores bad indices, kinds with no far mesh, and ranges past the array.
            if (spot < 0 || spot >= _spots.Count) return;
            var s = _spots[spot];
            var m = _far[s.kind];
            var src = _farV[s.kind];
            var mask = _farShown[s.kind];
            if (m == null || src == null || mask == null || s.v0 + s.vn > src.Length) return;
            // Hiding moves all of the spot's vertices onto its original first vertex, turning its
            // triangles degenerate. Showing copies the originals back. A cart at v0 32 and vn 32
            // collapses vertices 32 to 63 onto vertex 32.
            for (int i = s.v0; i < s.v0 + s.vn; i++) src[i] = show ? mask[i] : mask[s.v0];
            // Keep bounds: this runs hundreds of times along a road and
            // RecalculateBounds is a visit to every vertex.
            m.SetVertices(src, 0, src.Length, MeshUpdateFlags.DontRecalculateBounds
                                              | MeshUpdateFlags.DontValidateIndices);
        }

        // ---- live builds --------------------------------------------------

        public static void BuildLive(Transform parent, int spot)
        {
            if (spot < 0 || spot >= _spots.Count) return;
            var s = _spots[spot];
            // Builds the shared local meshes on first use.
            LocalMeshes();

            SwingStreetProp prop;
            if (s.kind == Cart)
            {
                prop = Root(parent, "SidewalkCart", s.pos, Quaternion.Euler(0f, s.yaw * Mathf.Rad2Deg, 0f));
                // The body mesh has no awning, which is added as a separate part. Its box collider
                // matches the body.
                var body = Part(prop.transform, "Body", _localCart, _cartMat, Vector3.zero);
                var col = body.gameObject.AddComponent<BoxCollider>();
                col.center = new Vector3(0, 0.55f, 0);
                col.size = new Vector3(0.9f, 1.1f, 1.6f);
                Part(prop.transform, "Awning", _localAwning, _cartMat, Vector3.zero);
                prop.Configure(SwingStreetProp.Kind.Cart, 80f, 0.8f, false);
            }
            else if (s.kind == Bin)
            {
                prop = Root(parent, "SidewalkBin", s.pos, Quaternion.identity);
                // The collider uses the shared bin mesh with convex set.
                var body = Part(prop.transform, "Bin", _localBin, _binMat, Vector3.zero);
                var mc = body.gameObject.AddComponent<MeshCollider>();
                mc.sharedMesh = _localBin;
                mc.convex = true;
                prop.Configure(SwingStreetProp.Kind.TrashCan, 18f, 0.35f, false);
            }
            else
            {
                prop = Root(parent, "SidewalkBanner", s.pos, Quaternion.identity);
                // The pole collider spans 0 to 3.2 like the pole mesh.
                var pole = Part(prop.transform, "Pole", _localPole, _bannerMat, Vector3.zero);
                var pc = pole.gameObject.AddComponent<BoxCollider>();
                pc.center = new Vector3(0f, 1.6f, 0f);
                pc.size = new Vector3(0.16f, 3.2f, 0.16f);
                // The root is unrotated here, so the flag is offset along f and turned by yaw
                // locally, reproducing the baked layout.
                Vector3 f = new Vector3(Mathf.Sin(s.yaw), 0f, Mathf.Cos(s.yaw));
                var flag = Part(prop.transform, "Banner", _localFlag, _bannerMat,
                                Vector3.up * 2.75f + f * 0.55f);
                flag.localRotation = Quaternion.Euler(0f, s.yaw * Mathf.Rad2Deg, 0f);
                var fc = flag.gameObject.AddComponent<BoxCollider>();
                // Left at its default centre of zero because the flag mesh is centred on its
                // origin.
                fc.size = new Vector3(1.1f, 1.5f, 0.05f);
                prop.Configure(SwingStreetProp.Kind.Banner, 30f, 0.15f, true);
            }

            if (s.setIn != null)
            {
                // Every collider on the prop ignores every pad found in Settle. Pads destroyed
                // since then are skipped.
                var own = prop.GetComponentsInChildren<Collider>();
                foreach (var l in s.setIn)
                {
                    if (l == null) continue;
                    foreach (var c in own) Physics.IgnoreCollision(c, l, true);
                }
            }

            SwingDynamicLightProbe.Attach(prop.gameObject, 0.5f, 12);
            // Hides the baked copy so the spot is not drawn twice.
            ShowFar(spot, show: false);
        }

        static SwingStreetProp Root(Transform parent, string n, Vector3 pos, Quaternion rot)
        {
            var go = new GameObject(n);
            go.transform.SetParent(parent, false);
            // Sets the pose in world space after parenting.
            go.transform.SetPositionAndRotation(pos, rot);
            return go.AddComponent<SwingStreetProp>();
        }

        static Transform Part(Transform p, string n, Mesh mesh, Material mat, Vector3 local)
        {
            var go = new GameObject(n, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(p, false);
            go.transform.localPosition = local;
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return go.transform;
        }

        static void LocalMeshes()
        {
            // Checks only the cart mesh, because all five meshes are built together.
            if (_localCart != null) return;
            var v = new List<Vector3>(64);
            var t = new List<int>(128);
            AddBoxAt(v, t, new Vector3(0, 0.55f, 0), new Vector3(0.9f, 1.1f, 1.6f), 0f);
            CartTrim(v, t, Vector3.zero, 0f, awning: false);
            _localCart = Bake("SidewalkCartLive", v, t);
            v.Clear(); t.Clear();
            // Built at its offset from the cart origin, so the Awning part is placed at zero.
            AddBoxAt(v, t, new Vector3(0f, 1.05f, 0.55f), new Vector3(1.0f, 0.06f, 0.5f), 0f);
            _localAwning = Bake("SidewalkAwningLive", v, t);
            v.Clear(); t.Clear();
            AddBin(v, t, Vector3.zero);
            _localBin = Bake("SidewalkBinLive", v, t);
            v.Clear(); t.Clear();
            AddPole(v, t, Vector3.zero);
            _localPole = Bake("SidewalkPoleLive", v, t);
            v.Clear(); t.Clear();
            AddBoxAt(v, t, Vector3.zero, new Vector3(1.1f, 1.5f, 0.05f), 0f);
            _localFlag = Bake("SidewalkBannerLive", v, t);
        }

        static Mesh Bake(string name, List<Vector3> v, List<int> t)
        {
            var m = new Mesh { name = name };
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        static Color Rgb(int rgb)
        {
            // 0xFF8000 gives red 1, green 128/255 and blue 0.
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
        }

        static Material Mat(string name, int rgb, float rough, float metal)
        {
            Color c = Rgb(rgb);
            // Sets the colour and smoothness under both property spellings when the shader has
            // them. Smoothness is 1 minus roughness.
            var m = new Material(Shader.Find("Standard")) { name = name };
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 1f - rough);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 1f - rough);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
            return m;
        }

        // ---- state --------------------------------------------------------

        static readonly List<Vector3> _cartV = new List<Vector3>(512);
        /// <summary>
        /// Reused across batches. BeginBatch clears them but keeps their capacity.
        /// </summary>
        static readonly List<int> _cartI = new List<int>(1024);
        static readonly List<Vector3> _binV = new List<Vector3>(256);
        static readonly List<int> _binI = new List<int>(512);
        static readonly List<Vector3> _bannerV = new List<Vector3>(256);
        static readonly List<int> _bannerI = new List<int>(512);
        static readonly List<Vector3> _solidV = new List<Vector3>(512);
        static readonly List<int> _solidI = new List<int>(1024);

        /// <summary>
        /// v0 and vn give the spot's vertex range in its kind's far mesh. setIn holds the pads
        /// found by Settle.
        /// </summary>
        struct Spot
        {
            public byte kind;
            public Vector3 pos;
            public float yaw;
            public int v0, vn;
            public Collider[] setIn;
        }

        /// <summary>
        /// A spot's index in this list is the id used by ShowFar, BuildLive and PlaceSidewalk.
        /// </summary>
        static readonly List<Spot> _spots = new List<Spot>(160);
        static readonly Mesh[] _far = new Mesh[3];
        static readonly Vector3[][] _farV = new Vector3[3][];
        static readonly Vector3[][] _farShown = new Vector3[3][];

        /// <summary>
        /// Fixed buffer for OverlapBoxNonAlloc. Entries past the returned count are stale.
        /// </summary>
        static readonly Collider[] _hits = new Collider[24];
        static readonly List<Collider> _pads = new List<Collider>(4);
    }
}
