using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The one road route shared by the dial, the map and the driving arrow: from him to the
    /// pinned waypoint, or else to the story's target, along the open streets of SwingLaneGraph.
    /// Points are flat (x, z) in world units (metres × U).
    /// </summary>
    public static class SwingRoute
    {
        const float U = 6.76f;
        // He is off the route when this far (metres) from where it was planned, and it is planned
        // again; likewise when the target moves this far.
        const float Replan = 20f, TargetMoved = 2f;
        // Longest a plan is kept, in seconds, so closures and new streets are taken up.
        const float PlanFor = 3f;

        static readonly List<Vector2> _pts = new List<Vector2>();
        static readonly List<Vector3> _way = new List<Vector3>();
        static Vector3 _target, _plannedFrom;
        static bool _has;
        static float _plannedAt = -100f;
        static int _shownFrame = -10;

        /// <summary>A route is there and someone asked to show it this frame or the last.</summary>
        public static bool Showing => _has && _shownFrame >= Time.frameCount - 1;
        public static int Count => _has ? _pts.Count : 0;
        public static Vector2 At(int i) => _pts[i];
        /// <summary>The route leads to the story's target rather than a pinned waypoint.</summary>
        public static bool Mission { get; private set; }
        public static Color32 Tint => Mission ? (Color32)SwingStoryGuide.Directive : (Color32)SwingUI.SwingC;

        /// <summary>
        /// Keep the route up to date for him; show asks for it to be shown. Several callers tick
        /// it in a frame, and any one asking to show it shows it.
        /// </summary>
        public static void Tick(SwingPlayerMotor motor, bool show)
        {
            if (motor == null) { _has = false; return; }
            Vector3 me = motor.transform.position;
            Vector3 target;
            bool mission;
            if (SwingWaypoint.Active)
            {
                target = new Vector3(SwingWaypoint.Target.x / U, 0f, SwingWaypoint.Target.y / U);
                mission = false;
            }
            else if (SwingStoryGuide.RouteTarget(me, out target)) mission = true;
            else { _has = false; return; }
            if (show) _shownFrame = Time.frameCount;

            bool stale = !_has || mission != Mission
                || Flat(target, _target) > TargetMoved
                || Flat(me, _plannedFrom) > Replan
                || Time.unscaledTime - _plannedAt > PlanFor;
            if (stale)
            {
                Mission = mission;
                _target = target;
                _plannedFrom = me;
                _plannedAt = Time.unscaledTime;
                _has = WayFor(new Vector3(me.x, 0f, me.z), new Vector3(target.x, 0f, target.z), _way);
                _pts.Clear();
                if (_has)
                    for (int i = 0; i < _way.Count; i++) _pts.Add(new Vector2(_way[i].x, _way[i].z) * U);
            }
            // The route starts where he is now.
            if (_has && _pts.Count > 0) _pts[0] = new Vector2(me.x, me.z) * U;
        }

        /// <summary>
        /// A way by road from one point to another (metres): the start, the junctions where it
        /// turns, and the end, into way. False when the streets don't join them.
        /// </summary>
        public static bool WayFor(Vector3 from, Vector3 to, List<Vector3> way)
        {
            way.Clear();
            int i0 = SwingLaneGraph.I0, i1 = SwingLaneGraph.I1, j0 = SwingLaneGraph.J0, j1 = SwingLaneGraph.J1;
            if (i1 < i0 || j1 < j0) return false;
            int w = i1 - i0 + 1, h = j1 - j0 + 1;
            if (!Nearest(from, i0, i1, j0, j1, out int si, out int sj)) return false;
            if (!Nearest(to, i0, i1, j0, j1, out int ti, out int tj)) return false;

            // Breadth first over the junctions: fewest stretches.
            var back = new int[w * h];
            for (int n = 0; n < back.Length; n++) back[n] = -1;
            int start = (sj - j0) * w + (si - i0), goal = (tj - j0) * w + (ti - i0);
            back[start] = start;
            var queue = new Queue<int>();
            queue.Enqueue(start);
            while (queue.Count > 0 && back[goal] < 0)
            {
                int n = queue.Dequeue();
                int i = n % w + i0, j = n / w + j0;
                // +Z, -Z, +X, -X: the stretch starting at the lower junction of each pair.
                Step(queue, back, n, i, j + 1, SwingLaneGraph.Open(true, i, j), i0, j0, w);
                Step(queue, back, n, i, j - 1, SwingLaneGraph.Open(true, i, j - 1), i0, j0, w);
                Step(queue, back, n, i + 1, j, SwingLaneGraph.Open(false, j, i), i0, j0, w);
                Step(queue, back, n, i - 1, j, SwingLaneGraph.Open(false, j, i - 1), i0, j0, w);
            }
            if (back[goal] < 0) return false;

            var nodes = new List<int>();
            for (int n = goal; ; n = back[n])
            {
                nodes.Add(n);
                if (n == start) break;
            }
            nodes.Reverse();

            way.Add(from);
            for (int k = 0; k < nodes.Count; k++)
            {
                // Only the ends and the corners: a junction passed straight through adds nothing.
                if (k > 0 && k < nodes.Count - 1)
                {
                    int a = nodes[k - 1], b = nodes[k], c = nodes[k + 1];
                    if (b - a == c - b) continue;
                }
                int i = nodes[k] % w + i0, j = nodes[k] / w + j0;
                way.Add(new Vector3(SwingLaneGraph.CentreOf(false, i) / U, 0f, SwingLaneGraph.CentreOf(true, j) / U));
            }
            way.Add(to);
            return true;
        }

        static void Step(Queue<int> queue, int[] back, int from, int i, int j, bool open, int i0, int j0, int w)
        {
            if (!open || !SwingLaneGraph.Box(i, j)) return;
            int n = (j - j0) * w + (i - i0);
            if (back[n] >= 0) return;
            back[n] = from;
            queue.Enqueue(n);
        }

        // The usable junction nearest a point (metres), looked for in growing squares.
        static bool Nearest(Vector3 p, int i0, int i1, int j0, int j1, out int bi, out int bj)
        {
            int ci = SwingLaneGraph.LineOf(true, p.x * U), cj = SwingLaneGraph.LineOf(false, p.z * U);
            bi = bj = 0;
            int reach = Mathf.Max(i1 - i0, j1 - j0) + 1;
            for (int r = 0; r <= reach; r++)
            {
                float best = float.MaxValue;
                bool found = false;
                for (int i = ci - r; i <= ci + r; i++)
                    for (int j = cj - r; j <= cj + r; j++)
                    {
                        if (Mathf.Max(Mathf.Abs(i - ci), Mathf.Abs(j - cj)) != r) continue;
                        if (i < i0 || i > i1 || j < j0 || j > j1 || !SwingLaneGraph.Box(i, j)) continue;
                        float dx = SwingLaneGraph.CentreOf(false, i) - p.x * U, dz = SwingLaneGraph.CentreOf(true, j) - p.z * U;
                        float d = dx * dx + dz * dz;
                        if (d < best) { best = d; bi = i; bj = j; found = true; }
                    }
                if (found) return true;
            }
            return false;
        }

        static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
