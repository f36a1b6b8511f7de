// Stand-in for the Unity engine (not Unity): the Physics query and settings class, answered from the live colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Scene queries over the registered colliders. Rays are exact against boxes, spheres,
    /// capsules and mesh triangles. Approximations: a sphere cast tests the centre ray against
    /// each shape grown by the radius (boxes keep square corners, meshes shift each triangle
    /// along its normal); a capsule cast is a set of sphere casts along the capsule's segment;
    /// boxes meet capsules and meshes as sets of spheres or triangle separating axes.
    /// Shapes that already contain the cast's start are not reported.
    /// </summary>
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        internal const int AllLayersMask = -1;

        private static Vector3 s_Gravity = new Vector3(0f, -9.81f, 0f);
        private static float s_SleepThreshold = 0.005f;
        internal static bool queriesHitTriggers = true;
        internal static float bounceThreshold = 2f;

        private static readonly List<Collider> s_Candidates = new List<Collider>();
        private static readonly List<RaycastHit> s_Hits = new List<RaycastHit>();
        private static readonly List<Collider> s_Found = new List<Collider>();

        public static Vector3 gravity
        {
            get => s_Gravity;
            set => s_Gravity = value;
        }

        public static float sleepThreshold
        {
            get => s_SleepThreshold;
            set => s_SleepThreshold = value;
        }

        // ---- Rays -------------------------------------------------------------------------

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit hit;
            return Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out hit);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        }

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit hit;
            return Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out hit);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            return s_Hits.ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            return CopyHits(results);
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit hit;
            return Linecast(start, end, out hit, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Cast(start, d, 0f, StandInGeom.Len(d), layerMask, queryTriggerInteraction, out hitInfo);
        }

        // ---- Sphere and capsule casts -------------------------------------------------------

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, Math.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            CastAll(origin, direction, Math.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction);
            return CopyHits(results);
        }

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            CapsuleCastAll(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = default(RaycastHit);
            if (s_Hits.Count == 0)
            {
                return false;
            }
            hitInfo = s_Hits[0];
            return true;
        }

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            CapsuleCastAll(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            return CopyHits(results);
        }

        // ---- Overlaps -----------------------------------------------------------------------

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapSpheres(Single(position, radius), layerMask, queryTriggerInteraction, true) > 0;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapSpheres(StandInPhysicsWorld.CapsuleSpheres(start, end, radius), layerMask, queryTriggerInteraction, true) > 0;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default(Quaternion), int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapBoxCore(center, halfExtents, orientation, layerMask, queryTriggerInteraction, true) > 0;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayersMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            OverlapSpheres(Single(position, radius), layerMask, queryTriggerInteraction, false);
            return s_Found.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayersMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            OverlapSpheres(Single(position, radius), layerMask, queryTriggerInteraction, false);
            return CopyFound(results);
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayersMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            OverlapSpheres(StandInPhysicsWorld.CapsuleSpheres(point0, point1, radius), layerMask, queryTriggerInteraction, false);
            return CopyFound(results);
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default(Quaternion), int layerMask = AllLayersMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            OverlapBoxCore(center, halfExtents, orientation, layerMask, queryTriggerInteraction, false);
            return s_Found.ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default(Quaternion), int layerMask = AllLayersMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            OverlapBoxCore(center, halfExtents, orientation, layerMask, queryTriggerInteraction, false);
            return CopyFound(results);
        }

        // ---- Pairs, layers, sync ------------------------------------------------------------

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null)
            {
                return;
            }
            StandInPhysicsWorld.IgnorePair(collider1, collider2, ignore);
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            return StandInPhysicsWorld.LayersIgnored(layer1, layer2);
        }

        /// <summary>Re-reads every collider's transform for the queries that follow.</summary>
        public static void SyncTransforms()
        {
            StandInPhysicsWorld.SyncAll();
        }

        /// <summary>Whether two colliders placed at the given poses overlap, and the shortest push of the first out of the second.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (colliderA == null || colliderB == null)
            {
                return false;
            }
            StandInPhysicsWorld.Flush();
            Vector3 pa = colliderA.sPos;
            Quaternion qa = colliderA.sRot;
            Vector3 sa = colliderA.sScale;
            Vector3 pb = colliderB.sPos;
            Quaternion qb = colliderB.sRot;
            Vector3 sb = colliderB.sScale;
            bool liveA = colliderA.sLive;
            bool liveB = colliderB.sLive;
            Vector3 minA = colliderA.sMin;
            Vector3 maxA = colliderA.sMax;
            Vector3 minB = colliderB.sMin;
            Vector3 maxB = colliderB.sMax;
            Vector3 scaleA = colliderA.transform.lossyScale;
            Vector3 scaleB = colliderB.transform.lossyScale;
            colliderA.StandInShape(positionA, Norm(rotationA), scaleA);
            colliderB.StandInShape(positionB, Norm(rotationB), scaleB);
            Vector3 n;
            float depth;
            bool hit = StandInPhysicsWorld.Penetrate(colliderA, colliderB, out n, out depth) && depth > 0f;
            colliderA.sPos = pa;
            colliderA.sRot = qa;
            colliderA.sScale = sa;
            colliderB.sPos = pb;
            colliderB.sRot = qb;
            colliderB.sScale = sb;
            if (liveA)
            {
                colliderA.StandInShape(pa, qa, sa);
            }
            if (liveB)
            {
                colliderB.StandInShape(pb, qb, sb);
            }
            colliderA.sMin = minA;
            colliderA.sMax = maxA;
            colliderB.sMin = minB;
            colliderB.sMax = maxB;
            if (!hit)
            {
                return false;
            }
            direction = n;
            distance = depth;
            return true;
        }

        // ---- Implementation ----------------------------------------------------------------

        private static Quaternion Norm(Quaternion q)
        {
            // default(Quaternion) means "no rotation" for the optional orientation arguments.
            if (q.x == 0f && q.y == 0f && q.z == 0f && q.w == 0f)
            {
                return Quaternion.identity;
            }
            return q;
        }

        private static bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q, out RaycastHit best)
        {
            best = default(RaycastHit);
            Vector3 d = StandInGeom.Norm(direction);
            if (StandInGeom.Sqr(d) == 0f || maxDistance < 0f || float.IsNaN(origin.x + origin.y + origin.z))
            {
                return false;
            }
            return StandInPhysicsWorld.RayQuery(origin, d, maxDistance, radius, layerMask, StandInPhysicsWorld.HitsTriggers(q), null, out best);
        }

        private static void CastAll(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            s_Hits.Clear();
            Vector3 d = StandInGeom.Norm(direction);
            if (StandInGeom.Sqr(d) == 0f || maxDistance < 0f || float.IsNaN(origin.x + origin.y + origin.z))
            {
                return;
            }
            RaycastHit best;
            StandInPhysicsWorld.RayQuery(origin, d, maxDistance, radius, layerMask, StandInPhysicsWorld.HitsTriggers(q), s_Hits, out best);
            s_Hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        }

        /// <summary>Capsule cast approximated by sphere casts from points along the capsule's segment; nearest hit per collider.</summary>
        private static void CapsuleCastAll(Vector3 p1, Vector3 p2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            List<Vector4> spheres = new List<Vector4>(StandInPhysicsWorld.CapsuleSpheres(p1, p2, Math.Max(radius, 1e-4f)));
            Dictionary<Collider, RaycastHit> nearest = new Dictionary<Collider, RaycastHit>();
            for (int i = 0; i < spheres.Count; i++)
            {
                Vector3 o = new Vector3(spheres[i].x, spheres[i].y, spheres[i].z);
                CastAll(o, direction, Math.Max(0f, radius), maxDistance, layerMask, q);
                for (int k = 0; k < s_Hits.Count; k++)
                {
                    RaycastHit h = s_Hits[k];
                    RaycastHit old;
                    if (!nearest.TryGetValue(h.collider, out old) || h.distance < old.distance)
                    {
                        nearest[h.collider] = h;
                    }
                }
            }
            s_Hits.Clear();
            s_Hits.AddRange(nearest.Values);
            s_Hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        }

        private static int CopyHits(RaycastHit[] results)
        {
            if (results == null)
            {
                return 0;
            }
            int n = Math.Min(results.Length, s_Hits.Count);
            for (int i = 0; i < n; i++)
            {
                results[i] = s_Hits[i];
            }
            return n;
        }

        private static int CopyFound(Collider[] results)
        {
            if (results == null)
            {
                return 0;
            }
            int n = Math.Min(results.Length, s_Found.Count);
            for (int i = 0; i < n; i++)
            {
                results[i] = s_Found[i];
            }
            return n;
        }

        private static readonly List<Vector4> s_One = new List<Vector4>();

        private static List<Vector4> Single(Vector3 p, float r)
        {
            s_One.Clear();
            s_One.Add(new Vector4(p.x, p.y, p.z, r));
            return s_One;
        }

        /// <summary>Colliders touching any of the spheres (x,y,z = centre, w = radius).</summary>
        private static int OverlapSpheres(List<Vector4> spheres, int layerMask, QueryTriggerInteraction q, bool firstOnly)
        {
            s_Found.Clear();
            if (spheres.Count == 0)
            {
                return 0;
            }
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 max = -min;
            for (int i = 0; i < spheres.Count; i++)
            {
                Vector4 s = spheres[i];
                Vector3 c = new Vector3(s.x, s.y, s.z);
                Vector3 e = new Vector3(s.w, s.w, s.w);
                min = StandInGeom.Min(min, c - e);
                max = StandInGeom.Max(max, c + e);
            }
            bool triggers = StandInPhysicsWorld.HitsTriggers(q);
            StandInPhysicsWorld.Gather(min, max, s_Candidates);
            for (int i = 0; i < s_Candidates.Count; i++)
            {
                Collider c = s_Candidates[i];
                if (!StandInPhysicsWorld.Passes(c, layerMask, triggers))
                {
                    continue;
                }
                bool touch = false;
                for (int k = 0; k < spheres.Count && !touch; k++)
                {
                    Vector4 s = spheres[k];
                    Vector3 n;
                    float depth;
                    touch = c.StandInSphere(new Vector3(s.x, s.y, s.z), s.w, out n, out depth) && depth >= 0f;
                }
                if (touch)
                {
                    s_Found.Add(c);
                    if (firstOnly)
                    {
                        break;
                    }
                }
            }
            return s_Found.Count;
        }

        private static int OverlapBoxCore(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction q, bool firstOnly)
        {
            s_Found.Clear();
            StandInObb box = new StandInObb(center, Norm(orientation), halfExtents);
            Vector3 min;
            Vector3 max;
            box.WorldBounds(out min, out max);
            bool triggers = StandInPhysicsWorld.HitsTriggers(q);
            StandInPhysicsWorld.Gather(min, max, s_Candidates);
            for (int i = 0; i < s_Candidates.Count; i++)
            {
                Collider c = s_Candidates[i];
                if (!StandInPhysicsWorld.Passes(c, layerMask, triggers))
                {
                    continue;
                }
                Vector3 n;
                float depth;
                if (c.StandInBox(box, out n, out depth) && depth >= 0f)
                {
                    s_Found.Add(c);
                    if (firstOnly)
                    {
                        break;
                    }
                }
            }
            return s_Found.Count;
        }
    }
}
