using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>The laser's lines: the beam's own seeing — amber near a
    /// cuttable, white when crossed, green when it'll go, red while the beam
    /// is NO, and a dim cyan cone. One shared pool of code-built line objects,
    /// each drawn ONLY while something keeps asking for it, and switched off
    /// in LateUpdate — a pool left enabled gets redrawn over the last frame's
    /// lines and strands them.</summary>
    public sealed class SwingLaserSees : MonoBehaviour
    {
        public static readonly Color Near    = new Color(1f, 0.85f, 0.2f, 0.8f); // amber, near
        public static readonly Color Crossed = new Color(1f, 1f, 1f, 0.95f); // …can SEE you
        public static readonly Color Cut     = new Color(0.3f, 1f, 0.35f, 1f); // it'll go
        public static readonly Color No      = new Color(1f, 0.15f, 0.1f, 1f); // NO
        public static readonly Color Sweep   = new Color(0.3f, 0.85f, 1f, 0.7f); // the cone

        static SwingLaserSees _it;
        static Material _mat;
        // A POOL of lines: many shown at once; past the cap the one that
        // stops soonest is recycled — nothing new stranded beyond the cap.
        static readonly List<Line> _lines = new List<Line>(32);
        sealed class Line { public LineRenderer lr; public float until; }

        static Line Take(float seconds)
        {
            // The first request builds the persistent host, so its LateUpdate can switch the lines
            // off.
            if (_it == null)
            {
                var go = new GameObject("~SwingLaserSees");
                Object.DontDestroyOnLoad(go);
                _it = go.AddComponent<SwingLaserSees>();
            }
            Line best = null;
            // A line already switched off is reused before any new one is made.
            foreach (var l in _lines)
                if (l.lr != null && !l.lr.enabled) { best = l; break; }
            if (best == null)
            {
                // Past 48 lines no more are made; the one due to stop soonest is taken over, even
                // while it's shown.
                if (_lines.Count >= 48)
                {
                    best = _lines[0];
                    foreach (var l in _lines) if (l.until < best.until) best = l;
                }
                else
                {
                    if (_mat == null)
                    {
                        var sh = Shader.Find("Sprites/Default");
                        // Falls back to a faded material when the sprite shader can't be found.
                        _mat = sh != null ? new Material(sh) { name = "Laser sees" }
                            : SwingLairKit.Fade("Laser sees", null, 3000);
                    }
                    var go = new GameObject("line");
                    go.transform.SetParent(_it.transform, false);
                    var lr = go.AddComponent<LineRenderer>();
                    lr.sharedMaterial = _mat;
                    lr.useWorldSpace = true;
                    lr.widthMultiplier = 0.025f;
                    lr.numCapVertices = 0;
                    lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    lr.receiveShadows = false;
                    best = new Line { lr = lr };
                    _lines.Add(best);
                }
            }
            best.lr.enabled = true;
            // Unscaled time, so lines still time out while the game is paused or slowed.
            best.until = Time.unscaledTime + seconds;
            return best;
        }

        /// <summary>A box's 12 edges, a root-local box mapped through its
        /// transform.</summary>
        public static void Box(Transform root, Bounds box, Color col)
        {
            if (root == null) return;
            // How long each colour lingers: No 2.5 s, Cut 1.5 s, all others 0.35 s unless asked
            // again.
            var lr = Take(col == No ? 2.5f : (col == Cut ? 1.5f : 0.35f)).lr;
            var m = root.localToWorldMatrix;
            var c = box.center;
            var e = box.extents;
            Vector3 P(int i)
            {
                var p = c + Vector3.Scale(e,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                return m.MultiplyPoint3x4(p);
            }
            // the 12 edges as one open polyline of 16 points
            int[] ix = { 0, 1, 5, 4, 0, 2, 3, 1, 3, 7, 5, 7, 6, 4, 6, 2 };
            // _pts is shared by Box and Wedge; both fill it and hand it over straight away, never
            // holding it.
            for (int i = 0; i < 16; i++) _pts[i] = P(ix[i]);
            lr.positionCount = 16;
            lr.SetPositions(_pts);
            lr.startColor = lr.endColor = col;
            lr.widthMultiplier = (col == No || col == Cut) ? 0.045f : 0.025f;
        }

        /// <summary>The cone's two edges, closed back to the first point, in
        /// the Sweep colour.</summary>
        public static void Wedge(Vector3 e, Vector3 p0, Vector3 p1)
        {
            var lr = Take(0.3f).lr;
            _pts[0] = p0;
            _pts[1] = e;
            _pts[2] = p1;
            _pts[3] = p0;
            lr.positionCount = 4;
            // Sets only four points one at a time, since SetPositions with _pts would pass all 16.
            for (int i = 0; i < 4; i++) lr.SetPosition(i, _pts[i]);
            lr.startColor = lr.endColor = Sweep;
            lr.widthMultiplier = 0.012f;
        }

        static readonly Vector3[] _pts = new Vector3[16];

        void LateUpdate()
        {
            // Lines past their time switch off; all of them do while the
            // laser's targets are not shown.
            float t = Time.unscaledTime;
            foreach (var l in _lines)
                if (l.lr != null && l.lr.enabled && (t > l.until || !SwingLaserTargets.Show))
                    l.lr.enabled = false;
        }

    }
}
