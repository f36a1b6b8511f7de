using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// The apartment building and its flat, built from boxes: street frontages batched per
    /// material, foundation courses, entry and roof solids, the lounge's furniture and
    /// planters, and the lift's hand-built meshes.
    /// </summary>
    public static partial class SwingApartment
    {
        /// <summary>
        /// Adds the flat's lounge: a rug, a leather sofa either side of a glass table on
        /// bronze legs, a standing lamp with its light, and a planter either side of the lamp.
        /// </summary>
        private static void Lounge(float gx, float gz, ref LobbyKit a)
        {
            LobbyBox("Rug", a.rug, 12f, 0.04f, 9f, gx, 0.11f, gz, ref a);
            foreach (float side in new[] { -1f, 1f })
            {
                // The sofas sit 3.3 either side of the table along Z. The back goes on the outer
                // side, and the seats face -side, toward the table.
                float sz = gz + side * 3.3f;
                LobbySolid("Sofa", a.leather, 7f, 1.5f, 2.8f, gx, 0f, sz, ref a);
                LobbySolid("SofaBack", a.leather, 7f, 1.4f, 0.7f, gx, 1.5f, sz + side * 1.05f, ref a);
                LobbySolid("SofaArm", a.leather, 0.6f, 2.2f, 2.8f, gx - 3.2f, 0f, sz, ref a);
                LobbySolid("SofaArm", a.leather, 0.6f, 2.2f, 2.8f, gx + 3.2f, 0f, sz, ref a);
                // Each cushion is a seat facing the table.
                for (int i = -1; i <= 1; i++)
                    LobbyBox("Cushion", a.leatherLt, 1.95f, FloorTFt, 2.1f, gx + i * 2.05f, 1.5f, sz - side * 0.25f, ref a)
                        .gameObject.AddComponent<SwingSeat>().Configure(new Vector3(0f, 0f, -side));
            }

            LobbyBox("TableTop", a.glassTop, 4.2f, 0.08f, 2.2f, gx, 1.4f, gz, ref a);
            foreach (float lx in new[] { -1.9f, 1.9f })
                foreach (float lz in new[] { -0.9f, 0.9f })
                    LobbyBox("TableLeg", a.bronze, 0.12f, 1.4f, 0.12f, gx + lx, 0f, gz + lz, ref a);

            // The lamp stands on the outer side of the suite.
            float lampX = gx + Mathf.Sign(gx) * 7f;
            // The base, pole and shade are stacked: the pole starts on top of the base, and the
            // light sits near the top of the shade.
            LobbyDisc("LampBase", a.bronze, 0.7f, 0.08f, lampX, 0f, gz, false, ref a);
            LobbyDisc("LampPole", a.bronze, 0.06f, 5.6f, lampX, 0.08f, gz, false, ref a);
            LobbyDisc("LampShade", a.shade, 0.9f, 1.3f, lampX, 5.4f, gz, false, ref a);
            LobbyLamp(lampX, 6f, gz, 240f, 45f, ref a);
            // BelowFlatMaxX is used here as a distance along Z, one planter on each side of the
            // lamp.
            Planter(lampX, gz + BelowFlatMaxX, ref a);
            Planter(lampX, gz - BelowFlatMaxX, ref a);
        }

        /// <summary>
        /// A planter: a pot with three stacked, turned foliage slabs above it, all breakable.
        /// </summary>
        /// <param name="px">The planter's <c>X</c>.</param>
        /// <param name="pz">The planter's <c>Z</c>.</param>
        private static void Planter(float px, float pz, ref LobbyKit a)
        {
            Transform pot = LobbyDisc("Pot~nomerge", a.pot, 1.1f, 2f, px, 0f, pz, true, ref a);
            // Three stacked slabs from the pot's rim, narrowing upward.
            var breakb = new System.Collections.Generic.List<Transform>(3);
            float rot = 0f;
            foreach (float y in new[] { 1.9f, 2.6f, 3.3f })
            {
                // The slab width narrows by 0.6 per foot of height: 2.6 at y 1.9, 2.18 at 2.6 and
                // 1.76 at 3.3.
                float r = 2.6f - (y - 1.9f) * 0.6f;
                Transform cap = LobbyBox("Foliage~nomerge", a.leaf, r, PlanApron, r, px, y, pz, ref a);
                cap.localRotation = Quaternion.Euler(0f, rot, 0f);
                // Each slab is turned 35° from the one below, giving 0°, 35° and 70°.
                rot += 35f;
                // The collider is a unit cube because the cube's transform scale already gives it
                // the slab's size.
                cap.gameObject.AddComponent<BoxCollider>().size = Vector3.one;
                SwingBreakable.Mark(cap, a.leaf, SwingBreakable.Stuff.Foliage, 1.4f);
                breakb.Add(cap);
            }

            // Breaking the pot takes the foliage with it.
            SwingBreakable b = SwingBreakable.Mark(pot, a.pot, SwingBreakable.Stuff.Stone, 1.6f);
            // Mark can return null, and then the foliage is not tied to the pot.
            if (b != null)
                b.alsoTakes = breakb.ToArray();
        }

        private static float Nxt(ref FacadeBatch a)
        {
            // This is a 32-bit xorshift step with shifts 13, 17 and 5. A zero state stays zero
            // forever, so every draw would then return 0.
            a.rs ^= a.rs << 13; a.rs ^= a.rs >> 17; a.rs ^= a.rs << 5;
            // Keeping the low 24 bits and dividing by 2^24 gives a value in [0, 1). For example,
            // 0x800000 gives 0.5.
            return (a.rs & 0xffffff) / 16777216f;
        }

        private static int Pick(int[] a, ref FacadeBatch b)
            => a[(int)(Nxt(ref b) * a.Length) % a.Length];

        /// <summary>
        /// Queues one box for its material's batch. Glass boxes are also recorded in the
        /// sheet lists.
        /// </summary>
        private static void Cb(Material m, Vector3 centre, Vector3 sz, ref FacadeBatch a)
        {
            // Boxes with no extent are skipped before anything is recorded, so they never reach
            // the glass sheet lists either.
            if (sz.x <= 0f || sz.y <= 0f || sz.z <= 0f) return;
            // Glass is matched by reference, so only this exact material instance counts as a
            // glass sheet.
            if (ReferenceEquals(m, a.glassMat)) { a.sheetsC.Add(centre); a.sheetsS.Add(sz); }
            if (!a.groups.TryGetValue(m, out var g)) a.groups[m] = g = new System.Collections.Generic.List<CombineInstance>();
            g.Add(new CombineInstance { mesh = SwingPrimitives.Cube, transform = Matrix4x4.TRS(centre, Quaternion.identity, sz) });
        }

        /// <summary>
        /// Builds one frontage: storey bands, piers alternating with glazed cells, awnings on
        /// the shop faces, balconies on the balcony face, mullions or fins, and blank panels
        /// under every other window group.
        /// </summary>
        private static void Fac(Vector3 n, Vector3 along, float length, float faceOffset, ref FacadeBatch a)
        {
            Vector3 start = -along * (length * 0.5f);
            // The index is incremented before use, so the first face built is numbered 1.
            a.faceIndex++;
            // XOR with 1 pairs faces 0/1 and 2/3, so the shop front is the door face plus its
            // partner. With doorFaceIndex 2, faces 2 and 3 count.
            bool mirror = a.retail && (a.faceIndex == a.doorFaceIndex || a.faceIndex == (a.doorFaceIndex ^ 1));

            // The fascia over the shop faces.
            if (mirror) Cb(a.fasciaMat,
                n * (faceOffset + a.proud + 0.12f * a.ft) + Vector3.up * (a.y0 + a.sill + a.glazeH + 0.9f * a.ft),
                RunSz(along, length, 1.6f * a.ft, 0.24f * a.ft, n), ref a);

            // Each face gets at least three cells. For example, a length of 20 with cellW 6 gives
            // 3 cells, each 6.67 wide.
            int cells = Mathf.Max(3, Mathf.FloorToInt(length / a.cellW));
            float cw = length / cells;

            Vector3 At(float t) => start + along * t;
            Vector3 face = n * faceOffset;

            // One band per storey spanning the whole face, from the window head to the next sill.
            for (int s = 0; s < a.storeys; s++)
            {
                float bLo = a.y0 + s * a.sh + a.sill + a.glazeH;
                float bHi = Mathf.Min(a.top, a.y0 + (s + 1) * a.sh + a.sill);
                // The top storey's band always runs up to the roof line, even where the sill
                // formula would stop short of it.
                if (s == a.storeys - 1) bHi = a.top;
                Cb(a.bandMat,
                    face + n * (a.proud - a.bandT * 0.5f) + Vector3.up * ((bLo + bHi) * 0.5f),
                    RunSz(along, length, bHi - bLo, a.bandT, n), ref a);

                // A heavier course line every <c>course</c> storeys.
                if (a.course > 0 && s > 0 && s % a.course == 0)
                    Cb(a.trimMat,
                        face + n * (a.proud + 0.2f * a.ft) + Vector3.up * (bHi - 0.5f * a.ft),
                        RunSz(along, length + 0.6f * a.ft, 0.7f * a.ft, 0.5f * a.ft, n), ref a);
            }

            int dx = 0;
            bool pier = a.pierCells > 0;
            // Piers and window groups alternate cell by cell. Without piers every group is
            // glazing. The last group is cut short by cells - dx.
            while (dx < cells)
            {
                int take = Mathf.Min(pier ? a.pierCells : a.windowCells, cells - dx);
                float p0 = dx * cw, p1 = (dx + take) * cw;
                float pm = (p0 + p1) * 0.5f;

                if (pier)
                {
                    Cb(a.siding,
                        face + n * (a.proud + 0.06f * a.ft - a.pierT * 0.5f) + At(pm),
                        RunSz(along, p1 - p0, a.size.y, a.pierT, n), ref a);
                }
                else
                {
                    float bLo = a.y0 + 1f * a.ft, bHi = a.top - 0.4f * a.ft;
                    // One pane across the window group.
                    Cb(a.glassMat,
                        face + n * (-a.glassT * 0.5f - 0.1f * a.ft) + At(pm) + Vector3.up * ((bLo + bHi) * 0.5f),
                        RunSz(along, p1 - p0 - a.mullT, bHi - bLo, a.glassT, n), ref a);

                    // On the shop faces an awning over each window group: a canopy and its valance.
                    if (a.retail)
                    {
                        if (a.faceIndex == a.doorFaceIndex || a.faceIndex == (a.doorFaceIndex ^ 1))
                        {
                            Cb(a.awningMat, face + n * (a.proud + 1.5f * a.ft) + At(pm) + Vector3.up * (a.y0 + 7.6f * a.ft),
                                RunSz(along, p1 - p0 - 0.4f * a.ft, 0.12f * a.ft, 3f * a.ft, n), ref a);
                            Cb(a.awningMat, face + n * (a.proud + 2.95f * a.ft) + At(pm) + Vector3.up * (a.y0 + 7.15f * a.ft),
                                RunSz(along, p1 - p0 - 0.4f * a.ft, 0.8f * a.ft, 0.1f * a.ft, n), ref a);
                        }
                    }

                    // On the balcony face, every storey but the first and last gets a
                    // balcony slab and its railing panel.
                    if (a.faceIndex == a.balconyFace)
                    {
                        // The ground and top storeys are left out, so fewer than three storeys
                        // means no balconies at all.
                        for (int s = 1; s < a.storeys - 1; s++)
                        {
                            float jy = a.y0 + s * a.sh;
                            Cb(a.bandMat, face + n * (a.proud + 2f * a.ft) + At(pm) + Vector3.up * (jy + a.sill - 0.2f * a.ft),
                                RunSz(along, p1 - p0 - FloorTFt * a.ft, 0.4f * a.ft, 4f * a.ft, n), ref a);
                            Cb(a.trimMat, face + n * (a.proud + 3.9f * a.ft) + At(pm) + Vector3.up * (jy + a.sill + 1.6f * a.ft),
                                RunSz(along, p1 - p0 - FloorTFt * a.ft, 3.2f * a.ft, 0.15f * a.ft, n), ref a);
                        }
                    }

                    // The loop runs to take inclusive, because a group of n cells has n + 1 edges.
                    for (int k = 0; k <= take; k++)
                    {
                        // Narrow window groups of fewer than three cells keep only their end
                        // mullions; wider groups get one at every cell line.
                        if (k > 0 && k < take && a.windowCells < 3) continue;

                        float p = p0 + k * cw;

                        if (a.fins)
                        {
                            Cb(a.trimMat, face + n * (a.proud + 0.25f * a.ft) + At(p),
                                RunSz(along, PlanShellShare * a.ft, a.size.y, 1.1f * a.ft, n), ref a);
                        }
                        else
                        {
                            Cb(a.trimMat, face + n * (a.proud + 0.1f * a.ft - a.mullT) + At(p),
                                RunSz(along, a.mullT, a.size.y, a.mullT * 2f, n), ref a);
                        }
                    }
                }

                dx += take;
                if (a.pierCells > 0) pier = !pier;
            }

            // Blank siding panels under every other window group, also recorded in the
            // blank lists.
            dx = 0;
            // This second pass walks exactly the same alternation as the first, so blankN counts
            // the same window groups.
            pier = a.pierCells > 0;
            int blankN = 0;
            while (dx < cells)
            {
                int take = Mathf.Min(pier ? a.pierCells : a.windowCells, cells - dx);
                // The post-increment makes the second, fourth and later window groups blank,
                // counting from zero.
                if (!pier && blankN++ % 2 == 1)
                {
                    float p0 = dx * cw, p1 = (dx + take) * cw;
                    Vector3 bc = face + n * ((a.proud - 0.03f * a.ft) * 0.5f - a.bandT * 0.5f) + At((p0 + p1) * 0.5f) + Vector3.up * (a.y0 + (a.sill + a.glazeH) * 0.5f - 0.02f * a.ft);
                    Vector3 bs = RunSz(along, p1 - p0, a.sill + a.glazeH - 0.04f * a.ft, a.bandT + a.proud - 0.03f * a.ft, n);
                    Cb(a.siding, bc, bs, ref a);
                    a.blanksC.Add(bc); a.blanksS.Add(bs);
                }
                dx += take;
                if (a.pierCells > 0) pier = !pier;
            }

        }

        /// <summary>A run of box sizes about <paramref name="n"/>.</summary>
        internal static Vector3 RunSz(Vector3 along, float len, float h, float t, Vector3 n)
        {
            // Only the axis the run follows takes the length; the other horizontal axis takes the
            // thickness t. This assumes along lies on X or Z.
            float sx = Mathf.Abs(along.x) > 0.5f ? len : t;
            float sz = Mathf.Abs(along.z) > 0.5f ? len : t;
            return new Vector3(sx, h, sz);
        }

        // ---------------------------------------------------------------- foundation

        /// <summary>
        /// The foundation course along one face, past the corners either way. On the
        /// door face it is split in two, leaving a gap for the doorway.
        /// </summary>
        private static void ZFoundation(Vector3 n, Vector3 along, float length, float faceOffset, bool doorFace, ref FacadeBatch a)
        {
            float np = length + a.proud * 2f; // past the party walls either way
            float y = a.y0 + 0.55f * a.ft;
            Vector3 c = n * (faceOffset + a.proud + 0.05f * a.ft) + Vector3.up * y;

            if (!doorFace)
            {
                Cb(a.foundationMat, c, RunSz(along, np, 1.1f * a.ft, FloorTFt * a.ft, n), ref a);
                return;
            }

            // g is the distance from the centre to the end of the course. Each half spans g - gap
            // and is centred at ±(g + gap)/2, leaving a doorway 2×gap wide. This shortens the
            // course ends by gap.
            float g = length * 0.5f + a.proud;
            float gap = 5f * a.ft;
            Cb(a.foundationMat, c + along * (-(g + gap) * 0.5f), RunSz(along, g - gap, 1.1f * a.ft, FloorTFt * a.ft, n), ref a);
            Cb(a.foundationMat, c + along * ((g + gap) * 0.5f), RunSz(along, g - gap, 1.1f * a.ft, FloorTFt * a.ft, n), ref a);
        }

        private static Vector3 Door(float w, float h, float t, ref FacadeBatch a)
            => a.doorsOnZ ? new Vector3(w, h, t) : new Vector3(t, h, w);

        private static void ShutDo(Material m, Vector3 c, Vector3 s, ref FacadeBatch a)
        {
            Cb(m, c, s, ref a);
            // Every visible door box also gets a matching solid.
            ShutWall(c, s, ref a);
        }

        private static void ShutWall(Vector3 c, Vector3 s, ref FacadeBatch a)
        {
            var w = new GameObject("EntrySolid", typeof(BoxCollider));
            w.transform.SetParent(a.tower.transform, false);
            w.transform.localPosition = c;
            w.GetComponent<BoxCollider>().size = s;
        }

        /// <summary>
        /// A sloped entry collider: its upper edge at <paramref name="edge"/>, raised by
        /// <paramref name="h"/>, descending to ground level <paramref name="run"/> further out.
        /// </summary>
        private static void Ramp(float edge, float h, float run, float width, ref FacadeBatch a)
        {
            Vector3 hi = a.dn * edge + Vector3.up * (a.y0 + h);
            Vector3 lo = a.dn * (edge + run) + Vector3.up * a.y0;
            Vector3 fwd = (hi - lo).normalized;
            // The side axis is crossed with the slope to get the ramp's up direction. It is
            // flipped if it points down so the collider's thin axis faces up.
            Vector3 left = Vector3.Cross(fwd, a.sideAx).normalized; if (left.y < 0f) left = -left;
            var r = new GameObject("EntryRamp", typeof(BoxCollider));
            r.transform.SetParent(a.tower.transform, false);
            // The box is moved half its thickness below the slope line, so its top surface lies on
            // the slope.
            r.transform.localPosition = (hi + lo) * 0.5f - left * (0.05f * a.ft);
            r.transform.localRotation = Quaternion.LookRotation(fwd, left);
            r.GetComponent<BoxCollider>().size = new Vector3(width, 0.1f * a.ft, (hi - lo).magnitude);
        }

        private static void RoofSolid(Vector3 c, Vector3 s, ref FacadeBatch a)
        {
            var q = new GameObject("RoofSolid", typeof(BoxCollider));
            q.transform.SetParent(a.tower.transform, false);
            q.transform.localPosition = c; q.GetComponent<BoxCollider>().size = s;
        }

        internal struct Piece
        {
            public Vector4 src;
            public bool mirror;
            public int yaw;
            public float tx;
            public float tz;

            public Piece(Vector4 src, bool mirror, int yaw = 0, float tx = 0f, float tz = 0f)
            {
                this.src = src;
                this.mirror = mirror;
                this.yaw = yaw;
                this.tx = tx;
                this.tz = tz;
            }
        }

        internal struct Run
        {
            public bool alongX;
            public float at;
            public float from;
            public float to;
            public float[] doorsAt;

            public Run(bool alongX, float at, float from, float to, params float[] doorsAt)
            {
                this.alongX = alongX;
                this.at = at;
                this.from = from;
                this.to = to;
                this.doorsAt = doorsAt;
            }
        }

        internal struct Way
        {
            public float x;
            public float z;
            public bool horiz;

            public Way(float x, float z, bool horiz)
            {
                this.x = x;
                this.z = z;
                this.horiz = horiz;
            }
        }

        internal sealed partial class RoomFlat
        {
            public string name;
            public int no;
            public float x0;
            public float x1;
            public float z0;
            public float z1;
            public float frontX;
            public float frontZ;
            public float cx;
            public float cz;
            public Vector2 closet;
            public Vector4[] spots;
            public bool mirrorsHisWalls;
            public Piece[] pieces;
            public Way[] doors;
            public Way[] openings;
            public FlatState state;
            public int boxes;

            /// <summary>Whether the point, in feet, lies within the flat's bounds.</summary>
            public bool Holds(float xFt, float zFt)
                => xFt >= x0 && xFt <= x1 && zFt >= z0 && zFt <= z1;

            public Run[] runs = new Run[0];
            public Vector2[] fixtures = new Vector2[0];
            public readonly System.Collections.Generic.List<Vector4> walls = new System.Collections.Generic.List<Vector4>();
            public readonly System.Collections.Generic.List<Vector4> obstacles = new System.Collections.Generic.List<Vector4>();
            public readonly System.Collections.Generic.List<Vector2> furn = new System.Collections.Generic.List<Vector2>();
            public readonly System.Collections.Generic.HashSet<int> rooms = new System.Collections.Generic.HashSet<int>();
        }

        private struct LiftFrame
        {
            public readonly bool doorZ;
            public readonly float s, ui, fi;
            public LiftFrame(bool doorZ, float s, float ui, float fi)
            { this.doorZ = doorZ; this.s = s; this.ui = ui; this.fi = fi; }
            public Vector3 P(float u, float y, float f)
                => doorZ ? new Vector3(u * s, y, f * s) : new Vector3(f * s, y, -u * s);
            public void OnWall(int wall, float a, float o, out float u, out float f)
            {
                // Walls 0 and 1 sit at u = -ui and u = +ui, with their offset pointing inward.
                // Walls 2 and 3 sit at f = -fi and f = +fi. Any other wall index is treated as
                // wall 3.
                switch (wall)
                {
                    case 0: u = -ui + o; f = a; break;
                    case 1: u = ui - o; f = a; break;
                    case 2: u = a; f = -fi + o; break;
                    default: u = a; f = fi - o; break;
                }
            }
        }

        /// <summary>
        /// Accumulates boxes and prisms into one mesh with planar UVs, then builds a single
        /// GameObject from it.
        /// </summary>
        private sealed class LiftMesh
        {
            private readonly float _tile;
            private readonly System.Collections.Generic.List<Vector3> _v = new System.Collections.Generic.List<Vector3>(512);
            private readonly System.Collections.Generic.List<Vector3> _n = new System.Collections.Generic.List<Vector3>(512);
            private readonly System.Collections.Generic.List<Vector2> _uv = new System.Collections.Generic.List<Vector2>(512);
            private readonly System.Collections.Generic.List<int> _t = new System.Collections.Generic.List<int>(1024);

            /// <summary>
            /// The tile size is clamped to at least 0.05 so UV division never reaches zero or blows
            /// up.
            /// </summary>
            public LiftMesh(float tileMetres) { _tile = Mathf.Max(0.05f, tileMetres); }

            private Vector2 Uv(Vector3 p, Vector3 nrm)
            {
                // The dominant axis of the normal picks the projection plane: floors and ceilings
                // map X/Z, walls facing X map Z/Y, and everything else maps X/Y.
                if (Mathf.Abs(nrm.y) > 0.5f) return new Vector2(p.x, p.z) / _tile;
                if (Mathf.Abs(nrm.x) > 0.5f) return new Vector2(p.z, p.y) / _tile;
                return new Vector2(p.x, p.y) / _tile;
            }

            private void Tri(int a, int b, int c) { _t.Add(a); _t.Add(b); _t.Add(c); }

            private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 nrm)
            {
                int i = _v.Count;
                _v.Add(a); _v.Add(b); _v.Add(c); _v.Add(d);
                _n.Add(nrm); _n.Add(nrm); _n.Add(nrm); _n.Add(nrm);
                _uv.Add(Uv(a, nrm)); _uv.Add(Uv(b, nrm)); _uv.Add(Uv(c, nrm)); _uv.Add(Uv(d, nrm));
                // Face agrees with the stated normal regardless of how d's corner sits —
                // callers pass corners in their own convention and this is the one place
                // that has to get triangle sides right.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), nrm) >= 0f)
                { Tri(i, i + 1, i + 2); Tri(i, i + 2, i + 3); }
                else
                { Tri(i, i + 2, i + 1); Tri(i, i + 3, i + 2); }
            }

            /// <summary>An axis-aligned box about <paramref name="c"/> — six quads, face normals.</summary>
            public void Box(Vector3 c, Vector3 size)
            {
                Vector3 h = size * 0.5f;
                // Boxes with a zero or negative extent on any axis add nothing, matching the skip
                // in Cb.
                if (h.x <= 0f || h.y <= 0f || h.z <= 0f) return;
                for (int ax = 0; ax < 3; ax++)
                    for (int s = -1; s <= 1; s += 2)
                    {
                        // For each axis there are two faces, s = -1 and +1. The other two axes,
                        // taken cyclically, give the half-extent edges of that face.
                        Vector3 nrm = Vector3.zero; nrm[ax] = s;
                        int o1 = (ax + 1) % 3, o2 = (ax + 2) % 3;
                        Vector3 e1 = Vector3.zero, e2 = Vector3.zero; e1[o1] = h[o1]; e2[o2] = h[o2];
                        Vector3 q0 = c + nrm * h[ax];
                        Quad(q0 - e1 - e2, q0 + e1 - e2, q0 + e1 + e2, q0 - e1 + e2, nrm);
                    }
            }

            /// <summary>
            /// A box spanned between two corners in the frame's <c>(u, y, f)</c> coordinates,
            /// scaled by <c>1/U</c>.
            /// </summary>
            public void Box(LiftFrame fr, float u0, float u1, float y0, float y1, float f0, float f1)
            {
                Vector3 p0 = fr.P(u0, y0, f0), p1 = fr.P(u1, y1, f1);
                // Taking min and max makes the corner order irrelevant. This matters because P
                // negates u when the door is not on Z, which can swap the ends.
                Vector3 mn = Vector3.Min(p0, p1), mx = Vector3.Max(p0, p1);
                Box((mn + mx) * (0.5f / U), (mx - mn) / U);
            }

            /// <summary>
            /// A box against one wall — <c>a</c> along the wall's run, <c>o</c> off its face.
            /// </summary>
            public void WallBox(LiftFrame fr, int wall, float a0, float a1, float y0, float y1, float o0, float o1)
            {
                fr.OnWall(wall, a0, o0, out float u0, out float f0);
                fr.OnWall(wall, a1, o1, out float u1, out float f1);
                Box(fr, u0, u1, y0, y1, f0, f1);
            }

            /// <summary>
            /// A capped tube standing off one wall, through the frame.
            /// </summary>
            public void WallTube(LiftFrame fr, int wall, float a, float y, float o0, float o1, float r, int sides)
            {
                fr.OnWall(wall, a, o0, out float u0, out float f0);
                fr.OnWall(wall, a, o1, out float u1, out float f1);
                Prism(fr.P(u0, y, f0) / U, fr.P(u1, y, f1) / U, r / U, sides, true);
            }

            /// <summary>
            /// A prism between two frame points, scaled by <c>1/U</c>, capped when
            /// <paramref name="caps"/> is set.
            /// </summary>
            public void Tube(LiftFrame fr, Vector3 p, Vector3 q, float r, int sides, bool caps)
                => Prism(fr.P(p.x, p.y, p.z) / U, fr.P(q.x, q.y, q.z) / U, r / U, sides, caps);

            public void Prism(Vector3 a, Vector3 b, float r, int sides, bool caps)
            {
                Vector3 axis = b - a; float len = axis.magnitude;
                // Degenerate tubes are dropped: a zero-length axis cannot be normalised, and fewer
                // than three sides encloses no area.
                if (len < 1e-5f || r <= 0f || sides < 3) return;
                axis /= len;
                // Crossing with up, or with right when the axis is nearly vertical, keeps e well
                // defined; a near-parallel pair would give a near-zero cross product.
                Vector3 e = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                Vector3 f = Vector3.Cross(axis, e);
                float circ = Mathf.PI * 2f * r;
                float step = Mathf.PI * 2f / sides;
                for (int i = 0; i < sides; i++)
                {
                    Vector3 ra = e * Mathf.Cos(i * step) + f * Mathf.Sin(i * step);
                    Vector3 rb = e * Mathf.Cos((i + 1) * step) + f * Mathf.Sin((i + 1) * step);
                    Vector3 a0 = a + ra * r, a1 = a + rb * r, b1 = b + rb * r, b0 = b + ra * r;
                    int k = _v.Count;
                    _v.Add(a0); _v.Add(a1); _v.Add(b1); _v.Add(b0);
                    _n.Add(ra); _n.Add(rb); _n.Add(rb); _n.Add(ra);
                    // U runs along the circumference and V along the axis, both in tiles.
                    float u0 = i / (float)sides * circ, u1 = (i + 1) / (float)sides * circ;
                    _uv.Add(new Vector2(u0, 0f) / _tile); _uv.Add(new Vector2(u1, 0f) / _tile);
                    _uv.Add(new Vector2(u1, len) / _tile); _uv.Add(new Vector2(u0, len) / _tile);
                    // The winding test compares the quad's face with the outward radial direction
                    // at its middle, so each side faces out whichever way e and f happen to turn.
                    if (Vector3.Dot(Vector3.Cross(a1 - a0, b1 - a0), ra + rb) >= 0f)
                    { Tri(k, k + 1, k + 2); Tri(k, k + 2, k + 3); }
                    else
                    { Tri(k, k + 2, k + 1); Tri(k, k + 3, k + 2); }
                }
                if (!caps) return;
                for (int cap = 0; cap < 2; cap++)
                {
                    Vector3 o = cap == 0 ? a : b, nrm = cap == 0 ? -axis : axis;
                    int c = _v.Count; _v.Add(o); _n.Add(nrm); _uv.Add(Vector2.zero);
                    // The rim's UVs are the disc's own planar extent, in tiles.
                    for (int i = 0; i < sides; i++) { float cs = Mathf.Cos(i * step), sn = Mathf.Sin(i * step);
                        // Every rim vertex shares the cap normal, so the disc shades flat even
                        // though the side walls shade smoothly.
                        _v.Add(o + (e * cs + f * sn) * r); _n.Add(nrm); _uv.Add(new Vector2(cs, sn) * (r / _tile)); }
                    for (int i = 0; i < sides; i++)
                    {
                        int p0 = c + 1 + i, p1 = c + 1 + (i + 1) % sides;
                        // Each cap triangle is wound to face its own normal, so the first cap
                        // faces back along the axis and the second faces forward.
                        if (Vector3.Dot(Vector3.Cross(_v[p0] - o, _v[p1] - o), nrm) >= 0f)
                            Tri(c, p0, p1);
                        else
                            Tri(c, p1, p0);
                    }
                }
            }

            /// <summary>
            /// Builds one GameObject from whatever's accumulated; null when nothing was added, so
            /// a caller's "this corner was elided" read stays honest.
            /// </summary>
            public Transform Make(Transform parent, string name, Material m, Vector3 origin, bool castShadows)
            {
                // Returning null rather than an empty object lets callers tell that nothing was
                // built.
                if (_v.Count == 0) return null;
                // Vertices are shifted by the origin and the GameObject is placed at it, so the
                // world position is unchanged but the pivot sits at the origin.
                if (origin != Vector3.zero)
                    for (int i = 0; i < _v.Count; i++) _v[i] -= origin;
                var mesh = new Mesh { name = name };
                // The default 16-bit index format addresses at most 65535 vertices, so larger
                // meshes switch to 32-bit indices; the 65000 cut-off leaves a little headroom.
                if (_v.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(_v); mesh.SetNormals(_n); mesh.SetUVs(0, _uv); mesh.SetTriangles(_t, 0);
                mesh.RecalculateBounds();
                var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(parent, false);
                go.transform.localPosition = origin;
                go.GetComponent<MeshFilter>().sharedMesh = mesh;
                var r = go.GetComponent<MeshRenderer>();
                r.sharedMaterial = m;
                if (!castShadows) r.shadowCastingMode = ShadowCastingMode.Off;
                return go.transform;
            }
        }
    }
}
