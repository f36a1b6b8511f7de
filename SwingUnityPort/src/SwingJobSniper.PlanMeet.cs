/*
 * Chooses and sets up a bar meeting for the sniper job, then watches it until someone finds a
 * fallen guard. PlanMeet scores each near table and chair on three things in turn: whether the
 * family can stand in the line and all exits keep 1.5 m from bodies, how few seats and family
 * heads have a body in view, and distance from guards. It then keeps up to two other tables and
 * writes the result into the _plan fields. StageMeet must follow PlanMeet, since it seats the
 * diners, places the family and pours drinks from those fields. During the meet, Spot and
 * LookRound queue Finds sorted by due time, StepFinds turns the finder and raises the alarm, and
 * MeetLeft reports the time left; MeetShots builds the two-shot film.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobSniper : MonoBehaviour
    {
        // Where the family stands for a chair: out along the line from his head to the
        // eye, three spots that can all be stood on.
        bool FamilySpot(Vector3 eye, int ti, float s)
        {
            Vector3 head = SeatHead(ti, s);
            // drop is how far the eye sits above his head; after y is zeroed, reach is the flat
            // distance to the eye.
            Vector3 dir = eye - head;
            float drop = dir.y;
            dir.y = 0f;
            float reach = dir.magnitude;
            // Drop must be above 0.5 because it divides below, so a level or lower eye never gets
            // a spot.
            if (reach < LeftFor || drop <= 0.5f)
            {
                return false;
            }
            Vector3 fwd = dir / reach;
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            // The family stands further out for a long, shallow sightline: reach 20 and drop 4
            // give 0.38 * 20 / 4 = 1.9 m, held to 1.3..3.2 m.
            float stand = Mathf.Clamp(0.38f * reach / drop, 1.3f, 3.2f);
            // The plain distance is tried first, then alternately further and nearer, and the
            // first offset whose three spots are all standable wins.
            float[] offs = { 0f, 0.3f, -0.25f, 0.6f, -0.45f };
            foreach (float off in offs)
            {
                Vector3 foot = LocalOf(head + fwd * (stand + off));
                foot.y = 0f;
                if (!Standable(foot, BeatPace))
                {
                    continue;
                }
                // The two others stand 0.12 m nearer his head than the first and 0.62 m to either
                // side of the line.
                Vector3 a = LocalOf(head + fwd * (stand + off - 0.12f) + side * 0.62f);
                Vector3 b = LocalOf(head + fwd * (stand + off - 0.12f) - side * 0.62f);
                a.y = b.y = 0f;
                if (!Standable(a, 0.8f) || !Standable(b, 0.8f))
                {
                    continue;
                }
                // Results go into the shared _tryFamily buffer in world space, first spot first;
                // callers read it only after a true return.
                _tryFamily[0] = W(foot); _tryFamily[1] = W(a); _tryFamily[2] = W(b);
                return true;
            }
            return false;
        }
        // Whether a table's chairs sit on the line from his head towards the eye.
        bool InHisLine(Vector3 eye, Vector3 hisHead, int ti)
        {
            Vector3 toMan = eye - hisHead;
            toMan.y = 0f;
            float reach = toMan.magnitude;
            // Under 1 m of flat distance there is no usable direction, so no table counts as in
            // line.
            if (reach < 1f)
            {
                return false;
            }
            Vector3 dir = toMan / reach;
            foreach (float s in Sides)
            {
                Vector3 back = W(Tables[ti].x + s * ChairOut, 0f, Tables[ti].z) - hisHead;
                back.y = 0f;
                // along is how far the chair lies past his head towards the eye; chairs behind him
                // or within 0.4 m are ignored.
                float along = Vector3.Dot(back, dir);
                if (along <= 0.4f)
                {
                    continue;
                }
                // Off-line distance under 0.8 m counts: with dir (0,0,1) and back (0.5,0,3), along
                // is 3 and the gap 0.5, so true.
                if ((back - dir * along).magnitude < 0.8f)
                {
                    return true;
                }
            }
            return false;
        }
        Vector3 ChairBackOf(int ti, float s)
        {
            // Stands 1.12 m out to the chair's side and 0.75 m back in z from the table centre;
            // PlanMeet routes the company's exit from here.
            return W(Tables[ti].x + s * 1.12f, 0f, Tables[ti].z - 0.75f);
        }
        // One way out from a spot: through the given bay if it starts low, then to the
        // bar spot if there is one, else round by the back way.
        static void WayFrom(Vector3 from, float lane, Vector3? bar, List<Vector3> into)
        {
            // The list is a reused buffer, so its old contents are cleared first.
            into.Clear();
            // Below z 9.3 the way first goes to z 6.3 (or stays lower), across to the lane, then
            // up to z 9.9: from (3,0,8) with lane 1 that is (3,0,6.3), (1,0,6.3), (1,0,9.9).
            bool backDoor = from.z < 9.3f;
            if (backDoor)
            {
                float doorZ = Mathf.Min(from.z, 6.3f);
                into.Add(new Vector3(from.x, 0f, doorZ));
                into.Add(new Vector3(lane, 0f, doorZ));
                into.Add(new Vector3(lane, 0f, 9.9f));
            }
            if (bar.HasValue)
            {
                // With a bar spot the way ends there, entering from z 12.9 straight below it.
                into.Add(new Vector3(bar.Value.x, 0f, 12.9f));
                into.Add(bar.Value);
                return;
            }
            float x = backDoor ? lane : from.x;
            // A joining point is added only when the way starts below z 12.6 or sits west of x
            // 0.5; east of 2.8 it uses RunPace and QuickSees as its x and z.
            if (from.z < 12.6f || x < 0.5f)
            {
                into.Add(x > 2.8f ? new Vector3(RunPace, 0f, QuickSees) : new Vector3(1f, 0f, 12.6f));
            }
            // Without a bar spot, the way always finishes through every BackWay point in order.
            foreach (Vector3 p in BackWay)
            {
                into.Add(p);
            }
        }
        // Whether that way passes within 1.5 m of a body.
        bool WayClearOfBodies(Vector3 from, List<Vector3> way)
        {
            // Bodies are held in world space and compared in local space; with no bodies the way
            // is always clear.
            foreach (Vector3 bw in _bodies)
            {
                Vector3 b = LocalOf(bw);
                Vector2 a = new Vector2(from.x, from.z);
                Vector2 P = new Vector2(b.x, b.z);
                // Each leg runs from the previous point (from, for the first) to way[i].
                for (int i = 0; i < way.Count; i++)
                {
                    Vector2 p = new Vector2(way[i].x, way[i].z);
                    Vector2 seg = p - a;
                    // t is where the body projects onto the leg, clamped to its ends; a
                    // zero-length leg uses its start point.
                    float t = seg.sqrMagnitude > 1e-6f
                        ? Mathf.Clamp01(Vector2.Dot(P - a, seg) / seg.sqrMagnitude)
                        : 0f;
                    // 2.25 is 1.5 squared, so any leg passing within 1.5 m of any body rejects the
                    // whole way.
                    if ((a + seg * t - P).sqrMagnitude < 2.25f)
                    {
                        return false;
                    }
                    a = p;
                }
            }
            return true;
        }
        // The first bay that gets him to the bar, or NaN if every way steps on a body.
        float ClearLane(Vector3 from, Vector3? bar)
        {
            // Lanes are tried in their stored order, so earlier lanes win; _way is left holding
            // the last way built.
            for (int i = 0; i < Lanes.Length; i++)
            {
                WayFrom(from, Lanes[i], bar, _way);
                if (WayClearOfBodies(from, _way))
                {
                    return Lanes[i];
                }
            }
            // Callers test for NaN, which also comes back when Lanes is empty.
            return float.NaN;
        }
        // Whether a point is in a man's way of looking: eyes, turn limit, clear sight.
        bool Sight(Vector3 head, float yaw, Vector3 p, float reach)
        {
            Vector3 to = p - head;
            float reachXZ = new Vector2(to.x, to.z).magnitude;
            // Only flat distance counts; points further than reach or within 0.2 m are never in
            // sight.
            if (reachXZ > reach || reachXZ < 0.2f)
            {
                return false;
            }
            // DeltaAngle wraps the difference, so a yaw of 350 and a bearing of 10 are 20 degrees
            // apart.
            if (Mathf.Abs(Mathf.DeltaAngle(yaw, Yaw(to))) > SightHalf)
            {
                return false;
            }
            return Seen(head, p);
        }
        // A body where the head is looking now.
        bool InView(Vector3 head, float yaw, Vector3 body) { return Sight(head, yaw, body + Vector3.up * 0.25f, QuickSees); }
        // A body where he looks round: no turn limit, and he spots it from further off.
        bool LooksRoundAt(Vector3 head, Vector3 p) { return Flat(p - head) <= SeesBodyFrom && Seen(head, p); }
        // Clear sight that does not pass through his car.
        bool Seen(Vector3 eye, Vector3 p) { return Clear(eye, p) && !ThroughHisCar(eye, p); }
        bool ThroughHisCar(Vector3 a, Vector3 b)
        {
            // With no car, no root, or an inactive root, nothing is blocked by it.
            if (_car == null || _car.root == null || !_car.root.gameObject.activeInHierarchy) return false;
            Quaternion inv = Quaternion.Inverse(_car.root.rotation);
            // Both ends are moved into the car's own frame so its box can be tested on fixed axes.
            Vector3 a2 = inv * (a - _car.root.position);
            Vector3 d = inv * (b - _car.root.position) - a2;
            // The box is 1.7 m wide, runs from 0.1 m to 1.3 m up and is 4.3 m long, centred on the
            // root in x and z.
            Vector3 lo = new Vector3(-0.85f, 0.1f, -2.15f), hi = new Vector3(0.85f, 1.3f, 2.15f);
            // Slab test: t0..t1 is the part of the segment from a to b, as 0..1, that lies inside
            // every slab so far.
            float t0 = 0f, t1 = 1f;
            for (int i = 0; i < 3; i++)
            {
                // A segment parallel to an axis misses unless its start already sits between that
                // axis's limits.
                if (Mathf.Abs(d[i]) < 1e-6f) { if (a2[i] < lo[i] || a2[i] > hi[i]) return false; continue; }
                float ta = (lo[i] - a2[i]) / d[i], tb = (hi[i] - a2[i]) / d[i];
                if (ta > tb) { float s = ta; ta = tb; tb = s; }
                t0 = Mathf.Max(t0, ta); t1 = Mathf.Min(t1, tb);
                // Once the interval is empty the segment misses the box.
                if (t0 > t1) return false;
            }
            return true;
        }
        /// <summary>
        /// Seated diners look from their chair's head point; anyone else from 1.6 m above their
        /// feet.
        /// </summary>
        Vector3 EyesOf(Diner d) { return d.seated && d.table >= 0 ? SeatHead(d.table, d.side) : d.a.Feet + Vector3.up * 1.6f; }
        bool SeesABody(Vector3 head, float yaw)
        {
            foreach (Vector3 b in _bodies) if (InView(head, yaw, b)) return true;
            return false;
        }
        // How many of a table's chairs have a body in view across the table.
        int TableSees(int ti)
        {
            int seen = 0;
            // Each chair faces across the table along _r * -s, so the result runs from zero up to
            // the number of Sides.
            foreach (float s in Sides) if (SeesABody(SeatHead(ti, s), Yaw(_r * -s))) seen++;
            return seen;
        }
        // The meet's table: best his and the family's chairs, then the lanes (the
        // family's lane and the other man's clear), then the farthest from the bodies
        // past 6 m and the lowest (family's own) lanes, then the eastmost.
        bool PlanMeet()
        {
            // Fails without a placed lip, a target or a live SwingTraffic.
            if (!_placed || _target == null || SwingTraffic.Instance == null) return false;
            Vector3 eyes = Lip + Vector3.up * EyeUp;
            _avoid.Clear();
            _bodies.Clear();
            // Only posted guards count; fallen and Up guards are avoided, but only fallen ones are
            // bodies.
            foreach (Guard g in _guards)
            {
                if (g.o == null || !g.posted) continue;
                bool fell = Fallen(g);
                if (fell || Up(g))
                {
                    _avoid.Add(LocalOf(fell ? Body(g) : Feet(g)));
                    if (fell) _bodies.Add(Body(g));
                }
            }
            // -1 marks no table yet, so the first candidate is always taken regardless of its
            // score.
            _planHis = -1;
            bool bestClear = false;
            int bestSees = int.MaxValue;
            float bestAvoid = float.MinValue;
            for (int ti = 0; ti < Tables.Length; ti++)
            {
                // Only tables at z 9 or nearer are considered for his table.
                if (Tables[ti].z > 9f) continue;
                foreach (float s in Sides)
                {
                    // Both chairs must be seen from the eye and the family must have standing
                    // room, or the chair is skipped.
                    if (!SeatSeen(eyes, ti, s) || !SeatSeen(eyes, ti, -s)) continue;
                    if (!FamilySpot(eyes, ti, s)) continue;
                    Vector3 position = W(Tables[ti].x, 0f, Tables[ti].z);
                    bool headOn = false;
                    // A body within SeesBodyFrom of the table centre rules the table out of being
                    // clear.
                    foreach (Vector3 bw in _bodies) if (Flat(bw - position) <= SeesBodyFrom) { headOn = true; break; }
                    Vector3 famLocal = LocalOf(_tryFamily[0]);
                    famLocal.y = 0f;
                    Vector3 coLocal = LocalOf(ChairBackOf(ti, -s));
                    coLocal.y = 0f;
                    // The family walks out to BarSpots[1]; the company takes the back way with no
                    // bar spot.
                    float famLane = ClearLane(famLocal, BarSpots[1]);
                    float coLane = ClearLane(coLocal, null);
                    bool clear = !headOn && !float.IsNaN(famLane) && !float.IsNaN(coLane);
                    int sees = 0;
                    if (SeesABody(SeatHead(ti, s), Yaw(_r * -s))) sees++;
                    if (SeesABody(SeatHead(ti, -s), Yaw(_r * s))) sees++;
                    // The three family heads, at 1.6 m with SetYaw, add to the two chairs, so sees
                    // runs from 0 to 5.
                    for (int t = 0; t < 3; t++) if (SeesABody(_tryFamily[t] + Vector3.up * 1.6f, SetYaw)) sees++;
                    // Distance is capped at 6 m, each metre off x 0 costs 0.15 and the east chair
                    // gets 0.01 to break ties: AvoidFrom 8 at x -2, east, gives 6 - 0.3 + 0.01 =
                    // 5.71.
                    float avoid = Mathf.Min(6f, AvoidFrom(Tables[ti].x, Tables[ti].z)) - 0.15f * Mathf.Abs(Tables[ti].x) + (s > 0f ? 0.01f : 0f);
                    // A clear chair beats an unclear one, then fewer sightings win, then the
                    // larger avoid; a full tie keeps the earlier chair.
                    bool better = clear != bestClear ? clear : sees != bestSees ? sees < bestSees : avoid > bestAvoid;
                    if (_planHis >= 0 && !better) continue;
                    bestClear = clear; bestSees = sees; bestAvoid = avoid;
                    _planHis = ti; _planSide = s;
                    // A lane of NaN is stored as 0, so _planClear tells whether the lanes are
                    // real.
                    _planFamLane = float.IsNaN(famLane) ? 0f : famLane;
                    _planCoLane = float.IsNaN(coLane) ? 0f : coLane;
                    for (int t = 0; t < 3; t++) _planFamily[t] = _tryFamily[t];
                }
            }
            // No usable chair anywhere means no meet.
            if (_planHis < 0) return false;
            _planClear = bestClear; _planSees = bestSees;
            Vector3 hisHead = SeatHead(_planHis, _planSide);
            Vector2 hisAt = new Vector2(Tables[_planHis].x, Tables[_planHis].z);
            int bestA = -1, bestC = -1;
            float bestG = float.MinValue, secondG = float.MinValue;
            for (int ti = 0; ti < Tables.Length; ti++)
            {
                if (ti == _planHis) continue;
                Vector2 atT = new Vector2(Tables[ti].x, Tables[ti].z);
                // Other tables must be 2.6 m from his, off his line, clear of every family spot by
                // LaneClear, with both chairs seen.
                if ((atT - hisAt).magnitude < 2.6f) continue;
                if (InHisLine(eyes, hisHead, ti)) continue;
                bool familyIn = false;
                foreach (Vector3 fb in _planFamily)
                {
                    Vector3 fl = LocalOf(fb);
                    if (new Vector2(fl.x - atT.x, fl.z - atT.y).magnitude < LaneClear) { familyIn = true; break; }
                }
                if (familyIn || !SeatSeen(eyes, ti, 1f) || !SeatSeen(eyes, ti, -1f)) continue;
                // Tables on the near side, below z 9, get 2 extra points; distance from guards
                // counts up to 5 m.
                float avoid = (atT.y < 9f ? 2f : 0f) + Mathf.Min(5f, AvoidFrom(atT.x, atT.y));
                const float pace = 0.05f;
                // Each metre from his table costs 0.05 and each chair with a body in view costs
                // LeftFor.
                float g = avoid - pace * (atT - hisAt).magnitude - LeftFor * TableSees(ti);
                // The best score is kept in bestA and the runner-up in bestC; a new best pushes
                // the old one down.
                if (g > bestG) { secondG = bestG; bestC = bestA; bestG = g; bestA = ti; }
                else if (g > secondG) { secondG = g; bestC = ti; }
            }
            if (bestA < 0) return false;
            if (bestC >= 0)
            {
                Vector2 cA = new Vector2(Tables[bestA].x, Tables[bestA].z) - new Vector2(Tables[bestC].x, Tables[bestC].z);
                // Two tables under 2.4 m apart are not both used; the runner-up is dropped.
                if (cA.magnitude < 2.4f) bestC = -1;
            }
            // In a clear plan the runner-up is dropped if any of its chairs sees a body.
            if (_planClear && bestC >= 0 && TableSees(bestC) > 0) bestC = -1;
            // A single other table always goes into _planC, with _planA left at -1.
            if (bestC < 0) { _planC = bestA; _planA = -1; }
            else { _planA = bestA; _planC = bestC; }
            Log("the meet: his table " + _planHis + " (" + (_planSide > 0f ? "east" : "west") + " chair), the others " + _planA + " and " + _planC
                + ", the family at " + LocalOf(_planFamily[0]).ToString("F1") + "; "
                + (_bodies.Count == 0 ? "no bodies"
                   : _planClear ? ("clear of the " + _bodies.Count + " bodies (the family in by bay " + _planFamLane.ToString("F1") + ", his company out by " + _planCoLane.ToString("F1") + ")")
                   : ("NO table clear of the " + _bodies.Count + " bodies: "
                      + _planSees + " of his table and the family would see one")));
            return true;
        }
        // A man at the table: leaning in, hands at the rim, the soft body.
        private static SwingStoreFire.Pose SitPose(float sink)
        {
            // Every height is raised by sink, so passing Sink keeps the body matched to an actor
            // placed Sink below the floor.
            return new SwingStoreFire.Pose
            {
                torso = new Vector3(0f, sink + SeatTop + 0.41f, 0.02f), torsoRot = new Vector3(5f, 0f, 0f), spine = 3f,
                footL = new Vector3(-0.15f, sink + 0.08f, 0.45f), footRotL = Vector3.zero, kneePoleL = new Vector3(-0.12f, 0.30f, 1f),
                footR = new Vector3(0.17f, sink + 0.08f, 0.41f), footRotR = Vector3.zero, kneePoleR = new Vector3(0.12f, 0.30f, 1f),
                handL = new Vector3(-0.17f, sink + 0.8f, 0.36f), elbowPoleL = new Vector3(-0.6f, -0.6f, -0.4f),
                handR = new Vector3(0.19f, sink + 0.8f, 0.4f), elbowPoleR = new Vector3(0.6f, -0.6f, -0.4f), headPitch = 8f
            };
        }
        // Sits a man at a table, sunk into the chair and held in the sitting pose.
        private Diner SitDown(SwingActor a, int ti, float s, bool man)
        {
            Vector3 floor = W(Tables[ti].x + s * ChairOut, 0f, Tables[ti].z);
            // He is placed Sink below the chair's floor point, facing across the table.
            a.Place(floor + Vector3.down * Sink, Yaw(_r * -s));
            a.Show(true);
            a.ghost = false;
            a.keepHeight = true;
            a.LookAway(0f);
            // wrongMan marks any man who is not the target; a woman is whoever is not a man.
            Diner d = new Diner { a = a, floorFeet = floor, table = ti, side = s, him = a == _target, wrongMan = man && a != _target, woman = !man, seated = true, sunk = true };
            d.seat = new SwingStoreFire.Puppet(a) { calm = true, noFloor = true };
            SwingStoreFire.Pose pose = SitPose(Sink);
            d.seat.Hold(pose);
            // The target gets no onDown handler here; every other diner reports to DinerDown.
            if (!d.him) a.onDown = x => DinerDown(d);
            _diners.Add(d);
            return d;
        }
        // The two across a table, each looking at the other.
        static void Across(Diner a, Diner b)
        {
            if (a == null || b == null) return;
            // Each looks at the other's head while that actor exists, else straight ahead from its
            // own head.
            if (a.seat != null) a.seat.lookF = () => b.a != null ? b.a.Head : a.a.Head + a.a.transform.forward;
            if (b.seat != null) b.seat.lookF = () => a.a != null ? a.a.Head : b.a.Head + b.a.transform.forward;
        }
        // All the men to their places as planned: his table, the other tables, and the
        // family standing in his line.
        private void StageMeet()
        {
            // Staging runs once, and only after PlanMeet has chosen his table.
            if (_meetStaged || _target == null || _planHis < 0)
            {
                return;
            }
            _meetStaged = true;
            _meetT = 0f;
            SwingSides.Side side = _side0;
            var looks = MeetLooks(side);
            // Spare diners made for a different side are dropped before new ones are taken.
            if (_spareFor != side)
            {
                DropSpares();
            }
            // All the meet's props are parented to this root and kept for replays.
            _meetRoot = new GameObject("The meet's tables (the sniper)").transform;
            _meetRoot.SetParent(transform, false);
            _meetRoot.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            SwingReplay.Keep(_meetRoot);
            if (_car == null || _car.root == null)
            {
                // When no car was made, the engine is stopped if the car stands at the stop.
                if (CarAtStop() && _engine != null)
                {
                    _engine.Stop();
                }
            }
            _targetAboard = false;
            SeatEmpty();
            // Shark keeps the sides as they are; any other side swaps which diners are men
            // and which drinks they get.
            bool swapped = side != SwingSides.Side.Shark;
            _hisSeat = SitDown(_target, _planHis, _planSide, true);
            // Look indexes are fixed: 0 company, 1 and 2 table A, 3 and 4 table C, 5 to 7 the
            // family; a skipped table leaves its looks untaken.
            _company = SitDown(TakeDiner(looks, 0), _planHis, -_planSide, !swapped);
            Across(_hisSeat, _company);
            Pour(_planHis, _planSide, 0);
            // He gets the whisky; the company gets white wine when swapped, water when not.
            Pour(_planHis, -_planSide, swapped ? 2 : 3);
            if (_planA >= 0)
            {
                Diner a0 = SitDown(TakeDiner(looks, 1), _planA, 1f, true);
                // Table A pairs a man with a second diner who is a man only when not swapped; both
                // get red wine and a bottle.
                Diner a1 = SitDown(TakeDiner(looks, 2), _planA, -1f, !swapped);
                Across(a0, a1);
                Pour(_planA, 1f, 1);
                Pour(_planA, -1f, 1);
                Bottle(_planA);
            }
            if (_planC >= 0)
            {
                Diner c0 = SitDown(TakeDiner(looks, 3), _planC, 1f, true);
                // At table C the second diner's sex is the reverse of the company's, and so are
                // the white wine and water.
                Diner c1 = SitDown(TakeDiner(looks, 4), _planC, -1f, swapped);
                Across(c0, c1);
                Pour(_planC, 1f, 0);
                Pour(_planC, -1f, swapped ? 3 : 2);
            }
            Diner[] fam = new Diner[3];
            for (int i = 0; i < 3; i++)
            {
                SwingActor actor = TakeDiner(looks, 5 + i);
                Vector3 feet = _planFamily[i];
                // The family stands on the planned spots facing SetYaw, on the real floor height.
                actor.Place(feet, SetYaw);
                actor.Show(true);
                actor.ghost = false;
                actor.keepHeight = false;
                Diner d = new Diner { a = actor, floorFeet = feet, family = true, woman = WomanAt(side, 5 + i) };
                actor.onDown = x => DinerDown(d);
                _diners.Add(d);
                fam[i] = d;
            }
            // The three look at one another with different first values, so they do not move
            // together.
            fam[0].a.LookAt(fam[1].a, 0.3f, 150f);
            fam[1].a.LookAt(fam[0].a, 0.5f, 150f);
            fam[2].a.LookAt(fam[0].a, 0.8f, 150f);
            // Clears the finds and spot timer from any earlier meet.
            _finds.Clear();
            _spotAt = 0f;
            _lookedRound = _heSees = false;
            Log("the meet's sat down: " + _diners.Count + " at it, his car " + (_car != null ? "at the kerb" : "NOT made: on foot if he runs"));
        }
        // Every quarter second: whether he could look round onto a body, and which
        // diner first has each fallen guard in view.
        void Spot()
        {
            // Runs at most once every 0.25 s of meet time.
            if (_meetT < _spotAt) return;
            _spotAt = _meetT + 0.25f;
            _heSees = false;
            Vector3 hisEyes = _hisSeat != null && _hisSeat.a != null && !_hisSeat.a.Down ? EyesOf(_hisSeat) : Vector3.zero;
            bool some = false;
            foreach (Guard g in _guards)
            {
                if (!Fallen(g)) continue;
                Vector3 body = Body(g);
                // _heSees is set if he could see any fallen body by looking round, regardless of
                // turn limit.
                if (!_heSees && _hisSeat != null && _hisSeat.a != null && !_hisSeat.a.Down
                    && LooksRoundAt(hisEyes, body + Vector3.up * 0.25f)) _heSees = true;
                bool known = false;
                // A guard already in _finds is not queued again.
                foreach (Finds f in _finds) if (ReferenceEquals(f.g, g)) { known = true; break; }
                if (known) continue;
                // The first diner in list order with the body in view takes it, due 2.5 to 6 s
                // later; others are not checked.
                foreach (Diner d in _diners)
                {
                    if (d.a == null || d.a.Down || d.gone || d.leaving) continue;
                    if (!InView(EyesOf(d), d.a.Yaw, body)) continue;
                    _finds.Add(new Finds { d = d, g = g, body = body, at = _meetT + Random.Range(2.5f, 6f) });
                    Log(d.a.name + " has a body in view: " + g.@where);
                    some = true;
                    break;
                }
            }
            // Kept sorted by due time so StepFinds and MeetLeft can read the front.
            if (some) _finds.Sort((x, y) => x.at.CompareTo(y.at));
        }
        // His head turn: a body in reach is found one turn later.
        void LookRound()
        {
            // Marked as done even when he is down, so MeetLeft stops using the shortened time.
            _lookedRound = true;
            if (_hisSeat == null || _hisSeat.a == null || _hisSeat.a.Down) return;
            Vector3 eyes = EyesOf(_hisSeat);
            foreach (Guard g in _guards)
            {
                if (!Fallen(g) || !LooksRoundAt(eyes, Body(g) + Vector3.up * 0.25f)) continue;
                // Only the first reachable body is queued, due one LookTurn later.
                _finds.Add(new Finds { d = _hisSeat, g = g, body = Body(g), at = _meetT + LookTurn });
                _finds.Sort((x, y) => x.at.CompareTo(y.at));
                Log("he looks round and has a body in view: " + g.@where);
                return;
            }
        }
        // Spots come due: turn to the body, and a turn later raise the alarm.
        bool StepFinds()
        {
            // Finders who are gone, down or leaving are dropped from the front until a live one
            // leads.
            while (_finds.Count > 0 && (_finds[0].d.a == null || _finds[0].d.a.Down || _finds[0].d.leaving))
            {
                _finds.RemoveAt(0);
            }
            if (_finds.Count == 0)
            {
                return false;
            }
            Finds f0 = _finds[0];
            // LookTurn before it is due the finder turns once: a seated diner's puppet gaze, else
            // a head look.
            if (!f0.turned && _meetT >= f0.at - LookTurn)
            {
                f0.turned = true;
                Vector3 body = f0.body;
                if (f0.d.seat != null && f0.d.seated) f0.d.seat.lookF = () => body; else f0.d.a.LookAt(body, 0f, 150f);
            }
            if (_meetT < f0.at)
            {
                return false;
            }
            // Returns true only on the call where the alarm is raised.
            Log(f0.d.a.name + " has seen a body");
            Alarm("THEY'VE FOUND A BODY", false);
            return true;
        }
        // The time left before a body is found: the meet's length, shorter if he will
        // look round onto one, or the first spot that is due.
        float MeetLeft()
        {
            // 47.2 replaces MeetFor while he could look round onto a body and has not yet.
            float h = _heSees && !_lookedRound ? 47.2f : MeetFor;
            foreach (Finds f in _finds)
            {
                // The first live find is the earliest, the list being sorted; e.g. due at 14 with
                // _meetT 10 gives 4.
                if (f.d.a != null && !f.d.a.Down && !f.d.leaving)
                {
                    h = Mathf.Min(h, f.at);
                    break;
                }
            }
            return h - _meetT;
        }
        // The drinks' materials, made once.
        void DrinkMats()
        {
            // Materials are built once, when _whisky is still missing.
            if (_whisky != null) return;
            _whisky = SwingLairKit.Std("Whisky", new Color(0.62f, 0.33f, 0.07f), 0.85f);
            _redWine = SwingLairKit.Std("Red wine", new Color(0.33f, 0.02f, 0.06f), 0.85f);
            _whiteWine = SwingLairKit.Std("White wine", new Color(0.86f, 0.78f, 0.48f), 0.85f);
            _water = SwingLairKit.Std("Water", new Color(0.78f, 0.86f, 0.9f), 0.9f);
            _glassStem = SwingLairKit.Std("Glass", new Color(0.82f, 0.85f, 0.86f), 0.9f);
            _bottleGreen = SwingLairKit.Std("Wine bottle", new Color(0.06f, 0.16f, 0.08f), 0.8f);
        }
        void Cyl(Vector3 foot, float dia, float tall, Material m, string name)
        {
            // Unity's cylinder is 2 units tall and 1 wide, so a y scale of tall * 0.5 gives height
            // tall and dia gives the width.
            SwingLairKit.Shape(_meetRoot, PrimitiveType.Cylinder, foot + Vector3.up * tall * 0.5f, new Vector3(dia, tall * 0.5f, dia), m, default, name);
        }
        // One drink at a chair, on the table just off the centre line.
        // kind: 0 the whisky, 1 red, 2 white, 3 water.
        void Pour(int ti, float s, int kind)
        {
            DrinkMats();
            // The drink stands at table-top height 0.775, 0.3 m towards the chair and 0.17 m along
            // z on that side.
            Vector3 spot = W(Tables[ti].x + s * 0.3f, 0.775f, Tables[ti].z + s * 0.17f);
            switch (kind)
            {
                case 0:
                    Cyl(spot, 0.0546f * 2f, 0.0168f, _glassStem, "Tumbler");
                    Cyl(spot + Vector3.up * 0.012f * 1.4f, 0.0504f * 2f, 0.063f, _whisky, "Whisky");
                    break;
                case 1:
                case 2:
                    {
                        Cyl(spot, 0.042f * 2f, 0.0084f, _glassStem, "Glass foot");
                        Cyl(spot, 0.0084f * 2f, 0.14f, _glassStem, "Stem");
                        SwingLairKit.Shape(_meetRoot, PrimitiveType.Sphere, spot + Vector3.up * 0.135f * 1.4f, new Vector3(0.075f, 0.07f, 0.075f) * 1.4f, kind == 1 ? _redWine : _whiteWine, default, "Wine");
                        break;
                    }
                // Any kind other than 0 to 2 gets water.
                default:
                    Cyl(spot, 0.0455f * 2f, 0.21f, _water, "Water");
                    break;
            }
        }
        // A wine bottle upright between the chairs.
        void Bottle(int ti)
        {
            DrinkMats();
            // The bottle stands at the table's centre line, 0.14 m back in z, with its neck set on
            // top of the 0.26 m body.
            Vector3 spot = W(Tables[ti].x, 0.775f, Tables[ti].z - 0.14f);
            Cyl(spot, 0.052f * 2f, 0.26f, _bottleGreen, "Wine bottle");
            Cyl(spot + Vector3.up * 0.26f, 0.0195f * 2f, 0.091f, _bottleGreen, "Wine bottle's neck");
        }
        // The meet's film: his car at the stop, then the bar, each with its line.
        float MeetShots(List<SwingCutscene.Shot> shots, List<SwingCutscene.Cue> cues, List<SwingCutscene.Line> lines, float t, string who, Color ink)
        {
            string key = (Hero ? "job_sniper_colonel_meet_" : "job_sniper_shark_meet_");
            Vector3 wayDir = _stopWay * _loopDir;
            wayDir.y = 0f;
            // The way direction falls back to _r, and below the out direction to _n, when either
            // is near zero.
            wayDir = wayDir.sqrMagnitude > 1e-4f ? wayDir.normalized : _r;
            Vector3 outDir = _stand - _stop;
            outDir.y = 0f;
            outDir = outDir.sqrMagnitude > 1e-4f ? outDir.normalized : _n;
            Vector3 lookA = _stop + Vector3.up * 0.85f;
            Vector3 spotA = Eye(_stop + wayDir * 8f - outDir * 2.6f + Vector3.up * 1.55f, lookA, _stop + wayDir * 5f - outDir * 1.6f + Vector3.up * 1.55f);
            SwingJobs.FilmSay(cues, lines, t + 0.3f, key + "who", who, Hero ? WhoHero : WhoVillain, ink, out float lineA);
            // Shot A runs from t until the first line ends, plus 0.5 s; the line starts 0.3 s in.
            float ASide = t + 0.3f + lineA + 0.5f;
            SwingCutscene.Shot shotA = SwingJobs.FilmShot(t, ASide - t, spotA, lookA, 34f, "HIS CAR", () => lookA);
            // eyeTo moves the camera 10% towards the car over the shot.
            shotA.eyeTo = Vector3.Lerp(spotA, lookA, 0.1f);
            shotA.hand = 0.04f;
            shots.Add(shotA);
            Vector3 lookB = W(-2.4f, 1.85f, 16.7f);
            Vector3 spotB = Eye(W(0.3f, 1.55f, 12.4f), lookB, W(0.1f, 1.55f, 13.6f));
            SwingJobs.FilmSay(cues, lines, ASide + 0.3f, key + "drink", who, Hero ? DrinkHero : DrinkVillain, ink, out float lineB);
            // Shot B starts where A ends and lasts until its own line is over plus 0.5 s.
            float BSide = ASide + 0.3f + lineB + 0.5f;
            SwingCutscene.Shot shotB = SwingJobs.FilmShot(ASide, BSide - ASide, spotB, lookB, 32f, "THE BAR", () => lookB);
            shotB.eyeTo = Vector3.Lerp(spotB, lookB, 0.08f);
            shotB.hand = 0.04f;
            shotB.focus = Vector3.Distance(spotB, lookB);
            shots.Add(shotB);
            // Returns the end time so the caller can chain further shots.
            return BSide;
        }
    }
}
