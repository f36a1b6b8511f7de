/*
 * Splits a car, or a piece from an earlier cut, into two rigid convex halves along a cut plane,
 * and then runs those halves as physics objects. Bodies takes the parent's bounding planes, either
 * the list stored on its SlicePiece or six faces of a box measured from its meshes, and adds the
 * cut plane, facing opposite ways, to each half's list. Make intersects each list into a convex
 * hull, attaches a convex collider and returns the hull's volume. Finish then adds a Rigidbody
 * weighted by that volume and a SlicePiece that stores the planes for the next cut. DrawnHit
 * ray-tests visible triangles, Again spots a cut that repeats an existing face, and Fx spawns
 * sparks and fire. Static list buffers are reused across calls and cleared after use.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    ///  Parts a shot car, or an already cut piece, into two rigid halves.
    ///  Each half is the convex body of the parent's planes (or its drawn box)
    ///  plus one side of the cut plane. The parent's mass is shared by volume.
    /// </summary>
    public static class SwingAnatomySlice
    {
        /// <summary>
        /// Vertex and index arrays copied from each readable mesh, keyed by mesh, so repeated ray
        /// tests skip reading mesh data again.
        /// </summary>
        private static readonly Dictionary<Mesh, (Vector3[] v, int[] t)> _tris
            = new Dictionary<Mesh, (Vector3[], int[])>(64);
        private static readonly List<MeshFilter> _hitMfs = new List<MeshFilter>(64);
        /// <summary>
        /// Registry of every enabled SlicePiece; each piece adds itself in OnEnable and removes
        /// itself in OnDisable.
        /// </summary>
        public static readonly List<SlicePiece> All = new List<SlicePiece>(64);
        /// <summary>
        /// Box from the most recent cut of a car, in the first half's local frame; a cut of an
        /// existing piece leaves it unchanged.
        /// </summary>
        public static Bounds LastBox;
        /// <summary>
        /// CutFriction and GripFriction are read every time the Slick and Grip materials are
        /// fetched, so changes apply to later swaps; Unstick caps depenetration speed; Gap moves
        /// each new face back from the cut plane; AwakeSeconds is how long a new half is kept
        /// awake.
        /// </summary>
        public static float SmallestCut = 0.25f,
            CutFriction = 0.12f, GripFriction = 0.65f,
            Unstick = 0.8f, Gap = 0.004f, AwakeSeconds = 3f;
        /// <summary>How each half of a cut crumples where it lands.</summary>
        public static float CrumpleSpeed = 6f, CrumplePerMs = 0.025f, CrumpleMost = 0.22f;
        /// <summary>Nearest triangle of the piece's visible meshes hit by the ray
        /// within <paramref name="reach"/>, its normal facing the shot.</summary>
        public static bool DrawnHit(Component piece, Vector3 o, Vector3 d, float reach,
            out float dist, out Vector3 point, out Vector3 normal)
        {
            // With no hit, dist stays at reach and normal points back along the ray.
            dist = reach; point = default; normal = -d;
            bool hit = false;
            piece.GetComponentsInChildren(false, _hitMfs);
            Ray q = new Ray(o, d);
            for (int k = 0; k < _hitMfs.Count; k++)
            {
                MeshFilter mf = _hitMfs[k];
                Mesh mesh = mf.sharedMesh; MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mesh == null || mr == null || !mr.enabled || !mesh.isReadable) continue;
                float enter;
                // Cheap reject: a mesh whose world bounds the ray misses, or reaches only past the
                // current nearest hit, is skipped before its triangles are tested.
                if (!mr.bounds.IntersectRay(q, out enter) || enter > dist) continue;
                if (!_tris.TryGetValue(mesh, out (Vector3[] v, int[] t) g))
                {
                    // Above 512 cached meshes, entries whose mesh has been destroyed (Unity-null)
                    // are dropped first, and if that leaves more than 512 the whole cache is
                    // emptied.
                    if (_tris.Count > 512)
                    {
                        List<Mesh> dead = new List<Mesh>();
                        foreach (Mesh candidate in _tris.Keys) if (candidate == null) dead.Add(candidate);
                        for (int n = 0; n < dead.Count; n++) _tris.Remove(dead[n]);
                        if (_tris.Count > 512) _tris.Clear();
                    }
                    g = (mesh.vertices, mesh.triangles); _tris[mesh] = g;
                }
                // Triangles are tested in the mesh's local space, so the ray is moved there
                // instead of transforming every vertex out.
                Matrix4x4 w2l = mf.transform.worldToLocalMatrix, l2w = mf.transform.localToWorldMatrix;
                Vector3 lo = w2l.MultiplyPoint3x4(o), ld = w2l.MultiplyVector(d);
                Vector3[] v = g.v; int[] tr = g.t;
                for (int i = 0; i + 2 < tr.Length; i += 3)
                {
                    // Moller-Trumbore test: u and w are the barycentric coordinates of the hit, tt
                    // the distance along the local ray direction ld, which need not be unit length
                    // under scaling.
                    Vector3 a0 = v[tr[i]]; Vector3 e1 = v[tr[i + 1]] - a0, e2 = v[tr[i + 2]] - a0;
                    Vector3 p = Vector3.Cross(ld, e2); float det = Vector3.Dot(e1, p);
                    if (det > -1e-9f && det < 1e-9f) continue;                 // ray runs with it
                    float inv = 1f / det; Vector3 s = lo - a0;
                    float u = Vector3.Dot(s, p) * inv; if (u < 0f || u > 1f) continue;
                    Vector3 qx = Vector3.Cross(s, e1);
                    float w = Vector3.Dot(ld, qx) * inv; if (w < 0f || u + w > 1f) continue;
                    float tt = Vector3.Dot(e2, qx) * inv; if (tt <= 0f) continue;
                    // The local hit is brought back to world space and measured along d, so hits
                    // from meshes with different scales compare on one scale; dd is a distance
                    // only when d is unit length.
                    Vector3 wp = l2w.MultiplyPoint3x4(lo + ld * tt);
                    float dd = Vector3.Dot(wp - o, d);
                    if (dd >= dist) continue;
                    dist = dd; point = wp;
                    normal = l2w.MultiplyVector(Vector3.Cross(e1, e2)).normalized;
                    // Normals are flipped to face the shooter, so the result does not depend on
                    // triangle winding.
                    if (Vector3.Dot(normal, d) > 0f) normal = -normal;         // face the shot
                    hit = true;
                }
            }
            // Cleared so the shared buffer holds no references between calls.
            _hitMfs.Clear();
            return hit;
        }
        private static PhysicsMaterial _slickMat, _gripMat;
        /// <summary>
        /// Material for fresh cut faces; Minimum combine makes the lower friction of the two
        /// colliders win, so halves slide off one another. With CutFriction 0.12, static friction
        /// is 0.144.
        /// </summary>
        private static PhysicsMaterial Slick
        {
            get
            {
                if (_slickMat == null)
                    _slickMat = new PhysicsMaterial("Cut face")
                    { frictionCombine = PhysicsMaterialCombine.Minimum, bounceCombine = PhysicsMaterialCombine.Minimum, bounciness = 0f };
                _slickMat.dynamicFriction = CutFriction; _slickMat.staticFriction = CutFriction * 1.2f;
                return _slickMat;
            }
        }
        /// <summary>
        /// Material for pieces that have come to rest clear of other pieces; Average combine blends
        /// with the ground. With GripFriction 0.65, static friction is 0.7475.
        /// </summary>
        private static PhysicsMaterial Grip
        {
            get
            {
                if (_gripMat == null)
                    _gripMat = new PhysicsMaterial("Cut piece")
                    { frictionCombine = PhysicsMaterialCombine.Average, bounciness = 0.05f };
                _gripMat.dynamicFriction = GripFriction; _gripMat.staticFriction = GripFriction * 1.15f;
                return _gripMat;
            }
        }

        /// <summary>A piece halves into bodies: a cut piece, or a whole car.</summary>
        public static bool Handles(Transform root)
        {
            // True for a transform that is already a cut piece or that SwingAnatomy classes as a
            // vehicle; Bodies needs one of these to find planes.
            return root != null && (root.GetComponent<SlicePiece>() != null || SwingAnatomy.IsVehicle(root));
        }

        /// <summary>
        /// Halve the parent's planes (or its drawn box) along the cut plane
        /// into the two halves, each a convex body weighted by its share of
        /// the volume.
        /// </summary>
        public static void Bodies(Transform root, GameObject ga, GameObject gb,
            Vector3 point, Vector3 normal, Vector3 velocity, float massKg, float kerf = 0f)
        {
            // Planes are Vector4 (normal, offset) in the half's local frame, and a point is inside
            // when n·p + offset is at most zero.
            List<Vector4> shared = new List<Vector4>(10);
            SlicePiece sp = root.GetComponent<SlicePiece>();
            if (sp != null) shared.AddRange(sp.planes);
            else
            {
                // A car has no stored planes, so its box is measured from the meshes under both
                // halves.
                LastBox = Drawn(ga.transform, gb.transform);
                BoxPlanes(LastBox, shared);
            }
            // The cut plane is expressed in ga's local frame, the same frame the box planes from
            // Drawn are in.
            Vector3 n = ga.transform.InverseTransformDirection(normal).normalized;
            float d = -Vector3.Dot(n, ga.transform.InverseTransformPoint(point));
            float pkerf = kerf * 0.5f;
            // Half a keeps the side n·p + d >= Gap + kerf/2 and half b the side n·p + d <= -(Gap +
            // kerf/2); with Gap 0.004 and kerf 0.01, each new face stands 0.009 from the cut and
            // the halves start 0.018 apart.
            List<Vector4> pa = new List<Vector4>(shared); pa.Add(new Vector4(-n.x, -n.y, -n.z, -d + Gap + pkerf));
            List<Vector4> pb = new List<Vector4>(shared); pb.Add(new Vector4( n.x,  n.y,  n.z,  d + Gap + pkerf));
            // Make must run before Finish: it adds the MeshCollider that Finish checks for and
            // reads bounds from.
            float va = Make(ga, pa), vb = Make(gb, pb);
            // Mass is split by volume, so with 1200 kg, va 3 and vb 1 the halves get 900 and 300
            // kg; the 1e-4 floor avoids a division by zero when both volumes are zero, and each
            // half gets at least 1 kg.
            float den = Mathf.Max(1e-4f, va + vb);
            Finish(ga, pa, Mathf.Max(1f, massKg * va / den), velocity);
            Finish(gb, pb, Mathf.Max(1f, massKg * vb / den), velocity);
        }

        /// <summary>Union of both sides' mesh boxes; the wheels only set the floor.</summary>
        private static Bounds Drawn(Transform a, Transform b)
        {
            // Box over every mesh under both roots, each mesh taken into its own root's frame;
            // with no meshes it stays a zero box at the origin.
            Bounds all = default;
            bool any = false;
            Vector3 lo1 = Vector3.one * 1e9f, hi1 = -Vector3.one * 1e9f;
            // Names of the meshes setting the low and high side on each axis, in the order x-low,
            // x-high, y-low, y-high, z-low, z-high.
            string[] who = new string[6];
            Transform[] roots = { a, b };
            for (int r = 0; r < roots.Length; r++)
            foreach (MeshFilter mf in roots[r].GetComponentsInChildren<MeshFilter>())
            {
                if (mf.sharedMesh == null) continue;
                // All 8 corners of the mesh box, taken into the root's frame.
                Bounds lb = mf.sharedMesh.bounds;
                Matrix4x4 toRoot = roots[r].worldToLocalMatrix * mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the x, y and z sign of the corner, so i = 5
                    // (binary 101) gives (+x, -y, +z).
                    Vector3 m = lb.center + Vector3.Scale(lb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = toRoot.MultiplyPoint3x4(m);
                    if (!any) { all = new Bounds(p, Vector3.zero); any = true; }
                    else all.Encapsulate(p);
                    for (int k = 0; k < 3; k++)
                    {
                        if (p[k] < lo1[k]) { lo1[k] = p[k]; who[k * 2] = mf.name; }
                        if (p[k] > hi1[k]) { hi1[k] = p[k]; who[k * 2 + 1] = mf.name; }
                    }
                }
            }
            // Readable summary of which mesh set each box side, kept in LastBoxWho; an axis with
            // no mesh shows an empty name.
            LastBoxWho = "x " + who[0] + ".." + who[1] + " · y " + who[2] + ".." + who[3]
                       + " · z " + who[4] + ".." + who[5];
            // The body box leaves the wheels out; its floor stays the full box's.
            Bounds body = default;
            bool bodyAny = false;
            for (int r = 0; r < roots.Length; r++)
            foreach (MeshFilter mf in roots[r].GetComponentsInChildren<MeshFilter>())
            {
                if (mf.sharedMesh == null || Wheel(mf.name)) continue;           // wheel + brake
                Bounds lb = mf.sharedMesh.bounds;
                Matrix4x4 toRoot = roots[r].worldToLocalMatrix * mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 m = lb.center + Vector3.Scale(lb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = toRoot.MultiplyPoint3x4(m);
                    if (!bodyAny) { body = new Bounds(p, Vector3.zero); bodyAny = true; }
                    else body.Encapsulate(p);
                }
            }
            // When every mesh is a wheel or brake part, the full box is used unchanged.
            if (!bodyAny) return all;
            Vector3 lo = body.min, hi = body.max;
            // The floor comes from the full box, so the halves still reach down to the bottom of
            // the wheels while their sides ignore wheels that stick out.
            lo.y = all.min.y;
            body.SetMinMax(lo, hi);
            return body;
        }
        /// <summary>Names of wheel and brake parts, left out of the body box.</summary>
        private static bool Wheel(string n)
        {
            // Case is ignored; tire, tyre, rotor, spoke and caliper match anywhere in the name,
            // while rim, wheel and hub match only at the start, so "Wheel_FL" counts but
            // "SteeringWheel" and "Trim" do not.
            n = n.ToLowerInvariant();
            return n.Contains("tire") || n.Contains("tyre") || n.StartsWith("rim") ||
                   n.Contains("rotor") || n.Contains("spoke") || n.Contains("caliper") ||
                   n.StartsWith("wheel") || n.StartsWith("hub");
        }

        /// <summary>The box's six faces in body space: n·p + d = 0.</summary>
        private static void BoxPlanes(Bounds b, List<Vector4> into)
        {
            // Each normal points out of the box and each offset puts its face at zero, so for the
            // +x face a point is inside while p.x - hi.x <= 0.
            Vector3 lo = b.min, hi = b.max;
            into.Add(new Vector4(1f, 0f, 0f, -hi.x));
            into.Add(new Vector4(-1f, 0f, 0f, lo.x));
            into.Add(new Vector4(0f, 1f, 0f, -hi.y));
            into.Add(new Vector4(0f, -1f, 0f, lo.y));
            into.Add(new Vector4(0f, 0f, 1f, -hi.z));
            into.Add(new Vector4(0f, 0f, -1f, lo.z));
        }

        /// <summary>
        /// _pts holds the hull corners of one Make call; _hull holds the sampled outline from
        /// Outline.
        /// </summary>
        private static readonly List<Vector3> _pts = new List<Vector3>(64), _hull = new List<Vector3>(1600);
        /// <summary>
        /// Build the exact convex body of <paramref name="planes"/> (the
        /// template box and/or one slice plane, all body-space) under
        /// <paramref name="half"/>, attach its visible mesh and a convex
        /// collider, and return its VOLUME.
        /// </summary>
        private static float Make(GameObject half, List<Vector4> planes)
        {
            // Every corner of a convex body is where three of its planes meet and that lies within
            // all the others, so each triple is intersected and checked against every plane; seven
            // planes give 35 triples.
            const float eps = 1e-4f;
            _pts.Clear();
            int n = planes.Count;
            for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
            for (int k = j + 1; k < n; k++)
            {
                if (!Meet(planes[i], planes[j], planes[k], out Vector3 q)) continue;
                bool inside = true;
                for (int m = 0; m < n && inside; m++) if (Dot(planes[m], q) > eps) inside = false;
                if (!inside) continue;
                // Corners closer than 1e-4 merge, as three or more planes meeting at one box
                // corner would otherwise add it several times.
                bool dup = false; foreach (Vector3 e in _pts) if ((e - q).sqrMagnitude < 1e-8f) { dup = true; break; }
                if (!dup) _pts.Add(q);
            }
            // A convex body needs at least four corners to have volume.
            if (_pts.Count < 4) return 0f;   // numerical sliver — count it as nothing

            List<Vector3> v = new List<Vector3>(_pts.Count * 4);
            List<int> t = new List<int>(_pts.Count * 6);
            // The corner average lies inside the convex body, so it serves as the apex of the
            // volume tetrahedra below.
            Vector3 ctr = Vector3.zero;
            foreach (Vector3 p in _pts) ctr += p;
            ctr /= _pts.Count;
            float vol = 0f;
            List<Vector3> ring = new List<Vector3>(16);
            foreach (Vector4 f in planes)
            {
                ring.Clear();
                // A plane touching fewer than three corners only grazes an edge or a corner and
                // adds no face.
                foreach (Vector3 p in _pts) if (Mathf.Abs(Dot(f, p)) < 1e-3f) ring.Add(p);
                if (ring.Count < 3) continue;               // a non-contributing plane
                Vector3 normal = new Vector3(f.x, f.y, f.z);
                Vector3 c = Vector3.zero;
                foreach (Vector3 p in ring) c += p;
                c /= ring.Count;
                // u and w are an in-plane basis; Vector3.up is avoided for near-vertical normals,
                // where the cross product would be close to zero.
                Vector3 u = Vector3.Cross(normal,
                    Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                Vector3 w = Vector3.Cross(normal, u);
                // Sorting by angle around the face centre puts the corners of the convex face in
                // order around its edge, so a fan from ring[0] covers it.
                ring.Sort((p, q) =>
                    Mathf.Atan2(Vector3.Dot(p - c, w), Vector3.Dot(p - c, u))
                        .CompareTo(Mathf.Atan2(Vector3.Dot(q - c, w), Vector3.Dot(q - c, u))));
                int b = v.Count;
                foreach (Vector3 p in ring) v.Add(p);
                for (int i = 1; i + 1 < ring.Count; i++)
                {
                    Vector3 p0 = ring[0], p1 = ring[i], p2 = ring[i + 1];
                    // Winding is flipped where needed so each triangle's normal agrees with the
                    // plane's outward normal.
                    bool flip = Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), normal) < 0f;
                    t.Add(b); t.Add(flip ? b + i + 1 : b + i); t.Add(flip ? b + i : b + i + 1);
                    // Each fan triangle with the centre point forms a tetrahedron of volume
                    // |triple product| / 6; the sum over all faces is the body's volume.
                    vol += Mathf.Abs(Vector3.Dot(p0 - ctr, Vector3.Cross(p1 - ctr, p2 - ctr))) / 6f;
                }
            }
            // Fewer than 12 indices is under four triangles, too few to close a solid.
            if (t.Count < 12 || vol < 1e-5f) return 0f;

            Mesh mesh = new Mesh { name = "Slice body" };
            // The returned volume is always the plane hull's, even when the collider is built from
            // the sampled outline.
            bool tried = Outline(half, planes, _hull);
            // The half's own clipped outline when it has one, else the planar hull.
            if (tried)
            {
                mesh.SetVertices(_hull);
                // Points are grouped in consecutive threes; Outline pads the list to a multiple of
                // three.
                int[] ti = new int[_hull.Count / 3 * 3];
                for (int i = 0; i < ti.Length; i++) ti[i] = i;
                mesh.SetTriangles(ti, 0);
            }
            else
            {
                mesh.SetVertices(v);
                mesh.SetTriangles(t, 0);
            }
            mesh.RecalculateBounds();
            MeshCollider mc = half.AddComponent<MeshCollider>();
            mc.convex = true;                                // the body is convex by the loop above
            mc.sharedMesh = mesh;
            mc.sharedMaterial = Slick;
            // The collider mesh is a new Mesh held by no MeshFilter, so OwnBody destroys it with
            // the half.
            half.AddComponent<OwnBody>().mesh = mesh;    // its own prism — destroyed with the half
            return vol;
        }

        /// <summary>
        /// Target sample count for Outline; the vertex stride is chosen to land near it.
        /// </summary>
        public static int HullPoints = 1200;
        private static readonly List<Vector3> _vs = new List<Vector3>(8192);
        private static readonly List<MeshFilter> _mfs = new List<MeshFilter>(256);
        /// <summary>An even sample of the half's own mesh vertices, clipped to
        /// the planes and taken as whole triangles. False when there are too
        /// few points or the outline is flat.</summary>
        private static bool Outline(GameObject half, List<Vector4> planes, List<Vector3> into)
        {
            into.Clear();
            half.GetComponentsInChildren<MeshFilter>(false, _mfs);
            int all = 0;
            for (int k = 0; k < _mfs.Count; k++)
            {
                Mesh mesh = _mfs[k].sharedMesh;
                // Meshes with a SwingAnatomy.Piece component are left out of both the count and
                // the sampling, so the stride matches the vertices actually walked.
                if (mesh != null && mesh.isReadable && _mfs[k].GetComponent<SwingAnatomy.Piece>() == null)
                    all += mesh.vertexCount;
            }
            if (all < 8) { _mfs.Clear(); return false; }
            // With 30000 vertices and HullPoints 1200 the stride is 25, so every 25th vertex is
            // kept; seen runs across all meshes, so the sampling stays even between them.
            int stride = Mathf.Max(1, all / HullPoints);
            Matrix4x4 w2l = half.transform.worldToLocalMatrix;
            int seen = 0;
            for (int k = 0; k < _mfs.Count; k++)
            {
                MeshFilter mf = _mfs[k];
                Mesh mesh = mf.sharedMesh;
                if (mesh == null || !mesh.isReadable) continue;
                if (mf.GetComponent<SwingAnatomy.Piece>() != null) continue;
                Matrix4x4 toHalf = w2l * mf.transform.localToWorldMatrix;
                _vs.Clear(); mesh.GetVertices(_vs);
                for (int i = 0; i < _vs.Count; i++, seen++)
                {
                    if (seen % stride != 0) continue;
                    Vector3 p = toHalf.MultiplyPoint3x4(_vs[i]);
                    // kept only if no plane has it further out than 0.03
                    bool inside = true;
                    for (int m = 0; m < planes.Count && inside; m++)
                    {
                        float dp = Dot(planes[m], p);
                        // Points up to 0.03 outside a plane are still kept, since mesh vertices
                        // may lie a little outside the measured box or past the gap.
                        if (dp > 0.03f) inside = false;                      // outside this plane: not ours
                        else if (dp > -0.0005f)                              // on the plane: pull it just under
                            p -= new Vector3(planes[m].x, planes[m].y, planes[m].z) * (dp + 0.0005f);
                    }
                    if (inside) into.Add(p);
                }
            }
            _mfs.Clear(); _vs.Clear();
            if (into.Count < 12) return false;             // too few
            // A flat outline falls back to the hull.
            Bounds b = new Bounds(into[0], Vector3.zero);
            foreach (Vector3 p in into) b.Encapsulate(p);
            // A sample whose box is under 0.03 on any side is too thin for a convex collider, so
            // the plane hull is used instead.
            if (Mathf.Min(b.size.x, Mathf.Min(b.size.y, b.size.z)) < 0.03f) return false;
            while (into.Count % 3 != 0) into.Add(into[into.Count - 1]);   // whole triangles (a degenerate is free)
            return true;
        }

        /// <summary>
        /// Set by Drawn: names of the meshes that set each side of the last measured box.
        /// </summary>
        public static string LastBoxWho = "";
        /// <summary>Whether the cut lies on one of the piece's existing planes.</summary>
        public static bool Again(Transform root, Vector3 point, Vector3 normal)
        {
            SlicePiece sp = root != null ? root.GetComponent<SlicePiece>() : null;
            if (sp == null) return false;
            // The cut is taken into the piece's own frame, where its planes are stored.
            Vector3 n = root.InverseTransformDirection(normal).normalized;
            float d = -Vector3.Dot(n, root.InverseTransformPoint(point));
            foreach (Vector4 q in sp.planes)
            {
                float pdiff = Vector3.Dot(new Vector3(q.x, q.y, q.z), n);
                // Only planes whose normal is parallel or antiparallel to the cut, with |cos| of
                // at least 0.998, can match.
                if (Mathf.Abs(pdiff) < 0.998f) continue;
                // For an antiparallel plane the cut's offset is negated before comparing; a match
                // within 0.03 also covers the Gap and kerf offsets Bodies added.
                if (Mathf.Abs(q.w - Mathf.Sign(pdiff) * d) < 0.03f) return true;
            }
            return false;
        }

        private static void Finish(GameObject half, List<Vector4> planes,
            float kg, Vector3 velocity)
        {
            // Make returns without adding a collider when its hull is degenerate; a box from the
            // half's meshes then stands in, with each side at least 0.04.
            if (half.GetComponent<Collider>() == null)       // safety: never untouchable
            {
                Bounds b = Drawn(half.transform, half.transform);
                BoxCollider bc = half.AddComponent<BoxCollider>();
                bc.center = b.center;
                bc.size = Vector3.Max(b.size, Vector3.one * 0.04f);   // no zero-size BoxCollider
            }
            Rigidbody rb = half.AddComponent<Rigidbody>();
            rb.mass = kg;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // A sleep threshold of zero keeps the new half awake; SlicePiece puts back the global
            // threshold after AwakeSeconds.
            rb.maxDepenetrationVelocity = Unstick; rb.sleepThreshold = 0f;
            rb.linearVelocity = velocity;
            SlicePiece sp = half.AddComponent<SlicePiece>();
            sp.planes.AddRange(planes);
            sp.kg = kg;
            Bounds bx = half.GetComponent<Collider>().bounds;
            // Smallest is the shortest side of the collider's world-space bounds.
            sp.Smallest = Mathf.Min(bx.size.x, Mathf.Min(bx.size.y, bx.size.z));
        }

        /// <summary>
        /// Signed distance of p from the plane when its normal is unit length, positive outside.
        /// </summary>
        private static float Dot(Vector4 pl, Vector3 p) => pl.x * p.x + pl.y * p.y + pl.z * p.z + pl.w;

        /// <summary>Intersection of three planes, or false when two are parallel.</summary>
        private static bool Meet(Vector4 a, Vector4 b, Vector4 c, out Vector3 p)
        {
            p = Vector3.zero;
            Vector3 na = new Vector3(a.x, a.y, a.z), nb = new Vector3(b.x, b.y, b.z), nc = new Vector3(c.x, c.y, c.z);
            Vector3 cr = Vector3.Cross(nb, nc);
            float det = Vector3.Dot(na, cr);
            // The determinant is the triple product of the normals, which is near zero both when
            // two are parallel and when all three lie in one plane; either way there is no single
            // point.
            if (Mathf.Abs(det) < 1e-6f) return false;
            // Solves all three plane equations n·p = -w at once, the cross-product form of
            // Cramer's rule.
            p = (-a.w * cr - b.w * Vector3.Cross(nc, na) - c.w * Vector3.Cross(na, nb)) / det;
            return true;
        }

        /// <summary>Sparks and cinders along the cut line, and leaks of fire
        /// where the cut crossed parts.</summary>
        public static void Fx(List<Vector3> cutLine, Vector3 normal)
        {
            int n = cutLine.Count;
            if (n > 0)
            {
                // The step is about a fourteenth of the line, at least 2, with the low bit cleared
                // so it is even; 100 points give a step of 6 and sparks at 0, 6 ... 96.
                int mark = Mathf.Max(2, n / 14) & ~1;
                for (int i = 0; i < n; i += mark)
                {
                    SwingFx.LaserHit(cutLine[i], normal, SwingSfx.Surface.Car, true, 1f, 0.1f);
                    // Cinders go on every third spark position, which for a step of 6 is points 0,
                    // 18, 36 and so on.
                    if ((i / mark) % 3 == 0) SwingCinders.Burst(cutLine[i], 3, 4f, 0.015f, 0.05f);
                }
            }
            // One fire leak per point in SwingAnatomySection.CrossedAt; the first gets 1.4 when a
            // tank was crossed, and every other gets 0.4.
            for (int i = 0; i < SwingAnatomySection.CrossedAt.Count; i++)
                SwingFire.Leak(SwingAnatomySection.CrossedAt[i],
                    SwingAnatomySection.Crossed.Contains(SwingAnatomy.Kind.Tank) && i == 0 ? 1.4f : 0.4f);
        }

        /// <summary>THE PIECE: one half of a materialized cut — its planes,
        /// mass and smallest size. It dents where it lands hard, and is slick
        /// while on another piece, grippy once clear.</summary>
        public sealed class SlicePiece : MonoBehaviour
        {
            /// <summary>
            /// Filled by Finish: the half's mass, the shortest side of its collider bounds, and the
            /// planes that bound it in its own frame.
            /// </summary>
            public float kg, Smallest;
            public readonly List<Vector4> planes = new List<Vector4>(10);
            float _crumpledAt = -9f;                       // landing debounce
            readonly HashSet<Mesh> _own = new HashSet<Mesh>();  // meshes already cloned — once per piece
            bool _slick = true;              // slick material currently on this piece
            /// <summary>
            /// _born tracks the keep-awake period and becomes 0 once it is over; _made marks the
            /// first physics step and drives the first second of slickness.
            /// </summary>
            float _born = -1f, _made = -1f;
            int _onPiece;                    // contacts with another cut piece right now
            Collider _col;                   // cached — FixedUpdate stays free of a type search
            float _clear;                    // seconds on no piece
            static readonly List<MeshFilter> _mfs = new List<MeshFilter>(64);
            void OnEnable() { All.Add(this); }
            void OnDisable() { All.Remove(this); }
            /// <summary>Counts contacts with other cut pieces; a piece on
            /// another piece stays slick.</summary>
            void OnCollisionEnter(Collision c)
            {
                // Any collider under another SlicePiece counts as a contact with a piece.
                if (c.collider != null && c.collider.GetComponentInParent<SlicePiece>() != null) _onPiece++;
                Landed(c);
            }
            void Landed(Collision c)
            {
                // Hits within 0.33 s of the last dent are ignored, so one landing that starts
                // several collisions dents once.
                if (c == null || c.contactCount == 0 || Time.time - _crumpledAt < 0.33f) return;
                float ms = c.relativeVelocity.magnitude;
                if (ms < CrumpleSpeed) return;
                _crumpledAt = Time.time;
                // Dent depth grows with impact speed above CrumpleSpeed and is capped at
                // CrumpleMost: at 10 m/s it is 4 × 0.025 + 0.02 = 0.12, with a radius of 0.35 +
                // 0.3 = 0.65; at 20 m/s it is capped at 0.22.
                float give = Mathf.Min(CrumpleMost, (ms - CrumpleSpeed) * CrumplePerMs + 0.02f);
                Vector3 cp = Vector3.zero;
                int n = Mathf.Min(c.contactCount, 8);
                for (int i = 0; i < n; i++) cp += c.GetContact(i).point;
                cp /= n;
                Rigidbody rb = GetComponent<Rigidbody>();
                // The dent direction is the first contact normal turned to point from the average
                // contact toward the centre of mass, so vertices are pushed into the body.
                Vector3 push = (rb != null ? rb.worldCenterOfMass : transform.position) - cp;
                Vector3 dir = c.GetContact(0).normal;
                if (Vector3.Dot(dir, push) < 0f) dir = -dir;
                float rad = 0.35f + give * 2.5f;
                GetComponentsInChildren<MeshFilter>(false, _mfs);
                for (int k = 0; k < _mfs.Count; k++)
                {
                    MeshFilter mf = _mfs[k];
                    Mesh mesh = mf != null ? mf.sharedMesh : null;
                    MeshRenderer mr = mf != null ? mf.GetComponent<MeshRenderer>() : null;
                    if (mesh == null || mr == null || !mr.enabled || !mesh.isReadable) continue;
                    // Only meshes whose bounds come within the dent radius of the contact are
                    // touched.
                    if (mr.bounds.SqrDistance(cp) > rad * rad) continue;
                    // A shared mesh is cloned before its first dent so other objects using it stay
                    // unchanged; _own holds the clones, so a later dent edits the clone in place.
                    if (!_own.Contains(mesh))
                    {
                        Mesh clone = Instantiate(mesh);
                        clone.name = mesh.name + " (crumpled)";
                        clone.MarkDynamic();
                        mf.sharedMesh = clone;
                        mf.gameObject.AddComponent<OwnCrumple>().mesh = clone;
                        _own.Add(clone);
                        mesh = clone;
                    }
                    Matrix4x4 w2l = mf.transform.worldToLocalMatrix;
                    Vector3 lp = w2l.MultiplyPoint3x4(cp);
                    Vector3 ld = w2l.MultiplyVector(dir);
                    float lm = ld.magnitude;
                    if (lm < 1e-6f) continue;
                    ld /= lm;
                    // Radius and depth are scaled by how the transform stretches the dent
                    // direction, keeping them in local units.
                    float lr = rad * lm, lg = give * lm;
                    Vector3[] vs = mesh.vertices;
                    bool moved = false;
                    for (int i = 0; i < vs.Length; i++)
                    {
                        float d = (vs[i] - lp).magnitude;
                        if (d >= lr) continue;
                        float t = 1f - d / lr;
                        // Smoothstep falloff: full depth at the contact, none at the radius;
                        // halfway out the weight is 0.5.
                        t = t * t * (3f - 2f * t);
                        // Uneven dent: a sine of the point itself.
                        float iz = Mathf.Sin(vs[i].x * 37.1f + vs[i].y * 53.7f + vs[i].z * 21.3f) * 0.25f;
                        // The sine of the vertex position varies the depth by up to 25% either
                        // way, so neighbouring vertices sink unevenly.
                        vs[i] += ld * (lg * t * (1f + iz));
                        moved = true;
                    }
                    if (!moved) continue;
                    mesh.vertices = vs;
                    // Only the visible meshes are changed; the collider keeps its shape.
                    mesh.RecalculateNormals();
                    mesh.RecalculateBounds();
                }
                _mfs.Clear();
            }
            void OnCollisionExit(Collision c)
            {
                // Clamped at zero so an exit without a counted enter cannot make the count
                // negative.
                if (c.collider != null && c.collider.GetComponentInParent<SlicePiece>() != null) _onPiece = Mathf.Max(0, _onPiece - 1);
            }
            void FixedUpdate()
            {
                if (_made < 0f) _made = Time.time;
                if (_born < 0f) _born = Time.time;
                else if (_born > 0f && Time.time - _born > AwakeSeconds) { _born = 0f; Rigidbody rb0 = GetComponent<Rigidbody>(); if (rb0 != null) rb0.sleepThreshold = Physics.sleepThreshold; }
                _clear = _onPiece > 0 ? 0f : _clear + Time.fixedDeltaTime;
                // A piece stays slick while on another piece, for 0.4 s after leaving one, and for
                // its first second; otherwise it gets Grip.
                bool want = _onPiece > 0 || _clear < 0.4f || Time.time - _made < 1f;
                // The material is swapped only when the wanted state changes; _slick starts true,
                // matching the Slick material Make assigns.
                if (want == _slick) return;
                if (_col == null) _col = GetComponent<Collider>();
                if (_col == null) return;
                _slick = want;
                _col.sharedMaterial = want ? Slick : Grip;
            }
        }

        /// <summary>A crumpled mesh is private to its one half.</summary>
        sealed class OwnCrumple : MonoBehaviour
        {
            public Mesh mesh;
            /// <summary>
            /// Destroys the dented clone with its owner, since no other object holds it.
            /// </summary>
            void OnDestroy() { if (mesh != null) Object.Destroy(mesh); }
        }

        /// <summary>The body's hull dies with it.</summary>
        sealed class OwnBody : MonoBehaviour
        {
            public Mesh mesh;
            /// <summary>
            /// Destroys the collider mesh Make built when the half is destroyed.
            /// </summary>
            void OnDestroy() { if (mesh != null) Object.Destroy(mesh); }
        }
    }
}
