using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>Parachute code, style 7: a canopy of cloth nodes grouped into rib walls.  Once
    /// released it keeps its flight state, fills or empties with the airflow, and falls as cloth
    /// onto the ground, the sea and nearby building boxes until it settles.</summary>
    public sealed partial class SwingParachute
    {
        /// <summary>Fits a frame (chord, up, rotation, origin) to every rib wall from the
        /// current node positions, or from the rest positions when <paramref name="rest"/> is set.</summary>
        static void WallFrames7(Fab f, Bones7 k7, bool rest)
        {
            var xs = rest ? f.sx : f.x;
            var ys = rest ? f.sy : f.y;
            var zs = rest ? f.sz : f.z;
            int mid = f.nc / 2;
            for (int r = 0; r < RibN; r++)
            {
                int s = r * f.segs;
                int lead = FI(f, 0, s, 0), trail = FI(f, 0, s, f.nc - 1);
                int inner = FI(f, 0, s, mid), outer = FI(f, 1, s, mid);
                var chord = new Vector3(xs[lead] - xs[trail], ys[lead] - ys[trail], zs[lead] - zs[trail]);
                var upv = new Vector3(xs[inner] - xs[outer], ys[inner] - ys[outer], zs[inner] - zs[outer]);
                // A chord too short to normalise falls back to this wall's chord from the previous
                // call, so the frame never flips or turns NaN when the leading and trailing nodes
                // meet.
                if (chord.sqrMagnitude < 1e-8f) chord = k7.pc[r];
                chord.Normalize();
                // Removing the chord component makes up perpendicular to the chord, which
                // LookRotation needs to build an orthonormal frame. If the two are parallel, the
                // result is near zero and the next line falls back to the previous up.
                upv -= chord * Vector3.Dot(upv, chord);
                if (upv.sqrMagnitude < 1e-8f) upv = k7.pu[r];
                upv.Normalize();
                var rot = Quaternion.LookRotation(chord, upv);
                var sum = Vector3.zero;
                int count = 0;
                for (int side = 0; side < 2; side++)
                    for (int j = 0; j < f.nc; j++)
                    {
                        int i = FI(f, side, s, j);
                        // Walls 0 to 8 read their rest offsets from the d0 set and the remaining
                        // walls from the d1 set. The index i is the same node index used
                        // everywhere else.
                        var local = r < 9
                            ? new Vector3(k7.d0x[i], k7.d0y[i], k7.d0z[i])
                            : new Vector3(k7.d1x[i], k7.d1y[i], k7.d1z[i]);
                        // Each node votes for the origin as its position minus its rotated rest
                        // offset, and the mean of these votes becomes the wall origin.
                        sum += new Vector3(xs[i], ys[i], zs[i]) - rot * local;
                        count++;
                    }
                k7.rot[r] = rot;
                // The count is always 2 * nc here. The Max only keeps the division defined if nc
                // were zero.
                k7.po[r] = sum / Mathf.Max(1, count);
                k7.pu[r] = upv;
                k7.pc[r] = chord;
            }
        }

        /// <summary>Signed angle (radians) between the up vectors of wall j and wall j + 1,
        /// measured about their mean chord.</summary>
        static float JointAngle7(Bones7 k7, int j)
        {
            // The axis is the mean of the two chords. If the chords point in opposite directions
            // the sum is zero and the angle is measured about no axis.
            var axis = (k7.pc[j] + k7.pc[j + 1]).normalized;
            // Atan2 of sine and cosine gives a signed angle over the full range of -π to π, unlike
            // Acos.
            return Mathf.Atan2(Vector3.Dot(Vector3.Cross(k7.pu[j], k7.pu[j + 1]), axis),
                               Vector3.Dot(k7.pu[j], k7.pu[j + 1]));
        }

        /// <summary>Pulls every joint between neighbouring walls back towards its rest angle
        /// (by <paramref name="motor"/>) and inside the style-7 bone limit, turning both walls
        /// half the correction each.  Nodes flagged in <paramref name="still"/> are not moved.</summary>
        static void Limits7(Fab f, Bones7 k7, float motor, bool[] still)
        {
            // The limit is kept at least 5 degrees, so a zero or tiny setting cannot lock every
            // joint straight.
            float limit = Mathf.Clamp(SevenLimit, 5f, BoneHit) * Mathf.Deg2Rad;
            for (int j = 0; j < 9; j++)
            {
                float angle = JointAngle7(k7, j);
                // DeltaAngle wraps the deviation into the range -180 to 180 degrees, so an angle
                // crossing ±π never asks for a turn of nearly a full circle.
                float dev = Mathf.DeltaAngle(k7.jRest[j] * Mathf.Rad2Deg, angle * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                // A motor of 0 only enforces the limit. A motor of 1 pulls the joint fully back to
                // its rest angle.
                float wanted = Mathf.Clamp(dev * (1f - motor), -limit, limit);
                // Joints already where they should be are skipped, which avoids rotating whole
                // walls for rounding noise.
                if (Mathf.Abs(wanted - dev) < 0.0001f) continue;
                // Turning wall j + 1 by +half and wall j by -half changes the angle between them
                // by the whole correction, while neither wall carries all of it.
                float half = (wanted - dev) * 0.5f;
                var axis = (k7.pc[j] + k7.pc[j + 1]).normalized;
                TurnWall7(f, k7, j + 1, axis, half, still);
                TurnWall7(f, k7, j, axis, -half, still);
            }
        }

        /// <summary>Rotates wall <paramref name="wall"/>'s nodes by <paramref name="ang"/> radians
        /// about <paramref name="axis"/> through the wall's origin, and its up vector with them.</summary>
        static void TurnWall7(Fab f, Bones7 k7, int wall, Vector3 axis, float ang, bool[] still)
        {
            float cos = Mathf.Cos(ang);
            float sin = Mathf.Sin(ang);
            var pivot = k7.po[wall];
            int s = wall * f.segs;
            for (int side = 0; side < 2; side++)
                for (int j = 0; j < f.nc; j++)
                {
                    int i = FI(f, side, s, j);
                    // Held nodes keep their place, so a wall with some held nodes bends instead of
                    // turning rigidly.
                    if (still != null && still[i]) continue;
                    var v = new Vector3(f.x[i], f.y[i], f.z[i]) - pivot;
                    // This is Rodrigues' rotation formula. It is only a pure rotation when the
                    // axis is unit length.
                    v = v * cos + Vector3.Cross(axis, v) * sin + axis * (Vector3.Dot(axis, v) * (1f - cos));
                    f.x[i] = pivot.x + v.x;
                    f.y[i] = pivot.y + v.y;
                    f.z[i] = pivot.z + v.z;
                }
            var up = k7.pu[wall];
            // The up vector turns with the nodes so the next joint along reads the new angle. The
            // wall origin is left as it was.
            k7.pu[wall] = up * cos + Vector3.Cross(axis, up) * sin + axis * (Vector3.Dot(axis, up) * (1f - cos));
        }

        /// <summary>Turns the current style-7 canopy loose (mode: 0 cut away, 1 wrecked,
        /// otherwise down).  The mesh's nodes are moved into world space as the flight state,
        /// with the previous frame's pose as their last positions; a loose-canopy record is
        /// queued and the owner lets go of the canopy.  Returns false when there is no
        /// style-7 canopy to release.</summary>
        bool Loose7(int kind)
        {
            var f = _x6Fab;
            // Every early return happens before any state is changed, so a failed release leaves
            // the attached canopy untouched.
            if (_style < 7 || f == null || f.mesh == null || _chute == null || _canopy == null)
                return false;
            var k7 = _x7 != null && _x7.fab == f ? _x7 : null;
            if (k7 == null) return false;
            // dt is kept above zero because the release speed and the inherited velocities below
            // divide by it.
            float dt = Mathf.Max(0.0001f, Time.fixedDeltaTime);
            float sc = SpanScale6;
            var c = _x6C;
            var cp = _x6CPrev;
            var qTilt = Quaternion.Euler(0f, _yaw, 0f) * Quaternion.Euler(-_x6Cp, 0f, -_x6Roll);
            var qPrev = Quaternion.Euler(0f, _yawPrev, 0f) *
                        Quaternion.Euler(-_x6CpPrev, 0f, -_x6RollPrev);
            // If the centre did not move last frame, a previous centre is rebuilt from the forward
            // and vertical speeds so the cloth still inherits the flight. For example, 10 m/s
            // forward at dt 0.02 puts it 0.2 m behind.
            if ((c - cp).sqrMagnitude < 1e-10f)
                cp = c - (Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward * _x6U + Vector3.up * _x6W) * dt;
            for (int i = 0; i < f.n; i++)
            {
                // Mesh space to world space, scaled first.
                var w = c + qTilt * (new Vector3(f.x[i], f.y[i], f.z[i]) * sc);
                // The previous frame's pose comes from the s arrays. Writing it into both px and
                // sx makes x - px this frame's motion, which Verlet integration carries on as
                // velocity.
                var a = cp + qPrev * (new Vector3(f.sx[i], f.sy[i], f.sz[i]) * sc);
                f.x[i] = w.x; f.y[i] = w.y; f.z[i] = w.z;
                f.px[i] = f.sx[i] = a.x; f.py[i] = f.sy[i] = a.y; f.pz[i] = f.sz[i] = a.z;
            }
            var canopy = _canopy;
            var l = new Fallen7
            {
                f = f, k7 = k7, t = _chute, c = canopy,
                lines = new System.Collections.Generic.List<LineRenderer>(_lines),
                mode = kind, sc = sc, dt = dt,
                floor = new float[f.n], on = new bool[f.n], zz = new bool[f.n],
                st = new float[f.n], pin = new Vector3[f.n], lie = new float[f.n],
                way = new Vector3[f.n],
            };
            // How the cloth lies on the floor: two layers of Perlin noise over the shell.
            float fx = UnityEngine.Random.value * 50f;
            float fz = UnityEngine.Random.value * 50f;
            for (int b = 0; b < 2; b++)
                for (int s = 0; s < f.ns; s++)
                    for (int j = 0; j < f.nc; j++)
                    {
                        // v runs from 0 to 9 across the spanwise rows. With only one row, ns - 1
                        // would be zero.
                        float v = s * 9f / (f.ns - 1);
                        float u = FabX(j, f.nc) * Chord;
                        // Noise below 0.35 counts as nothing, and the range 0.35 to 1 is stretched
                        // to 0 to 1, giving patchy rather than uniform folds.
                        float a = Mathf.Max(0f, Mathf.PerlinNoise(fx + v * 0.55f, fz + u * 0.55f) - 0.35f) / 0.65f;
                        float h = Mathf.Max(0f, Mathf.PerlinNoise(fz + v * 1.7f, fx + u * 1.7f) - 0.35f) / 0.65f;
                        // The lie height ranges from 0.04 to 0.37 m, and the side-0 layer adds
                        // FabFs on top so the two layers don't meet.
                        l.lie[FI(f, b, s, j)] = 0.04f + 0.26f * a + 0.07f * h + (b == 0 ? FabFs : 0f);
                    }
            // The mesh is now in world space: the canopy transform goes to identity.
            canopy.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            canopy.localScale = Vector3.one;
            var mf = canopy.GetComponent<MeshFilter>();
            if (mf != null) mf.sharedMesh = f.mesh;
            // The two riser ends start at the shoulders.
            var up = Up6();
            for (int sd = 0; sd < 2; sd++)
            {
                var sh = _rig == null ? null : sd == 0 ? _rig.BoneShoulderL : _rig.BoneShoulderR;
                var pos = (sh != null ? sh.position : _pos + up * 1.45f) +
                          up * SixPcCdA;
                l.re[sd] = pos;
                // Only a cut-away canopy gives the riser ends the jumper's velocity, by placing
                // their previous position one step back. In the other modes the ends start at
                // rest.
                l.req[sd] = pos - (kind == 0 ? _vel * dt : Vector3.zero);
            }
            l.lastB = Shoulders6(_pos + up * 1.45f);
            // Negative cell pressure is cleared, so the fill easing starts from zero or above.
            for (int nc = 0; nc < 9; nc++) f.p[nc] = Mathf.Max(f.p[nc], 0f);
            l.fill = 1f;
            // Hand over: the owner lets go of the canopy and its parts.
            if (_x6PcT != null) _x6PcT.gameObject.SetActive(false);
            if (_x6Bridle != null) _x6Bridle.enabled = false;
            if (_x6Mesh != null) Destroy(_x6Mesh);
            _loose7.Add(l);
            // The owner's references are cleared, so a second call returns false. From here on the
            // loose record alone owns the mesh and transform.
            _x6Fab = null; _x7 = null; _chute = null; _canopy = null;
            _lines.Clear(); _x6Mesh = null; _x6For = null; _x6Base = null; _x6PcT = null; _x6Bridle = null;
            Debug.Log("[SWING] parachute · style 7: " +
                      (kind == 1 ? "wrecked"
                                : kind == 0 ? "cut away" : "down") +
                      " at " + ((c - cp).magnitude / dt).ToString("0.0") + " m/s — it flies on and falls as cloth, and stays where it falls");
            return true;
        }

        /// <summary>Advances every loose canopy: fixed simulation ticks while it is awake,
        /// drawn part-way between the last two ticks, and destroyed 40 s after release.</summary>
        void StepLoose7(float dt)
        {
            // The loop runs backwards because records are removed while iterating.
            for (int li = _loose7.Count - 1; li >= 0; li--)
            {
                var l = _loose7[li];
                if (l.t == null || l.c == null)
                {
                    // The mesh belongs to the record and is destroyed here even when the objects
                    // are already gone.
                    if (l.f.mesh != null) Destroy(l.f.mesh);
                    _loose7.RemoveAt(li);
                    continue;
                }
                l.age += dt;
                if (!l.asleep)
                {
                    if (l.sync)
                    {
                        l.sync = false;
                        // The first tick after release starts the accumulator at the current phase
                        // of the fixed step, so the cloth stays in time with FixedUpdate.
                        l.acc = Mathf.Clamp01((Time.time - Time.fixedTime) / l.dt) * l.dt;
                    }
                    else l.acc += Mathf.Min(dt, FpChin);
                    while (l.acc >= l.dt)
                    {
                        l.acc -= l.dt;
                        Sim7(l, l.dt);
                        // Ticking stops as soon as the canopy sleeps, and the rest of the
                        // accumulator is dropped.
                        if (l.asleep) break;
                    }
                    // Drawing uses the fraction, from 0 to 1, of the way into the next tick.
                    Draw7(l, l.asleep ? 1f : l.acc / l.dt);
                }
                // Age keeps counting while the canopy sleeps, so the 40 s removal always happens.
                if (l.age >= 40f)
                {
                    Destroy(l.t.gameObject);
                    if (l.f.mesh != null) Destroy(l.f.mesh);
                    _loose7.RemoveAt(li);
                }
            }
        }

        /// <summary>The ground height at a world point under one fallen canopy: its height
        /// grid (2 m cells), raised to the top of a nearby box the point is over and not
        /// more than 0.3 m below.</summary>
        static float Floor7(Fallen7 l, float x, float z, float y)
        {
            // Cells are 2 m wide from the grid origin. For example, x = gx0 + 5 gives gx = 2.5, so
            // ix = 2 and fx = 0.5.
            float gx = (x - l.gx0) / 2f, gz = (z - l.gz0) / 2f;
            // Indices are clamped to 0 to 9 and the fraction to 0 to 1, so points off the grid
            // take the edge height instead of reading outside the array.
            int ix = Mathf.Clamp(Mathf.FloorToInt(gx), 0, 9), iz = Mathf.Clamp(Mathf.FloorToInt(gz), 0, 9);
            float fx = Mathf.Clamp01(gx - ix), fz = Mathf.Clamp01(gz - iz);
            float h = Mathf.Lerp(Mathf.Lerp(l.gh[ix * GridN + iz], l.gh[(ix + 1) * GridN + iz], fx),
                                 Mathf.Lerp(l.gh[ix * GridN + iz + 1], l.gh[(ix + 1) * GridN + iz + 1], fx), fz);
            for (int b = 0; b < l.boxXZ.Count; b++)
            {
                var w = l.boxXZ[b]; var v = l.boxY[b];
                // A box top only counts when the point lies strictly inside it in x and z, is no
                // more than 0.3 m below the top, and the top is above the ground found so far. A
                // point well below a roof stays on the street.
                if (x > w.x && x < w.y && z > w.z && z < w.w && y >= v.y - 0.3f && v.y > h)
                    h = v.y;
            }
            return h;
        }

        void Sim7(Fallen7 l, float dt)
        {
            var f = l.f;
            var k7 = l.k7;
            int n = f.n, nc = f.nc, ns = f.ns;
            var x = f.x; var y = f.y; var z = f.z;
            var px = f.px; var py = f.py; var pz = f.pz;
            float sc = l.sc;
            float gravity = 9.81f * SwingSpace.GravityScale;
            Vector3 av = Wind() * 0.6f;   // the wind on a loose canopy, at 60%
            // The height grid follows the canopy's centre once it drifts more than 6 m.
            Vector3 pm = Vector3.zero;
            for (int i = 0; i < n; i++) pm += new Vector3(x[i], y[i], z[i]);
            pm /= n;
            // The grid is centred 10 m in from its origin, and it is only rebuilt when the
            // canopy's centre strays more than 6 m, so ground queries stay rare.
            if (Mathf.Abs(pm.x - (l.gx0 + 10f)) > 6f || Mathf.Abs(pm.z - (l.gz0 + 10f)) > 6f)
            {
                l.gx0 = pm.x - 10f; l.gz0 = pm.z - 10f;
                float ur = U;
                bool sea = Sea();
                for (int gx = 0; gx < GridN; gx++)
                    for (int gz = 0; gz < GridN; gz++)
                    {
                        float wx = l.gx0 + gx * 2f;
                        float wz = l.gz0 + gz * 2f;
                        // Street heights are queried in scaled units and converted back by U.
                        float g = SwingCityBoxes.StreetSurfaceHeightAt(wx * ur, wz * ur) / ur;
                        // Over the sea, the floor is never below the wave surface at that point.
                        if (sea) g = Mathf.Max(g, SeaLevel + SwingOcean.HeightAt(wx, wz));
                        l.gh[gx * GridN + gz] = g;
                    }
            }
            NearBoxes(pm, BodyYawK, ref l.boxAt, l.boxXZ, l.boxY);
            for (int i = 0; i < n; i++) l.floor[i] = Floor7(l, x[i], z[i], y[i]);
            // Colliders near the canopy's whole spread.
            float reach = 6.75f * sc + 2f;
            int nObs = Physics.OverlapSphereNonAlloc(pm, reach, _near7, Env, QueryTriggerInteraction.Ignore);
            // Mean chord and up of the walls, and the canopy's mean velocity.
            WallFrames7(f, k7, false);
            Vector3 nmA = Vector3.zero, nmS = Vector3.zero, rmA = Vector3.zero;
            for (int j = 0; j < RibN; j++) { nmA += k7.pc[j]; nmS += k7.pu[j]; }
            nmA.Normalize(); nmS.Normalize();
            for (int i = 0; i < n; i++) rmA += new Vector3(x[i] - px[i], y[i] - py[i], z[i] - pz[i]);
            // This is the mean velocity: the sum of the node steps divided by n and dt.
            rmA /= n * dt;
            // Each mode fades the airflow's power to fill the canopy over its own window after
            // release. Once the fade reaches zero, the cells can only empty.
            float gustFade = l.mode == 2 ? Smooth01((2.5f - l.age) / 1.2f)
                           : l.mode == 0 ? Smooth01((2f - l.age) / SixAvoidT) : Smooth01((1.2f - l.age) / SixE);
            float full = Mathf.Max(FabFs, f.pFull);
            float rim = Mathf.Max(4f, Mathf.Clamp(SixTrim, 6f, SixArea0));
            // Fill of each of the nine cells, eased towards a target read from the mouth
            // node's speed along the cell, the line tension and how much of the cloth is down.
            float worn = 0f;
            float gsOn = 1f - Mathf.Clamp01(l.grounded / (FpTilt * n));
            for (int i = 0; i < 9; i++)
            {
                // Each cell is sampled at its middle segment: a is the leading node and b the
                // mid-chord node.
                int jc = i * f.segs + f.segs / 2;
                int a = FI(f, 0, jc, 0);
                int b = FI(f, 0, jc, nc / 2);
                Vector3 bundle = new Vector3(x[a] - x[b], y[a] - y[b], z[a] - z[b]);
                Vector3 rel = new Vector3(x[a] - px[a], y[a] - py[a], z[a] - pz[a]) / dt - av;
                // The mouth's airspeed along the cell is divided by rim and clamped, so anything
                // at or above rim counts as full inflow.
                float trg01 = bundle.sqrMagnitude > 1e-6f
                    ? Mathf.Clamp01(Vector3.Dot(rel, bundle.normalized) / rim) : 0f;
                // The target is zero when the lines are slack, the gust has faded, or the cloth is
                // on the ground.
                float targ = trg01 * trg01 * l.taut * gustFade * gsOn;
                // Climb fast, fall slow.
                float t = f.p[i] / full;
                // Exponential easing with time constants of 0.35 s when rising and 0.5 s when
                // falling gives the same result at any dt.
                t += (targ - t) * (1f - Mathf.Exp(-dt / (targ > t ? 0.35f : 0.5f)));
                f.p[i] = t * full;
                worn += t;
            }
            worn /= 9f;
            l.fill = worn;
            // Lift and drag on the canopy as a whole, scaled by how full it is.
            var pole = Vector3.zero;
            Vector3 pAir = rmA - av;                   // the canopy's motion in the air's frame
            float ap = pAir.magnitude;
            if (worn > 0.01f && ap > 0.5f)
            {
                var nc7 = pAir / ap;
                var asi = nmS - nc7 * Vector3.Dot(nmS, nc7);
                // This is the angle of attack in degrees, measured from the mean chord, with the
                // sign taken from the mean up.
                float alp = Mathf.Atan2(-Vector3.Dot(pAir, nmS), Vector3.Dot(pAir, nmA)) * Mathf.Rad2Deg;
                float slp = ClSlope6;
                float a0p = -4f + 1.15f / slp;
                float clp = Cl06(gravity);
                float cdp = alp <= a0p ? slp * (alp + 4f)
                    : 1.15f * (1f - 0.45f * Smooth01((alp - a0p) / 4f));
                cdp = Mathf.Clamp(cdp, -0.3f, 1.15f);
                float cdUni = clp / 2.5f - clp * clp / 7.0371675f + cdp * cdp / 7.0371675f
                    + 0.5f * Smooth01((alp - a0p) / 6f);
                float qap = 0.5f * Rho6(Mathf.Max(FabFs, SwingSpace.AirScale), pm) * ap * ap *
                            Area6 / (FabKg + 7f * worn);
                if (asi.sqrMagnitude > 1e-6f) pole += asi.normalized * (qap * cdp);
                pole -= nc7 * (qap * cdUni);
                // Total force is capped, and its upward part is capped separately so a fill cannot
                // throw the cloth upwards.
                pole = Vector3.ClampMagnitude(pole, SixAvoidT * gravity);
                pole.y = Mathf.Min(pole.y, FabCpRam * gravity);
                // Lift and drag vanish as the canopy empties.
                pole *= worn;
            }
            // Keep this tick's start positions, then refresh the node normals, keeping each
            // one on the side it faced before.
            System.Array.Copy(x, f.sx, n);
            System.Array.Copy(y, f.sy, n);
            System.Array.Copy(z, f.sz, n);
            float xbong = FabKg / n, abong = dt * dt, wyOn = (1f - worn) * 0.6f;
            for (int rr = 0; rr < 2; rr++)
                for (int s = 0; s < ns; s++)
                    for (int j = 0; j < nc; j++)
                    {
                        int c = FI(f, rr, s, j);
                        int dn = FI(f, rr, Mathf.Max(0, s - 1), j), up = FI(f, rr, Mathf.Min(ns - 1, s + 1), j);
                        int lf = FI(f, rr, s, Mathf.Max(0, j - 1)), rt = FI(f, rr, s, Mathf.Min(nc - 1, j + 1));
                        float ax = x[up] - x[dn], ay = y[up] - y[dn], az = z[up] - z[dn];
                        float bx = x[rt] - x[lf], by = y[rt] - y[lf], bz = z[rt] - z[lf];
                        float qx = ay * bz - az * by, qy = az * bx - ax * bz, qz = ax * by - ay * bx;
                        float len = Mathf.Sqrt(qx * qx + qy * qy + qz * qz);
                        // A degenerate neighbourhood keeps its old normal.
                        if (len < 1e-6f) continue;
                        // The sign is flipped when needed so each normal stays on the side it
                        // faced before, keeping the air drag consistent across ticks.
                        if (qx * f.nx[c] + qy * f.ny[c] + qz * f.nz[c] < 0f) len = -len;
                        f.nx[c] = qx / len; f.ny[c] = qy / len; f.nz[c] = qz / len;
                    }
            // Each node's step is blended towards its four neighbours' and held within a
            // slack around the mean drift; all of it fades as the canopy calms.
            float bend = 0.6f * (1f - worn), asleepFac = 1f - l.calm;
            float slack = Mathf.Lerp(6f, 30f, worn) * dt;
            var drift = rmA * dt;
            // The steps are copied first so that every blend reads neighbours that have not yet
            // been changed.
            for (int ii = 0; ii < n; ii++) l.way[ii] = new Vector3(x[ii] - px[ii], y[ii] - py[ii], z[ii] - pz[ii]);
            for (int rr = 0; rr < 2; rr++)
                for (int s2 = 0; s2 < ns; s2++)
                    for (int j = 0; j < nc; j++)
                    {
                        int c = FI(f, rr, s2, j);
                        Vector3 mine = l.way[c];
                        Vector3 res = (l.way[FI(f, rr, Mathf.Max(0, s2 - 1), j)] +
                                       l.way[FI(f, rr, Mathf.Min(ns - 1, s2 + 1), j)] +
                                       l.way[FI(f, rr, s2, Mathf.Max(0, j - 1))] +
                                       l.way[FI(f, rr, s2, Mathf.Min(nc - 1, j + 1))]) * FpTilt;
                        Vector3 b3 = mine + (res - mine) * bend;
                        // Each node's departure from the mean drift is limited to slack per tick.
                        // As calm rises, asleepFac scales every step towards zero.
                        b3 = (drift + Vector3.ClampMagnitude(b3 - drift, slack)) * asleepFac;
                        px[c] = x[c] - b3.x;
                        py[c] = y[c] - b3.y;
                        pz[c] = z[c] - b3.z;
                    }
            // Verlet step: air drag along each node's normal, a light damping against the
            // wind, gravity and the canopy's lift and drag.  Pinned nodes stay put.
            for (int ii = 0; ii < n; ii++)
                if (l.zz[ii]) { px[ii] = x[ii]; py[ii] = y[ii]; pz[ii] = z[ii]; continue; }
                else
                {
                float gvx = (x[ii] - px[ii]) / dt, gvy = (y[ii] - py[ii]) / dt, gvz = (z[ii] - pz[ii]) / dt;
                float gai = gvx - av.x, gay = gvy - av.y, gaz = gvz - av.z;
                float gwd = gai * f.nx[ii] + gay * f.ny[ii] + gaz * f.nz[ii];
                float gk = 0.735f * f.area[ii] * sc * sc / xbong * wyOn;
                // This drag is solved implicitly: v / (1 + k|v|dt) shrinks the normal speed but
                // never reverses it, even at large k or dt.
                float gnew = gwd / (1f + gk * Mathf.Abs(gwd) * dt) - gwd;
                gvx += f.nx[ii] * gnew - gai * FpChin * dt;
                gvy += f.ny[ii] * gnew - gay * FpChin * dt;
                gvz += f.nz[ii] * gnew - gaz * FpChin * dt;
                px[ii] = x[ii];
                py[ii] = y[ii];
                pz[ii] = z[ii];
                x[ii] += (gvx + pole.x * dt) * dt;
                // Gravity fades along with calm, so a settling canopy stops sinking into its
                // floor.
                y[ii] += (gvy + (pole.y - gravity * asleepFac) * dt) * dt;
                z[ii] += (gvz + pole.z * dt) * dt;
                }
            // Cloth constraints.
            int nbone = f.ca.Length;
            var ca = f.ca; var cb = f.cb; var cr = f.cr; var ck = f.ck; var ct = f.ct;
            float frame = Mathf.Clamp(SixFabStiff, 0.2f, 3f), rigid = 0.2f + SixE * worn;
            float reach2 = Mathf.Lerp(0.02f, 0.3f, worn);
            bool tautg = worn > 0.3f && l.grounded < n / RibN;
            if (l.mode == 1 && !l.free)
            {
                var sha = Shoulders6(l.lastB);
                var d = sha - l.lastB;
                // A wrecked canopy's risers follow the body's shoulders until they jump more than
                // 15 m in one tick, after which they are let go for good.
                if (d.magnitude > 15f) l.free = true;
                else { l.re[0] = l.re[1] = sha; l.req[0] = l.req[1] = sha; l.lastB = sha; }
            }
            // Three passes: constraints, lines, the wall shape on the first pass, contacts.
            int lines = f.la.Length + 2;
            int grav0 = 0;
            for (int pass = 0; pass < 3; pass++)
            {
                for (int c = 0; c < nbone; c++)
                {
                    int ia = ca[c], ib = cb[c];
                    float dx = x[ib] - x[ia], dy = y[ib] - y[ia], dz = z[ib] - z[ia];
                    float dist = Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
                    float bt21 = cr[c] * sc;
                    // Constraints flagged in ct only pull, like rope, and never push when shorter
                    // than rest.
                    if (dist < 1e-6f || (ct[c] && dist <= bt21)) continue;
                    float u = Mathf.Min(1f, ck[c] * frame * (ck[c] < 0.5f ? rigid : 1f));
                    // Compressed constraints push back only weakly, so the cloth can fold instead
                    // of staying rigid.
                    if (dist < bt21) u *= reach2;
                    // The correction is split half and half between the two ends.
                    float corr = (dist - bt21) / dist * 0.5f * u;
                    x[ia] += dx * corr; y[ia] += dy * corr; z[ia] += dz * corr;
                    x[ib] -= dx * corr; y[ib] -= dy * corr; z[ib] -= dz * corr;
                }
                int lineTaut = 0;
                for (int ln = 0; ln < f.la.Length; ln++)
                {
                    int j = f.la[ln];
                    bool pc = f.ls[ln] < 0;
                    float lm = f.ll[ln] * sc;
                    if (Line7(l, j, pc ? 0 : 1, lm)) lineTaut++;
                }
                if (Line7(l, f.ba[0], 0, f.bl[0] * sc)) lineTaut++;
                if (Line7(l, f.ba[1], 1, f.bl[1] * sc)) lineTaut++;
                if (pass == 0)
                {
                    grav0 = lineTaut;
                    if (tautg)
                    {
                        WallFrames7(f, k7, false);
                        Limits7(f, k7, Mathf.Clamp01(Mathf.Clamp(SevenStiff, 5f, 300f) / BoneHit * SixMouth) * worn,
                                l.on);
                        Targets7(f, k7, 0f, 0f);
                        Attach7(f, k7, FabCpRam * worn);
                        ShapeLoose7(f, k7, l.on);
                    }
                }
                Contacts7(l, nObs, dt, pass == 0, pass == 2);
            }
            // Line tension, eased from the share of lines taut on the first pass.
            l.taut += (Mathf.Clamp01((float)grav0 / lines * SixAvoidT) - l.taut) * (1f - Mathf.Exp(-dt / 0.15f));
            // The two riser ends fall freely onto the floor, unless still held.
            if (!(l.mode == 1 && !l.free || l.mode == 2 && l.age < SixE))
                for (int k = 0; k < 2; k++)
                {
                    Vector3 rec = l.re[k];
                    // Riser ends lose 2% of their speed per tick and move at most 6 m/s before
                    // gravity is added.
                    var r2 = rec + Vector3.ClampMagnitude((rec - l.req[k]) * 0.98f, 6f * dt)
                             * asleepFac + Vector3.down * (gravity * abong * asleepFac);
                    l.req[k] = rec;
                    float g = Floor7(l, r2.x, r2.z, rec.y) + 0.03f;
                    // On landing, the previous position is pulled part of the way towards the new
                    // one, which acts as ground friction on the next tick.
                    if (r2.y < g) { r2.y = g; l.req[k] = new Vector3(Mathf.Lerp(rec.x, r2.x, SixE),
                                                                     g, Mathf.Lerp(rec.z, r2.z, SixE)); }
                    l.re[k] = r2;
                }
            // Bookkeeping: nodes on something, nodes that stay still on the ground get pinned,
            // and the canopy goes to sleep once it has settled.
            int gnd = 0, anyOn = 0; float still = 0f, mag = 0f;
            float reach3 = FabFs * dt;
            for (int i = 0; i < n; i++)
            {
                if (l.on[i]) anyOn++;
                if (!l.zz[i])
                {
                    float up = Mathf.Abs(x[i] - f.sx[i]) + Mathf.Abs(y[i] - f.sy[i]) + Mathf.Abs(z[i] - f.sz[i]);
                    still += up;
                    mag = Mathf.Max(mag, up);
                    // A node must be on something and nearly motionless for more than 0.3 s before
                    // it is pinned. Any larger movement resets its timer.
                    l.st[i] = l.on[i] && up < reach3 ? l.st[i] + dt : 0f;
                    if (l.st[i] > 0.3f) { l.zz[i] = true; l.pin[i] = new Vector3(x[i], y[i], z[i]); }
                }
                if (l.zz[i]) gnd++;
            }
            l.grounded = anyOn;
            // This is the mean node speed over the tick.
            float worst = still / (n * dt);
            // The fastest node while the canopy is less than half full, for the log.
            if (l.fill < 0.5f && mag / dt > l.peak) { l.peak = mag / dt; l.peakAt = l.age; }
            bool sgate = anyOn > n / 8;
            if (l.fill < FabFs && sgate && worst < 0.4f) l.quiet += dt;
            else if (worst > 1f) l.quiet = 0f;
            l.calm = Mathf.Clamp01(Mathf.Max(l.quiet / 0.6f,
                Mathf.Max(sgate ? (l.age - 6f) / SixAvoidT : 0f, (l.age - 15f) / SixAvoidT)));
            // The canopy sleeps when 97% of its nodes are pinned while it is empty, or once calm
            // reaches 1, which also happens through age alone.
            if ((gnd >= n * 97 / 100 && l.fill < FabFs) || l.calm >= 1f)
            {
                l.asleep = true;
                Debug.Log("[SWING] parachute · style 7: the canopy lies still, " + l.age.ToString("0.0") +
                          " s after (" + (anyOn * 100 / n) + "% of it on something); empty, its fastest node " +
                          l.peak.ToString("0.0") + " m/s at " + l.peakAt.ToString("0.0") + " s");
            }
        }
    }
}
