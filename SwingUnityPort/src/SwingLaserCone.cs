/*
 * Turns a laser beam's traced path into a hole cut through objects. Each call to Track records
 * where the beam lands, in the target's own frame, and keeps a few seconds of these samples. When
 * a stretch of them forms a closed, roughly round loop as seen from the beam's origin, Cut builds
 * a pyramid of planes from the origin through the loop's convex hull. Cut then gathers the target
 * and nearby cars or loose slices that fall inside it. Plug splits each one's meshes into the part
 * inside the pyramid, which becomes a new physics body, and the rest, which stays on the original
 * renderer. The shared static lists carry samples, the flattened loop and the planes from step to
 * step, so calls must stay on one thread and in order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {
    public static class SwingLaserCone {
        /// <summary>
        /// Recent beam samples, in the local frame of _on, oldest first.
        /// </summary>
        static readonly List<Spot> _path = new List<Spot>(256);
        /// <summary>
        /// The current candidate loop flattened to 2D by Flat; Area and Winding read it afterwards.
        /// </summary>
        static readonly List<Vector2> _flat = new List<Vector2>(256);
        /// <summary>
        /// Cutting planes in world space as (normal, offset): a point p is inside when dot(normal,
        /// p) + offset &lt;= 0.
        /// </summary>
        static readonly List<Vector4> _planes = new List<Vector4>(32);
        /// <summary>
        /// Least total angle, in degrees, that the loop must sweep around its centre to count as a
        /// circle.
        /// </summary>
        public static float RoundDegrees = 300f;
        /// <summary>
        /// Largest gap allowed between a loop's first and last points, as a fraction of the loop's
        /// size, with a floor of 0.1.
        /// </summary>
        public static float CloseFraction = 0.18f;
        /// <summary>
        /// Samples older than this many seconds are dropped from the front of _path.
        /// </summary>
        public static float PathSeconds = 2.5f;
        /// <summary>
        /// Smallest flattened loop size, the diagonal of its 2D bounding box, that can cut.
        /// </summary>
        public static float SmallestHole = 0.15f;
        /// <summary>
        /// Least enclosed area as a fraction of size squared; with size 1 the loop must enclose
        /// 0.08.
        /// </summary>
        public static float LoopArea = 0.08f;
        /// <summary>
        /// _on is the transform the samples belong to; _offFrames counts calls in a row with no
        /// usable target.
        /// </summary>
        static Transform _on; static int _offFrames;
        /// <summary>
        /// Created on first use and reused for every renderer's property block.
        /// </summary>
        static MaterialPropertyBlock _mpb;

        /// <summary>
        /// One beam sample: the hit point and the beam origin, both in the target's frame, and the
        /// time it was taken.
        /// </summary>
        struct Spot {
            public Vector3 p;
            public Vector3 e;
            public float t;
        }

        /// <summary>
        /// A single triangle corner for clipping, with its position, normal, uv and the index of
        /// the submesh it came from.
        /// </summary>
        struct V {
            public Vector3 p;
            public Vector3 n;
            public Vector2 uv;
            public int sub;
        }

        // destroys the mesh it was given along with itself
        sealed class OwnHole : MonoBehaviour {
            /// <summary>
            /// Destroyed together with the component, so every mesh made here lives exactly as long
            /// as the object holding it.
            /// </summary>
            public Mesh mesh;
            void OnDestroy() {
                if (mesh != null) Object.Destroy(mesh);
            }
        }

        /// <summary>
        /// Both conversions use only position and rotation and ignore scale, so distances in the
        /// local frame equal world distances.
        /// </summary>
        static Vector3 Into(Transform on, Vector3 w) => Quaternion.Inverse(on.rotation) * (w - on.position);
        static Vector3 OutOf(Transform on, Vector3 l) => on.position + on.rotation * l;
        /// <summary>
        /// Records one sample and returns true only when it completes a loop and Cut plugs at least
        /// one thing. e is the beam origin and end the hit point, both in world space.
        /// </summary>
        public static bool Track(Vector3 e, Vector3 end, Transform on) {
            float t = Time.time;
            // Brief dropouts are tolerated: the path is forgotten only on the third missing call
            // in a row.
            if (on == null || !on.gameObject.activeInHierarchy) { if (++_offFrames > 2) { _path.Clear(); _on = null; } return false; }
            // A new target clears the path, because the old samples are in another object's frame.
            _offFrames = 0; if (on != _on) { _path.Clear(); _on = on; }
            Vector3 p = Into(on, end), el = Into(on, e);
            // 0.0004 is 0.02 squared, so a hit within 0.02 of the previous sample adds nothing.
            if (_path.Count > 0 && (p - _path[_path.Count - 1].p).sqrMagnitude < 0.0004f) return false;
            _path.Add(new Spot { p = p, e = el, t = t });
            while (_path.Count > 0 && t - _path[0].t > PathSeconds) _path.RemoveAt(0);
            // A loop needs at least 8 samples before any test runs.
            if (_path.Count < 8) return false;
            // Each start index s is tried oldest first, and s < Count - 7 leaves at least 8
            // samples from s to the newest.
            for (int s = 0; s < _path.Count - 7; s++) {
                // Samples are in time order, so once one start is too recent every later one is
                // too, hence break rather than continue.
                if (t - _path[s].t < 0.35f) break;                      // too new to judge
                // Flat also rejects a start whose samples are too close to the origin or lie
                // behind it.
                if (!Flat(s, el, out float size) || size < SmallestHole) continue;
                // closed
                if ((_flat[_flat.Count - 1] - _flat[0]).magnitude > Mathf.Max(0.1f, CloseFraction * size)) continue;
                // encloses some area
                if (Mathf.Abs(Area()) < LoopArea * size * size) continue;
                // A loop passes only when it is big enough, closed, encloses area and winds far
                // enough; the first start that passes wins.
                if (Winding() < RoundDegrees) continue;
                // The path is cleared even when Cut fails, so the same loop cannot set off another
                // attempt on the next call.
                bool cut = Cut(e, s, on);
                _path.Clear();
                return cut;
            }
            return false;
        }
        /// <summary>
        /// Projects samples s onward onto a plane facing the origin el and fills _flat with them.
        /// size is the diagonal of their 2D bounding box. Returns false if the centroid is within
        /// 0.05 of the origin, if any sample is less than 0.05 in front of it, or if fewer than 3
        /// points result.
        /// </summary>
        static bool Flat(int s, Vector3 el, out float size) {
            size = 0f; _flat.Clear();
            Vector3 fwd = Vector3.zero; int n = 0;
            // The viewing axis runs from the origin to the centroid of the candidate samples.
            for (int i = s; i < _path.Count; i++) { fwd += _path[i].p; n++; }
            fwd /= Mathf.Max(1, n);
            Vector3 a = fwd - el; float L = a.magnitude;
            if (L < 0.05f) return false;
            a /= L;
            // Up is the helper vector unless the axis is nearly vertical; then right is used, so
            // the cross product never collapses to zero.
            Vector3 u = Vector3.Cross(a, Mathf.Abs(a.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
            Vector3 w = Vector3.Cross(a, u);
            var lo = new Vector2(float.MaxValue, float.MaxValue); var hi = -lo;
            for (int i = s; i < _path.Count; i++) {
                Vector3 v = _path[i].p - el; float dist = Vector3.Dot(v, a);
                if (dist < 0.05f) return false;                          // a point behind the nose is not one we saw
                // Scaling by L / dist is a perspective projection onto the plane at the centroid's
                // depth. With L = 2, a sample at depth 4 that is 0.5 off axis lands at 0.25.
                Vector2 f = new Vector2(Vector3.Dot(v, u), Vector3.Dot(v, w)) * (L / dist);
                _flat.Add(f); lo = Vector2.Min(lo, f); hi = Vector2.Max(hi, f);
            }
            size = (hi - lo).magnitude;
            return _flat.Count >= 3;
        }
        /// <summary>
        /// Shoelace formula over _flat, closing the polygon from last point back to first; the sign
        /// follows winding direction, so callers take its absolute value.
        /// </summary>
        static float Area() {
            float s = 0f;
            for (int i = 0; i < _flat.Count; i++) { Vector2 p = _flat[i], q = _flat[(i + 1) % _flat.Count]; s += p.x * q.y - q.x * p.y; }
            return s * 0.5f;
        }
        /// <summary>
        /// Sums the signed turn, each step in the range -180 to 180, from one point to the next
        /// around the centroid, and returns its size. A full circle gives about 360.
        /// </summary>
        static float Winding() {
            Vector2 c = Vector2.zero; for (int i = 0; i < _flat.Count; i++) c += _flat[i]; c /= Mathf.Max(1, _flat.Count);
            float r = 0f; for (int i = 0; i < _flat.Count; i++) r = Mathf.Max(r, (_flat[i] - c).magnitude);
            // Points within 15% of the largest radius from the centroid are skipped as jitter.
            float jitter = r * 0.15f; float total = 0f; float prev = 0f; bool first = true;
            for (int i = 0; i < _flat.Count; i++) {
                Vector2 v = _flat[i] - c; if (v.magnitude < jitter) continue;   // stillness can dither the angle
                float ang = Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
                // DeltaAngle takes the short way round, so crossing the -180/180 seam adds a small
                // step rather than a jump of nearly 360.
                if (!first) total += Mathf.DeltaAngle(prev, ang);
                prev = ang; first = false;
            }
            return Mathf.Abs(total);
        }
        static readonly List<Vector3> _loop = new List<Vector3>(64);
        // how many things one beam may plug, the traced one first
        public static int PlugMost = 4;
        public static float PlugDepth = 6f;   // metres past the first we will still cut

        /// <summary>
        /// Builds a pyramid of planes from origin e through the loop samples s onward and plugs
        /// whatever it holds. Returns true if at least one Plug succeeded.
        /// </summary>
        static bool Cut(Vector3 e, int s, Transform on) {
            _loop.Clear();
            for (int i = s; i < _path.Count; i++) _loop.Add(OutOf(on, _path[i].p));   // local in, WORLD out
            Vector3 c = Vector3.zero; foreach (var q in _loop) c += q; c /= _loop.Count;
            // The pyramid's axis points from the origin to the centroid of the loop in world
            // space.
            Vector3 axis = (c - e).normalized;
            Vector3 uu = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
            Vector3 ww = Vector3.Cross(axis, uu);
            // Only the convex hull of the loop is used, so a dented outline is cut as its convex
            // outline.
            var hull = Hull2(e, axis, uu, ww, _loop);
            if (hull.Count < 3) return false;
            // one plane through the nose for every side of the hull, normals pointing out
            _planes.Clear();
            for (int i = 0; i < hull.Count; i++) {
                Vector3 a0 = hull[i], b0 = hull[(i + 1) % hull.Count];
                // Each plane holds the origin and one hull edge; its normal is the cross product
                // of the two edge corners as seen from the origin.
                Vector3 n = Vector3.Cross(a0 - e, b0 - e).normalized;
                // The normal is flipped when needed so the centroid falls on the negative, inside
                // side, whatever order the hull comes in.
                if (Vector3.Dot(n, c - e) > 0f) n = -n;
                // The offset -dot(n, e) puts the origin itself exactly on the plane.
                _planes.Add(new Vector4(n.x, n.y, n.z, -Vector3.Dot(n, e)));
            }
            var doomed = new List<Transform>(8);
            Vector3 ax = axis; float reach = SwingLaserEyes.Range;
            var traffic = SwingTraffic.Instance;
            // traffic cars, asked by their body box
            if (traffic != null) foreach (var d in traffic.Cars) {
                // Destroyed, missing or inactive cars are skipped.
                if (d == null || d.root == null || !d.root.gameObject.activeInHierarchy) continue;
                // Cars with a boat or jet part are never cut.
                if (d.boat != null || d.jet != null) continue;
                // The car the player is driving is never cut.
                if (SwingDriver.Active && SwingDriver.Instance != null && SwingDriver.Instance.Car == d) continue;
                if (InCone(e, ax, reach, d.root, SwingLaserTargets.BodyBox(d.root)))
                    doomed.Add(d.root);
            }
            // loose slices, asked by their whole mesh
            foreach (var piece in SwingAnatomySlice.All) {
                if (piece == null) continue;
                var mc = piece.GetComponent<MeshCollider>();
                if (mc != null && mc.sharedMesh != null && InCone(e, ax, reach, piece.transform, mc.sharedMesh.bounds))
                    doomed.Add(piece.transform);
            }
            // the thing the outline was drawn on is always cut
            if (on != null && !doomed.Contains(on)) doomed.Add(on);
            // With one candidate there is nothing to order or trim.
            if (doomed.Count > 1) {
                // the traced thing first, then nearest first
                doomed.Sort((x, y) => {
                    // The traced object sorts before everything; the rest go by squared distance
                    // from the origin.
                    if (x == on) return y == on ? 0 : -1; if (y == on) return 1;
                    return (x.position - e).sqrMagnitude.CompareTo((y.position - e).sqrMagnitude);
                });
                // at most PlugMost of them, and only within PlugDepth of the first
                float near = (doomed[0].position - e).magnitude;
                // Walks backwards so RemoveAt does not shift entries not yet checked; index 0 is
                // always kept.
                for (int i = doomed.Count - 1; i >= 1; i--) {
                    float dd = (doomed[i].position - e).magnitude;
                    // With PlugMost 4, the nearest item 10 away and PlugDepth 6, at most items 0
                    // to 3 survive, and only those from 4 to 16 away. The near bound matters only
                    // when the traced object, placed first, is not the nearest.
                    if (i >= PlugMost || dd > near + PlugDepth || (on != null && dd < near - PlugDepth)) doomed.RemoveAt(i);
                }
            }
            bool any = false;
            // Every candidate is tried even after a failure; one success is enough for the effects
            // and the true result.
            foreach (var t in doomed) if (t != null && Plug(t, e, c)) any = true;
            if (any) {
                // sparks along the hole's edge
                for (int i = 0; i < hull.Count; i++) SwingCinders.Burst(hull[i], 2, 3f, 0.012f, 0.04f);
                SwingSfx.Scene("laser_cut", c, 1f, 14f, 22000f);
                Debug.Log($"[SWING] laser · a hole cut through {doomed.Count} thing(s), {hull.Count} sides");
            }
            return any;
        }
        // convex hull of the boundary as seen from the nose, kept as 3D points
        static List<Vector3> Hull2(Vector3 e, Vector3 f, Vector3 u, Vector3 w, List<Vector3> pts) {
            // Each point is paired with its 2D perspective image: offsets along u and w divided by
            // depth along f, with depth clamped to at least 0.001.
            var pr = new List<(Vector2 p, Vector3 w)>(pts.Count);
            foreach (var q in pts) { Vector3 d = q - e; float z = Mathf.Max(0.001f, Vector3.Dot(d, f)); pr.Add((new Vector2(Vector3.Dot(d, u) / z, Vector3.Dot(d, w) / z), q)); }
            // Sorted by x, then y, as the monotone chain hull needs.
            pr.Sort((x, y) => x.p.x != y.p.x ? x.p.x.CompareTo(y.p.x) : x.p.y.CompareTo(y.p.y));
            var h = new List<(Vector2, Vector3)>(pr.Count * 2);
            foreach (var q in pr) {
                while (h.Count >= 2 && Cross2(h[h.Count - 2], h[h.Count - 1], q) <= 0) h.RemoveAt(h.Count - 1);
                h.Add(q);
            }
            // The upper chain must not pop points of the lower chain, so it only removes down to
            // one past the lower chain's length.
            int baseK = h.Count + 1;
            for (int i = pr.Count - 2; i >= 0; i--) {
                var q = pr[i];
                while (h.Count >= baseK && Cross2(h[h.Count - 2], h[h.Count - 1], q) <= 0) h.RemoveAt(h.Count - 1);
                h.Add(q);
            }
            // The last point added is the first point again, so it is dropped; collinear points
            // were already removed by the <= 0 test.
            if (h.Count > 1) h.RemoveAt(h.Count - 1);
            var o = new List<Vector3>(h.Count);
            foreach (var q in h) o.Add(q.Item2);
            return o;
        }
        /// <summary>
        /// The z part of the cross product of (a - o) and (b - o) in the projected plane; positive
        /// means a left turn at a.
        /// </summary>
        internal static float Cross2((Vector2 p, Vector3 w) o, (Vector2 p, Vector3 w) a, (Vector2 p, Vector3 w) b) =>
            (a.p.x - o.p.x) * (b.p.y - o.p.y) - (a.p.y - o.p.y) * (b.p.x - o.p.x);
        // whether any corner or the centre of the box stands inside the cone, or the beam's axis hits the box
        static bool InCone(Vector3 e, Vector3 axis, float reach, Transform root, Bounds local) {
            // Tests whether a box, given in root's local space, falls inside the pyramid built by
            // Cut and within reach along its axis.
            Matrix4x4 L2W = root.localToWorldMatrix;
            // k from 0 to 7 picks each corner, one bit per axis choosing the minus or plus side; k
            // equal to 8 is the centre.
            for (int k = 0; k < 9; k++) {
                Vector3 q = k == 8 ? L2W.MultiplyPoint3x4(local.center)
                    : L2W.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                        new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1)));
                // Depth is measured along the axis from the origin, so points farther than reach
                // are ignored.
                if (Vector3.Dot(q - e, axis) > reach) continue;      // past the reach: not in the cone
                bool inside = true;
                // A point counts as inside only when it is on the negative side of every plane.
                foreach (var pl in _planes) if (pl.x * q.x + pl.y * q.y + pl.z * q.z + pl.w > 0f) { inside = false; break; }
                if (inside) return true;
            }
            // no point inside: cast the beam's axis at the box directly
            Vector3 lo = root.InverseTransformPoint(e);
            Vector3 la = root.InverseTransformDirection(axis);
            return local.IntersectRay(new Ray(lo, la), out float dist) && dist < reach;
        }

        // clip of a triangle soup against a half-space, one plane at a time
        static V Lerp(V a, V b, float t) => new V
        { p = Vector3.Lerp(a.p, b.p, t), n = Vector3.Lerp(a.n, b.n, t).normalized,
          uv = Vector2.Lerp(a.uv, b.uv, t), sub = a.sub };
        /// <summary>
        /// Splits triangles by one plane: those with every corner at D &lt;= 0 go to inside, the
        /// rest to outside. A triangle the plane crosses is cut at its two crossing points. A null
        /// list drops its share, and seg with segN, when given, collect each crossing as a pair of
        /// points and normals.
        /// </summary>
        static void ClipBy(List<V> tris, Vector4 pl, List<V> inside, List<V> outside, List<Vector3> seg, List<Vector3> segN) {
            for (int i = 0; i + 2 < tris.Count; i += 3) {
                V a = tris[i], b = tris[i + 1], c = tris[i + 2];
                float da = D(pl, a.p), db = D(pl, b.p), dc = D(pl, c.p);
                bool inA = da <= 0, inB = db <= 0, inC = dc <= 0;
                if (inA && inB && inC) { inside.Add(a); inside.Add(b); inside.Add(c); continue; }
                if (!inA && !inB && !inC) { if (outside != null) { outside.Add(a); outside.Add(b); outside.Add(c); } continue; }
                // alone is the corner on its own side of the plane
                bool loneIn = inA != inB && inA != inC;
                // Whichever corner is alone on its side becomes alone, and the other two follow in
                // cyclic order, so the new triangles keep the original winding.
                V alone, p, q; float dA, dp, dq; bool isIn;
                if (loneIn) { alone = a; p = b; q = c; dA = da; dp = db; dq = dc; isIn = inA; }
                else if (inB != inA && inB != inC) { alone = b; p = c; q = a; dA = db; dp = dc; dq = da; isIn = inB; }
                else { alone = c; p = a; q = b; dA = dc; dp = da; dq = db; isIn = inC; }
                // The two sides have different signs, so dA - dp is never zero. With dA = -1 and
                // dp = 3 the crossing sits at t = 0.25 along the edge.
                V e1 = Lerp(alone, p, dA / (dA - dp));
                V e2 = Lerp(alone, q, dA / (dA - dq));
                var keep = isIn ? inside : outside; var drop = isIn ? outside : inside;
                if (keep != null) { keep.Add(alone); keep.Add(e1); keep.Add(e2); }
                // The side holding two corners gets a quad, split into two triangles that share
                // e1.
                if (drop != null) { drop.Add(e1); drop.Add(p); drop.Add(q); drop.Add(e1); drop.Add(q); drop.Add(e2); }
                // a triangle the plane actually crosses gives a two-point segment of the cutting plane
                if (seg != null)
                { seg.Add(e1.p); seg.Add(e2.p); segN.Add(e1.n); segN.Add(e2.n); }
            }
        }
        /// <summary>
        /// Signed distance of p from a plane stored as (normal, offset); for unit normals it is in
        /// world units.
        /// </summary>
        static float D(Vector4 pl, Vector3 p) => pl.x * p.x + pl.y * p.y + pl.z * p.z + pl.w;

        static readonly List<MeshRenderer> _rs = new List<MeshRenderer>(256);

        static readonly List<Vector3> _seg = new List<Vector3>(256);
        static readonly List<Vector3> _segN = new List<Vector3>(256);
        /// <summary>
        /// Receives the clipped-away triangles when only the crossing segments for caps are wanted;
        /// it is cleared right after each use.
        /// </summary>
        static readonly List<V> _scratch = new List<V>(256);

        /// <summary>
        /// Cuts root's renderers with the planes: what lies inside them all becomes child parts of
        /// a new plug object, and what is left replaces each renderer's mesh. The plug gets a
        /// convex collider and a rigidbody. Returns false when no mesh reached inside, or when too
        /// few vertices were found for a collider.
        /// </summary>
        static bool Plug(Transform root, Vector3 e, Vector3 c) {
            SwingAnatomy.Expose(root);
            // The world-to-root matrix, so the soup built from it sits in root space, the same
            // space the local planes use.
            Matrix4x4 W2L = root.worldToLocalMatrix;
            // each plane in the root's own space
            var loc = new List<Vector4>(_planes.Count);
            foreach (var pl in _planes) {
                Vector3 nW = new Vector3(pl.x, pl.y, pl.z);
                // -normal * offset is the point on the plane closest to the world origin, valid
                // because the normals are unit length.
                Vector3 ptW = -nW * pl.w;
                Vector3 nL = root.InverseTransformDirection(nW).normalized;
                Vector3 ptL = root.InverseTransformPoint(ptW);
                loc.Add(new Vector4(nL.x, nL.y, nL.z, -Vector3.Dot(nL, ptL)));
            }
            GameObject hull = null;

            // Inactive children are not gathered; _rs is cleared again after the loop.
            root.GetComponentsInChildren(false, _rs);
            var shattered = new List<SwingCarGlass>();
            int parts = 0;
            foreach (var r in _rs) {
                // Disabled renderers, ones named ContactShadow and ones marked SkipCut are left
                // whole.
                if (r == null || !r.enabled || r.name == "ContactShadow") continue;
                if (r.GetComponent<SwingPlaneCut.SkipCut>() != null) continue;
                var mf = r.GetComponent<MeshFilter>(); if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                if (r.isPartOfStaticBatch) continue;    // verts are in the batch's space
                if (!Touches(r.bounds, e)) continue;    // O(planes) - paid once per renderer, not per tri
                // intact glass other than a windshield shatters instead of being cut
                var gl = r.GetComponent<SwingCarGlass>();
                // Such glass is only queued here; it shatters after the loop, and only if a plug
                // was made.
                if (gl != null && gl.Intact && !gl.lamp && !Screen(r)) { shattered.Add(gl); continue; }
                var mesh = mf.sharedMesh;
                // Maps the renderer's mesh space into root space, where the local planes are.
                Matrix4x4 src = W2L * r.transform.localToWorldMatrix;
                var soup = Soup(mesh, src);
                var tris = soup; var rest = new List<V>(soup.Count);
                // Each plane narrows tris to what is still inside, and everything outside any
                // plane builds up in rest; after the last plane tris is the plug.
                for (int i = 0; i < loc.Count && tris.Count > 0; i++) {
                    var next = new List<V>(tris.Count);
                    ClipBy(tris, loc[i], next, rest, null, null);
                    tris = next;
                }
                // A renderer the pyramid misses is not replaced, so it keeps its original shared
                // mesh.
                if (tris.Count == 0) continue;
                // The plug object is made once per root and copies root's pose and world scale, so
                // its local space matches root's and the parts can use the identity matrix.
                if (hull == null) {
                    hull = new GameObject(root.name + " (plug)");
                    hull.transform.SetPositionAndRotation(root.position, root.rotation);
                    hull.transform.localScale = root.lossyScale;
                    // Layer 6 becomes layer 0 on the plug; any other layer is copied.
                    hull.layer = root.gameObject.layer == 6 ? 0 : root.gameObject.layer;
                }
                parts++;
                // carry the renderer's overrides to the new mesh, and only the ones it carries
                r.GetPropertyBlock(_mpb ?? (_mpb = new MaterialPropertyBlock()));
                // the renderer keeps what is outside the hole, back in its own space
                var own = r.transform.worldToLocalMatrix * root.localToWorldMatrix;
                // The mesh left on the renderer is moved from root space back into the renderer's
                // own space.
                var fresh = Build(rest, own, ((UnityEngine.Object)mesh).name + " (holed)");
                // The submesh count is padded to the source's, so the shared materials still line
                // up one for one.
                if (fresh.subMeshCount < mesh.subMeshCount) fresh.subMeshCount = mesh.subMeshCount;
                mf.sharedMesh = fresh;
                r.gameObject.AddComponent<OwnHole>().mesh = fresh;
                var part = new GameObject(r.name);
                part.layer = hull.layer;
                // Parented with worldPositionStays false, so the part sits at the plug's origin
                // and its root-space vertices are already placed right.
                part.transform.SetParent(hull.transform, false);
                var pm = Build(tris, Matrix4x4.identity, ((UnityEngine.Object)mesh).name + " (plug)");
                if (pm.subMeshCount < mesh.subMeshCount) pm.subMeshCount = mesh.subMeshCount;
                part.AddComponent<MeshFilter>().sharedMesh = pm;
                part.AddComponent<OwnHole>().mesh = pm;
                var mr = part.AddComponent<MeshRenderer>();
                mr.sharedMaterials = r.sharedMaterials;
                if (!_mpb.isEmpty) mr.SetPropertyBlock(_mpb);
                SwingAnatomySection.Carry(r, part);
                // a cap for every plane, from the part of the mesh the other planes keep
                for (int j = 0; j < loc.Count; j++) {
                    // The cap for plane j is the outline this plane cuts in the mesh, trimmed by
                    // all the other planes so it covers only the hole.
                    var keep = soup; for (int k = 0; k < loc.Count && keep.Count > 0; k++) if (k != j) { var nx = new List<V>(keep.Count); ClipBy(keep, loc[k], nx, null, null, null); keep = nx; }
                    if (keep.Count == 0) continue;
                    // ClipBy records a segment for each triangle that plane j crosses; the clipped
                    // triangles themselves are thrown away.
                    _seg.Clear(); _segN.Clear(); ClipBy(keep, loc[j], _scratch, null, _seg, _segN); _scratch.Clear();
                    // At least 6 points, meaning 3 segments, are needed for a cap; the plane
                    // normal is turned into world space first.
                    if (_seg.Count >= 6) { Vector3 capN = root.TransformDirection(new Vector3(loc[j].x, loc[j].y, loc[j].z)); SwingAnatomySection.Cap(r, _seg, _segN, 0, _seg.Count, capN, root, hull.transform, root.TransformPoint(Vector3.up * 0.8f), false, 0); }
                }
            }
            _rs.Clear();
            // With no plug made, the queued glass is not shattered.
            if (hull == null) return false;
            foreach (var sg in shattered) {
                var gr = sg.GetComponent<Renderer>();
                // Each pane breaks at its bounds centre, pushed along the direction away from the
                // beam origin.
                sg.Shatter(gr.bounds.center, (gr.bounds.center - e).normalized, true);
            }
            // a sample of the plug's vertices, in its own space, for a convex collider
            var pts = new List<Vector3>(512);
            foreach (var pf in hull.GetComponentsInChildren<MeshFilter>()) {
                if (pf.sharedMesh == null) continue;
                Matrix4x4 toHull = hull.transform.worldToLocalMatrix * pf.transform.localToWorldMatrix;
                var verts = pf.sharedMesh.vertices;
                // Takes every step-th vertex, about 300 per mesh: with 1000 vertices step is 3,
                // giving 334 points.
                int step = Mathf.Max(1, verts.Length / 300);
                for (int i = 0; i < verts.Length; i += step) pts.Add(toHull.MultiplyPoint3x4(verts[i]));
            }
            // A convex collider needs at least 4 points.
            if (pts.Count < 4) { Object.Destroy(hull); return false; }
            while (pts.Count % 3 != 0) pts.Add(pts[pts.Count - 1]);
            // The points are joined into triangles only in sequence; the convex collider is built
            // from the points' hull, so the triangles' shape does not matter.
            var body = new Mesh { name = "Plug body" };
            body.SetVertices(pts);
            var idx = new int[pts.Count];
            for (int i = 0; i < idx.Length; i++) idx[i] = i;
            body.SetTriangles(idx, 0);
            body.RecalculateBounds();
            var col = hull.AddComponent<MeshCollider>();
            col.convex = true;
            col.sharedMesh = body;
            hull.AddComponent<OwnHole>().mesh = body;
            Bounds bb = body.bounds;
            var rb = hull.AddComponent<Rigidbody>();
            // Mass is the bounding box volume times 250, clamped between 2 and 800: a 0.5 by 0.4
            // by 0.3 box weighs 15.
            rb.mass = Mathf.Clamp(bb.size.x * bb.size.y * bb.size.z * 250f, 2f, 800f);
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rb.maxDepenetrationVelocity = SwingAnatomySlice.Unstick;
            var sp = hull.AddComponent<SwingAnatomySlice.SlicePiece>();
            sp.kg = rb.mass;
            // Smallest is the thinnest side of the plug's bounding box.
            sp.Smallest = Mathf.Min(bb.size.x, Mathf.Min(bb.size.y, bb.size.z));
            foreach (var pl in loc) sp.planes.Add(pl);
            hull.AddComponent<SwingPlaneCut.CutGlow>();
            return true;
        }

        // false when the world box lies wholly outside any of the planes
        static bool Touches(Bounds wb, Vector3 e) {
            // Standard box-plane test: r is the box's half-extent measured along the normal.
            foreach (var p in _planes) {
                Vector3 n = new Vector3(p.x, p.y, p.z);
                float r = wb.extents.x * Mathf.Abs(n.x) + wb.extents.y * Mathf.Abs(n.y) + wb.extents.z * Mathf.Abs(n.z);
                // Only a box wholly on the outside of some plane is rejected; a box straddling
                // every plane still counts.
                if (Vector3.Dot(n, wb.center) + p.w > r) return false;    // wholly across the cut line
            }
            return true;
        }
        // windshields only
        static bool Screen(Renderer r) {
            // Case-insensitive match on the renderer's name.
            string n = r.name.ToLowerInvariant();
            return n.Contains("windshield") || n.Contains("windscreen");
        }
        /// <summary>
        /// Flattens a mesh into unindexed triangle corners transformed by m, tagged with their
        /// submesh. Submeshes that are not triangle lists are skipped.
        /// </summary>
        static List<V> Soup(Mesh mesh, Matrix4x4 m) {
            var verts = mesh.vertices; var nrm = mesh.normals; var uv = mesh.uv;
            // Normals and uvs are used only when there is one per vertex; otherwise up and zero
            // are used.
            bool hasN = nrm != null && nrm.Length == verts.Length;
            bool hasU = uv != null && uv.Length == verts.Length;
            var o = new List<V>(mesh.triangles.Length);
            // Normals go through the inverse transpose, so non-uniform scale in m keeps them
            // perpendicular.
            Matrix4x4 n = m.inverse.transpose;
            for (int s = 0; s < mesh.subMeshCount; s++) {
                if (mesh.GetTopology(s) != MeshTopology.Triangles) continue;
                foreach (int i in mesh.GetTriangles(s))
                    o.Add(new V {
                        p = m.MultiplyPoint3x4(verts[i]),
                        n = hasN ? n.MultiplyVector(nrm[i]).normalized : Vector3.up,
                        uv = hasU ? uv[i] : Vector2.zero, sub = s });
            }
            return o;
        }
        /// <summary>
        /// Builds an unindexed mesh, one vertex per corner, moving positions and normals by m, with
        /// one submesh per sub value.
        /// </summary>
        static Mesh Build(List<V> tris, Matrix4x4 m, string name) {
            var mesh = new Mesh { name = name };
            // 16-bit indices stop at 65535, so larger meshes switch to 32-bit.
            if (tris.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            var v = new Vector3[tris.Count]; var n = new Vector3[tris.Count];
            var uv = new Vector2[tris.Count]; var ix = new int[tris.Count];
            Matrix4x4 nm = m.inverse.transpose;
            for (int i = 0; i < tris.Count; i++) {
                v[i] = m.MultiplyPoint3x4(tris[i].p);
                n[i] = nm.MultiplyVector(tris[i].n).normalized;
                uv[i] = tris[i].uv; ix[i] = i;
            }
            mesh.vertices = v; mesh.normals = n; mesh.uv = uv;
            // At least one submesh is made, even for an empty list.
            int subs = 1; for (int i = 0; i < tris.Count; i++) subs = Mathf.Max(subs, tris[i].sub + 1);
            mesh.subMeshCount = subs;
            var each = new List<int>(tris.Count);
            // Each pass collects the corners of submesh s in their original order, so every
            // triangle stays whole.
            for (int s = 0; s < subs; s++) { each.Clear(); for (int i = 0; i < tris.Count; i++) if (tris[i].sub == s) each.Add(ix[i]); mesh.SetTriangles(each, s); }
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
