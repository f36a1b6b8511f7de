/*
 * Drives the elephant form of the giant: the charge from wind-up to wall crash, the trumpet, hurt
 * and stagger reactions, and the per-physics-step velocity he is allowed. ElBuild moves the state
 * into Charge, and ElCharge runs it until time, a wall (ElCrash) or a gore beat ends it.
 * ElephantStep runs each step; ElLegs can take the step over first and trigger a miss (ElMiss) or
 * a fall (ElGoDown). Otherwise the current _elDo picks the velocity. The states share _elDo,
 * _elFaceYaw/_elSpinNow, _elFaceHold and the _elSet* record of the last velocity set, which ElLegs
 * compares against the next step's incoming velocity.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        /// <summary>
        /// Wind-up before a charge. The trumpet call fires once per wind-up, guarded by _elThrown,
        /// once t passes AimHold times beat 0. Nothing else happens until beat 2.
        /// </summary>
        private void ElBuild(float now, float t, SwingApexGiant.ElephantBody eb,
            SwingElephantRig rig)
        {
            SwingElephantRig.Move gb = SwingElephantRig.Move.Build;
            if (!_elThrown && t >= AimHold * rig.BeatOf(gb, 0))
            {
                _elThrown = true;
                eb.E.Trumpet(true);
            }
            if (t < rig.BeatOf(gb, 2)) return;
            // Holding pounce buys a 3.8 s run instead of 1.6 s. ElCharge can still cut the shorter
            // run off if pounce is let go.
            _elRunTo = now + (_input.GiantPounceHeld ? 3.8f : 1.6f);
            _elTick = now;
            ElTo(SwingApexGiant.ElDo.Charge, now);
            // Any earlier charge contact is closed first, so only one charge hit is ever open.
            DropCharge();
            _elChargeW = Contact(0f, 0f, 3.6f,
                Both(
                    Both(Parts(SwingContact.Strikes.Tusks),
                        Parts(SwingContact.Strikes.Head)),
                    Both(Parts(SwingContact.Strikes.Chest),
                        Parts(SwingContact.Strikes.Forefeet))),
                300f, MegaLine, 180f, true, "his charge",
                null, true);
            if (_elChargeW != null)
            {
                var was = _elChargeW.alive;
                // The contact's own life test is kept and narrowed, so the hit dies as soon as the
                // state leaves Charge, whatever ends it.
                _elChargeW.alive = () => was()
                    && _elDo == SwingApexGiant.ElDo.Charge;
            }
            Vector3 at = _rig.transform.position;
            SwingSfx.Scene("land_heavy", at, 1.2f, 30f, 22000f);
            Shake(0.5f);
            Say("the elephant charges");
        }

        private void ElCharge(float now, float t, SwingApexGiant.ElephantBody eb,
            SwingElephantRig rig, Vector3 fwd)
        {
            float len = _body.Length;
            // Letting go of pounce after 0.9 s ends the run now. Min keeps an earlier end time if
            // one is already set.
            if (!_input.GiantPounceHeld && t > 0.9f)
                _elRunTo = Mathf.Min(_elRunTo, now);
            // Breakables and car glass ahead are broken at most every 0.1 s, not every call.
            if (now >= _elTick)
            {
                _elTick = now + 0.1f;
                SwingBreakable.BreakInFront(_body.Middle, ElYaw(fwd), 0.6f * len, 2f);
                SwingCarGlass.BreakInFront(_body.Middle, ElYaw(fwd), 0.6f * len, 2f);
            }
            Vector3 walk = _motor.Velocity; walk.y = 0f;
            // The wall probe reaches further the faster he goes: with length 4 and flat speed 10
            // it looks 2 + 1.5 = 3.5 ahead. Under 5 m/s no crash can happen.
            if (walk.magnitude > 5f
                && ElWall(fwd, 0.5f * len + 0.15f * walk.magnitude, out RaycastHit wall))
            {
                ElCrash(eb, rig, fwd, wall, now);
                return;
            }
            // After the first 0.25 s, when Took on _elB returns true, the charge becomes gore beat
            // 1 and this call stops there.
            if (t > 0.25f && Took(ref _elB, now))
            {
                ElGoreBeat(1, now, rig);
                return;
            }
            if (now >= _elRunTo)
            {
                ElTo(SwingApexGiant.ElDo.Free, now);
                Say("the charge runs out");
            }
        }

        /// <summary>
        /// Whether walking into this hits a wall: a torso-high ray ahead that meets a steep face, with
        /// both flanks blocked as well, so a post or a corner does not count.
        /// </summary>
        private bool ElWall(Vector3 fwd, float reach, out RaycastHit wall)
        {
            // The ray starts above the body middle by 15% of height, so low kerbs and steps below
            // it are not seen.
            Vector3 pelvis = _body.Middle + Vector3.up * (0.15f * _body.Height);
            Vector3 side = Vector3.Cross(Vector3.up, fwd) * (0.12f * _body.Length);
            int mask = ElMask;
            // A hit whose normal has |y| above 0.5 is a floor, ramp or ceiling rather than a face,
            // and does not count.
            if (!Physics.Raycast(pelvis, fwd, out wall, reach, mask, QueryTriggerInteraction.Ignore)
                || Mathf.Abs(wall.normal.y) > 0.5f)
                return false;
            // The flank rays reach 1 further than the centre ray, so a wall met at a slight angle
            // still blocks both sides.
            return Physics.Raycast(pelvis + side, fwd, reach + 1f, mask, QueryTriggerInteraction.Ignore)
                && Physics.Raycast(pelvis - side, fwd, reach + 1f, mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Charging into a wall: the charge ends at the wall, which breaks around the point he hit.
        /// Then, by how fast he was going, he goes down or staggers back.
        /// </summary>
        private void ElCrash(SwingApexGiant.ElephantBody eb, SwingElephantRig rig,
            Vector3 fwd, RaycastHit wall, float now)
        {
            float len = _body.Length;
            float heading = ElYaw(fwd);
            Vector3 at = wall.point;
            Vector3 normal = wall.normal;
            DropCharge();
            // A short, harder hit than the charge contact (380 against 300) covers the instant of
            // impact.
            Contact(0f, 0f, 0.2f,
                Both(
                    Both(Parts(SwingContact.Strikes.Tusks),
                        Parts(SwingContact.Strikes.Head)),
                    Parts(SwingContact.Strikes.Chest)),
                380f, MegaLine, 200f, true, "his charge",
                null, true);
            // The breaks are centred RoomHeadroom out from the wall along its normal, not on the
            // hit point itself.
            SwingWindowBreak.BreakInFront(at + normal * RoomHeadroom, heading,
                AimHold * len, ElMask);
            SwingApartmentGlass.BreakInFront(at + normal * RoomHeadroom, heading, AimHold * len, 3f);
            SwingBreakable.BreakInFront(at + normal * RoomHeadroom, heading, AimHold * len, 3f);
            for (int d = 0; d < 3; d++)
            {
                Vector3 cp = at + UnityEngine.Random.insideUnitSphere * (0.05f * len);
                // Each of the three dust puffs leaves along the wall normal, jittered by a random
                // sphere scaled by AimHold.
                Vector3 cn = (normal + UnityEngine.Random.insideUnitSphere * AimHold).normalized;
                SwingElephantFx.Dust(cp, cn, 600f, 0.1f, false);
            }
            SwingSfx.Scene("impact_concrete", at, 1.6f, 40f, 22000f);
            SwingSfx.Scene("land_heavy", at, 1.3f, 34f, 22000f);
            if (_combat != null) _combat.RaiseStop(0.12f * HitStopK);
            Shake(1.5f);
            Say("the charge into a wall");

            float spin = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            Pace p = PaceOf(_form.name);
            // The speed that counts as a full-speed crash is capped by the rig's top speed. With
            // no pace for the form it is 14, so with a top speed of 20 any crash above 10.5 knocks
            // him down.
            float near = Mathf.Min(
                p != null
                    ? CruiseOf(_form, p) * Mathf.Max(1f, p.burst) * ApeSpinFor
                    : 14f,
                rig.TopSpeed);
            Vector3 vel = new Vector3(_motor.Velocity.x, 0f, _motor.Velocity.z);
            if (vel.magnitude > 0.75f * near)
            {
                // Horizontal rigidbody velocity is zeroed so the fall starts from a stop at the
                // wall. _elLegsAt is stamped so ElLegs does not fire its own leg event right
                // after.
                if (_rb != null)
                    _rb.linearVelocity = new Vector3(0f, _rb.linearVelocity.y, 0f);
                _elLegsAt = now;
                // He goes down half forward and sideways by Oswald toward a random side; the fall
                // strength passed is RoomHeadroom.
                vel = fwd * 0.5f + Vector3.Cross(Vector3.up, fwd) * (Oswald * spin);
                ElGoDown(vel.normalized, RoomHeadroom, eb, rig, fwd);
            }
            else
            {
                rig.Stumble(fwd, 0.6f);
                // A slower crash makes him stumble, then stagger back off the wall with a 0.6
                // sideways share on the same random side.
                vel = -fwd * SpinCatch + Vector3.Cross(Vector3.up, fwd) * (0.6f * spin);
                ElStagger(vel.normalized, ApeFlipFor, now, eb, rig, fwd);
            }
        }

        /// <summary>
        /// Closes the charge contact and forgets it; _elChargeW is null after.
        /// </summary>
        void DropCharge()
        {
            SwingContact.Close(_elChargeW);
            _elChargeW = null;
        }

        void ElTrumpetStart(float now, SwingElephantRig rig)
        {
            SwingElephantRig.Move mv = SwingElephantRig.Move.Trumpet;
            rig.Play(mv, 1f, default(Vector3), false);
            ElTo(SwingApexGiant.ElDo.Trumpet, now);
            // The alert and roar are timed to beat 1. The callback re-reads Elephant because the
            // body may be gone by then. Jaw position is multiplied by U for the bystander system's
            // units.
            Strike(rig.BeatOf(mv, 1), () =>
            {
                SwingApexGiant.ElephantBody e = Elephant; if (e == null) return;
                Vector3 p = e.Jaws;
                SwingBystanders.TriggerAlert(p.x * U, p.z * U, 6.9f, 3f);
                Roar(p, ApeLineMost);
            });
        }

        void ElTrumpet(float now, float t, SwingApexGiant.ElephantBody eb,
            SwingElephantRig rig, Vector3 fwd)
        {
            SwingElephantRig.Move mv = SwingElephantRig.Move.Trumpet;
            if (!_elThrown && t >= rig.BeatOf(mv, 0))
            {
                _elThrown = true;
                eb.E.Trumpet(true);
            }
            // From AimHold after beat 1, ElCut may cut the trumpet short into another move. When
            // it does, the return keeps the beat-3 release below from running.
            if (t >= rig.BeatOf(mv, 1) + AimHold && ElCut(now, eb, rig, fwd)) return;
            if (t >= rig.BeatOf(mv, 3)) ElTo(SwingApexGiant.ElDo.Free, now);
        }

        void ElHurt(float now, SwingApexGiant.ElephantBody eb, SwingElephantRig rig, Vector3 fwd)
        {
            // Each call spends half of Time.deltaTime from the pile, never below zero. Called
            // every frame, three hits 0.2 s apart leave 2.8, so a fourth is needed.
            _elPile = Mathf.Max(0f, _elPile - Time.deltaTime * 0.5f);   // a clean second spends the pile
            float at = SwingPlayerDamage.HurtAt;
            // Only a stamp newer than the last one seen counts, so one hit is piled once however
            // many frames read it.
            if (at <= _elHurtSeen) return;
            _elHurtSeen = at;
            if (now - at > 0.5f) return;   // a stale stamp from another thing's swing
            float from = HurtFrom(fwd);

            _elPile++;
            // A third piled hit staggers him, unless his 5 s stagger cooldown is still running or
            // he is already staggering or charging. The pile then resets.
            if (_elPile >= 3f && now >= _elStaggerReady && _elDo != SwingApexGiant.ElDo.Stagger
                && _elDo != SwingApexGiant.ElDo.Charge)
            {
                _elPile = 0f;
                // The right vector times -from pushes him away from the side the hit came from.
                ElStagger(Vector3.Cross(Vector3.up, fwd) * -from, 1f, now, eb, rig, fwd);
                return;
            }
            // Lighter hits only flinch him, harder the bigger the pile, away from the hit side.
            rig.React(0.6f + 0.15f * _elPile, -from);
            if (UnityEngine.Random.value < 0.35f) eb.E.Cry();
        }

        /// <summary>
        /// The side a hit came from, by the nearest opponent: +1 right, -1 left, and an alternating
        /// sign when no opponent is near enough to give one.
        /// </summary>
        float HurtFrom(Vector3 fwd)
        {
            // The director is looked up once and cached. Without it, no opponent is found.
            if (_dir == null) _dir = UnityEngine.Object.FindFirstObjectByType<SwingOpponentDirector>();
            IReadOnlyList<SwingOpponent> opps = _dir != null ? _dir.Opponents : null;
            Vector3 from = _body.Middle;
            Vector3 who = Vector3.zero;
            // 19600 is squared distance, so only opponents within 140 world units of his middle
            // are considered.
            float near = 19600f; bool any = false;
            for (int i = 0; opps != null && i < opps.Count; i++)
            {
                SwingOpponent o = opps[i];
                if (SwingOpponentDirector.Off(o) || o.Dead) continue;
                Vector3 op = o.N[0].pos / U;      // sim to world
                float d = (op - from).sqrMagnitude;
                if (d < near) { near = d; who = op; any = true; }
            }
            // With no opponent near, _elSide flips and is returned, so hits alternate sides.
            if (!any) return _elSide = -_elSide;
            // The sign comes from the dot with the right vector, Cross(up, fwd).
            return Vector3.Dot(who - from, Vector3.Cross(Vector3.up, fwd)) >= 0f ? 1f : -1f;
        }

        /// <summary>
        /// A stagger: he is pushed along <paramref name="dir"/>, drops whatever he was doing, and cannot
        /// be staggered again for five seconds.
        /// </summary>
        void ElStagger(Vector3 dir, float k, float now, SwingApexGiant.ElephantBody eb,
            SwingElephantRig rig, Vector3 fwd)
        {
            // Anything he holds is thrown forward first, so he does not carry it through the
            // stagger.
            if (Held) Fling(fwd);
            DropStrikes();                 // nothing lands while he staggers
            _aimUntil = -9f;
            dir.y = 0f;
            // A near-zero push falls back to straight back.
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : -fwd;
            // The sign picks which side's stagger animation plays, matching the push.
            float along = Vector3.Dot(dir, Vector3.Cross(Vector3.up, fwd)) >= 0f ? 1f : -1f;
            rig.Play(SwingElephantRig.Move.Stagger, along, default(Vector3), false);
            ElTo(SwingApexGiant.ElDo.Stagger, now);
            // The push grows with k and with size, clamped to 1..6, relative to 2.6. At scale 2.6
            // and k 1 it is 4 + PlungePullG.
            _elPush = dir * (4f + PlungePullG * k) * Mathf.Sqrt(Mathf.Clamp(ElephantScale, 1f, 6f) / 2.6f);
            _elFaceHold = ElYaw(fwd);
            _elStaggerReady = now + 5f;
            // All his per-move timers are reset to -9, so nothing queued resumes after the
            // stagger.
            _elX = _elB = _elA = _elRt = _elCall = -9f;
            eb.E.Cry();
            Say("the elephant staggers");
        }

        /// <summary>
        /// One walking moment of the elephant: the velocity his legs and his current move leave him,
        /// remembered with its time so the next moment can tell what the legs were asked to take.
        /// </summary>
        private Vector3 ElephantStep(Vector3 h, Vector3 pre, Vector3 wish, SwingApexGiant.Pace pace, float dt)
        {
            SwingApexGiant.ElephantBody eb = Elephant;
            SwingElephantRig rig = eb != null ? eb.Rig : null;
            // With no rig, or a zero step, the incoming velocity passes through untouched and
            // nothing is recorded.
            if (rig == null || dt <= 0f) return h;
            ElFresh(eb);
            Vector3 v = ElephantStepOwn(h, pre, wish, pace, dt, eb, rig);
            // ElLegs reads this record on the next step, comparing it against the velocity that
            // actually arrives.
            _elSetV = v;                        // the speed this moment set, and when
            _elSetAt = Time.fixedTime;
            _elSetHas = true;
            return v;
        }

        private Vector3 ElephantStepOwn(Vector3 h, Vector3 pre, Vector3 wish, SwingApexGiant.Pace pace,
            float dt, SwingApexGiant.ElephantBody eb, SwingElephantRig rig)
        {
            // t is time since the current state began.
            float t = Time.time - _elT0;
            Vector3 fwd = ElFlat(eb.Forward);
            float cruise = CruiseOf(_form, pace);
            float g = pace.brake * G;
            float was = new Vector3(pre.x, 0f, pre.z).magnitude;
            bool aimed = wish.sqrMagnitude > 0.0001f;
            float goal = aimed ? ElYaw(wish) : float.NaN;
            float spin = pace.spin * 1.4f;
            // Facing override and spin are reset every step. Each case below sets them again if it
            // needs them, NaN meaning no override.
            _elFaceYaw = float.NaN;
            _elSpinNow = spin;
            Vector3 v;
            // Leg trouble (down, missed step, stumble) takes the step over before any move does.
            if (ElLegs(pre, wish, pace, cruise, dt, eb, rig, fwd, out v)) return v;
            switch (_elDo)
            {
                case SwingApexGiant.ElDo.Stomp:
                case SwingApexGiant.ElDo.Grab:
                case SwingApexGiant.ElDo.Heave:
                    _elSpinNow = 0f;
                    // Planted moves brake to a stop at twice the pace's braking.
                    return Vector3.MoveTowards(pre, Vector3.zero, 2f * g * dt);
                case SwingApexGiant.ElDo.Build:
                    if (aimed) _elFaceYaw = goal;   // winding up, he takes his own line
                    return Vector3.MoveTowards(pre, Vector3.zero, 2f * g * dt);
                case SwingApexGiant.ElDo.Whip:
                case SwingApexGiant.ElDo.Hold:
                case SwingApexGiant.ElDo.Fling:
                case SwingApexGiant.ElDo.Trumpet:
                    // Moves done on the spot allow a slow walk, braked down to 30% of cruise.
                    return ElCap(h, 0.3f * cruise, g, dt);
                case SwingApexGiant.ElDo.Gore:
                {
                    SwingElephantRig.Move m = ElGores[_elBeat];
                    float wd = rig.BeatOf(m, 0), fd = rig.BeatOf(m, 2);
                    // Beat 0 gives a small step-in bump peaking at 22% of cruise between half of
                    // beat 0 and beat 2. Beat 2 gives the lunge, peaking at 60% between beats 0
                    // and 2.
                    float wi = _elBeat == 0 ? 0.22f * cruise * ElBump(t, 0.5f * wd, fd) :
                                 _elBeat == 2 ? 0.6f * cruise * ElBump(t, wd, fd) : 0f;
                    // Forward speed left over from before bleeds off, more gently on beat 1. The
                    // larger of the bleed and the bump wins, and is always along his facing.
                    float tail = Mathf.MoveTowards(Mathf.Max(0f, Vector3.Dot(pre, fwd)), 0f,
                        (_elBeat == 1 ? 1f : 2f) * g * dt);
                    if (aimed) { _elFaceYaw = goal; _elSpinNow = 0.4f * spin; }
                    return fwd * Mathf.Max(tail, wi);
                }
                case SwingApexGiant.ElDo.Charge:
                {
                    // The charge aims at 1.1 times his burst cruise, never above the rig's top
                    // speed.
                    float target = Mathf.Min(cruise * Mathf.Max(1f, pace.burst) * 1.1f,
                        rig.TopSpeed);
                    Vector3 ch = new Vector3(h.x, 0f, h.z);
                    // The line follows the incoming velocity once it is over 0.3 (0.09 squared).
                    // Below that it follows his facing.
                    ch = ch.sqrMagnitude > 0.09f ? ch.normalized : fwd;
                    // Speed climbs 5.3955 per second from the previous speed: from 6 m/s, a 0.02 s
                    // step gives about 6.108.
                    return ch * Mathf.MoveTowards(was, target, 5.3955f * dt);
                }
                case SwingApexGiant.ElDo.Stagger:
                {
                    _elFaceYaw = _elFaceHold;
                    _elSpinNow = 0f;
                    // k runs from 1 down to 0 by Stagger beat 2, and the push is scaled by k².
                    // Halfway through it is a quarter of the push.
                    float k = Mathf.Clamp01(1f - t / Mathf.Max(0.1f, rig.BeatOf(SwingElephantRig.Move.Stagger, 2)));
                    return _elPush * (k * k);
                }
                default:
                    if (_tnOn)
                    {
                        // With turn-to on, he faces its yaw and turns at least 1.5 times the
                        // pace's turn rate.
                        _elFaceYaw = _tnYaw;                         // the heading follows the eye
                        _elSpinNow = Mathf.Max(spin, 1.5f * TurnRateOf(pace));
                    }
                    _elPivot = false;
                    return ElCap(h, cruise, g, dt);
            }
        }

        /// <summary>The leg diagnosis; true when the legs own this step (stumble or down).</summary>
        bool ElLegs(Vector3 pre, Vector3 wish, SwingApexGiant.Pace pace, float cruise, float dt,
            SwingApexGiant.ElephantBody eb, SwingElephantRig rig, Vector3 fwd, out Vector3 v)
        {
            float now = UnityEngine.Time.time;
            float g = G;
            Vector3 h = new Vector3(pre.x, 0f, pre.z);
            float was = h.magnitude;
            v = h;

            if (rig.Down)
            {
                _elFaceYaw = _elFaceHold;
                _elSpinNow = 0f;
                // While he is down he brakes to a stop, at 2 G while rising and 0.55 G otherwise.
                v = Vector3.MoveTowards(h, Vector3.zero, (rig.Rising ? 2f : 0.55f) * g * dt);
                return true;
            }
            float best = 0f;
            Vector3 bestDir = fwd;
            bool knee = false;
            bool charging = _elDo == SwingApexGiant.ElDo.Charge
                || (_input != null && _input.GiantPounceHeld);
            // The overrun check needs a velocity set within PlungePullG steps. A stale record, as
            // after a pause, is ignored.
            if (_elSetHas && UnityEngine.Time.fixedTime - _elSetAt < SwingApexGiant.PlungePullG * dt)
            {
                Vector3 c = new Vector3(_elSetV.x, 0f, _elSetV.z);
                Vector3 fall = h - c;
                float ck = c.magnitude;
                float over = SwingHeave.Overrun(c, h, ck);
                // geo means the velocity lost points more than 120° against the commanded one,
                // that is, he was stopped from the front.
                bool geo = ck > 1f && Vector3.Dot(fall, c) < -0.5f * fall.magnitude * ck;
                // Unless he is charging or was commanded past 1.05 times cruise, an overrun cannot
                // exceed Oswald. Without geo it cannot either.
                if ((!charging && !(ck > 1.05f * cruise)) || !geo)
                    over = Mathf.Min(over, SwingApexGiant.Oswald);
                if (over < 0.5f) over = 0f;
                // Overruns under 0.5 do nothing. At 1 or above, the knee goes.
                if (over > best) { best = over; bestDir = geo ? c / ck : fall.normalized; knee = over >= 1f; }
            }
            if (wish.sqrMagnitude > 0.0001f && was > 0.6f * cruise && _motor != null)
            {
                float turn = Vector3.Angle(h, wish);
                float held = Mathf.InverseLerp(0.5f, 0.9f, Mathf.Clamp01(_motor.InputMagnitude));
                // Turn checks only apply above 60% of cruise with the stick held past 0.5. At 1.2
                // times cruise, a full stick and a 165° turn, sharp is 0.6 * 2.2 = 1.32, so the
                // knee goes.
                float sharp = (was / cruise - 0.6f) * 2.2f * Mathf.InverseLerp(115f, 165f, turn) * held;
                // A 75..115° turn above 95% of cruise only risks a missed step, capped at Oswald.
                float brake = Mathf.Min(Oswald, (was / cruise - 0.95f) * 1.6f * Mathf.InverseLerp(75f, 115f, turn) * held);
                float vs = Mathf.Max(sharp, brake);
                if (vs > best)
                {
                    best = vs;
                    bestDir = h / was;          // the hit runs along the heading he had
                    knee = sharp >= 1f;
                }
            }
            // Leg events need a score of 0.3 and BwFat seconds since the last one, and never fire
            // during a stagger.
            if (best >= 0.3f && now - _elLegsAt > SwingApexGiant.BwFat && _elDo != SwingApexGiant.ElDo.Stagger)
            {
                _elLegsAt = now;
                if (knee) ElGoDown(bestDir, best, eb, rig, fwd);
                else ElMiss(bestDir, best, eb, rig);
                // If the fall took, the step is his; v stays the incoming flat velocity this step.
                if (rig.Down)
                {
                    _elFaceYaw = _elFaceHold;
                    _elSpinNow = 0f;
                    return true;
                }
            }
            if (rig.Stumbling && _elDo != SwingApexGiant.ElDo.Stagger)
            {
                _elFaceYaw = _elFaceHold;
                _elSpinNow = 0f;
                // While stumbling he brakes at half the pace's braking and keeps his held facing.
                v = Vector3.MoveTowards(h, Vector3.zero, 0.5f * pace.brake * g * dt);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A missed step: he stumbles along <paramref name="dir"/> and whatever he was doing stops.
        /// </summary>
        void ElMiss(Vector3 dir, float k, SwingApexGiant.ElephantBody eb, SwingElephantRig rig)
        {
            // If the rig refuses the stumble, nothing else changes.
            if (!rig.Stumble(dir, k)) return;
            _stumbleUntil = UnityEngine.Time.time + 0.75f
                * SwingHeave.MoveTime(SwingApexGiant.ElephantScale);
            // A stumble interrupts any move except a stagger and returns him to Free.
            if (_elDo != SwingApexGiant.ElDo.Free && _elDo != SwingApexGiant.ElDo.Stagger)
            {
                DropStrikes();                              // held wind-up goes too
                rig.Stop();
                ElTo(SwingApexGiant.ElDo.Free, UnityEngine.Time.time);
            }
            _elFaceHold = ElYaw(ElFlat(_body.Forward));
            UnityEngine.Vector3 at = _rig.transform.position;
            // Sound volume and shake grow with k up to 1. Past 0.6 he also rumbles.
            SwingSfx.Scene("land_heavy", at, 0.75f + 0.35f * UnityEngine.Mathf.Min(1f, k), 26f, 22000f);
            Shake(0.25f + SwingApexGiant.SwallowFor * UnityEngine.Mathf.Min(1f, k));                // the ground telling, smaller than the fall will
            if (k > 0.6f && eb.E != null) eb.E.Rumble();
            Say($"the elephant misses a step: {k:0.00} past what its legs could meet");
        }

        /// <summary>
        /// The knee failure, for pace and fall both.
        /// </summary>
        void ElGoDown(Vector3 dir, float k, SwingApexGiant.ElephantBody eb, SwingElephantRig rig, Vector3 fwd)
        {
            // If the rig refuses the fall, nothing else changes.
            if (!rig.Fall(dir, 0.9f)) return;
            // He stays stumbling until three seconds after the body meets the ground.
            _stumbleUntil = UnityEngine.Time.time + rig.FallHitsIn + 3f;
            Stumbled?.Invoke(k, dir);
            if (Held) Fling(fwd);
            DropStrikes();
            _aimUntil = -9f;
            ElTo(SwingApexGiant.ElDo.Free, UnityEngine.Time.time);
            _elFaceHold = ElYaw(fwd);
            if (eb.E != null) eb.E.Cry();
            Say($"the elephant goes down: {k:0.00} past what its legs could meet");
            // The fall's contact hit is timed to when the body lands, covering every part.
            Contact(rig.FallHitsIn, 0.5f * rig.FallHitsIn, 0.35f, SwingContact.Strikes.All, 180f, 30f, 120f, true, "its fall",
                null, true);
            // The floor comes when the face does.
            Strike(rig.FallHitsIn, () =>
            {
                // The body is re-read at impact time and nothing plays if it is gone.
                SwingApexGiant.ElephantBody b = Elephant;
                if (b == null || b.E == null) return;
                UnityEngine.Vector3 at = b.Middle;
                at.y = _rig.transform.position.y;
                SwingSfx.Scene("land_heavy", at, 1.5f, SwingApexGiant.MegaLine, 22000f);
                SwingSfx.Scene("impact_concrete", at, 1.3f, 34f, 22000f);
                Shake(1.4f);
            });
        }

        /// A half-sine bump from <paramref name="a"/> to <paramref name="b"/>; 0 outside
        /// <paramref name="a"/>..<paramref name="b"/>.
        static float ElBump(float t, float a, float b)
        {
            // With a 0.2 and b 0.6, t 0.4 gives sin(π/2) = 1, the peak.
            if (t <= a || t >= b) return 0f;
            return UnityEngine.Mathf.Sin(UnityEngine.Mathf.PI * (t - a) / (b - a));
        }

        /// <summary>Brakes <paramref name="h"/> toward <paramref name="most"/>; at or under it, it is left alone.</summary>
        static UnityEngine.Vector3 ElCap(UnityEngine.Vector3 h, float most, float brake, float dt)
        {
            float was = h.magnitude;
            // Braking scales the vector, so direction is kept. At speed 10, cap 6 and brake*dt 1,
            // the result is 9 in the same direction.
            if (was <= most || was <= 0.0001f) return h;
            return h * (UnityEngine.Mathf.MoveTowards(was, most, brake * dt) / was);
        }

        /// <summary>His pace for a form, or <c>null</c> when none is set.</summary>
        static SwingApexGiant.Pace PaceOf(string f) =>
            f != null && Paces.TryGetValue(f, out SwingApexGiant.Pace p) ? p : null;

        /// <summary>Whether movement asked for a run.</summary>
        bool RunAsked()
        {
            if (_input == null) return false;
            // On keyboard, running is just pounce held. On a pad it is stick deflection.
            if (!SwingPrompt.Pad) return _input.GiantPounceHeld;   // the board: the take is pure intent
            float f = UnityEngine.Mathf.Clamp01(UnityEngine.Mathf.Max(_motor != null ? _motor.InputMagnitude : 0f,
                _input.Move.magnitude));
            float at = UnityEngine.Mathf.Clamp(SwingApexGiant.StickRunAt, 0.5f, 1f);
            // Hysteresis: with the line at 0.8 the run starts at 0.8 and only stops below 0.68.
            _stickRun = f >= at || (_stickRun && f >= at - 0.12f);   // a stick hovering at the line must not flicker the pace
            return _stickRun;
        }

        /// <summary>His cruise for a form: the pace's, scaled by size and the panel's factor.</summary>
        static float CruiseOf(Form f, SwingApexGiant.Pace p) =>
            p.cruise * UnityEngine.Mathf.Sqrt(UnityEngine.Mathf.Max(0.2f, Size(f))
                / UnityEngine.Mathf.Max(0.2f, p.at))
            * UnityEngine.Mathf.Clamp(SwingApexGiant.PaceK, 0.2f, 4f);

        /// <summary>Stamps this frame's incoming velocity — See <see cref="ElephantStep"/>.</summary>
        internal void FeelEarly()
        {
            // The flag is cleared first, so with no rigidbody or during replay this frame reads as
            // having no fresh velocity.
            _feFresh = false;
            if (_rb == null || SwingReplay.Replaying) return;
            _fePre = _rb.linearVelocity;
            _feFresh = true;
        }
    }
}
