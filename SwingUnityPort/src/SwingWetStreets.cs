using UnityEngine;

namespace Swing.UnityPort
{
    // Puddles that mirror what is above them: the road reflecting the cars, the lamp
    // posts, the lit windows, and the sky behind it.
    //
    // The thing that was wrong with them is small and ours: the probe could not tell
    // them apart, so their reflections all look straight up whatever the puddle below
    // is looking at, and a downpour is a column of copies of the sky. So the world is
    // drawn for the rain: every opaque, every cutout, every cluster card, into a colour
    // target the size of the frame (SwingWetMaskPass hoists itself behind every
    // shadow of that frame and calls this from inside the queue), and a puddle reads
    // that image where the mirror cannot be split between the sky beyond the top of a
    // building and the wall behind its own block.
    public static class SwingWetStreets
    {
        public static bool On = true;
        public static float StreakLength = 0.1f;

        private static Material _mat;
        private static bool _tried;
        private static RenderTexture _mask;
        private static int _maskFrame = -1;
        private static Camera _maskCam;
        private static int _drewFrame = -1000;

        private static readonly int CamToWorld = Shader.PropertyToID("_WS_CamToWorld");
        private static readonly int WorldToCam = Shader.PropertyToID("_WS_WorldToCam");
        private static readonly int Proj = Shader.PropertyToID("_WS_Proj");
        private static readonly int Params = Shader.PropertyToID("_WS_Params");
        private static readonly int Sky = Shader.PropertyToID("_WS_Sky");
        private static readonly int UpView = Shader.PropertyToID("_WS_UpView");
        private static readonly int BlurDir = Shader.PropertyToID("_WS_BlurDir");
        private static readonly int Mask = Shader.PropertyToID("_WetMask");
        private static readonly int Refl = Shader.PropertyToID("_Refl");
        private static readonly int ReflBlur = Shader.PropertyToID("_ReflBlur");
        private static readonly int CamXZ = Shader.PropertyToID("_WS_CamXZ");

        /// <summary>
        /// True for 30 frames after the last draw, so a frame or two without a mask does not
        /// flicker the flag.
        /// </summary>
        public static bool Drawing => Time.frameCount - _drewFrame < 30;

        private static float Amount
        {
            get
            {
                if (!On || !SwingRenderPath.Deferred) return 0f;
                return SwingWeather.WetOutside;
            }
        }

        private static bool Ready()
        {
            if (_mat) return true;
            // Only one attempt is made to find the shader; once it has failed, the effect stays
            // off for the session.
            if (_tried) return false;
            _tried = true;
            Shader sh = Shader.Find("Swing/WetStreets");
            if (sh == null || !sh.isSupported)
            {
                Debug.LogWarning("[SWING] wet streets · Swing/WetStreets " + (sh == null ? "is missing" : "will not run here") + ": the rain's reflections are the puddles and the probe, as before.");
                return false;
            }
            _mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            Debug.Log("[SWING] wet streets · on: street reflections while it is wet (" + sh.name + ")");
            return true;
        }

        // Called from inside SwingWetMaskPass's queue, on the camera it is helping:
        // `src` is that camera's colour buffer just drawn. Half resolution is what
        // reads as a soft reflection, and the total is four shades, one blur and a
        // copy of a quarter frame: a downpour that has been saturating a fill rate
        // gets most of it back.
        public static void Capture(Camera cam, RenderTexture src)
        {
            if (cam == null || Amount < 0.02f || !Ready()) return;
            // The mask is rebuilt only when the frame size changes; the old one is released and
            // destroyed first so it does not leak.
            if (_mask == null || _mask.width != src.width || _mask.height != src.height)
            {
                if (_mask != null) { _mask.Release(); Object.Destroy(_mask); }
                _mask = new RenderTexture(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
                {
                    name = "SwingWetMask", hideFlags = HideFlags.HideAndDontSave,
                };
                // Point filtering, so each mask pixel is read as written and never blended with a
                // neighbour.
                _mask.filterMode = FilterMode.Point;
                _mask.wrapMode = TextureWrapMode.Clamp;
                _mask.Create();
            }
            Graphics.Blit(src, _mask, _mat, 0);
            _maskFrame = Time.frameCount;
            _maskCam = cam;
        }

        // The post pass, behind the rain, for the camera that drew it. Returns the frame
        // unchanged (null) where it self-gates off: the rain is still there — fogged by
        // the rain's density shader fog, on the old reflections.
        public static RenderTexture Render(Camera cam, RenderTexture src)
        {
            // Only a mask captured this frame, for this same camera, is used, so a stale mask or
            // another camera's mask is never read.
            if (cam == null || _maskFrame != Time.frameCount || _maskCam != cam || !(_mat) || _mask == null) return null;
            float wet = Amount;
            if (wet < 0.02f) return null;
            Matrix4x4 p = cam.projectionMatrix;
            _mat.SetMatrix(CamToWorld, cam.cameraToWorldMatrix);
            _mat.SetMatrix(WorldToCam, cam.worldToCameraMatrix);
            // This packs the inverse focal scales and the off-centre terms so the shader can
            // rebuild view rays from screen coordinates.
            _mat.SetVector(Proj, new Vector4(1f / p.m00, 1f / p.m11, p.m02, p.m12));
            // The streak: a still reflection and a windowless pavement are one factor,
            // so the blur sharpens over a few wet units — the same gate the
            // puddles read — which is what keeps a dry pavement from going misty with
            // the weather's own opacity.
            float blur = Mathf.Clamp01((SwingWeather.Wet - 0.2f) / 0.7f);
            _mat.SetVector(Params, new Vector4(wet, SwingWeather.Rain, Time.timeSinceLevelLoad, blur));
            Color sk = cam.backgroundColor;
            if (QualitySettings.activeColorSpace == ColorSpace.Linear) sk = sk.linear;
            _mat.SetVector(Sky, sk);
            // Up, seen from the camera, for folding a horizontal ray whose own depth the
            // reflection read lost behind the name card (see WS_Composite's SKY branch).
            Vector3 cu = cam.worldToCameraMatrix.MultiplyVector(Vector3.up);
            // Z is negated because Unity's view space looks down -z.
            _mat.SetVector(UpView, new Vector4(cu.x, cu.y, -cu.z, 0f));
            // The map's blip brackets it builds on the camera are gone by this pass (no
            // screen reads them any more), so the right edge comes off the camera.
            Vector3 cr = cam.transform.right;
            // Adding up to forward keeps a flat XZ direction even when the camera looks straight
            // down, where forward alone would project to zero.
            Vector3 cf = cam.transform.forward + cam.transform.up;
            Vector2 cr2 = new Vector2(cr.x, cr.z).normalized;
            Vector2 cf2 = new Vector2(cf.x, cf.z).normalized;
            _mat.SetVector(CamXZ, new Vector4(cr2.x, cr2.y, cf2.x, cf2.y));
            _mat.SetVector(BlurDir, new Vector4(0f, StreakLength / 16f, 0f, 0f));
            _mat.SetTexture(Mask, _mask);

            RenderTextureDescriptor d = src.descriptor;
            // Half resolution, never below 1 pixel: for example, 1920x1080 gives 960x540.
            d.width = Mathf.Max(1, src.width / 2);
            d.height = Mathf.Max(1, src.height / 2);
            d.depthBufferBits = 0;
            d.msaaSamples = 1;
            d.useMipMap = false;
            d.autoGenerateMips = false;
            // A half-float format keeps lamp highlights above 1 in the reflection.
            d.colorFormat = RenderTextureFormat.ARGBHalf;
            RenderTexture refl = RenderTexture.GetTemporary(d);
            RenderTexture reflB = RenderTexture.GetTemporary(d);
            refl.wrapMode = reflB.wrapMode = TextureWrapMode.Clamp;
            refl.filterMode = reflB.filterMode = FilterMode.Bilinear;
            Graphics.Blit(src, refl, _mat, 1);
            Graphics.Blit(refl, reflB, _mat, 2);
            _mat.SetTexture(Refl, refl);
            _mat.SetTexture(ReflBlur, reflB);
            RenderTexture full = RenderTexture.GetTemporary(src.descriptor);
            Graphics.Blit(src, full, _mat, 3);
            // The reflections are released only after pass 3 has read them; the caller owns the
            // returned full texture and must release it.
            RenderTexture.ReleaseTemporary(refl);
            RenderTexture.ReleaseTemporary(reflB);
            _drewFrame = Time.frameCount;
            return full;
        }
    }
}
