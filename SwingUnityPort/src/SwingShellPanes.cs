/*
 * Turns a hit into a pane rectangle in world space: centre, right axis, half-width, half-height
 * and outward normal. SwingShellPanes works from listed panes kept in parallel lists. FindAt picks
 * the nearest pane plane that the hit lies within and returns twice its index, and RoomOf and
 * TryRect halve that value to reach the same entry. SwingShellTowerGlass instead derives panes
 * from bay and storey parameters. It accepts hits only on glass sheets and off blank cells and
 * fills LastRoom on success.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Authored pane rectangles, in this component's own local space, each with the room a
    /// hit landing there belongs to. A hit resolves to a pane by its distance from the pane's
    /// plane and its extent, and is returned as a triangle index (two triangles per pane).
    /// </summary>
    public sealed class SwingShellPanes : MonoBehaviour
    {
        /// <summary>
        /// Parallel lists with one entry per pane, all read with the same index, so they must stay
        /// equal in length.
        /// </summary>
        public List<Vector3> centres = new List<Vector3>();
        public List<Vector3> acrosses = new List<Vector3>();
        public List<Vector3> normals = new List<Vector3>();
        /// <summary>
        /// x is the half-width along the across axis, y the half-height measured on local Y.
        /// </summary>
        public List<Vector2> halves = new List<Vector2>();
        public List<Vector4> rooms = new List<Vector4>();

        public int FindAt(Vector3 world)
        {
            Vector3 h = transform.InverseTransformPoint(world);
            int best = -1;
            // Only panes whose planes are closer than 0.6 local units count; each match tightens
            // the bound so the nearest wins, and on a tie the earlier pane is kept.
            float bestD = 0.6f;
            for (int i = 0; i < centres.Count; i++)
            {
                Vector3 v = h - centres[i];
                float d = Mathf.Abs(Vector3.Dot(v, normals[i]));
                if (d >= bestD) continue;
                // Extent tests allow a 0.05 margin: across is projected on acrosses[i], height is
                // compared on local Y directly.
                if (Mathf.Abs(Vector3.Dot(v, acrosses[i])) > halves[i].x + 0.05f) continue;
                if (Mathf.Abs(v.y) > halves[i].y + 0.05f) continue;
                best = i;
                bestD = d;
            }
            // Returns 2*i, the first of the pane's two triangles, or -1 when nothing matched.
            return best < 0 ? -1 : best * 2;
        }

        public Vector4 RoomOf(int triangleIndex)
        {
            int i = triangleIndex / 2;
            // An out-of-range index still yields a room, carrying the index in x with fixed
            // remaining components.
            if (i < 0 || i >= rooms.Count) return new Vector4(i, 0f, 1f, 3.6f);
            return rooms[i];
        }
        public bool TryRect(int triangleIndex, out Vector3 centre, out Vector3 right,
                            out float hw, out float hh, out Vector3 normal)
        {
            // Either triangle of a pane, 2i or 2i+1, maps back to pane i through integer division.
            int i = triangleIndex / 2;
            normal = right = centre = Vector3.zero;
            hw = hh = 0f;
            if (i < 0 || i >= centres.Count)
                return false;
            centre = transform.TransformPoint(centres[i]);
            // Only the directions are normalized and transformed; hw and hh come back in the
            // component's local units.
            right = transform.TransformDirection(acrosses[i]).normalized;
            normal = transform.TransformDirection(normals[i]).normalized;
            hw = halves[i].x;
            hh = halves[i].y;
            return true;
        }
    }

    /// <summary>
    /// Window lookup on a tower glass shell. Columns come from per-face bay parameters and
    /// rows from a fixed storey height. Hits count only on the authored glass sheets and
    /// never on blank cells.
    /// </summary>
    public sealed class SwingShellTowerGlass : MonoBehaviour
    {
        public Vector3 size;
        /// <summary>
        /// Storey height; rows start at baseYLocal and each spans cellY.
        /// </summary>
        public float cellY;
        public float baseYLocal;
        /// <summary>
        /// Pane bottom for row 0 only; higher rows use a fixed offset above their storey floor.
        /// </summary>
        public float glassBotLocal;
        public Vector4 bayX, bayZ; // (pitch, window width, pad, unused) per face
        public Material glass;     // source of seed, depth, light and office parameters
        public SwingRoomRef LastRoom;
        // authored glass sheets and blank cells: box centres and sizes in local space
        public List<Vector3> sheetC, sheetS, blankC, blankS;

        /// <summary>
        /// A point is on a sheet when it is within its half-height plus 0.05, within the
        /// half-length of its longer horizontal axis plus 0.05, and within 1 unit across; with no
        /// sheet list every point passes.
        /// </summary>
        bool OnSheet(Vector3 l)
        {
            if (sheetC == null) return true;
            for (int i = 0; i < sheetC.Count; i++)
            {
                Vector3 v = l - sheetC[i], h = sheetS[i] * 0.5f;
                if (Mathf.Abs(v.y) > h.y + 0.05f) continue;
                bool ax = h.x > h.z;
                float along = ax ? v.x : v.z, across = ax ? v.z : v.x;
                float ha = ax ? h.x : h.z;
                if (Mathf.Abs(along) <= ha + 0.05f && Mathf.Abs(across) <= 1f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Same test as OnSheet without the 0.05 margins; with no blank list nothing is blank.
        /// </summary>
        bool OnBlank(Vector3 l)
        {
            if (blankC == null) return false;
            for (int i = 0; i < blankC.Count; i++)
            {
                Vector3 v = l - blankC[i], h = blankS[i] * 0.5f;
                if (Mathf.Abs(v.y) > h.y) continue;
                bool ax = h.x > h.z;
                float along = ax ? v.x : v.z, across = ax ? v.z : v.x;
                float ha = ax ? h.x : h.z;
                if (Mathf.Abs(along) <= ha && Mathf.Abs(across) <= 1f)
                    return true;
            }
            return false;
        }

        public bool TryRect(Vector3 worldHit, Vector3 worldNormal,
                            out Vector3 centre, out Vector3 right, out float hw, out float hh,
                            out Vector3 normal)
        {
            centre = right = normal = Vector3.zero;
            hw = hh = 0f;
            Vector3 h = transform.InverseTransformPoint(worldHit);
            // This check comes before the face is chosen, so a blank cell inside a sheet never
            // yields a pane.
            if (!OnSheet(h) || OnBlank(h)) return false;
            Vector3 n = transform.InverseTransformDirection(worldNormal);
            if (Mathf.Abs(n.y) > 0.5f) return false;
            bool onZ = Mathf.Abs(n.z) > Mathf.Abs(n.x);
            float along = onZ ? h.x : h.z;
            float a0 = onZ ? -size.x * 0.5f : -size.z * 0.5f;
            Vector4 bay = onZ ? bayX : bayZ;
            // u counts bays from the face edge after the pad, and only the first bay.y of each bay
            // is glass. Example: pitch 3, width 2, pad 0.5, edge -10, hit at -4 gives u 1.83, bay
            // 1, 2.5 units in, which is past 2, so the hit is on the divider.
            float u = (along - a0 - bay.z) / bay.x;
            float bl = Mathf.Floor(u);
            if ((u - bl) * bay.x > bay.y) return false; // the dividing strip between columns

            // Flooring gives negative rows below baseYLocal. Pane top and bottom are fixed offsets
            // above the row floor, and the top stays at least 0.1 below the next storey.
            int row = Mathf.FloorToInt((h.y - baseYLocal) / cellY);
            float cb = baseYLocal + row * cellY, ct = cb + cellY;
            float pb = row == 0 ? glassBotLocal : cb + 1.0744083f;
            float pt = cb + 2.5964866f;
            if (pt > ct - 0.1f) pt = ct - 0.1f;
            if (h.y < pb || h.y > pt) return false;

            float winL = a0 + bay.z + bl * bay.x;
            float winR = winL + bay.y;
            // The centre sits on the box face plane picked by the sign of the normal.
            Vector3 local = onZ
                ? new Vector3((winL + winR) * 0.5f, (pb + pt) * 0.5f, n.z > 0f ? size.z * 0.5f : -size.z * 0.5f)
                : new Vector3(n.x > 0f ? size.x * 0.5f : -size.x * 0.5f, (pb + pt) * 0.5f, (winL + winR) * 0.5f);
            centre = transform.TransformPoint(local);
            right = transform.TransformDirection(onZ ? Vector3.right : Vector3.forward);
            normal = transform.TransformDirection(new Vector3(onZ ? 0f : Mathf.Sign(n.x), 0f, onZ ? Mathf.Sign(n.z) : 0f));
            hw = (winR - winL) * 0.5f;
            hh = (pt - pb) * 0.5f;

            // Each face gets its own code, added to the row given to Span and to cellId, so equal
            // columns and rows on different faces give different inputs.
            float face = onZ ? (n.z > 0f ? 1f : 2f) : (n.x > 0f ? 3f : 4f);
            // Without a glass material, seed, depth, lit chance and office fall back to fixed
            // values.
            float seed = glass ? glass.GetFloat("_Seed") : 0f;
            SwingRoomRef.Span(bl, row + face * 97f, seed, out float x0, out float runN);
            // below and above are the gaps between the pane and its storey's floor and ceiling,
            // and pitch is the bay pitch.
            LastRoom = new SwingRoomRef
            {
                valid = true,
                cellId = new Vector2(x0, row) + Vector2.one * (face * 7.13f),
                k = bl - x0, n = runN,
                pitch = bay.x,
                reveal = 0f, below = pb - cb, above = ct - pt,
                depth = glass ? glass.GetFloat("_Depth") : 3.6f,
                seed = seed,
                litChance = glass ? glass.GetFloat("_LitChance") : 0.45f,
                office = glass ? glass.GetFloat("_Office") : 0f,
                residential = 0f
            };
            return true;
        }
    }

}
