using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The look. The finished frame is piped through these stages:
    ///   1. TONE MAPPING with an exposure setting.
    ///   2. BLOOM — a bright pass at half resolution, blurred by separable gaussian passes.
    ///   3. AUTO EXPOSURE — the frame's luminance is metered down to a 1x1 target and adapted over time.
    ///   4. FXAA — optional.
    ///   5. MOTION BLUR — a history blend whose opacity rises with the player's speed above a threshold.
    ///
    /// Everything is done by the "Swing/PostFX" shader, not Unity's Volume system.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    [ExecuteAlways]
    public sealed class SwingPostFX : MonoBehaviour
    {
        /// <summary>
        /// Converts motor velocity from world units to pixels, so the 110 px/s blur threshold is
        /// about 16 world units per second.
        /// </summary>
        const float U = 6.76f;                       // px per world unit
        public static float FireExposure = 1.2f;

        public float toneMappingExposure = 1.0f;
        public bool bloomOn = true;
        [Range(0f, 3f)] public float bloomIntensity = 0.72f;
        [Range(0.6f, 4f)] public float bloomThreshold = 1.30f;
        [Range(1, 4)] public int bloomIterations = 3;
        public bool blurOn = true;
        [Range(0f, 2f)] public float blurAmount = 0.36f;
        public bool autoExposure = true;
        [Range(0f, 4f)] public float autoExposureStrength = 1.2f;
        public bool antiAliasing;                     // optional FXAA stage
        public SwingPlayerMotor motor;

        Material _mat;
        Camera _cam;
        RenderTexture _hist;          // the post stack's own history (last finished output)
        float _blurAmt;               // smoothed motion blur opacity
        bool _histFresh;              // first rendered frame primes the history rather than over-blending
        RenderTexture _adaptA, _adaptB;   // luminance adaptation pair, ping-ponged
        /// <summary>
        /// Cached static so the format query runs once per session for every instance.
        /// </summary>
        static bool? _halfTargets;        // RHalf render-target support, probed once

        void OnEnable()
        {
            if (!motor)
            {
                motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
            }

            var sh = Shader.Find("Swing/PostFX");
            if (sh)
            {
                _mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            }
            else
            {
                // A stripped shader leaves _mat null and OnRenderImage passes every frame
                // through untouched.
                Debug.LogError("SWING: Shader.Find(\"Swing/PostFX\") returned null — motion blur and tone mapping are DISABLED. The shader was stripped from this build; it must be in Always Included Shaders.");
            }
        }

        void OnDisable()
        {
            // Release frees the GPU memory; DestroyImmediate is needed because these objects are
            // HideAndDontSave and also live in edit mode.
            if (_hist) { _hist.Release(); Object.DestroyImmediate(_hist); _hist = null; }
            if (_adaptA) { _adaptA.Release(); Object.DestroyImmediate(_adaptA); _adaptA = null; }
            if (_adaptB) { _adaptB.Release(); Object.DestroyImmediate(_adaptB); _adaptB = null; }
            if (_mat) { Object.DestroyImmediate(_mat); }
            // Forces the next enabled frame to prime history instead of blending a stale image.
            _histFresh = false;
        }

        // Auto-exposure meter: the scene is measured at quarter resolution, averaged down to
        // a single pixel, and blended with the previous adaptation state.
        void Adapt(RenderTexture scene)
        {
            // Adaptation runs only in play mode and only where RHalf targets exist; _AdaptOn tells
            // the shader whether _AdaptTex is valid this frame.
            bool on = autoExposure && Application.isPlaying && autoExposureStrength > 0f && FireExposure > 0f && HalfTargets;
            _mat.SetFloat("_AdaptOn", on ? 1f : 0f);
            if (!on)
            {
                return;
            }

            if (!_adaptA || !_adaptB)
            {
                // Both targets start white so the first blend adapts from a bright state rather
                // than from uninitialised memory.
                _adaptA = OnePixel(); _adaptB = OnePixel();
                foreach (var rt in new[] { _adaptA, _adaptB })
                {
                    // RenderTexture.active is restored so the clear does not redirect the caller's
                    // rendering.
                    var prev = RenderTexture.active;
                    RenderTexture.active = rt;
                    GL.Clear(false, true, Color.white);
                    RenderTexture.active = prev;
                }
            }

            int w = Mathf.Max(1, scene.width / 4);
            int h = Mathf.Max(1, scene.height / 4);
            // scene → luminance (pass 6), then the /2 average chain.
            var temp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.RHalf, RenderTextureReadWrite.Linear);
            Graphics.Blit(scene, temp, _mat, 6);
            // Halves until 1x1; a 1920x1080 scene goes 480x270 → 240x135 → ... → 1x1, keeping each
            // step a bilinear 2x2 average.
            while (w > 1 || h > 1)
            {
                w = Mathf.Max(1, w / 2);
                h = Mathf.Max(1, h / 2);
                var next = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.RHalf, RenderTextureReadWrite.Linear);
                Graphics.Blit(temp, next);   // plain bilinear halving
                RenderTexture.ReleaseTemporary(temp);
                temp = next;
            }

            _mat.SetTexture("_PrevAdapt", _adaptA);
            // Scaled time lets adaptation pause with the game; when time scale is zero unscaled
            // time keeps it moving. Capped at 0.1 s so a stall does not jump straight to the
            // target.
            _mat.SetFloat("_AdaptDt", Mathf.Min(Time.timeScale > 0f ? Time.deltaTime : Time.unscaledDeltaTime, 0.1f));
            // Strength is scaled relative to the default FireExposure of 1.2, so the default gives
            // a factor of exactly autoExposureStrength.
            _mat.SetFloat("_AdaptK", autoExposureStrength * (FireExposure / 1.2f));
            Graphics.Blit(temp, _adaptB, _mat, 7);
            RenderTexture.ReleaseTemporary(temp);
            // After the swap _adaptA holds the newest state, read as _PrevAdapt next frame and as
            // _AdaptTex by the tonemap pass now.
            var swap = _adaptA; _adaptA = _adaptB; _adaptB = swap;
            _mat.SetTexture("_AdaptTex", _adaptA);
        }

        static bool HalfTargets => _halfTargets ??= SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RHalf);

        static RenderTexture OnePixel()
        {
            var rt = new RenderTexture(1, 1, 0, RenderTextureFormat.RHalf, RenderTextureReadWrite.Linear)
            { hideFlags = HideFlags.HideAndDontSave };
            rt.filterMode = FilterMode.Point;
            rt.Create();
            return rt;
        }

        void Update()
        {
            // B toggle — while a field holds keyboard focus a "b" belongs to the text, not the post stack.
            if (Application.isPlaying && Input.GetKeyDown(KeyCode.B) && !SwingHomeScreen.Typing)
            {
                blurOn = !blurOn;
                // Zeroing the eased value makes re-enabled blur fade in from nothing instead of
                // popping.
                _blurAmt = 0f;    // restart eased from a dead stop
            }
        }

        void OnRenderImage(RenderTexture src, RenderTexture dst)
        {
            if (!_mat)
            {
                Graphics.Blit(src, dst);
                return;
            }
            _mat.SetFloat("_Exposure", toneMappingExposure);

            // The wet-streets pass may hand back its own composited frame; null falls through
            // to the plain source.
            if (!_cam)
            {
                _cam = GetComponent<Camera>();
            }
            var wet = SwingWetStreets.Render(_cam, src);
            // The wet-streets frame is a temporary owned here and released after tonemapping.
            RenderTexture winner = wet ? wet : src;

            // Bloom — bright pass at half resolution, then separable gaussian iterations.
            RenderTexture bloom = null;
            RenderTexture ring = null;
            if (bloomOn && bloomIntensity > 0.0001f)
            {
                var desc = src.descriptor;
                desc.width = Mathf.Max(1, src.width / 2);
                desc.height = Mathf.Max(1, src.height / 2);
                desc.depthBufferBits = 0;
                bloom = RenderTexture.GetTemporary(desc);
                ring = RenderTexture.GetTemporary(desc);
                _mat.SetFloat("_BloomThreshold", bloomThreshold);
                Graphics.Blit(winner, bloom, _mat, 2);
                for (int i = 0; i < bloomIterations; i++)
                {
                    _mat.SetVector("_BlurDir", new Vector4(1f, 0f, 0f, 0f));
                    Graphics.Blit(bloom, ring, _mat, 3);
                    _mat.SetVector("_BlurDir", new Vector4(0f, 1f, 0f, 0f));
                    Graphics.Blit(ring, bloom, _mat, 3);
                }
                RenderTexture.ReleaseTemporary(ring);
            }
            // With bloom off the shader samples black at zero intensity, so pass 0 needs no
            // variant.
            _mat.SetTexture("_BloomTex", bloom ? (Texture)bloom : Texture2D.blackTexture);
            _mat.SetFloat("_BloomIntensity", bloom ? bloomIntensity : 0f);

            // Ghost-trail blur opacity: grows with speed above 110 px/s, capped, damped near fire,
            // and eased toward its target.
            float speed = motor ? motor.Velocity.magnitude * U : 0f;
            // Opacity is zero at 110 px/s and hits the 0.5 * blurAmount cap at about 277 px/s;
            // with blurAmount 0.36 that cap is 0.18.
            float target = Application.isPlaying && blurOn && blurAmount > 0f && Time.timeScale > 0f
                ? Mathf.Min(0.5f * blurAmount, Mathf.Max(0f, (speed - 110f) / 300f) * 0.9f * blurAmount)
                : 0f;
            target *= 1f - 0.85f * SwingFire.NearFire;
            // Eases 8% of the gap per frame, so the rate of change depends on frame rate.
            _blurAmt += (target - _blurAmt) * 0.08f;
            if (SwingCutscene.Playing)
            {
                _blurAmt = 0f;   // cutscene camera is keyframed: no motion blur
            }
            // Runs before pass 0 so _AdaptTex and _AdaptOn are set for this frame's tonemap.
            Adapt(winner);
            var tonemapped = RenderTexture.GetTemporary(src.descriptor);
            Graphics.Blit(winner, tonemapped, _mat, 0);

            if (bloom)
            {
                RenderTexture.ReleaseTemporary(bloom);
            }
            if (wet)
            {
                RenderTexture.ReleaseTemporary(wet);
            }

            // FXAA — optional post stage, off by default.
            if (antiAliasing)
            {
                var aa = RenderTexture.GetTemporary(src.descriptor);
                Graphics.Blit(tonemapped, aa, _mat, 5);
                RenderTexture.ReleaseTemporary(tonemapped);
                tonemapped = aa;
            }

            // Motion blur: history * (1 − opacity) + tonemapped * opacity, then store the result.
            if (_blurAmt < 0.02f)
            {
                // Below 2% the history is dropped, so the next frame above the threshold re-primes
                // it instead of blending an old frame.
                _histFresh = false;   // drop back through the pass-through frame instead of over-blending a 1–2% image indefinitely
                Graphics.Blit(tonemapped, dst);
                RenderTexture.ReleaseTemporary(tonemapped);
                return;
            }
            // History follows source size; a resize (for example from the resolution guard)
            // recreates it and forces a fresh prime.
            if (!_hist || _hist.width != src.width || _hist.height != src.height)
            {
                if (_hist) { _hist.Release(); Object.DestroyImmediate(_hist); }
                _hist = new RenderTexture(src.descriptor) { hideFlags = HideFlags.HideAndDontSave };
                _hist.Create();
                _histFresh = false;
            }
            if (_histFresh)
            {
                _mat.SetFloat("_Opacity", _blurAmt);
                // Writes the blended result back into the tonemapped target, which then feeds both
                // the output and the next history.
                Graphics.Blit(_hist, tonemapped, _mat, 1);
            }
            Graphics.Blit(tonemapped, dst);
            Graphics.Blit(tonemapped, _hist);   // history for next frame
            _histFresh = true;

            RenderTexture.ReleaseTemporary(tonemapped);
        }
    }
}
