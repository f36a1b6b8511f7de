// Stand-in for the Unity engine (not Unity): Material, MaterialPropertyBlock and Shader as property stores (no shading).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// StandInProps is one dictionary from property id to a boxed value, and it backs three stores:
    /// each Material, each MaterialPropertyBlock, and the static globals of Shader. Setters
    /// overwrite the entry for an id. Getters convert what they find or return a fallback: Float
    /// accepts a float or an int and otherwise gives 0. Vector widens a Color or a float, so a
    /// stored 0.5f reads back as (0.5, 0.5, 0.5, 0.5). Shader.PropertyToID hands out ids 1, 2, 3
    /// and so on in first-request order, and StandInName maps an id back to its name. Material uses
    /// that name to build the "&lt;texture&gt;_ST" key, where a texture's scale sits in x,y and its
    /// offset in z,w, defaulting to (1,1,0,0).
    /// </summary>
    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        EmissiveIsBlack = 4,
        AnyEmissive = 3
    }

    // Property values by shader property id, shared by Material, MaterialPropertyBlock and Shader globals.
    internal sealed class StandInProps
    {
        public readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void Set(int id, object value)
        {
            values[id] = value;
        }

        public bool Has(int id)
        {
            return values.ContainsKey(id);
        }

        public float Float(int id)
        {
            if (values.TryGetValue(id, out var o))
            {
                if (o is float f)
                {
                    return f;
                }
                if (o is int i)
                {
                    return i;
                }
            }
            return 0f;
        }

        public Vector4 Vector(int id, Vector4 fallback)
        {
            if (values.TryGetValue(id, out var o))
            {
                if (o is Vector4 v)
                {
                    return v;
                }
                if (o is Color c)
                {
                    return new Vector4(c.r, c.g, c.b, c.a);
                }
                if (o is float f)
                {
                    return new Vector4(f, f, f, f);
                }
            }
            return fallback;
        }

        public Color Color(int id, Color fallback)
        {
            Vector4 v = Vector(id, new Vector4(fallback.r, fallback.g, fallback.b, fallback.a));
            return new Color(v.x, v.y, v.z, v.w);
        }

        public T Get<T>(int id) where T : class
        {
            return values.TryGetValue(id, out var o) ? o as T : null;
        }

        public Matrix4x4 Matrix(int id)
        {
            return values.TryGetValue(id, out var o) && o is Matrix4x4 m ? m : Matrix4x4.identity;
        }
    }

    public class Material : Object
    {
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");

        internal StandInProps props = new StandInProps();
        private HashSet<string> _keywords = new HashSet<string>();
        private Dictionary<string, string> _tags = new Dictionary<string, string>();
        private int _queue = -1;

        // The renderer whose instance copy this is (Renderer.material).
        internal Renderer standInOwner;

        internal Material()
        {
            shader = Shader.Find("Standard");
        }

        private static Material _default;

        // The shared material Unity gives new primitives.
        internal static Material StandInDefault
        {
            get
            {
                if (!_default)
                {
                    _default = new Material(Shader.Find("Standard")) { name = "Default-Material" };
                }
                return _default;
            }
        }

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
            _queue = source._queue;
            enableInstancing = source.enableInstancing;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader { get; set; }

        public bool enableInstancing { get; set; }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        /// <summary>
        /// This is always 1, whatever the shader, whereas Unity reports the pass count of the
        /// assigned shader.
        /// </summary>
        public int passCount
        {
            get { return 1; }
        }

        public int renderQueue
        {
            get { return _queue >= 0 ? _queue : (shader != null ? shader.renderQueue : 2000); }
            set { _queue = value; }
        }

        public Color color
        {
            get { return GetColor(ColorId); }
            set { SetColor(ColorId, value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture(MainTexId); }
            set { SetTexture(MainTexId, value); }
        }

        public Vector2 mainTextureScale
        {
            get { return GetTextureScale(MainTexId); }
            set { SetTextureScale(MainTexId, value); }
        }

        public Vector2 mainTextureOffset
        {
            get { return GetTextureOffset(MainTexId); }
            set { SetTextureOffset(MainTexId, value); }
        }

        public string[] shaderKeywords
        {
            get { return new List<string>(_keywords).ToArray(); }
            set { _keywords = new HashSet<string>(value ?? new string[0]); }
        }

        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { props.Set(nameID, value); }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }

        public Color GetColor(int nameID)
        {
            Color fallback = nameID == ColorId || nameID == BaseColorId ? Color.white : new Color(0f, 0f, 0f, 0f);
            return props.Color(nameID, fallback);
        }

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { props.Set(nameID, value); }
        public float GetFloat(string name) { return props.Float(Shader.PropertyToID(name)); }
        public float GetFloat(int nameID) { return props.Float(nameID); }
        public void SetInt(string name, int value) { props.Set(Shader.PropertyToID(name), (float)value); }
        public void SetInt(int nameID, int value) { props.Set(nameID, (float)value); }
        public int GetInt(string name) { return (int)props.Float(Shader.PropertyToID(name)); }
        public int GetInt(int nameID) { return (int)props.Float(nameID); }
        /// <summary>
        /// GetInteger reads the same float entry as GetInt and truncates it, so a stored 2.7 gives
        /// 2; in Unity, integer properties are a separate type from floats.
        /// </summary>
        public int GetInteger(string name) { return (int)props.Float(Shader.PropertyToID(name)); }
        public int GetInteger(int nameID) { return (int)props.Float(nameID); }
        public void SetVector(string name, Vector4 value) { props.Set(Shader.PropertyToID(name), value); }
        public void SetVector(int nameID, Vector4 value) { props.Set(nameID, value); }
        public Vector4 GetVector(string name) { return props.Vector(Shader.PropertyToID(name), Vector4.zero); }
        public Vector4 GetVector(int nameID) { return props.Vector(nameID, Vector4.zero); }
        public void SetMatrix(string name, Matrix4x4 value) { props.Set(Shader.PropertyToID(name), value); }
        public void SetMatrix(int nameID, Matrix4x4 value) { props.Set(nameID, value); }
        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { props.Set(nameID, value); }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int nameID) { return props.Get<Texture>(nameID); }
        public void SetFloatArray(string name, float[] values) { props.Set(Shader.PropertyToID(name), (float[])values.Clone()); }
        public void SetFloatArray(int nameID, float[] values) { props.Set(nameID, (float[])values.Clone()); }
        public void SetFloatArray(string name, List<float> values) { props.Set(Shader.PropertyToID(name), values.ToArray()); }
        public void SetFloatArray(int nameID, List<float> values) { props.Set(nameID, values.ToArray()); }
        public void SetVectorArray(string name, Vector4[] values) { props.Set(Shader.PropertyToID(name), (Vector4[])values.Clone()); }
        public void SetVectorArray(int nameID, Vector4[] values) { props.Set(nameID, (Vector4[])values.Clone()); }
        public void SetVectorArray(string name, List<Vector4> values) { props.Set(Shader.PropertyToID(name), values.ToArray()); }
        public void SetVectorArray(int nameID, List<Vector4> values) { props.Set(nameID, values.ToArray()); }
        public void SetMatrixArray(string name, Matrix4x4[] values) { props.Set(Shader.PropertyToID(name), (Matrix4x4[])values.Clone()); }
        public void SetMatrixArray(int nameID, Matrix4x4[] values) { props.Set(nameID, (Matrix4x4[])values.Clone()); }

        public void SetTextureScale(string name, Vector2 value) { SetTextureScale(Shader.PropertyToID(name), value); }
        public void SetTextureOffset(string name, Vector2 value) { SetTextureOffset(Shader.PropertyToID(name), value); }
        public Vector2 GetTextureScale(string name) { return GetTextureScale(Shader.PropertyToID(name)); }
        public Vector2 GetTextureOffset(string name) { return GetTextureOffset(Shader.PropertyToID(name)); }

        public void SetTextureScale(int nameID, Vector2 value)
        {
            Vector4 st = TexST(nameID);
            props.Set(StId(nameID), new Vector4(value.x, value.y, st.z, st.w));
        }

        public void SetTextureOffset(int nameID, Vector2 value)
        {
            Vector4 st = TexST(nameID);
            props.Set(StId(nameID), new Vector4(st.x, st.y, value.x, value.y));
        }

        public Vector2 GetTextureScale(int nameID)
        {
            Vector4 st = TexST(nameID);
            return new Vector2(st.x, st.y);
        }

        public Vector2 GetTextureOffset(int nameID)
        {
            Vector4 st = TexST(nameID);
            return new Vector2(st.z, st.w);
        }

        private static int StId(int texId)
        {
            return Shader.PropertyToID(Shader.StandInName(texId) + "_ST");
        }

        private Vector4 TexST(int texId)
        {
            return props.Vector(StId(texId), new Vector4(1f, 1f, 0f, 0f));
        }

        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }

        /// <summary>
        /// Unity checks whether the shader declares the property. Here the answer is true for
        /// anything already set, and also for _Color, _BaseColor, _MainTex and _BaseMap even when
        /// they have never been set.
        /// </summary>
        public bool HasProperty(int nameID)
        {
            return props.Has(nameID) || nameID == ColorId || nameID == BaseColorId || nameID == MainTexId || nameID == BaseMapId;
        }

        /// <summary>
        /// Unlike Unity, these typed checks ignore the type: HasFloat is true for a stored texture
        /// and HasTexture is true for _Color.
        /// </summary>
        public bool HasFloat(string name) { return HasProperty(name); }
        public bool HasFloat(int nameID) { return HasProperty(nameID); }
        public bool HasColor(string name) { return HasProperty(name); }
        public bool HasColor(int nameID) { return HasProperty(nameID); }
        public bool HasTexture(string name) { return HasProperty(name); }
        public bool HasTexture(int nameID) { return HasProperty(nameID); }
        public bool HasVector(string name) { return HasProperty(name); }
        public bool HasVector(int nameID) { return HasProperty(nameID); }

        public void EnableKeyword(string keyword) { _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { _keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return _keywords.Contains(keyword); }

        public void SetOverrideTag(string tag, string val)
        {
            _tags[tag] = val;
        }

        // Nothing is drawn; the pass counts as set up when it exists.
        public bool SetPass(int pass)
        {
            return pass >= 0 && pass < passCount;
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            props = new StandInProps();
            foreach (var kv in mat.props.values)
            {
                props.values[kv.Key] = kv.Value;
            }
            _keywords = new HashSet<string>(mat._keywords);
            _tags = new Dictionary<string, string>(mat._tags);
        }

        internal override Object StandInClone()
        {
            var m = (Material)base.StandInClone();
            m.standInOwner = null;
            m.CopyPropertiesFromMaterial(this);
            return m;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal StandInProps props = new StandInProps();

        public bool isEmpty
        {
            get { return props.values.Count == 0; }
        }

        public void Clear() { props.values.Clear(); }
        public void SetColor(string name, Color value) { props.Set(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { props.Set(nameID, value); }
        public Color GetColor(string name) { return props.Color(Shader.PropertyToID(name), new Color(0f, 0f, 0f, 0f)); }
        public Color GetColor(int nameID) { return props.Color(nameID, new Color(0f, 0f, 0f, 0f)); }
        public void SetFloat(string name, float value) { props.Set(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { props.Set(nameID, value); }
        public float GetFloat(string name) { return props.Float(Shader.PropertyToID(name)); }
        public float GetFloat(int nameID) { return props.Float(nameID); }
        public void SetInt(string name, int value) { props.Set(Shader.PropertyToID(name), (float)value); }
        public void SetInt(int nameID, int value) { props.Set(nameID, (float)value); }
        public void SetVector(string name, Vector4 value) { props.Set(Shader.PropertyToID(name), value); }
        public void SetVector(int nameID, Vector4 value) { props.Set(nameID, value); }
        public Vector4 GetVector(string name) { return props.Vector(Shader.PropertyToID(name), Vector4.zero); }
        public Vector4 GetVector(int nameID) { return props.Vector(nameID, Vector4.zero); }
        public void SetMatrix(string name, Matrix4x4 value) { props.Set(Shader.PropertyToID(name), value); }
        public void SetMatrix(int nameID, Matrix4x4 value) { props.Set(nameID, value); }
        public void SetTexture(string name, Texture value) { props.Set(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { props.Set(nameID, value); }
        public Texture GetTexture(string name) { return props.Get<Texture>(Shader.PropertyToID(name)); }
        public Texture GetTexture(int nameID) { return props.Get<Texture>(nameID); }
        public void SetFloatArray(string name, float[] values) { props.Set(Shader.PropertyToID(name), (float[])values.Clone()); }
        public void SetFloatArray(int nameID, float[] values) { props.Set(nameID, (float[])values.Clone()); }
        public void SetFloatArray(string name, List<float> values) { props.Set(Shader.PropertyToID(name), values.ToArray()); }
        public void SetFloatArray(int nameID, List<float> values) { props.Set(nameID, values.ToArray()); }
        public void SetVectorArray(string name, Vector4[] values) { props.Set(Shader.PropertyToID(name), (Vector4[])values.Clone()); }
        public void SetVectorArray(int nameID, Vector4[] values) { props.Set(nameID, (Vector4[])values.Clone()); }
        public void SetVectorArray(string name, List<Vector4> values) { props.Set(Shader.PropertyToID(name), values.ToArray()); }
        public void SetVectorArray(int nameID, List<Vector4> values) { props.Set(nameID, values.ToArray()); }
        public bool HasProperty(string name) { return props.Has(Shader.PropertyToID(name)); }
        public bool HasProperty(int nameID) { return props.Has(nameID); }
        public bool HasFloat(string name) { return props.values.TryGetValue(Shader.PropertyToID(name), out var o) && o is float; }
        public bool HasFloat(int nameID) { return props.values.TryGetValue(nameID, out var o) && o is float; }
        public bool HasColor(string name) { return HasColor(Shader.PropertyToID(name)); }
        public bool HasColor(int nameID) { return props.values.TryGetValue(nameID, out var o) && (o is Color || o is Vector4); }
        public bool HasVector(string name) { return HasColor(Shader.PropertyToID(name)); }
        public bool HasVector(int nameID) { return HasColor(nameID); }
        public bool HasTexture(string name) { return props.values.TryGetValue(Shader.PropertyToID(name), out var o) && o is Texture; }
        public bool HasTexture(int nameID) { return props.values.TryGetValue(nameID, out var o) && o is Texture; }

        public void GetVectorArray(int nameID, List<Vector4> values)
        {
            values.Clear();
            if (props.values.TryGetValue(nameID, out var o) && o is Vector4[] a)
            {
                values.AddRange(a);
            }
        }

        public void GetVectorArray(string name, List<Vector4> values)
        {
            GetVectorArray(Shader.PropertyToID(name), values);
        }

        public void GetFloatArray(int nameID, List<float> values)
        {
            values.Clear();
            if (props.values.TryGetValue(nameID, out var o) && o is float[] a)
            {
                values.AddRange(a);
            }
        }

        public void GetFloatArray(string name, List<float> values)
        {
            GetFloatArray(Shader.PropertyToID(name), values);
        }

        // The probe's coefficients go in as the unity_SH* vectors a shader would read.
        public void CopySHCoefficientArraysFrom(SphericalHarmonicsL2[] lightProbes)
        {
            if (lightProbes == null || lightProbes.Length == 0)
            {
                return;
            }
            SphericalHarmonicsL2 sh = lightProbes[0];
            string[] names = { "unity_SHAr", "unity_SHAg", "unity_SHAb" };
            for (int ch = 0; ch < 3; ch++)
            {
                props.Set(Shader.PropertyToID(names[ch]), new Vector4(sh[ch, 3], sh[ch, 1], sh[ch, 2], sh[ch, 0]));
            }
        }

        internal MaterialPropertyBlock StandInCopy()
        {
            var b = new MaterialPropertyBlock();
            foreach (var kv in props.values)
            {
                b.props.values[kv.Key] = kv.Value;
            }
            return b;
        }
    }

    // A placeholder shader: Find always gives one, named after the request; nothing is compiled.
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly List<string> Names = new List<string>();
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        private static readonly StandInProps Globals = new StandInProps();

        internal Shader()
        {
        }

        public static Shader Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            if (!Found.TryGetValue(name, out var s) || !s)
            {
                s = new Shader { name = name };
                Found[name] = s;
            }
            return s;
        }

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id))
                {
                    id = Names.Count + 1;
                    Names.Add(name);
                    Ids[name] = id;
                }
                return id;
            }
        }

        internal static string StandInName(int id)
        {
            lock (Ids)
            {
                return id >= 1 && id <= Names.Count ? Names[id - 1] : "#" + id;
            }
        }

        /// <summary>
        /// This is always true here, while Unity's answer depends on the graphics hardware.
        /// </summary>
        public bool isSupported
        {
            get { return true; }
        }

        /// <summary>
        /// This is fixed at 2000 for every placeholder, whereas Unity takes the queue from the
        /// shader's own tags.
        /// </summary>
        public int renderQueue
        {
            get { return 2000; }
        }

        public int passCount
        {
            get { return 1; }
        }

        // The placeholder declares no properties of its own.
        public int GetPropertyCount()
        {
            return 0;
        }

        public string GetPropertyName(int propertyIndex)
        {
            throw new ArgumentOutOfRangeException(nameof(propertyIndex));
        }

        public ShaderPropertyType GetPropertyType(int propertyIndex)
        {
            throw new ArgumentOutOfRangeException(nameof(propertyIndex));
        }

        public static void SetGlobalFloat(string name, float value) { Globals.Set(PropertyToID(name), value); }
        public static void SetGlobalFloat(int nameID, float value) { Globals.Set(nameID, value); }
        public static float GetGlobalFloat(string name) { return Globals.Float(PropertyToID(name)); }
        public static float GetGlobalFloat(int nameID) { return Globals.Float(nameID); }
        public static void SetGlobalInt(string name, int value) { Globals.Set(PropertyToID(name), (float)value); }
        public static void SetGlobalInt(int nameID, int value) { Globals.Set(nameID, (float)value); }
        public static int GetGlobalInt(string name) { return (int)Globals.Float(PropertyToID(name)); }
        public static int GetGlobalInt(int nameID) { return (int)Globals.Float(nameID); }
        public static void SetGlobalVector(string name, Vector4 value) { Globals.Set(PropertyToID(name), value); }
        public static void SetGlobalVector(int nameID, Vector4 value) { Globals.Set(nameID, value); }
        public static Vector4 GetGlobalVector(string name) { return Globals.Vector(PropertyToID(name), Vector4.zero); }
        public static Vector4 GetGlobalVector(int nameID) { return Globals.Vector(nameID, Vector4.zero); }
        public static void SetGlobalColor(string name, Color value) { Globals.Set(PropertyToID(name), value); }
        public static void SetGlobalColor(int nameID, Color value) { Globals.Set(nameID, value); }
        public static Color GetGlobalColor(string name) { return Globals.Color(PropertyToID(name), new Color(0f, 0f, 0f, 0f)); }
        public static Color GetGlobalColor(int nameID) { return Globals.Color(nameID, new Color(0f, 0f, 0f, 0f)); }
        public static void SetGlobalTexture(string name, Texture value) { Globals.Set(PropertyToID(name), value); }
        public static void SetGlobalTexture(int nameID, Texture value) { Globals.Set(nameID, value); }
        public static void SetGlobalMatrix(string name, Matrix4x4 value) { Globals.Set(PropertyToID(name), value); }
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) { Globals.Set(nameID, value); }
        public static void SetGlobalVectorArray(string name, Vector4[] values) { Globals.Set(PropertyToID(name), (Vector4[])values.Clone()); }
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) { Globals.Set(nameID, (Vector4[])values.Clone()); }
        public static void SetGlobalVectorArray(string name, List<Vector4> values) { Globals.Set(PropertyToID(name), values.ToArray()); }
        public static void SetGlobalVectorArray(int nameID, List<Vector4> values) { Globals.Set(nameID, values.ToArray()); }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color = 0,
        Vector = 1,
        Float = 2,
        Range = 3,
        Texture = 4,
        Int = 5
    }
}
