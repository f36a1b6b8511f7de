using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public static partial class SwingZooBuild
    {
        #region Rock
        // Rock: soft-union SDF crags, outcrops, boulder variants. Same deterministic rs for every build.

        /// <summary>Craggy hill sculpted as a soft union of blobs, stacked beds and joints, swept into
        /// one leg per segment of the axis spine. Cached by seed, block count, first centre and spine
        /// length.</summary>
        static void CragUnion(Material m,
            Vector3[] c, Vector3[] r, Quaternion[] q,
            Vector3[] axis, // world spine for the collider's capsule-sweep
            float k, int seed)
        {
            // The key only covers the seed, the block count, the first centre and the spine
            // length. Two crags that share these but differ in other radii, rotations or spine
            // points reuse the same cached mesh.
            string key = $"crag {seed} {c.Length} {c[0]} {axis.Length}";
            // On a cache hit the mesh is added at identity, since cached rock is already in world
            // space. An empty mesh gets no collider.
            if (_rockCache.TryGetValue(key, out var rc)) { AddRockMesh(m, rc, Vector3.zero, Quaternion.identity, Vector3.one); if (rc.v.Length != 0) RockCollider(rc, "Crag"); return; }

            var rs = new System.Random(seed);
            var prim = new List<Prim>(24);
            // Primary masses, then stacked beds through each one that taper with height.
            for (int i = 0; i < c.Length; i++) prim.Add(Blob(c[i], r[i], q[i], k));
            for (int i = 0; i < c.Length; i++)
            {
                float top = c[i].y + r[i].y;
                // Beds start at y = 0.35 and step up by a random 0.55 to 0.8. They stop 0.9 below
                // the block's top, so rs is consumed a varying number of times per block.
                for (float y = 0.35f; y < top - 0.9f; y += 0.55f + (float)rs.NextDouble() * 0.25f)
                {
                    float t = (y - c[i].y) / r[i].y;           // −1…1 across this block's height
                    // Half-width follows a circle profile: t = 0 gives 1, and t = ±0.8 gives 0.6.
                    // When t falls below -1, t*t goes above 1 and the Max keeps the square root
                    // real.
                    float hw = Mathf.Sqrt(Mathf.Max(0f, 1f - t * t)); // taper with height
                    if (hw < 0.35f) continue;                  // near the top — keep the curved top profile
                    prim.Add(Bed(new Vector3(c[i].x, y, c[i].z),
                                 new Vector3(r[i].x * hw * 0.95f + 0.25f, 0.22f, r[i].z * hw * 0.95f + 0.25f),
                                 q[i] * Quaternion.Euler(0f, (float)rs.NextDouble() * 30f - 15f, 0f),
                                 0.1f, 0.12f));
                }
            }
            // Joints cut into the outer face of some of the primaries so the surface doesn't look like
            // bare boulder-smooth SDF.
            for (int i = 0; i < c.Length; i++)
            {
                // About 60% of primaries get a joint. The draw still happens for every block, so
                // the random sequence stays the same length.
                if (rs.NextDouble() >= 0.6) continue;
                // Local -z scaled to 95% of the z radius places the joint just inside the block's
                // front face.
                Vector3 outward = q[i] * new Vector3(0f, 0f, -r[i].z * 0.95f);
                prim.Add(Joint(c[i] + outward + Vector3.down * r[i].y * 0.3f,
                               new Vector3(0.06f, r[i].y * 0.35f, r[i].z * 0.3f),
                               q[i] * Quaternion.Euler(0f, (float)rs.NextDouble() * 50f - 25f, 0f), 0.02f, 0.04f));
            }

            // One leg per spine segment.
            var cc = new List<Leg>(axis.Length);
            // A spine of n points gives n-1 legs. With one point, no legs are made.
            for (int i = 0; axis.Length > i + 1; i++)
                cc.Add(MakeLeg(prim, cutY: -0.3f, a: axis[i], b: axis[i + 1], step: 0.34f, around: 40, capA: true, capB: true, tMax: 12f));
            Defer(m, key, cc, true, "Crag", null);
        }

        /// <summary>Outcrop mass at c with radii r and height h, turned by yaw, standing on baseY and
        /// optionally cut by boxes. Cached; gets a collider only when solid.</summary>
        static void Outcrop(Material m, Vector2 c, Vector2 r, float h, float yaw, int seed,
            bool solid = true, float baseY = 0f, (Vector3 c, Vector3 half)[] cuts = null)
        {
            string key = MassKey(c, r, h, yaw, seed, baseY, 32, cuts != null ? cuts.Length : 0);
            if (_rockCache.TryGetValue(key, out var cached)) { AddRockMesh(m, cached, Vector3.zero, Quaternion.identity, Vector3.one); if (solid && cached.v.Length != 0) RockCollider(cached, "Outcrop"); return; }
            var mass = MassLeg(c, r, h, yaw, seed, baseY, cuts, 32);
            Defer(m, key, new List<Leg> { mass }, solid, "Outcrop", null);
        }

        /// <summary>One quarried boulder at world c with per-axis radii. Each variant is built once and
        /// re-instanced; pick chooses the variant and yaw turns it.</summary>
        static void Boulder(Material m, Vector3 c, Vector3 radii, float yaw, int pick)
        {
            // Abs then modulo maps any pick, including negative ones, into range. Note that
            // Mathf.Abs(int.MinValue) overflows.
            int i = Mathf.Abs(pick) % _boulders.Length;
            if (_boulders[i] == null)
            {
                // independent rs per variant: building on demand can't perturb the layout's draw order
                var rs = new System.Random(9001 + i * 131);
                float R(float a, float b) => a + (float)rs.NextDouble() * (b - a);
                var prim = new List<Prim>(8);
                // Flat-faced core: 2–3 stacked slab courses, each a little narrower than the one below.
                int courses = 2 + rs.Next(2);
                float y = -0.75f;
                for (int k = 0; k < courses; k++)
                {
                    // The courses share about 1.7 in total height, each scaled by ±15%. With 2
                    // courses, each is about 0.85.
                    float H = 1.7f / courses * R(0.85f, 1.15f);   // slab height (≈1.7 at unit scale)
                    // Course k is 18% narrower per step: 1, 0.82, then 0.64.
                    float grow = 1f - k * 0.18f;
                    prim.Add(Bed(new Vector3(R(-0.1f, 0.1f), y + H * 0.5f, R(-0.1f, 0.1f)),
                                 new Vector3(0.95f * grow, H * 0.5f, 0.8f * grow),
                                 Quaternion.Euler(R(-6f, 6f), R(-30f, 30f), R(-6f, 6f)),
                                 Mathf.Min(0.3f, H * 0.42f), 0.22f));
                    // Stepping up by 92% of the height makes adjacent courses overlap slightly, so
                    // the union stays joined.
                    y += H * 0.92f;
                }
                prim.Add(Blob(new Vector3(R(-0.2f, 0.2f), 0f, 0f), new Vector3(0.85f, 0.7f, 0.72f),
                              Quaternion.identity, 0.3f));
                if (rs.NextDouble() < 0.7)
                    prim.Add(Joint(new Vector3(R(-0.3f, 0.3f), 0.1f, 0.6f), new Vector3(0.05f, 0.9f, 0.38f),
                                   Quaternion.Euler(R(-10f, 10f), R(-30f, 30f), 0f), 0.02f, 0.04f));
                _boulders[i] = Skin(MakeLeg(prim, cutY: -0.72f, a: new Vector3(-0.8f, 0f, 0f),
                                            b: new Vector3(0.8f, 0f, 0f), step: 0.2f, around: 18,
                                            capA: true, capB: true, tMax: 3f));
            }
            // Boulder variants are built at unit scale around the origin; position, yaw and
            // per-axis scale are applied per instance here.
            AddRockMesh(m, _boulders[i], c, Quaternion.Euler(0f, yaw, 0f), new Vector3(radii.x, radii.y, radii.z));
        }

        public static Mesh RockFaceMesh(Vector2[] line, float h0, float h1, float depth,
            int seed, float side)
        {
            // Rock faces are keyed on the end points of the line, not the middle ones, so lines
            // that differ only inside share a cached mesh.
            string key = $"face {seed} {line.Length} {line[0]} {line[line.Length - 1]} {h0} {h1} {depth} {side}";
            if (!_rockCache.TryGetValue(key, out var r))
            {
                r = BuildRun(line, h0, h1, depth, seed, side, 0f, 0.35f, 0.18f, null, 36, 0.34f);
                _rockCache[key] = r;
            }
            // An empty build returns null instead of an empty Mesh, so callers must check for it.
            if (r.v.Length == 0) return null;
            var mesh = new Mesh { name = "Zoo rock face " + seed };
            // 16-bit indices only reach 65535. Above 65000 vertices the mesh switches to 32-bit.
            mesh.indexFormat = r.v.Length > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32
                                                  : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.SetVertices(r.v);
            mesh.SetNormals(r.n);
            mesh.SetTriangles(r.t, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        public static Material RockSurface(string name) =>
            Surf(name, 0, new Color(0.58f, 0.49f, 0.38f), new Color(0.43f, 0.35f, 0.26f), 1f, 0.08f, 0.65f,
            false, -1e3f, 0.35f, 0f, 1f, 1f);

        /// <summary>Mesh collider built from the rock mesh itself, parented to the current chunk.</summary>
        static void RockCollider(RockMesh r, string name)
        {
            var mesh = new Mesh { name = "Zoo " + name + " collider", indexFormat =
                r.v.Length > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 :
                UnityEngine.Rendering.IndexFormat.UInt16 };
            mesh.SetVertices(r.v);
            mesh.SetTriangles(r.t, 0);
            mesh.RecalculateBounds();
            // The mesh is tracked for later disposal when an owner list exists; otherwise it is
            // left untracked.
            _owned?.Add(mesh);
            var co = new GameObject(name + " collider");
            // The collider goes under the current chunk, so Begin must have run before this.
            co.transform.SetParent(_chunk, false);
            co.AddComponent<MeshCollider>().sharedMesh = mesh;
        }
        #endregion

        #region Holes
        /// <summary>Fills the world-XZ interior footprints (bear, elephant, barn and wolf areas) that
        /// surface meshes are clipped against.</summary>
        static void Holes()
        {
            _holes.Clear();
            var bears = SwingZooPlan.Bears;
            // The bear footprint is cut off at -95.2 on its north edge rather than at the plan's
            // yMax.
            _holes.Add(Rect.MinMaxRect(bears.xMin, bears.yMin, bears.xMax, -95.2f));
            var eY = SwingZooPlan.ElephantYard;                               // elephant yard + trench pond
            // A narrower strip, 0.5 in from each end, overlaps the yard rectangle added next.
            _holes.Add(Rect.MinMaxRect(207f, eY.yMin + 0.5f, 213f, eY.yMax - 0.5f));
            _holes.Add(Rect.MinMaxRect(207f, eY.yMin, eY.xMax, eY.yMax));
            _holes.Add(SwingZooPlan.Barn); _holes.Add(SwingZooPlan.BearGallery);
            _holes.Add(SwingZooPlan.BearTunnel); _holes.Add(SwingZooPlan.Wolves);
            _holes.Add(SwingZooPlan.WolfBunker); _holes.Add(SwingZooPlan.WolfRamp);
        }

        static void ClipHoles(List<Vector3> v, List<int> t)
        {
            // With no holes the input lists are left untouched, including their heights.
            if (_holes.Count == 0) return;
            // Each triangle becomes a polygon of three XZ points, and later steps may turn it into
            // one with more corners.
            var tris = new List<Vector2[]>(t.Count / 3);   // XZ projections, kept parallel to indices for survivors
            for (int i = 0; i < t.Count; i += 3)
                tris.Add(new[] { new Vector2(v[t[i]].x, v[t[i]].z), new Vector2(v[t[i + 1]].x, v[t[i + 1]].z), new Vector2(v[t[i + 2]].x, v[t[i + 2]].z) });
            foreach (var r in _holes)
            {
                var next = new List<Vector2[]>(tris.Count + 16);
                for (int i = 0; i < tris.Count; i++)
                {
                    var poly = tris[i];
                    float minX = Mathf.Min(poly[0].x, Mathf.Min(poly[1].x, poly[2].x)), maxX = Mathf.Max(poly[0].x, Mathf.Max(poly[1].x, poly[2].x));
                    float minY = Mathf.Min(poly[0].y, Mathf.Min(poly[1].y, poly[2].y)), maxY = Mathf.Max(poly[0].y, Mathf.Max(poly[1].y, poly[2].y));
                    // Triangles whose XZ bounds miss the hole entirely are kept whole; touching
                    // only at an edge counts as a miss.
                    if (maxX <= r.xMin || minX >= r.xMax || maxY <= r.yMin || minY >= r.yMax) { next.Add(poly); continue; }
                    // Each overlapping triangle is split into up to four pieces around the
                    // rectangle: l left of xMin, then rb from xMin rightwards is split again at
                    // xMax.
                    var l = Clip(poly, 0, r.xMin, false); var rb = Clip(poly, 0, r.xMin, true);
                    var rr = Clip(rb, 0, r.xMax, true); var ll = Clip(rb, 0, r.xMax, false);   // l: left of xMin; rr: right of xMax
                    // The bands south and north are cut only from ll, so the corner regions
                    // already belong to l or rr and nothing is emitted twice. What lies inside the
                    // rectangle is dropped.
                    var bo = Clip(ll, 1, r.yMin, false);                        // bo: south of yMin (the ll remainder spans exactly xMin..xMax)
                    var co = Clip(ll, 1, r.yMax, true);                    // co: north of yMax
                    // Clip returns null for pieces that are empty or have no area, so the length
                    // check filters out both.
                    foreach (var q in new[] { l, rr, bo, co }) if (q is { Length: >= 3 }) next.Add(q);
                }
                tris = next;
            }
            // The mesh is rebuilt from scratch: every surviving polygon gets its own vertices at y
            // = 0 and is fanned from its first corner, so shared vertices and any source heights
            // are not kept.
            v.Clear(); t.Clear();
            foreach (var poly in tris)
            {
                int b = v.Count;
                foreach (var p in poly) v.Add(new Vector3(p.x, 0f, p.y));
                for (int i = 1; i + 1 < poly.Length; i++) { t.Add(b); t.Add(b + i); t.Add(b + i + 1); }
            }
        }

        /// <summary>Keep points above (or below) at on the axis; add edge crossings (intersection clip).</summary>
        static Vector2[] Clip(Vector2[] poly, int axis, float at, bool above)
        {
            if (poly == null || poly.Length < 3) return null;
            var o = new List<Vector2>(poly.Length + 2);
            for (int i = 0; i < poly.Length; i++)
            {
                var a = poly[i]; var bb = poly[(i + 1) % poly.Length];
                float da = (axis == 0 ? a.x : a.y) - at, db = (axis == 0 ? bb.x : bb.y) - at;    // a,b = edge endpoints, da,db = their signed distance from at
                if (!above) { da = -da; db = -db; }
                // A point lying exactly on the line counts as inside for both sides, so a vertex
                // on the cut can appear in both halves.
                bool inA = da >= 0f, inB = db >= 0f;
                if (inA) o.Add(a);
                // The fraction da / (da - db) is where the signed distance reaches zero. For
                // example, da = 1 and db = -3 gives 0.25 of the way from a to bb. This only runs
                // when the signs differ, so the divisor is never zero.
                if (inA != inB) o.Add(Vector2.Lerp(a, bb, da / (da - db)));      // exact crossing, intersection clip
            }
            if (o.Count < 3) return null;
            // Twice the shoelace area. Pieces under 1e-5 are degenerate slivers and are returned
            // as null.
            float area = 0f;                                           // drop slivers
            for (int i = 0; i < o.Count; i++) { var p = o[i]; var q = o[(i + 1) % o.Count]; area += p.x * q.y - q.x * p.y; }
            return Mathf.Abs(area) < 1e-5f ? null : o.ToArray();
        }
        #endregion

        #region Water
        static void Moat(Rect r, bool alongU, int pub, float lip, float bank, int seed,
                         float waterY = -1f, float floorY = -1.65f, float bankTop = 0f)
        {
            // the shared palette serves every moat; a waterline of its own needs its own
            // material instance, identically lit.
            Material Wet(Material src) { var m = new Material(src) { name = src.name + " at " + waterY.ToString("0.0") }; if (m.HasProperty("_WetLine")) m.SetFloat("_WetLine", waterY); return m; }
            // lip is raised by bankTop once here, and both rock-rim branches use the raised value.
            float flat = floorY, water = waterY; lip += bankTop;
            Material stoneMoat = _m.stoneMoat, rockMoat = _m.rockMoat, concreteMoat = _m.concreteMoat;
            // A separate wet-line material is only cloned when the water sits away from the
            // default -1. Each clone is a new Material on every call.
            if (Mathf.Abs(waterY - -1f) > 0.01f) { stoneMoat = Wet(stoneMoat); rockMoat = Wet(rockMoat); concreteMoat = Wet(concreteMoat); }
            FlatRect(_m.mud, r, flat, 3f);                                      // dark gravel bottom
            Span(null, r.xMin, r.xMax, flat - 0.6f, flat, r.yMin, r.yMax, true); // trench floor
            // Water is inset by 0.01 on each side, so its edges do not z-fight with the walls.
            FlatRect(_m.water, Rect.MinMaxRect(r.xMin + 0.01f, r.yMin + 0.01f, r.xMax - 0.01f, r.yMax - 0.01f), water, 4f);
            if (alongU)                                                         // along U: public end is a V face
            {
                float vFace = pub > 0 ? r.yMax : r.yMin;
                Span(stoneMoat, r.xMin, r.xMax, flat - 0.1f, 0.02f, vFace, vFace + pub * 0.45f, true);  // mortared stone wall, top at 0
                float vDog = pub > 0 ? r.yMin : r.yMax;                         // dog side: shallow into bank
                // The rim point order flips with pub, so the run's facing side stays toward the
                // water. It reaches 0.4 beyond each end to meet the end walls.
                var rim = pub > 0 ? new[] { new Vector2(r.xMin - 0.4f, vDog), new Vector2(r.xMax + 0.4f, vDog) }
                                  : new[] { new Vector2(r.xMax + 0.4f, vDog), new Vector2(r.xMin - 0.4f, vDog) };
                RockRun(rockMoat, rim, -flat + lip, -flat + lip, bank, seed, 1f, flat, 0.15f, 0.12f, null, true, 30, 0.42f);  // Gorge-cut rock overhangs the water
                foreach (float ux in new[] { r.xMin, r.xMax })
                    Span(concreteMoat, ux - (ux == r.xMin ? 0.4f : 0f), ux + (ux == r.xMax ? 0.4f : 0f), flat - 0.1f, 0.02f, r.yMin, r.yMax, true);
            }
            else                                                                // along V: public end is a U face
            {
                float uFace = pub > 0 ? r.xMax : r.xMin;
                Span(stoneMoat, uFace, uFace + pub * 0.45f, flat - 0.1f, 0.02f, r.yMin, r.yMax, true);
                float uDog = pub > 0 ? r.xMin : r.xMax;
                var rim = pub > 0 ? new[] { new Vector2(uDog, r.yMax + 0.4f), new Vector2(uDog, r.yMin - 0.4f) }
                                  : new[] { new Vector2(uDog, r.yMin - 0.4f), new Vector2(uDog, r.yMax + 0.4f) };
                RockRun(rockMoat, rim, -flat + lip, -flat + lip, bank, seed, 1f, flat, 0.15f, 0.12f, null, true, 30, 0.42f);
                foreach (float vy in new[] { r.yMin, r.yMax })
                    Span(concreteMoat, r.xMin, r.xMax, flat - 0.1f, 0.02f, vy - (vy == r.yMin ? 0.4f : 0f), vy + (vy == r.yMax ? 0.4f : 0f), true);
            }
        }
        #endregion

        #region Pieces
        /// <summary>Rail coping wall: span + rebated cap band so railings have something to grip. Rock
        /// pits stay `Mass` only — dogs must fail there, not jailbreak over the lip.</summary>
        static void Parapet(Vector2 a, Vector2 b, float h, float thick)
        {                                                                       // concrete/stone parapet, rebated cap band for rails
            Wall(_m.stone, a, b, 0, h - 0.1f, thick);
            // The cap starts at h - 0.1, overlapping the top of the wall body, and is 0.12 thicker
            // in total so it stands out on both faces.
            Wall(_m.coping, a, b, h - 0.1f, h + 0.02f, thick + 0.12f);
        }
        #endregion

        #region Plumbing
        // Mesh batching: unity is cheap with verts, expensive per object — collapse per-material, build,
        // then cull each chunk with a LOD group.
        static void Begin(string name, bool cull = true, float y = 0f)
        { _chunk = new GameObject(name).transform; _chunk.SetParent(_root, false); _chunk.localPosition = new Vector3(0, y, 0); _solids = new GameObject("Solid").transform; _solids.SetParent(_chunk, false); _bags.Clear(); _cullChunk = cull; }
        static void End()
        {
            var rs = new List<Renderer>(_bags.Count);
            foreach (var kv in _bags)
            {
                var b = kv.Value; if (b.t.Count == 0) continue;
                // Bags always use 32-bit indices, because a merged material can pass the 16-bit
                // limit.
                var mesh = new Mesh { name = _chunk.name + " · " + kv.Key.name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                mesh.SetVertices(b.v); mesh.SetUVs(0, b.uv); mesh.SetTriangles(b.t, 0);
                // The Sprites/Default shader multiplies by vertex colour, so it gets all-white
                // colours or the mesh would render tinted.
                if (kv.Key.shader != null && kv.Key.shader.name == "Sprites/Default") { var wht = new Color32[b.v.Count]; for (int i = 0; i < wht.Length; i++) wht[i] = new Color32(255, 255, 255, 255); mesh.colors32 = wht; }
                // Supplied normals are used only when every vertex has one. Otherwise they are
                // recomputed from the triangles.
                if (b.n.Count == b.v.Count) mesh.SetNormals(b.n); else mesh.RecalculateNormals(); mesh.RecalculateBounds();
                _owned?.Add(mesh);
                var go = new GameObject(kv.Key.name, typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(_chunk, false);
                go.GetComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.GetComponent<MeshRenderer>(); mr.sharedMaterial = kv.Key;
                if (_quiet.Contains(kv.Key)) { mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false; }
                rs.Add(mr);
            }
            // A single LOD level culls the whole chunk once it covers less than 0.6% of screen
            // height. The LOD group is skipped when the chunk has nothing to render.
            if (_cullChunk && rs.Count > 0) { var lg = _chunk.gameObject.AddComponent<LODGroup>(); lg.SetLODs(new[] { new LOD(0.006f, rs.ToArray()) }); lg.RecalculateBounds(); }
            _bags.Clear();
        }
        static Bag Of(Material m) { if (!_bags.TryGetValue(m, out var b)) { b = new Bag(); _bags[m] = b; } return b; }
        #endregion

        #region Primitives

        static void Box(Material m, Vector3 c, Vector3 s, float yaw = 0f) => BoxQ(m, c, s, Quaternion.Euler(0, yaw, 0));
        static void BoxQ(Material m, Vector3 c, Vector3 s, Quaternion q)
        {
            var b = Of(m);
            Vector3 h = s * 0.5f;
            // P: corner in box space (±1 per axis) to world; UVs tile every 2 m per face
            Vector3 P(float x, float y, float z) => c + q * new Vector3(x * h.x, y * h.y, z * h.z);
            void Face(Vector3 a, Vector3 bb, Vector3 cc, Vector3 d, float w, float hh)
            {
                int i = b.v.Count;
                b.v.Add(a); b.v.Add(bb); b.v.Add(cc); b.v.Add(d);
                b.uv.Add(new Vector2(0, 0)); b.uv.Add(new Vector2(0, hh * 0.5f));
                b.uv.Add(new Vector2(w * 0.5f, hh * 0.5f)); b.uv.Add(new Vector2(w * 0.5f, 0));
                b.t.Add(i); b.t.Add(i + 1); b.t.Add(i + 2); b.t.Add(i); b.t.Add(i + 2); b.t.Add(i + 3);
            }
            Face(P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1), P(1, -1, -1), s.x, s.y);
            Face(P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), P(-1, -1, 1), s.x, s.y);
            Face(P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), P(-1, -1, -1), s.z, s.y);
            Face(P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), P(1, -1, 1), s.z, s.y);
            Face(P(-1, 1, -1), P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1), s.x, s.z);
            Face(P(-1, -1, 1), P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), s.x, s.z);
        }
        static void Span(Material m, float u0, float u1, float y0, float y1, float v0, float v1, bool solid = false)
        {
            var c = new Vector3((u0 + u1) * .5f, (y0 + y1) * .5f, (v0 + v1) * .5f);
            var s = new Vector3(Mathf.Abs(u1 - u0), Mathf.Abs(y1 - y0), Mathf.Abs(v1 - v0));
            // When m is null only the collider is made. The second if sits on the same line but
            // runs no matter what m is.
            if (m != null) Box(m, c, s); if (solid) Solid(c, s);
        }
        static void Wall(Material m, Vector2 a, Vector2 b, float y0, float y1, float thick, bool solid = true)
        {
            var d = b - a; float len = d.magnitude; if (len < .01f) return;
            // Atan2(x, y) measures from +z, so yaw 0 means a wall running along +z. Its length
            // goes on box z and its thickness on box x.
            float yaw = Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg;               // box +z rides along d.normalized
            var c = new Vector3((a.x + b.x) * .5f, (y0 + y1) * .5f, (a.y + b.y) * .5f);
            var s = new Vector3(thick, y1 - y0, len);
            if (m != null) Box(m, c, s, yaw);
            if (solid) Solid(c, s, yaw);
        }
        static void Solid(Vector3 c, Vector3 s, float yaw = 0f) // collision box under the current chunk's Solid node
        { var go = new GameObject("Solid"); go.transform.SetParent(_solids, false); go.transform.localPosition = c; go.transform.localRotation = Quaternion.Euler(0, yaw, 0); go.AddComponent<BoxCollider>().size = s; }

        /// <summary>Capped cylinder of radius r from a to b.</summary>
        static void Rod(Material m, Vector3 a, Vector3 b, float r, int sides = 8)
        {
            var bag = Of(m);
            Vector3 axis = b - a;
            float len = axis.magnitude;
            if (len < 0.0001f) return;
            var rot = Quaternion.FromToRotation(Vector3.up, axis / len);     // cylinder local +y onto the axis
            int b0 = bag.v.Count;
            // sides+1 rim rings are made, so the seam's first and last columns get their own U = 0
            // and U = 1.
            for (int i = 0; i <= sides; i++)
            {
                float ang = i / (float)sides * Mathf.PI * 2f;
                Vector3 rim = rot * new Vector3(Mathf.Cos(ang) * r, 0, Mathf.Sin(ang) * r);
                bag.v.Add(a + rim); bag.v.Add(b + rim);
                bag.uv.Add(new Vector2(i / (float)sides, 0)); bag.uv.Add(new Vector2(i / (float)sides, len * 0.5f));  // one tile per 2 m of length
            }
            for (int i = 0; i < sides; i++)
            {
                int p = b0 + i * 2, q = b0 + (i + 1) * 2;
                bag.t.Add(p); bag.t.Add(p + 1); bag.t.Add(q + 1); bag.t.Add(p); bag.t.Add(q + 1); bag.t.Add(q);
            }
            int c0 = bag.v.Count;
            bag.v.Add(a); bag.uv.Add(Vector2.zero);
            int c1 = bag.v.Count;
            bag.v.Add(b); bag.uv.Add(Vector2.zero);
            for (int i = 0; i < sides; i++)
            {
                int p = b0 + i * 2, q = b0 + (i + 1) * 2;
                // Cap centres use UV zero, and the winding at each end is reversed so both caps
                // face outward.
                bag.t.Add(c0); bag.t.Add(q); bag.t.Add(p);
                bag.t.Add(c1); bag.t.Add(p + 1); bag.t.Add(q + 1);
            }
        }

        /// <summary>Upright drum of radius r, axis f..f+h.</summary>
        static void Drum(Material m, Vector3 f, float r, float h, int sides = 16) => Rod(m, f, f + Vector3.up * h, r, sides);

        /// <summary>Icosphere lump at c scaled by radii; yaw and tip rotate it in place.</summary>
        static void Lump(Material m, Vector3 c, Vector3 radii, float yaw = 0f, float tip = 0f)
        {
            // The unit icosphere is built once and shared by every lump.
            if (_icoV == null) { _icoV = new List<Vector3>(); _icoT = new List<int>(); SwingCentralPark.AddIco(_icoV, _icoT, Vector3.zero, 1f, 1f, 0f); }
            var b = Of(m); int b0 = b.v.Count;
            var rot = Quaternion.Euler(tip, yaw, tip * 0.5f);
            foreach (var v in _icoV) { var p = c + rot * new Vector3(v.x * radii.x, v.y * radii.y, v.z * radii.z); b.v.Add(p); b.uv.Add(new Vector2(p.x * .3f, p.z * .3f + p.y * .3f)); }
            foreach (int i in _icoT) b.t.Add(b0 + i);
        }

        // Flat horizontal polygon at height y, ear-clipped into triangles.
        static void Flat(Material m, IList<Vector2> poly, float y, float tile = 4f)
        {
            float Cr(Vector2 t, Vector2 u, Vector2 v) => (u.x - t.x) * (v.y - t.y) - (u.y - t.y) * (v.x - t.x);
            var b = Of(m); int n = poly.Count, b0 = b.v.Count;
            for (int i = 0; i < n; i++) { b.v.Add(new Vector3(poly[i].x, y, poly[i].y)); b.uv.Add(poly[i] / tile); }
            var rem = new List<int>(n); for (int i = 0; i < n; i++) rem.Add(i);
            int safety = 0;
            // The n*n limit stops the loop on polygons where no ear is ever found.
            while (rem.Count > 3 && safety++ < n * n)
            {
                bool cut = false;
                for (int k = 0; k < rem.Count; k++)
                {
                    int pr = rem[(k - 1 + rem.Count) % rem.Count], c = rem[k], nx = rem[(k + 1) % rem.Count];
                    Vector2 p = poly[pr], q = poly[c], r = poly[nx];
                    // Counter-clockwise input is assumed; ears on clockwise polygons are rejected
                    // as reflex.
                    if (Cr(p, q, r) <= 1e-6f) continue;                 // reflex (or collinear) vertex
                    bool empty = true;
                    for (int j = 0; j < rem.Count && empty; j++) { int s = rem[j]; if (s != pr && s != c && s != nx && Cr(p, q, poly[s]) >= 0 && Cr(q, r, poly[s]) >= 0 && Cr(r, p, poly[s]) >= 0) empty = false; }
                    // The triangle is stored as pr, nx, c, reversing the order so an upward face
                    // results from the XZ to XYZ mapping.
                    if (empty) { b.t.Add(b0 + pr); b.t.Add(b0 + nx); b.t.Add(b0 + c); rem.RemoveAt(k); cut = true; break; }
                }
                if (!cut) break;
            }
            if (rem.Count == 3) { b.t.Add(b0 + rem[0]); b.t.Add(b0 + rem[2]); b.t.Add(b0 + rem[1]); }
        }
        static void FlatRect(Material m, Rect r, float y, float tile = 4f)
            => Flat(m, new[] { new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMin), new Vector2(r.xMax, r.yMax), new Vector2(r.xMin, r.yMax) }, y, tile);
        static Vector2[] Ellipse(Vector2 c, float ru, float rv, int n = 40)
        { var p = new Vector2[n]; for (int i = 0; i < n; i++) { float a = i * Mathf.PI * 2f / n; p[i] = c + new Vector2(Mathf.Cos(a) * ru, Mathf.Sin(a) * rv); } return p; }
        #endregion
    }
}
