/*
 * Writes and reads the take's change logs and holds the binary helpers they share. WriteLogs puts
 * down nine sections in a fixed order, each led by its count: mesh swaps, material swaps, property
 * blocks, material floats, fades, holes, shapes, vertex batches and growing objects. ReadLogs must
 * read them in exactly that order. Each entry names its target by a track, mesh or material index
 * resolved against the arrays handed to ReadLogs. An index out of range gives null and the entry
 * is dropped, but only after all its bytes are read, so the stream stays aligned.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Swing.UnityPort
{
    public sealed partial class SwingReplay : MonoBehaviour
    {
        // ---- the change logs -----------------------------------------

        static void WInts(System.IO.BinaryWriter b, int[] x) { b.Write(x.Length); foreach (var d in x) b.Write(d); }
        /// <summary>
        /// Length prefix, then the values: the inverse of WInts.
        /// </summary>
        static int[] RInts(System.IO.BinaryReader b) { var a = new int[b.ReadInt32()]; for (int i = 0; i < a.Length; i++) a[i] = b.ReadInt32(); return a; }

        static void WriteLogs(System.IO.BinaryWriter b, WLogs L)
        {
            b.Write(L.meshes.Count);
            foreach (var e in L.meshes) { b.Write(e.Item1); b.Write(e.Item2); WTs(b, e.Item3); WInts(b, e.Item4); }

            b.Write(L.mats.Count);
            // No count is written for the per-key arrays, because the reader takes one per time.
            // Item4 must therefore have as many entries as Item3 has times.
            foreach (var e in L.mats) { b.Write(e.Item1); WInts(b, e.Item2); WTs(b, e.Item3); foreach (var a in e.Item4) WInts(b, a); }

            b.Write(L.blocks.Count);
            foreach (var e in L.blocks) { b.Write(e.Item1); WProps(b, e.Item2); WTs(b, e.Item3); foreach (var p in e.Item4) WProps(b, p); }

            b.Write(L.floats.Count);
            foreach (var e in L.floats) { b.Write(e.Item1); b.Write(e.Item2); b.Write(e.Item3); WTs(b, e.Item4); foreach (var v in e.Item5) b.Write(v); }

            b.Write(L.fades.Count);
            // The values follow the times with no count of their own, one per time.
            foreach (var e in L.fades) { WInts(b, e.Item1); WTs(b, e.Item2); foreach (var v in e.Item3) b.Write(v); }

            // The holes go down as the frame they were cut in plus the start streams and each frame's streams.
            b.Write(L.holes.Count);
            foreach (var e in L.holes)
            {
                b.Write(e.track); b.Write(e.part); b.Write(e.cap);
                var f = e.frame;
                b.Write(f.kind); b.Write(f.bone); WV3(b, f.centre); WV3(b, f.ext); b.Write(f.u); b.Write(f.f); b.Write(f.sd); b.Write(f.us); b.Write(f.fs);
                WV4s(b, e.start); WFloats(b, e.bstart); WTs(b, e.ts);
                // One point set and one float set per time, matching the per-key loop in ReadLogs.
                for (int i = 0; i < e.ts.Length; i++) { WV4s(b, e.vs[i]); WFloats(b, e.bs[i]); }
            }

            b.Write(L.shapes.Count);
            foreach (var e in L.shapes) { b.Write(e.Item1); b.Write(e.Item2); WTs(b, e.Item4); WVerts(b, e.Item3, e.Item5); }

            // Vertices go down by source path, with the colours riding along.
            b.Write(L.verts.Count);
            // A null path is written as an empty string.
            foreach (var e in L.verts) { b.Write(e.Item1 ?? ""); WTs(b, e.Item5); WVerts(b, e.Item3, e.Item6); WColours(b, e.Item4, e.Item7); }

            // The growing objects: a track, a time and a scale each.
            b.Write(L.grows.Count);
            foreach (var e in L.grows) { b.Write(e.tr); b.Write(e.t); b.Write(e.s); }
        }

        static void WV4s(System.IO.BinaryWriter b, Vector4[] x)
        {
            // A length of -1 marks a null array, so it reads back as null, distinct from an empty
            // one.
            b.Write(x != null ? x.Length : -1);
            if (x != null) foreach (var v in x) WV4(b, v);
        }
        static Vector4[] RV4s(System.IO.BinaryReader b)
        {
            int n = b.ReadInt32();
            if (n < 0) return null;
            var x = new Vector4[n]; for (int i = 0; i < n; i++) x[i] = RV4(b); return x;
        }

        void ReadLogs(System.IO.BinaryReader b, Track[] tracks, Mesh[] meshes, Material[] mats, Texture[] tex, WWorld live)
        {
            // These lookups turn a bad index into null rather than throwing, so one unresolved
            // reference drops only that entry.
            Track T(int i) { return i >= 0 && i < tracks.Length ? tracks[i] : null; }
            Mesh M(int i) { return i >= 0 && i < meshes.Length ? meshes[i] : null; }
            Material[] Mats(int[] ix)
            {
                var m = new Material[ix.Length];
                for (int i = 0; i < ix.Length; i++) m[i] = ix[i] >= 0 && ix[i] < mats.Length ? mats[ix[i]] : null;
                return m;
            }
            MaterialPropertyBlock Block(List<WProp> ps)
            {
                var p = new MaterialPropertyBlock();
                SetProps(null, p, ps, tex);
                return p;
            }

            int n = b.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                int dest = b.ReadInt32();
                int start = b.ReadInt32();
                float[] ts = RTs(b);
                int[] ms = RInts(b);
                var tr = T(dest);
                // Mesh swaps are keyed by the MeshFilter's instance id; a track without a filter
                // is skipped after its data is read.
                var f = tr != null && tr.t != null ? tr.t.GetComponent<MeshFilter>() : null;
                if (f == null) continue;
                var L = new MeshLog { id = f.GetInstanceID(), mf = f, startRef = M(start) };
                for (int k = 0; k < ts.Length; k++) { L.ts.Add(ts[k]); L.ms.Add(M(ms[k])); }
                // If the recorded starting mesh doesn't resolve, the filter's current mesh becomes
                // the start.
                if (L.startRef == null) L.startRef = f.sharedMesh;
                _meshLogs.Add(L); _meshById[L.id] = L;
            }

            n = b.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                int dest = b.ReadInt32();
                int[] start = RInts(b);
                float[] ts = RTs(b);
                var ms = new int[ts.Length][];
                for (int k = 0; k < ts.Length; k++) ms[k] = RInts(b);
                var r = T(dest)?.r;
                if (r == null) continue;
                var L = new MatLog { id = r.GetInstanceID(), r = r, start = Mats(start) };
                for (int k = 0; k < ts.Length; k++) { L.ts.Add(ts[k]); L.ms.Add(Mats(ms[k])); }
                _matLogs.Add(L); _matById[L.id] = L;
            }

            n = b.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                int dest = b.ReadInt32();
                var start = RProps(b);
                float[] ts = RTs(b);
                var ps = new List<WProp>[ts.Length];
                for (int k = 0; k < ts.Length; k++) ps[k] = RProps(b);
                var r = T(dest)?.r;
                if (r == null) continue;
                var L = new BlockLog { id = r.GetInstanceID(), r = r, start = Block(start) };
                for (int k = 0; k < ts.Length; k++) { L.ts.Add(ts[k]); L.bs.Add(Block(ps[k])); }
                _blockLogs.Add(L); _blockById[L.id] = L;
            }

            n = b.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                int mat = b.ReadInt32();
                string name = b.ReadString();
                float start = b.ReadSingle();
                float[] ts = RTs(b);
                var vs = new float[ts.Length];
                for (int k = 0; k < ts.Length; k++) vs[k] = b.ReadSingle();
                // Floats target a material index directly, not a track.
                var m = mat >= 0 && mat < mats.Length ? mats[mat] : null;
                if (m == null) continue;
                int prop = Shader.PropertyToID(name);
                // The material's instance id fills the high 32 bits and the property id the low
                // 32. The uint cast stops a negative property id from sign-extending over the high
                // half. Id 5 with property 7 gives 5·2³² ^ 7 = 21474836487.
                var L = new FloatLog { id = ((long)m.GetInstanceID() << 32) ^ (uint)prop, m = m, prop = prop, name = name, start = start };
                // A second log for the same material and property is dropped, so the first one
                // read wins.
                if (_floatById.ContainsKey(L.id)) continue;
                L.ts.AddRange(ts); L.vs.AddRange(vs);
                _floatLogs.Add(L); _floatById[L.id] = L;
            }

            n = b.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                int[] parts = RInts(b);
                float[] ts = RTs(b);
                var vs = new float[ts.Length];
                for (int k = 0; k < ts.Length; k++) vs[k] = b.ReadSingle();
                // Each fade gets its own holder under the take's root, and the listed parts are
                // moved into it, so the log drives them all through one root.
                var hold = new GameObject("tape fade").transform;
                hold.SetParent(_fileRoot, false);
                // With worldPositionStays false, each part keeps its local values, which are now
                // relative to the holder.
                foreach (int d in parts) { var tr = T(d); if (tr != null && tr.t != null) tr.t.SetParent(hold, false); }
                var L = new FadeLog { id = hold.GetInstanceID(), root = hold };
                L.ts.AddRange(ts); L.vs.AddRange(vs);
                _fadeLogs.Add(L); _fadeById[L.id] = L;
            }

            n = b.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                int tk = b.ReadInt32();
                int pt = b.ReadInt32();
                int cap = b.ReadInt32();
                var fr = new SwingAnatomyFrame { kind = b.ReadInt32(), bone = b.ReadSingle(), centre = RV3(b), ext = RV3(b), u = b.ReadInt32(), f = b.ReadInt32(), sd = b.ReadInt32(), us = b.ReadSingle(), fs = b.ReadSingle() };
                var start = RV4s(b);
                var bstart = RFloats(b);
                float[] ts = RTs(b);
                var vs = new Vector4[ts.Length][];
                var bs = new float[ts.Length][];
                for (int k = 0; k < ts.Length; k++) { vs[k] = RV4s(b); bs[k] = RFloats(b); }
                var r = T(tk)?.r;
                var p = T(pt)?.t;
                // A hole log needs both a renderer and starting points; the part transform may be
                // null.
                if (r == null || start == null) continue;
                // cap is raised to at least 1, and buf is allocated at that size.
                var L = new Holes { id = r.GetInstanceID(), r = r, part = p, frame = fr, cap = Mathf.Max(1, cap), start = start, bstart = bstart };
                L.buf = new Vector4[L.cap];
                // Keys whose point array was written as null are left out, along with their time
                // and floats.
                for (int k = 0; k < ts.Length; k++) if (vs[k] != null) { L.ts.Add(ts[k]); L.vs.Add(vs[k]); L.bs.Add(bs[k]); }
                _holes.Add(L); _holesById[L.id] = L;
            }

            // A shape gets a clone of the filter's mesh to own.
            n = b.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                int trk = b.ReadInt32();
                int bef = b.ReadInt32();
                var ts = RTs(b);
                var tr = T(trk);
                var f = tr != null && tr.t != null ? tr.t.GetComponent<MeshFilter>() : null;
                // The clone is marked DontSave, listed in _fileMade and put on the filter in place
                // of the shared mesh, so changes to it don't reach the original mesh.
                var own = f != null && f.sharedMesh != null ? Instantiate(f.sharedMesh) : null;
                if (own != null) { own.hideFlags = HideFlags.DontSave; _fileMade.Add(own); f.sharedMesh = own; }
                RVerts(b, own != null && own.isReadable ? own.vertices : null, out var start, out var vs);
                if (own == null || start == null) continue;
                var L = new Shape { id = f.GetInstanceID(), mf = f, before = M(bef), own = own, start = start };
                for (int k = 0; k < ts.Length; k++) if (vs[k] != null) { L.ts.Add(ts[k]); L.vs.Add(vs[k]); }
                _shapes.Add(L); _shapeById[L.id] = L;
            }

            // The batched ones: each mesh comes out of the live list when there is one, else from its scene path.
            n = b.ReadInt32();
            int si = 0, vk = 0;
            for (int i = 0; i < n; i++)
            {
                string path = b.ReadString();
                var ts = RTs(b);
                Mesh lm = null;
                // From a live world, the meshes are paired in order: si walks live.logs.verts,
                // skipping entries with a null mesh, and the next non-null mesh goes with this
                // file entry. Without a live world, the path is looked up in the scene.
                if (live != null) { while (si < live.logs.verts.Count && lm == null) lm = live.logs.verts[si++].Item2; }
                else { var t = FromScenePath(path); var f = t != null ? t.GetComponent<MeshFilter>() : null; lm = f != null ? f.sharedMesh : null; }
                bool have = lm != null && lm.isReadable;
                RVerts(b, have ? lm.vertices : null, out var start, out var vs);
                RColours(b, have ? lm.colors32 : null, out var cstart, out var cs);
                // A mesh already logged by an earlier entry is not logged again; vk counts the
                // accepted entries.
                if (have && start != null && !_vertById.ContainsKey(lm.GetInstanceID()))
                {
                    var L = new VertLog { id = lm.GetInstanceID(), mesh = lm, start = start, cstart = cstart };
                    // A colour array shorter than the key list leaves the later keys with null
                    // colours.
                    for (int k = 0; k < ts.Length; k++) if (vs[k] != null) { L.ts.Add(ts[k]); L.vs.Add(vs[k]); L.cs.Add(cs != null && k < cs.Length ? cs[k] : null); }
                    _vertLogs.Add(L); _vertById[L.id] = L; vk++;
                }
            }
            // Entries with no readable mesh, no start or a duplicate mesh make up n − vk; with 12
            // entries and 9 kept, the log reports 3 of 12.
            if (n > vk)
                Debug.Log($"[SWING] tape · {n - vk} of the take's {n} changed city batches aren't where they were in this city: as they stand");

            // The growing objects, back with their track index.
            n = b.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                int dest = b.ReadInt32();
                float t = b.ReadSingle();
                float s = b.ReadSingle();
                var r = T(dest)?.r;
                // A grow needs a renderer and a scale above zero.
                if (r == null || s <= 0f) continue;
                _fileGrow.Add((new Laid { t = t, grow = s, rs = new[] { r } }, dest));
            }
        }

        /// <summary>Smaller by whole halvings, box-averaged, until neither side is over TexMax.</summary>
        static void Shrink(WTex t)
        {
            int sw = t.sw, sh = t.sh;
            // A pixel array that doesn't match sw × sh is replaced by a single pixel: the first
            // one, or opaque white if the array is empty.
            if (t.px.Length != sw * sh) { sw = sh = 1; t.px = new[] { t.px.Length != 0 ? t.px[0] : new Color32(255, 255, 255, 255) }; }
            int f = 1;
            while (Mathf.Max(sw / f, sh / f) > TexMax) f *= 2;
            if (f == 1) { t.w = sw; t.h = sh; return; }
            // The sides are clamped to 1, so a very thin image still keeps one row or column.
            int dw = Mathf.Max(1, sw / f), dh = Mathf.Max(1, sh / f);
            var px = new Color32[dw * dh];
            for (int y = 0; y < dh; y++)
                for (int x = 0; x < dw; x++)
                {
                    int r = 0, g = 0, b = 0, a = 0, n = 0;
                    for (int j = 0; j < f; j++)
                        for (int i = 0; i < f; i++)
                        {
                            // Source pixels outside the image are skipped. A 2000 × 1 image with f
                            // at 8 gives a 250 × 1 result, and each output pixel averages only the
                            // eight pixels of row 0, so n = 8.
                            int sx = x * f + i, sy = y * f + j;
                            if (sx >= sw || sy >= sh) continue;
                            var c = t.px[sy * sw + sx];
                            r += c.r; g += c.g; b += c.b; a += c.a; n++;
                        }
                    if (n == 0) n = 1;
                    // Channel averages use integer division, so they round down.
                    px[y * dw + x] = new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), (byte)(a / n));
                }
            t.px = px; t.w = dw; t.h = dh;
        }

        // ---- properties, meshes, curves ------------------------------

        static void WV3(System.IO.BinaryWriter b, Vector3 v) { b.Write(v.x); b.Write(v.y); b.Write(v.z); }
        static Vector3 RV3(System.IO.BinaryReader b) { return new Vector3(b.ReadSingle(), b.ReadSingle(), b.ReadSingle()); }

        static void WProps(System.IO.BinaryWriter b, List<WProp> ps)
        {
            // A null list is written as count 0, and RProps reads 0 back as null, so an empty list
            // and a null one both come back as null.
            int n = ps != null ? ps.Count : 0;
            b.Write(n);
            for (int i = 0; i < n; i++)
            {
                var p = ps[i];
                b.Write(p.name ?? "");
                b.Write(p.type);
                // Type 3 carries a texture index and a four-float st vector; every other type
                // carries the four-float value v.
                if (p.type == 3) { b.Write(p.tex); b.Write(p.st.x); b.Write(p.st.y); b.Write(p.st.z); b.Write(p.st.w); }
                else { b.Write(p.v.x); b.Write(p.v.y); b.Write(p.v.z); b.Write(p.v.w); }
            }
        }
        static List<WProp> RProps(System.IO.BinaryReader b)
        {
            int n = b.ReadInt32();
            if (n == 0) return null;
            var ps = new List<WProp>(n);
            for (int i = 0; i < n; i++)
            {
                // type is read as one byte, so the writer's p.type must write exactly one byte;
                // tex stays -1 unless the property is type 3.
                var p = new WProp { name = b.ReadString(), type = b.ReadByte(), tex = -1 };
                if (p.type == 3) { p.tex = b.ReadInt32(); p.st = new Vector4(b.ReadSingle(), b.ReadSingle(), b.ReadSingle(), b.ReadSingle()); }
                else p.v = new Vector4(b.ReadSingle(), b.ReadSingle(), b.ReadSingle(), b.ReadSingle());
                ps.Add(p);
            }
            return ps;
        }

        static void WKeys(System.IO.BinaryWriter b, Keyframe[] ks)
        {
            b.Write(ks.Length);
            // Only the time, the value and the two tangents are stored, and RCurve rebuilds each
            // key from these four.
            foreach (var k in ks) { b.Write(k.time); b.Write(k.value); b.Write(k.inTangent); b.Write(k.outTangent); }
        }
        static AnimationCurve RCurve(System.IO.BinaryReader b)
        {
            int n = b.ReadInt32();
            var ks = new Keyframe[n];
            for (int i = 0; i < n; i++) ks[i] = new Keyframe(b.ReadSingle(), b.ReadSingle(), b.ReadSingle(), b.ReadSingle());
            return new AnimationCurve(ks);
        }
    }
}
