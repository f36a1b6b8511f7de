/*
 * Runs the ape form's airborne tricks and the bear and wolf forms' strikes. ApeTricks turns a
 * stick flick into one buffered press, then starts a flip or spin only if ApeAirLeft, which
 * raycasts the ground and solves the fall time, shows enough air. BeastMovesNow runs each frame:
 * it buffers presses, tracks air time and fall speed, lets the current move expire, and asks
 * BeastPick and BeastFree for the next move. BeastStart aims the move and schedules BeastBlow at
 * each contact time, with a hit window from BeastReach. The moves share _bm, _bmAt, the combo
 * fields and the _ltReady cooldown.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant
    {
        // The ground under a point, cast down from just above fromY.
        float ApeStreetUnder(Vector3 at, float fromY)
        {
            // The ray starts one unit above fromY, so a point lying on the surface is still hit.
            // It reaches 800 units and ignores triggers. A miss returns negative infinity, which
            // ApeAirLeft treats as no ground.
            if (!Physics.Raycast(new Vector3(at.x, fromY + 1f, at.z), Vector3.down,
                out RaycastHit h, 800f, EnvMask, QueryTriggerInteraction.Ignore))
                return float.NegativeInfinity;
            return h.point.y;
        }

        // The time to fall h with upward speed vy under gravity g.
        static float ApeFallFor(float h, float vy, float g)
        {
            // Positive root of g t²/2 − vy t − h = 0, the time to drop h while starting at upward
            // speed vy. Example: h 5, vy 0, g 10 gives sqrt(100)/10 = 1 s. A negative h is clamped
            // to 0, which gives the time to fall back to the starting height: 2·vy/g when rising,
            // 0 otherwise. The caller must pass g above zero.
            return (vy + Mathf.Sqrt(Mathf.Max(0f,
                vy * vy + 2f * g * Mathf.Max(0f, h)))) / g;
        }

        // How long the ape has until it lands: the fall to the ground under it, or to the ground
        // where its flat speed carries it, if that is higher.
        float ApeAirLeft()
        {
            Vector3 at = _rig.transform.position;
            Vector3 vel = _motor.Velocity;
            // Gravity is floored at 5, so the division in ApeFallFor stays finite even when the
            // motor's gravity is zero or tiny.
            float g = Mathf.Max(5f, _motor.gravity);
            float lowAt = ApeStreetUnder(at, at.y);
            // With no ground within the ray's reach, 99 s is returned, which any trick length
            // fits.
            if (float.IsNegativeInfinity(lowAt))
                return 99f;
            float fallT = ApeFallFor(at.y - lowAt, vel.y, g);
            // A second ray runs down from the same height at the spot FlatV of the velocity
            // reaches after fallT. If that ground is higher, the shorter drop is used. Example: 10
            // units up, with ground ahead 6 units up, the time is solved for h = 4.
            float swayAt = ApeStreetUnder(at + FlatV(vel) * fallT, at.y);
            if (swayAt > lowAt)
                fallT = ApeFallFor(at.y - swayAt, vel.y, g);
            return fallT;
        }

        // One trick per airborne press of the ape's trick button.
        void ApeTricks(float now)
        {
            var bb = Ape;
            if (bb == null || bb.Primate == null || _motor == null || _rig == null)
                return;
            var p = bb.Primate;
            Vector2 tk = _input.Trick;
            int pressed = 0;
            // Only the first axis whose value crosses 0.5 this frame counts, in the order right,
            // left, up, down. These give codes 1 to 4, which map to spin left, spin right, front
            // flip and back flip. Holding the stick past 0.5 gives no repeat.
            if (tk.x > .5f && _apeTrkWas.x <= .5f) pressed = 1;
            else if (tk.x < -.5f && _apeTrkWas.x >= -.5f) pressed = 2;
            else if (tk.y > .5f && _apeTrkWas.y <= .5f) pressed = 3;
            else if (tk.y < -.5f && _apeTrkWas.y >= -.5f) pressed = 4;
            // The last input is stored on every frame, grounded or not, so a stick held across
            // take-off is not read as a fresh press.
            _apeTrkWas = tk;
            // Only in the air, not off the ground. The fall time is
            // the air left to spin and land in.
            bool air = !_motor.Grounded && !_motor.Climbing && !_apeHanging && _apeTopAt < 0f;
            // A press in the air is buffered for 0.25 s, so it can still fire if the ape is busy
            // for a moment.
            if (pressed != 0 && air)
            {
                _apeTrkAsk = pressed;
                _apeTrkUntil = now + 0.25f;
            }
            // Busy means any hand state, move kind, smash or grab is active. A busy ape starts no
            // new trick and calls TrickHurry on one that is running.
            bool busy = _apeH[0].state != 0 || _apeH[1].state != 0 || _apeKind >= 0 ||
                _apeSmashT >= 0f || _apeSmashAir || _apeGrabKind >= 0;
            if (p.Tricking)
            {
                if (busy)
                    p.TrickHurry(0.3f * ApeT);
                // The whoosh plays once per trick, the first frame the turn reaches 180° either
                // way. _apeTrkHalf is cleared again when each trick starts.
                if (!_apeTrkHalf && Mathf.Abs(p.TrickTurn) >= 180f)
                {
                    _apeTrkHalf = true;
                    SwingSfx.Scene("whoosh", _body.Middle, .75f, 26f, 22000f);
                }
                // A press made during a trick keeps its deadline 0.25 s past the trick's last
                // frame, so it can start the next trick right away.
                if (_apeTrkAsk != 0)
                    _apeTrkUntil = now + 0.25f;
                return;
            }
            if (_apeTrkAsk == 0)
                return;
            // Landing, or letting the buffer run out, drops the press.
            if (!air || now > _apeTrkUntil)
            {
                _apeTrkAsk = 0;
                return;
            }
            // These blocks return without clearing the press, so it waits out the rest of its 0.25
            // s window.
            if (busy || !p.airborne || _leaping || _cling || _wallLunge ||
                _pouncing || _died)
                return;
            int a = _apeTrkAsk;
            _apeTrkAsk = 0;
            // The trick's length grows with the ape's size.
            float want = (a <= 2 ? ApeSpinFor : ApeFlipFor) * Mathf.Sqrt(ApeS / 17.5f);
            // The air left is cut by JumpCoilRun·ApeT, held back for the landing.
            float left = ApeAirLeft() - JumpCoilRun * ApeT;
            string what = a == 1 ? "spin left" : a == 2 ? "spin right"
                : a == 3 ? "front flip" : "back flip";
            // A trick starts only if the air left is at least ApeTrkFitMost times its wanted
            // length. It is then squeezed to the air left. Example: want 1.0 s, left 0.8 s gives
            // 0.8 s, provided ApeTrkFitMost is at most 0.8.
            if (left < ApeTrkFitMost * want)
            {
                Say(string.Format("the ape's {0} not started: {1:0.00} s of air left, it needs {2:0.00}",
                    what, Mathf.Max(0f, left), ApeTrkFitMost * want));
                return;
            }
            float time = Mathf.Min(want, left);
            p.Trick(a, time);
            _apeTrkHalf = false;
            SwingSfx.Scene("whoosh", _body.Middle, .9f, ApeAimPlant, 22000f);
            p.Call("monkey_threat", .55f, .6f, 22f);
            Say(string.Format("the ape's {0}: {1:0.00} s ({2:0.00} at its size) with {3:0.00} s of air",
                what, time, want, left));
        }
        /// <summary>
        /// Runs once per frame for beast forms. It handles the buffered press, move timing,
        /// landings, the bear's charge and the wolf's pounce run, then hands the pose to BeastRoot.
        /// It returns true whether or not the body is a beast.
        /// </summary>
        bool BeastMovesNow(float now)
        {
            var bb = _body as BeastBody;
            if (bb == null || bb.Beast == null)
                return true;
            // The reference check spots a body swap and resets all move state for the new body.
            if ((object)_bmBody != (object)_body)
                BeastFresh();
            bool bear = bb.Bear;
            bool on = _motor.Grounded;
            float tk = bb.Tk;
            // s is the time since the current move started. Spec times are scaled by tk before
            // they are compared with it.
            float s = now - _bmAt;
            Vector3 dir = _body.Forward;
            // A fresh hit makes the beast flinch, to alternating sides.
            float hurt = SwingPlayerDamage.HurtAt;
            // A hit counts only if HurtAt moved past the last value seen and the hit is under 0.25
            // s old. _bmHurt is updated every frame, so each hit flinches once.
            if (hurt > _bmHurt + 0.0001f && now - hurt < 0.25f)
            {
                _bmFlinchSide = -_bmFlinchSide;
                bb.Flinch(_bmFlinchSide);
            }
            _bmHurt = hurt;
            // Presses are latched with their time. If two arrive in one frame, the later check
            // wins: emote over bite over swipe.
            if (_input.GiantSwipePressed)
            {
                _bmPress = 1;
                _bmPressAt = now;
            }
            if (_input.GiantBitePressed)
            {
                _bmPress = 2;
                _bmPressAt = now;
            }
            if (EmoteAsked(now))
            {
                // An emote asks for the bear's rear or the wolf's howl.
                _bmPress = 3;
                _bmPressAt = now;
            }
            // Only the wolf stalks, on the ground, with the left wing input past 0.3.
            bool stalk = !bear && on && _input.GiantWingL > .3f;
            bb.Stalk(stalk ? 1f : 0f);
            if (stalk && _rb != null)
            {
                // Stalking caps the wolf's ground speed at a fraction of its cruise.
                var pc = PaceOf(_form.name);
                // The speed cap is 22% of cruise, or 2.64 when the form has no pace.
                float ceiling = .22f * (pc != null ? CruiseOf(_form, pc) : 12f);
                Vector3 rv = _rb.linearVelocity;
                float rh = new Vector2(rv.x, rv.z).magnitude;
                if (rh > ceiling)
                {
                    // Horizontal speed eases toward the cap, independent of frame rate. At dt =
                    // 1/60 the step closes about 15% of the gap: from 10 with a 2.64 cap, k ≈
                    // 0.887. Vertical speed is left alone.
                    float k = Mathf.Lerp(1f, ceiling / rh,
                        1f - Mathf.Exp(-10f * Time.deltaTime));
                    rv.x *= k;
                    rv.z *= k;
                    _rb.linearVelocity = rv;
                }
            }
            // An unused press lapses 0.3 s after it was made.
            if (_bmPress != 0 && now - _bmPressAt > .3f)
                _bmPress = 0;
            // _bmOffAt holds the time the beast left the ground, and -1 while it is grounded.
            if (on)
                _bmOffAt = -1f;
            else if (_bmOffAt < 0f)
                _bmOffAt = now;
            if (_bm != SwingBeastRig.Move.None)
            {
                // A move that is not held ends by itself at end·tk. A move marked ground is cut
                // once the beast has been off the ground for over 0.12 s. A held move runs until
                // something replaces or ends it.
                var sp = SwingBeastRig.Specs[(int)_bm];
                if (!sp.held && s >= sp.end * tk)
                    _bm = SwingBeastRig.Move.None;
                else if (sp.ground && _bmOffAt >= 0f && now - _bmOffAt > .12f)
                {
                    Say("off the ground: its " + _bm.ToString().ToLowerInvariant() + " let go");
                    BeastEnd(bb, true);
                }
            }
            // A rear comes down once the emote is let go, or after a long hold.
            if (_bm == SwingBeastRig.Move.Rear &&
                (s >= 6f * tk ||
                 (s >= .9f * tk && !EmoteHeld)))
                BeastStart(bb, SwingBeastRig.Move.Drop, now);
            // The peak fall speed starts over when the beast leaves the ground. It also starts
            // over on every frame it climbs or clings, so only a free fall counts toward the
            // landing.
            if (!on)
            {
                if (!_bmAir || _motor.Climbing || _cling)
                {
                    _bmAir = true;
                    _bmFall = 0f;
                }
                else
                    _bmFall = Mathf.Max(_bmFall, -_motor.Velocity.y);
            }
            else if (_bmAir)
            {
                _bmAir = false;
                // A landing after the current lunge launched turns into a roll. Any other landing
                // goes to BeastLanded with the peak fall speed.
                if (_bm == SwingBeastRig.Move.Lunge && _bmLaunchAt > _bmAt)
                    BeastStart(bb, SwingBeastRig.Move.Roll, now);
                else
                    BeastLanded(bb, _bmFall);
            }
            // A lunge that is still on the ground past the wind time of Specs[BSway] plus 0.45,
            // scaled by tk, also rolls.
            if (_bm == SwingBeastRig.Move.Lunge && on &&
                s > (SwingBeastRig.Specs[BSway].wind + .45f) * tk)
                BeastStart(bb, SwingBeastRig.Move.Roll, now);
            // The buffered press is retried each frame until a move is picked and allowed, or the
            // press lapses.
            if (_bmPress != 0)
            {
                var want = BeastPick(bear, _bmPress, now, on, tk);
                if (want != SwingBeastRig.Move.None && BeastFree(now, tk, want))
                {
                    _bmPress = 0;
                    BeastStart(bb, want, now);
                }
            }
            if (bear)
            {
                // The charge needs the 1.6 s cooldown over, ground underfoot and a free move slot.
                // It ends the current move first, without cutting it.
                if (_input.GiantPouncePressed && now >= _rtReady && on &&
                    BeastFree(now, tk, SwingBeastRig.Move.None))
                {
                    _rtReady = now + 1.6f;
                    BeastEnd(bb, false);
                    bb.Burst();
                    bb.Say("huff", ApeFlipFor);
                    // When BearChargeLaunch·tk exceeds 0.01, the 12 units of push are spread at a
                    // rate of 12/(BearChargeLaunch·tk), so the push lasts BearChargeLaunch·tk
                    // seconds. The push starts from the current forward speed. Otherwise all 12
                    // units go out at once through Lunge.
                    if (BearChargeLaunch * tk > .01f && _rb != null)
                    {
                        Vector3 fl = dir; fl.y = 0f; fl.Normalize();
                        _rtPushLeft = 12f;
                        _rtPushRate = 12f / (BearChargeLaunch * tk);
                        _rtPushPut = 0f;
                        _rtPushV0 = Vector3.Dot(_rb.linearVelocity, fl);
                    }
                    else
                        Lunge(dir, 12f);
                    FovKick(4f);
                    _charging = now;
                    // The charge opens one 0.9 s contact window, using head, jaws, chest and
                    // forefeet together.
                    Contact(0f, 0f, .9f, Both(Both(Parts(SwingContact.Strikes.Head),
                        Parts(SwingContact.Strikes.Jaws)), Both(Parts(SwingContact.Strikes.Chest),
                        Parts(SwingContact.Strikes.Forefeet))),
                        240f, MegaLine, 120f, true, "his charge", null, true);
                }
            }
            else if (_input.GiantPounceHeld && _rb != null && on &&
                _bm == SwingBeastRig.Move.None)
            {
                // While the pounce is held on the ground with no move running, a horizontal speed
                // under the floor gains dir·floor·2.5·dt each frame. That gets from rest to the
                // floor in about 0.4 s. Example: WolfScale 4 gives a floor of 9 + 2.4·2 = 13.8.
                Vector3 v = _rb.linearVelocity;
                Vector3 f = new Vector3(v.x, 0f, v.z);
                float floor = 9f + 2.4f * Mathf.Sqrt(Mathf.Max(1f, WolfScale));
                if (f.magnitude < floor)
                {
                    f += new Vector3(dir.x, 0f, dir.z) *
                        (floor * 2.5f * Time.deltaTime);
                    v.x = f.x;
                    v.z = f.z;
                    _rb.linearVelocity = v;
                }
            }
            // Anything held is flung forward unless the current move is Maul or Hold, the two
            // moves that carry a grip.
            if (Held && _bm != SwingBeastRig.Move.Maul && _bm != SwingBeastRig.Move.Hold)
                Fling(dir);
            // The striking moves aim the beast at a target when there is one.
            bb.StrikeAt((_bm == SwingBeastRig.Move.Hook || _bm == SwingBeastRig.Move.Cross ||
                _bm == SwingBeastRig.Move.Rake || _bm == SwingBeastRig.Move.Maul ||
                _bm == SwingBeastRig.Move.Slam || _bm == SwingBeastRig.Move.Snap ||
                _bm == SwingBeastRig.Move.Snap2 || _bm == SwingBeastRig.Move.Hold) &&
                StrikeTarget(out Vector3 at0), _stkAt);
            BeastRoot(bb, now, tk, on);
            return true;
        }

        void BeastFresh()
        {
            // Cooldowns such as _ltReady and _rtReady carry over to the new body. _bmHurt is set
            // to the current HurtAt so that an earlier hit does not flinch the new body.
            _bmBody = _body;
            _bm = SwingBeastRig.Move.None;
            _bmAt = -9f;
            _bmPress = 0;
            _bmStep = 0;
            _bmComboUntil = -9f;
            _bmAir = false;
            _bmLaunchAt = -9f;
            _bmHurt = SwingPlayerDamage.HurtAt;
        }

        // Which move a press asks for: the combo steps on the first button, the heavy move on the
        // second, the rear or howl on an emote. The next hit of a combo comes while the combo is on.
        SwingBeastRig.Move BeastPick(bool bear, int press, float now, bool grounded, float tk)
        {
            // The combo step counts only inside the combo window, else it is 0. BeastStart sets
            // step 1 after Hook or Snap and step 2 after Cross or Snap2. For the bear, Hook leads
            // to Cross, then Rake on the ground or Hook in the air. For the wolf, Snap leads to
            // Snap2, then Hold or Snap.
            int step = now <= _bmComboUntil ? _bmStep : 0;
            // Rising covers the whole rear and the first 0.15·tk of its drop.
            bool rising = _bm == SwingBeastRig.Move.Rear ||
                (_bm == SwingBeastRig.Move.Drop && now - _bmAt < .15f * tk);
            if (_motor.Climbing || _cling)
                return SwingBeastRig.Move.None;
            if (bear)
            {
                if (rising)
                    // A press while rearing up slams, bar another emote.
                    return press == 3 ? SwingBeastRig.Move.None : SwingBeastRig.Move.Slam;
                if (press == 1)
                    return step == 1 ? SwingBeastRig.Move.Cross
                        : step == 0 ? SwingBeastRig.Move.Hook
                        : grounded ? SwingBeastRig.Move.Rake : SwingBeastRig.Move.Hook;
                // In the air only the first button gives a move. Bite and emote then pick nothing.
                if (!grounded)
                    return SwingBeastRig.Move.None;
                if (press == 2)
                    return SwingBeastRig.Move.Maul;
                return SwingBeastRig.Move.Rear;
            }
            if (press == 1)
                return step == 1 ? SwingBeastRig.Move.Snap2
                    : step == 0 ? SwingBeastRig.Move.Snap
                    : grounded ? SwingBeastRig.Move.Hold : SwingBeastRig.Move.Snap;
            if (!grounded)
                return SwingBeastRig.Move.None;
            if (press == 2)
                return SwingBeastRig.Move.Lunge;
            // The howl waits on _ltReady, which the rear's roar and the howl itself both push
            // forward.
            return now >= _ltReady ? SwingBeastRig.Move.Howl : SwingBeastRig.Move.None;
        }

        bool BearUp => _bm == SwingBeastRig.Move.Rear;

        // A move lets the next one in at its cancel point; a slam may follow a rear or its drop
        // at once.
        bool BeastFree(float now, float tk, SwingBeastRig.Move next)
        {
            // With no move running, anything may start. Otherwise the new move must wait for the
            // current one's cancel time, scaled by tk.
            if (_bm == SwingBeastRig.Move.None)
                return true;
            float s = now - _bmAt;
            if (next == SwingBeastRig.Move.Slam &&
                (_bm == SwingBeastRig.Move.Rear || _bm == SwingBeastRig.Move.Drop))
                return true;
            return s >= SwingBeastRig.Specs[(int)_bm].cancel * tk;
        }

        void BeastEnd(BeastBody bb, bool cut)
        {
            if (_bm == SwingBeastRig.Move.None)
                return;
            // A cut, or a held move, is stopped on the rig. A cut also drops pending strikes. A
            // plain end of a move that is not held only clears _bm.
            if (cut || SwingBeastRig.Specs[(int)_bm].held)
                bb.Cut(_bm);
            if (cut)
                DropStrikes();
            _bm = SwingBeastRig.Move.None;
        }
        void BeastStart(BeastBody bb, SwingBeastRig.Move m, float now)
        {
            float tk = bb.Tk;
            // A held move being replaced is cut on the rig. Rear into Drop or Slam, and Lunge into
            // Roll, are exempt because they carry on from it.
            if (_bm != SwingBeastRig.Move.None && SwingBeastRig.Specs[(int)_bm].held &&
                !(_bm == SwingBeastRig.Move.Rear &&
                    (m == SwingBeastRig.Move.Drop || m == SwingBeastRig.Move.Slam)) &&
                !(_bm == SwingBeastRig.Move.Lunge && m == SwingBeastRig.Move.Roll))
                bb.Cut(_bm);
            // Leaving a rear or its drop drops its pending strikes.
            if (_bm == SwingBeastRig.Move.Rear || _bm == SwingBeastRig.Move.Drop)
                DropStrikes();
            _bm = m;
            _bmAt = now;
            _bmPushed = 0;
            _bmPushLeft = 0f;
            // Reach scales with body length, so larger forms strike farther.
            float go = _body.Length;
            // The striking moves turn toward the best target within their cone and reach.
            float aim = 0f, reach = 0f;
            switch (m)
            {
                case SwingBeastRig.Move.Hook: case SwingBeastRig.Move.Cross: aim = 60f; reach = ApeSpinFor * go; break;
                case SwingBeastRig.Move.Rake: aim = 50f; reach = ApeCarTop * go; break;
                case SwingBeastRig.Move.Maul: aim = 45f; reach = ApeSpinFor * go; break;
                case SwingBeastRig.Move.Slam: aim = 60f; reach = ApeSpinFor * go; break;
                case SwingBeastRig.Move.Snap: case SwingBeastRig.Move.Snap2: aim = 45f; reach = 1f * go; break;
                case SwingBeastRig.Move.Hold: aim = 45f; reach = ApeFlipFor * go; break;
                case SwingBeastRig.Move.Lunge: aim = 35f; reach = 3.2f * go; break;
            }
            // The aim search gets at least 0.25 s, or the move's wind time plus 0.1 if that is
            // longer. StrikeLatch records whether a target was found. Moves with no reach, such as
            // Rear, Drop, Roll and Howl, pass false.
            if (reach > 0f && AimAtBest(aim, reach, out Vector3 at, Mathf.Max(.25f,
                    SwingBeastRig.Specs[(int)m].wind * tk + .1f)))
                StrikeLatch(true);
            else
                StrikeLatch(false);
            bb.Play(m);
            var q = SwingBeastRig.Specs[(int)m];
            // Each contact time gets a Strike that calls BeastBlow when it is due. mm and ix are
            // copied per iteration because the lambda would otherwise capture the shared loop
            // variable i.
            for (int i = 0; i < q.contacts.Length; i++)
            {
                var mm = m;
                int ix = i;
                Strike(q.contacts[i] * tk, () => BeastBlow(mm, ix));
                float down = q.contacts[i] * tk;
                // The window leads back 70% of the way to the previous contact, or to 0.3 s before
                // the first one. It trails at most 0.12·tk, and at most 45% of the gap to the next
                // contact or the end. Example: contacts 0.4 and 0.8, end 1.2, tk 1: lead 0.21,
                // tail 0.12.
                float from = (i > 0 ? q.contacts[i - 1] : Mathf.Max(0f, q.contacts[0] - .3f)) * tk;
                float to = (i + 1 < q.contacts.Length ? q.contacts[i + 1] : q.end) * tk;
                BeastReach(m, i, down, .7f * (down - from), Mathf.Min(.12f * tk, .45f * Mathf.Max(.02f, to - down)));
            }
            if (m == SwingBeastRig.Move.Hook || m == SwingBeastRig.Move.Cross || m == SwingBeastRig.Move.Rake ||
                m == SwingBeastRig.Move.Snap || m == SwingBeastRig.Move.Snap2 ||
                m == SwingBeastRig.Move.Hold)
            {
                // Rake and Hold close the chain at step 0. Any move outside the combo also resets
                // the step. The window runs to the move's end plus 0.35, scaled.
                _bmStep = m == SwingBeastRig.Move.Hook || m == SwingBeastRig.Move.Snap ? 1
                    : m == SwingBeastRig.Move.Cross || m == SwingBeastRig.Move.Snap2 ? 2 : 0;
                _bmComboUntil = now + (q.end + .35f) * tk;
            }
            else
                _bmStep = 0;
            var mouth = _body.Jaws;
            switch (m)
            {
                case SwingBeastRig.Move.Hook: case SwingBeastRig.Move.Cross:
                    bb.Say("huff", ApeSpinFor);
                    SwingSfx.Scene("whoosh", mouth, ApeSpinFor, 18f, 22000f);
                    break;
                case SwingBeastRig.Move.Rake: bb.Say("roar", ApeSpinFor); break;
                case SwingBeastRig.Move.Maul: bb.Say("roar", 1.2f); break;
                case SwingBeastRig.Move.Rear: bb.Say("huff", 1f); break;
                case SwingBeastRig.Move.Slam:
                    bb.Say("roar", ApeFlipFor);
                    SwingSfx.Scene("whoosh", _body.Middle, 1.4f, 22f, 22000f);
                    break;
                case SwingBeastRig.Move.Snap: case SwingBeastRig.Move.Snap2:
                    SwingSfx.Scene("whoosh", mouth, .8f, .8f * 15f, 22000f);
                    break;
                case SwingBeastRig.Move.Hold: bb.Say("growl", 1.2f); break;
                case SwingBeastRig.Move.Lunge: bb.Say("growl", ApeFlipFor); break;
            }
            Say(m.ToString().ToLowerInvariant());
        }
        /// <summary>
        /// Plays each contact's effects when its Strike fires. The index i picks the phase of the
        /// multi-contact moves.
        /// </summary>
        void BeastBlow(SwingBeastRig.Move m, int i)
        {
            var bb = _body as BeastBody;
            if (bb == null || bb.Beast == null)
                return;
            float t = Time.time;
            Vector3 f = _body.Forward;
            // s is the beast's flat side axis, used to spread dust across its front.
            Vector3 s = Vector3.Cross(Vector3.up, f).normalized;
            Vector3 mouth = _body.Jaws;
            Vector3 middle = _rig.transform.position;
            float go = _body.Length;
            switch (m)
            {
                case SwingBeastRig.Move.Hook: case SwingBeastRig.Move.Cross:
                {
                    float sg = (m == SwingBeastRig.Move.Hook ? 1f : -1f);
                    // Hook's fist uses paw 1 and Cross's uses paw 0, each pulled 30% of the way
                    // toward the mouth.
                    var fist = Vector3.Lerp(bb.Paw(sg > 0 ? 1 : 0), mouth, .3f);
                    SwingSfx.Scene("kick_hit", fist, ApeSpinFor, 20f, 22000f);
                    break;
                }
                case SwingBeastRig.Move.Rake:
                {
                    // The rake point sits just ahead of the jaws but at the rig's height.
                    var at = mouth + f * (.1f * go);
                    at.y = middle.y;
                    Shake(.5f);
                    // Dust where the claws rake.
                    BeastDust(at, s, .12f * go, 2);
                    SwingSfx.Scene("land_heavy", at, ApeFlipFor, 30f, 22000f);
                    SwingSfx.Scene("impact_concrete", at, ApeSpinFor, ApeAimPlant, 22000f);
                    // The rake breaks what stands in front of the beast.
                    SwingBreakable.BreakInFront(_body.Middle, YawOf(f),
                        .6f * go, 2f);
                    break;
                }
                case SwingBeastRig.Move.Maul:
                    // The first bite grips, the middle ones shake, the last one flings.
                    if (i == 0)
                    {
                        bb.Say("growl", ApeFlipFor);
                        SwingSfx.Scene("kick_hit", mouth, ApeFlipFor, 22f, 22000f);
                        BeastDust(mouth + f * (.1f * go), s,
                            .1f * go, 2);
                        break;
                    }
                    // Contacts 1 to 3 shake, and every contact from 4 on flings what is held and
                    // roars.
                    if (i < 4)
                    {
                        SwingSfx.Scene("whoosh", mouth, .8f, 12f, 22000f);
                        break;
                    }
                    if (Held)
                        Fling(f);
                    bb.Say("roar", 1.2f);
                    SwingSfx.Scene("kick_hit", mouth, 1.4f, ApeAimPlant, 22000f);
                    break;
                case SwingBeastRig.Move.Rear:
                    bb.Say("roar", RoomHeadroom);
                    // The rear's alert and roar share the _ltReady cooldown with the howl. They
                    // fire at most once per 3.5 s, while the roar sound plays every time.
                    if (t >= _ltReady)
                    {
                        _ltReady = t + 3.5f;
                        SwingBystanders.TriggerAlert(mouth.x * U, mouth.z * U, 6f, 3f);
                        Roar(mouth, 1f);
                    }
                    break;
                case SwingBeastRig.Move.Drop:
                {
                    var at = middle + f * (.3f * go);
                    Shake(.45f);
                    BeastDust(at, s, .1f * go, 2);
                    SwingSfx.Scene("land_heavy", at, 1.2f, 26f, 22000f);
                    break;
                }
                case SwingBeastRig.Move.Slam:
                {
                    var at = middle + f * (.32f * go);
                    Shake(ApeSpinFor);
                    // Eight dust puffs are spaced 45° apart on a ring of radius 0.12·length around
                    // the point of impact.
                    for (int i2 = 0; i2 < 8; i2++)
                        SwingElephantFx.Dust(at + Quaternion.Euler(0f, i2 * 45f, 0f) * Vector3.forward * (.12f * go), Vector3.up, 300f, .1f,
                            false);
                    // Breaks on all four sides of where the weight lands.
                    for (int k = 0; k < 4; k++)
                        SwingBreakable.BreakInFront(at + Vector3.up, k * 90f, .45f * go, 2.5f);
                    // The landing force grows with the cube of BearScale, floored at 1, so
                    // BearScale 2 gives eight times the base.
                    SwingBodyImpacts.Landing(at, 280f * Mathf.Pow(Mathf.Max(1f, BearScale), 3f) * JumpCoilRun, 9f, false);
                    SwingSfx.Scene("land_heavy", at, 1.6f, 2f * 18f, 22000f);
                    SwingSfx.Scene("impact_concrete", at, 1.4f, 1.5f * 20f, 22000f);
                    break;
                }
                case SwingBeastRig.Move.Snap: case SwingBeastRig.Move.Snap2:
                    bb.Say("snap", 1.2f);
                    break;
                case SwingBeastRig.Move.Hold:
                    if (i == 0)
                    {
                        bb.Say("snap", ApeFlipFor);
                        SwingSfx.Scene("kick_hit", mouth, 1.2f, 20f, 22000f);
                    }
                    else if (i < 4)
                    {
                        if (i == 1)
                            bb.Say("growl", 1.2f);
                    }
                    else
                    {
                        // _heldSide is set to 1 before the final throw, a step the maul's fling
                        // skips.
                        if (Held)
                        {
                            _heldSide = 1f;
                            Fling(f);
                        }
                        SwingSfx.Scene("throw_body", mouth, ApeSpinFor, 18f, 22000f);
                    }
                    break;
                case SwingBeastRig.Move.Lunge:
                    // The lunge's contact is the leap itself. Its recorded launch time is what
                    // turns the next landing into a roll.
                    BeastLaunch();
                    break;
                case SwingBeastRig.Move.Roll:
                    bb.Say("snap", ApeFlipFor);
                    BeastDust(middle + f * (.25f * go), s, .1f * go, 2);
                    SwingSfx.Scene("land_heavy", middle, 1.2f, 26f, 22000f);
                    break;
                case SwingBeastRig.Move.Howl:
                    bb.Say("howl", 1.4f);
                    // The howl sets its 4 s cooldown without a check, since BeastPick only offers
                    // it once _ltReady has passed.
                    _ltReady = t + 4f;
                    SwingBystanders.TriggerAlert(mouth.x * U, mouth.z * U, 7.5f, 3f);
                    Roar(mouth, ApeCarTop);
                    break;
            }
        }
        /// <summary>
        /// Opens the hit window for one contact of a move. The phases follow BeastBlow: only the
        /// first contact of Maul and Hold passes GripTake, and later contacts use other parts and
        /// forces.
        /// </summary>
        void BeastReach(SwingBeastRig.Move m, int i, float hit, float lead, float tail)
        {
            var mouth = SwingContact.Strikes.Jaws;
            switch (m)
            {
                case SwingBeastRig.Move.Hook:
                    Contact(hit, lead, tail, SwingContact.Strikes.PawR, 200f, MegaLine, BlowWeightFrom, false,
                        "his swipe", null, true);
                    break;
                case SwingBeastRig.Move.Cross:
                    Contact(hit, lead, tail, SwingContact.Strikes.PawL, 200f, MegaLine, BlowWeightFrom, false,
                        "his swipe", null, true);
                    break;
                case SwingBeastRig.Move.Rake:
                    Contact(hit, lead, tail, SwingContact.Strikes.Paws, 300f, 55f, 220f, true,
                        "his claws", null, true);
                    break;
                case SwingBeastRig.Move.Maul:
                    if (i == 0)
                        Contact(hit, lead, tail, mouth, 120f, 15f, 240f, true, "his maul",
                            GripTake, true);
                    else if (i < 4)
                        Contact(hit, lead, tail, Both(Parts(mouth), Parts(SwingContact.Strikes.Head)),
                            90f, 20f, MegaLine, false, "his maul", null, true);
                    else
                        Contact(hit, lead, tail, Both(Parts(mouth), Parts(SwingContact.Strikes.Head)),
                            340f, 60f, 120f, true, "his maul", null, true);
                    break;
                case SwingBeastRig.Move.Drop:
                    Contact(hit, lead, tail,
                        Both(Parts(SwingContact.Strikes.Forefeet), Parts(SwingContact.Strikes.Chest)),
                        120f, 30f, 30f, false, "his weight", null, true);
                    break;
                case SwingBeastRig.Move.Slam:
                    // Forefeet and chest come down on the target.
                    Contact(hit, lead, tail,
                        Both(Parts(SwingContact.Strikes.Forefeet), Parts(SwingContact.Strikes.Chest)),
                        260f, 70f, 170f, true, "his slam", null, true);
                    break;
                case SwingBeastRig.Move.Snap: case SwingBeastRig.Move.Snap2:
                    Contact(hit, lead, tail, mouth, 150f, 20f, BlowWeightFrom, true, "his bite", null, true);
                    break;
                case SwingBeastRig.Move.Hold:
                    // The first bite takes the grip, the next ones shake, the last one throws.
                    if (i == 0)
                        Contact(hit, lead, tail, mouth, BlowWeightFrom, 10f, 200f, true,
                            "his bite", GripTake, true);
                    else if (i < 4)
                        Contact(hit, lead, tail, mouth, 80f, 15f, 35f, false, "his bite", null, true);
                    else
                        Contact(hit, lead, tail, Both(Parts(mouth), Parts(SwingContact.Strikes.Head)),
                            280f, 50f, 80f, true, "his bite", null, true);
                    break;
                case SwingBeastRig.Move.Roll:
                    // The roll after a lunge lands with jaws, forefeet and chest.
                    Contact(hit, lead, tail,
                        Both(Parts(mouth), Both(Parts(SwingContact.Strikes.Forefeet),
                            Parts(SwingContact.Strikes.Chest))),
                        260f, 35f, 180f, true, "his lunge", null, true);
                    break;
            }
        }
        void BeastLaunch()
        {
            // Nothing happens unless the wolf is grounded, which the timed contact cannot
            // guarantee.
            if (_rb == null || _motor == null || !_motor.Grounded)
                return;
            Vector3 f = _body.Forward;
            f.y = 0f;
            f.Normalize();
            var pc = PaceOf(_form != null ? _form.name : null);
            float cruise = pc != null ? CruiseOf(_form, pc) : 12f;
            Vector3 v = _rb.linearVelocity;
            // Outward speed is the larger of the current flat speed and 90% of cruise, plus
            // 2·sqrt(WolfScale), with the scale floored at 1. Example: cruise 12 from rest, scale
            // 1 gives 10.8 + 2 = 12.8.
            float out_ = Mathf.Max(new Vector2(v.x, v.z).magnitude, .9f * cruise) +
                2f * Mathf.Sqrt(Mathf.Max(1f, WolfScale));
            // Upward speed is v = sqrt(2·g·h) for a rise of 0.42 body heights. The height is
            // floored at 0.5 and g at 1. Example: g 20, height 1 gives about 4.1 m/s.
            float up = Mathf.Sqrt(2f * Mathf.Max(1f, _motor.gravity) * .42f *
                Mathf.Max(.5f, _body.Height));
            _rb.linearVelocity = f * out_ + Vector3.up * up;
            _motor.LeaveGroundForImpulse();
            FovKick(4f);
            _bmLaunchAt = Time.time;
            SwingSfx.Scene("whoosh", _body.Jaws, 1.2f, 18f, 22000f);
            Say(string.Format("wolf's lunge: {0:0.0} m/s out, {1:0.0} m/s up", out_, up));
        }
        void BeastLanded(BeastBody bb, float fall)
        {
            // A fall under 4 m/s does nothing. From 4 to 14 m/s, hard grows from 0 to 1.
            if (fall < 4f)
                return;
            float hard = Mathf.Clamp01((fall - 4f) / 10f);
            // Shake starts at 0.5 for the bear and 0.3 for the wolf, plus up to 0.6 more. Example:
            // a bear landing at 9 m/s gets hard 0.5 and shake 0.8.
            Shake((bb.Bear ? .5f : .3f) + .6f * hard);
            // Only a bear landing at 7 m/s or faster hits what is beneath it and raises dust.
            if (!bb.Bear || fall < 7f)
                return;
            var at = _rig.transform.position;
            // A hard landing knocks what is under the bear and kicks up dust.
            Contact(0f, 0f, .2f, Both(Parts(SwingContact.Strikes.Feet), Parts(SwingContact.Strikes.Chest)),
                80f + 120f * hard, 30f, 20f + MegaLine * hard, false,
                "his weight", null, true);
            BeastDust(at, Vector3.Cross(Vector3.up, _body.Forward).normalized,
                .15f * _body.Length, 2);
        }
        static void BeastDust(Vector3 at, Vector3 side, float apart, int n)
        {
            for (int i = 0; i < n; i++)
            {
                // The n puffs spread evenly from −apart to +apart along the side axis. Two puffs
                // sit at the ends, one sits at the centre, and zero places none.
                float across = n > 1 ? i / (n - 1f) * 2f - 1f : 0f;
                SwingElephantFx.Dust(at + side * (apart * across), Vector3.up, 220f,
                    .1f, false);
            }
        }
    }
}
