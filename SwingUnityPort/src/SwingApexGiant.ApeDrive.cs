/*
 * Drives the giant ape's procedural body for one frame: `ApeDrive` picks a single pose source per
 * frame, in priority order: a mid-air catch, a held hang, a roof haul, then wall climbing. Each
 * source fills the `SwingPrimate` grip, foot and leg targets before ending with one `Held` call,
 * and returns false when none applies. `ApePlough` runs the charge move that lays a forearm across
 * the path ahead. `ApeBeat`, `ApeRowNames` and `ApePerched` handle the roar, the hand labels and
 * the perch test. The remaining helpers feed leg contacts, rope pumping, impact effects and
 * roof-top probes.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort {
public sealed partial class SwingApexGiant : MonoBehaviour {
    void ApePlough(float dt, float s, Vector3 way, float sp,
                   bool ground, bool inPath,
                   float near, float nearSide, Vector3 chest) {
        // Everything below writes into the primate rig, so a missing ape or rig makes the whole
        // charge step a no-op.
        SwingPrimate pm = Ape != null ? Ape.Primate : null;
        if (pm == null) return;
        float apeT = ApeT;
        float slide = 0.3f * apeT;
        int sh = _apePlough;
        // A plough only survives while its arm path is still running and marked `hold`; once the
        // path is released elsewhere, the charge state is cleared so the start test below can run
        // again.
        if (sh >= 0 && (!_apeArm[sh].on || !_apeArm[sh].hold)) sh = _apePlough = -1;
        // Eases the plough weight toward 1 while an arm is ploughing and toward 0 otherwise, at
        // the same rate both ways, taking 0.3·apeT seconds end to end; with apeT = 1 and dt =
        // 1/60, each step is about 0.056, so roughly 18 frames.
        _apePloughK = Mathf.MoveTowards(_apePloughK, sh >= 0 ? 1f : 0f, dt / (sh >= 0 ? slide : 0.3f * apeT));

        // `clav` is the horizontal axis perpendicular to the travel direction, used for all
        // sideways offsets of the forearm.
        Vector3 clav = Vector3.Cross(Vector3.up, way);
        // Only the arm recorded in `_apePloughWas` gets an elbow pull, so the elbow keeps easing
        // out after the plough ends while `_apePloughK` decays.
        for (int i = 0; i < 2; i++) pm.elbowK[i] = i == _apePloughWas ? Smooth(_apePloughK) : 0f;
        pm.elbowTo[_apePloughWas] = clav * (_apePloughSx * 0.5f) + way * 0.6f + Vector3.down * 0.6f;

        Vector3 mid = 0.5f * (pm.ShoulderPos(0) + pm.ShoulderPos(1));
        if (sh < 0) {
            // A charge starts only on the ground, with someone in the path, both hands idle
            // (`state` 0) and no chest beat running.
            if (!ground || !inPath || _apeH[0].state != 0 || _apeH[1].state != 0 || Ape.Beating) return;
            // `wPlane` is how far ahead of the chest the forearm target sits along `way`, using
            // the same 0.145·s forward offset as `ApePloughAt`.
            float wPlane = Vector3.Dot(mid - chest, way) + 0.145f * s;
            // Waits until the nearest target is within the distance covered in one swing time;
            // with sp = 10 m/s and slide = 0.3 s that is 3 m, so near = 5 and wPlane = 1 (gap 4)
            // still waits.
            if (near - wPlane > sp * slide) return;
            // Every charge starts with the left arm (index 0) and sideways sign -1, and resets
            // drift and the settled flag.
            _apePloughSx = -1f;
            sh = _apePlough = 0;
            _apePloughWas = 0;
            _apePloughDrift = 0f;
            _apePloughSet = false;
            // The arm path is shaped relative to the shoulder: a lifted mid knot at half the
            // swing, then the ground target at the full swing.
            SwingApexGiant.ApeArmPath a = ApeArmStart(sh);
            Vector3 sp0 = pm.ShoulderPos(sh);
            Vector3 foe = ApePloughAt(pm, sh, mid, way, clav, s) - sp0;
            Vector3 lift = clav * (_apePloughSx * 0.045f * s) + way * (0.17f * s) + Vector3.up * (0.45f * foe.y);
            // `l0` is the average velocity over the whole swing, used as the mid knot's tangent so
            // the arc keeps a steady pace; `ld` adds a slow sideways creep at the end knot.
            Vector3 l0 = (foe - a.p[0]) / slide;
            Vector3 ld = clav * (-_apePloughSx * 0.04f * s / (0.5f * apeT));
            a.Knot(slide * 0.5f, lift, l0, l0);
            a.Knot(slide, foe, ld, ld);
            // `hold` keeps the path parked at its last knot, which the survival check near the top
            // depends on.
            a.hold = true;
            a.open = 0.15f;
            Say($"ape · charge · its {(sh == 1 ? "right" : "left")} forearm down across its path, {near:0.0} m from the first in it at {sp:0.0} m/s");
            return;
        }
        SwingApexGiant.ApeArmPath path = _apeArm[sh];
        // A 0.2 s grace after losing ground stops brief hops from cancelling the charge.
        bool off = !ground && Time.time - _apeGroundAt > 0.2f;
        // The charge ends when the path is clear, the speed drops to 8 m/s or less, or the ape has
        // left the ground for longer than the grace time; the arm is sent home over a recovery
        // time scaled by `ApeRecoverK`.
        if (!inPath || sp <= 8f || off) {
            ApeArmHome(sh, 0.34f * apeT * ApeRecoverK); _apePlough = -1;
            Say($"ape · charge · its forearm lifted and set back down ({(off ? "off the street" : sp <= 8f ? "pulled up" : "no one left in its path")}) at {sp:0.0} m/s");
            return;
        }
        // After the swing finishes, `_apePloughDrift` ramps from 0 to 1 over 0.6·apeT seconds,
        // which raises the sideways wobble in `ApePloughAt`.
        if (path.Done) {
            _apePloughSet = true;
            _apePloughDrift = Mathf.Min(1f, _apePloughDrift + dt / (0.6f * apeT));
        }
        // The target is recomputed every frame so the forearm tracks the moving body and the
        // ground under it; a finished path has its last point overwritten directly, while a
        // running one goes through `Move`.
        Vector3 last = ApePloughAt(pm, sh, mid, way, clav, s) - pm.ShoulderPos(sh);
        if (path.Done) path.p[path.n - 1] = last;
        else path.Move(path.n - 1, last);
    }

    /// <summary>
    /// Finds the forearm's ground target in world space: a point 0.145·s ahead of the shoulder
    /// midpoint, shifted sideways by a wobble that grows with plough weight and drift. Its height
    /// comes from the city ground sample (scaled in and out by `U`) plus 0.05·s. The result passes
    /// through `ApeFloor` and through `ApeWithin` with a factor of 0.97 around the shoulder.
    /// </summary>
    Vector3 ApePloughAt(SwingPrimate pm, int i, Vector3 mid, Vector3 way, Vector3 r, float s) {
        float quake = Mathf.Clamp(ApePloughK, 0f, 2f) * (0.04f + 0.02f * Smooth(_apePloughDrift)) * s;
        Vector3 want = mid + way * (0.145f * s) - r * (_apePloughSx * quake);
        float across = SwingCityBoxes.GroundHeightAt(want.x * U, want.z * U,
                                                     (mid.y + 1f) * U) / U + 0.05f * s;
        want.y = across;
        return ApeWithin(pm.ShoulderPos(i), ApeFloor(want, Vector3.down), 0.97f);
    }
    void ApeBeat(float now) {
        // `_ltReady` is a 3.2 s cooldown; a beat already running also blocks a new one.
        if (now < _ltReady || Ape.Beating) return;
        ApeCut();
        _ltReady = now + 3.2f;
        _body.Act(3);
        Vector3 at = _body.Middle;
        Vector3 fe = _rig.transform.position;
        bool perch = ApePerched(fe, _body.Forward);
        // From a perch, the alert radius is a fixed 8 × 2.2 = 17.6; otherwise it scales with
        // `ApeSpinFor`.
        float g = perch ? 2.2f : ApeSpinFor;
        SwingBystanders.TriggerAlert(at.x * U, at.z * U, 8f * g, 4f);
        Roar(at, g);
        if (perch) {
            _apePerchRoar = now;
            Say("the ape's roar from the top");
        }
        Ape.Beat(1.6f);
    }
    /// <summary>
    /// Sets the hand-slot labels on `_form`. While the ape is perched, climbing or hanging, the
    /// near-hold search is skipped and the last results are left as they were.
    /// </summary>
    void ApeRowNames(float now, bool grounded, bool climbing, Vector3 fwd) {
        if (_form == null) return;
        bool perched = !grounded || climbing || _apeHanging;
        if (!perched && now >= _apeNearAt) {
            // The hold search for both hands runs at most every 0.16 s, reaching 0.30·ApeS past
            // the normal reach.
            _apeNearAt = now + 0.16f;
            ApeBody ap = Ape;
            Vector3 dir = ApeAhead(fwd);
            for (int i = 0; i < 2; i++)
                _apeNear[i] = ApeFindHold(i, ap.Primate.SearchShoulder(i), dir, ApeReach + 0.30f * ApeS,
                                          true, out _);
        }
        bool climbRow = climbing && !_apeHanging;
        // While climbing but not hanging, both labels are cleared. Near a hold or when perched,
        // the hands show as hand slots. Otherwise the right slot reads "CHARGE" and the left is
        // blank.
        _form.rt = climbRow ? null : perched || _apeNear[1] ? "RIGHT HAND" : "CHARGE";
        _form.lt = climbRow ? null : perched || _apeNear[0] ? "LEFT HAND" : null;
        // Beating is offered only when not perched and no roof haul is running.
        _apeBeatRow = !perched && _apeTopAt < 0f;
    }
    /// <summary>
    /// Counts as perched only when the feet are at least 14 units above the street and at least one
    /// of eight probes, taken every 45° around the feet at 0.6·ApeS out, finds no surface within 6
    /// units below; that is, the ape stands near a drop.
    /// </summary>
    bool ApePerched(Vector3 feet, Vector3 fwd) {
        float gy = SwingCityBoxes.StreetSurfaceHeightAt(feet.x * U, feet.z * U) / U;
        if (feet.y < gy + 14f) return false;
        int env = EnvMask;
        for (int k = 0; k < 8; k++) {
            Vector3 fr = Quaternion.Euler(0f, k * 45f, 0f) * Vector3.forward;
            if (!Physics.Raycast(feet + fr * (0.6f * ApeS) + Vector3.up, Vector3.down, 6f,
                    env, QueryTriggerInteraction.Ignore)) return true;
        }
        return false;
    }
    bool ApeDrive(float dt) {
        ApeBody ap = Ape;
        if (ap == null || ap.Primate == null) return false;
        float ape = ApeS;
        Vector3 feet = _rig.transform.position;
        // Grip and climb flags are cleared every frame, so each branch below sets only what its
        // pose needs.
        ApeAdoptCatch(Time.time);
        ap.Primate.gripAt[0] = ap.Primate.gripAt[1] = null;
        ap.Primate.climbOn = false;

        ApeHandState driven = _apeHanging ? _apeMainHand : null;
        // The catch branch is skipped only when the ape is both hanging and braced.
        if (driven == null || !_apeBrace) {
            if (!_motor.Grounded && !_motor.Climbing && !_motor.Flying && _apeTopAt < 0 &&
                !Tumbling && !Wet && !_leaping && !_cling && !_wallLunge && !_pouncing) {
                // Picks the seeking hand (`state` 1 with a found hold) that has the smallest catch
                // ETA, starting from 9 s, then acts only if that ETA is under 2 s.
                int coming = -1;
                float ec = 9f;
                for (int k = 0; k < 2; k++) {
                    ApeHandState h = _apeH[k];
                    if (h.state != 1 || !h.found) continue;
                    float e = ApeCatchEta(h, false);
                    if (e < ec) { ec = e; coming = k; }
                }
                if (coming >= 0 && ec < 2f) {
                    ApeHandState h = _apeH[coming];
                    SwingPrimate pm = ap.Primate;
                    ApeGripFrame(h);
                    pm.gripAt[coming] = h.gAt;
                    pm.gripSurf[coming] = h.gN1;
                    pm.gripOver[coming] = h.gN2;
                    pm.gripTip[coming] = h.gTip;
                    // A second surface normal longer than 0.5 means the hold has an edge to wrap,
                    // so the fingers curl almost fully (0.98); a flat hold gets 0.12. The free
                    // hand gets -1.
                    pm.gripCurl[coming] = h.gN2.sqrMagnitude > 0.25f ? 0.98f : 0.12f;
                    pm.gripWall[coming] = h.kind == ApeHoldKind.Smooth ||
                                          h.kind == ApeHoldKind.Ledge ||
                                          h.kind == ApeHoldKind.Corner;
                    pm.gripCurl[1 - coming] = -1f;
                    pm.footAt[0] = pm.footAt[1] = null;       // freehand
                    pm.heldRoll = 0f;
                    pm.heldPull = 0f;
                    pm.heldPre = true;

                    Vector3 fInit = _motor.Velocity;
                    float gy = SwingCityBoxes.StreetSurfaceHeightAt(feet.x * U,
                                    feet.z * U) / U;
                    float thighL1 = 0.31f * ape;
                    // `gAlt` rises from 0 to 1 as the feet come within 0.6 of a thigh length of
                    // the street; with ape = 1 that distance is 0.186, so feet 0.093 above the
                    // street give 0.5.
                    float gAlt = Mathf.Clamp01((0.6f * thighL1 - (feet.y - gy)) / (0.6f * thighL1));
                    pm.heldFloor = gy;
                    pm.heldPump = ApeLegsPump();
                    ApeLegContacts(pm, h.kind == ApeHoldKind.Smooth || h.kind == ApeHoldKind.Ledge ||
                                       h.kind == ApeHoldKind.Corner ? h.n : Vector3.zero);
                    // Poses the body toward the coming hold with the catching hand only and zero
                    // share, flagged `heldPre`.
                    ap.Held(feet, coming == 0 ? (Vector3?)h.at : null,
                            coming == 1 ? (Vector3?)h.at : null,
                            _apeH[0].n, _apeH[1].n, coming, 0f, fInit, null, gAlt, dt);
                    return true;
                }
            }
        }
        if (driven != null) {
            // While on a rope, the pull is the rope tension over gravity, with gravity never taken
            // below 5; without a rope it is a full pull of 1.
            ap.Primate.heldPull = _apeRopeOn ? _apeTen / Mathf.Max(5f, _motor.gravity) : 1f;
            Vector3 v = _motor.Velocity;
            Vector3 flat = FlatV(v);
            float spB = flat.magnitude;
            bool face = driven.kind == ApeHoldKind.Smooth || driven.kind == ApeHoldKind.Ledge;
            // Bracing with a hysteresis band: it starts below 2 m/s of flat speed, stays on until
            // 3.5 m/s, needs vertical speed under 3 and is allowed only on Smooth or Ledge faces.
            _apeBrace = face && (spB < 2f || (_apeBrace && spB < 3.5f)) &&
                        Mathf.Abs(v.y) < 3f;
            Vector3? brace = _apeBrace ? (Vector3?)driven.n : null;
            float gy = SwingCityBoxes.StreetSurfaceHeightAt(feet.x * U, feet.z * U) / U;
            float thighL = 0.31f * ape;
            float gAlt = Mathf.Clamp01((0.6f * thighL - (feet.y - gy)) / (0.6f * thighL));
            // Only hands in `state` 2 pass a world anchor to `Held`.
            Vector3? fA = _apeH[0].state == 2 ? (Vector3?)_apeH[0].at : null;
            Vector3? fB = _apeH[1].state == 2 ? (Vector3?)_apeH[1].at : null;
            for (int fi = 0; fi < 2; fi++) {
                ApeGripOf(fi);
                ap.Primate.footAt[fi] = null;
            }
            ap.Primate.heldRoll = 0f;
            ap.Primate.heldFloor = gy;
            ap.Primate.heldPump = ApeLegsPump();
            ApeLegContacts(ap.Primate, face || driven.kind == ApeHoldKind.Corner ? driven.n : Vector3.zero);
            ap.Held(feet, fA, fB, _apeH[0].n, _apeH[1].n,
                    driven.side, _apeShare, v, brace, gAlt, dt);
            return true;
        }

        if (_apeTopAt >= 0f) {
            // The haul pose runs for the first 62% of the roof haul; after that this branch falls
            // through to the others.
            float u = ApeTopU(Time.time);
            if (u < 0.62f) {
                Vector3 v = _motor.Velocity;
                SwingPrimate pm = ap.Primate;
                Vector3 n = _apeTopN;
                Vector3 back = -n;
                Vector3 up = Vector3.up;
                Vector3 cl = Vector3.Cross(n, up).normalized;
                Vector3 mid = (_apeTopL + _apeTopR) * 0.5f;
                Vector3 pelW, spnW;
                float bAng;
                Vector3 wish;
                Vector3 elb;
                // The boolean marks the first frame of the haul, when less than 1.5 frames have
                // passed since it began.
                pm.HaulPose(feet, mid, n, _apeTopY, dt,
                            Time.time - _apeTopAt < 1.5f * dt,
                            out pelW, out spnW, out bAng, out wish, out elb);
                float trunk = pm.a.trunk * ape;
                float limb = (pm.a.thigh + pm.a.shin) * ape;
                float reach = 0.97f * ApeArm;
                // Each hand lets go as its body anchor pulls away: `k0` maps distance over reach
                // from 0.72–0.92 onto 0–1, and `k1` maps it from 0.8–1.0. A ratio of 0.82 gives a
                // raw 0.5 for `k0`, and `Smooth` is then applied.
                float k0 = Smooth(Mathf.Clamp01((((wish - _apeTopL).magnitude / reach) - 0.72f) / 0.2f));
                float k1 = Smooth(Mathf.Clamp01((((elb - _apeTopR).magnitude / reach) - 0.8f) / 0.2f));
                // Each hand's next spot sits back onto the roof, at least 0.3 in from the edge.
                Vector3 surfL = _apeTopL + back * Mathf.Max(0.3f, Vector3.Dot(wish - _apeTopL, back) - 0.08f * trunk);
                Vector3 surfR = _apeTopR + back * Mathf.Max(0.3f, Vector3.Dot(elb - _apeTopR, back) + 0.08f * trunk);
                // The hand lifts in a sine arc, peaking at 0.07·ape at the middle of the move,
                // then is clamped to 0.98 of reach from its anchor.
                Vector3 goL = Vector3.Lerp(_apeTopL, surfL, k0) + up * (Mathf.Sin(k0 * Mathf.PI) * 0.07f * ape);
                Vector3 goR = Vector3.Lerp(_apeTopR, surfR, k1) + up * (Mathf.Sin(k1 * Mathf.PI) * 0.07f * ape);
                if ((goL - wish).magnitude > 0.98f * reach) goL = wish + (goL - wish).normalized * (0.98f * reach);
                if ((goR - elb).magnitude > 0.98f * reach) goR = elb + (goR - elb).normalized * (0.98f * reach);
                ap.Fists(null, null);
                ap.Open(Mathf.Sin(k0 * Mathf.PI) * 0.6f, Mathf.Sin(k1 * Mathf.PI) * 0.6f);
                for (int i = 0; i < 2; i++) {
                    float k = i == 0 ? k0 : k1;
                    pm.gripSurf[i] = up;
                    pm.gripTip[i] = Vector3.Slerp((back * 0.96f + up * 0.28f).normalized, back, k).normalized;
                    pm.gripCurl[i] = Mathf.Lerp(0.55f, 0.85f, k);
                    Vector3 hip = pelW + cl * ((i == 0 ? -1f : 1f) * 0.066f * ape);
                    // `lipid` is the lowest point the leg could hang to below the hip. The foot is
                    // pressed onto the wall plane 0.02 off the face and at least 0.3 under the
                    // roof. It then blends to a spot 0.3 onto the roof as `lipid` rises through
                    // the last 0.6 below the top; `lipid` at top − 0.3 gives a raw 0.5.
                    float lipid = hip.y - 0.8f * limb;
                    Vector3 cast = hip - n * (Vector3.Dot(hip - mid, n) - 0.02f);
                    cast.y = Mathf.Min(lipid, _apeTopY - 0.3f);
                    Vector3 roofOne = cast + back * 0.3f;
                    roofOne.y = _apeTopY;
                    float lift = Smooth(Mathf.Clamp01((lipid - (_apeTopY - 0.6f)) / 0.6f));
                    pm.footAt[i] = Vector3.Lerp(cast, roofOne, lift);
                    pm.footSurf[i] = Vector3.Slerp(n, up, lift).normalized;
                    pm.footTip[i] = Vector3.Slerp(up, back, lift).normalized;
                    pm.footCurl[i] = 0.3f;
                }
                pm.heldRoll = 0f;
                pm.heldPelvis = pelW;
                pm.heldSpine = spnW;
                ap.Held(feet, goL, goR, _apeTopN, _apeTopN, 0, 1f, v, _apeTopN, 0.3f, dt);
                return true;
            }
        }

        // A climb pose from `ApeClimbDrive` takes priority; the procedural climb below runs only
        // when it declines.
        if (_motor.Climbing && ApeClimbDrive(ap, feet, ape, dt)) return true;

        if (_motor.Climbing) {
            Vector3 cp = _motor.ClimbContactPoint;
            Vector3 cn = _motor.ClimbNormal;
            Vector3 wallUp = Vector3.ProjectOnPlane(Vector3.up, cn);
            Vector3 up = wallUp.normalized;
            // A horizontal climb surface leaves no wall-up direction, so world up is used instead.
            if (up.sqrMagnitude < 1e-4f) up = Vector3.up;
            Vector3 side = Vector3.Cross(cn, up).normalized;
            Vector3 v = _motor.Velocity;
            // Distance climbed counts vertical motion in full and sideways motion at 60%, and
            // drives the hand swaps.
            _apeClimbed += Mathf.Abs(Vector3.Dot(v, up)) * dt
                         + Mathf.Abs(Vector3.Dot(v, side)) * dt * 0.6f;
            float pitch = ShrinkFor * ape;
            Vector3 ck = cp + up * (0.58f * ape);
            // The stored hold at zero marks "no holds yet", and holds more than 2·ape from the
            // contact are stale; both cases reseed two staggered holds above the contact.
            if ((_apeHold[0] == Vector3.zero) || (_apeHold[0] - cp).sqrMagnitude > ape * ape * 4f) {
                _apeHold[0] = ck - side * (0.16f * ape);
                _apeHold[1] = ck + side * (0.16f * ape) + up * (0.14f * ape);
                _apeClimbed = 0f;
                _apeReachT = 1f;
            }
            // Each `pitch` of climbing swaps the reaching hand and places it `HeaveUp`·ape above
            // the contact. Subtracting `pitch` keeps any overshoot for the next swap.
            if (_apeClimbed >= pitch) {
                _apeClimbed -= pitch;
                _apeHand ^= 1;
                _apeReachFrom = _apeHold[_apeHand];
                _apeHold[_apeHand] = ck + side * ((_apeHand == 0 ? -1f : 1f) * 0.16f * ape)
                                        + up * (HeaveUp * ape);
                _apeReachT = 0f;
            }
            bool reaching = _apeReachT < 1f;
            if (reaching) {
                // A reach takes 0.22·ApeT / ApeClimbQuick seconds; when it ends, the plant effects
                // fire once at the new hold.
                _apeReachT = Mathf.Min(1, _apeReachT + dt * ApeClimbQuick / (0.22f * ApeT));
                if (_apeReachT >= 1f) {
                    Planted(_apeHold[_apeHand], cn);
                    reaching = false;
                }
            }
            // The moving fist arcs out from the wall, up to 0.10·ape at mid-reach.
            Vector3 spread = Vector3.Lerp(_apeReachFrom, _apeHold[_apeHand], Smooth(_apeReachT))
                             + cn * (Mathf.Sin(_apeReachT * Mathf.PI) * 0.10f * ape);
            ap.Fists(reaching && _apeHand == 0 ? (Vector3?)spread : null,
                     reaching && _apeHand == 1 ? (Vector3?)spread : null);
            float o = Mathf.Sin(_apeReachT * Mathf.PI);
            ap.Open(_apeHand == 0 ? o : 0f, _apeHand == 1 ? o : 0f);
            // During a reach, the moving hand has no anchor and the body hangs from the other hand
            // with zero share; once planted, the body hangs from the last-moved hand with full
            // share.
            ap.Held(feet, reaching && _apeHand == 0 ? null : (Vector3?)_apeHold[0],
                          reaching && _apeHand == 1 ? null : (Vector3?)_apeHold[1], cn, cn,
                    reaching ? 1 - _apeHand : _apeHand, reaching ? 0f : 1f, v, cn, 0f, dt);
            return true;
        }
        // Leaving every pose branch clears the hold sentinel, so the next climb reseeds its holds.
        _apeHold[0] = Vector3.zero;
        return false;
    }
    void ApeLegContacts(SwingPrimate pm, Vector3 faceN) {
        if (pm == null) return;
        // The leg-world query is built once and cached. It returns a normal and a depth, keeping
        // the deeper of the body-world result and an environment linecast from `a` to `b`. Small
        // pass-through colliders and colliders with a rigidbody are ignored.
        if (_apeLegWorldFn == null)
            _apeLegWorldFn = delegate(Vector3 a, Vector3 b, float r) {
                SwingBodyWorld.In got = SwingBodyWorld.DeepestIn(_bwNear, a, b, r);
                Vector4 best = new Vector4(got.n.x, got.n.y, got.n.z, got.d);
                if (Physics.Linecast(a, b, out RaycastHit h, EnvMask, QueryTriggerInteraction.Ignore)
                    && !PassesSmall(h.collider) &&
                    h.collider.attachedRigidbody == null) {
                    float d = Vector3.Dot(h.point - b, h.normal) + r;
                    if (d > best.w) best = new Vector4(h.normal.x, h.normal.y, h.normal.z, d);
                }
                return best;
            };
        pm.LegWorld = _bwHave ? _apeLegWorldFn : null;
        // Leg capsule radii are taken from the gore plan only when its radius array is longer than
        // `BN`.
        if (_bwGore != null && _bwGore.plan != null && _bwGore.plan.R != null && _bwGore.plan.R.Length > BN) {
            float[] r = _bwGore.plan.R;
            pm.legCapR[0] = Mathf.Max(r[BSway], 0.85f * r[9]) / U * BwFat;
            pm.legCapR[1] = Mathf.Max(r[BN], 0.85f * r[BSway]) / U * BwFat;
        }
        float thighL = 0.31f * ApeS;
        int env = EnvMask;
        Vector3 outN = FlatV(faceN);
        // A face normal counts as a wall only if its flattened length exceeds 0.5; Vector3.zero
        // disables the wall probes.
        bool wall = outN.sqrMagnitude > 0.25f;
        if (wall) outN.Normalize();
        for (int i = 0; i < 2; i++) {
            Vector3 hip = pm.HipPos(i);
            pm.heldLegWallN[i] = Vector3.zero;
            pm.heldLegFloor[i] = float.NaN;
            if (wall) {
                float best = float.NegativeInfinity;
                for (int j = 0; j < 2; j++) {
                    // Two probes, one at the hip and one 0.6 thigh lengths lower, start 0.6 thigh
                    // lengths outside the face and cast inward. They accept near-vertical hits
                    // (|normal.y| ≤ 0.5) and keep the one farthest out along the face normal.
                    if (Physics.Raycast(hip - Vector3.up * (j * 0.6f * thighL) + outN * (0.6f * thighL),
                            -outN, out RaycastHit h, 2.6f * thighL, env, QueryTriggerInteraction.Ignore)
                        && Mathf.Abs(h.normal.y) <= 0.5f) {
                        float d = Vector3.Dot(h.point - hip, outN);
                        if (d > best) { best = d; pm.heldLegWallP[i] = h.point;
                            pm.heldLegWallN[i] = FlatV(h.normal).normalized; }
                    }
                }
            }
            // The floor under each hip counts only if it is fairly flat (normal.y > 0.6) within
            // 1.7 thigh lengths; otherwise it stays NaN.
            if (Physics.Raycast(hip + Vector3.up * (0.2f * thighL), Vector3.down, out RaycastHit fh,
                    1.7f * thighL, env, QueryTriggerInteraction.Ignore)
                && fh.normal.y > 0.6f) pm.heldLegFloor[i] = fh.point.y;
        }
    }
    float ApeLegsPump() {
        if (!_apeRopeOn) return 0f;
        // Pump is the current pump distance as a fraction of `ApePumpK2`·`ApeHangLen`, with that
        // scale held to at least 0.05, clamped to 0–1 and 0 without a rope.
        float max = Mathf.Max(0.05f, ApePumpK2 * ApeHangLen);
        return Mathf.Clamp01(_apePumpDL / max);
    }
    void Planted(Vector3 at, Vector3 n) {
        // Breakables are hit a body-thickness out from the hold, facing into the surface, before
        // dust and the landing impact play.
        float yaw = YawOf(-n);
        SwingWindowBreak.BreakInFront(at + n * BwFat, yaw, 2.2f, EnvMask);
        SwingApartmentGlass.BreakInFront(at + n * BwFat, yaw, 2.2f, 1.5f);
        SwingBreakable.BreakInFront(at + n * BwFat, yaw, 2.2f, 1.5f);
        SwingElephantFx.Dust(at, n, 160f, 0.1f, false);
        SwingBodyImpacts.Landing(at, ApeKg * 0.06f, 3f, false);
    }
    void ApeFixed(float dt) {
        WallLeapFixed(dt);
        // Wall-leap physics runs for every form; the climb and hand physics run only for the APE
        // form with a body present.
        if (_form != null && _form.name == "APE" && _body != null) { ApeClimbFixed(dt); ApeHandsFixed(dt); }
    }
    /// <summary>
    /// Haul progress from 0 to 1 over `_apeTopFor` (at least 0.1 s); with no haul running it reads
    /// 1, so haul branches treat it as finished.
    /// </summary>
    float ApeTopU(float now) => _apeTopAt < 0f ? 1f :
        Mathf.Clamp01((now - _apeTopAt) / Mathf.Max(0.1f, _apeTopFor));
    /// <summary>
    /// Finds the roof height above a wall contact by casting down from `reach` above a point 0.6
    /// behind the face. The hit must be fairly flat and no more than 0.5 below the contact;
    /// otherwise the result is NaN.
    /// </summary>
    float ApeFaceTop(Vector3 c, Vector3 n) {
        float R = ApeS, reach = 1.4f * ApeArm + 0.6f * R;
        if (Physics.Raycast(c - n * 0.6f + Vector3.up * reach, Vector3.down, out RaycastHit h,
                reach + 0.5f, EnvMask, QueryTriggerInteraction.Ignore)
            && h.normal.y > 0.6f && h.point.y > c.y - 0.5f)
            return h.point.y;
        return float.NaN;
    }
}
}
