using UnityEngine;
using UnityEngine.InputSystem;
using Camera = UnityEngine.Camera;
using Color = UnityEngine.Color;
using Gamepad = UnityEngine.InputSystem.Gamepad;
using Mathf = UnityEngine.Mathf;
using Mouse = UnityEngine.InputSystem.Mouse;
using Screen = UnityEngine.Screen;
using Time = UnityEngine.Time;

namespace Swing.UnityPort
{
    /// <summary>
    /// Direct measurement of the hand-to-turn ratio, per device, live.
    ///
    /// Authored ratios: 199.38 deg/s at full stick, 2513.27 mouse units per 360 deg.
    ///
    /// Method: sample the camera's world yaw every frame. Pad: hold the right stick
    /// fully deflected, read deg/s. Mouse: move the mouse, read units per 360 deg.
    ///
    /// Toggle: F9. Read-only: consumes no input and changes nothing the game can see.
    /// </summary>
    public sealed class SwingLookProbe : MonoBehaviour
    {
        // Degrees per second at full deflection, and raw mouse units per full turn.
        private const float AuthoredPadDegPerSec   = 199.38f;
        private const float AuthoredMousePer360    = 2513.27f;

        private bool   _on;
        private Camera _cam;
        private float  _prevYaw;
        private float  _padDegPerSec;
        private float  _mouseTravel;      // raw mouse units accumulated
        private float  _mouseDeg;         // degrees turned in the same accumulation window
        private float  _fps;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Spawn()
        {
            // Hidden from the hierarchy, never saved with a scene, and kept across loads.
            var go         = new GameObject("~SwingLookProbe") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            go.AddComponent<SwingLookProbe>();
        }

        private void Update()
        {
            // Keyboard.current is null when no keyboard is present.
            if (Keyboard.current != null && Keyboard.current.f9Key.wasPressedThisFrame)
                _on = !_on;
            if (!_on) return;

            // Looked up again whenever the cached camera is gone, e.g. destroyed by a scene load.
            if (!_cam) _cam = Camera.main;

            // Floor of 1e-5 s keeps a zero-length frame from dividing by zero; the instant rate
            // then caps at 100000 deg/s.
            float dt = Mathf.Max(1e-5f, Time.unscaledDeltaTime);
            // Per-frame smoothing of 0.1, so the readout moves about a tenth of the way to each
            // new frame's rate.
            _fps     = Mathf.Lerp(_fps, 1f / dt, 0.1f);

            if (_cam)
            {
                float yaw   = _cam.transform.eulerAngles.y;
                // DeltaAngle takes the short way round: 359 to 1 gives +2, not -358, so crossing
                // north adds no false spike.
                float dyaw  = Mathf.DeltaAngle(_prevYaw, yaw);
                _prevYaw    = yaw;
                float rate  = Mathf.Abs(dyaw) / dt;            // deg/s, this instant

                // PAD — track while the raw stick is substantially deflected, smoothed
                // so the reading settles onto the sustained rate.
                var pad = Gamepad.current;
                if (pad != null)
                {
                    float stickmag = pad.rightStick.ReadUnprocessedValue().magnitude;
                    // Raw magnitude ignores deadzone processing. Below 0.9 the last reading is
                    // held, so it survives releasing the stick; 0.08 per frame settles in roughly
                    // a second at 60 fps.
                    if (stickmag > 0.9f) _padDegPerSec = Mathf.Lerp(_padDegPerSec, rate, 0.08f);
                }

                // MOUSE — degrees of yaw produced per unit of raw mouse travel,
                // integrated over the whole session.
                var m = Mouse.current;
                if (m != null)
                {
                    Vector2 d = m.delta.ReadValue();
                    // Only frames with mouse motion count, so yaw from the pad or scripts is left
                    // out. Only horizontal travel is summed, against the same frame's yaw.
                    if (d.sqrMagnitude > 0f) { _mouseTravel += Mathf.Abs(d.x); _mouseDeg += Mathf.Abs(dyaw); }
                }
            }
        }

        private void OnGUI()
        {
            if (!_on) return;
            var st = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true };
            float y = 40f;
            void L(string s) { GUI.Label(new Rect(14f, y, 900f, 20f), s, st); y += 18f; }

            // Frame interval relative to 60 Hz: 33.3 ms gives 2.0, 16.7 ms gives 1.0. Clamped to
            // 0.25..2.
            float dt = Mathf.Clamp(Time.unscaledDeltaTime * 60f, 0.25f, 2f);
            L($"<b>SWING LOOK PROBE</b>  (F9 to hide)   fps {_fps:F1}   dt {Time.unscaledDeltaTime*1000f:F2} ms   frameScale {dt:F3}");
            L($"screen {Screen.width}x{Screen.height}   dpi {Screen.dpi:F0}   vSync {QualitySettings.vSyncCount}   quality '{QualitySettings.names[QualitySettings.GetQualityLevel()]}'");

            // ---- PAD ----
            var pad = Gamepad.current;
            if (pad == null) { L("PAD: none connected"); }
            else
            {
                Vector2 raw      = pad.rightStick.ReadUnprocessedValue();
                Vector2 processed = pad.rightStick.ReadValue();
                L($"PAD raw RS ({raw.x:F3},{raw.y:F3})   Unity-processed ({processed.x:F3},{processed.y:F3})   "
                + $"[processed is what ReadValue would have given]");

                // Measured rate as a percentage of the authored full-deflection rate.
                float pct = _padDegPerSec / AuthoredPadDegPerSec * 100f;
                L($"PAD measured {_padDegPerSec:F1} deg/s  vs authored {AuthoredPadDegPerSec:F1}  = <b>{pct:F0}%</b>   "
                + $"(hold RS full for a second to settle)");
            }

            // ---- MOUSE ----
            // Raw mouse units per full rotation, from the session's travel/degrees ratio.
            float perRev = _mouseDeg > 1f ? _mouseTravel / _mouseDeg * 360f : 0f;
            // Authored over measured, so fewer units per turn reads above 100%.
            float mpct   = perRev > 0f ? AuthoredMousePer360 / perRev * 100f : 0f;
            L($"MOUSE travel {_mouseTravel:F0} units over {_mouseDeg:F0} deg  ->  <b>{perRev:F0}</b> per 360  "
            + $"vs authored {AuthoredMousePer360:F0}  = <b>{mpct:F0}%</b> speed");
            L("   (>100% means the port turns further per unit of hand movement than the browser)");
        }
    }
}
