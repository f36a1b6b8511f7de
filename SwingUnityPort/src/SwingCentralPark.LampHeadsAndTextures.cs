/*
 * Builds and animates the park's lamp posts and lamp heads, and supplies shared mesh, texture and
 * material helpers for the rest of the park build. Posts and heads each live in one combined mesh,
 * and lamp k owns the vertices from entry k up to entry k+1 of an offset table (_postV0, _headV0).
 * Hiding or felling a lamp edits a live vertex array and uploads it, while the rest arrays stay
 * untouched so StandLamps can copy them back. BindLampPosts fills the post state that FellLamp and
 * StandLamps check, so until it succeeds both do nothing to posts. The geometry helpers append
 * into caller-owned vertex and index lists, offsetting new indices by the list's current count.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort {

public static partial class SwingCentralPark {

    public static void LampHeadDark(int k, bool dark) {
        // k + 1 must be a valid index because the head offset table has one closing entry beyond
        // the last lamp.
        if (_headV0 == null || k < 0 || k + 1 >= _headV0.Length) return;
        // A felled head has already been collapsed in both meshes, so toggling it here would bring
        // back a globe that lies on the ground as a separate object.
        if (_headFelled != null && _headFelled[k]) return;
        Show(_headLitV, k, !dark);
        Show(_headDarkV, k, dark);
        // Only the CPU arrays change here; many lamps can be switched and then sent to the GPU
        // with one FlushLampHeads call.
        _headDirty = true;
    }

    public static void FlushLampHeads() {
        if (!_headDirty) return;
        _headDirty = false;
        // Reassigning _headBounds after the upload keeps the mesh bounds fixed, whatever positions
        // the collapsed heads give.
        if (_headLit) { _headLit.SetVertices(_headLitV); _headLit.bounds = _headBounds; }
        if (_headDark) { _headDark.SetVertices(_headDarkV); _headDark.bounds = _headBounds; }
    }

    static void BindLampPosts(Transform holder, List<int> postV0, List<Vector2> lamps) {
        // Posts from an earlier bind are cleared and every field is reset first, so a failed
        // lookup below leaves no stale state for FellLamp or StandLamps.
        SwingLampImpacts.ClearPosts(SwingLampImpacts.PostKind.Park);
        _postMesh = null; _postCol = null; _postMat = null; _postV0 = null; _postFelled = null; _postsStanding = 0;
        var pTf = holder.Find("ParkLampPosts");
        // postV0 needs exactly one more entry than there are lamps, because it is the
        // closing-offset table that FellLamp reads as _postV0[k + 1].
        if (pTf == null || postV0.Count != lamps.Count + 1) return;
        _postMesh = pTf.GetComponent<MeshFilter>().sharedMesh;
        if (_postMesh == null) return;
        _postCol = pTf.GetComponent<MeshCollider>();
        var pMr = pTf.GetComponent<MeshRenderer>();
        _postMat = pMr != null ? pMr.sharedMaterial : null;
        _postRest = _postMesh.vertices;
        // _postRest keeps the standing pose; only the clone is edited, so StandLamps can restore
        // any range from the rest array.
        _postLive = (Vector3[])_postRest.Clone();
        _postTris = _postMesh.triangles;
        _postV0 = postV0.ToArray();
        _postFelled = new bool[lamps.Count];
        _postFoot = new Vector3[lamps.Count];
        _postsStanding = lamps.Count;
        for (int i = 0; i < lamps.Count; i++) {
            // The lamp's 2D y is used as world z, and _postFoot stays in unscaled units; FellLamp
            // divides by U to get a transform position.
            _postFoot[i] = new Vector3(lamps[i].x, _top, lamps[i].y);
            SwingLampImpacts.AddPost(SwingLampImpacts.PostKind.Park, _postFoot[i], 0.95f,
                19.900002f, i, _postCol);
        }
    }

    public static void FellLamp(int k, float nx, float nz, float speed) {
        // Returns at once for an unbound park, an out-of-range index or a lamp already down, so
        // each post falls at most once until StandLamps resets it.
        if (_postMesh == null || _postFelled == null || k < 0 || k >= _postFelled.Length || _postFelled[k]) return;
        _postFelled[k] = true;
        _postsStanding--;
        var foot = _postFoot[k] / U;
        int v0 = _postV0[k], vc = _postV0[k + 1] - v0;
        // The shaft is cut from the rest pose, so the falling copy looks like the standing post
        // even though the live copy is about to be collapsed.
        Mesh shaft = SwingLampImpacts.Slice(_postRest, _postTris, v0, vc, foot, "FallenParkLamp");
        var platform = new List<Transform>(1);
        // The globe step is skipped when head data is missing, and the post then falls without a
        // globe on it.
        if (_headV0 != null && _headTris != null && _headFelled != null && k + 1 < _headV0.Length) {
            int g0 = _headV0[k], gc = _headV0[k + 1] - g0;
            var glob = new GameObject("FallenParkLampGlobe", typeof(MeshFilter), typeof(MeshRenderer));
            glob.transform.position = foot;
            glob.GetComponent<MeshFilter>().sharedMesh = SwingLampImpacts.Slice(_headRest, _headTris,
                g0, gc, foot, "FallenParkLampGlobe");
            var gMr = glob.GetComponent<MeshRenderer>();
            if (_headDarkMat != null) gMr.sharedMaterial = _headDarkMat;
            gMr.shadowCastingMode = ShadowCastingMode.Off;
            var gCol = glob.AddComponent<SphereCollider>();
            // Collider centre and radius are given in the same unscaled units and divided by U, as
            // for the foot.
            gCol.center = new Vector3(0f, 18.2f / U, 0f);
            gCol.radius = 1.7f / U;
            // The globe transform goes in the platform list handed to SpawnPostFaller with the
            // shaft.
            platform.Add(glob.transform);
            // Marked felled before hiding so LampHeadDark leaves this head collapsed from now on.
            _headFelled[k] = true;
            // The head vertex change is bracketed by NoteVerts true before and false after, and
            // the same pattern wraps the post edit below.
            SwingReplay.NoteVerts(_headLit, true); SwingReplay.NoteVerts(_headDark, true);
            Show(_headLitV, k, false); Show(_headDarkV, k, false); _headDirty = true;
            FlushLampHeads();
            SwingReplay.NoteVerts(_headLit, false); SwingReplay.NoteVerts(_headDark, false);
        }
        SwingReplay.NoteVerts(_postMesh, true);
        // Every vertex of the post collapses onto the foot, so its triangles shrink to zero area
        // and vanish from the standing mesh without changing the index buffer.
        for (int i = v0; i < v0 + vc; i++) _postLive[i] = foot;
        _postMesh.SetVertices(_postLive);
        SwingReplay.NoteVerts(_postMesh, false);
        // The collider is rebuilt so the knocked-down post no longer blocks anything.
        CookPosts();
        SwingLampImpacts.DarkenBulb(SwingLampImpacts.PostKind.Park, SwingStreetLamps.ParkBulb(k));
        SwingLampImpacts.SpawnPostFaller(SwingLampImpacts.PostKind.Park, shaft, _postMat, foot,
            19.900002f, 0.95f, nx, nz, speed, platform);
    }

    static void CookPosts() {
        if (_postCol == null) return;
        // With every post down the whole mesh is degenerate, so the collider is switched off
        // instead of being cooked.
        if (_postsStanding <= 0) { _postCol.enabled = false; return; }
        _postCol.cookingOptions = MeshColliderCookingOptions.CookForFasterSimulation
            | MeshColliderCookingOptions.EnableMeshCleaning | MeshColliderCookingOptions.WeldColocatedVertices
            | MeshColliderCookingOptions.UseFastMidphase;
        // Clearing sharedMesh before assigning the same mesh again makes the collider take the
        // edited vertices.
        _postCol.sharedMesh = null;
        _postCol.sharedMesh = _postMesh;
        _postCol.enabled = true;
    }

    public static int StandLamps() {
        int stood = 0;
        if (_postMesh != null && _postFelled != null && _postRest != null && _postLive != null && _postV0 != null) {
            // Both bounds are checked so a posts table shorter than the felled array can't be read
            // past its end.
            for (int k = 0; k < _postFelled.Length && k + 1 < _postV0.Length; k++) {
                if (!_postFelled[k]) continue;
                _postFelled[k] = false;
                _postsStanding++;
                stood++;
                int v0 = _postV0[k], v1 = _postV0[k + 1];
                if (v0 >= 0 && v1 <= _postLive.Length && v1 > v0)
                    System.Array.Copy(_postRest, v0, _postLive, v0, v1 - v0);
                if (_headFelled != null && _headV0 != null && k < _headFelled.Length && _headFelled[k]) {
                    _headFelled[k] = false;
                    // A restored head always comes back lit, whatever state it was in before it
                    // fell.
                    Show(_headLitV, k, true); Show(_headDarkV, k, false); _headDirty = true;
                }
            }
            // One upload, recook and flush covers all restored lamps; nothing is sent when none
            // were down.
            if (stood > 0) { _postMesh.SetVertices(_postLive); CookPosts(); FlushLampHeads(); }
        }
        // Called even when stood is zero, so the impact records for park posts are reset every
        // time.
        SwingLampImpacts.StandPosts(SwingLampImpacts.PostKind.Park);
        if (stood > 0) Debug.Log($"[SWING] park · {stood} knocked-down lamp{(stood == 1 ? "" : "s")} stood up again");
        return stood;
    }

    // Restore one head's vertices from the rest pose, or collapse them onto their centroid to hide it.
    static void Show(Vector3[] v, int k, bool show) {
        int v0 = _headV0[k], v1 = _headV0[k + 1];
        // A bad or empty range leaves the array as it is. The centroid below is always taken from
        // _headRest, so hiding gives the same point whatever the array holds.
        if (v0 < 0 || v1 > v.Length || v1 <= v0) return;
        if (show) { System.Array.Copy(_headRest, v0, v, v0, v1 - v0); return; }
        Vector3 c = Vector3.zero;
        for (int i = v0; i < v1; i++) c += _headRest[i];
        c /= (v1 - v0);
        for (int i = v0; i < v1; i++) v[i] = c;
    }
    /// <summary>
    /// Corner index bits choose the sign of each half-extent: bit 0 for x, bit 1 for y, bit 2 for
    /// z, so i = 5 is (+x, −y, +z). Corners are then turned by rot about the vertical axis around
    /// c.
    /// </summary>
    static void AddBoxAt(List<Vector3> v, List<int> t, Vector3 c, Vector3 s, float rot) {
        Vector3 h = s * 0.5f;
        int b = v.Count;
        float cs = Mathf.Cos(rot), sn = Mathf.Sin(rot);
        for (int i = 0; i < 8; i++) {
            float lx = (i & 1) == 0 ? -h.x : h.x, ly = (i & 2) == 0 ? -h.y : h.y, lz = (i & 4) == 0 ? -h.z : h.z;
            v.Add(c + new Vector3(lx * cs + lz * sn, ly, -lx * sn + lz * cs));
        }
        // Twelve triangles over the eight corners, shifted by b so they point at this box's
        // vertices and not the first box in the list.
        foreach (int i in new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 })
            t.Add(b + i);
    }

    // Plain mesh under root. uvOf, when supplied, picks each vertex's UV from its position in metres;
    // otherwise the world x/z is tiled every 54 m.
    static void EmitMesh(Transform root, string name, List<Vector3> v, List<int> i, Material mat, List<Mesh> owned,
            bool shadows, bool collide = false, System.Func<float, float, Vector2> uvOf = null) {
        // An empty list makes no mesh and no GameObject.
        if (v.Count == 0) return;
        var mesh = new Mesh { name = name + "_Mesh" };
        // 32-bit indices let one combined mesh go past 65,535 vertices.
        mesh.indexFormat = IndexFormat.UInt32;
        var uv = new List<Vector2>(v.Count);
        for (int k = 0; k < v.Count; k++)
            uv.Add(uvOf != null ? uvOf(v[k].x * U, v[k].z * U) : new Vector2(v[k].x * U / 54f, v[k].z * U / 54f));
        mesh.SetVertices(v);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(i, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        // A given list collects each created mesh; with null the mesh is only referenced by the
        // new object.
        owned?.Add(mesh);
        var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
        go.transform.SetParent(root, false);
        go.GetComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.GetComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        if (!shadows) mr.shadowCastingMode = ShadowCastingMode.Off;
        // The collider uses the render mesh itself.
        if (collide) go.AddComponent<MeshCollider>().sharedMesh = mesh;
    }

    static void AddBox(List<Vector3> v, List<int> t, Vector3 c, Vector3 s) {
        Vector3 h = s * 0.5f;
        int b = v.Count;
        for (int i = 0; i < 8; i++)
            v.Add(c + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
        foreach (int i in new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 })
            t.Add(b + i);
    }

    /// <summary>Open-ended frustum from rim A to rim B; neither end is capped.</summary>
    public static void AddTaper(List<Vector3> v, List<int> t, Vector3 a, Vector3 b, float rA, float rB, int sides) {
        // Rims are interleaved: vertex b0 + 2i is on rim A and b0 + 2i + 1 is on rim B, both at
        // angle i. Each call adds 2 × sides vertices.
        int b0 = v.Count;
        for (int i = 0; i < sides; i++) {
            float th = i / (float)sides * Mathf.PI * 2f;
            float cs = Mathf.Cos(th), sn = Mathf.Sin(th);
            v.Add(a + new Vector3(cs * rA, 0f, sn * rA));
            v.Add(b + new Vector3(cs * rB, 0f, sn * rB));
        }
        for (int i = 0; i < sides; i++) {
            // The modulo wraps the last side back to the first pair, closing the tube without a
            // duplicate seam vertex.
            int a0 = b0 + i * 2, a1 = b0 + ((i + 1) % sides) * 2;
            t.Add(a0); t.Add(a0 + 1); t.Add(a1 + 1); t.Add(a0); t.Add(a1 + 1); t.Add(a1);
        }
    }

    // A straight cone with a capped base, triangulated by hand.
    static void AddCone(List<Vector3> v, List<int> t, Vector3 baseC, float r, float h, int sides, float yaw) {
        // Layout is one apex, then sides rim vertices, then one base centre, so each cone adds
        // sides + 2 vertices.
        int apex = v.Count;
        v.Add(baseC + Vector3.up * h);
        for (int i = 0; i < sides; i++) {
            float a = i / (float)sides * Mathf.PI * 2f + yaw;
            v.Add(baseC + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
        }
        int baseV = v.Count;
        v.Add(baseC);
        for (int i = 0; i < sides; i++) {
            int p0 = apex + 1 + i, p1 = apex + 1 + (i + 1) % sides;
            t.Add(apex); t.Add(p1); t.Add(p0);
            // The cap triangles list the rim in the opposite order to the side triangles, so the
            // base faces away from the apex.
            t.Add(baseV); t.Add(p0); t.Add(p1);
        }
    }

    // A pine — three stacked cones on one trunkline, each turned a little further in yaw.
    public static void AddConifer(List<Vector3> v, List<int> t, Vector3 baseC, float r, float h, int sides, float yaw) {
        // Tiers start at 0, 0.30h and 0.60h and overlap: with h = 10 they span 0–5.2, 3–8.2 and
        // 6–10, so the top tier's apex is at exactly h.
        AddCone(v, t, baseC, r, h * 0.52f, sides, yaw);
        AddCone(v, t, baseC + Vector3.up * (h * 0.30f), r * 0.74f, h * 0.52f, sides, yaw + 0.7f);
        AddCone(v, t, baseC + Vector3.up * (h * 0.60f), r * 0.48f, h * 0.40f, sides, yaw + 1.4f);
    }

    // An icosphere subdivided once: radius r, stretched vertically by tall and turned by yaw.
    public static void AddIco(List<Vector3> v, List<int> t, Vector3 c, float r, float tall, float yaw) {
        // The twelve golden-ratio points are the corners of a regular icosahedron, and the twenty
        // triples below are its faces.
        float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
        var pos = new List<Vector3> {
            new Vector3(-1,  phi, 0), new Vector3( 1,  phi, 0), new Vector3(-1, -phi, 0), new Vector3( 1, -phi, 0),
            new Vector3(0, -1,  phi), new Vector3(0,   1,  phi), new Vector3(0,  -1, -phi), new Vector3(0,   1, -phi),
            new Vector3( phi, 0, -1), new Vector3( phi, 0, 1), new Vector3(-phi, 0, -1), new Vector3(-phi, 0, 1)
        };
        var idx = new[] {
            0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
            3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1
        };
        var tri = new List<int>();
        var mid = new Dictionary<long, int>();
        int Mid(int a, int b) {
            // The smaller index goes in the high 32 bits, so edge (a, b) and edge (b, a) give the
            // same key. Each shared edge gets one midpoint: 12 + 30 = 42 vertices and 80
            // triangles.
            long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
            if (mid.TryGetValue(key, out int m)) return m;
            pos.Add(((pos[a] + pos[b]) * 0.5f).normalized);
            mid[key] = pos.Count - 1;
            return pos.Count - 1;
        }
        for (int i = 0; i < idx.Length; i += 3) {
            int a = idx[i], b = idx[i + 1], d = idx[i + 2];
            int ab = Mid(a, b), bc = Mid(b, d), ca = Mid(d, a);
            // Each face splits into three corner triangles and one middle triangle.
            tri.AddRange(new[] { a, ab, ca, b, bc, ab, d, ca, bc, ab, bc, ca });
        }
        int v0 = v.Count;
        float cs = Mathf.Cos(yaw), sn = Mathf.Sin(yaw);
        foreach (var p in pos) {
            // The original corners are not unit length, so every point is normalized here before
            // scaling: r across, r × tall up.
            Vector3 u = p.normalized;
            float x = u.x * r, z = u.z * r;
            v.Add(c + new Vector3(x * cs + z * sn, u.y * r * tall, -x * sn + z * cs));
        }
        foreach (int i in tri) t.Add(v0 + i);
    }

    static GameObject Box(Transform parent, string name, float x, float y, float z, float w, float h, float d, Material mat, bool collider, bool tileToWorld = false) {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.SetParent(parent, false);
        // Position and size come in unscaled units with the position as the centre, and are
        // divided by U like the other geometry.
        go.transform.position = new Vector3(x, y, z) / U;
        go.transform.localScale = new Vector3(w, h, d) / U;
        var mr = go.GetComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        if (tileToWorld) {
            var mpb = new MaterialPropertyBlock();
            mr.GetPropertyBlock(mpb);
            // Tiling w/54 by d/54, offset by the box's minimum x and z over 54, lines the texture
            // up with EmitMesh's 54 m world tiling; a 108-wide box repeats it twice.
            mpb.SetVector("_MainTex_ST", new Vector4(w / 54f, d / 54f, (x - w * 0.5f) / 54f, (z - d * 0.5f) / 54f));
            mr.SetPropertyBlock(mpb);
        }
        // Primitives come with a collider, so it is removed when none is wanted.
        if (!collider) { var c = go.GetComponent<Collider>(); if (c) Object.Destroy(c); }
        return go;
    }

    // Hashed value noise in 0..1, smoothstep-interpolated between lattice points.
    static float Noise(float x, float y, uint seed) {
        float H(int xi, int yi) {
            // Addition binds tighter than ^, so the seed is XORed into the sum. Overflow wraps, as
            // C# is unchecked by default.
            int h = xi * 374761393 + yi * 668265263 ^ (int)seed;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            // The low 24 bits are divided by 2^24 − 1, so the result reaches both 0 and 1.
            return ((uint)((h ^ (int)((uint)h >> 16)) & 0xFFFFFF)) / 16777215f;
        }
        // FloorToInt keeps negative inputs right: x = −0.5 gives cell −1 with fraction 0.5.
        int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
        float fx = x - xi, fy = y - yi;
        // Smoothstep 3f² − 2f³; for example f = 0.25 gives 0.15625, which flattens the slope at
        // each lattice point.
        float sx = fx * fx * (3 - 2 * fx), sy = fy * fy * (3 - 2 * fy);
        return Mathf.Lerp(Mathf.Lerp(H(xi, yi), H(xi + 1, yi), sx), Mathf.Lerp(H(xi, yi + 1), H(xi + 1, yi + 1), sx), sy);
    }
    static Texture2D Build(string name, System.Func<int, int, Color> f) {
        // Textures are always 128 × 128, and f gets pixel coordinates with y as the row.
        var px = new Color32[128 * 128];
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++) {
                var c = f(x, y);
                // Each channel is clamped to 0–255 before the byte cast, so out-of-range colours
                // saturate. Alpha is always opaque.
                px[y * 128 + x] = new Color32((byte)Mathf.Clamp(c.r * 255, 0, 255), (byte)Mathf.Clamp(c.g * 255, 0, 255),
                    (byte)Mathf.Clamp(c.b * 255, 0, 255), 255);
            }
        // Mipmaps are on, and Apply uploads the pixels and fills the mip chain.
        var tex = new Texture2D(128, 128, TextureFormat.RGBA32, true) { name = name };
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Bilinear;
        tex.anisoLevel = 4;
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }
    static Texture2D GrassTexture() {
        // The cached texture is reused while it exists; a destroyed one tests false and is built
        // again.
        if (_grass) return _grass;
        _grass = Build("ParkGrass", (x, y) => {
            // Dividing by 128 and multiplying by 8 spans eight noise cells across the texture, and
            // each texture builder here does the same.
            float nx = x / 128f * 8, ny = y / 128f * 8;
            float broad = Noise(nx, ny, 0x91A3) * 0.6f + Noise(nx * 2.7f, ny * 2.7f, 0x1F5D) * 0.4f;
            float fine = Noise(nx * 26, ny * 34, 0x77C1);
            float v = 0.72f + broad * 0.44f + (fine - 0.5f) * 0.2f;
            // Wear is 1 where broad is 0 and drops to 0 once broad reaches about 0.77. With broad
            // = 0.5, wear is 0.35, red becomes 0.937v and blue 0.558v, pushing worn patches toward
            // yellow.
            float wear = Mathf.Clamp01(1f - broad * 1.3f);
            return new Color(v * (0.86f + wear * 0.22f), v, v * (0.6f - wear * 0.12f));
        });
        return _grass;
    }
    static Texture2D MownTexture() {
        if (_mown) return _mown;
        _mown = Build("ParkMown", (x, y) => {
            float nx = x / 128f * 8, ny = y / 128f * 8;
            float swath = Noise(nx * 3.4f, ny * 3.4f, 0x4B2E);
            float stripe = Noise(nx * 34, ny * 42, 0x2AE9);
            float run = 1 + 0.03f * Mathf.Sin(y / 128f * Mathf.PI * 2 * 2.7f);  // long parallel clipping runs
            // Brightness stays near 0.94–1.06, with a ±3% row-wise swing from run.
            float v = (0.94f + swath * 0.12f + (stripe - 0.5f) * 0.07f) * run;
            return new Color(v * 0.86f, v, v * 0.6f);
        });
        return _mown;
    }
    static Texture2D PondTexture() {
        if (_pond) return _pond;
        _pond = Build("ParkPondWater", (x, y) => {
            float nx = x / 128f * 8, ny = y / 128f * 8;
            // Two crossing sine waves give ripples of ±0.045 around 0.94, plus a slow mottle.
            float a = Mathf.Sin(nx * 7.3f + ny * 2.1f), b = Mathf.Sin(nx * 2.7f - ny * 6.4f + 1.3f);
            float mottle = Noise(nx * 1.6f, ny * 1.6f, 0x30D1);
            float v = 0.94f + (a * 0.5f + b * 0.5f) * 0.045f + (mottle - 0.5f) * 0.08f;
            return new Color(v * 0.30f, v * 0.58f, v * 0.70f);
        });
        return _pond;
    }
    static Texture2D GravelTexture() {
        if (_gravel) return _gravel;
        _gravel = Build("ParkGravel", (x, y) => {
            float nx = x / 128f * 8, ny = y / 128f * 8;
            float stone = Noise(nx * 40, ny * 40, 0x6D31);
            float pebble = Noise(nx * 9, ny * 9, 0x0FF2);
            // Fine noise grains the stone, and the coarser layer adds a fixed 0.12 highlight only
            // where it goes above 0.78, giving scattered bright pebbles.
            float v = 0.86f + (stone - 0.5f) * 0.26f + (pebble > 0.78f ? 0.12f : 0);
            return new Color(v, v * 0.955f, v * 0.86f);
        });
        return _gravel;
    }

    // ── materials ------------------------------------------------

    static void DevMaterials() {
        // Each call creates these materials anew; only _mIron is kept when it already exists.
        _mStone = SwingDam.Tri("ParkDressedStone", 0xA49C8C, "stone", 0.9f, 0.85f, 0f);
        _mPave = SwingSurfaceGrain.Paving(SwingLairKit.Std("Park terrace paving", new Color(0.67f, 0.64f, 0.59f), 0.2f, 0f));
        _mTimber = SwingDam.Tri("ParkTimber", 0x6E5D47, "wood", 1.2f, 0.85f, 0f);
        _mPaint = SwingLairKit.Std("Park pavilion paint", new Color(0.88f, 0.87f, 0.82f), 0.3f, 0f);
        _mRoof = SwingDam.Tri("ParkPavilionRoof", 0x58705F, "shingle", 1.1f, 0.85f, 0f);
        _mRubber = SwingLairKit.Std("Park play surface", new Color(0.52f, 0.31f, 0.25f), 0.08f, 0f);
        // Shader.Find gives null for a missing shader, so the pattern match falls back to a plain
        // white material.
        _mColour = Shader.Find("Swing/VertexColorLit") is Shader vcl
            ? new Material(vcl) { name = "ParkColour", enableInstancing = true }
            : SwingLairKit.Std("ParkColour", Color.white, 0.25f, 0f);
        // Only shaders that have _Gloss get it, so the fallback material is left alone.
        if (_mColour.HasProperty("_Gloss")) _mColour.SetFloat("_Gloss", 0.3f);
        _mGlow = SwingLairKit.Glow("Park lanterns", LanternDay, null);
        _mFall = Textured(Mat("ParkFountainFall", 0xD8E8EE, 0.12f, 0f), FallTexture());
        _mFall.EnableKeyword("_EMISSION");
        _mFall.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        _mFall.SetColor("_EmissionColor", Color.black);
        if (_mIron == null) _mIron = Mat("ParkIron", 0x22262A, 0.62f, 0.42f);
    }
    static Texture2D FallTexture() {
        if (_fallTex) return _fallTex;
        _fallTex = Build("ParkFountainFallGrain", (x, y) => {
            float nx = x / 128f * 8f;
            float ny = y / 128f * 8f;
            // The y frequencies are about a tenth of the x frequencies, so the grain is stretched
            // into long streaks along y.
            float streaks = Noise(nx * 3.2f, ny * 0.35f, 951) * 0.6f
                          + Noise(nx * 9.0f, ny * 0.9f, 0x081F) * 0.4f;
            float v = 0.72f + streaks * 0.34f;
            return new Color(v * 0.9f, v * 0.96f, v);
        });
        return _fallTex;
    }

    static Material Textured(Material m, Texture2D t) {
        // _MainTex and _BaseMap are set only when the shader has them, so one call covers shaders
        // using either name.
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", t);
        if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", t);
        return m;
    }
    /// <summary>
    /// Unpacks 0xRRGGBB into 0–1 channels; 0xFF8000 gives (1, 0.502, 0).
    /// </summary>
    static Color Rgb(int rgb) => new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);

    static Material Mat(string name, int rgb, float rough, float metal) {
        var c = Rgb(rgb);
        var m = new Material(Shader.Find("Standard")) { name = name };
        if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        // Roughness is turned into smoothness as 1 − rough, so 0.62 becomes 0.38, set on whichever
        // property names the shader has.
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 1 - rough);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 1 - rough);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
        return m;
    }

    static void ResetBuilt() {
        // Every build-record list and feature flag is reset so a rebuild starts from nothing.
        _gazebos.Clear(); _gateRecs.Clear(); _cartRecs.Clear(); _siteLamps.Clear(); _links.Clear();
        PostSpots.Clear(); _pads.Clear(); _knolls.Clear(); _knollR = null;
        _slabs.Clear(); _stoneSeats.Clear(); _playOK = _caroOK = _spur = _terOK = false;
    }

    // Walks z down from the pond's centre line to its edge at x; NaN where x misses the pond there.
    static float ShoreZ(float x) {
        float z = _pondZ;
        // NaN also covers a pond whose centre line doesn't reach x.
        if (!IsInPond(x, z)) return float.NaN;
        // Steps one unit at a time and stops at the first z outside the pond or at _pondZ − 2.2 ×
        // _pondR. If z 93 to 100 is inside, it returns 92, the first step outside.
        for (float z1 = _pondZ - _pondR * 2.2f; z > z1 && IsInPond(x, z); z--) { }
        return z;
    }

}
}
