using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
/// <summary>
/// The zoo's rockwork: cliffs and walls sculpted from smooth-SDF prims and skinned off the
/// frame budget.
/// </summary>
public static partial class SwingZooBuild
{
    /// <summary>
    /// Skins one leg step by step. Each ring gathers the prims within reach, builds their smooth
    /// SDF and casts one ray per column to its surface. It yields after every third ring.
    /// </summary>
    private static IEnumerable<int> SkinSteps(Leg L, List<RockMesh> into)
    {
        var prims = L.prims;
        float cutY = L.cutY, step = L.step, tMax = L.tMax;
        var a = L.a; var b = L.b;
        int around = L.around;
        bool capA = L.capA, capB = L.capB;
        float len = Vector3.Distance(a, b);
        // At least one step even when a is b, so the rings list and the mesh are never empty of
        // rows.
        int steps = Mathf.Max(1, Mathf.CeilToInt(len / step));
        var rings = SwingSculpt.Along(a, b, Vector3.up, steps, capA ? 5 : 0, capB ? 5 : 0);
        int rows = rings.Count, cols = around + 1;
        var mesh = new RockMesh
        {
            v = new Vector3[rows * cols],
            n = new Vector3[rows * cols],
            t = new int[(rows - 1) * around * 6],
        };
        var sin = new float[around]; var cos = new float[around];
        for (int j = 0; j < around; j++)
        {
            float beta = Mathf.PI * 2f * j / around;
            sin[j] = Mathf.Sin(beta);
            cos[j] = Mathf.Cos(beta);
        }
        var hint = new float[cols];
        Vector3 ax = (b - a).normalized;
        var along = new float[prims.Count];
        for (int k = 0; k < prims.Count; k++) along[k] = ReachAlong(prims[k], ax);
        var near = new List<KeyValuePair<float, int>>(64);

        for (int i = 0; i < rows; i++)
        {
            var R = rings[i];
            // Cap rings lean off the axis (beta not zero) and reach out along it, so they take
            // prims up to tMax further along; a plain ring only takes those within 0.06 of its
            // plane.
            float slack = Mathf.Abs(R.beta) > 0.0001f ? tMax : 0.06f;
            var S = new SwingSculpt.Shape();
            near.Clear();
            for (int k = 0; k < prims.Count; k++)
            {
                var P = prims[k];
                var off = P.c - R.o;
                // Skips a prim whose reach along the axis, plus slack, cannot touch this ring.
                if (Mathf.Abs(Vector3.Dot(off, ax)) > along[k] + slack) continue;
                // Skips a prim whose centre is farther than tMax plus its reach, since no ray of
                // length tMax can hit it.
                if (off.sqrMagnitude > (tMax + P.reach) * (tMax + P.reach)) continue;
                // Sort keys put kind 2 prims first at -1, then kind 0 by squared distance, then
                // kind 1 offset by 1e7 so every notch comes after all slabs and is carved from the
                // finished mass.
                near.Add(new KeyValuePair<float, int>(P.kind == 2 ? -1f : P.kind == 1 ? (1e7f + off.sqrMagnitude) : off.sqrMagnitude, k));
            }
            near.Sort((x, y) => x.Key.CompareTo(y.Key));
            foreach (var e in near)
            {
                var P = prims[e.Value];
                if (P.kind == 0) S.Slab(P.c, P.h, P.q, P.round, P.k);
                else if (P.kind == 1) S.Notch(P.c, P.h, P.q, P.round, P.k);
                else S.Ell(P.c, P.h, P.q, P.k);
            }
            // What is not in the tube is not in the world. S.Count > 1, not > 0: the clip itself
            // counts as one shape.
            S.Cut(new Vector3(0f, cutY, 0f), Vector3.down, 0f);

            var p = Vector3.Cross(R.up, R.ax).normalized;
            var q = Vector3.Cross(R.ax, p).normalized;
            float cb = Mathf.Cos(R.beta), sb = Mathf.Sin(R.beta);
            for (int j = 0; j < around; j++)
            {
                // Ray direction: the ring direction tilted by beta toward the axis, so cap rings
                // close the tube's ends.
                Vector3 nn = (cb * (sin[j] * p + cos[j] * q) + sb * R.ax).normalized;
                // The last hit of this column seeds the search on the next ring.
                float tj = S.Count > 1 ? S.ExitFast(R.o, nn, hint[j], tMax, 0.015f) : 0f;
                hint[j] = tj;
                Vector3 vm = R.o + nn * tj;
                int vi = i * cols + j;
                mesh.v[vi] = vm;
                // With no hit the ray direction stands in for the normal, so the vertex still
                // faces out.
                Vector3 nm = tj > 0f ? S.Normal(vm) : nn;
                // A degenerate normal falls back to up rather than normalizing zero.
                mesh.n[vi] = nm.sqrMagnitude > 1e-12f ? nm.normalized : Vector3.up;
                if (i + 1 < rows)
                {
                    // Two triangles per quad between this ring and the next; the index range
                    // (i*around+j)*6 matches the t array of (rows-1)*around*6.
                    int ti = (i * around + j) * 6;
                    int vk = vi + cols;
                    mesh.t[ti] = vi; mesh.t[ti + 1] = vk; mesh.t[ti + 2] = vi + 1;
                    mesh.t[ti + 3] = vk; mesh.t[ti + 4] = vk + 1; mesh.t[ti + 5] = vi + 1;
                }
            }
            // The seam column (index around) copies column 0, so the ring closes without cracks
            // while keeping cols = around + 1 vertices.
            int s0 = i * cols;
            mesh.v[s0 + around] = mesh.v[s0];
            mesh.n[s0 + around] = mesh.n[s0];
            // Yields after rings 2, 5, 8 and so on, so one step skins three rings.
            if (i % 3 == 2) yield return 0;
        }
        // The mesh is added only after every ring is done; a leg stopped midway adds nothing.
        into.Add(mesh);
    }

    private static RockMesh Join(List<RockMesh> parts)
    {
        int verts = 0, tris = 0;
        foreach (var r in parts) { verts += r.v.Length; tris += r.t.Length; }
        var o = new RockMesh { v = new Vector3[verts], n = new Vector3[verts], t = new int[tris] };
        int vo = 0, to = 0;
        foreach (var r in parts)
        {
            Array.Copy(r.v, 0, o.v, vo, r.v.Length);
            Array.Copy(r.n, 0, o.n, vo, r.n.Length);
            // Triangle indices are shifted by the vertices already copied, so each part keeps
            // pointing at its own vertices.
            for (int k = 0; k < r.t.Length; k++) o.t[to + k] = r.t[k] + vo;
            vo += r.v.Length; to += r.t.Length;
        }
        return o;
    }

    private static List<Leg> BearCliffLegs()
    {
        // The back cliff runs along the rear of the bear enclosure, a little past both its sides,
        // with one cut through it.
        var bears = SwingZooPlan.Bears;
        const float baseY = -3.5f;
        Vector2[] span = { new Vector2(bears.xMin - 1.6f, -127.4f), new Vector2(214f, -127.6f), new Vector2(bears.xMax + 1.6f, -127.4f) };
        return RunLegs(span, 9.2f, 10f, 6f, 4021, 1f, baseY, 0.7f, 0.25f, new (Vector3, Vector3)[] { (new Vector3(215f, baseY + 1.35f, -130.2f), new Vector3(1.9f, 1.35f, 4.4f)) }, 40, 0.38f);
    }

    private static List<Leg> BearEastWallLegs()
    {
        return RunLegs(new[] { new Vector2(242.6f, -133.6f), new Vector2(242.8f, -114f), new Vector2(242.6f, -95.6f) }, 9f, 4.2f, 2.4f, 4041, 1f, -3.5f, 0.3f, 0.2f, null, 40, 0.38f);
    }

    internal static Mesh BakeBearCliff()
    {
        return BakeRock(BearCliffKey, BearCliffLegs());
    }

    internal static Mesh BakeBearEastWall()
    {
        return BakeRock(BearEastWallKey, BearEastWallLegs());
    }

    private static Mesh BakeRock(string key, List<Leg> legs)
    {
        var parts = new List<RockMesh>(legs.Count);
        foreach (var leg in legs) parts.Add(Skin(leg));
        return MakeRockMesh(Join(parts), key);
    }

    /// <summary>
    /// Rock faces of the bear grotto: back cliff and east wall.
    /// </summary>
    private static void BearCliff(Material material)
    {
        PreparedRock(material, BearCliffKey, "ZooBearCliff", BearCliffLegs);
    }

    private static void BearEastWall(Material material)
    {
        PreparedRock(material, BearEastWallKey, "ZooBearEastWall", BearEastWallLegs);
    }

    /// <summary>
    /// A rock already built is reused from the cache. Otherwise a mesh baked into Resources is
    /// handed over as is, and without one the legs are built and sculpted off the frame budget.
    /// </summary>
    private static void PreparedRock(Material m, string key, string resource, Func<List<Leg>> buildLegs)
    {
        if (_rockCache.TryGetValue(key, out var hit))
        {
            AddRockMesh(m, hit, Vector3.zero, Quaternion.identity, Vector3.one);
            RockCollider(hit, "Rockwork");
            return;
        }
        var prepared = Resources.Load<Mesh>(resource);
        // With a prepared mesh the legs are never built; the job then holds null legs and goes
        // straight to Finish.
        Defer(m, key, prepared ? null : buildLegs(), solid: true, "Rockwork", prepared);
    }

    /// <summary>
    /// Queues a rock: its object is created under the current chunk right away. Its legs are
    /// skinned step by step from <see cref="Tick"/>, unless a prepared mesh is given, which
    /// <see cref="Finish"/> then uses directly.
    /// </summary>
    private static void Defer(Material m, string key, List<Leg> legs, bool solid, string name, Mesh prepared = null)
    {
        var go = new GameObject(name + " (sculpted)", typeof(MeshFilter), typeof(MeshRenderer));
        go.transform.SetParent(_chunk, false);
        go.GetComponent<MeshRenderer>().sharedMaterial = m;
        var job = new RockJob {
            key = key, name = name, m = m, solid = solid, chunk = _chunk, go = go,
            legs = legs,
            parts = prepared ? null : new List<RockMesh>(legs.Count), prepared = prepared, owned = _owned,
        };
        // A prepared job has no iterator, so Tick finishes it on its first turn.
        if (!prepared) job.it = JobSteps(job).GetEnumerator();
        _jobs.Add(job);
    }

    private static IEnumerable<int> JobSteps(RockJob j)
    {
        foreach (var leg in j.legs)
            foreach (var s in SkinSteps(leg, j.parts)) yield return s;
    }

    /// <summary>
    /// Runs queued jobs in order until the frame's millisecond budget is spent. Once the queue
    /// is empty, the totals are logged.
    /// </summary>
    public static void Tick()
    {
        if (_jobs.Count == 0) return;
        // Near the zoo the budget grows, so the rockwork is done sooner.
        var FrameBudgetMs = 4f;
        {
            var cam = Camera.main;
            if (cam != null && SwingZooPlan.Ready)
            {
                var bc = SwingZooPlan.W(150f, 0f, -10f);
                var to = cam.transform.position;
                var dxz = new Vector2(to.x - bc.x, to.z - bc.z);
                // 202500 is 450 squared: within 450 units in XZ of that point the budget rises
                // from 4 ms to 20 ms.
                if (dxz.sqrMagnitude < 202500f) FrameBudgetMs = 20f;
            }
        }
        var t = System.Diagnostics.Stopwatch.StartNew();
        _jobFrames++;
        // Budget is checked between steps, so a single step can overrun it; at least one step
        // always runs when jobs remain.
        while (_jobs.Count > 0 && t.Elapsed.TotalMilliseconds < FrameBudgetMs)
        {
            var j = _jobs[0];
            // A job whose object or chunk has been destroyed is dropped without finishing.
            if (j.go == null || j.chunk == null) { _jobs.RemoveAt(0); continue; }
            // A step that yields more work keeps the job at the queue head; jobs run strictly one
            // after another.
            try { if (j.it != null && j.it.MoveNext()) continue; }
            catch (Exception e) { Debug.LogException(e); _jobs.RemoveAt(0); continue; }
            Finish(j);
            _jobs.RemoveAt(0);
        }
        _jobMs += (float)t.Elapsed.TotalMilliseconds;
        if (_jobs.Count == 0) Debug.Log($"[SWING] zoo · rockwork sculpted: {_rockVerts} vertices, over {_jobFrames} frames, {_jobMs:0} ms in all");
    }

    private static Mesh MakeRockMesh(RockMesh r, string name)
    {
        var mesh = new Mesh { name = name };
        // Above 65000 vertices 16-bit indices would overflow, so 32-bit indices are used.
        mesh.indexFormat = r.v.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
        mesh.SetVertices(r.v); mesh.SetNormals(r.n);
        mesh.SetTriangles(r.t, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    private static void Finish(RockJob j)
    {
        var baked = j.prepared;
        var r = baked ? new RockMesh { v = baked.vertices, n = baked.normals, t = baked.triangles } : Join(j.parts);
        // The cache entry is stored even for an empty rock, so a repeat request is served without
        // sculpting again.
        _rockCache[j.key] = r;
        _rockVerts += r.v.Length;
        // An empty rock leaves its object without a mesh or collider.
        if (r.v.Length == 0) return;
        if (!baked)
        {
            baked = MakeRockMesh(r, j.chunk.name + " · " + j.name);
            // Only meshes built here are added to the owned list; a prepared mesh from Resources
            // is not.
            j.owned?.Add(baked);
        }
        j.go.GetComponent<MeshFilter>().sharedMesh = baked;
        // Solid rock gets a collider; non-solid rock stays visual only.
        if (j.solid) j.go.AddComponent<MeshCollider>().sharedMesh = baked;
        var group = j.chunk.GetComponent<LODGroup>();
        if (group != null)
        {
            var lods = group.GetLODs();
            if (lods.Length > 0)
            {
                // Join the chunk's first LOD, so the rock culls along with it.
                var list = new List<Renderer>(lods[0].renderers);
                list.Add(j.go.GetComponent<MeshRenderer>());
                {
                    lods[0].renderers = list.ToArray();
                    // The LOD array must be set back on the group for the change to take effect.
                    group.SetLODs(lods);
                    group.RecalculateBounds();
                }
            }
        }
    }

    /// <summary>
    /// A stone run along a polyline: courses of bed prims stacked to a height blended from
    /// <c>h0</c> to <c>h1</c>, with occasional slim ribs reaching to the rear face. <c>side</c>
    /// picks the outward flank, lean is the drift per course, and overhang is how far top stones
    /// may hang out. <c>cuts</c> are world-space boxes carved in as joints. A repeated run is
    /// served from the cache, and a new one is sculpted through <see cref="Defer"/>.
    /// </summary>
    private static void RockRun(Material m, Vector2[] line, float h0, float h1, float depth,
        int seed, float side = 1f, float baseY = 0f, float overhang = 0.5f, float lean = 0.22f, (Vector3 c, Vector3 h)[] cuts = null, bool solid = true,
        int around = 40, float step = 0.38f)
    {
        if (line == null || line.Length < 2) return;
        // Key uses only the end points and number of cuts, not the middle points or cut boxes, so
        // two runs sharing these values share one mesh.
        string key = $"run {seed} {line.Length} {line[0]} {line[^1]} {h0} {h1} {depth} {side} {baseY} {overhang} {lean} {around} {step} {(cuts != null ? cuts.Length : 0)}";
        if (_rockCache.TryGetValue(key, out var hit))
        {
            AddRockMesh(m, hit, Vector3.zero, Quaternion.identity, Vector3.one);
            if (solid && hit.v.Length > 0) RockCollider(hit, "Rockwork");
            return;
        }
        float clock = Time.realtimeSinceStartup;
        var legs = RunLegs(line, h0, h1, depth, seed, side, baseY, overhang, lean, cuts, around, step);
        // Time spent building legs is counted apart from the sculpting itself.
        _rockMs += (Time.realtimeSinceStartup - clock) * 1000f; // what the build wait is really made of, in the report
        Defer(m, key, legs, solid, $"Rockwork", null);
    }

    /// <summary>
    /// Skins all of a run's legs at once, outside the frame budget.
    /// </summary>
    private static RockMesh BuildRun(Vector2[] line, float h0, float h1, float depth, int seed, float side, float baseY, float overhang, float lean, (Vector3 c, Vector3 h)[] cuts, int around, float step)
    {
        var parts = new List<RockMesh>(line.Length);
        foreach (var leg in RunLegs(line, h0, h1, depth, seed, side, baseY, overhang, lean, cuts, around, step)) parts.Add(Skin(leg));
        return Join(parts);
    }

    private static List<Leg> RunLegs(Vector2[] line, float h0, float h1, float depth, int seed, float side, float baseY, float overhang, float lean, (Vector3 c, Vector3 h)[] cuts, int around, float step)
    {
        var rs = new System.Random(seed);
        // All randomness comes from the seed, so the same arguments always give the same prims.
        float R(float a, float bh) => a + (float)rs.NextDouble() * (bh - a);
        float total = 0f;
        for (int i = 0; i + 1 < line.Length; i++) total += Vector2.Distance(line[i], line[i + 1]);
        // Total length is at least 1, keeping the height blend s free of division by zero.
        total = Mathf.Max(1f, total);
        var prims = new List<Prim>(256);
        float walk = 0f;
        for (int i = 0; i + 1 < line.Length; i++)
        {
            Vector2 a = line[i], seg = line[i + 1] - a;
            float segLen = seg.magnitude;
            // Segments shorter than 0.05 give no prims; the leg loop skips the same ones.
            if (segLen < 0.05f) continue;
            Vector2 dir = seg / segLen, outward = new Vector2(-dir.y, dir.x) * side;
            float yawDeg = Mathf.Atan2(seg.x, seg.y) * Mathf.Rad2Deg;
            // The first and last segments start 0.6 early and end 0.6 late so the run's ends are
            // covered; inner segments overshoot by 0.4 into the next.
            float c0 = i == 0 ? -0.6f : 0f, c1 = i + 2 == line.Length ? segLen + 0.6f : segLen + 0.4f;
            for (float cu = c0; cu < c1;)
            {
                float courseW = depth < 1.5f ? R(2.4f, 4.2f) : R(1.4f, 2.8f);
                // s is the course middle's share of the whole run length, clamped to 0..1; for
                // example a course centred 30 along a 60 run blends halfway from h0 to h1.
                float s = Mathf.Clamp01((walk + cu + courseW * 0.5f) / total);
                // Per-course chatter in the height.
                float wave = depth < 1.5f
                    ? 0.95f + 0.08f * Mathf.PerlinNoise((walk + cu) * 0.11f + seed * 0.37f, 0.5f)
                    : 0.8f + 0.32f * Mathf.PerlinNoise((walk + cu) * 0.11f + seed * 0.37f, 0.5f);
                float blockH = Mathf.Lerp(h0, h1, s) * wave;
                // The first course starts 0.35 below the base so no gap shows at the ground.
                float y = baseY - 0.35f;
                int course = 0; float lane = R(-0.1f, 0.15f);
                while (y < baseY + blockH - 0.2f)
                {
                    float bh = R(0.42f, 0.86f);
                    // The top block is trimmed to the remaining height but kept at least 0.3 tall.
                    if (y + bh > baseY + blockH) bh = Mathf.Max(0.3f, baseY + blockH - y);
                    bool top = y + bh >= baseY + blockH - 0.25f;
                    float along = cu + courseW * 0.5f;
                    float off = lane + course * lean * bh + R(-0.12f, 0.12f);
                    if (top && rs.NextDouble() < 0.35) off -= overhang * R(0.6f, 1.3f); // a brow hanging over the mouth
                    else if (!top && course > 0 && rs.NextDouble() < 0.14) off -= R(0.4f, MapCellM); // a ledge stepping out of the wall
                    float thick = depth * R(0.85f, 1.1f);
                    // Blocks sit behind the line, offset against the outward side by half their
                    // thickness plus the drift.
                    Vector2 posXZ = a + dir * along - outward * (thick * 0.5f + off);
                    bool stone = depth < 1.5f;
                    var rot = stone
                        ? Quaternion.Euler(R(-1.5f, 1.5f), yawDeg + R(-2f, 2f), R(-1.5f, 1.5f))
                        : Quaternion.Euler(R(-3.5f, 3.5f), yawDeg + R(-7f, 7f), R(-3f, 3f));
                    prims.Add(Bed(new Vector3(posXZ.x, y + bh * 0.5f, posXZ.y), new Vector3(courseW * 0.5f + (stone ? 0.4f : 0.12f), bh * 0.5f, thick * 0.5f), rot, Mathf.Min(stone ? 0.1f : 0.2f, bh * 0.32f), stone ? 0.14f : 0.16f));
                    if (rs.NextDouble() < (stone ? 0.2f : 0.55f))
                    {
                        // A slim rib reaching over the gap to the rear face, so neighbouring courses
                        // read as one wall.
                        Vector2 rp = a + dir * (along + courseW) - outward * (off - 0.02f);
                        prims.Add(Joint(new Vector3(rp.x, y + bh * 0.5f, rp.y), new Vector3(0.055f, bh * R(0.5f, 1.4f), Mathf.Min(R(0.35f, MapCellM), depth * 0.3f)), Quaternion.Euler(0f, yawDeg + R(-12f, 12f), R(-8f, 8f)), 0.02f, 0.04f));
                    }
                    y += bh; course++;
                }
                cu += courseW;
            }
            walk += segLen;
        }
        // Each cut is carved into the run as a joint.
        if (cuts != null)
            foreach (var cu in cuts) prims.Add(Joint(cu.c, cu.h, Quaternion.identity, Mathf.Min(0.5f, cu.h.y * 0.4f), 0.15f));
        // One tube leg per segment, with caps at both ends. Its axis runs behind the line at 42% of
        // the run's height, lifted above any cut that comes near the segment.
        var legs = new List<Leg>(line.Length);
        // Legs reach 1.25 times the taller end height plus 0.6, plus the depth, so the tube
        // gathers all prims of the run.
        float mouthBand = Mathf.Max(h0, h1) * 1.25f + 0.6f;
        float sg = 0f;
        for (int i = 0; i + 1 < line.Length; i++)
        {
            Vector2 a = line[i], b = line[i + 1], seg = b - a;
            float slen = seg.magnitude;
            if (slen < 0.05f) continue;
            Vector2 u = seg / slen, pp = new Vector2(-u.y, u.x) * side;
            float cbY = baseY + Mathf.Lerp(h0, h1, sg / total) * 0.42f, cnY = baseY + Mathf.Lerp(h0, h1, (sg + slen) / total) * 0.42f;
            if (cuts != null)
                foreach (var cu in cuts)
                    if (Seg(new Vector2(cu.c.x, cu.c.z), a, b) < depth + cu.h.x + cu.h.z)
                    {
                        // Only the height is raised; a cut within depth plus its half widths of
                        // the segment lifts both ends of the axis above it by 0.5.
                        cbY = Mathf.Max(cbY, cu.c.y + cu.h.y + 0.5f);
                        cnY = Mathf.Max(cnY, cu.c.y + cu.h.y + 0.5f);
                    }
            sg += slen;
            // Inner legs extend 0.9 past their ends to overlap their neighbours; the run's outer
            // ends extend only 0.2.
            float ext = i == 0 ? 0.2f : 0.9f, exd = i + 2 == line.Length ? 0.2f : 0.9f;
            Vector2 pA = a - u * ext - pp * (depth * 0.5f), pD = b + u * exd - pp * (depth * 0.5f);
            // End heights are extrapolated along the segment's slope, so the extended ends keep
            // its rise.
            float yA = Mathf.LerpUnclamped(cbY, cnY, -ext / slen), yD = Mathf.LerpUnclamped(cbY, cnY, (slen + exd) / slen);
            legs.Add(MakeLeg(prims, baseY - 0.3f, new Vector3(pA.x, yA, pA.y), new Vector3(pD.x, yD, pD.y), step, around, capA: true, capB: true, tMax: mouthBand + depth));
        }
        return legs;
    }

    /// <summary>Cache key of a mass; <c>cuts</c> is the number of cuts.</summary>
    private static string MassKey(Vector2 c, Vector2 r, float h, float yaw, int seed, float baseY, int around, int cuts) =>
        $"mass {seed} {c} {r} {h} {yaw} {baseY} {around} {cuts}";

    /// <summary>
    /// A bulky mass of packed prims that tapers with height, around a core bed: a boulder cluster
    /// or a block of cliff, with optional cuts carved into it.
    /// </summary>
    private static Leg MassLeg(Vector2 c, Vector2 r, float h, float yaw, int seed, float baseY = 0f, (Vector3 c, Vector3 h)[] cuts = null, int around = 32)
    {
        var rs = new System.Random(seed);
        float R(float a, float b) => a + (float)rs.NextDouble() * (b - a);
        var prims = new List<Prim>(48);
        var rot = Quaternion.Euler(0f, yaw, 0f);
        prims.Add(Bed(new Vector3(c.x, baseY + h * 0.4f, c.y), new Vector3(r.x * 0.6f, h * 0.42f, r.y * 0.55f), rot, Mathf.Min(0.3f, h * 0.2f), 0.25f));
        float y = baseY - 0.3f;
        int course = 0;
        while (y < baseY + h - 0.15f)
        {
            float bh = Mathf.Min(R(0.4f, 0.8f), baseY + h - y);
            // Stops when less than 0.2 of height remains, so no sliver course is added.
            if (bh < 0.2f) break;
            // taper goes 0 at the base to 1 at the top; inset shrinks blocks to 45% of the
            // footprint there.
            float taper = Mathf.Clamp01((y - baseY) / Mathf.Max(0.5f, h));
            float inset = 1f - taper * 0.55f;
            int N = 2 + rs.Next(3);
            for (int i = 0; i < N; i++)
            {
                var off = rot * new Vector3(R(-0.35f, 0.35f) * r.x * inset, 0f, R(-0.35f, 0.35f) * r.y * inset);
                var size = new Vector3(r.x * inset * R(0.55f, 0.85f), bh * 0.5f, r.y * inset * R(0.55f, 0.85f));
                prims.Add(Bed(new Vector3(c.x, y + bh * 0.5f, c.y) + off, size, rot * Quaternion.Euler(R(-4f, 4f), R(-25f, 25f), R(-4f, 4f)), Mathf.Min(0.22f, bh * 0.35f), 0.18f));
            }
            if (course > 0 && rs.NextDouble() < 0.5)
            {
                Vector3 rib = rot * new Vector3(R(-0.6f, 0.6f) * r.x, 0f, (rs.NextDouble() < 0.5 ? -1f : 1f) * r.y * inset * 0.8f);
                prims.Add(Joint(new Vector3(c.x, y + bh * 0.5f, c.y) + rib, new Vector3(0.06f, bh * 0.9f, r.y * inset * 0.35f), rot * Quaternion.Euler(0f, R(-20f, 20f), 0f), 0.02f, 0.04f));
            }
            y += bh; course++;
        }
        if (cuts != null)
            foreach (var cu in cuts) prims.Add(Joint(cu.c, cu.h, rot, Mathf.Min(0.45f, cu.h.y * 0.45f), 0.14f)); // bounds the caller means to show
        // The tube runs along the mass's rotated long axis, through its middle at 45% of the height.
        var dir = rot * Vector3.right;
        float mid = baseY + h * 0.45f;
        if (cuts != null) // a cut meant to be reachable rides mostly above the ledge it threads: keep the axis above it
            foreach (var cu in cuts) mid = Mathf.Max(mid, cu.c.y + cu.h.y + 0.35f);
        // The leg spans 0.6 of r.x along the long axis, centred on the mass.
        Vector3 pMid = new Vector3(c.x, mid, c.y) - dir * (r.x * 0.3f), pNext = new Vector3(c.x, mid, c.y) + dir * (r.x * 0.3f);
        return MakeLeg(prims, baseY - 0.3f, pMid, pNext, step: 0.3f, around, capA: true, capB: true, tMax: Mathf.Max(r.x, r.y) * 2.5f + h);
    }
}
}
