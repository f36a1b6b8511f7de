/*
 * Runs the giant's big-cat form. CatStart turns a request into a move (swipe combo, pin, bite with
 * hold and fling, pounce or jump coil, roar) and records it in the shared _cmv, _cmvAt and _cmvFwd
 * fields. CatTick ends each move on its own timer scaled by tk, and CatPose turns the same state
 * into facing and lean for the body. On each physics step CatFixedSet shapes the horizontal
 * velocity per move, launches coiled leaps and adds a root-motion push kept in _rootV, which
 * CatEarly takes back out. Blows are timed through Strike and Contact, and BlowRival and
 * BlowWeight apply their effect on the rival and on the camera and pad.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        /// <summary>
        /// starts move m; want begins as the flat body forward (falling back to world forward when
        /// the body points straight up or down) and is replaced by an aim direction when one is
        /// found
        /// </summary>
        void CatStart(CatMv m, float now, float tk, CatBody cb)
        {
            Vector3 want = _body.Forward; want.y = 0f; want = want.sqrMagnitude > 1e-4f ? want.normalized : Vector3.forward;

            // any new move cancels a pivot or turn in place, so CatFixedSet does not keep steering
            // the old one
            if (_cmv == CatMv.Pivot || _turning) { _turning = false; }
            // a second stroke ends the hold; the old way sets the direction of the throw
            if (_cmv == CatMv.Bite && Held) { Fling(want); _cmvHeld = false; }

            // a swipe while airborne after a launch does not replace the pounce or jump; it
            // alternates sides and returns early, so _cmv, _cmvAt and the pounce landing stay as
            // they were
            if (m == CatMv.Swipe && (_cmv == CatMv.Pounce || _cmv == CatMv.Jump) && _cLaunched)
            {
                // sides alternate from the combo value: after a left (0) the next is right (1),
                // anything else gives left
                int s = _combo == 0 ? 1 : 0;
                _airSwipeSide = s; _combo = s; _comboAt = now;
                if (AimAtBest(45f, 1f * CatLen, out _, SwingBigCatRig.SwipeHit * tk)) { StrikeLatch(true); } else { StrikeLatch(false); }
                _airSwipeAt = now;
                cb.Swipe(s);
                CatSwipeBlow(s, tk);
                return;
            }

            if (m == CatMv.Swipe)
            {
                // the ground combo steps 0, 1, 2 only if the last stroke was within SwipeFor + 0.3
                // s (scaled); e.g. with _combo -1 the first stroke is 0, two more in time give 1
                // then 2, and a late stroke restarts at 0
                int s = _combo >= 0 && _combo < 2 && now - _comboAt < (SwingBigCatRig.SwipeFor + 0.3f) * tk
                    ? _combo + 1 : 0;
                bool gn = _motor.Grounded;
                // the third stroke becomes a pin, which needs ground; in the air the chain
                // restarts at a plain left swipe
                if (s == 2 && !gn) { s = 0; }   // only standing
                _combo = s; _comboAt = now;
                float len = CatLen;

                if (s == 2)
                {
                    // the move itself is switched to Pin here, so the record and log at the end
                    // name the pin, not a swipe
                    m = CatMv.Pin;
                    cb.Pin(0f); cb.Growl();
                    if (AimAtBest(MegaLine, ApeSpinFor * len, out Vector3 ah, SwingBigCatRig.PinHit * tk)) { want = ah; StrikeLatch(true); } else { StrikeLatch(false); }
                    Strike(SwingBigCatRig.PinHit * tk, CatPinBlow);
                    float p = SwingBigCatRig.PinHit * tk;
                    // the third Contact value is 0.3 of the time left after the hit, floored at
                    // 0.05 first; e.g. PinFor*tk 0.6 and hit 0.2 give 0.3 * 0.4 = 0.12
                    Contact(p, 0.5f * p, 0.3f * Mathf.Max(0.05f, SwingBigCatRig.PinFor * tk - p),
                        SwingContact.Strikes.Paws, 230f, 12f, 160f, true, "his pin");
                }
                else
                {
                    // only plain swipes set _cmvSide; the log at the end reads it to name left or
                    // right
                    _cmvSide = s;
                    cb.Swipe(s); SwingSfx.Scene("steel_whoosh", _body.Jaws, 0.9f, 14f, 22000f);
                    if (AimAtBest(45f, 1f * len, out Vector3 ah, SwingBigCatRig.SwipeHit * tk)) { want = ah; StrikeLatch(true); } else { StrikeLatch(false); }
                    CatSwipeBlow(s, tk);
                }
            }
            else if (m == CatMv.Bite)
            {
                cb.Bite();
                // a fresh bite starts with nothing held; the hold is set only by the contact
                // callback below
                _cmvHeld = false;
                if (AimAtBest(35f, 1f * CatLen, out Vector3 ah, SwingBigCatRig.BiteHit * tk)) { want = ah; StrikeLatch(true); } else { StrikeLatch(false); }
                Strike(SwingBigCatRig.BiteHit * tk, CatBiteBlow);
                float p = SwingBigCatRig.BiteHit * tk;
                Contact(p, 0.5f * p, 0.12f * tk, SwingContact.Strikes.Jaws, 280f, 30f, 220f, true, "his bite",
                    t => {
                        // the grip succeeds only while this bite is still the current move and
                        // nothing is already held, and only if GripTake accepts the target;
                        // returning false leaves the contact as a plain hit
                        if (_cmv != CatMv.Bite || Held || !GripTake(t)) { return false; }
                        _cmvHeld = true; return true;
                    });
            }
            else if (m == CatMv.Pounce || m == CatMv.Jump)
            {
                // without a CAT pace entry the cruise speed falls back to 22
                Pace gp = PaceOf("CAT"); float cr = gp != null ? CruiseOf(_form, gp) : 22f;
                Vector3 hv = _motor.Velocity; hv.y = 0f;
                // "still" means moving slower than 35% of cruise; it picks the longer coil,
                // stronger crouch, braking in CatFixedSet and facing in CatPose
                _cmvStill = hv.magnitude < 0.35f * cr;
                Vector3 md = _motor.WishDirection; md.y = 0f;
                // the stick overrides the body forward when pushed past 0.3 and either the cat is
                // still or the stick is within 60 degrees (dot > 0.5) of the forward way
                if (_motor.InputMagnitude > 0.3f && md.sqrMagnitude > 1e-4f && (_cmvStill || Vector3.Dot(md.normalized, want) > 0.5f)) { want = md.normalized; }
                // coil times before launch: pounce 0.26 s still or 0.12 s moving, jump 0.12 s
                // still or JumpCoilRun moving, all scaled by tk
                _coilFor = (m == CatMv.Pounce ? (_cmvStill ? 0.26f : 0.12f) : (_cmvStill ? 0.12f : JumpCoilRun)) * tk;
                _cHasAim = false;
                // a pounce looks for a target within 35 degrees and 3.2 body lengths; the aim time
                // allows for the coil plus 0.05 s
                if (m == CatMv.Pounce && AimAtBest(35f, 3.2f * CatLen, out Vector3 ap, _coilFor + 0.05f)) { _cHasAim = true; want = ap; }
                cb.Coil(_coilFor, m == CatMv.Pounce ? (_cmvStill ? 1f : 0.35f) : (_cmvStill ? 0.55f : 0.25f));
                _cLaunched = false;
                // a pounce also holds back the other trigger move until ApeSpinFor seconds have
                // passed
                if (m == CatMv.Pounce) { _rtReady = now + ApeSpinFor; if (_cmvStill) { cb.Growl(); } }
            }
            else if (m == CatMv.Roar)
            {
                // the roar blocks the left trigger for 3.5 s, and the roar sound itself is queued
                // 0.24 s (scaled) later
                _ltReady = now + 3.5f;
                _body.Act(3);
                // the queued blow checks _body again because it runs later, when the body may be
                // gone
                Strike(0.24f * tk, () => { if (_body != null) { Roar(_body.Jaws, 1f); } });
            }

            // every branch that does not return records the move, its start and its committed
            // direction, which CatTick, CatPose and CatFixedSet all read
            _cmv = m; _cmvAt = now; _cmvFwd = want;
            Say("cat · " + m.ToString().ToLowerInvariant() + (m == CatMv.Swipe ? (_cmvSide == 0 ? " (left)" : " (right)") : "")
                + (m == CatMv.Pounce && _cHasAim ? " onto one ahead" : ""));
        }

        /// <summary>
        /// called per frame; ends the current move by elapsed time and clears stale combo and
        /// air-swipe state
        /// </summary>
        void CatTick(float now, float tk, CatBody cb)
        {
            // a strike marker is shown only during striking moves or an air swipe, and only while
            // StrikeTarget finds a target
            bool press = _cmv == CatMv.Swipe || _cmv == CatMv.Pin || _cmv == CatMv.Bite || _airSwipeAt >= 0f;
            if (cb.Cat != null) { cb.Cat.StrikeAt(press && StrikeTarget(out _), _stkAt); }
            float at = now - _cmvAt;
            // the current flat forward is used for throws, falling back to the move's stored way
            // if the body points straight up or down
            Vector3 fw = _body.Forward; fw.y = 0f; fw = fw.sqrMagnitude > 1e-4f ? fw.normalized : _cmvFwd;
            // _airSwipeAt uses a negative value as "none"; every test reads it as >= 0
            if (_airSwipeAt >= 0f && now - _airSwipeAt > SwingBigCatRig.SwipeFor * tk) { _airSwipeAt = -9f; }
            switch (_cmv)
            {
                case CatMv.Swipe:
                    if (at >= SwingBigCatRig.SwipeFor * tk) { _cmv = CatMv.None; }
                    break;
                case CatMv.Pin:
                    if (at >= SwingBigCatRig.PinFor * tk) { _cmv = CatMv.None; _combo = -1; }
                    break;
                case CatMv.Bite:
                    // once a hold has been shaken for BiteShake (scaled) it is thrown forward,
                    // before the bite itself ends
                    if (_cmvHeld && at >= SwingBigCatRig.BiteShake * tk) { _cmvHeld = false; if (Held) { Fling(fw); } }
                    // a hold still present when the bite ends is thrown too, so nothing stays
                    // gripped after the move
                    if (at >= SwingBigCatRig.BiteFor * tk) { _cmv = CatMv.None; if (Held) { Fling(fw); } }
                    break;
                case CatMv.Pounce:
                case CatMv.Jump:
                    // the 0.15 s grace after launch stops the ground contact still reported at
                    // takeoff from counting as a landing
                    if (_cLaunched && _motor.Grounded && now - _cLaunchAt > 0.15f)
                    {
                        // a pounce lands into a pin pose and the short Land move; a jump just ends
                        if (_cmv == CatMv.Pounce) { cb.Pin(SwingBigCatRig.PinHit * tk); _cmv = CatMv.Land; _cmvAt = now; }
                        else { _cmv = CatMv.None; }
                        cb.Flight(-1f); break;
                    }
                    // a flight lasting over 4 s, or one that turns into climbing or clinging, is
                    // dropped without a landing
                    if (_cLaunched && (now - _cLaunchAt > 4f || _motor.Climbing || _cling))
                    { _cmv = CatMv.None; cb.Flight(-1f); break; }
                    // leaving the ground before the launch (walking off an edge during the coil)
                    // cancels the move; the 0.05 s wait skips the first frame of the move
                    if (!_cLaunched && !_motor.Grounded && at > 0.05f)
                    { _cmv = CatMv.None; cb.Spring(); }
                    break;
                case CatMv.Land:
                    if (at >= 0.36f * tk) { _cmv = CatMv.None; }
                    break;
                case CatMv.Pivot:
                    if (at >= _pvFor) { _cmv = CatMv.None; }
                    break;
                case CatMv.Roar:
                    if (at >= 0.6f * tk) { _cmv = CatMv.None; }
                    break;
            }
            // once idle, an unfinished combo expires after the same window CatStart uses to
            // continue it
            if (_cmv == CatMv.None && _combo >= 0 && now - _comboAt > (SwingBigCatRig.SwipeFor + 0.3f) * tk) { _combo = -1; }
        }

        /// <summary>
        /// one swipe blow; the timing follows CatStart's pin contact, with the third value 0.25 of
        /// the time left after the hit, and the side picks the paw set
        /// </summary>
        void CatSwipeBlow(int side, float tk)
        {
            float h = SwingBigCatRig.SwipeHit * tk;
            Contact(h, 0.5f * h, 0.25f * Mathf.Max(0.05f, SwingBigCatRig.SwipeFor * tk - h),
                side == 0 ? SwingContact.Strikes.Paws : SwingContact.Strikes.PawsW, 190f, 46f, 90f, false, "his swipe");
        }

        /// <summary>
        /// pin impact effects, placed half a body length ahead of the rig along OwnWay
        /// </summary>
        void CatPinBlow()
        {
            if (_body == null || _rig == null) { return; }
            float len = CatLen;
            Vector3 pad = _rig.transform.position + OwnWay() * (0.5f * len);
            SwingSfx.Scene("land_heavy", pad, ApeSpinFor, 26f, 22000f);
            SwingSfx.Scene("impact_concrete", pad, 0.9f, 22f, 22000f);
            SwingElephantFx.Dust(pad, Vector3.up, 180f, 0.1f, false);
        }

        /// <summary>
        /// bite impact sound at the jaws
        /// </summary>
        void CatBiteBlow()
        {
            if (_body == null) { return; }
            float len = CatLen;
            Vector3 fw = OwnWay();
            Vector3 mouth = _body.Jaws;
            Vector3 land = mouth; float f = BlowFloor; if (!float.IsNaN(f)) { land.y = Mathf.Min(mouth.y, f + BwFat); }
            SwingSfx.Scene("kick_hit", mouth, ApeSpinFor, PlungeClimb, 22000f);
        }

        /// <summary>
        /// stalking starts only when the roar button is pressed while the left wing axis is held
        /// past 0.3, and lasts as long as the axis stays held; letting go clears the press
        /// </summary>
        void CatLt(float now, float tk, CatBody cb)
        {
            bool stalkHold = _input.GiantWingL > 0.3f;
            // the press time is taken in unscaled time, so slow motion does not shift it
            if (_input.GiantRoarPressed && _ltDownReal < 0f) { _ltDownReal = Time.unscaledTime; }
            if (!stalkHold) { _ltDownReal = -1f; }
            bool stalk = stalkHold && _ltDownReal >= 0f;
            if (stalk != _stalkOn) { _stalkOn = stalk; cb.StalkLow(stalk); if (stalk) { Say("cat · stalking"); } }
            if (EmoteAsked(now)) { CatWant(CatMv.Roar, now, tk, cb); }
            // the roar wind target is 1 only during the first 0.16 s (scaled) of a roar
            float wind = _cmv == CatMv.Roar && now - _cmvAt < 0.16f * tk ? 1f : 0f;
            float rwTk = Time.deltaTime;
            // rises use GrabClose as smoothing time and falls use 0.12, both scaled; with zero
            // frame time (paused) the value is left as it is
            if (rwTk > 0f) { _roarWindK = Mathf.SmoothDamp(_roarWindK, wind, ref _roarWindV,
                (wind > _roarWindK ? GrabClose : 0.12f) * tk, float.PositiveInfinity, rwTk); }
            cb.RoarWind(_roarWindK);
        }

        /// <summary>
        /// sets facing and turn lean each frame; NaN facing means no facing is forced; the first
        /// matching case below wins
        /// </summary>
        void CatPose(float now, CatBody cb, float tk)
        {
            if (_motor.Climbing || _cling) { return; }
            float face = float.NaN;
            float e = 0f, yw = 0f;
            float matT = Time.time - _wpAt, matE = _wpFor;
            // during a spin window the facing follows CatSpinCurve from _wpFrom across _wpDelta;
            // the lean fades out starting at SwallowFor of the window, and the yaw lead shrinks as
            // the curve finishes
            if (_wpCat && matT >= 0f && matT < matE)
            {
                float u0 = matT / matE;
                float k0 = CatSpinCurve(u0);
                face = _wpFrom + _wpDelta * k0;
                e = 1f - Smooth((u0 - SwallowFor) / 0.35f);
                yw = Mathf.Clamp(_wpDelta * (1f - k0) * GrabHunt, -100f, BlowWeightFrom);
            }
            else if (_wpCat && matT >= matE && matT < matE + 0.2f)
            {
                // for 0.2 s after the spin window ends the flight pose is kept with the stored
                // upward speed
                cb.Flight(_wpVUp, _wpPounce, 0.04f);
            }
            if (float.IsNaN(face) && _cmv == CatMv.Pivot)
            {
                // pivot progress pu runs 0 to 1 over _pvFor (at least 0.05 s); facing starts
                // turning at 12% and finishes by 62%
                float pu = (now - _cmvAt) / Mathf.Max(0.05f, _pvFor);
                float hm = Smooth((pu - 0.12f) / 0.5f);
                face = YawOf(_pvFrom) + _pvDelta * hm;
                // the lean ramps in over the first 15% and fades over 20% after GrabHunt
                e = pu < GrabHunt ? Smooth(pu / 0.15f) : 1f - Smooth((pu - GrabHunt) / 0.2f);
                yw = Mathf.Clamp(_pvDelta * (1f - hm) * 0.6f, -70f, 70f);
            }
            else if (float.IsNaN(face) && _tnOn && _cmv == CatMv.None)
            {
                // turning in place holds a fixed lean of 0.3 and leads the turn by the remaining
                // yaw to _tnTo, clamped to 60 degrees
                face = _tnYaw; e = 0.3f;
                float reality = cb.Cat != null ? cb.Cat.Yaw : _tnYaw;
                yw = Mathf.Clamp(Mathf.DeltaAngle(reality, _tnTo) * GrabHunt, -60f, 60f);
            }
            else if (float.IsNaN(face) && (_cmv == CatMv.Pounce || _cmv == CatMv.Jump)) { if (!_cLaunched && _cmvStill) { face = YawOf(_cmvFwd); } }
            else if (float.IsNaN(face) && (_cmv == CatMv.Swipe || _cmv == CatMv.Pin || _cmv == CatMv.Bite)) { face = YawOf(_cmvFwd); }
            cb.Face(face);
            cb.Turn(e, yw);
        }

        /// <summary>being hit: flinch towards the nearest opponent, once per blow and not too often</summary>
        void CatHurt(float now, CatBody cb)
        {
            // only reacts while the body seen by the cat code is the current one
            if (!ReferenceEquals(_catSeen, _body)) { return; }
            float h = SwingPlayerDamage.HurtAt;
            // HurtAt is a time stamp; only a newer one than the last handled counts as a new blow
            if (h <= _catHurtSeen + 1e-4f) { return; }
            _catHurtSeen = h;
            if (now - _catFlinchAt < AimHold) { return; }
            _catFlinchAt = now;
            Vector3 here = _body.Middle;
            // fallback flinch point: 10 units to a random side of the body, used when no opponent
            // is close
            Vector3 fr = here + Vector3.Cross(Vector3.up, _body.Forward) * (UnityEngine.Random.value < 0.5f ? -10f : 10f);
            if (_dir == null) { _dir = UnityEngine.Object.FindFirstObjectByType<SwingOpponentDirector>(); }
            IReadOnlyList<SwingOpponent> opps = _dir != null ? _dir.Opponents : null;
            // only opponents closer than 140 units can take over from the fallback, and the
            // nearest wins
            float been = 140f;
            if (opps != null)
            {
                for (int i = 0; i < opps.Count; i++)
                {
                    SwingOpponent o = opps[i];
                    if (SwingOpponentDirector.Off(o) || o.Dead || o.carried) { continue; }
                    // opponent positions are divided by U to match the body's units
                    Vector3 op = o.N[0].pos / U;
                    float d = Vector3.Distance(op, here);
                    if (d < been) { been = d; fr = op; }
                }
            }
            cb.Flinch(fr, SpinCatch);
        }

        void CatFixed(float dt)
        {
            // runs the cat's physics step in a fixed order
            _fePre0 = _fePre;
            _feFresh0 = !SwingReplay.Replaying;
            // cleared before NoseFixed so an old value is not passed to QuadStumbleStep
            _noseHit = 0f;
            NoseFixed();
            QuadStumbleStep(_noseHit);
            BearClimbFixed(dt);
            CatFixedSet(dt);
            QuadLeft();
        }

        void CatFixedSet(float dt)
        {
            CatBody cb = _body as CatBody;
            // any failed condition resets the cat state and skips the whole step
            if (!CatUp || _phase != Phase.Giant || _rb == null || _motor == null || cb == null || SwingPlayerDamage.Dead)
            {
                CatReset();
                return;
            }
            // the early component is added once and given this giant to call back
            if (_catEarly == null)
            {
                _catEarly = gameObject.GetComponent<SwingApexGiantCatEarly>();
                if (_catEarly == null) { _catEarly = gameObject.AddComponent<SwingApexGiantCatEarly>(); }
                _catEarly.giant = this;
            }
            float now = Time.time;
            float tk = cb.MoveK;
            float len = CatLen;
            // "grounded" here also excludes climbing, clinging, leaping and water; root pushes,
            // pivots and stalking need it
            bool gn = _motor.Grounded && !_motor.Climbing && !_cling && !_leaping && !Wet;
            Pace gp = PaceOf("CAT"); float cr = gp != null ? CruiseOf(_form, gp) : 22f;
            Vector3 v = _rb.linearVelocity;
            Vector3 hv = new Vector3(v.x, 0f, v.z);
            Vector3 root = Vector3.zero;
            bool set = false;
            float at = now - _cmvAt;
            switch (_cmv)
            {
                // each striking move pushes the body along its stored way with a Bell curve over
                // the wind-up and hit times
                case CatMv.Swipe:
                    root = _cmvFwd * Bell(at, SwingBigCatRig.SwipeWind * tk, SwingBigCatRig.SwipeHold * tk, 0.05f * len);
                    // the non-short-circuit | makes both Commit and CommitWay run every step
                    set |= Commit(ref hv, cr, dt) | CommitWay(ref hv, dt);
                    break;
                case CatMv.Pin:
                    root = _cmvFwd * Bell(at, 0.1f * tk, SwingBigCatRig.PinHit * tk, 0.1f * len);
                    set |= Commit(ref hv, cr, dt) | CommitWay(ref hv, dt);
                    break;
                case CatMv.Bite:
                    // the bite lunges forward and then eases back slightly during the shake
                    root = _cmvFwd * (Bell(at, SwingBigCatRig.BiteWind * tk, (SwingBigCatRig.BiteHit + 0.03f) * tk, 0.15f * len)
                        - Bell(at, (SwingBigCatRig.BiteHit + 0.05f) * tk, SwingBigCatRig.BiteShake * tk, 0.03f * len));
                    set |= Commit(ref hv, cr, dt) | CommitWay(ref hv, dt);
                    break;
                case CatMv.Pounce:
                case CatMv.Jump:
                    // while coiling on the ground, a still cat is braked (speed times e^(-12 dt)
                    // per step), and the launch fires once the coil time is reached; the early
                    // return skips pivot, stalk and root handling for this step
                    if (!_cLaunched && gn)
                    {
                        if (_cmvStill)
                        {
                            hv *= Mathf.Exp(-dt * 12f);
                            v.x = hv.x; v.z = hv.z;
                            _rb.linearVelocity = v;
                        }
                        if (at >= _coilFor) { CatLaunch(cb, tk, cr, hv, now); }
                        return;
                    }
                    break;
                case CatMv.Pivot:
                {
                    // pivot in three phases of u: to 0.3 brake along the old way to 40% of entry
                    // speed; to 0.68 rotate the way by _pvDelta while the pace moves from AimHold
                    // to 0.15 of entry speed; then run along the new way, rising from 0.15 of
                    // entry speed to 0.55 of cruise
                    float u = Mathf.Clamp01(at / Mathf.Max(0.05f, _pvFor));
                    Vector3 way; float pace;
                    if (u < 0.3f)
                    {
                        float k = Smooth(u / 0.3f);
                        way = _pvFrom; pace = _pvSp0 * (1f - 0.6f * k);
                    }
                    else if (u < 0.68f)
                    {
                        float k = Smooth((u - 0.3f) / 0.38f);
                        way = Quaternion.Euler(0f, _pvDelta * k, 0f) * _pvFrom; pace = _pvSp0 * Mathf.Lerp(AimHold, 0.15f, k);
                    }
                    else
                    {
                        float k = Smooth((u - 0.68f) / 0.32f);
                        way = _pvTo; pace = Mathf.Lerp(0.15f * _pvSp0, 0.55f * cr, k);
                    }
                    hv = way * pace;
                    set = true;
                    break;
                }
            }
            // a pivot starts when idle, grounded and not stalking, with the stick past 0.5, speed
            // above 0.55 of cruise and the stick over 110 degrees from the motion; e.g. with
            // cruise 22 the speed must exceed 12.1; ApeSpinFor (scaled) must pass between pivots
            if (_cmv == CatMv.None && gn && !_stalkOn)
            {
                Vector3 wish = _motor.WishDirection; wish.y = 0f;
                float inMag = Mathf.Clamp01(_motor.InputMagnitude);
                float sp = hv.magnitude;
                if (wish.sqrMagnitude > 1e-4f && inMag > 0.5f && sp > 0.55f * cr && Vector3.Angle(hv, wish) > 110f && now - _pvAt > ApeSpinFor * tk)
                {
                    _pvAt = now;
                    _pvFrom = hv / sp;
                    _pvTo = wish.normalized;
                    _pvSp0 = sp;
                    _pvDelta = Vector3.SignedAngle(_pvFrom, _pvTo, Vector3.up);
                    _pvFor = 0.5f * tk;
                    _cmv = CatMv.Pivot; _cmvAt = now;
                    _turning = false;
                    SwingSfx.Scene("dog_claws", _rig.transform.position, BwFat, 20f, 22000f);
                    SwingElephantFx.Dust(_rig.transform.position + _pvFrom * (0.3f * len), Vector3.up, 220f, 0.1f, false);
                    Say("cat · pivot at " + sp.ToString("0.0") + " m/s, " + Mathf.RoundToInt(_pvDelta) + " deg");
                }
            }
            // turning in place is allowed only when idle and grounded
            _turning = _cmv == CatMv.None && gn && _tnOn;
            if (_turning) { _turnYaw = _tnYaw; }
            if (_stalkOn && gn)
            {
                // stalking caps flat speed at 13% of cruise, shedding at most 14.715 per second
                // above it
                float cap = 0.13f * cr;
                float hs = hv.magnitude;
                if (hs > cap) { hv *= Mathf.MoveTowards(hs, cap, 14.715f * dt) / hs; set = true; }
            }
            if (set) { v.x = hv.x; v.z = hv.z; _rb.linearVelocity = v; }
            // the root push is added on top of the set velocity and stored so CatEarly can take it
            // back out
            if (gn && root.sqrMagnitude > 1e-6f) { _rb.linearVelocity += root; _rootV = root; }
        }

        /// <summary>
        /// keeps speed but swings the direction toward _cmvFwd; e.g. at dt 0.02 about 39% of the
        /// way per step (1 - e^-0.5); below 0.3 speed nothing changes and false is returned
        /// </summary>
        bool CommitWay(ref Vector3 hv, float dt)
        {
            float sp = hv.magnitude;
            if (sp < 0.3f) { return false; }
            hv = Vector3.Slerp(hv / sp, _cmvFwd, 1f - Mathf.Exp(-dt * 25f)) * sp;
            return true;
        }

        /// <summary>
        /// decays speed by e^(-3 dt) per step but not below 60% of cruise; e.g. cruise 22 gives a
        /// floor of 13.2, and speed 20 at dt 0.02 becomes about 18.84; at or under the floor it
        /// returns false
        /// </summary>
        static bool Commit(ref Vector3 hv, float cruise, float dt)
        {
            float sp = hv.magnitude;
            float floor = 0.6f * cruise;
            if (sp <= floor) { return false; }
            hv = hv * (Mathf.Max(floor, sp * Mathf.Exp(-dt * 3f)) / sp);
            return true;
        }

        void CatLaunch(CatBody cb, float tk, float cruise, Vector3 hv, float now)
        {
            // gravity is taken as at least 5 and height as at least 0.5 so the launch speeds stay
            // finite
            float g = Mathf.Max(5f, _motor.gravity);
            float ht = Mathf.Max(0.5f, _body.Height);
            Vector3 vel;
            Vector3 from = _rig.transform.position;
            if (_cmv == CatMv.Pounce)
            {
                Vector3 way = _cmvFwd;
                // the pounce runs 5% faster than the larger of current speed and cruise
                float sp = Mathf.Max(hv.magnitude, cruise) * 1.05f;
                float up;
                if (_cHasAim && AimedAt(out _cAim))
                {
                    Vector3 to = _cAim - from;
                    float rise = to.y; to.y = 0f;
                    if (to.sqrMagnitude > 1e-3f) { way = to.normalized; }
                    // flight time is flat distance over speed, clamped from 0.55 to RoomHeadroom;
                    // the upward speed solves rise = up*t - g*t*t/2, and is at least 0.2*g*t; e.g.
                    // g 10, distance 22, speed 22, no rise gives t 1 and up 5
                    float t = Mathf.Clamp(to.magnitude / sp, 0.55f, RoomHeadroom);
                    up = Mathf.Max(0.2f * g * t, (rise + 0.5f * g * t * t) / t);
                }
                else { up = Mathf.Sqrt(2f * g * 0.5f * ht); }
                vel = way * sp + Vector3.up * up;
                _pouncing = true; _pounceAt = now;
                cb.Flight(up, true, 0.05f * tk);
                SwingSfx.Scene("big_cat_leap", from, ApeFlipFor, 28f, 22000f);
                Say("cat · pounce at " + sp.ToString("0.0") + " m/s" + (_cHasAim ? " onto one ahead" : ""));
            }
            else
            {
                Pace gp = PaceOf("CAT");
                // a jump keeps the current flat velocity and rises to the pace's jump factor (1.6
                // without an entry) times height times LeapK clamped 0.2 to 4
                float apex = (gp != null ? gp.jump : 1.6f) * ht * Mathf.Clamp(LeapK, 0.2f, 4f);
                float up = Mathf.Sqrt(2f * g * apex);
                vel = hv + Vector3.up * up;
                cb.Flight(up, false, 0.05f * tk);
                SwingSfx.Scene("big_cat_leap", from, ApeSpinFor, ApeAimPlant, 22000f);
                Say("cat jumps: " + apex.ToString("0.0") + " m apex, " + up.ToString("0.0") + " m/s up (coiled)");
            }
            SwingElephantFx.Dust(from - _cmvFwd * (0.3f * CatLen), Vector3.up, 200f, 0.1f, false);
            SwingBodyImpacts.Landing(from, CatKg * 0.03f, 3f, false);
            _rb.linearVelocity = vel;
            // the motor is told the body left the ground, after the new velocity is set
            _motor.LeaveGroundForImpulse();
            cb.Spring();
            FovKick(_cmv == CatMv.Pounce ? 5f : 3f);
            _cLaunched = true; _cLaunchAt = now;
        }

        /// <summary>takes the root-motion push of the last physics step back out of the body's velocity</summary>
        internal void CatEarly()
        {
            // only the part of the current velocity along the last push is removed, clamped
            // between 0 and the push size, so a push already lost to collisions is not taken twice
            // and nothing is added; e.g. push (2,0,0) and velocity (1.5,0,3) leave (0,0,3)
            if (_rb == null || _rootV.sqrMagnitude < 1e-8f) { _rootV = Vector3.zero; return; }
            Vector3 v = _rb.linearVelocity;
            float m = _rootV.magnitude;
            Vector3 dir = _rootV / m;
            Vector3 part = dir * Mathf.Clamp(Vector3.Dot(v, dir), 0f, m);
            v -= part;
            // the same part is also taken out of _qOwn
            _qOwn -= part;
            _rb.linearVelocity = v;
            _rootV = Vector3.zero;
        }

        float BlowSizeK
        {
            get
            {
                if (_body == null) { return 1f; }
                // blow effects scale with the square root of body length over 12, clamped from
                // SpinCatch to RoomHeadroom; length 12 gives 1, length 3 gives 0.5 before the
                // clamp
                return Mathf.Clamp(Mathf.Sqrt(Mathf.Max(0.1f, _body.Length) / 12f), SpinCatch, RoomHeadroom);
            }
        }

        float BlowFloor
        {
            get
            {
                // NaN means no floor, and InReach then skips its height band
                if (_body == null || _rig == null) { return float.NaN; }
                return _rig.transform.position.y;
            }
        }

        /// <summary>
        /// with a floor, the target must lie in a height band from RoomHeadroom below the lower of
        /// blow point and floor to max(3, r/2) above the blow point, allowing 1.8 for its height;
        /// it is then moved to the blow's height so Inside tests only the flat reach
        /// </summary>
        static bool InReach(Vector3 at, float floor, Vector3 fl, bool cone, float cosHalf, float r, Vector3 p, out Vector3 n)
        {
            if (float.IsNaN(floor)) { return Inside(at, fl, cone, cosHalf, r, p, out n); }
            n = Vector3.zero;
            float lo = Mathf.Min(at.y, floor) - RoomHeadroom;
            float hi = at.y + Mathf.Max(3f, r * 0.5f);
            if (p.y + 1.8f < lo || p.y > hi) { return false; }
            p.y = at.y;
            return Inside(at, fl, cone, cosHalf, r, p, out n);
        }

        /// <summary>
        /// cone blows push along the mix of contact normal and blow direction; other blows use the
        /// normal as it is
        /// </summary>
        static Vector3 Along(Vector3 n, Vector3 fl, bool cone)
        {
            if (!cone) { return n; }
            return (n + fl).normalized;
        }

        /// <summary>
        /// returns how many targets were struck, here 0 or 1 for the single live rival
        /// </summary>
        int BlowRival(Vector3 at, float floor, Vector3 fl, bool cone, float cosHalf, float r, float force, float up, float damage, bool hard)
        {
            SwingRival rv = SwingRival.Live;
            if (rv == null || !rv.Takes) { return 0; }
            // a downed rival is tested at its chest, others at their position, both divided by U
            Vector3 p = rv.Down ? rv.ChestPos / U : rv.pos / U;
            if (!InReach(at, floor, fl, cone, cosHalf, r, p, out Vector3 n)) { return 0; }
            float now = Time.time;
            // the same rival is not struck twice within 0.2 s, so overlapping contacts count once
            if (_struck.TryGetValue(rv, out float last) && now - last < 0.2f) { return 0; }
            _struck[rv] = now;
            n = Along(n, fl, cone);
            // the ragdoll check is taken before the hit, so a rival already in ragdoll is also
            // launched
            bool wasRag = rv.mode == "ragdoll";
            if (!rv.Defeated)
            {
                rv.cd = 0f;
                rv.TakeHit(n.x, n.z, force, up, 0.2f, damage, true);
            }
            if (wasRag && rv.Rig != null && rv.Rig.RigBuilt && rv.Rag != null)
            {
                rv.Rag.Launch(Vector3.zero, n.x, n.z, force, up);
            }
            // gore needs a hard blow, damage at least BlowWeightFrom and gore turned on
            if (hard && damage >= BlowWeightFrom && SwingBreakable.GoreOn)
            {
                Vector3 chest = rv.ChestPos / U;
                Vector3 flat = new Vector3(n.x, 0f, n.z);
                SwingBreakable.BloodSpray(chest, (flat + Vector3.up * 0.6f).normalized, 30f);
                rv.Wound(chest, flat, RoomHeadroom, false);
            }
            Say("his blow finds the rival (" + (rv.Defeated ? "beaten" : (Mathf.RoundToInt(rv.health * 10f) / 10f) + " left") + ")");
            return 1;
        }

        void BlowWeight(float force, bool hard, Vector3 at)
        {
            // weight w grows from force 80 to 400 and hard blows add 0.15; e.g. force 240 hard
            // gives 0.5 + 0.15 = 0.65
            float w = Mathf.Clamp01((force - 80f) / 320f + (hard ? 0.15f : 0f));
            float k = BlowSizeK;
            float now = Time.time;
            if (_combat != null)
            {
                // hit stop fires at most once per 0.3 s, and also when the clock reads earlier
                // than the last stop
                if (now - _blowStopAt >= 0.3f || now < _blowStopAt)
                {
                    _blowStopAt = now;
                    // stop length is clamped to 0.04–0.16 s before HitStopK scales it
                    _combat.RaiseStop(Mathf.Clamp((0.05f + 0.08f * w) * k, 0.04f, 0.16f) * HitStopK);
                }
                _combat.RaiseShake(Mathf.Min(ApeLineMost, (AimHold + 0.55f * w) * k));
            }
            SwingRumble.Pulse(Mathf.Min(1f, (SwallowFor + 0.5f * w) * k), Mathf.Min(1f, 0.25f + AimHold * w), 0.1f + 0.14f * w * k, 0f, 0f);
        }

        /// <summary>runs the blow now, or queues it for later while the same body and form are up</summary>
        bool Strike(float inSeconds, Action blow)
        {
            // NaN, negative delays and a missing blow are refused with false
            if (blow == null || _body == null || _phase != Phase.Giant || float.IsNaN(inSeconds) || inSeconds < 0f) { return false; }
            if (inSeconds <= 0f) { blow(); return true; }
            _held.Add(new HeldBlow { at = Time.time + inSeconds, blow = blow, body = _body, form = _form });
            return true;
        }
    }
}
