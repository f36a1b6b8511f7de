/*
 * Serialises a recorded replay world into one binary stream and restores selected parts of it,
 * with each reader consuming exactly the fields its matching writer emitted, in the same order.
 * Write emits fixed sections in turn (header, textures, meshes, materials, tracks, camera shots,
 * particle looks and frames, lines, lights, sounds) and then a list of tagged chunks. Skinned
 * renderers are captured by SnapshotSkins into the world, written by WriteSkins and rebuilt by
 * ReadSkins as new SkinnedMeshRenderer objects over tracks that were already loaded. Deforming
 * vertex and colour logs use a sparse layout that stores only the entries that change in some
 * frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Swing.UnityPort
{
    // ------------------------------------------------------------------ file format --
    // Little-endian, no padding. The reader mirrors the writer field-for-field; the magic
    // and version let a stale file be rejected rather than misread.
    public sealed partial class SwingReplay : MonoBehaviour
    {
        /// <summary>
        /// The header holds the magic constant, the format version, the recorded time range and the
        /// wT and wG arrays. Only the wT length is stored, so wG is written at its own length with
        /// no separate count in front of it.
        /// </summary>
        static void Write(BinaryWriter b, WWorld w)
        {
            // The scope carries the world into the chunk builders, which are called at the end
            // once the fixed sections are written.
            var sc = new WriteScope();
            sc.w = w;
            b.Write(827807571);                   // magic
            b.Write(4);                           // version
            b.Write(w.from); b.Write(w.to);
            b.Write(w.wT.Length);
            foreach (var x in w.wT) b.Write(x);
            foreach (var x in w.wG) b.Write(x);

            // --- textures ---------------------------------------------------------------------------------
            b.Write(w.tex.Count);
            foreach (var tx in w.tex)
            {
                // A texture with no pixels is replaced in place by a single opaque white pixel
                // with source size 1x1, so the world object itself is changed by writing it.
                if (tx.px == null || tx.px.Length == 0)
                {
                    tx.px = new[] { new Color32(255, 255, 255, 255) };
                    tx.sw = tx.sh = 1;
                }
                // Width and height are written only after Shrink has run, and the pixel array
                // follows them directly with no count of its own.
                Shrink(tx);
                b.Write(tx.w); b.Write(tx.h); b.Write(tx.linear);
                b.Write((byte)tx.wrap); b.Write((byte)tx.filter);
                foreach (var c in tx.px) WC32(b, c);
            }

            // --- meshes -----------------------------------------------------------------------------------
            b.Write(w.meshes.Count);
            foreach (var m in w.meshes)
            {
                // A null vertex array counts as zero vertices, and the normal, uv, colour and
                // submesh flags below are all forced false or zero when nv is 0, even if those
                // arrays are present.
                int nv = m.v != null ? m.v.Length : 0;
                b.Write(m.name ?? ""); b.Write(nv);
                for (int i = 0; i < nv; i++) WV3(b, m.v[i]);
                // Each optional channel is preceded by a bool flag, and its values are written at
                // the array's own length, with nv as the only count in front of them.
                bool hasN = m.n != null && nv > 0; b.Write(hasN);
                if (hasN) foreach (var x in m.n) WV3(b, x);
                bool hasUv = m.uv != null && nv > 0; b.Write(hasUv);
                if (hasUv) foreach (var x in m.uv) { b.Write(x.x); b.Write(x.y); }
                bool hasC = m.c != null && nv > 0; b.Write(hasC);
                if (hasC) foreach (var x in m.c) WC32(b, x);
                // Submesh count is the length of idx; every submesh writes its topology value from
                // topo, then an index count and the indices.
                int ns = m.idx != null && nv > 0 ? m.idx.Length : 0;
                b.Write(ns);
                for (int s = 0; s < ns; s++)
                {
                    b.Write(m.topo[s]); b.Write(m.idx[s].Length);
                    foreach (var x in m.idx[s]) b.Write(x);
                }
            }

            // --- materials --------------------------------------------------------------------------------
            b.Write(w.mats.Count);
            foreach (var m in w.mats)
            {
                // A null shader name is written as "Standard" and a null material name as an empty
                // string, so the string fields are never null in the stream.
                b.Write(m.shader ?? "Standard"); b.Write(m.name ?? ""); b.Write(m.queue);
                var kw = m.kw ?? new string[0];
                b.Write(kw.Length);
                foreach (var k in kw) b.Write(k ?? "");
                WProps(b, m.props);
            }

            // --- tracks -----------------------------------------------------------------------------------
            b.Write(w.tracks.Count);
            foreach (var t in w.tracks)
            {
                // Per track, the fixed fields come first, then the material index list (an empty
                // list when null), the property block and the keyframes.
                b.Write(t.parent); b.Write(t.hasR); b.Write(t.mesh); b.Write(t.shadows); b.Write(t.recv);
                var mats = t.mats ?? new int[0];
                b.Write(mats.Length);
                foreach (var x in mats) b.Write(x);
                WProps(b, t.block);
                b.Write(t.k.Length);
                foreach (var k in t.k)
                {
                    // Each key is 12 values: time, position, rotation quaternion (x, y, z, w),
                    // three scale components, then f.
                    b.Write(k.t); WV3(b, k.p);
                    b.Write(k.qx); b.Write(k.qy); b.Write(k.qz); b.Write(k.qw);
                    b.Write(k.sx); b.Write(k.sy); b.Write(k.sz);
                    b.Write(k.f);
                }
            }

            // --- camera shots -----------------------------------------------------------------------------
            b.Write(w.shots.Count);
            foreach (var s in w.shots)
            {
                // A shot stores time, two vectors, a quaternion written component by component and
                // the field of view.
                b.Write(s.t); WV3(b, s.p); WV3(b, s.s);
                b.Write(s.q.x); b.Write(s.q.y); b.Write(s.q.z); b.Write(s.q.w);
                b.Write(s.fov);
            }

            // --- particle looks and frames ----------------------------------------------------------------
            b.Write(w.looks.Count);
            foreach (var lk in w.looks)
            {
                var l = lk.l;
                // The enum fields of the look are widened to int so the stream does not depend on
                // the enums' underlying types.
                b.Write(lk.mat); b.Write(lk.trail); b.Write(lk.mesh);
                b.Write((int)l.mode); b.Write(l.rot3D); b.Write(l.vScale); b.Write(l.lScale); b.Write(l.cvScale);
                b.Write(l.normalDir); b.Write(l.fudge); b.Write(l.minSize); b.Write(l.maxSize);
                b.Write((int)l.align); b.Write((int)l.sort); WV3(b, l.pivot);
                b.Write((int)l.shadows); b.Write(l.recv);
                b.Write(l.sheet); b.Write(l.tilesX); b.Write(l.tilesY); b.Write((int)l.sheetType);
                b.Write(lk.curve);
                // The multiplier and curve keys appear only when the curve flag is true; a reader
                // has to test that flag before it reads any further.
                if (lk.curve) { b.Write(lk.mul); WKeys(b, lk.keys); }
                // A null vertex stream list is written as a count of zero.
                var st = l.streams ?? new List<ParticleSystemVertexStream>();
                b.Write(st.Count);
                foreach (var x in st) b.Write((int)x);
            }
            // psLook is a flat list of ints written after all the looks, prefixed with its count.
            b.Write(w.psLook.Count);
            foreach (int x in w.psLook) b.Write(x);
            b.Write(w.frames.Count);
            foreach (var f in w.frames)
            {
                // The particle count f.count is written on its own, and the cp entries follow with
                // no count of their own; each particle is position, velocity, size, rotation, age,
                // RGBA colour and seed.
                b.Write(f.t); b.Write(f.ps); b.Write(f.count);
                foreach (var p in f.cp)
                {
                    WV3(b, p.p);
                    b.Write(p.vx); b.Write(p.vy); b.Write(p.vz);
                    b.Write(p.sx); b.Write(p.sy); b.Write(p.sz);
                    b.Write(p.rx); b.Write(p.ry); b.Write(p.rz);
                    b.Write(p.age);
                    b.Write(p.c.r); b.Write(p.c.g); b.Write(p.c.b); b.Write(p.c.a);
                    b.Write(p.seed);
                }
            }

            // --- lines ------------------------------------------------------------------------------------
            b.Write(w.lines.Count);
            foreach (var ln in w.lines)
            {
                b.Write(ln.mats.Length);
                foreach (var x in ln.mats) b.Write(x);
                b.Write(ln.shadows); b.Write(ln.recv);
                WKeys(b, ln.width);
                b.Write(ln.ck.Length);
                // Colour keys store r, g, b and time only; alpha lives in the separate alpha-key
                // list that follows.
                foreach (var k in ln.ck) { b.Write(k.color.r); b.Write(k.color.g); b.Write(k.color.b); b.Write(k.time); }
                b.Write(ln.ak.Length);
                foreach (var k in ln.ak) { b.Write(k.alpha); b.Write(k.time); }
                b.Write((int)ln.align); b.Write((int)ln.texMode);
                b.Write(ln.caps); b.Write(ln.corners); b.Write(ln.loop);
                b.Write(ln.colorProp ?? "");
                b.Write(ln.f.Count);
                foreach (var f in ln.f)
                {
                    b.Write(f.t); b.Write(f.vis); b.Write(f.w);
                    b.Write(f.c0.r); b.Write(f.c0.g); b.Write(f.c0.b); b.Write(f.c0.a);
                    b.Write(f.c1.r); b.Write(f.c1.g); b.Write(f.c1.b); b.Write(f.c1.a);
                    b.Write(f.mc.r); b.Write(f.mc.g); b.Write(f.mc.b); b.Write(f.mc.a);
                    // Points are written only for a visible frame with a non-null array; any other
                    // frame stores a point count of 0.
                    int np = f.vis && f.pts != null ? f.pts.Length : 0;
                    b.Write(np);
                    for (int i = 0; i < np; i++) WV3(b, f.pts[i]);
                }
            }
            // Lights and sounds are written by their own helpers and come between the lines and
            // the tagged chunks.
            WriteLights(b, w.lights);
            WriteSounds(b, w.sounds);

            // --- tagged chunks: id, length, body ----------------------------------------------------------
            sc.chunks = new List<(int, byte[])>();
            sc.AddChunk(8, sc.Chunk8);
            sc.AddChunk(1, sc.Chunk1);
            sc.AddChunk(2, sc.Chunk2);
            sc.AddChunk(3, sc.Chunk3);
            sc.AddChunk(4, sc.Chunk4);
            sc.AddChunk(5, sc.Chunk5);
            sc.AddChunk(6, sc.Chunk6);
            sc.AddChunk(7, sc.Chunk7);
            // The count is written only after every AddChunk has run, so it covers whatever they
            // added. Each body carries its byte length, which lets a reader step past a body
            // without parsing it.
            b.Write(sc.chunks.Count);
            foreach (var (id, body) in sc.chunks) { b.Write(id); b.Write(body.Length); b.Write(body); }
        }

        // A skinned renderer is snapshotted through its mesh, with every bone resolved to a recorded
        // track. Readable meshes only: bind poses and weights have to be read back to replay through.
        void SnapshotSkins(WWorld w, List<Track> keep, Dictionary<Track, int> trAt)
        {
            // Maps a mesh index to whether its skin data could be captured, so a mesh shared by
            // several renderers is checked and stored at most once.
            var seen = new Dictionary<int, bool>();
            foreach (var d in keep)
            {
                var sk = d.r as SkinnedMeshRenderer;
                // Only skinned renderers that have a mesh and already have a recorded track index
                // are considered.
                if (sk == null || sk.sharedMesh == null || !trAt.TryGetValue(d, out var ti)) continue;
                int mi = w.tracks[ti].mesh;
                var bs = sk.bones;
                if (mi < 0 || bs == null || bs.Length == 0) continue;

                // All bones must resolve, first through _byId and then through trAt, to track
                // indices; one missing bone drops the whole renderer. The loop condition stops at
                // the first failure.
                var idx = new int[bs.Length];
                bool all = true;
                for (int k = 0; k < bs.Length && all; k++)
                    all = bs[k] != null && _byId.TryGetValue(bs[k].GetInstanceID(), out var bd) && trAt.TryGetValue(bd, out idx[k]);
                if (!all) continue;

                int root = idx[0];                    // a root bone that can't be resolved falls back to the first bone
                if (sk.rootBone != null && _byId.TryGetValue(sk.rootBone.GetInstanceID(), out var rd) && trAt.TryGetValue(rd, out var rm)) root = rm;

                var sm = sk.sharedMesh;
                // In live mode no mesh data is captured and the skin entry is always added.
                // Otherwise the mesh is examined only the first time its index is seen.
                if (!w.live && !seen.TryGetValue(mi, out var ok))
                {
                    // Capture needs a readable mesh whose bind-pose count equals the bone count
                    // and whose bone-weight count equals the vertex count.
                    ok = sm.isReadable && sm.bindposes.Length == bs.Length;
                    if (ok)
                    {
                        var sk2 = new WSkinMesh { mesh = mi, bind = sm.bindposes, w = sm.boneWeights };
                        int v = sm.vertexCount;
                        ok = sk2.w.Length == v;
                        if (ok)
                        {
                            // Tangents and uv channels 1 to 3 are kept only when their length
                            // matches the vertex count, so WriteSkins can write them without a
                            // length and ReadSkins can read them at the weight count.
                            var tg = sm.tangents;  if (tg != null && tg.Length == v) sk2.tan = tg;
                            for (int u = 1; u < 4; u++)
                            {
                                var ch = new List<Vector4>(); sm.GetUVs(u, ch);
                                if (ch.Count == v) sk2.uv[u] = ch;
                            }
                            // uv0 is captured only when channel 0 has more than two components,
                            // and it is written later as a separate override.
                            if (sm.GetVertexAttributeDimension(UnityEngine.Rendering.VertexAttribute.TexCoord0) > 2)
                            { var q = new List<Vector4>(); sm.GetUVs(0, q); if (q.Count == v) sk2.uv0 = q; }
                            w.skinMeshes.Add(sk2);
                        }
                    }
                    seen[mi] = ok;
                }
                // an unreadable mesh is skipped outright
                if (w.live || seen[mi]) w.skins.Add((ti, root, idx));
            }
        }

        static void WriteSkins(BinaryWriter b, WWorld w)
        {
            // Tangents and extra uvs are read back using the weight count as their length, which
            // holds because SnapshotSkins stored them only when they matched the vertex count.
            b.Write(w.skinMeshes.Count);          // bind poses + weights + uvs, once per shared mesh
            foreach (var m in w.skinMeshes)
            {
                b.Write(m.mesh);
                b.Write(m.bind.Length);
                // Each bind pose is 16 floats in Matrix4x4 index order, read back the same way by
                // ReadSkins.
                foreach (var x in m.bind) for (int i = 0; i < 16; i++) b.Write(x[i]);
                b.Write(m.w.Length);
                // Bone indices are narrowed to short, so each weight record is 4 shorts plus 4
                // floats.
                foreach (var x in m.w) { b.Write((short)x.boneIndex0); b.Write((short)x.boneIndex1); b.Write((short)x.boneIndex2); b.Write((short)x.boneIndex3); b.Write(x.weight0); b.Write(x.weight1); b.Write(x.weight2); b.Write(x.weight3); }
                b.Write(m.tan != null);
                if (m.tan != null) foreach (var x in m.tan) { b.Write(x.x); b.Write(x.y); b.Write(x.z); b.Write(x.w); }
                for (int u = 1; u < 4; u++)
                {
                    var ch = m.uv[u]; b.Write(ch != null);
                    if (ch != null) foreach (var x in ch) { b.Write(x.x); b.Write(x.y); b.Write(x.z); b.Write(x.w); }
                }
            }
            b.Write(w.skins.Count);
            // Each skin is its renderer's track index, its root bone track index and its bone
            // track indices.
            foreach (var (d, root, bones) in w.skins)
            {
                b.Write(d); b.Write(root);
                b.Write(bones.Length);
                foreach (var k in bones) b.Write(k);
            }
            // The uv0 overrides are written after the skins, and their count covers only the
            // meshes that captured uv0.
            int nu0 = 0;
            foreach (var m in w.skinMeshes) if (m.uv0 != null) nu0++;
            b.Write(nu0);                                 // uv0 overrides, after the skins
            foreach (var m in w.skinMeshes) if (m.uv0 != null)
            { b.Write(m.mesh); b.Write(m.uv0.Count); foreach (var u in m.uv0) { b.Write(u.x); b.Write(u.y); b.Write(u.z); b.Write(u.w); } }
        }

        /// <summary>
        /// Mirrors WriteSkins in three stages: per-mesh skin data, then the skin bindings, then the
        /// optional uv0 overrides. Every record is fully read even when it is discarded, so the
        /// stream stays aligned for the next record.
        /// </summary>
        void ReadSkins(BinaryReader b, Track[] tracks, Mesh[] meshes)
        {
            int nm = b.ReadInt32();
            for (int i = 0; i < nm; i++)
            {
                int mi = b.ReadInt32(); int nb = b.ReadInt32();
                // Each bind pose is rebuilt from 16 floats in the same index order they were
                // written in.
                var bind = new Matrix4x4[nb]; for (int k = 0; k < nb; k++) { var m = new Matrix4x4(); for (int j = 0; j < 16; j++) m[j] = b.ReadSingle(); bind[k] = m; }
                int nw = b.ReadInt32(); var wts = new BoneWeight[nw];
                for (int k = 0; k < nw; k++) wts[k] = new BoneWeight { boneIndex0 = b.ReadInt16(), boneIndex1 = b.ReadInt16(), boneIndex2 = b.ReadInt16(), boneIndex3 = b.ReadInt16(), weight0 = b.ReadSingle(), weight1 = b.ReadSingle(), weight2 = b.ReadSingle(), weight3 = b.ReadSingle() };
                Vector4[] tan = null;
                if (b.ReadBoolean()) { tan = new Vector4[nw]; for (int k = 0; k < nw; k++) tan[k] = new Vector4(b.ReadSingle(), b.ReadSingle(), b.ReadSingle(), b.ReadSingle()); }
                var uvs = new List<Vector4>[4];
                for (int u = 1; u < 4; u++)
                    if (b.ReadBoolean())
                    {
                        var ch = new List<Vector4>(nw);
                        for (int k = 0; k < nw; k++) ch.Add(new Vector4(b.ReadSingle(), b.ReadSingle(), b.ReadSingle(), b.ReadSingle()));
                        uvs[u] = ch;
                    }
                // Data is applied only to meshes in _fileMade whose vertex count equals the weight
                // count; records for any other index are read and dropped.
                var mesh = mi >= 0 && mi < meshes.Length ? meshes[mi] : null;
                if (mesh != null && _fileMade.Contains(mesh) && mesh.vertexCount == nw)
                {
                    mesh.boneWeights = wts; mesh.bindposes = bind;
                    if (tan != null) mesh.tangents = tan;
                    for (int u = 1; u < 4; u++) if (uvs[u] != null) mesh.SetUVs(u, uvs[u]);
                }
            }

            int n = b.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                // Fields are read before any validation so that a skipped record still consumes
                // its bytes.
                int d = b.ReadInt32(), rootIdx = b.ReadInt32(), nb = b.ReadInt32();
                var bones = new int[nb]; for (int k = 0; k < nb; k++) bones[k] = b.ReadInt32();
                // The target track must currently hold a MeshRenderer, and its mesh must carry
                // exactly as many bind poses as there are bones, which the first stage sets from
                // the file.
                if (d < 0 || d >= tracks.Length || tracks[d] == null || !(tracks[d].r is MeshRenderer mr)) continue;
                var mf = mr.GetComponent<MeshFilter>();
                var sm = mf != null ? mf.sharedMesh : null;
                if (sm == null || sm.bindposes.Length != nb) continue;
                var bs = new Transform[nb];
                bool all = true;
                // Every bone must map to a loaded track, whose transform is used; one gap skips
                // the skin.
                for (int k = 0; all && k < nb; k++) { int j = bones[k]; all = j >= 0 && j < tracks.Length && tracks[j] != null; if (all) bs[k] = tracks[j].t; }
                if (!all) continue;
                var t = tracks[d];
                // The skinned renderer goes on a new child of the track's transform (world
                // position not kept), so the original MeshRenderer stays on its object and is only
                // disabled.
                var go = new GameObject("tape skin");
                go.transform.SetParent(t.t, false);
                var sk = go.AddComponent<SkinnedMeshRenderer>();
                sk.sharedMesh = sm;
                sk.bones = bs;
                // A root index outside the track range, or one pointing at a missing track, falls
                // back to the first bone, as the snapshot side does.
                sk.rootBone = rootIdx >= 0 && rootIdx < tracks.Length && tracks[rootIdx] != null ? tracks[rootIdx].t : bs[0];
                sk.quality = UnityEngine.SkinQuality.Bone4;   // the importer's default is Auto, which can settle for fewer
                sk.updateWhenOffscreen = true;
                // Materials, shadow settings, any property block and the enabled state are copied
                // over before the original is switched off.
                sk.sharedMaterials = mr.sharedMaterials;
                sk.shadowCastingMode = mr.shadowCastingMode; sk.receiveShadows = mr.receiveShadows;
                if (mr.HasPropertyBlock())
                {
                    var pb = new MaterialPropertyBlock(); mr.GetPropertyBlock(pb);
                    sk.SetPropertyBlock(pb);
                }
                sk.enabled = mr.enabled;
                mr.enabled = false;
                // The track now points at the skinned renderer, so later work on t.r drives the
                // new renderer.
                t.r = sk;
            }

            if (b.BaseStream.Position >= b.BaseStream.Length) return;          // a file from before the override chunk
            int nu = b.ReadInt32();
            for (int u2 = 0; u2 < nu; u2++)
            {
                // Each override is applied as uv channel 0 only when the mesh is one from
                // _fileMade and its vertex count equals the stored entry count.
                int mi = b.ReadInt32(); int nk = b.ReadInt32();
                var ch = new List<Vector4>(nk); for (int k = 0; k < nk; k++) ch.Add(new Vector4(b.ReadSingle(), b.ReadSingle(), b.ReadSingle(), b.ReadSingle()));
                var mesh = mi >= 0 && mi < meshes.Length ? meshes[mi] : null;
                if (mesh != null && _fileMade.Contains(mesh) && mesh.vertexCount == nk) mesh.SetUVs(0, ch);
            }
        }

        // ---- drawn copies -----------------------------------------------------
        // Per record: time, count, the per-draw matrices, two float arrays and a vector array.
        static void WriteDrawn(BinaryWriter b, WWorld w)
        {
            // Records are (name, log) pairs; every array field uses -1 for null so that null and
            // empty stay distinct on reading.
            b.Write(w.drawn.Count);
            foreach (var (name, d) in w.drawn)
            {
                b.Write(name);
                b.Write(d.ts.Count);
                for (int i = 0; i < d.ts.Count; i++)
                {
                    b.Write(d.ts[i]); b.Write(d.n[i]);
                    var m = d.ms[i];
                    // The full matrix array length is stored and then the number actually written,
                    // min(n, length). For example n = 3 with 5 matrices writes 5, then 3, then 48
                    // floats.
                    b.Write(m != null ? m.Length : -1);
                    if (m != null) { b.Write(Mathf.Min(d.n[i], m.Length)); for (int k = 0; k < Mathf.Min(d.n[i], m.Length); k++) for (int q = 0; q < 16; q++) b.Write(m[k][q]); }
                    WFloats(b, d.a[i]); WFloats(b, d.b[i]);
                    var v = d.v[i]; b.Write(v != null ? v.Length : -1);
                    if (v != null) foreach (var p in v) WV4(b, p);
                }
            }
        }
        /// <summary>
        /// Length-prefixed float array with -1 marking null; RFloats returns null for any negative
        /// count.
        /// </summary>
        static void WFloats(BinaryWriter b, float[] x) { b.Write(x != null ? x.Length : -1); if (x != null) foreach (var v in x) b.Write(v); }
        static float[] RFloats(BinaryReader b) { int n = b.ReadInt32(); if (n < 0) return null; var x = new float[n]; for (int i = 0; i < n; i++) x[i] = b.ReadSingle(); return x; }

        /// <summary>
        /// Rebuilds each named log and stores it in _drawnByName, where a later entry with the same
        /// name replaces an earlier one.
        /// </summary>
        void ReadDrawn(BinaryReader b)
        {
            int n = b.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                var name = b.ReadString();
                int m = b.ReadInt32();
                var d = new DrawnLog();
                for (int j = 0; j < m; j++)
                {
                    d.ts.Add(b.ReadSingle()); d.n.Add(b.ReadInt32());
                    int mn = b.ReadInt32(); Matrix4x4[] mx = null;
                    if (mn >= 0)
                    {
                        // The array is sized to the stored full length, and only the first c
                        // entries are read; the rest keep the default Matrix4x4.
                        mx = new Matrix4x4[mn]; int c = b.ReadInt32();
                        // The written count can never exceed the stored length, so a larger value
                        // means the data does not match this layout.
                        if (c < 0 || c > mn) throw new InvalidDataException("drawn matrix count out of range");
                        for (int k = 0; k < c; k++) { var mt = new Matrix4x4(); for (int q = 0; q < 16; q++) mt[q] = b.ReadSingle(); mx[k] = mt; }
                    }
                    d.ms.Add(mx);
                    d.a.Add(RFloats(b)); d.b.Add(RFloats(b));
                    int vc = b.ReadInt32(); Vector4[] vs = null;
                    if (vc >= 0) { vs = new Vector4[vc]; for (int k = 0; k < vc; k++) vs[k] = RV4(b); }
                    d.v.Add(vs);
                }
                _drawnByName[name] = d;
            }
        }

        // ---- deforming geometry ---------------------------------------------------
        // The indices and base values of every vertex that moves in any frame, then per frame a flag and
        // only those vertices. A frame without a matching array gets no vertex bytes at all.
        static void WVerts(BinaryWriter b, Vector3[] start, Vector3[][] vs)
        {
            // With 4 vertices and vertex 2 differing from start in any frame, ch is [2]; the
            // stream is 4, 1, (2, start[2]), the frame count, then a flag and one vector per
            // frame.
            int n = start.Length;
            var ch = new List<int>();
            for (int i = 0; i < n; i++)
                foreach (var f in vs) if (f != null && f.Length == n && f[i] != start[i]) { ch.Add(i); break; }   // moved at least once
            b.Write(n); b.Write(ch.Count);
            foreach (int i in ch) { b.Write(i); WV3(b, start[i]); }
            b.Write(vs.Length);
            foreach (var f in vs)
            {
                // A null or mismatched frame writes only its false flag.
                bool has = f != null && f.Length == n;
                b.Write(has);
                if (has) foreach (int i in ch) WV3(b, f[i]);
            }
        }
        static void RVerts(BinaryReader b, Vector3[] baseV, out Vector3[] start, out Vector3[][] vs)
        {
            // Changes are (index, value); the base is everything else. A vertex that never moves carries
            // no bytes at all, and a log that only moves a few vertices drops to those few instead of the
            // whole mesh.
            int n = b.ReadInt32(); int nc = b.ReadInt32();
            // Ensures the change count fits the vertex count before arrays are sized from it.
            if (nc < 0 || nc > n) throw new InvalidDataException("vertex change count out of range");
            // When the supplied base mesh does not have n vertices, start and every frame come
            // back null, but all bytes are still read so the stream stays aligned.
            bool fit = baseV != null && baseV.Length == n;
            var ic = new int[nc]; var cv = new Vector3[nc];
            for (int k = 0; k < nc; k++) { ic[k] = ReadIndex(b, n); cv[k] = RV3(b); }
            start = fit ? (Vector3[])baseV.Clone() : null;
            // Unchanged vertices come from baseV, and changed ones take their stored start value.
            if (fit) for (int k = 0; k < nc; k++) start[ic[k]] = cv[k];
            int m = b.ReadInt32(); vs = new Vector3[m][];
            for (int f = 0; f < m; f++)
            {
                // A frame with a false flag stays null in vs.
                if (!b.ReadBoolean()) continue;
                var fr = fit ? (Vector3[])baseV.Clone() : null;
                for (int k = 0; k < nc; k++)
                {
                    var v = RV3(b);
                    if (fr != null) fr[ic[k]] = v;
                }
                vs[f] = fr;
            }
        }
        // colours use the same layout as vertices: only the entries that change in any frame are stored
        static void WColours(BinaryWriter b, Color32[] start, Color32[][] cs)
        {
            // A null start writes only a false flag, and RColours then returns null for both
            // outputs.
            if (start == null) { b.Write(false); return; }
            b.Write(true);
            int n = start.Length; var ch = new List<int>();
            for (int i = 0; i < n; i++)
                foreach (var f in cs) if (f != null && f.Length == n && !f[i].Equals(start[i])) { ch.Add(i); break; }
            b.Write(n); b.Write(ch.Count);
            foreach (int i in ch) { b.Write(i); WC32(b, start[i]); }
            b.Write(cs.Length);
            foreach (var f in cs)
            {
                bool has = f != null && f.Length == n;
                b.Write(has);
                if (has) foreach (int i in ch) WC32(b, f[i]);
            }
        }
        static void RColours(BinaryReader b, Color32[] baseC, out Color32[] start, out Color32[][] cs)
        {
            start = null; cs = null;
            if (!b.ReadBoolean()) return;
            int n = b.ReadInt32(); int nc = b.ReadInt32();
            if (nc < 0 || nc > n) throw new InvalidDataException("colour change count out of range");
            // As with vertices, a base of the wrong length yields null results while the entries
            // are still consumed.
            bool fit = baseC != null && baseC.Length == n;
            var ic = new int[nc]; var cv = new Color32[nc];
            for (int k = 0; k < nc; k++) { ic[k] = ReadIndex(b, n); cv[k] = RC32(b); }
            start = fit ? (Color32[])baseC.Clone() : null;
            if (fit) for (int k = 0; k < nc; k++) start[ic[k]] = cv[k];
            int m = b.ReadInt32(); cs = new Color32[m][];
            for (int f = 0; f < m; f++)
            {
                if (!b.ReadBoolean()) continue;
                var fr = fit ? (Color32[])baseC.Clone() : null;
                for (int k = 0; k < nc; k++) { var c = RC32(b); if (fr != null) fr[ic[k]] = c; }
                cs[f] = fr;
            }
        }
        /// <summary>
        /// Rejects an index outside [0, n), so later writes into arrays of length n stay in range.
        /// </summary>
        static int ReadIndex(BinaryReader b, int n)
        {
            int i = b.ReadInt32();
            if (i < 0 || i >= n) throw new InvalidDataException("index out of range");
            return i;
        }
        /// <summary>
        /// Four bytes in RGBA order, matching RC32.
        /// </summary>
        static void WC32(BinaryWriter b, Color32 c) { b.Write(c.r); b.Write(c.g); b.Write(c.b); b.Write(c.a); }
        static Color32 RC32(BinaryReader b) => new Color32(b.ReadByte(), b.ReadByte(), b.ReadByte(), b.ReadByte());
        /// <summary>
        /// Unlike WFloats, no null marker is written: the count is the array length, and RTs always
        /// returns an array.
        /// </summary>
        static void WTs(BinaryWriter b, float[] ts) { b.Write(ts.Length); foreach (var x in ts) b.Write(x); }
        static float[] RTs(BinaryReader b) { var r = new float[b.ReadInt32()]; for (int i = 0; i < r.Length; i++) r[i] = b.ReadSingle(); return r; }
    }
}
