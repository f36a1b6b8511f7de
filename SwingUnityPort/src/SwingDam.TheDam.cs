/*
 * Builds the harbour dam's geometry under a "Dam" group and rebuilds the shared spill registry.
 * TheDam samples 51 coast positions and uses DamPt to loft the wall body, parapet and crest rails
 * along them. It then places the piers, outlets, tailraces, crane and lettering at chosen coast
 * positions. SectionNormal gives the lofted body its outward normals, and SpillSheet builds each
 * outlet's falling water sheet and appends its foot to _spills. Because _spills is cleared before
 * the outlets are processed, the registry holds the spillway sheets in Outlets order, followed by
 * the two tailrace outflows.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Swing.UnityPort
{
    /// <summary>The Harbor Dam: a lofted concrete wall with a parapet, crest
    /// rails and lamps, a row of piers each carrying a hoist house, four
    /// spillway outlets whose sheets widen as they fall into the pool, two
    /// tailrace arches, a gantry crane on the crest, and the face lettering
    /// and danger signs.</summary>
    public sealed partial class SwingDam : MonoBehaviour
    {
        /// <summary>Builds the dam under the outlet root and resets the spill
        /// registry with the spillway sheets and the tailrace outflows.</summary>
        private static void TheDam()
        {
            // Every piece built below is parented to this group, including the crane's own
            // sub-group.
            Transform d = Group("Dam", _out);
            // The 51 samples are evenly spaced 2 m apart from -50 to 50. For example, i = 10 gives
            // -30 and i = 25 gives 0. The body, parapet, rails, collision walls and lamps all
            // index into this array.
            float[] us = new float[51];
            for (int i = 0; i < 51; i++) us[i] = Mathf.Lerp(-50f, 50f, i / 50f);
            // Body cross-section as (inland metres, height); each section's
            // normal points away from the section's centre.
            Vector2[] cs = { new Vector2(-4f, DamFoot), new Vector2(2f, DamTop), new Vector2(8f, DamTop), new Vector2(8f, DamFoot) };
            // The four cross-section points give three faces: the sloped outer face rising 6 m
            // inland from foot to crest, the flat crest from inland 2 to 8, and the back face
            // dropping from the crest to the foot. Each face is lofted as 50 strips.
            MeshB body = new MeshB { uvScale = 7.5f / CastGridU };
            for (int c = 0; c < cs.Length - 1; c++)
                for (int i = 0; i + 1 < 51; i++)
                {
                    float u0 = us[i], u1 = us[i + 1];
                    Vector3 a = DamPt(u0, cs[c].x, cs[c].y), bb = DamPt(u1, cs[c].x, cs[c].y);
                    Vector3 c0 = DamPt(u0, cs[c + 1].x, cs[c + 1].y), c1 = DamPt(u1, cs[c + 1].x, cs[c + 1].y);
                    Vector3 n0 = SectionNormal(u0, cs[c], cs[c + 1]), n1 = SectionNormal(u1, cs[c], cs[c + 1]);
                    // Each corner takes the normal computed at its own coast position, so the
                    // shading follows the curve of the coast instead of faceting per strip.
                    body.QuadN(a, bb, c1, c0, n0, n1, n1, n0, n0 + n1);
                }
            // End walls.
            foreach (int ei in new[] { 0, 50 })
            {
                float u = us[ei];
                // The axis runs horizontally along the coast, and its sign flips between the first
                // and last sample, so the two end caps face opposite ways.
                Vector3 axis = Vector3.Cross(Vector3.up, CoastIn(u)) * (ei == 0 ? 1f : -1f);
                Vector3 nIn = -axis;
                Vector3 v0 = DamPt(u, cs[0].x, cs[0].y), v1 = DamPt(u, cs[1].x, cs[1].y);
                Vector3 v2 = DamPt(u, cs[2].x, cs[2].y), v3 = DamPt(u, cs[3].x, cs[3].y);
                // Two triangles fill the quadrilateral cross-section at this end, using the same
                // four profile points as the lofted faces.
                body.Tri(v0, v1, v2, nIn);
                body.Tri(v0, v2, v3, nIn);
            }
            MeshPiece(d, "Dam", _concDam, body.Build("DamBody"), true, true);
            // Collision walls are filed for every two strips, with i = 0, 2, …, 48. The Min guard
            // keeps i + 2 within the array, so the last wall spans u = 46 to 50. Each box encloses
            // the inland-0 and inland-8 points at both ends and is then stretched vertically from
            // 0 to DamTop.
            for (int i = 0; i + 1 < 51; i += 2)
            {
                float u0 = us[i], u1 = us[Mathf.Min(i + 2, 50)];
                Vector3 bmin = Vector3.positiveInfinity, bmax = Vector3.negativeInfinity;
                foreach (float u in new[] { u0, u1 })
                    foreach (float inW in new[] { 0f, 8f })
                    {
                        Vector3 p = DamPt(u, inW, 0);
                        bmin = Vector3.Min(bmin, p); bmax = Vector3.Max(bmax, p);
                    }
                bmin.y = 0f; bmax.y = DamTop;
                FileWall(bmin, bmax);
            }
            // The parapet sits on the outer crest edge (profile point 1). It is 0.45 m thick and
            // 1.1 m tall, built as an outer wall, an inner wall and a top. The outer wall's
            // normals point seaward (-n) and the inner wall's point inland.
            MeshB par = new MeshB { uvScale = 7.5f / CastGridU }, rails = new MeshB();
            for (int i = 0; i + 1 < 51; i++)
            {
                float u0 = us[i], u1 = us[i + 1];
                Vector3 n0 = CoastIn(u0), n1 = CoastIn(u1);
                Vector3 o0 = DamPt(u0, cs[1].x, cs[1].y), o1 = DamPt(u1, cs[1].x, cs[1].y);
                Vector3 i0 = DamPt(u0, cs[1].x + 0.45f, cs[1].y), i1 = DamPt(u1, cs[1].x + 0.45f, cs[1].y);
                Vector3 up1 = Vector3.up * 1.1f;
                par.QuadN(o0, o1, o1 + up1, o0 + up1, -n0, -n1, -n1, -n0, -(n0 + n1));
                par.QuadN(i0, i1, i1 + up1, i0 + up1, n0, n1, n1, n0, n0 + n1);
                par.Quad(o0 + up1, o1 + up1, i1 + up1, i0 + up1, Vector3.up);
                // Crest rails (steel yellow) and posts.
                foreach (float inW in new[] { 3f, 7f })
                    Prism(rails, DamPt(u0, inW, DamTop + 0.08f), DamPt(u1, inW, DamTop + 0.08f), PitHeight);
                Prism(rails, DamPt(u0, 7.85f, DamTop + 1.05f), DamPt(u1, 7.85f, DamTop + 1.05f), 0.03f);
                Prism(rails, DamPt(u0, 7.85f, DamTop + 0.55f), DamPt(u1, 7.85f, DamTop + 0.55f), 0.02f);
                if (i % 2 == 0) Prism(rails, DamPt(u0, 7.85f, DamTop), DamPt(u0, 7.85f, DamTop + 1.08f), 0.03f);
            }
            MeshPiece(d, "Dam parapet", _concDark, par.Build("DamParapet"), true, true);
            MeshPiece(d, "Dam rails", _steelYellow, rails.Build("DamCrestRails"), false, true);
            // Collide-only crest rail stretches, one per four segments.
            for (int i = 0; i + 4 < 51; i += 4)
            {
                Vector3 za = DamPt(us[i], 7.85f, DamTop), zb = DamPt(us[i + 4], 7.85f, DamTop);
                Transform lk = new GameObject("Crest rail stretch").transform;
                lk.SetParent(d, false);
                // The vertical part of the chord is dropped so that LookRotation keeps the
                // collider level and aligned with the coast.
                Vector3 axis = zb - za; axis.y = 0f;
                lk.localPosition = (za + zb) * 0.5f + Vector3.up * 0.55f;
                lk.localRotation = Quaternion.LookRotation(axis.normalized, Vector3.up);
                BoxCollider bc = lk.gameObject.AddComponent<BoxCollider>();
                bc.size = new Vector3(0.08f, 1.1f, axis.magnitude + 0.05f);
            }
            // Lamp posts stand at i = 2, 7, …, 47, which is ten posts at u = -46 to 44. Each lamp
            // head is shifted 0.3 m seaward of its post.
            for (int i = 2; i < 50; i += 5) // crest lamp posts
            {
                Vector3 p = DamPt(us[i], 7.5f, DamTop);
                Box(d, "Crest lamp post", _steelDark, p + Vector3.up * 2f, new Vector3(0.12f, 4f, 0.12f), Vector3.zero, true, null);
                Box(d, "Crest lamp", _lampHead, p + Vector3.up * 4f - CoastIn(us[i]) * 0.3f, new Vector3(0.5f, 0.12f, 0.35f), Vector3.zero, false, null);
                OutdoorLamp(p + Vector3.up * RecvIn, new Vector3(0, -1, 0), ROut, 1.2f);
            }
            // PIERS — each with a fin on the face, a pier block, a nose, and a
            // hoist house with its roof and light.
            foreach (float u in Piers)
            {
                Vector3 n = CoastIn(u);
                float pyaw = Mathf.Atan2(n.x, n.z) * Mathf.Rad2Deg;
                // The lean angle matches the body's outer face, which runs 6 m inland over the
                // height DamTop - DamFoot. The same angle tilts the outlet mouths, gates and
                // lettering so they lie flat on that face.
                float px = Mathf.Atan2(6f, DamTop - DamFoot) * Mathf.Rad2Deg;   // face lean pitch
                Vector3 fin = DamPt(u, FaceO(10.559172f) - 0.45f, 10.559172f);
                Box(d, "Pier fin", _concDam, fin, new Vector3(1.6f, DamTop + 1f, YColRank), new Vector3(px, pyaw, 0), true, null);
                Vector3 col = DamPt(u, 4.4f, DamTop + 3f);
                Box(d, "Sluice pier", _concDam, col, new Vector3(1.6f, 6f, 6.4f), new Vector3(0, pyaw, 0), true, null);
                Cyl(d, "Pier nose", _concDam, DamPt(u, YColRank, DamTop), 1.6f, 6f, Vector3.zero, true, null);
                Box(d, "Hoist house", _concWall, DamPt(u, 4.4f, DamTop + 7.2f), new Vector3(2.6f, 2.4f, 3.4f), new Vector3(0, pyaw, 0), true, null);
                Box(d, "Hoist house roof", _concDark, DamPt(u, 4.4f, DamTop + 8.5f), new Vector3(2.9f, 0.2f, 3.7f), new Vector3(0, pyaw, 0), false, null);
                Box(d, "Hoist light", _redOff, DamPt(u, YT4R, DamTop + 8.2f), new Vector3(0.18f, 0.18f, 0.18f), Vector3.zero, false, null);
            }
            // A low bridge from the first pier to the last.
            Vector3 pn = DamPt(Piers[0], 4.4f, DamTop + 6f), pe = DamPt(Piers[Piers.Length - 1], 4.4f, DamTop + 6f);
            // The box's local x is turned onto the span: yawing by the span's heading minus 90°
            // maps local x onto bpax. The extra 1.6 m on the length matches the pier width.
            Vector3 bpax = pe - pn;
            Box(d, "Pier bridge", _concDark, (pn + pe) * 0.5f, new Vector3(bpax.magnitude + 1.6f, 0.35f, 3f), new Vector3(0, Mathf.Atan2(bpax.x, bpax.z) * Mathf.Rad2Deg - 90f, 0), true, null);

            // Spillway outlets: mouth, lintel, lip, gate and the falling sheet.
            _spills.Clear();
            // Each outlet's sheet is appended to the just-cleared registry in Outlets order, ahead
            // of the tailrace entries.
            for (int k = 0; k < Outlets.Length; k++)
            {
                float u = Outlets[k];
                Vector3 n = CoastIn(u);
                float yaw = Mathf.Atan2(n.x, n.z) * Mathf.Rad2Deg;
                float mouthY = 14.6f, mouthH = 3.4f, mouthW = 4.4f;
                float lean = Mathf.Atan2(6f, DamTop - DamFoot) * Mathf.Rad2Deg;
                // The opening runs from 14.6 to 18.0, so the mouth panel is centred at 16.3 and
                // set 0.05 m seaward of the face.
                Vector3 mouth = DamPt(u, FaceO(mouthY + mouthH * 0.5f) - 0.05f, mouthY + mouthH * 0.5f);
                Box(d, "Outlet mouth", _blackPaint, mouth, new Vector3(mouthW, mouthH, 0.12f), new Vector3(lean, yaw, 0f), false, null);
                // The lintel sits 0.3 m above the opening's top edge and the lip 0.15 m below its
                // bottom edge, each pushed seaward. The gate is 0.36 × 3.4 ≈ 1.22 m tall, centred
                // 1.09 m above the mouth centre, so its top meets the top of the opening at 1.7 m.
                Box(d, "Outlet lintel", _concDark, mouth + Vector3.up * (mouthH * 0.5f + 0.3f) - n * 0.25f, new Vector3(mouthW + 0.8f, 0.6f, 0.6f), new Vector3(0f, yaw, 0f), true, null);
                Box(d, "Outlet lip", _concDark, mouth + Vector3.down * (mouthH * 0.5f + 0.15f) - n * 0.55f, new Vector3(mouthW + ShaftT, 0.3f, 1.2f), new Vector3(0f, yaw, 0f), true, null);
                Box(d, "Outlet gate", _steelRed, mouth + Vector3.up * (mouthH * 0.32f) + n * 0.02f, new Vector3(mouthW - 0.2f, mouthH * 0.36f, 0.06f), new Vector3(lean, yaw, 0f), false, null);
                // The sheet starts just below the opening's bottom edge, at 14.55.
                SpillSheet(d, u, mouthY - 0.05f, mouthW);
            }
            // Tailrace arches near the sea line, each feeding an outflow.
            foreach (float tu in new[] { -18f, CastGridU })
            {
                // The two tailraces are at u = -18 and u = CastGridU. Each arch panel is centred
                // 1.4 m above the sea line.
                Vector3 n = CoastIn(tu);
                float yaw = Mathf.Atan2(n.x, n.z) * Mathf.Rad2Deg;
                Vector3 arch = DamPt(tu, FaceO(SeaL + 1.4f) - 0.04f, SeaL + 1.4f);
                Box(d, "Tailrace arch", _blackPaint, arch, new Vector3(5f, 3.6f, 0.1f), new Vector3(0f, yaw, 0f), false, null);
                Box(d, "Tailrace arch frame", _concDark, arch + Vector3.up * 2f - n * 0.3f, new Vector3(5.8f, 0.5f, FinSink), new Vector3(0f, yaw, 0f), false, null);
                // The outflow foot sits 2.5 m seaward of the face at the sea line. It is
                // registered with a seaward flow, a width of 5 matching the arch, and a mist
                // emitter parented to d.
                Vector3 foot = DamPt(tu, FaceO(SeaL) - 2.5f, SeaL + 0.1f);
                _spills.Add(new Spill { foot = W(foot), flow = Dir(-n), width = 5f, mist = Mist(d, foot, -n, 4f) });
            }

            // Gantry crane on the crest.
            Vector3 face = CoastIn(0f);
            // The crane is placed at u = SeaHallW but yawed to face CoastIn(0). Its local z
            // therefore runs inland, and legs at lz 3 and 7 match the offsets at which the crest
            // rails are laid.
            float craneYaw = Mathf.Atan2(face.x, face.z) * Mathf.Rad2Deg;
            Transform crane = new GameObject("Gantry crane").transform;
            crane.SetParent(d, false);
            crane.localPosition = DamPt(SeaHallW, 0f, DamTop);
            crane.localRotation = Quaternion.Euler(0f, craneYaw, 0f);
            foreach (float lz in new[] { 3f, 7f })
                foreach (float lx in new[] { -2.4f, 2.4f })
                {
                    // Each leg is rolled by lx × 2.5 degrees, which is ±6°. This tilts the tops of
                    // both legs toward the centre line, giving an A-frame.
                    Box(crane, "Crane leg", _steelYellow, new Vector3(lx, 4.5f, lz), new Vector3(0.5f, 9f, 0.5f), new Vector3(0f, 0f, lx * 2.5f), true, null);
                    Box(crane, "Crane bogie", _steelDark, new Vector3(lx, 0.35f, lz), new Vector3(YColRank, FinSink, 0.6f), Vector3.zero, false, null);
                }
            foreach (float sz in new[] { 3f, 7f })
                Box(crane, "Crane sill beam", _steelYellow, new Vector3(0f, 1f, sz), new Vector3(5.8f, ShaftT, ShaftT), Vector3.zero, false, null);
            // The two girders at x = ±1.2 span z from 0.25 to 9.75 over both leg pairs. The rope
            // then runs from 9.8 down to the hook block's top at 7.4.
            Box(crane, "Crane girder", _steelYellow, new Vector3(-1.2f, 9.4f, 5f), new Vector3(0.9f, 1.2f, 9.5f), Vector3.zero, true, null);
            Box(crane, "Crane girder", _steelYellow, new Vector3(1.2f, 9.4f, 5f), new Vector3(0.9f, 1.2f, 9.5f), Vector3.zero, true, null);
            Box(crane, "Crane trolley", _steelDark, new Vector3(0f, 10.3f, 1.5f), new Vector3(3.2f, 0.9f, 2.4f), Vector3.zero, false, null);
            Box(crane, "Crane cab", _steelYellow, new Vector3(2.9f, 6.2f, AxH), new Vector3(YT4R, 2f, YT4R), Vector3.zero, true, null);
            Box(crane, "Crane cab glass", _glassDark, new Vector3(2.9f, 6.4f, 7.28f), new Vector3(1.5f, 1f, 0.04f), Vector3.zero, false, null);
            Box(crane, "Crane hook block", _steelDark, new Vector3(0f, 7f, 1.5f), new Vector3(FinSink, 0.9f, 0.5f), Vector3.zero, false, null);
            Bar(crane, "Crane rope", _cable, new Vector3(0f, 9.8f, 1.5f), new Vector3(0f, 7.4f, 1.5f), 0.05f, false);
            Box(crane, "Crane hazard", _hazard, new Vector3(0f, 10f, 9.75f), new Vector3(3.4f, ShaftT, 0.04f), Vector3.zero, false, null);
            Box(crane, "Crane beacon", _amberOn, new Vector3(0f, 10.95f, 1.5f), new Vector3(0.25f, 0.2f, 0.25f), Vector3.zero, false, null);

            // Lettering on the face and danger signs on the crest.
            float faceLean = Mathf.Atan2(6f, DamTop - DamFoot) * Mathf.Rad2Deg;
            // The lettering is first faced along CoastIn(0) and then pitched by the face lean, so
            // it lies on the sloped face 0.06 m seaward of it.
            Quaternion faceRot = Quaternion.LookRotation(face, Vector3.up) * Quaternion.Euler(faceLean, 0f, 0f);
            TextTurned(d, "HARBOR DAM", DamPt(0f, FaceO(19.6f) - 0.06f, 19.6f), faceRot, 2f, new Color(0.15f, 0.15f, 0.16f), TextAnchor.MiddleCenter);
            foreach (float su in new[] { -24f, 24f })
            {
                // The warning text at u = ±24 uses each position's own inland direction for its
                // heading, with the same face lean.
                Quaternion rot = Quaternion.LookRotation(CoastIn(su), Vector3.up) * Quaternion.Euler(faceLean, 0f, 0f);
                TextTurned(d, "DANGER", DamPt(su, FaceO(SeaL + 4.6f) - 0.06f, SeaL + 4.6f), rot, 1.3f, new Color(0.75f, 0.08f, 0.06f), TextAnchor.MiddleCenter);
                TextTurned(d, "SPILLWAY · KEEP CLEAR", DamPt(su, FaceO(SeaL + 2.8f) - 0.06f, SeaL + 2.8f), rot, FinSink, new Color(0.12f, 0.12f, 0.13f), TextAnchor.MiddleCenter);
            }
            // The crest signs stand at inland 2.5, just inside the parapet, 0.7 m above the crest.
            Sign(d, DamPt(-20f, 2.5f, DamTop + 0.7f), CoastIn(-20f), 0.2f, Look.Danger, new[] { "DEEP WATER", "STRONG CURRENTS" });
            Sign(d, DamPt(20f, 2.5f, DamTop + 0.7f), CoastIn(20f), 0.2f, Look.Danger, new[] { "DEEP WATER", "STRONG CURRENTS" });
            // The single spill sound position is placed 2 m above the sea line at u = 0.
            _spillSound = W(DamPt(0f, YT4U, SeaL + 2f));
        }

        /// <summary>Normal of one body section at coast position u, turned to
        /// face away from the cross-section's centre.</summary>
        private static Vector3 SectionNormal(float u, Vector2 p0, Vector2 p1)
        {
            // The edge is rotated a quarter turn to get a profile normal, which is flipped if it
            // points toward the centre at (2, mid-height). For the crest edge, (6, 0) gives (0,
            // -1). The crest midpoint lies above the centre, so the dot product is negative and
            // the normal flips to (0, 1), pointing up.
            Vector3 inland = CoastIn(u);
            Vector2 edge = p1 - p0;
            Vector2 n = new Vector2(edge.y, -edge.x).normalized;
            Vector2 centre = new Vector2(2f, (DamTop + DamFoot) * 0.5f);
            if (Vector2.Dot(n, (p0 + p1) * 0.5f - centre) < 0f) n = -n;
            // The profile x component maps onto the inland direction and the y component onto
            // world up.
            return (inland * n.x + Vector3.up * n.y).normalized;
        }

        /// <summary>A double-sided water sheet falling on a ballistic arc from
        /// an outlet lip at height y down to the sea line, widening as it
        /// falls; registers its foot as a spill with mist.</summary>
        private static void SpillSheet(Transform g, float u, float y, float width)
        {
            // The side vector runs horizontally along the coast and sets the sheet's width
            // direction. The lip is 1 m seaward of the face at height y.
            Vector3 n = CoastIn(u);
            Vector3 side = Vector3.Cross(Vector3.up, n).normalized;
            Vector3 lip = DamPt(u, FaceO(y) - 1f, y);
            float pool = SeaL;
            // Expects y above SeaL. The fall time comes from h = ½gt²: a 10 m drop gives √(20 /
            // 9.81) ≈ 1.43 s.
            float drop = y - pool;
            float fallTime = Mathf.Sqrt(2f * drop / 9.81f);
            MeshB m = new MeshB();
            float along = 0f;
            Vector3 last = lip;
            for (int s = 0; s < 20; s++)
            {
                // The arc is split into 20 equal time steps. The sheet moves seaward at 5.5 m/s
                // and falls by 4.905t², which is ½ of 9.81 times t².
                float t0 = fallTime * s / 20f, t1 = fallTime * (s + 1) / 20f;
                Vector3 a = lip - n * (5.5f * t0) + Vector3.down * (4.905f * t0 * t0);
                Vector3 b = lip - n * (5.5f * t1) + Vector3.down * (4.905f * t1 * t1);
                // Half-width starts at width/2, so the sheet begins at the outlet's width, and
                // grows by 12% of the width per second on each side. For width 4.4 at t = 1.43,
                // the half-width is 4.4 × 0.672 ≈ 2.96.
                float h0 = width * (0.5f + 0.12f * t0), h1 = width * (0.5f + 0.12f * t1);
                float len = Vector3.Distance(a, b);
                Vector3 normal = Vector3.Cross(side, b - a).normalized;
                // The normal is flipped to face seaward. Both windings below share this single
                // normal.
                if (Vector3.Dot(normal, -n) < 0f) normal = -normal;
                int first = m.v.Count;
                // The V coordinate follows arc length, so the texture repeats every 6 m of fall.
                float v0 = along / 6f, v1 = (along + len) / 6f;
                Vector3[] corners = { a - side * h0, a + side * h0, b + side * h1, b - side * h1 };
                Vector2[] uvs = { new Vector2(0f, v0), new Vector2(1f, v0), new Vector2(1f, v1), new Vector2(0f, v1) };
                for (int q = 0; q < 4; q++)
                {
                    m.v.Add(corners[q]);
                    m.n.Add(normal);
                    m.uv.Add(uvs[q]);
                }
                // Both faces.
                foreach (int k in new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 })
                    m.t.Add(first + k);
                along += len;
                last = b;
            }
            Mesh mesh = m.Build("DamSpillSheet");
            MeshPiece(g, "Spillway water~nomerge", _spill, mesh, false, false);
            Vector3 foot = last;
            // The foot is the end of the last segment, lifted 0.15 m above the pool. It is
            // registered with 1.6× the outlet width and a mist emitter 1.3× as wide.
            foot.y = pool + 0.15f;
            _spills.Add(new Spill { foot = W(foot), flow = Dir(-n), width = width * 1.6f, mist = Mist(g, foot, -n, width * 1.3f) });
        }
    }
}
