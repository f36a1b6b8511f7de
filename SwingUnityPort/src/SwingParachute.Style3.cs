using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public sealed partial class SwingParachute : MonoBehaviour
    {
        /// Could the canopy fail him here? True while style 3 to 5 is still opening slowly or too fast,
        /// or while the canopy is collapsed, caught, or folded past 0.7.
        bool Unopened3 => _style >= 3 && _style < 6 && (
            _phase == Phase.Opening && (_o3S < FabCpRam || _vel.magnitude > BodyYawK)
            || _cr == Crash.Collapse || _cr >= Crash.Snag || _cr == Crash.Fold && _crFold > 0.7f);

        /// Style 3 opening: the body falls with drag while the pack comes out; once the lines come taut
        /// the canopy spreads, braking his fall and turning his drift the way he faces.
        void Open3(float dt, float air)
        {
            Style3Entries++;
            float g = 9.81f * SwingSpace.GravityScale;
            _o3T += dt;
            float v = _vel.magnitude;
            // K = g/3025 is g/55², so the quadratic drag balances gravity at 55 m/s times
            // 1/sqrt(air); with air = 1 he falls no faster than 55 m/s.
            float K = g / 3025f * air;
            _vel += (Vector3.down * g - _vel * (K * v)) * dt;
            // The lines come taut 0.45 s after _o3Pc; before that only gravity and body drag act
            // and _o3S stays where it was.
            if (_o3T >= _o3Pc + 0.45f)
            {
                // The snatch sounds and shake fire once per opening; _o3Snatch is never cleared
                // here, so a later opening depends on it being reset elsewhere.
                if (!_o3Snatch)
                {
                    _o3Snatch = true;
                    SwingSfx.Sea("line_taut", _pos + Vector3.up * 4f, FabCpRam, BodyYawK);
                    SwingSfx.Sea("chute_open", _pos + Vector3.up * 5f, SixE, SixArea0);
                    _shake = Mathf.Max(_shake, 0.5f);
                }
                // Spread speed scales with airspeed, clamped: at 11 m/s the rate is 0.6 per second
                // (about 1.7 s to full), at 27.5 m/s or more it is 1.25 (0.8 s).
                _o3S = Mathf.Min(1f, _o3S + dt * Mathf.Clamp(v / 22f, 0.6f, 1.25f));
                // Squaring makes the canopy brake weakly at first; at half spread it gives a
                // quarter of the force.
                float a = _o3S * _o3S;
                v = _vel.magnitude;
                // The braking force is capped at 4.5 g so a fast opening cannot jerk him harder
                // than that, whatever O3KFull is.
                float force = Mathf.Min(O3KFull * a * v * v, 4.5f * g);
                // The guard keeps the division by v off a near-zero speed; the force only slows
                // him along his path and never reverses it.
                if (v > FpChin) _vel -= _vel / v * (force * dt);
                Vector3 fwd = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;     // he opens where he points
                Vector3 hv = new(_vel.x, 0f, _vel.z);
                // Horizontal drift is pulled toward his facing at no less than 6.6 m/s, and the
                // pull strengthens with spread (rate 2.5·a per second).
                hv = Vector3.Lerp(hv, fwd * Mathf.Max(hv.magnitude, 6.6000004f), 1f - Mathf.Exp(-dt * 2.5f * a));
                _vel.x = hv.x; _vel.z = hv.z;
            }
            _open = _o3S;
            // The phase can only change once the canopy is fully spread; the 3 s limit keeps a
            // steep dive from holding it in Opening.
            if (_o3S >= 1f)
            {
                // fully spread: flying once the fall has slowed, or after 3 s regardless
                if (_vel.y > -9f || _o3T > _o3Pc + 0.45f + 3f)
                {
                    _phase = Phase.Canopy;
                    Vector3 fwd = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
                    // Forward airspeed is what he carries along his facing, kept between 3 and
                    // BodyYawK, so moving backward still starts him flying forward.
                    _V = Mathf.Clamp(Vector3.Dot(new Vector3(_vel.x, 0f, _vel.z), fwd), 3f, BodyYawK);
                    _vy = _vel.y;
                    SwStart();
                    Debug.Log($"[SWING] parachute · style 3 open {_o3T:0.00} s after the pull, {_o3Y - _pos.y:0.0} m below it, {Mathf.Max(0f, _pos.y - Ground(_pos)):0} m up");
                }
            }
        }

        /// Sets up the canopy pendulum: harness at his shoulders, canopy straight above.
        void S3Start()
        {
            Style3Entries++;
            // The canopy sits 7.85 m above his feet and the harness 1.45 m above them; these
            // offsets recur in Pend3, AfterMove3 and Hang3 and must stay in step.
            _s3S = _pos;
            _s3H = _pos + Vector3.up * 1.45f;
            _s3H0 = _s3H;
            _s3Prev = _pos;
            _s3C = _pos + Vector3.up * 7.8500004f;
            _s3Top = _s3C;
            // The harness starts with his current velocity so the handover into the pendulum is
            // smooth.
            _s3HV = _vel;
            _s3Slack = 0f;
            _s3Load = 1f;
            _s3Up = Vector3.up;
        }

        /// Moves the canopy, sweeps it against the world, then swings him under it.
        void Pend3(float dt)
        {
            Style3Entries++;
            Vector3 v0 = _vel;
            Vector3 end = _s3C + v0 * dt;
            SweepCanopy(_s3C, ref end, v0);
            // When the sweep has just caught the canopy, the free swing is skipped this step and
            // Hang3 takes over.
            if (_cr >= Crash.Snag) { Hang3(dt); return; }                        // a caught canopy ends all this
            // The canopy's velocity is taken after the sweep, so a slide along a wall feeds the
            // swing rather than the intended motion.
            Vector3 v = (end - _s3C) / dt; _s3C = end;
            _s3S = end - Vector3.up * 7.8500004f;
            // Style 3 shortens the lines by up to 20% as the canopy collapses; style 4 and up keep
            // them full length.
            float len = _style >= 4 ? LineLen : LineLen * (1f - 0.2f * _crColl);
            Swing3(dt, end, v, len, _style >= 4 ? Swing4Damp : 0.5f);
        }

        /// The harness as a pendulum bob on a line of length `len` from `top`.
        void Swing3(float dt, Vector3 top, Vector3 topV, float len, float damp)
        {
            float g = 9.81f * SwingSpace.GravityScale;
            float K = g / 3025f;
            _s3Top = top; _s3H0 = _s3H;
            // Same drag law as the opening fall, with air fixed at 1, so a slack line gives free
            // fall capped near 55 m/s.
            _s3HV += (Vector3.down * g - _s3HV * (K * _s3HV.magnitude)) * dt;
            Vector3 hh = _s3H + _s3HV * dt;
            Vector3 d = hh - top; float dl = d.magnitude;
            Vector3 minH = dl > 1e-4f ? d / dl : Vector3.down;                  // from the canopy toward the harness
            // Slack is 0 with a taut line and reaches 1 once the harness is Swing4Damp closer than
            // the line length.
            _s3Slack = Mathf.Clamp01((len - dl) / Swing4Damp);
            float n = 0f;
            if (dl > len)                                                      // the line is taut: pull the harness back onto it
            {
                Vector3 P = top + minH * len; n = (P - hh).magnitude;
                // Style 3 pulls the harness back by at most 0.15 m per step, so a long overshoot
                // takes several steps; style 4 snaps it straight to the line.
                hh = n <= 0.15f || _style >= 4 ? P : hh + (P - hh) / n * 0.15f;
            }
            // Load is the line's pull in g, from the correction distance over dt²; it is capped at
            // 8 and smoothed over about 0.15 s.
            _s3Load = Mathf.Lerp(_s3Load, Mathf.Min(8f, n / (dt * dt) / g), 1f - Mathf.Exp(-dt / 0.15f));
            var w = (hh - _s3H) / dt - _s3HV;                                    // what the line does to his velocity
            var Z = 9f * g * dt;
            // Caps the velocity change from the line at 9 g per step so a sudden snap does not
            // fling him.
            if (w.sqrMagnitude > Z * Z) w = w.normalized * Z;                   // 9g
            _s3HV += w;
            var r = _s3HV - topV;                                              // swing relative to the canopy, across the line
            // Only the sideways part of the relative motion is damped; motion along the line is
            // left to the constraint.
            r -= minH * Vector3.Dot(r, minH);
            _s3HV -= r * (1f - Mathf.Exp(-dt * damp));
            var cmd = -minH;
            _s3Up = Vector3.Slerp(_s3Up, cmd, 1f - Mathf.Exp(-dt * 6f));
            Vector3 up = _s3Up;
            // Bank and pitch are measured in his own heading frame: the body yaw for style 4 and
            // up, the flight yaw for style 3.
            Vector3 localUp = Quaternion.Inverse(Quaternion.Euler(0f, _style >= 4 ? _byaw : _yaw, 0f)) * up;
            _bank = Mathf.Asin(Mathf.Clamp(localUp.x, -1f, 1f)) * Mathf.Rad2Deg;
            // The FabFs floor on the vertical part keeps pitch defined when the line is near
            // horizontal; the result is ±70° scaled down to ±11.7.
            _pitchK = Mathf.Clamp(Mathf.Atan2(localUp.z, Mathf.Max(FabFs, localUp.y)) * Mathf.Rad2Deg, -70f, 70f) / 6f;
            Vector3 hb = hh - up * 1.45f;
            _s3Prev = _pos;
            // His velocity is derived from where the harness put him, so the body follows the
            // pendulum rather than its own physics.
            _vel = (hb - _pos) / dt;
            _s3H = hh;
        }

        /// After the body has moved: the harness follows him, and if he was pushed off the line the
        /// canopy either drapes over a roof edge or is pulled after him.
        void AfterMove3(float dt)
        {
            if (_phase != Phase.Canopy) return;
            Style3Entries++;
            Vector3 target = _pos + _s3Up * 1.45f;
            // More than 5 cm (0.0025 = 0.05²) between where the harness should be and where it was
            // means he was pushed off the line.
            bool tangentT = (target - _s3H).sqrMagnitude > 0.0025f;
            _s3H = target;
            _s3HV = (_s3H - _s3H0) / dt;
            if (tangentT && _cr < Crash.Snag)
            {
                float e = Ground(new Vector3(_s3C.x, _s3C.y + .5f, _s3C.z));
                // There must be a roof above the harness and below the canopy, with an edge toward
                // him, before the canopy drapes.
                if (e > _s3H.y + .5f && e < _s3C.y && FindEdge(new Vector3(_s3C.x, e, _s3C.z), out Vector3 edge, out Vector3 og))
                {
                    if (_style >= 4) OffEdge4(edge, og, 0f);
                    else Drape3(new Vector3(_s3C.x, e, _s3C.z), edge, og);
                    return;
                }
                // he got too far from the canopy: drag it after him
                Vector3 L = _s3C - _s3H; if (L.magnitude > 6.7000003f) { _s3C = _s3H + L.normalized * 6.7000003f; _s3S = _s3C - Vector3.up * 7.8500004f; _swU *= FabCpRam; }
            }
        }

        /// Sweeps the canopy's centre and both tips from `from` to `to`; on the nearest hit hands over to `CanopyHit`.
        void SweepCanopy(Vector3 from, ref Vector3 to, Vector3 sysV)
        {
            Vector3 d = to - from; float nm = d.magnitude;
            if (nm < 1e-4f) return;
            Vector3 f = d / nm;
            Vector3 r = Quaternion.Euler(0f, _yaw, 0f) * Vector3.right;
            float best = float.MaxValue; RaycastHit bh = default; int bs = 0;
            // The tips spread from 3.6 m toward SixSwingW as the canopy collapses, and hang 1.1 m
            // below the centre.
            float span = Mathf.Lerp(3.6f, SixSwingW, _crColl);
            for (int s = -1; s <= 1; s++)
            {
                if (s != 0 && _cr == Crash.Fold && s == (int)_crSide && _crFold > .5f) continue; // this side's already laid down
                var o = s == 0 ? Vector3.zero : r * (s * span) - Vector3.up * 1.1f; // the tip's offset off the centre
                if (Physics.SphereCast(from + o, s == 0 ? 1f : SixE, f, out RaycastHit h, nm, Env, QueryTriggerInteraction.Ignore)
                    && h.distance < best) { best = h.distance; bh = h; bs = s; }
            }
            if (best == float.MaxValue) return;   // flies through
            // The contact point is backed off by FabFs so the canopy rests just short of the
            // surface instead of inside it.
            CanopyHit(bh, bs, from + f * Mathf.Max(0f, best - FabFs), ref to, sysV);
        }

        /// The sweep hit a surface: slide along it, then fold, collapse, catch or drape depending on what it is.
        void CanopyHit(RaycastHit hit, int side, Vector3 at, ref Vector3 to, Vector3 sysV)
        {
            Style3Entries++;
            Vector3 n = hit.normal;
            Vector3 nh = new(n.x, 0f, n.z);
            float speed = sysV.magnitude;
            float vn = Mathf.Max(0f, -Vector3.Dot(sysV, n));                  // speed into the surface
            // Only motion into the surface is removed; the rest slides along it.
            Vector3 e = to - at; to = at + e - n * Mathf.Min(0f, Vector3.Dot(e, n)); // drop the part that goes into it
            // A collapsed canopy only slides; it does not fold, catch or drape again.
            if (_cr == Crash.Collapse) return;
            if (_style >= 4) { Clip4(hit, side, at, ref to, sysV, vn, speed); return; }
            if (n.y > 0.55f)                                                  // a roof or the ground
            {
                // A roof drapes the canopy only when he is already more than 1 m below the hit and
                // an edge lies toward him; otherwise the canopy rests 1 m above it and folds.
                if (_s3H.y < hit.point.y - 1f && FindEdge(hit.point, out Vector3 edge, out Vector3 edgeOut))
                { Drape3(hit.point, edge, edgeOut); return; }
                to.y = Mathf.Max(to.y, hit.point.y + 1f);
                Fold3(side != 0 ? side : 1, 0.3f, vn, hit.point);
                return;
            }
            bool thin = nh.sqrMagnitude > 0.01f && Thin(hit, nh.normalized);
            // A downward-facing surface, a pole or an overhang catches the canopy; only a pole
            // gives a wrap.
            if (n.y < -.5f || thin || Overhang(hit, nh))
            { Catch3(hit, thin ? Crash.Wrap : Crash.Snag, vn); return; }
            Vector3 aw = nh.normalized;
            Vector3 aR = Quaternion.Euler(0f, _yaw, 0f) * Vector3.right;
            int mySide = side != 0 ? side : (Vector3.Dot(-aw, aR) >= 0f ? 1 : -1);
            float loadK = vn / Mathf.Max(speed, 0.5f);
            // A head-on centre hit taking more than 60% of its speed into the face, or any hit
            // faster than CollapseInto, collapses it; a glancing one folds a side, 0.15 plus 1/12
            // for each m/s.
            if ((side == 0 && loadK > .6f) || vn > CollapseInto) Collapse3(vn, hit.point);
            else Fold3(mySide, Mathf.Clamp01(0.15f + vn / 12f), vn, hit.point);
            _swU = Mathf.Max(2f, _swU - vn * SixE);
            // turn the heading away from the wall
            Vector3 f = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            float vf = Vector3.Dot(f, aw);
            // Only a heading into the wall is turned, 60% of the way toward running along it.
            if (vf < 0f) { Vector3 fn = (f - aw * vf).normalized; _yaw = Mathf.LerpAngle(_yaw, Mathf.Atan2(fn.x, fn.z) * Mathf.Rad2Deg, 0.6f); }
        }

        /// Is the hit thing narrow, like a pole: nothing there a little to either side of the hit?
        bool Thin(RaycastHit hit, Vector3 f)
        {
            Vector3 across = Vector3.Cross(Vector3.up, f);
            Vector3 p = hit.point + f * SixE;
            float w = TeaseTime;
            return !Physics.Raycast(p + across * w, -f, SwCFlare, Env, QueryTriggerInteraction.Ignore)
                && !Physics.Raycast(p - across * w, -f, SwCFlare, Env, QueryTriggerInteraction.Ignore);
        }

        /// Is the hit face an overhang: nothing below it to stand in front of?
        bool Overhang(RaycastHit hit, Vector3 nh)
        {
            if (nh.sqrMagnitude < 0.01f) return true;
            Vector3 out0 = nh.normalized;
            Vector3 p = hit.point + out0 * 0.3f;
            return !Physics.Raycast(p - Vector3.up * 2.5f, -out0, SixGMax, Env, QueryTriggerInteraction.Ignore)
                && !Physics.Raycast(p - Vector3.up * 4.5f, -out0, SixGMax, Env, QueryTriggerInteraction.Ignore);
        }

        /// Walks the roof from `onRoof` toward him until the ground drops away; that is the edge.
        bool FindEdge(Vector3 onRoof, out Vector3 edge, out Vector3 edgeOut)
        {
            Vector3 toHim = _s3H - onRoof;
            toHim.y = 0f;
            edge = onRoof;
            edgeOut = Vector3.zero;
            if (toHim.sqrMagnitude < 1e-4f) return false;
            Vector3 dir = toHim.normalized;
            Vector3 last = onRoof;
            // The search goes 14 m in 0.5 m steps; a drop of more than 2 m marks the edge at the
            // last step still on the roof.
            for (float s = 0.5f; s <= 14f; s += 0.5f)
            {
                Vector3 p = onRoof + dir * s;
                if (Ground(new Vector3(p.x, onRoof.y + 0.5f, p.z)) < onRoof.y - 2f)
                {
                    edge = new Vector3(last.x, onRoof.y, last.z);
                    edgeOut = dir;
                    return true;
                }
                last = p;
            }
            return false;
        }

        /// One side of the canopy folds in by `amount`; past 0.85 the whole canopy goes.
        void Fold3(int side, float amount, float into, Vector3 at)
        {
            // A weaker hit on the other side leaves a deeper fold alone.
            if (_cr == Crash.Fold && side != (int)_crSide && _crFold > amount) return;
            bool wasFold = _cr == Crash.Fold;
            float before = wasFold ? _crFold : 0f;
            _cr = Crash.Fold;
            _crSide = side;
            _crFold = Mathf.Max(before, amount);
            _crT = 0f;
            // Deepening an existing fold by less than FpChin makes no sound or log, so scraping
            // along a face does not repeat them.
            if (wasFold && _crFold < before + FpChin) return;
            SwingSfx.Sea("impact_fabric", at, 0.4f + Mathf.Clamp01(into / 10f) * 0.6f, 14f);
            Debug.Log($"[SWING] parachute · style 3: its {(side > 0 ? "right" : "left")} side folds ({_crFold:0.00}) on a face, {into:0.0} m/s into it");
            if (_crFold > 0.85f) Collapse3(into, at);
        }

        void Collapse3(float into, Vector3 at)
        {
            _cr = Crash.Collapse;
            _crT = 0f;
            _swStall = 0f;
            SwingSfx.Sea("impact_fabric", at, 1f, BodyYawK);
            SwingSfx.Sea("whoosh", at, 0.6f, 12f);
            _shake = Mathf.Max(_shake, 0.5f);
            Debug.Log($"[SWING] parachute · style 3: the canopy collapses on a face, {into:0.0} m/s into it, {Mathf.Max(0f, _pos.y - Ground(_pos)):0} m up");
        }

        /// The canopy snags or wraps at the hit: it stays anchored there and he hangs under it.
        void Catch3(RaycastHit hit, Crash how, float into)
        {
            _cr = how;
            _crT = 0f;
            _swStall = 0f;
            Vector3 flat = new(hit.normal.x, 0f, hit.normal.z);
            _s3AN = flat.sqrMagnitude > 1e-4f ? flat.normalized : Vector3.up;
            _s3A = how == Crash.Wrap ? hit.point - _s3AN * 0.15f : hit.point + hit.normal * 0.15f;
            _s3L = Mathf.Max(2f, (_s3H - _s3A).magnitude);
            _s3C = _s3A;
            SwingSfx.Sea("impact_fabric", hit.point, 1f, BodyYawK);
            SwingSfx.Sea("line_taut", hit.point, SixE, 12f);
            if (how == Crash.Wrap) SwingSfx.Sea("impact_metal", hit.point, 0.6f, 12f);
            _shake = Mathf.Max(_shake, 0.45f);
            Debug.Log($"[SWING] parachute · style 3: the canopy {(how == Crash.Wrap ? "wraps a pole" : "snags")} ({hit.collider.name}) with him {Mathf.Max(0f, _pos.y - Ground(_pos)):0} m up, {into:0.0} m/s into it; he swings on in under it");
        }

        /// The canopy lies on a roof and he hangs below its edge; it slides toward the edge over time.
        void Drape3(Vector3 onRoof, Vector3 edge, Vector3 edgeOut)
        {
            _cr = Crash.Drape;
            _crT = 0f;
            _swStall = 0f;
            _s3A = edge + edgeOut * FpChin;
            _s3AN = edgeOut;
            _s3Lie = onRoof - edgeOut * SixAvoidT;
            _crDrag = Mathf.Max(SixAvoidT, new Vector2(onRoof.x - edge.x, onRoof.z - edge.z).magnitude + SixAvoidT);
            _s3L = Mathf.Max(SixAvoidT, (_s3H - _s3A).magnitude);
            _s3C = _s3A;
            SwingSfx.Sea("impact_fabric", onRoof, FabCpRam, BodyYawK);
            Debug.Log($"[SWING] parachute · style 3: the canopy drapes over a roof's edge {edge.y - _pos.y:0.0} m over him; {_crDrag:0.0} m of roof to drag it over");
        }

        /// What a folded or collapsed canopy does to the wing, and how it recovers.
        void Crash3Wing(float dt, float air, ref float cCmd, ref float ldK)
        {
            Style3Entries++;
            _crT += dt;
            if (_cr == Crash.Fold)
            {
                cCmd *= 1f - 0.45f * _crFold;
                ldK *= 1f - 0.35f * _crFold;
                // The fold only clears in airflow above 7 after 0.4 s, at 0.5 per second: a 0.6
                // fold takes about 1.2 s more.
                if (air > 7f && _crT > 0.4f) _crFold = Mathf.Max(0f, _crFold - dt * 0.5f);
                if (_crFold <= 0.02f)
                {
                    _cr = Crash.None;
                    _crFold = 0f;
                    SwingSfx.Sea("sail_fill", _canopy != null ? _canopy.position : _pos, FabCpRam, 14f);
                    Debug.Log("[SWING] parachute · style 3: the canopy fills again");
                }
            }
            else if (_cr == Crash.Collapse)
            {
                cCmd = FpTilt;
                ldK *= 0.35f;
                float height = _pos.y - Ground(_pos);
                // Re-inflation needs time, more than 45 m of height and 4 m of clear air round the
                // canopy; it returns as a 0.6 fold, not fully open.
                if (_crT > SixGMax && height > 45f && !Physics.CheckSphere(_s3C, 4f, Env, QueryTriggerInteraction.Ignore))
                {
                    _cr = Crash.Fold;
                    _crFold = 0.6f;
                    _crT = 0f;
                    SwingSfx.Sea("chute_open", _canopy != null ? _canopy.position : _pos, 0.7f, 18f);
                    Debug.Log($"[SWING] parachute · style 3: the canopy re-inflates {height:0} m up");
                }
            }
            _crColl = Mathf.MoveTowards(_crColl, _cr == Crash.Collapse ? 1f : 0f, dt * (_cr == Crash.Collapse ? 3f : SixAvoidT));
        }

        /// He hangs under a caught canopy.
        void Hang3(float dt)
        {
            Style3Entries++;
            _crT += dt;
            if (_style >= 4)
            {
                Swing3(dt, _s3A, Vector3.zero, LineLen, 2.5f);
                _s3C = _s3A;
                _s3S = _s3H - Vector3.up * 1.45f;
                _swU = 1f; _swW = 0f; _swLift = 0f;
                return;
            }
            // A wrap winds the line in toward 3.84 m; a snag only lets out anything above 7 m.
            if (_cr == Crash.Wrap) _s3L = Mathf.MoveTowards(_s3L, 3.8400002f, dt * SixAvoidT);
            if (_cr == Crash.Snag && _s3L > 7f) _s3L = Mathf.MoveTowards(_s3L, 7f, dt * 2f);
            if (_cr == Crash.Drape)
            {
                float hold = Mathf.Max(0f, Vector3.Dot(Wind(), -_s3AN)) * 0.15f;   // wind against the edge holds it back
                // The canopy slides 1.1 m/s toward the edge, less with wind against the edge;
                // enough wind stops it.
                float slide = Mathf.Max(0f, 1.1f - hold) * dt;
                _crDrag -= slide;
                // He sinks with the slide but hangs no lower than 9.4 m.
                _s3L = Mathf.Min(9.4f, _s3L + slide);
                _s3Lie += _s3AN * slide;
                // Once the roof runs out the canopy falls off collapsed, just past the edge, and
                // he faces away from the building.
                if (_crDrag <= 0f)
                {
                    _cr = Crash.Collapse;
                    _crT = 0f;
                    _crColl = 1f;
                    _s3C = _s3A + _s3AN * 0.5f;
                    _s3S = _s3C - Vector3.up * 7.8500004f;
                    _yaw = Mathf.Atan2(_s3AN.x, _s3AN.z) * Mathf.Rad2Deg;
                    _swU = SixAvoidT;
                    _swW = -1f;
                    Debug.Log("[SWING] parachute · style 3: the canopy comes over the edge after him");
                    Swing3(dt, _s3C, Vector3.zero, LineLen, 0.4f);
                    return;
                }
            }
            Swing3(dt, _s3A, Vector3.zero, _s3L, 0.35f);
            _s3C = _s3A;
            _s3S = _s3H - Vector3.up * 1.45f;
            _swU = 1f; _swW = 0f; _swLift = 0f;
        }

        /// He reached the ground before the canopy flew.
        void Hit3(bool hit, Vector3 vel)
        {
            if (!hit) return;
            Style3Entries++;
            float down = Mathf.Max(0f, -vel.y);
            Debug.Log($"[SWING] parachute · style 3: down before the canopy flew, {down:0.0} m/s");
            SwingPlayerDamage.Slammed(down, "the ground, the chute not open", true);
        }

        void WreckMark3(Vector3 at, Vector3 normal)
        {
            if (_style < 3 || !Deployed) return;
            _wrecking3 = true;
            _wreck3P = at;
            _wreck3N = normal;
        }
    }
}
