/*
 * Picks windows on one face of a box-shaped tower and, in Open, replaces that face with a
 * patchwork of quads that leaves real holes, then builds a furnished, lit room behind each hole.
 * Windows is the shared picker: it takes the face most turned toward the first eye, draws
 * candidate cells at random on the facade's UV grid, and keeps one only if lines from both eyes to
 * a man standing inside pass through it. CanOpen runs the picker only to count; Open runs it,
 * cuts, swaps the box collider for a mesh collider and registers each room with SwingCityBoxes.
 * SwingRoomLamp keeps a static list of room lamps that can be shot out along a ray and mended
 * later.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Cells that are places rather than photographs. One box can not be a window and
    /// a room at once, so a chosen window is taken out of the tower's own geometry and
    /// a real room is built behind it.
    ///
    /// The cut is in the texture. Windows are picked on the facade's UV grid, so a
    /// window's hole lines up with a painted window.
    /// </summary>
    public static class SwingRealCells
    {
        /// <summary>
        /// Each repeat of the facade texture is treated as this many cells per side; dividing a
        /// face's metres per UV unit by it gives one cell row, which is one floor (wpm).
        /// </summary>
        const int Cells = 32;
        /// <summary>
        /// Where the painted window sits inside a cell, as fractions of the cell: the middle three
        /// quarters of its width, and from a quarter up to 13/16 of its height. The room floor is
        /// found by stepping WinV0 of a cell below the window's bottom edge.
        /// </summary>
        const float WinU0 = .125f, WinU1 = .875f;
        const float WinV0 = .25f,  WinV1 = .8125f;
        /// <summary>
        /// Reason for the last failure of CanOpen or Open; only failure paths write it, so a
        /// success leaves the previous text in place.
        /// </summary>
        public static string LastWhy = "";

        /// <summary>
        /// Shared room materials, made once by Materials on first use.
        /// </summary>
        static Material _plaster, _floor, _ceiling, _glass, _desk;

        /// <summary>
        /// How many windows would open right now, without cutting anything.
        /// </summary>
        public static int CanOpen(SwingFacadeWindows tower, Vector3 eye, Vector3 eye2, int count,
                                  float maxY, float maxDownDeg, float chestY, float headY, int tries = 120)
        {
            // A zero repeat would make uRep or vRep zero in Windows, which divides by both.
            if (tower == null || tower.widthRepeat <= 0f || tower.depthRepeat <= 0f || tower.heightRepeat <= 0f)
            {
                return 0;
            }

            // Mirrors most of Open's guards; nothing is cut or changed here.
            MeshRenderer mr = tower.GetComponent<MeshRenderer>();
            if (mr == null || !mr.enabled || tower.GetComponent<BoxCollider>() == null)
            {
                return 0;
            }

            // The picker needs only the box's vertices and main UVs, so uv2 and both triangle
            // lists are discarded. CanOpen passes 120 tries against Open's 400, so Open may find
            // more windows from the same inputs.
            BoxOf(tower, out Vector3[] verts, out Vector2[] uvs, out _, out _, out _);
            return Windows(tower, eye, eye2, count, maxY, maxDownDeg, chestY, headY, tries,
                           verts, uvs, out _, out _).Count;
        }

        /// <summary>
        /// Returns window rectangles in face-local metres (x along the face from its bottom-left
        /// corner, y up from its bottom), plus the chosen face index and its local normal, which
        /// Open needs to cut that same face.
        /// </summary>
        static List<Rect> Windows(SwingFacadeWindows tower, Vector3 eye, Vector3 eye2,
                                  int count, float maxY, float maxDownDeg, float chestY, float headY, int tries,
                                  Vector3[] verts, Vector2[] uvs, out int faceOut, out Vector3 nOut)
        {
            List<Rect> windows = new List<Rect>();
            Transform t = tower.transform;
            Vector3 h = tower.size * .5f;

            // the face this man is looking at, same test the sill light uses
            Vector3 local = t.InverseTransformPoint(eye);
            // Despite the name, each entry is the outward normal of the face BoxOf builds at that
            // index: 0 is the -z wall, 1 the +z wall, 2 the -x wall, 3 the +x wall.
            Vector3[] inward = { Vector3.back, Vector3.forward, Vector3.left, Vector3.right };
            // Scores each face by the cosine between its normal and the direction from its centre
            // to the eye; the start value is below any possible cosine, so some face always wins.
            int F = 0; float best = -2f;
            for (int i = 0; i < 4; i++)
            {
                Vector3 pt = Vector3.Scale(inward[i], h);
                float dot = Vector3.Dot((local - pt).normalized, inward[i]);
                if (dot > best) { best = dot; F = i; }
            }
            faceOut = F;
            nOut = inward[F];
            // Below .3 the eye sits more than about 72 degrees off even the best face's normal.
            if (best < .3f) { LastWhy = "no face toward the nest"; return windows; }

            // BoxOf stored each face as bottom-left, top-left, top-right, bottom-right, so vertex
            // +1 gives the height, +3 the width direction, and UV +2 the far tile corner.
            Vector3 BL = verts[F * 4], TL = verts[F * 4 + 1], BR = verts[F * 4 + 3];
            Vector2 uvBL = uvs[F * 4], uvTR = uvs[F * 4 + 2];
            Vector3 alongDir = (BR - BL); float len = alongDir.magnitude; alongDir /= len;
            float height = (TL - BL).magnitude;
            // These equal the face's widthRepeat or depthRepeat and its heightRepeat: how many
            // texture tiles span the face.
            float uRep = uvTR.x - uvBL.x, vRep = uvTR.y - uvBL.y;
            Vector3 worldN = t.TransformDirection(inward[F]);
            Vector3 origin = t.TransformPoint(BL);

            // a cell row's height in metres, one floor
            float wpm = height / vRep / Cells;

            // a window is only real if a line from the eye to the man's chest and head
            // behind it crosses the face inside the window, and nothing but the tower,
            // close to where the line crosses it, is hit on the way.
            bool Through(Vector3 from, Vector3 to, Rect w)
            {
                // Signed distances of both ends from the face plane along the outward normal; the
                // line must start outside and end inside, or it cannot pass through a window.
                float a = Vector3.Dot(from - origin, worldN), b = Vector3.Dot(to - origin, worldN);
                if (a <= 0f || b >= 0f) { return false; }
                // Interpolates to the plane crossing: with a = 2 and b = -6 the crossing lies a
                // quarter of the way from `from` to `to`.
                Vector3 x = from + (to - from) * (a / (a - b));
                Vector3 lw = t.InverseTransformPoint(x) - BL;
                float u = Vector3.Dot(lw, alongDir), vv = lw.y;
                // Margins of 8 cm at the sides and 5 cm at top and bottom keep the line off the
                // frame; vv can use local y directly because the face is vertical.
                if (u < w.xMin + .08f || u > w.xMax - .08f || vv < w.yMin + .05f || vv > w.yMax - .05f) { return false; }
                Vector3 d = x - from;
                // Casts from the eye to one metre past the crossing, ignoring triggers. While the
                // face is still uncut the box collider usually stops the cast on the tower right
                // at the crossing, which passes; any other collider first, or a tower hit more
                // than 3 m away, blocks the view.
                if (Physics.Raycast(from, d.normalized, out RaycastHit rh, d.magnitude + 1f, -1, QueryTriggerInteraction.Ignore))
                {
                    return rh.collider.gameObject == tower.gameObject && (rh.point - x).sqrMagnitude <= 9f;
                }
                // Nothing hit along the way means a clear line.
                return true;
            }

            // Seeded from the tower's name, so within one run every call on the same tower draws
            // the same candidate sequence, and CanOpen's tries are the first of Open's.
            System.Random rng = new System.Random(t.name.GetHashCode());
            // Whole cell columns inside the face's UV span; rows also skip two cells at the bottom
            // and two at the top.
            int u0 = Mathf.CeilToInt(uvBL.x * Cells), u1 = Mathf.FloorToInt(uvTR.x * Cells) - 1;
            int v0 = Mathf.CeilToInt(uvBL.y * Cells) + 2, v1 = Mathf.FloorToInt(uvTR.y * Cells) - 2;
            for (int n = 0; n < tries && windows.Count < count; n++)
            {
                // Next excludes its upper bound; the Max keeps that bound above the lower one on a
                // narrow or short face so Next cannot throw, and otherwise leaves two more columns
                // of margin at each side.
                int cu = rng.Next(u0 + 2, Mathf.Max(u0 + 3, u1 - 1));
                int cv = rng.Next(v0, Mathf.Max(v0 + 1, v1));
                // Converts the window's UV edges to metres along the face: with uvBL.x = 0, uRep =
                // 1, len = 40 and cu = 10, a = 10.125/32*40 ≈ 12.66 and b = 10.875/32*40 ≈ 13.59.
                // c and d do the same up the face.
                float a = ((cu + WinU0) / Cells - uvBL.x) / uRep * len;
                float b = ((cu + WinU1) / Cells - uvBL.x) / uRep * len;
                float c = ((cv + WinV0) / Cells - uvBL.y) / vRep * height;
                float d = ((cv + WinV1) / Cells - uvBL.y) / vRep * height;
                // Keeps windows at least 3 m from each side edge, 6 m above the bottom and 2 m
                // below the top.
                if (a < 3f || b > len - 3f || c < 6f || d > height - 2f) { continue; }

                Vector3 at = t.TransformPoint(BL + alongDir * ((a + b) * .5f) + Vector3.up * ((c + d) * .5f));
                // at is the window centre in world space; maxY caps its height and maxDownDeg how
                // steeply the first eye looks down at it (a positive angle means below the eye).
                if (at.y > maxY) { continue; }
                float down = Mathf.Atan2(-(at - eye).y, new Vector2((at.x - eye.x), (at.z - eye.z)).magnitude) * Mathf.Rad2Deg;
                if (down > maxDownDeg) { continue; }

                Rect r = new Rect(a, c, b - a, d - c);
                bool clash = false;
                // Two windows clash only when close on both axes: centres under 7 m apart
                // horizontally and under 4 m vertically.
                foreach (Rect other in windows) { if (Mathf.Abs(other.center.x - r.center.x) < 7f && Mathf.Abs(other.center.y - r.center.y) < 4f) { clash = true; break; } }
                if (clash) { continue; }

                // The standing spot: window bottom, down WinV0 of a cell row to the floor, up 10
                // cm, then 1.6 m behind the face. Open's Room.stand uses the same offsets, so the
                // man checked here is the one placed later.
                Vector3 cWin = new Vector3(at.x, at.y - r.height * .5f - WinV0 * wpm + .1f, at.z) - worldN * 1.6f;
                Vector3 pChest = cWin + Vector3.up * chestY;
                Vector3 pHead = cWin + Vector3.up * headY;
                // All four lines, each eye to chest and to head, must pass through this window.
                if (!Through(eye, pChest, r) || !Through(eye, pHead, r) || !Through(eye2, pChest, r) || !Through(eye2, pHead, r)) { continue; }
                windows.Add(r);
            }

            if (windows.Count == 0) { LastWhy = "no window with the man in view from the nest"; }
            return windows;
        }

        /// <summary>
        /// stand is where a man goes inside the room, window the world centre of the opening,
        /// outward the world direction out of the building.
        /// </summary>
        public struct Room { public Vector3 stand; public Vector3 window; public Vector3 outward; }

        /// <summary>
        /// Cuts windows straight through one facade and builds a room behind each.
        /// A window is only picked where a man standing in its room can be seen from
        /// both eyes.
        /// </summary>
        public static List<Room> Open(SwingFacadeWindows tower, Vector3 eye, Vector3 eye2,
                                      int count, float maxY, float maxDownDeg, float chestY, float headY)
        {
            List<Room> made = new List<Room>();
            if (tower == null) { return made; }
            MeshFilter mf = tower.GetComponent<MeshFilter>();
            MeshRenderer mr = tower.GetComponent<MeshRenderer>();
            BoxCollider bc = tower.GetComponent<BoxCollider>();
            if (mf == null || mr == null || !mr.enabled || bc == null) { LastWhy = "no mesh"; return made; }
            if (tower.widthRepeat <= 0f || tower.depthRepeat <= 0f || tower.heightRepeat <= 0f) { LastWhy = "no tile mapping"; return made; }

            // Builds a fresh 24-vertex box from the tower's size and tile settings; the new mesh
            // starts from this rather than from the current mesh.
            BoxOf(tower, out Vector3[] verts, out Vector2[] uvs, out Vector2[] uvs2, out int[] walls, out int[] caps);
            Transform t = tower.transform;

            // windows are picked before anything is cut
            List<Rect> windows = Windows(tower, eye, eye2, count, maxY, maxDownDeg, chestY, headY, 400,
                                         verts, uvs, out int F, out Vector3 inward);
            // Nothing is cut when no window qualifies.
            if (windows.Count == 0) { return made; }

            Vector3 BL = verts[F * 4], TL = verts[F * 4 + 1], BR = verts[F * 4 + 3];
            Vector2 uvBL = uvs[F * 4], uvTR = uvs[F * 4 + 2];
            Vector3 alongDir = (BR - BL); float len = alongDir.magnitude; alongDir /= len;
            float height = (TL - BL).magnitude;
            float uRep = uvTR.x - uvBL.x, vRep = uvTR.y - uvBL.y;

            // P and UV map face-local metres to a local vertex and to its main UV linearly across
            // the face, so each cut piece keeps the texture exactly where the whole face had it.
            Vector3 P(float u, float v) => BL + alongDir * u + Vector3.up * v;
            Vector2 UV(float u, float v) => uvBL + new Vector2((u / len) * uRep, (v / height) * vRep);

            // Every window edge becomes a grid line; with one window the grid is 3 by 3 and the 8
            // cells around the middle are rebuilt as quads.
            List<float> xs = new List<float> { 0f, len }, ys = new List<float> { 0f, height };
            foreach (Rect r in windows) { xs.Add(r.xMin); xs.Add(r.xMax); ys.Add(r.yMin); ys.Add(r.yMax); }
            xs.Sort(); ys.Sort();

            // Starts from all 24 box vertices; the cut face's four vertices stay in the lists, but
            // no triangle uses them after the removal below.
            List<Vector3> vl = new List<Vector3>(verts); List<Vector2> ul = new List<Vector2>(uvs), u2 = new List<Vector2>(uvs2);
            List<int> tris = new List<int>(walls), capTris = new List<int>(caps);
            // BoxOf wrote six indices per face in face order, so the cut face's two triangles sit
            // at F*6.
            tris.RemoveRange(F * 6, 6);
            // Each new piece gets the cut face's secondary UV (offset x and span), matching the
            // rest of that face.
            Vector2 glassUV = u2.Count > F * 4 ? u2[F * 4] : Vector2.zero;

            for (int i = 0; i + 1 < xs.Count; i++)
            {
                for (int j = 0; j + 1 < ys.Count; j++)
                {
                    float u1 = xs[i], u2s = xs[i + 1], v1 = ys[j], v2 = ys[j + 1];
                    // Sorted duplicates, such as two windows sharing a row's edges, give zero-size
                    // strips that are skipped.
                    if (u2s - u1 < .0001f || v2 - v1 < .0001f) { continue; }
                    Vector2 mid = new Vector2((u1 + u2s) * .5f, (v1 + v2) * .5f);
                    bool onWindow = false;
                    foreach (Rect w in windows) { if (w.Contains(mid)) { onWindow = true; break; } }
                    if (onWindow) { continue; }

                    int b = vl.Count;
                    vl.Add(P(u1, v1)); vl.Add(P(u1, v2)); vl.Add(P(u2s, v2)); vl.Add(P(u2s, v1));
                    ul.Add(UV(u1, v1)); ul.Add(UV(u1, v2)); ul.Add(UV(u2s, v2)); ul.Add(UV(u2s, v1));
                    for (int k = 0; k < 4; k++) { u2.Add(glassUV); }
                    // Same winding as Quad, so the pieces face the same way as the removed face.
                    tris.Add(b); tris.Add(b + 1); tris.Add(b + 2); tris.Add(b); tris.Add(b + 2); tris.Add(b + 3);
                }
            }
            // Keeps the second UV channel as long as the vertex list, since SetUVs takes one entry
            // per vertex.
            while (u2.Count < vl.Count) { u2.Add(Vector2.zero); }

            Mesh mesh = new Mesh { name = tower.name + "_RealCells" };
            mesh.SetVertices(vl); mesh.SetUVs(0, ul); mesh.SetUVs(1, u2);
            // Walls stay on submesh 0 and caps on submesh 1, as BoxOf split them, so the
            // renderer's material slots keep lining up.
            mesh.subMeshCount = 2; mesh.SetTriangles(tris, 0); mesh.SetTriangles(capTris, 1);
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); mesh.RecalculateTangents();
            mf.sharedMesh = mesh;
            // The box collider would still fill the openings; the mesh collider has the holes, so
            // later raycasts can pass through them.
            bc.enabled = false;
            MeshCollider collider = tower.gameObject.AddComponent<MeshCollider>();
            collider.sharedMesh = mesh;

            Materials();
            // inward from the picker is the face's outward normal, so its negation in world space
            // points into the building.
            Vector3 inwardW = -t.TransformDirection(inward);
            // Same one-floor height as in Windows.
            float wpm = height / vRep / Cells;
            foreach (Rect w in windows)
            {
                Vector3 at = t.TransformPoint(BL + alongDir * w.center.x + Vector3.up * w.center.y);
                // Floor of the window's row, matching the spot the visibility test used.
                float sill = at.y - w.height * .5f - WinV0 * wpm;
                // The room is 3.4 m wider than the window, 4.6 m deep and one floor tall less 12
                // cm.
                float W = w.width + 3.4f, D = 4.6f, ceil = wpm - .12f;

                // a small room behind the window
                Vector3 centre = new Vector3(at.x, sill, at.z) + inwardW * (D * .5f + .05f);
                // The room's local +z points out of the building, so the back wall at -D/2 is the
                // deep one; there is no front slab, and the cut facade stands 5 cm in front of the
                // room's front edge.
                Transform room = new GameObject("RealCell").transform;
                room.SetParent(tower.transform, true);
                room.position = centre;
                room.rotation = Quaternion.LookRotation(-inwardW, Vector3.up);
                Slab(room, "Floor", new Vector3(0f, 0.05f, 0f), new Vector3(W, .1f, D), _floor);
                Slab(room, "Ceiling", new Vector3(0f, ceil - 0.05f, 0f), new Vector3(W, .1f, D), _ceiling);
                // The room's origin sits at floor height in its middle, so slab heights are
                // measured up from the floor.
                Slab(room, "Back", new Vector3(0f, ceil * .5f, -D * .5f), new Vector3(W, ceil, .1f), _plaster);
                Slab(room, "Left", new Vector3(-W * .5f, ceil * .5f, 0f), new Vector3(.1f, ceil, D), _plaster);
                Slab(room, "Right", new Vector3(W * .5f, ceil * .5f, 0f), new Vector3(.1f, ceil, D), _plaster);
                Transform desk = Slab(room, "Desk", new Vector3(W * .22f, .75f, -D * .25f), new Vector3(1.4f, .06f, .7f), _desk);
                Transform leg = Slab(room, "DeskLeg", new Vector3(W * .22f, .37f, -D * .25f), new Vector3(1.3f, .7f, .05f), _desk);
                Transform cabinet = Slab(room, "Cabinet", new Vector3(-W * .35f, .6f, -D * .4f), new Vector3(.6f, 1.2f, .5f), _desk);

                // Registers the room interior, a little inside the slabs, with its outward
                // direction; the returned index ties each furniture solid to this room.
                int spot = SwingCityBoxes.AddRoom(WorldBox(room, new Vector3(0f, ceil * .5f, .05f), new Vector3(W - .1f, ceil - .2f, D)), -inwardW);
                // A unit box in a slab's own space is the whole slab, since the cube primitive is
                // one unit and its scale does the sizing.
                SwingCityBoxes.AddRoomSolid(spot, WorldBox(desk, Vector3.zero, Vector3.one));
                SwingCityBoxes.AddRoomSolid(spot, WorldBox(leg, Vector3.zero, Vector3.one));
                SwingCityBoxes.AddRoomSolid(spot, WorldBox(cabinet, Vector3.zero, Vector3.one));

                Light lamp = new GameObject("Lamp").AddComponent<Light>();
                lamp.transform.SetParent(room, false);
                lamp.transform.localPosition = new Vector3(0f, ceil - .4f, -.4f);
                lamp.type = LightType.Point; lamp.range = 7f; lamp.intensity = 1.6f;
                lamp.color = new Color(1f, .92f, .8f); lamp.shadows = LightShadows.None;
                // shootable from the street like the rest
                lamp.gameObject.AddComponent<SwingRoomLamp>();

                // The quad's own collider is removed at once, before a thin box collider replaces
                // it.
                GameObject g = GameObject.CreatePrimitive(PrimitiveType.Quad);
                Object.DestroyImmediate(g.GetComponent<Collider>());
                g.name = "Glass";
                g.transform.SetParent(room, false);
                // 2 cm outside the window centre, and turned so the quad's visible side (a Unity
                // quad faces its local -z) looks out to the street.
                g.transform.position = at - inwardW * .02f;
                g.transform.rotation = Quaternion.LookRotation(inwardW, Vector3.up);
                g.transform.localScale = new Vector3(w.width, w.height, 1f);
                g.GetComponent<MeshRenderer>().sharedMaterial = _glass;
                // Sized in local units, so the box scales with the quad to the window and stays 2
                // cm thick.
                g.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, .02f);
                SwingApartmentGlass sheet = g.AddComponent<SwingApartmentGlass>();
                sheet.oneShot = true;
                sheet.Configure(Vector3.zero);

                // Must match cWin in Windows: 10 cm above the floor and 1.6 m in.
                made.Add(new Room { stand = new Vector3(at.x, sill + .1f, at.z) + inwardW * 1.6f,
                                    window = at, outward = -inwardW });
            }

            Debug.Log($"[SWING] real cells · {made.Count} windows opened on {tower.name}");
            return made;
        }

        /// <summary>
        /// Builds box mesh data in local space, centred on the origin: the four walls first, in the
        /// order Windows' normal table assumes, then top and bottom caps, with walls and caps in
        /// separate triangle lists.
        /// </summary>
        static void BoxOf(SwingFacadeWindows fw, out Vector3[] v, out Vector2[] uv, out Vector2[] uv2,
                          out int[] walls, out int[] caps)
        {
            float x = fw.size.x * .5f, y = fw.size.y * .5f, z = fw.size.z * .5f;
            Vector2 o = fw.offset;
            List<Vector3> vl = new List<Vector3>(24); List<Vector2> ul = new List<Vector2>(24), u2 = new List<Vector2>(24);
            List<int> tris = new List<int>(24), capTris = new List<int>(12);
            // Front and back walls tile by widthRepeat and widthSpan, the side walls by
            // depthRepeat and depthSpan; all use heightRepeat vertically and the shared texture
            // offset.
            Quad(tris, new Vector3(-x, -y, -z), new Vector3(-x, y, -z), new Vector3(x, y, -z), new Vector3(x, -y, -z), fw.widthRepeat, fw.heightRepeat, o, fw.widthSpan, ref vl, ref ul, ref u2);
            Quad(tris, new Vector3(x, -y, z), new Vector3(x, y, z), new Vector3(-x, y, z), new Vector3(-x, -y, z), fw.widthRepeat, fw.heightRepeat, o, fw.widthSpan, ref vl, ref ul, ref u2);
            Quad(tris, new Vector3(-x, -y, z), new Vector3(-x, y, z), new Vector3(-x, y, -z), new Vector3(-x, -y, -z), fw.depthRepeat, fw.heightRepeat, o, fw.depthSpan, ref vl, ref ul, ref u2);
            Quad(tris, new Vector3(x, -y, -z), new Vector3(x, y, -z), new Vector3(x, y, z), new Vector3(x, -y, z), fw.depthRepeat, fw.heightRepeat, o, fw.depthSpan, ref vl, ref ul, ref u2);
            // Caps get plain 0 to 1 UVs and no offset.
            Quad(capTris, new Vector3(-x, y, -z), new Vector3(-x, y, z), new Vector3(x, y, z), new Vector3(x, y, -z), 1f, 1f, Vector2.zero, 0f, ref vl, ref ul, ref u2);
            Quad(capTris, new Vector3(-x, -y, z), new Vector3(-x, -y, -z), new Vector3(x, -y, -z), new Vector3(x, -y, z), 1f, 1f, Vector2.zero, 0f, ref vl, ref ul, ref u2);
            v = vl.ToArray(); uv = ul.ToArray(); uv2 = u2.ToArray(); walls = tris.ToArray(); caps = capTris.ToArray();
        }

        /// <summary>
        /// A unit cube scaled to size at a local position under root; the cube keeps its own
        /// collider.
        /// </summary>
        static Transform Slab(Transform root, string name, Vector3 local, Vector3 size, Material m)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            g.name = name; g.transform.SetParent(root, false);
            g.transform.localPosition = local; g.transform.localScale = size;
            g.GetComponent<MeshRenderer>().sharedMaterial = m;
            return g.transform;
        }

        /// <summary>The box a slab covers, as the world axis-aligned bounds.</summary>
        static Bounds WorldBox(Transform t, Vector3 centre, Vector3 size)
        {
            Bounds b = new Bounds();
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick minus or plus half the size on x, y and z, so i = 0 to
                // 7 visits all eight corners; i = 5 is (+x, -y, +z). After rotation the bounds can
                // be larger than the box.
                Vector3 c = t.TransformPoint(centre + Vector3.Scale(size, new Vector3((i & 1) - .5f, ((i >> 1) & 1) - .5f, ((i >> 2) & 1) - .5f)));
                // The first corner seeds the bounds, so a default box at the origin is not
                // swallowed in.
                if (i == 0) { b = new Bounds(c, Vector3.zero); } else { b.Encapsulate(c); }
            }
            return b;
        }

        static void Materials()
        {
            // All five materials are made together, so one null check stands for all.
            if (_plaster != null) { return; }
            Material M(string n, Color c, float gloss) { Material m = new Material(Shader.Find("Standard")) { name = n, color = c }; m.SetFloat("_Glossiness", gloss); return m; }
            _plaster = M("CellPlaster", new Color(.78f, .76f, .72f), .15f);
            _floor = M("CellFloor", new Color(.36f, .27f, .20f), .35f);
            _ceiling = M("CellCeiling", new Color(.88f, .88f, .86f), .05f);
            _desk = M("CellDesk", new Color(.22f, .20f, .19f), .3f);
            // Standard shader set up for premultiplied-alpha transparency: One and
            // OneMinusSrcAlpha blending, no depth writes and render queue 3000, so the room shows
            // through the tinted glass.
            _glass = new Material(Shader.Find("Standard")) { name = "CellGlass", color = new Color(.42f, .55f, .64f, .55f) };
            _glass.SetFloat("_Metallic", .45f); _glass.SetFloat("_Mode", 3f);
            _glass.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            _glass.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _glass.SetInt("_ZWrite", 0); _glass.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            _glass.renderQueue = 3000; _glass.SetFloat("_Glossiness", .95f);
        }

        /// <summary>
        /// Appends one quad: four vertices in bl, tl, tr, br order, main UVs from the offset across
        /// ur by vr tiles, and triangles (bl, tl, tr) and (bl, tr, br).
        /// </summary>
        static void Quad(List<int> tris, Vector3 bl, Vector3 tl, Vector3 tr, Vector3 br, float ur, float vr, Vector2 o, float span0, ref List<Vector3> vl, ref List<Vector2> ul, ref List<Vector2> u2)
        {
            int b = vl.Count;
            vl.Add(bl); vl.Add(tl); vl.Add(tr); vl.Add(br);
            ul.Add(o); ul.Add(o + new Vector2(0f, vr)); ul.Add(o + new Vector2(ur, vr)); ul.Add(o + new Vector2(ur, 0f));
            // The second UV carries the offset's x and the span, or the repeat when no span is
            // given, on all four corners.
            Vector2 s = new Vector2(o.x, span0 > 0f ? span0 : ur);
            u2.Add(s); u2.Add(s); u2.Add(s); u2.Add(s);
            tris.Add(b); tris.Add(b + 1); tris.Add(b + 2); tris.Add(b); tris.Add(b + 2); tris.Add(b + 3);
        }
    }
    /// <summary>
    /// A room's lamp is shootable. Shot out, the room goes dark until the lamp is
    /// mended; it is also dark while it stands inside a live blackout.
    /// </summary>
    public sealed class SwingRoomLamp : MonoBehaviour
    {
        /// <summary>
        /// Every enabled lamp, kept by OnEnable and OnDisable; a disabled lamp can be neither shot
        /// nor mended.
        /// </summary>
        static readonly System.Collections.Generic.List<SwingRoomLamp> _all =
            new System.Collections.Generic.List<SwingRoomLamp>(8);

        Light _light;
        /// <summary>
        /// Set when shot out, cleared by MendAll or the repair callback; Update reads it every
        /// frame.
        /// </summary>
        bool _shot;
        const float HitR = .5f;

        void Awake() { _light = GetComponent<Light>(); }

        /// <summary>
        /// Passes SwingFarRepair.Forget the same lamp ShootOut handed to SwingFarRepair.Later, on
        /// destruction as MendAll does on mending.
        /// </summary>
        void OnDestroy() { SwingFarRepair.Forget(this); }

        void Update()
        {
            if (_light == null) { return; }
            // On only when not shot and not inside a live blackout; writing only on change leaves
            // the light alone on most frames.
            bool wantOn = !_shot && !(SwingBlackout.AnyLive() && SwingBlackout.Inside(transform.position));
            if (_light.enabled != wantOn) { _light.enabled = wantOn; }
        }

        void OnEnable() { _all.Add(this); }
        void OnDisable() { _all.Remove(this); }

        /// <summary>
        /// Clears every shot lamp at once and tells SwingFarRepair to forget each.
        /// </summary>
        public static void MendAll()
        {
            for (int i = 0; i < _all.Count; i++)
            {
                if (_all[i] != null && _all[i]._shot)
                {
                    _all[i]._shot = false;
                    SwingFarRepair.Forget(_all[i]);
                    // Update() turns it back on on its own
                }
            }
        }

        /// <summary>Shoots out the nearest live room lamp on the ray from `a` to `b`;
        /// true if one was hit.</summary>
        public static bool ShootAlong(Vector3 a, Vector3 b)
        {
            if (_all.Count == 0) { return false; }
            Vector3 d = b - a;
            float len = d.magnitude;
            if (len < .001f) { return false; }
            Vector3 fwd = d / len;
            SwingRoomLamp hit = null;
            float best = float.MaxValue;
            for (int i = 0; i < _all.Count; i++)
            {
                SwingRoomLamp c = _all[i];
                if (c == null || c._shot) { continue; }
                Vector3 cp = c.transform.position;
                float along = Vector3.Dot(cp - a, fwd);
                // Quick reject on distance along the shot, allowing HitR past either end.
                if (along < -HitR || along > len + HitR) { continue; }
                // Distance from the lamp to the nearest point of the segment: a at the origin, b =
                // (10,0,0) and a lamp at (4,.3,0) give along 4 and 0.09 ≤ 0.25, a hit.
                if ((cp - (a + fwd * Mathf.Clamp(along, 0f, len))).sqrMagnitude > HitR * HitR) { continue; }
                // Of several lamps in reach, the one nearest the shooter wins.
                if (along < best) { best = along; hit = c; }
            }
            if (hit == null) { return false; }
            hit.ShootOut(fwd);
            return true;
        }

        void ShootOut(Vector3 d)
        {
            // The light goes off now rather than on the next Update.
            _shot = true;
            if (_light != null) { _light.enabled = false; }
            Vector3 at = transform.position;
            // Captured so the callback's null check sees a destroyed lamp as null.
            SwingRoomLamp me = this;
            // the lamp that comes back later is this one, not a new one
            SwingFarRepair.Later(this, 0, at, () => { if (me != null) { me._shot = false; } });

            Vector3 ax = d;
            float s = .3f;
            float ex = Mathf.Abs(ax.x), ey = Mathf.Abs(ax.y), ez = Mathf.Abs(ax.z);
            // The shard box is 2 cm thin along whichever axis the shot travels most and 30 cm on
            // the other two: a shot of (.2, .1, -.97) gives (.3, .3, .02).
            Vector3 mx = ex > ey && ex > ez ? new Vector3(.02f, s, s)
                       : ey > ez ? new Vector3(s, .02f, s)
                       : new Vector3(s, s, .02f);
            SwingGlassShards.Break(new Bounds(at, mx), at, ax, .12f);
            if (SwingBulletMark.Instance != null) { SwingBulletMark.Instance.SpawnSpark(at, -d); }
            SwingFire.Sparks(at, 5, 2.4f);
            SwingSfx.BulletImpact(at, SwingSfx.Surface.GlassSmall, .8f);

            // Counts dark lamps only for the log line.
            int dark = 0;
            for (int i = 0; i < _all.Count; i++) { if (_all[i] != null && _all[i]._shot) { dark++; } }
            Debug.Log($"[SWING] real cells · a room's lamp shot out ({dark} of {_all.Count} dark)");
        }
    }
}
