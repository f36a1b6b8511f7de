/*
 * Advances a parachute pilot under an open canopy each frame and drives the effects around that
 * flight. Fly2 shapes stick input into toggle, riser and brake values, then integrates forward
 * speed _swU and vertical speed _swW against a lift/drag polar, with stall detection, bank and
 * pendulum springs, and yaw from bank. AirAt combines a slowly veering wind with ridge lift, found
 * by raycasting terrain, and thermals placed on a hashed, cached grid; its results land in
 * _swRidge, _swThermal and the face fields. SwoopLate reads those same fields afterwards for
 * canopy fill, sound, camera and pooled lift bits. SwStart must run once on the switch to Canopy
 * so that the _sw state is seeded from _V, _vy, _bank and _pitchK, which Fly2 writes back each
 * step.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingParachute : MonoBehaviour
    {
        /// <summary>
        /// While Opening, styles 3 and up go through Open3, and the rest go through Fly along the
        /// current yaw; the frame Fly moves the phase to Canopy calls SwStart. Under canopy, the
        /// cutaway and hanging checks come first, then input shaping, then the flight model.
        /// </summary>
        private void Fly2(float dt, Vector2 stick, bool aHeld, float air, bool lsEdge)
        {
            if (_phase == Phase.Opening)
            {
                if (_style >= 3)
                {
                    Open3(dt, air);
                    return;
                }

                Fly(dt, stick, Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward, aHeld, air, lsEdge);
                if (_phase == Phase.Canopy)
                    SwStart();
                return;
            }

            if (_style >= 4)
                Prev4();
            if (!aHeld)
                _cutArmed = true;
            // The timer counts only after A has been released once (_cutArmed), so a press held
            // over from earlier cannot count. Any release resets it to zero, and 0.45 s of
            // continuous hold triggers CutAway.
            _cutHeld = aHeld && _cutArmed ? _cutHeld + dt : 0f;
            if (_cutHeld > 0.45f)
            {
                CutAway(true);
                return;
            }
            if (_style >= 3 && _cr >= Crash.Wrap)
            {
                Hang3(dt);
                return;
            }

            if (lsEdge) _precise = !_precise;
            _preciseK = Mathf.MoveTowards(_preciseK, _precise ? 1f : 0f, dt * Swing4Damp);
            float rawX = stick.x;
            // Inside ClothMargin the roll is zero. Past it, the excess is divided by 0.92 and
            // raised to 1.4, so small deflections give much less than a linear response while the
            // sign is kept.
            float roll = Mathf.Abs(rawX) < ClothMargin
                ? 0f
                : Mathf.Sign(rawX) * Mathf.Pow((Mathf.Abs(rawX) - ClothMargin) / 0.92f, 1.4f);
            float sy = stick.y;
            Vector3 to = EasyTarget - _pos;
            to.y = 0f;
            float d = to.magnitude;
            float high = _pos.y - EasyTarget.y;
            // The easy assist only acts when the pilot is more than 12 m above EasyTarget and more
            // than 3 m from it horizontally.
            bool aw = Easy && high > 12f && d > 3f;
            if (aw && roll == 0f)
                roll = Mathf.Clamp(Mathf.DeltaAngle(_yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg) / 50f, -0.5f, 0.5f);
            if (aw && Mathf.Abs(sy) < 0.2f)
            {
                // glideAt is the drop-to-distance ratio the target needs, and needed is the
                // current sink-to-forward ratio. With 30 m up and 60 m away, glideAt is 0.5; at u
                // 10 and w -2, needed is 0.2, so a positive sy steepens the glide with risers.
                float glideAt = high / Mathf.Max(d, 1f);
                float needed = -_swW / Mathf.Max(_swU, 1f);
                sy = Mathf.Clamp((glideAt - needed) * SixAvoidT, -0.35f, 0.6f);
            }
            // This is a first-order lag with a 0.3 s time constant while the input grows in
            // magnitude and 0.4 s while it eases. The exponential form keeps it frame-rate
            // independent: at dt 0.02 it closes about 6.4% of the gap per frame.
            _pull += (roll - _pull) * (1f - Mathf.Exp(-dt / (Mathf.Abs(roll) > Mathf.Abs(_pull) ? 0.3f : 0.4f)));
            _fore += (sy - _fore) * (1f - Mathf.Exp(-dt / SwCDive));
            // Because the lagged _fore is split by sign, at most one of risers and brakes is
            // nonzero.
            _toggle = Mathf.Clamp(_pull, -1f, 1f);
            _risers = Mathf.Clamp01(_fore);
            _brakes = Mathf.Clamp01(-_fore);

            float g = 9.81f * SwingSpace.GravityScale;
            // Both speeds scale with 1/sqrt(air). At air 0.81, spd is 1.11 and the reference speed
            // vS1 becomes 12.2 m/s instead of 11.
            float spd = 1f / Mathf.Sqrt(air);
            float vS1 = 11f * spd;
            float gliding = Mathf.Sqrt(_swU * _swU + _swW * _swW);
            // The target coefficient starts at 1, blends toward SwCDive with risers and then
            // toward SwCFlare with brakes. Precise mode then eases it toward a softer value built
            // from SwCSoft.
            float targetC = Mathf.Lerp(Mathf.Lerp(1f, SwCDive, _risers), SwCFlare, _brakes);
            targetC = Mathf.Lerp(targetC, SwCSoft + 0.4f * _brakes - 0.5f * _risers, _preciseK);
            // Above 70% brake, the stall threshold speed rises smoothly by a SwCFlare term until
            // brakes reach 1.
            float thresh = (ThermalCore + SwCFlare * Smooth01((_brakes - 0.7f) / 0.3f)) * spd;
            // The slow-flight timer grows only with brakes past 0.7 and airspeed under the
            // threshold; otherwise it drains at twice real time.
            if (_brakes > 0.7f && gliding < thresh) _swSlow += dt; else _swSlow = Mathf.Max(0f, _swSlow - dt * 2f);
            // After 0.35 s of slow, heavily braked flight, the stall latches and stays on until
            // the brakes are let off.
            if (_swStall <= 0f && _swSlow > 0.35f) { _swStall = 1f; _swSlow = 0f; Stalled(true); }
            // While stalled, the coefficient is pinned at 0.35. Easing the brakes under 0.45 ends
            // the stall and sets recovery to 1, which decays over 1.4 s and caps targetC at 1 -
            // 0.7*_swRec, rising from 0.3 back to 1.
            if (_swStall > 0f)
            {
                if (_brakes < 0.45f) { _swStall = 0f; _swRec = 1f; Stalled(false); }   // just flying again
                else targetC = 0.35f;
            }
            if (_swRec > 0f)
            {
                _swRec = Mathf.Max(0f, _swRec - dt / 1.4f);
                targetC = Mathf.Min(targetC, 1f - 0.7f * _swRec);
            }
            float ramX = 1f;
            if (_style >= 3) Crash3Wing(dt, gliding, ref targetC, ref ramX);
            // The canopy coefficient chases its target with a 0.3 s lag when rising and 0.45 s
            // when falling.
            _swC += (targetC - _swC) * (1f - Mathf.Exp(-dt / (targetC > _swC ? 0.3f : 0.45f)));
            // cl is (V/vS1)², so at C = 1 and V = vS1 the lift equals g and carries the weight.
            // maxC caps the load factor C·V²/vS1² at SwGMax.
            float cl = gliding * gliding / (vS1 * vS1);
            float maxC = Mathf.Min(_swC, SwGMax * vS1 * vS1 / Mathf.Max(gliding * gliding, 1f));
            // The glide ratio comes from the SwC/SwLD table, or FabCpRam while stalled, and the
            // ram factor may lower it. Its floor of 0.3 keeps the drag divisor away from zero.
            float realAlpha = _swStall > 0f ? FabCpRam : LdAt(maxC);
            float effAlpha = Mathf.Max(0.3f, realAlpha * ramX);
            float lift = g * maxC * cl;
            float drag = g * cl * maxC / effAlpha;
            // Load factor in g, which SwoopLate reads for the canopy fill.
            _swLoad = lift / g;
            // holding a toggle winds the canopy into a spiral; precise mode suppresses it
            if (Mathf.Abs(_toggle) > SixE) _swSpiralT += dt; else _swSpiralT = Mathf.Max(0f, _swSpiralT - dt * 2f);
            // The spiral ramps from 0 to 1 over 2 s once a toggle has been held past SixAvoidT
            // seconds, and precise mode removes it.
            float spiral = Smooth01((_swSpiralT - SixAvoidT) / 2f) * (1f - _preciseK);
            float s01 = Mathf.Clamp01((gliding - vS1) / 12f);
            // Target bank in degrees grows with toggle and with speed above vS1 (full at 12 m/s
            // over it), is reduced to 55% in precise mode, and gets up to 30° more from the
            // spiral.
            float phiT = _toggle * (40f + BodyYawK * s01) * Mathf.Lerp(1f, 0.55f, _preciseK) + Mathf.Sign(_toggle) * 30f * spiral;
            if (_style == 3 && _cr == Crash.Fold) phiT += _crSide * RidgeMinH * _crFold;                                         // the fold drags it over
            // A stiffness of 9 with damping of 4.6 gives a damping ratio of about 0.77, so the
            // bank slightly overshoots its target.
            _swPhiV += ((phiT - _swPhi) * 9f - _swPhiV * 4.6f) * dt;     // second order
            _swPhi += _swPhiV * dt;
            float phi = _swPhi * Mathf.Deg2Rad, cosPhi = Mathf.Cos(phi);
            float v = Mathf.Max(gliding, 0.5f);
            // Lift acts perpendicular to the (u, w) velocity and drag acts against it, both
            // divided by speed to resolve components. Banking scales only the lift, by cos(phi).
            float dU = (-lift * cosPhi * _swW / v - drag * _swU / v);
            float dW = lift * cosPhi * _swU / v - drag * _swW / v - g;
            // The polar sink for this speed is w = -v/sqrt(1+α²); for v = 10 and α = 4 that is
            // -2.43. rr pulls _swW toward it at 0.6 per second, and dU gets the matching trade.
            float vmd = -v / Mathf.Sqrt(1f + effAlpha * effAlpha);       // bowl anchor (real polar)
            float rr = -0.6f * (_swW - vmd);
            dW += rr;
            dU -= rr * _swW / Mathf.Max(_swU, 1f);
            // Forward speed never falls below 1, which keeps the divisions by _swU above bounded.
            _swU = Mathf.Max(1f, _swU + dU * dt);
            _swW += dW * dt;
            // The turn rate is the horizontal lift component over speed, converted to degrees per
            // second, plus a direct term from the toggle.
            float yawR = lift * Mathf.Sin(phi) / Mathf.Max(_swU, 3f) * Mathf.Rad2Deg + SixArea0 * _toggle;
            if (_style == 3 && _cr == Crash.Fold) yawR += _crSide * 55f * _crFold;
            _yaw += yawR * dt;
            AirAt(_pos, out Vector3 wind, out float lift2);
            // _swWindK, reset to 0 by SwStart, rises to 1 over 2 s. This blends from Wind() to the
            // AirAt wind so that ground speed does not jump at opening.
            _swWindK = Mathf.MoveTowards(_swWindK, 1f, dt / 2f);
            Vector3 fwd = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            _swWindV = Vector3.Lerp(Wind(), wind, _swWindK);
            Vector3 a = fwd * _swU + _swWindV;
            // Vertical velocity adds the ridge and thermal updraft on top of the glide sink.
            _vel = new Vector3(a.x, _swW + lift2, a.z);
            _swLift = lift2;
            // pendulum: thrusts drive swings directly
            float pendT = Mathf.Atan2(dU, g) * Mathf.Rad2Deg + 10f * _risers - 6f * _brakes - 12f * _swStall;
            // A stiffness of 4.8 with damping of 1.3 gives a ratio near 0.3, so the body swings
            // visibly before settling.
            _swPendV += ((pendT - _swPend) * 4.8f - _swPendV * 1.3f) * dt;
            _swPend += _swPendV * dt;
            _bank = _swPhi;
            _bankV = _swPhiV;
            // These write back to the shared flight fields; _pitchK is the pendulum divided by 6,
            // the inverse of SwStart's multiply by 6.
            _pitchK = Mathf.Clamp(_swPend, -40f, 40f) / 6f;
            _V = _swU; _vy = _swW;
            // _swoop is nonzero only while faster than 12 m/s and climbing.
            _swoop = gliding > 12f && _swW > 0f ? _swW * SixE : 0f;
            if (_style >= 4) Attitude4(dt);
            if (_style >= 3) Pend3(dt);
        }

        /// <summary>
        /// Seeds the canopy state from the current flight values, with forward speed at least 3. It
        /// resets the springs' velocities and the wind blend, then runs the per-style starts.
        /// </summary>
        private void SwStart()
        {
            _swU = Mathf.Max(3f, _V); _swW = _vy;
            _swC = 1f; _swPhi = _bank; _swPhiV = 0f; _swWindK = 0f;
            _swPend = _pitchK * 6f; _swPendV = 0f;
            if (_style >= 3) S3Start();
            if (_style >= 4) Start4();
        }

        /// <summary>
        /// Piecewise-linear lookup of glide ratio by coefficient, which needs SwC in ascending
        /// order. Out-of-range inputs clamp to the end values, and a C midway between two entries
        /// returns the average of their SwLD values.
        /// </summary>
        private static float LdAt(float c)
        {
            if (c <= SwC[0]) return SwLD[0];
            for (int i = 1; i < SwC.Length; i++)
                if (c <= SwC[i])
                    return Mathf.Lerp(SwLD[i - 1], SwLD[i], (c - SwC[i - 1]) / (SwC[i] - SwC[i - 1]));
            return SwLD[SwLD.Length - 1];
        }

        private void Stalled(bool on)
        {
            // The effects are placed at the canopy when it exists, otherwise 7 m above the pilot.
            Vector3 at = _canopy != null ? _canopy.position : _pos + Vector3.up * 7f;
            if (on)
            {
                SwingToast.Say("STALL", SwingToast.Rank.Info, TeaseTime, "chute.stall", false);
                SwingSfx.Sea("whoosh", at, 0.6f, 10f);
                _shake = Mathf.Max(_shake, 0.35f);
                // Logs the airspeed and the height above ground at the moment of the stall.
                Debug.Log($"[SWING] parachute · stalled at {Mathf.Sqrt(_swU * _swU + _swW * _swW):0.0} m/s, {Mathf.Max(0f, _pos.y - Ground(_pos)):0} m up");
            }
            else
            {
                SwingSfx.Sea("chute_open", at, 0.45f, 14f);
                _shake = Mathf.Max(_shake, 0.3f);
            }
        }

        // §SixL: one wind model
        private void AirAt(Vector3 p, out Vector3 wind, out float lift)
        {
            float t = Time.time;
            // The direction veers from SwingOcean.Wind by two slow sines of 6° and 3°, so it is
            // never more than 9° off.
            float dir = SwingOcean.Wind
                      + 6f * Mathf.Sin(t * 0.0021f + 0.7f) + 3f * Mathf.Sin(t * 0.0057f + 1.3f);   // direction veers slowly
            float ang = dir * Mathf.Deg2Rad;
            Vector3 to = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
            // The inner clamp to 2.5–17, times 0.6, gives 1.5–10.2; the outer clamp narrows this
            // to 2–10. That result is then scaled by the larger of FabFs and AirScale.
            float W = Mathf.Clamp(Mathf.Clamp(ThermalCore + FabKg * SwingOcean.WaveHeight * SwingOcean.WeatherHeight + 6f * SwingOcean.WeatherChop
                + SixE * Mathf.Sin(t * 0.09f) * Mathf.Sin(t * 0.023f), 2.5f, 17f) * 0.6f, 2f, 10f) * Mathf.Max(FabFs, SwingSpace.AirScale);
            wind = to * W;
            _swRidge = Ridge(p, to, W, ref wind);
            _swThermal = Thermals(p, wind);
            // Ridge and thermal lift add up, capped at LiftMost.
            lift = Mathf.Min(LiftMost, _swRidge + _swThermal);
        }

        /// <summary>
        /// Casts downwind from each RidgeDrop height and uses the first near-vertical face it hits
        /// (|normal.y| at most 0.3). A face turned away from the wind, or one lower than RidgeMinH,
        /// returns 0 without trying further heights.
        /// </summary>
        private float Ridge(Vector3 p, Vector3 to, float W, ref Vector3 wind)
        {
            _swFace = false;
            for (int i = 0; i < RidgeDrop.Length; i++)
            {
                if (!Physics.Raycast(p + Vector3.up * (SixAvoidT - RidgeDrop[i]), to, out RaycastHit h, 90f, Env, QueryTriggerInteraction.Ignore)
                    || Mathf.Abs(h.normal.y) > 0.3f) continue;
                Vector3 norm = h.normal; norm.y = 0f; norm.Normalize();
                float facing = -Vector3.Dot(to, norm);
                if (facing < 0.2f) return 0f;
                Vector3 inside = h.point - norm * SixAvoidT;
                Vector3 outside = h.point + norm * 6f;
                // The top is sampled from 2000 m above a point just inside the face, and the toe
                // from just above the hit height, 6 m out in front.
                float top = Ground(new Vector3(inside.x, 2000f, inside.z));
                float toe = Ground(new Vector3(outside.x, h.point.y + 0.5f, outside.z));
                float drop = top - toe;
                if (drop < RidgeMinH) return 0f;                         // not a mountain
                float upwind = Vector3.Dot(p - h.point, norm);           // how far back along the wind we are
                float high = p.y - toe;
                // Fetch is zero within 2 m of the face and full by 6 m. It decays exponentially
                // past 0.15·drop with scale 0.45·drop: for a 100 m drop it is full to 15 m and
                // about 0.37 at 60 m.
                float fetch = Smooth01((upwind - 2f) / 4f) * Mathf.Exp(-Mathf.Max(0f, upwind - 0.15f * drop) / (0.45f * drop));
                // The height band starts above 0.3·drop and fades out over 0.6·drop above the
                // ridge top.
                float slope = Smooth01((high - 0.3f * drop) / (FpTilt * drop)) * (1f - Smooth01((high - drop) / (0.6f * drop)));
                float lee = fetch * slope;
                // These face fields are what Spawn uses to place ridge bits.
                _swFace = lee > FabFs;
                _swFaceP = h.point; _swFaceN = norm; _swFaceH = drop;
                // the backward (updraft) part of the wind, scaled by how much lee there is
                float up = -Vector3.Dot(wind, norm);
                if (up > 0f)
                    wind += norm * (up * (_style >= 4 ? Mathf.Max(lee, Smooth01((14f - upwind) / 10f)) : lee * 0.85f));
                return W * facing * 1f * lee;
            }
            return 0f;
        }

        private float Thermals(Vector3 p, Vector3 wind)
        {
            // Checks the 3×3 cells around the pilot, keeps the strongest lift, and records its
            // tilted core in _swThCore for Spawn.
            int cx = Mathf.FloorToInt(p.x / ThermalCell), cz = Mathf.FloorToInt(p.z / ThermalCell);
            float best = 0f;
            float sun = Sun();
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    Thermal th = ThermalAt(cx + dx, cz + dz);
                    if (!th.has) continue;
                    float above = p.y - th.b.y;
                    if (above < 0f || above > th.top) continue;
                    float t = Time.time + th.phase;
                    float on = Mathf.Repeat(t, th.period);
                    // A column is live only for the first 70% of its period, with 12 s ramps at
                    // each end. For a period of 100, it is full from 12 to 58 and off from 70 to
                    // 100.
                    float gate = on < th.period * 0.7f ? Smooth01(on / 12f) * Smooth01((th.period * 0.7f - on) / 12f) : 0f;
                    if (gate <= 0f) continue;
                    // The core drifts downwind by 0.35/4.5 of the wind per metre of height: 90 m
                    // up in 5 m/s of wind gives a 35 m offset.
                    Vector3 core = th.b + wind * (above / 4.5f * 0.35f);   // tilted by the wind
                    float ddx = p.x - core.x, ddz = p.z - core.z;
                    // The Gaussian falls to e⁻¹ at 30 m from the core. Strength builds over the
                    // first 15 m above ground and fades over the last 40 m below top.
                    float s = ThermalCore * th.str * gate * sun
                              * Mathf.Exp(-(ddx * ddx + ddz * ddz) / 900f)
                              * Smooth01(above / 15f)                          // weak under 15
                              * (1f - Smooth01((above - (th.top - 40f)) / 40f));
                    if (s > best) { best = s; _swThCore = new Vector3(core.x, p.y, core.z); }
                }
            return best;
        }

        // the nearest thermal column
        public static bool ThermalNear(Vector3 p, out Vector3 at, out float str)
        {
            at = Vector3.zero; str = 0f;
            int cx = Mathf.FloorToInt(p.x / ThermalCell), cz = Mathf.FloorToInt(p.z / ThermalCell);
            float best = float.MaxValue;
            for (int dx = -2; dx <= 2; dx++)
                for (int dz = -2; dz <= 2; dz++)
                {
                    Thermal th = ThermalAt(cx + dx, cz + dz);
                    if (!th.has) continue;
                    float d = new Vector2(th.b.x - p.x, th.b.z - p.z).sqrMagnitude;
                    if (d < best) { best = d; at = th.b; str = th.str; }
                }
            return best < float.MaxValue;
        }

        // how long until that column wakes — -1 if there isn't one
        public static float ThermalWait(Vector3 b)
        {
            Thermal th = ThermalAt(Mathf.FloorToInt(b.x / ThermalCell), Mathf.FloorToInt(b.z / ThermalCell));
            if (!th.has) return -1f;
            float on = Mathf.Repeat(Time.time + th.phase, th.period);
            // Returns 0 inside the full-strength window. Otherwise it returns the time until the
            // cycle reaches 12 s again: at period 100 and on = 80, it waits 32.
            if (on > 12f && on < th.period * 0.7f - 12f) return 0f;                 // it's on now
            return Mathf.Repeat(12f - on, th.period);
        }

        // one site per cell, not over the sea: a hill standing more than 12 m over its 35 m ring needs a level top
        // within 8 m; lower ground needs to be near level out to 28 m.
        private static Thermal ThermalAt(int cx, int cz)
        {
            // cx fills the high 32 bits and cz, as unsigned, fills the low 32 bits, so distinct
            // cells get distinct keys.
            long key = ((long)cx << 32) ^ (uint)cz;
            if (_thermals.TryGetValue(key, out Thermal t)) return t;
            // The site falls somewhere in the middle 70% of its cell, from hash channels 1 and 2.
            Vector3 site = new Vector3((cx + 0.15f + 0.7f * Hash(cx, cz, 1)) * ThermalCell, 0f, (cz + 0.15f + 0.7f * Hash(cx, cz, 2)) * ThermalCell);
            float ghill = Ground(new Vector3(site.x, 2000f, site.z));
            t.str = 0f;
            // Skipped at or near sea level when Sea() holds, and where Ground returns -1000 or
            // less.
            if (!(Sea() && ghill <= SeaLevel + SixAvoidT) && ghill > -1000f)
            {
                float gmin = float.MaxValue;
                for (int i = 0; i < 4; i++)
                    gmin = Mathf.Min(gmin, Ground(new Vector3((site.x + Mathf.Cos(i * Mathf.PI * 0.5f) * 35f), 2000f, site.z + Mathf.Sin(i * Mathf.PI * 0.5f) * 35f)));
                bool gprop = true;
                // A hill rising more than 12 m above its lowest 35 m sample needs four points 8 m
                // out within SixAvoidT of its height, and gets strength 1. Lower ground needs
                // eight points 28 m out within 2.5 m, and gets 0.85.
                if (ghill - gmin > 12f)
                {
                    for (int i = 0; i < 4 && gprop; i++)
                        gprop = Mathf.Abs(Ground(new Vector3(site.x + Mathf.Cos(i * Mathf.PI * 0.5f + 0.4f) * 8f, 2000f,
                                     site.z + Mathf.Sin(i * Mathf.PI * 0.5f + 0.4f) * 8f)) - ghill) < SixAvoidT;
                    if (gprop) t.str = 1f;
                }
                else
                {
                    for (int i = 0; i < 8 && gprop; i++)
                        gprop = Mathf.Abs(Ground(new Vector3(site.x + Mathf.Cos(i * Mathf.PI * FpTilt) * 28f, 2000f,
                                     site.z + Mathf.Sin(i * Mathf.PI * FpTilt) * 28f)) - ghill) < 2.5f;
                    if (gprop) t.str = 0.85f;
                }
            }
            // Failed sites are cached too, with has false, so the terrain probing runs once per
            // cell.
            t.has = t.str > 0f;
            t.b = new Vector3(site.x, ghill, site.z);
            // The top is 180–300 m, the period 80–120 s, and the phase is anywhere in one period,
            // all from fixed hash channels.
            t.top = 180f + 120f * Hash(cx, cz, 3);
            t.period = 80f + 40f * Hash(cx, cz, 4);
            t.phase = Hash(cx, cz, 5) * t.period;
            // The cache is cleared wholesale past 4096 entries; entries rebuild identically from
            // the hash.
            if (_thermals.Count > 4096) _thermals.Clear();
            _thermals[key] = t;
            return t;
        }

        /// <summary>
        /// Integer mixing that is deterministic for each (x, z, s). s picks independent streams,
        /// and the low 24 bits are mapped onto 0–1.
        /// </summary>
        private static float Hash(int x, int z, int s)
        {
            int h = x * 73856093 ^ z * 19349663 ^ s * 83492791;
            h = (h ^ (int)((uint)h >> 13)) * 1540483477;
            return (uint)((h ^ (int)((uint)h >> 15)) & 0xFFFFFF) / 16777215f;
        }

        private static float Sun()
        {
            // Sun strength reaches full at SunDir.y of 0.3, cloud cuts it by up to 65% with a
            // floor of FpTilt, and rain then scales it down.
            return Mathf.Max(FpTilt, Smooth01(SwingSky.SunDir.y / 0.3f) * (1f - 0.65f * SwingWeather.Cloud))
                   * (1f - SixE * SwingWeather.Rain);
        }

        // ---- LateUpdate --------------------------------------------------------

        private void SwoopLate(float dt)
        {
            bool live = _phase == Phase.Opening || _phase == Phase.Canopy;
            // Place3 runs in every phase; everything after it runs only while opening or under
            // canopy.
            if (_style >= 3) Place3();
            if (!live) return;
            bool canopy = _phase == Phase.Canopy;
            // Unscaled time, clamped, so these effects do not follow Time.timeScale.
            float rdt = Mathf.Clamp(Time.unscaledDeltaTime, 0.0001f, FabFs);
            float air = canopy ? Mathf.Sqrt(_swU * _swU + _swW * _swW) : _vel.magnitude;
            // Fill follows whichever is larger: lift over 2.5, or load above 1.1 g.
            float fillT = canopy && _cr == Crash.None
                ? Mathf.Max(Mathf.Clamp01(_swLift / 2.5f), Mathf.Clamp01((_swLoad - 1.1f) / SixE)) : 0f;
            _swFill = Mathf.MoveTowards(_swFill, fillT, rdt * SixAvoidT);
            if (_canopy != null && canopy && _cr == Crash.None)
            {
                Vector3 s = _canopy.localScale;
                // The fill multiplies whatever y scale the canopy already has this frame.
                s.y *= 1f + ClothMargin * _swFill;
                _canopy.localScale = s;
            }
            // deep stall: the canopy shrinks and tips back; style 3 handles it in its own placement
            _swStallK = Mathf.MoveTowards(_swStallK, canopy && _swStall > 0f ? 1f : 0f, rdt * 4f);
            if (_canopy != null && _swStallK > 0.001f && _style < 3)
            {
                float k = Smooth01(_swStallK);
                _canopy.localScale = Vector3.Scale(_canopy.localScale, new Vector3(1f - 0.3f * k, 1f - FpTilt * k, 1f - 0.45f * k));
                _canopy.rotation = _canopy.rotation * Quaternion.Euler(-30f * k, 0f, 0f);
            }
            if (_style < 3)                                     // the lines thicken with the fill
                foreach (LineRenderer lr in _lines)
                    if (lr != null) lr.widthMultiplier = 0.02f * (1f + 0.7f * _swFill);
            Cues(air, canopy);
            Lens(rdt, air, canopy);
            Bits(dt);
            // The HUD status is skipped while menus are open, but sound, camera and bits above
            // still update.
            if (_input != null && (_input.MenuOpen || _input.SettingsOpen || _input.CharacterStudioActive)) return;
            if (canopy && _swLift > 0.4f && _cr == Crash.None)
                SwingHud.Status("chute.lift", _swRidge >= _swThermal ? "RIDGE LIFT" : "THERMAL",
                    Ms(_swLift, true), SwingUI.GoodC, 14);
            if (_style >= 3 && _cr >= Crash.Wrap)
                SwingHud.Status("chute.snag", _cr == Crash.Wrap ? "WRAPPED" : _cr == Crash.Drape ? "OVER THE EDGE" : "CAUGHT",
                    "HANGING", SwingUI.Ink, 15);
        }

        private void Cues(float air, bool flying)
        {
            Vector3 at = _canopy != null ? _canopy.position : _pos + Vector3.up * 7f;
            // At 13 m/s the flutter gain is 0.8 and the pitch is about 1.0; faster air is louder
            // and higher.
            float gain = Mathf.Clamp01(0.3f + air / 26f);
            float pitch = 0.85f + Mathf.Clamp01(air / 30f) * 0.35f;
            if (_swStall > 0f || _cr == Crash.Collapse || _cr == Crash.Fold) { gain = 1f; pitch = 1.25f; }   // it's LOUD when it's going wrong
            if (_phase == Phase.Opening) gain *= _style >= 3 ? Mathf.Clamp01(_o3S * 2f) : Mathf.Clamp01(_open * 2f);  // the sound ramps up WITH the bloom
            if (_cr >= Crash.Wrap) gain *= FpTilt;                                                 // a flapping wreck is quiet
            SwingSfx.LoopAt("chute_flutter", gain, at, 12f, pitch, 3f);
            if (!flying) return;
            bool lift = _swLift > Swing4Damp;
            // The fill cue fires on entering lift, at most once every 3 s. _swInLift then holds
            // until lift drops to 0.6, so hovering near the threshold does not retrigger it.
            if (lift && !_swInLift && Time.unscaledTime > _swCueAt)
            { SwingSfx.Sea("sail_fill", at, SixE, 14f); SwingSfx.Sea("line_taut", _pos + Vector3.up * 3f, 0.5f, 8f); _swCueAt = Time.unscaledTime + 3f; }
            _swInLift = lift || (_swInLift && _swLift > 0.6f);
            // The whoosh plays once per climb and only rearms after sinking faster than 3 m/s.
            if (air > BodyYawK && _swW > 0.5f && !_swWhooshed)
                { SwingSfx.Sea("swing_whoosh", _pos, SixE, 12f); _swWhooshed = true; }   // rearm only once it sinks again (below)
            if (_swW < -3f) _swWhooshed = false;
        }

        // §SixF: field of view widens with speed; the camera dips with the glide and rolls with the bank
        private void Lens(float rdt, float air, bool flying)
        {
            Camera cam = Camera.main;
            // While _fpK is above 0.001 the lens does nothing, and _lensFov resets so the next
            // activation starts from the camera's current FOV.
            if (cam == null || _fpK > 0.001f) { _lensFov = -1f; return; }
            if (_lensFov < 0f) _lensFov = cam.fieldOfView;
            // The field of view widens 0.6° per m/s above 10, up to 14°: at 20 m/s it adds 6°.
            float targetFov = BoneHit + Mathf.Clamp((air - 10f) * 0.6f, 0f, 14f);
            _lensFov += (targetFov - _lensFov) * (1f - Mathf.Exp(-rdt * 2.5f));
            cam.fieldOfView = _lensFov;
            // The dip is 0.3 of the glide angle, clamped to -6..12: u 10 and w -2 give about 3.4°.
            float dip = flying ? Mathf.Clamp(-Mathf.Atan2(_swW, Mathf.Max(_swU, 1f)) * Mathf.Rad2Deg * 0.3f, -6f, 12f) : 0f;
            float roll = -_bankR * SixMouth;
            _lensDip += (dip - _lensDip) * (1f - Mathf.Exp(-rdt * 3f));
            _lensRoll += (roll - _lensRoll) * (1f - Mathf.Exp(-rdt * 4f));
            // Dip and roll are composed onto the camera's rotation as it stands this frame.
            cam.transform.rotation = cam.transform.rotation * Quaternion.Euler(_lensDip, 0f, _lensRoll);
        }

        // §SixG: lift bits — paper-flat squares released by the actual updraft, including the one over the top of a ridge
        private void Bits(float dt)
        {
            bool produce = _phase == Phase.Canopy && _swLift > 0.7f && _cr == Crash.None;
            if (produce && _bits == null) MakeBits();
            if (_bits == null) return;
            if (produce)
            {
                _bitAcc += dt * BodyYawK * Mathf.Clamp01(_swLift / 3f);
                while (_bitAcc >= 1f) { _bitAcc -= 1f; Spawn(); }
            }
            float t = Time.time;
            for (int i = 0; i < BitCount; i++)
            {
                Transform b = _bits[i];
                if (!b.gameObject.activeSelf) continue;
                _bitAge[i] += dt;
                float a01 = _bitAge[i] / _bitLife[i];
                if (a01 >= 1f) { b.gameObject.SetActive(false); continue; }
                Vector3 flutter = new Vector3(Mathf.Sin(t * 3.1f + i), Mathf.Sin(t * 4.3f + i * 1.7f) * 0.6f,
                                              Mathf.Cos(t * 2.7f + i * FabCpRam)) * FabCpRam;
                b.position += (_bitV[i] + Vector3.up * _bitUp[i] + flutter) * dt;
                b.rotation *= Quaternion.Euler(_bitSpin[i] * dt);
                // Bits grow over the first sixth of their life and shrink away after SixPcCdA.
                float grow = Smooth01(a01 * 6f) * (1f - Smooth01((a01 - SixPcCdA) / FpTilt));
                b.localScale = new Vector3(0.42f, 0.006f, 0.3f) * Mathf.Max(0.001f, grow);
            }
        }

        // the wind at the bit (its own air — the AirAt model, swWind held to the canopy)
        private Vector3 _swWindNow() { return _swWindV; }

        /// <summary>
        /// Builds the pool of BitCount inactive cubes under one root, with shared materials; every
        /// third bit uses the dust material.
        /// </summary>
        private void MakeBits()
        {
            _bitRoot = new GameObject("ChuteLiftBits").transform;
            if (_paper == null) _paper = new Material(Shader.Find("Standard")) { name = "Chute paper", color = new Color(0.93f, 0.92f, 0.86f) };
            if (_dust == null) _dust = new Material(Shader.Find("Standard")) { name = "Chute dust", color = new Color(0.55f, 0.50f, 0.42f) };
            _bits = new Transform[BitCount];
            _bitV = new Vector3[BitCount]; _bitSpin = new Vector3[BitCount]; _bitAge = new float[BitCount];
            _bitLife = new float[BitCount]; _bitUp = new float[BitCount];
            for (int i = 0; i < BitCount; i++)
            {
                Transform b = SwingPrimitives.Create(_bitRoot, "Bit", PrimitiveType.Cube, i % 3 == 0 ? _dust : _paper);
                MeshRenderer mr = b.GetComponent<MeshRenderer>(); mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
                b.gameObject.SetActive(false); _bits[i] = b;
            }
        }

        private void Spawn()
        {
            int free = -1;
            // Takes the first inactive bit; when all are in use, nothing spawns.
            for (int i = 0; i < BitCount; i++) if (!_bits[i].gameObject.activeSelf) { free = i; break; }
            if (free < 0) return;
            Vector3 me = _pos;
            Vector3 p; float upAt;
            // Ridge bits start out from the face, near the pilot along it (±24 m sideways) and
            // from 20 m below to 6 m above him.
            if (_swRidge >= _swThermal && _swFace)
            {
                // off the ridge face above him, carried back over the top
                Vector3 side = Vector3.Cross(Vector3.up, _swFaceN);
                float height = Vector3.Dot(me - _swFaceP, _swFaceN);
                p = _swFaceP + _swFaceN * Random.Range(SixAvoidT, Mathf.Max(3f, Mathf.Min(height + 6f, 14f)))
                             + side * (Vector3.Dot(me - _swFaceP, side) + Random.Range(-24f, 24f));
                p.y = me.y + Random.Range(-20f, 6f);
                upAt = _swRidge * Random.Range(FabCpRam, 1.4f);
            }
            else
            {
                Vector2 off = Random.insideUnitCircle * SixArea0;
                p = _swThCore + new Vector3(off.x, Random.Range(-16f, 5f), off.y);
                Vector3 leg = me - p; leg.y = 0f;
                // A thermal bit more than 40 m from the pilot horizontally is moved halfway toward
                // him.
                if (leg.magnitude > 40f) p += leg * 0.5f;
                upAt = _swThermal * Random.Range(FabCpRam, 1.4f);
            }
            Transform b = _bits[free];
            b.position = p; b.rotation = Random.rotation; b.localScale = Vector3.one * 0.001f;
            b.gameObject.SetActive(true);
            // carried back with it: the bit's own air is the same field
            _bitV[free] = _swWindNow() * FabCpRam
                        + ((_swRidge >= _swThermal) ? Vector3.zero
                           : Vector3.Cross(Vector3.up, (p - _swThCore).normalized) * SixGMax);   // spun round the core where thermal
            _bitUp[free] = upAt;
            _bitSpin[free] = new Vector3(Random.Range(-260f, 260f), Random.Range(-200f, 200f), Random.Range(-260f, 260f));
            _bitAge[free] = 0f;
            _bitLife[free] = Random.Range(FabKg, 6f);
        }

        /// <summary>
        /// True only for styles 3 to 5 while opening and before _o3Snatch is set.
        /// </summary>
        private bool Packing3 => _style >= 3 && _style < 6 && _phase == Phase.Opening && !_o3Snatch;
    }
}
