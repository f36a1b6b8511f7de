/*
 * Animates short-lived web strands drawn as two-point LineRenderers, pooled up to twelve. Spawn
 * and SpawnLine both go through Launch, which takes a strand from Acquire and sets its head,
 * direction, visible length and speed. Update moves each active head toward its target by speed ×
 * deltaTime and poses the tip mesh while it flies. On arrival the tip is hidden and, for a hit, a
 * burst and a mark are spawned at the target. The tail then slides up to the head over Fade
 * seconds and the strand returns to the pool. Instance finds or creates the single component on
 * demand.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Pooled web strands that fly from a hand to a point: a strike's strands, and the rest of a
    /// line's flight after it is let go. A strand that lands on something bursts and marks it; a
    /// miss just fades at the end of its reach.
    /// </summary>
    public sealed class SwingWebShot : MonoBehaviour
    {
        private sealed class Strand
        {
            public LineRenderer line;
            public LineRenderer[] tip;
            public Vector3 head, target, dir, normal;
            public float len, speed, fadeT, spin;
            /// <summary>
            /// active means the strand is in use; done means the head has reached its target and
            /// the strand is fading; fadeT counts seconds into that fade.
            /// </summary>
            public bool hit, big, done, active;
        }

        /// <summary>
        /// Every default length and speed is divided by this, so shotSpeed is about 82.8 units per
        /// second and lineWidth about 0.065.
        /// </summary>
        private const float U = 6.76f;
        private const int Max = 12;
        /// <summary>
        /// Seconds the tail takes to collapse onto the head after arrival.
        /// </summary>
        private const float Fade = 0.14f;
        private readonly List<Strand> _strands = new List<Strand>(Max);
        private Material _mat;
        private static SwingWebShot _instance;

        public float shotSpeed = 560f / U;
        public float lineWidth = 0.44f / U;

        public static SwingWebShot Instance
        {
            get
            {
                if (!_instance)
                {
                    _instance = FindFirstObjectByType<SwingWebShot>();
                    if (!_instance) _instance = new GameObject("SwingWebShot").AddComponent<SwingWebShot>();
                }
                return _instance;
            }
        }

        private void Awake()
        {
            // An instance already set is kept, so a second component does not take over.
            if (!_instance) _instance = this;
        }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
            // _mat is created in Acquire and shared by every strand and tip, so it is destroyed
            // with its owner.
            if (_mat) Destroy(_mat);
        }

        /// <summary>A strike strand from the wrist to p; hit says it lands on something, big
        /// gives the landing a bigger burst.</summary>
        public void Spawn(Vector3 from, Vector3 to, Vector3 normal, bool hit, bool big)
        {
            // The visible length is 30% of the distance, at least 3/U. From 10 units away that
            // gives 3. From 1 unit, 0.3 is raised to about 0.44.
            Launch(from, to, Mathf.Max(3f / U, Vector3.Distance(from, to) * 0.3f), shotSpeed, lineWidth, hit, normal, big);
        }

        /// <summary>The rest of a line's flight from at to to: deployed is how much line is already
        /// out behind the head; miss lets it fade at the end rather than stick.</summary>
        public void SpawnLine(Vector3 at, Vector3 to, float deployed, float speed, float width, bool miss)
        {
            // A miss becomes hit false, so nothing is spawned on landing. The zero normal makes
            // Launch use -dir.
            Launch(at, to, deployed, speed, width, !miss, Vector3.zero, false);
        }

        private void Launch(Vector3 from, Vector3 to, float len, float speed, float width, bool hit, Vector3 normal, bool big)
        {
            Strand s = Acquire();
            Vector3 d = to - from;
            float dist = d.magnitude;
            s.head = from;
            s.target = to;
            // A near-zero distance would divide by almost nothing, so the direction falls back to
            // forward.
            s.dir = dist < 0.01f ? Vector3.forward : d / dist;
            // The length stays within 3/U and the distance, but never drops below 3/U. For a very
            // close target, the tail can start behind from.
            s.len = Mathf.Clamp(len, 3f / U, Mathf.Max(3f / U, dist));
            // A speed of at least 1 keeps the step above zero, so every strand arrives.
            s.speed = Mathf.Max(1f, speed);
            // A normal whose squared length is 0.5 or less is treated as absent and replaced by a
            // vector pointing back along the flight.
            s.normal = normal.sqrMagnitude > 0.5f ? normal.normalized : -s.dir;
            s.hit = hit;
            s.big = big;
            s.done = false;
            s.fadeT = 0f;
            s.active = true;
            s.spin = Random.value * 360f;
            s.line.widthMultiplier = width;
            s.line.enabled = true;
        }

        private Strand Acquire()
        {
            // Inactive strands are reused before anything else.
            for (int i = 0; i < _strands.Count; i++) if (!_strands[i].active) return _strands[i];
            // When all twelve are busy, the strand furthest into its fade is taken over. If none
            // is fading, every fadeT is 0 and the first strand is taken, even mid-flight.
            if (_strands.Count >= Max)
            {
                Strand oldest = _strands[0];
                for (int i = 1; i < _strands.Count; i++) if (_strands[i].fadeT > oldest.fadeT) oldest = _strands[i];
                return oldest;
            }
            if (!_mat)
            {
                // Unlit/Color is preferred, with Standard used if it is not found. The material is
                // made once, on the first new strand.
                Shader shader = Shader.Find("Unlit/Color");
                _mat = new Material(shader ? shader : Shader.Find("Standard")) { color = Color.white };
            }
            var go = new GameObject("WebShot");
            go.transform.SetParent(transform, false);
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.material = _mat;
            line.enabled = false;
            var s = new Strand { line = line, tip = SwingWebTip.Make(go.transform, _mat, Color.white) };
            _strands.Add(s);
            return s;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            for (int i = 0; i < _strands.Count; i++)
            {
                Strand s = _strands[i];
                if (!s.active) continue;
                if (!s.done)
                {
                    float step = s.speed * dt;
                    // Arrival happens when the remaining distance fits within one step, so the
                    // head snaps to the target instead of overshooting.
                    if (Vector3.Distance(s.head, s.target) <= step)
                    {
                        s.head = s.target;
                        s.done = true;
                        SwingWebTip.Hide(s.tip);
                        if (s.hit)
                        {
                            SwingWebBurst burst = SwingWebBurst.Instance;
                            if (burst) burst.Spawn(s.head, s.normal, s.big ? 10f : 6f);
                            SwingWebMark mark = SwingWebMark.Instance;
                            if (mark) mark.Spawn(s.head, s.normal, s.big ? 6f : 4f);
                        }
                    }
                    else
                    {
                        s.head += s.dir * step;
                        SwingWebTip.Pose(s.tip, s.head, s.dir, s.line.widthMultiplier, 0f, s.spin);
                    }
                    // The tail trails the head by len along dir, so early in the flight it can sit
                    // behind the launch point.
                    s.line.SetPosition(0, s.head - s.dir * s.len);
                    s.line.SetPosition(1, s.head);
                }
                else
                {
                    s.fadeT += dt;
                    // a runs from 0 to 1 over Fade. The Lerp moves the tail toward the head, so
                    // the line shrinks to a point before it is disabled.
                    float a = s.fadeT / Fade;
                    if (a >= 1f)
                    {
                        s.active = false;
                        s.line.enabled = false;
                    }
                    else s.line.SetPosition(0, Vector3.Lerp(s.head - s.dir * s.len, s.head, a));
                }
            }
        }
    }
}
