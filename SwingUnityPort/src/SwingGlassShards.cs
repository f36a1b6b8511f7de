/*
 * Breaks a glass pane into physics fragments and manages the fragments afterwards. Break works in
 * the pane's 2D frame, taken from an axis-aligned Bounds or, for non-tempered glass, from Frame.
 * It lays a radial web of spokes and rings stretched along the sliding part of the hit, cuts the
 * web into cells, clips them to the pane rectangle and turns each into a rigidbody with a Prism
 * mesh; tempered glass goes through Crumble instead, which scatters many stock shapes over the
 * surface. Every spawned body enters the _live queue, capped at MaxShards and recycled by Room,
 * and the _bodies ring, which WakeHanging and SettlePiles scan to wake hanging shards and to sleep
 * creeping ones. Edge pieces can stay on the frame as teeth until ShootTeeth knocks them loose,
 * and ClearAll destroys everything and resets the shared state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public static class SwingGlassShards
    {
        /// <summary>
        /// Cap on queued shards in _live; it also sizes the _bodies ring and its per-slot arrays,
        /// so there is one tracked slot per allowed shard.
        /// </summary>
        const int MaxShards = 700;
        /// <summary>
        /// Full slab depth of every Prism mesh (two halves of 0.0035). Spawn divides a requested
        /// thickness by it to get the z scale, and box colliders use it as their minimum depth.
        /// </summary>
        const float Thick = 0.007f;

        /// <summary>
        /// Selects the break pattern. Blast adds spokes, widens the first ring and fires rim bits
        /// faster; Punch uses fewer spokes and spaces rings 15% wider; Collapse always slumps, and
        /// Plain or Punch slump on a steep glance (see Slumps).
        /// </summary>
        public enum Style
        {
            Plain,
            Blast,
            Punch,
            Blow,
            Collapse,
        }

        /// <summary>
        /// Every spawned rigidbody shard in arrival order, oldest at the front; Room and Knock
        /// evict from the front once MaxShards is reached.
        /// </summary>
        static readonly Queue<GameObject> _live = new Queue<GameObject>();
        /// <summary>
        /// Renderers of teeth left stuck in a frame. Teeth have no collider, so ShootTeeth finds
        /// them by their bounds.
        /// </summary>
        static readonly List<Renderer> _teeth = new List<Renderer>();
        /// <summary>
        /// Stock meshes built once by Ensure: indices 0–3 are triangles, 4–7 quads, 8–11 irregular
        /// four- or five-sided pieces, and 12 a unit square.
        /// </summary>
        static Mesh[] _shapes;
        static Material _mat;
        /// <summary>
        /// Union of all tooth renderer bounds, which ShootTeeth tests first as one early-out; a
        /// zero size means no tooth has been added yet.
        /// </summary>
        static Bounds _teethBox;
        /// <summary>
        /// Faces of one surface mesh gathered by Faces for a single Crumble call, with running
        /// weight totals for sampling; _verts and _tris are reused read buffers.
        /// </summary>
        static readonly List<Face> _faces = new List<Face>(64);
        static readonly List<Vector3> _verts = new List<Vector3>(64);
        static readonly List<int> _tris = new List<int>(96);
        /// <summary>
        /// Totals of the facing-weighted and the plain doubled triangle areas over _faces; _byArea
        /// switches sampling to plain area when the facing total is tiny.
        /// </summary>
        static float _facesAll, _facesPlain;
        static bool _byArea;
        /// <summary>
        /// Slumping pieces drop out of the pane rather than being blown through: fewer spokes,
        /// wider rings, no rim bits and slow velocities. glance is the sine of the angle between
        /// the hit and the pane normal, so 0.75 is about 49 degrees off the normal.
        /// </summary>
        public static bool Slumps(Style style, float glance) =>
            style == Style.Collapse ||
            ((style == Style.Plain || style == Style.Punch) && glance > 0.75f);

        /// <summary>
        /// Derives the pane frame from a glass transform: the thinnest axis of the scaled mesh
        /// bounds becomes the face normal, and the other two become across and up. Returns false
        /// for a null transform or when the thin side exceeds 35% of the smaller other side; a mesh
        /// of size 1×1×0.2 passes (0.2 ≤ 0.35), while a 1×1×0.5 block fails.
        /// </summary>
        public static bool Frame(Transform glass, out Vector3 centre,
            out Vector3 across, out Vector3 up, out Vector3 face,
            out float halfA, out float halfB)
        {
            // Outputs are zeroed first so that both early false returns leave defined values.
            centre = across = up = face = Vector3.zero;
            halfA = halfB = 0f;
            if (glass == null) return false;

            var mf = glass.GetComponent<MeshFilter>();
            // Without a mesh a unit cube is assumed, which fails the thinness test below unless
            // the scale flattens it.
            Bounds mesh = mf != null && mf.sharedMesh != null
                ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
            Vector3 scale = glass.lossyScale;
            float wx = Mathf.Abs(mesh.size.x * scale.x);
            float wy = Mathf.Abs(mesh.size.y * scale.y);
            float wz = Mathf.Abs(mesh.size.z * scale.z);

            Vector3 fAxis, across2, up2;
            float thin, wide, tall;
            if (wx <= wy && wx <= wz)
            {
                fAxis = glass.right;   thin = wx;
                across2 = glass.forward; wide = wz;
                up2 = glass.up;        tall = wy;
            }
            else if (wz <= wx && wz <= wy)
            {
                fAxis = glass.forward; thin = wz;
                across2 = glass.right; wide = wx;
                up2 = glass.up;        tall = wy;
            }
            else
            {
                fAxis = glass.up;      thin = wy;
                across2 = glass.right; wide = wx;
                up2 = glass.forward;   tall = wz;
            }
            if (thin > 0.35f * Mathf.Min(wide, tall))
                return false;
            // Whichever in-plane axis is closer to world vertical becomes up, so halfB always
            // measures height; the half sizes are swapped to match.
            if (Mathf.Abs(Vector3.Dot(across2, Vector3.up)) >
                Mathf.Abs(Vector3.Dot(up2, Vector3.up)))
            {
                Vector3 v = across2; across2 = up2; up2 = v;
                float s = wide; wide = tall; tall = s;
            }
            // Up is flipped to point skyward so that minus axisB in pane coordinates means world
            // down, which Break uses as its default push.
            if (Vector3.Dot(up2, Vector3.up) < 0f)
                up2 = -up2;

            // The centre comes from the mesh bounds centre, not the transform position, so a pivot
            // placed off the middle still yields the true pane centre.
            centre  = glass.TransformPoint(mesh.center);
            across  = across2;
            up      = up2;
            face    = fAxis;
            halfA   = wide * 0.5f;
            halfB   = tall * 0.5f;
            return true;
        }

        /// <summary>
        /// Shatters one pane, spawns its fragments and returns glance (0 head-on, 1 grazing). pane
        /// supplies a fallback frame whose thinnest extent is the normal; a glass transform that
        /// passes Frame overrides it unless tempered. carry and ignore are used only on the
        /// tempered path, and frame, when given, lets edge pieces stay behind as teeth. Nothing is
        /// spawned when a half size is under 0.02.
        /// </summary>
        public static float Break(Bounds pane, Vector3 at, Vector3 dir, float scale, bool tempered = false,
            Transform frame = null, Style style = Style.Plain,
            MeshFilter surface = null,
            Vector3 carry = default(Vector3), List<Collider> ignore = null,
            Transform glass = null)
        {
            // The material and the stock shapes must exist before any Spawn or Piece call.
            Ensure();
            Vector3 e = pane.extents;
            // Fallback frame from the axis-aligned box. If x is thinnest, the normal is x and the
            // plane is z/y; if z is thinnest, the normal is z and the plane is x/y; otherwise the
            // normal is y and the plane is x/z.
            bool splitAB = e.x <= e.y && e.x <= e.z;
            bool splitBC = e.z <= e.x && e.z <= e.y;
            Vector3 axisA = splitAB ? Vector3.forward : Vector3.right;
            Vector3 axisB = splitAB || splitBC ? Vector3.up : Vector3.forward;
            Vector3 normal = splitAB ? Vector3.right
                : splitBC ? Vector3.forward : Vector3.up;
            float halfA = splitAB ? e.z : e.x;
            float halfB = splitAB || splitBC ? e.y : e.z;

            Vector3 centre = pane.center;
            // The local function captures centre, axisA and axisB as variables, so it sees the
            // Frame values assigned below when it maps pane coordinates (a, b) to a world point.
            Vector3 World(Vector2 ds) => centre + axisA * ds.x + axisB * ds.y;

            bool plane = false;
            if (!tempered &&
                Frame(glass, out Vector3 fCentre,
                    out Vector3 fAcross, out Vector3 fUp, out Vector3 fFace,
                    out float fHalfA, out float fHalfB))
            {
                plane  = true;
                centre = fCentre;
                axisA  = fAcross;
                axisB  = fUp;
                normal = fFace;
                halfA  = fHalfA;
                halfB  = fHalfB;
            }

            // A near-zero dir falls back to striking straight into the face. The normal is then
            // turned to point along the hit, so positive normal speeds carry pieces through the
            // pane in the hit's direction.
            Vector3 hit = dir.sqrMagnitude > 1e-6f ? dir.normalized : -normal;
            if (Vector3.Dot(normal, hit) < 0f) normal = -normal;
            // slide is the in-plane part of the unit hit, so its length is the sine of the
            // incidence angle. With no slide, push points down the pane (minus axisB).
            Vector3 slide = hit - normal * Vector3.Dot(hit, normal);
            float glance = Mathf.Clamp01(slide.magnitude);
            Vector3 push = glance > 0.001f ? slide / slide.magnitude : -axisB;

            // With a Frame the raw hit point is used and is clamped in 2D below; otherwise it is
            // snapped onto the box.
            Vector3 origin = plane ? at : pane.ClosestPoint(at);

            if (tempered)
            {
                // Tempered glass skips the crack web entirely; halfA and halfB here are still the
                // box extents, because Frame is not tried for tempered panes.
                Crumble(pane, surface, origin, normal, hit, push, glance, scale, halfA, halfB, carry, ignore);
                return glance;
            }
            if (halfA < 0.02f || halfB < 0.02f)
                return glance;

            bool slump = Slumps(style, glance);

            // u is the impact point in pane coordinates, clamped into the rectangle so the web
            // always starts on the glass.
            Vector2 u = new Vector2(
                Mathf.Clamp(Vector3.Dot(origin - centre, axisA), -halfA, halfA),
                Mathf.Clamp(Vector3.Dot(origin - centre, axisB), -halfB, halfB));
            // push2 and side form an orthonormal 2D basis: push2 is the slide direction within the
            // pane and side is its left perpendicular. Every ring vertex is built in this basis.
            Vector2 push2 = new Vector2(Vector3.Dot(push, axisA), Vector3.Dot(push, axisB));
            if (push2.sqrMagnitude > 1e-6f) push2 = push2.normalized; else push2 = new Vector2(0f, -1f);
            Vector2 side = new Vector2(-push2.y, push2.x);

            // whip stretches the web along push2. A head-on hit keeps the rings circular, while a
            // fully grazing hit (glance 1) makes them 2.3 times longer along the slide than across
            // it.
            float whip = 1f + 1.3f * glance;
            // Spoke count: slumps take 5–7; otherwise 10–14 is scaled by 0.75–1 according to scale
            // and rounded, so 12 at scale 0 gives 9. Blast then adds 3, and Punch keeps 70% with a
            // floor of 6.
            int n = slump ? Random.Range(5, 8)
                : Mathf.RoundToInt(Random.Range(10, 15) * Mathf.Lerp(0.75f, 1f, scale));
            if (!slump && style == Style.Blast) n += 3;
            if (!slump && style == Style.Punch) n = Mathf.Max(6, Mathf.RoundToInt(n * 0.7f));

            // Spokes start at a random angle and sit one step apart, each jittered by up to ±0.3
            // step, so neighbours stay at least 0.4 step apart and keep their order. gap2 is the
            // widest angle between neighbours, wrapping from the last spoke to the first.
            float[] spoke = new float[n];
            float at2 = Random.value * Mathf.PI * 2f;
            float gap2 = 0f;
            for (int i = 0; i < n; i++)
                spoke[i] = at2 + (i + Random.Range(-0.3f, 0.3f)) * (Mathf.PI * 2f / n);
            for (int i = 0; i < n; i++)
                gap2 = Mathf.Max(gap2, (i + 1 < n ? spoke[i + 1] : spoke[0] + Mathf.PI * 2f) - spoke[i]);

            // For each rectangle corner, hit0 takes its distance from u in the web's own metric
            // (the push component divided by whip). near takes its plain distance, later used to
            // normalise how far a piece lies from the impact.
            float hit0 = 0f, near = 0f;
            for (int k = 0; k < 4; k++)
            {
                Vector2 d = new Vector2((k & 1) == 0 ? -halfA : halfA,
                                       (k & 2) == 0 ? -halfB : halfB) - u;
                hit0 = Mathf.Max(hit0, new Vector2(Vector2.Dot(d, push2) / whip, Vector2.Dot(d, side)).magnitude);
                near = Mathf.Max(near, d.magnitude);
            }
            // The outer ring is a polygon whose edges dip to cos(half gap) of the vertex radius
            // between spokes, so the radius is divided by that cosine to still enclose every
            // corner, plus 6% and 0.02 of margin. The angle is capped at 1.2 rad to keep the
            // cosine away from zero; gap2 0.8 gives cos 0.4 ≈ 0.921 and reach ≈ 1.15·hit0 + 0.02.
            float reach = hit0 / Mathf.Cos(Mathf.Min(gap2 * 0.5f, 1.2f)) * 1.06f + 0.02f;

            // Ring radii grow geometrically from the first: by 1.9–2.4 per ring for slumps,
            // otherwise by 1.6–2.0 times stride. The ring that reaches reach, or the one added
            // once 13 radii exist, closes the list at no less than reach, so there are at most 14
            // rings; 0.045 growing ×1.8 gives 0.081, 0.146, 0.262, 0.472 and 0.85 before passing a
            // reach of 1.
            var shells = new List<float>(16);
            float first = slump ? 0.14f : style == Style.Blast ? 0.13f : 0.045f;
            float stride = style == Style.Punch ? 1.15f : 1f;
            shells.Add(first);
            while (true)
            {
                float outer = first * (slump
                    ? Random.Range(1.9f, 2.4f)
                    : Random.Range(1.6f, 2.0f) * stride);
                if (outer >= reach || shells.Count >= 13)
                {
                    shells.Add(Mathf.Max(outer, reach));
                    break;
                }
                shells.Add(outer);
                first = outer;
            }
            int rings = shells.Count;

            // Vertex of spoke i on ring r. Inner rings jitter the radius by ±12% and the angle by
            // ±0.05 rad; the last ring is only lengthened, by up to 8%, and keeps the exact spoke
            // angle, so it never shrinks inside reach.
            Vector2[,] v = new Vector2[n, rings];
            for (int i = 0; i < n; i++)
                for (int r = 0; r < rings; r++)
                {
                    bool last = r == rings - 1;
                    float len = shells[r] * (last ? Random.Range(1.0f, 1.08f) : Random.Range(0.88f, 1.12f));
                    float theta = spoke[i] + (last ? 0f : Random.Range(-0.05f, 0.05f));
                    v[i, r] = u
                        + push2 * (Mathf.Cos(theta) * len * whip)
                        + side * (Mathf.Sin(theta) * len);
                }

            // L is the square root of half the pane area, but at least 1. This keeps the
            // strip-width and step-length limits at no less than 0.3 and 0.5 (0.6 and 0.9 for
            // slumps), so small panes get few subdivisions.
            float L = Mathf.Max(1f, Mathf.Sqrt(4f * halfA * halfB / 2f));
            float maxW = (slump ? 0.6f : 0.3f) * L;
            float maxL = (slump ? 0.9f : 0.5f) * L;
            var panel = new List<Vector2[]>(256);
            var rim = new List<Vector2[]>(n);
            // Each spoke pair yields a central triangle at u and one cell per ring gap, which Cell
            // cuts into panel polygons. The triangle is thrown as small rim bits, or kept as a
            // panel piece when slumping.
            for (int i = 0; i < n; i++)
            {
                int next = (i + 1) % n;
                var wedge = new[] { u, v[i, 0], v[next, 0] };
                if (slump) panel.Add(wedge); else rim.Add(wedge);
                for (int r = 0; r + 1 < rings; r++)
                    Cell(v[i, r], v[next, r], v[next, r + 1], v[i, r + 1], maxW, maxL, panel);
            }

            // With axisA and axisB orthonormal, this rotation maps local x to axisA and local y to
            // axisB, so Prism meshes built in pane coordinates land in place.
            Quaternion skin = Quaternion.LookRotation(Vector3.Cross(axisA, axisB), axisB);

            // Rim wedges are not meshed. Each is filled with 1–5 stock shapes (up to 9 for Blast),
            // about one per 0.0003 of area, so 0.0012 gives 4; the shapes are scattered from the
            // centroid toward random corners and fired along the hit.
            foreach (Vector2[] wedge in rim)
            {
                Vector2[] kept = ClipRect(wedge, halfA, halfB);
                if (kept == null) continue;
                float area = Area(kept, out Vector2 where);
                if (area < 1e-6f) continue;
                int pieces = Mathf.Clamp(Mathf.RoundToInt(area / 0.0003f), 1,
                    style == Style.Blast ? 9 : 5);
                float spot = Mathf.Sqrt(area / pieces) * 1.3f;
                for (int k = 0; k < pieces; k++)
                {
                    Vector2 s2 = Vector2.Lerp(where, kept[Random.Range(0, kept.Length)],
                        Random.value * 0.8f);
                    float size = spot * Random.Range(0.75f, 1.25f);
                    Vector3 add = hit * Random.Range(4.5f, 8f)
                        * (style == Style.Blast ? 1.5f : 1f)
                        + Random.insideUnitSphere * 1.2f;
                    // Stock shapes 8–11 are the irregular pieces; integer Random.Range excludes
                    // 12.
                    Spawn(_shapes[Random.Range(8, 12)], World(s2), normal, Random.onUnitSphere,
                        size, size * Random.Range(0.8f, 1.3f), add, 20f,
                        Random.Range(8f, 14f));
                }
            }

            // 2D bounding rectangles of each spawned panel piece, used after the loop to stop
            // touching neighbours from colliding.
            var walls = new List<(Collider col, Vector2 lo, Vector2 hi)>(panel.Count);
            foreach (Vector2[] wedge in panel)
            {
                Vector2[] kept = ClipRect(wedge, halfA, halfB);
                if (kept == null) continue;
                float area = Area(kept, out Vector2 where);
                // Pieces under 15e-6 of area are dropped, which leaves a hole instead of a sliver.
                if (area < 15e-6f) continue;

                Vector2 away = where - u;
                // reach2 runs from 0 at the impact to 1 at the farthest corner; it drives the
                // tooth chance, speed, delay and spin.
                float reach2 = Mathf.Clamp01(away.magnitude / Mathf.Max(0.05f, near));
                // A piece with a run of vertices along the pane border may leave a tooth. The
                // chance is 20% when slumping, otherwise from 35% near the impact up to 80% at the
                // far corner.
                if (frame != null && Along(kept, halfA, halfB, where, out Vector2 root, out Vector2 edge))
                {
                    if (Random.value < (slump ? 0.2f : Mathf.Lerp(0.35f, 0.8f, reach2)))
                    {
                        // The cut line is parallel to the border, rotated by up to ±0.5 rad, at a
                        // width of 0.02–0.05 plus up to 0.1 more far from the impact. out_ keeps
                        // the points within that width of the border along d2 and in_ keeps the
                        // rest, so the two halves share the cut.
                        float tilt = Random.Range(-0.5f, 0.5f);
                        Vector2 d2 = new Vector2(
                            root.x * Mathf.Cos(tilt) - root.y * Mathf.Sin(tilt),
                            root.x * Mathf.Sin(tilt) + root.y * Mathf.Cos(tilt));
                        float width = Random.Range(0.02f, 0.05f) + reach2 * Random.Range(0.02f, 0.1f);
                        Vector2[] out_ = ClipHalf(kept, edge, -d2, -width);
                        Vector2[] in_ = ClipHalf(kept, edge, d2, width);
                        // The border strip becomes a tooth on the frame, and the rest carries on
                        // as a falling piece, or is skipped if nothing lies inside the cut. A
                        // strip under 1e-5 of area is ignored, and the piece falls whole.
                        if (out_ != null && Area(out_, out Vector2 cOut) > 1e-5f)
                        {
                            Tooth(out_, cOut, World(cOut), skin, frame);
                            if (in_ == null) continue;
                            kept = in_;
                            area = Area(kept, out where);
                            if (area < 15e-6f) continue;
                        }
                    }
                }

                // outward is the in-plane direction from the impact to the piece; it is zero for a
                // piece centred on the impact.
                away = where - u;
                float r = away.magnitude;
                Vector3 outward = r > 0.0001f
                    ? (axisA * away.x + axisB * away.y) / r
                    : Vector3.zero;

                Vector3 dab;
                float spread;
                // Slumping pieces mostly drop: a small push through the face and along the slide,
                // a delay of up to 0.35 s and little spin.
                if (slump)
                {
                    dab = normal * Random.Range(0.2f, 1f)
                        + push * Random.Range(0.5f, 1.6f)
                        + Random.insideUnitSphere * 0.25f;
                    spread = Random.Range(0f, 0.35f);
                    // whip is reused here as the spin passed to Piece, since the web no longer
                    // needs it.
                    whip = 1.5f;
                }
                else
                {
                    // Head-on pieces near the impact fly fastest. Speed runs from 6 to 0.5 with
                    // the square root of reach2, halves at full glance, and is scaled by 0.7 for
                    // Punch and 1.6 for Blast; reach2 0.25 head-on gives 6 − 5.5·0.5 = 3.25. Most
                    // pieces go with the hit, with the chance of kicking back at −0.7 rising to
                    // 35% at the far corner; far pieces wait up to 0.3 s and spin less (12 down to
                    // 2.5).
                    float speed = Mathf.Lerp(6f, 0.5f, Mathf.Sqrt(reach2)) * (1f - 0.5f * glance)
                        * (style == Style.Punch ? 0.7f : style == Style.Blast ? 1.6f : 1f);
                    float flick = Random.value < Mathf.Lerp(1f, 0.65f, reach2) ? 1f : -0.7f;
                    dab = normal * (speed * flick * Random.Range(0.8f, 1.2f))
                        + push * (speed * 1.4f * glance + 1.2f * glance)
                        + outward * (speed * 0.25f)
                        + Random.insideUnitSphere * 0.3f;
                    spread = reach2 * reach2 * Random.Range(0f, 0.3f);
                    whip = Mathf.Lerp(12f, 2.5f, reach2);
                }
                Collider col = Piece(kept, where, area, World(where), skin, dab, whip, spread);
                if (col == null) continue;
                Vector2 lo = kept[0], hi = kept[0];
                foreach (Vector2 q in kept)
                {
                    lo = Vector2.Min(lo, q);
                    hi = Vector2.Max(hi, q);
                }
                walls.Add((col, lo, hi));
            }

            // Pieces whose rectangles overlap or lie within 0.01 of each other stop colliding with
            // each other, since adjacent fragments spawn edge to edge. Every pair is checked, so
            // the cost grows with the square of the piece count; only the first shard of each pair
            // is told through Ignoring.
            const float touchEps = PileStill;
            for (int i = 0; i < walls.Count; i++)
                for (int j = i + 1; j < walls.Count; j++)
                {
                    var a = walls[i];
                    var b = walls[j];
                    if (a.lo.x > b.hi.x + touchEps || b.lo.x > a.hi.x + touchEps ||
                        a.lo.y > b.hi.y + touchEps || b.lo.y > a.hi.y + touchEps)
                        continue;
                    Physics.IgnoreCollision(a.col, b.col, true);
                    var sa = a.col.GetComponent<SwingShard>();
                    if (sa != null) sa.Ignoring(b.col);
                }

            return glance;
        }

        /// <summary>
        /// Cuts the cell between one spoke pair and two rings into side-by-side strips, with a0/a1
        /// on the inner ring and b0/b1 on the outer. The strip count is the outer edge length over
        /// maxW, from 1 to 8, so a 0.75 edge with maxW 0.3 gives 3. Inner and outer split points
        /// are jittered separately, which skews the dividing lines, and the last strip always ends
        /// exactly on the far spoke so the cells tile without gaps.
        /// </summary>
        static void Cell(Vector2 a0, Vector2 a1, Vector2 b1, Vector2 b0, float maxW, float maxL, List<Vector2[]> into)
        {
            int strips = Mathf.Clamp(Mathf.CeilToInt((b1 - b0).magnitude / maxW), 1, 8);
            Vector2 i0 = a0, i1 = b0;
            for (int j = 1; j <= strips; j++)
            {
                Vector2 o0, o1;
                if (j == strips) { o0 = a1; o1 = b1; }
                else
                {
                    float t = (j + Random.Range(-0.25f, 0.25f)) / strips;
                    o0 = Vector2.Lerp(a0, a1, t);
                    o1 = Vector2.Lerp(b0, b1, Mathf.Clamp01(t + Random.Range(-0.2f, 0.2f) / strips));
                }
                // Strip receives the strip's two inner points first and its two outer points last.
                Strip(i0, o0, o1, i1, maxL, into);
                i0 = o0; i1 = o1;
            }
        }

        /// <summary>
        /// Cuts one strip radially into 1–6 steps: the distance between the midpoints of the inner
        /// edge (i0, i1) and the outer edge (o0, o1), divided by maxL. Each step becomes one quad,
        /// or, with a 40% chance, two triangles split along either diagonal. Intermediate points
        /// are jittered along each side, and the final step ends exactly on the outer edge.
        /// </summary>
        static void Strip(Vector2 i0, Vector2 i1, Vector2 o1, Vector2 o0, float maxL, List<Vector2[]> into)
        {
            int steps = Mathf.Clamp(Mathf.CeilToInt((o0 + o1 - (i0 + i1)).magnitude * 0.5f / maxL), 1, 6);
            Vector2 p0 = i0, p1 = i1;
            for (int k = 1; k <= steps; k++)
            {
                Vector2 q0, q1;
                if (k == steps) { q0 = o0; q1 = o1; }
                else
                {
                    float t = (k + Random.Range(-0.25f, 0.25f)) / steps;
                    q0 = Vector2.Lerp(i0, o0, Mathf.Clamp01(t + Random.Range(-0.15f, 0.15f) / steps));
                    q1 = Vector2.Lerp(i1, o1, Mathf.Clamp01(t + Random.Range(-0.15f, 0.15f) / steps));
                }
                if (Random.value < 0.4f)
                {
                    if (Random.value < 0.5f) { into.Add(new[] { p0, p1, q1 }); into.Add(new[] { p0, q1, q0 }); }
                    else { into.Add(new[] { p0, p1, q0 }); into.Add(new[] { p1, q1, q0 }); }
                }
                else into.Add(new[] { p0, p1, q1, q0 });
                p0 = q0; p1 = q1;
            }
        }

        /// <summary>
        /// One Sutherland–Hodgman pass: keeps the part of poly where dot(p − at, dir) ≥ off,
        /// inserting the crossing point on every edge that changes side. Returns null when fewer
        /// than three vertices remain, which every caller treats as nothing left.
        /// </summary>
        static Vector2[] ClipHalf(Vector2[] poly, Vector2 at, Vector2 dir, float off)
        {
            var kept = new List<Vector2>(poly.Length + 2);
            for (int i = 0, n = poly.Length; i < n; i++)
            {
                Vector2 a = poly[i], b = poly[(i + 1) % n];
                float da = Vector2.Dot(a - at, dir) - off;
                float db = Vector2.Dot(b - at, dir) - off;
                if (da >= 0f) kept.Add(a);
                if ((da >= 0f) != (db >= 0f)) kept.Add(Vector2.Lerp(a, b, da / (da - db)));
            }
            return kept.Count < 3 ? null : kept.ToArray();
        }

        /// <summary>
        /// Clips against the four pane edges x = ±ha and y = ±hb in turn, stopping at the first
        /// empty result.
        /// </summary>
        static Vector2[] ClipRect(Vector2[] poly, float ha, float hb)
        {
            poly = ClipHalf(poly, new Vector2(-ha, 0f), Vector2.right, 0f); if (poly == null) return null;
            poly = ClipHalf(poly, new Vector2(ha, 0f), Vector2.left, 0f); if (poly == null) return null;
            poly = ClipHalf(poly, new Vector2(0f, -hb), Vector2.up, 0f); if (poly == null) return null;
            return ClipHalf(poly, new Vector2(0f, hb), Vector2.down, 0f);
        }

        /// <summary>
        /// Shoelace area and centroid. The signed sums share the sign of a, so the centroid is
        /// right for either winding and the returned area is positive. A near-zero area returns 0
        /// with the first vertex as centroid, which callers reject through their area thresholds.
        /// </summary>
        static float Area(Vector2[] p, out Vector2 centroid)
        {
            float a = 0f, cx = 0f, cy = 0f;
            for (int i = 0, n = p.Length; i < n; i++)
            {
                Vector2 A = p[i], B = p[(i + 1) % n];
                float t = A.x * B.y - B.x * A.y;
                a += t;
                cx += (A.x + B.x) * t;
                cy += (A.y + B.y) * t;
            }
            if (Mathf.Abs(a) < 1e-9f) { centroid = p[0]; return 0f; }
            centroid = new Vector2(cx / (3f * a), cy / (3f * a));
            return Mathf.Abs(a) * 0.5f;
        }

        /// <summary>
        /// Finds the pane border the polygon runs along longest: for each edge (left, right,
        /// bottom, top) it takes the span of the vertices lying within 0.002 of it. inward points
        /// into the pane from the best edge, and onEdge is c projected onto that edge. Returns true
        /// only if the span exceeds 0.01; on equal spans the earlier edge wins.
        /// </summary>
        static bool Along(Vector2[] poly, float ha, float hb, Vector2 c, out Vector2 inward, out Vector2 onEdge)
        {
            float bestLen = 0f;
            inward = onEdge = Vector2.zero;
            for (int e = 0; e < 4; e++)
            {
                float lo = float.MaxValue, hi = float.MinValue;
                foreach (Vector2 v in poly)
                {
                    bool here = e == 0 ? v.x <= -ha + 0.002f
                              : e == 1 ? v.x >= ha - 0.002f
                              : e == 2 ? v.y <= -hb + 0.002f
                              :          v.y >= hb - 0.002f;
                    if (!here) continue;
                    float along = e < 2 ? v.y : v.x;
                    lo = Mathf.Min(lo, along);
                    hi = Mathf.Max(hi, along);
                }
                if (hi - lo <= bestLen) continue;
                bestLen = hi - lo;
                inward = e == 0 ? Vector2.right
                       : e == 1 ? Vector2.left
                       : e == 2 ? Vector2.up : Vector2.down;
                onEdge = e == 0 ? new Vector2(-ha, c.y)
                       : e == 1 ? new Vector2(ha, c.y)
                       : e == 2 ? new Vector2(c.x, -hb)
                       :          new Vector2(c.x, hb);
            }
            return bestLen > PileStill;
        }

        /// <summary>
        /// Turns one pane polygon into a rigidbody shard centred on its centroid c, with its own
        /// Prism mesh, a box collider over its 2D bounds, and a mass from its area. A delay above
        /// 0.01 parks the shard as kinematic and stores its launch velocity and spin on the enabled
        /// SwingShard; otherwise it is launched now and that component is disabled.
        /// </summary>
        static Collider Piece(Vector2[] poly, Vector2 c, float area, Vector3 pos, Quaternion rot, Vector3 vel, float spin, float delay)
        {
            // Room may recycle the oldest shard, or evict shards to make space, before this one is
            // queued.
            GameObject go = Room();
            var local = new Vector2[poly.Length];
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = -min;
            for (int i = 0; i < poly.Length; i++)
            {
                local[i] = poly[i] - c;
                min = Vector2.Min(min, local[i]);
                max = Vector2.Max(max, local[i]);
            }
            if (go == null) go = Made();

            // Each panel piece gets its own mesh, recorded in shard.owned.
            Mesh mesh = Prism(local);
            var filter = go.GetComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            go.transform.SetPositionAndRotation(pos, rot);
            go.transform.localScale = Vector3.one;

            var col = go.GetComponent<BoxCollider>();
            col.center = new Vector3((min.x + max.x) * 0.5f, (min.y + max.y) * 0.5f, 0f);
            col.size = new Vector3(max.x - min.x, max.y - min.y, Mathf.Max(Thick, 0.004f));
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            go.layer = 2;

            var rb = go.GetComponent<Rigidbody>();
            // Mass grows with area times Thick, floored at 0.004; an area of 0.01 gives 0.01 ×
            // 0.007 × 2500 = 0.175.
            rb.mass = Mathf.Max(0.004f, area * Thick * 2500f);
            rb.linearDamping = 0.05f;
            rb.angularDamping = 0.2f;
            Vector3 we = Random.insideUnitSphere * spin;
            var shard = go.GetComponent<SwingShard>();
            shard.owned = mesh;
            if (delay > PileStill)
            {
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.isKinematic = true;
                shard.releaseAt = Time.time + delay;
                shard.vel = vel;
                shard.spin = we;
                shard.enabled = true;
            }
            else
            {
                rb.linearVelocity = vel;
                rb.angularVelocity = we;
                shard.enabled = false;
            }

            _live.Enqueue(go);
            Track(rb);
            return col;
        }

        /// <summary>
        /// Leaves a border strip stuck in the frame as a mesh-only object with no collider or
        /// rigidbody, parented to frame with its world pose kept. It is not queued in _live and
        /// does not count toward MaxShards; instead it is recorded in _teeth, and its bounds widen
        /// _teethBox for ShootTeeth.
        /// </summary>
        static void Tooth(Vector2[] poly, Vector2 c, Vector3 pos, Quaternion rot, Transform frame)
        {
            var local = new Vector2[poly.Length];
            for (int i = 0; i < poly.Length; i++)
                local[i] = poly[i] - c;

            var go = new GameObject("GlassTooth",
                typeof(MeshFilter), typeof(MeshRenderer), typeof(SwingShard));
            Mesh mesh = Prism(local);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = _mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.transform.SetPositionAndRotation(pos, rot);
            go.transform.SetParent(frame, true);
            var shard = go.GetComponent<SwingShard>();
            shard.owned = mesh;
            shard.enabled = false;
            go.layer = 2;

            _teeth.Add(r);
            if (_teethBox.size == Vector3.zero) _teethBox = r.bounds;
            else _teethBox.Encapsulate(r.bounds);
        }

        /// <summary>
        /// Destroys every queued shard and every tooth and clears SwingPieces, then empties the
        /// tracking ring so that WakeHanging and SettlePiles see no stale slots. Returns the number
        /// of objects destroyed, counting only those still alive.
        /// </summary>
        public static int ClearAll()
        {
            int gone = 0;
            SwingPieces.Clear();
            while (_live.Count > 0)
            {
                GameObject o = _live.Dequeue();
                if (o != null) { UnityEngine.Object.Destroy(o); gone++; }
            }
            for (int i = 0; i < _teeth.Count; i++)
                if (_teeth[i] != null)
                {
                    UnityEngine.Object.Destroy(_teeth[i].gameObject);
                    gone++;
                }
            _teeth.Clear();
            _teethBox = default(Bounds);
            System.Array.Clear(_bodies, 0, _bodies.Length);
            _bodyHead = _sweep = 0;
            return gone;
        }

        /// <summary>
        /// Knocks loose every tooth whose bounds, grown by 0.03, the segment from a to b passes
        /// through; the union box grown by 0.05 rejects a miss in one test. The list is walked
        /// backwards so RemoveAt skips no entries, and destroyed teeth are pruned along the way.
        /// </summary>
        public static void ShootTeeth(Vector3 a, Vector3 b)
        {
            if (_teeth.Count == 0) return;
            Vector3 to = b - a;
            float dist = to.magnitude;
            if (dist < 0.0001f) return;
            var beam = new Ray(a, to / dist);

            var span = _teethBox;
            span.Expand(0.05f);
            if (!span.IntersectRay(beam, out float entry) || entry > dist)
                return;

            for (int i = _teeth.Count - 1; i >= 0; i--)
            {
                Renderer r = _teeth[i];
                if (r == null)
                {
                    _teeth.RemoveAt(i);
                    continue;
                }
                Bounds b2 = r.bounds;
                b2.Expand(0.03f);
                if (!b2.IntersectRay(beam, out float hit) || hit > dist) continue;
                _teeth.RemoveAt(i);
                Knock(r, to / dist);
            }
        }

        /// <summary>
        /// Frees one tooth: detaches it, then adds a box collider sized from its mesh bounds and a
        /// rigidbody launched along the shot at 1.5–3 with some scatter. It plays the tinkle and is
        /// then queued and tracked like any shard. Unless SwingPieces.Stay is set, the oldest
        /// queued shards are destroyed first to stay under MaxShards.
        /// </summary>
        static void Knock(Renderer r, Vector3 dir)
        {
            GameObject go = r.gameObject;
            go.transform.SetParent(null, true);
            var filter = go.GetComponent<MeshFilter>();
            Bounds bounds = filter != null && filter.sharedMesh != null
                ? filter.sharedMesh.bounds
                : new Bounds(Vector3.zero, Vector3.one * 0.05f);
            var col = go.AddComponent<BoxCollider>();
            col.center = bounds.center;
            col.size = new Vector3(bounds.size.x, bounds.size.y, Mathf.Max(Thick, 0.004f));
            var rb = go.AddComponent<Rigidbody>();
            rb.mass = Mathf.Max(0.004f, bounds.size.x * bounds.size.y * 0.5f * Thick * 2500f);
            rb.linearDamping = 0.05f;
            rb.angularDamping = 0.2f;
            rb.linearVelocity = dir * Random.Range(1.5f, 3f) + Random.insideUnitSphere * 0.4f;
            rb.angularVelocity = Random.insideUnitSphere * 8f;
            SwingSfx.GlassTinkle(go.transform.position);
            while (!SwingPieces.Stay && _live.Count >= MaxShards)
            {
                GameObject old = _live.Dequeue();
                if (old) UnityEngine.Object.Destroy(old);
            }
            _live.Enqueue(go);
            Track(rb);
        }

        /// <summary>
        /// Tempered break: scatters 40–300 stock shapes instead of cutting polygons, about one per
        /// 0.0011 of pane area, so an area of 0.1 gives 91. Spawn points are sampled on the surface
        /// mesh, weighted toward faces turned to the hit, when Faces can read that mesh; otherwise
        /// they are uniform inside the pane box. carry is added to every piece, and each piece
        /// ignores the listed colliders.
        /// </summary>
        static void Crumble(Bounds pane, MeshFilter surface, Vector3 origin, Vector3 normal,
            Vector3 d, Vector3 slide, float glance, float scale,
            float halfA, float halfB, Vector3 carry, List<Collider> ignore)
        {
            float area = 4f * halfA * halfB;
            float capMassive = scale > 0.6f ? 0.55f : 1.2f;
            int n = Mathf.Clamp(Mathf.RoundToInt(Mathf.Min(area, capMassive) / 0.0011f), 40, 300);

            bool onGlass = Faces(surface, d);

            for (int i = 0; i < n; i++)
            {
                Vector3 at;
                Vector3 sprayNormal = normal;
                Vector3 sprayDir = slide;
                float sprayGlance = glance;
                if (onGlass)
                {
                    OnGlass(d, out at, out sprayNormal, out sprayDir, out sprayGlance);
                    // Each point is lifted up to 0.08 off the face along its normal, toward the
                    // side the hit travels.
                    at += sprayNormal * Random.Range(0f, 0.08f);
                }
                else
                {
                    at = new Vector3(
                        Random.Range(pane.min.x, pane.max.x),
                        Random.Range(pane.min.y, pane.max.y),
                        Random.Range(pane.min.z, pane.max.z));
                }
                // faceNear is 1 at the impact and 0 from 0.8 away, which scales the normal speed
                // between 0.5 and 1.5 times.
                float faceNear = 1f - Mathf.Clamp01((at - origin).magnitude / 0.8f);
                Vector3 vel = sprayNormal * Random.Range(0.8f, 2.5f) * (0.5f + faceNear)
                    + sprayDir * (1.5f * sprayGlance)
                    + Random.insideUnitSphere * 0.7f + carry;

                // 40% become larger irregular pieces 0.04–0.08 across and 0.005 thick. The rest
                // are small squares of 0.015–0.03, all 0.008 thick, since every size here exceeds
                // that cap.
                if (Random.value < 0.4f)
                {
                    float size = Random.Range(0.04f, 0.08f);
                    Spawn(_shapes[Random.Range(8, 12)], at, sprayNormal, Random.onUnitSphere,
                        size, size * Random.Range(0.8f, 1.3f), vel, 10f,
                        Random.Range(10f, 18f), 0.005f, ignore);
                }
                else
                {
                    float size = Random.Range(0.015f, 0.03f);
                    Spawn(_shapes[_shapes.Length - 1], at, sprayNormal, Random.onUnitSphere,
                        size, size, vel, 15f, Random.Range(10f, 18f),
                        Mathf.Min(size, 0.008f), ignore);
                }
            }
            _faces.Clear();
        }

        /// <summary>
        /// One world-space triangle: corner a, edges ab and ac, and unit normal n turned to face
        /// the hit. upTo and plainTo are running totals up to and including this face, so OnGlass
        /// can pick a face with a single uniform roll.
        /// </summary>
        struct Face
        {
            public Vector3 a, ab, ac, n;
            public float upTo;
            public float plainTo;
        }

        /// <summary>
        /// Reads the surface mesh into _faces in world space, weighting each triangle by its
        /// doubled area times how squarely it faces d. Only triangle-topology submeshes are read.
        /// Returns false when there is no mesh, the mesh is not CPU-readable, or every triangle is
        /// degenerate; Crumble then samples the box instead.
        /// </summary>
        static bool Faces(MeshFilter mf, Vector3 d)
        {
            _faces.Clear();
            _facesAll = _facesPlain = 0f;
            Mesh m = mf != null ? mf.sharedMesh : null;
            if (m == null || !m.isReadable)
                return false;

            Matrix4x4 to = mf.transform.localToWorldMatrix;
            m.GetVertices(_verts);
            for (int sub = 0; sub < m.subMeshCount; sub++)
            {
                if (m.GetTopology(sub) != MeshTopology.Triangles) continue;
                m.GetTriangles(_tris, sub);
                for (int i = 0; i + 2 < _tris.Count; i += 3)
                {
                    Vector3 a = to.MultiplyPoint3x4(_verts[_tris[i]]);
                    Vector3 ab = to.MultiplyPoint3x4(_verts[_tris[i + 1]]) - a;
                    Vector3 ac = to.MultiplyPoint3x4(_verts[_tris[i + 2]]) - a;
                    Vector3 cross = Vector3.Cross(ab, ac);
                    float area = cross.magnitude;
                    // Degenerate triangles are skipped so the normal is never divided by a
                    // near-zero length.
                    if (area < 1e-7f) continue;
                    Vector3 n = cross / area;
                    float pull = Vector3.Dot(n, d);
                    // Normals are flipped to face along d, so pull is never negative and every
                    // sampling weight stays non-negative.
                    if (pull < 0f) { n = -n; pull = -pull; }
                    _facesAll += area * pull;
                    _facesPlain += area;
                    _faces.Add(new Face
                    {
                        a = a, ab = ab, ac = ac, n = n,
                        upTo = _facesAll, plainTo = _facesPlain
                    });
                }
            }
            // Buffers are cleared so they hold no mesh data between calls.
            _verts.Clear();
            _tris.Clear();

            // If the facing weight is under 0.1% of the plain area, as when d lies in the surface
            // plane, sampling falls back to area alone so the roll is not drawn from a near-zero
            // total.
            _byArea = _facesAll <= _facesPlain * 0.001f;
            return _faces.Count > 0;
        }

        /// <summary>
        /// Picks one face with probability proportional to its weight by scanning the running
        /// totals, with the last face catching any rounding overshoot. It then takes a uniform
        /// point on that face: s and t past the diagonal are mirrored back into the triangle. Like
        /// Break, it returns that face's normal, the unit in-plane slide of d, and its glance.
        /// </summary>
        static void OnGlass(Vector3 d, out Vector3 p, out Vector3 n,
            out Vector3 slide, out float glance)
        {
            float roll = Random.value * (_byArea ? _facesPlain : _facesAll);
            int f = 0;
            while (f < _faces.Count - 1 && (_byArea ? _faces[f].plainTo : _faces[f].upTo) < roll)
                f++;
            var face = _faces[f];
            float s = Random.value, t = Random.value;
            if (s + t > 1f) { s = 1f - s; t = 1f - t; }
            p = face.a + face.ab * s + face.ac * t;
            n = face.n;
            slide = d - n * Vector3.Dot(d, n);
            glance = Mathf.Clamp01(slide.magnitude);
            slide = glance > 0.001f ? slide / slide.magnitude : Vector3.zero;
        }

        /// <summary>
        /// Places one stock shape: local z along normal, local y along the part of along lying in
        /// the face, then a roll of ±10°. The x and y scale set width and length, and a z scale of
        /// thick / Thick makes the unit slab thick deep. Mass uses half of width × length, and the
        /// listed colliders that are enabled and active are excluded for this shard.
        /// </summary>
        static void Spawn(Mesh shape, Vector3 pos, Vector3 normal, Vector3 along,
            float wid, float len, Vector3 vel, float spin, float life,
            float thick = 0.007f,
            List<Collider> ignore = null)
        {
            GameObject go = Room();
            if (go == null) go = Made();
            go.GetComponent<MeshFilter>().sharedMesh = shape;

            Vector3 a = Vector3.ProjectOnPlane(along, normal);
            // An along parallel to normal has no in-plane part, so an arbitrary perpendicular is
            // used instead.
            if (a.sqrMagnitude < 1e-6f)
                a = Vector3.Cross(normal, Vector3.right);
            go.transform.SetPositionAndRotation(pos,
                Quaternion.LookRotation(normal, a.normalized)
                * Quaternion.Euler(0f, 0f, Random.Range(-10f, 10f)));
            go.transform.localScale = new Vector3(wid, len, thick / Thick);

            var col = go.GetComponent<BoxCollider>();
            col.center = Vector3.zero;
            // The collider covers 80% × 90% of the unit shape. Its local depth is at least
            // 0.000028 / thick, which after the thick / Thick scale is at least 0.004 in world
            // units: thick 0.002 gives local 0.014 and world 0.004, while thick 0.007 keeps 0.007.
            col.size = new Vector3(0.8f, 0.9f,
                Mathf.Max(Thick, 0.000028f / thick));

            var shard = go.GetComponent<SwingShard>();
            if (ignore != null)
                for (int i = 0; i < ignore.Count; i++)
                {
                    Collider c = ignore[i];
                    if (c != null && c.enabled && c.gameObject.activeInHierarchy)
                    {
                        UnityEngine.Physics.IgnoreCollision(col, c, true);
                        shard.Ignoring(c);
                    }
                }
            go.layer = 2;

            var rb = go.GetComponent<Rigidbody>();
            rb.mass = Mathf.Max(0.004f, wid * len * 0.5f * thick * 2500f);
            rb.linearDamping = 0.05f;
            rb.angularDamping = 0.2f;
            rb.linearVelocity = vel;
            rb.angularVelocity = Random.insideUnitSphere * spin;
            // Woken explicitly so that a recycled body that was asleep starts moving.
            rb.WakeUp();
            shard.enabled = false;

            _live.Enqueue(go);
            Track(rb);
        }

        /// <summary>
        /// Makes space in _live before a new shard. It returns null at once while SwingPieces.Stay
        /// is set; otherwise it drops the oldest entries until the queue is below MaxShards. The
        /// first dropped entry that Reusable accepts is reset with Again and returned, and the
        /// others are destroyed; the returned object stays out of the queue until the caller
        /// enqueues it, and null tells the caller to use Made.
        /// </summary>
        static GameObject Room()
        {
            if (SwingPieces.Stay) return null;
            while (_live.Count >= MaxShards)
            {
                GameObject old = _live.Dequeue();
                if (old)
                {
                    if (Reusable(old))
                    {
                        old.GetComponent<SwingShard>().Again();
                        return old;
                    }
                    UnityEngine.Object.Destroy(old);
                }
            }
            return null;
        }

        /// <summary>
        /// Ring of tracked bodies, written by Track at _bodyHead over the oldest slot. _was and
        /// _stillFor hold each slot's last checked position and its count of still checks for
        /// SettlePiles.
        /// </summary>
        static readonly Rigidbody[] _bodies = new Rigidbody[MaxShards];
        /// <summary>
        /// Fixed buffer for the overlap query in Touching; results beyond 16 are not seen.
        /// </summary>
        static readonly Collider[] _touch = new Collider[16];
        static readonly Vector3[] _was = new Vector3[MaxShards];
        static readonly byte[] _stillFor = new byte[MaxShards];
        static readonly List<Rigidbody> _settle = new List<Rigidbody>(MaxShards);
        /// <summary>
        /// _sweep is the slot where the round-robin in WakeHanging resumes.
        /// </summary>
        static int _bodyHead, _sweep;
        static SwingShardWaker _waker;
        /// <summary>
        /// WakeHanging inspects 24 slots per call, so a full pass over 700 slots takes 30 calls.
        /// Bodies below FallenY are destroyed, and Under is how far below a sleeping body the
        /// ground is searched for.
        /// </summary>
        const int WakeChecks = 24;
        const float FallenY = -200f;
        const float Under = 0.3f;

        /// <summary>
        /// SettlePiles runs at most once every PileEvery seconds. A body counts as still when it
        /// has moved less than PileStill since the last check, and it is put to sleep after
        /// PileLooks such checks in a row.
        /// </summary>
        static float _pileAt;
        const float PileEvery = 0.5f;
        const float PileStill = 0.01f;
        const int PileLooks = 2;

        /// <summary>
        /// Builds a fresh shard with every component that Piece and Spawn fetch, using the shared
        /// material with shadows off.
        /// </summary>
        static GameObject Made()
        {
            var go = new GameObject("Shard",
                typeof(MeshFilter), typeof(MeshRenderer),
                typeof(BoxCollider), typeof(Rigidbody),
                typeof(SwingShard));
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = _mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        /// <summary>
        /// A queued object may be recycled only if it is an active root, its SwingShard is present
        /// and disabled (no delayed launch pending), its body is not kinematic, and it still has a
        /// collider, a filter and a renderer. A knocked tooth passes these tests too.
        /// </summary>
        static bool Reusable(GameObject old)
        {
            if (old.transform.parent != null || !old.activeSelf) return false;
            var shard = old.GetComponent<SwingShard>();
            if (shard == null || shard.enabled) return false;
            var rb = old.GetComponent<Rigidbody>();
            return rb != null && !rb.isKinematic
                && old.GetComponent<BoxCollider>() != null
                && old.GetComponent<MeshFilter>() != null
                && old.GetComponent<MeshRenderer>() != null;
        }

        /// <summary>
        /// Writes the body into the next ring slot with its current position and a zero still
        /// count, so the slot's previous body simply stops being watched. The waker object is
        /// created the first time any body is tracked, and with SwingPieces.Stay set the body is
        /// also handed to SwingPieces.
        /// </summary>
        static void Track(Rigidbody rb)
        {
            _bodies[_bodyHead] = rb;
            _was[_bodyHead] = rb.position;
            _stillFor[_bodyHead] = 0;
            _bodyHead = (_bodyHead + 1) % MaxShards;
            if (_waker == null)
                _waker = new GameObject("~GlassShardWaker").AddComponent<SwingShardWaker>();
            if (SwingPieces.Stay)
                SwingPieces.Track(rb.gameObject);
        }

        /// <summary>
        /// Runs SettlePiles, then checks the next 24 ring slots. Bodies that have fallen below
        /// −200, or that SwingBreakable.Lost reports, are destroyed. A sleeping, non-kinematic body
        /// with nothing within 0.3 straight below and no non-shard collider touching it is woken,
        /// so shards left asleep after their support vanished fall again.
        /// </summary>
        internal static void WakeHanging()
        {
            SettlePiles();
            for (int n = 0; n < WakeChecks; n++)
            {
                Rigidbody rb = _bodies[_sweep];
                _sweep = (_sweep + 1) % MaxShards;
                if (rb == null) continue;
                if (rb.position.y < FallenY || SwingBreakable.Lost(rb))
                    UnityEngine.Object.Destroy(rb.gameObject);
                else if (!rb.isKinematic && rb.IsSleeping() &&
                    !Physics.Raycast(rb.position, Vector3.down, Under, -1, QueryTriggerInteraction.Ignore) &&
                    !Touching(rb))
                    rb.WakeUp();
            }
        }

        /// <summary>
        /// Tests a box 0.005 larger on every side than the body's collider in world space.
        /// Colliders of other shards are not counted, so a shard resting only on shards counts as
        /// untouched. Each buffer entry is nulled after reading so the static buffer holds no
        /// references.
        /// </summary>
        static bool Touching(Rigidbody rb)
        {
            var col = rb.GetComponent<BoxCollider>();
            if (col == null) return false;
            Transform t = col.transform;
            Vector3 half = Vector3.Scale(col.size, t.lossyScale) * 0.5f;
            half = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z)) + Vector3.one * 0.005f;
            int n = Physics.OverlapBoxNonAlloc(t.TransformPoint(col.center),
                half, _touch, t.rotation, -1, QueryTriggerInteraction.Ignore);
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                Collider c = _touch[i];
                _touch[i] = null;
                if (c == null || c == col || any) continue;
                Rigidbody other = c.attachedRigidbody;
                if (other != null &&
                    other.GetComponent<SwingShard>() != null)
                    continue;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Puts to sleep shards that keep creeping without getting anywhere, such as pieces
        /// jittering in a pile. Kinematic or sleeping bodies reset their count. A body that moved
        /// less than 0.01 since the previous check gains a count, saturating at 255, otherwise the
        /// count resets; two such checks in a row, about a second, send it to sleep after the scan.
        /// </summary>
        static void SettlePiles()
        {
            // The pass is skipped until the scheduled time. A clock more than a second before the
            // schedule also lets it run, since the schedule is only ever set 0.5 s ahead.
            if (Time.time < _pileAt && Time.time > _pileAt - 1f)
                return;
            _pileAt = Time.time + PileEvery;
            _settle.Clear();
            for (int i = 0; i < MaxShards; i++)
            {
                Rigidbody rb = _bodies[i];
                if (rb == null) continue;
                Vector3 now = rb.position;
                if (rb.isKinematic || rb.IsSleeping())
                {
                    _stillFor[i] = 0;
                    _was[i] = now;
                    continue;
                }
                if ((now - _was[i]).sqrMagnitude < PileStill * PileStill)
                {
                    if (_stillFor[i] < byte.MaxValue) _stillFor[i]++;
                }
                else
                {
                    _stillFor[i] = 0;
                }
                _was[i] = now;
                if (_stillFor[i] >= PileLooks) _settle.Add(rb);
            }
            for (int i = 0; i < _settle.Count; i++)
                _settle[i].Sleep();
            _settle.Clear();
        }

        /// <summary>
        /// Creates the shared material and the stock shapes, once each. The two checks are
        /// separate, so a material lost later is rebuilt without rebuilding the shapes.
        /// </summary>
        static void Ensure()
        {
            if (_mat == null)
            {
                // The Standard shader is switched to alpha blending without depth writes, drawn in
                // the transparent queue, and tinted pale blue at 75% opacity.
                _mat = new Material(Shader.Find("Standard")) { name = "GlassShard" };
                _mat.color = new Color(0.75f, 0.85f, 0.95f, 0.75f);
                _mat.SetFloat("_Mode", 2f);
                _mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                _mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                _mat.SetInt("_ZWrite", 0);
                _mat.EnableKeyword("_ALPHABLEND_ON");
                _mat.renderQueue = 3000;
                _mat.SetFloat("_Glossiness", 0.9f);
                _mat.SetFloat("_Metallic", 0f);
            }
            if (_shapes != null) return;
            // A fixed seed makes the stock shapes the same on every run, independent of
            // UnityEngine.Random.
            var rng = new System.Random(7717);
            float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);
            var made = new List<Mesh>();
            for (int i = 0; i < 4; i++)
                made.Add(Prism(new[] {
                    new Vector2(-R(0.28f, 0.5f), -0.5f),
                    new Vector2(R(0.3f, 0.5f), -0.5f + R(0f, 0.12f)),
                    new Vector2(R(-0.15f, 0.15f), 0.5f) }));
            for (int i = 0; i < 4; i++)
                made.Add(Prism(new[] {
                    new Vector2(-0.5f, -0.5f),
                    new Vector2(0.5f, -0.5f + R(0f, 0.25f)),
                    new Vector2(R(0.1f, 0.5f), 0.5f),
                    new Vector2(-R(0.1f, 0.5f), 0.5f - R(0f, 0.3f)) }));
            // Indices 8–11 alternate between four and five corners, placed at jittered even angles
            // with radii of 0.32–0.5.
            for (int i = 0; i < 4; i++)
            {
                int k = 4 + (i % 2);
                var pts = new Vector2[k];
                for (int j = 0; j < k; j++)
                {
                    float a = (j + R(-0.25f, 0.25f)) / k * Mathf.PI * 2f;
                    float r = R(0.32f, 0.5f);
                    pts[j] = new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
                }
                made.Add(Prism(pts));
            }
            // The last shape, the unit square, is the one Crumble uses for its small chips.
            made.Add(Prism(new[] {
                new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f),
                new Vector2(0.5f, 0.5f), new Vector2(-0.5f, 0.5f) }));
            _shapes = made.ToArray();
        }

        /// <summary>
        /// Extrudes a 2D polygon into a slab Thick deep, centred on z = 0, giving each face its own
        /// vertices so that top, bottom and sides get flat normals: 6n vertices and 6(n − 2) + 6n
        /// indices. The polygon is first made counter-clockwise, on a copy so the caller's array is
        /// untouched, which makes the side normals point outward. The caps are fans from vertex 0,
        /// with the bottom's winding reversed, and at least three vertices are required.
        /// </summary>
        static Mesh Prism(Vector2[] poly)
        {
            int n = poly.Length;
            float twice = 0f;
            for (int i = 0; i < n; i++)
            {
                Vector2 p = poly[i], q = poly[(i + 1) % n];
                twice += p.x * q.y - q.x * p.y;
            }
            if (twice < 0f)
            {
                poly = (Vector2[])poly.Clone();
                System.Array.Reverse(poly);
            }

            float shell = 0.0035f;
            var v = new Vector3[n * 6];
            var w = new Vector3[n * 6];
            var tri = new int[(n - 2) * 6 + n * 6];
            int k = 0;

            for (int i = 0; i < n; i++)
            {
                v[i] = new Vector3(poly[i].x, poly[i].y, shell);
                w[i] = Vector3.forward;
                v[n + i] = new Vector3(poly[i].x, poly[i].y, -shell);
                w[n + i] = Vector3.back;
            }
            for (int i = 1; i + 1 < n; i++)
            {
                tri[k++] = 0; tri[k++] = i; tri[k++] = i + 1;
                tri[k++] = n; tri[k++] = n + i + 1; tri[k++] = n + i;
            }
            for (int i = 0; i < n; i++)
            {
                Vector2 a = poly[i], b = poly[(i + 1) % n];
                // (dy, −dx) is the edge's right-hand perpendicular, which points outward for a
                // counter-clockwise polygon.
                var edge = new Vector3(b.y - a.y, a.x - b.x, 0f);
                Vector3 slope = edge.normalized;
                int o = 2 * n + 4 * i;
                v[o]     = new Vector3(a.x, a.y, shell);
                v[o + 1] = new Vector3(b.x, b.y, shell);
                v[o + 2] = new Vector3(b.x, b.y, -shell);
                v[o + 3] = new Vector3(a.x, a.y, -shell);
                w[o]     = w[o + 1] = w[o + 2] = w[o + 3] = slope;
                tri[k++] = o; tri[k++] = o + 3; tri[k++] = o + 1;
                tri[k++] = o + 1; tri[k++] = o + 3; tri[k++] = o + 2;
            }

            var mesh = new Mesh { name = "GlassShard", vertices = v, normals = w, triangles = tri };
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
