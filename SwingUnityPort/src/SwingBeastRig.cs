/*
 * Step advances a procedural four-legged rig by one frame of dt and writes bone transforms into
 * pos, rot and scl. It blends twelve action weights into one Pose, then works out gait from speed:
 * a Froude number picks walk, trot or gallop weights, and from those come a stance fraction wt, a
 * stride period and a phase. It places the chest and hip girdles with bob, roll and pitch, lets
 * Back build the spine between them, and solves each leg as a two-segment reach plus a foot
 * segment. Last it drives the neck, head, jaw, ears and a six-link sprung tail. The order of steps
 * matters: the girdle poses feed the spine, the leg roots, the neck base and the tail origin, and
 * _paws.Step must run after its Stride is filled and before the leg loop reads _paws.at. On the
 * first call (_set false) every smoothed value is seeded straight to its target, and _set is only
 * raised at the very end.
 */
using UnityEngine;

namespace Swing.UnityPort {
    public sealed partial class SwingBeastRig {
        public void Step(float dt) {
            // Tb scales every rig-relative length: a.* values times Tb give world units, and world
            // values divided by Tb (or times invB) go back to rig units.
            float Tb = this.size;
            bool first = !this._set;
            if (first) {
                // The first frame is given at least a 60 Hz step, so a zero or tiny dt cannot
                // stall the timers and the SmoothDamp calls that run on it.
                dt = Mathf.Max(dt, 1f / 60f);
                // Both previous yaws are seeded to the current yaw, so the first yaw rate and hip
                // yaw delta come out as zero instead of a jump from an unset value.
                this._yawWas = this.yaw;
                this._hipYawWas = this.yaw;
            }
            this._t += dt;
            int k;
            // There are twelve action slots, and slot k matches the Do enum cast to int. Only the
            // slot equal to doing targets 1. On the first frame weights snap to their targets.
            // After that each one is smoothed with a time from BlendTime, chosen by whether the
            // slot is rising, times _blendK. The result is clamped because SmoothDamp can
            // overshoot past 0 or 1.
            for (k = 0; k < 12; k++) {
                float tgt = k == (int)this.doing ? 1f : 0f;
                if (first) {
                    this._w[k] = tgt;
                    this._wv[k] = 0f;
                } else {
                    float T = this.BlendTime((SwingBeastRig.Do)k, tgt > 0.5f) * this._blendK;
                    this._w[k] = Mathf.Clamp01(Mathf.SmoothDamp(this._w[k], tgt, ref this._wv[k], T, float.PositiveInfinity, dt));
                }
            }
            // The rear and howl overrides take weight from every slot and add it back only to
            // slots 4 and 7. For example, ro 0.6, ho 0 and _w[4] 0.2 give _we[4] = 0.2·0.4 + 0.6 =
            // 0.68, and every other slot is scaled by 0.4.
            float ro = this.RearOverride();
            float ho = this.HowlOverride();
            float ovr = Mathf.Clamp01(ro + ho);
            for (k = 0; k < 12; k++)
                this._we[k] = this._w[k] * (1f - ovr) + (k == 4 ? ro : k == 7 ? ho : 0f);
            SwingBeastRig.Pose p = default;
            float wsum = 0f;
            // water, when set, is asked for a surface height at the feet. wad is the depth of the
            // feet below that surface in rig units, and it is 0 when there is no delegate, when it
            // returns NaN, or when the feet are above it. For example, surface 1.5, feet.y 1.0 and
            // Tb 2 give 0.25.
            float wm = this.water != null ? this.water(this.feet) : float.NaN;
            float wad = float.IsNaN(wm) ? 0f : Mathf.Max(0f, (wm - this.feet.y) / Tb);
            // Slots under 0.002 are skipped, so Make is only called for weights that matter. wsum
            // adds up only the weights that were actually accumulated, and that is the total used
            // to normalise below.
            for (k = 0; k < 12; k++) {
                if (this._we[k] < 0.002f)
                    continue;
                SwingBeastRig.Pose o = this.Make((SwingBeastRig.Do)k, wad);
                this.Acc(ref p, ref o, this._we[k]);
                wsum += this._we[k];
            }
            // Norm receives the reciprocal of the accumulated weight. The 0.0001 floor keeps it
            // finite when every slot was skipped.
            this.Norm(ref p, 1f / Mathf.Max(0.0001f, wsum));
            if (first) {
                this._wAir = this.air ? 1f : 0f;
                this._wAirV = 0f;
            }
            // The airborne weight eases over 0.05 s. The pitch, the landing latch and the settle
            // term all read it rather than the raw air flag.
            this._wAir = Mathf.Clamp01(Mathf.SmoothDamp(this._wAir, this.air ? 1f : 0f, ref this._wAirV, 0.05f, float.PositiveInfinity, dt));
            // In the air, body pitch follows 0.55 of arcPitch, clamped to ±22 and scaled by _wAir
            // (arcPitch 30 gives 16.5). It is set directly, and its velocity is taken as a finite
            // difference clamped to ±400. That way, on landing, the ground spring starts from a
            // plausible velocity and not a spike.
            if (this.air) {
                float tgt = Mathf.Clamp(0.55f * this.arcPitch, -22f, 22f) * this._wAir;
                if (dt > 0f)
                    this._pitchV = Mathf.Clamp((tgt - this._pitchX) / dt, -400f, 400f);
                this._pitchX = tgt;
            } else {
                // On the ground, pitch springs back to zero. Stiffness falls as 1/sqrt(Tb), so a
                // larger rig settles more slowly.
                SwingSpine.Spring(ref this._pitchX, ref this._pitchV, 0f, 13f / Mathf.Sqrt(Tb), 0.62f, dt);
            }
            // _give is stepped with a depth proportional to hip height. Its fore and hind values
            // later lower the chest and hip, including the face girdles.
            this._give.Step(dt, 0.18f * a.HipH * Tb);
            // _airT restarts at takeoff, keeps counting while _wAir fades out after landing, and
            // drops to 0 once that weight is below 0.01.
            if (this.air && !this._airWas)
                this._airT = 0f;
            this._airT = this.air || this._wAir > 0.01f ? this._airT + dt : 0f;
            this._airWas = this.air;
            bool bear = a.kind == SwingBeastRig.Kind.Bear;
            // _stretch heads to 1 only while airborne during a Lunge move. dt is floored so
            // SmoothDamp never gets a zero step.
            this._stretch = Mathf.SmoothDamp(this._stretch, this.air && this.Playing(SwingBeastRig.Move.Lunge) ? 1f : 0f, ref this._stretchV, 0.06f, float.PositiveInfinity, Mathf.Max(0.0001f, dt));
            // The crouch target is the larger of the gather input and MoveCrouch. The shorter time
            // (0.035 s) applies when the target is above the current value, so gathering comes on
            // faster than it releases.
            float gatherTarget = Mathf.Max(Mathf.Clamp01(this.gather), this.MoveCrouch());
            this._gatherW = Mathf.Clamp01(Mathf.SmoothDamp(this._gatherW, gatherTarget, ref this._gatherV, gatherTarget > this._gatherW ? 0.035f : 0.05f, float.PositiveInfinity, dt));
            if (first) { this._faceW = this.face ? 1f : 0f; this._faceWV = 0f; }
            if (bear) {
                // Bear face blend time: 0.02 s when engaging with a partial faceCap, 0.11 s when
                // engaging fully, 0.09 s when releasing, all scaled by sqrt(max(1, Tb)). The
                // target is faceCap itself, so a bear can hold a partial face weight.
                float ftB = this.face ? this.faceCap < 0.999f ? 0.02f : 0.11f : 0.09f;
                this._faceW = Mathf.Clamp01(Mathf.SmoothDamp(this._faceW, this.face ? Mathf.Clamp01(this.faceCap) : 0f, ref this._faceWV, ftB * Mathf.Sqrt(Mathf.Max(1f, Tb)), float.PositiveInfinity, Mathf.Max(0.0001f, dt)));
                this.BearFace(dt, first);
            } else {
                // Non-bear face blend: 0.08 s to engage, and to release 0.45 s while faceHaul is
                // above 0.01, else 0.7 s. The target is always 0 or 1.
                float ftW = this.face ? 0.08f : this.faceHaul > 0.01f ? 0.45f : 0.7f;
                this._faceW = Mathf.Clamp01(Mathf.SmoothDamp(this._faceW, this.face ? 1f : 0f, ref this._faceWV, ftW, float.PositiveInfinity, Mathf.Max(0.0001f, dt)));
            }
            // _pushT is a timer that is live only when it is 0 or more. It expires to -1 after
            // 0.14·Tk, and while live it drives the per-paw push blend in the leg loop.
            if (this._pushT >= 0f) {
                this._pushT += dt;
                if (this._pushT > 0.14f * this.Tk)
                    this._pushT = -1f;
            }
            // The face weight g fades the gait and ride contributions, so stepping and settling
            // die out, and it pulls neck, head, tail and ears toward fixed face values.
            if (this._faceW > 0.0001f) {
                float g = this._faceW;
                p.gait *= 1f - g;
                p.ride *= 1f - g;
                p.neckPitch = Mathf.Lerp(p.neckPitch, bear ? 6f : 62f, g);
                p.headPitch = Mathf.Lerp(p.headPitch, bear ? SwingBeastRig.BearFaceHead : -12f, g);
                if (bear) {
                    p.roll *= 1f - g;
                    p.bend *= 1f - g;
                    this.BearFaceLook(out float bnY, out float bnP);
                    p.neckYaw = Mathf.Lerp(p.neckYaw, bnY, g);
                    p.neckPitch += bnP * g;
                    p.tailUp -= 20f * this._bfTuck * g;
                    p.tailCurl += 32f * this._bfTuck * g;
                }
                p.tailUp = Mathf.Lerp(p.tailUp, bear ? 0f : -40f, g);
                p.ears = Mathf.Lerp(p.ears, -0.2f, g);
                // For non-bears the extra arch is a pulse: only the positive half of a sine over
                // faceCyc (offset 0.45), scaled by faceGo. For bears it grows with _bfTuck.
                p.arch += bear ? 0.03f * g * this._bfTuck : 0.012f * g * Mathf.Clamp01(this.faceGo) * Mathf.Max(0f, Mathf.Sin(2f * Mathf.PI * (this.faceCyc - 0.45f)));
                for (int i = 0; i < 4; i++) {
                    ref SwingBeastRig.Leg l = ref this.L(ref p, i);
                    bool fore = i < 2;
                    if (bear) {
                        l.ground *= 1f - g;
                    } else {
                        // While phiK is near zero the incoming phi is ignored and 80 is used as
                        // the start instead. phi only matters in proportion to phiK when it is
                        // blended in the leg loop.
                        l.phi = Mathf.Lerp(l.phiK > 0.0001f ? l.phi : 80f, fore ? 80f : 70f, g);
                        l.phiK = Mathf.Lerp(l.phiK, 1f, g);
                        l.curl = Mathf.Lerp(l.curl, (fore ? 45f : 30f) + 25f * Mathf.Clamp01(this.faceSlide), g);
                        l.ground *= 1f - g;
                    }
                }
            }
            this.AirLegs(ref p);
            SwingBeastRig.Off pv = default;
            // Strike state is cleared every frame. _strikeLeg -1 means no leg, so the strike reach
            // in the leg loop is skipped unless these fields are set again later in this frame.
            this._strikeLeg = -1; this._strikeK = 0f; this._reachP = 0f;
            if (this.strikeOn && !this.face) {
                // sh is a point offset from the feet by (a.S0 + a.NB) turned to the body yaw.
                // _reachP is the elevation of strikeAt seen from sh, plus 18, clamped to -32..12.
                // The horizontal distance is floored at FaceSwing·size so a target straight
                // overhead cannot give ±90.
                Vector3 sh = this.feet + Quaternion.Euler(0f, this.yaw, 0f) * ((a.S0 + a.NB) * this.size);
                Vector3 sd = this.strikeAt - sh;
                float ou = SwingBeastRig.FaceSwing * this.size;
                this._reachP = Mathf.Clamp(Mathf.Atan2(sd.y, Mathf.Max(ou, new Vector2(sd.x, sd.z).magnitude)) * Mathf.Rad2Deg + 18f, -32f, 12f);
            }
            this.Sets(ref p, ref pv);
            float hipH = a.HipH * Tb;
            float curSpd = this.air ? 0f : this.speed * Mathf.Clamp01(p.gait);
            // F is a Froude number, v²/(g·hipH), that is speed normalised by hip height. For
            // example, speed 2 and hipH 0.8 give 4/7.85 ≈ 0.51. It is zero in the air and scales
            // with gait weight.
            float F = curSpd * curSpd / (9.81f * Mathf.Max(0.05f, hipH));
            // Band maps F to trot and gallop levels, and _bandT and _bandG carry its state between
            // frames. The bear and wolf threshold sets differ.
            float slipN = bear ? SwingHeave.Band(F, 0.45f, 0.75f, 0.35f, 0.6f, ref this._bandT) : SwingHeave.Band(F, SwingBeastRig.FaceSwing, 0.5f, 0.22f, SwingBeastRig.BladeSwing, ref this._bandT);
            float slipG = bear ? SwingHeave.Band(F, 1.4f, 1.8f, 1.1f, 1.45f, ref this._bandG) : SwingHeave.Band(F, 2.1f, 2.5f, 1.7f, 2.1f, ref this._bandG);
            this._trotW = Mathf.SmoothDamp(this._trotW, slipN, ref this._trotV, 0.25f, float.PositiveInfinity, dt);
            this._gallopW = Mathf.SmoothDamp(this._gallopW, slipG, ref this._gallopV, 0.18f, float.PositiveInfinity, dt);
            // _going reaches 1 once speed equals a quarter of Tb per second. For example, Tb 2 and
            // curSpd 0.25 aim at 0.5.
            this._going = Mathf.Clamp01(Mathf.SmoothDamp(this._going, Mathf.Clamp01(curSpd / (0.25f * Tb)), ref this._goingV, 0.14f, float.PositiveInfinity, dt));
            float uT = Mathf.Clamp01(this._trotW), uG = Mathf.Clamp01(this._gallopW);
            // wt is the stance fraction of each cycle. It drops from walk through trot to gallop.
            // A negative _lean adds to it, capped at 0.85.
            float wt = bear ? Mathf.Lerp(Mathf.Lerp(0.68f, 0.52f, uT), 0.41f, uG) : Mathf.Lerp(Mathf.Lerp(0.62f, 0.45f, uT), SwingBeastRig.FaceSwing, uG);
            wt = Mathf.Min(0.85f, wt + SwingBeastRig.BearLipIn * Mathf.Clamp01(-this._lean));
            // raw is a stride length that grows with hip height and with F raised to FaceSwing,
            // and it is nudged slightly for trot and gallop.
            float raw = hipH * 2.6f * Mathf.Pow(Mathf.Max(0.02f, F), SwingBeastRig.FaceSwing) * Mathf.Lerp(Mathf.Lerp(1f, 0.95f, uT), 1.05f, uG);
            float lift = bear ? 0f : 0.018f * this._going * Mathf.Max(uT, uG);
            // support is how far a foot can sweep while planted. The period is chosen so the
            // stance length support/wt falls between raw/1.35–1.6 and raw, floored at
            // FaceSwing·Tb. wt is then cut so stance never covers more than support, and kept
            // within 0.18–0.72.
            float support = this.Sweep(lift + 0.015f * uG) * Tb;
            float period = Mathf.Max(SwingBeastRig.FaceSwing * Tb, Mathf.Clamp(support / wt, raw / Mathf.Lerp(1.35f, 1.6f, uG), raw));
            wt = Mathf.Clamp(Mathf.Min(wt, support / period), 0.18f, 0.72f);
            // The phase advances by distance over period, so period acts as distance per cycle.
            // For example, curSpd 2, period 1 and dt 0.02 add 0.04 cycles. Frac wraps the phase
            // when it is read.
            this._phase += dt * curSpd / period;
            // Trotting and above all galloping build fatigue, and it drains at 0.02 per second. It
            // later raises the breathing rate and the jaw through pant.
            this._fatigue = Mathf.Clamp01(this._fatigue + dt * (uG * 0.09f + uT * 0.012f * (bear ? 2f : SwingBeastRig.BladeSwing) - 0.02f));
            // Yaw rate is in degrees per second. DeltaAngle handles the wrap, so turning from 359
            // to 1 counts as +2.
            float yawRate = first ? 0f : Mathf.DeltaAngle(this._yawWas, this.yaw) / Mathf.Max(0.0001f, dt);
            this._yawWas = this.yaw;
            // The body bend follows 0.085 of the yaw rate, clamped between BearFaceHead and 16 and
            // scaled by _going, so a standing turn does not bend the spine.
            this._bend = Mathf.SmoothDamp(this._bend, Mathf.Clamp(yawRate * 0.085f, SwingBeastRig.BearFaceHead, 16f) * this._going, ref this._bendV, 0.18f, float.PositiveInfinity, dt);
            this._strBend = Mathf.SmoothDamp(this._strBend, pv.bend, ref this._strBendV, 0.03f, float.PositiveInfinity, Mathf.Max(0.0001f, dt));
            SwingBeastRig.Off ts = default;
            this.Way(dt, first, yawRate, uT, uG, Mathf.Clamp01(p.gait), ref ts);
            float bend = this._bend + p.bend + this._strBend + ts.bend;
            // The total bend is split in half: the forequarters yaw by +bend/2 and the
            // hindquarters by -bend/2 about the body yaw.
            Quaternion rFull = Quaternion.Euler(0f, this.yaw, 0f), rH = Quaternion.Euler(0f, this.yaw - bend * 0.5f, 0f), rF = Quaternion.Euler(0f, this.yaw + bend * 0.5f, 0f);
            float[] offs = this._offs;
            for (int idx = 0; idx < 4; idx++) {
                // Per-leg phase offsets blend from the walk table to trot (wolf) and then to
                // gallop (wolf) or rotary (bear). For bears the first lerp uses weight 0, so it
                // stays on WalkOff before going to RotaryOff.
                float aW = Mathf.Lerp(SwingBeastRig.WalkOff[idx], bear ? SwingBeastRig.RotaryOff[idx] : SwingBeastRig.TrotOff[idx], bear ? 0f : uT);
                offs[idx] = Mathf.Lerp(aW, bear ? SwingBeastRig.RotaryOff[idx] : SwingBeastRig.GallopOff[idx], uG);
            }
            Vector3 sumF = Vector3.zero, sumH = Vector3.zero;
            Vector3[] gW = this._homeW;
            // Each home foot point moves in z from the _offSq stance when still to the _centre
            // stance when moving. Forelegs also get the braceZ offset. The point is turned by its
            // girdle's yaw and dropped onto Ground, and the front and hind pairs are averaged.
            for (int i = 0; i < 4; i++) {
                SwingBeastRig.Leg l = this.L(ref p, i);
                Vector3 hh = l.home;
                hh.z += this._offSq[i] * (1f - this._going) + this._centre[i < 2 ? 0 : 1] * this._going * Mathf.Clamp01(p.gait);
                if (i < 2)
                    hh.z += ts.braceZ;
                Vector3 wp = this.feet + (i < 2 ? rF : rH) * (hh * Tb);
                wp.y = this.Ground(wp);
                gW[i] = wp;
                if (i < 2) sumF += wp * 0.5f; else sumH += wp * 0.5f;
            }
            // rawAF and rawAH are the terrain heights under the front and hind pairs relative to
            // the feet. They are smoothed over 0.08 s so the girdles do not pop over steps, and
            // seeded on the first frame.
            float rawAF = sumF.y - this.feet.y, rawAH = sumH.y - this.feet.y;
            if (first) { this._gFore = rawAF; this._gHind = rawAH; }
            this._gFore = Mathf.SmoothDamp(this._gFore, rawAF, ref this._gFV, 0.08f, float.PositiveInfinity, dt);
            this._gHind = Mathf.SmoothDamp(this._gHind, rawAH, ref this._gHV, 0.08f, float.PositiveInfinity, dt);
            // settle scales how far the girdles follow that terrain: the ride weight, reduced to
            // nothing in the air.
            float settle = Mathf.Clamp01(p.ride) * (1f - this._wAir), riseF = (bear ? 0.016f : 0.012f) * hipH, dropF = (bear ? 0.018f : 0.024f) * hipH;
            float bobA = 0f, bobH = 0f, roll = 0f, pitch = 0f;
            float[] ld = this._load;
            // Each leg's load is a half sine over its stance part, f < wt, and zero in swing. For
            // example, wt 0.5 and f 0.25 give a load of 1.
            for (int i = 0; i < 4; i++) {
                float f = Frac(this._phase + offs[i]);
                ld[i] = f < wt ? Mathf.Sin(Mathf.PI * f / wt) : 0f;
            }
            float tB = (1f - uT) * (1f - uG), tT = uT * (1f - uG);
            // At a walk a girdle rises when the stronger of its two loads passes 0.7. At a trot it
            // drops with the sum of both loads, with half that effect for bears. Both are scaled
            // by _going.
            bobA += this._going * (tB * riseF * (Mathf.Max(ld[0], ld[1]) - 0.7f) - (bear ? tT * 0.5f : tT) * dropF * (ld[0] + ld[1]));
            bobH += this._going * (tB * riseF * (Mathf.Max(ld[2], ld[3]) - 0.7f) - (bear ? tT * 0.5f : tT) * dropF * (ld[2] + ld[3]));
            // The gallop heave is computed per girdle by Girdle from phase, pair offsets, stance
            // and cycle time grr = period/speed, weighted by _going·uG.
            if (uG > 0.0001f && this._going > 0.0001f) {
                float grr = period / Mathf.Max(0.05f, curSpd);
                float gg = this._going * uG;
                bobA += gg * SwingHeave.Girdle(this._phase, Frac(-offs[0]), Frac(-offs[1]), wt, grr, hipH, 0.065f, 0.09f, 0.008f, 0.055f);
                bobH += gg * SwingHeave.Girdle(this._phase, Frac(-offs[2]), Frac(-offs[3]), wt, grr, hipH, 0.065f, 0.09f, 0.008f, 0.055f);
            }
            // Lift and crouch lower the girdles: the chest by full lift plus 0.07·hipH·gather, the
            // hip by half lift plus 0.1·hipH·gather.
            bobA -= lift * hipH + this._gatherW * 0.07f * hipH;
            bobH -= 0.5f * lift * hipH + this._gatherW * 0.1f * hipH;
            float bearBackK = bear ? SwingBeastRig.BearBackK : SwingBeastRig.WolfBackK;
            // Pitch comes from the difference between _paws.up for legs 3 and 2, and roll from
            // legs 1 and 0. Both fade out as gallop weight rises and are scaled by the back factor
            // for the species.
            pitch = this._going * (1f - uG) * (bear ? 4.5f : 2.5f) * (this._paws.up[3] - this._paws.up[2]) * bearBackK;
            roll = this._going * (1f - uG) * (bear ? 2.5f : 1.5f) * (this._paws.up[1] - this._paws.up[0]) * bearBackK;
            // gallop is a signed flex signal that later shortens and lengthens the spine bar
            // within each gallop cycle.
            float gallop = this._going * uG * Mathf.Sin(2f * Mathf.PI * (this._phase + 0.1f)) * bearBackK;
            // Strike offsets from Sets ease over 0.03 s, at full size for wolves and 0.8
            // otherwise.
            float laden = a.kind == SwingBeastRig.Kind.Wolf ? 1f : 0.8f;
            this._strC = Vector3.SmoothDamp(this._strC, pv.chest * laden, ref this._strCV, 0.03f, float.PositiveInfinity, Mathf.Max(0.0001f, dt));
            this._strH = Mathf.SmoothDamp(this._strH, pv.hipZ * laden, ref this._strHV, 0.03f, float.PositiveInfinity, Mathf.Max(0.0001f, dt));
            this._strHY = Mathf.SmoothDamp(this._strHY, pv.hipY * laden, ref this._strHYV, 0.03f, float.PositiveInfinity, Mathf.Max(0.0001f, dt));
            this._strRoll = Mathf.SmoothDamp(this._strRoll, pv.roll, ref this._strRollV, 0.03f, float.PositiveInfinity, Mathf.Max(0.0001f, dt));
            // The girdle offsets are built in rig units (bob is divided by Tb), then turned by
            // each girdle's yaw and scaled back by Tb.
            Vector3 hipL = new Vector3(0f, p.hipY + bobH / Tb + this._strHY + ts.hipY, p.hipZ + this._strH + ts.hipZ);
            Vector3 chL = new Vector3(this._strC.x + ts.chest.x, p.chestY + bobA / Tb + this._strC.y + ts.chest.y, p.chestZ + this._strC.z + ts.chest.z);
            Vector3 hipP = this.feet + rH * (hipL * Tb), chestP = this.feet + rF * (chL * Tb);
            hipP.y += this._gHind * settle;
            chestP.y += this._gFore * settle;
            chestP.y -= this._give.fore;
            hipP.y -= this._give.hind;
            // The airborne pitch turns both girdles about their midpoint around the body's right
            // axis. The body tilts as a unit and its centre does not move.
            if (Mathf.Abs(this._pitchX) > 0.001f) {
                Vector3 cpx = (hipP + chestP) * 0.5f;
                Quaternion qPitchX = Quaternion.AngleAxis(-this._pitchX, rFull * Vector3.right);
                hipP = cpx + qPitchX * (hipP - cpx);
                chestP = cpx + qPitchX * (chestP - cpx);
            }
            // The face girdle targets get the same give offsets, because they replace positions
            // that already had give applied.
            if (this._faceW > 0.0001f) {
                Vector3 fcH, fcC;
                if (bear)
                    this.BearGirdles(out fcH, out fcC);
                else
                    this.FaceGirdles(out fcH, out fcC);
                fcC.y -= this._give.fore;
                fcH.y -= this._give.hind;
                hipP = Vector3.Lerp(hipP, fcH, this._faceW);
                chestP = Vector3.Lerp(chestP, fcC, this._faceW);
            }
            // invH turns raw action weights into fractions of the accumulated total. gallopOut is
            // only non-zero for bears, from the Rear and Howl weights.
            float invH = 1f / Mathf.Max(0.0001f, wsum);
            float gallopOut = bear ? (this._we[(int)SwingBeastRig.Do.Rear] + this._we[(int)SwingBeastRig.Do.Howl]) * invH : 0f;
            Vector3 mid = (hipP + chestP) * 0.5f;
            Vector3 spinD = chestP - hipP;
            // The spine bar is forced to a.Girdle·Tb, shortened or lengthened by the gallop flex
            // and reduced by the bear squash under face weight. Both girdles are then re-spaced
            // about their midpoint. Coincident points are left alone to avoid normalising a zero
            // vector.
            float barLen = a.Girdle * Tb * (1f - (bear ? 0.04f : 0.02f) * gallop) * (1f + 0.025f * gallopOut);
            barLen *= 1f - this._bfSquash * this._faceW;
            if (spinD.sqrMagnitude > 1e-8f) {
                spinD = spinD.normalized * (barLen * 0.5f);
                hipP = mid - spinD; chestP = mid + spinD;
            }
            Vector3 axis = chestP - hipP;     axis = axis.normalized;
            // The shake oscillation is quadratic in shake, so small inputs barely move it. It runs
            // at 4.5 Hz for bears and 6.5 Hz for others.
            float shakeP = this.shake * this.shake * Mathf.Sin(2f * Mathf.PI * (bear ? 4.5f : 6.5f) * this._t);
            float rollT = p.roll + shakeP * 26f + this._strRoll + ts.roll;
            // The side-lying tilt applies to the hip only, from action slots 2 and 9 scaled by
            // _lieSide.
            float o0 = (bear ? 6f : 20f) * this._lieSide * (this._we[2] + this._we[9]) * invH;
            // ud0 and ud1 are each girdle's right vector rolled about the spine axis. lat0 and
            // lat1 are the axis yawed by ±bend/4 and made perpendicular to those. LookRotation
            // with up = Cross(lat, ud) gives frames whose forward runs along the spine and whose
            // right is ud.
            Vector3 ud0 = Quaternion.AngleAxis(-(rollT + roll), axis) * (rF * Vector3.right);
            Vector3 ud1 = Quaternion.AngleAxis(-(rollT + pitch + o0), axis) * (rH * Vector3.right);
            Vector3 lat0 = Vector3.ProjectOnPlane(Quaternion.AngleAxis(bend * 0.25f, Vector3.up) * axis, ud0).normalized;
            Vector3 lat1 = Vector3.ProjectOnPlane(Quaternion.AngleAxis(-bend * 0.25f, Vector3.up) * axis, ud1).normalized;
            Quaternion qChest = Quaternion.LookRotation(lat0, Vector3.Cross(lat0, ud0));
            Quaternion qHip = Quaternion.LookRotation(lat1, Vector3.Cross(lat1, ud1));
            // Under face weight, a bear's girdle frames are turned so their forward matches the
            // face tangents. The hip is then tucked about ud1, and face roll and chest pitch are
            // layered on.
            if (bear && this._faceW > 0.0001f) {
                qChest = Quaternion.Slerp(qChest, Quaternion.FromToRotation(qChest * Vector3.forward, this._bfTanC) * qChest, this._faceW);
                qHip = Quaternion.Slerp(qHip, Quaternion.FromToRotation(qHip * Vector3.forward, this._bfTanH) * qHip, this._faceW);
                if (this._bfTuck > 0.0001f)
                    qHip = Quaternion.AngleAxis(-SwingBeastRig.BearFaceTuckDeg * this._bfTuck * this._faceW, ud1) * qHip;
                qChest = Quaternion.AngleAxis(this._bfRollC * this._faceW, qChest * Vector3.up) * qChest;
                qHip = Quaternion.AngleAxis(this._bfRollH * this._faceW, qHip * Vector3.up) * qHip;
                if (Mathf.Abs(this._bfPitchC) > 0.001f)
                    qChest = Quaternion.AngleAxis(this._bfPitchC * this._faceW, ud0) * qChest;
            }
            // The breath rate rises from 1.3/1.6 to 9/14 rad per second with pant, while its
            // amplitude drops to 0.45, giving faster, shallower breathing.
            float pant = Mathf.Max(this.pant, this._fatigue);
            this._breath += dt * Mathf.Lerp(bear ? 1.3f : 1.6f, bear ? 9f : 14f, pant) * this._breathRate;
            float rs = Mathf.Sin(this._breath) * Mathf.Lerp(1f, 0.45f, pant);
            this.pos[(int)SwingBeastRig.B.HipC] = hipP; this.rot[(int)SwingBeastRig.B.HipC] = qHip;
            this.pos[(int)SwingBeastRig.B.ChestC] = chestP; this.rot[(int)SwingBeastRig.B.ChestC] = qChest;
            // Back receives the girdle poses and builds the spine. Entries 1 to 5 of _spine are
            // then copied into their bones, and PelvisTop mirrors the hip.
            this.Back(dt, p.arch + pv.arch + ts.arch, invH, uT, uG, wt, curSpd, period, rs, hipP, qHip, chestP, qChest);
            for (int si = 1; si < 6; si++) {
                this.pos[SwingBeastRig.SpineBones[si]] = this._spine.pos[si];
                this.rot[SwingBeastRig.SpineBones[si]] = this._spine.rot[si];
            }
            this.pos[(int)SwingBeastRig.B.PelvisTop] = this.pos[(int)SwingBeastRig.B.HipC];
            this.rot[(int)SwingBeastRig.B.PelvisTop] = this.rot[(int)SwingBeastRig.B.HipC];
            // Every scale is reset to one each frame before the breathing swell is added, so no
            // scale carries over from the last frame.
            for (int b = 0; b < SwingBeastRig.Count; b++)
                this.scl[b] = Vector3.one;
            this.scl[(int)SwingBeastRig.B.HipC] = new Vector3(1f + 0.016f * rs, 1f + 0.022f * rs, 1f);
            this.scl[(int)SwingBeastRig.B.Spine5] = new Vector3(1f + 0.015f * rs, 1f + 0.02f * rs, 1f);
            this.scl[(int)SwingBeastRig.B.Spine4] = new Vector3(1f + 0.013f * rs, 1f + 0.017f * rs, 1f);
            this.scl[(int)SwingBeastRig.B.ChestC] = new Vector3(1f + 0.01f * rs, 1f + 0.012f * rs, 1f);
            this.scl[(int)SwingBeastRig.B.Spine2] = new Vector3(1f + 0.006f * rs, 1f + 0.007f * rs, 1f);
            // invB converts world positions to rig units for the paw solver.
            float invB = 1f / Tb;
            for (int li = 0; li < 4; li++) {
                SwingBeastRig.Leg l = this.L(ref p, li);
                bool fore = li < 2;
                // Even leg indices are side -1 and odd are +1. Legs 0 and 1 are fore, so 0 and 2
                // share a side.
                int side = ((li & 1) == 0) ? -1 : 1;
                // S is the shoulder or hip socket, a.GH or a.HJ mirrored to the side and carried
                // by its girdle frame.
                Vector3 S = fore ? chestP + qChest * (Mirror(a.GH, side) * Tb) : hipP + qHip * (Mirror(a.HJ, side) * Tb);
                Vector3 free = S + rFull * (l.free * Tb);
                // The striking leg reaches toward strikeAt. The reach is capped at 0.92 of the
                // three segment lengths and kept at least a pad above the ground, then blended in
                // at up to 0.8·_strikeK.
                if (li == this._strikeLeg && this._strikeK > 0.001f) {
                    float maxR = 0.92f * (a.Hum + a.Rad + a.Mc) * Tb;
                    Vector3 dv = this.strikeAt - S;
                    if (dv.magnitude > maxR)
                        dv = dv.normalized * maxR;
                    Vector3 tgt = S + dv;
                    tgt.y = Mathf.Max(tgt.y, gW[li].y + a.Pad * Tb);
                    free = Vector3.Lerp(free, tgt, 0.8f * Mathf.Clamp01(this._strikeK));
                }
                if (l.floor > 0.0001f)
                    free.y = Mathf.Lerp(free.y, gW[li].y, Mathf.Clamp01(l.floor));
                // A bear's swinging paw latches its horizontal position once floor passes 0.15 and
                // eases onto it over the next 0.25 of floor. For example, floor 0.275 gives u =
                // Smooth(0.5). The latch clears when the condition fails.
                if (bear && l.floor > 0.15f && l.ground < 0.999f && this._bfK <= 0.0001f) {
                    if (!this._putHas[li]) { this._putHas[li] = true; this._putW[li] = free; }
                    float u = Smooth((l.floor - 0.15f) / 0.25f);
                    free.x = Mathf.Lerp(free.x, this._putW[li].x, u);
                    free.z = Mathf.Lerp(free.z, this._putW[li].z, u);
                } else
                    this._putHas[li] = false;
                float groundK = Mathf.Clamp01(l.ground);
                this._facePlant[li] = false;
                // Face paws override the free position and take weight from ground contact. Bears
                // use the _bfAt targets weighted by _bfK, others use FacePaw weighted by _faceW.
                if (bear && this._bfK > 0.0001f) {
                    if (this._bfOn)
                        this.BearPaw(li, S, dt, out this._facePlant[li]);
                    free = Vector3.Lerp(free, this._bfAt[li], this._bfK);
                    groundK *= 1f - this._bfK;
                } else if (!bear && this._faceW > 0.0001f) {
                    free = Vector3.Lerp(free, this.FacePaw(li, S, out this._facePlant[li]), this._faceW);
                    groundK *= 1f - this._faceW;
                }
                // During a push each paw eases from the push point back to its own position. A
                // small bounce along _pushN, phase-shifted 0.27 per leg, is added on top.
                if (this._pushT >= 0f) {
                    float paw = 1f - Smooth(this._pushT / (0.14f * this.Tk));
                    float fin = 0.03f * Tb * Mathf.Max(0f, Mathf.Sin(2f * Mathf.PI * (this._pushT * 9f / this.Tk + li * 0.27f)));
                    free = Vector3.Lerp(free, this._pushAt[li] + this._pushN * fin, paw);
                    groundK *= 1f - paw;
                }
                // Right after landing, while _wAir is still fading, each grounded paw is pinned
                // horizontally where it was on the first grounded frame, so feet do not slide. The
                // pin clears in the air or once the fade is done.
                if (this._bfK <= 0.0001f && !this.air && this._wAir > 0.001f && groundK > 0.02f) {
                    if (!this._landHas[li]) { this._landHas[li] = true; this._landW[li] = free; }
                    free.x = this._landW[li].x;
                    free.z = this._landW[li].z;
                } else if (this.air || this._wAir <= 0.001f)
                    this._landHas[li] = false;
                this._paws.home[li] = gW[li] * invB;
                this._paws.free[li] = free * invB;
                this._paws.ground[li] = groundK;
                this._paws.ahead[li] = (fore ? rF : rH) * Vector3.forward;
                this._paws.offs[li] = offs[li];
            }
            // Swing lift height grows from walk to trot to gallop in proportion to hip height.
            float liftC = Mathf.Lerp(Mathf.Lerp(bear ? 0.08f : 0.07f, 0.1f, uT), 0.13f, uG) * hipH;
            SwingPaws.Stride stride = new SwingPaws.Stride {
                stance = wt, length = wt * period * invB, speed = curSpd * invB,
                vel = Vector3.ClampMagnitude(new Vector3(this.vel.x, 0f, this.vel.z), 16f * Tb) * invB, lift = liftC * invB,
                gait = this._going,
                settle = bear ? 0.06f : 0.04f, settleTime = bear ? 0.32f : 0.2f,
                minSwing = bear ? 0.14f : 0.09f, maxSwing = bear ? 0.6f : 0.55f,
                reach = Mathf.Lerp(wt * period * invB * 0.62f + (bear ? 0.12f : 0.08f), (0.5f * support + 0.01f * Tb) * invB, this._going),
                turn = this.turnSteps && !this.air ? yawRate : 0f,
                pivot = this.feet * invB
            };
            // A reset on the first frame discards any paw state that was there before this rig's
            // first pose.
            if (first)
                this._paws.Reset();
            // _phase is passed by reference, so Step may change it. Everything after this reads
            // the phase as it comes back.
            this._paws.Step(dt, ref this._phase, stride);
            // Swing time is the swing part of one cycle in seconds, clamped to the stride limits.
            // For example, wt 0.5, period 1 and speed 2 give 0.25 s.
            float arcDur = Mathf.Clamp(curSpd > 0.001f ? (1f - wt) * period / curSpd : stride.maxSwing, stride.minSwing, stride.maxSwing);
            for (int li = 0; li < 4; li++) {
                SwingBeastRig.Leg l = this.L(ref p, li);
                bool fore = li < 2;
                int side = ((li & 1) == 0) ? -1 : 1;
                bool stepping = this._paws.Stepping(li);
                // landed is true on the frame a paw goes from stepping to planted with ground over
                // 0.5, or when a face plant holds while face weight is above 0.5.
                this.landed[li] = (!first && this._wasStepping[li] && !stepping && this._paws.ground[li] > 0.5f) || (this._faceW > 0.5f && this._facePlant[li]);
                if (stepping && !this._wasStepping[li]) {
                    this._swingT[li] = 0f;
                    this._swingDur[li] = arcDur;
                }
                this._wasStepping[li] = stepping;
                if (stepping) this._swingT[li] += dt;
                Vector3 atV = this._paws.at[li] * Tb;
                if (bear && this._bfK > 0.0001f)
                    atV = Vector3.Lerp(atV, this._bfAt[li], this._bfK);
                this.pawAt[li] = atV;
                Quaternion rQ = fore ? qChest : qHip;
                Vector3 latV = fore ? ud0 : ud1;
                Vector3 S = fore ? chestP + qChest * (Mirror(a.GH, side) * Tb) : hipP + qHip * (Mirror(a.HJ, side) * Tb);
                Quaternion qh = Quaternion.identity;
                Vector3 hub = Vector3.zero;
                // The shoulder socket is turned about a hub between ST and S, by -0.4 of the
                // foot's fore–aft angle below it, so the shoulder swings with the leg.
                if (fore) {
                    hub = Vector3.Lerp(chestP + qChest * (Mirror(a.ST, side) * Tb), S, SwingBeastRig.FaceSwing);
                    float fa = Mathf.Atan2(Vector3.Dot(atV - S, qChest * Vector3.forward), Mathf.Max(0.05f * Tb, Vector3.Dot(S - atV, qChest * Vector3.up))) * Mathf.Rad2Deg;
                    qh = Quaternion.AngleAxis(-0.4f * fa, ud0);
                    S = hub + qh * (S - hub);
                }
                // Toe-in is mirrored by side. A planted paw keeps its yaw so it does not twist on
                // the ground. Otherwise the yaw eases toward the target at an exponential rate of
                // 14 per second.
                float toeIn = (fore ? a.ToeInF : a.ToeInH) * -side;
                float yaw = this.yaw + (fore ? bend * 0.5f : -bend * 0.5f) + toeIn;
                bool planted = !stepping && this._paws.ground[li] > 0.5f;
                if (first || !planted)
                    this._pawYaw[li] = first ? yaw : Mathf.LerpAngle(this._pawYaw[li], yaw, 1f - Mathf.Exp(-dt * 14f));
                Vector3 fwd = Quaternion.Euler(0f, this._pawYaw[li], 0f) * Vector3.forward;
                Vector3 up = Vector3.up;
                if (bear && this._bfK > 0.0001f) {
                    up = Vector3.Slerp(Vector3.up, this._bfNn[li], this._bfK).normalized;
                    Vector3 bfo = Vector3.ProjectOnPlane(Vector3.Slerp(fwd, this._bfFf[li], this._bfK), up);
                    if (bfo.sqrMagnitude > 1e-6f)
                        fwd = bfo.normalized;
                }
                float phiB = fore ? a.PhiF : a.PhiH, phiS = fore ? a.PushF : a.PushH, phiF = fore ? a.FoldF : a.FoldH;
                float phi;
                // In swing, phi runs from push angle to base angle over the swing and folds toward
                // phiF on a sine arc. In stance it moves from base toward push as the load builds.
                if (stepping) {
                    float ss = Mathf.Clamp01(this._swingT[li] / Mathf.Max(0.05f, this._swingDur[li]));
                    float arc = Mathf.Sin(Mathf.PI * Mathf.Pow(ss, 0.8f));
                    phi = Mathf.Lerp(Mathf.Lerp(phiS, phiB, ss), phiF, arc * Mathf.Lerp(0.55f, 1f, this._going));
                } else {
                    float f = Frac(this._phase + offs[li]);
                    float load = f < wt ? Sm(0.55f, 1f, f / wt) : 0f;
                    phi = Mathf.Lerp(phiB, phiS, load * this._going);
                }
                float curl = l.curl + (stepping ? (fore ? 35f : 22f) * this._paws.up[li] : 0f) * (a.plantigrade ? 1f : 0.6f);
                phi = Mathf.Lerp(phi, l.phi, Mathf.Clamp01(l.phiK));
                if (bear && this._bfK > 0.0001f) {
                    phi = Mathf.Lerp(phi, this._bfPhi[li], this._bfK);
                    curl = Mathf.Lerp(curl, this._bfCurl[li], this._bfK);
                }
                // phi and curl are smoothed over a time that grows with sqrt(Tb), and seeded on
                // the first frame so there is no opening sweep.
                if (first) { this._phiS[li] = phi; this._phiSV[li] = 0f; this._curlS[li] = curl; this._curlSV[li] = 0f; }
                float sr = 0.02f * Mathf.Sqrt(Mathf.Max(1f, Tb));
                this._phiS[li] = Mathf.SmoothDamp(this._phiS[li], phi, ref this._phiSV[li], sr, float.PositiveInfinity, Mathf.Max(0.0001f, dt));
                phi = this._phiS[li];
                this._curlS[li] = Mathf.SmoothDamp(this._curlS[li], curl, ref this._curlSV[li], sr, float.PositiveInfinity, Mathf.Max(0.0001f, dt));
                curl = this._curlS[li];
                // HP is a pad height above the contact point. Kt is the top of the foot segment:
                // pl back along -fwd and up by angle phi.
                Vector3 HP = atV + up * (a.Pad * Tb);
                float pl = (fore ? a.Mc : a.Mt) * Tb, ul = (fore ? a.Hum : a.Fem) * Tb, dl_ = (fore ? a.Rad : a.Tib) * Tb;
                Vector3 Kt = HP + (-fwd * Mathf.Cos(phi * Mathf.Deg2Rad) + up * Mathf.Sin(phi * Mathf.Deg2Rad)) * pl;
                {
                    Vector3 sep = Kt - S;
                    // If Kt is beyond 99.5% of the upper leg's reach, phi is raised toward 95
                    // degrees. Bisection over ScapL steps finds the smallest angle that reaches.
                    // For bears in face mode, a ternary search over PawFL steps first finds the
                    // angle closest to S and uses it as the upper bound. If even that bound cannot
                    // reach, phi keeps it anyway.
                    if (sep.magnitude > (ul + dl_) * 0.995f) {
                        float lo2 = phi, hi2 = 95f;
                        Vector3 Ks2 = HP + (-fwd * Mathf.Cos(hi2 * Mathf.Deg2Rad) + up * Mathf.Sin(hi2 * Mathf.Deg2Rad)) * pl;
                        if (bear && _bfK > 0.0001f) {
                            float lo = phi, hi = 95f;
                            for (int it = 0; it < PawFL; it++) {
                                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                                Vector3 k1 = HP + (-fwd * Mathf.Cos(m1 * Mathf.Deg2Rad) + up * Mathf.Sin(m1 * Mathf.Deg2Rad)) * pl - S;
                                Vector3 k2 = HP + (-fwd * Mathf.Cos(m2 * Mathf.Deg2Rad) + up * Mathf.Sin(m2 * Mathf.Deg2Rad)) * pl - S;
                                if (k1.sqrMagnitude < k2.sqrMagnitude) hi = m2; else lo = m1;
                            }
                            hi2 = 0.5f * (lo + hi);
                            Ks2 = HP + (-fwd * Mathf.Cos(hi2 * Mathf.Deg2Rad) + up * Mathf.Sin(hi2 * Mathf.Deg2Rad)) * pl;
                        }
                        Vector3 sep2 = Ks2 - S;
                        if (sep2.magnitude <= (ul + dl_) * 0.995f) {
                            for (int it = 0; it < ScapL; it++) {
                                float mid2 = 0.5f * (lo2 + hi2);
                                Vector3 kk = HP + (-fwd * Mathf.Cos(mid2 * Mathf.Deg2Rad) + up * Mathf.Sin(mid2 * Mathf.Deg2Rad)) * pl - S;
                                if (kk.magnitude > (ul + dl_) * 0.995f) lo2 = mid2; else hi2 = mid2;
                            }
                        }
                        phi = hi2;
                        Kt = HP + (-fwd * Mathf.Cos(phi * Mathf.Deg2Rad) + up * Mathf.Sin(phi * Mathf.Deg2Rad)) * pl;
                        // The smoothed angle is pushed up to the corrected phi, and its velocity
                        // is kept from being negative, so next frame's smoothing does not pull the
                        // foot back out of reach.
                        if (phi > this._phiS[li]) {
                            this._phiS[li] = phi;
                            this._phiSV[li] = Mathf.Max(0f, this._phiSV[li]);
                        }
                    }
                }
                // The knee hint points backward for forelegs and forward for hind legs, with an
                // outward splay by side.
                Vector3 kneeW = (fore ? -(rQ * Vector3.forward) : rQ * Vector3.forward) + latV * (side * (fore ? SwingBeastRig.BearLipIn : 0.18f));
                if (bear && this._bfK > 0.0001f) {
                    kneeW += latV * (side * 0.5f * this._faceW);
                    kneeW = Vector3.Lerp(kneeW, up * 0.6f + latV * (side * 1f) + rQ * Vector3.forward * (fore ? -0.3f : 0.35f), this._bfK * Mathf.Clamp01(1f - up.y));
                    if (this._bfLip[li] > 0.001f)
                        kneeW = Vector3.Lerp(kneeW, this._bfN + Vector3.up * 0.8f + latV * (side * 0.5f), this._bfK * this._bfLip[li]);
                } else if (this._faceW > 0.0001f) { Vector3 fn = this.faceN; fn.y = 0f; if (fn.sqrMagnitude > 0.0001f) kneeW = Vector3.Lerp(kneeW, fn.normalized * 1.2f + latV * (side * SwingBeastRig.BladeSwing), this._faceW); }
                Vector3 kneeHint = kneeW;
                // For bears in face mode, the hint's part perpendicular to the thigh axis turns
                // toward its new direction at no more than 720 degrees per second, so the knee
                // cannot flip in one frame.
                if (bear && this._bfK > 0.0001f && dt > 0f) {
                    Vector3 aD = Kt - S;
                    aD = aD.sqrMagnitude > 1e-8f ? aD.normalized : Vector3.down;
                    Vector3 hint = kneeHint - aD * Vector3.Dot(kneeHint, aD);
                    if (this._lbHas[li] && hint.sqrMagnitude > 1e-10f) {
                        Vector3 prev = this._lbDir[li] - aD * Vector3.Dot(this._lbDir[li], aD);
                        if (prev.sqrMagnitude > 1e-6f)
                            hint = Vector3.RotateTowards(prev.normalized, hint.normalized, 720f * Mathf.Deg2Rad * dt, 0f) * kneeHint.magnitude;
                    }
                    if (hint.sqrMagnitude > 1e-10f) {
                        this._lbDir[li] = hint.normalized; this._lbHas[li] = true;
                        kneeHint = hint;
                    }
                } else
                    this._lbHas[li] = false;
                // Reach returns the middle joint Dnow for segments ul and dl_ from S toward Kt,
                // and it gets Kt by reference.
                Vector3 Dnow = Reach(S, ref Kt, ul, dl_, kneeHint), B = Vector3.zero;
                float strBice = 0f;
                {
                    Vector3 axA = Kt - S;
                    Vector3 aA = axA.normalized;
                    Vector3 hintR = kneeHint - aA * Vector3.Dot(kneeHint, aA);
                    Vector3 hintL = hintR * (fore ? -1f : 1f);
                    Vector3 lvC = Vector3.Cross(hintL, aA);
                    if (lvC.sqrMagnitude > 1e-6f) {
                        B = lvC.normalized;
                        float biceL = 0f;
                        if (bear && fore)
                            biceL = Smooth((1f - Vector3.Dot(B, latV) - 0.13f) / 0.37f) * Smooth((hintR.magnitude / Mathf.Max(0.0001f, kneeHint.magnitude) - 0.25f) / 0.35f);
                        strBice = Mathf.Max((bear && this._bfK > 0.0001f) ? this._bfK * Mathf.Clamp01(1f - up.y) : 0f, biceL);
                    }
                }
                // Kf steps back down the foot segment from Kt, so it equals HP unless Reach moved
                // Kt.
                Vector3 Kf = Kt - (-fwd * Mathf.Cos(phi * Mathf.Deg2Rad) + up * Mathf.Sin(phi * Mathf.Deg2Rad)) * pl;
                Vector3 lat = Vector3.Cross(up, fwd); Vector3 Amid = lat.normalized, Ahand = Quaternion.AngleAxis(curl, Amid) * fwd;
                int rootBone = LegBone(li);
                if (fore) {
                    // The fore root point rises by Hump times the leg's load, eased toward 0.5 as
                    // motion fades. When planted and nearly still it is fixed at half Hump.
                    Vector3 pelvis = chestP + qChest * ((Mirror(a.ST, side) + Vector3.up * (a.Hump * Mathf.Lerp(ld[li], 0.5f, 1f - this._going * Mathf.Clamp01(p.gait)))) * Tb);
                    if (!stepping && this._going < 0.1f)
                        pelvis = chestP + qChest * ((Mirror(a.ST, side) + Vector3.up * (a.Hump * 0.5f)) * Tb);
                    pelvis = hub + qh * (pelvis - hub);
                    this.pos[rootBone] = pelvis;
                    this.rot[rootBone] = LegRot((S - pelvis).normalized, ud0);
                    this.pos[rootBone + 1] = S;
                    this.rot[rootBone + 1] = this.LimbRotC(rootBone + 1, (Dnow - S).normalized, ud0, B, strBice, dt);
                    this.pos[rootBone + 2] = Dnow;
                    this.rot[rootBone + 2] = this.LimbRotC(rootBone + 2, (Kt - Dnow).normalized, ud0, B, strBice, dt);
                    this.pos[rootBone + 3] = Kt;
                    this.rot[rootBone + 3] = LegRot((Kf - Kt).normalized, Amid);
                    this.pos[rootBone + 4] = Kf;
                    this.rot[rootBone + 4] = LegRot(Ahand, Amid);
                } else {
                    this.pos[rootBone] = S;
                    this.rot[rootBone] = this.LimbRotC(rootBone, (Dnow - S).normalized, ud1, B, strBice, dt);
                    this.pos[rootBone + 1] = Dnow;
                    this.rot[rootBone + 1] = this.LimbRotC(rootBone + 1, (Kt - Dnow).normalized, ud1, B, strBice, dt);
                    this.pos[rootBone + 2] = Kt;
                    this.rot[rootBone + 2] = LegRot((Kf - Kt).normalized, Amid);
                    this.pos[rootBone + 3] = Kf; this.rot[rootBone + 3] = LegRot(Ahand, Amid);
                }
            }
            float headK = bear ? SwingBeastRig.BearHeadK : SwingBeastRig.WolfHeadK;
            // The head bob shares the gait phase: a roll that fades in gallop, and a pitch at
            // twice the stride frequency that grows with trot and gallop.
            float gallopR = this._going * (1f - uG) * (bear ? 7f : 3f) * Mathf.Sin(2f * Mathf.PI * (this._phase + 0.15f)) * headK;
            float gallopP = this._going * (uG * 6f + uT * 2f) * Mathf.Sin(4f * Mathf.PI * (this._phase + 0.05f)) * headK;
            float noseW = Mathf.Clamp01(this.nose) * Mathf.Clamp01(p.gait);
            float neckPB = p.neckPitch - noseW * (bear ? 26f : 30f) - gallopP;
            float neckYB = p.neckYaw + gallopR;
            float headPB = p.headPitch - noseW * (bear ? 22f : 28f);
            float shakeR = gallopR * SwingBeastRig.BladeSwing;
            Vector3 neckBase = chestP + qChest * (a.NB * Tb);
            // Of the look target's yaw, 60% goes to the neck, clamped to ±55, and the rest to the
            // head, clamped to ±40. For example, 100 gives 55 to the neck and 40 to the head.
            if (this.look.HasValue) {
                Vector3 dir = this.look.Value - (neckBase + rFull * SwingBeastRig.Anatomy.NeckDir(neckPB) * (a.NeckLen * Tb));
                Vector3 loc = Quaternion.Inverse(rFull) * dir;
                float yL = Mathf.Atan2(loc.x, loc.z) * Mathf.Rad2Deg;
                float elevL = Mathf.Atan2(loc.y, new Vector2(loc.x, loc.z).magnitude) * Mathf.Rad2Deg;
                yL = Mathf.Clamp(yL, -150f, 150f);
                float hcut = Mathf.Clamp(yL * 0.6f, -55f, 55f);
                neckYB += hcut;
                shakeR += Mathf.Clamp(yL - hcut, -40f, 40f);
                float nudge = Mathf.Clamp(elevL * SwingBeastRig.BladeSwing, -25f, 30f);
                neckPB = Mathf.Lerp(neckPB, p.neckPitch + nudge, 0.7f);
                headPB = Mathf.Clamp(elevL, -45f, 40f) * 0.8f + p.headPitch * 0.2f;
            }
            neckPB += pv.neckP + ts.neckP - 0.45f * this._pitchX;
            headPB += pv.headP + ts.headP;
            neckYB += pv.neckY + ts.neckY;
            shakeR += ts.headY;
            // smooth neck
            float quickT = Mathf.Clamp01(Mathf.Max(pv.quick, ts.quick));
            // Neck smoothing time shrinks from 0.22 to 0.04 s as quick rises, and _blendK speeds
            // it further.
            float nT = Mathf.Lerp(0.22f, 0.04f, quickT) / this._blendK;
            if (first) { this._neckYaw = neckYB; this._neckPitch = neckPB; }
            this._neckYaw = Mathf.SmoothDamp(this._neckYaw, neckYB, ref this._neckYawV, nT, float.PositiveInfinity, dt);
            this._neckPitch = Mathf.SmoothDamp(this._neckPitch, neckPB + this._habitNeck, ref this._neckPitchV, nT, float.PositiveInfinity, dt);
            float neckY = this._neckYaw + pv.shakeY;
            bool bci = bear && this._faceW > 0.0001f;
            // dir1A is the smoothed neck direction and dir1B the base pose direction. corr1 turns
            // one into the other. The three neck segments blend from the chest forward toward
            // dir1B and take growing shares of corr1 (FaceSwing, then 0.65, then all), so the bend
            // spreads along the neck.
            Quaternion neckCi = bci ? Quaternion.Slerp(Quaternion.Euler(0f, this.yaw + bend * 0.5f, 0f), qChest, this._faceW) : Quaternion.identity;
            Vector3 dir1A = bci ? neckCi * (Quaternion.Euler(0f, neckY, 0f) * SwingBeastRig.Anatomy.NeckDir(this._neckPitch)) : Quaternion.Euler(0f, this.yaw + bend * 0.5f + neckY, 0f) * SwingBeastRig.Anatomy.NeckDir(this._neckPitch);
            float npBase = p.neckPitch - noseW * (bear ? 26f : 30f) + this._habitNeck;
            Vector3 dir1B = bci ? neckCi * (Quaternion.Euler(0f, p.neckYaw, 0f) * SwingBeastRig.Anatomy.NeckDir(npBase)) : Quaternion.Euler(0f, this.yaw + bend * 0.5f + p.neckYaw, 0f) * SwingBeastRig.Anatomy.NeckDir(npBase);
            Quaternion corr1 = Quaternion.FromToRotation(dir1B, dir1A);
            float w1 = bci ? this._faceW : 0f;
            Vector3 neckD1 = (Quaternion.Slerp(Quaternion.identity, corr1, SwingBeastRig.FaceSwing) * Vector3.Slerp(lat0, dir1B, 0.45f)).normalized;
            Vector3 neckD2 = (Quaternion.Slerp(Quaternion.identity, corr1, 0.65f) * Vector3.Slerp(lat0, dir1B, 0.875f)).normalized;
            // The neck length is cut into three equal segments. hinge, at the end of the third, is
            // where the head and jaw hang.
            float nSeg = a.NeckLen * Tb / 3f;
            Vector3 neckM = neckBase + neckD1 * nSeg;
            Vector3 neckJ2 = neckM + neckD2 * nSeg;
            Vector3 hinge = neckJ2 + dir1A * nSeg;
            this.pos[(int)SwingBeastRig.B.NeckB] = neckBase; this.rot[(int)SwingBeastRig.B.NeckB] = LegRot(neckD1, NeckSide(neckD1, ud0, w1));
            this.pos[(int)SwingBeastRig.B.NeckM] = neckM; this.rot[(int)SwingBeastRig.B.NeckM] = LegRot(neckD2, NeckSide(neckD2, ud0, w1));
            this.pos[(int)SwingBeastRig.B.NeckJ2] = neckJ2; this.rot[(int)SwingBeastRig.B.NeckJ2] = LegRot(dir1A, NeckSide(dir1A, ud0, w1));
            this.pos[(int)SwingBeastRig.B.HeadJ] = hinge;
            this._sniffPh += dt * 7.5f * this._sniffRate;
            float sniffP = Mathf.Clamp01(this.sniff) * 3.5f * Mathf.Max(0f, Mathf.Sin(this._sniffPh));
            Quaternion headW = bci ? neckCi * Quaternion.Euler(-(headPB + this._habitHead + sniffP), this._neckYaw + shakeR, p.headRoll - shakeP * 40f + pv.headR) : Quaternion.Euler(-(headPB + this._habitHead + sniffP), this.yaw + bend * 0.5f + this._neckYaw + shakeR, p.headRoll - shakeP * 40f + pv.headR);
            if (first)
                this._headRot = headW;
            // The head rotation eases exponentially at 9 to 40 per second, following quick and
            // _blendK.
            this._headRot = Quaternion.Slerp(this._headRot, headW, 1f - Mathf.Exp(-dt * Mathf.Lerp(9f, 40f, quickT) * this._blendK));
            Quaternion headR = (Mathf.Abs(pv.shakeY) + Mathf.Abs(pv.shakeR) > 0.001f) ? Quaternion.AngleAxis(pv.shakeY * 0.6f, Vector3.up) * this._headRot * Quaternion.Euler(0f, 0f, pv.shakeR) : this._headRot;
            this.rot[(int)SwingBeastRig.B.HeadB] = headR;
            // The jaw opens with pose, mouth and pant. Above a pant of FaceSwing it adds a small
            // pulse in step with breathing. quick suppresses the mouth and pant parts.
            float jawT = Mathf.Clamp01(p.jaw + this.mouth * (1f - quickT) + (pant * 0.25f + (pant > SwingBeastRig.FaceSwing ? 0.06f * Mathf.Sin(this._breath) : 0f)) * (1f - quickT) + pv.jaw + ts.jaw);
            if (first) this._jaw = jawT;
            this._jaw = Mathf.SmoothDamp(this._jaw, jawT, ref this._jawV, Mathf.Lerp(0.06f, 0.012f, quickT), float.PositiveInfinity, dt);
            this.pos[(int)SwingBeastRig.B.JawB] = hinge + headR * (a.Hinge * Tb);
            this.rot[(int)SwingBeastRig.B.JawB] = headR * Quaternion.Euler(this._jaw * (bear ? 34f : 40f), 0f, 0f);
            float earT = Mathf.Clamp(p.ears - this.mood * 0.6f - pv.ears - ts.ears, -1f, 1f);
            this._ears = Mathf.SmoothDamp(this._ears, earT, ref this._earsV, 0.18f, float.PositiveInfinity, dt);
            // When the flick countdown runs out it is reloaded from R(1.5f, 6f) and one side is
            // chosen. The flick decays at 6 per second, and its sine amplitude peaks halfway.
            this._earT -= dt;
            if (this._earT <= 0f) {
                this._earT = this.R(1.5f, 6f);
                this._earFlick = 1f;
                this._earSide = this.Rand() < 0.5f ? -1f : 1f;
            }
            this._earFlick = Mathf.MoveTowards(this._earFlick, 0f, dt * 6f);
            for (int s = -1; s <= 1; s += 2) {
                int j = s < 0 ? (int)SwingBeastRig.B.EarL : (int)SwingBeastRig.B.EarR;
                float fl = this._earSide == s ? Mathf.Sin(this._earFlick * Mathf.PI) * 16f : 0f;
                this.pos[j] = hinge + headR * (Mirror(a.Ear, s) * Tb);
                this.rot[j] = headR * Quaternion.Euler(-this._ears * 38f + fl * SwingBeastRig.BladeSwing, s * (this._ears * 30f + fl), s * -this._ears * 18f);
            }
            float yawHips = this.yaw - bend * 0.5f;
            // rateH is the change in hip yaw per frame, in degrees and not per second, plus the
            // bear face hip roll change. It swings the tail root against body turns.
            float rateH = first ? 0f : Mathf.DeltaAngle(this._hipYawWas, yawHips);
            if (bear && !first && this._faceW > 0.0001f)
                rateH += (this._bfRollH - this._bfRollHWas) * this._faceW;
            if (bear)
                this._bfRollHWas = this._bfRollH;
            this._hipYawWas = yawHips;
            // Hip velocity from the position difference is zero on the first frame. Its vertical
            // part makes the tail lag under heave.
            Vector3 hipVel = first ? Vector3.zero : (hipP - this._hipWas) / Mathf.Max(0.0001f, dt);
            this._hipWas = hipP;
            this._tailPh += dt * Mathf.Lerp(0.55f, 9f, Mathf.Clamp01(this.wag)) * this._tailRate;
            float bearTailK = bear ? SwingBeastRig.BearTailK : SwingBeastRig.WolfTailK;
            float tw = Mathf.Sin(this._tailPh) * Mathf.Lerp(4f + 3f * this._going * bearTailK, 32f, Mathf.Clamp01(this.wag));
            float tailUp = p.tailUp + this.mood * (bear ? 10f : 32f) + this._going * (bear ? 5f : 12f) + uG * (bear ? 0f : 20f) + ts.tailUp;
            Vector3 tailO = hipP + qHip * (a.TailP * Tb);
            Quaternion parent = qHip;
            bool step = !bear && !first && this._tqSet;
            float tailRateF = bear ? 1f : 1f / Mathf.Sqrt(Mathf.Max(1f, Tb));
            // Each of the six tail links is a pitch/yaw spring, with stiffness falling from 26 to
            // 11 and damping from 0.75 to 0.32 toward the tip. For non-bears after the first
            // frame, each link past the root is driven by how far last frame's previous link
            // rotation differs from its current parent, which gives a follow-through. Otherwise it
            // is driven by rateH.
            for (k = 0; k < 6; k++) {
                float aU = Mathf.Lerp(26f, 11f, k / 5f) * tailRateF, zet = Mathf.Lerp(0.75f, 0.32f, k / 5f);
                float baseP = k == 0 ? a.TailDroop + tailUp : p.tailCurl / 5f + (k == 1 ? Mathf.Clamp(-tailUp * 0.15f, -10f, 10f) : 0f);
                float baseY = (k == 0 ? p.tailSide + tw * 0.5f : tw * 0.18f) * (bear ? SwingBeastRig.FaceSwing : 1f);
                if (first) { this._tp[k] = baseP; this._ty[k] = baseY; this._tpv[k] = this._tyv[k] = 0f; }
                else {
                    if (step && k > 0) {
                        Vector3 rv = SwingBeastRig.BeastRotVec(Quaternion.Inverse(parent) * this._tqW[k - 1]);
                        float w = Mathf.Lerp(0.55f, 0.85f, (k - 1) / 4f) * Mathf.Clamp01(bearTailK);
                        this._ty[k] += w * Mathf.Clamp(rv.y, -20f, 20f);
                        this._tp[k] -= w * Mathf.Clamp(rv.x, -20f, 20f);
                    } else this._ty[k] += rateH * (k == 0 ? 0.35f : SwingBeastRig.BearLipIn);
                    float heave = hipVel.y;
                    this._tp[k] -= heave * dt * (k == 0 ? 20f : 9f) * bearTailK;
                }
                Spring(ref this._tp[k], ref this._tpv[k], baseP, aU, zet, dt);
                Spring(ref this._ty[k], ref this._tyv[k], baseY, aU, zet, dt);
                if (k == 0)
                    parent = qHip * Quaternion.AngleAxis(this._tp[0], Vector3.right) * Quaternion.LookRotation(Vector3.back, Vector3.up) * Quaternion.Euler(0f, this._ty[0], 0f);
                else
                    parent = parent * Quaternion.Euler(-this._tp[k], this._ty[k], 0f);
                this.pos[(int)SwingBeastRig.B.Tail0 + k] = tailO;
                this.rot[(int)SwingBeastRig.B.Tail0 + k] = parent;
                this._tqW[k] = parent;
                tailO = tailO + parent * Vector3.forward * (a.TailLen / 6f * Tb);
            }
            // Both flags are raised only here, after every seeded value has been written, so an
            // exception partway through would leave the next call treated as a first frame again.
            this._tqSet = true; this._set = true;
        }
    }
}
