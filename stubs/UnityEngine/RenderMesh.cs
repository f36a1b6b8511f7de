// Stand-in for the Unity engine (not Unity): Mesh with real vertex/index storage, bounds, normals, tangents, combining and primitives.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every vertex attribute in managed arrays and each submesh as its own index array with
    /// a topology, so the property setters, index calls, recalculation and combining all read and
    /// write the same arrays directly. Indices are checked against the current vertex count when
    /// set, so vertices must come first. Bounds are recomputed from all vertices after index
    /// changes unless the caller opts out. The advanced buffer calls stage indices in a separate
    /// buffer that SetSubMesh then copies into one submesh. Built-in primitives are built once per
    /// type and shared.
    /// </summary>
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5
    }

    public struct BoneWeight
    {
        public float weight0;
        public float weight1;
        public float weight2;
        public float weight3;
        public int boneIndex0;
        public int boneIndex1;
        public int boneIndex2;
        public int boneIndex3;
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public sealed class Mesh : Object
    {
        private sealed class Sub
        {
            public int[] idx = new int[0];
            public MeshTopology topo = MeshTopology.Triangles;
        }

        private sealed class BlendFrame
        {
            public string name;
            public float weight;
            public Vector3[] dv;
            public Vector3[] dn;
            public Vector3[] dt;
        }

        private Vector3[] _v = new Vector3[0];
        private Vector3[] _n = new Vector3[0];
        private Vector4[] _t = new Vector4[0];
        private Color[] _c = new Color[0];
        private Vector4[][] _uv = new Vector4[8][];
        private int[] _uvDim = new int[8];
        private BoneWeight[] _bw = new BoneWeight[0];
        private Matrix4x4[] _bind = new Matrix4x4[0];
        private List<Sub> _subs = new List<Sub> { new Sub() };
        private List<BlendFrame> _blend = new List<BlendFrame>();
        private VertexAttributeDescriptor[] _layout = new VertexAttributeDescriptor[0];
        private int[] _indexBuffer = new int[0];
        private Bounds _bounds;
        private bool _readable = true;

        public Mesh()
        {
            for (int i = 0; i < 8; i++)
            {
                _uv[i] = new Vector4[0];
            }
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        public bool isReadable
        {
            get { return _readable; }
        }

        public int vertexCount
        {
            get { return _v.Length; }
        }

        public Bounds bounds
        {
            get { return _bounds; }
            set { _bounds = value; }
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])_v.Clone(); }
            set { _v = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])_n.Clone(); }
            set { _n = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector4[] tangents
        {
            get { return (Vector4[])_t.Clone(); }
            set { _t = value != null ? (Vector4[])value.Clone() : new Vector4[0]; }
        }

        public Color[] colors
        {
            get { return (Color[])_c.Clone(); }
            set { _c = value != null ? (Color[])value.Clone() : new Color[0]; }
        }

        public Color32[] colors32
        {
            get
            {
                var r = new Color32[_c.Length];
                for (int i = 0; i < r.Length; i++)
                {
                    r[i] = _c[i];
                }
                return r;
            }
            set
            {
                _c = new Color[value != null ? value.Length : 0];
                for (int i = 0; i < _c.Length; i++)
                {
                    _c[i] = value[i];
                }
            }
        }

        public Vector2[] uv
        {
            get { return GetUv2(0); }
            set { SetUv2(0, value); }
        }

        public Vector2[] uv2
        {
            get { return GetUv2(1); }
            set { SetUv2(1, value); }
        }

        private Vector2[] GetUv2(int ch)
        {
            var s = _uv[ch];
            var r = new Vector2[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                r[i] = new Vector2(s[i].x, s[i].y);
            }
            return r;
        }

        private void SetUv2(int ch, IList<Vector2> value)
        {
            var r = new Vector4[value != null ? value.Count : 0];
            for (int i = 0; i < r.Length; i++)
            {
                r[i] = new Vector4(value[i].x, value[i].y, 0f, 0f);
            }
            _uv[ch] = r;
            _uvDim[ch] = 2;
        }

        public BoneWeight[] boneWeights
        {
            get { return (BoneWeight[])_bw.Clone(); }
            set { _bw = value != null ? (BoneWeight[])value.Clone() : new BoneWeight[0]; }
        }

        public Matrix4x4[] bindposes
        {
            get { return (Matrix4x4[])_bind.Clone(); }
            set { _bind = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0]; }
        }

        public int blendShapeCount
        {
            get { return _blend.Count; }
        }

        // One frame per shape is kept (the last added); weights scale its deltas linearly.
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            // The delta arrays are stored by reference, so later edits to the caller's arrays
            // change this shape's deltas. Unity copies frame data when it is added.
            var f = new BlendFrame { name = shapeName, weight = frameWeight, dv = deltaVertices, dn = deltaNormals, dt = deltaTangents };
            int at = _blend.FindIndex(b => b.name == shapeName);
            if (at >= 0)
            {
                _blend[at] = f;
            }
            else
            {
                _blend.Add(f);
            }
        }

        internal void StandInApplyBlendShapes(Vector3[] v, Vector3[] n, float[] weights)
        {
            for (int s = 0; s < weights.Length && s < _blend.Count; s++)
            {
                if (weights[s] == 0f)
                {
                    continue;
                }
                var f = _blend[s];
                float k = f.weight != 0f ? weights[s] / f.weight : 0f;
                for (int i = 0; f.dv != null && i < v.Length && i < f.dv.Length; i++)
                {
                    v[i] += f.dv[i] * k;
                }
                for (int i = 0; f.dn != null && i < n.Length && i < f.dn.Length; i++)
                {
                    n[i] += f.dn[i] * k;
                }
            }
        }

        public int subMeshCount
        {
            get { return _subs.Count; }
            set
            {
                int n = Math.Max(0, value);
                while (_subs.Count > n)
                {
                    _subs.RemoveAt(_subs.Count - 1);
                }
                while (_subs.Count < n)
                {
                    _subs.Add(new Sub());
                }
            }
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in _subs)
                {
                    if (s.topo == MeshTopology.Triangles)
                    {
                        all.AddRange(s.idx);
                    }
                }
                return all.ToArray();
            }
            // This setter stores the indices without checking them against the vertex count. Unity
            // rejects triangles that point past the last vertex and logs an error instead of
            // assigning them. Like Unity, it collapses the mesh to a single submesh.
            set
            {
                _subs = new List<Sub> { new Sub { idx = value != null ? (int[])value.Clone() : new int[0] } };
                RecalculateBounds();
            }
        }

        // ---- vertex attribute lists ----

        public void SetVertices(List<Vector3> inVertices)
        {
            _v = inVertices != null ? inVertices.ToArray() : new Vector3[0];
        }

        public void SetVertices(Vector3[] inVertices)
        {
            vertices = inVertices;
        }

        public void SetVertices(List<Vector3> inVertices, int start, int length)
        {
            _v = inVertices.GetRange(start, length).ToArray();
        }

        public void SetVertices(Vector3[] inVertices, int start, int length)
        {
            SetVertices(inVertices, start, length, MeshUpdateFlags.Default);
        }

        public void SetVertices(Vector3[] inVertices, int start, int length, MeshUpdateFlags flags)
        {
            _v = new Vector3[length];
            Array.Copy(inVertices, start, _v, 0, length);
        }

        public void SetVertices(List<Vector3> inVertices, int start, int length, MeshUpdateFlags flags)
        {
            _v = inVertices.GetRange(start, length).ToArray();
        }

        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            vertices.AddRange(_v);
        }

        public void SetNormals(List<Vector3> inNormals)
        {
            _n = inNormals != null ? inNormals.ToArray() : new Vector3[0];
        }

        public void SetNormals(Vector3[] inNormals)
        {
            normals = inNormals;
        }

        public void GetNormals(List<Vector3> normals)
        {
            normals.Clear();
            normals.AddRange(_n);
        }

        public void SetTangents(List<Vector4> inTangents)
        {
            _t = inTangents != null ? inTangents.ToArray() : new Vector4[0];
        }

        public void SetTangents(Vector4[] inTangents)
        {
            tangents = inTangents;
        }

        public void GetTangents(List<Vector4> tangents)
        {
            tangents.Clear();
            tangents.AddRange(_t);
        }

        public void SetColors(List<Color> inColors)
        {
            _c = inColors != null ? inColors.ToArray() : new Color[0];
        }

        public void SetColors(Color[] inColors)
        {
            colors = inColors;
        }

        public void SetColors(List<Color32> inColors)
        {
            colors32 = inColors != null ? inColors.ToArray() : null;
        }

        public void SetColors(Color32[] inColors)
        {
            colors32 = inColors;
        }

        public void GetColors(List<Color> colors)
        {
            colors.Clear();
            colors.AddRange(_c);
        }

        public void GetColors(List<Color32> colors)
        {
            colors.Clear();
            foreach (var c in _c)
            {
                colors.Add(c);
            }
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            SetUv2(channel, uvs);
        }

        public void SetUVs(int channel, Vector2[] uvs)
        {
            SetUv2(channel, uvs);
        }

        public void SetUVs(int channel, List<Vector3> uvs)
        {
            var r = new Vector4[uvs != null ? uvs.Count : 0];
            for (int i = 0; i < r.Length; i++)
            {
                r[i] = new Vector4(uvs[i].x, uvs[i].y, uvs[i].z, 0f);
            }
            _uv[channel] = r;
            _uvDim[channel] = 3;
        }

        public void SetUVs(int channel, Vector3[] uvs)
        {
            SetUVs(channel, uvs != null ? new List<Vector3>(uvs) : null);
        }

        public void SetUVs(int channel, List<Vector4> uvs)
        {
            _uv[channel] = uvs != null ? uvs.ToArray() : new Vector4[0];
            _uvDim[channel] = 4;
        }

        public void SetUVs(int channel, Vector4[] uvs)
        {
            _uv[channel] = uvs != null ? (Vector4[])uvs.Clone() : new Vector4[0];
            _uvDim[channel] = 4;
        }

        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear();
            foreach (var u in _uv[channel])
            {
                uvs.Add(new Vector2(u.x, u.y));
            }
        }

        public void GetUVs(int channel, List<Vector3> uvs)
        {
            uvs.Clear();
            foreach (var u in _uv[channel])
            {
                uvs.Add(new Vector3(u.x, u.y, u.z));
            }
        }

        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            uvs.AddRange(_uv[channel]);
        }

        public bool HasVertexAttribute(VertexAttribute attr)
        {
            switch (attr)
            {
                case VertexAttribute.Position: return _v.Length > 0;
                case VertexAttribute.Normal: return _n.Length > 0;
                case VertexAttribute.Tangent: return _t.Length > 0;
                case VertexAttribute.Color: return _c.Length > 0;
                case VertexAttribute.BlendWeight:
                case VertexAttribute.BlendIndices: return _bw.Length > 0;
                default:
                    int ch = (int)attr - (int)VertexAttribute.TexCoord0;
                    return ch >= 0 && ch < 8 && _uv[ch].Length > 0;
            }
        }

        // Components per vertex of an attribute (0 when the mesh lacks it); UV channels keep what was set.
        public int GetVertexAttributeDimension(VertexAttribute attr)
        {
            if (!HasVertexAttribute(attr))
            {
                return 0;
            }
            foreach (var a in _layout)
            {
                if (a.attribute == attr)
                {
                    return a.dimension;
                }
            }
            switch (attr)
            {
                case VertexAttribute.Position:
                case VertexAttribute.Normal: return 3;
                case VertexAttribute.Tangent:
                case VertexAttribute.Color:
                case VertexAttribute.BlendWeight:
                case VertexAttribute.BlendIndices: return 4;
                default:
                    int ch = (int)attr - (int)VertexAttribute.TexCoord0;
                    return _uvDim[ch];
            }
        }

        // ---- indices ----

        private Sub SubAt(int submesh)
        {
            if (submesh < 0 || submesh >= _subs.Count)
            {
                throw new IndexOutOfRangeException("Mesh.SetTriangles/SetIndices: submesh index " + submesh + " out of range (" + _subs.Count + ").");
            }
            return _subs[submesh];
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            SetIndices(triangles, MeshTopology.Triangles, submesh, true, 0);
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, 0);
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex)
        {
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, true, 0);
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds)
        {
            SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, 0);
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds, int baseVertex)
        {
            SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            SetIndices(indices, topology, submesh, true, 0);
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            SetIndices(indices, topology, submesh, calculateBounds, 0);
        }

        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetIndices(indices.ToArray(), topology, submesh, calculateBounds, baseVertex);
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex)
        {
            var s = SubAt(submesh);
            var idx = new int[indices != null ? indices.Length : 0];
            for (int i = 0; i < idx.Length; i++)
            {
                idx[i] = indices[i] + baseVertex;
                if (idx[i] < 0 || idx[i] >= _v.Length)
                {
                    throw new ArgumentException("Mesh.SetIndices: index " + idx[i] + " is out of bounds (vertex count " + _v.Length + ").");
                }
            }
            s.idx = idx;
            s.topo = topology;
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        public int[] GetIndices(int submesh)
        {
            return (int[])SubAt(submesh).idx.Clone();
        }

        public int[] GetTriangles(int submesh)
        {
            var s = SubAt(submesh);
            return s.topo == MeshTopology.Triangles ? (int[])s.idx.Clone() : new int[0];
        }

        public void GetTriangles(List<int> triangles, int submesh)
        {
            triangles.Clear();
            triangles.AddRange(GetTriangles(submesh));
        }

        public uint GetIndexCount(int submesh)
        {
            return (uint)SubAt(submesh).idx.Length;
        }

        public MeshTopology GetTopology(int submesh)
        {
            return SubAt(submesh).topo;
        }

        // ---- advanced buffer API ----

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            _layout = attributes != null ? (VertexAttributeDescriptor[])attributes.Clone() : new VertexAttributeDescriptor[0];
            _v = new Vector3[vertexCount];
            _n = new Vector3[0];
            _t = new Vector4[0];
            _c = new Color[0];
            for (int i = 0; i < 8; i++)
            {
                _uv[i] = new Vector4[0];
            }
            foreach (var a in _layout)
            {
                switch (a.attribute)
                {
                    case VertexAttribute.Normal: _n = new Vector3[vertexCount]; break;
                    case VertexAttribute.Tangent: _t = new Vector4[vertexCount]; break;
                    case VertexAttribute.Color: _c = new Color[vertexCount]; break;
                    default:
                        int ch = (int)a.attribute - (int)VertexAttribute.TexCoord0;
                        if (ch >= 0 && ch < 8)
                        {
                            _uv[ch] = new Vector4[vertexCount];
                        }
                        break;
                }
            }
        }

        // Each stream is taken to hold a single attribute (the layout the game's files use).
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            VertexAttribute? attr = null;
            foreach (var a in _layout)
            {
                if (a.stream == stream)
                {
                    attr = a.attribute;
                    break;
                }
            }
            if (attr == null)
            {
                throw new ArgumentException("Mesh.SetVertexBufferData: stream " + stream + " has no attributes.");
            }
            for (int i = 0; i < count; i++)
            {
                object d = data[dataStart + i];
                int at = meshBufferStart + i;
                switch (attr.Value)
                {
                    case VertexAttribute.Position: _v[at] = (Vector3)d; break;
                    case VertexAttribute.Normal: _n[at] = (Vector3)d; break;
                    case VertexAttribute.Tangent: _t[at] = (Vector4)d; break;
                    case VertexAttribute.Color: _c[at] = d is Color32 c32 ? (Color)c32 : (Color)d; break;
                    default:
                        int ch = (int)attr.Value - (int)VertexAttribute.TexCoord0;
                        if (ch >= 0 && ch < 8)
                        {
                            _uv[ch][at] = d is Vector2 v2 ? new Vector4(v2.x, v2.y, 0f, 0f) : d is Vector3 v3 ? new Vector4(v3.x, v3.y, v3.z, 0f) : (Vector4)d;
                        }
                        break;
                }
            }
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0 && attr.Value == VertexAttribute.Position)
            {
                RecalculateBounds();
            }
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexFormat = format;
            _indexBuffer = new int[indexCount];
        }

        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            for (int i = 0; i < count; i++)
            {
                _indexBuffer[meshBufferStart + i] = Convert.ToInt32(data[dataStart + i]);
            }
        }

        /// <summary>
        /// Indices copied from the staged buffer are not checked against the vertex count here.
        /// Unity checks them by default unless DontValidateIndices is passed. An index window past
        /// the staged buffer's end throws IndexOutOfRangeException from the array access.
        /// </summary>
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            var s = SubAt(index);
            var idx = new int[desc.indexCount];
            for (int i = 0; i < idx.Length; i++)
            {
                idx[i] = _indexBuffer[desc.indexStart + i] + desc.baseVertex;
            }
            s.idx = idx;
            s.topo = desc.topology;
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0)
            {
                RecalculateBounds();
            }
        }

        // ---- recalculation ----

        public void RecalculateBounds()
        {
            RecalculateBounds(MeshUpdateFlags.Default);
        }

        public void RecalculateBounds(MeshUpdateFlags flags)
        {
            if (_v.Length == 0)
            {
                _bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 mn = _v[0];
            Vector3 mx = _v[0];
            for (int i = 1; i < _v.Length; i++)
            {
                mn = Vector3.Min(mn, _v[i]);
                mx = Vector3.Max(mx, _v[i]);
            }
            _bounds = new Bounds((mn + mx) * 0.5f, mx - mn);
        }

        // Area-weighted face normals summed into each vertex of the triangle.
        public void RecalculateNormals()
        {
            RecalculateNormals(MeshUpdateFlags.Default);
        }

        public void RecalculateNormals(MeshUpdateFlags flags)
        {
            var n = new Vector3[_v.Length];
            foreach (var s in _subs)
            {
                if (s.topo != MeshTopology.Triangles)
                {
                    continue;
                }
                for (int i = 0; i + 2 < s.idx.Length; i += 3)
                {
                    int a = s.idx[i], b = s.idx[i + 1], c = s.idx[i + 2];
                    Vector3 f = Vector3.Cross(_v[b] - _v[a], _v[c] - _v[a]);
                    n[a] += f;
                    n[b] += f;
                    n[c] += f;
                }
            }
            for (int i = 0; i < n.Length; i++)
            {
                n[i] = n[i].normalized;
            }
            _n = n;
        }

        public void RecalculateTangents()
        {
            RecalculateTangents(MeshUpdateFlags.Default);
        }

        public void RecalculateTangents(MeshUpdateFlags flags)
        {
            int vc = _v.Length;
            var tan = new Vector3[vc];
            var bit = new Vector3[vc];
            var uv = _uv[0];
            if (uv.Length == vc)
            {
                foreach (var s in _subs)
                {
                    if (s.topo != MeshTopology.Triangles)
                    {
                        continue;
                    }
                    for (int i = 0; i + 2 < s.idx.Length; i += 3)
                    {
                        int a = s.idx[i], b = s.idx[i + 1], c = s.idx[i + 2];
                        Vector3 e1 = _v[b] - _v[a], e2 = _v[c] - _v[a];
                        float s1 = uv[b].x - uv[a].x, t1 = uv[b].y - uv[a].y;
                        float s2 = uv[c].x - uv[a].x, t2 = uv[c].y - uv[a].y;
                        float d = s1 * t2 - s2 * t1;
                        if (Math.Abs(d) < 1e-12f)
                        {
                            continue;
                        }
                        float r = 1f / d;
                        Vector3 sd = (e1 * t2 - e2 * t1) * r;
                        Vector3 td = (e2 * s1 - e1 * s2) * r;
                        tan[a] += sd; tan[b] += sd; tan[c] += sd;
                        bit[a] += td; bit[b] += td; bit[c] += td;
                    }
                }
            }
            var result = new Vector4[vc];
            for (int i = 0; i < vc; i++)
            {
                Vector3 nrm = i < _n.Length ? _n[i] : Vector3.up;
                Vector3 t = tan[i] - nrm * Vector3.Dot(nrm, tan[i]);
                if (t.sqrMagnitude < 1e-12f)
                {
                    t = Vector3.Cross(nrm, Math.Abs(nrm.y) < 0.99f ? Vector3.up : Vector3.right);
                }
                t = t.normalized;
                float w = Vector3.Dot(Vector3.Cross(nrm, t), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            _t = result;
        }

        /// <summary>
        /// The empty body matches what callers can observe. In Unity this call only hints that the
        /// buffers will change often and does not alter mesh data.
        /// </summary>
        public void MarkDynamic()
        {
        }

        /// <summary>
        /// Only the flag is cleared. The vertex and index getters keep returning data afterwards,
        /// whereas Unity refuses script access to the data of a mesh that is no longer readable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable)
            {
                _readable = false;
            }
        }

        public void Clear()
        {
            Clear(true);
        }

        /// <summary>
        /// keepVertexLayout is ignored. The descriptor layout from SetVertexBufferParams is always
        /// kept, along with bind poses and UV dimensions. In Unity, passing false resets the vertex
        /// layout to the default.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            _v = new Vector3[0];
            _n = new Vector3[0];
            _t = new Vector4[0];
            _c = new Color[0];
            for (int i = 0; i < 8; i++)
            {
                _uv[i] = new Vector4[0];
            }
            _bw = new BoneWeight[0];
            _subs = new List<Sub> { new Sub() };
            _blend = new List<BlendFrame>();
            _indexBuffer = new int[0];
            _bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        // ---- combining ----

        public void CombineMeshes(CombineInstance[] combine)
        {
            CombineMeshes(combine, true, true, false);
        }

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes)
        {
            CombineMeshes(combine, mergeSubMeshes, true, false);
        }

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            CombineMeshes(combine, mergeSubMeshes, useMatrices, false);
        }

        /// <summary>
        /// hasLightmapData is ignored and the second UV channel is copied unchanged. In Unity, true
        /// makes the second UV set go through each instance's lightmap scale and offset, a field
        /// the CombineInstance here does not have.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var t = new List<Vector4>();
            var c = new List<Color>();
            var uvs = new List<Vector4>[8];
            for (int i = 0; i < 8; i++)
            {
                uvs[i] = new List<Vector4>();
            }
            bool anyN = false, anyT = false, anyC = false;
            var anyUv = new bool[8];
            var dims = new int[8];
            foreach (var ci in combine)
            {
                if (ci.mesh == null)
                {
                    continue;
                }
                anyN |= ci.mesh._n.Length > 0;
                anyT |= ci.mesh._t.Length > 0;
                anyC |= ci.mesh._c.Length > 0;
                for (int k = 0; k < 8; k++)
                {
                    anyUv[k] |= ci.mesh._uv[k].Length > 0;
                    dims[k] = Math.Max(dims[k], ci.mesh._uv[k].Length > 0 ? ci.mesh._uvDim[k] : 0);
                }
            }
            var subs = new List<Sub>();
            var merged = new List<int>();
            foreach (var ci in combine)
            {
                var m = ci.mesh;
                if (m == null)
                {
                    continue;
                }
                int vb = v.Count;
                Matrix4x4 mat = useMatrices ? ci.transform : Matrix4x4.identity;
                int vc = m._v.Length;
                for (int i = 0; i < vc; i++)
                {
                    v.Add(mat.MultiplyPoint3x4(m._v[i]));
                    if (anyN)
                    {
                        n.Add(i < m._n.Length ? mat.MultiplyVector(m._n[i]).normalized : Vector3.zero);
                    }
                    if (anyT)
                    {
                        if (i < m._t.Length)
                        {
                            Vector3 tv = mat.MultiplyVector(new Vector3(m._t[i].x, m._t[i].y, m._t[i].z)).normalized;
                            t.Add(new Vector4(tv.x, tv.y, tv.z, m._t[i].w));
                        }
                        else
                        {
                            t.Add(Vector4.zero);
                        }
                    }
                    if (anyC)
                    {
                        c.Add(i < m._c.Length ? m._c[i] : Color.white);
                    }
                    for (int k = 0; k < 8; k++)
                    {
                        if (anyUv[k])
                        {
                            uvs[k].Add(i < m._uv[k].Length ? m._uv[k][i] : Vector4.zero);
                        }
                    }
                }
                int si = Math.Min(Math.Max(ci.subMeshIndex, 0), m._subs.Count - 1);
                var src = m._subs[si];
                var idx = new int[src.idx.Length];
                for (int i = 0; i < idx.Length; i++)
                {
                    idx[i] = src.idx[i] + vb;
                }
                if (mergeSubMeshes)
                {
                    merged.AddRange(idx);
                }
                else
                {
                    subs.Add(new Sub { idx = idx, topo = src.topo });
                }
            }
            Clear();
            _v = v.ToArray();
            _n = n.ToArray();
            _t = t.ToArray();
            _c = c.ToArray();
            for (int k = 0; k < 8; k++)
            {
                _uv[k] = uvs[k].ToArray();
                _uvDim[k] = dims[k];
            }
            _subs = mergeSubMeshes ? new List<Sub> { new Sub { idx = merged.ToArray() } } : subs;
            if (_subs.Count == 0)
            {
                _subs.Add(new Sub());
            }
            if (_v.Length > 65535)
            {
                indexFormat = IndexFormat.UInt32;
            }
            RecalculateBounds();
        }

        // ---- copies ----

        internal override Object StandInClone()
        {
            var m = (Mesh)base.StandInClone();
            m.standInOwner = null;
            m.CopyFrom(this);
            return m;
        }

        internal Mesh StandInCopy()
        {
            return (Mesh)StandInClone();
        }

        // The MeshFilter whose instance copy this is (MeshFilter.mesh).
        internal MeshFilter standInOwner;

        private void CopyFrom(Mesh o)
        {
            _v = (Vector3[])o._v.Clone();
            _n = (Vector3[])o._n.Clone();
            _t = (Vector4[])o._t.Clone();
            _c = (Color[])o._c.Clone();
            _uv = new Vector4[8][];
            _uvDim = new int[8];
            for (int i = 0; i < 8; i++)
            {
                _uv[i] = (Vector4[])o._uv[i].Clone();
                _uvDim[i] = o._uvDim[i];
            }
            _bw = (BoneWeight[])o._bw.Clone();
            _bind = (Matrix4x4[])o._bind.Clone();
            _subs = new List<Sub>();
            foreach (var s in o._subs)
            {
                _subs.Add(new Sub { idx = (int[])s.idx.Clone(), topo = s.topo });
            }
            _blend = new List<BlendFrame>(o._blend);
            _indexBuffer = (int[])o._indexBuffer.Clone();
            _layout = (VertexAttributeDescriptor[])o._layout.Clone();
        }

        // ---- primitives (Unity sizes) ----

        private static readonly Dictionary<PrimitiveType, Mesh> Primitives = new Dictionary<PrimitiveType, Mesh>();

        // One shared mesh per primitive type, as with Unity's built-in meshes.
        internal static Mesh StandInPrimitive(PrimitiveType t)
        {
            if (Primitives.TryGetValue(t, out var made) && made)
            {
                return made;
            }
            made = BuildPrimitive(t);
            Primitives[t] = made;
            return made;
        }

        /// <summary>
        /// Sizes match Unity's built-ins: a unit cube and quad, a sphere of radius 0.5, a capsule
        /// and cylinder two units tall, and a 10 by 10 plane with 10 cells per side. The
        /// tessellation differs for the sphere, capsule and cylinder, so their vertex and index
        /// counts are not Unity's.
        /// </summary>
        private static Mesh BuildPrimitive(PrimitiveType t)
        {
            var b = new PrimitiveBuilder();
            switch (t)
            {
                case PrimitiveType.Cube:
                    b.Box();
                    break;
                case PrimitiveType.Sphere:
                    b.Rings(0.5f, 0f, 0f, 24, 16);
                    break;
                case PrimitiveType.Capsule:
                    b.Rings(0.5f, 0.5f, -0.5f, 24, 8);
                    break;
                case PrimitiveType.Cylinder:
                    b.Cylinder(0.5f, 1f, 24);
                    break;
                case PrimitiveType.Plane:
                    b.Grid(10f, 10);
                    break;
                default:
                    b.Quad();
                    break;
            }
            var m = new Mesh();
            m.name = t.ToString();
            m.SetVertices(b.v);
            m.SetNormals(b.n);
            m.SetUVs(0, b.uv);
            m.SetTriangles(b.tri, 0);
            m.RecalculateTangents();
            return m;
        }

        private sealed class PrimitiveBuilder
        {
            public readonly List<Vector3> v = new List<Vector3>();
            public readonly List<Vector3> n = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<int> tri = new List<int>();

            private int Add(Vector3 p, Vector3 nrm, Vector2 t)
            {
                v.Add(p);
                n.Add(nrm);
                uv.Add(t);
                return v.Count - 1;
            }

            // Adds a triangle wound clockwise when seen from the side its vertex normals face (Unity's front face).
            private void Tri(int a, int b, int c)
            {
                Vector3 f = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                if (f.sqrMagnitude < 1e-14f)
                {
                    return;
                }
                if (Vector3.Dot(f, n[a] + n[b] + n[c]) < 0f)
                {
                    int s = b;
                    b = c;
                    c = s;
                }
                tri.Add(a);
                tri.Add(b);
                tri.Add(c);
            }

            private void Face(Vector3 center, Vector3 nrm, Vector3 u, Vector3 w)
            {
                int a = Add(center - u - w, nrm, new Vector2(0, 0));
                int b = Add(center + u - w, nrm, new Vector2(1, 0));
                int c = Add(center + u + w, nrm, new Vector2(1, 1));
                int d = Add(center - u + w, nrm, new Vector2(0, 1));
                Tri(a, b, c);
                Tri(a, c, d);
            }

            public void Box()
            {
                Vector3 r = Vector3.right * 0.5f, up = Vector3.up * 0.5f, f = Vector3.forward * 0.5f;
                Face(f, Vector3.forward, -r, up);
                Face(-f, Vector3.back, r, up);
                Face(up, Vector3.up, r, f);
                Face(-up, Vector3.down, r, -f);
                Face(r, Vector3.right, f, up);
                Face(-r, Vector3.left, -f, up);
            }

            public void Quad()
            {
                Face(Vector3.zero, Vector3.back, Vector3.right * 0.5f, Vector3.up * 0.5f);
            }

            public void Grid(float size, int cells)
            {
                int row = cells + 1;
                int start = v.Count;
                for (int z = 0; z <= cells; z++)
                {
                    for (int x = 0; x <= cells; x++)
                    {
                        Add(new Vector3(size * 0.5f - size * x / cells, 0f, size * 0.5f - size * z / cells), Vector3.up, new Vector2((float)x / cells, (float)z / cells));
                    }
                }
                for (int z = 0; z < cells; z++)
                {
                    for (int x = 0; x < cells; x++)
                    {
                        int a = start + z * row + x;
                        Tri(a, a + 1, a + row + 1);
                        Tri(a, a + row + 1, a + row);
                    }
                }
            }

            // Sphere (top == bottom == 0) or capsule: hemispheres of radius r centred at y = top and y = bottom.
            public void Rings(float r, float top, float bottom, int seg, int halfRings)
            {
                var rows = new List<int>();
                int rings = halfRings * 2;
                for (int i = 0; i <= rings; i++)
                {
                    int ringCount = (top != bottom && i == halfRings) ? 2 : 1;
                    for (int k = 0; k < ringCount; k++)
                    {
                        float th = (float)Math.PI * i / rings;
                        float off = top == bottom ? 0f : (i < halfRings || (i == halfRings && k == 0) ? top : bottom);
                        rows.Add(v.Count);
                        for (int j = 0; j <= seg; j++)
                        {
                            float ph = 2f * (float)Math.PI * j / seg;
                            var nrm = new Vector3((float)(Math.Sin(th) * Math.Cos(ph)), (float)Math.Cos(th), (float)(Math.Sin(th) * Math.Sin(ph)));
                            float vv = (nrm.y * r + off - (bottom - r)) / (top - bottom + 2f * r);
                            Add(nrm * r + new Vector3(0f, off, 0f), nrm, new Vector2((float)j / seg, vv));
                        }
                    }
                }
                for (int i = 0; i + 1 < rows.Count; i++)
                {
                    for (int j = 0; j < seg; j++)
                    {
                        int a = rows[i] + j, b = rows[i + 1] + j;
                        Tri(a, a + 1, b + 1);
                        Tri(a, b + 1, b);
                    }
                }
            }

            public void Cylinder(float r, float halfHeight, int seg)
            {
                int top = v.Count;
                for (int j = 0; j <= seg; j++)
                {
                    float ph = 2f * (float)Math.PI * j / seg;
                    var nrm = new Vector3((float)Math.Cos(ph), 0f, (float)Math.Sin(ph));
                    Add(nrm * r + Vector3.up * halfHeight, nrm, new Vector2((float)j / seg, 1f));
                    Add(nrm * r - Vector3.up * halfHeight, nrm, new Vector2((float)j / seg, 0f));
                }
                for (int j = 0; j < seg; j++)
                {
                    int a = top + j * 2;
                    Tri(a, a + 2, a + 3);
                    Tri(a, a + 3, a + 1);
                }
                for (int side = 0; side < 2; side++)
                {
                    float y = side == 0 ? halfHeight : -halfHeight;
                    Vector3 nrm = side == 0 ? Vector3.up : Vector3.down;
                    int c = Add(new Vector3(0f, y, 0f), nrm, new Vector2(0.5f, 0.5f));
                    int ring = v.Count;
                    for (int j = 0; j <= seg; j++)
                    {
                        float ph = 2f * (float)Math.PI * j / seg;
                        float cx = (float)Math.Cos(ph), cz = (float)Math.Sin(ph);
                        Add(new Vector3(cx * r, y, cz * r), nrm, new Vector2(0.5f + cx * 0.5f, 0.5f + cz * 0.5f));
                    }
                    for (int j = 0; j < seg; j++)
                    {
                        Tri(c, ring + j, ring + j + 1);
                    }
                }
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    [Flags]
    public enum MeshUpdateFlags
    {
        Default = 0,
        DontValidateIndices = 1,
        DontResetBoneBounds = 2,
        DontNotifyMeshUsers = 4,
        DontRecalculateBounds = 8
    }

    public enum VertexAttribute
    {
        Position = 0,
        Normal = 1,
        Tangent = 2,
        Color = 3,
        TexCoord0 = 4,
        TexCoord1 = 5,
        TexCoord2 = 6,
        TexCoord3 = 7,
        TexCoord4 = 8,
        TexCoord5 = 9,
        TexCoord6 = 10,
        TexCoord7 = 11,
        BlendWeight = 12,
        BlendIndices = 13
    }

    public enum VertexAttributeFormat
    {
        Float32 = 0,
        Float16 = 1,
        UNorm8 = 2,
        SNorm8 = 3,
        UNorm16 = 4,
        SNorm16 = 5,
        UInt8 = 6,
        SInt8 = 7,
        UInt16 = 8,
        SInt16 = 9,
        UInt32 = 10,
        SInt32 = 11
    }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }

        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
        }
    }

    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }

        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            baseVertex = 0;
        }
    }
}
