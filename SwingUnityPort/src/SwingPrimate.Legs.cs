/*
 * Poses each leg's bones from its hip point and an ankle goal. The goal is kept within reach; then
 * either the soft-IK knee, foot and bend vectors (_lgK, _lgF, _lgH) are used, or a knee is solved
 * by IKKept and pushed out of any LegWorld contacts. The drawn hip, knee, ankle and bend are
 * cached so KneeBend can read the last pose. Static helpers turn a vector by a capped angle, clamp
 * a hip direction into a range, and lift a vector onto a floor height.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingPrimate
    {
        /// <summary>
        /// Leg i uses slot 2 + i of the per-limb arrays (_L, _offL, _pinHas, _bendWas, _offDir,
        /// _offN, _dirDrawn, _nDrawn) and slot i of the leg-only arrays.
        /// </summary>
        void Leg(int i)
        {
            float sz = size;
            Limb L = _L[2 + i];
            Vector3 ax = _hipsQ * Vector3.right, fw = _hipsQ * Vector3.forward, up = _hipsQ * Vector3.up;
            Vector3 hip = _Hp[i];
            float lf = a.thigh * sz, lsh = a.shin * sz;
            Vector3 an = L.at + _offL[2 + i] * _iw;
            // The eased _lgOut enters the ankle goal, never _offL.
            if (_lgOutT > 0f && !_legOn)
            {
                an = an + _lgOut[i] * Smooth(_lgOutT);
            }
            Vector3 gv = an - hip;
            // With thigh 0.5 and shin 0.5 at size 1, mx is 0.9995, so a goal 1.2 from the hip is
            // pulled back along the same line to 0.9995.
            float mx = (lf + lsh) * 0.9995f;
            if (gv.magnitude > mx) { an = hip + gv.normalized * mx; }
            // The knee hint points mostly up and forward, tipped outward: toward -right for leg 0
            // and +right for leg 1.
            Vector3 aim0 = up * 0.8f + fw * 0.5f + (i == 0 ? -ax : ax) * 0.18f;
            if (_held && heldWall.HasValue) { aim0 = (i == 0 ? -ax : ax) * 0.8f - fw * 0.55f + up * (0.25f - 0.2f * _clK); }
            Vector3 kn, bend, th, up2;
            if (_legOn)
            {
                kn = hip + _lgK[i];
                an = hip + _lgF[i];
                bend = _lgH[i];
                // Store the drawn bend direction in _bendWas.
                Vector3 dh = _lgF[i].sqrMagnitude > 1e-08f ? _lgF[i].normalized : -up;
                // pk is the knee offset with its part along the hip-to-foot line removed, which is
                // the direction the knee bows. It is stored only when it is not zero.
                Vector3 pk = _lgK[i] - dh * Vector3.Dot(_lgK[i], dh);
                if (pk.sqrMagnitude > 1e-08f) { _bendWas[2 + i] = pk.normalized; }
            }
            else
            {
                kn = IKKept(hip, an, lf, lsh, aim0, 2 + i);
                if (_driven && _pinHas[2 + i])
                {
                    kn = BlowKnee(hip, an, kn);
                }
                if (LegsBraced && LegWorld != null)
                {
                    // A cap of 0 falls back to one derived from the leg radius and size.
                    float capR = legCapR[0] > 0f ? legCapR[0] : 1.3f * a.legR * sz;
                    float capKnee = legCapR[1] > 0f ? legCapR[1] : 0.95f * a.legR * sz;
                    // Each pass moves the knee along d.xyz by the depth d.w, capped at half a
                    // segment. It then rescales the knee to thigh length so the thigh keeps its
                    // size. A depth of 0.005 or less counts as no contact.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        Vector4 d = LegWorld(hip, kn, capR);
                        if (d.w > 0.005f)
                        {
                            kn += new Vector3(d.x, d.y, d.z) * Mathf.Min(d.w, 0.5f * lf);
                            kn = hip + (kn - hip).normalized * lf;
                        }
                        d = LegWorld(kn, an, 0.8f * capKnee);
                        if (d.w > 0.005f)
                        {
                            kn += new Vector3(d.x, d.y, d.z) * Mathf.Min(d.w, 0.5f * lsh);
                            kn = hip + (kn - hip).normalized * lf;
                        }
                    }

                    // Moving the knee can stretch the shin, so the ankle is pulled back to shin
                    // length. It is never pushed outward.
                    if ((an - kn).magnitude > lsh) { an = kn + (an - kn).normalized * lsh; }
                }
                bend = Vector3.Cross((kn - hip).normalized, (an - kn).normalized);
                // When thigh and shin are collinear the cross product is zero, so the hip's right
                // axis serves as the bend.
                if (bend.sqrMagnitude < 1e-06f) { bend = ax; } else { bend.Normalize(); }
            }
            _Kn[i] = kn;
            _lgAnDrawn[i] = an;
            _lgHpDrawn[i] = hip;
            _lgHDrawn[i] = bend;
            Vector3 uhf = (kn - hip).normalized, uan = (an - kn).normalized;
            Aim(SwingPrimateBody.LegBone(i, 0), hip, uhf, Vector3.Cross(uhf, bend));
            Aim(SwingPrimateBody.LegBone(i, 1), kn, uan, Vector3.Cross(uan, bend));
            th = L.dir.normalized;
            up2 = L.n;
            // The foot direction and normal blend toward _offDir and _offN by _iw only while the
            // foot is not down.
            if (!_legOn && _offTurn && _iw > 0 && !L.down && _offDir[2 + i].sqrMagnitude > 0.5f)
            {
                th = Vector3.Slerp(th, _offDir[2 + i], _iw).normalized;
                up2 = Vector3.Slerp(up2, _offN[2 + i], _iw);
            }
            _dirDrawn[2 + i] = th;
            _nDrawn[2 + i] = up2;
            // pl is minus the part of up2 at right angles to th, giving LookRotation an up axis
            // square to its forward. It falls back to Up when the two are parallel.
            Vector3 pl = -(up2 - th * Vector3.Dot(up2, th));
            if (pl.sqrMagnitude < 1e-08f) { pl = Up; }
            pl.Normalize();
            Quaternion ankle = Quaternion.LookRotation(th, pl);
            Set(SwingPrimateBody.LegBone(i, 2), an, ankle);
            float spT = _far ? 0.2f : Mathf.Clamp01(L.curl);
            // The toe sits at the ankle plus the rotated ball offset and curls about its local
            // right by up to 95 degrees. When _far is set, 0.2 gives 19 degrees.
            Set(SwingPrimateBody.LegBone(i, 3), an + ankle * (a.ball[i] - a.ankle[i]) * sz, ankle * Quaternion.AngleAxis(spT * 95f, Vector3.right));
        }

        /// <summary>Whether the legs are driven by the soft IK (_legOn).</summary>
        public bool LegsSoft => _legOn;

        /// <summary>The drawn knee flex angle in degrees (0 = straight, larger = more
        /// bent), computed from the last-drawn chain: hip -> knee and knee -> ankle.
        /// The i argument selects leg 0 or 1. Returns 0 when either segment is degenerate.</summary>
        public float KneeBend(int i)
        {
            i = Mathf.Clamp(i, 0, 1);
            Vector3 dv = _Kn[i] - _lgHpDrawn[i];
            Vector3 ev = _lgAnDrawn[i] - _Kn[i];
            // The negated comparisons also return 0 when a length is NaN.
            if (!(dv.sqrMagnitude > 1e-08f) || !(ev.sqrMagnitude > 1e-08f)) { return 0f; }
            return Vector3.Angle(dv, ev);
        }
        /// <summary>Cached leg tuck for leg i (clamped to 0 or 1).</summary>
        public float LegTuck(int i) { return _lgTuck[Mathf.Clamp(i, 0, 1)]; }

        static Vector3 TurnToward(Vector3 from, Vector3 to, float mostDeg)
        {
            float dg = Vector3.Angle(from, to);
            // For a 90 degree gap with mostDeg 30, Slerp runs a third of the way. Gaps under 1e-4
            // degrees snap straight to the target.
            if (dg <= mostDeg || dg < 1e-4f) { return to; }
            return Vector3.Slerp(from, to, mostDeg / dg).normalized;
        }

        static Vector3 HipRange(Vector3 kl, float sx)
        {
            // fx is the sideways angle with its sign flipped by sx, and ft is the forward swing,
            // which is 0 when pointing straight down. A direction pointing straight up has ft 180,
            // is clamped to 125, and is rebuilt as (0, 0.574, 0.819).
            float fx = Mathf.Asin(Mathf.Clamp(kl.x * sx, -1f, 1f)) * Mathf.Rad2Deg;
            float ft = Mathf.Atan2(kl.z, -kl.y) * Mathf.Rad2Deg;
            float fxc = Mathf.Clamp(fx, -12f, SwingPrimate.GirdleUp);
            float ftc = Mathf.Clamp(ft, -20f, 125f);
            if (fxc == fx && ftc == ft) { return kl; }
            float cx = Mathf.Cos(fxc * Mathf.Deg2Rad), sxx = Mathf.Sin(fxc * Mathf.Deg2Rad);
            float ct = Mathf.Cos(ftc * Mathf.Deg2Rad), stt = Mathf.Sin(ftc * Mathf.Deg2Rad);
            return new Vector3(sx * sxx, -cx * ct, cx * stt);
        }

        static Vector3 OnFloor(Vector3 v, float y, float len, Vector3 fallback)
        {
            // Below y, the vector keeps length len but sits at height y, so its horizontal radius
            // is sqrt(len² − y²). For len 1 and y 0.6 that radius is 0.8. When y is at least len,
            // only the height is raised.
            if (v.y >= y) { return v; }
            float d2 = len * len - y * y;
            if (d2 <= 0f) { v.y = y; return v; }
            Vector3 hv = new Vector3(v.x, 0f, v.z);
            if (hv.sqrMagnitude < 1e-8f) { hv = new Vector3(fallback.x, 0f, fallback.z); }
            if (hv.sqrMagnitude < 1e-8f) { hv = Vector3.forward; }
            hv = hv.normalized * Mathf.Sqrt(d2);
            return new Vector3(hv.x, y, hv.z);
        }
    }
}
