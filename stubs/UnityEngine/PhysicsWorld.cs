// Stand-in for the Unity engine (not Unity): the registry of colliders and bodies, the coarse grid, and the simple physics step.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Live colliders and rigidbodies. World shapes are cached per collider and put in a coarse
    /// grid over X/Z; the cache is refreshed at each physics step and at Physics.SyncTransforms,
    /// and colliders that changed (added, enabled, resized) are re-read before the next query.
    /// </summary>
    internal static class StandInPhysicsWorld
    {
        private const float CellSize = 16f;
        private const int MaxCellsPerCollider = 256;

        private static readonly List<Collider> s_All = new List<Collider>();
        private static readonly List<Collider> s_Dirty = new List<Collider>();
        private static readonly List<Collider> s_Big = new List<Collider>();
        private static readonly Dictionary<long, List<Collider>> s_Cells = new Dictionary<long, List<Collider>>();
        internal static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        private static readonly HashSet<long> s_IgnoredPairs = new HashSet<long>();
        private static readonly bool[] s_IgnoredLayers = new bool[32 * 32];
        private static Vector3 s_GridMin;
        private static Vector3 s_GridMax;
        private static bool s_GridAny;
        private static int s_Stamp;

        internal static readonly List<int> TriBuffer = new List<int>();

        public static void Add(Collider c)
        {
            if (c.sIndex >= 0)
            {
                return;
            }
            c.sIndex = s_All.Count;
            s_All.Add(c);
            MarkDirty(c);
        }

        public static void Remove(Collider c)
        {
            int i = c.sIndex;
            if (i < 0)
            {
                return;
            }
            int last = s_All.Count - 1;
            s_All[i] = s_All[last];
            s_All[i].sIndex = i;
            s_All.RemoveAt(last);
            c.sIndex = -1;
            c.sLive = false;
            GridRemove(c);
        }

        public static void AddBody(Rigidbody rb)
        {
            if (!s_Bodies.Contains(rb))
            {
                s_Bodies.Add(rb);
            }
            MarkBodyMoved(rb);
        }

        public static void RemoveBody(Rigidbody rb)
        {
            s_Bodies.Remove(rb);
            MarkBodyMoved(rb);
        }

        public static void MarkDirty(Collider c)
        {
            if (!c.sDirty)
            {
                c.sDirty = true;
                s_Dirty.Add(c);
            }
        }

        /// <summary>Colliders under a body are re-read before the next query.</summary>
        public static void MarkBodyMoved(Rigidbody rb)
        {
            GameObject go = rb.gameObject;
            if (go == null)
            {
                return;
            }
            Collider[] cols = go.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++)
            {
                MarkDirty(cols[i]);
            }
        }

        /// <summary>Re-reads the colliders marked dirty (added, switched, resized, body changed).</summary>
        public static void Flush()
        {
            if (s_Dirty.Count == 0)
            {
                return;
            }
            Collider[] list = s_Dirty.ToArray();
            s_Dirty.Clear();
            for (int i = 0; i < list.Length; i++)
            {
                Collider c = list[i];
                c.sDirty = false;
                if (c.sIndex < 0)
                {
                    continue;
                }
                c.StandInRefresh();
                GridPlace(c);
            }
        }

        /// <summary>Brings one collider's cache and grid place up to date with its transform.</summary>
        public static void Sync(Collider c)
        {
            if (c.sDirty)
            {
                c.StandInRefresh();
            }
            else if (!c.StandInSync())
            {
                return;
            }
            if (c.sIndex >= 0)
            {
                GridPlace(c);
            }
        }

        /// <summary>Re-reads every collider from its transform (shapes are recomputed only for those that moved).</summary>
        public static void SyncAll()
        {
            Flush();
            for (int i = 0; i < s_All.Count; i++)
            {
                Collider c = s_All[i];
                if (c.StandInSync())
                {
                    GridPlace(c);
                }
            }
        }

        private static long Key(int x, int z)
        {
            return ((long)x << 32) ^ (uint)z;
        }

        private static int CellOf(float v)
        {
            double c = Math.Floor(v / CellSize);
            return c < -1e9 ? -1000000000 : (c > 1e9 ? 1000000000 : (int)c);
        }

        private static void GridRemove(Collider c)
        {
            if (!c.sInGrid)
            {
                return;
            }
            c.sInGrid = false;
            if (c.gx0 > c.gx1)
            {
                s_Big.Remove(c);
                return;
            }
            for (int x = c.gx0; x <= c.gx1; x++)
            {
                for (int z = c.gz0; z <= c.gz1; z++)
                {
                    List<Collider> l;
                    if (s_Cells.TryGetValue(Key(x, z), out l))
                    {
                        l.Remove(c);
                    }
                }
            }
        }

        /// <summary>Puts a collider in the cells its bounds cover (or in the always-tested list when it is huge).</summary>
        private static void GridPlace(Collider c)
        {
            if (!c.sLive || c.sIndex < 0)
            {
                GridRemove(c);
                return;
            }
            s_GridMin = s_GridAny ? StandInGeom.Min(s_GridMin, c.sMin) : c.sMin;
            s_GridMax = s_GridAny ? StandInGeom.Max(s_GridMax, c.sMax) : c.sMax;
            s_GridAny = true;
            int x0 = CellOf(c.sMin.x);
            int x1 = CellOf(c.sMax.x);
            int z0 = CellOf(c.sMin.z);
            int z1 = CellOf(c.sMax.z);
            bool big = (long)(x1 - x0 + 1) * (z1 - z0 + 1) > MaxCellsPerCollider;
            if (big)
            {
                x0 = 1;
                x1 = 0;
                z0 = 1;
                z1 = 0;
            }
            if (c.sInGrid && c.gx0 == x0 && c.gx1 == x1 && c.gz0 == z0 && c.gz1 == z1)
            {
                return;
            }
            GridRemove(c);
            c.sInGrid = true;
            c.gx0 = x0;
            c.gx1 = x1;
            c.gz0 = z0;
            c.gz1 = z1;
            if (big)
            {
                s_Big.Add(c);
                return;
            }
            for (int x = x0; x <= x1; x++)
            {
                for (int z = z0; z <= z1; z++)
                {
                    long k = Key(x, z);
                    List<Collider> l;
                    if (!s_Cells.TryGetValue(k, out l))
                    {
                        l = new List<Collider>(4);
                        s_Cells.Add(k, l);
                    }
                    l.Add(c);
                }
            }
        }

        private static void Take(Collider c, Vector3 min, Vector3 max, List<Collider> into)
        {
            if (c.sStamp == s_Stamp || c.sIndex < 0 || !c.sLive)
            {
                return;
            }
            c.sStamp = s_Stamp;
            if (StandInGeom.AabbOverlap(min, max, c.sMin, c.sMax))
            {
                into.Add(c);
            }
        }

        /// <summary>Colliders whose cached bounds meet a world box.</summary>
        public static void Gather(Vector3 min, Vector3 max, List<Collider> into)
        {
            Flush();
            into.Clear();
            s_Stamp++;
            long cells = (long)(CellOf(max.x) - CellOf(min.x) + 1) * (CellOf(max.z) - CellOf(min.z) + 1);
            if (cells > 4096 || float.IsNaN(min.x + max.x + min.z + max.z))
            {
                for (int i = 0; i < s_All.Count; i++)
                {
                    Take(s_All[i], min, max, into);
                }
                return;
            }
            int x0 = CellOf(min.x);
            int x1 = CellOf(max.x);
            int z0 = CellOf(min.z);
            int z1 = CellOf(max.z);
            for (int x = x0; x <= x1; x++)
            {
                for (int z = z0; z <= z1; z++)
                {
                    List<Collider> l;
                    if (s_Cells.TryGetValue(Key(x, z), out l))
                    {
                        for (int i = 0; i < l.Count; i++)
                        {
                            Take(l[i], min, max, into);
                        }
                    }
                }
            }
            for (int i = 0; i < s_Big.Count; i++)
            {
                Take(s_Big[i], min, max, into);
            }
        }

        // ---- Ray walk ----------------------------------------------------------------------

        private static Vector3 r_O;
        private static Vector3 r_D;
        private static float r_R;
        private static int r_Mask;
        private static bool r_Triggers;
        private static bool r_All;
        private static float r_Limit;
        private static bool r_Any;
        private static RaycastHit r_Best;
        private static List<RaycastHit> r_Hits;

        /// <summary>
        /// Casts a ray (radius 0) or a sphere (radius &gt; 0, see Physics for the approximation) through
        /// the grid cell by cell, nearest cells first; a single cast stops once the best hit lies
        /// before the cells still ahead.
        /// </summary>
        public static bool RayQuery(Vector3 o, Vector3 d, float maxDistance, float radius, int mask, bool triggers, List<RaycastHit> all, out RaycastHit best)
        {
            Flush();
            s_Stamp++;
            r_O = o;
            r_D = d;
            r_R = radius;
            r_Mask = mask;
            r_Triggers = triggers;
            r_All = all != null;
            r_Hits = all;
            r_Any = false;
            r_Best = default(RaycastHit);
            r_Limit = maxDistance;
            for (int i = 0; i < s_Big.Count; i++)
            {
                TestRay(s_Big[i]);
            }
            float len = maxDistance;
            if (!s_GridAny)
            {
                len = -1f;
            }
            else
            {
                Vector3 e = new Vector3(radius, radius, radius);
                float t0;
                float t1;
                int axis;
                float sign;
                if (!StandInGeom.RayAabb(o, d, s_GridMin - e, s_GridMax + e, out t0, out t1, out axis, out sign) || t0 > len)
                {
                    len = -1f;
                }
                else
                {
                    len = Math.Min(len, t1);
                }
            }
            if (len >= 0f)
            {
                WalkCells(o, d, len, radius);
            }
            best = r_Best;
            r_Hits = null;
            return r_Any;
        }

        private static void WalkCells(Vector3 o, Vector3 d, float len, float radius)
        {
            int k = radius > 0f ? (int)Math.Ceiling(radius / CellSize) : 0;
            int cx = CellOf(o.x);
            int cz = CellOf(o.z);
            int sx = d.x > 0f ? 1 : (d.x < 0f ? -1 : 0);
            int sz = d.z > 0f ? 1 : (d.z < 0f ? -1 : 0);
            float tMaxX = sx != 0 ? ((cx + (sx > 0 ? 1 : 0)) * CellSize - o.x) / d.x : float.PositiveInfinity;
            float tMaxZ = sz != 0 ? ((cz + (sz > 0 ? 1 : 0)) * CellSize - o.z) / d.z : float.PositiveInfinity;
            float tDX = sx != 0 ? CellSize / Math.Abs(d.x) : float.PositiveInfinity;
            float tDZ = sz != 0 ? CellSize / Math.Abs(d.z) : float.PositiveInfinity;
            for (int guard = 0; guard < 1000000; guard++)
            {
                VisitCells(cx, cz, k);
                float exit = Math.Min(tMaxX, tMaxZ);
                if (exit > len || (!r_All && r_Any && r_Best.distance <= exit))
                {
                    return;
                }
                if (Math.Abs(tMaxX - tMaxZ) <= 1e-5f * Math.Max(1f, exit))
                {
                    // Through a corner: also look at both side cells.
                    VisitCells(cx + sx, cz, k);
                    VisitCells(cx, cz + sz, k);
                    cx += sx;
                    cz += sz;
                    tMaxX += tDX;
                    tMaxZ += tDZ;
                }
                else if (tMaxX < tMaxZ)
                {
                    cx += sx;
                    tMaxX += tDX;
                }
                else
                {
                    cz += sz;
                    tMaxZ += tDZ;
                }
            }
        }

        private static void VisitCells(int cx, int cz, int k)
        {
            for (int x = cx - k; x <= cx + k; x++)
            {
                for (int z = cz - k; z <= cz + k; z++)
                {
                    List<Collider> l;
                    if (s_Cells.TryGetValue(Key(x, z), out l))
                    {
                        for (int i = 0; i < l.Count; i++)
                        {
                            TestRay(l[i]);
                        }
                    }
                }
            }
        }

        private static void TestRay(Collider c)
        {
            if (c.sStamp == s_Stamp || c.sIndex < 0 || !c.sLive)
            {
                return;
            }
            c.sStamp = s_Stamp;
            float limit = r_All || !r_Any ? r_Limit : r_Best.distance;
            Vector3 e = new Vector3(r_R, r_R, r_R);
            float t0;
            float t1;
            int axis;
            float sign;
            if (!StandInGeom.RayAabb(r_O, r_D, c.sMin - e, c.sMax + e, out t0, out t1, out axis, out sign) || t0 > limit)
            {
                return;
            }
            if (!Passes(c, r_Mask, r_Triggers))
            {
                return;
            }
            float t;
            Vector3 n;
            RaycastHit h = default(RaycastHit);
            h.m_Collider = c;
            float depth;
            if (r_All && r_R > 0f && c.StandInSphere(r_O, r_R, out n, out depth))
            {
                // Multi-hit sphere casts report shapes the sphere already touches at its start: distance 0, no point, normal against the sweep.
                h.m_Normal = -r_D;
            }
            else
            {
                if (!c.StandInRay(r_O, r_D, limit, r_R, out t, out n) || t > limit)
                {
                    return;
                }
                h.m_Distance = t;
                h.m_Normal = n;
                h.m_Point = r_O + r_D * t - n * r_R;
            }
            t = h.m_Distance;
            if (r_All)
            {
                r_Hits.Add(h);
            }
            if (!r_Any || t < r_Best.distance)
            {
                r_Best = h;
                r_Any = true;
            }
        }

        public static bool HitsTriggers(QueryTriggerInteraction q)
        {
            return q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && Physics.queriesHitTriggers);
        }

        public static bool Passes(Collider c, int layerMask, bool triggers)
        {
            if (!c.sLive || (layerMask & (1 << c.sLayer)) == 0 || (!triggers && c.isTrigger))
            {
                return false;
            }
            // Switched off or deactivated since the last sync: no longer in the scene.
            GameObject go = c.gameObject;
            return c.enabled && go != null && go.activeInHierarchy;
        }

        private static long PairKey(int a, int b)
        {
            if (a > b)
            {
                int t = a;
                a = b;
                b = t;
            }
            return ((long)a << 32) ^ (uint)b;
        }

        public static void IgnorePair(Collider a, Collider b, bool ignore)
        {
            long k = PairKey(a.GetInstanceID(), b.GetInstanceID());
            if (ignore)
            {
                s_IgnoredPairs.Add(k);
            }
            else
            {
                s_IgnoredPairs.Remove(k);
            }
        }

        public static bool PairIgnored(Collider a, Collider b)
        {
            return s_IgnoredPairs.Count > 0 && s_IgnoredPairs.Contains(PairKey(a.GetInstanceID(), b.GetInstanceID()));
        }

        public static bool LayersIgnored(int a, int b)
        {
            if (a < 0 || a > 31 || b < 0 || b > 31)
            {
                return false;
            }
            return s_IgnoredLayers[a * 32 + b];
        }

        /// <summary>Number of spheres used to cover a segment of the given radius.</summary>
        public static int SegmentSamples(Vector3 a, Vector3 b, float radius)
        {
            float len = StandInGeom.Len(b - a);
            if (len < 1e-6f)
            {
                return 0;
            }
            return Math.Min(64, Math.Max(1, (int)Math.Ceiling(len / Math.Max(radius * 0.5f, 1e-3f))));
        }

        private static readonly List<Vector4> s_Spheres = new List<Vector4>();

        public static List<Vector4> CapsuleSpheres(Vector3 a, Vector3 b, float radius)
        {
            s_Spheres.Clear();
            int n = SegmentSamples(a, b, radius);
            for (int i = 0; i <= n; i++)
            {
                Vector3 p = n == 0 ? a : Vector3.Lerp(a, b, (float)i / n);
                s_Spheres.Add(new Vector4(p.x, p.y, p.z, radius));
            }
            return s_Spheres;
        }

        /// <summary>A box covered by spheres as wide as its thinnest side (corners are rounded off).</summary>
        public static List<Vector4> BoxSpheres(StandInObb box)
        {
            s_Spheres.Clear();
            float r = Math.Max(1e-4f, Math.Min(box.h.x, Math.Min(box.h.y, box.h.z)));
            int nx = Math.Min(8, (int)Math.Ceiling((box.h.x - r) / r));
            int ny = Math.Min(8, (int)Math.Ceiling((box.h.y - r) / r));
            int nz = Math.Min(8, (int)Math.Ceiling((box.h.z - r) / r));
            for (int x = -nx; x <= nx; x++)
            {
                for (int y = -ny; y <= ny; y++)
                {
                    for (int z = -nz; z <= nz; z++)
                    {
                        Vector3 l = new Vector3(
                            nx == 0 ? 0f : (box.h.x - r) * x / nx,
                            ny == 0 ? 0f : (box.h.y - r) * y / ny,
                            nz == 0 ? 0f : (box.h.z - r) * z / nz);
                        Vector3 p = box.ToWorld(l);
                        s_Spheres.Add(new Vector4(p.x, p.y, p.z, r));
                    }
                }
            }
            return s_Spheres;
        }

        /// <summary>How far collider a sits inside b, from the cached shapes; normal pushes a out of b.</summary>
        public static bool Penetrate(Collider a, Collider b, out Vector3 normal, out float depth)
        {
            normal = Vector3.zero;
            depth = 0f;
            BoxCollider box = a as BoxCollider;
            if (box != null)
            {
                return b.StandInBox(box.sBox, out normal, out depth);
            }
            SphereCollider sphere = a as SphereCollider;
            if (sphere != null)
            {
                return b.StandInSphere(sphere.sCenter, sphere.sRadius, out normal, out depth);
            }
            CapsuleCollider cap = a as CapsuleCollider;
            if (cap != null)
            {
                List<Vector4> spheres = new List<Vector4>(CapsuleSpheres(cap.sA, cap.sB, cap.sRadius));
                return b.StandInSpheres(spheres, out normal, out depth);
            }
            if (a is MeshCollider && !(b is MeshCollider))
            {
                bool hit = Penetrate(b, a, out normal, out depth);
                normal = -normal;
                return hit;
            }
            return false;
        }

        // ---- The physics step --------------------------------------------------------------

        private struct Pair
        {
            public Collider a;
            public Collider b;
            public bool trigger;
            public Vector3 point;
            public Vector3 normal;
            public Vector3 relative;
        }

        private static Dictionary<long, Pair> s_Pairs = new Dictionary<long, Pair>();
        private static Dictionary<long, Pair> s_NewPairs = new Dictionary<long, Pair>();
        private static readonly List<Collider> s_Near = new List<Collider>();
        private static readonly Dictionary<Rigidbody, List<Collider>> s_BodyColliders = new Dictionary<Rigidbody, List<Collider>>();
        private static readonly List<KeyValuePair<string, Pair>> s_Messages = new List<KeyValuePair<string, Pair>>();

        private static bool BodyLive(Rigidbody rb)
        {
            return rb != null && rb.gameObject != null && rb.gameObject.activeInHierarchy;
        }

        public static void Step(float dt)
        {
            if (dt <= 0f)
            {
                return;
            }
            Vector3 g = Physics.gravity;
            Rigidbody[] bodies = s_Bodies.ToArray();
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody rb = bodies[i];
                if (!BodyLive(rb))
                {
                    continue;
                }
                Transform t = rb.transform;
                if (rb.sHasMove)
                {
                    rb.sHasMove = false;
                    t.position = rb.sMovePos;
                }
                if (rb.sHasTurn)
                {
                    rb.sHasTurn = false;
                    t.rotation = rb.sMoveRot;
                }
                if (rb.isKinematic || rb.IsSleeping())
                {
                    continue;
                }
                Vector3 v = rb.linearVelocity;
                if (rb.useGravity)
                {
                    v += g * dt;
                }
                v *= 1f / (1f + Math.Max(0f, rb.linearDamping) * dt);
                Vector3 w = rb.angularVelocity * (1f / (1f + Math.Max(0f, rb.angularDamping) * dt));
                RigidbodyConstraints k = rb.constraints;
                if ((k & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
                if ((k & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
                if ((k & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
                if ((k & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
                if ((k & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
                if ((k & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
                rb.linearVelocity = v;
                rb.angularVelocity = w;
                if (StandInGeom.Sqr(v) > 0f)
                {
                    // Neither interpolation nor collisionDetectionMode is read: a body jumps a
                    // whole step and can pass through thin colliders, where Unity would
                    // interpolate its transform or sweep it when asked to.
                    t.position = t.position + v * dt;
                }
                float speed = StandInGeom.Len(w);
                if (speed > 1e-6f)
                {
                    t.rotation = Quaternion.AngleAxis(speed * dt * (180f / (float)Math.PI), w / speed) * t.rotation;
                }
            }
            SyncAll();
            Contacts(dt);
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody rb = bodies[i];
                if (!BodyLive(rb) || rb.isKinematic)
                {
                    continue;
                }
                if (rb.IsSleeping())
                {
                    continue;
                }
                // Sleep after a short still spell, like the engine's energy threshold.
                if (StandInGeom.Sqr(rb.linearVelocity) + StandInGeom.Sqr(rb.angularVelocity) < rb.sleepThreshold * 2f)
                {
                    if (++rb.sQuietSteps > 30)
                    {
                        rb.Sleep();
                    }
                }
                else
                {
                    rb.sQuietSteps = 0;
                }
            }
            Messages();
        }

        private static void Contacts(float dt)
        {
            foreach (List<Collider> l in s_BodyColliders.Values)
            {
                l.Clear();
            }
            for (int i = 0; i < s_All.Count; i++)
            {
                Collider c = s_All[i];
                if (!c.sLive || c.sBody == null)
                {
                    continue;
                }
                List<Collider> l;
                if (!s_BodyColliders.TryGetValue(c.sBody, out l))
                {
                    l = new List<Collider>();
                    s_BodyColliders.Add(c.sBody, l);
                }
                l.Add(c);
            }
            s_NewPairs.Clear();
            Rigidbody[] bodies = s_Bodies.ToArray();
            for (int bi = 0; bi < bodies.Length; bi++)
            {
                Rigidbody rb = bodies[bi];
                List<Collider> mine;
                if (!BodyLive(rb) || !s_BodyColliders.TryGetValue(rb, out mine) || mine.Count == 0)
                {
                    continue;
                }
                int rbId = rb.GetInstanceID();
                for (int ci = 0; ci < mine.Count; ci++)
                {
                    Collider a = mine[ci];
                    if (!a.sLive)
                    {
                        continue;
                    }
                    Gather(a.sMin, a.sMax, s_Near);
                    Collider[] near = s_Near.ToArray();
                    for (int ni = 0; ni < near.Length; ni++)
                    {
                        Collider b = near[ni];
                        Rigidbody other = b.sBody;
                        if (other == rb || !b.sLive)
                        {
                            continue;
                        }
                        // Each body pair is handled once, from the body with the lower id.
                        if (other != null && BodyLive(other) && other.GetInstanceID() < rbId && s_BodyColliders.ContainsKey(other))
                        {
                            continue;
                        }
                        bool trigger = a.isTrigger || b.isTrigger;
                        bool dynA = !rb.isKinematic;
                        bool dynB = other != null && !other.isKinematic;
                        if (!trigger && (!dynA && !dynB))
                        {
                            continue;
                        }
                        if (!trigger && (!rb.detectCollisions || (other != null && !other.detectCollisions)))
                        {
                            continue;
                        }
                        if (PairIgnored(a, b) || LayersIgnored(a.sLayer, b.sLayer) || (rb.excludeLayers.value & (1 << b.sLayer)) != 0)
                        {
                            continue;
                        }
                        Vector3 n;
                        float depth;
                        if (!Penetrate(a, b, out n, out depth) || depth < 0f)
                        {
                            continue;
                        }
                        Vector3 va = dynA ? rb.linearVelocity : Vector3.zero;
                        Vector3 vb = dynB ? other.linearVelocity : Vector3.zero;
                        Pair p = new Pair { a = a, b = b, trigger = trigger, normal = n, relative = va - vb };
                        bool inside;
                        // Each collider pair gets one contact point, the point on b nearest the
                        // centre of a's bounds; Unity reports the whole contact manifold, often
                        // several points.
                        p.point = b.StandInClosest((a.sMin + a.sMax) * 0.5f, out inside);
                        s_NewPairs[PairKey(a.GetInstanceID(), b.GetInstanceID())] = p;
                        if (!trigger)
                        {
                            Resolve(rb, dynA, other, dynB, a, b, n, depth, dt);
                        }
                    }
                }
            }
            // Enter / Stay / Exit against the previous step.
            s_Messages.Clear();
            foreach (KeyValuePair<long, Pair> kv in s_NewPairs)
            {
                bool was = s_Pairs.ContainsKey(kv.Key);
                Pair p = kv.Value;
                string what = p.trigger ? (was ? "OnTriggerStay" : "OnTriggerEnter") : (was ? "OnCollisionStay" : "OnCollisionEnter");
                s_Messages.Add(new KeyValuePair<string, Pair>(what, p));
            }
            foreach (KeyValuePair<long, Pair> kv in s_Pairs)
            {
                if (!s_NewPairs.ContainsKey(kv.Key))
                {
                    Pair p = kv.Value;
                    p.point = Vector3.zero;
                    s_Messages.Add(new KeyValuePair<string, Pair>(p.trigger ? "OnTriggerExit" : "OnCollisionExit", p));
                }
            }
            Dictionary<long, Pair> swap = s_Pairs;
            s_Pairs = s_NewPairs;
            s_NewPairs = swap;
        }

        private static float Combine(PhysicsMaterialCombine mode, float a, float b)
        {
            switch (mode)
            {
                case PhysicsMaterialCombine.Minimum:
                    return Math.Min(a, b);
                case PhysicsMaterialCombine.Maximum:
                    return Math.Max(a, b);
                case PhysicsMaterialCombine.Multiply:
                    return a * b;
                default:
                    return (a + b) * 0.5f;
            }
        }

        private static PhysicsMaterialCombine Mode(PhysicsMaterialCombine a, PhysicsMaterialCombine b)
        {
            // The larger enum value wins, so with Multiply on one side and Minimum on the other,
            // Minimum is used here; Unity ranks Multiply above Minimum.
            return (PhysicsMaterialCombine)Math.Max((int)a, (int)b);
        }

        /// <summary>Pushes the bodies apart and removes the closing speed (with bounce and friction from the materials).</summary>
        private static void Resolve(Rigidbody ra, bool dynA, Rigidbody rb, bool dynB, Collider a, Collider b, Vector3 n, float depth, float dt)
        {
            float invA = dynA ? 1f / ra.mass : 0f;
            float invB = dynB ? 1f / rb.mass : 0f;
            float inv = invA + invB;
            if (inv <= 0f)
            {
                return;
            }
            float limit = Math.Min(ra.maxDepenetrationVelocity, dynB ? rb.maxDepenetrationVelocity : float.MaxValue) * dt;
            float push = Math.Min(depth, limit);
            if (push > 0f)
            {
                if (dynA)
                {
                    ra.transform.position = ra.transform.position + n * (push * invA / inv);
                    RefreshBody(ra);
                }
                if (dynB)
                {
                    rb.transform.position = rb.transform.position - n * (push * invB / inv);
                    RefreshBody(rb);
                }
            }
            Vector3 va = dynA ? ra.linearVelocity : Vector3.zero;
            Vector3 vb = dynB ? rb.linearVelocity : Vector3.zero;
            Vector3 rel = va - vb;
            float vn = Vector3.Dot(rel, n);
            if (vn >= 0f)
            {
                return;
            }
            PhysicsMaterial ma = a.sharedMaterial;
            PhysicsMaterial mb = b.sharedMaterial;
            float bounceA = ma != null ? ma.bounciness : 0f;
            float bounceB = mb != null ? mb.bounciness : 0f;
            // Only dynamicFriction is used, even for bodies at rest; Unity applies staticFriction
            // to surfaces that are not sliding.
            float fricA = ma != null ? ma.dynamicFriction : 0.6f;
            float fricB = mb != null ? mb.dynamicFriction : 0.6f;
            PhysicsMaterialCombine bm = Mode(ma != null ? ma.bounceCombine : PhysicsMaterialCombine.Average, mb != null ? mb.bounceCombine : PhysicsMaterialCombine.Average);
            PhysicsMaterialCombine fm = Mode(ma != null ? ma.frictionCombine : PhysicsMaterialCombine.Average, mb != null ? mb.frictionCombine : PhysicsMaterialCombine.Average);
            float e = -vn > Physics.bounceThreshold ? Combine(bm, bounceA, bounceB) : 0f;
            float mu = Combine(fm, fricA, fricB);
            float j = -(1f + e) * vn / inv;
            Vector3 vt = rel - n * vn;
            float vtLen = StandInGeom.Len(vt);
            Vector3 impulse = n * j;
            if (vtLen > 1e-6f)
            {
                float jt = Math.Min(vtLen / inv, mu * j);
                impulse -= vt * (jt / vtLen);
            }
            if (dynA)
            {
                ra.linearVelocity = va + impulse * invA;
                // Contacts change spin here only through this friction damping; Unity's solver
                // also turns bodies from off-centre contacts.
                ra.angularVelocity = ra.angularVelocity * (1f / (1f + mu * dt * 4f));
            }
            if (dynB)
            {
                rb.linearVelocity = vb - impulse * invB;
            }
        }

        private static void RefreshBody(Rigidbody rb)
        {
            List<Collider> l;
            if (s_BodyColliders.TryGetValue(rb, out l))
            {
                for (int i = 0; i < l.Count; i++)
                {
                    Sync(l[i]);
                }
            }
        }

        private static void Messages()
        {
            if (s_Messages.Count == 0)
            {
                return;
            }
            KeyValuePair<string, Pair>[] list = s_Messages.ToArray();
            s_Messages.Clear();
            for (int i = 0; i < list.Length; i++)
            {
                string what = list[i].Key;
                Pair p = list[i].Value;
                if (p.a == null || p.b == null)
                {
                    continue;
                }
                if (p.trigger)
                {
                    SendBoth(p.a, what, p.b);
                    SendBoth(p.b, what, p.a);
                }
                else
                {
                    bool exit = what == "OnCollisionExit";
                    SendBoth(p.a, what, MakeCollision(p.b, p.a, p.point, p.normal, p.relative, exit));
                    SendBoth(p.b, what, MakeCollision(p.a, p.b, p.point, -p.normal, -p.relative, exit));
                }
            }
        }

        private static Collision MakeCollision(Collider other, Collider self, Vector3 point, Vector3 normal, Vector3 relative, bool exit)
        {
            Collision c = new Collision();
            c.m_Collider = other;
            c.m_RelativeVelocity = relative;
            if (!exit)
            {
                c.m_Contacts = new[] { new ContactPoint { m_Point = point, m_Normal = normal, m_This = self, m_Other = other } };
            }
            return c;
        }

        /// <summary>The message goes to the collider's GameObject and, when different, to its body's.</summary>
        private static void SendBoth(Collider c, string what, object arg)
        {
            GameObject go = c.gameObject;
            if (go == null)
            {
                return;
            }
            MonoBehaviour.StandInSend(go, what, arg);
            Rigidbody rb = c.sBody;
            if (rb != null && rb.gameObject != null && rb.gameObject != go)
            {
                MonoBehaviour.StandInSend(rb.gameObject, what, arg);
            }
        }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>Called by the player loop after each FixedUpdate round.</summary>
    public static class PhysicsPass
    {
        public static void Step(float dt)
        {
            StandInPhysicsWorld.Step(dt);
        }
    }
}
