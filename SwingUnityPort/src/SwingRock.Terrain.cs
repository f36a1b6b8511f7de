/*
 * Generates the island's landform and the stonework on it. Terrain samples radial rings inward
 * from each outline point into a hill mesh with scrub, rock and sand submeshes, then adds scrub
 * tufts, a five-rank cliff and shelf skirt, and seeded boulders along the coast. Hillside walks
 * the shelf list, building a block, sloped road or stair for each level, then adds parapets,
 * fences, lamps and a name board at fixed coordinates. StoneFlight and YardSteps are the stair
 * builders Hillside calls. LookMaterials fills the shared material fields the other methods read,
 * and returns early once they exist.
 */
namespace Swing.UnityPort
{
    using System.Collections.Generic;
    using UnityEngine;
    using Rendering = UnityEngine.Rendering;

    public sealed partial class SwingRock : MonoBehaviour
    {
        static void Terrain()
        {
            // The hill's vertices are stored ring-major per outline point, so the k-th sample of
            // point i sits at index i * R + k; every later index calculation depends on that
            // layout.
            int n = _outline.Count, R = Rings.Length;
            float sea = SeaY;
            // Every ring of samples steps from its brow point toward this fixed point.
            Vector2 cov = new Vector2(0f, -9f);
            // Does this vertex lie inside the level's own footprint?
            bool inner(Vector3 cj) => Mathf.Abs(cj.x) < 73.4f && cj.z > -81.4f && cj.z < 63.4f;

            // ─── One ring of radial samples per outline point ───
            var verts = new List<Vector3>(n * R);
            for (int i = 0; i < n; i++)
            {
                // The Max guard keeps the division finite if a brow point sits on the target point
                // itself.
                Vector2 p = _brow[i], inward = cov - p; float rmax = inward.magnitude; inward /= Mathf.Max(rmax, 0.01f);
                for (int k = 0; k < R; k++)
                {
                    // The ring distance is clamped to stop one unit short of the target. For
                    // example, a brow point at (0, 40) lies 49 units from (0, -9), so a ring
                    // distance of 60 is cut to 48 and the sample lands at (0, -8).
                    Vector2 q = p + inward * Mathf.Min(Rings[k], rmax - 1f);
                    // Only the ground position comes from the ring; the height is taken from
                    // TerrainY at that spot.
                    verts.Add(V(q.x, TerrainY(q.x, q.y), q.y));
                }
            }
            // The capacities are starting sizes only; the lists grow as needed.
            var sandT = new List<int>(2048); var rockT = new List<int>(8192); var scrubT = new List<int>(16384);
            var shrubs = new List<Vector3>(256);
            // Every triangle is wound to face up, then sorted into sand, rock or scrub.
            void tri(int a, int b, int c)
            {
                // The cross product's y sign shows whether the triangle as given faces down. In
                // that case, swapping b and c flips both its winding and its normal.
                Vector3 va = verts[a], vb = verts[b], vc = verts[c];
                Vector3 nrm = Vector3.Cross(vb - va, vc - va);
                if (nrm.y < 0f) { int s = b; b = c; c = s; nrm = -nrm; }
                // The normal's y component is the cosine of the slope. Any triangle with up below
                // 0.8 (steeper than about 37 degrees) goes to rock unless OnSand claims it first,
                // because the sand test is made before the slope test.
                Vector3 cq = (va + vb + vc) / 3f; float up = nrm.normalized.y;
                List<int> L = OnSand(cq.x, cq.z, cq.y) ? sandT : up < 0.8f ? rockT : scrubT;
                L.Add(a); L.Add(b); L.Add(c);
                // Shrub spots are centroids of scrub triangles that are outside the footprint and
                // not on a shelf, thinned further by a hash threshold.
                if (L == scrubT && !inner(cq) && !ShelfAt(cq.x, cq.z, out _) && Hash(cq.x, cq.z, 21) < 0.16f) shrubs.Add(cq);
            }
            for (int i = 0; i < n; i++)
            {
                // The modulo closes the loop, so the last outline point joins back to the first.
                int i2 = (i + 1) % n;
                for (int k = 0; k + 1 < R; k++)
                {
                    // Corners a and b are ring k of two neighbouring outline points, and d and c
                    // are ring k + 1. The quad spans one step along the coast and one step inward.
                    int a = i * R + k, b = i2 * R + k, c = i2 * R + k + 1, d = i * R + k + 1;
                    // Skip the footprint only where the whole quad lies inside it.
                    if (inner(verts[a]) && inner(verts[b]) && inner(verts[c]) && inner(verts[d])) continue;
                    // The split winding is not checked here because tri turns each triangle
                    // face-up itself.
                    tri(a, b, c); tri(a, c, d);
                }
            }
            // Three submeshes, so the surface is three materials without being three meshes.
            var m = new Mesh { name = "RockHill", subMeshCount = 3 };
            // Meshes default to 16-bit indices, which address at most 65535 vertices, so larger
            // meshes switch to 32-bit indices.
            if (verts.Count > 65000) m.indexFormat = Rendering.IndexFormat.UInt32;
            // The submesh order (scrub 0, rock 1, sand 2) must match the sharedMaterials array
            // order set below.
            m.SetVertices(verts); m.SetTriangles(scrubT, 0); m.SetTriangles(rockT, 1); m.SetTriangles(sandT, 2);
            // Generated meshes go into _meshes along with the boulder meshes made further down.
            m.RecalculateNormals(); m.RecalculateBounds(); _meshes.Add(m);
            var go = new GameObject("Island hill", typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(_isle, false);
            go.GetComponent<MeshFilter>().sharedMesh = m;
            go.GetComponent<MeshRenderer>().sharedMaterials = new[] { _scrub, _rockM, _sand };
            // The collider reuses the render mesh, so slopes that can be walked match what is
            // drawn.
            go.AddComponent<MeshCollider>().sharedMesh = m;
            _made++;
            // Scrub: little tufts on the scrub slopes.
            foreach (var s in shrubs)
            {
                // w scales the tuft: hh = 0.5 + 0.9 * w, so w = 0.5 gives hh = 0.95. b picks the
                // light or dark leaf.
                float w = Hash(s.x, s.z, 22), b = Hash(s.z, s.x, 23), hh = 0.5f + 0.9f * w;
                Dress(b < 0.5f ? _leaf : _leafDark,
                      s + V(-hh * 0.6f, -0.15f, -hh * 0.5f), s + V(hh * 0.6f, hh * 0.55f, hh * 0.5f));
                // A second, dark tuft is added only when b exceeds DeckY. It is offset toward
                // negative z.
                if (b > DeckY) Dress(_leafDark, s + V(hh * 0.2f, -0.1f, -hh * 0.9f), s + V(hh * 0.9f, hh * 0.35f, -hh * 0.1f));
            }

            // ─── The island's own cliff wall and shelf ──────────────────────────────────
            // Five ranks per outline point: 0 the brow, then down the cliff and out over the shelf to its base.
            var outer = new SwingDam.MeshB();
            // innerTop[k][i] holds rank k for outline point i, so each rank is one closed ring
            // around the island.
            var innerTop = new Vector3[5][];
            for (int k = 0; k < innerTop.Length; k++) innerTop[k] = new Vector3[n];
            // Beach weights are kept per point because the face-split loop and the boulder loop
            // both read them again.
            var beachW = new float[n];
            for (int i = 0; i < n; i++)
            {
                Vector2 p = _outline[i], rim = _brow[i], inw = InwardAt(i);
                float s1 = Noise(i, 0), s2 = Noise(i, 1), s3 = Noise(i, 2), bw = BeachW(p); beachW[i] = bw;
                bool seaward = Seaward(p);
                // The brow rank takes the height of the hill's first-ring vertex for this point,
                // so the cliff's top edge shares that height with the hill mesh.
                float topY = verts[i * R].y;
                innerTop[0][i] = V(rim.x, topY, rim.y);
                // Rank 1 sits a quarter (seaward) or 35% of the way from brow to outline. Away
                // from the sea it is also jittered inward by noise, and the jitter fades out as
                // the beach weight bw nears 1.
                Vector2 e1 = seaward ? Vector2.Lerp(rim, p, 0.25f) : Vector2.Lerp(rim, p, 0.35f) - inw * (0.5f * s1 * (1f - bw));
                // The cliff's first drop is 45% of the height above sea + 0.7, capped at
                // JettyHalf.
                float drop = Mathf.Min(JettyHalf, (topY - (sea + 0.7f)) * 0.45f);
                // Blending by bw moves the point from the cliff profile (bw 0) to the Cove height
                // (bw 1).
                innerTop[1][i] = V(e1.x, Mathf.Lerp(topY - drop + (seaward ? 0.2f : 0.7f) * s2 * Mathf.Clamp01(drop), Cove(e1.x, e1.y), bw), e1.y);
                Vector2 e2 = p - inw * ((seaward ? 0.15f : BT) * s3 * (1f - bw));
                // Rank 2 lies near the waterline. It runs from a noisy point above sea + 0.7 on
                // bare cliffs down to sea + 0.25 on a full beach.
                innerTop[2][i] = V(e2.x, Mathf.Lerp(sea + 0.7f + BT * s1, sea + 0.25f, bw), e2.y);
                // From rank 3 onward the points move past the outline, out to 7 units on a full
                // beach and 24 units at rank 4, so beaches get a wide shallow shelf under the sea.
                Vector2 e3 = p - inw * Mathf.Lerp(seaward ? 0.6f : 1.2f + 0.6f * s2, 7f, bw);
                innerTop[3][i] = V(e3.x, Mathf.Lerp(sea - 1.6f, Mathf.Min(Cove(e3.x, e3.y), sea - BT), bw), e3.y);
                Vector2 e4 = p - inw * Mathf.Lerp(seaward ? 1.8f : 3.4f, 24f, bw);
                innerTop[4][i] = V(e4.x, Mathf.Lerp(sea - HairY, Mathf.Min(Cove(e4.x, e4.y), sea - 1.8f), bw), e4.y);
            }
            // Where the beach runs on both sides of a span, its faces go to the sand shelf instead of the cliffs.
            var bottom = new SwingDam.MeshB();
            for (int i = 0; i < n; i++)
            {
                int i2 = (i + 1) % n;
                // A span counts as beach only when both of its ends have a weight above 0.5. A
                // span with just one beach end stays with the cliffs.
                bool corner = beachW[i] > 0.5f && beachW[i2] > 0.5f;
                for (int k = 0; k < 4; k++)
                {
                    Vector3 a = innerTop[k][i], b = innerTop[k][i2], c = innerTop[k + 1][i2], d = innerTop[k + 1][i];
                    // The summed inward directions are negated to give an outward direction for
                    // the span.
                    Vector2 inwd = InwardAt(i) + InwardAt(i2); inwd = -inwd;
                    // The quad normal is flipped to agree with a reference vector. For cliffs the
                    // reference is mostly outward with a little lift (0.25); for beach spans it is
                    // mostly upward (4).
                    var fn = Vector3.Cross(b - a, d - a); if (Vector3.Dot(fn, V(inwd.x, corner ? 4f : 0.25f, inwd.y)) < 0f) fn = -fn;
                    (corner ? bottom : outer).Quad(a, b, c, d, fn.normalized);
                }
            }
            Piece(_isle, "Island cliffs", _rockM, outer.Build("RockCliffs"), true, true);
            // The beach piece is built only if at least one span counted as beach.
            if (bottom.v.Count > 0) Piece(_isle, "The beach, under the sea", _sand, bottom.Build("RockBeachShelf"), true, false);

            // Boulders along the outer coastline, denser near the cove where there is no beach.
            var bouldersT = new Mesh[4];
            // Four boulder shapes come from seeds 11015, 15114, 19213 and 23312 and are shared by
            // every boulder placed.
            for (int bi = 0; bi < bouldersT.Length; bi++) { bouldersT[bi] = SwingDam.Boulder(11015 + bi * 4099, false, "RockTalus" + bi); _meshes.Add(bouldersT[bi]); }
            // The fixed seed makes the boulder layout repeat on every build. since holds the
            // coastline length walked since the last spot.
            var rnd = new System.Random(20676); var holder = Group("Boulders", _isle); float since = 0f;
            for (int i = 0; i < n; i++)
            {
                Vector2 p = _outline[i]; since += Vector2.Distance(p, _outline[(i + 1) % n]);
                bool nearCove = beachW[i] < 0.05f && Vector2.Distance(p, CoveC) < 26.5f;
                // Spots are spaced every 3.5 units of coastline near the cove and every 7
                // elsewhere. The counter resets before the skip tests below, so a skipped spot
                // still uses up its spacing.
                if (since < (nearCove ? 3.5f : 7f)) continue; since = 0f;
                if (Seaward(p) || beachW[i] > 0.05f) continue;
                // This rectangle of coast gets no boulders.
                if (p.y > PostV1 && p.x > -36f && p.x < SearchSlew) continue;
                Vector2 outward = -InwardAt(i);
                // Next(2) gives 0 or 1, so a spot gets one or two boulders, plus one more near the
                // cove.
                for (int count = 1 + rnd.Next(2) + (nearCove ? 1 : 0), j = 0; j < count; j++)
                {
                    // Each boulder is pushed 0.8 to 3.4 units out to sea and shifted up to 2 units
                    // either way along the coast, using the perpendicular of the outward
                    // direction.
                    Vector2 at = p + outward * (0.8f + (float)rnd.NextDouble() * 2.6f) + new Vector2(outward.y, -outward.x) * ((float)rnd.NextDouble() - 0.5f) * 4f;
                    float size = 1.6f + (float)rnd.NextDouble() * 2.2f;
                    float top = sea + 0.2f + (float)rnd.NextDouble() * 1.4f;
                    float tall = (top - (sea - 3f)) / 0.9f;
                    Transform bt = new GameObject("Boulder", typeof(MeshFilter), typeof(MeshRenderer)).transform;
                    bt.SetParent(holder, false);
                    bt.GetComponent<MeshFilter>().sharedMesh = bouldersT[rnd.Next(bouldersT.Length)];
                    // Only the first boulder at a spot uses the dry rock material; the others use
                    // the wet one.
                    bt.GetComponent<MeshRenderer>().sharedMaterial = j == 0 ? _rockM : _rockWet;
                    bt.localPosition = V(at.x, top - 0.45f * tall, at.y);
                    bt.localRotation = Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f);
                    bt.localScale = V(size, tall, size * (0.75f + (float)rnd.NextDouble() * BT));
                    // The box collider's size is in local units, so the transform's scale
                    // stretches it along with the mesh.
                    bt.gameObject.AddComponent<BoxCollider>().size = V(0.82f, 0.9f, 0.82f);
                    _made++;
                    if (j == 0) SurfRock(at + outward * (size * 0.45f), outward, 1);  // the first boulder of a spot is surfable on its sea side
                }
            }
        }

        static void Hillside()
        {
            // Both road legs take their height from a particular shelf's slope (index 6 or 8) at a
            // fixed v, so lamps and parapets follow the road surface.
            float Leg1(float u) => Shelves[6].Y(u, 82f);
            float Leg2(float u) => Shelves[8].Y(u, 75f);
            Transform works = Group("Hill works", null);
            // ═══ Each level's ground ═══
            foreach (var st in Shelves)
            {
                // Sampling the hill at the four corners and the centre and keeping the lowest
                // value makes the block reach the lowest ground under it.
                float topOf = Mathf.Min(Mathf.Min(Hill(st.u0, st.v0), Hill(st.u1, st.v0)), Mathf.Min(Hill(st.u0, st.v1), Hill(st.u1, st.v1)));
                topOf = Mathf.Min(topOf, Hill((st.u0 + st.u1) * 0.5f, (st.v0 + st.v1) * 0.5f));
                // The block is at most JettyHalf deep below that ground, but never reaches lower
                // than SeaY - 3.
                float bot = Mathf.Max(SeaY - 3f, topOf - JettyHalf);
                // Quays, ledges and shelves reaching past v = -96 always go all the way down to
                // SeaY - 3.
                if (st.kind == Ground.Quay || st.kind == Ground.Ledge || st.v0 < -96f) bot = SeaY - 3f;
                // Flat shelves: a filled block per kind of ground, with its surface trim.
                if (st.gu == 0f && st.gv == 0f) switch (st.kind)
                {
                    // A flat shelf (no gradient on either axis) becomes a block up to y0. Every
                    // kind except Crest and Yard also gets a surface layer inset 0.02 from each
                    // edge.
                    case Ground.Crest: B(works, st.name, _crestPave, V(st.u0, bot, st.v0), V(st.u1, st.y0, st.v1), true, true); break;
                    case Ground.Yard: B(works, st.name, _yardPave, V(st.u0, bot, st.v0), V(st.u1, st.y0, st.v1), true, true); break;
                    case Ground.Road: B(works, st.name, _rubble, V(st.u0, bot, st.v0), V(st.u1, st.y0, st.v1), true, true);
                        Trim(_asphalt, V(st.u0 + 0.02f, st.y0, st.v0 + 0.02f), V(st.u1 - 0.02f, st.y0 + 0.02f, st.v1 - 0.02f)); break;
                    case Ground.Quay: B(works, st.name, _quay, V(st.u0, bot, st.v0), V(st.u1, st.y0, st.v1), true, true);
                        Trim(_pave, V(st.u0 + 0.02f, st.y0, st.v0 + 0.02f), V(st.u1 - 0.02f, st.y0 + 0.02f, st.v1 - 0.02f)); break;
                    case Ground.Ledge: B(works, st.name, _rubble, V(st.u0, bot, st.v0), V(st.u1, st.y0, st.v1), true, true);
                        Trim(_kerbStone, V(st.u0 + 0.02f, st.y0, st.v0 + 0.02f), V(st.u1 - 0.02f, st.y0 + 0.03f, st.v1 - 0.02f)); break;
                    default: B(works, st.name, _rubble, V(st.u0, bot, st.v0), V(st.u1, st.y0, st.v1), true, true);
                        Trim(_pave, V(st.u0 + 0.02f, st.y0, st.v0 + 0.02f), V(st.u1 - 0.02f, st.y0 + 0.02f, st.v1 - 0.02f)); break;
                }
                else if (st.kind == default(Ground))
                {
                    // A sloped road: rubble body, asphalt deck, kerbs and a dashed centre line.
                    float span = st.v1 - st.v0, mid = (st.v0 + st.v1) * 0.5f; Vector3 a = V(st.u0, st.Y(st.u0, mid), mid), b = V(st.u1, st.Y(st.u1, mid), mid);
                    // The road body runs from bot to one unit above its highest end.
                    float raise = Mathf.Max(a.y, b.y) - bot + 1f;
                    TiltBox(works, st.name, _rubble, a, b, span, raise, 0f, true, true);
                    // The asphalt is 0.7 narrower than the body, which leaves room for the kerbs.
                    TiltBox(works, st.name + ", its asphalt", _asphalt, a, b, span - 0.7f, 0f, 0.02f, false, false);
                    // Kerbs run 0.18 in from each long edge and follow the slope sampled along
                    // that line.
                    foreach (float e in new[] { st.v0 + 0.18f, st.v1 - 0.18f })
                    { Vector3 ea = V(st.u0, st.Y(st.u0, e), e), eb = V(st.u1, st.Y(st.u1, e), e); TiltBox(works, "Kerb", _kerbStone, ea, eb, DeckY, 0.05f, 0.14f, false, false); }
                    // Dashes are 1.8 long and repeat every 4, starting 2 in and stopping short of
                    // u1 - 2. For u0 = 0 and u1 = 20, dashes start at 2, 6, 10 and 14. Their 0.021
                    // lift puts them just above the 0.02 used for the asphalt.
                    for (float x = st.u0 + 2f; x < st.u1 - 2f; x += 4f)
                    { Vector3 pa = V(x, st.Y(x, mid) + 0.021f, mid), pb = V(x + 1.8f, st.Y(x + 1.8f, mid) + 0.021f, mid); TiltBox(works, "Line", _paint, pa, pb, 0.12f, 0f, 0.004f, false, false); }
                }
                else if (st.kind == Ground.Flight) StoneFlight(works, st, bot);
                else if (st.kind == Ground.Steps) YardSteps(works, st, bot);
            }
            // The first two runs take each end's height from Leg1 or Leg2, so they follow the
            // sloped legs. The runs after them are level, at HairY, 12 or 3.
            Parapet(V(-46f, Leg1(-46f), 88.75f), V(34f, Leg1(34f), 88.75f), 0.95f, 0.45f, 1.2f);
            Parapet(V(-44.5f, Leg2(-44.5f), 81.75f), V(34f, Leg2(34f), 81.75f), 0.95f, 0.45f, 1.2f);
            Parapet(V(-60f, HairY, 88.75f), V(-46f, HairY, 88.75f), 0.95f, 0.45f, 1.2f);
            Parapet(V(-59.75f, HairY, 75f), V(-59.75f, HairY, Leg1V1), 0.95f, 0.45f, 1.2f);
            Parapet(V(-60f, HairY, 75.25f), V(-47.5f, HairY, 75.25f), 0.95f, 0.45f, 1.2f);
            Parapet(V(-45.75f, 12f, 64.2f), V(-45.75f, 12f, 75f), 0.95f, 0.45f, 1.2f);
            Fence(V(-45.5f, 12f, 74.75f), V(34f, 12f, 74.75f), 3f);
            Fence(V(34f, 12f, 81.75f), V(46f, 12f, 81.75f), 3f);
            Fence(V(45.75f, 12f, StairTopV), V(45.75f, 12f, 82f), 3f);
            Parapet(V(50.75f, HairY, 79.75f), V(PostU1, HairY, 79.75f), 0.95f, 0.45f, 1.2f);
            Parapet(V(50.75f, HairY, 76.25f), V(PostU1, HairY, 76.25f), 0.95f, 0.45f, 1.2f);
            Parapet(V(55.75f, HairY, PostV0), V(55.75f, HairY, PostV1), 0.95f, 0.45f, 1.2f);
            Parapet(V(46f, HairY, 79.75f), V(47.25f, HairY, 79.75f), 0.95f, 0.45f, 1.2f);
            Parapet(V(46f, HairY, 76.25f), V(47.25f, HairY, 76.25f), 0.95f, 0.45f, 1.2f);
            Parapet(V(46.3f, 12f, 67.75f), V(47.25f, 12f, 67.75f), 0.95f, 0.45f, 1.2f);
            Parapet(V(51.75f, 12f, 64.3f), V(51.75f, 12f, StairTopV), 0.95f, 0.45f, 1.2f);
            Parapet(V(50.75f, 12f, 67.75f), V(StairPadU1, 12f, 67.75f), 0.95f, 0.45f, 1.2f);
            Parapet(V(51.75f, 3f, StairFootV), V(51.75f, 3f, NetHalf), 0.95f, 0.45f, 1.2f);
            Parapet(V(46f, 3f, 91.75f), V(StairPadU1, 3f, 91.75f), 0.95f, 0.45f, 1.2f);

            // Street lamps along both road legs.
            foreach (float lx in new[] { -36f, -14f, 8f, 28f }) CityLamp(V(lx, Leg1(lx), 88.25f), new Vector3(0, 0, -1), 7.2f);
            foreach (float lz in new[] { -30f, -8f, 14f }) CityLamp(V(lz, Leg2(lz), 81.25f), new Vector3(0, 0, -1), 7.2f);
            // CityLamp returns a position that is then used to place the matching point light.
            Vector3 hairpinFootA = CityLamp(V(-59f, HairY, PostV0), new Vector3(0.7f, 0, 0.7f), 7.2f);
            Vector3 stairFootA = CityLamp(V(55.2f, HairY, 79.2f), new Vector3(-0.7f, 0, -0.7f), 7.2f);
            AddLight("road",
                SwingLairKit.Point(_dress, hairpinFootA, new Color(1f, 0.92f, 0.74f), 1.4f, 15f, "Hairpin lamp"), V(-40f, HairY, 82f), PostV1, true);
            Color wallLight = new Color(1f, 0.92f, 0.74f);
            AddLight("road", SwingLairKit.Point(_dress, stairFootA, wallLight, 1.3f, 14f, "Stairs' lamp"), V(50f, HairY, PostV1), PostV1, true);
            Booth(-59.5f, -57.7f, 86.2f, 88.4f, HairY, 0);
            Booth(54.1f, 55.55f, 76.45f, 78f, HairY, 2);
            // This run's last argument depends on SeaY, so its height changes with sea level.
            Parapet(V(-14f, 7.4f, -99.35f), V(PathHeadU1, 7.4f, -99.35f), 0.95f, 0.45f, 7.4f - SeaY + 2f);
            Parapet(V(-11.25f, 7.4f, PathV0), V(-11.25f, 7.4f, -94.9f), 0.95f, 0.45f, 2f);
            Parapet(V(-13.75f, 7.4f, -97.8f), V(-13.75f, 7.4f, -94.9f), 0.95f, 0.45f, 2f);
            Cyl(_root, "Mooring post", _steelDark, V(-35.9f, -1f, -100.1f), 0.36f, 0.6f, true, false);
            CityLamp(V(-36f, -1f, -98.1f), new Vector3(0.7f, 0, -0.7f), 5.5f);
            // The facility's name board: light lettering on a dark board.
            NameBoard(_root, V(44.8f, 5.2f, 90.5f), Vector3.left, 6.2f, 1.5f, "SWING DISTRICT", 0.42f, "CORRECTIONAL FACILITY", DeckY, new Color(0.1f, 0.12f, 0.12f), true);
        }
        // A cast-stone stair that climbs or falls along a sloped shelf: one slab per riser, a walkable ramp collider,
        // and a cheek with coping on each side.
        static void StoneFlight(Transform g, SwingRock.Shelf s, float bottom)
        {
            // A shelf with a gradient along u climbs along u; otherwise it is taken to climb along
            // v.
            bool alongU = s.gu != 0f;
            // The walk runs along a, the treads span w.
            Vector3 At(float a, float y, float w) => alongU ? V(a, y, w) : V(w, y, a);
            // y0 is the height at the near corner, and y1 is the height at the far end of the walk
            // axis.
            float aLo = alongU ? s.u0 : s.v0, aHi = alongU ? s.u1 : s.v1, wA = alongU ? s.v0 : s.u0, wB = alongU ? s.v1 : s.u1; float y0 = s.Y(s.u0, s.v0), y1 = alongU ? s.Y(s.u1, s.v0) : s.Y(s.u0, s.v1);
            // Risers target about 0.18 each, with at least two. A 1.5 rise gives round(8.33) = 8
            // risers of 0.1875.
            int risers = Mathf.Max(2, Mathf.RoundToInt(Mathf.Abs(y1 - y0) / 0.18f)); bool rise = y1 > y0;
            float stepW = (aHi - aLo) / risers, riserH = Mathf.Abs(y1 - y0) / risers;
            float skirtY = Mathf.Min(y0, y1);
            SwingDam.MeshB steps = Batch(_trim, _kerbStone);
            for (int i = 0; i < risers; i++)
            {
                // A rising flight fills from the low end of the walk and a falling one from the
                // high end, so slab i is always the i-th riser above skirtY.
                float a0 = rise ? aLo + stepW * i : aHi - stepW * (i + 1), a1 = a0 + stepW;
                // Each slab is solid from bottom up to its tread, so no gaps show under the stair.
                Cube(steps, At(a0, bottom, wA), At(a1, skirtY + riserH * (i + 1), wB));
            }
            // Walkable, rise or fall
            float wallMid = (wA + wB) * 0.5f;
            // The ramp has no material: it is an invisible smooth collider over the treads. The
            // components added next are attached to its object.
            Component cw = TiltBox(g, s.name + ", its ramp", null, At(aLo, y0, wallMid), At(aHi, y1, wallMid), wB - wA, BT, 0f, true, false);
            cw.gameObject.AddComponent<SwingNoVault>(); cw.gameObject.AddComponent<SwingNoCrawl>();
            // Cheeks sit 0.25 outside each tread edge, and each gets a coping set 0.9 higher.
            foreach (float w in new[] { wA - 0.25f, wB + 0.25f })
            {
                TiltBox(g, "Stair cheek", _rubble, At(aLo, y0, w), At(aHi, y1, w), 0.5f, Mathf.Max(y0, y1) - bottom, 0.9f, true, true);
                TiltBox(g, "Stair coping", _kerbStone, At(aLo, y0 + 0.9f, w), At(aHi, y1 + 0.9f, w), 0.58f, 0f, 0.1f, false, false);
                File(At(aLo, skirtY, w - 0.25f), At(aHi, Mathf.Max(y0, y1) + 1f, w + 0.25f), false);
            }
        }
        // Stone yard steps: six full-width treads up the shelf, with a ramp collider and three braced steel rails.
        static void YardSteps(Transform g, SwingRock.Shelf s, float bottom)
        {
            // Six treads of 0.4333334 each rise 2.6 in total above PY.
            float run = (s.v1 - s.v0) / 6f, riseEach = 0.4333334f;
            SwingDam.MeshB steps = Batch(_trim, _bleach);
            // The steps span a fixed u range, whatever the shelf's own u bounds are.
            float uLo = -71.6f, uHi = 71.6f;
            for (int i = 0; i < 6; i++) Cube(steps, V(uLo, bottom, s.v0 + run * i), V(uHi, PY + riseEach * (i + 1), s.v0 + run * (i + 1)));
            // Each tread's front 0.12 gets a 0.006-thin strip in the splash material.
            for (int i = 0; i < 6; i++) Cube(Batch(_dressB, _splash), V(uLo, PY + riseEach * (i + 1), s.v0 + run * i), V(uHi, PY + riseEach * (i + 1) + 0.006f, s.v0 + run * i + 0.12f));
            // The invisible ramp runs from PY to 12, offset half a tread back, and a flat head
            // piece at 12 carries it to just past v1.
            TiltBox(g, "Yard steps, their ramp", null, V(0f, PY, s.v0 - run * 0.5f), V(0f, 12f, s.v1 - run * 0.5f), uHi - uLo, 0.5f, 0f, true, false).gameObject.AddComponent<SwingNoCrawl>();
            TiltBox(g, "Yard steps, their head", null, V(0f, 12f, s.v1 - run * 0.5f), V(0f, 12f, s.v1 + 0.05f), uHi - uLo, 0.5f, 0f, true, false);
            // One braced rail is placed at each of the three u positions.
            foreach (float u in new[] { MU1, 0f, 24f })
            {
                SwingDam.MeshB br = Batch(_trim, _steelDark);
                Strut(br, V(u, 10.35f, s.v0), V(u, 12.95f, s.v1), 0.05f);
                // Posts stand at every second tread line (i = 0, 2, 4, 6). Max(1, i) puts the
                // first post on the first tread instead of at PY.
                for (int i = 0; i <= 6; i += 2) { float v = s.v0 + run * i, y = PY + riseEach * Mathf.Max(1, i);
                    Cube(br, V(u - 0.03f, y, v - 0.03f), V(u + 0.03f, y + 0.95f, v + 0.03f)); }
            }
        }
        /// <summary>
        /// Unpacks a 0xRRGGBB integer into an opaque Color. For example, 0xFF8000 gives (1, 0.502,
        /// 0).
        /// </summary>
        static Color Hex(int rgb) { return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f); }
        static void LookMaterials()
        {
            // _wallOut is used as the marker that the materials already exist, so later calls
            // return at once.
            if (_wallOut != null) return;
            // The same 2 x 2 vector is passed twice to each of the two wall facades.
            var fSq = new Vector2(2f, 2f);
            _blockN = Facade("Rock block, north", 0xA9A596, "plaster", 2.6f, Tier, new Vector2(0.43f, 0.5f), new Vector2(0.57f, 0.85f), 2.3f, 0.62f, 0f, 2.9f);
            _blockS = Facade("Rock block, south", 0xBDB5A2, "plaster", 2.6f, Tier, new Vector2(0.43f, 0.5f), new Vector2(0.57f, 0.85f), 4.9f, 0.62f, 0f, 2.9f);
            _procSkin = Facade("Rock processing", 0xB9A585, "brick", JettyHalf, JettyHalf, new Vector2(0.2f, BT), new Vector2(0.8f, 0.86f), 5.1f, 0.5f, 1f, 3.4f);
            _messSkin = Facade("Rock mess hall", 0x939A8B, "stone", 4f, 6f, new Vector2(0.275f, 0.6f), new Vector2(0.725f, 0.867f), 7.7f, 0.5f, 1f, 6f);
            _wallOut = Facade("Rock wall, outside", 0x8A867B, "plaster", 4f, 4f, fSq, fSq, 11.3f, 0f, 0f, 3f);
            _wallIn = Facade("Rock wall, inside", 0xA7A192, "plaster", 4f, 4f, fSq, fSq, 13.9f, 0f, 0f, 3f);
            _hutSkin = Facade("Rock keeper's hut", 0xD6D1C2, "plaster", WT, 3.2f, new Vector2(DeckY, 0.32f), new Vector2(0.7f, 0.74f), 3.3f, 0.7f, 0f, 3.2f);
            // Many of the plain surfaces come from SwingDam.Tri. It takes a name, a packed colour,
            // a grain name and three numbers.
            _towerConc = SwingDam.Tri("RockTowerConcrete", 0xC1B9A6, "plaster", 1.6f, 0.85f, 0f);
            _rubble = SwingDam.Tri("RockRubbleWall", 0x7A7266, "stone", 1.4f, 0.93f, 0f);
            _kerbStone = SwingDam.Tri("RockDressedStone", 0xA49C8C, "stone", 0.9f, 0.85f, 0f);       // kerbs, copings, caps
            _pave = SwingSurfaceGrain.Paving(SwingLairKit.Std("Rock landing paving", new Color(0.66f, 0.64f, 0.6f), 0.25f, 0f));
            _crestPave = SwingSurfaceGrain.Paving(SwingLairKit.Std("Rock forecourt paving", new Color(0.6f, 0.59f, 0.56f), 0.22f, 0f));
            _yardPave = SwingSurfaceGrain.Paving(SwingLairKit.Std("Rock yard concrete", new Color(0.56f, 0.55f, 0.52f), 0.18f, 0f));
            _quay = SwingDam.Tri("RockQuayConcrete", 0x8C877C, "stone", 1.8f, 0.9f, 0f);
            _bleach = SwingDam.Tri("RockYardSteps", 0x9E988A, "plaster", 1.2f, 0.88f, 0f);
            _scrub = SwingDam.Tri("RockScrub", 0x6E6A50, "stone", 2.6f, 0.97f, 0f);
            _sand = SwingDam.Tri("RockSand", 0xC2AE86, "fine", 0.8f, 0.92f, 0f);
            _leaf = SwingLairKit.Std("Rock scrub leaf", new Color(0.27f, 0.31f, 0.19f), 0.12f, 0f);
            _leafDark = SwingLairKit.Std("Rock scrub leaf, dark", new Color(0.19f, 0.23f, 0.15f), 0.1f, 0f);
            _roofGravel = SwingSurfaceGrain.Roofing(SwingLairKit.Std("Rock roof", new Color(BT, 0.42f, 0.44f), 0.2f, 0f));
            _sill = SwingDam.Tri("RockSill", 0xC4BEB0, "plaster", 0.9f, 0.8f, 0f);
            _baseCourse = SwingDam.Tri("RockBaseCourse", 0x5E5A52, "stone", 1.1f, 0.92f, 0f);
            _splash = SwingLairKit.Std("Rock splash grime", new Color(0.42f, BT, 0.36f), 0.08f, 0f);
            _stain = SwingLairKit.Std("Rock water stain", new Color(0.36f, 0.35f, 0.32f), 0.12f, 0f);
            _rust = SwingLairKit.Std("Rock rust streak", new Color(BT, 0.25f, 0.15f), 0.1f, 0f);
            _patch = SwingDam.Tri("RockPatchConcrete", 0xB4AE9F, "plaster", 1.3f, 0.86f, 0f);
            _pier = SwingDam.Tri("RockWallPier", 0x9A958A, "plaster", 1.4f, 0.9f, 0f);
            _pipe = SwingLairKit.Std("Rock drainpipe", new Color(0.24f, 0.26f, SearchLampR), 0.35f, 0.5f);
            _chain = ChainLink();
            _timber = SwingDam.Tri("RockDockPlank", 0x6E5D47, "wood", 1.2f, 0.85f, 0f);
            _timberDark = SwingDam.Tri("RockDockPile", 0x4A3E31, "wood", 1.2f, 0.9f, 0f);
            _dockRail = SwingLairKit.Std("Rock dock rail", new Color(0.20f, 0.22f, 0.24f), 0.55f, 0.7f);
            _pole = SwingLairKit.Std("Rock lamp pole", Hex(0x3C424A), BT, 0.5f);
            // Multiplying by 3.1 pushes the bulb colour above 1, making it brighter than full
            // white.
            _bulb = SwingLairKit.Glow("Rock lamp bulb", new Color(1f, 0.949f, 0.784f) * 3.1f, null);
            _lensLamp = SwingLairKit.Lit("Rock lighthouse lens", new Color(0.9f, 0.88f, 0.75f), new Color(2.2f, 1.9f, 1.2f), 0.9f);
            _signFace = SwingLairKit.Std("Rock sign enamel", new Color(0.86f, 0.83f, 0.72f), 0.55f, 0f);
            _signFrame = SwingLairKit.Std("Rock sign frame", new Color(0.12f, 0.13f, 0.14f), BT, 0.6f);
            _shingle = SwingDam.Tri("RockHutRoof", 0x6E3A2E, "shingle", 1.1f, 0.85f, 0f);
        }
    }
}
