using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>Silverback and crocodile, as parts of the film: their own story and own act, and their own niche each.</summary>
    public sealed partial class SwingStoryZooBeasts : MonoBehaviour
    {
        void ApeWalkStep(float dt, Vector3 me)
        {
            var p = _ape;
            Vector3 fwd = Fwd(p.Yaw), right = Vector3.Cross(Vector3.up, fwd);
            float k = p.size;
            switch (_apeSt)
            {
                case ApeSt.Top:
                case ApeSt.Den:
                    _apeRearTo = 1f; _apeFL = _apeFR = null;
                    _apeLook = HeIsIn(1) ? (Vector3?)HisHead() : null;
                    if (_apeSt == ApeSt.Den && _apeFedAt) { ApeToFood(); break; }
                    break;

                case ApeSt.Still:
                    _apeLook = HisHead();   // looking at him while he's still
                    if (_apeT >= ApeStill)
                    {
                        // The ladder down its frame: every hold it passes on the way down.
                        _apeHops.Clear();
                        // Starts at index 1 so the hold it already sits on is skipped; stops once
                        // its feet are within CrocBiteShut of the den's height, as there is
                        // nothing left to climb down.
                        for (int i = 1; i < _apeHolds.Count && _apeFeet.y - ApeDen.y > CrocBiteShut; i++)
                        {
                            Vector3 h = _apeHolds[i];
                            // A hold with nothing under it is nothing to step to: where the straight-down ray finds no
                            // floor near it, the hold isn't there to land on.
                            if (h.y - Ground(new Vector3(h.x, h.y + 0.3f, h.z)) >= 0.6f) _apeHops.Add(h);
                        }
                        // keep is always 0 here, so the thinning loop below never runs and any
                        // list with holds is cleared to empty by RemoveRange; only the final floor
                        // hop is left.
                        int n = _apeHops.Count, keep = Mathf.Max(0, 0);
                        if (n > keep)
                        {
                            for (int i = 1; i <= keep; i++) _apeHops[i - 1] = _apeHops[Mathf.Clamp(Mathf.RoundToInt(i * n / (float)keep) - 1, i - 1, n - 1)];
                            _apeHops.RemoveRange(keep, n - keep);
                        }
                        // One last hop and it's on the floor by the glass.
                        if (_apeFeet.y - ApeDen.y > CrocBiteShut) _apeHops.Add(InPen(1, GlassFeet(1, ApeLandBack, 1.8f, 0.7f, 1.6f), 1.2f));
                        _apeHop = 0; _apeRearTo = 0f;
                        _apeSt = ApeSt.Down; _apeT = 0f;
                        Say(Who.Silverback, string.Format("coming down its frame, {0} leaps to the floor by the glass", _apeHops.Count));
                    }
                    break;
                case ApeSt.Down: // From one hold to the next.
                    {
                        _apeLook = HisHead();   // looking at him while he's still
                        // The hop counter moves on only when a landing is reported, so _apeHop
                        // always names the hold it is heading for, not the one it left.
                        if (_apeLanding) { _apeLanding = false; _apeHop++; }   // landing on a hold is being at it
                        if (!_apeLeaping)
                        {
                            if (_apeHop >= _apeHops.Count) // on the floor: to the glass
                            {
                                _apeGlass = InPen(1, GlassFeet(1, ApeGlassBack, 1.5f, 0.7f, CrocBiteShut), 0.5f);
                                // NaN yaw hands facing over to the walk, which turns it along its
                                // path instead of holding a set heading.
                                _apeYaw = float.NaN;   // towards the glass: the scent
                                _apeSt = ApeSt.ToGlass; _apeT = 0f;
                                Say(Who.Silverback, "down; to the glass on its knuckles");
                            }
                            else if (_apeT >= ApeHopHold && _apeRear < 0.35f) ApeLeap(_apeHops[_apeHop]);
                        }
                        break;
                    }
                case ApeSt.ToGlass:
                    {
                        _apeLook = HisHead();   // looking at him while he's still
                        // Faster pace while more than 3 m off flat; the 14 s limit stops it
                        // walking forever at a pane it cannot reach.
                        bool comeToIt = ApeToPane(dt, Flat(_apeGlass - _apeFeet) > 3f ? 5.2f : 2.325f, out bool touching);
                        if (comeToIt || touching || _apeT >= 14f)
                        {
                            _apeYaw = FaceGlass(1, _apeFeet);   // squared to the glass
                            // _apeBeatT0 below zero marks that the blows have not started; the
                            // Beat case sets it once the ape is at the glass.
                            _apeRearTo = MonkeySize; _apeHit[0] = _apeHit[1] = false; _apeBeatT0 = -1f;
                            _apeSt = ApeSt.Beat; _apeT = 0f;
                        }
                        break;
                    }
                case ApeSt.Beat:
                    {
                        _apeLook = HisHead();   // looking at him while he's still
                        _apeOpenL = _apeOpenR = 0f;
                        // Two blows on the glass with both fists, after a lead-in with the fists held up.
                        const float hammer = 1.05f;
                        if (_apeBeatT0 < 0f)
                        {
                            _apeFL = _ape.ShoulderPos(0) - fwd * (CrocRestSink * k) + Vector3.up * (0.24f * k) - right * (0.04f * k);
                            _apeFR = _ape.ShoulderPos(1) - fwd * (CrocRestSink * k) + Vector3.up * (0.24f * k) + right * (0.04f * k);
                            bool atGlass = ApeToPane(dt, 1.55f, out _);
                            // The lead-in lasts at least 0.3 s at the glass, and never more than
                            // 2.2 s even if the glass is never reached.
                            if ((!atGlass || _apeT < 0.3f) && _apeT < 2.2f) break;
                            _apeBeatT0 = _apeT;
                        }
                        float bt = _apeT - _apeBeatT0;
                        // The blow index is capped at 1 so the hit flags in _apeHit stay in range;
                        // with hammer 1.05, bt = 1.6 gives blow 1 and ht = 0.55.
                        int blow = Mathf.Min(1, (int)(bt / hammer));
                        float ht = bt - blow * hammer;
                        Vector3 at = OnGlass(1, _apeFeet, 1.5f);
                        Vector3 inw = _pane[1].ok ? _pane[1].inward : -fwd;
                        Vector3 fists = at + inw * ApeFistBack;
                        // Fists go back during the wind-up of each blow and once both blows (2.1
                        // s) are done.
                        if (ht < ApeWind || bt > hammer * 2f)
                        {
                            // the arm back between blows, and after the last
                            _apeFL = _ape.ShoulderPos(0) - fwd * (CrocRestSink * k) + Vector3.up * (0.24f * k) - right * (0.04f * k);
                            _apeFR = _ape.ShoulderPos(1) - fwd * (CrocRestSink * k) + Vector3.up * (0.24f * k) + right * (0.04f * k);
                        }
                        else
                        {
                            // down flat, one each side, apart along the glass
                            _apeFL = fists - right * ApeFistApart;
                            _apeFR = fists + right * ApeFistApart;
                            // Each blow lands once, 0.53 s into its hammer cycle; the second blow
                            // also gets the threat call.
                            if (!_apeHit[blow] && ht >= 0.53f)
                            {
                                _apeHit[blow] = true;
                                SwingSfx.BodyImpact("monkey_glass_slap", at, 1f, 14f, 0.6f, 1f, 0.12f, 0f);
                                if (blow == 1) ApeVoice("monkey_threat", 1.0f, 24f, 1.0f); else _ape.Mouth(0.6f);
                                GlassHit(Who.Silverback, at, blow == 1);
                            }
                        }
                        // Chest beating starts 0.15 s after the second blow's cycle ends, so the
                        // last pose shows briefly.
                        if (bt >= hammer * 2f + 0.15f)
                        {
                            // _apeBeatN at -1 lets the very first beat sound.
                            _apeBeatPh = 0f; _apeBeatN = -1;
                            _apeSt = ApeSt.Chest; _apeT = 0f;
                            Say(Who.Silverback, "beats its chest");
                        }
                        break;
                    }
                case ApeSt.Chest:
                    _apeLook = HisHead();   // looking at him while he's still
                    ChestBeat(dt);
                    if (_apeT >= 1.5f)
                    {
                        // The extra run at the glass happens at most once, and never after food
                        // was put out or when he is 8 m or more away.
                        if (_apeReHits < 1 && !_apeFedAt && HeIsIn(1) && Flat(Him - _apeFeet) < 8f)
                        {
                            // One more run at the glass while he is still close.
                            _apeReHits++;
                            _apeFL = _apeFR = null;
                            _apeGlass = InPen(1, GlassFeet(1, ApeGlassBack, 1.5f, 0.7f, CrocBiteShut), 0.5f);
                            _apeYaw = float.NaN; _apeRearTo = 0f;
                            _apeSt = ApeSt.ToGlass; _apeT = 0f;
                            Say(Who.Silverback, "back at the glass for him");
                        }
                        else
                        {
                            _apeFL = _apeFR = null; _apeTurned = false;
                            _apeSt = ApeSt.Back; _apeT = 0f;
                        }
                    }
                    break;
                case ApeSt.Back:
                    // turns about to face the den, then walks back to it
                    _apeLook = null; _apeFL = _apeFR = null; _apeEats = false;
                    if (_apeLanding) _apeLanding = false;
                    if (!_apeLeaping)
                    {
                        // Under 0.3 m from the den the direction is unreliable, so it keeps its
                        // current yaw.
                        float goYaw = Flat(ApeDen - _apeFeet) > 0.3f ? YawOf(ApeDen - _apeFeet) : p.Yaw;
                        if (!_apeTurned)
                        {
                            _apeYaw = goYaw; // turn there before walking off
                            // Within 55 degrees counts as turned; after 3.5 s it goes anyway so it
                            // never stalls.
                            if (Mathf.Abs(Mathf.DeltaAngle(p.Yaw, goYaw)) <= 55f || _apeT >= 3.5f) _apeTurned = true;
                        }
                        if (_apeTurned)
                        {
                            _apeRearTo = 0f;   // down on all fours: a walk, not a hop
                            // It walks only once it has dropped to all fours (rear at most 0.3).
                            if (_apeRear <= 0.3f)
                            {
                                _apeYaw = float.NaN; // walked on the scent
                                if (ApeGo(ApeDen, ApeWalk, dt, true, false) || _apeT >= 30f)
                                {
                                    _apeYaw = FaceGlass(1, _apeFeet);
                                    _apeRearTo = 1f;
                                    _apeSt = ApeSt.Den; _apeT = 0f;
                                    Say(Who.Silverback, "back under its frame, sat in the dark");
                                }
                            }
                        }
                    }
                    break;
                case ApeSt.ToFood:
                    _apeLook = _apeSlab;
                    _apeRearTo = 0f;
                    _apeYaw = float.NaN; // walked on the scent
                    // For the food walk _apeGlass holds the eating stand set by ApeToFood, not a
                    // spot by the glass; 30 s is a time limit on the walk.
                    if (_apeRear <= 0.3f && (ApeGo(_apeGlass, ApeWalk, dt, true, false) || _apeT >= 30f))
                    {
                        // Faces the slab and sits to eat.
                        _apeYaw = Flat(_apeSlab - _apeFeet) > ApeOnGlass ? YawOf(_apeSlab - _apeFeet) : p.Yaw;
                        _apeRearTo = 1f; _apeEats = true;
                        _apeSt = ApeSt.Eat; _apeT = 0f;
                        Say(Who.Silverback, "sat at the slab, eating");
                    }
                    break;
                case ApeSt.Eat:
                    _apeLook = _apeSlab;
                    _apeRearTo = 1f; _apeEats = true;
                    break;
            }
        }

        void ChestBeat(float dt)
        {
            var p = _ape;
            _apeRearTo = MonkeySize;   // standing tall
            // No beats until it stands at least 0.7 tall, so hands never slap a crouched body.
            if (_apeRear < 0.7f) return;
            // 5.2 phases per second; each whole phase is one beat and odd and even phases swap
            // arms.
            _apeBeatPh += dt * 5.2f;
            int n = (int)_apeBeatPh;
            int arm = n & 1;
            float ph = _apeBeatPh - n;   // 0 down .. 0.62 on the chest .. 1 back
            const float slapTop = 0.62f; // where in the rise the hand meets the chest
            float k = p.size;
            Vector3 fwd = Fwd(p.Yaw), right = Vector3.Cross(Vector3.up, fwd);
            Vector3 chest = p.ChestPos;
            float up = Smooth(ph / slapTop);
            // The hand eases up to the chest over the first 62% of the phase, then eases back over
            // the rest.
            float rise = ph < slapTop ? up * up : 1f - Smooth((ph - slapTop) / (1f - slapTop));
            float side = arm == 0 ? -1f : 1f;
            // The beating hand goes from out in front of the shoulder to flat on the chest.
            Vector3 onGlass = chest + right * (side * ApeOnGlass * k) + fwd * (ApeOnGlass * k) - Vector3.up * (0.02f * k);
            Vector3 atGlass = chest + right * (side * CrocGlassGap * k) + fwd * (CrocRestSink * k) - Vector3.up * (0.03f * k);
            Vector3 hand = Vector3.Lerp(onGlass, atGlass, rise);
            // the other hand held out in front of its own shoulder
            Vector3 remote = chest + right * (-side * ApeOnGlass * k) + fwd * (ApeOnGlass * k) - Vector3.up * (0.02f * k);
            _apeFR = arm == 0 ? remote : hand;
            _apeFL = arm == 0 ? hand : remote;
            _apeOpenL = _apeOpenR = DoorOpenAt;
            // The sound plays once per beat number, on the first frame past the chest point.
            if (ph >= slapTop && _apeBeatN != n)
            {
                _apeBeatN = n;
                SwingSfx.Scene("kick_hit", chest, 1.1f, 30f, 22000f);
                _ape.Mouth(1f);
            }
        }

        void ApeToFood()
        {
            // Clearing the flag first keeps the Den case from restarting the food walk each frame.
            _apeFedAt = false;
            _apeGlass = EatStand(1, _apeFeet, _apeSlab, ApeEatBack, 0.9f);
            _apeSt = ApeSt.ToFood; _apeT = 0f;
            Say(Who.Silverback, string.Format("to the slab on its knuckles, {0:0.0} m", Flat(_apeSlab - _apeFeet)));
        }

        // --- The crocodile: still to glass to back to rest, to the slab once fed, and a hunt. --- //
        void StepCroc(float dt, Vector3 me)
        {
            var c = _croc;
            if (c == null || c.root == null) return;
            var g = _b[2];
            if (c.body == null || c.body.Dead || c.body.Gone) return;
            if (c.limp) { g.limp = true; g.charging = false; return; }
            // Waking from limp while hunting hands back to the hunt's own recovery.
            if (g.limp) { g.limp = false; if (_crocSt >= CrocSt.Hunt) CrocAfterSleep(); }

            _crocT += dt;
            bool wet = InPool(c.pos);
            c.floating = wet;
            if (wet) c.waterY = _waterY;

            c.hasLook = false;
            if (_crocSt >= CrocSt.Hunt) CrocHunt(dt, me, wet);
            else CrocWalkStep(dt, me, wet);

            // A keeper in its jaws is carried along with it.
            var grab = g.grab;
            if (grab != null && grab.Carrying) grab.RiderHome(c.root);

            // The rig gets its full step only within 140 m of the viewer; the test uses the
            // squared distance.
            c.Step(dt, (c.pos - me).sqrMagnitude < 140f * 140f);
        }

        /// <summary>Limp stills the rig; coming to places it where the body lies, or in the cage it was caught into.</summary>
        void CrocLimp(SwingGoreBody g, bool limp)
        {
            var c = _croc;
            if (c == null || c.root == null) return;
            c.limp = limp;
            c.rollRate = 0f;
            // While limp or dead nothing is placed; only coming round moves the rig.
            if (limp || g.Dead) return;   // a kill is an ending: the body stays where it fell
            Vector3 at = g.RootNow;
            float yaw = g.FacingNow;
            at += Fwd(yaw) * (c.spec.trunk * 0.5f);   // belly to root
            if (_b[2].caught && _b[2].grab != null && _b[2].grab.Cage != null)
            {
                // Caught: where the cage holds it, nose the way it came in.
                var gr = _b[2].grab; var s = c.spec;
                // Half the difference between the length ahead of the belly and the length behind,
                // so the body sits centred on the cage floor.
                float slung = 0.5f * (s.head + s.neck + s.trunk * 0.5f - (s.trunk * 0.5f + s.tail));
                // Of the cage's two directions, the one within 90 degrees of its present facing is
                // used, so it is never turned right round.
                float gy = Mathf.Abs(Mathf.DeltaAngle(gr.Yaw, yaw)) <= 90f ? gr.Yaw : gr.Yaw + 180f;
                at = gr.Cage.TransformPoint(0f, gr.Floor, 0f) - Fwd(gy) * slung;
                yaw = gy;
            }
            c.Place(G(at), yaw);
            c.driven = false;
            c.hasGoal = false;
            c.gapeTo = 0f; c.frontTo = 0f; c.cockTo = 0f; c.pitchTo = 0f;
        }

        /// Still, stance, eyes: the shared pose of the rest and the wait, wet or dry, whatever the head goes to after.
        void CrocStillOrders(SwingReptileRig r, bool wet, float yaw)
        {
            r.driven = true; r.driveAt = _crocHold;
            r.driveVel = Vector3.zero;
            r.faceTo = yaw;
            r.liftTo = 0f; r.gapeTo = 0f; r.frontTo = 0f; r.cockTo = 0f; r.pitchTo = 0f;
            r.headPitchTo = 0f; r.scullTo = 0f; r.crouchTo = 0f;
            r.sinkTo = wet ? CrocRestSink : 0f;
            r.lurkTo = wet ? 1f : 0f;
            r.tuckTo = wet ? ApeStill : 0f;
        }

        // --- Walking crocodile: rest to wait to still to lunge and rest, or the same after the food. --- //
        void CrocWalkStep(float dt, Vector3 me, bool wet)
        {
            var c = _croc;
            var pane = _pane[2];
            switch (_crocSt)
            {
                case CrocSt.Rest:
                    // Lying at rest; a look at him if he's in, and one more go at the glass if he comes back close.
                    CrocStillOrders(c, wet, CrocRestYaw);
                    if (HeIsIn(2)) { c.hasLook = true; c.look = HisHead(); }
                    if (_crocFedAt) { CrocToFood(); break; }
                    // Only when it was scared, once, at least 1.6 s into the rest, and with him
                    // within 6 m of its head.
                    if (_scared[2] && _crocReHits < 1 && _crocT > 1.6f && HeIsIn(2) && Flat(Him - c.HeadAt) < 6f)
                    {
                        _crocReHits++;   // once only
                        _crocSt = CrocSt.Still;
                        // Starting at 0.3 shortens the Still hold to 0.3 s before the lunge.
                        _crocT = 0.3f;
                        SwingSfx.Scene("croc_growl", c.HeadAt, 0.9f, 10f, 22000f);
                        Say(Who.Crocodile, "at the glass again");
                    }
                    break;
                case CrocSt.Still:
                    CrocStillOrders(c, wet, CrocRestYaw);
                    c.hasLook = true; c.look = HisHead();
                    if (_crocT >= 0.6f) { _crocSt = CrocSt.Lunge; _crocT = 0f; _crocGone = 0f;
                        SwingSfx.Animal("croc_hiss", c.HeadAt, 1f, 10f, 1f, -1f);
                        if (wet) { var crest = new Vector3(c.HeadAt.x, _waterY, c.HeadAt.z); WaterBreaks(crest, Fwd(c.yaw)); SwingSfx.Sea("splash", crest, CrocBiteShut, RoundAvoidCost); }
                        Say(Who.Crocodile, "the water breaks: its lunge"); }
                    break;
                case CrocSt.Wait:
                    CrocStillOrders(c, wet, CrocRestYaw);
                    c.hasLook = true; c.look = HisHead();
                    // The wait ends on the swim passing or after 0.3 s, whichever first.
                    if (_swimPassed || _crocT >= 0.3f)
                    {
                        _crocSt = CrocSt.Still; _crocT = 0f;
                        SwingSfx.Scene("croc_growl", c.HeadAt, 0.9f, 10f, 22000f);
                        SwingStoryZooSound.Hold(0.6f);
                        Say(Who.Crocodile, string.Format("the still one at the waterline, {0:0.0} m from him; held {1:0.0} s",
                            Flat(me - c.HeadAt), 0.6f));
                    }
                    break;
                case CrocSt.Lunge:
                case CrocSt.OnGlass:
                    {
                        // The head goes out to the glass until the snout is at it, fast in the lunge, slowly on the glass.
                        Vector3 dir = pane.ok ? -pane.inward : Fwd(CrocRestYaw);
                        // The snout's remaining distance to the glass, less 0.14; without a pane,
                        // the head goes a fixed 1.24 in all.
                        float snout = pane.ok ? pane.Depth(c.Snout) - 0.14f : 1.24f - _crocGone;
                        // Never more than 6.5 m/s in the lunge or 0.5 m/s on the glass; a negative
                        // value up to -0.25 lets the head back off if past the glass.
                        float push = _crocSt == CrocSt.Lunge ? Mathf.Clamp(snout, -0.25f, 6.5f * dt) : Mathf.Clamp(snout, -0.25f, 0.5f * dt);
                        _crocGone += push;
                        _crocHold += dir * push;
                        // Only the horizontal hold moves; the height stays the rig's own.
                        _crocHold = G(new Vector3(_crocHold.x, c.pos.y, _crocHold.z));   // its height, so Drive's Y still his to take
                        c.driven = true; c.driveAt = _crocHold;
                        // Velocity only while lunging forward, so the rig does not overshoot while
                        // pressed on the glass.
                        c.driveVel = _crocSt == CrocSt.Lunge && push > 0 ? dir * (push / dt) : Vector3.zero;
                        c.faceTo = YawOf(dir);
                        c.gapeTo = 1f; c.cockTo = (_crocSt == CrocSt.Lunge && _crocT < 0.1f) ? 0.6f : -1f;
                        c.lurkTo = 0f;
                        if (wet)
                        {
                            float surface = pane.ok
                                ? Mathf.Clamp(pane.floor + 0.55f, (pane.y1 > pane.y0 ? pane.y0 : pane.floor) + 0.15f, _waterY)
                                : _waterY - 0.6f;
                            c.sinkTo = Mathf.Clamp(_waterY - 0.45f * c.spec.trunkH - surface + Mathf.Sin(-0.27925268f) * SnoutAhead, 0f, 0.9f);
                            c.pitchTo = CrocLungePitch;
                            c.tuckTo = 0.7f; c.liftTo = 0f; c.frontTo = 0f;
                        }
                        else
                        {
                            c.liftTo = CrocBiteShut; c.frontTo = _crocT < ApeStill ? 0.3f : CrocRestSink; c.sinkTo = 0f; c.pitchTo = 0f; c.tuckTo = 0f;
                        }
                        if (_crocSt == CrocSt.Lunge)
                        {
                            // On the glass once the snout is within 0.03, or after 1.5 s if it
                            // never gets there.
                            if (snout <= 0.03f || _crocT >= 1.5f)
                            {
                                _crocSt = CrocSt.OnGlass; _crocT = 0f; _crocThrashHit = false;
                                Vector3 gBit = OnGlass(2, c.Snout, 0f); gBit.y = c.Snout.y;
                                GlassHit(Who.Crocodile, gBit, true);   // head-on to the glass, one real hit
                            }
                        }
                        else
                        {
                            // Thrashing against the glass: a weave of its head, and one more hit while it does.
                            if (_crocSt == CrocSt.OnGlass && _crocT > 0.15f)
                            {
                                // About 3.2 weaves a second of up to 17 degrees, fading out
                                // between 1.0 and 1.3 s so the head is straight when it slides
                                // back.
                                float weave = Mathf.Sin((_crocT - 0.15f) * 3.2f * 2f * Mathf.PI) * 17f * Mathf.Clamp01((1.3f - _crocT) / 0.3f);
                                c.faceTo = YawOf(dir) + weave;
                                if (!_crocThrashHit && _crocT >= 0.5f)
                                {
                                    _crocThrashHit = true;
                                    Vector3 tBit = OnGlass(2, c.Snout, 0f); tBit.y = c.Snout.y;
                                    SwingSfx.Animal("croc_snap", c.Snout, 1f, 9f, 1f, -1f);
                                    GlassHit(Who.Crocodile, tBit, true);
                                }
                            }
                            if (_crocT >= 1.3f)
                            {
                                c.gapeTo = 0f; SwingSfx.Animal("croc_snap", c.Snout, 1f, 9f, 1f, -1f);
                                SwingSfx.Animal("croc_slide", c.pos + Vector3.up * 0.3f, CrocBiteShut, 8f, 1f, CrocRestSink);
                                _crocSt = CrocSt.Slide; _crocT = 0f;
                            }
                        }
                        break;
                    }
                case CrocSt.Slide:
                    CrocStillOrders(c, wet, CrocRestYaw);
                    _crocHold = Vector3.MoveTowards(_crocHold, CrocRest, 0.6f * dt);
                    c.driveAt = _crocHold;
                    // 0.6 m/s back to rest; 8 s cap in case it cannot close the last 0.03.
                    if (Flat(CrocRest - _crocHold) <= 0.03f || _crocT >= 8f)
                    {
                        _crocHold = CrocRest; _crocSt = CrocSt.Rest; _crocT = 0f;
                        Say(Who.Crocodile, "slid back, still");
                    }
                    break;
                case CrocSt.ToFood: // Out of the pool by its lane, then on to the slab.
                    {
                        Vector3 eat = EatStand(2, c.pos, _crocSlab, 1.615f, ApeStill);
                        c.driven = false; c.keep = _keepCrocPen;
                        c.hasGoal = true; c.goal = CrocViaLane(c, eat, wet);
                        c.want = 1.1f * SwingSedation.Pace(c.body); c.turnMax = 60f;
                        c.liftTo = wet ? 0f : 0.9f;
                        c.sinkTo = 0f; c.lurkTo = 0f; c.tuckTo = wet ? CrocBiteShut : 0f; c.gapeTo = 0f; c.cockTo = 0f; c.pitchTo = 0f; c.frontTo = 0f;
                        c.hasLook = true; c.look = _crocSlab;
                        // Any of snout at the slab, body at the stand, or 60 s starts eating.
                        if (Flat(_crocSlab - c.Snout) <= 0.45f || Flat(eat - c.pos) <= 0.3f || _crocT >= 60f) { _crocSt = CrocSt.Feed; _crocT = 0f; _crocSnapped = false; _crocChewAt = 1.6f; Say(Who.Crocodile, "at the slab"); }
                        break;
                    }
                case CrocSt.Feed:
                    c.driven = false; c.hasGoal = false; c.want = 0f;
                    c.liftTo = 0.25f; c.frontTo = 0f; c.sinkTo = 0f; c.lurkTo = 0f; c.tuckTo = 0f; c.pitchTo = 0f;
                    c.hasLook = true; c.look = _crocSlab;
                    if (_crocT < 0.55f) { c.gapeTo = 1f; c.cockTo = 0.7f; c.headPitchTo = 0f; }   // held wide first
                    else
                    {
                        if (!_crocSnapped) { _crocSnapped = true; SwingSfx.Animal("croc_snap", c.Snout, 1f, 9f, 1f, -1f); Say(Who.Crocodile, "eating"); }
                        if (_crocT < 0.8f) { c.gapeTo = 0f; c.cockTo = -1f; }
                        else
                        {
                            c.cockTo = 0f;
                            if (_crocT < 3.2f)   // chewing, with a small snap now and then
                            {
                                // Only the positive half of the sine opens the jaw and tips the
                                // head, so the chewing comes in pulses.
                                float chew = Mathf.Sin((_crocT - 0.8f) * 5.5f);
                                c.gapeTo = 0.18f + 0.16f * Mathf.Max(0, chew);
                                c.headPitchTo = 9f * Mathf.Max(0, chew);
                                // A small snap every 1.15 s, the first at 1.6 s.
                                if (_crocT >= _crocChewAt) { _crocChewAt = _crocT + 1.15f; SwingSfx.Animal("croc_snap", c.Snout, 0.5f, 6f, 1f, ApeOnGlass); }
                            }
                            else { c.gapeTo = 0f; c.headPitchTo = -3f; }
                        }
                    }
                    break;
            }
        }

        /// <summary>Where it goes on its way to the slab: while still in the pool and off its lane, to the lane's
        /// end of the pool first; otherwise straight to where it eats.</summary>
        Vector3 CrocViaLane(SwingReptileRig r, Vector3 to, bool wet)
        {
            // The detour applies only in water, with a known pool and pane, and a pane running
            // along x.
            if (!wet || !_poolOk || !_pane[2].ok || Mathf.Abs(_pane[2].along.x) < 0.9f) return to;
            if (Mathf.Abs(r.pos.x - _crocLane.x) < 1.2f) return to;   // already on its lane
            // The lane is entered 2.2 m in from the pool end on the side the pane's inward
            // direction points to, half a metre under water.
            float through = _pane[2].inward.z > 0 ? _pool.max.z - 2.2f : _pool.min.z + 2.2f;
            return G(new Vector3(_crocLane.x, _waterY - 0.5f, through));
        }

        static void WaterBreaks(Vector3 at, Vector3 dir)
        {
            // No drops when spray is off.
            if (!SwingBoats.CanSpray) return;
            for (int i = 0; i < CrocSplashDrops; i++)
            {
                var b = UnityEngine.Random.insideUnitCircle;
                Vector3 v = dir * UnityEngine.Random.Range(1.2f, 3.6f) + new Vector3(b.x, 0, b.y) * 1.1f + Vector3.up * UnityEngine.Random.Range(1.2f, 3f);
                SwingBoats.DiveDrop(at + new Vector3(b.x, 0, b.y) * 0.35f, v, UnityEngine.Random.Range(0.05f, 0.14f), UnityEngine.Random.Range(0.5f, MonkeySize), UnityEngine.Random.Range(0.5f, 0.9f), false, -1f);
            }
        }

        void CrocToFood()
        {
            // Clearing the flag first keeps Rest from re-entering the food walk next frame.
            _crocFedAt = false;
            _crocSt = CrocSt.ToFood; _crocT = 0f;
            Say(Who.Crocodile, string.Format("to the slab, {0:0.0} m", Flat(_crocSlab - _croc.pos)));
        }
    }
}
