/*
 * Rebuilds a recorded world from a binary stream and records scene lights for later playback. Read
 * consumes the stream in one fixed order: header and version, timing arrays, textures, meshes,
 * materials, parts with keyframe tracks, shots, particle looks and frames, lines, then lights,
 * sounds and boxed sections as the version allows. Any texture, mesh or material whose index still
 * has a live object in the passed world reuses that object. Everything newly built goes into
 * _fileMade and under _fileRoot, which DropFile later destroys. On the light side, AddLight
 * registers lights, SampleLights keeps frames only when they change, TrimLights drops old knots,
 * and HideLiveLights and RestoreLiveLights switch live lights off and back on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Swing.UnityPort
{
    public sealed partial class SwingReplay : MonoBehaviour
    {
        /// <summary>
        /// Every field is read in strict sequence, so the writer's layout and this order must
        /// change together; an IOException from a bad count or header escapes to the caller, while
        /// only the boxed sections at the end are guarded.
        /// </summary>
        void Read(BinaryReader b, WWorld live)
        {
            // The first int must equal a fixed tag; any other value stops reading before anything
            // is allocated.
            if (b.ReadInt32() != 827807571) throw new IOException("not a world file");
            // Versions up to 4 are accepted: lights need 2, sounds need 3, and line colour names,
            // per-frame line colours and boxed sections need 4.
            int v = b.ReadInt32(); if (v > 4) throw new IOException("a newer world file (" + v + ")");
            _firstT = b.ReadSingle(); _lastT = b.ReadSingle();
            // Each fleet entry carries two floats, so 8 bytes per entry is checked against what
            // the stream has left.
            int fleets = Count(b, 8);
            _fwT = new float[fleets]; _fwG = new float[fleets];
            for (int i = 0; i < fleets; i++) _fwT[i] = b.ReadSingle();
            for (int i = 0; i < fleets; i++) _fwG[i] = b.ReadSingle();
            // Eleven bytes is the fixed header of one texture: two ints, a bool and two bytes.
            var texes = new Texture[Count(b, 11)];
            for (int i = 0; i < texes.Length; i++)
            {
                int W = b.ReadInt32(), H = b.ReadInt32();
                bool linear = b.ReadBoolean();
                var wrap = (TextureWrapMode)b.ReadByte(); var filt = (FilterMode)b.ReadByte();
                // Negative sizes become -1, which Fits rejects; the product is taken in long so
                // that, say, 70000 by 70000 cannot overflow int before it is checked at 4 bytes
                // per pixel.
                var pix = new Color32[Fits(b, W < 0 || H < 0 ? -1 : (long)W * H, 4)];
                for (int k = 0; k < pix.Length; k++) pix[k] = new Color32(b.ReadByte(), b.ReadByte(), b.ReadByte(), b.ReadByte());
                // a texture the city still has is used as it is
                var own = live != null && i < live.tex.Count ? live.tex[i].live : null;
                // The pixels were already read above, so reusing the live texture still leaves the
                // stream at the next entry.
                if (own != null) { texes[i] = own; continue; }
                // Each side is at least 1 so an empty entry still yields a valid texture; mipmaps
                // are on and Apply(true, true) rebuilds them and leaves the texture unreadable
                // from script.
                var tx = new Texture2D(Mathf.Max(1, W), Mathf.Max(1, H), TextureFormat.RGBA32, true, linear) { name = "tape texture" };
                tx.wrapMode = wrap; tx.filterMode = filt;
                tx.hideFlags = HideFlags.DontSave;
                // Pixels are uploaded only when their count matches the texture: W = 0, H = 5
                // gives a 1 by 5 texture and no pixels, so it keeps its default contents.
                if (pix.Length == tx.width * tx.height) tx.SetPixels32(pix);
                tx.Apply(true, true);
                // Recorded here so DropFile can destroy it along with the file's other objects.
                texes[i] = tx; _fileMade.Add(tx);
            }
            var meshes = new Mesh[Count(b, 1)];
            for (int i = 0; i < meshes.Length; i++)
            {
                string nm = b.ReadString();
                // One byte per vertex is only a lower bound here; it still stops an absurd count
                // before the arrays are allocated.
                int vn = Count(b, 1);
                var verts = new Vector3[vn];
                for (int k = 0; k < vn; k++) verts[k] = RV3(b);
                Vector3[] normals = null;
                // Normals, UVs and colours are each preceded by a presence flag and, when present,
                // hold exactly vn entries.
                if (b.ReadBoolean()) { normals = new Vector3[vn]; for (int k = 0; k < vn; k++) normals[k] = RV3(b); }
                Vector2[] uvs = null;
                if (b.ReadBoolean()) { uvs = new Vector2[vn]; for (int k = 0; k < vn; k++) uvs[k] = new Vector2(b.ReadSingle(), b.ReadSingle()); }
                Color32[] cols = null;
                if (b.ReadBoolean()) { cols = new Color32[vn]; for (int k = 0; k < vn; k++) cols[k] = new Color32(b.ReadByte(), b.ReadByte(), b.ReadByte(), b.ReadByte()); }
                // Each submesh has at least a topology int and an index count int, hence 8 bytes.
                int sn = Count(b, 8);
                var tops = new MeshTopology[sn]; var idx = new int[sn][];
                for (int k = 0; k < sn; k++)
                {
                    tops[k] = (MeshTopology)b.ReadInt32();
                    idx[k] = new int[Count(b, 4)];
                    for (int j = 0; j < idx[k].Length; j++) idx[k][j] = b.ReadInt32();
                }
                // the city's own mesh (a road or a building it kept, not one this file carries): use it, don't copy it;
                var own = live != null && i < live.meshes.Count ? live.meshes[i].live : null;
                // Reuse happens only after the whole entry is read, keeping the stream aligned.
                if (own != null) { meshes[i] = own; continue; }
                // The slot stays null, and the part loop below gives a part using it no renderer.
                if (vn == 0) continue;                  // never a mesh without verts: its bounds would be NaN
                var me = new Mesh { name = nm + " (tape)", hideFlags = HideFlags.DontSave };
                // Above 65535 vertices 16-bit indices cannot reach every vertex, so the format is
                // widened before vertices are assigned.
                if (vn > 65535) me.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                me.vertices = verts;
                if (normals != null) me.normals = normals;
                if (uvs != null) me.uv = uvs;
                if (cols != null) me.colors32 = cols;
                me.subMeshCount = sn;
                // Bounds are skipped per submesh and computed once for the whole mesh right after.
                for (int k = 0; k < sn; k++) me.SetIndices(idx[k], tops[k], k, false);
                me.RecalculateBounds();
                meshes[i] = me; _fileMade.Add(me);
            }
            var mats = new Material[Count(b, 1)];
            for (int i = 0; i < mats.Length; i++)
            {
                string shader = b.ReadString();
                string name = b.ReadString();
                int queue = b.ReadInt32();
                var kw = new string[Count(b, 1)];
                for (int k = 0; k < kw.Length; k++) kw[k] = b.ReadString();
                var ps = RProps(b);
                var own = live != null && i < live.mats.Count ? live.mats[i].live : null;
                if (own != null) { mats[i] = own; continue; }
                // Shader.Find returns null for an unknown name, so such a material falls back to
                // the Standard shader.
                var m = new Material(Shader.Find(shader) ?? Shader.Find("Standard")) { name = name + " (tape)", hideFlags = HideFlags.DontSave };
                m.shaderKeywords = kw;
                // With a material and no block, SetProps writes straight into the material,
                // resolving texture properties through the textures read above.
                SetProps(m, null, ps, texes);
                m.renderQueue = queue;
                mats[i] = m; _fileMade.Add(m);
            }
            // One unit holds every track this file brings, rooted at _fileRoot.
            var unit = new Unit { root = _fileRoot, id = _fileRoot.GetInstanceID(), next = float.MaxValue };
            int totalParts = Count(b, 1);
            var tr = new Track[totalParts]; var pi = new int[totalParts];
            var mpb = new MaterialPropertyBlock();
            for (int i = 0; i < totalParts; i++)
            {
                // The parent index is only stored now and linked once all parts exist.
                int mi = b.ReadInt32();
                bool has = b.ReadBoolean();
                int ml = b.ReadInt32();
                var shadows = (UnityEngine.Rendering.ShadowCastingMode)b.ReadByte();
                bool recv = b.ReadBoolean();
                // One material index per renderer slot; an index outside the material list leaves
                // that slot null.
                var mm = new int[Count(b, 4)];
                for (int k = 0; k < mm.Length; k++) mm[k] = b.ReadInt32();
                var mps = RProps(b);
                // 19 bytes per key is the lower bound used to check the key count against the
                // stream.
                int kn = Count(b, 19);
                // Every part gets a GameObject under the file root even without a mesh, so its
                // track has a transform to drive.
                var go = new GameObject("tape part"); go.transform.SetParent(_fileRoot, false);
                Renderer rr = null;
                // A renderer is made only when the flag is set and the mesh index names a mesh
                // that was built or reused.
                if (has && ml >= 0 && ml < meshes.Length && meshes[ml] != null)
                {
                    go.AddComponent<MeshFilter>().sharedMesh = meshes[ml];
                    var r = go.AddComponent<MeshRenderer>();
                    var mms = new Material[mm.Length];
                    for (int k = 0; k < mm.Length; k++) mms[k] = mm[k] >= 0 && mm[k] < mats.Length ? mats[mm[k]] : null;
                    r.sharedMaterials = mms;
                    r.shadowCastingMode = shadows; r.receiveShadows = recv;
                    // The shared block is cleared first so one part's properties never reach the
                    // next part's renderer.
                    if (mps != null) { mpb.Clear(); SetProps(null, mpb, mps, texes); r.SetPropertyBlock(mpb); }
                    // The renderer starts switched off.
                    r.enabled = false; rr = r;
                }
                var t = new Track { t = go.transform, id = go.transform.GetInstanceID(), r = rr, unit = unit, saved = true, scaled = true };
                // The key array starts with room for at least four keys, even when the part has
                // fewer.
                t.k = new Key[Mathf.Max(4, kn)];
                for (int k = 0; k < kn; k++)
                {
                    // Each key is time, position, rotation as four shorts, scale as three unsigned
                    // shorts, then one flag byte.
                    var key = new Key
                    {
                        t = b.ReadSingle(),
                        p = RV3(b),
                        qx = b.ReadInt16(), qy = b.ReadInt16(), qz = b.ReadInt16(), qw = b.ReadInt16(), sx = b.ReadUInt16(), sy = b.ReadUInt16(), sz = b.ReadUInt16(),
                        f = b.ReadByte()
                    };
                    t.Add(key);
                }
                tr[i] = t; pi[i] = mi;
                unit.tracks.Add(t); _byId[t.id] = t;
            }
            // Linking waits until every track exists because a parent may come later in the file;
            // self-references and out-of-range indices leave the track without a parent, so pi[3]
            // = 3 keeps part 3 at the root.
            for (int i = 0; i < totalParts; i++) if (pi[i] >= 0 && pi[i] < totalParts && pi[i] != i) tr[i].parent = tr[pi[i]];
            _units.Add(unit);
            int shots = b.ReadInt32();
            for (int i = 0; i < shots; i++)
                _shots.Add(new Shot { t = b.ReadSingle(), p = RV3(b), s = RV3(b), q = new Quaternion(b.ReadSingle(), b.ReadSingle(), b.ReadSingle(), b.ReadSingle()), fov = b.ReadSingle() });
            int looks = b.ReadInt32();
            for (int i = 0; i < looks; i++)
            {
                int materialId = b.ReadInt32();
                int trailId = b.ReadInt32();
                int meshId = b.ReadInt32();
                var look = new PsLook {
                    mat = materialId is >=0 and var m1 && m1<mats.Length ? mats[materialId] : null,
                    trail = trailId is >=0 and var m2 && m2<mats.Length ? mats[trailId] : null,
                    mesh = meshId is >=0 and var m3 && m3<meshes.Length ? meshes[meshId] : null,
                    mode = (ParticleSystemRenderMode)b.ReadInt32(), rot3D = b.ReadBoolean(),
                    vScale = b.ReadSingle(), lScale = b.ReadSingle(), cvScale = b.ReadSingle(),
                    normalDir = b.ReadSingle(), fudge = b.ReadSingle(), minSize = b.ReadSingle(), maxSize = b.ReadSingle(),
                    align = (ParticleSystemRenderSpace)b.ReadInt32(), sort = (ParticleSystemSortMode)b.ReadInt32(), pivot = RV3(b),
                    shadows = (UnityEngine.Rendering.ShadowCastingMode)b.ReadInt32(), recv = b.ReadBoolean(),
                    sheet = b.ReadBoolean(), tilesX = b.ReadInt32(), tilesY = b.ReadInt32(), sheetType = (ParticleSystemAnimationType)b.ReadInt32() };
                // An optional frame curve is stored as a float multiplier followed by the curve.
                if (b.ReadBoolean())
                {
                    float cc = b.ReadSingle();
                    look.frames = new ParticleSystem.MinMaxCurve(cc, RCurve(b));
                }
                int sn = Count(b, 4);
                look.streams = new List<ParticleSystemVertexStream>(sn);
                for (int k = 0; k < sn; k++) look.streams.Add((ParticleSystemVertexStream)b.ReadInt32());
                _looks.Add(look);
            }
            int farLooks = Count(b, 4);
            var far = new Ps[farLooks];
            for (int i = 0; i < farLooks; i++)
            { int fl = b.ReadInt32(); far[i] = new Ps { profile = fl >= 0 ? _looks0 + fl : -1, id = -1 - i }; _pss.Add(far[i]); }
            int frames = b.ReadInt32();
            for (int i = 0; i < frames; i++)
            {
                float t = b.ReadSingle(); int fo = b.ReadInt32(), n = b.ReadInt32();
                // Capacity is checked before anything is written into the ring.
                if (!Room(n)) throw new IOException("too many particles");
                // New particles follow the live ones and wrap around: with 100 slots, tail 90 and
                // length 5, start is 95 and ten particles fill 95 to 99 then 0 to 4.
                int start = (_cpTail + _cpLen) % _cp.Length;
                for (int k = 0; k < n; k++)
                    _cp[(start + k) % _cp.Length] = new CP {
                        p = RV3(b), vx = b.ReadUInt16(), vy = b.ReadUInt16(), vz = b.ReadUInt16(),
                        sx = b.ReadUInt16(), sy = b.ReadUInt16(), sz = b.ReadUInt16(),
                        rx = b.ReadUInt16(), ry = b.ReadUInt16(), rz = b.ReadUInt16(),
                        age = b.ReadUInt16(), c = new Color32(b.ReadByte(), b.ReadByte(), b.ReadByte(), b.ReadByte()), seed = b.ReadUInt32() };
                _cpLen += n;
                // A frame names its far look by index; an index outside that list gives a null
                // look.
                _psf.Add(new PsFrame { t = t, ps = fo >= 0 && fo < far.Length ? far[fo] : null, start = start, count = n });
            }
            // Frames whose look index was out of range are dropped from the frame list here.
            _psf.RemoveAll(f => f.ps == null);
            int lines = b.ReadInt32();
            for (int i = 0; i < lines; i++)
            {
                // the materials travel by id and are looked up among the ones read above; the rest is built here
                var ids = new int[Count(b, 4)];
                for (int k = 0; k < ids.Length; k++) ids[k] = b.ReadInt32();
                var shadows = (UnityEngine.Rendering.ShadowCastingMode)b.ReadByte();
                bool recv = b.ReadBoolean();
                var width = RCurve(b);
                // A colour key is four floats, 16 bytes; an alpha key is two floats, 8 bytes.
                var keys = new GradientColorKey[Count(b, 16)];
                for (int k = 0; k < keys.Length; k++) keys[k] = new GradientColorKey(new Color(b.ReadSingle(), b.ReadSingle(), b.ReadSingle()), b.ReadSingle());
                var ak = new GradientAlphaKey[Count(b, 8)];
                for (int k = 0; k < ak.Length; k++) ak[k] = new GradientAlphaKey(b.ReadSingle(), b.ReadSingle());
                var grad = new Gradient(); grad.SetKeys(keys, ak);
                var lineMats = new Material[ids.Length];
                for (int k = 0; k < ids.Length; k++) lineMats[k] = ids[k] >= 0 && ids[k] < mats.Length ? mats[ids[k]] : null;
                // Line ids count down from -2000000, one per line in file order, and are also
                // keyed in _lnById.
                var ln = new Ln { id = -2000000 - i, mats = lineMats, shadows = shadows, recv = recv, width = width, grad = grad };
                ln.align = (LineAlignment)b.ReadInt32(); ln.texMode = (LineTextureMode)b.ReadInt32();
                ln.caps = b.ReadInt32(); ln.corners = b.ReadInt32(); ln.loop = b.ReadBoolean();
                // An empty property name gives colour id 0.
                if (v >= 4) { string pn = b.ReadString(); ln.colorId = pn.Length > 0 ? Shader.PropertyToID(pn) : 0; }
                int n = b.ReadInt32();
                for (int j = 0; j < n; j++)
                {
                    var f = new LnFrame { t = b.ReadSingle(), vis = b.ReadBoolean(), w = b.ReadSingle(),
                        c0 = new Color32(b.ReadByte(), b.ReadByte(), b.ReadByte(), b.ReadByte()),
                        c1 = new Color32(b.ReadByte(), b.ReadByte(), b.ReadByte(), b.ReadByte()) };
                    // Files before version 4 carry no per-frame colour, so white is used.
                    f.mc = v >= 4 ? new Color(b.ReadSingle(), b.ReadSingle(), b.ReadSingle(), b.ReadSingle()) : Color.white;
                    int pn = Count(b, 1);
                    if (pn > 0) { f.pts = new Vector3[pn]; for (int k = 0; k < pn; k++) f.pts[k] = RV3(b); }
                    // A visible frame needs at least two points to draw a line, so fewer marks it
                    // hidden.
                    if (f.vis) { if (f.pts == null || f.pts.Length < 2) f.vis = false; }
                    ln.f.Add(f);
                }
                _lns.Add(ln);
                _lnById[ln.id] = ln;
            }
            // This base turns the per-file light indices of box kind 7 into positions in _lts
            // after ReadLights appends the file's lights.
            int ltBase = _lts.Count;              // lights the city already had stay where they stood
            if (v >= 2) ReadLights(b);
            if (v >= 3) ReadSounds(b);
            // Files before version 4 end here, with no boxed sections.
            if (v < 4) return;
            int boxCount = b.ReadInt32();
            for (int i = 0; i < boxCount; i++)
            {
                int kind = b.ReadInt32(), len = Count(b, 1);
                var box = b.ReadBytes(len);       // one box per thing, read in its own bounds: the rest follows no matter what
                // A failing box is logged and skipped; the outer reader has already advanced past
                // its bytes, so the next box starts aligned, and unknown kinds are skipped without
                // a word.
                try
                {
                    using (var q = new BinaryReader(new MemoryStream(box)))
                        switch (kind)
                        {
                            case 8: ReadSkins(q, tr, meshes); break;
                            case 1: ReadSky(q); break;
                            case 2: ReadGlobals(q); break;
                            case 3: ReadFires(q); break;
                            case 4: ReadEngine(q); break;
                            case 5: ReadDrawn(q); break;
                            case 6: ReadLogs(q, tr, meshes, mats, texes, live); break;
                            case 7:
                                for (int n = q.ReadInt32(), j = 0; j < n; j++)
                                {
                                    int lt = q.ReadInt32(), ti = q.ReadInt32();
                                    // Indices count from ltBase: with ltBase = 3 and lt = 1 the
                                    // cookie goes to _lts[4].
                                    if (ltBase + lt < _lts.Count && ti >= 0 && ti < texes.Length) _lts[ltBase + lt].cookie = texes[ti];
                                }
                                break;
                        }
                }
                catch (Exception e)
                { Debug.LogWarning(string.Format("[SWING] tape · the take's world: part {0} couldn't be read ({1}), played without it", kind, e.Message)); }
            }
        }

        // a count the file gives, held to what the rest of the file can still carry
        static int Fits(BinaryReader b, long n, long each)
        {
            // Rejects a negative count, one above int.MaxValue, or, on a seekable stream, one
            // whose bytes exceed what remains; with 10 bytes left, n = 3 and each = 4 need 12 and
            // throw. Non-seekable streams get only the first two checks.
            var s = b.BaseStream;
            if (n < 0 || n > int.MaxValue || s.CanSeek && n * each > s.Length - s.Position)
                throw new IOException("a count past the end of the world file");
            return (int)n;
        }
        /// <summary>
        /// Reads a count and checks it with Fits in one step.
        /// </summary>
        static int Count(BinaryReader b, long each) => Fits(b, b.ReadInt32(), each);

        // put a stored material back on a surface, slot by slot, however many the surface has
        static void SetProps(Material m, MaterialPropertyBlock mpb, List<WProp> ps, Texture[] tex)
        {
            // Properties go to the material when m is given, otherwise to the block; type 0 is a
            // colour, 1 a vector, 2 a float, 3 a texture, and any other type is ignored.
            if (ps == null) return;
            foreach (var p in ps)
                switch (p.type)
                {
                    case 0:
                        var c = new Color(p.v.x, p.v.y, p.v.z, p.v.w);
                        if (m != null) m.SetColor(p.name, c); else mpb.SetColor(p.name, c);
                        break;
                    case 1:
                        if (m != null) m.SetVector(p.name, p.v); else mpb.SetVector(p.name, p.v);
                        break;
                    case 2:
                        if (m != null) m.SetFloat(p.name, p.v.x); else mpb.SetFloat(p.name, p.v.x);
                        break;
                    case 3:
                        var tx = p.tex >= 0 && p.tex < tex.Length ? tex[p.tex] : null;
                        if (m != null)
                        {
                            if (tx != null) m.SetTexture(p.name, tx);
                            // Scale and offset are set on a material even when the texture index
                            // was missing; a block receives only the texture.
                            m.SetTextureScale(p.name, new Vector2(p.st.x, p.st.y));
                            m.SetTextureOffset(p.name, new Vector2(p.st.z, p.st.w));
                        }
                        else if (tx != null) mpb.SetTexture(p.name, tx);
                        break;
                }
        }

        // the take put away, the city's own world put back, its units and decals as they were
        void EndFileReplay()
        {
            // Gore and sky are restored only when a replay is running.
            if (_replaying) { RestoreGore(); RestoreSky(); }
            // The two lists are parallel: each hidden renderer gets back the enabled state saved
            // at the same index.
            for (int i = 0; i < _hiddenLive.Count; i++) if (_hiddenLive[i] != null) _hiddenLive[i].enabled = _hiddenWas[i];
            _hiddenLive.Clear(); _hiddenWas.Clear(); _hiddenIds.Clear();
            RestoreLiveLights();
            StopSounds();
            // The file's objects are dropped after the live world is restored.
            DropFile();
            _replaying = false;
            Debug.Log("[SWING] tape · the take's world put away, the city back as it was");
        }

        // take away a world the file made: everything under its own root, every mesh and material it cut
        void DropFile()
        {
            // Looks are removed from the end down to _looks0, and only while a file world is
            // loaded, destroying each look's pool object.
            for (int i = _looks.Count - 1; i >= _looks0 && i >= 0 && _fileWorld; i--)
            {
                if (_looks[i].pool != null) Destroy(_looks[i].pool.gameObject);
                _looks.RemoveAt(i);
            }
            Clear();
            if (_fileRoot != null) Destroy(_fileRoot.gameObject);
            _fileRoot = null;
            foreach (var o in _fileMade) if (o != null) Destroy(o);
            _fileMade.Clear();
            // The fleet timing arrays go with the world they described.
            _fileWorld = false; _fwT = _fwG = null;
        }

        // A light somewhere the poller won't look (a siren on a car that came loose, a signal lamp
        // opened to its truck) says so at once; the poller still carries its spin, its flicker and
        // anything already past a knot.
        public static void NoteLight(Light l)
        {
            // Works through the single instance _it; any exception is passed to Fault instead of
            // reaching the caller.
            if (!Recording || l == null) return;
            try
            {
                var lt = _it.AddLight(l, Time.time); if (lt == null) return;
                // The first time a light is kept, its last frame seeds the list; next = 0 makes
                // the following SampleLights pass read it.
                if (!lt.logging) { lt.logging = true; lt.f.Add(lt.last); _it._ltKept++; }
                lt.next = 0;
            }
            catch (Exception e) { _it.Fault(e); }
        }
        /// <summary>
        /// Returns the existing record for a known light id, null for directional lights and ones
        /// not under Ours, or a new record whose first frame is taken now.
        /// </summary>
        Lt AddLight(Light l, float now)
        {
            if (l == null || l.type == LightType.Directional) return null;   // sky lights are the sky's own
            int k = l.GetInstanceID();
            // Ids cached as null are answered here, so the Ours check runs once per light.
            if (_ltById.TryGetValue(k, out var lt)) return lt;
            if (!Ours(l.transform)) { _ltById[k] = null; return null; }
            lt = new Lt
            {
                l = l, id = k, type = l.type, spot = l.spotAngle, inner = l.innerSpotAngle, shadowStrength = l.shadowStrength,
                cull = l.cullingMask, shadows = l.shadows, mode = l.renderMode, cookie = l.cookie,
                last = Frame(l, now), seenAt = now, sameAt = now, next = now
            };
            _ltById[k] = lt; _lts.Add(lt);
            return lt;
        }
        static LtFrame Frame(Light l, float t)
        {
            var tr = l.transform;
            // A light counts as on only when the component is enabled and its object is active in
            // the hierarchy.
            return new LtFrame { t = t, p = tr.position, q = tr.rotation, c = l.color, i = l.intensity, r = l.range, on = l.enabled && l.gameObject.activeInHierarchy };
        }
        // the same when nothing the frame says differs by more than a small step
        static bool Same(in LtFrame a, in LtFrame b)
            => a.on == b.on && Mathf.Abs(a.i - b.i) < 0.01f && Mathf.Abs(a.r - b.r) < 0.01f
               && (a.p - b.p).sqrMagnitude < 0.0001f && Mathf.Abs(a.c.r - b.c.r) < 0.004f && Mathf.Abs(a.c.g - b.c.g) < 0.004f && Mathf.Abs(a.c.b - b.c.b) < 0.004f
               && Quaternion.Dot(a.q, b.q) > 0.99999f;

        // a sweep of nearby lights, so the ones that switch on or move after the poll are noticed
        void FindLights(Vector3 me, float now)
        {
            // Inactive objects are included; 22500 is 150 squared, so only lights within 150 units
            // of me are registered.
            foreach (var l in FindObjectsByType<Light>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (l == null || l.type == LightType.Directional) continue;
                if ((l.transform.position - me).sqrMagnitude >= 22500f) continue;
                AddLight(l, now);
            }
        }

        // each light on its own clock: near lights are read every frame, farther ones less often. A light only
        // watched is kept from the moment it changes; a long unchanged stretch is closed by a frame holding it.
        // A light that goes away is written off once, if it was on.
        void SampleLights(float now, Vector3 me)
        {
            // 2025 is 45 squared and 22500 is 150 squared: kept lights are read every call within
            // 45 units, 15 times a second within 150, twice a second beyond; watched lights are
            // read 10 times a second, twice a second, or every 2 seconds.
            for (int i = 0; i < _lts.Count; i++)
            {
                var lt = _lts[i];
                if (now < lt.next) continue;
                if (lt.l == null)
                {
                    if (lt.logging && lt.f.Count > 0 && lt.f[lt.f.Count - 1].on)   // it was on, so the end is written
                    {
                        Hold(lt, lt.sameAt);
                        var off = lt.last; off.t = now; off.on = false; lt.f.Add(off); lt.last = off;
                    }
                    lt.next = float.MaxValue; continue;                            // gone for good
                }
                float d2 = (lt.l.transform.position - me).sqrMagnitude;
                float rd = d2 < 2025f ? now : d2 < 22500f ? now + 1f / 15f : now + 0.5f;
                if (lt.logging) lt.next = rd; else lt.next = d2 < 2025f ? now + 0.1f : d2 < 22500f ? now + 0.5f : now + 2f;
                // A watched light farther than 150 units is rescheduled but not read.
                if (!lt.logging && d2 > 22500f) continue;
                var f = Frame(lt.l, now);
                // Unchanged frames only move sameAt; nothing is stored.
                if (Same(in f, in lt.last)) { lt.sameAt = now; continue; }
                if (!lt.logging)
                {
                    lt.logging = true; _ltKept++;
                    var o = lt.last; o.t = lt.seenAt; lt.f.Add(o);                 // where it was before the poll found it
                    lt.next = rd;
                }
                // The held frame closes a flat stretch: last change at t = 2, unchanged until 5,
                // new change at 5.2, gives knots at 2, 5 and 5.2, so playback stays steady until
                // 5.
                Hold(lt, lt.sameAt);
                lt.f.Add(f); lt.last = f; lt.sameAt = now;
            }
        }

        // the last frame where it was, at the end of its long sustained stretch
        static void Hold(Lt lt, float t) { if (lt.f.Count > 0 && lt.f[lt.f.Count - 1].t < t - 0.0005f) { var h = lt.last; h.t = t; lt.f.Add(h); } }

        // keep the window: every knot from the cut on, and the one that reaches it; lights gone with nothing left are forgotten
        void TrimLights(float cut)
        {
            // Walks backwards because gone lights are removed by swapping in the last entry, which
            // changes order.
            for (int i = _lts.Count - 1; i >= 0; i--)
            {
                var lt = _lts[i];
                int k = 0; while (k < lt.f.Count && lt.f[k].t < cut) k++;
                // Keeps one knot before the cut: times 1, 2, 3, 5 with cut 4 give k = 3, leaving 3
                // and 5.
                if (k > 1) lt.f.RemoveRange(0, k - 1);
                if (lt.l == null && (lt.f.Count == 0 || lt.f[lt.f.Count - 1].t < cut))
                {
                    if (lt.pool != null) Destroy(lt.pool.gameObject);
                    if (lt.logging) _ltKept--;
                    _ltById.Remove(lt.id);
                    _lts[i] = _lts[_lts.Count - 1]; _lts.RemoveAt(_lts.Count - 1);
                }
            }
            // Null cache entries are purged only once the cache holds more than 512 entries beyond
            // the live records.
            if (_ltById.Count > _lts.Count + 512)           // the ones long gone, forgotten
            {
                var dead = new List<int>();
                foreach (var kv in _ltById) if (kv.Value == null) dead.Add(kv.Key);
                foreach (var id in dead) _ltById.Remove(id);
            }
        }

        void ClearLights()
        {
            // Pool objects are destroyed before the records and caches are emptied and counters
            // reset.
            foreach (var lt in _lts) if (lt.pool != null) Destroy(lt.pool.gameObject);
            _lts.Clear(); _ltById.Clear(); _ltFindAt = 0; _ltKept = 0;
        }

        // the city's own lights the take now carries put out, so the two don't shine over each other
        void HideLiveLights(SwingReplay from)
        {
            // Only lights the other instance is keeping and that still exist are hidden; the
            // HashSet stops a light being hidden twice, so its saved state stays the original.
            if (from == null) return;
            foreach (var lt in from._lts)
                if (lt.l != null && lt.logging && _ltHiddenIds.Add(lt.l.GetInstanceID()))
                {
                    _ltHidden.Add(lt.l); _ltHiddenWas.Add(lt.l.enabled); lt.l.enabled = false;
                }
        }
        void RestoreLiveLights()
        {
            // The parallel lists give each hidden light its saved enabled state; afterwards the
            // take's light pools are switched off.
            for (int i = 0; i < _ltHidden.Count; i++) if (_ltHidden[i] != null) _ltHidden[i].enabled = _ltHiddenWas[i];
            _ltHidden.Clear(); _ltHiddenWas.Clear(); _ltHiddenIds.Clear();
            // the pools the take showed: off again
            foreach (var lt in _lts) if (lt.pool != null) lt.pool.enabled = false;
        }
    }
}
