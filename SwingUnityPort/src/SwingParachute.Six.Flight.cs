/*
 * Advances the style-6 canopy by one frame and keeps the rider hanging below it. Fly6 turns the
 * stick and cut-away hold into toggle, riser and brake inputs. It then integrates airspeed _x6U
 * and vertical speed _x6W from lift and drag, turns the heading, adds the wind, and moves the
 * canopy centre _x6C through Sweep6, which folds or collapses the wing when it hits a face. The
 * rider's _vel comes from where the feet hang below _x6C, and AfterMove6 then shifts the canopy by
 * however far the rider actually moved. Wind6 mixes a veering log-profile breeze, building effects
 * from Buildings6 refreshed on a timer, and Noise6 turbulence, while Avoid6 steers toward the
 * clear heading that ClearYaw6 and Free6 find with sphere casts.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// Style 6: the canopy flies as its own body above the rider. Lift, drag and stall come from
    /// the wing, the rider hangs below it on a damped pendulum, and walls fold or collapse the cells.
    public sealed partial class SwingParachute
    {
        /// <summary>
        /// Runs the whole step in a fixed order: snapshot, cut-away, input shaping, fold and
        /// collapse recovery, lift and drag, stall, speed integration, yaw, wind, move, rider
        /// pendulum, then canopy pitch.
        /// </summary>
        void Fly6(float dt, Vector2 stick, bool aHeld, float air)
        {
            // last frame's state, whatever the exit path
            _x6CPrev = _x6C; _x6PhiPrev = _x6Phi; _x6CpPrev = _x6Cp;
            _x6TogP = _x6Tog; _x6BrkP = _x6Brk; _x6RollPrev = _x6Roll;
            // the cut-away: a long hold, armed by letting go
            if (!aHeld) _cutArmed = true;
            // The timer grows only while A is held after having been released once, and any frame
            // without the hold resets it to zero.
            _cutHeld = aHeld && _cutArmed ? _cutHeld + dt : 0f;
            // Past 0.45 s the cut-away ends the frame at once, so no flight state below is
            // touched.
            if (_cutHeld > 0.45f) { CutAway(true); return; }
            float g = 9.81f * SwingSpace.GravityScale;
            float rho = Rho6(air, _pos);
            // stick: X differential, Y both
            float bank = Mathf.Abs(stick.x) < ClothMargin ? 0f
                : Mathf.Sign(stick.x) * Mathf.Pow((Mathf.Abs(stick.x) - ClothMargin) / 0.92f, 1.4f);
            // The bank above removes the ClothMargin dead zone, divides by 0.92 and raises the
            // result to the 1.4 power with the sign restored, so small deflections stay gentle.
            // Pitch passes through linearly once outside the dead zone.
            float pitch = Mathf.Abs(stick.y) < ClothMargin ? 0f : stick.y;
            Vector3 toEasy = EasyTarget - _pos; toEasy.y = 0; float hto = toEasy.magnitude;
            // easy mode aims at the mark when the stick is idle
            float above = _pos.y - EasyTarget.y;
            // Easy steering needs more than 12 m of height over the mark and more than 3 m of
            // horizontal distance, and it only fills an axis the player leaves at zero.
            if (Easy && above > 12f && hto > 3f)
            {
                // Atan2(x, z) gives the yaw whose Euler(0, yaw, 0) forward points at the mark. A
                // 25 degree heading error already reaches the 0.5 clamp.
                if (bank == 0f) bank = Mathf.Clamp(Mathf.DeltaAngle(_yaw, Mathf.Atan2(toEasy.x, toEasy.z) * Mathf.Rad2Deg) / 50f, -.5f, .5f);
                // The wanted descent slope (height over distance) plus the current W/U slope,
                // which is negative while sinking, yields a positive value (risers, steeper) when
                // too high and a negative value (brakes) when too low.
                if (pitch == 0f) pitch = Mathf.Clamp((above / Mathf.Max(hto, 1f) + _x6W / Mathf.Max(_x6U, 1f)) * SixAvoidT, -.35f, .6f);
            }
            // Obstacle avoidance only drives the bank when neither the stick nor easy mode has set
            // it.
            float swu = Avoid6(dt); if (bank == 0f && swu != 0f) bank = swu;
            // The factor 1 - exp(-dt/tau) makes the smoothing frame-rate independent, and tau is
            // ClothMargin when pulling further out but SixMouth when easing back.
            _pull += (bank - _pull) * (1f - Mathf.Exp(-dt / (Mathf.Abs(bank) > Mathf.Abs(_pull) ? ClothMargin : SixMouth)));
            _fore += (pitch - _fore) * (1f - Mathf.Exp(-dt / .15f));
            // _fore splits into risers when positive and brakes when negative, so at most one of
            // them is nonzero.
            _toggle = Mathf.Clamp(_pull, -1f, 1f); _risers = Mathf.Clamp01(_fore); _brakes = Mathf.Clamp01(-_fore);
            _x6Tog = _toggle; _x6Brk = _brakes;
            float forgive = Forgive6;
            // _x6FoldT counts time since Fold6 last hit, and _x6Touch counts down the 0.3 s
            // contact window set by Sweep6 and AfterMove6.
            _x6FoldT += dt; _x6Touch -= dt;
            float UW = Mathf.Sqrt(_x6U * _x6U + _x6W * _x6W);
            // a fold reinflates with airspeed
            if (_x6Fold > 0f && _x6FoldT > .15f && UW > 4f)
            {
                // A fold drains at 0.7*(0.7+0.5*forgive) per second. At forgive 1 that is 0.84/s,
                // so a 0.5 fold clears in about 0.6 s, but only after 0.15 s without a new hit and
                // above 4 m/s.
                _x6Fold = Mathf.Max(0f, _x6Fold - dt * .7f * (.7f + .5f * forgive));
                // The fill sound plays once, on the frame the fold reaches zero.
                if (_x6Fold <= 0f) SwingSfx.Sea("sail_fill", _x6C, SixE, 14f);
            }
            if (_x6Collapsed)
            {
                _x6CollT += dt;
                // Reopening waits 1.3 s at forgive 0 down to 0.7 s at forgive 1, needs more than
                // 12 m of height, and needs no geometry within 2*SpanScale6 of the canopy.
                if (_x6CollT > Mathf.Lerp(1.3f, .7f, forgive) && _pos.y - Ground(_pos) > 12f && !Physics.CheckSphere(_x6C, 2 * SpanScale6, Env, QueryTriggerInteraction.Ignore))
                {
                    // Reopening leaves at least a half fold, which then drains through the
                    // reinflation path above.
                    _x6Collapsed = false; _x6Fold = Mathf.Max(_x6Fold, .5f); _x6FoldT = 0f;
                    SwingSfx.Sea("chute_open", _x6C, .7f, 18f);
                    Debug.Log($"[SWING] parachute · style 6: it fills again {Mathf.Max(0f, _pos.y - Ground(_pos)):0} m up");
                }
            }
            // the collapse closes fast and opens slow
            _x6Coll = Mathf.MoveTowards(_x6Coll, _x6Collapsed ? 1f : 0f, dt * (_x6Collapsed ? 3f : SixAvoidT));
            // The lift multiplier target: risers pull it from 1 toward 0.35 and brakes push it
            // toward 1 plus Swing4Damp times the clamped SixFlare. Since only one of the two is
            // nonzero, the nested Lerp picks one effect.
            float k = Mathf.Lerp(Mathf.Lerp(1f, .35f, _risers), 1f + Swing4Damp * Mathf.Clamp(SixFlare, .2f, 3f), _brakes);
            // _x6Cc rises with time constant FpTilt and falls with 0.35 s.
            _x6Cc += (k - _x6Cc) * (1f - Mathf.Exp(-dt / (k > _x6Cc ? FpTilt : .35f)));
            float cl = Cl06(g);
            float turnPhys = Mathf.Clamp01(SixTurnPhys);
            float flarePhys = Mathf.Clamp01(SixFlarePhys);
            float windK = Mathf.Clamp01(SixWind);
            FabricFeed6(out float cells, out float left, out float right, out float areaK);
            // As cells nears 1, the scalar fold and collapse fade out and the per-side left, right
            // and areaK values take over.
            float fold = _x6Fold * (1f - cells);
            float coll = _x6Coll * (1f - cells);
            // vAir is floored at 0.5 so the divisions in aU and aW stay finite.
            float vAir = Mathf.Max(UW, .5f);
            // Lift and drag built from q are later capped against g and summed with -g, so they
            // act directly as accelerations.
            float q = 0.5f * rho * UW * UW * Area6 * Mathf.Lerp(1f, areaK, cells) / 90f;
            // Caps the coefficient so q*cl*clUse cannot exceed SixGMax*g, and the 0.001 floor
            // guards against zero airspeed.
            float clUse = Mathf.Min(_x6Cc, SixGMax * g / Mathf.Max(q * cl, .001f));
            float ld = Ld6(clUse);
            // A full fold removes 40% of the lift and a full collapse removes a SixE share of it.
            float liftK = (1f - .4f * fold) * (1f - SixE * coll) * Mathf.Lerp(1f, .5f * (left + right), cells);
            // Example: fold 1 gives 1.3, collapse 1 adds another 0.6, and cells with left = right
            // = 1 adds nothing.
            float dragK = 1f + .3f * fold + .6f * coll + cells * .5f * (2f - left - right);
            // an uneven pull on the lines turns the wing
            float asked = Mathf.Clamp(_toggle + cells * (left - right) * SixAvoidT, -1f, 1f);
            // a full toggle held long enough becomes a spiral
            if (Mathf.Abs(_toggle) > 0.85f && _x6Coll < .5f) _x6Spiral = Mathf.Min(3f, _x6Spiral + dt);
            else _x6Spiral = Mathf.Max(0f, _x6Spiral - dt * 2f);
            float maxBank = Mathf.Clamp(SixBankMax, 10f, 75f);
            // sp stays 0 for the first second of full toggle and reaches 1 at 3 s, where _x6Spiral
            // is capped.
            float sp = Smooth01((_x6Spiral - 1f) / 2f);
            // With maxBank 40, a full toggle and sp 1, the target becomes 40 + 40 = 80 degrees.
            float phi = asked * maxBank + Mathf.Sign(_toggle) * sp * Mathf.Max(0f, 80f - maxBank);
            // The bank target shrinks to zero as the collapse ramp reaches 1.
            Crit6(ref _x6Phi, ref _x6PhiV, phi * (1f - _x6Coll), 10f, dt);
            float roll = Mathf.Min(75f, maxBank + sp * Mathf.Max(0f, 80f - maxBank));
            // A coordinated turn rate of g*tan(roll)/U. With g = 9.81, roll 45, U 10, SixTurn 1
            // and asked 1 it gives about 0.98 rad/s.
            float rate = asked * Mathf.Clamp(SixTurn, .2f, 3f) * g * Mathf.Tan(roll * Mathf.Deg2Rad) / Mathf.Max(_x6U, 4f) * (1f - _x6Coll);
            _x6R += (rate - _x6R) * (1f - Mathf.Exp(-dt / .15f));
            // lift, angle of attack and drag
            float cb = Mathf.Cos(Mathf.Lerp(_x6Phi, _x6B, turnPhys) * Mathf.Deg2Rad);
            // The load factor is 1/cos(bank), with the cosine floored at 0.3 so it never exceeds
            // about 3.33.
            float load = Mathf.Lerp(1f, 1f / Mathf.Max(.3f, cb), turnPhys);
            float slope = ClSlope6;
            float aOff = -4f + cl / slope;
            // Zero lift sits at -4 degrees. aOff is the angle for the current cl, and aRef is
            // where the lift line reaches 1.15, the stall break.
            float aRef = -4f + 1.15f / slope;
            float aNow = Mathf.Atan2(_x6W, Mathf.Max(_x6U, .5f)) * Mathf.Rad2Deg;
            // Alpha relaxes toward its trimmed value over 0.35 s, and any rise of the flight-path
            // angle since last frame is subtracted from it. The result is clamped to -10..45.
            _x6A = Mathf.Clamp(_x6A + ((-4f + cl * _x6Cc / slope - _x6A) / .35f - (aNow - _x6GPrev) / dt) * dt, -10f, 45f);
            _x6GPrev = aNow;
            // Ground height under the canopy is only queried when flare physics or wind needs it.
            float ride = flarePhys > 0f || windK > 0f ? Ground(_x6C) : 0f;
            // Below aRef the lift is linear in alpha. Past it, lift drops smoothly by up to 45%
            // over the next 4 degrees.
            float clA = _x6A <= aRef ? slope * (_x6A - -4f) : 1.15f * (1f - .45f * Smooth01((_x6A - aRef) / 4f));
            // The load may raise the coefficient, but never above the larger of clA and 1.15.
            float clT = Mathf.Min(clA * load, Mathf.Max(clA, 1.15f));
            // ground effect on the induced drag
            float hb = BodyYawK * Mathf.Max(FpChin, _x6C.y - ride) / (15f * Mathf.Sin(.6f) * SpanScale6);
            // hb*hb/(1+hb*hb) goes to 0 near the ground and toward 1 high up. At hb = 1 it is 0.5,
            // halving the induced term.
            float ge = hb * hb / (1f + hb * hb);
            float piAR = 7.0371675f;
            // Profile drag grows with alpha beyond zero lift, the induced part is scaled by ground
            // effect, and up to 0.5 more is added over 6 degrees past stall.
            float cdF = (cl / 2.5f - cl * cl / piAR) * (SixPcCdA + FpTilt * Mathf.Clamp((_x6A - -4f) / Mathf.Max(1f, aOff - -4f), 0f, 2f)) + clT * clT * ge / piAR + .5f * Smooth01((_x6A - aRef) / 6f);
            float lift0 = cl * clUse;
            // flarePhys blends the simple cl*clUse*load lift with the alpha-based clT. Lift is
            // capped at 2.5 g.
            float L = Mathf.Min(Mathf.Lerp(q * lift0 * load, q * clT, flarePhys) * liftK, 2.5f * g);
            // The simple branch is lift over the glide ratio plus the extra induced drag of a
            // loaded turn (load squared minus 1).
            float D = Mathf.Lerp(q * lift0 / ld + (1f - flarePhys) * q * lift0 * lift0 * (load * load - 1f) / piAR, q * cdF, flarePhys) * dragK;
            // The stall flag latches 1 degree past aRef and clears 1 degree below it, a 2 degree
            // hysteresis.
            if (!_x6Stalled && flarePhys > .3f && _x6A > aRef + 1f)
            {
                _x6Stalled = true;
                SwingToast.Say("STALL", SwingToast.Rank.Info, TeaseTime, "chute.stall", false);
                SwingSfx.Sea("whoosh", _x6C, .6f, 10f);
                Debug.Log($"[SWING] parachute · style 6: stalled at {UW:0.0} m/s, {Mathf.Max(0f, _pos.y - Ground(_pos)):0} m up");
            }
            else if (_x6Stalled && _x6A < aRef - 1f)
            {
                _x6Stalled = false;
                SwingSfx.Sea("chute_open", _x6C, .45f, 14f);
            }
            // Lift acts perpendicular to the airflow and is scaled by the bank cosine, drag
            // opposes the airflow, and gravity only enters the vertical component.
            float aU = -L * cb * _x6W / vAir - D * _x6U / vAir;
            float aW = L * cb * _x6U / vAir - D * _x6W / vAir - g;
            // relax the sink toward the steady glide
            float glide = Mathf.Lerp(1f / ld, D / Mathf.Max(L * cb, FpChin), Mathf.Max(turnPhys, flarePhys));
            // Converts the glide ratio into a sink speed. At glide 0.125 and 10 m/s airspeed it
            // gives about -1.24 m/s.
            float sink = -vAir * glide / Mathf.Sqrt(1f + glide * glide);
            // Relaxation runs at rate TeaseTime with the hands off and at 0.5 once |_fore| reaches
            // 0.4.
            float relax = -Mathf.Lerp(TeaseTime, .5f, Mathf.Clamp01(Mathf.Abs(_fore) * 2.5f)) * (_x6W - sink);
            aW += relax;
            // Because U*dU + W*dW = 0, the opposite along-track change rotates the velocity
            // instead of only adding vertical speed.
            aU -= relax * _x6W / Mathf.Max(_x6U, 1f);
            _x6U = Mathf.Max(SixAvoidT, _x6U + aU * dt);
            _x6W += aW * dt;
            // The bank angle is clamped to ±1.22 rad so tan stays bounded, and U is floored at 4.
            float yawRate = Mathf.Lerp(Mathf.Clamp(SixTurn, .2f, 3f) * g * Mathf.Tan(Mathf.Clamp(_x6Phi * Mathf.Deg2Rad, -1.22f, 1.22f)) / Mathf.Max(_x6U, 4f), _x6R, turnPhys);
            float kick = _x6Kick;
            Crit6(ref _x6Kick, ref _x6KickV, 0f, 11f, dt);
            // Only the part of the Turn6 kick that Crit6 bled off this frame is added, so a
            // requested turn spreads over several frames.
            _yaw += yawRate * Mathf.Rad2Deg * dt + (kick - _x6Kick);
            // Wind fades in over 2 s.
            _x6WindK = Mathf.MoveTowards(_x6WindK, 1f, dt / 2f);
            Vector3 fwd = Quaternion.Euler(0, _yaw, 0) * Vector3.forward;
            Vector3 windSel = windK > 0f ? Wind6(_x6C, _x6C.y - ride, dt) : Vector3.zero;
            // a change in the wind changes the airspeed first
            if (windK > 0f)
            {
                // The gust is the wind's change since last frame. Subtracting it from the
                // air-relative speeds keeps ground velocity continuous, because cv adds the wind
                // back below.
                Vector3 gust6 = (windSel - _x6WPrev) * (windK * Smooth01(_x6WindK));
                _x6U = Mathf.Max(SixAvoidT, _x6U - Vector3.Dot(new Vector3(gust6.x, 0, gust6.z), fwd));
                _x6W -= gust6.y;
            }
            // Stored even when wind is off, in which case it is zero.
            _x6WPrev = windSel;
            // Ground velocity is the air velocity plus the blend of base wind and local breeze.
            Vector3 cv = fwd * _x6U + Vector3.up * _x6W + Vector3.Lerp(Wind(), windSel, windK) * Smooth01(_x6WindK);
            Vector3 to = _x6C + cv * dt;
            // Sweep6 may stop or slide the target on contact before it is committed.
            Sweep6(_x6C, ref to, cv);
            _x6C = to;
            // the rider swings under the canopy on a damped pendulum
            float rG = Mathf.Clamp(_x6U * yawRate, -1.2f * g, Swing4Damp * g), pG = Mathf.Clamp(aU, -.8f * g, SixE * g);
            float omega = Mathf.Clamp(SixSwing, .6f, 4f), zeta = Mathf.Clamp(SixDamp, .2f, 2f);
            // The rider tends to hang along the resultant of the demand and gravity.
            float rdem = Mathf.Atan2(rG, g) * Mathf.Rad2Deg, pdem = Mathf.Atan2(pG, g) * Mathf.Rad2Deg;
            // A damped oscillator with natural frequency omega and damping ratio zeta. The
            // velocity is updated first and the new velocity moves the angle, and both angles
            // clamp at ±55.
            _x6BV += (-(omega * omega) * (_x6B - rdem) - 2 * zeta * omega * _x6BV) * dt;
            _x6B = Mathf.Clamp(_x6B + _x6BV * dt, -55f, 55f);
            _x6PV += (-(omega * omega) * (_x6P - pdem) - 2 * zeta * omega * _x6PV) * dt;
            _x6P = Mathf.Clamp(_x6P + _x6PV * dt, -55f, 55f);
            _bank = _x6B;
            _pitchK = _x6P / 6f;
            _x6Roll = Mathf.Lerp(_x6Phi, _x6B, turnPhys);
            // The same fixed line offset is used in AfterMove6 and Free6. _vel is a finite
            // difference, so the rider's motion elsewhere follows the feet.
            Vector3 feet = _x6C - Up6() * 7.8500004f;
            _vel = (feet - _pos) / dt;
            // canopy pitch follows the flight path, the trim and the flare
            float gamma = Mathf.Atan2(_x6W, Mathf.Max(_x6U, 1f)) * Mathf.Rad2Deg;
            float trim = -Mathf.Atan(.4f) * Mathf.Rad2Deg;
            // Base -3 degrees, plus 12 per unit of _x6Cc above 1, plus 0.4 of the path angle
            // relative to the trim slope, plus collapse and flare-stall terms, clamped to -25..22.
            float wanted = Mathf.Clamp(-3f + 12f * (_x6Cc - 1f) + .4f * (gamma - trim) + RidgeMinH * _x6Coll + 15f * flarePhys * Smooth01((_x6A - aRef) / 4f), -25f, 22f);
            Crit6(ref _x6Cp, ref _x6CpV, wanted, 6f, dt);
            // Publishes airspeed and vertical speed to the shared fields, and this style never
            // swoops.
            _V = _x6U;
            _vy = _x6W;
            _swoop = 0f;
        }

        /// <summary>
        /// Applies yaw, then rider pitch _x6P and roll -_x6B, to up, giving the direction from feet
        /// to canopy.
        /// </summary>
        Vector3 Up6() => Quaternion.Euler(0, _yaw, 0) * Quaternion.Euler(_x6P, 0, -_x6B) * Vector3.up;

        void AfterMove6(float dt)
        {
            // the canopy follows whatever moved the rider this frame
            if (_phase != Phase.Canopy) return;
            // On the first canopy frame the canopy is placed over the rider, with a previous
            // position as though it moved with _vel.
            if (_x6Fresh) { _x6Fresh = false; _x6C = _pos + Up6() * 7.8500004f; _x6CPrev = _x6C - _vel * dt; _x6CR = _x6C; return; }
            Vector3 prevDown = _x6C - Up6() * 7.8500004f, shift = _pos - prevDown;
            // Offsets under 3 cm (0.0009 is 0.03 squared) are ignored.
            if (shift.sqrMagnitude < .0009f) return;
            _x6C += shift;
            Vector3 shove6 = new Vector3(shift.x, 0, shift.z);
            if (shove6.sqrMagnitude < .0001f) return;
            Vector3 n = shove6.normalized;
            Vector3 fwd = Quaternion.Euler(0, _yaw, 0) * Vector3.forward;
            // Fires when the shove points more than about 101 degrees away from the heading. The
            // speed loss applies only once per 0.3 s touch window.
            if (Vector3.Dot(fwd, n) < -.2f) { TurnOff6(fwd, n); if (_x6Touch <= 0) _x6U *= 0.85f; _x6Touch = .3f; }  // pushed back: turn away and bleed a little speed
            // A shift speed of 12 m/s or more gives the maximum 0.5 shake.
            _x6Shake = Mathf.Max(_x6Shake, Mathf.Clamp01(shift.magnitude / dt / 12f) * .5f);
        }

        void Turn6(float yaw)
        {
            // DeltaAngle yields the shortest signed difference, within ±180.
            float kick = Mathf.DeltaAngle(_yaw, yaw);
            if (Mathf.Abs(kick - _x6Kick) > 2f) _x6Kick = kick;   // a fresh turn; a small refresh keeps the one in progress
        }

        void TurnOff6(Vector3 fwd, Vector3 n)
        {
            float along = Vector3.Dot(fwd, n);
            Vector3 f = fwd - n * along;
            // Drops the part of the heading along n and tilts the rest 12 degrees toward n. If the
            // heading is parallel to n, it simply takes n.
            Vector3 want = f.sqrMagnitude > 1e-4f ? f.normalized * Mathf.Cos(12f * Mathf.Deg2Rad) + n * Mathf.Sin(12f * Mathf.Deg2Rad) : n;
            Turn6(Mathf.Atan2(want.x, want.z) * Mathf.Rad2Deg);
        }

        // The first heading, fanning out from the current one, that is clear for need metres,
        // or failing that the clearest one tried.
        float ClearYaw6(Vector3 feet, float yaw, float need, bool falling)
        {
            // bestF starts at -1, so the first probe is always recorded.
            float best = yaw, bestF = -1f;
            for (int i = 0; i < SixRows; i++)
            {
                // The integer division gives the order 0, -22.5, +22.5, -45, +45 and so on,
                // starting with the current heading.
                float a = yaw + (i + 1) / 2 * 22.5f * (i % 2 == 0 ? 1f : -1f);
                Vector3 d = Quaternion.Euler(0, a, 0) * Vector3.forward;
                float f = Free6(feet, d, need, falling);
                if (f >= need) return a;
                if (f > bestF) { bestF = f; best = a; }
            }
            return best;
        }

        // How far along d the canopy, the rider and (when falling) the space below are clear, capped at need.
        float Free6(Vector3 feet, Vector3 d, float need, bool falling)
        {
            float clear = need;
            // Each cast may only shorten clear: a 2 m sphere at canopy height, then a 0.4 m one at
            // FabCpRam height.
            if (Physics.SphereCast(feet + Vector3.up * 7.8500004f, 2f, d, out RaycastHit hit, clear, Env, QueryTriggerInteraction.Ignore)) clear = hit.distance;
            if (Physics.SphereCast(feet + Vector3.up * FabCpRam, .4f, d, out hit, clear, Env, QueryTriggerInteraction.Ignore)) clear = hit.distance;
            // The low probe runs 30 m below the feet, and only when that point is more than 3 m
            // above ground.
            if (falling) { Vector3 pend = feet - Vector3.up * 30f; if (pend.y > Ground(feet) + 3 && Physics.SphereCast(pend, 1f, d, out hit, clear, Env, QueryTriggerInteraction.Ignore)) clear = hit.distance; }
            return clear;
        }

        // Obstacle steering while the avoid timer runs: a toggle toward the clearest heading.
        float Avoid6(float dt)
        {
            if (_x6Avoid <= 0) return 0f;
            _x6Avoid -= dt;
            // Looks ahead max(U, 6)*Swing4Damp + 8 metres.
            float want = ClearYaw6(_pos, _yaw, Mathf.Max(_x6U, 6f) * Swing4Damp + 8f, false), d = Mathf.DeltaAngle(_yaw, want);
            // Errors under 1 degree give no steering, and a 30 degree error gives a full toggle.
            return Mathf.Abs(d) < 1f ? 0f : Mathf.Clamp(d / 30f, -1f, 1f);
        }

        // The breeze at p: a slowly veering direction, a log height profile, the buildings' updraft
        // and shelter, and drifting value-noise turbulence.
        Vector3 Wind6(Vector3 p, float agl, float dt)
        {
            float now = Time.time;
            // Veer stays within ±9 degrees, with periods of about 2990 s and 1100 s.
            float veer = 6f * Mathf.Sin(now * .0021f + .7f) + 3f * Mathf.Sin(now * .0057f + 1.3f);
            float heading = (SwingOcean.Wind + veer) * Mathf.Deg2Rad;
            Vector3 d = new Vector3(Mathf.Cos(heading), 0, Mathf.Sin(heading));
            float V = Mathf.Clamp(ThermalCore + FabKg * SwingOcean.WaveHeight * SwingOcean.WeatherHeight + 6f * SwingOcean.WeatherChop, 2.5f, 17f) * 0.5f * Mathf.Max(FabFs, SwingSpace.AirScale);
            float k = Mathf.Max(agl, Swing4Damp);
            // A log10 profile: V at 10 m, 2V at 100 m, capped at 2.6V from about 398 m.
            float profile = V * Mathf.Clamp(Mathf.Log(k / 1f) / Mathf.Log(10f), 0f, 2.6f);
            // A timer already below -0.5 on entry makes the smoothed building values snap to their
            // targets instead of easing.
            bool first6 = _x6BldT < -.5f;
            _x6BldT -= dt;
            // Buildings6 is re-probed every ClothMargin seconds and eased in between.
            if (_x6BldT <= 0f) { _x6BldT = ClothMargin; Buildings6(p, d, profile, out _x6BldUpT, out _x6BldShT, out _x6BldRoT); if (first6) { _x6BldUp = _x6BldUpT; _x6BldSh = _x6BldShT; _x6BldRo = _x6BldRoT; } }
            float kB = 1f - Mathf.Exp(-dt / FpTilt);
            _x6BldUp += (_x6BldUpT - _x6BldUp) * kB; _x6BldSh += (_x6BldShT - _x6BldSh) * kB; _x6BldRo += (_x6BldRoT - _x6BldRo) * kB;
            // turbulence drifts with the wind
            _x6Adv += d * (V * dt);
            // Noise scale grows with height, within 12..120 m.
            float rough = .15f * profile + _x6BldRo, scale = Mathf.Clamp(k * SixE, 12f, 120f);
            Vector3 q = (p - _x6Adv) / scale;
            // Two octaves per axis, each axis with its own seeds.
            float n1 = Noise6(q, 0) + .5f * Noise6(q * 2.1f, 3), n2 = Noise6(q, 1) + .5f * Noise6(q * 2.1f, 4), n3 = Noise6(q, 2) + .5f * Noise6(q * 2.1f, 5);
            Vector3 px = new Vector3(-d.z, 0, d.x);
            Vector3 fan6 = (d * n1 + px * (SixE * n2) + Vector3.up * (.6f * n3)) * (rough * SixGMax);
            // Shelter weakens the mean breeze, and turbulence and updraft are added on top.
            return d * (profile * (1 - _x6BldSh)) + fan6 + Vector3.up * _x6BldUp;
        }

        void Buildings6(Vector3 p, Vector3 dir, float V, out float up, out float shelter, out float rough)
        {
            up = 0f; shelter = 0f; rough = 0f;
            // a face downwind: updraft on its windward side
            for (int k = 0; k < 2; k++)
            {
                // Casts 90 m downwind at two heights and accepts only wall-like hits.
                if (Physics.Raycast(p + Vector3.up * (SixAvoidT - RidgeMinH * k), dir, out RaycastHit hit, 90f, Env, QueryTriggerInteraction.Ignore)
                    && !(Mathf.Abs(hit.normal.y) > .3f))
                {
                    Vector3 normal6 = hit.normal; normal6.y = 0f; normal6.Normalize();
                    // Stops when the wind meets the face at a shallow angle or the building is too
                    // low.
                    float along = -Vector3.Dot(dir, normal6);
                    if (along < .2f || !Height6(hit.point, normal6, out float h, out float street)) break;
                    float gap = Vector3.Dot(p - hit.point, normal6), abap = p.y - street;
                    // Fades in between 2 and 6 m off the face and decays beyond 0.15h. abRidge
                    // keeps a height band from 0.3h up to about 1.6h.
                    float onFace = Smooth01((gap - 2f) / 4f) * Mathf.Exp(-Mathf.Max(0f, gap - .15f * h) / (.45f * h));
                    float abRidge = Smooth01((abap - .3f * h) / (FpTilt * h)) * (1f - Smooth01((abap - h) / (.6f * h)));
                    up = V * along * onFace * abRidge;
                    break;
                }
            }
            // a drop upwind: the wind rises over the edge
            float ground = Ground(p);
            if (p.y > ground)
            {
                // Steps back upwind 8, 16 and 24 m, and a drop of more than 15 m counts as an
                // edge.
                for (int i = 1; i <= 3; i++)
                {
                    float back = 8f * i;
                    float below = Ground(new Vector3(p.x - dir.x * back, ground + .5f, p.z - dir.z * back));
                    if (below > ground - 15f) continue;
                    float drop = ground - below, past = back - 4f, high = p.y - ground;
                    // Lift is strongest close to the edge and low above the ground, and it never
                    // lowers a face updraft found above.
                    up = Mathf.Max(up, V * .5f * (1f - Smooth01(past / (.6f * drop))) * (1f - Smooth01(high / (.5f * drop))));
                    break;
                }
            }
            // a face upwind: sink, shelter and rough air in its lee
            for (int k = 0; k < 2; k++)
            {
                // Searches upwind up to ThermalCell for a face whose lee holds the point.
                if (Physics.Raycast(p + Vector3.up * (SixAvoidT - RidgeMinH * k), -dir, out RaycastHit hit, ThermalCell, Env, QueryTriggerInteraction.Ignore)
                    && !(Mathf.Abs(hit.normal.y) > .3f))
                {
                    Vector3 normal6 = hit.normal; normal6.y = 0f; normal6.Normalize();
                    if (Vector3.Dot(normal6, dir) < .3f || !Height6(hit.point, normal6, out float h, out float street)) break;
                    float behind = Vector3.Dot(p - hit.point, normal6), abap = p.y - street;
                    // The lee envelope rises over 0.15h behind the face, fades after h, and fades
                    // above roughly FabCpRam*h.
                    float lee = Smooth01(behind / (.15f * h)) * (1f - Smooth01((behind - h) / h)) * (1f - Smooth01((abap - FabCpRam * h) / (.5f * h)));
                    up -= .3f * V * lee;
                    shelter = .6f * lee;
                    rough = .35f * V * lee;
                    // Only the first lee face counts.
                    return;
                }
            }
        }

        static bool Height6(Vector3 at, Vector3 n, out float H, out float street)
        {
            // The roof is sampled just behind the face, from 2000 m down, and the street 6 m out
            // in front.
            Vector3 past = at - n * SixAvoidT, across = at + n * 6f;
            float roof = Ground(new Vector3(past.x, 2000f, past.z));
            street = Ground(new Vector3(across.x, at.y + 0.5f, across.z));
            H = roof - street;
            return H >= SixArea0;
        }

        // A cheap 3-axis value noise: smoothed trilinear blend of a hashed integer lattice.
        static float Noise6(Vector3 q, int seed)
        {
            int xi = Mathf.FloorToInt(q.x), yi = Mathf.FloorToInt(q.y), zi = Mathf.FloorToInt(q.z);
            float fx = q.x - xi, fy = q.y - yi, fz = q.z - zi;
            // The smoothstep 3f^2 - 2f^3 removes creases at lattice cells.
            fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy); fz = fz * fz * (3f - 2f * fz);
            float n0 = Mathf.Lerp(Mathf.Lerp(H6(xi, yi, zi, seed), H6(xi + 1, yi, zi, seed), fx),
                                  Mathf.Lerp(H6(xi, yi + 1, zi, seed), H6(xi + 1, yi + 1, zi, seed), fx), fy);
            float n1 = Mathf.Lerp(Mathf.Lerp(H6(xi, yi, zi + 1, seed), H6(xi + 1, yi, zi + 1, seed), fx),
                                  Mathf.Lerp(H6(xi, yi + 1, zi + 1, seed), H6(xi + 1, yi + 1, zi + 1, seed), fx), fy);
            return Mathf.Lerp(n0, n1, fz);
        }

        static float H6(int x, int y, int z, int s)
        {
            // Mixes coordinates and seed with wrapping multiplies. The low 24 bits are mapped to
            // -1..1.
            int h = x * 73856093 ^ y * 19349663 ^ z * 83492791 ^ s * -1640531535;
            int h2 = (h ^ (int)((uint)h >> 13)) * 1540483477;
            return ((h2 ^ (int)((uint)h2 >> 15)) & 0xFFFFFF) / 16777215f * 2f - 1f;
        }

        // Moves the canopy from 'from' toward 'to', probing the nose and both open tips; on a hit it
        // slides along the face and the wing folds or collapses by how hard it went in.
        void Sweep6(Vector3 from, ref Vector3 to, Vector3 cv)
        {
            Vector3 axis = to - from; float reach = axis.magnitude;
            if (reach < .0001f) return;
            Vector3 dir = axis / reach;
            Vector3 across = Quaternion.Euler(0, _yaw, 0) * Vector3.right;
            float span = SpanScale6;
            // The tip offset moves from 3.6 span toward SixSwingW span as the collapse grows.
            float offset = Mathf.Lerp(3.6f, SixSwingW, _x6Coll) * span, near = float.MaxValue;
            RaycastHit best = default; int bestSide = 0;
            for (int side = -1; side <= 1; side++)
            {
                // a folded tip is not probed
                if (side != 0 && side == _x6Side && _x6Fold > .5f) continue;
                // The nose probe sits 0.6 span ahead with a 1 m sphere, and the tips sit sideways
                // and 1.1 span down.
                Vector3 off = side == 0 ? Quaternion.Euler(0, _yaw, 0) * Vector3.forward * (.6f * span)
                    : across * (side * offset) - Vector3.up * (1.1f * span);
                if (Physics.SphereCast(from + off, side == 0 ? 1f : SixE, dir, out RaycastHit hit, reach, Env, QueryTriggerInteraction.Ignore) && hit.distance < near) { near = hit.distance; best = hit; bestSide = side; }
            }
            if (near == float.MaxValue) return;
            // Stops FabFs short of the nearest hit.
            Vector3 at = from + dir * Mathf.Max(0f, near - FabFs);
            Vector3 normal = best.normal, rest = to - at;
            // Removes only the part of the remaining motion that points into the face, so the
            // canopy slides along it.
            to = at + rest - normal * Mathf.Min(0f, Vector3.Dot(rest, normal));
            if (_x6Collapsed) return;
            float into = Mathf.Max(0f, -Vector3.Dot(cv, normal));
            // fresh marks the first contact since the touch window expired.
            bool fresh = _x6Touch <= 0f;
            _x6Touch = .3f;
            Vector3 flat = new Vector3(normal.x, 0, normal.z);
            // A floor-like or nearly flat normal only gives a light 0.3 fold, and floors lift the
            // canopy 1 m above the point.
            if (normal.y > .55f || flat.sqrMagnitude < .04f)
            {
                if (normal.y > .55f) to.y = Mathf.Max(to.y, best.point.y + 1f);
                Fold6(bestSide != 0 ? bestSide : 1, .3f, into, best.point);
                return;
            }
            flat.Normalize();
            float forgive = Forgive6;
            float hv = new Vector2(cv.x, cv.z).magnitude;
            // Collapses only when more than 65% of horizontal speed goes into the face and that
            // speed exceeds 3..9 m/s by forgive. Otherwise it folds the probed side, or the side
            // facing the wall, by an amount clamped to 0.15..0.7.
            if (into / Mathf.Max(hv, .5f) > .65f && into > Mathf.Lerp(3f, 9f, forgive)) Collapse6(into, best.point);
            else Fold6(bestSide != 0 ? bestSide : Vector3.Dot(-flat, across) >= 0f ? 1 : -1, Mathf.Clamp((.2f + into / 14f) * (Swing4Damp - .6f * forgive), .15f, .7f), into, best.point);
            // Only a fresh contact bleeds half the impact speed, floored at 4, or 2 when
            // collapsed.
            if (fresh) _x6U = Mathf.Max(_x6Collapsed ? 2f : 4f, _x6U - into * .5f);
            Vector3 fwd = Quaternion.Euler(0, _yaw, 0) * Vector3.forward;
            if (Vector3.Dot(fwd, flat) < 0f) TurnOff6(fwd, flat);
            _x6Shake = Mathf.Max(_x6Shake, Mathf.Clamp01(into / 10f) * .5f);
        }

        void Fold6(int side, float amount, float into, Vector3 at)
        {
            // The sound and log fire only when the fold grows by more than FpChin or starts from
            // none.
            bool louder = amount > _x6Fold + FpChin || _x6Fold <= 0f;
            // A weaker hit on the other side cannot take over a larger fold.
            if (_x6Fold > 0f && side != _x6Side && _x6Fold > amount) return;
            _x6Side = side;
            _x6Fold = Mathf.Max(_x6Fold, amount);
            _x6FoldT = 0f;
            if (!louder) return;
            SwingSfx.Sea("impact_fabric", at, .4f + Mathf.Clamp01(into / 10f) * .6f, 14f);
            Debug.Log($"[SWING] parachute · style 6: its {(side > 0 ? "right" : "left")} side folds ({_x6Fold:0.00}) on a face, {into:0.0} m/s into it");
        }

        void Collapse6(float into, Vector3 at)
        {
            // Fly6 ramps _x6Coll toward this flag and checks the reopen conditions.
            _x6Collapsed = true;
            _x6CollT = 0f;
            SwingSfx.Sea("impact_fabric", at, 1f, BodyYawK);
            SwingSfx.Sea("whoosh", at, .6f, 12f);
            Debug.Log($"[SWING] parachute · style 6: it collapses on a face, {into:0.0} m/s into it, {Mathf.Max(0f, _pos.y - Ground(_pos)):0} m up");
        }
    }
}
