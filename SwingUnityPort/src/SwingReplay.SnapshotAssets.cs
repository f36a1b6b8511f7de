/*
 * Turns live Unity meshes, materials, textures and recorded change logs into an index-based
 * snapshot held in a WWorld. Each asset is deduplicated through a caller-supplied dictionary from
 * instance id to list index, so repeated references share one entry, and -1 marks an asset that
 * cannot be carried. On a live world the asset handles are kept instead of copied data. Textures
 * that cannot be read on the CPU are queued in w.readBack and get their pixels only when ReadBack
 * runs, so ReadBack has to follow every TexOf call for that world. SnapshotLogs links each log to
 * a recorded track by index, and ScenePath and FromScenePath write and resolve a
 * name|sibling-index path for meshes that have no track.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Swing.UnityPort
{
    public sealed partial class SwingReplay : MonoBehaviour
    {
        // a MaterialPropertyBlock → one entry per SHADER PROPERTY the block actually SET, typed:
        // 0 color, 1 vector, 2 float/range, 3 texture — and a bound texture is the INDEX of a
        // recorded snapshot (or -1 for none).
        List<WProp> BlockProps(MaterialPropertyBlock mpb, Shader sh, WWorld w, Dictionary<int, int> texAt)
        {
            if (mpb == null || sh == null) return null;
            // The list is created only when the first property is found, so a block that sets
            // nothing (or a null block or shader) yields null rather than an empty list.
            List<WProp> list = null;
            // Only properties the shader declares are looked up, so any other value the block
            // holds is ignored, with the one exception handled after the loop.
            int n = sh.GetPropertyCount();
            for (int i = 0; i < n; i++)
            {
                string nm = sh.GetPropertyName(i);
                var p = new WProp { name = nm, tex = -1 };
                switch (sh.GetPropertyType(i))
                {
                    case ShaderPropertyType.Color:
                        if (!mpb.HasColor(nm)) continue;
                        p.type = 0; Color c = mpb.GetColor(nm); p.v = new Vector4(c.r, c.g, c.b, c.a);
                        break;
                    case ShaderPropertyType.Vector:
                        if (!mpb.HasVector(nm)) continue;
                        p.type = 1; p.v = mpb.GetVector(nm);
                        break;
                    case ShaderPropertyType.Float:
                    case ShaderPropertyType.Range:
                        if (!mpb.HasFloat(nm)) continue;
                        // A float sample uses only v.x; the other three components keep their
                        // defaults.
                        p.type = 2; p.v.x = mpb.GetFloat(nm);
                        break;
                    case ShaderPropertyType.Texture:
                        if (!mpb.HasTexture(nm)) continue;
                        p.type = 3; p.tex = TexOf(mpb.GetTexture(nm), w, texAt);
                        // A property block carries no per-texture scale and offset here, so the
                        // identity transform (scale 1,1, offset 0,0) is stored.
                        p.st = new Vector4(1f, 1f, 0f, 0f);
                        break;
                    default: continue;
                }
                (list ??= new List<WProp>()).Add(p);
            }
            // `_WoundCount` is recorded whenever the block sets it, even if the shader doesn't declare it.
            if (mpb.HasFloat("_WoundCount"))
                (list ??= new List<WProp>()).Add(new WProp { name = "_WoundCount", type = 2,
                    v = new Vector4(mpb.GetFloat("_WoundCount"), 0f, 0f, 0f), tex = -1 });
            return list;
        }

        /// <summary>
        /// Maps a Mesh to its index in w.meshes, cached by instance id. On a live world the handle
        /// is stored; otherwise the geometry is copied only when the mesh is CPU-readable and has
        /// at least one vertex, and in every other case the result is -1.
        /// </summary>
        int MeshOf(Mesh m, WWorld w, Dictionary<int, int> meshAt)
        {
            if (m == null) return -1;
            int key = m.GetInstanceID();
            // The cache also holds -1 results, so a mesh that could not be copied is not examined
            // again within the same snapshot.
            if (meshAt.TryGetValue(key, out int cached)) return cached;
            int id = -1;
            if (w.live) { id = w.meshes.Count; w.meshes.Add(new WMesh { name = m.name, live = m }); }
            else if (m.isReadable)
            {
                var m0 = new WMesh { name = m.name, v = m.vertices };
                if (m0.v.Length > 0)
                {
                    // Normals, UVs and colours are kept only when there is exactly one per vertex;
                    // a missing or mismatched channel is left unset instead of being copied out of
                    // step with the vertices.
                    var n = m.normals;  if (n != null && n.Length == m0.v.Length) m0.n = n;
                    var uv = m.uv;      if (uv != null && uv.Length == m0.v.Length) m0.uv = uv;
                    var c = m.colors32; if (c != null && c.Length == m0.v.Length) m0.c = c;
                    int sub = m.subMeshCount;
                    m0.idx = new int[sub][]; m0.topo = new int[sub];
                    // Each submesh keeps its own index buffer, and its MeshTopology is stored as
                    // an int so that triangles, lines and points can be told apart.
                    for (int i = 0; i < sub; i++) { m0.idx[i] = m.GetIndices(i); m0.topo[i] = (int)m.GetTopology(i); }
                    id = w.meshes.Count; w.meshes.Add(m0);
                }
            }
            meshAt[key] = id;
            return id;
        }

        // a Material → (shader name, queue, keywords, property table): every declared property of
        // its shader with the material's current value.  On a live level the handle is kept instead.
        int MatOf(Material m, WWorld w, Dictionary<int, int> texAt, Dictionary<int, int> matAt)
        {
            if (m == null) return -1;
            int key = m.GetInstanceID();
            if (matAt.TryGetValue(key, out int cached)) return cached;
            var wm = new WMat {
                shader = m.shader != null ? m.shader.name : "Standard", name = m.name,
                queue = m.renderQueue, kw = m.shaderKeywords,
            };
            var sh = m.shader;
            // A live world keeps only the handle, so no property values are read.
            if (w.live) { wm.live = m; }
            else if (sh != null)
            {
                int n = sh.GetPropertyCount();
                for (int i = 0; i < n; i++)
                {
                    string nm = sh.GetPropertyName(i);
                    var p = new WProp { name = nm, tex = -1 };
                    switch (sh.GetPropertyType(i))
                    {
                        case ShaderPropertyType.Color:
                            p.type = 0; Color c = m.GetColor(nm); p.v = new Vector4(c.r, c.g, c.b, c.a); break;
                        case ShaderPropertyType.Vector:
                            p.type = 1; p.v = m.GetVector(nm); break;
                        case ShaderPropertyType.Float:
                        case ShaderPropertyType.Range:
                            p.type = 2; p.v.x = m.GetFloat(nm); break;
                        case ShaderPropertyType.Texture:
                            p.type = 3; p.tex = TexOf(m.GetTexture(nm), w, texAt);
                            Vector2 sc = m.GetTextureScale(nm), off = m.GetTextureOffset(nm);
                            p.st = new Vector4(sc.x, sc.y, off.x, off.y);
                            break;
                        // Integer properties are stored with the float type code 2, so a reader
                        // cannot tell them apart from floats.
                        case ShaderPropertyType.Int:
                            p.type = 2; p.v.x = m.GetInteger(nm); break;
                        default: continue;
                    }
                    wm.props.Add(p);
                }
            }
            // Every non-null material gets an index, even one with an empty table. Unlike MeshOf,
            // this never caches -1.
            int id = w.mats.Count; w.mats.Add(wm); matAt[key] = id;
            return id;
        }

        // a texture → a recorded snapshot the first time it is seen, -1 if it cannot be carried.
        // Deduplicated by instance id.  A readable Texture2D gives its pixels from the first mip no
        // larger than TexMax; anything else is sized down to TexMax and queued for <see cref="ReadBack"/>.
        int TexOf(Texture t, WWorld w, Dictionary<int, int> texAt)
        {
            if (t == null) return -1;
            int key = t.GetInstanceID();
            if (texAt.TryGetValue(key, out int cached)) return cached;
            int id = -1;
            // A live texture is recorded at once, without the size, format or limit checks below.
            if (w.live) { id = w.tex.Count; w.tex.Add(new WTex { live = t, w = 1, h = 1 }); texAt[key] = id; return id; }
            // Only 2D textures qualify: any Texture2D, or a RenderTexture whose dimension is
            // Tex2D. Cubemaps, arrays and 3D textures end up as -1.
            bool sampled = t is Texture2D || t is RenderTexture r2d && r2d.dimension == TextureDimension.Tex2D;
            // When w.tex already holds TexLimit entries, any texture seen for the first time is
            // cached as -1.
            if (sampled && w.tex.Count < TexLimit && t.width > 0 && t.height > 0)
            {
                try
                {
                    // The linear flag comes from whether the source format is sRGB. ReadBack later
                    // uses it to pick the colour space of the temporary target, so the colours are
                    // not converted twice.
                    bool linear = t is Texture2D t2D ? !UnityEngine.Experimental.Rendering.GraphicsFormatUtility.IsSRGBFormat(t2D.graphicsFormat)
                                                     : !((RenderTexture)t).sRGB;
                    var tx = new WTex { linear = linear, wrap = t.wrapMode, filter = t.filterMode };
                    if (t is Texture2D rt2d && rt2d.isReadable)
                    {
                        int up = 0;
                        while (up + 1 < rt2d.mipmapCount && Mathf.Max(rt2d.width >> up, rt2d.height >> up) > TexMax) up++;
                        tx.sw = Mathf.Max(1, rt2d.width >> up); tx.sh = Mathf.Max(1, rt2d.height >> up);
                        tx.px = rt2d.GetPixels32(up);
                    }
                    else
                    {
                        // k is never below 1, so textures are only shrunk. For example, with
                        // TexMax 256, a 1000×300 texture gives k ≈ 3.906, which yields 256×77.
                        float k = Mathf.Max(1f, Mathf.Max(t.width, t.height) / (float)TexMax);
                        tx.sw = Mathf.Max(1, Mathf.RoundToInt(t.width / k)); tx.sh = Mathf.Max(1, Mathf.RoundToInt(t.height / k));
                        // The queued WTex is the same object that is added to w.tex below, so
                        // ReadBack fills in its px in place and the index returned now stays
                        // valid.
                        w.readBack.Add((t, tx));
                    }
                    id = w.tex.Count; w.tex.Add(tx);
                }
                catch (Exception) { id = -1; }
            }
            texAt[key] = id;
            return id;
        }

        // complete every pending readback: each texture is blitted to a temporary of its snapshot
        // size and read back, asynchronously where the GPU supports it, else through ReadPixels.
        static void ReadBack(WWorld w)
        {
            if (w.readBack.Count == 0) return;
            // rts runs parallel to w.readBack, and a slot stays null for a source texture that has
            // been destroyed, so the loops below skip that slot.
            var rts = new RenderTexture[w.readBack.Count];
            try
            {
                for (int i = 0; i < w.readBack.Count; i++)
                {
                    var (t, tx) = w.readBack[i];
                    if (t == null) continue;
                    // The temporary has the snapshot size, so Blit does the scaling, and its
                    // read/write mode follows the source colour space.
                    rts[i] = RenderTexture.GetTemporary(tx.sw, tx.sh, 0, RenderTextureFormat.ARGB32,
                                                        tx.linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
                    Graphics.Blit(t, rts[i]);
                }
                if (SystemInfo.supportsAsyncGPUReadback)
                {
                    var req = new UnityEngine.Rendering.AsyncGPUReadbackRequest[rts.Length];
                    for (int i = 0; i < rts.Length; i++)
                        if (rts[i] != null) req[i] = UnityEngine.Rendering.AsyncGPUReadback.Request(rts[i], 0, TextureFormat.RGBA32, null);
                    // WaitAllRequests blocks until every request completes, so the pixels are
                    // available when this method returns.
                    UnityEngine.Rendering.AsyncGPUReadback.WaitAllRequests();
                    for (int i = 0; i < rts.Length; i++)
                    {
                        // A request that failed leaves that texture's px unset; the other textures
                        // still get their pixels.
                        if (rts[i] != null && req[i].done && !req[i].hasError)
                            w.readBack[i].Item2.px = req[i].GetData<Color32>().ToArray();
                    }
                }
                else
                {
                    // ReadPixels reads from RenderTexture.active, so the previous target is saved
                    // here and restored after the loop.
                    var prev = RenderTexture.active;
                    for (int i = 0; i < rts.Length; i++)
                    {
                        if (rts[i] == null) continue;
                        var (_, tx) = w.readBack[i];
                        var t2 = new Texture2D(tx.sw, tx.sh, TextureFormat.RGBA32, false, tx.linear);
                        RenderTexture.active = rts[i];
                        t2.ReadPixels(new Rect(0, 0, tx.sw, tx.sh), 0, 0, false);
                        tx.px = t2.GetPixels32();
                        UnityEngine.Object.Destroy(t2);
                    }
                    RenderTexture.active = prev;
                }
            }
            catch (Exception e) { Debug.LogWarning("[SWING] tape · textures couldn't be read back: " + e.Message); }
            finally { foreach (var rt in rts) if (rt != null) RenderTexture.ReleaseTemporary(rt); }
        }

        // snapshot the draw logs, each cut to the span [from − 0.5, to + 0.5].  string-keyed logs keep
        // their key; the others are named `~Type#n`, ordered by type name and then by the `#n` of
        // their holder name.
        void SnapshotDrawn(WWorld w, float from, float to)
        {
            var byType = new List<(Type t, int idx, string k, DrawnLog log)>();
            foreach (var kv in _drawn)
            {
                var log = kv.Value;
                int cn = log.ts.Count;
                // Skips a log whose samples all fall outside the padded window, and skips an empty
                // log.
                if (cn == 0 || log.ts[cn - 1] < from - 0.5f || log.ts[0] > to + 0.5f) continue;
                int a = 0;
                while (a + 1 < cn && log.ts[a + 1] < from - 0.5f) a++;
                int b = cn - 1;
                while (b > a && log.ts[b] > to + 0.5f) b--;
                var nl = new DrawnLog();
                for (int i = a; i <= b; i++)
                {
                    nl.ts.Add(log.ts[i]); nl.ms.Add(log.ms[i]);
                    nl.a.Add(log.a[i]); nl.b.Add(log.b[i]); nl.n.Add(log.n[i]); nl.v.Add(log.v[i]);
                }
                // Any other key is treated as an object: its holder name is looked up and it is
                // renamed by type below.
                if (kv.Key is string own) { w.drawn.Add((own, nl)); continue; }
                _drawnNames.TryGetValue(kv.Key, out string bk);
                int ci = 0;
                // The number after the last '#' of the holder name sets the order within a type. A
                // missing or unparsable number gives 0.
                if (bk != null) { int hn = bk.LastIndexOf('#'); if (hn >= 0) int.TryParse(bk.Substring(hn + 1), out ci); }
                byType.Add((kv.Key.GetType(), ci, bk, nl));
            }
            // Sorts entries of the same type by their parsed number and different types by ordinal
            // type name, so the output order does not depend on how the dictionary enumerates.
            byType.Sort((x, y) => x.t == y.t ? x.idx.CompareTo(y.idx) : string.CompareOrdinal(x.t.Name, y.t.Name));
            var ord = new Dictionary<Type, int>();
            foreach (var e in byType)
            {
                // The written #n is a fresh counter per type, not the parsed number. Holders
                // ending #3 and #7 of one type become ~Type#0 and ~Type#1.
                ord.TryGetValue(e.t, out int cohort);
                ord[e.t] = cohort + 1;
                w.drawn.Add((string.Format(CultureInfo.InvariantCulture, "~{0}#{1}", e.t.Name, cohort), e.log));
            }
        }

        /// <summary>
        /// Copies each change log into w.logs, tying it to a recorded track index and cutting it to
        /// the samples up to to + 0.5. A log whose object is gone or has no recorded track is
        /// dropped. The loops share the texAt, meshAt and matAt caches, so assets are deduplicated
        /// across all logs.
        /// </summary>
        void SnapshotLogs(WWorld w, float from, float to,
            Dictionary<Track, int> trAt, Dictionary<int, int> texAt, Dictionary<int, int> meshAt, Dictionary<int, int> matAt)
        {
            var L = w.logs;
            float end = to + 0.5f;
            // the recorded track whose own transform this is, or -1.
            int TrackOf(Transform o) => o != null && _byId.TryGetValue(o.GetInstanceID(), out Track t) && t.t == o && trAt.TryGetValue(t, out int id) ? id : -1;
            // Assumes ts is ascending and counts the prefix at or before end. For example, ts
            // [0.2, 1.0, 3.0] with to 2 gives end 2.5 and a count of 2.
            int Upto(List<float> ts) { int i = 0; while (i < ts.Count && ts[i] <= end) i++; return i; }
            // A null material array becomes an empty index array, and a null slot becomes -1.
            int[] Mats(Material[] a) { var o = new int[a != null ? a.Length : 0]; for (int k = 0; k < o.Length; k++) o[k] = MatOf(a[k], w, texAt, matAt); return o; }

            foreach (var g in _meshLogs)
            {
                if (g.mf == null) continue;
                int owner = TrackOf(g.mf.transform);
                if (owner < 0) continue;
                int n = Upto(g.ts);
                var ms = new int[n];
                bool any = false;
                for (int i = 0; i < n; i++) { ms[i] = MeshOf(g.ms[i], w, meshAt); any |= ms[i] >= 0; }
                // a log without a single recordable mesh is dropped.
                int start = MeshOf(g.Start, w, meshAt);
                // The log is kept when either the start mesh or at least one sample mesh could be
                // recorded.
                if (start < 0 && !any) continue;
                L.meshes.Add((owner, start, g.ts.GetRange(0, n).ToArray(), ms));
            }
            foreach (var g in _matLogs)
            {
                if (g.r == null) continue;
                int owner = TrackOf(g.r.transform);
                if (owner < 0) continue;
                int n = Upto(g.ts);
                var ms = new int[n][];
                for (int i = 0; i < n; i++) ms[i] = Mats(g.ms[i]);
                L.mats.Add((owner, Mats(g.start), g.ts.GetRange(0, n).ToArray(), ms));
            }
            foreach (var g in _blockLogs)
            {
                if (g.r == null) continue;
                int owner = TrackOf(g.r.transform);
                if (owner < 0) continue;
                // the live sharedMaterial at the snapshot end names the shader of ALL samples.
                var sm = g.r.sharedMaterial; var sh = sm != null ? sm.shader : null;
                // Without a shader the block values cannot be enumerated, so the whole log is
                // dropped.
                if (sh == null) continue;
                int n = Upto(g.ts);
                var bs = new List<WProp>[n];
                for (int i = 0; i < n; i++) bs[i] = BlockProps(g.bs[i], sh, w, texAt);
                L.blocks.Add((owner, BlockProps(g.start, sh, w, texAt), g.ts.GetRange(0, n).ToArray(), bs));
            }
            // material floats: only materials already recorded (MatOf keys by INSTANCE id) are kept.
            foreach (var g in _floatLogs)
            {
                if (g.m == null || string.IsNullOrEmpty(g.name)) continue;
                // This loop comes after the material and block loops on purpose. Moving it earlier
                // would drop floats for materials that are first recorded there.
                if (!matAt.TryGetValue(g.m.GetInstanceID(), out int mi) || mi < 0) continue;
                int n = Upto(g.ts);
                L.floats.Add((mi, g.name, g.start, g.ts.GetRange(0, n).ToArray(), g.vs.GetRange(0, n).ToArray()));
            }
            foreach (var g in _fadeLogs)
            {
                if (g.root == null || g.ts.Count == 0) continue;
                // every track under the subtree that isn't buried.
                var ids = new List<int>();
                foreach (var kv in trAt)
                    if (kv.Key.t != null && !kv.Key.buried && kv.Key.t.IsChildOf(g.root)) ids.Add(kv.Value);
                if (ids.Count == 0) continue;
                int n = Upto(g.ts);
                L.fades.Add((ids.ToArray(), g.ts.GetRange(0, n).ToArray(), g.vs.GetRange(0, n).ToArray()));
            }
            foreach (var g in _holes)
            {
                if (g.r == null) continue;
                int track = TrackOf(g.r.transform);
                // A hole log without a separate part uses the renderer's own track for both. If
                // either lookup fails, the log is dropped.
                int part = g.part != null ? TrackOf(g.part) : track;
                if (track < 0 || part < 0) continue;
                int n = Upto(g.ts);
                L.holes.Add(new WHoles { track = track, part = part, cap = g.cap, frame = g.frame, start = g.start,
                    bstart = g.bstart, ts = g.ts.GetRange(0, n).ToArray(), vs = g.vs.GetRange(0, n).ToArray(), bs = g.bs.GetRange(0, n).ToArray() });
            }
            foreach (var g in _shapes)
            {
                if (g.mf == null || g.start == null) continue;
                int owner = TrackOf(g.mf.transform);
                if (owner < 0) continue;
                int n = Upto(g.ts);
                // The mesh from before the change may resolve to -1, and the log is kept even so.
                L.shapes.Add((owner, MeshOf(g.before, w, meshAt), g.start, g.ts.GetRange(0, n).ToArray(), g.vs.GetRange(0, n).ToArray()));
            }
            // vertex logs: a live world keeps the Mesh handle; otherwise the mesh is named by the scene
            // path of a MeshFilter holding it, and a mesh no MeshFilter holds is skipped.
            // The mesh -> MeshFilter map is built once, lazily, when the first log needs it.
            Dictionary<int, MeshFilter> filters = null;
            foreach (var g in _vertLogs)
            {
                if (g.mesh == null || g.start == null) continue;
                int n = Upto(g.ts);
                // Unlike the other logs, a vertex log with no sample up to end is skipped.
                if (n == 0) continue;
                string path = null;
                if (!w.live)
                {
                    if (filters == null)
                    {
                        filters = new Dictionary<int, MeshFilter>();
                        var meshes = new HashSet<int>();
                        foreach (var v in _vertLogs) if (v.mesh != null) meshes.Add(v.mesh.GetInstanceID());
                        foreach (var mf in UnityEngine.Object.FindObjectsByType<MeshFilter>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                            if (mf != null && mf.sharedMesh != null && meshes.Contains(mf.sharedMesh.GetInstanceID()))
                                filters[mf.sharedMesh.GetInstanceID()] = mf;
                    }
                    if (!filters.TryGetValue(g.mesh.GetInstanceID(), out MeshFilter fo)) continue;
                    path = ScenePath(fo.transform);
                }
                // In a live world the entry carries the mesh handle and a null path. Otherwise it
                // carries the path and a null mesh.
                L.verts.Add((path, w.live ? g.mesh : null, g.start, g.cstart,
                    g.ts.GetRange(0, n).ToArray(), g.vs.GetRange(0, n).ToArray(), g.cs.GetRange(0, n).ToArray()));
            }
        }

        // "/root|0/child|2/leaf|1": one `name|siblingIndex` row per ancestor, root first.
        static string ScenePath(Transform t)
        {
            var sb = new StringBuilder();
            for (var cur = t; cur != null; cur = cur.parent)
                sb.Insert(0, "/" + cur.name + "|" + cur.GetSiblingIndex());
            return sb.ToString();
        }

        // resolves a ScenePath row by row: the sibling index is tried first, then the name alone
        // (rows without an index match by name only).  returns null if any row fails to match.
        Transform FromScenePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // RemoveEmptyEntries drops the empty field that the leading '/' produces.
            var rows = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (rows.Length == 0) return null;
            Transform cur = null;
            int start = 0;
            for (; start < rows.Length; start++)
            {
                int split = rows[start].LastIndexOf('|');
                string name = split >= 0 ? rows[start].Substring(0, split) : rows[start];
                int row = -1;
                // When the text after '|' is not a number, TryParse sets row to 0, so sibling 0 is
                // tried before the lookup by name.
                if (split >= 0) int.TryParse(rows[start].Substring(split + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out row);
                Transform hit = null;
                if (start == 0)
                {
                    // Loaded scenes are searched in order, and the first scene with a matching
                    // root wins.
                    for (int s = 0; s < SceneManager.sceneCount && hit == null; s++)
                    {
                        var scene = SceneManager.GetSceneAt(s);
                        if (!scene.isLoaded) continue;
                        var roots = scene.GetRootGameObjects();
                        // An index hit counts only when the name matches as well; otherwise any
                        // root with that name is taken.
                        if (row >= 0 && row < roots.Length && roots[row].name == name) hit = roots[row].transform;
                        else foreach (var g in roots) if (g.name == name) { hit = g.transform; break; }
                    }
                    // GameObject.Find with a leading '/' looks only at active root objects, as a
                    // last resort for the first row.
                    if (hit == null) { var go = GameObject.Find("/" + name); if (go != null) hit = go.transform; }
                }
                else if (row >= 0 && row < cur.childCount && cur.GetChild(row).name == name) hit = cur.GetChild(row);
                else hit = cur.Find(name);
                // A single unmatched row fails the whole path, so no partial ancestor is ever
                // returned.
                if (hit == null) return null;
                cur = hit;
            }
            return cur;
        }
    }
}
