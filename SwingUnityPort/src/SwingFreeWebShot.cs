/*
 * Draws short-lived web shots as line segments, keeping up to six in a reusable pool. Spawn claims
 * a shot through Acquire and aims its head at a target. Update then moves the head toward the
 * target at shotSpeed, with a tail trailing a fixed length behind it. On arrival it asks the burst
 * and mark singletons for effects and hides the tip. The tail then shrinks into the head over
 * LandFade seconds, after which the shot goes back to the pool.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed class SwingFreeWebShot : MonoBehaviour
    {
        private sealed class Shot
        {
            public LineRenderer line;
            public LineRenderer[] tip;
            public Vector3 head, target, dir, normal;
            public float len, landT, spin;
            public bool landed, active;
        }

        /// <summary>
        /// Lengths and speeds are written as raw values divided by U; for example, shotSpeed is 560
        /// / 6.76 ≈ 82.8 units per second.
        /// </summary>
        private const float U = 6.76f;
        private const int Max = 6;
        private const float LandFade = 0.14f;
        /// <summary>
        /// Only grows, up to Max entries; inactive entries are reused rather than removed.
        /// </summary>
        private readonly List<Shot> _shots = new List<Shot>(Max);
        private Material _mat;
        private static SwingFreeWebShot _instance;

        public float shotSpeed = 560f / U;
        public float lineWidth = 0.44f / U;

        public static SwingFreeWebShot Instance
        {
            get
            {
                if (!_instance)
                {
                    _instance = FindFirstObjectByType<SwingFreeWebShot>();
                    if (!_instance) _instance = new GameObject("SwingFreeWebShot").AddComponent<SwingFreeWebShot>();
                }
                return _instance;
            }
        }

        private void Awake()
        {
            // Registers only when no instance is set, so a later copy leaves the existing
            // singleton in place.
            if (!_instance) _instance = this;
        }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
            // One material is shared by every pooled line and tip, so it is destroyed once here.
            if (_mat) Destroy(_mat);
        }

        private Shot Acquire()
        {
            // Any idle shot is reused before a new one is made.
            for (int i = 0; i < _shots.Count; i++) if (!_shots[i].active) return _shots[i];
            if (_shots.Count >= Max)
            {
                Shot oldest = _shots[0];
                // With the pool full, a busy shot is taken over by replacing the current pick
                // whenever a shot is landed while the pick is not, or has a larger landT.
                for (int i = 1; i < _shots.Count; i++) if ((_shots[i].landed ? 1 : 0) > (oldest.landed ? 1 : 0) || _shots[i].landT > oldest.landT) oldest = _shots[i];
                return oldest;
            }
            // The material is created once, on first need, and falls back to the Standard shader
            // if Unlit/Color is not found.
            if (!_mat)
            {
                Shader shader = Shader.Find("Unlit/Color");
                _mat = new Material(shader ? shader : Shader.Find("Standard")) { color = Color.white };
            }
            var go = new GameObject("FreeWebShot");
            go.transform.SetParent(transform, false);
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.widthMultiplier = lineWidth;
            line.numCapVertices = 4;
            line.material = _mat;
            // Stays hidden until Spawn enables it.
            line.enabled = false;
            var shot = new Shot { line = line, tip = SwingWebTip.Make(go.transform, _mat, Color.white) };
            _shots.Add(shot);
            return shot;
        }

        public void Spawn(Vector3 startTip, Vector3 target, float deployedLen, Vector3 normal)
        {
            Shot shot = Acquire();
            shot.head = startTip;
            shot.target = target;
            Vector3 toTarget = target - startTip;
            float distance = toTarget.magnitude;
            // A target closer than 0.01 falls back to a forward direction, which avoids dividing
            // by a near-zero distance.
            shot.dir = distance < 0.01f ? Vector3.forward : toTarget / distance;
            // The trail length lies between 3/U (≈0.44) and the distance to the target. For
            // deployedLen 5 and distance 2, len is 2; for distance 0.1, len is 0.44.
            shot.len = Mathf.Clamp(deployedLen, 3f / U, Mathf.Max(3f / U, distance));
            shot.normal = normal.sqrMagnitude > 0.5f ? normal : Vector3.up;
            shot.landed = false;
            shot.landT = 0f;
            shot.active = true;
            // Reapplies lineWidth so that changes to the field reach reused shots.
            shot.line.widthMultiplier = lineWidth;
            shot.line.enabled = true;
            shot.spin = Random.value * 360f;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            for (int i = 0; i < _shots.Count; i++)
            {
                Shot shot = _shots[i];
                if (!shot.active) continue;
                if (!shot.landed)
                {
                    float step = shotSpeed * dt;
                    // Snapping to the target when it is within one step prevents the head from
                    // overshooting.
                    if (Vector3.Distance(shot.head, shot.target) <= step)
                    {
                        shot.head = shot.target;
                        shot.landed = true;
                        shot.landT = 0f;
                        SwingWebBurst burst = SwingWebBurst.Instance;
                        if (burst) burst.Spawn(shot.head, shot.normal, 8f);
                        SwingWebMark mark = SwingWebMark.Instance;
                        if (mark) mark.Spawn(shot.head, shot.normal, 6f);
                    }
                    else shot.head += shot.dir * step;
                    // The tail sits len behind the head along the flight direction.
                    shot.line.SetPosition(0, shot.head - shot.dir * shot.len);
                    shot.line.SetPosition(1, shot.head);
                    if (shot.landed) SwingWebTip.Hide(shot.tip);
                    else SwingWebTip.Pose(shot.tip, shot.head, shot.dir, shot.line.widthMultiplier, 0f, shot.spin);
                }
                else
                {
                    shot.landT += dt;
                    // a goes from 0 to 1 over 0.14 s. At landT 0.07, a is 0.5 and the tail is
                    // halfway to the head.
                    float a = shot.landT / LandFade;
                    if (a >= 1f)
                    {
                        shot.active = false;
                        shot.line.enabled = false;
                        SwingWebTip.Hide(shot.tip);
                    }
                    else
                    {
                        shot.line.SetPosition(0, Vector3.Lerp(shot.head - shot.dir * shot.len, shot.head, a));
                        shot.line.SetPosition(1, shot.head);
                    }
                }
            }
        }
    }
}
