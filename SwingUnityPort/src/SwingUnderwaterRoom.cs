/*
 * Draws water as a full-screen post effect with the Swing/Underwater shader, in two modes: a
 * camera under water looking out of a dry room built from up to twelve oriented boxes, and up to
 * twelve water tanks seen from the dry side. Callers fill the room description through Asking,
 * call Frame each frame to decide whether room mode is on, then call Render from the camera's
 * image step. Tanks are registered each frame through TankCylinder or TankBox, and RenderTanks
 * draws them only while room mode is off. Both paths share one lazily built material and the same
 * four corner-ray vectors.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public static class SwingUnderwaterRoom
    {
        public const int MaxBoxes = 12;
        /// <summary>
        /// The single room description; callers change it in place through Asking, and Fresh clears
        /// it.
        /// </summary>
        private static readonly Spec _spec = new Spec();
        private static bool _on;
        private static bool _said;
        /// <summary>
        /// Set once the shader lacks the needed passes. After that, Frame keeps room mode off and
        /// TanksFor refuses, so neither path retries the shader lookup.
        /// </summary>
        private static bool _missing;
        private static Camera _cam;
        private static float _waterY;
        private static float _murk;
        private static float _chop;
        private static Material _mat;

        private static readonly int IdRayBL = Shader.PropertyToID("_RayBL");
        private static readonly int IdRayBR = Shader.PropertyToID("_RayBR");
        private static readonly int IdRayTL = Shader.PropertyToID("_RayTL");
        private static readonly int IdRayTR = Shader.PropertyToID("_RayTR");
        private static readonly int IdCam = Shader.PropertyToID("_CamPos");
        private static readonly int IdWater = Shader.PropertyToID("_Water");
        private static readonly int IdLens = Shader.PropertyToID("_Lens");
        private static readonly int IdBox = Shader.PropertyToID("_RoomBox");
        private static readonly int IdN = Shader.PropertyToID("_RoomN");
        private static readonly int IdVP = Shader.PropertyToID("_RoomVP");
        private static readonly int IdAir = Shader.PropertyToID("_RoomAir");
        private static readonly int IdGlow = Shader.PropertyToID("_RoomGlow");
        private static readonly int IdLight = Shader.PropertyToID("_RoomLight");
        private static readonly int IdSun = Shader.PropertyToID("_RoomSun");
        private static readonly int IdZTest = Shader.PropertyToID("_RoomZTest");
        private static readonly int IdMain = Shader.PropertyToID("_MainTex");
        private static readonly int IdSunCol = Shader.PropertyToID("_SwingSunCol");

        internal static Spec Asking => _spec;
        public static bool On => _on;

        /// <summary>
        /// Resets the room flags, the description and the tank count at subsystem registration, so
        /// a play session starts with no room and no tanks.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() { _on = false; _cam = null; _said = false; _spec.Clear(); _tankN = 0; _tankFrame = -1; _saidTanks = false; }

        /// <summary>
        /// Room mode turns on only with a camera, a usable shader, fog drawn as a post pass and at
        /// least one box. For example, with no boxes given, Frame leaves it off even when a camera
        /// is passed.
        /// </summary>
        internal static void Frame(Camera cam, float waterY, float murk, float chop)
        {
            _cam = cam;
            _waterY = waterY;
            _murk = murk;
            _chop = chop;
            _on = cam != null && !_missing && SwingRenderPath.FogIsPostPass && _spec.count > 0;
        }
        internal static void Off() => _on = false;

        public static bool Render(Camera cam, RenderTexture src, RenderTexture dst)
        {
            // Returning false lets the caller keep its own fog. Only the camera last passed to
            // Frame is drawn.
            if (!_on || cam == null || cam != _cam || src == null || dst == null) return false;
            if (_mat == null)
            {
                Shader s = Shader.Find("Swing/Underwater");
                // Passes 1 to 3 are used below, so fewer than four passes counts as a missing
                // shader and switches room mode off.
                if (s == null || s.passCount < 4)
                {
                    _missing = true; _on = false;
                    Debug.LogError("[SWING] underwater · a dry room under the sea: Swing/Underwater has no room passes; the city's fog stands in");
                    return false;
                }
                _mat = new Material(s) { name = "SwingUnderwaterRoom", hideFlags = HideFlags.DontSave };
            }
            Transform t = cam.transform;
            // Corner rays reaching the plane one unit ahead. For example, a 60° field of view
            // gives th ≈ 0.577, and a 16:9 aspect gives tw ≈ 1.026, so the bottom-left ray is
            // forward − 1.026·right − 0.577·up.
            float th = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float tw = th * cam.aspect;
            Vector3 f = t.forward, r = t.right * tw, u = t.up * th;
            _mat.SetVector(IdRayBL, f - r - u);
            _mat.SetVector(IdRayBR, f + r - u);
            _mat.SetVector(IdRayTL, f - r + u);
            _mat.SetVector(IdRayTR, f + r + u);
            _mat.SetVector(IdCam, t.position);
            // Packs the water height, the running time in z and the murk in w.
            _mat.SetVector(IdWater, new Vector4(_waterY, 0f, Time.time, _murk));
            _mat.SetVector(IdLens, new Vector4(0f, 0f, _chop, 0f));
            // The whole twelve-slot array is uploaded; only the first count entries are filled
            // this session, and _RoomN carries that count.
            _mat.SetMatrixArray(IdBox, _spec.boxes);
            _mat.SetFloat(IdN, _spec.count);
            // In linear colour space, colours are converted before upload. The fog colour becomes
            // the air colour, with its density clamped to zero or above.
            bool li = QualitySettings.activeColorSpace == ColorSpace.Linear;
            Color ac = RenderSettings.fogColor; if (li) ac = ac.linear;
            _mat.SetVector(IdAir, new Vector4(ac.r, ac.g, ac.b, Mathf.Max(0f, RenderSettings.fogDensity)));
            Color gl = li ? _spec.glow.linear : _spec.glow;
            // The glow's reach is raised to at least 1 when any channel of the glow is above zero,
            // and is 0 for black. For example, a reach of 0.5 with a red glow becomes 1.
            _mat.SetVector(IdGlow, new Vector4(gl.r, gl.g, gl.b, _spec.glow.maxColorComponent > 0f ? Mathf.Max(1f, _spec.glowReach) : 0f));
            _mat.SetVector(IdLight, new Vector4(_spec.fromAbove, 0f, 0f, 0f));
            Vector4 su;
            // An explicit sun colour wins. Otherwise the global _SwingSunCol is used when its w is
            // at least 0.5, else a fixed warm white.
            if (_spec.sunGiven) su = new Vector4(_spec.sun.r, _spec.sun.g, _spec.sun.b, 1f);
            else
            {
                su = Shader.GetGlobalVector(IdSunCol);
                if (su.w < 0.5f) su = new Vector4(1f, 0.96f, 0.9f, 1f);
            }
            _mat.SetVector(IdSun, su);
            // On OpenGL without reversed Z, the clip depth is remapped from −w..w to 0..w by z' =
            // 0.5z + 0.5w. For example, z = −w gives 0 and z = w gives w.
            Matrix4x4 vp = GL.GetGPUProjectionMatrix(cam.projectionMatrix, renderIntoTexture: true);
            GraphicsDeviceType gdt = SystemInfo.graphicsDeviceType;
            if (!SystemInfo.usesReversedZBuffer && (gdt == GraphicsDeviceType.OpenGLCore || gdt == GraphicsDeviceType.OpenGLES3))
            {
                Matrix4x4 z = Matrix4x4.identity;
                z.m22 = 0.5f; z.m23 = 0.5f;
                vp = z * vp;
            }
            _mat.SetMatrix(IdVP, vp * cam.worldToCameraMatrix);
            // Pass 1 always fills dst first; passes 2 and 3 are then drawn over it.
            Graphics.Blit(src, dst, _mat, 1);
            // Whether the source carries a depth buffer decides how the passes after pass 1 are
            // drawn.
            bool depth = src.depth > 0;
            // Logs the box count and the depth mode once per session.
            if (!_said)
            {
                _said = true;
                Debug.Log($"[SWING] underwater · a dry room under the sea: its water past the walls ({_spec.count} boxes; the frame's depth buffer {(depth ? $"{src.depth} bits, forward lamps in the room kept" : "none: the depth map's test only")})");
            }
            // With depth, the room passes are depth-tested against the scene (LessEqual); without
            // it, they always pass.
            _mat.SetFloat(IdZTest, depth ? (float)CompareFunction.LessEqual : (float)CompareFunction.Always);
            // Pairs dst's colour with src's depth so quads drawn with passes 2 and 3 are
            // depth-tested against the frame's own geometry. Without depth, only pass 2 runs, as a
            // plain blit.
            if (depth)
            {
                // Set by hand because raw GL quads, unlike Blit, do not bind the source as
                // _MainTex.
                _mat.SetTexture(IdMain, src);
                Graphics.SetRenderTarget(dst.colorBuffer, src.depthBuffer);
                GL.PushMatrix();
                // The orthographic matrix maps 0..1 to the whole target, so Quad covers the
                // screen.
                GL.LoadOrtho();
                Quad(2);
                Quad(3);
                GL.PopMatrix();
            }
            else Graphics.Blit(src, dst, _mat, 2);
            return true;
        }

        /// <summary>
        /// Draws one screen-filling quad at depth 0.1 with the given material pass; it needs
        /// GL.LoadOrtho to be active.
        /// </summary>
        private static void Quad(int pass)
        {
            _mat.SetPass(pass);
            GL.Begin(GL.QUADS);
            GL.TexCoord2(0f, 0f); GL.Vertex3(0f, 0f, 0.1f);
            GL.TexCoord2(1f, 0f); GL.Vertex3(1f, 0f, 0.1f);
            GL.TexCoord2(1f, 1f); GL.Vertex3(1f, 1f, 0.1f);
            GL.TexCoord2(0f, 1f); GL.Vertex3(0f, 1f, 0.1f);
            GL.End();
        }

        /// <summary>
        /// Describes the dry room. Each box is stored as the inverse of its TRS, so a world point
        /// lands in a box-local space where the box spans −1..1 on each axis.
        /// </summary>
        public sealed class Spec
        {
            internal readonly Matrix4x4[] boxes = new Matrix4x4[MaxBoxes];
            internal int count;
            public float fromAbove = 1f;
            public bool heard;
            public Color glow;
            public float glowReach = 20f;
            public bool sunGiven;
            public Color sun;
            public float top = float.NaN;

            public void Clear()
            {
                count = 0; heard = false; fromAbove = 1f; glow = Color.black; glowReach = 20f;
                sunGiven = false; sun = Color.black; top = float.NaN;
            }
            public void Box(Vector3 middle, Quaternion turn, Vector3 half)
            {
                // Boxes past the twelfth are dropped without notice.
                if (count >= MaxBoxes) return;
                // For example, a box at middle (10,0,0) with half-size (2,1,3) maps the world
                // point (12,0,0) to (1,0,0), on its +x face.
                boxes[count++] = Matrix4x4.TRS(middle, turn, half).inverse;
            }
        }

        // One glass chamber: a vertical cylinder standing on its floor, or an oriented box.
        // Its murk is the depth at which the fade is complete (e^-1), tinted deep -> shallow;
        // its lamp lifts the depth of colour; its veil is a lower depth the murk fades over;
        // its ripple stirs the surface.
        public struct TankLook
        {
            public Color deep, shallow;
            public float murk, lamp, veil, ripple;
            /// <summary>
            /// The default look: blue tints, murk 0.09, lamp 1, veil 6, ripple 0.5.
            /// </summary>
            public static TankLook Clear => new TankLook { deep = new Color(0.02f, 0.16f, 0.30f), shallow = new Color(0.16f, 0.62f, 0.78f), murk = 0.09f, lamp = 1f, veil = 6f, ripple = 0.5f };
        }

        public const int MaxTanks = 12;
        /// <summary>
        /// Parallel arrays indexed by the slot that TankSlot hands out; the shader receives all
        /// twelve entries together with _TankN.
        /// </summary>
        private static readonly Vector4[] _tShape = new Vector4[MaxTanks];
        private static readonly Vector4[] _tSpan = new Vector4[MaxTanks];
        private static readonly Vector4[] _tDeep = new Vector4[MaxTanks];
        private static readonly Vector4[] _tShallow = new Vector4[MaxTanks];
        private static readonly Matrix4x4[] _tBox = new Matrix4x4[MaxTanks];
        private static readonly Bounds[] _tBounds = new Bounds[MaxTanks];
        private static readonly Plane[] _planes = new Plane[6];
        private static int _tankN;
        /// <summary>
        /// The frame whose tanks are held; −1 matches no frame, so no tanks count before the first
        /// registration.
        /// </summary>
        private static int _tankFrame = -1;
        private static bool _saidTanks;
        private static Color _tankLamp = Color.white;
        private static Vector4 _tankBlood;
        private static float _tankBloodK;

        private static readonly int IdTankN = Shader.PropertyToID("_TankN");
        private static readonly int IdTankShape = Shader.PropertyToID("_TankShape");
        private static readonly int IdTankBox = Shader.PropertyToID("_TankBox");
        private static readonly int IdTankSpan = Shader.PropertyToID("_TankSpan");
        private static readonly int IdTankDeep = Shader.PropertyToID("_TankDeep");
        private static readonly int IdTankShallow = Shader.PropertyToID("_TankShallow");
        private static readonly int IdTankLamp = Shader.PropertyToID("_TankLamp");
        private static readonly int IdTankBlood = Shader.PropertyToID("_TankBlood");
        private static readonly int IdTankBloodK = Shader.PropertyToID("_TankBloodK");

        // This frame's tanks are cleared by the first write: rendering runs at lower rates than the main loop, and a tank that waited for a frame that redrew the room would outlive its parts.
        private static bool TankSlot(out int k)
        {
            // The first registration in a new frame empties the list.
            if (_tankFrame != Time.frameCount) { _tankFrame = Time.frameCount; _tankN = 0; }
            k = _tankN;
            // Past twelve tanks, k equals the capacity and the caller returns without writing.
            if (_tankN >= MaxTanks) return false;
            _tankN++;
            return true;
        }
        private static void TankColours(int k, TankLook look, float floorY, float surfaceY)
        {
            bool li = QualitySettings.activeColorSpace == ColorSpace.Linear;
            Color dp = li ? look.deep.linear : look.deep;
            Color sh = li ? look.shallow.linear : look.shallow;
            // Murk is kept at 0.001 or above and veil at 0 or above. For example, a murk of 0 is
            // stored as 0.001.
            _tSpan[k] = new Vector4(floorY, surfaceY, Mathf.Max(0.001f, look.murk), Mathf.Max(0f, look.veil));
            _tDeep[k] = new Vector4(dp.r, dp.g, dp.b, Mathf.Max(0f, look.lamp));
            // The lamp goes in the deep colour's w and the ripple, clamped to 0..1, in the shallow
            // colour's w.
            _tShallow[k] = new Vector4(sh.r, sh.g, sh.b, Mathf.Clamp01(look.ripple));
        }
        // A cylinder, standing on the middle of its bottom face, `depth` tall from there.
        public static void TankCylinder(Vector3 floorMiddle, float radius, float depth, TankLook look)
        {
            if (!TankSlot(out int k)) return;
            // A cylinder's w is at least 0.05, while a box writes 0. The identity box matrix fills
            // the unused slot.
            _tShape[k] = new Vector4(floorMiddle.x, floorMiddle.y, floorMiddle.z, Mathf.Max(0.05f, radius));
            _tBox[k] = Matrix4x4.identity;
            TankColours(k, look, floorMiddle.y, floorMiddle.y + depth);
            // Culling bounds: centred half the depth above the floor, twice the radius wide.
            _tBounds[k] = new Bounds(floorMiddle + Vector3.up * (depth * 0.5f), new Vector3(radius * 2f, depth, radius * 2f));
        }
        // A box standing on the middle of its bottom face, turned about up, `size` across.
        public static void TankBox(Vector3 floorMiddle, float yawDeg, Vector3 size, TankLook look)
        {
            if (!TankSlot(out int k)) return;
            // Half-extents are kept at 0.02 or above.
            Vector3 half = new Vector3(Mathf.Max(0.02f, size.x * 0.5f), Mathf.Max(0.02f, size.y * 0.5f), Mathf.Max(0.02f, size.z * 0.5f));
            Quaternion q = Quaternion.Euler(0f, yawDeg, 0f);
            Vector3 mid = floorMiddle + Vector3.up * half.y;
            _tShape[k] = new Vector4(floorMiddle.x, floorMiddle.y, floorMiddle.z, 0f);
            // The same inverse-TRS form used by Spec.Box, centred half the height above the floor.
            _tBox[k] = Matrix4x4.TRS(mid, q, half).inverse;
            TankColours(k, look, floorMiddle.y, floorMiddle.y + size.y);
            Bounds b = new Bounds(mid, Vector3.zero);
            // Bits 0, 1 and 2 of i choose the sign on x, y and z. For example, i = 5 gives (+x,
            // −y, +z). The eight turned corners bound the box.
            for (int i = 0; i < 8; i++) b.Encapsulate(mid + q * Vector3.Scale(half, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f)));
            _tBounds[k] = b;
        }
        /// <summary>
        /// Stored and uploaded as given, with no colour-space conversion.
        /// </summary>
        public static void TankLamp(Color linear) => _tankLamp = linear;
        // The brightest of this stretch's wounds near a tank — a dry room's water refracts a body in it once.
        public static void TankBlood(Vector3 at, float radius, float k)
        {
            // Counts only in the frame it was set; k is clamped to 0..1.
            _tankBlood = new Vector4(at.x, at.y, at.z, radius);
            _tankBloodK = Mathf.Clamp01(k);
            _tankBloodFrame = Time.frameCount;
        }
        public static bool TanksFor(Camera cam)
        {
            // Tanks draw only when some were registered this frame and room mode is off.
            if (_tankFrame != Time.frameCount || _tankN == 0 || _on || _missing) return false;
            if (cam == null || cam != Camera.main) return false;
            if (!SwingRenderPath.FogIsPostPass) return false;
            GeometryUtility.CalculateFrustumPlanes(cam, _planes);
            Vector3 p = cam.transform.position;
            for (int k = 0; k < _tankN; k++)
                if (_tBounds[k].SqrDistance(p) < 140f * 140f && GeometryUtility.TestPlanesAABB(_planes, _tBounds[k])) return true;
            return false;
        }
        public static bool RenderTanks(Camera cam, RenderTexture src, RenderTexture dst)
        {
            if (!TanksFor(cam) || src == null || dst == null) return false;
            if (_mat == null)
            {
                Shader s = Shader.Find("Swing/Underwater");
                if (s == null || s.passCount < 4)
                {
                    _missing = true;
                    Debug.LogError("[SWING] underwater · Swing/Underwater has no room passes: no water in the tanks");
                    return false;
                }
                _mat = new Material(s) { name = "SwingUnderwaterRoom", hideFlags = HideFlags.DontSave };
            }
            // The tank pass is index 4, so the shader needs five passes. Without them, tanks are
            // refused and the error is logged once.
            if (_mat.passCount < 5)
            {
                if (!_saidTanks) { _saidTanks = true; Debug.LogError("[SWING] underwater · Swing/Underwater has no tank pass: no water in the tanks"); }
                return false;
            }
            Transform t = cam.transform;
            float th = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float tw = th * cam.aspect;
            Vector3 f = t.forward, r = t.right * tw, u = t.up * th;
            _mat.SetVector(IdRayBL, f - r - u);
            _mat.SetVector(IdRayBR, f + r - u);
            _mat.SetVector(IdRayTL, f - r + u);
            _mat.SetVector(IdRayTR, f + r + u);
            _mat.SetVector(IdCam, t.position);
            _mat.SetFloat(IdTankN, _tankN);
            _mat.SetVectorArray(IdTankShape, _tShape);
            _mat.SetMatrixArray(IdTankBox, _tBox);
            _mat.SetVectorArray(IdTankSpan, _tSpan);
            _mat.SetVectorArray(IdTankDeep, _tDeep);
            _mat.SetVectorArray(IdTankShallow, _tShallow);
            // During replay, the pose time drives ripples so they follow the replayed timeline.
            float ts = SwingReplay.Replaying ? SwingReplay.PoseTime : Time.time;
            _mat.SetVector(IdTankLamp, new Vector4(_tankLamp.r, _tankLamp.g, _tankLamp.b, ts));
            // Blood shows only when TankBlood was called this frame and gore is on; otherwise
            // zeros are sent.
            bool blood = _tankBloodFrame == Time.frameCount && SwingBreakable.GoreOn;
            _mat.SetVector(IdTankBlood, blood ? _tankBlood : Vector4.zero);
            _mat.SetFloat(IdTankBloodK, blood ? _tankBloodK : 0f);
            if (!_saidTanks)
            {
                _saidTanks = true;
                Debug.Log($"[SWING] underwater · a tank in a dry room: {_tankN} tanks' water drawn from the dry side");
            }
            // Unlike the room, tanks are drawn in one blit without a depth-tested quad.
            Graphics.Blit(src, dst, _mat, 4);
            return true;
        }
        /// <summary>
        /// Starts at −1 so no frame matches until TankBlood is first called.
        /// </summary>
        private static int _tankBloodFrame = -1;
    }
}
