using UnityEngine;

namespace Swing.UnityPort
{
    // The elephant: stomps, tusk gores, trunk grabs and throws, and trunk whips, driven by the giant controls.
    public sealed partial class SwingApexGiant
    {
        SwingContact.Part[] MegaParts(SwingContact.Strikes s)
        {
            if (!(_body is SharkBody shark)) return null;
            // The parts are built once per shark body and reused until the body changes.
            if (_megaFor != shark)
            {
                _megaFor = shark;
                var b = SwingContact.Edge.Blunt;
                _megaJaws = new[] { MegaPart("jaws", SwingContact.Edge.Bite, shark,
                    new Vector3(0, -0.3f, 1.95f), new Vector3(0, -0.3f, 3.0f), SwallowFor, true) };
                _megaHead = new[] { MegaPart("snout", b, shark, new Vector3(0, 0, 1), new Vector3(0, -0.05f, 3.2f), 0.62f) };
                _megaBody = new[] { MegaPart("body", b, shark, new Vector3(0, 0, -1.6f), new Vector3(0, 0, BwFat), GrabHunt) };
                _megaTail = new[] { MegaPart("tail", b, shark, new Vector3(0, 0, -1.6f), new Vector3(0, 0.05f, -2.9f), AimHold),
                    MegaPart("fluke", b, shark, new Vector3(0, 0.1f, -2.9f), new Vector3(0, 0.25f, -3.8f), GrabHunt) };
            }
            switch (s)
            {
                case SwingContact.Strikes.Jaws: return _megaJaws;
                case SwingContact.Strikes.Head: return _megaHead;
                case SwingContact.Strikes.Tail: return _megaTail;
                case SwingContact.Strikes.Chest:
                case SwingContact.Strikes.Body:
                // These lists are joined on every call, not cached.
                case SwingContact.Strikes.All: return Both(_megaJaws, Both(_megaHead, Both(_megaBody, _megaTail)));
                default: return null;
            }
        }

        // ---------------------------------------------------------------------------------------- the elephant

        SwingApexGiant.ElephantBody Elephant => _body as SwingApexGiant.ElephantBody;
        int ElMask => _motor != null ? (int)_motor.environmentMask : -5;

        static float ElYaw(Vector3 f) { return Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg; }

        static Vector3 ElFlat(Vector3 v)
        {
            v.y = 0;
            return v.sqrMagnitude <= 1e-6f ? Vector3.forward : v.normalized;
        }

        // A press waiting on a move: it is still in time if it is recent, and is used up when taken.
        static bool Took(ref float at, float now)
        {
            // A press counts for 0.3 s; at 0.5 s after it, it is stale and left as is. Once taken
            // it is set to -9, so the same press never starts two moves.
            if (now - at > 0.3f) return false;
            at = -9;
            return true;
        }

        // Each new elephant body starts from a clean state.
        void ElFresh(SwingApexGiant.ElephantBody eb)
        {
            // Runs only when the body changes; the same body keeps its state from frame to frame.
            if (_elWas == eb) return;
            _elWas = eb;
            _elDo = SwingApexGiant.ElDo.Free;
            _elT0 = Time.time;
            _elFeet = 0;
            _elStrikeAt = -9;
            _elStompLeg = -1;
            _elNext = false;
            _elComboTo = -9;
            // -9 marks a press as absent: it is always more than 0.3 s old, so it is never taken.
            _elX = _elB = _elA = _elRt = _elCall = -9;
            _elCiv = null;
            _elOpp = null;
            _elCar = null;
            _elPile = 0;
            _elPivot = false;
            // NaN here means no facing yaw is set.
            _elFaceYaw = float.NaN;
            _elSpinNow = 0;
            // Taking the current hurt time means a hit from before this body was set up is not
            // handled as a new one.
            _elHurtSeen = SwingPlayerDamage.HurtAt;
            _elSetHas = false;
            _elLegsAt = -9;
        }

        // Enters a move and resets its per-move flags.
        void ElTo(SwingApexGiant.ElDo d, float now)
        {
            _elDo = d;
            _elT0 = now;
            _elLanded = false;
            _elThrown = false;
            _elNext = false;
        }

        // -------------------------------------------------------------------------------------------- driving it

        // Drives the elephant from the giant controls.
        bool ElephantMovesNow(float now)
        {
            var eb = Elephant;
            var rig = eb != null ? eb.Rig : null;
            // Without a rig or its extra part this returns true without doing anything, so the
            // caller treats the frame as handled.
            if (rig == null || eb.E == null) return true;
            ElFresh(eb);
            // The gestures are stamped here, where they are read, so nothing returning early skips them.
            if (_input.GiantSwipePressed) _elX = now;
            if (_input.GiantBitePressed) _elB = now;
            if (_input.GiantJumpPressed) _elA = now;
            if (_input.GiantPouncePressed) _elRt = now;
            // Except while building up or charging, an emote asks for the call.
            if (_elDo != SwingApexGiant.ElDo.Build && _elDo != SwingApexGiant.ElDo.Charge
                && EmoteAsked(now)) _elCall = now;

            float t = now - _elT0;
            Vector3 fwd = ElFlat(_body.Forward);

            // A hit taken is handled first.
            ElHurt(now, eb, rig, fwd);

            rig.strikeAt = (_elDo == SwingApexGiant.ElDo.Stomp || _elDo == SwingApexGiant.ElDo.Gore
                || _elDo == SwingApexGiant.ElDo.Whip) && StrikeTarget(out var st) ? (Vector3?)st : null;
            // While down or stumbling every waiting press is dropped, so nothing fires the moment
            // she rises; the outputs are still written before returning.
            if (rig.Down || rig.Stumbling)
            {
                // A move in progress is stopped, but a stagger is left to run its course.
                if (_elDo != SwingApexGiant.ElDo.Free && _elDo != SwingApexGiant.ElDo.Stagger) { rig.Stop(); ElTo(SwingApexGiant.ElDo.Free, now); }
                _elX = _elB = _elA = _elRt = _elCall = -9;
                eb.gripping = Held;
                eb.E.charging = false;
                eb.E.faceYaw = _elFaceYaw;
                eb.E.spin = _elSpinNow;
                return true;
            }

            switch (_elDo)
            {
                case SwingApexGiant.ElDo.Free:
                    if (Held)
                    {
                        rig.Play(SwingElephantRig.Move.Hold, _elSide);
                        ElTo(SwingApexGiant.ElDo.Hold, now);
                        break;
                    }
                    // A gore pressed soon after a chain ends carries it on; otherwise any move may begin.
                    if (now <= _elComboTo && Took(ref _elB, now)) { ElGoreBeat(_elBeat + 1, now, rig); break; }
                    ElCut(now, eb, rig, fwd);
                    break;
                case SwingApexGiant.ElDo.Stomp: ElStomp(now, eb, rig, fwd); break;
                case SwingApexGiant.ElDo.Gore: ElGore(now, t, eb, rig, fwd); break;
                case SwingApexGiant.ElDo.Whip: ElWhip(now, t, eb, rig, fwd); break;
                case SwingApexGiant.ElDo.Grab: ElGrab(now, t, eb, rig, fwd); break;
                case SwingApexGiant.ElDo.Hold: ElHold(now, t, rig); break;
                case SwingApexGiant.ElDo.Fling: ElFling(now, t, eb, rig, fwd); break;
                case SwingApexGiant.ElDo.Heave: ElHeave(now, t, eb, rig, fwd); break;
                case SwingApexGiant.ElDo.Build: ElBuild(now, t, eb, rig); break;
                case SwingApexGiant.ElDo.Charge: ElCharge(now, t, eb, rig, fwd); break;
                case SwingApexGiant.ElDo.Trumpet: ElTrumpet(now, t, eb, rig, fwd); break;
                case SwingApexGiant.ElDo.Stagger:
                    // The stagger ends after its third beat scaled by the catch factor.
                    if (t >= rig.BeatOf(SwingElephantRig.Move.Stagger, 3) * SpinCatch) ElTo(SwingApexGiant.ElDo.Free, now);
                    break;
            }
            eb.gripping = Held;
            eb.E.charging = _elDo == SwingApexGiant.ElDo.Charge;
            eb.E.faceYaw = _elFaceYaw;
            eb.E.spin = _elSpinNow;
            return true;
        }

        // Starts a move from a recent press: stomp, gore, trunk, charge build-up or call; false if none.
        bool ElCut(float now, SwingApexGiant.ElephantBody eb, SwingElephantRig rig, Vector3 fwd)
        {
            if (Held) return false;
            if (Took(ref _elA, now))
            {
                // She squares up to the best target in reach, if there is one.
                bool planted = AimAtBest(35f, 0.55f * _body.Length, out _, BwFat) ? true : false;
                StrikeLatch(planted);
                rig.Stop();
                _elFeet = 2;
                _elStruck = 0;
                _elStrikeAt = -9;
                _elLiftAt = now;
                ElTo(SwingApexGiant.ElDo.Stomp, now);
                ElStomp(now, eb, rig, fwd);
                return true;
            }
            if (Took(ref _elB, now)) { ElGoreBeat(0, now, rig); return true; }
            if (Took(ref _elX, now)) { ElTrunk(now, eb, rig, fwd); return true; }
            // The charge build-up has a 1.8 s cooldown measured from when it starts.
            if (now >= _rtReady && Took(ref _elRt, now))
            {
                _rtReady = now + 1.8f;
                AimAtBest(35f, 3.5f * _body.Length, out _, rig.BeatOf(SwingElephantRig.Move.Build, 2));
                rig.Play((SwingElephantRig.Move)BSway, 1f);
                ElTo(SwingApexGiant.ElDo.Build, now);
                Say("the elephant builds to its charge");
                return true;
            }
            // The call has a 3.5 s cooldown; an emote during a build-up or charge is not stamped,
            // so it cannot queue one.
            if (now >= _ltReady && Took(ref _elCall, now)) { _ltReady = now + 3.5f; ElTrumpetStart(now, rig); return true; }
            return false;
        }

        // ----------------------------------------------------------------------------------------------- stomp

        // Stomps, two to a press and up to four queued, each shaking the street and breaking what is round
        // the hoof.
        void ElStomp(float now, SwingApexGiant.ElephantBody eb, SwingElephantRig rig, Vector3 fwd)
        {
            // Each extra press adds two feet, capped at four queued, so hammering the button
            // cannot stack an endless stomp.
            if (Took(ref _elA, now)) _elFeet = Mathf.Min(_elFeet + 2, 4);
            if (_elStrikeAt > 0 && now >= _elStrikeAt)
            {
                _elStrikeAt = -9;
                _elLastStrike = now;
                // The next foot lifts a moment after the ground is struck, later for a bigger elephant.
                if (_elFeet > 0) _elLiftAt = now + 0.10f * Mathf.Clamp(Mathf.Sqrt(ElephantScale / 1.35f), 0.75f, 1.35f);
            }
            // A new foot only lifts once the last has struck, the lift delay has passed and the
            // rig accepts the stomp; a refused stomp keeps the foot queued.
            if (_elFeet > 0 && _elStrikeAt < 0 && now >= _elLiftAt && eb.E.Stomp())
            {
                _elFeet--;
                _elStompLeg = rig.StompUp;
                _elStruck++;
                float ts = rig.StompStrikeIn;
                int leg = _elStompLeg;
                // Every second foot counts as the heavier one, which sets its shake and force.
                bool second = _elStruck % 2 == 0;
                _elStrikeAt = now + ts;
                Strike(ts, () => ElStompBlow(leg, second));
                float big = second ? ApeLineMost : 0.9f;
                // Held off until the strike lands, so it cannot hit before the foot comes down.
                Contact(ts, 0.6f * ts, 0.12f, leg == 1 ? SwingContact.Strikes.LegL : SwingContact.Strikes.LegR,
                    160f * big, 50f * big, 70f * big, true, "his stomp", null, true);
            }
            // With no feet queued and the last foot landed, the stomp ends after a short settle
            // and another move may begin in the same frame.
            if (_elFeet <= 0 && _elStrikeAt < 0 && now - _elLastStrike > ShrinkFor) { ElTo(SwingApexGiant.ElDo.Free, now); ElCut(now, eb, rig, fwd); return; }
            // If a foot has been due too long without the rig lifting it, the queue is dropped so
            // the stomp cannot hang.
            if (_elFeet > 0 && _elStrikeAt < 0 && now - _elLiftAt > RoomHeadroom) { _elFeet = 0; _elLastStrike = now; }
        }

        void ElStompBlow(int leg, bool second)
        {
            var eb = Elephant;
            if (eb == null || eb.E == null) return;
            float len = _body.Length;
            Vector3 pos = _rig.transform.position;
            Vector3 fwd = ElFlat(_body.Forward);
            Vector3 sole = leg >= 0 ? eb.E.Sole(leg) : pos + fwd * (0.2f * len);
            sole.y = pos.y;
            for (int i = 0; i < 4; i++) SwingBreakable.BreakInFront(sole + Vector3.up, i * 90f + 45f, 0.3f * len, 2f);
            Shake(second ? BwFat : 0.9f);
            SwingSfx.Scene("land_heavy", sole, RoomHeadroom, 34f, 22000f);
            SwingSfx.Scene("impact_concrete", sole, BwFat, 26f, 22000f);
            SwingFx.Stomp(sole, (second ? ApeLineMost : 0.9f) * ElephantScale / 1.35f);
        }

        // ---------------------------------------------------------------------------------------------- gore

        // The tusks, in a chain of up to three beats: a chain starts from the other side, the second beat
        // can toss a car, and the third drives the head in.
        void ElGoreBeat(int beat, float now, SwingElephantRig rig)
        {
            // Beats past the third are held at the last one, so a stray call cannot index beyond
            // the three gore moves.
            _elBeat = Mathf.Clamp(beat, 0, 2);
            // Only a new chain swaps the side, so the beats of one chain keep to the side they
            // began on.
            if (_elBeat == 0) _elSide = -_elSide;
            var m = ElGores[_elBeat];
            float bite = rig.BeatOf(m, 1);
            // With a target in reach it squares up to it; either way the swing starts at once.
            if (AimAtBest(45f, 0.75f * _body.Length, out _, bite)) StrikeLatch(true);
            else StrikeLatch(false);
            rig.Play(m, _elSide);
            ElTo(SwingApexGiant.ElDo.Gore, now);
            // The continuation window is closed while a beat runs and reopened only when one ends.
            _elComboTo = -9;
            int b = _elBeat; float sd = _elSide;
            Strike(bite, () => ElGoreBlow(b, sd));
            float approach = bite - rig.BeatOf(m, 0);
            // The contact lasts 35% of the time from the strike to the recovery beat, never less
            // than 5% of... at least 0.0175 s.
            float dur = 0.35f * Mathf.Max(0.05f, rig.BeatOf(m, 2) - bite);
            if (b == 0) Contact(bite, approach, dur, SwingContact.Strikes.Tusks, 280f, 80f, 200f, true, "his tusks", null, true);
            else if (b == 1) Contact(bite, approach, dur, SwingContact.Strikes.Tusks, 200f, 170f, 220f, true, "his tusks", new System.Func<SwingContact.Touch, bool>(ElTossCar), true);
            else Contact(bite, approach, dur, Both(Parts(SwingContact.Strikes.Head), Parts(SwingContact.Strikes.Tusks)), 380f, 30f, 160f, true, "his head", null, true);
        }

        // Runs a gore beat: the next may be queued once the swing begins, and a short gap after a beat lets
        // the chain go on from standing.
        void ElGore(float now, float t, SwingApexGiant.ElephantBody eb, SwingElephantRig rig, Vector3 fwd)
        {
            var m = ElGores[_elBeat];
            if (!_elThrown && t >= rig.BeatOf(m, 0))
            {
                _elThrown = true;
                SwingSfx.Scene("whoosh", eb.Tusks, ApeSpinFor, 18f, 22000f);
            }
            // The next beat may be asked for once the swing begins, and is held until this one is over.
            if (_elBeat < 2 && t >= rig.BeatOf(m, 0) && Took(ref _elB, now)) _elNext = true;
            if (t >= rig.BeatOf(m, 2))
            {
                if (_elNext) { ElGoreBeat(_elBeat + 1, now, rig); return; }
                if (ElCut(now, eb, rig, fwd)) return;
            }
            // After the first or second beat a gore pressed within 0.35 s continues the chain;
            // after the third the window stays closed.
            if (t >= rig.BeatOf(m, 3)) { _elComboTo = _elBeat < 2 ? now + 0.35f : -9; ElTo(SwingApexGiant.ElDo.Free, now); }
        }

        void ElGoreBlow(int beat, float sd)
        {
            var eb = Elephant;
            if (eb == null || eb.E == null) return;
            float len = _body.Length;
            Vector3 fwd = ElFlat(_body.Forward);
            Vector3 tusks = eb.Tusks;
            if (beat == 0)
            {
                SwingSfx.Scene("kick_hit", tusks, ApeFlipFor, 22f, 22000f);
                return;
            }
            if (beat == 1)
            {
                // The crossing blow also rumbles the ground.
                SwingSfx.Scene("kick_hit", tusks, 1.4f, ApeAimPlant, 22000f);
                eb.E.Rumble();
                return;
            }
            // The finishing blow breaks whatever is in front of the body.
            Vector3 jaws = eb.Jaws;
            Vector3 mid = _body.Middle;
            float yaw = ElYaw(fwd);
            float reach = 0.75f * len;
            SwingBreakable.BreakInFront(mid, yaw, reach, 3f);
            SwingWindowBreak.BreakInFront(mid, yaw, reach, (LayerMask)ElMask);
            SwingApartmentGlass.BreakInFront(mid, yaw, reach, 3f);
            SwingCarGlass.BreakInFront(mid, yaw, reach, 3f);
            SwingSfx.Scene("land_heavy", jaws, 1.4f, 30f, 22000f);
            SwingSfx.Scene("impact_concrete", jaws, BwFat, 26f, 22000f);
        }

        // A crossing stroke of the tusks throws a car loose, lifting and tumbling it.
        bool ElTossCar(SwingContact.Touch t)
        {
            // Only cars react to this stroke; returning false leaves other touches to the normal
            // hit.
            if (t.who != SwingContact.Who.Car) return false;
            var c = t.Car;
            SwingLooseCars.GoLoose(c, 0, 0, 0, 1f, true);
            SwingLooseCars.AddLift(c, 300f);
            SwingLooseCars.Tumble(c, 1.6f, 2.6f);
            BlowWeight(200f, true, t.at);
            return true;
        }

        // ---------------------------------------------------------------------------------------------- trunk

        // The trunk: a person within reach of its tip is grabbed; failing that, a car at hand is heaved and
        // thrown; failing both, the trunk whips.
        void ElTrunk(float now, SwingApexGiant.ElephantBody eb, SwingElephantRig rig, Vector3 fwd)
        {
            float len = _body.Length;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Vector3 mid = _body.Middle;
            Vector3 at = mid + fwd * (0.55f * len);
            at.y = _rig.transform.position.y;
            float reach = 0.22f * len;

            if (ElPerson(at, reach, out var who))
            {
                _elAim = who;
                // The side is taken from which side of the body the person stands on, so the trunk
                // reaches that way.
                _elSide = Vector3.Dot(who - mid, right) >= 0 ? 1f : -1f;
                _elGot = false;
                rig.Play(SwingElephantRig.Move.Grab, _elSide, who);
                ElTo(SwingApexGiant.ElDo.Grab, now);
                eb.E.Rumble();
                float beat = rig.BeatOf(SwingElephantRig.Move.Grab, 1);
                float dur = 0.3f * Mathf.Max(0.05f, rig.BeatOf(SwingElephantRig.Move.Grab, 2) - beat);
                Contact(beat, beat - rig.BeatOf(SwingElephantRig.Move.Grab, 0), dur, SwingContact.Strikes.TrunkTip,
                    30f, 6f, 10f, false, "his trunk",
                    t =>
                    {
                        if (!GripTake(t)) return false;
                        _elGot = true;
                        return true;
                    }, false);
                Strike(beat + dur, () => _elLanded = true);
                return;
            }

            // A car at hand: the trunk goes round it and it is picked up.
            var c = ElCarNear(at, ApeCarTop * reach);
            if (c != null)
            {
                _elCar = c;
                Vector3 cwp = ElCarAt(c);
                _elSide = Vector3.Dot(cwp - mid, right) >= 0 ? 1f : -1f;
                rig.Play(SwingElephantRig.Move.Heave, _elSide, cwp);
                ElTo(SwingApexGiant.ElDo.Heave, now);
                float tsign = _elSide;
                float beat = rig.BeatOf(SwingElephantRig.Move.Heave, 1);
                float dur = 0.3f * Mathf.Max(0.05f, rig.BeatOf(SwingElephantRig.Move.Heave, 2) - beat);
                _elWrapped = false;
                SwingContact.Window hit = Contact(beat, beat - rig.BeatOf(SwingElephantRig.Move.Heave, 0), dur, SwingContact.Strikes.TrunkTip,
                    30f, 6f, 10f, false, "his trunk", new System.Func<SwingContact.Touch, bool>(ElHeaveWrap), false);
                // The trunk reaches for the car only.
                if (hit != null) { hit.people = false; hit.animals = false; hit.things = false; }
                // If the trunk never closed on the car when the contact ends, the car is let go so
                // the throw finds nothing.
                Strike(beat + dur, () => { _elLanded = true; if (!_elWrapped) _elCar = null; });
                Strike(rig.BeatOf(SwingElephantRig.Move.Heave, 2), () => ElHeaveThrow(tsign));
                return;
            }

            // With nothing to grab or heave, the whip goes to the side opposite the last move.
            ElWhipStart(now, rig, -_elSide);
        }

        // Begins a whip of the trunk to the given side.
        void ElWhipStart(float now, SwingElephantRig rig, float side)
        {
            var m = SwingElephantRig.Move.Whip;
            float when = rig.BeatOf(m, 1) + 0.04f;
            _elSide = side;
            // Aimed for when the blow lands.
            if (AimAtBest(60, 0.6f * _body.Length, out _, when)) StrikeLatch(true);
            else StrikeLatch(false);
            rig.Play(m, side);
            ElTo(SwingApexGiant.ElDo.Whip, now);
            SwingSfx.Scene("whoosh", _body.Jaws, BwFat, 18f, 22000f);
            Strike(when, () => ElWhipBlow(side));
            Contact(when, when - rig.BeatOf(m, 0), 0.3f * Mathf.Max(0.05f, rig.BeatOf(m, 2) - when), SwingContact.Strikes.Trunk, 240f, MegaLine, 110f, true, "his trunk", null, true);
        }

        // The whip lands.
        void ElWhipBlow(float sd)
        {
            var eb = Elephant;
            if (eb == null) return;
            _elLanded = true;
            SwingSfx.Scene("steel_whoosh", eb.TrunkTip, 1f, 18f, 22000f);
        }

        // Finds the nearest bystander or opponent within reach of the trunk tip.
        bool ElPerson(Vector3 at, float r, out Vector3 who)
        {
            who = at;
            _elCiv = null;
            _elOpp = null;
            // Only targets closer than the reach are kept; later ones replace earlier only if
            // strictly nearer.
            float best = r * r;
            float up = BlowFloor;
            var civs = SwingBystanders.Instance != null ? SwingBystanders.Instance.Civs : null;
            for (int i = 0; civs != null && i < civs.Count; i++)
            {
                var c = civs[i];
                if (c == null || c.root == null || !c.root.gameObject.activeInHierarchy
                    || c.carried || c.seated || c.isDead) continue;
                // Bystander positions are kept in a scale 6.76 times the world's, so they are
                // divided down before any distance is measured; 67.6 becomes 10 in world units.
                Vector3 p = c.pos / U;
                if (!InReach(at, up, Vector3.zero, false, -1f, r, p, out _)) continue;
                Vector3 d = p - at;
                d.y = 0;
                if (d.sqrMagnitude >= best) continue;
                best = d.sqrMagnitude;
                // Only one of the two kinds is ever kept at a time.
                _elCiv = c; _elOpp = null;
            }
            if (_dir == null) _dir = FindFirstObjectByType<SwingOpponentDirector>();
            var fighters = _dir != null ? _dir.Opponents : null;
            for (int i = 0; fighters != null && i < fighters.Count; i++)
            {
                var o = fighters[i];
                if (SwingOpponentDirector.Off(o) || o.carried || o.Dead) continue;
                // Opponents use the same 6.76 scale as bystanders, read from their first node.
                Vector3 oa = o.N[0].pos / U;
                if (!InReach(at, up, Vector3.zero, false, -1f, r, oa, out _)) continue;
                Vector3 d = oa - at;
                d.y = 0;
                if (d.sqrMagnitude >= best) continue;
                best = d.sqrMagnitude;
                _elOpp = o; _elCiv = null;
            }
            if (_elCiv == null && _elOpp == null) return false;
            who = ElWho();
            return true;
        }

        // Where the person reached for is now.
        Vector3 ElWho()
        {
            if (_elCiv != null && _elCiv.root != null) return _elCiv.pos / U;
            if (_elOpp != null && !SwingOpponentDirector.Off(_elOpp)) return _elOpp.N[0].pos / U;
            return _elAim;
        }

        // A car's place in the world, whether it is parked where it was put or loose and rolling.
        static Vector3 ElCarAt(SwingTraffic.Car c)
        {
            // A loose car is read from its transform; a parked one from its stored position, which
            // is in the 6.76 scale.
            return c.loose ? c.root.position : c.WorldPos / U;
        }

        // The nearest active car within reach.
        static SwingTraffic.Car ElCarNear(Vector3 at, float r)
        {
            var t = SwingTraffic.Instance;
            var cars = t != null ? t.Cars : null;
            SwingTraffic.Car best = null;
            float bestD = r * r;
            for (int i = 0; cars != null && i < cars.Count; i++)
            {
                var c = cars[i];
                if (c == null || c.root == null || !c.root.gameObject.activeSelf) continue;
                Vector3 d = ElCarAt(c) - at;
                // Cars more than 4 units above or below are skipped so one on another level is not
                // picked.
                if (Mathf.Abs(d.y) > 4f) continue;
                d.y = 0;
                if (d.sqrMagnitude >= bestD) continue;
                bestD = d.sqrMagnitude;
                best = c;
            }
            return best;
        }

        // -------------------------------------------------------------------------- holding a person, and flinging

        // The trunk closes on the one it reached for, and holds them once the move ends.
        void ElGrab(float now, float t, SwingApexGiant.ElephantBody eb, SwingElephantRig rig, Vector3 fwd)
        {
            var m = SwingElephantRig.Move.Grab;
            // The target is followed until the trunk closes.
            if (!_elLanded)
            {
                _elAim = ElWho();
                rig.MoveAt = _elAim;
                // The closing is given a short extra hold after the strike beat before a miss is
                // decided.
                if (t < rig.BeatOf(m, 1) + AimHold) return;
                _elLanded = true;
                _elGot = false;
            }
            if (!_elGot)
            {
                // The closing missed: nothing is held.
                rig.Stop();
                ElTo(SwingApexGiant.ElDo.Free, now);
                SwingSfx.Scene("whoosh", eb.TrunkTip, 0.9f, 14f, 22000f);
                return;
            }
            if (t >= rig.BeatOf(m, 2))
            {
                rig.Play(SwingElephantRig.Move.Hold, _elSide, default, true);
                ElTo(SwingApexGiant.ElDo.Hold, now);
            }
        }

        // Held: any press, or holding too long, flings the person.
        void ElHold(float now, float t, SwingElephantRig rig)
        {
            // If the hold was lost, the move ends at once.
            if (!Held) { rig.Stop(); ElTo(SwingApexGiant.ElDo.Free, now); return; }
            // The single bars make every press be taken, not just the first, so no leftover press
            // starts another move right after the fling; the timeout joins with a short-circuit
            // only after all four are taken.
            if (Took(ref _elX, now) | Took(ref _elB, now) | Took(ref _elA, now) | Took(ref _elRt, now) || t > 3.5f)
            {
                var m = SwingElephantRig.Move.Fling;
                rig.Play(m, _elSide);
                ElTo(SwingApexGiant.ElDo.Fling, now);
                Strike(rig.BeatOf(m, 1), ElFlingBlow);
            }
        }

        // The fling: past its swing another move may cut in, and at its end anyone still held is flung.
        void ElFling(float now, float t, SwingApexGiant.ElephantBody eb, SwingElephantRig rig, Vector3 fwd)
        {
            var m = SwingElephantRig.Move.Fling;
            if (!_elThrown && t >= rig.BeatOf(m, 0))
            {
                _elThrown = true;
                SwingSfx.Scene("steel_whoosh", eb.TrunkTip, BwFat, 20f, 22000f);
            }
            // After the swing another press can cut in; the fling then ends without throwing
            // again.
            if (t >= rig.BeatOf(m, 2) && ElCut(now, eb, rig, fwd)) return;
            if (t >= rig.BeatOf(m, 3))
            {
                // Anyone still held when the fling ends is thrown so a person is never left in the
                // trunk.
                if (Held) Fling(ElFlat(_body.Forward));
                ElTo(SwingApexGiant.ElDo.Free, now);
            }
        }

        // The flick pushes whatever is held forward and up as well.
        void ElFlingBlow()
        {
            var fwd = ElFlat(_body.Forward);
            ISwingRagBody rb = HeldBody;
            if (Fling(fwd) && rb != null)
            {
                // The kick is built in world units and multiplied back up by 6.76 into the rag
                // body's scale, giving (94.64 forward, 54.08 up) per node.
                var kick = (fwd * 14f + Vector3.up * 8f) * U;
                for (int i = 0; i < rb.NodeTotal; i++) rb.NodeImpulse(i, kick);
            }
            Shake(0.5f);
        }

        // ----------------------------------------------------------------------- holding a car, and throwing it

        // The trunk follows the car until it closes; after the throw another move may cut in.
        void ElHeave(float now, float t, SwingApexGiant.ElephantBody eb, SwingElephantRig rig, Vector3 fwd)
        {
            var m = SwingElephantRig.Move.Heave;
            var c = _elCar;
            // Kept as it moves, so what it lifts is the car where it was hit, not where it started.
            if (!_elLanded && c != null && c.root != null && c.root.gameObject.activeSelf)
                rig.MoveAt = ElCarAt(c);
            // The 0.1 s after the throw beat lets the throw fire before a new move can cut in.
            if (t >= rig.BeatOf(m, 2) + 0.1f && ElCut(now, eb, rig, fwd)) return;
            if (t >= rig.BeatOf(m, 3)) ElTo(SwingApexGiant.ElDo.Free, now);
        }

        // The trunk wraps the car: it is broken loose and lifted, ready to be thrown.
        bool ElHeaveWrap(SwingContact.Touch t)
        {
            var eb = Elephant;
            var c = _elCar;
            // The wrap takes only the car that was chosen, and only once.
            if (_elWrapped || eb == null || c == null || t.who != SwingContact.Who.Car || t.Car != c
                || c.root == null || !c.root.gameObject.activeSelf) return false;
            _elWrapped = true;
            SwingLooseCars.GoLoose(c, 0, 0, 0, 1f, true);
            SwingLooseCars.SetContactVelocity(c, 0, 0, 0, 60f);
            SwingLooseCars.AddLift(c, 90f);
            SwingSfx.Scene("kick_hit", eb.TrunkTip, ApeSpinFor, 20f, 22000f);
            return true;
        }

        // The throw: the car goes forward and off to the side it was taken from, spinning.
        void ElHeaveThrow(float sd)
        {
            var eb = Elephant;
            var c = _elCar;
            // Cleared first, so the car is thrown at most once even when the checks below fail.
            _elCar = null;
            if (eb == null || c == null || c.root == null || !c.root.gameObject.activeSelf) return;
            var fwd = ElFlat(_body.Forward);
            // The throw goes mostly forward with a sideways part toward the side it was lifted
            // from.
            Vector3 path = (fwd * 0.55f + Vector3.Cross(Vector3.up, fwd) * (Oswald * sd)).normalized;
            SwingLooseCars.SetContactVelocity(c, path.x * 520f, path.z * 520f, sd * 4f, 600f);
            SwingLooseCars.AddLift(c, 260f);
            SwingLooseCars.Tumble(c, 2.4f * sd, 1.6f);
            SwingVehicleImpact.Dent(c, path, 520f, true);
            SwingSfx.Scene("steel_whoosh", eb.TrunkTip, ApeFlipFor, ApeAimPlant, 22000f);
            Shake(0.6f);
            Say("a car heaved and thrown by its trunk");
        }

        // ------------------------------------------------------------------------------------------------ whip

        // The whip: another may be asked for once it lands, and goes to the other side.
        void ElWhip(float now, float t, SwingApexGiant.ElephantBody eb, SwingElephantRig rig, Vector3 fwd)
        {
            var m = SwingElephantRig.Move.Whip;
            // A second whip can be asked for only after this one lands; it then swaps sides.
            if (t >= rig.BeatOf(m, 1) && Took(ref _elX, now)) _elNext = true;
            if (t >= rig.BeatOf(m, 2))
            {
                if (_elNext) { ElWhipStart(now, rig, -_elSide); return; }
                if (ElCut(now, eb, rig, fwd)) return;
            }
            if (t >= rig.BeatOf(m, 3)) ElTo(SwingApexGiant.ElDo.Free, now);
        }
    }
}
