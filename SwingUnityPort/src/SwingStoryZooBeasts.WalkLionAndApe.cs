/*
 * Places the lion, silverback, croc, swimmer, monkey and lioness for a stage, then runs each
 * resident as a beat-driven state machine: WalkStage resets positions and beats, Scare starts a
 * resident's one-shot event only from its resting beat, and StepLion, StepLioness and StepApe
 * advance the beats each frame on the timers _lionT and _apeT. Flags kept per resident in _scareOn
 * and _scared, indexed by Who, make each event play at most once. The shared _marks list is
 * cleared and refilled for every walk order. The ape's beats only write fields such as _apeFeet,
 * _apeYaw and _apeRear, and ApePose applies them to the body afterwards in the same frame.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryZooBeasts : MonoBehaviour
    {
        /// Puts every resident back at its place for the given stage.
        void WalkStage(int stage)
        {
            // Only scares in progress are cleared; _scared is left as it is, so an event already
            // played or missed stays done across stages.
            for (int i = 0; i < 3; i++) _scareOn[i] = false;
            _lionFedAt = _apeFedAt = _crocFedAt = false;

            // the lion: the lair at stage 0, a pace along the glass every other time
            if (_lion != null && !_lion.Down)
            {
                _lion.Attacking = false;
                // Scare only accepts the lion from LionSt.Lair, so its growl can start only at
                // stage 0; later stages start it pacing from the middle of the pace line.
                if (stage == 0) { _lion.Place(LionLair, FaceGlass(0, LionLair)); _lion.Do(SwingBigCat.Doing.Lie); _lion.LookAt(_lookHim); _lionSt = LionSt.Lair; }
                else { _lion.Place((LionPaceA + LionPaceB) * 0.5f, YawOf(LionPaceB - LionPaceA)); _lion.Pace(LionPaceA, LionPaceB); _lion.LookAt(null); _lionSt = LionSt.Pace; }
                _lionT = 0;
            }
            if (_ape != null && _ape.root != null && !_ape.Out)
            {
                // the top frame at stage 0, the den after
                Vector3 home = stage == 0 ? ApeTop : ApeDen;
                // Room 1's glass sets the facing, and the same yaw is both placed and driven so
                // the body and the target agree.
                float yaw = FaceGlass(1, home);
                // Undrive before Place, then Drive again, so the body is moved to home rather than
                // pulled back toward the previous drive target.
                _ape.Undrive();
                _ape.Place(home, yaw, 0);
                _ape.Drive(home, yaw);
                // ApePose drives from these fields each frame, so they must match the placement or
                // the ape would walk back to its old spot.
                _apeFeet = home; _apeYaw = yaw;
                _apeSpeed = 0; _apeLeaping = _apeLanding = false;
                // Rear and its target both start at 1, so the SmoothDamp in ApePose begins
                // settled.
                _apeRear = _apeRearTo = 1; _apeFL = _apeFR = null;
                _apeCrouch = 0; _apePitch = 0; _apeEats = false; _apeLook = null;
                // Only ApeSt.Top accepts the silverback's scare, so that event is possible at
                // stage 0 only.
                _apeSt = stage == 0 ? ApeSt.Top : ApeSt.Den;
                _apeT = 0;
            }
            if (_croc != null && _croc.root != null && !_croc.limp)
            {
                _croc.Place(CrocRest, CrocRestYaw);
                _croc.keep = _keepCrocPen;
                _crocHold = CrocRest;
                // floating only when the rest spot is in the pool, then settled there
                bool floats = InPool(CrocRest);
                _croc.floating = floats;
                if (floats) _croc.waterY = _waterY;
                CrocStillOrders(_croc, floats, CrocRestYaw);
                // A run of fixed 0.05 s steps settles the croc at rest before the first real
                // frame.
                for (int i = 0; i < SettleSteps; i++) _croc.Step(0.05f, false);
                _crocSt = CrocSt.Rest; _crocT = 0;
            }
            // At stage 0 the swimmer waits for the croc's scare; later it is gone and counted as
            // passed, and with no swimmer at all it is counted as passed too.
            if (_swim != null && _swim.root != null) { _swim.Show(false); _swimSt = stage == 0 ? SwimSt.Ready : SwimSt.Gone; _swimPassed = stage != 0; }
            else _swimPassed = true;
            // The monkey stays Unborn through stages 0 and 1 and is Done from stage 2.
            if (_monkey != null && _monkey.root != null) { _monkey.Show(false); _monkeySt = stage < 2 ? MonkeySt.Unborn : MonkeySt.Done; }
            _monkeyZapped = null; _monkeyNoWayAt = -1f;
            if (_lioness != null && !_lioness.Down)
            {
                // Lying sets beat 0; LionessPace sets beat 1.
                if (stage == 0) { _lioness.Do(SwingBigCat.Doing.Lie); _lionessSt = 0; }
                else LionessPace();
            }
        }

        /// Starts a resident's scare once; a call before the scene is ready only marks it done.
        public void Scare(Who w)
        {
            int i = (int)w;
            // A call before the scene is ready marks the event done, so it can never play later.
            if (!Ready("Scare(" + w + ")")) { _scared[i] = true; return; }
            // One-shot guard: an event in progress or already done is ignored.
            if (_scareOn[i] || _scared[i]) return;
            _scareOn[i] = true;
            switch (w)
            {
                case Who.Lion:
                    // A lion not lying in its lair misses the event for good: Missed marks it done
                    // and _scareOn stays set.
                    if (_lion == null || _lion.Down || _lionSt != LionSt.Lair) { Missed(w); return; }
                    // StepLion holds the Still beat for 0.6 s, the same time the sound hold and
                    // the message give.
                    _lionSt = LionSt.Still; _lionT = 0; _lion.LookAt(_lookHim);
                    SwingSfx.Scene("big_cat_growl", _lion.Middle + Vector3.up * 0.3f, 1.1f, 16f, 22000f);
                    SwingStoryZooSound.Hold(0.6f);
                    Say(w, $"a growl in the dark of its pen, {Flat(Him - _lion.Feet):0} m from him; " +
                           $"{0.6f:0.0} s of stillness");
                    break;
                case Who.Silverback:
                    if (_ape == null || _ape.root == null || _ape.Out || _apeSt != ApeSt.Top) { Missed(w); return; }
                    _apeSt = ApeSt.Still; _apeT = 0;
                    SwingSfx.BodyImpact("monkey_branch_shake", _ape.ChestPos, 1f, ApeCreakNear, 0.55f, 1f, CrocRestSink, 0f);
                    SwingStoryZooSound.Hold(ApeStill);
                    Say(w, $"its frame creaks under it, {_apeFeet.y - ApeDen.y:0.0} m up; {ApeStill:0.0} s of stillness");
                    break;
                default:
                    if (_croc == null || _croc.root == null || _croc.limp || _crocSt != CrocSt.Rest) { Missed(w); return; }
                    // The croc's event waits for the swimmer's pass, which is started here if it
                    // has not run yet.
                    if (_swimSt == SwimSt.Ready) StartSwimmer();
                    _crocSt = CrocSt.Wait; _crocT = 0;
                    Say(w, _swimPassed ? "the swimmer has gone by already: the still one's turn"
                                       : "the swimmer's pass first");
                    break;
            }
        }

        /// <summary>
        /// Marks the event done so that a later Scare of the same resident returns at once.
        /// </summary>
        void Missed(Who w) { _scared[(int)w] = true; Say(w, "its event asked for, and it isn't in its place to play it: none"); }

        /// A hit on the glass: logged, the thud played here when the glass makes none of its own,
        /// and the listeners told.
        void GlassHit(Who w, Vector3 at, bool last)
        {
            // Only the last of two hits closes the event; the first leaves it open.
            if (last) _scared[(int)w] = true;
            if (GlassThudOwn) SwingSfx.Scene("shark_glass_thud", at, 1f, 10f, 22000f);
            Say(w, $"on the glass at {At(at)}, {Vector3.Distance(at, Him):0.0} m from him" + (last ? "" : " (the first of two)"));
            // Listeners hear of every hit, last or not.
            onGlassHit?.Invoke(w, at);
        }

        // ----- the lion ------------------------------------------------------------------------
        // the beats: the glass at a run, the pace back, the glass two more times, the slab when fed.
        void StepLion(float dt, Vector3 me)
        {
            var cat = _lion;
            if (cat == null) return;
            var b = _b[0];
            // The level of detail is updated even while the lion is down.
            cat.lod = CatLod(cat.Feet, me);
            if (cat.Down) return;
            // A limp gore body goes limp, stops charging and skips the beats.
            if (cat.Gore != null && cat.Gore.Limp) { b.limp = true; b.charging = false; return; }
            _lionT += dt;
            // Every beat from LionSt.Hunt onward goes to LionHunt, so this relies on the enum's
            // order.
            if (_lionSt >= LionSt.Hunt) { LionHunt(dt, me); return; }
            b.limp = false;
            switch (_lionSt)
            {
                case LionSt.Still:
                    if (_lionT < 0.6f) break;
                    // The run target is a point near the glass, pulled inside the pen with a 1 m
                    // margin.
                    _lionGlass = InPen(0, GlassFeet(0, 1.5f, 2.2f, 0.7f, LionRunLead), 1f);
                    _marks.Clear(); _marks.Add(_lionGlass);
                    cat.Walk(_marks, true);
                    _lionSt = LionSt.Charge; _lionT = 0;
                    Say(Who.Lion, $"off its rock at a run, {Flat(_lionGlass - cat.Feet):0.0} m to the glass");
                    break;
                case LionSt.Charge:
                    // The run goes on until the lion is within LionLeapFrom of its target, has
                    // arrived, or 6 s have passed.
                    if (Flat(_lionGlass - cat.Feet) > LionLeapFrom && !cat.Arrived && _lionT < 6f) break;
                    // The target moves toward the leap point, but by no more than 2.5 m, so the
                    // leap stays near where the run was aimed.
                    _lionGlass += Vector3.ClampMagnitude(InPen(0, GlassFeet(0, 1.5f, 2.2f, 0.7f, LionLeapFor), 1f) - _lionGlass, 2.5f);
                    cat.Leap(_lionGlass, LionLeapFor, _lionLanded);
                    _lionSt = LionSt.Leap; _lionT = 0; _lionPinned = false;
                    break;
                case LionSt.Leap:
                    // The strike pins to the glass once, when the lion gets within LionPinAt
                    // during the leap.
                    if (!_lionPinned && Flat(_lionGlass - cat.Feet) < LionPinAt)
                    { _lionPinned = true; cat.StrikeAt(true, OnGlass(0, _lionGlass, 1.3f)); }
                    // Landing by timer once the leap is over; LionLanded does nothing unless the
                    // beat is still Leap, so a second landing call is ignored.
                    if (_lionT > ApeBlowAt && !cat.Leaping) LionLanded();
                    break;
                case LionSt.AtGlass:
                    if (_pane[0].ok)
                    {   // the mouth kept off the glass
                        float d = _pane[0].Depth(cat.Mouth);
                        // Pushes the body back along the pane's inward normal by the shortfall
                        // plus 3 cm; with the mouth 0.02 m short of GlassSkin it moves 0.05 m.
                        if (d < GlassSkin) cat.Place(cat.Feet + _pane[0].inward * (GlassSkin - d + 0.03f), cat.Yaw);
                    }
                    // A second swipe and hit 0.6 s after landing, since LionLanded already struck
                    // once and cleared _lionSwiped.
                    if (!_lionSwiped && _lionT >= 0.6f)
                    { _lionSwiped = true; cat.StrikeAt(true, OnGlass(0, cat.Feet, 1.3f)); cat.Swipe(); GlassHit(Who.Lion, OnGlass(0, cat.Feet, 1.3f), true); }
                    if (_lionT < LionGlassHold) break;
                    cat.StrikeAt(false, Vector3.zero);
                    // After the hold, a pending feed sends the lion to the slab; otherwise it goes
                    // back to pacing.
                    if (_lionFedAt) LionToFood();
                    else { cat.Pace(LionPaceA, LionPaceB); cat.LookAt(null); _lionSt = LionSt.Pace; _lionT = 0; Say(Who.Lion, "pacing the glass"); }
                    break;
                case LionSt.Pace:
                    // at the glass two more times, only while he is in the room and within 7 m
                    if (_lionReHits < 2 && !_lionFedAt && _lionT >= 2.6f && HeIsIn(0) && Flat(Him - cat.Feet) <= 7f)
                    {
                        // The counter allows at most two leaps back at the glass from pacing, and
                        // none once a feed is pending.
                        _lionReHits++;
                        _lionGlass = InPen(0, GlassFeet(0, 1.5f, 2.2f, 0.7f, LionLeapFor), 1f);
                        cat.LookAt(_lookHim);    // the glass-watching head-lock, as every story leap
                        cat.Leap(_lionGlass, LionLeapFor, _lionLanded);
                        _lionSt = LionSt.Leap; _lionT = 0; _lionPinned = false;
                        Say(Who.Lion, $"at the glass again ({_lionReHits} of {2}), {Flat(Him - cat.Feet):0.0} m from him");
                        break;
                    }
                    break;
                case LionSt.ToFood:
                    // Eating starts on arrival, or after 30 s if the walk never arrives.
                    if (cat.Arrived || _lionT >= 30f) { cat.Do(SwingBigCat.Doing.Eat); _lionSt = LionSt.Eat; _lionT = 0; Say(Who.Lion, "eating"); }
                    break;
            }
        }

        void LionLanded()
        {
            var cat = _lion;
            if (cat == null || _lionSt != LionSt.Leap) return;
            // Pinned stays true so the Leap beat's pin check cannot fire again.
            _lionSt = LionSt.AtGlass; _lionT = 0; _lionSwiped = false; _lionPinned = true;
            cat.Do(SwingBigCat.Doing.Stand);
            cat.StrikeAt(true, OnGlass(0, cat.Feet, 1.3f)); cat.Swipe();
            cat.LookAt(_lookHim);
            cat.Roar();
            GlassHit(Who.Lion, OnGlass(0, cat.Feet, 1.3f), true);
        }

        /// Off the glass to the slab at a walk.
        void LionToFood()
        {
            var cat = _lion;
            if (cat == null || cat.Down) return;
            // Clearing the flag stops the AtGlass and Pace beats from sending the lion to food a
            // second time.
            _lionFedAt = false;
            cat.StrikeAt(false, Vector3.zero);
            _marks.Clear();
            _marks.Add(EatStand(0, cat.Feet, _lionSlab, 1.2f, 1.2f));
            cat.Walk(_marks, false);
            cat.LookAt(_lookLionSlab);
            _lionSt = LionSt.ToFood; _lionT = 0;
            Say(Who.Lion, $"to the slab at a walk, {Flat(_lionSlab - cat.Feet):0.0} m");
        }

        /// A feed stand with the whole body inside the pen, not only the nose on the slab.
        Vector3 EatStand(int room, Vector3 from, Vector3 slab, float back, float margin)
        {
            // The stand sits back from the slab on the approach side: from (5,0,0) to a slab at
            // the origin with back 1.2, d is 5 > 1.5, so p is (1.2,0,0).
            Vector3 to = FlatV(slab - from);
            float d = to.magnitude;
            // Within back + 0.3 m of the slab the animal stays where it is rather than stepping
            // past the slab.
            Vector3 p = d > back + 0.3f ? slab - to / d * back : from;
            // The point is clamped into the pen with the margin and then passed through G.
            return G(InPen(room, p, margin));
        }

        // ----- the lioness ---------------------------------------------------------------------
        void LionessPace()
        {
            var cat = _lioness; var L = Room(3);
            if (cat == null || cat.Down || L == null) return;
            // With no pen the lioness just stands.
            if (!Has(L.pen)) { cat.Do(SwingBigCat.Doing.Stand); _lionessSt = 1; return; }
            // along the pen's long side, kept LionRunLead off each end
            Vector3 span = L.pen.size.x >= L.pen.size.z ? Vector3.right * Mathf.Max(0.5f, L.pen.extents.x - LionRunLead) : Vector3.forward * Mathf.Max(0.5f, L.pen.extents.z - LionRunLead);
            Vector3 mid = L.pen.center; mid.y = cat.Feet.y;
            cat.Pace(G(mid - span), G(mid + span));
            cat.LookAt(null);
            _lionessSt = 1;
        }

        void StepLioness(float dt, Vector3 me)
        {
            var cat = _lioness;
            if (cat == null) return;
            cat.lod = CatLod(cat.Feet, me);
            if (cat.Down || (cat.Gore != null && cat.Gore.Limp)) return;
            // Beat 2 with arrival switches to eating, beat 3; other beats are left to the body's
            // own pacing or lying.
            if (_lionessSt == 2 && cat.Arrived) { cat.Do(SwingBigCat.Doing.Eat); _lionessSt = 3; Say("the lioness", "eating"); }
        }

        // ----- the silverback ------------------------------------------------------------------
        void StepApe(float dt, Vector3 me)
        {
            var a = _ape;
            if (a == null || a.root == null) return;
            var b = _b[1];
            if (a.Dead || a.Gone) return;
            if (a.Out)
            {   // out cold: limp, and any leap ends
                b.limp = true; b.charging = false;
                _apeLeaping = _apeLanding = false;
                return;
            }
            // The first frame after coming round clears limp and resets the walk with ApeUp.
            if (b.limp) { b.limp = false; ApeUp(); }
            _apeT += dt;
            // Every beat from ApeSt.Hunt onward goes to ApeHunt; earlier beats use the walk.
            if (_apeSt >= ApeSt.Hunt) ApeHunt(dt, me);
            else ApeWalkStep(dt, me);
            // Far means the chest is over 70 m away, tested on squared lengths.
            ApePose(dt, (a.ChestPos - me).sqrMagnitude > 70f * 70f);
        }

        /// The walk's standing pose: it reads the fields the active beat wrote for this frame.
        void ApePose(float dt, bool far)
        {
            var a = _ape;
            if (a == null || a.root == null || a.Out) return;
            var grab = _b[1].grab;
            // A carried rider is brought back to the ape's root before the pose is set.
            if (grab != null && grab.Carrying) grab.RiderHome(a.root);
            // Rear eases toward its target with a smooth time of 0.14 s and no speed cap.
            _apeRear = Mathf.SmoothDamp(_apeRear, _apeRearTo, ref _apeRearV, 0.14f, float.PositiveInfinity, dt);
            a.rear = _apeRear; a.fist[0] = _apeFL; a.fist[1] = _apeFR;
            a.open[0] = _apeOpenL; a.open[1] = _apeOpenR;
            a.crouch = _apeCrouch; a.pitch = _apePitch; a.twist = 0f;
            // Air, grips and wall hold are cleared every frame, so this pose cannot hold anything.
            a.airborne = false; a.grip[0] = null; a.grip[1] = null; a.heldWall = null;
            a.busy = _apeEats ? SwingPrimate.Busy.Eat : SwingPrimate.Busy.None;
            a.LookAt(_apeLook);
            a.Drive(_apeFeet, _apeYaw);
            a.Step(dt, far);
        }

        void ApeUp()
        {
            var a = _ape;
            // Ground position from the feet, height from the body, then passed through G.
            Vector3 f = a.Feet; f.y = a.Pos.y;
            _apeFeet = G(f); _apeSpeed = 0; _apeLeaping = _apeLanding = false;
            _apeFR = _apeFL = null; _apeRearTo = 0; _apeCrouch = _apePitch = 0; _apeEats = false;
            // Hunting beats resume through ApeAfterSleep; Top and Den stay; any other walk beat
            // turns to Back.
            if (_apeSt >= ApeSt.Hunt) { ApeAfterSleep(); }
            else if (_apeSt != ApeSt.Top && _apeSt != ApeSt.Den) { _apeSt = ApeSt.Back; _apeT = 0; _apeTurned = true; }
        }

        /// The walk toward a spot, slowed and weaved by sedation. True once he is on the spot.
        bool ApeGo(Vector3 to, float pace, float dt, bool stop, bool roof = false)
        {
            Vector3 d = to - _apeFeet; d.y = 0;
            float dist = d.magnitude;
            // Arrival radius is CrocGlassGap when stopping and 0.6 m otherwise; only a stop zeroes
            // the speed.
            if (dist < (stop ? CrocGlassGap : 0.6f)) { if (stop) _apeSpeed = 0; return true; }
            var body = _b[1].body;
            float k = pace * SwingSedation.Pace(body);
            // Slows into the stop: at 0.5 m the speed is capped at 1.45.
            if (stop) k = Mathf.Min(k, dist * 2.6f + 0.15f);
            // Speeds up at 5 per second and slows at 9 per second.
            _apeSpeed = Mathf.MoveTowards(_apeSpeed, k, (k > _apeSpeed ? 5f : 9f) * dt);
            Vector3 dir = d / dist;
            // Sedation weaves the heading only beyond 2 m, so the final approach is straight.
            float weave = dist > 2f ? SwingSedation.WeaveDeg(body) : 0f;
            if (weave != 0f) dir = Quaternion.Euler(0, weave, 0) * dir;
            // The step never overshoots the target.
            _apeFeet += dir * Mathf.Min(_apeSpeed * dt, dist);
            // On a roof the height moves to the target's at 8 m/s instead of following the ground.
            if (roof) _apeFeet.y = Mathf.MoveTowards(_apeFeet.y, to.y, 8f * dt);
            else _apeFeet = G(_apeFeet);
            return false;
        }

        /// Forward on foot until head or hands would cross the nearest glass;
        /// `held` when the wall takes the way.
        bool ApeToPane(float dt, float pace, out bool held)
        {
            held = false;
            var a = _ape;
            var P = _pane[1];
            Vector3 d = FlatV(_apeGlass - _apeFeet);
            float dist = d.magnitude;
            // Within 5 cm it counts as arrived and stops.
            if (dist < 0.05f) { _apeSpeed = 0; return true; }
            Vector3 dir = d / dist;
            _apeSpeed = Mathf.MoveTowards(_apeSpeed, Mathf.Min(pace, dist * 2.6f + 0.15f), 5f * dt);
            float step = Mathf.Min(_apeSpeed * dt, dist);
            if (P.ok)
            {
                // Cap is how far the head can still move toward the glass before breaking the
                // clearance and skin.
                float cap = P.Depth(a.HeadPos) - ApeHeadClear - GlassSkin;
                // with no fist set, the hands at their walk swing count against the glass too
                if (_apeFL == null)
                    cap = Mathf.Min(cap, Mathf.Min(P.Depth(a.HandPos(0)), P.Depth(a.HandPos(1))) - ApeHandClear - GlassSkin);
                // Into is the part of the walk direction heading into the glass, taken against the
                // pane's inward normal.
                float into = -Vector3.Dot(dir, P.inward);
                if (into > 0.05f && step * into > cap)
                {
                    // The step shrinks so the depth lost equals the cap: cap 0.1 and into 0.5 give
                    // a step of 0.2; under 2 mm counts as held.
                    step = Mathf.Max(0f, cap) / into;
                    held = step < 0.002f;
                    if (held) _apeSpeed = 0;
                }
            }
            _apeFeet = G(_apeFeet + dir * step);
            return false;
        }

        bool ApeLeap(Vector3 to)
        {
            var a = _ape;
            if (_apeLeaping || a == null) return false;
            // Nothing changes when a leap is already running or the body refuses it.
            if (!a.LeapAt(to, _apeLanded)) return false;
            _apeLeaping = true; _apeLanding = false; _apeLeapTo = to; _apeSpeed = 0;
            return true;
        }

        void ApeLanded()
        {
            _apeLeaping = false; _apeLanding = true;
            // The feet snap to the leap's target so the walk resumes from there.
            _apeFeet = _apeLeapTo;
            _apeT = 0;                                  // the squat measures from the touch-down
        }

        /// A named call at the given volume, and the mouth held open while it sounds.
        void ApeVoice(string name, float loud, float near, float mouth = 1f)
        {
            var a = _ape;
            if (a == null || a.root == null) return;
            // Pitch is 0.6 times a random factor between MonkeySize and 1.05.
            SwingSfx.BodyImpact(name, a.HeadPos, loud, near, 0.6f * UnityEngine.Random.Range(MonkeySize, 1.05f), 1f, 0.12f, 0f);
            a.Mouth(mouth);
        }

        bool HeIsIn(int room)
        {
            var L = Room(room);
            if (L == null || !Has(L.inside)) return false;
            Vector3 h = Him;
            // In the room means passing InXZ with 0.5 and standing from 1 m below the floor to 2.5
            // m above the top.
            return InXZ(L.inside, h, 0.5f) && h.y > L.inside.min.y - 1f && h.y < L.inside.max.y + 2.5f;
        }
    }
}
