using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant
    {
        /// <summary>
        /// The ape climbs as the cat climbs, with the cat's own motor, only
        /// bigger, slower and heavier. Handles the switch from crawling to
        /// climbing, springing at a wall he is running at, the street climb
        /// off a held ledge and the brace that hands a held grip to the
        /// crawler.
        /// </summary>
        private void ApeClimbNow(float now, bool grounded, bool climbing)
        {
            var ab = Ape;
            if (ab == null || ab.Primate == null || _rb == null) return;
            float s = ApeS;
            if (climbing && !_apeClimbWas)
            {
                // Crawl -> climb: the outward part of the speed he carried
                // onto the face becomes an upward floor on his velocity.
                Vector3 cn = _motor.ClimbNormal;
                // Only speed aimed into the face counts: the dot against the outward normal is
                // negated and floored at zero, so a sideways or backing approach adds no lift.
                // With SpinCatch at 1 and 4 m/s into the wall, vertical speed is raised to at
                // least 4 m/s; it is never lowered.
                float outV = Mathf.Max(0, -Vector3.Dot(_apeOntoV, cn));
                var cv = _rb.linearVelocity;
                cv.y = Mathf.Max(cv.y, SpinCatch * outV);
                _rb.linearVelocity = cv;
                // The spring claim is spent once the motor latches; -9 is the "not running"
                // marker, and every check tests it with < 0 or >= 0.
                _apeOntoAt = -9;
                // A fresh face: the climb engine starts over.
                _apeClimb?.Reset();
                _apeDrawN = Vector3.zero;
                _apeCornerN = Vector3.zero;
                SwingSfx.Scene("land_heavy", _motor.ClimbContactPoint, ApeSpinFor, 26f, 22000f);
                Shake(0.35f);
            }
            _apeClimbWas = climbing;
            // Off the wall the climb engine's history starts over.
            if (!climbing && _apeClimb != null && _apeTopAt < 0)
                _apeClimb.Reset();
            // Take the wall: he springs at a face he is driving at, from the
            // ground or with both hands free.
            if (!climbing && !_apeHanging && _apeTopAt < 0 && _apeOntoAt < 0
                && _motor.InputMagnitude > 0.30f && ApeCancellable && !ApeChargingNow
                && SwingAbilityWheel.ClimbEnabled
                && (grounded || (_apeH[0].state == 0 && _apeH[1].state == 0)))
            {
                Vector3 fwd = FlatV(_motor.WishDirection);
                // A near-zero wish gives no heading to probe along, so nothing springs.
                if (fwd.sqrMagnitude > 1e-4f)
                {
                    fwd.Normalize();
                    Vector3 chest = ab.Primate.ChestPos;
                    float near = 0.55f * _body.Length;
                    // Four tests in order: a near face within 0.55 body lengths, near-vertical
                    // (|normal.y| < 0.42), faced head-on past SwallowFor, and still wall one step
                    // higher up. The last stops a spring at a low kerb or sill, and thin walls are
                    // refused.
                    if (Physics.Raycast(chest, fwd, out var hit, near, EnvMask, QueryTriggerInteraction.Ignore)
                        && Mathf.Abs(hit.normal.y) < 0.42f
                        && Vector3.Dot(fwd, -hit.normal) > SwallowFor
                        && Physics.Raycast(chest + Vector3.up * (SwallowFor * s), fwd, 0.75f * _body.Length, EnvMask, QueryTriggerInteraction.Ignore)
                        && !BwThin(hit.collider, hit.point, hit.normal))
                    {
                        // The normal is flattened so the spring pushes only horizontally into the
                        // wall; height comes from the fixed phase's upward floor.
                        Vector3 into = FlatV(hit.normal).normalized;
                        // The momentum he carries onto the face, bled off in
                        // the fixed phase.
                        _apeOntoV = _rb.linearVelocity;
                        ApeCut();
                        _motor.LeaveGroundForImpulse();
                        _apeOntoAt = now;
                        _apeOntoN = into;
                        Say("the ape springs at the face");
                    }
                }
            }
            // Onto: the spring ends when the motor latches or the claim ages out.
            if (_apeOntoAt >= 0 && (climbing || now - _apeOntoAt > BwFat)) { if (climbing) Say("the ape takes the face"); _apeOntoAt = -9; }
            var h = _apeHanging ? _apeMainHand : null;
            // Street climb: from a held hold he lets go and goes up the face,
            // unless his wish already points away from it.
            if (h != null && _apeStreetClimb && now - _apeHangSince > ApeStreetClimbAfter
                && (h.kind == ApeHoldKind.Clew || h.kind == ApeHoldKind.Ledge)
                && SwingAbilityWheel.ClimbEnabled)
            {
                Vector3 hn = FlatV(h.n);
                // The flag is one-shot: it is cleared even when he declines, so a single request
                // never retries every frame.
                _apeStreetClimb = false;
                // He declines only when he is actively steering away from the wall (more than 60
                // degrees off), and only when the hold's normal is horizontal enough to give a
                // climb heading.
                if (!(_motor.InputMagnitude > 0.3f
                    && Vector3.Dot(FlatV(_motor.WishDirection).normalized, hn.normalized) > 0.5f)
                    && hn.sqrMagnitude > 1e-4f)
                {
                    ApeLetGoAll(false, false);
                    // -1 clears the flight cap, leaving the spring's upward speed unlimited.
                    _apeFlightCap = -1f;
                    _apeOntoAt = now;
                    _apeOntoN = hn.normalized;
                    _apeOntoV = _rb.linearVelocity;
                    _apeOntoAsk = true;
                    Say("the ape goes up the face off the street");
                }
            }
            // The climb ask lives only as long as the spring it came from; latching or lapse drops
            // it.
            if (_apeOntoAt < 0 || climbing) _apeOntoAsk = false;
            // Climb ask: up the new face.
            if (_apeOntoAsk)
            {
                _climbAsk = -_apeOntoN;
                // Time.time is stamped every frame, so the ask stays fresh for as long as the
                // spring is pending.
                _climbAskAt = Time.time;
            }
            // The brace: holding a hold and pushing toward the wall hands the
            // grip over to the crawler.
            if (h != null && _apeBrace && now - _apeHangSince > 0.3f && (h.kind == ApeHoldKind.Clew || h.kind == ApeHoldKind.Ledge) && _motor.InputMagnitude > 0.5f)
            {
                // The push must point into the wall (against the hold normal) by more than 0.3 in
                // cosine, roughly within 72 degrees, before the grip is handed to the crawler.
                if (Vector3.Dot(FlatV(_motor.WishDirection).normalized, -h.n) > 0.3f)
                {
                    // The normal is read before letting go, since releasing the hands can drop the
                    // main hand.
                    Vector3 wall = h.n;
                    ApeLetGoAll(false, false);
                    _apeOntoAt = now;
                    _apeOntoN = wall;
                    _apeOntoV = _rb.linearVelocity;
                }
            }
        }
        /// <summary>
        /// The fixed phase: the spring onto a face gets its velocity, and the
        /// top-out carries him up and over the lip onto the roof.
        /// </summary>
        private void ApeClimbFixed(float dt)
        {
            float now = Time.time, s = ApeS;
            // The lunge runs first, so a top-out started by the lunge's ending is seen below in
            // this same step.
            ApeLungeFixed(dt);
            if (_apeOntoAt >= 0 && !_motor.Climbing)
            {
                // Wall-ward speed and an upward floor; near a reachable face
                // the wall-ward part is cut back and the rest goes upward.
                Vector3 onN = _apeOntoN;
                var ov = _rb.linearVelocity;
                // Both speeds are floored at 8*ApeT, so even a standing spring reaches the wall.
                float wallV = Mathf.Max(8f * ApeT, -Vector3.Dot(ov, onN));
                float plantP = Mathf.Max(ov.y, PlungePullG * ApeT);
                float offV = Mathf.Max(8f * ApeT, -Vector3.Dot(_apeOntoV, onN));
                if (_bwHisCap == null) _bwHisCap = _motor.GetComponent<CapsuleCollider>();
                if (_bwHisCap != null)
                {
                    float rad = _bwHisCap.radius, reach = 0.6f * ApeArm;
                    float span = ApeTrkFitMost * rad + _motor.wallProbeDistance;
                    // The probe starts at about half his capsule height and reaches past the
                    // capsule fit plus this step's travel, so a face he will meet this step is
                    // still seen.
                    if (Physics.Raycast(_rb.position + Vector3.up * (_bwHisCap.height * 0.52f), -onN,
                        out var gap, span + reach + offV * dt + 0.5f, EnvMask, QueryTriggerInteraction.Ignore))
                    {
                        float gapNow = Mathf.Max(0f, gap.distance - span);
                        if (gapNow < reach)
                        {
                            float pull = PlungePullG * ApeT;
                            // off2 is the kinetic budget: the run-in speed together with the pull.
                            // Whatever is taken off the wall-ward part goes upward, so the total
                            // speed is kept.
                            float off2 = offV * offV + pull * pull;
                            // Wall-ward speed scales with the square root of the gap left. With
                            // offV 10, reach 2 and a gap of 0.5, it becomes 10*sqrt(0.25) = 5,
                            // never below 2.
                            wallV = Mathf.Max(0.2f * offV, offV * Mathf.Sqrt(gapNow / reach));
                            plantP = Mathf.Max(plantP, Mathf.Sqrt(Mathf.Max(0f, off2 - wallV * wallV)));
                        }
                    }
                }
                // Only the normal component is replaced; sideways speed along the face is kept.
                ov += onN * (-wallV - Vector3.Dot(ov, onN));
                ov.y = plantP;
                _rb.linearVelocity = ov;
                _motor.LeaveGroundForImpulse();
            }
            if (_apeTopAt < 0) return;
            // Progress is measured at the end of this step (now + dt), so the final step lands
            // exactly on the target. The duration is floored at 0.1 s to avoid dividing by zero.
            float p = Mathf.Clamp01((now + dt - _apeTopAt) / (Mathf.Max(0.1f, _apeTopFor)));
            // the top: the roof level at the hit, plus a shade
            float dy = _apeTopY + 0.15f;
            Vector3 t;
            // The first 62% of the time lifts him straight up; the remaining 38% carries him
            // inward over the roof.
            if (p < 0.62f)
            {
                t = _apeTopFrom; t.y = Mathf.Lerp(_apeTopFrom.y, dy, Smooth(p / 0.62f));
            }
            else
            {
                // over the lip: the body moves in off the face with a small arc
                float e = Smooth((p - 0.62f) / 0.38f);
                t = _apeTopFrom - _apeTopN * (_apeTopIn * e);
                // The arc peaks at 0.05*s at the middle of the inward move and returns to roof
                // height at its end.
                t.y = dy + Mathf.Sin(e * Mathf.PI) * 0.05f * s;
            }
            // The position target is turned into velocity, so physics still resolves collisions;
            // the clamp at MegaLine stops a large dt from launching him.
            _rb.linearVelocity = Vector3.ClampMagnitude((t - _rb.position) / Mathf.Max(0.001f, dt), MegaLine);
            _motor.LeaveGroundForImpulse();
            if (p >= 1f)
            {
                _apeTopAt = -9;
                // After the mount he walks in off the lip at no less than 3 m/s.
                _rb.linearVelocity = -_apeTopN * Mathf.Max(3f, 0.6f * ApeClimbRate);
                _apeClimb?.Reset();
                // he's onto the roof
                SwingSfx.Scene("land_heavy", t, BwFat, 28f, 22000f);
                Shake(AimHold);
                ApeLand(t);
            }
        }

        /// <summary>
        /// Hauls the ape up onto a low roof from a held hold: the mount is
        /// timed on the climb clock and both fists plant on the roof at once.
        /// </summary>
        private void ApeHaulOnto(SwingApexGiant.ApeHandState h, float top)
        {
            float s = ApeS;
            Vector3 up = FlatV(h.n);
            // A hold normal with no horizontal part falls back to the reverse of body forward, so
            // the haul always has an inward direction.
            up = up.sqrMagnitude > 1e-4f ? up.normalized : -FlatV(_body.Forward).normalized;
            Vector3 side = Vector3.Cross(up, Vector3.up).normalized;
            _apeTopAt = Time.time; _apeTopY = top; _apeTopN = up;
            _apeTopFrom = _rb.position;
            // This uses ApeSpinFor, not the ApeFlipFor of the climb top-out, so a low-roof haul
            // has its own pace.
            _apeTopFor = ApeSpinFor * ApeT / ApeClimbQuick;
            // The inward distance is how far out from the hold he hangs, plus 0.35*s, so he ends
            // fully over the roof.
            _apeTopIn = Mathf.Max(0, Vector3.Dot(_rb.position - h.at, up)) + 0.35f * s;
            Vector3 roofP = h.at; roofP.y = top - 0.05f; roofP += up * 0.04f;
            _apeTopL = roofP - side * (0.15f * s); _apeTopR = roofP + side * (0.15f * s);
            // Both hands and the hang state are cleared here, because ApeClimbFixed now owns his
            // motion until p reaches 1.
            _apeH[0].state = 0; _apeH[1].state = 0;
            _apeH[0].latched = _apeH[1].latched = false;
            _apeHanging = false; _apeMain = -1;
            _apeShare = 0; _apeFlightCap = -1;
            // the fists go down on the roof as the haul starts
            Planted(_apeTopL, up); Planted(_apeTopR, up);
            Say("the ape hauls itself up onto a low roof");
        }

        private void ApeLand(Vector3 at)
        {
            // the ape's own mount thud
            SwingBodyImpacts.Landing(at, ApeKg * 0.1f, 4f, true);
            SwingElephantFx.Dust(at, Vector3.up, 200f, 0.1f, false);
        }

        /// <summary>
        /// True while the ape is climbing (or mid-lunge) with no top-out
        /// running and no downward input cancelling a fresh lunge.
        /// </summary>
        private bool ApeFaceJump
        {
            // The downward-input veto applies only before a lunge: a running lunge stays true even
            // with the stick held down.
            get { return _form != null && _form.name == "APE" && _phase == Phase.Giant
                    && _motor != null
                    && (_motor.Climbing || _apeLungeAt >= 0)
                    && _apeTopAt < 0
                    && (_input == null || _input.Move.y >= -0.5f || _apeLungeAt >= 0); } }

        /// <summary>
        /// The ape's up-the-face lunge: an eased move along the lunge
        /// direction, driven through the body's velocity.
        /// </summary>
        private void ApeLungeFixed(float dt)
        {
            if (_rb == null || _motor == null) return;
            if (_apeLungeAt >= 0)
            {
                // He's off the wall or topping out: the lunge ends with him.
                if (!_motor.Climbing || _apeTopAt >= 0 || _form == null || _form.name != "APE")
                {
                    _apeLungeAt = -9;
                    _apeLungeNext = false;
                }
            }
            if (_apeLungeAsk)
            {
                _apeLungeAsk = false;
                ApeLungeStart();
            }
            if (_apeLungeAt < 0) return;
            float t = Mathf.Clamp01((Time.time + dt - _apeLungeAt) / Mathf.Max(0.1f, _apeLungeFor));
            // This is an ease-out: at t 0.5 he has covered 75% of the height.
            float e = 1f - (1f - t) * (1f - t);
            Vector3 t0 = _apeLungeFrom + _apeLungeDir * (_apeLungeH * e);
            _rb.linearVelocity = Vector3.ClampMagnitude((t0 - _rb.position) / Mathf.Max(0.001f, dt), 60f);
            if (t >= 1f)
            {
                _apeLungeAt = -9;
                // He leaves the lunge with a small drift along it instead of stopping dead;
                // crawlSpeed is floored at 1 for the scale.
                _rb.linearVelocity = _apeLungeDir * (0.2f * Mathf.Max(1, _motor.crawlSpeed));
                // A string of lunges: the next one starts as this one ends.
                if (_apeLungeNext) { _apeLungeNext = false; _apeLungeAsk = true; }
            }
        }
        /// <summary>
        /// Starts a lunge up the face: up, leaning toward the side the input
        /// points to, capped so he stops short of the face's top, and hands
        /// the lunge to the climb engine with the leading hand.
        /// </summary>
        private void ApeLungeStart()
        {
            var ab = Ape;
            if (ab == null || ab.Primate == null || !_motor.Climbing || _apeTopAt >= 0 || _apeClimb == null) return;
            float s = ApeS;
            Vector3 nrm = FlatV(_motor.ClimbNormal);
            if (nrm.sqrMagnitude < 1e-4f) return;
            nrm.Normalize();
            Vector3 up = Vector3.up;
            Vector3 side = Vector3.Cross(nrm, up).normalized;
            float x = _input != null ? Mathf.Clamp(_input.Move.x, -1, 1) : 0;
            // Full side input tilts the lunge about 29 degrees (atan 0.55) off vertical.
            Vector3 dir = (up + side * (0.55f * x)).normalized;
            // The lunge height, shortened so he does not overshoot the top.
            float levels = Mathf.Max(0.2f, ApeLungeRise) * s;
            float facetop = _apeClimb.top;
            if (!float.IsNaN(facetop))
            {
                // The cap keeps the shoulder AimHold arm-lengths below the top; dividing by dir.y
                // turns that rise into length along the slanted lunge, with dir.y floored at 0.3.
                float liftCap = facetop - AimHold * ApeArm - ab.Primate.ShoulderPos(0).y;
                levels = Mathf.Min(levels, liftCap / Mathf.Max(0.3f, dir.y));
                // When the top is too close for a worthwhile lunge (under 0.15*s), none starts and
                // the top-out takes over.
                if (levels < 0.15f * s) return;
            }
            // Duration grows with the square root of the height, as in a ballistic rise: a lunge a
            // quarter as high takes half the time, floored at 0.25 s before scaling.
            _apeLungeFor = Mathf.Max(0.25f, ApeLungeT * ApeT / ApeClimbQuick) * Mathf.Sqrt(levels / Mathf.Max(0.1f, (ApeLungeRise * s)));
            _apeLungeAt = Time.time;
            _apeLungeFrom = _rb.position;
            _apeLungeDir = dir;
            _apeLungeH = levels;
            // A clear side input picks that side's hand; otherwise the lower hand leads.
            int hand = x > 0.2f ? 1 : x < -0.2f ? 0 : _apeClimb.At(0).y <= _apeClimb.At(1).y ? 0 : 1;
            _apeClimb.Lunge(dir * levels, _apeLungeFor, _apeRoots, hand);
            // launch beat, on the contact the engine already owns
            var at = _motor.ClimbContactPoint;
            SwingElephantFx.Dust(at - up * (0.3f * s), nrm, 300f, 0.1f, false);
            SwingSfx.Scene("throw_concrete", at, ApeSpinFor, ApeAimPlant, 22000f);
            Shake(0.25f);
            Say($"the ape lunges up the face: {levels:0.0} m in {_apeLungeFor:0.00} s, {2f * levels / _apeLungeFor:0.0} m/s off its feet");
        }
        /// <summary>
        /// Dust and crumbling flakes on a fresh hand-hold, coloured by the
        /// surface the hold is on; some surfaces shed no flakes.
        /// </summary>
        private void ApeGripCrumble(Vector3 at, Vector3 n)
        {
            Color col = new Color(0.56f, 0.55f, 0.52f);
            bool holds = true;
            if (Physics.Raycast(at + n * RoomHeadroom, -n, out var hit, 3f, EnvMask, QueryTriggerInteraction.Ignore)) switch (SwingSurfaces.Of(hit))
            {
                case SwingSfx.Surface.Brick: col = new Color(0.52f, 0.25f, HeaveUp); break;
                case SwingSfx.Surface.Asphalt: col = new Color(0.17f, 0.17f, HeaveUp); break;
                case SwingSfx.Surface.Drywall: col = new Color(0.86f, Oswald, 0.82f); break;
                case SwingSfx.Surface.Wood: case SwingSfx.Surface.Cardboard: col = new Color(0.42f, 0.29f, 0.17f); break;
                case SwingSfx.Surface.Water:
                case SwingSfx.Surface.SheetMetal:
                case SwingSfx.Surface.Steel:
                case SwingSfx.Surface.Car:
                case SwingSfx.Surface.Glass:
                case SwingSfx.Surface.GlassSmall:
                case SwingSfx.Surface.Foliage:
                case SwingSfx.Surface.Fabric: holds = false; break;
            }
            float fall = Mathf.Sqrt(ApeS / 17.5f);
            SwingElephantFx.Dust(at + n * (0.3f * fall), (n - Vector3.up * 0.3f).normalized, 240f, 0.1f, false);
            if (holds) SwingBreakable.Flakes(at + n * (0.25f * fall), (n - Vector3.up * AimHold).normalized, 4, col, 0.16f * fall);
        }
        /// <summary>
        /// One frame of the ape's held climb, driven by the engine the cat
        /// uses (<see cref="SwingBigClimb"/>) at the ape's own scale:
        /// contacts where the probe finds the face, the top-out at the lip,
        /// corners, and the pose handed to the body.
        /// </summary>
        /// <param name="ab">The ape's body, out of <see cref="Ape"/>.</param>
        /// <param name="feet">The spine root's rest height.</param>
        /// <param name="s">Body scale.</param>
        /// <param name="dt">Frame length.</param>
        /// <returns>True once it drove; false without a wall.</returns>
        private bool ApeClimbDrive(SwingApexGiant.ApeBody ab, Vector3 feet, float s, float dt)
        {
            var wall = _motor.ClimbContactPoint;
            var nrm = FlatV(_motor.ClimbNormal);
            if (nrm.sqrMagnitude < 1e-4f) return false;
            nrm.Normalize();
            var up = Vector3.up;
            var side = Vector3.Cross(nrm, up).normalized;
            var vel = _motor.Velocity;
            if (_apeClimb == null)
            {
                // The engine is built on first use, with two hands and two feet; the plant hook
                // separates hands (indices 0 and 1) from feet.
                _apeClimb = new SwingBigClimb(2, 2, s);
                _apeClimb.onPlant = (int i, Vector3 p, Vector3 nn) =>
                {
                    // hands plant and crumble the hold; feet thud
                    if (i < 2) { Planted(p, nn); ApeGripCrumble(p, nn); }
                    else SwingBodyImpacts.Landing(p, ApeKg * 0.03f, 2f, false);
                };
            }
            var climb = _apeClimb;
            var primate = ab.Primate;
            climb.reach = 0.92f * ApeArm;
            climb.footReach = 0.95f * (primate.a.thigh + primate.a.shin) * s;
            climb.stride = Mathf.Clamp(ApeClimbStride, 0.2f, 0.6f) * s;
            climb.stand = ApeStandOff;
            climb.reachFor = 0.2f * ApeT / ApeClimbQuick;
            climb.mask = EnvMask;
            climb.top = ApeFaceTop(wall, nrm);
            // The limb roots the engine climbs from: shoulders, then hips
            // blended toward the standing hips by the climb pose.
            _apeRoots[0] = primate.ClimbShoulder(0, feet, wall, nrm);
            _apeRoots[1] = primate.ClimbShoulder(1, feet, wall, nrm);
            // kmix is 0 at ClimbK 0.5 or below and 1 at 1.0 or above.
            float kmix = Mathf.Clamp01((primate.ClimbK - 0.5f) * 2f);
            _apeRoots[2] = Vector3.Lerp(primate.ClimbHip(0, feet, wall, nrm), primate.HipPos(0), kmix);
            _apeRoots[3] = Vector3.Lerp(primate.ClimbHip(1, feet, wall, nrm), primate.HipPos(1), kmix);
            Vector3 along = Vector3.ProjectOnPlane(vel, nrm);
            // When he is barely moving along the face, half his intent is used instead, so the
            // engine still steps from a standstill.
            if (along.sqrMagnitude < 0.04f) { var intent = _motor.ClimbIntent; if (intent.sqrMagnitude > 0.04f) along = Vector3.ProjectOnPlane(_motor.ClimbIntent, nrm) * 0.5f; }
            climb.Step(wall, nrm, _apeRoots, along, dt);
            _apeClimbPulse = climb.Pulse;
            // The engine's phase drives the body's limb layer.
            primate.climbOn = true;
            primate.climbPhase = climb.Phase;
            primate.climbHz = climb.CycleHz;
            primate.climbLimbPhase = climb.limbPhase;
            primate.climbDuty = climb.handDuty;
            for (int li = 0; li < 4; li++) { primate.climbReach[li] = climb.Reach(li); primate.climbLoad[li] = climb.Load(li); }
            primate.climbCatch[0] = climb.Catch(0); primate.climbCatch[1] = climb.Catch(1);
            primate.climbLunge = climb.LungeU; primate.climbLunge2 = climb.LungeLead;
            // Look target: the hold of the hand furthest into its reach, or
            // else above the upper hand's shoulder, against the face.
            int clr = -1; float clrN = -1;
            for (int i = 0; i < 2; i++) { float rv = climb.Reach(i); if (rv > clrN) { clrN = rv; clr = i; } }
            Vector3 target;
            // A hand part-way into its reach (below 0.6) pulls his gaze to its hold, a little
            // below it.
            if (clr >= 0 && clrN >= 0f && clrN < 0.6f) target = climb.HoldAt(clr) - up * (0.3f * climb.reach);
            else { int top = clr >= 0 && clrN >= 0f ? 1 - clr : climb.At(0).y <= climb.At(1).y ? 0 : 1; target = _apeRoots[top] + up * (0.6f * climb.reach) + side * (top == 0 ? -1f : 1f) * climb.handWide * climb.reach; target -= nrm * (Vector3.Dot(target - wall, nrm) - 0.1f); }
            ab.Look(target);
            // the top: moving up with the lip within reach of his shoulders,
            // he takes the parapet now
            if (!float.IsNaN(climb.top) && _apeTopAt < 0 && (vel.y > 0.5f || _motor.ClimbIntent.y > 0.3f)
                && climb.top - (primate.ShoulderPos(0).y) < 0.5f * ApeArm)
            {
                _apeTopAt = Time.time; _apeTopY = climb.top;
                _apeTopN = nrm;
                _apeTopFrom = _rb.position;
                // The mount's own pace, on the climb clock.
                _apeTopFor = ApeFlipFor * ApeT / ApeClimbQuick;
                _apeTopIn = Mathf.Max(0, Vector3.Dot(_rb.position - wall, nrm)) + 0.35f * s;
                Vector3 rp = wall; rp.y = climb.top - 0.05f; rp += nrm * 0.04f;
                _apeTopL = rp - side * (0.15f * s); _apeTopR = rp + side * (0.15f * s);
                Planted(_apeTopL, nrm); Planted(_apeTopR, nrm);
                Say("the ape takes the top and hauls itself over");
            }
            // Round the corner: the face normal turned under him.
            if (_apeCornerN.sqrMagnitude > 0.5f && Vector3.Angle(_apeCornerN, nrm) > 20f
                && Time.time - _apeCornerAt > 0.5f)
            {
                _apeCornerAt = Time.time;
                Say("round the corner onto the next face"); Shake(0.2f);
            }
            _apeCornerN = nrm;
            // The draw direction eases toward the current face normal.
            if (_apeDrawN.sqrMagnitude < 0.5f) _apeDrawN = nrm;
            else
            {
                // It turns at most 90 degrees per 0.5*ApeT seconds, and stays flat.
                var cur = Vector3.RotateTowards(_apeDrawN, nrm, Mathf.PI * 0.5f * dt / Mathf.Max(0.1f, 0.5f * ApeT), 0);
                cur.y = 0;
                _apeDrawN = cur.sqrMagnitude > 1e-4f ? cur.normalized : nrm;
            }
            var k = _apeDrawN;
            // Planted hands hold; with none planted the left hand's point is used.
            Vector3? av = climb.Planted(0) ? (Vector3?)climb.At(0) : null;
            Vector3? rev = climb.Planted(1) ? (Vector3?)climb.At(1) : null;
            // With no hand planted the left hand's point still feeds the pose, so Held always has
            // at least one hand.
            if (!av.HasValue && !rev.HasValue) av = climb.At(0);
            // Fists are posed only for hands in the air; planted hands are held by the pose
            // instead.
            Vector3? av2 = climb.Planted(0) ? null : (Vector3?)climb.At(0);
            Vector3? rev2 = climb.Planted(1) ? null : (Vector3?)climb.At(1);
            ab.Fists(av2, rev2);
            ab.Open(climb.Open(0), climb.Open(1));
            int clearing = av.HasValue && rev.HasValue ? _apeHand
                : av.HasValue ? 0 : 1;
            if (av.HasValue && rev.HasValue) _apeHand = climb.Planted(0) && climb.Planted(1) ? _apeHand : 0;
            // Per-limb surfaces, tips and curls for hands and feet.
            for (int i = 0; i < 2; i++) { var pp = i == 0 ? av : rev; bool hm = pp.HasValue; primate.gripSurf[i] = climb.Surface(i); primate.gripTip[i] = climb.Tip(i); primate.gripCurl[i] = hm ? climb.Curl(i) : -1; primate.footAt[i] = climb.At(2 + i); primate.footSurf[i] = climb.Surface(2 + i); primate.footTip[i] = climb.Tip(2 + i); primate.footCurl[i] = climb.Curl(2 + i); }
            primate.heldRoll = climb.Roll;
            primate.heldAnchor = true;
            primate.heldWallAt = wall;
            ab.Held(feet + climb.Sag, av, rev, climb.Normal(0), climb.Normal(1), clearing,
                av.HasValue && rev.HasValue ? 1 : 0, vel, k, 0f, dt);
            return true;
        }

        /// <summary>
        /// The ape's climb rate factor (ApeClimbK), clamped.
        /// </summary>
        private float ApeClimbQuick { get { return Mathf.Clamp(ApeClimbK, 0.3f, 3f); } }
        /// <summary>
        /// Sets the motor's crawl speed and climb jump for the ape (or the
        /// grown cat), keeping the originals to restore afterwards.
        /// </summary>
        private void ApeCrawl(bool ape)
        {
            if (_motor == null) return;
            if (ape)
            {
                // The originals are stored once only, so repeated calls never save already-scaled
                // values.
                if (!_crawlKept)
                {
                    _crawl0 = _motor.crawlSpeed; _climbJump0 = _motor.climbJump;
                    _crawlKept = true;
                }
                // The grown cat's speed goes with the square root of its scale; the ape's with the
                // square root of ApeS/1.8 times the rate factor. Both are reused for the jump.
                float cs = CatUp ? Mathf.Sqrt(Mathf.Clamp(CatScale, RoomHeadroom, 12f)) * 0.9f : Mathf.Sqrt(ApeS / 1.8f) * Mathf.Clamp(ApeClimbK, 0.3f, 3.0f);
                // The ape's crawl speed scales only with the fourth root of size (ApeS/17.5),
                // times the engine's stride pulse.
                _motor.crawlSpeed = CatUp ? _crawl0 * cs * Mathf.Clamp(CatClimbK, 0.3f, 3.0f)
                    : ApeClimbRate * Mathf.Pow(ApeS / 17.5f, 0.25f) * Mathf.Clamp(ApeClimbK, 0.3f, 3.0f) * _apeClimbPulse;
                // His wall jump is a velocity burst scaled with his size.
                _motor.climbJump = _climbJump0 * Mathf.Lerp(1f, cs, SpinCatch);
            }
            else if (_crawlKept)
            {
                _motor.crawlSpeed = _crawl0;
                _motor.climbJump = _climbJump0;
                _crawlKept = false;
            }
        }
        /// <summary>
        /// Camera lens factor for the ape: wider while climbing, hanging or
        /// in the air, eased over time. Out of ape form the climb state is
        /// cleared.
        /// </summary>
        private void ApeLens(ref float k, ref float h, ref float fov)
        {
            float k0 = 1;
            bool ape = _form != null && _form.name == "APE" && _body != null && _phase == Phase.Giant;
            if (!ape)
            {
                // a finished climb must not leak into the next form
                ApeCrawl(CatUp);
                _apeClimb?.Reset();
                _apeTopAt = -9;
                _apeOntoAt = -9;
                _apeClimbPulse = 1f;
                if (_apeHanging) { _apeHanging = false; }
                _apeKind = -1; _apeSmashT = -1; _apeSmashAir = false; _apeBWait = false;
                _apeGrabKind = -1; _apeCoiling = false;
                for (int i = 0; i < 2; i++) { _apeH[i].state = 0; _apeH[i].latched = false; }
                _apeMain = -1;
            }
            if (ape)
            {
                if (_motor.Climbing || _apeHanging) k0 = ApeFlipFor;
                else if (!_motor.Grounded)
                {
                    // in the air the lens widens with his speed
                    var vv = _motor.Velocity;
                    k0 = ApeLineMost + Mathf.Clamp01((Mathf.Abs(vv.y) + new Vector2(vv.x, vv.z).magnitude * 0.5f) / MegaLine) * 0.35f;
                }
                if (Time.time - _apePerchRoar < 3f) k0 = Mathf.Max(k0, 1.7f);
            }
            float dt = Mathf.Max(0.0001f, Time.unscaledDeltaTime);
            // Unscaled time keeps the lens easing during slow motion.
            _apeLensK = Mathf.SmoothDamp(_apeLensK, k0, ref _apeLensV, 0.6f, float.PositiveInfinity, dt);
            k *= _apeLensK; h *= Mathf.Lerp(1, _apeLensK, 0.6f);
        }
        /// <summary>
        /// Finds a hold for the ape to hang on: the hand he already hangs by,
        /// else a point above the last wall he climbed, else an edge found by
        /// probing around him. Breakables in front of the hold are cleared.
        /// </summary>
        /// <param name="chest">Fallback search origin.</param>
        /// <param name="s">Body scale.</param>
        /// <param name="hold">Where the hold is.</param>
        /// <param name="hand">Which hand takes it.</param>
        /// <returns>False when nothing was found.</returns>
        private bool ApeLastHold(Vector3 chest, float s, out Vector3 hold, out int hand)
        {
            hold = Vector3.zero; hand = 1;
            int mask = EnvMask;
            // Already hanging: the hand he hangs by is the hold.
            var head = _apeHanging ? _apeMainHand : null;
            if (head != null)
            {
                hold = head.at; hand = head.side;
                SwingBreakable.BreakInFront(hold + head.n * RoomHeadroom, YawOf(-head.n), PlungePullG, PlungePullG);
                return true;
            }
            // Climbing, or just off a wall: a point above the last wall contact.
            if (_motor != null && (_motor.Climbing || Time.time - _apeWallSeen < 0.5f))
            {
                hold = _apeLastWallP + Vector3.ProjectOnPlane(Vector3.up, _apeLastWallN).normalized * (AimHold * s)
                    + _apeLastWallN * 0.05f;
                hand = _apeHand;
                SwingBreakable.BreakInFront(hold + _apeLastWallN * RoomHeadroom, YawOf(-_apeLastWallN), PlungePullG, PlungePullG);
                return true;
            }
            var from = _rig != null ? _rig.transform.position : chest;
            for (int i = 0; i < 8; i++)
            {
                var dir = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                if (Physics.Raycast(from + dir * (0.5f * s) + Vector3.up, Vector3.down, out _, 8, mask, QueryTriggerInteraction.Ignore))
                    continue; // floor under this way: nothing to hook
                for (float dd = SwallowFor; dd > 0.05f; dd -= 0.08f)
                    if (Physics.Raycast(from + dir * (dd * s) + Vector3.up, Vector3.down, out var face, 3, mask, QueryTriggerInteraction.Ignore))
                    {
                        hold = face.point; hand = i % 2;
                        SwingBreakable.BreakInFront(face.point + Vector3.up, YawOf(dir), PlungePullG, PlungePullG);
                        return true;
                    }
            }
            return false;
        }
    }
}
