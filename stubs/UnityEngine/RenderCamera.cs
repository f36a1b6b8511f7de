// Stand-in for the Unity engine (not Unity): Camera with real view/projection math (nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's Camera with working view and projection math but no drawing. Cameras join a
    /// static list through OnStandInAdded and leave it through OnStandInRemoved, and main,
    /// allCameras and StandInRenderAll read that list. aspect, projectionMatrix and
    /// worldToCameraMatrix are computed from the properties and the transform unless a setter has
    /// fixed them. Every point conversion goes through those two matrices and pixelRect. Render
    /// sets this camera as current, then runs the pre-cull callback, the OnRenderImage chain and
    /// the post-render callback.
    /// </summary>
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    [Flags]
    public enum CameraType
    {
        Game = 1,
        SceneView = 2,
        Preview = 4,
        VR = 8,
        Reflection = 16
    }

    [Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1,
        DepthNormals = 2,
        MotionVectors = 4
    }

    public enum RenderingPath
    {
        UsePlayerSettings = -1,
        VertexLit = 0,
        Forward = 1,
        DeferredLighting = 2,
        DeferredShading = 3
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        private static readonly List<Camera> All = new List<Camera>();

        private Matrix4x4? _proj;
        private Matrix4x4? _view;
        private float? _aspect;
        private Dictionary<CameraEvent, List<CommandBuffer>> _buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public DepthTextureMode depthTextureMode { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;

        public static Camera current { get; private set; }

        // First enabled, active camera tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (var c in All)
                {
                    if (c && c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera"))
                    {
                        return c;
                    }
                }
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (var c in All)
                {
                    if (c && c.isActiveAndEnabled)
                    {
                        list.Add(c);
                    }
                }
                list.Sort((a, b) => a.depth.CompareTo(b.depth));
                return list.ToArray();
            }
        }

        public static int allCamerasCount
        {
            get { return allCameras.Length; }
        }

        public static int GetAllCameras(Camera[] cameras)
        {
            Camera[] all = allCameras;
            int n = Math.Min(all.Length, cameras.Length);
            Array.Copy(all, cameras, n);
            return n;
        }

        internal override void OnStandInAdded()
        {
            if (!All.Contains(this))
            {
                All.Add(this);
            }
        }

        internal override void OnStandInRemoved()
        {
            All.Remove(this);
        }

        public int pixelWidth
        {
            get { return Math.Max(1, (int)Math.Round(TargetWidth * rect.width)); }
        }

        public int pixelHeight
        {
            get { return Math.Max(1, (int)Math.Round(TargetHeight * rect.height)); }
        }

        public Rect pixelRect
        {
            get { return new Rect(rect.x * TargetWidth, rect.y * TargetHeight, pixelWidth, pixelHeight); }
        }

        private int TargetWidth
        {
            get { return targetTexture != null ? targetTexture.width : Screen.width; }
        }

        private int TargetHeight
        {
            get { return targetTexture != null ? targetTexture.height : Screen.height; }
        }

        public float aspect
        {
            get { return _aspect ?? (float)pixelWidth / pixelHeight; }
            set { _aspect = value; }
        }

        public void ResetAspect()
        {
            _aspect = null;
        }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (_proj.HasValue)
                {
                    return _proj.Value;
                }
                if (orthographic)
                {
                    float h = orthographicSize;
                    float w = h * aspect;
                    return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
                }
                return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
            set { _proj = value; }
        }

        public void ResetProjectionMatrix()
        {
            _proj = null;
        }

        // View space looks down -Z (Unity's convention): the transform without scale, z flipped.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (_view.HasValue)
                {
                    return _view.Value;
                }
                Transform t = transform;
                Matrix4x4 world = t != null ? Matrix4x4.TRS(t.position, t.rotation, Vector3.one) : Matrix4x4.identity;
                return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * world.inverse;
            }
            set { _view = value; }
        }

        public Matrix4x4 cameraToWorldMatrix
        {
            get { return worldToCameraMatrix.inverse; }
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 v = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(v.x, v.y, v.z, 1f);
            float w = clip.w;
            if (Math.Abs(w) < 1e-20f)
            {
                w = 1e-20f;
            }
            return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -v.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 vp = WorldToViewportPoint(position);
            Rect pr = pixelRect;
            return new Vector3(pr.x + vp.x * pr.width, pr.y + vp.y * pr.height, vp.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect pr = pixelRect;
            return new Vector3((position.x - pr.x) / pr.width, (position.y - pr.y) / pr.height, position.z);
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect pr = pixelRect;
            return new Vector3(pr.x + position.x * pr.width, pr.y + position.y * pr.height, position.z);
        }

        // View-space points on the near and far planes under a viewport position.
        private void ViewSegment(Vector3 viewport, out Vector3 nearV, out Vector3 farV)
        {
            Matrix4x4 inv = projectionMatrix.inverse;
            float x = viewport.x * 2f - 1f, y = viewport.y * 2f - 1f;
            nearV = inv.MultiplyPoint(new Vector3(x, y, -1f));
            farV = inv.MultiplyPoint(new Vector3(x, y, 1f));
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            ViewSegment(position, out Vector3 n, out Vector3 f);
            float dz = f.z - n.z;
            float t = Math.Abs(dz) < 1e-20f ? 0f : (-position.z - n.z) / dz;
            Vector3 v = n + (f - n) * t;
            return cameraToWorldMatrix.MultiplyPoint3x4(v);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return ViewportToWorldPoint(ScreenToViewportPoint(position));
        }

        public Ray ViewportPointToRay(Vector3 pos)
        {
            ViewSegment(pos, out Vector3 n, out Vector3 f);
            Matrix4x4 c2w = cameraToWorldMatrix;
            Vector3 a = c2w.MultiplyPoint3x4(n);
            Vector3 b = c2w.MultiplyPoint3x4(f);
            return new Ray(a, (b - a).normalized);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            return ViewportPointToRay(ScreenToViewportPoint(pos));
        }

        // Bounds against the view frustum (box corners in clip space).
        internal bool StandInSees(Bounds b)
        {
            Matrix4x4 vp = projectionMatrix * worldToCameraMatrix;
            Vector3 mn = b.min, mx = b.max;
            bool allLeft = true, allRight = true, allDown = true, allUp = true, allNear = true, allFar = true;
            for (int i = 0; i < 8; i++)
            {
                var p = new Vector4((i & 1) == 0 ? mn.x : mx.x, (i & 2) == 0 ? mn.y : mx.y, (i & 4) == 0 ? mn.z : mx.z, 1f);
                Vector4 c = vp * p;
                allLeft &= c.x < -c.w;
                allRight &= c.x > c.w;
                allDown &= c.y < -c.w;
                allUp &= c.y > c.w;
                allNear &= c.z < -c.w;
                allFar &= c.z > c.w;
            }
            return !(allLeft || allRight || allDown || allUp || allNear || allFar);
        }

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            depth = other.depth;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            cullingMask = other.cullingMask;
            targetTexture = other.targetTexture;
            rect = other.rect;
            depthTextureMode = other.depthTextureMode;
            allowHDR = other.allowHDR;
            allowMSAA = other.allowMSAA;
            allowDynamicResolution = other.allowDynamicResolution;
            useOcclusionCulling = other.useOcclusionCulling;
            renderingPath = other.renderingPath;
            _proj = other._proj;
            _aspect = other._aspect;
            _view = other._view;
            if (transform != null && other.transform != null)
            {
                transform.position = other.transform.position;
                transform.rotation = other.transform.rotation;
            }
        }

        /// <summary>
        /// Buffers are only stored here and nothing ever executes them. Unity runs each buffer at
        /// its CameraEvent during rendering.
        /// </summary>
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            // Copied on change, so an instantiated camera never shares the lists.
            var copy = new Dictionary<CameraEvent, List<CommandBuffer>>();
            foreach (var kv in _buffers)
            {
                copy[kv.Key] = new List<CommandBuffer>(kv.Value);
            }
            if (!copy.TryGetValue(evt, out var list))
            {
                list = new List<CommandBuffer>();
                copy[evt] = list;
            }
            list.Add(buffer);
            _buffers = copy;
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (_buffers.TryGetValue(evt, out var list))
            {
                var copy = new Dictionary<CameraEvent, List<CommandBuffer>>(_buffers);
                copy[evt] = new List<CommandBuffer>(list);
                copy[evt].Remove(buffer);
                _buffers = copy;
            }
        }

        // Nothing is drawn; the render callbacks and the camera's OnRenderImage effects run with this
        // camera as Camera.current, over a blank frame of the camera's size.
        public void Render()
        {
            Camera before = current;
            current = this;
            try
            {
                // Only these two static callbacks fire. Unity also sends OnPreCull, OnPreRender
                // and OnPostRender messages to the scripts on the camera.
                onPreCull?.Invoke(this);
                RunImageEffects();
                onPostRender?.Invoke(this);
            }
            finally
            {
                current = before;
            }
        }

        private void RunImageEffects()
        {
            if (gameObject == null)
            {
                return;
            }
            var effects = new List<(MonoBehaviour mb, System.Reflection.MethodInfo m)>();
            foreach (var mb in gameObject.GetComponents<MonoBehaviour>())
            {
                if (mb != null && mb.enabled)
                {
                    var m = StandIn.Messages.Find(mb.GetType(), "OnRenderImage", 2);
                    if (m != null)
                    {
                        effects.Add((mb, m));
                    }
                }
            }
            if (effects.Count == 0)
            {
                return;
            }
            // The first effect's source is a blank frame filled with backgroundColor, whatever
            // clearFlags says. Unity would pass the rendered image here.
            var frame = RenderTexture.GetTemporary(pixelWidth, pixelHeight, 24, allowHDR ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default);
            frame.StandInClear(backgroundColor);
            RenderTexture src = frame;
            for (int i = 0; i < effects.Count; i++)
            {
                bool last = i == effects.Count - 1;
                RenderTexture dst = last ? targetTexture : RenderTexture.GetTemporary(src.descriptor);
                RenderTexture.active = dst;
                try
                {
                    effects[i].m.Invoke(effects[i].mb, new object[] { src, dst });
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
                if (!ReferenceEquals(src, frame))
                {
                    RenderTexture.ReleaseTemporary(src);
                }
                src = dst;
            }
            RenderTexture.ReleaseTemporary(frame);
            RenderTexture.active = null;
        }

        // One pass over every enabled camera by depth (for the player loop to call once a frame).
        internal static void StandInRenderAll()
        {
            foreach (var cam in allCameras)
            {
                cam.Render();
            }
        }
    }
}
