/*
 * Triangulates a polygon given as index loops into a shared point list, optionally with holes, and
 * appends index triples to the caller's list. Each loop becomes a circular doubly linked ring of
 * nodes. The outer ring is set to positive signed area and each hole to negative. Each hole's
 * rightmost vertex is bridged into the outer ring, which duplicates two nodes and leaves a single
 * ring, and ear clipping then consumes that ring.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Swing.UnityPort
{
    /// <summary>Earcut triangulation: ring bridging for holes, then ear clipping. Emits index triples into
    /// <paramref name="tris"/>. The outer ring and the holes are brought to opposite windings by their signed area.</summary>
    public static class SwingEarcut
    {
        /// <summary>
        /// One ring vertex: i is the index into the point list and p is its position.
        /// </summary>
        private sealed class Node { public int i; public Vector2 p; public Node prev, next; }
        /// <summary>
        /// Shoelace signed area, positive for counterclockwise loops with y up; the unit square
        /// (0,0),(1,0),(1,1),(0,1) sums cross terms 0+1+1+0 = 2, giving 1.
        /// </summary>
        public static float Area(List<Vector2> pts, List<int> loop)
        {
            float s = 0f;
            for (int k = 0, c = loop.Count; k < c; k++) { Vector2 a = pts[loop[k]], b = pts[loop[(k + 1) % c]]; s += a.x * b.y - b.x * a.y; }
            return s * .5f;
        }
        private static Node Ring(List<Vector2> pts, List<int> loop, bool reverse)
        {
            Node head = null, last = null;
            int c = loop.Count;
            for (int k = 0; k < c; k++)
            {
                int idx = loop[reverse ? c - 1 - k : k];
                // A point within about 1e-7 of the previously kept one is skipped, so consecutive
                // duplicates leave no zero-length edges.
                if (last != null && (pts[idx] - last.p).sqrMagnitude < 1e-14f) continue;
                Node n = new Node { i = idx, p = pts[idx] };
                if (head == null) { head = n; n.prev = n.next = n; }
                else { n.prev = last; n.next = head; last.next = n; head.prev = n; }
                last = n;
            }
            // If the ring closes onto a copy of its first point, the last node is unlinked.
            if (head != null && (head.p - last.p).sqrMagnitude < 1e-14f && head != last)
            { last.prev.next = head; head.prev = last.prev; }
            return head;
        }
        /// <summary>
        /// Ties on x go to the smaller y.
        /// </summary>
        private static Node Rightmost(Node h)
        {
            Node best = h;
            for (Node n = h.next; n != h; n = n.next)
                if (n.p.x > best.p.x || (n.p.x == best.p.x && n.p.y < best.p.y)) best = n;
            return best;
        }
        private static Node Bridge(Node outer, Node m)
        {
            Node best = null; float bestX = float.MaxValue; Vector2 M = m.p;
            Node p = outer;
            do
            {
                Node a = p, b = p.next;
                // Edges that straddle the horizontal line through M, or start on it, are tested
                // for where they cross it.
                if ((a.p.y >= M.y) != (b.p.y >= M.y) || a.p.y == M.y)
                {
                    float dy = b.p.y - a.p.y;
                    // Near-horizontal edges take their larger x instead of dividing by a tiny dy.
                    float qx = Mathf.Abs(dy) < 1e-12f ? Mathf.Max(a.p.x, b.p.x) : a.p.x + (M.y - a.p.y) * (b.p.x - a.p.x) / dy;
                    // Keeps the nearest crossing at or right of M and, as the candidate, that
                    // edge's endpoint with the larger x.
                    if (qx >= M.x - 1e-9f && qx < bestX) { bestX = qx; best = a.p.x > b.p.x ? a : b; }
                }
                p = p.next;
            } while (p != outer);
            if (best == null) best = outer;
            // P is the crossing on M's ray; with no crossing, the candidate's own x is used.
            Vector2 P = new Vector2(bestX < float.MaxValue ? bestX : best.p.x, M.y);
            // A vertex inside triangle M, P, candidate could block the bridge, so the one with the
            // smallest |dy|/dx from M replaces the candidate.
            Node s = best; float tanMin = float.MaxValue; p = outer;
            do
            {
                if (p != best && p.p.x >= M.x && InTri(M, P, best.p, p.p))
                {
                    float tan = Mathf.Abs(p.p.y - M.y) / Mathf.Max(1e-9f, p.p.x - M.x);
                    if (tan < tanMin) { tanMin = tan; s = p; }
                }
                p = p.next;
            } while (p != outer);
            // The copies let the ring run s, m, around the hole to m's old predecessor, then m2,
            // s2 and s's old successor.
            Node m2 = new Node { i = m.i, p = m.p }, s2 = new Node { i = s.i, p = s.p };
            Node sn = s.next, mp = m.prev;
            s.next = m; m.prev = s; mp.next = m2; m2.prev = mp; m2.next = s2; s2.prev = m2; s2.next = sn; sn.prev = s2;
            return outer;
        }
        /// <summary>
        /// True when p is inside or on the edge of triangle abc, for either winding, since only
        /// mixed signs reject.
        /// </summary>
        private static bool InTri(Vector2 a, Vector2 b, Vector2 c, Vector2 p)
        {
            float d1 = Cross(a, b, p), d2 = Cross(b, c, p), d3 = Cross(c, a, p);
            bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(neg && pos);
        }
        private static float Cross(Vector2 a, Vector2 b, Vector2 p) { return (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x); }
        private static void Clip(Node ear, List<int> tris)
        {
            int cnt = 1; for (Node n = ear.next; n != ear; n = n.next) cnt++;
            int stop = 0; Node p = ear;
            while (cnt > 3)
            {
                Node a = p.prev, b = p, c = p.next;
                // A positive cross product is a left turn, a convex corner of the counterclockwise
                // ring; (0,0),(1,0),(0,1) gives 1.
                bool isEar = Cross(a.p, b.p, c.p) > 1e-12f;
                if (isEar)
                {
                    for (Node n = c.next; n != a; n = n.next)
                    {
                        // Vertices coinciding with a corner, such as bridge copies, are ignored so
                        // they don't block the ear.
                        if ((n.p - a.p).sqrMagnitude < 1e-14f || (n.p - b.p).sqrMagnitude < 1e-14f || (n.p - c.p).sqrMagnitude < 1e-14f) continue;
                        if (Cross(a.p, b.p, n.p) > 0 && Cross(b.p, c.p, n.p) > 0 && Cross(c.p, a.p, n.p) > 0) { isEar = false; break; }
                    }
                }
                // After more failed tries than remaining vertices, the corner is clipped anyway so
                // the loop ends on degenerate rings.
                if (isEar || stop > cnt)
                {
                    // Near-zero-area triangles are dropped, but the vertex is still removed.
                    if (Mathf.Abs(Cross(a.p, b.p, c.p)) > 1e-14f) { tris.Add(a.i); tris.Add(b.i); tris.Add(c.i); }
                    a.next = c; c.prev = a; cnt--; p = c; stop = 0; continue;
                }
                p = c; stop++;
            }
            // The last three nodes form the final triangle, again only if not degenerate.
            if (cnt == 3 && Mathf.Abs(Cross(p.prev.p, p.p, p.next.p)) > 1e-14f) { tris.Add(p.prev.i); tris.Add(p.i); tris.Add(p.next.i); }
        }
        /// <summary>
        /// Returns false only when outer has under three indices or gives no ring; holes that are
        /// null or under three indices are skipped, and tris is appended to.
        /// </summary>
        public static bool Triangulate(List<Vector2> pts, List<int> outer, List<List<int>> holes, List<int> tris)
        {
            if (outer == null || outer.Count < 3) return false;
            Node o = Ring(pts, outer, Area(pts, outer) < 0);
            if (o == null) return false;
            if (holes != null && holes.Count > 0)
            {
                List<Node> rms = new List<Node>(holes.Count);
                foreach (List<int> h in holes)
                {
                    if (h == null || h.Count < 3) continue;
                    Node hr = Ring(pts, h, Area(pts, h) > 0);
                    if (hr != null) rms.Add(Rightmost(hr));
                }
                // Holes are bridged largest rightmost x first, each into the outer ring as already
                // extended by earlier bridges.
                rms.Sort(delegate (Node a, Node b) { return b.p.x.CompareTo(a.p.x); });
                foreach (Node rm in rms) o = Bridge(o, rm);
            }
            Clip(o, tris);
            return true;
        }
    }
}
