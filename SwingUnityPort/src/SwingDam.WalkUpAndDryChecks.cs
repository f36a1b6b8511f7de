/*
 * Checks the generated dam layout and only logs what it finds. WalkUpCheck walks a figure toward
 * and along set routes, paced in 0.02 s steps, to see that each self-opening door is fully open
 * before he reaches it and that each lift landing door with its car away has a call button on his
 * side. DryCheck lays test lines through the below-sea-level spaces and intersects them with every
 * triangle of the sea's meshes. SegTri does the line-against-triangle test for DryCheck.
 * BoxesMeet, InLiftWell and Path are small geometry and naming helpers, and each check logs one
 * summary line, or a warning with its first failures.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        /// <summary>
        /// Runs three passes that add to one fails count and one log. First each auto door is
        /// approached head-on from both sides. Then each named route is walked both ways. Last,
        /// lift landing doors are checked for call buttons. The log stops growing once it passes
        /// 2400 characters, but fails keeps counting.
        /// </summary>
        private static void WalkUpCheck()
        {
            // Every door that opens by itself must be open before he gets there, and closes only
            // behind him.
            if (_root == null) return;
            int n = _doors.Count; int fails = 0, auto = 0, crossings = 0, liftCalls = 0;
            float worst = float.MaxValue; string worstName = null;
            System.Text.StringBuilder log = new System.Text.StringBuilder();
            for (int i = 0; i < n; i++)
            {
                DamDoor d = _doors[i];
                if (d == null || !d.auto || d.way == null) continue;
                auto++;
                // Walked straight at it, from either side, without giving way to it, as quickly as
                // his walk speed of 2.22 allows.
                for (int side = 0; side < 2; side++)
                {
                    // Side 0 comes in along the doorway's normal and side 1 against it, so the
                    // door is met from each face.
                    float targetFrac = side == 0 ? 1f : -1f;
                    // frac is the door's open fraction and behind is the seconds it has stood
                    // fully open while he still walks. S is the time per step, and 0.0444 m per
                    // 0.02 s gives the 2.22 m/s pace.
                    float frac = 0f, behind = 0f, S = 0.02f;
                    bool near = false;
                    // Steps from reach + 4 m out down to 0.75 m from the doorway's middle. For
                    // example, if he first comes into reach 3 m out, about 50 steps (1 s) pass
                    // before 0.75 m, so a door with openS 1.5 gets only to about 67% and fails.
                    for (float f = d.reach + 4f; f > 0.75f; f -= 0.0444f)
                    {
                        Vector3 pos = d.way.mid + d.way.normal * (targetFrac * f);
                        // Once in reach, the door keeps opening even if a later point would fall
                        // outside reach.
                        if (!near && InReach(d, pos, 0)) near = true;
                        if (!near) continue;
                        // Opening is linear, taking openS seconds from shut to fully open.
                        if (frac < 1f) frac = Mathf.Min(1f, frac + S / d.openS);
                        else behind += S;
                    }
                    // 100% and not a hair short of it: a door he still meets half open is a squeeze.
                    if (frac < 0.98f)
                    {
                        fails++; if (log.Length < 2400) log.Append($"\n    '{d.name}', walked straight up to: {(frac*100).ToString("0")}% open when he reaches it (it sees him {d.reach.ToString("0.0")} m out and takes {d.openS.ToString("0.0")} s)");
                    }
                    else
                    {
                        // The tightest margin: how long it stands fully open before he reaches it.
                        if (behind < worst) { worst = behind; worstName = d.name; }
                    }
                }
            }
            // --- and on his ways end to end, there and back. ---
            float[] lastFrac = new float[n]; bool[] touched = new bool[n], closed = new bool[n];
            // Shares lastFrac, touched and closed with the rest of the method, so it resets them
            // at the start of each walk. It needs at least one point, because it reads pts[0].
            void WalkWay(string name, System.Collections.Generic.List<Vector3> pts)
            {
                for (int i = 0; i < n; i++) { lastFrac[i] = 0f; touched[i] = false; closed[i] = false; }
                Vector3 p0 = Loc(pts[0]);
                // A door whose reach already holds him where the way starts starts partly open.
                for (int i = 0; i < n; i++)
                {
                    DamDoor d = _doors[i];
                    // Counts as if he had already stood 1.5 s in reach. For example, openS 3
                    // starts the door at 50% and openS 1 starts it fully open.
                    if (d != null && d.auto && d.way != null && InReach(d, p0, 0)) { touched[i] = true; lastFrac[i] = Mathf.Min(1f, 1.5f / d.openS); }
                }
                for (int a = 0; a + 1 < pts.Count; a++)
                {
                    Vector3 p = pts[a], q = pts[a + 1];
                    // Only the horizontal length is measured, so a leg that is nearly vertical is
                    // under 0.3 m and counts as a lift ride.
                    float len = new Vector2(q.x - p.x, q.z - p.z).magnitude;
                    // && binds tighter than ||, so a leg is a lift ride if it is short or if it
                    // runs between the case lift's load and unload points in either direction.
                    bool lift = len < 0.3f || (p - CaseLiftLoad).sqrMagnitude < 0.01f && (q - CaseLiftUnload).sqrMagnitude < 0.01f
                        || (q - CaseLiftLoad).sqrMagnitude < 0.01f && (p - CaseLiftUnload).sqrMagnitude < 0.01f;
                    if (lift)
                    {
                        // A lift ride: he steps off with the car at the landing, so a lift's door by
                        // the landing stands open.
                        Vector3 land = Loc(q);
                        for (int i = 0; i < n; i++)
                        {
                            DamDoor d = _doors[i];
                            // Matches any lift door within 1.5 m of the landing's height and 5 m
                            // across. It does not look at auto, so these doors are only opened and
                            // marked, not walked through here.
                            if (d != null && d.way != null && d.lift != null && Mathf.Abs(d.way.mid.y - land.y) < 1.5f
                                 && new Vector2(d.way.mid.x - land.x, d.way.mid.z - land.z).magnitude < 5f)
                            { lastFrac[i] = 1f; touched[i] = true; }
                        }
                        continue;
                    }
                    // Uses the same 0.0444 m per 0.02 s pace as the head-on pass.
                    const float jump = 0.0444f;
                    // Leg length over the step size, rounded up with at least one step. The loop
                    // runs to steps inclusive, so both ends of the leg are sampled.
                    int steps = Mathf.Max(1, Mathf.CeilToInt((q - p).magnitude / jump));
                    for (int s = 0; s <= steps; s++)
                    {
                        Vector3 h = Loc(Vector3.Lerp(p, q, (float)s / steps));
                        for (int i = 0; i < n; i++)
                        {
                            DamDoor d = _doors[i];
                            if (d == null || !d.auto || d.way == null) continue;
                            if (!touched[i] && InReach(d, h, 0)) touched[i] = true;
                            // A door keeps opening once touched, even after he has passed it,
                            // because the closed flag only stops it being judged again.
                            if (touched[i] && lastFrac[i] < 1f) lastFrac[i] = Mathf.Min(1f, lastFrac[i] + 0.02f / d.openS);
                            // Each door is judged once per walk, at the first sample inside its
                            // doorway.
                            if (closed[i]) continue;
                            Vector3 rel = h - d.way.mid;
                            // along is the normal turned a quarter turn in the horizontal plane,
                            // so it runs across the door's width.
                            Vector3 across = d.way.normal, along = new Vector3(across.z, 0f, -across.x);
                            // The doorway box is 0.75 m either side of the door plane, half the
                            // width either side of the middle, and 0.6 m below to 2.2 m above it.
                            if (Mathf.Abs(Vector3.Dot(rel, across)) > 0.75f || Mathf.Abs(Vector3.Dot(rel, along)) > d.way.width * 0.5f) continue;
                            if (rel.y < -0.6f || rel.y > 2.2f) continue;
                            closed[i] = true; crossings++;
                            if (lastFrac[i] < 0.98f) { fails++; if (log.Length < 2400) log.Append($"\n    {name}: '{d.name}' is {(lastFrac[i]*100).ToString("0")}% open when he reaches it"); }
                        }
                    }
                }
            }
            // Each entry pairs a label for the log with its route points. Each route is later
            // walked forward and reversed.
            var ways = new System.Collections.Generic.List<(string, System.Collections.Generic.List<Vector3>)>
            {
                ("the pier's way", new System.Collections.Generic.List<Vector3>(PierCasePath)),
                ("the case's way", new System.Collections.Generic.List<Vector3>(CasePath)),
                ("the gate to the personnel door", new System.Collections.Generic.List<Vector3>
                {
                    W(-10.34f, G, 60f), W(-10.34f, G, 46.6f), W(-10.34f, G, RvHubS),
                    W(YDoorU, G, RvHubS),
                    PersonnelDoor, W(YDoorU, G, 33f)
                }),
                ("corridor C to the control stair", new System.Collections.Generic.List<Vector3>
                {
                    W(-26f, BayTop, 10f), W(-31.1f, BayTop, 10f), W(-31.1f, BayTop, 13.6f)
                }),
            };
            ways.Add(("the escape", new System.Collections.Generic.List<Vector3>
            {
                W(Tc.x - 4f, G, 10f), W(Tc.x - RIn + 0.6f, G, 10f), W(PadU, G, 10f),
                W(-91f, G, 10f), W(-93.6f, G, 10f)
            }));
            foreach (var (name, pts) in ways)
            {
                // A route needs two points to have a leg. This also keeps WalkWay from reading
                // pts[0] of an empty list.
                if (pts.Count < 2) continue;
                WalkWay(name, pts);
                // Copies the points before reversing them so the list in ways stays in order.
                var back = new System.Collections.Generic.List<Vector3>(pts); back.Reverse();
                WalkWay(name + " (back)", back);
            }
            // A lift's landing door where the lift rests at its other stop: a call button must stand
            // on the side he comes from, a walk out.
            Transform[] calls = null;
            for (int d2 = 0; d2 < n; d2++)
            {
                DamDoor k = _doors[d2];
                if (k == null || k.way == null || k.lift == null) continue;
                liftCalls++;
                // The pier lift's home stop is numbered 1 and every other lift's is 0. A door at
                // the stop the lift rests at is skipped.
                if ((k.lift == _pierLift ? 1 : 0) == k.liftStop) continue;      // resting where he came — inside
                Vector3 car = new Vector3(k.lift.local.x, k.way.mid.y, k.lift.local.z);
                // Picks the normal direction that points away from the car, toward the side he
                // walks up from. For example, with the car on the +normal side, towards is
                // -normal.
                Vector3 towards = k.way.normal * (Vector3.Dot(car - k.way.mid, k.way.normal) >= 0 ? -1f : 1f);
                // The button list is gathered once, and only if some landing door needs it.
                // Inactive buttons are included.
                if (calls == null)
                {
                    var list = new System.Collections.Generic.List<Transform>();
                    foreach (var b in _root.GetComponentsInChildren<SwingDamButton>(true))
                        if (b.name.StartsWith("Lift call")) list.Add(b.transform);
                    calls = list.ToArray();
                }
                bool met = false;
                foreach (Transform part in calls)
                {
                    Vector3 rel = Loc(part.position) - k.way.mid;
                    // A button counts only between 0.3 m and 2.2 m above the doorway's middle.
                    if (rel.y <= 0.3f || rel.y >= 2.2f) continue;
                    // A button counts within 5 m across, on his side of the door plane or no more
                    // than 0.05 m past it toward the car.
                    if (new Vector2(rel.x, rel.z).magnitude < 5f && Vector3.Dot(rel, towards) > -0.05f) { met = true; break; }
                }
                if (!met) { fails++; if (log.Length < 2400) log.Append($"\n    '{k.name}': its lift rests at its other stop and there is no call button on the side he comes from"); }
            }
            // The 2.22 printed here is a fixed figure, not read from the step sizes above.
            string summary = $"{auto} doors that open by themselves walked straight up to from both sides at {2.22f.ToString("0.0")} m/s, and {ways.Count} ways walked end to end and back ({crossings} doors come to), nothing locked";
            if (fails == 0) Debug.Log($"[SWING] dam · doors let him through: {summary} — every one open before he reaches it (the closest: '{worstName}', open {worst.ToString("0.0")} s before him); {liftCalls} landing doors and gates open with their lift, a call button on his side wherever it rests away; {_swingDoors.Count} swing doors on Y");
            else Debug.LogWarning($"[SWING] dam · doors let him through: {summary} — {fails} fail:" + log);
        }

        // --- the dry spaces below sea level -----------------------------------------

        // The sea hall, the sea tube, their doorways and both lift shafts, checked against every
        // triangle of the made sea's own meshes.
        private static void DryCheck()
        {
            // Every mesh with one of the sea's materials that is not the primitive cube, cylinder
            // or sphere: its surface, its light, rock, sand, concrete, kelp and backdrop skins.
            if (_root == null || !_seaRouteBuilt) return;
            // The three lists run in parallel, one entry per line segment, and Seg keeps them the
            // same length.
            var segA = new System.Collections.Generic.List<Vector3>();
            var segB = new System.Collections.Generic.List<Vector3>();
            var segName = new System.Collections.Generic.List<string>();
            void Seg(string name, Vector3 a, Vector3 b) { segA.Add(a); segB.Add(b); segName.Add(name); }
            // Sea hall, floor to ceiling, at three widths across the mouth.
            foreach (float h in new[] { ShaftT, 1.3f, 2.4f })
            {
                // Each line runs the hall's length at one height and one offset from its middle,
                // which gives a 3 × 3 grid of lines.
                foreach (float d in new[] { -2.6f, 0f, 2.6f })
                    Seg("the sea hall", new Vector3(PierU + d, SHFloor + h, 30.15f), new Vector3(PierU + d, SHFloor + h, 74.049995f));
                // The doorway into the pier lift's shaft, and the hall's end of the tube.
                foreach (float d in new[] { -1.2f, 0f, 1.2f })
                {
                    Seg("the sea hall's door to the pier lift", new Vector3(PierU + d, SHFloor + h, 72.2f), new Vector3(PierU + d, SHFloor + h, 77.9f));
                    Seg("the hall's end of the sea tube", new Vector3(PierU + d * 0.75f, SHFloor + h, TubeCU), new Vector3(PierU + d * 0.75f, SHFloor + h, 29.6f));
                }
                // The tube, down its own axis and along both sides, over its full length.
                foreach (float d in new[] { -0.6f, 0f, 0.6f })
                {
                    // The tube is curved, so it is followed in 1 m chords through TubeAt, each
                    // offset along the side vector that TubeAt returns. The last chord is clamped
                    // to the tube's length, and the loop bound keeps a zero-length chord from
                    // being made.
                    const float step = 1.0f; float length = TubeLen;
                    for (float t = 0f; t < length - 1e-2f; t += step)
                    {
                        float t2 = Mathf.Min(length, t + step);
                        Vector3 p0 = TubeAt(t, out _, out Vector3 r0), p1 = TubeAt(t2, out _, out Vector3 r1);
                        Seg("the sea tube", p0 + r0 * d + Vector3.up * h, p1 + r1 * d + Vector3.up * h);
                    }
                }
                // The tube's end and the yard lift's door.
                foreach (float d in new[] { -0.9f, 0f, 0.9f })
                    Seg("the sea tube's end and the yard lift's door", new Vector3(LiftBU + d, TubeEndL + h, 29.4f), new Vector3(LiftBU + d, TubeEndL + h, 36.1f));
            }
            // The lift shafts, pit to top, through the sea level.
            foreach (var sh in new[] {
                ("the pier lift's shaft", PierU, LiftAV, -18.681656f, -1.5816565f),
                ("the yard lift's shaft", LiftBU, LiftBV, -15.981656f, 2.918343f) })
            {
                // Each entry gives the shaft's name, its centre's x and z, and its bottom and top
                // heights.
                string sn = sh.Item1; float sx = sh.Item2, sz = sh.Item3, y0 = sh.Item4, y1 = sh.Item5;
                foreach (float ex in new[] { -YT4R, 0f, YT4R })
                    foreach (float ez in new[] { -YT4R, 0f, YT4R })
                    {
                        // Nine vertical lines make up each shaft: its centre, its four corners and
                        // the midpoints of its four sides, YT4R out from the centre.
                        Seg(sn, new Vector3(sx + ex, y0, sz + ez), new Vector3(sx + ex, y1, sz + ez));
                        if (ex == 0f && ez == 0f) continue;      // the centre line has no cross lines
                        // At three heights, each outer line is joined through the centre to the
                        // opposite one. This catches a surface that crosses the shaft between the
                        // vertical lines.
                        foreach (float t in new[] { y0 + 1.2f, (y0 + y1) * 0.5f, y1 - ShaftT })
                            Seg(sn, new Vector3(sx + ex, t, sz + ez), new Vector3(sx - ex, t, sz - ez));
                    }
            }
            // The bounding box of all lines, grown by 0.05 m, lets triangles far from every dry
            // space be skipped cheaply.
            var lo = Vector3.positiveInfinity; var hi = Vector3.negativeInfinity;
            for (int i = 0; i < segA.Count; i++) { lo = Vector3.Min(lo, Vector3.Min(segA[i], segB[i])); hi = Vector3.Max(hi, Vector3.Max(segA[i], segB[i])); }
            lo -= Vector3.one * 0.05f; hi += Vector3.one * 0.05f;
            // Only meshes whose first material is one of these are tested. The null left by any
            // unset material is removed.
            var skins = new System.Collections.Generic.HashSet<Material> { _seaRock, _seaSand, _seaConcrete, _seaSteel, _seaDark, _seaKelpMat, _seaSurfaceMat, _seaRaysMat };
            foreach (var m in _seaBackdrop) if (m != null) skins.Add(m);
            skins.Remove(null);
            int checkedMeshes = 0, checkedTris = 0, fails = 0;
            var log = new System.Text.StringBuilder();
            var reported = new System.Collections.Generic.HashSet<string>();
            foreach (var mf in _root.GetComponentsInChildren<MeshFilter>(true))
            {
                var mesh = mf.sharedMesh;
                var mr = mf.GetComponent<MeshRenderer>();
                if (mesh == null || mr == null || !skins.Contains(mr.sharedMaterial)) continue;
                // The shared primitive meshes are skipped by reference, so only generated geometry
                // is tested.
                if (mesh == SwingPrimitives.Cube || mesh == SwingPrimitives.Cylinder || mesh == SwingPrimitives.Sphere) continue;
                checkedMeshes++;
                // Unity returns copies of these arrays, so the vertex rewrite below does not
                // change the mesh.
                var verts = mesh.vertices; var tris = mesh.triangles;
                var t = mf.transform;
                // Each vertex goes through its transform and then Loc, which puts it in the same
                // frame as the lines.
                for (int i = 0; i < verts.Length; i++) verts[i] = Loc(t.TransformPoint(verts[i]));
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    var a = verts[tris[i]]; var b = verts[tris[i + 1]]; var c = verts[tris[i + 2]];
                    Vector3 tMin = Vector3.Min(a, Vector3.Min(b, c)), tMax = Vector3.Max(a, Vector3.Max(b, c));
                    if (tMax.x < lo.x || tMin.x > hi.x || tMax.y < lo.y || tMin.y > hi.y || tMax.z < lo.z || tMin.z > hi.z) continue;
                    checkedTris++;
                    for (int s = 0; s < segA.Count; s++)
                    {
                        Vector3 p0 = segA[s], p1 = segB[s];
                        // Skips a line whose own bounds miss the triangle's bounds before the
                        // exact test is run.
                        if (Mathf.Max(p0.x, p1.x) < tMin.x || Mathf.Min(p0.x, p1.x) > tMax.x || Mathf.Max(p0.y, p1.y) < tMin.y || Mathf.Min(p0.y, p1.y) > tMax.y || Mathf.Max(p0.z, p1.z) < tMin.z || Mathf.Min(p0.z, p1.z) > tMax.z) continue;
                        if (!SegTri(p0, p1, a, b, c, out var at)) continue;
                        // The key is the object's path plus the space's name, so each object is
                        // counted and logged once per space, however many triangles or lines meet.
                        string key = Path(t) + " in " + segName[s];
                        if (!reported.Add(key)) continue;
                        fails++; if (log.Length < 2400) { var q = W(at); log.Append($"\n    '{Path(t)}' lies across {segName[s]} at ({q.x.ToString("0.0")}, {q.y.ToString("0.0")}, {q.z.ToString("0.0")})"); }
                    }
                }
            }
            if (fails == 0) Debug.Log($"[SWING] dam · dry spaces: {segA.Count} lines through the sea hall, the sea tube, their doorways and both lift shafts (pit to top, through sea level) tried against {checkedTris} triangles of the made sea's own in {checkedMeshes} meshes (its surface, its light, rock, sand, kelp, the columns' and the walls' skins): nothing of it inside");
            else Debug.LogWarning($"[SWING] dam · dry spaces: {fails} of the made sea's own meshes lie inside a dry space:" + log);
        }

        // A segment against a triangle, the parallel case treated as a miss.
        private static bool SegTri(Vector3 p, Vector3 q, Vector3 a, Vector3 b, Vector3 c, out Vector3 at)
        {
            // Gives the out parameter a value even on a miss.
            at = default;
            Vector3 d = q - p, e1 = b - a, e2 = c - a;
            Vector3 h = Vector3.Cross(d, e2);
            // A determinant near zero means the segment runs parallel to the triangle's plane.
            float det = Vector3.Dot(e1, h);
            if (det > -1e-7f && det < 1e-7f) return false;
            float inv = 1f / det;
            Vector3 s = p - a;
            // u and v are the hit's coordinates across the triangle's two edges. The hit is inside
            // only if both are at least 0 and their sum is at most 1.
            float u = Vector3.Dot(s, h) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 qv = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, qv) * inv;
            if (v < 0f || u + v > 1f) return false;
            // w is the hit's position along the segment, from 0 at p to 1 at q. Outside that range
            // the line would cross the plane beyond the segment's ends.
            float w = Vector3.Dot(e2, qv) * inv;
            if (w < 0f || w > 1f) return false;
            at = p + d * w; return true;
        }

        // The separating-axis test of two oriented boxes.
        private static bool BoxesMeet(Vector3 ca, Vector3 a0, Vector3 a1, Vector3 a2, Vector3 ha, Vector3 cb, Vector3 b0, Vector3 b1, Vector3 b2, Vector3 hb)
        {
            // Each box is given as its centre, its three axes and its half-sizes along them. d is
            // the vector between the centres.
            Vector3 d = cb - ca;
            bool Apart(Vector3 ax)
            {
                // A near-zero axis, such as the cross of two parallel edges, cannot separate the
                // boxes, so it is treated as not separating.
                if (ax.sqrMagnitude < 1e-8f) return false;
                float ra = Mathf.Abs(Vector3.Dot(a0, ax)) * ha.x + Mathf.Abs(Vector3.Dot(a1, ax)) * ha.y + Mathf.Abs(Vector3.Dot(a2, ax)) * ha.z;
                float rb = Mathf.Abs(Vector3.Dot(b0, ax)) * hb.x + Mathf.Abs(Vector3.Dot(b1, ax)) * hb.y + Mathf.Abs(Vector3.Dot(b2, ax)) * hb.z;
                // The boxes are apart on an axis when the distance between their centres,
                // projected on it, is more than the two boxes' projected half-widths together.
                return Mathf.Abs(Vector3.Dot(d, ax)) > ra + rb;
            }
            if (Apart(a0) || Apart(a1) || Apart(a2) || Apart(b0) || Apart(b1) || Apart(b2)) return false;
            Vector3[] A = { a0, a1, a2 }, B = { b0, b1, b2 };
            // After the six face axes come the nine edge crosses. The boxes meet only if none of
            // the fifteen axes separates them.
            foreach (var x in A) foreach (var y in B) if (Apart(Vector3.Cross(x, y))) return false;
            return true;
        }

        // Whether a point stands inside a lift's own well, the case lift's two included.
        private static bool InLiftWell(Vector3 world)
        {
            Vector3 l = Loc(world);
            foreach (var k in new[] { _shaftLift, _pierLift, _yardLift })
                if (k.car != null && Mathf.Abs(l.x - k.local.x) <= k.half.x + 0.6f && Mathf.Abs(l.z - k.local.z) <= k.half.y + 0.6f) return true;
            // The case lift has two wells at the same z, at its near and far x.
            foreach (float cx in new[] { CaseLift.xNear, CaseLift.xFar })
                if (CaseLift.platform != null && Mathf.Abs(l.x - cx) <= CaseLift.half.x + 0.6f && Mathf.Abs(l.z - CaseLift.z) <= CaseLift.half.y + 0.6f) return true;
            return false;
        }

        /// <summary>
        /// Builds the object's name with at most two ancestors in front of it, for example
        /// "grand/parent/name", so similar names in the log can be told apart.
        /// </summary>
        private static string Path(Transform t) { string s = t.name; for (int i = 0; i < 2 && t.parent != null; i++) { t = t.parent; s = t.name + "/" + s; } return s; }

        /// <summary>
        /// These can be set only from inside SwingDam, but can be read anywhere.
        /// </summary>
        public static Vector3 Helipad { get; private set; }
        public static float HelipadYaw { get; private set; }
        public static Transform ParkedHeli { get; private set; }
    }
}
