// Stand-in for the Unity engine (not Unity): Graphics, GL, CommandBuffer, GPU readback and render settings (state only, nothing drawn).
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's rendering API as state only: Graphics, GL, RenderSettings, QualitySettings
    /// and the other classes store or return values, and the draw calls check their arguments but
    /// draw nothing. In Graphics and GL, only Blit and GL.Clear change pixels. Blit does it through
    /// StandInFill on dest, or on RenderTexture.active when dest is null, and GL.Clear through
    /// StandInClear on the active render texture. ComputeShader keeps its kernel names and property
    /// values. CommandBuffer and SphericalHarmonicsL2 keep their data so it can be read back.
    /// </summary>
    public enum ColorSpace
    {
        Uninitialized = -1,
        Gamma = 0,
        Linear = 1
    }

    public enum ShadowQuality
    {
        Disable = 0,
        HardOnly = 1,
        All = 2
    }

    public enum ShadowResolution
    {
        Low = 0,
        Medium = 1,
        High = 2,
        VeryHigh = 3
    }

    public enum ShadowProjection
    {
        CloseFit = 0,
        StableFit = 1
    }

    public enum FogMode
    {
        Linear = 1,
        Exponential = 2,
        ExponentialSquared = 3
    }

    public struct RenderBuffer
    {
        internal RenderTexture standInOwner;
        internal bool standInDepth;
    }

    public struct RenderParams
    {
        public Material material { get; set; }
        public Camera camera { get; set; }
        public int layer { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public MotionVectorGenerationMode motionVectorMode { get; set; }
        public uint renderingLayerMask { get; set; }
        public int rendererPriority { get; set; }
        public Bounds worldBounds { get; set; }

        public RenderParams(Material mat)
        {
            material = mat;
            camera = null;
            layer = 0;
            shadowCastingMode = ShadowCastingMode.On;
            receiveShadows = true;
            lightProbeUsage = LightProbeUsage.BlendProbes;
            reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
            motionVectorMode = MotionVectorGenerationMode.Camera;
            renderingLayerMask = 1;
            rendererPriority = 0;
            worldBounds = new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    // Nothing is drawn. Blit copies pixels from a texture (nearest sample) so read-backs see the source.
    public static class Graphics
    {
        internal static RenderBuffer standInColor;
        internal static RenderBuffer standInDepth;

        public static void Blit(Texture source, RenderTexture dest)
        {
            Blit(source, dest, new Vector2(1f, 1f), Vector2.zero);
        }

        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            RenderTexture target = dest ?? RenderTexture.active;
            if (target != null && !ReferenceEquals(target, source))
            {
                target.StandInFill(source, scale, offset);
            }
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            Blit(source, dest, mat, -1);
        }

        /// <summary>
        /// Only sets the material's mainTexture and copies the pixels, so neither the material's
        /// shader nor the pass number has any effect. Unity renders source through that shader into
        /// dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass)
        {
            if (mat != null && source != null)
            {
                mat.mainTexture = source;
            }
            Blit(source, dest);
        }

        public static void Blit(Texture source, Material mat)
        {
            Blit(source, null, mat, -1);
        }

        public static void Blit(Texture source, Material mat, int pass)
        {
            Blit(source, null, mat, pass);
        }

        public static void SetRenderTarget(RenderTexture rt)
        {
            RenderTexture.active = rt;
        }

        public static void SetRenderTarget(RenderBuffer colorBuffer, RenderBuffer depthBuffer)
        {
            standInColor = colorBuffer;
            standInDepth = depthBuffer;
            RenderTexture.active = colorBuffer.standInOwner;
        }

        /// <summary>
        /// Draws nothing, and neither do the two overloads below; Unity draws the texture over
        /// screenRect.
        /// </summary>
        public static void DrawTexture(Rect screenRect, Texture texture)
        {
        }

        public static void DrawTexture(Rect screenRect, Texture texture, Material mat)
        {
        }

        public static void DrawTexture(Rect screenRect, Texture texture, Material mat, int pass)
        {
        }

        private static void CheckDraw(Mesh mesh, Material material, int submeshIndex)
        {
            if (mesh == null)
            {
                throw new ArgumentNullException(nameof(mesh));
            }
            if (material == null)
            {
                throw new ArgumentNullException(nameof(material));
            }
        }

        /// <summary>
        /// Only the null checks run; Unity also queues the mesh to be rendered in this frame. The
        /// same holds for every DrawMesh, DrawMeshInstanced and RenderMeshInstanced overload below,
        /// and submeshIndex is never checked.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer)
        {
            CheckDraw(mesh, material, 0);
        }

        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera)
        {
            CheckDraw(mesh, material, 0);
        }

        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera, int submeshIndex)
        {
            CheckDraw(mesh, material, submeshIndex);
        }

        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties)
        {
            CheckDraw(mesh, material, submeshIndex);
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer)
        {
            CheckDraw(mesh, material, 0);
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera)
        {
            CheckDraw(mesh, material, 0);
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex)
        {
            CheckDraw(mesh, material, submeshIndex);
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties)
        {
            CheckDraw(mesh, material, submeshIndex);
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, bool castShadows)
        {
            CheckDraw(mesh, material, submeshIndex);
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, bool castShadows, bool receiveShadows)
        {
            CheckDraw(mesh, material, submeshIndex);
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, bool castShadows, bool receiveShadows, bool useLightProbes)
        {
            CheckDraw(mesh, material, submeshIndex);
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows)
        {
            CheckDraw(mesh, material, submeshIndex);
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows)
        {
            CheckDraw(mesh, material, submeshIndex);
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, Transform probeAnchor)
        {
            CheckDraw(mesh, material, submeshIndex);
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, Transform probeAnchor, bool useLightProbes)
        {
            CheckDraw(mesh, material, submeshIndex);
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, Transform probeAnchor, LightProbeUsage lightProbeUsage)
        {
            CheckDraw(mesh, material, submeshIndex);
        }

        private static void CheckInstanced(Mesh mesh, Material material, int count, int have)
        {
            CheckDraw(mesh, material, 0);
            if (count < 0 || count > have || count > 1023)
            {
                throw new ArgumentOutOfRangeException(nameof(count), "Graphics.DrawMeshInstanced: count " + count + " (matrices " + have + ", at most 1023).");
            }
        }

        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices)
        {
            CheckInstanced(mesh, material, matrices.Length, matrices.Length);
        }

        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes, LightProbeProxyVolume lightProbeProxyVolume = null)
        {
            CheckInstanced(mesh, material, count, matrices.Length);
        }

        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, List<Matrix4x4> matrices)
        {
            CheckInstanced(mesh, material, matrices.Count, matrices.Count);
        }

        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, List<Matrix4x4> matrices, MaterialPropertyBlock properties, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes, LightProbeProxyVolume lightProbeProxyVolume = null)
        {
            CheckInstanced(mesh, material, matrices.Count, matrices.Count);
        }

        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, List<T> instanceData, int instanceCount = -1, int startInstance = 0) where T : struct
        {
            CheckDraw(mesh, rparams.material, submeshIndex);
        }

        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData, int instanceCount = -1, int startInstance = 0) where T : struct
        {
            CheckDraw(mesh, rparams.material, submeshIndex);
        }
    }

    // Immediate-mode drawing: the matrix stack is kept, geometry is dropped.
    public static class GL
    {
        public const int TRIANGLES = 4;
        public const int QUADS = 7;

        private static readonly Stack<Matrix4x4[]> Stack = new Stack<Matrix4x4[]>();
        private static int _mode = -1;

        internal static Matrix4x4 modelview = Matrix4x4.identity;
        internal static Matrix4x4 standInProjection = Matrix4x4.identity;

        public static void PushMatrix()
        {
            Stack.Push(new[] { modelview, standInProjection });
        }

        public static void PopMatrix()
        {
            if (Stack.Count == 0)
            {
                Debug.LogError("GL.PopMatrix: matrix stack is empty.");
                return;
            }
            var m = Stack.Pop();
            modelview = m[0];
            standInProjection = m[1];
        }

        public static void LoadOrtho()
        {
            modelview = Matrix4x4.identity;
            standInProjection = Matrix4x4.Ortho(0f, 1f, 0f, 1f, -1f, 100f);
        }

        public static void LoadPixelMatrix(float left, float right, float bottom, float top)
        {
            modelview = Matrix4x4.identity;
            standInProjection = Matrix4x4.Ortho(left, right, bottom, top, -1f, 100f);
        }

        /// <summary>
        /// Returns proj unchanged. Unity adjusts it for the graphics API in use, for example its
        /// depth range and, when renderIntoTexture is true, a flipped y.
        /// </summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            return proj;
        }

        public static void Begin(int mode)
        {
            if (_mode != -1)
            {
                Debug.LogError("GL.Begin: already inside Begin/End.");
            }
            _mode = mode;
        }

        public static void End()
        {
            _mode = -1;
        }

        public static void Vertex(Vector3 v)
        {
        }

        public static void Vertex3(float x, float y, float z)
        {
        }

        public static void TexCoord2(float x, float y)
        {
        }

        public static void Color(Color c)
        {
        }

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            Clear(clearDepth, clearColor, backgroundColor, 1f);
        }

        /// <summary>
        /// Only the colour of RenderTexture.active is cleared, and depth and clearDepth are
        /// ignored. With no active render texture nothing is cleared, where Unity would clear the
        /// screen.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth)
        {
            if (clearColor && RenderTexture.active != null)
            {
                RenderTexture.active.StandInClear(backgroundColor);
            }
        }
    }

    public static class RenderSettings
    {
        public static Color ambientLight
        {
            get { return ambientSkyColor; }
            set { ambientSkyColor = value; }
        }

        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
        public static DefaultReflectionMode defaultReflectionMode { get; set; } = DefaultReflectionMode.Skybox;
        public static Texture customReflectionTexture { get; set; }
    }

    public static class QualitySettings
    {
        /// <summary>
        /// The level names are fixed here; Unity reads them from the project's quality settings.
        /// </summary>
        private static readonly string[] Names = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        private static int _level = 3;

        public static string[] names
        {
            get { return (string[])Names.Clone(); }
        }

        public static int GetQualityLevel()
        {
            return _level;
        }

        public static void SetQualityLevel(int index)
        {
            SetQualityLevel(index, true);
        }

        /// <summary>
        /// Clamps the index and stores it, nothing more, so the shadow and other settings below
        /// keep their values. Unity applies the chosen level's settings.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges)
        {
            _level = Math.Max(0, Math.Min(index, Names.Length - 1));
        }

        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float shadowDistance { get; set; } = 150f;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.High;
        public static ShadowProjection shadowProjection { get; set; } = ShadowProjection.StableFit;
        public static int shadowCascades { get; set; } = 4;
        public static Vector3 shadowCascade4Split { get; set; } = new Vector3(0.067f, 0.2f, 0.467f);
        public static int antiAliasing { get; set; }
        public static int vSyncCount { get; set; } = 1;
        public static float lodBias { get; set; } = 1f;
        public static int pixelLightCount { get; set; } = 4;
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }

    public static class ScalableBufferManager
    {
        public static float widthScaleFactor { get; private set; } = 1f;
        public static float heightScaleFactor { get; private set; } = 1f;

        public static void ResizeBuffers(float widthScale, float heightScale)
        {
            widthScaleFactor = Math.Max(0.01f, Math.Min(1f, widthScale));
            heightScaleFactor = Math.Max(0.01f, Math.Min(1f, heightScale));
        }
    }

    // Nothing is drawn, so the screen reads back as black.
    public static class ScreenCapture
    {
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture)
        {
            renderTexture.StandInClear(new Color(0f, 0f, 0f, 1f));
        }

        public static void CaptureScreenshot(string filename)
        {
            CaptureScreenshot(filename, 1);
        }

        /// <summary>
        /// Writes the file at once; Unity captures the screenshot at the end of the frame.
        /// </summary>
        public static void CaptureScreenshot(string filename, int superSize)
        {
            int k = Math.Max(1, superSize);
            var t = new Texture2D(Math.Max(1, Screen.width * k), Math.Max(1, Screen.height * k), TextureFormat.RGBA32, false);
            var black = new Color[t.width * t.height];
            for (int i = 0; i < black.Length; i++)
            {
                black[i] = new Color(0f, 0f, 0f, 1f);
            }
            t.SetPixels(black);
            System.IO.File.WriteAllBytes(filename, t.EncodeToPNG());
            Object.DestroyImmediate(t);
        }
    }

    public sealed class LightProbeProxyVolume : Behaviour
    {
    }

    public sealed class ComputeShader : Object
    {
        private readonly List<string> _kernels = new List<string>();

        internal ComputeShader()
        {
        }
        internal StandInProps props = new StandInProps();

        /// <summary>
        /// Any name gets a kernel index, added the first time it is asked for. Unity throws for a
        /// kernel the shader does not have.
        /// </summary>
        public int FindKernel(string name)
        {
            int i = _kernels.IndexOf(name);
            if (i < 0)
            {
                _kernels.Add(name);
                i = _kernels.Count - 1;
            }
            return i;
        }

        public bool IsSupported(int kernelIndex)
        {
            return kernelIndex >= 0 && kernelIndex < _kernels.Count;
        }

        public void SetFloat(string name, float val) { props.Set(Shader.PropertyToID(name), val); }
        public void SetFloat(int nameID, float val) { props.Set(nameID, val); }
        public void SetInt(string name, int val) { props.Set(Shader.PropertyToID(name), (float)val); }
        public void SetInt(int nameID, int val) { props.Set(nameID, (float)val); }
        public void SetInts(string name, params int[] values) { props.Set(Shader.PropertyToID(name), (int[])values.Clone()); }
        public void SetVector(string name, Vector4 val) { props.Set(Shader.PropertyToID(name), val); }
        public void SetVector(int nameID, Vector4 val) { props.Set(nameID, val); }
        public void SetVectorArray(string name, Vector4[] values) { props.Set(Shader.PropertyToID(name), (Vector4[])values.Clone()); }
        public void SetTexture(int kernelIndex, string name, Texture texture) { props.Set(Shader.PropertyToID(name), texture); }
        public void SetTexture(int kernelIndex, int nameID, Texture texture) { props.Set(nameID, texture); }

        // No GPU: dispatches run nothing.
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
            if (!IsSupported(kernelIndex))
            {
                throw new ArgumentException("ComputeShader.Dispatch: kernel " + kernelIndex + " not found.");
            }
        }
    }

    // Batching only speeds up drawing, and nothing is drawn here, so combining changes nothing.
    public static class StaticBatchingUtility
    {
        public static void Combine(GameObject staticBatchRoot)
        {
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10
    }

    public enum CompareFunction
    {
        Disabled = 0,
        Never = 1,
        Less = 2,
        Equal = 3,
        LessEqual = 4,
        Greater = 5,
        NotEqual = 6,
        GreaterEqual = 7,
        Always = 8
    }

    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2
    }

    public enum RenderQueue
    {
        Background = 1000,
        Geometry = 2000,
        AlphaTest = 2450,
        GeometryLast = 2500,
        Transparent = 3000,
        Overlay = 4000
    }

    public enum AmbientMode
    {
        Skybox = 0,
        Trilight = 1,
        Flat = 3,
        Custom = 4
    }

    public enum DefaultReflectionMode
    {
        Skybox = 0,
        Custom = 1
    }

    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Null = 4,
        OpenGLES3 = 11,
        Metal = 16,
        OpenGLCore = 17,
        Direct3D12 = 18,
        Vulkan = 21
    }

    public enum CameraEvent
    {
        BeforeDepthTexture = 0,
        AfterDepthTexture = 1,
        BeforeForwardOpaque = 8,
        AfterForwardOpaque = 9,
        BeforeImageEffectsOpaque = 10,
        AfterImageEffectsOpaque = 11,
        BeforeSkybox = 12,
        AfterSkybox = 13,
        BeforeForwardAlpha = 14,
        AfterForwardAlpha = 15,
        BeforeImageEffects = 16,
        AfterImageEffects = 17,
        AfterEverything = 18
    }

    // Holds the recorded commands; nothing executes them.
    public class CommandBuffer : IDisposable
    {
        internal readonly List<object[]> standInCommands = new List<object[]>();

        public string name { get; set; } = "";

        public void Clear()
        {
            standInCommands.Clear();
        }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null)
        {
            if (mesh == null)
            {
                throw new ArgumentNullException(nameof(mesh));
            }
            standInCommands.Add(new object[] { "DrawMesh", mesh, matrix, material, submeshIndex, shaderPass, properties });
        }

        public void Release()
        {
            standInCommands.Clear();
        }

        public void Dispose()
        {
            Release();
        }
    }

    // Second-order spherical harmonics for RGB: 3 channels x 9 coefficients.
    public struct SphericalHarmonicsL2
    {
        private float[] _c;

        private float[] C
        {
            get
            {
                if (_c == null)
                {
                    _c = new float[27];
                }
                return _c;
            }
        }

        public float this[int rgb, int coefficient]
        {
            get { return _c == null ? 0f : _c[rgb * 9 + coefficient]; }
            set
            {
                _c = (float[])C.Clone();
                _c[rgb * 9 + coefficient] = value;
            }
        }

        public void Clear()
        {
            _c = new float[27];
        }

        // Projects a directional light onto the 9 real SH basis functions.
        public void AddDirectionalLight(Vector3 direction, Color color, float intensity)
        {
            Vector3 d = direction.normalized;
            float x = d.x, y = d.y, z = d.z;
            float[] basis =
            {
                0.2820948f,
                0.4886025f * y,
                0.4886025f * z,
                0.4886025f * x,
                1.0925484f * x * y,
                1.0925484f * y * z,
                0.3153916f * (3f * z * z - 1f),
                1.0925484f * x * z,
                0.5462742f * (x * x - y * y)
            };
            var c = (float[])C.Clone();
            float[] rgb = { color.r * intensity, color.g * intensity, color.b * intensity };
            for (int ch = 0; ch < 3; ch++)
            {
                for (int i = 0; i < 9; i++)
                {
                    c[ch * 9 + i] += rgb[ch] * basis[i];
                }
            }
            _c = c;
        }
    }
}
