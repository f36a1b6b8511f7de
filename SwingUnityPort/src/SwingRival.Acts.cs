/*
 * Drives the rival's behaviour for each act (chase, brawl, spray, slam, climb, roof, fly, travel,
 * run to open ground, rest, web swing) and the scripted moves those acts start. Act methods read
 * distance and height to him, set _step, _stepT and _actT, and hand off with Begin or Decide, or
 * by writing _act directly. Moves (leap, climb, fly, dive, swing) run through StepMove, which owns
 * _mp and _mv and writes pos, vel and grounded while a move is on. Land and EndMove return him to
 * his own feet, and LeapTo, Dive and StartSwing are the only ways a move starts here.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingRival : MonoBehaviour
    {
        // -- Chase: run at him ----------------------------------------------------
        void Chase(float dt, float d, float dy, float now)
        {
            // The exits are checked only after a quarter second in the act, so a fresh chase is
            // not replaced on its first frames.
            if (_actT > 0.25f)
            {
                // Too close, too far, too long at it, or he is well above:
                // decide again rather than keep running.
                if (d < 3.2f || d > 90f || _actT > 7f
                    || (dy > 5f && _actT > 1.2f)) { Decide(d, dy, now); return; }
            }
            // A swing is taken only after FadeFor seconds of running, when he is far enough off,
            // on the ground, within 12 of his height, and the swing cooldown and other CanSwing
            // checks pass.
            if (_actT > FadeFor && d > SwingFrom && grounded
                && Mathf.Abs(dy) < 12f && CanSwing(now)) { SwingAfterHim(); return; }

            // Every so often he bursts out flat-out.
            if (now >= _burstAt && d > 12f && grounded)
            {
                // The burst lasts at least 0.3 s, and the next one is due after the rest divided
                // by Hard. If Hard is 2 and BurstRest is 6, that is 3 s after this burst ends.
                _burstUntil = now + Mathf.Max(0.3f, SwingFinalVillain.BurstFor);
                _burstAt = _burstUntil + Mathf.Max(0f, SwingFinalVillain.BurstRest)
                                       / Hard;
                // The growl marks the start of each burst.
                SwingSfx.Scene("big_cat_growl", Feet + Vector3.up, 0.5f, 8f, 22000f);
            }
            // Base pace rises 1.2 per phase: phase 1 is 7.6 and phase 3 is 10. During a burst it
            // is multiplied by BurstSpeed, never by less than 1.
            float pace = (7.6f + 1.2f * (_phase - 1))
                * (now < _burstUntil ? Mathf.Max(1f, SwingFinalVillain.BurstSpeed)
                                    : 1f);
            // Arrival radius 1.2 stops the steering when he is right on top of him.
            Steer(Him, pace, dt, 1.2f);
            // Stuck checks are run while chasing, so a blocked run turns into a climb, a flight or
            // a hop.
            Stuck(dt, now);
        }

        // On the ground, on his own feet, chasing or heading for open ground
        // while the burst is on.
        bool Bursting => Time.time < _burstUntil && grounded
            && _move == Move.None
            && (_act == Act.Chase || _act == Act.ToOpen);

        // He has not moved meaningfully for a while: climb, fly or hop out.
        void Stuck(float dt, float now)
        {
            // 0.64 is 0.8 squared: moving more than 0.8 from the last marked spot resets the timer
            // and marks a new spot.
            if ((Feet - _stuckFrom).sqrMagnitude > 0.64f)
            { _stuckFrom = Feet; _stuckT = 0f; return; }
            _stuckT += dt;
            // He has to stay within 0.8 of one spot for 1.4 s of accumulated time before anything
            // happens. The timer resets after each escape attempt.
            if (_stuckT < 1.4f) return;
            _stuckT = 0f;
            // A climbable wall is tried first. FindWall also stores the face, top and roof point
            // that Climb uses.
            if (MayClimb && FindWall(out float wallTop))
            {
                Say("stuck on a wall: up it");
                Begin(Act.Climb, 0f);
                return;
            }
            // With no wall, flight comes next if allowed.
            if (MayFly)
            {
                Begin(Act.Fly, 0f);
                return;
            }
            // The last resort hops 6 toward him, or along +z when they share a spot, onto the
            // ground found below a point 8 above his feet.
            Vector3 away = Him - Feet; away.y = 0f;
            Vector3 outAt = Feet + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) * 6f;
            outAt.y = Ground(outAt, Feet.y + 8f);
            // A low, quick hop (apex 3.2, 0.75 s) with no slam.
            LeapTo(outAt, 3.2f, 0.75f, false);
        }

        // -- Brawl: he closed and will not give room ----------------------------
        void Brawl(float d, float dy)
        {
            // _brawl stays true for as long as this act runs and is cleared on the way out.
            _brawl = true;
            // The brawl ends after 4.5 s, or once he is more than 6 away or more than 2 apart in
            // height. The rest that follows is 60% of a normal one.
            if (_actT > 4.5f || d > 6f || Mathf.Abs(dy) > 2f)
            {
                _brawl = false;
                Begin(Act.Rest, RestFor() * 0.6f);
            }
        }

        // -- Spray: wind up, then pour at where he will be ---------------------
        void Spray(float dt, float d, float now)
        {
            bool flying = _move == Move.Fly;
            // On the ground he plants his feet for the spray, but in the air the hover keeps its
            // drift.
            if (!flying) { vel.x = vel.z = 0f; }
            _glowFlare = true;

            if (_step == 0)
            {
                // The growl plays once, on the frame where _stepT equals this frame's dt.
                if (_stepT == dt)
                { SwingSfx.Scene("big_cat_growl", Feet + Vector3.up * 1.4f, 0.8f, WalkOffSpeed, 22000f); }
                // Step 0 is the wind-up, lasting Tell(0.6) seconds, before any pouring.
                if (_stepT < Tell(0.6f)) return;
                _step = 1; _stepT = 0f;
            }

            // Longer pours in later phases: 2.2 s in phase 1, 2.8 s in phase 2 and 3.6 s in phase
            // 3.
            float sprayFor = _phase == 3 ? 3.6f : _phase == 2 ? 2.8f : 2.2f;
            // Lead him: where he will be, not where he was.
            Vector3 at = Him + HimVel * 0.6f;
            // The zone lookup chooses what is poured at the aimed point. None, or moving out to
            // more than 40, or running past sprayFor all end the spray.
            var kind = SwingApexZones.SprayFor(at, _phase, SwingSwim.Wet);
            if (kind == SwingApexBeasts.Kind.None || d > 40f || _stepT > sprayFor)
            {
                _glowFlare = false; _pour = 0f;
                // Every way out of the spray sets the next spray time from Cool, and clears the
                // glow and pour values first.
                _sprayAt = now + Cool(7f, 6f, 3.2f);
                if (_roofSpray)
                {
                    _roofSpray = false; _step = 0;
                    // A spray started from Roof hands straight on to RoofDown, and the roof flag
                    // is cleared so a later spray does not do the same.
                    RoofDown();      // sprayed it from his roof: now come down on him
                    return;
                }
                // A flying spray goes back to Fly step 3, the hover-then-dive step, instead of
                // resting. Writing _act directly keeps the flight move running.
                if (flying) { _act = Act.Fly; _step = 3; _stepT = 0f; return; }   // hover
                Begin(Act.Rest, RestFor());
                return;
            }
            // _pour at 1 marks an active pour for as long as this frame's spray runs.
            _pour = 1f;
            Pour(at, (int)kind, dt);
        }

        // One pour from each wrist.
        void Pour(Vector3 at, int kind, float dt)
        {
            // Each wrist bone is used when the rig has it. Otherwise the pour starts 1.3 above his
            // feet, so both pours can come from the same point.
            var rb = _rig;
            Vector3 origin = (rb != null && rb.BoneWristL != null) ? rb.BoneWristL.position
                : Feet + Vector3.up * 1.3f;
            Vector3 muzzle = (rb != null && rb.BoneWristR != null) ? rb.BoneWristR.position
                : Feet + Vector3.up * 1.3f;
            // The first argument tells the two pours apart, true for the left wrist and false for
            // the right. Both aim at the same led point.
            SwingApexBeasts.Pour(true, origin, (at - origin).normalized, at, true, false, kind, dt, true);
            SwingApexBeasts.Pour(false, muzzle, (at - muzzle).normalized, at, true, false, kind, dt, true);
        }

        // -- Slam: a short hop right on top of him --------------------------------
        void Slam(float d, float now)
        {
            // He stands still and glows for the whole slam, through the wind-up and the hop.
            vel.x = vel.z = 0f; _glowFlare = true;
            if (_step == 0)
            {
                if (_stepT < Tell(FadeFor)) return;        // the wind-up
                _step = 1;
                // The hop covers at most 2.5 toward him, and less if he is nearer. Within 0.5 it
                // goes straight up in place. Example: at d = 1.8 the target is 1.8 toward him.
                Vector3 at = Feet + (Flat(Him - Feet) > 0.5f
                    ? new Vector3(Him.x - Feet.x, 0f, Him.z - Feet.z).normalized * Mathf.Min(2.5f, d)
                    : Vector3.zero);
                at.y = Ground(at, Feet.y + 1.5f);
                // Apex 2.4 over half a second. The slam flag makes the landing call Impact.
                LeapTo(at, 2.4f, 0.5f, true);
                // The cooldown is set at take-off, so it runs during the hop.
                _slamAt = now + Cool(5f, 4f, 3f);
                return;
            }

            // Step 1 only waits for the leap to end, that is until Land or EndMove clears _move.
            if (_move == Move.None)
            {
                _glowFlare = false;
                Begin(Act.Rest, RestFor());
            }
        }

        // -- Climb: find the wall beside him and go up it ------------------------
        void Climb(float dt, float d, float now)
        {
            if (_step == 0)
            {
                // A wall already chosen by Stuck is reused. With none to be found, climbing is
                // held off for 5 s and he chases.
                if (!_haveWall && !FindWall(out _)) { _climbAt = now + 5f; Begin(Act.Chase, 0f); return; }
                Vector3 face = _wFace;
                float toFace = Flat(face - Feet);
                // offWall is the distance from the wall plane along its normal, so standing flush
                // against the face counts as arrived even up to 6 away along it.
                float offWall = Mathf.Abs(Vector3.Dot(Feet - _wFace, _wN));
                if (toFace < 1.6f || (offWall < 0.9f && toFace < 6f))
                {
                    _step = 1; _stepT = 0f;
                    // The climb starts at the stored face point at his current height, and
                    // StepMove raises _mp.y from there.
                    _mp = new Vector3(_wFace.x, Feet.y, _wFace.z);
                    _mv = Vector3.zero;
                    _move = Move.Climb;
                    SwingSfx.Scene("land_heavy", Feet, 0.35f, 8f, 22000f);
                    return;
                }
                Steer(face, 8.2f, dt, 0.3f);        // run at the wall
                // After 8 s without reaching the wall he gives up, forgets it and waits 6 s before
                // trying to climb again.
                if (_actT > 8f)
                {
                    _climbAt = now + 6f; _haveWall = false;
                    Begin(Act.Chase, 0f);
                }
                return;
            }
            // Step 1 ends when the climb move, and the short leap onto the roof it starts, have
            // both finished.
            if (_step == 1 && _move == Move.None)
            {
                // The health fraction at this point is stored in _hurtAtRetreat, and the wall is
                // forgotten so the next climb searches again.
                _climbAt = now + Cool(16f, 12f, WalkOffSpeed); _hurtAtRetreat = health / VillainMax; _haveWall = false;
                Begin(Act.Roof, 0f);       // up it: get over him, then come down
            }
        }

        // -- Roof: get over him, spray or come down on him ------------------------
        void Roof(float dt, float d, float dy, float now)
        {
            // Nothing is done while a move such as the leap onto the roof is still running.
            if (_move != Move.None) return;
            Vector3 feet = Feet, him = Him;
            // Positions are multiplied by U for the box lookups. Not standing on a roof box sends
            // him back to chasing.
            if (!SwingCityBoxes.RoofBoxAt(feet.x * U, feet.z * U, feet.y * U, out SwingCityBoxes.Box mine))
            { Begin(Act.Chase, 0f); return; }

            // He is up on another roof near by: jump across to it.
            if (dy > -1.5f && SwingCityBoxes.RoofBoxAt(him.x * U, him.z * U, him.y * U, out SwingCityBoxes.Box his))
            {
                // Boxes are told apart by their centre x and z. He jumps only when the box is a
                // different one and he is within 36.
                if ((his.x != mine.x || his.z != mine.z) && d < 36f)
                {
                    // The landing spot is 3 short of him on the side he comes from.
                    Vector3 to = him + (feet - him).normalized * 3f;
                    to.y = Ground(to, him.y + 1f);
                    Say("across to his roof");
                    // Leap height grows with distance. Duration is 0.55 + 0.035·d clamped to
                    // 0.7–1.7 s: d = 20 gives 1.25 s. Leaps over 10 land as slams.
                    LeapTo(to, 2.5f + d * MostOfHim, Mathf.Clamp(0.55f + d * 0.035f, 0.7f, 1.7f), d > 10f);
                    // The act becomes Rest with a fresh timer, so after landing he waits RestFor
                    // before deciding again.
                    _act = Act.Rest; _actT = 0f; _rest = RestFor();
                    return;
                }
            }

            if (_step == 0)
            {
                // Walk to the point of his roof nearest to him.
                float x = Mathf.Clamp(him.x * U, mine.MinX + 8f, mine.MaxX - 8f) / U;
                // The target is clamped to 8 box units inside each roof edge, so he stops short of
                // the drop.
                float z = Mathf.Clamp(him.z * U, mine.MinZ + 8f, mine.MaxZ - 8f) / U;
                _roofAt = new Vector3(x, feet.y, z);
                // After 4 s he moves on even if not there.
                if (Flat(_roofAt - feet) < 0.9f || _actT > 4f) { _step = 1; _stepT = 0f; return; }
                Steer(_roofAt, 5f, dt, FadeFor);
                return;
            }
            if (_step == 1)
            {
                // He can spray from the roof up to 3 s before the spray cooldown ends, when he is
                // within 40 and SwingFrom in height.
                if (MaySpray && now >= _sprayAt - 3f && d < 40f && Mathf.Abs(dy) < SwingFrom)
                {
                    _roofSpray = true;
                    _lastAttack = Act.Spray;
                    _act = Act.Spray;
                    // Spray is entered directly rather than through Begin, and _roofSpray sends
                    // the end of that spray to RoofDown.
                    _step = 0; _stepT = 0f; _actT = 0f;
                    return;
                }
                RoofDown();
            }
        }

        // -- Down: drop on him -------------------------------------------------
        void RoofDown()
        {
            Vector3 feet = Feet, him = Him;
            // Over water, in the pond or while SwingSwim.Wet is set, he does not drop and rests
            // instead.
            if (!OnLand(him) || SwingSwim.Wet) { Begin(Act.Rest, RestFor()); return; }

            Vector3 flat = new Vector3(him.x - feet.x, 0f, him.z - feet.z);
            float dist = flat.magnitude;
            // Beyond 3.5 he lands 3 short of him along the line between them, otherwise right on
            // him. Ground is probed from above the higher of the two.
            Vector3 dst = dist > 3.5f ? him - flat / dist * 3f : him;
            dst.y = Ground(dst, Mathf.Max(him.y, feet.y) + 1f);
            // Too far to reach in one jump: just get down off the roof toward him.
            if (dist > 40f)
            {
                // Past 40 the target is replaced by a point 8 along that line, with ground probed
                // from 2 below his feet, so he drops near the roof instead.
                dst = feet + (dist > 0.1f ? flat / dist : Vector3.forward) * 8f;
                dst.y = Ground(dst, feet.y - 2f);
            }
            float reach = Mathf.Min(dist, SwingFrom);
            // Reach is capped at SwingFrom. Apex is 2 + 0.08·reach and time is clamped to 0.7–1.6
            // s: reach 20 gives apex 3.6 and 1.15 s.
            LeapTo(dst, 2f + reach * 0.08f, Mathf.Clamp(0.55f + reach * 0.03f, 0.7f, 1.6f), true);
            _act = Act.Rest; _actT = 0f; _rest = RestFor();
        }

        // -- Fly: hover off him, spray or dive on him ----------------------------
        void Fly(float dt, float d, float now)
        {
            Vector3 him = Him;
            switch (_step)
            {
                // Step 0 starts flight, keeping his horizontal ground speed, and flies quickly to
                // the hover point. It moves on once within 2.5 of the point or after 3.2 s.
                case 0:
                    if (_move != Move.Fly)
                    {
                        _mp = Feet;
                        _mv = new Vector3(vel.x, 0f, vel.z) / U;
                        _move = Move.Fly;
                        SwingSfx.Scene("whoosh", Feet, 1f, WalkOffSpeed, 22000f);
                    }
                    _flyTo = Hover(him);
                    _flySpeed = 11f;
                    if (Vector3.Distance(_mp, _flyTo) < 2.5f || _stepT > 3.2f) { _step = 1; _stepT = 0f; }
                    return;
                // Step 1 hovers slowly for 0.8 s, then sprays if allowed and due, or goes on to
                // the dive wind-up.
                case 1:
                    _flyTo = Hover(him);
                    _flySpeed = 6f;
                    if (_stepT <= 0.8f) return;
                    if (MaySpray && now >= _sprayAt && !SwingSwim.Wet)
                    {
                        _lastAttack = Act.Spray;
                        _act = Act.Spray;
                        _step = 0; _stepT = 0f;
                        return;
                    }
                    _step = 3; _stepT = 0f;
                    return;
                // Step 3 holds position just above the current point with the glow on, as the tell
                // before diving.
                case 3:
                    _flyTo = _mp + Vector3.up * 0.5f;
                    _flySpeed = 2f;
                    _glowFlare = true;
                    // While SwingSwim.Wet is set he waits 2 s, then dives to his last land point
                    // instead of at him.
                    if (SwingSwim.Wet && _stepT > 2f)
                    {
                        _flyAt = now + Cool(12f, 9f, 8f);
                        Dive(_lastLand);
                        _step = 4;
                        return;
                    }
                    // Otherwise the dive comes after Tell(0.5) seconds.
                    if (SwingSwim.Wet || _stepT < Tell(0.5f)) return;
                    _glowFlare = false;
                    Dive(him);
                    _flyAt = now + Cool(WalkOffSpeed, 10f, 9f);
                    _step = 4;
                    return;
                // Step 4 waits for the dive to land, then rests.
                case 4:
                    if (_move == Move.None) Begin(Act.Rest, RestFor());
                    return;
            }
        }

        // A slowly drifting point above and off to his side, over land.
        Vector3 Hover(Vector3 him)
        {
            // The side is taken from him toward the rival, so the hover stays on the rival's side.
            // When they overlap it falls back to +z.
            Vector3 side = Feet - him; side.y = 0f;
            side = side.sqrMagnitude > 0.1f ? side.normalized : Vector3.forward;
            // The sway is slow: a swing of ±25° around him, with height bobbing 10 ± 1.2 at 2.3
            // times that rate.
            float t = Time.time * 0.25f;
            side = Quaternion.Euler(0f, Mathf.Sin(t) * 25f, 0f) * side;
            Vector3 at = him + side * 13f + Vector3.up * (10f + 1.2f * Mathf.Sin(t * 2.3f));
            // A hover point off land is replaced by one 10 above him over his last land point.
            if (!OnLand(at)) at = new Vector3(_lastLand.x, him.y + 10f, _lastLand.z);
            return at;
        }

        /// <summary>
        /// Land means land on the ocean map and not inside the park pond.
        /// </summary>
        static bool OnLand(Vector3 p) =>
            SwingOcean.IsLand(p.x * U, p.z * U) && !SwingCentralPark.IsInPond(p.x * U, p.z * U);

        // -- Travel: fly high across the city and dive on him ---------------------
        void Travel(float d, float now)
        {
            // Flight is started only when neither flying nor diving, so re-entering this act
            // mid-move keeps the move going.
            if (_move != Move.Fly && _move != Move.Dive)
            {
                _mp = Feet;
                _mv = Vector3.zero;
                _move = Move.Fly;
                SwingSfx.Scene("whoosh", Feet, 1f, WalkOffSpeed, 22000f);
            }
            // Once the dive is on, StepMove finishes it.
            if (_move == Move.Dive) return;

            Vector3 him = Him;
            // With no land under him, or while SwingSwim.Wet is set, the rival drops where he is
            // and rests 1.5 s.
            if (!OnLand(him) || SwingSwim.Wet) { DownHere(); Begin(Act.Rest, 1.5f); return; }
            // He flies at 24 above the higher of the two of them, straight over him, at speed 24.
            float high = Mathf.Max(him.y, Feet.y) + 24f;
            _flyTo = new Vector3(him.x, high, him.z);
            _flySpeed = 24f;
            // Within SwingFrom horizontally he dives on him. The act is set to Rest without Begin
            // so the dive move keeps running.
            if (Flat(him - _mp) < SwingFrom)
            {
                Dive(him);
                _act = Act.Rest; _actT = 0f; _rest = RestFor();
                return;
            }
            // After 25 s in the air without getting over him he comes down where he is.
            if (_actT > 25f) { DownHere(); Begin(Act.Rest, 1f); }
        }

        void DownHere()
        {
            // He dives straight down onto the ground below his current flight point.
            Vector3 at = _mp;
            at.y = Ground(at, _mp.y + 0.5f);
            Dive(at);
        }

        // -- ToOpen: run for open ground before changing ------------------------
        void ToOpen(float dt, float now)
        {
            // Within 2 of the open spot, the change starts.
            if (Flat(_openAt - Feet) < 2f) { Begin(Act.Change, 0f); return; }
            if (_actT > 9f)
            {
                Say("no way to open ground: not now");
                // Failing to reach open ground in 9 s holds off the change for 8 s.
                _changeAt = now + 8f;
                Begin(Act.Chase, 0f);
                return;
            }
            Steer(_openAt, 8.4f, dt, 0.3f);
            Stuck(dt, now);
        }

        // -- Rest: circle him and get his breath back ---------------------------
        void Rest(float dt, float d, float now)
        {
            // A leap or dive started by Roof or Travel finishes before resting starts.
            if (_move != Move.None) return;
            Vector3 back = Feet - Him; back.y = 0f;
            back = back.sqrMagnitude > 0.01f ? back.normalized : Vector3.forward;
            // The sideways offset swings back and forth with sin(1.3·time), so he circles instead
            // of backing straight away.
            Vector3 side = Vector3.Cross(Vector3.up, back) * Mathf.Sin(now * 1.3f);
            // Closer than 9 he backs away slowly. Between 9 and 90, when both are on land and
            // SwingSwim.Wet is clear, he drifts in at an angle, but only toward land.
            if (d < 9f)
                Steer(Feet + (back + side * 0.8f) * 3f, 2.6f, dt, 0.2f);
            else if (d < 90f && !SwingSwim.Wet && OnLand(Him))
            {
                Vector3 closer = Feet - back * 4f + side * 3f;
                if (OnLand(closer)) Steer(closer, 4.4f, dt, 0.3f);
            }
            // The rest lasts _rest seconds of act time, then the next act is decided.
            if (_actT >= _rest) Decide(d, Him.y - Feet.y, now);
        }

        void Steer(Vector3 to, float speed, float dt, float arrive)
        {
            // Steering is flat. Height is left to whatever moves him vertically.
            Vector3 dir = to - Feet; dir.y = 0f;
            float dist = dir.magnitude;
            if (dist < arrive) return;
            // The top speed eases off near the target: at 2 away the cap is 5.6, not the full
            // speed. Multiplying by U puts it in the same units as vel.
            float top = Mathf.Min(speed, dist * 2.5f + 0.6f) * U;
            // Acceleration is five times the cap per second, so from rest he reaches top speed in
            // about 0.2 s.
            vel.x += dir.x / dist * top * dt * 5f;
            vel.z += dir.z / dist * top * dt * 5f;
            float now = Mathf.Sqrt(vel.x * vel.x + vel.z * vel.z);
            // Only horizontal speed is clamped, and the direction is kept.
            if (now > top)
            {
                vel.x *= top / now;
                vel.z *= top / now;
            }
        }

        void LeapTo(Vector3 to, float apex, float secs, bool slam)
        {
            // A target off land becomes a hop in place, no higher than 1.5.
            if (!OnLand(to))
            {
                to = Feet;
                apex = Mathf.Min(apex, 1.5f);
            }
            _lFrom = Feet;
            _lTo = to;
            _lT = 0f;
            // Time and apex have floors of 0.25 s and 0.3, so StepMove never divides by zero and
            // the arc is always visible.
            _lFor = Mathf.Max(0.25f, secs);
            _lApex = Mathf.Max(0.3f, apex);
            _lSlam = slam;
            // The soft flag is cleared here, and LeapOn sets it after this call for leaps that
            // carry on from a swing.
            _lSoft = false;
            _mp = _lFrom;
            _mv = Vector3.zero;
            _move = Move.Leap;
            SwingSfx.Scene("whoosh", Feet + Vector3.up, 0.6f, 8f, 22000f);
        }

        void Dive(Vector3 at)
        {
            // A target off land becomes the ground under his last land point.
            if (!OnLand(at))
                at = new Vector3(_lastLand.x, Ground(_lastLand, _lastLand.y + 1f), _lastLand.z);
            _flyTo = at;
            _move = Move.Dive;
            SwingSfx.Scene("whoosh", _mp, 1.2f, 20f, 22000f);
        }

        // Runs the current scripted move; false when he is on his own feet.
        bool StepMove(float dt)
        {
            // A line left running from an earlier swing is stopped whenever the current move is
            // not a swing.
            if (_move != Move.Swing && _line != null && _line.Active) _line.Stop(true);
            if (_move == Move.None) return false;

            Vector3 was = _mp;
            switch (_move)
            {
                case Move.Swing:
                {
                    // A missing line counts as a failed swing, which SwingDone then handles.
                    SwingLineRun.Result res = _line != null ? _line.Step(Time.deltaTime) : SwingLineRun.Result.Failed;
                    _mp = _line != null ? _line.Feet : _mp;
                    _mv = _line != null ? _line.Velocity : _mv;
                    if (res != SwingLineRun.Result.Running)
                    {
                        SwingDone(res);
                        if (_move == Move.None) return false;
                        pos = _mp * U;
                        grounded = false;
                        return true;
                    }
                    break;
                }
                case Move.Leap:
                {
                    _lT += dt;
                    float k = Mathf.Clamp01(_lT / _lFor);
                    // The arc adds 4·apex·k(1−k) to a straight line between the two points,
                    // reaching exactly apex at k = 0.5. With apex 2.4 the peak is 2.4 above the
                    // midpoint.
                    _mp = Vector3.Lerp(_lFrom, _lTo, k) + Vector3.up * (4f * _lApex * k * (1f - k));
                    if (k >= 1f)
                    {
                        // A plain leap also slams when it drops more than 4, unless it was a soft
                        // leap from a swing.
                        Land(_lSlam || (!_lSoft && _lFrom.y - _lTo.y > 4f));
                        return false;
                    }
                    // Going into a building after the first 15% of the leap ends it, and he falls
                    // with his current velocity.
                    if (Inside(_mp) && k > 0.15f)
                    {
                        EndMove(false);
                        return false;
                    }
                    break;
                }
                case Move.Climb:
                {
                    // The Lerp clamps, so Hard from 0.5 to 2 maps the climb rate to 0.85–1.15
                    // times the base: 9 at Hard 1 in phase 1 gives 9.
                    float rate = (_phase >= 3 ? 11f : 9f) * Mathf.Lerp(0.85f, 1.15f, (Hard - 0.5f) / 1.5f);
                    _mp.y += rate * dt;
                    if (_mp.y >= _wTop - 0.2f)
                    {
                        // At the top he is snapped to the roof height and leaps onto the roof
                        // point set by FindWall.
                        _mp.y = _wTop;
                        _move = Move.None;
                        LeapTo(new Vector3(_roofAt.x, _wTop, _roofAt.z), 0.9f, 0.35f, false);
                        return true;
                    }
                    break;
                }
                case Move.Fly:
                {
                    Vector3 to = _flyTo;
                    // The flight target is kept at least 2 above the ground under it.
                    float floor = Ground(to, to.y + 0.5f);
                    if (to.y < floor + 2f) to.y = floor + 2f;
                    Vector3 off = to - _mp;
                    // Wanted velocity is 1.6 times the offset, capped at the flight speed. The
                    // current velocity turns toward it at flySpeed·1.8 + 6 per second, for example
                    // 25.8 at speed 11.
                    Vector3 want = off.magnitude > 0.05f ? Vector3.ClampMagnitude(off * 1.6f, _flySpeed) : Vector3.zero;
                    _mv = Vector3.MoveTowards(_mv, want, (_flySpeed * 1.8f + 6f) * dt);
                    Vector3 next = _mp + _mv * dt;
                    // A step that would enter a building is replaced by climbing straight up at 8
                    // per second.
                    if (Inside(next))
                    {
                        next = _mp + Vector3.up * (8f * dt);
                        _mv = new Vector3(0f, 8f, 0f);
                    }
                    _mp = next;
                    break;
                }
                case Move.Dive:
                {
                    Vector3 off = _flyTo - _mp;
                    float left = off.magnitude;
                    // The dive runs at a fixed 24 straight at the target.
                    _mv = left > 0.05f ? off / left * 24f : Vector3.down * 24f;
                    _mp += _mv * dt;
                    float floor = Ground(_mp, _mp.y + 0.6f);
                    // A dive ends on touching ground, within 1.2 of the target, or inside a
                    // building. Height is kept between the floor and the target height.
                    if (_mp.y <= floor + 0.05f || left < 1.2f || Inside(_mp))
                    {
                        _mp.y = Mathf.Max(floor, Mathf.Min(_mp.y, _flyTo.y));
                        Land(true);
                        return false;
                    }
                    break;
                }
            }
            if (_move == Move.Leap || _move == Move.Climb)
            {
                // For leaps and climbs the move velocity is recovered from the position change,
                // and the 1e-5 guard skips zero-length frames.
                if (dt > 1e-05f) _mv = (_mp - was) / dt;
            }
            pos = _mp * U;
            // During a swing the line's own velocity is used. Other moves report the position
            // change per second.
            vel = (_move == Move.Swing ? _mv : dt > 1e-05f ? (_mp - was) / dt : _mv) * U;
            grounded = false;
            return true;
        }

        /// <summary>
        /// Inside means blocked by a building here and with ground under this point more than 0.5
        /// below, so standing on a roof does not count.
        /// </summary>
        static bool Inside(Vector3 p) =>
            SwingCityBoxes.BlocksWalker(p.x * U, p.z * U, p.y * U, 1.2f) && Ground(p, p.y + 0.3f) < p.y - 0.5f;

        void Land(bool slam)
        {
            // Landing first detaches the swing line, then snaps him to the ground under the final
            // point.
            SwingOff();
            Vector3 at = _mp;
            at.y = Ground(at, at.y + 1f);
            pos = at * U;
            vel = Vector3.zero;
            grounded = true;
            _move = Move.None;
            _mv = Vector3.zero;
            // A slam landing replaces the usual landing sound with the Impact effects.
            if (slam) { Impact(at); return; }
            SwingSfx.Scene("land_heavy", at, 0.5f, 10f, 22000f);
        }

        void EndMove(bool soft)
        {
            SwingOff();
            _move = Move.None;
            // A hard end keeps horizontal momentum but no upward speed, so he falls from where the
            // move stopped. A soft end stops him.
            vel = soft ? Vector3.zero : new Vector3(_mv.x, Mathf.Min(0f, _mv.y), _mv.z) * U;
            grounded = false;
        }

        // A slam landing: knock him about if he is close, and scare the street.
        void Impact(Vector3 at)
        {
            // The burst count is (3 + 2·phase)·min(1.2, Hard), rounded: phase 2 at Hard 1 gives 7,
            // and phase 3 at Hard 1.5 gives 11.
            if (MaySlam)
                SwingApexBeasts.Burst(at, Vector3.up, true, Mathf.RoundToInt((3 + 2 * _phase) * Mathf.Min(1.2f, Hard)));
            Vector3 toHim = Him - at;
            float flat = Flat(toHim);
            // He is knocked only when within 4.5 flat and 2.5 in height, and alive. Within 2.5 the
            // third argument passed to TakeRivalBlow is true.
            if (flat < 4.5f && Mathf.Abs(toHim.y) < 2.5f && !SwingPlayerDamage.Dead && _playerCombat != null)
            {
                Vector3 push = flat > 0.05f ? new Vector3(toHim.x, 0f, toHim.z) / flat : Vector3.forward;
                _playerCombat.TakeRivalBlow(push.x, push.z, flat < 2.5f);
                // Extra damage only above Hard 1: at Hard 1.5 it is 0.3.
                if (Hard > 1f) SwingPlayerDamage.Hurt(_playerCombat, (Hard - 1f) * 0.6f, "the villain's slam");
                _playerCombat.AddShake(0.8f);
            }
            // The blow, bystander alert and sounds play on every slam, whether or not he was hit.
            SwingApexGiant.Blow(at, Vector3.zero, 4.5f, -1f, 120f, SwingFrom, 45f, false, "the villain's slam", false);
            SwingBystanders.TriggerAlert(at.x * U, at.z * U, 5f, 3f);
            SwingSfx.Scene("land_heavy", at, 1.2f, 22f, 22000f);
            SwingSfx.Scene("impact_concrete", at, 1f, 18f, 22000f);
        }

        // The best wall near him to climb: tall enough, not too far, and
        // preferably the building he is on.
        bool FindWall(out float top)
        {
            top = 0f;
            Vector3 feet = Feet, him = Him;
            // His building gets the bonus only when he is on a roof more than 4 above the rival.
            bool himUp = SwingCityBoxes.RoofBoxAt(him.x * U, him.z * U, him.y * U, out SwingCityBoxes.Box hisBox)
                         && him.y > feet.y + 4f;
            var boxes = SwingCityBoxes.Boxes;
            float best = float.MaxValue;
            bool found = false;
            for (int i = 0; i < boxes.Count; i++)
            {
                SwingCityBoxes.Box box = boxes[i];
                // Skipped are floor-only boxes, perch poles, and boxes narrower than 27 box units
                // on either side.
                if (box.floorOnly || SwingCityBoxes.IsPerchPole(box) || box.w < 27f || box.d < 27f) continue;
                float boxTop = box.top / U;
                // The top must be 6 to 60 above his feet, and raised boxes whose base is more than
                // 1 above his feet are skipped.
                if (boxTop < feet.y + 6f || boxTop > feet.y + 60f) continue;
                if (box.baseY != 0f && box.baseY / U > feet.y + 1f) continue;

                float nx = Mathf.Clamp(feet.x * U, box.MinX, box.MaxX);
                float nz = Mathf.Clamp(feet.z * U, box.MinZ, box.MaxZ);
                Vector3 near = new Vector3(nx, 0f, nz) / U;
                float dist = Flat(near - feet);
                bool inside = feet.x * U > box.MinX && feet.x * U < box.MaxX
                           && feet.z * U > box.MinZ && feet.z * U < box.MaxZ;
                // Walls over 45 away are dropped, and so is any box he already stands within.
                if (dist > 45f || inside) continue;

                Vector3 mid = new Vector3(box.x, 0f, box.z) / U;
                // Score is the distance to the wall, plus half the box centre's distance from him,
                // plus FadeFor times the height to climb. Lowest wins, and his own building gets
                // 40 off.
                float score = dist + 0.5f * Flat(mid - him) + FadeFor * (boxTop - feet.y);
                if (himUp && Mathf.Approximately(box.x, hisBox.x) && Mathf.Approximately(box.z, hisBox.z))
                    score -= 40f;
                if (score >= best) continue;

                float toMinX = feet.x * U - box.MinX, toMaxX = box.MaxX - feet.x * U;
                float toMinZ = feet.z * U - box.MinZ, toMaxZ = box.MaxZ - feet.z * U;
                Vector3 normal;
                // The clamped point lies on the edge he is outside of, which gives the face
                // normal. The distance fallback only applies when the point is not on an edge.
                if (nx <= box.MinX + 0.01f) normal = Vector3.left;
                else if (nx >= box.MaxX - 0.01f) normal = Vector3.right;
                else if (nz <= box.MinZ + 0.01f) normal = Vector3.back;
                else if (nz >= box.MaxZ - 0.01f) normal = Vector3.forward;
                else normal = Mathf.Min(toMinX, toMaxX) < Mathf.Min(toMinZ, toMaxZ)
                    ? (toMinX < toMaxX ? Vector3.left : Vector3.right)
                    : (toMinZ < toMaxZ ? Vector3.back : Vector3.forward);

                best = score;
                found = true;
                _wN = normal;
                _wTop = boxTop;
                // The stand point is LeaveUp out from the face at his height. The roof point is
                // 1.8 in from the edge, for the leap off the top of the wall.
                _wFace = near + normal * LeaveUp;
                _wFace.y = feet.y;
                _roofAt = near - normal * 1.8f;
            }
            // When nothing qualifies, the wall fields keep their last values, but _haveWall is
            // cleared.
            _haveWall = found;
            top = _wTop;
            return found;
        }

        /// <summary>
        /// Swinging also needs both of them on land, SwingSwim.Wet clear, and _giant left at its
        /// default.
        /// </summary>
        bool CanSwing(float now) =>
            MaySwing && now >= _swingAt && _giant == default && !SwingSwim.Wet && OnLand(Feet) && OnLand(Him);

        // Swing on his webs to a given mark.
        public bool SwingTo(Vector3 to, bool leap = true)
        {
            if (Down || Defeated || _giant != default || !rivalEnabled) return false;
            _swingChase = false;
            _swingGoal = to;
            _swingLeap = leap;
            // The goal and leap flag are stored before starting, since StartSwing and SwingDone
            // read them. A failed start leaves the current act alone.
            if (!StartSwing(to)) return false;
            Begin(Act.Swing, 0f);
            // Step 1 makes SwingAct only watch the swing that has already started.
            _step = 1;
            return true;
        }

        public bool SwingingTo => _act == Act.Swing && _move == Move.Swing;

        void SwingAfterHim()
        {
            _swingChase = true;
            _swingLeap = true;
            Begin(Act.Swing, 0f);
        }

        void SwingAct(float d, float now)
        {
            // Step 0 starts the swing once. After a failure there is an 8 s swing cooldown, and
            // chasing falls back to travel when over 90 away and flight is allowed.
            if (_step == 0)
            {
                _step = 1;
                if (StartSwing(_swingChase ? ChaseGoal() : _swingGoal)) return;
                _swingAt = now + 8f;
                Say("no lines to swing on from here");
                if (_swingChase)
                {
                    if (MayFly && d > 90f) { Begin(Act.Travel, 0f); return; }
                    Begin(Act.Chase, 0f);
                    return;
                }
                Begin(Act.Rest, 0.5f);
                return;
            }
            if (_move == Move.Swing)
            {
                // The line's goal follows him each frame during a chase swing.
                if (_swingChase && _line != null) _line.Goal = ChaseGoal();
                return;
            }
            if (_move != Move.None) return;
            // When the swing and any leap after it are done, swinging waits at least 4 s, and a
            // chase swing goes straight to a fresh decision.
            _swingAt = Mathf.Max(_swingAt, now + 4f);
            if (_swingChase) { Decide(d, Him.y - Feet.y, now); return; }
            Begin(Act.Rest, 0.6f);
        }

        // A spot just short of him on his own level.
        Vector3 ChaseGoal()
        {
            Vector3 him = Him;
            Vector3 back = Feet - him; back.y = 0f;
            back = back.sqrMagnitude > 0.01f ? back.normalized : Vector3.forward;
            // ChaseOff distances are tried in order back toward the rival. The first whose ground
            // is within 1.5 below him wins, and an offset of 0 always wins.
            foreach (float off in ChaseOff)
            {
                Vector3 at = him + back * off;
                float floor = Ground(at, him.y + 1f);
                if (him.y - floor <= 1.5f || off == 0f)
                {
                    at.y = floor;
                    return at;
                }
            }
            return him;
        }

        bool StartSwing(Vector3 goal)
        {
            if (!MaySwing) return false;
            // The line is created on first use and reused afterwards.
            if (_line == null) _line = new SwingLineRun(transform, Owns);
            // Any move in progress is ended first, keeping its momentum, and that velocity seeds
            // the line.
            if (_move != Move.None) EndMove(false);
            Vector3 v = vel / U;
            if (!_line.Begin(Feet, v, grounded, goal)) return false;
            _move = Move.Swing;
            _mp = Feet;
            _mv = v;
            grounded = false;
            // The swing distance is the flat distance rounded to whole metres, and is only used in
            // the log text.
            int metres = Mathf.RoundToInt(Flat(goal - Feet));
            Say(_swingChase ? "on his webs after him (" + metres + " m)"
                            : "on his webs to his mark (" + metres + " m)");
            return true;
        }

        void SwingDone(SwingLineRun.Result res)
        {
            // The line's end point and velocity become his own, and the move is cleared before the
            // handling below.
            Vector3 at = _line.At;
            Vector3 v = _line.Velocity;
            _mp = at;
            _mv = v;
            pos = at * U;
            vel = v * U;
            _move = Move.None;
            switch (res)
            {
                case SwingLineRun.Result.Arrived:
                    // Arriving on the ground lands him. Arriving in the air leaps on to the mark
                    // if asked, else he falls with the line's velocity.
                    if (_line.Grounded) { Land(false); return; }
                    if (_swingLeap) { LeapOn(_line.Goal, v); return; }
                    EndMove(false);
                    return;
                case SwingLineRun.Result.Landed:
                    Land(false);
                    return;
                // Any other result puts swinging on an 8 s cooldown.
                default:
                    Say("off his webs: " + res.ToString().ToLowerInvariant());
                    _swingAt = Time.time + 8f;
                    EndMove(false);
                    return;
            }
        }

        // Let go of the line and carry on in a leap to the mark.
        void LeapOn(Vector3 to, Vector3 v)
        {
            Vector3 off = to - Feet;
            // Time is the flat distance over the flat speed, with speed floored at 6 and the
            // result clamped to 0.35–1.4 s: 12 at speed 10 takes 1.2 s.
            float secs = Mathf.Clamp(Flat(off) / Mathf.Max(6f, Flat(v)), 0.35f, 1.4f);
            // Chosen so the arc's starting vertical speed, off.y/secs + 4·apex/secs, equals the
            // line's: v.y 4, secs 1, off.y 0 gives apex 1, and LeapTo floors it at 0.3.
            float apex = (v.y * secs - off.y) / 4f;
            LeapTo(to, apex, secs, false);
            // The soft flag stops a long drop from this leap counting as a slam, and _mv keeps the
            // line velocity until the first leap frame.
            _lSoft = true;
            _mv = v;
        }
    }
}
