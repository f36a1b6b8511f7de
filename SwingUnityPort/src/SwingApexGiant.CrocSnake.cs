using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Playing the giant: the crocodile's and the snake's strokes. Button
    /// presses are buffered, and each stroke gets its wind-up, hit, hold and
    /// end, the travel that carries the body and the contacts it makes.
    /// The crocodile's airborne state, landing and dive live here too.
    /// </summary>
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        float AoANow { get { return Mathf.Lerp(_eAoA0, _eAoA, FixedA); } }
        float PathNow { get { return Mathf.Lerp(_ePitch0, _ePitch, FixedA); } }

        // A buffered press still counts this long after it was made.
        static bool Waiting(float pressedAt, float now)
        {
            // A press is kept for 0.3 s: one made 0.25 s before the move frees up still fires, one
            // made 0.35 s before is dropped.
            return now - pressedAt <= 0.3f;
        }

        /// <summary>The croc's swim pace. 0 when he is not the giant croc.</summary>
        public static float SwimPace
        {
            get
            {
                // Zero outside the giant croc phase, so SwimsLevel and the body's swim figure read
                // "not swimming" for the snake and while growing.
                if (_it == null || !_it.IsCroc || _it._phase != Phase.Giant) return 0f;
                // Pace grows with the square root of scale over 5: at scale 5 it is CrocSwim times
                // PaceK, at scale 12 about 1.55 times that. Both dials are clamped, so a stray
                // setting cannot stop him or send him off at a runaway pace.
                return CrocSwim
                    * Mathf.Sqrt(Mathf.Clamp(CrocScale, 1f, 12f) / 5f)
                    * Mathf.Clamp(PaceK, 0.2f, 4f);
            }
        }

        /// <summary>True while the croc swims.</summary>
        public static bool SwimsLevel { get { return SwimPace > 0f; } }

        /// <summary>The giant croc is in the water and alive.</summary>
        public static bool BumpersDive
        {
            get { return _it != null && _it.IsCroc && _it._phase == Phase.Giant && SwingSwim.Holding && !SwingPlayerDamage.Dead; }
        }

        /// <summary>How far under the surface the croc rests: his standing depth.</summary>
        static float LurkSink { get { return 0.152f * Mathf.Clamp(CrocScale, 1f, 12f); } }

        void CrocMoves(float now)
        {
            var cb = (CrocBody)_body;
            Vector3 fwd = _body.Forward, snout = _body.Jaws, mid = _body.Middle;
            float L = _body.Length;
            float mt = SwingHeave.MoveTime(Mathf.Clamp(CrocScale, 1f, 12f));
            bool swim = SwingSwim.Holding;

            // --- BUTTONS: tail swipe, bite, pounce, jump.
            if (_input.GiantSwipePressed) _bufX = now;
            if (_input.GiantBitePressed) _bufB = now;
            if (_input.GiantPouncePressed) _bufRT = now;

            // Space is the jump: never while swimming.
            if (_input.GiantJumpPressed && !swim) _bufA = now;

            // Out of the water he can rise high on his legs.
            cb.high = !swim && _input.GiantWingL > 0.3f;

            // High on his legs and asked to move: push him up to his walking
            // pace. Only add pace, never take it away.
            if (cb.high && _motor.Grounded && _rb != null && _cDo == CrocDo.None && !_tnOn)
            {
                Vector3 hv = _rb.linearVelocity; Vector3 flat = new Vector3(hv.x, 0f, hv.z);
                // The walking cap rises with size: about 7.6 at scale 1 and about 11.5 at scale
                // 12.
                float cap = 6f + 1.6f * Mathf.Sqrt(Mathf.Max(1f, CrocScale));
                if (flat.magnitude < cap && _input.Move.sqrMagnitude > 0.04f)
                {
                    // The push is twice the cap per second, so from a standstill he reaches the
                    // cap in about half a second. The cap test comes before the push, so he may
                    // overshoot by at most one frame's step.
                    flat += new Vector3(fwd.x, 0f, fwd.z) * (cap * 2f * Time.deltaTime);
                    hv.x = flat.x; hv.z = flat.z; _rb.linearVelocity = hv;
                }
            }

            // One reading of the rig's airborne state feeds both the body
            // and the landing.
            CrocAir(cb, L);
            CrocHurt(now, cb);

            // The dive state is copied into the body every frame. CrocDive writes it in the fixed
            // step, so the body shows the latest settled depth.
            cb.sink = _cSink;
            cb.sinkRate = _cSinkV;
            cb.lurkAt = LurkSink;   // the resting figure: his standing depth
            cb.swim = SwimPace;

            StepCrocDo(now, cb, mt);
            // A move counts as finished for new input once its hold time is over, even while its
            // recovery still plays. This lets the next stroke cut the recovery short.
            bool idle = _cDo == CrocDo.None || now >= _cAt + _cF;
            if (_cDo == CrocDo.None && !swim) PivotFace();

            // The grab button lets go of what he holds, unless he is rolling it.
            if (_input.GiantGrabPressed && _wHeld && _cDo != CrocDo.Roll) Release(Vector3.zero, false);

            CrocTail(now, cb, fwd, mid, L, mt, idle);
            // After a tail swipe, bite, pounce and jump wait out the swipe's chain window, so a
            // chained swipe is not cut off by another stroke.
            bool turning = now < _tailAt + cb.SwipeChainIn;

            // Bite: the roll when holding, the snap otherwise.
            // Pounce: the burst in the water, the lunge on land.
            if (Waiting(_bufB, now) && idle && !turning)
            {
                // Setting the buffer to -9 consumes the press, since Waiting can never accept it
                // again.
                _bufB = -9f;
                if (_wHeld) StartCroc(CrocDo.Roll, now, 0.22f, BwFat, 1.36f, 1.7f, mt);
                else StartCroc(CrocDo.Snap, now, ThrowStrike, 0.15f, 0.32f, 0.62f, mt);
            }
            if (Waiting(_bufRT, now) && idle && !turning && now >= _rtReady)
            {
                // The pounce has its own cooldown, scaled by move time, on top of the idle test.
                _bufRT = -9f; _rtReady = now + 0.6f * mt;
                if (swim) StartCroc(CrocDo.Burst, now, HeaveUp, 0.42f, ApeTrkFitMost, ApeFlipFor, mt);
                else StartCroc(CrocDo.Lunge, now, 0.12f, 0.27f, 0.48f, 0.95f, mt);
            }
            if (Waiting(_bufA, now) && idle && !turning && !swim && _motor.Grounded)
            {   // the croc's jump: only from the ground
                _bufA = -9f;
                StartCroc(CrocDo.Jump, now, 0.11f, 0.12f, 0.2f, 0.32f, mt);
            }
        }

        /// <summary>Joystick and mobile buttons: the same queue as the keys.</summary>
        void CrocAct(int move)
        {
            float now = Time.time;
            if (move == 0) _bufX = now;
            else if (move == 1) _bufB = now;
            else if (move == 2) _bufRT = now;
        }

        void StartCroc(CrocDo d, float now, float wind, float hit, float hold, float end, float mt)
        {
            var cb = (CrocBody)_body;
            Vector3 fwd = _body.Forward, snout = _body.Jaws;
            float L = _body.Length;
            // The body dials for the gesture (not the jump): the wind-up dial
            // shifts hit and hold with it, the recovery dial rescales what
            // follows the hold.
            if (d != CrocDo.Jump && (CrocWindK != 1f || CrocRecoverK != 1f))
            {
                // Example: wind 0.2 with a wind dial of 1.5 gives an offset of 0.1. Wind, hit and
                // hold all move 0.1 later, so the wind-up is longer but the gaps between hit and
                // hold are unchanged. The recovery, end minus hold, is taken before that shift,
                // then scaled by its own dial.
                float off = wind * (Mathf.Clamp(CrocWindK, 0.3f, 3f) - 1f);
                float recovery = end - hold;
                wind += off; hit += off; hold += off;
                end = hold + recovery * Mathf.Clamp(CrocRecoverK, 0.3f, 3f);
            }
            _cDo = d; _cAt = now;
            // Every timing is stored already scaled by size, so later checks compare raw seconds
            // since _cAt.
            _cW = wind * mt; _cH = hit * mt; _cF = hold * mt; _cE = end * mt;
            _cDealt = false; _cHalves = 0;
            // _cSide flips on every start, including the jump, so the roll and body lean alternate
            // from one move to the next.
            _cSide = -_cSide;   // changes sides each time
            Vector3 aimed = fwd;
            switch (d)
            {
                case CrocDo.Snap:
                    AimAtBest(MegaLine, SwallowFor * L, out aimed, _cH);
                    Travel(now + _cW, _cH - _cW + 0.05f * mt, 0.05f * L, aimed);   // the lurch that carries the jaws
                    SwingSfx.Animal("croc_growl", snout, BwFat, 18f, Oswald, 0.3f);
                    break;
                case CrocDo.Lunge:
                    AimAtBest(45f, 0.65f * L, out aimed, _cH);   // a narrow cone
                    Travel(now + _cW, 0.42f * mt, 0.22f * L * CrocWeightK, aimed);
                    SwingSfx.Animal("croc_hiss", snout, BwFat, PlungeClimb, SpinCatch, -1f);
                    break;
                case CrocDo.Burst:
                    AimAtBest(55f, 0.75f * L, out aimed, _cH);   // out of the water
                    Travel(now + 0.6f * _cW, _cH - 0.6f * _cW + 0.1f * mt,
                        0.36f * L * CrocWeightK, aimed);
                    SwingSfx.Sea("resurface", _body.Middle, 0.9f, 20f);
                    break;
                case CrocDo.Roll:
                    // The pin covers wind-up and hit. ReptileFixed damps his horizontal speed
                    // until then.
                    _rmLockUntil = now + _cH;   // held still until the roll lands
                    SwingSfx.Animal("croc_growl", snout, ApeFlipFor, 20f, SpinCatch, 0.2f);   // the roar is the warning
                    break;
                case CrocDo.Jump: break;
            }
            // The strike callback is the sound and kick at the hit. The Contact calls below do the
            // damage.
            if (d != CrocDo.Jump) Strike(_cH, () => CrocContact(d));

            // What this one can do to what it reaches: snap, lunge and burst
            // each take a jaws hold.
            if (d == CrocDo.Snap)
                Contact(_cH, _cH - _cW, 0.1f * mt, SwingContact.Strikes.Jaws, 200f, 14f, 140f, true, "his jaws", t => GripJaws(t, 200f), true);
            else if (d == CrocDo.Lunge)
                Contact(_cH, _cH - _cW, 0.12f * mt, SwingContact.Strikes.Jaws, 240f, 18f, 160f, true, "his lunge", t => GripJaws(t, 240f), true);
            else if (d == CrocDo.Burst)
                Contact(_cH, _cH - 0.6f * _cW, 0.12f * mt, Both(Parts(SwingContact.Strikes.Jaws), Parts(SwingContact.Strikes.Head)), 280f, MegaLine, 180f, true, "his ambush", t => GripJaws(t, 280f), true);

            cb.doing = d;
            Say("crocodile: " + d.ToString().ToLowerInvariant());
        }

        void StepCrocDo(float now, CrocBody cb, float mt)
        {
            if (_cDo == CrocDo.None) { cb.doing = CrocDo.None; cb.rollDeg = float.NaN; return; }
            float t = now - _cAt;
            // The extra 0.3 s past the end is a safety net if the end test at the bottom is
            // missed, for example when a frame skips past it.
            if (t > _cE + 0.3f) { _cDo = CrocDo.None; cb.doing = CrocDo.None; cb.rollDeg = float.NaN; return; }

            float windK, hitK, followK, on;
            SwingHeave.Beats(t, _cW, _cH, _cF, _cE, out windK, out hitK, out followK, out on);
            cb.doing = _cDo; cb.windK = windK; cb.hitK = hitK; cb.followK = followK; cb.on = on;
            cb.side = _cSide;

            Vector3 fwd = _body.Forward, snout = _body.Jaws, mid = _body.Middle;
            float L = _body.Length;
            switch (_cDo)
            {
                case CrocDo.Roll:
                    // A small wind-up back, two full turns, then one short
                    // overshoot that decays to nothing at the end.
                    float roll;
                    // The wind-up leans back to -18 degrees on the side's opposite sense.
                    if (t < _cW) roll = -18f * windK;
                    else if (t < _cH)
                    {   // eased both ends: no angular jump where the wind-up meets the flip
                        float k = (t - _cW) / Mathf.Max(0.001f, _cH - _cW);
                        // This is the smootherstep curve 6k^5-15k^4+10k^3, which has zero slope
                        // and curvature at both ends. At k=0 the roll is -18, at k=1 it is 720,
                        // two full turns.
                        roll = -18f + (720f + 18f) * (k * k * k * (k * (6f * k - 15f) + 10f));
                    }
                    else
                    {   // one crest forward, decaying to nothing at E
                        float k = Mathf.Clamp01((t - _cH) / Mathf.Max(0.001f, _cE - _cH));
                        // The sine times (1-k) rises and then falls back to 0 at k=1, so the roll
                        // ends exactly at 720 with no pop.
                        roll = 720f + PlungeClimb * Mathf.Sin(k * Mathf.PI) * (1f - k);
                    }
                    cb.rollDeg = _cSide * roll;
                    // Shifting by 18 makes the first half-turn count from the wind-up pose. The
                    // clamp to 4 caps the count at two full turns, so the overshoot adds no extra
                    // cue.
                    int halves = Mathf.Clamp(Mathf.FloorToInt((roll + 18f) / 180f), 0, 4);
                    if (halves > _cHalves)
                    {   // each half-turn past the wind-up
                        _cHalves = halves;
                        SwingSfx.Animal("croc_roll", snout, BwFat, 18f, SpinCatch, 0.15f);
                        float waterY; bool onIce;
                        if (SwingSwim.Holding && SwingSwim.SurfaceAt(mid, out waterY, out onIce))
                            SwingBoats.Splash(new Vector3(mid.x, waterY, mid.z), Vector3.zero,
                                Mathf.Clamp(0.35f * Mathf.Clamp(CrocScale, 1f, 12f), 0.6f, 3f));   // a roll in the water splashes
                        else Shake(0.25f);
                    }
                    break;

                case CrocDo.Jump:
                    {   // His own jump, once the wind-up is done.
                        // _cDealt makes the jump fire at most once per move.
                        if (t >= _cW && !_cDealt)
                        {
                            _cDealt = true;
                            // Only off the ground, and only right after the wind-up.
                            if (_motor.Grounded && _rb != null && t - _cW < 0.3f)
                            {
                                float apex = CrocJump * Mathf.Max(0.5f, _body.Height)
                                    * Mathf.Clamp(LeapK, 0.2f, 4f) * CrocWeightK;
                                Vector3 v = _rb.linearVelocity;
                                // The launch speed comes from the apex height: v = sqrt(2·g·h).
                                // For example, g 20 and apex 2.5 give 10 m/s. Gravity is floored
                                // at 1 so a zero setting still leaves a lift.
                                v.y = Mathf.Sqrt(2f * Mathf.Max(1f, _motor.gravity) * apex);
                                _rb.linearVelocity = v;
                                // Without telling the motor, its grounding would snap him back
                                // down on the next step.
                                _motor.LeaveGroundForImpulse();
                                SwingSfx.Animal("croc_slide", mid, ApeSpinFor, PlungeClimb, SpinCatch, -1f);
                                Say($"crocodile jumps: {apex:0.0} m apex");
                            }
                        }
                        break;
                    }

                case CrocDo.Burst:
                    {   // The strike breaks the surface: one splash at reach, another at follow.
                        // The reach splash falls midway between the end of the wind-up and the
                        // hit. _cHalves is reused here as a splash stage counter.
                        float hit = 0.5f * (_cW + _cH);
                        if (_cHalves == 0 && t >= hit)
                        {
                            _cHalves = 1;
                            BurstSplash(snout, fwd, SwallowFor);
                            // No water, no splash: on land the surface test misses and
                            // BurstSplash is silent.
                            SwingSfx.Sea("splash", snout, 0.9f, 26f); Kick(8f);
                        }
                        if (_cHalves == 1 && t >= _cF)
                        {
                            _cHalves = 2;
                            BurstSplash(mid, fwd, SpinCatch);
                            SwingSfx.Sea("impact_water", mid, 1f, 30f); Shake(0.5f);
                        }
                        break;
                    }
            }

            // The move is cleared once its full end time has passed, and so are the body's state
            // and the roll angle.
            if (t >= _cE) { _cDo = CrocDo.None; cb.doing = CrocDo.None; cb.rollDeg = float.NaN; }
        }

        /// <summary>What a croc strike does when it lands.</summary>
        void CrocContact(CrocDo d)
        {
            if (!IsCroc) return;
            Vector3 fwd = _body.Forward, snout = _body.Jaws;
            float L = _body.Length;
            switch (d)
            {
                case CrocDo.Snap:
                    SwingSfx.Animal("croc_snap", snout, ApeFlipFor, 18f, SpinCatch, -1f);
                    Kick(-2.5f);
                    break;

                case CrocDo.Lunge:
                    SwingSfx.Animal("croc_snap", snout, 1.4f, 20f, 0.78f, -1f); Kick(-4f);
                    break;

                case CrocDo.Burst:
                    SwingSfx.Animal("croc_snap", snout, RoomHeadroom, ApeAimPlant, 0.76f, -1f); Kick(-4f);
                    break;

                case CrocDo.Roll:
                    // The roll flings what he holds.
                    if (_wHeld) { KillHeld(fwd); Release(Vector3.zero, false); BlowWeight(260f, true, snout); }
                    break;
            }
        }

        /// <summary>The splash his body raises on the surface - no surface, no splash.</summary>
        void BurstSplash(Vector3 at, Vector3 fwd, float k)
        {
            float waterY; bool edgeIce;
            if (!SwingSwim.SurfaceAt(at, out waterY, out edgeIce)) return;
            float cs = Mathf.Clamp(CrocScale, 1f, 12f);
            SwingBoats.Splash(new Vector3(at.x, waterY, at.z), fwd * (4f * k * Mathf.Sqrt(cs)),
                Mathf.Clamp(k * 0.6f * cs, SpinCatch, 5f));
        }

        /// <summary>His tail swipe: a chain of up to three, the third the big one.</summary>
        void CrocTail(float now, CrocBody cb, Vector3 fwd, Vector3 mid, float L, float mt, bool free)
        {
            float chainWin = cb.SwipeChainIn, chainHold = cb.SwipeFor;
            float chainEnd = (_tailBig ? 0.25f : 0.1f) * mt;
            // The chain resets once the last swipe's hold and its tail-off have both passed with
            // no further press. The big swipe's tail-off is longer.
            if (_tailN > 0 && now > _tailAt + chainHold + chainEnd) _tailN = 0;   // nobody asked for another
            // Only a press made after the last swipe, plus a margin, can start or extend a chain,
            // so one press never fires two swipes.
            bool chain = _bufX > _tailAt + JumpCoilRun && (Waiting(_bufX, now) ||
                (_tailN > 0 && now < _tailAt + chainHold));
            if (!chain) return;
            bool reset = _tailN == 0 && free && now >= _tailAt + chainHold + chainEnd;
            bool again = _tailN > 0 && _tailN < 3 && now >= _tailAt + chainWin;
            // A swipe waits for any stroke still short of its hold time.
            if ((!reset && !again) || (_cDo != CrocDo.None && now < _cAt + _cF)) return;
            _bufX = -9f; _tailN++;
            // The third swipe in a chain is the big one and scales the body's swing by 1.35.
            _tailBig = _tailN == 3; _tailSide = -_tailSide;
            cb.Swipe(_tailSide, _tailBig ? 1.35f : 1f);
            _tailAt = now;

            // The blow lands at the turn.
            float at = cb.SwipeStrikeIn;
            if (_tailBig)
                Contact(at, GrabHunt * at, 0.2f * mt, SwingContact.Strikes.Tail, 300f, 45f, 140f, true, "his tail", null, true);
            else
                Contact(at, 0.6f * at, 0.15f * mt, SwingContact.Strikes.Tail, 230f, 30f, BlowWeightFrom, true, "his tail", null, true);

            SwingSfx.Scene("whoosh", mid - fwd * (AimHold * L), _tailBig ? RoomHeadroom : ApeFlipFor, 20f, 22000f);
            SwingSfx.Animal("croc_slide", mid, ApeSpinFor, 14f, SpinCatch, -1f);
        }

        /// <summary>
        /// The rig's airborne state: the body trails while in the air, and the
        /// landing is felt - by the body, the camera, and whoever is under him.
        /// </summary>
        void CrocAir(CrocBody cb, float L)
        {
            // Water counts as ground here, so paddling never builds air time.
            bool air = _motor != null && !_motor.Grounded && !SwingSwim.Holding
                       && !Wet && _rb != null;   // in the water he is not in the air
            if (air) { _cAirFor += Time.deltaTime; _cFallV = _rb.linearVelocity.y; }
            else
            {
                // Both landing branches need more than 0.15 s of air, so a small hop or a step
                // down stays silent.
                if (_cAir && _cAirFor > 0.15f && (SwingSwim.Holding || Wet))
                {   // came down in the water
                    CrocInWater(Mathf.Max(0f, -_cFallV), _body.Middle);
                }
                else if (_cAir && _cAirFor > 0.15f)
                {
                    float drop = Mathf.Max(0f, -_cFallV);
                    cb.Land(drop);
                    Vector3 at = _rig.transform.position;
                    // Hardness is 0 at the heavy threshold and reaches 1 at 10 m/s past it.
                    float hard = Mathf.Clamp01((drop - PlungePullG) / 10f);
                    if (drop > PlungePullG)
                        SwingSfx.Scene("land_heavy", at, 1f + 0.6f * hard, 30f, 22000f);
                    if (hard > 0.12f)
                    {
                        Shake(0.35f + SpinCatch * hard);
                        Contact(0f, 0f, 0.2f, Both(Parts(SwingContact.Strikes.Feet), Parts(SwingContact.Strikes.Body)),
                            90f + 160f * hard, 20f, 30f + 90f * hard, hard > AimHold, "his landing", null, true);   // a hard landing hits what is under his feet and body
                    }
                    Say($"crocodile lands at {drop:0.0} m/s");
                }
            }

            // Air time is reset only after the landing branches have read it.
            if (!air) _cAirFor = 0f;
            _cAir = air;
            cb.air = air && _cAirFor > 0.08f;   // a step off the bank is not a leap
            if (_rb != null) cb.airVel = _rb.linearVelocity;
        }

        /// <summary>Flinch once on each new hit he takes, to alternating sides.</summary>
        void CrocHurt(float now, CrocBody cb)
        {
            float at = SwingPlayerDamage.HurtAt;
            if (at == _hurtSeen) return;
            // Only a newer hurt time that is still fresh counts. A stale one is marked as seen but
            // brings no flinch.
            bool landed = at > _hurtSeen && now - at < 0.25f;
            _hurtSeen = at;
            if (!landed) return;
            _hurts++;
            // The parity of the hurt count alternates the flinch side.
            cb.Flinch((_hurts & 1) == 0 ? 1f : -1f, 1f);
            SwingSfx.Animal("croc_hurt", _body.Jaws, BwFat, 18f, SpinCatch, 0.2f);
        }

        /// <summary>Ask to carry the player along the strike, at the strike's pace; ReptileFixed settles it.</summary>
        void Travel(float at, float seconds, float dist, Vector3 dir)
        {
            // The carry is flat. The vertical is owned by the jump and the dive.
            dir.y = 0f;
            // Nothing finite to ask: keep what was asked before.
            if (dist <= 0f || seconds <= 0f || dir.sqrMagnitude < 1e-6f) return;
            _rmAt = at; _rmFor = seconds; _rmDist = dist; _rmDir = dir.normalized;
        }

        /// <summary>The reptiles' carry and pin, after the physics has had its say: add pace along the strike, hold him still while pinned.</summary>
        void ReptileFixed(float dt)
        {
            if (_rb == null || _motor == null || dt <= 0f) return;
            // Only add where he is going slower than the blow's asked pace:
            // never back, never on top of running.
            bool live = _body != null && _form != null
                        && (_phase == Phase.Giant || _phase == Phase.Growing)
                        && !SwingPlayerDamage.Dead;
            bool croc = live && IsCroc;
            bool snake = live && _body is SnakeBody && _form.name == "SNAKE";
            // Once the croc is gone the rig must not stay submerged.
            if (!croc) { _cSink = 0f; _cSinkV = 0f; _cUnderSaid = false; }
            if (!croc && !snake)
            {   // the carry and pin belonged to the body that asked
                _rmFor = 0f; _rmLockUntil = -9f;
                return;
            }
            float now = Time.time;
            Vector3 v = _rb.linearVelocity;
            bool drove = false;
            if (_rmFor > 0f)
            {
                float k = (now - _rmAt) / _rmFor;
                if (k >= 0f && k <= 1f)
                {
                    // The pace ramps in over the first 16% of the carry with smoothstep.
                    float s = Mathf.Clamp01(k / 0.16f);
                    s = s * s * (3f - 2f * s);
                    // The eased pace targets the asked distance and fades out
                    // as the move ends.
                    float target = _rmDist / (0.573f * _rmFor) * s * (1f - GrabHunt * k);
                    float along = v.x * _rmDir.x + v.z * _rmDir.z;
                    // Only the shortfall along the carry direction is added, so a faster run is
                    // never slowed.
                    if (along < target)
                    {
                        v.x += _rmDir.x * (target - along);
                        v.z += _rmDir.z * (target - along);
                        drove = true;
                    }
                }
                else if (k > 1f) _rmFor = 0f;
            }
            // The pin: damp his horizontal speed while no carry is running.
            if (now < _rmLockUntil && (_rmFor <= 0f || now < _rmAt))
            {
                // Damping by exp(-12·dt) does not depend on the frame rate: about 18% of the speed
                // is lost per 1/60 s step.
                float stopX = Mathf.Exp(-12f * dt);
                v.x *= stopX; v.z *= stopX; drove = true;
            }
            if (drove) _rb.linearVelocity = v;
            if (croc) { CrocDiveStep(dt, now); CrocClamber(); }
            if (snake) SnakeClimbFixed(dt);
        }

        /// <summary>His depth follows his live input: rise and sink buttons move him, letting go settles him back to his standing depth. His vertical velocity is driven toward that depth.</summary>
        void CrocDiveStep(float dt, float now)
        {
            Vector3 p = _rb.position;
            float top;
            bool own;
            if (!SwingSwim.Holding || !SwingSwim.SurfaceAt(p, out top, out own))
            {                                             // back on the land: all fours, level
                _cSink = Mathf.MoveTowards(_cSink, 0f, 2f * dt);
                _cSinkV = 0f;
                return;
            }
            // Bigger bodies dive more gently.
            float cs = Mathf.Clamp(CrocScale, 1f, 12f), cr = Mathf.Sqrt(cs / 5f);
            float rate = CrocDiveRate * cr;
            float rest = LurkSink;   // his standing depth
            float move = _input.GiantRiseHeld ? -1f : _input.GiantSinkHeld ? 1f : 0f;
            // The burst rises all the way up before it strikes.
            if (_cDo == CrocDo.Burst && now < _cAt + _cH)
            {
                move = -1f;
                // The rise is fast enough to clear the current sink before the hit, with a floor
                // of 0.08 s. It never goes below the normal rate or above four times it.
                rate = Mathf.Min(4f * rate, Mathf.Max(rate, _cSink / Mathf.Max(0.08f, _cAt + _cH - now)));
            }
            // Velocity moves toward the target within about 0.33 s, which gives the dive some
            // weight instead of snapping.
            _cSinkV = Mathf.MoveTowards(_cSinkV, move * rate, (rate / 0.33f) * dt);
            _cSink += _cSinkV * dt;
            // Near the rest depth and nobody asking: ease back onto it.
            if (move == 0f && Mathf.Abs(_cSink - rest) < AimHold * rest && Mathf.Abs(_cSinkV) < 0.5f * rate)
                _cSink = Mathf.MoveTowards(_cSink, rest, (0.5f * cr) * dt);

            // Never above the surface, never below the floor he can reach.
            float most = CrocMostSink(p, top, own);
            // Vertical velocity into a limit is zeroed so he does not press against it and bounce.
            if (_cSink < 0f) { _cSink = 0f; if (_cSinkV < 0f) _cSinkV = 0f; }
            if (_cSink > most) { _cSink = most; if (_cSinkV > 0f) _cSinkV = 0f; }
            {
                // A cue each time his head goes under or comes back up.
                float cueAt = 0.088f * cs;
                // The two thresholds are apart, under at 0.088·scale and up at half that, so small
                // bobbing does not repeat the cues.
                if (!_cUnderSaid && _cSink > cueAt)
                {
                    _cUnderSaid = true;
                    SwingSfx.Sea("submerge", p + Vector3.up, GrabHunt, 18f);
                }
                else if (_cUnderSaid && _cSink < 0.5f * cueAt)
                {
                    _cUnderSaid = false;
                    SwingSfx.Sea("resurface", p + Vector3.up, GrabHunt, 18f);
                }
            }

            // The height his pivot rides at on the surface, by his pitch, and
            // the dive below it.
            float surface = top - Mathf.Lerp(ApeCarTop, SpinCatch, Mathf.Clamp01((90f - SwingSwim.PitchDeg) / 90f));
            float dive = Mathf.Max(0f, _cSink - rest);
            float want = surface - dive;
            // Near the surface he is driven only when diving or sunk too low, so the buoyancy and
            // motor keep control while floating.
            if (dive > 0f || p.y < surface - 0.2f)
            {   // one clamped step toward the target height
                var vv = _rb.linearVelocity;
                // The term 4 times the height error, minus the sink velocity, follows the dive
                // without lag. It is clamped to ±8 so a large gap does not launch him.
                vv.y = Mathf.Clamp((want - p.y) * 4f - (dive > 0f ? _cSinkV : 0f), -8f, 8f);
                _rb.linearVelocity = vv;
            }
        }

        /// <summary>The deepest his pivot may sink: the ground below, the sea bed where there is one, and the world floor outside the pond. In the pond he may always reach his standing depth.</summary>
        float CrocMostSink(Vector3 p, float top, bool own)
        {
            float bed = float.NegativeInfinity;
            RaycastHit hit;
            // The ray starts half a unit above the water so it never begins inside the ground.
            var origin = new Vector3(p.x, top + 0.5f, p.z);   // never from inside whatever he is standing on
            if (Physics.Raycast(origin, Vector3.down, out hit, 80f, _motor.environmentMask, QueryTriggerInteraction.Ignore))
                bed = hit.point.y;
            // The pond test takes world units multiplied by 6.76, so the two scales must stay in
            // step.
            bool waterBody = SwingCentralPark.IsInPond(p.x * U, p.z * U);
            if (!waterBody && SwingOpenSea.Ready)
                bed = Mathf.Max(bed, SwingOpenSea.BedY(p.x, p.z));
            if (!waterBody) bed = Mathf.Max(bed, -20.571007f);   // the world floor
            if (float.IsNegativeInfinity(bed)) bed = top - 4f;   // nothing measured at all: never bottomless
            float cs = 0.16f * Mathf.Clamp(CrocScale, 1f, 12f);
            float ground = waterBody ? LurkSink : 0f;   // in the pond: at least his standing depth
            // The clearance takes 2.6 times the scaled body plus 0.3 from the depth to the bed, so
            // his body never passes through the floor.
            return Mathf.Max(ground, top - bed - 2.6f * cs - 0.3f);
        }

        /// <summary>The snake's strokes, from the same buttons: strike, lunge or wall leap, wrap or swallow, and the hiss.</summary>
        void SnakeMoves(float now)
        {
            var s = ((SnakeBody)_body).Snake;
            if (s == null) return;
            Vector3 fwd = _body.Forward, snout = _body.Jaws;
            float L = _body.Length;
            // The snake's move time scales with his length over 3.6, clamped from 1 up.
            float mt = SwingHeave.MoveTime(Mathf.Clamp(SnakeLength / 3.6f, 1f, PlungeClimb));
            if (_input.GiantSwipePressed) _bufX = now;
            if (_input.GiantBitePressed) _bufB = now;
            if (_input.GiantPouncePressed) _bufRT = now;
            SnakeHurt(now, s);
            // When a strike's wind-up ends, carry him along its aim - unless
            // that moment was missed by too much.
            if (_snRootAt > 0f && now >= _snRootAt)
            {
                // A carry more than 0.3 s late is dropped, not run.
                bool keep = now - _snRootAt <= 0.3f; _snRootAt = -9f;
                if (keep) Travel(now, (_snLong ? AimHold : 0.25f) * mt,
                    (_snLong ? 0.14f : 0.04f) * L, _snAim);
            }
            // One strike at a time, and none while wrapping.
            int stage = s.StrikeStage;
            // Strike stages 1 and 2 are a strike in progress. Stage 0 or 3 and up means free.
            bool idle = !s.Wrapping && (stage == 0 || stage >= 3);
            if (Waiting(_bufX, now) && idle && !OnWall)
            {
                _bufX = -9f;
                SnakeStrike(s, fwd, L, mt, false);
            }
            if (Waiting(_bufRT, now) && now >= _rtReady)
            {
                if (OnWall)
                {   // the wall leap
                    _bufRT = -9f; _rtReady = now + ApeSpinFor;
                    _wallLunge = true; _wallPushed = false; _wallLungeAt = now;
                    // The normal read at the start, while still against the wall.
                    _wallN = _motor.ClimbNormal;
                }
                else if (idle)
                {
                    _bufRT = -9f; _rtReady = now + 0.9f * mt;
                    SnakeStrike(s, fwd, L, mt, true);   // the long lunge
                }
            }
            if (Waiting(_bufB, now) && !s.Wrapping)
            {
                // Swallow or wrap only between strikes.
                if ((stage == 0 || stage == 4) && now >= _bReady)
                {
                    _bufB = -9f; _bReady = now + AimHold;
                    if (Held) Swallow();
                    else if (!OnWall) SnakeWrap(s, fwd, snout, L, mt);
                }
            }
            if (s.Wrapping)
            {
                if (!s.WrapCrushed)
                {   // held still while he coils, unless a carry is running
                    if (!(_rmFor > 0f && now < _rmAt + _rmFor))
                        _rmLockUntil = Mathf.Max(_rmLockUntil, now + 0.1f);
                }
                else if (_input.Move.sqrMagnitude > 0.3f) s.Unwrap();   // moving ends the crush
            }
            if (now >= _ltReady && EmoteAsked(now))
            {   // the hiss: no queue, just the gesture and the sound
                _ltReady = now + 3.5f;
                _body.Act(3); Roar(snout, 0.6f);
            }
            s.Glide = _leaping;
        }

        /// <summary>One strike, two shapes: the short strike and the long lunge. The jaws take a grip on what they reach if it is light enough.</summary>
        void SnakeStrike(SwingSnake s, Vector3 fwd, float L, float mt, bool lunge)
        {
            float ind = (lunge ? 0.26f : 0.15f) * mt
                * Mathf.Clamp(SnakeWindK, 0.3f, 3f);
            Vector3 ray;
            AimAtBest(lunge ? MegaLine : 35f, (lunge ? GrabHunt : SwallowFor) * L, out ray, ind + 0.1f);
            Vector3 aim = s.Snout + ray * ((lunge ? 0.3f : 0.2f) * L);   // through the body, so it reaches forward
            // The carry and contact are set up only when the snake accepts the strike.
            if (!s.Strike(aim, () => Strike(0f, () => SnakeBite(lunge)), ind)) return;
            float weight = lunge ? 220f : 180f;
            Contact(ind, 0.3f * ind, (lunge ? 0.3f : 0.22f) * mt, Both(Parts(SwingContact.Strikes.Jaws), Parts(SwingContact.Strikes.Head)),
                90f, 22f, 35f, true, lunge ? "his lunge" : "his strike",
                t => t.part.edge == SwingContact.Edge.Bite && GripTake(t) && Weighed(weight, t), false);
            _snRootAt = Time.time + ind;   // the carry starts once the wind-up is done
            _snLong = lunge; _snAim = ray;
            Say(lunge ? "snake: lunge" : "snake: strike");
        }

        /// <summary>The jaws close: a kick and a fling forward.</summary>
        void SnakeBite(bool lunge)
        {
            if (_body == null || !(_body is SnakeBody)) return;
            Vector3 fwd = _body.Forward, snout = _body.Jaws;
            float L = _body.Length;

            Kick(lunge ? -4f : -2.5f);
            Fling(fwd);
        }

        /// <summary>The wrap: he coils around what he aimed at, or straight ahead, and travels to it if it is farther than the coil reaches.</summary>
        void SnakeWrap(SwingSnake s, Vector3 fwd, Vector3 jaws, float L, float mt)
        {
            float tight = s.WrapTight(0.6f);
            Vector3 side = _rig.transform.position;   // the rig before the coil
            float ahead = 0.36f * mt;
            Vector3 dir;
            bool hit = AimAtBest(50f, 0.32f * L, out dir, ahead);
            Vector3 aim = jaws + dir * (0.05f * L);
            Vector3 ray;
            if (hit && AimedAt(out ray)) aim = ray;
            else hit = false;
            // The aim point takes the rig's height, so distance and travel are measured flat.
            aim.y = side.y;   // closes at the rig's height, never the snout's
            Vector3 to = aim - side; to.y = 0f;
            float dist = to.magnitude;
            // Only the part beyond the coil's reach is carried: the coil covers its reach figure
            // times the wrap tightness.
            float arc = Mathf.Max(0f, dist - ApeFlipFor * tight);
            if (!s.Wrap(aim, tight, mt, () => Strike(0f, () => SnakeCrush(aim, tight))))
                return;
            // Carry him the rest of the way the coil does not reach.
            if (arc > 0.3f) Travel(Time.time, 0.3f * mt, arc, to / Mathf.Max(1e-3f, dist));
            Say(hit ? "snake: wrap" : "snake: wrap (nobody in reach)");
        }
    }
}
