using UnityEngine;
namespace Swing.UnityPort
{
public sealed partial class SwingStoryZooBeasts : MonoBehaviour
{
    void StepBooks(float dt, Vector3 me)
    {
        // Before release, the threat is forced to zero and no dart or movement bookkeeping runs.
        if (!_released) { _threat = 0f; return; }
        // A cutscene keeps them calm until two seconds after it ends.
        if (SwingCutscene.Playing) _calmUntil = Mathf.Max(_calmUntil, Time.time + 2f);
        float nextThreat = 0f;
        for (int k = 0; k < 3; k++)
        {
            var b = _b[k];
            if (b.body == null || b.body.Gone || !b.released) continue;
            // ---- What each dart has done ----
            if (!b.dead && !b.caught)
            {
                bool slow = SwingSedation.Asleep(b.body);
                // Without a plan the animal is dosed as if it weighed 100 kg.
                float darts = DartsBySpec ? DartsOf(k) : SwingSedation.AnimalDarts(b.body.plan != null ? b.body.plan.kg : 100f);
                // Asleep counts as the full dose. Awake, the share of pace lost, scaled by the
                // most it can lose, gives the darts taken so far. The floor of 0.05 keeps a tiny
                // or zero SlowMost from blowing this up. Example: pace 0.7, SlowMost 0.6, 4 darts
                // gives 0.3 / 0.6 * 4 = 2.
                float eye = slow
                    ? darts
                    : (1f - SwingSedation.Pace(b.body)) / Mathf.Max(0.05f, SwingSedation.SlowMost) * darts;
                // Rounds the dart count up, but only once the estimate is past a whole dart by
                // 0.04, so a reading that hovers just over a whole number doesn't tick an extra
                // dart. Example: eye 2.03 gives 2, eye 2.05 gives 3.
                int now = Mathf.CeilToInt(eye - 0.04f);
                if (now > b.darts)
                {
                    b.darts = now;
                    Say(b.who, slow
                        ? $"asleep at {darts:0} dart{(darts > 1.5f ? "s" : "")}"
                        : $"a dart in it: {now} of {darts:0}");
                    // Not asleep yet: the beast reacts to the dart.
                    if (!slow) Darted(b);
                }
                else if (b.darts > 0 && (eye <= 0.001f || eye < b.darts - 1.4f)) b.darts = Mathf.Max(0, b.darts - 1);   // wore off
            }
            // ---- How it moved this frame ----
            var at = b.body.Middle;
            if (b.hasAt)
            {
                var to = me - at;
                float d = to.magnitude;
                // Closing speed is this frame's movement projected onto the line to him, so
                // sideways circling counts as zero. Below 0.1 m the direction is undefined and it
                // is taken as zero.
                float v = d > 0.1f ? Vector3.Dot((at - b.at) / dt, to / d) : 0f;
                // Speed towards him, smoothed over about 0.3 s.
                b.closing = Mathf.Lerp(b.closing, v, 1f - Mathf.Exp(-dt / 0.3f));
                if (Up(b))
                {
                    // Nearness runs from 0 at ThreatFar to 1 at 3 m and is clamped outside that
                    // range. Example: if ThreatFar is 23, at 13 m it is (23 - 13) / 20 = 0.5.
                    float near = Mathf.Clamp01((ThreatFar - d) / (ThreatFar - 3f));
                    // A charging beast counts fully. Otherwise the threat scales with closing
                    // speed and saturates at 3 m/s. The loudest beast sets the frame's threat.
                    nextThreat = Mathf.Max(nextThreat, near * (b.charging ? 1f : Mathf.Clamp01(b.closing / 3f)));
                }
            }
            // The first frame only records the position, since no speed can be taken without a
            // previous one.
            b.at = at; b.hasAt = true;
        }
        // Threat rises to its target in 0.3 s and falls over 1 s, so it comes on quickly and fades
        // slowly.
        _threat = Mathf.MoveTowards(_threat, nextThreat, dt / (nextThreat > _threat ? 0.3f : 1f));
    }

    // A dart that didn't put it to sleep: each beast reacts in its own way.
    void Darted(Book k)
    {
        switch (k.who)
        {
            case Who.Lion:
                if (_lion != null && !_lion.Down) _lion.Roar();
                break;
            case Who.Silverback:
                ApeDarted();
                break;
            default:
                CrocDarted();
                break;
        }
    }

    void LionHunt(float dt, Vector3 me)
    {
        var c = _lion; var b = _b[0];
        // A caged lion does nothing more for the rest of the level.
        if (_lionSt == LionSt.Caged) return;
        var him = HimFeet;

        // Just woken from a dart.
        if (b.limp)
        {
            b.limp = false;
            // Caught while asleep: it stays caged.
            if (b.caught) { _lionSt = LionSt.Caged; return; }
            LionBolt(him);
            Say(Who.Lion, "up again, and off");
            return;
        }
        float dist = Flat(him - c.Feet);
        _lionCool -= dt;
        _lionThink -= dt;
        // A charge needs him reachable and at about its own height.
        bool ok = CanBeHurt() && Reachable(him) && Mathf.Abs(him.y - c.Feet.y) < 2.5f;

        if (_lionSt == LionSt.Door)
        {
            if (DoorOpenFor(0))
            {
                _marks.Clear();
                var door = ThroughGate(0, c.Feet, _marks);
                if (_hasField) Way(door, _field, _marks);
                // Walk is always given at least one mark, the lion's own feet, when neither the
                // gate nor the field yields a way.
                if (_marks.Count == 0) _marks.Add(c.Feet);
                c.Walk(_marks, run: true);
                _lionSt = LionSt.Out; _lionT = 0f;
                Say(Who.Lion, $"out by its gate at a run, for the open ground {(_hasField ? Flat(_field - c.Feet) : 0):0} m off");
            }
            return;
        }
        if (_lionSt == LionSt.Out)
        {
            // LionLope serves here as a time cap, so the lion stops heading out even if it never
            // arrives.
            if (c.Arrived || _lionT >= LionLope)
            {
                _lionWorkFrom = Time.time; _lionRinged = false;
                Say(Who.Lion, $"on the open ground, {dist:0} m from him: working round him");
                LionNext(him);
            }
            return;
        }
        switch (_lionSt)
        {
            case LionSt.Prowl:
                // Prowl and Stare both check for a charge first, so a chance to charge wins over
                // every other move.
                if (ok && _lionCool <= 0f && dist < LionChargeAt) { LionCharges(dist); break; }
                if (c.Arrived)
                {
                    c.LookAt(_lookHim);
                    if (dist < MakeFar && _lionDir > 0) c.Growl();
                    _lionFor = UnityEngine.Random.Range(1.6f, 3.0f);
                    _lionSt = LionSt.Stare; _lionT = 0f;
                }
                else if (_lionThink <= 0f)
                {
                    _lionThink = 1.5f;
                    // Rechecks only every 1.5 s, and re-rings only once he is more than 9 m from
                    // the centre it last circled.
                    if (Flat(him - _lionAbout) > 9f) LionNext(him);   // He has moved on: line up round where he is now.
                }
                break;
            case LionSt.Stare:
                if (ok && _lionCool <= 0f && dist < LionChargeAt) { LionCharges(dist); break; }
                if (_lionT >= _lionFor) LionNext(him);
                break;
            case LionSt.Charging:
                // Breaks off when he can't be reached, gets away, or it has run too long.
                if (!ok || dist > 30f || _lionT > 8f)
                {
                    LionBolt(him);
                    Say(Who.Lion, "breaks off");
                    break;
                }
                // Pounces from inside 5.5 m. The 3.5 s cooldown is set here, so the next charge
                // waits for it after the pounce ends.
                if (dist < 5.5f && !c.Leaping)
                {
                    _lionCool = 3.5f;
                    _lionSt = LionSt.Pounce; _lionT = 0f;
                    c.Leap(G(him), 0.45f, _lionPounced);

                    var lunge = SwingApexBeasts.Pounce(c, 0.45f, 110f, 24f, SwingOpponentDamage.HitDamage(110f, 24f, default(float?)), "a lion", false,
                        _lionGotHim, _lionPouncing);
                    // Pounce may return null. A hit floors him but cannot kill.
                    if (lunge != null) { lunge.lethal = false; lunge.floored = true; }
                }
                else if (_lionThink <= 0f)
                {
                    _lionThink = 0.3f;                       // ...keeping onto him.
                    _marks.Clear();
                    Way(c.Feet, him, _marks);
                    c.Walk(_marks, run: true);
                }
                break;
            case LionSt.Pounce:
                // Backup if the landing callback never arrives: it bolts after 3 s once it is on
                // the ground.
                if (_lionT > 3f && !c.Leaping) LionBolt(him);
                break;
            case LionSt.Bolt:
                if (c.Arrived || _lionT > 14f) LionNext(him);
                break;
        }
    }

    // Ground the lion may use: in its region, near its field, and dry.
    bool FieldOk(Vector3 p) =>
        _hasField && Region(p) == Where.Out && Flat(p - _field) < FieldR && Dry(p);

    // Round to the next mark on a ring about him, in `_lionDir`. The ring tightens
    // the longer it works him; where the field can't carry a mark it tries the
    // other way round.
    void LionNext(Vector3 feet)
    {
        var c = _lion;
        // The ring shrinks from LionRing to LionRingClose over 30 s of working him, then holds at
        // the close radius.
        float radius = Mathf.Lerp(LionRing, LionRingClose, Mathf.Clamp01((Time.time - _lionWorkFrom) / 30f));
        // The first mark after a reset starts from the lion's present bearing to him, or from
        // _outDir when it is standing within 1 m of him.
        if (!_lionRinged) { _lionRinged = true; _lionAng = Flat(c.Feet - feet) > 1f ? YawOf(c.Feet - feet) : YawOf(_outDir); }
        else _lionAng += _lionDir * LionArc;
        var want = _hasField ? _field : c.Feet;
        // Four tries at most. Each failure flips the direction and steps a growing arc, 1.5, 2.5
        // and then 3.5 arcs. If all four fail it falls back to the field centre, or to where it
        // stands.
        for (int tries = 0; tries < 4; tries++)
        {
            var p = G(feet + Fwd(_lionAng) * radius);
            if (FieldOk(p)) { want = p; break; }
            _lionDir = -_lionDir;                              // his field can't carry that round this way: the other
            _lionAng += _lionDir * LionArc * (tries + 1.5f);
        }
        float him = Flat(feet - c.Feet);
        _marks.Clear();
        Way(c.Feet, want, _marks);
        // It walks at mid range and runs when far beyond LionLope or too near.
        c.Walk(_marks, run: him > LionLope || him < LionTooNear);
        c.LookAt(_lookHim);
        _lionAbout = feet;
        _lionSt = LionSt.Prowl; _lionT = 0f; _lionThink = 1.5f;
        _b[0].charging = false;
    }

    void LionCharges(float him)
    {
        _lionSt = LionSt.Charging; _lionT = 0f; _lionThink = 0f;
        _b[0].charging = true;
        _lion.Growl();
        Say(Who.Lion, $"he let it close ({him:0} m): it comes");
    }

    void LionBolt(Vector3 feet)
    {
        var c = _lion;
        var away = FlatV(c.Feet - feet);
        // When it stands on top of him the direction is undefined, so it uses _outDir.
        away = away.sqrMagnitude > 0.01f ? away.normalized : _outDir;
        var p = G(c.Feet + away * LionRing);
        // A point off its ground is replaced by the field centre.
        if (!FieldOk(p)) p = _hasField ? _field : p;
        _marks.Clear();
        Way(c.Feet, p, _marks);
        c.Walk(_marks, run: true);
        _lionSt = LionSt.Bolt; _lionT = 0f; _lionWorkFrom = Time.time; _lionRinged = false;
        _b[0].charging = false;
    }

    void LionPounced()
    {
        // Ignores late landings once the state has moved on, for example after a break-off.
        if (_lion == null || _lionSt != LionSt.Pounce) return;
        LionBolt(HimFeet);
    }

    // Same swing, second sighting: don't pay out twice on the count of it.
    static bool SameBlow(ref SwingContact.Window last, SwingContact.Touch t)
    {
        // A null window never matches, so such touches always count.
        if (t.w != null && t.w == last) return true;
        last = t.w;
        return false;
    }
    void LionGotHim(SwingContact.Touch t)
    {
        if (SwingPlayerDamage.Dead || SwingCutscene.Playing || _lion == null || SameBlow(ref _lionHurt, t)) return;
        SwingPlayerDamage.Hurt(this, 2f, "a lion");
        _lion.Roar();
        Say(Who.Lion, $"got him: {2f:0.0} wounds");
    }

    void CrocHunt(float dt, Vector3 me, bool wet)
    {
        var c = _croc; var b = _b[2];
        // Pose targets reset every frame. Each state below sets only what it needs, so a state
        // that skips a field leaves it at rest.
        c.driven = false; c.sinkTo = 0f; c.lurkTo = 0f; c.pitchTo = 0f; c.cockTo = 0f; c.headPitchTo = 0f; c.scullTo = 0f; c.crouchTo = 0f;
        c.tuckTo = wet ? CrocBiteShut : 0f;
        if (_crocSt == CrocSt.Caged)
        {
            c.hasGoal = false; c.want = 0f; c.liftTo = 0f; c.gapeTo = 0f; c.frontTo = 0f;
            c.keep = null;
            return;
        }
        var him = HimFeet;
        _crocCool -= dt;
        float pace = SwingSedation.Pace(c.body);

        switch (_crocSt)
        {
            case CrocSt.Door:
                c.hasGoal = false; c.want = 0f;
                c.gapeTo = 0f; c.frontTo = 0f;
                if (DoorOpenFor(2))
                {
                    _crocWay.Clear();
                    var door = ThroughGate(2, c.pos, _crocWay.pts);
                    // Without a shore the trail ends at the gate.
                    if (_hasShore) Way(door, _crocSpot, _crocWay.pts);   // then on to its spot on the shore
                    c.keep = null;
                    _crocSt = CrocSt.Out; _crocT = 0f;
                    Say(Who.Crocodile, $"out by its gate in its high walk, for the water's edge {(_hasShore ? Flat(_crocSpot - c.pos) : 0f):0} m off");
                }
                return;

            case CrocSt.Out:
                // Still in the water at the start of its way: swim for the lane's
                // point first, while that lies apart from the first mark.
                if (wet && !_crocWay.Done && _crocWay.at == 0)
                {
                    var open = CrocViaLane(c, _crocWay.Next, true);
                    // It detours to the lane point only when that point is more than 0.5 m from
                    // the first mark.
                    if (Flat(open - _crocWay.Next) > 0.5f)
                    {
                        c.hasGoal = true; c.goal = open; c.want = 2.4f * pace;
                        c.turnMax = 80f; c.liftTo = 0f; c.gapeTo = 0f; c.frontTo = 0f;
                        break;
                    }
                }
                // A 300 s cap keeps it from being stuck in Out.
                if (CrocAlong(c, 2.4f * pace, wet, high: true) || _crocT >= 300f)
                {
                    _crocSt = CrocSt.Settle; _crocT = 0f;
                }
                break;

            case CrocSt.HuntBack:
                if (CrocAlong(c, CrocCrawl * pace, wet, high: false) || _crocT >= 40f)
                {
                    _crocSt = CrocSt.Settle; _crocT = 0f;
                }
                break;

            case CrocSt.Settle:
                c.keep = _keepCrocDry;
                c.gapeTo = 0f; c.frontTo = 0f;
                // Square up to the water, then lie still.
                float ready = _hasShore ? _shoreYaw : c.yaw;
                // Turning is given up after 7 s, and within 8 degrees counts as squared.
                if (Mathf.Abs(Mathf.DeltaAngle(c.yaw, ready)) > 8f && _crocT < 7f)
                {
                    c.hasGoal = true; c.goal = c.pos + Fwd(ready) * 0.6f;
                    c.want = 0.12f;
                    c.turnMax = 60f;
                    c.liftTo = 0.5f;
                    break;
                }
                c.hasGoal = false; c.want = 0f;
                _crocSt = CrocSt.Ambush; _crocT = 0f;
                Say(Who.Crocodile, $"lying up at the water's edge at {At(c.pos)}, still, {Flat(him - c.pos):0} m from him");
                break;

            case CrocSt.Ambush:
                c.hasGoal = false; c.want = 0f;
                c.liftTo = 0f; c.gapeTo = 0f; c.frontTo = 0f;
                // Within 30 m it watches him.
                float known = Flat(him - c.Snout);
                if (known < 30f) { c.hasLook = true; c.look = me; }
                // Lunges when he's close in front of it, at its height, on dry
                // ground, and can be hurt.
                if (_crocCool <= 0f && CanBeHurt()
                    && known <= 5f
                    && Mathf.Abs(him.y - c.pos.y) <= 2f
                    && Dry(him)
                    && Vector3.Angle(Fwd(c.yaw), FlatV(him - c.pos)) <= 115f)
                {
                    _crocSt = CrocSt.HuntLunge; _crocT = 0f;
                    b.charging = true;
                    SwingSfx.Animal("croc_hiss", c.HeadAt, 1f, near: 10f);
                    // The bite is its own contact.
                    SwingContact.Close(_crocBite);
                    _crocBite = SwingContact.Animal(c.root, SwingContact.Of(c.body, SwingContact.Strikes.Jaws, _crocJaws), 0f, 0.70000005f,
                        150f, 12f, 120f, "a crocodile", false, _crocGotHim, 1f);
                    if (_crocBite != null)
                    {
                        _crocBite.lethal = false;
                        // The contact bites only during the lunge state, through this callback.
                        _crocBite.alive = _crocLunging;     // live only while it lunges
                    }
                    Say(Who.Crocodile, $"he's {known:0.0} m from its jaws: its lunge");
                }
                break;

            case CrocSt.HuntLunge:
                // Straight at him, jaws open, until it bites or 0.6 s have passed.
                c.keep = _keepCrocDry;
                c.hasGoal = true; c.goal = him;
                c.want = 7f * pace;
                c.turnMax = 160f;
                c.liftTo = 0.8f;
                c.frontTo = 0.18f;
                c.gapeTo = 1f;                      // jaws wide
                bool struck = _crocBite != null && _crocBite.hits > 0;
                // Closing the bite and clearing it stops a lingering contact from scoring after
                // the lunge.
                if (_crocT >= 0.6f || struck)
                {
                    c.gapeTo = 0f; c.frontTo = 0f;
                    SwingSfx.Animal("croc_snap", c.Snout, 1f, near: 9f);
                    SwingContact.Close(_crocBite);
                    _crocBite = null;
                    _crocCool = 1.5f;
                    b.charging = false;
                    _crocWay.Clear();
                    _crocWay.pts.Add(_crocSpot);
                    _crocSt = CrocSt.HuntBack; _crocT = 0f;
                }
                break;
        }
    }

    // On along its trail; true once the last mark is reached.
    bool CrocAlong(SwingReptileRig r, float pace, bool wet, bool high)
    {
        var way = _crocWay;
        // The last mark wants to be reached closer than the ones on the way.
        while (!way.Done && Flat(way.Next - r.pos) < (way.at == way.pts.Count - 1 ? 0.5f : 1.2f)) way.at++;
        if (way.Done) { r.hasGoal = false; r.want = 0f; return true; }
        r.hasGoal = true; r.goal = way.Next; r.want = pace;
        r.turnMax = 80f;
        r.liftTo = wet ? 0f : (high ? 1f : 0.2f);
        r.gapeTo = 0f; r.frontTo = 0f;
        return false;
    }

    // Darted where it lay: off along the shore to a new spot, each time the other way.
    void CrocDarted()
    {
        var c = _croc;
        if (c == null || c.root == null || c.limp || !_hasShore) return;
        // Only shifts while at rest or heading back. A lunge or a trip out is left alone.
        if (_crocSt != CrocSt.Ambush && _crocSt != CrocSt.Settle && _crocSt != CrocSt.HuntBack) return;
        _crocShifts++;
        // An odd shift goes +10 m along the shore and an even one -10 m, both from the original
        // shore point, so it alternates between two spots.
        _crocSpot = ShoreSpot(_shore + _shoreAlong * (10f * ((_crocShifts & 1) == 1 ? 1f : -1f)));
        _crocWay.Clear();
        _crocWay.pts.Add(_crocSpot);
        _crocSt = CrocSt.Out; _crocT = 0f;
        SwingSfx.Animal("croc_hiss", c.HeadAt, 1f, near: 10f);
        Say(Who.Crocodile, $"off along the shore to lie up again, {Flat(_crocSpot - c.pos):0} m");
    }

    void CrocAfterSleep()
    {
        // Caught while asleep: the crocodile stays caged.
        if (_b[2].caught) { _crocSt = CrocSt.Caged; return; }
        SwingContact.Close(_crocBite);
        _crocBite = null;
        _crocWay.Clear();
        _crocWay.pts.Add(_hasShore ? _crocSpot : _croc.pos);
        _crocSt = CrocSt.HuntBack; _crocT = 0f;
        Say(Who.Crocodile, "up again");
    }

    // The jaws as a capsule from the head node to the snout. False before it has a head.
    bool CrocJawsNow(out Vector3 head, out Vector3 snout, out float rad)
    {
        head = snout = Vector3.zero;
        rad = 0f;
        var c = _croc;
        if (c == null || c.root == null || c.body == null || c.body.Gone || c.body.plan == null) return false;
        // The head index is looked up once and cached. A plan with no head leaves it at -1 and is
        // looked up again each call.
        if (_crocHeadK < 0) _crocHeadK = c.body.plan.Index("head");
        if (_crocHeadK < 0) return false;
        head = c.body.Nodes[_crocHeadK];
        snout = c.Snout;
        rad = 0.85f * c.body.plan.R[_crocHeadK] / U;
        // A jaw of near-zero length counts as no jaws.
        return (snout - head).sqrMagnitude > 1e-6f;
    }

    void CrocGotHim(SwingContact.Touch t)
    {
        if (SwingPlayerDamage.Dead || SwingCutscene.Playing || _croc == null || SameBlow(ref _crocHurt, t)) return;
        SwingPlayerDamage.Hurt(this, 3f, "a crocodile");
        Say(Who.Crocodile, $"its jaws on him: {3f:0.0} wounds");
    }

    // On along a trail; true once every mark is reached.
    bool ApeAlong(Trail t, float pace, float dt, bool roof = false)
    {
        while (!t.Done)
        {
            if (!ApeGo(t.Next, pace, dt, t.at == t.pts.Count - 1, roof)) return false;
            t.at++;
        }
        return true;
    }
}
}
