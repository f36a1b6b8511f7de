using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        // His reach plan: a strike is a peak (swing) and a return (recover), and both track the mark.
        private void ApeReachPlan()
        {
            SwingPrimate mon = Ape.Primate;
            float s = ApeS, now = _apeGrabT, tw = _apeTw, ts = _apeTs, tf = _apeTf;
            Vector3 up = Vector3.up, fwd = _body.Forward;

            Vector3 right = Vector3.Cross(up, fwd).normalized;
            float arm = mon.ArmBones;
            float palm = mon.PalmLen;
            SwingPrimate.BlowPose z = _abPose;
            ApePoseClear(z);
            Vector3 sh = mon.BlowShoulder(0, z), sh1 = mon.BlowShoulder(1, z);
            Vector3 chest = 0.5f * (sh + sh1);

            // The mark under or ahead, resolved while there is time to spare and stopped once the reach
            // lands.
            if (!_apeHitHas || now < tw + GrabHunt * ts)
            {
                var ground = chest + fwd * (0.42f * s) + right * (0.04f * s);
                ground.y = _rig.transform.position.y + JumpCoilRun * s;
                Vector3 at = ground; var found = StrikeTarget(out at);
                if (!found) { at = ground; }
                else if (_stkKind == Mark.Car) { at.y += ApeCarTop; }
                _apeHitAt = ApeMarkClear(sh1, at);
                _apeHitHas = true;
                _apeAimed = found;
            }

            Vector3 p = _apeHitAt;
            // Wind is how far the mark lies below the shoulder in arm lengths, from 0 (level or
            // above) to 1 (an arm or more below).
            float wind = Mathf.Clamp01((sh1.y - p.y) / arm);

            // The commit, eased toward its new value while the wind runs; the glide is set in the
            // first half of it.
            if (!_apeCSet || now < tw + 0.3f * ts)
            {
                float cm = ApeCommit(4, 1, 1f, p, 0.985f * arm + 0.5f * palm, wind, Mathf.Clamp01(0.35f * ApeCommitK), out float sideM);
                // The first value is taken as is; later ones ease at 4 per second so the commit
                // never jumps mid-wind.
                _apeC = _apeCSet ? Mathf.MoveTowards(_apeC, cm, 4f * Time.deltaTime) : cm;
                _apeCSet = true;

                if (now < 0.5f * tw)
                {
                    // The glide to the hitter's own ground: a mark already at his arm's end gets the grab
                    // itself, not a glide to it.
                    _apeGlideD = _apeAimed && sideM > 0.05f ? Mathf.Min(sideM + 0.3f, ApeGlideLeft()) : 0f;
                    Vector3 mv = FlatV(p - chest);
                    _apeGlideDir = mv.sqrMagnitude > 1e-4f ? mv.normalized : fwd;
                }
            }

            float aim = 0f;
            Vector3 aimed = FlatV(p - chest);
            if (aimed.sqrMagnitude > 0.25f)
            {
                aim = 0.6f * Mathf.Clamp(Vector3.SignedAngle(fwd, aimed, up), -ApeAimPlant, ApeAimPlant);
            }

            // The windback until the hold point, then the strike turned toward the mark.
            bool hold = now >= tw;
            ApeWindPose(4, 1f, z); ApeBlowTo(z, !hold, !hold);
            ApeStrikePose(4, 1f, _apeC, wind, z);
            z.yaw += aim; ApeBlowTo(z, hold, hold);

            // The balance: the wind's rate before the hold point, the swing's after.
            _abW = hold ? (3.8f / ts) : (3.6f / tw); _abZeta = 0.9f;

            // The grabbing arm's own path: out to the floor point toward the mark, opening as it goes
            // and closing again after the swing.
            var w = _apeArm[1];
            if (!w.on || w.n < 4) { return; }
            Vector3 s1 = mon.BlowShoulder(1, z); var wy = p - s1;
            float wd = wy.magnitude; wy = wd > 1e-3f ? wy / wd : fwd;
            // The hand's reach is kept between 0.2 and 0.985 of the arm, less half a palm short of
            // the mark, so the arm never locks straight.
            var wf = ApeFloor(s1 + wy * Mathf.Min(Mathf.Max(0.2f * arm, wd - 0.5f * palm), 0.985f * arm), wy);
            var wkt = wf - ApeArmBase(1);
            var wSpd = 0.6f * (wkt - (w.p[0] + up * (0.05f * s) + fwd * (CD0 * s))).magnitude / ts;
            w.Move(1, w.p[0] + up * (0.05f * s) + fwd * (CD0 * s), (wkt - (w.p[0] + up * (0.05f * s) + fwd * (CD0 * s))).normalized * wSpd, (wkt - (w.p[0] + up * (0.05f * s) + fwd * (CD0 * s))).normalized * wSpd);
            w.Move(2, wkt); w.Move(3, wkt);
            // The hand opens through the wind and swing, then closes to 0.25 over the recovery;
            // Max with CD0 keeps the division off zero.
            w.open = now < tw + ts ? Smooth(now / Mathf.Max(CD0, tw)) : Mathf.Lerp(1f, 0.25f, Smooth((now - tw - ts) / Mathf.Max(CD0, tf)));
        }

        // His throw plan: a wind, a strike with the throwing hand, and the recovery.
        private void ApeThrowPlan()
        {
            SwingPrimate mon = Ape.Primate;
            float s = ApeS, now = _apeGrabT, tw = _apeTw, ts = _apeTs, tf = _apeTf, tr = _apeTr;
            Vector3 up = Vector3.up, fwd = _body.Forward;
            Vector3 right = Vector3.Cross(up, fwd).normalized;

            SwingPrimate.BlowPose z = _abPose;

            // The wind and the throw.
            if (now < tw + ts + tf)
            {
                bool lo = now >= tw - 0.3f * ts, hold = now >= tw;
                ApeWindPose(5, 1f, z); ApeBlowTo(z, !lo, !hold);
                ApeStrikePose(5, 1f, 1f, 0f, z); ApeBlowTo(z, lo, hold);
                _abW = hold ? (4.4f / ts) : (3.6f / tw); _abZeta = hold ? GrabHunt : 0.9f;
            }

            // The recovery.
            else
            {
                _abW = 3.4f / tr; _abZeta = SpinCatch;
            }

            // The hand's own path: back, through the throw, down past the floor point, then home.
            var w = _apeArm[1];
            if (!w.on || w.n < 6) { return; }
            ApeStrikePose(5, 1f, 1f, 0f, z);
            Vector3 s1 = mon.BlowShoulder(1, z), wx0 = ApeArmBase(1);
            var wf0 = up * (0.19f * s) - fwd * (0.13f * s) + right * (0.05f * s);
            var wg0 = fwd * (0.31f * s) + up * (0.13f * s) - right * (0.03f * s);
            var wg = ApeFloor(ApeWithin(s1, s1 + fwd * (0.33f * s) - up * (0.14f * s) - right * (JumpCoilRun * s), 0.985f), Vector3.down) - wx0;
            var wf = ((wg0 - wf0).normalized * SpinCatch + up * 0.2f).normalized * (1.6f * (wg0 - wf0).magnitude / ts);
            var wo = Vector3.ClampMagnitude((wg - wg0).normalized * wf.magnitude, 2.6f * (wg - wg0).magnitude / tf);
            Vector3 home = ApeHomeOf(1) - wx0;
            Vector3 bounce = Vector3.down * (0.056f * s / Mathf.Max(0.05f, AimHold * tr));
            w.Move(1, wf0);
            w.Move(2, wg0, wf, wo);
            w.Move(3, wg);
            w.Move(4, home + up * (GrabClose * s), bounce, bounce);
            w.Move(5, home);
            // The hand is part open in the wind, fully open through the throw, then closes over
            // half the recovery.
            w.open = now < tw + ts ? 0.3f : now < tw + ts + tf ? 1f : Mathf.Lerp(1f, 0f, Smooth((now - tw - ts - tf) / Mathf.Max(0.05f, 0.5f * tr)));
        }

        // One frame of the grab and its recovery.
        private void ApeGrabStep(float now, float dt, Vector3 fwd, Vector3 right, Vector3 chest)
        {
            var ape = Ape;
            var mon = ape.Primate; float s = ApeS, t = ApeT;
            Vector3 up = Vector3.up;

            // Nothing mid-strike: a held rider is carried in the hand.
            Vector3 hand = chest + fwd * (0.24f * s) + right * (0.12f * s) + up * (0.08f * s);
            var w = _apeArm[1];
            if (_apeGrabKind < 0)
            {
                if (Held && _apeH[1].state == 1)
                {
                    ape.Carrying = true;

                    // A small bob of the carrying hand, growing with his walking speed.
                    float bob = Mathf.Sin(now * 5.0f) * 0.015f * s * Mathf.Clamp01(FlatV(_motor.Velocity).magnitude / 4f);
                    // The hand follows the carry only while no other act or smash owns the arm.
                    if (_apeKind < 0 && _apeSmashT < 0f)
                    {
                        if (!w.on || !w.hold) { w = ApeArmStart(1); w.Knot(0.26f * t, ApeRel(1, hand)); w.hold = true; }
                        w.p[w.n - 1] = ApeRel(1, hand + Vector3.up * bob); w.open = 0.3f;
                    }
                }
                else if (w.on && w.hold && _apeKind < 0 && _apeSmashT < 0f)
                {
                    // Only once grounded and free does the hand go home; otherwise the hold just ends.
                    if (_motor.Grounded && !_motor.Climbing && !_apeHanging) { ApeArmHome(1, 0.34f * t); }
                    else { w.on = false; }
                }
                return;
            }

            _apeGrabT += dt;
            float tw = _apeGrabT, tw1 = _apeTw, ts = _apeTs, tf = _apeTf, tr = _apeTr;

            // The throw: the held body leaves the hand at the strike.
            if (_apeGrabKind == 1)
            {
                // The throw ends when its full time is spent, or early once released, past 30% of
                // the recovery, with the stick pushed past half.
                if (tw >= tw1 + ts + tf + tr || (_apeGrabDone && tw > tw1 + ts + tf + 0.3f * tr && _motor.InputMagnitude > 0.5f)) { _apeGrabKind = -1; return; }
                ApeThrowPlan(); ApeBlowPlant(dt, ApeTurning ? 0 : 13);
                // Release happens exactly once, on the first frame past the wind and swing,
                // guarded by _apeGrabDone.
                if (!_apeGrabDone && tw >= tw1 + ts) { ApeRelease(fwd); } if (StrikeTarget(out Vector3 at)) { _apLook = at; }
                return;
            }
            if (_apeGrabKind == 0)
            {
                float tw2 = _apeTw, ts2 = _apeTs, tf2 = _apeTf, end = tw2 + ts2 + tf2;
                float tk = 0.26f * t;              // the fling's own displayed timing
                if (!_apeGrabDone)
                {
                    ApeReachPlan(); Vector3 sf2 = Vector3.zero; float swC = 0.5f * tw2, swNd = tw2 + ts2;
                    // The glide follows 1 - cos over one full period between swC and swNd, so its
                    // speed starts and ends at zero; integrated over that span the mean of the
                    // bracket is 1, giving a total distance of _apeGlideD.
                    if (_apeGlideD > 0f && tw >= swC && tw < swNd) { sf2 = _apeGlideDir * (_apeGlideD / (swNd - swC) * (1f - Mathf.Cos(Mathf.PI * 2.0f * (tw - swC) / (swNd - swC)))); }
                    ApeBlowPlant(dt, ApeTurning ? 0 : 13, sf2); _apLook = _apeHitAt;
                    // ApeGrabClose may switch to the car grab and reset the timer itself, so this
                    // step returns at once in that case rather than overwriting its state.
                    if (tw >= end) { ApeGrabClose(fwd); if (_apeGrabKind != 0) { return; } _apeGrabT = 0f; if (Held) { w = ApeArmStart(1); w.Knot(tk, ApeRel(1, hand)); w.hold = true; w.open = 0.3f; } else { ApeArmHome(1, 0.36f * t * Mathf.Clamp(ApeRecoverK, 0.3f, 3f)); _apeArm[1].open = 0.2f; } }
                    return;
                }

                // Holding until the carry hand is in place, or recovering an empty grab until its time
                // is up or the player moves on.
                _abW = 3.4f / tk; _abZeta = Oswald;
                ApeBlowPlant(dt, 13);
                if (Held) { w.p[w.n - 1] = ApeRel(1, hand); if (tw >= tk) { _apeGrabKind = -1; return; } }
                else if (tw >= 0.36f * t * Mathf.Clamp(ApeRecoverK, 0.3f, 3f) || (tw > 0.12f * t && _motor.InputMagnitude > 0.5f)) { _apeGrabKind = -1; }
                return;
            }

            // The car grab: a heave, then the recovery.
            float wp = HeaveUp * t, tr3 = 0.34f * t * Mathf.Clamp(ApeRecoverK, 0.3f, 3f);
            if (tw >= wp + tr3) { _apeGrabKind = -1; return; }
            var z = _abPose;
            if (tw < wp)
            {
                ApePoseClear(z);
                z.shift = new Vector3(-0.02f, 0.01f, 0.03f) * s; z.pitch = -8f; z.twist = -14f; z.curl = -5f;
                ApeBlowTo(z, true, true); _abW = 4f / wp; _abZeta = 0.75f;
            }
            else { _abW = 3.4f / tr3; _abZeta = SpinCatch; }

            // The car leaves his hand partway through the heave.
            ApeBlowPlant(dt, 13); if (!_apeGrabThrown && tw >= 0.55f * wp) { _apeGrabThrown = true; ApeCarThrow(fwd); }
        }

        // A touch on the grabbing hand: a car is remembered for the close, anything else is gripped if the hand is free.
        private bool ApeGripHand(SwingContact.Touch t) { if (t.who == SwingContact.Who.Car) { if (_apeTouchedCar == null) { _apeTouchedCar = t.Car; } return true; } if (Held || !GripTake(t)) { return false; } var g = Ape; if (g != null) { g.Carrying = true; } SwingSfx.Scene("cloth_turn", t.at, BwFat, PlungeClimb); return true; }

        // Close on the grab: a car touched on the way is taken and heaved, else the hand closes on air.
        private void ApeGrabClose(Vector3 fwd)
        {
            _apeGrabDone = true;
            var ape = Ape;
            var mon = ape.Primate;
            float s = ApeS, t = ApeT;
            Vector3 up = Vector3.up;
            Vector3 hand = ape.Hand(1);

            // A hand already holding someone takes nothing more.
            if (Held) { return; }
            var car = _apeTouchedCar; _apeTouchedCar = null;
            // A car gone or disabled since the touch is dropped; the close is heard as a miss.
            if (car == null || car.root == null || !car.root.gameObject.activeSelf) { SwingSfx.Scene("whoosh", hand, SpinCatch, 14f); return; }

            // A car touched and still there: he takes it and heaves.
            _apeCar = car; _apeGrabKind = 2;
            _apeGrabT = 0f;
            _apeGrabDone = false; _apeGrabThrown = false;
            SwingSfx.Scene("impact_sheetmetal", hand, BwFat, 22f);

            float wp = HeaveUp * t, tr3 = 0.34f * t * Mathf.Clamp(ApeRecoverK, 0.3f, 3f);
            Vector3 right = Vector3.Cross(up, fwd).normalized;
            Vector3 s1 = mon.ShoulderPos(1);

            // The arm lifts the car out and up, then returns home.
            var w = ApeArmStart(1);
            var wf = fwd * (0.3f * s) + up * (0.16f * s) + right * (CD0 * s);
            var wg = ((wf - w.at).normalized * GrabHunt + up * 0.3f).normalized * (RoomHeadroom * (wf - w.at).magnitude / wp);
            Vector3 home = ApeRel(1, ApeHomeOf(1));
            Vector3 bounce = Vector3.down * (0.056f * s / Mathf.Max(0.05f, AimHold * tr3));
            w.Knot(wp, wf, wg, Vector3.ClampMagnitude(wg, 3f * t));
            w.Knot(wp + 0.6f * tr3, home + up * (GrabClose * s), bounce, bounce);
            w.Knot(wp + tr3, home);
            w.setDown = true; w.open = 0.7f;
        }

        // The car hurled: his hold on it released in the same frame, a dent left at the point struck.
        private void ApeCarThrow(Vector3 fwd)
        {
            _apeGrabDone = true;
            var car = _apeCar; _apeCar = null;
            if (car == null || car.root == null) { return; }
            // The car flies along the flat camera forward, falling back to his own forward when
            // there is no camera or it points straight down.
            Vector3 away = UnityEngine.Camera.main != null ? UnityEngine.Camera.main.transform.forward : fwd; away.y = 0f; away = away.sqrMagnitude > 1e-4f ? away.normalized : fwd;
            float f = 520f * car.MassRatio;
            SwingLooseCars.GoLoose(car, away.x * f, away.z * f, PlungePullG * car.MassRatio, 3f, true);
            SwingLooseCars.AddLift(car, 260f);
            SwingLooseCars.Tumble(car, 2.2f, 3.4f);
            SwingVehicleImpact.Dent(car, away, f, true);
            SwingSfx.Scene("steel_whoosh", Ape.Hand(1), ApeFlipFor, ApeAimPlant); Shake(0.5f);
            Say("a car heaved and thrown");
        }

        // The held body is thrown along the aim, its own spine losing the load for good.
        private void ApeRelease(Vector3 fwd)
        {
            _apeGrabDone = true;
            var live = HeldBody;
            float side = _heldSide;

            // The throw bends toward the mark when the mark stands off the aim.
            Vector3 c = FlatV(fwd);
            c = c.sqrMagnitude > 1e-4f ? c.normalized : Vector3.forward;
            if (StrikeTarget(out Vector3 at))
            {
                Vector3 by = FlatV(at - Ape.Hand(1));
                // The throw bends only when the mark is more than 2 units away on the ground, and
                // by at most 0.5585 radians (32 degrees).
                if (by.sqrMagnitude > 4f) { c = Vector3.RotateTowards(c, by.normalized, 0.55850536f, 0f); }
            }

            if (Fling(c))
            {
                if (live != null)
                {
                    Vector3 rt = Vector3.Cross(Vector3.up, c).normalized;
                    // The side term pushes against _heldSide so a body held off one side leaves on
                    // the line; the same impulse goes to every node so the body flies whole.
                    Vector3 f = (c * (ApeThrowSpeed - 9f) - rt * (11f * side) + Vector3.up * (ApeThrowLift - 7f)) * U;
                    for (int i = 0; i < live.NodeTotal; i++) { live.NodeImpulse(i, f); }
                }
                Shake(0.4f);
            }
            Ape.Carrying = false;
        }

        // Coil, then spring: the body coils on the spot while the mark is latched.
        private void ApeChargeStart(float now)
        {
            // A new charge needs the cooldown passed, feet on the ground and no coil already under
            // way; the cooldown is set to 1.4 s from now.
            if (now < _rtReady || !_motor.Grounded || _apeCoiling) { return; }
            ApeCut(); _rtReady = now + 1.4f; _apeCoiling = true; _apeCoilAt = now; _body.Act(2);

            // The mark ahead, latched for the strike.
            bool seen = AimAtBest(35f, 3f * ApeS, out Vector3 tgt, 0.14f * ApeT + 0.15f); StrikeLatch(seen);
        }

        // His charge's bend toward the blow's door, one frame: the velocity turns at most this far
        // from where it is already pointed, its speed and his height left to the flight's own math.
        private void ApeChargeHome(float dt, float s, Vector3 chest)
        {
            Vector3 door = chest;
            if (ApeChargeHomeK <= 0f || _rb == null || !StrikeTarget(out door)) { return; }
            Vector3 v = FlatV(_rb.linearVelocity);        // A floor bend, not a climb.
            Vector3 want = FlatV(door - chest);
            if (v.sqrMagnitude > 1f)
            {
                Vector3 lat = Vector3.Cross(Vector3.up, v.normalized);
                if (_apeChargeSide == 0f)
                {
                    _apeChargeSide = Vector3.Dot(want, lat) >= 0f ? 1f : -1f;
                    // The side and the offset are chosen once per charge, when _apeChargeSide is
                    // still zero, so the aim stays on one side of the mark rather than flipping
                    // between frames.
                    _apeChargeOff = Vector3.Dot(want, v.normalized) > 0.65f * s ? 0f : 0.1f * s;
                }
                want -= lat * (_apeChargeSide * _apeChargeOff);
            }

            // How hard the player is steering with it this frame: the walk keeps its say in the heading.
            float steer = Mathf.Clamp01(_motor.InputMagnitude);
            if (v.magnitude > 3f && want.magnitude > 0.25f * s)
            {
                float err = Vector3.SignedAngle(v, want, Vector3.up);
                // Homing only acts within a cone of 50 degrees with no stick input, narrowing to
                // 15 at full input; a mark further off the heading is left to the player.
                if (Mathf.Abs(err) < Mathf.Lerp(50f, 15f, steer))
                {
                    // The turn per frame is capped at 70 degrees a second times ApeChargeHomeK,
                    // down to a quarter of that at full stick; e.g. with K = 1, no input and dt =
                    // 0.02 it is at most 1.4 degrees.
                    float step2 = Mathf.Sign(err) * Mathf.Min(Mathf.Abs(err), 70f * ApeChargeHomeK * (1f - 0.75f * steer) * dt);
                    // Only the flat velocity is turned; the vertical speed is put back untouched,
                    // so homing never changes his height.
                    Vector3 n2 = Quaternion.Euler(0f, step2, 0f) * v; n2.y = _rb.linearVelocity.y;
                    _rb.linearVelocity = n2;
                }
            }
            _apLook = door;
        }

        // The charge: coil, then leap and run, ploughing through whatever stands in his path.
        private void ApeCharge(float now, float s, Vector3 fwd, Vector3 chest)
        {
            float t = ApeT, dt = Time.deltaTime;

            // The leap's hold, read once: the push and the leap pose ride it.
            var z = _abPose;
            float hold = 0.16f * t;
            if (_apeCoiling)
            {
                ApeWindPose(6, 1f, z); ApeBlowTo(z, true, true);
                _abW = 3.6f / (0.14f * t); _abZeta = 0.9f;

                // When his coil is up: arm the run.
                if (now - _apeCoilAt >= 0.14f * t)
                {
                    _apeCoiling = false;
                    // A coil that ends in the air never arms the run; _charging keeps its old
                    // time.
                    if (_motor.Grounded)
                    {
                        _charging = now;

                        // The run's push budget, sized to him.
                        _apeChargeLeft = LeapMin + BwFat * Mathf.Sqrt(s);
                        _apeChargePut = 0f;
                        // Only a backward start is kept (Min with zero), so the stall test at the
                        // push measures gain from a standstill or from a backward drift, never
                        // crediting speed he already had.
                        _apeChargeV0 = _rb != null ? Mathf.Min(0f, Vector3.Dot(FlatV(_rb.linearVelocity), fwd)) : 0f;
                        var w = Contact(0f, 0f, ApeSpinFor, Parts(SwingContact.Strikes.All), 300f, 45f, 150f, true, "his charge");
                        _apeChargeW = w; _apeChargeSide = 0f;

                        // His charge gets no assist.
                        if (w != null) { w.assist = null; }
                    }
                }
            }

            // Whether he is ploughing, and what stands in his path.
            float cg = now - _charging;
            var v = _rb != null ? FlatV(_rb.linearVelocity) : Vector3.zero;
            float v2 = v.magnitude;
            // Ploughing needs the run under 3 s old, a body, no climb, hang or water, and flat
            // speed over 8.
            bool plunge = !_apeCoiling && cg < 3f && _rb != null && !_motor.Climbing && !_apeHanging && !Wet && v2 > 8f;
            Vector3 used = v2 > 3f ? v / v2 : fwd;
            float lead = float.MaxValue, side = 0f;
            bool press = plunge && ApeInPath(chest, used, HeaveUp * s, v2 * 0.9f + 0.6f * s, out lead, out side) > 0;

            // Past the leap, a fresh contact window while he still runs fast, and the homing on the
            // ground (see `ApeChargeHome`).
            if (cg >= ApeSpinFor && cg < 3f && _rb != null && !_motor.Climbing && !_apeHanging)
            {
                if (FlatV(_rb.linearVelocity).magnitude > 8f)
                {
                    // A contact window is renewed only once the previous one is over, so no two
                    // overlap.
                    if (_apeChargeW == null || _apeChargeW.over)
                    {
                        _apeChargeW = Contact(0f, 0f, 0.5f, Parts(SwingContact.Strikes.All), 300f, 45f, 150f, true, "his charge");
                        if (_apeChargeW != null) { _apeChargeW.assist = null; }
                    }
                    if (_motor.Grounded) { ApeChargeHome(dt, s, chest); }
                }
            }

            if (cg < ApeSpinFor)
            {
                // The push, only while his legs are on the ground; it stops once it no longer takes.
                bool legs = _motor.Grounded && !_motor.Climbing && _rb != null;
                // The single & evaluates both sides; both are plain reads, so only the result
                // matters.
                if (_apeChargeLeft > 0f & legs)
                {
                    float boost = LeapMin + BwFat * Mathf.Sqrt(s);
                    float give = Mathf.Min(_apeChargeLeft, boost * dt / hold);
                    // The push is cut off once the gain along fwd over the starting speed falls
                    // under 35% of the budget spent, so a push into a wall or a crowd stops
                    // draining the budget instead of feeding a force that no longer moves him.
                    if (_apeChargePut > 5f && Vector3.Dot(FlatV(_rb.linearVelocity), fwd) - _apeChargeV0 < 0.35f * _apeChargePut)
                    {
                        _apeChargeLeft = 0f; give = 0f;
                    }
                    _apeChargeLeft -= give; _apeChargePut += give; if (give > 0f) { Lunge(fwd, give); }
                }

                if (legs) { ApeChargeHome(dt, s, chest); }

                // The leap, then the run pose fading out unless something is in his path.
                float tip = hold;
                // Past the leap the pose fades in over 0.15 s, then fades out over 0.25 s from
                // Oswald unless something stands in his path.
                float fade = Smooth(cg / 0.15f) * (press ? 1f : 1f - Smooth((cg - Oswald) / 0.25f));
                if (cg < tip)
                {
                    ApeStrikePose(6, 1f, 1f, 0f, z); z.pitch = LeapMin; z.shift.z = 0.045f * s;
                    ApeBlowTo(z, true, true); _abW = 4f / tip; _abZeta = SpinCatch;
                }
                else
                {
                    ApeStrikePose(6, 1f, 1f, 0f, z);
                    z.shift *= fade; z.pitch *= fade;
                    ApePloughLean(z); ApeBlowTo(z, true, true); _abW = 3.2f / (0.3f * t); _abZeta = 0.85f;
                }

                // Break what is in front of him, ten times a second.
                if (now >= _chargeTick)
                {
                    _chargeTick = now + 0.1f;
                    SwingBreakable.BreakInFront(chest, YawOf(fwd), 0.55f * s, 2f);
                }
            }
            else
            {
                // Past the leap any unspent push is dropped, so no push ever lands after the leap.
                _apeChargeLeft = 0f;

                // Past the leap: the plough pose while something is in his path.
                if (press)
                {
                    ApeStrikePose(6, 1f, 1f, 0f, z); ApePloughLean(z);
                    ApeBlowTo(z, true, true);
                    _abW = 3.2f / (0.3f * t); _abZeta = 0.85f;
                }
            }

            ApePlough(dt, s, used, v2, plunge && _motor.Grounded, press, lead, side, chest);

            // The balance weight posts toward its commanded target at its own _abW and _abZeta.
            ApeBlowApply(dt);
        }

        // Counts the marks in his path ahead, and the nearest one's distance and which side of his
        // line it stands on.
        private int ApeInPath(
            Vector3 from, Vector3 way, float halfW, float ahead,
            out float nearest, out float side)
        {
            int n = 0;
            float best = float.MaxValue, bestSide = 0f;
            float back = 0.2f * ApeS, iup = 0.5f * ApeS;
            Vector3 r = Vector3.Cross(Vector3.up, way);

            // Every mark: a standing civilian, a man, a companion, the rival.
            IReadOnlyList<SwingBystanders.Civ> civs = SwingBystanders.Instance != null ? SwingBystanders.Instance.Civs : null;
            for (int i = 0; civs != null && i < civs.Count; i++)
            {
                var c = civs[i];
                if (c == null || c.state != "stand") { continue; }
                if (MarkAt(Mark.Civ, c, out Vector3 at)) { ApePathSee(at - from, way, r, halfW, back, ahead, iup, ref n, ref best, ref bestSide); }
            }
            if (_dir == null) { _dir = FindFirstObjectByType<SwingOpponentDirector>(); }
            IReadOnlyList<SwingOpponent> opps = _dir != null ? _dir.Opponents : null;
            for (int i = 0; opps != null && i < opps.Count; i++)
            {
                if (opps[i] == null) { continue; }
                if (MarkAt(Mark.Man, opps[i], out Vector3 at)) { ApePathSee(at - from, way, r, halfW, back, ahead, iup, ref n, ref best, ref bestSide); }
            }
            for (int i = 0; i < SwingActor.All.Count; i++)
            {
                if (SwingActor.All[i] == null) { continue; }
                if (MarkAt(Mark.Actor, SwingActor.All[i], out Vector3 at)) { ApePathSee(at - from, way, r, halfW, back, ahead, iup, ref n, ref best, ref bestSide); }
            }
            if (SwingRival.Live != null && MarkAt(Mark.Rival, SwingRival.Live, out Vector3 rat)) { ApePathSee(rat - from, way, r, halfW, back, ahead, iup, ref n, ref best, ref bestSide); }
            nearest = best; side = bestSide; return n;
        }

        // Counts one mark into the path test.
        private static void ApePathSee(
            Vector3 d, Vector3 way, Vector3 r, float halfW, float back, float ahead, float tall, ref int n, ref float best, ref float bestSide)
        {
            // Marks more than half his size above or below are ignored, so nothing on another
            // level counts.
            if (Mathf.Abs(d.y) > tall) { return; }
            float along = d.x * way.x + d.z * way.z;
            float across = d.x * r.x + d.z * r.z;
            // The window runs from 0.2 size behind him to the given distance ahead, and halfW to
            // each side.
            if (along < -back || along > ahead || Mathf.Abs(across) > halfW) { return; }
            n++;
            // Nearest is by distance along his line, not straight-line distance; with no mark it
            // stays float.MaxValue.
            if (along < best) { best = along; bestSide = across; }
        }

        // The plough's lean: forward and down, twisted and rolled toward the side being ploughed.
        private void ApePloughLean(SwingPrimate.BlowPose z)
        {
            float k = _apePloughK; if (k <= 0f) { return; }
            z.pitch += 4f * k; z.shift.y -= 0.012f * ApeS * k;
            z.twist -= 9f * _apePloughSx * k; z.roll += 3.5f * _apePloughSx * k;
        }
    }
}
