using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// A rope, cable or chain hanging from <see cref="top"/> that the player motor catches and
    /// swings on. The rope only keeps its line: while held its end follows his hands, let go it
    /// swings back to hanging as a damped pendulum. It stretches its line and handle visuals
    /// between the two ends, offers a grab prompt when he is near, and tells the listeners when
    /// it is grabbed and let go.
    /// </summary>
    public sealed class SwingRope : MonoBehaviour
    {
        static readonly List<SwingRope> _all = new List<SwingRope>();
        /// <summary>Every enabled rope.</summary>
        public static IReadOnlyList<SwingRope> All => _all;
        public static event Action<SwingRope> Grabbed, Released;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _all.Clear(); Grabbed = null; Released = null; _player = null; }

        public Vector3 top;
        public float length = 4f;
        public float reach = 1.5f;
        /// <summary>A sideways push given on the catch; zero for none.</summary>
        public Vector3 assist;
        /// <summary>Where the swing sets him down, and a point it passes on the way; zero for none.</summary>
        public Vector3 landing, swingVia;
        public bool pendulum, autoCatch, aimed;
        public string kind = "rope";
        /// <summary>Whether the grab prompt may show; null shows it whenever he is near.</summary>
        public Func<bool> showIf;
        public float thickness = 0.05f;
        public Vector3 handleScale = new Vector3(0.12f, 0.25f, 0.12f);
        public Transform visual, handle;
        /// <summary>Set by the motor while he hangs on it.</summary>
        public bool held;
        /// <summary>Where his hands hold the line.</summary>
        public Vector3 grip;

        public bool IsCable => kind == "cable";
        /// <summary>The free end of the line: his hands while held, else the swinging end.</summary>
        public Vector3 Bottom => _placed ? _end : top + Vector3.down * length;

        static SwingPlayerMotor _player;
        Vector3 _end, _vel, _prevGrip;
        bool _wasHeld, _placed;

        /// <summary>A rope of the given kind with its own line and handle.</summary>
        public static SwingRope Create(Transform parent, Vector3 top, float length, string kind)
        {
            var go = new GameObject(kind);
            go.transform.SetParent(parent, true);
            go.transform.position = top;
            var rope = go.AddComponent<SwingRope>();
            rope.top = top;
            rope.length = length;
            rope.kind = kind;
            rope.pendulum = true;
            var mat = new Material(Shader.Find("Standard")) { color = kind == "cable" ? new Color(0.08f, 0.08f, 0.08f) : new Color(0.75f, 0.6f, 0.35f) };
            rope.visual = Part(go.transform, kind + " line~nomerge", mat);
            rope.handle = Part(go.transform, kind + " end~nomerge", mat);
            return rope;
        }

        static Transform Part(Transform parent, string name, Material m)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            return go.transform;
        }

        /// <summary>The point on the line nearest to p.</summary>
        public Vector3 Closest(Vector3 p)
        {
            Vector3 ab = Bottom - top;
            float l2 = ab.sqrMagnitude;
            if (l2 < 1e-8f) return top;
            return top + ab * Mathf.Clamp01(Vector3.Dot(p - top, ab) / l2);
        }

        void OnEnable() { if (!_all.Contains(this)) _all.Add(this); }
        void OnDisable() { _all.Remove(this); }

        void Update()
        {
            if (!_placed) { _end = top + Vector3.down * length; _placed = true; }
            float dt = Time.deltaTime;
            if (held != _wasHeld)
            {
                _wasHeld = held;
                if (held) { _prevGrip = grip; Grabbed?.Invoke(this); }
                else Released?.Invoke(this);
            }
            if (_player == null) _player = FindFirstObjectByType<SwingPlayerMotor>();
            if (held)
            {
                // The line ends in his hands, never longer than itself.
                if (_player != null) grip = _player.transform.position + Vector3.up * 2f;
                Vector3 to = grip - top;
                _end = top + Vector3.ClampMagnitude(to, length);
                if (dt > 0f) _vel = (grip - _prevGrip) / dt;
                _prevGrip = grip;
            }
            else if (dt > 0f)
            {
                // Let go, the end swings under gravity on its line and settles.
                _vel += Physics.gravity * dt;
                _vel *= Mathf.Exp(-0.8f * dt);
                Vector3 p = _end + _vel * dt;
                Vector3 from = p - top;
                p = top + (from.sqrMagnitude > 1e-6f ? from.normalized : Vector3.down) * length;
                _vel = (p - _end) / dt;
                _end = p;
            }
            Prompt();
        }

        void Prompt()
        {
            if (held || _player == null || (showIf != null && !showIf())) return;
            Vector3 chest = _player.transform.position + Vector3.up * 2f;
            if ((Closest(chest) - chest).sqrMagnitude > (reach + 3f) * (reach + 3f)) return;
            SwingHud.Prompt(autoCatch ? SwingAsk.Press(SwingBtn.A, "SPACE", "JUMP FOR THE " + kind.ToUpperInvariant())
                                      : SwingAsk.Hold(SwingBtn.RT, "LEFT CLICK", "FREE RUN TO THE " + kind.ToUpperInvariant()),
                SwingHud.Pri.Interact);
        }

        void LateUpdate()
        {
            Vector3 d = _end - top;
            float len = d.magnitude;
            Quaternion along = len > 1e-4f ? Quaternion.FromToRotation(Vector3.up, d / len) : Quaternion.identity;
            if (visual != null)
            {
                // The cylinder is two units tall, so half the length stretches it end to end.
                visual.SetPositionAndRotation(top + d * 0.5f, along);
                visual.localScale = new Vector3(thickness, len * 0.5f, thickness);
            }
            if (handle != null)
            {
                handle.SetPositionAndRotation(_end, along);
                handle.localScale = handleScale;
            }
        }
    }
}
