/*
 * Runs three scripted animal beats on the class's shared state: a swimmer that surfaces and glides
 * along the crocodile pen's glass, the worker's feeding calls routed to each pen's animal, and a
 * monkey that either runs a wall to the fuse box or sits by a wire until it takes a jolt.
 * StepSwimmer and StepMonkey are per-frame ticks, each driven by its own state enum. StartSwimmer,
 * MonkeyOnWire and Monkey set up all the fields those ticks read before the first tick uses them.
 * Zap is the one place the caller's `zapped` callback is told, and it clears the callback first,
 * so each callback handed in fires at most once. The properties at the end read flags that these
 * paths set.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryZooBeasts : MonoBehaviour
    {
        /// The swimmer starts once `SwimmerOnEntry` is on, nothing has been
        /// fed yet and he is in the crocodile pen.
        void StartSwimmer()
        {
            SwingReptileRig r = _swim;
            SwingZooBackHouse.Room room = Room(2);
            // With no rig or no room for pen 2, the swimmer is marked passed and Done at once.
            // StepSwimmer then returns early, and anything checking SwimmerPassed is not kept
            // waiting.
            if (r == null || r.root == null || room == null)
            {
                _swimPassed = true;
                _swimSt = SwimSt.Done;
                return;
            }
            Vector3 sa = room.swimA, sb = room.swimB;
            // The run is flattened swimA→swimB. Its length is kept, and the divisor is floored at
            // 0.01 so that equal end points leave `along` at zero instead of dividing by zero.
            Vector3 along = FlatV(sb - sa);
            _swimLen = along.magnitude;
            along /= Mathf.Max(0.01f, _swimLen);
            // Pane 2's inward vector is used when the pane is ok. Otherwise a perpendicular to the
            // run is used, flipped below so it points toward the pen's center when Has accepts the
            // pen.
            Vector3 inward = _pane[2].ok
                ? _pane[2].inward
                : Vector3.Cross(along, Vector3.up);
            if (!_pane[2].ok && Has(room.pen)
                && Vector3.Dot(inward, room.pen.center - sa) < 0.0f) inward = -inward;
            _swimA = sa;
            _swimAlong = along;
            // The height of swimA becomes the swim depth. It later sets the rig's sink target and
            // the height of the box used for the visibility test.
            _swimDepth = sa.y;
            // Example: a 10 m run gives a lead-in of min(3.5, 2.5) = 2.5 m, while a 20 m run caps
            // it at 3.5 m. `en` is capped at 1.5 m in the same way and sets how far short of swimB
            // the glass leg stops.
            float st = Mathf.Min(3.5f, _swimLen * 0.25f);
            float en = Mathf.Min(1.5f, _swimLen * CrocRestSink);
            // The route starts 4.5 m inward of swimA and angles in toward the glass. Two points
            // (indices 1 and 2) lie on the glass line itself and are not passed through _keepSwim.
            // The last two peel back inward past swimB.
            Vector3 st0 = _keepSwim(sa + inward * 4.5f);
            _swimWay[0] = _keepSwim(sa + inward * 1.2f + along * (st * 0.45f));
            _swimWay[1] = sa + along * st;
            _swimWay[2] = sb - along * en;
            _swimWay[3] = _keepSwim(sb + inward * 2.2f);
            _swimWay[4] = _keepSwim(sb + inward * 4.5f - along * 2.0f);
            _swimAt = st0;
            _swimYaw = YawOf(_swimWay[0] - st0);
            _swimLeg = 0;
            // The rig is placed half a metre under the water at the start and given the same float
            // targets StepSwimmer sets each frame. It is then stepped SettleSteps times at 0.05 s
            // while hidden, so its pose has settled before it is first shown.
            r.Place(G(new Vector3(st0.x, _waterY - 0.5f, st0.z)), _swimYaw);
            r.driven = true;
            r.driveAt = r.pos;
            r.driveVel = Vector3.zero;
            r.floating = true;
            r.waterY = _waterY;
            r.sinkTo = Mathf.Max(0.0f, _waterY - 0.45f * r.spec.trunkH - _swimDepth);
            r.tuckTo = 1.0f;
            r.liftTo = 0.0f;
            for (int k = 0; k < SettleSteps; k++) r.Step(0.05f, false);
            r.Show(false);
            _swimShown = false;
            _swimT = 0.0f;
            _swimSt = SwimSt.Pass;
        }

        /// <summary>
        /// Per-frame tick. Ready waits for its gate and then starts the swim. Pass steers through
        /// the waypoints. Away waits until the swimmer is unseen or 6 s have passed, then hides him
        /// and moves to Done.
        /// </summary>
        void StepSwimmer(float dt, Vector3 me)
        {
            SwingReptileRig r = _swim;
            if (r == null || r.root == null || _swimSt == SwimSt.Idle
                || _swimSt == SwimSt.Done) return;
            if (_swimSt == SwimSt.Ready)
            {
                if (!SwimmerOnEntry || _stage != 0 || !HeIsIn(2)) return;
                StartSwimmer();
                // StartSwimmer can bail straight to Done, in which case nothing more runs this
                // frame.
                if (_swimSt != SwimSt.Pass) return;
            }
            _swimT += dt;
            // He stays hidden while the 4.2 × 1.2 × 4.2 m box at his spot is seen, but only for
            // 1.2 s; after that he appears anyway. The clock restarts at the reveal so later
            // timings count from it.
            if (!_swimShown)
            {
                var seen = new Bounds(
                    new Vector3(_swimAt.x, _swimDepth, _swimAt.z), new Vector3(4.2f, 1.2f, 4.2f));
                if (_swimT < 1.2f && SwingJobUnseen.Seen(seen)) return;
                r.Show(true);
                _swimShown = true;
                _swimT = 0.0f;
                Say("the swimmer", string.Format(
                    "out of the murk, {0:0.0} m from him; {1:0} m of glass to swim",
                    Flat(me - _swimAt), _swimLen));
            }
            if (_swimSt == SwimSt.Away)
            {
                // In Away, kick stays zero, so he holds position while the rig keeps stepping
                // until the hide condition is met.
                var seen = new Bounds(r.Loin, new Vector3(4.2f, 1.2f, 4.2f));
                if (_swimT > 6.0f || !SwingJobUnseen.Seen(seen))
                {
                    r.Show(false);
                    _swimSt = SwimSt.Done;
                    return;
                }
            }
            // `al` and `hunter` are positions of the swimmer and of `me` projected onto the glass
            // line, measured in metres from swimA.
            float al = Vector3.Dot(_swimAt - _swimA, _swimAlong);
            float hunter = Vector3.Dot(me - _swimA, _swimAlong);
            float kick = 0.0f;
            if (_swimSt == SwimSt.Pass)
            {
                // After the glass legs the speed is a fixed 1.875, and when pen 2 is scared it is
                // 2.6. Otherwise it paces `me`: with the swimmer exactly 0.5 m ahead of the hunter
                // the term is zero and kick is 1.5. The result is clamped to 0.5–2.6.
                kick = _swimLeg > 2 ? 1.875f
                    : _scareOn[2] ? 2.6f
                    : Mathf.Clamp(1.5f + (hunter + 0.5f - al) * CrocBiteShut, 0.5f, 2.6f);
                Vector3 to = _swimWay[_swimLeg];
                // On leg 2 the target slides along the glass at most 2.5 m ahead of his current
                // projection and never past waypoint 2's projection, so he hugs the glass instead
                // of cutting across.
                if (_swimLeg == 2) to = _swimA + _swimAlong
                    * Mathf.Min(al + 2.5f, Vector3.Dot(to - _swimA, _swimAlong));
                Vector3 toV = FlatV(to - _swimAt);
                // Leg 2 counts as done by projection, once `al` comes within ApeOnGlass of
                // waypoint 2. The other legs finish within 1 m of flat distance.
                bool reached = _swimLeg == 2
                    ? al > Vector3.Dot(_swimWay[2] - _swimA, _swimAlong) - ApeOnGlass
                    : toV.magnitude < 1.0f;
                if (reached)
                {
                    _swimLeg++;
                    // Past the last waypoint the leg index stays on that point, the state becomes
                    // Away with zero kick, and the 6 s clock starts from zero.
                    if (_swimLeg >= _swimWay.Length)
                    {
                        _swimLeg = _swimWay.Length - 1;
                        _swimSt = SwimSt.Away;
                        _swimT = 0.0f;
                        kick = 0.0f;
                    }
                }
                else if (toV.sqrMagnitude > 0.0001f)
                    _swimYaw = Mathf.MoveTowardsAngle(_swimYaw, YawOf(toV), 55.0f * dt);
                // This is set only once: either after leaving the glass legs, or, when pen 2 is
                // scared, once he is 2.4 m along the glass past the hunter.
                if (!_swimPassed && (_swimLeg > 2
                    || (_scareOn[2] && al > hunter + 2.4f)))
                {
                    _swimPassed = true;
                    Say("the swimmer", string.Format(
                        "gone by, {0:0.0} m along the glass", al));
                }
            }
            Vector3 fwd = Fwd(_swimYaw);
            // He moves along his facing at `kick` m/s, and each frame the position goes through
            // _keepSwim before the rig is driven there.
            _swimAt = _keepSwim(_swimAt + fwd * (kick * dt));
            r.driven = true;
            r.driveAt = G(new Vector3(_swimAt.x, _waterY - 0.5f, _swimAt.z));
            r.driveVel = fwd * kick;
            r.floating = true;
            r.waterY = _waterY;
            r.sinkTo = Mathf.Max(0.0f, _waterY - 0.45f * r.spec.trunkH - _swimDepth);
            r.tuckTo = 1.0f;
            r.liftTo = 0.0f;
            r.lurkTo = 0.0f;
            r.scullTo = 0.0f;
            r.gapeTo = 0.0f;
            r.hasLook = true;
            r.look = HisHead();
            r.Step(dt, true);
        }

        // ---------- feeding ----------

        /// The worker's one call for all four pens.
        public void Fed(int pen, Vector3 slab)
        {
            // A call before Ready passes does nothing at all, not even the stage change. After
            // that, the first feeding moves the stage from 0 to 1, and later ones leave it alone.
            if (!Ready("Fed(" + pen + ")")) return;
            if (_stage == 0) _stage = 1;         // the first sign of making anything
            // Once released, pens 0–2 ignore feeding, while pen 3 is still handled.
            if (_released && pen < 3) return;   // those are out
            switch (pen)
            {
                case 0:
                    if (_lion == null || _lion.Down) return;
                    _lionSlab = slab;
                    // This tests a span of LionSt, so it depends on the enum order from Eat to
                    // Eating. Inside that span the flag queues a second meal instead of sending
                    // the lion off again.
                    if (_lionSt >= LionSt.Eat && _lionSt <= LionSt.Eating)
                        _lionFedAt = true;          // fed again mid-meal
                    else LionToFood();
                    break;
                case 1:
                    if (_ape == null || _ape.root == null) return;
                    _apeSlab = slab;
                    // In the den, eating or already heading to food, the ape is sent (again) to
                    // the new slab. Other states either pull it down from the top or queue the
                    // meal.
                    if (_apeSt == ApeSt.Den || _apeSt == ApeSt.Eat || _apeSt == ApeSt.ToFood)
                        ApeToFood();                // between meals: goes
                    else if (_apeSt == ApeSt.Top)
                    {
                        _apeFedAt = true;
                        _apeSt = ApeSt.Back;        // it comes down for a looked-for meal
                        _apeT = 0.0f;
                        _apeRearTo = 0.0f;
                        _apeTurned = true;
                        // The state is set to Back before the call; the helper only leaps when the
                        // ape is more than 1 m above the den.
                        ApeOffTop();
                    }
                    else _apeFedAt = true;          // mid-meal: at the next one
                    break;
                case 2:
                    if (_croc == null || _croc.root == null) return;
                    _crocSlab = slab;
                    // The crocodile only turns to food while resting, feeding or already on the
                    // way. Any other state just flags the meal.
                    if (_crocSt == CrocSt.Rest || _crocSt == CrocSt.Feed
                        || _crocSt == CrocSt.ToFood) CrocToFood();
                    else _crocFedAt = true;
                    break;
                case 3:
                    if (_lioness == null || _lioness.Down) return;
                    _lionessSlab = slab;
                    // The shared _marks list is reused, so it is cleared before the single stand
                    // point from EatStand becomes the lioness's walk path.
                    _marks.Clear();
                    _marks.Add(EatStand(3, _lioness.Feet, slab, 1.08f, 1.0f));
                    _lioness.Walk(_marks, false);
                    _lioness.LookAt(_lookLionessSlab);
                    _lionessSt = LionessSt.ToFood;
                    Say("the lioness", string.Format(
                        "to the slab at a walk, {0:0.0} m", Flat(slab - _lioness.Feet)));
                    break;
            }
        }

        void ApeOffTop()
        {
            if (_apeFeet.y - ApeDen.y > 1.0f) ApeLeap(ApeDen);
        }

        // ---------- the bouncing monkey ----------

        /// Puts the monkey on the power pole's crossarm by the wire. `zapped`
        /// is told once when he takes the jolt.
        public bool MonkeyOnWire(Vector3 perch, Vector3 wire, System.Action zapped)
        {
            // A refusal returns false before `zapped` is stored, so a refused callback is never
            // told. A busy monkey, a failed Ready, a missing or Out monkey, or fewer than two wall
            // points each refuse.
            if (_monkeySt != MonkeySt.Idle && _monkeySt != MonkeySt.Ready) return false;
            Vector3[] way = _house != null ? _house.MonkeyWay : null;
            if (!Ready("MonkeyOnWire") || _monkey == null || _monkey.root == null
                || _monkey.Out || way == null || way.Length < 2) return false;
            _monkeyZapped = zapped;
            // The box index comes from the house and is clamped into the way. _monkeyAt matches
            // it, so a later run-back starts from this point.
            _monkeyBox = Mathf.Clamp(_house.MonkeyAtBox, 0, way.Length - 1);
            _monkeyWire = wire;
            _monkeyWired = true;
            _monkeyTugSaid = false;
            _monkeyFeet = perch;
            _monkeySpeed = 0.0f;
            _monkeyAt = _monkeyBox;        // he is there
            _monkeyStep = 1;
            _monkeyFL = _monkeyFR = null;
            _monkeyLook = wire;            // holding nothing, looking at what he's doing
            _monkeyCrouch = 0.35f;
            _monkeyPitch = 0.0f;
            _monkeyRear = 0.6f;
            _monkeyLeaping = _monkeyLanding = _monkeyOnBox = false;
            _monkeyYaw = YawOf(FlatV(wire - perch));
            _monkey.Place(perch, _monkeyYaw);
            _monkey.Show(true);           // already here, so no Job sees him come
            // Perch holds until MonkeyPull or MonkeyShock is called.
            _monkeySt = MonkeySt.Perch;
            _monkeyT = 0.0f;
            Say("the monkey", string.Format(
                "on the power pole's crossarm by the wire, {0}, {1:0.0} m up",
                At(perch), perch.y - Ground(perch)));
            return true;
        }

        public void MonkeyPull()
        {
            // A pull is only taken from Perch; in any other state the call does nothing.
            if (_monkeySt != MonkeySt.Perch) return;
            _monkeySt = MonkeySt.Pull;
            _monkeyT = 0.0f;
            Say("the monkey", "pulls at the wire");
        }

        public void MonkeyShock()
        {
            // A shock is taken from Perch or Pull. Zap runs before the rig check, so the callback
            // is told even when the rig is gone.
            if (_monkeySt != MonkeySt.Perch && _monkeySt != MonkeySt.Pull) return;
            SwingPrimate m = _monkey;
            _monkeySt = MonkeySt.Jolt;
            _monkeyT = 0.0f;
            Zap();
            if (m == null || m.root == null) { _monkeySt = MonkeySt.Gone; return; }
            m.Fright(1.0f);
            m.Call("monkey_alarm", 1.2f, 0.0f, 26.0f);
            // Zero means the first Jolt tick on the wired path throws sparks straight away.
            _monkeySparkAt = 0.0f;
        }

        void StepMonkeySmoke(float dt)
        {
            // A negative clock means no smoke. The wired Jolt ending starts it at zero.
            if (_monkeySmokeT < 0.0f) return;
            SwingPrimate m = _monkey;
            if (m == null || m.root == null || m.Body == null)
            {
                _monkeySmokeT = -1.0f;
                return;
            }
            float was = _monkeySmokeT;
            _monkeySmokeT += dt;
            if (_monkeySmokeT > 7.0f) { _monkeySmokeT = -1.0f; return; }
            if (_monkeySmokeT < 1.1f) return;
            // After a quiet 1.1 s and until 7 s, one wisp rises each time the clock crosses a 0.3
            // s boundary. For example, going from 1.18 to 1.21 moves floor(t/0.3) from 3 to 4, so
            // one wisp is emitted.
            if (Mathf.Floor(_monkeySmokeT / 0.3f) == Mathf.Floor(was / 0.3f)) return;
            SwingFire.Wisp(
                m.Body.RootNow + Vector3.up * 0.12f + new Vector3(
                    Random.Range(-0.08f, GlassSkin), 0.0f,
                    Random.Range(-0.08f, GlassSkin)),
                Vector3.up * Random.Range(0.25f, 0.45f), Random.Range(0.18f, 0.3f),
                Random.Range(2.0f, 3.0f), 0.55f);
        }

        /// <summary>
        /// Starts the wall-run version. If it cannot run, it still promises the callback: it sets
        /// NoWay, and StepMonkey calls Zap 2.5 s later.
        /// </summary>
        public void Monkey(System.Action zapped)
        {
            if (_monkeySt != MonkeySt.Idle && _monkeySt != MonkeySt.Ready) return;
            _monkeyZapped = zapped;
            _monkeyWired = false;
            bool live = Ready("Monkey");
            Vector3[] way = _house != null ? _house.MonkeyWay : null;
            if (!live || _monkey == null || _monkey.root == null
                || _monkey.Out || way == null || way.Length < 2)
            {
                _monkeySt = MonkeySt.NoWay;
                _monkeyNoWayAt = Time.time + 2.5f;
                Say("the monkey", string.Format("no wall to run: `zapped` told in {0:0.0} s all the same",
                    2.5f));
                return;
            }
            // The box defaults to the last wall point. When the fuse box exists, the nearest point
            // by flat distance wins, and the strict < keeps the earlier index on a tie.
            _monkeyBox = way.Length - 1;
            if (Has(_house.FuseBox))          // the wall point nearest the box
            {
                float best = float.MaxValue;
                for (int i = 0; i < way.Length; i++)
                {
                    float d = Flat(way[i] - _house.FuseBox);
                    if (d < best) { best = d; _monkeyBox = i; }
                }
            }
            // He starts 0.7 m out along _outDir and 1.3 m below the first wall point. Climb then
            // hops from here onto way[0].
            _monkeyFrom = way[0] + _outDir * 0.7f - Vector3.up * 1.3f;
            _monkeyFeet = _monkeyFrom;
            _monkeyYaw = float.NaN;         // it comes from the yard: no heading to trust
            _monkeySpeed = 0.0f;
            // Index 1 is next because Climb already ends on way[0].
            _monkeyAt = 1;
            _monkeyStep = 1;
            _monkeyFL = _monkeyFR = null;
            _monkeyLook = null;
            _monkeyCrouch = 0.0f;
            _monkeyPitch = 0.0f;
            _monkeyRear = 0.0f;
            _monkeyLeaping = _monkeyLanding = _monkeyOnBox = false;
            _monkey.Place(_monkeyFrom, YawOf(way[0] - _monkeyFrom));
            _monkey.Show(true);
            _monkeySt = MonkeySt.Climb;
            _monkeyT = 0.0f;
            Say("the monkey", string.Format(
                "over the wall at {0}, {1:0} m along it to the fuse box",
                At(way[0]), Flat(way[_monkeyBox] - way[0])));
        }

        // ---------- monkey: the leap ----------

        void MonkeyLanded()
        {
            // Landing is recorded as a flag for the state machine to consume, and the feet snap to
            // the stored leap target.
            _monkeyLeaping = false;
            _monkeyLanding = true;
            _monkeyFeet = _monkeyLeapTo;
        }

        bool MonkeyLeap(Vector3 to)
        {
            // No new leap is started while one is in flight, or when LeapAt declines. In those
            // cases no state changes and the caller may retry on a later frame.
            if (_monkeyLeaping || !_monkey.LeapAt(to, _monkeyLanded)) return false;
            _monkeyLeaping = true;
            _monkeyLanding = false;
            _monkeyLeapTo = to;
            _monkeySpeed = 0.0f;
            return true;
        }

        /// Ground travel toward `to`; true once there.
        bool MonkeyGo(Vector3 to, float pace, float dt)
        {
            // Speed eases toward `pace` at 9 per second², and the step is capped at the distance
            // left, so he never overshoots. Example: from rest with pace 3.2 and dt 0.02, speed
            // becomes 0.18 and he moves 0.0036 m.
            Vector3 to2 = to - _monkeyFeet;
            float left = to2.magnitude;
            if (left < 0.12f) return true;
            _monkeySpeed = Mathf.MoveTowards(_monkeySpeed, pace, 9.0f * dt);
            _monkeyFeet += to2 / left * Mathf.Min(_monkeySpeed * dt, left);
            return false;
        }

        void StepMonkey(float dt, Vector3 me)
        {
            StepMonkeySmoke(dt);
            // NoWay runs before the rig checks, so the delayed Zap fires even when there is no
            // monkey.
            if (_monkeySt == MonkeySt.NoWay)
            {
                if (Time.time < _monkeyNoWayAt) return;
                _monkeySt = MonkeySt.Gone;
                Zap();
                return;
            }
            SwingPrimate m = _monkey;
            if (m == null || m.root == null || _monkeySt == MonkeySt.Idle
                || _monkeySt == MonkeySt.Ready || _monkeySt == MonkeySt.Gone) return;
            // If the rig reports Out, every state that compares below Gone tells the callback
            // before he is dropped.
            if (m.Out)
            {
                if (_monkeySt < MonkeySt.Gone) Say("the monkey", "off its wall before it reached the box");
                if (_monkeySt < MonkeySt.Gone) Zap();
                _monkeySt = MonkeySt.Gone;
                return;
            }
            Vector3[] way = _house != null ? _house.MonkeyWay : null;
            if (way == null || way.Length < 2)
            {
                m.Show(false);
                if (_monkeySt < MonkeySt.Gone) Zap();
                _monkeySt = MonkeySt.Gone;
                return;
            }
            // The way is read fresh from the house each frame, so both indices are re-clamped in
            // case it is now shorter.
            _monkeyBox = Mathf.Clamp(_monkeyBox, 0, way.Length - 1);
            _monkeyAt = Mathf.Clamp(_monkeyAt, 0, way.Length - 1);
            _monkeyT += dt;
            Vector3 box = _house.FuseBox;
            Vector3 outDir = -_outDir;       // the box faces off into the yard
            switch (_monkeySt)
            {
                case MonkeySt.Climb:
                {
                    // The climb takes 0.7 s: a smoothed lerp onto way[0] plus a 0.35 m sine arc
                    // that peaks halfway.
                    float f = Mathf.Clamp01(_monkeyT / 0.7f);
                    _monkeyFeet = Vector3.Lerp(_monkeyFrom, way[0], Smooth(f))
                        + Vector3.up * (0.35f * Mathf.Sin(Mathf.PI * f));
                    if (f >= 1.0f)
                    {
                        _monkeyFeet = way[0];
                        _monkeySt = MonkeySt.Run;
                        _monkeyT = 0.0f;
                        m.Call("monkey_chatter", CrocBiteShut, 0.0f, 14.0f);
                    }
                    break;
                }
                case MonkeySt.Run:
                    // Points are taken one at a time at 3.2 m/s. `_monkeyAt > _monkeyBox` counts
                    // as arrived, so with the box at index 0 he stops at once. At the box he leaps
                    // to 0.3 m above it if it is more than 0.5 m away, retrying each frame if the
                    // leap is refused; otherwise he fiddles on the spot.
                    if (_monkeyAt > _monkeyBox || MonkeyGo(way[_monkeyAt], 3.2f, dt))
                    {
                        if (_monkeyAt < _monkeyBox) _monkeyAt++;
                        else
                        {
                            _monkeySpeed = 0.0f;
                            if (Has(box) && Vector3.Distance(box, _monkeyFeet) > 0.5f)
                            {
                                if (MonkeyLeap(box + Vector3.up * 0.3f))
                                {
                                    _monkeySt = MonkeySt.ToBox;
                                    _monkeyT = 0.0f;
                                }
                            }
                            else
                            {
                                _monkeySt = MonkeySt.Fiddle;
                                _monkeyT = 0.0f;
                            }
                        }
                    }
                    break;
                case MonkeySt.ToBox:
                    // He reaches the box on landing, or after 3 s if no landing is reported.
                    if (_monkeyLanding || _monkeyT >= 3.0f)
                    {
                        _monkeyLanding = false;
                        _monkeyOnBox = true;
                        _monkeySt = MonkeySt.Fiddle;
                        _monkeyT = 0.0f;
                        Say("the monkey", "on the fuse box");
                    }
                    break;
                case MonkeySt.Fiddle:
                {
                    // He faces outward with two paws wiggling at the port and opposite phase.
                    // After 1.5 s comes the jolt. With MonkeyLives off the body dies there and
                    // there is no run-back.
                    _monkeyYaw = YawOf(outDir);
                    _monkeyRear = 1.0f;
                    _monkeyCrouch = 0.3f;
                    Vector3 port = Has(box) ? box + outDir * ApeOnGlass
                        : _monkeyFeet + outDir * 0.15f - Vector3.up * CrocRestSink;
                    Vector3 lateral = Vector3.Cross(Vector3.up, outDir) * CrocGlassGap;
                    float shake = Mathf.Sin(_monkeyT * 7.0f);
                    // Paws flat on the port, wiggling.
                    _monkeyFL = port - lateral + Vector3.up * (0.03f * shake);
                    _monkeyFR = port + lateral - Vector3.up * (0.03f * shake) + outDir * (0.04f * shake);
                    _monkeyLook = port;
                    m.open[0] = m.open[1] = 0.6f;
                    if (_monkeyT >= 1.5f)
                    {
                        _monkeySt = MonkeySt.Jolt;
                        _monkeyT = 0.0f;
                        Zap();
                        m.Fright(1.0f);
                        m.Call("monkey_alarm", 1.2f, 0.0f, 26.0f);
                        if (!MonkeyLives)
                        {
                            if (m.Body != null)
                                m.Body.Die(outDir * 2.2f + Vector3.up * 2.4f, false, outDir);
                            _monkeySt = MonkeySt.Gone;
                            Say("the monkey", "killed by the jolt (MonkeyLives is off)");
                        }
                    }
                    break;
                }
                case MonkeySt.Perch:
                {
                    Vector3 to = FlatV(_monkeyWire - _monkeyFeet);
                    if (to.sqrMagnitude > 0.0001f) _monkeyYaw = YawOf(to);
                    _monkeyRear = 0.55f;
                    _monkeyCrouch = 0.35f;
                    _monkeyFL = _monkeyFR = null;
                    // The look alternates: for the first 1.5 s of each 2.6 s cycle it is on the
                    // wire, and for the rest on a point 4 m out and 2.5 m down.
                    _monkeyLook = Mathf.Repeat(_monkeyT, 2.6f) < 1.5f
                        ? _monkeyWire : _monkeyFeet + outDir * 4.0f - Vector3.up * 2.5f;
                    break;
                }
                case MonkeySt.Pull:
                {
                    Vector3 to = FlatV(_monkeyWire - _monkeyFeet);
                    // When the wire is straight above or below, the flat direction vanishes and
                    // the aim falls back to -outDir.
                    Vector3 aim = to.sqrMagnitude > 0.0001f ? to.normalized : -outDir;
                    _monkeyYaw = YawOf(aim);
                    _monkeyRear = ThrowHitR;
                    _monkeyCrouch = 0.3f;
                    Vector3 lateral = Vector3.Cross(Vector3.up, aim) * 0.05f;
                    float shake = Mathf.Sin(_monkeyT * 9.0f);
                    // A two-paw tug at the wire.
                    _monkeyFL = _monkeyWire - lateral + Vector3.down * 0.03f + Vector3.up * (0.03f * shake);
                    _monkeyFR = _monkeyWire + lateral + Vector3.down * 0.05f - aim * (0.05f * Mathf.Max(0.0f, shake));
                    _monkeyLook = _monkeyWire;
                    m.open[0] = m.open[1] = 0.7f;
                    // The chatter plays once, 0.3 s into the tug.
                    if (!_monkeyTugSaid && _monkeyT > 0.3f)
                    {
                        _monkeyTugSaid = true;
                        m.Call("monkey_chatter", 0.7f, 0.0f, 14.0f);
                    }
                    break;
                }
                case MonkeySt.Jolt:
                {
                    // Paws fly up and out from the shoulders, scaled by size. On the wired path
                    // sparks repeat every CrocRestSink seconds. The jolt lasts 0.6 s when wired
                    // and 0.45 s otherwise.
                    Vector3 fwd = Fwd(m.Yaw);     // his body faces the wire
                    Vector3 lat = Vector3.Cross(Vector3.up, fwd);
                    float s = m.size;
                    _monkeyRear = 1.0f;
                    _monkeyPitch = -30.0f;        // thrown back off it
                    _monkeyCrouch = 0.0f;
                    _monkeyLook = null;
                    _monkeyFL = m.ShoulderPos(0) - lat * (ApeOnGlass * s) + Vector3.up * (ApeOnGlass * s)
                        - fwd * (0.05f * s);
                    _monkeyFR = m.ShoulderPos(1) + lat * (ApeOnGlass * s) + Vector3.up * (ApeOnGlass * s)
                        - fwd * (0.05f * s);
                    m.open[0] = m.open[1] = 1.0f; // wide open, honking
                    m.Mouth(1.0f);
                    if (_monkeyWired && _monkeyT >= _monkeySparkAt)
                    {
                        _monkeySparkAt = _monkeyT + CrocRestSink;
                        SwingFire.Sparks(_monkeyWire, 10, 2.2f);
                    }
                    if (_monkeyT >= (_monkeyWired ? 0.6f : 0.45f))
                    {
                        _monkeyFL = _monkeyFR = null;
                        _monkeyPitch = 0.0f;
                        _monkeyRear = 0.0f;
                        _monkeyYaw = float.NaN;
                        m.open[0] = m.open[1] = 0.0f;
                        // On the wire the body dies and stays, smoke starts and the state is Gone.
                        // The `break` leaves the switch, and the Gone check after it skips driving
                        // the rig.
                        if (_monkeyWired)
                        {
                            _monkeyWired = false;
                            if (m.Body != null)
                            {
                                m.Body.corpseStays = true;
                                m.Body.Die(outDir * 0.9f + Vector3.up * ApeStill, false, outDir);
                            }
                            _monkeySmokeT = 0.0f;         // cooking off the wire now
                            _monkeySt = MonkeySt.Gone;
                            Say("the monkey", string.Format(
                                "limp off the wire, {0:0.0} m down to the yard's floor",
                                _monkeyFeet.y - Ground(_monkeyFeet)));
                            break;
                        }
                        // He runs back away from the box: forward unless the box is the last
                        // point. _monkeyEnd is the end of the wall in that direction, and
                        // _monkeyAt starts one step past the box.
                        _monkeyStep = _monkeyBox < way.Length - 1 ? 1 : -1;  // run back the way he came
                        _monkeyEnd = _monkeyStep > 0 ? way.Length - 1 : 0;
                        _monkeyAt = Mathf.Clamp(_monkeyBox + _monkeyStep, 0, way.Length - 1);
                        _monkeySt = MonkeySt.Up;
                        _monkeyT = 0.0f;
                        m.Call("monkey_hurt", 1.0f, 0.0f, LionTooNear);
                    }
                    break;
                }
                case MonkeySt.Up:
                    // If he is on the box, he leaps back to its wall point and waits for the
                    // landing, for at most 3 s, before fleeing.
                    if (_monkeyOnBox)
                    {
                        if (_monkeyLanding) _monkeyOnBox = false;
                        else if (!_monkeyLeaping) MonkeyLeap(way[_monkeyBox]);
                        if (_monkeyOnBox && _monkeyT < 3.0f) break;
                    }
                    _monkeyLanding = false;
                    _monkeyOnBox = false;
                    _monkeySt = MonkeySt.Flee;
                    _monkeyT = 0.0f;
                    _monkeySpeed = 3.2f;
                    Say("the monkey", "off along the wall, singed");
                    break;
                case MonkeySt.Flee:
                    // He flees at 5.2. A point also counts as reached once _monkeyT passes
                    // LionTooNear, and since the clock is not reset per point, every later frame
                    // then advances a point.
                    if (MonkeyGo(way[_monkeyAt], 5.2f, dt) || _monkeyT >= LionTooNear)
                    {
                        if (_monkeyAt != _monkeyEnd) _monkeyAt += _monkeyStep;
                        else
                        {
                            _monkeyFrom = _monkeyFeet;
                            // If the ground 0.7 m outward lies more than 1.2 m below, he drops
                            // over the wall. Otherwise he heads 7 m flat directly away from `me`.
                            _monkeyTo = _monkeyFeet.y - Ground(_monkeyFeet + _outDir * 0.7f) > 1.2f
                                ? _monkeyFeet + _outDir * 0.7f - Vector3.up * 1.3f
                                : _monkeyFeet + FlatV(_monkeyFeet - me).normalized * 7.0f;
                            _monkeySt = MonkeySt.Over;
                            _monkeyT = 0.0f;
                        }
                    }
                    break;
                case MonkeySt.Over:
                {
                    // A drop takes 0.45 s, smoothed with a 0.25 m arc; walking off takes 1.4 s in
                    // a straight line. At the end he hides on a drop, after 6 s, or as soon as his
                    // chest is unseen.
                    bool drop = _monkeyTo.y < _monkeyFrom.y - 0.5f;
                    float f = Mathf.Clamp01(_monkeyT / (drop ? 0.45f : 1.4f));
                    _monkeyFeet = Vector3.Lerp(_monkeyFrom, _monkeyTo,
                        drop ? Smooth(f) : f)
                        + (drop ? Vector3.up * (0.25f * Mathf.Sin(Mathf.PI * f)) : Vector3.zero);
                    if (f >= 1.0f)
                    {
                        Bounds seen = new Bounds(m.ChestPos, Vector3.one);
                        if (drop || _monkeyT >= 6.0f || !SwingJobUnseen.Seen(seen))
                        {
                            m.Show(false);
                            _monkeySt = MonkeySt.Gone;
                            Say("the monkey", "gone");
                        }
                    }
                    break;
                }
            }
            // Once Gone, the rig is no longer driven, so these targets are only written for live
            // states.
            if (_monkeySt == MonkeySt.Gone) return;
            m.rear = _monkeyRear;
            m.crouch = _monkeyCrouch;
            m.pitch = _monkeyPitch;
            m.twist = 0.0f;
            m.airborne = false;     // held on the wall, not sprung off the ground
            m.fist[0] = _monkeyFL;
            m.fist[1] = _monkeyFR;
            m.LookAt(_monkeyLook);
            // Every pose value above is pushed in this order before Step, so a state that set no
            // paws leaves them null and free.
            m.Drive(_monkeyFeet, _monkeyYaw);
            m.Step(dt, false);
        }

        /// Tells `zapped`, once; sparks the house when SparkOwn is on.
        void Zap()
        {
            // The stored callback is cleared before it is invoked, so a later Zap, or one reached
            // from inside `told`, cannot tell it twice. The house sparks even when nobody is
            // listening.
            System.Action told = _monkeyZapped;
            _monkeyZapped = null;
            if (SparkOwn && _house != null) _house.Spark();
            Say("the monkey", "takes the jolt: `zapped` told"
                + (told == null ? " (nobody listening)" : ""));
            if (told != null) told();
        }

        public static SwingStoryZooBeasts It { get; private set; }

        public bool Scared(Who w)
        {
            // The enum's integer value is the index into _scared.
            return _scared[(int)w];
        }

        public bool SwimmerPassed { get { return _swimPassed; } }

        public bool Built { get { return _built; } }

        public bool Released { get { return _released; } }

        public int LooseCount
        {
            get
            {
                int n = 0;
                // Only indices 0 to 2 are checked, so the count ranges from 0 to 3.
                for (int i = 0; i < 3; i++)
                    if (Up(_b[i])) n++;
                return n;
            }
        }
    }
}
