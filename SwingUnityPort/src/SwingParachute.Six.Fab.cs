/*
 * Runs style 6's canopy as a cloth of point-mass nodes, draws it each frame and feeds the
 * parachute's other code. Fabric6Step runs once per fixed step and works in order: it sets cell
 * pressures from the airflow, updates surface normals, takes a Verlet step, solves links and
 * tethers, then pushes nodes out of colliders. The step fills the shared Fab arrays (x/y/z
 * current, px/py/pz previous, sx/sy/sz pre-step snapshot). Fabric6Draw and FabricPoint6 read those
 * arrays and blend between snapshot and current positions for smooth drawing. The same blended
 * positions are packed into a Vector4 tape for replay recording and playback, and BuildFabMesh
 * creates the mesh and the vertex-to-node map that drawing relies on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Style 6's fabric canopy: the cloth step, drawing, replay tape and mesh build.
    /// </summary>
    public sealed partial class SwingParachute
    {
        /// <summary>
        /// Takes one fixed step of the cloth. It tears the cloth down whenever detail is 0 or the
        /// canopy is not deployed, and rebuilds it when the detail level changes.
        /// </summary>
        private void Fabric6Step(float dt)
        {
            // Detail picks the cloth resolution, from 0 to 3. Zero turns the fabric off.
            int detail = Mathf.Clamp(Mathf.RoundToInt(SixFabDetail), 0, 3);
            if (detail == 0 || _canopy == null || _phase != Phase.Canopy)
            {
                Fabric6End();
                return;
            }
            // A cloth built at another detail has arrays of a different size, so it is ended and
            // MakeFab builds a fresh one below.
            if (_x6Fab != null && _x6Fab.detail != detail)
            {
                Fabric6End();
            }
            if (_x6Fab == null)
            {
                _x6Fab = MakeFab(detail);
            }
            Fab fab = _x6Fab;
            _fabWatch.Restart();
            int count = fab.n;
            int chord = fab.nc;
            int span = fab.ns;
            int segs = fab.segs;
            float[] x = fab.x;
            float[] y = fab.y;
            float[] z = fab.z;
            float[] px = fab.px;
            float[] py = fab.py;
            float[] pz = fab.pz;
            float scale = SpanScale6;
            float porosity = Mathf.Clamp01(SixFabPorosity);
            float stiff = Mathf.Clamp(SixFabStiff, 0.2f, 3f);
            float feed = Mathf.Clamp01(SixFabFeed);
            Quaternion heading = Quaternion.Euler(0f, _yaw, 0f);
            Quaternion attitude = heading * Quaternion.Euler(-_x6Cp, 0f, -_x6Roll);
            Quaternion toLocal = Quaternion.Inverse(attitude);
            // Relative wind is the negated canopy velocity (forward speed _x6U, vertical speed
            // _x6W), turned into the canopy's own frame so it can be compared with node positions
            // directly.
            Vector3 wind = toLocal * -(heading * Vector3.forward * _x6U + Vector3.up * _x6W);
            float airspeed = wind.magnitude;
            // Dynamic pressure q = ½ρV². At 10 m/s with ρ = 1.2 this gives 60. Every normal push
            // below is scaled by it.
            float dynPressure = 0.5f * Rho6(Mathf.Max(FabFs, SwingSpace.AirScale), _pos) * airspeed * airspeed;
            // Below 0.1 m/s the direction of the wind is noise, so a fixed forward flow is used
            // instead.
            Vector3 flow = airspeed > 0.1f ? -wind / airspeed : Vector3.forward;
            float alpha = Mathf.Clamp(_x6A * Mathf.Deg2Rad, -0.2f, 0.6f);
            // Pressure coefficients for the top and bottom skin. Both grow with angle of attack,
            // which is clamped to -0.2..0.6 rad.
            float cpTop = -(0.3f + SwCFlare * alpha);
            float cpBottom = 0.15f + Swing4Damp * alpha;
            // This is the steady state of the pressure update below when ram is 1. Setting dp/dt =
            // 0 gives p = FabCpRam / (1 + 2.5·porosity·0.35), and the value later normalises the
            // left and right fill.
            fab.pFull = FabCpRam / (1f + porosity * 2.5f * 0.35f);
            // The fold line sits on the folded side (_x6Side), in cell units across the ±4.5 wide
            // canopy. It moves toward the centre as _x6Fold grows.
            float foldEdge = _x6Side * 9f * 0.5f * (1f - SixE * _x6Fold);

            // Cell ram pressure from how squarely each mouth faces the flow.
            for (int cell = 0; cell < 9; cell++)
            {
                // Picks the mid-span column of this cell, comparing the leading chord node on the
                // bottom skin with the node halfway back.
                int mid = cell * segs + segs / 2;
                int lower = FI(fab, 0, mid, 0);
                int inner = FI(fab, 0, mid, chord / 2);
                Vector3 mouth = new Vector3(x[lower] - x[inner], y[lower] - y[inner] - 0.825f, z[lower] - z[inner]);
                float facing = mouth.sqrMagnitude > 1e-6f ? Vector3.Dot(flow, mouth.normalized) : 0f;
                // Ram is 0 until the mouth faces the flow with a dot product above 0.35, and rises
                // to full at 0.85. A collapse (_x6Coll) cuts it, except for the share kept open by
                // feed.
                float ram = Smooth01((facing - 0.35f) / 0.5f) * (1f - _x6Coll * (1f - feed));
                // Cell centres map to -4..4. Cell 0 gives (0.5/9 - 0.5)·9 = -4 and cell 8 gives
                // +4. The same scale is used for foldEdge.
                float across = ((cell + 0.5f) / 9f - 0.5f) * 9f;
                if (_x6Fold > 0f && _x6Side * across > _x6Side * foldEdge)
                {
                    ram *= 1f - _x6Fold * (1f - feed);
                }
                // Explicit Euler step. Pressure relaxes toward FabCpRam·ram with a 0.35 s time
                // constant and leaks through porosity at 2.5·porosity per second. It is clamped so
                // it never goes negative.
                fab.p[cell] = Mathf.Max(0f, fab.p[cell] + ((FabCpRam * ram - fab.p[cell]) / 0.35f - porosity * 2.5f * fab.p[cell]) * dt);
            }

            // Surface normals, kept facing the way they faced last step.
            for (int skin = 0; skin < 2; skin++)
            {
                for (int s = 0; s < span; s++)
                {
                    for (int c = 0; c < chord; c++)
                    {
                        // The normal is the cross product of central differences across span and
                        // chord. At the edges the indices are clamped, which gives one-sided
                        // differences there.
                        int k = FI(fab, skin, s, c);
                        int s0 = FI(fab, skin, Mathf.Max(0, s - 1), c);
                        int s1 = FI(fab, skin, Mathf.Min(span - 1, s + 1), c);
                        int c0 = FI(fab, skin, s, Mathf.Max(0, c - 1));
                        int c1 = FI(fab, skin, s, Mathf.Min(chord - 1, c + 1));
                        float ax = x[s1] - x[s0];
                        float ay = y[s1] - y[s0];
                        float az = z[s1] - z[s0];
                        float bx = x[c1] - x[c0];
                        float by = y[c1] - y[c0];
                        float bz = z[c1] - z[c0];
                        float nx = ay * bz - az * by;
                        float ny = az * bx - ax * bz;
                        float nz = ax * by - ay * bx;
                        float len = Mathf.Sqrt(nx * nx + ny * ny + nz * nz);
                        // A degenerate cross product, such as from collapsed neighbours, leaves
                        // last step's normal in place.
                        if (len < 1e-6f)
                        {
                            continue;
                        }
                        // The sign is flipped to agree with the stored normal, so a crumpled patch
                        // cannot turn its pressure push inside out from one step to the next.
                        if (nx * fab.nx[k] + ny * fab.ny[k] + nz * fab.nz[k] < 0f)
                        {
                            len = -len;
                        }
                        fab.nx[k] = nx / len;
                        fab.ny[k] = ny / len;
                        fab.nz[k] = nz / len;
                    }
                }
            }

            Vector3 gravity = toLocal * Vector3.down * (9.81f * SwingSpace.GravityScale * FabFs);
            // keep damps all velocity by e^-dt. normalDamp also removes part of the velocity along
            // the normal, and does so faster as porosity grows, so the fabric flaps less than it
            // slides.
            float keep = Mathf.Exp(-dt);
            float normalDamp = 1f - Mathf.Exp(-dt * (2f + 12f * porosity));
            float dt2 = dt * dt;
            float perMass = FabFs / fab.kg;
            // Positions are snapshotted before integration. Drawing blends from these to the
            // result between fixed steps.
            Array.Copy(x, fab.sx, count);
            Array.Copy(y, fab.sy, count);
            Array.Copy(z, fab.sz, count);

            // Verlet integration with pressure along the normal.
            for (int k = 0; k < count; k++)
            {
                // In Verlet form the velocity is implicit, the difference between current and
                // previous position.
                float vx = x[k] - px[k];
                float vy = y[k] - py[k];
                float vz = z[k] - pz[k];
                float vn = vx * fab.nx[k] + vy * fab.ny[k] + vz * fab.nz[k];
                vx = (vx - fab.nx[k] * vn * normalDamp) * keep;
                vy = (vy - fab.ny[k] * vn * normalDamp) * keep;
                vz = (vz - fab.nz[k] * vn * normalDamp) * keep;
                // The index within its skin, divided by chord and then segs, gives the node's
                // cell. Min(8) keeps the result inside the nine pressure cells.
                int cell = Mathf.Min(8, k % fab.nSkin / chord / segs);
                // The net pressure coefficient is the cell's internal pressure minus the outside
                // coefficient for this skin. It is turned into acceleration along the normal using
                // the node's area and 1/kg.
                float push = (fab.p[cell] - (fab.top[k] ? cpTop : cpBottom)) * dynPressure * fab.area[k] * perMass;
                float dx = (gravity.x + fab.nx[k] * push) * dt2;
                float dy = (gravity.y + fab.ny[k] * push) * dt2;
                float dz = (gravity.z + fab.nz[k] * push) * dt2;
                float step = Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
                // Force displacement is capped at 0.06 per step. With a push of 2.4 the step is
                // scaled by 0.025, so one violent step cannot tear the mesh.
                if (step > 0.06f)
                {
                    float shrink = 0.06f / step;
                    dx *= shrink;
                    dy *= shrink;
                    dz *= shrink;
                }
                px[k] = x[k];
                py[k] = y[k];
                pz[k] = z[k];
                x[k] += vx + dx;
                y[k] += vy + dy;
                z[k] += vz + dz;
            }

            // Toggle input brakes one side. A negative toggle pulls the left brake, a positive one
            // the right, and symmetric brakes pull both. Each result is limited to 0..1.
            float brakeL = Mathf.Clamp01(Mathf.Max(_brakes, -_toggle));
            float brakeR = Mathf.Clamp01(Mathf.Max(_brakes, _toggle));
            // Anchor points are given in scaled metres and divided by scale, so they live in the
            // cloth's unscaled local units. Brake input lowers the hands and moves them along z.
            Vector3 riserL = new Vector3(-0.2f, -5.65f, 0f) / scale;
            Vector3 riserR = new Vector3(0.2f, -5.65f, 0f) / scale;
            Vector3 handL = new Vector3(-0.25f, -5.85f - SixPcCdA * brakeL, 0.06f + SixHead * brakeL) / scale;
            Vector3 handR = new Vector3(0.25f, -5.85f - SixPcCdA * brakeR, 0.06f + SixHead * brakeR) / scale;
            if (_style >= 7)
            {
                Bones7Step(fab, dt, attitude, scale, riserL, riserR, brakeL, brakeR);
            }

            // Link constraints, then lines and brake tethers.
            int iterations = fab.detail >= 3 ? 4 : 3;
            // Links are solved in several Gauss-Seidel passes, 4 at detail 3 and 3 otherwise.
            // Lines and brake tethers are re-applied inside every pass, so they win at the end.
            int links = fab.ca.Length;
            int[] linkA = fab.ca;
            int[] linkB = fab.cb;
            float[] rest = fab.cr;
            float[] linkK = fab.ck;
            bool[] tether = fab.ct;
            for (int it = 0; it < iterations; it++)
            {
                for (int l = 0; l < links; l++)
                {
                    int a = linkA[l];
                    int b = linkB[l];
                    float ex = x[b] - x[a];
                    float ey = y[b] - y[a];
                    float ez = z[b] - z[a];
                    float len = Mathf.Sqrt(ex * ex + ey * ey + ez * ez);
                    float restLen = rest[l];
                    // Tether links act only when stretched, like ropes. Slack tethers and
                    // zero-length links are skipped.
                    if (len < 1e-6f || (tether[l] && len <= restLen))
                    {
                        continue;
                    }
                    // Compressed links correct at 30% strength, so fabric can bunch more easily
                    // than it stretches.
                    float k = Mathf.Min(1f, linkK[l] * stiff);
                    if (len < restLen)
                    {
                        k *= 0.3f;
                    }
                    // Each end moves half the error, so equal masses are assumed. For length 1.2,
                    // rest 1.0 and k = 1, corr is 0.083 and each end moves 0.1, which is exactly
                    // rest.
                    float corr = (len - restLen) / len * 0.5f * k;
                    x[a] += ex * corr;
                    y[a] += ey * corr;
                    z[a] += ez * corr;
                    x[b] -= ex * corr;
                    y[b] -= ey * corr;
                    z[b] -= ez * corr;
                }
                // Each line holds its canopy node within ll[r] of the left or right riser, chosen
                // by the sign of ls[r].
                for (int r = 0; r < fab.la.Length; r++)
                {
                    TetherF(fab, fab.la[r], fab.ls[r] < 0 ? riserL : riserR, fab.ll[r]);
                }
                TetherF(fab, fab.ba[0], handL, fab.bl[0]);
                TetherF(fab, fab.ba[1], handR, fab.bl[1]);
                if (_style >= 7)
                {
                    Attach7(fab);
                }
            }
            if (_style >= 7)
            {
                Shape7(fab);
            }

            // Push nodes out of nearby solid colliders and off the ground.
            int hits = Physics.OverlapSphereNonAlloc(_x6C, 6.75f * scale, _near6, Env, QueryTriggerInteraction.Ignore);
            // Collision work is skipped unless some collider lies within 6.75·scale of the canopy
            // centre, or the centre is within ThermalCore·scale of the ground.
            float ground = Ground(_x6C + Vector3.up);
            bool near = hits > 0 || _x6C.y - ground < ThermalCore * scale;
            for (int k = 0; k < count && near; k++)
            {
                // The node goes to world space: canopy centre plus attitude times its local
                // position times scale.
                Vector3 world = _x6C + attitude * (new Vector3(x[k], y[k], z[k]) * scale);
                Vector3 before = world;
                for (int h = 0; h < hits; h++)
                {
                    Collider col = _near6[h];
                    if (col == null)
                    {
                        continue;
                    }
                    // Boxes are resolved by hand. The point goes into the box's local space, and
                    // the code tests whether it is inside on all three axes.
                    if (col is BoxCollider box)
                    {
                        Transform bt = box.transform;
                        Vector3 half = box.size * 0.5f;
                        Vector3 center = box.center;
                        Vector3 local = bt.InverseTransformPoint(world) - center;
                        Vector3 lossy = bt.lossyScale;
                        float inX = half.x - Mathf.Abs(local.x);
                        float inY = half.y - Mathf.Abs(local.y);
                        float inZ = half.z - Mathf.Abs(local.z);
                        if (inX <= 0f || inY <= 0f || inZ <= 0f)
                        {
                            continue;
                        }
                        // Depths are converted to world units with lossyScale, so the shallowest
                        // exit is judged in metres and not in the box's local units.
                        float depthX = inX * Mathf.Abs(lossy.x);
                        float depthY = inY * Mathf.Abs(lossy.y);
                        float depthZ = inZ * Mathf.Abs(lossy.z);
                        if (depthX <= depthY && depthX <= depthZ)
                        {
                            // The point is snapped to just past the face on that axis. The 0.06 m
                            // world margin is turned into local units by dividing by the axis
                            // scale.
                            local.x = Mathf.Sign(local.x) * half.x * 1.001f + Mathf.Sign(local.x) * 0.06f / Mathf.Max(0.001f, Mathf.Abs(lossy.x));
                        }
                        else if (depthY <= depthZ)
                        {
                            local.y = Mathf.Sign(local.y) * half.y * 1.001f + Mathf.Sign(local.y) * 0.06f / Mathf.Max(0.001f, Mathf.Abs(lossy.y));
                        }
                        else
                        {
                            local.z = Mathf.Sign(local.z) * half.z * 1.001f + Mathf.Sign(local.z) * 0.06f / Mathf.Max(0.001f, Mathf.Abs(lossy.z));
                        }
                        world = bt.TransformPoint(local + center);
                    }
                    else
                    {
                        // Besides boxes, only spheres, capsules and convex meshes are handled,
                        // which are the shapes Collider.ClosestPoint supports.
                        if (!(col is SphereCollider) && !(col is CapsuleCollider) && !(col is MeshCollider mc && mc.convex))
                        {
                            continue;
                        }
                        Vector3 closest = col.ClosestPoint(world);
                        Vector3 off = world - closest;
                        float dist = off.magnitude;
                        if (dist >= 0.06f)
                        {
                            continue;
                        }
                        // A node inside the collider has ClosestPoint return the node itself, with
                        // dist near 0. In that case it is pushed out along the line from the
                        // bounds centre.
                        world = closest + (dist > 1e-5f ? off / dist : (world - col.bounds.center).normalized) * 0.06f;
                    }
                }
                if (world.y < ground + 0.06f)
                {
                    world.y = ground + 0.06f;
                }
                // Nodes that did not move keep their Verlet state untouched.
                if ((world - before).sqrMagnitude < 1e-8f)
                {
                    continue;
                }
                Vector3 back = toLocal * (world - _x6C) / scale;
                x[k] = back.x;
                y[k] = back.y;
                z[k] = back.z;
                // Moving the previous position toward the new one by SixE removes that fraction of
                // the node's velocity. This acts as contact friction.
                px[k] = Mathf.Lerp(px[k], x[k], SixE);
                py[k] = Mathf.Lerp(py[k], y[k], SixE);
                pz[k] = Mathf.Lerp(pz[k], z[k], SixE);
                int cell = Mathf.Min(8, k % fab.nSkin / chord / segs);
                // Each touching node bleeds 0.04 off its cell's pressure, so contact deflates the
                // cells involved.
                fab.p[cell] = Mathf.Max(0f, fab.p[cell] - 0.04f);
            }

            float left = 0f;
            float right = 0f;
            for (int cell = 0; cell < 9; cell++)
            {
                // Cells 0–3 count toward the left, cells 5–8 toward the right, and the centre cell
                // is split evenly. Each side's shares sum to 4.5.
                float share = cell < 4 ? 1f : cell == 4 ? 0.5f : 0f;
                left += fab.p[cell] * share;
                right += fab.p[cell] * (1f - share);
            }
            // A fully pressurised side sums to 4.5·pFull, so fill comes out near 1 when all its
            // cells are at steady ram.
            float full = 4.5f * Mathf.Max(FabFs, fab.pFull);
            _x6FabL = Mathf.Clamp01(left / full);
            _x6FabR = Mathf.Clamp01(right / full);
            // The projected top-skin area, relative to the area at build time, is limited to
            // 0.2..1.1.
            _x6FabA = Mathf.Clamp(TopArea(fab) / Mathf.Max(0.001f, fab.area0), 0.2f, 1.1f);
            _fabWatch.Stop();
            float ms = (float)_fabWatch.Elapsed.TotalMilliseconds;
            fab.ms += ms;
            fab.steps++;
            // Step cost is accumulated for averages. FabricMs is also smoothed with FabFs as the
            // blend factor.
            FabricMs = Mathf.Lerp(FabricMs, ms, FabFs);
        }

        /// <summary>
        /// A one-sided rope. If node k is farther than len from the anchor, it is moved back onto
        /// the sphere of radius len along the same direction. Distance 5 and len 4 give pull 0.8.
        /// Only the node moves.
        /// </summary>
        private static void TetherF(Fab f, int k, Vector3 from, float len)
        {
            float dx = f.x[k] - from.x;
            float dy = f.y[k] - from.y;
            float dz = f.z[k] - from.z;
            float dist = Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
            if (dist <= len || dist < 1e-6f)
            {
                return;
            }
            float pull = len / dist;
            f.x[k] = from.x + dx * pull;
            f.y[k] = from.y + dy * pull;
            f.z[k] = from.z + dz * pull;
        }

        /// <summary>
        /// Writes the cloth into the canopy mesh. It returns false when there is nothing to draw,
        /// otherwise true.
        /// </summary>
        private bool Fabric6Draw()
        {
            Fab fab = _x6Fab;
            if (fab == null || _canopy == null || _phase != Phase.Canopy || fab.mesh == null)
            {
                return false;
            }
            MeshFilter filter = _canopy.GetComponent<MeshFilter>();
            if (filter == null)
            {
                return false;
            }
            // The cloth mesh replaces whatever the canopy's filter was showing.
            if (filter.sharedMesh != fab.mesh)
            {
                filter.sharedMesh = fab.mesh;
            }
            // The tape packs 3 floats per node into Vector4 words, rounded up. For 10 nodes that
            // is 30 floats, so (30+3)/4 = 8 words.
            int words = (fab.n * 3 + 3) / 4;
            if (fab.tape == null || fab.tape.Length != words)
            {
                fab.tape = new Vector4[words];
                fab.shown = new Vector3[fab.n];
            }
            if (SwingReplay.Replaying)
            {
                fab.taped = SwingReplay.DrawnVectorsAt(fab, fab.tape);
                // If the replay has no frame for this cloth, true is still returned so nothing
                // else redraws, and the mesh keeps its last shape.
                if (!fab.taped)
                {
                    return true;
                }
                for (int k = 0; k < fab.n; k++)
                {
                    fab.shown[k] = new Vector3(Word(fab.tape, k * 3), Word(fab.tape, k * 3 + 1), Word(fab.tape, k * 3 + 2));
                }
                // Several mesh vertices can share one node, such as seams between sheets. vNode
                // maps each vertex to its node.
                for (int k = 0; k < fab.v.Length; k++)
                {
                    fab.v[k] = fab.shown[fab.vNode[k]];
                }
                fab.mesh.vertices = fab.v;
                fab.mesh.RecalculateNormals();
                fab.mesh.RecalculateBounds();
                return true;
            }
            fab.taped = false;
            // Render-smoothed between fixed steps.
            float blend = Time.fixedDeltaTime > 0f ? Mathf.Clamp01((Time.time - Time.fixedTime) / Time.fixedDeltaTime) : 1f;
            // blend is how far the render time lies past the last fixed step. Vertices are lerped
            // from the pre-step snapshot to the stepped positions.
            for (int k = 0; k < fab.v.Length; k++)
            {
                int node = fab.vNode[k];
                fab.v[k] = new Vector3(fab.sx[node] + (fab.x[node] - fab.sx[node]) * blend, fab.sy[node] + (fab.y[node] - fab.sy[node]) * blend, fab.sz[node] + (fab.z[node] - fab.sz[node]) * blend);
            }
            fab.mesh.vertices = fab.v;
            fab.mesh.RecalculateNormals();
            fab.mesh.RecalculateBounds();
            // The exact blended positions that were drawn are recorded, so playback matches what
            // was on screen.
            if (SwingReplay.Recording)
            {
                for (int k = 0; k < fab.n; k++)
                {
                    SetWord(fab.tape, k * 3, fab.sx[k] + (fab.x[k] - fab.sx[k]) * blend);
                    SetWord(fab.tape, k * 3 + 1, fab.sy[k] + (fab.y[k] - fab.sy[k]) * blend);
                    SetWord(fab.tape, k * 3 + 2, fab.sz[k] + (fab.z[k] - fab.sz[k]) * blend);
                }
                SwingReplay.DrawnVectors(fab, fab.tape);
            }
            return true;
        }

        /// <summary>
        /// Indexes the tape as a flat float array. i &gt;&gt; 2 selects the word and i &amp; 3 the
        /// component, so i = 7 reads w[1].w.
        /// </summary>
        private static float Word(Vector4[] w, int i)
        {
            return w[i >> 2][i & 3];
        }

        /// <summary>
        /// Vector4 is a struct, so it is read out, changed and stored back. Writing into w[i
        /// &gt;&gt; 2][i &amp; 3] directly would not compile.
        /// </summary>
        private static void SetWord(Vector4[] w, int i, float v)
        {
            Vector4 word = w[i >> 2];
            word[i & 3] = v;
            w[i >> 2] = word;
        }

        /// <summary>
        /// Returns the world position of a line attachment node, or of the brake tail node for the
        /// given side when tail is set. It uses the same replay or blended position the mesh shows,
        /// so lines meet the fabric.
        /// </summary>
        private Vector3 FabricPoint6(int line, bool tail, int side)
        {
            Fab fab = _x6Fab;
            int node = tail ? fab.ba[side < 0 ? 0 : 1] : fab.la[Mathf.Clamp(line, 0, fab.la.Length - 1)];
            if (fab.taped && SwingReplay.Replaying && fab.shown != null)
            {
                return _canopy.TransformPoint(fab.shown[node]);
            }
            float blend = Time.fixedDeltaTime > 0f ? Mathf.Clamp01((Time.time - Time.fixedTime) / Time.fixedDeltaTime) : 1f;
            return _canopy.TransformPoint(new Vector3(Mathf.Lerp(fab.sx[node], fab.x[node], blend), Mathf.Lerp(fab.sy[node], fab.y[node], blend), Mathf.Lerp(fab.sz[node], fab.z[node], blend)));
        }

        /// <summary>
        /// Builds the canopy mesh. Each of the nine cells gets an inner and an outer sheet, segs
        /// wide and nc-1 rows deep, and ten rib walls close the cells. Colours come from the cell
        /// pattern.
        /// </summary>
        private void BuildFabMesh(Fab f)
        {
            PanelBuilder build = new PanelBuilder();
            build.f = f;
            Color orange = new Color(0.96f, 0.4f, 0.08f);
            Color pale = new Color(0.93f, 0.93f, 0.9f);
            Color gap = new Color(0.08f, 0.13f, 0.33f);
            // Cell colours run symmetric from the centre. The end and centre cells use the dark
            // colour.
            Color[] cellColors = { gap, orange, pale, orange, gap, orange, pale, orange, gap };
            build.node = new List<int>();
            build.col = new List<Color>();
            build.t = new List<int>();
            build.segs = build.f.segs;
            int rows = build.f.nc - 1;
            for (int cell = 0; cell < 9; cell++)
            {
                CellPanel panel = new CellPanel();
                panel.builder = build;
                panel.i0 = cell * build.segs;
                panel.cc = cellColors[cell];
                build.AddSheet(build.segs, rows, panel.InnerAt, panel.InnerNormal, panel.InnerOutside, panel.InnerInside);
                build.AddSheet(build.segs, rows, panel.OuterAt, panel.OuterNormal, panel.OuterOutside, panel.OuterInside);
            }
            for (int rib = 0; rib <= 9; rib++)
            {
                WallPanel strip = new WallPanel();
                strip.builder = build;
                strip.iw = rib * build.segs;
                // Rib tilt runs from -0.6 rad at span index 0 toward +0.6 at index ns-1, following
                // the canopy's arc.
                float angle = ((float)strip.iw / (build.f.ns - 1) - 0.5f) * 2f * 0.6f;
                strip.tan = new Vector3(Mathf.Cos(angle), -Mathf.Sin(angle), 0f);
                Color before = cellColors[Mathf.Max(0, rib - 1)];
                Color after = cellColors[Mathf.Min(8, rib)];
                // Each inner rib takes its neighbouring cells' colours with factor 0.3. The two
                // end ribs use factor 0.85 on their outward face.
                strip.plus = rib == 9 ? Shade6(before, 0.85f) : Shade6(after, 0.3f);
                strip.minus = rib == 0 ? Shade6(after, 0.85f) : Shade6(before, 0.3f);
                build.AddSheet(1, rows, strip.At, strip.Normal, strip.Outside, strip.Inside);
            }
            // vNode is the vertex-to-node map that Fabric6Draw uses every frame. The initial
            // vertices are taken from the current node positions.
            build.f.vNode = build.node.ToArray();
            build.f.v = new Vector3[build.f.vNode.Length];
            for (int k = 0; k < build.f.v.Length; k++)
            {
                build.f.v[k] = build.Node(build.f.vNode[k]);
            }
            build.f.mesh = new Mesh { name = "ChuteFabric6" };
            // Vertices are rewritten every frame, so the mesh is marked dynamic.
            build.f.mesh.MarkDynamic();
            build.f.mesh.SetVertices(build.f.v);
            build.f.mesh.SetColors(build.col);
            build.f.mesh.SetTriangles(build.t, 0);
            build.f.mesh.RecalculateNormals();
            build.f.mesh.RecalculateBounds();
        }

        /// <summary>
        /// Current lift for the display. It is 0 with no instance, outside canopy flight or below
        /// style 2.
        /// </summary>
        public static float LiftNow
        {
            get
            {
                if (_it == null || _phase != Phase.Canopy || _it._style < 2)
                {
                    return 0f;
                }
                return _it._swLift;
            }
        }

        /// <summary>
        /// Airspeed from the forward and vertical components. It is not gated on phase.
        /// </summary>
        public static float AirspeedNow
        {
            get
            {
                if (_it == null || _it._style < 2)
                {
                    return 0f;
                }
                return Mathf.Sqrt(_it._swU * _it._swU + _it._swW * _it._swW);
            }
        }

        /// <summary>
        /// Current crash state as text, or "-" below style 3.
        /// </summary>
        public static string CrashNow
        {
            get
            {
                if (_it == null || _it._style < 3)
                {
                    return "-";
                }
                return _it._cr.ToString();
            }
        }

        /// <summary>
        /// Resets the flight state when the canopy opens. Style 6 and up hands off to Open6Init,
        /// and styles 3–5 also start the opening sequence.
        /// </summary>
        private void SwoopOpen()
        {
            _style = Mathf.Clamp(Style, 1, 7);
            _wrecking3 = false;
            if (_style < 2)
            {
                return;
            }
            // Stall, recovery, spiral, pendulum, fill and lift state all restart at zero, so
            // nothing carries over from a previous flight.
            _swStall = _swRec = _swSlow = _swSpiralT = _swPend = _swPendV = _swFill = 0f;
            _swLift = _swRidge = _swThermal = 0f;
            _swInLift = false;
            _lensFov = -1f;
            _cr = Crash.None;
            _crT = _crFold = _crColl = 0f;
            if (_style >= 6)
            {
                Open6Init();
                return;
            }
            if (_style < 3)
            {
                return;
            }
            Style3Entries++;
            float speed = _vel.magnitude;
            _o3T = 0f;
            _o3S = 0f;
            _o3Snatch = false;
            _o3Y = _pos.y;
            // Slower pulls open harder. At 0 m/s the value is 0.7, at 7 m/s it is 0.5, and at 14
            // m/s or faster it is 0.3.
            _o3Pc = 0.3f + 0.4f * Mathf.Clamp01((14f - speed) / 14f);
            // Shake is capped at 0.25, so leftover freefall shake does not carry into the opening
            // at full strength.
            _shake = Mathf.Min(_shake, 0.25f);
            UnityEngine.Debug.Log(string.Format("[SWING] parachute · style 3 pull at {0:0.0} m up, {1:0.0} m/s", Mathf.Max(0f, _pos.y - Ground(_pos)), speed));
        }
    }
}
