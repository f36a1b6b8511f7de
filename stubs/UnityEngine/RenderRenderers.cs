// Stand-in for the Unity engine (not Unity): Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter, LODGroup, ReflectionProbe, Animator hashes.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum SkinQuality
    {
        Auto = 0,
        Bone1 = 1,
        Bone2 = 2,
        Bone4 = 4
    }

    public enum MotionVectorGenerationMode
    {
        Camera = 0,
        Object = 1,
        ForceNoMotion = 2
    }

    public class Renderer : Component
    {
        private Material[] _mats = new Material[0];
        private MaterialPropertyBlock _block;
        private Dictionary<int, MaterialPropertyBlock> _blocks;
        private bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public bool forceRenderingOff { get; set; }
        public Transform probeAnchor { get; set; }
        public bool staticShadowCaster { get; set; }
        public int rendererPriority { get; set; }

        // Static batching never runs in the stand-in.
        public bool isPartOfStaticBatch
        {
            get { return false; }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get { return transform != null ? transform.localToWorldMatrix : Matrix4x4.identity; }
        }

        // Seen by at least one enabled camera (bounds against its view frustum).
        public bool isVisible
        {
            get
            {
                if (!_enabled || forceRenderingOff || gameObject == null || !gameObject.activeInHierarchy)
                {
                    return false;
                }
                Bounds b = bounds;
                foreach (var cam in Camera.allCameras)
                {
                    if (cam.StandInSees(b))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public Material sharedMaterial
        {
            get { return _mats.Length > 0 ? _mats[0] : null; }
            set
            {
                if (_mats.Length == 0)
                {
                    _mats = new Material[1];
                }
                _mats[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])_mats.Clone(); }
            set
            {
                _mats = value != null ? (Material[])value.Clone() : new Material[0];
            }
        }

        // Like Unity: the first access gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                if (_mats.Length == 0)
                {
                    return null;
                }
                Instance(0);
                return _mats[0];
            }
            set
            {
                sharedMaterial = value;
                if (value != null)
                {
                    value.standInOwner = this;
                }
            }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _mats.Length; i++)
                {
                    Instance(i);
                }
                return (Material[])_mats.Clone();
            }
            set
            {
                sharedMaterials = value;
                foreach (var m in _mats)
                {
                    if (m != null)
                    {
                        m.standInOwner = this;
                    }
                }
            }
        }

        public void SetSharedMaterials(List<Material> materials)
        {
            sharedMaterials = materials != null ? materials.ToArray() : null;
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(_mats);
        }

        private void Instance(int i)
        {
            if (_mats[i] == null || ReferenceEquals(_mats[i].standInOwner, this))
            {
                return;
            }
            var copy = new Material(_mats[i]);
            copy.name = _mats[i].name + " (Instance)";
            copy.standInOwner = this;
            _mats[i] = copy;
        }

        public bool HasPropertyBlock()
        {
            return _block != null || (_blocks != null && _blocks.Count > 0);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block = properties != null ? properties.StandInCopy() : null;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            // A fresh dictionary each time, so an instantiated copy never shares it.
            _blocks = _blocks == null ? new Dictionary<int, MaterialPropertyBlock>() : new Dictionary<int, MaterialPropertyBlock>(_blocks);
            if (properties == null)
            {
                _blocks.Remove(materialIndex);
            }
            else
            {
                _blocks[materialIndex] = properties.StandInCopy();
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            Fill(dest, _block);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            MaterialPropertyBlock src = null;
            _blocks?.TryGetValue(materialIndex, out src);
            Fill(dest, src);
        }

        private static void Fill(MaterialPropertyBlock dest, MaterialPropertyBlock src)
        {
            dest.Clear();
            if (src == null)
            {
                return;
            }
            foreach (var kv in src.props.values)
            {
                dest.props.values[kv.Key] = kv.Value;
            }
        }

        // Local-space box of what this renderer draws (mesh bounds by default).
        internal virtual Bounds StandInLocalBounds()
        {
            return new Bounds(Vector3.zero, Vector3.zero);
        }

        public Bounds localBounds
        {
            get { return StandInLocalBounds(); }
            set { StandInSetLocalBounds(value); }
        }

        /// <summary>
        /// The base body is empty, so setting localBounds on a plain Renderer or a MeshRenderer is
        /// dropped in this stub, whereas Unity keeps the value as a bounds override.
        /// </summary>
        internal virtual void StandInSetLocalBounds(Bounds b)
        {
        }

        // World-space axis-aligned box around the local bounds moved by the transform.
        public Bounds bounds
        {
            get { return StandInWorldBounds(); }
        }

        internal virtual Bounds StandInWorldBounds()
        {
            Bounds lb = StandInLocalBounds();
            Transform t = transform;
            return t != null ? StandInTransformBounds(lb, t.localToWorldMatrix) : lb;
        }

        internal static Bounds StandInTransformBounds(Bounds b, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center);
            Vector3 e = b.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0f, 0f));
            Vector3 ay = m.MultiplyVector(new Vector3(0f, e.y, 0f));
            Vector3 az = m.MultiplyVector(new Vector3(0f, 0f, e.z));
            var ext = new Vector3(
                Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(c, ext * 2f);
        }

    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds StandInLocalBounds()
        {
            var mf = gameObject != null ? gameObject.GetComponent<MeshFilter>() : null;
            var m = mf != null ? mf.sharedMesh : null;
            return m != null ? m.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    public class MeshFilter : Component
    {
        private Mesh _shared;

        public Mesh sharedMesh
        {
            get { return _shared; }
            set { _shared = value; }
        }

        // Like Unity: the first access gives this filter its own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (_shared == null)
                {
                    _shared = new Mesh { standInOwner = this };
                }
                else if (!ReferenceEquals(_shared.standInOwner, this))
                {
                    var copy = _shared.StandInCopy();
                    copy.name = _shared.name + " Instance";
                    copy.standInOwner = this;
                    _shared = copy;
                }
                return _shared;
            }
            set
            {
                _shared = value;
                if (value != null)
                {
                    value.standInOwner = this;
                }
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Bounds? _local;
        private float[] _weights = new float[0];

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; } = SkinQuality.Auto;

        internal override Bounds StandInLocalBounds()
        {
            if (_local.HasValue)
            {
                return _local.Value;
            }
            return sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }

        internal override void StandInSetLocalBounds(Bounds b)
        {
            _local = b;
        }

        internal override Bounds StandInWorldBounds()
        {
            Transform t = rootBone != null ? rootBone : transform;
            Bounds lb = StandInLocalBounds();
            return t != null ? StandInTransformBounds(lb, t.localToWorldMatrix) : lb;
        }

        public float GetBlendShapeWeight(int index)
        {
            return index >= 0 && index < _weights.Length ? _weights[index] : 0f;
        }

        public void SetBlendShapeWeight(int index, float value)
        {
            // Any non-negative index is accepted and grows the weight list, with no check against
            // the mesh's blend shape count, unlike Unity, which limits weights to the shapes the
            // mesh has.
            if (index >= _weights.Length)
            {
                Array.Resize(ref _weights, index + 1);
            }
            _weights[index] = value;
        }

        public void BakeMesh(Mesh mesh)
        {
            BakeMesh(mesh, false);
        }

        // Skins the shared mesh with the current bone poses (and blend shape weights) into mesh,
        // in this renderer's local space.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null)
            {
                throw new ArgumentNullException(nameof(mesh));
            }
            Mesh src = sharedMesh;
            if (src == null)
            {
                mesh.Clear();
                return;
            }
            Vector3[] v = src.vertices;
            Vector3[] n = src.normals;
            src.StandInApplyBlendShapes(v, n, _weights);
            BoneWeight[] bw = src.boneWeights;
            Matrix4x4[] bind = src.bindposes;
            Transform t = transform;
            Matrix4x4 toLocal = Matrix4x4.identity;
            if (t != null)
            {
                toLocal = useScale ? t.worldToLocalMatrix : Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse;
            }
            Transform[] bs = bones;
            if (bw.Length == v.Length && bs != null && bs.Length > 0)
            {
                var skin = new Matrix4x4[bs.Length];
                for (int i = 0; i < bs.Length; i++)
                {
                    Matrix4x4 bone = bs[i] != null ? bs[i].localToWorldMatrix : Matrix4x4.identity;
                    skin[i] = toLocal * bone * (i < bind.Length ? bind[i] : Matrix4x4.identity);
                }
                for (int i = 0; i < v.Length; i++)
                {
                    BoneWeight w = bw[i];
                    Vector3 p = Vector3.zero;
                    Vector3 q = Vector3.zero;
                    bool hasN = i < n.Length;
                    Skin(skin, w.boneIndex0, w.weight0, v[i], hasN ? n[i] : Vector3.zero, ref p, ref q);
                    Skin(skin, w.boneIndex1, w.weight1, v[i], hasN ? n[i] : Vector3.zero, ref p, ref q);
                    Skin(skin, w.boneIndex2, w.weight2, v[i], hasN ? n[i] : Vector3.zero, ref p, ref q);
                    Skin(skin, w.boneIndex3, w.weight3, v[i], hasN ? n[i] : Vector3.zero, ref p, ref q);
                    v[i] = p;
                    if (hasN)
                    {
                        n[i] = q.normalized;
                    }
                }
            }
            else if (!useScale && t != null)
            {
                Vector3 s = t.lossyScale;
                for (int i = 0; i < v.Length; i++)
                {
                    v[i] = Vector3.Scale(v[i], s);
                }
            }
            var uv = new List<Vector4>();
            src.GetUVs(0, uv);
            var col = new List<Color>();
            src.GetColors(col);
            int sub = src.subMeshCount;
            var idx = new int[sub][];
            var topo = new MeshTopology[sub];
            for (int s = 0; s < sub; s++)
            {
                idx[s] = src.GetIndices(s);
                topo[s] = src.GetTopology(s);
            }
            mesh.Clear();
            mesh.indexFormat = src.indexFormat;
            mesh.vertices = v;
            mesh.normals = n;
            mesh.tangents = src.tangents;
            mesh.SetUVs(0, uv);
            mesh.SetColors(col);
            mesh.subMeshCount = sub;
            for (int s = 0; s < sub; s++)
            {
                mesh.SetIndices(idx[s], topo[s], s, false);
            }
            mesh.RecalculateBounds();
        }

        private static void Skin(Matrix4x4[] skin, int bone, float w, Vector3 v, Vector3 n, ref Vector3 p, ref Vector3 q)
        {
            if (w <= 0f || bone < 0 || bone >= skin.Length)
            {
                return;
            }
            p += skin[bone].MultiplyPoint3x4(v) * w;
            q += skin[bone].MultiplyVector(n) * w;
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public enum LODFadeMode
    {
        None = 0,
        CrossFade = 1,
        SpeedTree = 2
    }

    public class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];

        public bool enabled { get; set; } = true;
        public float size { get; set; } = 1f;
        public Vector3 localReferencePoint { get; set; }
        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }
        internal int standInForcedLod = -1;

        public void SetLODs(LOD[] lods)
        {
            _lods = lods != null ? (LOD[])lods.Clone() : new LOD[0];
        }

        public LOD[] GetLODs()
        {
            return (LOD[])_lods.Clone();
        }

        public void ForceLOD(int index)
        {
            // ForceLOD only records the index here and switches no renderer on or off, whereas
            // Unity then draws only the forced level.
            standInForcedLod = index;
        }

        // Fits size and reference point to the world bounds of every renderer in the levels.
        public void RecalculateBounds()
        {
            bool any = false;
            Bounds all = default;
            foreach (var lod in _lods)
            {
                if (lod.renderers == null)
                {
                    continue;
                }
                foreach (var r in lod.renderers)
                {
                    if (r == null)
                    {
                        continue;
                    }
                    if (!any)
                    {
                        all = r.bounds;
                        any = true;
                    }
                    else
                    {
                        all.Encapsulate(r.bounds);
                    }
                }
            }
            if (!any || transform == null)
            {
                return;
            }
            localReferencePoint = transform.InverseTransformPoint(all.center);
            Vector3 s = transform.lossyScale;
            float scale = Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            Vector3 sz = all.size;
            size = Math.Max(sz.x, Math.Max(sz.y, sz.z)) / (scale > 0f ? scale : 1f);
        }
    }

    public class ReflectionProbe : Behaviour
    {
        private int _renderId;

        public ReflectionProbeMode mode { get; set; } = ReflectionProbeMode.Baked;
        public ReflectionProbeRefreshMode refreshMode { get; set; } = ReflectionProbeRefreshMode.OnAwake;
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; } = ReflectionProbeTimeSlicingMode.AllFacesAtOnce;
        public int resolution { get; set; } = 128;
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public float blendDistance { get; set; } = 1f;
        public bool boxProjection { get; set; }
        public int importance { get; set; } = 1;
        public float farClipPlane { get; set; } = 1000f;
        public bool hdr { get; set; } = true;
        public float shadowDistance { get; set; } = 100f;
        public int cullingMask { get; set; } = -1;
        public float intensity { get; set; } = 1f;

        // Nothing is rendered; each request gets an id that IsFinishedRendering reports done.
        public int RenderProbe()
        {
            return ++_renderId;
        }

        public bool IsFinishedRendering(int renderId)
        {
            return renderId <= _renderId;
        }
    }

    public class Animator : Behaviour
    {
        // CRC-32 of the name, so the same name always gives the same id.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (char ch in name ?? "")
            {
                crc ^= (byte)ch;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
                }
            }
            return (int)(crc ^ 0xFFFFFFFFu);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        UseProxyVolume = 2,
        CustomProvided = 4
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        BlendProbesAndSkybox = 2,
        Simple = 3
    }

    public enum ReflectionProbeMode
    {
        Baked = 0,
        Realtime = 1,
        Custom = 2
    }

    public enum ReflectionProbeRefreshMode
    {
        OnAwake = 0,
        EveryFrame = 1,
        ViaScripting = 2
    }

    public enum ReflectionProbeTimeSlicingMode
    {
        AllFacesAtOnce = 0,
        IndividualFaces = 1,
        NoTimeSlicing = 2
    }
}
