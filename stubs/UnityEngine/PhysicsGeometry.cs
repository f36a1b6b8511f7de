// Stand-in for the Unity engine (not Unity): geometry helpers for the stand-in physics queries.
using System;

namespace UnityEngine
{
    /// <summary>An oriented box in world space: centre, three unit axes and half extents.</summary>
    internal struct StandInObb
    {
        public Vector3 c;
        public Vector3 ax;
        public Vector3 ay;
        public Vector3 az;
        public Vector3 h;

        public StandInObb(Vector3 center, Quaternion rotation, Vector3 half)
        {
            c = center;
            ax = rotation * new Vector3(1f, 0f, 0f);
            ay = rotation * new Vector3(0f, 1f, 0f);
            az = rotation * new Vector3(0f, 0f, 1f);
            h = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z));
        }

        public Vector3 Axis(int i)
        {
            return i == 0 ? ax : (i == 1 ? ay : az);
        }

        public float Half(int i)
        {
            return i == 0 ? h.x : (i == 1 ? h.y : h.z);
        }

        public Vector3 ToLocal(Vector3 p)
        {
            Vector3 d = p - c;
            return new Vector3(Vector3.Dot(d, ax), Vector3.Dot(d, ay), Vector3.Dot(d, az));
        }

        public Vector3 DirToLocal(Vector3 d)
        {
            return new Vector3(Vector3.Dot(d, ax), Vector3.Dot(d, ay), Vector3.Dot(d, az));
        }

        public Vector3 ToWorld(Vector3 l)
        {
            return c + ax * l.x + ay * l.y + az * l.z;
        }

        /// <summary>Half-size of the box projected on a unit axis.</summary>
        public float Radius(Vector3 axis)
        {
            return h.x * Math.Abs(Vector3.Dot(ax, axis)) + h.y * Math.Abs(Vector3.Dot(ay, axis)) + h.z * Math.Abs(Vector3.Dot(az, axis));
        }

        public void WorldBounds(out Vector3 min, out Vector3 max)
        {
            Vector3 e = new Vector3(
                h.x * Math.Abs(ax.x) + h.y * Math.Abs(ay.x) + h.z * Math.Abs(az.x),
                h.x * Math.Abs(ax.y) + h.y * Math.Abs(ay.y) + h.z * Math.Abs(az.y),
                h.x * Math.Abs(ax.z) + h.y * Math.Abs(ay.z) + h.z * Math.Abs(az.z));
            min = c - e;
            max = c + e;
        }

        public Vector3 Closest(Vector3 p, out bool inside)
        {
            Vector3 l = ToLocal(p);
            Vector3 q = new Vector3(Clamp(l.x, h.x), Clamp(l.y, h.y), Clamp(l.z, h.z));
            inside = q.x == l.x && q.y == l.y && q.z == l.z;
            return ToWorld(q);
        }

        static float Clamp(float v, float e)
        {
            return v < -e ? -e : (v > e ? e : v);
        }
    }

    internal static class StandInGeom
    {
        public static float Sqr(Vector3 v)
        {
            return v.x * v.x + v.y * v.y + v.z * v.z;
        }

        public static float Len(Vector3 v)
        {
            return (float)Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
        }

        public static Vector3 Norm(Vector3 v)
        {
            float l = Len(v);
            // A vector shorter than 1e-12 gives zero here, while Unity's Vector3.normalized
            // already gives zero below a length of 1e-5. So a vector with a length between those
            // two comes back from this helper as a unit vector where Unity would give zero.
            return l > 1e-12f ? v / l : Vector3.zero;
        }

        public static Vector3 Min(Vector3 a, Vector3 b)
        {
            return new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        }

        public static Vector3 Max(Vector3 a, Vector3 b)
        {
            return new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        }

        public static float MaxAbs(Vector3 v)
        {
            return Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));
        }

        public static bool AabbOverlap(Vector3 amin, Vector3 amax, Vector3 bmin, Vector3 bmax)
        {
            return amin.x <= bmax.x && amax.x >= bmin.x && amin.y <= bmax.y && amax.y >= bmin.y && amin.z <= bmax.z && amax.z >= bmin.z;
        }

        /// <summary>Slab test of a ray against an axis-aligned box; gives entry/exit parameters and the entry axis.</summary>
        public static bool RayAabb(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float tEnter, out float tExit, out int axis, out float sign)
        {
            tEnter = float.NegativeInfinity;
            tExit = float.PositiveInfinity;
            axis = 0;
            sign = -1f;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : (i == 1 ? o.y : o.z);
                float di = i == 0 ? d.x : (i == 1 ? d.y : d.z);
                float lo = i == 0 ? min.x : (i == 1 ? min.y : min.z);
                float hi = i == 0 ? max.x : (i == 1 ? max.y : max.z);
                if (Math.Abs(di) < 1e-12f)
                {
                    if (oi < lo || oi > hi)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (lo - oi) / di;
                float t2 = (hi - oi) / di;
                float s = -1f;
                if (t1 > t2)
                {
                    float tmp = t1;
                    t1 = t2;
                    t2 = tmp;
                    s = 1f;
                }
                if (t1 > tEnter)
                {
                    tEnter = t1;
                    axis = i;
                    sign = s;
                }
                if (t2 < tExit)
                {
                    tExit = t2;
                }
                if (tEnter > tExit)
                {
                    return false;
                }
            }
            return tExit >= 0f;
        }

        /// <summary>Ray against a sphere; only hits whose entry lies ahead of the origin (origin inside = no hit).</summary>
        public static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d);
            float cc = Sqr(m) - r * r;
            if (cc <= 0f)
            {
                return false;
            }
            if (b > 0f)
            {
                return false;
            }
            float disc = b * b - cc;
            if (disc < 0f)
            {
                return false;
            }
            t = -b - (float)Math.Sqrt(disc);
            return t >= 0f;
        }

        /// <summary>Ray against a capsule (segment a-b, radius r); origin inside = no hit.</summary>
        public static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Vector3 cp = ClosestOnSegment(a, b, o);
            if (Sqr(o - cp) <= r * r)
            {
                return false;
            }
            float best = float.PositiveInfinity;
            Vector3 ab = b - a;
            float abLen2 = Sqr(ab);
            if (abLen2 > 1e-12f)
            {
                // Infinite cylinder around the axis, then keep hits between the caps.
                Vector3 ao = o - a;
                float abd = Vector3.Dot(ab, d);
                float abao = Vector3.Dot(ab, ao);
                float qa = abLen2 - abd * abd;
                float qb = abLen2 * Vector3.Dot(ao, d) - abao * abd;
                float qc = abLen2 * Sqr(ao) - abao * abao - r * r * abLen2;
                if (Math.Abs(qa) > 1e-12f)
                {
                    float disc = qb * qb - qa * qc;
                    if (disc >= 0f)
                    {
                        float tc = (-qb - (float)Math.Sqrt(disc)) / qa;
                        float along = abao + tc * abd;
                        if (tc >= 0f && along >= 0f && along <= abLen2)
                        {
                            best = tc;
                            Vector3 p = o + d * tc;
                            normal = Norm(p - (a + ab * (along / abLen2)));
                        }
                    }
                }
            }
            float ts;
            if (RaySphere(o, d, a, r, out ts) && ts < best)
            {
                best = ts;
                normal = Norm(o + d * ts - a);
            }
            if (RaySphere(o, d, b, r, out ts) && ts < best)
            {
                best = ts;
                normal = Norm(o + d * ts - b);
            }
            if (float.IsPositiveInfinity(best))
            {
                return false;
            }
            t = best;
            return true;
        }

        /// <summary>Ray against an oriented box; origin inside = no hit.</summary>
        public static bool RayObb(Vector3 o, Vector3 d, StandInObb box, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Vector3 lo = box.ToLocal(o);
            Vector3 ld = box.DirToLocal(d);
            float tEnter;
            float tExit;
            int axis;
            float sign;
            if (!RayAabb(lo, ld, -box.h, box.h, out tEnter, out tExit, out axis, out sign))
            {
                return false;
            }
            if (tEnter < 0f)
            {
                return false;
            }
            t = tEnter;
            normal = box.Axis(axis) * sign;
            return true;
        }

        /// <summary>Möller–Trumbore ray/triangle test, both faces.</summary>
        public static bool RayTriangle(Vector3 o, Vector3 d, Vector3 v0, Vector3 v1, Vector3 v2, out float t)
        {
            return RayTriangle(o, d, v0, v1, v2, false, out t);
        }

        /// <summary>Möller–Trumbore ray/triangle test; with frontOnly, only faces wound clockwise as seen by the ray count.</summary>
        public static bool RayTriangle(Vector3 o, Vector3 d, Vector3 v0, Vector3 v1, Vector3 v2, bool frontOnly, out float t)
        {
            t = 0f;
            Vector3 e1 = v1 - v0;
            Vector3 e2 = v2 - v0;
            Vector3 p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-12f || (frontOnly && det < 0f))
            {
                return false;
            }
            float inv = 1f / det;
            Vector3 s = o - v0;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f)
            {
                return false;
            }
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0f || u + v > 1f)
            {
                return false;
            }
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }

        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l2 = Sqr(ab);
            if (l2 < 1e-12f)
            {
                return a;
            }
            float s = Vector3.Dot(p - a, ab) / l2;
            s = s < 0f ? 0f : (s > 1f ? 1f : s);
            return a + ab * s;
        }

        /// <summary>Closest point on triangle abc to p (Ericson's region test).</summary>
        public static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a;
            Vector3 ac = c - a;
            Vector3 ap = p - a;
            float d1 = Vector3.Dot(ab, ap);
            float d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f)
            {
                return a;
            }
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp);
            float d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3)
            {
                return b;
            }
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f)
            {
                return a + ab * (d1 / (d1 - d3));
            }
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp);
            float d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6)
            {
                return c;
            }
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f)
            {
                return a + ac * (d2 / (d2 - d6));
            }
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f)
            {
                return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            }
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        /// <summary>Separating-axis test of two oriented boxes; on overlap gives the push for box a (axis from b to a) and depth.</summary>
        public static bool ObbObb(StandInObb a, StandInObb b, out Vector3 normal, out float depth)
        {
            normal = Vector3.zero;
            depth = float.PositiveInfinity;
            Vector3 between = a.c - b.c;
            for (int i = 0; i < 15; i++)
            {
                Vector3 axis;
                if (i < 3)
                {
                    axis = a.Axis(i);
                }
                else if (i < 6)
                {
                    axis = b.Axis(i - 3);
                }
                else
                {
                    axis = Vector3.Cross(a.Axis((i - 6) / 3), b.Axis((i - 6) % 3));
                    float l = Len(axis);
                    if (l < 1e-5f)
                    {
                        continue;
                    }
                    axis /= l;
                }
                float dist = Vector3.Dot(between, axis);
                float over = a.Radius(axis) + b.Radius(axis) - Math.Abs(dist);
                if (over < 0f)
                {
                    return false;
                }
                if (over < depth)
                {
                    depth = over;
                    normal = dist >= 0f ? axis : -axis;
                }
            }
            return true;
        }

        /// <summary>Separating-axis test of an oriented box and a triangle; gives the push for the box and depth.</summary>
        public static bool ObbTriangle(StandInObb box, Vector3 v0, Vector3 v1, Vector3 v2, out Vector3 normal, out float depth)
        {
            normal = Vector3.zero;
            depth = float.PositiveInfinity;
            Vector3 e0 = v1 - v0;
            Vector3 e1 = v2 - v1;
            Vector3 e2 = v0 - v2;
            Vector3 fn = Vector3.Cross(e0, v2 - v0);
            for (int i = 0; i < 13; i++)
            {
                Vector3 axis;
                if (i < 3)
                {
                    axis = box.Axis(i);
                }
                else if (i == 3)
                {
                    axis = fn;
                }
                else
                {
                    Vector3 e = (i - 4) % 3 == 0 ? e0 : ((i - 4) % 3 == 1 ? e1 : e2);
                    axis = Vector3.Cross(box.Axis((i - 4) / 3), e);
                }
                float l = Len(axis);
                if (l < 1e-6f)
                {
                    continue;
                }
                axis /= l;
                float c = Vector3.Dot(box.c, axis);
                float r = box.Radius(axis);
                float p0 = Vector3.Dot(v0, axis);
                float p1 = Vector3.Dot(v1, axis);
                float p2 = Vector3.Dot(v2, axis);
                float tmin = Math.Min(p0, Math.Min(p1, p2));
                float tmax = Math.Max(p0, Math.Max(p1, p2));
                if (c - r > tmax || c + r < tmin)
                {
                    return false;
                }
                float pushUp = tmax - (c - r);
                float pushDown = (c + r) - tmin;
                if (pushUp < depth)
                {
                    depth = pushUp;
                    normal = axis;
                }
                if (pushDown < depth)
                {
                    depth = pushDown;
                    normal = -axis;
                }
            }
            return true;
        }
    }
}
