/*
 * Runs the style 6 pull, opening and free fall, plus the helpers that hold in and draw a fallen
 * canopy, which are the methods ending in 7. Step6 sends each tick to Open6 while Opening. Open6
 * works through pilot chute, line stretch and inflation in that order. It calls Snatch6 as the
 * lines come tight and Flies6 once inflation and slowing are done, and Flies6 seeds the canopy
 * flight state and starts the fabric. Air6 is the shared gravity-and-drag step for Fall6 and
 * Open6. The fallen-canopy helpers treat Fab's x/y/z minus px/py/pz as each node's motion, so
 * moving one without the other changes that motion.
 */
using UnityEngine;

namespace Swing.UnityPort {
    public sealed partial class SwingParachute : MonoBehaviour {
        // ===================================================================== style 6 open-and-fly ================

        bool Packing6 { get { return _style >= 6 && _phase == Phase.Opening && !_x6Snatch; } }
        bool Unopened6 {
            get {
                // Counts as not yet open while inflation is below FabCpRam or the body is still
                // faster than BodyYawK, and also when a flying canopy is more than 0.6 collapsed
                // and sinking faster than 8 m/s.
                return _style >= 6 && ((_phase == Phase.Opening && (_x6F < FabCpRam || _vel.magnitude > BodyYawK))
                    || (_phase == Phase.Canopy && _x6Coll > 0.6f && -_vel.y > 8f));
            }
        }
        /// <summary>
        /// Canopy area is held to 8 to 40 m² whatever SixArea holds, and Trim6 and Open6 read the
        /// clamped value.
        /// </summary>
        float Area6 { get { return Mathf.Clamp(SixArea, 8f, 40f); } }
        /// <summary>
        /// Length scale from area: a canopy of four times SixArea0 gives twice the span.
        /// </summary>
        float SpanScale6 { get { return Mathf.Sqrt(Area6 / SixArea0); } }
        float Forgive6 { get { return Mathf.Clamp01(SixForgive); } }
        /// <summary>
        /// Density falls off exponentially with height, with heights below zero treated as zero, so
        /// it never exceeds SixRho0 times air.
        /// </summary>
        static float Rho6(float air, Vector3 p) { return SixRho0 * air * Mathf.Exp(-Mathf.Max(0f, p.y) / SixScaleH); }

        /// <summary>
        /// Runs once per constraint pass: first clears the contact flags, only last adds the
        /// PushOut7 pass and applies friction, and every pass in between only accumulates contacts.
        /// </summary>
        void Contacts7(Fallen7 l, int hits, float dt, bool first, bool last) {
            Fab f = l.f;
            var wx=f.x; var wy=f.y; var wz=f.z; var vx=f.px; var vy=f.py; var vz=f.pz;
            float drag = 0.15f * dt;
            for (int k = 0; k < f.n; k++) {
                if (l.zz[k]) { Vector3 p = l.pin[k];
                    // A pinned node that has been pulled more than 1 cm (squared 1e-4) from its
                    // pin lets go. Otherwise position and previous position are both snapped to
                    // the pin, so it has no motion.
                    if ((wx[k]-p.x)*(wx[k]-p.x) + (wy[k]-p.y)*(wy[k]-p.y) + (wz[k]-p.z)*(wz[k]-p.z) > 1e-4f) { l.zz[k] = false; l.st[k] = 0f; }
                    else { wx[k]=p.x; wy[k]=p.y; wz[k]=p.z; vx[k]=p.x; vy[k]=p.y; vz[k]=p.z; continue; }
                }
                Vector3 q = new Vector3(wx[k], wy[k], wz[k]), normal = Vector3.up;
                bool hit = false;
                // Each node rests at its own floor height plus its lie offset.
                float floorY = l.floor[k] + l.lie[k];
                if (q.y < floorY) { q.y = floorY; hit = true; }
                for (int b = 0; b < l.boxXZ.Count; b++) {
                    var bx = l.boxXZ[b]; var yy = l.boxY[b];
                    // A box holds a node only strictly inside its XZ rectangle and between its
                    // bottom and 0.3 below its top. Nodes in that top band are left to rest on it.
                    if (q.x <= bx.x || q.x >= bx.y || q.z <= bx.z || q.z >= bx.w || q.y >= yy.y - 0.3f || q.y <= yy.x) continue;
                    // Each distance is how far the node sits inside one side, and the node leaves
                    // by the shortest one with a 4 cm margin. For example, 0.1 from the min-x side
                    // and 0.5 from the others moves it to bx.x minus 0.04 with a left normal.
                    float pull = q.x-bx.x, push = bx.y-q.x, over = q.z-bx.z, under = bx.w-q.z, top = Mathf.Min(Mathf.Min(pull, push), Mathf.Min(over, under));
                    if (top == pull) { q.x = bx.x - 0.04f; normal = Vector3.left; }
                    else if (top == push) { q.x = bx.y + 0.04f; normal = Vector3.right; }
                    else if (top == over) { q.z = bx.z - 0.04f; normal = Vector3.back; }
                    else { q.z = bx.w + 0.04f; normal = Vector3.forward; }
                    hit = true;
                }
                if (last && hits > 0) { Vector3 prev = q;
                    if (PushOut7(ref q, _noBox, _noBoxY, hits, 0.04f)) { hit = true; var dp = q - prev; if (dp.sqrMagnitude > 1e-10f) normal = dp.normalized; }
                }
                // A contact found in any pass of this step keeps the node marked on until the next
                // first pass clears it.
                l.on[k] = hit || (!first && l.on[k]);
                if (hit) { wx[k] = q.x; wy[k] = q.y; wz[k] = q.z; }
                // Friction works on the node's motion this step (current minus previous). Its
                // normal part is dropped. A tangential part under 0.15·dt (3 mm at dt 0.02) is
                // stopped dead, and a larger one is scaled by FpTilt.
                if (last && l.on[k]) { Vector3 into = new Vector3(wx[k] - vx[k], wy[k] - vy[k], wz[k] - vz[k]);
                    Vector3 tangent = into - normal * Vector3.Dot(into, normal);
                    tangent = tangent.magnitude < drag ? Vector3.zero : tangent * FpTilt;
                    vx[k] = wx[k] - tangent.x; vy[k] = wy[k] - tangent.y; vz[k] = wz[k] - tangent.z;
                }
            }
        }
        // Loose nodes are put back behind their limits here; once a wall holds a node it is left as it is.
        static void ShapeLoose7(Fab f, Bones7 k7, bool[] on) {
            if (!SevenSelf) return;
            float[] wx = f.x, wy = f.y, wz = f.z;
            // Cell walls pair skin node s with node s+nSkin and keep them at least 0.6 of the rest
            // gap apart along the wall normal. With gap 0.1 and separation 0.02, the 0.04 deficit
            // is split 0.02 each. If one node is on a wall, the other takes all of it, and two
            // held nodes are left alone.
            for (int s = 0; s < f.nSkin; s++) {                                   // cell walls: gap, never overlap (0.6x)
                int o = s + f.nSkin; bool a = on[s], b = on[o];
                if (a && b) continue;
                float nx = k7.ux[s], ny = k7.uy[s], nz = k7.uz[s];
                float sep = (wx[s] - wx[o])*nx + (wy[s] - wy[o])*ny + (wz[s] - wz[o])*nz, gap = k7.gap[s] * 0.6f;
                if (sep >= gap) continue;
                float pa = a ? 0f : b ? gap - sep : 0.5f*(gap - sep), pb = b ? 0f : a ? gap - sep : 0.5f*(gap - sep);
                wx[s] += nx*pa; wy[s] += ny*pa; wz[s] += nz*pa;
                wx[o] -= nx*pb; wy[o] -= ny*pb; wz[o] -= nz*pb;
            }
            for (int i = 0; i < f.n; i++)                                         // suspension: no further out/up than the load
                if (!on[i]) { float d = f.nx[i]*k7.ux[i] + f.ny[i]*k7.uy[i] + f.nz[i]*k7.uz[i];
                    if (f.top[i] ? d > -0.1f : d < FpChin) continue;
                    wx[i] += (k7.tx[i] - wx[i]) * 0.5f; wy[i] += (k7.ty[i] - wy[i]) * 0.5f; wz[i] += (k7.tz[i] - wz[i]) * 0.5f; }
            for (int i = 0; i < f.n; i++) {                                       // bridle: 2 cm over the span
                float t = k7.rt[i]; if (on[i] || t <= 0.001f || t >= 0.999f) continue;
                int b = k7.rb[i];
                // The two planes through po, with normal pu×pc, bound the node's span. The node is
                // pushed so it sits at least 2 cm on the inner side of each. Nodes at the very
                // ends of the span (t near 0 or 1) are skipped.
                for (int e = 0; e < 2; e++) { Vector3 p = k7.po[b+e]; Vector3 u = Vector3.Cross(k7.pu[b+e], k7.pc[b+e]);
                    float along = (wx[i]-p.x)*u.x + (wy[i]-p.y)*u.y + (wz[i]-p.z)*u.z;
                    float over = e == 0 ? 0.02f - along : along + 0.02f; if (over <= 0f) continue;
                    float s = e == 0 ? over : -over; wx[i] += u.x*s; wy[i] += u.y*s; wz[i] += u.z*s; }
            }
        }

        static bool Line7(Fallen7 l, int k, int s, float len) { Fab f = l.f;
            Vector3 r = l.re[s]; float dx = f.x[k] - r.x, dy = f.y[k] - r.y, dz = f.z[k] - r.z;
            float d = Mathf.Sqrt(dx*dx + dy*dy + dz*dz);
            // Slack means under 99.5% of the rope length, and a zero-length tether is treated as
            // slack to avoid dividing by d.
            if (d < len * 0.995f || d < 1e-5f) return false;                  // slack: this tether is not tight
            if (d <= len)                                                     // taut, but not yet over its length
                return true;
            bool load = l.mode == 1 && !l.free || l.mode == 2 && l.age < SixE;  // trailing ropes do not carry the load yet
            // The overstretch is split along the rope. A loaded line moves only the node, and a
            // trailing one moves the node 85% and the riser end 15% toward it. For example, length
            // 2 and distance 2.1 move the node back 0.085 and the riser 0.015.
            float over = d - len, w = load ? 1f : 0.85f; float ux = dx/d, uy = dy/d, uz = dz/d;
            if (l.zz[k]) w = 0f;                                                // a line end in the wall stays put
            f.x[k] -= ux*over*w; f.y[k] -= uy*over*w; f.z[k] -= uz*over*w;      // and the node stops here
            if (!load) l.re[s] += new Vector3(ux, uy, uz) * (over * (1f - w));  // riser end drops to compensate
            return true;
        }

        /// <summary>
        /// a blends each node from its start position sx to its current x, so the mesh and ropes
        /// are drawn between physics steps.
        /// </summary>
        void Draw7(Fallen7 l, float a) { Fab f = l.f;
            if (f.mesh == null) return;
            for (int i = 0; i < f.v.Length; i++) { int k = f.vNode[i]; f.v[i] = new Vector3(f.sx[k] + (f.x[k]-f.sx[k])*a, f.sy[k] + (f.y[k]-f.sy[k])*a, f.sz[k] + (f.z[k]-f.sz[k])*a); }
            f.mesh.vertices = f.v; f.mesh.RecalculateNormals(); f.mesh.RecalculateBounds();
            int ln = 0;
            // Renderer slots are taken in a fixed order: side 0 then side 1, and for each side the
            // riser slot, then its lines in la order, then the bridle. The list of LineRenderers
            // must follow that order.
            for (int side = -1; side <= 1; side += 2) { int s = side < 0 ? 0 : 1;
                Rope7(l, ln++, l.re[s], l.re[s], FabFs);
                for (int i = 0; i < f.la.Length; i++) if (f.ls[i] == side) Rope7(l, ln++, NodeAt7(f, f.la[i], a), l.re[s], f.ll[i] * l.sc);
                Rope7(l, ln++, NodeAt7(f, f.ba[s], a), l.re[s], f.bl[s] * l.sc); }
        }
        static Vector3 NodeAt7(Fab f, int k, float a) { return new Vector3(f.sx[k] + (f.x[k]-f.sx[k])*a, f.sy[k] + (f.y[k]-f.sy[k])*a, f.sz[k] + (f.z[k]-f.sz[k])*a); }
        /// A rope drawn as a 6-segment sag (7 points), straight only once it is tight.
        static void Rope7(Fallen7 l, int i, Vector3 a, Vector3 b, float len) {
            if (i >= l.lines.Count || l.lines[i] == null) return; LineRenderer r = l.lines[i]; r.enabled = true;
            if (r.positionCount != 7) r.positionCount = 7;
            // The sag comes from the shallow-parabola length d + 8h²/(3d) solved for h. For
            // example, span 4 and length 4.3 give h = √0.45 ≈ 0.67 m. Once the rope is at full
            // length, h is 0 and the rope is straight.
            float d = (b - a).magnitude, dip = Mathf.Sqrt(Mathf.Max(0f, 3f * d * Mathf.Max(0f, len - d) / 8f));
            for (int p = 0; p < 7; p++) { float t = p / 6f; Vector3 q = Vector3.Lerp(a, b, t) + Vector3.down * (dip * 4f * t * (1f - t));
                // Every rope point is kept 3 cm above the ground height Floor7 gives there, looked
                // up from the higher end.
                q.y = Mathf.Max(q.y, Floor7(l, q.x, q.z, Mathf.Max(a.y, b.y)) + 0.03f); r.SetPosition(p, q); }
        }

        /// <summary>
        /// Lift slope per degree, so a lift coefficient divided by it gives an angle in degrees, as
        /// Flies6 does for _x6A.
        /// </summary>
        static float ClSlope6 { get { return 17.592918f / (2f + Mathf.Sqrt(11.84f)) * Mathf.Deg2Rad; } }

        void Air6(float dt, float g, float rho, float cdA) {
            float k = 0.5f * rho * cdA / 90f, speed = _vel.magnitude;
            // Gravity is added first and then drag divides the velocity implicitly by 1 +
            // k·speed·dt. A large drag area or time step slows the body but never reverses it.
            _vel = (_vel + Vector3.down * (g * dt)) / (1f + k * speed * dt);
        }
        /// <summary>
        /// Critically damped step of x toward the target at rate w, with v as its velocity. The
        /// update is closed form, so it stays stable for any dt.
        /// </summary>
        static void Crit6(ref float x, ref float v, float to, float w, float dt) {
            float off = x - to, decay = Mathf.Exp(-w * dt), step = (v + w * off) * dt;
            v = (v - w * step) * decay;
            x = to + (off + step) * decay;
        }
        void Fall6(float dt, float g, float air, float sy) {
            // Pushing the stick forward or back sets a target pose from -1 to 1, never below
            // AirBlend when not back. The pose eases toward it with a 0.5 s time constant, and
            // drag area blends from belly toward head-down or toward 0.6.
            float pose = sy < 0f ? -Mathf.Clamp01(-sy) : Mathf.Max(Mathf.Clamp01(sy), SwingDive.AirBlend);
            _x6Pose += (pose - _x6Pose) * (1f - Mathf.Exp(-dt / 0.5f));
            float cdA = _x6Pose >= 0f ? Mathf.Lerp(SixBelly, SixHead, _x6Pose) : Mathf.Lerp(SixBelly, 0.6f, -_x6Pose);
            float rho = Rho6(air, _pos);
            _x6Track += (Mathf.Clamp01(sy) * Mathf.Clamp01(SixTrack) * (1f - SwingDive.AirBlend) - _x6Track) * (1f - Mathf.Exp(-dt / 0.5f));
            if (_x6Track > 0.001f) cdA = Mathf.Lerp(cdA, SixTrackCdA, _x6Track);
            Air6(dt, g, rho, cdA);
            float speed = _vel.magnitude;
            if (_x6Track > 0.001f && speed > 1f) {
                Vector3 dir = _vel / speed, fwd = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
                // Tracking lift lies along the facing direction with the part along the velocity
                // removed. It is skipped at 1 m/s or less, or when facing and velocity are nearly
                // parallel.
                Vector3 lift = fwd - dir * Vector3.Dot(fwd, dir);
                if (lift.sqrMagnitude > 1e-4f) _vel += lift.normalized * (0.5f * rho * speed * speed * SixTrackClA * _x6Track / 90f * dt);
            }
        }
        void Open6Init() {
            _x6T = _x6Pc = _x6Ls = _x6F = _x6Drag = _x6PeakG = 0f;
            _x6Snatch = false;
            _x6Y = _pos.y;
            _x6Fold = _x6Coll = _x6FoldR = _x6CollR = 0f;
            _x6Collapsed = false;
            _x6Shake = 0f;
            _x6Avoid = 0f;
            // The opening heading comes from ClearYaw6 at 30, and the log notes it whenever it
            // differs from the body heading by more than 1°.
            _x6Yaw = ClearYaw6(_pos, _yaw, 30f, true);
            _bank = _pitchK = 0f;
            _x6B = _x6BV = _x6P = _x6PV = 0f;
            Ensure6();
            Debug.Log(string.Format("[SWING] parachute · style 6 pull at {0:0.0} m up, {1:0.0} m/s", Mathf.Max(0f, _pos.y - Ground(_pos)), _vel.magnitude)
                + (Mathf.Abs(Mathf.DeltaAngle(_yaw, _x6Yaw)) > 1f ? string.Format("; opening {0:0}° off his heading, away from a face", Mathf.DeltaAngle(_yaw, _x6Yaw)) : ""));
        }
        void Step6(float dt, Vector2 stick, bool aHeld, float air) {
            if (_phase == Phase.Opening) { Open6(dt, air); return; }
            Fly6(dt, stick, aHeld, air);
            if (_phase == Phase.Canopy) Fabric6Step(dt);
        }
        void Open6(float dt, float air) {
            float g = 9.81f * SwingSpace.GravityScale, rho = Rho6(air, _pos), speed = _vel.magnitude, t = Mathf.Max(0.3f, SixOpenTime);
            _x6T += dt;
            _yaw = Mathf.MoveTowardsAngle(_yaw, _x6Yaw, (_x6Snatch ? 120f : 300f) * dt);
            float cdA = SixBelly;
            if (_x6Pc < 1f) {                                                   // pilot chute catching air
                // Pilot chute progress is slower when the body is slow. With t = 3, the stage
                // takes about 0.78 s at 50 m/s (0.2 + 3/50 = 0.26 of t) and 2.85 s at 4 m/s or
                // less. Its drag only comes in after 40% progress.
                _x6Pc = Mathf.Min(1f, _x6Pc + dt / (t * (0.2f + 3f / Mathf.Max(speed, 4f))));
                cdA += SixPcCdA * Smooth01((_x6Pc - 0.4f) / 0.6f);
            } else if (_x6Ls < 1f) {                                            // line stretch
                // Line stretch takes 7.5·t divided by max(speed - 6, 2). At 50 m/s with t = 3 that
                // is about 0.51 s. Reaching 1 fires Snatch6 once.
                _x6Ls = Mathf.Min(1f, _x6Ls + dt * Mathf.Max(speed - 6f, 2f) / (7.5f * t));
                cdA += FabCpRam;
                if (_x6Ls >= 1f) Snatch6();
            } else {                                                            // inflation
                _x6F = Mathf.Min(1f, _x6F + dt * Mathf.Clamp(speed / BodyYawK, 1f, 2.5f) / t);
                // The canopy adds area with the square of inflation, but the drag area is capped
                // so deceleration stays within 4.5 g and never drops below 1.39. With q under 1
                // there is no cap.
                float canopy = Area6 * _x6F * _x6F, q = 0.5f * rho * speed * speed;
                float cap = q > 1f ? 4.5f * g * 90f / q : float.MaxValue;
                cdA = Mathf.Max(1.39f, Mathf.Min(1.24f + canopy, cap));
                _x6Drag = Mathf.Max(0f, cdA - SixBelly - SixPcCdA);
            }
            _x6PeakG = Mathf.Max(_x6PeakG, 0.5f * rho * cdA * speed * speed / 90f / g);
            Air6(dt, g, rho, cdA);
            if (_x6Snatch) {
                float k = Smooth01((_x6F - 0.35f) / 0.65f);
                Vector3 fwd = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward, flat = new Vector3(_vel.x, 0f, _vel.z);
                // Once the lines are taut, horizontal velocity is drawn toward the heading as
                // inflation passes 35%, at a rate rising to 2.5 per second.
                flat = Vector3.Lerp(flat, fwd * (Trim6(air) * SixPcCdA), 1f - Mathf.Exp(-dt * 2.5f * k));
                _vel.x = flat.x; _vel.z = flat.z;
            }
            _open = _x6F;
            // Opening hands over to flight only when fully inflated and either under 15 m/s or
            // more than six opening times after the pull.
            if (_x6F >= 1f && (_vel.magnitude < 15f || _x6T > 6f * t)) Flies6(air);
        }
        void Snatch6() {
            _x6Snatch = true;
            _x6Yaw = ClearYaw6(_pos, _x6Yaw, 30f, false);
            SwingSfx.Sea("line_taut", _pos + Vector3.up * 4f, FabCpRam, BodyYawK);
            SwingSfx.Sea("chute_open", _pos + Vector3.up * 5f, SixE, SixArea0);
        }
        void Flies6(float air) {
            _phase = Phase.Canopy;
            Vector3 fwd = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            // Forward airspeed starts as the horizontal velocity along the heading, held between 2
            // m/s and trim, and the sink rate starts as the vertical velocity.
            _x6U = Mathf.Clamp(Vector3.Dot(new Vector3(_vel.x, 0f, _vel.z), fwd), 2f, Trim6(air));
            _x6W = _vel.y;
            _x6C = _pos + Vector3.up * 7.85f;
            // The canopy centre starts 7.85 m overhead. Its previous position is set one fixed
            // step back along the body velocity, so it begins moving with the body.
            _x6CPrev = _x6C - _vel * Time.fixedDeltaTime;
            _x6CR = _x6C;
            _x6Phi = _x6PhiV = _x6PhiPrev = _x6PhiR = 0f;
            _x6Cp = _x6CpV = _x6CpPrev = _x6CpR = 0f;
            _x6Cc = 1f;
            _x6Spiral = 0f;
            _x6B = _x6BV = _x6P = _x6PV = 0f;
            _x6Kick = _x6KickV = 0f;
            _x6WindK = 0f;
            _x6Touch = 0f;
            _x6TogP = _x6Tog = _x6BrkP = _x6Brk = 0f;
            _toggle = _brakes = _risers = 0f;
            _x6R = 0f;
            _x6Roll = _x6RollPrev = _x6RollR = 0f;
            _x6Stalled = false;
            _x6WPrev = Vector3.zero;
            _x6BldT = -1f;
            _x6Adv = Vector3.zero;
            // Starting angle in degrees: the trim lift coefficient turned into an angle by the
            // lift slope, less 4.
            _x6A = -4f + Cl06(9.81f * SwingSpace.GravityScale) / ClSlope6;
            _x6GPrev = Mathf.Atan2(_x6W, Mathf.Max(_x6U, 0.5f)) * Mathf.Rad2Deg;
            Fabric6Begin();
            _x6Avoid = SixAvoidT;
            _x6Fresh = true;
            Debug.Log(string.Format("[SWING] parachute · style 6 open {0:0.00} s after the pull, {1:0.0} m below it, ", _x6T, _x6Y - _pos.y)
                + string.Format("{0:0} m up, {1:0.0} g at the most", Mathf.Max(0f, _pos.y - Ground(_pos)), _x6PeakG));
        }
        float Trim6(float air) {
            // A smaller canopy or thinner air flies faster. At half of SixArea0, trim rises by √2.
            return Mathf.Clamp(SixTrim, 6f, SixArea0) * Mathf.Sqrt(SixArea0 / Area6) * Mathf.Sqrt(SixRho0 / Rho6(air, _pos));
        }
        static float Cl06(float g) {
            // Returns the lift coefficient at which 0.5·SixRho0·trim²·SixArea0·Cl/90 equals
            // g·cos(atan 0.4), using the same /90 force scaling as Air6.
            float cos = Mathf.Cos(Mathf.Atan(0.4f)), trim = Mathf.Clamp(SixTrim, 6f, SixArea0);
            return 180f * g * cos / (SixRho0 * trim * trim * SixArea0);
        }
        /// <summary>
        /// Piecewise-linear lookup of the glide ratio over the SixPolC breakpoints, which must
        /// ascend. Inputs past either end take the end value, and a value halfway between two
        /// breakpoints gets the mean of their ratios.
        /// </summary>
        static float Ld6(float c) {
            if (c <= SixPolC[0]) return SixPolLd[0];
            for (int i = 1; i < SixPolC.Length; i++)
                if (c <= SixPolC[i]) return Mathf.Lerp(SixPolLd[i - 1], SixPolLd[i], (c - SixPolC[i - 1]) / (SixPolC[i] - SixPolC[i - 1]));
            return SixPolLd[SixPolLd.Length - 1];
        }
    }
}
