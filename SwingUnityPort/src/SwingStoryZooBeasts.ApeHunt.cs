using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryZooBeasts : MonoBehaviour
    {
        // The silverback's own behaviour.
        private void ApeHunt(float dt, Vector3 me)
        {
            var ape = _ape;
            var hum = _b[Ape];
            var feet = HimFeet;
            float toHim = Flat(feet - _apeFeet), s = ape.size;
            var fwd = Fwd(ape.Yaw);
            var right = Vector3.Cross(Vector3.up, fwd);
            _apeCool -= dt;
            _apeThink -= dt;
            // The look target, eating, crouch and pitch are cleared each frame. Only the state
            // that wants them sets them again below.
            _apeLook = null;
            _apeEats = false;
            _apeCrouch = 0f;
            _apePitch = 0f;
            // Being hurtable and reachable is worked out once and used by every state.
            bool near = CanBeHurt() && Reachable(feet);
            switch (_apeSt)
            {
                case ApeSt.Caged:
                    _apeRearTo = 1f;
                    _apeFR = _apeFL = null;
                    _apeLook = hum.grab != null
                        ? hum.grab.Ghost(HisHead())
                        : HisHead();
                    break;
                case ApeSt.Door:
                    _apeFR = _apeFL = null;
                    _apeRearTo = 0f;
                    if (_apeLanding) _apeLanding = false;
                    if (!_apeLeaping)
                    {
                        if (_apeFeet.y - ApeDen.y > 1f)
                        {
                            // If it is more than 1 m above the den floor, it first leaps down to
                            // the den. It only does so once it is mostly off its hind legs.
                            if (_apeRear < 0.35f) ApeLeap(ApeDen);
                        }
                        else if (DoorOpenFor(Ape) && _apeRear <= 0.3f)
                        {
                            // out through its door and down to the floor.
                            _apeWay.Clear();
                            ThroughGate(Ape, _apeFeet, _apeWay.pts);
                            // NaN clears any fixed facing, so its path sets the way it faces.
                            _apeYaw = float.NaN;
                            _apeSt = ApeSt.Out;
                            _apeT = 0f;
                            Say(Who.Silverback, "out by its gate on its knuckles");
                        }
                    }
                    break;
                case ApeSt.Out:
                    // ThreatFar doubles as a time limit here, so a walk that never finishes still
                    // moves it on.
                    if (ApeAlong(_apeWay, 5.2f, dt) || _apeT >= ThreatFar)
                    {
                        // Then it takes what roof there is.
                        ApeForRoof();
                        Say(Who.Silverback, _rungs.Count >= 2
                            ? $"for the roofs: {Flat(_rungs[0].p - _apeFeet):0} m to the low roof's foot at {At(_rungs[0].p)}, {_rungs.Count} marks up from there"
                            : "no roof to take: it holds its ground");
                    }
                    break;
                case ApeSt.ToRoof:
                    // He came after it on its way: it turns on him.
                    if (near && _apeCool <= 0f && toHim < 9f && Mathf.Abs(feet.y - _apeFeet.y) < 2f)
                    {
                        ApeCharges("he's in its way");
                        break;
                    }
                    // And a dart reaches it going for the roof: at him instead.
                    if (_apeWantsDown && near)
                    {
                        ApeCharges("a dart in it");
                        break;
                    }

                    // After 120 s on the way to the roof it gives up walking and acts as if it had
                    // arrived.
                    if (ApeAlong(_apeWay, 5.2f, dt) || _apeT >= 120f)
                    {
                        if (_rungs.Count >= 2)
                        {
                            // It has reached the low roof's foot, and takes it from there.
                            _apeRung = 0;
                            _apeToRung = false;
                            _apeSt = ApeSt.Climb;
                            _apeT = 0f;
                            Say(Who.Silverback, "at the low roof's foot: up");
                        }
                        else
                        {
                            // There is no roof to take.
                            ApeOnTop(false);
                        }
                    }
                    break;
                case ApeSt.Climb:
                case ApeSt.ComeDown:
                    _apeFR = _apeFL = null;
                    _apeRearTo = 0f;
                    _apeYaw = float.NaN; // it raises the wall on its hands and feet
                    // It's coming down to a drop point picked from the roof.
                    if (_apeSt == ApeSt.ComeDown && _apeDropping) { ApeDrops(dt); break; }
                    bool up = _apeSt == ApeSt.Climb;
                    if (_apeLanding)
                    {
                        _apeLanding = false;
                        _apeRung += up ? 1 : -1;
                    }
                    if (!_apeLeaping)
                    {
                        // The landing step above can push the index past either end. Clamping
                        // keeps _rungs[_apeRung] in range before it is used.
                        _apeRung = Mathf.Clamp(_apeRung, 0, _rungs.Count - 1);
                        if (_apeToRung)
                        {
                            if (ApeGo(_rungs[_apeRung].p, 5.2f, dt, true,
                                _apeRung >= 1))
                                _apeToRung = false;
                        }
                        else
                        {
                            // A dart in it while he can be reached: it turns and comes
                            // down the way it went up.
                            if (up && _apeWantsDown && near)
                            {
                                _apeSt = ApeSt.ComeDown;
                                _apeDropping = false;
                                _apeT = 0f;
                                Say(Who.Silverback, "a dart in it: it turns and comes down the way it went up");
                                break;
                            }
                            // Going past the top rung ends the climb on the roof. Going below rung
                            // 0 ends it in a charge.
                            int next = _apeRung + (up ? 1 : -1);
                            if (next >= _rungs.Count) { ApeOnTop(true); break; }
                            if (next < 0)
                            {
                                // Below the low roof: off it and onto the ground, at him.
                                _apeTop = -1;
                                ApeCharges("down off the roofs");
                                break;
                            }
                            // When climbing, the leap flag is read on the rung it goes to; when
                            // coming down, on the rung it stands on. So the same flag marks the
                            // same gap both ways.
                            bool leap = _rungs[up ? next : _apeRung].leap;
                            if (leap)
                            {
                                // A leap waits until it has held the rung for ApeHopHold seconds
                                // after the last move.
                                if (_apeT >= ApeHopHold) ApeLeap(_rungs[next].p);
                            }
                            else
                            {
                                int after = next + (up ? 1 : -1);
                                // Past either end of the chain counts as air, so a move onto the
                                // first or last rung does not carry over a walking step.
                                bool airAfter = after < 0 || after >= _rungs.Count ||
                                    _rungs[up ? after : next].leap;
                                if (ApeGo(_rungs[next].p, 5.2f, dt,
                                    airAfter, _apeRung >= 1 && next >= 1))
                                {
                                    // A clear move finished: on to the next rung.
                                    _apeRung = next;
                                    _apeT = 0f;
                                }
                            }
                        }
                    }
                    break;
                case ApeSt.Roof:
                    {
                        // Up on the roof(s).
                        bool roofed = _apeTop >= 0;
                        _apeLook = HisHead(); // it looks round the edge at him
                        // A dart in it and he can be reached: it gets down and comes at
                        // him, but not while it's winding up a throw.
                        if (_apeWantsDown && near && !_apeThrowing)
                        {
                            _apeWantsDown = false;
                            _apeFR = _apeFL = null;
                            _apeRearTo = 0f;
                            _apeChest = 0f;
                            _apeMoving = false;
                            if (roofed) ApeComesDown(feet);
                            else ApeCharges("a dart in it");
                            break;
                        }
                        // On the ground with him close: it charges rather than hesitating.
                        // And not while it's winding up a throw.
                        if (!roofed && near && _apeCool <= 0f && toHim < 13.5f && !_apeThrowing)
                        {
                            ApeCharges("he came to it");
                            break;
                        }
                        if (_apeMoving)
                        {
                            // Stepping across to another roof's stand, on all fours.
                            _apeFR = _apeFL = null;
                            _apeRearTo = 0f;
                            _apeYaw = float.NaN; // it steps on all fours
                            if (ApeAlong(_apeWay, 5.2f, dt, true) || _apeT > 30f)
                            {
                                _apeMoving = false;
                                _apeT = 0f;
                            }
                            break;
                        }
                        // Faced at him, unless it's throwing or beating its chest.
                        if (toHim > 1f && !_apeThrowing && _apeChest <= 0f)
                            _apeYaw = YawOf(feet - _apeFeet);
                        if (_apeThrowing) { ApeThrows(dt, fwd, right, s); break; }
                        if (_apeChest > 0f)
                        {
                            ChestBeat(dt);
                            _apeChest -= dt;
                            if (_apeChest <= 0f) { _apeFR = _apeFL = null; _apeRearTo = 0f; }
                            break;
                        }
                        _apeFR = _apeFL = null;
                        _apeRearTo = 0f;
                        float now = Time.time;
                        // Every 5 s: over to the roof whose stand is clearly nearer to him.
                        if (roofed && now >= _apeStandAt)
                        {
                            // The check runs at most every 5 s, and the timer is reset whether or
                            // not it moves.
                            _apeStandAt = now + 5f;
                            int nearest = _apeTop;
                            // The 4 m taken off the current stand's distance means another stand
                            // must be more than 4 m nearer to him before it moves. Without this it
                            // would flip between two roofs that are about the same distance from
                            // him.
                            float dp = Flat(_roofs[_apeTop].stand - feet) - 4f;
                            for (int i = 0; i < _tops.Count; i++)
                            {
                                float d = Flat(_roofs[_tops[i]].stand - feet);
                                if (d < dp) { dp = d; nearest = _tops[i]; }
                            }
                            if (nearest != _apeTop)
                            {
                                _apeWay.Clear();
                                var enter = ClampXZ(_roofs[nearest].over, _apeFeet, ApeEdgeIn);
                                enter.y = _roofs[nearest].stand.y;
                                _apeWay.pts.Add(enter);
                                _apeWay.pts.Add(_roofs[nearest].stand);
                                _apeTop = nearest;
                                _apeMoving = true;
                                _apeT = 0f;
                                Say(Who.Silverback, $"across the roofs to the stand over him, {Flat(_roofs[nearest].stand - _apeFeet):0} m");
                                break;
                            }
                        }
                        if (now >= _apeThrowAt && toHim > 9f && toHim < 55f && CanBeHurt()
                            && Region(feet) != Where.In && TakeLump())
                        {
                            _apeThrowing = true;
                            _apeThrowT = 0f;
                            _apeThrowAt = now + Random.Range(6f, 9f);
                            break;
                        }
                        if (now >= _apeDisplayAt)
                        {
                            _apeChest = 1.5f;
                            _apeBeatPh = 0f;
                            _apeBeatN = -1;
                            _apeDisplayAt = now + Random.Range(6f, 10f);
                            ApeVoice("monkey_threat", 1.2f, 45f);
                        }
                        break;
                    }
                case ApeSt.Charge:
                    // At him on the ground; it breaks off when he can't be reached or
                    // the charge runs too long.
                    hum.charging = true;
                    _apeLook = HisHead();
                    _apeFR = _apeFL = null;
                    _apeRearTo = 0f;
                    _apeYaw = float.NaN;
                    // A charge gives up after 16 s, or as soon as he cannot be reached.
                    if (!near || _apeT > 16f)
                    {
                        ApeForRoof();
                        Say(Who.Silverback, "breaks off, back for the roofs");
                    }
                    else if (toHim < ApeBlowAt && Mathf.Abs(feet.y - _apeFeet.y) < 2f)
                    {
                        _apeSt = ApeSt.Blow;
                        _apeT = 0f;
                        _apeBlowHit = false;
                        // When he is right against it, within ApeOnGlass, it keeps its own heading
                        // instead of turning on the spot.
                        _apeYaw = toHim > ApeOnGlass ? YawOf(feet - _apeFeet) : ape.Yaw;
                        SwingContact.Close(_apeBlowW);
                        // Its fists against his body; not lethal, live only while the blow lasts.
                        _apeBlowW = SwingContact.Animal(ape.root, SwingContact.Of(hum.body, SwingContact.Strikes.Fists, null),
                            0.25f, CrocBiteShut, 170f, 30f, 130f,
                            "a silverback", false, _apeGotHim, 1f);
                        // The contact can come back null. It is only set up when it exists, and it
                        // is live only while _apeBlowing says so.
                        if (_apeBlowW != null) { _apeBlowW.lethal = false; _apeBlowW.alive = _apeBlowing; }
                        ApeVoice("monkey_threat", 1.2f, 30f);
                    }
                    else
                    {
                        // Its path to him is only rebuilt every ApeStill seconds, not every frame.
                        if (_apeThink <= 0f) { _apeThink = ApeStill; _apeWay.Clear(); Way(_apeFeet, feet, _apeWay.pts); }
                        ApeAlong(_apeWay, 6.5f, dt);
                    }
                    break;
                case ApeSt.Blow:
                    // Both fists wind up, then come down together where he stands.
                    hum.charging = true;
                    _apeLook = HisHead();
                    _apeOpenL = _apeOpenR = 0f;
                    if (_apeT < 0.3f)
                    {
                        // Stepping in before the blow goes in.
                        _apeRearTo = 0.7f;
                        if (toHim > 1.1f)
                            _apeFeet = G(_apeFeet + FlatV(feet - _apeFeet).normalized
                                * Mathf.Min(3.25f * dt, toHim - 1.1f));
                        _apeFL = ape.ShoulderPos(0) + Vector3.up * (0.34f * s) - fwd * (0.04f * s) - right * (0.03f * s);
                        _apeFR = ape.ShoulderPos(1) + Vector3.up * (0.34f * s) - fwd * (0.04f * s) + right * (0.03f * s);
                        var leanReach = feet - _apeFeet;
                        leanReach.y = 0f;
                        // The blow point is at most ApeBlowReach along the ground toward him, at
                        // MonkeySize height.
                        _apeBlowAt = _apeFeet + Vector3.ClampMagnitude(leanReach, ApeBlowReach) + Vector3.up * MonkeySize;
                    }
                    else if (_apeT < CrocBiteShut)
                    {
                        // Both hands down together at the blow's point.
                        _apeRearTo = 0.25f;
                        _apePitch = ApeCreakNear;
                        _apeFL = _apeBlowAt - right * 0.22f;
                        _apeFR = _apeBlowAt + right * 0.22f;
                        // The landing sound plays once per blow, at 0.44 s.
                        if (!_apeBlowHit && _apeT > 0.44f)
                        {
                            _apeBlowHit = true;
                            SwingSfx.Scene("land_heavy", _apeBlowAt, 0.9f, 14f, 22000f);
                        }
                    }
                    else
                    {
                        _apeFR = _apeFL = null;
                        _apeRearTo = 0f;
                    }
                    if (_apeT >= 1.1f)
                    {
                        // The blow is over.
                        SwingContact.Close(_apeBlowW);
                        _apeBlowW = null;
                        // A 2.5 s cooldown keeps the charge-on-sight in ToRoof from firing again
                        // right after a blow.
                        _apeCool = 2.5f;
                        hum.charging = false;
                        ApeForRoof();
                        Say(Who.Silverback, "its blow struck; back for the roofs");
                    }
                    break;
            }
        }
        // Off the ground and back to the low roof's foot.
        private void ApeForRoof()
        {
            _apeWay.Clear();
            if (_rungs.Count >= 2)
            {
                var foot = _rungs[0].p;
                // Past the yard's near side first, when the foot is along that side and
                // it's in the yard to walk there.
                if (_house != null && Has(_house.Yard) && Region(_apeFeet) == Where.Yard
                    && Region(foot) == Where.Yard && Flat(foot - _apeFeet) > 6f)
                {
                    float side = _house.Yard.min.z + ApeYardSide; // its near lawn edge
                    if (Mathf.Abs(foot.z - side) < 5f)
                        _apeWay.pts.Add(G(new Vector3(foot.x + Mathf.Sign(_apeFeet.x - foot.x) * 2.5f, foot.y, side)));
                }
                // If a yard-side point was added, the route starts from it, so the walk goes by
                // that side before the foot of the roof.
                Way(_apeWay.pts.Count > 0 ? _apeWay.pts[0] : _apeFeet, foot, _apeWay.pts);
            }
            _apeYaw = float.NaN; // it goes on its hands and feet
            _apeFR = _apeFL = null;
            _apeRearTo = 0f;
            _apeTop = -1;
            _apeMoving = false;
            _apeDropping = false;
            _apeSt = ApeSt.ToRoof;
            _apeT = 0f;
            _b[Ape].charging = false;
        }

        // It has reached the top (or has no roof to take): stand-ups, throws and displays.
        private void ApeOnTop(bool roof)
        {
            float now = Time.time;
            _apeSt = ApeSt.Roof;
            _apeT = 0f;
            _apeThrowing = false;
            _apeChest = 0f;
            _apeMoving = false;
            // With no roof chain, or roof false, _apeTop is -1. The Roof state then treats it as
            // standing on the ground.
            _apeTop = roof && _chain.Count > 0 ? _chain[0] : -1;
            _apeDisplayAt = now + 1.2f;
            // The first throw comes sooner than later ones: 3.6 to 5.4 s instead of 6 to 9 s.
            _apeThrowAt = now + Random.Range(6f, 9f) * 0.6f;
            _apeStandAt = now + 2.5f;
            _b[Ape].charging = false;
            Say(Who.Silverback, roof
                ? $"up on the high roof at {At(_apeFeet)}, {_apeFeet.y - _rungs[0].p.y:0.0} m over the ground, {Flat(HimFeet - _apeFeet):0} m from him"
                : "holds its ground");
        }

        // A dart in it on the roof: down off it, at him.
        private void ApeComesDown(Vector3 feet)
        {
            _apeSt = ApeSt.ComeDown;
            _apeT = 0f;
            // To a roof's lip near him and down from there, if there is one.
            if (DropFor(feet, out int tr, out Vector3 te, out Vector3 tk))
            {
                _apeDropping = true;
                _apeDropTo = tk;
                _apeWay.Clear();
                // It only walks to another roof's lip when the drop starts from a roof other than
                // the one it stands on.
                if (tr != _apeTop)
                {
                    var lip = ClampXZ(_roofs[tr].over, _apeFeet, ApeEdgeIn);
                    lip.y = _roofs[tr].stand.y;
                    _apeWay.pts.Add(lip);
                }
                _apeWay.pts.Add(te);
                _apeTop = tr;
                Say(Who.Silverback, $"a dart in it: to the roof's lip and down at him, to land {Flat(tk - feet):0} m from him");
            }
            else
            {
                // No drop from there: down the way it came up.
                _apeDropping = false;
                // With no drop point it goes back down the rungs, starting from the top one.
                // _apeToRung makes it reach that rung first.
                _apeRung = _rungs.Count - 1;
                _apeToRung = true;
                Say(Who.Silverback, "a dart in it: down the way it went up, at him");
            }
        }

        // Walking to the lip, then leaping down to land near him.
        private void ApeDrops(float dt)
        {
            _apeLook = HisHead();
            if (_apeLanding) // landed: at him
            {
                _apeLanding = false;
                _apeDropping = false;
                _apeTop = -1;
                ApeCharges("down off the roof");
                return;
            }
            if (_apeLeaping) return;
            if (!ApeAlong(_apeWay, 5.2f, dt, true) && _apeT < 30f) return;
            // The leap waits until it is down on all fours. The 30 s limit on the walk keeps a
            // stuck path from holding it on the roof.
            if (_apeRear >= 0.35f) return; // wait until it's down on all fours
            ApeLeap(_apeDropTo);
        }

        // At him on the ground.
        private void ApeCharges(string why)
        {
            _apeSt = ApeSt.Charge; _apeT = 0f; _apeThink = 0f;
            _apeWantsDown = false;
            _apeMoving = false; _apeDropping = false;
            _apeWay.Clear();
            _b[Ape].charging = true;
            ApeVoice("monkey_threat", 1.2f, ThreatFar);
            Say(Who.Silverback, $"{why}: it comes at him, {Flat(HimFeet - _apeFeet):0} m");
        }

        // A dart in it: it wants down, unless it's caged, at its door or already coming.
        private void ApeDarted()
        {
            var ape = _ape;
            if (ape == null || ape.root == null || ape.Out) return;
            // States that are already coming at him, caged or at the door ignore a dart. This
            // keeps a second dart from restarting a charge.
            if (_apeSt == ApeSt.Charge || _apeSt == ApeSt.Blow || _apeSt == ApeSt.ComeDown ||
                _apeSt == ApeSt.Caged || _apeSt == ApeSt.Door) return;
            _apeWantsDown = true;
            ApeVoice("monkey_threat", 1.3f, LionLope);
        }
        // After the sleep: back in its cage if caught, else on to the roofs again.
        private void ApeAfterSleep()
        {
            var hum = _b[Ape];
            SwingContact.Close(_apeBlowW); _apeBlowW = null;
            _apeThrowing = false; _apeChest = 0f; _apeWantsDown = false;
            _apeMoving = false; _apeDropping = false;
            if (hum.caught)
            { InCage(hum); return; }
            // Still up the climb: on from the nearest rung; else back to the roofs.
            if (_rungs.Count >= 2 && _apeFeet.y - _rungs[0].p.y > 1.5f)
            {
                // The search starts at rung 1, so waking high up never sends it back to the ground
                // rung.
                int nearest = 1; float best = float.MaxValue;
                for (int i = 1; i < _rungs.Count; i++)
                {
                    float d = (_rungs[i].p - _apeFeet).sqrMagnitude;
                    if (d < best) { best = d; nearest = i; }
                }
                _apeRung = nearest; _apeToRung = true;
                _apeSt = ApeSt.Climb; _apeT = 0f;
            }
            else ApeForRoof();
            Say(Who.Silverback, "up again");
        }
        // Its fists reached him: one hurt per blow.
        private void ApeGotHim(SwingContact.Touch t)
        {
            if (SwingPlayerDamage.Dead || SwingCutscene.Playing || _ape == null ||
                SameBlow(ref _apeHurt, t)) return;
            SwingPlayerDamage.Hurt(this, 2.5f, "a silverback");
            Say(Who.Silverback, $"its fists on him: {2.5f:0.0} wounds");
        }

        // A lump into its hand, made on first use; false if the lump is gone.
        private bool TakeLump()
        {
            var lump = _lumps[_lumpNext];
            // Lumps are made on first use and kept for reuse. A lump whose object was destroyed
            // makes the throw fail.
            if (lump == null)
            {
                if (_lumpMat == null)
                    _lumpMat = SwingLairKit.Std("Zoo delivery roof lump", new Color(ApeOnGlass, ApeOnGlass, 0.21f), 0.3f, 0.5f);
                lump = new Lump { t = SwingPrimitives.Create(transform, "A lump of the roof~nomerge", PrimitiveType.Cube, _lumpMat) };
                lump.t.localScale = new Vector3(ApeBeatGap, ApeHopHold, 0.24f);
                SwingReplay.Adopt(lump.t.gameObject);
                _lumps[_lumpNext] = lump;
            }
            if (lump.t == null) return false;
            // The index wraps, so lumps are reused in turn. A lump still flying can be taken back
            // into the hand.
            _lumpNext = (_lumpNext + 1) % _lumps.Length;
            lump.flying = false;
            lump.held = true;
            lump.hit = false;
            lump.t.gameObject.SetActive(true);
            _lumpHeld = lump;
            return true;
        }

        private void ApeThrows(float dt, Vector3 f, Vector3 right, float s)
        {
            var ape = _ape;
            _apeThrowT += dt;
            // The right arm throws; the left hangs free.
            _apeRearTo = DoorOpenAt;
            _apeOpenR = 0.3f;
            _apeFL = null;
            var hand = ape.ShoulderPos(1);
            if (_apeThrowT < 0.5f)
            {
                // Winding up: the arm comes back and up off the shoulder.
                _apeFR = hand - f * (ApeHopHold * s) + Vector3.up * (0.28f * s) + right * (CrocGlassGap * s);
            }
            else
            {
                // The throw: the lump goes out from the hand and up over.
                _apeFR = hand + f * (0.3f * s) + Vector3.up * (ApeHopHold * s);
                // The lump only leaves the hand at 0.6 s into the throw, 0.1 s after the swing
                // starts. It is let go once, because _lumpHeld is cleared here.
                if (_lumpHeld != null && _apeThrowT >= 0.6f)
                {
                    var p = _lumpHeld;
                    _lumpHeld = null;
                    var from = ape.HandPos(1);
                    var him = Him;
                    // Aimed at where he is going to be, leading him by half the flight time.
                    float dist = Mathf.Max(1f, Flat(him - from));
                    // The flight time assumes 17 m/s along the ground, so a lump thrown 34 m away
                    // is in the air for 2 s.
                    float t = dist / 17f;
                    // Leading by only half the flight time aims between where he is now and where
                    // he would be on landing.
                    var aimAt = him + HisVelocity * (t * 0.5f);
                    // The time is recomputed for the led point and held to at least 0.25 s, so a
                    // very close aim cannot divide by a near-zero time.
                    t = Mathf.Max(0.25f, Flat(aimAt - from) / 17f);
                    // No drag in the flight.
                    var vel = (aimAt - from) / t;
                    // Launch speed with no drag. Horizontal speed is the gap over the flight time,
                    // and 4.905 is half of 9.81, so the lift cancels the drop over t. For t = 2 s
                    // on level ground the lump leaves at 9.81 m/s upward and is back at the aim
                    // height after 2 s.
                    vel.y = (aimAt.y - from.y) / t + 4.905f * t;
                    p.t.position = from;
                    p.v = vel;
                    p.spin = new Vector3(Random.Range(-360f, 360f), Random.Range(-200f, 200f), Random.Range(-360f, 360f));
                    p.held = false; p.flying = true;
                    p.hit = false;
                    SwingSfx.Scene("throw_scrape", from, CrocBiteShut, RoundAvoidCost, 22000f);
                    Say(Who.Silverback, $"throws a lump of the roof at him, {dist:0} m, {t:0.0} s in the air");
                }
            }
            // The throw lasts 1.1 s. Clearing _apeThrowing here lets StepThrown know the hand no
            // longer carries a lump.
            if (_apeThrowT > 1.1f)
            {
                _apeThrowing = false;
                _apeFR = null; _apeRearTo = 0f;
                _apeOpenR = 0f;
            }
        }

        // The lumps off the roof: held in its hand until it lets one go, then ballistic
        // (no drag): it tumbles, and puts a hurt on him if it lands on him.
        private void StepThrown(float dt, Vector3 me)
        {
            for (int i = 0; i < _lumps.Length; i++)
            {
                var p = _lumps[i];
                if (p == null || p.t == null) continue;
                if (p.held)
                {
                    // In its hand while it winds up: follows the hand; dropped if the ape is
                    // gone or no longer throwing.
                    if (_ape != null && _ape.root != null && !_ape.Out && _apeThrowing)
                    { p.t.position = _ape.HandPos(1); SwingReplay.Touch(p.t); }
                    else
                    {
                        // A lump whose thrower is gone or stopped throwing is dropped where it is,
                        // with no speed, and falls to the ground.
                        p.held = false; p.flying = true; p.v = Vector3.zero; p.spin = Vector3.zero;
                        if (_lumpHeld == p) _lumpHeld = null;
                    }
                    continue;
                }
                if (!p.flying) continue;
                var newPos = p.t.position + p.v * dt;
                // The position above uses the old velocity, and gravity is applied afterwards.
                // This is a simple explicit step per frame.
                p.v.y -= 9.81f * dt;
                p.t.Rotate(p.spin * dt, Space.Self);
                // A lump only hurts while it moves faster than 3 m/s (9 is 3 squared). Each lump
                // hurts at most once, because it sets hit.
                if (!p.hit && p.v.sqrMagnitude > 9f)
                {
                    // Still moving fast and within 0.75 m of him: it hits him.
                    if ((newPos - me).sqrMagnitude < 0.5625f && !SwingCutscene.Playing && !SwingPlayerDamage.Dead
                        && !SwingDriver.Active)
                    {
                        p.hit = true;
                        SwingPlayerDamage.Hurt(this, 1f, "a silverback");
                        SwingSfx.Scene("impact_metal", newPos, 0.9f, 10f, 22000f);
                        // After a hit the lump keeps 15% of its sideways speed and is sent up at
                        // least 0.5 m/s, so it bounces off him instead of passing through.
                        p.v = new Vector3(p.v.x * 0.15f, Mathf.Max(0.5f, p.v.y * CrocRestSink), p.v.z * 0.15f);
                        Say(Who.Silverback, $"the lump hits him: {1f:0.0} wound");
                    }
                }
                // A lump that misses him lands on the ground.
                float g = Ground(newPos);
                // It only settles when it is moving down. A lump thrown from below ground height
                // is not caught on the way up.
                if (newPos.y <= g + GlassSkin && p.v.y <= 0f)
                {
                    newPos.y = g + GlassSkin;
                    p.flying = false;
                    SwingSfx.Scene("debris_metal", newPos, Mathf.Clamp01(p.v.magnitude / 14f), 14f, 22000f);
                }
                p.t.position = newPos;
                SwingReplay.Touch(p.t);
            }
        }

        private void ClearThrown()
        {
            for (int i = 0; i < _lumps.Length; i++)
            {
                var p = _lumps[i];
                // The lump is handed to replay as a ghost before it is destroyed, so a replay can
                // still show it.
                if (p != null && p.t != null) { SwingReplay.Ghost(p.t.gameObject); Destroy(p.t.gameObject); }
                _lumps[i] = null;
            }
            _lumpHeld = null;
            _lumpNext = 0;
        }

        // Park each animal's walk points on its room's floor.
        private void LayoutWalk()
        {
            // The lion: pacing the floor along its glass.
            var rLion = Room(Lion);
            LionLair = rLion == null ? Vector3.zero : Has(rLion.lair) ? InPen(Lion, rLion.lair, 1.6f) : G(InPen(Lion, rLion.pen.center, 1.6f));
            if (_pane[Lion].ok)
            {
                var z = _pane[Lion];
                // Each pacing end sits 2.5 m in from a glass end, or 30% in on panes shorter than
                // about 8.3 m, so the two ends never cross.
                float seg = Mathf.Min(2.5f, z.len * 0.3f);
                LionPaceA = G(z.At(seg, 2.28f, z.floor + 0.3f));
                LionPaceB = G(z.At(z.len - seg, 2.28f, z.floor + 0.3f));
            }
            else if (rLion != null)
            {
                var near = Has(rLion.atGlass) ? rLion.atGlass : rLion.pen.center;
                LionPaceA = G(InPen(Lion, near - Vector3.right * 3f, 1.7f));
                LionPaceB = G(InPen(Lion, near + Vector3.right * 3f, 1.7f));
            }

            // The gorilla: the holds up its frame, and the den below.

            _apeHolds.Clear();
            var rApe = Room(Ape);
            if (rApe != null && rApe.frame != null)
                for (int i = 0; i < rApe.frame.Length; i++)
                {
                    var h = rApe.frame[i];
                    if (!Has(h)) continue;
                    // Frame holds less than 0.9 m from the last kept hold are skipped, so only
                    // holds at least that far apart are kept.
                    if (_apeHolds.Count > 0 && (h - _apeHolds[_apeHolds.Count - 1]).sqrMagnitude < 0.9f * 0.9f) continue;
                    _apeHolds.Add(h);
                }
            // The first hold is the top. Without holds it falls back to the lair, then the pen
            // centre.
            ApeTop = _apeHolds.Count > 0 ? _apeHolds[0] : (rApe == null ? Vector3.zero : Has(rApe.lair) ? rApe.lair : G(InPen(Ape, rApe.pen.center, 1.6f)));
            if (rApe != null)
            {
                // The den on the floor below the top hold, at least 6 m in from the glass.
                var den = InPen(Ape, new Vector3(ApeTop.x, _pane[Ape].ok ? _pane[Ape].floor : ApeTop.y, ApeTop.z), 1.6f);
                // A den less than 6 m in from the glass is pushed inward by the shortfall, then
                // put back in the pen.
                if (_pane[Ape].ok && _pane[Ape].Depth(den) < 6f)
                    den = InPen(Ape, den + _pane[Ape].inward * (6f - _pane[Ape].Depth(den)), 1.6f);
                // The floor height is set again after InPen, so the den sits on the pane's floor,
                // or at 0 with no pane.
                den.y = _pane[Ape].ok ? _pane[Ape].floor : 0f;
                ApeDen = G(den);
            }
            var rCroc = Room(Croc);
            if (rCroc != null)
            {
                // His resting point along his glass, just under the water line.
                var carry = Has(rCroc.lair) ? rCroc.lair
                    : Has(rCroc.atGlass) ? rCroc.atGlass : rCroc.pen.center;
                if (_pane[Croc].ok)
                {
                    var z = _pane[Croc];
                    // He rests 3.5 m along the glass in the direction his swim runs, or in the
                    // pane's own direction when the swim points are missing.
                    float out_s = Has(rCroc.swimA) && Has(rCroc.swimB)
                        ? Mathf.Sign(Vector3.Dot(rCroc.swimB - rCroc.swimA, z.along)) : 1f;
                    // The clamp keeps the resting point off both ends of the pane.
                    float cross = Mathf.Clamp(z.Along(carry) + out_s * 3.5f,
                        Mathf.Min(2.2f, z.len * ApeStill), z.len - Mathf.Min(2.2f, z.len * ApeStill));
                    carry = z.At(cross, 2.845f, z.floor);
                }
                // With no gate, the lane falls back to his resting point.
                _crocLane = Has(rCroc.gate) ? rCroc.gate : carry;
                // With a pool he rests 0.6 m under the water line; without one, at the carry
                // point's height.
                CrocRest = G(new Vector3(carry.x, _poolOk ? _waterY - 0.6f : carry.y, carry.z));
                CrocRestYaw = FaceGlass(Croc, CrocRest);
            }
        }

    }
}
