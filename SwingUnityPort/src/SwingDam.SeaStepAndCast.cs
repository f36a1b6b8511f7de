/*
 * Keeps the sea hall running each frame and supplies the pieces its fish act uses. StepSea draws
 * or hides the sea as the eye or player crosses below the water, then runs that frame's steps and
 * records or replays the shader globals. CastReadReef and CastReadLate fill a shared height grid,
 * _castTops, from qualifying meshes. CastTop, CastWall, CastCheck and CastToward then use that
 * grid to keep fish bodies clear of stone and reef. CastPose, CastHold and CastRelease hand one
 * fish body back and forth between a runner and the cast. The remaining methods build the shark
 * mesh and fish skins, and draw each kind with per-fish swim phases.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        static void StepLiftGates()
        {
            // Each entry pairs a lift, a floor and an index into _doors. An index outside the
            // list, or a null door, is skipped rather than throwing.
            for (int k = 0; k < _liftGates.Count; k++)
            {
                var (lift, floor, door) = _liftGates[k];
                if (door < 0 || door >= _doors.Count || _doors[door] == null) continue;
                var d = _doors[door];
                bool there = LiftThere(lift, floor, 1.2f);
                // A door target above 0.5 counts as already open. Go is called only when that
                // disagrees with whether the lift is there, so a door isn't restarted every frame.
                if ((d.target > 0.5f) == there) continue;
                d.Go(there, there ? 1.2f : 0.9f);
            }
        }

        /// <summary>A new world was made: the sea hall's references and lists are
        /// released, whether or not their objects are already torn down.</summary>
        static void ForgetSea()
        {
            _liftGates.Clear();
            // With _seaOn false, the first StepSea that finds the player below flips it and
            // activates the new sea object.
            _sea = null; _seaOn = false; _mako = null; _seaRouteBuilt = false;
            _leafBars.Clear(); _rockSpots.Clear(); TubePath.Clear();
            ForgetLife(); ForgetSeaKit();
        }

        // ------------------------------------------------------------------ reef
        static void CastReadReef(Transform sea)
        {
            // The grid goes back to null, so the first CastGridAdd allocates it fresh. With no sea
            // it stays null, and CastTop falls back to the sea ground alone.
            _castTops = null; _castReefUnread = _castReefMeshes = _castReefVerts = 0;
            if (sea == null) return;
            var withheld = sea.Find("Sea reef");
            foreach (var mf in sea.GetComponentsInChildren<MeshFilter>(true))
            {
                var m = mf.sharedMesh; if (m == null) continue;
                // A mesh counts as reef if it sits under the "Sea reef" child. Failing that, it
                // counts if its material uses the "Swing/SeaReef" shader.
                bool isReef = withheld != null && mf.transform.IsChildOf(withheld);
                if (!isReef)
                {
                    var mr = mf.GetComponent<MeshRenderer>();
                    isReef = mr != null && mr.sharedMaterial != null
                        && mr.sharedMaterial.shader != null
                        && mr.sharedMaterial.shader.name == "Swing/SeaReef";
                }
                if (!isReef) continue;
                // An unreadable mesh gives no vertices on the CPU, so it is only counted in
                // _castReefUnread and adds nothing to the grid.
                if (!m.isReadable) { _castReefUnread++; continue; }
                _castReefVerts += CastGridAdd(mf);
                _castReefMeshes++;
            }
        }

        /// <summary>Adds the readable meshes under the sea light that use the sea
        /// shader to the cast grid, so the fish keep clear of them too.</summary>
        static void CastReadLate()
        {
            // The flag is set before any early return, so it is true even when there is no sea or
            // no light root.
            _castReadLate = true;
            var lightRoot = _castSea != null ? _castSea.Find("Sea light") : null;
            if (lightRoot == null) return;
            int heads = 0, meshes = 0;
            foreach (var mf in lightRoot.GetComponentsInChildren<MeshFilter>(true))
            {
                var m = mf.sharedMesh;
                if (m == null || !m.isReadable) continue;
                var mr = mf.GetComponent<MeshRenderer>();
                // Only meshes drawn with "Swing/Sea" count here. Unlike CastReadReef, unreadable
                // meshes are skipped without being counted.
                if (mr == null || mr.sharedMaterial == null || mr.sharedMaterial.shader == null
                    || mr.sharedMaterial.shader.name != "Swing/Sea") continue;
                heads += CastGridAdd(mf);
                meshes++;
            }
            if (meshes > 0)
                Debug.Log($"[SWING] dam · sea cast: the light's {meshes} flood heads read ({heads} vertices): a wrasse coming to the glass keeps clear of them");
        }

        /// <summary>
        /// The grid has CastGridNu by CastGridNv cells of 0.5 units, starting at u = CastGridU and
        /// v = 8. Each vertex raises its own cell and the eight around it to its height. A vertex
        /// at x = CastGridU + 1.3, z = 9.1 lands in cell (2, 2), so cells u 1–3, v 1–3 take the max
        /// with its y. Returns the number of vertices read.
        /// </summary>
        static int CastGridAdd(MeshFilter mf)
        {
            if (_castTops == null)
            {
                _castTops = new float[CastGridNu * CastGridNv];
                // Cells start at float.MinValue, so any vertex raises them. A cell no vertex
                // reached never lifts CastTop's maximum.
                for (int i = 0; i < _castTops.Length; i++) _castTops[i] = float.MinValue;
            }
            // _castVerts is a shared buffer reused across meshes. It is cleared before and after,
            // so no vertices carry over between calls.
            _castVerts.Clear(); mf.sharedMesh.GetVertices(_castVerts);
            var t = mf.transform;
            int count = _castVerts.Count;
            for (int i = 0; i < count; i++)
            {
                var p = Loc(t.TransformPoint(_castVerts[i]));
                int cu = Mathf.FloorToInt((p.x - CastGridU) / 0.5f);
                int cv = Mathf.FloorToInt((p.z - 8f) / 0.5f);
                for (int dv = -1; dv <= 1; dv++)
                {
                    int v = cv + dv; if (v < 0 || v >= CastGridNv) continue;
                    for (int du = -1; du <= 1; du++)
                    {
                        int u = cu + du; if (u < 0 || u >= CastGridNu) continue;
                        // Row-major: v picks the row of CastGridNu cells.
                        int idx = v * CastGridNu + u;
                        if (p.y > _castTops[idx]) _castTops[idx] = p.y;
                    }
                }
            }
            _castVerts.Clear();
            return count;
        }

        /// <summary>The highest ground near (u, v): the sea ground, sampled r away on
        /// each side when r is large enough, raised to the highest cast grid cell
        /// within r.</summary>
        static float CastTop(float u, float v, float r)
        {
            float g = SeaGround(u, v);
            // Below r = 0.3 only the centre ground is sampled. Above it, the four points r away
            // along u and v can raise the result.
            if (r > 0.3f)
                g = Mathf.Max(g, Mathf.Max(Mathf.Max(SeaGround(u + r, v), SeaGround(u - r, v)),
                                           Mathf.Max(SeaGround(u, v + r), SeaGround(u, v - r))));
            if (_castTops == null) return g;
            // The cell range is clamped to the grid. A square lying wholly off the grid gives an
            // empty range, and only the ground is returned. For u = CastGridU + 2 and r = 1, the
            // columns run from 2 to 6.
            int u0 = Mathf.Max(0, Mathf.FloorToInt((u - r - CastGridU) / 0.5f));
            int u1 = Mathf.Min(CastGridNu - 1, Mathf.FloorToInt((u + r - CastGridU) / 0.5f));
            int v0 = Mathf.Max(0, Mathf.FloorToInt((v - r - 8f) / 0.5f));
            int v1 = Mathf.Min(CastGridNv - 1, Mathf.FloorToInt((v + r - 8f) / 0.5f));
            for (int gv = v0; gv <= v1; gv++)
                for (int gu = u0; gu <= u1; gu++)
                    g = Mathf.Max(g, _castTops[gv * CastGridNu + gu]);
            return g;
        }

        /// <summary>Facing stone at pier height or under: the two walls across the
        /// pier line, within margin m.</summary>
        static bool CastWall(Vector3 f, float m)
        {
            // A point must be within 4.7 + m of PierU across x, and at or below -12.781656 + m in
            // height.
            if (Mathf.Abs(f.x - PierU) > 4.7f + m) return false;
            if (f.y > -12.781656f + m) return false;
            // Two bands along z, z 30.1 to 31 and SHV1 to 74.1, each widened by m on both sides.
            return (f.z > 30.1f - m && f.z < 31f + m) || (f.z > SHV1 - m && f.z < 74.1f + m);
        }

        /// <summary>
        /// Tallies one tested point. A point that is dry or in a wall counts in _castDry and stops
        /// there. Otherwise it counts in _castUnder when its bottom, p.y - below, is under the
        /// nearby top. The search radius is capped at 2.5, which bounds the cells scanned to about
        /// eleven a side.
        /// </summary>
        static void CastCheck(Vector3 p, float side, float below)
        {
            _castChecked++;
            if (DryAt(p, side) || CastWall(p, side)) { _castDry++; return; }
            if (p.y - below < CastTop(p.x, p.z, Mathf.Min(side, 2.5f))) _castUnder++;
        }

        /// <summary>A twelve-point oval lane, run the other way round when back is set.</summary>
        static SwingDam.Lane CastOval(float cu, float cv, float ru, float rv, float yWorld, bool back)
        {
            var pts = new List<Vector3>(12);
            for (int i = 0; i < 12; i++)
            {
                // Angles step by a twelfth of a turn, and back negates them. At i = 3 the point is
                // (cu, cv + rv), or (cu, cv - rv) when back is set. Every point shares the height
                // Yw(yWorld).
                float a = (back ? -i : i) / 12f * Mathf.PI * 2f;
                pts.Add(new Vector3(cu + Mathf.Cos(a) * ru, Yw(yWorld), cv + Mathf.Sin(a) * rv));
            }
            return MakeLane(pts, null, 8);
        }

        static void CastOpening()
        {
            // The shared away and hush flags reset before the five kinds set up their openings, in
            // this order.
            _castHushHigh = _castAwayFirst = _castAway = false; _castAwayT = -1f;
            CastMantasOpening();
            CastTurtleOpening();
            CastWrasseOpening();
            CastGroupersOpening();
            CastCudaOpening();
        }

        // --------------------------------------------------------- pose machinery
        /// <summary>The shared body script: heading eased toward the swim, bank taken
        /// from the yaw rate, clamped and eased, then the pose and swim written for
        /// fish i of the kind.</summary>
        static void CastPose(Kind k, int i, CastBody b, Vector3 p, Vector3 heading,
            float dt, float turn, float bankK, float swim, float scale = 1f)
        {
            // A near-zero heading keeps the current forward, so a stalled fish holds its facing
            // instead of turning toward an undefined direction.
            if (heading.sqrMagnitude < 1e-8f) heading = b.fwd;
            // On the first call the body snaps to the heading with no bank, so nothing is eased
            // from an unset direction.
            if (!b.has) { b.fwd = heading.normalized; b.bank = 0f; b.has = true; }
            var prev = b.fwd;
            // 1 - exp(-dt·turn) makes the easing independent of frame rate. With turn = 2 and dt =
            // 0.5, the body turns about 63% of the way.
            b.fwd = Vector3.Slerp(b.fwd, heading.normalized,
                                 1f - Mathf.Exp(-dt * turn)).normalized;
            // Yaw rate in degrees per second, from the forward before and after, both flattened to
            // the horizontal. A tiny dt gives 0 instead of dividing by it.
            float yawRate = dt > 1e-4f
                ? Vector3.SignedAngle(new Vector3(prev.x, 0, prev.z),
                                      new Vector3(b.fwd.x, 0, b.fwd.z), Vector3.up) / dt
                : 0f;
            // Bank leans against the yaw rate. At 90°/s with bankK = 2 the target is -18°, and the
            // result is clamped to ±34°.
            float target = Mathf.Clamp(-yawRate * bankK * 0.1f, -34f, 34f);
            b.bank = Mathf.Lerp(b.bank, target, 1f - Mathf.Exp(-dt * 3f));
            b.pos = p;
            k.m[i] = Pose(p, b.fwd, b.bank, scale);
            k.swim[i] = swim;
        }

        /// <summary>Takes a runner over: the first time, the body starts exactly at
        /// the runner's pose.</summary>
        static void CastHold(Runner r, CastBody b)
        {
            // Only the first hold copies the runner's pose. Later holds leave the body where the
            // cast has moved it.
            if (!r.hold)
            {
                b.pos = r.pos;
                // A runner with no usable forward leaves the body's own forward in place.
                b.fwd = r.fwd.sqrMagnitude > 1e-6f ? r.fwd : b.fwd;
                b.bank = r.bank;
                b.has = true;
            }
            r.hold = true;
        }

        /// <summary>Goodbye, without a jump: the runner goes on from where the
        /// cast body already swam to.</summary>
        static void CastRelease(Runner r, CastBody b)
        {
            // The runner resumes from the body's latest pose. started is set true with the
            // handover.
            r.pos = b.pos; r.fwd = b.fwd; r.bank = b.bank; r.hold = false; r.started = true;
        }

        /// <summary>Straight toward the target; where that step would be dry or in a
        /// wall, the fish steps up or to a side instead.</summary>
        static Vector3 CastToward(Vector3 pos, Vector3 target, float speed,
                                  float dt, float clear)
        {
            var d = target - pos;
            float len = d.magnitude, step = speed * dt;
            // Within one step the target itself is returned, so the fish never overshoots. This
            // also avoids dividing by a zero length.
            if (len <= step || len < 1e-4f) return target;
            var q = pos + d / len * step;
            if (DryAt(q, clear) || CastWall(q, clear))
            {
                // Around instead: up, else one side, else the other.
                var flat = Vector3.Cross(Vector3.up, d);
                // Cross with up gives a horizontal sideways step. When the heading is straight up
                // or down that cross is zero, and +x is used instead.
                flat = flat.sqrMagnitude > 1e-6f ? flat.normalized * step : Vector3.right * step;
                // Up is tried first, then one side; the opposite side is the remaining choice.
                q = !DryAt(pos + Vector3.up * step, clear) ? pos + Vector3.up * step
                    : !DryAt(pos + flat, clear) ? pos + flat : pos - flat;
            }
            return q;
        }

        /// <summary>The act's own slow up-and-down, per fish.</summary>
        static float CastSurge(float v) =>
            0.18f * Mathf.Sin(Time.time * 0.83775806f + 0.3f * v);

        // ------------------------------------------------------------- the model
        /// <summary>The shark mesh: a lofted body of twenty-sided rings shaded from
        /// belly to slate, closed by a nose and a tail point, with fins, eyes, gill
        /// slits and a yellow mark on top.</summary>
        static Mesh SharkMesh()
        {
            // Each loft row holds z, the ring's x radius, its half-height and its centre height.
            var L = SwingShark.Loft;
            var slate = SwingShark.SlateColour;
            var belly = SwingShark.BellyColour;
            var ink = SwingShark.InkColour;
            var v = new List<Vector3>(1024);
            var c = new List<Color>(1024);
            var t = new List<int>(2048);
            // Loft rings, fins and boxes all subtract mid along z.
            const float mid = GiantMidZ;
            // A fin is a single coloured triangle.
            void Fin(Vector3 a, Vector3 b, Vector3 c2, Color col)
            {
                // Each fin gets three vertices of its own, so its flat colour doesn't blend into
                // the body's.
                int i = v.Count;
                v.Add(a - Vector3.forward * mid); v.Add(b - Vector3.forward * mid);
                v.Add(c2 - Vector3.forward * mid);
                c.Add(col); c.Add(col); c.Add(col);
                t.Add(i); t.Add(i + 1); t.Add(i + 2);
            }
            // A small block (an eye, a gill slit) as flat-shaded faces.
            void Box(Vector3 ctr, Vector3 h, Color col)
            {
                var hh = h * 0.5f;
                var axes = new[] { Vector3.right, -Vector3.right, Vector3.up, -Vector3.up,
                                   Vector3.forward, -Vector3.forward };
                foreach (var ax in axes)
                {
                    // The in-face axis u must not be parallel to the face normal, so up faces and
                    // down faces use right instead of up.
                    var u = Mathf.Abs(ax.y) > 0.5f ? Vector3.right : Vector3.up;
                    var w = Vector3.Cross(ax, u);
                    var o = ctr + Vector3.Scale(ax, hh) - Vector3.forward * mid;
                    var eu = Vector3.Scale(u, hh); var ev = Vector3.Scale(w, hh);
                    int i = v.Count;
                    v.Add(o - eu - ev); v.Add(o + eu - ev); v.Add(o + eu + ev); v.Add(o - eu + ev);
                    for (int k = 0; k < 4; k++) c.Add(col);
                    // Two triangles per face make each box 24 vertices and 36 indices.
                    t.Add(i); t.Add(i + 1); t.Add(i + 2); t.Add(i); t.Add(i + 2); t.Add(i + 3);
                }
            }
            int nr = L.GetLength(0);
            // ring keeps each loft vertex's index, so the strips and end fans can join rings by
            // row and column.
            var ring = new int[nr, 20];
            for (int i = 0; i < nr; i++)
                for (int j = 0; j < 20; j++)
                {
                    float ang = j / 20f * Mathf.PI * 2f;
                    float z = L[i, 0], pr = L[i, 1], sy = L[i, 2], cy = L[i, 3];
                    // Each ring is an ellipse, x radius pr and y half-height sy, centred at height
                    // cy.
                    v.Add(new Vector3(Mathf.Cos(ang) * pr, cy + Mathf.Sin(ang) * sy, z - mid));
                    // Belly along the underside, slate on top, split by a low
                    // wavering seam.
                    float seam = -0.20f + 0.1f * Mathf.Sin(z * 2.3f);
                    // sin(ang) is +1 on top and -1 underneath. Subtracting the seam's height
                    // shifts where the colour split falls.
                    float row = Mathf.Sin(ang) - seam;
                    // The colour blends over ±0.12 around the seam. At z = 0 the seam is -0.2, so
                    // a side vertex (ang = 0) has row 0.2 and is pure slate. A vertex with sin =
                    // -0.3 has row -0.1, giving about 0.08, mostly belly.
                    c.Add(Color.Lerp(belly, slate, Mathf.SmoothStep(0, 1, (row + 0.12f) / 0.24f)));
                    ring[i, j] = v.Count - 1;
                }
            for (int i = 0; i + 1 < nr; i++)
                for (int j = 0; j < 20; j++)
                {
                    // Wraps column 19 back to 0 to close each ring. Each quad between rings i and
                    // i+1 is split into two triangles.
                    int q = (j + 1) % 20;
                    t.Add(ring[i, j]); t.Add(ring[i, q]); t.Add(ring[i + 1, q]);
                    t.Add(ring[i, j]); t.Add(ring[i + 1, q]); t.Add(ring[i + 1, j]);
                }
            // Nose cone and tail tip.
            int noseV = v.Count; v.Add(new Vector3(0, -0.05f, 3.58f)); c.Add(slate);
            int tailV = v.Count; v.Add(new Vector3(0, 0, -2.72f)); c.Add(slate);
            for (int j = 0; j < 20; j++)
            {
                // The nose and tail fans list ring vertices in opposite order, since they close
                // opposite ends of the body.
                t.Add(noseV); t.Add(ring[0, (j + 1) % 20]); t.Add(ring[0, j]);
                t.Add(tailV); t.Add(ring[nr - 1, j]); t.Add(ring[nr - 1, (j + 1) % 20]);
            }
            // The dorsal, the two pectorals, the two tail lobes and the pale belly fin.
            Fin(new Vector3(0, 0.72f, 0.95f), new Vector3(0, RiverScale, -0.25f), new Vector3(0, 1.75f, -0.4f), slate);
            foreach (float side in new[] { -1f, 1f })
            {
                Fin(new Vector3(side * LightBeamEnd, -0.32f, YColRank), new Vector3(side * 0.66f, -0.36f, FinSink), new Vector3(side * YStartLat, -0.8f, 0.15f), Color.Lerp(slate, belly, 0.25f));
            }
            Fin(new Vector3(0, 0.1f, -2.85f), new Vector3(0, -0.05f, -2.65f), new Vector3(0, YColRank, -3.85f), slate);
            Fin(new Vector3(0, -0.05f, -2.85f), new Vector3(0, 0.05f, -2.7f), new Vector3(0, -0.95f, -3.55f), slate);
            Fin(new Vector3(0, -0.62f, -1.2f), new Vector3(0, -0.52f, -1.7f), new Vector3(0, -0.95f, -1.85f), belly);
            // The eyes and five gill slits on each side, then a yellow mark on top.
            foreach (float side in new[] { -1f, 1f })
            {
                Box(new Vector3(side * 0.47f, 0.10f, +2.35f), new Vector3(0.06f, 0.09f, 0.09f), ink);
                // Five slits on each side, 0.12 apart along z, from 1.62 back to 1.14.
                for (int i = 0; i < 5; i++)
                    Box(new Vector3(side * 0.79f, -0.02f, 1.62f - i * 0.12f), new Vector3(0.03f, 0.46f, 0.025f), ink);
            }
            Box(new Vector3(0, 1.28f, mid), new Vector3(0.05f, 0.18f, 0.14f), new Color(0.98f, 0.82f, 0.10f));
            var mesh = new Mesh { name = "DamFishShark" };
            mesh.SetVertices(v); mesh.SetColors(c); mesh.SetTriangles(t, 0);
            // Every uv is (0.5, 0.5); the shark's colour comes from the vertex colours.
            var uv = new Vector2[v.Count]; for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(0.5f, 0.5f);
            mesh.uv = uv;
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            // Bounds.Expand adds to the size, so 1.5 gives 0.75 of margin on every side beyond the
            // built shape.
            var bb = mesh.bounds; bb.Expand(1.5f); mesh.bounds = bb;
            return mesh;
        }
        /// <summary>The bait fish: slate back, pale belly and white chin, dark bars on
        /// the back, a side stripe and the eye.</summary>
        static Texture2D BaitSkin()
        {
            return Paint(128, 64, (u, v) =>
            {
                // The top-right corner is a flat colour patch outside the pattern.
                if (u > 0.95f && v > 0.95f) return new Color(LightBeamEnd, 0.68f, 0.72f);
                var slate = new Color(0.08f, 0.26f, 0.30f);
                var belly = new Color(0.80f, 0.84f, 0.88f);
                var chin = new Color(0.95f, 0.96f, 0.97f);
                // Above u = 0.68 belly fades to slate by 0.76. Below that, chin fades to belly
                // between 0.30 and 0.45.
                var c = u > 0.68f ? Color.Lerp(belly, slate, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.68f, 0.76f, u)))
                                  : Color.Lerp(chin, belly, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.30f, 0.45f, u)));
                // Wavy dark bars across the back.
                if (u > RiverScale && Mathf.Sin(v * 60f + Mathf.Sin(u * 30f) * 2f) > 0.55f)
                    c *= 0.55f;
                // The stripe down the side, and the dark pupil in the pale eye
                // near the nose.
                if (Mathf.Abs(u - 0.66f) < LightFloorLift && v > 0.12f && v < 0.85f)
                    c = Color.Lerp(c, new Color(0.30f, 0.6f, LightBeamEnd), 0.6f);
                // The eye is a dark pupil of radius 0.02 inside a pale ring reaching 0.035.
                float D = Vector2.Distance(new Vector2(u, v), new Vector2(LightBeamEnd, PitHeight));
                if (D < 0.035f) c = D < 0.02f ? new Color(0.02f, 0.02f, 0.03f)
                                              : new Color(0.85f, 0.85f, 0.75f);
                return c;
            }, false, false);
        }

        /// <summary>The grouper: mottled brown with pale blotches, lighter toward
        /// u = 0, and a black eye in an amber ring.</summary>
        static Texture2D GrouperSkin()
        {
            return Paint(128, 64, (u, v) =>
            {
                // Like the bait skin, the top-right corner is a flat patch.
                if (u > 0.95f && v > 0.95f) return new Color(0.20f, 0.18f, 0.13f);
                // Two tones of brown, with pale blotches.
                float n = SmoothNoise(u * 9f, v * 14f);
                var c = Color.Lerp(new Color(0.24f, 0.21f, 0.14f), new Color(0.42f, 0.38f, 0.27f), n);
                if (SmoothNoise(u * 22f + 4f, v * 30f) > 0.72f) c = Color.Lerp(c, new Color(0.62f, 0.58f, 0.45f), 0.6f);
                // Paler toward u = 0.
                c = Color.Lerp(c, new Color(0.52f, 0.47f, 0.36f), Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.30f, 0.08f, u)) * 0.7f);
                // The eye: a black pupil in an amber ring.
                float D = Vector2.Distance(new Vector2(u, v), new Vector2(0.64f, 0.10f));
                if (D < 0.03f) c = D < 0.016f ? new Color(0.02f, 0.02f, 0.02f) : new Color(FinSink, 0.55f, 0.20f);
                return c;
            }, false, false);
        }

        /// <summary>The manta: a near-black top with pale slanted marks either side of
        /// the middle, mottled all over.</summary>
        static Texture2D MantaSkin()
        {
            return Paint(128, 128, (u, v) =>
            {
                if (u > 0.97f && v > 0.97f) return new Color(0.92f, 0.93f, 0.92f);
                var cTop = new Color(0.08f, 0.09f, 0.11f);
                // The marks are measured from the middle column, so they mirror on both halves.
                float cx = Mathf.Abs(u - 0.5f);
                // A mark lies within 0.09 of the line v = 0.55 + (cx - 0.08)·0.7. At cx = 0.2 that
                // line sits at v ≈ 0.634.
                if (v > 0.55f && v < 0.85f && cx > 0.08f && cx < 0.30f
                    && Mathf.Abs(v - 0.55f - (cx - 0.08f) * 0.7f) < 0.09f)
                    cTop = Color.Lerp(cTop, new Color(0.62f, 0.64f, 0.66f), 0.8f);
                // Irregular mottling.
                cTop *= 0.9f + 0.2f * SmoothNoise(u * 18f, v * 18f);
                return cTop;
            }, false, false);
        }
        /// <summary>The stingray: mottled sandy brown with scattered blue spots.</summary>
        static Texture2D StingraySkin()
        {
            return Paint(64, 64, (u, v) =>
            {
                if (u > 0.97f && v > 0.97f) return new Color(0.90f, 0.88f, 0.84f);
                var c = Color.Lerp(new Color(0.42f, 0.37f, 0.28f), new Color(0.60f, 0.53f, 0.40f), SmoothNoise(u * 7f, v * 7f));
                // Where the fine noise peaks above 0.74, the spot colour replaces the base
                // outright.
                if (SmoothNoise(u * 26f, v * 26f) > 0.74f) c = new Color(0.20f, 0.32f, 0.50f);
                return c;
            }, false, false);
        }
        static void StepSea(Vector3 eye, Vector3 me, float dt)
        {
            // With SeaOriginal set, the other step takes the whole frame, and nothing below runs.
            if (SeaOriginal) { StepSeaOld(eye, me, dt); return; }
            if (SeaPlain) StepSeaPlain();
            SeaWhere(me);
            if (_sea == null) return;
            StepShudder(dt);
            // The sea shows while either the eye or the player is below. It toggles only on a
            // change, so SetActive and the log run once per switch.
            bool show = Below(eye) || Below(me);
            if (show != _seaOn)
            {
                _seaOn = show;
                _sea.gameObject.SetActive(show);
                Debug.Log($"[SWING] dam · the sea hall's sea {(show ? "drawn (he is below)" : "put away")}");
                // What the player can hear only surfaces while the sea does.
                if (!show) { SeaLastSound(dt); _perfT = 0f; _perfFrames = 0; _seaMeHas = false; }
            }
            if (!show) return;
            // An exception is logged only the first time. Any exception skips the rest of that
            // frame's steps, so a failing step doesn't flood the log every frame.
            try
            {
                SeaWarmDraw();
                SeaShowValues(eye, me, dt);
                SeaFlashStep(dt);
                SeaGlobals(eye);
                StepLife(me, dt);
                SeaModuleSteps(dt);
                if (_mako != null)
                {
                    // Dividing by 0.18, CastSurge's amplitude, gives the surge as a -1 to 1
                    // fraction. That bobs the mako by up to 0.25.
                    float f = SeaSurgeM / 0.18f;
                    float sway = Mathf.Sin(_seaT * 0.83775806f + 1.1f);
                    _mako.localPosition = new Vector3(45f + Mathf.Sin(_seaT * 0.13f) * 0.4f,
                        -6.9326625f + 0.25f * f,
                        61f + Mathf.Sin(_seaT * 0.09f) * 0.6f);
                    // The yaw of -90° turns the model; the second rotation adds a pitch sway of up
                    // to 1.5°.
                    _mako.localRotation = Quaternion.Euler(0, -90f, 0) *
                        Quaternion.Euler(1.5f * sway, 0, 0);
                }
                DrawLife();
                if (SeaHybrid) HybridFrame(me, dt);
                SeaGlobalsTape();
                GiantReplay();
                SeaPerf();
            }
            catch (System.Exception e)
            {
                if (!_seaStepSaid) { _seaStepSaid = true; Debug.LogException(e); }
            }
        }

        static void SeaGlobalsTape()
        {
            // During replay the taped values are pushed back to the shaders. If none are taped for
            // this frame, the globals are left as they are.
            if (SwingReplay.Replaying)
            {
                if (!SwingReplay.DrawnVectorsAt("sea.globals", _seaG)) return;
                Shader.SetGlobalFloat("_SeaFlash", _seaG[0].x);
                Shader.SetGlobalFloat("_SeaHush", _seaG[0].y);
                Shader.SetGlobalFloat("_SeaCausticStrength", _seaG[0].z);
                Shader.SetGlobalVector("_SeaSurge", _seaG[1]);
                return;
            }
            // Slot 0 packs flash, hush and caustic strength in x, y and z; slot 1 is the surge
            // vector. The replay branch reads them back in the same order.
            _seaG[0] = new Vector4(Shader.GetGlobalFloat("_SeaFlash"),
                Shader.GetGlobalFloat("_SeaHush"),
                Shader.GetGlobalFloat("_SeaCausticStrength"), 0f);
            _seaG[1] = Shader.GetGlobalVector("_SeaSurge");
            SwingReplay.DrawnVectors("sea.globals", _seaG);
        }

        /// <summary>Under the surface, in one of the zones that hold the dam's water.</summary>
        static bool Below(Vector3 p)
        {
            var z = ZoneOf(p);
            return (z == "piertunnel" || z == "pierlift" || z == "seahall"
                        || z == "seatube" || z == "yardlift")
                   && Loc(p).y < -0.8816568f; // the water surface
        }

        static void Draw(Kind k)
        {
            if (k == null || k.mesh == null || k.mat == null) return;
            var cam = Camera.main;
            if (cam == null) return;
            // First draw: the swim beat comes from the fish shaders' speed, and any
            // other shader marks the kind as not swinging.
            if (k.beat < 0f && k.beat > -1.5f && k.mat != null)
            {
                var shn = k.mat.shader != null ? k.mat.shader.name : "";
                k.beat = shn == "Swing/SeaFish" || shn == "Swing/SeaOldFish"
                    ? (k.mat.HasProperty("_Speed") ? k.mat.GetFloat("_Speed") : 1f) : -2f;
            }
            bool swings = k.beat > 0f && k.phase != null && k.swim != null;
            // stroke starts as a copy of phase and is re-copied whenever phase changes length.
            if (swings && (k.stroke == null || k.stroke.Length != k.phase.Length))
                k.stroke = (float[])k.phase.Clone();
            // Strokes advance at most once per frame and are frozen during replay, where the taped
            // phases are used instead.
            if (swings && !SwingReplay.Replaying && k.beatFrame != Time.frameCount)
            {
                k.beatFrame = Time.frameCount;
                float dt = Time.deltaTime * 6.2832f * k.beat;
                int n = Mathf.Min(k.count, Mathf.Min(k.stroke.Length, k.swim.Length));
                for (int i = 0; i < n; i++)
                    k.stroke[i] = Mathf.Repeat(k.stroke[i] + dt * (0.35f + 0.65f * k.swim[i]), 6.2832f);
            }
            var mats = k.m; var ph = swings ? k.stroke : k.phase; var sw = k.swim; var cnt = k.count;
            if (SwingReplay.Replaying)
            {
                // Taped phases and swims replace the live ones only when their lengths match.
                if (SwingReplay.DrawnAt(k, out var ms, out var p2, out var s2, out int c2,
                    swings ? 6.2832f : 0f, 0f))
                {
                    mats = ms; cnt = c2;
                    if (p2 != null && ph != null && p2.Length == ph.Length) ph = p2;
                    if (s2 != null && sw != null && s2.Length == sw.Length) sw = s2;
                }
            }
            else SwingReplay.Drawn(k, k.m, ph, k.swim, k.count);
            // The instanced path sends the whole phase and swim arrays at once; the fallback sets
            // them fish by fish.
            if (SystemInfo.supportsInstancing)
            {
                k.props.SetFloatArray("_Phase", ph);
                k.props.SetFloatArray("_Swim", sw);
                Graphics.DrawMeshInstanced(k.mesh, 0, k.mat, mats, cnt, k.props,
                    ShadowCastingMode.Off, false, 0, cam, LightProbeUsage.Off);
            }
            else
            {
                for (int i = 0; i < cnt; i++)
                {
                    k.props.SetFloat("_Phase", ph[i]); k.props.SetFloat("_Swim", sw[i]);
                    Graphics.DrawMesh(k.mesh, mats[i], k.mat, 0, cam, 0, k.props, false, false, false);
                }
            }
        }

        static Matrix4x4 Pose(Vector3 p, Vector3 fwd, float bank = 0, float scale = 1f)
        {
            // A zero forward falls back to +z so LookRotation gets a usable direction.
            if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.forward;
            // The bank is a roll about the fish's own forward. _rot is applied last, outside the
            // look rotation.
            var r = _rot * Quaternion.LookRotation(fwd.normalized, Vector3.up)
                    * Quaternion.Euler(0f, 0f, bank);
            return Matrix4x4.TRS(W(p), r, Vector3.one * scale);
        }
    }
}
