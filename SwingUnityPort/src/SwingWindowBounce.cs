using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The "light bounced by the nearby buildings" term.
    ///
    /// <para>Recomputed every frame in <see cref="LateUpdate"/> from
    /// <see cref="SwingTimeOfDay.WindowEmission"/> and from how much of the
    /// player's surroundings is covered by near-vertical geometry. The result
    /// drives a point light that only reaches the PlayerLit layer, placed
    /// toward the dominant facade and clamped short of the nearest wall.</para>
    ///
    /// <para>With no facade in reach the integral vanishes and the term is
    /// exactly zero.</para>
    /// </summary>
    [DefaultExecutionOrder(50)]
    public sealed class SwingWindowBounce : MonoBehaviour
    {
        const float U = 6.76f;
        const int Probes = 32;
        const float HalfSphere = 0.5f;

        // Hits whose normal has a vertical component above this are floors,
        // ceilings or slopes, not facades.
        const float WallNormalMax = 0.5f;
        const float GoldenAngle = 2.3999631f;

        /// <summary>
        /// Mean radiance factor assumed for a facade hit.
        /// </summary>
        const float FacadeMeanRadiance = 0.01933f;

        /// <summary>
        /// Unity layer for renderers that the bounce light may reach; the
        /// light's culling mask selects only this layer.
        /// </summary>
        public const int PlayerLitLayer = 6;

        [Tooltip("Beyond this (SOURCE units) a facade stops counting — fog and emissive dimming, not a falloff law.")]
        public float reachSource = 90f;

        [Tooltip("1 = physically correct (and nearly invisible). 26 = a readable rim.")]
        public float gain = 26f;

        /// <summary>
        /// Metres, measured from the player. How far the light sits toward the
        /// dominant facade, clamped to just short of the nearest wall the
        /// probes reported.
        /// </summary>
        [Tooltip("How far the light sits toward the dominant facade, in metres. Always clamped short of the nearest wall.")]
        public float sideOffset = 1.6f;

        Light _light;
        Vector3 _dir = Vector3.forward;
        bool _rigLayered;
        SwingPlayerMotor _motor;

        /// <summary>
        /// Smoothed form factor, so the light does not flicker as individual
        /// probes gain or lose their hits.
        /// </summary>
        float _formFactor;

        /// <summary>
        /// Self-spawning once the first scene has loaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Spawn()
        {
            // This avoids a second instance, since the object survives scene loads.
            if (Object.FindAnyObjectByType<SwingWindowBounce>()) return;
            var go = new GameObject("~SwingWindowBounce");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<SwingWindowBounce>();
        }

        void EnsureLight()
        {
            if (_light) return;

            // A child of this component's own object: PlayerLit-only, no shadows.
            var go = new GameObject("WindowBounce");
            go.transform.SetParent(transform, false);

            _light = go.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.shadows = LightShadows.None;
            _light.renderMode = LightRenderMode.ForcePixel;
            _light.cullingMask = 1 << PlayerLitLayer;
            _light.range = 14f;
            _light.intensity = 0f;
        }

        /// <summary>
        /// Put the rig's renderers on <see cref="PlayerLitLayer"/> once, so the
        /// bounce light (<c>cullingMask = 1 &lt;&lt; PlayerLitLayer</c>)
        /// reaches them.
        /// </summary>
        void EnsureRigLayer()
        {
            if (_rigLayered) return;
            var rig = _motor.GetComponentInChildren<SwingProceduralRig>();
            // If the rig is not there yet, the flag stays unset and the layering is tried again on
            // the next frame.
            if (!rig) return;
            foreach (var r in rig.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers carrying a Collider keep their layer so physics
                // queries still see them.
                if (r && !r.GetComponent<Collider>()) r.gameObject.layer = PlayerLitLayer;
            }
            _rigLayered = true;
        }

        void LateUpdate()
        {
            EnsureLight();
            // The motor is looked up again each frame until one exists, and the light is kept dark
            // until then.
            if (!_motor) { _motor = Object.FindAnyObjectByType<SwingPlayerMotor>(); _rigLayered = false; }
            if (!_motor)
            {
                _light.intensity = 0f;
                return;
            }
            EnsureRigLayer();

            // intensity = form factor * sun luminance * mean facade radiance * gain,
            // with the sun taken from the window emission colour.
            var ws = SwingTimeOfDay.WindowEmission;
            // These are the Rec.601 luma weights. Dividing the colour by this value later gives
            // the hue at unit luminance, which is why near-zero luminance returns early.
            float sunLum = ws.r * 0.299f + ws.g * 0.587f + ws.b * 0.114f;
            if (sunLum <= 0.001f)
            {
                _light.intensity = 0f;
                return;
            }

            var eye = _motor.transform.position + Vector3.up * 1.1f;

            // ----- the facade's solid angle, and where it lies ---------------
            //
            // Probes are spread evenly over the sphere; each one that hits
            // near-vertical environment geometry within reach adds its weight.
            float cos0 = reachSource / U;
            // Despite its name, this is a distance (three quarters of the reach), not an angle;
            // hits nearer than it count at full weight.
            float cos90deg = cos0 * 0.75f; // full weight out to here
            float sum = 0f;
            float minHit = cos0;
            var blendedDir = Vector3.zero;
            for (int i = 0; i < Probes; i++)
            {
                // These are Fibonacci sphere points: y steps evenly from near +1 to near −1, and
                // the golden angle spreads their azimuths so the probes cover the sphere roughly
                // evenly.
                float y = 1f - (i + 0.5f) * (2f / Probes);
                float sr = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
                float th = i * GoldenAngle;
                var d = new Vector3(Mathf.Cos(th) * sr, y, Mathf.Sin(th) * sr);

                // The cast length is the reach divided by U, so the default 90 becomes about 13.3
                // metres. Environment geometry only, and triggers are ignored.
                if (!Physics.Raycast(eye, d, out var hit, cos0, _motor.environmentMask,
                        QueryTriggerInteraction.Ignore))
                    continue;
                // Floors, ceilings and slopes are not facades; keep only
                // near-vertical surfaces.
                if (Mathf.Abs(hit.normal.y) > WallNormalMax) continue;

                // Full weight up to 75% of the reach, then a smoothstep fade to 0 at it.
                float w = 1f;
                if (hit.distance > cos90deg)
                {
                    // The arguments run from the reach down to the full-weight distance, so t is 1
                    // at that distance and 0 at the reach, and the smoothstep fades the weight out
                    // as the hit gets farther away.
                    float t = Mathf.InverseLerp(cos0, cos90deg, hit.distance);
                    w = t * t * (3f - 2f * t);
                }
                sum += w;
                blendedDir += d * w;
                if (hit.distance < minHit) minHit = hit.distance;
            }

            // A facade filling exactly half the sphere gives 1: with 32 probes, 16 full-weight
            // hits give 16 / 32 / 0.5 = 1. Anything beyond half is clamped.
            float formFactor = Mathf.Clamp01(sum / Probes / HalfSphere);
            // This is frame-rate aware exponential smoothing at about six per second. A long frame
            // makes the step 1, which snaps to the new value instead of overshooting.
            _formFactor += (formFactor - _formFactor) * Mathf.Min(1f, Time.deltaTime * 6f);
            // When no probe hits, the blended direction is near zero and normalizing it would be
            // meaningless, so the last direction is kept.
            if (blendedDir.sqrMagnitude > 1e-4f)
                _dir = Vector3.Slerp(_dir, blendedDir.normalized,
                    Mathf.Min(1f, Time.deltaTime * 4f));

            // minHit starts at the full reach, so with no hit the light still moves the whole side
            // offset. Otherwise it stops at 80% of the nearest wall distance and stays on the
            // player's side of that wall.
            float safe = Mathf.Min(sideOffset, minHit * 0.8f);
            var lightPos = eye + _dir * safe;
            _light.transform.position = lightPos;

            // The emission hue at unit luminance (Rec.601 weights).
            _light.color = new Color(ws.r / sunLum, ws.g / sunLum, ws.b / sunLum);

            // gain scales the light: 1 = physical, 26 = the readable rim.
            _light.intensity = _formFactor * sunLum * FacadeMeanRadiance * gain;
        }
    }
}
