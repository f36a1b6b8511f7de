/*
 * Rewrites the home storey in a plan dictionary whose "boxes" entries are dictionaries of centre
 * (x, y, z), size (w, h, d) and look keys, with each box's storey read as the floor of y over the
 * storey height. MatchHomeFacade replaces the home storey's outside with a raised copy of the
 * storey below and cuts window openings with CutPanes. HomeBedroom, HomeTv and HomeKitchen move,
 * resize or remove boxes and doors inside chosen regions of that storey. LoseBarePoles removes
 * lone thin furniture from the home storey and the stops' storeys. All of them change the plan's
 * lists or boxes in place, except MatchHomeFacade, which stores a new list under "boxes".
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public static partial class SwingApartment
    {
        /// <summary>
        /// Lines the home storey's outside walls up with the storey below. The home storey's own
        /// outside boxes and window trim go. The storey below's outside boxes are copied up a
        /// storey, and the copied walls get the copied window panes cut out of them. Each pane
        /// gets a sill and a head. Each cut wall piece gets a bearer at the floor and at the
        /// ceiling where it reaches them.
        /// </summary>
        private static void MatchHomeFacade(System.Collections.Generic.Dictionary<string, object> plan)
        {
            float minX;
            float maxX;
            float minZ;
            float maxZ;
            float story;
            System.Collections.Generic.List<object> boxes = L(plan, "boxes");
            System.Collections.Generic.Dictionary<string, object> bounds = D(plan, "bounds");
            // A missing "homeFloor" reads as -1, so the guard below rejects it together with
            // storey 0, which has no storey beneath it to copy.
            int home = (int)F(plan, "homeFloor", -1f);
            story = F(plan, "storyFt", 10.3f);
            if (boxes == null || bounds == null || home < 1 || story <= 0f)
            {
                return; // can't tell the storeys apart
            }
            // The bounds each default to 0 and are passed by ref to PlanOuter, so that call may
            // change them.
            minX = F(bounds, "minX", 0f);
            maxX = F(bounds, "maxX", 0f);
            minZ = F(bounds, "minZ", 0f);
            maxZ = F(bounds, "maxZ", 0f);

            // The home storey's outside boxes and window trim go; the storey below's outside
            // boxes stay and are copied up a storey.
            System.Collections.Generic.List<object> boxesOut = new System.Collections.Generic.List<object>(boxes.Count);
            // Raised copies of the outside boxes of the storey below, each made from a separate
            // dictionary.
            System.Collections.Generic.List<object> dup = new System.Collections.Generic.List<object>();
            // Counts boxes left out of the new list, and the log reports it as "boxes out".
            int kept = 0;
            System.Collections.Generic.Dictionary<string, object> trimLook = null;
            foreach (object item in boxes)
            {
                System.Collections.Generic.Dictionary<string, object> b = item as System.Collections.Generic.Dictionary<string, object>;
                // Outside boxes go through the storey test here, and the others are checked as
                // home-storey window trim in the else branch.
                if (b != null && PlanOuter(b, ref minX, ref maxX, ref minZ, ref maxZ))
                {
                    int fl = BoxFloor(b, ref story);
                    // An outside box on the home storey skips the Add at the end of the loop, so
                    // it is left out.
                    if (fl == home)
                    {
                        kept++;
                        continue;
                    }
                    // The box below is still added to the output at the end of the loop; only this
                    // shallow copy moves. For example, with a storey of 10.3 ft, a box at y 5 on
                    // storey 0 gets a copy at y 15.3.
                    if (fl == home - 1)
                    {
                        System.Collections.Generic.Dictionary<string, object> up =
                            new System.Collections.Generic.Dictionary<string, object>(b);
                        up["y"] = (double)(F(b, "y", 0f) + story);
                        dup.Add(up);
                    }
                }
                else
                {
                    // Non-outside boxes stay unless they sit on the home storey and pass
                    // IsWindowTrim; other storeys' trim is untouched.
                    System.Collections.Generic.Dictionary<string, object> own = item as System.Collections.Generic.Dictionary<string, object>;
                    if (own != null && BoxFloor(own, ref story) == home && IsWindowTrim(own, ref story))
                    {
                        if (trimLook == null)
                        {
                            trimLook = own;
                        }
                        kept++;
                        continue;
                    }
                }
                // Everything not dropped reaches here, including the originals of the copied
                // boxes.
                boxesOut.Add(item);
            }
            // Returning here leaves plan["boxes"] as it was, so the home storey keeps its own
            // outside and trim when nothing below was outside.
            if (dup.Count == 0)
            {
                return;
            }

            // The copied window panes: the see-through copies.
            System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> panes =
                new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            foreach (object item in dup)
            {
                System.Collections.Generic.Dictionary<string, object> b = item as System.Collections.Generic.Dictionary<string, object>;
                // A missing "o" reads as 1, so only copies with a stored value under 0.999 count
                // as see-through panes.
                if (b != null && F(b, "o", 1f) < 0.999f)
                {
                    panes.Add(b);
                }
            }

            // Every other copy is a wall, with the panes' openings cut out of it.
            int cutWalls = 0;
            System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> cutPieces =
                new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            foreach (System.Collections.Generic.Dictionary<string, object> b in dup)
            {
                // Panes go into the output unchanged and are never cut themselves.
                if (F(b, "o", 1f) < 0.999f)
                {
                    boxesOut.Add(b);
                    continue;
                }
                // CutPanes hands back the same dictionary when no pane touches the wall, which the
                // identity test below relies on.
                System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> pieces = CutPanes(b, panes);
                // Only walls that really split count in cutWalls.
                if (pieces.Count != 1 || pieces[0] != b)
                {
                    cutWalls++;
                }
                boxesOut.AddRange(pieces);
                // cutPieces also gets walls that no pane cut, so the bearer pass below covers
                // every opaque copied wall.
                cutPieces.AddRange(pieces);
            }

            // A sill under and a head over each pane.
            float homeBase = home * story;
            int cutMatched = 0;
            foreach (System.Collections.Generic.Dictionary<string, object> b in panes)
            {
                float cx = F(b, "x", 0f);
                float cy = F(b, "y", 0f);
                float cz = F(b, "z", 0f);
                float cw = F(b, "w", 0f);
                float ch = F(b, "h", 0f);
                float cd = F(b, "d", 0f);
                // When the pane is longer along x, the first size given to CutGlassSlab is the
                // pane's length plus 0.02 and the third is 0.66; otherwise the two swap.
                bool green = cw >= cd; // the pane runs along x
                float wideAlong = (green ? cw : cd) + 0.02f;
                float wideSill = 0.66f;
                float wideNib = green ? wideAlong : wideSill;
                float wideTrim = green ? wideSill : wideAlong;
                // The sill is 0.16 tall and centred 0.07 below the pane's bottom, so it overlaps
                // the pane by 0.01. A pane at y 35 that is 4 tall has its bottom at 33, so the
                // sill spans 32.85 to 33.01.
                boxesOut.Add(CutGlassSlab(cx, cy - ch * 0.5f - 0.07f, cz, wideNib, 0.16f, wideTrim, ref story));
                // The head mirrors the sill above the pane's top, overlapping it by 0.01 from
                // above.
                boxesOut.Add(CutGlassSlab(cx, cy + ch * 0.5f + 0.07f, cz, wideNib, 0.16f, wideTrim, ref story));
                cutMatched += 2;
            }

            // A bearer at the floor and at the ceiling for each cut wall piece that reaches them.
            foreach (System.Collections.Generic.Dictionary<string, object> b in cutPieces)
            {
                float wx = F(b, "x", 0f);
                float wy = F(b, "y", 0f);
                float wz = F(b, "z", 0f);
                float ww = F(b, "w", 0f);
                float wh = F(b, "h", 0f);
                float wd = F(b, "d", 0f);
                // Compares the smaller of the footprint sides, so a wall thinner than 0.4 across
                // gets no bearers however long it is.
                if (Mathf.Min(ww, wd) < 0.4f)
                {
                    continue; // too thin to carry a bearer
                }
                bool green = ww >= wd;
                // The bearer takes the wall's full length along its run and is 0.5 across it.
                float alPast = green ? ww : 0.5f;   // the bearer's size along x
                float acPast = green ? 0.5f : wd;   // and along z
                // The bearer is pulled 0.05 towards 0 on the axis across the wall; Mathf.Sign
                // returns 1 for 0, so a wall at exactly 0 shifts to -0.05. For example, wz 20
                // gives 19.95.
                float jx = green ? wx : wx - Mathf.Sign(wx) * 0.05f;
                float jz = green ? wz - Mathf.Sign(wz) * 0.05f : wz;
                // A piece whose bottom is at or within 0.05 above the home floor gets a 0.2-tall
                // floor bearer spanning homeBase to homeBase + 0.2.
                if (wy - wh * 0.5f <= homeBase + 0.05f)
                {
                    boxesOut.Add(CutGlassSlab(jx, homeBase + 0.1f, jz, alPast, 0.2f, acPast, ref story));
                    cutMatched++;
                }
                // The ceiling test and the bearer use fixed offsets that don't scale with the
                // storey height; the 0.14-tall bearer spans homeBase + 9.86 to homeBase + 10.0.
                if (wy + wh * 0.5f >= homeBase + 9.8f)
                {
                    boxesOut.Add(CutGlassSlab(jx, homeBase + 9.93f, jz, alPast, 0.14f, acPast, ref story));
                    cutMatched++;
                }
            }
            // The old list object is left as it was, and the plan now points at the rebuilt one.
            plan["boxes"] = boxesOut;
            Debug.Log(
                "[SWING] apartment · home storey " + home + "'s outside walls matched to the storey below: "
                + kept + " boxes out, " + dup.Count + " in, " + panes.Count + " window openings cut through "
                + cutWalls + " walls, " + cutMatched + " pieces of trim to go with them.");
        }

        /// <summary>
        /// His bedroom and the bathroom: the bedroom wall and the pieces beside it move 6 ft,
        /// a closet is added, the home storey's static doors are made openable, the bathroom's
        /// door is taken off, and the bed and nightstands are moved out of the wall.
        /// </summary>
        private static void HomeBedroom(System.Collections.Generic.Dictionary<string, object> plan)
        {
            System.Collections.Generic.List<object> boxes = L(plan, "boxes");
            System.Collections.Generic.List<object> doors = L(plan, "doors");
            // As in the other edits, a missing home floor reads as -1 and stops the method below.
            int home = (int)F(plan, "homeFloor", -1f);
            float story = F(plan, "storyFt", 10.3f);
            if (boxes == null || home < 1)
            {
                return;
            }
            float homeBase = home * story;
            int moved = 0;
            int rim = 0;
            foreach (object item in boxes)
            {
                System.Collections.Generic.Dictionary<string, object> b = item as System.Collections.Generic.Dictionary<string, object>;
                if (b == null)
                {
                    continue;
                }
                // Storey index as the floor of y over the storey height; for example, y 35 with a
                // 10.3 ft storey gives 3.39, which is storey 3.
                int fl = Mathf.FloorToInt(F(b, "y", 0f) / story);
                if (fl != home)
                {
                    continue;
                }
                float w = F(b, "w", 0f);
                float d = F(b, "d", 0f);
                // A quarter turn about y swaps w and d.
                List<object> q = L(b, "q");
                // Only the absolute value of element 1 is tested, within 0.05 of 0.7071, so a
                // quarter turn in either direction counts. Once swapped, w and d are the box's
                // extents along world x and z.
                if (q != null && q.Count == 4 && Mathf.Abs(Mathf.Abs(F(q[1])) - 0.7071f) < 0.05f)
                {
                    float s = w;
                    w = d;
                    d = s;
                }
                float x = F(b, "x", 0f);
                float z = F(b, "z", 0f);
                float h = F(b, "h", 0f);
                // Left, right, near and far edges of the footprint in world x and z, after any
                // swap.
                float bl = x - w * 0.5f;
                float br = x + w * 0.5f;
                float bn = z - d * 0.5f;
                float bf = z + d * 0.5f;
                bool flat = F(b, "f", 0f) > 0.5f;
                // py here is the box's bottom above the home floor.
                float py = F(b, "y", 0f) - homeBase - h * 0.5f;
                // The first branch takes non-furniture pieces under 1 ft wide along x, within 0.45
                // of BedWallOld, with z past 22.05 and the far edge by 42.6. Because of the else,
                // only boxes that miss it are tried against the region x -36.2 to -19.5, z 22.3 to
                // 42, starting below 9 ft.
                if (!flat
                    && Mathf.Abs(x - BedWallOld) < 0.45f
                    && z > 22.05f
                    && bf <= 42.6f
                    && Mathf.Max(w, 0.1f) < 1f)
                {
                    b["x"] = (double)(x + 6f);
                    moved++;
                }
                else if (
                    bl >= -36.2f
                    && br <= -19.5f
                    && bn >= 22.3f
                    && bf <= 42f
                    && py < 9f)
                {
                    // Inside that region only furniture, anything under 5 ft tall, or boxes at
                    // least 1 ft on both sides move; tall thin non-furniture pieces stay.
                    if (flat || h < 5f || Mathf.Min(w, d) >= 1f)
                    {
                        b["x"] = (double)(x + 6f);
                        rim++;
                    }
                }
            }
            // The closet wall's box is 10.3 tall, so centring it here puts its bottom at homeBase
            // - FloorTFt and its top at homeBase - FloorTFt + 10.3.
            float closetTop = homeBase - FloorTFt + 5.15f;
            float bdwInner = -30f;
            float closetSpur = bdwInner - 0.2f;
            // This box is solid and not furniture, so the furniture-only passes later in this
            // method skip it.
            boxes.Add(PlanBox(
                15921127, 0.72f, 0f, -33f, closetTop, BathDoorZ, 5.6f, 10.3f, 0.4f, true, false));
            // The closet and its front pieces.
            float dxC = closetSpur;
            float xD = dxC - 1f;
            float zTree = 30f;
            // Closet body: 2 ft wide in x, centred at x -31.2, so its front face is at -32.2. It
            // spans z 27 to 33 and stands from the home floor to 8 ft above it.
            boxes.Add(PlanBox(15722973, 0.8f, 0f, xD, homeBase + 4f, zTree, 2f, 8f, 6f, true, true));
            // The two 0.05-thin leaves are each 2.92 deep and centred 1.49 either side of z 30,
            // covering z 27.05 to 29.97 and 30.03 to 32.95. That leaves a 0.06 gap at the middle,
            // which the 0.04 strip below fills.
            boxes.Add(PlanBox(
                15262163, 0.7f, 0f, dxC - 2.02f, homeBase + 3.95f, zTree - 1.49f, 0.05f, 7.6f, 2.92f, false, true));
            boxes.Add(PlanBox(
                15262163, 0.7f, 0f, dxC - 2.02f, homeBase + 3.95f, zTree + 1.49f, 0.05f, 7.6f, 2.92f, false, true));
            // The middle strip sits 0.01 further out than the leaves and runs their full 7.6 ft
            // height.
            boxes.Add(PlanBox(
                3814964, 0.8f, 0f, dxC - 2.03f, homeBase + 3.95f, zTree, 0.04f, 7.6f, 0.04f, false, true));
            // Two handles, 0.22 either side of the centre line, 0.06 in front of the leaves and
            // 0.9 tall at 4 ft.
            boxes.Add(PlanBox(8225151, PlanShellShare, 0.65f, dxC - 2.08f, homeBase + 4f, zTree - 0.22f, 0.06f, 0.9f, 0.06f, false, true));
            boxes.Add(PlanBox(8225151, PlanShellShare, 0.65f, dxC - 2.08f, homeBase + 4f, zTree + 0.22f, 0.06f, 0.9f, 0.06f, false, true));
            // Stored as feet in (x, z), 1.8 ft out from the closet's front face at x -32.2.
            _closetSpotFt = new Vector2(dxC - 3.8f, zTree);
            int swung = 0;
            if (doors != null)
            {
                foreach (object item in doors)
                {
                    System.Collections.Generic.Dictionary<string, object> dr = item as System.Collections.Generic.Dictionary<string, object>;
                    if (dr != null && (int)F(dr, "fi", -1f) == home)
                    {
                        float dx = F(dr, "x", 0f);
                        float dz = F(dr, "z", 0f);
                        // Only doors with x at most 10 and z at least 0 are considered.
                        if (dx > 10f || dz < 0f)
                        {
                            continue;
                        }
                        // A missing kind reads as the empty string, so only doors marked "static"
                        // change.
                        if ((S(dr, "k") ?? "") == "static")
                        {
                            // The static door at the old bedroom wall near z 24 also moves to the
                            // new inner wall line at x -30.
                            if (Mathf.Abs(dx - BedWallOld) < 0.5f && Mathf.Abs(dz - 24f) < 1f)
                            {
                                dr["x"] = (double)bdwInner;
                            }
                            dr["k"] = "openable";
                            swung++;
                        }
                    }
                }
            }
            // RemoveAll returns how many it took out. Any home-storey door within 0.5 of the
            // bathroom door position goes, whatever its kind, including one just made openable.
            int nOpen =
                doors == null ? 0 : doors.RemoveAll(
                    item =>
                    {
                        System.Collections.Generic.Dictionary<string, object> dr = item as System.Collections.Generic.Dictionary<string, object>;
                        return dr != null
                            && (int)F(dr, "fi", -1f) == home
                            && Mathf.Abs(F(dr, "x", 0f) - BathDoorX) < 0.5f
                            && Mathf.Abs(F(dr, "z", 0f) - BathDoorZ) < 0.5f;
                    });
            int shift = 0;
            int nbshift = 0;
            float bedEdge = 22.25f;
            foreach (object item in boxes)
            {
                System.Collections.Generic.Dictionary<string, object> b = item as System.Collections.Generic.Dictionary<string, object>;
                // This pass looks only at furniture boxes on the home storey.
                if (b == null || F(b, "f", 0f) < 0.5f
                    || Mathf.FloorToInt(F(b, "y", 0f) / story) != home)
                {
                    continue;
                }
                float w = F(b, "w", 0f);
                float d = F(b, "d", 0f);
                float h = F(b, "h", 0f);
                List<object> q = L(b, "q");
                if (q != null && q.Count == 4 && Mathf.Abs(Mathf.Abs(F(q[1])) - 0.7071f) < 0.05f)
                {
                    float s = w;
                    w = d;
                    d = s;
                }
                float bl = F(b, "x", 0f) - w * 0.5f;
                float br = F(b, "x", 0f) + w * 0.5f;
                float bn = F(b, "z", 0f) - d * 0.5f;
                float bf = F(b, "z", 0f) + d * 0.5f;
                // Unlike the first pass, py here is the box's top above the home floor.
                float py = F(b, "y", 0f) + h * 0.5f - homeBase;
                // Bed pieces are those within x -48.8 to -43.2 and z 20.5 to 27.5 whose tops are
                // under 2 ft.
                if (bl >= -48.8f
                    && br <= -43.2f
                    && bn >= 20.5f
                    && bf <= 27.5f
                    && py < 2f)
                {
                    // The shift is 22.28 - 20.58 = 1.70 ft towards +z.
                    b["z"] = (double)(F(b, "z", 0f) + (bedEdge + 0.03f - 20.58f));
                    shift++;
                }
                else if ((bl >= -51.1f && br <= -48.9f) || (bl >= -43.1f && br <= -40.9f))
                {
                    // In the two strips beside the bed, pieces within z 23.1 to 25 with tops under
                    // 2.8 ft move by 22.30 - 23.15 = -0.85 ft. Boxes already moved as bed pieces
                    // never reach this test.
                    if (bn >= 23.1f && bf <= 25f && py < 2.8f)
                    {
                        b["z"] = (double)(F(b, "z", 0f) + (bedEdge + 0.05f - 23.15f));
                        nbshift++;
                    }
                }
            }
            Debug.Log(
                "[SWING] apartment · his bedroom: the wall moved "
                + 6f + " ft onto the pier (" + moved
                + " pieces, " + rim + " pieces of the living room with it), a closet, "
                + swung + " doors that open; the bathroom's doorway open (" + nOpen
                + " leaf taken off), the bed out of its wall (" + shift + " pieces, "
                + nbshift + " of the nightstands).");
        }

        /// <summary>
        /// His TV made 16:9: a thin dark screen wider than 1.85:1 gets its width cut to 16:9
        /// of its height, and the case around it shrinks by as much.
        /// </summary>
        private static void HomeTv(System.Collections.Generic.Dictionary<string, object> plan)
        {
            System.Collections.Generic.List<object> boxes = L(plan, "boxes");
            int home = (int)F(plan, "homeFloor", -1f);
            float story = F(plan, "storyFt", 10.3f);
            if (boxes == null || home < 1)
            {
                return;
            }

            // His storey's boxes, as dictionaries.
            List<System.Collections.Generic.Dictionary<string, object>> mine =
                new List<System.Collections.Generic.Dictionary<string, object>>();
            // The home storey's boxes are gathered first, so that each screen can look for its
            // case among them alone.
            foreach (object item in boxes)
            {
                System.Collections.Generic.Dictionary<string, object> b = item as System.Collections.Generic.Dictionary<string, object>;
                if (b != null && Mathf.FloorToInt(F(b, "y", 0f) / story) == home)
                {
                    mine.Add(b);
                }
            }
            int set = 0;
            foreach (System.Collections.Generic.Dictionary<string, object> b in mine)
            {
                int bc = (int)F(b, "c", 0f);
                if (bc != 2108467 && bc != 2106923)   // #202C33 / #20262B
                {
                    continue;
                }
                float w = F(b, "w", 0f);
                float d = F(b, "d", 0f);
                float h = F(b, "h", 0f);
                // A screen is at most 0.14 thick, its longer side is at least PlanApron, and it is
                // at least 0.8 tall.
                bool thin = Mathf.Min(w, d) <= 0.14f;
                bool small = Mathf.Max(w, d) < PlanApron;
                bool tall = h >= 0.8f;
                if (!thin || small || !tall)
                {
                    continue;
                }
                bool alongX = w >= d;
                float len = alongX ? w : d;
                // Target width at 16:9 of the height; for example, h 2 gives about 3.556.
                float widthWanted = h * 16f / 9f;
                // 16:9 is about 1.778, so screens between that ratio and 1.85 are left as they
                // are.
                if (len / h < 1.85f)
                {
                    continue; // not wider than 16:9
                }
                // The case around the screen shrinks by as much.
                float shrink = len - widthWanted;
                // Only the size changes and x and z stay, so both ends pull in by half the shrink.
                // For example, len 4 and h 2 give a shrink of about 0.444.
                b[alongX ? "w" : "d"] = (double)widthWanted;
                foreach (System.Collections.Generic.Dictionary<string, object> other in mine)
                {
                    if (other == b)
                    {
                        continue;
                    }
                    // The case candidates are home-storey boxes whose centres lie within 0.25 in y
                    // and 0.6 in x and z of the screen's centre.
                    if (Mathf.Abs(F(other, "y", 0f) - F(b, "y", 0f)) > 0.25f
                        || Mathf.Abs(F(other, "x", 0f) - F(b, "x", 0f)) > 0.6f
                        || Mathf.Abs(F(other, "z", 0f) - F(b, "z", 0f)) > 0.6f)
                    {
                        continue; // nowhere near the screen
                    }
                    float othsG = alongX ? F(other, "w", 0f) : F(other, "d", 0f);
                    float othHg = F(other, "h", 0f);
                    // A case must be longer than the old screen by at most PlanApron along the
                    // same axis, and up to 0.9 taller than it.
                    if (!(
                            othsG > len
                            && othsG <= len + PlanApron
                            && othHg >= h
                            && othHg <= h + 0.9f))
                    {
                        continue;
                    }
                    // The case loses exactly as much as the screen, so the border it leaves around
                    // the screen stays the same width.
                    other[alongX ? "w" : "d"] = (double)(othsG - shrink);
                }
                set++;
            }
            if (set > 0)
            {
                Debug.Log(
                    "[SWING] apartment · his TV made 16:9 (" + set + " set"
                    + (set == 1 ? "" : "s") + "), so the news fills it.");
            }
        }

        /// <summary>
        /// His kitchen's fridge: the thin panels against its front that stand edge-on are
        /// turned flat onto it, and the furniture in the 3.5 ft in front of its door is taken out.
        /// </summary>
        private static void HomeKitchen(System.Collections.Generic.Dictionary<string, object> plan)
        {
            System.Collections.Generic.List<object> boxes = L(plan, "boxes");
            int home = (int)F(plan, "homeFloor", -1f);
            float story = F(plan, "storyFt", 10.3f);
            if (boxes == null || home < 1)
            {
                return;
            }
            List<System.Collections.Generic.Dictionary<string, object>> mine =
                new List<System.Collections.Generic.Dictionary<string, object>>();
            foreach (object item in boxes)
            {
                System.Collections.Generic.Dictionary<string, object> b = item as System.Collections.Generic.Dictionary<string, object>;
                // Only furniture on the home storey is considered, both as the fridge and as what
                // stands around it.
                if (b != null && Mathf.FloorToInt(F(b, "y", 0f) / story) == home && F(b, "f", 0f) > 0.5f)
                {
                    mine.Add(b);
                }
            }
            int removed = 0;
            int turned = 0;
            foreach (System.Collections.Generic.Dictionary<string, object> b in mine)
            {
                // A fridge candidate has metalness at least 0.45 (the "m" key PlanBox writes), is
                // at least 2.9 tall, and is at least 1.1 on both footprint sides.
                if (F(b, "m", 0f) < 0.45f || F(b, "h", 0f) < 2.9f
                    || Mathf.Min(F(b, "w", 0f), F(b, "d", 0f)) < 1.1f)
                {
                    continue;
                }
                // The code reads the footprint items as minimum x, maximum x, minimum z and
                // maximum z.
                System.ValueTuple<float, float, float, float> rb = Footprint(b);
                // The direction the fridge's front faces: towards the thin panels against it.
                float bx = F(b, "x", 0f);
                float bz = F(b, "z", 0f);
                Vector2 sum = Vector2.zero;
                foreach (System.Collections.Generic.Dictionary<string, object> other in mine)
                {
                    // Sums the offsets of thin boxes (0.15 or less across) within FloorTFt of the
                    // fridge; the summed direction is taken as the front.
                    if (other == b || Mathf.Min(F(other, "w", 0f), F(other, "d", 0f)) > 0.15f
                        || Gap(rb, Footprint(other)) > FloorTFt)
                    {
                        continue;
                    }
                    sum += new Vector2(F(other, "x", 0f) - bx, F(other, "z", 0f) - bz);
                }
                if (sum.sqrMagnitude < 0.0001f)
                {
                    continue;
                }
                // The front is the axis with the larger summed offset, and its sign says which
                // side. A fridge with nothing thin against it was skipped just above.
                bool useX = Mathf.Abs(sum.x) > Mathf.Abs(sum.y);
                float sign = useX ? Mathf.Sign(sum.x) : Mathf.Sign(sum.y);
                // Thin panels against it that stand out along that direction are turned flat onto the front.
                foreach (System.Collections.Generic.Dictionary<string, object> other in mine)
                {
                    // Panels shorter than half the fridge's height are not turned.
                    if (other == b || Mathf.Min(F(other, "w", 0f), F(other, "d", 0f)) > 0.15f
                        || F(other, "h", 0f) < F(b, "h", 0f) * 0.5f)
                    {
                        continue;
                    }
                    System.ValueTuple<float, float, float, float> ro =
                        Footprint(other);
                    if (Gap(rb, ro) > FloorTFt)
                    {
                        continue;
                    }
                    // oOut is the panel's extent along the facing axis. A panel at least 1 long
                    // that way, and longer that way than across, stands edge-on and has its w and
                    // d swapped. The "q" rotation is left untouched.
                    float oOut = useX ? ro.Item2 - ro.Item1 : ro.Item4 - ro.Item3;
                    float oAlong = useX ? ro.Item4 - ro.Item3 : ro.Item2 - ro.Item1;
                    if (oOut < 1f || oOut <= oAlong)
                    {
                        continue;
                    }
                    float ow = F(other, "w", 0f);
                    other["w"] = (double)F(other, "d", 0f);
                    other["d"] = (double)ow;
                    turned++;
                }
                // The 3.5 ft in front of the door, half a foot wider on either side.
                System.ValueTuple<float, float, float, float> front = useX
                    ? new System.ValueTuple<float, float, float, float>(
                        sign > 0f ? rb.Item2 + FloorTFt : rb.Item1 - 3.5f,
                        sign > 0f ? rb.Item2 + 3.5f : rb.Item1 - FloorTFt,
                        rb.Item3 - 0.5f,
                        rb.Item4 + 0.5f)
                    : new System.ValueTuple<float, float, float, float>(
                        rb.Item1 - 0.5f,
                        rb.Item2 + 0.5f,
                        sign > 0f ? rb.Item4 + FloorTFt : rb.Item3 - 3.5f,
                        sign > 0f ? rb.Item4 + 3.5f : rb.Item3 - FloorTFt);
                // front is the strip from FloorTFt to 3.5 ft beyond the front face, widened 0.5 on
                // each side; for example, a fridge spanning x 10 to 13 and facing +x gives x from
                // 13 + FloorTFt to 16.5. The loop runs backwards, so RemoveAt doesn't skip the
                // next box.
                for (int i = boxes.Count - 1; i >= 0; i--)
                {
                    System.Collections.Generic.Dictionary<string, object> other = boxes[i] as System.Collections.Generic.Dictionary<string, object>;
                    if (other == null || other == b || !mine.Contains(other))
                    {
                        continue;
                    }
                    System.ValueTuple<float, float, float, float> ro = Footprint(other);
                    // Anything within FloorTFt of the fridge stays, including the panels just
                    // turned.
                    if (Gap(rb, ro) < FloorTFt)
                    {
                        continue; // against the fridge itself
                    }
                    // A strict overlap test, so a box that only touches the strip's edge stays.
                    if (ro.Item1 < front.Item2 && ro.Item2 > front.Item1
                        && ro.Item3 < front.Item4 && ro.Item4 > front.Item3)
                    {
                        boxes.RemoveAt(i);
                        removed++;
                    }
                }
            }
            if (removed > 0)
            {
                Debug.Log(
                    "[SWING] apartment · his kitchen: " + removed
                    + " pieces of furniture standing in front of the fridge door removed.");
            }
            if (turned > 0)
            {
                Debug.Log(
                    "[SWING] apartment · his kitchen: " + turned
                    + " door panel" + (turned == 1 ? "" : "s")
                    + " standing edge-on turned flat onto the front.");
            }
        }

        /// <summary>
        /// Takes away the bare poles on the home floor and the stops' floors: thin furniture
        /// boxes standing on the floor with nothing on or around them, and whatever rests only
        /// on such poles.
        /// </summary>
        private static void LoseBarePoles(System.Collections.Generic.Dictionary<string, object> plan)
        {
            // A box turned a quarter about y reads as (d, w).
            Vector2 Size(System.Collections.Generic.Dictionary<string, object> box)
            {
                // The same quarter-turn test as in HomeBedroom, giving the footprint in world x
                // and z.
                float sw = F(box, "w", 0f);
                float sd = F(box, "d", 0f);
                List<object> q = L(box, "q");
                if (q != null && q.Count == 4 && Mathf.Abs(Mathf.Abs(F(q[1])) - 0.7071f) < 0.05f)
                {
                    return new Vector2(sd, sw);
                }
                return new Vector2(sw, sd);
            }

            System.Collections.Generic.List<object> boxes = L(plan, "boxes");
            float story = F(plan, "storyFt", 10.3f);
            if (boxes == null || story <= 0f)
            {
                return;
            }
            // The home floor and the floors the stops are on.
            HashSet<int> selected = new HashSet<int> { (int)F(plan, "homeFloor", -1f) };
            // Each stop value is taken as a floor number and added, and duplicates collapse in the
            // set.
            List<object> sat = L(plan, "stops");
            if (sat != null)
            {
                foreach (object s in sat) selected.Add((int)F(s));
            }
            // Boxes are grouped by storey, so that poles are only tested against boxes on their
            // own storey.
            Dictionary<int, List<System.Collections.Generic.Dictionary<string, object>>> byFloor
                = new Dictionary<int, List<System.Collections.Generic.Dictionary<string, object>>>();
            foreach (object item in boxes)
            {
                System.Collections.Generic.Dictionary<string, object> b = item as System.Collections.Generic.Dictionary<string, object>;
                if (b == null) continue;
                int floor = Mathf.FloorToInt(F(b, "y", 0f) / story);
                if (!selected.Contains(floor)) continue;
                List<System.Collections.Generic.Dictionary<string, object>> bucket;
                if (!byFloor.TryGetValue(floor, out bucket)) byFloor[floor] = bucket = new List<System.Collections.Generic.Dictionary<string, object>>();
                bucket.Add(b);
            }
            // A pole is a furniture box no thicker than PlanShellShare across and a foot tall at least,
            // whose foot lands within a foot of the floor. It stays if another box overlaps it or sits on its top.
            HashSet<System.Collections.Generic.Dictionary<string, object>> drop = new HashSet<System.Collections.Generic.Dictionary<string, object>>();
            foreach (KeyValuePair<int, List<System.Collections.Generic.Dictionary<string, object>>> kv in byFloor)
            {
                List<System.Collections.Generic.Dictionary<string, object>> floorBoxes = kv.Value;
                float floorBase = kv.Key * story;
                foreach (System.Collections.Generic.Dictionary<string, object> b in floorBoxes)
                {
                    Vector2 s0 = Size(b);
                    float h = F(b, "h", 0f);
                    // A pole must be furniture, have a longest footprint side no more than
                    // PlanShellShare, and be at least 1 tall.
                    if (F(b, "f", 0f) < 0.5f || Mathf.Max(s0.x, s0.y) > PlanShellShare || h < 1f) continue;
                    // The foot's height above the storey floor; a foot below the floor passes too.
                    float py = F(b, "y", 0f) - h * 0.5f - floorBase;
                    if (py > 1f) continue;
                    bool supported = false;
                    foreach (System.Collections.Generic.Dictionary<string, object> o in floorBoxes)
                    {
                        if (o == b) continue;
                        Vector2 so = Size(o);
                        // Two boxes count as touching in plan when the centre gap, doubled, is
                        // under the sum of their sizes plus FloorTFt, which allows a gap of up to
                        // half of FloorTFt. Another pole counts as well, so two poles side by side
                        // keep each other.
                        if (!(Mathf.Abs(F(o, "x", 0f) - F(b, "x", 0f)) * 2f < so.x + s0.x + FloorTFt
                            && Mathf.Abs(F(o, "z", 0f) - F(b, "z", 0f)) * 2f < so.y + s0.y + FloorTFt))
                        {
                            continue;
                        }
                        // The same slack applied to heights, so overlapping or nearly touching
                        // heights keep the pole.
                        if (Mathf.Abs(F(o, "y", 0f) - F(b, "y", 0f)) * 2f < F(o, "h", 0f) + h + FloorTFt)
                        {
                            supported = true;
                            break;
                        }
                        // A box above counts as sitting on top when its bottom is from 0.15 below
                        // the pole's top up to 1 above it.
                        float top = F(b, "y", 0f) + h * 0.5f;
                        float bot = F(o, "y", 0f) - F(o, "h", 0f) * 0.5f;
                        if (bot >= top - 0.15f && bot - top <= 1f) // sitting on its top
                        {
                            supported = true;
                            break;
                        }
                    }
                    // The set matches dictionaries by reference, so each box is recorded once.
                    if (!supported) drop.Add(b);
                }
            }
            if (drop.Count == 0) return;
            // A box that rests only on dropped poles goes with them.
            HashSet<System.Collections.Generic.Dictionary<string, object>> fall =
                new HashSet<System.Collections.Generic.Dictionary<string, object>>();
            // Only one pass: a box resting only on boxes that fall in this pass stays.
            foreach (KeyValuePair<int, List<System.Collections.Generic.Dictionary<string, object>>> kv in byFloor)
            {
                List<System.Collections.Generic.Dictionary<string, object>> floorBoxes = kv.Value;
                foreach (System.Collections.Generic.Dictionary<string, object> b in floorBoxes)
                {
                    // Poles already dropped are not checked again.
                    if (drop.Contains(b)) continue;
                    Vector2 s = Size(b);
                    float bottom = F(b, "y", 0f) - F(b, "h", 0f) * 0.5f;
                    bool onKept = false;
                    bool onAny = false;
                    foreach (System.Collections.Generic.Dictionary<string, object> o in floorBoxes)
                    {
                        if (o == b) continue;
                        Vector2 so = Size(o);
                        // Footprints here may be up to 0.2 apart per side (0.4 in total) and still
                        // count as stacked.
                        if (Mathf.Abs(F(b, "x", 0f) - F(o, "x", 0f)) * 2f >= s.x + so.x + 0.4f
                            || Mathf.Abs(F(b, "z", 0f) - F(o, "z", 0f)) * 2f >= s.y + so.y + 0.4f)
                        {
                            continue;
                        }
                        float top = F(o, "y", 0f) + F(o, "h", 0f) * 0.5f;
                        // A box below counts when its top lies from 0.2 under this box's bottom to
                        // 1.5 above it.
                        if (top < bottom - 0.2f || top - bottom > 1.5f) continue;
                        onAny = true;
                        if (!drop.Contains(o))
                        {
                            onKept = true;
                            break;
                        }
                    }
                    // A box with nothing under it (onAny false) stays; only one whose supports are
                    // all dropped poles falls.
                    if (onAny && !onKept) fall.Add(b);
                }
            }
            foreach (System.Collections.Generic.Dictionary<string, object> b in fall) drop.Add(b);
            // Removal matches by reference, so equal-valued boxes that were not picked remain.
            boxes.RemoveAll(
                delegate (object item)
                {
                    System.Collections.Generic.Dictionary<string, object> b = item as System.Collections.Generic.Dictionary<string, object>;
                    return b != null && drop.Contains(b);
                }
            );
            Debug.Log("[SWING] apartment · " + drop.Count + " bare poles and stems (lamps and plants that came out as their pole alone) taken away.");
        }

        /// <summary>
        /// A new plan box: its colour, roughness and metalness, its centre and size, and whether
        /// it is solid and furniture; opaque and not emissive.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, object> PlanBox(int rgb, float rough, float metal, float x, float y, float z, float w, float h, float d, bool solid, bool furniture = false)
        {
            // Every value is stored as a double. "o" 1 and "e" 0 make the box opaque and not
            // emissive, and the box has no "q", so it is unturned.
            System.Collections.Generic.Dictionary<string, object> b = new System.Collections.Generic.Dictionary<string, object>();
            b["c"] = (double)rgb;
            b["r"] = (double)rough;
            b["m"] = (double)metal;
            b["o"] = 1d;
            b["e"] = 0d;
            b["s"] = solid ? 1d : 0d;
            b["f"] = furniture ? 1d : 0d;
            b["w"] = (double)w;
            b["h"] = (double)h;
            b["d"] = (double)d;
            b["x"] = (double)x;
            b["y"] = (double)y;
            b["z"] = (double)z;
            return b;
        }

        /// <summary>
        /// Cuts the panes' openings out of a wall box. Returns the wall itself when no pane cuts
        /// it, otherwise the pieces of it left around the openings.
        /// </summary>
        private static System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> CutPanes(System.Collections.Generic.Dictionary<string, object> b, System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> panes)
        {
            float x = F(b, "x", 0f);
            float y = F(b, "y", 0f);
            float z = F(b, "z", 0f);
            float w = F(b, "w", 0f);
            float h = F(b, "h", 0f);
            float d = F(b, "d", 0f);
            // A square footprint counts as running along x.
            bool along = w >= d; // the wall runs along x; its thickness is along z
            // faceMin and faceMax span the wall's thickness, which a pane must overlap to cut it.
            float faceMin = along ? z - d * 0.5f : x - w * 0.5f;
            float faceMax = along ? z + d * 0.5f : x + w * 0.5f;
            List<System.ValueTuple<float, float, float, float>> rect = new List<System.ValueTuple<float, float, float, float>>();
            // Rectangles here are (start along the run, end along the run, bottom, top), in the
            // wall's own plane.
            rect.Add(along ? new System.ValueTuple<float, float, float, float>(x - w * 0.5f, x + w * 0.5f, y - h * 0.5f, y + h * 0.5f) : new System.ValueTuple<float, float, float, float>(z - d * 0.5f, z + d * 0.5f, y - h * 0.5f, y + h * 0.5f));
            List<System.ValueTuple<float, float, float, float>> pieces = rect;
            bool cut = false;
            foreach (System.Collections.Generic.Dictionary<string, object> p in panes)
            {
                float px = F(p, "x", 0f);
                float py = F(p, "y", 0f);
                float pz = F(p, "z", 0f);
                float pw = F(p, "w", 0f);
                float ph = F(p, "h", 0f);
                float pd = F(p, "d", 0f);
                float pMin = along ? pz - pd * 0.5f : px - pw * 0.5f;
                // Panes whose thickness range misses the wall's thickness are skipped.
                if ((along ? pz + pd * 0.5f : px + pw * 0.5f) <= faceMin || pMin >= faceMax)
                {
                    continue;
                }
                // A pane cuts only when it runs the same way as the wall, shorter across than
                // along.
                if ((along ? pw : pd) < (along ? pd : pw))
                {
                    continue; // a pane turned across the wall doesn't cut it
                }
                // The pane's span along the run and in height, in the same plane as the
                // rectangles.
                float px0 = along ? px - pw * 0.5f : pz - pd * 0.5f;
                float px1 = along ? px + pw * 0.5f : pz + pd * 0.5f;
                float py0 = py - ph * 0.5f;
                float py1 = py + ph * 0.5f;
                List<System.ValueTuple<float, float, float, float>> kept = new List<System.ValueTuple<float, float, float, float>>(pieces.Count + 3);
                foreach (System.ValueTuple<float, float, float, float> r in pieces)
                {
                    // A rectangle the pane doesn't overlap is kept whole.
                    if (px1 <= r.Item1 || px0 >= r.Item2 || py1 <= r.Item3 || py0 >= r.Item4)
                    {
                        kept.Add(r);
                        continue;
                    }
                    cut = true;
                    // The opening, clipped to this rectangle.
                    float l = Mathf.Max(px0, r.Item1);
                    float rt = Mathf.Min(px1, r.Item2);
                    float bo = Mathf.Max(py0, r.Item3);
                    float t = Mathf.Min(py1, r.Item4);
                    // Left and right strips take the full height, and the bottom and top strips
                    // only the opening's width, so the pieces never overlap. For example, a wall
                    // spanning -10 to 10 and 0 to 10 with a pane spanning -2 to 2 and 3 to 7 gives
                    // (-10,-2,0,10), (2,10,0,10), (-2,2,0,3) and (-2,2,7,10). Strips 0.01 or
                    // thinner are dropped.
                    if (l - r.Item1 > 0.01f)
                    {
                        kept.Add(new System.ValueTuple<float, float, float, float>(r.Item1, l, r.Item3, r.Item4));
                    }
                    if (r.Item2 - rt > 0.01f)
                    {
                        kept.Add(new System.ValueTuple<float, float, float, float>(rt, r.Item2, r.Item3, r.Item4));
                    }
                    if (bo - r.Item3 > 0.01f)
                    {
                        kept.Add(new System.ValueTuple<float, float, float, float>(l, rt, r.Item3, bo));
                    }
                    if (r.Item4 - t > 0.01f)
                    {
                        kept.Add(new System.ValueTuple<float, float, float, float>(l, rt, t, r.Item4));
                    }
                }
                // Later panes cut the pieces left by earlier ones.
                pieces = kept;
            }
            List<System.Collections.Generic.Dictionary<string, object>> res = new List<System.Collections.Generic.Dictionary<string, object>>(pieces.Count);
            // When nothing was cut the caller gets the same wall back. A pane that covers the
            // whole wall leaves no pieces and an empty result, so that wall vanishes.
            if (!cut)
            {
                res.Add(b);
                return res;
            }
            foreach (System.ValueTuple<float, float, float, float> r in pieces)
            {
                // Each piece copies the wall's other keys, such as colour, thickness and rotation,
                // and only its run, height and centre change.
                System.Collections.Generic.Dictionary<string, object> piece = new System.Collections.Generic.Dictionary<string, object>(b);
                if (along)
                {
                    piece["x"] = (double)((r.Item1 + r.Item2) * 0.5f);
                    piece["w"] = (double)(r.Item2 - r.Item1);
                }
                else
                {
                    piece["z"] = (double)((r.Item1 + r.Item2) * 0.5f);
                    piece["d"] = (double)(r.Item2 - r.Item1);
                }
                piece["y"] = (double)((r.Item3 + r.Item4) * 0.5f);
                piece["h"] = (double)(r.Item4 - r.Item3);
                res.Add(piece);
            }
            return res;
        }
        /// <summary>
        /// True once Plan has been set.
        /// </summary>
        public static bool HasPlan { get { return Plan != null; } }
    }
}
