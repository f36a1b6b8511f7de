using System;
using System.Collections.Generic;
using Rendering = UnityEngine.Rendering;
using Random = UnityEngine.Random;
using Mathf = UnityEngine.Mathf;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Vector4 = UnityEngine.Vector4;
using Quaternion = UnityEngine.Quaternion;
using Matrix4x4 = UnityEngine.Matrix4x4;
using Color = UnityEngine.Color;
using Mesh = UnityEngine.Mesh;
using BoneWeight = UnityEngine.BoneWeight;
using Object = UnityEngine.Object;
using Shader = UnityEngine.Shader;
using QualitySettings = UnityEngine.QualitySettings;
using Material = UnityEngine.Material;
using RuntimeInitializeOnLoadMethodAttribute = UnityEngine.RuntimeInitializeOnLoadMethodAttribute;
using RuntimeInitializeLoadType = UnityEngine.RuntimeInitializeLoadType;

namespace Swing.UnityPort
{
/// <summary>
/// Signed-distance sculpting primitives for runtime character meshes. A body is a
/// field: ellipsoids, capsules, boxes and cut planes accumulate through a smooth
/// minimum, and lofted tubes, eggs and strands are emitted into a skinned mesh.
/// </summary>
public static class SwingSculpt
{
    public static int Misses;
    public const int FurShellCount = 8;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Fresh() { Misses = 0; }

    /// <summary>
    /// Bone weights for a point from capsule segments: inverse fourth power of the
    /// distance to each segment, scaled by the segment's k and softened by soft.
    /// </summary>
    public static W4 Weigh(Vector3 p, Seg[] segs, float soft)
    {
        var s = new W4();
        for (int i = 0; i < segs.Length; i++)
        {
            Seg sg = segs[i];
            Vector3 ab = sg.b - sg.a;
            // A degenerate segment (a == b) is treated as its point a, so there is no divide by
            // zero.
            float t = ab.sqrMagnitude > 1e-10f
                ? Mathf.Clamp01(Vector3.Dot(p - sg.a, ab) / ab.sqrMagnitude) : 0f;
            // Dividing by k stretches a segment's reach: larger k means a slower falloff. k is
            // floored at 0.05 so a tiny k cannot blow the weight up.
            float dist = (p - (sg.a + ab * t)).magnitude / Mathf.Max(0.05f, sg.k) + soft;
            // The inverse fourth power makes the nearest segment dominate quickly. With soft = 0,
            // distances of 0.1 and 0.2 give weights of 10000 and 625, a 16:1 ratio. soft keeps the
            // weight finite on the segment itself: there dist = soft.
            float wt = 1f / (dist * dist * dist * dist);
            s.Add(sg.bone, wt);
        }
        return s;
    }

    // ════════════════════════════════════════════════════════════════════════
    //  FUR SHELLS — tier-scaled. Furred materials carry 8 shell materials; the
    //  global _BigCatFurShells gate decides how many render, by quality tier.
    // ════════════════════════════════════════════════════════════════════════

    private static int _shellsSet = -1, _shellsLevel = -2;
    private static readonly int FurFarId = Shader.PropertyToID("_SwingFurFar");
    private static readonly int FurLongestId = Shader.PropertyToID("_FurLongest");
    private static readonly int ShellId = Shader.PropertyToID("_Shell");
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void FreshShells() { _shellsSet = -1; _shellsLevel = -2; PushFurFar(); }
    private static bool _furFar = true;
    /// <summary>Far relief on/off at runtime; pushed as a shader global.</summary>
    public static bool FurFar
    {
        get => _furFar;
        set { _furFar = value; PushFurFar(); }
    }
    public static float FurFarClumpPx = 3f, FurFarShellsAPixel = 2f, FurFarFirstAt = 0.75f;
    /// <summary>
    /// Pushes the relief values as globals, not per material.
    /// </summary>
    public static void PushFurFar()
    {
        // The vector holds, in order: x = on (1) or off (0), y = clump pixels, z = shells per
        // pixel, w = first-shell position.
        Shader.SetGlobalVector(FurFarId, new Vector4(
            _furFar ? 1f : 0f, FurFarClumpPx, FurFarShellsAPixel, FurFarFirstAt));
    }
    public static void FurShells()
    {
        int quality = QualitySettings.GetQualityLevel();
        // This skips the work while the quality level is unchanged. _shellsSet < 0 forces the
        // first call through.
        if (quality == _shellsLevel && _shellsSet >= 0) return;
        _shellsLevel = quality;
        int tier = QualitySettings.names.Length - 1 - quality;
        // tier counts down from the highest quality level. For example, with 5 levels, level 4
        // gives tier 0 and 8 shells, level 2 gives tier 2 and 4 shells, and level 0 gives tier 4
        // and none.
        int set = tier <= 0 ? 8 : tier == 1 ? 6 : tier == 2 ? 4 : tier == 3 ? 2 : 0;
        // Different levels can map to the same count. The global is only written when the count
        // actually changes.
        if (set == _shellsSet) return;
        _shellsSet = set;
        Shader.SetGlobalFloat("_BigCatFurShells", set);
    }


    /// <summary>
    /// Coat plus eight fur-shell material instances for ONE fur set, the coat at slot 0
    /// and shell n at slot n. One call per set, so adding a fur is just a bigger chain.
    /// </summary>
    /// <param name="mesh">The set's mesh; when given, the longest strand found in its
    /// UV0.z is stored on the fur material.</param>
    public static Material[] CoatAndShells(Material coat, Material fur, Mesh mesh = null)
    {
        if (mesh != null)
        {
            // Longest embedded strand, stored once per furred material.
            var attr = new List<Vector4>(mesh.vertexCount);
            mesh.GetUVs(0, attr);
            float longest = 0f;
            for (int i = 0; i < attr.Count; i++)
                if (attr[i].z > longest) longest = attr[i].z;
            // This is set on fur before the loop copies it, so every shell instance carries the
            // same longest value.
            fur.SetFloat(FurLongestId, longest);
        }
        var mats = new Material[9];
        mats[0] = coat;
        string furName = fur.name;
        for (int n = 0; n < 8; n++)
        {
            // Shell 1 reuses the passed fur material itself, renamed. Shells 2 to 8 are copies of
            // it. The caller's fur material is therefore changed in place.
            var m = n == 0 ? fur : new Material(fur);
            m.name = furName + " " + (n + 1);
            // _Shell runs from 1 to 8, matching the material slot index.
            m.SetFloat(ShellId, n + 1);
            mats[1 + n] = m;
        }
        return mats;
    }

    public static float Gauss(float x) { return Mathf.Exp(-x * x); }
    public static float Smooth(float a, float b, float x)
    {
        // Smoothstep between a and b, clamped to 0 below a and 1 above b.
        float t = Mathf.Clamp01((x - a) / (b - a)); return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Vertex lists under construction: position, normal, tangent (flow direction xyz,
    /// handedness w), UV0, UV2 with the position and part, UV3 with q, and the weights.
    /// </summary>
    public sealed class Builder
    {
        public readonly List<Vector3> v = new(12000), n = new(12000);
        public readonly List<Vector4> tan = new(12000), uv0 = new(12000), at = new(12000),
            q = new(12000);
        public readonly List<BoneWeight> w = new(12000);
        public readonly List<int> tri = new(64000);

        public Mesh Make(string name, Vector3[] bindPos, Quaternion[] bindRot)
        {
            var m = new Mesh { name = name };
            // UInt16 until the mesh crosses 65k verts.
            m.indexFormat = v.Count > 65000
                ? Rendering.IndexFormat.UInt32 : Rendering.IndexFormat.UInt16;
            m.SetVertices(v); m.SetNormals(n); m.SetTangents(tan);
            m.SetUVs(0, uv0); m.SetUVs(2, at); m.SetUVs(3, q);
            m.boneWeights = w.ToArray();
            var binds = new Matrix4x4[bindPos.Length];
            for (int i = 0; i < binds.Length; i++)
                binds[i] = Matrix4x4.TRS(bindPos[i], bindRot[i], Vector3.one).inverse;
            m.bindposes = binds;
            m.subMeshCount = 1;
            // Triangles go in without recomputing bounds here. RecalculateBounds follows once,
            // after them.
            m.SetTriangles(tri, 0, false);
            m.RecalculateBounds();
            return m;
        }
    }

    /// <summary>
    /// Up to four bone weights; when full, the smallest is replaced by a larger
    /// newcomer. Normalized and sorted descending on read.
    /// </summary>
    public struct W4
    {
        public int b0, b1, b2, b3;
        public float w0, w1, w2, w3;
        public void Add(int b, float w)
        {
            // A weight of zero or less marks a slot as free, so very small weights are dropped.
            // Without that they would occupy a slot and could pass the fullness test.
            if (w <= 1e-4f) return;
            // The same bone arriving again, for example from several segments, sums into its
            // existing slot instead of taking a second one.
            if (b == b0 && w0 > 0) { w0 += w; return; } if (b == b1 && w1 > 0) { w1 += w; return; }
            if (b == b2 && w2 > 0) { w2 += w; return; } if (b == b3 && w3 > 0) { w3 += w; return; }
            if (w0 <= 0) { b0 = b; w0 = w; return; } if (w1 <= 0) { b1 = b; w1 = w; return; }
            if (w2 <= 0) { b2 = b; w2 = w; return; } if (w3 <= 0) { b3 = b; w3 = w; return; }
            // Full: replace the smallest only when the newcomer beats it.
            float wmin = Mathf.Min(Mathf.Min(w0, w1), Mathf.Min(w2, w3));
            // Ties keep the incumbent. The first slot holding the minimum is the one replaced.
            if (w <= wmin) return;
            if (w0 == wmin) { b0 = b; w0 = w; } else if (w1 == wmin) { b1 = b; w1 = w; }
            else if (w2 == wmin) { b2 = b; w2 = w; } else { b3 = b; w3 = w; }
        }
        public void Scale(float k) { w0 *= k; w1 *= k; w2 *= k; w3 *= k; }
        public BoneWeight Done(int fallback)
        {
            float wsum = w0 + w1 + w2 + w3;
            // A vertex that received no usable weight is bound fully to the fallback bone, so no
            // vertex is left unskinned.
            if (wsum <= 1e-6f)
                return new BoneWeight { boneIndex0 = fallback, weight0 = 1f };
            Span<int> b = stackalloc int[] { b0, b1, b2, b3 };
            Span<float> wt = stackalloc float[]
                { w0 / wsum, w1 / wsum, w2 / wsum, w3 / wsum };
            // Four-element exchange sort, weights descending.
            for (int i = 0; i < 4; i++)
                for (int j = i + 1; j < 4; j++)
                    if (wt[j] > wt[i])
                    {
                        (wt[i], wt[j]) = (wt[j], wt[i]);
                        (b[i], b[j]) = (b[j], b[i]);
                    }
            return new BoneWeight
            {
                boneIndex0 = b[0], weight0 = wt[0],
                boneIndex1 = wt[1] > 0 ? b[1] : 0, weight1 = wt[1],
                boneIndex2 = wt[2] > 0 ? b[2] : 0, weight2 = wt[2],
                boneIndex3 = wt[3] > 0 ? b[3] : 0, weight3 = wt[3],
            };
        }
        public static W4 One(int b) { var s = new W4(); s.Add(b, 1f); return s; }
    }

    /// <summary>
    /// A capsule from a to b of joint radius k, bound to one bone.
    /// </summary>
    public struct Seg
    {
        public int bone;
        public Vector3 a, b;
        public float k;
        public Seg(int bone, Vector3 a, Vector3 b, float k = 1f)
        { this.bone = bone; this.a = a; this.b = b; this.k = k; }
    }

    /// <summary>
    /// A distance-field shape. Primitives accumulate through a smooth minimum so surfaces
    /// flow into one another. Negative distance means inside.
    ///
    /// <see cref="Ell"/> and <see cref="Rod"/> add solids, <see cref="Dent"/> subtracts,
    /// <see cref="Cut"/> intersects with a plane, and <see cref="Slab"/>/<see cref="Notch"/>
    /// add or subtract rounded boxes.
    /// </summary>
    public sealed class Shape
    {
        private readonly List<Prim> _p = new(32);
        private Prim[] _a;

        private struct Prim
        {
            public int type, op;
            public Vector3 c, b, r;
            public Quaternion iq;
            public bool rot;
            public float ra, rb, k;
            public Vector3 lo, hi;
            public float far, aspect;
        }

        public Shape Ell(Vector3 c, Vector3 r, float k)
        {
            _p.Add(new Prim { type = 0, c = c, r = r, k = k, far = Far(r),
                              aspect = Aspect(r) }); _a = null; return this;
        }

        public Shape Ell(Vector3 c, Vector3 r, Quaternion q, float k)
        {
            _p.Add(new Prim { type = 0, c = c, r = r, iq = Quaternion.Inverse(q), rot = true,
                              k = k, far = Far(r), aspect = Aspect(r) }); _a = null; return this;
        }

        /// <summary>Farthest surface reach from the ellipsoid's centre: the cull radius.</summary>
        private static float Far(Vector3 r) { return Mathf.Max(r.x, Mathf.Max(r.y, r.z)); }

        /// <summary>Smallest over largest radius.</summary>
        private static float Aspect(Vector3 r)
        { return Mathf.Min(r.x, Mathf.Min(r.y, r.z)) / Mathf.Max(1e-6f, Far(r)); }
        public Shape Rod(Vector3 a, float ra, Vector3 b, float rb, float k)
        {
            _p.Add(new Prim { type = 1, c = a, b = b, ra = ra, rb = rb, k = k });
            _a = null; return this;
        }
        public Shape Dent(Vector3 c, Vector3 r, Quaternion q, float k)
        {
            _p.Add(new Prim { type = 0, op = 1, c = c, r = r, iq = Quaternion.Inverse(q),
                              rot = true, k = k }); _a = null; return this;
        }
        public Shape Cut(Vector3 c, Vector3 n, float k)
        {
            _p.Add(new Prim { type = 2, op = 2, c = c, b = n.normalized, k = k });
            _a = null; return this;
        }
        public Shape Slab(Vector3 c, Vector3 h, Quaternion q, float round, float k)
        { _p.Add(Box3(0, c, h, q, round, k)); _a = null; return this; }
        public Shape Notch(Vector3 c, Vector3 h, Quaternion q, float round, float k)
        { _p.Add(Box3(1, c, h, q, round, k)); _a = null; return this; }

        private static Prim Box3(int op, Vector3 c, Vector3 h, Quaternion q,
            float round, float k)
        {
            // round rounds the box's own edges inside its extents and never adds
            // size; ext is the axis-aligned extent of the rotated box, for the cull.
            var right = q * Vector3.right; var upv = q * Vector3.up; var fwd = q * Vector3.forward;
            var ext = new Vector3(
                Mathf.Abs(right.x) * h.x + Mathf.Abs(upv.x) * h.y + Mathf.Abs(fwd.x) * h.z,
                Mathf.Abs(right.y) * h.x + Mathf.Abs(upv.y) * h.y + Mathf.Abs(fwd.y) * h.z,
                Mathf.Abs(right.z) * h.x + Mathf.Abs(upv.z) * h.y + Mathf.Abs(fwd.z) * h.z);
            return new Prim { type = 3, op = op, c = c, r = h, iq = Quaternion.Inverse(q),
                              rot = true,
                              ra = Mathf.Max(0f, Mathf.Min(round,
                                  Mathf.Min(h.x, Mathf.Min(h.y, h.z)))), rb = h.magnitude, k = k,
                              lo = c - ext, hi = c + ext };
        }

        public int Count => _p.Count;

        /// <summary>
        /// Signed distance: negative inside. Solids fold in by smooth union, dents by
        /// smooth subtraction and cuts by smooth intersection. Solid ellipsoids and boxes
        /// far enough away to leave the result unchanged are skipped.
        /// </summary>
        public float D(Vector3 p)
        {
            if (_a == null) _a = _p.ToArray();
            float d = 1e9f;
            for (int i = 0; i < _a.Length; i++)
            {
                float dd; ref Prim pr = ref _a[i];
                if (pr.type == 0)
                {
                    if (pr.op == 0 && pr.far > 0f)
                    {
                        // Outside the farthest reach the gap is at least slack * aspect;
                        // skip when that exceeds the current distance plus the blend.
                        Vector3 o = p - pr.c;
                        // The ellipsoid's surface lies within far of its centre, so a point m from
                        // the centre is at least m - far from it. Scaling that gap by aspect
                        // (smallest over largest radius) keeps the cull conservative for the
                        // field's scaled distance. Once the gap beats d + k, the smooth union
                        // cannot lower d, so the ellipsoid is skipped.
                        float bestSoFar = d + pr.k;
                        // While d is still the 1e9 start value, no primitive has contributed, so
                        // the first solid is never culled.
                        if (bestSoFar < 1e8f)
                        {
                            float m = o.magnitude;
                            float slack = m - pr.far;
                            if (slack > 0f && slack * pr.aspect > bestSoFar) continue;
                        }
                    }
                    Vector3 q = p - pr.c;
                    if (pr.rot) q = pr.iq * q;
                    float a = q.x / pr.r.x, c1 = q.y / pr.r.y, c2 = q.z / pr.r.z;
                    // Ellipsoid distance bound k0 (k0 - 1) / k1; at the centre, minus
                    // the smallest radius.
                    float f = Mathf.Sqrt(a * a + c1 * c1 + c2 * c2);
                    float g = a / pr.r.x, h2 = c1 / pr.r.y, i2 = c2 / pr.r.z;
                    float gm = Mathf.Sqrt(g * g + h2 * h2 + i2 * i2);
                    dd = gm > 1e-9f ? f * (f - 1f) / gm : -Mathf.Min(pr.r.x, Mathf.Min(pr.r.y, pr.r.z));
                }
                else if (pr.type == 1)
                {
                    // Capsule: distance to the segment, minus the tapered radius.
                    Vector3 pa = p - pr.c; Vector3 ba = pr.b - pr.c;
                    float t = Mathf.Clamp01(Vector3.Dot(pa, ba) / Mathf.Max(1e-9f, ba.sqrMagnitude));
                    dd = (pa - ba * t).magnitude - Mathf.Lerp(pr.ra, pr.rb, t);
                }
                else if (pr.type == 3)
                {
                    // Rounded box; the bounds test skips boxes too far away to matter.
                    float ex = Mathf.Max(pr.lo.x - p.x, p.x - pr.hi.x);
                    float ey = Mathf.Max(pr.lo.y - p.y, p.y - pr.hi.y);
                    float ez = Mathf.Max(pr.lo.z - p.z, p.z - pr.hi.z);
                    // The gap to the axis-aligned bounds is a lower bound on the box distance. A
                    // solid only matters when it comes within d + k. A notch is folded in as -d,
                    // so it only matters when it comes within -d + k of the current inside depth.
                    if (Mathf.Max(ex, Mathf.Max(ey, ez)) > (pr.op == 0 ? d : -d) + pr.k) continue;
                    Vector3 lp = pr.iq * (p - pr.c);
                    float x = Mathf.Abs(lp.x) - (pr.r.x - pr.ra);
                    float y = Mathf.Abs(lp.y) - (pr.r.y - pr.ra);
                    float z = Mathf.Abs(lp.z) - (pr.r.z - pr.ra);
                    float bx = Mathf.Max(x, 0f), by = Mathf.Max(y, 0f), bz = Mathf.Max(z, 0f);
                    dd = Mathf.Sqrt(bx * bx + by * by + bz * bz) +
                         Mathf.Min(Mathf.Max(x, Mathf.Max(y, z)), 0f) - pr.ra;
                }
                else
                {
                    // Plane through c with normal b.
                    dd = Vector3.Dot(p - pr.c, pr.b);
                }
                // The order of primitives matters. A dent or cut only shapes what was added before
                // it, and a later solid can fill it back in.
                if (pr.op == 0) d = SMin(d, dd, pr.k);                   // solid
                else if (pr.op == 1) d = -SMin(-d, dd, pr.k);            // subtract (pinch)
                else d = -SMin(-d, -dd, pr.k);                           // intersect (cut)
            }
            return d;
        }

        private float StartDistance(Vector3 origin, Vector3 direction, float hint,
                                    out float t)
        {
            if (hint > 0f)
            {
                t = hint;
                float hinted = D(origin + direction * t);
                if (hinted < 0f) return hinted;
            }
            t = 0f;
            return D(origin + direction * t);
        }

        /// <summary>
        /// Distance along the ray from an inside point to the boundary: march by the
        /// field's distance, then bisect the last step.
        /// </summary>
        public float Exit(Vector3 o, Vector3 d, float hint, float tMax)
        {
            float previousDistance, t;
            // The previous ring's exit, shortened to 80%, is tried as a start point. This skips
            // most of the march when the surface moves little from ring to ring. If that point
            // already lies outside, the march starts from the origin.
            previousDistance = StartDistance(o, d, hint * 0.8f, out t);
            // Start point outside: count a miss and report no depth.
            if (previousDistance >= 0f)
            {
                Misses++;
                return 0f;
            }

            float bracket = t, distance = previousDistance; int n = 0;
            // The march is capped at 300 steps and at tMax. If the point is still inside at the
            // end, tMax is returned as the depth.
            while (distance < 0f && t < tMax && n++ < 300)
            {
                bracket = t;
                // Step by the field's distance, never less than a minimum step.
                t += Mathf.Max(-distance * 0.9f, 0.0012f);
                distance = D(o + d * t);
            }
            if (distance < 0f) return tMax;

            float lo = bracket, hi = t;
            // Eleven halvings shrink the last step by a factor of 2048 before taking the midpoint.
            for (int i = 0; i < 11; i++)
            {
                float m = (lo + hi) * 0.5f;
                if (D(o + d * m) < 0f) lo = m; else hi = m;
            }
            return (lo + hi) * 0.5f;
        }

        /// <summary>
        /// Cheaper exit: steps by the distance plus a fixed overshoot and bisects fewer times.
        /// </summary>
        public float ExitFast(Vector3 o, Vector3 d, float hint, float tMax,
                              float over = 0.015f)
        {
            float previousDistance, t;
            previousDistance = StartDistance(o, d, hint * 0.85f, out t);
            if (previousDistance >= 0f)
            {
                Misses++;
                return 0f;
            }

            float bracket = t, distance = previousDistance; int n = 0;
            while (distance < 0f && t < tMax && n++ < 200)
            {
                bracket = t;
                // A full distance step plus the overshoot crosses the boundary in fewer samples.
                // The bracket from the last inside point still holds the crossing, and 8 halvings
                // (a factor of 256) refine it.
                t += -distance + over;
                distance = D(o + d * t);
            }
            if (distance < 0f) return tMax;
            float lo = bracket, hi = t;
            for (int i = 0; i < 8; i++)
            {
                float m = (lo + hi) * 0.5f;
                if (D(o + d * m) < 0f) lo = m; else hi = m;
            }
            return (lo + hi) * 0.5f;
        }

        /// <summary>Surface normal: tetrahedral gradient of the field.</summary>
        public Vector3 Normal(Vector3 p)
        {
            // These four corners of a tetrahedron estimate the gradient with four field samples
            // instead of six. The 0.0012 offset matches the march's minimum step.
            var k1 = new Vector3(1, -1, -1); var k2 = new Vector3(-1, -1, 1);
            var k3 = new Vector3(-1, 1, -1); var k4 = new Vector3(1, 1, 1);
            Vector3 n = k1 * D(p + k1 * 0.0012f) + k2 * D(p + k2 * 0.0012f) +
                        k3 * D(p + k3 * 0.0012f) + k4 * D(p + k4 * 0.0012f);
            // A flat or degenerate field falls back to up, so the normal is never NaN.
            return n.sqrMagnitude > 1e-14f ? n.normalized : Vector3.up;
        }

    }

    // ════════════════════════════════════════════════════════════════════════
    //  LOFTING — rings along a frame; caps close each end so every tube is
    //  watertight.
    // ════════════════════════════════════════════════════════════════════════

    /// <summary>One loft ring: origin, forward axis, up seed and tilt toward the axis.</summary>
    public struct Ring
    {
        public Vector3 o; public Vector3 ax; public Vector3 up; public float beta;
    }

    /// <summary>Cap rings closing an open loft end (start: beta from −90° up, end: up to 90°).</summary>
    public static void Caps(List<Ring> rs, Vector3 o, Vector3 ax, Vector3 up,
                            bool start, int n)
    {
        for (int i = 0; i < n; i++)
        {
            // For example, with n = 3 a start cap tilts -90°, -60°, -30°, and an end cap tilts
            // 30°, 60°, 90°. The 0° ring comes from the body itself, so it is not repeated.
            float b = start ? -90f + 90f * i / n : 90f * (i + 1) / n;
            rs.Add(new Ring { o = o, ax = ax, up = up, beta = b * Mathf.Deg2Rad });
        }
    }

    public static List<Ring> Along(Vector3 a, Vector3 b, Vector3 up, int count,
                                   int capA, int capB)
    {
        var rs = new List<Ring>(count + capA + capB + 2);
        Vector3 ax = (b - a).normalized;
        if (capA > 0) Caps(rs, a, ax, up, true, capA);
        // count + 1 rings from a to b inclusive, all with beta 0, pointing straight out from the
        // axis.
        for (int i = 0; i <= count; i++) rs.Add(new Ring
        {
            o = Vector3.Lerp(a, b, i / (float)count), ax = ax, up = up,
        });
        if (capB > 0) Caps(rs, b, ax, up, false, capB);
        return rs;
    }

    /// <summary>
    /// Attributes per vertex: bone weights, part, q (UV3), flow direction for the
    /// tangent, and fur amount (UV0.z).
    /// </summary>
    public struct Vtx
    {
        public W4 w; public int part;
        public Vector4 q; public Vector3 flow; public float fur;
    }
    public delegate Vtx VAttr(int i, int j, float phi, Vector3 p, Vector3 n);

    /// <summary>
    /// Lofts one closed tube through a single shape. Yields every eighth ring so the
    /// work can be spread over frames.
    /// </summary>
    public static IEnumerable<int> Loft(Builder bd, Shape sh, List<Ring> rings, int around,
                            float tMax, VAttr attr, int fallback,
                            System.Func<int, int, Vector3, float> disp = null)
        => Loft(bd, i => sh, rings, around, tMax, attr, fallback, disp);

    /// <summary>
    /// Per-station shape: one ring sequence, a shape chosen per ring. The optional
    /// displacement pushes each surface point along its normal.
    /// </summary>
    public static IEnumerable<int> Loft(Builder bd, System.Func<int, Shape> shapeOf,
        List<Ring> rings, int around, float tMax, VAttr attr, int fallback,
        System.Func<int, int, Vector3, float> disp = null)
    {
        int rows = rings.Count, cols = around + 1;
        var P = new Vector3[rows, cols]; var N = new Vector3[rows, cols];
        var V = new Vtx[rows, cols];
        // The hint is indexed by angle only. It carries between consecutive rings, so a ring order
        // that jumps would give a poor start.
        var hint = new float[cols];  // per-angle carry along the tube
        for (int i = 0; i < rows; i++)
        {
            Ring r = rings[i];
            Shape sh = shapeOf(i);
            // The ring's up must not be parallel to its axis, or n1 and n2 collapse to zero.
            Vector3 n1 = Vector3.Cross(r.up, r.ax).normalized;
            Vector3 n2 = Vector3.Cross(r.ax, n1).normalized;
            float cb = Mathf.Cos(r.beta), sb = Mathf.Sin(r.beta);
            for (int j = 0; j < around; j++)
            {
                float phi = 2f * Mathf.PI * j / around;
                // beta tilts the ray from the ring plane toward the axis. At ±90° every angle
                // points along the axis, which closes the cap.
                Vector3 d = (cb * (Mathf.Sin(phi) * n1 + Mathf.Cos(phi) * n2)
                             + sb * r.ax).normalized;
                // Each angle's exit distance seeds the next ring's search.
                float exit = sh.Exit(r.o, d, hint[j], tMax);
                hint[j] = exit;
                Vector3 surf = r.o + d * exit;
                P[i, j] = surf;
                N[i, j] = sh.Normal(surf);
            }
            // The extra column repeats column 0, so the UV seam gets its own vertices.
            P[i, around] = P[i, 0];
            N[i, around] = N[i, 0];
            // The enumerator yields after every eighth ring and emits nothing until it is run to
            // the end.
            if (i % 8 == 7) yield return 0;
        }
        if (disp != null)
        {
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < around; j++)
                    P[i, j] = P[i, j] + N[i, j] * disp(i, j, N[i, j]);
            for (int i = 0; i < rows; i++) P[i, around] = P[i, 0];
        }

        for (int i = 0; i < rows; i++)
            for (int j = 0; j <= around; j++)
            {
                float phi = 2f * Mathf.PI * (j % around) / around;
                V[i, j] = attr(i, j % around, phi, P[i, j], N[i, j]);
            }
        // Displacement moves the points off the field, so the field normals are dropped and Emit
        // rebuilds them from the grid.
        Emit(bd, P, disp != null ? null : N, V, rings[0].ax, rings[rows - 1].ax, fallback);
    }

    /// <summary>One open strand: a fixed tapered tube from a root to a tip.</summary>
    public static void Strand(Builder bd, Vector3 a, Vector3 b, float r0, float r1,
                              Vector3 bendDir, float bend, int around, Vtx vx,
                              int fallback)
    {
        int rows = 5, cols = around + 1;
        var P = new Vector3[rows, cols]; var V = new Vtx[rows, cols];
        var N = new Vector3[rows, cols];
        Vector3 ax = (b - a).normalized;
        // The helper axis switches to forward when the strand runs near vertical, so the cross
        // product does not vanish.
        Vector3 n1 = Vector3.Cross(Mathf.Abs(ax.y) > 0.9f ? Vector3.forward : Vector3.up, ax).normalized;
        Vector3 n2 = Vector3.Cross(ax, n1);
        for (int i = 0; i < rows; i++)
        {
            float t = i / (float)(rows - 1);
            // The bend grows with t², so the root leaves straight along a to b and the tip is
            // pushed by the full bend.
            Vector3 c = Vector3.Lerp(a, b, t) + bendDir * (bend * t * t);
            float rr = Mathf.Lerp(r0, r1, t);
            for (int j = 0; j <= around; j++)
            {
                float phi = 2f * Mathf.PI * (j % around) / around;
                Vector3 dir = n1 * Mathf.Sin(phi) + n2 * Mathf.Cos(phi);
                P[i, j] = c + dir * rr; N[i, j] = dir; V[i, j] = vx;
            }
        }
        Emit(bd, P, N, V, ax, ax, fallback);
    }

    /// <summary>
    /// The shared quad emitter: normals, tangents, UVs and weights from a position
    /// grid. Without given normals they come from the grid's own gradient, falling
    /// back to the end axes where the grid collapses.
    /// </summary>
    public static void Emit(Builder bd, Vector3[,] p, Vector3[,] nrm, Vtx[,] vx,
                            Vector3 startAxis, Vector3 endAxis, int fallback)
    {
        int rows = p.GetLength(0), cols = p.GetLength(1), around = cols - 1;
        int vbase = bd.v.Count;
        var gtEasy = new float[cols];
        var radial = new float[cols];
        for (int i = 0; i < rows; i++)
        {
            // uv0.y is the arc length down each column from the first row.
            if (i > 0)
                for (int j = 0; j < cols; j++)
                    gtEasy[j] += Vector3.Distance(p[i, j], p[i - 1, j]);
            radial[0] = 0f;
            for (int j = 1; j < cols; j++)
                radial[j] = radial[j - 1] + Vector3.Distance(p[i, j], p[i, j - 1]);
            float perim = radial[cols - 1];
            for (int j = 0; j < cols; j++)
            {
                Vector3 n;
                if (nrm != null)
                {
                    n = nrm[i, j];
                }
                else
                {
                    Vector3 meridian = p[Mathf.Min(rows - 1, i + 1), j] - p[Mathf.Max(0, i - 1), j];
                    // Neighbours wrap past the seam column, skipping its duplicate, so the seam
                    // gets a central difference.
                    int j0 = j + 1 > around ? 1 : j + 1;
                    int j1 = j - 1 < 0 ? around - 1 : j - 1;
                    Vector3 belt = p[i, j0] - p[i, j1];
                    // At a pole the whole ring collapses to one point, so the belt vanishes. The
                    // end axis stands in there, negated at the start so it points outward.
                    n = belt.sqrMagnitude < 1e-12f ? (i == 0 ? -startAxis : endAxis) : Vector3.Cross(meridian, belt);
                    if (n.sqrMagnitude < 1e-12f) n = (i == 0 ? -startAxis : endAxis);
                }
                n = n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
                var v = vx[i, j];
                // Flow projected into the surface plane and normalized: hair lies along it.
                Vector3 flow = v.flow - n * Vector3.Dot(v.flow, n);
                if (flow.sqrMagnitude < 1e-8f)
                    flow = Vector3.Cross(n, Mathf.Abs(n.x) < 0.9f ? Vector3.right : Vector3.forward);
                flow.Normalize();
                bd.v.Add(p[i, j]); bd.n.Add(n);
                bd.tan.Add(new Vector4(flow.x, flow.y, flow.z, 1f));
                // uv0.x is the distance around to the seam along the shorter side. It is 0 at the
                // seam and largest opposite it, so it matches across the duplicated column.
                bd.uv0.Add(new Vector4(Mathf.Min(radial[j], perim - radial[j]), gtEasy[j], v.fur, 0));
                bd.at.Add(new Vector4(p[i, j].x, p[i, j].y, p[i, j].z, v.part));
                bd.q.Add(v.q); bd.w.Add(v.w.Done(fallback));
            }
        }
        var tri = bd.tri;
        for (int r = 0; r < rows - 1; r++)
            for (int j = 0; j < around; j++)
            {
                // Row r and row r + 1 form two triangles per quad. Column j + 1 can reach the
                // duplicated seam column, so there is no wrap here.
                int i0 = vbase + r * cols + j, i1 = i0 + cols;
                tri.Add(i0); tri.Add(i1); tri.Add(i0 + 1);
                tri.Add(i1); tri.Add(i1 + 1); tri.Add(i0 + 1);
            }
    }

    /// <summary>
    /// An ellipsoid on one frame with half-axes h; centre and axes are in frame space.
    /// point &gt; 0 stretches the +y half into a point; cup &gt; 0 flattens the +z end.
    /// </summary>
    public static void Egg(Builder bd, Vector3 c, Quaternion q, Vector3 h,
                           int rings, int around, float cup, float point,
                           System.Func<Vector3, Vector3, Vtx> attr, int fallback)
    {
        var P = new Vector3[rings + 1, around + 1]; var V = new Vtx[rings + 1, around + 1];
        for (int i = 0; i <= rings; i++)
        {
            float theta = Mathf.PI * i / rings;
            // theta runs from 0 to π, so rings go from the -z pole to the +z pole. The first and
            // last rings collapse to points.
            float z = -Mathf.Cos(theta), rz = Mathf.Sin(theta);
            for (int j = 0; j <= around; j++)
            {
                float phi = 2f * Mathf.PI * (j % around) / around;
                Vector3 dir = new Vector3(Mathf.Sin(phi) * rz, Mathf.Cos(phi) * rz, z);
                Vector3 local = new Vector3(dir.x * h.x, dir.y * h.y, dir.z * h.z);
                if (point > 0f && dir.y > 0f)
                {
                    float k = dir.y * dir.y;
                    // At the +y extreme (dir.y = 1) with point = 1, y is doubled and x shrinks by
                    // 0.7 · 1/2 = 35%. The effect fades as dir.y².
                    local.y *= 1f + point * k;
                    local.x *= 1f - 0.7f * point / (1f + point) * k;
                }
                if (cup > 0f && z > 0f)
                    local.z -= cup * h.z * (1f - rz * rz);
                P[i, j] = c + q * local;
                V[i, j] = attr(dir, P[i, j]);
            }
        }
        var axis = q * Vector3.forward;
        Emit(bd, P, null, V, axis, axis, fallback);
    }


    /// <summary>
    /// Polynomial smooth minimum with blend width k; the plain minimum when k is about zero.
    /// </summary>
    public static float SMin(float a, float b, float k)
    {
        // For example, with a = 0, b = 0.1 and k = 0.2: h = 0.25 and the result is 0.075 - 0.0375
        // = 0.0375, below both inputs. When |a - b| >= k, h clamps to 0 or 1 and the plain minimum
        // comes back.
        if (k <= 1e-6f) return Mathf.Min(a, b);
        // h is the blend weight toward a. It is 0.5 when the inputs are equal and saturates once
        // they differ by k.
        float h = Mathf.Clamp01(0.5f + 0.5f * (b - a) / k);
        return Mathf.Lerp(b, a, h) - k * h * (1f - h);
    }

    
}
}
