using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Render-resolution guard.
    ///
    /// This controller measures the real per-frame cost (smoothed unscaled dt) and scales
    /// render resolution down while the frame rate stays below budget, and recovers it
    /// slowly when there is headroom. The result is published through
    /// <see cref="SwingRenderPath.AutoScale"/>.
    /// </summary>
    [DefaultExecutionOrder(-30)]
    public sealed class SwingFrameRateGuard : MonoBehaviour
    {
        /// <summary>
        /// Scale drops only below 29 fps and recovers only above 36 fps; the band between resets
        /// both timers so the scale holds steady.
        /// </summary>
        const float TargetFps = 30f;
        const float FloorScale = 0.5f;
        const float CeilingScale = 1f;
        const float DropStep = 0.08f;
        const float RecoverStep = 0.015f;
        /// <summary>
        /// Time constant in seconds: a frame of dt moves the average by 1 - exp(-dt/0.35), so at 30
        /// fps (dt ≈ 0.033) each sample weighs about 9%.
        /// </summary>
        const float SmoothingTau = 0.35f;

        /// <summary>Diagnostic/troubleshooting switch. Off (default): the scale sits at
        /// <see cref="CeilingScale"/>.</summary>
        public bool enableAutoScale;
        float _smoothedDt;
        float _belowBudgetFor, _aboveBudgetFor;
        float _autoScale = CeilingScale;

        /// <summary>
        /// Runs once after the first scene loads; the Find check keeps a guard already placed in a
        /// scene from being doubled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Spawn()
        {
            // Clamp per-frame sim advance; a stall must not turn into one huge step.
            Time.maximumDeltaTime = 0.1f;

            if (Object.FindAnyObjectByType<SwingFrameRateGuard>())
            {
                return;
            }

            var go = new GameObject("~SwingFrameRateGuard")
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            DontDestroyOnLoad(go);
            go.AddComponent<SwingFrameRateGuard>();
        }

        void Start()
        {
            // Seeds the average with a real sample so it does not start at zero and read as a huge
            // frame rate.
            _smoothedDt = Time.unscaledDeltaTime;
        }

        void Update()
        {
            if (!enableAutoScale)
            {
                // Feature off: hold the render path at full resolution, touch nothing else.
                if (!Mathf.Approximately(_autoScale, CeilingScale))
                {
                    _autoScale = CeilingScale;
                    SwingRenderPath.AutoScale = CeilingScale;
                }
                return;
            }

            float dt = Time.unscaledDeltaTime;   // per-frame wall time
            if (dt <= 0f)
            {
                return;   // no sample
            }
            // Frame-rate-independent blend: long frames pull the average harder, so slow and fast
            // machines converge in the same wall time.
            float blend = 1f - Mathf.Exp(-dt / SmoothingTau);
            _smoothedDt = Mathf.Lerp(_smoothedDt, dt, blend);
            // Floor on the divisor keeps fps finite if the average ever reaches zero.
            float fps = 1f / Mathf.Max(_smoothedDt, 0.0001f);

            if (fps < 29f)
            {
                // Sustained frame-time overrun → lower resolution one step.
                _aboveBudgetFor = 0f;
                _belowBudgetFor += dt;
                // Needs more than 0.4 s of continuous overrun per step; from 1.0 the floor of 0.5
                // is reached after 7 steps (1.0 → 0.92 → ... → 0.52 → 0.5), about 3 s.
                if (_belowBudgetFor > 0.4f && _autoScale > FloorScale)
                {
                    _autoScale = Mathf.Max(FloorScale, _autoScale - DropStep);
                    _belowBudgetFor = 0f;
                }
            }
            else if (fps > 36f)
            {
                // Comfortable headroom → recover slowly (avoid flicker).
                _belowBudgetFor = 0f;
                _aboveBudgetFor += dt;
                // Recovery needs 1.5 s of headroom per 0.015 step, so climbing from 0.5 back to
                // 1.0 takes about 34 steps, roughly 50 s.
                if (_aboveBudgetFor > 1.5f && _autoScale < CeilingScale)
                {
                    _autoScale = Mathf.Min(CeilingScale, _autoScale + RecoverStep);
                    _aboveBudgetFor = 0f;
                }
            }
            else
            {
                _belowBudgetFor = 0f;
                _aboveBudgetFor = 0f;
            }

            SwingRenderPath.AutoScale = _autoScale;
        }
    }
}
