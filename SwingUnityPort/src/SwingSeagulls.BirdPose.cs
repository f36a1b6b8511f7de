/*
 * Runs seagull behaviour and animation for the flocks this class holds. Idle rolls weighted idle
 * acts for a perched or floating bird and sets body bob and head targets. Pose blends those with
 * the flight state into the root, head and wing transforms, and Legs then runs the walk cycle.
 * Wander and SnapToRail pick the new slot that the walking act heads for. Bed drives the ambient
 * loop, and LateUpdate rebuilds the flat _all/_allOf lists that every flock-interface index refers
 * to.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // Seagulls of the waterfront: idle acts, wandering, the per-frame pose of body, wings and legs, the
    // ambient flock loop, and the flock interface through which birds are shoved and hit.
    public sealed partial class SwingSeagulls : MonoBehaviour, SwingAnimals.IFlock, SwingAnimals.IFlockDrawn, SwingAnimals.IFlockApart
    {
        /// <summary>
        /// Acts are 0 glance about, 1 head down, 2 body turn, 3 walk, 4 wing spread and 5
        /// hop-and-call. The roll below never picks 5, so that act only runs when it is set
        /// elsewhere. The bob, roll and head targets computed here are eased into b.pitch, b.roll
        /// and the head angles at the end.
        /// </summary>
        void Idle(Bird b, Flock f, float dt) {
            b.actT += dt;
            bool water = b.floating;
            bool deck = !water && (f.site == Site.Promenade || f.site == Site.Pier);
            if (b.actT >= b.actLen) {
                b.actT = 0f; b.called = false;
                float r = Random.value;
                // Floating weights are 50/20/12/15/3 percent for acts 0 to 4. For example, r = .75
                // fails .50 and .70 but passes .82, so the act is 2.
                if (water) b.act = r < .50f ? 0 : r < .70f ? 1 : r < .82f ? 2 : r < .97f ? 3 : 4;
                else if (deck) b.act = r < .36f ? 0 : r < .56f ? 1 : r < .67f ? 2 : r < .94f ? 3 : 4;
                else b.act = r < .55f ? 0 : r < .77f ? 1 : r < .90f ? 2 : r < .94f ? 3 : 4;
                // Each act has its own duration range, for example 2 to 6 s for glancing and 1 to
                // 1.6 s for a turn.
                b.actLen = b.act == 0 ? Random.Range(2f, 6f) : b.act == 1 ? Random.Range(1.2f, 3.5f) : b.act == 2 ? Random.Range(1f, 1.6f) : b.act == 3 ? Random.Range(1.2f, 3f) : Random.Range(1f, 1.5f);
                // The turn target is relative to the current yaw, up to 110 degrees either way.
                if (b.act == 2) b.turnTo = b.yaw + Random.Range(-110f, 110f);
                // If Wander refuses every check for a new slot, the bird glances for 1 to 3 s
                // instead of walking.
                if (b.act == 3 && !Wander(b, f, water)) { b.act = 0; b.actLen = Random.Range(1f, 3f); }
                // The peck sound needs a deck site, the flock-wide peckAt cooldown to have passed,
                // the viewer within 8 units (64 squared) and a pass from Heard. Because the
                // cooldown is shared, pecking birds of one flock are spaced 1.2 to 2.8 s apart.
                if (b.act == 1 && deck && Time.time >= f.peckAt && (b.pos - _eye).sqrMagnitude < 64f && Heard(b.pos, 8f, 4f)) {
                    f.peckAt = Time.time + Random.Range(1.2f, 2.8f);
                    SwingSfx.Animal("gull_peck", b.pos, Random.Range(0.6f, 0.95f), 2f, 1f, -1f);
                }
            }
            // life scales the bob speed and seed shifts its phase, so birds do not bob in step.
            float bob = Mathf.Sin((Time.time * b.life + b.seed) * 1.3f) * 1.2f;
            float roll = 0f, yaw = 0f, pitch = 0f;
            switch (b.act) {
                case 0:
                    // A new head target is drawn every 0.8 to 3.2 s. 60 percent of glances stay
                    // within 35 degrees and the rest reach 80.
                    if (Time.time >= b.headNext) { b.headNext = Time.time + Random.Range(0.8f, 3.2f); b.headYawTo = Random.value < 0.6f ? Random.Range(-35f, 35f) : Random.Range(-80f, 80f); b.headPitchTo = Random.Range(-10f, 8f); }
                    yaw = b.headYawTo; pitch = b.headPitchTo;
                    break;
                case 1:
                    // On deck, w is the positive half of a sine; with life = 1 each dip lasts 0.8
                    // s and the next starts 1.6 s after. Off deck, the parity of seed picks which
                    // side the head turns back 115 degrees.
                    if (deck) { float w = Mathf.Max(0f, Mathf.Sin(b.actT * b.life / 0.8f * Mathf.PI)); bob += ScareFast * w; pitch = 40f * w; }
                    else { yaw = (Mathf.Repeat(b.seed, 2f) < 1f ? 1f : -1f) * 115f; pitch = 32f + Mathf.Sin(b.actT * 7f * b.life + b.seed) * 9f; bob += 5f; }
                    break;
                case 2:
                    // The body eases toward turnTo while the head leads by the remaining angle,
                    // clamped to 50 degrees.
                    b.yaw = Mathf.SmoothDampAngle(b.yaw, b.turnTo, ref b.yawV, 0.32f, RaftMax, dt);
                    yaw = Mathf.Clamp(Mathf.DeltaAngle(b.yaw, b.turnTo), -50f, 50f);
                    break;
                case 3: {
                    // The direction is flattened to the ground plane; height is handled separately
                    // on land.
                    Vector3 tgt = Seat(b), to = tgt - b.pos; to.y = 0f; float dist = to.magnitude;
                    float cap = water ? .28f : .5f;
                    // Speed eases at 2.5 per second toward min(cap, dist*5), so the bird slows
                    // near the seat. For example, at dist .04 the target speed is .2.
                    b.walkV = Mathf.MoveTowards(b.walkV, dist > .02f ? Mathf.Min(cap, dist * 5f) : 0f, 2.5f * dt);
                    if (dist > 1e-4f) {
                        // On a rail the body keeps its yaw, so the bird sidesteps along the rail.
                        if (f.site != Site.Rail) b.yaw = Mathf.SmoothDampAngle(b.yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, ref b.yawV, .18f, RaftMax, dt);
                        // The step is capped at the remaining distance, so the bird never
                        // overshoots.
                        float step = Mathf.Min(dist, b.walkV * dt);
                        b.pos.x += to.x / dist * step; b.pos.z += to.z / dist * step;
                        // walkDir is the walk direction in the bird's own frame; Legs uses it to
                        // split the leg swing into pitch and roll.
                        b.walkDir = Quaternion.Euler(0f, -b.yaw, 0f) * (to / dist);
                        if (!water) {
                            // The walk phase gains one per stride length covered; it only advances
                            // on land.
                            b.walk += step / GullStride(b);
                            b.pos.y = Mathf.Lerp(b.pos.y, tgt.y, 1f - Mathf.Exp(-dt * 12f));
                            // The sway reaches full size once walkV is .2.
                            roll = Mathf.Sin(b.walk * Mathf.PI * 2f) * 3.5f * Mathf.Clamp01(b.walkV / .2f);
                        }
                    }
                    pitch = 4f;
                    break;
                }
                case 4:
                    // Spread rises and falls as a half sine over the act: 0 at the ends and 1 at
                    // the midpoint.
                    b.spread = Mathf.Sin(Mathf.Clamp01(b.actT / b.actLen) * Mathf.PI);
                    pitch = -12f;
                    break;
                case 5:
                    // For the first .35 s the body rises to a bob of 26 with the head up at 45.
                    // The call then plays once, and over .25 s bob drops to -8 and the head to
                    // -60.
                    if (b.actT < .35f) { bob += 26f * (b.actT / .35f); pitch = 45f; }
                    else {
                        if (!b.called) { b.called = true; if (Heard(b.pos, 60f, 18f)) SwingSfx.GullCall(b.pos); }
                        float u = Mathf.Clamp01((b.actT - .35f) / .25f);
                        bob += Mathf.Lerp(26f, -8f, u); pitch = Mathf.Lerp(45f, -60f, u);
                    }
                    break;
            }
            // Outside their own acts, spread and walk speed decay, so an interrupted act does not
            // leave the wings open.
            if (b.act != 4) b.spread = Mathf.MoveTowards(b.spread, 0f, dt * 2f);
            if (b.act != 3) b.walkV = Mathf.MoveTowards(b.walkV, 0f, 2.5f * dt);
            // 1 - exp(-dt*k) makes the easing independent of frame rate. At dt = 1/60 and k = 5 it
            // closes about 8 percent of the gap per frame.
            b.pitch = Mathf.LerpAngle(b.pitch, bob, 1f - Mathf.Exp(-dt * 5f));
            b.roll = Mathf.Lerp(b.roll, roll, 1f - Mathf.Exp(-dt * 6f));
            b.headYaw = Mathf.LerpAngle(b.headYaw, yaw, 1f - Mathf.Exp(-dt * 5f));
            b.headPitch = Mathf.LerpAngle(b.headPitch, pitch, 1f - Mathf.Exp(-dt * 6f));
        }

        // Picks a new slot near the current one; refuses ground without footing, land for a floater,
        // a spot off the pier deck, and a spot too close to a flockmate.
        bool Wander(Bird b, Flock f, bool water) {
            Vector3 d;
            float minD;
            if (f.site == Site.Rail) {
                // On a rail, the line from f.a to f.b gives the direction; a line under .1 long is
                // refused.
                Vector3 t = f.b - f.a; t.y = 0f;
                if (t.sqrMagnitude < .01f) return false;
                // The slot shifts up to .45 along the rail and is then snapped back onto it, using
                // f.coast as the index hint.
                d = SnapToRail(b.slot + t.normalized * Random.Range(-.45f, .45f), f.coast);
                minD = water ? 1.2f : .558f;
            }
            else {
                // The new slot lies within 70 degrees of the current facing, .4 to 1.4 away (1.2
                // on water).
                float ang = (b.yaw + Random.Range(-70f, 70f)) * Mathf.Deg2Rad;
                d = b.slot + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * Random.Range(.4f, water ? 1.2f : 1.4f);
                if (water || f.site == Site.Promenade) {
                    Vector3 rr = d - f.patch; rr.y = 0f;
                    // The slot is pulled back inside the patch radius plus 2 on water or plus 1 on
                    // land. For example, with patchR 3 a land slot 5 out is clamped to 4.
                    float lim = f.patchR + (water ? 2f : 1f);
                    if (rr.magnitude > lim) d = f.patch + rr.normalized * lim;
                    d.y = b.slot.y;
                    if (!water && !Ground(d, out _)) return false;
                    // Water coordinates are multiplied by U before the land test.
                    if (water && SwingOcean.IsLand(d.x * U, d.z * U)) return false;
                    minD = water ? 1.2f : .72f;
                }
                else if (f.site == Site.Pier && f.pier >= 0 && f.pier < SwingWaterfront.Piers.Count) {
                    if (!OnDeck(SwingWaterfront.Piers[f.pier], d, -.4f)) return false;
                    d.y = b.slot.y; minD = .72f;
                }
                else return false;
            }
            // Both the slots and the current positions of the others are checked, so a bird still
            // walking keeps its space.
            for (int i = 0; i < f.birds.Count; i++) {
                var o = f.birds[i];
                if (o != b && (FlatSq(o.slot - d) < minD * minD || FlatSq(o.pos - d) < minD * minD)) return false;
            }
            b.slot = d; return true;
        }

        // On the polyline: project onto the nearest segment within six of the hint index.
        Vector3 SnapToRail(Vector3 p, int i0) {
            var q = new Vector2(p.x, p.z); var best = q; float bestD = float.MaxValue;
            for (int k = -6; k <= 6; k++) {
                // The double modulo wraps negative indices. With _n = 10, i0 = 2 and k = -6 this
                // gives 6. The last segment closes the loop back to _rail[0].
                int i = ((i0 + k) % _n + _n) % _n;
                var a = _rail[i]; var ab = _rail[(i + 1) % _n] - a;
                // t is clamped to the segment ends, and the Max guard avoids dividing by zero on a
                // zero-length segment.
                float t = Mathf.Clamp01(Vector2.Dot(q - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
                var pt = a + ab * t; float dd = (q - pt).sqrMagnitude;
                if (dd < bestD) { bestD = dd; best = pt; }
            }
            return V3(best, _railTop);
        }

        // One body's every part, once per frame.
        // fold 0 is the open (flight) wing, 1 the folded one; sitW eases the wing into its resting pose;
        // kiteW blends in the soaring pose.
        void Pose(Bird b, Flock f, float dt, bool close) {
            Species s = _sp[b.sp];
            bool flying = b.airborne && !b.landed;
            // The fold target is 0 in flight and 1 - GapRail*spread at rest, so a spread act opens
            // the wings. Damping is faster in flight (.08 s) than when folding (.2 s).
            b.fold = Mathf.Clamp01(Mathf.SmoothDamp(b.fold, flying ? 0f : 1f - GapRail * b.spread, ref b.foldV, flying ? .08f : .2f, float.PositiveInfinity, dt));
            b.sitW = Mathf.Clamp01(Mathf.SmoothDamp(b.sitW, flying ? 0f : 1f, ref b.sitWV, flying ? .05f : .12f, float.PositiveInfinity, dt));
            b.kiteW = Mathf.Clamp01(Mathf.SmoothDamp(b.kiteW, flying && b.kite ? 1f : 0f, ref b.kiteWV, .3f, float.PositiveInfinity, dt));
            // ph is a per-bird phase; every glide parameter below blends from the plain glide to
            // the soaring pose by kw.
            float ph = Time.time * b.life + b.seed * 7f, kw = b.kiteW;
            float yawOf = Mathf.Lerp(5f + 1.5f * Mathf.Sin(ph * .8f), 9f + 3f * Mathf.Sin(ph * 2.1f), kw);
            float elbow = Mathf.Lerp(-15f + 2f * Mathf.Sin(ph * .6f + 2f), -22f + 4f * Mathf.Sin(ph * 1.6f + 1f), kw);
            float rx = Mathf.Lerp(-7f, -3f, kw);
            float shy = Mathf.Lerp(17f + 2f * Mathf.Sin(ph * .7f), 27f + 4f * Mathf.Sin(ph * 1.3f), kw);
            float hz = Mathf.Lerp(b.bank * .12f, 5f * Mathf.Sin(ph * 1.9f + .7f), kw);
            // Wings beat only while running, flaring above .05 or while flapFor is positive;
            // otherwise wb stays in the glide.
            bool beating = flying && (b.run > 0f || b.flare > .05f || b.flapFor > 0f);
            float wingRate, wingAmp, push;
            if (b.run > 0f) { wingRate = 4.4f; wingAmp = 52f; push = 12f; }
            else if (b.flare > .05f) { wingRate = 3.8f; wingAmp = 44f; push = 16f + 10f * b.flare; }
            else { bool climb = b.vel.y > 1f; wingRate = s.beat * (climb ? 1.12f : 1f); wingAmp = climb ? 44f : 33f; push = 6f; }
            b.wb.Step(dt, beating, wingRate * b.rateK, wingAmp * b.ampK, push, yawOf, .12f);
            float beat = b.wb.beat, bend = b.wb.bend, spanLift = b.wb.lift;
            // The glide angles blend into the stroke angles by beat, and rollOff fades as beating
            // takes over.
            float rolling = Mathf.Lerp(elbow, -10f + .5f * b.wb.amp * b.wb.Elev(.14f), beat);
            float pitching = Mathf.Lerp(rx, -6f + 7f * bend - SpawnMin * b.flare, beat);
            float handing = Mathf.Lerp(shy, 16f + 26f * bend - 10f * b.flare, beat);
            float elbowScale = Mathf.Lerp(1f, 1f - .1f * bend, beat);
            float rollOff = hz * (1f - beat);
            float sit = b.sitW;
            // sitW then pulls every wing value toward the resting pose, independent of fold.
            spanLift = Mathf.Lerp(spanLift, 36f, sit);
            rolling = Mathf.Lerp(rolling, SpawnMin, sit);
            pitching = Mathf.Lerp(pitching, -4f, sit);
            handing = Mathf.Lerp(handing, 24f, sit);
            elbowScale = Mathf.Lerp(elbowScale, 1f, sit);
            rollOff *= 1f - sit;
            b.wl = spanLift; b.wh = rolling;

            if (flying) {
                if (b.kite) {
                    float k = 1f - Mathf.Exp(-dt * 3f);
                    b.yaw = Mathf.LerpAngle(b.yaw, WindYaw() + 7f * Mathf.Sin(ph * .45f), k);
                    b.pitch = Mathf.LerpAngle(b.pitch, -8f + 3f * Mathf.Sin(ph * .9f), 1f - Mathf.Exp(-dt * 4f));
                    b.roll = Mathf.Lerp(b.roll, 6f * Mathf.Sin(ph * 1.7f) - rollOff * .6f, 1f - Mathf.Exp(-dt * 5f));
                } else if (b.run > 0f) {
                    b.yaw = Mathf.LerpAngle(b.yaw, Mathf.Atan2(b.runDir.x, b.runDir.z) * Mathf.Rad2Deg, 1f - Mathf.Exp(-dt * 8f));
                    b.pitch = Mathf.LerpAngle(b.pitch, -16f, 1f - Mathf.Exp(-dt * 6f));
                    b.roll = Mathf.Lerp(b.roll, 0f, 1f - Mathf.Exp(-dt * 8f));
                } else if (b.vel.sqrMagnitude > .01f) {
                    var v = b.vel;
                    b.yaw = Mathf.LerpAngle(b.yaw, Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg, 1f - Mathf.Exp(-dt * 6f));
                    float pitchAtt = -Mathf.Atan2(v.y, new Vector2(v.x, v.z).magnitude) * Mathf.Rad2Deg * .6f - 32f * b.flare;
                    b.pitch = Mathf.LerpAngle(b.pitch, pitchAtt, 1f - Mathf.Exp(-dt * 5f));
                    b.roll = Mathf.Lerp(b.roll, -b.bank, 1f - Mathf.Exp(-dt * 8f));
                }
                b.headYaw = Mathf.LerpAngle(b.headYaw, 0f, 1f - Mathf.Exp(-dt * 4f));
                b.headPitch = Mathf.LerpAngle(b.headPitch, -b.pitch * .4f, 1f - Mathf.Exp(-dt * 4f));
                // Dip, its velocity and walk speed are zeroed in flight, so a landing starts from
                // rest.
                b.dip = 0f; b.dipV = 0f; b.walkV = 0f;
            }
            else {
                // Flare decays at 4 per second once down.
                b.flare = Mathf.Max(0f, b.flare - dt * 4f);
                if (b.settle) {
                    Vector3 at = Seat(b);
                    b.pos = Vector3.Lerp(b.pos, at, 1f - Mathf.Exp(-dt * 12f));
                    // Settling ends within 1e-3 of the seat, or at once if the walking act has
                    // taken over the position.
                    if ((b.pos - at).sqrMagnitude < 1e-6f || b.act == 3) b.settle = false;
                }
                if (!b.floating) {
                    // A spring with stiffness 400 and damping 28 gives a damping ratio of
                    // 28/(2*20) = .7, so a landing dip settles with a small overshoot. It is
                    // clamped to a range scaled by s.k.
                    b.dipV += (-400f * b.dip - 28f * b.dipV) * dt;
                    b.dip = Mathf.Clamp(b.dip + b.dipV * dt, -.008f * s.k, .03f * s.k);
                }
                else { b.dip = 0f; b.dipV = 0f; }
            }

            float pitch = b.pitch, roll = b.roll;
            if (!flying && b.floating) {
                float wl = Water(b.pos.x, b.pos.z);
                // A floating bird rides at the water level plus its float height scaled by size.
                b.pos.y = wl + s.floatH * b.size;
                pitch += 3f;                                         // breast clear of the surface
                if (close) {
                    float rest = wl - SeaY;
                    // Only close birds sample the swell .4 ahead in x and z. The slope is rotated
                    // into the bird's forward and sideways axes: forward slope tilts pitch,
                    // sideways slope tilts roll.
                    float gx = (SwingOcean.HeightAt(b.pos.x + .4f, b.pos.z) - rest) / .4f;
                    float gz = (SwingOcean.HeightAt(b.pos.x, b.pos.z + .4f) - rest) / .4f;
                    float rad = b.yaw * Mathf.Deg2Rad, ns = Mathf.Sin(rad), nc = Mathf.Cos(rad);
                    float gF = gx * ns + gz * nc, gR = gx * nc - gz * ns;
                    pitch -= Mathf.Atan(gF) * Mathf.Rad2Deg;
                    roll += Mathf.Atan(gR) * Mathf.Rad2Deg;
                }
            }
            // The dip lowers the whole body, scaled by size.
            b.root.SetPositionAndRotation(b.pos - Vector3.up * (b.dip * b.size),
                Quaternion.Euler(pitch, b.yaw, roll));
            // The head counter-rolls 85 percent of the body roll in flight and 60 percent at rest,
            // so it stays closer to level.
            b.head.localRotation = Quaternion.Euler(0f, 0f, -roll * (flying ? .85f : .6f)) *
                Quaternion.Euler(b.headPitch, b.headYaw, 0f);

            // The wings: fold blends each angle and scale from the stroke pose to the folded one.
            float fold = b.fold;
            // At fold 1 each wing value reaches its folded constant, for example a hand angle of
            // 97 and an arm scale of .28.
            float shzR = Mathf.Lerp(pitching, 96f, fold);
            float shxR = Mathf.Lerp(spanLift, -10f, fold);
            float bendR = 25f * fold;
            float handR = Mathf.Lerp(handing, 97f, fold);
            float armLenR = Mathf.Lerp(spanLift + rolling, 2f, fold);
            float armScaleR = Mathf.Lerp(elbowScale, .28f, fold);
            float zScaleR = Mathf.Lerp(1f, s.tipFold, fold);
            float stroke = Mathf.Lerp(1f, .38f, fold);
            rollOff *= 1f - fold;
            var armRot = Quaternion.Euler(bendR, shzR, shxR + rollOff);
            b.armR.localRotation = armRot;
            b.armR.localScale = new Vector3(armScaleR, 1f, stroke);
            // The hand sits at the end of the scaled arm, so shortening the arm pulls the hand in
            // toward the shoulder.
            b.handR.localPosition = s.shoulder + armRot * new Vector3(s.arm * armScaleR, 0f, 0f);
            b.handR.localRotation = Quaternion.Euler(bendR, handR, armLenR + rollOff);
            b.handR.localScale = new Vector3(zScaleR, 1f, stroke);
            // The left side mirrors the right by negating the shoulder x and the y and z angles.
            // rollOff keeps its sign on both sides, so it tilts both wings the same way.
            var shL = new Vector3(-s.shoulder.x, s.shoulder.y, s.shoulder.z);
            var armLotl = Quaternion.Euler(bendR, -shzR, -(shxR - rollOff));
            b.armL.localRotation = armLotl; b.armL.localScale = new Vector3(armScaleR, 1f, stroke);
            b.handL.localPosition = shL + armLotl * new Vector3(-s.arm * armScaleR, 0f, 0f);
            b.handL.localRotation = Quaternion.Euler(bendR, -handR, -(armLenR - rollOff));
            b.handL.localScale = new Vector3(zScaleR, 1f, stroke);

            // Feather motion runs only when Fine passes, and its amount scales with how far the
            // wing is open.
            if (Fine(b, s)) {
                float open = 1f - fold;
                float flow = flying ? b.vel.magnitude : 0f;
                b.featherMotion.Step(dt, b.wb.push * open, b.wb.flex, open, .47f * s.k * b.size, flow, b.flare, 0f);
                b.featherMotion.Send(b.parts[2], b.parts[4], b.parts[3], b.parts[5]);
            }
            Legs(b, s, flying, dt);
        }

        // The legs: picks the body mesh and leg visibility from how far the legs are lowered and how
        // fast the bird walks, then steps the two hips through the walk cycle.
        void Legs(Bird b, Species s, bool flying, float dt) {
            // tucked is true on land when not flying, or in a dry flare above .35; legW then eases
            // toward 1.
            bool tucked = !b.floating && (!flying || (b.flare > .35f && !b.wet));
            b.legW = Mathf.Clamp01(Mathf.SmoothDamp(b.legW, tucked ? 1f : 0f, ref b.legWV, tucked ? .09f : .14f, float.PositiveInfinity, dt));
            float sw = flying || b.floating ? 0f : Mathf.Clamp01(b.walkV / .2f);
            // Gait 2 is legs hidden with no walk, 0 is fully down, not walking and with no dip
            // left, and 1 is anything between. For example, a still bird with legW 1 and dip 0 is
            // gait 0 and shows the stand mesh with the leg parts off.
            int gait = b.legW < .01f && sw <= 0f ? 2 : b.legW >= .999f && sw <= 1e-3f && Mathf.Abs(b.dip) <= 5e-4f ? 0 : 1;
            // Meshes and renderers are only touched when the gait changes.
            if (gait != b.legsAs) {
                b.legsAs = gait;
                b.body.sharedMesh = gait == 0 ? s.stand : s.tucked;
                bool show = gait == 1;
                if (b.parts.Length > 7) {
                    if (b.parts[6]) ((Renderer)b.parts[6]).enabled = show;
                    if (b.parts[7]) ((Renderer)b.parts[7]).enabled = show;
                }
            }
            // Only gait 1 animates the hips; the other gaits rely on the mesh alone.
            if (gait != 1 || !b.legR) return;
            float leg = s.leg, stride = GullStride(b) / b.size * .6f * .5f;
            float asYaw = 95f * (1f - b.legW);
            float opn = Mathf.Lerp(.35f, 1f, b.legW);
            // A positive dip shortens the legs, clamped to between .5 and 1.12 of their length.
            float dipK = leg > 1e-4f ? Mathf.Clamp(1f - b.dip / leg, .5f, 1.12f) : 1f;
            for (int bi = 0; bi < 2; bi++) {
                // The two legs run half a cycle apart.
                float ph = b.walk + bi * .5f; ph -= Mathf.Floor(ph);
                float fwd, lift;
                // For the first 60 percent of the cycle the foot slides from +stride to -stride on
                // the ground; for the rest it swings back with smoothstep and a sine lift. At ph
                // .3 the foot is under the hip.
                if (ph < .6f) { fwd = stride * (1f - 2f * ph / .6f); lift = 0f; }
                else { float u = (ph - .6f) / .4f; fwd = -stride + 2f * stride * (u * u * (3f - 2f * u)); lift = .022f * s.k * Mathf.Sin(u * Mathf.PI); }
                fwd *= sw; lift *= sw;
                // The foot offset along walkDir, over the leg length, gives the hip's pitch and
                // roll.
                float xA = Mathf.Atan2(fwd * b.walkDir.z, Mathf.Max(.01f, leg)) * Mathf.Rad2Deg;
                float zA = Mathf.Atan2(fwd * b.walkDir.x, Mathf.Max(.01f, leg)) * Mathf.Rad2Deg;
                var hip = bi == 0 ? b.legR : b.legL;
                hip.localRotation = Quaternion.Euler(asYaw - xA, 0f, zA);
                hip.localScale = new Vector3(1f, opn * dipK * (leg > 1e-4f ? Mathf.Clamp01((leg - lift) / leg) : 1f), 1f);
            }
        }

        /// <summary>
        /// Bed reads this value only in the frame it was posted or the next, so a caller must post
        /// every frame to keep it.
        /// </summary>
        public static void GullsAt(float level, Vector3 at, float near = 40f) {
            _otherLevel = level; _otherAt = at; _otherNear = near;
            _otherFrame = Time.frameCount;
        }

        // The ambient gull loop: its level follows the nearest flock and the birds around it; a louder
        // source reported through GullsAt this frame or the last takes over.
        void Bed(float dt) {
            float best = float.MaxValue; Vector3 at = _bedAt; int nearby = 0;
            for (int i = 0; i < _flocks.Count; i++) {
                var f = _flocks[i]; float d = (f.c - _eye).magnitude;
                if (d < best) { best = d; at = f.c; }
                if (d < 70f) nearby += f.birds.Count;
            }
            // Volume is 1 at 15 units, .5 at 87.5 and 0 from 160 on. It is scaled from .45 to 1 by
            // the bird count within 70 units, reaching full at 25 birds.
            float want = best < 160f ? Mathf.Clamp01(1f - (best - 15f) / 145f) *
                Mathf.Lerp(.45f, 1f, Mathf.Clamp01(nearby / 25f)) : 0f;
            // The level fades at .4 per second.
            _bed = Mathf.MoveTowards(_bed, want, dt * .4f);
            // The first call snaps the position; later calls glide toward it.
            if (!_bedHas) { _bedAt = at; _bedHas = true; }
            else _bedAt = Vector3.Lerp(_bedAt, at, 1f - Mathf.Exp(-dt * .8f));
            float l = _bed; var p = ScareFast;
            var q = _bedAt;
            if (Time.frameCount - _otherFrame <= 1 && _otherLevel > l) { l = _otherLevel; q = _otherAt; p = _otherNear; }
            // Sending continues while the level or the last sent level is above 1e-3. This sends
            // one final near-silent level after fading out.
            if (l > 1e-3f || _bedSent > 1e-3f) { SwingSfx.SeaLoop("seagulls", l, q, p, 1f); _bedSent = l; }
        }

        // One body plan per species, built once and shared.
        SwingBodyPlan PlanOf(int sp) {
            // A change in species count reallocates the cache, dropping plans already built.
            if (_plans == null || _plans.Length != _sp.Length) _plans = new SwingBodyPlan[_sp.Length];
            if (_plans[sp] == null) {
                var s = _sp[sp];
                _plans[sp] = SwingBodyPlan.Bird("gull (" + s.name + ")", .47f * s.k, 1.2f * s.span, .5f * s.k * s.k * s.k, 1);
            }
            return _plans[sp];
        }

        /// <summary>
        /// Speckled species use their back colour; others blend 30 percent from white toward it.
        /// </summary>
        static Color Plumage(Species s) => s.speckled ? s.back : Color.Lerp(s.white, s.back, .3f);

        void LateUpdate() {
            // The loop runs backward, which keeps indices valid if Rejoin removes entries. A body
            // rejoins once it is knocked, older than 6 s and not asleep.
            for (int i = _fallen.Count - 1; i >= 0; i--)
                if (_fallen[i].body != null && _fallen[i].body.Knocked && Time.time - _fallen[i].made > 6f && !SwingSedation.Asleep(_fallen[i].body))
                    Rejoin(_fallen[i]);
            _all.Clear(); _allOf.Clear();
            // _all and _allOf stay parallel: entry i of _allOf is the flock of bird i.
            for (int fi = 0; fi < _flocks.Count; fi++) { var f = _flocks[fi]; for (int bi = 0; bi < f.birds.Count; bi++) { _all.Add(f.birds[bi]); _allOf.Add(f); } }
        }

        // IFlock
        int SwingAnimals.IFlock.Count => _all.Count;
        /// <summary>
        /// The unsigned cast rejects negative and too-large indices in one comparison.
        /// </summary>
        bool SwingAnimals.IFlockApart.Grounded(int i) => (uint)i < (uint)_all.Count && !_all[i].taken && (!_all[i].airborne || _all[i].landed);
        void SwingAnimals.IFlockApart.Shove(int i, Vector3 d) { if ((uint)i < (uint)_all.Count) _all[i].pos += new Vector3(d.x, 0f, d.z); }
        bool SwingAnimals.IFlock.Live(int i) => (uint)i < (uint)_all.Count && !_all[i].taken;
        Vector3 SwingAnimals.IFlock.At(int i) => _all[i].pos;
        /// <summary>
        /// A flying bird's radius follows its wingspan (.2*span); on the ground it follows body
        /// size (.13*k). Both are scaled by size.
        /// </summary>
        float SwingAnimals.IFlock.Radius(int i) { var b = _all[i]; var s = _sp[b.sp]; return (b.airborne && !b.landed ? .2f * s.span : .13f * s.k) * b.size; }
        void SwingAnimals.IFlock.Take(int i, SwingAnimals.Hit h) { if ((uint)i < (uint)_all.Count) Take(_all[i], _allOf[i], h); }
        bool SwingAnimals.IFlockDrawn.Drawn(int i, out Transform root, List<SwingInteract.HandDrawn> into) {
            root = (uint)i < (uint)_all.Count && !_all[i].taken && _all[i].root != null && _all[i].root.gameObject.activeInHierarchy ? _all[i].root : null;
            return root != null;
        }

        /// <summary>
        /// This is a linear scan over all flocks; it returns null when no flock holds the bird.
        /// </summary>
        Flock FlockOf(Bird b) { for (int i = 0; i < _flocks.Count; i++) if (_flocks[i].birds.Contains(b)) return _flocks[i]; return null; }

        // A hit: the body goes to the shared fallen pile, or a cheap stand-in when there is no room;
        // either way the flock is spooked.
        void Take(Bird b, Flock f, SwingAnimals.Hit h) {
            // Setting taken early makes a repeat hit on the same bird return here.
            if (b == null || b.taken || _sp == null) return;
            // If the passed flock does not hold the bird, it is looked up.
            if (f == null || !f.birds.Contains(b)) f = FlockOf(b);
            if (f == null) return;
            b.taken = true;
            Species s = _sp[b.sp];
            SwingPigeons.Fallen pile = _fallen;
            // Momentum is passed on only for a bird still in flight.
            Vector3 at = b.pos, lm = b.airborne && !b.landed ? b.vel : Vector3.zero;
            Vector3 dir = SwingPigeons.Fallen.From(h);
            if (h.kind == SwingAnimals.HitKind.Gone || !pile.Room(at)) {
                SwingPigeons.Fallen.Cheap(at, h, PlanOf(b.sp), Plumage(s));
                Lose(b, f);
            } else {
                var fb = Carcass(b);
                b.go.SetActive(false);
                // If Forward refuses, the carcass is dropped and the bird is restored and left in
                // its flock. The flock is still spooked.
                if (!SwingPigeons.Fallen.Forward(fb.body, h, lm)) { _fallen.Drop(fb); b.taken = false; b.go.SetActive(true); Spook(f, dir); return; }
                _fallen.Add(fb);
                Lose(b, f);
            }
            Spook(f, dir);
        }

        void Lose(Bird b, Flock f) {
            f.birds.Remove(b); Release(b);
            // A flock left empty is retired.
            if (f.birds.Count == 0) { int fi = _flocks.IndexOf(f); if (fi >= 0) Retire(fi); }
        }

        // The scare: a settled or floating flock scatters; a soaring one peels off.
        void Spook(Flock f, Vector3 from) {
            // Flocks already retired are ignored; states other than perched, floating or soaring
            // are not disturbed.
            if (!_flocks.Contains(f)) return;
            if (f.state == State.Perched || f.state == State.Float) Scatter(f, from);
            else if (f.state == State.Kite) PeelOff(f, from, true);
        }
    }
}
