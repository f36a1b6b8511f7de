/*
 * Maps a hit on a vertical face of a box shell, whose FacadeInterior material tiles a grid of
 * panes, to the world-space rectangle of the pane it lies in and records the room behind that
 * pane. TryRect first turns away disabled renderers, objects with ApartmentExterior or PlanShell
 * children or a SwingShellTowerGlass, and other shaders. It then reads the pane window from the
 * material, converts the hit into the face's tiling coordinates and inverts that mapping to
 * rebuild the pane's edges. LastRoom is written only when it returns true.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Window lookup on box-shaped shells whose FacadeInterior material tiles the pane grid
    /// over each vertical face. The tiling uses per-face repeats (width/depth/height) plus an
    /// offset. A wall hit is mapped into the material's own _WinMin/_WinMax/_Cells grid. It
    /// yields the pane rectangle that contains it and the room cell behind that pane.
    /// </summary>
    public sealed class SwingFacadeWindows : MonoBehaviour
    {
        /// <summary>
        /// Full local extent of the box, which is treated as centred on the local origin, so half
        /// of each axis gives the face edges.
        /// </summary>
        public Vector3 size;
        public Vector2 offset;
        /// <summary>
        /// Tiling repeats over a whole face: widthRepeat for faces running along local X (normal
        /// mostly ±Z), depthRepeat for faces along Z, heightRepeat for the height.
        /// </summary>
        public float widthRepeat;
        public float depthRepeat;
        public float heightRepeat;

        public float widthSpan;
        public float depthSpan;

        /// <summary>
        /// Room behind the pane from the latest successful TryRect; a false result leaves it as it
        /// was.
        /// </summary>
        public SwingRoomRef LastRoom;

        public bool TryRect(Vector3 worldHit, Vector3 worldNormal,
                            out Vector3 centre, out Vector3 right, out float hw, out float hh,
                            out Vector3 normal)
        {
            centre = right = normal = Vector3.zero;
            hw = hh = 0f;
            var r = GetComponent<MeshRenderer>();
            if (r == null || !r.enabled) return false;
            if (transform.Find("ApartmentExterior") != null || transform.Find("PlanShell") != null)
                return false;
            if (GetComponent<SwingShellTowerGlass>() != null) return false;

            var m = r.sharedMaterial;
            if (m == null || m.shader == null || m.shader.name != "Swing/FacadeInterior") return false;
            // window geometry read straight off the mesh's own material (not hard-coded)
            Vector4 wmin = m.HasProperty("_WinMin") ? m.GetVector("_WinMin") : new Vector4(0.125f, 0.25f, 0f, 0f);
            Vector4 wmax = m.HasProperty("_WinMax") ? m.GetVector("_WinMax") : new Vector4(0.875f, 0.8125f, 0f, 0f);
            float u0 = wmin.x, v0 = wmin.y, u1 = wmax.x, v1 = wmax.y;
            if (u1 - u0 < 0.01f || v1 - v0 < 0.01f) return false;
            // Rounding and clamping to at least 1 keeps the divisions by cells nonzero; without
            // the property a tile has 32 cells.
            int cells = m.HasProperty("_Cells") ? Mathf.Max(1, Mathf.RoundToInt(m.GetFloat("_Cells"))) : 32;

            Vector3 h = transform.InverseTransformPoint(worldHit);
            Vector3 n = transform.InverseTransformDirection(worldNormal);
            if (Mathf.Abs(n.y) > 0.5f) return false; // not a vertical wall face

            float hx = size.x * 0.5f, hy = size.y * 0.5f, hz = size.z * 0.5f;
            bool alongX;
            float surface, span;
            Vector3 unitAcross;
            float repeat;
            // The larger horizontal normal component picks the face; surface is measured from the
            // face's left edge as seen from outside, and unitAcross points the way it grows.
            if (Mathf.Abs(n.z) > Mathf.Abs(n.x))
            {
                alongX = true; span = size.x; repeat = widthRepeat;
                if (n.z < 0f) { surface = h.x + hx; unitAcross = Vector3.right; }
                else { surface = hx - h.x; unitAcross = Vector3.left; }
            }
            else
            {
                alongX = false; span = size.z; repeat = depthRepeat;
                if (n.x < 0f) { surface = hz - h.z; unitAcross = Vector3.back; }
                else { surface = h.z + hz; unitAcross = Vector3.forward; }
            }

            // Example: size.x 20, widthRepeat 2, offset.x 0, cells 32, surface 5.1 gives u 0.51,
            // u*cells 16.32, so column sx 16 at fraction 0.32, which is inside the default
            // 0.125..0.875 pane.
            float u = surface / span * repeat + offset.x;
            float v = (h.y + hy) / size.y * heightRepeat + offset.y;
            float sx = Mathf.Floor(u * cells), vr = Mathf.Floor(v * cells);
            float uu = u * cells - sx, vv = v * cells - vr;
            if (uu < u0 || uu > u1 || vv < v0 || vv > v1) return false;

            // Pane edges in tiling coordinates; the next lines invert the u and v formulas.
            // Continuing the example, U0 = 16.125/32 maps back to winL 5.039 and U1 = 16.875/32 to
            // winR 5.273.
            float U0 = (sx + u0) / cells, U1 = (sx + u1) / cells;
            float V0 = (vr + v0) / cells, V1 = (vr + v1) / cells;
            // the window's full extent along the face and in height, in local units
            float winL = (U0 - offset.x) / repeat * span, winR = (U1 - offset.x) / repeat * span;
            float winB = (V0 - offset.y) / heightRepeat * size.y - hy, winT = (V1 - offset.y) / heightRepeat * size.y - hy;
            // panes spilling past the face's edges are rejected
            if (winL < -0.05f || winR > span + 0.05f || winB < -hy - 0.05f || winT > hy + 0.05f) return false;

            // Starts at the face's left edge at mid-height, since winB and winT are relative to
            // the centre, then steps to the pane's middle across and up.
            Vector3 winLocal = (alongX
                ? (n.z < 0f ? new Vector3(-hx, 0f, -hz) : new Vector3(hx, 0f, hz))
                : (n.x < 0f ? new Vector3(-hx, 0f, hz) : new Vector3(hx, 0f, -hz))) + unitAcross * ((winL + winR) * 0.5f) + Vector3.up * ((winB + winT) * 0.5f);
            centre = transform.TransformPoint(winLocal);
            right = transform.TransformDirection(unitAcross);
            // outward normal rebuilt from the face's dominant axis alone
            normal = transform.TransformDirection(new Vector3(alongX ? 0f : Mathf.Sign(n.x), 0f, alongX ? Mathf.Sign(n.z) : 0f));
            hw = (winR - winL) * 0.5f;
            hh = (winT - winB) * 0.5f;

            var mr = GetComponent<MeshRenderer>();
            var mat = mr ? mr.sharedMaterial : null;
            float seed = mat && mat.HasProperty("_Seed") ? mat.GetFloat("_Seed") : 0f;
            // Room pitches come from fixed constants divided by the cell count and are not read
            // from the material.
            float pitch = 52.07f / cells;
            float floorPitch = 108.88f / cells;
            float x0, nn;
            // Span receives the pane's column, row and seed; k is the column's distance from the
            // returned x0.
            SwingRoomRef.Span(sx, vr, seed, out x0, out nn);
            // reveal, below and above scale the pane's margins inside its cell by those pitches:
            // u0 of the cell lies left of the pane, v0 below it and 1 - v1 above it.
            LastRoom = new SwingRoomRef
            {
                valid = true,
                cellId = new Vector2(x0, vr),
                k = sx - x0, n = nn,
                pitch = pitch,
                reveal = u0 * pitch, below = v0 * floorPitch, above = (1f - v1) * floorPitch,
                depth = mat && mat.HasProperty("_Depth") ? mat.GetFloat("_Depth") : 3.4f,
                seed = seed,
                litChance = mat && mat.HasProperty("_LitChance") ? mat.GetFloat("_LitChance") : 0.45f,
                office = mat && mat.HasProperty("_Office") ? mat.GetFloat("_Office") : 0f,
                residential = 0f
            };
            return true;
        }
    }
}
