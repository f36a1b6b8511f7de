/*
 * Simulates each hind leg as a damped two-segment spring chain hung from its hip, and writes the
 * ankle point, toe direction, foot normal and curl into the leg slots _L[2] and _L[3]. The chain
 * runs only while hanging with soft legs or while airborne with a leg request. One-frame inputs
 * (floor, pump, per-leg walls and floors) are read and reset at the top, so the caller must supply
 * them again before every call. The first active frame seeds the chain from the drawn bones. Later
 * frames integrate knee and ankle in substeps, enforce floor, wall, hip-range, knee-angle and
 * world-capsule limits, then rate-limit the result in the hips' frame.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingPrimate
    {
        // ----- legs: two 3-link IK chains between climb points --------------
        void LegChains(float dt)
        {
            // hold needs soft legs, a held grip and the Hang act. air is tested only when hold is
            // false. The _legAir request is cleared right after it is read, so it must be raised
            // again every frame.
            bool hold = _legSoft && _held && act == Act.Hang;
            bool air = !hold && _legAir && act == Act.Air && _airNow;
            _legAir = false;
            // The chain runs only with positive a.clav and positive dt, since dt divides the
            // velocity and acceleration steps below.
            bool on = a.clav > 0 && (hold || air) && dt > 0;
            var floor = heldFloor;
            var pump = Mathf.Clamp01(heldPump);
            // NaN stands for no floor, so a frame without a fresh heldFloor sees no floor at all.
            heldFloor = float.NaN;
            heldPump = 0;
            var wallP0 = heldLegWallP[0]; var wallP1 = heldLegWallP[1];
            var wallN0 = heldLegWallN[0]; var wallN1 = heldLegWallN[1];
            float floor0 = heldLegFloor[0], floor1 = heldLegFloor[1];
            heldLegWallN[0] = heldLegWallN[1] = Vector3.zero;
            heldLegFloor[0] = heldLegFloor[1] = float.NaN;
            // The decay is dt/0.14 per call, so _lgOutT falls from 1 to zero after about 0.14 s of
            // frame time.
            if (_lgOutT > 0 && dt > 0) _lgOutT -= dt / 0.14f;

            if (!on)
            {
                // On the frame the chain switches off, each leg stores _lgAnDrawn minus _lgHpDrawn
                // minus (_L.at minus _Hp), and _lgOutT is set to 1. With inertia pending or _iw
                // above zero, the stored offset and _lgOutT are zero instead.
                if (_legOn && a.clav > 0) { for (int k = 0; k < 2; k++) _lgOut[k] = (_inertPending || _iw > 0) ? Vector3.zero : _lgAnDrawn[k] - _lgHpDrawn[k] - (_L[2 + k].at - _Hp[k]); _lgOutT = (_inertPending || _iw > 0) ? 0 : 1f; }
                _legOn = false;
                return;
            }
            // In the air the shared floor and the stored wall are dropped, and the per-leg soft
            // walls are skipped further down.
            if (air) { floor = float.NaN; _lgWall = false; }
            float s = size;
            float l0 = a.thigh * s, l1 = a.shin * s;
            // grav is floored at 1 so the pendulum rate root and the acceleration clamp can never
            // be zero.
            float grav = Mathf.Max(1, heldGravity);
            float p0 = HeldPace;
            var q = _hipsQ;
            var qInv = Quaternion.Inverse(q);
            var axSide = q * Vector3.right;
            // Only the first active frame seeds the chain; every later frame continues from the
            // stored _lgK, _lgF and their velocities.
            if (!_legOn)
            {
                for (int i = 0; i < 2; i++)
                {
                    // seed the chain from the drawn leg bones, else a default bent pose
                    var hp = _Kn[i] - _lgHpDrawn[i];
                    var ap = _lgAnDrawn[i] - _lgHpDrawn[i];
                    bool measured = false;
                    var bk = _b[SwingPrimateBody.LegBone(i, 0)];
                    var bf = _b[SwingPrimateBody.LegBone(i, 1)];
                    var bt = _b[SwingPrimateBody.LegBone(i, 2)];
                    if (bk != null && bf != null && bt != null)
                    {
                        var mh = bf.position - bk.position;
                        var ma = bt.position - bk.position;
                        // Bone measurements count only if both segments are non-degenerate, the
                        // thigh is under 1.5 l0, and the ankle reach is under 1.2 (l0 + l1).
                        // Otherwise the drawn offsets stay, and degenerate ones fall through to
                        // the default pose.
                        if (mh.sqrMagnitude > 1e-6f && (ma - mh).sqrMagnitude > 1e-6f
                            && mh.magnitude < 1.5f * l0 && ma.magnitude < 1.2f * (l0 + l1))
                        { hp = mh; ap = ma; measured = true; }
                    }
                    if (hp.sqrMagnitude < 1e-6f || (ap - hp).sqrMagnitude < 1e-6f)
                    {
                        hp = q * new Vector3(0, -0.9f, 0.4f) * l0;
                        ap = hp + q * new Vector3(0, -0.8f, -0.6f) * l1;
                    }
                    // Rescaling to exact segment lengths makes |k| = l0 and |f - k| = l1 from the
                    // first frame. Every constraint pass below restores these lengths.
                    hp = hp.normalized * l0;
                    ap = hp + (ap - hp).normalized * l1;
                    _lgK[i] = hp; _lgF[i] = ap;
                    _lgKv[i] = _lgFv[i] = Vector3.zero;
                    _lgHpSim[i] = _Hp[i];
                    // The seed hip velocity is the drawn-to-current hip displacement over dt. It
                    // is discarded when above 80 per second.
                    _lgHpV[i] = dt > 0 ? (_Hp[i] - _lgHpDrawn[i]) / dt : Vector3.zero;
                    _lgAcc[i] = Vector3.zero;
                    if (_lgHpV[i].sqrMagnitude > 80 * 80) _lgHpV[i] = Vector3.zero;
                    _lgToe[i] = _dirDrawn[2 + i].sqrMagnitude > 0.5f ? _dirDrawn[2 + i].normalized : q * new Vector3(0, -0.8f, 0.6f);
                    // Knee, shin and toe directions are stored in the hips' frame through qInv.
                    // This lets the turn-rate limit compare them to this frame's directions
                    // however the body has rotated.
                    _lgKl[i] = qInv * (hp / l0);
                    _lgSl[i] = qInv * ((ap - hp) / l1);
                    _lgTl[i] = qInv * _lgToe[i];
                    var wa = !measured ? Vector3.zero : Vector3.Cross(hp.normalized, (ap - hp).normalized);
                    // A measured hinge axis (thigh cross shin) is flipped to agree with _lgHDrawn.
                    // An unmeasured seed uses _lgHDrawn, or the side axis when that is short.
                    if (wa.sqrMagnitude > 0.01f && _lgHDrawn[i].sqrMagnitude > 0.5f && Vector3.Dot(wa, _lgHDrawn[i]) < 0) wa = -wa;
                    _lgHl[i] = qInv * (wa.sqrMagnitude > 0.01f ? wa.normalized : (_lgHDrawn[i].sqrMagnitude > 0.5f ? _lgHDrawn[i] : axSide));
                    _lgNl[i] = qInv * (_nDrawn[2 + i].sqrMagnitude > 0.5f ? _nDrawn[2 + i].normalized : q * Vector3.back);
                    _lgTuck[i] = Mathf.Clamp01(Mathf.Max(heldTuck, 0.9f * pump));
                }
                // Setting _lgQWas to q here makes the first frame's omega zero.
                _lgQWas = q;
                _legOn = true;
            }
            var omega = Vector3.zero;
            {
                var dq = q * Quaternion.Inverse(_lgQWas);
                dq.ToAngleAxis(out var ang, out var axis);
                // ToAngleAxis yields 0 to 360 degrees, so wrapping takes the short way round: 350
                // becomes -10. The resulting rate is capped at 14 rad/s.
                if (ang > 180) ang -= 360;
                if (!float.IsNaN(axis.x) && !float.IsInfinity(axis.x) && Mathf.Abs(ang) > 1e-4f)
                    omega = Vector3.ClampMagnitude(axis.normalized * (ang * Mathf.Deg2Rad / dt), 14f);
                _lgQWas = q;
            }
            float tAim = Mathf.Clamp01(Mathf.Max(heldTuck, Mathf.Max(0.9f * pump, BoundStance * _lgRise)));
            float dephase = Mathf.Clamp(ApeLegDephase, 0, 2);
            // Substeps run at roughly 240 Hz: dt = 1/60 gives n = 4 and hN = 1/240. Beyond dt =
            // 1/30 the cap of 8 makes each substep longer than 1/240.
            int n = Mathf.Clamp(Mathf.CeilToInt(dt * 240f), 1, 8);
            float hN = dt / n;
            float maxTurn = Mathf.Max(200, ApeLegTurnMost) * dt;
            for (int i = 0; i < 2; i++)
            {
                // bend puts the knee on opposite sides for the two legs. sym flips the sign of
                // every dephase offset, so the legs drift out of step.
                float bend = i == 0 ? -1 : 1, sym = i == 0 ? 1 : -1;
                var wallUsed = _lgWall;
                var wP = _lgWallP;
                var wN = _lgWallN;
                float fl = floor;
                if (!air)
                {
                    var soft = i == 0 ? wallN0 : wallN1;
                    var softP = i == 0 ? wallP0 : wallP1;
                    var sf = i == 0 ? floor0 : floor1;
                    // A soft wall whose normal is longer than 0.5 replaces the stored wall for
                    // this leg. A per-leg floor replaces the shared one only when it is higher.
                    if (soft.sqrMagnitude > 0.25f) { wallUsed = true; wP = softP; wN = soft; }
                    if (!float.IsNaN(sf)) { if (float.IsNaN(fl) || sf > fl) fl = sf; }
                }
                LegWallUsedN[i] = wallUsed ? wN : Vector3.zero;
                LegWallUsedP[i] = wP;
                // capsule radii for the knee and ankle contacts against floor and wall
                float capFootR = Mathf.Max(0.05f * s, 1.3f * a.legR * s);
                float capKneeR = Mathf.Max(0.045f * s, 0.95f * a.legR * s);
                {
                    // A raw hip velocity that jumps more than 45 from the filtered value is
                    // rejected, and the rest is smoothed with a 0.02 s time constant. Its change
                    // over dt is the hip acceleration, clamped to the lerp of the acceleration
                    // limits times grav.
                    var inst = (_Hp[i] - _lgHpSim[i]) / dt;
                    var prev = _lgHpV[i];
                    if ((inst - prev).sqrMagnitude > 45f * 45f) inst = prev;
                    _lgHpV[i] = Vector3.Lerp(prev, inst, 1f - Mathf.Exp(-dt / 0.02f));
                    _lgHpSim[i] = _Hp[i];
                    _lgAcc[i] = Vector3.ClampMagnitude(
                        (_lgHpV[i] - prev) / dt,
                        Mathf.Lerp(Mathf.Max(0, ApeLegAccMost), Mathf.Max(ApeLegAccMost, TrickAccMost), _trkW) * grav);
                }
                var hpV = Vector3.ClampMagnitude(_lgHpV[i], 60f);
                // Tuck eases toward tAim with time constant 0.028 p0, multiplied for leg 1 only by
                // 1 + 1.3 dephase. With dephase 1, leg 1 therefore takes 2.3 times as long.
                _lgTuck[i] += (tAim - _lgTuck[i]) * (1f - Mathf.Exp(-dt / (0.028f * p0 * (1 + (i == 0 ? 0 : 1.3f) * dephase))));
                float tuckShape = Smooth(_lgTuck[i]);
                float azHip = Mathf.Lerp(GirdleFwd + 5f * sym * dephase, 108f + 4f * sym * dephase, tuckShape);
                float elHip = Mathf.Lerp(42f + 9f * sym * dephase, 128f - 4f * sym * dephase, tuckShape);
                float yaw = Mathf.Lerp(8f, 14f, tuckShape);
                float cy = Mathf.Cos(yaw * Mathf.Deg2Rad), sy = Mathf.Sin(yaw * Mathf.Deg2Rad);
                float ca = Mathf.Cos(azHip * Mathf.Deg2Rad), sa = Mathf.Sin(azHip * Mathf.Deg2Rad);
                // In the hip frame, yaw splays the thigh sideways by bend and azHip swings it from
                // down toward forward. With yaw 8 and azHip 90, d0 is about (±0.14, 0, 0.99).
                var d0 = new Vector3(bend * sy, -cy * ca, cy * sa);
                var u = Vector3.right - d0 * d0.x;
                u = u.sqrMagnitude > 1e-6f ? u.normalized : Vector3.right;
                var v = Vector3.Cross(u, d0);
                // d1 is d0 rotated by elHip in the plane of d0 and v, where v is perpendicular to
                // both d0 and the side axis u. With dephase 0, elHip runs from 42 degrees untucked
                // to 128 fully tucked.
                var d1 = d0 * Mathf.Cos(elHip * Mathf.Deg2Rad) + v * Mathf.Sin(elHip * Mathf.Deg2Rad);
                var rest0 = q * d0 * l0;
                var rest1 = rest0 + q * d1 * l1;
                // root is the pendulum rate sqrt(grav / leg length): grav 9.81 and length 1 give
                // about 3.13. It scales freq and is also the lowest rate the damping uses.
                float root = Mathf.Sqrt(grav / Mathf.Max(0.05f, l0 + l1));
                float freq = Mathf.Lerp(Mathf.Max(0, ApeLegTone), Mathf.Max(0, ApeLegTuckTone), tuckShape) * root * (1 + 0.1f * sym * dephase);
                float zeta = Mathf.Lerp(Mathf.Clamp(ApeLegZeta, 0.05f, 2), 0.95f, tuckShape) * (1 - 0.12f * sym * dephase);
                // The quadratic drag is divided by size/17.5, floored at 0.2, so bigger bodies get
                // less drag.
                float dragK = Mathf.Max(0, ApeLegDrag) / Mathf.Max(0.2f, s / 17.5f);
                if (air)
                {
                    // In the air the rest pose becomes an IK reach toward _lgAirAt, clamped to
                    // 98.5% of full length. An empty target falls back to 80% of full length
                    // straight down.
                    var tgt = Vector3.ClampMagnitude(_lgAirAt[i], (l0 + l1) * 0.985f);
                    if (tgt.sqrMagnitude < 1e-6f) tgt = q * Vector3.down * (l0 + l1) * 0.8f;
                    rest0 = IK(Vector3.zero, tgt, l0, l1, q * new Vector3(bend * 0.18f, 0.8f, 0.5f));
                    rest1 = tgt;
                    freq = 0.75f * Mathf.Max(0, ApeLegTuckTone) * root * (1 + 0.1f * sym * dephase);
                    zeta = ChainLegK * (1 - 0.12f * sym * dephase);
                    if (_trk != 0) { freq = Mathf.Lerp(freq, Mathf.Max(freq, _trkTone * (1 + 0.1f * sym * dephase)), _trkW); zeta = Mathf.Lerp(zeta, Mathf.Max(zeta, 0.9f), _trkW); }
                }
                // k and f are relative to the hip, so the hip's own acceleration is subtracted
                // from gravity as a frame pseudo-force.
                var g = Vector3.down * grav - _lgAcc[i];
                var k = _lgK[i]; var f = _lgF[i];
                var kv = _lgKv[i]; var fv = _lgFv[i];
                var k0 = k; var f0 = f;
                // Floor height becomes a hip-relative limit raised by a capsule radius. With no
                // floor the limit is negative infinity.
                float footCap = float.IsNaN(fl) ? float.NegativeInfinity : fl + capFootR - _Hp[i].y;
                float kneeCap = float.IsNaN(fl) ? float.NegativeInfinity : fl + capKneeR - _Hp[i].y;
                var hDir = q * _lgHl[i];
                var kDirNow = k / l0;
                hDir -= kDirNow * Vector3.Dot(hDir, kDirNow);
                hDir = hDir.sqrMagnitude > 1e-6f ? hDir.normalized : axSide;
                var axSafe = axSide - kDirNow * Vector3.Dot(axSide, kDirNow);
                axSafe = axSafe.sqrMagnitude > 1e-6f ? axSafe.normalized : hDir;
                // The hinge axis is made perpendicular to the current thigh, then turned toward
                // the thigh-perpendicular side axis by at most maxTurn.
                var h = TurnToward(hDir, axSafe, maxTurn);
                var h0 = h;
                for (int s2 = 0; s2 < n; s2++)
                {
                    // Drag uses the world velocity (hip plus leg). Damping uses the velocity
                    // relative to the rotating hip frame, kv minus omega cross k, at rate
                    // max(freq, root), so a zero tone still damps.
                    var kvE = hpV + kv; var fvE = hpV + fv;
                    var ka = g - kvE * (dragK * kvE.magnitude) + (rest0 - k) * (freq * freq)
                             - (kv - Vector3.Cross(omega, k)) * (2 * zeta * Mathf.Max(freq, root));
                    var fa = g - fvE * (dragK * fvE.magnitude) + (rest1 - f) * (freq * freq)
                             - (fv - Vector3.Cross(omega, f)) * (2 * zeta * Mathf.Max(freq, root));
                    // semi-implicit Euler: velocity from the accel, then position
                    var kn = k + (kv + ka * hN) * hN;
                    var fn = f + (fv + fa * hN) * hN;
                    // Each pass pushes the knee out of floor and wall, restores its length and
                    // HipRange, applies the same limits to the ankle relative to the knee, then
                    // clamps the knee angle in the hinge plane.
                    for (int it = 0; it < 2; it++)
                    {
                        kn = OnFloor(kn, footCap, l0, q * Vector3.forward);
                        if (wallUsed) { var pene = capFootR - Vector3.Dot(_Hp[i] + kn - wP, wN); if (pene > 0) kn += wN * pene; }
                        kn = kn.sqrMagnitude > 1e-10f ? kn.normalized : q * d0;
                        kn = q * HipRange(qInv * kn, bend) * l0;
                        fn = kn + OnFloor(fn - kn, kneeCap - kn.y, l1, q * Vector3.forward);
                        if (wallUsed) { var pene = capKneeR - Vector3.Dot(_Hp[i] + fn - wP, wN); if (pene > 0) fn += wN * pene; }
                        var uK = kn / l0;
                        h = h0 - uK * Vector3.Dot(h0, uK);
                        h = h.sqrMagnitude > 1e-6f ? h.normalized : axSide;
                        var w = Vector3.Cross(h, uK);
                        var shin = fn - kn;
                        float bestA = Mathf.Atan2(Vector3.Dot(shin, w), Vector3.Dot(shin, uK)) * Mathf.Rad2Deg;
                        // An angle below -110 is treated as folded past the limit and snaps to the
                        // 140 maximum instead of swinging straight to 4.
                        if (bestA < -110) bestA = 140;
                        bestA = Mathf.Clamp(bestA, 4, 140);
                        fn = kn + (uK * Mathf.Cos(bestA * Mathf.Deg2Rad) + w * Mathf.Sin(bestA * Mathf.Deg2Rad)) * l1;
                    }
                    // Velocities are rebuilt from the constrained positions, so every push also
                    // cancels the motion that caused it.
                    kv = (kn - k) / hN; fv = (fn - f) / hN;
                    k = kn; f = fn;
                }
                // push both segments out of the world capsules every frame
                if (LegWorld != null)
                {
                    var footR = legCapR[0] > 0 ? legCapR[0] : 1.3f * a.legR * s;
                    var kneeR = legCapR[1] > 0 ? legCapR[1] : 0.95f * a.legR * s;
                    for (int it = 0; it < 2; it++)
                    {
                        var hp0 = _Hp[i];
                        var fk = LegWorld(hp0, hp0 + k, footR);
                        if (fk.w > 0.005f)
                        {
                            var nrm = new Vector3(fk.x, fk.y, fk.z);
                            float step = Mathf.Min(fk.w, 0.5f * l0);
                            k = (k + nrm * step).normalized * l0;
                            float vn = Vector3.Dot(kv, nrm);
                            if (vn < 0) kv -= nrm * vn;
                        }
                        var ff = LegWorld(hp0 + k, hp0 + f, kneeR);
                        if (ff.w > 0.005f)
                        {
                            var nrm = new Vector3(ff.x, ff.y, ff.z);
                            float step = Mathf.Min(ff.w, 0.5f * l1);
                            f += nrm * step;
                            float vn = Vector3.Dot(fv, nrm);
                            if (vn < 0) fv -= nrm * vn;
                        }
                        // Restores the shin length after the ankle push, keeping its direction.
                        f = k + (f - k).normalized * l1;
                    }
                }
                // turn-rate-limited: the hip and knee can't turn faster than ApeLegTurnMost allows
                var az = qInv * (k / l0);
                var azS = qInv * ((f - k) / l1);
                var dl = TurnToward(_lgKl[i], az, maxTurn);
                var dlf = TurnToward(_lgSl[i], azS, maxTurn);
                // If either direction was held back, the knee is rebuilt from the limited
                // direction and the ankle from the limited shin's angle in the hinge plane.
                // Velocities are then recomputed over the whole frame from the pre-substep k0 and
                // f0.
                if (dl != az || dlf != azS)
                {
                    k = q * dl * l0;
                    var u2 = k / l0;
                    h = h0 - u2 * Vector3.Dot(h0, u2);
                    h = h.sqrMagnitude > 1e-6f ? h.normalized : axSide;
                    var w2 = Vector3.Cross(h, u2);
                    var dlfW = q * dlf;
                    float ang = Mathf.Clamp(Mathf.Atan2(Vector3.Dot(dlfW, w2), Vector3.Dot(dlfW, u2)) * Mathf.Rad2Deg, 4f, 140f);
                    f = k + (u2 * Mathf.Cos(ang * Mathf.Deg2Rad) + w2 * Mathf.Sin(ang * Mathf.Deg2Rad)) * l1;
                    kv = (k - k0) / dt; fv = (f - f0) / dt;
                    az = qInv * (k / l0);
                    azS = qInv * ((f - k) / l1);
                }
                _lgKl[i] = az; _lgSl[i] = azS;
                if (LegWorld != null)
                {
                    var footR = legCapR[0] > 0 ? legCapR[0] : 1.3f * a.legR * s;
                    var kneeR = legCapR[1] > 0 ? legCapR[1] : 0.95f * a.legR * s;
                    var hp = _Hp[i];
                    var fk = LegWorld(hp, hp + k, footR);
                    // A second, gentler capsule pass caps each push at 17% of a segment.
                    if (fk.w > 0.005f) { k += new Vector3(fk.x, fk.y, fk.z) * Mathf.Min(fk.w, 0.17f * l0); k = k.normalized * l0; }
                    var ff = LegWorld(hp + k, hp + f, kneeR);
                    if (ff.w > 0.005f) f += new Vector3(ff.x, ff.y, ff.z) * Mathf.Min(ff.w, 0.17f * l1);
                    f = k + (f - k).normalized * l1;
                    // re-run the knee-angle clamp after the capsule push
                    {
                        var kd0 = k / l0;
                        var h1 = h - kd0 * Vector3.Dot(h, kd0);
                        h1 = h1.sqrMagnitude > 1e-6f ? h1.normalized : axSide;
                        var w1 = Vector3.Cross(h1, kd0);
                        var shin0 = f - k;
                        float af = Mathf.Atan2(Vector3.Dot(shin0, w1), Vector3.Dot(shin0, kd0)) * Mathf.Rad2Deg;
                        if (af < -110) af = 140;
                        float afC = Mathf.Clamp(af, 4f, 140f);
                        // The ankle is rebuilt only when the clamp changed the angle; an angle
                        // already in range leaves f untouched.
                        if (afC != af)
                            f = k + (kd0 * Mathf.Cos(afC * Mathf.Deg2Rad) + w1 * Mathf.Sin(afC * Mathf.Deg2Rad)) * l1;
                        // push the knee out and carry the shin along unchanged,
                        // without re-normalizing it
                        var ffWall = LegWorld(hp + k, hp + f, kneeR);
                        if (ffWall.w > 0.005f)
                        {
                            var push = new Vector3(ffWall.x, ffWall.y, ffWall.z) * Mathf.Min(ffWall.w, 0.17f * l1);
                            var shin1 = f - k;
                            k = (k + push).normalized * l0;
                            f = k + shin1;
                        }
                        // The local directions are refreshed after these pushes, so next frame's
                        // turn limit starts from the pushed pose.
                        _lgKl[i] = qInv * (k / l0);
                        _lgSl[i] = qInv * ((f - k) / l1);
                    }
                }
                _lgK[i] = k; _lgF[i] = f;
                _lgKv[i] = kv; _lgFv[i] = fv;
                _lgH[i] = h;
                _lgHl[i] = qInv * h;

                var ls = _L[2 + i];
                var uF = (f - k) / l1;
                var aw = Vector3.Cross(uF, h);
                // The resting foot points 0.56 along the shin and 0.83 along aw (perpendicular to
                // shin and hinge), about 56 degrees off the shin.
                var hint = uF * 0.56f + aw * 0.83f;
                hint = hint.normalized;
                var dirU = hpV + fv;
                var dirF = dirU - uF * Vector3.Dot(dirU, uF);
                // The foot leads against its velocity across the shin. That term shrinks as size
                // grows and is capped at 0.55.
                var lead = hint - Vector3.ClampMagnitude(dirF * (0.022f / Mathf.Sqrt(Mathf.Max(1, s / 3f))), 0.55f);
                lead = lead.normalized;
                // The toe eases with time constant 0.045 p0, lengthened by 25% per unit of dephase
                // for leg 1 only.
                var toe = Vector3.Slerp(_lgToe[i], lead, 1f - Mathf.Exp(-dt / (0.045f * p0 * (1 + 0.25f * (i == 0 ? 0 : 1) * dephase))));
                toe = toe.normalized;
                float swing = Vector3.Angle(hint, toe);
                // The toe is kept within 38 degrees of the hint: a 50 degree swing slerps by 38/50
                // = 0.76 and lands at 38.
                if (swing > 38f) { toe = Vector3.Slerp(hint, toe, 38f / swing); toe = toe.normalized; }
                var toeL = TurnToward(_lgTl[i], qInv * toe, maxTurn);
                toe = q * toeL;
                if (LegWorld != null)
                {
                    var toeR = Mathf.Max(0.02f * s, a.footLen * s);
                    var hp = _Hp[i];
                    var tp = LegWorld(hp + f, hp + f + toe * toeR, 0.5f * (legCapR[1] > 0 ? legCapR[1] : 0.95f * a.legR * s));
                    // A toe hitting the world is bent along the push normal by up to one foot
                    // length, then renormalized.
                    if (tp.w > 0.005f) { toe = (toe * toeR + new Vector3(tp.x, tp.y, tp.z) * Mathf.Min(tp.w, toeR)).normalized; toeL = qInv * toe; }
                }
                _lgTl[i] = toeL; _lgToe[i] = toe;
                var axRaw = Vector3.Cross(toe, h);
                // The foot normal is minus toe cross h, or minus aw when toe and hinge are nearly
                // parallel. It is then turned from last frame's normal, made perpendicular to the
                // toe, by at most maxTurn.
                var ax = axRaw.sqrMagnitude > 1e-8f ? -axRaw.normalized : -aw;
                var nr = q * _lgNl[i];
                nr -= toe * Vector3.Dot(nr, toe);
                nr = nr.sqrMagnitude > 1e-6f ? nr.normalized : ax;
                ax = TurnToward(nr, ax, maxTurn);
                _lgNl[i] = qInv * ax;
                ls.at = _Hp[i] + f;
                ls.dir = toe;
                ls.n = ax;
                // counter is the foot velocity along the normal divided by max(3, sqrt(grav *
                // size)). The curl target is 0.38 plus 0.2 at full tuck, minus BoundStance times
                // counter, clamped to 0.08 to 0.9, and approached at a rate of 6 per second.
                float counter = Vector3.Dot(dirU, ax) / Mathf.Max(3, Mathf.Sqrt(grav * Mathf.Max(1, s)));
                float curlTarget = Mathf.Clamp(0.38f + 0.2f * tuckShape - BoundStance * Mathf.Clamp(counter, -1f, 1f), 0.08f, 0.9f);
                ls.curl = Mathf.Lerp(ls.curl, curlTarget, 1f - Mathf.Exp(-dt * 6f));
                ls.down = false;
                ls.swing = false;
                ls.vInit = false;
                _offL[2 + i] = Vector3.zero;
            }
        }

    }
}
