/*
 * Builds a cell grid for each body part on first need and bores a round's or blow's channel
 * through those grids. Each grid fills a cylinder of radius rm and half-height hy with cubes of
 * side v, and each cell is typed as empty, flesh, side bone or main bone. Trace finds the parts
 * the ray crosses and stores them in _spans. It then walks the ray spending the path's energy,
 * with bone costing more than flesh. CarveSpan clears cells inside a radius profile and collects
 * them in _bits, noting any vital organ reached. Throw turns _bits into thrown pieces, so CellAt,
 * PartAt, CarveSpan and Throw all rely on what Trace has just put in _spans and _bits.
 */
using System.Collections.Generic;
using UnityEngine;
using Swing.UnityPort;

namespace Swing.UnityPort
{
    public sealed partial class SwingGoreBody
    {
        /// <summary>
        /// Cell size is the part's diameter over 12, clamped to CellLeast..CellMost, so a thin part
        /// is about 12 cells across. For example, rm 0.06 and hy 0.2 with v = 0.01 give nx = nz =
        /// 12 and ny = 40.
        /// </summary>
        Vox MakeVox(int k, float len)
        {
            SkinOf(k, len, out var rm, out var hy);
            var x = new Vox { rm = rm, hy = hy };
            x.v = Mathf.Clamp(2 * rm / 12f, CellLeast, CellMost);
            x.nx = x.nz = Mathf.Max(1, Mathf.CeilToInt(2 * rm / x.v));
            x.ny = Mathf.Max(1, Mathf.CeilToInt(2 * hy / x.v));
            // The count is taken as long so the product cannot overflow int. gone keeps one bit
            // per cell, rounded up to whole 64-bit words: 12 * 40 * 12 = 5760 cells need 90 words.
            long n = (long)x.nx * x.ny * x.nz;
            x.gone = new ulong[(n + 63) / 64];
            var bs = BonesOf(k, len, rm, hy, out int main);
            x.bones = bs.ToArray();
            x.mainCount = main;
            // Counts the columns whose centre falls inside the circle of radius rm. disk * ny is
            // then the number of cells in the cylinder, since every layer has the same disk.
            for (int j = 0; j < x.nz; j++)
            {
                for (int i = 0; i < x.nx; i++)
                {
                    float lx = -rm + (i + 0.5f) * x.v, lz = -rm + (j + 0.5f) * x.v;
                    if (lx * lx + lz * lz <= rm * rm) x.disk++;
                }
            }
            x.total = (long)x.disk * x.ny;
            // Per-layer counters; blay0 holds each layer's main-bone cells before any carving.
            x.rem = new int[x.ny];
            x.brem = new int[x.ny];
            x.blay0 = new int[x.ny];
            // Only the first main boxes are scanned, and each is clipped to the grid before its
            // cells are tested. A cell counts only when TypeAt reports main bone there.
            for (int bk = 0; bk < main; bk++)
            {
                var b = x.bones[bk];
                // A box spans c - h to c + h on each axis. Adding rm (or hy for y) moves the
                // grid's centre origin to its corner before dividing by v.
                int ix0 = Mathf.Max(0, Mathf.FloorToInt((b.c.x - b.h.x + rm) / x.v));
                int ix1 = Mathf.Min(x.nx - 1, Mathf.FloorToInt((b.c.x + b.h.x + rm) / x.v));
                int iy0 = Mathf.Max(0, Mathf.FloorToInt((b.c.y - b.h.y + hy) / x.v));
                int iy1 = Mathf.Min(x.ny - 1, Mathf.FloorToInt((b.c.y + b.h.y + hy) / x.v));
                int iz0 = Mathf.Max(0, Mathf.FloorToInt((b.c.z - b.h.z + rm) / x.v));
                int iz1 = Mathf.Min(x.nz - 1, Mathf.FloorToInt((b.c.z + b.h.z + rm) / x.v));
                for (int lay = iy0; lay <= iy1; lay++)
                    for (int lz = iz0; lz <= iz1; lz++)
                        for (int lx = ix0; lx <= ix1; lx++)
                            if (TypeAt(x, lx, lay, lz) == 3) x.blay0[lay]++;
            }
            return x;
        }

        /// <summary>
        /// What is at the centre of a cell before any carving: nothing outside the cylinder (0),
        /// bone in one of the main bone boxes (3), a side bone box (2), flesh everywhere else (1).
        /// </summary>
        static byte TypeAt(Vox x, int ix, int iy, int iz)
        {
            // Cell centre in the part's own frame, with the origin at the middle of the grid.
            float lx = -x.rm + (ix + 0.5f) * x.v, ly = -x.hy + (iy + 0.5f) * x.v, lz = -x.rm + (iz + 0.5f) * x.v;
            if (lx * lx + lz * lz > x.rm * x.rm) return 0;
            // The first matching box wins. Main bones come first in the list, so a cell where a
            // main and a side box overlap reads as main bone.
            for (int k = 0; k < x.bones.Length; k++)
            {
                var b = x.bones[k];
                if (Mathf.Abs(lx - b.c.x) <= b.h.x && Mathf.Abs(ly - b.c.y) <= b.h.y && Mathf.Abs(lz - b.c.z) <= b.h.z)
                    return k < x.mainCount ? (byte)3 : (byte)2;
            }
            return 1;
        }

        /// <summary>
        /// What is in a cell right now: nothing where an earlier round carved, otherwise its
        /// fixed type.
        /// </summary>
        static byte CellOf(Vox x, int ix, int iy, int iz)
        {
            // Cell index with x varying fastest, then y, then z. CarveSpan uses the same layout
            // when it removes cells.
            int id = ix + x.nx * (iy + x.ny * iz);
            return x.Gone(id) ? (byte)0 : TypeAt(x, ix, iy, iz);
        }

        /// <summary>
        /// The bone boxes of part <paramref name="k"/>, in the part's own frame: the main bones
        /// first, then the side ones. Empty for a kind that has no bone.
        /// </summary>
        List<BoneBox> BonesOf(int k, float len, float rm, float hy, out int mainCount)
        {
            var list = new List<BoneBox>(20);
            var st = Skel[k];
            // Bone radius follows RadiusM but is never more than 1.2 rm nor less than 0.004. span
            // is 93% of the part's height, with a floor of 0.01.
            float r = Mathf.Max(0.004f, Mathf.Min(RadiusM(k), rm * 1.2f));
            float ir = r * 0.92f;
            float span = Mathf.Max(2 * hy * 0.93f, 0.01f);
            mainCount = 1;
            // The second vector of each BoneBox is its half-size as TypeAt tests it. Only the
            // first box of each kind is a main bone, because mainCount stays 1 in every listed
            // case.
            switch (st.kind)
            {
                case 1: case 8:
                    float wd = Mathf.Max(0.004f, 2.0f * ir * Mathf.Max(0.1f, st.k));
                    // A single rod on the axis whose width scales with st.k, floored at 0.1. Kind
                    // 8 has it at 80% of the span.
                    list.Add(new BoneBox(Vector3.zero, new Vector3(wd, st.kind == 8 ? span * 0.8f : span, wd)));
                    return list;
                case 10:
                    float wd2 = Mathf.Max(0.004f, 0.4f * ir);
                    list.Add(new BoneBox(new Vector3(0f, span * 0.05f, 0f), new Vector3(wd2, span * 0.9f, wd2)));
                    // A flat plate below the centre. It counts as side bone because mainCount is
                    // 1.
                    list.Add(new BoneBox(new Vector3(0f, -span * 0.35f, 0f), new Vector3(Mathf.Max(0.004f, ir * 0.08f), span * 0.55f, r * 1.2f)));
                    return list;
                case 2:
                    // The main rod sits behind the axis at -0.62 r on z. Then come rn pairs of
                    // ribs on both x sides, spaced evenly along y, and last a plate on the +z
                    // side.
                    list.Add(new BoneBox(new Vector3(0, 0, -r * 0.62f), new Vector3(Mathf.Max(0.004f, r * 0.22f), span, Mathf.Max(0.004f, r * 0.22f))));
                    // Rib count is span over the larger of SoakReach and 0.45 r, clamped to 3..9.
                    // For example, span 0.4 and r 0.05 give 0.4 / 0.0225 ≈ 18, clamped to 9, if
                    // SoakReach is below 0.0225.
                    int rn = Mathf.Clamp(Mathf.RoundToInt(span / Mathf.Max(SoakReach, r * 0.45f)), 3, 9);
                    for (int j = 0; j < rn; j++)
                        foreach (float s in new[] { -1f, 1f })
                            list.Add(new BoneBox(new Vector3(s * rm * 0.78f, -span * 0.5f + (j + 0.5f) * span / rn, 0f),
                                new Vector3(Mathf.Max(0.004f, rm * 0.12f), Mathf.Max(0.004f, r * 0.07f), r * 1.5f)));
                    list.Add(new BoneBox(new Vector3(0, 0, rm * 0.75f), new Vector3(Mathf.Max(0.004f, r * 0.2f), span * 0.8f, Mathf.Max(0.004f, r * 0.08f))));
                    return list;
                case 3:
                    list.Add(new BoneBox(new Vector3(0f, 0f, -r * 0.55f), new Vector3(Mathf.Max(0.004f, r * 0.34f), span, Mathf.Max(0.004f, r * 0.34f))));
                    return list;

                case 4:
                    list.Add(new BoneBox(new Vector3(0, 0, -r * 0.1f), new Vector3(rm * 1.1f, Mathf.Max(span * 0.8f, r), Mathf.Max(0.004f, r * 0.6f))));
                    return list;
                case 5: case 9: case 13:
                {
                    // A cube placed high in the part: by keeps its centre at most 0.6 wd3 below
                    // the top but no lower than -hy / 2.
                    float wd3 = Mathf.Max(CellLeast, rm * 1.1f);
                    float by = Mathf.Max(-hy * 0.5f, hy - wd3 * 0.6f);
                    list.Add(new BoneBox(new Vector3(0, by, 0), new Vector3(wd3, wd3, wd3)));
                    // Kinds 9 and 13 get a second box above the cube, sized from st.k. It is added
                    // only when that size is over 0.01.
                    float fa = st.kind == 5 ? 0 : Mathf.Max(0, st.k) * 1.3f * r;
                    if (fa > 0.01f)
                        list.Add(new BoneBox(new Vector3(0, by + wd3 * 0.5f + fa * 0.5f, r * 0.15f), new Vector3(wd3 * 0.55f, fa, wd3 * 0.5f)));
                    return list;
                }
                case 6:
                    list.Add(new BoneBox(new Vector3(0, 0, -r * 0.20f), new Vector3(Mathf.Max(0.004f, 0.6f * ir), span, Mathf.Max(0.004f, 0.6f * ir))));
                    return list;
                case 12:
                    list.Add(new BoneBox(new Vector3(0, 0, -r * 0.40f), new Vector3(Mathf.Max(0.004f, r * HoldsBy), span, Mathf.Max(0.004f, r * HoldsBy))));
                    // Same layout as kind 2 but with 3..8 rib pairs and no front plate.
                    int hn = Mathf.Clamp(Mathf.RoundToInt(span / Mathf.Max(SoakReach, r * 0.6f)), 3, 8);
                    for (int j = 0; j < hn; j++)
                        foreach (float s in new[] { -1f, 1f })
                            list.Add(new BoneBox(new Vector3(s * rm * 0.75f, -span * 0.5f + (j + 0.5f) * span / hn, 0f),
                                new Vector3(Mathf.Max(0.004f, rm * 0.12f), Mathf.Max(0.004f, r * 0.06f), r * 1.4f)));
                    return list;
            }
            // Unlisted kinds get no boxes, so TypeAt yields only 0 or 1 and blay0 stays all zero.
            mainCount = 0; // no bone: flesh all the way down
            return list;
        }

        /// <summary>
        /// The small form makes a channel about four times wider (0.65/2.15 against 0.16/0.48 of
        /// br). Energy is the flesh length the walk can cross: f = 1 gives 0.57, about 0.57 m of
        /// flesh or 0.095 m of bone.
        /// </summary>
        static PathK RoundPath(float f, bool small = false)
        {
            // Under GoreStyle 8 the force is capped at 1.4 before the sizes are derived.
            if (SwingBreakable.GoreStyle == 8) f = Mathf.Min(f, 1.4f);
            float br = SwingBreakable.BiteBase(f) * SwingBreakable.BodyBiteK(false);
            if (small) return new PathK { rIn = br * 0.65f, rOut = br * 2.15f, reach = SwingBreakable.BiteReach(f),
                rRun = br * 0.32f, energy = 0.12f + 0.45f * Mathf.Max(0.1f, f), rBone = Mathf.Max(0.01f, br * 0.25f) };
            return new PathK { rIn = br * 0.16f, rOut = br * 0.48f, reach = SwingBreakable.BiteReach(f),
                rRun = br * 0.2f, energy = 0.12f + 0.45f * Mathf.Max(0.1f, f), rBone = Mathf.Max(0.008f, br * 0.2f) };
        }
        /// <summary>A blow, to smash in rather than bore through: a wide channel that is short
        /// and never exits.</summary>
        static PathK BlowPath(float man)
        {
            // Force is clamped to 0.5..12. For example, man 2 gives reach 0.14 and energy 0.16,
            // and the channel radius br = 0.06 + 2 CellMost is the same at entry and through the
            // run.
            float fm = Mathf.Clamp(man, 0.5f, 12f);
            float br = 0.06f + CellMost * fm;
            return new PathK { rIn = br, rOut = br * 1.30f, reach = 0.08f + 0.03f * fm, rRun = br, energy = 0.08f + 0.04f * fm, rBone = br * 0.6f, blunt = true };
        }

        /// <summary>
        /// Bores a channel from near the hit point <paramref name="s"/> along <paramref name="d"/>,
        /// in world space, and throws out what it took.
        /// </summary>
        PathOut Trace(int part, Vector3 s, Vector3 d, PathK pk)
        {
            // exitPart -1 and all flags clear are what every early return hands back.
            var o = new PathOut { exitPart = -1 };
            if (!SwingBreakable.GoreOn || Gone || root == null)
                return o;
            if (SwingCritterView.Seen(s) > CarveReach)
                return o;

            int c = plan.Count;
            var pos = Nodes;
            var q = BodyFrame();
            // Skin radii and the grid array are made once and reused across calls; each grid
            // itself is made only when a ray first meets its part.
            if (_fitR == null) _fitR = SkinRadii(pos);
            if (_vox == null) _vox = new Vox[c];
            // Start a little outside the hit point so the first cells are not stepped over.
            float head = Mathf.Min(0.35f, Mathf.Max(0.05f, RadiusM(Mathf.Clamp(part, 0, c - 1)) * 1.2f));
            Vector3 s0 = s - d * head;
            _spans.Clear();

            // Slab test of the ray against each live part's box, in that part's frame. t0..t1
            // becomes the distance range inside the box.
            for (int k = 0; k < c; k++)
            {
                if (_goneK[k]) continue;
                CutFrame(k, pos, q, out var mid, out var rot, out var len);
                SkinOf(k, len, out float rm, out float hy);
                // intersect the body-frame ray with the frame's own box, half-axes rm/hy/rm
                var iq = Quaternion.Inverse(rot);
                var lo = iq * (s0 - mid);
                var ld = iq * d;
                // Distances are capped at 60 along d.
                float t0 = 0f, t1 = 60f;
                bool hit = true;
                for (int a = 0; a < 3 && hit; a++)
                {
                    float hh = a == 1 ? hy : rm;
                    // With the ray parallel to an axis, it misses unless the start already lies
                    // within that slab.
                    if (Mathf.Abs(ld[a]) < 1e-7f) { if (Mathf.Abs(lo[a]) > hh) hit = false; continue; }
                    float u = (-hh - lo[a]) / ld[a], w = (hh - lo[a]) / ld[a];
                    if (u > w) { float z = u; u = w; w = z; }
                    t0 = Mathf.Max(t0, u); t1 = Mathf.Min(t1, w);
                    if (t0 > t1) hit = false;
                }
                if (!hit) continue;
                if (_vox[k] == null) _vox[k] = MakeVox(k, len);
                var vx = _vox[k];
                // The pose is refreshed on every call so grids made earlier follow the part's
                // current position.
                vx.mid = mid; vx.q = rot; vx.iq = iq;
                _spans.Add(new Span { k = k, t0 = t0, t1 = t1 });
            }

            if (_spans.Count == 0) return o;

            // Sorting by entry makes CellAt look at nearer boxes first.
            _spans.Sort((a, b) => a.t0.CompareTo(b.t0));
            float maxEntry = 0f, minV = 1f;
            // maxEntry ends as the farthest exit of any box, which bounds the walk. minV is the
            // smallest cell among the crossed parts, starting from 1.
            foreach (var sp in _spans) { maxEntry = Mathf.Max(maxEntry, sp.t1); minV = Mathf.Min(minV, _vox[sp.k].v); }
            // The step is half the smallest cell, held to 3..12.5 mm, so v = 0.01 gives 0.005 and
            // no cell is skipped.
            float step = Mathf.Clamp(minV * 0.5f, 0.003f, 0.0125f);
            float budget = pk.energy;
            float entS = -1f, exS = maxEntry, lastS = -1f;
            bool stopped = false;

            // Walk the ray until the round's energy runs out; bone costs six times what flesh does.
            for (float p = 0f; p <= maxEntry; p += step)
            {
                int t = CellAt(s0 + d * p);
                if (t == 0) continue;
                if (entS < 0f) entS = p;
                lastS = p;
                // For example, energy 0.57 with step 0.005 lasts 114 steps of flesh or 19 of bone.
                budget -= step * (t >= 2 ? 6f : 1f);
                if (budget <= 0f) { exS = p; stopped = true; break; }
            }
            if (entS < 0f)
                return o; // a grazing ray that met no cell

            // The round exits only when the walk passed every box with energy left, and a blunt
            // path never exits.
            o.exits = !stopped && !pk.blunt;
            if (o.exits) exS = lastS + step;
            // A blunt channel ends no more than reach + energy past the entry.
            if (pk.blunt) exS = Mathf.Min(exS, entS + pk.reach + pk.energy);

            // The channel flares near the exit.
            float flare = o.exits ? pk.reach * 0.7f : 0f;
            _bits.Clear();
            foreach (var sp in _spans)
                CarveSpan(sp, s0, d, entS, exS, flare, pk, ref o);

            o.any = _bits.Count > 0;
            // The walk began head before s, so this is the depth from the hit point to the first
            // filled cell.
            o.into = Mathf.Max(0f, entS - head);
            o.length = Mathf.Max(0f, exS - entS);
            // Finds the part one step back inside the channel, and falls back to the hit part when
            // none contains that point.
            if (o.exits) { o.exitAt = s0 + d * exS; int ep = PartAt(o.exitAt - d * step); o.exitPart = ep >= 0 ? ep : part; }

            // Throw reads _bits before Settle runs on the same spans.
            Throw(s, d, pk, ref o);

            foreach (var sp in _spans) Settle(sp.k, d, s);
            LastPath = $"in its {plan.Names[Mathf.Clamp(part, 0, c - 1)]} at {Fmt(s)}, {o.length:0.00} m of channel ({o.meatL:0.0} l of meat, {o.boneL:0.00} l of bone{(o.bone ? ", bone broken" : "")}), "
                + (o.exits ? $"out of its {plan.Names[Mathf.Clamp(o.exitPart, 0, c - 1)]} at {Fmt(o.exitAt)}" : $"stopped {o.length:0.00} m in")
                + $", {o.pieces} pieces of {o.piece * 100f:0} cm thrown";
            if (LogPaths) Debug.Log("[SWING] animal gore · " + what + ": path " + LastPath);
            return o;
        }

        static string Fmt(Vector3 p) => $"({p.x:0.00}, {p.y:0.00}, {p.z:0.00})";

        /// <summary>
        /// What the first spanned box that has something at the world point <paramref name="w"/>
        /// holds there; 0 where every box is carved or empty.
        /// </summary>
        int CellAt(Vector3 w)
        {
            // Boxes are read in entry order, so where boxes overlap, a carved cell in one falls
            // through to the next box's contents.
            foreach (var sp in _spans)
            {
                var x = _vox[sp.k];
                var l = x.iq * (w - x.mid);
                int ix = Mathf.FloorToInt((l.x + x.rm) / x.v), iy = Mathf.FloorToInt((l.y + x.hy) / x.v), iz = Mathf.FloorToInt((l.z + x.rm) / x.v);
                if (ix >= 0 && iy >= 0 && iz >= 0 && ix < x.nx && iy < x.ny && iz < x.nz)
                {
                    byte t = CellOf(x, ix, iy, iz);
                    if (t != 0) return t;
                }
            }
            return 0;
        }

        int PartAt(Vector3 w)
        {
            foreach (var sp in _spans)
            {
                var x = _vox[sp.k];
                var l = x.iq * (w - x.mid);
                // Tests the cylinder itself rather than grid cells, so carving does not change the
                // answer.
                if (Mathf.Abs(l.y) <= x.hy && l.x * l.x + l.z * l.z <= x.rm * x.rm) return sp.k;
            }
            return -1;
        }

        /// <summary>
        /// Carves <paramref name="d"/>'s channel through one box, from world point
        /// <paramref name="s0"/> between distances tIn and tStop, widening from pk.rIn to pk.rOut
        /// and flaring near the stop; bone is taken only within pk.rBone of the axis.
        /// </summary>
        void CarveSpan(Span sp, Vector3 s0, Vector3 d, float tIn, float tStop, float flare, PathK pk, ref PathOut o)
        {
            // The box's range is widened by 1.2 rOut each side so cells reached sideways near its
            // ends are included, then clipped to the channel's own range.
            float t0 = Mathf.Max(tIn, sp.t0 - pk.rOut * 1.2f), t1 = Mathf.Min(tStop, sp.t1 + pk.rOut * 1.2f);
            if (t1 <= t0) return;

            var x = _vox[sp.k];
            var le = x.iq * (s0 - x.mid);
            var ld = x.iq * d;
            // The widest radius anywhere on the channel plus one cell bounds the search. The grid
            // is scanned only over the box that contains the segment grown by that amount.
            float fr = Mathf.Max(pk.rOut * 1.15f, pk.rIn) + x.v;
            var lmin = Vector3.Min(le + ld * t0, le + ld * t1) - Vector3.one * fr;
            var lmax = Vector3.Max(le + ld * t0, le + ld * t1) + Vector3.one * fr;
            int ix0 = Mathf.Max(0, Mathf.FloorToInt((lmin.x + x.rm) / x.v)), ix1 = Mathf.Min(x.nx - 1, Mathf.FloorToInt((lmax.x + x.rm) / x.v));
            int iy0 = Mathf.Max(0, Mathf.FloorToInt((lmin.y + x.hy) / x.v)), iy1 = Mathf.Min(x.ny - 1, Mathf.FloorToInt((lmax.y + x.hy) / x.v));
            int iz0 = Mathf.Max(0, Mathf.FloorToInt((lmin.z + x.rm) / x.v)), iz1 = Mathf.Min(x.nz - 1, Mathf.FloorToInt((lmax.z + x.rm) / x.v));
            if (ix0 > ix1 || iy0 > iy1 || iz0 > iz1) return;

            // cap lets a cell count when its centre lies within 0.35 of a cell beyond the channel,
            // both along and across it.
            float vol = x.v * x.v * x.v, cap = x.v * 0.35f;

            var org = OrgansOf(sp.k, x);
            for (int j = iz0; j <= iz1; j++)
                for (int i = iy0; i <= iy1; i++)
                    for (int h = ix0; h <= ix1; h++)
                    {
                        var ll = new Vector3(-x.rm + (h + 0.5f) * x.v, -x.hy + (i + 0.5f) * x.v, -x.rm + (j + 0.5f) * x.v);
                        if (ll.x * ll.x + ll.z * ll.z > x.rm * x.rm) continue;
                        var Gi = ll - le;
                        float along = Vector3.Dot(Gi, ld);
                        if (along < tIn - cap || along > tStop + cap) continue;
                        float au = along - tIn;
                        // The radius grows from rIn at entry to rOut at reach, then falls to rRun.
                        // For a RoundPath that is 0.16 br to 0.48 br, then 0.2 br.
                        float rr = au < pk.reach ? Mathf.Lerp(pk.rIn, pk.rOut, au / Mathf.Max(1e-3f, pk.reach)) : pk.rRun;
                        if (flare > 0f)
                        {
                            float end = tStop - along;
                            // Within flare of the stop, the radius is at least a blend from 1.15
                            // rOut at the stop down to rRun at flare's distance.
                            if (end < flare) rr = Mathf.Max(rr, Mathf.Lerp(pk.rOut * 1.15f, pk.rRun, end / flare));
                        }
                        // Squared distance of the cell centre from the channel axis.
                        float lat = (Gi - ld * along).sqrMagnitude;
                        if (lat > (rr + cap) * (rr + cap)) continue;
                        int id = h + x.nx * (i + x.ny * j);
                        if (x.Gone(id)) continue;
                        byte t = TypeAt(x, h, i, j);
                        if (t == 0) continue;
                        // Bone cells inside the channel still stand unless they are within rBone
                        // of the axis.
                        if (t >= 2 && lat > (pk.rBone + cap) * (pk.rBone + cap)) continue; // skipped bone
                        x.Take(id);
                        // Per-layer counts of cells taken, and of main-bone cells taken.
                        x.rem[i]++;
                        if (t == 3) x.brem[i]++;
                        if (org.any)
                        {
                            int gv = VitalAt(in org, ll, t, out bool h2);
                            // Only the highest vital rank met anywhere on the channel is kept.
                            if (gv > o.vital) { o.vital = gv; o.hind = h2; }
                        }
                        bool bone = t >= 2;
                        // Litres are the cell's cube times 1000, so v = 0.01 adds 0.001 l per
                        // cell.
                        if (bone) { o.bone = true; o.boneL += vol * 1000f; } else o.meatL += vol * 1000f;
                        // Each bit keeps its world position and its distance along the ray, and
                        // Throw orders by that distance.
                        _bits.Add(new Bit { at = x.mid + x.q * ll, t = along, vol = vol, bone = bone });
                    }
        }

        /// <summary>
        /// Where the vital organs of part <paramref name="k"/> lie in its box: a brain in the first
        /// bone box of kinds 5, 9 and 13, heart and lungs in the front body part, a spine in the
        /// main bone of a body part of kind 2, 3 or 12 and of a part of kind 6.
        /// </summary>
        Organs OrgansOf(int k, Vox x)
        {
            var o = new Organs { rm = x.rm, hy = x.hy };
            int kind = Skel[k].kind;
            if (kind is 5 or 9 or 13)
            {
                // The brain is a sphere of 0.72 times the smallest half-size of the first bone
                // box.
                if (x.bones.Length > 0) { var b0 = x.bones[0]; o.brain = true; o.brainC = b0.c; o.brainR = Mathf.Min(b0.h.x, Mathf.Min(b0.h.y, b0.h.z)) * 0.72f; }
            }
            if (plan.Parts[k] == SwingBodyPlan.Part.Trunk)
            {
                // Only the front trunk part holds heart and lungs. hindAll makes every spine hit
                // in any other trunk part count as behind the shoulders.
                o.chest = k == plan.front;
                bool spine = kind is 2 or 3 or 12;
                o.spine = spine && x.mainCount > 0;
                o.hindAll = !o.chest;
            }
            else if (kind == 6 && x.mainCount > 0) o.spine = true;
            o.any = o.brain || o.chest || o.spine;
            return o;
        }

        /// <summary>
        /// What a carved cell reaches: 4 the brain, 3 the heart, 2 the spine (<paramref name="hind"/>
        /// set behind the shoulders), 1 a lung; 0 for anything else.
        /// </summary>
        static int VitalAt(in Organs org, Vector3 l, byte t, out bool hind)
        {
            hind = false;
            // The order of checks sets priority: brain, then heart, then spine, then lung.
            if (org.brain && (l - org.brainC).sqrMagnitude <= org.brainR * org.brainR) return 4;
            if (org.chest)
            {
                // The heart is an ellipsoid centred at (0, 0.22 hy, 0.32 rm), with radius 0.28 rm
                // across and hb tall. For example, rm 0.2 gives radius 0.056 centred 0.064
                // forward.
                float r = 0.28f * org.rm, hb = Mathf.Min(r * 1.3f, 0.4f * org.hy);
                var e = new Vector3(l.x / r, (l.y - 0.22f * org.hy) / Mathf.Max(1e-4f, hb), (l.z - 0.32f * org.rm) / r);
                if (e.sqrMagnitude <= 1f) return 3;
            }
            // Only main-bone cells count as spine, and in the chest part only those below its
            // middle are behind the shoulders.
            if (org.spine && t == 3)
            {
                hind = org.hindAll || (org.chest && l.y < 0f);
                return 2;
            }
            if (org.chest)
            {
                // Taking |x| mirrors one ellipsoid into two lungs centred at x = ±0.36 rm.
                float ax = Mathf.Abs(l.x) - 0.36f * org.rm;
                var e = new Vector3(ax / (0.4f * org.rm), (l.y - 0.05f * org.hy) / Mathf.Max(1e-4f, 0.62f * org.hy), (l.z + 0.05f * org.rm) / (0.46f * org.rm));
                if (e.sqrMagnitude <= 1f) return 1;
            }
            return 0;
        }

        /// <summary>
        /// A body counts as small when its mass is at most 25 kg (60 with feathers) per unit of
        /// force. For example, force 0.8 covers up to 20 kg.
        /// </summary>
        bool SmallFor(float force) => plan.kg <= (plan.feathers ? 60f : 25f) * Mathf.Max(0f, force);

        void Vital(int v, bool hind, Vector3 d)
        {
            bool his = LastHitByHim;
            switch (v)
            {
                // Rank 0 or any unknown rank does nothing.
                default: return;
                case 4:
                    Debug.Log("[SWING] animal gore · " + what + ": a round through its brain: dead");
                    Die(d * 0.4f + Vector3.down * 0.6f, his, d); break;
                case 3:
                    Debug.Log("[SWING] animal gore · " + what + ": a round through its heart: down");
                    Die(d * 0.4f + Vector3.down * 0.8f, his, d); break;
                case 2:
                    Debug.Log("[SWING] animal gore · " + what + ": a round through its spine" + (hind ? " behind its shoulders: down hind end first" : ": down where it stands"));
                    Die(Vector3.down * 1.2f, his, d);
                    // A spine hit behind the shoulders also pushes the back node down, when the
                    // plan has one.
                    if (hind && plan.back >= 0) Kick(Vector3.down * 2.5f, Nodes[plan.back]);
                    break;
                case 1:
                    // lung: down after a delay that grows with its size
                    if (_lungsAt < 0f) { _lungsAt = Time.time + 1.2f + LightCap * size; _lungsHis = his;
                        Debug.Log($"[SWING] animal gore · {what}: a round through its lungs: down in {_lungsAt - Time.time:0.0} s"); }
                    break;
            }
        }

        void Lungs()
        {
            // Fires once after the timer runs out, unless the body is already dead or gone.
            // Resetting _lungsAt keeps it from firing again.
            if (_lungsAt < 0f || Dead || Gone || Time.time < _lungsAt) return;
            _lungsAt = -1f;
            Die(Vector3.down * 0.9f, _lungsHis, Vector3.down);
        }

        void Throw(Vector3 s, Vector3 d, PathK pk, ref PathOut o)
        {
            if (_bits.Count == 0) return;
            float vol = 0f;
            foreach (var b in _bits) vol += b.vol;
            // The group count is carved volume over the cube of the mouth radius, held to 1..want
            // and to the number of bits. For example, rOut 0.05 gives rMouth 0.03, so 1e-4 m³
            // makes ceil(3.7) = 4 pieces.
            float rMouth = Mathf.Clamp(pk.rOut * 0.6f, 0.012f, 0.6f);
            int want = SwingGore.Pieces();
            int group = Mathf.Clamp(Mathf.CeilToInt(vol / (rMouth * rMouth * rMouth)), 1, Mathf.Max(1, want));
            group = Mathf.Min(group, _bits.Count);
            // Sorted along the ray, so the first groups come out of the entry.
            _bits.Sort((a, b) => a.t.CompareTo(b.t));
            // Energy sets the throw speed scale: 0.57 gives 1.368, held to 0.8..6.
            float along = Mathf.Clamp(pk.energy * 2.4f, 0.8f, 6f);
            var exitW = o.exits ? o.exitAt : s;
            int made = 0; float freed = 0f;
            for (int g = 0; g < group; g++)
            {
                // Splits the sorted bits into contiguous, near-equal slices, one per piece.
                int a = g * _bits.Count / group, b = (g + 1) * _bits.Count / group;
                if (b <= a) continue;
                float gv = 0f; int bones = 0;
                for (int k = a; k < b; k++) { gv += _bits[k].vol; if (_bits[k].bone) bones++; }
                // A piece is bone when more than half of its cells are bone.
                bool bone = bones * 2 > (b - a);
                // The first twelfth of the flesh pieces, and the last twelfth when the channel
                // exits, come out as hide.
                bool hide = !bone && (g < Mathf.Max(1, group / 12) || (o.exits && g >= group - Mathf.Max(1, group / 12)));
                var stuff = bone ? SwingGore.Torn.Bone : (hide ? SwingGore.Torn.Hide : SwingGore.Torn.Meat);
                float len = Mathf.Pow(gv, 1f / 3f);
                // Bone comes out as a rod, hide as a thin sheet, flesh as a lump.
                var sc = stuff == SwingGore.Torn.Bone
                    ? new Vector3(len * Random.Range(0.45f, 0.7f), len * Random.Range(0.4f, 0.65f), len * Random.Range(1.8f, 3.2f))
                    : stuff == SwingGore.Torn.Hide
                        ? new Vector3(len * Random.Range(1.1f, 1.8f), len * Random.Range(0.25f, 0.45f), len * Random.Range(1.1f, 1.9f))
                        : new Vector3(len * Random.Range(0.7f, 1.3f), len * Random.Range(0.5f, 0.95f), len * Random.Range(0.9f, 1.8f));
                sc *= Mathf.Pow(gv / Mathf.Max(1e-9f, sc.x * sc.y * sc.z), 1f / 3f); // same volume at whatever shape
                // With no exit every piece leaves from the entry; otherwise the first quarter does
                // and the rest leave from the exit.
                bool entry = !o.exits || g < Mathf.Max(1, group / 4);
                var at = entry
                    ? s + Random.insideUnitSphere * (pk.rIn * 0.5f)
                    : exitW + Random.insideUnitSphere * (pk.rOut * 0.4f);
                // Entry pieces spray back against d with speed capped at 1.8 times the scale,
                // while exit pieces fly on along d.
                var vel = entry
                    ? (-d * Random.Range(0.6f, 2.2f) + Random.insideUnitSphere * 1f + Vector3.up * Random.Range(0.3f, 1.4f)) * Mathf.Min(along, 1.8f)
                    : (d * Random.Range(2.5f, 6.5f) + Random.insideUnitSphere * 1.3f + Vector3.up * Random.Range(0f, 0.8f)) * along;
                SwingGore.TearPiece(SwingBreakable.DropPiece(bone ? "Bone" : "Flesh", at, Random.rotation, sc, bone ? SwingGore.BoneMat : SwingGore.MeatMat,
                        bone ? SwingBreakable.Stuff.Bone : SwingBreakable.Stuff.Flesh, vel, Random.insideUnitSphere * (10f + 6f * along), 1f), stuff, coat);
                made++; freed += len;
            }
            SwingGore.PiecesMade(made);
            o.pieces = made;
            // The mean edge length of the pieces thrown.
            o.piece = made > 0 ? freed / made : 0f;
            if (o.bone) SwingSfx.BulletImpact(s, SwingSfx.Surface.Ceramic, 0.4f);
        }
    }
}
