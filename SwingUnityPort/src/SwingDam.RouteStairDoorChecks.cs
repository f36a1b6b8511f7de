/*
 * Checks that people and the carried case can move through the built dam scene, and logs the
 * results. RouteCheck first puts the scene in a walkable state: it snaps every door open, opens
 * the gate and turns off the colliders of the swing apartment doors. It then sweeps a capsule
 * along named waypoint lists, probes for floor under each step and looks for collider-less thin
 * panels drawn across each segment. Before putting back the doors, the gate and the parked
 * colliders, it runs StairCheck, DoorCheck, WalkUpCheck and DryCheck in that same open state.
 * StairCheck sweeps a capsule along flights and landings, and DoorCheck tests oriented boxes of
 * fittings against each doorway's opening and approaches.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        private static void RouteCheck()
        {
            if (_root == null) return;
            // Kept index-aligned with _doors so the restore loop near the end can pair each flag
            // with its door; a null door records false.
            List<bool> restOpen = new List<bool>(_doors.Count);
            foreach (SwingDam.DamDoor d in _doors)
            {
                restOpen.Add(d != null && d.k > 0.5f);
                d?.Snap(true);
            }
            // The gate's prior state is saved so it can be put back once every check below has
            // run.
            bool priorGate = _gateOpen;
            GateOpen(true, true);

            // Only colliders that were enabled are parked, so the restore at the end re-enables
            // exactly these and leaves already-disabled ones off.
            var parked = new List<Collider>();
            foreach (SwingApartmentDoor door in _swingDoors)
            {
                if (!(door != null))
                {
                    continue;
                }
                foreach (Collider c in door.GetComponentsInChildren<Collider>())
                {
                    if (c.enabled)
                    {
                        c.enabled = false;
                        parked.Add(c);
                    }
                }
            }
            // Makes the door and gate moves and the collider changes visible to the casts that
            // follow.
            Physics.SyncTransforms();

            var walls = new System.Collections.Generic.List<Bounds>();
            var wallName = new System.Collections.Generic.List<string>();
            // Inactive renderers are included; anything with its own collider or under a Rigidbody
            // is skipped, so only static collider-less geometry is gathered, which the capsule
            // cast below cannot see.
            foreach (var r in _root.GetComponentsInChildren<Renderer>(true))
            {
                if (r.GetComponent<Collider>() != null || r.GetComponentInParent<Rigidbody>() != null) continue;
                Bounds b = r.bounds;
                if (b.size.y < 1.2f) continue;                                 // not floor to ceiling
                // For example a 3.0 × 2.5 × 0.05 m panel gives thin 0.05 and span 3.0 and is kept,
                // while a box 0.3 m deep is dropped.
                float thin = Mathf.Min(b.size.x, b.size.z), span = Mathf.Max(b.size.x, b.size.z);
                if (thin > 0.12f || span < 0.8f) continue;                     // not a plane on its edge
                walls.Add(b);
                // wallName stays index-aligned with walls for the report text.
                wallName.Add(Path(r.transform));
            }

            // Each entry is a name and its waypoints; consecutive pairs form the segments walked,
            // so a list of fewer than two points yields none.
            var stretches = new System.Collections.Generic.List<System.ValueTuple<string, System.Collections.Generic.List<Vector3>>>();
            // The path lists are copied into new lists rather than shared.
            stretches.Add(("the case's way", new System.Collections.Generic.List<Vector3>(CasePath)));
            stretches.Add(("the pier's way", new System.Collections.Generic.List<Vector3>(PierCasePath)));
            stretches.Add(("the gate to the personnel door", new() { W(-10.34f, G, 60f), W(-10.34f, G, 46.6f), W(-10.34f, G, RvHubS), W(-24.24f, G, RvHubS), PersonnelDoor }));
            stretches.Add(("corridor A", new() { CorridorStart, W(10f, G, 26.6f), W(RecvOffV, G, 26.6f) }));
            stretches.Add(("corridor B", new() { W(RecvOffV, G, 26.6f), W(RecvOffV, G, RampB0), W(RecvOffV, BayTop, 9f), W(RecvOffV, BayTop, 6.4f), W(26.4f, BayTop, 6.4f) }));
            stretches.Add(("corridor C", new() { W(-26f, BayTop, 10f), W(RampC0, BayTop, 10f), W(RampC1, G, 10f), W(CEnd + 1.7f, G, 10f), W(CEnd - 1.5f, G, 10f) }));
            stretches.Add(("the escape", new() { W(Tc.x - 4f, G, 10f), W(Tc.x - RIn + 0.6f, G, 10f), W(PadU, G, 10f), W(-91f, G, 10f), W(-93.6f, G, 10f) }));
            stretches.Add(("the control room's door", new() { W(-31.1f, BayTop, 10.6f), W(-31.1f, BayTop, 13.8f) }));
            stretches.Add(("the control room", new() { W(-33.1f, CtrlFloor, 12.5f), W(-39.6f, CtrlFloor, 12.5f), W(-42f, CtrlFloor, 12.5f) }));
            // Each doorway adds a two-point stretch straight through it, reach out along its
            // normal on either side of its midpoint.
            foreach (var w in _doorways)
            {
                stretches.Add(("door: " + w.name, new() { W(w.mid - w.normal * w.reach), W(w.mid + w.normal * w.reach) }));
            }

            int stretchesWalked = 0, blocked = 0;
            var report = new System.Text.StringBuilder();
            // Casts keep at most 16 hits; any beyond that are not seen.
            var hits = new RaycastHit[16];
            const float R = 0.42f;
            foreach (var (name, waypoints) in stretches)
            {
                for (int i = 0; i + 1 < waypoints.Count; i++)
                {
                    Vector3 a = waypoints[i], b = waypoints[i + 1];
                    Vector3 along = b - a;
                    // The test uses horizontal length only, so purely vertical moves are skipped
                    // too.
                    if (new Vector2(along.x, along.z).magnitude < 0.3f)
                    {
                        continue;                                              // a dead stretch, nowhere to walk
                    }
                    // the lift carries the case from its loading point to its unloading point, so that stretch isn't walked
                    if ((a - CaseLiftLoad).sqrMagnitude < 0.01f && (b - CaseLiftUnload).sqrMagnitude < 0.01f)
                    {
                        continue;
                    }
                    stretchesWalked++;
                    float dist = along.magnitude;
                    Vector3 dir = along / dist;
                    // The capsule's lowest point sits 0.25 m above the waypoint, so low steps and
                    // sills pass under it. With R 0.42 the bottom sphere centre is at 0.67 m and
                    // the top reaches 2.02 m.
                    Vector3 c0 = a + Vector3.up * (R + 0.25f), c1 = a + Vector3.up * 1.6f;
                    int n = Physics.CapsuleCastNonAlloc(c0, c1, R, dir, hits, dist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                    string hit = null;
                    for (int j = 0; j < n && hit == null; j++)
                    {
                        RaycastHit h = hits[j];
                        if (!h.collider) continue;
                        // A zero-distance hit means the capsule starts inside that collider. It
                        // counts only if the collider's bounds contain the point 1 m or 1.5 m
                        // above the start, so something merely grazing the capsule's side is
                        // ignored.
                        if (h.distance <= 0f)
                        {
                            bool beside = false;
                            Bounds bb = h.collider.bounds;
                            Vector3 pc = a + Vector3.up * 1f;
                            if (bb.Contains(pc) || bb.Contains(pc + Vector3.up * 0.5f)) beside = true;
                            if (!beside)
                            {
                                continue;
                            }
                        }
                        else if (h.distance > 0f && h.normal.y > 0.6f)
                        {
                            continue;                                          // a floor
                        }
                        // Only colliders under _root, or under _isle when it is set, can block;
                        // the loop stops at the first one that does.
                        if (!h.collider.transform.IsChildOf(_root) && !(_isle != null && h.collider.transform.IsChildOf(_isle))) continue;
                        hit = $"'{Path(h.collider.transform)}' at ({h.point.x:0.0}, {h.point.y:0.0}, {h.point.z:0.0})";
                    }

                    if (hit == null)
                    {
                        // Probes run every 0.5 m from 0.2 m in to 0.1 m short of the end; for dist
                        // 2.0 that is t 0.2, 0.7, 1.2 and 1.7. Each ray starts 0.6 m up and
                        // reaches 1.25 m, so floor must lie within 0.65 m below the path.
                        for (float t = 0.2f; t < dist - 0.1f && hit == null; t += 0.5f)
                        {
                            Vector3 q = a + dir * t;
                            if (InLiftWell(q)) continue;                       // the lift well
                            if (!Physics.Raycast(q + Vector3.up * 0.6f, Vector3.down, 1.25f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                            {
                                hit = $"no floor under it at ({q.x:0.0}, {q.y:0.0}, {q.z:0.0})";
                            }
                        }
                    }

                    if (hit == null)
                    {
                        // Clip narrows [t0, t1] to where the segment lies over the wall's x and z
                        // extent, padded by 3 cm; a wall the segment misses is skipped.
                        for (int w = 0; w < walls.Count && hit == null; w++)
                        {
                            Bounds b2 = walls[w];
                            float t0 = 0f, t1 = dist;
                            if (!Clip(a.x, dir.x, b2.min.x - 0.03f, b2.max.x + 0.03f, ref t0, ref t1)) continue;
                            if (!Clip(a.z, dir.z, b2.min.z - 0.03f, b2.max.z + 0.03f, ref t0, ref t1)) continue;
                            Vector3 mid = a + dir * ((t0 + t1) * 0.5f);
                            // The wall must overlap the band from 0.5 m to 1.7 m above the path at
                            // the midpoint of that crossing.
                            if (b2.max.y < mid.y + 0.5f || b2.min.y > mid.y + 1.7f) continue;
                            hit = $"'{wallName[w]}' drawn across it at ({mid.x:0.0}, {mid.y:0.0}, {mid.z:0.0}) — no collider";
                        }
                    }

                    if (hit != null)
                    {
                        blocked++;
                        // The report text is capped near 1800 characters, while blocked still
                        // counts every blocked segment.
                        if (report.Length < 1800)
                        {
                            report.Append($"\n    {name}, stretch {i} ({a.x:0.0}, {a.y:0.0}, {a.z:0.0}) → ({b.x:0.0}, {b.y:0.0}, {b.z:0.0}): blocked by {hit}");
                        }
                    }
                }
            }
            // These run while the doors are still open and the parked colliders still off. An
            // exception from WalkUpCheck or DryCheck is logged and the restore below still runs.
            StairCheck();
            DoorCheck();
            try { WalkUpCheck(); } catch (System.Exception e) { Debug.LogException(e); }
            try { DryCheck(); } catch (System.Exception e) { Debug.LogException(e); }
            for (int d = 0; d < _doors.Count; d++)
            {
                // Each door is snapped back using the flag saved above or the door's own restOpen
                // field.
                _doors[d]?.Snap(restOpen[d] || _doors[d] != null && _doors[d].restOpen);
            }
            GateOpen(priorGate, true);
            foreach (Collider c in parked) c.enabled = true;
            // A second sync so later physics queries see the restored doors, gate and colliders.
            Physics.SyncTransforms();
            if (blocked == 0)
            {
                Debug.Log($"[SWING] dam · route check: {stretchesWalked} stretches over {stretches.Count} ways swept with a {R:0.00} m capsule (every door open) — all clear, a floor under every step, nothing drawn across any of them");
                return;
            }
            string warning = $"[SWING] dam · route check: {blocked} of {stretchesWalked} stretches over {stretches.Count} ways blocked:";
            System.Text.StringBuilder stringBuilder = report;
            string value;
            // report is created above and is never null, so the text appended so far is always
            // used.
            if (stringBuilder == null)
            {
                value = null;
            }
            else
            {
                value = stringBuilder.ToString();
            }
            Debug.LogWarning(warning + value);
        }
        private static void StairCheck()
        {
            RaycastHit[] hits = new RaycastHit[16];
            // Sweeps a 0.44 m capsule from a toward b and returns a description of the first
            // blocking collider, or null. The centres at 0.6 m and 1.96 m put its reach from 0.16
            // m to 2.40 m above the path, the 2.4 m of headroom named in the summary. It uses all
            // layers.
            string Sweep(Vector3 a, Vector3 b)
            {
                Vector3 along = b - a;
                float dist = along.magnitude;
                if (dist < 0.05f) return null;
                Vector3 dir = along / dist;
                Vector3 c0 = a + Vector3.up * (0.6f), c1 = a + Vector3.up * 1.96f;
                int n = Physics.CapsuleCastNonAlloc(c0, c1, 0.44f, dir, hits, dist, ~0, QueryTriggerInteraction.Ignore);
                for (int j = 0; j < n; j++)
                {
                    RaycastHit h = hits[j];
                    if (!h.collider) continue;
                        {
                        // Starting overlaps follow the same rule as in RouteCheck: they count only
                        // when the collider holds the point 1 m or 1.5 m above the start.
                        if (h.distance <= 0f)
                        {
                            bool beside = false;
                            Bounds bb = h.collider.bounds;
                            Vector3 pc = a + Vector3.up * 1f;
                            if (bb.Contains(pc) || bb.Contains(pc + Vector3.up * 0.5f)) beside = true;
                            if (!beside) continue;
                        }
                        else if (h.normal.y > 0.6f)
                        {
                            continue;                                              // the floor he is walking on, or pushing off
                        }
                        return $"'{Path(h.collider.transform)}' at ({h.point.x:0.0}, {h.point.y:0.0}, {h.point.z:0.0})";
                    }
                }
                return null;
            }
            int jammed = 0;
            var report = new System.Text.StringBuilder();
            float worstPitch = 0f, worstWidth = float.MaxValue;
            // Each flight is a name, two end points converted through W, and a width; only the
            // narrowest width and the steepest pitch reach the log.
            foreach (var (name, au, bu, width) in _flights)
            {
                Vector3 a = W(au), b = W(bu);
                Vector3 along = b - a;
                Vector3 flat = new Vector3(along.x, 0f, along.z);
                Vector3 across = Vector3.Cross(Vector3.up, flat.normalized);
                // For a rise of 3 m over a 4 m run, atan2(3, 4) gives about 36.9°, logged as 37°.
                worstPitch = Mathf.Max(worstPitch, Mathf.Atan2(Mathf.Abs(along.y), flat.magnitude) * Mathf.Rad2Deg);
                worstWidth = Mathf.Min(worstWidth, width);
                string why = null;
                foreach (float side in new[] { 0f, -0.36f, 0.36f })
                {
                    // Each line is swept from both ends and the first description found is kept.
                    why = Sweep(a + across * side, b + across * side) ?? Sweep(b + across * side, a + across * side);
                    if (why != null)
                    {
                        why = (side == 0f ? "" : "(1.6 m wide) ") + why;
                        break;
                    }
                }
                if (why != null)
                {
                    jammed++;
                    if (report.Length < 1600) report.Append($"\n    {name}: blocked by {why}");
                }
            }
            // Landings are swept only along their centre line, in both directions.
            foreach (var (name, pu, qu) in _landings)
            {
                Vector3 p = W(pu), q = W(qu);
                string why = Sweep(p, q) ?? Sweep(q, p);
                if (why != null)
                {
                    jammed++;
                    if (report.Length < 1600) report.Append($"\n    {name}: blocked by {why}");
                }
            }
            // With no flights nothing is logged, even if a landing was found blocked.
            if (_flights.Count == 0)
            {
                return;
            }
            string summary = $"{_flights.Count} flights (the narrowest {worstWidth:0.0} m, the steepest {worstPitch:0}°) and {_landings.Count} stretches of landing walked up and down with his capsule (0.44 m round, 1.6 m of width and 2.4 m of headroom kept)";
            if (jammed == 0)
            {
                Debug.Log("[SWING] dam · stairs: " + summary + " — all clear");
                return;
            }
            string len = $"[SWING] dam · stairs: {summary} — {jammed} tight:";
            System.Text.StringBuilder stringBuilder2 = report;
            string param;
            if (stringBuilder2 == null)
            {
                param = null;
            }
            else
            {
                param = stringBuilder2.ToString();
            }
            Debug.LogWarning(len + param);
        }
        /// <summary>
        /// One-axis slab clip: narrows [t0, t1] to the parameters where o + d·t lies in [lo, hi]
        /// and returns whether any range is left. For o 0, d 1, lo 2, hi 3 and a range of 0 to 5,
        /// the range becomes 2 to 3 and the result is true. With d near zero the range is kept and
        /// the result is whether o is already inside.
        /// </summary>
        private static bool Clip(float o, float d, float lo, float hi, ref float t0, ref float t1)
        {
            if (Mathf.Abs(d) < 1e-6f) return o >= lo && o <= hi;
            float a = (lo - o) / d, b = (hi - o) / d;
            if (a > b)
            {
                float s = a; a = b; b = s;
            }
            t0 = Mathf.Max(t0, a);
            t1 = Mathf.Min(t1, b);
            return t0 <= t1;
        }
        private static void DoorCheck()
        {
            // Without a root or any doorways there is nothing to test.
            if (_root == null || _doorways.Count == 0) return;
            // Each record holds a transform, a centre, three axes and half-extents, an oriented
            // box for BoxesMeet.
            var boxes = new System.Collections.Generic.List<System.ValueTuple<UnityEngine.Transform, UnityEngine.Vector3, UnityEngine.Vector3, UnityEngine.Vector3, UnityEngine.Vector3, UnityEngine.Vector3>>(4096);
            foreach (Renderer r in _root.GetComponentsInChildren<Renderer>(false))
            {
                if (!r.enabled) continue;
                Transform t = r.transform;
                string nm = t.name;
                // Frames, archways, hazard marks and floor paint are not counted as obstructions.
                if (nm.StartsWith("Door frame") || nm.StartsWith("Archway") || nm.StartsWith("Hazard") || nm.StartsWith("Floor paint")) continue;
                bool isText = r is MeshRenderer && t.GetComponent<TextMesh>() != null;
                MeshFilter mf = isText ? null : t.GetComponent<MeshFilter>();
                Mesh m = mf != null ? mf.sharedMesh : null;
                bool isCube = m == SwingPrimitives.Cube;
                bool isPrim = m != null && (m == SwingPrimitives.Cylinder || m == SwingPrimitives.Sphere);
                // Only text meshes and cube, cylinder or sphere primitive meshes count as
                // fittings; other meshes are ignored.
                if (!isText && !isCube && !isPrim) continue;
                if (t.GetComponentInParent<Rigidbody>() != null) continue;
                if (isText)
                {
                    // Text is boxed by its world-aligned bounds, not by its transform axes.
                    Bounds wb = r.bounds;
                    boxes.Add((t, wb.center, Vector3.right, Vector3.up, Vector3.forward, wb.extents));
                    continue;
                }
                Vector3 ls = t.lossyScale;
                // Half-extents come from lossy scale, with the cylinder's y doubled because its
                // mesh is treated as two units tall.
                Vector3 half = new Vector3(Mathf.Abs(ls.x), Mathf.Abs(ls.y) * (m == SwingPrimitives.Cylinder ? 2f : 1f), Mathf.Abs(ls.z)) * 0.5f;
                // Collider-bearing pieces with a half-extent of 1.5 m or more count as structure,
                // not fittings.
                if (t.GetComponent<Collider>() != null && Mathf.Max(half.x, Mathf.Max(half.y, half.z)) >= 1.5f)
                {
                    continue;                                          // the walls and floors themselves
                }
                boxes.Add((t, t.position, t.right, t.up, t.forward, half));
            }
            int jambed = 0;
            var report = new System.Text.StringBuilder();
            var seen = new System.Collections.Generic.HashSet<string>();
            foreach (var w in _doorways)
            {
                Vector3 c = W(w.mid);
                Vector3 n = Dir(w.normal).normalized;
                Vector3 sw = Vector3.Cross(Vector3.up, n);
                float foot = 0.12f;
                // For a 2.2 m doorway the box runs from 0.12 m to 2.05 m, so half is 0.965 and the
                // centre sits 1.085 m up.
                float head = w.height - 0.15f;
                if (head - foot < 0.5f) continue;
                Vector3 bc = c + Vector3.up * ((foot + head) * 0.5f);
                float half = (head - foot) * 0.5f;
                // The opening box stops 10 cm short of each jamb. The boxes on either side match
                // it for widths up to 1.3 m, and beyond that use width/2 − ShaftT, but never less
                // than 0.55.
                float halfAlong = w.width * 0.5f - 0.1f;
                float halfAway = w.width <= 1.3f ? halfAlong : Mathf.Max(0.55f, w.width * 0.5f - ShaftT);
                // When w.door indexes a live door, anything under that door's leaf2 is exempt.
                Transform exempt = w.door >= 0 && w.door < _doors.Count && _doors[w.door] != null ? _doors[w.door].leaf2 : null;
                seen.Clear();
                string which = null;
                int cnt = 0;
                // Tests every fitting box against an oriented box at 'at' with axes sw, up and n,
                // which are perpendicular.
                void Scan(Vector3 at, Vector3 half2)
                {
                    foreach (var rec1 in boxes)
                    {
                        var rec = rec1;
                        // A coarse distance cull before the exact overlap test.
                        float reach = 4f + YT4R * Mathf.Max(rec.Item6.x, Mathf.Max(rec.Item6.y, rec.Item6.z));
                        if ((rec.Item2 - at).sqrMagnitude > reach * reach) continue;
                        if (w.own != null && rec.Item1.IsChildOf(w.own)) continue;
                        if (exempt != null && rec.Item1.IsChildOf(exempt)) continue;
                        if (!BoxesMeet(at, sw, Vector3.up, n, half2, rec.Item2, rec.Item3, rec.Item4, rec.Item5, rec.Item6)) continue;
                        Transform owner = rec.Item1;
                        // A fitting under a small sign, CCTV or keycard group is reported by its
                        // group's path, so the group is named only once.
                        if (owner.parent != null && owner.parent != _root && owner.parent.GetComponent<Renderer>() == null && owner.parent.childCount <= 8)
                        {
                            string pn = owner.parent.name;
                            if (pn.StartsWith("Sign ") || pn.StartsWith("CCTV") || pn.StartsWith("Keycard")) owner = owner.parent;
                        }
                        string pth = Path(owner);
                        // seen removes duplicates across all three scans of one doorway.
                        if (!seen.Add(pth)) continue;
                        cnt++;
                        // Only the first three hits are named; the rest are only counted and
                        // appear as "+N more".
                        if (cnt <= 3) which = (which == null ? "" : which + "; ") + $"'{pth}' {(at == bc ? "in its opening" : "on the way to it")} at ({rec.Item2.x:0.0}, {rec.Item2.y:0.0}, {rec.Item2.z:0.0})";
                    }
                }
                // The first scan covers the opening through the wall's depth plus 2 cm. The other
                // two are 1.2 m deep boxes starting at each wall face, the 1.2 m named in the log.
                Scan(bc, new Vector3(halfAlong, half, w.wall * 0.5f + 0.02f));
                Scan(bc + n * (w.wall * 0.5f + 0.6f), new Vector3(halfAway, half, 0.6f));
                Scan(bc - n * (w.wall * 0.5f + 0.6f), new Vector3(halfAway, half, 0.6f));
                if (cnt == 0) continue;
                jambed++;
                // The report text is capped near 3000 characters.
                if (report.Length < 3000) report.Append($"\n    {w.name}: {which}{(cnt > 3 ? $" (+{cnt - 3} more)" : "")}");
            }
            if (jambed == 0)
            {
                Debug.Log($"[SWING] dam · doors' ways: {_doorways.Count} doorways — each opening and the {1.2f:0.0} m either side of it — gone through against {boxes.Count} fittings (lamps, signs, beacons, cameras, readers, posts, panels, furniture): all clear");
                return;
            }
            string warning = $"[SWING] dam · doors' ways: {jambed} of {_doorways.Count} doorways have something in the way:";
            System.Text.StringBuilder stringBuilder = report;
            string value;
            if (stringBuilder == null)
            {
                value = null;
            }
            else
            {
                value = stringBuilder.ToString();
            }
            Debug.LogWarning(warning + value);
        }
    }
}
